using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using UnityEngine;

namespace VelriRen.Layout
{
/// <summary>
/// On-disk storage for the player's layout. Only the deltas the player has
/// actually changed live in the file; an absent id means "defaults" on
/// read-back. The file is written whole on each change, which for this much
/// data is instant and avoids stale-state bugs.
/// </summary>
/// <remarks>
/// JSON rather than YAML because Valheim's Newtonsoft.Json is guaranteed to be
/// on the game's reference path and YamlDotNet is not.
/// </remarks>
internal static class LayoutStore
{
    /// <summary>
    /// Version number written into every new file through LayoutFile's initialiser; Load does not
    /// compare it against anything.
    /// </summary>
    private const int CurrentVersion = 1;

    /// <summary>
    /// Set when the in-memory layout differs from what was last read or written; SaveIfDirty clears
    /// it only after a successful write.
    /// </summary>
    private static bool _dirty;

    /// <summary>One element's stored offset, scale, rotation and size.</summary>
    [System.Serializable]
    public sealed class Adjustment
    {
        [JsonProperty("x")]
        public float X;

        [JsonProperty("y")]
        public float Y;

        [JsonProperty("rot")]
        public float Rotation;

        [JsonProperty("w")]
        public float Width;

        [JsonProperty("h")]
        public float Height;

        /// <summary>
        /// Defaults to 1 so an entry whose JSON has no "scale" key reads back as unscaled, not as
        /// zero size.
        /// </summary>
        [JsonProperty("scale")]
        public float Scale = 1f;
    }

    [System.Serializable]
    private sealed class LayoutFile
    {
        [JsonProperty("version")]
        public int Version = CurrentVersion;

        [JsonProperty("elements")]
        public Dictionary<string, Adjustment> Elements = new();
    }

    /// <summary>
    /// Both the live file and its backup sit in the mod's config folder.
    /// </summary>
    public static string FilePath => ModPaths.InConfigDir("layout.json");

    // Held rather than re-read on each call - the UI path manipulates adjustments
    // at pointer-drag rate and the disk round-trip would be noticeable.
    private static LayoutFile _data = new LayoutFile();

    /// <summary>
    /// Every stored adjustment keyed by element id, as copies.
    /// </summary>
    public static Dictionary<string, Adjustment> ExportAll()
    {
        // Copies each entry, so callers can edit the result without touching the live layout. Null
        // entries are skipped.
        var copy = new Dictionary<string, Adjustment>(_data.Elements.Count);
        foreach (var pair in _data.Elements)
            if (pair.Value != null)
                copy[pair.Key] = new Adjustment
                {
                    X = pair.Value.X,
                    Y = pair.Value.Y,
                    Scale = pair.Value.Scale,
                    Rotation = pair.Value.Rotation,
                    Width = pair.Value.Width,
                    Height = pair.Value.Height,
                };
        return copy;
    }

    /// <summary>
    /// Replaces everything with the given entries - what loading a preset does.
    /// Entries that resolve to the defaults are dropped by the setter.
    /// </summary>
    public static void ReplaceAll(IDictionary<string, Adjustment> values)
    {
        // Clears first, so any id missing from the incoming set ends up at defaults, not left over
        // from before.
        Clear();
        if (values == null) return;
        foreach (var pair in values)
        {
            if (pair.Value != null)
                Set(pair.Key, new Vector2(pair.Value.X, pair.Value.Y), pair.Value.Scale, pair.Value.Rotation, new Vector2(pair.Value.Width, pair.Value.Height));
        }
    }

    /// <summary>
    /// Returns the stored adjustment for an element, or defaults if there is none
    /// (zero offset, scale 1, rotation 0, size 0 = unchanged).
    /// </summary>
    public static bool TryGet(string id, out Vector2 offset, out float scale, out float rotation, out Vector2 size)
    {
        // A stored entry is never all-defaults, because Set removes those, so true means the
        // element really was changed.
        if (_data.Elements.TryGetValue(id, out var entry))
        {
            offset = new Vector2(entry.X, entry.Y);
            scale = entry.Scale;
            rotation = entry.Rotation;
            size = new Vector2(entry.Width, entry.Height);
            return true;
        }
        // These defaults must match the isDefault test in Set, or an untouched element would be
        // written back as a delta.
        offset = Vector2.zero;
        scale = 1f;
        rotation = 0f;
        size = Vector2.zero;
        return false;
    }

    public static int Count => _data.Elements.Count;

    /// <summary>
    /// Stores an adjustment, or removes it if it equals the defaults, so only
    /// deltas the player actually changed are recorded.
    /// </summary>
    public static void Set(string id, Vector2 offset, float scale, float rotation, Vector2 size)
    {
        // Offset and size compare exactly, while scale and rotation use Approximately, so float
        // drift like 0.9999999 still counts as the default scale.
        bool isDefault = offset == Vector2.zero && Mathf.Approximately(scale, 1f) && Mathf.Approximately(rotation, 0f) && size == Vector2.zero;
        if (isDefault)
        {
            if (_data.Elements.Remove(id)) _dirty = true;
            return;
        }

        // The entry is created before the equality check below, so a brand-new id always differs
        // from the new Adjustment's zeros and scale 1 unless the values match them.
        if (!_data.Elements.TryGetValue(id, out var entry))
        {
            entry = new Adjustment();
            _data.Elements[id] = entry;
        }

        // Only write back on an actual change so the disk traffic stays bounded
        // by the player's edit rate.
        if (entry.X == offset.x && entry.Y == offset.y && entry.Scale == scale && entry.Rotation == rotation && entry.Width == size.x && entry.Height == size.y)
            return;

        // The entry is edited in place: copies handed out by ExportAll are unaffected.
        entry.X = offset.x;
        entry.Y = offset.y;
        entry.Scale = scale;
        entry.Rotation = rotation;
        entry.Width = size.x;
        entry.Height = size.y;
        _dirty = true;
    }

    public static void Clear()
    {
        // An already-empty layout leaves _dirty alone, so a reset of nothing writes nothing.
        if (_data.Elements.Count == 0) return;
        _data.Elements.Clear();
        _dirty = true;
    }

    /// <summary>
    /// Written alongside layout.json just before a reset. Overwritten each time,
    /// so it holds the layout just before the most recent reset rather than
    /// accumulating a stack.
    /// </summary>
    public static string BackupPath => ModPaths.InConfigDir("layout.backup.json");

    public static void Backup()
    {
        try
        {
            // With no file there is nothing to back up, and any older backup is left as it was.
            if (!File.Exists(FilePath))
                return; // nothing to lose - already at defaults
            // overwrite: true keeps only one generation of backup.
            File.Copy(FilePath, BackupPath, overwrite: true);
            Diagnostics.Trace(() => $"layout: previous layout copied to {BackupPath} before reset");
        }
        catch (System.Exception e)
        {
            Diagnostics.Health("Saved layout", false,
                "the pre-reset backup could not be written, so this reset cannot be undone. "
                + "Reason: " + e.Message);
        }
    }

    /// <summary>
    /// Reads the file if it exists. A missing file is not an error - it means the
    /// player has never moved anything - so it is logged as healthy.
    /// </summary>
    public static void Load()
    {
        try
        {
            if (!File.Exists(FilePath))
            {
                _data = new LayoutFile();
                Diagnostics.Health("Saved layout", true, "no layout file yet - every element is at its default position");
                return;
            }
            string json = File.ReadAllText(FilePath);
            // A file holding "null" deserialises to null and is treated as an empty layout.
            _data = JsonConvert.DeserializeObject<LayoutFile>(json) ?? new LayoutFile();
            // A file without an "elements" key leaves this null; every other method assumes it is
            // set.
            if (_data.Elements == null)
                _data.Elements = new Dictionary<string, Adjustment>();
            // The state just read matches the disk, so there is nothing to write back.
            _dirty = false;
            Diagnostics.Health("Saved layout", true,
                $"{_data.Elements.Count} customised element(s) loaded from layout.json");
        }
        catch (System.Exception e)
        {
            // On a read failure the defaults are used in memory, and the unreadable file is not
            // overwritten here.
            _data = new LayoutFile();
            Diagnostics.Health("Saved layout", false,
                "layout.json could not be read, so every element is at its default position. "
                + "The file has been left alone. Reason: " + e.Message);
            Plugin.Log.LogError(e);
        }
    }

    /// <summary>
    /// Writes only if something changed. Cheap, so safe to call every frame from
    /// the poll loop.
    /// </summary>
    public static void SaveIfDirty()
    {
        // The early return is what keeps this cheap enough to call every frame.
        if (!_dirty) return;
        try
        {
            // Creates the config folder on a first save if it is not there yet.
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            File.WriteAllText(FilePath, JsonConvert.SerializeObject(_data, Formatting.Indented));
            // Cleared only after the write succeeds; a throw skips this, so the next call retries.
            _dirty = false;
            Diagnostics.Trace(() => $"layout: saved {_data.Elements.Count} customised element(s) to {FilePath}");
        }
        catch (System.Exception e)
        {
            // Keep _dirty so the next frame retries once the cause clears.
            Diagnostics.Health("Saved layout", false,
                "layout.json could not be written. Your changes are active but will not "
                + "survive a restart. Reason: " + e.Message);
            Plugin.Log.LogError(e);
        }
    }
}
}
