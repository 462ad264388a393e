using System;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace VelriRen.HallOfArms
{
    /// <summary>
    /// The connections the board gets beyond its own frame.
    ///
    /// The load. EquipInventoryItems_Prefix lays the slot rows before the saved gear is
    /// equipped, so the rows exist when anything reads them.
    ///
    /// The bag. SetInventorySize, the player's one controlled sizing, resizes only the
    /// bag; the rows are never part of the size. DropInvalidItems, which by vanilla
    /// removes any item outside the frame, is given the full frame first, and an item
    /// outside it is moved into a free bag cell instead of being dropped. A player with
    /// a saved layout and no AzuEPI installed is rescued by this same patch.
    ///
    /// Finding a cell. FindEmptySlot, HaveEmptySlot, GetEmptySlots and CanAddItem
    /// count only the bag cells. While MoveAll moves into a governed inventory, a
    /// slot cell that cannot hold the item refuses it and the item stays where it was.
    ///
    /// Drops. A drop into a slot cell, or a swap that would put an item into one,
    /// is refused with a message when the slot cannot hold the item. An equipped item
    /// dragged out of a gear cell onto another item unequips that item unless it
    /// now sits in a gear cell.
    /// </summary>
    internal static class ArmsPatches
    {
        /// <summary>
        /// Runs before the saved gear is equipped, so the slot rows already exist when equipping
        /// reads the grid.
        /// </summary>
        [HarmonyPatch(typeof(Player), nameof(Player.EquipInventoryItems))]
        [HarmonyPrefix]
        private static void EquipInventoryItems_Prefix(Player __instance)
        {
            // A failure here is logged and swallowed, so loading the player never breaks on the
            // rows.
            try
            {
                if (__instance == Player.m_localPlayer && ArmsEngine.Wanted)
                {
                    ArmsEngine.Apply(__instance);
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("Hall of Arms: could not add the slot rows at load (non-fatal). " + ex);
            }
        }

        /// <summary>
        /// Replaces vanilla sizing for the local player once the rows are laid; other players and a
        /// failed Apply fall through to vanilla.
        /// </summary>
        [HarmonyPatch(typeof(Player), nameof(Player.SetInventorySize))]
        [HarmonyPrefix]
        private static bool SetInventorySize_Prefix(Player __instance, int rows)
        {
            try
            {
                if (__instance != Player.m_localPlayer || !ArmsEngine.Wanted) return true;
                // Apply may not succeed, so CurrentPlayer is checked again on the next line rather
                // than assumed.
                if (ArmsEngine.CurrentPlayer != __instance) ArmsEngine.Apply(__instance);
                if (ArmsEngine.CurrentPlayer != __instance) return true;   // the rows are not there, so vanilla sizes the inventory
                // Bag depth is kept within 0 to 9 rows; a saved or requested value outside that
                // range is clamped before it is stored.
                rows = Mathf.Clamp(rows, 0, 9);
                ArmsEngine.ResizeBag(__instance, rows);
                // Only the bag depth is saved under "invrows", never bag plus slot rows, so
                // vanilla reading it back gets the bag size alone.
                __instance.AddUniqueKeyValue("invrows", rows.ToString());
                if (InventoryGui.instance != null) InventoryGui.instance.SetInventorySize(rows);
                // Resizing can leave items below the new bag; this call goes through
                // DropInvalidItems_Prefix, which rescues them first.
                __instance.DropInvalidItems();
                // Returning false skips vanilla, which would otherwise size the inventory without
                // the three slot rows.
                return false;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("Hall of Arms: could not size the bag (vanilla sizing used instead). " + ex);
                // On any error vanilla sizing runs, so the player still gets an inventory of some
                // size.
                return true;
            }
        }

        /// <summary>
        /// Vanilla drops every item outside the frame, so this prefix has to run first to move such
        /// items into the bag.
        /// </summary>
        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.DropInvalidItems))]
        [HarmonyPrefix]
        private static void DropInvalidItems_Prefix(Humanoid __instance)
        {
            try
            {
                var player = __instance as Player;
                if (player == null || player != Player.m_localPlayer) return;
                var inv = player.GetInventory();
                if (ArmsEngine.Wanted && ArmsEngine.CurrentPlayer == player && ArmsEngine.PlayerBox is ArmsEngine.Box box)
                {
                    // The frame is widened to bag plus three slot rows before vanilla checks it;
                    // with bag 4 the height becomes at least 7.
                    if (inv.GetHeight() < box.BagRows + ArmsEngine.ArmRows) inv.SetHeight(box.BagRows + ArmsEngine.ArmRows);
                    // Items beyond row bagRows+3 are moved into the bag; the slot rows themselves
                    // are left alone.
                    Rescue(inv, box.BagRows, box.BagRows + ArmsEngine.ArmRows);
                }
                else if (!ArmsEngine.AzuEpiInstalled && player.m_customData.ContainsKey("VikingOS.SlotLayout"))
                    Rescue(inv, inv.GetHeight(), inv.GetHeight());
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("Hall of Arms: the rescue before DropInvalidItems failed (vanilla runs as usual). " + ex);
            }
        }

        // Any item whose cell lies outside the frame is moved into a free cell of the bag; once the bag
        // has no free cell, the rest are left to the vanilla sweep.
        private static int Rescue(Inventory inv, int bagRows, int limit)
        {
            int moved = 0;
            int width = inv.GetWidth();
            // Iterates a copy, since positions change during the loop.
            foreach (var item in inv.GetAllItems().ToArray())
            {
                var pos = item.m_gridPos;
                // Items inside columns 0 to width-1 and rows 0 to limit-1 stay put.
                if (pos.x >= 0 && pos.x < width && pos.y >= 0 && pos.y < limit) continue;
                var free = FreeCellAbove(inv, bagRows);
                // Once the bag is full the loop stops; the rest stay outside and vanilla drops
                // them.
                if (free.x < 0) break;
                item.m_gridPos = free;
                moved++;
            }
            if (moved > 0)
            {
                // Notifies listeners once for the whole batch rather than per item.
                inv.Changed(false, false);
                Plugin.Log.LogInfo("Hall of Arms: moved " + moved + " item(s) from outside the grid into the bag instead of letting them drop.");
            }
            return moved;
        }

        /// <summary>
        /// Scans rows 0 to rows-1, left to right, top row first; returns (-1, -1) when every bag
        /// cell is taken.
        /// </summary>
        private static Vector2i FreeCellAbove(Inventory inv, int rows)
        {
            for (int y = 0; y < rows; y++)
                for (int x = 0; x < inv.GetWidth(); x++)
                    if (inv.GetItemAt(x, y) == null) return new Vector2i(x, y);
            return new Vector2i(-1, -1);
        }

        [HarmonyPatch(typeof(Inventory), nameof(Inventory.FindEmptySlot))]
        [HarmonyPrefix]
        private static bool FindEmptySlot_Prefix(Inventory __instance, bool topFirst, ref Vector2i __result)
        {
            // Inventories not governed by the engine keep vanilla behaviour.
            if (!ArmsEngine.Governs(__instance, out var box)) return true;
            // Empty cells in the slot rows never count, so picked-up items land only in the bag.
            __result = ArmsEngine.FindBagCell(__instance, box, topFirst);
            return false;
        }

        [HarmonyPatch(typeof(Inventory), nameof(Inventory.HaveEmptySlot))]
        [HarmonyPostfix]
        private static void HaveEmptySlot_Postfix(Inventory __instance, ref bool __result)
        {
            // Overrides vanilla so a free slot cell alone never reports room.
            if (ArmsEngine.Governs(__instance, out var box)) __result = ArmsEngine.BagFreeCells(__instance, box) > 0;
        }

        [HarmonyPatch(typeof(Inventory), nameof(Inventory.GetEmptySlots))]
        [HarmonyPostfix]
        private static void GetEmptySlots_Postfix(Inventory __instance, ref int __result)
        {
            if (ArmsEngine.Governs(__instance, out var box)) __result = ArmsEngine.BagFreeCells(__instance, box);
        }

        // The space an item can take: free room on stacks of the same name plus the free bag cells.
        [HarmonyPatch(typeof(Inventory), nameof(Inventory.CanAddItem), typeof(ItemDrop.ItemData), typeof(int))]
        [HarmonyPostfix]
        private static void CanAddItem_Postfix(Inventory __instance, ItemDrop.ItemData item, int stack, ref bool __result)
        {
            if (item == null || !ArmsEngine.Governs(__instance, out var box)) return;
            // A stack of 0 or less means the whole item stack.
            if (stack <= 0) stack = item.m_stack;

            // Example: 5 of room on partial stacks plus 2 free bag cells at max stack 50 gives 105
            // space.
            int space = __instance.FindFreeStackSpace(item.m_shared.m_name, item.m_worldLevel)
                + ArmsEngine.BagFreeCells(__instance, box) * item.m_shared.m_maxStackSize;
            __result = space >= stack;
        }

        // The inventory MoveAll is currently moving into; AddItemAt_Prefix only acts on that move.
        [ThreadStatic]
        private static Inventory _moveAllInto;

        /// <summary>
        /// The target is held only for the length of MoveAll; the finalizer clears it even when
        /// MoveAll throws.
        /// </summary>
        [HarmonyPatch(typeof(Inventory), nameof(Inventory.MoveAll))]
        [HarmonyPrefix]
        private static void MoveAll_Prefix(Inventory __instance) => _moveAllInto = __instance;

        [HarmonyPatch(typeof(Inventory), nameof(Inventory.MoveAll))]
        [HarmonyFinalizer]
        private static void MoveAll_Finalizer() => _moveAllInto = null;

        [HarmonyPatch(typeof(Inventory), nameof(Inventory.AddItem),
            typeof(ItemDrop.ItemData), typeof(int), typeof(int), typeof(int), typeof(bool))]
        [HarmonyPrefix]
        private static bool AddItemAt_Prefix(Inventory __instance, ItemDrop.ItemData item, int x, int y, ref bool __result)
        {
            // Only adds made by MoveAll into a governed inventory are checked; every other add is
            // left to vanilla.
            if (_moveAllInto != __instance || !ArmsEngine.Governs(__instance, out var box)) return true;

            int index = box.CellAt(new Vector2i(x, y));
            // Cells outside the slot rows, such as the bag, pass through unchanged.
            if (index < 0 && !box.InRows(new Vector2i(x, y))) return true;
            // A slot that can hold the item lets the add go ahead.
            if (index >= 0 && SlotRegistry.CanHold(box.SlotAt(index), item)) return true;

            // A slot cell that cannot hold the item, or a cell in the rows with no slot:
            // the add is refused and the item stays where it was.
            __result = false;
            return false;
        }

        // Dragging into or out of a slot cell is refused with a message when the slot cannot hold the item
        // that would land in it.
        [HarmonyPatch(typeof(InventoryGrid), nameof(InventoryGrid.DropItem))]
        [HarmonyPrefix]
        private static bool GridDropItem_Prefix(InventoryGrid __instance, Inventory fromInventory, ItemDrop.ItemData item, Vector2i pos, ref bool __result)
        {
            try
            {
                var inv = __instance.GetInventory();
                // Nothing is checked without a dragged item.
                if (item == null) return true;

                // A drop target in the rows with no slot gives a null def; CanHold on null decides
                // whether it is refused.
                if (ArmsEngine.Governs(inv, out var box) && box.InRows(pos))
                {
                    int index = box.CellAt(pos);
                    var def = index >= 0 ? box.SlotAt(index) : null;
                    if (!SlotRegistry.CanHold(def, item)) return Refuse(def, item, ref __result);
                }

                // A swap sends the target's item back to the dragged item's old cell, so that
                // cell's slot must be able to hold it.
                var existing = inv.GetItemAt(pos.x, pos.y);
                if (existing != null && existing != item
                    && ArmsEngine.Governs(fromInventory, out var other) && other.InRows(item.m_gridPos))
                {
                    int index = other.CellAt(item.m_gridPos);
                    var def = index >= 0 ? other.SlotAt(index) : null;
                    // Same-name stackable items merge instead of swapping, so the old cell's slot
                    // is not checked.
                    bool mergesWhole = existing.m_shared.m_name == item.m_shared.m_name && existing.m_shared.m_maxStackSize > 1;
                    if (!mergesWhole && !SlotRegistry.CanHold(def, existing)) return Refuse(def, existing, ref __result);
                }
                return true;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("Hall of Arms: the drop check failed (the drop goes ahead as vanilla). " + ex);
                // If the check fails, the drop goes ahead as in vanilla rather than being blocked.
                return true;
            }
        }

        /// <summary>
        /// Always returns false, so the caller can use it directly to skip the vanilla drop.
        /// </summary>
        private static bool Refuse(SlotDef def, ItemDrop.ItemData item, ref bool result)
        {
            result = false;
            string where = def != null ? def.Label : "that cell";
            Player.m_localPlayer?.Message(MessageHud.MessageType.Center,
                Localization.instance.Localize(item.m_shared.m_name) + " does not go in " + where);
            return false;
        }

        // Notes a drag of an equipped item out of a gear cell, so the postfix can check what it swapped with.
        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.OnSelectedItem))]
        [HarmonyPrefix]
        private static void OnSelectedItem_Prefix(InventoryGui __instance, InventoryGrid grid, Vector2i pos, out DragOut __state)
        {
            __state = default;
            try
            {
                var player = Player.m_localPlayer;
                // Only a drag already in progress matters; the click that starts a drag is
                // ignored.
                if (player == null || __instance.m_dragGo == null || __instance.m_dragItem == null) return;
                if (__instance.m_dragInventory != player.GetInventory()) return;
                if (!ArmsEngine.Governs(player.GetInventory(), out var box)) return;

                int index = box.CellAt(__instance.m_dragItem.m_gridPos);
                var def = index >= 0 ? box.SlotAt(index) : null;
                // Only an equipped item taken out of a gear cell is recorded; bag and non-gear
                // cells do nothing.
                if (def == null || def.Kind != SlotKind.Gear || !player.IsItemEquiped(__instance.m_dragItem)) return;

                __state = new DragOut { Active = true, Grid = grid, Pos = pos };
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("Hall of Arms: drag check failed (non-fatal). " + ex);
            }
        }

        // After such a drag, the equipped item now at the target cell is taken off unless that cell is a
        // gear cell.
        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.OnSelectedItem))]
        [HarmonyPostfix]
        private static void OnSelectedItem_Postfix(DragOut __state)
        {
            // Nothing was recorded in the prefix, so there is nothing to check.
            if (!__state.Active) return;
            try
            {
                var player = Player.m_localPlayer;
                var inv = __state.Grid.GetInventory();
                var item = inv.GetItemAt(__state.Pos.x, __state.Pos.y);
                // Reads the item that ended up at the target cell after vanilla moved or swapped
                // it.
                if (player == null || item == null || !player.IsItemEquiped(item)) return;

                int index = ArmsEngine.Governs(inv, out var box) ? box.CellAt(__state.Pos) : -1;
                var def = index >= 0 ? box.SlotAt(index) : null;
                if (def != null && def.Kind == SlotKind.Gear) return;   // a gear cell keeps its item equipped

                // Passes true so the unequip effects play, then marks the board for redraw.
                player.UnequipItem(item, true);
                ArmsEngine.MarkDirty();
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("Hall of Arms: could not take off the dragged item (non-fatal). " + ex);
            }
        }

        [HarmonyPatch(typeof(Inventory), nameof(Inventory.Changed))]
        [HarmonyPostfix]
        private static void InventoryChanged_Postfix(Inventory __instance)
        {
            // Any change to a governed inventory marks the board for redraw.
            if (ArmsEngine.Governs(__instance, out _)) ArmsEngine.MarkDirty();
        }

        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.EquipItem))]
        [HarmonyPostfix]
        private static void EquipItem_Postfix(Humanoid __instance, bool __result)
        {
            // Only a successful equip of the local player marks the board.
            if (__result && __instance == Player.m_localPlayer) ArmsEngine.MarkDirty();
        }

        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UnequipItem))]
        [HarmonyPostfix]
        private static void UnequipItem_Postfix(Humanoid __instance)
        {
            if (__instance == Player.m_localPlayer) ArmsEngine.MarkDirty();
        }

        /// <summary>
        /// Carried from the OnSelectedItem prefix to its postfix; Active stays false when nothing
        /// was recorded.
        /// </summary>
        private struct DragOut
        {
            public bool Active;
            public InventoryGrid Grid;
            public Vector2i Pos;
        }
    }
}
