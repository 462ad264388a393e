using System;
using System.Collections.Generic;
using VelriRen.Configuration;
using VelriRen.Layout;
using VelriRen.Trading;
using BepInEx.Logging;
using HarmonyLib;
using SharedMedia;
using SharedUI;
using TMPro;
using UnityEngine;

namespace VelriRen.ChatOverhaul
{
    /// <summary>
    /// The chat add-on: the button strip docked to Valheim's chat window, the inventory share box,
    /// item-link tooltips and the emote zoom preview.
    /// </summary>
    internal static class ChatOverhaulWindow
    {
        private static readonly ManualLogSource Log = BepInEx.Logging.Logger.CreateLogSource("VikingOS.ChatOverhaulWindow");

        public const string WindowId = "VikingOS_ChatOverhaulWindow";

        private static GUIStyle _tooltipBody;
        private static GUIStyle _tooltipBodySource;

        // ---- Drag-to-share ----
        private static bool _wasDragging;
        private static ItemDrop.ItemData _lastDraggedItem;

        /// <summary>Set when a drop zone claims a release before Valheim sees it;
        /// consumed on the next frame in which the drag is observed to have ended.</summary>
        private static bool _suppressReleaseShare;

        private static Rect _addonRect;
        private static bool _addonKnown;

        /// <summary>The gold frame drawn around the chat window and the strip; the pickers are
        /// placed against it.</summary>
        private static Rect _frameRect;

        /// <summary>The horizontal strip's move handle, refreshed on the frame it is drawn.</summary>
        private static Rect _stripGrip;
        private static bool _stripGripKnown;

        /// <summary>Placement the chat box width was last reconciled to; null until first seen.</summary>
        private static bool? _widthSyncedFor;

        private static Rect _invShareRect;
        private static Rect _invDropZone;
        private static bool _invShareKnown;

        /// <summary>True while the small drop box is being dragged by its title row.</summary>
        private static bool _movingShare;

        /// <summary>Cursor position relative to the box's top-left when the grab began.</summary>
        private static Vector2 _shareGrabOffset;

        /// <summary>Set on a MouseDown over our own chrome, cleared on the matching MouseUp.</summary>
        private static bool _chromePressed;
        private static bool _chromePressedWasFocused;
        /// <summary>Short grace period after a chrome click is released.</summary>
        private static float _chromeGraceUntil;
        /// <summary>Expiry for <see cref="_chromePressed"/> - bounds it when the release never arrives.</summary>
        private static float _chromePressedUntil;

        /// <summary>True while the chat window is being moved by dragging our frame.</summary>
        private static bool _movingChat;
        private static Vector2 _moveLastMouse;

        private const string MoveHint = "Drag the gold frame to move\n"
            + "Mouse wheel here to scale";
        private static float _hintHeight;

        private const float StripGap = 6f;
        // Horizontal strip metrics, scaled at the point of use.
        private const float HStripPad = 7f;
        private const float HStripGap = 6f;
        private const float HStripGrip = 14f;

        /// <summary>The reply button's share of one button width.</summary>
        private const float ReplyShare = 0.75f;
        /// <summary>Sum of the button widths in the horizontal strip, in button shares.</summary>
        private const float HStripShares = 5.75f;

        /// <summary>Whether the input was focused last frame - the edge triggers the off-screen check.</summary>
        private static bool _wasChatFocused;

        /// <summary>Screen size the last off-screen rescue ran at, so it runs once per size.</summary>
        private static int _rescueScreenW, _rescueScreenH;
        private static GUIStyle _tooltipTitle;
        private static GUIStyle _tooltipTitleSource;

        private enum DropAction { None, Share, Trade }


        /// <summary>True when our addon was drawn this frame or within the last two.</summary>
        private static bool ChromeOnScreen =>
            _addonKnown && (Time.frameCount - _chromeDrawnFrame) <= 2;

        /// <summary>True while a press on the chrome is still live.</summary>
        private static bool ChromePressedLive =>
            _chromePressed && Time.unscaledTime < _chromePressedUntil;

        /// <summary>True while a chrome click is held or within its grace period.</summary>
        private static bool ChromeBusy =>
            ChromePressedLive || Time.unscaledTime < _chromeGraceUntil;

        private static bool ChatInputFocused()
        {
            Chat chat = Chat.instance;
            return chat != null
                && chat.m_chatWindow != null
                && chat.m_chatWindow.gameObject.activeInHierarchy
                && chat.m_input != null
                && chat.m_input.isFocused;
        }

        private static bool PanelVisible() => ChatInputFocused() || InventoryGui.IsVisible();

        /// <summary>
        /// Detects a completed inventory drag by observing the game's drag state
        /// (InventoryGui.m_dragGo / m_dragItem) and delivers the item to the drop zone
        /// under the cursor when the drag ends.
        /// </summary>
        public static void Tick()
        {
            try
            {
                if (!SessionState.IsLive) return;

                var inv = InventoryGui.instance;

                bool dragging = inv != null && inv.m_dragGo != null && inv.m_dragItem != null;

                // ---- Active state ----
                if (dragging)
                {
                    if (!_wasDragging)
                    {
                        var start = inv.m_dragItem;
                        Diagnostics.Trace(() =>
                            $"drag started: {start.m_shared?.m_name ?? "?"} ({(start.m_dropPrefab?.name ?? "no drop prefab")}).");
                    }
                    // Kept every frame while dragging, because by the frame the drag is seen to
                    // have ended the game has already cleared m_dragItem.
                    _lastDraggedItem = inv.m_dragItem;
                    _wasDragging = true;
                    return;
                }

                // ---- No drag this frame ----
                if (!_wasDragging) return;

                // ---- Transition: active -> ended ----
                _wasDragging = false;

                // The drop zone already took this item at the moment of release
                // (see TryInterceptDropOutside).
                if (_suppressReleaseShare)
                {
                    _suppressReleaseShare = false;
                    _lastDraggedItem = null;
                    return;
                }

                bool consoleOpen = PanelVisible();
                var releasedAt = GuiMousePosition();
                DropAction action = ActionFor(releasedAt);
                bool overZone = action != DropAction.None;

                // Trade drops are delivered even when neither chat nor the inventory is visible;
                // share drops need one of them, matching the gate in TryInterceptDropOutside.
                if (_lastDraggedItem != null && (consoleOpen || action == DropAction.Trade) && overZone)
                {
                    Deliver(action, _lastDraggedItem);
                }
                else
                {
                    Diagnostics.Trace(() =>
                        $"drag released without sharing - invBox={_invShareKnown}, panelVisible={consoleOpen}, " +
                        $"item={(_lastDraggedItem != null ? "yes" : "null")}, overDropZone={overZone} " +
                        $"(mouse {releasedAt.x:F0},{releasedAt.y:F0} vs share box {_invDropZone.x:F0},{_invDropZone.y:F0} " +
                        $"{_invDropZone.width:F0}x{_invDropZone.height:F0}).");
                }

                _lastDraggedItem = null;
            }
            catch (Exception ex)
            {
                Log.LogError($"{nameof(Tick)} failed (non-fatal, item-share drag detection disabled this frame). Reason: {ex}");
            }
        }

        /// <summary>
        /// Claims a release over one of our drop zones before the game's OnDropOutside handles it.
        /// </summary>
        private static bool TryInterceptDropOutside(InventoryGui gui)
        {
            if (!SessionState.IsLive) return false;

            if (gui == null || gui.m_dragGo == null || gui.m_dragItem == null) return false;

            DropAction action = ActionFor(GuiMousePosition());
            if (action == DropAction.None) return false;
            // A share needs the chat input or the inventory to be visible; a trade drop is
            // accepted without that gate.
            if (action == DropAction.Share && !PanelVisible()) return false;

            var item = gui.m_dragItem;

            // Clearing the game's drag before returning true means OnDropOutside is skipped and
            // the item is never dropped on the ground; the flag tells Tick the drag-ended edge was
            // already handled.
            gui.SetupDragItem(null, null, 1);
            _suppressReleaseShare = true;

            Diagnostics.Trace(() => $"drop zone claimed the release: {action} {item.m_shared?.m_name ?? "?"}.");

            Deliver(action, item);
            return true;
        }

        private static void Deliver(DropAction action, ItemDrop.ItemData item)
        {
            switch (action)
            {
                case DropAction.Share: ShareItem(item); break;
                case DropAction.Trade: VelriRen.Trading.TradeRpc.AddToOffer(item); break;
            }
        }

        private static void ShareItem(ItemDrop.ItemData item)
        {
            Talker.Type type = ConfigManager.alwaysShout.Value ? Talker.Type.Shout : Talker.Type.Normal;
            ItemShareRpc.Send(item, type);
        }

        /// <summary>
        /// Main per-frame draw entry point.
        /// </summary>
        public static void Draw()
        {
            try
            {
                // The cursor claim is released outside a live session so it cannot keep the cursor
                // shown.
                if (!SessionState.IsLive) { UIFocus.SetWantsCursor(WindowId, false); return; }

                bool chatFocused = ChatInputFocused();
                bool moving = _movingChat || ChatWindowFix.Resizing;

                TrackChromeClick(chatFocused);

                // Pulled on-screen when the input refocuses.
                if (chatFocused && !_wasChatFocused) RescueOffscreenInput();
                _wasChatFocused = chatFocused;

                bool engaged = moving || ChromeBusy || EmojiPicker.BrowseOpen || PlayerPicker.IsOpen ||
                               GifPicker.IsOpen || LayoutEditor.Active;
                UIFocus.SetWantsCursor(WindowId, chatFocused || engaged);

                PumpFrameMove();

                // Keeps the chat window from fading out while anything is using it.
                if (engaged && Chat.instance != null)
                {
                    // Zeroing the hide timer each frame stops the chat window fading while
                    // anything is in use.
                    Chat.instance.m_hideTimer = 0f;
                }

                if (Chat.instance != null && Chat.instance.m_chatWindow != null &&
                    Chat.instance.m_chatWindow.gameObject.activeInHierarchy)
                {
                    // Once per screen size, so resolution changes are serviced too.
                    if (_rescueScreenW != Screen.width || _rescueScreenH != Screen.height)
                    {
                        if (RescueOffscreenInput())
                        {
                            _rescueScreenW = Screen.width;
                            _rescueScreenH = Screen.height;
                        }
                    }
                }

                PumpDeferredFit();

                ConfigManager.ApplyTheme();

                DrawInventoryShareBox();
                GifPeek.Draw(_addonKnown ? _frameRect : new Rect(SharedUI.GiltFrameTheme.S(24f), Screen.height * 0.55f, SharedUI.GiltFrameTheme.S(320f), SharedUI.GiltFrameTheme.S(120f)));

                // Pickers close once neither chat nor any chrome interaction holds them open.
                if (!chatFocused && !engaged)
                {
                    EmojiPicker.CloseBrowse();
                    PlayerPicker.Close();
                    GifPicker.Close();
                    if (Diagnostics.OverlayEnabled) DrawDebugOverlay(chatFocused);
                    return;
                }

                DrawDocked(chatFocused);
                if (chatFocused || ChatWindowFix.Resizing) ChatWindowFix.DrawGrip();

                DrawLinkTooltip();
                DrawEmoteZoomTooltip();

                if (Diagnostics.OverlayEnabled) DrawDebugOverlay(chatFocused);
            }
            catch (Exception ex)
            {
                Log.LogError($"{nameof(Draw)} failed (non-fatal, chat overhaul panel hidden this frame). Reason: {ex}");
            }
        }

        /// <summary>Clears every piece of per-session mutable state so the next world does not
        /// inherit a previous player's drag, panel rects, or input focus.</summary>
        public static void ResetSession()
        {
            // Every drag, placement and press flag is cleared so nothing carries into the next
            // world.
            _wasDragging = false;
            _lastDraggedItem = null;
            _suppressReleaseShare = false;

            _addonKnown = false;
            _invShareKnown = false;
            _movingShare = false;
            _movingChat = false;
            _chromePressed = false;
            _chromePressedUntil = 0f;
            _chromeGraceUntil = 0f;
            _chromeDrawnFrame = -1;

            _wasChatFocused = false;

            _fitAfterFrame = -1;

            _rescueScreenW = _rescueScreenH = 0;

            UIFocus.SetBlocksGameInput(WindowId, false);

            EmojiPicker.CloseBrowse();
            PlayerPicker.Close();
            GifPicker.Close();
        }

        /// <summary>
        /// Per-frame claim that blocks game input while the chrome or one of its pickers is in use.
        /// </summary>
        public static void PumpInputClaim()
        {
            try
            {
                if (!SessionState.IsLive || !ChatFeatures.Enabled)
                {
                    UIFocus.SetBlocksGameInput(WindowId, false);
                    return;
                }

                // Hovering over the chrome counts only while the cursor is visible, so a hidden
                // cursor over it does not block game input.
                bool overChrome = Cursor.visible && OverOwnChrome(GuiMousePosition());
                bool block = _movingChat || _movingShare || ChatWindowFix.Resizing || ChromeBusy ||
                             EmojiPicker.BrowseOpen || PlayerPicker.IsOpen || GifPicker.IsOpen ||
                             overChrome;
                UIFocus.SetBlocksGameInput(WindowId, block);
            }
            catch (Exception ex)
            {
                // On error the block is released so game input is never stuck.
                UIFocus.SetBlocksGameInput(WindowId, false);
                Log.LogError($"{nameof(PumpInputClaim)} failed (non-fatal, the game may read the mouse through the chat chrome this frame). Reason: {ex}");
            }
        }

        /// <summary>
        /// Notes when a click on our own chrome begins and ends; on release the chat input is
        /// refocused if it was focused when the press began.
        /// </summary>
        private static void TrackChromeClick(bool chatFocused)
        {
            Event e = Event.current;
            if (e == null) return;

            // A press whose release never arrived expires after five seconds so it cannot keep
            // blocking game input.
            if (_chromePressed && Time.unscaledTime >= _chromePressedUntil) _chromePressed = false;

            if (!_chromePressed && e.type == EventType.MouseDown && e.button == 0 && OverOwnChrome(e.mousePosition))
            {
                _chromePressed = true;
                _chromePressedWasFocused = chatFocused;
                _chromePressedUntil = Time.unscaledTime + 5f;      // bounds a release that never arrives
                return;
            }

            if (!_chromePressed) return;

            // Both type and rawType are checked, since a MouseUp may already have been used by
            // another control and then only shows in rawType.
            if (e.type != EventType.MouseUp && e.rawType != EventType.MouseUp) return;
            _chromePressed = false;
            // Half a second of grace after the release keeps the chat and its input claim alive
            // through the click's aftermath.
            _chromeGraceUntil = Time.unscaledTime + 0.5f;

            // The input is refocused only if it was focused when the press began, so a click on
            // the chrome does not open chat on its own.
            if (_chromePressedWasFocused) ChatWindowFix.RefocusInput();
        }

        /// <summary>True over any panel we draw.</summary>
        public static bool OverOwnChrome(Vector2 mouse)
        {
            if (ChromeOnScreen && _addonRect.Contains(mouse)) return true;    // the actual panel
            if (_invShareKnown && _invShareRect.Contains(mouse)) return true; // the small drop box
            Rect browse = EmojiPicker.PanelRect;                              // the browse panel
            if (browse.width > 0f && browse.Contains(mouse)) return true;
            Rect player = PlayerPicker.PanelRect;
            if (player.width > 0f && player.Contains(mouse)) return true;
            Rect gif = GifPicker.PanelRect;
            if (gif.width > 0f && gif.Contains(mouse)) return true;
            Rect trade = VelriRen.Trading.TradeWindow.PanelRect;
            if (trade.width > 0f && trade.Contains(mouse)) return true;
            Rect quests = VelriRen.Quests.QuestWindows.PanelRect;
            return quests.width > 0f && quests.Contains(mouse);
        }

        /// <summary>Width of the side column when the strip sits beside the chat window.</summary>
        private static float SideStripWidth => SharedUI.GiltFrameTheme.S(180f);

        /// <summary>
        /// With no config entry bound the placement falls back to Top.
        /// </summary>
        private static ConfigManager.ChatStripPlacement Placement =>
            ConfigManager.chatStripPlacement == null
                ? ConfigManager.ChatStripPlacement.Top : ConfigManager.chatStripPlacement.Value;

        /// <summary>True for either horizontal placement - the strip becomes one row above or below.</summary>
        private static bool Horizontal => Placement != ConfigManager.ChatStripPlacement.Side;

        /// <summary>One row's footprint for the horizontal strip.</summary>
        private static float HorizontalStripHeight
            => SharedUI.GiltFrameTheme.S(28f) + SharedUI.GiltFrameTheme.S(HStripGrip);

        /// <summary>Narrowest width that keeps every <see cref="DrawHorizontalStrip"/> button readable.</summary>
        private static float MinHorizontalStripWidth
        {
            get
            {
                float toggle = Mathf.Max(LabelW(SharedUI.GiltFrameTheme.Primary, "Shout: ON"), LabelW(SharedUI.GiltFrameTheme.Button, "Shout: OFF"));
                float emoji = Mathf.Max(LabelW(SharedUI.GiltFrameTheme.Primary, "☺ Emoji: shown"), LabelW(SharedUI.GiltFrameTheme.Button, "☺ Emoji"));
                float gif = Mathf.Max(LabelW(SharedUI.GiltFrameTheme.Primary, "GIF: shown"), LabelW(SharedUI.GiltFrameTheme.Button, "GIF"));
                float whisper = LabelW(SharedUI.GiltFrameTheme.Button, "Whisper");
                float reply = LabelW(SharedUI.GiltFrameTheme.Button, "↩ Reply") / ReplyShare;
                float trade = LabelW(SharedUI.GiltFrameTheme.Button, "⇄ Trade");

                float widest = Mathf.Max(toggle,
                    Mathf.Max(emoji,
                    Mathf.Max(gif,
                    Mathf.Max(whisper, Mathf.Max(reply, trade)))));
                // Two pads, the grip, six gaps and 5.75 widest-button shares (five full buttons
                // plus a 0.75 reply). The reply label is divided by 0.75 so it still fits in its
                // narrower cell.
                return SharedUI.GiltFrameTheme.S(HStripPad) * 2f + SharedUI.GiltFrameTheme.S(HStripGrip)
                     + SharedUI.GiltFrameTheme.S(HStripGap) * 6f + widest * HStripShares;
            }
        }

        private static float LabelW(GUIStyle style, string label) => style.CalcSize(new GUIContent(label)).x;

        private static string FitLabel(GUIStyle style, string prefix, string name, float width)
        {
            string full = prefix + (name ?? string.Empty);
            if (style.CalcSize(new GUIContent(full)).x <= width) return full;
            // Trims the name one character at a time and adds an ellipsis until it fits; when even
            // one character does not fit, only the trimmed prefix is shown.
            for (int cut = (name?.Length ?? 0) - 1; cut >= 1; cut--)
            {
                string shown = prefix + name.Substring(0, cut) + "…";
                if (style.CalcSize(new GUIContent(shown)).x <= width) return shown;
            }
            // Also reached when name is null or one character long and the full label is too wide.
            return prefix.TrimEnd();
        }

        /// <summary>
        /// Draws our buttons attached to Valheim's own chat window, with a gold frame around both.
        /// </summary>
        private static void DrawDocked(bool chatFocused)
        {
            float stripW = SideStripWidth;
            float gap = StripGap;

            // Derived every frame from the chat window's current rect.
            bool live = ChatWindowFix.TryGetChatGuiRect(out Rect chat);

            if (live)
            {
                SyncChatWidthToPlacement();

                if (Horizontal)
                {
                    // One row, spanning the chat box - above or below it.
                    float h = HorizontalStripHeight;
                    // The strip is at least wide enough for its labels and at most the screen
                    // width less 44 px of margin.
                    float w = Mathf.Min(Mathf.Max(chat.width, MinHorizontalStripWidth),
                                        Screen.width - 36f - 8f);
                    ReconcileChatWidth(chat, w);
                    // Keeps the strip's right side inside the screen margin, then its left at
                    // least 22 px in, the frame's pad, so the gold frame stays on screen.
                    float x = Mathf.Min(chat.x, Screen.width - 18f - 4f - w);
                    x = Mathf.Max(22f, x);

                    bool above = Placement == ConfigManager.ChatStripPlacement.Top;
                    // Above only when the strip plus gap still leaves 22 px at the top; otherwise
                    // it drops below the chat box.
                    bool fits = (chat.y - gap - h) >= 18f + 4f;
                    _addonRect = above && fits
                        ? new Rect(x, chat.y - gap - h, w, h)
                        : new Rect(x, chat.yMax + gap, w, h);
                }
                else
                {
                    // Side column: right of the chat window when it fits, otherwise left.
                    _addonRect = chat.xMax + gap + stripW + 18f + 4f <= Screen.width
                        ? new Rect(chat.xMax + gap,         chat.y, stripW, chat.height)
                        : new Rect(chat.x - gap - stripW,     chat.y, stripW, chat.height);
                }

                _addonKnown = true;

                Rect group = Union(chat, _addonRect);
                float pad = 22f;
                Rect frame = new Rect(group.x - pad, group.y - pad, group.width + pad * 2f, group.height + pad * 2f);
                VelriRen.Skin.IxtalixTrim.DrawFrame(frame);
                _frameRect = frame;
                TryStartFrameMove(frame, chat);
            }
            else if (!_addonKnown)
            {
                return;
            }

            // Stamped even when the rect came from an earlier frame; ChromeOnScreen trusts the
            // rect for two frames after this.
            _chromeDrawnFrame = Time.frameCount;
            // Handled here, not inside the row draw, so wheel-scaling works over the whole strip.
            HandleWheelScale();

            EmojiPicker.Draw(_frameRect, chatFocused);
            GifPicker.Draw(_frameRect);

            SharedUI.GiltFrameTheme.DrawPanelFill(_addonRect);
            SharedUI.GiltFrameTheme.DrawOutline(_addonRect, new Color(0f, 0f, 0f, 0.35f), 1f);

            if (Horizontal)
            {
                DrawHorizontalStrip();
                PlayerPicker.Draw(_addonRect);
                return;
            }

            float inner = _addonRect.x + SharedUI.GiltFrameTheme.S(8f);
            float width = _addonRect.width - SharedUI.GiltFrameTheme.S(16f);
            float cursor = _addonRect.y + SharedUI.GiltFrameTheme.S(8f);

            // ---- Title ----------------------------------------------------------
            SharedUI.GiltFrameTheme.DrawShadowed(new Rect(inner, cursor, width, SharedUI.GiltFrameTheme.S(22f)), "BARRKCHAT", SharedUI.GiltFrameTheme.Header);
            cursor += SharedUI.GiltFrameTheme.S(26f);

            float rowGap = SharedUI.GiltFrameTheme.S(6f);
            float row = SharedUI.GiltFrameTheme.S(28f);

            // ---- Shout toggle ---------------------------------------------------
            DrawShoutToggle(new Rect(inner, cursor, width, row));
            cursor += row + rowGap;

            // ---- Emoji / GIF buttons --------------------------------
            bool browseOpen = EmojiPicker.BrowseOpen;
            if (GUI.Button(new Rect(inner, cursor, width, row), browseOpen ? "☺ Emoji: shown" : "☺ Emoji", browseOpen ? SharedUI.GiltFrameTheme.Primary : SharedUI.GiltFrameTheme.Button))
            {
                EmojiPicker.ToggleBrowse();
            }
            cursor += row + rowGap;

            DrawGifButton(new Rect(inner, cursor, width, row));
            cursor += row + rowGap;

            // ---- Whisper ----
            cursor = DrawWhisperButtons(inner, cursor, width, row);

            // ---- Trade ----
            cursor = DrawTradeButton(inner, cursor, width, row);

            // ---- Move hint -----------------------------------------------------
            // Pinned to the bottom of the panel, never above the last button.
            _hintHeight = SharedUI.GiltFrameTheme.Note.CalcHeight(new GUIContent(MoveHint), width);
            // The hint hugs the panel bottom but never rises above the last button, so it may
            // overflow a short panel rather than overlap.
            float hintY = Mathf.Max(cursor, _addonRect.yMax - SharedUI.GiltFrameTheme.S(8f) - _hintHeight);
            GUI.Label(new Rect(inner, hintY, width, _hintHeight), MoveHint, SharedUI.GiltFrameTheme.Note);

            PlayerPicker.Draw(_addonRect);
        }

        /// <summary>
        /// One row of buttons: move grip, shout, emoji, GIF, whisper, a narrower reply, and trade.
        /// </summary>
        private static void DrawHorizontalStrip()
        {
            float pad = SharedUI.GiltFrameTheme.S(HStripPad);
            float gap = SharedUI.GiltFrameTheme.S(HStripGap);
            float grip = SharedUI.GiltFrameTheme.S(HStripGrip);
            float row = SharedUI.GiltFrameTheme.S(28f);

            float topY = _addonRect.y + pad;
            float x = _addonRect.x + pad;

            // ---- Move grip ----
            DrawStripGrip(new Rect(x, topY, grip, row));
            x += grip + gap;

            float cellTop = topY;
            float contentW = _addonRect.xMax - pad - x;
            // Five gaps separate the six buttons; the remaining width is split into 5.75 shares,
            // never under 1 px.
            float share = Mathf.Max(1f, (contentW - gap * 5f) / HStripShares);
            DrawShoutToggle(new Rect(x, cellTop, share, row));
            x += share + gap;

            bool browseOpen = EmojiPicker.BrowseOpen;
            if (GUI.Button(new Rect(x, cellTop, share, row), browseOpen ? "☺ Emoji: shown" : "☺ Emoji", browseOpen ? SharedUI.GiltFrameTheme.Primary : SharedUI.GiltFrameTheme.Button))
                EmojiPicker.ToggleBrowse();
            x += share + gap;

            DrawGifButton(new Rect(x, cellTop, share, row));
            x += share + gap;

            if (GUI.Button(new Rect(x, cellTop, share, row), "Whisper", SharedUI.GiltFrameTheme.Button))
            {
                PlayerPicker.Toggle("WHISPER TO",
                    (name, uid) => PrefillInput("/w " + name + " "));
            }
            x += share + gap;

            bool canReply = WhisperRpc.CanReply;
            GUI.enabled = canReply;
            float replyW = share * ReplyShare;
            if (GUI.Button(new Rect(x, cellTop, replyW, row),
                canReply ? FitLabel(SharedUI.GiltFrameTheme.Button, "↩ ", WhisperRpc.LastFromName, replyW) : "↩ Reply", SharedUI.GiltFrameTheme.Button))
            {
                PrefillInput("/r ");
            }
            GUI.enabled = true;
            x += replyW + gap;

            bool tradeBusy = TradeRpc.Busy;
            GUIStyle tradeStyle = tradeBusy ? SharedUI.GiltFrameTheme.Primary : SharedUI.GiltFrameTheme.Button;
            if (GUI.Button(new Rect(x, cellTop, share, row),
                tradeBusy ? FitLabel(tradeStyle, "⇄ ", TradeRpc.PartnerName, share) : "⇄ Trade", tradeStyle))
            {
                if (tradeBusy) VelriRen.Trading.TradeWindow.BringToFront();
                else PlayerPicker.Toggle("TRADE WITH",
                    (name, uid) => VelriRen.Trading.TradeRpc.Invite(name, uid));
            }
        }

        /// <summary>
        /// GIF button, greyed out when the server does not allow GIF search.
        /// </summary>
        private static void DrawGifButton(Rect r)
        {
            bool allowed = GifSearch.AllowedByServer;
            bool open = GifPicker.IsOpen;
            GUI.enabled = allowed;
            if (GUI.Button(r, open ? "GIF: shown" : "GIF", open ? SharedUI.GiltFrameTheme.Primary : SharedUI.GiltFrameTheme.Button)) GifPicker.Toggle();
            GUI.enabled = true;
        }

        internal static void PrefillChatInput(string text) => PrefillInput(text);

        /// <summary>
        /// The three gold dots of the horizontal strip's move handle.
        /// </summary>
        private static void DrawStripGrip(Rect r)
        {
            _stripGrip = r;
            _stripGripKnown = true;

            float dot = Mathf.Max(2f, SharedUI.GiltFrameTheme.S(3f));
            float cx = r.center.x - dot * 0.5f;
            float cy = r.center.y - dot * 2.5f;
            var tint = new Color(SharedUI.GiltFrameTheme.Gold.r, SharedUI.GiltFrameTheme.Gold.g, SharedUI.GiltFrameTheme.Gold.b, ReplyShare);
            for (int i = 0; i < 3; i++)
            {
                SharedUI.GiltFrameTheme.DrawFill(new Rect(cx, cy + i * dot * 2f, dot, dot), tint);
            }
        }

        /// <summary>
        /// Adjusts the chat box width by one side column when the placement switches between
        /// horizontal and side, so the framed group keeps its footprint.
        /// </summary>
        private static void SyncChatWidthToPlacement()
        {
            bool horizontal = Horizontal;
            // The first frame only records the placement; the width is adjusted only when the
            // placement later changes between horizontal and side.
            if (_widthSyncedFor.HasValue && _widthSyncedFor.Value == horizontal) return;
            if (!_widthSyncedFor.HasValue)
            {
                _widthSyncedFor = horizontal;
                return;
            }
            // The placement is recorded only once the handles are available, so a frame without
            // them retries next frame.
            if (!ChatWindowFix.TryGetChatHandles(out LayoutTarget target, out Vector2 chatPxPerUnit)) return;
            _widthSyncedFor = horizontal;

            float px = SideStripWidth + StripGap;
            // Going horizontal widens the chat box by one side column plus gap; going to the side
            // narrows it by the same amount. Example: 180 + 6 = 186 px times the canvas units per
            // pixel.
            float units = px * chatPxPerUnit.x * (horizontal ? 1f : -1f);
            // Half the delta given as the second argument, presumably an offset, keeps the box
            // centred while it is resized.
            LayoutEngine.Resize(target, new Vector2(units, 0f), new Vector2(units * 0.5f, 0f));
            LayoutEngine.Commit();
            Diagnostics.Trace(() => "chat strip is now " + (horizontal ? "horizontal" : "a side column") + "; "
                + $"chat box width adjusted by {units:F0} canvas units.");
        }

        /// <summary>
        /// Schedules a fit-on-screen when the chat window reaches into the screen margin.
        /// Returns false when the chat rect is not available yet.
        /// </summary>
        private static bool RescueOffscreenInput()
        {
            if (!ChatWindowFix.TryGetChatGuiRect(out Rect chat)) return false;

            float margin = 22f;
            if (chat.x < margin || chat.y < margin || chat.xMax > Screen.width - margin || chat.yMax > Screen.height - margin)
            {
                // Only schedules the fit; PumpDeferredFit runs it on a later frame's repaint, once
                // no move or resize is in progress.
                _fitAfterFrame = Time.frameCount;
            }
            // True whenever the rect was read, whether or not a fit was needed, so Draw records
            // this screen size as handled.
            return true;
        }

        /// <summary>Runs a scheduled fit on a later frame's repaint, once no move or resize is live.</summary>
        private static void PumpDeferredFit()
        {
            // Strictly after the scheduling frame, so the layout change that requested it has
            // settled first.
            if (_fitAfterFrame < 0 || Time.frameCount <= _fitAfterFrame) return;
            // Runs on Repaint only, once per frame, rather than once per GUI event.
            if (Event.current == null || Event.current.type != EventType.Repaint) return;
            if (_movingChat || ChatWindowFix.Resizing) return;

            _fitAfterFrame = -1;
            if (ChatWindowFix.TryGetChatHandles(out LayoutTarget target, out _))
            {
                LayoutEngine.FitOnScreen(target, 22f);
                LayoutEngine.Commit();
            }
        }

        /// <summary>Frame after which a scheduled fit-on-screen runs; -1 when none is pending.</summary>
        private static int _fitAfterFrame = -1;

        /// <summary>The bar width the chat box was last matched to.</summary>
        private static float _barWidthSynced = float.NaN;

        /// <summary>
        /// Widens the chat box to its button bar when the bar needs more room, then schedules a fit.
        /// </summary>
        private static void ReconcileChatWidth(Rect chat, float barW)
        {
            // The bar width is compared within half a pixel so the chat box is not resized again
            // every frame for float noise.
            if (!float.IsNaN(_barWidthSynced) && Mathf.Abs(barW - _barWidthSynced) < 0.5f) return;
            if (_movingChat || ChatWindowFix.Resizing) return;
            if (!ChatWindowFix.TryGetChatHandles(out LayoutTarget target, out Vector2 chatPxPerUnit)) return;
            // Recorded before the deficit check, so the same bar width is not reconciled twice
            // even when no resize was needed.
            _barWidthSynced = barW;

            // Never shrinks - it only widens a box the bar came up short of.
            float deficit = barW - chat.width;
            // Deficits under 2 px are ignored; the box is never shrunk to the bar.
            if (deficit >= 2f
                && LayoutEngine.TryGetRectInfo(target, out Vector2 pivot, out _))
            {
                float units = deficit * chatPxPerUnit.x;
                // Offsetting by pivot.x times the growth keeps the box's left edge in place
                // whatever its pivot.
                LayoutEngine.Resize(target, new Vector2(units, 0f), new Vector2(pivot.x * units, 0f));
            }

            // Every reconcile queues a fit-on-screen, since widening can push the box past the
            // screen edge.
            _fitAfterFrame = Time.frameCount;
            Diagnostics.Trace(() => $"chat box reconciled to its button bar: {barW:F0}px wide.");
        }

        /// <summary>
        /// Whisper and reply side by side; whisper takes 55% of the width.
        /// </summary>
        private static float DrawWhisperButtons(float x, float y, float w, float h)
        {
            float innerGap = SharedUI.GiltFrameTheme.S(4f);
            float whisperW = (w - innerGap) * 0.55f;

            if (GUI.Button(new Rect(x, y, whisperW, h), "Whisper", SharedUI.GiltFrameTheme.Button))
            {
                PlayerPicker.Toggle("WHISPER TO",
                    (name, uid) => PrefillInput("/w " + name + " "));
            }

            bool canReply = WhisperRpc.CanReply;
            string replyLabel = canReply ? "↩ " + Shorten(WhisperRpc.LastFromName, 9) : "↩ Reply";

            GUI.enabled = canReply;
            if (GUI.Button(new Rect(x + whisperW + innerGap, y, w - whisperW - innerGap, h), replyLabel, SharedUI.GiltFrameTheme.Button))
            {
                PrefillInput("/r ");
            }
            GUI.enabled = true;

            return y + h + SharedUI.GiltFrameTheme.S(6f);
        }

        /// <summary>
        /// Trade button; while a trade is in progress it shows the partner and brings the trade
        /// window to the front.
        /// </summary>
        private static float DrawTradeButton(float x, float y, float w, float h)
        {
            bool busy = TradeRpc.Busy;
            string label = busy ? "⇄ Trading: " + Shorten(TradeRpc.PartnerName, 10) : "⇄ Trade";

            if (GUI.Button(new Rect(x, y, w, h), label, busy ? SharedUI.GiltFrameTheme.Primary : SharedUI.GiltFrameTheme.Button))
            {
                if (busy)
                {
                    VelriRen.Trading.TradeWindow.BringToFront();
                }
                else
                {
                    PlayerPicker.Toggle("TRADE WITH",
                        (name, uid) => VelriRen.Trading.TradeRpc.Invite(name, uid));
                }
            }

            return y + h + SharedUI.GiltFrameTheme.S(6f);
        }

        /// <summary>
        /// Prefills the chat input without sending - the player still reviews and presses Enter.
        /// </summary>
        private static void PrefillInput(string prefix)
        {
            Chat chat = Chat.instance;
            if (chat?.m_input == null) return;

            chat.m_input.text = prefix;
            chat.m_input.caretPosition = prefix.Length;
            chat.m_hideTimer = 0f;

            ChatWindowFix.RefocusInput();
        }

        private static string Shorten(string value, int max)
        {
            if (string.IsNullOrEmpty(value)) return string.Empty;
            // max must be at least 1: the cut keeps max-1 characters plus an ellipsis. Example: a
            // 12-letter name with max 9 gives 8 letters and "…".
            return value.Length <= max ? value : value.Substring(0, max - 1) + "…";
        }

        /// <summary>Starts a chat move when the press lands on the frame outside the chat window
        /// and the strip, or on the strip's move handle.</summary>
        private static void TryStartFrameMove(Rect frame, Rect chatRect)
        {
            Event e = Event.current;
            if (e == null || _movingChat) return;
            if (e.type != EventType.MouseDown || e.button != 0) return;

            Vector2 pointer = e.mousePosition;

            // ---- Move handle: the grip when horizontal, the title row otherwise ----
            Rect handle = Horizontal
                ? (_stripGripKnown ? _stripGrip : new Rect(0f, 0f, 0f, 0f))
                : new Rect(_addonRect.x + SharedUI.GiltFrameTheme.S(8f), _addonRect.y + SharedUI.GiltFrameTheme.S(8f),
                           _addonRect.width - SharedUI.GiltFrameTheme.S(16f), SharedUI.GiltFrameTheme.S(22f));

            // The frame body is the gold ring only: presses on the chat box or the strip itself
            // are left to their own controls.
            bool onBody = frame.Contains(pointer) && !chatRect.Contains(pointer)
                          && !_addonRect.Contains(pointer);

            bool onGrip = handle.width > 0f && handle.Contains(pointer);

            if (!onBody && !onGrip) return;

            _movingChat = true;
            _moveLastMouse = pointer;
            // The press is consumed so controls underneath do not also act on it.
            e.Use();
        }

        /// <summary>
        /// Moves the chat group with the mouse while a frame move is live, and commits the
        /// layout on release.
        /// </summary>
        private static void PumpFrameMove()
        {
            if (!_movingChat) return;

            Event e = Event.current;
            if (e == null) return;

            if (e.type == EventType.MouseDrag && e.button == 0)
            {
                if (ChatWindowFix.TryGetChatHandles(out LayoutTarget target, out Vector2 pxPerUnit))
                {
                    // Moves by the change since the last drag event, not from the grab point, so
                    // the mouse tracks the box.
                    Vector2 delta = e.mousePosition - _moveLastMouse;
                    _moveLastMouse = e.mousePosition;

                    // GUI Y grows downward while the layout's Y grows upward, hence the sign flip.
                    LayoutEngine.Nudge(target, new Vector2(delta.x * pxPerUnit.x, -delta.y * pxPerUnit.y));
                }
                e.Use();
            }
            else if (e.type == EventType.MouseUp || e.rawType == EventType.MouseUp)
            {
                _movingChat = false;

                // Persist the dragged position.
                LayoutEngine.Commit();

                ChatWindowFix.RefocusInput();
                e.Use();
            }
        }

        /// <summary>
        /// Scales the chat group by 5% per wheel notch while the cursor is over the strip.
        /// </summary>
        private static void HandleWheelScale()
        {
            Event e = Event.current;
            if (e == null || e.type != EventType.ScrollWheel) return;
            // Only over the strip, so the wheel still scrolls the chat log everywhere else.
            if (!_addonRect.Contains(e.mousePosition)) return;
            if (!ChatWindowFix.TryGetChatHandles(out LayoutTarget target, out _)) return;

            float current = LayoutEngine.GetScale(target);
            // Up grows.
            LayoutEngine.SetScale(target, e.delta.y > 0f ? current / 1.05f : current * 1.05f);

            LayoutEngine.Commit();
            e.Use();
        }

        private static Rect Union(Rect a, Rect b)
        {
            float xMin = Mathf.Min(a.xMin, b.xMin);
            float yMin = Mathf.Min(a.yMin, b.yMin);
            float xMax = Mathf.Max(a.xMax, b.xMax);
            float yMax = Mathf.Max(a.yMax, b.yMax);
            return new Rect(xMin, yMin, xMax - xMin, yMax - yMin);
        }

        private static void DrawShoutToggle(Rect r)
        {
            bool shout = ConfigManager.alwaysShout.Value;
            GUIStyle style = shout ? SharedUI.GiltFrameTheme.Primary : SharedUI.GiltFrameTheme.Button;
            if (GUI.Button(r, shout ? "Shout: ON" : "Shout: OFF", style))
            {
                ConfigManager.alwaysShout.Value = !shout;
            }
        }

        private static void DrawDropZone(Rect r)
        {
            // Too small to be usable - draw nothing.
            if (r.height < SharedUI.GiltFrameTheme.S(30f)) return;

            bool dragging = InventoryGui.instance != null
                         && InventoryGui.instance.m_dragGo != null;

            bool live = dragging && r.Contains(GuiMousePosition());

            SharedUI.GiltFrameTheme.DrawInset(r);
            if (live) SharedUI.GiltFrameTheme.DrawSelection(r);
            GUI.Label(r, dragging ? "Release to share" : "Drag an item\nhere to share", SharedUI.GiltFrameTheme.Note);
        }

        // ---- The sharing UI, as its own box ------------------------------------

        /// <summary>Position of the share box while it is being dragged.</summary>
        private static Vector2 _sharePos;
        private static int _chromeDrawnFrame = -1;

        private static void DrawInventoryShareBox()
        {
            if (!InventoryGui.IsVisible())
            {
                _invShareKnown = false;
                _movingShare = false;
                return;
            }

            float gap = 26f;
            float header = SharedUI.GiltFrameTheme.Header.CalcHeight(new GUIContent("SHARE ITEM"), 1000f);
            float dropH = SharedUI.GiltFrameTheme.S(104f);
            // Sized to its own two rows: the title and the drop zone.
            float w = Mathf.Max(SharedUI.GiltFrameTheme.S(210f), gap * 2f + SharedUI.GiltFrameTheme.Header.CalcSize(new GUIContent("SHARE ITEM")).x);
            float h = gap * 2f + header + SharedUI.GiltFrameTheme.S(6f) + dropH;

            if (!TryPlaceShareBox(w, h, out Rect place)) { _invShareKnown = false; _movingShare = false; return; }
            HandleShareBoxMove(ref place, gap + header);

            _invShareRect = place;
            _invShareKnown = true;

            SharedUI.GiltFrameTheme.DrawPanelFill(place);
            VelriRen.Skin.IxtalixTrim.DrawFrame(place);

            float inner = place.x + gap;
            float cursor = place.y + gap;
            float innerW = place.width - gap * 2f;

            SharedUI.GiltFrameTheme.DrawShadowed(new Rect(inner, cursor, innerW, header), "SHARE ITEM", SharedUI.GiltFrameTheme.Header);
            DrawShareGrabDots(new Rect(inner, cursor, innerW, header));

            cursor += header + SharedUI.GiltFrameTheme.S(6f);
            _invDropZone = new Rect(inner, cursor, innerW, dropH);
            DrawDropZone(_invDropZone);
        }

        /// <summary>
        /// Where the share box goes: the position the player last dragged it to, otherwise one
        /// gap beyond the player inventory's right edge, backing off to its left when that does
        /// not fit.
        /// </summary>
        private static bool TryPlaceShareBox(float w, float h, out Rect place)
        {
            // A position the player chose wins. Both keys must be valid.
            BepInEx.Configuration.ConfigEntry<float> cx = ConfigManager.shareBoxX;
            BepInEx.Configuration.ConfigEntry<float> cy = ConfigManager.shareBoxY;
            if (cx != null && cy != null && cx.Value >= 0f && cy.Value >= 0f)
            {
                place = ClampToScreen(new Rect(
                    Mathf.Clamp01(cx.Value) * Screen.width,
                    Mathf.Clamp01(cy.Value) * Screen.height, w, h));
                return true;
            }

            // Without a saved position and without the player inventory frame there is no anchor,
            // so the box is hidden.
            if (!VelriRen.UI.PanelFrame.TryGetPlayerFrame(out Rect player)) { place = default; return false; }

            float g = 30f;

            Rect right = new Rect(player.xMax + g, player.y, w, h);
            Rect left = new Rect(player.x - g - w, player.y, w, h);
            // Right of the player inventory if on-screen and clear of every frame, else left, else
            // right pulled back on screen even if it overlaps.
            place = Fits(right) ? right : Fits(left) ? left : ClampToScreen(right);
            return true;
        }

        private static void HandleShareBoxMove(ref Rect place, float handleH)
        {
            Event e = Event.current;
            if (e == null) return;

            // While a move is live the dragged position overrides the docked or saved placement
            // for this frame.
            if (_movingShare) { place.x = _sharePos.x; place.y = _sharePos.y; }

            if (!_movingShare)
            {
                Rect grab = new Rect(place.x, place.y, place.width, handleH);
                // No grab starts while an item is carried, so dropping onto the box is never taken
                // as a move.
                if (e.type == EventType.MouseDown && e.button == 0 && Cursor.visible && !CarryingItem()
                    && grab.Contains(e.mousePosition))
                {
                    _movingShare = true;
                    _sharePos = new Vector2(place.x, place.y);
                    _shareGrabOffset = e.mousePosition - _sharePos;
                    e.Use();
                }
                return;
            }

            if (e.type == EventType.MouseUp || e.rawType == EventType.MouseUp)
            {
                _movingShare = false;
                if (ConfigManager.shareBoxX != null && ConfigManager.shareBoxY != null)
                {
                    // Stored as a 0..1 fraction of the screen; Max(1, ...) keeps a zero-sized
                    // screen from dividing by zero. Example: x 960 on a 1920-wide screen saves
                    // 0.5.
                    ConfigManager.shareBoxX.Value = Mathf.Clamp01(_sharePos.x / Mathf.Max(1f, Screen.width));
                    ConfigManager.shareBoxY.Value = Mathf.Clamp01(_sharePos.y / Mathf.Max(1f, Screen.height));
                }
                e.Use();
            }
            else if (e.type == EventType.MouseDrag)
            {
                _sharePos = e.mousePosition - _shareGrabOffset;
                // Clamped so the whole box stays on screen; Max(0, ...) handles a box wider than
                // the screen.
                _sharePos.x = Mathf.Clamp(_sharePos.x, 0f, Mathf.Max(0f, Screen.width - place.width));
                _sharePos.y = Mathf.Clamp(_sharePos.y, 0f, Mathf.Max(0f, Screen.height - place.height));
                place.x = _sharePos.x; place.y = _sharePos.y;
                e.Use();
            }
        }

        private static bool CarryingItem()
        {
            InventoryGui gui = InventoryGui.instance;
            return gui != null && gui.m_dragGo != null;
        }

        /// <summary>Three gold dots at the title row's right end, marking it as a drag handle.</summary>
        private static void DrawShareGrabDots(Rect titleRow)
        {
            if (!Cursor.visible || CarryingItem()) return;

            float dot = Mathf.Max(2f, SharedUI.GiltFrameTheme.S(3f));
            float pitch = dot * 2f;
            float cy = titleRow.y + titleRow.height * 0.5f - dot * 0.5f;
            float x = titleRow.xMax - dot;
            var tint = new Color(SharedUI.GiltFrameTheme.Gold.r, SharedUI.GiltFrameTheme.Gold.g, SharedUI.GiltFrameTheme.Gold.b, ReplyShare);
            for (int i = 0; i < 3; i++)
            {
                SharedUI.GiltFrameTheme.DrawFill(new Rect(x, cy, dot, dot), tint);
                x -= pitch;
            }
        }

        /// <summary>On-screen and clear of every registered window frame.</summary>
        private static bool Fits(Rect r)
        {
            if (r.xMin < 0f || r.xMax > Screen.width || r.yMin < 0f || r.yMax > Screen.height) return false;
            var frames = VelriRen.UI.PanelFrame.Frames;
            for (int i = 0; i < frames.Count; i++)
            {
                if (r.Overlaps(frames[i])) return false;
            }
            return true;
        }

        /// <summary>
        /// Drop target at the given point - the trade window's drop zone first, then the share box.
        /// </summary>
        private static DropAction ActionFor(Vector2 mouse)
        {
            // Trade wins when the two zones overlap.
            if (TradeWindow.DropZoneKnown && TradeWindow.DropZone.Contains(mouse)) return DropAction.Trade;
            if (_invShareKnown && _invDropZone.Contains(mouse)) return DropAction.Share;
            return DropAction.None;
        }

        private static bool OverAnyDropZone(Vector2 mouse) => ActionFor(mouse) != DropAction.None;

        /// <summary>
        /// Diagnostic overlay showing session, focus, drag and drop-zone state.
        /// </summary>
        private static void DrawDebugOverlay(bool chatFocused)
        {
            ConfigManager.ApplyTheme();

            InventoryGui gui = InventoryGui.instance;
            bool dragging = gui != null && gui.m_dragGo != null && gui.m_dragItem != null;
            Vector2 mouse = GuiMousePosition();

            string text =
                $"session   : {SessionState.Describe()}\n" +
                $"gates     : chatFocus={chatFocused}  invOpen={InventoryGui.IsVisible()}  panel={PanelVisible()}\n" +
                $"cursor    : wantsCursor={UIFocus.WantsCursor}  textFocus={UIFocus.HasTextFocus}\n" +
                $"drag      : dragging={dragging}  wasDragging={_wasDragging}  held={_lastDraggedItem?.m_shared?.m_name ?? "-"}\n" +
                $"mouse     : {mouse.x:F0},{mouse.y:F0}  overDropZone={OverAnyDropZone(mouse)}\n" +
                $"shareBox  : {_invDropZone.x:F0},{_invDropZone.y:F0} {_invDropZone.width:F0}x{_invDropZone.height:F0}  shown={_invShareKnown}  " +
                $"placed={(ConfigManager.shareBoxX != null && ConfigManager.shareBoxX.Value >= 0f ? "player" : "docked")}  moving={_movingShare}  panelFrames={VelriRen.UI.PanelFrame.Frames.Count}\n" +
                $"addon     : {_addonRect.x:F0},{_addonRect.y:F0} {_addonRect.width:F0}x{_addonRect.height:F0}  docked={_addonKnown}  chrome={ChromeBusy}\n" +
                $"shares    : {ItemShareCache.Count} cached   alwaysShout={ConfigManager.alwaysShout.Value}";

            GUIStyle style = TooltipBodyStyle();
            float width = 460f;
            float height = style.CalcHeight(new GUIContent(text), width) + 16f;

            // Below the addon when there is one, top-left otherwise.
            float top = _addonKnown ? _addonRect.yMax + 6f : 6f;
            Rect box = ClampToScreen(new Rect(_addonKnown ? _addonRect.x : 6f, top, width, height));

            SharedUI.GiltFrameTheme.DrawFill(box, new Color(0, 0, 0, 0.78f));
            SharedUI.GiltFrameTheme.DrawOutline(box, SharedUI.GiltFrameTheme.Gold, 1f);
            GUI.Label(new Rect(box.x + 8f, box.y + 8f, box.width - 16f, box.height - 16f), text, style);
        }

        /// <summary>
        /// Draws the tooltip for a shared item or GIF link under the cursor in the chat log.
        /// </summary>
        private static void DrawLinkTooltip()
        {
            TMP_Text logOutput = Chat.instance != null ? Chat.instance.m_output : null;
            if (logOutput == null) return;

            // Only while the pointer is inside the chat window, unless clipping is turned off.
            if (ConfigManager.chatLogClipped == null || ConfigManager.chatLogClipped.Value)
            {
                if (!ChatWindowFix.TryGetChatGuiRect(out Rect chatRect) || !chatRect.Contains(GuiMousePosition())) return;
            }

            // Input.mousePosition is passed directly because TMP hit tests use bottom-left screen
            // coordinates; a null camera suits a screen-space overlay canvas.
            int linkIndex = TMP_TextUtilities.FindIntersectingLink(logOutput, Input.mousePosition, null);
            if (linkIndex < 0) return;

            string id = logOutput.textInfo.linkInfo[linkIndex].GetLinkID();

            // ---- GIF popovers ----
            if (GifShareProtocol.TryGetGifIdFromLinkId(id, out string gifId))
            {
                DrawGifLinkPopup(gifId);
                return;
            }

            if (!ItemShareProtocol.TryGetShareIdFromLinkId(id, out string shareId)) return;

            if (!ItemShareCache.TryGet(shareId, out ItemShareEntry entry) || entry.TooltipText == null) return;

            GUIStyle bodyStyle = TooltipBodyStyle();
            float width = SharedUI.GiltFrameTheme.S(364f);
            float inner = SharedUI.GiltFrameTheme.Body(new Rect(0f, 0f, width, 0f)).width;
            float iconSize = entry.Icon != null ? SharedUI.GiltFrameTheme.S(32f) : 0f;
            float indent = entry.Icon != null ? SharedUI.GiltFrameTheme.S(40f) : 0f;            // icon + gap
            float bodyH = bodyStyle.CalcHeight(new GUIContent(entry.TooltipText), inner - indent);

            // ---- Title ----
            // A title that wraps past the plate height pushes the divider and body down with it.
            string displayName = (entry.DisplayName ?? entry.PrefabName ?? string.Empty).ToUpperInvariant();
            GUIStyle titleStyle = TooltipTitleStyle();
            float titleW = width - 148f;
            float titlePlate = SharedUI.GiltFrameTheme.TitleHeight - 20f;
            // The title is at least the plate height; extra wrapped lines add titleGrow, which
            // shifts the rule and body down.
            float titleH = Mathf.Max(titlePlate, titleStyle.CalcHeight(new GUIContent(displayName), titleW));
            float titleGrow = titleH - titlePlate;
            // The title row is 18 px pads each side, the theme's title height and 12 scaled px of
            // spacing.
            float titleRow = 18f + SharedUI.GiltFrameTheme.TitleHeight + 18f + SharedUI.GiltFrameTheme.S(12f);
            float height = Mathf.Max(iconSize, bodyH) + titleRow + titleGrow;

            Vector2 mouse = GuiMousePosition();
            Rect box = ClampToScreen(new Rect(mouse.x + 16f, mouse.y + 16f, width, height));

            SharedUI.GiltFrameTheme.DrawPanelFill(box);
            VelriRen.Skin.IxtalixTrim.DrawFrame(box);

            SharedUI.GiltFrameTheme.DrawShadowed(new Rect(box.x + 74f, box.y + 18f + 8f, titleW, titleH),
                      displayName, titleStyle);
            SharedUI.GiltFrameTheme.DrawRule(new Rect(box.x + 18f + 22f, box.y + 18f + SharedUI.GiltFrameTheme.TitleHeight - 12f + titleGrow,
                                          width - 80f, 1f));

            Rect body = SharedUI.GiltFrameTheme.Body(box);
            body.y += titleGrow;
            body.height -= titleGrow;

            if (entry.Icon != null)
            {
                DrawSprite(new Rect(body.x, body.y, iconSize, iconSize), entry.Icon);
                GUI.Label(new Rect(body.x + indent, body.y, body.width - indent, body.height), entry.TooltipText, bodyStyle);
            }
            else
            {
                GUI.Label(body, entry.TooltipText, bodyStyle);
            }
        }

        /// <summary>Wrapping clone of the theme's title style, rebuilt when the theme style changes.</summary>
        private static GUIStyle TooltipTitleStyle()
        {
            // The cached clone is rebuilt when the theme swaps its Title style instance, so a
            // theme change is picked up.
            if (_tooltipTitle != null && _tooltipTitleSource == SharedUI.GiltFrameTheme.Title) return _tooltipTitle;
            _tooltipTitleSource = SharedUI.GiltFrameTheme.Title;
            _tooltipTitle = new GUIStyle(SharedUI.GiltFrameTheme.Title) { wordWrap = true, clipping = TextClipping.Overflow };
            return _tooltipTitle;
        }

        /// <summary>
        /// The theme's body style with wrapping and rich text on, rebuilt when the theme style changes.
        /// </summary>
        private static GUIStyle TooltipBodyStyle()
        {
            if (_tooltipBody != null && _tooltipBodySource == SharedUI.GiltFrameTheme.Value) return _tooltipBody;

            _tooltipBodySource = SharedUI.GiltFrameTheme.Value;
            _tooltipBody = new GUIStyle(SharedUI.GiltFrameTheme.Value)
            {
                wordWrap = true, alignment = TextAnchor.UpperLeft, clipping = TextClipping.Overflow,
                richText = true
            };
            return _tooltipBody;
        }

        /// <summary>
        /// Draws a sprite by slicing its rect out of its texture.
        /// </summary>
        private static void DrawSprite(Rect r, Sprite sprite)
        {
            Texture2D texture = sprite.texture;
            if (texture == null) return;

            Rect uv = sprite.textureRect;
            // Texture coordinates are fractions of the texture size, taken from the sprite's rect
            // in its atlas.
            GUI.DrawTextureWithTexCoords(r, texture, new Rect(
                uv.x / texture.width,  uv.y / texture.height,
                uv.width / texture.width, uv.height / texture.height));
        }

        // ---- Single-emote zoom preview ------------------------------------------------------------------

        private static string _zoomName;
        private static GifAsset _zoomAsset;

        /// <summary>
        /// Shows a larger copy of the single emote under the cursor, while the zoom option is on
        /// and the cursor is not over a GIF link.
        /// </summary>
        private static void DrawEmoteZoomTooltip()
        {
            // A missing zoom option counts as on.
            if (ConfigManager.chatZoomEmotes != null && !ConfigManager.chatZoomEmotes.Value)
            {
                ClearZoom();
                return;
            }

            TMP_Text output = Chat.instance != null ? Chat.instance.m_output : null;
            if (output == null || output.textInfo == null) { ClearZoom(); return; }

            if (ConfigManager.chatLogClipped == null || ConfigManager.chatLogClipped.Value)
            {
                if (!ChatWindowFix.TryGetChatGuiRect(out Rect chatRect) || !chatRect.Contains(GuiMousePosition()))
                {
                    ClearZoom();
                    return;
                }
            }

            if (OverGifLink(output)) { ClearZoom(); return; }

            string name = HoveredEmoteName(output);
            if (name == null) { ClearZoom(); return; }
            // The asset is reloaded only when the hovered emote changes, not every frame.
            if (name != _zoomName) LoadZoom(name);
            // A failed load keeps _zoomName set, so the same emote is not retried until the cursor
            // leaves it.
            if (_zoomAsset == null) return;

            MediaPopup.DrawNearPointer(_zoomAsset, 320f);
        }

        private static bool OverGifLink(TMP_Text output)
        {
            int link = TMP_TextUtilities.FindIntersectingLink(output, Input.mousePosition, null);
            return link >= 0 && GifShareProtocol.TryGetGifIdFromLinkId(output.textInfo.linkInfo[link].GetLinkID(), out _);
        }

        /// <summary>The emote under the pointer, or null when there is no single emote there.</summary>
        private static string HoveredEmoteName(TMP_Text output)
        {
            int ci = TMP_TextUtilities.FindIntersectingCharacter(output, Input.mousePosition, null, true);
            // Bounds-checked because the hit index can be stale against characterCount after the
            // log text changes.
            if (ci < 0 || ci >= output.textInfo.characterCount) return null;

            TMP_CharacterInfo info = output.textInfo.characterInfo[ci];
            if (!info.isVisible || info.elementType != TMP_TextElementType.Sprite) return null;
            if (!(info.textElement is TMP_SpriteCharacter sprite) || string.IsNullOrEmpty(sprite.name)) return null;

            // Anything after '~' in the sprite name is dropped.
            string name = sprite.name;
            int cut = name.IndexOf('~');
            return cut >= 0 ? name.Substring(0, cut) : name;
        }

        /// <summary>
        /// Loads the named emote into a ready <see cref="GifAsset"/> - decoded frames for a GIF,
        /// a single texture otherwise.
        /// </summary>
        private static void LoadZoom(string name)
        {
            // The previous textures are destroyed first so each hover change does not leak
            // Texture2D objects.
            ClearZoom();
            _zoomName = name;

            if (!EmoteRenderer.TryGetSource(name, out EmoteSource source)) return;

            byte[] data = source.Load?.Invoke();
            if (data == null) return;

            GifAsset asset = new GifAsset { State = GifAssetState.Ready };

            if (source.Gif)
            {
                // An undecodable or empty GIF leaves no asset; the name stays set so the load is
                // not retried.
                if (!GifDecoder.TryDecode(data, out int w, out int h, out List<GifDecoder.Frame> decoded) || decoded.Count == 0) return;
                asset.Frames = new Texture2D[decoded.Count];
                asset.Delays = new float[decoded.Count];
                asset.Width = w;
                asset.Height = h;

                for (int i = 0; i < decoded.Count; i++)
                {
                    // GIF rows are flipped, as Texture2D rows run bottom-up.
                    asset.Frames[i] = BuildZoomTexture(decoded[i].Pixels, w, h, flip: true);
                    // Delays are floored at 0.02 s so zero or tiny GIF delays do not spin frames
                    // every tick.
                    asset.Delays[i] = Mathf.Max(0.02f, decoded[i].DelaySeconds);
                }
            }
            else
            {
                // A 2x2 placeholder; loading the image replaces its size.
                var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave };
                if (!EmoteRenderer.LoadImage(tex, data))
                {
                    UnityEngine.Object.Destroy(tex);
                    return;
                }
                tex.filterMode = FilterMode.Bilinear;
                tex.wrapMode = TextureWrapMode.Clamp;
                tex.Apply(false, false);

                asset.Frames = new[] { tex };
                asset.Delays = new[] { 1f };
                asset.Width = tex.width;
                asset.Height = tex.height;
            }

            _zoomAsset = asset;
        }

        private static Texture2D BuildZoomTexture(Color32[] pixels, int w, int h, bool flip)
        {
            if (flip)
            {
                // Cloned before flipping so the decoder's own pixel buffer is left untouched.
                pixels = (Color32[])pixels.Clone();
                EmoteRenderer.FlipRows(pixels, w, h);
            }

            var tex = new Texture2D(w, h, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave };
            tex.filterMode = FilterMode.Bilinear;
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.SetPixels32(pixels);
            tex.Apply(false, false);
            return tex;
        }

        private static void ClearZoom()
        {
            _zoomAsset?.Destroy();
            _zoomAsset = null;
            _zoomName = null;
        }

        /// <summary>
        /// Shows the shared GIF near the cursor for a GIF share link.
        /// </summary>
        private static void DrawGifLinkPopup(string gifId)
        {
            // The receiver's option to not render shared GIFs.
            if (ConfigManager.gifShowShared != null && !ConfigManager.gifShowShared.Value) return;
            if (!GifShareCache.TryGet(gifId, out GifShareEntry entry)) return;

            MediaPopup.DrawNearPointer(GifMedia.Request(entry.Url, true), 320f);
        }

        /// <summary>
        /// The mouse position in top-left-origin GUI space.
        /// </summary>
        private static Vector2 GuiMousePosition()
        {
            Vector3 m = Input.mousePosition;
            // Converts Unity's bottom-left mouse origin to IMGUI's top-left. Example: y 100 on a
            // 1080-high screen is GUI y 980.
            return new Vector2(m.x, Screen.height - m.y);
        }

        private static Rect ClampToScreen(Rect r)
        {
            // Max(0, ...) keeps Clamp valid when the rect is larger than the screen; it is then
            // pinned to 0.
            r.x = Mathf.Clamp(r.x, 0f, Mathf.Max(0f, Screen.width - r.width));
            r.y = Mathf.Clamp(r.y, 0f, Mathf.Max(0f, Screen.height - r.height));
            return r;
        }

        // ============================================================================
        // Harmony patches
        // ============================================================================

        /// <summary>
        /// Claims a drag released outside any slot before InventoryGui.OnDropOutside drops the
        /// item on the ground.
        /// </summary>
        [HarmonyPatch(typeof(InventoryGui), "OnDropOutside")]
        internal static class DropOutsidePatch
        {
            [HarmonyPrefix]
            private static bool Prefix(InventoryGui __instance)
            {
                try
                {
                    // Returning false skips the game's OnDropOutside; true lets it run as normal.
                    return !TryInterceptDropOutside(__instance);
                }
                catch (Exception ex)
                {
                    Log.LogError($"drop-zone intercept failed (non-fatal, vanilla drop runs). Reason: {ex}");
                    // Any failure falls through to the game's own drop so the dragged item is not
                    // left stuck on the cursor.
                    return true;   // never strand a drag - let the game handle it
                }
            }
        }

    }
}
