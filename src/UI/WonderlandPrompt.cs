/*
 * Draws a one-time window on the title screen offering to switch to the bundled layout preset. The
 * whole window is rebuilt on every GUI pass: it checks the persisted wonderlandOffered flag, makes
 * sure the preset file exists, sizes itself to the wrapped text and handles the buttons. The
 * static _result string carries the outcome from one frame to the next. While it is set, the
 * window shows the outcome with a single Done button until it is dismissed.
 */
using VelriRen.Configuration;
using VelriRen.Layout;
using SharedUI;
using UnityEngine;

namespace VelriRen.UI
{
    /// <summary>
    /// The offer that greets a player who has not answered it yet: keep the current
    /// layout, or try the bundled Wonderland default layout. Drawn on top of the title
    /// screen.
    ///
    /// An offer, and ONLY an offer. Either button marks it answered, and it is never
    /// offered again after that.
    /// </summary>
    internal static class WonderlandPrompt
    {
        // Set once an answer is on screen - the window then says so instead of asking again.
        private static string _result;

        /// <summary>
        /// GUI.Button reports true only during the pass that handles the click, so each answer is
        /// applied exactly once.
        /// </summary>
        public static void Draw()
        {
            // Without the bundled preset there is nothing to offer or load.
            if (!WonderlandLayout.Available) return;
            if (ConfigManager.wonderlandOffered == null) return;
            // The title screen only: FejdStartup is the live title screen.
            if (FejdStartup.instance == null) return;
            // Answered it once already - silent on every later visit, unless the
            // answer is still on screen.
            if (ConfigManager.wonderlandOffered.Value >= 1 && _result == null) return;

            // Runs before any button can be pressed, so the Load in TryWonderland finds
            // presets/Wonderland.json.
            WonderlandLayout.EnsureExtracted();

            // The prompt has to look like VelriRen - it is the first thing the mod says.
            ConfigManager.ApplyTheme();

            string text = _result ??
                "Keep your current layout, or try Weldevex's Wonderland default layout?\n\n" +
                "Trying it saves your current screen first, as a preset called \"Previous\" - " +
                "you can switch back any time from the preset row of the in-game F10 menu.";

            // The text is measured at the width left after both margins, so the label wraps just
            // as it is drawn. The margin is not passed through S, unlike the other sizes.
            float width = Mathf.Min(GiltFrameTheme.S(540f), Screen.width * 0.8f);
            const float side = 40f;
            float buttonHeight = GiltFrameTheme.S(34f);
            float gap = GiltFrameTheme.S(10f);
            float messageHeight = GiltFrameTheme.Note.CalcHeight(
                new GUIContent(text), width - side * 2f);
            // From top to bottom: padding, title bar, measured text, gap, button row and a bottom
            // margin as wide as the side margins.
            float height = 18f + GiltFrameTheme.TitleHeight + messageHeight + gap +
                buttonHeight + side;
            // A factor of 0.38 sets the window above centre. For example, on a 1080-pixel screen
            // with a height of 300, y is round(780 × 0.38) = 296.
            var frame = new Rect(Mathf.Round((Screen.width - width) * 0.5f),
                Mathf.Round((Screen.height - height) * 0.38f), width, height);
            GiltFrameTheme.DrawWindow(frame, "VIKING OS");

            float y = frame.y + 18f + GiltFrameTheme.TitleHeight - 8f;
            GUI.Label(new Rect(frame.x + side, y, frame.width - side * 2f, messageHeight),
                text, GiltFrameTheme.Note);
            y += messageHeight + gap;

            // Clearing _result lets the next frame return early, because the offered flag is
            // already 1 by then.
            if (_result != null)
            {
                float buttonWidth = GiltFrameTheme.S(120f);
                if (GUI.Button(new Rect(frame.center.x - buttonWidth * 0.5f, y, buttonWidth, buttonHeight),
                    "Done", GiltFrameTheme.Primary))
                    _result = null;
                return;
            }

            // Two equal buttons share the inner width minus one gap. For example, width 540 gives
            // (540 − 80 − 10) × 0.5 = 225 each.
            float half = (frame.width - side * 2f - gap) * 0.5f;
            if (GUI.Button(new Rect(frame.x + side, y, half, buttonHeight),
                "Keep my layout", GiltFrameTheme.Button))
                ConfigManager.wonderlandOffered.Value = 1;
            if (GUI.Button(new Rect(frame.x + side + half + gap, y, half, buttonHeight),
                "Try Wonderland", GiltFrameTheme.Primary))
            {
                // The flag is set before the attempt, so the offer counts as answered even when
                // the load fails.
                ConfigManager.wonderlandOffered.Value = 1;
                _result = TryWonderland();
            }
        }

        /// <summary>Applies the bundled layout, first saving the player's own screen as
        /// the "Previous" preset so the fairy tale can be walked back out through the
        /// ordinary preset row. The result goes back on screen, in the window itself.</summary>
        private static string TryWonderland()
        {
            // A failed save is only logged; loading goes ahead anyway, and the returned text
            // reports which case happened.
            bool kept = LayoutPresets.Save("Previous", out string keepError);
            if (!kept)
                Plugin.Log.LogWarning("wonderland: could not save the \"Previous\" preset first. Reason: " + keepError);

            // The load's own error text is passed through to the window.
            if (!LayoutPresets.Load(WonderlandLayout.PresetName, out string error))
                return "That did not work, and nothing was changed: " + error;

            return "The Wonderland layout is in place - it will greet you in the next world you enter." +
                (kept ? " Your old screen is saved as the \"Previous\" preset."
                    : " (Your old screen could not be saved as a preset, but layout.backup.json was written.)");
        }
    }
}
