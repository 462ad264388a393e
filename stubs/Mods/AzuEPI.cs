// Stand-in for AzuExtendedPlayerInventory (AzuEPI, Azumatt.AzuExtendedPlayerInventory; not available here): only the
// equipment panel objects VikingOS's PaperdollSkin and AzuNorseSkin look up under InventoryGui.
using BepInEx;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace AzuExtendedPlayerInventory
{
    [BepInPlugin(Guid, "AzuExtendedPlayerInventory", "1.4.6")]
    public partial class AzuEpiPlugin : BaseUnityPlugin
    {
        public const string Guid = "Azumatt.AzuExtendedPlayerInventory";
        private static readonly string[] Slots = { "Helmet", "Chest", "Legs", "Shoulder", "Utility", "Quick Slot 1" };

        private InventoryGui _built;
        private TMP_Text _name;

        private void Update()
        {
            InventoryGui gui = InventoryGui.instance;
            if (gui != null && gui != _built)
            {
                _built = gui;
                _name = Build(gui);
            }
            if (_name != null && Player.m_localPlayer != null) _name.text = Player.m_localPlayer.GetPlayerName();
        }

        /// <summary>The panel beside the inventory: a background, the character preview (its render and name) and a
        /// column of equipment cells, the quick slot below the rest. Returns the name text.</summary>
        public static TMP_Text Build(InventoryGui gui)
        {
            RectTransform bkg = UiBuild.Image("AzuEPI_PlayerBkg", gui.m_inventoryRoot, 300f, 520f).rectTransform;
            bkg.anchoredPosition = new Vector2(-760f, 60f);
            RectTransform preview = UiBuild.Rect("AzuEPI_PlayerPreview", bkg, 40f, 60f, 180f, 320f);
            UiBuild.Rect("AzuEPI_PlayerPreviewImg", preview, 0f, 10f, 160f, 280f).gameObject.AddComponent<RawImage>();
            TMP_Text name = UiBuild.Text("AzuEPI_CharacterName", preview, "", 180f, 30f);
            name.rectTransform.anchoredPosition = new Vector2(0f, -150f);
            name.fontSize = 18f;
            for (int i = 0; i < Slots.Length; i++)
            {
                bool quick = i == Slots.Length - 1;
                RectTransform cell = UiBuild.Image("AzuEPI_Slot_" + Slots[i], bkg, 64f, 64f).rectTransform;
                cell.anchoredPosition = new Vector2(-110f, quick ? -220f : 200f - i * 72f);
                cell.gameObject.AddComponent<InventoryElement>();
                UiBuild.Text("binding", cell, quick ? "Alt + Z" : "", 60f, 16f);
            }
            return name;
        }
    }
}
