using System;
using System.Collections.Generic;
using System.Text;

namespace VelriRen.HallOfArms
{
    /// <summary>
    /// The rows above the bag as a grid of named cells. A cell belongs to a key, such as a slot name.
    /// </summary>
    internal sealed class SlotCells
    {
        /// <summary>
        /// The row count is fixed, so a map's size depends only on its width.
        /// </summary>
        public const int Rows = 3;
        public const int QuickCount = 3;

        /// <summary>Columns.</summary>
        public readonly int Width;

        /// <summary>
        /// Cells are numbered row by row; with width 8 there are 24 cells, 0 to 23.
        /// </summary>
        public int Count { get { return Width * Rows; } }

        /// <summary>Quick slots hold the last QuickCount cells.</summary>
        public int FirstQuickCell { get { return Count - QuickCount; } }

        /// <summary>
        /// Ordinal comparison, so keys that differ only in case get separate cells.
        /// </summary>
        private readonly Dictionary<string, int> _cellOf = new Dictionary<string, int>(StringComparer.Ordinal);
        private readonly string[] _keyAt;

        public SlotCells(int width)
        {
            // A width below 1 would leave no cells at all.
            if (width < 1) throw new ArgumentOutOfRangeException("width");
            Width = width;
            _keyAt = new string[width * Rows];
        }

        public bool TryGet(string key, out int cell) { return _cellOf.TryGetValue(key, out cell); }

        public string KeyAt(int cell)
        {
            // Out-of-range cells read as empty instead of throwing.
            return cell < 0 || cell >= _keyAt.Length ? null : _keyAt[cell];
        }

        /// <summary>Every assignment.</summary>
        public IEnumerable<KeyValuePair<string, int>> All { get { return _cellOf; } }

        /// <summary>
        /// Gives <paramref name="key"/> a cell and keeps it: an existing assignment is returned
        /// unchanged; otherwise <paramref name="preferred"/> is taken if free, else the first free
        /// cell outside the quick cells, else -1 and nothing is assigned.
        /// </summary>
        public int Assign(string key, int preferred)
        {
            // A null or empty key never gets a cell.
            if (string.IsNullOrEmpty(key)) return -1;
            int existing;
            // A key that already has a cell keeps it, even when a different preference is passed.
            if (_cellOf.TryGetValue(key, out existing)) return existing;

            int cell = -1;
            // A preference may name a quick cell; the search below never does.
            if (preferred >= 0 && preferred < Count && _keyAt[preferred] == null)
                cell = preferred;
            // Only cells before FirstQuickCell are searched, so a key never drifts into a quick
            // cell by accident. With width 1 there are no such cells, so a key without a free
            // preference gets -1.
            for (int i = 0; cell < 0 && i < FirstQuickCell; i++)
                if (_keyAt[i] == null) cell = i;
            if (cell < 0) return -1;

            // Both maps are written together so that each stays the reverse of the other.
            _cellOf[key] = cell;
            _keyAt[cell] = key;
            return cell;
        }

        /// <summary>Frees the cell a key holds.</summary>
        public bool Release(string key)
        {
            int cell;
            if (!_cellOf.TryGetValue(key, out cell)) return false;
            _cellOf.Remove(key);
            _keyAt[cell] = null;
            return true;
        }

        /// <summary>"key=cell;key=cell" with cells in ascending order. Round trips through Parse.</summary>
        public string Format()
        {
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < _keyAt.Length; i++)
            {
                // Empty cells are skipped, so the output lists only assigned keys, in cell order.
                if (_keyAt[i] == null) continue;
                if (sb.Length > 0) sb.Append(';');
                sb.Append(_keyAt[i]).Append('=').Append(i);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Builds a map from text. An entry whose cell is out of range, taken, or not a number, or
        /// whose key already has a cell, is dropped.
        /// </summary>
        public static SlotCells Parse(string text, int width)
        {
            SlotCells map = new SlotCells(width);
            if (string.IsNullOrEmpty(text)) return map;
            foreach (string pair in text.Split(';'))
            {
                int eq = pair.IndexOf('=');
                // A missing '=' or an empty key (eq == 0) drops the entry.
                if (eq <= 0) continue;
                string key = pair.Substring(0, eq);
                int cell;
                if (!int.TryParse(pair.Substring(eq + 1), out cell)) continue;
                // Cells are checked against this map's width, so text written for a wider map
                // loses its outer entries.
                if (cell < 0 || cell >= map.Count) continue;
                // Earlier entries win: a later duplicate cell or duplicate key is dropped, never
                // moved.
                if (map._keyAt[cell] != null || map._cellOf.ContainsKey(key)) continue;
                map._cellOf[key] = cell;
                map._keyAt[cell] = key;
            }
            return map;
        }
    }
}
