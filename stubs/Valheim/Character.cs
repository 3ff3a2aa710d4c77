// Stand-in of the game Valheim: Character, the base of every creature and player (health, level, tamed
// state, movement on ground, in water and in the air, damage, look and move input).
using System;
using System.Collections.Generic;
using UnityEngine;

public class Character : MonoBehaviour, Hoverable, IDestructible
{
    public enum Faction
    {
        Players, AnimalsVeg, ForestMonsters, Undead, Demon, MountainMonsters, SeaMonsters, PlainsMonsters, Boss,
        MistlandsMonsters, Dverger, PlayerSpawned, TrainingDummy
    }

    private static readonly List<Character> s_characters = new List<Character>();
    private static readonly int s_animatorTagFreeze = ZSyncAnimation.GetHash("freeze");
    private static readonly int s_animatorTagSitting = ZSyncAnimation.GetHash("sitting");

    public string m_name = "";
    public string m_group = "";
    public Faction m_faction = Faction.AnimalsVeg;
    public bool m_flying;
    public bool m_canSwim = true;
    public float m_swimDepth = 2f;
    public float m_swimSpeed = 2f;
    public float m_swimTurnSpeed = 100f;
    public float m_swimAcceleration = 0.05f;
    public float m_crouchSpeed = 2f;
    public float m_walkSpeed = 5f;
    public float m_speed = 10f;
    public float m_turnSpeed = 300f;
    public float m_runSpeed = 20f;
    public float m_runTurnSpeed = 300f;
    public float m_flySlowSpeed = 5f;
    public float m_flyFastSpeed = 12f;
    public float m_flyTurnSpeed = 12f;
    public float m_acceleration = 1f;
    public float m_jumpForce = 10f;
    public float m_deepSnowSlowMax = 0.5f;
    public float m_health = 10f;
    public float m_regenAllHPTime = 3600f;
    public bool m_aiSkipTarget;
    public bool m_aiCannotTargetOthers;
    public EffectList m_hitEffects = new EffectList();
    public EffectList m_deathEffects = new EffectList();
    public Action<int> m_onLevelSet;
    public Action m_onDeath;

    private ZNetView m_nview;
    private Rigidbody m_body;
    private CapsuleCollider m_collider;
    private ZSyncAnimation m_zanim;
    private Animator m_animator;
    private BaseAI m_baseAI;
    private SEMan m_seman;
    private Vector3 m_moveDir = Vector3.zero;
    private Vector3 m_lookDir = Vector3.forward;
    private Quaternion m_lookYaw = Quaternion.identity;
    private Vector3 m_currentVel = Vector3.zero;
    private Vector3 m_groundTiltNormal = Vector3.up;
    private bool m_run;
    private bool m_walk;
    private bool m_running;
    private bool m_crouching;
    private bool m_iceShoes;
    private bool m_groundContact = true;
    private float m_lastGroundTouch;
    private float m_maxAirAltitude = -10000f;
    private float m_lastAttackTime = -1000f;
    private int m_level = 1;
    private bool m_tamed;
    private float m_tamedCheckTime = -1000f;
    private bool m_isDead;
    private bool m_debugFly;
    private bool m_inAttack;
    private float m_knockbackTimer;

    protected virtual void Awake()
    {
        s_characters.Add(this);
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
        m_collider = GetComponent<CapsuleCollider>();
        m_zanim = GetComponent<ZSyncAnimation>();
        m_animator = GetComponentInChildren<Animator>();
        m_baseAI = GetComponent<BaseAI>();
        m_seman = new SEMan(this, m_nview);
        m_lookYaw = Quaternion.Euler(0f, transform.rotation.eulerAngles.y, 0f);
        m_lookDir = transform.forward;
        if (!m_nview || m_nview.GetZDO() == null) return;
        if (!IsPlayer())
        {
            m_tamed = m_nview.GetZDO().GetBool(ZDOVars.s_tamed, m_tamed);
            m_level = m_nview.GetZDO().GetInt(ZDOVars.s_level, 1);
            if (m_nview.IsOwner() && GetHealth() == GetMaxHealth()) SetupMaxHealth();
        }
        // A fresh character stores its full health, so its ZDO tells it is alive.
        if (m_nview.IsOwner() && m_nview.GetZDO().GetFloat(ZDOVars.s_health, -1f) < 0f) SetHealth(GetMaxHealth());
        m_nview.Register<HitData>("RPC_Damage", RPC_Damage);
        m_nview.Register<float, bool>("RPC_Heal", RPC_Heal);
        m_nview.Register<bool>("RPC_SetTamed", RPC_SetTamed);
    }

    protected virtual void Start()
    {
        if (m_nview && m_nview.IsValid() && m_onLevelSet != null) m_onLevelSet(GetLevel());
    }

    protected virtual void OnEnable() { }

    protected virtual void OnDisable() { }

    protected virtual void OnDestroy()
    {
        s_characters.Remove(this);
    }

    protected virtual void FixedUpdate()
    {
        if (!m_nview || !m_nview.IsValid()) return;
        float dt = Time.fixedDeltaTime;
        if (!m_nview.IsOwner()) return;
        if (m_knockbackTimer > 0f) m_knockbackTimer -= dt;
        UpdateMotion(dt);
        if (transform.position.y < m_maxAirAltitude - 4f && IsOnGround()) m_maxAirAltitude = transform.position.y;
    }

    // ---------------------------------------------------------------- motion

    public void UpdateMotion(float dt)
    {
        if (IsAttached())
        {
            m_currentVel = Vector3.zero;
            return;
        }
        if (m_debugFly) { UpdateDebugFly(dt); return; }
        if (IsFlying()) { UpdateFlying(dt); return; }
        if (InWater() && m_canSwim) { UpdateSwimming(dt); return; }
        UpdateWalking(dt);
    }

    private void UpdateWalking(float dt)
    {
        Vector3 dir = m_moveDir;
        dir.y = 0f;
        float speed = (m_run ? m_runSpeed : m_walk ? m_walkSpeed : m_crouching ? m_crouchSpeed : m_speed) * GetAttackSpeedFactorMovement();
        Vector3 target = CanMove() ? dir * speed : Vector3.zero;
        m_currentVel = Vector3.Lerp(m_currentVel, target, Mathf.Clamp01(m_acceleration));
        m_running = m_run && m_currentVel.magnitude > m_speed * 0.8f;
        Vector3 pos = transform.position;
        // Height comes only from the zone's terrain height, so in this stub a character stands on
        // the ground surface and not on buildings, rocks or other colliders, unlike Valheim, where
        // ground contact comes from physics collisions.
        float ground = ZoneSystem.instance ? ZoneSystem.instance.GetGroundHeight(pos) : pos.y;
        Vector3 velocity = m_currentVel;
        bool grounded = pos.y <= ground + 0.05f;
        if (grounded)
        {
            if (!m_groundContact && m_maxAirAltitude - ground > 4f) { pos.y = ground; transform.position = pos; Land(); }
            pos.y = ground;
            velocity.y = 0f;
            m_groundContact = true;
            m_lastGroundTouch = 0f;
            m_maxAirAltitude = ground;
        }
        else
        {
            velocity.y = GetVelocity().y + Physics.gravity.y * dt;
            m_groundContact = false;
            m_lastGroundTouch += dt;
            m_maxAirAltitude = Mathf.Max(m_maxAirAltitude, pos.y);
        }
        MoveBody(pos, velocity, dt, grounded);
        UpdateRotation(m_run ? m_runTurnSpeed : m_turnSpeed, dt);
    }

    public void UpdateSwimming(float dt)
    {
        Vector3 dir = m_moveDir;
        dir.y = 0f;
        float speed = m_swimSpeed * GetAttackSpeedFactorMovement();
        if (m_run) speed *= 1.5f;
        Vector3 target = CanMove() ? dir * speed : Vector3.zero;
        m_currentVel = Vector3.MoveTowards(m_currentVel, target, m_swimAcceleration);
        Vector3 velocity = m_body ? m_body.linearVelocity : Vector3.zero;
        velocity.x = m_currentVel.x;
        velocity.z = m_currentVel.z;
        float depth = m_swimDepth;
        float above = GetLiquidLevel() - depth - transform.position.y;
        float wanted = Mathf.Clamp(above * 3f, -3f, 3f);
        if (wanted > velocity.y) velocity.y = Mathf.MoveTowards(velocity.y, wanted, 50f * dt);
        else velocity.y = Mathf.MoveTowards(velocity.y, wanted, 30f * dt);
        m_groundContact = false;
        m_maxAirAltitude = transform.position.y;
        MoveBody(transform.position, velocity, dt, false);
        UpdateRotation(m_swimTurnSpeed, dt);
    }

    public void UpdateFlying(float dt)
    {
        float speed = (m_run ? m_flyFastSpeed : m_flySlowSpeed) * GetAttackSpeedFactorMovement();
        Vector3 target = CanMove() ? m_moveDir * speed : Vector3.zero;
        Vector3 velocity = m_body ? m_body.linearVelocity : m_currentVel;
        Vector3 force = (target - velocity) * Mathf.Clamp01(m_acceleration);
        if (m_body) m_body.AddForce(force, ForceMode.VelocityChange);
        m_currentVel = velocity + force;
        m_groundContact = false;
        if (!m_body || m_body.isKinematic) MoveBody(transform.position, m_currentVel, dt, false);
        UpdateRotation(m_flyTurnSpeed * 20f, dt);
    }

    public void UpdateDebugFly(float dt)
    {
        float speed = m_run ? 50f : 20f;
        Vector3 velocity = m_moveDir * speed;
        m_currentVel = Vector3.Lerp(m_currentVel, velocity, 0.5f);
        MoveBody(transform.position, m_currentVel, dt, false);
        UpdateRotation(m_turnSpeed, dt);
    }

    /// <summary>A physical body moves by its velocity in the physics step; otherwise the transform moves here.</summary>
    private void MoveBody(Vector3 position, Vector3 velocity, float dt, bool snapHeight)
    {
        if (m_body && !m_body.isKinematic)
        {
            m_body.linearVelocity = velocity;
            if (snapHeight && Mathf.Abs(transform.position.y - position.y) > 0.0001f) transform.position = position;
            return;
        }
        if (m_body) m_body.linearVelocity = velocity;
        transform.position = position + velocity * dt;
    }

    private void UpdateRotation(float turnSpeed, float dt)
    {
        if (!CanMove() && !IsPlayer()) return;
        Quaternion target = m_lookYaw;
        transform.rotation = Quaternion.RotateTowards(transform.rotation, target, turnSpeed * dt);
    }

    public float GetAttackSpeedFactorMovement()
    {
        return InAttack() ? 0.5f : 1f;
    }

    public virtual bool CanMove()
    {
        if (IsStaggering() || IsDead()) return false;
        if (!m_zanim) return true;
        int tag = m_zanim.GetNextOrCurrentAnimHash();
        return tag != s_animatorTagFreeze && tag != s_animatorTagSitting;
    }

    // ---------------------------------------------------------------- input

    public void SetMoveDir(Vector3 dir) { m_moveDir = dir; }
    public Vector3 GetMoveDir() => m_moveDir;
    public void SetRun(bool run) { m_run = run; }
    public void SetWalk(bool walk) { m_walk = walk; }
    public bool IsRunning() => m_running;
    public virtual bool IsCrouching() => m_crouching;
    public void SetCrouch(bool crouch) { m_crouching = crouch; }

    public void SetLookDir(Vector3 dir, float transitionTime = 0f)
    {
        if (dir.sqrMagnitude <= Mathf.Epsilon) return;
        m_lookDir = dir.normalized;
        dir.y = 0f;
        if (dir.sqrMagnitude > Mathf.Epsilon) m_lookYaw = Quaternion.LookRotation(dir.normalized);
    }

    public Vector3 GetLookDir() => m_lookDir;
    public Quaternion GetLookYaw() => m_lookYaw;

    public void Jump(bool force = false)
    {
        if (!IsOnGround() && !force || !CanMove()) return;
        m_groundContact = false;
        transform.position += Vector3.up * 0.1f;
        MoveBody(transform.position, m_currentVel + Vector3.up * m_jumpForce, 0f, false);
    }

    public void TakeOff()
    {
        if (!m_flying) return;
        m_flying = true;
        transform.position += Vector3.up * 0.5f;
    }

    public void Land()
    {
        float fall = m_maxAirAltitude - transform.position.y;
        m_maxAirAltitude = transform.position.y;
        if (fall > 4f)
        {
            HitData hit = new HitData();
            hit.m_damage.m_damage = Mathf.Clamp01((fall - 4f) / 16f) * 100f;
            hit.m_point = transform.position;
            hit.m_dir = Vector3.down;
            hit.m_hitType = HitData.HitType.Fall;
            Damage(hit);
        }
    }

    public bool IsOnGround() => m_groundContact || m_lastGroundTouch < 0.2f;
    public virtual bool IsFlying() => m_flying;
    public bool IsSwimming() => InWater() && m_canSwim && !IsFlying();
    public bool InWater() => GetLiquidLevel() - transform.position.y > m_swimDepth * 0.5f;
    /// <summary>
    /// Always false in this stub, unlike Valheim, where a character standing in lava reports true.
    /// </summary>
    public bool InLava() => false;
    /// <summary>
    /// This stub uses one flat sea level (the zone water level, else 30), unlike Valheim, which
    /// reads the actual liquid surface at the character, including waves and water volumes.
    /// </summary>
    public float GetLiquidLevel() => ZoneSystem.instance ? ZoneSystem.instance.m_waterLevel : 30f;
    public bool IsKnockedBack() => m_knockbackTimer > 0f;
    /// <summary>
    /// The base class here never reports staggering, so CanMove is never blocked by it unless a
    /// subclass overrides this, unlike Valheim, whose base Character reads the stagger animation
    /// state.
    /// </summary>
    public virtual bool IsStaggering() => false;
    public virtual bool InAttack() => m_inAttack;
    public void SetInAttack(bool inAttack) { m_inAttack = inAttack; if (inAttack) m_lastAttackTime = Time.time; }
    public float GetTimeSinceLastAttack() => Time.time - m_lastAttackTime;
    public virtual bool IsAttached() => false;
    public virtual bool IsDebugFlying() => m_debugFly;
    public virtual bool HaveRider()
    {
        Tameable tame = GetComponent<Tameable>();
        return tame && tame.m_saddle && tame.m_saddle.HaveValidUser();
    }

    public virtual bool StartAttack(Character target, bool charge) => false;
    public virtual ItemDrop.ItemData GetCurrentWeapon() => null;

    // ---------------------------------------------------------------- identity and stats

    public static List<Character> GetAllCharacters() => s_characters;

    public static void GetCharactersInRange(Vector3 point, float radius, List<Character> characters)
    {
        foreach (Character c in s_characters)
            if (c && Vector3.Distance(c.transform.position, point) < radius) characters.Add(c);
    }

    public virtual bool IsPlayer() => false;
    public Faction GetFaction() => m_faction;
    public string GetGroup() => m_group;
    public BaseAI GetBaseAI() => m_baseAI;
    public ZDOID GetZDOID() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().m_uid : ZDOID.None;
    public Collider GetCollider() => m_collider;
    public Vector3 GetVelocity() => m_body ? m_body.linearVelocity : m_currentVel;
    public float GetRadius() => m_collider ? m_collider.radius : 0.5f;
    public virtual float GetHeight() => m_collider ? Mathf.Max(m_collider.height, m_collider.radius * 2f) : 2f;
    public Vector3 GetCenterPoint() => m_collider ? m_collider.bounds.center : transform.position + Vector3.up * GetHeight() * 0.5f;
    public virtual Vector3 GetEyePoint() => transform.position + Vector3.up * GetHeight() * 0.9f;
    public Vector3 GetHeadPoint() => transform.position + Vector3.up * GetHeight() * 0.85f;
    public virtual float GetNoiseRange() => m_running ? 30f : 10f;

    public int GetLevel() => m_level;

    public void SetLevel(int level)
    {
        if (level < 1) return;
        m_level = level;
        if (m_nview && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_level, level, false);
        SetupMaxHealth();
        m_onLevelSet?.Invoke(m_level);
    }

    public void SetupMaxHealth()
    {
        SetMaxHealth(GetMaxHealthBase() * GetLevel());
    }

    public float GetMaxHealthBase() => m_health;

    public virtual void SetMaxHealth(float health)
    {
        if (!m_nview || !m_nview.IsValid()) return;
        m_nview.GetZDO().Set(ZDOVars.s_maxHealth, health);
        if (GetHealth() > health) SetHealth(health);
    }

    public float GetMaxHealth() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_maxHealth, GetMaxHealthBase()) : m_health;

    public virtual void SetHealth(float health)
    {
        if (!m_nview || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        health = Mathf.Min(health, GetMaxHealth());
        if (health < 0f) health = 0f;
        m_nview.GetZDO().Set(ZDOVars.s_health, health);
        if (health <= 0f && !IsDead()) OnDeath();
    }

    public float GetHealth() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_health, GetMaxHealth()) : m_health;
    public float GetHealthPercentage() => GetHealth() / Mathf.Max(GetMaxHealth(), 0.0001f);
    public virtual bool IsDead() => m_isDead;

    public void Heal(float hp, bool showText = true)
    {
        if (hp <= 0f || !m_nview || !m_nview.IsValid()) return;
        if (m_nview.IsOwner()) RPC_Heal(0L, hp, showText);
        else m_nview.InvokeRPC("RPC_Heal", hp, showText);
    }

    private void RPC_Heal(long sender, float hp, bool showText)
    {
        if (!m_nview.IsOwner() || IsDead()) return;
        // showText is ignored in this stub; Valheim shows floating heal text when it is true.
        SetHealth(Mathf.Min(GetHealth() + hp, GetMaxHealth()));
    }

    public bool IsTamed() => IsTamed(1f);

    public bool IsTamed(float maxAge)
    {
        if (Time.time - m_tamedCheckTime > maxAge && m_nview && m_nview.IsValid())
        {
            m_tamedCheckTime = Time.time;
            m_tamed = m_nview.GetZDO().GetBool(ZDOVars.s_tamed, m_tamed);
        }
        return m_tamed;
    }

    public void SetTamed(bool tamed)
    {
        if (!m_nview || !m_nview.IsValid() || m_tamed == tamed) return;
        m_nview.InvokeRPC("RPC_SetTamed", tamed);
    }

    private void RPC_SetTamed(long sender, bool tamed)
    {
        if (!m_nview.IsOwner() || m_tamed == tamed) return;
        m_tamed = tamed;
        m_tamedCheckTime = Time.time;
        m_nview.GetZDO().Set(ZDOVars.s_tamed, m_tamed);
    }

    // ---------------------------------------------------------------- damage and death

    public void Damage(HitData hit)
    {
        if (!m_nview || !m_nview.IsValid()) return;
        if (m_nview.IsOwner()) RPC_Damage(0L, hit);
        else m_nview.InvokeRPC("RPC_Damage", hit);
    }

    public void RPC_Damage(long sender, HitData hit)
    {
        if (!m_nview.IsOwner() || IsDead() || hit == null) return;
        Character attacker = hit.GetAttacker();
        if (m_baseAI && attacker) m_baseAI.OnDamaged(hit.GetTotalDamage(), attacker);
        float damage = hit.GetTotalDamage();
        if (hit.m_pushForce > 0f && !IsPlayer()) m_knockbackTimer = 0.3f;
        m_hitEffects.Create(hit.m_point, Quaternion.identity, transform);
        if (damage <= 0f) return;
        // The stub subtracts the raw total with no resistances, blocking or stagger, unlike
        // Valheim, which first modifies the damage by the character's resistances.
        SetHealth(GetHealth() - damage);
    }

    public void OnDeath()
    {
        if (m_isDead) return;
        m_isDead = true;
        m_deathEffects.Create(transform.position, transform.rotation, transform);
        m_onDeath?.Invoke();
        CharacterDrop drop = GetComponent<CharacterDrop>();
        if (drop) drop.OnDeath();
        if (IsPlayer()) return;
        if (ZNetScene.instance) ZNetScene.instance.Destroy(gameObject);
        else Destroy(gameObject);
    }

    // ---------------------------------------------------------------- hover and messages

    public virtual string GetHoverText()
    {
        Tameable tame = GetComponent<Tameable>();
        return tame ? tame.GetHoverText() : "";
    }

    public virtual string GetHoverName()
    {
        Tameable tame = GetComponent<Tameable>();
        if (tame) return tame.GetHoverName();
        return Localization.instance != null ? Localization.instance.Localize(m_name) : m_name;
    }

    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null) { }
}
