using System;
using VelriRen.Configuration;
using UnityEngine;

namespace VelriRen.HallOfArms
{
    /// <summary>
    /// Quick keys for the three quick-slot cells of the Hall of Arms.
    /// </summary>
    internal static class QuickSlots
    {
        /// <summary>
        /// The poll: the first configured key that is down uses the item in its quick slot, as long as
        /// the player takes input.
        /// </summary>
        public static void Tick()
        {
            var p = Player.m_localPlayer;
            if (p == null || ArmsEngine.CurrentPlayer != p || ArmsEngine.PlayerBox == null)
                return;

            var keys = ConfigManager.hallOfArmsQuickKeys;
            if (keys == null) return;

            // Only the first three keys count; one press uses at most one slot per tick.
            for (int i = 0; i < keys.Length && i < 3; i++)
                if (keys[i] != null && keys[i].Value.IsDown())
                {
                    // The key is read before the input check, and while input is blocked the tick
                    // does nothing.
                    if (!p.TakeInput()) return;
                    Use(p, i);
                    break;
                }
        }

        /// <summary>The item in a quick-slot cell (index 0 is the first), or null when the cell is empty
        /// or there is no Hall of Arms player.</summary>
        public static ItemDrop.ItemData ItemIn(int index)
        {
            var p = ArmsEngine.CurrentPlayer;
            var box = ArmsEngine.PlayerBox;
            // Index 0 maps to the "quick1" key; a box with no such cell gives null.
            if (p == null || box == null || !box.Cells.TryGet("quick" + (index + 1), out int cell)) return null;
            var pos = box.PosOf(cell);
            return p.GetInventory().GetItemAt(pos.x, pos.y);
        }

        private static void Use(Player p, int index)
        {
            try
            {
                var item = ItemIn(index);
                if (item == null) return;
                p.UseItem(p.GetInventory(), item, false);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("Hall of Arms: quick slot " + (index + 1) + " failed (non-fatal). " + ex);
            }
        }
    }
}
