// Stand-in for the game's ZInput (named buttons and keys over Unity's Input) (Valheim is not available here).
using System.Collections.Generic;
using UnityEngine;

public partial class ZInput
{
    /// Button name -> key; the host may change or add bindings.
    public static Dictionary<string, KeyCode> s_buttons = new Dictionary<string, KeyCode>
    {
        { "Inventory", KeyCode.Tab }, { "Map", KeyCode.M }, { "Use", KeyCode.E }, { "Chat", KeyCode.Return },
        { "Menu", KeyCode.Escape }, { "Hide", KeyCode.R }, { "Jump", KeyCode.Space }
    };

    private static readonly Dictionary<string, int> s_resetFrame = new Dictionary<string, int>();

    public static bool GetKeyDown(KeyCode key, bool logWarning = true) => Input.GetKeyDown(key);
    public static bool GetKey(KeyCode key, bool logWarning = true) => Input.GetKey(key);

    public static bool GetButtonDown(string name) => Bound(name, out KeyCode key) && Input.GetKeyDown(key);
    public static bool GetButton(string name) => Bound(name, out KeyCode key) && Input.GetKey(key);

    /// The button reads as not pressed for the rest of this frame.
    public static void ResetButtonStatus(string name) { s_resetFrame[name] = Time.frameCount; }

    public static float GetMouseScrollWheel() => Input.mouseScrollDelta.y;
    public static bool IsGamepadActive() => false;

    static bool Bound(string name, out KeyCode key)
    {
        if (s_resetFrame.TryGetValue(name, out int frame) && frame == Time.frameCount) { key = KeyCode.None; return false; }
        return s_buttons.TryGetValue(name, out key);
    }
}
