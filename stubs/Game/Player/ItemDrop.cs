// Stand-in for the game's ItemDrop with its ItemData and SharedData (Valheim is not available here).
using System.Collections.Generic;
using System.Text;
using UnityEngine;

public partial class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    /// <summary>Every item dropped into the world this session (the host can read what fell on the ground).</summary>
    public static List<ItemDrop> s_dropped = new List<ItemDrop>();

    /// <summary>Drops a copy of `amount` of the item into the world at a position.</summary>
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        string name = item.m_dropPrefab != null ? item.m_dropPrefab.name : item.m_shared.m_name;
        // A bare object holding only this component is made here, where the game instantiates the
        // item's drop prefab, so this drop has no model, collider or physics and only sits at the
        // given position.
        GameObject go = new GameObject(name);
        go.transform.position = position;
        go.transform.rotation = rotation;
        ItemDrop drop = go.AddComponent<ItemDrop>();
        drop.m_itemData = item.Clone();
        drop.m_itemData.m_stack = amount;
        drop.m_itemData.m_equipped = false;
        s_dropped.Add(drop);
        return drop;
    }

    public partial class ItemData
    {
        public enum ItemType
        {
            None = 0, Material = 1, Consumable = 2, OneHandedWeapon = 3, Bow = 4, Shield = 5, Helmet = 6,
            Chest = 7, Ammo = 9, Customization = 10, Legs = 11, Hands = 12, Trophy = 13, TwoHandedWeapon = 14,
            Torch = 15, Misc = 16, Shoulder = 17, Utility = 18, Tool = 19, Attach_Atgeir = 20, Fish = 21,
            TwoHandedWeaponLeft = 22, AmmoNonEquipable = 23, Trinket = 24
        }

        public partial class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public ItemType m_itemType = ItemType.Misc;
            public Sprite[] m_icons = new Sprite[0];
            public int m_maxStackSize = 1;
            public int m_maxQuality = 1;
            public float m_weight = 1f;
            public float m_equipDuration = 1f;
            public string m_setName = "";
            public float m_maxDurability = 100f;
            public float m_durabilityPerLevel = 50f;
            public bool m_useDurability;
            public float m_armor;
            public float m_armorPerLevel;
            public float m_movementModifier;
            public float m_eitrRegenModifier;
            public float m_food;
            public StatusEffect m_equipStatusEffect;
            public StatusEffect m_consumeStatusEffect;
        }

        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public float m_durability = 100f;
        public int m_quality = 1;
        public int m_variant;
        public int m_worldLevel;
        public bool m_pickedUp;
        public long m_crafterID;
        public string m_crafterName = "";
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();
        public Vector2i m_gridPos;
        public bool m_equipped;
        public GameObject m_dropPrefab;

        /// <summary>A copy sharing the SharedData, with its own custom data.</summary>
        public ItemData Clone()
        {
            ItemData copy = (ItemData)MemberwiseClone();
            copy.m_customData = m_customData != null ? new Dictionary<string, string>(m_customData) : new Dictionary<string, string>();
            return copy;
        }

        public Sprite GetIcon()
        {
            Sprite[] icons = m_shared.m_icons;
            if (icons == null || icons.Length == 0) return null;
            return icons[Mathf.Clamp(m_variant, 0, icons.Length - 1)];
        }

        public float GetWeight() => m_shared.m_weight * m_stack;

        public float GetMaxDurability() => m_shared.m_maxDurability + Mathf.Max(0, m_quality - 1) * m_shared.m_durabilityPerLevel;

        public float GetArmor() => m_shared.m_armor + Mathf.Max(0, m_quality - 1) * m_shared.m_armorPerLevel;

        public bool IsWeapon()
        {
            ItemType t = m_shared.m_itemType;
            return t == ItemType.OneHandedWeapon || t == ItemType.Bow || t == ItemType.TwoHandedWeapon
                   || t == ItemType.TwoHandedWeaponLeft || t == ItemType.Torch;
        }

        public bool IsEquipable()
        {
            switch (m_shared.m_itemType)
            {
                case ItemType.Tool: case ItemType.OneHandedWeapon: case ItemType.TwoHandedWeapon:
                case ItemType.TwoHandedWeaponLeft: case ItemType.Bow: case ItemType.Shield: case ItemType.Helmet:
                case ItemType.Chest: case ItemType.Legs: case ItemType.Shoulder: case ItemType.Ammo:
                case ItemType.Torch: case ItemType.Utility: case ItemType.Trinket:
                    return true;
                default:
                    return false;
            }
        }

        public string GetTooltip(int stackOverride = -1) => GetTooltip(this, m_quality, false, m_worldLevel, stackOverride);

        /// <summary>Plain text tooltip: description, then the item's figures one per line.</summary>
        public static string GetTooltip(ItemData item, int qualityLevel, bool crafting, int worldLevel, int stackOverride = -1)
        {
            SharedData s = item.m_shared;
            // The tooltip is plain English lines without colour markup, and only the description
            // goes through localisation. The game's tooltip also lists figures such as damage,
            // blocking and food, which this one leaves out.
            StringBuilder sb = new StringBuilder();
            string desc = Localization.instance != null ? Localization.instance.Localize(s.m_description) : s.m_description;
            if (!string.IsNullOrEmpty(desc)) sb.AppendLine(desc);
            if (!string.IsNullOrEmpty(item.m_crafterName)) sb.AppendLine("Crafted by: " + item.m_crafterName);
            if (s.m_maxQuality > 1) sb.AppendLine("Quality: " + qualityLevel);
            int stack = stackOverride >= 0 ? stackOverride : item.m_stack;
            if (s.m_maxStackSize > 1) sb.AppendLine("Stack: " + stack + "/" + s.m_maxStackSize);
            sb.AppendLine("Weight: " + (s.m_weight * stack).ToString("0.0"));
            if (s.m_armor > 0f) sb.AppendLine("Armor: " + item.GetArmor().ToString("0"));
            if (s.m_useDurability) sb.AppendLine("Durability: " + Mathf.CeilToInt(item.m_durability) + "/" + Mathf.CeilToInt(item.GetMaxDurability()));
            if (s.m_movementModifier != 0f) sb.AppendLine("Movement: " + (s.m_movementModifier * 100f).ToString("+0;-0") + "%");
            if (!string.IsNullOrEmpty(s.m_setName)) sb.AppendLine("Set: " + s.m_setName);
            return sb.ToString().TrimEnd();
        }
    }
}
