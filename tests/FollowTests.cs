/*
 * Tests the follow/stay toggle on tamed animals and followers travelling through teleports with
 * the player. Use imitates the game's input: one press, then a held interaction on each 0.05 s
 * frame until the given time has passed. Tamed spawns and tames a creature and can write the
 * player's name into the follow field of its ZDO, which Follow reads back. Each test works in its
 * own area offset through P, and Dispose resets the player's rotation, which teleporting changes.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace TameableAnimals.Tests
{
    // Job 4: follow/stay by holding use; job 5: followers travel through portals.
    public class FollowTests : WorldTest
    {
        /// <summary>
        /// Hover line added by the hold command, matched including its markup.
        /// </summary>
        private const string HoldLine = "[<color=yellow><b>Hold E</b></color>] Follow / Stay";

        private static Vector3 P(float x, float z) => new Vector3(-1000f + x, 0f, 1000f + z);

        /// <summary>Use pressed, then held for the given seconds, as the game sends it each frame.</summary>
        private static void Use(Tameable tameable, float seconds, bool alt = false)
        {
            // The first call is the press (hold false); each later frame sends a hold.
            tameable.Interact(Host.Player, false, alt);
            float start = Time.time;
            while (Time.time - start < seconds)
            {
                FrameDriver.Step(0.05f);
                tameable.Interact(Host.Player, true, alt);
            }
        }

        private GameObject Tamed(string prefab, Vector3 pos, bool follow = false)
        {
            GameObject go = Spawn(prefab, pos);
            go.GetComponent<Character>().SetTamed(true);
            // Writes the player's name straight into the follow field, as a saved follower carries
            // it.
            if (follow) go.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_follow, Host.Player.GetPlayerName());
            return go;
        }

        private static string Follow(GameObject go) => go.GetComponent<ZNetView>().GetZDO().GetString(ZDOVars.s_follow);

        public override void Dispose()
        {
            Host.Player.transform.rotation = Quaternion.identity;
            base.Dispose();
        }

        [Fact]
        public void HoldingUseOnATamedDeerTogglesFollowAndStay()
        {
            Host.Player.transform.position = P(0f, 0f);
            GameObject deer = Tamed("Deer", P(4f, 0f));
            Tameable tameable = deer.GetComponent<Tameable>();
            Assert.EndsWith(HoldLine, tameable.GetHoverText());

            // A 0.6 s hold starts following; after 5 s with the player 15 m away, the deer is
            // within 4 m.
            Use(tameable, 0.6f);
            Assert.Equal("Deer follows you", MessageHud.s_lastMessage);
            Assert.Equal("Player", Follow(deer));
            Host.Player.transform.position = P(0f, 15f);
            Host.Frames(5f);
            Assert.True(Vector3.Distance(deer.transform.position, Host.Player.transform.position) < 4f);

            // A second hold clears the follow field, and the deer moves less than 5 m while the
            // player goes 45 m away.
            Use(tameable, 0.6f);
            Assert.Equal("Deer stays here", MessageHud.s_lastMessage);
            Assert.Equal("", Follow(deer));
            Vector3 stayed = deer.transform.position;
            Host.Player.transform.position = P(0f, 45f);
            Host.Frames(3f);
            Assert.True(Vector3.Distance(deer.transform.position, stayed) < 5f);
        }

        [Fact]
        public void FollowToggleOnlyOnALongEnoughNonAltHoldOfATamedNonCommandableCreature()
        {
            Host.Player.transform.position = P(100f, 0f);
            GameObject deer = Tamed("Deer", P(104f, 0f));
            Tameable tameable = deer.GetComponent<Tameable>();
            // A 0.5 s hold is too short and an alt hold does not count, so the field stays empty.
            Use(tameable, 0.5f);
            Use(tameable, 0.7f, alt: true);
            Assert.Equal("", Follow(deer));

            // With the command off, the hover line disappears and holding does nothing.
            Set(TameableAnimalsPlugin.FollowCommandEnabled, false);
            Assert.DoesNotContain(HoldLine, tameable.GetHoverText());
            Use(tameable, 0.7f);
            Assert.Equal("", Follow(deer));
            Set(TameableAnimalsPlugin.FollowCommandEnabled, true);

            GameObject wild = Spawn("Deer", P(100f, 4f));
            Assert.DoesNotContain(HoldLine, wild.GetComponent<Tameable>().GetHoverText());
            Use(wild.GetComponent<Tameable>(), 0.7f);
            Assert.Equal("", Follow(wild));

            // A commandable vanilla tame: one press follows, by the game's own command.
            GameObject lox = Tamed("Lox", P(96f, 0f));
            Tameable loxTameable = lox.GetComponent<Tameable>();
            Assert.DoesNotContain(HoldLine, loxTameable.GetHoverText());
            // The lox shows no hold line, and the game's own follow sets the player as its
            // MonsterAI target.
            Use(loxTameable, 0.7f);
            Assert.Equal("Lox follows you", MessageHud.s_lastMessage);
            Assert.Equal(Host.Player.gameObject, lox.GetComponent<MonsterAI>().GetFollowTarget());
        }

        [Fact]
        public void SavedFollowerFollowsAgainWhenSpawnedAnewAndARemoteCommandToggles()
        {
            Host.Player.transform.position = P(200f, 0f);
            // The deer is saved as following and stands 20 m away; created again from the same
            // ZDO, it must be back within 10 m after 2 s.
            GameObject deer = Tamed("Deer", P(200f, 20f), follow: true);
            ZDO zdo = deer.GetComponent<ZNetView>().GetZDO();
            Object.DestroyImmediate(deer);
            GameObject again = ZNetScene.instance.CreateObject(zdo);
            try
            {
                Host.Frames(2f);
                Assert.True(Vector3.Distance(again.transform.position, Host.Player.transform.position) < 10f);
                Tameable tameable = again.GetComponent<Tameable>();
                // Each remote command from peer 2 toggles: the first makes the deer stay, the
                // second makes it follow again.
                tameable.RPC_Command(2L, Host.Player.GetZDOID(), true);
                Assert.Equal("Deer stays here", MessageHud.s_lastMessage);
                Assert.Equal("", Follow(again));
                tameable.RPC_Command(2L, Host.Player.GetZDOID(), true);
                Assert.Equal("Player", Follow(again));
            }
            finally
            {
                // Removed through the scene, so the recreated object is cleaned up.
                ZNetScene.instance.Destroy(again);
            }
        }

        /// <summary>Teleports the player from A, after a moment there, to B (distant or not); returns B.</summary>
        private static Vector3 Teleport(bool distant)
        {
            // The player waits 0.2 s at A, teleports 400 m along -x facing +x, and must be at B
            // 2.1 s later.
            Host.Player.transform.position = P(0f, -500f);
            Host.Frames(0.2f);
            Vector3 destination = P(-400f, -500f);
            Assert.True(Host.Player.TeleportTo(destination, Quaternion.Euler(0f, 90f, 0f), distant));
            Host.Frames(2.1f);
            Assert.Equal(destination, Host.Player.transform.position);
            return destination;
        }

        /// <summary>Teleports the player with the given animals around A; returns those that landed
        /// by the player.</summary>
        private static GameObject[] Travel(bool distant, params GameObject[] animals)
        {
            // Animals are lined up 4 m apart, starting 4 m from A; the ones within 5 m of B
            // afterwards are returned.
            for (int i = 0; i < animals.Length; i++)
                animals[i].transform.position = P(4f + 4f * i, -500f);
            Vector3 destination = Teleport(distant);
            return animals.Where(a => Vector3.Distance(a.transform.position, destination) < 5f).ToArray();
        }

        [Fact]
        public void DistantTeleportTakesTheClosestFollowersWithinRadiusBehindThePlayer()
        {
            // With a limit of 2, the deer at 5 and 9 m arrive behind the player (more than 2 m
            // less in x, within 3.5 m), at y 0.2 with a matching ZDO position; those at 13 and 25
            // m stay over 350 m away.
            Set(TameableAnimalsPlugin.PortalTravelMaxAnimals, 2);
            float[] distances = { 13f, 5f, 25f, 9f };
            GameObject[] deer = distances.Select(x => Tamed("Deer", P(x, -500f), follow: true)).ToArray();
            Vector3 destination = Teleport(true);
            foreach (GameObject moved in deer.Where((d, i) => distances[i] < 10f))
            {
                Vector3 offset = moved.transform.position - destination;
                Assert.True(offset.x < -2f && offset.magnitude < 3.5f, offset.ToString());
                Assert.Equal(0.2f, moved.transform.position.y, 3);
                Assert.Equal(moved.transform.position, moved.GetComponent<ZNetView>().GetZDO().GetPosition());
            }
            foreach (GameObject left in deer.Where((d, i) => distances[i] > 10f))
                Assert.True(Vector3.Distance(left.transform.position, destination) > 350f);
        }

        [Fact]
        public void PortalTravelHonoursSpeciesVanillaTamesTheMainSwitchAndShortTeleports()
        {
            GameObject deer = Tamed("Deer", P(0f, -500f), follow: true);
            GameObject boar = Tamed("Boar", P(0f, -500f), follow: true);

            // Each switch is changed and put back in turn. Without vanilla tames only the deer
            // goes; with deer barred only the boar goes; with portal travel off nobody goes; and a
            // non-distant teleport takes nobody.
            Set(TameableAnimalsPlugin.PortalTravelVanillaTames, false);
            Assert.Equal(new[] { deer }, Travel(true, deer, boar));
            Set(TameableAnimalsPlugin.PortalTravelVanillaTames, true);

            Set(TameableAnimalsPlugin.GetSpecies("Deer").CanUsePortals, false);
            Assert.Equal(new[] { boar }, Travel(true, deer, boar));
            Set(TameableAnimalsPlugin.GetSpecies("Deer").CanUsePortals, true);

            Set(TameableAnimalsPlugin.PortalTravelEnabled, false);
            Assert.Empty(Travel(true, deer, boar));
            Set(TameableAnimalsPlugin.PortalTravelEnabled, true);

            Assert.Empty(Travel(false, deer, boar));
        }
    }
}
