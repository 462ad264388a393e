// Stand-in for the game's MessageHud (centre and top-left notices) (Valheim is not available here).
using System.Collections.Generic;
using UnityEngine;

public partial class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }

    public static MessageHud instance;

    /// The most recent notices, oldest first, as "Center: text".
    public static List<string> s_recent = new List<string>();
    public static int s_maxRecent = 50;

    public void Awake() { instance = this; }

    public void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null, bool insertFront = false)
    {
        string line = type + ": " + text + (amount > 1 ? " x" + amount : "");
        s_recent.Add(line);
        while (s_recent.Count > s_maxRecent) s_recent.RemoveAt(0);
        System.Console.Out.WriteLine("[MessageHud] " + line);
    }
}
