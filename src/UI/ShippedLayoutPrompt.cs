using System.Collections.Generic;
using System.Linq;
using VelriRen.Configuration;
using VelriRen.Layout;
using UnityEngine;
using SharedUI;

namespace VelriRen.UI
{
    // The title screen's offer of a shipped layout: a fixed centred window in screen pixels.
    //
    // The text is a promise plus a truth: the first line is what the layout is; the second line says what
    // trying it does, because "Try" saves whatever is on screen right now as a preset first.
    internal static class ShippedLayoutPrompt
    {
        static ShippedLayout _asking;
        static string _result;
        static bool _faultLogged;
        static readonly HashSet<ShippedLayout> _skipThisVisit = new HashSet<ShippedLayout>();

        public static void Draw()
        {
            try { DrawPrompt(); }
            catch (System.Exception ex)
            {
                // Once per session: this runs from OnGUI every frame, and a repeating warning is noise.
                if (_faultLogged) return;
                _faultLogged = true;
                Plugin.Log.LogWarning("the layout prompt could not be drawn (non-fatal, the menu is unaffected). Reason: " + ex.Message);
            }
        }

        static void DrawPrompt()
        {
            // Reset on leaving the title screen: if the user comes back and the offer is unanswered they are
            // asked again.
            if (FejdStartup.instance == null)
            {
                _asking = null;
                _result = null;
                _skipThisVisit.Clear();
                return;
            }

            // The shipped layouts are extracted on every visit, independent of the offer below.
            foreach (ShippedLayout layout in ShippedLayout.All) layout.EnsureExtracted();

            if (_asking == null)
            {
                // The first layout still pending that was not tried during this visit. With none,
                // nothing is drawn.
                _asking = ShippedLayout.All.FirstOrDefault(l => l.Pending && !_skipThisVisit.Contains(l));
                if (_asking == null) return;
            }
            ShippedLayout ask = _asking;
            // Applied on each frame the window is drawn, before the themed window is drawn.
            ConfigManager.ApplyTheme();

            // Once Try has run, its result message replaces the question until Done is pressed.
            string shown = _result ?? (ask.Question
                + "\n\nTrying it saves your current screen first, as a preset called \"" + ask.SavedAs + "\" - you can switch back any time from the preset row of the in-game F10 menu.");
            float w = Mathf.Min(SharedUI.GiltFrameTheme.S(540f), Screen.width * 0.8f);
            float pad = 40f;
            float buttonH = SharedUI.GiltFrameTheme.S(34f);
            float gap = SharedUI.GiltFrameTheme.S(10f);
            float noteH = SharedUI.GiltFrameTheme.Note.CalcHeight(new GUIContent(shown), w - pad * 2f);
            // The height is built from the measured text height, so long questions or results grow
            // the window instead of being clipped.
            float h = 18f + SharedUI.GiltFrameTheme.TitleHeight + noteH + gap + buttonH + pad;
            // The window is centred across the screen and placed at 38% of the spare height, a
            // little above the middle.
            Rect r = new Rect(Mathf.Round((Screen.width - w) * 0.5f), Mathf.Round((Screen.height - h) * 0.38f), w, h);
            SharedUI.GiltFrameTheme.DrawWindow(r, "VIKING OS");

            float y = r.y + 18f + SharedUI.GiltFrameTheme.TitleHeight - 8f;
            GUI.Label(new Rect(r.x + pad, y, r.width - pad * 2f, noteH), shown, SharedUI.GiltFrameTheme.Note);
            y += noteH + gap;

            // After Try, the window shows only a Done button.
            if (_result != null)
            {
                float doneW = SharedUI.GiltFrameTheme.S(120f);
                if (GUI.Button(new Rect(r.center.x - doneW * 0.5f, y, doneW, buttonH), "Done", SharedUI.GiltFrameTheme.Primary))
                {
                    _result = null;
                    _asking = null;
                }
                return;
            }

            float half = (r.width - pad * 2f - gap) * 0.5f;
            if (GUI.Button(new Rect(r.x + pad, y, half, buttonH), "Keep my layout", SharedUI.GiltFrameTheme.Button))
            {
                // Keeping the current layout marks the offer answered, so it is not asked again.
                ask.MarkAnswered();
                _asking = null;
            }
            else if (GUI.Button(new Rect(r.x + pad + half + gap, y, half, buttonH), ask.TryLabel, SharedUI.GiltFrameTheme.Primary))
            {
                // _asking stays set so the result is shown. Done then clears it, and a layout
                // still pending is skipped on the next pick.
                _result = ask.Try();
                // Still pending after trying: not offered again during this visit to the title screen.
                if (ask.Pending) _skipThisVisit.Add(ask);
            }
        }
    }
}
