// Stand-in for the game's object data (ZDOID, ZDO, ZDOMan, ZDOVars, ZDOExtraData, SimulationDistance),
// the scene (ZNetScene, ZNetView), Vector2i and the stable string hash: only the members the plugin calls.
// ZDOs keep their values by key hash; ZDOMan holds them and finds them by prefab and by sector.
using System;
using System.Collections.Generic;
using UnityEngine;

public static class StringExtensionMethods
{
    /// <summary>Deterministic string hash (two interleaved djb2 streams), stable across runs and processes.</summary>
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            int a = 5381;
            int b = a;
            for (int i = 0; i < str.Length; i += 2)
            {
                a = ((a << 5) + a) ^ str[i];
                if (i == str.Length - 1) break;
                b = ((b << 5) + b) ^ str[i + 1];
            }
            return a + b * 1566083941;
        }
    }
}

public struct Vector2i : IEquatable<Vector2i>
{
    public static readonly Vector2i zero = new Vector2i(0, 0);
    public int x;
    public int y;

    public Vector2i(int x, int y) { this.x = x; this.y = y; }

    public bool Equals(Vector2i other) { return x == other.x && y == other.y; }
    public override bool Equals(object obj) { return obj is Vector2i v && Equals(v); }
    public override int GetHashCode() { return x * 73856093 ^ y * 19349663; }
    public static bool operator ==(Vector2i a, Vector2i b) { return a.Equals(b); }
    public static bool operator !=(Vector2i a, Vector2i b) { return !a.Equals(b); }
    public override string ToString() { return "(" + x + ", " + y + ")"; }
}

public struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = new ZDOID(0L, 0u);

    public long UserID { get; private set; }
    public uint ID { get; private set; }

    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }

    public bool IsNone() { return UserID == 0L && ID == 0u; }
    public bool Equals(ZDOID other) { return UserID == other.UserID && ID == other.ID; }
    public override bool Equals(object obj) { return obj is ZDOID z && Equals(z); }
    public override int GetHashCode() { return UserID.GetHashCode() ^ ID.GetHashCode(); }
    public static bool operator ==(ZDOID a, ZDOID b) { return a.Equals(b); }
    public static bool operator !=(ZDOID a, ZDOID b) { return !a.Equals(b); }
    public override string ToString() { return UserID + ":" + ID; }
}

/// <summary>How far around a sector to look: near area, distant area, whether distant objects count.</summary>
public struct SimulationDistance
{
    public int m_area;
    public int m_distantArea;
    public bool m_includeDistant;

    public SimulationDistance(int area, int distantArea, bool includeDistant)
    {
        m_area = area;
        m_distantArea = distantArea;
        m_includeDistant = includeDistant;
    }
}

public static class ZDOExtraData
{
    public enum ConnectionType : byte
    {
        None = 0,
        Portal = 1,
        SyncTransform = 2,
        Spawned = 3,
        Target = 16,
    }
}

/// <summary>The game's well-known ZDO keys.</summary>
public static class ZDOVars
{
    public static readonly int s_attachJointHash = "attachJoint".GetStableHashCode();
    public static readonly int s_attackers = "attackers".GetStableHashCode();
    public static readonly int s_bodyVelHash = "body_vel".GetStableHashCode();
    public static readonly int s_bodyAVelHash = "body_avel".GetStableHashCode();
    public static readonly int s_creator = "creator".GetStableHashCode();
    public static readonly int s_despawnInDay = "DespawnInDay".GetStableHashCode();
    public static readonly int s_health = "health".GetStableHashCode();
    public static readonly int s_maxHealth = "max_health".GetStableHashCode();
    public static readonly int s_item = "item".GetStableHashCode();
    public static readonly int s_items = "items".GetStableHashCode();
    public static readonly int s_level = "level".GetStableHashCode();
    public static readonly int s_overrideHoverName = "OverrideHoverName".GetStableHashCode();
    public static readonly int s_patrol = "patrol".GetStableHashCode();
    public static readonly int s_patrolPoint = "patrolPoint".GetStableHashCode();
    public static readonly int s_playerID = "playerID".GetStableHashCode();
    public static readonly int s_playerName = "playerName".GetStableHashCode();
    public static readonly int s_tag = "tag".GetStableHashCode();
    public static readonly int s_tamed = "tamed".GetStableHashCode();
    public static readonly int s_stack = "stack".GetStableHashCode();
    public static readonly int s_quality = "quality".GetStableHashCode();
    public static readonly int s_durability = "durability".GetStableHashCode();
    public static readonly int s_crafterID = "crafterID".GetStableHashCode();
    public static readonly int s_crafterName = "crafterName".GetStableHashCode();
    public static readonly int s_variant = "variant".GetStableHashCode();
    public static readonly int s_fuel = "fuel".GetStableHashCode();
}

/// <summary>One networked object's data: values by key hash, owner, prefab, position, rotation.</summary>
public class ZDO
{
    public enum ObjectType : sbyte
    {
        Default,
        Prioritized,
        Solid,
        Terrain,
    }

    public ZDOID m_uid = ZDOID.None;
    public bool Persistent;
    public bool Distant;
    public ObjectType Type;
    public uint DataRevision;

    private int m_prefab;
    private Vector3 m_position = Vector3.zero;
    private Quaternion m_rotation = Quaternion.identity;
    private long m_owner;
    internal bool m_removed;

    private readonly Dictionary<int, float> m_floats = new Dictionary<int, float>();
    private readonly Dictionary<int, Vector3> m_vec3 = new Dictionary<int, Vector3>();
    private readonly Dictionary<int, Quaternion> m_quats = new Dictionary<int, Quaternion>();
    private readonly Dictionary<int, int> m_ints = new Dictionary<int, int>();
    private readonly Dictionary<int, long> m_longs = new Dictionary<int, long>();
    private readonly Dictionary<int, string> m_strings = new Dictionary<int, string>();
    private readonly Dictionary<int, byte[]> m_byteArrays = new Dictionary<int, byte[]>();
    private readonly Dictionary<ZDOExtraData.ConnectionType, ZDOID> m_connections = new Dictionary<ZDOExtraData.ConnectionType, ZDOID>();

    public bool IsValid() { return !m_removed && !m_uid.IsNone(); }

    public int GetPrefab() { return m_prefab; }
    public void SetPrefab(int prefab) { m_prefab = prefab; Changed(); }

    public Vector3 GetPosition() { return m_position; }
    public void SetPosition(Vector3 pos) { m_position = pos; Changed(); }
    public Vector2i GetSector() { return ZoneSystem.GetZone(m_position); }

    public Quaternion GetRotation() { return m_rotation; }
    public void SetRotation(Quaternion rot) { m_rotation = rot; Changed(); }

    public long GetOwner() { return m_owner; }
    public bool HasOwner() { return m_owner != 0L; }
    public bool IsOwner() { return m_owner == ZDOMan.GetSessionID(); }
    public void SetOwner(long uid) { m_owner = uid; Changed(); }

    private void Changed() { DataRevision++; }

    public void Set(int hash, float value) { m_floats[hash] = value; Changed(); }
    public void Set(int hash, Vector3 value) { m_vec3[hash] = value; Changed(); }
    public void Set(int hash, Quaternion value) { m_quats[hash] = value; Changed(); }
    public void Set(int hash, int value, bool okForNotOwner = false) { m_ints[hash] = value; Changed(); }
    public void Set(int hash, bool value) { Set(hash, value ? 1 : 0); }
    public void Set(int hash, long value) { m_longs[hash] = value; Changed(); }
    public void Set(int hash, string value) { m_strings[hash] = value ?? ""; Changed(); }
    public void Set(int hash, byte[] bytes) { m_byteArrays[hash] = bytes; Changed(); }
    public void Set(int hash, ZDOID id)
    {
        Set(hash, id.UserID);
        Set(hash + 1, id.ID);
    }

    public void Set(string name, float value) { Set(name.GetStableHashCode(), value); }
    public void Set(string name, Vector3 value) { Set(name.GetStableHashCode(), value); }
    public void Set(string name, Quaternion value) { Set(name.GetStableHashCode(), value); }
    public void Set(string name, int value) { Set(name.GetStableHashCode(), value); }
    public void Set(string name, bool value) { Set(name.GetStableHashCode(), value); }
    public void Set(string name, long value) { Set(name.GetStableHashCode(), value); }
    public void Set(string name, string value) { Set(name.GetStableHashCode(), value); }
    public void Set(string name, byte[] bytes) { Set(name.GetStableHashCode(), bytes); }

    public float GetFloat(int hash, float defaultValue = 0f) { return m_floats.TryGetValue(hash, out float v) ? v : defaultValue; }
    public Vector3 GetVec3(int hash, Vector3 defaultValue) { return m_vec3.TryGetValue(hash, out Vector3 v) ? v : defaultValue; }
    public Quaternion GetQuaternion(int hash, Quaternion defaultValue) { return m_quats.TryGetValue(hash, out Quaternion v) ? v : defaultValue; }
    public int GetInt(int hash, int defaultValue = 0) { return m_ints.TryGetValue(hash, out int v) ? v : defaultValue; }
    public bool GetBool(int hash, bool defaultValue = false) { return m_ints.TryGetValue(hash, out int v) ? v != 0 : defaultValue; }
    public long GetLong(int hash, long defaultValue = 0L) { return m_longs.TryGetValue(hash, out long v) ? v : defaultValue; }
    public string GetString(int hash, string defaultValue = "") { return m_strings.TryGetValue(hash, out string v) ? v : defaultValue; }
    public byte[] GetByteArray(int hash, byte[] defaultValue = null) { return m_byteArrays.TryGetValue(hash, out byte[] v) ? v : defaultValue; }
    public ZDOID GetZDOID(int hash)
    {
        long user = GetLong(hash, 0L);
        uint id = (uint)GetLong(hash + 1, 0L);
        return user == 0L || id == 0u ? ZDOID.None : new ZDOID(user, id);
    }

    public float GetFloat(string name, float defaultValue = 0f) { return GetFloat(name.GetStableHashCode(), defaultValue); }
    public Vector3 GetVec3(string name, Vector3 defaultValue) { return GetVec3(name.GetStableHashCode(), defaultValue); }
    public Quaternion GetQuaternion(string name, Quaternion defaultValue) { return GetQuaternion(name.GetStableHashCode(), defaultValue); }
    public int GetInt(string name, int defaultValue = 0) { return GetInt(name.GetStableHashCode(), defaultValue); }
    public bool GetBool(string name, bool defaultValue = false) { return GetBool(name.GetStableHashCode(), defaultValue); }
    public long GetLong(string name, long defaultValue = 0L) { return GetLong(name.GetStableHashCode(), defaultValue); }
    public string GetString(string name, string defaultValue = "") { return GetString(name.GetStableHashCode(), defaultValue); }
    public byte[] GetByteArray(string name, byte[] defaultValue = null) { return GetByteArray(name.GetStableHashCode(), defaultValue); }

    public bool RemoveInt(int hash) { return m_ints.Remove(hash); }
    public bool RemoveFloat(int hash) { return m_floats.Remove(hash); }
    public bool RemoveLong(int hash) { return m_longs.Remove(hash); }

    public ZDOID GetConnectionZDOID(ZDOExtraData.ConnectionType type)
    {
        return m_connections.TryGetValue(type, out ZDOID id) ? id : ZDOID.None;
    }

    public void SetConnection(ZDOExtraData.ConnectionType type, ZDOID target)
    {
        if (target.IsNone()) m_connections.Remove(type);
        else m_connections[type] = target;
        Changed();
    }

    public override string ToString() { return m_uid.ToString(); }
}

/// <summary>Holds the world's ZDOs (shared by the sides in one process).</summary>
public class ZDOMan
{
    public static ZDOMan instance;

    /// <summary>Used when no ZNet is set; otherwise the session id is ZNet.instance.GetUID().</summary>
    public static long s_sessionID = 1L;

    public Action<ZDO> m_onZDODestroyed;

    private readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    private readonly Dictionary<ZDOID, long> m_deadZDOs = new Dictionary<ZDOID, long>();
    private readonly HashSet<ZDOID> m_forceSend = new HashSet<ZDOID>();
    private uint m_nextUid = 1u;

    /// <summary>The dead-object table (read-only view for a host or a test).</summary>
    public IReadOnlyDictionary<ZDOID, long> DeadZDOs { get { return m_deadZDOs; } }

    /// <summary>ZDOs a caller asked to send at once.</summary>
    public IReadOnlyCollection<ZDOID> ForcedSends { get { return m_forceSend; } }

    public static long GetSessionID()
    {
        return ZNet.instance != null ? ZNet.instance.GetUID() : s_sessionID;
    }

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        long session = GetSessionID();
        ZDOID id = new ZDOID(session, m_nextUid++);
        while (m_objectsByID.ContainsKey(id)) id = new ZDOID(session, m_nextUid++);
        ZDO zdo = CreateNewZDO(id, position, prefabHash);
        zdo.SetOwner(session);
        return zdo;
    }

    public ZDO CreateNewZDO(ZDOID uid, Vector3 position, int prefabHashIn = 0)
    {
        var zdo = new ZDO { m_uid = uid };
        zdo.SetPosition(position);
        zdo.SetPrefab(prefabHashIn);
        m_objectsByID[uid] = zdo;
        return zdo;
    }

    public ZDO GetZDO(ZDOID id)
    {
        if (id.IsNone()) return null;
        return m_objectsByID.TryGetValue(id, out ZDO zdo) ? zdo : null;
    }

    public List<ZDO> GetAllZDOs() { return new List<ZDO>(m_objectsByID.Values); }

    public int NrOfObjects() { return m_objectsByID.Count; }

    public void ForceSendZDO(ZDOID id) { m_forceSend.Add(id); }

    private readonly List<ZDOID> m_destroySendList = new List<ZDOID>();

    /// <summary>
    /// Only the owner destroys; the destruction is handled on the server's next frame (the game sends it
    /// to everybody on its next update, after the RPCs sent before it).
    /// </summary>
    public void DestroyZDO(ZDO zdo)
    {
        if (zdo == null || !zdo.IsOwner()) return;
        m_destroySendList.Add(zdo.m_uid);
    }

    /// <summary>Host hook, on the server's frame: handles the destructions sent since the last one.</summary>
    public void HandleSentDestroys()
    {
        ZDOID[] sent = m_destroySendList.ToArray();
        m_destroySendList.Clear();
        foreach (ZDOID uid in sent) HandleDestroyedZDO(uid);
    }

    /// <summary>Removes a destroyed object: listeners hear of it first, then it leaves the table and the scene.</summary>
    public void HandleDestroyedZDO(ZDOID uid)
    {
        if (uid.UserID == GetSessionID() && uid.ID >= m_nextUid) m_nextUid = uid.ID + 1u;
        ZDO zdo = GetZDO(uid);
        if (zdo == null) return;
        m_onZDODestroyed?.Invoke(zdo);
        m_objectsByID.Remove(uid);
        zdo.m_removed = true;
        ZNetScene.instance?.OnZDODestroyed(zdo);
        if (ZNet.instance != null && ZNet.instance.IsServer()) m_deadZDOs[uid] = ZNet.instance.GetTime().Ticks;
    }

    /// <summary>Appends the objects in the sectors around <paramref name="sector"/>; distant ones go to the second list when given.</summary>
    public void FindSectorObjects(Vector2i sector, SimulationDistance area, List<ZDO> sectorObjects, List<ZDO> distantSectorObjects = null)
    {
        int reach = Math.Max(area.m_area, area.m_distantArea);
        foreach (ZDO zdo in m_objectsByID.Values)
        {
            Vector2i s = zdo.GetSector();
            int d = Math.Max(Math.Abs(s.x - sector.x), Math.Abs(s.y - sector.y));
            if (d > reach) continue;
            if (d <= area.m_area) sectorObjects.Add(zdo);
            else if (zdo.Distant && area.m_includeDistant) (distantSectorObjects ?? sectorObjects).Add(zdo);
        }
    }

    /// <summary>Appends every object of the prefab; returns true once the whole table was walked.</summary>
    public bool GetAllZDOsWithPrefabIterative(string prefab, List<ZDO> zdos, ref int index)
    {
        int hash = prefab.GetStableHashCode();
        var all = new List<ZDO>(m_objectsByID.Values);
        all.Sort((a, b) => a.m_uid.UserID != b.m_uid.UserID ? a.m_uid.UserID.CompareTo(b.m_uid.UserID) : a.m_uid.ID.CompareTo(b.m_uid.ID));
        // In this stub, index counts ZDOs in a list that is rebuilt and sorted by UserID, then ID,
        // on every call, and each call walks up to 256 of them; in the game, index counts sectors
        // instead.
        const int chunk = 256;
        int end = Math.Min(all.Count, index + chunk);
        for (int i = index; i < end; i++)
            if (all[i].GetPrefab() == hash) zdos.Add(all[i]);
        index = end;
        return index >= all.Count;
    }
}

/// <summary>Links ZDOs to their scene objects and holds the prefabs (shared by the sides in one process).</summary>
public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;

    public List<GameObject> m_prefabs = new List<GameObject>();
    public List<GameObject> m_nonNetViewPrefabs = new List<GameObject>();

    private readonly Dictionary<ZDOID, ZNetView> m_instances = new Dictionary<ZDOID, ZNetView>();

    public GameObject GetPrefab(string name)
    {
        return name == null ? null : GetPrefab(name.GetStableHashCode());
    }

    public GameObject GetPrefab(int hash)
    {
        foreach (GameObject go in m_prefabs)
            if (go != null && go.name.GetStableHashCode() == hash) return go;
        foreach (GameObject go in m_nonNetViewPrefabs)
            if (go != null && go.name.GetStableHashCode() == hash) return go;
        return null;
    }

    public int GetPrefabHash(GameObject go) { return Utils.GetPrefabName(go).GetStableHashCode(); }

    /// <summary>Host hook: ties a scene object to its ZDO (what the game does when it spawns an object).</summary>
    public void AddInstance(ZDO zdo, ZNetView nview)
    {
        nview.m_zdo = zdo;
        m_instances[zdo.m_uid] = nview;
    }

    /// <summary>
    /// Spawns the scene object of a ZDO from its prefab (what the game does for every networked object): the
    /// copy is linked to the ZDO before its components wake, so their Awake sees a valid ZNetView.
    /// </summary>
    public GameObject CreateObject(ZDO zdo)
    {
        GameObject prefab = GetPrefab(zdo.GetPrefab());
        if (prefab == null) return null;
        bool wasActive = prefab.activeSelf;
        if (wasActive) prefab.SetActive(false);
        GameObject go;
        try { go = UnityEngine.Object.Instantiate(prefab, zdo.GetPosition(), zdo.GetRotation()); }
        finally { if (wasActive) prefab.SetActive(true); }
        go.name = prefab.name + "(Clone)";
        ZNetView nview = go.GetComponent<ZNetView>();
        if (nview != null) AddInstance(zdo, nview);
        go.SetActive(true);
        return go;
    }

    public GameObject FindInstance(ZDOID id)
    {
        return m_instances.TryGetValue(id, out ZNetView nview) && nview != null ? nview.gameObject : null;
    }

    public ZNetView FindInstance(ZDO zdo)
    {
        return zdo != null && m_instances.TryGetValue(zdo.m_uid, out ZNetView nview) && nview != null ? nview : null;
    }

    public bool HaveInstance(ZDO zdo) { return FindInstance(zdo) != null; }

    /// <summary>
    /// This stub always returns true, whatever the point; the game's ZNetScene returns false until
    /// the point's zone is loaded and every object in and around it has a scene instance.
    /// </summary>
    public bool IsAreaReady(Vector3 point) { return true; }

    /// <summary>Destroys a networked object: its ZDO goes when this side owns it, then the GameObject.</summary>
    public void Destroy(GameObject go)
    {
        ZNetView nview = go != null ? go.GetComponent<ZNetView>() : null;
        ZDO zdo = nview != null ? nview.GetZDO() : null;
        if (zdo != null)
        {
            m_instances.Remove(zdo.m_uid);
            nview.ResetZDO();
            if (zdo.IsOwner()) ZDOMan.instance?.DestroyZDO(zdo);
        }
        if (go != null) UnityEngine.Object.Destroy(go);
    }

    internal void OnZDODestroyed(ZDO zdo)
    {
        if (!m_instances.TryGetValue(zdo.m_uid, out ZNetView nview)) return;
        m_instances.Remove(zdo.m_uid);
        if (nview != null)
        {
            nview.ResetZDO();
            UnityEngine.Object.Destroy(nview.gameObject);
        }
    }
}

/// <summary>A scene object's link to its ZDO.</summary>
public class ZNetView : MonoBehaviour
{
    public bool m_persistent;
    public bool m_distant;
    public ZDO.ObjectType m_type;
    public bool m_syncInitialScale;

    internal ZDO m_zdo;

    public ZDO GetZDO() { return m_zdo; }
    public bool IsValid() { return m_zdo != null && m_zdo.IsValid(); }
    public bool IsOwner() { return IsValid() && m_zdo.IsOwner(); }
    public bool HasOwner() { return IsValid() && m_zdo.HasOwner(); }
    public void ClaimOwnership() { if (IsValid() && !IsOwner()) m_zdo.SetOwner(ZDOMan.GetSessionID()); }
    public void ResetZDO() { m_zdo = null; }
    public string GetPrefabName() { return Utils.GetPrefabName(gameObject); }
}
