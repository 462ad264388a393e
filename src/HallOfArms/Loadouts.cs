/*
 * Keeps five named outfits in the local player's custom data, one text line per name, each mapping
 * a slot key to the identity of the item that was in it. Toggle opens the page through HallPage
 * with Refresh as its callback and builds one row per name, storing each row's summary label in
 * _summaries for Refresh to update. Keep reads the items in the player's box cells and saves them.
 * Wear loads a set, scores every inventory item against each remembered entry, and equips or
 * places the best unclaimed match. Save always rereads all lines and rewrites the whole value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using TMPro;
using UnityEngine;

namespace VelriRen.HallOfArms;

// Named loadouts: worn outfits kept as sets. A loadout remembers an item's
// identity, not the slot: prefab, quality, variant and crafter. "Wear" finds
// each remembered item in the inventory again and puts it on.
internal static class Loadouts
{
    private const string Key = "VikingOS.Loadouts"; // CustomData on the player
    private static readonly string[] Names = { "Raid", "Hunt", "Forge", "Voyage", "Feast" };
    /// <summary>
    /// One summary label per row, indexed like Names; Refresh skips entries that have not been
    /// built.
    /// </summary>
    private static readonly TextMeshProUGUI?[] _summaries = new TextMeshProUGUI?[5];

    public static void Toggle()
    {
        // Open returns null when this page was already open (it closes it) or when there is no
        // host, which makes this a toggle.
        var page = HallPage.Open("loadouts", "Loadouts", Refresh);
        if (page == null)
        {
            return;
        }

        HallPage.Text(page, 0f, 0f, 0f, 36f, 13f, TextAlignmentOptions.TopLeft, HallPage.Ink(false),
            "Keep what you wear as a set. Wear puts it back on from your inventory.");
        for (var i = 0; i < Names.Length; i++)
        {
            // The for variable is shared across iterations, so each button lambda needs its own
            // copy of the index.
            var index = i;
            // Rows start below the 36-high intro text and sit 60 apart: 40, 100, 160, 220, 280.
            var rowY = 40f + i * 60f;
            HallPage.Text(page, 0f, rowY, 120f, 22f, 17f,
                TextAlignmentOptions.Left, HallPage.Ink(true), Names[i]);
            // A width of 0 makes the label span the page's full width.
            _summaries[i] = HallPage.Text(page, 0f, rowY + 22f, 0f, 16f, 12f,
                TextAlignmentOptions.Left, HallPage.Ink(false), "");
            // Negative x counts from the right edge: Keep spans -168 to -118, Wear -114 to -64,
            // and Clear -60 to -16.
            HallPage.Button(page, -168f, rowY + 2f, 50f, 24f, "Keep", () => Keep(index));
            HallPage.Button(page, -114f, rowY + 2f, 50f, 24f, "Wear", () => Wear(index));
            // Saving null stores an empty set, so the row then reads "empty".
            HallPage.Button(page, -60f, rowY + 2f, 44f, 24f, "Clear", () => Save(index, null));
        }

        // Open already ran Refresh before these labels existed; this call fills them.
        Refresh();
    }

    private static void Refresh()
    {
        var all = Load(Player.m_localPlayer);
        for (var i = 0; i < _summaries.Length; i++)
        {
            if (_summaries[i] == null)
            {
                continue;
            }
            var set = all[i];
            _summaries[i]!.text = set == null || set.Count == 0
                ? "empty"
                : set.Count + " item(s)";
        }
    }

    private static void Keep(int index)
    {
        var player = Player.m_localPlayer;
        var box = ArmsEngine.PlayerBox;
        if (player == null || box == null)
        {
            return;
        }
        var set = new Dictionary<string, Remembered>(StringComparer.Ordinal);
        // Every registry slot that has a cell on the player's box.
        foreach (var s in SlotRegistry.All)
        {
            if (!box.Cells.TryGet(s.Key, out var cell))
            {
                continue;
            }
            // The item is looked up at the cell's grid position. Items without a drop prefab are
            // skipped because Match compares prefab names.
            var p = box.PosOf(cell);
            var item = player.GetInventory().GetItemAt(p.x, p.y);
            if (item?.m_dropPrefab == null)
            {
                continue;
            }
            // Keyed by slot, so each slot remembers at most one item.
            set[s.Key] = new Remembered
            {
                Prefab = item.m_dropPrefab.name,
                Quality = item.m_quality,
                Variant = item.m_variant,
                Crafter = item.m_crafterID
            };
        }

        // Only this index is replaced; the other loadouts are reread and written back unchanged.
        Save(index, set);
        player.Message(MessageHud.MessageType.TopLeft,
            Names[index] + ": kept " + set.Count + " item(s)");
    }

    // Equip the saved set from wherever the items sit, preferring exact
    // crafter/quality/variant matches. Whatever does not turn up is named.
    private static void Wear(int index)
    {
        var player = Player.m_localPlayer;
        if (player == null || ArmsEngine.PlayerBox == null)
        {
            return;
        }
        var all = Load(player);
        var set = all[index];
        if (set == null || set.Count == 0)
        {
            player.Message(MessageHud.MessageType.Center, Names[index] + " is empty");
            return;
        }

        var inv = player.GetInventory();
        // Each inventory item can serve only one slot, so two identical rings saved in two slots
        // need two rings in the inventory.
        var claimed = new HashSet<ItemDrop.ItemData>();
        var worn = 0;
        var missing = new List<string>();
        foreach (var kv in set)
        {
            // Entries whose slot is unknown or unavailable are skipped without being counted as
            // missing.
            var slot = SlotRegistry.Get(kv.Key);
            if (slot == null || !SlotRegistry.IsAvailable(slot))
            {
                continue;
            }
            var item = inv.GetAllItems()
                .Where(i => !claimed.Contains(i))
                .Select(i => (Item: i, Score: kv.Value.Match(i)))
                .Where(t => t.Score > 0)
                .OrderByDescending(t => t.Score)
                .Select(t => t.Item)
                .FirstOrDefault();
            if (item == null)
            {
                missing.Add(kv.Value.Prefab);
                continue;
            }

            claimed.Add(item);
            // An item that is already equipped is claimed but not counted as worn.
            if (slot.Kind == SlotKind.Gear)
            {
                // Gear slots are an equipped state, not a cell pick.
                if (!player.IsItemEquiped(item) && player.EquipItem(item, true))
                {
                    worn++;
                }
            }
            else if (ArmsEngine.PlaceInSlot(inv, item, slot.Key))
            {
                worn++;
            }
        }

        ArmsEngine.MarkDirty();
        var line = Names[index] + ": " + worn + " item(s) put on";
        if (missing.Count > 0)
        {
            // With six missing items, the first four names are shown followed by "...".
            line += ", " + missing.Count + " not found (" +
                    string.Join(", ", missing.Take(4).Select(Pretty)) +
                    (missing.Count > 4 ? "..." : "") + ")";
        }
        player.Message(MessageHud.MessageType.TopLeft, line);
    }

    // The item's localized display name; the bare prefab name when the
    // prefab or its name is not found.
    private static string Pretty(string prefab)
    {
        var obj = ObjectDB.instance?.GetItemPrefab(prefab);
        var name = obj != null ? obj.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_name : null;
        return name != null ? Localization.instance.Localize(name) : prefab;
    }

    // ---- persistence: CustomData, "slot=prefab:quality:variant:crafter;..."
    // one line per loadout. A malformed item entry is dropped, not a failure.
    private struct Remembered
    {
        public string Prefab;
        public int Quality;
        public int Variant;
        public long Crafter;
        public string Format() => Prefab + ":" + Quality + ":" + Variant + ":" + Crafter;

        /// <summary>
        /// Fewer than four fields or an empty prefab fails. Numbers that do not parse stay 0, but
        /// the entry is still accepted.
        /// </summary>
        public static bool TryParse(string text, out Remembered r)
        {
            r = default;
            var p = text.Split(':');
            if (p.Length < 4 || p[0].Length == 0)
            {
                return false;
            }
            r.Prefab = p[0];
            int.TryParse(p[1], out r.Quality);
            int.TryParse(p[2], out r.Variant);
            long.TryParse(p[3], out r.Crafter);
            return true;
        }

        /// <summary>
        /// Zero means a different prefab. Otherwise the score starts at 1 and adds 4 for quality, 2
        /// for variant and 1 for crafter, up to 8. Quality outweighs variant and crafter together:
        /// same prefab, quality and crafter scores 6, while same prefab, variant and crafter scores
        /// only 4.
        /// </summary>
        public int Match(ItemDrop.ItemData item)
        {
            if (item?.m_dropPrefab == null || item.m_dropPrefab.name != Prefab)
            {
                return 0;
            }
            var score = 1;
            if (item.m_quality == Quality)
            {
                score += 4;
            }
            if (item.m_variant == Variant)
            {
                score += 2;
            }
            if (item.m_crafterID == Crafter)
            {
                score += 1;
            }
            return score;
        }
    }

    private static List<Dictionary<string, Remembered>?> Load(Player? p)
    {
        var result = new List<Dictionary<string, Remembered>?>();
        // A missing player or key gives no lines, so all five sets come back empty.
        var raw = p != null && p.m_customData.TryGetValue(Key, out var v)
            ? v.Split('\n')
            : Array.Empty<string>();
        // The result always has Names.Length sets: extra lines are ignored and missing lines
        // become empty sets.
        for (var i = 0; i < Names.Length; i++)
        {
            var set = new Dictionary<string, Remembered>(StringComparer.Ordinal);
            if (i < raw.Length)
            {
                foreach (var pair in raw[i].Split(';'))
                {
                    var eq = pair.IndexOf('=');
                    // eq > 0 rejects an empty slot key. A repeated key keeps its last entry.
                    if (eq > 0 && Remembered.TryParse(pair.Substring(eq + 1), out var r))
                    {
                        set[pair.Substring(0, eq)] = r;
                    }
                }
            }
            result.Add(set);
        }
        return result;
    }

    private static void Save(int index, Dictionary<string, Remembered>? set)
    {
        var p = Player.m_localPlayer;
        if (p == null)
        {
            return;
        }
        var all = Load(p);
        all[index] = set ?? new Dictionary<string, Remembered>();
        var sb = new StringBuilder();
        for (var i = 0; i < all.Count; i++)
        {
            if (i > 0)
            {
                sb.Append('\n');
            }
            // An empty set writes an empty line, which keeps each line's position matched to its
            // index in Names.
            sb.Append(string.Join(";", all[i]!.Select(kv => kv.Key + "=" + kv.Value.Format())));
        }
        p.m_customData[Key] = sb.ToString();
    }
}
