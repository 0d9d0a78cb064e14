// Stand-in for the game's networking (ZPackage, ZRpc, ZNetPeer, ZNet, ZRoutedRpc, UserInfo): only the
// members the plugin calls, plus the hooks a host needs to link two sides in one process.
// A connection is a pair of linked ZRpc ends: Invoke serializes its arguments into a ZPackage and queues
// it on the other end; Deliver() on that end reads them back by the handler's parameter types.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Text;
using Splatform;
using UnityEngine;

/// <summary>A value that writes and reads itself in a ZPackage (UserInfo, HitData).</summary>
public interface ISerializableParameter
{
    void Serialize(ref ZPackage pkg);
    void Deserialize(ref ZPackage pkg);
}

/// <summary>Binary package: values are written and read back in order.</summary>
public class ZPackage
{
    private MemoryStream m_stream = new MemoryStream();
    private BinaryWriter m_writer;
    private BinaryReader m_reader;

    public ZPackage()
    {
        m_writer = new BinaryWriter(m_stream, Encoding.UTF8);
        m_reader = new BinaryReader(m_stream, Encoding.UTF8);
    }

    public ZPackage(byte[] data) : this()
    {
        Load(data);
    }

    public void Load(byte[] data)
    {
        Clear();
        m_stream.Write(data, 0, data.Length);
        m_stream.Position = 0L;
    }

    public void Clear()
    {
        m_writer.Flush();
        m_stream.SetLength(0L);
        m_stream.Position = 0L;
    }

    public void Write(ZPackage pkg) { Write(pkg.GetArray()); }
    public void Write(byte[] array) { m_writer.Write(array.Length); m_writer.Write(array); }
    public void Write(byte data) { m_writer.Write(data); }
    public void Write(sbyte data) { m_writer.Write(data); }
    public void Write(char data) { m_writer.Write(data); }
    public void Write(short data) { m_writer.Write(data); }
    public void Write(ushort data) { m_writer.Write(data); }
    public void Write(int data) { m_writer.Write(data); }
    public void Write(uint data) { m_writer.Write(data); }
    public void Write(long data) { m_writer.Write(data); }
    public void Write(ulong data) { m_writer.Write(data); }
    public void Write(float data) { m_writer.Write(data); }
    public void Write(double data) { m_writer.Write(data); }
    public void Write(bool data) { m_writer.Write(data); }
    public void Write(string data) { m_writer.Write(data ?? ""); }
    public void Write(ZDOID id) { m_writer.Write(id.UserID); m_writer.Write(id.ID); }
    public void Write(Vector3 v3) { m_writer.Write(v3.x); m_writer.Write(v3.y); m_writer.Write(v3.z); }
    public void Write(Vector2i v2) { m_writer.Write(v2.x); m_writer.Write(v2.y); }
    public void Write(Quaternion q) { m_writer.Write(q.x); m_writer.Write(q.y); m_writer.Write(q.z); m_writer.Write(q.w); }

    public ZPackage ReadPackage() { return new ZPackage(ReadByteArray()); }
    public byte[] ReadByteArray() { int n = m_reader.ReadInt32(); return m_reader.ReadBytes(n); }
    public byte ReadByte() { return m_reader.ReadByte(); }
    public sbyte ReadSByte() { return m_reader.ReadSByte(); }
    public char ReadChar() { return m_reader.ReadChar(); }
    public short ReadShort() { return m_reader.ReadInt16(); }
    public ushort ReadUShort() { return m_reader.ReadUInt16(); }
    public int ReadInt() { return m_reader.ReadInt32(); }
    public uint ReadUInt() { return m_reader.ReadUInt32(); }
    public long ReadLong() { return m_reader.ReadInt64(); }
    public ulong ReadULong() { return m_reader.ReadUInt64(); }
    public float ReadSingle() { return m_reader.ReadSingle(); }
    public double ReadDouble() { return m_reader.ReadDouble(); }
    public bool ReadBool() { return m_reader.ReadBoolean(); }
    public string ReadString() { return m_reader.ReadString(); }
    public ZDOID ReadZDOID() { long user = m_reader.ReadInt64(); uint id = m_reader.ReadUInt32(); return new ZDOID(user, id); }
    public Vector3 ReadVector3() { float x = ReadSingle(), y = ReadSingle(), z = ReadSingle(); return new Vector3(x, y, z); }
    public Vector2i ReadVector2i() { int x = ReadInt(), y = ReadInt(); return new Vector2i(x, y); }
    public Quaternion ReadQuaternion() { float x = ReadSingle(), y = ReadSingle(), z = ReadSingle(), w = ReadSingle(); return new Quaternion(x, y, z, w); }

    public int Size() { m_writer.Flush(); return (int)m_stream.Length; }
    public int GetPos() { return (int)m_stream.Position; }
    public void SetPos(int pos) { m_writer.Flush(); m_stream.Position = pos; }

    public byte[] GetArray()
    {
        m_writer.Flush();
        return m_stream.ToArray();
    }

    /// <summary>Writes one RPC argument by its runtime type, like the game's ZRpc.Serialize.</summary>
    internal void WriteValue(object value)
    {
        switch (value)
        {
            case int v: Write(v); break;
            case uint v: Write(v); break;
            case long v: Write(v); break;
            case ulong v: Write(v); break;
            case float v: Write(v); break;
            case double v: Write(v); break;
            case bool v: Write(v); break;
            case byte v: Write(v); break;
            case short v: Write(v); break;
            case ushort v: Write(v); break;
            case string v: Write(v); break;
            case byte[] v: Write(v); break;
            case ZPackage v: Write(v); break;
            case ZDOID v: Write(v); break;
            case Vector3 v: Write(v); break;
            case Vector2i v: Write(v); break;
            case Quaternion v: Write(v); break;
            case List<string> v: Write(v.Count); foreach (string s in v) Write(s); break;
            case string[] v: Write(v.Length); foreach (string s in v) Write(s); break;
            case ISerializableParameter v: { ZPackage self = this; v.Serialize(ref self); break; }
            case null: throw new ArgumentNullException(nameof(value), "ZRpc: a null argument cannot be sent");
            default: throw new ArgumentException("ZRpc: cannot send a " + value.GetType().Name);
        }
    }

    /// <summary>Reads one RPC argument of the handler's parameter type.</summary>
    internal object ReadValue(Type t)
    {
        if (t == typeof(int)) return ReadInt();
        if (t == typeof(uint)) return ReadUInt();
        if (t == typeof(long)) return ReadLong();
        if (t == typeof(ulong)) return ReadULong();
        if (t == typeof(float)) return ReadSingle();
        if (t == typeof(double)) return ReadDouble();
        if (t == typeof(bool)) return ReadBool();
        if (t == typeof(byte)) return ReadByte();
        if (t == typeof(short)) return ReadShort();
        if (t == typeof(ushort)) return ReadUShort();
        if (t == typeof(string)) return ReadString();
        if (t == typeof(byte[])) return ReadByteArray();
        if (t == typeof(ZPackage)) return ReadPackage();
        if (t == typeof(ZDOID)) return ReadZDOID();
        if (t == typeof(Vector3)) return ReadVector3();
        if (t == typeof(Vector2i)) return ReadVector2i();
        if (t == typeof(Quaternion)) return ReadQuaternion();
        if (t == typeof(List<string>) || t == typeof(string[]))
        {
            int n = ReadInt();
            var list = new List<string>(n);
            for (int i = 0; i < n; i++) list.Add(ReadString());
            return t == typeof(string[]) ? list.ToArray() : list;
        }
        if (typeof(ISerializableParameter).IsAssignableFrom(t))
        {
            var v = (ISerializableParameter)Activator.CreateInstance(t);
            ZPackage self = this;
            v.Deserialize(ref self);
            return v;
        }
        throw new ArgumentException("ZRpc: cannot read a " + t.Name);
    }
}

/// <summary>One end of a connection as the game sees it.</summary>
public interface ISocket
{
    bool IsConnected();
    string GetHostName();
    void Close();
}

/// <summary>Stand-in socket: carries the platform id the server reads with GetHostName().</summary>
public class ZLinkSocket : ISocket
{
    private readonly string m_hostName;
    private bool m_open = true;

    public ZLinkSocket(string hostName) { m_hostName = hostName ?? ""; }
    public bool IsConnected() { return m_open; }
    public string GetHostName() { return m_hostName; }
    public void Close() { m_open = false; }
}

/// <summary>
/// One end of an RPC link. Host: <c>ZRpc.Link(a, b)</c> pairs two ends; <c>Deliver()</c> on an end runs
/// the handlers for the messages waiting there (what ZNet.Update does with its sockets).
/// </summary>
public class ZRpc
{
    private readonly ISocket m_socket;
    private readonly Dictionary<int, Delegate> m_functions = new Dictionary<int, Delegate>();
    private readonly Queue<ZPackage> m_inbox = new Queue<ZPackage>();
    private ZRpc m_other;

    public ZRpc(ISocket socket) { m_socket = socket; }

    public ISocket GetSocket() { return m_socket; }

    /// <summary>The linked other end, or null.</summary>
    public ZRpc GetOther() { return m_other; }

    /// <summary>Messages waiting on this end.</summary>
    public int Pending { get { return m_inbox.Count; } }

    public static void Link(ZRpc a, ZRpc b)
    {
        a.m_other = b;
        b.m_other = a;
    }

    public bool IsConnected()
    {
        return m_other != null && (m_socket == null || m_socket.IsConnected());
    }

    public void Unregister(string name) { m_functions.Remove(name.GetStableHashCode()); }

    public void Register(string name, Action<ZRpc> f) { Add(name, f); }
    public void Register<T>(string name, Action<ZRpc, T> f) { Add(name, f); }
    public void Register<T, U>(string name, Action<ZRpc, T, U> f) { Add(name, f); }
    public void Register<T, U, V>(string name, Action<ZRpc, T, U, V> f) { Add(name, f); }
    public void Register<T, U, V, B>(string name, Action<ZRpc, T, U, V, B> f) { Add(name, f); }
    public void Register<T, U, V, B, K>(string name, Action<ZRpc, T, U, V, B, K> f) { Add(name, f); }
    public void Register<T, U, V, B, K, M>(string name, Action<ZRpc, T, U, V, B, K, M> f) { Add(name, f); }

    private void Add(string name, Delegate f) { m_functions[name.GetStableHashCode()] = f; }

    /// <summary>Serializes the arguments and queues them on the linked end; dropped when not linked.</summary>
    public void Invoke(string method, params object[] parameters)
    {
        if (!IsConnected()) return;
        var pkg = new ZPackage();
        pkg.Write(method.GetStableHashCode());
        foreach (object p in parameters ?? new object[0]) pkg.WriteValue(p);
        m_other.m_inbox.Enqueue(new ZPackage(pkg.GetArray()));
    }

    /// <summary>Runs the handlers of the messages waiting on this end; returns how many were taken.</summary>
    public int Deliver()
    {
        int n = 0;
        int count = m_inbox.Count;
        while (count-- > 0 && m_inbox.Count > 0)
        {
            ZPackage pkg = m_inbox.Dequeue();
            n++;
            int hash = pkg.ReadInt();
            if (!m_functions.TryGetValue(hash, out Delegate f)) continue;
            ParameterInfo[] ps = f.GetType().GetMethod("Invoke").GetParameters();
            var args = new object[ps.Length];
            args[0] = this;
            for (int i = 1; i < ps.Length; i++) args[i] = pkg.ReadValue(ps[i].ParameterType);
            Call(f, args);
        }
        return n;
    }

    internal static void Call(Delegate f, object[] args)
    {
        try { f.DynamicInvoke(args); }
        catch (TargetInvocationException e) when (e.InnerException != null)
        {
            ExceptionDispatchInfo.Capture(e.InnerException).Throw();
        }
    }
}

/// <summary>A connected peer as one side sees it; its m_rpc is this side's end of the link.</summary>
public class ZNetPeer
{
    public ZRpc m_rpc;
    public ISocket m_socket;
    public long m_uid;
    public bool m_server;
    public Vector3 m_refPos = Vector3.zero;
    public bool m_publicRefPos;
    public ZDOID m_characterID = ZDOID.None;
    public string m_playerName = "";

    public ZNetPeer(ISocket socket, bool server)
    {
        m_socket = socket;
        m_rpc = new ZRpc(socket);
        m_server = server;
    }

    public bool IsReady() { return m_uid != 0L; }
}

/// <summary>The world's name and seed.</summary>
public class World
{
    public string m_name = "";
    public string m_seedName = "";
    public World() { }
    public World(string name) { m_name = name; }
}

/// <summary>
/// One side's network state. Host: set <c>ZNet.instance</c> per side, the flags <c>m_isServer</c> and
/// <c>m_isDedicated</c>, <c>m_sessionID</c> (this side's uid, also ZDOMan.GetSessionID()), <c>m_world</c>;
/// connect with <c>OnNewConnection(peer)</c>; call <c>Update()</c> (or <c>Deliver()</c>) per frame.
/// </summary>
public class ZNet : MonoBehaviour
{
    public struct PlayerInfo
    {
        public string m_name;
        public string m_host;
        public ZDOID m_characterID;
        public UserInfo m_userInfo;
        public bool m_publicPosition;
        public Vector3 m_position;
    }

    public static ZNet instance;

    public bool m_isServer = true;
    public bool m_isDedicated;
    public long m_sessionID;
    public World m_world = new World();
    public double m_netTime;
    public ZRoutedRpc m_routedRpc;
    public readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    /// <summary>The player list; the server rebuilds it from its peers, a client's is filled by the host.</summary>
    public List<PlayerInfo> m_players = new List<PlayerInfo>();

    public bool IsServer() { return m_isServer; }
    public bool IsDedicated() { return m_isDedicated; }
    public long GetUID() { return m_sessionID; }
    public string GetWorldName() { return m_world != null ? m_world.m_name : ""; }

    public DateTime GetTime() { return new DateTime((long)(m_netTime * 10000000.0)); }
    public double GetTimeSeconds() { return m_netTime; }
    public void SetNetTime(double time) { m_netTime = time; }

    public List<ZNetPeer> GetPeers() { return m_peers; }

    public List<ZNetPeer> GetConnectedPeers()
    {
        return m_peers.FindAll(p => p != null && p.m_rpc != null && p.m_rpc.IsConnected());
    }

    public ZNetPeer GetPeer(long uid)
    {
        foreach (ZNetPeer p in m_peers) if (p != null && p.m_uid == uid) return p;
        return null;
    }

    public ZNetPeer GetPeer(ZRpc rpc)
    {
        foreach (ZNetPeer p in m_peers) if (p != null && p.m_rpc == rpc) return p;
        return null;
    }

    public ZNetPeer GetServerPeer()
    {
        if (IsServer()) return null;
        foreach (ZNetPeer p in m_peers) if (p != null && p.m_server) return p;
        return null;
    }

    public ZRpc GetServerRPC() { return GetServerPeer()?.m_rpc; }

    public List<PlayerInfo> GetPlayerList()
    {
        if (IsServer())
        {
            m_players = new List<PlayerInfo>();
            foreach (ZNetPeer p in m_peers)
            {
                if (p == null || !p.IsReady() || string.IsNullOrEmpty(p.m_playerName)) continue;
                m_players.Add(new PlayerInfo
                {
                    m_name = p.m_playerName,
                    m_host = p.m_socket != null ? p.m_socket.GetHostName() : "",
                    m_characterID = p.m_characterID,
                    m_userInfo = new UserInfo { Name = p.m_playerName, UserId = new PlatformUserID(p.m_socket != null ? p.m_socket.GetHostName() : "") },
                    m_publicPosition = p.m_publicRefPos,
                    m_position = p.m_refPos,
                });
            }
        }
        return m_players;
    }

    public static bool TryGetPlayerByPlatformUserID(PlatformUserID platformUserID, out PlayerInfo playerInfo)
    {
        if (instance != null)
        {
            foreach (PlayerInfo info in instance.GetPlayerList())
            {
                if (info.m_userInfo != null && info.m_userInfo.UserId.Equals(platformUserID))
                {
                    playerInfo = info;
                    return true;
                }
            }
        }
        playerInfo = default(PlayerInfo);
        return false;
    }

    /// <summary>A new connection: the peer joins this side's list. Patched by the plugin, which registers its handlers.</summary>
    public void OnNewConnection(ZNetPeer peer)
    {
        if (!m_peers.Contains(peer)) m_peers.Add(peer);
    }

    public void Disconnect(ZNetPeer peer)
    {
        m_peers.Remove(peer);
        peer.m_socket?.Close();
    }

    /// <summary>Runs the handlers of the messages waiting for this side: every peer's ZRpc end and the routed RPCs.</summary>
    public int Deliver()
    {
        int n = 0;
        foreach (ZNetPeer p in m_peers.ToArray()) if (p?.m_rpc != null) n += p.m_rpc.Deliver();
        if (m_routedRpc != null) n += m_routedRpc.Deliver();
        return n;
    }

    /// <summary>One frame of this side: advances the net time by Time.deltaTime and delivers the waiting messages.</summary>
    public void Update()
    {
        m_netTime += Time.deltaTime;
        Deliver();
    }
}

/// <summary>Who sent a chat line.</summary>
public class UserInfo : ISerializableParameter
{
    public string Name = "";
    public PlatformUserID UserId;

    public string GetDisplayName() { return Name; }

    public void Serialize(ref ZPackage pkg)
    {
        pkg.Write(Name ?? "");
        pkg.Write(UserId.ToString());
    }

    public void Deserialize(ref ZPackage pkg)
    {
        Name = pkg.ReadString();
        UserId = new PlatformUserID(pkg.ReadString());
    }
}

/// <summary>
/// Routed RPCs between sides. Each side has one (host: <c>new ZRoutedRpc(isServer) { m_id = uid }</c>, set
/// <c>ZRoutedRpc.instance</c> per side); every instance created joins the in-process network until
/// <c>Close()</c>. InvokeRoutedRPC queues on the target (0 = everybody); <c>Deliver()</c> runs the handlers.
/// </summary>
public class ZRoutedRpc
{
    public const long Everybody = 0L;

    public static ZRoutedRpc instance;

    private static readonly List<ZRoutedRpc> s_network = new List<ZRoutedRpc>();

    public long m_id;
    public readonly bool m_server;
    private readonly Dictionary<int, Delegate> m_functions = new Dictionary<int, Delegate>();
    private readonly Queue<KeyValuePair<long, ZPackage>> m_inbox = new Queue<KeyValuePair<long, ZPackage>>();

    public ZRoutedRpc(bool server)
    {
        m_server = server;
        s_network.Add(this);
    }

    /// <summary>Leaves the in-process network.</summary>
    public void Close() { s_network.Remove(this); }

    public void SetUID(long uid) { m_id = uid; }

    public int Pending { get { return m_inbox.Count; } }

    public void Register(string name, Action<long> f) { Add(name, f); }
    public void Register<T>(string name, Action<long, T> f) { Add(name, f); }
    public void Register<T, U>(string name, Action<long, T, U> f) { Add(name, f); }
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) { Add(name, f); }
    public void Register<T, U, V, B>(string name, Action<long, T, U, V, B> f) { Add(name, f); }
    public void Register<T, U, V, B, K>(string name, Action<long, T, U, V, B, K> f) { Add(name, f); }

    private void Add(string name, Delegate f) { m_functions[name.GetStableHashCode()] = f; }

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        var pkg = new ZPackage();
        pkg.Write(methodName.GetStableHashCode());
        foreach (object p in parameters ?? new object[0]) pkg.WriteValue(p);
        byte[] data = pkg.GetArray();
        foreach (ZRoutedRpc to in s_network.ToArray())
        {
            if (targetPeerID == Everybody || to.m_id == targetPeerID)
                to.m_inbox.Enqueue(new KeyValuePair<long, ZPackage>(m_id, new ZPackage(data)));
        }
    }

    /// <summary>Runs the handlers of the routed messages waiting here; returns how many were taken.</summary>
    public int Deliver()
    {
        int n = 0;
        int count = m_inbox.Count;
        while (count-- > 0 && m_inbox.Count > 0)
        {
            KeyValuePair<long, ZPackage> msg = m_inbox.Dequeue();
            n++;
            ZPackage pkg = msg.Value;
            int hash = pkg.ReadInt();
            if (!m_functions.TryGetValue(hash, out Delegate f)) continue;
            ParameterInfo[] ps = f.GetType().GetMethod("Invoke").GetParameters();
            var args = new object[ps.Length];
            args[0] = msg.Key;
            for (int i = 1; i < ps.Length; i++) args[i] = pkg.ReadValue(ps[i].ParameterType);
            ZRpc.Call(f, args);
        }
        return n;
    }
}
