// Stand-in for the game's Terminal (console/chat base: command registry, dispatch, text buffer) (Valheim is not available here).
using System;
using System.Collections.Generic;
using Splatform;
using TMPro;
using UnityEngine;

public partial class Terminal : MonoBehaviour
{
    public delegate void ConsoleEvent(ConsoleEventArgs args);
    public delegate List<string> ConsoleOptionsFetcher();

    public partial class ConsoleEventArgs
    {
        public string[] Args;
        public string FullLine;
        public Terminal Context;

        public ConsoleEventArgs(string line, Terminal context)
        {
            FullLine = line;
            Context = context;
            Args = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        }

        public int Length => Args.Length;
        public string this[int i] => Args[i];

        public bool TryParameterInt(int index, out int value)
        {
            value = 0;
            return index < Args.Length && int.TryParse(Args[index], out value);
        }
    }

    /// A command registers itself in Terminal.commands when constructed.
    public partial class ConsoleCommand
    {
        public string Command;
        public string Description;
        public bool IsCheat;
        public bool IsNetwork;
        public bool OnlyServer;
        public bool IsSecret;
        public bool AllowInDevBuild;
        public bool RemoteCommand;
        public bool OnlyAdmin;
        public ConsoleOptionsFetcher m_tabOptionsFetcher;
        private ConsoleEvent m_action;

        public ConsoleCommand(string command, string description, ConsoleEvent action, bool isCheat = false,
            bool isNetwork = false, bool onlyServer = false, bool isSecret = false, bool allowInDevBuild = false,
            bool remoteCommand = false, ConsoleOptionsFetcher optionsFetcher = null, bool alwaysRefreshTabOptions = false,
            bool onlyAdmin = false, bool hideFromHelp = false)
        {
            Command = command.ToLowerInvariant();
            Description = description;
            m_action = action;
            IsCheat = isCheat;
            IsNetwork = isNetwork;
            OnlyServer = onlyServer;
            IsSecret = isSecret || hideFromHelp;
            AllowInDevBuild = allowInDevBuild;
            RemoteCommand = remoteCommand;
            OnlyAdmin = onlyAdmin;
            m_tabOptionsFetcher = optionsFetcher;
            commands[Command] = this;
        }

        public void RunAction(ConsoleEventArgs args) { m_action?.Invoke(args); }
    }

    public static Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>(StringComparer.OrdinalIgnoreCase);
    public static bool m_terminalInitialized;
    /// Cheat commands run only while this is on ("devcommands").
    public static bool m_cheat;

    public RectTransform m_chatWindow;
    public TMP_Text m_output;
    public TMP_InputField m_input;
    public List<string> m_chatBuffer = new List<string>();
    public int m_maxBufferLength = 200;
    /// Lines are also written to stdout with this prefix.
    public string m_logPrefix = "[Terminal] ";

    public virtual void Awake()
    {
        InitTerminal();
        if (m_chatWindow == null) BuildWindow();
    }

    /// Registers the built-in commands once per run.
    public void InitTerminal()
    {
        if (m_terminalInitialized) return;
        m_terminalInitialized = true;
        new ConsoleCommand("help", "shows the commands", args =>
        {
            var names = new List<string>(commands.Keys);
            names.Sort(StringComparer.Ordinal);
            foreach (string n in names)
                if (!commands[n].IsSecret) args.Context.AddString(n + " - " + commands[n].Description);
        });
    }

    /// The window the game's prefab would provide: a box holding one full-size "root", which holds a full-stretch bkg, the output text and the input line.
    void BuildWindow()
    {
        GameObject window = new GameObject(GetType().Name + "_box", typeof(RectTransform));
        m_chatWindow = (RectTransform)window.transform;
        m_chatWindow.SetParent(transform, false);
        m_chatWindow.anchorMin = Vector2.zero;
        m_chatWindow.anchorMax = Vector2.zero;
        m_chatWindow.pivot = Vector2.zero;
        m_chatWindow.anchoredPosition = new Vector2(10f, 100f);
        m_chatWindow.sizeDelta = new Vector2(500f, 300f);

        GameObject root = new GameObject("root", typeof(RectTransform));
        Stretch(root, Vector2.zero, Vector2.zero, m_chatWindow);
        Stretch(new GameObject("bkg", typeof(RectTransform)), Vector2.zero, Vector2.zero, root.transform);

        GameObject output = new GameObject("Output", typeof(RectTransform));
        m_output = output.AddComponent<TextMeshProUGUI>();
        m_output.alignment = TextAlignmentOptions.BottomLeft;   // the newest line sits on the input line, older ones rise
        Stretch(output, new Vector2(10f, 45f), new Vector2(-10f, -10f), root.transform);

        GameObject input = new GameObject("Input", typeof(RectTransform));
        m_input = input.AddComponent<TMP_InputField>();
        RectTransform rt = (RectTransform)input.transform;
        rt.SetParent(root.transform, false);
        rt.anchorMin = Vector2.zero;
        rt.anchorMax = new Vector2(1f, 0f);
        rt.offsetMin = new Vector2(5f, 5f);
        rt.offsetMax = new Vector2(-5f, 40.5f);
        GameObject inputText = new GameObject("Text", typeof(RectTransform));
        m_input.textComponent = inputText.AddComponent<TextMeshProUGUI>();
        inputText.transform.SetParent(input.transform, false);
    }

    void Stretch(GameObject go, Vector2 offsetMin, Vector2 offsetMax, Transform parent)
    {
        RectTransform rt = (RectTransform)go.transform;
        rt.SetParent(parent, false);
        rt.anchorMin = Vector2.zero;
        rt.anchorMax = Vector2.one;
        rt.offsetMin = offsetMin;
        rt.offsetMax = offsetMax;
    }

    /// Runs a typed command line; false when no such command exists or it is not allowed here.
    public bool TryRunCommand(string text, bool silentFail = false, bool skipAllowedCheck = false)
    {
        if (string.IsNullOrWhiteSpace(text)) return false;
        ConsoleEventArgs args = new ConsoleEventArgs(text.Trim(), this);
        if (!commands.TryGetValue(args.Args[0], out ConsoleCommand command))
        {
            if (!silentFail) AddString("Unknown command: " + args.Args[0]);
            return false;
        }
        // This stub checks only IsCheat and OnlyServer; it stores IsNetwork, OnlyAdmin,
        // RemoteCommand and AllowInDevBuild but never uses them to block or forward a command,
        // unlike the game's Terminal, which also weighs them.
        if (!skipAllowedCheck)
        {
            if (command.IsCheat && !m_cheat) { if (!silentFail) AddString("'" + command.Command + "' needs devcommands"); return false; }
            if (command.OnlyServer && (ZNet.instance == null || !ZNet.instance.IsServer())) { if (!silentFail) AddString("'" + command.Command + "' runs on the server only"); return false; }
        }
        command.RunAction(args);
        return true;
    }

    /// Reads the input line and runs it as a command (chat overrides this).
    public virtual void InputText()
    {
        string text = m_input != null ? m_input.text : null;
        if (string.IsNullOrWhiteSpace(text)) return;
        AddString(text);
        TryRunCommand(text);
    }

    /// Host helper: types text into the input line, submits it and clears the line.
    public void Submit(string text)
    {
        m_input.text = text;
        InputText();
        m_input.text = string.Empty;
    }

    public void AddString(string text)
    {
        m_chatBuffer.Add(text);
        while (m_chatBuffer.Count > m_maxBufferLength) m_chatBuffer.RemoveAt(0);
        UpdateChat();
        System.Console.Out.WriteLine(m_logPrefix + text);
    }

    /// A player's line, named by the display name last seen for that platform id.
    public void AddString(PlatformUserID user, string text, Talker.Type type, bool timestamp = false)
    {
        if (type == Talker.Type.Shout) text = text.ToUpper();
        if (type == Talker.Type.Whisper) text = text.ToLowerInvariant();
        m_knownNames.TryGetValue(user.ToString(), out string name);
        AddString(Line(name ?? user.ToString(), text, timestamp));
    }

    public void AddString(string user, string text, Talker.Type type, bool timestamp = false)
    {
        if (type == Talker.Type.Shout) text = text.ToUpper();
        if (type == Talker.Type.Whisper) text = text.ToLowerInvariant();
        AddString(Line(user, text, timestamp));
    }

    static string Line(string user, string text, bool timestamp)
    {
        return (timestamp ? "[" + DateTime.Now.ToString("HH:mm") + "] " : "") + user + ": " + text;
    }

    /// Display names by platform id, filled as chat messages arrive.
    public Dictionary<string, string> m_knownNames = new Dictionary<string, string>();

    public void UpdateChat()
    {
        if (m_output != null) m_output.text = string.Join("\n", m_chatBuffer);
    }
}
