// Stand-in for the game's Container (a chest whose inventory is kept in its ZDO), InventoryGrid
// (one grid of the inventory screen, where items are dragged and dropped) and InventoryGui (the
// inventory screen with the open container and the crafting panel). Own code written from what
// the plug-in calls.
using System.Collections.Generic;
using UnityEngine;

public class Container : MonoBehaviour, Interactable, Hoverable
{
    public enum PrivacySetting
    {
        Private,
        Group,
        Public
    }

    private static readonly int s_itemsKey = "items".GetStableHashCode();
    private static readonly int s_addedDefaultItemsKey = "addedDefaultItems".GetStableHashCode();

    public string m_name = "Container";
    public Sprite m_bkg;
    public int m_width = 3;
    public int m_height = 2;
    public PrivacySetting m_privacy = PrivacySetting.Public;
    public bool m_autoDestroyEmpty;
    public DropTable m_defaultItems = new DropTable();
    public GameObject m_open;
    public GameObject m_closed;
    public EffectList m_openEffects = new EffectList();
    public EffectList m_closeEffects = new EffectList();

    private ZNetView m_nview;
    private Inventory m_inventory;
    private bool m_inUse;
    private bool m_loading;
    private string m_loadedData;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>() ?? GetComponentInParent<ZNetView>();
        m_inventory = new Inventory(m_name, m_bkg, m_width, m_height);
        m_inventory.m_onChanged = OnContainerChanged;
        UpdateUseVisual();
        if (m_nview == null || m_nview.GetZDO() == null)
        {
            return;
        }
        m_nview.Register<long>("RequestOpen", RPC_RequestOpen);
        m_nview.Register<bool>("OpenRespons", RPC_OpenResponse);
        ZDO zdo = m_nview.GetZDO();
        if (m_nview.IsOwner() && !zdo.GetBool(s_addedDefaultItemsKey, false))
        {
            foreach (ItemDrop.ItemData item in m_defaultItems.GetDropListItems())
            {
                m_inventory.AddItem(item);
            }
            zdo.Set(s_addedDefaultItemsKey, true);
            Save();
        }
        Load();
        InvokeRepeating(nameof(CheckForChanges), 0f, 1f);
    }

    public void OnDestroy()
    {
        if (InventoryGui.instance != null && InventoryGui.instance.m_currentContainer == this)
        {
            InventoryGui.instance.CloseContainer();
        }
    }

    public Inventory GetInventory() => m_inventory;
    public bool IsInUse() => m_inUse;
    public string GetHoverName() => Localization.instance.Localize(m_name);
    public string GetHoverText() => GetHoverName() + " (" + m_inventory.NrOfItems() + "/" + m_width * m_height + ")";
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        // m_privacy is never checked here; in the game, a private container opens only for the
        // player who built it.
        if (hold || m_nview == null || !m_nview.IsValid())
        {
            return false;
        }
        m_nview.InvokeRPC("RequestOpen", ZDOMan.GetSessionID());
        return true;
    }

    /// <summary>The owner grants the container to one user at a time.</summary>
    public void RPC_RequestOpen(long uid, long playerID)
    {
        // The playerID is ignored here; the game checks that player's access and gives the
        // requester ownership of the container before granting it.
        if (!m_nview.IsOwner())
        {
            return;
        }
        m_nview.InvokeRPC("OpenRespons", !m_inUse);
    }

    public void RPC_OpenResponse(long uid, bool granted)
    {
        if (!granted)
        {
            Player.m_localPlayer?.Message(MessageHud.MessageType.Center, "$msg_inuse");
        }
        else if (InventoryGui.instance != null)
        {
            InventoryGui.instance.Show(this);
        }
    }

    public void SetInUse(bool inUse)
    {
        if (m_inUse == inUse)
        {
            return;
        }
        m_inUse = inUse;
        UpdateUseVisual();
        (inUse ? m_openEffects : m_closeEffects)?.Create(transform.position, transform.rotation);
    }

    private void UpdateUseVisual()
    {
        if (m_open != null)
        {
            m_open.SetActive(m_inUse);
        }
        if (m_closed != null)
        {
            m_closed.SetActive(!m_inUse);
        }
    }

    /// <summary>Reloads the inventory when the ZDO holds other contents than the ones last loaded or saved.</summary>
    public void CheckForChanges()
    {
        if (m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetString(s_itemsKey, "") != m_loadedData)
        {
            Load();
        }
    }

    private void OnContainerChanged()
    {
        if (m_loading || m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner())
        {
            return;
        }
        Save();
        if (m_autoDestroyEmpty && !m_inUse && m_inventory.NrOfItems() == 0)
        {
            ZNetScene.instance.Destroy(gameObject);
        }
    }

    public void Save()
    {
        ZPackage pkg = new ZPackage();
        m_inventory.Save(pkg);
        m_loadedData = pkg.GetBase64();
        m_nview.GetZDO().Set(s_itemsKey, m_loadedData);
    }

    public void Load()
    {
        m_loadedData = m_nview.GetZDO().GetString(s_itemsKey, "");
        if (m_loadedData.Length == 0)
        {
            return;
        }
        m_loading = true;
        try
        {
            m_inventory.Load(new ZPackage(m_loadedData));
        }
        finally
        {
            m_loading = false;
        }
    }
}

public class InventoryGrid : MonoBehaviour
{
    public Inventory m_inventory;
    /// <summary>One line per slot as last shown: "x,y: name xstack" or "x,y: -".</summary>
    public List<string> m_elements = new List<string>();

    public void UpdateInventory(Inventory inventory)
    {
        m_inventory = inventory;
        m_elements.Clear();
        if (inventory == null)
        {
            return;
        }
        for (int y = 0; y < inventory.GetHeight(); y++)
        {
            for (int x = 0; x < inventory.GetWidth(); x++)
            {
                ItemDrop.ItemData item = inventory.GetItemAt(x, y);
                m_elements.Add(x + "," + y + ": " + (item != null ? item.m_shared.m_name + " x" + item.m_stack : "-"));
            }
        }
    }

    /// <summary>Drops amount of a dragged item on a slot of this grid: moves it to an empty slot, stacks it on
    /// the same item (as much as fits), or swaps a whole stack with the different item lying there.</summary>
    public bool DropItem(Inventory fromInventory, ItemDrop.ItemData item, int amount, Vector2i pos)
    {
        if (m_inventory == null || fromInventory == null || item == null || amount <= 0 || amount > item.m_stack
            || !fromInventory.ContainsItem(item))
        {
            return false;
        }
        ItemDrop.ItemData there = m_inventory.GetItemAt(pos.x, pos.y);
        if (there == item)
        {
            return true;
        }
        if (there != null && there.StacksWith(item))
        {
            amount = Mathf.Min(amount, there.m_shared.m_maxStackSize - there.m_stack);
        }
        else if (there != null)
        {
            return amount == item.m_stack && Swap(fromInventory, item, there, pos);
        }
        if (amount <= 0 || !m_inventory.AddItem(item, amount, pos.x, pos.y, true))
        {
            return false;
        }
        fromInventory.RemoveItem(item, amount);
        return true;
    }

    private bool Swap(Inventory fromInventory, ItemDrop.ItemData item, ItemDrop.ItemData there, Vector2i pos)
    {
        Vector2i from = item.m_gridPos;
        fromInventory.RemoveItem(item);
        m_inventory.RemoveItem(there);
        if (m_inventory.AddItem(item, pos))
        {
            if (fromInventory.AddItem(there, from))
            {
                return true;
            }
            m_inventory.m_inventory.Remove(item);
        }
        // Refused: both go back where they were.
        item.m_gridPos = from;
        there.m_gridPos = pos;
        fromInventory.m_inventory.Add(item);
        m_inventory.m_inventory.Add(there);
        fromInventory.Changed();
        m_inventory.Changed();
        return false;
    }
}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;

    public Container m_currentContainer;
    public InventoryGrid m_playerGrid;
    public InventoryGrid m_containerGrid;
    public List<Recipe> m_availableRecipes = new List<Recipe>();
    public Recipe m_selectedRecipe;
    /// <summary>The selected recipe's requirements as shown: "name have/need".</summary>
    public List<string> m_requirementList = new List<string>();
    public float m_autoCloseDistance = 4f;
    private bool m_visible;
    private int m_activeGroup;

    public void Awake()
    {
        instance = this;
        m_playerGrid = m_playerGrid ?? NewGrid("PlayerGrid");
        m_containerGrid = m_containerGrid ?? NewGrid("ContainerGrid");
    }

    private InventoryGrid NewGrid(string name)
    {
        GameObject grid = new GameObject(name);
        grid.transform.SetParent(transform, false);
        return grid.AddComponent<InventoryGrid>();
    }

    public void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    public bool IsVisible() => m_visible;
    public bool IsContainerOpen() => m_currentContainer != null;

    public void Show(Container container, int activeGroup = 1)
    {
        m_visible = true;
        m_activeGroup = activeGroup;
        if (container != m_currentContainer)
        {
            CloseContainer();
        }
        m_currentContainer = container;
        if (container != null)
        {
            container.SetInUse(true);
        }
        UpdateContainer(Player.m_localPlayer, 0f);
        UpdateCraftingPanel();
    }

    public void Hide()
    {
        m_visible = false;
        CloseContainer();
    }

    public void CloseContainer()
    {
        if (m_currentContainer != null)
        {
            m_currentContainer.SetInUse(false);
        }
        m_currentContainer = null;
        m_containerGrid.UpdateInventory(null);
    }

    public void Update()
    {
        if (m_visible)
        {
            UpdateContainer(Player.m_localPlayer, Time.deltaTime);
            UpdateCraftingPanel();
        }
    }

    /// <summary>Shows the open container's grid; closes it when it is gone or the player walked away.</summary>
    public void UpdateContainer(Player player, float dt)
    {
        if (player != null)
        {
            m_playerGrid.UpdateInventory(player.GetInventory());
        }
        if (m_currentContainer == null)
        {
            m_containerGrid.UpdateInventory(null);
            return;
        }
        if (player != null && Vector3.Distance(player.transform.position, m_currentContainer.transform.position) > m_autoCloseDistance)
        {
            CloseContainer();
            return;
        }
        m_containerGrid.UpdateInventory(m_currentContainer.GetInventory());
    }

    public void UpdateCraftingPanel()
    {
        Player player = Player.m_localPlayer;
        if (player == null || ObjectDB.instance == null)
        {
            return;
        }
        UpdateRecipeList(player, ObjectDB.instance.m_recipes);
        UpdateRecipe(player);
    }

    /// <summary>Lists the enabled recipes whose crafting station (if any) stands in range of the player.</summary>
    public void UpdateRecipeList(Player player, List<Recipe> recipes)
    {
        m_availableRecipes.Clear();
        foreach (Recipe recipe in recipes)
        {
            // The game builds this list from the recipes the player knows and checks the station
            // level against m_minStationLevel; here every enabled recipe counts, and only the
            // station's presence in range is checked.
            if (recipe != null && recipe.m_enabled && recipe.m_item != null && (recipe.m_craftingStation == null
                || CraftingStation.FindStationInRange(recipe.m_craftingStation.m_name, player.transform.position) != null))
            {
                m_availableRecipes.Add(recipe);
            }
        }
        if (!m_availableRecipes.Contains(m_selectedRecipe))
        {
            m_selectedRecipe = m_availableRecipes.Count > 0 ? m_availableRecipes[0] : null;
        }
    }

    public void UpdateRecipe(Player player)
    {
        SetupRequirementList(player, m_selectedRecipe);
    }

    public void SetupRequirementList(Player player, Recipe recipe)
    {
        m_requirementList.Clear();
        Inventory inventory = player.GetInventory();
        foreach (Piece.Requirement requirement in recipe != null ? recipe.m_resources : new Piece.Requirement[0])
        {
            if (requirement.m_resItem != null)
            {
                string name = requirement.m_resItem.m_itemData.m_shared.m_name;
                int have = inventory != null ? inventory.CountItems(name) : 0;
                // The amount is always for quality level 1 here; the game shows the amounts for
                // the quality being crafted or upgraded to.
                m_requirementList.Add(name + " " + have + "/" + requirement.GetAmount(1));
            }
        }
    }
}
