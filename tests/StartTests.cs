/*
 * Checks the state that Host.Start leaves behind. The old-named config file must be gone, and its
 * debug value must have been carried into the new main file. Both new files must hold every
 * section and a set of sample defaults. Each Harmony patch class in the plug-in's assembly must be
 * applied under the plug-in's id, and the load message must be in the log.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using Xunit;

namespace TameableAnimals.Tests
{
    // Job 1: the start.
    public class StartTests : WorldTest
    {
        [Fact]
        public void StartMigratesTheOldConfigBindsEveryEntryAppliesThePatchesAndLogs()
        {
            // Host.Start wrote the file under this name, so its absence shows it was migrated.
            Assert.False(File.Exists(Path.Combine(Paths.ConfigPath, "ixrizo.TameableAnimals.cfg")));
            string main = File.ReadAllText(Path.Combine(Paths.ConfigPath, "TameableAnimals.ixrizo.cfg"));
            string animals = File.ReadAllText(Path.Combine(Paths.ConfigPath, "TameableAnimals.ixrizo.Animals.cfg"));
            foreach (string section in new[] { "2 - Taming", "3 - Breeding", "4 - Offspring", "5 - Portals", "6 - Saddles", "7 - Follow", "8 - Feeding bowl", "9 - Debug" })
                Assert.Contains("[" + section + "]", main);
            foreach (string key in new[] { "TamingTime = 900", "EnableFollowCommand = true", "MaxAnimals = 10", "BearSaddleRecipe = BjornHide:4,LeatherScraps:8,Bronze:2", "SmallBowlScale = 0.6" })
                Assert.Contains(key, main);
            // The value the old file held is kept.
            Assert.Contains("DebugFeedBowlRender = true", main);
            Assert.True(TameableAnimalsPlugin.DebugFeedBowlRender.Value);
            Assert.Contains("AutoDetectOtherAnimals = true", animals);
            foreach (string animal in new[] { "Deer", "Hare", "Seal", "Bjorn", "Unbjorn", "Bat" })
                Assert.Contains("[Creature " + animal + "]", animals);
            Assert.Contains("BabyModel = Seal_Pup", animals);

            foreach (Type type in typeof(TameableAnimalsPlugin).Assembly.GetTypes())
            {
                // Merges the HarmonyPatch attributes placed on the class to find its target
                // method.
                HarmonyMethod target = HarmonyMethod.Merge(HarmonyMethodExtensions.GetFromType(type));
                // Classes with no target are skipped, and so are classes with a reverse patch,
                // since a reverse patch copies its target instead of patching it and so adds no
                // owner.
                if (target.declaringType == null || type.GetMethods(AccessTools.all).Any(m => m.IsDefined(typeof(HarmonyReversePatch))))
                    continue;
                MethodBase method = AccessTools.Method(target.declaringType, target.methodName, target.argumentTypes);
                // The type name is the failure message, so an unresolvable target names its patch
                // class.
                Assert.True(method != null, type.Name);
                Assert.Contains(TameableAnimalsPlugin.ModGuid, Harmony.GetPatchInfo(method).Owners);
            }
            Assert.Contains("TameableAnimals 1.2.0 loaded.", Host.Log);
        }
    }
}
