// TameableAnimal.cs
// Component for tameable animals: fleeing, eating, taming and commands.

using HarmonyLib;
using System.Collections.Generic;
using UnityEngine;

namespace TameableAnimals
{
    /// <summary>
    /// Replaces the animal's fleeing, eating, taming and follow logic, reading and writing state on
    /// the AnimalAI, Tameable, Character and ZNetView found on the same object.
    /// </summary>
    public class TameableAnimal : MonoBehaviour
    {
        private ZNetView m_nview;
        private Character m_character;
        private AnimalAI m_animalAI;
        private Tameable m_tameable;
        /// <summary>
        /// Player object being followed; null means the animal stays and idles.
        /// </summary>
        private GameObject m_follow;
        /// <summary>
        /// Ground item to eat; FindFoodTarget leaves at most one of this and m_bowlTarget set.
        /// </summary>
        private ItemDrop m_consumeTarget;
        private FeedBowl m_bowlTarget;
        /// <summary>
        /// Food name picked by FeedBowl.FindClosest for the targeted bowl, passed back to
        /// FeedBowl.EatOne when eating.
        /// </summary>
        private string m_bowlFood;
        /// <summary>
        /// Counts up to 3 seconds between food searches.
        /// </summary>
        private float m_consumeSearchTimer;
        /// <summary>
        /// Starts far in the past so the first scare passes the five-second throttle.
        /// </summary>
        private float m_lastScareLogTime = -999f;

        // Species name -> set of item shared names the species accepts as food. Computed once per species.
        private static readonly Dictionary<string, HashSet<string>> s_foodNamesBySpecies = new Dictionary<string, HashSet<string>>();

        /// <summary>
        /// False when the object has no AnimalAI; the methods below read m_animalAI without
        /// checking, so they rely on it being set.
        /// </summary>
        internal bool UsesAnimalAI => m_animalAI != null;

        private void Awake()
        {
            m_nview = GetComponent<ZNetView>();
            m_character = GetComponent<Character>();
            m_animalAI = GetComponent<AnimalAI>();
            m_tameable = GetComponent<Tameable>();
            // A random start staggers food searches, so animals loaded together do not all search
            // in the same frame.
            m_consumeSearchTimer = Random.Range(0f, 3f);
        }

        // AnimalAI.UpdateAI rewritten: flees the closest threat, otherwise eats, follows or idles.
        internal bool UpdateAI(float dt)
        {
            AnimalAI animalAI = m_animalAI;
            // When the base AI update returns false, none of the fleeing, eating or following
            // below runs.
            if (BaseAIReverse.UpdateAI(animalAI, dt) == false)
            {
                return false;
            }
            // Fire avoidance comes before any threat or food handling.
            if (animalAI.m_afraidOfFire && animalAI.AvoidFire(dt, null, true))
            {
                return true;
            }

            animalAI.m_updateTargetTimer -= dt;
            if (animalAI.m_updateTargetTimer <= 0f)
            {
                // Retarget every 2 s while any character is within 32 m, otherwise every 10 s; a
                // failed search keeps the current target.
                animalAI.m_updateTargetTimer = Character.IsCharacterInRange(transform.position, 32f) ? 2f : 10f;
                Character threat = FindThreat();
                if (threat)
                {
                    animalAI.m_target = threat;
                }
            }
            if (animalAI.m_target)
            {
                // Drops targets that died or no longer count as threats, such as a monster that
                // moved beyond a tamed animal's fear range.
                if (animalAI.m_target.IsDead() || !IsThreat(animalAI.m_target))
                {
                    animalAI.m_target = null;
                }
            }

            if (animalAI.m_target)
            {
                bool sensed = animalAI.CanSenseTarget(animalAI.m_target);
                // The target info is set even when the target cannot be sensed; only sensing
                // raises the alert.
                animalAI.SetTargetInfo(animalAI.m_target.GetZDOID());
                if (sensed)
                {
                    LogScare(animalAI.m_target);
                    animalAI.SetAlerted(true);
                }
            }
            else
            {
                animalAI.SetTargetInfo(ZDOID.None);
            }

            if (animalAI.IsAlerted())
            {
                // Time spent alerted accumulates; once it exceeds m_timeToSafe the target and the
                // alert are cleared.
                animalAI.m_inDangerTimer += dt;
                if (animalAI.m_inDangerTimer > animalAI.m_timeToSafe)
                {
                    animalAI.m_target = null;
                    animalAI.SetAlerted(false);
                }
            }

            if (animalAI.m_target)
            {
                // Fleeing outranks everything else, so a scared animal neither eats nor follows.
                animalAI.Flee(dt, animalAI.m_target.transform.position);
                animalAI.m_target.OnTargeted(false, false);
                return true;
            }

            // Eating comes before following, so a hungry tamed animal leaves the player to reach
            // food.
            if (UpdateConsumeItem(dt))
            {
                return true;
            }

            // Untamed animals never follow, even when m_follow is set.
            if (m_character.IsTamed() && m_follow)
            {
                animalAI.Follow(m_follow, dt);
                return true;
            }

            animalAI.IdleMovement(dt);
            return true;
        }

        // Closest living character that counts as a threat and can be sensed.
        private Character FindThreat()
        {
            Character closest = null;
            float closestDistance = float.MaxValue;
            foreach (Character candidate in Character.GetAllCharacters())
            {
                // The local player is ignored while a cinematic plays, and characters flagged to
                // be skipped are never chosen.
                if (candidate.IsDead() ||
                    candidate.m_aiSkipTarget ||
                    IsThreat(candidate) == false ||
                    (candidate == Player.m_localPlayer && CinematicsManager.IsPlaying()))
                {
                    continue;
                }
                BaseAI candidateAI = candidate.GetBaseAI();
                if (candidateAI != null && candidateAI.IsSleeping())
                {
                    continue;
                }
                if (m_animalAI.CanSenseTarget(candidate) == false)
                {
                    continue;
                }
                float distance = Vector3.Distance(candidate.transform.position, transform.position);
                // A strict comparison keeps the first of several equally close candidates; returns
                // null when nothing qualifies.
                if (distance < closestDistance)
                {
                    closest = candidate;
                    closestDistance = distance;
                }
            }
            return closest;
        }

        // One log line per scare of a tamed animal, throttled to one every five seconds and only
        // when the scare debug option is on.
        private void LogScare(Character threat)
        {
            if (TameableAnimalsPlugin.DebugScareLog.Value == false ||
                m_character.IsTamed() == false ||
                Time.time - m_lastScareLogTime < 5f)
            {
                return;
            }
            m_lastScareLogTime = Time.time;
            float distance = Vector3.Distance(threat.transform.position, transform.position);
            TameableAnimalsPlugin.Log.LogInfo(
                $"[Scare] {m_tameable.GetHoverName()} ({GetSpeciesName(gameObject)}) is scared of " +
                $"{Utils.GetPrefabName(threat.gameObject)} at {distance:0.0} m");
        }

        // Enemies of this animal that are not animals themselves. Tamed animals ignore tamed
        // characters and, per config, monsters altogether or those beyond the fear range.
        private bool IsThreat(Character other)
        {
            if (other == m_character || m_animalAI.IsEnemy(other) == false)
            {
                return false;
            }
            // Other animals are never threats, even when IsEnemy says otherwise.
            if (other.GetBaseAI() is AnimalAI)
            {
                return false;
            }
            if (m_character.IsTamed())
            {
                // Untamed animals skip these config checks and fear every enemy they are given.
                if (other.IsTamed() || TameableAnimalsPlugin.TamedFleeFromMonsters.Value == false)
                {
                    return false;
                }
                // Example: with a fear range of 10, a monster 12 m away is not a threat to a tamed
                // animal.
                if (Vector3.Distance(other.transform.position, transform.position) >
                    TameableAnimalsPlugin.TamedFearRange.Value)
                {
                    return false;
                }
            }
            return true;
        }

        // Walks to the targeted food on the ground or in a bowl and eats it once close and facing it.
        private bool UpdateConsumeItem(float dt)
        {
            // An alerted animal drops its food target; food is only picked again at the next
            // search.
            if (m_tameable == null || m_animalAI.IsAlerted())
            {
                m_consumeTarget = null;
                m_bowlTarget = null;
                return false;
            }
            m_consumeSearchTimer += dt;
            if (m_consumeSearchTimer > 3f)
            {
                m_consumeSearchTimer = 0f;
                FindFoodTarget();
            }
            if (!m_consumeTarget && !m_bowlTarget)
            {
                return false;
            }
            // A bowl is approached at its approach point but faced at its centre, while a ground
            // item is both walked to and faced.
            Vector3 targetPos = m_consumeTarget ? m_consumeTarget.transform.position : m_bowlTarget.GetApproachPoint(transform.position);
            Vector3 lookPos = m_consumeTarget ? targetPos : m_bowlTarget.transform.position;
            // Example: radius 0.5 gives a reach of 1.5, so the animal stops once within 2.0 m,
            // measured on the horizontal plane only.
            float reach = 1f + m_character.GetRadius();
            if (Utils.DistanceXZ(targetPos, transform.position) <= reach + 0.5f)
            {
                m_animalAI.StopMoving();
                m_animalAI.LookAt(lookPos);
                // Eating needs the animal to face the food within 40 degrees; a successful meal
                // restarts the full 3-second search wait.
                if (m_animalAI.IsLookingAt(lookPos, 40f, false) && ConsumeTarget())
                {
                    m_consumeSearchTimer = 0f;
                }
            }
            else if (m_animalAI.MoveTo(dt, targetPos, reach, false))
            {
                // The height difference is zeroed so the nudge toward the target stays horizontal.
                Vector3 pos = targetPos - transform.position;
                pos.y = 0f;
                m_animalAI.MoveTowards(pos.normalized, false);
            }
            // Returning true whenever a target exists keeps UpdateAI from following or idling
            // while the animal heads to food.
            return true;
        }

        // Picks the closest food on the ground, or a bowl closer than it. No search at all while the
        // animal is not hungry.
        private void FindFoodTarget()
        {
            // Both targets are cleared first, so a search by a fed animal leaves no target.
            m_consumeTarget = null;
            m_bowlTarget = null;
            if (!m_tameable.IsHungry())
            {
                FeedBowl.DebugSearch(gameObject, hungry: false, null, null, null, "");
                return;
            }
            float range = TameableAnimalsPlugin.FoodSearchRange.Value;
            m_consumeTarget = FindClosestFood(range);
            // A bowl must be nearer than the ground item to win. Example: with a range of 20 and
            // food lying 6 m away, only bowls within 6 m count; with no ground food the full 20 m
            // is searched.
            float bowlRange = m_consumeTarget ? Vector3.Distance(m_consumeTarget.transform.position, transform.position) : range;
            m_bowlTarget = FeedBowl.FindClosest(transform.position, bowlRange, GetFoodSharedNames(), out m_bowlFood);
            FeedBowl.DebugSearch(gameObject, hungry: true, GetFoodSharedNames(), m_bowlTarget, m_bowlFood, "");
            // A found bowl replaces the ground item, keeping a single target.
            if (m_bowlTarget)
            {
                m_consumeTarget = null;
            }
        }

        // Eats the targeted ground item, or one portion from the targeted bowl.
        private bool ConsumeTarget()
        {
            if (m_consumeTarget)
            {
                // When the item cannot be removed, the target stays and false leaves the search
                // timer running, so eating is retried on the next update while the animal still
                // faces it.
                if (!m_consumeTarget.RemoveOne())
                {
                    return false;
                }
                m_tameable.OnConsumedItem(m_consumeTarget);
                m_consumeTarget = null;
                return true;
            }
            // The bowl target is cleared and true returned even when EatOne yields nothing, in
            // which case nothing is fed to the Tameable.
            ItemDrop food = m_bowlTarget.EatOne(m_bowlFood);
            if (food != null)
            {
                m_tameable.OnConsumedItem(food);
            }
            m_bowlTarget = null;
            return true;
        }

        /// <summary>
        /// Returns the nearest valid food item within range, or null.
        /// </summary>
        private ItemDrop FindClosestFood(float range)
        {
            HashSet<string> foodItems = GetFoodSharedNames();
            if (foodItems.Count == 0)
            {
                return null;
            }
            ItemDrop closestItem = null;
            // Starting at the range excludes items farther away; the greater-than test lets a
            // later item at the same distance replace the current one.
            float closestDistance = range;
            foreach (ItemDrop itemDrop in ItemDrop.s_instances)
            {
                if (itemDrop == null || foodItems.Contains(itemDrop.m_itemData.m_shared.m_name) == false) { continue; }
                float distance = Vector3.Distance(itemDrop.transform.position, transform.position);
                if (distance > closestDistance) { continue; }
                ZNetView netView = itemDrop.GetComponent<ZNetView>();
                // Items without a valid ZNetView are skipped.
                if (netView == null || netView.IsValid() == false) { continue; }
                closestItem = itemDrop;
                closestDistance = distance;
            }
            return closestItem;
        }

        // Every food prefab the species' config lists, resolved to item shared names and cached per species.
        private HashSet<string> GetFoodSharedNames()
        {
            // Keyed by species, so babies share the parent's cached food set.
            string species = GetSpeciesName(gameObject);
            if (s_foodNamesBySpecies.TryGetValue(species, out HashSet<string> cached))
            {
                return cached;
            }
            HashSet<string> foodNames = new HashSet<string>();
            if (ZNetScene.instance == null)
            {
                return foodNames; // not cached yet, so the resolve repeats when objects reload
            }
            // Config entries are prefab names. Unknown ones are warned about and dropped, once per
            // species, because the result is cached.
            foreach (string foodName in TameableAnimalsPlugin.ParseList(TameableAnimalsPlugin.GetSpecies(species).Foods.Value))
            {
                GameObject foodPrefab = ZNetScene.instance.GetPrefab(foodName);
                ItemDrop itemDrop = foodPrefab ? foodPrefab.GetComponent<ItemDrop>() : null;
                if (itemDrop != null)
                {
                    // Stores shared item names, because FindClosestFood and the bowl search
                    // compare against those rather than prefab names.
                    foodNames.Add(itemDrop.m_itemData.m_shared.m_name);
                }
                else
                {
                    TameableAnimalsPlugin.Log.LogWarning($"Unknown food for {species}: {foodName}");
                }
            }
            s_foodNamesBySpecies[species] = foodNames;
            return foodNames;
        }

        // Derived baby prefabs are named "Parent_TA_Baby"; the config is keyed by the parent's name.
        internal static string GetSpeciesName(GameObject go)
        {
            string name = Utils.GetPrefabName(go);
            // Names without the baby suffix are returned unchanged.
            if (name.EndsWith(CreatureSetup.BabySuffix))
            {
                name = name.Substring(0, name.Length - CreatureSetup.BabySuffix.Length);
            }
            return name;
        }

        // Taming progress, after Tameable.UpdateTaming.
        internal void TamingUpdate()
        {
            // Progress only happens for the owner of an untamed animal that is fed and calm. Each
            // call removes 3 seconds, so a remaining time of 9 needs three such calls before Tame
            // runs.
            if (m_nview.IsValid() && m_nview.IsOwner() && m_tameable.IsTamed() == false && !m_tameable.IsHungry() && !m_animalAI.IsAlerted())
            {
                m_tameable.DecreaseRemainingTime(3f);
                if (m_tameable.GetRemainingTime() <= 0f)
                {
                    Tame();
                }
                else
                {
                    // The soothe effect plays on every call that makes progress without finishing.
                    m_tameable.m_sootheEffect.Create(transform.position, transform.rotation);
                }
            }
        }

        // Mimics parts of Tameable.Tame.
        internal void Tame()
        {
            Game.instance.IncrementPlayerStat(PlayerStatType.CreaturesTamed);
            if (m_nview.IsValid() && m_nview.IsOwner() && m_tameable.IsTamed() == false)
            {
                m_character.SetTamed(true);
                // The target and the alert are cleared so the newly tamed animal stops fleeing at
                // once.
                m_animalAI.m_target = null;
                m_animalAI.SetAlerted(false);
                m_tameable.m_tamedEffect.Create(transform.position, transform.rotation);
                // Only the nearest player within 30 m is told.
                Player closestPlayer = Player.GetClosestPlayer(transform.position, 30f);
                if (closestPlayer)
                {
                    closestPlayer.Message(MessageHud.MessageType.Center, m_character.m_name + " $hud_tamedone");
                }
            }
        }

        internal string GetStatusString()
        {
            // Checks run in priority order: frightened, then hungry, then happy if tamed,
            // otherwise in progress; each result is a localization token.
            if (m_animalAI.IsAlerted())
            {
                return "$hud_tamefrightened";
            }
            if (m_tameable.IsHungry())
            {
                return "$hud_tamehungry";
            }
            if (m_character.IsTamed())
            {
                return "$hud_tamehappy";
            }
            return "$hud_tameinprogress";
        }

        // Toggles between following the commanding player and staying put.
        internal void Command(ZDOID characterID, bool message)
        {
            Player player = m_tameable.GetPlayer(characterID);
            // An unknown character ID changes nothing, not even the unsummon time.
            if (player == null)
            {
                return;
            }
            // Each command toggles between following and staying.
            if (m_follow)
            {
                m_follow = null;
                m_animalAI.SetPatrolPoint();
                if (m_nview.IsOwner())
                {
                    // Only the owner stores the choice in the ZDO; an empty name is what
                    // UpdateSavedFollowTarget reads as no saved follow target.
                    m_nview.GetZDO().Set(ZDOVars.s_follow, "");
                }
                if (message)
                {
                    player.Message(MessageHud.MessageType.Center, m_tameable.GetHoverName() + " $hud_tamestay");
                }
            }
            else
            {
                m_animalAI.ResetPatrolPoint();
                m_follow = player.gameObject;
                if (m_nview.IsOwner())
                {
                    // The player's name is saved so following can resume after a reload.
                    m_nview.GetZDO().Set(ZDOVars.s_follow, player.GetPlayerName());
                }
                if (message)
                {
                    player.Message(MessageHud.MessageType.Center, m_tameable.GetHoverName() + " $hud_tamefollow");
                }
            }

            // Any successful command resets the unsummon time.
            m_tameable.m_unsummonTime = 0f;
        }

        // Resumes following the player whose name is saved in the ZDO, once that player is present.
        internal void UpdateSavedFollowTarget()
        {
            // Runs only for the owner while nothing is being followed.
            if (m_follow != null || m_nview.IsValid() == false || m_nview.IsOwner() == false)
            {
                return;
            }
            string followName = m_nview.GetZDO().GetString(ZDOVars.s_follow, "");
            if (string.IsNullOrEmpty(followName))
            {
                return;
            }
            foreach (Player player in Player.GetAllPlayers())
            {
                // Names are compared exactly, and the first matching player wins.
                if (player.GetPlayerName() == followName)
                {
                    // Sent through Tameable.Command without a message, so the resumed follow is
                    // silent.
                    m_tameable.Command(player, false);
                    return;
                }
            }
        }
    }

    // Gives access to internal method 'BaseAI.UpdateAI'
    [HarmonyPatch]
    internal static class BaseAIReverse
    {
        // The body is replaced by Harmony with the original method.
        [HarmonyReversePatch, HarmonyPatch(typeof(BaseAI), "UpdateAI")]
        internal static bool UpdateAI(BaseAI instance, float dt) { return false; }
    }
}
