// Stand-in for the game's creature AI classes BaseAI, AnimalAI and MonsterAI. Own code, written
// from what the plug-in calls. Movement is straight-line on flat ground: the AI picks a heading,
// and each FixedUpdate turns the creature toward it and moves it at its walk or run speed.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class BaseAI : MonoBehaviour
{
    public float m_viewRange = 30f;
    public float m_randomMoveInterval = 5f;
    public float m_randomMoveRange = 4f;
    public bool m_afraidOfFire;
    public bool m_eventCreature;

    public Character m_target;
    public float m_updateTargetTimer;
    public ZNetView m_nview;
    public Character m_character;
    public ZSyncAnimation m_animator;
    public bool m_alerted;
    public float m_timeSinceHurt = 99999f;
    public bool m_sleeping;

    // The heading set by the AI this frame, applied by FixedUpdate.
    public Vector3 m_moveDir;
    public bool m_run;
    public float m_moveLimit = float.MaxValue;
    public bool m_haveLookAt;
    public Vector3 m_lookAtPoint;
    public float m_randomMoveUpdateTimer;
    public Vector3 m_randomMoveTarget;
    public bool m_haveRandomMoveTarget;

    public virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_character = GetComponent<Character>();
        m_animator = GetComponent<ZSyncAnimation>();
        if (m_animator == null)
        {
            m_animator = gameObject.AddComponent<ZSyncAnimation>();
        }
        if (m_nview != null && m_nview.IsValid())
        {
            ZDO zdo = m_nview.GetZDO();
            if (zdo.GetVec3(ZDOVars.s_spawnPoint, Vector3.zero) == Vector3.zero)
            {
                zdo.Set(ZDOVars.s_spawnPoint, transform.position);
            }
            m_alerted = zdo.GetBool(ZDOVars.s_alert, false);
        }
    }

    /// <summary>The owner runs the AI each physics frame, then moves the creature as the AI asked.</summary>
    public virtual void FixedUpdate()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner())
        {
            return;
        }
        float dt = Time.fixedDeltaTime;
        UpdateAI(dt);
        ApplyMovement(dt);
    }

    /// <summary>The shared part of every AI frame: timers; false when this session may not run the AI.</summary>
    public virtual bool UpdateAI(float dt)
    {
        if (m_nview == null || !m_nview.IsValid())
        {
            return false;
        }
        if (!m_nview.IsOwner())
        {
            m_alerted = m_nview.GetZDO().GetBool(ZDOVars.s_alert, false);
            return false;
        }
        m_timeSinceHurt += dt;
        if (m_character != null && m_character.IsDead())
        {
            StopMoving();
            return false;
        }
        return true;
    }

    public void ApplyMovement(float dt)
    {
        float walk = m_character != null ? m_character.m_walkSpeed : 2f;
        float run = m_character != null ? m_character.m_runSpeed : 6f;
        float turn = m_character != null ? m_character.m_turnSpeed : 300f;
        Vector3 face = m_moveDir;
        if (face.sqrMagnitude < 0.0001f && m_haveLookAt)
        {
            face = m_lookAtPoint - transform.position;
        }
        face.y = 0f;
        if (face.sqrMagnitude > 0.0001f)
        {
            float yaw = Yaw(transform.forward);
            float goal = Mathf.Atan2(face.x, face.z) * Mathf.Rad2Deg;
            float delta = Mathf.Repeat(goal - yaw + 180f, 360f) - 180f;
            float step = turn * dt;
            yaw += Mathf.Abs(delta) <= step ? delta : Mathf.Sign(delta) * step;
            transform.rotation = Quaternion.Euler(0f, yaw, 0f);
        }
        if (m_moveDir.sqrMagnitude > 0.0001f)
        {
            float distance = Mathf.Min((m_run ? run : walk) * dt, m_moveLimit);
            transform.position += m_moveDir * distance;
            if (m_moveLimit != float.MaxValue)
            {
                m_moveLimit -= distance;
            }
        }
        m_haveLookAt = false;
    }

    private static float Yaw(Vector3 forward) => Mathf.Atan2(forward.x, forward.z) * Mathf.Rad2Deg;

    public void MoveTowards(Vector3 dir, bool run)
    {
        dir.y = 0f;
        m_moveDir = dir.sqrMagnitude > 0.0001f ? dir.normalized : Vector3.zero;
        m_run = run;
        m_moveLimit = float.MaxValue;
    }

    /// <summary>Walks or runs toward a point; true once within dist of it (on the ground plane).</summary>
    public bool MoveTo(float dt, Vector3 point, float dist, bool run)
    {
        float distance = Utils.DistanceXZ(point, transform.position);
        if (distance <= dist)
        {
            StopMoving();
            return true;
        }
        MoveTowards(point - transform.position, run);
        // A centimetre past the stop distance, so rounding cannot leave it just outside.
        m_moveLimit = distance - dist + 0.01f;
        return false;
    }

    public void StopMoving()
    {
        m_moveDir = Vector3.zero;
        m_moveLimit = float.MaxValue;
    }

    public void LookAt(Vector3 point)
    {
        m_lookAtPoint = point;
        m_haveLookAt = true;
    }

    public bool IsLookingAt(Vector3 point, float minAngle, bool inverted = false)
    {
        Vector3 dir = point - transform.position;
        dir.y = 0f;
        if (dir.sqrMagnitude < 0.0001f)
        {
            return true;
        }
        if (inverted)
        {
            dir = -dir;
        }
        float delta = Mathf.Repeat(Mathf.Atan2(dir.x, dir.z) * Mathf.Rad2Deg - Yaw(transform.forward) + 180f, 360f) - 180f;
        return Mathf.Abs(delta) <= minAngle;
    }

    public bool Flee(float dt, Vector3 from)
    {
        Vector3 away = transform.position - from;
        away.y = 0f;
        if (away.sqrMagnitude < 0.0001f)
        {
            away = -transform.forward;
        }
        MoveTowards(away, true);
        return true;
    }

    /// <summary>Follows a target, stopping within 3 m and running when far behind.</summary>
    public void Follow(GameObject go, float dt)
    {
        float distance = Utils.DistanceXZ(go.transform.position, transform.position);
        if (distance < 3f)
        {
            StopMoving();
            LookAt(go.transform.position);
            return;
        }
        MoveTo(dt, go.transform.position, 3f, distance > 10f);
    }

    /// <summary>Wanders to random points around the patrol point, or the spawn point.</summary>
    public void IdleMovement(float dt)
    {
        Vector3 center = GetPatrolPoint(out Vector3 patrol) ? patrol : GetSpawnPoint();
        m_randomMoveUpdateTimer += dt;
        if (m_randomMoveUpdateTimer > m_randomMoveInterval)
        {
            m_randomMoveUpdateTimer = 0f;
            float angle = UnityEngine.Random.Range(0f, 360f) * Mathf.Deg2Rad;
            float radius = UnityEngine.Random.Range(0f, m_randomMoveRange);
            m_randomMoveTarget = center + new Vector3(Mathf.Sin(angle) * radius, 0f, Mathf.Cos(angle) * radius);
            m_haveRandomMoveTarget = true;
        }
        if (!m_haveRandomMoveTarget || MoveTo(dt, m_randomMoveTarget, 0.5f, false))
        {
            m_haveRandomMoveTarget = false;
            StopMoving();
        }
    }

    public Vector3 GetSpawnPoint() =>
        m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetVec3(ZDOVars.s_spawnPoint, transform.position) : transform.position;

    public void SetPatrolPoint() => SetPatrolPoint(transform.position);

    public void SetPatrolPoint(Vector3 point)
    {
        if (m_nview != null && m_nview.IsValid() && m_nview.IsOwner())
        {
            m_nview.GetZDO().Set(ZDOVars.s_patrol, true);
            m_nview.GetZDO().Set(ZDOVars.s_patrolPoint, point);
        }
    }

    public void ResetPatrolPoint()
    {
        if (m_nview != null && m_nview.IsValid() && m_nview.IsOwner())
        {
            m_nview.GetZDO().Set(ZDOVars.s_patrol, false);
        }
    }

    public bool GetPatrolPoint(out Vector3 point)
    {
        point = Vector3.zero;
        if (m_nview == null || !m_nview.IsValid() || !m_nview.GetZDO().GetBool(ZDOVars.s_patrol, false))
        {
            return false;
        }
        point = m_nview.GetZDO().GetVec3(ZDOVars.s_patrolPoint, transform.position);
        return true;
    }

    /// <summary>There is no fire in this world, so nothing is ever avoided.</summary>
    public bool AvoidFire(float dt, Character moveToTarget, bool superAfraid) => false;

    /// <summary>The ground is flat and open: every point can be walked to.</summary>
    public bool HavePath(Vector3 target) => true;

    public bool CanSenseTarget(Character target) =>
        target != null && !target.IsDead() && Vector3.Distance(target.transform.position, transform.position) <= m_viewRange;

    public void SetTargetInfo(ZDOID targetID)
    {
        if (m_nview != null && m_nview.IsValid() && m_nview.IsOwner())
        {
            m_nview.GetZDO().Set(ZDOVars.s_haveTargetHash, !targetID.IsNone());
        }
    }

    public virtual void SetAlerted(bool alert)
    {
        m_alerted = alert;
        if (m_nview != null && m_nview.IsValid() && m_nview.IsOwner())
        {
            m_nview.GetZDO().Set(ZDOVars.s_alert, alert);
        }
    }

    public bool IsAlerted() => m_alerted;
    public bool IsSleeping() => m_sleeping;

    public bool IsEnemy(Character other) => IsEnemy(m_character, other);

    /// <summary>Different factions are enemies, except tamed creatures with players (or each other).</summary>
    public static bool IsEnemy(Character a, Character b)
    {
        if (a == null || b == null || a == b)
        {
            return false;
        }
        bool aTamed = a.IsTamed();
        bool bTamed = b.IsTamed();
        if ((aTamed && (bTamed || b.IsPlayer())) || (bTamed && a.IsPlayer()))
        {
            return false;
        }
        return a.GetFaction() != b.GetFaction();
    }

    /// <summary>The closest enemy this AI can sense.</summary>
    public Character FindEnemy()
    {
        Character closest = null;
        float closestDistance = float.MaxValue;
        foreach (Character other in Character.GetAllCharacters())
        {
            if (other == null || other.m_aiSkipTarget || other.IsDead() || !IsEnemy(other) || !CanSenseTarget(other))
            {
                continue;
            }
            float distance = Vector3.Distance(other.transform.position, transform.position);
            if (distance < closestDistance)
            {
                closest = other;
                closestDistance = distance;
            }
        }
        return closest;
    }
}

public class AnimalAI : BaseAI
{
    public float m_timeToSafe = 4f;
    public float m_inDangerTimer;

    /// <summary>An alert starts the danger time again.</summary>
    public override void SetAlerted(bool alert)
    {
        if (alert)
        {
            m_inDangerTimer = 0f;
        }
        base.SetAlerted(alert);
    }

    /// <summary>A wild animal: flees the enemies it senses until it feels safe, else wanders.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override bool UpdateAI(float dt)
    {
        if (!base.UpdateAI(dt))
        {
            return false;
        }
        if (m_afraidOfFire && AvoidFire(dt, null, true))
        {
            return true;
        }
        m_updateTargetTimer -= dt;
        if (m_updateTargetTimer <= 0f)
        {
            m_updateTargetTimer = Character.IsCharacterInRange(transform.position, 32f) ? 2f : 10f;
            Character enemy = FindEnemy();
            if (enemy != null)
            {
                m_target = enemy;
            }
        }
        if (m_target != null && m_target.IsDead())
        {
            m_target = null;
        }
        if (m_target != null && CanSenseTarget(m_target))
        {
            SetAlerted(true);
        }
        SetTargetInfo(m_target != null ? m_target.GetZDOID() : ZDOID.None);
        if (IsAlerted())
        {
            m_inDangerTimer += dt;
            if (m_inDangerTimer > m_timeToSafe)
            {
                m_target = null;
                SetAlerted(false);
            }
        }
        if (m_target != null)
        {
            Flee(dt, m_target.transform.position);
            return true;
        }
        IdleMovement(dt);
        return true;
    }
}

public class MonsterAI : BaseAI
{
    public List<ItemDrop> m_consumeItems = new List<ItemDrop>();
    public float m_consumeRange = 2f;
    public float m_consumeSearchRange = 5f;
    public float m_consumeSearchInterval = 10f;

    public Tameable m_tamable;
    public Action<ItemDrop> m_onConsumedItem;
    public ItemDrop m_consumeTarget;
    public float m_consumeSearchTimer;
    public GameObject m_follow;

    public override void Awake()
    {
        base.Awake();
        m_tamable = GetComponent<Tameable>();
    }

    /// <summary>Eats when hungry, else follows its follow target, else wanders; it never fights here.</summary>
    public override bool UpdateAI(float dt)
    {
        if (!base.UpdateAI(dt))
        {
            return false;
        }
        Humanoid humanoid = m_character as Humanoid;
        if (humanoid != null && UpdateConsumeItem(humanoid, dt))
        {
            return true;
        }
        if (m_follow != null)
        {
            Follow(m_follow, dt);
            return true;
        }
        IdleMovement(dt);
        return true;
    }

    /// <summary>Looks for food of m_consumeItems now and then, walks to it and eats one.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool UpdateConsumeItem(Humanoid humanoid, float dt)
    {
        if (m_consumeItems == null || m_consumeItems.Count == 0)
        {
            return false;
        }
        m_consumeSearchTimer += dt;
        if (m_consumeSearchTimer > m_consumeSearchInterval)
        {
            m_consumeSearchTimer = 0f;
            if (m_tamable != null && !m_tamable.IsHungry())
            {
                m_consumeTarget = null;
                return false;
            }
            m_consumeTarget = FindClosestConsumableItem(m_consumeSearchRange);
        }
        if (m_consumeTarget == null)
        {
            return false;
        }
        Vector3 point = m_consumeTarget.transform.position;
        if (MoveTo(dt, point, m_consumeRange, false))
        {
            LookAt(point);
            if (IsLookingAt(point, 20f) && m_consumeTarget.RemoveOne())
            {
                m_onConsumedItem?.Invoke(m_consumeTarget);
                humanoid.m_consumeItemEffects.Create(transform.position, Quaternion.identity);
                m_animator.SetTrigger("consume");
                m_consumeTarget = null;
            }
        }
        return true;
    }

    public ItemDrop FindClosestConsumableItem(float maxRange)
    {
        ItemDrop closest = null;
        float closestDistance = maxRange;
        foreach (ItemDrop item in ItemDrop.s_instances)
        {
            ZNetView view = item != null ? item.GetComponent<ZNetView>() : null;
            float distance = view != null ? Vector3.Distance(item.transform.position, transform.position) : float.MaxValue;
            if (distance <= closestDistance && view.IsValid() &&
                m_consumeItems.Exists(food => food != null && food.m_itemData.m_shared.m_name == item.m_itemData.m_shared.m_name))
            {
                closest = item;
                closestDistance = distance;
            }
        }
        return closest;
    }

    public void SetFollowTarget(GameObject go) => m_follow = go;
    public GameObject GetFollowTarget() => m_follow;

    public void MakeTame()
    {
        m_target = null;
        SetAlerted(false);
    }
}
