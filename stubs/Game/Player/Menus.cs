// Stand-in for the game's Menu (the Esc menu), StoreGui (the trader window), FejdStartup (the title screen) and GameCamera (Valheim is not available here).
using UnityEngine;

public partial class Menu : MonoBehaviour
{
    public static Menu m_instance;
    public static Menu instance => m_instance;
    public GameObject m_root;
    public bool m_visible;

    public virtual void Awake()
    {
        m_instance = this;
        // An empty rectangle stands in for the menu. The game's menu root comes with its buttons
        // already built, so showing this one puts nothing on screen to click.
        m_root = UiBuild.Rect("MenuRoot", transform, 0f, 0f, 400f, 500f).gameObject;
        m_root.SetActive(false);
    }

    public virtual void OnDestroy()
    {
        if (m_instance == this) m_instance = null;
    }

    public static bool IsVisible() => m_instance != null && m_instance.m_visible;

    /// <summary>Esc opens the menu while playing with no other window up, and closes it again.</summary>
    public virtual void Update()
    {
        if (!Input.GetKeyDown(KeyCode.Escape)) return;
        if (m_visible) Hide();
        else if (Player.m_localPlayer != null && !InventoryGui.IsVisible() && !Minimap.IsOpen()
                 && !StoreGui.IsVisible() && !Console.IsVisible() && !(Chat.instance != null && Chat.instance.HasFocus()))
            Show();
    }

    public void Show()
    {
        m_visible = true;
        m_root.SetActive(true);
    }

    public void Hide()
    {
        m_visible = false;
        m_root.SetActive(false);
    }
}

public partial class StoreGui : MonoBehaviour
{
    public static StoreGui m_instance;
    public static StoreGui instance => m_instance;
    public GameObject m_rootPanel;

    public virtual void Awake()
    {
        m_instance = this;
        m_rootPanel = UiBuild.Rect("Store", transform, 0f, 0f, 600f, 600f).gameObject;
        UiBuild.Panel(m_rootPanel.transform);
        m_rootPanel.SetActive(false);
    }

    public virtual void OnDestroy()
    {
        if (m_instance == this) m_instance = null;
    }

    public static bool IsVisible() => m_instance != null && m_instance.m_rootPanel.activeSelf;

    public void Show() => m_rootPanel.SetActive(true);

    public void Hide() => m_rootPanel.SetActive(false);
}

public partial class FejdStartup : MonoBehaviour
{
    public static FejdStartup m_instance;
    public static FejdStartup instance => m_instance;
    public GameObject m_mainMenu;

    public virtual void Awake()
    {
        m_instance = this;
        m_mainMenu = UiBuild.Rect("Menu", transform, 0f, 0f, 600f, 800f).gameObject;
    }

    public virtual void OnDestroy()
    {
        if (m_instance == this) m_instance = null;
    }
}

public partial class GameCamera : MonoBehaviour
{
    public static GameCamera m_instance;
    public static GameCamera instance => m_instance;

    public virtual void Awake() { m_instance = this; }

    public virtual void OnDestroy()
    {
        if (m_instance == this) m_instance = null;
    }
}
