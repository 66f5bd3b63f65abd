// Stand-in for the game's Inventory: a grid of item stacks with saving and loading. Own code
// written from what the plug-in and the other stand-ins call.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Inventory
{
    private const int SaveVersion = 1;

    public string m_name;
    public Sprite m_bkg;
    public int m_width;
    public int m_height;
    public List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    public Action m_onChanged;

    public Inventory(string name, Sprite bkg, int w, int h)
    {
        m_name = name;
        m_bkg = bkg;
        m_width = w;
        m_height = h;
    }

    public int GetWidth() => m_width;
    public int GetHeight() => m_height;
    public string GetName() => m_name;
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public int NrOfItems() => m_inventory.Count;

    public List<ItemDrop.ItemData> GetAllItemsInGridOrder()
    {
        List<ItemDrop.ItemData> items = new List<ItemDrop.ItemData>(m_inventory);
        items.Sort((a, b) => a.m_gridPos.y != b.m_gridPos.y ? a.m_gridPos.y.CompareTo(b.m_gridPos.y) : a.m_gridPos.x.CompareTo(b.m_gridPos.x));
        return items;
    }

    public ItemDrop.ItemData GetItemAt(int x, int y) => m_inventory.Find(i => i.m_gridPos.x == x && i.m_gridPos.y == y);

    public int CountItems(string name)
    {
        int count = 0;
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            if (item.m_shared.m_name == name)
            {
                count += item.m_stack;
            }
        }
        return count;
    }

    /// <summary>First empty slot in row order, or (-1, -1) when the grid is full.</summary>
    public Vector2i FindEmptySlot()
    {
        for (int y = 0; y < m_height; y++)
        {
            for (int x = 0; x < m_width; x++)
            {
                if (GetItemAt(x, y) == null)
                {
                    return new Vector2i(x, y);
                }
            }
        }
        return new Vector2i(-1, -1);
    }

    /// <summary>Room for the stack (or the item's own stack): free space on partial stacks plus empty slots.</summary>
    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1)
    {
        int needed = stack < 0 ? item.m_stack : stack;
        int max = Mathf.Max(1, item.m_shared.m_maxStackSize);
        int room = (m_width * m_height - m_inventory.Count) * max;
        foreach (ItemDrop.ItemData other in m_inventory)
        {
            if (other.StacksWith(item))
            {
                room += Mathf.Max(0, max - other.m_stack);
            }
        }
        return room >= needed;
    }

    /// <summary>Tops up partial stacks of the same item, then takes empty slots; all or nothing.</summary>
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (item == null || !CanAddItem(item))
        {
            return false;
        }
        int max = Mathf.Max(1, item.m_shared.m_maxStackSize);
        int left = item.m_stack;
        foreach (ItemDrop.ItemData other in m_inventory)
        {
            if (left > 0 && other.StacksWith(item) && other.m_stack < max)
            {
                int moved = Mathf.Min(left, max - other.m_stack);
                other.m_stack += moved;
                left -= moved;
            }
        }
        while (left > 0)
        {
            ItemDrop.ItemData part = left == item.m_stack ? item : item.Clone();
            part.m_stack = Mathf.Min(left, max);
            left -= part.m_stack;
            part.m_gridPos = FindEmptySlot();
            m_inventory.Add(part);
        }
        Changed();
        return true;
    }

    /// <summary>Puts the item in the slot: into an empty slot, or onto a stack of the same item with room for all of it.</summary>
    public bool AddItem(ItemDrop.ItemData item, Vector2i pos)
    {
        return item != null && AddItem(item, item.m_stack, pos.x, pos.y, true, true);
    }

    /// <summary>Adds amount of the item at (x, y). A stack of the same item there takes it when stacking is allowed.</summary>
    public bool AddItem(ItemDrop.ItemData item, int amount, int x, int y, bool allowStacking)
    {
        return AddItem(item, amount, x, y, allowStacking, false);
    }

    private bool AddItem(ItemDrop.ItemData item, int amount, int x, int y, bool allowStacking, bool whole)
    {
        if (item == null || amount <= 0 || x < 0 || y < 0 || x >= m_width || y >= m_height)
        {
            return false;
        }
        int max = Mathf.Max(1, item.m_shared.m_maxStackSize);
        ItemDrop.ItemData there = GetItemAt(x, y);
        if (there != null)
        {
            if (!allowStacking || there == item || !there.StacksWith(item) || there.m_stack + amount > max)
            {
                return false;
            }
            there.m_stack += amount;
        }
        else
        {
            if (amount > max)
            {
                return false;
            }
            ItemDrop.ItemData placed = whole ? item : item.Clone();
            placed.m_stack = amount;
            placed.m_gridPos = new Vector2i(x, y);
            m_inventory.Add(placed);
        }
        Changed();
        return true;
    }

    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Remove(item))
        {
            return false;
        }
        Changed();
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item))
        {
            return false;
        }
        item.m_stack -= Mathf.Min(amount, item.m_stack);
        if (item.m_stack <= 0)
        {
            m_inventory.Remove(item);
        }
        Changed();
        return true;
    }

    public bool RemoveOneItem(ItemDrop.ItemData item) => RemoveItem(item, 1);

    public void Changed() => m_onChanged?.Invoke();

    public void Save(ZPackage pkg)
    {
        pkg.Write(SaveVersion);
        pkg.Write(m_inventory.Count);
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            pkg.Write(item.m_dropPrefab != null ? item.m_dropPrefab.name : "");
            pkg.Write(item.m_stack);
            pkg.Write(item.m_gridPos);
            pkg.Write(item.m_quality);
            pkg.Write(item.m_variant);
            pkg.Write(item.m_durability);
        }
    }

    /// <summary>Replaces the contents with the saved ones; each item goes back to its slot through AddItem.</summary>
    public void Load(ZPackage pkg)
    {
        // The save version is read and then ignored, so every package is read in this one layout,
        // unlike the game's Inventory, which reads some fields only when the saved version is new
        // enough.
        pkg.ReadInt();
        int count = pkg.ReadInt();
        m_inventory.Clear();
        for (int i = 0; i < count; i++)
        {
            string prefabName = pkg.ReadString();
            int stack = pkg.ReadInt();
            Vector2i pos = pkg.ReadVector2i();
            int quality = pkg.ReadInt();
            int variant = pkg.ReadInt();
            float durability = pkg.ReadSingle();
            GameObject prefab = ItemDrop.FindPrefab(prefabName);
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop == null)
            {
                Debug.LogWarning("Inventory " + m_name + ": unknown item " + prefabName + " dropped while loading");
                continue;
            }
            ItemDrop.ItemData item = drop.m_itemData.Clone();
            item.m_dropPrefab = prefab;
            item.m_quality = quality;
            item.m_variant = variant;
            item.m_durability = durability;
            item.m_stack = stack;
            AddItem(item, stack, pos.x, pos.y, true);
        }
        Changed();
    }
}
