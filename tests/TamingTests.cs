/*
 * Drives taming through simulated frames and direct calls. A hungry deer walks to a carrot, eats
 * one and loses its remaining taming time in 3-second steps until it is tame. Monsters in sight
 * scare wild deer, other animals do not, and a tamed deer is scared only within range and while
 * TamedFleeFromMonsters is on; only tamed scares are logged. The status string and the taming
 * countdown are checked for every combination of fed, alerted and tamed.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

namespace TameableAnimals.Tests
{
    // Job 3: taming (eat, tame, flee, status, scare log).
    public class TamingTests : WorldTest
    {
        /// <summary>
        /// Every position is offset by 1000 on x and z, and each test adds its own further offset,
        /// so spawns from different tests stay apart.
        /// </summary>
        private static Vector3 P(float x, float z) => new Vector3(1000f + x, 0f, 1000f + z);
        private static bool Alerted(GameObject go) => go.GetComponent<BaseAI>().IsAlerted();
        /// <summary>
        /// The log file grows over the whole run, so each test compares against a count it takes at
        /// the start.
        /// </summary>
        private static int Scares() => Regex.Matches(Host.Log, @"\[Scare\]").Count;

        [Fact]
        public void HungryDeerWalksToACarrotEatsItAndTamesThroughFrames()
        {
            GameObject deer = Spawn("Deer", P(0f, 0f));
            ItemDrop carrot = Spawn("Carrot", P(5f, 0f)).GetComponent<ItemDrop>();
            // With a stack of 2, eating one leaves 1, and that change marks the moment the deer
            // eats.
            carrot.m_itemData.m_stack = 2;
            // Beyond the deer's sight (20 m), within the message range (30 m).
            Host.Player.transform.position = P(0f, 25f);
            Tameable tameable = deer.GetComponent<Tameable>();
            // With 9 seconds left, three steps of 3 seconds reach 0: 9, 6, 3, 0.
            deer.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_tameTimeLeft, 9f);
            MessageHud.s_lastMessage = "";
            Assert.Equal("$hud_tamehungry", tameable.GetStatusString());

            float start = Time.time, ate = -1f;
            var drops = new List<(float time, float left)>();
            // The 30-second cap ends the loop if the deer never becomes tame.
            while (!tameable.IsTamed() && Time.time - start < 30f)
            {
                FrameDriver.Step(0.05f);
                if (ate < 0f && carrot.m_itemData.m_stack == 1)
                {
                    ate = Time.time;
                    Assert.True(Utils.DistanceXZ(deer.transform.position, carrot.transform.position) < 2f);
                    Assert.False(tameable.IsHungry());
                }
                // Records each change in the remaining time and when it happened, comparing the
                // first change against the starting 9.
                if (tameable.GetRemainingTime() != (drops.Count == 0 ? 9f : drops[^1].left))
                    drops.Add((Time.time, tameable.GetRemainingTime()));
            }
            Assert.True(ate > 0f);
            Assert.Equal(1, carrot.m_itemData.m_stack);
            // The countdown must show exactly 6, 3 and 0, its first step must come after eating,
            // and the last two steps must be 3 seconds apart to two decimals.
            Assert.Equal(new[] { 6f, 3f, 0f }, drops.Select(d => d.left));
            Assert.True(drops[0].time >= ate);
            Assert.Equal(3f, drops[2].time - drops[1].time, 2);
            Assert.True(tameable.IsTamed());
            Assert.Equal("Deer is now tame", MessageHud.s_lastMessage);
            Assert.Equal("$hud_tamehappy", tameable.GetStatusString());
        }

        [Fact]
        public void MonstersInSightScareDeerPerTamedRulesAnimalsNeverAndTamedScaresAreLogged()
        {
            Set(TameableAnimalsPlugin.DebugScareLog, true);
            int scares = Scares();
            GameObject wild = Spawn("Deer", P(100f, 0f));
            GameObject greydwarf = Spawn("Greydwarf", P(108f, 0f));
            Host.Frames(1f);
            Assert.True(Alerted(wild));
            Assert.Equal("$hud_tamefrightened", wild.GetComponent<Tameable>().GetStatusString());
            // After one second the deer must have moved more than 12 metres from the Greydwarf,
            // which started 8 metres away.
            Assert.True(Vector3.Distance(wild.transform.position, greydwarf.transform.position) > 12f);
            Assert.Equal(scares, Scares()); // wild scares are not logged

            GameObject calm = Spawn("Deer", P(200f, 0f));
            // A boar and a fox 3 metres away must not scare the deer, and neither may a Greydwarf
            // 25 metres off.
            Spawn("Boar", P(203f, 0f));
            Spawn("Fox", P(197f, 0f));
            Spawn("Greydwarf", P(200f, 25f)); // out of sight
            Host.Frames(3f);
            Assert.False(Alerted(calm));

            GameObject tamed = Spawn("Deer", P(300f, 0f));
            tamed.GetComponent<Character>().SetTamed(true);
            GameObject monster = Spawn("Greydwarf", P(315f, 0f)); // beyond TamedFearRange 10
            Host.Frames(3f);
            Assert.False(Alerted(tamed));
            Set(TameableAnimalsPlugin.TamedFleeFromMonsters, false);
            // With the flag off, a monster at 5 metres still must not alert the tamed deer.
            monster.transform.position = tamed.transform.position + new Vector3(5f, 0f, 0f);
            Host.Frames(3f);
            Assert.False(Alerted(tamed));
            Assert.Equal(scares, Scares());

            Set(TameableAnimalsPlugin.TamedFleeFromMonsters, true);
            // The monster is kept at 5 metres through 160 steps of 0.05 seconds, 8 seconds in all.
            // The deer must be alerted by step 20 (1 second), logged once by step 90 (4.5 seconds)
            // and twice by the end.
            for (int i = 1; i <= 160; i++)
            {
                monster.transform.position = tamed.transform.position + new Vector3(5f, 0f, 0f);
                FrameDriver.Step(0.05f);
                if (i == 20) Assert.True(Alerted(tamed));
                if (i == 90) Assert.Equal(scares + 1, Scares());
            }
            Assert.Equal(scares + 2, Scares());
            Assert.Contains("[Scare] Deer (Deer) is scared of Greydwarf at 5.0 m", Host.Log);
        }

        [Fact]
        public void StatusOrderAndTamingCountsOnlyWhileFedAndCalmAndBjornTamesTheGamesWay()
        {
            GameObject deer = Spawn("Deer", P(400f, 0f));
            Tameable tameable = deer.GetComponent<Tameable>();
            AnimalAI ai = deer.GetComponent<AnimalAI>();
            ZDO zdo = deer.GetComponent<ZNetView>().GetZDO();
            // Sets the three states, checks the status, then runs one taming update and checks the
            // remaining time.
            void Check(bool fed, bool alerted, bool tamed, string status, float left)
            {
                // A last feeding time of -1 marks the animal as unfed.
                zdo.Set(ZDOVars.s_tameLastFeeding, fed ? Time.time : -1f);
                ai.SetAlerted(alerted);
                deer.GetComponent<Character>().SetTamed(tamed);
                Assert.Equal(status, tameable.GetStatusString());
                tameable.TamingUpdate();
                Assert.Equal(left, tameable.GetRemainingTime());
            }
            float t = tameable.m_tamingTime;
            Check(false, true, false, "$hud_tamefrightened", t);
            Check(true, true, false, "$hud_tamefrightened", t);
            Check(false, false, false, "$hud_tamehungry", t);
            // Only this row, fed and calm and not tame, lowers the time by 3. The rows after it
            // keep t - 3, so being frightened shows in the status before hunger, and a tame animal
            // does not count down.
            Check(true, false, false, "$hud_tameinprogress", t - 3f);
            Check(false, false, true, "$hud_tamehungry", t - 3f);
            Check(true, false, true, "$hud_tamehappy", t - 3f);
            Check(true, true, true, "$hud_tamefrightened", t - 3f);

            GameObject bjorn = Spawn("Bjorn", P(500f, 0f));
            GameObject meat = Spawn("RawMeat", P(500f, 0f));
            Host.Player.transform.position = P(500f, 20f);
            // The meat lies on the bear's spot and 6 seconds are left. After 12 seconds the meat
            // is gone but taming is still in progress; 6 more seconds finish it.
            bjorn.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_tameTimeLeft, 6f);
            MessageHud.s_lastMessage = "";
            Host.Frames(12f);
            // A destroyed Unity object converts to false, so this checks that the meat was eaten.
            Assert.False(meat);
            Assert.Equal("$hud_tameinprogress", bjorn.GetComponent<Tameable>().GetStatusString());
            Host.Frames(6f);
            Assert.True(bjorn.GetComponent<Tameable>().IsTamed());
            Assert.Equal("Bear is now tame", MessageHud.s_lastMessage);

            // A TameableAnimal that found no AnimalAI when it woke leaves the AI's update to the game.
            GameObject late = new GameObject("late");
            // The TameableAnimal is added before any AnimalAI exists, so it finds none when it
            // wakes; the AnimalAI added next must still run its own update.
            late.AddComponent<TameableAnimal>();
            Assert.False(late.AddComponent<AnimalAI>().UpdateAI(0.05f));
            Object.DestroyImmediate(late);
        }
    }
}
