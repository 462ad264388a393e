using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;

namespace VelriRen.HallOfArms
{
    /// <summary>
    /// One AzuEPI save's layout, read as it was written: the bag depth on the first line,
    /// then one slot key per line in her order.
    /// </summary>
    internal sealed class AzuLayoutText
    {
        public int BagRows;
        public readonly List<string> Keys = new List<string>();

        /// <summary>
        /// Rejects text with no readable depth on the first line, or a depth below 0 or above 64.
        /// </summary>
        public static bool TryParse(string text, out AzuLayoutText layout)
        {
            layout = null;
            if (string.IsNullOrEmpty(text)) return false;
            var lines = text.Split('\n');
            // Example: "3" on the first line gives a bag of 3 rows; "-1", "65" or text that is not
            // a number rejects the whole layout.
            if (!int.TryParse(lines[0].Trim(), out var rows) || rows < 0 || rows > 64) return false;
            layout = new AzuLayoutText { BagRows = rows };
            // Empty lines are kept as empty keys, so later keys stay at their own index.
            for (int i = 1; i < lines.Length; i++) layout.Keys.Add(lines[i].Trim());
            return true;
        }

        /// <summary>
        /// Returns null for an index past the last key rather than throwing.
        /// </summary>
        public string KeyAt(int index)
            => index >= 0 && index < Keys.Count ? Keys[index] : null;

        /// <summary>"quick:0" names the first quick slot; -1 when the key is not a quick slot.</summary>
        public static int QuickIndex(string key)
        {
            if (key == null || !key.StartsWith("quick:", StringComparison.Ordinal)) return -1;
            // "quick:" is six characters, so the number starts at index 6; "quick:x" or "quick:-1"
            // gives -1.
            return int.TryParse(key.Substring(6), out var i) && i >= 0 ? i : -1;
        }
    }

    /// <summary>
    /// Moving AzuEPI's player layout into the Hall of Arms.
    ///
    /// Every item below the bag is re-homed by meaning, not by position: a quick-slot key
    /// becomes the quick slot it was, other items go to the slot that takes them
    /// (SlotRegistry.HomeOf, then any holder that can hold them), then to a free bag cell,
    /// and last to any free Hall of Arms cell. An item with nowhere to go is put back where
    /// it was.
    /// </summary>
    internal static class AzuMigration
    {
        internal const string AzuKey = "AzuEPI.SlotLayout";
        internal const string DoneKey = "VikingOS.FromAzuEPI";

        /// <summary>Returns how many items were moved to a new cell.</summary>
        public static int Migrate(Inventory inv, ArmsEngine.Box box, string azuText, Action<string> say)
        {
            if (!AzuLayoutText.TryParse(azuText, out var azu)) return 0;

            int width = inv.GetWidth();
            var carried = new List<(ItemDrop.ItemData Item, string Key, Vector2i From)>();
            foreach (var item in inv.GetAllItems().ToList())
            {
                var p = item.m_gridPos;
                // Rows at or below her bag depth are her slot rows, whatever our bag depth is.
                if (p.y >= azu.BagRows)
                {
                    // Her slot rows: row and column give the index into her key list.
                    int index = (p.y - azu.BagRows) * width + p.x;
                    carried.Add((item, azu.KeyAt(index), p));
                }
                else if (p.y >= box.BagRows)
                {
                    // Inside her bag but below ours: no key, it takes the fallbacks.
                    carried.Add((item, null, p));
                }
            }
            // Nothing below the bag means nothing changes and no Changed event is raised.
            if (carried.Count == 0) return 0;

            // Take every moved item off the grid first, so none of them blocks a cell another one is sent to.
            foreach (var c in carried) c.Item.m_gridPos = new Vector2i(-1, -1);

            int rehoused = 0;
            foreach (var c in carried)
            {
                var item = c.Item;
                string key = c.Key;
                var from = c.From;
                string itemName = Localization.instance != null ? Localization.instance.Localize(item.m_shared.m_name) : item.m_shared.m_name;

                if (TryTarget(inv, box, item, key, out var target, out var where))
                {
                    item.m_gridPos = target;
                    rehoused++;
                    say?.Invoke(itemName + ": " + where);
                }
                else
                {
                    // No free cell anywhere: put it back where she had it, or, when an earlier item
                    // was sent there, into the cell that item left.
                    item.m_gridPos = FreeFromCell(inv, carried, from);
                    say?.Invoke(itemName + ": no free cell anywhere, left where AzuEPI had it");
                }
            }
            // A single Changed call follows every move, and it runs even when no item found a new
            // cell.
            inv.Changed(false, false);
            return rehoused;
        }

        /// <summary>
        /// The cell an item is sent to, in this order: the quick slot its key names, the slot it
        /// belongs to by kind (HomeOf, then any holder that takes it), a free bag cell, and last
        /// any free Hall of Arms cell.
        /// </summary>
        private static bool TryTarget(Inventory inv, ArmsEngine.Box box, ItemDrop.ItemData item, string key, out Vector2i target, out string where)
        {
            int quick = AzuLayoutText.QuickIndex(key);
            // Only quick indexes 0 to 2 map to quick1, quick2 and quick3; higher indexes fall
            // through.
            if (quick >= 0 && quick < 3 && FreeSlotCell(inv, box, quick == 0 ? "quick1" : quick == 1 ? "quick2" : "quick3", out target))
            {
                where = "quick slot " + (quick + 1);
                return true;
            }

            // HomeOf is tried first; without a home, the first registered holder that can hold the
            // item is used.
            var def = SlotRegistry.HomeOf(item) ??
                      SlotRegistry.All.FirstOrDefault(d => d.Kind == SlotKind.Holder && SlotRegistry.CanHold(d, item));
            if (def != null && FreeSlotCell(inv, box, def.Key, out target))
            {
                where = def.Label;
                return true;
            }

            // FindBagCell gives x below 0 when the bag has no free cell.
            target = ArmsEngine.FindBagCell(inv, box, inv.TopFirst(item));
            if (target.x >= 0)
            {
                where = "the bag";
                return true;
            }

            // Any empty slot cell is used last, even one whose slot would not take this item.
            for (int index = 0; index < box.Cells.Count; index++)
            {
                var p = box.PosOf(index);
                if (inv.GetItemAt(p.x, p.y) == null)
                {
                    target = p;
                    where = "a spare Hall of Arms cell (the bag is full)";
                    return true;
                }
            }

            where = null;
            return false;
        }

        private static Vector2i FreeFromCell(Inventory inv, List<(ItemDrop.ItemData Item, string Key, Vector2i From)> carried, Vector2i from)
        {
            var pos = from;
            ItemDrop.ItemData occupant;
            while ((occupant = inv.GetItemAt(pos.x, pos.y)) != null)
                pos = carried.First(c => c.Item == occupant).From;
            return pos;
        }

        private static bool FreeSlotCell(Inventory inv, ArmsEngine.Box box, string slotKey, out Vector2i pos)
        {
            pos = new Vector2i(-1, -1);
            // A key the box does not lay out gives no cell and (-1, -1).
            if (!box.Cells.TryGet(slotKey, out int index)) return false;
            pos = box.PosOf(index);
            return inv.GetItemAt(pos.x, pos.y) == null;
        }
    }
}
