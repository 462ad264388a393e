// Stand-in for the game's ZRoutedRpc (named RPCs routed between peers) (Valheim is not available here).
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

public partial class ZRoutedRpc
{
    public const long Everybody = 0L;

    public static ZRoutedRpc instance;

    public long m_id;
    public bool m_server;
    public int m_rpcMsgID = 1;
    public Dictionary<int, RoutedMethod> m_functions = new Dictionary<int, RoutedMethod>();

    public partial class RoutedRPCData
    {
        public long m_msgID;
        public long m_senderPeerID;
        public long m_targetPeerID;
        public ZDOID m_targetZDO;
        public int m_methodHash;
        public ZPackage m_parameters = new ZPackage();

        public void Serialize(ZPackage pkg)
        {
            pkg.Write(m_msgID);
            pkg.Write(m_senderPeerID);
            pkg.Write(m_targetPeerID);
            pkg.Write(m_targetZDO);
            pkg.Write(m_methodHash);
            pkg.Write(m_parameters);
        }

        public void Deserialize(ZPackage pkg)
        {
            m_msgID = pkg.ReadLong();
            m_senderPeerID = pkg.ReadLong();
            m_targetPeerID = pkg.ReadLong();
            m_targetZDO = pkg.ReadZDOID();
            m_methodHash = pkg.ReadInt();
            m_parameters = pkg.ReadPackage();
        }
    }

    public ZRoutedRpc(bool server)
    {
        m_server = server;
        m_id = ZNet.GetUID();
        instance = this;
    }

    public void SetUID(long uid) { m_id = uid; }

    /// This peer's id on a server, otherwise the connected server's peer id (0 when not connected).
    public long GetServerPeerID()
    {
        if (m_server) return m_id;
        ZNetPeer server = ZNet.instance != null ? ZNet.instance.GetServerPeer() : null;
        return server != null ? server.m_uid : 0L;
    }

    public void Register(string name, Action<long> f) { Add(name, f); }
    public void Register<T>(string name, Action<long, T> f) { Add(name, f, typeof(T)); }
    public void Register<T, U>(string name, Action<long, T, U> f) { Add(name, f, typeof(T), typeof(U)); }
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) { Add(name, f, typeof(T), typeof(U), typeof(V)); }
    public void Register<T, U, V, B>(string name, RoutedMethod<T, U, V, B>.Method f) { Add(name, f, typeof(T), typeof(U), typeof(V), typeof(B)); }
    public void Register<T, U, V, B, K>(string name, RoutedMethod<T, U, V, B, K>.Method f) { Add(name, f, typeof(T), typeof(U), typeof(V), typeof(B), typeof(K)); }

    public void Unregister(string name) { m_functions.Remove(name.GetStableHashCode()); }

    private void Add(string name, Delegate f, params Type[] types)
    {
        // A later registration under the same name replaces the earlier one (new session).
        m_functions[name.GetStableHashCode()] = new RoutedMethod(name, f, types);
    }

    /// To the server.
    public void InvokeRoutedRPC(string methodName, params object[] parameters)
    {
        InvokeRoutedRPC(GetServerPeerID(), methodName, parameters);
    }

    /// To one peer, or to every peer with target Everybody (0).
    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        InvokeRoutedRPC(targetPeerID, ZDOID.None, methodName, parameters);
    }

    public void InvokeRoutedRPC(long targetPeerID, ZDOID targetZDO, string methodName, params object[] parameters)
    {
        RoutedRPCData data = new RoutedRPCData
        {
            m_msgID = m_id + m_rpcMsgID++,
            m_senderPeerID = m_id,
            m_targetPeerID = targetPeerID,
            m_targetZDO = targetZDO,
            m_methodHash = methodName.GetStableHashCode()
        };
        RoutedMethod.Serialize(data.m_parameters, parameters);
        data.m_parameters.SetPos(0);
        if (targetPeerID != m_id) RouteRPC(data);
        if (targetPeerID == m_id || targetPeerID == Everybody) HandleRoutedRPC(data);
    }

    /// Sends the call to the peers it is for (every connected peer but the sender for Everybody).
    public void RouteRPC(RoutedRPCData rpcData)
    {
        if (ZNet.instance == null) return;
        ZPackage pkg = null;
        foreach (ZNetPeer peer in ZNet.instance.GetPeers())
        {
            if (peer.m_socket == null || peer.m_uid == rpcData.m_senderPeerID) continue;
            if (rpcData.m_targetPeerID != Everybody && rpcData.m_targetPeerID != peer.m_uid && !peer.m_server) continue;
            if (pkg == null) { pkg = new ZPackage(); rpcData.Serialize(pkg); }
            peer.m_socket.Send(new ZPackage(pkg.GetArray()));
        }
    }

    /// Entry point for a serialised call arriving from another peer (see ISocket).
    public void ReceiveRoutedRPC(ZPackage pkg)
    {
        RoutedRPCData data = new RoutedRPCData();
        data.Deserialize(pkg);
        if (m_server && data.m_targetPeerID != m_id) RouteRPC(data);
        if (data.m_targetPeerID == m_id || data.m_targetPeerID == Everybody) HandleRoutedRPC(data);
    }

    /// Runs the handler registered under data.m_methodHash with the sender's peer id.
    public void HandleRoutedRPC(RoutedRPCData data)
    {
        if (!data.m_targetZDO.IsNone()) return; // object-targeted RPCs need ZNetView, which is not modelled
        if (!m_functions.TryGetValue(data.m_methodHash, out RoutedMethod method)) return;
        data.m_parameters.SetPos(0);
        method.Invoke(data.m_senderPeerID, data.m_parameters);
    }
}

/// A registered handler: the delegate and its parameter types after the sender id.
public partial class RoutedMethod
{
    public string m_name;
    public Delegate m_action;
    public Type[] m_types;

    public RoutedMethod(string name, Delegate action, Type[] types) { m_name = name; m_action = action; m_types = types; }

    public void Invoke(long sender, ZPackage pkg)
    {
        object[] args = new object[m_types.Length + 1];
        args[0] = sender;
        for (int i = 0; i < m_types.Length; i++) args[i + 1] = Read(pkg, m_types[i]);
        try { m_action.DynamicInvoke(args); }
        catch (TargetInvocationException e)
        {
            ZLog.LogError("RPC " + m_name + " threw: " + e.InnerException);
        }
    }

    public static void Serialize(ZPackage pkg, object[] parameters)
    {
        if (parameters == null) return;
        foreach (object p in parameters)
        {
            switch (p)
            {
                case int v: pkg.Write(v); break;
                case uint v: pkg.Write(v); break;
                case long v: pkg.Write(v); break;
                case ulong v: pkg.Write(v); break;
                case float v: pkg.Write(v); break;
                case double v: pkg.Write(v); break;
                case bool v: pkg.Write(v); break;
                case byte v: pkg.Write(v); break;
                case string v: pkg.Write(v); break;
                case byte[] v: pkg.Write(v); break;
                case ZPackage v: pkg.Write(v); break;
                case Vector3 v: pkg.Write(v); break;
                case Quaternion v: pkg.Write(v); break;
                case ZDOID v: pkg.Write(v); break;
                case UserInfo v: v.Serialize(pkg); break;
                case Enum v: pkg.Write(Convert.ToInt32(v)); break;
                default: throw new ArgumentException("ZRoutedRpc: cannot send a parameter of type " + (p == null ? "null" : p.GetType().FullName));
            }
        }
    }

    public static object Read(ZPackage pkg, Type t)
    {
        if (t == typeof(int)) return pkg.ReadInt();
        if (t == typeof(uint)) return pkg.ReadUInt();
        if (t == typeof(long)) return pkg.ReadLong();
        if (t == typeof(ulong)) return pkg.ReadULong();
        if (t == typeof(float)) return pkg.ReadSingle();
        if (t == typeof(double)) return pkg.ReadDouble();
        if (t == typeof(bool)) return pkg.ReadBool();
        if (t == typeof(byte)) return pkg.ReadByte();
        if (t == typeof(string)) return pkg.ReadString();
        if (t == typeof(byte[])) return pkg.ReadByteArray();
        if (t == typeof(ZPackage)) return pkg.ReadPackage();
        if (t == typeof(Vector3)) return pkg.ReadVector3();
        if (t == typeof(Quaternion)) return pkg.ReadQuaternion();
        if (t == typeof(ZDOID)) return pkg.ReadZDOID();
        if (t == typeof(UserInfo)) return UserInfo.Deserialize(pkg);
        if (t.IsEnum) return Enum.ToObject(t, pkg.ReadInt());
        throw new ArgumentException("ZRoutedRpc: cannot receive a parameter of type " + t.FullName);
    }
}

public partial class RoutedMethod<T, U, V, B>
{
    public delegate void Method(long sender, T p0, U p1, V p2, B p3);
}

public partial class RoutedMethod<T, U, V, B, K>
{
    public delegate void Method(long sender, T p0, U p1, V p2, B p3, K p4);
}
