using System;
using System.Collections.Generic;
//
// The usable area a centred paperdoll figure may grow into.
//
// The area is bounded by the panel and by the neighbouring groups to the
// right of, above and below the paperdoll. The art is fitted into that
// area at its own ratio, centred again, and the free area is measured
// anew around the fitted picture until an area repeats. The area it has
// settled on is the intersection of everything in that cycle.
//
// Pure geometry, kept out of the Unity caller so it runs on its own.
//
namespace VelriRen.Skin {
    internal static class PaperdollArea {
        public const int MaxRounds = 6;

        // Two boxes whose edges differ by less than half a pixel are the same.
        private const float Same = 0.5f;

        public struct Box {
            public float Left;
            public float Bottom;
            public float Right;
            public float Top;
            public Box(float left, float bottom, float right, float top) {
                Left = left;
                Bottom = bottom;
                Right = right;
                Top = top;
            }
            public float Width { get { return Right - Left; } }
            public float Height { get { return Top - Bottom; } }
            public float CentreX { get { return (Left + Right) * 0.5f; } }
            public float CentreY { get { return (Bottom + Top) * 0.5f; } }
            public bool Valid { get { return Right - Left > 0f && Top - Bottom > 0f; } }
        }

        // The space among the other groups that the box at rest may occupy.
        // A neighbour limits the right edge when it lies to the right and
        // overlaps the box vertically; it limits the top or bottom when it
        // lies above or below and overlaps the box horizontally. The left
        // edge is only bounded by the panel.
        public static bool Free(Box box, IList<Box> neighbours, Box panel, float inset, float gap, out Box area) {
            float cx = box.CentreX, cy = box.CentreY;
            float right = float.MaxValue, top = float.MaxValue, bottom = float.MinValue;
            for (int i = 0; i < neighbours.Count; i++) {
                Box n = neighbours[i];
                float nx = n.CentreX, ny = n.CentreY;
                // Edges that only touch do not count as overlap, since both tests are strict.
                bool overlapsX = n.Right > box.Left && n.Left < box.Right;
                bool overlapsY = n.Top > box.Bottom && n.Bottom < box.Top;
                // Only the neighbour's centre decides its side, so one straddling the box's centre
                // line is ignored for that edge.
                if (nx > cx && overlapsY) right = Math.Min(right, n.Left);
                if (ny > cy && overlapsX) top = Math.Min(top, n.Bottom);
                if (ny < cy && overlapsX) bottom = Math.Max(bottom, n.Top);
            }
            area = new Box(
                panel.Left + inset,
                Math.Max(panel.Bottom + inset, bottom + gap),
                Math.Min(panel.Right - inset, right - gap),
                Math.Min(panel.Top - inset, top - gap));
            return area.Valid;
        }

        // The largest size the art takes at its own ratio, centred again.
        public static Box Fit(Box area, float artW, float artH) {
            // The smaller ratio wins so both sides fit: a 100 by 200 area with 50 by 50 art scales
            // by 2 to 100 by 100.
            float scale = Math.Min(area.Width / artW, area.Height / artH);
            float w = artW * scale, h = artH * scale;
            float x = area.CentreX, y = area.CentreY;
            return new Box(x - w * 0.5f, y - h * 0.5f, x + w * 0.5f, y + h * 0.5f);
        }

        // The overlap of two boxes; not valid when they do not overlap at all.
        public static Box Intersect(Box a, Box b) {
            return new Box(
                Math.Max(a.Left, b.Left),
                Math.Max(a.Bottom, b.Bottom),
                Math.Min(a.Right, b.Right),
                Math.Min(a.Top, b.Top));
        }

        /// <summary>
        /// Differences below half a pixel on every edge count as the same area, so rounding noise
        /// cannot keep the loop running.
        /// </summary>
        static bool SameBox(Box a, Box b) {
            return Math.Abs(a.Left - b.Left) < Same
                && Math.Abs(a.Bottom - b.Bottom) < Same
                && Math.Abs(a.Right - b.Right) < Same
                && Math.Abs(a.Top - b.Top) < Same;
        }

        public static bool Settle(Box box, IList<Box> neighbours, Box panel, float inset, float gap, float artW, float artH, out Box area, out int cycle) {
            cycle = 1;
            if (!Free(box, neighbours, panel, inset, gap, out area)) return false;
            // Without a positive art size there is nothing to fit, so the first measured area is
            // returned with a cycle of 1; the negated tests also send NaN here.
            if (!(artW > 0f) || !(artH > 0f)) return true;

            var seen = new List<Box>();
            var current = area;
            // Up to MaxRounds + 1 areas are measured; a repeat of any earlier area ends the
            // search, so a two-area swing stops as soon as it returns.
            for (int n = 0; n <= MaxRounds; n++) {
                int at = seen.FindIndex(v => SameBox(v, current));
                if (at >= 0) {
                    // The cycle length is the number of distinct areas from the first repeat on; a
                    // fixed point gives 1, an A-B-A swing gives 2.
                    cycle = seen.Count - at;
                    area = Common(seen, at);
                    return true;
                }
                seen.Add(current);
                Box next;
                // When the fitted picture leaves no free space, the last valid area is kept rather
                // than an empty one.
                if (!Free(Fit(current, artW, artH), neighbours, panel, inset, gap, out next)) {
                    area = current;
                    return true;
                }
                current = next;
            }
            // Zero tells the caller no repeat was found; the last two areas measured stand in for
            // the cycle.
            cycle = 0;
            area = Common(seen, Math.Max(0, seen.Count - 2));
            return true;
        }

        static Box Common(List<Box> areas, int from) {
            Box result = areas[from];
            for (int i = from + 1; i < areas.Count; i++) result = Intersect(result, areas[i]);
            // Areas in a cycle that share no overlap fall back to the first area of the cycle
            // instead of an invalid box.
            return result.Valid ? result : areas[from];
        }
    }
}
