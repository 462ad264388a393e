/*
 * Checks whether the assembly embeds the default-layout preset and copies it into the presets
 * folder as an ordinary JSON file. Available probes the manifest resource once and caches the
 * answer. EnsureExtracted checks it, then compares the persisted wonderlandExtracted marker with
 * CurrentRevision, writes the file, raises the marker and refreshes the preset list. The prompt
 * calls it on every frame it draws, and the marker check makes each call after the first
 * successful write return at once.
 */
using System;
using System.IO;
using System.Reflection;
using VelriRen.Configuration;

namespace VelriRen.Layout
{
    /// <summary>
    /// The bundled default-layout preset, and its one-time extraction into presets/.
    ///
    /// Extraction, not a load: once the file is in the folder it is an ordinary preset -
    /// it shows in the preset row, it can be saved over or removed like any other, and
    /// nothing needs to keep a second copy of the layout in code. The copy happens once
    /// per revision. Deleting the file from presets/ does NOT bring it back within the
    /// same revision.
    /// </summary>
    internal static class WonderlandLayout
    {
        /// The preset's name: presets/Wonderland.json, and the Load the offer makes.
        public const string PresetName = "Wonderland";

        /// <summary>
        /// GetManifestResourceStream returns null when no resource has this name, and both readers
        /// below treat that as "not bundled".
        /// </summary>
        private const string ResourceName = "VelriRen.Presets.Wonderland.json";

        /// <summary>
        /// Which revision of the bundled preset this build ships. Bump it (with a fresh
        /// export) whenever the JSON changes, so every installed copy picks the new
        /// layout up rather than keeping the original - extraction spends the "already
        /// extracted" marker once per revision, and then writes over the file in presets/.
        /// </summary>
        public const int CurrentRevision = 1;

        /// <summary>
        /// Null means not probed yet; after the first read it holds true or false for the rest of
        /// the process.
        /// </summary>
        private static bool? _available;

        /// <summary>True when the build actually carries the bundled preset. Checked
        /// once; the stream is closed straight away.</summary>
        public static bool Available
        {
            get
            {
                if (_available == null)
                {
                    try
                    {
                        // The stream is opened only to test that it exists and is disposed at
                        // once. Any exception during the probe counts as unavailable, so it never
                        // reaches the drawing code.
                        using (Stream stream = typeof(WonderlandLayout).Assembly
                            .GetManifestResourceStream(ResourceName))
                            _available = stream != null;
                    }
                    catch { _available = false; }
                }
                return _available.Value;
            }
        }

        /// <summary>Copies the bundled preset into presets/ once per revision. Best-effort
        /// throughout: a folder that cannot be written to costs the fairy tale its place
        /// in the preset row.</summary>
        public static void EnsureExtracted()
        {
            try
            {
                if (!Available) return; // nothing bundled: nothing to extract, and the
                                        // marker stays wherever it was.
                if (ConfigManager.wonderlandExtracted == null) return;
                // Revision-aware: a player whose copy was extracted under an earlier build
                // gets the current one, once - and after this write the marker says which
                // revision that was, so it happens exactly once per revision.
                if (ConfigManager.wonderlandExtracted.Value >= CurrentRevision) return;
                // The resource is opened a second time here. A null stream still returns before
                // the marker moves, so a missing resource is never recorded as extracted.
                using (Stream stream = typeof(WonderlandLayout).Assembly.GetManifestResourceStream(ResourceName))
                {
                    if (stream == null) return;
                    // CreateDirectory does nothing when the folder already exists. File.Create
                    // truncates an existing Wonderland.json, so whatever the player saved under
                    // that name is replaced when a new revision is extracted.
                    Directory.CreateDirectory(LayoutPresets.Folder);
                    using (FileStream file = File.Create(Path.Combine(LayoutPresets.Folder, PresetName + ".json")))
                        stream.CopyTo(file);
                }
                // The marker moves only after the copy has finished; a failed write jumps to the
                // catch and leaves it as it was, so the next call tries again. Example: marker 0
                // and CurrentRevision 1 writes the file and sets the marker to 1, and every later
                // call returns at the >= check.
                ConfigManager.wonderlandExtracted.Value = CurrentRevision;
                LayoutPresets.Refresh();
                Diagnostics.Trace(() => "wonderland: revision " + CurrentRevision + " extracted into presets/");
            }
            catch (Exception ex)
            {
                // Only the message is logged, and nothing is rethrown, so the prompt keeps
                // drawing.
                Plugin.Log.LogWarning("could not extract the Wonderland preset (non-fatal, the " +
                    "prompt and preset row simply go without it). Reason: " + ex.Message);
            }
        }
    }
}
