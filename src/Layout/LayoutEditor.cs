using System.Collections.Generic;
using VelriRen;
using VelriRen.Configuration;
using SharedUI;
using UnityEngine;

namespace VelriRen.Layout
{
    /// <summary>
    /// The layout editor (v0.11.0): pick up any panel and put it somewhere sensible.
    ///
    /// While it is open the world is still, so you can aim and click. A thin outline
    /// follows the panel under the mouse; click it and drag to move. Let go and that's
    /// where it stays.
    /// </summary>
    internal static class LayoutEditor
    {
        public const string WindowId = "VikingOS_LayoutEditor";

        private const float ScrollScaleStep = 0.05f;
        private const float KeyNudgeUnits = 1f;
        private const float QuarterTurn = 90f;
        private const float FineRotationStep = 15f;
        private const float GroupGrabBand = 10f;
        private const float GripSize = 14f;
        private const float MenuFlashSeconds = 4f;

        private static bool _active;
        public static bool Active => _active;

        private static bool _hoveredIsGroupGrab;
        private static bool _draggingIsGroupGrab;
        private static LayoutTarget _hovered;
        private static LayoutTarget _resizing;
        private static int _resizeH;
        private static int _resizeV;
        private static LayoutTarget _dragging;
        private static LayoutTarget _lastTouched;
        private static bool _pendingCommit;
        private static Rect _menuRect;
        private static Vector2 _dragStartMouse;
        private static Vector2 _dragStartOffset;
        private static Rect _dragStartRect;
        private static Vector2 _resizeStartMouse;
        private static Rect _resizeStartRect;
        private static Vector2 _resizeApplied;
        private static LayoutTarget _pinned;
        private static float _pinnedFlashUntil;

        // ====================================================================
        //  Menu selection
        // ====================================================================

        public static void OnMenuSelected(LayoutTarget target)
        {
            if (target == null) { return; }
            _lastTouched = target;
            _pinned = target;
            // Unscaled time keeps the flash running for its full four seconds even if game time is
            // paused.
            _pinnedFlashUntil = Time.unscaledTime + MenuFlashSeconds;
        }

        public static void ClearMenuSelection()
        {
            _pinned = null;
            _pinnedFlashUntil = 0f;
        }

        public static bool HasMenuSelection => _pinned != null;

        // ====================================================================
        //  Toggle
        // ====================================================================

        public static void Toggle() => SetActive(!_active);

        /// <summary>
        /// Open or close the editor.
        /// </summary>
        public static void SetActive(bool active)
        {
            if (_active == active) { return; }
            _active = active;
            _dragging = null;
            _hovered = null;
            ClearMenuSelection();

            UIFocus.SetWantsCursor(WindowId, active);

            // The world is still while this is open. Without BlocksGameInput the game
            // still reads the mouse underneath us and the character rotates on its own
            // while you drag.
            UIFocus.SetBlocksGameInput(WindowId, active);
            if (!active)
            {
                // Field focus is dropped before the save so a half-typed value cannot keep taking
                // keys after the editor closes.
                LayoutMenu.ForgetTextFocus();
                UIFocus.SetHasTextFocus(WindowId, false);
                Commit();
            }
            Diagnostics.Trace(() =>
                "layout editor " + (active ? "opened" : "closed"));
        }

        // ====================================================================
        //  Per-frame: toggle key
        // ====================================================================

        public static void Tick()
        {
            // Leaving the world must never leave the editor standing in front of the menu,
            // and a Commit() that landed in the frame we lost the player would write the
            // previous world's numbers into this one.
            if (_active && !SessionState.PlayerReady)
            {
                SetActive(false);
                return;
            }

            var key = ConfigManager.layoutEditorKey.Value;
            // KeyCode.None means no key is bound, so the editor cannot be toggled by key.
            if (key.MainKey != KeyCode.None && key.IsDown() && !TypingSomewhere())
            {
                Toggle();
                return;
            }

            // While game input is blocked the game no longer routes the Inventory and Map
            // keys itself, so they are handled here unless somebody is typing.
            if (!LayoutMenu.HasTextFocus && !UIFocus.HasTextFocus && UIFocus.BlocksGameInput)
            {
                HandlePanelKeys();
            }

            // Panel keys are routed before this check because input may be blocked while the
            // editor itself is closed.
            if (!_active) { return; }

            // The menu's own fields take the keys while they are being edited.
            if (LayoutMenu.HasTextFocus)
            {
                // While the menu's field has focus the window reports text focus, so scroll and
                // key edits do not fire during typing.
                UIFocus.SetHasTextFocus(WindowId, true);
                return;
            }
            UIFocus.SetHasTextFocus(WindowId, false);

            HandleScroll();
            HandleKeys();
        }

        private static void HandlePanelKeys()
        {
            if (ChatInputFocused() || Console.IsVisible()
                || TextInput.IsVisible() || Minimap.InTextInput() || Menu.IsVisible())
            {
                return;
            }

            if (ZInput.GetButtonDown("Inventory"))
            {
                // The button status is reset so the game does not also act on the same press.
                ZInput.ResetButtonStatus("Inventory");
                var gui = InventoryGui.instance;
                if (gui != null)
                {
                    if (InventoryGui.IsVisible())
                    {
                        gui.Hide();
                    }
                    else
                    {
                        // Show is called with no container; 1 is passed as it stands.
                        gui.Show(null, 1);
                    }
                }
            }

            if (ZInput.GetButtonDown("Map") && Minimap.instance != null)
            {
                ZInput.ResetButtonStatus("Map");
                Minimap.instance.SetMapMode(
                    Minimap.instance.m_mode == Minimap.MapMode.Large
                        ? Minimap.MapMode.Small : Minimap.MapMode.Large);
            }
        }

        private static bool TypingSomewhere()
        {
            // Our own fields are handled by the editor itself.
            if (LayoutMenu.HasTextFocus) { return false; }
            // A key that types a character must not toggle the editor while a text
            // field elsewhere is taking input.
            if (!ProducesNoCharacter(ConfigManager.layoutEditorKey.Value.MainKey))
            {
                if (UIFocus.HasTextFocus
                    || ChatInputFocused() || Console.IsVisible()
                    || TextInput.IsVisible() || Minimap.InTextInput())
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Only the chat's real input counts: the chat window being in view is not enough,
        /// the input field itself has to be focused.
        /// </summary>
        private static bool ChatInputFocused()
        {
            var chat = Chat.instance;
            return chat != null
                && chat.m_chatWindow != null
                && chat.m_chatWindow.gameObject.activeInHierarchy
                && chat.m_input != null
                && chat.m_input.isFocused;
        }

        private static bool ProducesNoCharacter(KeyCode key)
        {
            // Only F1 to F15 count as keys that type nothing; any other binding is blocked while
            // text is being entered elsewhere.
            return key >= KeyCode.F1 && key <= KeyCode.F15;
        }

        // ====================================================================
        //  Keys
        // ====================================================================

        /// <summary>
        /// Scale with the mouse wheel while the cursor is over a panel that can scale.
        /// </summary>
        private static void HandleScroll()
        {
            // A fresh hover wins; with the cursor off the panel the menu's selection still
            // scales it.
            LayoutTarget target = _hovered ?? _pinned;
            // A hovered panel that cannot scale blocks the wheel rather than passing it to the
            // pinned panel.
            if (target == null || !target.CanScale) { return; }
            float scroll = ZInput.GetMouseScrollWheel();
            if (Mathf.Approximately(scroll, 0f)) { return; }
            // Only the wheel's direction is used, so a fast scroll still moves one ScrollScaleStep
            // per event.
            Resize(target, Mathf.Sign(scroll) * ScrollScaleStep);
        }

        /// <summary>
        /// Keyboard fallback for when the cursor is not over the panel.
        ///
        /// Arrow keys nudge one unit. + / - resize, [ / ] rotate.
        /// </summary>
        private static void HandleKeys()
        {
            // The menu's selection wins; then the cursor; then the last panel touched,
            // so nudging keeps working when you keep your eyes on the numbers.
            LayoutTarget target = _pinned ?? _hovered ?? _lastTouched;
            if (target == null) { return; }

            if (ZInput.GetKeyDown(KeyCode.Equals) || ZInput.GetKeyDown(KeyCode.KeypadPlus))
            {
                Resize(target, ScrollScaleStep);
            }
            if (ZInput.GetKeyDown(KeyCode.Minus) || ZInput.GetKeyDown(KeyCode.KeypadMinus))
            {
                Resize(target, -ScrollScaleStep);
            }

            // Shift fine-turns in 15-degree steps; plain "[" / "]" turns a quarter.
            float rotStep = ZInput.GetKey(KeyCode.LeftShift) || ZInput.GetKey(KeyCode.RightShift)
                ? FineRotationStep : QuarterTurn;
            if (ZInput.GetKeyDown(KeyCode.LeftBracket))
            {
                Rotate(target, -rotStep);
            }
            if (ZInput.GetKeyDown(KeyCode.RightBracket))
            {
                Rotate(target, rotStep);
            }

            // Opposite arrows pressed in the same frame cancel, and a zero push ends the method
            // without marking a change.
            Vector2 push = Vector2.zero;
            if (ZInput.GetKeyDown(KeyCode.LeftArrow))  { push.x -= KeyNudgeUnits; }
            if (ZInput.GetKeyDown(KeyCode.RightArrow)) { push.x += KeyNudgeUnits; }
            if (ZInput.GetKeyDown(KeyCode.UpArrow))    { push.y += KeyNudgeUnits; }
            if (ZInput.GetKeyDown(KeyCode.DownArrow))  { push.y -= KeyNudgeUnits; }
            if (push == Vector2.zero) { return; }

            LayoutEngine.Nudge(target, push);
            _lastTouched = target;
            Touch(target);
        }

        private static void Resize(LayoutTarget target, float delta)
        {
            // The sum is handed to the engine as is; keeping the scale in range is left to
            // LayoutEngine.
            LayoutEngine.SetScale(target, LayoutEngine.GetScale(target) + delta);
            _lastTouched = target;
            Touch(target);
        }

        private static void Rotate(LayoutTarget target, float degrees)
        {
            LayoutEngine.SetRotation(target, LayoutEngine.GetRotation(target) + degrees);
            _lastTouched = target;
            Touch(target);
        }

        private static void Touch(LayoutTarget target)
        {
            // Every keyboard or finished mouse edit is kept on screen and marked for saving on the
            // next commit.
            LayoutEngine.ClampToScreen(target);
            _pendingCommit = true;
        }

        private static void Commit()
        {
            // The commit is skipped when nothing changed, so closing the editor untouched writes
            // nothing.
            if (!_pendingCommit) { return; }
            _pendingCommit = false;
            LayoutEngine.Commit();
        }

        // ====================================================================
        //  Drawing
        // ====================================================================

        public static void Draw()
        {
            if (!_active || !SessionState.PlayerReady) { return; }
            ConfigManager.ApplyTheme();

            // OnGUI can run several passes a frame; the handles are measured once per frame.
            if (_handlesBuiltOnFrame != Time.frameCount) { RebuildHandles(); }

            // The menu's rect is read before mouse handling so clicks on the menu are excluded.
            _menuRect = LayoutMenu.CurrentRect;
            HandleMouse();
            DrawHandles();
            LayoutMenu.Draw();
        }

        private struct Handle
        {
            public LayoutTarget Target;
            public Rect GuiRect;
            public Vector2 UnitsPerPixel;
        }

        /// <summary>
        /// Smallest edge kept on a panel's hit box so a tiny panel can still be grabbed.
        /// </summary>
        private const float HandleMinSize = 24f;
        private static readonly List<Handle> _handles = new List<Handle>();
        private static int _handlesBuiltOnFrame = -1;

        /// <summary>
        /// Measures every layout target's screen rectangle in GUI coordinates.
        /// </summary>
        private static void RebuildHandles()
        {
            _handlesBuiltOnFrame = Time.frameCount;
            _handles.Clear();
            foreach (LayoutTarget target in LayoutEngine.Targets)
            {
                if (!LayoutEngine.TryGetScreenRect(target, out Rect screenRect, out Vector2 unitsPerPixel))
                {
                    continue;
                }
                // Screen rectangles come with y measured from the bottom; IMGUI measures from the
                // top, so y becomes Screen.height - yMax.
                Rect gui = new Rect(screenRect.x, Screen.height - screenRect.yMax, screenRect.width, screenRect.height);
                if (gui.width < HandleMinSize)
                {
                    // A small panel's hit box is widened around its centre to HandleMinSize.
                    // Example: a 10-wide panel at x 100 becomes 24 wide at x 93.
                    gui.x -= (HandleMinSize - gui.width) * 0.5f;
                    gui.width = HandleMinSize;
                }
                if (gui.height < HandleMinSize)
                {
                    gui.y -= (HandleMinSize - gui.height) * 0.5f;
                    gui.height = HandleMinSize;
                }
                _handles.Add(new Handle
                {
                    Target = target,
                    GuiRect = gui,
                    UnitsPerPixel = unitsPerPixel
                });
            }
        }

        /// <summary>
        /// Hover, pick-up, drag and release. A click inside the editor's own menu is never
        /// a pick-up click.
        /// </summary>
        private static void HandleMouse()
        {
            Event e = Event.current;
            Vector2 mouse = e.mousePosition;

            // While the cursor is over the editor's menu, hover is cleared and no pick-up happens;
            // a drag or resize already underway keeps going so it can leave the menu.
            if (_dragging == null && _resizing == null && _menuRect.Contains(mouse)) { _hovered = null; return; }

            // A click anywhere outside the menu takes the keyboard focus away from its fields.
            if (e.type == EventType.MouseDown && LayoutMenu.HasTextFocus)
            {
                GUI.FocusControl(null);
                LayoutMenu.ForgetTextFocus();
            }

            // An active resize owns all mouse events until the button is released.
            if (_resizing != null)            { HandleResizeDrag(e, mouse); return; }

            // The grips of the panel already being worked on win; then a group's border;
            // then the smallest target under the cursor.
            if (_dragging == null)
            {
                // Grips are tested before hover so a grip overlapping another panel starts a
                // resize instead of a move.
                if (e.type == EventType.MouseDown && e.button == 0 && TryStartResize(mouse))
                {
                    e.Use();
                    return;
                }

                _hovered = null;
                _hoveredIsGroupGrab = false;
                bool sectionMode = SectionModeWanted(e);
                float best = float.MaxValue;
                if (!sectionMode)
                {
                    float band = GiltFrameTheme.S(GroupGrabBand);
                    // Among group borders under the cursor the smallest group wins, so a nested
                    // group is picked over the group around it.
                    for (int i = 0; i < _handles.Count; i++)
                    {
                        if (!_handles[i].Target.IsGroup) { continue; }
                        if (OnBorder(_handles[i].GuiRect, mouse, band)
                            && _handles[i].GuiRect.width * _handles[i].GuiRect.height < best)
                        {
                            best = _handles[i].GuiRect.width * _handles[i].GuiRect.height;
                            _hovered = _handles[i].Target;
                            _hoveredIsGroupGrab = true;
                        }
                    }
                }

                if (_hovered == null)
                {
                    best = float.MaxValue;
                    for (int i = 0; i < _handles.Count; i++)
                    {
                        // Among targets containing the cursor, the smallest area wins, so a small
                        // panel on top of a large one stays reachable.
                        if (_handles[i].GuiRect.Contains(mouse)
                            && _handles[i].GuiRect.width * _handles[i].GuiRect.height < best)
                        {
                            best = _handles[i].GuiRect.width * _handles[i].GuiRect.height;
                            _hovered = _handles[i].Target;
                        }
                    }
                    // In section mode the panel's owning group is grabbed instead.
                    if (sectionMode) { _hovered = SectionOf(_hovered); }
                    _hoveredIsGroupGrab = _hovered != null && _hovered.IsGroup;
                }
                // The menu's selection overrides hover whenever the cursor is inside it, so a
                // pinned panel under a smaller one can still be dragged.
                if (_pinned != null)
                {
                    Handle h = HandleFor(_pinned);
                    // A zero-width rect means the pinned target has no measured handle this frame,
                    // and HandleFor returned the empty fallback.
                    if (h.GuiRect.width > 0f && h.GuiRect.Contains(mouse))
                    {
                        _hovered = _pinned;
                        _hoveredIsGroupGrab = _pinned.IsGroup;
                    }
                }
            }

            switch (e.type)
            {
                case EventType.MouseDown:
                    if (_hovered != null && e.button == 0)
                    {
                        // Grabbing a different panel drops the menu's pin; grabbing the pinned one
                        // keeps it.
                        if (!ReferenceEquals(_hovered, _pinned)) { _pinned = null; }
                        _dragging = _hovered;
                        _draggingIsGroupGrab = _hoveredIsGroupGrab;
                        _lastTouched = _hovered;
                        LayoutMenu.Select(_hovered);
                        _dragStartMouse = mouse;
                        _dragStartOffset = LayoutEngine.GetOffset(_hovered);
                        _dragStartRect = HandleFor(_hovered).GuiRect;
                        LayoutSnap.Build(_hovered, null);
                        e.Use();
                    }
                    // A left click on empty space lets go of the selection.
                    else if (_hovered == null && e.button == 0 && (_pinned != null || _lastTouched != null))
                    {
                        ClearMenuSelection();
                        _lastTouched = null;
                        LayoutMenu.Select(null);
                        e.Use();
                    }
                    else if (_hovered != null && e.button == 1)
                    {
                        // Right click resets the hovered panel and saves at once rather than
                        // waiting for the editor to close.
                        LayoutEngine.Reset(_hovered);
                        _pendingCommit = true;
                        Commit();
                        e.Use();
                    }
                    break;

                case EventType.MouseDrag:
                    if (_dragging != null)
                    {
                        Vector2 delta = mouse - _dragStartMouse;

                        // Snap the live rectangle on every drag event, measured from where
                        // the drag started.
                        LayoutSnap.Clear();
                        if (LayoutSnap.Wanted(e))
                        {
                            // The trial box is the starting rectangle moved by the raw delta;
                            // snapping adjusts the delta so that box lines up with guides.
                            Rect trial = new Rect(_dragStartRect.x + delta.x, _dragStartRect.y + delta.y,
                                _dragStartRect.width, _dragStartRect.height);
                            delta += LayoutSnap.ForBox(trial);
                        }

                        Handle live = HandleFor(_dragging);
                        // The target offset is measured from the drag's start rather than
                        // accumulated per event, so rounding does not drift over a long drag;
                        // Nudge then receives only the remaining difference from the current
                        // offset.
                        Vector2 target = _dragStartOffset
                            + new Vector2(delta.x * live.UnitsPerPixel.x, -delta.y * live.UnitsPerPixel.y);
                        LayoutEngine.Nudge(_dragging, target - LayoutEngine.GetOffset(_dragging));
                        _pendingCommit = true;
                        e.Use();
                    }
                    break;

                case EventType.MouseUp:
                    if (_dragging != null)
                    {
                        Diagnostics.Trace(() =>
                            "layout editor: moved " + _dragging.Label + " to offset "
                            + LayoutEngine.GetOffset(_dragging));
                        Touch(_dragging);
                        _dragging = null;
                        LayoutSnap.Clear();
                        Commit();
                        e.Use();
                    }
                    break;
            }
        }

        // The grips belong to whatever is being worked on, most specific first.
        private static LayoutTarget GripOwner()
        {
            // The grips follow the most specific thing being worked on: an active resize, then a
            // drag, then hover, then the menu selection, then the last panel touched.
            return _resizing ?? _dragging ?? _hovered ?? _pinned ?? _lastTouched;
        }

        private static Rect GripRect(Rect box, int h, int v)
        {
            float g = GiltFrameTheme.S(GripSize);
            float x = h == 1 ? box.xMax - g : box.xMin;
            // v == 1 places the grip at the top, v == 0 at the bottom, in GUI coordinates where
            // yMin is the top edge.
            float y = v == 1 ? box.yMin : box.yMax - g;
            return new Rect(x, y, g, g);
        }

        private static bool TryStartResize(Vector2 mouse)
        {
            LayoutTarget target = GripOwner();
            if (target == null) { return false; }
            Handle h = HandleFor(target);
            // A null Target means the lookup found no handle and this is not a real panel.
            if (h.Target == null) { return false; }

            for (int cx = 0; cx <= 1; cx++)
            {
                for (int cy = 0; cy <= 1; cy++)
                {
                    if (!GripRect(h.GuiRect, cx, cy).Contains(mouse)) { continue; }
                    _resizing = target;
                    _resizeH = cx;
                    _resizeV = cy;
                    _lastTouched = target;
                    _resizeStartMouse = mouse;
                    _resizeStartRect = h.GuiRect;
                    _resizeApplied = Vector2.zero;
                    LayoutSnap.Build(target, null);
                    return true;
                }
            }
            return false;
        }

        private static void HandleResizeDrag(Event e, Vector2 mouse)
        {
            switch (e.type)
            {
                case EventType.MouseDrag:
                    Vector2 delta = mouse - _resizeStartMouse;
                    LayoutSnap.Clear();
                    if (LayoutSnap.Wanted(e))
                    {
                        float ex = (_resizeH == 1 ? _resizeStartRect.xMax : _resizeStartRect.xMin) + delta.x;
                        // Snapping works on the edge being dragged: the grip's corner of the
                        // starting rectangle plus the mouse delta, so the snap offset is added to
                        // the raw delta.
                        float ey = (_resizeV == 1 ? _resizeStartRect.yMin : _resizeStartRect.yMax) + delta.y;
                        delta += LayoutSnap.ForEdges(ex, ey);
                    }
                    // GUI height runs downward, so flip the vertical sign.
                    Handle h = HandleFor(_resizing);
                    float pixelsX = delta.x * h.UnitsPerPixel.x;
                    // GUI y runs downward and layout units run upward, so the vertical pixel delta
                    // is negated before scaling by units per pixel.
                    float pixelsY = -delta.y * h.UnitsPerPixel.y;
                    // A right or top grip grows the panel as the mouse moves outward; a left or
                    // bottom grip grows it as the mouse moves the other way, hence the sign flip
                    // for grip 0.
                    Vector2 dragged = new Vector2(_resizeH == 1 ? pixelsX : -pixelsX,
                        _resizeV == 1 ? pixelsY : -pixelsY);

                    // Resize is applied in increments: _resizeApplied holds the total already sent
                    // to the engine for this drag, so each event passes only the change since the
                    // last one. Example: a drag reaching 10 then 14 units sends 10, then 4.
                    Vector2 step = dragged - _resizeApplied;
                    // No movement since the last event still consumes the event, so it does not
                    // fall through to other IMGUI controls.
                    if (step == Vector2.zero) { e.Use(); break; }

                    // The step is committed to _resizeApplied only when the rect info is
                    // available; otherwise the next event retries the whole accumulated amount.
                    if (LayoutEngine.TryGetRectInfo(_resizing, out Vector2 pivot, out Vector2 currentSize))
                    {
                        _resizeApplied = dragged;
                        // The size change is weighted by the pivot so the opposite edge stays put.
                        // With pivot.x 0.5 and a right-grip step of 8 units, dSize.x is 4; with
                        // the left grip it is -(1 - 0.5) * 8 = -4.
                        Vector2 dSize = new Vector2(
                            step.x * (_resizeH == 1 ? pivot.x : -(1f - pivot.x)),
                            step.y * (_resizeV == 1 ? pivot.y : -(1f - pivot.y)));
                        LayoutEngine.Resize(_resizing, step, dSize);
                        _pendingCommit = true;
                        e.Use();
                    }
                    break;

                case EventType.MouseUp:
                    Diagnostics.Trace(() =>
                        "layout editor: resized " + _resizing.Label + " to "
                        + LayoutEngine.GetSize(_resizing));
                    Touch(_resizing);
                    _resizing = null;
                    _resizeApplied = Vector2.zero;
                    LayoutSnap.Clear();
                    Commit();
                    e.Use();
                    break;
            }
        }

        /// <summary>Section mode (a GROUP is grabbed whole) follows the config setting, on
        /// when it is missing; holding shift inverts it. One check used everywhere the mode
        /// matters.</summary>
        private static bool SectionModeWanted(Event e)
        {
            bool sectionSetting = ConfigManager.layoutSectionMode == null || ConfigManager.layoutSectionMode.Value;
            // Holding shift flips section mode either way: with the setting on, shift grabs single
            // panels; with it off, shift grabs whole groups. A null event counts as no shift.
            bool shiftHeld = e != null && e.shift;
            return sectionSetting != shiftHeld;
        }

        /// <summary>
        /// The group a target belongs to: a group whose id is a path prefix of the
        /// target's id. A target that no group owns maps to itself.
        /// </summary>
        public static LayoutTarget SectionOf(LayoutTarget target)
        {
            if (target == null) { return null; }
            LayoutTarget best = target.IsGroup ? target : null;
            for (int i = 0; i < _handles.Count; i++)
            {
                LayoutTarget owner = _handles[i].Target;
                if (ReferenceEquals(owner, target) || !owner.IsGroup) { continue; }
                // The separator is included in the prefix so that "a/bc" is not taken as inside a
                // group "a/b".
                if (!target.Id.StartsWith(owner.Id + "/", System.StringComparison.Ordinal)) { continue; }
                // The shallowest owning group is chosen, so a panel maps to its outermost section.
                if (best == null || owner.Depth < best.Depth) { best = owner; }
            }
            // With no group owning it, a target that is not a group maps to itself.
            return best ?? target;
        }

        /// <summary>True when the cursor is on the BORDER, not merely inside: within
        /// <paramref name="band"/> of any edge of the rectangle.</summary>
        private static bool OnBorder(Rect r, Vector2 p, float band)
        {
            // Only points inside the rectangle count; the band is measured inward from each edge.
            if (!r.Contains(p)) { return false; }
            return p.x - r.xMin <= band || r.xMax - p.x <= band
                || p.y - r.yMin <= band || r.yMax - p.y <= band;
        }

        private static Handle HandleFor(LayoutTarget target)
        {
            for (int i = 0; i < _handles.Count; i++)
            {
                if (ReferenceEquals(_handles[i].Target, target)) { return _handles[i]; }
            }
            // The fallback has a zero rect and one unit per pixel, so callers see no handle but
            // conversions do not multiply by zero.
            return new Handle { Target = target, UnitsPerPixel = Vector2.one };
        }

        private static void DrawGrips()
        {
            LayoutTarget target = GripOwner();
            if (target == null) { return; }
            Handle h = HandleFor(target);
            if (h.Target == null) { return; }

            for (int cx = 0; cx <= 1; cx++)
            {
                for (int cy = 0; cy <= 1; cy++)
                {
                    Rect g = GripRect(h.GuiRect, cx, cy);
                    bool active = ReferenceEquals(_resizing, target) && _resizeH == cx && _resizeV == cy;
                    GiltFrameTheme.DrawFill(g, active ? GiltFrameTheme.MetalBright(0.95f) : GiltFrameTheme.Metal(0.55f));
                    GiltFrameTheme.DrawOutline(g, GiltFrameTheme.MetalDeep(0.9f), 1f);
                }
            }
        }

        private static void DrawHandles()
        {
            foreach (Handle handle in _handles)
            {
                bool dragging = ReferenceEquals(handle.Target, _dragging);
                bool hovered = ReferenceEquals(handle.Target, _hovered);

                // Modified panels stay outlined in green so you can see what you have done.
                bool customised = LayoutEngine.IsCustomised(handle.Target);

                Color fill = dragging ? GiltFrameTheme.Metal(0.30f)
                    : hovered ? GiltFrameTheme.Metal(0.18f)
                    : customised ? new Color(0.40f, 0.90f, 0.50f, 0.08f)
                    : new Color(1f, 1f, 1f, 0.020f);
                Color edge = dragging || hovered ? GiltFrameTheme.Metal(0.95f)
                    : customised ? new Color(0.40f, 0.90f, 0.50f, 0.45f)
                    : new Color(1f, 1f, 1f, 0.14f);

                GiltFrameTheme.DrawFill(handle.GuiRect, fill);

                // A GROUP gets a red border: the border is what you grab.
                if (handle.Target.IsGroup)
                {
                    bool handleLive = (dragging && _draggingIsGroupGrab)
                        || (hovered && _hoveredIsGroupGrab);
                    Color border = handleLive
                        ? new Color(1.00f, 0.35f, 0.30f, 1f)
                        : new Color(0.85f, 0.20f, 0.18f, 0.70f);
                    GiltFrameTheme.DrawOutline(handle.GuiRect, border, handleLive ? 3f : 2f);
                }
                else
                {
                    GiltFrameTheme.DrawOutline(handle.GuiRect, edge, 1f);
                }
            }

            LayoutSnap.DrawGuides();

            // The handle that the menu is editing. Drawn after the others, so an
            // overlapping panel cannot paint over the one you asked for.
            if (_pinned != null)
            {
                Handle pinned = HandleFor(_pinned);
                if (pinned.GuiRect.width > 0f)
                {
                    GiltFrameTheme.DrawFill(pinned.GuiRect, GiltFrameTheme.Metal(0.18f));
                    GiltFrameTheme.DrawOutline(pinned.GuiRect, GiltFrameTheme.MetalBright(1f), 4f);

                    // A quick pulse for the first few seconds, so a selection from the
                    // menu still reads as "something was caught".
                    if (Time.unscaledTime < _pinnedFlashUntil)
                    {
                        float fade = 0.55f + 0.45f * Mathf.Sin(Time.unscaledTime * 8f);
                        // The pulse sits 9 pixels outside the outline, and its alpha swings
                        // between 0.1 and 1.0.
                        GiltFrameTheme.DrawOutline(new Rect(
                            pinned.GuiRect.x - 9f, pinned.GuiRect.y - 9f,
                            pinned.GuiRect.width + 18f, pinned.GuiRect.height + 18f),
                            GiltFrameTheme.Metal(fade), 3f);
                    }
                    GiltFrameTheme.DrawShadowed(
                        new Rect(pinned.GuiRect.x, pinned.GuiRect.yMax + 2f,
                            GiltFrameTheme.S(620f), GiltFrameTheme.S(20f)),
                        "SELECTED · " + _pinned.Label + " · drag it here, nudge it with the arrow keys, or click empty space to let go",
                        GiltFrameTheme.Value);
                }
            }

            DrawGrips();

            // The readout follows only a live resize, drag or hover, not the pin alone.
            LayoutTarget target = _resizing ?? _dragging ?? _hovered;
            if (target == null) { return; }

            Handle h = HandleFor(target);
            string readout = string.Format("{0}   x{1:0.##}", target.Label, LayoutEngine.GetScale(target));
            float rotation = LayoutEngine.GetRotation(target);
            // Rotation and offset are shown only when they differ from the default, which keeps
            // the readout short.
            if (!Mathf.Approximately(rotation, 0f)) { readout += string.Format("   {0:0}°", rotation); }
            Vector2 offset = LayoutEngine.GetOffset(target);
            if (offset != Vector2.zero) { readout += string.Format("   ({0:0.#}, {1:0.#})", offset.x, offset.y); }

            GiltFrameTheme.DrawShadowed(new Rect(h.GuiRect.x, h.GuiRect.y - GiltFrameTheme.S(20f),
                GiltFrameTheme.S(560f), GiltFrameTheme.S(20f)), readout, GiltFrameTheme.Value);
        }
    }
}
