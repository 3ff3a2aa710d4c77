// Stand-in of the game Valheim: the parts a creature or player carries: Skills, SEMan (status effects),
// VisEquipment, CharacterAnimEvent, CharacterDrop (loot on death), ZSyncAnimation (animator state shared
// through the ZDO) and ZSyncTransform (position, rotation and scale shared through the ZDO).
using System;
using System.Collections.Generic;
using UnityEngine;

public class Skills : MonoBehaviour
{
    public enum SkillType
    {
        None = 0, Swords = 1, Knives = 2, Clubs = 3, Polearms = 4, Spears = 5, Blocking = 6, Axes = 7, Bows = 8, ElementalMagic = 9, BloodMagic = 10,
        Unarmed = 11, Pickaxes = 12, WoodCutting = 13, Crossbows = 14, Jump = 100, Sneak = 101, Run = 102, Swim = 103, Fishing = 104, Cooking = 105,
        Farming = 106, Crafting = 107, Dodge = 108, Ride = 110, All = 999
    }

    private Player m_player;
    /// <summary>
    /// Nothing fills these levels, so every skill reads level 0 and factor 0 here, whereas
    /// Valheim's Skills hold the player's saved levels.
    /// </summary>
    private readonly Dictionary<SkillType, float> m_levels = new Dictionary<SkillType, float>();

    private void Awake() { m_player = GetComponent<Player>(); }

    public float GetSkillLevel(SkillType skill) => m_levels.TryGetValue(skill, out float level) ? level : 0f;
    public float GetSkillFactor(SkillType skill) => Mathf.Clamp01(GetSkillLevel(skill) / 100f);
}

public class SEMan
{

    /// <summary>
    /// Empty in this stub: no status effects are kept, unlike Valheim's SEMan, which adds, updates
    /// and removes them for the character.
    /// </summary>
    public SEMan(Character character, ZNetView nview)
    {
    }
}

/// <summary>
/// Empty in this stub: no equipped items are shown, unlike Valheim's VisEquipment, which attaches
/// item models to the character.
/// </summary>
public class VisEquipment : MonoBehaviour
{
}

public class CharacterAnimEvent : MonoBehaviour
{
}

public class CharacterDrop : MonoBehaviour
{
    [Serializable]
    public class Drop
    {
        public GameObject m_prefab;
        public int m_amountMin = 1;
        public int m_amountMax = 1;
        public float m_chance = 1f;
        public bool m_levelMultiplier = true;
    }

    public Vector3 m_spawnOffset = Vector3.zero;
    public List<Drop> m_drops = new List<Drop>();

    private Character m_character;

    private void Awake() { m_character = GetComponent<Character>(); }

    public void OnDeath()
    {
        int level = m_character ? m_character.GetLevel() : 1;
        foreach (Drop drop in m_drops)
        {
            if (!drop.m_prefab || UnityEngine.Random.value > drop.m_chance) continue;
            int amount = UnityEngine.Random.Range(drop.m_amountMin, drop.m_amountMax + 1);
            if (drop.m_levelMultiplier) amount *= Mathf.Max(1, (int)Mathf.Pow(2f, level - 1));
            for (int i = 0; i < amount; i++)
            {
                Vector2 r = UnityEngine.Random.insideUnitCircle * 0.5f;
                UnityEngine.Object.Instantiate(drop.m_prefab, transform.position + m_spawnOffset + new Vector3(r.x, 0.5f, r.y), Quaternion.identity);
            }
        }
    }
}

public class ZSyncAnimation : MonoBehaviour
{
    private static readonly int s_sitting = GetHash("sitting");

    private ZNetView m_nview;
    private Animator m_animator;
    private readonly HashSet<string> m_parameters = new HashSet<string>();
    private readonly Dictionary<int, bool> m_bools = new Dictionary<int, bool>();
    private readonly Dictionary<int, float> m_floats = new Dictionary<int, float>();
    private readonly Dictionary<int, string> m_names = new Dictionary<int, string>();
    private readonly HashSet<int> m_sittingBools = new HashSet<int>();

    public static int GetHash(string name) => Animator.StringToHash(name);

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_animator = GetComponentInChildren<Animator>();
        if (m_animator) foreach (AnimatorControllerParameter p in m_animator.parameters) m_parameters.Add(p.name);
        if (m_nview && m_nview.GetZDO() != null) m_nview.Register<string>("SetTrigger", RPC_SetTrigger);
    }

    /// <summary>The tag hash of the state the animator is in: "sitting" while an attach pose is held.</summary>
    public int GetNextOrCurrentAnimHash()
    {
        foreach (int hash in m_sittingBools)
            if (m_bools.TryGetValue(hash, out bool on) && on) return s_sitting;
        return m_animator && m_animator.runtimeAnimatorController ? m_animator.GetCurrentAnimatorStateInfo(0).tagHash : 0;
    }

    public void SetBool(string name, bool value)
    {
        int hash = GetHash(name);
        m_names[hash] = name;
        if (name.StartsWith("attach", StringComparison.Ordinal) || name == "sitting") m_sittingBools.Add(hash);
        SetBool(hash, value);
    }

    /// <summary>
    /// Keeps bools and floats only in local dictionaries, while Valheim's ZSyncAnimation also
    /// writes them to the ZDO so other clients see them.
    /// </summary>
    public void SetBool(int hash, bool value)
    {
        m_bools[hash] = value;
        if (m_animator && m_names.TryGetValue(hash, out string name) && m_parameters.Contains(name))
        {
            m_animator.SetBool(name, value);
            if (m_sittingBools.Contains(hash)) m_animator.Play(value ? name : "Idle");
        }
    }

    public void SetFloat(string name, float value)
    {
        m_names[GetHash(name)] = name;
        SetFloat(GetHash(name), value);
    }

    public void SetFloat(int hash, float value)
    {
        m_floats[hash] = value;
        if (m_animator && m_names.TryGetValue(hash, out string name) && m_parameters.Contains(name)) m_animator.SetFloat(name, value);
    }

    public void SetTrigger(string name)
    {
        if (m_nview && m_nview.IsValid()) m_nview.InvokeRPC(ZRoutedRpc.Everybody, "SetTrigger", name);
        else RPC_SetTrigger(0L, name);
    }

    private void RPC_SetTrigger(long sender, string name)
    {
        if (m_animator && m_parameters.Contains(name)) m_animator.SetTrigger(name);
    }
}

public class ZSyncTransform : MonoBehaviour
{
    public bool m_syncPosition = true;
    public bool m_syncRotation = true;
    public bool m_syncScale;

    private ZNetView m_nview;
    private Vector3 m_lastScale = Vector3.one;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    private void LateUpdate()
    {
        if (!m_nview || !m_nview.IsValid()) return;
        if (m_nview.IsOwner()) OwnerSync();
        else ClientSync();
    }

    private void OwnerSync()
    {
        ZDO zdo = m_nview.GetZDO();
        if (m_syncPosition) zdo.SetPosition(transform.position);
        if (m_syncRotation) zdo.SetRotation(transform.rotation);
        if (!m_syncScale || transform.localScale == m_lastScale) return;
        m_lastScale = transform.localScale;
        if (Mathf.Approximately(m_lastScale.x, m_lastScale.y) && Mathf.Approximately(m_lastScale.x, m_lastScale.z)) zdo.Set(ZDOVars.s_scaleScalarHash, m_lastScale.x);
        else zdo.Set(ZDOVars.s_scaleHash, m_lastScale);
    }

    private void ClientSync()
    {
        ZDO zdo = m_nview.GetZDO();
        if (m_syncPosition) transform.position = Vector3.Lerp(transform.position, zdo.GetPosition(), 0.5f);
        if (m_syncRotation) transform.rotation = Quaternion.Slerp(transform.rotation, zdo.GetRotation(), 0.5f);
        if (!m_syncScale) return;
        Vector3 scale = zdo.GetVec3(ZDOVars.s_scaleHash, Vector3.zero);
        if (scale != Vector3.zero) transform.localScale = scale;
        else
        {
            float s = zdo.GetFloat(ZDOVars.s_scaleScalarHash, transform.localScale.x);
            if (!Mathf.Approximately(s, transform.localScale.x)) transform.localScale = new Vector3(s, s, s);
        }
    }
}
