/*
 * Turns suitable wild creatures into tameable, breedable animals just before the scene's own Awake
 * runs, by editing the prefab list it is about to register. Setup indexes prefabs by name, sorts
 * each into vanilla tame, compatible or ignored, and converts candidates. Conversion runs
 * MakeTameable, then CreateBaby, then AddProcreation: the baby may copy the adult's new Tameable,
 * and Procreation needs the finished baby as offspring. s_babies and the inactive prefab holder
 * are static and outlive a world, so a later setup finds adults already carrying TameableAnimal
 * and only re-adds their offspring and refreshes breeding range. Saddle colours and a text report
 * of all three creature groups are produced last.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace TameableAnimals;

[HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.Awake))]
internal static class ZNetScene_Awake_Patch
{
    /// <summary>
    /// As a Harmony prefix this runs before the original Awake body, so babies appended to
    /// m_prefabs are already in the list when Awake processes it; Priority.Last orders it after
    /// other prefixes on the same method.
    /// </summary>
    [HarmonyPriority(Priority.Last)]
    private static void Prefix(ZNetScene __instance)
    {
        CreatureSetup.Setup(__instance.m_prefabs);
        FeedBowlSetup.Register(__instance.m_prefabs);
    }
}

internal static class CreatureSetup
{
    /// <summary>Generated baby prefabs, so every world setup reuses the same instance.</summary>
    private static readonly Dictionary<string, GameObject> s_babies = new Dictionary<string, GameObject>();

    /// <summary>
    /// Created on first use by GetPrefabHolder and kept across scene loads; every generated baby is
    /// parented under it.
    /// </summary>
    private static GameObject s_prefabHolder;

    /// <summary>
    /// Appended to the adult name to build the baby prefab name and to baby material names;
    /// Classify ignores any prefab ending with it, so babies are never converted themselves.
    /// </summary>
    internal const string BabySuffix = "_TA_Baby";

    private enum CreatureKind
    {
        Ignored,
        VanillaTame,
        Compatible
    }

    internal static void Setup(List<GameObject> prefabs)
    {
        // Null entries are skipped and only the first prefab of a given name is kept, so later
        // duplicates are neither classified nor converted.
        Dictionary<string, GameObject> byName = new Dictionary<string, GameObject>();
        foreach (GameObject prefab in prefabs)
        {
            if (prefab != null && !byName.ContainsKey(prefab.name)) byName[prefab.name] = prefab;
        }

        // Hot reload: strip behaviours a previous run attached to prefabs.
        HotReload.RemoveStaleComponents(byName.Values);

        // Borrow gameplay effects from the vanilla Boar.
        byName.TryGetValue("Boar", out GameObject boarAdult);
        // If no Boar prefab exists, both references stay null and the converted animals simply get
        // no borrowed effects.
        Tameable boarTameable = boarAdult ? boarAdult.GetComponent<Tameable>() : null;
        Procreation boarProcreation = boarAdult ? boarAdult.GetComponent<Procreation>() : null;

        // Creature names the user added in config; they make Compatible creatures candidates and
        // trigger the log messages below when a listed creature cannot be used.
        HashSet<string> extra = TameableAnimalsPlugin.ParseList(TameableAnimalsPlugin.ExtraCreatures.Value);
        List<GameObject> changed = new List<GameObject>();
        List<string> vanillaTames = new List<string>();
        List<string> available = new List<string>();

        foreach (GameObject prefab in byName.Values)
        {
            // Each prefab lands in at most one of three report lists: vanillaTames, changed (later
            // done) or available.
            switch (Classify(prefab))
            {
                case CreatureKind.VanillaTame:
                    vanillaTames.Add(prefab.name);
                    if (extra.Contains(prefab.name))
                        TameableAnimalsPlugin.Log.LogInfo(prefab.name + " is already tameable in vanilla; ignored in ExtraCreatures.");
                    break;

                case CreatureKind.Compatible:
                    // A compatible creature that is not a candidate is only offered in the report,
                    // not converted.
                    if (IsCandidate(prefab, extra)) changed.Add(prefab);
                    else available.Add(prefab.name);
                    break;

                default:
                    // Ignored prefabs are mostly non-creatures, so a warning is logged only for
                    // names the user asked for or the plugin knows as animals.
                    if (extra.Contains(prefab.name) || TameableAnimalsPlugin.IsKnownAnimal(prefab.name))
                        TameableAnimalsPlugin.Log.LogWarning(prefab.name +
                            " cannot be made tameable (boss, blocked or incompatible AI).");
                    break;
            }
        }

        List<string> done = new List<string>();
        foreach (GameObject animal in changed)
        {
            // Already converted in an earlier world setup: just make sure the offspring
            // is registered.
            if (animal.GetComponent<TameableAnimal>() != null)
            {
                // Falls back to the adult's Procreation offspring when the cache has no entry or
                // the cached object has been destroyed.
                if (!s_babies.TryGetValue(animal.name, out GameObject knownBaby) || knownBaby == null)
                    knownBaby = animal.GetComponent<Procreation>()?.m_offspring;
                // Contains prevents adding the same baby twice when the list already holds it.
                if (knownBaby != null && !prefabs.Contains(knownBaby)) prefabs.Add(knownBaby);
                if (animal.name == "Bjorn") BearSaddle.AttachToBear(animal, byName, prefabs);
                RefreshPartnerRange(animal);
                done.Add(animal.name);
                continue;
            }

            SpeciesSettings settings = TameableAnimalsPlugin.GetSpecies(animal.name);
            // Disabled species are listed in the report with a note instead of being converted,
            // and are not added to done.
            if (!settings.Enabled.Value)
            {
                available.Add(animal.name + "   (disabled with Enabled = false)");
                continue;
            }

            done.Add(animal.name);
            MakeTameable(animal, settings, byName, boarTameable);
            GameObject baby = CreateBaby(animal, settings, byName);
            AddProcreation(animal, baby, boarProcreation);
            if (animal.name == "Bjorn") BearSaddle.AttachToBear(animal, byName, prefabs);
            // Remembered so that a later world setup, which skips conversion, can still register
            // this same baby instance.
            s_babies[animal.name] = baby;
            prefabs.Add(baby);
            TameableAnimalsPlugin.Log.LogInfo("Now tameable and breedable: " + animal.name + " (offspring: " +
                baby.name + ", partner range " + PartnerRange(animal).ToString("0.0") + " m)");
        }

        // Called once after the loop, whether or not the bear was converted in this pass.
        BearSaddle.EnsureItemRegistered(prefabs);
        AddSaddleColors(byName.Values);
        WriteCreatureReport(done, vanillaTames, available);
    }

    private static void AddSaddleColors(IEnumerable<GameObject> prefabs)
    {
        // Runs over every prefab, vanilla tames included; a prefab qualifies only with a saddle
        // (vanilla or BearSaddleMarker), a saddle item and a colour spec for that item.
        if (!SaddleColors.Enabled) return;
        foreach (GameObject prefab in prefabs)
        {
            Tameable tameable = prefab.GetComponent<Tameable>();
            if (tameable == null) continue;
            bool hasSaddle = tameable.m_saddle != null || prefab.GetComponent<BearSaddleMarker>() != null;
            if (!hasSaddle || tameable.m_saddleItem == null) continue;
            if (SaddleColors.GetSpec(tameable.m_saddleItem.name) == null) continue;
            // The check keeps repeated world setups from stacking SaddleColor components.
            if (prefab.GetComponent<SaddleColor>() == null) prefab.AddComponent<SaddleColor>();
        }
    }

    private static CreatureKind Classify(GameObject prefab)
    {
        // Order of checks matters: a previously converted adult carries both TameableAnimal and
        // Tameable, so the TameableAnimal test must come before the Tameable test or it would be
        // reported as vanilla tame.
        if (prefab.name.EndsWith(BabySuffix) || TameableAnimalsPlugin.IsBlocked(prefab.name) ||
            TameableAnimalsPlugin.IsBabyModel(prefab.name))
            return CreatureKind.Ignored;

        Character character = prefab.GetComponent<Character>();
        // Players and bosses are never converted, nor are prefabs without a Character.
        if (character == null || character is Player || character.m_boss) return CreatureKind.Ignored;

        if (prefab.GetComponent<TameableAnimal>() != null) return CreatureKind.Compatible;
        if (prefab.GetComponent<Growup>() != null) return CreatureKind.Ignored;   // baby, never convert
        if (prefab.GetComponent<Tameable>() != null) return CreatureKind.VanillaTame;

        // AnimalAI creatures qualify directly; MonsterAI ones only when the Character is a
        // Humanoid.
        bool aiCompatible = prefab.GetComponent<AnimalAI>() != null ||
                            (prefab.GetComponent<MonsterAI>() != null && character is Humanoid);
        return aiCompatible ? CreatureKind.Compatible : CreatureKind.Ignored;
    }

    private static bool IsCandidate(GameObject prefab, HashSet<string> extra)
    {
        // Already converted adults stay candidates whatever the current lists say, so their
        // offspring keeps being registered.
        if (prefab.GetComponent<TameableAnimal>() != null) return true;
        string name = prefab.name;
        if (TameableAnimalsPlugin.IsKnownAnimal(name) || extra.Contains(name)) return true;
        // Auto-detection only picks up AnimalAI creatures; MonsterAI humanoids must be known or
        // listed in ExtraCreatures.
        return TameableAnimalsPlugin.AutoDetectAnimals.Value && prefab.GetComponent<AnimalAI>() != null;
    }

    /// <summary>Writes the BepInEx/config report of what the mod did in this world.</summary>
    private static void WriteCreatureReport(List<string> modTames, List<string> vanillaTames, List<string> available)
    {
        // Sorts the caller's lists in place.
        modTames.Sort();
        vanillaTames.Sort();
        available.Sort();

        StringBuilder report = new StringBuilder();
        report.AppendLine("# Generated automatically by TameableAnimals when entering a world. No need to edit it.");
        report.AppendLine("# To make a creature from the last list tameable, add its name to ExtraCreatures");
        report.AppendLine("# in TameableAnimals.ixrizo.Animals.cfg (comma-separated) and restart the game.");
        report.AppendLine();

        report.AppendLine("== Tameable thanks to this mod ==");
        modTames.ForEach(n => report.AppendLine(n));
        report.AppendLine();

        report.AppendLine("== Tameable in vanilla (not modified by this mod) ==");
        vanillaTames.ForEach(n => report.AppendLine(n));
        report.AppendLine();

        report.AppendLine("== Other compatible creatures (add to ExtraCreatures) ==");
        available.ForEach(n => report.AppendLine(n));

        string file = Path.Combine(BepInEx.Paths.ConfigPath, TameableAnimalsPlugin.FilePrefix + ".AvailableCreatures.txt");
        // A failed write only logs a warning, so world setup goes on without the report.
        try
        {
            File.WriteAllText(file, report.ToString());
        }
        catch (Exception e)
        {
            TameableAnimalsPlugin.Log.LogWarning("Could not write " + file + ": " + e.Message);
        }
    }

    private static void MakeTameable(GameObject adult, SpeciesSettings settings, Dictionary<string, GameObject> byName,
        Tameable reference)
    {
        Tameable tameable = adult.AddComponent<Tameable>();
        tameable.m_tamingTime = TameableAnimalsPlugin.TamingTime.Value;
        tameable.m_fedDuration = TameableAnimalsPlugin.FedDuration.Value;
        // Converted animals are tameable but cannot be given follow or stay commands.
        tameable.m_commandable = false;
        if (reference != null)
        {
            tameable.m_tamedEffect = reference.m_tamedEffect;
            tameable.m_sootheEffect = reference.m_sootheEffect;
            tameable.m_petEffect = reference.m_petEffect;
        }

        adult.AddComponent<TameableAnimal>();

        MonsterAI monsterAI = adult.GetComponent<MonsterAI>();
        // Only MonsterAI gets a food list; AnimalAI adults keep whatever the prefab already has.
        // The configured list replaces m_consumeItems entirely, and names that are missing or lack
        // an ItemDrop are logged and skipped, so all bad names yield an empty list.
        if (monsterAI != null)
        {
            List<ItemDrop> foods = new List<ItemDrop>();
            foreach (string food in TameableAnimalsPlugin.ParseList(settings.Foods.Value))
            {
                if (byName.TryGetValue(food, out GameObject prefab) && prefab.GetComponent<ItemDrop>() != null)
                    foods.Add(prefab.GetComponent<ItemDrop>());
                else
                    TameableAnimalsPlugin.Log.LogWarning("Unknown food for " + adult.name + ": " + food);
            }
            monsterAI.m_consumeItems = foods;
        }
    }

    private static void AddProcreation(GameObject adult, GameObject baby, Procreation reference)
    {
        // Breeding values come from global config, except partner range, which depends on this
        // adult's body size.
        Procreation procreation = adult.AddComponent<Procreation>();
        procreation.m_offspring = baby;
        procreation.m_pregnancyDuration = TameableAnimalsPlugin.PregnancyDuration.Value;
        procreation.m_pregnancyChance = TameableAnimalsPlugin.PregnancyChance.Value;
        procreation.m_requiredLovePoints = TameableAnimalsPlugin.RequiredLovePoints.Value;
        procreation.m_maxCreatures = TameableAnimalsPlugin.MaxCreatures.Value;
        procreation.m_totalCheckRange = TameableAnimalsPlugin.TotalCheckRange.Value;
        procreation.m_partnerCheckRange = PartnerRange(adult);
        procreation.m_spawnOffset = 1f;
        if (reference != null)
        {
            procreation.m_loveEffects = reference.m_loveEffects;
            procreation.m_birthEffects = reference.m_birthEffects;
        }
    }

    /// <summary>How close two animals must be to breed: the configured meters
    /// plus the length of the animal's body.</summary>
    internal static float PartnerRange(GameObject animal)
    {
        // Capsule direction 1 is the Y axis, so an upright capsule's length is its diameter;
        // otherwise height lies along the body. Example: radius 0.5, direction 1, scale (2, 2,
        // 1.5) gives 1.0 × 2 = 2, plus a configured 3 m is 5 m. Without a capsule only the
        // configured distance is used.
        float body = 0f;
        CapsuleCollider capsule = animal.GetComponent<CapsuleCollider>();
        if (capsule != null)
        {
            Vector3 scale = animal.transform.localScale;
            float horizontal = Mathf.Max(Mathf.Abs(scale.x), Mathf.Abs(scale.z));
            body = (capsule.direction == 1 ? capsule.radius * 2f : capsule.height) * horizontal;
        }
        return TameableAnimalsPlugin.PartnerCheckRange.Value + body;
    }

    /// <summary>Recomputes the breeding range of an already converted adult.</summary>
    internal static void RefreshPartnerRange(GameObject animal)
    {
        Procreation procreation = animal.GetComponent<Procreation>();
        // Only converted adults are updated; the Growup check leaves babies alone.
        if (procreation != null && animal.GetComponent<TameableAnimal>() != null &&
            animal.GetComponent<Growup>() == null)
            procreation.m_partnerCheckRange = PartnerRange(animal);
    }

    private static GameObject CreateBaby(GameObject adult, SpeciesSettings settings, Dictionary<string, GameObject> byName)
    {
        // By default the baby is a scaled-down copy of the adult; a valid BabyModel that is
        // another creature keeps its own scale, and only naming the adult itself keeps scaling on.
        bool scaled = true;
        GameObject source = adult;
        string model = settings.BabyModel.Value.Trim();
        if (model.Length > 0)
        {
            if (byName.TryGetValue(model, out GameObject modelPrefab) && modelPrefab.GetComponent<Character>() != null)
            {
                source = modelPrefab;
                scaled = modelPrefab == adult;
            }
            else
            {
                TameableAnimalsPlugin.Log.LogWarning("BabyModel '" + model + "' not found for " + adult.name +
                    "; using the scaled-down adult.");
            }
        }

        // Instantiated under the inactive holder, so the copy is inactive in the hierarchy and
        // stays out of the world while serving as a prefab.
        GameObject baby = UnityEngine.Object.Instantiate(source, GetPrefabHolder().transform, false);
        baby.name = adult.name + BabySuffix;
        baby.transform.localPosition = Vector3.zero;

        if (scaled)
        {
            baby.transform.localScale = adult.transform.localScale * TameableAnimalsPlugin.BabyScale.Value;
        }
        else
        {
            baby.transform.localScale = source.transform.localScale;
            // A foreign model must not breed, so its Procreation is removed; the Tameable copy
            // below reads the adult's Tameable, which MakeTameable must already have added.
            foreach (Procreation inherited in baby.GetComponents<Procreation>()) UnityEngine.Object.DestroyImmediate(inherited);
            if (baby.GetComponent<Tameable>() == null)
            {
                Tameable adultTameable = adult.GetComponent<Tameable>();
                Tameable tameable = baby.AddComponent<Tameable>();
                tameable.m_tamingTime = adultTameable.m_tamingTime;
                tameable.m_fedDuration = adultTameable.m_fedDuration;
                tameable.m_commandable = false;
                tameable.m_tamedEffect = adultTameable.m_tamedEffect;
                tameable.m_sootheEffect = adultTameable.m_sootheEffect;
                tameable.m_petEffect = adultTameable.m_petEffect;
            }
            if (baby.GetComponent<TameableAnimal>() == null) baby.AddComponent<TameableAnimal>();
        }

        Character character = baby.GetComponent<Character>();
        string babyName = settings.BabyName.Value.Trim();
        // An empty BabyName falls back to a translation token built from the adult's prefab name
        // and display name.
        if (babyName.Length > 0)
        {
            character.m_name = babyName;
        }
        else
        {
            string adultName = adult.GetComponent<Character>().m_name;
            character.m_name = Translations.GetBabyNameToken(adult.name, adultName);
        }
        // Example: health 200 with factor 0.25 gives 50; health 2 gives 0.5, raised to the floor
        // of 1.
        character.m_health = Mathf.Max(1f, character.m_health * TameableAnimalsPlugin.BabyHealthFactor.Value);

        CharacterDrop drop = baby.GetComponent<CharacterDrop>();
        // Removing CharacterDrop means killing a baby yields no loot.
        if (drop != null) UnityEngine.Object.DestroyImmediate(drop);

        Growup growup = baby.GetComponent<Growup>();
        // A model that already has Growup reuses it; either way it grows into this adult and keeps
        // its tamed state.
        if (growup == null) growup = baby.AddComponent<Growup>();
        growup.m_grownPrefab = adult;
        growup.m_growTime = TameableAnimalsPlugin.GrowTime.Value;
        growup.m_inheritTame = true;

        TintRenderers(baby, TameableAnimalsPlugin.ParseTint(settings.BabyTint.Value));

        return baby;
    }

    private static readonly string[] s_colorProperties = { "_Color", "_BaseColor", "_MainColor", "_TintColor" };

    /// <summary>Multiplies the baby's material colors on its own copies of the materials.</summary>
    private static void TintRenderers(GameObject baby, Color tint)
    {
        // White leaves colours unchanged, so the baby keeps sharing the adult's materials.
        if (tint == Color.white) return;

        // Each distinct material is cloned once per baby and reused on every renderer that shares
        // it, so the adult's materials are never changed.
        Dictionary<Material, Material> copies = new Dictionary<Material, Material>();
        foreach (Renderer renderer in baby.GetComponentsInChildren<Renderer>(true))
        {
            if (!(renderer is SkinnedMeshRenderer || renderer is MeshRenderer)) continue;
            Material[] materials = renderer.sharedMaterials;
            for (int i = 0; i < materials.Length; i++)
            {
                Material material = materials[i];
                if (material == null) continue;
                if (!copies.TryGetValue(material, out Material clone))
                {
                    clone = new Material(material);
                    clone.name = material.name + BabySuffix;
                    foreach (string property in s_colorProperties)
                    {
                        // Only colour properties the shader has are multiplied. Example: a colour
                        // of (0.5, 0.5, 0.5) with tint (1, 0.8, 0.6) becomes (0.5, 0.4, 0.3);
                        // alpha is multiplied too.
                        if (clone.HasProperty(property)) clone.SetColor(property, clone.GetColor(property) * tint);
                    }
                    copies[material] = clone;
                }
                materials[i] = clone;
            }
            renderer.sharedMaterials = materials;
        }
    }

    /// <summary>Inactive holder that keeps generated prefabs out of the world.</summary>
    internal static GameObject GetPrefabHolder()
    {
        // Recreated if it was destroyed; DontDestroyOnLoad keeps it alive across scene changes, so
        // cached babies stay valid.
        if (s_prefabHolder == null)
        {
            s_prefabHolder = new GameObject("TameableAnimals_Prefabs");
            s_prefabHolder.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(s_prefabHolder);
        }
        return s_prefabHolder;
    }
}
