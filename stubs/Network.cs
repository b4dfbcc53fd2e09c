// A plain stand-in for the game's (Valheim's) world data and network: ZDOs and their packages, the
// scene that makes objects for them, zones and remote calls. One process plays every peer; nothing
// goes over a network.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

public static class StringExtensionMethods
{
    /// <summary>A hash that stays the same from run to run, unlike string.GetHashCode.</summary>
    public static int GetStableHashCode(this string text)
    {
        unchecked
        {
            var hash = 5381;
            foreach (var c in text)
                hash = (hash * 33) ^ c;
            return hash;
        }
    }
}

public readonly record struct Vector2i(int x, int y);

public readonly record struct ZDOID(long UserID, uint ID)
{
    public override string ToString() => UserID + ":" + ID;
}

public struct SimulationDistance
{
    public int m_nearArea;
    public int m_distantArea;
    public bool m_includeDistant;

    public SimulationDistance(int nearArea, int distantArea, bool includeDistant)
    {
        m_nearArea = nearArea;
        m_distantArea = distantArea;
        m_includeDistant = includeDistant;
    }
}

public static class ZDOVars
{
    public static readonly int s_tamed = "tamed".GetStableHashCode();
    public static readonly int s_tamedName = "TamedName".GetStableHashCode();
    public static readonly int s_level = "level".GetStableHashCode();
    public static readonly int s_follow = "follow".GetStableHashCode();
    public static readonly int s_patrol = "patrol".GetStableHashCode();
    public static readonly int s_patrolPoint = "patrolPoint".GetStableHashCode();
    public static readonly int s_stack = "stack".GetStableHashCode();
    public static readonly int s_dataCount = "dataCount".GetStableHashCode();
}

public class ZPackage
{
    readonly MemoryStream m_stream = new MemoryStream();
    readonly BinaryWriter m_writer;
    readonly BinaryReader m_reader;

    public ZPackage()
    {
        m_writer = new BinaryWriter(m_stream);
        m_reader = new BinaryReader(m_stream);
    }

    public ZPackage(byte[] data) : this()
    {
        m_stream.Write(data, 0, data.Length);
        m_stream.Position = 0;
    }

    public byte[] GetArray() => m_stream.ToArray();

    public void Write(byte value) => m_writer.Write(value);
    public void Write(int value) => m_writer.Write(value);
    public void Write(long value) => m_writer.Write(value);
    public void Write(string value) => m_writer.Write(value);

    public void Write(Vector3 value)
    {
        m_writer.Write(value.x);
        m_writer.Write(value.y);
        m_writer.Write(value.z);
    }

    public void Write(IDictionary<string, string> data)
    {
        Write(data.Count);
        foreach (var pair in data)
        {
            Write(pair.Key);
            Write(pair.Value);
        }
    }

    public byte ReadByte() => m_reader.ReadByte();
    public int ReadInt() => m_reader.ReadInt32();
    public long ReadLong() => m_reader.ReadInt64();
    public string ReadString() => m_reader.ReadString();
    public Vector3 ReadVector3() => new Vector3(m_reader.ReadSingle(), m_reader.ReadSingle(), m_reader.ReadSingle());

    public void ReadDictionary(IDictionary<string, string> into)
    {
        for (var count = ReadInt(); count > 0; count--)
            into[ReadString()] = ReadString();
    }
}

/// <summary>One object's data in the world: its prefab, place, owner and values by key hash.</summary>
public class ZDO
{
    const byte FormatVersion = 1;
    const byte PersistentFlag = 1;

    public ZDOID m_uid;
    public bool Persistent;
    /// <summary>Whether the scene has made an object for it.</summary>
    public bool Created;
    long m_owner;
    int m_prefab;
    Vector3 m_position;
    readonly Dictionary<int, object> m_values = new Dictionary<int, object>();

    public ZDO(ZDOID uid, int prefab, Vector3 position, long owner)
    {
        m_uid = uid;
        m_prefab = prefab;
        m_position = position;
        m_owner = owner;
    }

    public bool IsOwner() => m_owner == ZDOMan.GetSessionID();
    public long GetOwner() => m_owner;
    public void SetOwner(long owner) => m_owner = owner;
    public int GetPrefab() => m_prefab;
    public Vector3 GetPosition() => m_position;
    public void SetPosition(Vector3 position) => m_position = position;

    T Get<T>(int hash, T defaultValue) => m_values.TryGetValue(hash, out var value) && value is T found ? found : defaultValue;
    public bool GetBool(int hash) => Get(hash, 0) != 0;
    public int GetInt(int hash, int defaultValue = 0) => Get(hash, defaultValue);
    public long GetLong(int hash, long defaultValue) => Get(hash, defaultValue);
    public string GetString(int hash, string defaultValue) => Get(hash, defaultValue);

    public void Set(int hash, int value) => m_values[hash] = value;
    public void Set(int hash, long value) => m_values[hash] = value;
    public void Set(int hash, bool value) => m_values[hash] = value ? 1 : 0;
    public void Set(int hash, string value) => m_values[hash] = value;
    public void Set(int hash, Vector3 value) => m_values[hash] = value;
    public void Set(string name, long value) => Set(name.GetStableHashCode(), value);

    /// <summary>A version byte and a flags byte, the prefab hash, then every value with its type.</summary>
    public void Serialize(ZPackage pkg)
    {
        pkg.Write(FormatVersion);
        pkg.Write(Persistent ? PersistentFlag : (byte)0);
        pkg.Write(m_prefab);
        pkg.Write(m_values.Count);
        foreach (var pair in m_values)
        {
            pkg.Write(pair.Key);
            switch (pair.Value)
            {
                case int number: pkg.Write((byte)0); pkg.Write(number); break;
                case long number: pkg.Write((byte)1); pkg.Write(number); break;
                case string text: pkg.Write((byte)2); pkg.Write(text); break;
                case Vector3 vector: pkg.Write((byte)3); pkg.Write(vector); break;
            }
        }
    }

    public void Deserialize(ZPackage pkg)
    {
        pkg.ReadByte();
        Persistent = (pkg.ReadByte() & PersistentFlag) != 0;
        m_prefab = pkg.ReadInt();
        for (var count = pkg.ReadInt(); count > 0; count--)
        {
            var hash = pkg.ReadInt();
            switch (pkg.ReadByte())
            {
                case 0: m_values[hash] = pkg.ReadInt(); break;
                case 1: m_values[hash] = pkg.ReadLong(); break;
                case 2: m_values[hash] = pkg.ReadString(); break;
                default: m_values[hash] = pkg.ReadVector3(); break;
            }
        }
    }
}

/// <summary>Every ZDO of the world, and what this session sends of them to the server.</summary>
public class ZDOMan
{
    public static ZDOMan instance;

    readonly long m_sessionID = System.Random.Shared.NextInt64(1, long.MaxValue);
    uint m_nextUid;
    readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    readonly HashSet<ZDOID> m_forceSend = new HashSet<ZDOID>();
    readonly HashSet<ZDOID> m_sent = new HashSet<ZDOID>();

    public static long GetSessionID() => instance.m_sessionID;

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        var zdo = new ZDO(new ZDOID(m_sessionID, ++m_nextUid), prefabHash, position, m_sessionID);
        m_objectsByID[zdo.m_uid] = zdo;
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) => m_objectsByID.TryGetValue(id, out var zdo) ? zdo : null;

    /// <summary>Only the owner may destroy a ZDO.</summary>
    public void DestroyZDO(ZDO zdo)
    {
        if (zdo.IsOwner())
            m_objectsByID.Remove(zdo.m_uid);
    }

    /// <summary>Queues the ZDO for the next send step.</summary>
    public void ForceSendZDO(ZDOID id) => m_forceSend.Add(id);

    /// <summary>The send step: what was queued goes to the server, and is recorded as sent.</summary>
    public void SendZDOs()
    {
        m_sent.UnionWith(m_forceSend);
        m_forceSend.Clear();
    }

    public bool IsSent(ZDOID id) => m_sent.Contains(id);

    /// <summary>
    /// The ZDOs within the near area of zones around the sector, and those only within the distant
    /// area when the distant ones are asked for.
    /// </summary>
    public void FindSectorObjects(Vector2i sector, SimulationDistance area, List<ZDO> sectorObjects, List<ZDO> distantSectorObjects)
    {
        foreach (var zdo in m_objectsByID.Values)
        {
            var zone = ZoneSystem.GetZone(zdo.GetPosition());
            var distance = Math.Max(Math.Abs(zone.x - sector.x), Math.Abs(zone.y - sector.y));
            if (distance <= area.m_nearArea)
                sectorObjects.Add(zdo);
            else if (area.m_includeDistant && distance <= area.m_distantArea)
                distantSectorObjects.Add(zdo);
        }
    }
}

public class ZNet
{
    public static ZNet instance;

    public bool m_isServer;
    public long m_worldUid;
    public double m_netTime;

    public bool IsServer() => m_isServer;
    public long GetWorldUID() => m_worldUid;
    public double GetTimeSeconds() => m_netTime;
}

/// <summary>The world in square zones, with flat ground and nothing built on it.</summary>
public class ZoneSystem
{
    public const float ZoneSize = 64f;
    public static ZoneSystem instance;

    public float m_groundHeight;
    public readonly HashSet<Vector2i> m_loadedZones = new HashSet<Vector2i>();
    public readonly Dictionary<string, Vector3> m_locationIcons = new Dictionary<string, Vector3>();

    public static Vector2i GetZone(Vector3 point) =>
        new Vector2i((int)Math.Floor(point.x / ZoneSize), (int)Math.Floor(point.z / ZoneSize));

    public bool IsZoneLoaded(Vector2i zone) => m_loadedZones.Contains(zone);
    public bool GetLocationIcon(string name, out Vector3 pos) => m_locationIcons.TryGetValue(name, out pos);

    public bool GetSolidHeight(Vector3 p, out float height, int heightMargin)
    {
        height = m_groundHeight;
        return true;
    }

    public float GetGroundHeight(Vector3 p) => m_groundHeight;
}

/// <summary>Makes an object of its prefab for each ZDO around the local player.</summary>
public class ZNetScene
{
    public static ZNetScene instance;

    public readonly List<GameObject> m_prefabs = new List<GameObject>();
    public readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();
    readonly List<ZDO> m_tempNear = new List<ZDO>();
    readonly List<ZDO> m_tempDistant = new List<ZDO>();

    /// <summary>The scene's frame.</summary>
    public void Update()
    {
        m_tempNear.Clear();
        m_tempDistant.Clear();
        ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(Player.m_localPlayer.transform.position),
            new SimulationDistance(1, 2, true), m_tempNear, m_tempDistant);
        CreateObjects(m_tempNear, m_tempDistant);
    }

    void CreateObjects(List<ZDO> currentNearObjects, List<ZDO> currentDistantObjects)
    {
        foreach (var zdos in new[] { currentNearObjects, currentDistantObjects })
        {
            foreach (var zdo in zdos)
            {
                var prefab = GetPrefab(zdo.GetPrefab());
                if (prefab == null || m_instances.ContainsKey(zdo))
                    continue;
                ZNetView.m_initZDO = zdo;
                m_instances[zdo] = UnityEngine.Object.Instantiate(prefab, zdo.GetPosition()).GetComponent<ZNetView>();
                zdo.Created = true;
            }
        }
    }

    public ZNetView FindInstance(ZDO zdo) => m_instances.TryGetValue(zdo, out var view) ? view : null;
    public GameObject GetPrefab(int hash) => m_prefabs.Find(prefab => prefab.name.GetStableHashCode() == hash);
    public bool IsPrefabZDOValid(ZDO zdo) => GetPrefab(zdo.GetPrefab()) != null;

    /// <summary>The point's zone is loaded and every object of it that can be made is made.</summary>
    public bool IsAreaReady(Vector3 point)
    {
        var zone = ZoneSystem.GetZone(point);
        if (!ZoneSystem.instance.IsZoneLoaded(zone))
            return false;
        var zdos = new List<ZDO>();
        ZDOMan.instance.FindSectorObjects(zone, new SimulationDistance(1, 0, false), zdos, null);
        return zdos.TrueForAll(zdo => !IsPrefabZDOValid(zdo) || FindInstance(zdo) != null);
    }
}

/// <summary>An object's link to its ZDO, and its remote calls.</summary>
public class ZNetView : MonoBehaviour
{
    public const long Everybody = 0L;
    /// <summary>The ZDO that the scene hands to the next view that wakes up.</summary>
    public static ZDO m_initZDO;

    ZDO m_zdo;
    Dictionary<string, Delegate> m_functions;

    void Awake()
    {
        m_zdo = m_initZDO;
        m_initZDO = null;
        m_functions = new Dictionary<string, Delegate>();
    }

    void OnDestroy()
    {
        if (m_zdo == null)
            return;
        ZNetScene.instance.m_instances.Remove(m_zdo);
        m_zdo.Created = false;
    }

    public bool IsValid() => m_zdo != null;
    public bool IsOwner() => m_zdo != null && m_zdo.IsOwner();
    public ZDO GetZDO() => m_zdo;
    public void ClaimOwnership() => m_zdo.SetOwner(ZDOMan.GetSessionID());
    public void ResetZDO() => m_zdo = null;

    public void Register(string name, Action<long> function) => m_functions[name] = function;
    public void Register<T>(string name, Action<long, T> function) => m_functions[name] = function;

    /// <summary>
    /// This process is every peer: the call runs here, with this peer as its sender, when it is meant
    /// for everybody or for this peer.
    /// </summary>
    public void InvokeRPC(long targetID, string method, params object[] parameters)
    {
        var sender = ZDOMan.GetSessionID();
        if (targetID != Everybody && targetID != sender)
            return;
        var arguments = new object[parameters.Length + 1];
        arguments[0] = sender;
        parameters.CopyTo(arguments, 1);
        m_functions[method].DynamicInvoke(arguments);
    }
}
