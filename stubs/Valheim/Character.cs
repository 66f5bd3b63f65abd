// Stand-in for the game's creature classes Character, Humanoid, Player and ZSyncAnimation.
// Own code, written from what the plug-in calls: no combat, a health value, a tamed flag in the
// ZDO, the live characters list, player messages printed on the console and portal teleports.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Character : MonoBehaviour
{
    public enum Faction
    {
        Players,
        AnimalsVeg,
        ForestMonsters,
        Undead,
        Demon,
        MountainMonsters,
        SeaMonsters,
        PlainsMonsters,
        Boss,
        MistlandsMonsters
    }

    private static readonly List<Character> s_characters = new List<Character>();

    public string m_name = "";
    public Faction m_faction = Faction.AnimalsVeg;
    public bool m_boss;
    public bool m_aiSkipTarget;
    public float m_health = 10f;
    public float m_walkSpeed = 2f;
    public float m_runSpeed = 6f;
    public float m_turnSpeed = 300f;
    public Action m_onDeath;

    public ZNetView m_nview;
    public BaseAI m_baseAI;
    public CapsuleCollider m_collider;
    public bool m_dead;

    public virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_baseAI = GetComponent<BaseAI>();
        m_collider = GetComponent<CapsuleCollider>();
        s_characters.Add(this);
    }

    public virtual void OnDestroy()
    {
        s_characters.Remove(this);
    }

    public static List<Character> GetAllCharacters() => s_characters;

    public static bool IsCharacterInRange(Vector3 point, float range)
    {
        foreach (Character character in s_characters)
        {
            if (character != null && Vector3.Distance(character.transform.position, point) < range)
            {
                return true;
            }
        }
        return false;
    }

    public virtual bool IsPlayer() => false;
    public Faction GetFaction() => m_faction;
    public BaseAI GetBaseAI() => m_baseAI;

    public ZDOID GetZDOID() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().m_uid : ZDOID.None;

    public float GetRadius() => m_collider != null ? m_collider.radius : 0.5f;

    public virtual string GetHoverName() => Localization.instance.Localize(m_name);

    public float GetHealth() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_health, m_health) : m_health;

    /// <summary>Sets the health; at zero the character dies and leaves the world.</summary>
    public void SetHealth(float health)
    {
        if (m_nview == null || !m_nview.IsValid() || m_dead)
        {
            return;
        }
        m_nview.GetZDO().Set(ZDOVars.s_health, health);
        if (health <= 0f)
        {
            m_dead = true;
            m_onDeath?.Invoke();
            ZNetScene.instance?.Destroy(gameObject);
        }
    }

    public bool IsDead() => m_dead || GetHealth() <= 0f;

    public bool IsTamed() => m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetBool(ZDOVars.s_tamed, false);

    public void SetTamed(bool tamed)
    {
        if (m_nview != null && m_nview.IsValid() && m_nview.IsOwner())
        {
            m_nview.GetZDO().Set(ZDOVars.s_tamed, tamed);
        }
    }

    /// <summary>Told by an AI that it targets this character; nothing to do without combat.</summary>
    public virtual void OnTargeted(bool sensed, bool alerted)
    {
    }
}

public class Humanoid : Character
{
    public EffectList m_consumeItemEffects = new EffectList();
    public Inventory m_inventory;

    public override void Awake()
    {
        base.Awake();
        m_inventory = new Inventory("Inventory", null, 8, 4);
    }

    public Inventory GetInventory() => m_inventory;
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    private static readonly List<Player> s_players = new List<Player>();
    private static long s_nextPlayerID = 1000L;

    /// <summary>Seconds a distant teleport takes before the player lands.</summary>
    public const float DistantTeleportTime = 2f;

    public string m_playerName = "Player";
    public long m_playerID;
    public bool m_teleporting;
    public bool m_distantTeleport;
    public float m_teleportTimer;
    public Vector3 m_teleportTargetPos;
    public Quaternion m_teleportTargetRot = Quaternion.identity;
    public HashSet<string> m_knownRecipes = new HashSet<string>();

    public override void Awake()
    {
        base.Awake();
        m_faction = Faction.Players;
        if (m_playerID == 0L)
        {
            m_playerID = s_nextPlayerID++;
        }
        s_players.Add(this);
        // Here the first player to wake becomes the local player; in the game Awake leaves
        // m_localPlayer alone, and SetLocalPlayer sets it for the spawned player.
        if (m_localPlayer == null)
        {
            m_localPlayer = this;
        }
    }

    public override void OnDestroy()
    {
        base.OnDestroy();
        s_players.Remove(this);
        if (m_localPlayer == this)
        {
            m_localPlayer = null;
        }
    }

    public void SetLocalPlayer() => m_localPlayer = this;

    public override bool IsPlayer() => true;
    public string GetPlayerName() => m_playerName;
    public long GetPlayerID() => m_playerID;

    public static List<Player> GetAllPlayers() => s_players;

    public static Player GetClosestPlayer(Vector3 point, float maxRange)
    {
        Player closest = null;
        float closestDistance = maxRange;
        foreach (Player player in s_players)
        {
            float distance = Vector3.Distance(player.transform.position, point);
            if (distance < closestDistance)
            {
                closest = player;
                closestDistance = distance;
            }
        }
        return closest;
    }

    /// <summary>Shows a message to the player: printed, localized, on the console.</summary>
    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        // The amount and icon are ignored here; the game passes the type, text, amount and icon on
        // to the message HUD.
        string text = Localization.instance.Localize(msg);
        MessageHud.s_lastMessage = text;
        Console.WriteLine("[" + type + "] " + text);
    }

    /// <summary>Starts a teleport; a distant one lands after DistantTeleportTime seconds.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        if (IsTeleporting())
        {
            return false;
        }
        m_teleporting = true;
        m_distantTeleport = distantTeleport;
        m_teleportTimer = 0f;
        m_teleportTargetPos = pos;
        m_teleportTargetRot = rot;
        return true;
    }

    public bool IsTeleporting() => m_teleporting;

    /// <summary>The inventory holds every resource of the recipe for the quality level.</summary>
    public bool HaveRequirements(Recipe recipe, bool discover, int qualityLevel)
    {
        // The discover flag is ignored here, and no crafting station is checked. In the game,
        // discover checks the materials the player knows rather than the ones carried, and the
        // recipe's station is required.
        foreach (Piece.Requirement requirement in recipe.m_resources)
        {
            if (requirement.m_resItem != null && m_inventory.CountItems(requirement.m_resItem.m_itemData.m_shared.m_name) < requirement.GetAmount(qualityLevel))
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>The enabled recipes of known items.</summary>
    public void GetAvailableRecipes(ref List<Recipe> available)
    {
        available.Clear();
        foreach (Recipe recipe in ObjectDB.instance.m_recipes)
        {
            if (recipe.m_enabled && recipe.m_item != null && m_knownRecipes.Contains(recipe.m_item.m_itemData.m_shared.m_name))
            {
                available.Add(recipe);
            }
        }
    }

    /// <summary>Learns the recipes whose resources the player carries.</summary>
    public void UpdateKnownRecipesList()
    {
        foreach (Recipe recipe in ObjectDB.instance.m_recipes)
        {
            if (recipe.m_enabled && recipe.m_item != null && HaveRequirements(recipe, true, 1))
            {
                m_knownRecipes.Add(recipe.m_item.m_itemData.m_shared.m_name);
            }
        }
    }

    public void FixedUpdate()
    {
        if (m_nview == null || m_nview.IsOwner())
        {
            UpdateTeleport(Time.fixedDeltaTime);
        }
    }

    /// <summary>Moves the player once the teleport time has passed and ends the teleport.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateTeleport(float dt)
    {
        if (!m_teleporting)
        {
            return;
        }
        m_teleportTimer += dt;
        // The landing waits only on this timer here; the game also waits until the target area has
        // loaded.
        if (m_distantTeleport && m_teleportTimer < DistantTeleportTime)
        {
            return;
        }
        transform.position = m_teleportTargetPos;
        transform.rotation = m_teleportTargetRot;
        m_teleporting = false;
    }
}

/// <summary>Sends animation triggers; here it only remembers the last ones.</summary>
public class ZSyncAnimation : MonoBehaviour
{
    public string m_lastTrigger = "";

    public void SetTrigger(string name) => m_lastTrigger = name;
}
