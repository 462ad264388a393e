using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using VelriRen.Configuration;

namespace VelriRen.Layout
{
/// <summary>
/// A preset whose file ships inside the dll rather than next to it. It is
/// copied into the presets folder once per revision, and the player is asked
/// about it once per revision.
/// </summary>
internal sealed class ShippedLayout
{
    private readonly string _resourceName;
    private readonly Func<bool> _applicable;
    private readonly Func<ConfigEntry<int>> _offered, _extracted;

    private ShippedLayout(string presetName, string resourceName, int revision,
        string savedAs, string question, string tryLabel,
        Func<bool> applicable, Func<ConfigEntry<int>> offered, Func<ConfigEntry<int>> extracted)
    {
        PresetName = presetName;
        _resourceName = resourceName;
        Revision = revision;
        SavedAs = savedAs;
        Question = question;
        TryLabel = tryLabel;
        _applicable = applicable;
        _offered = offered;
        _extracted = extracted;
    }

    // Whether the player still has to be asked about this revision.
    public bool Pending
    {
        get
        {
            // A missing config entry, for example one not bound yet, means the preset is never
            // pending.
            var stored = _offered();
            return stored != null
                && Available
                && _applicable()
                && stored.Value < Revision
                && !Deferred.Contains(this);
        }
    }

    /// <summary>
    /// Settles the question for this revision, whatever the answer was.
    /// </summary>
    public void MarkAnswered()
    {
        var stored = _offered();
        // Written even on a decline, so the same revision is not asked about again.
        if (stored != null) stored.Value = Revision;
    }

    /// <summary>
    /// Set once an extraction has failed, so it is not retried for the rest of
    /// the session.
    /// </summary>
    private bool _extractGaveUp;

    /// <summary>
    /// Copies a bundled revision newer than the one last extracted into the
    /// presets folder; an equal or older one touches nothing.
    /// </summary>
    public void EnsureExtracted()
    {
        try
        {
            // After one failure the extraction is not retried this session.
            if (_extractGaveUp || !Available || !_applicable())
                return;
            var stored = _extracted();
            // A revision already extracted is never written again, so later edits the player makes
            // to the file survive.
            if (stored == null || stored.Value >= Revision)
                return;
            string target = Path.Combine(LayoutPresets.Folder, PresetName + Extension);
            // Only the first extraction moves a same-named file aside. Later revisions overwrite
            // the file extracted before.
            if (stored.Value == 0 && File.Exists(target))
            {
                // First extraction with a preset of that name already there:
                // the player's file is kept under another name.
                string kept = KeepExisting(name: PresetName);
                Plugin.Log.LogInfo(PresetName + ": a preset of that name already existed, "
                    + "so it was kept as " + kept + ".");
            }
            // Copied byte for byte from the embedded resource.
            using (var stream = typeof(ShippedLayout).Assembly.GetManifestResourceStream(_resourceName))
            {
                if (stream == null) return; // unreachable after Available - the bundle carries it
                Directory.CreateDirectory(LayoutPresets.Folder);
                using (var output = File.Create(target))
                    stream.CopyTo(output);
            }
            // Settled only after the write lands, so a preset that fails to
            // reach the disk is tried again next session.
            stored.Value = Revision;
            // Refreshes the list so the new preset shows without a restart.
            LayoutPresets.Refresh();
            Diagnostics.Trace(() => $"{PresetName}: revision {Revision} extracted into presets/");
        }
        catch (Exception e)
        {
            // The stored revision was not raised, so the next session tries again.
            _extractGaveUp = true;
            // Non-fatal, but not left silent either: the prompt and the preset
            // list go without this shipped preset, and the log says why.
            Plugin.Log.LogWarning($"could not extract the {PresetName} preset (non-fatal; the prompt "
                + "and preset row go without it this session). Reason: " + e.Message);
        }
    }

    public string Try()
    {
        // Before the screen has been measured (or before measuring gave up
        // this session), the preset waits and is put in place once it has.
        if (!LayoutDefaults.Settled && !LayoutDefaults.GaveUpThisSession)
        {
            // Asking twice before measuring queues the preset only once.
            if (!Deferred.Contains(this)) Deferred.Add(this);
            return $"The {PresetName} layout will be put in place when you enter your next world, once VikingOS has measured your screen. Your screen is saved as the \"{SavedAs}\" preset at that point.";
        }
        return ApplyNow();
    }

    public static void ApplyDeferred()
    {
        if (Deferred.Count == 0) return;
        if (!LayoutDefaults.Settled && !LayoutDefaults.GaveUpThisSession) return;
        // Works on a snapshot and clears the queue first, so a preset that fails is not retried in
        // a loop this session.
        var due = Deferred.ToArray();
        Deferred.Clear();
        foreach (var preset in due)
        {
            // ApplyNow returns a message instead of throwing for expected failures; the catch
            // handles anything else.
            try { Plugin.Log.LogInfo(preset.PresetName + ": " + preset.ApplyNow()); }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"{preset.PresetName}: could not be put in place when the world started (non-fatal, it will be offered again). Reason: " + e.Message);
            }
        }
    }

    private string ApplyNow()
    {
        try
        {
            if (!LayoutPresets.Exists(PresetName))
                return $"The {PresetName} layout is not in your presets folder, so nothing was changed.";
            // Moves any existing preset with the SavedAs name aside before the current screen is
            // saved under that name.
            string keptAs = KeepExisting(SavedAs);
            // A failed save only logs a warning and does not stop the load, which is why the
            // outcome message has a second form.
            bool saved = LayoutPresets.Save(SavedAs, out string saveError);
            if (!saved)
                Plugin.Log.LogWarning($"{PresetName}: could not save the \"{SavedAs}\" preset first. Reason: " + saveError);
            // A failed load returns early, so the prompt is not marked answered and is asked
            // again.
            if (!LayoutPresets.Load(PresetName, out string error))
                return "That did not work, and nothing was changed: " + error;
            // Runs after the preset is loaded, so the measuring step does not overwrite the
            // preset's values.
            LayoutDefaults.SettleForLayout();
            // Settled permanently once applied: accepting is the answer this
            // prompt existed to ask.
            MarkAnswered();
            string outcome = $"The {PresetName} layout is in place - it will greet you in the next world you enter."
                + (saved ? $" The screen you had before is saved as the \"{SavedAs}\" preset." : $" (The screen you had before could not be saved as a preset, but layout.backup.json was written.)");
            if (keptAs != null) outcome += $" An earlier preset called \"{SavedAs}\" is kept as \"{keptAs}\".";
            return outcome;
        }
        catch (Exception e)
        {
            return "That did not work, and nothing was changed: " + e.Message;
        }
    }

    /// <summary>
    /// Moves an existing preset of this name aside under a dated name and
    /// returns that file name, or null if there was none.
    /// </summary>
    private static string KeepExisting(string name)
    {
        string existing = Path.Combine(LayoutPresets.Folder, name + Extension);
        if (!File.Exists(existing))
            return null;
        // The timestamp runs from year down to seconds, so saved copies sort by when they were
        // made.
        string kept = name + ".your-copy-" + DateTime.Now.ToString("yyyyMMddHHmmss") + Extension;
        File.Move(existing, Path.Combine(LayoutPresets.Folder, kept));
        LayoutPresets.Refresh();
        return kept;
    }

    // The preset the player's screen is saved as before this one is loaded.
    public string SavedAs { get; }

    /// <summary>The question the player is asked.</summary>
    public string Question { get; }

    // The preset's display name; everything else derives from it.
    public string PresetName { get; }

    // The revision offered: asked once per preset per revision, so shipping a
    // redrawn preset asks again while an untouched one never re-asks.
    public int Revision { get; }

    // The label of the button that tries this preset.
    public string TryLabel { get; }

    // Whether the dll carries this preset's resource, resolved lazily; a probe
    // that throws counts as unavailable.
    private bool? _available;

    public bool Available
    {
        get
        {
            // Probed only once; the result is cached for the session, including false.
            if (!_available.HasValue)
            {
                try
                {
                    using (var probe = typeof(ShippedLayout).Assembly.GetManifestResourceStream(_resourceName))
                        _available = probe != null;
                }
                catch { _available = false; }
            }
            return _available.Value;
        }
    }

    /// <summary>
    /// The extension of a preset file.
    /// </summary>
    private const string Extension = ".json";

    /// <summary>
    /// Always applicable. Raising the revision here re-extracts the file and asks the player again.
    /// </summary>
    public static readonly ShippedLayout Wonderland = new(
        presetName: "Wonderland",
        resourceName: "VelriRen.Presets.Wonderland.json",
        revision: 1,
        savedAs: "Previous",
        question: "Keep your current layout, or try Weldevex's Wonderland default layout?",
        tryLabel: "Try Wonderland",
        applicable: () => true,
        offered: () => ConfigManager.wonderlandOffered,
        extracted: () => ConfigManager.wonderlandExtracted);

    // The second shipped preset: gated on IxtaLix Online rather than on
    // always, because its coordinates describe that plugin's regions and mean
    // nothing without it.
    public static readonly ShippedLayout IxtalixOnline = new(
        presetName: "IxtaLix Online",
        resourceName: "VelriRen.Presets.IxtaLix Online.json",
        revision: 1,
        savedAs: "Before IxtaLix Online",
        question: "Keep your current layout, or try the IxtaLix Online layout?",
        tryLabel: "Try IxtaLix Online",
        applicable: () => Chainloader.PluginInfos.ContainsKey(IxtalixGuid),
        offered: () => ConfigManager.ixtalixOnlineOffered,
        extracted: () => ConfigManager.ixtalixOnlineExtracted);

    // The plugin GUID the second preset is gated on.
    private const string IxtalixGuid = "weldevex.ixtalixonline";

    /// <summary>
    /// Every shipped preset.
    /// </summary>
    public static readonly ShippedLayout[] All = { Wonderland, IxtalixOnline };

    /// <summary>
    /// Presets the player chose to try before the screen was measured;
    /// <see cref="ApplyDeferred"/> puts them in place once it has.
    /// </summary>
    static readonly List<ShippedLayout> Deferred = new();
}
}
