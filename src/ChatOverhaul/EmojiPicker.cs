using VelriRen.Configuration;
using VelriRen.ChatOverhaul;
using SharedUI;
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;
using BepInEx.Logging;

namespace VelriRen.ChatOverhaul
{
    /// <summary>
    /// The render-only emote UI. Two faces:
    ///
    ///  * Browse grid - click <c>:)</c> in the chat window's bottom row and every
    ///    emote that can be rendered appears; click one to chat it. The grid draws
    ///    from <see cref="EmoteRenderer.Previews"/>, so downloads and animation are
    ///    already in hand.
    ///  * Autocomplete strip - type <c>:fo</c> and the matching emote float appears;
    ///    a trailing space (the close-typed completion) or a click completes it.
    ///
    /// Both use the gilt-frame kit, and both fail quietly: a broken picker must never
    /// break chat.
    /// </summary>
    internal static class EmojiPicker
    {
        static readonly ManualLogSource Log = BepInEx.Logging.Logger.CreateLogSource("VikingOS.EmojiPicker");

        public const string WindowId = "VikingOS_EmojiPicker";

        /// <summary>Whether the browse grid is open.</summary>
        public static bool BrowseOpen => _browseOpen;

        static bool _browseOpen;
        static Vector2 _scroll;
        static string _hoveredName;
        static bool _hoveredAnimated;
        static int _lastDrawnFrame = -1;
        static Rect _panelRect;

        /// <summary>
        /// The browse grid / autocomplete strip's screen rect, drawn this frame (Rect.zero when
        /// no picker is showing) — surfaced so a host (the custom emoji HUD window) can keep
        /// clear of it.
        /// </summary>
        public static Rect PanelRect => _panelRect;

        const int MaxSuggestions = 14;

        #region Browse

        public static void ToggleBrowse()
        {
            _browseOpen = !_browseOpen;
            // Stamping the frame on open keeps Watchdog from closing the grid before its first
            // Draw has run.
            if (_browseOpen) _lastDrawnFrame = Time.frameCount;
        }

        public static void CloseBrowse()
        {
            _browseOpen = false;
            _panelRect = default(Rect);
            ReleaseFocus();
        }

        static void ReleaseFocus()
        {
            UIFocus.SetWantsCursor(WindowId, false);
            UIFocus.SetHasTextFocus(WindowId, false);
            UIFocus.SetBlocksGameInput(WindowId, false);
        }

        // Keeps the browse grid's focus entry current every frame it's open, so while it's up the
        // player stays out of the game world.
        static void HoldFocus()
        {
            UIFocus.SetWantsCursor(WindowId, true);
            UIFocus.SetBlocksGameInput(WindowId, true);
        }

        /// <summary>
        /// Releases the grid's focus while it is closed, and closes the grid when it has not
        /// been drawn for more than two frames, so a missed close can't leave its focus held.
        /// </summary>
        public static void Watchdog()
        {
            if (!_browseOpen) { ReleaseFocus(); return; }
            // A gap of three or more frames means Draw stopped being called, so the grid is closed
            // rather than left holding cursor and input focus with nothing on screen.
            if (Time.frameCount - _lastDrawnFrame > 2) { CloseBrowse(); return; }
            HoldFocus();
        }

        /// <summary>
        /// Draws the browse grid when open, otherwise the autocomplete strip above the
        /// chat input when the player is mid-<c>:name</c>, and closes the grid when they
        /// click away. Anchor is the chat window's rect.
        /// </summary>
        public static void Draw(Rect anchor, bool chatFocused)
        {
            try
            {
                // The click-away test has to use last frame's rect, because this frame's panel has
                // not been drawn yet when the mouse event arrives.
                Rect lastPanel = _panelRect;  // last frame's picker, for the click-away test
                _panelRect = default(Rect);   // drawn below if a picker is showing this frame

                if (_browseOpen)
                {
                    HoldFocus();
                    // Refreshing the stamp on every drawn frame is what keeps Watchdog from
                    // closing an open grid.
                    _lastDrawnFrame = Time.frameCount;
                    Event ev = Event.current;
                    if (ev != null && ev.type == EventType.KeyDown && ev.keyCode == KeyCode.Escape)
                    {
                        CloseBrowse();
                        ev.Use();
                        return;
                    }
                    // A click outside the grid and outside the chat window's own chrome
                    // closes the grid.
                    if (ev != null && ev.type == EventType.MouseDown && ev.button == 0
                        && !lastPanel.Contains(ev.mousePosition)
                        && !ChatOverhaulWindow.OverOwnChrome(ev.mousePosition))
                    {
                        CloseBrowse();
                        ev.Use();
                        return;
                    }
                    DrawBrowse(anchor);
                    return;
                }
                // No grid this frame - release its focus, so the window's own
                // focus logic (and the HUD) carries on as normal.
                ReleaseFocus();

                if (chatFocused)
                {
                    // A typed ':name' followed by a space gains its closing colon.
                    if (Event.current != null && Event.current.type == EventType.Repaint)
                        CompleteOnSpace();

                    DrawAutocomplete(anchor);
                }
            }
            catch (Exception ex)
            {
                Log.LogError(nameof(Draw) + " failed (non-fatal, picker hidden this frame). Reason: " + ex);
            }
        }

        static void DrawBrowse(Rect anchor)
        {
            IReadOnlyList<EmoteRenderer.Preview> previews = EmoteRenderer.Previews;
            // An empty preview list closes the grid, so no empty panel stays up holding focus.
            if (previews.Count == 0) { CloseBrowse(); return; }

            float w = Mathf.Clamp(anchor.width, GiltFrameTheme.S(340f), GiltFrameTheme.S(640f));
            float h = GiltFrameTheme.S(300f);
            Rect panel = ClampToScreen(new Rect(anchor.x, anchor.y - h - 8f, w, h));
            _panelRect = panel;   // kept clear by the emoji HUD window while this grid is open
            GiltFrameTheme.DrawPanelFill(panel);
            VelriRen.Skin.IxtalixTrim.DrawFrame(panel);

            Rect body = GiltFrameTheme.Body(panel);
            float closeSize = GiltFrameTheme.S(22f);
            GiltFrameTheme.DrawShadowed(new Rect(body.x, body.y, body.width - closeSize - 4f, closeSize),
                previews.Count + " EMOJI - CLICK TO CHAT ONE", GiltFrameTheme.Header);
            if (GUI.Button(new Rect(body.xMax - closeSize, body.y, closeSize, closeSize), "×", GiltFrameTheme.Button))
            {
                CloseBrowse();
                return;
            }

            float footer = GiltFrameTheme.S(20f);
            string status = _hoveredName == null
                ? "type  :name:  in chat by hand, or click"
                : ":" + _hoveredName + ":" + (_hoveredAnimated ? "   (animated)" : "");
            GiltFrameTheme.DrawShadowed(new Rect(body.x, body.yMax - footer, body.width, footer), status, GiltFrameTheme.Note);

            Rect area = new Rect(body.x, body.y + closeSize + 4f, body.width, body.height - closeSize - footer - 10f);
            GiltFrameTheme.DrawInset(area);
            DrawGrid(area, previews);
        }

        static void DrawGrid(Rect area, IReadOnlyList<EmoteRenderer.Preview> previews)
        {
            float cell = GiltFrameTheme.S(34f);
            float gap = 3f;
            float step = cell + gap;
            Rect viewport = new Rect(area.x + 4f, area.y + 4f, area.width - 8f, area.height - 8f);
            // The 14 pixels are left for the vertical scrollbar. At least one column is always
            // kept, so the row count never divides by zero.
            int columns = Mathf.Max(1, Mathf.FloorToInt((viewport.width - 14f) / step));
            // This is ceiling division. For example, 30 previews in 8 columns give 4 rows.
            int rows = (previews.Count + columns - 1) / columns;
            Rect content = new Rect(0f, 0f, viewport.width - 14f, rows * step);
            _scroll = GUI.BeginScrollView(viewport, _scroll, content);
            _hoveredName = null;

            // Only the rows that can be visible are drawn. For example, a scroll of 100 with a
            // step of 37 starts at row 2.
            int firstRow = Mathf.Max(0, Mathf.FloorToInt(_scroll.y / step));
            int lastRow = Mathf.Min(rows - 1, Mathf.CeilToInt((_scroll.y + viewport.height) / step));
            Vector2 mouse = Event.current.mousePosition;
            for (int row = firstRow; row <= lastRow; row++)
            {
                for (int col = 0; col < columns; col++)
                {
                    int index = row * columns + col;
                    // The last row may be partly filled, so columns past the final preview are
                    // skipped.
                    if (index >= previews.Count) break;
                    EmoteRenderer.Preview p = previews[index];
                    Rect box = new Rect(col * step, row * step, cell, cell);
                    bool hovered = box.Contains(mouse);
                    if (hovered)
                    {
                        _hoveredName = p.Name; _hoveredAnimated = p.Animated;
                        GiltFrameTheme.DrawFill(box, GiltFrameTheme.Metal(0.25f));
                    }
                    DrawPreview(box, p);
                    if (hovered && Event.current.type == EventType.MouseDown && Event.current.button == 0)
                    {
                        Insert(p.Name);
                        Event.current.Use();
                    }
                }
            }
            GUI.EndScrollView();
        }

        static void DrawPreview(Rect box, EmoteRenderer.Preview p)
        {
            // A preview without a texture leaves its cell blank but still clickable.
            if (p.Tex == null) return;
            float w = box.width, h = box.height;
            // This letterboxes the preview into the square cell. For example, a 2:1 emote in a
            // 34-pixel cell draws 34 by 17, centred vertically.
            if (p.WidthOverHeight > 1f) h = box.height / p.WidthOverHeight;
            else if (p.WidthOverHeight < 1f) w = box.width * p.WidthOverHeight;
            GUI.DrawTextureWithTexCoords(new Rect(box.x + (box.width - w) * 0.5f, box.y + (box.height - h) * 0.5f, w, h), p.Tex, p.Uv);
        }

        #endregion
        #region Autocomplete

        // Word-start matches sort ahead of interior ones so typing :th lists
        // :thumbsup: before :with:.
        static readonly List<EmoteRenderer.Preview> _matches = new List<EmoteRenderer.Preview>();

        static void DrawAutocomplete(Rect anchor)
        {
            string fragment = CurrentFragment();     // text between the last ':' and the end
            if (fragment == null) return;

            _matches.Clear();
            IReadOnlyList<EmoteRenderer.Preview> previews = EmoteRenderer.Previews;
            // Pass 0 takes prefix matches and pass 1 takes interior matches, and both stop at
            // MaxSuggestions. The Contains check keeps a name from being listed twice.
            for (int pass = 0; pass < 2 && _matches.Count < MaxSuggestions; pass++)
                for (int i = 0; i < previews.Count && _matches.Count < MaxSuggestions; i++)
                {
                    EmoteRenderer.Preview p = previews[i];
                    bool wordStart = pass == 0
                        ? p.Name.StartsWith(fragment, StringComparison.OrdinalIgnoreCase)
                        : p.Name.IndexOf(fragment, StringComparison.OrdinalIgnoreCase) > 0;
                    if (wordStart && !_matches.Contains(p)) _matches.Add(p);
                }
            if (_matches.Count == 0) return;

            float size = GiltFrameTheme.S(30f);
            float gap = 3f;
            float width = Mathf.Min(anchor.width, _matches.Count * (size + gap) + 10f);
            float height = size + GiltFrameTheme.S(24f);
            // The strip never gets narrower than S(160), so the status text still fits when there
            // are only one or two matches.
            Rect panel = ClampToScreen(new Rect(anchor.x, anchor.y - height - 6f, Mathf.Max(width, GiltFrameTheme.S(160f)), height));
            _panelRect = panel;   // kept clear by the emoji HUD window while this strip is open

            GiltFrameTheme.DrawPanelFill(panel);
            GiltFrameTheme.DrawOutline(panel, GiltFrameTheme.Gold, 1f);

            _hoveredName = null;
            Vector2 mouse = Event.current.mousePosition;
            float x = panel.x + 5f;
            foreach (EmoteRenderer.Preview p in _matches)
            {
                Rect box = new Rect(x, panel.y + 4f, size, size);
                bool hovered = box.Contains(mouse);
                if (hovered) { _hoveredName = p.Name; GiltFrameTheme.DrawFill(box, GiltFrameTheme.Metal(0.25f)); }
                DrawPreview(box, p);
                if (hovered && Event.current.type == EventType.MouseDown && Event.current.button == 0)
                {
                    Insert(p.Name);
                    Event.current.Use();
                }
                x += size + gap;
            }

            string status = _hoveredName != null ? ":" + _hoveredName + ":" : ":" + fragment + "...";
            GiltFrameTheme.DrawShadowed(new Rect(panel.x + 5f, panel.yMax - GiltFrameTheme.S(20f), panel.width - 10f, GiltFrameTheme.S(18f)),
                status, GiltFrameTheme.Note);
        }

        /// <summary>
        /// The word being completed: the text after the message's last ':', but only while
        /// it is a valid shortcode name (letters, digits, underscore, "+" or "-") - so plain
        /// words never trigger the strip.
        /// </summary>
        static string CurrentFragment()
        {
            Chat chat = Chat.instance;
            if (chat == null || chat.m_input == null) return null;
            string text = chat.m_input.text;
            if (string.IsNullOrEmpty(text)) return null;

            // Only the text after the last colon counts, so a completed ":fire:" leaves an empty
            // fragment that IsName rejects.
            int colon = text.LastIndexOf(':');
            if (colon < 0) return null;                      // no emote being typed
            string fragment = text.Substring(colon + 1);
            if (!EmoteNames.IsName(fragment, 1)) return null;   // not a valid shortcode body
            return fragment;
        }

        #endregion
        #region Close-typed

        static readonly Regex OpenTokenRegex = EmoteNames.Open;

        static bool CompletionOn => ConfigManager.chatCompleteEmoji == null || ConfigManager.chatCompleteEmoji.Value;

        /// <summary>
        /// Close-typed emotes: every open <c>:name</c> in the text that matches an emote this
        /// player can render at that moment gains its trailing colon - <c>:fire</c> becomes
        /// <c>:fire:</c>. Does nothing while the player has emoji completion turned off.
        /// </summary>
        public static string CloseTypedShortcodes(string text)
        {
            if (!CompletionOn) return text;                 // player's choice
            if (string.IsNullOrEmpty(text) || text.IndexOf(':') < 0) return text;
            // With no emotes rendered yet, text is left as it is, so nothing gets closed against
            // an empty set.
            if (EmoteRenderer.Count == 0) return text;      // nothing renderable yet - leave the text alone
            bool changed = false;
            string result = OpenTokenRegex.Replace(text, m =>
            {
                if (!EmoteRenderer.IsReady(m.Groups[1].Value)) return m.Value;
                changed = true;
                return m.Value + ":";
            });
            // When nothing changed, the original string instance is returned, so callers can
            // compare by reference.
            return changed ? result : text;
        }

        // The message field text last looked at, so an unchanged field is not re-checked.
        static string _lastSeenInput;

        /// <summary>
        /// When the message ends in <c>:name</c> followed by a single space and the name is a
        /// renderable emote, the closing colon is inserted before the space and the caret
        /// moves to the end.
        /// </summary>
        static void CompleteOnSpace()
        {
            if (!CompletionOn) return;
            Chat chat = Chat.instance;
            if (chat == null || chat.m_input == null) return;
            string text = chat.m_input.text;
            // A reference comparison is enough here: an unchanged field hands back the same
            // string, and the assignment below records the string that was written.
            if (ReferenceEquals(text, _lastSeenInput)) return;
            _lastSeenInput = text;
            // The length of at least 4 covers ":ab " as the shortest shape, since a name needs 2
            // characters, a colon and a space.
            if (string.IsNullOrEmpty(text) || text.Length < 4 || text[text.Length - 1] != ' ') return;
            // A double space is taken as the player having deliberately left the name open.
            if (text[text.Length - 2] == ' ') return;
            // The search starts before the trailing space. The name then runs from just after that
            // colon up to the space.
            int colon = text.LastIndexOf(':', text.Length - 2);
            if (colon < 0) return;
            string name = text.Substring(colon + 1, text.Length - 2 - colon);
            // A name that is already closed contains ':' and fails IsName, so ":fire: " is never
            // given a second colon.
            if (!EmoteNames.IsName(name, 2) || !EmoteRenderer.IsReady(name)) return;
            try
            {
                string closed = text.Substring(0, text.Length - 1) + ": ";
                chat.m_input.text = closed;
                // Recording the rewritten text stops the next frame from treating it as a new
                // edit.
                _lastSeenInput = closed;
                TMP_InputField field = chat.m_input;
                if (field != null)
                {
                    field.caretPosition = closed.Length;
                    field.stringPosition = closed.Length;
                }
            }
            catch (Exception ex) { Log.LogError("closing a typed emoji failed (non-fatal). Reason: " + ex); }
        }

        #endregion
        #region Inserting

        static void Insert(string name)
        {
            try
            {
                Chat chat = Chat.instance;
                if (chat == null || chat.m_input == null) return;
                string text = chat.m_input.text ?? "";

                // A ':fragment' being typed after the last colon is replaced; otherwise
                // the emote is appended. Either way it closes on the spot and is followed
                // by a space. The rest of the message is untouched.
                int colon = text.LastIndexOf(':');
                // Only a live fragment after the last colon is replaced. Text ending in a
                // completed emote or a plain colon gets the new emote appended instead.
                string prefix = colon >= 0 && CurrentFragment() != null ? text.Substring(0, colon) : text;
                string result = prefix + ":" + name + ": ";
                chat.m_input.text = result;   // the ': ' leaves the caret after emote space
                TMP_InputField field = chat.m_input;
                if (field != null)
                {
                    // Focus is re-activated because clicking the picker takes focus away from the
                    // input field.
                    field.ActivateInputField();
                    field.caretPosition = result.Length;
                    field.stringPosition = result.Length;
                }
            }
            catch (Exception ex)
            {
                Log.LogError("inserting an emoji failed (non-fatal). Reason: " + ex);
            }
        }

        #endregion

        static Rect ClampToScreen(Rect r)
        {
            // The Max(0, ...) keeps the clamp range valid when the rect is wider or taller than
            // the screen, and pins it at 0.
            r.x = Mathf.Clamp(r.x, 0f, Mathf.Max(0f, Screen.width - r.width));
            r.y = Mathf.Clamp(r.y, 0f, Mathf.Max(0f, Screen.height - r.height));
            return r;
        }
    }
}
