// Stand-in for the game's ZoneSystem (the world's zones and its list of locations such as camps
// and villages) and SoftReference<T> (an asset loaded on demand). Own code written from what the
// plug-in calls.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>A reference to an asset that is only reachable through Asset while loaded.</summary>
[Serializable]
public struct SoftReference<T> where T : UnityEngine.Object
{
    public T m_asset;
    private int m_loads;

    public SoftReference(T asset)
    {
        m_asset = asset;
        m_loads = 0;
    }

    public bool IsValid => m_asset != null;
    public bool IsLoaded => m_loads > 0;
    public T Asset => m_loads > 0 ? m_asset : null;

    public void Load()
    {
        if (IsValid)
        {
            m_loads++;
        }
    }

    public void Release()
    {
        if (m_loads > 0)
        {
            m_loads--;
        }
    }

    public override string ToString() => m_asset != null ? m_asset.name : "(none)";
}

public class ZoneSystem : MonoBehaviour
{
    [Serializable]
    public class ZoneLocation
    {
        public bool m_enable = true;
        public string m_prefabName = "";
        public SoftReference<GameObject> m_prefab;
        public int m_hash;
    }

    public static ZoneSystem instance;

    public List<ZoneLocation> m_locations = new List<ZoneLocation>();
    private readonly Dictionary<int, ZoneLocation> m_locationsByHash = new Dictionary<int, ZoneLocation>();

    public void Awake()
    {
        instance = this;
        SetupLocations();
    }

    public void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    /// <summary>Names and hashes each enabled location, and indexes them by hash.</summary>
    public void SetupLocations()
    {
        m_locationsByHash.Clear();
        foreach (ZoneLocation location in m_locations)
        {
            if (location == null || !location.m_enable)
            {
                continue;
            }
            if (string.IsNullOrEmpty(location.m_prefabName) && location.m_prefab.IsValid)
            {
                location.m_prefabName = location.m_prefab.m_asset.name;
            }
            location.m_hash = location.m_prefabName.GetStableHashCode();
            m_locationsByHash[location.m_hash] = location;
        }
    }

    public ZoneLocation GetLocation(string name) =>
        m_locationsByHash.TryGetValue(name.GetStableHashCode(), out ZoneLocation location) ? location : null;

    /// <summary>The world is flat ground at height 0.</summary>
    public float GetSolidHeight(Vector3 pos) => 0f;
}
