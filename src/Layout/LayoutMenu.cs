/*
 * Draws the layout editor's floating panel with Unity's immediate-mode GUI, and turns clicks and
 * typed values into calls on LayoutEngine, LayoutPresets, LayoutDefaults and LayoutEditor. Draw is
 * the entry point on each GUI pass: it sizes the window, runs DrawWindow through GUI.Window,
 * clamps the window to the screen, saves its position to config and records text focus. DrawWindow
 * then lays out the search row, preset row, frame row, element list and details block from top to
 * bottom, each returning the next free y. All state is static, so the selection, search text,
 * scroll position and per-field typed text carry over between passes and between openings of the
 * panel.
 */
using System.Collections.Generic;
using VelriRen.Configuration;
using SharedUI;
using UnityEngine;

namespace VelriRen.Layout
{
    /// <summary>
    /// The floating panel that runs the layout editor: search, presets, frame style, the element list and the selected element's fields.
    /// </summary>
    internal static class LayoutMenu
    {
        /// <summary>
        /// Name in the preset box; _presetIndex is its position in LayoutPresets.Names when an
        /// arrow chose it, or -1 once the user types, so the next arrow starts again from the first
        /// or last name.
        /// </summary>
        private static string _presetName = string.Empty;
        private static int _presetIndex = -1;

        /// <summary>
        /// Every named text control starts with this prefix, which is how SampleTextFocus tells the
        /// panel's own fields from any other focused control.
        /// </summary>
        private const string ControlPrefix = "VikingOS.";
        private const string SearchFieldName = ControlPrefix + "LayoutSearch";
        private const string PresetFieldName = ControlPrefix + "PresetName";
        private static string _search = string.Empty;
        /// <summary>
        /// Draft text of the number boxes, keyed by the short field keys passed to Field ("x", "y",
        /// "w", "h", "s", "r"). It is cleared whenever the values could have changed from outside,
        /// so each box then re-seeds from the live layout.
        /// </summary>
        private static readonly Dictionary<string, string> _fieldText = new Dictionary<string, string>();
        /// <summary>
        /// Upper limit on list buttons per pass; matches beyond it are only counted in a note.
        /// </summary>
        private const int MaxRows = 160;
        private static readonly List<LayoutTarget> _filtered = new List<LayoutTarget>();
        /// <summary>
        /// Time.frameCount of the last filter rebuild; it starts at -1 so the first call always
        /// builds.
        /// </summary>
        private static int _filteredOnFrame = -1;
        private static readonly int GuiWindowId = "VikingOS_LayoutMenu".GetStableHashCode();
        /// <summary>
        /// NaN never compares equal, so the first settled pass always writes the position to
        /// config.
        /// </summary>
        private static Vector2 _committedPos = new Vector2(float.NaN, float.NaN);
        /// <summary>
        /// FrameStyles and FrameBlurbs are parallel arrays: the blurb at index i describes the
        /// style at index i, so both must keep the same length and order.
        /// </summary>
        private static readonly SharedUI.FrameStyle[] FrameStyles =
        {
            SharedUI.FrameStyle.Gilt, SharedUI.FrameStyle.Runic, SharedUI.FrameStyle.Serpent, SharedUI.FrameStyle.Ironbound
        };

        private static readonly string[] FrameBlurbs =
        {
            "polished rails, acanthus corners", "chiselled band, cut bind-runes",
            "braided strands, beast heads", "riveted straps, shield boss"
        };
        /// <summary>
        /// Status line under the preset row, shown until _presetMessageUntil, which is measured in
        /// unscaled time.
        /// </summary>
        private static string _presetMessage;
        private static float _presetMessageUntil;

        private static Vector2 _scroll;
        private static bool _changedOnly;
        private static LayoutTarget _selected;
        private static string _fieldOwnerId;
        private static bool _hasTextFocus;

        private const float ToggleButtonWidth = 30f;

        private static Rect _rect;
        /// <summary>
        /// The first Draw seeds _rect from the saved config position; after that the window keeps
        /// its own position.
        /// </summary>
        private static bool _rectInitialised;

        /// <summary>What the panel is currently editing.</summary>
        public static LayoutTarget Selected => _selected;

        /// <summary>
        /// Re-selecting the current target returns early, so typed drafts survive. Any real change
        /// drops the drafts and records which element owns the number boxes.
        /// </summary>
        public static void Select(LayoutTarget target)
        {
            if (_selected == target)
            {
                return;
            }

            _selected = target;
            _fieldText.Clear();
            _fieldOwnerId = target?.Id;
        }

        /// <summary>Picking something in the list also tells the editor.</summary>
        private static void SelectFromList(LayoutTarget target)
        {
            // The editor is told only when the pick came from the panel; Select alone updates just
            // this panel.
            Select(target);
            LayoutEditor.OnMenuSelected(target);
        }

        private static void Deselect()
        {
            // Clears the panel's selection and the editor's menu selection together.
            Select(null);
            LayoutEditor.ClearMenuSelection();
        }

        /// <summary>Back to a clean panel - nothing selected, nothing typed.</summary>
        public static void Reset()
        {
            _selected = null;
            _search = string.Empty;
            _changedOnly = false;
            _scroll = Vector2.zero;
            _fieldText.Clear();
            // Reloads the preset names so the arrows cycle through what is currently saved.
            LayoutPresets.Refresh();
            _presetMessage = null;
        }

        /// <summary>True while a text field in the panel has keyboard focus.</summary>
        public static bool HasTextFocus => _hasTextFocus;

        private static void SampleTextFocus()
        {
            // All three text controls (search, preset name and the number boxes) carry the
            // ControlPrefix, so one prefix test covers them, and the result is passed on to
            // UIFocus under the editor's key.
            string focused = GUI.GetNameOfFocusedControl();
            _hasTextFocus = !string.IsNullOrEmpty(focused) && focused.StartsWith(ControlPrefix, System.StringComparison.Ordinal);
            UIFocus.SetHasTextFocus("VikingOS_LayoutEditor", _hasTextFocus);
        }

        /// <summary>The panel closed while a field had focus - remember nothing.</summary>
        public static void ForgetTextFocus() => _hasTextFocus = false;

        public static Rect CurrentRect => _rect;

        /// <summary>Whether the panel is expanded. Kept in config.</summary>
        private static bool Open
        {
            // A missing config entry counts as open, and the setter then changes nothing, so the
            // panel stays expanded.
            get => ConfigManager.layoutMenuOpen == null || ConfigManager.layoutMenuOpen.Value;
            set
            {
                if (ConfigManager.layoutMenuOpen != null)
                {
                    ConfigManager.layoutMenuOpen.Value = value;
                }
            }
        }

        // Capped to the screen, and never narrower than the collapsed title bar.
        private static Vector2 ExpandedSize()
        {
            // Width is the smaller of S(560) and 45% of the screen, but never less than the
            // collapsed width; height is S(880) capped to the screen minus two insets. Example: a
            // 1000-pixel-wide screen limits the width to 450 unless S(560) is smaller or the title
            // bar needs more.
            float inset = GiltFrameTheme.S(24f);
            return new Vector2(
                Mathf.Max(CollapsedSize().x, Mathf.Min(GiltFrameTheme.S(560f), Screen.width * 0.45f)),
                Mathf.Min(GiltFrameTheme.S(880f), Screen.height - inset * 2f));
        }

        private static string TitleText => "Viking OS v0.11.0";

        // Title width plus the toggle, measured with the gilt style, so the toggle can never be cut short.
        private static Vector2 CollapsedSize()
        {
            // The fixed pixel amounts leave room for the frame border on either side of the title
            // and the toggle button.
            float titleWidth = GiltFrameTheme.Title.CalcSize(new GUIContent(TitleText)).x;
            return new Vector2(
                50f + titleWidth + GiltFrameTheme.S(ToggleButtonWidth) + 22f,
                36f + GiltFrameTheme.TitleHeight - 8f);
        }

        public static void Draw()
        {
            // The size is recomputed on every pass, so toggling Open or resizing the screen takes
            // effect at once; only the position persists in _rect.
            Vector2 size = Open ? ExpandedSize() : CollapsedSize();
            if (!_rectInitialised)
            {
                _rectInitialised = true;
                _rect = new Rect(ConfigManager.layoutMenuX.Value, ConfigManager.layoutMenuY.Value, size.x, size.y);
            }

            _rect.width = size.x;
            _rect.height = size.y;
            // GUI.Window returns the rect after any drag done inside DrawWindow, so clamping and
            // saving come after it.
            _rect = GUI.Window(GuiWindowId, _rect, DrawWindow, GUIContent.none, GUIStyle.none);
            ClampToScreen();
            CommitPositionIfSettled();
            // Focus is sampled after the window has drawn, so it reflects this pass's clicks.
            SampleTextFocus();
        }

        /// <summary>Keeps at least 28 scaled pixels of the panel on screen.</summary>
        private static void ClampToScreen()
        {
            // Skips clamping while the screen reports no size, which would otherwise give an empty
            // or inverted range.
            if (Screen.width < 1 || Screen.height < 1) return;

            float inset = GiltFrameTheme.S(28f);
            // x may go left until only the inset is visible, or right up to screen width minus the
            // inset. Example: width 560 and inset 28 allow x from -532 to Screen.width - 28. y
            // never goes above the top, so the title bar stays reachable.
            _rect.x = Mathf.Clamp(_rect.x, -_rect.width + inset, Screen.width - inset);
            _rect.y = Mathf.Clamp(_rect.y, 0f, Mathf.Max(0f, Screen.height - inset));
        }

        /// <summary>Saves the panel's position once the mouse is released and the panel has moved.</summary>
        private static void CommitPositionIfSettled()
        {
            // While the left button is held a drag may still be moving the window, so nothing is
            // saved mid-drag.
            if (Input.GetMouseButton(0))
            {
                return;
            }

            // An unchanged position skips the config write, so the values are written once per
            // move and not on every pass.
            if (_committedPos.x == _rect.x && _committedPos.y == _rect.y)
            {
                return;
            }

            _committedPos = new Vector2(_rect.x, _rect.y);
            ConfigManager.layoutMenuX.Value = _rect.x;
            ConfigManager.layoutMenuY.Value = _rect.y;
        }

        private static void DrawWindow(int id)
        {
            // Everything inside the window callback uses window-local coordinates, so the frame is
            // drawn at the origin.
            float w = _rect.width;
            float h = _rect.height;

            Rect local = new Rect(0f, 0f, w, h);
            GiltFrameTheme.DrawPanelFill(local);
            VelriRen.Skin.IxtalixTrim.DrawFrame(local);

            float toggle = GiltFrameTheme.S(ToggleButtonWidth);
            GiltFrameTheme.DrawShadowed(new Rect(32f, 26f, w - 36f - 14f - toggle - 10f, GiltFrameTheme.TitleHeight - 20f), TitleText, GiltFrameTheme.Title);

            // The toggle sits at the right of the title bar, and its arrow shows the current
            // state.
            if (GUI.Button(new Rect(w - 18f - toggle - 6f, 28f, toggle, GiltFrameTheme.TitleHeight - 20f), Open ? "▼" : "▲", GiltFrameTheme.Button))
            {
                Open = !Open;
            }

            // The drag strip stops short of the toggle's x, so clicking the toggle never starts a
            // drag.
            GUI.DragWindow(new Rect(0f, 0f, w - 18f - toggle - 10f, 18f + GiltFrameTheme.TitleHeight));

            // When collapsed, only the title bar is drawn.
            if (!Open)
            {
                return;
            }

            GiltFrameTheme.DrawRule(new Rect(40f, 18f + GiltFrameTheme.TitleHeight - 12f, w - 80f, 1f));
            DrawContents(local);
        }

        private static void DrawContents(Rect win)
        {
            // The list takes whatever height is left between the fixed rows above and the details
            // block below, but never less than S(120).
            Rect body = GiltFrameTheme.Body(win);
            float rowH = GiltFrameTheme.S(26f);
            float gap = GiltFrameTheme.S(8f);
            float y = body.y;
            float labelW = GiltFrameTheme.S(56f);
            float toggleW = GiltFrameTheme.S(112f);

            GUI.Label(new Rect(body.x, y, labelW, rowH), "Search", GiltFrameTheme.Header);
            GUI.SetNextControlName(SearchFieldName);
            // The search box is limited to 40 characters.
            _search = GUI.TextField(new Rect(body.x + labelW, y, body.width - labelW - toggleW - gap, rowH), _search ?? string.Empty, 40, GiltFrameTheme.Field);
            bool changedOnly = GUI.Toggle(new Rect(body.xMax - toggleW, y, toggleW, rowH), _changedOnly, "  Changed only", GiltFrameTheme.Note);
            if (changedOnly != _changedOnly)
            {
                _changedOnly = changedOnly;
                // Changing the filter resets the scroll, because the old offset may point past the
                // end of a shorter list.
                _scroll = Vector2.zero;
            }
            y += rowH + gap;

            y = DrawPresetRow(new Rect(body.x, y, body.width, rowH), rowH, gap);
            y = DrawFrameRow(new Rect(body.x, y, body.width, rowH), rowH, gap);

            string notice = Notice();
            // The notice's height is measured at full body width and added to the details block,
            // so the list shrinks to make room for it.
            float noticeH = notice == null ? 0f : GiltFrameTheme.Note.CalcHeight(new GUIContent(notice), body.width) + gap;
            float detailsH = DetailsHeight(rowH, gap) + noticeH;
            float listH = Mathf.Max(GiltFrameTheme.S(120f), body.height - (y - body.y) - detailsH - gap);

            Rect listArea = new Rect(body.x, y, body.width, listH);
            GiltFrameTheme.DrawInset(listArea);
            DrawList(listArea, rowH);
            y += listH + gap;

            DrawDetails(new Rect(body.x, y, body.width, detailsH), rowH, gap, notice, noticeH);

            // The footer hint switches with section mode, which counts as on when its config entry
            // is missing.
            bool sectionMode = ConfigManager.layoutSectionMode == null || ConfigManager.layoutSectionMode.Value;
            GiltFrameTheme.DrawShadowed(GiltFrameTheme.FooterLine(win),
                (sectionMode
                    ? "Drag moves the whole panel  ·  Shift+drag the piece inside it"
                    : "Drag moves a piece  ·  Shift+drag the whole panel  ·  red borders too")
                + "  ·  gold corners resize"
                + "  ·  Ctrl drags freehand  ·  click empty space to deselect"
                + "  ·  " + ConfigManager.layoutEditorKey.Value + " closes",
                GiltFrameTheme.Footer);
        }

        /// <summary>The frame row: arrows either side of the current frame style, which also steps on a click.</summary>
        private static float DrawFrameRow(Rect area, float rowH, float gap)
        {
            // Without the frame-style setting the row is skipped entirely and takes no height.
            if (ConfigManager.frameStyle == null) { return area.y; }

            float labelW = GiltFrameTheme.S(56f);
            float arrow = GiltFrameTheme.S(26f);
            float inner = GiltFrameTheme.S(4f);

            GUI.Label(new Rect(area.x, area.y, labelW, rowH), "Frame", GiltFrameTheme.Header);
            float x = area.x + labelW;

            int current = System.Array.IndexOf(FrameStyles, ConfigManager.frameStyle.Value);
            // A stored style that is not in FrameStyles is shown as the first entry, and stepping
            // starts from there.
            if (current < 0) { current = 0; }

            if (GUI.Button(new Rect(x, area.y, arrow, rowH), "◀", GiltFrameTheme.Button)) { Step(current, -1); }
            x += arrow + inner;

            float nameW = area.xMax - x - arrow - inner;
            string label = FrameStyles[current] + "  -  " + FrameBlurbs[current];
            // Clicking the style name steps forward, the same as the right arrow.
            if (GUI.Button(new Rect(x, area.y, nameW, rowH), label, GiltFrameTheme.Button)) { Step(current, +1); }
            x += nameW + inner;

            if (GUI.Button(new Rect(x, area.y, arrow, rowH), "▶", GiltFrameTheme.Button)) { Step(current, +1); }

            return area.y + rowH + gap;
        }

        private static void Step(int index, int by)
        {
            // Cycled rather than clamped, so either arrow can be used to get around.
            int next = ((index + by) % FrameStyles.Length + FrameStyles.Length) % FrameStyles.Length;
            ConfigManager.frameStyle.Value = FrameStyles[next];
        }

        /// <summary>
        /// The preset row: a name box with arrows that cycle through the saved names, then Save/Update, Load,
        /// Delete and Default.
        /// </summary>
        private static float DrawPresetRow(Rect area, float rowH, float gap)
        {
            float y = area.y;
            float labelW = GiltFrameTheme.S(56f);
            float arrow = GiltFrameTheme.S(26f);
            float button = GiltFrameTheme.S(64f);
            float inner = GiltFrameTheme.S(4f);

            GUI.Label(new Rect(area.x, y, labelW, rowH), "Preset", GiltFrameTheme.Header);
            float x = area.x + labelW;

            IReadOnlyList<string> names = LayoutPresets.Names;
            // The arrows are disabled when no presets exist; GUI.enabled is set back to true
            // around each control that must stay usable.
            GUI.enabled = names.Count > 0;
            if (GUI.Button(new Rect(x, y, arrow, rowH), "◀", GiltFrameTheme.Button)) { CyclePreset(-1); }
            x += arrow + inner;

            // The name box gets the width left after the label, both arrows and the four buttons.
            float nameW = area.xMax - x - arrow - inner - (button + inner) * 4f;
            GUI.enabled = true;
            GUI.SetNextControlName(PresetFieldName);
            string typed = GUI.TextField(new Rect(x, y, nameW, rowH), _presetName ?? string.Empty, 48, GiltFrameTheme.Field);
            // Typing detaches the name from the list position, so arrows restart from an end.
            if (typed != _presetName) { _presetName = typed; _presetIndex = -1; }
            x += nameW + inner;

            GUI.enabled = names.Count > 0;
            if (GUI.Button(new Rect(x, y, arrow, rowH), "▶", GiltFrameTheme.Button)) { CyclePreset(+1); }
            x += arrow + inner;

            GUI.enabled = true;
            bool nameEntered = !string.IsNullOrWhiteSpace(_presetName);
            // Save is relabelled Update when the typed name already exists; Load and Delete are
            // enabled only in that case.
            bool isSaved = nameEntered && LayoutPresets.Exists(_presetName);

            GUI.enabled = nameEntered;
            if (GUI.Button(new Rect(x, y, button, rowH), isSaved ? "Update" : "Save", GiltFrameTheme.Button))
            {
                Say(LayoutPresets.Save(_presetName, out string message), message);
            }
            x += button + inner;

            GUI.enabled = isSaved;
            if (GUI.Button(new Rect(x, y, button, rowH), "Load", GiltFrameTheme.Primary))
            {
                Say(LayoutPresets.Load(_presetName, out string message), message);
                // A load changes the layout under the number boxes, so their drafts are dropped to
                // re-seed from the new values.
                _fieldText.Clear();
            }
            x += button + inner;

            if (GUI.Button(new Rect(x, y, button, rowH), "Delete", GiltFrameTheme.Button))
            {
                Say(LayoutPresets.Delete(_presetName, out string message), message);
                _presetIndex = -1;
            }
            x += button + inner;

            GUI.enabled = true;
            if (GUI.Button(new Rect(x, y, button, rowH), "Default", GiltFrameTheme.Button))
            {
                // The message depends on whether a preset named "Default" exists, and is read
                // before Reapply runs.
                bool own = LayoutDefaults.OverridePresetPresent();
                LayoutDefaults.Reapply();
                _fieldText.Clear();
                Say(true, own
                    ? "Applying your saved \"Default\" preset."
                    : "Applying the shipped arrangement. Save a preset named \"Default\" to use your own instead.");
            }

            // GUI.enabled is global in IMGUI, so it is restored before any later control draws.
            GUI.enabled = true;
            y += rowH + gap;

            // The message row is drawn only while its timer runs, and it pushes the next row down
            // by its measured height.
            if (_presetMessage != null && Time.unscaledTime < _presetMessageUntil)
            {
                float messageH = GiltFrameTheme.Note.CalcHeight(new GUIContent(_presetMessage), area.width);
                GUI.Label(new Rect(area.x, y, area.width, messageH), _presetMessage, GiltFrameTheme.Note);
                y += messageH + gap;
            }
            return y;
        }

        private static void CyclePreset(int direction)
        {
            IReadOnlyList<string> names = LayoutPresets.Names;
            if (names.Count == 0) { return; }
            // From no position, the right arrow starts at the first name and the left at the last;
            // otherwise the index wraps. Example with 3 names: index 2 plus 1 gives (2 + 1 + 3) %
            // 3 = 0.
            if (_presetIndex < 0 || _presetIndex >= names.Count) { _presetIndex = direction > 0 ? 0 : names.Count - 1; }
            else { _presetIndex = (_presetIndex + direction + names.Count) % names.Count; }
            _presetName = names[_presetIndex];
            // Dropping focus lets the name box show the new name; IMGUI keeps its own edit buffer
            // while a field has focus.
            GUI.FocusControl(null);
        }

        private static void Say(bool ok, string message)
        {
            _presetMessage = message;
            // Failures stay up for 10 seconds, twice as long as successes.
            _presetMessageUntil = Time.unscaledTime + (ok ? 5f : 10f);
        }

        /// <summary>The six selected-element rows and the gaps between them.</summary>
        private static float DetailsHeight(float rowH, float gap)
            => rowH * 6f
             + gap * 5f;

        /// <summary>An explanation for the currently selected element, or null when there is nothing to say.</summary>
        private static string Notice()
        {
            if (_selected == null) { return null; }
            // An element with no screen rect gets the notice, which DrawDetails shows under its
            // name.
            if (LayoutEngine.TryGetScreenRect(_selected, out _, out _)) { return null; }
            return _selected.Label + " is not on screen right now. Open the panel it belongs to and it will come back - your settings for it are kept either way.";
        }

        private static void DrawList(Rect area, float rowH)
        {
            // The filtered list comes from BuildFiltered, cached per frame; rows are drawn with
            // GUILayout inside a fixed area so the scroll view can size itself.
            BuildFiltered();
            GUILayout.BeginArea(new Rect(area.x + 4f, area.y + 4f, area.width - 8f, area.height - 8f));
            _scroll = GUILayout.BeginScrollView(_scroll);

            if (_filtered.Count == 0)
            {
                GUILayout.Label(_changedOnly ? "Nothing changed yet. Move something, or clear the filter." : "Nothing matches that search.", GiltFrameTheme.Note);
            }

            // Example: 200 matches draw 160 buttons, followed by "...and 40 more".
            int listStop = Mathf.Min(_filtered.Count, MaxRows);
            for (int index = 0; index < listStop; index++)
            {
                LayoutTarget target = _filtered[index];
                bool isSelected = target == _selected;
                bool customised = LayoutEngine.IsCustomised(target);
                string prefix = target.IsGroup ? "▣ " : "· ";
                string suffix = customised ? "   ●" : string.Empty;
                // Selected rows use the primary style, customised ones the value style and a
                // trailing dot, and groups a square prefix.
                GUIStyle style = isSelected ? GiltFrameTheme.Primary : customised ? GiltFrameTheme.Value : GiltFrameTheme.Row;

                if (GUILayout.Button(prefix + target.Label + suffix, style, GUILayout.Height(rowH)))
                {
                    SelectFromList(target);
                }
            }

            if (_filtered.Count > listStop)
            {
                GUILayout.Label("...and " + (_filtered.Count - listStop) + " more. Narrow the search.", GiltFrameTheme.Note);
            }

            GUILayout.EndScrollView();
            GUILayout.EndArea();
        }

        /// <summary>
        /// Rebuilt at most once a frame. OnGUI can run several times a frame - every click and every repaint
        /// - so filtering there would re-walk the whole target list for nothing.
        /// </summary>
        private static void BuildFiltered()
        {
            // Because the cache is keyed on the frame, a search edit shows in the list from the
            // next frame.
            if (_filteredOnFrame == Time.frameCount) { return; }
            _filteredOnFrame = Time.frameCount;

            _filtered.Clear();
            // Matching is a case-insensitive substring test on either the label or the id; an
            // empty search keeps every target that passes the changed-only test.
            string filter = string.IsNullOrEmpty(_search) ? null : _search.ToLowerInvariant();
            foreach (LayoutTarget target in LayoutEngine.Targets)
            {
                if (_changedOnly && !LayoutEngine.IsCustomised(target)) { continue; }
                if (filter != null && !target.Label.ToLowerInvariant().Contains(filter) && !target.Id.ToLowerInvariant().Contains(filter)) { continue; }
                _filtered.Add(target);
            }
        }

        private static void DrawDetails(Rect area, float rowH, float gap, string notice, float noticeH)
        {
            if (_selected == null)
            {
                GUI.Label(area, "Pick an element from the list, or click one in the world.", GiltFrameTheme.Note);
                return;
            }

            float y = area.y;
            float deselectW = GiltFrameTheme.S(96f);
            float sectionW = GiltFrameTheme.S(112f);

            // The name and "Whole panel" share one line. The Whole panel button only means anything when
            // there is a section above what is selected, so it is enabled then and greyed out otherwise.
            LayoutTarget section = LayoutEditor.SectionOf(_selected);
            // The button is live only when SectionOf gives an element other than the selected one.
            bool hasEnclosing = section != null && section != _selected;

            GiltFrameTheme.DrawShadowed(new Rect(area.x, y, area.width - deselectW - sectionW - gap * 2f, rowH), _selected.Label, GiltFrameTheme.Header);
            GUI.enabled = hasEnclosing;
            if (GUI.Button(new Rect(area.xMax - deselectW - sectionW - gap, y, sectionW, rowH), hasEnclosing ? "▣ " + Shorten(section.Label, 12) : "▣ Whole panel", GiltFrameTheme.Button))
            {
                // Returning right after the switch skips drawing the rest of the block this pass,
                // with GUI.enabled restored first.
                SelectFromList(section);
                GUI.enabled = true;
                return;
            }
            GUI.enabled = true;
            if (GUI.Button(new Rect(area.xMax - deselectW, y, deselectW, rowH), "Deselect", GiltFrameTheme.Button))
            {
                // The rest of the method reads _selected, which is now null, so it must stop here.
                Deselect();
                return;
            }
            y += rowH;

            if (notice != null)
            {
                GUI.Label(new Rect(area.x, y, area.width, noticeH - gap), notice, GiltFrameTheme.Note);
                y += noticeH;
            }

            GUI.Label(new Rect(area.x, y, area.width, rowH), _selected.Id, GiltFrameTheme.Note);
            y += rowH + gap;

            // The live values are read once; each box is compared against them below to detect
            // edits.
            Vector2 offset = LayoutEngine.GetOffset(_selected);
            Vector2 size = LayoutEngine.GetSize(_selected);
            float scale = LayoutEngine.GetScale(_selected);
            float angle = LayoutEngine.GetRotation(_selected);

            float half = (area.width - gap) * 0.5f;
            float x = Field(new Rect(area.x, y, half, rowH), "X", offset.x, "x");
            float newY = Field(new Rect(area.x + half + gap, y, half, rowH), "Y", offset.y, "y");
            y += rowH + gap;

            float w = Field(new Rect(area.x, y, half, rowH), "W", size.x, "w");
            float h = Field(new Rect(area.x + half + gap, y, half, rowH), "H", size.y, "h");
            y += rowH + gap;

            float scale2 = Field(new Rect(area.x, y, half, rowH), "Scale", scale, "s");
            float rotation = Field(new Rect(area.x + half + gap, y, half, rowH), "Turn", angle, "r");
            y += rowH + gap;

            // Edits are applied as differences from the live values: typing X 50 over an offset of
            // 30 nudges by +20. Each applied change is committed on its own.
            if (x != offset.x || newY != offset.y) { LayoutEngine.Nudge(_selected, new Vector2(x - offset.x, newY - offset.y)); Commit(); }
            if (w != size.x || h != size.y) { LayoutEngine.Resize(_selected, new Vector2(w - size.x, h - size.y), Vector2.zero); Commit(); }
            if (scale2 != scale) { LayoutEngine.SetScale(_selected, scale2); Commit(); }
            if (rotation != angle) { LayoutEngine.SetRotation(_selected, rotation); Commit(); }

            float buttonW = (area.width - gap * 2f) / 3f;

            // Reset this is enabled only while the element differs from its default.
            GUI.enabled = LayoutEngine.IsCustomised(_selected);
            if (GUI.Button(new Rect(area.x, y, buttonW, rowH), "Reset this", GiltFrameTheme.Button))
            {
                LayoutEngine.Reset(_selected);
                _fieldText.Clear();
                Commit();
            }
            GUI.enabled = true;

            if (GUI.Button(new Rect(area.x + buttonW + gap, y, buttonW, rowH), "Turn 90°", GiltFrameTheme.Button))
            {
                // Turn 90° adds to the angle read at the start of this pass; the cleared drafts
                // make the Turn box show the new angle.
                LayoutEngine.SetRotation(_selected, angle + 90f);
                _fieldText.Clear();
                Commit();
            }

            // The count is shown on the button, and the button is disabled when it is zero.
            int customised = LayoutEngine.CustomisedCount;
            GUI.enabled = customised > 0;
            if (GUI.Button(new Rect(area.xMax - buttonW, y, buttonW, rowH), "Reset all " + customised, GiltFrameTheme.Button))
            {
                LayoutEngine.ResetAll();
                _fieldText.Clear();
            }
            GUI.enabled = true;
        }

        /// <summary>A labelled number box. Returns the typed value, or the current one while it does not parse.</summary>
        private static float Field(Rect rect, string label, float current, string key)
        {
            float labelW = GiltFrameTheme.S(46f);
            GUI.Label(new Rect(rect.x, rect.y, labelW, rect.height), label, GiltFrameTheme.Key);

            string controlName = key;
            // If the selection changed without going through Select, the drafts belong to another
            // element and are discarded.
            if (_fieldOwnerId != _selected.Id)
            {
                _fieldText.Clear();
                _fieldOwnerId = _selected.Id;
            }

            string text;
            // Unknown keys start from the live value shown with up to two decimals, for example
            // 12.5 or 3.
            if (!_fieldText.TryGetValue(controlName, out text))
            {
                text = current.ToString("0.##");
            }
            else
            {
                // Re-seed from the live value when the layout has moved away from what the box holds.
                if (!float.TryParse(text, out float typedNow) || !Mathf.Approximately(typedNow, current))
                {
                    // A draft is replaced only when it parses to a number that differs from the
                    // live value. Example: the box holds "12" and a drag moves the element to 30,
                    // so it re-seeds to "30". A draft that does not parse, such as a lone "-", is
                    // kept so typing can continue.
                    if (float.TryParse(text, out float parsedNow) && !Mathf.Approximately(parsedNow, current))
                    {
                        text = current.ToString("0.##");
                    }
                }
            }

            // The control name carries the ControlPrefix so SampleTextFocus counts these boxes;
            // entries are limited to 10 characters.
            GUI.SetNextControlName("VikingOS.Field." + controlName);
            string typed = GUI.TextField(new Rect(rect.x + labelW, rect.y, rect.width - labelW, rect.height), text, 10, GiltFrameTheme.Field);
            _fieldText[controlName] = typed;

            // While the text does not parse, the live value is returned, so DrawDetails sees no
            // change and applies nothing.
            return float.TryParse(typed, out float value) ? value : current;
        }

        /// <summary>
        /// Cuts to max - 1 characters plus an ellipsis. Example: a 19-character label with max 12
        /// becomes 11 characters followed by "…".
        /// </summary>
        private static string Shorten(string value, int max) => string.IsNullOrEmpty(value) ? string.Empty : value.Length <= max ? value : value.Substring(0, max - 1) + "…";
        private static void Commit() => LayoutEngine.Commit();

    }
}
