using System;
using System.IO;
using BepInEx;
using BepInEx.Logging;

namespace VelriRen
{
    /// <summary>
    /// Where the mod keeps its own files (the displayed name is VikingOS; the VelriRen
    /// spellings below only ever appear inside the legacy-name migration).
    /// Everything that touches the BepInEx config directory asks here, so the folder,
    /// the config file and the paths inside the folder stay consistent.
    /// </summary>
    internal static class ModPaths
    {
        /// <summary>
        /// The one place the folder NAME is written.
        /// </summary>
        public const string FolderName = "VikingOS";

        // ---------------------------------------------------------------
        // Names this mod wore before. Files and folders under the old
        // name ONLY EVER move - nothing is deleted or overwritten; anything
        // that cannot move is left exactly where it is. One-time by
        // construction: after the move, the old names are gone from every
        // path below.
        // ---------------------------------------------------------------

        private const string LegacyFolderName = "VelriRen";
        private const string LegacyConfigFile = "weldevex.VelriRen.cfg";
        private const string CurrentConfigFile = "weldevex.VikingOS.cfg";
        private static readonly ManualLogSource Log =
            BepInEx.Logging.Logger.CreateLogSource("VikingOS.Paths");

        /// <summary>The folder this mod keeps its own files in (positions, widgets).</summary>
        public static string ConfigDir
        {
            get { return Path.Combine(Paths.ConfigPath, FolderName); }
        }

        /// <summary>A path inside that folder. Prefer this to string-building at the call site.</summary>
        public static string InConfigDir(string leaf)
        {
            return Path.Combine(ConfigDir, leaf);
        }

        /// <summary>
        /// Moves configuration and layouts left behind by an earlier name over to the current
        /// one. Idempotent: after the first successful run the legacy paths are gone and every
        /// call is a no-op. Never deletes, never overwrites.
        /// </summary>
        /// <returns>True when the config file was moved, so the caller must reload it.</returns>
        public static bool MigrateLegacyNames()
        {
            bool moved = false;
            try
            {
                // A moved config file is the only outcome reported back, because the caller must
                // reload the config only in that case. A moved folder holds layouts that are read
                // later, so it needs no reload.
                moved |= MoveFile(
                    Path.Combine(Paths.ConfigPath, LegacyConfigFile),
                    Path.Combine(Paths.ConfigPath, CurrentConfigFile));

                // Runs even when the file move did nothing. The file and the folder are migrated
                // independently, so a partly migrated setup still finishes.
                MoveDirectory(Path.Combine(Paths.ConfigPath, LegacyFolderName), ConfigDir);
            }
            catch (Exception ex)
            {
                // Deliberately non-fatal: a failure here must never be the reason the UI
                // does not come up.
                Log.LogWarning("could not migrate the old VelriRen-named configuration " +
                    "(non-fatal, VikingOS starts on its defaults and your old files are " +
                    "untouched). Reason: " + ex.Message);
            }
            return moved;
        }

        private static bool MoveFile(string from, string to)
        {
            // Skips when there is no legacy file, and also when a current file already exists.
            // That existing file wins and is never overwritten; the legacy file stays where it is.
            if (!File.Exists(from) || File.Exists(to)) return false;
            File.Move(from, to);
            Log.LogInfo("migrated configuration: " + Path.GetFileName(from) + " -> " +
                Path.GetFileName(to));
            return true;
        }

        private static void MoveDirectory(string from, string to)
        {
            if (!Directory.Exists(from)) return;
            // When no current folder exists yet, the whole legacy folder is renamed in one step.
            // Otherwise the two are merged file by file below.
            if (!Directory.Exists(to))
            {
                Directory.Move(from, to);
                Log.LogInfo("migrated configuration folder: " + LegacyFolderName + "/ -> " +
                    FolderName + "/");
                return;
            }
            int moved = 0;
            foreach (string file in Directory.GetFiles(
                from, "*", SearchOption.AllDirectories))
            {
                // Turns the full path into a path relative to the legacy folder. For example, from
                // ".../VelriRen" and file ".../VelriRen/a/b.json" give "a/b.json", which is then
                // placed under the current folder.
                string relative = file.Substring(from.Length).TrimStart(
                    Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                string target = Path.Combine(to, relative);
                // A file that already exists under the current name is kept, and the legacy copy
                // stays behind. This is why the old folder may not end up empty.
                if (File.Exists(target)) continue;
                // Recreates nested subfolders in the target, since File.Move does not create them.
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Move(file, target);
                moved++;
            }
            if (moved > 0)
                Log.LogInfo("migrated " + moved + " file(s) from " + LegacyFolderName + "/ into " +
                    FolderName + "/. The old folder is left in place - delete it once you are happy.");
        }
    }
}
