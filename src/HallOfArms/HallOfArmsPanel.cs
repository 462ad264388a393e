/*
 * Adds a character panel beside the game's inventory and keeps it in step with the player each
 * frame. Harmony postfixes reset the cached state when a new InventoryGui wakes and size the
 * player grid. LateUpdate then builds the panel once and decides whether it is embedded beside the
 * grid or reparented to the standalone window. It rebuilds the slot arrangement only when its key
 * changes, moves the live grid cells into sockets when embedded, and refreshes icons, glows, text
 * and the character render. The dictionary _moved records each moved cell's original pose, so
 * ReturnCells runs before every rebuild, hide or home switch and puts the cells back where the
 * engine expects them. The small pointer-handler components route clicks, drops and drags to
 * DressWithCarried, ClickHand, ClickSocket and TurnFigure.
 */
using System;
using System.Collections.Generic;
using VelriRen.Configuration;
using VelriRen.Layout;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace VelriRen.HallOfArms
{
    // The character doorway. One panel, built once beside the inventory grid: the live cells
    // are found by their coordinates and parented into sockets, kept scaled to the socket's own
    // size, and handed back when the panel leaves so the engine still draws them. The cell is
    // the carrier, never a second copy; a cell with no socket waits in a hidden spare holder.
    internal static class HallOfArmsPanel
    {
        /// <summary>
        /// Used both as the root object's name and as the name Build searches for under the
        /// inventory root to destroy a leftover panel, so both uses must stay the same string.
        /// </summary>
        private const string PanelName = "Hall of Arms";

        // Leather uses the loaded container-panel art for the backdrop; without that sprite the
        // hall falls back to the Norse look.
        internal static bool Leather { get { return Look() == HallLook.Leather; } }

        /// <summary>
        /// Root of the whole hall. Null means not built; the Awake postfix nulls it so the next
        /// LateUpdate builds a fresh panel.
        /// </summary>
        static RectTransform _panel;
        /// <summary>
        /// Child of the panel holding all per-arrangement geometry. It is destroyed and recreated
        /// on each key change, while the backdrop, knots and title under _panel persist.
        /// </summary>
        static RectTransform _arrangement;
        static RectTransform _doll;
        /// <summary>
        /// Build sets this holder inactive, so any cell parked here is not drawn while it waits.
        /// </summary>
        static RectTransform _spare;     // holds cells that have no socket this arrangement
        static Image _bg;
        static TextMeshProUGUI _title;
        static TextMeshProUGUI _name;
        static TextMeshProUGUI _subtitle;
        static TextMeshProUGUI _stats;
        static TextMeshProUGUI _satchelLabel;
        static TextMeshProUGUI _pouchLabel;
        static Image _titleRunes;
        /// <summary>
        /// The four corner ornaments, kept so ApplyLook can switch them off for the leather look.
        /// </summary>
        static readonly List<Image> _knots = new List<Image>();
        static RawImage _preview;
        /// <summary>
        /// Renders the player for the doorway preview; TurnFigure changes its Yaw when the figure
        /// is dragged.
        /// </summary>
        static readonly CharacterPreview _camera = new CharacterPreview();

        /// <summary>
        /// Slot key to socket, filled only for slots that got a layout box. It is cleared on every
        /// rebuild, so a key missing here sends that slot's cell to the spare holder.
        /// </summary>
        static readonly Dictionary<string, Socket> _sockets
            = new Dictionary<string, Socket>(StringComparer.Ordinal);
        /// <summary>
        /// Original pose of each cell the panel has moved. It is written only on a cell's first
        /// adoption and emptied only by ReturnCells or the Awake postfix.
        /// </summary>
        static readonly Dictionary<InventoryElement, Moved> _moved
            = new Dictionary<InventoryElement, Moved>();

        static Image _dollGlow;
        static Hand _main, _off;
        /// <summary>
        /// Key of the arrangement that is currently built. Null forces the next RebuildIfChanged to
        /// build.
        /// </summary>
        static string _builtFor;
        /// <summary>
        /// Last unplaced-slot count that was logged. Starting at -1 lets the first build record any
        /// count, including zero.
        /// </summary>
        static int _unplacedLogged = -1;

        /// <summary>
        /// Copied in Build from the container name label; NewText applies it only when it is
        /// non-null.
        /// </summary>
        static TMP_FontAsset _font;
        static Material _fontMaterial;

        /// <summary>
        /// Rect placed around the figure where side pages are shown; it is recreated with each
        /// arrangement.
        /// </summary>
        internal static RectTransform PageHost { get { return _pageHost; } }
        internal static TMP_FontAsset Font { get { return _font; } }
        internal static Material FontMaterial { get { return _fontMaterial; } }

        static RectTransform _pageHost;
        /// <summary>
        /// True while the panel lives on the standalone window's canvas; it is changed only through
        /// SetStandalone.
        /// </summary>
        static bool _standalone;
        /// <summary>
        /// Found lazily by Tooltip and reused for every tooltip the panel adds.
        /// </summary>
        static GameObject _tooltipPrefab;

        [HarmonyPatch(typeof(InventoryGui), "Awake")]
        [HarmonyPostfix]
        static void InventoryGui_Awake_Postfix(InventoryGui __instance)
        {
            // A new InventoryGui means a full rebuild. With _panel and _builtFor null, the next
            // LateUpdate calls Build and then RebuildIfChanged from scratch. _moved is emptied
            // without returning any cells.
            _panel = null;
            _standalone = false;
            _tooltipPrefab = null;
            _arrangement = null;
            _sockets.Clear();
            _moved.Clear();
            _knots.Clear();
            _builtFor = null;
        }

        // The engine's grid quad resizes to the element count in its own layout pass, so the
        // height is written onto the quad after that layout; the width and rows are its business.
        [HarmonyPatch(typeof(InventoryGrid), "UpdateGui")]
        [HarmonyPostfix]
        static void InventoryGrid_UpdateGui_Postfix(InventoryGrid __instance)
        {
            try
            {
                // Only the embedded player grid is resized. Standalone, the cells stay in the
                // grid, so its height is left to the engine.
                if (_panel == null || _standalone) return;
                var gui = InventoryGui.instance;
                if (gui == null || __instance != gui.m_playerGrid) return;
                ArmsEngine.Box box;
                if (!ArmsEngine.Governs(__instance.GetInventory(), out box)) return;
                // Height is BagRows times the element spacing. For example, 4 bag rows at 70 units
                // of spacing give a 280-unit tall grid quad. Exceptions are swallowed so a bad
                // frame never breaks the inventory.
                __instance.m_gridRoot.SetSizeWithCurrentAnchors(
                    RectTransform.Axis.Vertical, box.BagRows * __instance.m_elementSpace);
            }
            catch (Exception)
            {
                // Display only.
            }
        }

        static bool Wanted
        {
            get
            {
                // All five conditions must hold; LateUpdate hides an active panel as soon as any
                // one fails.
                return ArmsEngine.Wanted
                    && ArmsEngine.PlayerBox != null
                    && ArmsEngine.CurrentPlayer == Player.m_localPlayer
                    && ConfigManager.hallOfArmsPanel != null
                    && ConfigManager.hallOfArmsPanel.Value;
            }
        }

        public static void LateUpdate()
        {
            try
            {
                // Order matters each frame: build, choose the home, rebuild the arrangement, adopt
                // cells, then refresh. Adoption needs the current sockets, and Refresh reads them.
                InventoryGui gui = InventoryGui.instance;
                if (gui == null) return;

                if (!Wanted)
                {
                    if (_panel != null && _panel.gameObject.activeSelf) Hide(gui);
                    return;
                }

                // Build leaves _panel null when the inventory root is missing, so the second check
                // stops this frame and the next frame tries again.
                if (_panel == null) Build(gui);
                if (_panel == null) return;
                if (!_panel.gameObject.activeSelf) _panel.gameObject.SetActive(true);

                Player player = Player.m_localPlayer;
                bool alone = HallOfArmsWindow.Open;
                // The home is only switched when the window state differs from the recorded one,
                // so cells are returned once per switch and not every frame.
                if (alone != _standalone) SetStandalone(gui, alone);
                // The standalone window keeps drawing while the inventory GUI is closed; embedded,
                // nothing more happens until the inventory is visible.
                if (!alone && !InventoryGui.IsVisible()) return;

                RebuildIfChanged(gui);
                // Called every frame, but Adopt skips cells already in their holder, so only newly
                // created grid elements are moved.
                if (!alone) AdoptCells(gui, player);
                Refresh(gui, player);
            }
            catch (Exception ex)
            {
                // Display only. A broken frame is logged and the vanilla inventory stays usable.
                Plugin.Log.LogError("Hall of Arms panel failed this frame (non-fatal). " + ex);
            }
        }

        // Two homes, one build. Embedded, the panel sits beside the inventory grid and the cells
        // ride in their sockets. Standalone, the same panel is reparented to the window's canvas
        // and the sockets draw the item icons themselves.
        static void SetStandalone(InventoryGui gui, bool alone)
        {
            // Return the cells first, so one entry always follows one exit; then move the panel.
            _standalone = alone;
            ReturnCells(gui);

            Transform root = alone ? HallOfArmsWindow.CanvasTransform
                                   : gui.m_inventoryRoot;
            // With no root to go to, the panel stays under its current parent while the mode flag
            // still changes.
            if (root != null && _panel.parent != root) _panel.SetParent(root, false);

            // Every socket icon is switched off on each switch. Standalone, Refresh turns them
            // back on next frame for filled sockets; embedded, they stay off so only the adopted
            // cell is drawn.
            foreach (Socket s in _sockets.Values)
                if (s.Icon != null) s.Icon.enabled = false;
        }

        static void Hide(InventoryGui gui)
        {
            // Cells are returned before deactivation so the engine's grid draws them again. The
            // panel stays built, and showing it later only reactivates it.
            ReturnCells(gui);
            _panel.gameObject.SetActive(false);
        }

        // ---- build ------------------------------------------------------

        static void Build(InventoryGui gui)
        {
            Transform parent = gui.m_inventoryRoot;
            // With no inventory root, _panel stays null and LateUpdate retries on a later frame.
            if (parent == null) return;

            // Never leave a second Hall of Arms underneath the visible one.
            Transform old = parent.Find(PanelName);
            // Find matches direct children only, and Destroy takes effect at the end of the frame,
            // so the old object lingers briefly beside the new one.
            if (old != null) UnityEngine.Object.Destroy(old.gameObject);

            if (gui.m_containerName != null)
            {
                // Taking the font from the container label lets every text NewText creates match
                // the game's own lettering.
                _font = gui.m_containerName.font;
                _fontMaterial = gui.m_containerName.fontSharedMaterial;
            }

            _panel = NewRect(PanelName, parent);

            // Right of centre, anchored to the screen side, so its position does not depend on
            // the panel it sits beside.
            _panel.anchorMin = _panel.anchorMax = new Vector2(1f, 0.5f);
            _panel.pivot = new Vector2(1f, 0.5f);
            _panel.anchoredPosition = new Vector2(-30f, 20f);
            // 620 by 690 is the design size. The knot positions (588 = 620 - 32, 658 = 690 - 32)
            // and PlaceClear's fit ratios are written against it.
            _panel.sizeDelta = new Vector2(620f, 690f);
            // Falls back to 0.85 when the scale setting does not exist.
            float scale = ConfigManager.hallOfArmsScale?.Value ?? 0.85f;
            _panel.localScale = new Vector3(scale, scale, 1f);

            // When the space between the inventory and crafting panels is measurable, the hall
            // is centred in it and shrunk to fit.
            PlaceClear(gui, parent as RectTransform, scale);

            // A raycast target with no sprite, so NewImage makes it transparent until ApplyLook
            // assigns art. As a target, it catches clicks on bare parts of the hall.
            _bg = NewImage("VikingOS hall background", _panel, null, true);
            Stretch(_bg.rectTransform);
            _bg.type = Image.Type.Sliced;
            _knots.Clear();
            // i=0 is the top-left corner at (32,-32) unflipped; i=1 is top-right at (588,-32)
            // mirrored in x; i=2 is bottom-left at (32,-658) mirrored in y; i=3 is bottom-right,
            // mirrored in both.
            for (int i = 0; i < 4; i++)
            {
                Image knot = NewImage("VikingOS hall knot", _panel, NorseArt.Knot(), false);
                RectTransform rt = knot.rectTransform;
                rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
                rt.pivot = new Vector2(0.5f, 0.5f);
                rt.sizeDelta = new Vector2(48f, 48f);
                rt.anchoredPosition = new Vector2(i % 2 == 0 ? 32f : 588f, -(i < 2 ? 32f : 658f));
                rt.localScale = new Vector3(i % 2 == 0 ? 1f : -1f, i < 2 ? 1f : -1f, 1f);
                _knots.Add(knot);
            }

            _title = NewText("VikingOS hall title", _panel, 22f, TextAlignmentOptions.Center,
                NorseArt.Gold);
            // Place measures y downwards, so the title starts 14 units below the panel's top edge
            // and spans 500 of its 620 width, 60 in from the left.
            Place(_title.rectTransform, 60, 14, 500, 28);
            _title.characterSpacing = 8f;

            _titleRunes = NewImage("VikingOS hall title runes", _panel,
                NorseArt.RuneLine("", 40, NorseArt.RuneRed), false);
            _titleRunes.preserveAspect = true;
            Place(_titleRunes.rectTransform, 200, 40, 220, 18);

            _spare = NewRect("VikingOS hall spare cells", _panel);
            _spare.gameObject.SetActive(false);

            // No key yet, so the first frame builds the arrangement.
            ApplyLook();
            _builtFor = null;
        }

        // The layout is a pure function of arrangement + filled cells, so it is computed
        // once per condition and the build is skipped while that condition holds.
        static void RebuildIfChanged(InventoryGui gui)
        {
            // Falls back to UoBody when the arrangement setting is missing.
            ArmsPreset pre = ConfigManager.hallOfArmsArrangement?.Value ?? ArmsPreset.UoBody;
            ArmsEngine.Box box = ArmsEngine.PlayerBox;

            List<SlotMap.SlotIn> slots = new List<SlotMap.SlotIn>();
            List<SlotDef> defs = new List<SlotDef>();
            // Keeps a slot only when the registry marks it available and the player box has a cell
            // for it. slots and defs stay in the same order, in registry order.
            foreach (SlotDef def in SlotRegistry.All)
            {
                int cell;
                if (!SlotRegistry.IsAvailable(def) || !box.Cells.TryGet(def.Key, out cell)) continue;
                slots.Add(new SlotMap.SlotIn(def.Key, def.Anatomy, def.Kind));
                defs.Add(def);
            }

            // Preset, slot keys and look joined, for example "UoBody|quick1,quick2|Norse". The
            // same slots in the same registry order give the same key, and changing the look
            // setting alone forces a rebuild.
            string key = pre.ToString() + "|" + string.Join(",", slots.ConvertAll(s => s.Key))
                       + "|" + ApplyLookKey();
            // The null check also rebuilds when the arrangement object is gone even though the key
            // matches.
            if (key == _builtFor && _arrangement != null) return;

            // Cells leave the old arrangement FIRST, at their recorded size, so a
            // rebuild never adopts a socket that is about to be thrown away.
            ReturnCells(gui);
            // Destroy is deferred, so the old arrangement stays until the end of the frame.
            // Clearing _sockets ensures nothing refers to it after this point.
            if (_arrangement != null) UnityEngine.Object.Destroy(_arrangement.gameObject);
            _sockets.Clear();

            // Run before the sockets are made, because NewSocket and BuildPlaque read Look() to
            // pick their art.
            ApplyLook();

            SlotMap.Result layout = SlotMap.Layout(pre, slots);

            _arrangement = NewRect("Hall of Arms - " + PresetName(pre), _panel);
            Stretch(_arrangement);

            foreach (SlotDef def in defs)
            {
                SlotMap.Box b;
                // A slot the layout gave no box gets no socket, so AdoptCells parks its cell in
                // the spare holder.
                if (!layout.Sockets.TryGetValue(def.Key, out b)) continue;
                _sockets[def.Key] = NewSocket(def, b);
            }

            // Say once (while the count changes) that an authored slot has no home under
            // this arrangement.
            int unplaced = defs.Count - _sockets.Count;
            // Logs only when the count changes, so a steady arrangement warns once rather than on
            // every rebuild.
            if (unplaced != _unplacedLogged)
            {
                _unplacedLogged = unplaced;
                if (unplaced > 0)
                    Plugin.Log.LogWarning(string.Format(
                        "Hall of Arms: {0} slot(s) have no room on the {1} panel; their items stay safe in their cells but have no socket. Try the Grid arrangement.",
                        unplaced, PresetName(pre)));
            }
            foreach (string p in SlotMap.Problems(layout))
                Plugin.Log.LogWarning("Hall of Arms layout: " + p);

            // Closed before the page host it draws under is recreated below.
            HallPage.Close();

            BuildFigure(layout.Doll);

            _pageHost = NewRect("VikingOS page host", _arrangement);
            // The host surrounds the figure box by 6 units left and right and 4 above and below. A
            // figure at (100,50) sized 200x300 gives a host at (94,46) sized 212x308.
            Place(_pageHost, layout.Doll.X - 6f, layout.Doll.Y - 4f, layout.Doll.W + 12f, layout.Doll.H + 8f);

            BuildPlaque(layout.Plaque);

            _main = BuildHand("Main Hand", layout.MainHand, '\u16CF', left: false);
            _off = BuildHand("Off Hand", layout.OffHand, '\u16C9', left: true);

            BuildRunes(layout.Runes);

            _stats = NewText("Stats", _arrangement, 15f, TextAlignmentOptions.TopRight, NorseArt.Bone);
            // A zero-width stats box from the layout hides the stats text, and Refresh then skips
            // formatting it.
            if (layout.Stats.W > 0)
                Place(_stats.rectTransform, layout.Stats.X, layout.Stats.Y, layout.Stats.W, layout.Stats.H);
            else
                _stats.gameObject.SetActive(false);

            // The label follows the satchel's own baseline.
            _satchelLabel = NewText("VikingOS hall satchel label", _arrangement, 13f,
                TextAlignmentOptions.Left, NorseArt.Bone * 0.8f);
            _satchelLabel.text = "SATCHEL";
            _satchelLabel.characterSpacing = 6f;
            // Placed 8 units above the reported baseline, clamped at the top edge. A baseline of
            // 120 puts the label at y 112, 18 tall; a negative baseline hides it.
            Place(_satchelLabel.rectTransform, 22f, Math.Max(0f, layout.SatchelLabelY - 8f), 76f, 18f);
            _satchelLabel.gameObject.SetActive(layout.SatchelLabelY >= 0f);

            _pouchLabel = NewText("VikingOS hall pouch label", _arrangement, 13f,
                TextAlignmentOptions.Left, NorseArt.Bone * 0.8f);
            _pouchLabel.text = "POUCH";
            _pouchLabel.characterSpacing = 6f;
            Place(_pouchLabel.rectTransform, 22f, layout.PouchLabelY - 8f, 76f, 18f);

            _builtFor = key;

            // Cached silhouettes are dropped after each rebuild and are found again for the new
            // sockets.
            HallOfArmsPanel.Outlines.Clear();
            LayoutEngine.RediscoverSoon();
        }

        // ---- builders ---------------------------------------------------

        static Socket NewSocket(SlotDef def, SlotMap.Box b)
        {
            // Size takes the box width and is the target width Adopt scales a cell to.
            Socket s = new Socket { Def = def, Size = b.W };
            s.Root = NewRect("Socket " + def.Label, _arrangement);
            Place(s.Root, b.X, b.Y, b.W, b.H);
            // The CanvasGroup lets Refresh dim the whole socket, cell included, while an item that
            // does not fit is being dragged.
            s.Group = s.Root.gameObject.AddComponent<CanvasGroup>();

            // Children are drawn in creation order: well, outline, icon, cell holder, rune, key
            // label, glow. The adopted cell therefore covers the silhouette and icon, while the
            // rune, key and glow draw over the cell.
            Image well = NewImage("VikingOS well", s.Root,
                Look() == HallLook.Leather ? null : NorseArt.Socket(), true);
            well.type = Image.Type.Sliced;
            // On leather the well is an opening with a dark fill. Still a Graphic so the
            // pointer reaches it.
            if (Look() == HallLook.Leather) well.color = new Color(0.08f, 0.05f, 0.03f, 0.85f);
            Stretch(well.rectTransform);
            // The handler sits on the well because the well is the socket's only raycast target.
            SocketHandler handler = well.gameObject.AddComponent<SocketHandler>();
            handler.Key = def.Key;

            s.Outline = NewImage("VikingOS outline", s.Root, null, false);
            s.Outline.color = new Color(1f, 1f, 1f, 0.16f);
            s.Outline.preserveAspect = true;
            // Inset by 20% of the width on each side, so a 60-unit socket shows a 36-unit
            // silhouette. The icon below is inset by 12%, 7.2 units on each side.
            Inset(s.Outline.rectTransform, b.W * 0.2f);

            s.Icon = NewImage("VikingOS icon", s.Root, null, false);
            s.Icon.preserveAspect = true;
            Inset(s.Icon.rectTransform, b.W * 0.12f);
            s.Icon.enabled = false;

            // The cell rides here at its native size, scaled to this socket.
            s.Cell = NewRect("VikingOS cell", s.Root);
            Stretch(s.Cell);

            // Only a single-character rune is drawn; a longer or empty string gets no glyph.
            if (!string.IsNullOrEmpty(def.Rune) && def.Rune.Length == 1)
            {
                Image rune = NewImage("VikingOS rune", s.Root,
                    NorseArt.Rune(def.Rune[0], 32), false);
                Place(rune.rectTransform, 2, 1, b.W * 0.3f, b.W * 0.3f);
            }

            // A quickbar key takes a label of its own in the socket's corner.
            if (def.Kind == SlotKind.Quick)
            {
                TextMeshProUGUI key = NewText("VikingOS key", s.Root, 12f,
                    TextAlignmentOptions.BottomRight, NorseArt.Gold);
                key.text = QuickKeyLabel(def);
                // A 14-unit strip along the bottom edge, 2 units in from each side.
                Place(key.rectTransform, 2, b.H - 16, b.W - 4, 14);
            }

            s.Glow = NewImage("VikingOS glow", s.Root, NorseArt.Glow(), false);
            s.Glow.type = Image.Type.Sliced;
            s.Glow.color = NorseArt.Gold;
            // The glow reaches 10 units past every edge of the socket.
            Place(s.Glow.rectTransform, -10, -10, b.W + 20, b.H + 20);
            s.Glow.enabled = false;

            // An empty owner gives an empty tooltip text, leaving only the slot label.
            Tooltip(well.gameObject,
                def.Label,
                def.Owner != null ? "Slot from " + def.Owner : "");

            return s;
        }

        static void BuildFigure(SlotMap.Box b)
        {
            _doll = NewRect("Figure", _arrangement);
            Place(_doll, b.X, b.Y, b.W, b.H);

            // The backdrop masks the character render to the doorway.
            Image backdrop = NewImage("VikingOS doorway mask", _doll, NorseArt.DoorwayMask(), true);
            Stretch(backdrop.rectTransform);
            // The preview is a child of the masked backdrop, so the render is clipped to the
            // doorway shape. The doorway frame, made next as a sibling, draws over it.
            backdrop.gameObject.AddComponent<Mask>().showMaskGraphic = true;
            backdrop.color = Leather
                ? new Color(0.93f, 0.88f, 0.76f, 1f)
                : new Color(0.09f, 0.07f, 0.05f);

            _preview = NewRawImage("VikingOS preview", backdrop.rectTransform);
            Stretch(_preview.rectTransform);

            Image doorway = NewImage("VikingOS doorway", _doll, NorseArt.Doorway(), false);
            Stretch(doorway.rectTransform);

            _dollGlow = NewImage("VikingOS doll glow", _doll, NorseArt.Glow(), false);
            _dollGlow.type = Image.Type.Sliced;
            _dollGlow.color = new Color(NorseArt.Gold.r, NorseArt.Gold.g, NorseArt.Gold.b, 0.6f);
            // The figure glow reaches 12 units past each edge, slightly wider than the socket
            // glows.
            Place(_dollGlow.rectTransform, -12, -12, b.W + 24, b.H + 24);
            _dollGlow.enabled = false;

            // Clicking or dropping on the figure puts the carried item on; dragging turns it.
            backdrop.gameObject.AddComponent<DollHandler>();
        }

        static void BuildPlaque(SlotMap.Box b)
        {
            RectTransform plaque = NewRect("Plaque", _arrangement);
            Place(plaque, b.X, b.Y, b.W, b.H);

            Image stone = NewImage("VikingOS plaque stone", plaque,
                Look() == HallLook.Leather ? null : NorseArt.Runestone(256, 96), false);
            if (Look() == HallLook.Leather) stone.color = new Color(0.91f, 0.85f, 0.7f);
            Stretch(stone.rectTransform);

            Color ink = Look() == HallLook.Leather ? new Color(0.23f, 0.16f, 0.09f) : NorseArt.StoneInk;

            _name = NewText("VikingOS plaque name", plaque, 19f, TextAlignmentOptions.Center, ink);
            // The name fills 22% to 62% of the plaque height and the subtitle below fills 60% to
            // 90%. Auto-sizing shrinks long names down to 10 points.
            Place(_name.rectTransform, 6, b.H * 0.22f, b.W - 12, b.H * 0.4f);
            _name.enableAutoSizing = true;
            _name.fontSizeMin = 10f;
            _name.fontSizeMax = 20f;

            _subtitle = NewText("VikingOS plaque title", plaque, 12f, TextAlignmentOptions.Center, ink);
            _subtitle.fontStyle = FontStyles.Italic;
            Place(_subtitle.rectTransform, 6, b.H * 0.6f, b.W - 12, b.H * 0.3f);
        }

        static Hand BuildHand(string name, SlotMap.Box b, char rune, bool left)
        {
            Hand h = new Hand { Left = left };
            h.Root = NewRect(name, _arrangement);
            Place(h.Root, b.X, b.Y, b.W, b.H);

            // Unlike sockets, the hands always use the stone well art, whatever the look.
            Image well = NewImage("VikingOS well", h.Root, NorseArt.Socket(), true);
            well.type = Image.Type.Sliced;
            Stretch(well.rectTransform);

            h.Icon = NewImage("VikingOS hand icon", h.Root, null, false);
            h.Icon.preserveAspect = true;
            Inset(h.Icon.rectTransform, b.W * 0.14f);

            Image glyph = NewImage("VikingOS rune", h.Root, NorseArt.Rune(rune, 32), false);
            Place(glyph.rectTransform, 2, 1, b.W * 0.3f, b.W * 0.3f);

            h.Glow = NewImage("VikingOS glow", h.Root, NorseArt.Glow(), false);
            h.Glow.type = Image.Type.Sliced;
            h.Glow.color = NorseArt.Gold;
            Place(h.Glow.rectTransform, -10, -10, b.W + 20, b.H + 20);
            h.Glow.enabled = false;

            // The well is the hand's only raycast target, so it carries the click and drop handler
            // and the tooltip.
            HandHandler hand = well.gameObject.AddComponent<HandHandler>();
            hand.Left = left;
            Tooltip(well.gameObject, left ? "Off hand" : "Main hand",
                "What you hold. Weapons stay in your bag, as always; click to put away, or drop one here to take it up.");
            return h;
        }

        // The column of rune stones that open the side pages.
        static void BuildRunes(SlotMap.Box b)
        {
            RectTransform stones = NewRect("Rune Stones", _arrangement);
            Place(stones, b.X, b.Y, b.W, b.H);

            var runes = new (char Glyph, string Key, string Label, RuneAction Action)[]
            {
                ('\u16DA', "J", "Journal", RuneAction.Journal),
                ('\u16B2', "K", "Skills", RuneAction.Skills),
                ('\u16CA', "S", "Stats", RuneAction.Stats),
                ('\u16B9', "W", "Wardrobe", RuneAction.Wardrobe),
                ('\u16DA', "L", "Loadouts", RuneAction.Loadouts),
            };

            // Stones are 48 tall at a 54-unit pitch, leaving a 6-unit gap; five stones span 4 x 54
            // + 48 = 264 units.
            for (int i = 0; i < runes.Length; i++)
            {
                var r = runes[i];
                Image stone = NewImage("VikingOS rune stone " + r.Label, stones, NorseArt.ButtonStone(), true);
                Place(stone.rectTransform, 0f, i * 54f, 40f, 48f);

                Image glyph = NewImage("VikingOS glyph", stone.rectTransform, NorseArt.Rune(r.Glyph, 32), false);
                Place(glyph.rectTransform, 8f, 10f, 24f, 24f);

                TextMeshProUGUI key = NewText("VikingOS key", stone.rectTransform, 10f,
                    TextAlignmentOptions.Bottom, NorseArt.StoneInk);
                key.text = r.Key;
                Place(key.rectTransform, 0f, 34f, 40f, 12f);

                Button button = stone.gameObject.AddComponent<Button>();
                button.targetGraphic = stone;
                // Copied into a local inside the loop so each click listener runs the action of
                // its own stone.
                RuneAction action = r.Action;
                button.onClick.AddListener(() => RuneActions.Run(action));
                Tooltip(stone.gameObject, r.Label, RuneActions.Describe(r.Action));
            }
        }

        // ---- cells ------------------------------------------------------

        static void AdoptCells(InventoryGui gui, Player p)
        {
            InventoryGrid grid = gui.m_playerGrid;
            var box = ArmsEngine.PlayerBox;
            if (grid == null || box == null) return;
            // The grid's element lookup takes the inventory width to turn a cell's x and y into
            // its element.
            int w = p.GetInventory().GetWidth();

            // Walks every cell of the player box. PosOf turns a box index into a grid position,
            // and a cell whose element the grid has not made yet is skipped until a later frame.
            for (int i = 0; i < box.Cells.Count; i++)
            {
                Vector2i pos = box.PosOf(i);
                InventoryElement element = grid.GetElement(pos.x, pos.y, w);
                if (element == null) continue;

                string key = box.Cells.KeyAt(i);
                Socket socket;
                if (key != null && _sockets.TryGetValue(key, out socket))
                    Adopt(element, socket.Cell, socket.Size);
                else
                    // Held in the hidden spare holder until ReturnCells hands it back.
                    Adopt(element, _spare, 0f);
            }
        }

        // Parent the cell into the socket and scale it DOWN to the socket's own footprint, about
        // its own centre. Everything the engine draws inside the cell keeps its relative place,
        // because nothing inside it is touched. The original pose is recorded once so it can be
        // restored.
        static void Adopt(InventoryElement element, RectTransform holder, float size)
        {
            var t = element.transform as RectTransform;
            // A cell already under this holder is left alone, so repeated per-frame calls do not
            // reset its pose or scale.
            if (t == null || t.parent == holder) return;

            // Recorded only on the first move. A cell that goes from the spare holder to a socket
            // still returns to its grid pose, not to the spare.
            if (!_moved.ContainsKey(element))
                _moved[element] = new Moved
                {
                    Parent = t.parent,
                    AnchorMin = t.anchorMin,
                    AnchorMax = t.anchorMax,
                    Pivot = t.pivot,
                    Anchored = t.anchoredPosition,
                    Scale = t.localScale
                };

            t.SetParent(holder, false);
            t.anchorMin = t.anchorMax = new Vector2(0.5f, 0.5f);
            t.pivot = new Vector2(0.5f, 0.5f);
            t.anchoredPosition = Vector2.zero;

            // The cell's native width comes from its rect, with a floor of 1 against a zero width.
            // A 64-unit socket and an 80-unit cell give 64 / 80 x 0.94 = 0.752. A size of 0, used
            // for the spare holder, keeps scale 1.
            float native = Mathf.Max(1f, t.rect.width);
            float scale = size > 0f ? size / native * 0.94f : 1f;
            t.localScale = new Vector3(scale, scale, 1f);
        }

        // Restore every cell the panel moved to its recorded parent, anchoring, position and scale.
        static void ReturnCells(InventoryGui gui)
        {
            foreach (KeyValuePair<InventoryElement, Moved> kv in _moved)
            {
                // A destroyed element compares equal to null and is skipped, as is a record with
                // no parent.
                if (kv.Key == null) continue;
                var t = kv.Key.transform as RectTransform;
                Moved m = kv.Value;
                if (t == null || m.Parent == null) continue;
                t.SetParent(m.Parent, false);
                t.anchorMin = m.AnchorMin;
                t.anchorMax = m.AnchorMax;
                t.pivot = m.Pivot;
                t.anchoredPosition = m.Anchored;
                t.localScale = m.Scale;
            }
            // Emptied after restoring, so the next Adopt records a fresh pose.
            _moved.Clear();
        }

        // ---- per-frame --------------------------------------------------

        static void Refresh(InventoryGui gui, Player p)
        {
            Inventory inv = p.GetInventory();
            ArmsEngine.Box box = ArmsEngine.PlayerBox;

            // A carried item counts only while the drag object exists.
            ItemDrop.ItemData dragging = gui.m_dragGo != null ? gui.m_dragItem : null;
            bool glow = ConfigManager.hallOfArmsGlow?.Value ?? true;
            bool outlines = ConfigManager.hallOfArmsOutlines?.Value ?? true;

            bool doorway = false;

            // At most two new outline lookups per frame.
            Outlines.Budget = 2;

            foreach (Socket socket in _sockets.Values)
            {
                int cell;
                // The success flag is not checked; cell stays at its default when the key is
                // absent.
                box.Cells.TryGet(socket.Def.Key, out cell);
                Vector2i pos = box.PosOf(cell);
                ItemDrop.ItemData held = inv.GetItemAt(pos.x, pos.y);

                // An empty socket shows the silhouette of something it can hold.
                Sprite outline = held == null && outlines ? Outlines.For(socket.Def) : null;
                socket.Outline.sprite = outline;
                socket.Outline.enabled = outline != null;

                // Standalone, no engine cell rides in the socket, so it draws the icon itself.
                if (_standalone)
                {
                    Sprite s = held != null ? held.GetIcon() : null;
                    socket.Icon.sprite = s;
                    socket.Icon.enabled = s != null;
                }

                if (dragging != null && glow)
                {
                    bool fits = SlotRegistry.CanHold(socket.Def, dragging);
                    // A quick socket that can hold the item stays at full alpha but never glows
                    // and never lights the figure. Sockets that cannot hold it drop to 0.42 alpha.
                    socket.Glow.enabled = fits && socket.Def.Kind != SlotKind.Quick;
                    socket.Group.alpha = fits ? 1f : 0.42f;
                    if (fits && socket.Def.Kind != SlotKind.Quick) doorway = true;
                }
                else
                {
                    socket.Glow.enabled = false;
                    socket.Group.alpha = 1f;
                }
            }

            // The body takes an item only when it is equippable, has no home slot and is not ammo;
            // any item with a home slot is handled by its socket instead.
            bool bodyFits = dragging != null
                && dragging.IsEquipable()
                && SlotRegistry.HomeOf(dragging) == null
                && dragging.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Ammo;
            _dollGlow.enabled = (dragging != null && glow) && (doorway || bodyFits);

            // An empty visible hand falls back to its hidden item, so a stowed item still shows.
            // Only the hand IsLeftHanded picks for the carried item glows.
            RefreshHand(_main, p.m_rightItem ?? p.m_hiddenRightItem, dragging,
                glow && bodyFits && !IsLeftHanded(dragging));
            RefreshHand(_off, p.m_leftItem ?? p.m_hiddenLeftItem, dragging,
                glow && bodyFits && IsLeftHanded(dragging));

            string playerName = p.GetPlayerName();
            _title.text = "HALL OF ARMS";

            _name.text = playerName;
            string title = Skin.IxtalixTitle.LocalTitle();
            _subtitle.text = string.IsNullOrEmpty(title) ? "" : title;

            // Movement is a percentage with an explicit plus sign for zero or more. A modifier of
            // -0.05 prints "-5%" and 0 prints "+0%".
            if (_stats.gameObject.activeSelf)
            {
                float move = p.GetEquipmentMovementModifier() * 100f;
                _stats.text = string.Format(
                    "Armour <b>{0:0}</b>   Weight <b>{1:0}</b> / {2:0}\nMovement <b>{3}{4:0}%</b>",
                    p.GetBodyArmor(),
                    inv.GetTotalWeight(), p.GetMaxCarryWeight(),
                    move >= 0f ? "+" : "", move);
            }

            HallPage.Refresh();
            // Moved to the end of its sibling list each frame, so side pages draw above every
            // other part of the arrangement.
            _pageHost.SetAsLastSibling();

            float dw = _preview.rectTransform.rect.width;
            float dh = _preview.rectTransform.rect.height;
            // Renders at 1.5 times the preview rect; a 200x300 rect gets a 300x450 texture.
            _camera.Render(p, Mathf.RoundToInt(dw * 1.5f), Mathf.RoundToInt(dh * 1.5f));
            _preview.texture = _camera.Texture;
        }

        // Which hand a carried item goes in, so the highlight points at the right hand.
        static bool IsLeftHanded(ItemDrop.ItemData item)
        {
            if (item == null) return false;
            var t = item.m_shared.m_itemType;
            // Only these four types count as off-hand; every other item, none included, points at
            // the main hand.
            return t == ItemDrop.ItemData.ItemType.Shield
                || t == ItemDrop.ItemData.ItemType.Bow
                || t == ItemDrop.ItemData.ItemType.Torch
                || t == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft;
        }

        static void RefreshHand(Hand h, ItemDrop.ItemData held, ItemDrop.ItemData dragging, bool glow)
        {
            // The glow flag passed in already requires bodyFits and the matching hand, so only one
            // hand can glow at a time.
            bool over = dragging != null && glow;
            Sprite s = held != null ? held.GetIcon() : null;
            h.Icon.sprite = s;
            h.Icon.enabled = s != null;
            h.Glow.enabled = over;
        }

        internal static void TurnFigure(float delta)
        {
            // Accumulates without wrapping. DollHandler passes -0.6 per unit of horizontal drag,
            // so dragging right lowers the yaw.
            _camera.Yaw += delta;
        }

        // Click-to-dress: a carried item goes to the socket that is its home (or the first
        // holder slot that takes it) through the engine's own select gesture; otherwise an
        // equippable item from the bag is put on; anything else is declined with a message.
        internal static void DressWithCarried()
        {
            InventoryGui gui = InventoryGui.instance;
            Player p = Player.m_localPlayer;
            // Needs a live GUI, a local player and an item actually being carried, and stops when
            // dress-on-drop is switched off.
            if (gui == null || p == null || gui.m_dragGo == null || gui.m_dragItem == null) return;
            if (!(ConfigManager.hallOfArmsDressOnDrop?.Value ?? true)) return;

            ItemDrop.ItemData item = gui.m_dragItem;

            ArmsEngine.Box box = ArmsEngine.PlayerBox;
            SlotDef home = SlotRegistry.HomeOf(item);
            // With no home slot, the first holder-kind slot in registry order that can hold the
            // item is used.
            if (home == null)
                foreach (SlotDef def in SlotRegistry.All)
                    if (def.Kind == SlotKind.Holder && SlotRegistry.CanHold(def, item)) { home = def; break; }
            int cell;
            if (home != null && box != null && box.Cells.TryGet(home.Key, out cell))
            {
                Vector2i pos = box.PosOf(cell);
                ItemDrop.ItemData held = p.GetInventory().GetItemAt(pos.x, pos.y);
                // Hands the target cell and whatever lies in it to the engine as an ordinary click
                // on that grid cell, so the engine's own move or swap rules apply.
                gui.OnSelectedItem(gui.m_playerGrid, held, pos,
                    InventoryGrid.Modifier.Select);
                return;
            }

            if (item.IsEquipable() && p.GetInventory().ContainsItem(item))
            {
                // The drag is cleared before equipping, and this only happens when the carried
                // item is in the player's own inventory.
                gui.SetupDragItem(null, null, 1);
                p.EquipItem(item, true);
                return;
            }

            p.Message(MessageHud.MessageType.Center,
                "Nothing in the Hall of Arms takes " + Localization.instance.Localize(item.m_shared.m_name),
                0, null, false);
        }

        internal static void ClickHand(bool left)
        {
            InventoryGui gui = InventoryGui.instance;
            Player p = Player.m_localPlayer;
            if (gui == null || p == null) return;

            // With an item held, a click on a hand dresses with it.
            if (gui.m_dragGo != null && gui.m_dragItem != null) { DressWithCarried(); return; }

            // With nothing carried, the visible item in that hand is unequipped; a hidden item is
            // not.
            ItemDrop.ItemData item = left ? p.m_leftItem : p.m_rightItem;
            if (item != null)
                p.UnequipItem(item, true);
        }

        // A click on a socket. Embedded, the cell rides in the socket, so the well only takes a
        // carried item onto that cell. Standalone, a left click uses a quick item, an equipped
        // item is taken off, and anything else moves back to the bag.
        internal static void ClickSocket(string key, bool right)
        {
            if (!_standalone)
            {
                InventoryGui gui = InventoryGui.instance;
                ArmsEngine.Box embedded = ArmsEngine.PlayerBox;
                Player lp = Player.m_localPlayer;
                int at;
                // Embedded, only a left click while carrying an item does anything; it is treated
                // as a click on that slot's grid cell.
                if (right || gui == null || lp == null || embedded == null || gui.m_dragGo == null
                    || !embedded.Cells.TryGet(key, out at)) return;
                Vector2i cellPos = embedded.PosOf(at);
                gui.OnSelectedItem(gui.m_playerGrid, lp.GetInventory().GetItemAt(cellPos.x, cellPos.y),
                    cellPos, InventoryGrid.Modifier.Select);
                return;
            }

            Player p = Player.m_localPlayer;
            ArmsEngine.Box box = ArmsEngine.PlayerBox;
            SlotDef def = SlotRegistry.Get(key);
            int cell;
            if (p == null || box == null || def == null || !box.Cells.TryGet(key, out cell)) return;

            Vector2i pos = box.PosOf(cell);
            ItemDrop.ItemData item = p.GetInventory().GetItemAt(pos.x, pos.y);
            if (item == null) return;

            // Standalone rules in order: a left click on a quick slot uses the item; an equipped
            // item in a gear slot is unequipped on either button; anything else, including a
            // right-clicked quick item, goes back to the bag.
            if (def.Kind == SlotKind.Quick && !right)
            {
                p.UseItem(p.GetInventory(), item, false);
                return;
            }
            if (def.Kind == SlotKind.Gear && p.IsItemEquiped(item))
            {
                p.UnequipItem(item, true);
                return;
            }
            // The message shows only when the bag move reports failure.
            if (!ArmsEngine.MoveToBag(p.GetInventory(), item))
                p.Message(MessageHud.MessageType.Center, "Your bag is full", 0, null, false);
        }

        // ---- clear space ------------------------------------------------

        // Measures the space between the inventory and crafting panels. When it is wide enough,
        // the hall is centred in it, shrunk if the space or the screen height is smaller than
        // the hall at its configured scale.
        static void PlaceClear(InventoryGui gui, RectTransform root, float scale)
        {
            // Needs both neighbouring panels. Otherwise the right-side placement from Build stays.
            if (root == null || gui.m_player == null || gui.m_crafting == null) return;

            Rect inventoryRect = RectIn(root, gui.m_player);
            Rect craftingRect = RectIn(root, gui.m_crafting);

            // Gap between the inventory's right edge and the crafting panel's left edge, less a
            // 24-unit margin. Below 310 units, half the 620 design width, the hall is not moved.
            float space = craftingRect.xMin - inventoryRect.xMax - 24f;
            if (space < 310f) return;

            Rect wr = root.rect;

            // With the inventory ending at -100, crafting starting at 400 and a 1080-tall root:
            // space is 476 and fits is min(0.85, 0.768, 1.507) = 0.768, so the hall shrinks. It is
            // never enlarged beyond the configured scale.
            float fits = Mathf.Min(scale, space / 620f, (wr.height - 40f) / 690f);
            if (fits < scale) _panel.localScale = new Vector3(fits, fits, 1f);

            _panel.anchorMin = _panel.anchorMax = new Vector2(0.5f, 0.5f);
            _panel.pivot = new Vector2(0.5f, 0.5f);
            // Centred on the gap midpoint, converted to an offset from the root's centre, and 20
            // units below centre.
            _panel.anchoredPosition = new Vector2((inventoryRect.xMax + craftingRect.xMin) / 2f - wr.center.x, -20f);
        }

        static Rect RectIn(RectTransform root, RectTransform rt)
        {
            // Corners 0 and 2 are the bottom-left and top-right in world space. Taking the min and
            // max after conversion keeps the rect correct under flipped transforms.
            Vector3[] corners = new Vector3[4];
            rt.GetWorldCorners(corners);
            Vector3 a = root.InverseTransformPoint(corners[0]);
            Vector3 b = root.InverseTransformPoint(corners[2]);
            return Rect.MinMaxRect(Mathf.Min(a.x, b.x), Mathf.Min(a.y, b.y),
                Mathf.Max(a.x, b.x), Mathf.Max(a.y, b.y));
        }

        // ---- the two looks of the one hall ------------------------------

        // Auto is leather only when the art skin is enabled and its panel sprite is loaded;
        // leather without its sprite is the stone, not a hole.
        static HallLook Look()
        {
            // A missing setting behaves as Auto. An explicit Norse is returned as is, and Leather
            // without its sprite falls back to Norse.
            HallLook l = ConfigManager.hallOfArmsLook?.Value ?? HallLook.Auto;
            if (l == HallLook.Auto)
            {
                if (!Skin.UoArtSkin.Enabled || Skin.UoArtSkin.SpriteFor("container.panel") == null)
                    return HallLook.Norse;
                return HallLook.Leather;
            }
            if (l == HallLook.Leather && Skin.UoArtSkin.SpriteFor("container.panel") == null)
                return HallLook.Norse;
            return l;
        }

        /// <summary>
        /// Puts the resolved look, not the setting, into the rebuild key, so loading or losing the
        /// sprite also triggers a rebuild.
        /// </summary>
        static string ApplyLookKey() { return Look().ToString(); }

        // The backdrop, the knots, the title runes and the title follow the live look. The
        // arrangement's geometry is untouched.
        static void ApplyLook()
        {
            // Does nothing before Build has made the backdrop; Build calls it again once the
            // backdrop exists.
            if (_bg == null) return;
            bool lea = Look() == HallLook.Leather;
            _bg.sprite = lea
                ? Skin.UoArtSkin.SpriteFor("container.panel")
                : NorseArt.Panel();
            _bg.type = Image.Type.Sliced;
            _bg.color = Color.white;
            foreach (Image k in _knots) k.enabled = !lea;   // the leather art draws its own hasps
            // The implicit bool checks skip the title parts when they are missing or destroyed.
            if (_titleRunes) _titleRunes.color = lea ? new Color(0.71f, 0.56f, 0.29f) : Color.white;
            if (_title) _title.color = lea ? new Color(0.93f, 0.87f, 0.71f) : NorseArt.Gold;
        }

        static string PresetName(ArmsPreset p)
        {
            return p == ArmsPreset.UoBody ? "UO Body" : p.ToString();
        }

        // The key that rides on a quickbar socket is the one bound to that slot. Empty when
        // nothing is bound.
        static string QuickKeyLabel(SlotDef def)
        {
            // quick1 maps to 0, quick2 to 1, and any other key to 2.
            int i = def.Key == "quick1" ? 0 : def.Key == "quick2" ? 1 : 2;
            var keys = ConfigManager.hallOfArmsQuickKeys;
            if (keys == null || keys[i] == null) return "";
            KeyboardShortcut sc = keys[i].Value;
            string main = sc.MainKey.ToString();
            // Only an Alt modifier shows in the label; other modifiers leave just the main key.
            foreach (KeyCode m in sc.Modifiers)
                if (m == KeyCode.LeftAlt || m == KeyCode.RightAlt) return "Alt " + main;
            return main;
        }

        // ---- helpers ----------------------------------------------------

        // Borrows the game's own tooltip prefab from the inventory.
        static void Tooltip(GameObject on, string topic, string text)
        {
            if (_tooltipPrefab == null && InventoryGui.instance != null)
            {
                // Searches inactive children too and takes the first tooltip that has a prefab. If
                // none is found, later calls search again and add no tooltip meanwhile.
                foreach (UITooltip t in InventoryGui.instance.GetComponentsInChildren<UITooltip>(true))
                {
                    if (t.m_tooltipPrefab != null)
                    {
                        _tooltipPrefab = t.m_tooltipPrefab;
                        break;
                    }
                }
            }
            if (_tooltipPrefab == null) return;

            UITooltip tip = on.AddComponent<UITooltip>();
            tip.m_tooltipPrefab = _tooltipPrefab;
            tip.m_topic = topic;
            tip.m_text = text;
        }

        internal static RectTransform NewRect(string name, Transform parent)
        {
            // The new object takes its parent's layer so it is drawn and raycast with the rest of
            // the UI.
            GameObject go = new GameObject(name, typeof(RectTransform)) { layer = parent.gameObject.layer };
            RectTransform rt = (RectTransform)go.transform;
            rt.SetParent(parent, false);
            return rt;
        }

        static Image NewImage(string name, Transform parent, Sprite sprite, bool raycast)
        {
            Image img = NewRect(name, parent).gameObject.AddComponent<Image>();
            img.sprite = sprite;
            img.raycastTarget = raycast;
            // A raycast target with no art is made fully transparent: it stays invisible but still
            // takes the pointer.
            if (sprite == null && raycast) img.color = new Color(0f, 0f, 0f, 0f);
            return img;
        }

        static RawImage NewRawImage(string name, Transform parent)
        {
            RawImage img = NewRect(name, parent).gameObject.AddComponent<RawImage>();
            img.raycastTarget = false;
            return img;
        }

        static TextMeshProUGUI NewText(string name, Transform parent, float size,
            TextAlignmentOptions align, Color color)
        {
            TextMeshProUGUI t = NewRect(name, parent).gameObject.AddComponent<TextMeshProUGUI>();
            if (_font != null) t.font = _font;
            if (_fontMaterial != null) t.fontSharedMaterial = _fontMaterial;
            t.fontSize = size;
            t.alignment = align;
            t.color = color;
            t.raycastTarget = false;
            // No wrapping keeps long labels on one line. Rich text is on so the stats can use bold
            // tags.
            t.textWrappingMode = TextWrappingModes.NoWrap;
            t.richText = true;
            return t;
        }

        // Top-left anchored, y measured downwards.
        internal static void Place(RectTransform rt, float x, float y, float w, float h)
        {
            rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
            rt.pivot = new Vector2(0f, 1f);
            // For example, Place(rt, 22, 112, 76, 18) sets the top-left corner 22 right and 112
            // down from the parent's top-left, giving anchoredPosition (22, -112).
            rt.anchoredPosition = new Vector2(x, -y);
            rt.sizeDelta = new Vector2(w, h);
        }

        static void Stretch(RectTransform rt)
        {
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.pivot = new Vector2(0.5f, 0.5f);
            // Fills the parent exactly, whatever its size.
            rt.offsetMin = rt.offsetMax = Vector2.zero;
        }

        static void Inset(RectTransform rt, float by)
        {
            Stretch(rt);
            // Shrinks the filled rect by the same amount on every side; an inset of 12 on a
            // 60-unit socket leaves 36 by 36.
            rt.offsetMin = new Vector2(by, by);
            rt.offsetMax = new Vector2(-by, -by);
        }

        // ---- types ------------------------------------------------------

        sealed class Socket
        {
            /// <summary>
            /// Def is the slot, Root the placed box, Cell the holder an adopted grid element is
            /// parented to, Group the dimming control, and Size the layout width cells are scaled
            /// to.
            /// </summary>
            public SlotDef Def;
            public RectTransform Root;
            public RectTransform Cell;
            public CanvasGroup Group;
            public Image Outline;
            public Image Glow;
            public Image Icon;
            public float Size;
        }

        sealed class Hand
        {
            /// <summary>
            /// Root, Icon and Glow are the parts RefreshHand updates each frame.
            /// </summary>
            public RectTransform Root;
            public Image Icon;
            public Image Glow;
            public bool Left;
        }

        sealed class Moved
        {
            /// <summary>
            /// Exactly the parts of a cell's pose that Adopt writes. sizeDelta is not stored
            /// because Adopt never sets it.
            /// </summary>
            public Transform Parent;
            public Vector2 AnchorMin;
            public Vector2 AnchorMax;
            public Vector2 Pivot;
            public Vector2 Anchored;
            public Vector3 Scale;
        }

        // The faint silhouette an empty socket shows: the icon of the first known item the slot
        // can hold, found once per slot and cached, with a per-frame lookup budget.
        static class Outlines
        {
            /// <summary>
            /// Reset to 2 by each Refresh; each cache miss that runs a search uses one.
            /// </summary>
            public static int Budget;

            static readonly Dictionary<string, Sprite> _found
                = new Dictionary<string, Sprite>(StringComparer.Ordinal);

            public static void Clear()
            {
                _found.Clear();
            }

            public static Sprite For(SlotDef def)
            {
                if (def.Kind == SlotKind.Quick) return null;

                Sprite sprite;
                // A cached entry is returned even when it is null, so a slot nothing can fill is
                // searched only once until Clear.
                if (_found.TryGetValue(def.Key, out sprite)) return sprite;
                // When the budget is spent, the miss is not cached, so the slot is tried again on
                // a later frame.
                if (Budget <= 0) return null;
                Budget--;

                sprite = null;
                if (ObjectDB.instance != null)
                {
                    foreach (GameObject prefab in ObjectDB.instance.m_items)
                    {
                        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                        if (drop == null) continue;

                        // Each prefab's item data is cloned, so setting the drop prefab for
                        // CanHold leaves the prefab's own data untouched.
                        ItemDrop.ItemData data = drop.m_itemData.Clone();
                        data.m_dropPrefab = prefab;
                        bool fits;
                        try
                        {
                            fits = SlotRegistry.CanHold(def, data);
                        }
                        catch
                        {
                            // A CanHold that throws counts as no fit, so one odd item cannot stop
                            // the search.
                            fits = false;
                        }
                        if (!fits) continue;

                        sprite = data.GetIcon();
                        // The search stops at the first fitting item in ObjectDB order that has an
                        // icon; fitting items without one are passed over.
                        if (sprite != null) break;
                    }
                }
                _found[def.Key] = sprite;
                return sprite;
            }
        }

        sealed class DollHandler : MonoBehaviour, IPointerDownHandler, IDropHandler, IDragHandler
        {
            public void OnPointerDown(PointerEventData e)
            {
                // Only the left button dresses; other buttons do nothing here.
                if (e.button == PointerEventData.InputButton.Left)
                    DressWithCarried();
            }

            public void OnDrop(PointerEventData e)
            {
                DressWithCarried();
            }

            public void OnDrag(PointerEventData e)
            {
                // While an item is carried, dragging is left to the engine and does not turn the
                // figure.
                if (InventoryGui.instance != null && InventoryGui.instance.m_dragGo != null) return;
                TurnFigure(-e.delta.x * 0.6f);
            }
        }

        sealed class SocketHandler : MonoBehaviour, IPointerDownHandler
        {
            public string Key;

            public void OnPointerDown(PointerEventData e)
            {
                // Left and right buttons map to the two click kinds; any other button is ignored.
                if (e.button == PointerEventData.InputButton.Left)
                {
                    ClickSocket(Key, false);
                    return;
                }
                if (e.button == PointerEventData.InputButton.Right)
                    ClickSocket(Key, true);
            }
        }

        sealed class HandHandler : MonoBehaviour, IPointerDownHandler, IDropHandler
        {
            public bool Left;

            public void OnPointerDown(PointerEventData e)
            {
                // Only a left click reaches ClickHand; dropping a carried item here dresses with
                // it.
                if (e.button == PointerEventData.InputButton.Left)
                    ClickHand(Left);
            }

            public void OnDrop(PointerEventData e)
            {
                DressWithCarried();
            }
        }
    }
}
