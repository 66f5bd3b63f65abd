/*
 * Keeps anything but allowed food out of feed bowl inventories. Prefixes on both AddItem overloads
 * ask Rejects, which passes every item unless the inventory is a feed bowl's and the item is not
 * allowed food. It then shows the local player a message and makes AddItem report failure. While
 * Inventory.Load runs, Loading lets saved contents through, and the finalizer clears it even if
 * Load throws.
 */
using HarmonyLib;
using UnityEngine;

namespace TameableAnimals;

/// <summary>Only food is allowed into a feed bowl.</summary>
internal static class FeedBowlFilter
{
    /// <summary>Set while an inventory is being loaded, so stored contents are
    /// never filtered out.</summary>
    internal static bool Loading;

    internal static bool Rejects(Inventory inventory, ItemDrop.ItemData? item)
    {
        if (Loading || !FeedBowlSetup.IsFeedBowlInventory(inventory)) return false;
        if (item == null || FeedBowlSetup.IsAllowedFood(item)) return false;

        Player.m_localPlayer?.Message(MessageHud.MessageType.Center, "$ta_feedbowl_onlyfood");
        return true;
    }
}

[HarmonyPatch(typeof(Inventory), nameof(Inventory.Load), typeof(ZPackage))]
internal static class Inventory_Load_FeedBowl_Patch
{
    private static void Prefix() => FeedBowlFilter.Loading = true;
    private static void Finalizer() => FeedBowlFilter.Loading = false;
}

[HarmonyPatch(typeof(Inventory), nameof(Inventory.AddItem), typeof(ItemDrop.ItemData))]
internal static class Inventory_AddItem_FeedBowl_Patch
{
    private static bool Prefix(Inventory __instance, ItemDrop.ItemData item, ref bool __result)
    {
        // Returning false skips the original AddItem, and __result set to false is what the caller
        // sees.
        if (!FeedBowlFilter.Rejects(__instance, item)) return true;
        __result = false;
        return false;
    }
}

[HarmonyPatch(typeof(Inventory), nameof(Inventory.AddItem), typeof(ItemDrop.ItemData), typeof(Vector2i))]
internal static class Inventory_AddItemAt_FeedBowl_Patch
{
    private static bool Prefix(Inventory __instance, ItemDrop.ItemData item, ref bool __result)
    {
        if (!FeedBowlFilter.Rejects(__instance, item)) return true;
        __result = false;
        return false;
    }
}
