using BepInEx.Logging;
using VelriRen.Configuration;
using VelriRen.Layout;
using HarmonyLib;
using SharedUI;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace VelriRen.ChatOverhaul
{
    [HarmonyPatch]
    internal static class ChatWindowFix
    {
        static readonly ManualLogSource Log = global::BepInEx.Logging.Logger.CreateLogSource("VikingOS.ChatWindow");

        [HarmonyPatch(typeof(Chat), "Awake")]
        [HarmonyPostfix]
        static void Chat_Awake_Postfix(Chat __instance)
        {
            // The order matters: the root is recentred before the anchors and sizes are measured
            // against it. One exception skips the steps after it, and the failure is reported as a
            // health entry.
            try { NormaliseRoot(__instance); ApplyLogClip(__instance); FixAnchors(__instance); ApplyTextSize(__instance); }
            catch (System.Exception e)
            { Diagnostics.Health("Chat window", false, $"the chat box could not be restructured - resizing it may misplace the input line. Reason: {e.Message}"); Log.LogError(e.ToString()); }
        }

        static void NormaliseRoot(Chat chat)
        {
            if (chat == null || chat.m_output == null) return;
            // The output's parent is the chat window itself.
            RectTransform actor = chat.m_output.rectTransform.parent as RectTransform;
            if (actor == null) return;

            RectTransform bkg = null;
            foreach (Transform child in actor)
                if (child.name == "bkg" && child is RectTransform found) { bkg = found; break; }
            // Only a bkg child stretched over the full parent, within 0.001, shows where the
            // content really sits, so anything else is left untouched.
            if (bkg == null || (bkg.anchorMin - Vector2.zero).sqrMagnitude > 0.001f
                            || (bkg.anchorMax - Vector2.one).sqrMagnitude > 0.001f)
            {
                Diagnostics.Trace(() => "chat root not normalised: no full-stretch bkg child to measure the content displacement from.");
                return;
            }

            // For a full-stretch child, the mean of offsetMin and offsetMax is the offset of its
            // centre. Offsets of (10,20) and (30,40) give a shift of (20,30).
            Vector2 shift = (bkg.offsetMin + bkg.offsetMax) * 0.5f; // how far content is off the actor's centre
            // Anything under 0.5px is treated as already aligned, which keeps repeated Awake calls
            // from drifting.
            if (shift.sqrMagnitude < 0.25f) return;                 // already aligned

            // Moving the actor by the shift and each child by the opposite amount keeps everything
            // on screen where it was, but centres the actor's rect on its content.
            actor.anchoredPosition += shift;                        // actor shape untouched
            foreach (Transform child in actor)
                if (child is RectTransform rt) { rt.offsetMin -= shift; rt.offsetMax -= shift; }

            Diagnostics.Health("Chat window", true, $"chat root rect normalised onto its content (was displaced {shift.x:F0},{shift.y:F0})");
        }

        static void ApplyLogClip(Chat chat)
        {
            if (chat == null || chat.m_output == null) return;
            RectTransform actor = chat.m_output.rectTransform.parent as RectTransform;
            if (actor == null) return;
            // Clipping is on unless the config entry exists and is false.
            bool want = ConfigManager.chatLogClipped == null || ConfigManager.chatLogClipped.Value;

            RectMask2D mask = actor.GetComponent<RectMask2D>();
            if (mask == null)
            {
                // When clipping is off and no mask exists, none is added, so turning it off never
                // creates a component.
                if (!want) return;
                mask = actor.gameObject.AddComponent<RectMask2D>();
                Diagnostics.Health("Chat window", true, "chat log clipped to its box - history no longer spills past the frame");
            }
            mask.enabled = want;
        }

        public static void OnLogClipChanged()
        {
            try { ApplyLogClip(Chat.instance); }
            catch (System.Exception e) { Log.LogError($"applying the chat log clip failed (non-fatal). Reason: {e}"); }
        }

        static void FixAnchors(Chat chat)
        {
            if (chat == null || chat.m_input == null) return;
            RectTransform input = chat.m_input.transform as RectTransform;
            if (input == null) return;
            // Anchoring the input to the full bottom edge makes it stretch with the window width
            // instead of staying at a fixed spot.
            Reanchor(input, new Vector2(0f, 0f), new Vector2(1f, 0f));
            Diagnostics.Health("Chat window", true, "input line re-anchored - the chat box resizes as one window");
        }

        static void Reanchor(RectTransform rt, Vector2 newMin, Vector2 newMax)
        {
            RectTransform parent = rt.parent as RectTransform;
            if (parent == null) return;
            Vector2 size = parent.rect.size;
            // Moving an anchor by d in normalised units moves the edge by d times the parent size,
            // so the offsets are shifted back by the same amount. Moving anchorMax.x from 0.5 to 1
            // in a 400-wide parent subtracts 200 from offsetMax.x, and the rect keeps its place on
            // screen.
            Vector2 deltaMin = new Vector2((rt.anchorMin.x - newMin.x) * size.x, (rt.anchorMin.y - newMin.y) * size.y);
            Vector2 deltaMax = new Vector2((rt.anchorMax.x - newMax.x) * size.x, (rt.anchorMax.y - newMax.y) * size.y);
            Vector2 offMin = rt.offsetMin + deltaMin;
            Vector2 offMax = rt.offsetMax + deltaMax;
            rt.anchorMin = newMin;
            rt.anchorMax = newMax;
            // The offsets are applied after the anchors, because setting the anchors alone would
            // move the rect.
            rt.offsetMin = offMin;
            rt.offsetMax = offMax;
        }

        // -----------------------------------------------------------------
        //  Size
        //
        //  The input strip grows with the font, and the log is kept above it.
        // -----------------------------------------------------------------

        public static void ApplyTextSize(Chat chat)
        {
            if (chat == null) return;
            // Without a config entry the font falls back to 18, the grip size.
            float size = ConfigManager.chatTextSize != null ? ConfigManager.chatTextSize.Value : GripSize;
            if (chat.m_output != null) chat.m_output.fontSize = size;
            if (chat.m_input != null)
            {
                foreach (TMP_Text t in chat.m_input.GetComponentsInChildren<TMP_Text>(true)) t.fontSize = size;
                SizeInputToFont(chat, size);
            }
        }

        static void SizeInputToFont(Chat chat, float size)
        {
            RectTransform input = chat.m_input.transform as RectTransform;
            if (input == null) return;
            // The strip height is 1.35 times the font size plus 9, but never under 35.5. Size 18
            // gives 33.3, so it stays 35.5, while size 30 gives 49.5.
            float want = Mathf.Max(35.5f, size * 1.35f + 9f);
            input.offsetMax = new Vector2(input.offsetMax.x, input.offsetMin.y + want);

            // Keep the log's bottom edge above the input strip so the two don't paint over each
            // other when the font outgrows the 35.5px strip.
            if (chat.m_output == null) return;
            RectTransform output = chat.m_output.rectTransform;
            if (output.anchorMin.y > 0.001f)
                return; // the log is not anchored to the bottom, so it does not sit on the input strip
            // The 4px gap keeps the log's last line clear of the input strip's top edge. The log
            // is only ever pushed up, never lowered.
            float need = input.offsetMin.y + want + 4f;
            if (output.offsetMin.y < need)
                output.offsetMin = new Vector2(output.offsetMin.x, need);
        }

        public static void OnTextSizeChanged()
        {
            try { ApplyTextSize(Chat.instance); }
            catch (System.Exception e) { Log.LogError($"applying the chat text size failed (non-fatal). Reason: {e}"); }
        }

        // -----------------------------------------------------------------
        //  Resize grip
        // -----------------------------------------------------------------

        const float GripSize = 18f;
        static bool _resizing;
        static Vector2 _startMouse;

        public static bool Resizing => _resizing;

        /// <summary>
        /// Shows the chat input again and reactivates it, so typing resumes after a resize drag
        /// without clicking the field first.
        /// </summary>
        public static void RefocusInput()
        {
            Chat chat = Chat.instance;
            if (chat == null || chat.m_input == null) return;
            // Setting the timer to zero restarts the auto-hide countdown, so the window does not
            // vanish right after the drag.
            chat.m_hideTimer = 0f; // restart the auto-hide countdown
            chat.m_input.gameObject.SetActive(true);
            chat.m_input.ActivateInputField();
        }

        static LayoutTarget _chatTarget;

        static LayoutTarget ChatTarget()
        {
            Rect r; Vector2 u;
            // The cached target is reused only while it can still be measured. Otherwise it is
            // looked up again among the top-level (depth 0) chat targets.
            if (_chatTarget != null && LayoutEngine.TryGetScreenRect(_chatTarget, out r, out u)) return _chatTarget;
            foreach (LayoutTarget t in LayoutEngine.Targets)
                if (t.Category == "Chat" && t.Depth == 0) { _chatTarget = t; return t; }
            return null;
        }

        /// <summary>
        /// The chat window's layout target and its units per screen pixel; false when no chat
        /// target is registered or its screen rect cannot be measured.
        /// </summary>
        public static bool TryGetChatHandles(out LayoutTarget target, out Vector2 unitsPerPixel)
        {
            unitsPerPixel = Vector2.one;
            target = ChatTarget();
            Rect r;
            return target != null && LayoutEngine.TryGetScreenRect(target, out r, out unitsPerPixel);
        }

        /// <summary>
        /// The chat window's screen rect converted to GUI space (origin top-left); false when there
        /// is no registered chat target or its rect cannot be measured.
        /// </summary>
        public static bool TryGetChatGuiRect(out Rect gui)
        {
            gui = default;
            LayoutTarget t = ChatTarget();
            if (t == null) return false;
            Rect unity; Vector2 u;
            if (!LayoutEngine.TryGetScreenRect(t, out unity, out u)) return false;
            // GUI space has y pointing down from the top, so the top edge is the screen height
            // minus the rect's bottom and its height.
            gui = new Rect(unity.x, Screen.height - unity.y - unity.height, unity.width, unity.height);
            return true;
        }

        /// <summary>
        /// Draws the bottom-right resize grip of the chat window and handles dragging it.
        /// Does nothing without a registered chat layout target.
        /// </summary>
        public static void DrawGrip()
        {
            LayoutTarget target = ChatTarget();
            if (target == null) return;
            Rect unity; Vector2 unitsPerPixel;
            if (!LayoutEngine.TryGetScreenRect(target, out unity, out unitsPerPixel)) return;
            Rect gui = new Rect(unity.x, Screen.height - unity.y - unity.height, unity.width, unity.height);

            Rect grip = new Rect(gui.xMax - GripSize - 2f, gui.yMax - GripSize - 2f, GripSize, GripSize);
            GiltFrameTheme.DrawInset(grip);

            Event e = Event.current;
            if (e == null) return;
            // MouseDown starts a drag only on the grip itself. The event is consumed, so the click
            // does not fall through to the game.
            if (!_resizing && e.type == EventType.MouseDown && e.button == 0 && grip.Contains(e.mousePosition))
            { _resizing = true; _startMouse = e.mousePosition; e.Use(); return; }
            if (_resizing && e.type == EventType.MouseDrag && e.button == 0)
            {
                Vector2 delta = e.mousePosition - _startMouse;
                // The start point moves to the current mouse each frame, so each delta is the
                // change since the last drag event, not since the press.
                _startMouse = e.mousePosition;

                Vector2 pivot, size;
                if (!LayoutEngine.TryGetRectInfo(target, out pivot, out size)) return;
                float deltaW = delta.x * unitsPerPixel.x;
                float deltaH = delta.y * unitsPerPixel.y;
                // The second vector is passed according to the pivot, so the window grows right
                // and down from a fixed top-left corner. The y sign is flipped because GUI y
                // points down.
                Vector2 anchorCompensation = new Vector2(pivot.x * deltaW, -(1f - pivot.y) * deltaH);
                LayoutEngine.Resize(target, new Vector2(deltaW, deltaH), anchorCompensation);
                e.Use();
                return;
            }
            // The raw event type is also checked, since the release may arrive as an event already
            // consumed elsewhere or come outside the grip. Either way the drag ends and the layout
            // is committed.
            if (_resizing && (e.type == EventType.MouseUp || e.rawType == EventType.MouseUp))
            { _resizing = false; LayoutEngine.Commit(); RefocusInput(); e.Use(); }
        }
    }
}
