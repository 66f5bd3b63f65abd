// Replacement of BepInEx 5's plug-in surface: the plug-in attribute, its info, the base plug-in
// class, the paths and Harmony's UnpatchSelf. Own code, written from what the plug-in calls.

using System;
using System.IO;
using HarmonyLib;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = new Version(Version);
        }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
    }

    /// <summary>
    /// Base class of plug-ins: the loader adds it to a GameObject, and its constructor gives it
    /// its info from the attribute and a log named after the plug-in.
    /// </summary>
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            BepInPlugin metadata = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Info = new PluginInfo { Metadata = metadata };
            Logger = new ManualLogSource(metadata != null ? metadata.Name : GetType().Name);
        }
    }

    /// <summary>The loader's folders: config/ and cache/ under the folder the host names.</summary>
    public static class Paths
    {
        public static string BepInExRootPath { get; private set; } = Path.GetFullPath("BepInEx");
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
        public static string CachePath => Path.Combine(BepInExRootPath, "cache");

        /// <summary>Points every path at the given folder and creates config/ and cache/.</summary>
        public static void SetBepInExRoot(string path)
        {
            BepInExRootPath = Path.GetFullPath(path);
            Directory.CreateDirectory(ConfigPath);
            Directory.CreateDirectory(CachePath);
        }
    }
}

namespace HarmonyLib
{
    /// <summary>HarmonyX's UnpatchSelf, which the served Lib.Harmony lacks.</summary>
    public static class HarmonyUnpatchSelfExtension
    {
        /// <summary>Removes the patches of this Harmony id only.</summary>
        public static void UnpatchSelf(this Harmony harmony)
        {
            harmony.UnpatchAll(harmony.Id);
        }
    }
}
