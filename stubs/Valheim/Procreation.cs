// Stand-in for the game's breeding classes Procreation (love points, pregnancy, birth) and
// Growup (offspring turning into the adult), and CharacterDrop. Own code, written from what the
// plug-in calls. The breeding state lives in the creature's ZDO; times are seconds of Time.time.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Procreation : MonoBehaviour
{
    public float m_updateInterval = 10f;
    public float m_totalCheckRange = 10f;
    public int m_maxCreatures = 4;
    public float m_partnerCheckRange = 3f;
    public float m_pregnancyChance = 0.5f;
    public float m_pregnancyDuration = 10f;
    public int m_requiredLovePoints = 4;
    public GameObject m_offspring;
    public float m_spawnOffset = 2f;
    public EffectList m_birthEffects = new EffectList();
    public EffectList m_loveEffects = new EffectList();

    public ZNetView m_nview;
    public BaseAI m_baseAI;
    public Character m_character;
    public Tameable m_tameable;
    public GameObject m_myPrefab;
    public GameObject m_offspringPrefab;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_baseAI = GetComponent<BaseAI>();
        m_character = GetComponent<Character>();
        m_tameable = GetComponent<Tameable>();
        InvokeRepeating("Procreate", UnityEngine.Random.Range(m_updateInterval, m_updateInterval * 1.5f), m_updateInterval);
    }

    /// <summary>A tamed, fed, calm adult with a ready partner near and room around gains love, then carries and gives birth.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Procreate()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || m_character == null || !m_character.IsTamed() ||
            m_offspring == null || ZNetScene.instance == null)
        {
            return;
        }
        if (m_myPrefab == null)
        {
            m_myPrefab = ZNetScene.instance.GetPrefab(m_nview.GetZDO().GetPrefab());
            m_offspringPrefab = ZNetScene.instance.GetPrefab(Utils.GetPrefabName(m_offspring));
        }
        if (m_myPrefab == null || m_offspringPrefab == null)
        {
            return;
        }
        if (IsPregnant())
        {
            if (IsDue())
            {
                ResetPregnancy();
                GiveBirth();
            }
            return;
        }
        if ((m_tameable != null && m_tameable.IsHungry()) || (m_baseAI != null && m_baseAI.IsAlerted()))
        {
            return;
        }
        Vector3 point = transform.position;
        int population = SpawnSystem.GetNrOfInstances(m_myPrefab, point, m_totalCheckRange) +
            SpawnSystem.GetNrOfInstances(m_offspringPrefab, point, m_totalCheckRange);
        if (population >= m_maxCreatures || SpawnSystem.GetNrOfInstances(m_myPrefab, point, m_partnerCheckRange, false, true) < 2)
        {
            return;
        }
        m_loveEffects.Create(point, transform.rotation);
        if (UnityEngine.Random.value < m_pregnancyChance)
        {
            return;
        }
        int love = GetLovePoints() + 1;
        if (love >= m_requiredLovePoints)
        {
            love = 0;
            MakePregnant();
        }
        m_nview.GetZDO().Set(ZDOVars.s_lovePoints, love);
    }

    private void GiveBirth()
    {
        Vector3 pos = transform.position - transform.forward * m_spawnOffset;
        GameObject baby = Instantiate(m_offspringPrefab, pos, transform.rotation);
        // The stub passes only the tamed flag on to the offspring. The game's birth also sets the
        // offspring's level from the parent's.
        Character babyCharacter = baby.GetComponent<Character>();
        if (babyCharacter != null)
        {
            babyCharacter.SetTamed(m_character.IsTamed());
        }
        m_birthEffects.Create(pos, Quaternion.identity);
    }

    /// <summary>What a partner must be to count: tamed, fed, calm and not already carrying.</summary>
    public bool ReadyForProcreation() =>
        m_character != null && m_character.IsTamed() && !IsPregnant() &&
        (m_tameable == null || !m_tameable.IsHungry()) && (m_baseAI == null || !m_baseAI.IsAlerted());

    public int GetLovePoints() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetInt(ZDOVars.s_lovePoints, 0) : 0;

    public bool IsPregnant() => m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetFloat(ZDOVars.s_pregnant, -1f) >= 0f;

    /// <summary>
    /// Pregnancy is timed in Time.time seconds in this stub. The game stores the pregnancy start as
    /// network-time ticks and compares it with the network clock.
    /// </summary>
    public bool IsDue() => Time.time - m_nview.GetZDO().GetFloat(ZDOVars.s_pregnant, -1f) > m_pregnancyDuration;

    public void MakePregnant() => m_nview.GetZDO().Set(ZDOVars.s_pregnant, Time.time);

    public void ResetPregnancy() => m_nview.GetZDO().Set(ZDOVars.s_pregnant, -1f);
}

/// <summary>Turns an offspring into its adult prefab once m_growTime seconds have passed.</summary>
public class Growup : MonoBehaviour
{
    public float m_growTime = 60f;
    public bool m_inheritTame = true;
    public GameObject m_grownPrefab;

    public ZNetView m_nview;
    public Character m_character;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_character = GetComponent<Character>();
        if (m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetFloat(ZDOVars.s_spawnTime, -1f) < 0f)
        {
            m_nview.GetZDO().Set(ZDOVars.s_spawnTime, Time.time);
        }
        InvokeRepeating("GrowUpdate", UnityEngine.Random.Range(5f, 10f), 5f);
    }

    public void GrowUpdate()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || m_grownPrefab == null ||
            Time.time - m_nview.GetZDO().GetFloat(ZDOVars.s_spawnTime, Time.time) < m_growTime)
        {
            return;
        }
        GameObject grown = Instantiate(m_grownPrefab, transform.position, transform.rotation);
        Character grownCharacter = grown.GetComponent<Character>();
        if (m_inheritTame && grownCharacter != null && m_character != null)
        {
            grownCharacter.SetTamed(m_character.IsTamed());
        }
        ZNetScene.instance?.Destroy(gameObject);
    }
}

/// <summary>What a creature drops when it dies.</summary>
public class CharacterDrop : MonoBehaviour
{
    [Serializable]
    public class Drop
    {
        public GameObject m_prefab;
        public int m_amountMin = 1;
        public int m_amountMax = 1;
        public float m_chance = 1f;
    }

    public List<Drop> m_drops = new List<Drop>();
}
