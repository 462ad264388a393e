using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using VelriRen.Configuration;
using UnityEngine;
using UnityEngine.UI;

namespace VelriRen.Layout
{
    /// <summary>Reflows grids when their container is resized.</summary>
    /// <remarks>UGUI has no notion of an N-column grid - resize a panel full of children and
    /// everything keeps its own anchored position, so a grid that filled a panel comes out cut off
    /// or leaves half the panel empty.
    ///
    /// Re-tiling does not mean resizing. Every cell keeps its exact size and the pitch between cells
    /// stays the same; what changes is how many columns the cells are laid out in, following the
    /// width the container is shown in.</remarks>
    internal static class LayoutReflow
    {
        private static readonly Dictionary<string, Lattice> _lattices = new Dictionary<string, Lattice>();

        /// <summary>How far a cell's size may differ from the first cell's before the grid is considered irregular.</summary>
        private const float SizeTolerance = 0.5f;

        /// <summary>How far apart two positions may be and still count as the same line of the grid.</summary>
        private const float LatticeTolerance = 1f;

        /// <summary>Fewer children than this is not a grid - a lone child has no neighbour to step to.</summary>
        private const int MinChildren = 2;

        /// <summary>Drop every snapshot.</summary>
        public static void Forget()
        {
            _lattices.Clear();
        }

        /// <summary>Record the grid shape of a container under an id.</summary>
        /// <remarks>The snapshot is kept while the container's child count, number of active children
        /// and first active child are unchanged; otherwise the grid is derived again, keeping the
        /// previous baseline width when it is the same container.</remarks>
        public static void Observe(string id, RectTransform container)
        {
            if (!ConfigManager.layoutReflowGrids.Value) return;

            int childCount = container.childCount;
            int live, first;
            Survey(container, out live, out first);

            Lattice prior;
            if (_lattices.TryGetValue(id, out prior)
                && prior.ChildCount == childCount
                && prior.LiveChildren == live
                && prior.FirstChildId == first)
            {
                // A matching snapshot keeps its derived geometry; only the reference is updated,
                // because an equal shape may now sit in a new container object.
                prior.Container = container; // may have been rebuilt above this container
                return;
            }

            // A container that is not a grid still gets a record, with Valid false, so the next
            // call with the same shape returns early instead of deriving again.
            Lattice lattice = Derive(container) ?? new Lattice();
            lattice.ChildCount = childCount;
            lattice.LiveChildren = live;
            lattice.FirstChildId = first;
            lattice.Container = container;
            // The width at first sight is the baseline that ApplyOne measures column changes
            // against.
            lattice.BaselineWidth = VisibleWidth(container);
            if (prior != null)
            {
                // Carried over so that a shape change during a reflow still restores the original
                // columns when the width returns.
                lattice.Applied = prior.Applied; // we may be mid-reflow right now
                // The old baseline is kept only for the same object, so the widths are compared in
                // the same units.
                if (prior.Container == container && prior.BaselineWidth > 0f)
                {
                    lattice.BaselineWidth = prior.BaselineWidth;
                    if (prior.Applied && prior.Valid && lattice.Valid) lattice.OriginalColumns = prior.OriginalColumns;
                }
            }
            _lattices[id] = lattice;

            if (lattice.Valid)
                Diagnostics.Trace(() => $"layout: {id} is a {lattice.OriginalColumns}-column grid of {lattice.Cell.x:0}x{lattice.Cell.y:0} "
                    + $"cells at {lattice.StepX:0}x{lattice.StepY:0} pitch in {lattice.BaselineWidth:0} units - it will re-flow when resized");
        }

        /// <summary>Re-tile every grid to the width its container is showing right now.</summary>
        public static void ApplyAll()
        {
            if (!ConfigManager.layoutReflowGrids.Value) return;

            foreach (KeyValuePair<string, Lattice> entry in _lattices)
            {
                Lattice lattice = entry.Value;
                if (!lattice.Valid) continue;

                RectTransform container = lattice.Container;
                // Containers that were destroyed or are hidden are skipped but kept in the map, so
                // they resume when shown again.
                if (container == null || !container.gameObject.activeInHierarchy) continue;

                try { ApplyOne(lattice, container); }
                catch { lattice.Valid = false; } // nothing here is worth failing the frame for
            }
        }

        private static void ApplyOne(Lattice lattice, RectTransform container)
        {
            float width = VisibleWidth(container);
            // Checked because a NaN or infinite width would feed RoundToInt and give a meaningless
            // column count.
            if (float.IsNaN(width) || float.IsInfinity(width)) return;

            // One column more or fewer for every pitch the visible width has grown or shrunk by.
            int columns = Mathf.Clamp(lattice.OriginalColumns + Mathf.RoundToInt((width - lattice.BaselineWidth) / Mathf.Abs(lattice.StepX)),
                1, Mathf.Max(1, lattice.GridChildren));

            if (columns == lattice.OriginalColumns)
            {
                // At the original column count nothing moves unless a reflow is in effect, so
                // layout that was never touched keeps its own positions.
                if (!lattice.Applied) return;
                lattice.Applied = false;
                Place(container, lattice, lattice.OriginalColumns);
                return;
            }

            lattice.Applied = true;
            Place(container, lattice, columns);
        }

        private static void Place(RectTransform container, Lattice lattice, int columns)
        {
            int slot = 0;
            for (int i = 0; i < container.childCount; i++)
            {
                RectTransform child = container.GetChild(i) as RectTransform;
                // Uses the same activeSelf filter as Survey and CollectLive, so slots follow the
                // order Derive saw.
                if (child == null || !child.gameObject.activeSelf) continue;

                int column = slot % columns;
                int row = slot / columns;
                slot++;

                Vector2 at = new Vector2(lattice.Origin.x + column * lattice.StepX,
                                         lattice.Origin.y + row * lattice.StepY);
                // Written only on change, so unchanged cells are not marked for a UI rebuild every
                // frame.
                if (child.anchoredPosition != at) child.anchoredPosition = at;
            }
        }

        /// <summary>How wide a grid is actually being shown in, in its own units: its own width,
        /// narrowed by any masking ancestor up to the nearest canvas.</summary>
        private static float VisibleWidth(RectTransform rt)
        {
            float width = rt.rect.width;

            for (Transform at = rt.parent; at != null; at = at.parent)
            {
                RectTransform above = at as RectTransform;
                if (above == null) continue;

                // Only masking ancestors narrow the width, because an ancestor without a mask does
                // not clip what is shown.
                if (at.GetComponent<RectMask2D>() != null || at.GetComponent<Mask>() != null)
                    width = Mathf.Min(width, above.rect.width);

                // Stops at the first canvas, so widths are not compared across canvases with
                // different scaling.
                if (at.GetComponent<Canvas>() != null) break;
            }
            return width;
        }

        /// <summary>How many children <see cref="Derive"/> would count as live, and which child is first.</summary>
        private static void Survey(RectTransform container, out int liveChildren, out int firstChildId)
        {
            liveChildren = 0;
            firstChildId = 0;
            for (int i = 0; i < container.childCount; i++)
            {
                RectTransform child = container.GetChild(i) as RectTransform;
                if (child == null || !child.gameObject.activeSelf) continue;
                // Zero means not yet set here. Unity instance ids are non-zero for existing
                // objects.
                if (firstChildId == 0) firstChildId = child.GetInstanceID();
                liveChildren++;
            }
        }

        private static readonly List<RectTransform> _kids = new List<RectTransform>();
        private static readonly List<float> _axis = new List<float>();

        private static void CollectLive(RectTransform container)
        {
            _kids.Clear();
            for (int i = 0; i < container.childCount; i++)
            {
                RectTransform child = container.GetChild(i) as RectTransform;
                if (child == null || !child.gameObject.activeSelf) continue;
                _kids.Add(child);
            }
        }

        /// <summary>Works out whether the container's children form a grid, and of what. <c>null</c> when
        /// they do not.</summary>
        /// <remarks>A lattice is a uniform cell laid on originX + stepX * c, originY + stepY * r for
        /// c in [0, columns) and r in [0, rows).</remarks>
        private static Lattice Derive(RectTransform container)
        {
            CollectLive(container);
            if (_kids.Count < MinChildren) return null;

            // Children with different names are unrelated things that happen to line up - a button
            // strip - and are not re-tiled.
            if (!SameNamedChildren()) return null;

            // Every cell the same size.
            Vector2 cell = _kids[0].rect.size;
            // A cell must be larger than LatticeTolerance on both axes, so the pitch tests below
            // can tell cells apart.
            if (cell.x <= LatticeTolerance || cell.y <= LatticeTolerance) return null;
            foreach (RectTransform child in _kids)
            {
                Vector2 size = child.rect.size;
                if (Mathf.Abs(size.x - cell.x) > SizeTolerance || Mathf.Abs(size.y - cell.y) > SizeTolerance) return null;

                Vector2 at = child.anchoredPosition;
                if (float.IsNaN(at.x) || float.IsNaN(at.y)) return null;
                if (float.IsInfinity(at.x) || float.IsInfinity(at.y)) return null;
            }

            int columns;
            float minX, maxX;
            float stepX = DistinctStep(horizontal: true, out columns, out minX, out maxX);

            int rows;
            float minY, maxY;
            float stepY = DistinctStep(horizontal: false, out rows, out minY, out maxY);

            // A grid along at least one axis. A lone line along the other takes its pitch from the
            // occupied axis, with the same gap between cells.
            if (columns < 2 && rows < 2) return null;
            if (columns >= 2 && float.IsNaN(stepX)) return null;
            if (rows >= 2 && float.IsNaN(stepY)) return null;
            // For example, a single column of 40x30 cells at 36 vertical pitch has a 6 gap, so its
            // horizontal pitch is 40 + 6 = 46.
            if (columns < 2) stepX = cell.x + (Mathf.Abs(stepY) - cell.y);
            if (rows < 2) stepY = cell.y + (Mathf.Abs(stepX) - cell.x);
            // Steps are still positive here; they are signed by direction only after this check.
            if (stepX <= SizeTolerance || stepY <= SizeTolerance) return null;

            // Which end is the first column and which the first row, from where the first child is.
            // Rows run downwards unless the first child sits on the lowest row.
            Vector2 origin = _kids[0].anchoredPosition;
            // If the first child is nearer the largest x, columns count leftward and the step
            // becomes negative.
            if (columns >= 2 && Mathf.Abs(origin.x - maxX) < Mathf.Abs(origin.x - minX)) stepX = -stepX;
            // A single row also takes a negative step, so any added rows grow downward.
            stepY = rows >= 2 && Mathf.Abs(origin.y - minY) < Mathf.Abs(origin.y - maxY) ? stepY : -stepY;

            // Every child sits on a whole number of pitches from the origin. This catches a
            // grid whose pitch reading was wrong and a container holding two grids.
            foreach (RectTransform child in _kids)
            {
                float c = (child.anchoredPosition.x - origin.x) / stepX;
                float r = (child.anchoredPosition.y - origin.y) / stepY;
                if (Mathf.Abs(c - Mathf.Round(c)) * Mathf.Abs(stepX) > LatticeTolerance) return null;
                if (Mathf.Abs(r - Mathf.Round(r)) * Mathf.Abs(stepY) > LatticeTolerance) return null;
                // Rejects a child lying before the origin, because Place only counts forward from
                // the first child.
                if (Mathf.Round(c) < -0.5f || Mathf.Round(r) < -0.5f) return null;
            }

            return new Lattice
            {
                Valid = true,
                Cell = cell,
                StepX = stepX,
                StepY = stepY,
                Origin = origin,
                GridChildren = _kids.Count,
                OriginalColumns = Mathf.Max(1, columns)
            };
        }

        /// <summary>Whether every child shares one name - true of a grid of like cells, false of a button strip.</summary>
        private static bool SameNamedChildren()
        {
            string first = _kids[0].name;
            for (int i = 1; i < _kids.Count; i++)
            {
                if (!string.Equals(_kids[i].name, first, StringComparison.Ordinal)) return false;
            }
            return true;
        }

        /// <summary>The gap between the first two distinct values on one axis, provided every distinct
        /// value is that gap from the one before it. Returns NaN when the axis is not a uniform progression.</summary>
        private static float DistinctStep(bool horizontal, out int count, out float min, out float max)
        {
            _axis.Clear();
            foreach (RectTransform child in _kids)
            {
                float value = horizontal ? child.anchoredPosition.x : child.anchoredPosition.y;
                bool known = false;
                foreach (float existing in _axis)
                {
                    // Positions within LatticeTolerance of each other count as one line, so
                    // sub-pixel drift does not make extra columns.
                    if (Mathf.Abs(existing - value) <= LatticeTolerance) { known = true; break; }
                }
                if (!known) _axis.Add(value);
            }

            _axis.Sort();
            count = _axis.Count;
            min = _axis.Count > 0 ? _axis[0] : 0f;
            max = _axis.Count > 0 ? _axis[_axis.Count - 1] : 0f;
            if (_axis.Count < 2) return float.NaN;

            float step = _axis[1] - _axis[0];
            // Unreachable after sorting distinct values, but it keeps a zero step from passing as
            // a progression.
            if (step <= 0f) return float.NaN;
            for (int i = 2; i < _axis.Count; i++)
            {
                if (Mathf.Abs(_axis[i] - _axis[i - 1] - step) > LatticeTolerance) return float.NaN;
            }
            return step;
        }

        private sealed class Lattice
        {
            public bool Valid;
            public int ChildCount, LiveChildren, FirstChildId;
            public RectTransform Container;
            public Vector2 Cell;
            public float StepX, StepY;
            public Vector2 Origin;
            public int GridChildren;
            public int OriginalColumns;
            public float BaselineWidth;
            public bool Applied;
        }
    }
}
