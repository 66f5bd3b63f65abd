/*
 * Keeps a saddle's colour across its life. Using the saddle item on a tamed animal sends the
 * item's variant to the animal's owner, who stores it in the ZDO. Removing the saddle spawns the
 * item again with that variant. SaddleColor polls the ZDO and swaps the saddle renderer's
 * materials through SaddleColors.GetMaterials. The ObjectDB patches build the variant icons, and
 * the ItemDrop patch tints saddles lying in the world.
 */
using HarmonyLib;
using System;
using UnityEngine;

namespace TameableAnimals;

// Carries a colour per saddled Tameable: the owner keeps the colour in the ZDO; everyone
// re-applies the material when it changes.
public class SaddleColor : MonoBehaviour
{
    /// <summary>
    /// A stable hash, so every peer reads the same ZDO key.
    /// </summary>
    private static readonly int s_variantKey = "ta_saddle_variant".GetStableHashCode();

    private ZNetView m_nview;
    private Tameable m_tameable;
    private Renderer m_renderer;
    private Material[] m_originalMaterials;
    /// <summary>
    /// -1 differs from the default of 0 that GetVariant returns, so the first check always applies
    /// materials.
    /// </summary>
    private int m_appliedVariant = -1;
    private string m_itemPrefabName;
    private float m_checkTimer;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_tameable = GetComponent<Tameable>();
        // The saddle item's prefab name is the SaddleColors spec key.
        m_itemPrefabName = m_tameable != null && m_tameable.m_saddleItem != null ? m_tameable.m_saddleItem.name : null;

        if (m_nview != null && m_nview.IsValid())
        {
            // Unregistering first leaves one handler for this RPC on the view.
            m_nview.Unregister("TA_SaddleVariant");
            m_nview.Register<int>("TA_SaddleVariant", RPC_SetVariant);
        }
    }

    internal int GetVariant()
    {
        return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetInt(s_variantKey, 0) : 0;
    }

    internal void SendVariant(int variant)
    {
        if (m_nview != null && m_nview.IsValid())
            m_nview.InvokeRPC("TA_SaddleVariant", variant);
    }

    private void RPC_SetVariant(long sender, int variant)
    {
        // Only the owner writes the value; other peers get it from the ZDO.
        if (m_nview.IsOwner())
            m_nview.GetZDO().Set(s_variantKey, variant);
    }

    // Waits until the saddle renderer exists, then compares the ZDO colour every half second.
    private void Update()
    {
        // m_checkTimer starts at 0, so the first frame with a valid view already checks.
        m_checkTimer -= Time.deltaTime;
        if (m_checkTimer > 0.0f || m_nview == null || !m_nview.IsValid())
            return;
        if (m_renderer == null)
        {
            if (m_tameable == null || m_tameable.m_saddle == null)
                return;
            m_renderer = m_tameable.m_saddle.GetComponent<Renderer>();
            if (m_renderer == null)
                return;
            // Captured once, before any tint, so every later variant is built from the originals,
            // not from a tinted copy.
            m_originalMaterials = m_renderer.sharedMaterials;
        }
        m_checkTimer = 0.5f;

        int variant = GetVariant();
        if (variant == m_appliedVariant)
            return;
        m_appliedVariant = variant;

        m_renderer.sharedMaterials = SaddleColors.GetMaterials(m_itemPrefabName, m_originalMaterials, variant);
    }
}

[HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.Awake))]
internal static class ObjectDB_Awake_Patch
{
    /// <summary>
    /// Both Awake and CopyOtherDB run this; ApplyToItems skips items it has already handled.
    /// </summary>
    private static void Postfix(ObjectDB __instance)
    {
        BearSaddle.RegisterInObjectDB(__instance);
        SaddleColors.ApplyToItems(__instance);
    }
}

[HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.CopyOtherDB))]
internal static class ObjectDB_CopyOtherDB_Patch
{
    private static void Postfix(ObjectDB __instance)
    {
        BearSaddle.RegisterInObjectDB(__instance);
        SaddleColors.ApplyToItems(__instance);
    }
}

[HarmonyPatch(typeof(Tameable), nameof(Tameable.UseItem))]
internal static class Tameable_UseItem_Patch
{
    /// <summary>
    /// As a prefix, this reads the used item's variant before the original method runs, and only
    /// when the item would become this tamed animal's saddle.
    /// </summary>
    private static void Prefix(Tameable __instance, ItemDrop.ItemData item)
    {
        if (__instance.m_saddleItem != null && item != null && __instance.IsTamed() && !__instance.HaveSaddle()
            && item.m_shared.m_name == __instance.m_saddleItem.m_itemData.m_shared.m_name)
        {
            __instance.GetComponent<SaddleColor>()?.SendVariant(item.m_variant);
        }
    }
}

[HarmonyPatch(typeof(Tameable), nameof(Tameable.SpawnSaddle))]
internal static class Tameable_SpawnSaddle_Patch
{
    /// <summary>
    /// Replaces the original method for animals with SaddleColor, which return false here. It
    /// spawns the saddle item at the drop offset with the variant from the ZDO and launches it
    /// upward, adding the flattened fly direction when its magnitude is over 0.1. Other animals run
    /// the original.
    /// </summary>
    private static bool Prefix(Tameable __instance, Vector3 flyDirection)
    {
        SaddleColor saddleColor = __instance.GetComponent<SaddleColor>();
        if (saddleColor == null)
            return true;

        GameObject saddle = UnityEngine.Object.Instantiate(__instance.m_saddleItem.gameObject,
            __instance.transform.TransformPoint(__instance.m_dropSaddleOffset), Quaternion.identity);
        ItemDrop item = saddle.GetComponent<ItemDrop>();
        if (item != null)
            item.m_itemData.m_variant = saddleColor.GetVariant();

        Rigidbody rigidbody = saddle.GetComponent<Rigidbody>();
        if (rigidbody != null)
        {
            Vector3 vel = Vector3.up;
            if (flyDirection.magnitude > 0.1f)
            {
                flyDirection.y = 0f;
                flyDirection.Normalize();
                vel += flyDirection;
            }
            rigidbody.AddForce(vel * __instance.m_dropItemVel, ForceMode.VelocityChange);
        }

        return false;
    }
}

// Saddles lying in the world show the tinted materials of their variant.
[HarmonyPatch(typeof(ItemDrop), nameof(ItemDrop.Start))]
internal static class ItemDrop_Start_Patch
{
    private static void Postfix(ItemDrop __instance)
    {
        if (!SaddleColors.Enabled)
            return;
        int variant = __instance.m_itemData.m_variant;
        string prefabName = Utils.GetPrefabName(__instance.gameObject);
        SaddleColors.Spec spec = SaddleColors.GetSpec(prefabName);
        // Untinted saddles (variant 0 without a BaseColor) keep their prefab materials.
        if (spec != null && (variant > 0 || spec.BaseColor != null))
            SaddleColors.ApplyToRenderers(__instance.gameObject, prefabName, variant);
    }
}
