// Stand-in for the Backpacks mod (org.bepinex.plugins.backpacks; not available here): its validateBackpack check and
// one backpack, as VikingOS's ModAdapters reads them.
using System;
using BepInEx;

namespace Backpacks
{
    [BepInPlugin(Guid, "Backpacks", "1.3.6")]
    public partial class BackpacksPlugin : BaseUnityPlugin
    {
        public const string Guid = "org.bepinex.plugins.backpacks";
        private static readonly ModItem[] Packs = { new ModItem("CapeIronBackpack", "$item_cape_ironbackpack", "Iron backpack", ItemDrop.ItemData.ItemType.Shoulder, 4f) };

        private void Awake() => ModStandIns.AddItems(Packs);

        public static bool validateBackpack(ItemDrop.ItemData item) =>
            item?.m_shared != null && Array.Exists(Packs, p => p.Token == item.m_shared.m_name);
    }
}
