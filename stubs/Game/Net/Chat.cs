// Stand-in for the game's Chat (chat window, chat RPC, floating world texts) (Valheim is not available here).
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;

public partial class Chat : Terminal
{
    public const string ChatMessageRpc = "ChatMessage";

    private static Chat m_instance;
    public static Chat instance => m_instance;

    public float m_hideDelay = 10f;
    public float m_hideTimer;
    public float m_worldTextTTL = 5f;
    public List<WorldTextInstance> m_worldTexts = new List<WorldTextInstance>();

    public partial class WorldTextInstance
    {
        public UserInfo m_userInfo;
        public long m_talkerID;
        public GameObject m_go;
        public Vector3 m_position;
        public float m_timer;
        public GameObject m_gui;
        public TMP_Text m_textMeshField;
        public Talker.Type m_type;
        public string m_text = "";
    }

    public override void Awake()
    {
        m_instance = this;
        m_logPrefix = "[Chat] ";
        base.Awake();
        if (ZRoutedRpc.instance != null)
            ZRoutedRpc.instance.Register<Vector3, int, UserInfo, string>(ChatMessageRpc, RPC_ChatMessage);
    }

    public void OnDestroy()
    {
        if (m_instance == this) m_instance = null;
    }

    public void Update()
    {
        m_hideTimer += Time.deltaTime;
        bool focused = HasFocus();
        if (m_input != null)
        {
            if (!focused && ZInput.GetKeyDown(KeyCode.Return))
            {
                m_input.gameObject.SetActive(true);
                m_input.ActivateInputField();
                m_hideTimer = 0f;
            }
            else if (focused && ZInput.GetKeyDown(KeyCode.Return))
            {
                InputText();
                m_input.text = string.Empty;
                m_input.DeactivateInputField();
                m_hideTimer = 0f;
            }
            else if (focused && ZInput.GetKeyDown(KeyCode.Escape))
            {
                m_input.DeactivateInputField();
            }
        }
        bool show = HasFocus() || m_hideTimer < m_hideDelay;
        if (m_chatWindow != null && m_chatWindow.gameObject.activeSelf != show) m_chatWindow.gameObject.SetActive(show);

        // Each floating text here only counts down and is destroyed after m_worldTextTTL seconds.
        // This stub never places m_gui on screen at m_position, whereas the game keeps each
        // floating text positioned over its speaker.
        for (int i = m_worldTexts.Count - 1; i >= 0; i--)
        {
            WorldTextInstance wt = m_worldTexts[i];
            wt.m_timer += Time.deltaTime;
            if (wt.m_timer < m_worldTextTTL) continue;
            if (wt.m_gui != null) Destroy(wt.m_gui);
            m_worldTexts.RemoveAt(i);
        }
    }

    public bool HasFocus() => m_chatWindow != null && m_chatWindow.gameObject.activeInHierarchy && m_input != null && m_input.isFocused;

    public bool IsChatDialogWindowVisible() => m_chatWindow != null && m_chatWindow.gameObject.activeSelf;

    /// Sends the input line: "/s", "/w", "/say" pick a channel, other "/" lines run as commands, the rest is normal chat.
    public override void InputText()
    {
        string text = m_input != null ? m_input.text : null;
        if (string.IsNullOrWhiteSpace(text)) return;
        if (!text.StartsWith("/", StringComparison.Ordinal))
        {
            SendText(Talker.Type.Normal, text);
            return;
        }
        string body = text.Substring(1);
        int space = body.IndexOf(' ');
        string verb = (space < 0 ? body : body.Substring(0, space)).ToLowerInvariant();
        string rest = space < 0 ? string.Empty : body.Substring(space + 1).Trim();
        switch (verb)
        {
            case "s": case "shout": SendText(Talker.Type.Shout, rest); break;
            case "w": case "whisper": SendText(Talker.Type.Whisper, rest); break;
            case "say": SendText(Talker.Type.Normal, rest); break;
            default: TryRunCommand(body); break;
        }
    }

    /// Broadcasts a chat line as the local user to every peer through the ChatMessage RPC.
    public void SendText(Talker.Type type, string text)
    {
        if (string.IsNullOrEmpty(text) || ZRoutedRpc.instance == null) return;
        Vector3 pos = Player.m_localPlayer != null ? Player.m_localPlayer.GetHeadPoint() : Vector3.zero;
        CheckPermissionsAndSendChatMessageRPCsAsync((user, filterText) =>
        {
            GetChatMessageData(text, filterText, out UserInfo info, out string messageText);
            ZRoutedRpc.instance.InvokeRoutedRPC(user, ChatMessageRpc, pos, (int)type, info, messageText);
        });
        m_hideTimer = 0f;
    }

    /// Calls send once with target Everybody; no platform permissions or text filtering exist here.
    public static void CheckPermissionsAndSendChatMessageRPCsAsync(Action<long, bool> send)
    {
        send(ZRoutedRpc.Everybody, false);
    }

    public static void GetChatMessageData(string text, bool filterText, out UserInfo userInfo, out string messageText)
    {
        userInfo = UserInfo.GetLocalUser();
        messageText = text;
    }

    public void RPC_ChatMessage(long sender, Vector3 position, int type, UserInfo userInfo, string text)
    {
        OnNewChatMessage(null, sender, position, (Talker.Type)type, userInfo, text);
    }

    public void OnNewChatMessage(GameObject go, long senderID, Vector3 pos, Talker.Type type, UserInfo user, string text)
    {
        if (user == null) user = new UserInfo { Name = "", UserId = Splatform.PlatformUserID.None };
        m_knownNames[user.UserId.ToString()] = user.Name;
        AddInworldText(go, senderID, pos, type, user, text);
        if (type != Talker.Type.Ping) AddString(user.UserId, text, type);
        m_hideTimer = 0f;
    }

    /// Shows text over the speaker (one floating text per sender, replaced by the next line).
    public void AddInworldText(GameObject go, long senderID, Vector3 position, Talker.Type type, UserInfo user, string text)
    {
        WorldTextInstance wt = m_worldTexts.Find(w => w.m_talkerID == senderID);
        if (wt == null)
        {
            wt = new WorldTextInstance { m_talkerID = senderID };
            wt.m_gui = new GameObject("WorldText", typeof(RectTransform));
            wt.m_gui.transform.SetParent(transform, false);
            wt.m_textMeshField = wt.m_gui.AddComponent<TextMeshProUGUI>();
            m_worldTexts.Add(wt);
        }
        if (type == Talker.Type.Shout) text = text.ToUpper();
        if (type == Talker.Type.Whisper) text = text.ToLowerInvariant();
        wt.m_userInfo = user;
        wt.m_go = go;
        wt.m_position = position;
        wt.m_type = type;
        wt.m_timer = 0f;
        wt.m_text = text;
        wt.m_textMeshField.text = text;
    }
}
