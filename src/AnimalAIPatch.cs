/*
 * Harmony prefixes hand AnimalAI's update, and Tameable's taming tick, taming, status text,
 * command RPC and saved follow target, to a TameableAnimal on the same object when that component
 * uses the animal AI. Each prefix returns true to let the original method run, or false to skip it
 * after the TameableAnimal has done the work. The Tameable patches share AnimalTameLookup, which
 * also turns away creatures that have a MonsterAI, so only animal-AI creatures are redirected.
 */
using HarmonyLib;

namespace TameableAnimals
{
    internal static class AnimalTameLookup
    {
        /// <summary>
        /// The TameableAnimal driving this Tameable, or null when the creature has a
        /// MonsterAI or its TameableAnimal does not use the animal AI.
        /// </summary>
        internal static TameableAnimal Get(Tameable tameable)
        {
            // A creature with a MonsterAI keeps the original Tameable behaviour, because a null
            // result makes every calling prefix return true.
            if (tameable.m_monsterAI != null)
                return null;
            TameableAnimal animal = tameable.GetComponent<TameableAnimal>();
            // Both conditions are required: a TameableAnimal with UsesAnimalAI off also gives null
            // and leaves Tameable to the original code.
            return (animal != null && animal.UsesAnimalAI) ? animal : null;
        }
    }

    [HarmonyPatch(typeof(AnimalAI), nameof(AnimalAI.UpdateAI))]
    internal static class AnimalAI_UpdateAI_Patch
    {
        /// <summary>
        /// Any AnimalAI with a TameableAnimal that uses the animal AI has its whole update
        /// replaced, by the same UsesAnimalAI check as the Tameable patches.
        /// </summary>
        private static bool Prefix(AnimalAI __instance, float dt, ref bool __result)
        {
            TameableAnimal animal = __instance.GetComponent<TameableAnimal>();
            // Returning true lets the original UpdateAI run for creatures without a redirecting
            // TameableAnimal.
            if (animal == null || !animal.UsesAnimalAI)
                return true;
            // Since the original is skipped, the replacement's bool is passed back to UpdateAI's
            // caller through __result.
            __result = animal.UpdateAI(dt);
            return false;
        }
    }

    [HarmonyPatch(typeof(Tameable), nameof(Tameable.TamingUpdate))]
    internal static class Tameable_TamingUpdate_Patch
    {
        private static bool Prefix(Tameable __instance)
        {
            TameableAnimal animal = AnimalTameLookup.Get(__instance);
            if (animal == null)
                return true;
            animal.TamingUpdate();
            return false;
        }
    }

    [HarmonyPatch(typeof(Tameable), nameof(Tameable.Tame))]
    internal static class Tameable_Tame_Patch
    {
        private static bool Prefix(Tameable __instance)
        {
            TameableAnimal animal = AnimalTameLookup.Get(__instance);
            if (animal == null)
                return true;
            animal.Tame();
            return false;
        }
    }

    [HarmonyPatch(typeof(Tameable), nameof(Tameable.GetStatusString))]
    internal static class Tameable_GetStatusString_Patch
    {
        private static bool Prefix(Tameable __instance, ref string __result)
        {
            TameableAnimal animal = AnimalTameLookup.Get(__instance);
            if (animal == null)
                return true;
            __result = animal.GetStatusString();
            return false;
        }
    }

    [HarmonyPatch(typeof(Tameable), nameof(Tameable.RPC_Command))]
    internal static class Tameable_RPC_Command_Patch
    {
        private static bool Prefix(Tameable __instance, ZDOID characterID, bool message)
        {
            TameableAnimal animal = AnimalTameLookup.Get(__instance);
            if (animal == null)
                return true;
            // Both RPC arguments are passed on unchanged, and the original RPC handler does not
            // run.
            animal.Command(characterID, message);
            return false;
        }
    }

    [HarmonyPatch(typeof(Tameable), nameof(Tameable.UpdateSavedFollowTarget))]
    internal static class Tameable_UpdateSavedFollowTarget_Patch
    {
        private static bool Prefix(Tameable __instance)
        {
            TameableAnimal animal = AnimalTameLookup.Get(__instance);
            if (animal == null)
                return true;
            animal.UpdateSavedFollowTarget();
            return false;
        }
    }
}
