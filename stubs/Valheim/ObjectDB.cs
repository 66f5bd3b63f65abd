// Stand-in for the game's ObjectDB (the item and recipe registry), Recipe, CraftingStation and
// DropTable. Own code written from what the plug-in calls.
using System;
using System.Collections.Generic;
using UnityEngine;

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;

    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();
    private readonly Dictionary<int, GameObject> m_itemByHash = new Dictionary<int, GameObject>();

    public void Awake()
    {
        instance = this;
        UpdateRegisters();
    }

    public void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    /// <summary>Takes over the items and recipes of another database (the game does this on world load).</summary>
    public void CopyOtherDB(ObjectDB other)
    {
        m_items = new List<GameObject>(other.m_items);
        m_recipes = new List<Recipe>(other.m_recipes);
        UpdateRegisters();
    }

    /// <summary>Rebuilds the name lookup from m_items; the first item of a name wins.</summary>
    public void UpdateRegisters()
    {
        m_itemByHash.Clear();
        foreach (GameObject item in m_items)
        {
            if (item != null && !m_itemByHash.ContainsKey(item.name.GetStableHashCode()))
            {
                m_itemByHash[item.name.GetStableHashCode()] = item;
            }
        }
    }

    public GameObject GetItemPrefab(string name) => name == null ? null : GetItemPrefab(name.GetStableHashCode());

    public GameObject GetItemPrefab(int hash) => m_itemByHash.TryGetValue(hash, out GameObject item) && item != null ? item : null;
}

public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public CraftingStation m_craftingStation;
    public CraftingStation m_repairStation;
    public int m_minStationLevel = 1;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}

public class CraftingStation : MonoBehaviour
{
    public static readonly List<CraftingStation> s_allStations = new List<CraftingStation>();

    public string m_name = "";
    public float m_rangeBuild = 20f;

    public void Awake() => s_allStations.Add(this);
    public void OnDestroy() => s_allStations.Remove(this);

    /// <summary>A placed station of that name within its build range of the point.</summary>
    public static CraftingStation FindStationInRange(string name, Vector3 point) =>
        s_allStations.Find(s => s != null && s.m_name == name && Vector3.Distance(s.transform.position, point) <= s.m_rangeBuild);
}

[Serializable]
public class DropTable
{
    [Serializable]
    public struct DropData
    {
        public GameObject m_item;
        public int m_stackMin;
        public int m_stackMax;
        public float m_weight;
    }

    public List<DropData> m_drops = new List<DropData>();
    public int m_dropMin = 1;
    public int m_dropMax = 1;
    public float m_dropChance = 1f;

    public bool IsEmpty() => m_drops.Count == 0;

    /// <summary>Rolls the table: between m_dropMin and m_dropMax picks by weight, each a stack of its item.</summary>
    public List<ItemDrop.ItemData> GetDropListItems()
    {
        List<ItemDrop.ItemData> result = new List<ItemDrop.ItemData>();
        if (m_drops.Count == 0 || UnityEngine.Random.value > m_dropChance)
        {
            return result;
        }
        float total = 0f;
        m_drops.ForEach(d => total += Mathf.Max(0f, d.m_weight));
        int count = UnityEngine.Random.Range(m_dropMin, m_dropMax + 1);
        for (int i = 0; i < count; i++)
        {
            float pick = UnityEngine.Random.value * total;
            foreach (DropData drop in m_drops)
            {
                pick -= Mathf.Max(0f, drop.m_weight);
                ItemDrop itemDrop = drop.m_item != null ? drop.m_item.GetComponent<ItemDrop>() : null;
                if (pick > 0f || itemDrop == null)
                {
                    continue;
                }
                ItemDrop.ItemData item = itemDrop.m_itemData.Clone();
                item.m_dropPrefab = drop.m_item;
                item.m_stack = Mathf.Max(1, UnityEngine.Random.Range(drop.m_stackMin, drop.m_stackMax + 1));
                result.Add(item);
                break;
            }
        }
        return result;
    }
}
