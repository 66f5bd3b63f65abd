/*
 * Debug aid that times selected game methods, reports slow frames and explains breeding attempts
 * through the plugin log. Install patches each watched method with a Prefix/Postfix pair that
 * passes a Stopwatch timestamp through Harmony's __state, logs which Harmony owners already patch
 * some crafting methods, and hooks Procreation.Procreate. The component it adds to the host
 * reports frames over the threshold from Update.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace TameableAnimals;

/// <summary>
/// Logs watched calls slower than 2 ms and frames slower than 50 ms, and logs
/// breeding diagnostics of tameable animals whenever they try to procreate.
/// </summary>
internal class DebugProfiler : MonoBehaviour
{
    private const float SlowFrameSeconds = 0.05f;   // frames slower than 50 ms (20 fps) are reported
    private const double SlowCallMs = 2.0;           // watched calls slower than 2 ms are reported

    /// <summary>
    /// Method names are matched by string against methods declared on each type, so every overload
    /// of a name gets timed.
    /// </summary>
    private static readonly (Type type, string method)[] s_watched =
    {
        (typeof(Container), "Interact"), (typeof(Container), "RPC_RequestOpen"), (typeof(Container), "RPC_OpenResponse"),
        (typeof(Container), "CheckForChanges"),
        (typeof(InventoryGui), "Show"), (typeof(InventoryGui), "UpdateContainer"), (typeof(InventoryGui), "Update"),
        (typeof(InventoryGui), "UpdateCraftingPanel"), (typeof(InventoryGrid), "UpdateInventory"), (typeof(FeedBowl), "RefreshFood")
    };

    internal static void Install(Harmony harmony, GameObject host)
    {
        HarmonyMethod pre = new HarmonyMethod(typeof(DebugProfiler), nameof(Prefix));
        HarmonyMethod post = new HarmonyMethod(typeof(DebugProfiler), nameof(Postfix));
        foreach ((Type type, string method) in s_watched)
        {
            foreach (MethodInfo m in AccessTools.GetDeclaredMethods(type))
            {
                // Abstract and open generic methods have no body that can be patched, so they are
                // skipped.
                if (m.Name != method || m.IsAbstract || m.ContainsGenericParameters) continue;
                harmony.Patch(m, prefix: pre, postfix: post);
            }
        }
        // Which other mods patch the crafting panel? Harmony info on the key methods.
        foreach (string methodName in new[] { "UpdateCraftingPanel", "UpdateRecipeList", "SetupRequirementList", "UpdateRecipe" })
        {
            foreach (MethodInfo m in AccessTools.GetDeclaredMethods(typeof(InventoryGui)))
            {
                if (m.Name != methodName) continue;
                // GetPatchInfo is null when nothing patches the method; UpdateCraftingPanel was
                // patched above, so this mod's own Harmony ID may be among its owners.
                Patches info = Harmony.GetPatchInfo(m);
                if (info != null) TameableAnimalsPlugin.Log.LogInfo(
                    "[Profiler] Patches on InventoryGui." + methodName + ": " + string.Join(", ", info.Owners));
            }
        }
        // The recipe checks of Player are timed as well.
        foreach (MethodInfo m in AccessTools.GetDeclaredMethods(typeof(Player)))
        {
            if (m.Name != "HaveRequirements" && m.Name != "GetAvailableRecipes" && m.Name != "UpdateKnownRecipesList") continue;
            // Here the patch info is read before this mod patches the method, so only other owners
            // are listed.
            Patches info = Harmony.GetPatchInfo(m);
            if (info != null) TameableAnimalsPlugin.Log.LogInfo(
                "[Profiler] Patches on Player." + m.Name + ": " + string.Join(", ", info.Owners));
            harmony.Patch(m, prefix: pre, postfix: post);
        }

        // Logs why an adult does not produce offspring.
        harmony.Patch(
            AccessTools.Method(typeof(Procreation), nameof(Procreation.Procreate)),
            prefix: new HarmonyMethod(typeof(DebugProfiler), nameof(ProcreatePrefix)));

        host.AddComponent<DebugProfiler>();
        TameableAnimalsPlugin.Log.LogInfo("[Profiler] Logging slow frames (> " + (SlowFrameSeconds * 1000f) +
            " ms) and slow calls (> " + SlowCallMs + " ms).");
    }

    internal static void LogProcreation(Procreation procreation)
    {
        // Only converted animals are logged, and only on the instance that owns the network
        // object, which avoids duplicate lines from other clients.
        if (procreation.GetComponent<TameableAnimal>() == null || !procreation.m_nview.IsValid() || !procreation.m_nview.IsOwner()) return;
        GameObject self = ZNetScene.instance.GetPrefab(procreation.m_nview.GetZDO().GetPrefab());
        // GetPrefabName takes the prefab name from the offspring object so it can be looked up in
        // the scene.
        GameObject baby = ZNetScene.instance.GetPrefab(Utils.GetPrefabName(procreation.m_offspring));
        if (self == null || baby == null)
        {
            TameableAnimalsPlugin.Log.LogInfo("[Breeding] " + procreation.name + ": prefab or offspring not found (self=" +
                self + ", offspring=" + procreation.m_offspring + ")");
            return;
        }
        Vector3 point = procreation.transform.position;
        // Counts mirror the breeding conditions: adults plus babies in the total range against
        // m_maxCreatures, and adults in partner range; the last count differs only by its final
        // flag and is logged as ready.
        int adults = SpawnSystem.GetNrOfInstances(self, point, procreation.m_totalCheckRange, false, false);
        int babies = SpawnSystem.GetNrOfInstances(baby, point, procreation.m_totalCheckRange, false, false);
        int partners = SpawnSystem.GetNrOfInstances(self, point, procreation.m_partnerCheckRange, false, false);
        int ready = SpawnSystem.GetNrOfInstances(self, point, procreation.m_partnerCheckRange, false, true);
        TameableAnimalsPlugin.Log.LogInfo("[Breeding] " + self.name +
            " tamed=" + procreation.m_tameable.IsTamed() + " hungry=" + procreation.m_tameable.IsHungry() +
            " alerted=" + (procreation.m_baseAI != null && procreation.m_baseAI.IsAlerted()) +
            " pregnant=" + procreation.IsPregnant() + " love=" + procreation.GetLovePoints() + "/" + procreation.m_requiredLovePoints +
            " population=" + (adults + babies) + "/" + procreation.m_maxCreatures + " (in " + procreation.m_totalCheckRange + "m)" +
            " partners: " + partners + " within " + procreation.m_partnerCheckRange + "m, " + ready + " ready (needs 2 incl. itself)");
    }

    private static void ProcreatePrefix(Procreation __instance)
    {
        LogProcreation(__instance);
    }

    /// <summary>
    /// The start timestamp travels to Postfix through __state, separately for each call.
    /// </summary>
    private static void Prefix(out long __state) => __state = Stopwatch.GetTimestamp();

    private static void Postfix(long __state, MethodBase __originalMethod)
    {
        // Example: with a Frequency of 10,000,000 ticks per second, 35,000 elapsed ticks give 3.5
        // ms, which is over 2 ms and gets logged.
        double ms = (Stopwatch.GetTimestamp() - __state) * 1000.0 / Stopwatch.Frequency;
        if (ms > SlowCallMs)
        {
            TameableAnimalsPlugin.Log.LogInfo("[Profiler] " + __originalMethod.DeclaringType?.Name + "." +
                __originalMethod.Name + " took " + ms.ToString("0.0") + " ms (frame " + Time.frameCount + ")");
        }
    }

    private void Update()
    {
        float dt = Time.unscaledDeltaTime;
        // Unscaled time makes pauses and time scaling count as real stalls; the first ten frames
        // are skipped to leave out startup frames.
        if (dt > SlowFrameSeconds && Time.frameCount > 10)
        {
            string container = InventoryGui.instance != null && InventoryGui.instance.m_currentContainer != null
                ? InventoryGui.instance.m_currentContainer.name : "-";
            TameableAnimalsPlugin.Log.LogInfo("[Profiler] Slow frame " + (Time.frameCount - 1) + ": " +
                (dt * 1000f).ToString("0") + " ms, open container: " + container);
        }
    }
}
