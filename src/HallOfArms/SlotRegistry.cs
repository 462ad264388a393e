using System;
using System.Collections.Generic;

namespace VelriRen.HallOfArms
{
    /// <summary>
    /// The player's equipment and quick slots as data. A gear slot accepts items of one type;
    /// a quick slot accepts anything.
    /// </summary>
    internal static class SlotRegistry
    {
        private static readonly List<SlotDef> _slots = new List<SlotDef>();
        private static readonly Dictionary<string, SlotDef> _byKey = new Dictionary<string, SlotDef>(StringComparer.Ordinal);

        /// <summary>Advances whenever the set of slots changes.</summary>
        public static int Revision { get; private set; }

        /// <summary>Sorted by priority, then by key. Reading only.</summary>
        public static IReadOnlyList<SlotDef> All { get { return _slots; } }

        /// <summary>
        /// Gear slots use priority 1000 and quick slots keep the default of 100, so quick slots
        /// sort first in All.
        /// </summary>
        static SlotRegistry()
        {
            // The six equipment slots.
            AddBuiltIn("helm",    "Helm",    "\u16BA", Anatomy.Head,    0, ItemDrop.ItemData.ItemType.Helmet);
            AddBuiltIn("chest",   "Chest",   "\u16D2", Anatomy.Chest,   1, ItemDrop.ItemData.ItemType.Chest);
            AddBuiltIn("legs",    "Legs",    "\u16DA", Anatomy.Legs,    2, ItemDrop.ItemData.ItemType.Legs);
            AddBuiltIn("cape",    "Cape",    "\u16B2", Anatomy.Back,    3, ItemDrop.ItemData.ItemType.Shoulder);
            AddBuiltIn("utility", "Utility", "\u16D7", Anatomy.Belt,    4, ItemDrop.ItemData.ItemType.Utility);
            AddBuiltIn("trinket", "Trinket", "\u16C3", Anatomy.Trinket, 5, ItemDrop.ItemData.ItemType.Trinket);

            // Three quick slots that hold anything.
            for (int i = 0; i < SlotCells.QuickCount; i++)
                Register(new SlotDef
                {
                    Key       = "quick" + (i + 1),
                    Label     = "Quick " + (i + 1),
                    Anatomy   = Anatomy.Pouch,
                    Kind      = SlotKind.Quick,
                    PreferredCell = -(i + 1),    // fills from the right end inward
                    Accepts   = delegate(ItemDrop.ItemData it) { return true; },
                });
        }

        /// <summary>
        /// The accept test captures its own ItemType, so each gear slot matches exactly one item
        /// type.
        /// </summary>
        private static void AddBuiltIn(string key, string label, string rune, Anatomy anatomy, int cell, ItemDrop.ItemData.ItemType type)
        {
            Register(new SlotDef
            {
                Key = key, Label = label, Rune = rune, Anatomy = anatomy,
                Kind = SlotKind.Gear, PreferredCell = cell, Priority = 1000,
                Accepts = delegate(ItemDrop.ItemData it) { return it != null && it.m_shared != null && it.m_shared.m_itemType == type; },
            });
        }

        /// <summary>
        /// Adds a slot, or replaces one with the same key.
        /// </summary>
        public static void Register(SlotDef def)
        {
            // A null Accepts test is refused here, so the lookups below can call it without a null
            // check.
            if (def == null || string.IsNullOrEmpty(def.Key) || def.Accepts == null)
                throw new ArgumentException("A slot needs a key and an Accepts test.");
            // These two characters separate entries in the SlotCells text format, so a key holding
            // them would corrupt a saved layout.
            if (def.Key.IndexOf(';') >= 0 || def.Key.IndexOf('=') >= 0)
                throw new ArgumentException("A slot key may not contain ';' or '='.");

            SlotDef existing;
            // The replaced slot is removed first, so the list never holds two definitions with the
            // same key.
            if (_byKey.TryGetValue(def.Key, out existing)) _slots.Remove(existing);
            _byKey[def.Key] = def;
            _slots.Add(def);
            // The key breaks ties, so the order does not depend on registration order.
            _slots.Sort(delegate(SlotDef a, SlotDef b) { return a.Priority != b.Priority ? a.Priority.CompareTo(b.Priority) : String.CompareOrdinal(a.Key, b.Key); });
            Revision++;
        }

        public static SlotDef Get(string key)
        {
            SlotDef def;
            return key != null && _byKey.TryGetValue(key, out def) ? def : null;
        }

        public static bool IsAvailable(SlotDef def)
        {
            if (def == null) return false;
            // A slot whose Available test throws is treated as unavailable.
            try { return def.Available(); }
            catch { return false; }    // a slot whose own test is broken simply isn't there
        }

        /// <summary>The first available gear slot, in priority order, that accepts the item.</summary>
        public static SlotDef HomeOf(ItemDrop.ItemData item)
        {
            if (item == null) return null;
            foreach (SlotDef def in _slots)
            {
                if (def.Kind != SlotKind.Gear || !IsAvailable(def)) continue;
                bool accepts;
                // An Accepts test that throws counts as a refusal, so one broken slot cannot stop
                // the search.
                try { accepts = def.Accepts(item); } catch { accepts = false; }
                if (accepts) return def;
            }
            return null;
        }

        public static bool CanHold(SlotDef def, ItemDrop.ItemData item)
        {
            if (def == null || item == null || !IsAvailable(def)) return false;
            switch (def.Kind)
            {
                case SlotKind.Holder:
                    try { return def.Accepts(item); } catch { return false; }

                // Quick slots accept any item, without calling their Accepts test.
                case SlotKind.Quick:
                    return true;
            }
            // A gear slot holds only the items whose home it is.
            return HomeOf(item) == def;
        }
    }
}
