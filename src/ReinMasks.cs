using System.Collections.Generic;
using UnityEngine;

namespace TameableAnimals;

// Reins of the saddles other than the lox's: the texture area of the reins, found from the saddle
// mesh of the creature that wears that saddle item.
internal static class ReinMasks
{
    /// <summary>
    /// Keyed by item and texture size; a null result (no wearer, or a mesh that is not readable) is
    /// kept too, so the search is not repeated.
    /// </summary>
    private static readonly Dictionary<string, bool[]> s_masks = new Dictionary<string, bool[]>();

    internal static bool[] Get(string itemPrefabName, int width, int height)
    {
        string key = itemPrefabName + "|" + width + "x" + height;
        if (s_masks.TryGetValue(key, out bool[] cached))
            return cached;
        if (ZNetScene.instance == null)
            return null;

        SkinnedMeshRenderer skin = null;
        foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
        {
            Tameable tameable = prefab ? prefab.GetComponent<Tameable>() : null;
            if (tameable == null || tameable.m_saddle == null || tameable.m_saddleItem == null ||
                tameable.m_saddleItem.name != itemPrefabName)
                continue;
            skin = tameable.m_saddle.GetComponent<SkinnedMeshRenderer>();
            if (skin != null)
                break;
        }

        bool[] mask = skin != null ? SaddleColors.GetReinMask(skin, width, height) : null;
        s_masks[key] = mask;
        return mask;
    }
}
