// Stand-in for Valheim's networking (assembly_valheim), not the real game: just enough for
// PortalSelector to run here. One process is the server and its only client; no network opens.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

public struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = default;

    public ZDOID(long userID, uint id)
    {
        UserID = userID;
        ID = id;
    }

    public long UserID { get; }
    public uint ID { get; }

    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;
    public override bool Equals(object obj) => obj is ZDOID other && Equals(other);
    public override int GetHashCode() => HashCode.Combine(UserID, ID);
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public override string ToString() => UserID + ":" + ID;
}

public static class ZDOVars
{
    public static readonly int s_tag = ZDO.Hash("tag");
}

public static class ZDOExtraData
{
    public enum ConnectionType { None, Portal }
}

/// <summary>A networked object's data: values by name (stored under the name's hash),
/// position, rotation, prefab, owner and its connections.</summary>
public class ZDO
{
    public ZDOID m_uid;
    private readonly Dictionary<int, object> _values = new Dictionary<int, object>();
    private readonly Dictionary<ZDOExtraData.ConnectionType, ZDOID> _connections = new Dictionary<ZDOExtraData.ConnectionType, ZDOID>();
    private Vector3 _position;
    private Quaternion _rotation = Quaternion.identity;

    internal ZDO(ZDOID id, string prefab, Vector3 position, long owner)
    {
        m_uid = id;
        Prefab = prefab;
        _position = position;
        Owner = owner;
    }

    internal string Prefab { get; }
    internal long Owner { get; }

    // FNV-1a over the characters: the same number for the same name in every run.
    internal static int Hash(string name)
    {
        uint h = 2166136261;
        foreach (char c in name) h = (h ^ c) * 16777619;
        return (int)h;
    }

    private T Get<T>(int hash, T defaultValue) => _values.TryGetValue(hash, out object v) && v is T t ? t : defaultValue;

    public string GetString(int hash, string defaultValue = "") => Get(hash, defaultValue);
    public string GetString(string name, string defaultValue = "") => Get(Hash(name), defaultValue);
    public long GetLong(string name, long defaultValue = 0L) => Get(Hash(name), defaultValue);
    public Vector3 GetVec3(string name, Vector3 defaultValue) => Get(Hash(name), defaultValue);
    public Quaternion GetQuaternion(string name, Quaternion defaultValue) => Get(Hash(name), defaultValue);
    public void Set(int hash, string value) => _values[hash] = value;
    public void Set(string name, string value) => _values[Hash(name)] = value;
    public void Set(string name, long value) => _values[Hash(name)] = value;
    public void Set(string name, Vector3 value) => _values[Hash(name)] = value;
    public void Set(string name, Quaternion value) => _values[Hash(name)] = value;

    public Vector3 GetPosition() => _position;
    public Quaternion GetRotation() => _rotation;
    public void SetRotation(Quaternion rotation) => _rotation = rotation;

    public ZDOID GetConnectionZDOID(ZDOExtraData.ConnectionType type)
        => _connections.TryGetValue(type, out ZDOID id) ? id : ZDOID.None;

    public void SetConnection(ZDOExtraData.ConnectionType type, ZDOID target) => _connections[type] = target;
}

public class ZDOMan
{
    private const int ScanBatch = 64;
    private readonly List<ZDO> _objects = new List<ZDO>();
    private readonly Dictionary<ZDOID, ZDO> _byId = new Dictionary<ZDOID, ZDO>();
    private readonly long _sessionID;
    private uint _nextId = 1;

    public ZDOMan(long sessionID)
    {
        _sessionID = sessionID;
        instance = this;
    }

    public static ZDOMan instance { get; private set; }
    public static long GetSessionID() => instance._sessionID;
    internal IReadOnlyList<ZDO> Objects => _objects;

    /// <summary>A new object's data, owned by this peer.</summary>
    public ZDO CreateNewZDO(Vector3 position, string prefab)
    {
        var zdo = new ZDO(new ZDOID(_sessionID, _nextId++), prefab, position, _sessionID);
        _objects.Add(zdo);
        _byId[zdo.m_uid] = zdo;
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) => _byId.TryGetValue(id, out ZDO zdo) ? zdo : null;

    /// <summary>Adds the next batch of ZDOs of that prefab; true once every ZDO was looked at.</summary>
    public bool GetAllZDOsWithPrefabIterative(string prefab, List<ZDO> zdos, ref int index)
    {
        int end = Math.Min(index + ScanBatch, _objects.Count);
        for (; index < end; index++)
        {
            if (_objects[index].Prefab == prefab) zdos.Add(_objects[index]);
        }
        return index >= _objects.Count;
    }
}

/// <summary>A real byte buffer. A package that crosses a call arrives as a copy read from its start.</summary>
public class ZPackage
{
    private readonly MemoryStream _stream = new MemoryStream();
    private readonly BinaryWriter _writer;
    private readonly BinaryReader _reader;

    public ZPackage()
    {
        _writer = new BinaryWriter(_stream);
        _reader = new BinaryReader(_stream);
    }

    public ZPackage(byte[] data) : this()
    {
        _stream.Write(data, 0, data.Length);
        _stream.Position = 0;
    }

    public byte[] GetArray() => _stream.ToArray();
    internal static object Cross(object arg) => arg is ZPackage p ? new ZPackage(p.GetArray()) : arg;

    public void Write(int data) => _writer.Write(data);
    public void Write(bool data) => _writer.Write(data);
    public void Write(string data) => _writer.Write(data);

    public void Write(ZDOID id)
    {
        _writer.Write(id.UserID);
        _writer.Write(id.ID);
    }

    public void Write(Vector3 v)
    {
        _writer.Write(v.x);
        _writer.Write(v.y);
        _writer.Write(v.z);
    }

    public void Write(Quaternion q)
    {
        Write(new Vector3(q.x, q.y, q.z));
        _writer.Write(q.w);
    }

    public int ReadInt() => _reader.ReadInt32();
    public bool ReadBool() => _reader.ReadBoolean();
    public string ReadString() => _reader.ReadString();
    public ZDOID ReadZDOID() => new ZDOID(_reader.ReadInt64(), _reader.ReadUInt32());
    public Vector3 ReadVector3() => new Vector3(_reader.ReadSingle(), _reader.ReadSingle(), _reader.ReadSingle());
    public Quaternion ReadQuaternion() => new Quaternion(_reader.ReadSingle(), _reader.ReadSingle(), _reader.ReadSingle(), _reader.ReadSingle());
}

/// <summary>Handlers by name, called with the sender's peer id and a copy of the argument.</summary>
internal sealed class RpcHandlers
{
    private readonly Dictionary<string, Action<long, object>> _handlers = new Dictionary<string, Action<long, object>>();

    public void Register<T>(string name, Action<long, T> handler) => _handlers[name] = (sender, arg) => handler(sender, (T)arg);

    public void Deliver(long sender, string name, object[] parameters)
    {
        if (_handlers.TryGetValue(name, out var handler)) handler(sender, ZPackage.Cross(parameters[0]));
    }
}

public class ZNet : MonoBehaviour
{
    private static long _lastSession;

    /// <summary>False when this game joined a server (the host's --client); set before Awake.</summary>
    public static bool m_startAsServer = true;
    private bool _isServer;

    public static ZNet instance { get; private set; }

    private void Awake()
    {
        instance = this;
        _isServer = m_startAsServer;
        long session = ++_lastSession;
        new ZDOMan(session);
        new ZRoutedRpc(session);
    }

    public bool IsServer() => _isServer;
}

/// <summary>Calls to a peer or to everybody. This process is the only peer online (as a server,
/// or as a client of a server that does not have the mod, so nothing there answers).</summary>
public class ZRoutedRpc
{
    public const long Everybody = 0L;
    private readonly RpcHandlers _handlers = new RpcHandlers();
    private readonly long _id;

    public ZRoutedRpc(long id)
    {
        _id = id;
        instance = this;
    }

    public static ZRoutedRpc instance { get; private set; }

    public void Register<T>(string name, Action<long, T> f) => _handlers.Register(name, f);

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        if (targetPeerID == Everybody || targetPeerID == _id) _handlers.Deliver(_id, methodName, parameters);
    }
}

public class ZNetView : MonoBehaviour
{
    internal static ZDO m_initZDO;
    private readonly RpcHandlers _handlers = new RpcHandlers();
    private ZDO _zdo;

    private void Awake()
    {
        _zdo = m_initZDO;
        m_initZDO = null;
    }

    public bool IsValid() => _zdo != null;
    public ZDO GetZDO() => _zdo;
    public bool IsOwner() => IsValid() && _zdo.Owner == ZDOMan.GetSessionID();
    public void Register<T>(string name, Action<long, T> f) => _handlers.Register(name, f);

    /// <summary>Delivered to the owner's handler; the owner is this peer or no one online.</summary>
    public void InvokeRPC(string method, params object[] parameters)
    {
        if (IsOwner()) _handlers.Deliver(ZDOMan.GetSessionID(), method, parameters);
    }
}

/// <summary>The prefabs by name and the objects made for the ZDOs: each is made with its
/// ZNetView first, holding the ZDO, then the prefab's own components.</summary>
public class ZNetScene : MonoBehaviour
{
    private static Font[] _fonts;
    private readonly Dictionary<string, GameObject> _prefabs = new Dictionary<string, GameObject>();
    private readonly Dictionary<ZDO, ZNetView> _instances = new Dictionary<ZDO, ZNetView>();

    public static ZNetScene instance { get; private set; }

    private void Awake()
    {
        instance = this;
        // The game's fonts, loaded with its assets.
        _fonts ??= new[] { new Font("AveriaSerifLibre-Bold"), new Font("Norsebold") };
        foreach (string name in new[] { "portal_wood", "portal_stone", "portal" })
        {
            var prefab = new GameObject(name);
            prefab.SetActive(false);
            prefab.AddComponent<ZNetView>();
            prefab.AddComponent<Piece>().m_icon = Sprite.Create(new Texture2D(64, 64) { name = name + " icon" }, new Rect(0f, 0f, 64f, 64f), Vector2.zero);
            prefab.AddComponent<TeleportWorld>().m_allowAllItems = name == "portal_stone";
            _prefabs[name] = prefab;
        }
    }

    public GameObject GetPrefab(string name) => _prefabs.TryGetValue(name, out GameObject prefab) ? prefab : null;
    public ZNetView FindInstance(ZDO zdo) => _instances.TryGetValue(zdo, out ZNetView view) ? view : null;

    private void Update()
    {
        foreach (ZDO zdo in ZDOMan.instance.Objects)
        {
            if (_instances.ContainsKey(zdo) || GetPrefab(zdo.Prefab) == null) continue;
            ZNetView.m_initZDO = zdo;
            GameObject go = Instantiate(GetPrefab(zdo.Prefab), zdo.GetPosition(), zdo.GetRotation());
            _instances[zdo] = go.GetComponent<ZNetView>();
        }
    }
}
