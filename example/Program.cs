// The short host of the plug-in. BepInEx's part: the folders under the folder given on the
// command line, and the plug-in added to a GameObject (its Awake is the start). The game's part:
// the world built from the stand-in content, the local player and the console. Then each line of
// standard input goes to the game's console, which prints what it answers.

using System;
using BepInEx;
using UnityEngine;

namespace TameableAnimals.Example
{
    internal static class Program
    {
        private static void Main(string[] args)
        {
            Paths.SetBepInExRoot(args.Length > 0 ? args[0] : "run");
            new GameObject("BepInEx_Manager").AddComponent<TameableAnimalsPlugin>();

            // Set up inactive, so the Awake of each part runs with its lists in place.
            GameObject main = new GameObject("_GameMain");
            main.SetActive(false);
            ObjectDB objectDB = main.AddComponent<ObjectDB>();
            objectDB.m_items = GameContent.Items;
            objectDB.m_recipes = GameContent.Recipes;
            main.AddComponent<ZNetScene>().m_prefabs = GameContent.Prefabs;
            main.AddComponent<ZoneSystem>().m_locations = GameContent.Locations;
            main.SetActive(true);

            UnityEngine.Object.Instantiate(GameContent.Get("Player"));
            Terminal terminal = new GameObject("Console").AddComponent<Terminal>();

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                terminal.TryRunCommand(line);
            }
        }
    }
}
