/*
 * Tests the feed bowls. Both bowls are built from the bucket mesh of the Hildir_camp location, and
 * each is a container that refuses non-food on every way in. Each shows a pile of food models
 * sized by how full it is, lays out slots inside its rim, and lets animals eat from the nearest
 * bowl. Item clones a prefab's item data with a stack and drop prefab so tests can put it into
 * inventories; other test classes use it too. Steps that change shared state, such as scene
 * registration, the bucket rotation or cached mesh fields, restore or rebuild it before the test
 * ends.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;

namespace TameableAnimals.Tests
{
    // Job 8: feeding bowls.
    public class FeedBowlTests : WorldTest
    {
        /// <summary>
        /// Clones the data so stacks added in tests leave the prefab's item untouched, then sets
        /// the drop prefab and stack size.
        /// </summary>
        internal static ItemDrop.ItemData Item(string name, int stack)
        {
            GameObject prefab = ObjectDB.instance.GetItemPrefab(name);
            ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_dropPrefab = prefab;
            item.m_stack = stack;
            return item;
        }

        /// <summary>
        /// The bucket transform inside Hildir_camp, found even when inactive; its mesh, scale and
        /// rotation are the source for both bowls.
        /// </summary>
        private static Transform Bucket => GameContent.Get("Hildir_camp").GetComponentsInChildren<Transform>(true).First(t => t.name == "fi_vil_container_bucket01");
        private static Inventory Contents(GameObject bowl) => bowl.GetComponent<Container>().GetInventory();
        /// <summary>
        /// Vector comparison within 1 mm, with both values in the failure message.
        /// </summary>
        private static void Near(Vector3 a, Vector3 b) => Assert.True((a - b).magnitude < 0.001f, a + " != " + b);

        [Fact]
        public void BowlsAreBuiltFromTheBucketTakeOnlyFoodShowItAndFeedAnimals()
        {
            // After the world setup and SetupLocations of the start, a second world load leaves one of
            // each bowl in the hammer.
            ZNetScene scene = ZNetScene.instance;
            // Calling Awake again reruns the scene setup as a second world load would; the live
            // instance map is saved and put back so objects already spawned stay tracked.
            Dictionary<ZDO, ZNetView> live = scene.m_instances;
            scene.Awake();
            scene.m_instances = live;
            List<GameObject> pieces = ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces.m_pieces;
            Transform bucket = Bucket;
            // For each bowl: prefab name, name token, container slot count, and the config entries
            // for its recipe and scale.
            foreach ((string name, string token, int slots, var recipe, var scale) in new[] {
                ("TA_FeedBowlSmall", "$ta_piece_feedbowl_small", 1, TameableAnimalsPlugin.SmallBowlRecipe, TameableAnimalsPlugin.SmallBowlScale),
                ("TA_FeedBowl", "$ta_piece_feedbowl_large", 3, TameableAnimalsPlugin.LargeBowlRecipe, TameableAnimalsPlugin.LargeBowlScale) })
            {
                // Exactly one of each bowl may be in the hammer after the second load.
                GameObject prefab = Assert.Single(pieces, p => p.name == name);
                Piece piece = prefab.GetComponent<Piece>();
                Assert.Equal(token, piece.m_name);
                // Piece costs must equal the recipe config string exactly, in name:amount form.
                Assert.Equal(recipe.Value, string.Join(",", piece.m_resources.Select(r => r.m_resItem.name + ":" + r.m_amount)));
                Assert.Equal(slots, prefab.GetComponent<Container>().m_width * prefab.GetComponent<Container>().m_height);
                Transform model = prefab.transform.Find("model");
                // The model uses the bucket's own mesh, scaled by the config scale times the
                // bucket's world scale; only the three-slot bowl shows the band.
                Assert.Same(bucket.GetComponent<MeshFilter>().sharedMesh, model.GetComponent<MeshFilter>().sharedMesh);
                Assert.Equal(scale.Value * bucket.lossyScale.x, model.localScale.x, 4);
                Assert.Equal(slots == 3, prefab.transform.Find("band")?.gameObject.activeSelf == true);
                // The collider box must match the mesh bounds carried through the model's local
                // position, rotation and scale, within 1 mm.
                Bounds fitted = FeedBowlSetup.GetBounds(model.GetComponent<MeshFilter>().sharedMesh.bounds,
                    Matrix4x4.TRS(model.localPosition, model.localRotation, model.localScale));
                BoxCollider collider = prefab.transform.Find("collider").GetComponent<BoxCollider>();
                Near(fitted.center, collider.center);
                Near(fitted.size, collider.size);
                // The piece icon must not be the sample food's first icon.
                Assert.NotSame(ObjectDB.instance.GetItemPrefab(FeedBowlSetup.GetType(name).SampleFood).GetComponent<ItemDrop>().m_itemData.m_shared.m_icons[0], piece.m_icon);
            }

            // Stored contents load unfiltered.
            GameObject small = Spawn("TA_FeedBowlSmall", new Vector3(20f, 0f, 20f));
            // A one-slot inventory holding 5 Wood is saved into the bowl's ZDO items field; after
            // a frame the bowl has loaded it, and the Wood stays although it is not food.
            Inventory stored = new Inventory("old", null, 1, 1);
            stored.AddItem(Item("Wood", 5));
            ZPackage package = new ZPackage();
            stored.Save(package);
            small.GetComponent<ZNetView>().GetZDO().Set("items", package.GetBase64());
            Host.Frames(1.1f);
            Assert.Equal(5, Contents(small).CountItems("$item_wood"));

            GameObject bowl = Spawn("TA_FeedBowl", new Vector3(5f, 0f, 5f));
            Inventory inventory = Contents(bowl);
            Assert.True(inventory.AddItem(Item("Carrot", 1)));
            // The message is cleared first, so the check cannot pass on an older message.
            MessageHud.s_lastMessage = "";
            Assert.False(inventory.AddItem(Item("Wood", 1)));
            Assert.Equal(Localization.instance.Localize("$ta_feedbowl_onlyfood"), MessageHud.s_lastMessage);
            // A drag of Wood into the bowl, and a swap that would send Wood into it, are refused.
            Inventory other = new Inventory("Inventory", null, 4, 1);
            other.AddItem(Item("Wood", 1));
            // DropItem treats the grid's inventory as the target: first Wood from other into the
            // bowl, then the bowl's Carrot onto other's Wood, which would swap the Wood back into
            // the bowl; both are refused.
            InventoryGrid grid = bowl.AddComponent<InventoryGrid>();
            grid.m_inventory = inventory;
            Assert.False(grid.DropItem(other, other.GetItemAt(0, 0), 1, new Vector2i(1, 0)));
            grid.m_inventory = other;
            Assert.False(grid.DropItem(inventory, inventory.GetItemAt(0, 0), 1, new Vector2i(0, 0)));
            Assert.Equal(0, inventory.CountItems("$item_wood"));

            Transform food = bowl.transform.Find("food");
            // One carrot shows one food model after the visuals update; 50 show more than three.
            Host.Frames(0.6f);
            Assert.Equal(1, food.childCount);
            inventory.AddItem(Item("Carrot", 49));
            Host.Frames(0.6f);
            Assert.True(food.childCount > 3);

            // An untamed deer beside the bowl eats one carrot within 15 s and is no longer hungry;
            // a tamed boar then eats another within 25 s.
            GameObject deer = Spawn("Deer", new Vector3(9f, 0f, 5f));
            Host.Frames(15f);
            Assert.Equal(49, inventory.CountItems("$item_carrot"));
            Assert.False(deer.GetComponent<Tameable>().IsHungry());
            GameObject boar = Spawn("Boar", new Vector3(5f, 0f, 7f));
            boar.GetComponent<Character>().SetTamed(true);
            Host.Frames(25f);
            Assert.Equal(48, inventory.CountItems("$item_carrot"));
            Assert.False(boar.GetComponent<Tameable>().IsHungry());

            // With render debug off, setting the small bowl's scale to 1 rescales the already
            // spawned bowl's model to the bucket's world scale.
            Set(TameableAnimalsPlugin.DebugFeedBowlRender, false);
            Set(TameableAnimalsPlugin.SmallBowlScale, 1f);
            Assert.Equal(bucket.lossyScale.x, small.transform.Find("model").localScale.x, 4);
        }
        [Fact]
        public void FoodFilterRefusesNonFoodOnEveryWayInOnlyForBowls()
        {
            Inventory bowl = Contents(Spawn("TA_FeedBowl", new Vector3(30f, 0f, 30f)));
            Assert.False(bowl.AddItem(Item("Wood", 1), new Vector2i(0, 0)));
            Assert.False(bowl.AddItem(Item("Wood", 1), 1, 1, 0, true));
            // A species' food that no vanilla tame eats goes in; a chest takes anything.
            Assert.True(bowl.AddItem(Item("Fish1", 1)));
            Assert.True(new Inventory("$piece_chestwood", null, 2, 1).AddItem(Item("Wood", 1)));
            // After a load the filter is back on.
            ZPackage empty = new ZPackage();
            new Inventory("old", null, 1, 1).Save(empty);
            bowl.Load(new ZPackage(empty.GetBase64()));
            Assert.False(bowl.AddItem(Item("Wood", 1)));

            // Out of the bowl: onto a food the swap sends food in, which is allowed.
            bowl.AddItem(Item("Carrot", 2));
            Inventory other = new Inventory("Inventory", null, 2, 1);
            other.AddItem(Item("Raspberry", 3));
            InventoryGrid grid = new GameObject("grid").AddComponent<InventoryGrid>();
            grid.m_inventory = other;
            Assert.True(grid.DropItem(bowl, bowl.GetItemAt(0, 0), 2, new Vector2i(0, 0)));
            Assert.Equal(3, bowl.CountItems("$item_raspberry"));
            Object.DestroyImmediate(grid.gameObject);
        }

        [Fact]
        public void VisualCountShowsSmallAmountsOneForOneAndFullnessAsShareOfTheSlots()
        {
            FeedBowlType large = FeedBowlSetup.GetType("TA_FeedBowl"), small = FeedBowlSetup.GetType("TA_FeedBowlSmall");
            GameObject carrot = ObjectDB.instance.GetItemPrefab("Carrot"), turnip = ObjectDB.instance.GetItemPrefab("Turnip");
            // Wraps VisualCount so each case is written as (prefab, amount) pairs.
            int Count(FeedBowlType type, params (GameObject, int)[] food) =>
                FeedBowl.VisualCount(type, food.Select(f => new KeyValuePair<GameObject, int>(f.Item1, f.Item2)).ToList());
            int slots = FeedBowl.GetSlots(large).Count;
            // No food shows no pieces, and 1 to 3 items show that many. 50 carrots fill a third of
            // the slots, rounded up (7 for 20 slots). The split between foods does not matter,
            // only the total. 150 or more fill every slot, and the small bowl is already full at
            // 50.
            Assert.Equal(0, Count(large));
            Assert.Equal(new[] { 1, 2, 3 }, new[] { 1, 2, 3 }.Select(n => Count(large, (carrot, n))));
            Assert.Equal(Mathf.CeilToInt(slots / 3f), Count(large, (carrot, 50)));
            Assert.Equal(Count(large, (carrot, 50)), Count(large, (carrot, 25), (turnip, 25)));
            Assert.Equal(slots, Count(large, (carrot, 150)));
            Assert.Equal(slots, Count(large, (carrot, 1000)));
            Assert.Equal(FeedBowl.GetSlots(small).Count, Count(small, (carrot, 50)));
            // A prefab without an item counts as a stack of one.
            Assert.Equal(Mathf.CeilToInt(2 / 3f * slots), Count(large, (GameContent.Get("piece_chest_wood"), 2)));

            // Every food gets a piece, the rest goes by amount.
            Transform pile = new GameObject("pile").transform;
            // With 60 carrots and 1 turnip, the pile has as many children as VisualCount gives,
            // and the turnip gets exactly one piece despite its tiny share.
            FeedBowl.BuildFood(large, pile, new List<KeyValuePair<GameObject, int>> { new(carrot, 60), new(turnip, 1) });
            Assert.Equal(Count(large, (carrot, 60), (turnip, 1)), pile.childCount);
            Assert.Equal(1, pile.Cast<Transform>().Count(t => t.name == "Turnip"));
            Object.DestroyImmediate(pile.gameObject);
        }

        [Fact]
        public void LayoutStandsTheBowlOnTheGroundAndKeepsFoodAndEatersAtTheRim()
        {
            foreach (FeedBowlType type in FeedBowlSetup.Types)
            {
                // For each type the model stands on y = 0 and is centred on x. Item size is 0.08
                // times the minimum width plus 0.15, so a width of 1 gives 0.23. The inner radius
                // lies between 0.1 and half the width.
                Assert.Equal(0f, type.ModelBounds.min.y, 4);
                Assert.Equal(0f, type.ModelBounds.center.x, 4);
                Assert.Equal(type.MinWidth * 0.08f + 0.15f, type.ItemSize, 4);
                Assert.InRange(type.InnerRadius, 0.1f, type.MinWidth * 0.5f);
                List<FeedBowl.Slot> slots = FeedBowl.GetSlots(type);
                // GetSlots caches its result: the same list object comes back.
                Assert.Same(slots, FeedBowl.GetSlots(type));
                foreach (FeedBowl.Slot slot in slots)
                {
                    // Every slot lies horizontally within the inner radius, and vertically between
                    // the floor and two item sizes above the rim.
                    Assert.InRange(new Vector2(slot.Position.x, slot.Position.z).magnitude, 0f, type.InnerRadius);
                    Assert.InRange(slot.Position.y, type.FloorHeight, type.RimHeight + type.ItemSize * 2f);
                }
            }
            // Raising the large bowl's scale to 2.5 must give it more slots, so the cached list is
            // replaced when the scale changes.
            int before = FeedBowl.GetSlots(FeedBowlSetup.Types[1]).Count;
            Set(TameableAnimalsPlugin.DebugFeedBowlRender, false);
            Set(TameableAnimalsPlugin.LargeBowlScale, 2.5f);
            Assert.True(FeedBowl.GetSlots(FeedBowlSetup.Types[1]).Count > before);

            // Eaters stand 0.2 m outside the rim on their side, or in front when on the centre; the
            // closest bowl is measured to its rim.
            GameObject large = Spawn("TA_FeedBowl", new Vector3(40f, 0f, 40f));
            GameObject small = Spawn("TA_FeedBowlSmall", new Vector3(40f, 0f, 34.5f));
            FeedBowl bowl = large.GetComponent<FeedBowl>();
            // From (50,3,40) the point lands on the +x side at radius + 0.2 with y taken from the
            // bowl; from the bowl's own centre it falls on the +z side.
            Near(new Vector3(40f + bowl.Radius + 0.2f, 0f, 40f), bowl.GetApproachPoint(new Vector3(50f, 3f, 40f)));
            Near(new Vector3(40f, 0f, 40f + bowl.Radius + 0.2f), bowl.GetApproachPoint(new Vector3(40f, 0f, 40f)));
            Contents(large).AddItem(Item("Carrot", 1));
            Contents(small).AddItem(Item("Carrot", 1));
            // The animal at z = 37 is 3 m from the large bowl's centre and 2.5 m from the small
            // one's, yet the large bowl is returned.
            Vector3 animal = new Vector3(40f, 0f, 37f);
            Assert.Same(bowl, FeedBowl.FindClosest(animal, 20f, new[] { "$item_carrot" }, out string food));
            Assert.Equal("$item_carrot", food);
            // No bowl holds turnips, so nothing is found.
            Assert.Null(FeedBowl.FindClosest(animal, 20f, new[] { "$item_turnip" }, out _));

            // A bucket turned a quarter on z stands on its local x axis: that axis takes the rim
            // height, and the band widens only the two others.
            Transform bucket = Bucket;
            // Clears the cached mesh and the band flag through reflection before LoadModel, so the
            // model is rebuilt for the new bucket rotation instead of reused.
            void Load(Quaternion rotation)
            {
                bucket.localRotation = rotation;
                typeof(FeedBowlSetup).GetField("s_mesh", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
                typeof(FeedBowlSetup).GetField("s_bandMeshTried", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
                FeedBowlSetup.LoadModel(GameContent.Locations);
            }
            Quaternion upright = bucket.localRotation;
            try
            {
                Load(Quaternion.Euler(0f, 35f, 90f));
                foreach (FeedBowlType type in FeedBowlSetup.Types)
                    Assert.Equal(type.BaseRimHeight * Mathf.Sqrt(type.Scale.Value), type.RimHeight, 4);
                Transform model = large.transform.Find("model"), band = large.transform.Find("band");
                Vector3 Size(Transform part) => FeedBowlSetup.GetBounds(model.GetComponent<MeshFilter>().sharedMesh.bounds,
                    Matrix4x4.TRS(Vector3.zero, part.localRotation, part.localScale)).size;
                // The band's bounds equal the model's bounds widened by 4% on x and z and
                // unchanged on y.
                Near(Vector3.Scale(Size(model), new Vector3(1.04f, 1f, 1.04f)), Size(band));
            }
            finally
            {
                // Restores the upright bucket and reloads, so later tests get the normal model.
                Load(upright);
            }
        }
    }
}
