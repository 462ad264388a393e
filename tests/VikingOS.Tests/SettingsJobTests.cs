// The settings jobs: vikingos_debug's switch, weldevex.VikingOS.cfg, server-owned settings and their lock, the legacy VelriRen names.
using System.IO;
using ServerSync;
using VelriRen.Configuration;
using Xunit;

namespace VikingOS.Tests
{
    [Collection("host")]
    public class SettingsJobTests
    {
        private readonly HostFixture _game;
        public SettingsJobTests(HostFixture game) { _game = game; }

        /// <summary>
        /// Read fresh on every access, so each check sees what the last command saved.
        /// </summary>
        private string Cfg => File.ReadAllText(Path.Combine(_game.Host.Root, "BepInEx", "config", "weldevex.VikingOS.cfg"));

        [Fact]
        public void DebugSwitchesTraceLoggingSavesItAndABadWordPrintsOnlyTheUsage()
        {
            // Turning debug on is also written to weldevex.VikingOS.cfg as "Debug Logging = true".
            Assert.Contains("VikingOS v0.11.0  -  debug logging ON", _game.Run("vikingos_debug on"));
            Assert.Contains("Debug Logging = true", Cfg);
            // With debug on, F10 logs through the VikingOS.Debug source. The second F10 closes the
            // layout editor again, so it does not stay open for later tests.
            Assert.Contains("[Info   :VikingOS.Debug] layout editor opened", _game.Run("key F10"));
            _game.Run("key F10");

            string bad = _game.Run("vikingos_debug maybe");
            Assert.Contains("vikingos_debug: expected 'on' or 'off'.", bad);
            // A word other than on or off prints only the usage, without the version banner, and
            // leaves debug logging on.
            Assert.DoesNotContain("VikingOS v0.11.0", bad);
            Assert.True(ConfigManager.debugLogging.Value);

            // "OFF" in capitals is accepted too.
            Assert.Contains("VikingOS v0.11.0  -  debug logging off", _game.Run("vikingos_debug OFF"));
            Assert.Contains("Debug Logging = false", Cfg);
            Assert.DoesNotContain("VikingOS.Debug", _game.Run("key F10"));
            _game.Run("key F10");
        }

        [Fact]
        public void AServerOwnedSettingTakesTheServersValueWhileLockedAndThePlayersOwnWhenNot()
        {
            ConfigSync sync = ConfigManager.Sync;
            // What a server sends: GIF sharing forbidden, once with the lock on and once with it off.
            ConfigManager.gifAllowShared.Value = false;
            // GetServerValues takes a snapshot of the synced settings. The first has the lock on
            // and sharing false, the second the lock off. The local values are then set back to
            // lock on and sharing true.
            byte[] locked = sync.GetServerValues();
            ConfigManager.serverConfigLocked.Value = false;
            byte[] unlocked = sync.GetServerValues();
            ConfigManager.serverConfigLocked.Value = true;
            ConfigManager.gifAllowShared.Value = true;
            try
            {
                Assert.True(sync.ApplyServerValues(locked));
                Assert.Contains("server forbids sharing", _game.Run("vikingos_debug"));
                ConfigManager.gifAllowShared.Value = true;
                // While the locked snapshot applies, writing true still reads back false, because
                // the server's value wins.
                Assert.False(ConfigManager.gifAllowShared.Value);
                Assert.Contains("Allow Shared GIFs = true", Cfg);   // the player's own value stays in the file

                // Under the unlocked snapshot, the player's own true is in force again.
                Assert.True(sync.ApplyServerValues(unlocked));
                Assert.Contains("server allows sharing", _game.Run("vikingos_debug"));
            }
            finally { sync.ResetToLocal(); }
            Assert.True(ConfigManager.serverConfigLocked.Value);
        }

        [Fact]
        public void TheLegacyVelriRenConfigAndFolderMoveToTheVikingOSNamesWithoutOverwriting()
        {
            // A separate temp root keeps this run away from the shared game's config.
            string root = Directory.CreateTempSubdirectory("vikingos-legacy-").FullName;
            string config = Path.Combine(root, "BepInEx", "config");
            // Writes the old-named files: a cfg with the debug flag, a layout.json with the hotbar
            // x offset, and a preset named after x. For example, x = 15 gives "Old 15.json".
            void Legacy(bool debug, float x)
            {
                Directory.CreateDirectory(Path.Combine(config, "VelriRen", "presets"));
                File.WriteAllText(Path.Combine(config, "weldevex.VelriRen.cfg"), "[99 - Debug]\nDebug Logging = " + (debug ? "true" : "false") + "\n");
                File.WriteAllText(Path.Combine(config, "VelriRen", "layout.json"), "{\"elements\":{\"hudroot/HotKeyBar\":{\"x\":" + x + ",\"y\":5}}}");
                File.WriteAllText(Path.Combine(config, "VelriRen", "presets", "Old " + x + ".json"), "{}");
            }
            try
            {
                Legacy(true, 15f);
                string output = HostProcess.Run(root, new string[0], "vikingos_debug", "vikingos_layout");
                Assert.Contains("migrated configuration: weldevex.VelriRen.cfg -> weldevex.VikingOS.cfg", output);
                Assert.Contains("debug logging ON", output);
                Assert.Contains("Hotbar                   offset      15,      5", output);
                // After the first run, the old cfg and the old folder are gone, and debug ON and
                // offset 15 came along with them.
                Assert.False(File.Exists(Path.Combine(config, "weldevex.VelriRen.cfg")));
                Assert.False(Directory.Exists(Path.Combine(config, "VelriRen")));

                // Left behind again beside the current names: only what is missing moves.
                Legacy(false, 99f);
                output = HostProcess.Run(root, new string[0], "vikingos_debug", "vikingos_layout");
                // With the new names already in place, debug stays ON and the offset stays 15.
                // Only the missing preset "Old 99.json" moves, so the old cfg and the old
                // layout.json stay where they are.
                Assert.Contains("debug logging ON", output);
                Assert.Contains("Hotbar                   offset      15,      5", output);
                Assert.True(File.Exists(Path.Combine(config, "VikingOS", "presets", "Old 99.json")));
                Assert.True(File.Exists(Path.Combine(config, "VelriRen", "layout.json")));
                Assert.True(File.Exists(Path.Combine(config, "weldevex.VelriRen.cfg")));
            }
            finally { Directory.Delete(root, true); }
        }
    }
}
