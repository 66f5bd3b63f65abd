// Stand-in for the game's content, part 3: the creature prefabs (animals, vanilla tames with their
// saddles, monsters, a boss, the player). Own code; names follow what the plug-in looks up.
using System.Collections.Generic;
using UnityEngine;

public static partial class GameContent
{
    private enum Kind
    {
        Animal,
        Beast,
        Humanoid,
        Player
    }

    /// <summary>A creature with a capsule, a body of size (width, height, length) under "Visual", and its AI.
    /// Skinned bodies have the bones Armature/Hips/Spine_01/Head.</summary>
    private static GameObject Creature(string name, Kind kind, Character.Faction faction, float health, Vector3 body, Color color, bool skinned = true)
    {
        GameObject go = New(name);
        go.AddComponent<Rigidbody>();
        CapsuleCollider capsule = go.AddComponent<CapsuleCollider>();
        bool lying = body.z > body.y;
        capsule.direction = lying ? 2 : 1;
        capsule.radius = Mathf.Min(body.x, lying ? body.y : body.z) * 0.5f;
        capsule.height = lying ? body.z : body.y;
        capsule.center = new Vector3(0f, body.y * 0.5f, 0f);
        Character character = kind == Kind.Player ? go.AddComponent<Player>() : kind == Kind.Animal ? go.AddComponent<Character>() : go.AddComponent<Humanoid>();
        character.m_name = kind == Kind.Player ? "Player" : "$enemy_" + name.ToLowerInvariant();
        character.m_faction = faction;
        character.m_health = health;
        character.m_walkSpeed = 1.5f + 0.5f * Mathf.Max(body.y, body.z);
        character.m_runSpeed = character.m_walkSpeed * 3f;
        if (kind != Kind.Player)
        {
            BaseAI ai = kind == Kind.Animal ? (BaseAI)go.AddComponent<AnimalAI>() : go.AddComponent<MonsterAI>();
            ai.m_viewRange = kind == Kind.Animal ? 20f : 30f;
        }

        Transform visual = Child(go.transform, "Visual", Vector3.zero);
        Vector3 center = new Vector3(0f, body.y * 0.55f, 0f), size = new Vector3(body.x, body.y * 0.7f, body.z);
        Material material = Mat(name, color);
        if (!skinned)
        {
            Visual<MeshRenderer>(visual, "Body", BoxMesh(name, center, size), material, Vector3.zero);
            return go;
        }
        Transform hips = Child(Child(visual, "Armature", Vector3.zero), "Hips", center);
        Transform spine = Child(hips, "Spine_01", new Vector3(0f, body.y * 0.2f, body.z * 0.1f));
        Transform head = Child(spine, "Head", new Vector3(0f, body.y * 0.15f, body.z * 0.4f));
        MeshData data = new MeshData();
        data.Box(center, size, s_fullUv, 0);
        data.Box(head.position, size * 0.3f, s_fullUv, 2);
        Bind(Visual<SkinnedMeshRenderer>(visual, "Body", data.ToMesh(name, true), material, Vector3.zero), hips, spine, head);
        return go;
    }

    /// <summary>Gives a skinned renderer its bones, bind poses and bounds around the first bone.</summary>
    private static void Bind(SkinnedMeshRenderer renderer, params Transform[] bones)
    {
        Matrix4x4[] poses = new Matrix4x4[bones.Length];
        for (int i = 0; i < bones.Length; i++)
        {
            poses[i] = bones[i].worldToLocalMatrix * renderer.transform.localToWorldMatrix;
        }
        renderer.sharedMesh.bindposes = poses;
        renderer.bones = bones;
        renderer.rootBone = bones[0];
        Bounds bounds = renderer.sharedMesh.bounds;
        renderer.localBounds = new Bounds(bones[0].InverseTransformPoint(renderer.transform.TransformPoint(bounds.center)), bounds.size);
    }

    private static void Drops(GameObject go, params (string item, int min, int max, float chance)[] drops)
    {
        CharacterDrop drop = go.AddComponent<CharacterDrop>();
        foreach ((string item, int min, int max, float chance) in drops)
        {
            drop.m_drops.Add(new CharacterDrop.Drop { m_prefab = s_byName[item], m_amountMin = min, m_amountMax = max, m_chance = chance });
        }
    }

    /// <summary>A vanilla tame: eats the foods, tames over time, with the effects the plug-in borrows.</summary>
    private static Tameable Tame(GameObject go, bool commandable, params string[] foods)
    {
        go.GetComponent<MonsterAI>().m_consumeItems = new List<ItemDrop>(System.Array.ConvertAll(foods, f => s_byName[f].GetComponent<ItemDrop>()));
        Tameable tameable = go.AddComponent<Tameable>();
        tameable.m_tamingTime = 1800f;
        tameable.m_fedDuration = 600f;
        tameable.m_commandable = commandable;
        tameable.m_tamedEffect = Effects("fx_creature_tamed");
        tameable.m_sootheEffect = Effects("vfx_creature_soothed");
        tameable.m_petEffect = Effects("fx_pet");
        return tameable;
    }

    /// <summary>The inactive saddle of a mount: a skinned mesh whose seat and blanket hang on the bones "Mount" and
    /// "Mount.001" and whose reins hang on the head, with the rider's attach point.</summary>
    private static void Saddle(GameObject mount, Vector3 body, string item)
    {
        Transform visual = mount.transform.Find("Visual");
        Transform spine = visual.Find("Armature/Hips/Spine_01");
        Transform head = spine.Find("Head");
        float top = body.y * 0.9f;
        Transform seat = Child(spine, "Mount", Vector3.zero);
        seat.position = new Vector3(0f, top, -0.05f * body.z);
        Transform blanket = Child(seat, "Mount.001", Vector3.zero);
        blanket.position = new Vector3(0f, top - 0.1f, -0.2f * body.z);
        Transform attach = Child(seat, "attach", Vector3.zero);
        attach.position = new Vector3(0f, top + 0.35f, -0.1f * body.z);

        Rect cloth = new Rect(0f, 0f, 0.5f, 1f), reins = new Rect(0.55f, 0.55f, 0.4f, 0.4f);
        MeshData data = new MeshData();
        data.Box(new Vector3(0f, top + 0.15f, -0.1f * body.z), new Vector3(body.x * 0.5f, 0.3f, body.z * 0.35f), cloth, 0);
        data.Box(new Vector3(0f, top - body.y * 0.15f, -0.1f * body.z), new Vector3(body.x * 1.05f, body.y * 0.3f, body.z * 0.3f), cloth, 1);
        data.Box(new Vector3(0f, top + 0.1f, body.z * 0.3f), new Vector3(body.x * 0.4f, 0.04f, body.z * 0.4f), reins, 2);
        GameObject saddle = Child(visual, "saddle", Vector3.zero).gameObject;
        saddle.SetActive(false);
        ItemDrop saddleItem = s_byName[item].GetComponent<ItemDrop>();
        SkinnedMeshRenderer renderer = saddle.AddComponent<SkinnedMeshRenderer>();
        renderer.sharedMesh = data.ToMesh(item + "_saddle", true);
        renderer.sharedMaterial = saddleItem.GetComponent<MeshRenderer>().sharedMaterial;
        Bind(renderer, seat, blanket, head);

        Tameable tameable = mount.GetComponent<Tameable>();
        Sadle sadle = saddle.AddComponent<Sadle>();
        sadle.m_attachPoint = attach;
        sadle.m_hoverText = saddleItem.m_itemData.m_shared.m_name;
        sadle.m_mountIcon = saddleItem.m_itemData.m_shared.m_icons[0];
        sadle.m_tambable = tameable;
        tameable.m_saddle = sadle;
        tameable.m_saddleItem = saddleItem;
    }

    private static void BuildCreatures()
    {
        Character.Faction animals = Character.Faction.AnimalsVeg;
        Vector3 deerBody = new Vector3(0.6f, 1.4f, 1.6f);
        GameObject deer = Creature("Deer", Kind.Animal, animals, 10f, deerBody, new Color(0.6f, 0.4f, 0.25f));
        Visual<MeshRenderer>(deer.transform.Find("Visual/Armature/Hips/Spine_01/Head"), "antlers",
            BoxMesh("antlers", Vector3.zero, new Vector3(0.6f, 0.4f, 0.1f)), Mat("antlers", new Color(0.85f, 0.8f, 0.7f)), new Vector3(0f, 0.3f, 0f));
        Drops(deer, ("DeerMeat", 1, 2, 1f));
        Drops(Creature("Fox", Kind.Animal, animals, 8f, new Vector3(0.35f, 0.5f, 0.8f), new Color(0.9f, 0.45f, 0.1f), false), ("RawMeat", 1, 1, 1f));
        GameObject seal = Creature("Seal", Kind.Animal, animals, 20f, new Vector3(0.7f, 0.6f, 1.6f), new Color(0.45f, 0.45f, 0.5f));
        Drops(seal, ("RawMeat", 1, 2, 1f));
        Growup pup = Creature("Seal_Pup", Kind.Animal, animals, 5f, new Vector3(0.4f, 0.35f, 0.8f), new Color(0.85f, 0.85f, 0.9f), false).AddComponent<Growup>();
        pup.m_grownPrefab = seal;
        pup.m_growTime = 3000f;

        Vector3 bearBody = new Vector3(1.4f, 1.6f, 2.4f);
        Drops(Creature("Bjorn", Kind.Humanoid, Character.Faction.ForestMonsters, 400f, bearBody, new Color(0.35f, 0.22f, 0.12f)),
            ("BjornHide", 2, 3, 1f), ("TrophyBjorn", 1, 1, 0.1f));
        Drops(Creature("Unbjorn", Kind.Humanoid, Character.Faction.PlainsMonsters, 600f, new Vector3(1.4f, 1.7f, 2.5f), new Color(0.6f, 0.6f, 0.65f)),
            ("BjornHide", 2, 3, 1f));

        GameObject boar = Creature("Boar", Kind.Beast, animals, 10f, new Vector3(0.6f, 0.8f, 1.2f), new Color(0.4f, 0.3f, 0.25f));
        Tame(boar, false, "Raspberry", "Blueberries", "Carrot", "Turnip");
        GameObject piggy = Creature("Boar_piggy", Kind.Beast, animals, 5f, new Vector3(0.3f, 0.4f, 0.6f), new Color(0.6f, 0.45f, 0.35f), false);
        Tame(piggy, false, "Raspberry", "Blueberries");
        Growup grow = piggy.AddComponent<Growup>();
        grow.m_grownPrefab = boar;
        grow.m_growTime = 3000f;
        Procreation procreation = boar.AddComponent<Procreation>();
        procreation.m_offspring = piggy;
        procreation.m_loveEffects = Effects("vfx_boar_love");
        procreation.m_birthEffects = Effects("vfx_boar_birth");
        Drops(boar, ("RawMeat", 1, 2, 1f));

        Vector3 loxBody = new Vector3(2.4f, 2.6f, 4.2f);
        GameObject lox = Creature("Lox", Kind.Beast, Character.Faction.PlainsMonsters, 1000f, loxBody, new Color(0.45f, 0.35f, 0.3f));
        Tame(lox, true, "Cloudberry", "Blueberries");
        Saddle(lox, loxBody, "SaddleLox");
        Drops(lox, ("RawMeat", 2, 4, 1f));
        Vector3 asksvinBody = new Vector3(1f, 1.8f, 2.6f);
        GameObject asksvin = Creature("Asksvin", Kind.Beast, Character.Faction.AnimalsVeg, 300f, asksvinBody, new Color(0.3f, 0.5f, 0.3f));
        Tame(asksvin, true, "Onion", "Carrot");
        Saddle(asksvin, asksvinBody, "SaddleAsksvin");

        Drops(Creature("Greydwarf", Kind.Humanoid, Character.Faction.ForestMonsters, 40f, new Vector3(0.8f, 1.8f, 0.6f), new Color(0.3f, 0.35f, 0.4f)),
            ("Wood", 1, 2, 1f));
        Creature("Eikthyr", Kind.Beast, Character.Faction.Boss, 500f, new Vector3(2f, 3f, 4f), new Color(0.2f, 0.2f, 0.25f)).GetComponent<Character>().m_boss = true;
        Creature("Goblin_Gem", Kind.Humanoid, Character.Faction.PlainsMonsters, 150f, new Vector3(0.8f, 1.6f, 0.6f), new Color(0.5f, 0.6f, 0.4f));
        Creature("Player", Kind.Player, Character.Faction.Players, 25f, new Vector3(0.6f, 1.8f, 0.4f), new Color(0.85f, 0.7f, 0.6f));
    }
}
