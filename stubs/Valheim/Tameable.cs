// Stand-in of the game Valheim: Tameable, food taming (fed timer, remaining taming time, Tame), commands
// (follow/stay), naming, and the saddle (add, remove, drop as an item).
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Mimics Valheim's food taming, commands, renaming and saddle. While the creature is fed and calm,
/// the owner counts the saved remaining time down in three-second steps until Tame runs. Commands,
/// names and the saddle go through RPCs that write the creature's ZDO.
/// </summary>
public class Tameable : MonoBehaviour, Interactable, Hoverable, TextReceiver
{
    public float m_fedDuration = 30f;
    public float m_tamingTime = 1800f;
    public bool m_startsTamed;
    public EffectList m_tamedEffect = new EffectList();
    public EffectList m_sootheEffect = new EffectList();
    public EffectList m_petEffect = new EffectList();
    public bool m_commandable;
    public ItemDrop m_saddleItem;
    public Sadle m_saddle;
    public bool m_dropSaddleOnDeath = true;
    public Vector3 m_dropSaddleOffset = new Vector3(0f, 1f, 0f);
    public float m_dropItemVel = 5f;

    private ZNetView m_nview;
    private Character m_character;
    public MonsterAI m_monsterAI;
    private float m_lastPetTime;
    private float m_tamingTimer;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_character = GetComponent<Character>();
        m_monsterAI = GetComponent<MonsterAI>();
        if (m_monsterAI) m_monsterAI.m_onConsumedItem = (Action<ItemDrop>)Delegate.Combine(m_monsterAI.m_onConsumedItem, new Action<ItemDrop>(OnConsumedItem));
        if (m_character) m_character.m_onDeath = (Action)Delegate.Combine(m_character.m_onDeath, new Action(OnDeath));
        if (!m_nview || !m_nview.IsValid()) return;
        m_nview.Register<ZDOID, bool>("Command", RPC_Command);
        m_nview.Register<string, string>("SetName", RPC_SetName);
        m_nview.Register("AddSaddle", RPC_AddSaddle);
        m_nview.Register<bool>("SetSaddle", RPC_SetSaddle);
        if (m_saddle) SetSaddle(HaveSaddle());
        if (m_startsTamed && m_character && m_nview.IsOwner() && !m_character.IsTamed()) m_character.SetTamed(true);
    }

    private void Update()
    {
        if (!m_nview || !m_nview.IsValid()) return;
        m_tamingTimer += Time.deltaTime;
        if (m_tamingTimer >= 3f)
        {
            m_tamingTimer = 0f;
            TamingUpdate();
        }
        UpdateSavedFollowTarget();
    }

    // ---------------------------------------------------------------- taming

    public void TamingUpdate()
    {
        if (!m_nview.IsValid() || !m_nview.IsOwner() || IsTamed() || IsHungry() || m_monsterAI.IsAlerted()) return;
        m_monsterAI.SetDespawnInDay(false);
        m_monsterAI.SetEventCreature(false);
        DecreaseRemainingTime(3f);
        if (GetRemainingTime() <= 0f) Tame();
        else m_sootheEffect.Create(m_character.GetCenterPoint(), Quaternion.identity);
    }

    private void DecreaseRemainingTime(float time)
    {
        if (!m_nview.IsValid()) return;
        float remaining = GetRemainingTime() - time;
        if (remaining < 0f) remaining = 0f;
        m_nview.GetZDO().Set(ZDOVars.s_tameTimeLeft, remaining);
    }

    private float GetRemainingTime() => m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_tameTimeLeft, m_tamingTime) : 0f;

    public int GetTameness() => (int)((1f - Mathf.Clamp01(GetRemainingTime() / Mathf.Max(1f, m_tamingTime))) * 100f);

    public bool IsHungry()
    {
        if (!m_nview || !m_nview.IsValid() || !ZNet.instance) return false;
        DateTime last = new DateTime(m_nview.GetZDO().GetLong(ZDOVars.s_tameLastFeeding, 0L));
        return (ZNet.instance.GetTime() - last).TotalSeconds > m_fedDuration;
    }

    private void ResetFeedingTimer()
    {
        m_nview.GetZDO().Set(ZDOVars.s_tameLastFeeding, ZNet.instance.GetTime().Ticks);
    }

    private void OnConsumedItem(ItemDrop item)
    {
        if (IsHungry()) m_sootheEffect.Create(m_character.GetCenterPoint(), Quaternion.identity);
        ResetFeedingTimer();
    }

    public bool IsTamed() => m_character && m_character.IsTamed();

    public void Tame()
    {
        if (Game.instance) Game.instance.IncrementPlayerStat(PlayerStatType.CreatureTamed);
        if (!m_nview.IsValid() || !m_nview.IsOwner() || !m_character || IsTamed()) return;
        m_monsterAI.MakeTame();
        m_tamedEffect.Create(transform.position, transform.rotation);
        Player closest = Player.GetClosestPlayer(transform.position, 30f);
        if (closest) closest.Message(MessageHud.MessageType.Center, m_character.m_name + " $hud_tamedone");
    }

    public static void TameAllInArea(Vector3 point, float radius)
    {
        foreach (Character c in new List<Character>(Character.GetAllCharacters()))
        {
            if (!c || c.IsPlayer() || Vector3.Distance(c.transform.position, point) > radius) continue;
            Tameable tameable = c.GetComponent<Tameable>();
            if (tameable) tameable.Tame();
        }
    }

    // ---------------------------------------------------------------- commands and names

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (!m_nview.IsValid() || hold) return false;
        if (alt)
        {
            SetName();
            return true;
        }
        string hoverName = m_character.GetHoverName();
        if (!m_character.IsTamed() || Time.time - m_lastPetTime <= 1f) return false;
        m_lastPetTime = Time.time;
        m_petEffect.Create(m_character.GetCenterPoint(), Quaternion.identity);
        if (m_commandable) Command(user, true);
        else user.Message(MessageHud.MessageType.Center, hoverName + " $hud_tamelove");
        return true;
    }

    private void Command(Humanoid user, bool message)
    {
        m_nview.InvokeRPC("Command", user.GetZDOID(), message);
    }

    private void RPC_Command(long sender, ZDOID characterID, bool message)
    {
        Player player = GetPlayer(characterID);
        if (!player) return;
        if (m_monsterAI.GetFollowTarget())
        {
            m_monsterAI.SetFollowTarget(null);
            m_monsterAI.SetPatrolPoint();
            if (m_nview.IsOwner()) m_nview.GetZDO().Set(ZDOVars.s_follow, "");
            if (message) player.Message(MessageHud.MessageType.Center, GetHoverName() + " $hud_tamestay");
        }
        else
        {
            m_monsterAI.ResetPatrolPoint();
            m_monsterAI.SetFollowTarget(player.gameObject);
            if (m_nview.IsOwner()) m_nview.GetZDO().Set(ZDOVars.s_follow, player.GetPlayerName());
            if (message) player.Message(MessageHud.MessageType.Center, GetHoverName() + " $hud_tamefollow");
        }
    }

    private Player GetPlayer(ZDOID characterID)
    {
        GameObject go = ZNetScene.instance ? ZNetScene.instance.FindInstance(characterID) : null;
        return go ? go.GetComponent<Player>() : null;
    }

    private void UpdateSavedFollowTarget()
    {
        if (!m_monsterAI || m_monsterAI.GetFollowTarget() != null || !m_nview.IsOwner()) return;
        string name = m_nview.GetZDO().GetString(ZDOVars.s_follow, "");
        if (string.IsNullOrEmpty(name)) return;
        foreach (Player player in Player.GetAllPlayers())
        {
            if (player.GetPlayerName() != name) continue;
            Command(player, false);
            return;
        }
    }

    private void SetName()
    {
        if (!m_character.IsTamed()) return;
        if (TextInput.instance) TextInput.instance.RequestText(this, "$hud_rename", 10);
    }

    public string GetText() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetString(ZDOVars.s_tamedName, "") : "";

    public void SetText(string text)
    {
        if (m_nview && m_nview.IsValid()) m_nview.InvokeRPC("SetName", text, Player.m_localPlayer ? Player.m_localPlayer.GetPlayerID().ToString() : "");
    }

    private void RPC_SetName(long sender, string name, string authorId)
    {
        if (!m_nview.IsValid() || !m_nview.IsOwner() || !m_character.IsTamed()) return;
        m_nview.GetZDO().Set(ZDOVars.s_tamedName, name);
        m_nview.GetZDO().Set(ZDOVars.s_tamedNameAuthor, authorId);
    }

    // ---------------------------------------------------------------- hover

    public string GetHoverText()
    {
        if (!m_nview || !m_nview.IsValid()) return "";
        string text = Localization.instance.Localize(m_character.m_name);
        if (m_character.IsTamed())
        {
            text = GetHoverName() + Localization.instance.Localize(" ( $hud_tame, " + GetStatusString() + " )");
            text += Localization.instance.Localize("\n[<color=yellow><b>$KEY_Use</b></color>] $hud_pet");
            text += Localization.instance.Localize("\n[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] $hud_rename");
            return text;
        }
        int tameness = GetTameness();
        text += tameness <= 0 ? Localization.instance.Localize(" ( $hud_wild, " + GetStatusString() + " )") : Localization.instance.Localize(" ( $hud_tameness  " + tameness + "%, " + GetStatusString() + " )");
        return text;
    }

    public string GetHoverName()
    {
        if (!m_character.IsTamed()) return Localization.instance.Localize(m_character.m_name);
        string name = GetText();
        return name.Length > 0 ? name : Localization.instance.Localize(m_character.m_name);
    }

    public string GetStatusString()
    {
        if (m_monsterAI && m_monsterAI.IsAlerted()) return "$hud_tamefrightened";
        if (IsHungry()) return "$hud_tamehungry";
        return m_character.IsTamed() ? "$hud_tamehappy" : "$hud_tameinprogress";
    }

    // ---------------------------------------------------------------- saddle

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (!m_nview.IsValid() || m_saddleItem == null || !m_character.IsTamed()) return false;
        if (item.m_shared.m_name != m_saddleItem.m_itemData.m_shared.m_name) return false;
        if (HaveSaddle())
        {
            user.Message(MessageHud.MessageType.Center, GetHoverName() + " $hud_saddle_already");
            return true;
        }
        m_nview.InvokeRPC("AddSaddle");
        user.GetInventory().RemoveOneItem(item);
        user.Message(MessageHud.MessageType.Center, GetHoverName() + " $hud_saddle_ready");
        return true;
    }

    public bool HaveSaddle() => m_saddle != null && m_nview.IsValid() && m_nview.GetZDO().GetBool(ZDOVars.s_haveSaddleHash, false);

    private void RPC_AddSaddle(long sender)
    {
        if (!m_nview.IsOwner() || HaveSaddle()) return;
        m_nview.GetZDO().Set(ZDOVars.s_haveSaddleHash, true);
        m_nview.InvokeRPC(ZRoutedRpc.Everybody, "SetSaddle", true);
    }

    private void RPC_SetSaddle(long sender, bool enabled)
    {
        SetSaddle(enabled);
    }

    private void SetSaddle(bool enabled)
    {
        if (m_saddle) m_saddle.gameObject.SetActive(enabled);
    }

    public bool DropSaddle(Vector3 userPoint)
    {
        if (!HaveSaddle()) return false;
        m_nview.GetZDO().Set(ZDOVars.s_haveSaddleHash, false);
        m_nview.InvokeRPC(ZRoutedRpc.Everybody, "SetSaddle", false);
        Vector3 flyDirection = userPoint - transform.position;
        SpawnSaddle(flyDirection);
        return true;
    }

    private void SpawnSaddle(Vector3 flyDirection)
    {
        Rigidbody body = UnityEngine.Object.Instantiate(m_saddleItem.gameObject, transform.TransformPoint(m_dropSaddleOffset), Quaternion.identity).GetComponent<Rigidbody>();
        if (!body) return;
        Vector3 up = Vector3.up;
        if (flyDirection.magnitude > 0.1f)
        {
            flyDirection.y = 0f;
            flyDirection.Normalize();
            up += flyDirection;
        }
        body.AddForce(up * m_dropItemVel, ForceMode.VelocityChange);
    }

    private void OnDeath()
    {
        if (m_dropSaddleOnDeath && m_nview && m_nview.IsOwner() && HaveSaddle()) DropSaddle(transform.position);
    }
}
