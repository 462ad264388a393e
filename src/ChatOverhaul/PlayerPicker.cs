/*
 * Holds one picker panel in static fields. Open or Toggle set its title and pick callback. Draw
 * lays it out on each GUI pass above the caller's anchor, using the live WhisperRpc.OnlinePlayers
 * roster. Clicking a name closes the panel and then hands the callback that name and user id. Draw
 * does nothing until Open has run, and PanelRect reads as an empty rect while the panel is closed.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using SharedUI;
using VelriRen.Skin;

namespace VelriRen.ChatOverhaul
{
    /// <summary>
    /// A small panel listing the OTHER players on this server, shown above an anchor rect.
    /// </summary>
    internal static class PlayerPicker
    {
        /// <summary>
        /// Caps only the list's visible height; when there are more players, the extra rows stay
        /// reachable through the scroll view.
        /// </summary>
        private const int MaxRows = 12;

        private static bool _open;
        private static string _title = string.Empty;
        private static Action<string, long> _onPick;
        private static Vector2 _scroll;
        private static Rect _rect;

        /// <summary>Where the panel is, so a click outside it can be told apart from a click on it.</summary>
        public static Rect PanelRect => _open ? _rect : new Rect();

        public static bool IsOpen => _open;

        public static void Open(string title, Action<string, long> onPick)
        {
            _open = true;
            _title = title ?? string.Empty;
            _onPick = onPick;
            _scroll = Vector2.zero;
        }

        public static void Close()
        {
            _open = false;
            _onPick = null;
            _rect = new Rect(0f, 0f, 0f, 0f);
        }

        public static void Toggle(string title, Action<string, long> onPick)
        {
            // The same title while open closes the panel; any other title, or a closed panel,
            // opens it with the new title and callback and a reset scroll.
            if (_open && string.Equals(_title, title, StringComparison.Ordinal))
            {
                Close();
                return;
            }

            Open(title, onPick);
        }

        /// <summary>Draw the panel ABOVE <paramref name="anchor"/>, aligned to its left edge.</summary>
        public static void Draw(Rect anchor)
        {
            if (!_open)
            {
                return;
            }

            // Copied into a list because OnlinePlayers is a lazy iterator and the layout below
            // needs Count and indexing.
            var players = new List<KeyValuePair<string, long>>(WhisperRpc.OnlinePlayers());

            float rowHeight = GiltFrameTheme.S(34f);
            float pad = 26f; // the frame's own carved inset
            float titleHeight = GiltFrameTheme.S(26f);
            // At least one row is reserved so the empty-roster note has room; 20 players clamp to
            // 12 rows, giving 12 × (row + 3) + 8 pixels.
            float listHeight = Mathf.Clamp(players.Count, 1, MaxRows) * (rowHeight + 3f) + 8f;

            // Width follows the anchor, kept between a minimum and about a third of the screen.
            float width = Mathf.Clamp(
                anchor.width,
                GiltFrameTheme.S(320f),
                Mathf.Max(GiltFrameTheme.S(320f), Screen.width * 0.34f));

            float height = pad * 2f + titleHeight + GiltFrameTheme.S(6f) + listHeight;

            // Placed a scaled 6 pixels above the anchor; when that would go past the top it flips
            // below, and the clamp below still keeps it on screen.
            float aboveY = anchor.y - height - GiltFrameTheme.S(6f);
            if (aboveY < 0f)
            {
                aboveY = anchor.yMax + GiltFrameTheme.S(6f); // nothing above - flip below
            }

            float x = Mathf.Clamp(anchor.x, 0f, Mathf.Max(0f, Screen.width - width));
            _rect = new Rect(x, Mathf.Clamp(aboveY, 0f, Mathf.Max(0f, Screen.height - height)), width, height);

            GiltFrameTheme.DrawPanelFill(_rect);
            IxtalixTrim.DrawFrame(_rect);

            float innerX = _rect.x + pad;
            float y = _rect.y + pad;
            float innerWidth = _rect.width - pad * 2f;

            string title = players.Count > 0 ? string.Format("{0}  ({1})", _title, players.Count) : _title;
            GiltFrameTheme.DrawShadowed(new Rect(innerX, y, innerWidth, titleHeight), title, GiltFrameTheme.Header);
            y += titleHeight + GiltFrameTheme.S(6f);

            if (players.Count == 0)
            {
                // Returns before BeginArea, so no layout group is left open.
                GUI.Label(new Rect(innerX, y, innerWidth, listHeight), "Nobody else is on this server right now.", GiltFrameTheme.Note);
                return;
            }

            GUILayout.BeginArea(new Rect(innerX, y, innerWidth, listHeight));
            _scroll = GUILayout.BeginScrollView(_scroll);
            for (int i = 0; i < players.Count; i++)
            {
                if (GUILayout.Button(players[i].Key, GiltFrameTheme.Row, GUILayout.Height(rowHeight)))
                {
                    KeyValuePair<string, long> player = players[i];
                    // The callback is read before Close clears it, and Close runs first so a
                    // callback that reopens the picker is not undone.
                    Action<string, long> pick = _onPick;
                    Close();
                    pick?.Invoke(player.Key, player.Value);
                    // The break leaves the loop, but EndScrollView and EndArea still run, keeping
                    // the GUILayout groups balanced.
                    break;
                }
            }

            GUILayout.EndScrollView();
            GUILayout.EndArea();
        }
    }
}
