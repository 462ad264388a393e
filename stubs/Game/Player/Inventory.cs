// Stand-in for the game's Inventory: a real item grid with stacking (Valheim is not available here).
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Inventory
{
    public string m_name;
    public Sprite m_bkg;
    public int m_width;
    public int m_height;
    public List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    public Action m_onChanged;
    public float m_totalWeight;

    public Inventory(string name, Sprite bkg, int w, int h)
    {
        m_name = name;
        m_bkg = bkg;
        m_width = w;
        m_height = h;
    }

    public string GetName() => m_name;
    public int GetWidth() => m_width;
    public int GetHeight() => m_height;
    public void SetHeight(int height) { m_height = height; Changed(); }
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public int NrOfItems() => m_inventory.Count;
    public float GetTotalWeight() => m_totalWeight;
    public bool ContainsItem(ItemDrop.ItemData item) => item != null && m_inventory.Contains(item);

    /// <summary>Adds the whole stack: first onto equal stacks with room, the rest into an empty slot.</summary>
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (item == null || !CanAddItem(item, -1)) return false;
        if (item.m_shared.m_maxStackSize > 1)
        {
            foreach (ItemDrop.ItemData other in m_inventory)
            {
                if (item.m_stack <= 0) break;
                if (!Stacks(other, item)) continue;
                int room = other.m_shared.m_maxStackSize - other.m_stack;
                if (room <= 0) continue;
                int moved = Math.Min(room, item.m_stack);
                other.m_stack += moved;
                item.m_stack -= moved;
            }
        }
        if (item.m_stack > 0)
        {
            Vector2i pos = FindEmptySlot(TopFirst(item));
            if (pos.x < 0) { Changed(); return false; }
            item.m_gridPos = pos;
            m_inventory.Add(item);
        }
        Changed();
        return true;
    }

    /// <summary>Puts the item itself at a cell, or stacks it onto an equal item there.</summary>
    public bool AddItem(ItemDrop.ItemData item, Vector2i pos)
    {
        if (item == null || !InGrid(pos.x, pos.y)) return false;
        ItemDrop.ItemData there = GetItemAt(pos.x, pos.y);
        if (there != null)
        {
            if (!Stacks(there, item) || there.m_stack + item.m_stack > there.m_shared.m_maxStackSize) return false;
            there.m_stack += item.m_stack;
        }
        else
        {
            item.m_gridPos = pos;
            m_inventory.Add(item);
        }
        Changed();
        return true;
    }

    /// <summary>Adds a copy of `amount` of the item at a cell (onto an equal stack with room for all of it).</summary>
    public bool AddItem(ItemDrop.ItemData item, int amount, int x, int y, bool notify = true)
    {
        if (item == null || amount <= 0 || !InGrid(x, y)) return false;
        amount = Math.Min(amount, item.m_stack);
        ItemDrop.ItemData there = GetItemAt(x, y);
        if (there != null)
        {
            if (!Stacks(there, item) || there.m_stack + amount > there.m_shared.m_maxStackSize) return false;
            there.m_stack += amount;
        }
        else
        {
            ItemDrop.ItemData copy = item.Clone();
            copy.m_stack = amount;
            copy.m_equipped = false;
            copy.m_gridPos = new Vector2i(x, y);
            m_inventory.Add(copy);
        }
        if (notify) Changed();
        return true;
    }

    /// <summary>Makes a new item from an ObjectDB prefab and adds it; null when it does not fit or the prefab is unknown.</summary>
    public ItemDrop.ItemData AddItem(string prefabName, int stack, int quality = 1, int variant = 0, long crafterID = 0L, string crafterName = "")
    {
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefabName) : null;
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null) return null;
        ItemDrop.ItemData item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = Math.Max(1, stack);
        item.m_quality = quality;
        item.m_variant = variant;
        item.m_crafterID = crafterID;
        item.m_crafterName = crafterName;
        item.m_durability = item.GetMaxDurability();
        return AddItem(item) ? item : null;
    }

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Remove(item)) return false;
        Changed();
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (item == null || !m_inventory.Contains(item)) return false;
        item.m_stack -= Math.Min(amount, item.m_stack);
        if (item.m_stack <= 0) m_inventory.Remove(item);
        Changed();
        return true;
    }

    /// <summary>Removes `amount` of the items named `name` (shared name or prefab name), smallest stacks first.</summary>
    public void RemoveItem(string name, int amount)
    {
        List<ItemDrop.ItemData> named = m_inventory.FindAll(i => Named(i, name));
        named.Sort((a, b) => a.m_stack.CompareTo(b.m_stack));
        foreach (ItemDrop.ItemData item in named)
        {
            if (amount <= 0) break;
            int take = Math.Min(amount, item.m_stack);
            item.m_stack -= take;
            amount -= take;
            if (item.m_stack <= 0) m_inventory.Remove(item);
        }
        Changed();
    }

    public void RemoveAll()
    {
        m_inventory.Clear();
        Changed();
    }

    public int CountItems(string name)
    {
        int n = 0;
        foreach (ItemDrop.ItemData item in m_inventory) if (Named(item, name)) n += item.m_stack;
        return n;
    }

    public ItemDrop.ItemData GetItemAt(int x, int y)
    {
        foreach (ItemDrop.ItemData item in m_inventory)
            if (item.m_gridPos.x == x && item.m_gridPos.y == y) return item;
        return null;
    }

    public int GetEmptySlots()
    {
        int used = 0;
        foreach (ItemDrop.ItemData item in m_inventory) if (InGrid(item.m_gridPos.x, item.m_gridPos.y)) used++;
        return Math.Max(0, m_width * m_height - used);
    }

    public bool HaveEmptySlot() => GetEmptySlots() > 0;

    /// <summary>Room for the stack (or `stack` of it): free room on equal stacks plus empty slots.</summary>
    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1)
    {
        if (item == null) return false;
        if (stack <= 0) stack = item.m_stack;
        int space = FindFreeStackSpace(item.m_shared.m_name, item.m_worldLevel)
                    + GetEmptySlots() * Math.Max(1, item.m_shared.m_maxStackSize);
        return space >= stack;
    }

    public int FindFreeStackSpace(string name, int worldLevel)
    {
        int free = 0;
        foreach (ItemDrop.ItemData item in m_inventory)
            if (item.m_shared.m_name == name && item.m_worldLevel == worldLevel && item.m_shared.m_maxStackSize > 1)
                free += Math.Max(0, item.m_shared.m_maxStackSize - item.m_stack);
        return free;
    }

    /// <summary>First empty cell, scanning rows left to right from the top (topFirst) or from the bottom row up; (-1,-1) when full.</summary>
    public Vector2i FindEmptySlot(bool topFirst)
    {
        for (int line = 0; line < m_height; line++)
        {
            int y = topFirst ? line : m_height - 1 - line;
            for (int x = 0; x < m_width; x++)
                if (GetItemAt(x, y) == null) return new Vector2i(x, y);
        }
        return new Vector2i(-1, -1);
    }

    /// <summary>Whether new items of this kind fill the grid from the top row down.</summary>
    public bool TopFirst(ItemDrop.ItemData item) => true;

    /// <summary>Moves `amount` of an item from another (or this) inventory to a cell: move, merge or swap.</summary>
    public bool MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item, int amount, int x, int y)
    {
        if (item == null || fromInventory == null || !InGrid(x, y)) return false;
        amount = Math.Min(Math.Max(1, amount), item.m_stack);
        ItemDrop.ItemData there = GetItemAt(x, y);
        if (there == item) return true;
        if (there != null && Stacks(there, item))
        {
            int moved = Math.Min(amount, there.m_shared.m_maxStackSize - there.m_stack);
            if (moved <= 0) return false;
            there.m_stack += moved;
            fromInventory.RemoveItem(item, moved);
            Changed();
            return true;
        }
        if (there != null)
        {
            // A swap takes the whole stack only.
            if (amount != item.m_stack) return false;
            Vector2i from = item.m_gridPos;
            if (fromInventory == this)
            {
                there.m_gridPos = from;
                item.m_gridPos = new Vector2i(x, y);
                Changed();
                return true;
            }
            m_inventory.Remove(there);
            fromInventory.m_inventory.Remove(item);
            there.m_gridPos = from;
            item.m_gridPos = new Vector2i(x, y);
            fromInventory.m_inventory.Add(there);
            m_inventory.Add(item);
            fromInventory.Changed();
            Changed();
            return true;
        }
        if (amount == item.m_stack)
        {
            if (fromInventory != this)
            {
                fromInventory.m_inventory.Remove(item);
                m_inventory.Add(item);
                fromInventory.Changed();
            }
            item.m_gridPos = new Vector2i(x, y);
            Changed();
            return true;
        }
        if (!AddItem(item, amount, x, y, true)) return false;
        fromInventory.RemoveItem(item, amount);
        return true;
    }

    /// <summary>Take-all: each item goes to its own cell here if it can, else wherever it fits.</summary>
    public void MoveAll(Inventory fromInventory)
    {
        foreach (ItemDrop.ItemData item in new List<ItemDrop.ItemData>(fromInventory.m_inventory))
        {
            if (AddItem(item, item.m_stack, item.m_gridPos.x, item.m_gridPos.y, true))
            {
                fromInventory.RemoveItem(item);
                continue;
            }
            ItemDrop.ItemData copy = item.Clone();
            if (AddItem(copy)) fromInventory.RemoveItem(item);
            else if (copy.m_stack < item.m_stack) fromInventory.RemoveItem(item, item.m_stack - copy.m_stack);
        }
        Changed();
    }

    /// <summary>Recounts the weight and tells the listener (the GUI) to rebuild.</summary>
    public void Changed(bool weightOnly = false, bool fromLoad = false)
    {
        float w = 0f;
        foreach (ItemDrop.ItemData item in m_inventory) w += item.GetWeight();
        m_totalWeight = w;
        m_onChanged?.Invoke();
    }

    private bool InGrid(int x, int y) => x >= 0 && y >= 0 && x < m_width && y < m_height;

    private static bool Stacks(ItemDrop.ItemData a, ItemDrop.ItemData b)
    {
        return a != b && a.m_shared.m_maxStackSize > 1 && a.m_shared.m_name == b.m_shared.m_name
               && a.m_quality == b.m_quality && a.m_worldLevel == b.m_worldLevel;
    }

    private static bool Named(ItemDrop.ItemData item, string name)
    {
        return item.m_shared.m_name == name || (item.m_dropPrefab != null && item.m_dropPrefab.name == name);
    }
}
