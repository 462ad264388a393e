using System;

namespace VelriRen.HallOfArms
{
    /// <summary>One equipment or quick slot.</summary>
    internal sealed class SlotDef
    {
        public string Key;
        public string Label;
        public string Rune;
        public Anatomy Anatomy;
        public SlotKind Kind;

        /// <summary>Who registered the slot; null for VikingOS's own.</summary>
        public string Owner;

        public Func<ItemDrop.ItemData, bool> Accepts;
        /// <summary>
        /// -1 means no preference. Negative values count back from the end of the grid when turned
        /// into a cell.
        /// </summary>
        public int PreferredCell = -1;
        public int Priority = 100;
        /// <summary>
        /// Slots are available unless the registering code says otherwise.
        /// </summary>
        public Func<bool> Available = delegate { return true; };

        public override string ToString() { return Key; }
    }
}
