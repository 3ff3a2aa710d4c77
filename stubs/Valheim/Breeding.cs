// Stand-in of the game Valheim: Procreation (love points, pregnancy, birth), Growup (young become adults)
// and EggGrow (a warm egg hatches).
using System;
using System.Collections.Generic;
using UnityEngine;

public class Procreation : MonoBehaviour
{
    public float m_updateInterval = 10f;
    public float m_totalCheckRange = 10f;
    public int m_maxCreatures = 4;
    public float m_partnerCheckRange = 3f;
    public float m_pregnancyChance = 0.5f;
    public float m_pregnancyDuration = 10f;
    public int m_requiredLovePoints = 4;
    public GameObject m_offspring;
    public int m_minOffspringLevel;
    public float m_spawnOffset = 2f;
    public float m_spawnOffsetMax;
    public bool m_spawnRandomDirection;
    public GameObject m_seperatePartner;
    public EffectList m_birthEffects = new EffectList();
    public EffectList m_loveEffects = new EffectList();

    private GameObject m_myPrefab;
    private GameObject m_offspringPrefab;
    private ZNetView m_nview;
    private BaseAI m_baseAI;
    private Character m_character;
    private Tameable m_tameable;
    private float m_timer;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_baseAI = GetComponent<BaseAI>();
        m_character = GetComponent<Character>();
        m_tameable = GetComponent<Tameable>();
        m_timer = -UnityEngine.Random.Range(0f, m_updateInterval * 0.5f);
    }

    private void Update()
    {
        m_timer += Time.deltaTime;
        if (m_timer < m_updateInterval) return;
        m_timer = 0f;
        Procreate();
    }

    public void Procreate()
    {
        if (!m_nview.IsValid() || !m_nview.IsOwner() || !m_character.IsTamed()) return;
        if (m_offspringPrefab == null)
        {
            m_offspringPrefab = ZNetScene.instance.GetPrefab(Utils.GetPrefabName(m_offspring));
            m_myPrefab = ZNetScene.instance.GetPrefab(m_nview.GetZDO().GetPrefab());
        }
        if (IsPregnant())
        {
            if (!IsDue()) return;
            ResetPregnancy();
            Vector3 forward = transform.forward;
            if (m_spawnRandomDirection)
            {
                float angle = UnityEngine.Random.Range(0f, (float)Math.PI * 2f);
                forward = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
            }
            float offset = m_spawnOffsetMax > 0f ? UnityEngine.Random.Range(m_spawnOffset, m_spawnOffsetMax) : m_spawnOffset;
            GameObject child = UnityEngine.Object.Instantiate(m_offspringPrefab, transform.position - forward * offset, Quaternion.LookRotation(-transform.forward, Vector3.up));
            Character character = child.GetComponent<Character>();
            if (character)
            {
                character.SetTamed(m_character.IsTamed());
                character.SetLevel(Mathf.Max(m_minOffspringLevel, m_character.GetLevel()));
            }
            m_birthEffects.Create(child.transform.position, Quaternion.identity);
            return;
        }
        if (UnityEngine.Random.value <= m_pregnancyChance || m_baseAI.IsAlerted() || m_tameable.IsHungry()) return;
        int mine = SpawnSystem.GetNrOfInstances(m_myPrefab, transform.position, m_totalCheckRange, false, false);
        int young = SpawnSystem.GetNrOfInstances(m_offspringPrefab, transform.position, m_totalCheckRange, false, false);
        int partners = m_seperatePartner ? SpawnSystem.GetNrOfInstances(m_seperatePartner, transform.position, m_totalCheckRange, false, false) : 0;
        if (mine + young + partners >= m_maxCreatures) return;
        int ready = SpawnSystem.GetNrOfInstances(m_seperatePartner ? m_seperatePartner : m_myPrefab, transform.position, m_partnerCheckRange, false, true);
        if (ready < (m_seperatePartner ? 1 : 2)) return;
        m_loveEffects.Create(transform.position, transform.rotation);
        int lovePoints = m_nview.GetZDO().GetInt(ZDOVars.s_lovePoints, 0) + 1;
        m_nview.GetZDO().Set(ZDOVars.s_lovePoints, lovePoints, false);
        if (lovePoints < m_requiredLovePoints) return;
        m_nview.GetZDO().Set(ZDOVars.s_lovePoints, 0, false);
        MakePregnant();
    }

    public bool ReadyForProcreation() => m_character.IsTamed() && !IsPregnant() && !m_tameable.IsHungry();

    private void MakePregnant()
    {
        m_nview.GetZDO().Set(ZDOVars.s_pregnant, ZNet.instance.GetTime().Ticks);
    }

    private void ResetPregnancy()
    {
        m_nview.GetZDO().Set(ZDOVars.s_pregnant, 0L);
    }

    private bool IsDue()
    {
        long ticks = m_nview.GetZDO().GetLong(ZDOVars.s_pregnant, 0L);
        if (ticks == 0L) return false;
        return (ZNet.instance.GetTime() - new DateTime(ticks)).TotalSeconds > m_pregnancyDuration;
    }

    public bool IsPregnant() => m_nview.IsValid() && m_nview.GetZDO().GetLong(ZDOVars.s_pregnant, 0L) != 0L;

    public int GetLovePoints() => m_nview.IsValid() ? m_nview.GetZDO().GetInt(ZDOVars.s_lovePoints, 0) : 0;
}

public class Growup : MonoBehaviour
{
    public float m_growTime = 60f;
    public bool m_inheritTame = true;
    public GameObject m_grownPrefab;

    private BaseAI m_baseAI;
    private ZNetView m_nview;
    private float m_timer = -1f;

    private void Start()
    {
        m_baseAI = GetComponent<BaseAI>();
        m_nview = GetComponent<ZNetView>();
        m_timer = -UnityEngine.Random.Range(0f, 5f);
    }

    private void Update()
    {
        if (!m_nview) return;
        m_timer += Time.deltaTime;
        if (m_timer < 10f) return;
        m_timer = 0f;
        GrowUpdate();
    }

    private void GrowUpdate()
    {
        if (!m_nview.IsValid() || !m_nview.IsOwner() || !(m_baseAI.GetTimeSinceSpawned().TotalSeconds > m_growTime)) return;
        Character young = GetComponent<Character>();
        Character adult = UnityEngine.Object.Instantiate(m_grownPrefab, transform.position, transform.rotation).GetComponent<Character>();
        if (young && adult)
        {
            if (m_inheritTame) adult.SetTamed(young.IsTamed());
            adult.SetLevel(young.GetLevel());
        }
        ZNetScene.instance.Destroy(gameObject);
    }
}

public class EggGrow : MonoBehaviour, Hoverable
{
    private static readonly int s_growStart = "GrowStart".GetStableHashCode();

    public float m_growTime = 60f;
    public GameObject m_grownPrefab;
    public bool m_tamed;
    public float m_updateInterval = 5f;
    public bool m_requireNearbyFire = true;
    public bool m_requireUnderRoof = true;
    public EffectList m_hatchEffect = new EffectList();
    public GameObject m_growingObject;
    public GameObject m_notGrowingObject;

    private ZNetView m_nview;
    private ItemDrop m_item;
    private float m_timer;

    private void Start()
    {
        m_nview = GetComponent<ZNetView>();
        m_item = GetComponent<ItemDrop>();
    }

    private void Update()
    {
        if (!m_nview) return;
        m_timer += Time.deltaTime;
        if (m_timer < m_updateInterval) return;
        m_timer = 0f;
        GrowUpdate();
    }

    private void GrowUpdate()
    {
        if (!m_nview.IsValid() || !m_nview.IsOwner() || m_item.m_itemData.m_stack > 1) return;
        double now = ZNet.instance.GetTimeSeconds();
        float start = m_nview.GetZDO().GetFloat(s_growStart, 0f);
        if (CanGrow()) { if (start == 0f) start = (float)now; }
        else start = 0f;
        m_nview.GetZDO().Set(s_growStart, start);
        UpdateEffects(start);
        if (start <= 0f || now <= start + m_growTime) return;
        Character c = UnityEngine.Object.Instantiate(m_grownPrefab, transform.position, transform.rotation).GetComponent<Character>();
        m_hatchEffect.Create(transform.position, transform.rotation);
        if (c)
        {
            c.SetTamed(m_tamed);
            c.SetLevel(m_item.m_itemData.m_quality);
        }
        ZNetScene.instance.Destroy(gameObject);
    }

    private bool CanGrow()
    {
        if (m_item.m_itemData.m_stack > 1) return false;
        // m_requireUnderRoof is never read, so in this stub heat alone lets a single egg grow,
        // unlike Valheim, where that flag also makes the egg need a roof over it before it warms.
        return !m_requireNearbyFire || EffectArea.IsPointInsideArea(transform.position, EffectArea.Type.Heat, 0.5f);
    }

    private void UpdateEffects(float start)
    {
        if (m_growingObject) m_growingObject.SetActive(start > 0f);
        if (m_notGrowingObject) m_notGrowingObject.SetActive(start <= 0f);
    }

    public string GetHoverText()
    {
        if (!m_item) return "";
        if (!m_nview || !m_nview.IsValid()) return m_item.GetHoverText();
        bool warm = m_nview.GetZDO().GetFloat(s_growStart, 0f) > 0f;
        string state = m_item.m_itemData.m_stack > 1 ? "$item_chicken_egg_stacked" : warm ? "$item_chicken_egg_warm" : "$item_chicken_egg_cold";
        string text = m_item.GetHoverText();
        int cut = text.IndexOf('\n');
        return cut > 0 ? text.Substring(0, cut) + " " + Localization.instance.Localize(state) + text.Substring(cut) : text + "\n" + Localization.instance.Localize(state);
    }

    public string GetHoverName() => m_item ? m_item.GetHoverName() : "";
}
