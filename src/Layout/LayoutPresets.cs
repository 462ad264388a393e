using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using VelriRen.Configuration;
using Newtonsoft.Json;

namespace VelriRen.Layout
{
    /// <summary>Saving HUD designs to files you can share.</summary>
    /// <remarks>A preset is the current element layout together with the panel settings, written
    /// to its own JSON file in the presets folder, from which it can be reloaded, edited with a
    /// text editor, or handed to someone. Loading restores the settings first and then applies
    /// the elements through LayoutEngine.ApplyAll.</remarks>
    internal static class LayoutPresets
    {
        /// <summary>
        /// Written into every saved file as "version"; Load reads the field but does not act on it.
        /// </summary>
        private const int CurrentVersion = 1;
        private const string Extension = ".json";

        private static readonly List<string> _names = new List<string>();
        private static bool _listed;

        /// <summary>The presets folder.</summary>
        public static string Folder => ModPaths.InConfigDir("presets");

        /// <summary>The saved preset names, alphabetical.</summary>
        public static IReadOnlyList<string> Names
        {
            get
            {
                // Lazy first scan, so the folder is not read until a caller asks for names.
                if (!_listed) Refresh();
                return _names;
            }
        }

        /// <summary>Rescan the folder. Cheap enough to run whenever the picker opens.</summary>
        public static void Refresh()
        {
            // Set before the scan so a failing folder read is not retried on every Names access;
            // only an explicit Refresh tries again.
            _listed = true;
            _names.Clear();
            try
            {
                if (!Directory.Exists(Folder)) return;
                // GetFiles with a "*.json" pattern lists only files ending in .json, and the list
                // holds names without the extension, as ResolvePath expects.
                foreach (string path in Directory.GetFiles(Folder, "*" + Extension))
                    _names.Add(Path.GetFileNameWithoutExtension(path));
                // Case-insensitive order so "alpha" and "Beta" sort together the way a player
                // reads them.
                _names.Sort(StringComparer.OrdinalIgnoreCase);
            }
            catch (Exception ex)
            {
                Diagnostics.Health("Layout presets", false,
                    "the presets folder could not be read, so no presets are listed. Reason: " + ex.Message);
            }
        }

        /// <summary>Whether a preset with this name exists (case-insensitive, like the file).</summary>
        public static bool Exists(string name)
        {
            if (string.IsNullOrEmpty(name)) return false;
            // Matched against the cached list, which can be stale until the next Refresh if files
            // change on disk outside this class.
            return Names.Any(n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>Save the current arrangement under a name, replacing one of the same name.</summary>
        /// <param name="message">What happened, in words, whether or not it worked.</param>
        public static bool Save(string name, out string message)
        {
            string path = ResolvePath(name, out message);
            if (path == null) return false;

            try
            {
                // Edits the layout editor still holds for its next commit are what is on screen too.
                LayoutEngine.Commit();
                var file = new PresetFile
                {
                    Name = name.Trim(),
                    Elements = LayoutStore.ExportAll(),
                    // A widget's position is in Elements; the options set about it are config
                    // entries, and an arrangement without them is half a design.
                    Settings = CaptureSettings()
                };
                // Created here rather than at startup so an unused mod leaves no empty presets
                // folder; a no-op when it already exists.
                Directory.CreateDirectory(Folder);
                // Overwrites any file of the same name, which is how saving under an existing name
                // replaces that preset.
                File.WriteAllText(path, JsonConvert.SerializeObject(file, Newtonsoft.Json.Formatting.Indented));
                // Rescan so a new name appears in Names straight away.
                Refresh();
                message = $"Saved \"{file.Name}\" - {file.Elements.Count} element(s) and {file.Settings.Count} setting(s).";
                Diagnostics.Trace(() => "presets: wrote " + path);
                return true;
            }
            catch (Exception ex)
            {
                message = "Could not save \"" + name + "\": " + ex.Message;
                Plugin.Log.LogError($"preset save failed for \"{name}\". Reason: {ex}");
                return false;
            }
        }

        /// <summary>Replace the current arrangement with a saved preset.</summary>
        /// <remarks>The elements go through LayoutEngine.ApplyAll.</remarks>
        public static bool Load(string name, out string message)
        {
            // ResolvePath trims and validates the name, so " Foo " loads Foo.json.
            string path = ResolvePath(name, out message);
            if (path == null) return false;

            if (!File.Exists(path))
            {
                message = "There is no preset called \"" + name + "\".";
                return false;
            }

            try
            {
                var file = JsonConvert.DeserializeObject<PresetFile>(File.ReadAllText(path));
                // JsonConvert returns null for an empty or whitespace-only file rather than
                // throwing.
                if (file == null)
                {
                    message = "\"" + name + "\" is empty or unreadable and was NOT applied.";
                    return false;
                }

                // Settings first, then the elements.
                int settings = RestoreSettings(file.Settings);
                // Settings are restored before this call, so ApplyAll runs against the options the
                // preset carries. A null Elements is passed through unchanged.
                LayoutEngine.ApplyAll(file.Elements);
                // A file missing "elements" deserializes with Elements null, which reports as 0
                // rather than throwing.
                int elements = file.Elements == null ? 0 : file.Elements.Count;
                message = $"Loaded \"{name}\" - {elements} element(s) and {settings} setting(s).";
                Diagnostics.Trace(() => $"presets: applied {path} ({elements} elements, {settings} settings)");
                return true;
            }
            catch (Exception ex)
            {
                // Thrown by the read or the parse, both of which happen before any setting is
                // restored; an exception from RestoreSettings or ApplyAll also lands here, after
                // earlier changes have already been applied.
                message = "\"" + name + "\" could not be read, so nothing was changed: " + ex.Message;
                Plugin.Log.LogError($"preset load failed for \"{name}\". Reason: {ex}");
                return false;
            }
        }

        /// <summary>Delete a saved preset. The live arrangement is untouched.</summary>
        public static bool Delete(string name, out string message)
        {
            string path = ResolvePath(name, out message);
            if (path == null) return false;

            try
            {
                // Checked inside the try because File.Exists itself can fail on an unreadable
                // folder.
                if (!File.Exists(path))
                {
                    message = "There is no preset called \"" + name + "\".";
                    return false;
                }
                File.Delete(path);
                Refresh();
                message = "Deleted \"" + name + "\".";
                return true;
            }
            catch (Exception ex)
            {
                message = "Could not delete \"" + name + "\": " + ex.Message;
                Plugin.Log.LogError($"preset delete failed for \"{name}\". Reason: {ex}");
                return false;
            }
        }

        private static Dictionary<string, string> CaptureSettings()
        {
            var settings = new Dictionary<string, string>();
            // Only the entries ConfigManager marks for presets are captured, and RestoreSettings
            // walks the same set, so a file never writes any other option.
            foreach (ConfigEntryBase entry in ConfigManager.PresetEntries())
            {
                if (entry == null) continue;
                // A getter that throws loses that one entry; the rest of the settings are still
                // saved.
                try { settings[Key(entry)] = entry.GetSerializedValue(); }
                catch (Exception ex) { Diagnostics.Trace(() => "presets: could not read " + Key(entry) + " - " + ex.Message); }
            }
            return settings;
        }

        /// <summary>Apply the values a preset carries. Individual failures are counted, not raised - one
        /// unreadable entry should not leave the rest unapplied.</summary>
        private static int RestoreSettings(Dictionary<string, string> settings)
        {
            if (settings == null || settings.Count == 0) return 0;

            int applied = 0;
            foreach (ConfigEntryBase entry in ConfigManager.PresetEntries())
            {
                if (entry == null) continue;
                string serialized;
                // Entries absent from the file keep their current value, so an older preset with
                // fewer settings leaves newer options as they are.
                if (!settings.TryGetValue(Key(entry), out serialized) || serialized == null) continue;
                try
                {
                    entry.SetSerializedValue(serialized);
                    applied++;
                }
                catch (Exception ex)
                {
                    // A value that cannot be applied should not throw away the rest of the preset -
                    // skip it and say so.
                    Diagnostics.Trace(() => "presets: could not apply " + Key(entry) + " = \"" + serialized + "\" - " + ex.Message);
                }
            }
            return applied;
        }

        /// <summary>Section + "/" + key - unique across the whole file, since section names are unique
        /// within it and keys are unique within a section.</summary>
        private static string Key(ConfigEntryBase entry)
        {
            // For example, section "Grid" and key "Columns" become "Grid/Columns".
            return entry.Definition.Section + "/" + entry.Definition.Key;
        }

        private static string ResolvePath(string name, out string message)
        {
            message = null;
            if (string.IsNullOrWhiteSpace(name))
            {
                message = "Give the preset a name first.";
                return null;
            }
            string clean = name.Trim();
            // Checked after trimming, so surrounding spaces are allowed but a slash anywhere in
            // the name is not.
            if (clean.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            {
                message = "A preset name cannot contain \\ / : * ? \" < > |";
                return null;
            }
            // Counted on the trimmed name: 48 characters plus ".json" makes at most 53 characters
            // of file name.
            if (clean.Length > 48)
            {
                message = "That name is too long - 48 characters at most.";
                return null;
            }
            // A listed preset whose name differs only in case is that file, spelled as it is listed.
            clean = Names.FirstOrDefault(n => string.Equals(n, clean, StringComparison.OrdinalIgnoreCase)) ?? clean;
            return Path.Combine(Folder, clean + Extension);
        }

        /// <summary>The on-disk shape. The element value type is LayoutStore.Adjustment.</summary>
        [Serializable]
        private sealed class PresetFile
        {
            [JsonProperty("version")]
            public int Version = CurrentVersion;
            [JsonProperty("name")]
            public string Name = string.Empty;
            [JsonProperty("elements")]
            public Dictionary<string, LayoutStore.Adjustment> Elements =
                new Dictionary<string, LayoutStore.Adjustment>();
            /// <summary>The panel options - one serialized string per config entry, keyed
            /// "Section/Key", in its own section rather than mixed in with the elements.</summary>
            [JsonProperty("settings")]
            public Dictionary<string, string> Settings = new Dictionary<string, string>();
        }
    }
}
