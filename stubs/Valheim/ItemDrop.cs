// Stand-in for the game's ItemDrop (an item lying in the world) with its nested ItemData and
// SharedData. Own code written from what the plug-in calls.
using System;
using System.Collections.Generic;
using UnityEngine;

public class ItemDrop : MonoBehaviour
{
    public enum ItemType
    {
        None,
        Material,
        Consumable,
        Tool,
        Trophy,
        Utility,
        Misc
    }

    [Serializable]
    public class ItemData
    {
        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public ItemType m_itemType = ItemType.Misc;
            public Sprite[] m_icons = new Sprite[0];
            public int m_variants;
            public int m_maxStackSize = 1;
            public float m_weight = 1f;
            public bool m_teleportable = true;
            public float m_food;
            public float m_foodStamina;
            public float m_foodRegen;
            public float m_foodBurnTime;
            public PieceTable m_buildPieces;
        }

        public int m_stack = 1;
        public int m_quality = 1;
        public int m_variant;
        public float m_durability = 100f;
        public Vector2i m_gridPos;
        public SharedData m_shared = new SharedData();
        public GameObject m_dropPrefab;

        /// <summary>A copy of the item; the shared data stays shared, as it describes the item kind.</summary>
        public ItemData Clone() => (ItemData)MemberwiseClone();

        /// <summary>Same kind of item, so the two may share a stack.</summary>
        public bool StacksWith(ItemData other) =>
            other != null && other.m_shared.m_name == m_shared.m_name && other.m_variant == m_variant && other.m_quality == m_quality;
    }

    public static readonly List<ItemDrop> s_instances = new List<ItemDrop>();
    private static readonly int s_stackKey = "stack".GetStableHashCode();
    private static readonly int s_variantKey = "variant".GetStableHashCode();
    private static readonly int s_qualityKey = "quality".GetStableHashCode();

    public ItemData m_itemData = new ItemData();
    public ZNetView m_nview;

    public void Awake()
    {
        s_instances.Add(this);
        m_nview = GetComponent<ZNetView>();
        // A copy's drop prefab would point at the copy itself; the registered prefab of the same name is the item's kind.
        GameObject prefab = FindPrefab(Utils.GetPrefabName(gameObject));
        if (prefab != null)
        {
            m_itemData.m_dropPrefab = prefab;
        }
        else if (m_itemData.m_dropPrefab == gameObject)
        {
            m_itemData.m_dropPrefab = null;
        }
    }

    /// <summary>Reads the stack a saved item had, or saves a new item's stack.</summary>
    public void Start()
    {
        if (m_nview == null || !m_nview.IsValid())
        {
            return;
        }
        ZDO zdo = m_nview.GetZDO();
        if (zdo.GetInt(s_stackKey, 0) > 0)
        {
            m_itemData.m_stack = zdo.GetInt(s_stackKey, 1);
            m_itemData.m_variant = zdo.GetInt(s_variantKey, 0);
            m_itemData.m_quality = zdo.GetInt(s_qualityKey, 1);
        }
        else
        {
            Save();
        }
    }

    public void OnDestroy()
    {
        s_instances.Remove(this);
    }

    public void Save()
    {
        if (m_nview != null && m_nview.IsValid())
        {
            ZDO zdo = m_nview.GetZDO();
            zdo.Set(s_stackKey, m_itemData.m_stack);
            zdo.Set(s_variantKey, m_itemData.m_variant);
            zdo.Set(s_qualityKey, m_itemData.m_quality);
        }
    }

    /// <summary>Takes one item off the stack; the last one removes the object from the world.</summary>
    public bool RemoveOne()
    {
        if (m_nview != null && !m_nview.IsValid())
        {
            return false;
        }
        if (m_itemData.m_stack <= 1)
        {
            if (m_nview != null && ZNetScene.instance != null)
            {
                ZNetScene.instance.Destroy(gameObject);
            }
            else
            {
                Destroy(gameObject);
            }
            return true;
        }
        m_itemData.m_stack--;
        Save();
        return true;
    }

    /// <summary>Places a stack of the item in the world.</summary>
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        if (item.m_dropPrefab == null)
        {
            return null;
        }
        ItemDrop drop = Instantiate(item.m_dropPrefab, position, rotation).GetComponent<ItemDrop>();
        drop.m_itemData = item.Clone();
        drop.m_itemData.m_dropPrefab = item.m_dropPrefab;
        drop.m_itemData.m_stack = amount > 0 ? amount : item.m_stack;
        drop.Save();
        return drop;
    }

    /// <summary>The registered item prefab of that name: ObjectDB's, else the scene's.</summary>
    public static GameObject FindPrefab(string name)
    {
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
        if (prefab == null && ZNetScene.instance != null)
        {
            prefab = ZNetScene.instance.GetPrefab(name);
        }
        return prefab != null && prefab.GetComponent<ItemDrop>() != null ? prefab : null;
    }
}
