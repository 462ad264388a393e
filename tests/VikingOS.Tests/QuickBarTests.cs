using System.IO;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using VelriRen;
using VelriRen.Configuration;
using VelriRen.HallOfArms;
using Xunit;

namespace VikingOS.Tests
{
    public class QuickBarTests
    {
        [Fact]
        public void BarShowsQuickSlotItemWithItsKey()
        {
            Plugin.Log ??= BepInEx.Logging.Logger.CreateLogSource("VikingOS.Tests");
            var cfg = new ConfigFile(Path.Combine(Directory.CreateTempSubdirectory().FullName, "quickbar.cfg"), true);
            ConfigManager.hallOfArmsEngine = cfg.Bind("t", "Slots", ArmsEngineMode.Auto, "");
            KeyCode[] keys = { KeyCode.Z, KeyCode.X, KeyCode.C };
            ConfigManager.hallOfArmsQuickKeys = new ConfigEntry<KeyboardShortcut>[3];
            for (int i = 0; i < 3; i++)
                ConfigManager.hallOfArmsQuickKeys[i] = cfg.Bind("t", "Quick " + i, new KeyboardShortcut(keys[i], KeyCode.LeftAlt), "");

            var harmony = new Harmony("VikingOS.Tests.QuickBar");
            harmony.PatchAll(typeof(QuickBar));
            try
            {
                Hud hud = new GameObject("hud").AddComponent<Hud>();
                Player player = new GameObject("Player").AddComponent<Player>();
                Player.m_localPlayer = player;
                ArmsEngine.Apply(player);

                Sprite icon = NorseArt.Knot();
                var mead = new ItemDrop.ItemData { m_stack = 3 };
                mead.m_shared.m_name = "$item_mead";
                mead.m_shared.m_maxStackSize = 10;
                mead.m_shared.m_icons = new[] { icon };
                Inventory inv = player.GetInventory();
                Assert.True(inv.AddItem(mead));
                Assert.True(ArmsEngine.PlaceInSlot(inv, mead, "quick2"));

                QuickBar.LateUpdate();

                Transform bar = hud.transform.Find("hudroot/" + QuickBar.BarName) ?? hud.transform.Find(QuickBar.BarName);
                Assert.NotNull(bar);
                Assert.True(bar.gameObject.activeSelf);
                Image cell = bar.Find("Cell1/Icon").GetComponent<Image>();
                Assert.True(cell.enabled);
                Assert.Same(icon, cell.sprite);
                Assert.Equal("3", bar.Find("Cell1/Amount").GetComponent<TextMeshProUGUI>().text);
                Assert.Equal("Alt+X", bar.Find("Cell1/Key").GetComponent<TextMeshProUGUI>().text);
                Assert.Equal("Alt+Z", bar.Find("Cell0/Key").GetComponent<TextMeshProUGUI>().text);
                Assert.False(bar.Find("Cell0/Icon").GetComponent<Image>().enabled);

                // Without a local player the bar hides.
                Player.m_localPlayer = null;
                QuickBar.LateUpdate();
                Assert.False(bar.gameObject.activeSelf);
            }
            finally
            {
                harmony.UnpatchAll(harmony.Id);
                Player.m_localPlayer = null;
                ArmsEngine.Tick();
            }
        }
    }
}
