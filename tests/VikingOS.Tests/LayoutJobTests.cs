// The layout jobs: vikingos_layout, the F10 editor and its menu, presets, the first-run arrangement and the title screen's offer.
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;
using VelriRen.Configuration;
using Xunit;

namespace VikingOS.Tests
{
    /// <summary>
    /// Runs in the same host as the other host tests, so HUD offsets, presets and config values
    /// carry over; each test brings the elements it moves back home before it ends.
    /// </summary>
    [Collection("host")]
    public class LayoutJobTests
    {
        private readonly HostFixture _game;
        public LayoutJobTests(HostFixture game) { _game = game; }

        /// <summary>
        /// Where the plug-in keeps layout.json, its backup and the presets folder, inside the
        /// host's root.
        /// </summary>
        private string Dir => Path.Combine(_game.Host.Root, "BepInEx", "config", "VikingOS");
        /// <summary>
        /// Rereads layout.json on each call; a missing element id gives a null token, which the
        /// Assert.Null checks rely on.
        /// </summary>
        private JToken Saved(string id) => JObject.Parse(File.ReadAllText(Path.Combine(Dir, "layout.json")))["elements"][id];
        /// <summary>
        /// global:: is needed because this helper, named Hud, hides the game's Hud class.
        /// </summary>
        private static RectTransform Hud(string path) => (RectTransform)global::Hud.instance.transform.Find("hudroot/" + path);

        // The element's box on screen in GUI coordinates (top-left origin), as the editor measures it.
        private static Rect OnScreen(RectTransform rt)
        {
            var c = new Vector3[4];
            rt.GetWorldCorners(c);
            // GetWorldCorners fills bottom-left, top-left, top-right, bottom-right, so c[0] and
            // c[2] bound the box. The y values are flipped by the screen height: with height 1080
            // and corners at y 100 and 300, yMin is 780 and yMax 980.
            return Rect.MinMaxRect(c[0].x, Screen.height - c[2].y, c[2].x, Screen.height - c[0].y);
        }

        [Fact]
        public void TheLayoutCommandListsTogglesTheEditorAndResets()
        {
            Vector2 home = Hud("HotKeyBar").anchoredPosition;
            Assert.Contains("vikingos_layout: edit mode on.", _game.Run("vikingos_layout edit"));
            // Selects the hotbar in the editor so the arrow key nudges it by one unit.
            _game.Run("click · Hotbar");
            _game.Run("key RightArrow");
            Assert.Contains("vikingos_layout: edit mode off.", _game.Run("vikingos_layout edit"));
            // The saved x is the offset from home, 1, not the absolute position.
            Assert.Equal(1f, (float)Saved("hudroot/HotKeyBar")["x"]);
            Assert.Equal(home + Vector2.right, Hud("HotKeyBar").anchoredPosition);
            string list = _game.Run("vikingos_layout");
            // The listing pads names and numbers to fixed columns, so the exact spacing is part of
            // what is checked.
            Assert.Contains("Hotbar                   offset       1,      0", list);
            Assert.Contains("Saved to " + Path.Combine(Dir, "layout.json"), list);

            // An unknown name resets nothing: the hotbar entry is still listed next.
            Assert.Contains("vikingos_layout: no element matching 'Nothing Here'.", _game.Run("vikingos_layout reset Nothing Here"));
            Assert.Contains("Hotbar", _game.Run("vikingos_layout"));
            Assert.Contains("vikingos_layout: every element reset.", _game.Run("vikingos_layout reset"));
            Assert.Equal(home, Hud("HotKeyBar").anchoredPosition);
            Assert.DoesNotContain("Hotbar", _game.Run("vikingos_layout"));
            Assert.Null(Saved("hudroot/HotKeyBar"));
            // The full reset leaves the previous layout in layout.backup.json, where the hotbar's
            // x is still 1.
            Assert.Equal(1f, (float)JObject.Parse(File.ReadAllText(Path.Combine(Dir, "layout.backup.json")))["elements"]["hudroot/HotKeyBar"]["x"]);
        }

        [Fact]
        public void TheMenuSearchesSetsFieldsAndFramesAndKeepsPresets()
        {
            RectTransform hotbar = Hud("HotKeyBar");
            Vector2 home = hotbar.anchoredPosition;
            // The frame style is changed below through the menu, so it is kept here and written
            // back before the editor closes.
            var frame = ConfigManager.frameStyle.Value;
            _game.Run("key F10");
            // QueueType fills the named text control on a GUI pass, which is why each one is
            // followed by frames 1.
            GUIHost.QueueType("VikingOS.LayoutSearch", "hotbar");
            _game.Run("frames 1");
            string screen = _game.Run("screen");
            Assert.Contains("Button \"· Hotbar\"", screen);
            // The search for hotbar hides other elements, such as the health panel.
            Assert.DoesNotContain("Health panel", screen);

            _game.Run("click · Hotbar");
            GUIHost.QueueType("VikingOS.Field.x", "25");
            _game.Run("frames 1");
            GUIHost.QueueType("VikingOS.Field.s", "1.5");
            _game.Run("frames 1");
            // The x field takes an offset from home (25 gives home + 25 on x), and s sets the
            // scale, read here from localScale.x.
            Assert.Equal(home + new Vector2(25f, 0f), hotbar.anchoredPosition);
            Assert.Equal(1.5f, hotbar.localScale.x);
            // The button carries the current style. Clicking it moves to Runic, and the new value
            // is already in the plug-in's .cfg file by the next line.
            _game.Run("click Gilt  -  polished rails, acanthus corners");
            Assert.Contains("Runic  -  chiselled band, cut bind-runes", _game.Run("screen"));
            Assert.Contains("Frame Style = Runic", File.ReadAllText(Path.Combine(_game.Host.Root, "BepInEx", "config", "weldevex.VikingOS.cfg")));

            // A preset keeps the elements and the frame style; loading it after a reset brings both back.
            GUIHost.QueueType("VikingOS.PresetName", "a/b");
            _game.Run("click Save");
            // A name with a slash is refused; the name is used as the file name below.
            Assert.Contains("A preset name cannot contain", _game.Run("screen"));
            GUIHost.QueueType("VikingOS.PresetName", "J1 look");
            _game.Run("click Save");
            Assert.Contains("Saved \"J1 look\"", _game.Run("screen"));
            string file = Path.Combine(Dir, "presets", "J1 look.json");
            // The preset stores each element under its HUD path, here with the scale of 1.5 set
            // above.
            Assert.Equal(1.5f, (float)JObject.Parse(File.ReadAllText(file))["elements"]["hudroot/HotKeyBar"]["scale"]);
            _game.Run("click Reset this");
            // The frame style is set back to Gilt by hand so that Load has something to restore.
            ConfigManager.frameStyle.Value = SharedUI.FrameStyle.Gilt;
            _game.Run("frames 1");
            Assert.Equal(home, hotbar.anchoredPosition);
            _game.Run("click Load");
            Assert.Contains("Loaded \"J1 look\"", _game.Run("screen"));
            Assert.Equal(home + new Vector2(25f, 0f), hotbar.anchoredPosition);
            // Loading brought back both the 25 offset and the Runic frame style stored with the
            // preset.
            Assert.Equal(SharedUI.FrameStyle.Runic, ConfigManager.frameStyle.Value);
            _game.Run("click Delete");
            Assert.Contains("Deleted \"J1 look\".", _game.Run("screen"));
            Assert.False(File.Exists(file));

            _game.Run("click Reset this");
            GUIHost.QueueType("VikingOS.LayoutSearch", "");
            _game.Run("frames 1");
            // A click on empty space outside the menu lets go of the search box.
            _game.Run("mouse down 1500 300");
            _game.Run("mouse up 1500 300");
            // The menu's title drags the menu (its place is saved), and back.
            float menuX = ConfigManager.layoutMenuX.Value;
            // The title's centre is taken from the records of the last drawn GUI frame, looked up
            // by its text.
            Vector2 title = GUIHost.LastFrame.First(r => r.Text == "Viking OS v0.11.0").Rect.center;
            _game.Drag(title, new Vector2(-300f, 40f));
            Assert.Equal(menuX - 300f, ConfigManager.layoutMenuX.Value);
            // The second drag starts where the title now is and moves by the opposite amount, so
            // layoutMenuX returns to its first value.
            _game.Drag(title + new Vector2(-300f, 40f), new Vector2(300f, -40f));
            Assert.Equal(menuX, ConfigManager.layoutMenuX.Value);
            ConfigManager.frameStyle.Value = frame;
            _game.Run("key F10");
            // With the hotbar reset and the editor closed, the hotbar is back at home.
            Assert.Equal(home, hotbar.anchoredPosition);
        }

        [Fact]
        public void TheFirstRunArrangesTheWidgetsAndDefaultArrangesThemAgain()
        {
            // The first run of this host applied the shipped arrangement of the plug-in's widgets.
            Assert.Contains("OK        Default layout  -  first run - VikingOS's own widgets arranged", _game.Run("vikingos_debug"));
            Assert.Equal(0.5f, ConfigManager.hudClockX.Value);
            // hudWeightX sits 22 out of 1920 short of the right side: (1920 - 22) / 1920 = 1898 /
            // 1920, about 0.9885, compared to four places.
            Assert.Equal((1920f - 22f) / 1920f, ConfigManager.hudWeightX.Value, 4);

            // The clock is moved away so that Default has something to put back.
            ConfigManager.hudClockX.Value = 0.2f;
            _game.Run("key F10");
            _game.Run("click Default");
            Assert.Contains("Applying the shipped arrangement.", _game.Run("screen"));
            _game.Run("key F10");
            // After the editor closes, the clock is back at the shipped 0.5.
            Assert.Equal(0.5f, ConfigManager.hudClockX.Value);
        }

        [Fact]
        public void APresetTakesTheEditorsKeyNudgesAndDefaultFindsItWhateverItsCase()
        {
            RectTransform hotbar = Hud("HotKeyBar");
            Vector2 home = hotbar.anchoredPosition;
            _game.Run("key F10");
            _game.Run("click · Hotbar");
            _game.Run("key RightArrow");
            // A lower-case name; the button clicked below is spelled Default.
            GUIHost.QueueType("VikingOS.PresetName", "default");
            _game.Run("click Save");
            Assert.Contains("Saved \"default\"", _game.Run("screen"));
            string file = Path.Combine(Dir, "presets", "default.json");
            // The editor's one-step arrow nudge is part of the preset: x is 1.
            Assert.Equal(1f, (float)JObject.Parse(File.ReadAllText(file))["elements"]["hudroot/HotKeyBar"]["x"]);

            // "Default" loads the saved default.json, whose name differs only in case.
            _game.Run("click Reset this");
            _game.Run("click Default");
            Assert.Contains("Applying your saved \"Default\" preset.", _game.Run("screen"));
            // The debug report records that the saved preset, not the shipped arrangement, was
            // used.
            Assert.Contains("OK        Default layout  -  applied the \"Default\" preset on first run", _game.Run("vikingos_debug"));
            Assert.Equal(home + Vector2.right, hotbar.anchoredPosition);

            _game.Run("click Delete");
            _game.Run("click Reset this");
            _game.Run("click Default");
            _game.Run("key F10");
            // With the preset deleted, Default falls back to the shipped arrangement, which leaves
            // the hotbar at home.
            Assert.False(File.Exists(file));
            Assert.Equal(home, hotbar.anchoredPosition);
            Assert.Contains("OK        Default layout  -  first run", _game.Run("vikingos_debug"));
        }

        [Fact]
        public void TheTitleScreenOffersTheShippedLayoutsAndTheWorldWearsThem()
        {
            // A fresh temporary root, so this run starts at the title screen with no layout saved
            // by the shared host; it is deleted at the end.
            string root = Directory.CreateTempSubdirectory("vikingos-title-").FullName;
            try
            {
                // Runs a separate host process started at the title screen with the --mods option,
                // feeding it the commands in order. It dumps the UI before a world, tries both
                // shipped layouts, enters the world, and dumps again after three frames.
                string output = HostProcess.Run(root, new[] { "--title", "--mods", "ixtalix" }, "screen", "vikingos_dumpui",
                    "click Try Wonderland", "click Done", "click Try IxtaLix Online", "click Done", "play", "frames 3", "vikingos_dumpui");
                Assert.Contains("Button \"Try Wonderland\"", output);
                Assert.Contains("vikingos_dumpui: not in a world yet", output);
                Assert.Contains("Wonderland: The Wonderland layout is in place", output);
                Assert.Contains("IxtaLix Online: The IxtaLix Online layout is in place", output);

                // Both were extracted into presets/; Wonderland's screen was saved before IxtaLix Online's went on.
                string dir = Path.Combine(root, "BepInEx", "config", "VikingOS");
                Assert.True(File.Exists(Path.Combine(dir, "presets", "Wonderland.json")));
                var before = JObject.Parse(File.ReadAllText(Path.Combine(dir, "presets", "Before IxtaLix Online.json")));
                // The Before preset holds the health panel at scale 1.1, the first layout's value,
                // which shows the first layout was on screen when the second replaced it.
                Assert.Equal(1.1f, (float)before["elements"]["hudroot/healthpanel"]["scale"]);
                // Single also proves that the first dump, made before a world, wrote no file.
                string dump = Directory.GetFiles(dir, "ui-dump-*.txt").Single();
                Assert.Contains("vikingos_dumpui: wrote " + dump, output);
                // The dump line gives the element's path, active flag, anchored position, size and
                // scale as the second layout set them.
                Assert.Matches(@"hudroot/GuardianPower +active=True .* pos\(-880,-260\) size\(64,64\) scale\(0.8,0.8,0.8\)", File.ReadAllText(dump));
            }
            finally { Directory.Delete(root, true); }
        }

        [Fact]
        public void TheEditorDragsSnapsResizesAndRotatesAPanelAndSavesIt()
        {
            RectTransform health = Hud("healthpanel");
            Vector2 home = health.anchoredPosition;
            // Position, width and rotation are all compared to these home values at the end, after
            // the panel reset.
            float width = health.sizeDelta.x;
            _game.Run("key F10");
            string shown = _game.Run("screen");
            Assert.Contains("Viking OS v0.11.0", shown);
            Assert.Contains("Chat box", shown);

            // Ctrl drags freehand: 100 right, 50 up.
            _game.Drag(OnScreen(health).center, new Vector2(100f, -50f), "ctrl");
            // GUI y grows downward and anchored y upward, so a screen move of (100, -50) becomes
            // +50 on the anchored y.
            Assert.Equal(home + new Vector2(100f, 50f), health.anchoredPosition);
            // Saved x and y are offsets from home, not absolute positions.
            Assert.Equal(100f, (float)Saved("hudroot/healthpanel")["x"]);
            Assert.Equal(50f, (float)Saved("hudroot/healthpanel")["y"]);

            // Let go with the pointer over the layout menu's right edge: it stays there, a drag on empty space
            // moves nothing, and a drag from its part outside the menu brings it back.
            Rect menu = GUIHost.LastFrame.First(r => r.Kind == "Window").Rect;
            // The drop point lies 10 px inside the menu window's right edge, so the panel's centre
            // sits over the menu while its right side reaches past it.
            Vector2 at = OnScreen(health).center, drop = new Vector2(menu.xMax - 10f, 500f);
            _game.Drag(at, drop - at, "ctrl");
            Assert.Equal(drop, OnScreen(health).center);
            // A ctrl-drag that starts on empty space leaves the panel where it is.
            _game.Drag(new Vector2(1500f, 300f), new Vector2(50f, 50f), "ctrl");
            Assert.Equal(drop, OnScreen(health).center);
            // Grabbing 40 px right of the centre, 30 px outside the menu, reaches the panel rather
            // than the menu, and the drag takes it back to the saved offset.
            _game.Drag(drop + new Vector2(40f, 0f), at - drop, "ctrl");
            Assert.Equal(home + new Vector2(100f, 50f), health.anchoredPosition);

            // A plain drag that leaves the left edge 3 px from the screen's edge snaps onto it.
            Rect box = OnScreen(health);
            // No ctrl, so snapping applies: the left edge is moved to 3 px from the screen edge,
            // within snapping distance, and ends at 0.
            _game.Drag(box.center, new Vector2(3f - box.xMin, 0f));
            Assert.Equal(0f, OnScreen(health).xMin, 2);

            // The gold corner at the top right widens the panel by 40; the bars follow the width.
            box = OnScreen(health);
            // Grabs 3 px inside the top-right corner, where the resize handle is.
            _game.Drag(new Vector2(box.xMax - 3f, box.yMin + 3f), new Vector2(40f, 0f), "ctrl");
            // One frame lets the game's health bars pick up the new width.
            _game.Run("frames 1");
            Assert.Equal(width + 40f, health.sizeDelta.x);
            Assert.Equal(width + 40f, global::Hud.instance.m_healthBarFast.m_width);
            // The saved w is the change in width, 40, not the new width.
            Assert.Equal(40f, (float)Saved("hudroot/healthpanel")["w"]);

            // The wheel up over it scales it up a step.
            _game.Mouse("move", OnScreen(health).center);
            // A scroll value of -1 is one step up, which the assert expects to land at 1.05.
            _game.Mouse("scroll", OnScreen(health).center, "-1");
            Assert.Equal(1.05f, health.localScale.x, 3);

            // "]" turns it a quarter; its number stays upright.
            _game.Run("key RightBracket");

            // The small minimap drags with its group, Minimap (both), whose offset is saved; a right click puts it back.
            RectTransform map = (RectTransform)Minimap.instance.m_smallRoot.transform;
            Rect mapHome = OnScreen(map);
            _game.Drag(mapHome.center, new Vector2(-30f, 20f), "ctrl");
            Assert.Equal(mapHome.position + new Vector2(-30f, 20f), OnScreen(map).position);
            // The offset is saved under the group's path, hudroot/MiniMap, not under the small map
            // itself.
            Assert.Equal(-30f, (float)Saved("hudroot/MiniMap")["x"]);
            _game.Mouse("down", OnScreen(map).center, "right");
            // A right click on it resets the group: the map returns to its box and the saved entry
            // goes away.
            _game.Mouse("up", OnScreen(map).center, "right");
            Assert.Equal(mapHome, OnScreen(map));
            Assert.Null(Saved("hudroot/MiniMap"));

            // The chat box drags and scales whole (held by its input line, below the menu window): its log and input line go with it, and its place is saved.
            RectTransform chatLog = Chat.instance.m_output.rectTransform, chatInput = (RectTransform)Chat.instance.m_input.transform;
            Rect inputHome = OnScreen(chatInput), logHome = OnScreen(chatLog);
            // The chat box may already have a saved x from earlier tests in this host, so 0 is
            // used only when there is none.
            float chatX = (float?)Saved("Chat_box/root")?["x"] ?? 0f;
            // Dragging by the input line moves the whole box: log and input line shift by the same
            // (100, 10).
            _game.Drag(inputHome.center, new Vector2(100f, 10f), "ctrl");
            Assert.Equal(inputHome.position + new Vector2(100f, 10f), OnScreen(chatInput).position);
            Assert.Equal(logHome.position + new Vector2(100f, 10f), OnScreen(chatLog).position);
            Assert.Equal(chatX + 100f, (float)Saved("Chat_box/root")["x"]);
            _game.Mouse("move", OnScreen(chatInput).center);
            _game.Mouse("scroll", OnScreen(chatInput).center, "-1");
            // Scale acts on the whole box, so the input line's width grows by the 1.05 factor,
            // compared here to two places.
            Assert.Equal(inputHome.width * 1.05f, OnScreen(chatInput).width, 2);

            // Closes the editor; the chat box's scale is then found saved.
            _game.Run("key F10");
            Assert.Equal(1.05f, (float)Saved("Chat_box/root")["scale"], 3);
            // Resetting only the chat box leaves the health panel's quarter turn from "]", its
            // scale and its saved values in place.
            _game.Run("vikingos_layout reset Chat box");
            Assert.Equal(90f, health.localEulerAngles.z, 2);
            // The text inside is turned the other way, to 270, so 90 + 270 = 360 keeps it upright.
            Assert.Equal(270f, health.Find("HealthText").localEulerAngles.z, 2);
            Assert.Equal(90f, (float)Saved("hudroot/healthpanel")["rot"]);
            Assert.Equal(1.05f, (float)Saved("hudroot/healthpanel")["scale"], 3);
            // The menu title is gone because the editor was closed.
            Assert.DoesNotContain("Viking OS v0.11.0", _game.Run("screen"));

            Assert.Contains("Health panel reset", _game.Run("vikingos_layout reset Health panel"));
            _game.Run("frames 1");
            // The panel reset brings back the position, the rotation of both panel and text, and
            // the width, and it removes the saved entry.
            Assert.Equal(home, health.anchoredPosition);
            Assert.Equal(0f, health.localEulerAngles.z, 2);
            Assert.Equal(0f, health.Find("HealthText").localEulerAngles.z, 2);
            Assert.Equal(width, health.sizeDelta.x);
            Assert.Null(Saved("hudroot/healthpanel"));
        }
    }
}
