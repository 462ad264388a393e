using System.Collections.Generic;
using VelriRen.Configuration;
using SharedUI;
using UnityEngine;

namespace VelriRen.Layout
{
    /// <summary>Alignment guides for the layout editor.</summary>
    /// <remarks>Holding an element near an edge or the centre of something else pulls it onto that
    /// line and draws the line, so the player sees what it lined up with.
    ///
    /// The candidates are the screen's own edges and centre lines, the screen rectangle of each
    /// top-level or group layout target, and every widget rectangle a host registered during the
    /// previous frame. All guides are in screen pixels.</remarks>
    internal static class LayoutSnap
    {
        /// <summary>How close an edge or centre has to be before it snaps. Taken from
        /// <see cref="VelriRen.Configuration.ConfigManager.layoutSnapDistance"/>, 8 while that entry
        /// does not exist yet.</summary>
        public static float Distance
        {
            get
            {
                // Null before the config entry is bound, so the editor still works during
                // start-up.
                if (ConfigManager.layoutSnapDistance == null) return 8f;
                return ConfigManager.layoutSnapDistance.Value;
            }
        }

        /// <summary>Whether snapping applies to this drag.</summary>
        /// <remarks>Off when the option is turned off; holding Alt or Control suspends it.</remarks>
        public static bool Wanted(Event e)
        {
            if (ConfigManager.layoutSnap != null && !ConfigManager.layoutSnap.Value) return false;
            // A null event counts as no modifier being held, so snapping stays on.
            return e == null || (!e.alt && !e.control);
        }

        /// <summary>Everything onscreen a drag can line up against, in screen pixels.</summary>
        private static readonly List<float> _guidesX = new List<float>();
        private static readonly List<float> _guidesY = new List<float>();

        // What should be drawn this frame, in the same units. NaN = nothing to draw.
        private static float _shownX = float.NaN;
        private static float _shownY = float.NaN;

        /// <summary>Widget rects registered by a host: last frame's list is the guide source while
        /// this frame's list is being built, since a widget's rect is only known after it is drawn.</summary>
        private static readonly List<Rect> _widgets = new List<Rect>();
        private static readonly List<Rect> _widgetsBuilding = new List<Rect>();

        /// <summary>Called once at the START of a frame's draw pass.</summary>
        public static void BeginWidgetRects()
        {
            // Swaps the lists so that last frame's completed list becomes the guide source while
            // this frame's list refills.
            _widgets.Clear();
            _widgets.AddRange(_widgetsBuilding);
            _widgetsBuilding.Clear();
        }

        /// <summary>Declare one widget's rect for this frame. Silently ignores zero/tiny rects
        /// (a control that did not draw, or a 1px placeholder).</summary>
        public static void RegisterWidgetRect(Rect r)
        {
            // A box of 1 pixel or less on either side would only add clutter near a single line.
            if (r.width <= 1f || r.height <= 1f) return;
            _widgetsBuilding.Add(r);
        }

        /// <summary>Rebuild the candidate list for the drag now starting (or the current frame): the
        /// screen's three lines each way, then the screen rectangle of every top-level or group
        /// target, then every widget rect registered last frame.</summary>
        /// <remarks><paramref name="exclude"/> drops the target being dragged together with its
        /// ancestors and descendants; <paramref name="excludeRect"/> drops the widget box being
        /// dragged. Both are optional.</remarks>
        public static void Build(LayoutTarget exclude, Rect? excludeRect)
        {
            _guidesX.Clear(); _guidesY.Clear();
            _shownX = float.NaN; _shownY = float.NaN;

            _guidesX.Add(Screen.width * 0.5f);
            _guidesX.Add(0f);
            _guidesX.Add(Screen.width);
            _guidesY.Add(Screen.height * 0.5f);
            _guidesY.Add(0f);
            _guidesY.Add(Screen.height);

            foreach (LayoutTarget t in LayoutEngine.Targets)
            {
                if (t == exclude) continue;

                // Only top-level targets and groups; anything deeper moves with its ancestor.
                if (t.Depth != 0 && !t.IsGroup) continue;

                // The "/" suffix keeps "a/bc" from counting as a child of "a/b". Related targets
                // move with the drag and would snap to themselves.
                if (exclude != null && (t.Id.StartsWith(exclude.Id + "/", System.StringComparison.Ordinal)
                    || exclude.Id.StartsWith(t.Id + "/", System.StringComparison.Ordinal))) continue;

                Rect screen; Vector2 unitsPerPixel;
                if (!LayoutEngine.TryGetScreenRect(t, out screen, out unitsPerPixel)) continue;

                // The screen rect is flipped to a top-left origin, which matches the GUI
                // coordinates the widget rects use.
                Add(new Rect(screen.x, Screen.height - screen.yMax, screen.width, screen.height));
            }

            for (int i = 0, n = _widgets.Count; i < n; i++)
            {
                Rect r = _widgets[i];
                // A one-pixel tolerance, because the dragged widget's rect from last frame can
                // differ slightly from the current one.
                if (excludeRect.HasValue && SameBox(r, excludeRect.Value)) continue;
                Add(r);
            }
        }

        private static bool SameBox(Rect a, Rect b) =>
            Mathf.Abs(a.x - b.x) < 1f && Mathf.Abs(a.y - b.y) < 1f
            && Mathf.Abs(a.width - b.width) < 1f && Mathf.Abs(a.height - b.height) < 1f;

        private static void Add(Rect r)
        {
            // edges plus the centre line
            _guidesX.Add(r.xMin); _guidesX.Add(r.center.x); _guidesX.Add(r.xMax);
            _guidesY.Add(r.yMin); _guidesY.Add(r.center.y); _guidesY.Add(r.yMax);
        }

        /// <summary>Forget what was last shown.</summary>
        public static void Clear()
        {
            _shownX = float.NaN;
            _shownY = float.NaN;
        }

        /// <summary>One axis's nearest-guide search for a box. Returns the delta to add (0 if nothing
        /// within Distance) and records which guide won.</summary>
        private static float Axis(List<float> guides, float min, float centre, float max, ref float shown)
        {
            float best = Distance;
            float delta = 0f;

            for (int i = 0; i < guides.Count; i++)
            {
                float guide = guides[i];

                // min, max, centre in that order; the edges need to be strictly closer, the centre
                // also wins a tie.
                for (int edge = 0; edge < 3; edge++)
                {
                    float d = edge == 0 ? Mathf.Abs(guide - min)
                            : edge == 1 ? Mathf.Abs(guide - max)
                            : Mathf.Abs(guide - centre);

                    // Ties between the edges keep the earlier guide, while the centre also takes a
                    // tie, so a centred match shows its line.
                    if (edge < 2 ? d < best : d <= best)
                    {
                        best = d;
                        delta = guide - (edge == 0 ? min : edge == 1 ? max : centre);
                        shown = guide;
                    }
                }
            }
            return delta;
        }

        /// <summary>One axis's nearest-guide search for a single position. Returns the delta to add
        /// (0 if nothing within Distance) and records which guide won.</summary>
        private static float Edge(List<float> guides, float edge, ref float shown)
        {
            float best = Distance;
            float delta = 0f;

            for (int i = 0; i < guides.Count; i++)
            {
                float d = Mathf.Abs(guides[i] - edge);
                // A NaN distance always wins, so a NaN input gives a NaN delta instead of silently
                // no snap.
                if (d < best || float.IsNaN(d))
                {
                    best = d;
                    delta = guides[i] - edge;
                    shown = guides[i];
                }
            }
            return delta;
        }

        /// <summary>Snap a single point, one axis at a time, to the nearest guide within Distance.
        /// Returns the delta to add on each axis; a missed axis comes back as 0.</summary>
        public static Vector2 ForEdges(float x, float y)
        {
            _shownX = float.NaN;
            _shownY = float.NaN;

            float newX = Edge(_guidesX, x, ref _shownX);
            float newY = Edge(_guidesY, y, ref _shownY);

            return new Vector2(newX, newY);
        }

        /// <summary>Snap a box by its edges or centre. Returns the delta to add to the position being
        /// dragged, and records which guide each axis snapped to, for <see cref="DrawGuides"/> to
        /// draw - NaN where an axis missed.</summary>
        public static Vector2 ForBox(Rect wouldBe)
        {
            _shownX = float.NaN;
            _shownY = float.NaN;

            float deltaX = Axis(_guidesX, wouldBe.xMin, wouldBe.center.x, wouldBe.xMax, ref _shownX);
            float deltaY = Axis(_guidesY, wouldBe.yMin, wouldBe.center.y, wouldBe.yMax, ref _shownY);

            return new Vector2(deltaX, deltaY);
        }

        /// <summary>Draw the guides snapped to this frame as one-pixel lines across the whole screen,
        /// filled through <see cref="GiltFrameTheme"/>.</summary>
        public static void DrawGuides()
        {
            if (!float.IsNaN(_shownX)) GiltFrameTheme.DrawFill(new Rect(_shownX - 0.5f, 0f, 1f, Screen.height), GuideColour);
            if (!float.IsNaN(_shownY)) GiltFrameTheme.DrawFill(new Rect(0f, _shownY - 0.5f, Screen.width, 1f), GuideColour);
        }

        private static Color GuideColour => new Color(GiltFrameTheme.Gold.r, GiltFrameTheme.Gold.g, GiltFrameTheme.Gold.b, 0.85f);
    }
}
