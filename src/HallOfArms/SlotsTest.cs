/*
 * Runs in-game self-checks and prints each result through a text callback. Run resets the pass and
 * fail counters, dispatches on the mode and prints a tally, and Check writes one PASS or FAIL line
 * per assertion. The cell checks use SlotCells on its own. The guard and migration checks build
 * 8-by-7 inventories with NewBox, register them with ArmsEngine so its placement rules apply, fill
 * them with cloned item prefabs and unregister them again. Status prints the live player's layout,
 * and Unpack turns the feature off and empties its rows into the bag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace VelriRen.HallOfArms
{
    /// <summary>
    /// In-game checks of the Hall of Arms cells, guards and migration. They run against test
    /// inventories, not the player's own.
    /// </summary>
    internal static class SlotsTest
    {
        /// <summary>
        /// The counters are reset at the start of each Run, incremented by Check and printed by
        /// Run.
        /// </summary>
        private static int _pass, _fail;
        private static Action<String> _say;

        public static void Run(Action<String> say, String mode)
        {
            _say = say;
            _pass = _fail = 0;
            // A null mode means status, and the mode is lowercased so "ALL" also works. Any
            // unrecognised mode shows status, and status returns before the tally line.
            switch ((mode ?? "status").ToLowerInvariant())
            {
                case "cells":   Cells();   break;
                case "guards":  Guards();  break;
                case "migrate": Migrate(); break;
                case "all":     Cells(); Guards(); Migrate(); break;
                default:        Status();  return;
            }
            say(string.Format("slotstest: {0} passed, {1} failed.", _pass, _fail));
        }

        private static void Check(bool ok, String what)
        {
            if (ok) _pass++; else _fail++;
            _say((ok ? "PASS  " : "FAIL  ") + what);
        }

        // ---- status --------------------------------------------------------

        private static void Status()
        {
            _say(string.Format("Hall of Arms: setting {0}, AzuEPI {1}, wanted {2}.",
                VelriRen.Configuration.ConfigManager.hallOfArmsEngine?.Value,
                ArmsEngine.AzuEpiInstalled ? "installed (VikingOS only skins it)" : "not installed",
                ArmsEngine.Wanted));
            Player player = Player.m_localPlayer;
            ArmsEngine.Box box = ArmsEngine.PlayerBox;
            // The live layout is shown only when a box exists and the engine's current player is
            // the local player.
            if (player == null || box == null || ArmsEngine.CurrentPlayer != player)
            {
                _say("Not applied to a player right now.");
                return;
            }
            Inventory inv = player.GetInventory();
            // The slot rows begin right after the bag: with BagRows 4 and Rows 3 they are rows 4
            // to 6.
            _say(string.Format("Bag {0} rows, slot rows {1}-{2}, inventory height {3}, bag free cells {4}.",
                box.BagRows, box.BagRows, box.BagRows + SlotCells.Rows - 1, inv.GetHeight(), ArmsEngine.BagFreeCells(inv, box)));
            foreach (SlotDef def in SlotRegistry.All)
            {
                int cell;
                if (!box.Cells.TryGet(def.Key, out cell))
                {
                    _say(string.Format("  {0,-10} no cell", def.Key));
                    continue;
                }
                // PosOf turns a cell index into grid coordinates in the inventory.
                Vector2i pos = box.PosOf(cell);
                ItemDrop.ItemData item = inv.GetItemAt(pos.x, pos.y);
                string what = item == null ? "empty"
                    : Localization.instance.Localize(item.m_shared.m_name) + (player.IsItemEquiped(item) ? " (worn)" : "");
                _say(string.Format("  {0,-10} cell {1,2} ({2},{3}) {4}{5}: {6}",
                    def.Key, cell, pos.x, pos.y, SlotRegistry.IsAvailable(def) ? "" : "[unavailable] ", def.Owner ?? "VikingOS", what));
            }
        }

        // ---- cells ---------------------------------------------------------

        private static void Cells()
        {
            // A width of 8 gives 8 × 3 = 24 cells, and the last 3 (21, 22 and 23) are quick cells.
            var m = new SlotCells(8);
            Check(m.Count == 24 && m.FirstQuickCell == 21, "an 8-wide map has 24 cells, quick cells from 21");
            Check(m.Assign("helm", 0) == 0,     "a preferred free cell is given");
            Check(m.Assign("helm", 5) == 0,     "a slot keeps its cell");
            // Cell 0 belongs to helm, so the scan from 0 finds cell 1.
            Check(m.Assign("other", 0) == 1,    "a taken preference falls to the first free general cell");
            Check(m.Assign("q1", 21) == 21,     "a quick slot gets its quick cell");
            // -1 is never a valid preference, so the scan takes the lowest free cell, which is 2
            // because 0 and 1 are taken.
            Check(m.Assign("anon", -1) == 2,    "no preference: first free general cell");

            string fmt = m.Format();
            // Cells are listed in ascending order, so this gives helm=0;other=1;anon=2;q1=21.
            Check(SlotCells.Parse(fmt, 8).Format() == fmt, "format and parse agree (" + fmt + ")");
            // In this text, helm=3 repeats a key, x=99 is out of range, y=abc is not a number, =4
            // has no key and z=0 hits a taken cell. Only helm=0 and w=4 are kept.
            Check(SlotCells.Parse("helm=0;helm=3;x=99;y=abc;=4;z=0;w=4", 8).Format() == "helm=0;w=4",
                  "damaged entries are skipped, not thrown");

            // The order of the && terms matters: the release must happen before cell 2 reads empty
            // and is given to the next key that has no preference.
            Check(m.Release("anon") && m.KeyAt(2) == null && m.Assign("new", -1) == 2, "a released cell is reused");
            var tiny = new SlotCells(1);
            // A width of 1 gives 3 cells, all of them quick (FirstQuickCell is 0), so with no
            // preference no general cell is left.
            Check(tiny.Assign("g", -1) == -1, "no free general cell gives -1");
        }

        // ---- guards --------------------------------------------------------

        /// <summary>The engine's own guards, run against test inventories.</summary>
        private static void Guards()
        {
            ArmsEngine.Box box;
            // Make needs ObjectDB's prefabs, so without a world the checks are skipped instead of
            // failed.
            if (ObjectDB.instance == null || Player.m_localPlayer == null)
            {
                _say("guards: needs a world (ObjectDB).");
                return;
            }
            Inventory test = NewBox(out box);
            Inventory src = null;
            try
            {
                ArmsEngine.Box dstBox;
                SlotDef helm = SlotRegistry.Get("helm"), chest = SlotRegistry.Get("chest"), q1 = SlotRegistry.Get("quick1");
                ItemDrop.ItemData helmet = Make("HelmetLeather", 1), wood = Make("Wood", 1);

                Check(SlotRegistry.CanHold(helm, helmet), "the helm slot holds a helmet");
                Check(!SlotRegistry.CanHold(chest, helmet), "the chest slot refuses a helmet");
                Check(!SlotRegistry.CanHold(helm, wood), "a gear slot refuses wood");
                Check(SlotRegistry.CanHold(q1, wood), "a quick slot holds anything");

                // Fills the bag through the game's own AddItem; none of it may land in the rows.
                int atQuick1; box.Cells.TryGet("quick1", out atQuick1);
                Vector2i qPos = box.PosOf(atQuick1);
                test.AddItem(Make("Raspberry", 5), qPos);
                // Adds 50-wood stacks until AddItem refuses, with a cap of 64. Each stack fills
                // one bag cell, so 4 × 8 = 32 stacks are expected.
                int stacks = 0; while (stacks < 64 && test.AddItem(Make("Wood", 50))) stacks++;
                // Every wood stack must sit in a row below BagRows, which means inside the bag.
                bool aboveRows = test.GetAllItems().All(delegate(ItemDrop.ItemData i) { return (i.m_dropPrefab == null ? null : i.m_dropPrefab.name) != "Wood" || i.m_gridPos.y < box.BagRows; });
                Check(stacks == box.BagRows * 8 && aboveRows, string.Format(
                      "vanilla AddItem filled the bag ({0} stacks) and none landed in the rows", stacks));
                // Checks that the empty slot rows are left out of the empty-slot counts.
                Check(!test.HaveEmptySlot() && test.GetEmptySlots() == 0, "a full bag reports no empty slot, though the rows have empty cells");
                Check(!test.CanAddItem(Make("Stone", 1), -1), "a full bag cannot take stone");
                // Three berries should still fit because the 5-berry stack in the quick cell has
                // room.
                Check(test.CanAddItem(Make("Raspberry", 3), -1), "berries still fit: the quick slot's stack has room");

                int before = Count(test, "Raspberry");
                test.AddItem(Make("Raspberry", 3));
                ItemDrop.ItemData at = test.GetItemAt(qPos.x, qPos.y);
                // 5 + 3 = 8 berries are expected on the quick cell.
                Check(Count(test, "Raspberry") == before + 3 && at != null && at.m_stack == 8, "picked-up berries stacked onto the quick slot");

                // Take-all into a Hall of Arms box: a helmet goes back to its helm cell, and wood
                // aimed at the chest cell goes to the bag.
                Inventory dst = NewBox(out dstBox);
                // The source inventory is not registered but has the same shape as dst (4 + 3
                // rows), so the slot cell positions line up.
                src = new Inventory("hoa-test-src", null, 8, dstBox.BagRows + SlotCells.Rows);
                int hc; dstBox.Cells.TryGet("helm", out hc);
                int cc; dstBox.Cells.TryGet("chest", out cc);
                src.AddItem(Make("HelmetLeather", 1), dstBox.PosOf(hc));
                src.AddItem(Make("Wood", 20), dstBox.PosOf(cc));
                src.AddItem(Make("Stone", 10), new Vector2i(0, 0));
                // The stack totals are taken before MoveAll, to prove that nothing is lost or
                // duplicated.
                int itemsBefore = Total(src) + Total(dst);
                dst.MoveAll(src);
                ItemDrop.ItemData helmAt = dst.GetItemAt(dstBox.PosOf(hc).x, dstBox.PosOf(hc).y);
                ItemDrop.ItemData chestAt = dst.GetItemAt(dstBox.PosOf(cc).x, dstBox.PosOf(cc).y);
                Check(helmAt != null && helmAt.m_dropPrefab != null && helmAt.m_dropPrefab.name == "HelmetLeather",
                      "take-all puts a helmet back in its slot cell");
                Check(chestAt == null && dst.GetAllItems().Any(delegate(ItemDrop.ItemData i) { return (i.m_dropPrefab == null ? null : i.m_dropPrefab.name) == "Wood" && i.m_gridPos.y < dstBox.BagRows; }),
                      "wood aimed at the chest cell went to the bag instead");
                Check(Total(src) + Total(dst) == itemsBefore && src.NrOfItems() == 0,
                      string.Format("take-all moved every item and lost none ({0} items)", itemsBefore));

                ArmsEngine.ForgetTest(dst);
            }
            finally { ArmsEngine.ForgetTest(test); }
        }

        // ---- migrate -------------------------------------------------------

        /// <summary>An old AzuEPI layout migrated into the cells of a test box.</summary>
        private static void Migrate()
        {
            Inventory src;
            ArmsEngine.Box box;
            if (ObjectDB.instance == null || Player.m_localPlayer == null)
            {
                _say("migrate: needs a world (ObjectDB).");
                return;
            }
            // Migration moves items within one registered inventory, so the new box is both source
            // and target.
            src = NewBox(out box);
            try
            {
                // An old layout: pieces loose in the rows above the bag. Migration puts each piece
                // in its cell, the mead in quick slot 1 and the wood down into the bag.
                src.AddItem(Make("HelmetLeather", 1), new Vector2i(0, 4));
                src.AddItem(Make("ArmorLeatherChest", 1), new Vector2i(1, 4));
                src.AddItem(Make("Wood", 30), new Vector2i(3, 4));
                src.AddItem(Make("Wishbone", 1), new Vector2i(5, 4));
                src.AddItem(Make("MeadHealthMinor", 4), new Vector2i(0, 5));
                src.AddItem(Make("Stone", 10), new Vector2i(2, 1));

                int items = Total(src), n = src.NrOfItems();
                var moved = new List<String>();
                // AzuEPI's old slots.
                string azu = "4\n$azu_epi_helmet\n$azu_epi_chest\n$azu_epi_legs\n$azu_epi_shoulder\n$azu_epi_utility\n$item_wishbone\n$item_demister\n$azu_epi_trinket\nquick:0\nquick:1\nquick:2";
                // Migrate returns how many items it placed and reports each move through the
                // callback; the moves are printed below.
                int done = AzuMigration.Migrate(src, box, azu, delegate(String s) { moved.Add(s); });

                ArmsEngine.Box dstBox = box;
                foreach (String m in moved) _say("      " + m);
                Check(At(src, dstBox, "helm")?.m_dropPrefab?.name == "HelmetLeather", "the helmet went to Helm");
                Check(At(src, dstBox, "chest")?.m_dropPrefab?.name == "ArmorLeatherChest", "the tunic went to Chest");
                SlotDef wishbone = SlotRegistry.Get("wishbone");
                // The expected home of the Wishbone depends on whether a "wishbone" slot is
                // registered and available; otherwise Utility is expected.
                bool hasWishSlot = wishbone != null && SlotRegistry.IsAvailable(wishbone);
                Check(hasWishSlot ? At(src, dstBox, "wishbone")?.m_dropPrefab?.name == "Wishbone"
                                  : At(src, dstBox, "utility")?.m_dropPrefab?.name == "Wishbone",
                      hasWishSlot ? "the Wishbone went to its own slot" : "the Wishbone went to Utility (its own slot is off)");
                Check(At(src, dstBox, "quick1")?.m_dropPrefab?.name == "MeadHealthMinor", "the mead went to quick slot 1");
                Check(src.GetAllItems().Any(delegate(ItemDrop.ItemData i) { return (i.m_dropPrefab == null ? null : i.m_dropPrefab.name) == "Wood" && i.m_gridPos.y < dstBox.BagRows; }),
                      "the wood went to the bag");
                Check(src.GetItemAt(2, 1)?.m_dropPrefab?.name == "Stone", "a bag item was not touched");
                // Five of the six items are expected to be placed, and the stone in the bag is
                // left alone.
                Check(Total(src) == items && src.NrOfItems() == n && done == 5, string.Format(
                      "nothing lost or made ({0} items, {1} in stacks, {2} placed)", n, items, done));
                // Each cell is keyed as x*100 + y, for example (3,4) gives 304, and any key shared
                // by two items fails the check.
                Check(!src.GetAllItems().GroupBy(delegate(ItemDrop.ItemData i) { return i.m_gridPos.x * 100 + i.m_gridPos.y; })
                       .Any(delegate(IGrouping<int, ItemDrop.ItemData> g) { return g.Count() > 1; }), "no two items share a cell");
            }
            finally { ArmsEngine.ForgetTest(src); }
        }

        // ---- helpers -------------------------------------------------------

        private static ItemDrop.ItemData At(Inventory inv, ArmsEngine.Box box, String slot)
        {
            int cell;
            // Returns null when the box has no cell for the slot, so the ?. chains in the checks
            // fail instead of throwing.
            if (!box.Cells.TryGet(slot, out cell)) return null;
            Vector2i p = box.PosOf(cell);
            return inv.GetItemAt(p.x, p.y);
        }

        private static Inventory NewBox(out ArmsEngine.Box box)
        {
            // The inventory is 8 wide and 7 high: 4 bag rows plus the SlotCells.Rows 3 slot rows.
            var inv = new Inventory("hoa-test", null, 8, 7);
            var map = new SlotCells(8);
            foreach (SlotDef d in SlotRegistry.All)
                map.Assign(d.Key, d.PreferredCell < 0 ? map.Count + d.PreferredCell : d.PreferredCell);
            box = new ArmsEngine.Box { BagRows = 4, Cells = map };
            // Registering the inventory makes ArmsEngine apply its rules to it, and ForgetTest
            // removes it again.
            ArmsEngine.RegisterTest(inv, box);
            return inv;
        }

        private static ItemDrop.ItemData Make(String prefabName, int stack)
        {
            GameObject go = ObjectDB.instance.GetItemPrefab(prefabName);
            if (go == null) throw new InvalidOperationException("no prefab " + prefabName);
            // The test works on a clone of the prefab's item data. m_dropPrefab is set because the
            // checks identify items by its name.
            ItemDrop.ItemData it = go.GetComponent<ItemDrop>().m_itemData.Clone();
            it.m_dropPrefab = go;
            // A requested stack above the item's maximum stack size is clamped to that maximum.
            it.m_stack = Mathf.Min(stack, it.m_shared.m_maxStackSize);
            return it;
        }

        private static int Count(Inventory inv, String prefab)
        {
            // Sums stack sizes rather than entries, and items without a drop prefab are ignored.
            return inv.GetAllItems().Where(delegate(ItemDrop.ItemData i) { return i.m_dropPrefab != null && i.m_dropPrefab.name == prefab; }).Sum(delegate(ItemDrop.ItemData i) { return i.m_stack; });
        }

        private static int Total(Inventory inv)
        {
            return inv.GetAllItems().Sum(delegate(ItemDrop.ItemData i) { return i.m_stack; });
        }

        /// <summary>
        /// Turns Hall of Arms off and empties its rows into the bag; worn gear stays worn.
        /// </summary>
        public static void Unpack(Action<String> say)
        {
            // The setting is switched off first, so the feature stays off even when no player is
            // present.
            VelriRen.Configuration.ConfigManager.hallOfArmsEngine.Value = ArmsEngineMode.Off;
            Player p = Player.m_localPlayer;
            if (p == null || ArmsEngine.CurrentPlayer != p)
            {
                say("Hall of Arms is now Off and holds no rows for you.");
                return;
            }
            int stuck;
            // stuck reports how many items could not be moved because the bag is full.
            if (ArmsEngine.Unpack(p, out stuck))
                say("Hall of Arms is now Off: its rows are emptied into your bag and your gear stays worn. Set '10 - Hall of Arms / Slots' back to Auto to turn it on again.");
            else
                say(string.Format("Hall of Arms is now Off, but {0} item(s) are still in its rows because the bag is full. Make room; they move by themselves.", stuck));
        }
    }
}
