/*
 * When the plugin loads while ZNetScene exists, components whose types come from another loaded
 * copy of this assembly are swapped for this assembly's same-named types. This happens on
 * registered prefabs and on live network instances, and their fields are carried over by a JSON
 * round trip. Feeding bowls are then registered, and their model is loaded from the zone
 * locations. RemoveStaleComponents deletes stale components from the given prefabs without copying
 * them. IsStale decides, from the assembly name alone, which types count as stale.
 */
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace TameableAnimals
{
    /// <summary>
    /// When the plugin is loaded into a running world, components left by a previous
    /// version of this assembly on prefabs and spawned objects are replaced by this
    /// version's, carrying over their serialized fields.
    /// </summary>
    internal static class HotReload
    {
        /// <summary>
        /// Types from this assembly are never stale, and the part of its name before the first dash
        /// is the base name other assemblies are matched against.
        /// </summary>
        private static readonly Assembly s_current = typeof(HotReload).Assembly;

        internal static void OnPluginLoaded()
        {
            // With no ZNetScene, nothing is migrated, registered or loaded.
            if (ZNetScene.instance == null)
                return;
            int migrated = MigrateComponents(ZNetScene.instance);
            FeedBowlSetup.RegisterLate(ZNetScene.instance);
            // ZoneSystem can be absent even when ZNetScene exists, and then model loading is
            // skipped.
            if (ZoneSystem.instance != null)
                FeedBowlSetup.LoadModel(ZoneSystem.instance.m_locations);
            TameableAnimalsPlugin.Log.LogInfo($"Loaded with a world already running (hot reload): {migrated} component(s) of the previous version replaced on prefabs, animals and feeding bowls.");
        }

        private static int MigrateComponents(ZNetScene scene)
        {
            int count = 0;
            // Maps prefab names to prefabs so Bjorn can be found and the map handed to
            // AttachToBear; if two prefabs share a name, the later one wins.
            Dictionary<string, GameObject> prefabs = new Dictionary<string, GameObject>();
            foreach (GameObject prefab in scene.m_prefabs)
            {
                if (prefab == null)
                    continue;
                count += Migrate(prefab, isAsset: true);
                CreatureSetup.RefreshPartnerRange(prefab);
                prefabs[prefab.name] = prefab;
            }
            // Loops over a copy of the instance values, so changes to m_instances during the loop
            // cannot break enumeration.
            foreach (ZNetView view in new List<ZNetView>(scene.m_instances.Values))
            {
                if (view == null)
                    continue;
                count += Migrate(view.gameObject, isAsset: false);
                CreatureSetup.RefreshPartnerRange(view.gameObject);
            }
            // The saddle is re-attached only when the Bjorn prefab exists and already carries a
            // BearSaddleMarker.
            if (prefabs.TryGetValue("Bjorn", out GameObject bjorn) && bjorn.GetComponent<BearSaddleMarker>() != null)
                BearSaddle.AttachToBear(bjorn, prefabs, scene.m_prefabs);
            return count;
        }

        private static int Migrate(GameObject go, bool isAsset)
        {
            int count = 0;
            // The array is taken before any component is added or destroyed, so a component added
            // in this loop is never visited.
            Component[] components = go.GetComponents<Component>();
            foreach (Component component in components)
            {
                if (component == null || !IsStale(component.GetType()))
                    continue;
                // Looks for the same full type name in this assembly; the result is null if this
                // version defines no such type.
                System.Type current = s_current.GetType(component.GetType().FullName);
                // A replacement is added only if it is a Component not already present. Otherwise
                // the stale component is destroyed without copying, and it still adds to the
                // count.
                if (current != null && typeof(Component).IsAssignableFrom(current) && go.GetComponent(current) == null)
                {
                    // Fields are matched by name: fields the new type lacks are dropped, and new
                    // fields keep their defaults.
                    string json = JsonUtility.ToJson(component);
                    Component migrated = go.AddComponent(current);
                    JsonUtility.FromJsonOverwrite(json, migrated);
                }
                // isAsset is true for prefabs, which DestroyImmediate may only destroy with that
                // flag set.
                Object.DestroyImmediate(component, isAsset);
                count++;
            }
            return count;
        }

        /// <summary>
        /// Removes, on prefabs, the components of a previous version of the plugin.
        /// Where a stale TameableAnimal was present, the prefab's Procreation and
        /// Tameable components are removed as well.
        /// </summary>
        internal static void RemoveStaleComponents(IEnumerable<GameObject> prefabs)
        {
            int removed = 0;
            foreach (GameObject prefab in prefabs)
            {
                bool wasTameable = false;
                bool changed = false;
                foreach (Component component in prefab.GetComponents<Component>())
                {
                    if (component == null || !IsStale(component.GetType()))
                        continue;
                    // Matches on the simple type name, so any stale type called TameableAnimal
                    // counts, whatever its namespace.
                    wasTameable |= component.GetType().Name == "TameableAnimal";
                    Object.DestroyImmediate(component, allowDestroyingAssets: true);
                    changed = true;
                }
                // Procreation and Tameable are removed as well, even though their types are not
                // stale.
                if (wasTameable)
                {
                    foreach (Procreation procreation in prefab.GetComponents<Procreation>())
                        Object.DestroyImmediate(procreation, allowDestroyingAssets: true);
                    foreach (Tameable tameable in prefab.GetComponents<Tameable>())
                        Object.DestroyImmediate(tameable, allowDestroyingAssets: true);
                }
                // Counts prefabs, not components, so a prefab with three stale components adds
                // one.
                if (changed)
                    removed++;
            }
            if (removed > 0)
                TameableAnimalsPlugin.Log.LogInfo($"Hot reload: removed components of the previous version from {removed} prefab(s).");
        }

        /// <summary>
        /// Whether the type comes from another loaded copy of this plugin's assembly
        /// (same name, or the name followed by a <c>-</c> suffix).
        /// </summary>
        private static bool IsStale(System.Type type)
        {
            Assembly assembly = type.Assembly;
            if (assembly == s_current)
                return false;
            string name = assembly.GetName().Name;
            // For example, if this assembly is named "TameableAnimals-2", the base is
            // "TameableAnimals". Then "TameableAnimals" and "TameableAnimals-1" are stale, but
            // "TameableAnimalsExtra" is not.
            string baseName = s_current.GetName().Name.Split('-')[0];
            return name == baseName || name.StartsWith(baseName + "-", System.StringComparison.Ordinal);
        }

    }
}
