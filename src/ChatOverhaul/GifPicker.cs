/*
 * Drives the chat-side GIF picker. Tick watches the game's chat input each frame: it opens the
 * panel when the focused line begins with the command, closes it when the line stops doing so, and
 * debounces the text after the command into GifSearch requests. Draw renders the panel above an
 * anchor rect, handles Escape and outside clicks, and passes a clicked tile to SendResult, which
 * shares it through GifShareRpc and then clears the input and closes. OnEnter handles a submitted
 * line: it sends the first result only when ready results match the query, and otherwise queues
 * the line for Tick to put back. Watchdog must also run every frame; it closes a panel that Draw
 * has stopped drawing and holds or releases cursor and input focus, all through static state
 * shared by these paths.
 */
using BepInEx.Logging;
using VelriRen.Configuration;
using UnityEngine;

namespace VelriRen.ChatOverhaul
{
    /// <summary>
    /// KLIPY GIF search.  Typing "/gif" in the chat box opens a search panel
    /// above it; whatever follows the command is searched once the typing
    /// settles, and either clicking a GIF or pressing Enter (once the search
    /// for what was typed has come back) sends it.
    /// </summary>
    internal static class GifPicker
    {
        /// <summary>
        /// Id under which this panel registers with SharedUI.UIFocus; HoldFocus and ReleaseFocus
        /// set and clear both the cursor and the input-blocking requests under this same id.
        /// </summary>
        public const string WindowId = "VikingOS_GifPicker";

        private const string Command = "/gif";

        // How long the search box must sit still before we spend a request on it.
        private const float DebounceSeconds = 0.55f;

        private static readonly ManualLogSource Log = BepInEx.Logging.Logger.CreateLogSource("VikingOS.GifPicker");

        private static bool _open;
        /// <summary>
        /// Frame on which Draw last ran, or on which the panel opened; Watchdog compares
        /// Time.frameCount against it to close a panel that is no longer drawn.
        /// </summary>
        private static int _lastDrawnFrame = -1;
        // What the chat box held when the panel was dismissed - while the box
        // still holds exactly that line, the panel stays shut.
        private static string _dismissedText;

        // What has been typed, and when it last changed - the search only runs
        // once what has been typed also sits still.
        private static string _typed = string.Empty;
        private static float _typedAt;
        // The query the last search was started for.
        private static string _asked;
        // The '/gif ...' line to put back into the chat box on the next Tick
        // after Enter, when the line was not sent.
        private static string _restoreText;

        private static Vector2 _scroll;
        private static GifResult _hovered;
        /// <summary>
        /// When _hovered last changed, in unscaled time; the animated preview appears once
        /// HoverSeconds have passed since then.
        /// </summary>
        private static float _hoverSince;
        private const float HoverSeconds = 0.30f;
        // A line printed in the panel's footer for a short while.
        private static string _notice;
        private static float _noticeUntil;
        private const float NoticeSeconds = 3f;

        /// <summary>
        /// Rect the panel was drawn into on the latest frame; Draw tests outside clicks against it,
        /// and it is emptied on close so PanelRect reports nothing.
        /// </summary>
        private static Rect _panelRect;

        public static bool IsOpen => _open;
        public static Rect PanelRect => _open ? _panelRect : new Rect();

        // ---------------------------------------------------------------
        // Opening / closing
        // ---------------------------------------------------------------

        public static void Toggle()
        {
            // An open panel is dismissed, so its line is remembered and Tick will not reopen it
            // straight away; a closed one is opened with the command prefilled.
            if (_open)
            {
                Dismiss();
                return;
            }

            if (!GifSearch.AllowedByServer)
            {
                Say("This server has turned GIF sharing off.");
                return;
            }

            // The prefill comes first because Open reads the chat box: "/gif " leaves an empty
            // rest, so the first search is for trending GIFs.
            ChatOverhaulWindow.PrefillChatInput(Command + " ");
            Open();
        }

        private static void Open()
        {
            if (!GifSearch.AllowedByServer) return;
            _open = true;
            // Stamped here so Watchdog does not close the panel before Draw has had a frame to
            // run.
            _lastDrawnFrame = Time.frameCount;
            // A null _asked marks the first search as pending, and RunSearchWhenSettled asks at
            // once on the next Tick.
            _asked = null;
            _dismissedText = null;
            _scroll = Vector2.zero;
            _hovered = null;

            // Whatever was already typed after '/gif' is the first search - so
            // opening shows results straight away instead of waiting for a
            // keystroke.
            _typed = TypedQuery();
            // Backdating by the full debounce makes the typed query count as settled immediately,
            // as well as being the first search.
            _typedAt = Time.unscaledTime - DebounceSeconds;
        }

        /// <summary>
        /// Close leaves _dismissedText alone, so a panel closed from Tick can reopen as soon as a
        /// '/gif' line is typed again, while one closed through Dismiss stays shut for that exact
        /// line.
        /// </summary>
        public static void Close()
        {
            _open = false;
            _panelRect = new Rect();
            _hovered = null;
            _asked = null;
            ReleaseFocus();
            // Resetting the search bumps its request id, so an answer still in flight is dropped
            // instead of refilling a closed panel.
            GifSearch.Reset();
        }

        private static void Dismiss()
        {
            // Remember the exact line, so typing it does not reopen the panel
            // until the player types something new.
            _dismissedText = ChatText();
            Close();
        }

        // ---------------------------------------------------------------
        // Focus / reload cleanup
        // ---------------------------------------------------------------

        private static void ReleaseFocus()
        {
            SharedUI.UIFocus.SetWantsCursor(WindowId, false);
            SharedUI.UIFocus.SetBlocksGameInput(WindowId, false);
        }

        /// <summary>
        /// Called on every Draw and by Watchdog while open, so the cursor and input blocking are
        /// reasserted each frame rather than set once.
        /// </summary>
        private static void HoldFocus()
        {
            SharedUI.UIFocus.SetWantsCursor(WindowId, true);
            SharedUI.UIFocus.SetBlocksGameInput(WindowId, true);
        }

        /// <summary>
        /// Meant to run every frame outside the GUI pass. While closed it keeps releasing focus.
        /// While open it closes the panel once Draw has missed more than two frames, for example
        /// last drawn on frame 100 and now frame 103 (3 &gt; 2), but not on frame 102.
        /// </summary>
        public static void Watchdog()
        {
            if (!_open)
            {
                ReleaseFocus();
                return;
            }

            if (Time.frameCount - _lastDrawnFrame > 2)
            {
                Close();
                return;
            }

            HoldFocus();
        }

        // ---------------------------------------------------------------
        // Per-frame logic
        // ---------------------------------------------------------------

        public static void Tick()
        {
            try
            {
                Chat chat = Chat.instance;
                if (chat == null || chat.m_input == null) return;

                // The pending line is put back first, so the rest of this tick reads the restored
                // text.
                if (_restoreText != null) Restore(chat);

                bool focused = chat.m_input.isFocused;
                string text = chat.m_input.text ?? string.Empty;
                bool gifLine = IsGifLine(text, out string rest);

                // A dismissed line keeps the panel shut only until the player edits it in the
                // focused box; any other text clears the memory and allows reopening.
                if (_dismissedText != null && focused && text != _dismissedText) _dismissedText = null;

                // Typing /gif into the focused chat box opens the panel.
                if (!_open && focused && gifLine && _dismissedText == null && GifSearch.AllowedByServer) Open();

                if (!_open) return;

                // Once the line is no longer a '/gif' line, the panel closes.
                if (focused && !gifLine)
                {
                    Close();
                    return;
                }

                // Only a focused box updates _typed. While focus is elsewhere, such as on the
                // panel itself, the last query is kept and the panel stays open.
                if (focused)
                {
                    // The cleaned query is compared, so edits that CleanQuery removes do not
                    // restart the debounce; a real change restarts the timer from now.
                    string query = GifKlipy.CleanQuery(rest);
                    if (query != _typed)
                    {
                        _typed = query;
                        _typedAt = Time.unscaledTime;
                    }
                }

                RunSearchWhenSettled();
            }
            catch (System.Exception exception)
            {
                // Any exception closes the panel instead of repeating every frame, and the error
                // is logged.
                Log.LogError($"{nameof(Tick)} failed (non-fatal, GIF panel closed). Reason: {exception}");
                Close();
            }
        }

        /// <summary>
        /// Without a usable key nothing is asked, and DrawPanel shows the setup text instead. The
        /// first search fires immediately, even for an empty query (trending). After that a query
        /// fires once it differs from the last one asked and has been unchanged for
        /// DebounceSeconds: typed "cat" at 10.0 s asks at 10.55 s, and then _asked equals _typed so
        /// no repeat follows.
        /// </summary>
        private static void RunSearchWhenSettled()
        {
            if (!GifSearch.Configured) return;

            bool firstSearch = _asked == null;
            bool settled = _typed != _asked && Time.unscaledTime - _typedAt >= DebounceSeconds;
            if (firstSearch || settled) Ask(_typed);
        }

        private static void Ask(string query)
        {
            // Recorded before Begin so RunSearchWhenSettled does not ask for the same query again;
            // scroll and hover reset because the grid is about to be replaced.
            _asked = query;
            _scroll = Vector2.zero;
            _hovered = null;
            GifSearch.Begin(query);
        }

        /// <summary>
        /// Runs on the Tick after OnEnter set _restoreText. The line goes back with the caret at
        /// its end and the input refocused, so typing can continue.
        /// </summary>
        private static void Restore(Chat chat)
        {
            string text = _restoreText;
            _restoreText = null;
            chat.m_input.text = text;
            chat.m_input.caretPosition = text.Length;
            ChatWindowFix.RefocusInput();
        }

        // ---------------------------------------------------------------
        // Enter, clicks
        // ---------------------------------------------------------------

        /// <summary>
        /// Called when '/gif ...' is entered.  Always returns true: the
        /// command is handled here and never goes further.
        /// </summary>
        public static bool OnEnter(string rest)
        {
            try
            {
                // Rebuilt from the command and the raw rest, so the restored box keeps what was
                // typed rather than the cleaned query; the command part is always lower case here.
                string line = Command + " " + (rest ?? string.Empty);
                string query = GifKlipy.CleanQuery(rest);

                if (!GifSearch.AllowedByServer)
                {
                    Say("This server has turned GIF sharing off.");
                    return true;
                }

                // Enter on a closed panel, for example after Escape, opens it; Open then reads the
                // current chat text as its first query.
                if (!_open) Open();

                // Enter sends the first GIF - but only once the search for
                // what was typed has actually come back.
                if (GifSearch.Configured
                    && query.Length > 0
                    && GifSearch.State == GifSearch.Phase.Ready
                    && GifSearch.ResultsQuery == query
                    && GifSearch.Results.Count > 0)
                {
                    // Runs only when the ready results came back for exactly this query: Enter on
                    // "cat" while results for "ca" are shown falls through and asks instead. An
                    // empty query never sends on Enter. On success SendResult clears the box
                    // itself; on failure the line is queued to come back.
                    if (!SendResult(GifSearch.Results[0])) _restoreText = line;
                    return true;
                }

                // A query that has not been asked yet is asked now instead of
                // waiting out the debounce.
                if (GifSearch.Configured && query.Length > 0 && _asked != query) Ask(query);

                // The box goes back to what the player actually wrote.
                _restoreText = line;
            }
            catch (System.Exception exception)
            {
                Log.LogError($"{nameof(OnEnter)} failed (non-fatal). Reason: {exception}");
            }

            // Reached on success, fallthrough and exception alike, so the caller always treats the
            // command as consumed.
            return true;
        }

        /// <summary>
        /// Returns true once the share went out. The receipt to KLIPY uses ResultsQuery, the query
        /// the shown results came from, not what is typed now. Success clears the chat input and
        /// closes the panel; failure leaves the panel open with the error in its footer.
        /// </summary>
        private static bool SendResult(GifResult result)
        {
            // A missing config entry counts as off, so shares go out as normal speech.
            bool shout = ConfigManager.alwaysShout != null && ConfigManager.alwaysShout.Value;

            if (!GifShareRpc.Send(result, shout ? Talker.Type.Shout : Talker.Type.Normal, out string error))
            {
                // A refused share is surfaced in the open panel rather than
                // silently lost.
                Notice(error);
                return false;
            }

            GifSearch.NotifyShared(result, GifSearch.ResultsQuery);
            ClearChatInput();
            Close();
            return true;
        }

        /// <summary>
        /// The finished '/gif ...' line must not linger in the box it was
        /// typed into.
        /// </summary>
        private static void ClearChatInput()
        {
            Chat chat = Chat.instance;
            if (chat == null || chat.m_input == null) return;

            chat.m_input.text = string.Empty;
            chat.m_hideTimer = 0f;
            // Drops any pending restore, so the line just sent is not put back on the next Tick.
            _restoreText = null;
        }

        /// <summary>
        /// The footer shows this text for NoticeSeconds, ahead of every other footer message.
        /// </summary>
        private static void Notice(string text)
        {
            _notice = text;
            _noticeUntil = Time.unscaledTime + NoticeSeconds;
        }

        /// <summary>
        /// Writes into the chat log rather than the panel, because it is used when the panel is not
        /// allowed to open.
        /// </summary>
        private static void Say(string text)
        {
            Chat chat = Chat.instance;
            if (chat == null) return;
            chat.AddString(text);
            chat.m_hideTimer = 0f;
        }

        /// <summary>
        /// Empty when the chat or its input does not exist, so callers never see null.
        /// </summary>
        private static string ChatText()
        {
            Chat chat = Chat.instance;
            return (chat != null && chat.m_input != null) ? (chat.m_input.text ?? string.Empty) : string.Empty;
        }

        private static string TypedQuery()
        {
            if (!IsGifLine(ChatText(), out string rest)) return string.Empty;
            return GifKlipy.CleanQuery(rest);
        }

        /// <summary>
        /// True for a line that is "/gif" or starts with "/gif ". Case-blind.
        /// </summary>
        public static bool IsGifLine(string text, out string rest)
        {
            rest = string.Empty;
            if (text == null || text.Length < Command.Length) return false;
            if (string.Compare(text, 0, Command, 0, Command.Length, System.StringComparison.OrdinalIgnoreCase) != 0) return false;
            if (text.Length > Command.Length && text[Command.Length] != ' ') return false;

            rest = text.Length > Command.Length + 1 ? text.Substring(Command.Length + 1) : string.Empty;
            return true;
        }

        // ---------------------------------------------------------------
        // The panel
        // ---------------------------------------------------------------

        public static void Draw(Rect anchor)
        {
            // A closed panel clears its rect, so outside-click and PanelRect tests find nothing.
            if (!_open)
            {
                _panelRect = new Rect();
                return;
            }

            try
            {
                // The outside-click test uses the rect from the previous frame, because this
                // frame's rect is only computed later in DrawPanel.
                Rect visualPanelRect = _panelRect;
                HoldFocus();
                // Proves to Watchdog that the panel was drawn this frame.
                _lastDrawnFrame = Time.frameCount;
                Event e = Event.current;

                // Escape dismisses the panel and consumes the key event, so nothing else reacts to
                // it this frame.
                if (e != null && e.type == EventType.KeyDown && e.keyCode == KeyCode.Escape)
                {
                    Dismiss();
                    e.Use();
                    return;
                }

                // Only a left click that misses the panel, the chat window's own chrome and the
                // chat box dismisses, so the player can click back into the box and keep typing.
                if (e != null
                    && e.type == EventType.MouseDown
                    && e.button == 0
                    && !visualPanelRect.Contains(e.mousePosition)
                    && !ChatOverhaulWindow.OverOwnChrome(e.mousePosition)
                    && !OverChatBox(e.mousePosition))
                {
                    Dismiss();
                    e.Use();
                    return;
                }

                DrawPanel(anchor);
            }
            catch (System.Exception exception)
            {
                Log.LogError($"{nameof(Draw)} failed (non-fatal, GIF panel closed). Reason: {exception}");
                Close();
            }
        }

        // Clicks on the chat itself must not close the panel as "click elsewhere".
        private static bool OverChatBox(Vector2 mouse)
        {
            return ChatWindowFix.TryGetChatGuiRect(out Rect chat) && chat.Contains(mouse);
        }

        /// <summary>
        /// The width follows the anchor but is clamped to scaled 420–760, and the height is scaled
        /// 390 plus the search row. The panel sits 8 px above the anchor; if that would cross the
        /// top edge it goes 8 px below instead. For example, anchor y 100 and height 420 give y
        /// -328, so it moves below. The result is then clamped to the screen.
        /// </summary>
        private static void DrawPanel(Rect anchor)
        {
            float titleH = SharedUI.GiltFrameTheme.S(22f);
            float searchH = SharedUI.GiltFrameTheme.S(26f);
            float width = Mathf.Clamp(anchor.width, SharedUI.GiltFrameTheme.S(420f), SharedUI.GiltFrameTheme.S(760f));
            float height = SharedUI.GiltFrameTheme.S(390f) + searchH + 4f;
            float y = anchor.y - height - 8f;
            if (y < 0f) y = anchor.yMax + 8f;

            Rect panelRect = new Rect(
                Mathf.Clamp(anchor.x, 0f, Mathf.Max(0f, Screen.width - width)),
                Mathf.Clamp(y, 0f, Mathf.Max(0f, Screen.height - height)),
                width, height);
            // Kept for the next frame's outside-click test and for PanelRect.
            _panelRect = panelRect;

            SharedUI.GiltFrameTheme.DrawPanelFill(panelRect);
            VelriRen.Skin.IxtalixTrim.DrawFrame(panelRect);

            Rect body = SharedUI.GiltFrameTheme.Body(panelRect);
            SharedUI.GiltFrameTheme.DrawShadowed(new Rect(body.x, body.y, body.width - titleH - 4f, titleH), Title(), SharedUI.GiltFrameTheme.Header);
            // The close button dismisses and returns at once, so no grid is drawn and no send
            // happens on the frame it closes.
            if (GUI.Button(new Rect(body.xMax - titleH, body.y, titleH, titleH), "×", SharedUI.GiltFrameTheme.Button))
            {
                Dismiss();
                return;
            }

            // Footer (status line + powered-by), then the search box, then the
            // grid fills what is left.
            float footerH = SharedUI.GiltFrameTheme.S(20f);
            // The footer is laid out from the bottom first; the grid gets whatever height remains
            // between the search row and the footer, less a 6 px gap.
            DrawFooter(new Rect(body.x, body.yMax - footerH, body.width, footerH));

            float ty = body.y + titleH + 4f;
            DrawSearchField(new Rect(body.x, ty, body.width, searchH));
            ty += searchH + 4f;
            Rect grid = new Rect(body.x, ty, body.width, body.yMax - footerH - 6f - ty);
            SharedUI.GiltFrameTheme.DrawInset(grid);

            // Without a usable key, the grid area shows setup instructions instead of results.
            if (!GifSearch.Configured)
            {
                DrawSetup(grid);
                return;
            }

            GifResult picked = DrawGrid(grid);

            // Animated preview next to the pointer once a result has been
            // hovered for a moment.
            if (_hovered != null && Time.unscaledTime - _hoverSince >= HoverSeconds)
            {
                MediaPopup.DrawNearPointer(GifMedia.Request(_hovered.PreviewUrl, animation: true), 280f);
            }

            // The send happens after the whole panel is drawn; a successful send closes the panel
            // for the next frame.
            if (picked != null) SendResult(picked);
        }

        /// <summary>
        /// Reflects GifSearch's phase. A ready state with an empty ResultsQuery means the trending
        /// page was loaded.
        /// </summary>
        private static string Title()
        {
            if (!GifSearch.Configured) return "GIF SEARCH";
            switch (GifSearch.State)
            {
                case GifSearch.Phase.Loading:
                    return "GIF SEARCH - searching...";
                case GifSearch.Phase.Ready:
                    return string.IsNullOrEmpty(GifSearch.ResultsQuery) ? "TRENDING GIFS" : $"GIFS FOR \"{GifSearch.ResultsQuery.ToUpperInvariant()}\"";
                default:
                    return "GIF SEARCH";
            }
        }

        private static GUIStyle _placeholder;
        /// <summary>
        /// The theme style this cached copy was built from; when the theme hands out a different
        /// Field object, the reference check fails and the copy is rebuilt.
        /// </summary>
        private static GUIStyle _placeholderSource;

        private static GUIStyle Placeholder()
        {
            if (_placeholder != null && _placeholderSource == SharedUI.GiltFrameTheme.Field) return _placeholder;
            _placeholderSource = SharedUI.GiltFrameTheme.Field;
            _placeholder = new GUIStyle(SharedUI.GiltFrameTheme.Field) { fontStyle = FontStyle.Italic };
            _placeholder.normal.textColor = SharedUI.GiltFrameTheme.Muted;
            return _placeholder;
        }

        private static void DrawSearchField(Rect r)
        {
            // The search row is a label, not an input: text is typed in the chat box, and this row
            // only shows the cleaned query, or a muted italic hint when it is empty.
            if (string.IsNullOrEmpty(_typed))
            {
                GUI.Label(r, "Search KLIPY", Placeholder());
                return;
            }

            GUI.Label(r, _typed, SharedUI.GiltFrameTheme.Field);
        }

        private static GUIStyle _noteRight;
        private static GUIStyle _noteRightSource;

        private static GUIStyle NoteRight()
        {
            if (_noteRight != null && _noteRightSource == SharedUI.GiltFrameTheme.Note) return _noteRight;
            _noteRightSource = SharedUI.GiltFrameTheme.Note;
            _noteRight = new GUIStyle(SharedUI.GiltFrameTheme.Note) { alignment = TextAnchor.MiddleRight };
            return _noteRight;
        }

        /// <summary>
        /// Picks one message in priority order: a live notice, then the hovered GIF's title, then
        /// the search error, loading, an empty ready result, and finally the usage hint. A fixed
        /// scaled 120 px on the right holds the attribution.
        /// </summary>
        private static void DrawFooter(Rect r)
        {
            string message;
            if (_notice != null && Time.unscaledTime < _noticeUntil) message = _notice;
            else if (_hovered != null) message = _hovered.Title;
            else if (GifSearch.State == GifSearch.Phase.Error) message = GifSearch.Error;
            else if (GifSearch.State == GifSearch.Phase.Loading) message = "searching...";
            else if (GifSearch.State == GifSearch.Phase.Ready && GifSearch.Results.Count == 0) message = "No GIFs found - try other words.";
            else message = "type after /gif to search  -  click a GIF to send it";

            float poweredWidth = SharedUI.GiltFrameTheme.S(120f);
            SharedUI.GiltFrameTheme.DrawShadowed(new Rect(r.x, r.y, r.width - poweredWidth, r.height), message, SharedUI.GiltFrameTheme.Note);
            SharedUI.GiltFrameTheme.DrawShadowed(new Rect(r.xMax - poweredWidth, r.y, poweredWidth, r.height), "Powered by KLIPY", NoteRight());
        }

        private static GUIStyle _wrap;
        private static GUIStyle _wrapSource;

        private static GUIStyle Wrapped()
        {
            if (_wrap != null && _wrapSource == SharedUI.GiltFrameTheme.Value) return _wrap;
            _wrapSource = SharedUI.GiltFrameTheme.Value;
            _wrap = new GUIStyle(SharedUI.GiltFrameTheme.Value) { wordWrap = true, alignment = TextAnchor.UpperLeft, clipping = TextClipping.Overflow };
            return _wrap;
        }

        /// <summary>
        /// Shown in place of the grid when no key is usable. Its button opens the KLIPY sign-up
        /// site through Application.OpenURL.
        /// </summary>
        private static void DrawSetup(Rect area)
        {
            Rect r = new Rect(area.x + 12f, area.y + 10f, area.width - 24f, area.height - 20f);
            const string text =
                "GIF search needs a free KLIPY API key.\n\n" +
                "1.  Sign up at partner.klipy.com and create an app (Partner Panel > API Keys).\n" +
                "2.  Paste the key into  Configuration Manager > VikingOS > 5 - Chat > GIF Search API Key.\n\n" +
                "The key stays on your machine and is only used to search KLIPY. Other players see the GIFs you send without needing a key of their own.";
            GUI.Label(r, text, Wrapped());

            float buttonH = SharedUI.GiltFrameTheme.S(28f);
            if (GUI.Button(new Rect(r.x, r.yMax - buttonH, SharedUI.GiltFrameTheme.S(240f), buttonH), "Open partner.klipy.com", SharedUI.GiltFrameTheme.Button))
            {
                Application.OpenURL("https://partner.klipy.com");
            }
        }

        /// <summary>
        /// Draws the result tiles, plus a "More" tile while another page exists.
        /// Returns the result clicked this frame, if any.
        /// </summary>
        private static GifResult DrawGrid(Rect area)
        {
            // Columns are counted from the viewport width less 14 px kept for the scrollbar, with
            // a minimum of one. At scale 1 a 500 px viewport gives (500 - 14) / 100 = 4 columns.
            // Nine results plus a More tile make 10 cells, which is 3 rows.
            System.Collections.Generic.List<GifResult> results = GifSearch.Results;

            float tile = SharedUI.GiltFrameTheme.S(96f);
            float gap = 4f;
            float pitch = tile + gap;

            Rect viewport = new Rect(area.x + 4f, area.y + 4f, area.width - 8f, area.height - 8f);
            int columns = Mathf.Max(1, Mathf.FloorToInt((viewport.width - 14f) / pitch));

            // One spare tile on the end while more results exist to fetch.
            int count = results.Count + (GifSearch.HasNext ? 1 : 0);
            int rows = Mathf.Max(1, (count + columns - 1) / columns);

            Vector2 mouse = Event.current.mousePosition;
            // Read before BeginScrollView, in panel coordinates, to tell whether the pointer is
            // over the viewport at all.
            bool hasMouse = viewport.Contains(mouse);

            Rect content = new Rect(0f, 0f, viewport.width - 14f, rows * pitch);
            _scroll = GUI.BeginScrollView(viewport, _scroll, content);
            // Read again inside the scroll view, where positions are relative to the scrolled
            // content, to match the cell rects.
            mouse = Event.current.mousePosition;

            // Only visible rows are drawn. With scroll 250, pitch 100 and viewport 300, rows 2 to
            // ceil(5.5) = 6 are drawn, clamped to the last row.
            int firstRow = Mathf.Max(0, Mathf.FloorToInt(_scroll.y / pitch));
            int lastRow = Mathf.Min(rows - 1, Mathf.CeilToInt((_scroll.y + viewport.height) / pitch));

            GifResult hoveredNow = null;
            GifResult clicked = null;
            bool asksForMore = false;

            // Draw only the cells on screen.
            for (int row = firstRow; row <= lastRow; row++)
            {
                for (int column = 0; column < columns; column++)
                {
                    int index = row * columns + column;
                    if (index >= count) break;

                    Rect cell = new Rect(column * pitch, row * pitch, tile, tile);
                    bool hovering = hasMouse && cell.Contains(mouse);
                    // Both hover and click also require the pointer inside the viewport, so cells
                    // scrolled out of view cannot be clicked.
                    bool clickable = hovering && Event.current.type == EventType.MouseDown && Event.current.button == 0;

                    SharedUI.GiltFrameTheme.DrawFill(cell, new Color(0f, 0f, 0f, 0.35f));

                    // The last cell asks for another page when clicked.
                    if (index >= results.Count)
                    {
                        if (hovering) SharedUI.GiltFrameTheme.DrawFill(cell, SharedUI.GiltFrameTheme.Metal(0.25f));
                        GUI.Label(cell, GifSearch.State == GifSearch.Phase.Loading ? "..." : "More", CenterLabel());

                        if (clickable)
                        {
                            // Handled after EndScrollView, so the page request does not change
                            // Results while this loop is still reading them.
                            asksForMore = true;
                            Event.current.Use();
                        }
                        continue;
                    }

                    GifResult item = results[index];

                    // Loads lazily, and only while the cell is on screen.
                    GifAsset asset = GifMedia.Request(item.ThumbUrl, animation: false);
                    if (asset.State == GifAssetState.Ready && asset.Current != null)
                    {
                        GUI.DrawTexture(Fit(cell, asset.Width, asset.Height), asset.Current, ScaleMode.StretchToFill, alphaBlend: true);
                    }

                    if (hovering)
                    {
                        hoveredNow = item;
                        SharedUI.GiltFrameTheme.DrawFill(cell, SharedUI.GiltFrameTheme.Metal(0.20f));
                        SharedUI.GiltFrameTheme.DrawOutline(cell, SharedUI.GiltFrameTheme.Gold, 1f);
                    }

                    if (clickable)
                    {
                        clicked = item;
                        // The click is consumed, so other controls do not also react to it.
                        Event.current.Use();
                    }
                }
            }

            GUI.EndScrollView();

            // When the hover moves to another tile, the timer restarts and the animated preview is
            // requested at once, ahead of the HoverSeconds delay before it is shown.
            if (!ReferenceEquals(hoveredNow, _hovered))
            {
                _hovered = hoveredNow;
                _hoverSince = Time.unscaledTime;
                if (hoveredNow != null) GifMedia.Request(hoveredNow.PreviewUrl, animation: true);
            }

            // GifSearch.More ignores the click while a page is loading or when no next page
            // exists.
            if (asksForMore) GifSearch.More();

            return clicked;
        }

        private static GUIStyle _center;
        private static GUIStyle _centerSource;

        private static GUIStyle CenterLabel()
        {
            if (_center != null && _centerSource == SharedUI.GiltFrameTheme.Note) return _center;
            _centerSource = SharedUI.GiltFrameTheme.Note;
            _center = new GUIStyle(SharedUI.GiltFrameTheme.Note) { alignment = TextAnchor.MiddleCenter };
            return _center;
        }

        /// <summary>
        /// Fits a box of the texture's own shape inside the tile, so a wide GIF
        /// shrinks to its width rather than being squashed square.
        /// </summary>
        private static Rect Fit(Rect box, int w, int h)
        {
            if (w <= 0 || h <= 0) return box;
            float aspect = (float)w / h;
            float width = box.width;
            float height = box.height;
            if (aspect > 1f) height = box.height / aspect;
            else if (aspect < 1f) width = box.width * aspect;
            return new Rect(box.x + (box.width - width) * 0.5f, box.y + (box.height - height) * 0.5f, width, height);
        }
    }
}
