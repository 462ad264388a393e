// Stand-in for the game's ZNet (session, peers, player list, admin list) (Valheim is not available here).
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

public partial class ZNet : MonoBehaviour
{
    public static ZNet instance;

    // Host-settable session state, read when ZNet wakes.
    public static bool s_isServer = true;
    public static bool s_isDedicated;
    public static long s_uid = NewUid();
    public static string s_localPlayerName = "Player";
    /// Folder holding adminlist.txt (Application.persistentDataPath when null).
    public static string s_dataFolder;

    public static World World { get; set; }

    public bool m_isServer;
    public bool m_isDedicated;
    public List<ZNetPeer> m_peers = new List<ZNetPeer>();
    public List<PlayerInfo> m_players = new List<PlayerInfo>();
    public SyncedList m_adminList;
    public ZDOID m_characterID = ZDOID.None;
    public ZRoutedRpc m_routedRpc;

    public partial struct PlayerInfo
    {
        public string m_name;
        public string m_host;
        public ZDOID m_characterID;
        public UserInfo m_userInfo;
        public Vector3 m_position;
    }

    static long NewUid()
    {
        long uid = 0;
        while (uid == 0) uid = new System.Random().NextInt64(1, long.MaxValue);
        return uid;
    }

    public static long GetUID() => s_uid;

    public void Awake()
    {
        instance = this;
        m_isServer = s_isServer;
        m_isDedicated = s_isServer && s_isDedicated;
        m_routedRpc = new ZRoutedRpc(m_isServer);
        string folder = s_dataFolder ?? Application.persistentDataPath;
        m_adminList = new SyncedList(Path.Combine(folder ?? ".", "adminlist.txt"), "List admin players ID  ONE per line");
    }

    /// Ends the session: drops peers, players and the routed RPC instance.
    public void Shutdown(bool save = true)
    {
        // The save argument is ignored in this stub, so shutting down never writes the world,
        // unlike the game's ZNet, whose Shutdown saves the world when save is true.
        ZTransport.Stop();
        m_peers.Clear();
        m_players.Clear();
        m_characterID = ZDOID.None;
        if (ZRoutedRpc.instance == m_routedRpc) ZRoutedRpc.instance = null;
        if (instance == this) instance = null;
    }

    public void OnDestroy()
    {
        if (ZRoutedRpc.instance == m_routedRpc) ZRoutedRpc.instance = null;
        if (instance == this) instance = null;
    }

    public bool IsServer() => m_isServer;
    public bool IsDedicated() => m_isDedicated;
    public string GetWorldName() => World != null ? World.m_worldName : null;

    public ZDOID LocalPlayerCharacterID => m_characterID;
    public void SetCharacterID(ZDOID id) { m_characterID = id; }

    /// Host helper: gives the local player a character id and lists it in the player list.
    public void AddLocalPlayer(string name = null)
    {
        if (name != null) s_localPlayerName = name;
        m_characterID = new ZDOID(GetUID(), 1U);
        m_players.RemoveAll(p => p.m_characterID.UserID == GetUID());
        m_players.Add(new PlayerInfo
        {
            m_name = s_localPlayerName,
            m_host = UserInfo.GetLocalUser().UserId.ToString(),
            m_characterID = m_characterID,
            m_userInfo = UserInfo.GetLocalUser()
        });
    }

    public List<PlayerInfo> GetPlayerList() => m_players;
    public List<ZNetPeer> GetPeers() => m_peers;
    public ZNetPeer GetPeer(long uid) => m_peers.Find(p => p.m_uid == uid);
    public ZNetPeer GetServerPeer() => m_isServer ? null : m_peers.Find(p => p.m_server);

    /// True when id is on the list, with or without a platform prefix ("Steam_123" matches "123").
    public bool ListContainsId(SyncedList list, string id)
    {
        if (list == null || string.IsNullOrEmpty(id)) return false;
        if (list.Contains(id)) return true;
        int cut = id.IndexOf('_');
        if (cut >= 0 && list.Contains(id.Substring(cut + 1))) return true;
        foreach (string entry in list.GetList())
        {
            int c = entry.IndexOf('_');
            if (c >= 0 && entry.Substring(c + 1) == id) return true;
        }
        return false;
    }

    public bool IsAdmin(string id) => ListContainsId(m_adminList, id);
}

/// A connection to another peer; RouteRPC hands serialised routed calls to Send.
public partial interface ISocket
{
    string GetHostName();
    void Send(ZPackage pkg);
}

// Stand-in for the game's ZNetPeer (one connected peer).
public partial class ZNetPeer
{
    public ISocket m_socket;
    public long m_uid;
    public bool m_server;
    public string m_playerName = "";
    public ZDOID m_characterID = ZDOID.None;

    public ZNetPeer(ISocket socket, bool server, long uid = 0L)
    {
        m_socket = socket;
        m_server = server;
        m_uid = uid;
    }
}

// Stand-in for the game's SyncedList: a list of ids kept in a text file, one per line.
public partial class SyncedList
{
    public string m_path;
    public string m_header;
    public List<string> m_list = new List<string>();

    public SyncedList(string path, string header)
    {
        m_path = path;
        m_header = header;
        Load();
    }

    public void Load()
    {
        m_list.Clear();
        if (m_path == null || !File.Exists(m_path)) return;
        foreach (string raw in File.ReadAllLines(m_path))
        {
            string line = raw.Trim();
            if (line.Length > 0 && !line.StartsWith("//")) m_list.Add(line);
        }
    }

    public void Save()
    {
        if (m_path == null) return;
        string dir = Path.GetDirectoryName(m_path);
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        var lines = new List<string> { "// " + m_header };
        lines.AddRange(m_list);
        File.WriteAllLines(m_path, lines);
    }

    public bool Contains(string id) => m_list.Contains(id);
    public List<string> GetList() => m_list;
    public int Count() => m_list.Count;

    public void Add(string id)
    {
        if (m_list.Contains(id)) return;
        m_list.Add(id);
        Save();
    }

    public void Remove(string id)
    {
        if (m_list.Remove(id)) Save();
    }
}
