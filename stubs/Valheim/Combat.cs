// Stand-in of the game Valheim: combat (HitData, Attack, Aoe, Projectile, MovementDamage) and the things
// that take hits (Destructible, TreeBase, TreeLog).
using System;
using System.Collections.Generic;
using UnityEngine;

public class HitData
{
    public enum HitType { Undefined, EnemyHit, PlayerHit, Fall, Drowning, Burning, Freezing, Poisoned, Water, Smoke, EdgeOfWorld, Impact, Cart, Tree, Self, Structural, Turret, Boat, Stalagtite, Catapult, CinderFire, AshlandsOcean }

    /// <summary>
    /// Carries only generic, blunt, chop and pickaxe damage, while Valheim's DamageTypes also has
    /// slash, pierce, fire, frost, lightning, poison and spirit damage.
    /// </summary>
    [Serializable]
    public struct DamageTypes
    {
        public float m_damage;
        public float m_blunt;
        public float m_chop;
        public float m_pickaxe;

        public void Modify(float multiplier)
        {
            m_damage *= multiplier; m_blunt *= multiplier; m_chop *= multiplier; m_pickaxe *= multiplier;
        }

        /// <summary>
        /// Adds only generic and blunt damage, whereas Valheim's total also adds slash, pierce and
        /// the elemental types; chop and pickaxe stay out of it in both.
        /// </summary>
        public float GetTotalDamage() => m_damage + m_blunt;
    }

    public DamageTypes m_damage;
    public bool m_dodgeable;
    public bool m_blockable;
    public float m_pushForce;
    public float m_backstabBonus = 1f;
    public float m_staggerMultiplier = 1f;
    public Vector3 m_point = Vector3.zero;
    public Vector3 m_dir = Vector3.zero;
    public HitType m_hitType;
    public Collider m_hitCollider;
    public Skills.SkillType m_skill;
    private ZDOID m_attacker = ZDOID.None;

    public void SetAttacker(Character attacker)
    {
        m_attacker = attacker ? attacker.GetZDOID() : ZDOID.None;
    }

    public Character GetAttacker()
    {
        if (m_attacker.IsNone() || !ZNetScene.instance) return null;
        GameObject go = ZNetScene.instance.FindInstance(m_attacker);
        return go ? go.GetComponent<Character>() : null;
    }

    public float GetTotalDamage() => m_damage.GetTotalDamage();

    public HitData Clone() => (HitData)MemberwiseClone();

    public void Serialize(ZPackage pkg)
    {
        DamageTypes d = m_damage;
        foreach (float v in new[] { d.m_damage, d.m_blunt, d.m_chop, d.m_pickaxe }) pkg.Write(v);
        pkg.Write(m_dodgeable); pkg.Write(m_blockable); pkg.Write(m_pushForce); pkg.Write(m_backstabBonus); pkg.Write(m_staggerMultiplier);
        pkg.Write(m_point); pkg.Write(m_dir); pkg.Write((int)m_hitType); pkg.Write((int)m_skill); pkg.Write(m_attacker);
    }

    public void Deserialize(ZPackage pkg)
    {
        m_damage = new DamageTypes { m_damage = pkg.ReadSingle(), m_blunt = pkg.ReadSingle(), m_chop = pkg.ReadSingle(), m_pickaxe = pkg.ReadSingle() };
        m_dodgeable = pkg.ReadBool(); m_blockable = pkg.ReadBool(); m_pushForce = pkg.ReadSingle(); m_backstabBonus = pkg.ReadSingle(); m_staggerMultiplier = pkg.ReadSingle();
        m_point = pkg.ReadVector3(); m_dir = pkg.ReadVector3(); m_hitType = (HitType)pkg.ReadInt(); m_skill = (Skills.SkillType)pkg.ReadInt(); m_attacker = pkg.ReadZDOID();
    }
}

[Serializable]
public class Attack
{
    public enum AttackType { Horizontal, Vertical, Projectile, None, Area, TriggerProjectile }

    public AttackType m_attackType;
    public string m_attackAnimation = "";
    public string m_drawAnimationState = "";
    public string m_reloadAnimation = "";
    public bool m_bowDraw;
    public bool m_useCharacterFacing;
    public float m_drawDurationMin = 1f;
    public float m_attackStamina = 20f;
    public float m_attackRange = 1.5f;
    public float m_attackAngle = 90f;
    public float m_attackHeight = 0.6f;
    public float m_attackDuration = 0.6f;
    public float m_hitTime = 0.3f;
    public float m_projectileVel = 20f;
    public GameObject m_attackProjectile;

    private Humanoid m_character;
    private ItemDrop.ItemData m_weapon;
    private ZSyncAnimation m_zanim;
    private float m_time;
    private bool m_hitDone;
    private Character m_target;

    public Attack Clone() => (Attack)MemberwiseClone();

    /// <summary>
    /// Checks and spends no stamina and ignores previousAttack, timeSinceLastAttack and
    /// attackDrawPercentage, unlike Valheim's Attack.Start, which refuses an attack the character
    /// lacks stamina for.
    /// </summary>
    public bool Start(Humanoid character, ZSyncAnimation zanim, ItemDrop.ItemData weapon, Attack previousAttack, float timeSinceLastAttack, float attackDrawPercentage)
    {
        if (!character || weapon == null) return false;
        m_character = character;
        m_weapon = weapon;
        m_zanim = zanim;
        m_time = 0f;
        m_hitDone = false;
        if (character.GetBaseAI() is MonsterAI ai) m_target = ai.GetTargetCreature();
        if (m_zanim && !string.IsNullOrEmpty(m_attackAnimation)) m_zanim.SetTrigger(m_attackAnimation);
        return true;
    }

    public void Update(float dt)
    {
        m_time += dt;
        if (!m_hitDone && m_time >= m_hitTime)
        {
            m_hitDone = true;
            if (m_attackType == AttackType.Projectile || m_attackType == AttackType.TriggerProjectile) ProjectileAttack();
            else MeleeAttack();
        }
    }

    public bool IsDone() => m_time >= m_attackDuration || !m_character;

    public Character GetTarget() => m_target;

    public void GetProjectileSpawnPoint(out Vector3 spawnPoint, out Vector3 aimDir)
    {
        Transform t = m_character.transform;
        spawnPoint = m_character.GetEyePoint() + t.forward * 0.5f;
        aimDir = m_character.GetAimDir(spawnPoint);
    }

    /// <summary>
    /// Returns true even when no ammo is found, unlike Valheim, where a missing ammo item fails the
    /// attack.
    /// </summary>
    public bool UseAmmo(out ItemDrop.ItemData ammoItem)
    {
        ammoItem = m_character ? m_character.GetAmmoItem() : null;
        if (ammoItem == null) return true;
        m_character.GetInventory().RemoveOneItem(ammoItem);
        return true;
    }

    private HitData MakeHit(Vector3 point, Vector3 dir)
    {
        HitData hit = new HitData();
        hit.m_damage = m_weapon.m_shared.m_damages;
        hit.m_point = point;
        hit.m_dir = dir;
        hit.m_pushForce = m_weapon.m_shared.m_attackForce;
        hit.m_skill = m_weapon.m_shared.m_skillType;
        hit.m_hitType = m_character.IsPlayer() ? HitData.HitType.PlayerHit : HitData.HitType.EnemyHit;
        hit.SetAttacker(m_character);
        return hit;
    }

    private void MeleeAttack()
    {
        Vector3 origin = m_character.transform.position + Vector3.up * m_attackHeight;
        Vector3 forward = m_character.transform.forward;
        List<Character> near = new List<Character>();
        Character.GetCharactersInRange(origin, m_attackRange + 1f, near);
        foreach (Character c in near)
        {
            if (c == m_character || c.IsDead()) continue;
            Vector3 to = c.transform.position - m_character.transform.position;
            to.y = 0f;
            if (to.sqrMagnitude > 0.0001f && Vector3.Angle(forward, to) > m_attackAngle * 0.5f) continue;
            if (!m_character.IsPlayer() && !BaseAI.IsEnemy(m_character, c)) continue;
            c.Damage(MakeHit(c.GetCenterPoint(), to.normalized));
        }
    }

    private void ProjectileAttack()
    {
        GetProjectileSpawnPoint(out Vector3 spawnPoint, out Vector3 aimDir);
        UseAmmo(out ItemDrop.ItemData ammo);
        if (m_attackProjectile)
        {
            GameObject go = UnityEngine.Object.Instantiate(m_attackProjectile, spawnPoint, Quaternion.LookRotation(aimDir));
            Projectile projectile = go.GetComponent<Projectile>();
            if (projectile) projectile.Setup(m_character, aimDir * m_projectileVel, -1f, MakeHit(spawnPoint, aimDir), m_weapon, ammo);
            return;
        }
        Character best = null;
        float bestDistance = 60f;
        foreach (Character c in Character.GetAllCharacters())
        {
            if (!c || c == m_character || c.IsDead()) continue;
            Vector3 to = c.GetCenterPoint() - spawnPoint;
            float along = Vector3.Dot(to, aimDir);
            if (along <= 0f || along > bestDistance) continue;
            if ((to - aimDir * along).magnitude > c.GetRadius() + 0.3f) continue;
            best = c;
            bestDistance = along;
        }
        if (best) best.Damage(MakeHit(best.GetCenterPoint(), aimDir));
    }
}

public class Projectile : MonoBehaviour
{
    public float m_ttl = 4f;
    public float m_gravity;
    public HitData.DamageTypes m_damage;

    private Character m_owner;
    private Vector3 m_vel;
    private HitData m_originalHitData;
    private bool m_didHit;

    /// <summary>
    /// Ignores hitNoise, item and ammo, which Valheim's Projectile.Setup keeps for use when the
    /// projectile hits.
    /// </summary>
    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        m_owner = owner;
        m_vel = velocity;
        m_originalHitData = hitData;
    }

    /// <summary>
    /// Tests only characters, by distance to the next position, so this projectile never hits
    /// terrain, trees or buildings, unlike Valheim's, which casts against colliders on each step.
    /// </summary>
    private void FixedUpdate()
    {
        float dt = Time.fixedDeltaTime;
        m_ttl -= dt;
        if (m_ttl <= 0f || m_didHit) { Destroy(gameObject); return; }
        m_vel += Vector3.down * m_gravity * dt;
        Vector3 next = transform.position + m_vel * dt;
        foreach (Character c in Character.GetAllCharacters())
        {
            if (!c || c == m_owner || c.IsDead()) continue;
            if (Vector3.Distance(c.GetCenterPoint(), next) > c.GetRadius() + 0.3f) continue;
            HitData hit = m_originalHitData != null ? m_originalHitData.Clone() : new HitData { m_damage = m_damage };
            hit.m_point = next;
            hit.m_dir = m_vel.normalized;
            c.Damage(hit);
            m_didHit = true;
            break;
        }
        transform.position = next;
    }

    /// <summary>The object a hit collider belongs to: its networked root, or the collider's own object.</summary>
    public static GameObject FindHitObject(Collider collider)
    {
        if (!collider) return null;
        IDestructible destructible = collider.gameObject.GetComponentInParent<IDestructible>();
        if (destructible is Component component && component) return component.gameObject;
        ZNetView view = collider.gameObject.GetComponentInParent<ZNetView>();
        return view ? view.gameObject : collider.gameObject;
    }
}

public interface IDestructible
{
    void Damage(HitData hit);
}

public class Aoe : MonoBehaviour
{
    public HitData.DamageTypes m_damage;
    public float m_attackForce;
    public float m_radius = 4f;
    public float m_hitInterval = 1f;
    public bool m_hitOwner;
    public bool m_hitFriendly = true;
    public bool m_hitCharacters = true;
    public bool m_hitProps = true;
    public bool m_hitTerrain = true;

    private Character m_owner;
    private float m_hitTimer;
    private readonly List<GameObject> m_hitList = new List<GameObject>();

    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        m_owner = owner;
        if (hitData != null) m_damage = hitData.m_damage;
    }

    private void FixedUpdate()
    {
        m_hitTimer -= Time.fixedDeltaTime;
        if (m_hitTimer > 0f) return;
        m_hitTimer = m_hitInterval;
        m_hitList.Clear();
        foreach (Collider collider in Physics.OverlapSphere(transform.position, m_radius))
            OnHit(collider, collider.bounds.center);
    }

    private bool OnHit(Collider collider, Vector3 hitPoint)
    {
        GameObject hitObject = Projectile.FindHitObject(collider);
        if (!hitObject || m_hitList.Contains(hitObject)) return false;
        m_hitList.Add(hitObject);
        IDestructible destructible = hitObject.GetComponent<IDestructible>();
        if (destructible == null) return false;
        Character character = hitObject.GetComponent<Character>();
        if (character)
        {
            if (!m_hitCharacters) return false;
            if (character == m_owner && !m_hitOwner) return false;
            if (m_owner && !m_hitFriendly && !BaseAI.IsEnemy(m_owner, character)) return false;
        }
        else if (!m_hitProps) return false;
        HitData hit = new HitData { m_damage = m_damage, m_pushForce = m_attackForce, m_point = hitPoint, m_hitCollider = collider };
        hit.m_dir = (hitPoint - transform.position).normalized;
        hit.SetAttacker(m_owner);
        destructible.Damage(hit);
        return true;
    }
}

public class MovementDamage : MonoBehaviour
{
    public GameObject m_runDamageObject;
    public float m_speedTreshold = 6f;

    private Character m_character;

    private void Awake()
    {
        m_character = GetComponent<Character>();
        if (m_runDamageObject) m_runDamageObject.SetActive(false);
        Aoe aoe = m_runDamageObject ? m_runDamageObject.GetComponent<Aoe>() : null;
        if (aoe) aoe.Setup(m_character, Vector3.zero, 0f, null, null, null);
    }

    private void Update()
    {
        if (!m_runDamageObject || !m_character) return;
        bool on = m_character.IsRunning() && m_character.GetVelocity().magnitude > m_speedTreshold;
        if (m_runDamageObject.activeSelf != on) m_runDamageObject.SetActive(on);
    }
}

public class Destructible : MonoBehaviour, IDestructible
{
    public float m_health = 10f;
    public GameObject m_spawnWhenDestroyed;

    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview && m_nview.GetZDO() != null) m_nview.Register<HitData>("RPC_Damage", RPC_Damage);
    }

    public void Damage(HitData hit)
    {
        if (m_nview && m_nview.IsValid()) m_nview.InvokeRPC("RPC_Damage", hit);
    }

    private void RPC_Damage(long sender, HitData hit)
    {
        if (!m_nview.IsOwner()) return;
        // Subtracts raw damage with no damage modifiers and no minimum tool tier, both of which
        // Valheim's Destructible applies.
        float health = m_nview.GetZDO().GetFloat(ZDOVars.s_health, m_health) - hit.GetTotalDamage() - hit.m_damage.m_chop - hit.m_damage.m_pickaxe;
        m_nview.GetZDO().Set(ZDOVars.s_health, health);
        if (health > 0f) return;
        if (m_spawnWhenDestroyed) UnityEngine.Object.Instantiate(m_spawnWhenDestroyed, transform.position, transform.rotation);
        ZNetScene.instance.Destroy(gameObject);
    }
}

public class TreeBase : MonoBehaviour, IDestructible
{
    public float m_health = 40f;
    public GameObject m_logPrefab;

    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview && m_nview.GetZDO() != null) m_nview.Register<HitData>("RPC_Damage", RPC_Damage);
    }

    public void Damage(HitData hit)
    {
        if (m_nview && m_nview.IsValid()) m_nview.InvokeRPC("RPC_Damage", hit);
    }

    private void RPC_Damage(long sender, HitData hit)
    {
        if (!m_nview.IsOwner()) return;
        // Counts chop damage with no damage modifiers and no minimum tool tier check, both of
        // which Valheim's TreeBase applies.
        float health = m_nview.GetZDO().GetFloat(ZDOVars.s_health, m_health) - hit.m_damage.m_chop;
        m_nview.GetZDO().Set(ZDOVars.s_health, health);
        if (health > 0f) return;
        if (m_logPrefab) UnityEngine.Object.Instantiate(m_logPrefab, transform.position, transform.rotation);
        ZNetScene.instance.Destroy(gameObject);
    }
}

public class TreeLog : MonoBehaviour, IDestructible
{
    public float m_health = 60f;

    private ZNetView m_nview;
    private bool m_firstFrame = true;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview && m_nview.GetZDO() != null) m_nview.Register<HitData>("RPC_Damage", RPC_Damage);
    }

    private void FixedUpdate() { m_firstFrame = false; }

    public void Damage(HitData hit)
    {
        if (m_firstFrame || !m_nview || !m_nview.IsValid()) return;
        m_nview.InvokeRPC("RPC_Damage", hit);
    }

    private void RPC_Damage(long sender, HitData hit)
    {
        if (!m_nview.IsOwner()) return;
        float health = m_nview.GetZDO().GetFloat(ZDOVars.s_health, m_health) - hit.m_damage.m_chop - hit.m_damage.m_blunt;
        m_nview.GetZDO().Set(ZDOVars.s_health, health);
        if (health <= 0f) ZNetScene.instance.Destroy(gameObject);
    }
}
