using System;
using System.Collections.Generic;
using System.Text;
using VelriRen.Configuration;
using VelriRen.Skin;
using UnityEngine;

namespace VelriRen.Layout
{
    /// <summary>
    /// Applies the size and position adjustments from the layout editor.
    ///
    /// Reads the element's untouched rect once it has settled, adds the player's offset, scale, rotation and size to
    /// that baseline every later frame, and restores the baseline the moment an adjustment returns to its default.
    ///
    /// The layout runs from LateUpdate, so it lands after the game has updated its HUD for the frame.
    ///
    /// There is deliberately no caching beyond the baseline per element: the game rebuilds its HUD on every world
    /// load, and a new instance is detected by its instance ID and given a fresh baseline.
    /// </summary>
    internal static class LayoutEngine
    {
        private sealed class Baseline
        {
            public int InstanceId;

            // Local and anchored values, never world-space, so the parent canvas transform is not applied twice.
            public Vector2 AnchoredPosition;
            public Vector3 LocalScale;
            public Quaternion LocalRotation;
            public Vector2 SizeDelta;
        }

        private sealed class Entry
        {
            public LayoutTarget Target;
            public Vector2 Offset;
            public float Scale = 1f;
            public float Rotation;
            public Vector2 Size;
            public Baseline Baseline;
            public RectTransform Cached;
            public bool Warned;

            // What we actually left on the element last time we wrote it, so a default value is only restored
            // when this engine was the one that changed it.
            public bool AppliedPosition;
            public bool AppliedScale;
            public bool AppliedRotation;
            public bool AppliedSize;

            public Vector2 PendingPosition;
            public int PendingStreak;
            public int PendingTotal;
        }

        private static readonly List<Entry> _entries = new List<Entry>();
        private static readonly Dictionary<string, Entry> _byId = new Dictionary<string, Entry>();
        private static int _discoveredForScene = -1;

        private static readonly Vector3[] _corners = new Vector3[4];

        private const float MinVisiblePixels = 32f;
        private const float MaxOffset = 4000f;
        private const float MinScale = 0.2f;
        private const float MaxScale = 5f;

        public static IReadOnlyList<LayoutTarget> Targets => LayoutDiscovery.All;
        public static int ElementCount => _entries.Count;

        public static int CustomisedCount
        {
            get
            {
                int n = 0;
                foreach (Entry e in _entries)
                {
                    if (IsCustomised(e)) n++;
                }

                return n;
            }
        }

        public static void Init()
        {
            LayoutStore.Load();
        }

        public static void RediscoverSoon()
        {
            _discoveredForScene = -1;
        }

        private static void EnsureDiscovered()
        {
            // Discovery runs once per session ID; RediscoverSoon sets -1, which forces the next
            // frame to discover again.
            if (_discoveredForScene == SessionState.SessionId) return;
            _discoveredForScene = SessionState.SessionId;

            LayoutDiscovery.Discover();

            // Cached state keyed by target ID belongs to the previous scene's elements.
            LayoutReflow.Forget();
            LayoutBars.Forget();
            LayoutUpright.Forget();

            _entries.Clear();
            _byId.Clear();

            foreach (LayoutTarget target in LayoutDiscovery.All)
            {
                // Duplicate target IDs keep only the first target found.
                if (_byId.ContainsKey(target.Id)) continue;

                Entry entry = new Entry { Target = target };

                if (LayoutStore.TryGet(target.Id, out Vector2 off, out float sc, out float rot, out Vector2 sz))
                {
                    // Stored values are clamped on load, so an edited or corrupt file cannot place
                    // an element beyond MaxOffset or outside the scale limits.
                    entry.Offset = ClampOffset(off);
                    entry.Scale = Mathf.Clamp(sc, MinScale, MaxScale);
                    entry.Rotation = NormaliseAngle(rot);
                    entry.Size = ClampOffset(sz);
                }

                _entries.Add(entry);
                _byId[target.Id] = entry;
            }

            Diagnostics.Health(
                $"Layout engine",
                true,
                $"{_entries.Count} adjustable elements found, {LayoutStore.Count} customised");
        }

        public static void LateUpdate()
        {
            if (!SessionState.PlayerReady) return;

            EnsureDiscovered();

            // Apply any backup that was waiting before this session's captures are taken.
            ShippedLayout.ApplyDeferred();

            // Capture first, for the whole frame, and only then apply, so that every capture sees every element
            // still untouched even when elements are nested inside one another.
            for (int i = 0; i < _entries.Count; i++)
            {
                // A capture failure is swallowed so that one bad element cannot stop the others
                // being captured this frame.
                try { Capture(_entries[i]); } catch { }
            }

            // Called once per frame before any element is applied.
            LayoutUpright.BeginFrame();

            for (int i = 0; i < _entries.Count; i++)
            {
                try
                {
                    ApplyOne(_entries[i]);
                }
                catch (Exception e)
                {
                    if (!_entries[i].Warned)
                    {
                        _entries[i].Warned = true;
                        Diagnostics.Health(
                            _entries[i].Target.Label,
                            false,
                            $"could not be laid out and has been left alone. Reason: {e.Message}");
                    }
                }
            }

            // Width-driven bars only, after every offset and rotation is already on the rects.
            LayoutReflow.ApplyAll();
        }

        /// <summary>
        /// Take a baseline for any element the game rebuilt since we last looked at it, and watch the ones we own for
        /// occupancy changes. Runs before anything has been applied this frame, so the rect it reads is never one of
        /// our offsets.
        ///
        /// A baseline is only taken once the element has held still for a few consecutive frames, or after waiting
        /// long enough that it is taken regardless.
        /// </summary>
        private static void Capture(Entry entry)
        {
            // Elements held by the paperdoll skin are left where the game put them.
            if (PaperdollSkin.Holds(entry.Target.Leaf)) return;

            RectTransform rt = Resolve(entry);
            // When the element is gone, the baseline and applied flags are cleared together so a
            // later instance is treated as untouched and gets a fresh capture.
            if (rt == null)
            {
                entry.Baseline = null;
                entry.AppliedPosition = false;
                entry.AppliedScale = false;
                entry.AppliedRotation = false;
                entry.AppliedSize = false;
                return;
            }

            // A different instance ID means the game rebuilt the element, so the old baseline
            // belongs to a destroyed object and a fresh one must be taken before anything is
            // applied.
            if (entry.Baseline == null || entry.Baseline.InstanceId != rt.GetInstanceID())
            {
                // An inactive element is never a settled baseline.
                if (!rt.gameObject.activeInHierarchy)
                {
                    entry.PendingStreak = 0;
                    entry.PendingTotal = 0;
                    return;
                }

                // Non-finite values are skipped without touching the counters, so such frames
                // neither count toward nor break a streak.
                if (!IsFinite(rt.anchoredPosition) || !IsFinite(rt.localScale)) return;

                Vector2 sample = rt.anchoredPosition;

                // The streak restarts whenever the sample moves more than StableEpsilon squared
                // units, about 0.1 units of distance, from the first sample of the current streak,
                // not the previous frame.
                if (entry.PendingStreak == 0 || (sample - entry.PendingPosition).sqrMagnitude > StableEpsilon)
                {
                    entry.PendingPosition = sample;
                    entry.PendingStreak = 1;
                }
                else
                {
                    entry.PendingStreak++;
                }

                entry.PendingTotal++;

                // With StableCaptureFrames 3 and MaxCaptureWait 60, a still element is captured on
                // its third active frame and a moving one after sixty active frames regardless.
                if (entry.PendingStreak < StableCaptureFrames && entry.PendingTotal < MaxCaptureWait) return;

                if (entry.PendingTotal >= MaxCaptureWait && entry.PendingStreak < StableCaptureFrames)
                {
                    Diagnostics.Trace(() => $"layout: {entry.Target.Label} never held still - baseline captured from a moving pose");
                }

                entry.PendingStreak = 0;
                entry.PendingTotal = 0;

                entry.Baseline = new Baseline
                {
                    InstanceId = rt.GetInstanceID(),
                    AnchoredPosition = sample,
                    LocalScale = rt.localScale,
                    LocalRotation = rt.localRotation,
                    SizeDelta = rt.sizeDelta
                };
            }

            // Only active elements are observed, after the baseline check, so an element is
            // watched whether or not it was just captured this frame.
            if (rt.gameObject.activeInHierarchy) LayoutReflow.Observe(entry.Target.Id, rt);
        }

        private static void ApplyOne(Entry entry)
        {
            if (PaperdollSkin.Holds(entry.Target.Leaf)) return;

            RectTransform rt = Resolve(entry);
            if (rt == null || entry.Baseline == null || entry.Baseline.InstanceId != rt.GetInstanceID()) return;

            Vector2 position = Vector2.zero;
            bool scaleNonDefault = !Mathf.Approximately(entry.Scale, 1f);
            bool rotationNonZero = !Mathf.Approximately(entry.Rotation, 0f);

            // The player's rotation is applied about Z on top of the baseline rotation rather than
            // replacing it.
            Quaternion rotation = entry.Baseline.LocalRotation * Quaternion.Euler(0f, 0f, entry.Rotation);

            // The pivot correction keeps the rect's centre where it was: the baseline centre
            // offset from the pivot is compared with the same offset after the extra scale and
            // rotation, and the difference is added to the position. Example: pivot (0,0), rect
            // 100x50, baseline scale 1, no rotation, Scale 2 gives a correction of (50,25) minus
            // (100,50), so the element moves by (-50,-25) and grows about its centre.
            if ((scaleNonDefault || rotationNonZero) && ConfigManager.layoutTransformInPlace.Value)
            {
                Rect r = rt.rect;
                var pivotCorrection = new Vector3((0.5f - rt.pivot.x) * r.width, (0.5f - rt.pivot.y) * r.height, 0);

                Vector3 scaledCorrection = entry.Baseline.LocalRotation * Vector3.Scale(pivotCorrection, entry.Baseline.LocalScale);
                Vector3 modifiedCorrection = rotation * Vector3.Scale(pivotCorrection, entry.Baseline.LocalScale * entry.Scale);
                position = scaledCorrection - modifiedCorrection;

                // A non-finite correction is dropped rather than written, so a degenerate rect
                // cannot push NaN into anchoredPosition.
                if (!IsFinite(position))
                {
                    position = Vector2.zero;
                }
            }

            // The position is written only when there is an offset or a pivot correction;
            // otherwise it is restored once to the baseline, and only if this engine had moved it,
            // so the game is free to move the element itself.
            if (entry.Offset != Vector2.zero || position != Vector2.zero)
            {
                entry.AppliedPosition = true;
                // The new position is always derived from the baseline, never from the current
                // position, so repeated frames do not accumulate the offset.
                Vector2 newPos = entry.Baseline.AnchoredPosition + entry.Offset + position;
                if (rt.anchoredPosition != newPos) rt.anchoredPosition = newPos;
            }
            else if (entry.AppliedPosition)
            {
                entry.AppliedPosition = false;
                rt.anchoredPosition = entry.Baseline.AnchoredPosition;
            }

            if (scaleNonDefault)
            {
                entry.AppliedScale = true;
                Vector3 newScale = entry.Baseline.LocalScale * entry.Scale;
                if (rt.localScale != newScale) rt.localScale = newScale;
            }
            else if (entry.AppliedScale)
            {
                entry.AppliedScale = false;
                rt.localScale = entry.Baseline.LocalScale;
            }

            if (rotationNonZero)
            {
                entry.AppliedRotation = true;
                if (rt.localRotation != rotation) rt.localRotation = rotation;
            }
            else if (entry.AppliedRotation)
            {
                entry.AppliedRotation = false;
                rt.localRotation = entry.Baseline.LocalRotation;
            }

            // Written after the offset, rotation and scale above.
            LayoutUpright.Apply(entry.Target.Id, rt, entry.Rotation);

            // Width-driven bars keep their own width; only the height is adjusted.
            bool suppressWidth = LayoutBars.IsWidthDriven(rt);

            if (entry.Size != Vector2.zero)
            {
                entry.AppliedSize = true;
                // The total size is clamped to at least MinSize on each axis; a non-finite sum
                // becomes zero size.
                Vector2 newSize = ClampSize(entry.Baseline.SizeDelta + entry.Size);

                // For width-driven bars the current width is kept so this engine never competes
                // with whatever sets that width.
                if (suppressWidth) newSize.x = rt.sizeDelta.x;

                if (rt.sizeDelta != newSize)
                {
                    rt.sizeDelta = newSize;
                }
            }
            else if (entry.AppliedSize)
            {
                entry.AppliedSize = false;
                Vector2 restoreTo = entry.Baseline.SizeDelta;

                if (suppressWidth) restoreTo.x = rt.sizeDelta.x;

                rt.sizeDelta = restoreTo;
            }
        }

        /// <summary>
        /// Axis-aligned bounding box of a UI rect built from its world corners.
        /// </summary>
        private static Rect ScreenAabb(RectTransform rt)
        {
            rt.GetWorldCorners(_corners);

            float minX = _corners[0].x, maxX = _corners[0].x, minY = _corners[0].y, maxY = _corners[0].y;

            for (int i = 1; i < 4; i++)
            {
                if (_corners[i].x < minX) minX = _corners[i].x;
                if (_corners[i].x > maxX) maxX = _corners[i].x;
                if (_corners[i].y < minY) minY = _corners[i].y;
                if (_corners[i].y > maxY) maxY = _corners[i].y;
            }

            return new Rect(minX, minY, maxX - minX, maxY - minY);
        }

        /// <summary>
        /// If the element is no longer overlapping the screen at all, pulls the offset back just far enough that
        /// MinVisiblePixels of it remains, so the element is always recoverable by dragging.
        /// </summary>
        public static void ClampToScreen(LayoutTarget target)
        {
            if (PaperdollSkin.Holds(target.Leaf)) return;
            if (Screen.width < 1 || Screen.height < 1) return;

            if (!_byId.TryGetValue(target.Id, out Entry entry) || entry.Baseline == null) return;

            RectTransform rt = Resolve(entry);
            if (rt == null || !rt.gameObject.activeInHierarchy || entry.Baseline.InstanceId != rt.GetInstanceID()) return;

            Rect aabb = ScreenAabb(rt);
            if (!IsFinite(aabb)) return;

            // Any overlap with the screen, however small, counts as reachable and leaves the
            // element where it is.
            if (aabb.Overlaps(new Rect(0f, 0f, Screen.width, Screen.height))) return;

            float useX = 0f, useY = 0f;

            // Each axis is pulled only as far as leaves MinVisiblePixels showing. Example: a
            // 1920-wide screen and an element whose left edge is at 2000 moves by 1888 - 2000 =
            // -112 pixels, leaving 32 visible.
            if (aabb.xMax < MinVisiblePixels) useX = MinVisiblePixels - aabb.xMax;
            else if (aabb.xMin > Screen.width - MinVisiblePixels) useX = (Screen.width - MinVisiblePixels) - aabb.xMin;

            if (aabb.yMax < MinVisiblePixels) useY = MinVisiblePixels - aabb.yMax;
            else if (aabb.yMin > Screen.height - MinVisiblePixels) useY = (Screen.height - MinVisiblePixels) - aabb.yMin;

            if (useX == 0f && useY == 0f) return;

            Vector2 unitsPerPixel = UnitsPerPixel(rt);
            // The pixel shift is converted to canvas units through the parent's scale, and the
            // result is still limited to MaxOffset, so a very distant element may stay off screen.
            entry.Offset = ClampOffset(entry.Offset + new Vector2(useX * unitsPerPixel.x, useY * unitsPerPixel.y));
            rt.anchoredPosition = entry.Baseline.AnchoredPosition + entry.Offset;

            Diagnostics.Trace(() => $"layout: {entry.Target.Label} was fully off screen, pulled back");
        }

        /// <summary>
        /// Pull an element fully back on screen, keeping it at least margin pixels inside each edge. The left and
        /// bottom edges win when the element does not fit.
        /// </summary>
        public static void FitOnScreen(LayoutTarget target, float margin)
        {
            if (PaperdollSkin.Holds(target.Leaf)) return;
            if (Screen.width < 1 || Screen.height < 1) return;

            if (!_byId.TryGetValue(target.Id, out Entry entry) || entry.Baseline == null) return;

            RectTransform rt = Resolve(entry);
            if (rt == null || !rt.gameObject.activeInHierarchy || entry.Baseline.InstanceId != rt.GetInstanceID()) return;

            Rect aabb = ScreenAabb(rt);
            if (!IsFinite(aabb)) return;

            float rightUsed = 0f, bottomUsed = 0f;

            if (aabb.xMax > Screen.width - margin) rightUsed = Screen.width - margin - aabb.xMax;
            // Checked after the right edge, so when the element is wider than the screen minus
            // both margins the left edge wins and the right side stays off screen.
            if (aabb.xMin + rightUsed < margin) rightUsed = margin - aabb.xMin;

            if (aabb.yMax > Screen.height - margin) bottomUsed = Screen.height - margin - aabb.yMax;
            if (aabb.yMin + bottomUsed < margin) bottomUsed = margin - aabb.yMin;

            // Shifts under half a pixel are ignored so rounding does not keep nudging the element.
            if (System.Math.Abs(rightUsed) < 0.5f && System.Math.Abs(bottomUsed) < 0.5f) return;

            Vector2 unitsPerPixel = UnitsPerPixel(rt);
            entry.Offset = ClampOffset(entry.Offset + new Vector2(rightUsed * unitsPerPixel.x, bottomUsed * unitsPerPixel.y));
            rt.anchoredPosition = entry.Baseline.AnchoredPosition + entry.Offset;

            Diagnostics.Trace(() => $"layout: {entry.Target.Label} hung off the screen edge, pulled fully back on");
        }

        /// <summary>
        /// The screen-space bounding box and canvas scale of a live element, for the editor's own drawing.
        /// unitsPerPixel converts a drag's screen-space pixels into canvas units.
        /// </summary>
        public static bool TryGetScreenRect(LayoutTarget target, out Rect screenRect, out Vector2 unitsPerPixel)
        {
            screenRect = default;
            unitsPerPixel = Vector2.one;

            if (target == null || !_byId.TryGetValue(target.Id, out Entry entry)) return false;

            RectTransform rt = Resolve(entry);
            if (rt == null || !rt.gameObject.activeInHierarchy) return false;

            Rect aabb = ScreenAabb(rt);
            if (!IsFinite(aabb)) return false;

            // Elements far beyond the screen in any direction are not drawn.
            if (!aabb.Overlaps(new Rect(-Screen.width, -Screen.height, Screen.width * 3f, Screen.height * 3f))) return false;

            unitsPerPixel = UnitsPerPixel(rt);

            screenRect = aabb;
            return true;
        }

        private static Vector2 UnitsPerPixel(RectTransform rt)
        {
            Vector3 parent = rt.parent != null ? rt.parent.lossyScale : Vector3.one;
            // A near-zero parent scale falls back to 1 rather than dividing by almost zero.
            return new Vector2(Mathf.Abs(parent.x) > 0.0001f ? 1f / parent.x : 1f, Mathf.Abs(parent.y) > 0.0001f ? 1f / parent.y : 1f);
        }

        /// <summary>Nudge by an arrow key press.</summary>
        public static void Nudge(LayoutTarget target, Vector2 deltaCanvasUnits)
        {
            if (!_byId.TryGetValue(target.Id, out Entry entry)) return;
            entry.Offset = ClampOffset(entry.Offset + deltaCanvasUnits);
        }

        public static void SetScale(LayoutTarget target, float scale)
        {
            if (!_byId.TryGetValue(target.Id, out Entry entry)) return;
            entry.Scale = Mathf.Clamp(scale, MinScale, MaxScale);
        }

        public static float GetScale(LayoutTarget target)
        {
            return _byId.TryGetValue(target.Id, out Entry entry) ? entry.Scale : 1f;
        }

        public static void SetRotation(LayoutTarget target, float degrees)
        {
            if (!_byId.TryGetValue(target.Id, out Entry entry)) return;
            entry.Rotation = NormaliseAngle(degrees);
        }

        public static float GetRotation(LayoutTarget target)
        {
            return _byId.TryGetValue(target.Id, out Entry entry) ? entry.Rotation : 0f;
        }

        /// <summary>
        /// Resize by a drag or an arrow press on a corner handle: delta is sizeDelta's own change in canvas units,
        /// anchorCompensation the offset that keeps the opposite edge still. A resize that would bring the total
        /// size below MinSize on either axis is ignored.
        /// </summary>
        public static void Resize(LayoutTarget target, Vector2 delta, Vector2 anchorCompensation)
        {
            if (!_byId.TryGetValue(target.Id, out Entry entry) || entry.Baseline == null) return;

            Vector2 candidate = ClampOffset(entry.Size + delta);
            Vector2 totalSize = entry.Baseline.SizeDelta + candidate;

            // The check uses the unclamped baseline plus the candidate, so a resize that would
            // shrink past MinSize is dropped whole, including its anchor compensation.
            if (totalSize.x < MinSize || totalSize.y < MinSize) return;

            entry.Size = candidate;
            entry.Offset = ClampOffset(entry.Offset + anchorCompensation);
        }

        public static Vector2 GetSize(LayoutTarget target)
        {
            return _byId.TryGetValue(target.Id, out Entry entry) ? entry.Size : Vector2.zero;
        }

        /// <summary>The engine's size adjustment for a rect it is currently managing, or zero.</summary>
        public static Vector2 GetSizeFor(RectTransform rt)
        {
            if (rt == null) return Vector2.zero;
            for (int i = 0; i < _entries.Count; i++)
            {
                Entry entry = _entries[i];
                // Only entries with a non-zero size adjustment match, so a managed element with no
                // resize reports zero.
                if (entry.Size != Vector2.zero && entry.Cached == rt) return entry.Size;
            }

            return Vector2.zero;
        }

        public static bool TryGetRectInfo(LayoutTarget target, out Vector2 pivot, out Vector2 size)
        {
            pivot = new Vector2(0.5f, 0.5f);
            size = Vector2.zero;
            if (!_byId.TryGetValue(target.Id, out Entry entry)) return false;

            RectTransform rt = Resolve(entry);
            if (rt == null) return false;

            pivot = rt.pivot;
            size = rt.rect.size;
            return true;
        }

        public static Vector2 GetOffset(LayoutTarget target)
        {
            return _byId.TryGetValue(target.Id, out Entry entry) ? entry.Offset : Vector2.zero;
        }

        public static bool IsCustomised(LayoutTarget target)
        {
            return _byId.TryGetValue(target.Id, out Entry entry) && IsCustomised(entry);
        }

        private static bool IsCustomised(Entry entry)
        {
            return entry.Offset != Vector2.zero || !Mathf.Approximately(entry.Scale, 1f) || !Mathf.Approximately(entry.Rotation, 0f) || entry.Size != Vector2.zero;
        }

        public static void Reset(LayoutTarget target)
        {
            if (!_byId.TryGetValue(target.Id, out Entry entry)) return;

            entry.Offset = Vector2.zero;
            entry.Scale = 1f;
            entry.Rotation = 0f;
            entry.Size = Vector2.zero;

            RectTransform rt = Resolve(entry);

            // The rect is restored only when the baseline belongs to this exact instance;
            // otherwise just the values are cleared and a rebuilt element keeps the game's own
            // placement.
            if (rt != null && entry.Baseline != null && entry.Baseline.InstanceId == rt.GetInstanceID())
            {
                rt.anchoredPosition = entry.Baseline.AnchoredPosition;
                rt.localScale = entry.Baseline.LocalScale;
                rt.localRotation = entry.Baseline.LocalRotation;

                // Width-driven bars keep their current width.
                Vector2 restoreTo = entry.Baseline.SizeDelta;
                if (LayoutBars.IsWidthDriven(rt)) restoreTo.x = rt.sizeDelta.x;
                rt.sizeDelta = restoreTo;

                entry.AppliedPosition = false;
                entry.AppliedScale = false;
                entry.AppliedRotation = false;
                entry.AppliedSize = false;
            }
        }

        /// <summary>Reset every element and clear the file.</summary>
        public static void ResetAll()
        {
            // The backup is taken before anything is cleared, so the previous layout can be
            // recovered.
            LayoutStore.Backup();

            foreach (Entry entry in _entries)
            {
                Reset(entry.Target);
            }

            LayoutStore.Clear();
            LayoutStore.SaveIfDirty();
        }

        /// <summary>Replace the whole layout in one step - used by the import from the clipboard.</summary>
        public static void ApplyAll(IDictionary<string, LayoutStore.Adjustment> values)
        {
            LayoutStore.Backup();

            foreach (Entry entry in _entries)
            {
                // Elements absent from the import, or with a null value, are reset rather than
                // kept, so the import replaces the whole layout.
                if (values != null && values.TryGetValue(entry.Target.Id, out LayoutStore.Adjustment a) && a != null)
                {
                    entry.Offset = ClampOffset(new Vector2(a.X, a.Y));
                    entry.Scale = Mathf.Clamp(a.Scale, MinScale, MaxScale);
                    entry.Rotation = NormaliseAngle(a.Rotation);
                    entry.Size = ClampOffset(new Vector2(a.Width, a.Height));
                }
                else
                {
                    Reset(entry.Target);
                }
            }

            LayoutStore.ReplaceAll(values);

            LayoutStore.SaveIfDirty();
        }

        public static void Commit()
        {
            // Written into the store only; the entries already hold the values being saved.
            foreach (Entry entry in _entries)
            {
                LayoutStore.Set(entry.Target.Id, entry.Offset, entry.Scale, entry.Rotation, entry.Size);
            }

            LayoutStore.SaveIfDirty();
        }

        public static string Describe()
        {
            if (_entries.Count == 0)
            {
                return "  (nothing discovered yet - elements are found on the first frame in a world)";
            }

            var sb = new StringBuilder();

            int moved = 0;
            foreach (Entry entry in _entries)
            {
                if (!IsCustomised(entry)) continue;
                moved++;
                sb.AppendLine($"  {entry.Target.Label,-24} offset {entry.Offset.x,7:0.#},{entry.Offset.y,7:0.#}   scale {entry.Scale:0.##}   rot {entry.Rotation,4:0}   [{entry.Target.Id}]");
            }

            sb.AppendLine($"  {moved} customised of {_entries.Count} adjustable elements. Saved to {LayoutStore.FilePath}");

            return sb.ToString().TrimEnd();
        }

        private static RectTransform Resolve(Entry entry)
        {
            // The resolved rect is cached; a destroyed Unity object compares equal to null, so a
            // rebuilt element is looked up again.
            if (entry.Cached == null)
            {
                entry.Cached = entry.Target.Resolve();
            }
            return entry.Cached;
        }

        private static Vector2 ClampSize(Vector2 size)
        {
            if (!IsFinite(size)) return Vector2.zero;
            return new Vector2(Mathf.Max(size.x, MinSize), Mathf.Max(size.y, MinSize));
        }

        private static Vector2 ClampOffset(Vector2 offset)
        {
            if (!IsFinite(offset)) return Vector2.zero;
            return new Vector2(
                Mathf.Clamp(offset.x, -MaxOffset, MaxOffset),
                Mathf.Clamp(offset.y, -MaxOffset, MaxOffset));
        }

        private static float NormaliseAngle(float degrees)
        {
            // A non-finite value becomes no rotation at all.
            if (!IsFinite(degrees)) return 0f;

            // The remainder keeps the sign of the input, so the result is folded into (-180, 180].
            // Example: 270 becomes -90, and -540 becomes -180 and then 180.
            degrees %= 360f;
            if (degrees > 180f) degrees -= 360f;
            if (degrees <= -180f) degrees += 360f;
            return degrees;
        }

        private static bool IsFinite(float v)
        {
            return !float.IsNaN(v) && !float.IsInfinity(v);
        }

        private static bool IsFinite(Vector2 v)
        {
            return IsFinite(v.x) && IsFinite(v.y);
        }

        private static bool IsFinite(Vector3 v)
        {
            return IsFinite(v.x) && IsFinite(v.y) && IsFinite(v.z);
        }

        private static bool IsFinite(Rect r)
        {
            return IsFinite(r.x) && IsFinite(r.y) && IsFinite(r.width) && IsFinite(r.height);
        }

        private const int StableCaptureFrames = 3;
        private const int MaxCaptureWait = 60;
        private const float StableEpsilon = 0.01f;

        private const float MinSize = 12f;
    }
}
