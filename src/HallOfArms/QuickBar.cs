/*
 * Puts a bar of three sockets on the game's HUD, showing the item held in each quick slot with its
 * stack size and key. A Harmony postfix on Hud.Awake builds the bar and keeps the cells' widgets
 * in static fields. Each call to LateUpdate then shows or hides the bar and refreshes icon, amount
 * and key text from QuickSlots and the configured shortcuts. LateUpdate does nothing until the bar
 * has been built, and errors in either step are logged, not thrown.
 */
using System;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using VelriRen.Configuration;

namespace VelriRen.HallOfArms
{
    // The quick bar on the HUD: the three quick-slot items of the Hall of Arms, each in a socket
    // with its key (Alt+Z, Alt+X, Alt+C by default). Built on the game's Hud when it wakes and kept
    // current in LateUpdate; hidden while no Hall of Arms player is bound.
    [HarmonyPatch]
    internal static class QuickBar
    {
        internal const string BarName = "VikingOS_QuickBar";
        /// <summary>
        /// The bar is 3 × 52 + 2 × 6 = 168 units wide and 52 tall; the cells start at x 0, 58 and
        /// 116.
        /// </summary>
        const float CellSize = 52f, Gap = 6f;

        /// <summary>
        /// Static state, kept from one Build to the next, so a rebuilt HUD replaces it.
        /// </summary>
        static RectTransform _bar;
        static readonly Cell[] _cells = new Cell[3];

        sealed class Cell
        {
            public Image Icon;
            public TextMeshProUGUI Amount;
            public TextMeshProUGUI Key;
        }

        /// <summary>
        /// Runs after the game's own Hud.Awake, so the HUD's children, such as hudroot, already
        /// exist.
        /// </summary>
        [HarmonyPatch(typeof(Hud), "Awake")]
        [HarmonyPostfix]
        static void Hud_Awake_Postfix(Hud __instance)
        {
            // An exception is logged, not thrown, so a failed build leaves the game's HUD working
            // without the bar.
            try
            {
                Build(__instance);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("Hall of Arms: the quick bar could not be built (non-fatal). " + ex);
            }
        }

        public static void LateUpdate()
        {
            try
            {
                // Until Build has succeeded there is no bar, and each call returns here.
                if (_bar == null) return;
                Player p = Player.m_localPlayer;
                // Shown only while the Hall of Arms is wanted, is bound to this very local player,
                // and has a player box.
                bool show = p != null && ArmsEngine.Wanted && ArmsEngine.CurrentPlayer == p && ArmsEngine.PlayerBox != null;
                // SetActive is called only when the state changes, not on every frame.
                if (_bar.gameObject.activeSelf != show) _bar.gameObject.SetActive(show);
                if (!show) return;

                for (int i = 0; i < _cells.Length; i++)
                {
                    Cell c = _cells[i];
                    // A slot's item is read again on every refresh, so the cells follow any change
                    // to the quick slots.
                    ItemDrop.ItemData item = QuickSlots.ItemIn(i);
                    Sprite icon = item?.GetIcon();
                    c.Icon.sprite = icon;
                    // An empty slot hides its icon image; no blank sprite is drawn.
                    c.Icon.enabled = icon != null;
                    // An amount is shown only when more than one is stacked.
                    c.Amount.text = item != null && item.m_stack > 1 ? item.m_stack.ToString() : "";
                    c.Key.text = KeyLabel(i);
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("Hall of Arms: the quick bar failed this frame (non-fatal). " + ex);
            }
        }

        // Bottom centre of the HUD root, above the game's hotbar row.
        static void Build(Hud hud)
        {
            // Falls back to the Hud's own transform when it has no hudroot child.
            Transform parent = hud.transform.Find("hudroot");
            if (parent == null) parent = hud.transform;
            // A bar left by an earlier Hud.Awake is destroyed first, so there is never more than
            // one.
            Transform old = parent.Find(BarName);
            if (old != null) UnityEngine.Object.Destroy(old.gameObject);

            _bar = HallOfArmsPanel.NewRect(BarName, parent);
            // Anchor and pivot both sit at bottom centre, so the bar is centred horizontally and
            // grows upward from 110 units above the bottom edge.
            _bar.anchorMin = _bar.anchorMax = new Vector2(0.5f, 0f);
            _bar.pivot = new Vector2(0.5f, 0f);
            _bar.anchoredPosition = new Vector2(0f, 110f);
            _bar.sizeDelta = new Vector2(3 * CellSize + 2 * Gap, CellSize);

            for (int i = 0; i < _cells.Length; i++)
            {
                RectTransform root = HallOfArmsPanel.NewRect("Cell" + i, _bar);
                // Cell i starts at i × (52 + 6) from the bar's left edge.
                HallOfArmsPanel.Place(root, i * (CellSize + Gap), 0f, CellSize, CellSize);
                Image well = root.gameObject.AddComponent<Image>();
                well.sprite = NorseArt.Socket();
                well.type = Image.Type.Sliced;
                // Raycast targets are turned off on every image and text, so the bar never catches
                // pointer input meant for the game.
                well.raycastTarget = false;

                Image icon = HallOfArmsPanel.NewRect("Icon", root).gameObject.AddComponent<Image>();
                // The icon is inset 7 units on each side, giving 38 × 38 inside a 52 × 52 socket.
                HallOfArmsPanel.Place(icon.rectTransform, 7f, 7f, CellSize - 14f, CellSize - 14f);
                icon.preserveAspect = true;
                icon.raycastTarget = false;
                icon.enabled = false;

                // The amount line starts 34 units down and aligns bottom right; the key line
                // starts 2 units down and aligns top left.
                _cells[i] = new Cell
                {
                    Icon = icon,
                    Amount = NewText("Amount", root, 12f, TextAlignmentOptions.BottomRight, NorseArt.Bone, CellSize - 18f),
                    Key = NewText("Key", root, 11f, TextAlignmentOptions.TopLeft, NorseArt.Gold, 2f),
                };
                // The key text is set already at build time, so it is right before the first
                // refresh.
                _cells[i].Key.text = KeyLabel(i);
            }
            // The bar starts hidden; only LateUpdate shows it, once a player is bound.
            _bar.gameObject.SetActive(false);
        }

        // "Alt+Z" for Z with left or right Alt; empty when nothing is bound.
        internal static string KeyLabel(int i)
        {
            var keys = ConfigManager.hallOfArmsQuickKeys;
            // A missing config array, an index beyond it, or an unset entry all give an empty
            // label.
            if (keys == null || i >= keys.Length || keys[i] == null) return "";
            KeyboardShortcut sc = keys[i].Value;
            // A shortcut with no main key counts as unbound.
            if (sc.MainKey == KeyCode.None) return "";
            string label = sc.MainKey.ToString();
            // Each modifier is put in front of the label so far, so the modifier listed last ends
            // up first: [LeftCtrl, LeftAlt] with Z gives "Alt+Ctrl+Z".
            foreach (KeyCode m in sc.Modifiers)
                label = Short(m) + "+" + label;
            return label;
        }

        static string Short(KeyCode k)
        {
            // Left and right versions of a modifier share one short name; any other key keeps its
            // KeyCode name.
            if (k == KeyCode.LeftAlt || k == KeyCode.RightAlt) return "Alt";
            if (k == KeyCode.LeftControl || k == KeyCode.RightControl) return "Ctrl";
            if (k == KeyCode.LeftShift || k == KeyCode.RightShift) return "Shift";
            return k.ToString();
        }

        // A one-line label across the cell, its top `y` down from the cell's top.
        static TextMeshProUGUI NewText(string name, Transform parent, float size, TextAlignmentOptions align, Color color, float y)
        {
            TextMeshProUGUI t = HallOfArmsPanel.NewRect(name, parent).gameObject.AddComponent<TextMeshProUGUI>();
            // The text runs across the cell, 3 units in from each side and 16 units high.
            HallOfArmsPanel.Place(t.rectTransform, 3f, y, CellSize - 6f, 16f);
            t.fontSize = size;
            t.alignment = align;
            t.color = color;
            t.raycastTarget = false;
            // Wrapping is off, so a long label stays on one line.
            t.textWrappingMode = TextWrappingModes.NoWrap;
            return t;
        }
    }
}
