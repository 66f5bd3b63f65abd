// Stand-in for the game's Tameable (taming by feeding, petting, follow/stay commands, saddles)
// and Sadle (the saddle on a mount). Own code, written from what the plug-in calls and patches.
// Times are seconds of Time.time; the taming state lives in the creature's ZDO.
using System.Runtime.CompilerServices;
using UnityEngine;

public class Tameable : MonoBehaviour, Interactable, Hoverable
{
    public float m_fedDuration = 30f;
    public float m_tamingTime = 1800f;
    public bool m_commandable;
    public float m_unsummonTime;
    public EffectList m_tamedEffect = new EffectList();
    public EffectList m_sootheEffect = new EffectList();
    public EffectList m_petEffect = new EffectList();
    public ItemDrop m_saddleItem;
    public Sadle m_saddle;
    public bool m_dropSaddleOnDeath = true;
    public Vector3 m_dropSaddleOffset = new Vector3(0f, 1f, 0f);
    public float m_dropItemVel = 5f;

    public ZNetView m_nview;
    public Character m_character;
    public MonsterAI m_monsterAI;
    public BaseAI m_baseAI;
    public float m_lastPetTime = -999f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_character = GetComponent<Character>();
        m_monsterAI = GetComponent<MonsterAI>();
        m_baseAI = GetComponent<BaseAI>();
        if (m_character != null)
        {
            m_character.m_onDeath += OnDeath;
        }
        if (m_monsterAI != null)
        {
            m_monsterAI.m_onConsumedItem += OnConsumedItem;
        }
        if (m_nview != null && m_nview.IsValid())
        {
            m_nview.Register<ZDOID, bool>("Command", RPC_Command);
            m_nview.Register("AddSaddle", RPC_AddSaddle);
            m_nview.Register<Vector3>("RemoveSaddle", RPC_RemoveSaddle);
            m_nview.Register<bool>("SetSaddle", RPC_SetSaddle);
            SetSaddle(HaveSaddle());
        }
        InvokeRepeating("TamingUpdate", 3f, 3f);
    }

    public void Update()
    {
        UpdateSavedFollowTarget();
    }

    /// <summary>Every 3 s: a fed, calm, untamed creature gets 3 s closer to tame.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TamingUpdate()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || IsTamed() || IsHungry() ||
            (m_baseAI != null && m_baseAI.IsAlerted()))
        {
            return;
        }
        DecreaseRemainingTime(3f);
        if (GetRemainingTime() <= 0f)
        {
            Tame();
        }
        else
        {
            m_sootheEffect.Create(transform.position, transform.rotation);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Tame()
    {
        Game.instance.IncrementPlayerStat(PlayerStatType.CreaturesTamed);
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || m_character == null || IsTamed())
        {
            return;
        }
        m_character.SetTamed(true);
        m_monsterAI?.MakeTame();
        m_tamedEffect.Create(transform.position, transform.rotation);
        Player closest = Player.GetClosestPlayer(transform.position, 30f);
        if (closest != null)
        {
            closest.Message(MessageHud.MessageType.Center, m_character.m_name + " $hud_tamedone");
        }
    }

    public bool IsTamed() => m_character != null && m_character.IsTamed();

    public bool IsHungry()
    {
        if (m_nview == null || !m_nview.IsValid())
        {
            return false;
        }
        // The last feeding is Time.time seconds here. The game stores it as network-time ticks, so
        // a stub creature's hunger does not survive a restart of the clock the way the game's
        // does.
        float lastFed = m_nview.GetZDO().GetFloat(ZDOVars.s_tameLastFeeding, -1f);
        return lastFed < 0f || Time.time - lastFed > m_fedDuration;
    }

    public void ResetFeedingTimer()
    {
        if (m_nview != null && m_nview.IsValid())
        {
            m_nview.GetZDO().Set(ZDOVars.s_tameLastFeeding, Time.time);
        }
    }

    public void OnConsumedItem(ItemDrop item)
    {
        if (IsHungry())
        {
            m_sootheEffect.Create(transform.position, transform.rotation);
        }
        ResetFeedingTimer();
    }

    public float GetRemainingTime() =>
        m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_tameTimeLeft, m_tamingTime) : m_tamingTime;

    public void DecreaseRemainingTime(float time)
    {
        if (m_nview != null && m_nview.IsValid())
        {
            m_nview.GetZDO().Set(ZDOVars.s_tameTimeLeft, Mathf.Max(0f, GetRemainingTime() - time));
        }
    }

    public int GetTameness() => m_tamingTime <= 0f ? 100 : (int)((1f - Mathf.Clamp01(GetRemainingTime() / m_tamingTime)) * 100f);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetStatusString()
    {
        if (m_baseAI != null && m_baseAI.IsAlerted())
        {
            return "$hud_tamefrightened";
        }
        if (IsHungry())
        {
            return "$hud_tamehungry";
        }
        return IsTamed() ? "$hud_tamehappy" : "$hud_tameinprogress";
    }

    public string GetHoverName() => m_character != null ? m_character.GetHoverName() : Localization.instance.Localize(name);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText()
    {
        if (m_nview == null || !m_nview.IsValid())
        {
            return "";
        }
        string text = GetHoverName();
        if (IsTamed())
        {
            text += " ( $hud_tame, " + GetStatusString() + " )\n[<color=yellow><b>$KEY_Use</b></color>] $hud_pet";
            if (HaveSaddle())
            {
                text += "\n[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] $hud_saddle_remove";
            }
        }
        else
        {
            text += " ( $hud_tameness " + GetTameness() + "%, " + GetStatusString() + " )";
        }
        return Localization.instance.Localize(text);
    }

    /// <summary>A press pets a tamed creature (a commandable one is commanded); alt takes its saddle off.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (m_nview == null || !m_nview.IsValid() || hold)
        {
            return false;
        }
        if (alt)
        {
            if (!HaveSaddle())
            {
                return false;
            }
            m_nview.InvokeRPC("RemoveSaddle", user.transform.position);
            return true;
        }
        if (!IsTamed() || Time.time - m_lastPetTime < 1f)
        {
            return false;
        }
        m_lastPetTime = Time.time;
        m_petEffect.Create(transform.position, transform.rotation);
        if (m_commandable)
        {
            Command(user, true);
        }
        else
        {
            (user as Player)?.Message(MessageHud.MessageType.Center, GetHoverName() + " $hud_tamelove");
        }
        return true;
    }

    /// <summary>Using the creature's saddle item on it, tamed and unsaddled, puts the saddle on.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (m_nview == null || !m_nview.IsValid() || m_saddleItem == null || item == null || !IsTamed() ||
            item.m_shared.m_name != m_saddleItem.m_itemData.m_shared.m_name)
        {
            return false;
        }
        Player player = user as Player;
        if (HaveSaddle())
        {
            player?.Message(MessageHud.MessageType.Center, GetHoverName() + " $hud_saddle_already");
            return true;
        }
        m_nview.InvokeRPC("AddSaddle");
        user.GetInventory()?.RemoveOneItem(item);
        player?.Message(MessageHud.MessageType.Center, GetHoverName() + " $hud_saddle_ready");
        return true;
    }

    public bool HaveSaddle() => m_saddle != null && m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetBool(ZDOVars.s_haveSaddleHash, false);

    public bool HaveRider() => m_saddle != null && m_saddle.HaveValidUser();

    public void RPC_AddSaddle(long sender)
    {
        if (m_nview.IsOwner() && !HaveSaddle())
        {
            m_nview.GetZDO().Set(ZDOVars.s_haveSaddleHash, true);
            m_nview.InvokeRPC(ZNetView.Everybody, "SetSaddle", true);
        }
    }

    public void RPC_RemoveSaddle(long sender, Vector3 userPoint)
    {
        if (m_nview.IsOwner() && HaveSaddle())
        {
            m_nview.GetZDO().Set(ZDOVars.s_haveSaddleHash, false);
            m_nview.InvokeRPC(ZNetView.Everybody, "SetSaddle", false);
            SpawnSaddle(userPoint - transform.position);
        }
    }

    public void RPC_SetSaddle(long sender, bool enabled) => SetSaddle(enabled);

    public void SetSaddle(bool enabled)
    {
        if (m_saddle != null)
        {
            m_saddle.gameObject.SetActive(enabled);
        }
    }

    /// <summary>Drops the saddle item beside the creature, thrown up and toward flyDirection.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SpawnSaddle(Vector3 flyDirection)
    {
        if (m_saddleItem == null)
        {
            return;
        }
        GameObject saddle = Instantiate(m_saddleItem.gameObject, transform.TransformPoint(m_dropSaddleOffset), Quaternion.identity);
        Rigidbody body = saddle.GetComponent<Rigidbody>();
        if (body != null)
        {
            Vector3 vel = Vector3.up;
            if (flyDirection.magnitude > 0.1f)
            {
                flyDirection.y = 0f;
                flyDirection.Normalize();
                vel += flyDirection;
            }
            body.AddForce(vel * m_dropItemVel, ForceMode.VelocityChange);
        }
    }

    public void OnDeath()
    {
        if (HaveSaddle() && m_dropSaddleOnDeath)
        {
            m_nview.GetZDO().Set(ZDOVars.s_haveSaddleHash, false);
            SpawnSaddle(Vector3.zero);
        }
    }

    /// <summary>Sends the follow/stay command of the user to the creature's owner.</summary>
    public void Command(Humanoid user, bool message = true)
    {
        if (m_nview != null && m_nview.IsValid())
        {
            m_nview.InvokeRPC("Command", user.GetZDOID(), message);
        }
    }

    public Player GetPlayer(ZDOID characterID)
    {
        foreach (Player player in Player.GetAllPlayers())
        {
            if (player != null && player.GetZDOID() == characterID)
            {
                return player;
            }
        }
        return null;
    }

    /// <summary>Toggles between following the commanding player and staying where it is.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Command(long sender, ZDOID characterID, bool message)
    {
        Player player = GetPlayer(characterID);
        if (player == null || m_monsterAI == null)
        {
            return;
        }
        if (m_monsterAI.GetFollowTarget() != null)
        {
            m_monsterAI.SetFollowTarget(null);
            m_monsterAI.SetPatrolPoint();
            if (m_nview.IsOwner())
            {
                m_nview.GetZDO().Set(ZDOVars.s_follow, "");
            }
            if (message)
            {
                player.Message(MessageHud.MessageType.Center, GetHoverName() + " $hud_tamestay");
            }
        }
        else
        {
            m_monsterAI.ResetPatrolPoint();
            m_monsterAI.SetFollowTarget(player.gameObject);
            if (m_nview.IsOwner())
            {
                m_nview.GetZDO().Set(ZDOVars.s_follow, player.GetPlayerName());
            }
            if (message)
            {
                player.Message(MessageHud.MessageType.Center, GetHoverName() + " $hud_tamefollow");
            }
        }
        m_unsummonTime = 0f;
    }

    /// <summary>Follows again the player whose name the ZDO keeps, once that player is here.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateSavedFollowTarget()
    {
        if (m_monsterAI == null || m_monsterAI.GetFollowTarget() != null || m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner())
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
            if (player.GetPlayerName() == followName)
            {
                Command(player, false);
                return;
            }
        }
    }
}

/// <summary>The saddle on a mount: where the rider sits and what its hover shows.</summary>
public class Sadle : MonoBehaviour, Hoverable
{
    public string m_hoverText = "";
    public float m_maxUseRange = 10f;
    public Transform m_attachPoint;
    public Sprite m_mountIcon;
    public float m_maxStamina = 100f;
    public Tameable m_tambable;
    public Player m_rider;

    /// <summary>
    /// A rider counts as valid whenever m_rider is set. The game's Sadle keeps its rider in the
    /// saddle's ZDO and lets a player mount by interacting with it. This stub does neither.
    /// </summary>
    public bool HaveValidUser() => m_rider != null;
    public string GetHoverName() => Localization.instance.Localize(m_hoverText);
    public string GetHoverText() => Localization.instance.Localize(m_hoverText);
}
