// Stand-in for the BowsBeforeHoes mod (Azumatt.BowsBeforeHoes; not available here): BowsBeforeHoes.Util.Functions.IsQuiverSlot,
// its quiver slot and one quiver, as VikingOS's ModAdapters reads them.
using BepInEx;

namespace BowsBeforeHoes
{
    [BepInPlugin(Guid, "BowsBeforeHoes", "1.3.9")]
    public partial class BowsBeforeHoesPlugin : BaseUnityPlugin
    {
        public const string Guid = "Azumatt.BowsBeforeHoes";

        private void Awake()
        {
            ModStandIns.AddItems(new ModItem("BBH_Quiver_Leather", "$bbh_quiver_leather", "Leather quiver", ItemDrop.ItemData.ItemType.Utility, 1f));
            ModStandIns.AddSlot(Util.Functions.IsQuiverSlot);   // a quiver is worn in the mod's own slot
        }
    }
}

namespace BowsBeforeHoes.Util
{
    public static partial class Functions
    {
        public static bool IsQuiverSlot(ItemDrop.ItemData item) =>
            item?.m_shared?.m_name != null && item.m_shared.m_name.StartsWith("$bbh_quiver", System.StringComparison.Ordinal);
    }
}
