using System;
using System.Collections.Generic;
using System.Text;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace VelriRen.HallOfArms;

/// <summary>
/// Appearance swap: carry an item, then give a slot its look. Your real gear stays
/// (the actual item still decides damage, armour, weight); only how you look changes.
/// </summary>
/// <remarks>
/// One look per slot, stored as a slot=prefab list under <see cref="Key"/> in the
/// player's custom data, with patches swapping what is drawn for what is worn.
/// A look of <see cref="Hidden"/> draws nothing in that slot.
/// </remarks>
internal static class Wardrobe
{
    private const string Key = "VikingOS.Looks";
    private const string Hidden = "-";

    private sealed class Row
    {
        public string Slot, Label;
        public ItemDrop.ItemData.ItemType Type;
        public bool CanHide;
        public Image Icon;
        public TextMeshProUGUI Note;
        public Button Take;
    }

    private static readonly Row[] _rows =
    {
        new Row { Slot = "helm",  Label = "Helm", Type = ItemDrop.ItemData.ItemType.Helmet, CanHide = true },
        new Row { Slot = "chest", Label = "Chest", Type = ItemDrop.ItemData.ItemType.Chest },
        new Row { Slot = "legs",  Label = "Legs",  Type = ItemDrop.ItemData.ItemType.Legs },
        new Row { Slot = "cape",  Label = "Cape",  Type = ItemDrop.ItemData.ItemType.Shoulder, CanHide = true },
    };

    public static void Toggle()
    {
        RectTransform root = HallPage.Open("wardrobe", "Wardrobe", Refresh);
        if (root == null) return;
        HallPage.Text(root, 0f, 0f, 0f, 40f, 13f, TextAlignmentOptions.TopLeft, HallPage.Ink(false),
            "Carry an item, then take its look. Your real gear and its stats stay.");
        for (int i = 0; i < _rows.Length; i++)
        {
            Row r = _rows[i];
            float y = 46f + i * 74f;
            r.Icon = HallPage.Icon(root, 0f, y, 54f);
            HallPage.Text(root, 64f, y, 120f, 22f, 16f, TextAlignmentOptions.Left, HallPage.Ink(true), r.Label);
            r.Note = HallPage.Text(root, 64f, y + 22f, 0f, 18f, 12f, TextAlignmentOptions.Left, HallPage.Ink(false), "");
            Row captured = r;
            r.Take = HallPage.Button(root, 64f, y + 40f, 96f, 24f, "Take the look", () => TakeCarried(captured));
            if (r.CanHide) HallPage.Button(root, 166f, y + 40f, 52f, 24f, "Hide", () => Set(captured.Slot, Hidden));
            HallPage.Button(root, r.CanHide ? 224f : 166f, y + 40f, 52f, 24f, "Clear", () => Set(captured.Slot, null));
        }
        Refresh();
    }

    /// <summary>Shows each slot's look, and lets a slot take the carried item's look when its type fits.</summary>
    private static void Refresh()
    {
        ItemDrop.ItemData carried = InventoryGui.instance != null && InventoryGui.instance.m_dragGo != null
            ? InventoryGui.instance.m_dragItem : null;
        foreach (Row r in _rows)
        {
            if (r.Icon == null) continue;
            string look = Get(r.Slot);
            Sprite icon = null;
            if (!string.IsNullOrEmpty(look) && look != Hidden)
            {
                GameObject prefab = ObjectDB.instance?.GetItemPrefab(look);
                icon = prefab != null ? prefab.GetComponent<ItemDrop>()?.m_itemData.GetIcon() : null;
            }
            r.Icon.sprite = icon;
            r.Icon.enabled = icon != null;
            r.Note.text = look == null ? "as worn" : look == Hidden ? "hidden" : Localization.instance.Localize(NameOf(look));
            r.Take.interactable = carried != null && carried.m_shared.m_itemType == r.Type;
        }
    }

    private static void TakeCarried(Row r)
    {
        ItemDrop.ItemData carried = InventoryGui.instance != null && InventoryGui.instance.m_dragGo != null
            ? InventoryGui.instance.m_dragItem : null;
        if (carried?.m_dropPrefab == null || carried.m_shared.m_itemType != r.Type) return;
        Set(r.Slot, carried.m_dropPrefab.name);
    }

    private static string NameOf(string prefab)
    {
        GameObject o = ObjectDB.instance?.GetItemPrefab(prefab);
        return o != null ? o.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_name ?? prefab : prefab;
    }

    // Storage: one row, slot=prefab pairs.

    private static Dictionary<string, string> Looks(Player p)
    {
        Dictionary<string, string> looks = new Dictionary<string, string>(StringComparer.Ordinal);
        if (p == null || !p.m_customData.TryGetValue(Key, out string v) || string.IsNullOrEmpty(v)) return looks;
        foreach (string entry in v.Split(';'))
        {
            int eq = entry.IndexOf('=');
            if (eq > 0) looks[entry.Substring(0, eq)] = entry.Substring(eq + 1);
        }
        return looks;
    }

    public static string Get(string slot) => Looks(Player.m_localPlayer).TryGetValue(slot, out string v) ? v : null;

    public static void Set(string slot, string look)
    {
        Player p = Player.m_localPlayer;
        if (p == null) return;
        Dictionary<string, string> looks = Looks(p);
        if (look == null) looks.Remove(slot); else looks[slot] = look;
        StringBuilder sb = new StringBuilder();
        foreach (KeyValuePair<string, string> e in looks)
        {
            if (sb.Length > 0) sb.Append(';');
            sb.Append(e.Key).Append('=').Append(e.Value);
        }
        if (sb.Length == 0) p.m_customData.Remove(Key); else p.m_customData[Key] = sb.ToString();
        p.SetupEquipment();
    }

    // The drawing. SetupEquipment sets the visuals from the worn items, so each
    // setter swaps the drawn item: the real items keep their damage, armour and
    // weight, and this only changes how they look.

    /// <summary>True when the hall's engine is wanted and this visual is the local player's own figure.</summary>
    private static bool Mine(VisEquipment vis)
    {
        if (!ArmsEngine.Wanted) return false;
        Player p = Player.m_localPlayer;
        return p != null && vis != null && p.m_visEquipment == vis;
    }

    /// <summary>The item to draw instead of <paramref name="itemHash"/>: its look, or nothing if hidden.</summary>
    private static int Swap(string slot, int itemHash)
    {
        if (itemHash == 0) return 0;
        string look = Get(slot);
        if (look == null) return itemHash;
        if (look == Hidden) return 0;
        return ObjectDB.instance != null && ObjectDB.instance.GetItemPrefab(look) != null
            ? StringExtensionMethods.GetStableHashCode(look) : itemHash;
    }

    [HarmonyPatch(typeof(VisEquipment), "SetHelmetItem")]
    [HarmonyPrefix]
    private static void Helmet(VisEquipment __instance, ref int itemHash)
    {
        if (Mine(__instance)) itemHash = Swap("helm", itemHash);
    }

    [HarmonyPatch(typeof(VisEquipment), "SetChestItem")]
    [HarmonyPrefix]
    private static void Chest(VisEquipment __instance, ref int itemHash)
    {
        if (Mine(__instance)) itemHash = Swap("chest", itemHash);
    }
    [HarmonyPatch(typeof(VisEquipment), "SetLegItem")]
    [HarmonyPrefix]
    private static void Legs(VisEquipment __instance, ref int itemHash)
    {
        if (Mine(__instance)) itemHash = Swap("legs", itemHash);
    }

    [HarmonyPatch(typeof(VisEquipment), "SetShoulderItem")]
    [HarmonyPrefix]
    private static void Cape(VisEquipment __instance, ref int itemHash, ref int variant)
    {
        if (!Mine(__instance)) return;
        int look = Swap("cape", itemHash);
        if (look != itemHash) variant = 0;
        itemHash = look;
    }
}
