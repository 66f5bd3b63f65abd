using HarmonyLib;
using System.Collections.Generic;
using UnityEngine;

namespace TameableAnimals
{
    /// <summary>
    /// Keeps a feeding bowl from accepting items its filter rejects.
    /// </summary>
    [HarmonyPatch(typeof(Inventory), nameof(Inventory.AddItem), typeof(ItemDrop.ItemData), typeof(int), typeof(int), typeof(int), typeof(bool))]
    internal static class Inventory_AddItemAmount_FeedBowl_Patch
    {
        private static bool Prefix(Inventory __instance, ItemDrop.ItemData item, ref bool __result)
        {
            // Items the filter accepts, and inventories that are not feeding bowls, fall through
            // to the normal add.
            if (!FeedBowlFilter.Rejects(__instance, item))
                return true;
            // Reporting false without running the original leaves the inventory untouched and
            // tells the caller nothing was added.
            __result = false;
            return false;
        }
    }

    /// <summary>
    /// Refuses a drag/drop into a grid whose feeding bowl filter rejects the item,
    /// and a swap that would move a rejected item back into the origin bowl.
    /// </summary>
    [HarmonyPatch(typeof(InventoryGrid), nameof(InventoryGrid.DropItem))]
    internal static class InventoryGrid_DropItem_FeedBowl_Patch
    {
        private static bool Prefix(InventoryGrid __instance, Inventory fromInventory, ItemDrop.ItemData item, Vector2i pos, ref bool __result)
        {
            Inventory inventory = __instance.m_inventory;
            bool reject = FeedBowlFilter.Rejects(inventory, item);
            // The swap check applies only when moving out of a bowl into a different inventory;
            // within one bowl both items already passed its filter.
            if (!reject && FeedBowlSetup.IsFeedBowlInventory(fromInventory) && inventory != fromInventory)
            {
                // A swap sends the item under the target slot to the origin bowl,
                // which must accept it.
                ItemDrop.ItemData atTarget = inventory.GetItemAt(pos.x, pos.y);
                // Nothing is swapped when the target slot is empty, holds the dragged item itself,
                // or holds an item of the same name, which stacks instead.
                reject = atTarget != null && atTarget != item
                    && atTarget.m_shared.m_name != item.m_shared.m_name
                    && FeedBowlFilter.Rejects(fromInventory, atTarget);
            }
            if (!reject)
                return true;
            __result = false;
            return false;
        }
    }

    /// <summary>
    /// Lets hungry tamed creatures eat from a feeding bowl within their consume
    /// search range.
    /// </summary>
    internal static class MonsterFeedBowl
    {
        private sealed class State
        {
            public float Timer;
            public FeedBowl Bowl;
            public string Food;
        }

        /// <summary>
        /// Keyed weakly by the AI, so the state is dropped once the creature is collected and needs
        /// no cleanup on despawn.
        /// </summary>
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<MonsterAI, State> s_states =
            new System.Runtime.CompilerServices.ConditionalWeakTable<MonsterAI, State>();

        /// <summary>
        /// Runs the vanilla search cadence and, when vanilla finds no food,
        /// eats from the closest bowl. Returns true when a bowl is targeted.
        /// </summary>
        internal static bool Update(MonsterAI ai, Humanoid humanoid, float dt)
        {
            // Creatures that are untamed or eat nothing keep vanilla behaviour, and with no bowls
            // placed there is nothing to search.
            if (FeedBowl.s_instances.Count == 0 || ai.m_tamable == null || ai.m_consumeItems == null || ai.m_consumeItems.Count == 0)
                return false;

            State state = s_states.GetOrCreateValue(ai);
            state.Timer += dt;
            // Searches only every consume search interval; between searches the creature keeps
            // walking to the bowl chosen last time.
            if (state.Timer > ai.m_consumeSearchInterval)
            {
                state.Timer = 0f;
                // Each search starts over, so a bowl chosen earlier is dropped once the creature
                // is no longer hungry or loses its path.
                state.Bowl = null;
                if (!ai.m_tamable.IsHungry())
                {
                    FeedBowl.DebugSearch(ai.gameObject, false, null, null, null, "");
                    return false;
                }
                HashSet<string> wanted = new HashSet<string>();
                foreach (ItemDrop template in ai.m_consumeItems)
                    if (template != null)
                        wanted.Add(template.m_itemData.m_shared.m_name);
                FeedBowl bowl = FeedBowl.FindClosest(ai.transform.position, ai.m_consumeSearchRange, wanted, out string foodName);
                FeedBowl.DebugSearch(ai.gameObject, true, wanted, bowl, foodName, bowl != null && !ai.HavePath(bowl.GetApproachPoint(ai.transform.position)) ? "no path" : "");
                // A bowl the creature cannot path to is not targeted, so it does not stand trying
                // to walk into an unreachable spot.
                if (bowl != null && ai.HavePath(bowl.GetApproachPoint(ai.transform.position)))
                {
                    state.Bowl = bowl;
                    state.Food = foodName;
                }
            }

            if (state.Bowl == null)
                return false;

            Vector3 center = state.Bowl.transform.position;
            if (ai.MoveTo(dt, state.Bowl.GetApproachPoint(ai.transform.position), ai.m_consumeRange, false))
            {
                ai.LookAt(center);
                if (ai.IsLookingAt(center, 20f))
                {
                    // The food name was fixed at search time; if another creature emptied it
                    // meanwhile, nothing is eaten and no effects play.
                    ItemDrop item = state.Bowl.EatOne(state.Food);
                    if (item != null)
                    {
                        ai.m_onConsumedItem?.Invoke(item);
                        humanoid.m_consumeItemEffects.Create(ai.transform.position, Quaternion.identity, null, 1f, -1);
                        ai.m_animator.SetTrigger("consume");
                    }
                    // Cleared after every eating attempt, so one search yields at most one item
                    // and the next needs another interval and hunger check.
                    state.Bowl = null;
                }
            }
            return true;
        }
    }

    [HarmonyPatch(typeof(MonsterAI), nameof(MonsterAI.UpdateConsumeItem))]
    internal static class MonsterAI_UpdateConsumeItem_FeedBowl_Patch
    {
        private static void Postfix(MonsterAI __instance, Humanoid humanoid, float dt, ref bool __result)
        {
            // The bowl is tried only when vanilla found no food item, so loose food on the ground
            // wins over bowls.
            if (!__result)
                __result = MonsterFeedBowl.Update(__instance, humanoid, dt);
        }
    }
}
