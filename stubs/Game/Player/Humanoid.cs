// Stand-in for the game's Humanoid: a character with an inventory and equipment slots (Valheim is not available here).
using System.Collections.Generic;
using UnityEngine;

public partial class Humanoid : Character
{
    public Inventory m_inventory = new Inventory("Inventory", null, 8, 4);
    public VisEquipment m_visEquipment;
    public HashSet<StatusEffect> m_equipmentStatusEffects = new HashSet<StatusEffect>();

    public ItemDrop.ItemData m_rightItem;
    public ItemDrop.ItemData m_leftItem;
    public ItemDrop.ItemData m_hiddenRightItem;
    public ItemDrop.ItemData m_hiddenLeftItem;
    public ItemDrop.ItemData m_chestItem;
    public ItemDrop.ItemData m_legItem;
    public ItemDrop.ItemData m_helmetItem;
    public ItemDrop.ItemData m_shoulderItem;
    public ItemDrop.ItemData m_utilityItem;
    public ItemDrop.ItemData m_trinketItem;
    public ItemDrop.ItemData m_ammoItem;

    public override void Awake()
    {
        base.Awake();
        m_visEquipment = GetComponent<VisEquipment>();
        if (m_visEquipment == null) m_visEquipment = gameObject.AddComponent<VisEquipment>();
    }

    public Inventory GetInventory() => m_inventory;

    public ItemDrop.ItemData GetCurrentWeapon() => m_rightItem ?? m_leftItem;

    /// <summary>Equips a carried item into the slot its type names; false when it is not equipable or already worn.</summary>
    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null || IsItemEquiped(item) || !item.IsEquipable() || !m_inventory.ContainsItem(item)) return false;
        if (InAttack() || InDodge()) return false;
        switch (item.m_shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.OneHandedWeapon:
            case ItemDrop.ItemData.ItemType.Tool:
                Unequip(ref m_rightItem);
                if (IsTwoHanded(m_leftItem)) Unequip(ref m_leftItem);
                m_rightItem = item;
                break;
            case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                Unequip(ref m_rightItem);
                Unequip(ref m_leftItem);
                m_rightItem = item;
                break;
            case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
            case ItemDrop.ItemData.ItemType.Bow:
                Unequip(ref m_rightItem);
                Unequip(ref m_leftItem);
                m_leftItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Shield:
            case ItemDrop.ItemData.ItemType.Torch:
                Unequip(ref m_leftItem);
                if (IsTwoHanded(m_rightItem)) Unequip(ref m_rightItem);
                m_leftItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Chest: Unequip(ref m_chestItem); m_chestItem = item; break;
            case ItemDrop.ItemData.ItemType.Legs: Unequip(ref m_legItem); m_legItem = item; break;
            case ItemDrop.ItemData.ItemType.Helmet: Unequip(ref m_helmetItem); m_helmetItem = item; break;
            case ItemDrop.ItemData.ItemType.Shoulder: Unequip(ref m_shoulderItem); m_shoulderItem = item; break;
            case ItemDrop.ItemData.ItemType.Utility: Unequip(ref m_utilityItem); m_utilityItem = item; break;
            case ItemDrop.ItemData.ItemType.Trinket: Unequip(ref m_trinketItem); m_trinketItem = item; break;
            case ItemDrop.ItemData.ItemType.Ammo: Unequip(ref m_ammoItem); m_ammoItem = item; break;
            default: return false;
        }
        item.m_equipped = true;
        SetupEquipment();
        if (triggerEquipEffects) TriggerEquipEffect(item);
        return true;
    }

    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return;
        bool worn = false;
        if (m_rightItem == item) { m_rightItem = null; worn = true; }
        if (m_leftItem == item) { m_leftItem = null; worn = true; }
        if (m_hiddenRightItem == item) { m_hiddenRightItem = null; worn = true; }
        if (m_hiddenLeftItem == item) { m_hiddenLeftItem = null; worn = true; }
        if (m_chestItem == item) { m_chestItem = null; worn = true; }
        if (m_legItem == item) { m_legItem = null; worn = true; }
        if (m_helmetItem == item) { m_helmetItem = null; worn = true; }
        if (m_shoulderItem == item) { m_shoulderItem = null; worn = true; }
        if (m_utilityItem == item) { m_utilityItem = null; worn = true; }
        if (m_trinketItem == item) { m_trinketItem = null; worn = true; }
        if (m_ammoItem == item) { m_ammoItem = null; worn = true; }
        if (!worn) return;
        item.m_equipped = false;
        SetupEquipment();
        if (triggerEquipEffects) TriggerEquipEffect(item);
    }

    public bool IsItemEquiped(ItemDrop.ItemData item)
    {
        if (item == null) return false;
        foreach (ItemDrop.ItemData worn in Equipped())
            if (worn == item) return true;
        return false;
    }

    public void UnequipAllItems()
    {
        foreach (ItemDrop.ItemData worn in Equipped()) UnequipItem(worn, false);
    }

    /// <summary>Every item in an equipment slot (hidden hand items included).</summary>
    public List<ItemDrop.ItemData> Equipped()
    {
        List<ItemDrop.ItemData> all = new List<ItemDrop.ItemData>();
        foreach (ItemDrop.ItemData i in new[] { m_rightItem, m_leftItem, m_hiddenRightItem, m_hiddenLeftItem, m_chestItem,
                     m_legItem, m_helmetItem, m_shoulderItem, m_utilityItem, m_trinketItem, m_ammoItem })
            if (i != null) all.Add(i);
        return all;
    }

    /// <summary>Shows the worn items on the figure and refreshes the equipment effects.</summary>
    public void SetupEquipment()
    {
        if (m_visEquipment != null)
        {
            m_visEquipment.SetRightItem(PrefabHash(m_rightItem));
            m_visEquipment.SetLeftItem(PrefabHash(m_leftItem));
            m_visEquipment.SetHelmetItem(PrefabHash(m_helmetItem));
            m_visEquipment.SetChestItem(PrefabHash(m_chestItem));
            m_visEquipment.SetLegItem(PrefabHash(m_legItem));
            m_visEquipment.SetShoulderItem(PrefabHash(m_shoulderItem), m_shoulderItem != null ? m_shoulderItem.m_variant : 0);
            m_visEquipment.SetUtilityItem(PrefabHash(m_utilityItem));
            m_visEquipment.SetTrinketItem(PrefabHash(m_trinketItem));
        }
        UpdateEquipmentStatusEffects();
    }

    /// <summary>The set of effects granted by worn items: new ones are added to the character, gone ones removed.</summary>
    public void UpdateEquipmentStatusEffects()
    {
        HashSet<StatusEffect> now = new HashSet<StatusEffect>();
        foreach (ItemDrop.ItemData worn in Equipped())
            if (worn.m_shared.m_equipStatusEffect != null) now.Add(worn.m_shared.m_equipStatusEffect);
        foreach (StatusEffect old in m_equipmentStatusEffects)
            if (!now.Contains(old)) m_seman.RemoveStatusEffect(old.NameHash(), true);
        foreach (StatusEffect se in now)
            if (!m_equipmentStatusEffects.Contains(se)) m_seman.AddStatusEffect(se, false, 0, 0f, MagicSkill.None);
        m_equipmentStatusEffects.Clear();
        m_equipmentStatusEffects.UnionWith(now);
    }

    /// <summary>The equip sound and sparkle; nothing to show here.</summary>
    public void TriggerEquipEffect(ItemDrop.ItemData item) { }

    /// <summary>Drops every item that lies outside the inventory's grid.</summary>
    public void DropInvalidItems()
    {
        int w = m_inventory.GetWidth(), h = m_inventory.GetHeight();
        foreach (ItemDrop.ItemData item in new List<ItemDrop.ItemData>(m_inventory.GetAllItems()))
        {
            Vector2i p = item.m_gridPos;
            if (p.x >= 0 && p.y >= 0 && p.x < w && p.y < h) continue;
            DropItem(m_inventory, item, item.m_stack);
        }
    }

    /// <summary>Drops `amount` of a carried item on the ground in front of the character.</summary>
    public bool DropItem(Inventory inventory, ItemDrop.ItemData item, int amount)
    {
        if (item == null || amount <= 0 || inventory == null || !inventory.ContainsItem(item)) return false;
        amount = Mathf.Min(amount, item.m_stack);
        if (amount == item.m_stack && IsItemEquiped(item)) UnequipItem(item, false);
        ItemDrop.DropItem(item, amount, transform.position + transform.forward + Vector3.up, Quaternion.identity);
        inventory.RemoveItem(item, amount);
        return true;
    }

    /// <summary>Uses an item: toggles a worn piece, eats or drinks a consumable.</summary>
    public void UseItem(Inventory inventory, ItemDrop.ItemData item, bool fromInventoryGui)
    {
        if (inventory == null) inventory = m_inventory;
        if (item == null || !inventory.ContainsItem(item)) return;
        if (item.IsEquipable())
        {
            if (IsItemEquiped(item)) UnequipItem(item, true);
            else EquipItem(item, true);
            return;
        }
        if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable)
        {
            if (item.m_shared.m_consumeStatusEffect != null) m_seman.AddStatusEffect(item.m_shared.m_consumeStatusEffect, true, 0, 0f, MagicSkill.None);
            // Eating here heals at once, capped at the current maximum. In the game, food instead
            // adds a timed food entry that raises maximum health and stamina.
            if (item.m_shared.m_food > 0f) m_health = Mathf.Min(m_maxHealth, m_health + item.m_shared.m_food);
            inventory.RemoveItem(item, 1);
        }
    }

    private void Unequip(ref ItemDrop.ItemData slot)
    {
        if (slot != null) UnequipItem(slot, false);
        slot = null;
    }

    private static bool IsTwoHanded(ItemDrop.ItemData item)
    {
        if (item == null) return false;
        ItemDrop.ItemData.ItemType t = item.m_shared.m_itemType;
        return t == ItemDrop.ItemData.ItemType.TwoHandedWeapon || t == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft
               || t == ItemDrop.ItemData.ItemType.Bow;
    }

    private static int PrefabHash(ItemDrop.ItemData item)
    {
        return item != null && item.m_dropPrefab != null ? item.m_dropPrefab.name.GetStableHashCode() : 0;
    }
}
