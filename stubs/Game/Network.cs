// Stand-in for the game's networking classes that the plug-in calls: ZNet, its peers, routed RPCs, packages,
// ZDOs and the scene's network views. One process plays one peer: the server (with or without a local player)
// or a client. ZRoutedRpc records every message sent and handles here those addressed to this peer or to
// everybody; the host hands in a message from another peer with HandleRoutedRPC.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;
using Object = UnityEngine.Object;

public sealed class ZPackage
{
    private readonly MemoryStream m_stream;
    private readonly BinaryWriter m_writer;
    private readonly BinaryReader m_reader;

    public ZPackage() : this(new byte[0]) { }

    public ZPackage(byte[] data)
    {
        m_stream = new MemoryStream();
        m_stream.Write(data, 0, data.Length);
        m_stream.Position = 0;
        m_writer = new BinaryWriter(m_stream);
        m_reader = new BinaryReader(m_stream);
    }

    public void Write(int value) => m_writer.Write(value);
    public void Write(long value) => m_writer.Write(value);
    public void Write(float value) => m_writer.Write(value);
    public void Write(bool value) => m_writer.Write(value);
    public void Write(string value) => m_writer.Write(value ?? string.Empty);
    public void Write(ZDOID id) { m_writer.Write(id.UserID); m_writer.Write(id.ID); }
    public void Write(Vector3 v) { m_writer.Write(v.x); m_writer.Write(v.y); m_writer.Write(v.z); }
    public int ReadInt() => m_reader.ReadInt32();
    public long ReadLong() => m_reader.ReadInt64();
    public float ReadSingle() => m_reader.ReadSingle();
    public bool ReadBool() => m_reader.ReadBoolean();
    public string ReadString() => m_reader.ReadString();
    public ZDOID ReadZDOID() => new ZDOID(m_reader.ReadInt64(), m_reader.ReadUInt32());
    public Vector3 ReadVector3() => new Vector3(m_reader.ReadSingle(), m_reader.ReadSingle(), m_reader.ReadSingle());
    public void SetPos(int position) => m_stream.Position = position;
    public int Size() => (int)m_stream.Length;
    public byte[] GetArray() => m_stream.ToArray();
}

public readonly struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = default;

    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }

    public long UserID { get; }
    public uint ID { get; }
    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;
    public override bool Equals(object obj) => obj is ZDOID other && Equals(other);
    public override int GetHashCode() => UserID.GetHashCode() ^ (int)ID;
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public override string ToString() => UserID + ":" + ID;
}

public static class ZDOVars
{
    public static readonly string s_playerID = "playerID";
    public static readonly string s_playerName = "playerName";
}

public sealed class ZDO
{
    private readonly Dictionary<string, object> m_values = new Dictionary<string, object>();
    private long m_owner;
    private int m_prefab;
    private Vector3 m_position;

    internal ZDO(ZDOID id, int prefab, Vector3 position, long owner) { m_uid = id; m_prefab = prefab; m_position = position; m_owner = owner; }

    public readonly ZDOID m_uid;
    public long GetOwner() => m_owner;
    public void SetOwner(long owner) => m_owner = owner;
    public int GetPrefab() => m_prefab;
    public Vector3 GetPosition() => m_position;
    public void SetPosition(Vector3 position) => m_position = position;
    public void Set(string key, object value) => m_values[key] = value;
    public long GetLong(string key, long defaultValue) => m_values.TryGetValue(key, out object v) && v is long l ? l : defaultValue;
    public int GetInt(string key, int defaultValue) => m_values.TryGetValue(key, out object v) && v is int i ? i : defaultValue;
    public string GetString(string key, string defaultValue) => m_values.TryGetValue(key, out object v) && v is string s ? s : defaultValue;
}

public sealed class ZDOMan
{
    public static ZDOMan instance;
    private readonly Dictionary<ZDOID, ZDO> m_objects = new Dictionary<ZDOID, ZDO>();
    private uint m_nextId;

    public ZDO GetZDO(ZDOID id) => id != ZDOID.None && m_objects.TryGetValue(id, out ZDO zdo) ? zdo : null;

    /// <summary>A new object owned by this peer, as a view that spawns one creates it.</summary>
    public ZDO CreateNewZDO(Vector3 position, int prefabHash) => CreateNewZDO(new ZDOID(ZNet.GetUID(), ++m_nextId), position, prefabHash);

    /// <summary>An object with a known id, as one replicated from another peer arrives.</summary>
    public ZDO CreateNewZDO(ZDOID uid, Vector3 position, int prefabHash)
    {
        ZDO zdo = new ZDO(uid, prefabHash, position, ZNet.GetUID());
        m_objects.Add(zdo.m_uid, zdo);
        return zdo;
    }

    public void DestroyZDO(ZDO zdo) { if (zdo != null) m_objects.Remove(zdo.m_uid); }
}

public sealed class ZRpc { }

public sealed class ZNetPeer
{
    public ZNetPeer(long uid, string playerName, bool server = false) { m_uid = uid; m_playerName = playerName; m_server = server; }

    public long m_uid;
    public string m_playerName;
    public ZDOID m_characterID;
    public bool m_server;
    public readonly ZRpc m_rpc = new ZRpc();
}

public sealed class ZRoutedRpc
{
    public const long Everybody = 0L;
    public static ZRoutedRpc instance;

    public sealed class Message
    {
        public long Target;
        public string Method;
        public byte[] Data;
    }

    private readonly Dictionary<string, Action<long, ZPackage>> m_functions = new Dictionary<string, Action<long, ZPackage>>(StringComparer.Ordinal);
    public Action<long> m_onNewPeer;
    public readonly List<Message> m_sent = new List<Message>();

    public void Register<T>(string name, Action<long, T> function) where T : class =>
        m_functions[name] = (sender, package) => function(sender, package as T);

    public IEnumerable<string> RegisteredNames => m_functions.Keys;

    /// <summary>Without a target a message goes to the server.</summary>
    public void InvokeRoutedRPC(string methodName, params object[] parameters) =>
        InvokeRoutedRPC(ZNet.instance != null && !ZNet.instance.IsServer() ? ZNet.instance.GetServerPeer()?.m_uid ?? 0L : ZNet.GetUID(), methodName, parameters);

    /// <summary>
    /// Only a single ZPackage argument works here: parameters[0] is cast and the rest are ignored,
    /// while the game's ZRoutedRpc serializes a list of parameters of several types.
    /// </summary>
    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        byte[] data = ((ZPackage)parameters[0]).GetArray();
        m_sent.Add(new Message { Target = targetPeerID, Method = methodName, Data = data });
        if (targetPeerID == ZNet.GetUID() || targetPeerID == Everybody) HandleRoutedRPC(ZNet.GetUID(), methodName, data);
    }

    /// <summary>Runs the handler for a message that arrived from the given peer.</summary>
    public void HandleRoutedRPC(long sender, string methodName, byte[] data)
    {
        if (m_functions.TryGetValue(methodName, out Action<long, ZPackage> function)) function(sender, new ZPackage(data));
    }

    internal void AddPeer(ZNetPeer peer) => m_onNewPeer?.Invoke(peer.m_uid);
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    private static bool s_isServer = true;
    private static long s_worldUid;
    private static long s_uid;
    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    public bool m_localPlayerIsAdmin;

    /// <summary>What the main menu decides before the world scene loads: server or client, and the world.</summary>
    public static void SetServer(bool server, long worldUid)
    {
        s_isServer = server;
        s_worldUid = worldUid;
    }

    public static long GetUID() => s_uid;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        s_uid = Math.Abs(Guid.NewGuid().GetHashCode()) + 1L;
        ZDOMan.instance = new ZDOMan();
        ZRoutedRpc.instance = new ZRoutedRpc();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        // The network is up: a server's world is open, a client's connection is made.
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDestroy()
    {
        if (instance == this) instance = null;
        ZRoutedRpc.instance = null;
        ZDOMan.instance = null;
    }

    public bool IsServer() => s_isServer;
    public long GetWorldUID() => s_isServer ? s_worldUid : 0L;
    public bool LocalPlayerIsAdminOrHost() => s_isServer || m_localPlayerIsAdmin;
    public List<ZNetPeer> GetConnectedPeers() => new List<ZNetPeer>(m_peers);
    public ZNetPeer GetPeer(long uid) => m_peers.Find(p => p.m_uid == uid);
    public ZNetPeer GetServerPeer() => s_isServer ? null : m_peers.Find(p => p.m_server);

    /// <summary>A peer finished its handshake and joins the routed network.</summary>
    public void OnNewConnection(ZNetPeer peer)
    {
        m_peers.Add(peer);
        ZRoutedRpc.instance?.AddPeer(peer);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_CharacterID(ZRpc rpc, ZDOID characterID)
    {
        ZNetPeer peer = m_peers.Find(p => p.m_rpc == rpc);
        if (peer != null) peer.m_characterID = characterID;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Disconnect(ZNetPeer peer) => m_peers.Remove(peer);
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    private readonly Dictionary<ZDOID, ZNetView> m_instances = new Dictionary<ZDOID, ZNetView>();

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    public GameObject GetPrefab(int hash) => m_prefabs.Find(p => p.name.GetStableHashCode() == hash);
    public GameObject GetPrefab(string name) => m_prefabs.Find(p => p.name == name);
    public GameObject FindInstance(ZDOID id) => m_instances.TryGetValue(id, out ZNetView view) && view ? view.gameObject : null;
    internal void AddInstance(ZDO zdo, ZNetView view) => m_instances[zdo.m_uid] = view;
    internal void RemoveInstance(ZDO zdo) => m_instances.Remove(zdo.m_uid);
}

public class ZNetView : MonoBehaviour
{
    private ZDO m_zdo;

    private void Awake()
    {
        if (ZDOMan.instance == null) return;
        m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, Utils.GetPrefabName(gameObject).GetStableHashCode());
        ZNetScene.instance?.AddInstance(m_zdo, this);
    }

    /// <summary>The owner keeps its object's position in the ZDO, as the transform sync does.</summary>
    private void Update()
    {
        if (IsOwner()) m_zdo.SetPosition(transform.position);
    }

    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null && ZDOMan.instance?.GetZDO(m_zdo.m_uid) == m_zdo;
    public bool IsOwner() => IsValid() && m_zdo.GetOwner() == ZNet.GetUID();

    public void Destroy()
    {
        ZDOMan.instance?.DestroyZDO(m_zdo);
        if (m_zdo != null) ZNetScene.instance?.RemoveInstance(m_zdo);
        Object.Destroy(gameObject);
    }
}
