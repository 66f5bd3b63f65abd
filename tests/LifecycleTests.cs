/*
 * Checks how the plug-in leaves and re-enters a running world. The unload test destroys the
 * plug-in's GameObject and checks that only the plug-in's own Harmony patches are removed. The
 * hot-reload test then loads a second copy of the same assembly file into a new load context,
 * starts it on a fresh manager object, and checks that both prefabs and objects spawned earlier
 * carry components from that copy. Both tests work through Host.PluginObject, so the reload test
 * stores its new object there.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace TameableAnimals.Tests
{
    // Job 11: hot reload. It replaces the loaded plug-in, so it runs last, after the unload test
    // (Harmony tells two copies of one file apart only while one of them is unpatched).
    public class ZzHotReloadTests : WorldTest
    {
        /// <summary>
        /// Matching by type name is needed because the copy's types are different Type objects from
        /// the ones this test was compiled against. Assert.Single also fails if a first-copy
        /// component was left beside the new one.
        /// </summary>
        private static Component Only(GameObject go, string typeName) =>
            Assert.Single(go.GetComponents<Component>(), c => c.GetType().Name == typeName);

        [Fact]
        public void ASecondCopyLoadedIntoARunningWorldReplacesTheFirstCopysComponents()
        {
            // These are spawned before the plug-in is replaced, so the asserts below check that
            // objects already in the world are converted, not only new spawns.
            GameObject deer = Spawn("Deer", new Vector3(200f, 0f, 0f));
            GameObject bowl = Spawn("TA_FeedBowlSmall", new Vector3(205f, 0f, 0f));
            GameObject lox = Spawn("Lox", new Vector3(210f, 0f, 0f));
            // By now the unload test has destroyed this object, and Unity's null comparison treats
            // a destroyed object as null, so the guard skips a second destroy.
            if (Host.PluginObject != null)
                UnityEngine.Object.DestroyImmediate(Host.PluginObject);

            string path = typeof(TameableAnimalsPlugin).Assembly.Location;
            // A new AssemblyLoadContext loads the file again as a separate assembly; the next line
            // checks that the default context's copy was not handed back.
            Assembly copy = new AssemblyLoadContext("TameableAnimals reload").LoadFromAssemblyPath(path);
            Assert.NotSame(typeof(TameableAnimalsPlugin).Assembly, copy);
            Host.PluginObject = new GameObject("BepInEx_Manager (reload)");
            Host.PluginObject.AddComponent(copy.GetType("TameableAnimals.TameableAnimalsPlugin"));

            ZNetScene scene = ZNetScene.instance;
            Assert.Same(copy, Only(scene.GetPrefab("Deer"), "TameableAnimal").GetType().Assembly);
            Assert.Same(copy, Only(scene.GetPrefab("Bjorn"), "BearSaddleMarker").GetType().Assembly);
            Assert.Same(copy, Only(scene.GetPrefab("Lox"), "SaddleColor").GetType().Assembly);
            Assert.Same(copy, Only(deer, "TameableAnimal").GetType().Assembly);
            Assert.Same(copy, Only(bowl, "FeedBowl").GetType().Assembly);
            Assert.Same(copy, Only(lox, "SaddleColor").GetType().Assembly);
            // The reload log line must report a count of at least 1, because the pattern [1-9]\d*
            // rejects 0.
            Assert.Matches(@"hot reload\): [1-9]\d* component\(s\)", Host.Log);

            // The bowls are registered late and get their model.
            GameObject bowlPrefab = scene.GetPrefab("TA_FeedBowl");
            // The prefab is looked up only after the reload, and it must come from the copy as
            // well.
            Assert.Same(copy, Only(bowlPrefab, "FeedBowl").GetType().Assembly);
            Assert.NotNull(bowlPrefab.transform.Find("model").GetComponent<MeshFilter>().sharedMesh);
        }
    }

    // Job 12: unload.
    public class ZyUnloadTests : WorldTest
    {
        private static void OtherPostfix()
        {
        }

        [Fact]
        public void DestroyingThePluginRemovesItsOwnPatchesOnly()
        {
            MethodInfo hoverText = AccessTools.Method(typeof(Tameable), nameof(Tameable.GetHoverText));
            Harmony other = new Harmony("test.other");
            // A second owner patches the same method, so the test can tell removal by owner apart
            // from removal of every patch.
            other.Patch(hoverText, postfix: new HarmonyMethod(typeof(ZyUnloadTests), nameof(OtherPostfix)));
            try
            {
                // Precondition: the plug-in's patch is present before it is destroyed.
                Assert.Contains(TameableAnimalsPlugin.ModGuid, Harmony.GetPatchInfo(hoverText).Owners);
                // DestroyImmediate destroys the object at once rather than at the end of the
                // frame, so the patch state can be checked on the next line.
                UnityEngine.Object.DestroyImmediate(Host.PluginObject);
                // Only the test's own owner may remain on the method.
                Assert.Equal(new[] { "test.other" }, Harmony.GetPatchInfo(hoverText).Owners);
                Assert.DoesNotContain(Harmony.GetAllPatchedMethods(),
                    m => Harmony.GetPatchInfo(m).Owners.Contains(TameableAnimalsPlugin.ModGuid));
            }
            finally
            {
                // This runs even if an assert fails, so the test's postfix never outlives the
                // test.
                other.UnpatchAll("test.other");
            }
        }
    }
}
