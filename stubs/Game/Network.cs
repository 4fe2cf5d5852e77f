// Stand-in for the game's network layer. One process is server and client at once: ZDOs live in
// ZDOMan, ZNetView RPCs are delivered straight to the local handlers, and ZPackage really
// serialises.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

public partial struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = new ZDOID(0L, 0u);

    public ZDOID(long userID, uint id)
    {
        UserID = userID;
        ID = id;
    }

    public long UserID { get; }
    public uint ID { get; }
    public bool IsNone() => UserID == 0L && ID == 0u;
    public static bool operator ==(ZDOID a, ZDOID b) => a.UserID == b.UserID && a.ID == b.ID;
    public static bool operator !=(ZDOID a, ZDOID b) => !(a == b);
    public bool Equals(ZDOID other) => this == other;
    public override bool Equals(object obj) => obj is ZDOID z && this == z;
    public override int GetHashCode() => UserID.GetHashCode() ^ (int)ID;
    public override string ToString() => UserID + ":" + ID;
}

public partial class ZDO
{
    public ZDOID m_uid;
    private Vector3 m_position;
    private Quaternion m_rotation = Quaternion.identity;
    private int m_prefab;
    private long m_owner;
    private bool m_persistent = true;
    internal bool m_valid = true;
    private readonly Dictionary<int, object> m_values = new Dictionary<int, object>();

    public uint DataRevision { get; set; }
    public uint OwnerRevision { get; set; }

    public bool IsValid() => m_valid;
    public bool Persistent { get => m_persistent; set => m_persistent = value; }
    public int GetPrefab() => m_prefab;
    public void SetPrefab(int prefab) => m_prefab = prefab;
    public Vector3 GetPosition() => m_position;
    public void SetPosition(Vector3 pos) => m_position = pos;
    public Quaternion GetRotation() => m_rotation;
    public void SetRotation(Quaternion rot) => m_rotation = rot;
    public long GetOwner() => m_owner;
    public bool HasOwner() => m_owner != 0L;
    public bool IsOwner() => m_owner == ZDOMan.GetSessionID();
    public void SetOwner(long uid)
    {
        if (m_owner == uid) return;
        m_owner = uid;
        OwnerRevision++;
    }
    public void SetOwnerInternal(long uid) => m_owner = uid;
    public Vector2i GetSector() => ZoneSystem.GetZone(m_position);

    private void Put(int hash, object value)
    {
        if (m_values.TryGetValue(hash, out object old) && Same(old, value)) return;
        m_values[hash] = value;
        DataRevision++;
    }

    private static bool Same(object a, object b)
    {
        if (a is byte[] x && b is byte[] y) return x.SequenceEqual(y);
        return Equals(a, b);
    }

    private T Take<T>(int hash, T defaultValue) => m_values.TryGetValue(hash, out object v) && v is T t ? t : defaultValue;

    public void Set(string name, int value) => Put(name.GetStableHashCode(), value);
    public void Set(string name, float value) => Put(name.GetStableHashCode(), value);
    public void Set(string name, long value) => Put(name.GetStableHashCode(), value);
    public void Set(string name, bool value) => Put(name.GetStableHashCode(), value ? 1 : 0);
    public void Set(string name, string value) => Put(name.GetStableHashCode(), value);
    public void Set(string name, Vector3 value) => Put(name.GetStableHashCode(), value);
    public void Set(string name, Quaternion value) => Put(name.GetStableHashCode(), value);
    public void Set(string name, byte[] bytes) => Put(name.GetStableHashCode(), bytes);
    public void Set(string name, ZDOID id) => Put(name.GetStableHashCode(), id);
    public void Set(int hash, int value) => Put(hash, value);
    public void Set(int hash, float value) => Put(hash, value);
    public void Set(int hash, long value) => Put(hash, value);
    public void Set(int hash, bool value) => Put(hash, value ? 1 : 0);
    public void Set(int hash, string value) => Put(hash, value);
    public void Set(int hash, Vector3 value) => Put(hash, value);
    public void Set(int hash, Quaternion value) => Put(hash, value);
    public void Set(int hash, byte[] bytes) => Put(hash, bytes);

    public int GetInt(string name, int defaultValue = 0) => Take(name.GetStableHashCode(), defaultValue);
    public float GetFloat(string name, float defaultValue = 0f) => Take(name.GetStableHashCode(), defaultValue);
    public long GetLong(string name, long defaultValue = 0L) => Take(name.GetStableHashCode(), defaultValue);
    public bool GetBool(string name, bool defaultValue = false) => Take(name.GetStableHashCode(), defaultValue ? 1 : 0) != 0;
    public string GetString(string name, string defaultValue = "") => Take(name.GetStableHashCode(), defaultValue);
    public Vector3 GetVec3(string name, Vector3 defaultValue) => Take(name.GetStableHashCode(), defaultValue);
    public Quaternion GetQuaternion(string name, Quaternion defaultValue) => Take(name.GetStableHashCode(), defaultValue);
    public byte[] GetByteArray(string name, byte[] defaultValue = null) => Take(name.GetStableHashCode(), defaultValue);
    public ZDOID GetZDOID(string name) => Take(name.GetStableHashCode(), ZDOID.None);
    public int GetInt(int hash, int defaultValue = 0) => Take(hash, defaultValue);
    public float GetFloat(int hash, float defaultValue = 0f) => Take(hash, defaultValue);
    public long GetLong(int hash, long defaultValue = 0L) => Take(hash, defaultValue);
    public bool GetBool(int hash, bool defaultValue = false) => Take(hash, defaultValue ? 1 : 0) != 0;
    public string GetString(int hash, string defaultValue = "") => Take(hash, defaultValue);
    public Vector3 GetVec3(int hash, Vector3 defaultValue) => Take(hash, defaultValue);
    public Quaternion GetQuaternion(int hash, Quaternion defaultValue) => Take(hash, defaultValue);
    public byte[] GetByteArray(int hash, byte[] defaultValue = null) => Take(hash, defaultValue);

    public override string ToString() => m_uid.ToString();
}

public partial class ZDOMan
{
    private static ZDOMan s_instance;
    private static long s_sessionID;
    private uint m_nextUid = 1u;
    public readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();

    /// <summary>ZDOs whose data was sent at once (ForceSendZDO), in order.</summary>
    public readonly List<ZDOID> m_forceSent = new List<ZDOID>();

    /// <summary>
    /// This stub ignores width. The game's manager sizes its per-sector lists from it.
    /// </summary>
    public ZDOMan(int width)
    {
        s_instance = this;
        s_sessionID = 1L + (long)(UnityEngine.Random.value * int.MaxValue);
    }

    public static ZDOMan instance => s_instance;
    public static long GetSessionID() => s_sessionID;

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        var zdo = new ZDO { m_uid = new ZDOID(s_sessionID, m_nextUid++) };
        zdo.SetPosition(position);
        zdo.SetPrefab(prefabHash);
        zdo.SetOwner(s_sessionID);
        m_objectsByID[zdo.m_uid] = zdo;
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) => id.IsNone() ? null : m_objectsByID.TryGetValue(id, out ZDO z) ? z : null;

    public void DestroyZDO(ZDO zdo)
    {
        if (zdo == null) return;
        zdo.m_valid = false;
        m_objectsByID.Remove(zdo.m_uid);
    }

    /// <summary>
    /// This stub only records the id. The game queues the ZDO's data to be sent to peers.
    /// </summary>
    public void ForceSendZDO(ZDOID id) => m_forceSent.Add(id);

    public void Shutdown()
    {
        if (s_instance == this) s_instance = null;
    }
}

public partial class ZoneSystem : MonoBehaviour
{
    public const float c_ZoneSize = 64f;

    public static Vector2i GetZone(Vector3 point)
        => new Vector2i(Mathf.FloorToInt((point.x + c_ZoneSize / 2f) / c_ZoneSize), Mathf.FloorToInt((point.z + c_ZoneSize / 2f) / c_ZoneSize));
}

public partial class ZNet : MonoBehaviour
{
    private static ZNet m_instance;
    public static ZNet instance => m_instance;

    /// <summary>
    /// This stub is a server by default. In the game this depends on whether this instance hosts
    /// the session.
    /// </summary>
    public bool m_isServer = true;
    private ZDOMan m_zdoMan;

    private void Awake()
    {
        m_instance = this;
        m_zdoMan = new ZDOMan(64);
    }

    private void OnDestroy()
    {
        if (m_instance == this) m_instance = null;
        m_zdoMan?.Shutdown();
    }

    public bool IsServer() => m_isServer;
    public long GetUID() => ZDOMan.GetSessionID();
}

public partial class ZNetView : MonoBehaviour
{
    public bool m_persistent;

    /// <summary>Set by ZNetScene while it creates an object for an existing ZDO.</summary>
    public static ZDO m_initZDO;

    private ZDO m_zdo;
    private readonly Dictionary<int, Delegate> m_functions = new Dictionary<int, Delegate>();

    private void Awake()
    {
        if (ZDOMan.instance == null) return;
        if (m_initZDO != null)
        {
            m_zdo = m_initZDO;
            m_initZDO = null;
        }
        else
        {
            m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, Utils.GetPrefabName(gameObject).GetStableHashCode());
            m_zdo.Persistent = m_persistent;
            m_zdo.SetRotation(transform.rotation);
        }
        ZNetScene.instance?.AddInstance(m_zdo, this);
    }

    public void OnDestroy()
    {
        if (m_zdo != null) ZNetScene.instance?.RemoveInstance(m_zdo);
    }

    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null && m_zdo.IsValid();
    public bool IsOwner() => IsValid() && m_zdo.IsOwner();
    public bool HasOwner() => IsValid() && m_zdo.HasOwner();
    public void ResetZDO() => m_zdo = null;

    public void Register(string name, Action<long> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T>(string name, Action<long, T> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T, U>(string name, Action<long, T, U> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T, U, V, B>(string name, Action<long, T, U, V, B> f) => m_functions[name.GetStableHashCode()] = f;

    /// <summary>Sends an RPC to the object's owner (here: this process).</summary>
    public void InvokeRPC(string method, params object[] parameters) => InvokeRPC(ZNet.instance != null ? ZNet.instance.GetUID() : 0L, method, parameters);

    /// <summary>Sends an RPC to one peer, or everybody (ZNetView.Everybody); here the local handler gets it.</summary>
    public void InvokeRPC(long targetID, string method, params object[] parameters)
    {
        // This stub ignores targetID: the handler registered in this process runs at once for any
        // target. In the game only the named peer, or every peer for Everybody, receives the call.
        // A name with no registered handler is dropped here without a sign.
        if (!m_functions.TryGetValue(method.GetStableHashCode(), out Delegate f)) return;
        long sender = ZDOMan.GetSessionID();
        var args = new object[parameters.Length + 1];
        args[0] = sender;
        Array.Copy(parameters, 0, args, 1, parameters.Length);
        // The handler gets the caller's own objects, not copies rebuilt from a serialised package
        // as in the game, so a handler that changes an argument changes the caller's object.
        // DynamicInvoke throws if the argument types don't fit the registered delegate.
        f.DynamicInvoke(args);
    }

    public const long Everybody = 0L;
}

public partial class ZNetScene : MonoBehaviour
{
    private static ZNetScene m_instance;
    public static ZNetScene instance => m_instance;

    public List<GameObject> m_prefabs = new List<GameObject>();
    public List<GameObject> m_nonNetViewPrefabs = new List<GameObject>();
    private readonly Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    public readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();

    public void Awake()
    {
        m_instance = this;
        foreach (GameObject p in m_prefabs.Concat(m_nonNetViewPrefabs)) if (p != null) m_namedPrefabs[p.name.GetStableHashCode()] = p;
    }

    private void OnDestroy()
    {
        if (m_instance == this) m_instance = null;
    }

    /// <summary>Adds a prefab after start-up, as a mod that registers prefabs does.</summary>
    public void AddPrefab(GameObject prefab)
    {
        if (!m_prefabs.Contains(prefab)) m_prefabs.Add(prefab);
        m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }

    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());
    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out GameObject p) ? p : null;

    internal void AddInstance(ZDO zdo, ZNetView view) => m_instances[zdo] = view;
    internal void RemoveInstance(ZDO zdo) => m_instances.Remove(zdo);

    public ZNetView FindInstance(ZDO zdo) => zdo != null && m_instances.TryGetValue(zdo, out ZNetView v) && v != null ? v : null;
    public GameObject FindInstance(ZDOID id)
    {
        ZDO zdo = ZDOMan.instance?.GetZDO(id);
        ZNetView view = FindInstance(zdo);
        return view != null ? view.gameObject : null;
    }

    public bool HaveInstance(ZDO zdo) => FindInstance(zdo) != null;

    /// <summary>Creates the object of an existing ZDO from its prefab.</summary>
    public GameObject CreateObject(ZDO zdo)
    {
        GameObject prefab = GetPrefab(zdo.GetPrefab());
        if (prefab == null) return null;
        ZNetView.m_initZDO = zdo;
        GameObject go = Instantiate(prefab, zdo.GetPosition(), zdo.GetRotation());
        ZNetView.m_initZDO = null;
        return go;
    }

    public void Destroy(GameObject go)
    {
        ZNetView view = go.GetComponent<ZNetView>();
        if (view != null && view.GetZDO() != null)
        {
            ZDO zdo = view.GetZDO();
            view.ResetZDO();
            m_instances.Remove(zdo);
            ZDOMan.instance?.DestroyZDO(zdo);
        }
        UnityEngine.Object.Destroy(go);
    }

    public List<ZNetView> GetInstances() => m_instances.Values.Where(v => v != null).ToList();
}

public partial class ZPackage
{
    private MemoryStream m_stream = new MemoryStream();
    private BinaryWriter m_writer;
    private BinaryReader m_reader;

    public ZPackage()
    {
        m_writer = new BinaryWriter(m_stream);
        m_reader = new BinaryReader(m_stream);
    }

    public ZPackage(byte[] data) : this()
    {
        m_writer.Write(data);
        m_stream.Position = 0L;
    }

    public ZPackage(string base64String) : this(Convert.FromBase64String(base64String)) { }

    public void Write(int data) => m_writer.Write(data);
    public void Write(uint data) => m_writer.Write(data);
    public void Write(long data) => m_writer.Write(data);
    public void Write(ulong data) => m_writer.Write(data);
    public void Write(float data) => m_writer.Write(data);
    public void Write(double data) => m_writer.Write(data);
    public void Write(bool data) => m_writer.Write(data);
    public void Write(byte data) => m_writer.Write(data);
    public void Write(string data) => m_writer.Write(data ?? "");
    public void Write(Vector3 v) { m_writer.Write(v.x); m_writer.Write(v.y); m_writer.Write(v.z); }
    public void Write(Vector2i v) { m_writer.Write(v.x); m_writer.Write(v.y); }
    public void Write(Quaternion q) { m_writer.Write(q.x); m_writer.Write(q.y); m_writer.Write(q.z); m_writer.Write(q.w); }
    public void Write(ZDOID id) { m_writer.Write(id.UserID); m_writer.Write(id.ID); }
    public void Write(byte[] array) { m_writer.Write(array.Length); m_writer.Write(array); }
    public void Write(ZPackage pkg) => Write(pkg.GetArray());

    public int ReadInt() => m_reader.ReadInt32();
    public long ReadLong() => m_reader.ReadInt64();
    public float ReadSingle() => m_reader.ReadSingle();
    public double ReadDouble() => m_reader.ReadDouble();
    public byte ReadByte() => m_reader.ReadByte();
    public string ReadString() => m_reader.ReadString();
    public Vector2i ReadVector2i() => new Vector2i(m_reader.ReadInt32(), m_reader.ReadInt32());
    public byte[] ReadByteArray() => m_reader.ReadBytes(m_reader.ReadInt32());

    public byte[] GetArray()
    {
        m_writer.Flush();
        return m_stream.ToArray();
    }

    public int Size() => (int)m_stream.Length;

    public void Clear()
    {
        m_writer.Flush();
        m_stream.SetLength(0L);
        m_stream.Position = 0L;
    }
}
