using System;
using System.Collections.Generic;
using System.Reflection.Emit;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Newtonsoft.Json;
using Splatform;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Debug = System.Diagnostics.Debug;

namespace VelriRen.UI
{
    /// <summary>
    /// Sizes the gilt frames around the visible inventory panels.
    ///
    /// Built from real geometry: the visible background panels are collected
    /// under the inventory UI, grouped into separated islands (touching or
    /// overlapping panels are one island, nearby panels join only when the
    /// union is mostly panel), and each island is framed on its own.
    /// </summary>
    internal static class PanelFrame
    {
        private static readonly BepInEx.Logging.ManualLogSource Log = BepInEx.Logging.Logger.CreateLogSource("VikingOS.PanelFrame");

        // Below this an island is someone's inner chrome, not a panel. Both
        // sides must clear it, not height alone.
        private const float MinFrameSide = 170f;

        // A merge of panels that do not overlap must cover at least this
        // fraction of its own bounding box.
        private const float MinCoverage = 0.72f;

        // While the overlay and the panel set stay the same, the backgrounds
        // are rescanned at this rate instead of every frame.
        private const float RescanSeconds = 0.25f;
        private static float _nextRescan;

        private static float Pad { get { return 18f; } }

        // How close two panels may stand before they are considered for one
        // frame. A few pixels more than Pad.
        private static float Reach { get { return Pad + 9f; } }

        // Where the player's own inventory sits this frame, in GUI space,
        // already padded the same way the frame is.
        private static Rect _playerFrame;
        private static bool _playerFrameKnown;
        private static RectTransform _scannedOverlay;

        /// <summary>
        /// GUI-space rect of the player's own inventory frame this frame,
        /// including the gilt pad. False outside the inventory screen, so
        /// callers have to keep their own floor as the fallback.
        /// </summary>
        public static bool TryGetPlayerFrame(out Rect frame)
        {
            Rebuild();
            frame = _playerFrame;
            return _playerFrameKnown;
        }

        /// <summary>Padded frames built for the current frame.</summary>
        public static IReadOnlyList<Rect> Frames
        {
            get
            {
                Rebuild();
                return _frames;
            }
        }

        /// <summary>
        /// Drops the cached backgrounds and island list. Called from reset
        /// paths so a new session scans the fresh panel tree instead of the
        /// previous set's references until its frame turns over.
        /// </summary>
        public static void ResetSession()
        {
            // Leaves _clusters, _frames and _playerFrameKnown in place; resetting _builtOnFrame
            // makes the next Rebuild clear them.
            _backgrounds.Clear();
            _nextRescan = 0f;
            _builtOnFrame = -1;
            _tracedSignature = -1;
            _scannedOverlay = null;
            // -1 never equals a real signature (0 to 15), so the next RescanIfDue always rescans.
            _scannedPanels = -1;
        }

        public static void Draw()
        {
            try
            {
                if (!SessionState.IsLive) return;

                // The frames only draw while both the gold theme and the gilt
                // frames are switched on.
                if (VelriRen.Configuration.ConfigManager.goldTheme != null
                    && !VelriRen.Configuration.ConfigManager.goldTheme.Value) return;
                if (VelriRen.Configuration.ConfigManager.giltFrames != null
                    && !VelriRen.Configuration.ConfigManager.giltFrames.Value) return;

                Rebuild();
                if (_frames.Count == 0) return;

                // The theme is applied before the UO check, so it still takes effect on frames
                // where the gilt frames are not drawn.
                VelriRen.Configuration.ConfigManager.ApplyTheme();

                // The UO panels own the screen when they are drawn.
                if (PanelTheme.UoPanelsDrawn) return;

                for (int i = 0; i < _frames.Count; i++) SharedUI.GiltFrameTheme.DrawFrame(_frames[i]);
            }
            catch (Exception e) { Log.LogError(string.Format("{0} failed (non-fatal, inventory frame hidden this frame). Reason: {1}", "Draw", e)); }
        }

        private static void Rebuild()
        {
            // Rebuild runs at most once per rendered frame; Draw, Frames and TryGetPlayerFrame may
            // all call it in the same frame.
            if (_builtOnFrame == Time.frameCount) return;
            _builtOnFrame = Time.frameCount;

            _clusters.Clear();
            _frames.Clear();
            // Cleared before the visibility check so callers see false, not last frame's rect,
            // when the inventory closes.
            _playerFrameKnown = false;

            InventoryGui gui = InventoryGui.instance;
            if (gui == null || !InventoryGui.IsVisible())
            {
                _backgrounds.Clear();
                _nextRescan = 0f;
                _tracedSignature = -1;
                // Drop the cached overlay with the background list: they only
                // ever refresh together.
                _scannedOverlay = null;
                _scannedPanels = -1;
                return;
            }

            RescanIfDue(gui);

            // With an overlay up, the player panel is not used to identify
            // the player's frame.
            bool overlayUp = PanelTheme.ActiveOverlay(gui) != null;

            Rect playerRect;
            playerRect = default;
            // playerRect is only read when playerKnown is true.
            bool playerKnown = !overlayUp && TryGuiRect(gui.m_player, out playerRect);

            for (int i = 0; i < _backgrounds.Count; i++)
            {
                Rect r;
                if (!TryGuiRect(_backgrounds[i], out r)) continue;
                if (r.width < MinFrameSide || r.height < MinFrameSide) continue; // inner chrome
                AddCluster(r);
            }

            // The fallback runs only with no overlay, matching the rule that an overlay hides the
            // player panel.
            if (_clusters.Count == 0 && !overlayUp)
            {
                // Last resort: the known panel rects, so the frame renders
                // something even when no background panel resolves.
                Rect pr;
                if (TryGuiRect(gui.m_player, out pr)) AddCluster(pr);
                Rect rr;
                if (TryGuiRect(gui.m_container, out rr)) AddCluster(rr);
                Rect ir;
                if (TryGuiRect(gui.m_info, out ir)) AddCluster(ir);
                Rect cr;
                if (TryGuiRect(gui.m_crafting, out cr)) AddCluster(cr);
            }

            MergeClusters();

            for (int i = 0; i < _clusters.Count; i++)
            {
                Rect r = _clusters[i].Bounds;
                Rect frame = new Rect(r.x - Pad, r.y - Pad, r.width + Pad * 2f, r.height + Pad * 2f);
                // The padded frame is checked again against MinFrameSide, since fallback panels
                // skip the per-background size filter.
                if (frame.width < MinFrameSide || frame.height < MinFrameSide) continue;
                _frames.Add(frame);
                // The first frame whose unpadded island overlaps the player panel wins; later
                // overlaps are ignored.
                if (playerKnown && !_playerFrameKnown && r.Overlaps(playerRect))
                {
                    _playerFrame = frame;
                    _playerFrameKnown = true;
                }
            }

            // Without an overlap match, the leftmost frame counts as the
            // player's own.
            if (!_playerFrameKnown && _frames.Count > 0)
            {
                _playerFrame = _frames[0];
                for (int i = 1; i < _frames.Count; i++)
                    if (_frames[i].x < _playerFrame.x) _playerFrame = _frames[i];
                _playerFrameKnown = true;
            }

            TraceIfChanged();
        }

        private static void AddCluster(Rect r)
        {
            _clusters.Add(new Cluster { Bounds = r, Filled = r.width * r.height });
        }

        /// <summary>
        /// Refreshes the cached inventory backgrounds when the overlay or the
        /// panel set changed, the list is empty or holds a panel that is gone
        /// or hidden, or the rescan interval has passed.
        /// </summary>
        private static void RescanIfDue(InventoryGui gui)
        {
            RectTransform overlay = PanelTheme.ActiveOverlay(gui);
            int panels = PanelsSignature(gui);
            // Any change of overlay or visible panel set forces a rescan at once, not waiting out
            // the interval; an empty list also rescans so a panel that appears late is picked up.
            bool due = _scannedOverlay != overlay || _scannedPanels != panels || _backgrounds.Count == 0 || Time.unscaledTime >= _nextRescan;
            if (!due)
            {
                for (int i = 0; i < _backgrounds.Count; i++)
                {
                    RectTransform bg = _backgrounds[i];
                    // A destroyed or hidden cached background would drop out silently in
                    // TryGuiRect, so it triggers a rescan instead.
                    if (bg == null || !bg.gameObject.activeInHierarchy)
                    {
                        due = true;
                        break;
                    }
                }
            }
            if (!due) return;

            // The rescan time is taken from unscaled time so a paused or slowed game clock does
            // not freeze the cache.
            _nextRescan = Time.unscaledTime + RescanSeconds;
            _scannedOverlay = overlay;
            _scannedPanels = panels;
            PanelTheme.CollectBackgrounds(gui, _backgrounds);
        }

        /// <summary>
        /// Bit set of which of the player, crafting, info and container panels
        /// are up.
        /// </summary>
        private static int PanelsSignature(InventoryGui gui)
        {
            // Bits: 1 player, 2 crafting, 4 info, 8 container, so 0 to 15 covers every
            // combination.
            int s = 0;
            if (IsUp(gui.m_player)) s |= 1;
            if (IsUp(gui.m_crafting)) s |= 2;
            if (IsUp(gui.m_info)) s |= 4;
            if (IsUp(gui.m_container)) s |= 8;
            return s;
        }

        private static bool IsUp(RectTransform rt)
        {
            return rt != null && rt.gameObject.activeInHierarchy;
        }

        // ---- Geometry -------------------------------------------------------

        private static readonly Vector3[] _corners = new Vector3[4];

        private static bool TryGuiRect(RectTransform rt, out Rect gui)
        {
            gui = default;
            if (rt == null || !rt.gameObject.activeInHierarchy) return false;
            rt.GetWorldCorners(_corners);
            // World corners are bottom-left, top-left, top-right, bottom-right.
            // GUI space is top-left origin, so the y extent flips.
            gui = new Rect(_corners[0].x, Screen.height - _corners[2].y, _corners[2].x - _corners[0].x, _corners[2].y - _corners[0].y);
            // Degenerate rects of a pixel or less, such as collapsed layout, are treated as
            // absent.
            if (gui.width <= 1f || gui.height <= 1f) return false;
            // A background spanning the whole screen is chrome, not a panel.
            return gui.width < Screen.width * 0.95f || gui.height < Screen.height * 0.95f;
        }

        // Each cluster carries the summed area of the panels it absorbed, so a
        // candidate union can be judged by how much of its own bounding box is
        // actually panel.
        private struct Cluster
        {
            public Rect Bounds;
            public float Filled;
        }

        private static readonly List<RectTransform> _backgrounds = new List<RectTransform>();
        private static readonly List<Cluster> _clusters = new List<Cluster>();
        private static readonly List<Rect> _frames = new List<Rect>();
        private static int _builtOnFrame = -1;
        private static int _tracedSignature = -1;
        private static int _scannedPanels = -1;

        private static void MergeClusters()
        {
            // Greedy merge: each pass joins the single best pair and restarts, since a merged
            // cluster can newly reach or overlap others. Stops when no pair qualifies; each pass
            // removes one cluster, so it ends.
            for (;;)
            {
                int bi = -1, bj = -1;
                float best = -1f;
                Cluster bestCluster = default;
                for (int i = 0; i < _clusters.Count; i++)
                    for (int j = i + 1; j < _clusters.Count; j++)
                    {
                        Rect a0 = _clusters[i].Bounds, b0 = _clusters[j].Bounds;
                        // Only pairs whose rects come within about 2 * Reach of each other are
                        // candidates at all.
                        if (!Inflate(a0, Reach).Overlaps(Inflate(b0, Reach))) continue;

                        Rect bounds = Union(a0, b0);
                        // Floored at 1 so a zero-area union cannot divide by zero.
                        float area = Mathf.Max(1f, bounds.width * bounds.height);
                        // Filled is capped at the union's area because overlapping panels would
                        // otherwise count their shared part twice and push coverage past 1.
                        float filled = Mathf.Min(_clusters[i].Filled + _clusters[j].Filled, area);
                        bool overlaps = a0.Overlaps(b0);
                        float coverage = filled / area;
                        // Two disjoint panels merge only when their summed area fills most of the
                        // union. Two 300x300 panels 20 px apart give 180000 / (620*300) = 0.97 and
                        // join; stacked diagonally they give 0.5 and stay apart.
                        if (!overlaps && coverage < MinCoverage) continue;

                        // Prefer real overlaps, then the best-covered union.
                        float score = overlaps ? 2f : coverage;
                        if (score > best)
                        {
                            bi = i; bj = j; best = score;
                            bestCluster = new Cluster
                            {
                                Bounds = bounds,
                                Filled = filled,
                            };
                        }
                    }

                if (bi < 0) return;

                // The merged cluster replaces the lower index and the higher one is removed; bj >
                // bi always, so removing bj leaves bi's slot intact.
                _clusters[bi] = bestCluster;
                _clusters.RemoveAt(bj);
            }
        }

        private static Rect Inflate(Rect r, float by)
        {
            return new Rect(r.x - by, r.y - by, r.width + by * 2f, r.height + by * 2f);
        }

        private static Rect Union(Rect a, Rect b)
        {
            float x0 = Mathf.Min(a.xMin, b.xMin);
            float y0 = Mathf.Min(a.yMin, b.yMin);
            float x1 = Mathf.Max(a.xMax, b.xMax);
            float y1 = Mathf.Max(a.yMax, b.yMax);
            return new Rect(x0, y0, x1 - x0, y1 - y0);
        }

        private static void TraceIfChanged()
        {
            // Change detector for the trace: folds frame count, background count and each rounded
            // frame rect into one int, kept in _tracedSignature; -1 forces the next trace.
            int sig = _frames.Count * 397 ^ _backgrounds.Count;
            for (int i = 0; i < _frames.Count; i++)
            {
                Rect f = _frames[i];
                sig = sig * 31 ^ Mathf.RoundToInt(f.x) * 7 ^ Mathf.RoundToInt(f.y) * 13 ^ Mathf.RoundToInt(f.width) * 17 ^ Mathf.RoundToInt(f.height) * 23;
            }
            if (sig == _tracedSignature) return;
            _tracedSignature = sig;

            InventoryGui gui = InventoryGui.instance;
            Diagnostics.Trace(() =>
            {
                var sb = new StringBuilder();
                sb.Append(string.Format("panel frame: {0} background(s) -> {1} cluster(s) -> {2} frame(s)",
                    _backgrounds.Count, _clusters.Count, _frames.Count));
                sb.Append(PanelTheme.DescribeBackgrounds(gui));
                for (int i = 0; i < _frames.Count; i++)
                {
                    Rect f = _frames[i];
                    sb.Append(string.Format("\n  frame {0}: x{1:0} y{2:0} w{3:0} h{4:0}", i, f.x, f.y, f.width, f.height));
                }
                for (int c = 0; c < _clusters.Count; c++)
                {
                    Rect r = _clusters[c].Bounds;
                    float area = Mathf.Max(1f, r.width * r.height);
                    sb.Append(string.Format("\n  cluster {0}: x{1:0} y{2:0} w{3:0} h{4:0} coverage {5:0.00}",
                        c, r.x, r.y, r.width, r.height, _clusters[c].Filled / area));
                }
                return sb.ToString();
            });
        }
    }
}
