/*
 * Checks what world setup does to ZNetScene's prefabs. Converted animals get the configured taming
 * and breeding values and a baby prefab kept inactive under a holder object. Vanilla tames, bosses
 * and blocked or disabled creatures are left alone, and the report file sorts creatures into
 * sections. Running CreatureSetup.Setup directly on a copied prefab checks ExtraCreatures and the
 * species settings; those tests re-run setup over the world's prefabs in finally. A second world
 * load must neither duplicate babies nor convert a prefab twice.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using UnityEngine;
using Xunit;

namespace TameableAnimals.Tests
{
    // Job 2: world setup, through ZNetScene.Awake.
    public class WorldSetupTests : WorldTest
    {
        private static GameObject Prefab(string name) => ZNetScene.instance.GetPrefab(name);

        [Fact]
        public void WorldSetupMakesTheAnimalsTameableAndBreedableWithABabyEach()
        {
            // Boar is tameable in vanilla; converted animals must share its tamed effect.
            Tameable boar = Prefab("Boar").GetComponent<Tameable>();
            foreach (string name in new[] { "Deer", "Fox", "Bjorn" })
            {
                GameObject adult = Prefab(name);
                Tameable tameable = adult.GetComponent<Tameable>();
                Assert.Equal(TameableAnimalsPlugin.TamingTime.Value, tameable.m_tamingTime);
                Assert.Equal(TameableAnimalsPlugin.FedDuration.Value, tameable.m_fedDuration);
                Assert.False(tameable.m_commandable);
                Assert.Same(boar.m_tamedEffect, tameable.m_tamedEffect);
                Assert.NotNull(adult.GetComponent<TameableAnimal>());

                Procreation procreation = adult.GetComponent<Procreation>();
                GameObject baby = procreation.m_offspring;
                Assert.Equal(name + "_TA_Baby", baby.name);
                Assert.Same(baby, Prefab(baby.name));
                Assert.Equal(TameableAnimalsPlugin.RequiredLovePoints.Value, procreation.m_requiredLovePoints);
                Assert.Equal(TameableAnimalsPlugin.MaxCreatures.Value, procreation.m_maxCreatures);
                CapsuleCollider capsule = adult.GetComponent<CapsuleCollider>();
                // Unity's direction 1 is the Y axis, so an upright capsule counts its diameter and
                // a lying one its height, scaled by z. For example, an upright capsule of radius
                // 0.5 at scale 1 adds 1 to PartnerCheckRange.
                float body = (capsule.direction == 1 ? capsule.radius * 2f : capsule.height) * adult.transform.localScale.z;
                Assert.Equal(TameableAnimalsPlugin.PartnerCheckRange.Value + body, procreation.m_partnerCheckRange, 3);

                Assert.Equal("TameableAnimals_Prefabs", baby.transform.parent.name);
                Assert.False(baby.activeInHierarchy);
                Assert.Equal(adult.transform.localScale * TameableAnimalsPlugin.BabyScale.Value, baby.transform.localScale);
                Character character = adult.GetComponent<Character>();
                // Baby health is the adult's scaled by BabyHealthFactor but never below 1.
                Assert.Equal(Mathf.Max(1f, character.m_health * TameableAnimalsPlugin.BabyHealthFactor.Value), baby.GetComponent<Character>().m_health);
                Growup growup = baby.GetComponent<Growup>();
                Assert.Same(adult, growup.m_grownPrefab);
                Assert.Equal(TameableAnimalsPlugin.GrowTime.Value, growup.m_growTime);
                Assert.True(growup.m_inheritTame);
                Assert.Null(baby.GetComponent<CharacterDrop>());
                Renderer adultRenderer = adult.GetComponentInChildren<Renderer>(true);
                Renderer babyRenderer = baby.GetComponentInChildren<Renderer>(true);
                // Each baby gets its own material with a different colour, and the adult's
                // material must not be renamed.
                Assert.NotSame(adultRenderer.sharedMaterial, babyRenderer.sharedMaterial);
                Assert.NotEqual(adultRenderer.sharedMaterial.GetColor("_Color"), babyRenderer.sharedMaterial.GetColor("_Color"));
                Assert.DoesNotContain("_TA_Baby", adultRenderer.sharedMaterial.name);
            }
            Assert.Equal("$ta_baby_deer", Prefab("Deer_TA_Baby").GetComponent<Character>().m_name);
            // Fox has no name of its own for its baby, so its baby's name is the young-animal
            // token followed by the adult's name.
            Assert.Equal("$ta_young " + Prefab("Fox").GetComponent<Character>().m_name, Prefab("Fox_TA_Baby").GetComponent<Character>().m_name);
            // Bjorn eats its configured foods through the game's MonsterAI.
            Assert.Equal(new[] { "RawMeat", "DeerMeat", "FishRaw", "Honey", "Raspberry", "Blueberries" },
                Prefab("Bjorn").GetComponent<MonsterAI>().m_consumeItems.Select(i => i.name));

            // The seal's baby is the pup's model at its own size, tameable but not breeding.
            GameObject sealBaby = Prefab("Seal_TA_Baby");
            Assert.Equal(Prefab("Seal_Pup").transform.localScale, sealBaby.transform.localScale);
            Assert.NotNull(sealBaby.GetComponent<Tameable>());
            Assert.NotNull(sealBaby.GetComponent<TameableAnimal>());
            Assert.Null(sealBaby.GetComponent<Procreation>());
            Assert.Null(Prefab("Seal_Pup").GetComponent<TameableAnimal>());

            // A second world load re-adds each baby once and converts nothing twice.
            ZNetScene first = ZNetScene.instance;
            // The object starts inactive so that m_prefabs is set before ZNetScene wakes, as in
            // Host.Start.
            GameObject world = new GameObject("_GameMain2");
            world.SetActive(false);
            ZNetScene second = world.AddComponent<ZNetScene>();
            second.m_prefabs = GameContent.Prefabs;
            // The count is taken before Awake, so the later check shows that babies were added.
            int before = second.m_prefabs.Count;
            world.SetActive(true);
            try
            {
                // The second load must add only one entry for the baby, and it must be the same
                // object as the first world's.
                Assert.Equal(1, second.m_prefabs.Count(p => p.name == "Deer_TA_Baby"));
                Assert.Same(first.GetPrefab("Deer_TA_Baby"), second.GetPrefab("Deer_TA_Baby"));
                Assert.Single(second.GetPrefab("Deer").GetComponents<Tameable>());
                Assert.Single(second.GetPrefab("Deer").GetComponents<Procreation>());
                Assert.True(second.m_prefabs.Count > before);
            }
            finally
            {
                Object.DestroyImmediate(world);
                // Points ZNetScene.instance back at the first world for the tests that follow.
                ZNetScene.instance = first;
            }
        }

        [Fact]
        public void VanillaTamesBossesBlockedBabyModelsAndDisabledAreLeftAloneAndExtraCreaturesAreConverted()
        {
            Assert.Null(Prefab("Boar").GetComponent<TameableAnimal>());
            Assert.Single(Prefab("Boar").GetComponents<Tameable>());
            foreach (string name in new[] { "Eikthyr", "Goblin_Gem", "Seal_Pup", "Unbjorn", "Greydwarf" })
            {
                Assert.Null(Prefab(name).GetComponent<Tameable>());
                Assert.Null(Prefab(name + "_TA_Baby"));
            }
            string report = File.ReadAllText(Path.Combine(Paths.ConfigPath, "TameableAnimals.ixrizo.AvailableCreatures.txt"));
            // Trim drops a trailing carriage return from each line, so the headings match exactly.
            string[] lines = report.Split('\n').Select(l => l.Trim()).ToArray();
            int mod = System.Array.IndexOf(lines, "== Tameable thanks to this mod ==");
            int vanilla = System.Array.IndexOf(lines, "== Tameable in vanilla (not modified by this mod) ==");
            int other = System.Array.IndexOf(lines, "== Other compatible creatures (add to ExtraCreatures) ==");
            // Each section runs from its heading to the next blank line.
            Assert.Equal(new[] { "Bjorn", "Deer", "Fox", "Seal" }, lines.Skip(mod + 1).TakeWhile(l => l.Length > 0));
            Assert.Equal(new[] { "Asksvin", "Boar", "Lox" }, lines.Skip(vanilla + 1).TakeWhile(l => l.Length > 0));
            Assert.Equal(new[] { "Greydwarf", "Unbjorn   (disabled with Enabled = false)" }, lines.Skip(other + 1).TakeWhile(l => l.Length > 0));

            // ExtraCreatures converts a listed monster; its unknown foods are warned about. A copy
            // stands in for the prefab, so the world's Greydwarf stays a wild monster.
            GameObject copy = Object.Instantiate(Prefab("Greydwarf"), CreatureSetup.GetPrefabHolder().transform, false);
            copy.name = "Greydwarf";
            Set(TameableAnimalsPlugin.ExtraCreatures, "Greydwarf");
            // Stone is not food, so only Carrot may reach the MonsterAI, and a warning is logged.
            Set(TameableAnimalsPlugin.GetSpecies("Greydwarf").Foods, "Carrot,Stone");
            List<GameObject> prefabs = new List<GameObject> { copy, Prefab("Carrot") };
            try
            {
                CreatureSetup.Setup(prefabs);
                Assert.NotNull(copy.GetComponent<TameableAnimal>());
                Assert.Equal(new[] { "Carrot" }, copy.GetComponent<MonsterAI>().m_consumeItems.Select(i => i.name));
                Assert.Contains(prefabs, p => p.name == "Greydwarf_TA_Baby");
                Assert.Contains("Unknown food for Greydwarf: Stone", Host.Log);
            }
            finally
            {
                Object.DestroyImmediate(copy);
                // ExtraCreatures is cleared directly before setup is re-run over the world's
                // prefabs.
                TameableAnimalsPlugin.ExtraCreatures.Value = "";
                CreatureSetup.Setup(ZNetScene.instance.m_prefabs);
            }
        }

        [Fact]
        public void BabyNameTintHealthAndAMissingModelFollowTheSpeciesSettings()
        {
            // A copy named after a known animal the content lacks, so the world's babies stay.
            GameObject hare = Object.Instantiate(Prefab("Greydwarf"), CreatureSetup.GetPrefabHolder().transform, false);
            hare.name = "Hare";
            SpeciesSettings species = TameableAnimalsPlugin.GetSpecies("Hare");
            Set(species.BabyName, "Kit");
            Set(species.BabyTint, "1,1,1");
            // A BabyModel that does not exist falls back to the scaled-down adult, as the logged
            // message states.
            Set(species.BabyModel, "Nothing");
            // This factor would give almost zero health, so the floor of 1 applies.
            Set(TameableAnimalsPlugin.BabyHealthFactor, 0.0001f);
            List<GameObject> prefabs = new List<GameObject> { hare };
            try
            {
                CreatureSetup.Setup(prefabs);
                GameObject baby = hare.GetComponent<Procreation>().m_offspring;
                Assert.Equal("Kit", baby.GetComponent<Character>().m_name);
                Assert.Equal(1f, baby.GetComponent<Character>().m_health);
                // With a tint of 1,1,1, the baby keeps the adult's material instead of getting a
                // copy.
                Assert.Same(hare.GetComponentInChildren<Renderer>(true).sharedMaterial, baby.GetComponentInChildren<Renderer>(true).sharedMaterial);
                Assert.Equal(hare.transform.localScale * TameableAnimalsPlugin.BabyScale.Value, baby.transform.localScale);
                Assert.Contains("BabyModel 'Nothing' not found for Hare; using the scaled-down adult.", Host.Log);
            }
            finally
            {
                Object.DestroyImmediate(hare);
                CreatureSetup.Setup(ZNetScene.instance.m_prefabs);
            }
        }
    }
}
