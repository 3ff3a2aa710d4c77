// Stand-in of the game Valheim: AnimalAI, the brain of shy animals (Deer, Hare): flee from enemies they
// sense, calm down after a while, otherwise wander.
using UnityEngine;

public class AnimalAI : BaseAI
{
    public float m_timeToSafe = 4f;

    private Character m_target;
    private float m_inDangerTimer;
    private float m_updateTargetTimer;

    protected override void Awake()
    {
        base.Awake();
        m_updateTargetTimer = Random.Range(0f, 2f);
    }

    public override bool UpdateAI(float dt)
    {
        if (!base.UpdateAI(dt)) return false;
        if (m_afraidOfFire && AvoidFire(dt, null, true)) return true;
        m_updateTargetTimer -= dt;
        if (m_updateTargetTimer <= 0f)
        {
            m_updateTargetTimer = Player.IsPlayerInRange(transform.position, 32f) ? 2f : 10f;
            Character enemy = FindEnemy();
            if (enemy)
            {
                m_target = enemy;
                m_inDangerTimer = 0f;
                SetAlerted(true);
            }
        }
        if (m_target && m_target.IsDead()) m_target = null;
        if (IsAlerted())
        {
            m_inDangerTimer += dt;
            if (m_inDangerTimer > m_timeToSafe)
            {
                m_target = null;
                SetAlerted(false);
            }
        }
        if (m_target)
        {
            Flee(dt, m_target.transform.position);
            return true;
        }
        IdleMovement(dt);
        return true;
    }

    public override Character GetTargetCreature() => m_target;

    public override void OnDamaged(float damage, Character attacker)
    {
        base.OnDamaged(damage, attacker);
        if (!attacker) return;
        m_target = attacker;
        m_inDangerTimer = 0f;
        SetAlerted(true);
    }
}
