using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using VelriRen.Configuration;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace VelriRen.HallOfArms
{
    /// <summary>
    /// The inventory geometry engine: turns a player's inventory into
    /// bag (full width, grid rows 0..N-1) over Hall of Arms slot rows
    /// (the extra 3 rows, grid rows N..N+2), and keeps that geometry honest.
    /// - An item in a slot cell that does not belong there goes to the bag; an unworn
    ///   item in its slot is equipped.
    /// - A worn slot item outside its own cell is moved to that cell.
    /// - Nothing is ever deleted: when the bag is full, the item stays where it is.
    /// </summary>
    internal static class ArmsEngine
    {
        /// <summary>When this mod is installed it owns the inventory, and this engine stays out.</summary>
        private const string AzuEpiGuid = "Azumatt.AzuExtendedPlayerInventory";

        /// <summary>customData key for the layout cells.</summary>
        internal const string LayoutKey = "VikingOS.SlotLayout";

        /// <summary>customData key marking a finished migration from AzuEPI's rows.</summary>
        private const string MigratedMarker = "VikingOS.FromAzuEPI";

        /// <summary>The number of slot rows below the bag.</summary>
        internal const int ArmRows = 3;

        private static ArmsEngine.Box _box;
        private static Player _player;
        private static bool _dirty;
        private static float _nextSweep;
        private static float _nextStuckWarning;

        private static bool? _azuEpi;

        public static bool AzuEpiInstalled
        {
            get
            {
                // The lookup is done once and cached for the session, so a mod loaded later is not
                // noticed.
                if (!_azuEpi.HasValue)
                {
                    _azuEpi = Chainloader.PluginInfos.ContainsKey(AzuEpiGuid);
                }
                return _azuEpi.Value;
            }
        }

        public static bool Wanted
        {
            get
            {
                return RunMode.HasUI && ConfigManager.hallOfArmsEngine != null
                    && ConfigManager.hallOfArmsEngine.Value == ArmsEngineMode.Auto
                    && !ArmsEngine.AzuEpiInstalled;
            }
        }

        public static Player CurrentPlayer
        {
            get { return _player; }
        }

        public static ArmsEngine.Box PlayerBox
        {
            get { return _player != null ? _box : null; }
        }

        /// <summary>The governing box for an inventory, if the engine owns its geometry now --
        /// the player's, or a registered test box.</summary>
        public static bool Governs(Inventory inv, out ArmsEngine.Box box)
        {
            box = null;
            if (inv == null) return false;
            if (_player != null && _box != null && _player.GetInventory() == inv)
            {
                box = _box;
                return true;
            }
            return _tests.TryGetValue(inv, out box);
        }

        public static void MarkDirty()
        {
            _dirty = true;
        }

        internal static void RegisterTest(Inventory inv, ArmsEngine.Box box)
        {
            _tests.Remove(inv);
            _tests.Add(inv, box);
        }

        internal static void ForgetTest(Inventory inv)
        {
            _tests.Remove(inv);
        }

        /// <summary>customData "invrows", clamped 0..9: the bag size; absent or garbage reads 4.</summary>
        public static int ReadBagRows(Player p)
        {
            // 4 is the fallback when the key is absent or its text is not an integer.
            int rows = 4;
            string text;
            int read;
            if (p != null && p.TryGetUniqueKeyValue("invrows", out text) && int.TryParse(text, out read))
            {
                rows = read;
            }
            // For example, 12 reads as 9 and -2 reads as 0.
            return Mathf.Clamp(rows, 0, 9);
        }

        /* -------------------------------------------------------------------------
         * Apply: geometry for the player's current inventory. A new player reads
         * its persisted bag size and layout.
         * ------------------------------------------------------------------------- */
        public static void Apply(Player p)
        {
            if (p == null || !ArmsEngine.Wanted) return;
            Inventory live = p.GetInventory();
            if (live == null) return;
            ModAdapters.BindOnce();   // other mods' equipment becomes slots first
            ExtraUtility.EnsureRegistered();

            bool rebind = _player != p;
            bool fresh = false;
            if (rebind)
            {
                ExtraUtility.Forget();
                // This has to be read before EnsureAssignments, because SaveLayout writes
                // LayoutKey and would make every player look already placed.
                fresh = !p.m_customData.ContainsKey(LayoutKey);   // no saved cells = fresh placement
                string layout;
                p.m_customData.TryGetValue(LayoutKey, out layout);
                _box = new ArmsEngine.Box { BagRows = ReadBagRows(p), Cells = SlotCells.Parse(layout, live.GetWidth()) };
                _player = p;
                // -1 differs from any registry revision, so EnsureAssignments reassigns for the
                // new player.
                _seenRevision = -1;
                _dirty = true;
            }

            EnsureAssignments();
            // The grid is the bag plus the three slot rows, for example 4 + 3 = 7 rows.
            live.SetHeight(_box.BagRows + ArmsEngine.ArmRows);

            /* Migration from AzuEPI: on a fresh placement, a save that still holds
               customData "AzuEPI.SlotLayout" moves its items once. The marker stops
               a second run. */
            string azuLayout;
            // Migration runs only for a save with no Hall of Arms layout yet, so existing
            // placements are never overwritten.
            if (fresh && p.m_customData.TryGetValue("AzuEPI.SlotLayout", out azuLayout)
                && !p.m_customData.ContainsKey(MigratedMarker))
            {
                int moved = AzuMigration.Migrate(live, _box, azuLayout, line => Plugin.Log.LogInfo($"Hall of Arms, from AzuEPI: {line}"));
                // The marker is written even if nothing moved, so the migration never runs twice.
                p.m_customData[MigratedMarker] = DateTime.UtcNow.ToString("o");
                Plugin.Log.LogInfo($"Hall of Arms: moved {moved} item(s) from AzuEPI's rows into Hall of Arms.");
            }

            if (rebind)
            {
                Plugin.Log.LogInfo($"Hall of Arms: {ArmsEngine.ArmRows} rows of slots after a bag of {_box.BagRows} rows ({CountAssigned()} slot(s) placed).");
                RaiseChanged();
            }
        }

        /* -------------------------------------------------------------------------
         * The change signal: fired when a player is bound, when the set of
         * registered slots changes, and when a sweep moved items.
         * ------------------------------------------------------------------------- */
        internal static event Action Changed;

        internal static void RaiseChanged()
        {
            Action handlers = ArmsEngine.Changed;
            if (handlers == null) return;
            // Each listener runs in its own try block, so one throwing listener does not stop the
            // others.
            foreach (Action handler in handlers.GetInvocationList())
            {
                try
                {
                    handler();
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning("Hall of Arms: a Changed listener threw (ignored): " + e.Message);
                }
            }
        }

        private static void EnsureAssignments()
        {
            if (_box == null) return;
            // Slots are reassigned only when the registry's revision has moved since the last
            // pass.
            if (_seenRevision == SlotRegistry.Revision) return;
            _seenRevision = SlotRegistry.Revision;
            // The layout text is captured first so that SaveLayout writes customData only on a
            // real change.
            string before = _box.Cells.Format();
            foreach (SlotDef def in SlotRegistry.All)
            {
                // A negative PreferredCell counts back from the end. With 12 cells, -1 gives cell
                // 11.
                int pref = def.PreferredCell < 0 ? _box.Cells.Count + def.PreferredCell : def.PreferredCell;
                // A slot without a free cell stays unplaced for the session, and its items are
                // treated as not belonging to any cell.
                if (_box.Cells.Assign(def.Key, pref) < 0)
                {
                    Plugin.Log.LogWarning($"Hall of Arms: no free cell for the slot '{def.Key}' ({def.Owner ?? "VikingOS"}); it has no socket this session.");
                }
            }
            SaveLayout(before);
        }

        private static void SaveLayout(string before = null)
        {
            if (_player == null || _box == null) return;   // nothing to save to / no box
            string now = _box.Cells.Format();
            if (now == before) return;                      // nothing changed
            _player.m_customData[LayoutKey] = now;
        }

        private static int CountAssigned()
        {
            int placed = 0;
            foreach (KeyValuePair<string, int> unused in _box.Cells.All)
            {
                placed++;
            }
            return placed;
        }

        /* -------------------------------------------------------------------------
         * Resize: the slot rows move with the bag's new bottom; items in bag rows
         * that no longer exist are re-seated in the bag.
         * ------------------------------------------------------------------------- */
        public static void ResizeBag(Player p, int rows)
        {
            Inventory live = p.GetInventory();
            int previous = _box.BagRows;
            int target = Mathf.Clamp(rows, 0, 9);
            if (target == previous)
            {
                live.SetHeight(target + ArmRows);
                return;
            }

            var stowed = new List<ItemDrop.ItemData>();
            var reseat = new List<ItemDrop.ItemData>();
            foreach (ItemDrop.ItemData item in live.GetAllItems())
            {
                // Items at or below the old bag bottom are in the slot rows and move with them.
                // Items in bag rows that disappear are re-seated.
                if (item.m_gridPos.y >= previous) stowed.Add(item);
                else if (item.m_gridPos.y >= target) reseat.Add(item);
            }
            // For example, going from 4 rows to 2 gives a shift of -2, so a slot item at y=5 goes
            // to y=3.
            int shift = target - previous;
            foreach (ItemDrop.ItemData item in stowed)
                item.m_gridPos = new Vector2i(item.m_gridPos.x, item.m_gridPos.y + shift);
            // BagRows has to change before re-seating, so FindBagCell searches only the new,
            // smaller bag.
            _box.BagRows = target;
            live.SetHeight(target + ArmRows);
            foreach (ItemDrop.ItemData item in reseat)
            {
                // Re-seating comes after the shift, so the slot items already hold their new cells
                // and are not overwritten.
                Vector2i cell = FindBagCell(live, _box, true);
                item.m_gridPos = cell.x >= 0 ? cell : new Vector2i(item.m_gridPos.x, target + ArmRows + 1);
            }
            live.Changed(false, false);  // wall + slots rebuild together
            Plugin.Log.LogInfo($"Hall of Arms: the bag is now {target} rows; the slot rows moved with it ({stowed.Count} item(s)).");
        }

        /* -------------------------------------------------------------------------
         * Tick: binds to the local player, and sweeps when dirty or once a second.
         * ------------------------------------------------------------------------- */
        public static void Tick()
        {
            if (!RunMode.HasUI) return;
            Player live = Player.m_localPlayer;

            /* A bound player who has left, or the engine turned off. */
            if (_player != null && (live != _player || !ArmsEngine.Wanted))
            {
                if (!ArmsEngine.Wanted && live == _player)
                {
                    /* Off while the rows hold items and the bag is full: the frame
                       stays until the unpack completes. */
                    int stuck;
                    if (!ArmsEngine.Unpack(live, out stuck) && Time.time >= _nextStuckWarning)
                    {
                        // While items are stuck, the warning repeats at most every 30 seconds.
                        _nextStuckWarning = Time.time + 30f;
                        Plugin.Log.LogWarning($"Hall of Arms is off, but {stuck} item(s) are still in its rows because the bag is full. Make room and they move.");
                    }
                    return;
                }
                Release();
            }
            // Nothing binds while the player is still loading.
            if (live == null || !ArmsEngine.Wanted || live.m_isLoading) return;
            if (_player != live) Apply(live);
            if (_box == null) return;

            // A revision change forces an immediate sweep and a change signal.
            if (_seenRevision != SlotRegistry.Revision) { EnsureAssignments(); _dirty = true; RaiseChanged(); }
            // Without a change, sweeps are throttled to one per second.
            if (!_dirty && Time.time < _nextSweep) return;
            _dirty = false;
            _nextSweep = Time.time + 1f;

            // Items are not moved while the player is dead or teleporting.
            if (live.IsDead() || live.IsTeleporting()) return;
            try
            {
                Reconcile(live);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Hall of Arms: the slot keeper failed (non-fatal; nothing was moved after the failure). " + e);
                // After a failure, the next sweep waits 5 seconds instead of 1.
                _nextSweep = Time.time + 5f;    // a broken path does not log every second
            }
        }

        /* -------------------------------------------------------------------------
         * Release: the bound player is forgotten; the next Tick binds again.
         * ----------------------------------------------------------------------- */
        private static void Release()
        {
            _player = null;
            _box = null;
            // The snapshot refers to the old player's items, so it has to go with the player.
            _last.Clear();
            _seenRevision = -1;
        }

        /* -------------------------------------------------------------------------
         * Reconcile: put every item back where it belongs.
         * ----------------------------------------------------------------------- */
        internal static void Reconcile(Player p)
        {
            Inventory inv = p.GetInventory();
            ArmsEngine.Box box = _box;
            bool changed = false;

            /* Pass 1: items sitting in the slot rows. */
            foreach (ItemDrop.ItemData item in new List<ItemDrop.ItemData>(inv.GetAllItems()))
            {
                // InRows checks only y, so an item at any x below the bag is handled here.
                if (!box.InRows(item.m_gridPos)) continue;
                int idx = box.CellAt(item.m_gridPos);
                SlotDef def = idx >= 0 ? box.SlotAt(idx) : null;
                // A cell without a slot, or with a slot whose mod setting is off, sends its item
                // to the bag. If the bag is full, the item stays.
                if (def == null || !SlotRegistry.IsAvailable(def)) { changed |= ToBag(inv, box, item, "its cell has no slot"); continue; }
                if (def.Kind == SlotKind.Quick) continue;   // quick-use sockets are left as they are
                if (def.Kind == SlotKind.Holder)
                {
                    /* A holder is not equipped; it only keeps what it can hold. */
                    if (!SlotRegistry.CanHold(def, item)) changed |= ToBag(inv, box, item, $"it does not belong in {def.Label}");
                    continue;
                }
                bool equipped = p.IsItemEquiped(item);
                if (!SlotRegistry.CanHold(def, item))
                {
                    /* A worn item with a home of its own is left for pass 2. */
                    if (!equipped || SlotRegistry.HomeOf(item) == null)
                    {
                        if (equipped) p.UnequipItem(item, false);
                        changed |= ToBag(inv, box, item, $"it does not belong in {def.Label}");
                    }
                    continue;
                }
                if (!equipped)
                {
                    Seen noted;
                    _last.TryGetValue(item, out noted);
                    /* New in this cell: equip it. Seen here equipped last sweep and
                       unequipped since: it goes to the bag. */
                    if (noted == null || noted.Cell != idx)
                    {
                        if (!p.EquipItem(item, true)) changed |= ToBag(inv, box, item, "it could not be equipped just now");
                    }
                    else if (noted.Equipped)
                    {
                        changed |= ToBag(inv, box, item, null);
                    }
                }
            }

            /* Pass 2: a slot item that is worn outside its own slot goes home,
               swapping with an unworn item already there. */
            foreach (ItemDrop.ItemData item in new List<ItemDrop.ItemData>(inv.GetAllItems()))
            {
                if (!p.IsItemEquiped(item)) continue;
                SlotDef home = SlotRegistry.HomeOf(item);
                int idx;
                if (home == null || !box.Cells.TryGet(home.Key, out idx)) continue;
                Vector2i pos = box.PosOf(idx);
                if (item.m_gridPos.x != pos.x || item.m_gridPos.y != pos.y)
                {
                    ItemDrop.ItemData squatter = inv.GetItemAt(pos.x, pos.y);
                    // A home cell that is held by an equipped item is left as it is, so no two
                    // worn items swap back and forth.
                    if (squatter == null)
                    {
                        item.m_gridPos = pos;
                        changed = true;
                    }
                    else if (!p.IsItemEquiped(squatter))
                    {
                        // The unworn occupant takes the worn item's old position, so no cell is
                        // ever shared.
                        squatter.m_gridPos = item.m_gridPos;
                        item.m_gridPos = pos;
                        changed = true;
                    }
                }
            }

            /* Snapshot for the next comparison. */
            _last.Clear();
            foreach (ItemDrop.ItemData item in inv.GetAllItems())
            {
                int idx = box.CellAt(item.m_gridPos);
                // Only items in slot cells are remembered. An item leaving the rows has no entry
                // and counts as new when it returns.
                if (idx >= 0) _last[item] = new ArmsEngine.Seen { Cell = idx, Equipped = p.IsItemEquiped(item) };
            }

            if (changed)
            {
                // The inventory is rebuilt only once, after both passes.
                inv.Changed(false, false);   // one rebuild
                RaiseChanged();              // and one change signal, not one per move
            }
        }

        /* -------------------------------------------------------------------------
         * Helpers
         * ----------------------------------------------------------------------- */
        /// <summary>A free bag cell, searching from the top row down when topFirst is set,
        /// from the bottom row up otherwise; (-1, -1) when the bag is full.</summary>
        public static Vector2i FindBagCell(Inventory inv, ArmsEngine.Box box, bool topFirst)
        {
            int w = inv.GetWidth();
            for (int line = 0; line < box.BagRows; line++)
            {
                // With topFirst off, the bag is searched from the bottom row up. Within a row the
                // search always runs left to right.
                int y = topFirst ? line : box.BagRows - 1 - line;
                for (int x = 0; x < w; x++)
                {
                    if (inv.GetItemAt(x, y) == null) return new Vector2i(x, y);
                }
            }
            return new Vector2i(-1, -1);
        }

        public static int BagFreeCells(Inventory inv, ArmsEngine.Box box)
        {
            int used = 0;
            foreach (ItemDrop.ItemData item in inv.GetAllItems())
                if (item.m_gridPos.y >= 0 && item.m_gridPos.y < box.BagRows) used++;
            // Items off the grid do not count as used. Max keeps the result at 0 or above.
            return Math.Max(0, box.BagRows * inv.GetWidth() - used);
        }

        /* -------------------------------------------------------------------------
         * Public entry points for the UI module and the patches.
         * ----------------------------------------------------------------------- */
        /// <summary>Put an item in the bag. No governance or no bag space = false.</summary>
        public static bool MoveToBag(Inventory inv, ItemDrop.ItemData item)
        {
            ArmsEngine.Box box;
            if (!ArmsEngine.Governs(inv, out box)) return false;
            bool moved = ToBag(inv, box, item, null);
            if (moved) inv.Changed(false, false);
            return moved;
        }

        /// <summary>Move an item into a slot's own cell, swapping with what is there.
        /// Refused without governance, a cell, or a fit.</summary>
        public static bool PlaceInSlot(Inventory inv, ItemDrop.ItemData item, string slotKey)
        {
            ArmsEngine.Box box;
            int cell;
            if (!ArmsEngine.Governs(inv, out box) || !box.Cells.TryGet(slotKey, out cell)) return false;
            if (!SlotRegistry.CanHold(SlotRegistry.Get(slotKey), item)) return false;
            Vector2i pos = box.PosOf(cell);
            ItemDrop.ItemData squatter = inv.GetItemAt(pos.x, pos.y);
            // An item already in its slot counts as success, with no rebuild.
            if (squatter == item) return true;
            // The occupant takes the incoming item's old position. No fit check is made on that
            // position.
            if (squatter != null) squatter.m_gridPos = item.m_gridPos;
            item.m_gridPos = pos;
            inv.Changed(false, false);
            return true;
        }

        private static bool ToBag(Inventory inv, ArmsEngine.Box box, ItemDrop.ItemData item, string why)
        {
            Vector2i cell = FindBagCell(inv, box, inv.TopFirst(item));
            if (cell.x < 0)
            {
                string name = item.m_shared.m_name;
                // A full-bag warning is logged once per item name for the whole session.
                if (_stuckLogged.Add(name))
                {
                    Plugin.Log.LogWarning($"Hall of Arms: {name} should go to the bag ({why ?? "taken off"}), but the bag is full. It stays where it is.");
                }
                return false;
            }
            item.m_gridPos = cell;
            return true;
        }

        /// <summary>
        /// Off: move every item out of the slot rows into the bag. Refuses while the bag
        /// is full -- the frame stays until the unpack succeeds.
        /// </summary>
        public static bool Unpack(Player p, out int stuck)
        {
            stuck = 0;
            // With no bound player there is nothing to unpack, which counts as done.
            if (p == null || _box == null || p != _player) return true;
            Inventory inv = p.GetInventory();
            bool changed = false;
            foreach (ItemDrop.ItemData item in new List<ItemDrop.ItemData>(inv.GetAllItems()))
            {
                if (!_box.InRows(item.m_gridPos)) continue;
                Vector2i cell = FindBagCell(inv, _box, inv.TopFirst(item));
                if (cell.x < 0) { stuck++; continue; }
                item.m_gridPos = cell;
                changed = true;
            }
            if (changed) inv.Changed(false, false);
            // The height shrinks only after the rows are empty, so no item is ever left beyond the
            // grid.
            if (stuck > 0) return false;    // the frame stays
            inv.SetHeight(_box.BagRows);
            Plugin.Log.LogInfo("Hall of Arms: the rows are empty and the inventory is back to the bag alone.");
            // Releasing the player means the next Tick starts from a clean state.
            Release();
            return true;
        }

        /* -------------------------------------------------------------------------
         * State.
         * ----------------------------------------------------------------------- */
        private static int _seenRevision = -1;
        private static readonly ConditionalWeakTable<Inventory, ArmsEngine.Box> _tests = new ConditionalWeakTable<Inventory, ArmsEngine.Box>();

        /// <summary>What we saw last sweep, per item, compared by reference.</summary>
        private static readonly Dictionary<ItemDrop.ItemData, Seen> _last = new Dictionary<ItemDrop.ItemData, Seen>(ReferenceComparer.Instance);
        private static readonly HashSet<string> _stuckLogged = new HashSet<string>();

        /// <summary>The geometry of one governed inventory: the bag rows and the slot cells below them.</summary>
        internal sealed class Box
        {
            public int BagRows;
            public SlotCells Cells;
            public int Width { get { return Cells.Width; } }

            /// <summary>
            /// For example, with BagRows 4 and Width 8, position (3,5) is cell (5-4)*8+3 = 11.
            /// Positions outside the slot rows give -1.
            /// </summary>
            public int CellAt(Vector2i pos)
            {
                if (pos.x < 0 || pos.x >= Width || pos.y < BagRows || pos.y >= BagRows + ArmRows) return -1;
                return (pos.y - BagRows) * Width + pos.x;
            }

            public Vector2i PosOf(int cell)
            {
                // This is the inverse of CellAt, so cell 11 with the same sizes gives (3,5).
                return new Vector2i(cell % Width, BagRows + cell / Width);
            }

            public SlotDef SlotAt(int cell) { return SlotRegistry.Get(Cells.KeyAt(cell)); }
            public bool InRows(Vector2i pos) { return pos.y >= BagRows; }
        }

        private sealed class Seen
        {
            public int Cell;
            public bool Equipped;
        }

        private sealed class ReferenceComparer : IEqualityComparer<ItemDrop.ItemData>
        {
            public static readonly ArmsEngine.ReferenceComparer Instance = new ArmsEngine.ReferenceComparer();

            public bool Equals(ItemDrop.ItemData a, ItemDrop.ItemData b)
            {
                return ReferenceEquals(a, b);
            }

            /// <summary>
            /// The identity hash ignores any overridden hashing on ItemData, so the key matches the
            /// reference comparison in Equals.
            /// </summary>
            public int GetHashCode(ItemDrop.ItemData item)
            {
                return RuntimeHelpers.GetHashCode(item);
            }
        }
    }
}
