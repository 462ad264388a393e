// The HUD jobs: clocks, weight, compass with map pins, panel theme and frames, status-effect names; the embedded emoji set.
using System;
using System.Linq;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using VelriRen.Configuration;
using Xunit;

namespace VikingOS.Tests
{
    [Collection("host")]
    public class HudJobTests
    {
        private readonly HostFixture _game;
        public HudJobTests(HostFixture game) { _game = game; }

        private int[] Weight() => Regex.Match(_game.Run("screen"), "Label \"(\\d+)/(\\d+)\"").Groups.Values.Skip(1).Select(g => int.Parse(g.Value)).ToArray();

        [Fact]
        public void TheClocksTheWeightAndTheCompassWithAMapPinShow()
        {
            string screen = _game.Run("screen");
            Assert.Matches("Label \"Local\".*\n.*\nLabel \"Server\".*\nLabel \"\\d\\d:\\d\\d EST\"", screen);
            Assert.Matches("Label \"Game\".*\nLabel \"Day \\d+ · \\d\\d:\\d\\d\"", screen);
            Assert.Contains("Label \"000° N\"", screen);

            int[] before = Weight();
            _game.Run("spawn DeerHide 7");
            Assert.Equal(new[] { before[0] + 7, before[1] }, Weight());
            Player.m_localPlayer.GetInventory().RemoveItem("$item_deerhide", 7);

            // A pin 100 m due north sits under the heading and is named there.
            Minimap.PinData pin = Minimap.instance.AddPin(Player.m_localPlayer.transform.position + new Vector3(0f, 0f, 100f), Minimap.PinType.Icon0, "J1 Cairn", true, false);
            _game.Run("frames 3");
            Assert.Contains("Label \"J1 Cairn  100m\"", _game.Run("screen"));
            Minimap.instance.RemovePin(pin);

            // In the editor the clock drags (its place is saved as screen fractions) and the compass's corner grip scales it.
            float clockX = ConfigManager.hudClockX.Value, clockY = ConfigManager.hudClockY.Value, compass = ConfigManager.hudCompassScale.Value;
            _game.Run("key F10");
            try
            {
                Vector2 at = GUIHost.LastFrame.First(r => r.Text == "Local").Rect.center;
                _game.Drag(at, new Vector2(100f, 200f), "ctrl");
                Assert.Equal(clockX + 100f / 1920f, ConfigManager.hudClockX.Value, 4);
                Assert.Equal(clockY + 200f / 1080f, ConfigManager.hudClockY.Value, 4);
                // The grip is the square drawn last before the heading; the outline's top edge four records before it spans the compass.
                var shown = GUIHost.LastFrame.TakeWhile(r => !r.Text.Contains("° N")).ToList();
                int grip = shown.FindLastIndex(r => r.Kind == "Image" && r.Rect.width >= 10f && r.Rect.width == r.Rect.height);
                _game.Drag(shown[grip].Rect.center, new Vector2(49f, 0f));
                Assert.Equal(compass + 49f * compass / shown[grip - 4].Rect.width, ConfigManager.hudCompassScale.Value, 3);
            }
            finally
            {
                ConfigManager.hudClockX.Value = clockX;
                ConfigManager.hudClockY.Value = clockY;
                ConfigManager.hudCompassScale.Value = compass;
                _game.Run("key F10");
            }
        }

        [Fact]
        public void TheInventoryPanelsAreThemedAndFramedAndTheThemeSwitchesLive()
        {
            _game.Run("key Tab");
            Assert.True(InventoryGui.IsVisible());
            RectTransform panel = InventoryGui.instance.m_player;
            Image bkg = panel.Find("Bkg").GetComponent<Image>();
            Assert.NotEqual("woodpanel_settings", bkg.sprite.name);

            // A gilt frame stands 18 px around the player's panel: the screen shows its top corner pieces there.
            var c = new Vector3[4];
            panel.GetWorldCorners(c);
            string screen = _game.Run("screen");
            Assert.Contains(FormattableString.Invariant($"Image \"16x16\" ({c[0].x - 18f:0.#},{Screen.height - c[2].y - 18f:0.#},16,16)"), screen);
            Assert.Contains(FormattableString.Invariant($"Image \"16x16\" ({c[2].x + 2f:0.#},{Screen.height - c[2].y - 18f:0.#},16,16)"), screen);

            ConfigManager.themePanels.Value = false;
            Assert.Equal("woodpanel_settings", bkg.sprite.name);
            ConfigManager.themePanels.Value = true;
            Assert.NotEqual("woodpanel_settings", bkg.sprite.name);
            _game.Run("key Tab");
        }

        [Fact]
        public void WornMegingjordRaisesTheCarryLimitAndItsEffectNameReadsDownwardWhileTheSettingIsOn()
        {
            Inventory bag = Player.m_localPlayer.GetInventory();
            int max = Weight()[1];
            _game.Run("spawn BeltStrength");
            ItemDrop.ItemData belt = bag.GetAllItems().Last(i => i.m_dropPrefab?.name == "BeltStrength");
            try
            {
                _game.Run("equip BeltStrength");
                Assert.Equal(max + 150, Weight()[1]);
                // The mead drunk too (right-click in the bag): both effect names read downward, and both go upright again.
                _game.Run("spawn MeadHealthMinor");
                ItemDrop.ItemData mead = bag.GetAllItems().Last(i => i.m_dropPrefab?.name == "MeadHealthMinor");
                _game.Run($"cell {mead.m_gridPos.x} {mead.m_gridPos.y} right");
                _game.CloseInventory();
                _game.Run("frames 2");
                Transform[] names = Hud.instance.m_statusEffectListRoot.GetComponentsInChildren<TMP_Text>().Where(t => t.text is "Megingjord" or "Minor healing").Select(t => t.transform).ToArray();
                Assert.Equal(2, names.Length);
                Assert.All(names, name => Assert.Equal(270f, name.localEulerAngles.z, 2));
                ConfigManager.hudSeNamesDown.Value = false;
                _game.Run("frames 1");
                Assert.All(names, name => Assert.Equal(90f, name.localEulerAngles.z, 2));
            }
            finally
            {
                ConfigManager.hudSeNamesDown.Value = true;
                Player.m_localPlayer.GetSEMan().RemoveStatusEffect("Minor healing".GetStableHashCode());
                Player.m_localPlayer.UnequipItem(belt);
                bag.RemoveItem(belt);
                _game.Run("frames 1");
            }
        }

        [Fact]
        public void TheEmbeddedEmojiSetIsLoaded()
        {
            // Six Twemoji and one animated GIF ship inside the dll (the sprite tags they give in chat: EmoteJobTests).
            int ready = int.Parse(Regex.Match(_game.Run("vikingos_emotes"), "vikingos_emotes: (\\d+) emoji\\(s\\) ready in all").Groups[1].Value);
            Assert.True(ready >= 7, ready + " emoji");
            Assert.DoesNotContain("Embedded emoji", _game.Run("vikingos_debug"));
        }
    }
}
