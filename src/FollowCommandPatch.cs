using HarmonyLib;
using UnityEngine;

namespace TameableAnimals
{
    /// <summary>
    /// Tamed creatures that are not commandable get a follow/stay command:
    /// hold the use key on a tamed one to toggle it. Can be disabled in the
    /// configuration.
    /// </summary>
    internal static class FollowCommand
    {
        private static Tameable s_holdTarget;
        private static float s_holdStart;
        /// <summary>
        /// Starting as handled means a hold repeat with no fresh press first is swallowed instead
        /// of toggling.
        /// </summary>
        private static bool s_holdHandled = true; // avoids a stale fire when the plugin is enabled mid-hover
        private const float HoldSeconds = 0.6f;

        internal static bool Enabled => TameableAnimalsPlugin.FollowCommandEnabled.Value;

        // Commandable tames keep their native command.
        private static bool Applies(Tameable tameable)
        {
            return Enabled && tameable != null
                && !tameable.m_commandable
                && tameable.GetComponent<Character>() != null;
        }

        /// <summary>
        /// Null lets the original Interact run; true or false replaces its result and skips it.
        /// </summary>
        internal static bool? OnInteract(Tameable tameable, Humanoid user, bool hold, bool alt)
        {
            if (alt || !Applies(tameable))
                return null;
            // The first press records the target and time; the toggle fires later on the held
            // repeats.
            if (!hold)
            {
                s_holdTarget = tameable;
                s_holdStart = Time.time;
                s_holdHandled = false;
                return null;
            }
            // swallow the synthesized repeat, not anything held over from before
            if (s_holdTarget != tameable || s_holdHandled || !tameable.IsTamed() || Time.time - s_holdStart < HoldSeconds)
                return false;
            // Marked handled before commanding, so one long hold toggles only once until the key
            // is pressed again.
            s_holdHandled = true;
            tameable.Command(user, true);
            return true;
        }

        internal static string GetHoverText(Tameable tameable)
        {
            if (!Applies(tameable) || !tameable.IsTamed())
                return "";
            return Localization.instance.Localize("\n[<color=yellow><b>$ta_hold $KEY_Use</b></color>] $ta_followstay");
        }
    }

    [HarmonyPatch(typeof(Tameable), nameof(Tameable.Interact))]
    internal static class Tameable_Interact_Patch
    {
        private static bool Prefix(Tameable __instance, Humanoid user, bool hold, bool alt, ref bool __result)
        {
            bool? handled = FollowCommand.OnInteract(__instance, user, hold, alt);
            // Alt use and creatures this command does not apply to keep the game's own
            // interaction.
            if (handled == null)
                return true;
            __result = handled.Value;
            return false;
        }
    }

    [HarmonyPatch(typeof(Tameable), nameof(Tameable.GetHoverText))]
    internal static class Tameable_GetHoverText_Patch
    {
        private static void Postfix(Tameable __instance, ref string __result)
        {
            __result += FollowCommand.GetHoverText(__instance);
        }
    }
}
