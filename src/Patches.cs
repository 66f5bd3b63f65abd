/*
 * Connects the bear saddle to the game through Harmony patches. A marker component tags bear
 * prefabs set up by BearSaddle.AttachToBear, and a prefix on Tameable.Awake builds the saddle on
 * each marked instance. A console command created after terminal setup edits the saddle's offset,
 * scale and attach offset, saves them to the config and refits loaded bears.
 */
using BepInEx;
using HarmonyLib;
using System.Reflection.Emit;
using UnityEngine;

namespace TameableAnimals
{
    /// <summary>
    /// Has no behaviour; it exists only to be found with GetComponent on bear instances copied from
    /// the tagged prefab.
    /// </summary>
    public class BearSaddleMarker : MonoBehaviour
    {
    }

    // Builds the bear saddle on a marked bear instance before its Tameable is set up.
    [HarmonyPatch(typeof(Tameable), "Awake")]
    internal static class Tameable_Awake_Patch
    {
        /// <summary>
        /// A prefix, so m_saddle is already set when the original Awake runs.
        /// </summary>
        private static void Prefix(Tameable __instance)
        {
            if (__instance.m_saddle == null && __instance.GetComponent<BearSaddleMarker>() != null)
            {
                BearSaddle.BuildOnInstance(__instance);
            }
        }
    }

    [HarmonyPatch(typeof(Terminal), "InitTerminal")]
    internal static class Terminal_InitTerminal_Patch
    {
        private static void Postfix()
        {
            new Terminal.ConsoleCommand("ta_bearsaddle", "[offsetX offsetY offsetZ scale [attachX attachY attachZ]] - TameableAnimals: move the saddle on bears live and save it to the config", args =>
            {
                System.Globalization.CultureInfo ci = System.Globalization.CultureInfo.InvariantCulture;
                // args[0] is the command name, so five entries mean offset and scale were given.
                // Invariant culture makes "0.1" parse the same under any locale. For example,
                // "ta_bearsaddle 0 0.1 -0.2 1.1" sets offset (0, 0.1, -0.2) and scale 1.1.
                if (args.Length >= 5)
                {
                    if (float.TryParse(args[1], System.Globalization.NumberStyles.Float, ci, out float ox) &&
                        float.TryParse(args[2], System.Globalization.NumberStyles.Float, ci, out float oy) &&
                        float.TryParse(args[3], System.Globalization.NumberStyles.Float, ci, out float oz) &&
                        float.TryParse(args[4], System.Globalization.NumberStyles.Float, ci, out float sc))
                    {
                        TameableAnimalsPlugin.BearSaddleOffset.Value = TameableAnimalsPlugin.FormatVector3(new Vector3(ox, oy, oz));
                        TameableAnimalsPlugin.BearSaddleScale.Value = sc;
                    }
                    // The attach offset changes only when all three values parse, independently of
                    // the four above.
                    if (args.Length >= 8 &&
                        float.TryParse(args[5], System.Globalization.NumberStyles.Float, ci, out float ax) &&
                        float.TryParse(args[6], System.Globalization.NumberStyles.Float, ci, out float ay) &&
                        float.TryParse(args[7], System.Globalization.NumberStyles.Float, ci, out float az))
                    {
                        TameableAnimalsPlugin.BearSaddleAttachOffset.Value = TameableAnimalsPlugin.FormatVector3(new Vector3(ax, ay, az));
                    }
                    // The config is saved and loaded bears are refitted whenever five or more
                    // arguments are given, even if none of the values parsed.
                    TameableAnimalsPlugin.MainConfig.Save();
                    int bears = BearSaddle.ReapplyLayoutEverywhere();
                    args.Context.AddString("Bear saddle updated on " + bears + " bear(s) and saved to the config.");
                }
                // The current values and usage are printed on every call, including one with no
                // arguments.
                args.Context.AddString("Offset=" + TameableAnimalsPlugin.BearSaddleOffset.Value + "  Scale=" +
                    TameableAnimalsPlugin.BearSaddleScale.Value.ToString(ci) + "  AttachOffset=" + TameableAnimalsPlugin.BearSaddleAttachOffset.Value);
                args.Context.AddString("Usage: ta_bearsaddle <offsetX> <offsetY> <offsetZ> <scale> [attachX attachY attachZ]   e.g. ta_bearsaddle 0 0.1 -0.2 1.1");
            });
        }
    }
}
