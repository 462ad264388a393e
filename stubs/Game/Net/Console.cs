// Stand-in for the game's Console (the F5 developer console) (Valheim is not available here).
using System.IO;
using UnityEngine;

public partial class Console : Terminal
{
    public static Console instance;

    public bool m_visible;

    public override void Awake()
    {
        instance = this;
        m_logPrefix = "[Console] ";
        base.Awake();
        m_chatWindow.gameObject.SetActive(false);
    }

    public void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public static bool IsVisible() => instance != null && instance.m_visible;

    public void SetVisible(bool visible)
    {
        m_visible = visible;
        m_chatWindow.gameObject.SetActive(visible);
        if (visible) m_input.ActivateInputField();
        else m_input.DeactivateInputField();
    }

    public void Update()
    {
        if (ZInput.GetKeyDown(KeyCode.F5)) SetVisible(!m_visible);
        else if (m_visible && ZInput.GetKeyDown(KeyCode.Return))
        {
            InputText();
            m_input.text = string.Empty;
        }
    }

    // The global Console hides System.Console from code in any namespace; these forward to it.
    public static TextWriter Out => System.Console.Out;
    public static TextWriter Error => System.Console.Error;
    public static void WriteLine() { System.Console.WriteLine(); }
    public static void WriteLine(string value) { System.Console.WriteLine(value); }
    public static void WriteLine(object value) { System.Console.WriteLine(value); }
    public static void Write(string value) { System.Console.Write(value); }
}
