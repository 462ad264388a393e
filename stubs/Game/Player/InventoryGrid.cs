// Stand-in for the game's InventoryGrid (the cell grid of an inventory window) and its cells (Valheim is not available here).
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public partial class InventoryGrid : MonoBehaviour
{
    public enum Modifier { Select, Split, Move, Drop }

    public GameObject m_elementPrefab;
    public RectTransform m_gridRoot;
    public GameObject m_tooltipPrefab;
    public float m_elementSpace = 70f;
    public int m_width = 4;
    public int m_height = 4;
    public Inventory m_inventory;
    public List<InventoryElement> m_elements = new List<InventoryElement>();
    public Action<InventoryGrid, ItemDrop.ItemData, Vector2i, Modifier> m_onSelected;
    public Action<InventoryGrid, ItemDrop.ItemData, Vector2i> m_onRightClick;

    public virtual void Awake()
    {
        if (m_gridRoot == null)
        {
            m_gridRoot = transform.Find("Root") as RectTransform;
            if (m_gridRoot == null) m_gridRoot = UiBuild.Rect("Root", transform);
        }
    }

    public Inventory GetInventory() => m_inventory;

    /// <summary>Shows an inventory: rebuilds the cells when the size changed, then refreshes them.</summary>
    public void UpdateInventory(Inventory inventory, Player player, ItemDrop.ItemData dragItem)
    {
        m_inventory = inventory;
        if (inventory == null) return;
        if (m_elements.Count != inventory.GetWidth() * inventory.GetHeight() || m_width != inventory.GetWidth())
            UpdateGrid(inventory.GetWidth(), inventory.GetHeight());
        UpdateGui(player, dragItem);
    }

    /// <summary>Makes one cell per grid position, named "Element x,y", under the grid root.</summary>
    public void UpdateGrid(int width, int height)
    {
        foreach (InventoryElement e in m_elements)
            if (e != null) Destroy(e.gameObject);
        m_elements.Clear();
        m_width = width;
        m_height = height;
        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < width; x++)
            {
                // Cells are built in code, and m_elementPrefab is never used here. The game
                // instead instantiates that prefab for each cell.
                RectTransform rt = UiBuild.Rect("Element " + x + "," + y, m_gridRoot,
                    x * m_elementSpace, -y * m_elementSpace, m_elementSpace - 6f, m_elementSpace - 6f);
                rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
                rt.pivot = new Vector2(0f, 1f);
                InventoryElement e = rt.gameObject.AddComponent<InventoryElement>();
                e.m_grid = this;
                e.m_pos = new Vector2i(x, y);
                e.m_icon = UiBuild.Image("icon", rt, m_elementSpace - 14f, m_elementSpace - 14f);
                e.m_icon.enabled = false;
                e.m_amount = UiBuild.Text("amount", rt, "", m_elementSpace - 10f, 20f);
                e.m_quality = UiBuild.Text("quality", rt, "", 20f, 20f);
                e.m_equiped = UiBuild.Image("equiped", rt, m_elementSpace - 6f, m_elementSpace - 6f);
                e.m_equiped.enabled = false;
                e.m_tooltip = rt.gameObject.AddComponent<UITooltip>();
                e.m_tooltip.m_tooltipPrefab = m_tooltipPrefab;
                m_elements.Add(e);
            }
        }
    }

    /// <summary>Refreshes every cell from the inventory: icon, amount, quality, worn mark, tooltip.</summary>
    public void UpdateGui(Player player, ItemDrop.ItemData dragItem)
    {
        if (m_gridRoot != null)
            m_gridRoot.sizeDelta = new Vector2(m_width * m_elementSpace, m_height * m_elementSpace);
        foreach (InventoryElement e in m_elements)
        {
            ItemDrop.ItemData item = m_inventory != null ? m_inventory.GetItemAt(e.m_pos.x, e.m_pos.y) : null;
            e.m_item = item;
            Sprite icon = item != null ? item.GetIcon() : null;
            e.m_icon.sprite = icon;
            e.m_icon.enabled = item != null;
            e.m_icon.color = item != null && item == dragItem ? new Color(1f, 1f, 1f, 0.5f) : Color.white;
            e.m_amount.text = item != null && item.m_shared.m_maxStackSize > 1 ? item.m_stack + "/" + item.m_shared.m_maxStackSize : "";
            e.m_quality.text = item != null && item.m_shared.m_maxQuality > 1 ? item.m_quality.ToString() : "";
            e.m_equiped.enabled = item != null && player != null && player.IsItemEquiped(item);
            if (item != null) e.m_tooltip.Set(item.m_shared.m_name, item.GetTooltip(-1));
            else e.m_tooltip.Set("", "");
        }
    }

    public InventoryElement GetElement(int x, int y, int width)
    {
        int index = y * width + x;
        return x >= 0 && y >= 0 && x < width && index < m_elements.Count ? m_elements[index] : null;
    }

    /// <summary>Drops `amount` of a dragged item onto a cell of this grid's inventory: move, merge or swap.</summary>
    public bool DropItem(Inventory fromInventory, ItemDrop.ItemData item, int amount, Vector2i pos)
    {
        if (m_inventory == null || item == null) return false;
        return m_inventory.MoveItemToThis(fromInventory, item, amount, pos.x, pos.y);
    }

    /// <summary>A left click on a cell (the host's pointer lands here).</summary>
    public void OnLeftClick(InventoryElement element, Modifier mod = Modifier.Select)
    {
        if (element == null || m_inventory == null) return;
        m_onSelected?.Invoke(this, m_inventory.GetItemAt(element.m_pos.x, element.m_pos.y), element.m_pos, mod);
    }

    public void OnRightClick(InventoryElement element)
    {
        if (element == null || m_inventory == null) return;
        m_onRightClick?.Invoke(this, m_inventory.GetItemAt(element.m_pos.x, element.m_pos.y), element.m_pos);
    }
}

/// <summary>One cell of an InventoryGrid.</summary>
public partial class InventoryElement : MonoBehaviour
{
    public InventoryGrid m_grid;
    public Vector2i m_pos;
    public ItemDrop.ItemData m_item;
    public Image m_icon;
    public TMP_Text m_amount;
    public TMP_Text m_quality;
    public Image m_equiped;
    public UITooltip m_tooltip;
}
