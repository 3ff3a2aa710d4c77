// Stand-in of the game Valheim: networking and persistence (ZDOID, ZDO, ZDOVars, ZPackage, ZDOMan, ZRpc,
// ZRoutedRpc, ZNetPeer, ZNet, ZNetView, ZNetScene). One process is the server with the local player on it;
// routed and per-object RPCs travel as ZPackage bytes and are handled in this process.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using UnityEngine;

/// <summary>
/// Imitates Valheim's networking in one process. ZDO records hold an object's values by key hash
/// and are kept by ZDOMan. ZNetView ties a GameObject to one record, and ZNetScene instantiates
/// prefabs for records near the reference position, plus distant ones. RPC arguments go through
/// RpcCodec into ZPackage bytes and are read back by the handler's parameter types, so every call
/// makes a serialize and deserialize round trip although it never leaves the process. Routed calls
/// reach ZRoutedRpc's own handlers or, when a ZDO id is set, the handlers of that record's view. On
/// the server, ZNet loads and saves the persistent ZDOs and the net time in the world's database
/// file.
/// </summary>
public struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = new ZDOID(0L, 0u);

    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }

    public long UserID { get; private set; }
    public uint ID { get; private set; }

    public bool IsNone() => UserID == 0L && ID == 0u;
    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;
    public override bool Equals(object obj) => obj is ZDOID o && Equals(o);
    public override int GetHashCode() => UserID.GetHashCode() ^ ID.GetHashCode();
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public override string ToString() => UserID + ":" + ID;
}

public static class ZDOVars
{
    public static readonly int s_user = "user".GetStableHashCode();
    public static readonly int s_haveSaddleHash = "HaveSaddle".GetStableHashCode();
    public static readonly int s_pregnant = "pregnant".GetStableHashCode();
    public static readonly int s_health = "health".GetStableHashCode();
    public static readonly int s_maxHealth = "max_health".GetStableHashCode();
    public static readonly int s_tamed = "tamed".GetStableHashCode();
    public static readonly int s_tameTimeLeft = "TameTimeLeft".GetStableHashCode();
    public static readonly int s_tameLastFeeding = "TameLastFeeding".GetStableHashCode();
    public static readonly int s_follow = "follow".GetStableHashCode();
    public static readonly int s_playerID = "playerID".GetStableHashCode();
    public static readonly int s_playerName = "playerName".GetStableHashCode();
    public static readonly int s_tamedName = "TamedName".GetStableHashCode();
    public static readonly int s_tamedNameAuthor = "TamedNameAuthor".GetStableHashCode();
    public static readonly int s_patrol = "patrol".GetStableHashCode();
    public static readonly int s_patrolPoint = "patrolPoint".GetStableHashCode();
    public static readonly int s_stamina = "stamina".GetStableHashCode();
    public static readonly int s_lovePoints = "lovePoints".GetStableHashCode();
    public static readonly int s_level = "level".GetStableHashCode();
    public static readonly int s_items = "items".GetStableHashCode();
    public static readonly int s_scaleHash = "scale".GetStableHashCode();
    public static readonly int s_scaleScalarHash = "scaleScalar".GetStableHashCode();
    public static readonly int s_permitted = "permitted".GetStableHashCode();
    public static readonly int s_enabled = "enabled".GetStableHashCode();
    public static readonly int s_worldTimeHash = "worldTime".GetStableHashCode();
    public static readonly int s_weaponLoaded = "WeaponLoaded".GetStableHashCode();
    public static readonly int s_spawnTime = "spawntime".GetStableHashCode();
    public static readonly int s_overrideHoverName = "OverrideHoverName".GetStableHashCode();
    public static readonly int s_lookTarget = "LookTarget".GetStableHashCode();
    public static readonly int s_inUse = "InUse".GetStableHashCode();
    public static readonly int s_creator = "creator".GetStableHashCode();
}

/// <summary>A networked object record: typed values by key hash, an owner and revisions.</summary>
/// <summary>The game keeps ZDO values by ZDOID here; the stand-in ZDO holds its own, so this finds the ZDO by id.</summary>
internal static class ZDOExtraData
{
    internal static readonly Dictionary<ZDOID, ZDO> s_zdos = new Dictionary<ZDOID, ZDO>();

    public static void Set(ZDOID zid, int hash, int value) { if (s_zdos.TryGetValue(zid, out ZDO zdo)) zdo.Set(hash, value); }
}

public class ZDO
{
    public ZDOID m_uid = ZDOID.None;
    private long m_owner;
    private Vector3 m_position;
    private Quaternion m_rotation = Quaternion.identity;
    private int m_prefab;
    private bool m_valid;
    private Dictionary<int, float> m_floats;
    private Dictionary<int, int> m_ints;
    private Dictionary<int, long> m_longs;
    private Dictionary<int, string> m_strings;
    private Dictionary<int, Vector3> m_vec3;
    private Dictionary<int, Quaternion> m_quats;
    private Dictionary<int, byte[]> m_byteArrays;

    public bool Persistent { get; set; }
    public bool Distant { get; set; }
    public bool Created { get; set; }
    public bool Owner { get; private set; }
    public uint DataRevision { get; set; }
    public ushort OwnerRevision { get; set; }

    public void Init()
    {
        if (!m_uid.IsNone()) ZDOExtraData.s_zdos[m_uid] = this;
        m_valid = true;
        m_floats = new Dictionary<int, float>(); m_ints = new Dictionary<int, int>(); m_longs = new Dictionary<int, long>();
        m_strings = new Dictionary<int, string>(); m_vec3 = new Dictionary<int, Vector3>(); m_quats = new Dictionary<int, Quaternion>();
        m_byteArrays = new Dictionary<int, byte[]>();
    }

    public void Reset()
    {
        m_uid = ZDOID.None; m_owner = 0L; Owner = false; m_prefab = 0; m_position = Vector3.zero; m_rotation = Quaternion.identity;
        Persistent = false; Distant = false; Created = false; DataRevision = 0u; OwnerRevision = 0; m_valid = false;
        m_floats = null; m_ints = null; m_longs = null; m_strings = null; m_vec3 = null; m_quats = null; m_byteArrays = null;
    }

    public bool IsValid() => m_valid && !m_uid.IsNone();
    public override string ToString() => "ZDO:" + m_uid + " prefab:" + m_prefab;

    public static KeyValuePair<int, int> GetHashZDOID(string name) =>
        new KeyValuePair<int, int>((name + "_u").GetStableHashCode(), (name + "_i").GetStableHashCode());

    public void IncreaseDataRevision() => DataRevision++;
    public void IncreaseOwnerRevision() => OwnerRevision++;

    // Ownership
    public long GetOwner() => m_owner;
    public bool IsOwner() => Owner;
    public void SetOwner(long uid)
    {
        if (m_owner == uid) { Owner = uid == ZDOMan.GetSessionID(); return; }
        m_owner = uid; Owner = uid == ZDOMan.GetSessionID(); IncreaseOwnerRevision();
    }
    public void SetOwnerInternal(long uid) { m_owner = uid; Owner = uid == ZDOMan.GetSessionID(); }

    // Transform and prefab
    public Vector3 GetPosition() => m_position;
    public void SetPosition(Vector3 pos) { if (m_position == pos) return; m_position = pos; if (IsOwner()) IncreaseDataRevision(); }
    public Quaternion GetRotation() => m_rotation;
    public void SetRotation(Quaternion rot) { if (m_rotation == rot) return; m_rotation = rot; IncreaseDataRevision(); }
    public int GetPrefab() => m_prefab;
    public void SetPrefab(int prefab) { if (m_prefab == prefab) return; m_prefab = prefab; IncreaseDataRevision(); }
    public Vector2i GetSector() => ZoneSystemMath.GetZone(m_position);

    private static T Get<T>(Dictionary<int, T> map, int hash, T def) => map != null && map.TryGetValue(hash, out T v) ? v : def;
    private void Put<T>(ref Dictionary<int, T> map, int hash, T value)
    {
        map ??= new Dictionary<int, T>();
        if (map.TryGetValue(hash, out T old) && EqualityComparer<T>.Default.Equals(old, value)) return;
        map[hash] = value; IncreaseDataRevision();
    }

    // Setters by hash
    public void Set(int hash, float value) => Put(ref m_floats, hash, value);
    public void Set(int hash, int value, bool okForNotOwner = false) => Put(ref m_ints, hash, value);
    public void Set(int hash, bool value) => Put(ref m_ints, hash, value ? 1 : 0);
    public void Set(int hash, long value) => Put(ref m_longs, hash, value);
    public void Set(int hash, string value) => Put(ref m_strings, hash, value ?? "");
    public void Set(int hash, Vector3 value) => Put(ref m_vec3, hash, value);
    public void Set(int hash, byte[] bytes) { m_byteArrays ??= new Dictionary<int, byte[]>(); m_byteArrays[hash] = bytes == null ? null : (byte[])bytes.Clone(); IncreaseDataRevision(); }
    public void Set(KeyValuePair<int, int> hashPair, ZDOID id) { Set(hashPair.Key, id.UserID); Set(hashPair.Value, (long)id.ID); }

    // Setters by name
    public void Set(string name, float value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, int value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, bool value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, long value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, string value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, Vector3 value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, byte[] bytes) => Set(name.GetStableHashCode(), bytes);
    public void Set(string name, ZDOID id) => Set(GetHashZDOID(name), id);

    // Getters by hash
    public float GetFloat(int hash, float defaultValue = 0f) => Get(m_floats, hash, defaultValue);
    public int GetInt(int hash, int defaultValue = 0) => Get(m_ints, hash, defaultValue);
    public bool GetBool(int hash, bool defaultValue = false) => m_ints != null && m_ints.TryGetValue(hash, out int v) ? v != 0 : defaultValue;
    public long GetLong(int hash, long defaultValue = 0L) => Get(m_longs, hash, defaultValue);
    public string GetString(int hash, string defaultValue = "") => Get(m_strings, hash, defaultValue);
    public Vector3 GetVec3(int hash, Vector3 defaultValue) => Get(m_vec3, hash, defaultValue);
    public byte[] GetByteArray(int hash, byte[] defaultValue = null) => Get(m_byteArrays, hash, defaultValue);
    public ZDOID GetZDOID(KeyValuePair<int, int> hashPair)
    {
        long user = GetLong(hashPair.Key); uint id = (uint)GetLong(hashPair.Value);
        return user == 0L || id == 0u ? ZDOID.None : new ZDOID(user, id);
    }

    // Getters by name
    public float GetFloat(string name, float defaultValue = 0f) => GetFloat(name.GetStableHashCode(), defaultValue);
    public int GetInt(string name, int defaultValue = 0) => GetInt(name.GetStableHashCode(), defaultValue);
    public bool GetBool(string name, bool defaultValue = false) => GetBool(name.GetStableHashCode(), defaultValue);
    public long GetLong(string name, long defaultValue = 0L) => GetLong(name.GetStableHashCode(), defaultValue);
    public string GetString(string name, string defaultValue = "") => GetString(name.GetStableHashCode(), defaultValue);
    public Vector3 GetVec3(string name, Vector3 defaultValue) => GetVec3(name.GetStableHashCode(), defaultValue);
    public byte[] GetByteArray(string name, byte[] defaultValue = null) => GetByteArray(name.GetStableHashCode(), defaultValue);
    public ZDOID GetZDOID(string name) => GetZDOID(GetHashZDOID(name));

    /// <summary>Writes the full record (identity, transform and every value).</summary>
    public void Serialize(ZPackage pkg)
    {
        pkg.Write(m_uid); pkg.Write(m_owner); pkg.Write(m_prefab); pkg.Write(Persistent); pkg.Write(Distant);
        pkg.Write(m_position); pkg.Write(m_rotation); pkg.Write(DataRevision);
        WriteMap(pkg, m_floats, (p, v) => p.Write(v));
        WriteMap(pkg, m_ints, (p, v) => p.Write(v));
        WriteMap(pkg, m_longs, (p, v) => p.Write(v));
        WriteMap(pkg, m_strings, (p, v) => p.Write(v));
        WriteMap(pkg, m_vec3, (p, v) => p.Write(v));
        WriteMap(pkg, m_quats, (p, v) => p.Write(v));
        WriteMap(pkg, m_byteArrays, (p, v) => p.Write(v ?? Array.Empty<byte>()));
    }

    public void Deserialize(ZPackage pkg)
    {
        Init();
        m_uid = pkg.ReadZDOID(); SetOwnerInternal(pkg.ReadLong()); m_prefab = pkg.ReadInt(); Persistent = pkg.ReadBool(); Distant = pkg.ReadBool();
        m_position = pkg.ReadVector3(); m_rotation = pkg.ReadQuaternion(); DataRevision = pkg.ReadUInt();
        ReadMap(pkg, m_floats, p => p.ReadSingle());
        ReadMap(pkg, m_ints, p => p.ReadInt());
        ReadMap(pkg, m_longs, p => p.ReadLong());
        ReadMap(pkg, m_strings, p => p.ReadString());
        ReadMap(pkg, m_vec3, p => p.ReadVector3());
        ReadMap(pkg, m_quats, p => p.ReadQuaternion());
        ReadMap(pkg, m_byteArrays, p => p.ReadByteArray());
    }

    private static void WriteMap<T>(ZPackage pkg, Dictionary<int, T> map, Action<ZPackage, T> write)
    {
        pkg.Write(map?.Count ?? 0);
        if (map == null) return;
        foreach (KeyValuePair<int, T> kv in map) { pkg.Write(kv.Key); write(pkg, kv.Value); }
    }

    private static void ReadMap<T>(ZPackage pkg, Dictionary<int, T> map, Func<ZPackage, T> read)
    {
        int n = pkg.ReadInt();
        for (int i = 0; i < n; i++) { int k = pkg.ReadInt(); map[k] = read(pkg); }
    }
}

/// <summary>A byte buffer that values are written to and read back from in order.</summary>
public class ZPackage
{
    private MemoryStream m_stream = new MemoryStream();
    private BinaryWriter m_writer;
    private BinaryReader m_reader;

    public ZPackage() { m_writer = new BinaryWriter(m_stream, Encoding.UTF8); m_reader = new BinaryReader(m_stream, Encoding.UTF8); }
    public ZPackage(byte[] data) : this() { Load(data); }
    public ZPackage(string base64) : this() { if (!string.IsNullOrEmpty(base64)) Load(Convert.FromBase64String(base64)); }

    public void Load(byte[] data) { Clear(); m_writer.Write(data); m_stream.Position = 0L; }
    public void Clear() { m_writer.Flush(); m_stream.SetLength(0L); m_stream.Position = 0L; }

    public void Write(ZPackage pkg) { byte[] a = pkg.GetArray(); m_writer.Write(a.Length); m_writer.Write(a); }
    public void Write(byte[] array) { m_writer.Write(array.Length); m_writer.Write(array); }
    public void Write(byte data) => m_writer.Write(data);
    public void Write(sbyte data) => m_writer.Write(data);
    public void Write(char data) => m_writer.Write(data);
    public void Write(bool data) => m_writer.Write(data);
    public void Write(int data) => m_writer.Write(data);
    public void Write(uint data) => m_writer.Write(data);
    public void Write(short data) => m_writer.Write(data);
    public void Write(ushort data) => m_writer.Write(data);
    public void Write(long data) => m_writer.Write(data);
    public void Write(ulong data) => m_writer.Write(data);
    public void Write(float data) => m_writer.Write(data);
    public void Write(double data) => m_writer.Write(data);
    public void Write(string data) => m_writer.Write(data ?? "");
    public void Write(ZDOID id) { m_writer.Write(id.UserID); m_writer.Write(id.ID); }
    public void Write(Vector3 v3) { m_writer.Write(v3.x); m_writer.Write(v3.y); m_writer.Write(v3.z); }
    public void Write(Vector2i v2) { m_writer.Write(v2.x); m_writer.Write(v2.y); }
    public void Write(Quaternion q) { m_writer.Write(q.x); m_writer.Write(q.y); m_writer.Write(q.z); m_writer.Write(q.w); }

    public ZDOID ReadZDOID() { long u = m_reader.ReadInt64(); uint i = m_reader.ReadUInt32(); return new ZDOID(u, i); }
    public bool ReadBool() => m_reader.ReadBoolean();
    public char ReadChar() => m_reader.ReadChar();
    public byte ReadByte() => m_reader.ReadByte();
    public sbyte ReadSByte() => m_reader.ReadSByte();
    public short ReadShort() => m_reader.ReadInt16();
    public ushort ReadUShort() => m_reader.ReadUInt16();
    public int ReadInt() => m_reader.ReadInt32();
    public uint ReadUInt() => m_reader.ReadUInt32();
    public long ReadLong() => m_reader.ReadInt64();
    public ulong ReadULong() => m_reader.ReadUInt64();
    public float ReadSingle() => m_reader.ReadSingle();
    public double ReadDouble() => m_reader.ReadDouble();
    public string ReadString() => m_reader.ReadString();
    public Vector3 ReadVector3() { float x = m_reader.ReadSingle(), y = m_reader.ReadSingle(), z = m_reader.ReadSingle(); return new Vector3(x, y, z); }
    public Vector2i ReadVector2i() { int x = m_reader.ReadInt32(), y = m_reader.ReadInt32(); return new Vector2i(x, y); }
    public Quaternion ReadQuaternion() { float x = m_reader.ReadSingle(), y = m_reader.ReadSingle(), z = m_reader.ReadSingle(), w = m_reader.ReadSingle(); return new Quaternion(x, y, z, w); }
    public ZPackage ReadPackage() { int n = m_reader.ReadInt32(); return new ZPackage(m_reader.ReadBytes(n)); }
    public byte[] ReadByteArray() { int n = m_reader.ReadInt32(); return m_reader.ReadBytes(n); }

    public string GetBase64() => Convert.ToBase64String(GetArray());
    public byte[] GetArray() { m_writer.Flush(); return m_stream.ToArray(); }
    public void SetPos(int pos) => m_stream.Position = pos;
    public int GetPos() => (int)m_stream.Position;
    public int Size() { m_writer.Flush(); return (int)m_stream.Length; }
}

/// <summary>Writes RPC arguments into a package and reads them back by the handler's parameter types.</summary>
internal static class RpcCodec
{
    private static readonly Dictionary<int, object> s_objects = new Dictionary<int, object>();
    private static int s_nextObject = 1;

    public static void Serialize(object[] parameters, ZPackage pkg)
    {
        foreach (object p in parameters ?? Array.Empty<object>()) Write(pkg, p);
    }

    public static void Write(ZPackage pkg, object p)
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
            case string v: pkg.Write(v); break;
            case byte v: pkg.Write(v); break;
            case sbyte v: pkg.Write(v); break;
            case short v: pkg.Write(v); break;
            case ushort v: pkg.Write(v); break;
            case char v: pkg.Write(v); break;
            case byte[] v: pkg.Write(v); break;
            case ZPackage v: pkg.Write(v); break;
            case ZDOID v: pkg.Write(v); break;
            case Vector3 v: pkg.Write(v); break;
            case Vector2i v: pkg.Write(v); break;
            case Quaternion v: pkg.Write(v); break;
            case List<string> v: pkg.Write(v.Count); foreach (string s in v) pkg.Write(s); break;
            case Enum v: pkg.Write(Convert.ToInt32(v)); break;
            default:
                MethodInfo ser = p?.GetType().GetMethod("Serialize", new[] { typeof(ZPackage) });
                if (ser != null && p.GetType().GetMethod("Deserialize", new[] { typeof(ZPackage) }) != null) { ser.Invoke(p, new object[] { pkg }); break; }
                // Objects without a wire format stay in this process; the package carries a handle.
                int handle = s_nextObject++; s_objects[handle] = p; pkg.Write(handle); break;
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
        if (t == typeof(string)) return pkg.ReadString();
        if (t == typeof(byte)) return pkg.ReadByte();
        if (t == typeof(sbyte)) return pkg.ReadSByte();
        if (t == typeof(short)) return pkg.ReadShort();
        if (t == typeof(ushort)) return pkg.ReadUShort();
        if (t == typeof(char)) return pkg.ReadChar();
        if (t == typeof(byte[])) return pkg.ReadByteArray();
        if (t == typeof(ZPackage)) return pkg.ReadPackage();
        if (t == typeof(ZDOID)) return pkg.ReadZDOID();
        if (t == typeof(Vector3)) return pkg.ReadVector3();
        if (t == typeof(Vector2i)) return pkg.ReadVector2i();
        if (t == typeof(Quaternion)) return pkg.ReadQuaternion();
        if (t == typeof(List<string>)) { int n = pkg.ReadInt(); var l = new List<string>(n); for (int i = 0; i < n; i++) l.Add(pkg.ReadString()); return l; }
        if (t.IsEnum) return Enum.ToObject(t, pkg.ReadInt());
        MethodInfo de = t.GetMethod("Deserialize", new[] { typeof(ZPackage) });
        if (de != null && t.GetMethod("Serialize", new[] { typeof(ZPackage) }) != null && t.GetConstructor(Type.EmptyTypes) != null)
        {
            object o = Activator.CreateInstance(t); de.Invoke(o, new object[] { pkg }); return o;
        }
        int handle = pkg.ReadInt();
        return s_objects.TryGetValue(handle, out object obj) ? obj : null;
    }

    public static object[] Deserialize(ZPackage pkg, Type[] types, int first, object firstValue)
    {
        object[] args = new object[types.Length];
        args[0] = firstValue;
        for (int i = first; i < types.Length; i++) args[i] = Read(pkg, types[i]);
        return args;
    }
}

/// <summary>A registered RPC handler: the delegate and its parameter types (the first is the sender).</summary>
internal class RpcMethod
{
    public readonly Delegate m_action;
    public readonly Type[] m_types;

    public RpcMethod(Delegate action)
    {
        m_action = action;
        ParameterInfo[] ps = action.Method.GetParameters();
        // Closed delegates over static methods report an extra first parameter.
        int skip = ps.Length - action.GetType().GetMethod("Invoke").GetParameters().Length;
        m_types = new Type[ps.Length - skip];
        for (int i = 0; i < m_types.Length; i++) m_types[i] = ps[i + skip].ParameterType;
    }

    public void Invoke(object sender, ZPackage pkg)
    {
        object[] args = RpcCodec.Deserialize(pkg, m_types, 1, sender);
        try { m_action.DynamicInvoke(args); }
        catch (TargetInvocationException e) when (e.InnerException != null)
        {
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw();
        }
    }
}

/// <summary>A connection's RPC endpoint. Calls reach the endpoint at the other end of the link.</summary>
public class ZRpc
{
    private readonly Dictionary<int, RpcMethod> m_functions = new Dictionary<int, RpcMethod>();
    internal ZRpc m_remote;

    public void Register<T>(string name, Action<ZRpc, T> f) => m_functions[name.GetStableHashCode()] = new RpcMethod(f);

    public void Invoke(string method, params object[] parameters)
    {
        if (m_remote == null) return;
        ZPackage pkg = new ZPackage();
        RpcCodec.Serialize(parameters, pkg);
        m_remote.Handle(method.GetStableHashCode(), new ZPackage(pkg.GetArray()));
    }

    internal void Handle(int hash, ZPackage pkg)
    {
        if (m_functions.TryGetValue(hash, out RpcMethod m)) m.Invoke(m_remote, pkg);
    }
}

public class ZNetPeer
{
    public ZRpc m_rpc;
    public long m_uid;
    public bool m_server;
    public Vector3 m_refPos = Vector3.zero;
    public ZDOID m_characterID = ZDOID.None;
    public string m_playerName = "";

    public ZNetPeer(ZRpc rpc, bool server) { m_rpc = rpc; m_server = server; }
    public bool IsReady() => m_uid != 0L;
}

/// <summary>Routes RPCs by peer id; in this process the local peer handles what is sent to it or to everybody.</summary>
public class ZRoutedRpc
{
    public class RoutedRPCData
    {
        public long m_msgID;
        public long m_senderPeerID;
        public long m_targetPeerID;
        public ZDOID m_targetZDO;
        public int m_methodHash;
        public ZPackage m_parameters = new ZPackage();

        public void Serialize(ZPackage pkg)
        {
            pkg.Write(m_msgID); pkg.Write(m_senderPeerID); pkg.Write(m_targetPeerID); pkg.Write(m_targetZDO);
            pkg.Write(m_methodHash); pkg.Write(m_parameters);
        }

        public void Deserialize(ZPackage pkg)
        {
            m_msgID = pkg.ReadLong(); m_senderPeerID = pkg.ReadLong(); m_targetPeerID = pkg.ReadLong(); m_targetZDO = pkg.ReadZDOID();
            m_methodHash = pkg.ReadInt(); m_parameters = pkg.ReadPackage();
        }
    }

    public const long Everybody = 0L;
    private static ZRoutedRpc s_instance;
    public static ZRoutedRpc instance => s_instance;

    private readonly bool m_server;
    private long m_id;
    private int m_rpcMsgID = 1;
    private readonly Dictionary<int, RpcMethod> m_functions = new Dictionary<int, RpcMethod>();

    public ZRoutedRpc(bool server) { s_instance = this; m_server = server; }

    public void SetUID(long uid) => m_id = uid;

    public void Register<T>(string name, Action<long, T> f) => m_functions.Add(name.GetStableHashCode(), new RpcMethod(f));

    public void AddPeer(ZNetPeer peer) => peer.m_rpc.Register<ZPackage>("RoutedRPC", RPC_RoutedRPC);

    /// <summary>
    /// Unlike the game's server, this handler never forwards a received message to other peers. It
    /// only handles messages addressed to this peer or to everybody.
    /// </summary>
    private void RPC_RoutedRPC(ZRpc rpc, ZPackage pkg)
    {
        RoutedRPCData data = new RoutedRPCData();
        data.Deserialize(pkg);
        if (data.m_targetPeerID == m_id || data.m_targetPeerID == Everybody) HandleRoutedRPC(data);
    }

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters) => InvokeRoutedRPC(targetPeerID, ZDOID.None, methodName, parameters);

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
        RpcCodec.Serialize(parameters, data.m_parameters);
        // The message crosses the wire as bytes.
        ZPackage wire = new ZPackage();
        data.Serialize(wire);
        RoutedRPCData received = new RoutedRPCData();
        received.Deserialize(new ZPackage(wire.GetArray()));
        if (targetPeerID == m_id || targetPeerID == Everybody) HandleRoutedRPC(received);
        if (m_server && targetPeerID != m_id && ZNet.instance != null) ZNet.instance.RouteToPeers(received);
    }

    private void HandleRoutedRPC(RoutedRPCData data)
    {
        data.m_parameters.SetPos(0);
        if (data.m_targetZDO.IsNone())
        {
            if (m_functions.TryGetValue(data.m_methodHash, out RpcMethod m)) m.Invoke(data.m_senderPeerID, data.m_parameters);
            return;
        }
        ZDO zdo = ZDOMan.instance?.GetZDO(data.m_targetZDO);
        if (zdo == null || ZNetScene.instance == null) return;
        ZNetView view = ZNetScene.instance.FindInstance(zdo);
        if (view != null) view.HandleRoutedRPC(data);
    }
}

/// <summary>Keeps every ZDO of the world by id.</summary>
public class ZDOMan
{
    private static ZDOMan s_instance;
    private static long s_sessionID = Utils.GenerateUID();
    public static ZDOMan instance => s_instance;

    private readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    private uint m_nextUid = 1u;
    public Action<ZDO> m_onZDODestroyed;
    private List<byte[]> m_saveData;
    private int m_forceSent;

    /// <summary>
    /// The width is ignored here, whereas the game's ZDOMan sizes its sector grid from it. This
    /// stub keeps records in one dictionary with no sectors.
    /// </summary>
    public ZDOMan(int width) { s_instance = this; }

    public static long GetSessionID() => s_sessionID;

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        ZDOID uid;
        do uid = new ZDOID(s_sessionID, m_nextUid++); while (m_objectsByID.ContainsKey(uid));
        ZDO zdo = new ZDO { m_uid = uid };
        zdo.Init();
        zdo.SetPosition(position);
        zdo.SetPrefab(prefabHash);
        zdo.SetOwner(s_sessionID);
        m_objectsByID[uid] = zdo;
        return zdo;
    }

    public ZDO GetZDO(ZDOID id)
    {
        if (id.IsNone()) return null;
        return m_objectsByID.TryGetValue(id, out ZDO z) ? z : null;
    }

    public void DestroyZDO(ZDO zdo)
    {
        if (zdo == null || !zdo.IsValid()) return;
        m_objectsByID.Remove(zdo.m_uid);
        m_onZDODestroyed?.Invoke(zdo);
        zdo.Reset();
    }

    /// <summary>
    /// Both overloads only count the call when the ZDO exists. The game's ZDOMan queues the ZDO to
    /// be sent to peers right away.
    /// </summary>
    public void ForceSendZDO(ZDOID id) { if (GetZDO(id) != null) m_forceSent++; }
    public void ForceSendZDO(long peerID, ZDOID id) { if (GetZDO(id) != null) m_forceSent++; }

    /// <summary>Adds every ZDO of the prefab; returns true once the scan is complete.</summary>
    public bool GetAllZDOsWithPrefabIterative(string prefab, List<ZDO> zdos, ref int index)
    {
        // The game walks the sectors from the index over several calls (callers start at 1); the stand-in has
        // no sectors, so one call visits every ZDO and reports the walk complete.
        int hash = prefab.GetStableHashCode();
        foreach (ZDO z in m_objectsByID.Values) if (z.GetPrefab() == hash && z.IsValid()) zdos.Add(z);
        index++;
        return true;
    }

    public List<ZDO> GetAllZDOs() => new List<ZDO>(m_objectsByID.Values);
    public int NrOfObjects() => m_objectsByID.Count;

    /// <summary>Snapshots the persistent ZDOs for a world save.</summary>
    public void PrepareSave()
    {
        m_saveData = new List<byte[]>();
        foreach (ZDO z in m_objectsByID.Values)
        {
            if (!z.Persistent) continue;
            ZPackage p = new ZPackage(); z.Serialize(p); m_saveData.Add(p.GetArray());
        }
    }

    public int SavedCount() => m_saveData?.Count ?? 0;

    /// <summary>Writes the last save snapshot to the world file.</summary>
    internal void Write(BinaryWriter writer)
    {
        writer.Write(m_saveData?.Count ?? 0);
        foreach (byte[] data in m_saveData ?? new List<byte[]>()) { writer.Write(data.Length); writer.Write(data); }
    }

    /// <summary>Reads the ZDOs of a saved world; the server owns them again in the new session.</summary>
    internal void Load(BinaryReader reader)
    {
        int count = reader.ReadInt32();
        for (int i = 0; i < count; i++)
        {
            ZDO zdo = new ZDO();
            zdo.Deserialize(new ZPackage(reader.ReadBytes(reader.ReadInt32())));
            zdo.SetOwnerInternal(s_sessionID);
            m_objectsByID[zdo.m_uid] = zdo;
        }
    }
}

/// <summary>The network manager. Here the process always runs the server and hosts the local player.</summary>
public class ZNet : MonoBehaviour
{
    public enum ConnectionStatus
    {
        None, Connecting, Connected, ErrorVersion, ErrorDisconnected, ErrorConnectFailed, ErrorPassword,
        ErrorAlreadyConnected, ErrorBanned, ErrorFull, ErrorPlatformExcluded, ErrorCrossplayPrivilege, ErrorKicked
    }

    public struct PlayerInfo
    {
        public string m_name;
        public ZDOID m_characterID;
    }

    private static ZNet m_instance;
    public static ZNet instance => m_instance;

    private static bool m_isServer = true;
    private static World m_world;
    private static ConnectionStatus m_connectionStatus = ConnectionStatus.None;

    private ZDOMan m_zdoMan;
    private ZRoutedRpc m_routedRpc;
    private double m_netTime = 2040.0;
    private ZDOID m_characterID = ZDOID.None;
    private Vector3 m_referencePosition = Vector3.zero;
    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    private readonly List<PlayerInfo> m_players = new List<PlayerInfo>();
    private readonly List<string> m_adminList = new List<string>();

    public static void SetServer(bool server, World world)
    {
        m_isServer = server;
        m_world = world;
    }

    private void Awake()
    {
        m_instance = this;
        m_routedRpc = new ZRoutedRpc(m_isServer);
        m_zdoMan = new ZDOMan(10);
        m_routedRpc.SetUID(ZDOMan.GetSessionID());
        m_adminList.Add(ZDOMan.GetSessionID().ToString());
        if (m_isServer) m_connectionStatus = ConnectionStatus.Connected;
        if (m_isServer && m_world?.m_dbPath != null && File.Exists(m_world.m_dbPath))
        {
            using BinaryReader reader = new BinaryReader(File.OpenRead(m_world.m_dbPath));
            m_netTime = reader.ReadDouble();
            m_zdoMan.Load(reader);
            Debug.Log("Loaded world " + m_world.m_name + ": " + m_zdoMan.NrOfObjects() + " objects, time " + m_netTime.ToString("0.0"));
        }
    }

    private void Start()
    {
        Debug.Log("ZNet Start: server=" + m_isServer + " world=" + (m_world?.m_name ?? "") + " uid=" + GetWorldUID());
    }

    private void Update()
    {
        if (!m_isServer) return;
        m_netTime += Time.deltaTime;
        UpdatePlayerList();
    }

    private void OnDestroy()
    {
        if (m_instance == this) m_instance = null;
    }

    private void UpdatePlayerList()
    {
        m_players.Clear();
        ZDO zdo = m_zdoMan?.GetZDO(m_characterID);
        if (zdo != null)
        {
            string name = zdo.GetString(ZDOVars.s_playerName, "");
            m_players.Add(new PlayerInfo { m_name = name, m_characterID = m_characterID });
        }
        foreach (ZNetPeer peer in m_peers)
            if (peer.IsReady())
                m_players.Add(new PlayerInfo { m_name = peer.m_playerName, m_characterID = peer.m_characterID });
    }

    /// <summary>A client connection (a process-local peer joining through Game.Boot.Join).</summary>
    internal void OnNewConnection(ZNetPeer peer)
    {
        m_peers.Add(peer);
        m_routedRpc.AddPeer(peer);
    }

    internal void Part(long uid) => m_peers.RemoveAll(p => p.m_uid == uid);

    internal void RouteToPeers(ZRoutedRpc.RoutedRPCData data)
    {
        foreach (ZNetPeer peer in m_peers)
            if (peer.IsReady() && (data.m_targetPeerID == ZRoutedRpc.Everybody || data.m_targetPeerID == peer.m_uid) && peer.m_rpc != null)
            {
                ZPackage pkg = new ZPackage(); data.Serialize(pkg); peer.m_rpc.Invoke("RoutedRPC", pkg);
            }
    }

    public void Shutdown(bool save = true)
    {
        Debug.Log("ZNet Shutdown");
        if (save) Save();
        m_peers.Clear();
        m_connectionStatus = ConnectionStatus.None;
        enabled = false;
    }

    public void Save()
    {
        if (!m_isServer || m_zdoMan == null) return;
        m_zdoMan.PrepareSave();
        if (m_world?.m_dbPath == null) return;
        Directory.CreateDirectory(Path.GetDirectoryName(m_world.m_dbPath));
        using (BinaryWriter writer = new BinaryWriter(File.Create(m_world.m_dbPath)))
        {
            writer.Write(m_netTime);
            m_zdoMan.Write(writer);
        }
        Debug.Log("World saved: " + m_world.m_dbPath + " (" + m_zdoMan.SavedCount() + " objects)");
    }

    public bool IsServer() => m_isServer;
    public long GetWorldUID() => m_world?.m_uid ?? 0L;
    public DateTime GetTime() => new DateTime((long)(m_netTime * 1000.0 * 10000.0));
    public double GetTimeSeconds() => m_netTime;
    public List<ZNetPeer> GetConnectedPeers() => m_peers.FindAll(p => p.IsReady());
    public ZNetPeer GetPeer(long uid) => m_peers.Find(p => p.m_uid == uid);
    public ZNetPeer GetServerPeer() => m_isServer ? null : m_peers.Find(p => p.m_server);
    public List<PlayerInfo> GetPlayerList() => m_players;
    public static ConnectionStatus GetConnectionStatus() => m_instance != null && m_instance.IsServer() ? ConnectionStatus.Connected : m_connectionStatus;
    public bool IsAdmin(long uid) => uid == ZDOMan.GetSessionID() || m_adminList.Contains(uid.ToString());
    /// <summary>
    /// This returns true exactly when the process runs as the server. The game also returns true
    /// for a client whose player is on the server's admin list.
    /// </summary>
    public bool LocalPlayerIsAdminOrHost() => m_isServer;
    public void SetCharacterID(ZDOID id) { m_characterID = id; UpdatePlayerList(); }
    public void SetReferencePosition(Vector3 pos) => m_referencePosition = pos;
    public Vector3 GetReferencePosition() => m_referencePosition;
}

/// <summary>Ties a GameObject to its ZDO and carries the object's RPCs.</summary>
public class ZNetView : MonoBehaviour
{
    public static ZDO m_initZDO;
    public static bool m_useInitZDO;
    public static bool m_forceDisableInit;

    public bool m_persistent;
    public bool m_distant;
    public bool m_syncInitialScale;

    private ZDO m_zdo;
    private readonly Dictionary<int, RpcMethod> m_functions = new Dictionary<int, RpcMethod>();

    private void Awake()
    {
        if (m_forceDisableInit || ZDOMan.instance == null)
        {
            Destroy(this);
            return;
        }
        if (m_useInitZDO)
        {
            m_zdo = m_initZDO;
            m_initZDO = null;
            m_useInitZDO = false;
            if (m_zdo == null) return;
            m_zdo.Created = true;
            transform.position = m_zdo.GetPosition();
            transform.rotation = m_zdo.GetRotation();
            if (m_syncInitialScale)
            {
                Vector3 scale = m_zdo.GetVec3(ZDOVars.s_scaleHash, Vector3.zero);
                if (scale != Vector3.zero) transform.localScale = scale;
                else
                {
                    float s = m_zdo.GetFloat(ZDOVars.s_scaleScalarHash, transform.localScale.x);
                    transform.localScale = new Vector3(s, s, s);
                }
            }
        }
        else
        {
            string prefabName = Utils.GetPrefabName(gameObject);
            m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, prefabName.GetStableHashCode());
            m_zdo.Persistent = m_persistent;
            m_zdo.Distant = m_distant;
            m_zdo.SetRotation(transform.rotation);
            if (m_syncInitialScale) SyncScale();
        }
        if (ZNetScene.instance != null) ZNetScene.instance.AddInstance(m_zdo, this);
    }

    private void OnDestroy()
    {
        if (m_zdo != null && ZNetScene.instance != null) ZNetScene.instance.RemoveInstance(m_zdo, this);
    }

    private void SyncScale()
    {
        Vector3 s = transform.localScale;
        if (Mathf.Approximately(s.x, s.y) && Mathf.Approximately(s.x, s.z)) m_zdo.Set(ZDOVars.s_scaleScalarHash, s.x);
        else m_zdo.Set(ZDOVars.s_scaleHash, s);
    }

    public void SetLocalScale(Vector3 scale)
    {
        if (transform.localScale == scale) return;
        transform.localScale = scale;
        if (m_zdo != null && m_syncInitialScale && IsOwner()) SyncScale();
    }

    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null && m_zdo.IsValid();
    public void ResetZDO() => m_zdo = null;
    public bool IsOwner() => IsValid() && m_zdo.IsOwner();

    public void Register(string name, Action<long> f) => m_functions.Add(name.GetStableHashCode(), new RpcMethod(f));
    public void Register<T>(string name, Action<long, T> f) => m_functions.Add(name.GetStableHashCode(), new RpcMethod(f));
    public void Register<T, U>(string name, Action<long, T, U> f) => m_functions.Add(name.GetStableHashCode(), new RpcMethod(f));
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) => m_functions.Add(name.GetStableHashCode(), new RpcMethod(f));
    public void Register<T, U, V, B>(string name, Action<long, T, U, V, B> f) => m_functions.Add(name.GetStableHashCode(), new RpcMethod(f));
    public void Register<T, U, V, B, K>(string name, Action<long, T, U, V, B, K> f) => m_functions.Add(name.GetStableHashCode(), new RpcMethod(f));
    public void Unregister(string name) => m_functions.Remove(name.GetStableHashCode());

    public void HandleRoutedRPC(ZRoutedRpc.RoutedRPCData rpcData)
    {
        if (m_functions.TryGetValue(rpcData.m_methodHash, out RpcMethod m))
        {
            rpcData.m_parameters.SetPos(0);
            m.Invoke(rpcData.m_senderPeerID, rpcData.m_parameters);
        }
    }

    public void InvokeRPC(long targetID, string method, params object[] parameters)
    {
        if (!IsValid()) return;
        ZRoutedRpc.instance?.InvokeRoutedRPC(targetID, m_zdo.m_uid, method, parameters);
    }

    public void InvokeRPC(string method, params object[] parameters)
    {
        if (!IsValid()) return;
        ZRoutedRpc.instance?.InvokeRoutedRPC(m_zdo.GetOwner(), m_zdo.m_uid, method, parameters);
    }
}

/// <summary>Registers the network prefabs and keeps a live object for every ZDO in the active area.</summary>
public class ZNetScene : MonoBehaviour
{
    private static ZNetScene s_instance;
    public static ZNetScene instance => s_instance;

    public List<GameObject> m_prefabs = new List<GameObject>();
    public List<GameObject> m_nonNetViewPrefabs = new List<GameObject>();

    private Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    private Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();
    private GameObject m_netSceneRoot;
    private readonly List<ZDO> m_tempCurrentObjects = new List<ZDO>();
    private readonly List<ZDO> m_tempCurrentDistantObjects = new List<ZDO>();
    private const int ActiveArea = 2;

    private void Awake()
    {
        s_instance = this;
        foreach (GameObject prefab in m_prefabs) if (prefab) m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
        foreach (GameObject prefab in m_nonNetViewPrefabs) if (prefab) m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
        if (ZDOMan.instance != null) ZDOMan.instance.m_onZDODestroyed += OnZDODestroyed;
        m_netSceneRoot = new GameObject("_NetSceneRoot");
    }

    private void OnDestroy()
    {
        if (s_instance == this) s_instance = null;
        if (ZDOMan.instance != null) ZDOMan.instance.m_onZDODestroyed -= OnZDODestroyed;
        if (m_netSceneRoot) UnityEngine.Object.Destroy(m_netSceneRoot);
    }

    public void Shutdown()
    {
        foreach (ZNetView view in new List<ZNetView>(m_instances.Values))
        {
            if (!view) continue;
            view.ResetZDO();
            UnityEngine.Object.Destroy(view.gameObject);
        }
        m_instances.Clear();
        enabled = false;
    }

    internal void AddInstance(ZDO zdo, ZNetView nview) => m_instances[zdo] = nview;
    internal void RemoveInstance(ZDO zdo, ZNetView nview)
    {
        if (m_instances.TryGetValue(zdo, out ZNetView v) && v == nview) m_instances.Remove(zdo);
    }

    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out GameObject p) ? p : null;
    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());

    public GameObject FindInstance(ZDOID id)
    {
        ZDO zdo = ZDOMan.instance?.GetZDO(id);
        if (zdo == null) return null;
        ZNetView view = FindInstance(zdo);
        return view ? view.gameObject : null;
    }

    public ZNetView FindInstance(ZDO zdo) => zdo != null && m_instances.TryGetValue(zdo, out ZNetView v) ? v : null;

    public void Destroy(GameObject go)
    {
        ZNetView view = go.GetComponent<ZNetView>();
        if (view && view.GetZDO() != null)
        {
            ZDO zdo = view.GetZDO();
            view.ResetZDO();
            m_instances.Remove(zdo);
            if (zdo.IsOwner()) ZDOMan.instance?.DestroyZDO(zdo);
        }
        UnityEngine.Object.Destroy(go);
    }

    private void OnZDODestroyed(ZDO zdo)
    {
        if (!m_instances.TryGetValue(zdo, out ZNetView view)) return;
        m_instances.Remove(zdo);
        if (view)
        {
            view.ResetZDO();
            UnityEngine.Object.Destroy(view.gameObject);
        }
    }

    /// <summary>
    /// Nothing here destroys an instance once its ZDO leaves the active area. The game's ZNetScene
    /// also removes objects that fall outside the area as it updates.
    /// </summary>
    private void Update()
    {
        if (ZDOMan.instance == null || ZNet.instance == null) return;
        m_tempCurrentObjects.Clear();
        m_tempCurrentDistantObjects.Clear();
        Vector2i center = ZoneSystemMath.GetZone(ZNet.instance.GetReferencePosition());
        foreach (ZDO zdo in ZDOMan.instance.GetAllZDOs())
        {
            Vector2i zone = zdo.GetSector();
            int d = Math.Max(Math.Abs(zone.x - center.x), Math.Abs(zone.y - center.y));
            if (d <= ActiveArea) m_tempCurrentObjects.Add(zdo);
            else if (zdo.Distant) m_tempCurrentDistantObjects.Add(zdo);
        }
        CreateObjects(m_tempCurrentObjects, m_tempCurrentDistantObjects);
    }

    public void CreateObjects(List<ZDO> currentNearObjects, List<ZDO> currentDistantObjects)
    {
        foreach (ZDO zdo in currentNearObjects)
        {
            if (!zdo.IsValid() || m_instances.ContainsKey(zdo)) continue;
            CreateObject(zdo);
        }
        int created = 0;
        // Distant objects are created with no per-frame limit here. The game caps how many objects
        // CreateObjects instantiates in one frame and spreads the rest over later frames.
        CreateDistantObjects(currentDistantObjects, int.MaxValue, ref created);
    }

    private void CreateDistantObjects(List<ZDO> objects, int maxCreatedPerFrame, ref int created)
    {
        foreach (ZDO zdo in objects)
        {
            if (created >= maxCreatedPerFrame) return;
            if (!zdo.IsValid() || m_instances.ContainsKey(zdo)) continue;
            if (CreateObject(zdo)) created++;
        }
    }

    private GameObject CreateObject(ZDO zdo)
    {
        GameObject prefab = GetPrefab(zdo.GetPrefab());
        if (prefab == null) return null;
        ZNetView.m_initZDO = zdo;
        ZNetView.m_useInitZDO = true;
        GameObject go;
        try
        {
            go = UnityEngine.Object.Instantiate<GameObject>(prefab, zdo.GetPosition(), zdo.GetRotation());
            // An inactive prefab's ZNetView never woke, so nothing took the ZDO.
            if (ZNetView.m_initZDO != null) Debug.LogWarning("ZDO " + zdo.m_uid + " not used when creating object " + prefab.name);
        }
        finally
        {
            ZNetView.m_useInitZDO = false;
            ZNetView.m_initZDO = null;
        }
        if (!go.GetComponent<ZNetView>()) m_instances.Remove(zdo);
        return go;
    }
}

internal static class ZoneSystemMath
{
    public static Vector2i GetZone(Vector3 point) =>
        new Vector2i(Mathf.FloorToInt((point.x + 32f) / 64f), Mathf.FloorToInt((point.z + 32f) / 64f));
}
