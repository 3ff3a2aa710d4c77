// Stand-in of the game Valheim: EffectList (spawns effect prefabs), TimedDestruction (removes a spawned
// effect after a while), EffectArea (fire, heat and no-monster areas) and LevelEffects (the star level look
// of a creature: scale, tinted material, enabled parts).
using System;
using System.Collections.Generic;
using UnityEngine;

[Serializable]
public class EffectList
{
    [Serializable]
    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
        public int m_variant = -1;
        public bool m_attach;
        public bool m_inheritParentRotation;
        public bool m_randomRotation;
        public bool m_scale;
        public string m_childTransform = "";
    }

    public EffectData[] m_effectPrefabs = Array.Empty<EffectData>();

    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1, ZDOID zdoid = default)
    {
        List<GameObject> created = new List<GameObject>();
        foreach (EffectData effect in m_effectPrefabs ?? Array.Empty<EffectData>())
        {
            if (effect == null || !effect.m_enabled || !effect.m_prefab) continue;
            if (variant >= 0 && effect.m_variant >= 0 && variant != effect.m_variant) continue;
            Transform parent = baseParent;
            Vector3 pos = basePos;
            Quaternion rot = baseRot;
            if (parent && !string.IsNullOrEmpty(effect.m_childTransform))
            {
                Transform child = Utils.FindChild(parent, effect.m_childTransform);
                if (child) { parent = child; pos = child.position; }
            }
            if (parent && effect.m_inheritParentRotation) rot = parent.rotation;
            if (effect.m_randomRotation) rot = Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f);
            GameObject go = UnityEngine.Object.Instantiate(effect.m_prefab, pos, rot);
            if (effect.m_scale) go.transform.localScale = effect.m_prefab.transform.localScale * scale;
            if (effect.m_attach && parent) go.transform.SetParent(parent, true);
            created.Add(go);
        }
        return created.ToArray();
    }
}

public class TimedDestruction : MonoBehaviour
{
    public float m_timeout = 1f;
    private float m_time;

    private void Update()
    {
        m_time += Time.deltaTime;
        if (m_time < m_timeout) return;
        ZNetView view = GetComponent<ZNetView>();
        if (view && view.IsValid() && ZNetScene.instance) ZNetScene.instance.Destroy(gameObject);
        else Destroy(gameObject);
    }
}

public class EffectArea : MonoBehaviour
{
    [Flags]
    public enum Type
    {
        None = 0, Heat = 1, Fire = 2, PlayerBase = 4, Burning = 8, Teleport = 0x10, NoMonsters = 0x20, WarmCozyArea = 0x40, PrivateProperty = 0x80
    }

    public Type m_type;

    private static readonly List<EffectArea> m_allAreas = new List<EffectArea>();
    private Collider m_collider;

    private void Awake()
    {
        m_collider = GetComponent<Collider>();
        m_allAreas.Add(this);
    }

    private void OnDestroy() { m_allAreas.Remove(this); }

    private float Radius()
    {
        Vector3 s = transform.lossyScale;
        float scale = Mathf.Max(Mathf.Abs(s.x), Mathf.Max(Mathf.Abs(s.y), Mathf.Abs(s.z)));
        if (m_collider is SphereCollider sphere) return sphere.radius * scale;
        if (m_collider) return m_collider.bounds.extents.magnitude;
        return 1f;
    }

    private bool Covers(Vector3 point, float radius)
    {
        if (!isActiveAndEnabled || m_collider && !m_collider.enabled) return false;
        Vector3 center = m_collider is SphereCollider sphere ? transform.TransformPoint(sphere.center) : m_collider ? m_collider.bounds.center : transform.position;
        return Vector3.Distance(center, point) <= Radius() + radius;
    }

    /// <summary>
    /// Measures the distance from each area's center against a radius, while Valheim finds areas by
    /// physics overlap with their trigger colliders, so odd-shaped areas match differently here.
    /// </summary>
    public static EffectArea IsPointInsideArea(Vector3 p, Type type, float radius = 0f)
    {
        foreach (EffectArea area in m_allAreas)
            if (area && (area.m_type & type) != 0 && area.Covers(p, radius)) return area;
        return null;
    }

    public static EffectArea IsPointCloseToNoMonsterArea(Vector3 p)
    {
        foreach (EffectArea area in m_allAreas)
            if (area && (area.m_type & Type.NoMonsters) != 0 && area.Covers(p, 1f)) return area;
        return null;
    }
}

public class LevelEffects : MonoBehaviour
{
    [Serializable]
    public class LevelSetup
    {
        public float m_scale = 1f;
        public float m_hue;
        public float m_saturation;
        public float m_value;
        public bool m_setEmissiveColor;
        public Color m_emissiveColor = Color.white;
        public GameObject m_enableObject;
    }

    public Renderer m_mainRender;
    public GameObject m_baseEnableObject;
    public List<LevelSetup> m_levelSetups = new List<LevelSetup>();

    private static Dictionary<string, Material> m_materials = new Dictionary<string, Material>();
    private Character m_character;

    private void Start()
    {
        m_character = GetComponentInParent<Character>();
        if (!m_character) return;
        m_character.m_onLevelSet = (Action<int>)Delegate.Combine(m_character.m_onLevelSet, new Action<int>(OnLevelSet));
        SetupLevelVisualization(m_character.GetLevel());
    }

    private void OnLevelSet(int level)
    {
        SetupLevelVisualization(level);
    }

    public void SetupLevelVisualization(int level)
    {
        if (level <= 1 || m_levelSetups.Count < level - 1) return;
        LevelSetup setup = m_levelSetups[level - 2];
        transform.localScale = new Vector3(setup.m_scale, setup.m_scale, setup.m_scale);
        if (m_mainRender)
        {
            string key = Utils.GetPrefabName(m_character.gameObject) + level;
            Material[] materials = m_mainRender.sharedMaterials;
            if (materials.Length > 0)
            {
                if (!m_materials.TryGetValue(key, out Material material))
                {
                    material = new Material(materials[0]);
                    material.SetFloat("_Hue", setup.m_hue);
                    material.SetFloat("_Saturation", setup.m_saturation);
                    material.SetFloat("_Value", setup.m_value);
                    if (setup.m_setEmissiveColor) material.SetColor("_EmissionColor", setup.m_emissiveColor);
                    m_materials[key] = material;
                }
                materials[0] = material;
                m_mainRender.sharedMaterials = materials;
            }
        }
        if (m_baseEnableObject != null) m_baseEnableObject.SetActive(false);
        if (setup.m_enableObject != null) setup.m_enableObject.SetActive(true);
    }

    public void GetColorChanges(out float hue, out float saturation, out float value)
    {
        int level = m_character ? m_character.GetLevel() : 1;
        if (level <= 1 || m_levelSetups.Count < level - 1)
        {
            hue = 0f;
            saturation = 0f;
            value = 0f;
            return;
        }
        LevelSetup setup = m_levelSetups[level - 2];
        hue = setup.m_hue;
        saturation = setup.m_saturation;
        value = setup.m_value;
    }
}
