/*
 * Tests the debug output: profiler lines in the log, feed bowl and breeding messages, and the
 * preview images written to the cache folder. FrameAt forces Time.frameCount by reflection so the
 * profiler sees a chosen frame number. m_frameShift sums how far the count was moved, so Dispose
 * can restore the real count. MarkLog and NewLog limit assertions to log text written after the
 * mark.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace TameableAnimals.Tests
{
    // Job 10: debug output (DebugFeedBowlRender is on from the old config file).
    public class DebugTests : WorldTest
    {
        /// <summary>
        /// Start index into Host.Log for NewLog, set by MarkLog.
        /// </summary>
        private static int s_logStart;
        private int m_frameShift;
        private static string NewLog => Host.Log.Substring(s_logStart);

        private static void MarkLog() => s_logStart = Host.Log.Length;

        /// <summary>Steps one frame of the given length with Time.frameCount at `frame`.</summary>
        private void FrameAt(int frame, float seconds)
        {
            // Adds how far the count is moved back, plus the frame the step adds. For example, at
            // count 100, FrameAt(41) adds 60 and sets the count to 40; the step then reaches 41,
            // and Dispose sets 41 + 60 = 101.
            m_frameShift += Time.frameCount - frame + 1;
            SetFrameCount(frame - 1);
            FrameDriver.Step(seconds);
        }

        /// <summary>
        /// Writes the static frameCount property through reflection on its setter.
        /// </summary>
        private static void SetFrameCount(int frame) => typeof(Time).GetProperty(nameof(Time.frameCount)).SetValue(null, frame);

        public override void Dispose()
        {
            SetFrameCount(Time.frameCount + m_frameShift);
            base.Dispose();
        }

        /// <summary>
        /// 400 single Wood items fill the first two rows of a 200x200 grid, enough for
        /// UpdateInventory to pass the slow-call threshold.
        /// </summary>
        private static Inventory BigInventory()
        {
            Inventory big = new Inventory("big", null, 200, 200);
            for (int i = 0; i < 400; i++)
            {
                ItemDrop.ItemData wood = FeedBowlTests.Item("Wood", 1);
                wood.m_gridPos = new Vector2i(i % 200, i / 200);
                big.m_inventory.Add(wood);
            }
            return big;
        }

        [Fact]
        public void DebugLogsSlowCallsFramesBreedingAndBowlSearchesAndSavesPreviews()
        {
            // The 50 ms and 2 ms thresholds come from the startup line, and the three Player
            // methods must carry patches owned by the plug-in.
            Assert.Contains("[Profiler] Logging slow frames (> 50 ms) and slow calls (> 2 ms).", Host.Log);
            foreach (string method in new[] { "HaveRequirements", "GetAvailableRecipes", "UpdateKnownRecipesList" })
                Assert.Contains(TameableAnimalsPlugin.ModGuid, Harmony.GetPatchInfo(AccessTools.Method(typeof(Player), method)).Owners);
            MarkLog();
            InventoryGrid grid = new GameObject("grid").AddComponent<InventoryGrid>();
            grid.UpdateInventory(BigInventory());
            Object.DestroyImmediate(grid.gameObject);
            // An 80 ms frame with the count at 41 is reported as frame 40, with no container open.
            FrameAt(41, 0.08f);
            Assert.Matches(@"\[Profiler\] InventoryGrid\.UpdateInventory took \d+\.\d ms", NewLog);
            Assert.Contains("[Profiler] Slow frame 40: 80 ms, open container: -", NewLog);

            // Two tamed deer by a bowl: they look for food in it and try to breed.
            GameObject bowl = Spawn("TA_FeedBowl", new Vector3(300f, 0f, 303f));
            bowl.GetComponent<Container>().GetInventory().AddItem(FeedBowlTests.Item("Carrot", 5));
            foreach (float x in new[] { 300f, 301f })
                Spawn("Deer", new Vector3(x, 0f, 300f)).GetComponent<Character>().SetTamed(true);
            // Sixteen seconds give the deer time to look for the bowl and try to breed; the
            // breeding line must show a population of 2 and one or two partners.
            Host.Frames(16f);
            Assert.Contains("[FeedBowl] Deer hungry=True nearestBowl=", NewLog);
            Assert.Contains("-> going for $item_carrot", NewLog);
            Assert.Matches(@"\[Breeding\] Deer tamed=True .* population=2/\d+ \(in [\d.]+m\) partners: [12] within", NewLog);

            // The previews are written again when the locations are set up.
            foreach (string old in Directory.GetFiles(Paths.CachePath, "TA_*.png")) File.Delete(old);
            ZoneSystem.instance.SetupLocations();
            string[] files = Directory.GetFiles(Paths.CachePath, "TA_*.png").Select(Path.GetFileName).OrderBy(f => f).ToArray();
            foreach (string bowlName in new[] { "TA_FeedBowl", "TA_FeedBowlSmall" })
                foreach (string view in new[] { "0", "0_side", "5", "5_side", "30", "100", "100_side", "icon" })
                    Assert.Contains("TA_" + bowlName + "_" + view + ".png", files);
            // Every preview must start with the same fixed eight header bytes.
            foreach (string file in files)
                Assert.Equal(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }, File.ReadAllBytes(Path.Combine(Paths.CachePath, file)).Take(8));
        }

        [Fact]
        public void DebugLeavesFastCallsFastFramesAndTheFirstTenFramesOut()
        {
            // The first update runs before the mark so anything it logs is excluded; the second,
            // on a two-slot inventory, must stay under the slow-call limit.
            InventoryGrid grid = new GameObject("grid").AddComponent<InventoryGrid>();
            grid.UpdateInventory(new Inventory("small", null, 2, 1));
            MarkLog();
            grid.UpdateInventory(new Inventory("small", null, 2, 1));
            Object.DestroyImmediate(grid.gameObject);
            // Frames 1 and 10 are slow (300 ms) but fall within the first ten frames, and frame 40
            // takes exactly 50 ms, which is not above the limit, so none of them may be logged.
            FrameAt(1, 0.3f);
            FrameAt(10, 0.3f);
            FrameAt(40, 0.05f);
            Assert.DoesNotContain("[Profiler]", NewLog);
        }
    }
}
