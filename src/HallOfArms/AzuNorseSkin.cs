/*
 * Dresses an equipment panel inside the inventory GUI with replacement art. It swaps the panel
 * Image's sprite for a sliced one, lays a stretched overlay over the preview object and puts a
 * small icon in the top-left corner of each slot whose name contains a known word. LateUpdate
 * drives this every frame: it undoes the art once the feature is no longer wanted and otherwise
 * searches at most every half second while the inventory is visible. Apply records the panel's
 * original sprite and type and every GameObject it creates, so Restore can undo all of it.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace VelriRen.HallOfArms
{
    /// <summary>
    /// Norse art over AzuEPI's equipment panel: the panel's sprite, a doorway around its preview
    /// and a rune on each slot.
    /// </summary>
    internal static class AzuNorseSkin
    {
        /// <summary>
        /// Find matches the panel and preview by exact name. FindAll matches slots by ordinal
        /// prefix and hands the rest of the name to RuneFor.
        /// </summary>
        private const string PanelName   = "AzuEPI_PlayerBkg";
        private const string PreviewName = "AzuEPI_PlayerPreview";
        private const string SlotPrefix  = "AzuEPI_Slot_";
        private const string Mark        = "VikingOS norse";

        /// <summary>
        /// The three panel fields hold what Apply replaced. _panelImage also detects a rebuilt GUI,
        /// because a destroyed Unity object compares equal to null.
        /// </summary>
        private static Image _panelImage;
        private static Sprite _panelSprite;
        private static Image.Type _panelType;
        /// <summary>
        /// Holds each GameObject made by Add, so that Restore can destroy them.
        /// </summary>
        private static readonly List<GameObject> _added = new List<GameObject>();

        /// <summary>
        /// _nextSearch throttles Apply's tree walk, and _applied stops further walks once a pass
        /// has finished.
        /// </summary>
        private static float _nextSearch;
        private static bool _applied;

        /// <summary>
        /// Missing config entries count as Auto and true, so only an explicit Leather look or a
        /// panel switch set to false turns the art off.
        /// </summary>
        private static bool Wanted
        {
            get
            {
                return RunMode.HasUI && ArmsEngine.AzuEpiInstalled
                    && !VelriRen.Skin.UoArtSkin.Enabled
                    && (VelriRen.Configuration.ConfigManager.hallOfArmsLook?.Value ?? HallLook.Auto) != HallLook.Leather
                    && (VelriRen.Configuration.ConfigManager.hallOfArmsPanel?.Value ?? true);
            }
        }

        public static void LateUpdate()
        {
            try
            {
                InventoryGui gui = InventoryGui.instance;
                if (gui == null) return;

                if (!Wanted)
                {
                    // Restore clears _applied, so this undo happens once and later frames simply
                    // return.
                    if (_applied) Restore();
                    return;
                }
                if (!InventoryGui.IsVisible()) return;

                // The added objects were destroyed along with the old GUI, so the list is only
                // cleared and the next search applies the art again.
                if (_applied && _panelImage == null) { _added.Clear(); _applied = false; } // rebuilt GUI
                if (_applied || Time.time < _nextSearch) return;
                // If the panel is missing, Apply returns without setting _applied, so the search
                // repeats. For example, a try at 10.2 s means the next one is at 10.7 s.
                _nextSearch = Time.time + 0.5f;
                Apply(gui.m_inventoryRoot);
            }
            catch (Exception e)
            {
                // On any exception everything added is undone and the next search waits five
                // seconds.
                Plugin.Log.LogWarning("Hall of Arms: the Norse skin over AzuEPI failed; AzuEPI's own look stays (non-fatal). " + e.Message);
                Restore();
                _nextSearch = Time.time + 5f;
            }
        }

        private static void Apply(Transform root)
        {
            if (root == null) return;
            Transform panel = Find(root, PanelName);
            if (panel == null) return;

            // Only the first panel match is used. If it has no Image, the overlay and runes are
            // still added.
            Image image = panel.GetComponent<Image>();
            if (image != null)
            {
                _panelImage = image;
                _panelSprite = image.sprite;
                _panelType = image.type;
                image.sprite = NorseArt.Panel();
                image.type = Image.Type.Sliced;
            }

            Transform doorway = Find(root, PreviewName);
            // The child-name check prevents a second overlay from being stacked on the preview.
            if (doorway != null && doorway.Find("VikingOS norse doorway") == null)
                Stretch(Add(doorway, "VikingOS norse doorway", NorseArt.Doorway()).rectTransform, -6f);

            foreach (Transform slot in FindAll(root, SlotPrefix))
            {
                if (slot.Find("VikingOS norse rune") != null) continue;
                char rune = RuneFor(slot.name.Substring(SlotPrefix.Length));
                // RuneFor returns default ('\0') for a name it does not recognise, and that slot
                // gets no rune.
                if (rune == default) continue;
                RectTransform rt = Add(slot, "VikingOS norse rune", NorseArt.Rune(rune, 32)).rectTransform;
                // The rune is pinned 16 by 16 at the slot's top-left corner, 2 units right and 1
                // unit down.
                rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
                rt.pivot = new Vector2(0f, 1f);
                rt.anchoredPosition = new Vector2(2f, -1f);
                rt.sizeDelta = new Vector2(16f, 16f);
            }
            // The pass counts as done even if no slots were found, so slots that appear later are
            // not decorated.
            _applied = true;
        }

        /// <summary>Gives the panel's art back and drops everything added. Safe to call repeatedly.</summary>
        public static void Restore()
        {
            // The sprite goes back only if the panel still exists; added objects that are already
            // destroyed are skipped.
            if (_panelImage != null) { _panelImage.sprite = _panelSprite; _panelImage.type = _panelType; }
            foreach (GameObject go in _added) if (go != null) UnityEngine.Object.Destroy(go);
            _added.Clear();
            _panelImage = null;
            _applied = false;
        }

        /// <summary>
        /// Matching is by case-insensitive substring, and the first hit wins. "backpack" and "bag"
        /// are tested before "back", so "Backpack" gets the bag rune rather than the cape rune.
        /// </summary>
        private static char RuneFor(String name)
        {
            String n = name.ToLowerInvariant();
            if (n.Contains("helm")) return 'ᚺ';
            if (n.Contains("chest")) return 'ᛒ';
            if (n.Contains("leg")) return 'ᛚ';
            if (n.Contains("backpack") || n.Contains("bag")) return 'ᛈ';
            if (n.Contains("back") || n.Contains("cape") || n.Contains("shoulder")) return 'ᚲ';
            if (n.Contains("util") || n.Contains("belt")) return 'ᛗ';
            if (n.Contains("trinket")) return 'ᛃ';
            if (n.Contains("wish")) return 'ᚠ';
            if (n.Contains("demist") || n.Contains("wisp")) return 'ᛋ';
            if (n.Contains("neck")) return 'ᚾ';
            if (n.Contains("finger") || n.Contains("ring")) return 'ᚱ';
            if (n.Contains("quiver")) return 'ᛇ';
            return default;
        }

        private static Image Add(Transform parent, String name, Sprite sprite)
        {
            // The object takes the parent's layer and its local placement (worldPositionStays
            // false). raycastTarget is off, so the art does not take pointer hits meant for the
            // slot.
            GameObject go = new GameObject(name, typeof(RectTransform));
            go.layer = parent.gameObject.layer;
            go.transform.SetParent(parent, false);
            Image img = go.AddComponent<Image>();
            img.sprite = sprite;
            img.raycastTarget = false;
            _added.Add(go);
            return img;
        }

        private static void Stretch(RectTransform rt, float outset)
        {
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = new Vector2(outset, outset);
            rt.offsetMax = new Vector2(-outset, -outset);
        }

        /// <summary>
        /// Walks the tree depth-first with an explicit stack and stops after 6000 popped
        /// transforms. It returns the first exact match, or null if none is found or the cap is
        /// reached.
        /// </summary>
        private static Transform Find(Transform root, String name)
        {
            Stack<Transform> stack = new Stack<Transform>();
            stack.Push(root);
            int visited = 0;
            while (stack.Count > 0 && visited++ < 6000)
            {
                Transform t = stack.Pop();
                if (t.name == name) return t;
                for (int i = 0; i < t.childCount; i++) stack.Push(t.GetChild(i));
            }
            return null;
        }

        /// <summary>
        /// Uses the same capped walk as Find but collects every name with the prefix, including
        /// slots nested inside other slots.
        /// </summary>
        private static List<Transform> FindAll(Transform root, String prefix)
        {
            List<Transform> found = new List<Transform>();
            Stack<Transform> stack = new Stack<Transform>();
            stack.Push(root);
            int visited = 0;
            while (stack.Count > 0 && visited++ < 6000)
            {
                Transform t = stack.Pop();
                if (t.name.StartsWith(prefix, StringComparison.Ordinal)) found.Add(t);
                for (int i = 0; i < t.childCount; i++) stack.Push(t.GetChild(i));
            }
            return found;
        }
    }
}
