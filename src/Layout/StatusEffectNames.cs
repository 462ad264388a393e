using HarmonyLib;
using System.Collections.Generic;
using VelriRen.Configuration;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace VelriRen.Layout
{
    /// <summary>Turns the name labels of the status-effect list upside down while the
    /// <c>hud.se.names.down</c> setting is on, and puts them back when it is off.
    /// The labels are collected again whenever the list's root or its child count changes,
    /// or a held label was destroyed or moved elsewhere. Labels claimed by
    /// <see cref="LayoutUpright"/> are left alone. The flip is re-asserted every frame.</summary>
    internal static class StatusEffectNames
    {
        private sealed class Held
        {
            public RectTransform Transform;
            public Quaternion Baseline;   // the label's own rotation before flipping
        }

        private static readonly List<Held> _held = new List<Held>();

        private static readonly Quaternion Flip = Quaternion.Euler(0f, 0f, 180f);

        private static int _rootId;
        private static int _childCount = -1;
        private static bool _torn;
        private static bool _applied;

        public static void LateUpdate()
        {
            // Before the player is ready the list has nothing worth collecting, so no state is
            // touched.
            if (!SessionState.PlayerReady) return;      // the labels are not yet built
            Hud hud = Hud.instance;
            RectTransform root = hud != null ? hud.m_statusEffectListRoot : null;
            if (root == null) return;

            // A missing setting counts as on, so the flip is the default.
            bool wantFlip = ConfigManager.hudSeNamesDown == null || ConfigManager.hudSeNamesDown.Value;
            // _childCount starts at -1, so the first frame with a root always collects.
            if (root.GetInstanceID() != _rootId || root.childCount != _childCount || _torn) Collect(root);

            if (!wantFlip)
            {
                /* Names up again. */
                if (!_applied) return;
                // Labels are restored only once per switch-off; later frames return early until
                // the flip is wanted again.
                _applied = false;
                foreach (Held h in _held)
                    if (h.Transform != null) h.Transform.localRotation = h.Baseline;
                return;
            }

            _applied = true;
            foreach (Held h in _held)
            {
                // A destroyed label forces a fresh collection next frame rather than being removed
                // from the list mid-loop.
                if (h.Transform == null) { _torn = true; continue; }   // destroyed between frames
                // A label that LayoutUpright claimed is never rotated here, even if it was
                // collected before the claim.
                if (LayoutUpright.ClaimedLastPass(h.Transform.GetInstanceID())) continue;

                // Multiplying by a 180 degree turn about z turns the label upside down in its own
                // frame while keeping any tilt it already had.
                Quaternion wanted = h.Baseline * Flip;
                Quaternion now = h.Transform.localRotation;
                // Only the two known states are accepted. Any third rotation means another writer,
                // and overwriting it would fight that writer every frame.
                if (now != wanted && now != h.Baseline)
                {
                    /* Something else rotated the label: collect again next frame. */
                    _torn = true;
                    continue;
                }
                if (now != wanted)
                    h.Transform.localRotation = wanted;
            }
        }

        private static void Collect(RectTransform root)
        {
            _rootId = root.GetInstanceID();
            _childCount = root.childCount;
            _torn = false;
            // Baselines are re-read from the current rotations, so labels still flipped by this
            // class are first put back on their baselines before being collected again.
            foreach (Held h in _held)
                if (h.Transform != null && h.Transform.localRotation == h.Baseline * Flip) h.Transform.localRotation = h.Baseline;
            _held.Clear();

            foreach (TMP_Text label in root.GetComponentsInChildren<TMP_Text>(true))
            {
                RectTransform rt = label.transform as RectTransform;
                if (rt == null) continue;
                if (LayoutUpright.ClaimedLastPass(rt.GetInstanceID())) continue;
                /* Only labels whose summed rotation up to the root lies strictly
                   between 45 and 135 degrees are held. */
                float angle = 0f;
                // Rotations are summed from the label up to, but not including, the root. For
                // example, 80 on a parent plus 10 on the label gives 90, which is held.
                for (Transform n = rt; n != null && n != root; n = n.parent) angle = angle + n.localEulerAngles.z;
                // DeltaAngle folds the sum into -180..180, so 450 becomes 90 and 350 becomes -10.
                angle = Mathf.DeltaAngle(0f, angle);
                if (angle > 45f && angle < 135f)
                    _held.Add(new Held { Transform = rt, Baseline = rt.localRotation });
            }
        }
    }
}
