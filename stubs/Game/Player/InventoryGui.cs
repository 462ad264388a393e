// Stand-in for the game's InventoryGui (the inventory, crafting and container window), Container and the window's dialogs (Valheim is not available here).
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public partial class InventoryGui : MonoBehaviour
{
    public static InventoryGui m_instance;
    public static InventoryGui instance => m_instance;

    public RectTransform m_inventoryRoot;
    public RectTransform m_player;
    public RectTransform m_crafting;
    public RectTransform m_info;
    public RectTransform m_container;
    public InventoryGrid m_playerGrid;
    public InventoryGrid m_containerGrid;
    public TMP_Text m_containerName;
    public TMP_Text m_weight;
    public TMP_Text m_armor;
    public GameObject m_tooltipPrefab;
    public TextsDialog m_textsDialog;
    public SkillsDialog m_skillsDialog;
    public VariantDialog m_variantDialog;
    public GameObject m_trophiesPanel;

    public Container m_currentContainer;
    public bool m_visible;
    public int m_activeGroup = 1;

    // The item carried on the cursor while dragging.
    public GameObject m_dragGo;
    public ItemDrop.ItemData m_dragItem;
    public Inventory m_dragInventory;
    public int m_dragAmount = 1;

    public virtual void Awake()
    {
        m_instance = this;
        Transform me = transform;

        m_tooltipPrefab = new GameObject("InventoryTooltip", typeof(RectTransform));
        m_tooltipPrefab.transform.SetParent(me, false);
        m_tooltipPrefab.SetActive(false);

        m_inventoryRoot = UiBuild.Rect("root", me, 0f, 0f, 1400f, 800f);
        m_player = UiBuild.Rect("Player", m_inventoryRoot, -300f, 150f, 600f, 330f);
        UiBuild.Panel(m_player);
        m_playerGrid = NewGrid("PlayerGrid", m_player);
        m_weight = UiBuild.Text("Weight", m_player, "0/300", 80f, 24f);
        m_armor = UiBuild.Text("Armor", m_player, "0", 80f, 24f);

        m_crafting = UiBuild.Rect("Crafting", m_inventoryRoot, -300f, -250f, 600f, 420f);
        UiBuild.Panel(m_crafting);
        m_info = UiBuild.Rect("Info", m_inventoryRoot, 350f, 150f, 330f, 330f);
        UiBuild.Panel(m_info);
        m_container = UiBuild.Rect("Container", m_inventoryRoot, -300f, -250f, 600f, 330f);
        UiBuild.Panel(m_container);
        m_containerName = UiBuild.Text("container_name", m_container, "", 400f, 30f);
        m_containerGrid = NewGrid("ContainerGrid", m_container);
        m_container.gameObject.SetActive(false);

        m_textsDialog = UiBuild.Rect("Texts", me, 0f, 0f, 900f, 700f).gameObject.AddComponent<TextsDialog>();
        m_skillsDialog = UiBuild.Rect("Skills", me, 0f, 0f, 900f, 700f).gameObject.AddComponent<SkillsDialog>();
        m_variantDialog = UiBuild.Rect("VariantDialog", me, 0f, 0f, 400f, 300f).gameObject.AddComponent<VariantDialog>();
        m_trophiesPanel = UiBuild.Rect("Trophies", me, 0f, 0f, 900f, 700f).gameObject;
        m_textsDialog.gameObject.SetActive(false);
        m_skillsDialog.gameObject.SetActive(false);
        m_variantDialog.gameObject.SetActive(false);
        m_trophiesPanel.SetActive(false);

        m_inventoryRoot.gameObject.SetActive(false);
    }

    private InventoryGrid NewGrid(string name, RectTransform parent)
    {
        RectTransform rt = UiBuild.Rect(name, parent, 0f, -20f, 560f, 280f);
        InventoryGrid grid = rt.gameObject.AddComponent<InventoryGrid>();
        grid.m_tooltipPrefab = m_tooltipPrefab;
        grid.m_onSelected = OnSelectedItem;
        grid.m_onRightClick = OnRightClickItem;
        return grid;
    }

    public virtual void OnDestroy()
    {
        if (m_instance == this) m_instance = null;
    }

    public static bool IsVisible() => m_instance != null && m_instance.m_visible;

    /// <summary>Opens the window, with a container's inventory beside the player's when one is given.</summary>
    public void Show(Container container, int activeGroup = 1)
    {
        if (Player.m_localPlayer == null) return;
        m_currentContainer = container;
        m_activeGroup = activeGroup;
        m_visible = true;
        m_inventoryRoot.gameObject.SetActive(true);
        m_container.gameObject.SetActive(container != null);
        m_crafting.gameObject.SetActive(container == null);
        if (container != null) m_containerName.text = container.GetHoverName();
        UpdateGrids();
    }

    public void Hide()
    {
        if (!m_visible) return;
        SetupDragItem(null, null, 1);
        m_visible = false;
        m_currentContainer = null;
        m_inventoryRoot.gameObject.SetActive(false);
        m_textsDialog.gameObject.SetActive(false);
        m_skillsDialog.gameObject.SetActive(false);
        m_variantDialog.gameObject.SetActive(false);
        m_trophiesPanel.SetActive(false);
    }

    public virtual void Update()
    {
        if (m_visible && Player.m_localPlayer == null) Hide();
        if (m_visible) UpdateGrids();
    }

    /// <summary>Refreshes both grids and the weight and armour read-outs.</summary>
    public void UpdateGrids()
    {
        Player player = Player.m_localPlayer;
        if (player == null) return;
        m_playerGrid.UpdateInventory(player.GetInventory(), player, m_dragItem);
        if (m_currentContainer != null) m_containerGrid.UpdateInventory(m_currentContainer.GetInventory(), null, m_dragItem);
        UpdateInventoryWeight(player);
        m_armor.text = Mathf.CeilToInt(player.GetBodyArmor()).ToString();
    }

    public void UpdateInventoryWeight(Player player)
    {
        int weight = Mathf.CeilToInt(player.GetInventory().GetTotalWeight());
        int max = Mathf.CeilToInt(player.GetMaxCarryWeight());
        m_weight.text = weight + "/" + max;
    }

    /// <summary>Sizes the player panel for a bag of `rows` rows.</summary>
    public void SetInventorySize(int rows)
    {
        float gridHeight = rows * m_playerGrid.m_elementSpace;
        m_playerGrid.m_gridRoot.sizeDelta = new Vector2(m_playerGrid.m_gridRoot.sizeDelta.x, gridHeight);
        m_player.sizeDelta = new Vector2(m_player.sizeDelta.x, gridHeight + 50f);
    }

    /// <summary>A click on a cell: picks up the item there, or drops the carried item onto the cell.</summary>
    public void OnSelectedItem(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos, InventoryGrid.Modifier mod)
    {
        Player player = Player.m_localPlayer;
        if (player == null || grid == null) return;
        if (m_dragGo != null)
        {
            if (m_dragItem == null || m_dragInventory == null || !m_dragInventory.ContainsItem(m_dragItem))
            {
                SetupDragItem(null, null, 1);
                return;
            }
            bool wasEquipped = player.IsItemEquiped(m_dragItem);
            bool moving = m_dragInventory != grid.GetInventory();
            if (moving && wasEquipped && m_dragAmount == m_dragItem.m_stack) player.UnequipItem(m_dragItem, true);
            if (grid.DropItem(m_dragInventory, m_dragItem, m_dragAmount, pos)) SetupDragItem(null, null, 1);
            UpdateGrids();
            return;
        }
        if (item == null) return;
        if (mod == InventoryGrid.Modifier.Move && m_currentContainer != null)
        {
            // A quick move to the other window's inventory.
            Inventory to = grid == m_playerGrid ? m_currentContainer.GetInventory() : player.GetInventory();
            Inventory from = grid.GetInventory();
            if (player.IsItemEquiped(item)) player.UnequipItem(item, true);
            ItemDrop.ItemData copy = item.Clone();
            if (to.AddItem(copy)) from.RemoveItem(item);
            UpdateGrids();
            return;
        }
        if (mod == InventoryGrid.Modifier.Drop)
        {
            player.DropItem(grid.GetInventory(), item, item.m_stack);
            UpdateGrids();
            return;
        }
        // A split here always takes half the stack, rounded down (a stack of 5 gives 2). The game
        // instead opens a split dialog where the amount is chosen.
        int amount = mod == InventoryGrid.Modifier.Split && item.m_stack > 1 ? item.m_stack / 2 : item.m_stack;
        SetupDragItem(item, grid.GetInventory(), amount);
    }

    public void OnRightClickItem(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos)
    {
        Player player = Player.m_localPlayer;
        if (item == null || player == null || grid == null || m_dragGo != null) return;
        player.UseItem(grid.GetInventory(), item, true);
        UpdateGrids();
    }

    /// <summary>A release outside every cell: the carried item is dropped on the ground.</summary>
    public void OnDropOutside()
    {
        Player player = Player.m_localPlayer;
        if (m_dragGo == null || m_dragItem == null || player == null) return;
        if (m_dragInventory != null && m_dragInventory.ContainsItem(m_dragItem))
            player.DropItem(m_dragInventory, m_dragItem, m_dragAmount);
        SetupDragItem(null, null, 1);
        UpdateGrids();
    }

    /// <summary>Puts an item on the cursor (with its source inventory and amount), or clears the cursor with null.</summary>
    public void SetupDragItem(ItemDrop.ItemData item, Inventory inventory, int amount)
    {
        if (m_dragGo != null)
        {
            Destroy(m_dragGo);
            m_dragGo = null;
            m_dragItem = null;
            m_dragInventory = null;
            m_dragAmount = 1;
        }
        if (item == null) return;
        m_dragItem = item;
        m_dragInventory = inventory;
        m_dragAmount = amount;
        Image icon = UiBuild.Image("DragItem", transform, 64f, 64f, item.GetIcon());
        m_dragGo = icon.gameObject;
    }

    public void OnOpenSkills()
    {
        if (Player.m_localPlayer == null) return;
        m_skillsDialog.gameObject.SetActive(true);
    }

    /// <summary>Take-all from the open container.</summary>
    public void OnTakeAll()
    {
        Player player = Player.m_localPlayer;
        if (player == null || m_currentContainer == null) return;
        SetupDragItem(null, null, 1);
        player.GetInventory().MoveAll(m_currentContainer.GetInventory());
        UpdateGrids();
    }
}

/// <summary>The game's chest: a named inventory that the window can show.</summary>
public partial class Container : MonoBehaviour
{
    public string m_name = "Chest";
    public int m_width = 5;
    public int m_height = 2;
    public Inventory m_inventory;

    public Inventory GetInventory()
    {
        if (m_inventory == null) m_inventory = new Inventory(m_name, null, m_width, m_height);
        return m_inventory;
    }

    public string GetHoverName() => m_name;
}

public partial class TextsDialog : MonoBehaviour { }

public partial class SkillsDialog : MonoBehaviour { }

public partial class VariantDialog : MonoBehaviour { }
