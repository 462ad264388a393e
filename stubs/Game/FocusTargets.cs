// Stand-in for the game's input-focus spots: camera mouse capture, player controller, text dialog (the game is not available here).
using UnityEngine;

public partial class GameCamera
{
    // Unity message: the game's camera captures the mouse after every frame's updates.
    public void LateUpdate()
    {
        UpdateMouseCapture();
    }

    /// <summary>Locks and hides the cursor while playing; frees it while a game menu or text entry is up.</summary>
    public void UpdateMouseCapture()
    {
        bool free = Menu.IsVisible() || InventoryGui.IsVisible() || StoreGui.IsVisible() || Minimap.IsOpen()
                    || Console.IsVisible() || TextInput.IsVisible()
                    || (Chat.instance != null && Chat.instance.HasFocus());
        Cursor.lockState = free ? CursorLockMode.None : CursorLockMode.Locked;
        Cursor.visible = free;
    }
}

/// <summary>The local player's controller: movement keys, mouse look and the Inventory and Map buttons.</summary>
public partial class PlayerController : MonoBehaviour
{
    public float m_moveSpeed = 4f;
    public float m_lookSensitivity = 0.2f;
    public float m_yaw;
    private float m_lastMouseX = float.NaN;

    public void Update()
    {
        float mouseX = Input.mousePosition.x;
        float look = float.IsNaN(m_lastMouseX) ? 0f : mouseX - m_lastMouseX;
        // Tracked even while input is refused, so the view does not jump when input comes back.
        m_lastMouseX = mouseX;
        if (!TakeInput()) return;

        m_yaw += look * m_lookSensitivity;
        Quaternion turn = Quaternion.Euler(0f, m_yaw, 0f);
        transform.rotation = turn;
        Vector3 move = new Vector3(Axis(KeyCode.D, KeyCode.A), 0f, Axis(KeyCode.W, KeyCode.S));
        if (move.x != 0f || move.z != 0f)
        {
            transform.position = transform.position + turn * move * (m_moveSpeed * Time.deltaTime);
        }

        if (ZInput.GetButtonDown("Inventory") && InventoryGui.instance != null)
        {
            if (InventoryGui.IsVisible()) InventoryGui.instance.Hide();
            else InventoryGui.instance.Show(null, 1);
        }
        if (ZInput.GetButtonDown("Map") && Minimap.instance != null)
        {
            Minimap.instance.SetMapMode(Minimap.instance.m_mode == Minimap.MapMode.Large
                ? Minimap.MapMode.Small : Minimap.MapMode.Large);
        }
    }

    private static float Axis(KeyCode plus, KeyCode minus)
    {
        return (ZInput.GetKey(plus) ? 1f : 0f) - (ZInput.GetKey(minus) ? 1f : 0f);
    }

    /// <summary>The game reads the player's input only while no chat, console, text dialog or menu takes it.</summary>
    public bool TakeInput()
    {
        return !(Chat.instance != null && Chat.instance.HasFocus())
               && !Console.IsVisible() && !TextInput.IsVisible() && !Minimap.InTextInput() && !Menu.IsVisible();
    }
}

/// <summary>The game's text entry dialog (sign texts, names); the host shows it by setting m_visible.</summary>
public partial class TextInput : MonoBehaviour
{
    public static bool m_visible;

    public static bool IsVisible()
    {
        return m_visible;
    }
}
