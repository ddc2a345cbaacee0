// Stand-in for the game (Valheim): its network layer as one local peer — ZDOs and their manager, net views, the scene of networked objects, net time.
//
// HOST-ONLY API:
//   ZDOMan.SessionID                  this peer's id; the ZDOs it makes are its own (default 1).
//   ZDOMan.instance.GetAllZDOs()      every ZDO of the world (a new list), for saving.
//   ZDO.Clone()                       a copy of a ZDO: uid, prefab, owner, position, rotation and values.
//   ZDOMan.instance.Load(zdos)        replaces the world's ZDOs with copies of these, as reading a save does.
//   ZDOMan.instance.DestroyZDO(zdo)   removes a ZDO, as a remote peer destroying it does (the scene drops its object).
//   ZNetScene.instance.Shutdown()     destroys every networked object at once and forgets them; the ZDOs stay (leaving the world).
//   ZNetScene.instance.CreateObjects() creates, through CreateObject, the object of every ZDO that has none (entering the world).
//   Order: ZNet first (its Awake starts the world's ZDOs), then the ZNetScene, then networked objects.
//   A ZNetScene is filled before its Awake: add it to an inactive GameObject, fill m_prefabs, then activate it.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = new ZDOID(0L, 0u);
    public readonly long UserID;
    public readonly uint ID;

    public ZDOID(long userID, uint id)
    {
        UserID = userID;
        ID = id;
    }

    public bool Equals(ZDOID o) { return UserID == o.UserID && ID == o.ID; }
    public override bool Equals(object o) { return o is ZDOID z && Equals(z); }
    public override int GetHashCode() { return UserID.GetHashCode() ^ (int)ID; }
    public static bool operator ==(ZDOID a, ZDOID b) { return a.Equals(b); }
    public static bool operator !=(ZDOID a, ZDOID b) { return !a.Equals(b); }
    public override string ToString() { return UserID + ":" + ID; }
}

public static class ZDOVars
{
    public static readonly int s_enabled = "enabled".GetStableHashCode();
    public static readonly int s_creator = "creator".GetStableHashCode();
    public static readonly int s_owner = "owner".GetStableHashCode();
}

// A networked object's data. Values are kept per type, as the game keeps them; a bool is an int.
public class ZDO
{
    private const int KFloat = 0, KInt = 1, KLong = 2, KString = 3;

    public ZDOID m_uid;
    private int m_prefab;
    private long m_owner;
    private Vector3 m_position;
    private Quaternion m_rotation = Quaternion.identity;
    private Dictionary<long, object> m_values = new Dictionary<long, object>();

    /// <summary>Grows on every change of the data, so readers can tell when to look again.</summary>
    public uint DataRevision { get; private set; }

    public ZDO(ZDOID uid, Vector3 position)
    {
        m_uid = uid;
        m_position = position;
    }

    public ZDO Clone()
    {
        return new ZDO(m_uid, m_position)
        {
            m_prefab = m_prefab, m_owner = m_owner, m_rotation = m_rotation,
            m_values = new Dictionary<long, object>(m_values), DataRevision = DataRevision
        };
    }

    public int GetPrefab() { return m_prefab; }

    public void SetPrefab(int prefab)
    {
        if (m_prefab != prefab)
        {
            m_prefab = prefab;
            DataRevision++;
        }
    }

    public long GetOwner() { return m_owner; }
    public void SetOwner(long uid) { m_owner = uid; }
    public bool IsOwner() { return m_owner == ZDOMan.SessionID; }

    public Vector3 GetPosition() { return m_position; }
    public Quaternion GetRotation() { return m_rotation; }
    public void SetRotation(Quaternion rot) { m_rotation = rot; }

    private void Put(int hash, int kind, object value)
    {
        long key = ((long)hash << 2) | (uint)kind;
        if (m_values.TryGetValue(key, out object old) && Equals(old, value))
        {
            return;
        }
        m_values[key] = value;
        DataRevision++;
    }

    private T Take<T>(int hash, int kind, T defaultValue)
    {
        return m_values.TryGetValue(((long)hash << 2) | (uint)kind, out object v) ? (T)v : defaultValue;
    }

    public void Set(int hash, float value) { Put(hash, KFloat, value); }
    public void Set(int hash, int value) { Put(hash, KInt, value); }
    public void Set(int hash, long value) { Put(hash, KLong, value); }
    public void Set(int hash, string value) { Put(hash, KString, value ?? ""); }
    public void Set(int hash, bool value) { Put(hash, KInt, value ? 1 : 0); }
    public void Set(string name, float value) { Set(name.GetStableHashCode(), value); }
    public void Set(string name, int value) { Set(name.GetStableHashCode(), value); }
    public void Set(string name, long value) { Set(name.GetStableHashCode(), value); }
    public void Set(string name, string value) { Set(name.GetStableHashCode(), value); }
    public void Set(string name, bool value) { Set(name.GetStableHashCode(), value); }

    public float GetFloat(int hash, float defaultValue = 0f) { return Take(hash, KFloat, defaultValue); }
    public int GetInt(int hash, int defaultValue = 0) { return Take(hash, KInt, defaultValue); }
    public long GetLong(int hash, long defaultValue = 0L) { return Take(hash, KLong, defaultValue); }
    public string GetString(int hash, string defaultValue = "") { return Take(hash, KString, defaultValue); }
    public bool GetBool(int hash, bool defaultValue = false) { return GetInt(hash, defaultValue ? 1 : 0) != 0; }
    public float GetFloat(string name, float defaultValue = 0f) { return GetFloat(name.GetStableHashCode(), defaultValue); }
    public int GetInt(string name, int defaultValue = 0) { return GetInt(name.GetStableHashCode(), defaultValue); }
    public long GetLong(string name, long defaultValue = 0L) { return GetLong(name.GetStableHashCode(), defaultValue); }
    public string GetString(string name, string defaultValue = "") { return GetString(name.GetStableHashCode(), defaultValue); }
    public bool GetBool(string name, bool defaultValue = false) { return GetBool(name.GetStableHashCode(), defaultValue); }
}

public class ZDOMan
{
    private static ZDOMan s_instance;

    /// <summary>Host: this peer's id.</summary>
    public static long SessionID = 1L;

    private readonly List<ZDO> m_zdos = new List<ZDO>();
    private uint m_nextID;

    public static ZDOMan instance
    {
        get { return s_instance ?? (s_instance = new ZDOMan()); }
    }

    // A new world starts with no ZDOs.
    internal static void Reset() { s_instance = new ZDOMan(); }

    public ZDO CreateNewZDO(Vector3 position, int prefab)
    {
        var zdo = new ZDO(new ZDOID(SessionID, ++m_nextID), position);
        zdo.SetOwner(SessionID);
        zdo.SetPrefab(prefab);
        m_zdos.Add(zdo);
        return zdo;
    }

    public List<ZDO> GetAllZDOs() { return new List<ZDO>(m_zdos); }

    public void Load(IEnumerable<ZDO> zdos)
    {
        m_zdos.Clear();
        foreach (ZDO z in zdos)
        {
            m_zdos.Add(z.Clone());
            if (z.m_uid.UserID == SessionID && z.m_uid.ID > m_nextID)
            {
                m_nextID = z.m_uid.ID;
            }
        }
    }

    public void DestroyZDO(ZDO zdo)
    {
        if (m_zdos.Remove(zdo) && ZNetScene.instance != null)
        {
            ZNetScene.instance.OnZDODestroyed(zdo);
        }
    }
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    private double m_netTime;

    private void Awake()
    {
        instance = this;
        ZDOMan.Reset();
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    private void Update() { m_netTime += Time.deltaTime; }

    public DateTime GetTime() { return new DateTime(2020, 1, 1).AddSeconds(m_netTime); }
}

public class ZNetView : MonoBehaviour
{
    /// <summary>While set, new views make no ZDO and stay invalid, as the placement ghost's do.</summary>
    public static bool m_forceDisableInit;

    // The ZDO the scene hands to the object it is creating.
    internal static ZDO s_initZDO;

    [NonSerialized] private ZDO m_zdo;
    private readonly Dictionary<int, Delegate> m_functions = new Dictionary<int, Delegate>();

    private void Awake()
    {
        if (m_forceDisableInit)
        {
            return;
        }
        if (s_initZDO != null)
        {
            m_zdo = s_initZDO;
            s_initZDO = null;
        }
        else
        {
            m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, Utils.GetPrefabName(gameObject).GetStableHashCode());
            m_zdo.SetRotation(transform.rotation);
        }
        if (ZNetScene.instance != null)
        {
            ZNetScene.instance.AddInstance(m_zdo, this);
        }
    }

    private void OnDestroy()
    {
        if (m_zdo != null && ZNetScene.instance != null)
        {
            ZNetScene.instance.RemoveInstance(m_zdo, this);
        }
    }

    public ZDO GetZDO() { return m_zdo; }
    public bool IsValid() { return m_zdo != null; }
    public bool IsOwner() { return m_zdo != null && m_zdo.IsOwner(); }
    public void ResetZDO() { m_zdo = null; }

    public void ClaimOwnership()
    {
        if (m_zdo != null && !m_zdo.IsOwner())
        {
            m_zdo.SetOwner(ZDOMan.SessionID);
        }
    }

    public void Register(string name, Action<long> f) { m_functions[name.GetStableHashCode()] = f; }
    public void Register<T>(string name, Action<long, T> f) { m_functions[name.GetStableHashCode()] = f; }
    public void Register<T, U>(string name, Action<long, T, U> f) { m_functions[name.GetStableHashCode()] = f; }
    public void Unregister(string name) { m_functions.Remove(name.GetStableHashCode()); }

    // One peer: a call runs here at once, from this peer. A name nobody registered does nothing.
    public void InvokeRPC(string method, params object[] parameters)
    {
        if (!m_functions.TryGetValue(method.GetStableHashCode(), out Delegate f))
        {
            return;
        }
        var args = new object[parameters.Length + 1];
        args[0] = ZDOMan.SessionID;
        parameters.CopyTo(args, 1);
        f.DynamicInvoke(args);
    }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    private readonly Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    private readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        foreach (GameObject prefab in m_prefabs)
        {
            if (prefab != null)
            {
                m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
            }
        }
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    public GameObject GetPrefab(string name) { return GetPrefab(name.GetStableHashCode()); }

    public GameObject GetPrefab(int hash)
    {
        return m_namedPrefabs.TryGetValue(hash, out GameObject go) ? go : null;
    }

    internal void AddInstance(ZDO zdo, ZNetView view) { m_instances[zdo] = view; }

    internal void RemoveInstance(ZDO zdo, ZNetView view)
    {
        if (m_instances.TryGetValue(zdo, out ZNetView v) && v == view)
        {
            m_instances.Remove(zdo);
        }
    }

    public ZNetView FindInstance(ZDO zdo)
    {
        return zdo != null && m_instances.TryGetValue(zdo, out ZNetView v) ? v : null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public GameObject CreateObject(ZDO zdo)
    {
        GameObject prefab = GetPrefab(zdo.GetPrefab());
        if (prefab == null)
        {
            return null;
        }
        ZNetView.s_initZDO = zdo;
        try
        {
            return Instantiate(prefab, zdo.GetPosition(), zdo.GetRotation());
        }
        finally
        {
            ZNetView.s_initZDO = null;
        }
    }

    // The object goes, and with it its ZDO when this peer owns it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Destroy(GameObject go)
    {
        ZNetView view = go.GetComponent<ZNetView>();
        ZDO zdo = view != null ? view.GetZDO() : null;
        if (zdo != null)
        {
            view.ResetZDO();
            m_instances.Remove(zdo);
            if (zdo.IsOwner())
            {
                ZDOMan.instance.DestroyZDO(zdo);
            }
        }
        UnityEngine.Object.Destroy(go);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnZDODestroyed(ZDO zdo)
    {
        if (m_instances.TryGetValue(zdo, out ZNetView view))
        {
            m_instances.Remove(zdo);
            if (view != null)
            {
                view.ResetZDO();
                UnityEngine.Object.Destroy(view.gameObject);
            }
        }
    }

    public void Shutdown()
    {
        foreach (ZNetView view in new List<ZNetView>(m_instances.Values))
        {
            if (view != null)
            {
                view.ResetZDO();
                DestroyImmediate(view.gameObject);
            }
        }
        m_instances.Clear();
    }

    public void CreateObjects()
    {
        foreach (ZDO zdo in ZDOMan.instance.GetAllZDOs())
        {
            if (!m_instances.ContainsKey(zdo))
            {
                CreateObject(zdo);
            }
        }
    }
}
