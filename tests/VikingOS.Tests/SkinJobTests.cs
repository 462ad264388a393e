// Job 25: the IxtaLix skins in a game started with the mods they dress (a process), and the minimap's zoom and drag
// in the shared game.
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace VikingOS.Tests
{
    [Collection("host")]
    public sealed class SkinJobTests
    {
        private readonly HostFixture _game;
        public SkinJobTests(HostFixture game) { _game = game; }

        [Fact]
        public void TheIxtaLixSkinsFollowTheModeAndTheMoongatesArePinned()
        {
            string root = Directory.CreateTempSubdirectory("vikingos-skins-").FullName;
            try
            {
                using var game = new MultiplayerTests.HostProcess(root, "--name", "Tester", "--mods", "ixtalix,azuepi,bettercontinents");
                game.WaitFor("entered the world");
                // Moongates from BetterContinents' sites.json and from IxtaLix's zone locations.
                foreach (string pin in new[] { "'Britain Moongate' at (1211, -340)", "'Trinsic Moongate' at (-880, 1510)", "'Moongate' at (2410, 2390)", "'Moongate' at (-3010, 770)" })
                    game.WaitFor("[moongates] added pin " + pin + " to map and minimap.");
                game.WaitFor("uo-art skin: 5 role(s) drawn from the IxtaLixOnline folder");
                game.WaitFor("minimap skin: picture composed for a 16384 m minimap, drawn on world \"HostSeed\" only.");
                game.WaitFor("paperdoll skin: 5 equipment slot(s) mapped: AzuEPI_Slot_Helmet,");

                // IxtaLix mode on: the radar frame rings the small map, cut in to its opening.
                string on = Dump(game);
                Assert.Contains("sprite=VikingOS uo-art minimap.frame.small", on);
                Assert.Contains("Hud/hudroot/MiniMap/small/map   active=True  a[(0,0)..(1,1)] p(0.5,0.5) pos(0,0) size(-87.62,-87.62)", on);
                // The quest dialog is trimmed with the uo-art container panel (256x256), the paperdoll plaque reads the title.
                game.Send("talk edda");
                game.Poll("screen", "Image \"256x256\"");
                game.Send("click Close");
                game.Send("key Tab");
                game.WaitFor("plaque title: reading IxtaLixOnline's title.");
                game.WaitFor("paperdoll skin: the AzuEPI preview is fitted to the frame");

                // A word other than on or off gets the usage; mode off: Valheim's own minimap comes back; on again, the skins return.
                game.Send("ixtalix_mode maybe");
                game.WaitFor("ixtalix_mode [on|off]");
                game.Send("ixtalix_mode off");
                string off = Dump(game);
                Assert.DoesNotContain("uo-art", off);
                Assert.Contains("Hud/hudroot/MiniMap/small/map   active=True  a[(0,0)..(1,1)] p(0.5,0.5) pos(0,0) size(-10,-10)", off);
                int from;
                lock (game.Output) from = game.Output.Count;
                game.Send("ixtalix_mode on");
                game.WaitFor("minimap skin: small frame drawn", from: from);
                game.WaitFor("paperdoll skin: 5 equipment slot(s) mapped", from: from);
            }
            finally
            {
                try { Directory.Delete(root, true); } catch (IOException) { }
            }
        }

        /// vikingos_dumpui, and the file it wrote.
        private static string Dump(MultiplayerTests.HostProcess game)
        {
            int from;
            lock (game.Output) from = game.Output.Count;
            game.Send("vikingos_dumpui");
            game.WaitFor("vikingos_dumpui: wrote ", from: from);
            string line;
            lock (game.Output) line = game.Output.Skip(from).First(l => l.Contains("vikingos_dumpui: wrote "));
            return File.ReadAllText(line.Substring(line.IndexOf("wrote ") + 6).Trim());
        }

        [Fact]
        public void TheMinimapZoomsByItsButtonsAndItsDragIsSavedInTheLayout()
        {
            Minimap map = Minimap.instance;
            float zoom = map.SmallZoom, min = map.m_minZoom;
            try
            {
                _game.Run("click +");
                Assert.Equal(zoom * 0.7f, map.SmallZoom, 4);
                _game.Run("click -");
                Assert.Equal(zoom * 0.98f, map.SmallZoom, 4);

                // With the cursor free (the inventory open), the small map follows the mouse, and the move is saved.
                _game.Run("key Tab");
                Rect plus = Plus();
                var grab = new Vector2(plus.x - 40f, plus.y + 24f);
                _game.Drag(grab, new Vector2(30f, 20f));
                string layout = _game.Run("vikingos_layout");
                Assert.Contains("Minimap (small)", layout);
                Assert.Contains("hudroot/MiniMap/small", File.ReadAllText(Path.Combine(_game.Host.Root, "BepInEx", "config", "VikingOS", "layout.json")));
                Assert.Equal(plus.position + new Vector2(30f, 20f), Plus().position);
                _game.Run("vikingos_layout reset Minimap (small)");
                Assert.Equal(plus.position, Plus().position);
            }
            finally
            {
                _game.CloseInventory();
                map.SmallZoom = zoom;
                map.m_minZoom = min;
            }
        }

        private static Rect Plus() => GUIHost.LastFrame.Last(r => r.Kind == "Button" && r.Text == "+").Rect;
    }
}
