using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace VelriRen.Layout
{
    /// <summary>
    /// Makes the bars' length follow their band width.
    ///
    /// <para>
    /// Prefixes on the Hud's bar-size setters add the width the layout engine
    /// reports for each bar's root to the size the game asks for, floored at
    /// <see cref="MinBarWidth"/>. A delta of zero, or one that is not a
    /// finite number, leaves the game's size untouched.
    /// </para>
    ///
    /// <para>
    /// The bar roots of the current Hud are remembered by instance id, so
    /// other code can ask whether a rect's width is driven here.
    /// </para>
    /// </summary>
    [HarmonyPatch]
    internal static class LayoutBars
    {
        /// <summary>
        /// The floor on a fitted bar width. A fit that asks for less gets this
        /// width, never a negative one.
        /// </summary>
        private const float MinBarWidth = 8f;

        /// <summary>
        /// The instance ids of the current Hud's bar roots.
        /// </summary>
        private static readonly HashSet<int> _widthDriven = new HashSet<int>();
        /// <summary>
        /// Zero means no Hud seen yet; Track rebuilds the set whenever a different Hud instance
        /// calls in.
        /// </summary>
        private static int _knownHud;

        public static void Forget()
        {
            _widthDriven.Clear();
            _knownHud = 0;
        }

        public static bool IsWidthDriven(RectTransform rt)
        {
            // The Count check skips the hash lookup before any bar setter has run.
            return rt != null && _widthDriven.Count > 0 && _widthDriven.Contains(rt.GetInstanceID());
        }

        private static void Track(Hud hud)
        {
            if (hud == null) return;
            int id = hud.GetInstanceID();
            // The roots are collected once per Hud instance, not on every size call.
            if (_knownHud == id) return;
            _knownHud = id;
            _widthDriven.Clear();
            Add(hud.m_healthBarRoot);
            Add(hud.m_staminaBar2Root);
            Add(hud.m_eitrBarRoot);
            Add(hud.m_adrenalineBarRoot);
        }

        private static void Add(RectTransform rt)
        {
            if (rt != null) _widthDriven.Add(rt.GetInstanceID());
        }

        private static float WidthDelta(RectTransform root)
        {
            if (root == null) return 0f;
            // The x of the size the layout engine reports is used as a width delta added to the
            // game's size, not as an absolute width.
            return LayoutEngine.GetSizeFor(root).x;
        }

        [HarmonyPatch(typeof(Hud), "SetHealthBarSize")]
        [HarmonyPrefix]
        private static void HealthBarSize(Hud __instance, ref float size)
        {
            Track(__instance);
            size = Adjust(size, WidthDelta(__instance.m_healthBarRoot));
        }

        [HarmonyPatch(typeof(Hud), "SetStaminaBarSize")]
        [HarmonyPrefix]
        private static void StaminaBarSize(Hud __instance, ref float size)
        {
            Track(__instance);
            size = Adjust(size, WidthDelta(__instance.m_staminaBar2Root));
        }

        [HarmonyPatch(typeof(Hud), "SetEitrBarSize")]
        [HarmonyPrefix]
        private static void EitrBarSize(Hud __instance, ref float size)
        {
            Track(__instance);
            size = Adjust(size, WidthDelta(__instance.m_eitrBarRoot));
        }

        [HarmonyPatch(typeof(Hud), "SetAdrenalineBarSize")]
        [HarmonyPrefix]
        private static void AdrenalineBarSize(Hud __instance, ref float size)
        {
            Track(__instance);
            size = Adjust(size, WidthDelta(__instance.m_adrenalineBarRoot));
        }

        private static float Adjust(float size, float delta)
        {
            // A delta that is not finite would make the bar NaN or infinite wide, so the game's
            // size is kept.
            if (float.IsNaN(delta) || float.IsInfinity(delta)) return size;
            if (delta == 0f) return size;
            float result = size + delta;
            // Example: size 100 with delta -120 gives -20, floored to 8; with delta 30 it gives
            // 130.
            return float.IsNaN(result) || float.IsInfinity(result) ? size : Mathf.Max(MinBarWidth, result);
        }
    }
}
