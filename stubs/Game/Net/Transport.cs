// Stand-in for the game's network transport (its sockets and the peer handshake): TCP between processes on this machine (Valheim is not available here).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using ServerSync;

/// Loopback TCP frames ([int length][byte kind][ZPackage bytes]); read in the background, dispatched on the main thread by Pump().
public static partial class ZTransport
{
    public enum Kind : byte { Hello, Welcome, PlayerList, Routed, Sync, SyncUp, Closed }

    public const int DefaultPort = 2456;
    const int MaxFrame = 64 << 20;

    static TcpListener s_listener;
    static Connection s_server;
    static readonly List<Connection> s_clients = new List<Connection>();
    static readonly ConcurrentQueue<(Connection, Kind, byte[])> s_inbox = new ConcurrentQueue<(Connection, Kind, byte[])>();
    static readonly HashSet<ConfigSync> s_dirty = new HashSet<ConfigSync>();
    static int s_watched;

    public static bool Listening => s_listener != null;
    public static bool Connected => s_server != null && !s_server.m_closed;

    /// One TCP connection; on the server GetHostName() is the client's platform user id (what the admin list holds).
    public partial class Connection : ISocket
    {
        public TcpClient m_tcp;
        public NetworkStream m_stream;
        public long m_uid;
        public string m_hostName = "";
        public string m_name = "";
        public bool m_admin;
        public volatile bool m_closed;

        public Connection(TcpClient tcp) { m_tcp = tcp; m_stream = tcp.GetStream(); }

        public string GetHostName() => m_hostName;
        public void Send(ZPackage pkg) { Send(Kind.Routed, pkg); }

        public void Send(Kind kind, ZPackage pkg)
        {
            if (m_closed) return;
            byte[] body = pkg.GetArray();
            byte[] frame = new byte[5 + body.Length];
            BitConverter.TryWriteBytes(frame, body.Length + 1);
            frame[4] = (byte)kind;
            body.CopyTo(frame, 5);
            try { lock (m_stream) m_stream.Write(frame, 0, frame.Length); }
            catch (Exception) { m_closed = true; }   // the reader still takes what came before, then ends the connection
        }

        public (Kind, byte[]) Read()
        {
            byte[] head = new byte[4];
            m_stream.ReadExactly(head);
            int length = BitConverter.ToInt32(head);
            if (length < 1 || length > MaxFrame) throw new InvalidDataException("bad frame length " + length);
            byte[] body = new byte[length];
            m_stream.ReadExactly(body);
            return ((Kind)body[0], body[1..]);
        }

        public void StartReader()
        {
            new Thread(() =>
            {
                try
                {
                    while (true)   // until the socket ends or is closed
                    {
                        var (kind, body) = Read();
                        s_inbox.Enqueue((this, kind, body));
                    }
                }
                catch (Exception) { }
                s_inbox.Enqueue((this, Kind.Closed, null));
            }) { IsBackground = true, Name = "ZTransport reader" }.Start();
        }

        public void Close()
        {
            m_closed = true;
            try { m_tcp.Close(); } catch (Exception) { }
        }
    }

    /// <summary>
    /// Any host other than "localhost" or a loopback IP address throws here, whereas the game
    /// itself connects to servers on other machines.
    /// </summary>
    static IPAddress Loopback(string host)
    {
        if (host == "localhost") return IPAddress.Loopback;
        if (!IPAddress.TryParse(host, out IPAddress ip) || !IPAddress.IsLoopback(ip))
            throw new ArgumentException("only loopback addresses are used: " + host);
        return ip;
    }

    // ---- server ----------------------------------------------------------------

    /// Dedicated server: accepts clients on 127.0.0.1:port.
    public static void Listen(int port)
    {
        // Binds to the loopback address only, so only processes on this machine can join, unlike a
        // real dedicated server, which accepts players over the network.
        s_listener = new TcpListener(IPAddress.Loopback, port);
        s_listener.Start();
        TcpListener listener = s_listener;
        new Thread(() =>
        {
            try
            {
                while (true)
                {
                    var conn = new Connection(listener.AcceptTcpClient());
                    conn.m_tcp.NoDelay = true;
                    conn.StartReader();
                }
            }
            catch (Exception) { }
        }) { IsBackground = true, Name = "ZTransport listener" }.Start();
        ZLog.Log("[Net] server listening on 127.0.0.1:" + port);
    }

    static void OnHello(Connection conn, ZPackage pkg)
    {
        ZNet net = ZNet.instance;
        conn.m_name = pkg.ReadString();
        conn.m_uid = pkg.ReadLong();
        conn.m_hostName = pkg.ReadString();
        net.m_adminList.Load();
        conn.m_admin = net.ListContainsId(net.m_adminList, conn.m_hostName);
        var id = new ZDOID(conn.m_uid, 1U);
        net.m_peers.RemoveAll(p => p.m_uid == conn.m_uid);
        net.m_peers.Add(new ZNetPeer(conn, false, conn.m_uid) { m_playerName = conn.m_name, m_characterID = id });
        net.m_players.RemoveAll(p => p.m_characterID.UserID == conn.m_uid);
        net.m_players.Add(new ZNet.PlayerInfo
        {
            m_name = conn.m_name,
            m_host = conn.m_hostName,
            m_characterID = id,
            m_userInfo = new UserInfo { Name = conn.m_name, UserId = new Splatform.PlatformUserID(conn.m_hostName) }
        });
        lock (s_clients) s_clients.Add(conn);
        var welcome = new ZPackage();
        welcome.Write(ZNet.GetUID());
        welcome.Write(conn.m_admin);
        // The server's synced settings come with the welcome, so they are in force before the player spawns.
        ConfigSync[] syncs = Syncs();
        welcome.Write(syncs.Length);
        foreach (ConfigSync sync in syncs) welcome.Write(SyncPackage(sync));
        conn.Send(Kind.Welcome, welcome);
        SendPlayerList();
        ZLog.Log("[Net] " + conn.m_name + " joined (uid " + conn.m_uid + ", " + conn.m_hostName + (conn.m_admin ? ", admin)" : ")"));
    }

    static void OnLeft(Connection conn)
    {
        conn.Close();
        lock (s_clients) if (!s_clients.Remove(conn)) return;
        ZNet net = ZNet.instance;
        if (net == null) return;
        net.m_peers.RemoveAll(p => p.m_socket == conn);
        net.m_players.RemoveAll(p => p.m_characterID.UserID == conn.m_uid);
        SendPlayerList();
        ZLog.Log("[Net] " + conn.m_name + " left");
    }

    /// The server's player list (name, host, character id, user info) to every client.
    public static void SendPlayerList()
    {
        var pkg = new ZPackage();
        List<ZNet.PlayerInfo> players = ZNet.instance.m_players;
        pkg.Write(players.Count);
        foreach (ZNet.PlayerInfo p in players)
        {
            pkg.Write(p.m_name ?? "");
            pkg.Write(p.m_host ?? "");
            pkg.Write(p.m_characterID);
            (p.m_userInfo ?? new UserInfo { Name = p.m_name }).Serialize(pkg);
        }
        foreach (Connection c in Clients()) c.Send(Kind.PlayerList, pkg);
    }

    static Connection[] Clients() { lock (s_clients) return s_clients.ToArray(); }

    static ConfigSync[] Syncs() { lock (ConfigSync.All) return ConfigSync.All.ToArray(); }

    static ZPackage SyncPackage(ConfigSync sync)
    {
        var pkg = new ZPackage();
        pkg.Write(sync.Name);
        pkg.Write(sync.GetServerValues());
        return pkg;
    }

    // ---- client ----------------------------------------------------------------

    /// Joins the server at host:port (loopback only) as the local player; the server becomes a peer.
    public static void Connect(string host, int port, int timeoutMs = 10000)
    {
        var tcp = new TcpClient { NoDelay = true };
        if (!tcp.ConnectAsync(Loopback(host), port).Wait(timeoutMs)) throw new TimeoutException("no server on " + host + ":" + port);
        var conn = new Connection(tcp) { m_hostName = host + ":" + port, m_name = "server" };
        var hello = new ZPackage();
        hello.Write(ZNet.s_localPlayerName);
        hello.Write(ZNet.GetUID());
        hello.Write(UserInfo.GetLocalUser().UserId.ToString());
        conn.Send(Kind.Hello, hello);
        tcp.ReceiveTimeout = timeoutMs;
        var (kind, body) = conn.Read();
        if (kind != Kind.Welcome) throw new InvalidDataException("expected the server's welcome, got " + kind);
        tcp.ReceiveTimeout = 0;
        var welcome = new ZPackage(body);
        conn.m_uid = welcome.ReadLong();
        ConfigSync.LockExempt = welcome.ReadBool();
        for (int n = welcome.ReadInt(); n > 0; n--)
        {
            ZPackage sync = welcome.ReadPackage();
            Syncs().FirstOrDefault(s => s.Name == sync.ReadString())?.ApplyServerValues(sync.ReadByteArray());
        }
        s_server = conn;
        ZNet.instance.m_peers.RemoveAll(p => p.m_server);
        ZNet.instance.m_peers.Add(new ZNetPeer(conn, true, conn.m_uid) { m_playerName = "server" });
        foreach (ConfigSync sync in Syncs()) sync.WatchLocalChanges(SendUp);
        conn.StartReader();
        ZLog.Log("[Net] connected to " + host + ":" + port + " (server uid " + conn.m_uid + (ConfigSync.LockExempt ? ", admin)" : ")"));
    }

    static void SendUp(ConfigSync sync, byte[] values)
    {
        var pkg = new ZPackage();
        pkg.Write(sync.Name);
        pkg.Write(values);
        s_server?.Send(Kind.SyncUp, pkg);
    }

    static void OnServerLost()
    {
        s_server = null;
        ConfigSync.LockExempt = false;
        foreach (ConfigSync sync in Syncs()) sync.ResetToLocal();
        if (ZNet.instance != null)
        {
            ZNet.instance.m_peers.RemoveAll(p => p.m_server);
            ZNet.instance.m_players.RemoveAll(p => p.m_characterID.UserID != ZNet.GetUID());
        }
        ZLog.Log("[Net] disconnected from the server");
    }

    // ---- main thread -----------------------------------------------------------

    /// Dispatches every frame that arrived since the last call; the host calls this every frame.
    public static void Pump()
    {
        if (Listening) WatchServerValues();
        while (s_inbox.TryDequeue(out var item))
        {
            var (conn, kind, body) = item;
            try { Dispatch(conn, kind, body); }
            catch (Exception e) { ZLog.LogError("[Net] " + kind + " from " + conn.m_name + " failed: " + e); }
        }
        if (s_dirty.Count == 0) return;
        foreach (ConfigSync sync in s_dirty)
        {
            ZPackage pkg = SyncPackage(sync);
            foreach (Connection c in Clients()) c.Send(Kind.Sync, pkg);
        }
        s_dirty.Clear();
    }

    static void WatchServerValues()
    {
        ConfigSync[] all = Syncs();
        for (; s_watched < all.Length; s_watched++)
        {
            ConfigSync sync = all[s_watched];
            sync.ServerValuesChanged += () => s_dirty.Add(sync);
        }
    }

    static void Dispatch(Connection conn, Kind kind, byte[] body)
    {
        ZNet net = ZNet.instance;
        var pkg = body != null ? new ZPackage(body) : null;
        if (kind == Kind.Closed)
        {
            if (conn == s_server) OnServerLost();
            else OnLeft(conn);
            return;
        }
        if (net == null) return;   // frames that came before the connection closed still count
        switch (kind)
        {
            case Kind.Hello when Listening && conn.m_uid == 0:
                OnHello(conn, pkg);
                break;
            case Kind.Routed when conn.m_uid != 0:
                ZRoutedRpc.instance?.ReceiveRoutedRPC(pkg);
                break;
            case Kind.PlayerList when conn == s_server:
                net.m_players.Clear();
                for (int n = pkg.ReadInt(); n > 0; n--)
                    net.m_players.Add(new ZNet.PlayerInfo { m_name = pkg.ReadString(), m_host = pkg.ReadString(), m_characterID = pkg.ReadZDOID(), m_userInfo = UserInfo.Deserialize(pkg) });
                break;
            case Kind.Sync when conn == s_server:
                Syncs().FirstOrDefault(s => s.Name == pkg.ReadString())?.ApplyServerValues(pkg.ReadByteArray());
                break;
            case Kind.SyncUp when Listening:
                ConfigSync target = Syncs().FirstOrDefault(s => s.Name == pkg.ReadString());
                if (target != null && !target.AcceptClientValues(pkg.ReadByteArray(), conn.m_admin))
                {
                    ZLog.LogWarning("[Net] refused a locked setting change from " + conn.m_name + " (not an admin)");
                    conn.Send(Kind.Sync, SyncPackage(target));
                }
                break;
        }
    }

    /// Closes the listener and every connection (ZNet.Shutdown).
    public static void Stop()
    {
        s_listener?.Stop();
        s_listener = null;
        foreach (Connection c in Clients()) c.Close();
        lock (s_clients) s_clients.Clear();
        s_server?.Close();
        s_server = null;
    }
}

namespace ServerSync
{
    public partial class ConfigSync
    {
        bool _watching;

        /// Transport seam (client): calls send with an entry's value (GetServerValues format) when this admin player changes a synced entry.
        public void WatchLocalChanges(Action<ConfigSync, byte[]> send)
        {
            if (_watching) return;
            _watching = true;
            foreach (BepInEx.Configuration.ConfigFile file in _entries.Select(e => e.BaseConfig.ConfigFile).Distinct())
                file.SettingChanged += (_, args) =>
                {
                    OwnConfigEntryBase own = _entries.FirstOrDefault(e => e.BaseConfig == args.ChangedSetting);
                    if (own == null || ProcessingServerUpdate || IsSourceOfTruth || !LockExempt) return;
                    var ms = new MemoryStream();
                    using (var w = new BinaryWriter(ms))
                    {
                        w.Write(FormatVersion);
                        w.Write(CurrentVersion ?? "");
                        w.Write(MinimumRequiredVersion ?? "");
                        w.Write(1);
                        w.Write(own.BaseConfig.Definition.Section);
                        w.Write(own.BaseConfig.Definition.Key);
                        w.Write(own.BaseConfig.GetSerializedValue());
                        w.Write(0);
                    }
                    send(this, ms.ToArray());
                };
        }
    }
}
