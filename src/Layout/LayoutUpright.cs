using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace VelriRen.Layout
{
/// <summary>
/// Keeps a tilted element's own text and item icons horizontal, so tilting a
/// panel with the Move panel does not tip its words over. The panel itself
/// still tilts.
/// </summary>
/// <remarks>
/// There is no Unity API for "tilt this, but not that". Rotation on a Transform
/// turns everything under it, so holding the text still means counter-rotating
/// it each frame - which is what this does, and nothing else.
///
/// Only text and item icons. Every other image under a tilted panel stays
/// tilted, because that is the panel's instruction.
/// </remarks>
internal static class LayoutUpright
{
    /// <summary>Every panel's subtree is held by its stable id rather than by the
    /// RectTransform it was found on - that object goes whenever the game
    /// rebuilds the window. A subtree collected for a panel the game has since
    /// rebuilt is told apart by its owner and child count and collected
    /// again.</summary>
    static readonly Dictionary<string, Subtree> _subtrees = new();
    /// <summary>
    /// Instance ids of labels already written this pass. BeginFrame clears it.
    /// </summary>
    static readonly HashSet<int> _claimed = new();

    /// <summary>Drops every held subtree and claim.</summary>
    public static void Forget()
    {
        _subtrees.Clear();
        _claimed.Clear();
    }

    /// <summary>Called once at the start of a pass, so no claim survives from
    /// the previous one - see <see cref="Apply"/>.</summary>
    public static void BeginFrame() => _claimed.Clear();

    /// <summary>
    /// Whether a label was counter-rotated in the most recent pass.
    /// </summary>
    public static bool ClaimedLastPass(int instanceId) => _claimed.Contains(instanceId);

    /// <summary>
    /// Counters its panel's tilt on each text element and item icon inside it,
    /// or puts them back once the panel is upright again.
    /// </summary>
    public static void Apply(string id, RectTransform element, float rotation)
    {
        if (!Configuration.ConfigManager.layoutUprightText.Value) return;

        // Approximately, so float noise around zero counts as upright and triggers a restore, not
        // a tiny counter-rotation.
        bool tilted = !Mathf.Approximately(rotation, 0f);
        bool had = _subtrees.TryGetValue(id, out var subtree);

        // A rebuild - or a different object at the same place - shows as a
        // changed owner or child count (or no entry at all), and the subtree is
        // collected again.
        if (!had || subtree.OwnerId != element.GetInstanceID() || subtree.ChildCount != element.childCount || subtree.Torn)
        {
            // An upright panel with no held subtree needs nothing collected. A stale one is kept
            // so the restore below can put its labels back.
            if (!tilted) { if (!had) return; }
            else
            {
                // Restore writes the baselines back before the old subtree is replaced; destroyed
                // labels are skipped.
                if (had) Restore(subtree); // still there and merely stale: put it back before forgetting
                subtree = Collect(element);
                _subtrees[id] = subtree;
            }
        }

        if (!tilted)
        {
            if (!subtree.Applied) return;
            subtree.Applied = false;
            Restore(subtree);
            return;
        }

        // Example: a panel tilted by 15 degrees gives its labels a -15 degree z turn, which
        // cancels out and leaves them level on screen.
        var invert = Quaternion.Euler(0f, 0f, -rotation);
        subtree.Applied = true;
        // Judged again by every pass that runs: a destroyed label marks the
        // subtree torn, so the next pass collects it again.
        subtree.Torn = false;
        foreach (var held in subtree.Text)
        {
            if (held.Transform == null) { subtree.Torn = true; continue; }
            // Written once per pass at most: the panel may share its element with
            // another panel's subtree, and the last one in would otherwise settle
            // the frame on its own quaternion rather than this one.
            if (!_claimed.Add(held.Transform.GetInstanceID())) continue;
            // Built from the remembered baseline each pass, so the counter-rotations never add up
            // over frames.
            var wanted = held.Baseline * invert;
            // Only written on a change.
            if (held.Transform.localRotation != wanted) held.Transform.localRotation = wanted;
        }
    }

    static void Restore(Subtree subtree)
    {
        foreach (var held in subtree.Text)
            if (held.Transform != null) held.Transform.localRotation = held.Baseline;
    }

    static Subtree Collect(RectTransform element)
    {
        // The owner id and child count saved here are what Apply later compares to spot a rebuilt
        // panel.
        var subtree = new Subtree { OwnerId = element.GetInstanceID(), ChildCount = element.childCount };

        // Words. Every text component the panel uses is one of these two - the
        // game builds its own labels from TMP, with the legacy Text on a few
        // older windows.
        foreach (var t in element.GetComponentsInChildren<TMP_Text>(includeInactive: true)) Add(subtree, t);
        // Legacy Text is collected too. A label carrying both components would be held twice; the
        // claim set stops it being written twice.
        foreach (var t in element.GetComponentsInChildren<Text>(includeInactive: true)) Add(subtree, t);

        // Item icons too: upright is how the player reads them. See IsIcon for
        // what counts as one.
        foreach (var image in element.GetComponentsInChildren<Image>(includeInactive: true))
            if (IsIcon(image, element)) Add(subtree, image);

        return subtree;
    }

    static bool IsIcon(Image image, RectTransform element)
    {
        if (image == null) return false;
        var rect = image.transform as RectTransform;
        if (rect == null) return false;
        // An icon sits on point anchors; stretched anchors are a fill or a frame.
        if (rect.anchorMin != rect.anchorMax) return false;

        // Nothing under a bar, up to and including the element itself, is an icon.
        for (Transform t = rect; t != null; t = t.parent)
        {
            // GuiBar images, such as fills and markers, must tilt with their bar, so anything
            // under one is skipped.
            if (t.GetComponent<GuiBar>() != null) return false;
            // Stops at the element, so bars above the tilted panel do not count.
            if (t == element) break;
        }

        return true;
    }

    static void Add(Subtree subtree, Component text)
    {
        if (text == null) return;
        // Submeshes belong to a text that is held already.
        if (text is TMP_SubMeshUI || text is TMP_SubMesh) return;

        var rect = text.transform as RectTransform;
        if (rect == null) return;

        // The baseline is this label's own local rotation, not the element's.
        subtree.Text.Add(new Held
        {
            Transform = rect,
            Baseline = rect.localRotation,
        });
    }

    /// <summary>
    /// One held label or icon and the rotation it had when first seen; every
    /// counter-rotation is written against it.
    /// </summary>
    sealed class Held
    {
        public RectTransform Transform;
        public Quaternion Baseline;
    }

    sealed class Subtree
    {
        /// <summary>
        /// Labels and icons alike, each with its baseline.
        /// </summary>
        public readonly List<Held> Text = new();
        public int OwnerId;
        public bool Applied;
        // The shape the subtree had when measured - a mismatch later is the
        // game having rebuilt it since.
        public int ChildCount;
        public bool Torn;
    }
}
}
