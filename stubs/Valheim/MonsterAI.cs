// Stand-in of the game Valheim: MonsterAI, the brain of hostile and tameable creatures: sleep, targets,
// fleeing, riding, eating dropped food, attacking, following its master and idling.
using System;
using System.Collections.Generic;
using UnityEngine;

public class MonsterAI : BaseAI
{
    private static readonly int s_sleeping = "sleeping".GetStableHashCode();
    private static readonly int s_despawnInDay = "DespawnInDay".GetStableHashCode();
    private static readonly int s_eventCreature = "EventCreature".GetStableHashCode();

    public float m_alertRange = 9999f;
    public bool m_fleeIfHurtWhenTargetCantBeReached = true;
    public float m_fleeUnreachableSinceAttacking = 30f;
    public float m_fleeUnreachableSinceHurt = 20f;
    public bool m_fleeIfNotAlerted;
    public float m_fleeIfLowHealth;
    public float m_fleeTimeSinceHurt = 20f;
    public bool m_fleeInLava = true;
    public bool m_enableHuntPlayer;
    public bool m_attackPlayerObjects = true;
    public float m_minAttackInterval;
    /// <summary>
    /// This stub never reads m_circleTargetInterval, so a creature never circles its target. In the
    /// game, a positive interval makes the creature circle its target at times.
    /// </summary>
    public float m_circleTargetInterval;
    public bool m_sleeping;
    public float m_wakeupRange = 5f;
    public EffectList m_wakeupEffects = new EffectList();
    public EffectList m_sleepEffects = new EffectList();
    public float m_fallAsleepDistance;
    public bool m_avoidLand;
    public List<ItemDrop> m_consumeItems = new List<ItemDrop>();
    public float m_consumeRange = 2f;
    public float m_consumeSearchRange = 5f;
    public float m_consumeSearchInterval = 10f;
    public Action<ItemDrop> m_onConsumedItem;

    private Character m_targetCreature;
    private StaticTarget m_targetStatic;
    private Vector3 m_lastKnownTargetPos = Vector3.zero;
    private ItemDrop m_consumeTarget;
    private float m_consumeSearchTimer;
    private float m_timeSinceAttacking;
    private float m_timeSinceSensedTargetCreature;
    private float m_updateTargetTimer;
    private float m_updateWeaponTimer;
    private float m_unableToAttackTargetTimer;
    private float m_sleepDelay = 0.5f;
    private float m_sleepTimer;
    private GameObject m_follow;
    private bool m_despawnInDay;
    private bool m_eventCreature;

    protected override void Awake()
    {
        base.Awake();
        m_updateTargetTimer = UnityEngine.Random.Range(0f, 2f);
        if (!m_nview || m_nview.GetZDO() == null) return;
        ZDO zdo = m_nview.GetZDO();
        m_sleeping = zdo.GetBool(s_sleeping, m_sleeping);
        m_despawnInDay = zdo.GetBool(s_despawnInDay, m_despawnInDay);
        m_eventCreature = zdo.GetBool(s_eventCreature, m_eventCreature);
        m_nview.Register("RPC_Wakeup", RPC_Wakeup);
        m_nview.Register("RPC_Sleep", RPC_Sleep);
    }

    public override bool UpdateAI(float dt)
    {
        if (!base.UpdateAI(dt)) return false;
        Character character = m_character;
        UpdateSleep(dt);
        if (IsSleeping()) return true;
        Humanoid humanoid = character as Humanoid;
        if (HuntPlayer()) SetAlerted(true);
        bool canHearTarget;
        bool canSeeTarget;
        UpdateTarget(humanoid, dt, out canHearTarget, out canSeeTarget);
        if (m_tamable && m_tamable.m_saddle && m_tamable.m_saddle.UpdateRiding(dt)) return true;
        if (m_avoidLand && !character.IsSwimming())
        {
            MoveToWater(dt, 20f);
            return true;
        }
        if (m_despawnInDay && m_targetCreature == null && MoveAwayAndDespawn(dt, true)) return true;
        if (m_afraidOfFire && AvoidFire(dt, m_targetCreature, true)) return true;
        Player crowned = character.IsTamed() ? null : Player.GetCrownedPlayerInRange(transform.position, m_viewRange);
        if (crowned)
        {
            Flee(dt, crowned.transform.position);
            return true;
        }
        if (m_fleeIfNotAlerted && !HuntPlayer() && m_targetCreature && !IsAlerted() && Vector3.Distance(m_targetCreature.transform.position, transform.position) - m_targetCreature.GetRadius() > m_alertRange)
        {
            Flee(dt, m_targetCreature.transform.position);
            return true;
        }
        if (m_fleeIfLowHealth > 0f && m_timeSinceHurt < m_fleeTimeSinceHurt && m_targetCreature != null && character.GetHealthPercentage() < m_fleeIfLowHealth)
        {
            Flee(dt, m_targetCreature.transform.position);
            return true;
        }
        if (m_fleeInLava && character.InLava())
        {
            Flee(dt, transform.position - transform.forward);
            return true;
        }
        if ((m_targetCreature != null || m_targetStatic != null) && !character.IsTamed())
        {
            Vector3 targetPoint = m_targetCreature != null ? m_targetCreature.transform.position : m_targetStatic.transform.position;
            EffectArea targetArea = EffectArea.IsPointInsideArea(targetPoint, EffectArea.Type.NoMonsters, 0f);
            if (targetArea)
            {
                Flee(dt, targetArea.transform.position);
                return true;
            }
        }
        EffectArea localArea = character.IsTamed() ? null : EffectArea.IsPointInsideArea(transform.position, EffectArea.Type.NoMonsters, 1f);
        if (localArea)
        {
            Flee(dt, localArea.transform.position);
            return true;
        }
        if (m_fleeIfHurtWhenTargetCantBeReached && m_targetCreature != null && m_timeSinceAttacking > m_fleeUnreachableSinceAttacking && m_timeSinceHurt < m_fleeUnreachableSinceHurt)
        {
            Flee(dt, m_targetCreature.transform.position);
            m_lastKnownTargetPos = transform.position;
            m_updateTargetTimer = 1f;
            return true;
        }
        if ((!IsAlerted() || m_targetStatic == null && m_targetCreature == null) && UpdateConsumeItem(humanoid, dt)) return true;
        ItemDrop.ItemData weapon = SelectBestAttack(humanoid, dt);
        bool canAttack = weapon != null && Time.time - weapon.m_lastAttackTime > weapon.m_shared.m_aiAttackInterval && character.GetTimeSinceLastAttack() >= m_minAttackInterval;
        if (m_targetCreature != null && weapon != null)
        {
            SetAlerted(true);
            Vector3 targetPos = m_targetCreature.transform.position;
            m_lastKnownTargetPos = targetPos;
            float distance = Vector3.Distance(targetPos, transform.position) - m_targetCreature.GetRadius();
            if (distance > weapon.m_shared.m_aiAttackRange)
            {
                if (!MoveTo(dt, targetPos, weapon.m_shared.m_aiAttackRange, IsAlerted())) m_unableToAttackTargetTimer += dt;
            }
            else
            {
                StopMoving();
                LookAt(m_targetCreature.GetCenterPoint());
                if (canAttack && !character.InAttack() && IsLookingAt(targetPos, weapon.m_shared.m_aiAttackMaxAngle, weapon.m_shared.m_aiInvertAngleCheck) && CanUseAttack(weapon))
                {
                    ChargeStop();
                    DoAttack(m_targetCreature, false);
                }
            }
            return true;
        }
        if (m_targetStatic != null && weapon != null)
        {
            Vector3 targetPos = m_targetStatic.transform.position;
            if (MoveTo(dt, targetPos, weapon.m_shared.m_aiAttackRange, false) && canAttack && !character.InAttack())
            {
                LookAt(targetPos);
                DoAttack(null, false);
            }
            return true;
        }
        if (m_follow)
        {
            Follow(m_follow, dt);
            return true;
        }
        IdleMovement(dt);
        return true;
    }

    // ---------------------------------------------------------------- sleep

    private void UpdateSleep(float dt)
    {
        if (!IsSleeping())
        {
            if (m_fallAsleepDistance > 0f && !Player.IsPlayerInRange(transform.position, m_fallAsleepDistance)) Sleep();
            return;
        }
        m_sleepTimer += dt;
        if (m_sleepTimer < m_sleepDelay) return;
        // In this stub a sleeping creature wakes only when it hunts players or when a player comes
        // within m_wakeupRange. In the game, noise a player makes nearby can also wake it.
        if (HuntPlayer() || Player.IsPlayerInRange(transform.position, m_wakeupRange)) Wakeup();
    }

    private void Sleep()
    {
        if (IsSleeping() || !m_nview.IsOwner()) return;
        m_targetCreature = null;
        m_nview.InvokeRPC(ZRoutedRpc.Everybody, "RPC_Sleep");
    }

    private void Wakeup()
    {
        if (!IsSleeping()) return;
        m_nview.InvokeRPC(ZRoutedRpc.Everybody, "RPC_Wakeup");
    }

    private void RPC_Wakeup(long sender)
    {
        if (m_nview.IsOwner() && !m_sleeping) return;
        m_sleeping = false;
        m_sleepTimer = 0f;
        if (m_nview.IsOwner()) m_nview.GetZDO().Set(s_sleeping, false);
        m_wakeupEffects.Create(transform.position, transform.rotation);
    }

    private void RPC_Sleep(long sender)
    {
        if (m_nview.IsOwner() && m_sleeping) return;
        m_sleeping = true;
        m_sleepTimer = 0f;
        if (m_nview.IsOwner()) m_nview.GetZDO().Set(s_sleeping, true);
        m_sleepEffects.Create(transform.position, transform.rotation);
    }

    public override bool IsSleeping() => m_sleeping;

    protected override void SetAlerted(bool alert)
    {
        if (alert) m_timeSinceSensedTargetCreature = 0f;
        base.SetAlerted(alert);
    }

    // ---------------------------------------------------------------- targets

    public void UpdateTarget(Humanoid humanoid, float dt, out bool canHearTarget, out bool canSeeTarget)
    {
        m_unableToAttackTargetTimer -= dt;
        m_updateTargetTimer -= dt;
        m_timeSinceAttacking += dt;
        m_timeSinceSensedTargetCreature += dt;
        Character character = m_character;
        if (m_updateTargetTimer <= 0f && !character.InAttack())
        {
            m_updateTargetTimer = Player.IsPlayerInRange(transform.position, 50f) ? 2f : 6f;
            Character enemy = FindEnemy();
            if (enemy) m_targetCreature = enemy;
            if (m_targetCreature && (character.IsTamed() || humanoid.m_aiCannotTargetOthers))
            {
                if (m_targetCreature.IsPlayer() || !BaseAI.IsEnemy(character, m_targetCreature)) m_targetCreature = null;
            }
            if (m_targetCreature == null && m_targetStatic == null && m_attackPlayerObjects && !character.IsTamed() && (HuntPlayer() || IsAlerted()))
                m_targetStatic = StaticTarget.FindClosest(transform.position, m_viewRange);
        }
        if (m_targetCreature && m_targetCreature.IsDead()) m_targetCreature = null;
        if (m_targetCreature && character.IsTamed() && !BaseAI.IsEnemy(character, m_targetCreature)) m_targetCreature = null;
        canHearTarget = false;
        canSeeTarget = false;
        if (m_targetCreature)
        {
            canHearTarget = CanHearTarget(m_targetCreature);
            canSeeTarget = CanSeeTarget(m_targetCreature);
            if (canSeeTarget || canHearTarget) m_timeSinceSensedTargetCreature = 0f;
            if (m_timeSinceSensedTargetCreature > 30f) m_targetCreature = null;
        }
        if (m_targetStatic && !m_targetStatic.isActiveAndEnabled) m_targetStatic = null;
        if (m_targetCreature == null && m_targetStatic == null && IsAlerted() && m_timeSinceSensedTargetCreature > 20f) SetAlerted(false);
        SetTargetInfo(m_targetCreature ? m_targetCreature.GetZDOID() : ZDOID.None);
    }

    public void SetTarget(Character attacker)
    {
        if (!attacker || attacker.IsDead()) return;
        Character character = m_character;
        if (character.IsTamed() && attacker.IsPlayer()) return;
        m_targetCreature = attacker;
        m_targetStatic = null;
        m_lastKnownTargetPos = attacker.transform.position;
    }

    public override void OnDamaged(float damage, Character attacker)
    {
        base.OnDamaged(damage, attacker);
        Wakeup();
        SetAlerted(true);
        SetTarget(attacker);
    }

    public override Character GetTargetCreature() => m_targetCreature;
    public StaticTarget GetStaticTarget() => m_targetStatic;
    public override bool HaveTarget() => m_targetCreature != null || m_targetStatic != null;

    public GameObject GetFollowTarget() => m_follow;

    public void SetFollowTarget(GameObject go) { m_follow = go; }

    public void SetDespawnInDay(bool despawn)
    {
        m_despawnInDay = despawn;
        if (m_nview && m_nview.IsValid()) m_nview.GetZDO().Set(s_despawnInDay, despawn);
    }

    public void SetEventCreature(bool eventCreature)
    {
        m_eventCreature = eventCreature;
        if (m_nview && m_nview.IsValid()) m_nview.GetZDO().Set(s_eventCreature, eventCreature);
    }

    public bool IsEventCreature() => m_eventCreature;

    public void MakeTame()
    {
        m_character.SetTamed(true);
        SetAlerted(false);
        m_targetCreature = null;
        m_targetStatic = null;
    }

    // ---------------------------------------------------------------- attacks

    public ItemDrop.ItemData SelectBestAttack(Humanoid humanoid, float dt)
    {
        m_updateWeaponTimer -= dt;
        if (m_updateWeaponTimer <= 0f && !humanoid.InAttack())
        {
            m_updateWeaponTimer = 1f;
            ItemDrop.ItemData best = null;
            float bestRange = float.MaxValue;
            foreach (ItemDrop.ItemData item in humanoid.GetInventory().GetAllItems())
            {
                if (item.m_shared.m_attack == null || item.m_shared.m_attack.m_attackType == Attack.AttackType.None || !CanUseAttack(item)) continue;
                if (Time.time - item.m_lastAttackTime < item.m_shared.m_aiAttackInterval) continue;
                if (best == null || item.m_shared.m_aiAttackRange < bestRange) { best = item; bestRange = item.m_shared.m_aiAttackRange; }
            }
            if (best != null && humanoid.GetCurrentWeapon() != best) humanoid.EquipItem(best, false);
        }
        return humanoid.GetCurrentWeapon();
    }

    private bool DoAttack(Character target, bool isFriend)
    {
        Humanoid humanoid = GetComponent<Humanoid>();
        if (!humanoid) return false;
        ItemDrop.ItemData weapon = humanoid.GetCurrentWeapon();
        if (weapon == null || !CanUseAttack(weapon)) return false;
        bool started = humanoid.StartAttack(target, false);
        if (started) m_timeSinceAttacking = 0f;
        return started;
    }

    // ---------------------------------------------------------------- food

    public bool UpdateConsumeItem(Humanoid humanoid, float dt)
    {
        if (m_consumeItems == null || m_consumeItems.Count == 0) return false;
        m_consumeSearchTimer += dt;
        if (m_consumeSearchTimer > m_consumeSearchInterval)
        {
            m_consumeSearchTimer = 0f;
            if (m_tamable && !m_tamable.IsHungry()) return false;
            m_consumeTarget = FindClosestConsumableItem(m_consumeSearchRange);
        }
        if (m_consumeTarget)
        {
            if (MoveTo(dt, m_consumeTarget.transform.position, m_consumeRange, false))
            {
                LookAt(m_consumeTarget.transform.position);
                if (IsLookingAt(m_consumeTarget.transform.position, 20f) && m_consumeTarget.RemoveOne())
                {
                    if (m_onConsumedItem != null) m_onConsumedItem(m_consumeTarget);
                    humanoid.m_consumeItemEffects.Create(transform.position, Quaternion.identity);
                    if (m_animator) m_animator.SetTrigger("consume");
                    m_consumeTarget = null;
                }
            }
            return true;
        }
        return false;
    }

    public ItemDrop FindClosestConsumableItem(float maxRange)
    {
        ItemDrop best = null;
        float bestDistance = float.MaxValue;
        foreach (ItemDrop item in ItemDrop.GetInstances())
        {
            if (!item || item.m_itemData == null) continue;
            ZNetView view = item.GetComponent<ZNetView>();
            if (!view || !view.IsValid() || !CanConsume(item.m_itemData)) continue;
            float d = Vector3.Distance(item.transform.position, transform.position);
            if (d > maxRange || d >= bestDistance) continue;
            best = item;
            bestDistance = d;
        }
        if (best && HavePath(best.transform.position)) return best;
        return null;
    }

    public bool CanConsume(ItemDrop.ItemData item)
    {
        foreach (ItemDrop food in m_consumeItems)
            if (food && food.m_itemData.m_shared.m_name == item.m_shared.m_name) return true;
        return false;
    }
}
