// Stand-in for the Jewelcrafting mod (org.bepinex.plugins.jewelcrafting; not available here): its ring and necklace
// slots and their settings, and a necklace and a ring ("$jc_necklace_*", "$jc_ring_*"), as VikingOS's ModAdapters reads them.
using BepInEx;
using BepInEx.Configuration;

namespace Jewelcrafting
{
    public enum Toggle { Off = 0, On = 1 }

    [BepInPlugin(Guid, "Jewelcrafting", "1.5.21")]
    public partial class JewelcraftingPlugin : BaseUnityPlugin
    {
        public const string Guid = "org.bepinex.plugins.jewelcrafting";
        public static ConfigEntry<Toggle> RingSlot, NecklaceSlot;

        private void Awake()
        {
            RingSlot = Config.Bind("7 - Other", "Ring Slot", Toggle.On, "Adds an equipment slot for rings.");
            NecklaceSlot = Config.Bind("7 - Other", "Necklace Slot", Toggle.On, "Adds an equipment slot for necklaces.");
            ModStandIns.AddItems(
                new ModItem("JC_Necklace_Red", "$jc_necklace_red", "Necklace of the red gem", ItemDrop.ItemData.ItemType.Utility, 0.3f),
                new ModItem("JC_Ring_Purple", "$jc_ring_purple", "Ring of the purple gem", ItemDrop.ItemData.ItemType.Utility, 0.1f));
            // With its slot on, a necklace or ring is worn in that slot; off, in the game's utility slot.
            ModStandIns.AddSlot(item => NecklaceSlot.Value == Toggle.On && item.m_shared.m_name.StartsWith("$jc_necklace_", System.StringComparison.Ordinal));
            ModStandIns.AddSlot(item => RingSlot.Value == Toggle.On && item.m_shared.m_name.StartsWith("$jc_ring_", System.StringComparison.Ordinal));
        }
    }
}
