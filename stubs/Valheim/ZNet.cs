// Stand-in for the game's networking classes (ZDO, ZDOID, ZDOMan, ZDOVars, ZNetView, ZNetScene),
// the string hash extension, Utils and SpawnSystem. Own code, written from what the plug-in calls.
// The networking is local: one session owns every ZDO and RPCs are called directly.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public static class StringExtensionMethods
{
    /// <summary>A hash that is the same on every run and machine (FNV-1a over the UTF-16 chars).</summary>
    public static int GetStableHashCode(this string str)
    {
        // The game hashes strings with its own algorithm, not FNV-1a, so keys and prefab hashes
        // made here differ from the ones in real game data.
        unchecked
        {
            uint hash = 2166136261u;
            foreach (char c in str)
            {
                hash = (hash ^ (c & 0xFFu)) * 16777619u;
                hash = (hash ^ ((uint)c >> 8)) * 16777619u;
            }
            return (int)hash;
        }
    }
}

public struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = new ZDOID(0L, 0u);

    public long UserID { get; }
    public uint ID { get; }

    public ZDOID(long userID, uint id)
    {
        UserID = userID;
        ID = id;
    }

    public bool IsNone() => UserID == 0L && ID == 0u;
    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;
    public override bool Equals(object obj) => obj is ZDOID other && Equals(other);
    public override int GetHashCode() => UserID.GetHashCode() ^ (int)ID;
    public override string ToString() => UserID + ":" + ID;
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
}

/// <summary>Keys of the values the game keeps in ZDOs, hashed like the game does.</summary>
public static class ZDOVars
{
    public static readonly int s_follow = "follow".GetStableHashCode();
    public static readonly int s_tamed = "tamed".GetStableHashCode();
    public static readonly int s_tameTimeLeft = "TameTimeLeft".GetStableHashCode();
    public static readonly int s_tameLastFeeding = "TameLastFeeding".GetStableHashCode();
    public static readonly int s_haveSaddleHash = "HaveSaddle".GetStableHashCode();
    public static readonly int s_alert = "alert".GetStableHashCode();
    public static readonly int s_haveTargetHash = "haveTarget".GetStableHashCode();
    public static readonly int s_patrol = "patrol".GetStableHashCode();
    public static readonly int s_patrolPoint = "patrolPoint".GetStableHashCode();
    public static readonly int s_spawnPoint = "spawnpoint".GetStableHashCode();
    public static readonly int s_spawnTime = "spawntime".GetStableHashCode();
    public static readonly int s_health = "health".GetStableHashCode();
    public static readonly int s_lovePoints = "lovePoints".GetStableHashCode();
    public static readonly int s_pregnant = "pregnant".GetStableHashCode();
}

/// <summary>The saved state of one networked object: typed values by hashed key.</summary>
public class ZDO
{
    public ZDOID m_uid;
    public bool m_destroyed;
    private int m_prefab;
    private long m_owner;
    private Vector3 m_position;
    private Quaternion m_rotation = Quaternion.identity;
    private readonly Dictionary<int, float> m_floats = new Dictionary<int, float>();
    private readonly Dictionary<int, int> m_ints = new Dictionary<int, int>();
    private readonly Dictionary<int, long> m_longs = new Dictionary<int, long>();
    private readonly Dictionary<int, string> m_strings = new Dictionary<int, string>();
    private readonly Dictionary<int, Vector3> m_vecs = new Dictionary<int, Vector3>();

    public ZDO(ZDOID uid, Vector3 position)
    {
        m_uid = uid;
        m_position = position;
    }

    public bool IsValid() => !m_destroyed;
    public int GetPrefab() => m_prefab;
    public void SetPrefab(int prefab) => m_prefab = prefab;
    public Vector3 GetPosition() => m_position;
    public void SetPosition(Vector3 pos) => m_position = pos;
    public Quaternion GetRotation() => m_rotation;
    public void SetRotation(Quaternion rot) => m_rotation = rot;
    public long GetOwner() => m_owner;
    public void SetOwner(long uid) => m_owner = uid;
    public bool IsOwner() => m_owner == ZDOMan.GetSessionID();

    public void Set(string name, float value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, int value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, long value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, bool value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, string value) => Set(name.GetStableHashCode(), value);
    public void Set(int hash, float value) => m_floats[hash] = value;
    public void Set(int hash, int value) => m_ints[hash] = value;
    public void Set(int hash, long value) => m_longs[hash] = value;
    public void Set(int hash, bool value) => m_ints[hash] = value ? 1 : 0;
    public void Set(int hash, string value) => m_strings[hash] = value;
    public void Set(int hash, Vector3 value) => m_vecs[hash] = value;

    public float GetFloat(string name, float defaultValue = 0f) => GetFloat(name.GetStableHashCode(), defaultValue);
    public int GetInt(string name, int defaultValue = 0) => GetInt(name.GetStableHashCode(), defaultValue);
    public long GetLong(string name, long defaultValue = 0L) => GetLong(name.GetStableHashCode(), defaultValue);
    public bool GetBool(string name, bool defaultValue = false) => GetBool(name.GetStableHashCode(), defaultValue);
    public string GetString(string name, string defaultValue = "") => GetString(name.GetStableHashCode(), defaultValue);
    public float GetFloat(int hash, float defaultValue = 0f) => m_floats.TryGetValue(hash, out float v) ? v : defaultValue;
    public int GetInt(int hash, int defaultValue = 0) => m_ints.TryGetValue(hash, out int v) ? v : defaultValue;
    public long GetLong(int hash, long defaultValue = 0L) => m_longs.TryGetValue(hash, out long v) ? v : defaultValue;
    public bool GetBool(int hash, bool defaultValue = false) => m_ints.TryGetValue(hash, out int v) ? v != 0 : defaultValue;
    public string GetString(int hash, string defaultValue = "") => m_strings.TryGetValue(hash, out string v) ? v : defaultValue;
    public Vector3 GetVec3(int hash, Vector3 defaultValue) => m_vecs.TryGetValue(hash, out Vector3 v) ? v : defaultValue;
}

/// <summary>Holds every ZDO of the world; this session owns them all.</summary>
public class ZDOMan
{
    private static ZDOMan s_instance;
    /// <summary>
    /// The session ID is fixed at 1 here, unlike the game, where each session gets its own ID.
    /// Every ZDO is created with this owner, so IsOwner holds for all of them until SetOwner sets
    /// another value.
    /// </summary>
    private static readonly long s_sessionID = 1L;
    private readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    private uint m_nextUid = 1u;

    public static ZDOMan instance => s_instance ?? (s_instance = new ZDOMan());

    public static long GetSessionID() => s_sessionID;

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        ZDO zdo = new ZDO(new ZDOID(s_sessionID, m_nextUid++), position);
        zdo.SetPrefab(prefabHash);
        zdo.SetOwner(s_sessionID);
        m_objectsByID[zdo.m_uid] = zdo;
        return zdo;
    }

    public ZDO GetZDO(ZDOID id)
    {
        if (id.IsNone())
        {
            return null;
        }
        return m_objectsByID.TryGetValue(id, out ZDO zdo) ? zdo : null;
    }

    public void DestroyZDO(ZDO zdo)
    {
        zdo.m_destroyed = true;
        m_objectsByID.Remove(zdo.m_uid);
    }
}

/// <summary>Links a GameObject in the world to its ZDO and routes its RPCs.</summary>
public class ZNetView : MonoBehaviour
{
    public const long Everybody = 0L;

    /// <summary>Set by ZNetScene.CreateObject so the next view takes an existing ZDO (an object loaded again).</summary>
    public static bool m_useInitZDO;
    public static ZDO m_initZDO;

    public bool m_persistent = true;
    public ZDO m_zdo;
    public Dictionary<int, Delegate> m_functions = new Dictionary<int, Delegate>();
    private bool m_initialized;

    public void Awake()
    {
        Init();
    }

    /// <summary>Takes or creates the ZDO of an object in the world (never for prefabs, which never wake).</summary>
    private void Init()
    {
        if (m_initialized)
        {
            return;
        }
        m_initialized = true;
        m_functions = new Dictionary<int, Delegate>();
        if (m_useInitZDO && m_initZDO != null)
        {
            m_zdo = m_initZDO;
            m_initZDO = null;
            m_useInitZDO = false;
            transform.position = m_zdo.GetPosition();
            transform.rotation = m_zdo.GetRotation();
        }
        else
        {
            m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, Utils.GetPrefabName(gameObject).GetStableHashCode());
            m_zdo.SetRotation(transform.rotation);
        }
        if (ZNetScene.instance != null)
        {
            ZNetScene.instance.m_instances[m_zdo] = this;
        }
    }

    /// <summary>Components that wake before this view still get its ZDO.</summary>
    private void EnsureInit()
    {
        if (!m_initialized && gameObject.activeInHierarchy)
        {
            Init();
        }
    }

    public void OnDestroy()
    {
        if (m_zdo != null && ZNetScene.instance != null && ZNetScene.instance.m_instances.TryGetValue(m_zdo, out ZNetView view) && view == this)
        {
            ZNetScene.instance.m_instances.Remove(m_zdo);
        }
    }

    public bool IsValid()
    {
        EnsureInit();
        return m_zdo != null && m_zdo.IsValid();
    }

    public ZDO GetZDO()
    {
        EnsureInit();
        return m_zdo;
    }

    public bool IsOwner() => IsValid() && m_zdo.IsOwner();

    public void ClaimOwnership()
    {
        if (IsValid())
        {
            m_zdo.SetOwner(ZDOMan.GetSessionID());
        }
    }

    public void ResetZDO() => m_zdo = null;

    public void Register(string name, Action<long> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T>(string name, Action<long, T> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T, U>(string name, Action<long, T, U> f) => m_functions[name.GetStableHashCode()] = f;
    public void Unregister(string name) => m_functions.Remove(name.GetStableHashCode());

    public void InvokeRPC(string method, params object[] parameters) => InvokeRPC(Everybody, method, parameters);

    /// <summary>Calls the registered handler at once, the sender being this session.</summary>
    public void InvokeRPC(long targetID, string method, params object[] parameters)
    {
        // targetID is ignored and the handler runs in this process only, unlike the game, which
        // sends the call over the network to the target peer or to every peer.
        if (!IsValid() || !m_functions.TryGetValue(method.GetStableHashCode(), out Delegate f))
        {
            return;
        }
        object[] args = new object[parameters.Length + 1];
        args[0] = ZDOMan.GetSessionID();
        Array.Copy(parameters, 0, args, 1, parameters.Length);
        try
        {
            f.DynamicInvoke(args);
        }
        catch (System.Reflection.TargetInvocationException e) when (e.InnerException != null)
        {
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw();
        }
    }
}

/// <summary>The game's prefab registry and the table of networked objects in the world.</summary>
public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;

    public List<GameObject> m_prefabs = new List<GameObject>();
    public Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    public Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();

    /// <summary>Builds the name lookup from m_prefabs, so prefabs added by a prefix are in it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        instance = this;
        m_namedPrefabs = new Dictionary<int, GameObject>();
        m_instances = new Dictionary<ZDO, ZNetView>();
        foreach (GameObject prefab in m_prefabs)
        {
            if (prefab != null && !m_namedPrefabs.ContainsKey(prefab.name.GetStableHashCode()))
            {
                m_namedPrefabs.Add(prefab.name.GetStableHashCode(), prefab);
            }
        }
    }

    public void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    /// <summary>Keeps the ZDO positions of loaded objects in step with their transforms.</summary>
    public void Update()
    {
        foreach (KeyValuePair<ZDO, ZNetView> pair in m_instances)
        {
            if (pair.Value != null && pair.Key.IsOwner())
            {
                pair.Key.SetPosition(pair.Value.transform.position);
                pair.Key.SetRotation(pair.Value.transform.rotation);
            }
        }
    }

    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());

    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out GameObject prefab) ? prefab : null;

    public GameObject FindInstance(ZDOID id)
    {
        ZDO zdo = ZDOMan.instance.GetZDO(id);
        return zdo != null ? FindInstance(zdo) : null;
    }

    public GameObject FindInstance(ZDO zdo)
    {
        return m_instances.TryGetValue(zdo, out ZNetView view) && view != null ? view.gameObject : null;
    }

    /// <summary>Loads the object of a ZDO into the world (e.g. when its zone loads again).</summary>
    public GameObject CreateObject(ZDO zdo)
    {
        GameObject prefab = GetPrefab(zdo.GetPrefab());
        if (prefab == null)
        {
            return null;
        }
        ZNetView.m_useInitZDO = true;
        ZNetView.m_initZDO = zdo;
        try
        {
            return Instantiate(prefab, zdo.GetPosition(), zdo.GetRotation());
        }
        finally
        {
            ZNetView.m_useInitZDO = false;
            ZNetView.m_initZDO = null;
        }
    }

    /// <summary>Removes an object and its ZDO for good.</summary>
    public void Destroy(GameObject go)
    {
        ZNetView view = go.GetComponent<ZNetView>();
        if (view != null && view.m_zdo != null)
        {
            ZDO zdo = view.m_zdo;
            m_instances.Remove(zdo);
            ZDOMan.instance.DestroyZDO(zdo);
            view.ResetZDO();
        }
        UnityEngine.Object.Destroy(go);
    }
}

public static class Utils
{
    /// <summary>The prefab name of an object: "(Clone)" and anything after a space or parenthesis cut off.</summary>
    public static string GetPrefabName(GameObject gameObject) => GetPrefabName(gameObject.name);

    public static string GetPrefabName(string name)
    {
        int cut = name.IndexOfAny(new[] { '(', ' ' });
        return cut >= 0 ? name.Substring(0, cut) : name;
    }

    public static float DistanceXZ(Vector3 v0, Vector3 v1)
    {
        float dx = v1.x - v0.x;
        float dz = v1.z - v0.z;
        return Mathf.Sqrt(dx * dx + dz * dz);
    }
}

/// <summary>The part of the game's spawner that counts creatures around a point.</summary>
public class SpawnSystem : MonoBehaviour
{
    /// <summary>Loaded instances of a prefab within range; with procreationOnly only those ready to breed.</summary>
    public static int GetNrOfInstances(GameObject prefab, Vector3 center, float maxRange, bool eventCreaturesOnly = false, bool procreationOnly = false)
    {
        if (prefab == null || ZNetScene.instance == null)
        {
            return 0;
        }
        int hash = Utils.GetPrefabName(prefab).GetStableHashCode();
        int count = 0;
        foreach (KeyValuePair<ZDO, ZNetView> pair in ZNetScene.instance.m_instances)
        {
            ZNetView view = pair.Value;
            if (view == null || pair.Key.GetPrefab() != hash || Vector3.Distance(view.transform.position, center) > maxRange)
            {
                continue;
            }
            BaseAI ai = view.GetComponent<BaseAI>();
            Procreation procreation = view.GetComponent<Procreation>();
            if ((!eventCreaturesOnly || (ai != null && ai.m_eventCreature)) &&
                (!procreationOnly || (procreation != null && procreation.ReadyForProcreation())))
            {
                count++;
            }
        }
        return count;
    }
}
