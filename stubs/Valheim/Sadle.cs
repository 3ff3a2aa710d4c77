// Stand-in of the game Valheim: Sadle, the saddle on a tamed mount (riding control by its user, mount
// stamina, drowning, removing the saddle) and IDoodadController, what a player steers while riding.
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// A saddle on a tamed creature lets a player in range claim control: Interact sends the player's
/// user id, and the owner records it in the ZDO when no valid user holds it (or the same one asks),
/// resets controls, replies, then hands ownership to the sender, whose reply handler starts doodad
/// control and attaches the player. While riding, ApplyControlls sends a flattened look direction,
/// a speed and the ride skill to the owner, which stores them for UpdateRiding to move the creature
/// through MonsterAI, draining stamina when running or swimming and dropping to walk once stamina
/// is gone. Each FixedUpdate rechecks whether the recorded user is alive and within range; for a
/// tamed creature, the owner also regains stamina after a one-second pause following use and deals
/// drowning damage each second while the creature swims off the ground with no stamina. Removing
/// the saddle works only while no valid user holds it.
/// </summary>
public interface IDoodadController
{
    void OnUseStop(Player player);
    void ApplyControlls(Vector3 moveDir, Vector3 lookDir, bool run, bool autoRun, bool block);
    bool IsValid();
}

public class Sadle : MonoBehaviour, Interactable, Hoverable, IDoodadController
{
    private enum Speed { Stop, Walk, Run, Turn, NoChange }

    public string m_hoverText = "";
    public float m_maxUseRange = 10f;
    public Transform m_attachPoint;
    public Vector3 m_detachOffset = new Vector3(0f, 0.5f, 0f);
    public string m_attachAnimation = "attach_chair";
    public float m_maxStamina = 100f;
    public float m_runStaminaDrain = 10f;
    public float m_swimStaminaDrain = 10f;
    public float m_staminaRegen = 10f;
    public float m_staminaRegenHungry = 10f;
    public EffectList m_drownEffects = new EffectList();
    public Sprite m_mountIcon;

    private Vector3 m_controlDir = Vector3.zero;
    private Speed m_speed;
    private float m_rideSkill;
    private float m_staminaRegenTimer;
    private float m_drownDamageTimer;
    private Character m_character;
    private ZNetView m_nview;
    private Tameable m_tambable;
    private MonsterAI m_monsterAI;
    private bool m_haveValidUser;

    private void Awake()
    {
        m_character = gameObject.GetComponentInParent<Character>();
        m_nview = m_character ? m_character.GetComponent<ZNetView>() : null;
        m_tambable = gameObject.GetComponentInParent<Tameable>();
        m_monsterAI = gameObject.GetComponentInParent<MonsterAI>();
        if (!m_nview || m_nview.GetZDO() == null) return;
        m_nview.Register<long>("RequestControl", RPC_RequestControl);
        m_nview.Register<long>("ReleaseControl", RPC_ReleaseControl);
        m_nview.Register<bool>("RequestRespons", RPC_RequestRespons);
        m_nview.Register<Vector3>("RemoveSaddle", RPC_RemoveSaddle);
        m_nview.Register<Vector3, int, float>("Controls", RPC_Controls);
    }

    public bool IsValid() => this && m_nview && m_nview.IsValid();
    public Character GetCharacter() => m_character;
    public Tameable GetTameable() => m_tambable;
    public float GetRiderSkill() => m_rideSkill;

    private void FixedUpdate()
    {
        if (!m_nview || !m_nview.IsValid()) return;
        float dt = Time.fixedDeltaTime;
        CalculateHaveValidUser();
        if (!m_character.IsTamed()) return;
        if (m_nview.IsOwner())
        {
            UpdateStamina(dt);
            UpdateDrown(dt);
        }
    }

    // ---------------------------------------------------------------- stamina

    public void UpdateStamina(float dt)
    {
        m_staminaRegenTimer -= dt;
        if (m_staminaRegenTimer > 0f || m_character.InAttack() || m_character.IsSwimming()) return;
        bool hungry = m_tambable && m_tambable.IsHungry();
        float stamina = GetStamina();
        float max = GetMaxStamina();
        if (stamina >= max) return;
        float regen = hungry ? m_staminaRegenHungry : m_staminaRegen;
        stamina += (regen + (1f - stamina / max) * regen) * dt;
        SetStamina(Mathf.Min(stamina, max));
    }

    private void UseStamina(float v)
    {
        if (v == 0f || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        SetStamina(Mathf.Max(0f, GetStamina() - v));
        m_staminaRegenTimer = 1f;
    }

    private void SetStamina(float stamina) { m_nview.GetZDO().Set(ZDOVars.s_stamina, stamina); }
    public float GetStamina() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_stamina, GetMaxStamina()) : 0f;
    public float GetMaxStamina() => m_maxStamina;
    private bool HaveStamina(float amount = 0f) => GetStamina() > amount;

    private void UpdateDrown(float dt)
    {
        if (!m_character.IsSwimming() || m_character.IsOnGround() || HaveStamina())
        {
            m_drownDamageTimer = 0f;
            return;
        }
        m_drownDamageTimer += dt;
        if (m_drownDamageTimer < 1f) return;
        m_drownDamageTimer = 0f;
        HitData hit = new HitData();
        hit.m_damage.m_damage = Mathf.Ceil(m_character.GetMaxHealth() / 20f);
        hit.m_point = m_character.GetCenterPoint();
        hit.m_dir = Vector3.down;
        hit.m_pushForce = 10f;
        hit.m_hitType = HitData.HitType.Drowning;
        m_character.Damage(hit);
        m_drownEffects.Create(transform.position + Vector3.up * 0.5f, transform.rotation);
    }

    // ---------------------------------------------------------------- riding

    public bool UpdateRiding(float dt)
    {
        if (!isActiveAndEnabled || !m_character.IsTamed() || !HaveValidUser() || m_speed == Speed.Stop || m_controlDir.magnitude == 0f) return false;
        if (m_speed == Speed.Walk || m_speed == Speed.Run)
        {
            if (m_speed == Speed.Run && !HaveStamina()) m_speed = Speed.Walk;
            bool run = m_speed == Speed.Run;
            m_monsterAI.MoveTowards(m_controlDir, run);
            float drain = m_character.IsSwimming() ? m_swimStaminaDrain : run ? m_runStaminaDrain : 0f;
            UseStamina(drain * dt);
        }
        else if (m_speed == Speed.Turn)
        {
            m_monsterAI.StopMoving();
            m_character.SetLookDir(m_controlDir);
        }
        m_monsterAI.ResetRandomMovement();
        return true;
    }

    public void ApplyControlls(Vector3 moveDir, Vector3 lookDir, bool run, bool autoRun, bool block)
    {
        Player player = Player.m_localPlayer;
        float skill = player && player.GetSkills() ? player.GetSkills().GetSkillFactor(Skills.SkillType.Ride) : 0f;
        Speed speed = Speed.NoChange;
        Vector3 dir = Vector3.zero;
        if (block || moveDir.z > 0.5f || run)
        {
            Vector3 look = lookDir;
            look.y = 0f;
            dir = look.normalized;
        }
        if (run) speed = Speed.Run;
        else if (moveDir.z > 0.5f) speed = Speed.Walk;
        else if (moveDir.z < -0.5f) speed = Speed.Stop;
        else if (block) speed = Speed.Turn;
        m_nview.InvokeRPC("Controls", dir, (int)speed, skill);
    }

    private void RPC_Controls(long sender, Vector3 rideDir, int rideSpeed, float skill)
    {
        if (!m_nview.IsOwner()) return;
        m_rideSkill = skill;
        if (rideDir != Vector3.zero) m_controlDir = rideDir;
        if (rideSpeed == (int)Speed.NoChange)
        {
            if (m_speed == Speed.Turn) m_speed = Speed.Stop;
            return;
        }
        if (rideSpeed == (int)Speed.Turn && (m_speed == Speed.Walk || m_speed == Speed.Run)) return;
        m_speed = (Speed)rideSpeed;
    }

    private void ResetControlls()
    {
        m_controlDir = Vector3.zero;
        m_speed = Speed.Stop;
        m_rideSkill = 0f;
    }

    // ---------------------------------------------------------------- users

    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (repeat || !m_nview || !m_nview.IsValid() || !InUseDistance(character) || !m_character.IsTamed()) return false;
        Player player = character as Player;
        if (!player) return false;
        if (alt)
        {
            m_nview.InvokeRPC("RemoveSaddle", character.transform.position);
            return true;
        }
        m_nview.InvokeRPC("RequestControl", player.GetZDOID().UserID);
        return false;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    private void RPC_RequestControl(long sender, long playerID)
    {
        if (!m_nview.IsOwner()) return;
        CalculateHaveValidUser();
        if (GetUser() == playerID || !HaveValidUser())
        {
            m_nview.GetZDO().Set(ZDOVars.s_user, playerID);
            ResetControlls();
            m_nview.InvokeRPC(sender, "RequestRespons", true);
            m_nview.GetZDO().SetOwner(sender);
        }
        else m_nview.InvokeRPC(sender, "RequestRespons", false);
    }

    private void RPC_RequestRespons(long sender, bool granted)
    {
        Player player = Player.m_localPlayer;
        if (!player) return;
        if (!granted)
        {
            player.Message(MessageHud.MessageType.Center, "$msg_inuse");
            return;
        }
        player.StartDoodadControl(this);
        if (m_attachPoint) player.AttachStart(m_attachPoint, m_character.gameObject, false, false, true, m_attachAnimation, m_detachOffset);
    }

    public void OnUseStop(Player player)
    {
        if (!m_nview || !m_nview.IsValid()) return;
        m_nview.InvokeRPC("ReleaseControl", player.GetZDOID().UserID);
        if (m_attachPoint) player.AttachStop();
    }

    private void RPC_ReleaseControl(long sender, long playerID)
    {
        if (!m_nview.IsOwner() || GetUser() != playerID) return;
        m_nview.GetZDO().Set(ZDOVars.s_user, 0L);
        ResetControlls();
    }

    public void RPC_RemoveSaddle(long sender, Vector3 userPoint)
    {
        if (!m_nview.IsOwner() || HaveValidUser()) return;
        m_tambable.DropSaddle(userPoint);
    }

    private long GetUser() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetLong(ZDOVars.s_user, 0L) : 0L;

    private void CalculateHaveValidUser()
    {
        m_haveValidUser = false;
        long user = GetUser();
        if (user == 0L) return;
        foreach (Player player in Player.GetAllPlayers())
        {
            if (!player || player.GetZDOID().UserID != user) continue;
            m_haveValidUser = Vector3.Distance(player.transform.position, transform.position) < m_maxUseRange && !player.IsDead();
            return;
        }
    }

    public bool HaveValidUser() => m_haveValidUser;

    public bool InUseDistance(Humanoid human)
    {
        if (!human) return false;
        Vector3 point = m_attachPoint ? m_attachPoint.position : transform.position;
        return Vector3.Distance(human.transform.position, point) < m_maxUseRange;
    }

    public string GetHoverText()
    {
        if (!InUseDistance(Player.m_localPlayer)) return Localization.instance.Localize("<color=#888888>$piece_toofar</color>");
        return Localization.instance.Localize(m_hoverText + "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_use\n[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] $hud_saddle_remove");
    }

    public string GetHoverName() => Localization.instance.Localize(m_hoverText);
}
