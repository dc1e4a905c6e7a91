// Stand-in for the game's assembly (assembly_valheim): network objects (ZDO, ZNet, ZNetView, ZNetScene) kept in one process.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;

public static class StringExtensionMethods
{
    // A stable 32-bit FNV-1a hash of the UTF-16 code units; the same on every run and platform.
    public static int GetStableHashCode(this string str)
    {
        if (str == null) return 0;
        unchecked
        {
            // The game's own GetStableHashCode uses a different algorithm, so every hash made here
            // differs from the game's. That covers the ZDOVars keys, ZDO prefab hashes and RPC
            // name hashes, and none of them can be compared with hashes taken from the real game.
            uint hash = 2166136261;
            foreach (char c in str)
            {
                hash ^= c;
                hash *= 16777619;
            }
            return (int)hash;
        }
    }
}

public struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = default(ZDOID);

    public ZDOID(long userID, uint id)
    {
        UserID = userID;
        ID = id;
    }

    public long UserID { get; }
    public uint ID { get; }

    public bool IsNone() => UserID == 0L && ID == 0u;
    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;
    public override bool Equals(object obj) => obj is ZDOID other && Equals(other);
    public override int GetHashCode() => UserID.GetHashCode() ^ ((int)ID * 397);
    public override string ToString() => UserID + ":" + ID;
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
}

public static class ZDOVars
{
    public static readonly int s_pregnant = "pregnant".GetStableHashCode();
    public static readonly int s_lovePoints = "lovePoints".GetStableHashCode();
    public static readonly int s_dead = "dead".GetStableHashCode();
    public static readonly int s_tamed = "tamed".GetStableHashCode();
    public static readonly int s_tamedName = "tamedName".GetStableHashCode();
    public static readonly int s_tameLastFeeding = "tameLastFeeding".GetStableHashCode();
    public static readonly int s_tameTimeLeft = "tameTimeLeft".GetStableHashCode();
    public static readonly int s_level = "level".GetStableHashCode();
    public static readonly int s_health = "health".GetStableHashCode();
    public static readonly int s_playerID = "playerID".GetStableHashCode();
    public static readonly int s_playerName = "playerName".GetStableHashCode();
    public static readonly int s_spawnTime = "spawnTime".GetStableHashCode();
    public static readonly int s_growStart = "growStart".GetStableHashCode();
    public static readonly int s_product = "product".GetStableHashCode();
    public static readonly int s_lastTime = "lastTime".GetStableHashCode();
    public static readonly int s_items = "items".GetStableHashCode();
    public static readonly int s_creator = "creator".GetStableHashCode();
    public static readonly int s_stack = "stack".GetStableHashCode();
    public static readonly int s_quality = "quality".GetStableHashCode();
    public static readonly int s_data = "data".GetStableHashCode();
    public static readonly int s_enabled = "enabled".GetStableHashCode();
    public static readonly int s_state = "state".GetStableHashCode();
    public static readonly int s_permitted = "permitted".GetStableHashCode();
}

/// <summary>A networked object's data: typed values by key hash, prefab, owner and placement.</summary>
public class ZDO
{
    public ZDOID m_uid;
    private int m_prefab;
    private long m_owner;
    private Vector3 m_position;
    private Quaternion m_rotation = Quaternion.identity;
    private bool m_valid = true;
    private readonly Dictionary<int, int> m_ints = new Dictionary<int, int>();
    private readonly Dictionary<int, long> m_longs = new Dictionary<int, long>();
    private readonly Dictionary<int, float> m_floats = new Dictionary<int, float>();
    private readonly Dictionary<int, string> m_strings = new Dictionary<int, string>();
    private readonly Dictionary<int, Vector3> m_vectors = new Dictionary<int, Vector3>();
    private readonly Dictionary<int, Quaternion> m_quaternions = new Dictionary<int, Quaternion>();

    public ZDO(ZDOID uid, Vector3 position)
    {
        m_uid = uid;
        m_position = position;
    }

    public bool IsValid() => m_valid;
    internal void Invalidate() => m_valid = false;

    public int GetPrefab() => m_prefab;
    public void SetPrefab(int prefab) => m_prefab = prefab;
    public long GetOwner() => m_owner;
    public void SetOwner(long uid) => m_owner = uid;
    public bool HasOwner() => m_owner != 0L;
    public bool IsOwner() => m_owner == ZDOMan.GetSessionID();
    public Vector3 GetPosition() => m_position;
    public void SetPosition(Vector3 position) => m_position = position;
    public Quaternion GetRotation() => m_rotation;
    public void SetRotation(Quaternion rotation) => m_rotation = rotation;

    public void Set(string name, int value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, long value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, float value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, bool value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, string value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, Vector3 value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, Quaternion value) => Set(name.GetStableHashCode(), value);
    public void Set(int hash, int value) => m_ints[hash] = value;
    public void Set(int hash, long value) => m_longs[hash] = value;
    public void Set(int hash, float value) => m_floats[hash] = value;
    public void Set(int hash, bool value) => m_ints[hash] = value ? 1 : 0;
    public void Set(int hash, string value) => m_strings[hash] = value ?? "";
    public void Set(int hash, Vector3 value) => m_vectors[hash] = value;
    public void Set(int hash, Quaternion value) => m_quaternions[hash] = value;

    public int GetInt(string name, int defaultValue = 0) => GetInt(name.GetStableHashCode(), defaultValue);
    public long GetLong(string name, long defaultValue = 0L) => GetLong(name.GetStableHashCode(), defaultValue);
    public float GetFloat(string name, float defaultValue = 0f) => GetFloat(name.GetStableHashCode(), defaultValue);
    public bool GetBool(string name, bool defaultValue = false) => GetBool(name.GetStableHashCode(), defaultValue);
    public string GetString(string name, string defaultValue = "") => GetString(name.GetStableHashCode(), defaultValue);
    public Vector3 GetVec3(string name, Vector3 defaultValue) => GetVec3(name.GetStableHashCode(), defaultValue);
    public Quaternion GetQuaternion(string name, Quaternion defaultValue) => GetQuaternion(name.GetStableHashCode(), defaultValue);
    public int GetInt(int hash, int defaultValue = 0) => m_ints.TryGetValue(hash, out int v) ? v : defaultValue;
    public long GetLong(int hash, long defaultValue = 0L) => m_longs.TryGetValue(hash, out long v) ? v : defaultValue;
    public float GetFloat(int hash, float defaultValue = 0f) => m_floats.TryGetValue(hash, out float v) ? v : defaultValue;
    public bool GetBool(int hash, bool defaultValue = false) => m_ints.TryGetValue(hash, out int v) ? v != 0 : defaultValue;
    public string GetString(int hash, string defaultValue = "") => m_strings.TryGetValue(hash, out string v) ? v : defaultValue;
    public Vector3 GetVec3(int hash, Vector3 defaultValue) => m_vectors.TryGetValue(hash, out Vector3 v) ? v : defaultValue;
    public Quaternion GetQuaternion(int hash, Quaternion defaultValue) => m_quaternions.TryGetValue(hash, out Quaternion v) ? v : defaultValue;
}

/// <summary>Creates, finds and destroys ZDOs; the session id is this peer's uid.</summary>
public class ZDOMan
{
    private static ZDOMan s_instance;
    private static long s_sessionID;
    private uint m_nextUid = 1;
    public readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();

    public ZDOMan(long sessionID)
    {
        s_sessionID = sessionID;
        s_instance = this;
    }

    public static ZDOMan instance => s_instance;
    public static long GetSessionID() => s_sessionID;

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        var zdo = new ZDO(new ZDOID(s_sessionID, m_nextUid++), position);
        zdo.SetPrefab(prefabHash);
        zdo.SetOwner(s_sessionID);
        m_objectsByID[zdo.m_uid] = zdo;
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) => !id.IsNone() && m_objectsByID.TryGetValue(id, out ZDO zdo) ? zdo : null;

    public void DestroyZDO(ZDO zdo)
    {
        if (zdo == null) return;
        zdo.Invalidate();
        m_objectsByID.Remove(zdo.m_uid);
    }

    internal static void Close()
    {
        s_instance = null;
    }
}

/// <summary>A plain serialization buffer (binary writer/reader over one stream).</summary>
public class ZPackage
{
    private readonly MemoryStream m_stream;
    private readonly BinaryWriter m_writer;
    private readonly BinaryReader m_reader;

    public ZPackage()
    {
        m_stream = new MemoryStream();
        m_writer = new BinaryWriter(m_stream);
        m_reader = new BinaryReader(m_stream);
    }

    public ZPackage(byte[] data) : this()
    {
        m_writer.Write(data);
        m_stream.Position = 0;
    }

    public ZPackage(string base64) : this(Convert.FromBase64String(base64 ?? "")) { }

    public void Write(int value) => m_writer.Write(value);
    public void Write(long value) => m_writer.Write(value);
    public void Write(float value) => m_writer.Write(value);
    public void Write(bool value) => m_writer.Write(value);
    public void Write(string value) => m_writer.Write(value ?? "");
    public int ReadInt() => m_reader.ReadInt32();
    public long ReadLong() => m_reader.ReadInt64();
    public float ReadSingle() => m_reader.ReadSingle();
    public bool ReadBool() => m_reader.ReadBoolean();
    public string ReadString() => m_reader.ReadString();
    public void SetPos(int position) => m_stream.Position = position;
    public int Size() => (int)m_stream.Length;
    public byte[] GetArray() => m_stream.ToArray();
    public string GetBase64() => Convert.ToBase64String(GetArray());
}

public class ZRpc
{
    public bool m_connected = true;
    public bool IsConnected() => m_connected;
}

public class ZNetPeer
{
    public long m_uid;
    public ZRpc m_rpc;
    public ZDOID m_characterID;
    public string m_playerName = "";
    public bool IsReady() => m_rpc != null && m_rpc.IsConnected();
}

/// <summary>World clock, server flag and peers. This process is the server and the local client.</summary>
public class ZNet : MonoBehaviour
{
    public struct PlayerInfo
    {
        public string m_name;
        public ZDOID m_characterID;
    }

    private static ZNet s_instance;
    // Read when a ZNet wakes; set before creating it to run as a client or under another uid.
    public static bool m_isServer = true;
    public static long m_localUID = 1L;

    // World time in seconds; Update advances it by Time.deltaTime. Starts past zero so tick stamps are non-zero.
    public double m_netTime = 2160.0;
    public List<ZNetPeer> m_peers = new List<ZNetPeer>();
    private ZRpc m_serverRpc;

    public static ZNet instance => s_instance;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        s_instance = this;
        if (ZDOMan.instance == null) new ZDOMan(m_localUID);
        if (ZRoutedRpc.instance == null) ZRoutedRpc.instance = new ZRoutedRpc();
    }

    private void OnDestroy()
    {
        if (s_instance != this) return;
        s_instance = null;
        ZDOMan.Close();
        ZRoutedRpc.instance = null;
    }

    private void Update()
    {
        m_netTime += Time.deltaTime;
    }

    public bool IsServer() => m_isServer;
    public static long GetUID() => ZDOMan.GetSessionID();
    public ZNetPeer GetPeer(long uid) => m_peers.Find(p => p.m_uid == uid);
    public List<ZNetPeer> GetPeers() => m_peers;
    /// <summary>
    /// On a client this hands out a ZRpc with nothing connected behind it, made on first call and
    /// reused after. In the game this is the live connection to the server.
    /// </summary>
    public ZRpc GetServerRPC() => m_isServer ? null : (m_serverRpc ?? (m_serverRpc = new ZRpc()));
    public DateTime GetTime() => new DateTime((long)(m_netTime * TimeSpan.TicksPerSecond));
    public double GetTimeSeconds() => m_netTime;
    public int GetNrOfPlayers() => GetPlayerList().Count;

    // The players in this process, then peers whose character is not among them.
    public List<PlayerInfo> GetPlayerList()
    {
        var list = new List<PlayerInfo>();
        foreach (Player player in Player.GetAllPlayers())
        {
            if (player == null || player.m_nview == null || !player.m_nview.IsValid()) continue;
            list.Add(new PlayerInfo { m_name = player.GetPlayerName(), m_characterID = player.m_nview.GetZDO().m_uid });
        }
        foreach (ZNetPeer peer in m_peers)
        {
            if (peer.m_characterID.IsNone() || list.Exists(p => p.m_characterID == peer.m_characterID)) continue;
            list.Add(new PlayerInfo { m_name = peer.m_playerName, m_characterID = peer.m_characterID });
        }
        return list;
    }

    // World time as DateTime ticks; 0 without a ZNet.
    internal static long NowTicks => s_instance != null ? s_instance.GetTime().Ticks : 0L;
}

/// <summary>A registered RPC handler; parameters are handed over in-process.</summary>
public class RoutedMethodBase
{
    private readonly Action<long, object[]> m_action;

    public RoutedMethodBase(Action<long, object[]> action)
    {
        m_action = action;
    }

    public void Invoke(long sender, object[] parameters) => m_action(sender, parameters ?? new object[0]);
}

/// <summary>Owns one ZDO for its GameObject and dispatches its RPCs in-process.</summary>
public class ZNetView : MonoBehaviour
{
    public static long Everybody = 0L;
    // The ZDO the scene hands to the next waking view (ZNetScene.CreateObject).
    public static ZDO m_initZDO;

    public bool m_persistent;
    public ZDO m_zdo;
    public Dictionary<int, RoutedMethodBase> m_functions = new Dictionary<int, RoutedMethodBase>();

    private void Awake()
    {
        m_functions = new Dictionary<int, RoutedMethodBase>();
        if (m_initZDO != null)
        {
            m_zdo = m_initZDO;
            m_initZDO = null;
            transform.position = m_zdo.GetPosition();
            transform.rotation = m_zdo.GetRotation();
        }
        else if (ZDOMan.instance != null)
        {
            m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, Utils.GetPrefabName(gameObject).GetStableHashCode());
            m_zdo.SetRotation(transform.rotation);
        }
        else
        {
            m_zdo = null;
        }
        if (m_zdo != null && ZNetScene.instance != null) ZNetScene.instance.AddInstance(m_zdo, this);
    }

    private void OnDestroy()
    {
        if (ZNetScene.instance != null) ZNetScene.instance.RemoveInstance(this);
    }

    // The owner keeps the ZDO's placement in step with the transform.
    private void LateUpdate()
    {
        if (!IsOwner()) return;
        m_zdo.SetPosition(transform.position);
        m_zdo.SetRotation(transform.rotation);
    }

    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null && m_zdo.IsValid();
    public bool IsOwner() => IsValid() && m_zdo.IsOwner();

    public void ClaimOwnership()
    {
        if (IsValid()) m_zdo.SetOwner(ZDOMan.GetSessionID());
    }

    public void Destroy()
    {
        if (ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject);
        else UnityEngine.Object.Destroy(gameObject);
    }

    public void Register(string name, Action<long> f)
        => m_functions[name.GetStableHashCode()] = new RoutedMethodBase((sender, args) => f(sender));

    public void Register<T>(string name, Action<long, T> f)
        => m_functions[name.GetStableHashCode()] = new RoutedMethodBase((sender, args) => f(sender, (T)args[0]));

    public void Unregister(string name) => m_functions.Remove(name.GetStableHashCode());

    // Sent to the owner; every object lives in this process, so the handler runs here.
    public void InvokeRPC(string method, params object[] parameters)
        => InvokeRPC(IsValid() ? m_zdo.GetOwner() : 0L, method, parameters);

    /// <summary>
    /// The target argument is ignored here. The handler runs at once in this process, and the
    /// sender is always this peer's session id. The game instead sends the call through ZRoutedRpc
    /// to the target peer, and for Everybody to all peers including this one.
    /// </summary>
    public void InvokeRPC(long target, string method, params object[] parameters)
    {
        if (!IsValid()) return;
        HandleRoutedRPC(ZDOMan.GetSessionID(), method, parameters);
    }

    internal void HandleRoutedRPC(long sender, string method, object[] parameters)
    {
        if (m_functions.TryGetValue(method.GetStableHashCode(), out RoutedMethodBase f)) f.Invoke(sender, parameters);
    }
}

/// <summary>Routed RPCs to an object's view, delivered in-process.</summary>
public class ZRoutedRpc
{
    public static ZRoutedRpc instance { get; internal set; }

    /// <summary>
    /// targetPeerID is ignored here. The view's handler runs at once in this process whenever the
    /// ZDO has a live instance in the scene, whereas the game delivers the call to the given peer.
    /// </summary>
    public void InvokeRoutedRPC(long targetPeerID, ZDOID targetZDO, string methodName, params object[] parameters)
    {
        GameObject target = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(targetZDO) : null;
        ZNetView view = target != null ? target.GetComponent<ZNetView>() : null;
        if (view != null && view.IsValid()) view.HandleRoutedRPC(ZDOMan.GetSessionID(), methodName, parameters);
    }

    private readonly Dictionary<int, RoutedMethodBase> m_functions = new Dictionary<int, RoutedMethodBase>();

    public void Register<T, U>(string name, Action<long, T, U> f)
        => m_functions[name.GetStableHashCode()] = new RoutedMethodBase((sender, args) => f(sender, (T)args[0], (U)args[1]));

    // Runs the handler registered here when the call is for everybody (0) or this peer; another peer's call
    // goes to that peer, which is not in this process.
    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        if (targetPeerID != 0L && targetPeerID != ZDOMan.GetSessionID()) return;
        if (m_functions.TryGetValue(methodName.GetStableHashCode(), out RoutedMethodBase f)) f.Invoke(ZDOMan.GetSessionID(), parameters);
    }
}

/// <summary>Prefabs by name hash and the live instances by ZDO.</summary>
public class ZNetScene : MonoBehaviour
{
    private static ZNetScene s_instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    public Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    private readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();

    public static ZNetScene instance => s_instance;

    // Fill m_prefabs before it wakes (e.g. on an inactive GameObject that is then activated).
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        s_instance = this;
        foreach (GameObject prefab in m_prefabs)
        {
            if (prefab != null) m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDestroy()
    {
        if (s_instance == this) s_instance = null;
    }

    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out GameObject prefab) ? prefab : null;
    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());

    public ZNetView FindInstance(ZDO zdo)
        => zdo != null && m_instances.TryGetValue(zdo, out ZNetView view) && view != null ? view : null;

    public GameObject FindInstance(ZDOID id)
    {
        ZNetView view = ZDOMan.instance != null ? FindInstance(ZDOMan.instance.GetZDO(id)) : null;
        return view != null ? view.gameObject : null;
    }

    /// <summary>Destroys the object and its ZDO.</summary>
    public void Destroy(GameObject go)
    {
        if (go == null) return;
        ZNetView view = go.GetComponent<ZNetView>();
        if (view != null && view.GetZDO() != null)
        {
            ZDO zdo = view.GetZDO();
            m_instances.Remove(zdo);
            if (ZDOMan.instance != null) ZDOMan.instance.DestroyZDO(zdo);
            else zdo.Invalidate();
        }
        UnityEngine.Object.Destroy(go);
    }

    /// <summary>Spawns the prefab a stored ZDO names, handing that ZDO to its view (a world load).</summary>
    public GameObject CreateObject(ZDO zdo)
    {
        GameObject prefab = zdo != null ? GetPrefab(zdo.GetPrefab()) : null;
        if (prefab == null) return null;
        ZNetView.m_initZDO = zdo;
        try
        {
            return UnityEngine.Object.Instantiate(prefab, zdo.GetPosition(), zdo.GetRotation());
        }
        finally
        {
            ZNetView.m_initZDO = null;
        }
    }

    internal void AddInstance(ZDO zdo, ZNetView view) => m_instances[zdo] = view;

    internal void RemoveInstance(ZNetView view)
    {
        if (view.m_zdo != null && m_instances.TryGetValue(view.m_zdo, out ZNetView known) && ReferenceEquals(known, view))
            m_instances.Remove(view.m_zdo);
    }
}
