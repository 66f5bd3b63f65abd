// The host's part for the tests, the same few lines as example/: one plug-in and one world for the
// whole run, started from a folder that holds an old-named config file. Each test spawns what it
// needs and removes it again.

using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]
[assembly: TestCollectionOrderer("TameableAnimals.Tests.ByName", "TameableAnimals.Tests")]
[assembly: TestCaseOrderer("TameableAnimals.Tests.ByName", "TameableAnimals.Tests")]

namespace TameableAnimals.Tests
{
    internal static class Host
    {
        internal static string Folder;
        internal static TameableAnimalsPlugin Plugin;
        /// <summary>The GameObject of the plug-in that is loaded now (a reloaded copy after hot reload).</summary>
        internal static GameObject PluginObject;
        internal static GameObject Main;
        internal static Terminal Terminal;
        internal static Player Player;

        /// <summary>A value the old config file holds, which must survive the migration.</summary>
        internal const string OldConfig = "[9 - Debug]\nDebugFeedBowlRender = true\n";

        internal static void Start()
        {
            if (Plugin != null) return;
            Folder = Path.Combine(Path.GetTempPath(), "ta-tests-" + Guid.NewGuid().ToString("N"));
            Paths.SetBepInExRoot(Folder);
            File.WriteAllText(Path.Combine(Paths.ConfigPath, "ixrizo.TameableAnimals.cfg"), OldConfig);
            Plugin = new GameObject("BepInEx_Manager").AddComponent<TameableAnimalsPlugin>();
            PluginObject = Plugin.gameObject;

            Main = new GameObject("_GameMain");
            Main.SetActive(false);
            ObjectDB objectDB = Main.AddComponent<ObjectDB>();
            objectDB.m_items = GameContent.Items;
            objectDB.m_recipes = GameContent.Recipes;
            Main.AddComponent<ZNetScene>().m_prefabs = GameContent.Prefabs;
            Main.AddComponent<ZoneSystem>().m_locations = GameContent.Locations;
            Main.SetActive(true);

            Player = UnityEngine.Object.Instantiate(GameContent.Get("Player")).GetComponent<Player>();
            Terminal = new GameObject("Console").AddComponent<Terminal>();
        }

        internal static string Log => File.ReadAllText(Path.Combine(Paths.BepInExRootPath, "LogOutput.log"));

        internal static void Frames(float seconds) => FrameDriver.Run(seconds, 0.05f);
    }

    /// <summary>Base of the tests that use the world: what a test spawns is removed after it.</summary>
    public abstract class WorldTest : IDisposable
    {
        private readonly List<GameObject> m_spawned = new List<GameObject>();
        private readonly List<Action> m_restore = new List<Action>();

        protected WorldTest()
        {
            Host.Start();
            Host.Player.transform.position = new Vector3(0f, 0f, -50f);
        }

        protected GameObject Spawn(string prefab, Vector3 position)
        {
            GameObject go = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), position, Quaternion.identity);
            m_spawned.Add(go);
            return go;
        }

        /// <summary>Sets a config value for this test only.</summary>
        protected void Set<T>(ConfigEntry<T> entry, T value)
        {
            T old = entry.Value;
            m_restore.Add(() => entry.Value = old);
            entry.Value = value;
        }

        public virtual void Dispose()
        {
            foreach (GameObject go in m_spawned)
                if (go != null) UnityEngine.Object.DestroyImmediate(go);
            m_restore.Reverse();
            m_restore.ForEach(restore => restore());
        }
    }
}
