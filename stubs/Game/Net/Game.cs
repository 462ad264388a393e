// Stand-in for the game's Game (session object: world level, logout) (Valheim is not available here).
using UnityEngine;

public partial class Game : MonoBehaviour
{
    public static Game instance;
    public static int m_worldLevel;

    public bool m_shuttingDown;

    public void Awake() { instance = this; }

    public void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    /// Leaves the world: shuts the network session down.
    public void Logout(bool save = true, bool changeToStartScene = true)
    {
        if (m_shuttingDown) return;
        m_shuttingDown = true;
        if (ZNet.instance != null) ZNet.instance.Shutdown(save);
    }
}
