// Stand-in of the game Valheim: BaseAI, the shared creature brain (senses, enemies, moving, fleeing,
// following, patrol point, alert state, regeneration). MonoUpdaters calls UpdateAI on every instance.
using System;
using System.Collections.Generic;
using UnityEngine;

public class BaseAI : MonoBehaviour, IUpdateAI
{
    private static readonly List<IUpdateAI> s_instances = new List<IUpdateAI>();
    private static readonly int s_alert = "alert".GetStableHashCode();
    private static readonly int s_huntPlayer = "huntplayer".GetStableHashCode();
    private static readonly int s_aggravated = "aggravated".GetStableHashCode();
    private static readonly int s_haveTarget = "haveTarget".GetStableHashCode();
    private static readonly int s_spawnPoint = "spawnpoint".GetStableHashCode();
    private static readonly int s_lastWorldTime = "lastWorldTime".GetStableHashCode();

    public float m_viewRange = 50f;
    public float m_viewAngle = 90f;
    public float m_hearRange = 9999f;
    public EffectList m_alertedEffects = new EffectList();
    public EffectList m_idleSound = new EffectList();
    public float m_idleSoundInterval = 5f;
    public float m_idleSoundChance = 0.5f;
    public Pathfinding.AgentType m_pathAgentType = Pathfinding.AgentType.Humanoid;
    public float m_jumpInterval;
    public float m_randomMoveInterval = 5f;
    public float m_randomMoveRange = 4f;
    public bool m_avoidFire;
    public bool m_afraidOfFire;
    public bool m_aggravatable;
    public float m_fleeRange = 25f;
    public float m_fleeAngle = 45f;
    public float m_fleeInterval = 2f;

    protected ZNetView m_nview;
    protected Character m_character;
    protected Tameable m_tamable;
    protected ZSyncAnimation m_animator;
    protected Rigidbody m_body;
    protected float m_timeSinceHurt = 99999f;
    private bool m_alerted;
    private bool m_huntPlayer;
    private bool m_aggravated;
    private float m_nearFireTime;
    private float m_regenTimer;
    private bool m_patrol;
    private Vector3 m_patrolPoint = Vector3.zero;
    private Vector3 m_spawnPoint = Vector3.zero;
    private Vector3 m_randomMoveTarget = Vector3.zero;
    private float m_randomMoveUpdateTimer;
    private Vector3 m_fleeTarget = Vector3.zero;
    private float m_fleeTargetUpdateTime = -1000f;
    private float m_jumpTimer;
    private float m_idleSoundTimer;

    public static List<IUpdateAI> Instances => s_instances;

    protected virtual void Awake()
    {
        MonoUpdaters.Ensure();
        m_nview = GetComponent<ZNetView>();
        m_character = GetComponent<Character>();
        m_tamable = GetComponent<Tameable>();
        m_animator = GetComponent<ZSyncAnimation>();
        m_body = GetComponent<Rigidbody>();
        m_randomMoveUpdateTimer = UnityEngine.Random.Range(0f, m_randomMoveInterval);
        if (!m_nview || m_nview.GetZDO() == null) return;
        ZDO zdo = m_nview.GetZDO();
        m_alerted = zdo.GetBool(s_alert, false);
        m_huntPlayer = zdo.GetBool(s_huntPlayer, m_huntPlayer);
        m_aggravated = zdo.GetBool(s_aggravated, false);
        m_patrol = zdo.GetBool(ZDOVars.s_patrol, false);
        m_patrolPoint = zdo.GetVec3(ZDOVars.s_patrolPoint, Vector3.zero);
        if (m_nview.IsOwner())
        {
            if (zdo.GetVec3(s_spawnPoint, Vector3.zero) == Vector3.zero) zdo.Set(s_spawnPoint, transform.position);
            if (zdo.GetLong(ZDOVars.s_spawnTime, 0L) == 0L && ZNet.instance) zdo.Set(ZDOVars.s_spawnTime, ZNet.instance.GetTime().Ticks);
        }
        m_spawnPoint = zdo.GetVec3(s_spawnPoint, transform.position);
    }

    protected virtual void OnEnable() { s_instances.Add(this); }

    protected virtual void OnDisable() { s_instances.Remove(this); }

    protected virtual void OnDestroy() { s_instances.Remove(this); }

    public virtual bool UpdateAI(float dt)
    {
        if (!m_nview.IsValid()) return false;
        if (!m_nview.IsOwner())
        {
            m_alerted = m_nview.GetZDO().GetBool(s_alert, false);
            return false;
        }
        if (m_jumpInterval > 0f) m_jumpTimer += dt;
        if (m_randomMoveUpdateTimer > 0f) m_randomMoveUpdateTimer -= dt;
        UpdateRegeneration(dt);
        m_timeSinceHurt += dt;
        if (m_idleSoundInterval > 0f)
        {
            m_idleSoundTimer += dt;
            if (m_idleSoundTimer > m_idleSoundInterval)
            {
                m_idleSoundTimer = 0f;
                if (UnityEngine.Random.value <= m_idleSoundChance && !IsAlerted()) m_idleSound.Create(transform.position, Quaternion.identity);
            }
        }
        return true;
    }

    // ---------------------------------------------------------------- state

    public bool IsAlerted() => m_alerted;

    protected virtual void SetAlerted(bool alert)
    {
        if (m_alerted == alert) return;
        m_alerted = alert;
        if (m_animator) m_animator.SetBool("alert", m_alerted);
        if (m_nview && m_nview.IsOwner()) m_nview.GetZDO().Set(s_alert, m_alerted);
        if (m_alerted) m_alertedEffects.Create(m_character.GetHeadPoint(), Quaternion.identity);
    }

    public bool HuntPlayer() => m_huntPlayer;

    public void SetHuntPlayer(bool hunt)
    {
        m_huntPlayer = hunt;
        if (m_nview && m_nview.IsValid()) m_nview.GetZDO().Set(s_huntPlayer, hunt);
    }

    public bool IsAggravated() => m_aggravated;

    public void SetAggravated(bool aggravated)
    {
        if (!m_aggravatable) return;
        m_aggravated = aggravated;
        if (m_nview && m_nview.IsValid()) m_nview.GetZDO().Set(s_aggravated, aggravated);
    }

    public virtual bool IsSleeping() => false;
    public virtual bool HaveTarget() => false;
    public virtual Character GetTargetCreature() => null;

    protected void SetTargetInfo(ZDOID targetID)
    {
        if (m_nview && m_nview.IsValid()) m_nview.GetZDO().Set(s_haveTarget, !targetID.IsNone());
    }

    public TimeSpan GetTimeSinceSpawned()
    {
        if (!m_nview || !m_nview.IsValid() || !ZNet.instance) return TimeSpan.Zero;
        long ticks = m_nview.GetZDO().GetLong(ZDOVars.s_spawnTime, 0L);
        if (ticks == 0L)
        {
            ticks = ZNet.instance.GetTime().Ticks;
            m_nview.GetZDO().Set(ZDOVars.s_spawnTime, ticks);
        }
        return ZNet.instance.GetTime() - new DateTime(ticks);
    }

    public virtual void OnDamaged(float damage, Character attacker)
    {
        m_timeSinceHurt = 0f;
        if (attacker && attacker.IsPlayer() && m_aggravatable) SetAggravated(true);
    }

    private void UpdateRegeneration(float dt)
    {
        m_regenTimer += dt;
        if (m_regenTimer < 2f) return;
        m_regenTimer = 0f;
        if (m_tamable && m_character.IsTamed() && m_tamable.IsHungry()) return;
        float worldDelta = GetWorldTimeDelta();
        float amount = m_character.GetMaxHealth() / Mathf.Max(1f, m_character.m_regenAllHPTime) * worldDelta;
        if (amount > 0f && m_character.GetHealth() < m_character.GetMaxHealth()) m_character.Heal(amount, false);
    }

    private float GetWorldTimeDelta()
    {
        if (!ZNet.instance) return 0f;
        DateTime now = ZNet.instance.GetTime();
        long last = m_nview.GetZDO().GetLong(s_lastWorldTime, 0L);
        m_nview.GetZDO().Set(s_lastWorldTime, now.Ticks);
        if (last == 0L) return 0f;
        return Mathf.Max(0f, (float)(now - new DateTime(last)).TotalSeconds);
    }

    // ---------------------------------------------------------------- senses and enemies

    public static bool IsEnemy(Character a, Character b)
    {
        if (!a || !b || a == b) return false;
        string group = a.GetGroup();
        if (group.Length > 0 && group == b.GetGroup()) return false;
        bool aTamed = a.IsTamed(), bTamed = b.IsTamed();
        if (aTamed && bTamed) return false;
        if (aTamed && b.IsPlayer() || bTamed && a.IsPlayer()) return false;
        Character.Faction fa = aTamed ? Character.Faction.Players : a.GetFaction();
        Character.Faction fb = bTamed ? Character.Faction.Players : b.GetFaction();
        bool aggravated = a.GetBaseAI() && a.GetBaseAI().IsAggravated() || b.GetBaseAI() && b.GetBaseAI().IsAggravated();
        if (fa == fb) return false;
        return Hostile(fa, fb, aggravated) || Hostile(fb, fa, aggravated);
    }

    private static bool Hostile(Character.Faction a, Character.Faction b, bool aggravated)
    {
        switch (a)
        {
            case Character.Faction.Players: return b != Character.Faction.Dverger || aggravated;
            case Character.Faction.AnimalsVeg: return b == Character.Faction.Players;
            case Character.Faction.ForestMonsters: return b != Character.Faction.AnimalsVeg && b != Character.Faction.Boss;
            case Character.Faction.Undead: return b != Character.Faction.Demon && b != Character.Faction.Boss;
            case Character.Faction.Demon: return b != Character.Faction.Undead && b != Character.Faction.Boss;
            case Character.Faction.Boss: return b == Character.Faction.Players || b == Character.Faction.PlayerSpawned;
            case Character.Faction.Dverger: return aggravated && b == Character.Faction.Players;
            case Character.Faction.TrainingDummy: return false;
            default: return b != Character.Faction.Boss && b != Character.Faction.AnimalsVeg;
        }
    }

    public Character FindEnemy()
    {
        Character best = null;
        float bestDistance = 99999f;
        foreach (Character c in Character.GetAllCharacters())
        {
            if (!c || c.IsDead() || c.m_aiSkipTarget || !IsEnemy(m_character, c) || !CanSenseTarget(c)) continue;
            float d = Vector3.Distance(c.transform.position, transform.position);
            if (d < bestDistance) { best = c; bestDistance = d; }
        }
        return best;
    }

    public bool CanSenseTarget(Character target) => CanHearTarget(target) || CanSeeTarget(target);

    public bool CanHearTarget(Character target)
    {
        if (!target) return false;
        if (target is Player player && player.InGhostMode()) return false;
        float d = Vector3.Distance(target.transform.position, transform.position);
        return d <= Mathf.Min(m_hearRange, target.GetNoiseRange());
    }

    /// <summary>
    /// Only range and the view cone count here, while Valheim's BaseAI also checks that nothing
    /// blocks the line of sight.
    /// </summary>
    public bool CanSeeTarget(Character target)
    {
        if (!target) return false;
        if (target is Player player && player.InGhostMode()) return false;
        Vector3 to = target.GetCenterPoint() - m_character.GetEyePoint();
        if (to.magnitude > m_viewRange) return false;
        Vector3 flat = to;
        flat.y = 0f;
        return flat.sqrMagnitude < 0.01f || Vector3.Angle(flat, transform.forward) <= m_viewAngle * 0.5f;
    }

    public bool CanUseAttack(ItemDrop.ItemData item)
    {
        if (item == null) return false;
        bool flying = m_character.IsFlying();
        bool swimming = m_character.IsSwimming();
        if (flying && !item.m_shared.m_aiWhenFlying) return false;
        if (swimming && !item.m_shared.m_aiWhenSwiming) return false;
        if (!flying && !swimming && !item.m_shared.m_aiWhenWalking) return false;
        return true;
    }

    public bool IsLookingAt(Vector3 point, float minAngle, bool inverted = false)
    {
        Vector3 dir = point - transform.position;
        dir.y = 0f;
        if (dir.sqrMagnitude < 0.0001f) return true;
        if (inverted) dir = -dir;
        return Vector3.Angle(dir, transform.forward) < minAngle;
    }

    public void LookAt(Vector3 point)
    {
        Vector3 dir = point - m_character.GetEyePoint();
        if (dir.sqrMagnitude > 0.0001f) m_character.SetLookDir(dir);
    }

    // ---------------------------------------------------------------- movement

    public bool HavePath(Vector3 target)
    {
        // Here reachability comes only from the ground height against the water level for agents
        // that cannot swim, while Valheim's BaseAI asks its navmesh pathfinding.
        if (m_character.IsFlying()) return true;
        Pathfinding.AgentSettings agent = Pathfinding.instance ? Pathfinding.instance.GetSettings(m_pathAgentType) : null;
        if (agent == null || agent.m_canSwim) return true;
        return !ZoneSystem.instance || ZoneSystem.instance.GetGroundHeight(target) > ZoneSystem.instance.m_waterLevel - agent.m_swimDepth;
    }

    /// <summary>
    /// Steers straight at the point without following a path, while Valheim's BaseAI walks a
    /// computed navmesh path.
    /// </summary>
    public bool MoveTo(float dt, Vector3 point, float dist, bool run)
    {
        float distance = m_character.IsFlying() ? Vector3.Distance(point, transform.position) : Utils.DistanceXZ(point, transform.position);
        if (distance <= Mathf.Max(dist, 0.2f))
        {
            StopMoving();
            return true;
        }
        if (!HavePath(point))
        {
            StopMoving();
            return false;
        }
        MoveTowards(point - transform.position, run);
        return false;
    }

    public void MoveTowards(Vector3 dir, bool run)
    {
        if (!m_character.IsFlying()) dir.y = 0f;
        if (dir.sqrMagnitude < 0.0001f) { StopMoving(); return; }
        dir.Normalize();
        m_character.SetRun(run);
        m_character.SetMoveDir(dir);
        m_character.SetLookDir(dir);
    }

    public void StopMoving()
    {
        m_character.SetMoveDir(Vector3.zero);
        m_character.SetRun(false);
    }

    public bool Flee(float dt, Vector3 from)
    {
        if (Time.time - m_fleeTargetUpdateTime > m_fleeInterval)
        {
            m_fleeTargetUpdateTime = Time.time;
            Vector3 away = transform.position - from;
            away.y = 0f;
            if (away.sqrMagnitude < 0.0001f) away = transform.forward;
            away = Quaternion.Euler(0f, UnityEngine.Random.Range(-m_fleeAngle, m_fleeAngle), 0f) * away.normalized;
            m_fleeTarget = transform.position + away * m_fleeRange;
        }
        return MoveTo(dt, m_fleeTarget, 1f, IsAlerted());
    }

    public void Follow(GameObject go, float dt)
    {
        float distance = Vector3.Distance(go.transform.position, transform.position);
        bool run = distance > 10f;
        if (distance < 3f) StopMoving();
        else MoveTo(dt, go.transform.position, 0f, run);
    }

    public void IdleMovement(float dt)
    {
        Vector3 center = m_character.IsTamed() || HuntPlayer() ? transform.position : m_spawnPoint;
        if (GetPatrolPoint(out Vector3 patrol)) center = patrol;
        RandomMovement(dt, center);
    }

    private void RandomMovement(float dt, Vector3 center)
    {
        if (m_randomMoveUpdateTimer <= 0f)
        {
            if (Utils.DistanceXZ(center, transform.position) > m_randomMoveRange * 2f)
            {
                Vector3 back = center - transform.position;
                back.y = 0f;
                m_randomMoveTarget = transform.position + back.normalized * Mathf.Min(back.magnitude, m_randomMoveRange);
            }
            else
            {
                Vector2 circle = UnityEngine.Random.insideUnitCircle * m_randomMoveRange;
                m_randomMoveTarget = center + new Vector3(circle.x, 0f, circle.y);
            }
            m_randomMoveUpdateTimer = UnityEngine.Random.Range(m_randomMoveInterval, m_randomMoveInterval * 1.5f);
        }
        if (MoveTo(dt, m_randomMoveTarget, 0.5f, false)) StopMoving();
    }

    public void ResetRandomMovement() { m_randomMoveUpdateTimer = 0f; }

    public bool GetPatrolPoint(out Vector3 point)
    {
        point = m_patrolPoint;
        return m_patrol;
    }

    public void SetPatrolPoint() { SetPatrolPoint(transform.position); }

    private void SetPatrolPoint(Vector3 point)
    {
        m_patrol = true;
        m_patrolPoint = point;
        if (!m_nview || !m_nview.IsValid()) return;
        m_nview.GetZDO().Set(ZDOVars.s_patrolPoint, point);
        m_nview.GetZDO().Set(ZDOVars.s_patrol, true);
    }

    public void ResetPatrolPoint()
    {
        m_patrol = false;
        if (m_nview && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_patrol, false);
    }

    /// <summary>
    /// Empty in this stub, while in Valheim it ends an ongoing charge.
    /// </summary>
    protected void ChargeStop() { }

    public bool AvoidFire(float dt, Character moveToTarget, bool superAfraid)
    {
        EffectArea fire = EffectArea.IsPointInsideArea(transform.position, EffectArea.Type.Fire, superAfraid ? 3f : 1f);
        if (!fire)
        {
            m_nearFireTime = 0f;
            return false;
        }
        m_nearFireTime += dt;
        Flee(dt, fire.transform.position);
        return true;
    }

    public bool MoveToWater(float dt, float maxRange)
    {
        if (!ZoneSystem.instance) return false;
        float best = float.MaxValue;
        Vector3 target = transform.position;
        for (int i = 0; i < 8; i++)
        {
            Vector3 p = transform.position + Quaternion.Euler(0f, i * 45f, 0f) * Vector3.forward * maxRange;
            float h = ZoneSystem.instance.GetGroundHeight(p);
            if (h < best) { best = h; target = p; }
        }
        if (best >= ZoneSystem.instance.m_waterLevel) return false;
        MoveTo(dt, target, 1f, false);
        return true;
    }

    public bool MoveAwayAndDespawn(float dt, bool run)
    {
        Player closest = Player.GetClosestPlayer(transform.position, 40f);
        if (closest)
        {
            Flee(dt, closest.transform.position);
            return true;
        }
        if (m_nview && m_nview.IsOwner()) ZNetScene.instance.Destroy(gameObject);
        return true;
    }

    /// <summary>
    /// Reads only the terrain height, so buildings and other solid objects do not count, while
    /// Valheim raycasts down against solid colliders.
    /// </summary>
    public static bool GetSolidHeight(Vector3 p, float maxUp, out float height)
    {
        height = ZoneSystem.instance ? ZoneSystem.instance.GetGroundHeight(p) : 0f;
        return height <= p.y + maxUp;
    }
}
