// Stand-in for the game's content, part 2: the item, piece and location prefabs, the recipes, and
// the lists the host hands to ZNetScene, ObjectDB and ZoneSystem. Everything is built once per
// process in code under an inactive root. Own code; names follow what the plug-in looks up.
using System.Collections.Generic;
using UnityEngine;

public static partial class GameContent
{
    /// <summary>The foods of the plug-in's default food lists.</summary>
    public static readonly string[] Foods =
    {
        "Raspberry", "Blueberries", "Carrot", "Turnip", "RawMeat", "Cloudberry", "Onion", "FishRaw", "Fish1", "Fish2",
        "Fish3", "Fish6", "Fish7", "Fish10", "DeerMeat", "Honey", "Entrails"
    };

    private static bool s_built;
    private static GameObject s_root;
    private static readonly List<GameObject> s_prefabs = new List<GameObject>();
    private static readonly List<GameObject> s_items = new List<GameObject>();
    private static readonly List<Recipe> s_recipes = new List<Recipe>();
    private static readonly List<ZoneSystem.ZoneLocation> s_locations = new List<ZoneSystem.ZoneLocation>();
    private static readonly Dictionary<string, GameObject> s_byName = new Dictionary<string, GameObject>();

    /// <summary>The inactive object that holds every prefab.</summary>
    public static GameObject Root => Built(() => s_root);
    /// <summary>Every networked prefab (items, pieces, creatures, the player) for ZNetScene.m_prefabs; a new list each call.</summary>
    public static List<GameObject> Prefabs => Built(() => new List<GameObject>(s_prefabs));
    /// <summary>The item prefabs for ObjectDB.m_items; a new list each call.</summary>
    public static List<GameObject> Items => Built(() => new List<GameObject>(s_items));
    /// <summary>The recipes for ObjectDB.m_recipes; a new list each call.</summary>
    public static List<Recipe> Recipes => Built(() => new List<Recipe>(s_recipes));
    /// <summary>The locations for ZoneSystem.m_locations; a new list each call.</summary>
    public static List<ZoneSystem.ZoneLocation> Locations => Built(() => new List<ZoneSystem.ZoneLocation>(s_locations));

    /// <summary>A prefab (or the location, the piece table or an effect) by name, or null.</summary>
    public static GameObject Get(string name) => Built(() => s_byName.TryGetValue(name, out GameObject go) ? go : null);

    private static T Built<T>(System.Func<T> value)
    {
        if (!s_built)
        {
            s_built = true;
            s_root = new GameObject("GameContent");
            s_root.SetActive(false);
            BuildItems();
            BuildPieces();
            BuildCreatures();
            BuildLocation();
        }
        return value();
    }

    /// <summary>An object under the root, found by Get; networked prefabs get a ZNetView and are listed.</summary>
    private static GameObject New(string name, bool networked = true)
    {
        GameObject go = new GameObject(name);
        go.transform.SetParent(s_root.transform, false);
        s_byName[name] = go;
        if (networked)
        {
            go.AddComponent<ZNetView>();
            s_prefabs.Add(go);
        }
        return go;
    }

    private static ItemDrop Item(string name, ItemDrop.ItemType type, int maxStack, Color color, Vector3 size, Sprite icon = null, Material material = null)
    {
        GameObject go = New(name);
        go.AddComponent<Rigidbody>();
        go.AddComponent<BoxCollider>().size = size;
        go.AddComponent<MeshFilter>().sharedMesh = BoxMesh(name, Vector3.zero, size);
        go.AddComponent<MeshRenderer>().sharedMaterial = material ?? Mat(name, color);
        ItemDrop drop = go.AddComponent<ItemDrop>();
        ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
        // The token comes from the prefab name, which need not match the game's: there RawMeat is
        // named $item_boar_meat.
        shared.m_name = "$item_" + name.ToLowerInvariant();
        shared.m_description = shared.m_name + "_description";
        shared.m_itemType = type;
        shared.m_maxStackSize = maxStack;
        shared.m_icons = new[] { icon ?? Icon(name, color) };
        drop.m_itemData.m_dropPrefab = go;
        s_items.Add(go);
        return drop;
    }

    private static void BuildItems()
    {
        Color[] colors =
        {
            new Color(0.85f, 0.1f, 0.2f), new Color(0.2f, 0.25f, 0.8f), new Color(0.95f, 0.5f, 0.1f), new Color(0.9f, 0.85f, 0.7f),
            new Color(0.8f, 0.3f, 0.3f), new Color(1f, 0.7f, 0.2f), new Color(0.85f, 0.75f, 0.55f)
        };
        for (int i = 0; i < Foods.Length; i++)
        {
            string food = Foods[i];
            bool fish = food.StartsWith("Fish");
            Color color = fish ? new Color(0.5f, 0.6f, 0.7f) : i < colors.Length ? colors[i] : new Color(0.7f, 0.4f, 0.3f);
            ItemDrop drop = Item(food, ItemDrop.ItemType.Consumable, 50, color, fish ? new Vector3(0.12f, 0.1f, 0.45f) : new Vector3(0.18f, 0.16f, 0.22f));
            // Here health grows with the list index, and every food gets the same stamina and burn
            // time; in the game these values differ from food to food.
            drop.m_itemData.m_shared.m_food = 10f + i;
            drop.m_itemData.m_shared.m_foodStamina = 10f;
            drop.m_itemData.m_shared.m_foodBurnTime = 900f;
        }

        // The carrot has leaves; the turnip shows a level of detail group.
        Transform carrot = s_byName["Carrot"].transform;
        Visual<MeshRenderer>(carrot, "leaves", BoxMesh("carrot_leaves", Vector3.zero, new Vector3(0.12f, 0.2f, 0.04f)),
            Mat("carrot_leaves", new Color(0.2f, 0.6f, 0.15f)), new Vector3(0f, 0.18f, 0f));
        GameObject turnip = s_byName["Turnip"];
        MeshRenderer far = Visual<MeshRenderer>(turnip.transform, "lod1", BoxMesh("turnip_lod1", Vector3.zero, new Vector3(0.16f, 0.14f, 0.2f)),
            turnip.GetComponent<MeshRenderer>().sharedMaterial, Vector3.zero);
        turnip.AddComponent<LODGroup>().SetLODs(new[]
        {
            new LOD(0.3f, new Renderer[] { turnip.GetComponent<MeshRenderer>() }), new LOD(0.05f, new Renderer[] { far })
        });

        Item("BjornHide", ItemDrop.ItemType.Material, 50, new Color(0.35f, 0.22f, 0.12f), new Vector3(0.5f, 0.05f, 0.4f));
        Item("LeatherScraps", ItemDrop.ItemType.Material, 50, new Color(0.55f, 0.4f, 0.25f), new Vector3(0.3f, 0.05f, 0.3f));
        Item("Bronze", ItemDrop.ItemType.Material, 50, new Color(0.8f, 0.5f, 0.25f), new Vector3(0.3f, 0.1f, 0.15f));
        Item("Wood", ItemDrop.ItemType.Material, 50, new Color(0.55f, 0.38f, 0.2f), new Vector3(0.15f, 0.15f, 1f));
        Item("FineWood", ItemDrop.ItemType.Material, 50, new Color(0.75f, 0.6f, 0.4f), new Vector3(0.15f, 0.15f, 1f));
        Item("TrophyBjorn", ItemDrop.ItemType.Trophy, 20, new Color(0.3f, 0.2f, 0.1f), new Vector3(0.4f, 0.4f, 0.4f));

        ItemDrop hammer = Item("Hammer", ItemDrop.ItemType.Tool, 1, new Color(0.5f, 0.4f, 0.3f), new Vector3(0.1f, 0.6f, 0.25f));
        hammer.m_itemData.m_shared.m_buildPieces = New("_HammerPieceTable", false).AddComponent<PieceTable>();

        foreach ((string name, float hue) in new[] { ("SaddleLox", 0f), ("SaddleAsksvin", 0.52f) })
        {
            Material material = Mat(name, Color.white, SaddleTexture(name + "_tex", hue));
            Item(name, ItemDrop.ItemType.Utility, 1, Color.white, new Vector3(1f, 0.3f, 1.2f), SaddleIcon(name, hue), material);
        }
    }

    private static Piece.Requirement[] Cost(params (string item, int amount)[] costs)
    {
        List<Piece.Requirement> result = new List<Piece.Requirement>();
        foreach ((string item, int amount) in costs)
        {
            result.Add(new Piece.Requirement { m_resItem = s_byName[item].GetComponent<ItemDrop>(), m_amount = amount, m_amountPerLevel = 0 });
        }
        return result.ToArray();
    }

    private static EffectList Effects(params string[] names)
    {
        EffectList list = new EffectList { m_effectPrefabs = new EffectList.EffectData[names.Length] };
        for (int i = 0; i < names.Length; i++)
        {
            GameObject prefab = s_byName.TryGetValue(names[i], out GameObject known) ? known : New(names[i], false);
            list.m_effectPrefabs[i] = new EffectList.EffectData { m_prefab = prefab };
        }
        return list;
    }

    private static Recipe NewRecipe(string item, CraftingStation station, int level, params (string, int)[] costs)
    {
        Recipe recipe = ScriptableObject.CreateInstance<Recipe>();
        recipe.name = "Recipe_" + item;
        recipe.m_item = s_byName[item].GetComponent<ItemDrop>();
        recipe.m_craftingStation = station;
        recipe.m_repairStation = station;
        recipe.m_minStationLevel = level;
        recipe.m_resources = Cost(costs);
        s_recipes.Add(recipe);
        return recipe;
    }

    private static void BuildPieces()
    {
        Material wood = Mat("wood", new Color(0.6f, 0.42f, 0.25f));
        GameObject bench = New("piece_workbench");
        bench.AddComponent<BoxCollider>().size = new Vector3(2f, 1f, 1f);
        Piece benchPiece = bench.AddComponent<Piece>();
        benchPiece.m_name = "$piece_workbench";
        benchPiece.m_category = Piece.PieceCategory.Crafting;
        benchPiece.m_resources = Cost(("Wood", 10));
        benchPiece.m_icon = Icon("piece_workbench", wood.color);
        CraftingStation station = bench.AddComponent<CraftingStation>();
        station.m_name = "$piece_workbench";
        bench.AddComponent<WearNTear>().m_new = Visual<MeshRenderer>(bench.transform, "New",
            BoxMesh("workbench", new Vector3(0f, 0.5f, 0f), new Vector3(2f, 1f, 1f)), wood, Vector3.zero).gameObject;

        GameObject chest = New("piece_chest_wood");
        chest.AddComponent<BoxCollider>().size = new Vector3(1.4f, 0.8f, 0.8f);
        chest.AddComponent<BoxCollider>().center = new Vector3(0f, 0.9f, 0f);
        Piece piece = chest.AddComponent<Piece>();
        piece.m_name = "$piece_chestwood";
        piece.m_description = "$piece_chestwood_description";
        piece.m_category = Piece.PieceCategory.Furniture;
        piece.m_craftingStation = station;
        piece.m_resources = Cost(("Wood", 10));
        piece.m_icon = Icon("piece_chest_wood", wood.color);
        WearNTear wear = chest.AddComponent<WearNTear>();
        List<Renderer> lod0 = new List<Renderer>();
        foreach (string state in new[] { "New", "Worn", "Broken" })
        {
            MeshRenderer box = Visual<MeshRenderer>(chest.transform, state, BoxMesh("chest_" + state, new Vector3(0f, 0.4f, 0f), new Vector3(1.4f, 0.8f, 0.8f)), wood, Vector3.zero);
            lod0.Add(box);
        }
        wear.m_new = lod0[0].gameObject;
        wear.m_worn = lod0[1].gameObject;
        wear.m_broken = lod0[2].gameObject;
        wear.m_fragmentRoots = new[] { Child(chest.transform, "fragments", Vector3.zero).gameObject };
        Container container = chest.AddComponent<Container>();
        container.m_name = "$piece_chestwood";
        container.m_width = 5;
        container.m_height = 2;
        container.m_bkg = Icon("chest_bkg", new Color(0.3f, 0.2f, 0.1f));
        container.m_openEffects = Effects("sfx_chest_open");
        container.m_closeEffects = Effects("sfx_chest_close");
        container.m_open = Visual<MeshRenderer>(chest.transform, "lid_open", BoxMesh("lid_open", Vector3.zero, new Vector3(1.4f, 0.8f, 0.1f)), wood, new Vector3(0f, 1.2f, -0.4f)).gameObject;
        container.m_closed = Visual<MeshRenderer>(chest.transform, "lid_closed", BoxMesh("lid_closed", Vector3.zero, new Vector3(1.4f, 0.1f, 0.8f)), wood, new Vector3(0f, 0.85f, 0f)).gameObject;
        chest.AddComponent<LODGroup>().SetLODs(new[] { new LOD(0.1f, lod0.ToArray()) });

        // The hammer's table holds only these two pieces; the game's hammer builds many more.
        PieceTable table = s_byName["_HammerPieceTable"].GetComponent<PieceTable>();
        table.m_pieces.Add(bench);
        table.m_pieces.Add(chest);

        // The game's hammer recipe also costs stone; here it needs wood alone.
        NewRecipe("Hammer", null, 1, ("Wood", 3));
        NewRecipe("SaddleLox", station, 2, ("LeatherScraps", 10), ("Bronze", 2));
        NewRecipe("SaddleAsksvin", station, 2, ("LeatherScraps", 10), ("Bronze", 2));
    }

    /// <summary>Hildir's camp: a location holding the bowl-shaped bucket the plug-in's feeding bowls are made from.</summary>
    private static void BuildLocation()
    {
        GameObject camp = New("Hildir_camp", false);
        Transform props = Child(camp.transform, "Props", new Vector3(3f, 0f, 2f));
        MeshData bowl = new MeshData();
        bowl.Lathe(new[]
        {
            new Vector2(0f, 0f), new Vector2(1.15f, 0f), new Vector2(1.25f, 0.45f), new Vector2(1.3f, 0.85f), new Vector2(1.18f, 0.85f),
            new Vector2(1.1f, 0.5f), new Vector2(1.05f, 0.2f), new Vector2(0f, 0.2f)
        }, 24, s_fullUv);
        Material material = Mat("fi_vil_container_bucket", new Color(0.9f, 0.85f, 0.8f),
            Texture("bucket_wood", 16, (x, y) => new Color(0.55f + 0.05f * (x % 3), 0.38f, 0.22f)));
        material.SetFloat("_Metallic", 0f);
        material.SetFloat("_Glossiness", 0.2f);
        Transform bucket = Visual<MeshRenderer>(props, "fi_vil_container_bucket01", bowl.ToMesh("fi_vil_container_bucket01"), material, new Vector3(-1f, 0f, 0.5f)).transform;
        bucket.localRotation = Quaternion.Euler(0f, 35f, 0f);
        Visual<MeshRenderer>(props, "fi_vil_crate", BoxMesh("crate", new Vector3(0f, 0.4f, 0f), new Vector3(0.8f, 0.8f, 0.8f)), material, new Vector3(2f, 0f, 0f));
        s_locations.Add(new ZoneSystem.ZoneLocation { m_prefabName = "Hildir_camp", m_prefab = new SoftReference<GameObject>(camp) });
    }
}
