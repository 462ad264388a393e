using System;
using System.IO;
using BepInEx.Configuration;
using VelriRen.Configuration;
using UnityEngine;

namespace VelriRen.Layout
{
    /// <summary>
    /// A fresh install's first arrangement, once, and nothing after it.
    ///
    /// <para>
    /// Defaults run once the enabled widgets have drawn and measured
    /// themselves, and from then on a moved widget stays where the player put
    /// it.
    /// </para>
    ///
    /// <para>
    /// A drop-in preset named <see cref="OverridePresetName"/> governs when it
    /// exists. Without one, stored positions still at the shipped defaults
    /// are arranged; any other stored positions are kept and only
    /// re-expressed against their anchors.
    /// </para>
    ///
    /// <para>
    /// A manual <see cref="Reapply"/> re-arranges unconditionally.
    /// </para>
    /// </summary>
    internal static class LayoutDefaults
    {
        /// <summary>The drop-in preset that overrides the arrangement.</summary>
        public const string OverridePresetName = "Default";

        /// <summary>
        /// Stored generation below this means the first-run arrangement is still due; Reapply sets
        /// it to 0 to make it due again.
        /// </summary>
        private const int CurrentGeneration = 1;

        private static readonly BepInEx.Logging.ManualLogSource Log =
            BepInEx.Logging.Logger.CreateLogSource("VikingOS.LayoutDefaults");

        /// <summary>One widget's width and height in pixels, and the frame
        /// they were measured on.</summary>
        private struct Box
        {
            public float W;
            public float H;
            public int Frame;
        }

        private static Box _clock;
        private static Box _weight;
        private static Box _compass;
        private static bool _ranThisSession;

        public static void Measured(int widgetId, float w, float h)
        {
            var box = new Box { W = w, H = h, Frame = Time.frameCount };
            // Ids 1, 2 and 3 are the clock, weight and compass; any other id is ignored.
            if (widgetId == 1) _clock = box;
            else if (widgetId == 2) _weight = box;
            else if (widgetId == 3) _compass = box;
        }

        private static bool Fresh(Box box)
        {
            // A measure counts only if taken within the last two frames, so sizes from an earlier
            // layout are not used; Frame 0 means never measured.
            return box.Frame > 0 && Time.frameCount - box.Frame <= 2;
        }

        /// <summary>
        /// Called once per frame. Runs at most once per session.
        /// </summary>
        public static void ApplyIfDue()
        {
            try
            {
                var generation = ConfigManager.layoutDefaultsGeneration;
                // A null entry means config is not ready yet; the pass does nothing and is tried
                // again next frame.
                if (generation == null || generation.Value >= CurrentGeneration) return;
                // Set on every path that decides, including skips and failures, so a failing
                // preset is not retried every frame.
                if (_ranThisSession) return;          // one attempt per session, even on a skip

                // A drop-in preset governs.
                if (LayoutPresets.Exists(OverridePresetName))
                {
                    _ranThisSession = true;
                    if (LayoutPresets.Load(OverridePresetName, out string detail))
                    {
                        generation.Value = CurrentGeneration;
                        Diagnostics.Health("Default layout", true,
                            "applied the \"" + OverridePresetName + "\" preset on first run - " + detail);
                    }
                    else
                    {
                        // The widgets keep their own bound defaults and the
                        // generation is left as it was, so a later session
                        // retries.
                        Diagnostics.Health("Default layout", false,
                            "the \"" + OverridePresetName + "\" preset could not be applied, so the screen is unarranged. " + detail);
                        // This flag is never cleared; only a new session tries again.
                        GaveUpThisSession = true;
                    }
                    return;
                }

                // A widget that is switched off is not part of the
                // arrangement and is not waited for.
                bool wantClock = Enabled(ConfigManager.hudClock);
                bool wantWeight = Enabled(ConfigManager.hudWeight);
                bool wantCompass = Enabled(ConfigManager.hudCompass);

                // With no widget enabled there is nothing to measure and
                // nothing to do.
                if (!wantClock && !wantWeight && !wantCompass)
                {
                    _ranThisSession = true;
                    // The generation is stored even though nothing moved, so later widget enables
                    // are not rearranged.
                    generation.Value = CurrentGeneration;
                    return;
                }

                // Only the enabled widgets are awaited.
                if (wantClock && !Fresh(_clock)) return;
                if (wantWeight && !Fresh(_weight)) return;
                if (wantCompass && !Fresh(_compass)) return;

                _ranThisSession = true;
                // Reapply forces an arrangement even over moved widgets; otherwise only positions
                // all at the shipped defaults are rearranged.
                bool arrange = _forceArrange || WasUntouched();
                _forceArrange = false;
                if (arrange) Arrange(wantClock, wantWeight, wantCompass);
                else Convert(wantClock, wantWeight, wantCompass);
                // Stored after either branch so the decision is made once and kept across
                // sessions.
                generation.Value = CurrentGeneration;
            }
            catch (Exception ex)
            {
                // Non-fatal and one-shot: the widgets still have their own
                // bound defaults.
                _ranThisSession = true;
                GaveUpThisSession = true;
                Log.LogError(string.Format("{0} failed (non-fatal, the widgets keep their bound default positions). Reason: {1}", "ApplyIfDue", ex));
            }
        }

        /// <summary>
        /// How close a stored value must be to a shipped default to count as
        /// untouched.
        /// </summary>
        private const float ShippedArrangeTolerance = 0.0005f;

        /// <summary>
        /// The shipped default positions, normalised.
        /// </summary>
        private const float ShippedClockX = 0.45f;
        private const float ShippedClockY = 0.005f;
        private const float ShippedWeightX = 0.86f;
        private const float ShippedWeightY = 0.72f;
        private const float ShippedCompassX = 0.395f;
        private const float ShippedCompassY = 0.078f;

        /// <summary>
        /// Set by <see cref="Reapply"/> so the next pass arranges whatever is
        /// stored. Cleared by the first ApplyIfDue after.
        /// </summary>
        private static bool _forceArrange;

        /// <summary>
        /// True when every stored position is still at its shipped default.
        /// </summary>
        private static bool WasUntouched()
        {
            return At(ConfigManager.hudClockX, ShippedClockX) && At(ConfigManager.hudClockY, ShippedClockY)
                && At(ConfigManager.hudWeightX, ShippedWeightX) && At(ConfigManager.hudWeightY, ShippedWeightY)
                && At(ConfigManager.hudCompassX, ShippedCompassX) && At(ConfigManager.hudCompassY, ShippedCompassY);
        }

        private static bool At(ConfigEntry<float> entry, float shipped)
        {
            // A missing entry counts as untouched, so it never blocks an arrangement.
            return entry == null || Mathf.Abs(entry.Value - shipped) < ShippedArrangeTolerance;
        }

        private static float Margin { get { return 22f; } }

        private static float Gutter { get { return 6f; } }

        private static void Arrange(bool wantClock, bool wantWeight, bool wantCompass)
        {
            // Floored at 1 so a zero-sized screen cannot divide by zero.
            float screenHeight = Mathf.Max(1f, Screen.height);
            float screenWidth = Mathf.Max(1f, Screen.width);

            Set(ConfigManager.hudClockX, 0.5f);
            Set(ConfigManager.hudCompassX, 0.5f);
            // Weight's x is its right edge 22px from the screen's right; for example (1920 - 22) /
            // 1920 is about 0.9885.
            Set(ConfigManager.hudWeightX, (screenWidth - Margin) / screenWidth);
            Set(ConfigManager.hudWeightY, ShippedWeightY);

            // Clock and compass stack down from the top on the centre line;
            // a disabled widget takes a slot below the enabled ones.
            float top = Margin;
            // A disabled widget's slot is sized to the tallest measure, at least 60px, so enabling
            // it later does not overlap.
            float reserve = Mathf.Max(60f, Mathf.Max(_clock.H, Mathf.Max(_compass.H, _weight.H)));
            if (wantClock)
            {
                Set(ConfigManager.hudClockY, top / screenHeight);
                // Example at 1080px high: clock at 22/1080, about 0.0204; a 40px clock puts the
                // compass at 68px, about 0.063.
                top += _clock.H + Gutter;
            }
            if (wantCompass)
            {
                Set(ConfigManager.hudCompassY, top / screenHeight);
                top += _compass.H + Gutter;
            }
            if (!wantClock)
            {
                Set(ConfigManager.hudClockY, top / screenHeight);
                top += reserve + Gutter;
            }
            if (!wantCompass)
            {
                Set(ConfigManager.hudCompassY, top / screenHeight);
            }

            Diagnostics.Health("Default layout", true,
                string.Format("first run - VikingOS's own widgets arranged on a {0:0}px margin, clock and compass sharing the screen's centre line", Margin));
        }

        private static void Convert(bool wantClock, bool wantWeight, bool wantCompass)
        {
            float screenWidth = Mathf.Max(1f, Screen.width);
            int shifted = 0;
            // Clock and compass shift by half their width and weight by its full width, so the
            // centre or right edge lands where the left edge used to be.
            if (wantClock && Shift(ConfigManager.hudClockX, _clock.W * 0.5f, screenWidth)) shifted++;
            if (wantCompass && Shift(ConfigManager.hudCompassX, _compass.W * 0.5f, screenWidth)) shifted++;
            if (wantWeight && Shift(ConfigManager.hudWeightX, _weight.W, screenWidth)) shifted++;

            Diagnostics.Health("Default layout", true,
                string.Format("an existing arrangement was found and kept - {0} widget position(s) re-expressed against their new anchors, none moved", shifted));
        }

        private static bool Shift(ConfigEntry<float> entry, float insetPixels, float screenWidth)
        {
            if (entry == null) return false;
            // Clamped to 0 to 1 both before and after, so a stored value off screen comes back on
            // screen.
            float pixels = Mathf.Clamp01(entry.Value) * screenWidth;
            Set(entry, Mathf.Clamp01((pixels + insetPixels) / screenWidth));
            return true;
        }

        /// <summary>Whether the first-run arrangement has been decided.</summary>
        public static bool Settled
        {
            get
            {
                return ConfigManager.layoutDefaultsGeneration != null
                    && ConfigManager.layoutDefaultsGeneration.Value >= CurrentGeneration;
            }
        }

        public static bool GaveUpThisSession { get; private set; }

        public static void SettleForLayout()
        {
            var generation = ConfigManager.layoutDefaultsGeneration;
            // Settles without arranging; it only ever raises the generation, never lowers it.
            if (generation != null && generation.Value < CurrentGeneration) generation.Value = CurrentGeneration;
        }

        public static void Reapply()
        {
            // Clears the once-per-session guard and lowers the generation so the next ApplyIfDue
            // runs and arranges whatever is stored.
            _ranThisSession = false;
            _forceArrange = true;
            if (ConfigManager.layoutDefaultsGeneration != null) ConfigManager.layoutDefaultsGeneration.Value = 0;
        }

        private static bool Enabled(ConfigEntry<bool> entry)
        {
            return entry != null && entry.Value;
        }

        private static void Set(ConfigEntry<float> entry, float value)
        {
            if (entry == null) return;
            // Changes below 0.0001 are skipped so the config is not saved for a difference too
            // small to move the widget.
            if (Mathf.Abs(entry.Value - value) < 0.0001f) return;
            entry.Value = value;
        }

        public static bool OverridePresetPresent()
        {
            try
            {
                return Directory.Exists(LayoutPresets.Folder) && LayoutPresets.Exists(OverridePresetName);
            }
            catch
            {
                return false;
            }
        }
    }
}
