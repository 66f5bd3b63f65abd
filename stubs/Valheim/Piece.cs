// Stand-in for the game's build pieces: Piece with its requirements, PieceTable (the hammer's
// list of pieces) and WearNTear (the wear states of a built piece). Own code written from what
// the plug-in calls.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Piece : MonoBehaviour
{
    public enum PieceCategory
    {
        Misc,
        Crafting,
        Building,
        Furniture
    }

    public enum ComfortGroup
    {
        None,
        Fire,
        Bed,
        Banner,
        Chair,
        Table,
        Carpet
    }

    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public bool m_recover = true;

        /// <summary>Amount needed to make quality level 1, or to raise an item to the given level.</summary>
        public int GetAmount(int qualityLevel) => qualityLevel <= 1 ? m_amount : (qualityLevel - 1) * m_amountPerLevel;
    }

    public string m_name = "";
    public string m_description = "";
    public Sprite m_icon;
    public PieceCategory m_category;
    public int m_comfort;
    public ComfortGroup m_comfortGroup;
    public GameObject m_comfortObject;
    public CraftingStation m_craftingStation;
    public Requirement[] m_resources = new Requirement[0];
}

public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
}

public class WearNTear : MonoBehaviour
{
    public GameObject m_new;
    public GameObject m_worn;
    public GameObject m_broken;
    public GameObject m_wet;
    public GameObject m_snow;
    public GameObject m_snowWorn;
    public GameObject m_snowBroken;
    public GameObject[] m_fragmentRoots;
    public bool m_autoCreateFragments = true;
    public List<Renderer> m_nonSolidRenderers = new List<Renderer>();
    public float m_health = 100f;
    public float m_healthPercentage = 1f;

    public void Awake() => UpdateVisual();

    /// <summary>Shows the state object for the current health: new above 75%, worn above 25%, else broken.</summary>
    public void UpdateVisual()
    {
        GameObject shown = m_healthPercentage > 0.75f ? m_new : m_healthPercentage > 0.25f ? m_worn : m_broken;
        foreach (GameObject state in new[] { m_new, m_worn, m_broken })
        {
            if (state != null)
            {
                state.SetActive(state == shown);
            }
        }
    }
}
