/*
 * After ZoneSystem.SetupLocations runs, its location list is passed to FeedBowlSetup.LoadModel.
 */
using HarmonyLib;

namespace TameableAnimals;

[HarmonyPatch(typeof(ZoneSystem), nameof(ZoneSystem.SetupLocations))]
internal static class ZoneSystem_SetupLocations_Patch
{
    private static void Postfix(ZoneSystem __instance)
    {
        FeedBowlSetup.LoadModel(__instance.m_locations);
    }
}
