using System;
using VelriRen.Configuration;
using BepInEx.Configuration;
using SharedUI;
using UnityEngine;
using UnityEngine.UI;

namespace VelriRen.HallOfArms;

// The Hall of Arms window: opened with a dedicated, rebindable key while the
// player is alive and the arms panel is enabled. It closes on Esc, on the key
// again, or when the inventory or the pause menu shows. Cursor and
// game-input blocking go through UIFocus.
internal static class HallOfArmsWindow
{
    /// <summary>
    /// The same id keys both cursor and input requests in UIFocus, so setting both to false
    /// releases everything this window asked for.
    /// </summary>
    public const string WindowId = "VikingOS.HallOfArms";

    private static bool _open;
    /// <summary>
    /// Starts at -1 so SwallowsMenu is false before the window has ever closed.
    /// </summary>
    private static int _closedFrame = -1;
    private static Canvas? _canvas;

    public static bool Open => _open;

    // The window still counts for one frame after closing, so the Esc press
    // that closed it does not also open the pause menu.
    public static bool SwallowsMenu =>
        _open || Time.frameCount - _closedFrame <= 1;

    // The window's own overlay canvas, built on first use.
    public static Transform CanvasTransform
    {
        get
        {
            if (_canvas == null)
            {
                BuildCanvas();
            }

            return _canvas!.transform;
        }
    }

    public static void Tick()
    {
        try
        {
            var player = Player.m_localPlayer;
            // The window may stay open only while the local player is alive, is the player the
            // arms engine tracks, has a player box, and the panel setting is on; a missing setting
            // counts as on.
            var canOpen = player != null && !player.IsDead() &&
                        ReferenceEquals(ArmsEngine.CurrentPlayer, player) &&
                        ArmsEngine.PlayerBox != null &&
                        (ConfigManager.hallOfArmsPanel?.Value ?? true);
            // Losing the open conditions closes the window before any key is read, so a key press
            // in that frame cannot reopen it.
            if (_open && (!canOpen || InventoryGui.IsVisible() || Menu.IsVisible()))
            {
                Close();
            }
            else if (_open && (ZInput.GetKeyDown(KeyCode.Escape, true) || Pressed()))
            {
                Close();
            }
            else if (!_open && canOpen && Pressed() &&
                     player!.TakeInput() && !InventoryGui.IsVisible())
            {
                _open = true;
                if (_canvas != null)
                {
                    // The GUI scale can change while the window is closed, so it is read again on
                    // each open.
                    _canvas.scaleFactor = GuiScale();
                }
            }

            // Called every frame, so the focus requests always match the open state, even if
            // something else reset them.
            ClaimFocus(_open);
        }
        catch (Exception ex)
        {
            Plugin.Log.LogError("Hall of Arms window failed (closed, non-fatal). " + ex);
            // Closing releases the cursor and input block, so one exception cannot leave the game
            // stuck under a dead window.
            Close();
        }
    }

    private static bool Pressed() =>
        ConfigManager.hallOfArmsKey != null && ConfigManager.hallOfArmsKey.Value.IsDown();

    private static void Close()
    {
        // The close frame is recorded only on a real open-to-closed change; the per-frame closes
        // from Tick must not keep SwallowsMenu true.
        if (_open)
        {
            _closedFrame = Time.frameCount;
        }

        _open = false;
        ClaimFocus(false);
    }

    private static void ClaimFocus(bool on)
    {
        UIFocus.SetWantsCursor(WindowId, on);
        UIFocus.SetBlocksGameInput(WindowId, on);
    }

    private static void BuildCanvas()
    {
        var go = new GameObject(
            "VikingOS hall window canvas",
            typeof(RectTransform));
        // The canvas outlives scene loads; it is built only once, and _canvas is the only
        // reference to it.
        UnityEngine.Object.DontDestroyOnLoad(go);

        _canvas = go.AddComponent<Canvas>();
        _canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        _canvas.sortingOrder = 30;
        _canvas.scaleFactor = GuiScale();
        go.AddComponent<GraphicRaycaster>();
    }

    // The game's GUI scale, read from the inventory's root canvas; 1 when
    // that canvas is missing.
    private static float GuiScale()
    {
        var gui = InventoryGui.instance;
        var panelCanvas = gui != null ? gui.GetComponentInParent<Canvas>() : null;
        // A zero scale on the panel canvas means it is not set up yet, so 1 is used in its place.
        return panelCanvas != null && panelCanvas.scaleFactor > 0f
            ? panelCanvas.rootCanvas.scaleFactor
            : 1f;
    }
}
