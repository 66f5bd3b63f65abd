/*
 * Tests the bear saddle. SaddleTest records the item drops that exist when a test object is built
 * and destroys any new ones on Dispose, so a saddle dropped by a dying bear does not reach later
 * tests. BearSaddleTests checks the saddle item, its recipe and the saddle fitted to a spawned
 * bear. It also drives the ta_bearsaddle console command through the terminal and compares the
 * chat lines and the saved config file. The last test builds throwaway ObjectDB instances to see
 * how the recipe settings change what gets registered, then puts ObjectDB.instance back.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using UnityEngine;
using Xunit;
using P = TameableAnimals.TameableAnimalsPlugin;

namespace TameableAnimals.Tests
{
    /// <summary>Also removes the items dropped in the world during the test.</summary>
    public abstract class SaddleTest : WorldTest
    {
        /// <summary>
        /// The snapshot is taken when the test object is built, before the test body runs; xUnit
        /// builds a new instance per test, so each test compares against its own starting set.
        /// </summary>
        private readonly HashSet<ItemDrop> m_before = new HashSet<ItemDrop>(ItemDrop.s_instances);

        /// <summary>
        /// The last entry of the drop list, read right after the bear dies to find the dropped
        /// saddle.
        /// </summary>
        protected static ItemDrop LastDrop => ItemDrop.s_instances.Last();

        /// <summary>
        /// Position comparison with a 0.0001 tolerance, because offsets added to float positions do
        /// not land exactly.
        /// </summary>
        protected static bool Near(Vector3 a, Vector3 b) => (a - b).magnitude < 1e-4f;

        public override void Dispose()
        {
            // Iterates over a copy so the loop is unaffected if destroying a drop changes
            // s_instances; the null check skips objects that Unity has already destroyed.
            foreach (ItemDrop drop in ItemDrop.s_instances.ToArray())
                if (drop != null && !m_before.Contains(drop)) Object.DestroyImmediate(drop.gameObject);
            base.Dispose();
        }
    }

    // Job 6: the bear saddle and the ta_bearsaddle console command.
    public class BearSaddleTests : SaddleTest
    {
        [Fact]
        public void BearSaddleItemRecipeAndFittedSaddleOnASpawnedBear()
        {
            ObjectDB db = ObjectDB.instance;
            // The new item has its own name token, while the lox saddle keeps the vanilla one, so
            // adding the bear saddle leaves the lox saddle's name untouched.
            ItemDrop item = db.GetItemPrefab("SaddleBjorn").GetComponent<ItemDrop>();
            Assert.Equal("$ta_item_saddlebjorn", item.m_itemData.m_shared.m_name);
            Assert.Equal("$item_saddlelox", db.GetItemPrefab("SaddleLox").GetComponent<ItemDrop>().m_itemData.m_shared.m_name);
            // Exactly one recipe makes the item: a level-2 workbench and these three costs in this
            // order.
            Recipe recipe = Assert.Single(db.m_recipes, r => r.m_item == item);
            Assert.Equal("piece_workbench", recipe.m_craftingStation.name);
            Assert.Equal(2, recipe.m_minStationLevel);
            Assert.Equal("BjornHide:4,LeatherScraps:8,Bronze:2", Costs(recipe));
            // The Bjorn prefab takes this very item instance as its saddle, drops it on death and
            // carries the marker component.
            GameObject prefab = ZNetScene.instance.GetPrefab("Bjorn");
            Assert.Same(item, prefab.GetComponent<Tameable>().m_saddleItem);
            Assert.True(prefab.GetComponent<Tameable>().m_dropSaddleOnDeath);
            Assert.NotNull(prefab.GetComponent<BearSaddleMarker>());

            GameObject bear = Spawn("Bjorn", new Vector3(5f, 0f, 5f));
            Tameable tameable = bear.GetComponent<Tameable>();
            // The spawned bear's saddle is the bear saddle, hung on the Spine_01 bone, with its
            // own rider attach point.
            Sadle saddle = tameable.m_saddle;
            Assert.Equal("TA_BearSaddle", saddle.name);
            Assert.Equal("Spine_01", saddle.transform.parent.name);
            Assert.Equal("TA_BearSaddleAttach", saddle.m_attachPoint.name);
            // The baked mesh holds exactly the lox saddle's triangles whose corners hang on the Mount bones.
            SkinnedMeshRenderer lox = ZNetScene.instance.GetPrefab("Lox").GetComponent<Tameable>().m_saddle.GetComponent<SkinnedMeshRenderer>();
            BoneWeight[] weights = lox.sharedMesh.boneWeights;
            int[] tris = lox.sharedMesh.triangles;
            // Every third index starts a triangle, and a triangle counts when all three of its
            // vertices have their first bone weight on a bone whose name starts with Mount; for
            // example, 300 indices make 100 triangles, and if 40 pass, the bear mesh must hold 120
            // indices.
            int mount = Enumerable.Range(0, tris.Length).Where(i => i % 3 == 0)
                .Count(i => tris.Skip(i).Take(3).All(v => lox.bones[weights[v].boneIndex0].name.StartsWith("Mount")));
            // At least one triangle, but not all of them, must pass, so the filter really removes
            // part of the lox saddle.
            Assert.InRange(mount, 1, tris.Length / 3 - 1);
            Assert.Equal(mount * 3, saddle.GetComponent<MeshFilter>().sharedMesh.triangles.Length);
            // The baked copy is a static mesh: no skinned renderer, the lox materials on a plain
            // MeshRenderer, and a single collider that is a trigger box.
            Assert.Null(saddle.GetComponent<SkinnedMeshRenderer>());
            Assert.Equal(lox.sharedMaterials, saddle.GetComponent<MeshRenderer>().sharedMaterials);
            Assert.True(Assert.IsType<BoxCollider>(Assert.Single(saddle.GetComponents<Collider>())).isTrigger);

            // Tamed, it takes the bear saddle, and dying drops it.
            bear.GetComponent<Character>().SetTamed(true);
            // Once tamed, the bear accepts a copy of the item and shows the saddle; setting health
            // to zero must then leave a SaddleBjorn drop as the newest one.
            Assert.True(tameable.UseItem(Host.Player, item.m_itemData.Clone()));
            Assert.True(saddle.gameObject.activeSelf);
            bear.GetComponent<Character>().SetHealth(0f);
            Assert.Equal("SaddleBjorn(Clone)", LastDrop.name);
        }

        [Fact]
        public void ConsoleCommandMovesEveryBearsSaddleSavesAndPrints()
        {
            // Zero offsets and unit scale give a known baseline, and the positions read below are
            // taken after these settings.
            Set(P.BearSaddleOffset, "0,0,0");
            Set(P.BearSaddleScale, 1f);
            Set(P.BearSaddleAttachOffset, "0,0,0");
            // Two bears are spawned, so the command's message must count both.
            Sadle[] saddles = { Spawn("Bjorn", new Vector3(5f, 0f, 5f)).GetComponent<Tameable>().m_saddle, Spawn("Bjorn", new Vector3(9f, 0f, 5f)).GetComponent<Tameable>().m_saddle };
            // Baseline local position, attach point and scale of the first saddle, against which
            // the moved values are checked.
            Vector3 position = saddles[0].transform.localPosition, attach = saddles[0].m_attachPoint.localPosition;
            float scale = saddles[0].transform.localScale.x;
            // The attach offset stays 0,0,0 in the echo because only four numbers are given.
            const string values = "Offset=0,0.1,-0.2  Scale=1.1  AttachOffset=0,0,0";
            const string usage = "Usage: ta_bearsaddle <offsetX> <offsetY> <offsetZ> <scale> [attachX attachY attachZ]   e.g. ta_bearsaddle 0 0.1 -0.2 1.1";

            // The command adds three chat lines in this order: the result with the bear count, the
            // current values and the usage.
            Assert.Equal(new[] { "Bear saddle updated on 2 bear(s) and saved to the config.", values, usage }, Run("ta_bearsaddle 0 0.1 -0.2 1.1"));
            foreach (Sadle saddle in saddles)
            {
                // Each saddle is moved by 0,0.1,-0.2 and its x scale is multiplied by 1.1,
                // compared to four decimal places.
                Assert.True(Near(position + new Vector3(0f, 0.1f, -0.2f), saddle.transform.localPosition));
                Assert.Equal(scale * 1.1f, saddle.transform.localScale.x, 4);
            }
            // Both new values must be written to the plug-in's config file on disk.
            string file = File.ReadAllText(Path.Combine(Paths.ConfigPath, "TameableAnimals.ixrizo.cfg"));
            Assert.Contains("BearSaddleOffset = 0,0.1,-0.2", file);
            Assert.Contains("BearSaddleScale = 1.1", file);

            // Alone it prints the values; an unparsable number changes nothing; three more numbers move the rider.
            Assert.Equal(new[] { values, usage }, Run("ta_bearsaddle"));
            Assert.Equal(values, Run("ta_bearsaddle 0 x 0 2")[1]);
            // Seven numbers also set the attach offset.
            Run("ta_bearsaddle 0 0.1 -0.2 1.1 0 0.5 0");
            Assert.Equal("0,0.5,0", P.BearSaddleAttachOffset.Value);
            Assert.True(Near(position + new Vector3(0f, 0.1f, -0.2f), saddles[1].transform.localPosition));
            // The attach point lands at its baseline plus the saddle offset (0,0.1,-0.2), plus the
            // attach offset (0,0.5,0), plus its distance from the saddle baseline times the extra
            // 0.1 of the 1.1 scale; an attach point 1 m above the saddle therefore rises 0.6 + 0.1
            // m.
            Assert.True(Near(attach + new Vector3(0f, 0.6f, -0.2f) + (attach - position) * 0.1f, saddles[1].m_attachPoint.localPosition));
        }

        /// <summary>
        /// Formats the ingredients as name:amount pairs, comma-joined in recipe order, to match
        /// config strings.
        /// </summary>
        private static string Costs(Recipe recipe) => string.Join(",", recipe.m_resources.Select(r => r.m_resItem.name + ":" + r.m_amount));

        private static string[] Run(string line)
        {
            // The buffer length is taken before the command, so only the lines the command adds
            // are returned.
            int start = Host.Terminal.m_chatBuffer.Count;
            Host.Terminal.TryRunCommand(line);
            return Host.Terminal.m_chatBuffer.Skip(start).ToArray();
        }

        [Fact]
        public void ObjectDBRecipeRulesCopiesAndTheSwitch()
        {
            ObjectDB main = ObjectDB.instance;
            List<GameObject> made = new List<GameObject>();
            // The ObjectDB is added to an inactive object so its item and recipe lists are filled
            // before Unity runs Awake on activation; each object is kept for destruction.
            ObjectDB NewDB()
            {
                GameObject go = new GameObject("_TestDB");
                go.SetActive(false);
                ObjectDB db = go.AddComponent<ObjectDB>();
                db.m_items = GameContent.Items;
                db.m_recipes = GameContent.Recipes;
                go.SetActive(true);
                made.Add(go);
                return db;
            }
            // SingleOrDefault gives null when the recipe is missing and throws if it was added
            // twice.
            Recipe Bear(ObjectDB db) => db.m_recipes.SingleOrDefault(r => r.name == "Recipe_SaddleBjorn");
            try
            {
                // A copy that carries the recipe gets no second one.
                ObjectDB copy = NewDB();
                // The copy takes the bear recipe from main, and Bear would throw if copying added
                // a second one.
                copy.CopyOtherDB(main);
                Assert.NotNull(Bear(copy));

                // Nope is an unknown item and must be logged and dropped, and bad (no colon) and
                // Bronze:x (no number) are skipped, leaving BjornHide:4,LeatherScraps:8.
                Set(P.BearSaddleRecipe, "BjornHide:4, Nope:1,bad,Bronze:x,LeatherScraps:8");
                // A station level of 0 comes out as 1.
                Set(P.BearSaddleStationLevel, 0);
                Recipe recipe = Bear(NewDB());
                Assert.Equal("BjornHide:4,LeatherScraps:8", Costs(recipe));
                Assert.Contains("Unknown bear saddle ingredient: Nope", Host.Log);
                Assert.Equal(1, recipe.m_minStationLevel);

                // With the station set to forge, the item is still registered but no bear recipe
                // is added.
                Set(P.BearSaddleStation, "forge");
                ObjectDB noStation = NewDB();
                Assert.NotNull(noStation.GetItemPrefab("SaddleBjorn"));
                Assert.Null(Bear(noStation));

                // With the feature switched off, neither the item nor the recipe is registered.
                Set(P.BearSaddleEnabled, false);
                ObjectDB off = NewDB();
                Assert.Null(off.GetItemPrefab("SaddleBjorn"));
                Assert.Null(Bear(off));
            }
            finally
            {
                // Destroys every test database and restores the original ObjectDB even when an
                // assert fails.
                made.ForEach(Object.DestroyImmediate);
                ObjectDB.instance = main;
            }
        }
    }
}
