/*
 * Draws the IMGUI trade window, whose contents depend entirely on TradeRpc's phase and offers.
 * Draw runs on every GUI pass and shows the window only while the session is live and
 * TradeRpc.Busy is set. In that case it claims the cursor and game input through UIFocus, lays the
 * window out with GUI.Window and DrawWindow, clamps it to the screen and saves its position to
 * config once the mouse is released. DrawWindow draws an invite prompt, a waiting message or the
 * two-column offer table, depending on the phase. While the table is drawn, the screen rect of the
 * player's own offer column is recorded as DropZone.
 */
using BepInEx.Bootstrap;
using VelriRen;
using VelriRen.Configuration;
using VelriRen.Skin;
using SharedUI;
using UnityEngine;

namespace VelriRen.Trading
{
    // Trade UI. The window is a no-op unless SessionState.IsLive.
    internal static class TradeWindow
    {
        public const string WindowId = "VikingOS_TradeWindow";

        /// <summary>
        /// Integer id for GUI.Window, hashed from the string WindowId.
        /// </summary>
        private static readonly int GuiWindowId = WindowId.GetStableHashCode();

        /// <summary>
        /// The window has no open flag of its own; it is open exactly while TradeRpc is busy.
        /// </summary>
        public static bool IsOpen => TradeRpc.Busy;

        private static Rect _rect;
        /// <summary>
        /// While this is false, the next Draw loads its position from config; BringToFront sets it
        /// so the centred position is kept instead.
        /// </summary>
        private static bool _rectInitialised;

        // Screen-space bounds of the own offer column, captured on the frame it was laid out.
        private static Rect _dropZone;
        /// <summary>
        /// Screen coordinates with the origin at the top left, as produced by
        /// GUIUtility.GUIToScreenRect.
        /// </summary>
        public static Rect DropZone => _dropZone;
        public static bool DropZoneKnown { get; private set; }

        /// <summary>
        /// Zero-sized while closed, so hit tests against it always fail.
        /// </summary>
        public static Rect PanelRect => IsOpen ? _rect : new Rect(0, 0, 0, 0);

        /// <summary>
        /// Releases the input claims and forgets the drop zone, but keeps the window position.
        /// </summary>
        public static void ResetSession()
        {
            DropZoneKnown = false;
            _dropZone = new Rect(0, 0, 0, 0);
            UIFocus.SetWantsCursor(WindowId, false);
            UIFocus.SetBlocksGameInput(WindowId, false);
        }

        /// <summary>
        /// Sets the input claims without drawing, using the same condition Draw uses.
        /// </summary>
        public static void PumpInputClaim()
        {
            bool live = SessionState.IsLive && IsOpen;
            UIFocus.SetWantsCursor(WindowId, live);
            UIFocus.SetBlocksGameInput(WindowId, live);
        }

        /// <summary>
        /// Centres the window on screen. If Size returns 620×480 on a 1920×1080 screen, the rect
        /// starts at (650,300). Config is not written here; CommitPositionIfSettled saves the new
        /// position on a later Draw.
        /// </summary>
        public static void BringToFront()
        {
            Vector2 size = Size();
            _rectInitialised = true;
            _rect = new Rect((Screen.width - size.x) * 0.5f,
                             (Screen.height - size.y) * 0.5f,
                             size.x, size.y);
            ClampToScreen();
        }

        public static void Draw()
        {
            // The claims are released on every pass while the window is hidden, so the cursor and
            // game input come back as soon as the trade ends.
            if (!SessionState.IsLive || !IsOpen)
            {
                DropZoneKnown = false;
                UIFocus.SetWantsCursor(WindowId, false);
                UIFocus.SetBlocksGameInput(WindowId, false);
                return;
            }

            ConfigManager.ApplyTheme();

            UIFocus.SetWantsCursor(WindowId, true);
            UIFocus.SetBlocksGameInput(WindowId, true);

            Vector2 size = Size();
            // The first open after startup restores the saved position.
            if (!_rectInitialised)
            {
                _rectInitialised = true;
                _rect = new Rect(ConfigManager.tradeWindowX.Value,
                                 ConfigManager.tradeWindowY.Value,
                                 size.x, size.y);
            }
            // Size is recomputed every pass so screen resizes and scale changes take effect, while
            // the position is kept.
            _rect.width = size.x;
            _rect.height = size.y;

            // GUI.Window returns the rect as moved by the DragWindow area.
            _rect = GUI.Window(GuiWindowId, _rect, DrawWindow,
                GUIContent.none, GUIStyle.none);

            ClampToScreen();
            CommitPositionIfSettled();
        }

        /// <summary>
        /// The scaled base size, capped at 60% of the screen width and 70% of its height. On an
        /// 800×600 screen with S(620)=620, the width is min(620,480)=480.
        /// </summary>
        private static Vector2 Size() => new Vector2(
            Mathf.Min(GiltFrameTheme.S(620f), Screen.width * 0.6f),
            Mathf.Min(GiltFrameTheme.S(480f), Screen.height * 0.7f));

        private static void ClampToScreen()
        {
            // Skipped while the screen has no size, where the clamp bounds would be inverted.
            if (Screen.width < 1 || Screen.height < 1) return;
            // Keep enough of the window on screen to grab it again after a resize.
            float grip = GiltFrameTheme.S(28f);
            // With a width of 480, a grip of 28 and a 1920-wide screen, x stays within
            // [-452,1892], so at least 28 pixels stay visible on either side. y never goes above
            // 0, which keeps the title bar reachable.
            _rect.x = Mathf.Clamp(_rect.x, -_rect.width + grip, Screen.width - grip);
            _rect.y = Mathf.Clamp(_rect.y, 0f, Mathf.Max(0f, Screen.height - grip));
        }

        /// <summary>
        /// Starts as NaN so the first comparison fails and the first settled position is written.
        /// </summary>
        private static Vector2 _committedPos = new Vector2(float.NaN, float.NaN);
        private static void CommitPositionIfSettled()
        {
            // Nothing is written while the left button is held, so dragging does not save to
            // config on every frame.
            if (Input.GetMouseButton(0)) return;
            if (_committedPos.x == _rect.x && _committedPos.y == _rect.y) return;
            _committedPos = new Vector2(_rect.x, _rect.y);
            ConfigManager.tradeWindowX.Value = _rect.x;
            ConfigManager.tradeWindowY.Value = _rect.y;
        }

        private static void DrawWindow(int id)
        {
            // Cleared at the start of every window pass; only DrawTable sets it again.
            DropZoneKnown = false;

            // Window-local coordinates, since GUI.Window offsets everything drawn in this
            // callback.
            Rect b = new Rect(0f, 0f, _rect.width, _rect.height);
            GiltFrameTheme.DrawPanelFill(b);
            IxtalixTrim.DrawFrame(b);

            string title = TradeRpc.State == TradeRpc.Phase.Invited
                ? "TRADE REQUEST"
                : "TRADE — " + TradeRpc.PartnerName.ToUpperInvariant();
            GiltFrameTheme.DrawShadowed(new Rect(32f, 26f,
                b.width - 36f - 28f,
                GiltFrameTheme.TitleHeight - 20f), title, GiltFrameTheme.Title);

            // Only the title band is a drag handle, so the body's buttons still receive clicks.
            GUI.DragWindow(new Rect(0, 0, b.width, 18f + GiltFrameTheme.TitleHeight));

            GiltFrameTheme.DrawRule(new Rect(40f,
                18f + GiltFrameTheme.TitleHeight - 12f,
                b.width - 80f, 1f));

            Rect body = GiltFrameTheme.Body(b);
            // Any phase not named here, including an active trade, shows the offer table.
            switch (TradeRpc.State)
            {
                case TradeRpc.Phase.Invited:
                    DrawInvitePrompt(body);
                    break;

                case TradeRpc.Phase.Inviting:
                    DrawWaiting(body, "Waiting for " + TradeRpc.PartnerName + " to answer...");
                    break;

                case TradeRpc.Phase.Settling:
                    DrawWaiting(body, "Both sides confirmed. The server is holding the goods and completing the swap.");
                    break;

                default:
                    DrawTable(body, b);
                    break;
            }

            // The status line is drawn in every phase.
            GiltFrameTheme.DrawShadowed(GiltFrameTheme.FooterLine(b), TradeRpc.Status, GiltFrameTheme.Footer);
        }

        private static void DrawInvitePrompt(Rect body)
        {
            float row = GiltFrameTheme.S(30f);
            float gap = GiltFrameTheme.S(10f);

            GUI.Label(new Rect(body.x, body.y, body.width, row * 2f),
                TradeRpc.PartnerName + " wants to trade with you.", GiltFrameTheme.Header);

            // The two buttons share the width left after one gap.
            float w = (body.width - gap) * 0.5f;
            float y = body.y + row * 2f + gap;

            if (GUI.Button(new Rect(body.x, y, w, row), "Accept", GiltFrameTheme.Primary))
                TradeRpc.AcceptInvite();

            if (GUI.Button(new Rect(body.x + w + gap, y, w, row), "Decline", GiltFrameTheme.Button))
                TradeRpc.DeclineInvite();
        }

        private static void DrawWaiting(Rect body, string message)
        {
            float row = GiltFrameTheme.S(30f);

            GUI.Label(new Rect(body.x, body.y, body.width, body.height - row * 2f),
                message, GiltFrameTheme.Note);

            // Only the Inviting phase offers a Cancel button; other phases that reach here show
            // the message alone.
            if (TradeRpc.State != TradeRpc.Phase.Inviting) return;

            if (GUI.Button(new Rect(body.x, body.yMax - row, body.width, row),
                    "Cancel", GiltFrameTheme.Button))
                TradeRpc.Cancel("changed their mind");
        }

        private static void DrawTable(Rect body, Rect win)
        {
            float rowH = GiltFrameTheme.S(26f);
            float gap = GiltFrameTheme.S(10f);
            float header = GiltFrameTheme.S(22f);
            float footer = GiltFrameTheme.S(30f);

            float colW = (body.width - gap) * 0.5f;
            float tableY = body.y + header + GiltFrameTheme.S(4f);
            // Leaves room for the header, two footer buttons and three gaps. With a body height of
            // 400, a header of 22, a footer of 30 and a gap of 10, tableH is 400-22-60-30=288.
            float tableH = body.height - header - footer * 2f - gap * 3f;

            GiltFrameTheme.DrawShadowed(new Rect(body.x, body.y, colW, header),
                MyReadyMark() + "YOU OFFER", GiltFrameTheme.Header);

            Rect mine = new Rect(body.x, tableY, colW, tableH);
            GiltFrameTheme.DrawInset(mine);
            DrawMyOffer(mine, rowH);

            // Must be called inside the window callback, where the window's offset is still
            // applied to GUI coordinates.
            _dropZone = GUIUtility.GUIToScreenRect(mine);
            DropZoneKnown = true;

            GiltFrameTheme.DrawShadowed(new Rect(body.x + colW + gap, body.y, colW, header),
                TheirReadyMark() + TradeRpc.PartnerName.ToUpperInvariant() + " OFFERS",
                GiltFrameTheme.Header);

            Rect theirs = new Rect(body.x + colW + gap, tableY, colW, tableH);
            GiltFrameTheme.DrawInset(theirs);
            DrawTheirOffer(theirs, rowH);

            float y = tableY + tableH + gap;

            string readyLabel = TradeRpc.MyReady ? "✔ Confirmed — click to withdraw" : "Confirm this trade";
            GUIStyle readyStyle = TradeRpc.MyReady ? GiltFrameTheme.Primary : GiltFrameTheme.Button;
            if (GUI.Button(new Rect(body.x, y, body.width, footer), readyLabel, readyStyle))
                TradeRpc.SetReady(!TradeRpc.MyReady);
            y += footer + gap;

            if (GUI.Button(new Rect(body.x, y, body.width, footer), "Cancel trade", GiltFrameTheme.Button))
                TradeRpc.Cancel("cancelled");
        }

        private static string MyReadyMark() => TradeRpc.MyReady ? "✔  " : "";
        private static string TheirReadyMark() => TradeRpc.TheirReady ? "✔  " : "";

        private static void DrawMyOffer(Rect area, float rowH)
        {
            GUILayout.BeginArea(new Rect(area.x + 4, area.y + 4, area.width - 8, area.height - 8));

            if (TradeRpc.MyOffer.Count == 0)
            {
                GUILayout.Label(CarryingItem()
                    ? "Release here to offer it"
                    : "Drag items here from your inventory", GiltFrameTheme.Note);
            }

            for (int i = 0; i < TradeRpc.MyOffer.Count; i++)
            {
                GUILayout.BeginHorizontal();
                GUILayout.Label(TradeRpc.MyOffer[i].DisplayName(), GiltFrameTheme.Value,
                    GUILayout.Height(rowH));
                // Remove buttons are disabled while confirmed, and GUI.enabled is restored after
                // each row so later controls are not greyed out.
                GUI.enabled = !TradeRpc.MyReady;
                if (GUILayout.Button("×", GiltFrameTheme.Button, GUILayout.Width(GiltFrameTheme.S(26f)),
                        GUILayout.Height(rowH)))
                {
                    // Removing an item shifts the list, so the loop stops for this pass after
                    // closing its horizontal group to keep the layout groups balanced.
                    TradeRpc.RemoveFromOffer(i);
                    GUI.enabled = true;
                    GUILayout.EndHorizontal();
                    break;
                }
                GUI.enabled = true;
                GUILayout.EndHorizontal();
            }

            GUILayout.EndArea();

            if (CarryingItem() && area.Contains(GuiMouse()))
                GiltFrameTheme.DrawSelection(area);
        }

        private static void DrawTheirOffer(Rect area, float rowH)
        {
            GUILayout.BeginArea(new Rect(area.x + 4, area.y + 4, area.width - 8, area.height - 8));

            var list = TradeRpc.TheirOffer;
            if (list.Count == 0)
                GUILayout.Label("Nothing offered yet.", GiltFrameTheme.Note);

            for (int i = 0; i < list.Count; i++)
                GUILayout.Label(list[i].DisplayName(), GiltFrameTheme.Value, GUILayout.Height(rowH));

            GUILayout.EndArea();
        }

        /// <summary>
        /// An item counts as carried while the inventory GUI holds a drag object.
        /// </summary>
        private static bool CarryingItem()
        {
            var gui = InventoryGui.instance;
            return gui != null && gui.m_dragGo != null;
        }

        /// <summary>
        /// Input.mousePosition has its origin at the bottom left; GUI coordinates have it at the
        /// top left. On a 1080-high screen, y=100 becomes 980.
        /// </summary>
        private static Vector2 GuiMouse() =>
            new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y);
    }
}
