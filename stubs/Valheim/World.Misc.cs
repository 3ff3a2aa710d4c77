// Stand-in of the game Valheim: the world around the creatures: ZoneSystem (ground and water level, global
// keys), Floating/LiquidType (water surface), Fish, SpawnSystem (instance counts), Pathfinding (agent
// settings), portals (TeleportWorld, TeleportWorldTrigger), PrivateArea (ward) and StaticTarget.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;

/// <summary>
/// Gives the test world flat ground and fixed water. ZoneSystem adds one box collider on Awake and
/// answers heights from a land/sea split at m_seaStartX, and Floating reads its water level.
/// Portals, wards and static targets keep static registries filled in Awake and emptied in
/// OnDestroy. Fish registers itself in OnEnable and leaves in OnDisable.
/// </summary>
public enum LiquidType { Water, Tar, All = 10 }

public class ZoneSystem : MonoBehaviour
{
    private static ZoneSystem s_instance;
    public static ZoneSystem instance => s_instance;

    public float m_waterLevel = 30f;
    /// <summary>Height of the flat land; the sea begins east of m_seaStartX.</summary>
    public float m_landHeight = 32f;
    public float m_seaFloor = 10f;
    public float m_seaStartX = 500f;

    private readonly HashSet<string> m_globalKeys = new HashSet<string>();

    private void Awake()
    {
        s_instance = this;
        GameObject terrain = new GameObject("Terrain");
        terrain.layer = Mathf.Max(0, LayerMask.NameToLayer("terrain"));
        terrain.transform.SetParent(transform, false);
        BoxCollider ground = terrain.AddComponent<BoxCollider>();
        ground.center = new Vector3(0f, m_landHeight - 5f, 0f);
        ground.size = new Vector3(m_seaStartX * 2f, 10f, m_seaStartX * 2f);
    }

    private void OnDestroy() { if (s_instance == this) s_instance = null; }

    /// <summary>
    /// The game reads terrain heights here; this stub is flat. For example, x = 600 is past
    /// m_seaStartX and gives the sea floor 10, while any x up to 500 gives the land height 32.
    /// </summary>
    public float GetGroundHeight(Vector3 p) => p.x > m_seaStartX ? m_seaFloor : m_landHeight;

    public bool GetSolidHeight(Vector3 p, out float height, out Vector3 normal, out GameObject go)
    {
        height = GetGroundHeight(p);
        normal = Vector3.up;
        go = null;
        return true;
    }

    /// <summary>
    /// No code in this stub adds to m_globalKeys, so every name reads false, unlike the game, where
    /// keys get set during play.
    /// </summary>
    public bool GetGlobalKey(string name) => m_globalKeys.Contains(name.ToLowerInvariant());
}

public static class Floating
{
    /// <summary>
    /// The position and waveFactor are ignored: every point gets m_waterLevel, or 30 with no
    /// ZoneSystem, whereas the game follows the wave surface of the water there.
    /// </summary>
    public static float GetLiquidLevel(Vector3 p, float waveFactor = 1f, LiquidType type = LiquidType.All)
    {
        if (type == LiquidType.Tar) return -10000f;
        return ZoneSystem.instance ? ZoneSystem.instance.m_waterLevel : 30f;
    }
}

public class Fish : MonoBehaviour, IMonoUpdater
{
    public float m_speed = 10f;
    public float m_height = 0.2f;
    public float m_swimRange = 20f;

    private static readonly List<IMonoUpdater> s_instances = new List<IMonoUpdater>();
    public static List<IMonoUpdater> Instances => s_instances;

    private ZNetView m_nview;
    private float m_inWater = -10000f;
    private Vector3 m_spawnPoint;
    private Vector3 m_goal;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_spawnPoint = transform.position;
        m_goal = transform.position;
    }

    private void OnEnable() { s_instances.Add(this); }
    private void OnDisable() { s_instances.Remove(this); }

    public bool IsOutOfWater() => m_inWater < transform.position.y - m_height;

    public void CustomFixedUpdate(float fixedDeltaTime)
    {
        if (!m_nview || !m_nview.IsValid()) return;
        m_inWater = Floating.GetLiquidLevel(transform.position, 1f, LiquidType.Water);
        if (IsOutOfWater() || !m_nview.IsOwner() || transform.parent) return;
        if (Vector3.Distance(transform.position, m_goal) < 0.5f)
        {
            Vector2 r = UnityEngine.Random.insideUnitCircle * m_swimRange;
            m_goal = m_spawnPoint + new Vector3(r.x, 0f, r.y);
            m_goal.y = Mathf.Min(m_goal.y, m_inWater - 0.5f);
        }
        transform.position = Vector3.MoveTowards(transform.position, m_goal, m_speed * 0.1f * fixedDeltaTime);
    }

    public void CustomUpdate(float deltaTime, float time) { }
}

public class SpawnSystem : MonoBehaviour
{
    public static int GetNrOfInstances(GameObject prefab, Vector3 center, float maxRange, bool eventCreaturesOnly = false, bool procreationOnly = false)
    {
        if (!prefab) return 0;
        string name = prefab.name;
        int count = 0;
        foreach (Character c in Character.GetAllCharacters())
        {
            if (!c || Utils.GetPrefabName(c.gameObject) != name) continue;
            if (maxRange > 0f && Vector3.Distance(center, c.transform.position) > maxRange) continue;
            if (eventCreaturesOnly)
            {
                MonsterAI ai = c.GetComponent<MonsterAI>();
                if (!ai || !ai.IsEventCreature()) continue;
            }
            if (procreationOnly)
            {
                Procreation p = c.GetComponent<Procreation>();
                if (p && !p.ReadyForProcreation()) continue;
            }
            count++;
        }
        return count;
    }
}

public class Pathfinding : MonoBehaviour
{
    public enum AgentType
    {
        None, Humanoid, TrollSize, HugeSize, HorseSize, HumanoidNoSwim, HumanoidAvoidWater, Fish, HumanoidBig, BigFish, GoblinBruteSize,
        HumanoidBigNoSwim, Abomination, SeekerQueen
    }

    public class AgentSettings
    {
        public NavMeshBuildSettings m_build;
        public bool m_canWalk = true;
        public bool m_avoidWater;
        public bool m_canSwim = true;
        public float m_swimDepth;
        public int m_areaMask = -1;

        public AgentSettings() { }
    }

    private static Pathfinding m_instance;
    public static Pathfinding instance => m_instance;

    private readonly List<AgentSettings> m_agentSettings = new List<AgentSettings>();

    private void Awake()
    {
        m_instance = this;
        SetupAgents();
    }

    private void OnDestroy() { if (m_instance == this) m_instance = null; }

    /// <summary>
    /// Only the per-type settings are stored; unlike the game, no navmesh is built for them.
    /// </summary>
    private void SetupAgents()
    {
        m_agentSettings.Clear();
        foreach (AgentType type in Enum.GetValues(typeof(AgentType)))
        {
            AgentSettings s = AddAgent(type, null);
            s.m_build.agentRadius = type == AgentType.TrollSize || type == AgentType.HugeSize || type == AgentType.HorseSize ? 1f : 0.4f;
            s.m_build.agentHeight = type == AgentType.TrollSize || type == AgentType.HugeSize ? 7f : 1.8f;
            if (type == AgentType.HumanoidNoSwim || type == AgentType.HumanoidBigNoSwim) s.m_canSwim = false;
            if (type == AgentType.HumanoidAvoidWater) s.m_avoidWater = true;
            if (type == AgentType.Fish || type == AgentType.BigFish) { s.m_canWalk = false; s.m_swimDepth = 0.5f; }
            if (type == AgentType.HorseSize) s.m_swimDepth = 1.3f;
        }
    }

    private AgentSettings AddAgent(AgentType type, AgentSettings copy = null)
    {
        while ((int)type + 1 > m_agentSettings.Count) m_agentSettings.Add(null);
        AgentSettings settings = new AgentSettings();
        if (copy != null)
        {
            settings.m_build = copy.m_build;
            settings.m_canWalk = copy.m_canWalk;
            settings.m_avoidWater = copy.m_avoidWater;
            settings.m_canSwim = copy.m_canSwim;
            settings.m_swimDepth = copy.m_swimDepth;
            settings.m_areaMask = copy.m_areaMask;
        }
        m_agentSettings[(int)type] = settings;
        return settings;
    }

    public AgentSettings GetSettings(AgentType type) => (int)type < m_agentSettings.Count ? m_agentSettings[(int)type] : null;
}

public class TeleportWorld : MonoBehaviour
{
    private static readonly int s_tag = "tag".GetStableHashCode();

    public float m_exitDistance = 1f;
    public bool m_allowAllItems;

    private ZNetView m_nview;
    private static readonly List<TeleportWorld> s_portals = new List<TeleportWorld>();

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        s_portals.Add(this);
    }

    private void OnDestroy() { s_portals.Remove(this); }

    public string GetText() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetString(s_tag, "") : "";

    /// <summary>
    /// Each call scans the live portals for one with the same tag text, instead of following the
    /// connection the game stores in the portal's ZDO.
    /// </summary>
    private TeleportWorld FindTarget()
    {
        string tag = GetText();
        foreach (TeleportWorld portal in s_portals)
            if (portal && portal != this && portal.GetText() == tag) return portal;
        return null;
    }

    public void Teleport(Player player)
    {
        TeleportWorld target = FindTarget();
        if (!target)
        {
            player.Message(MessageHud.MessageType.Center, "$msg_portal_noconnection");
            return;
        }
        if (!m_allowAllItems && !IsTeleportable(player))
        {
            player.Message(MessageHud.MessageType.Center, "$msg_noteleport");
            return;
        }
        Vector3 exit = target.transform.position + target.transform.forward * target.m_exitDistance + Vector3.up;
        player.TeleportTo(exit, target.transform.rotation, true);
    }

    private static bool IsTeleportable(Player player)
    {
        foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
            if (!item.m_shared.m_teleportable) return false;
        return true;
    }
}

public class TeleportWorldTrigger : MonoBehaviour
{
    private TeleportWorld m_teleportWorld;

    private void Awake()
    {
        m_teleportWorld = GetComponentInParent<TeleportWorld>();
    }

    private void OnTriggerEnter(Collider colliderIn)
    {
        Player player = colliderIn.GetComponentInParent<Player>();
        if (!player || Player.m_localPlayer != player) return;
        m_teleportWorld.Teleport(player);
    }
}

public class PrivateArea : MonoBehaviour
{
    private static readonly int s_permittedCount = "permitted".GetStableHashCode();

    public float m_radius = 10f;

    private static List<PrivateArea> m_allAreas = new List<PrivateArea>();
    private ZNetView m_nview;
    private Piece m_piece;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_piece = GetComponent<Piece>();
        m_allAreas.Add(this);
    }

    private void OnDestroy() { m_allAreas.Remove(this); }

    private bool IsEnabled() => m_nview && m_nview.IsValid() && m_nview.GetZDO().GetBool(ZDOVars.s_enabled, false);

    private bool IsInside(Vector3 point, float radius) => Utils.DistanceXZ(transform.position, point) < m_radius + radius;

    private bool IsPermitted(long playerID)
    {
        if (!m_nview || !m_nview.IsValid()) return false;
        ZDO zdo = m_nview.GetZDO();
        if (zdo.GetLong(ZDOVars.s_creator, 0L) == playerID) return true;
        int count = zdo.GetInt(s_permittedCount, 0);
        for (int i = 0; i < count; i++)
            if (zdo.GetLong("pu_id" + i, 0L) == playerID) return true;
        return false;
    }
}

public class StaticTarget : MonoBehaviour
{
    public bool m_primaryTarget;
    public bool m_randomTarget = true;

    private static readonly List<StaticTarget> s_targets = new List<StaticTarget>();

    private void Awake() { s_targets.Add(this); }
    private void OnDestroy() { s_targets.Remove(this); }

    public bool IsValidMonsterTarget() => isActiveAndEnabled && (m_primaryTarget || m_randomTarget);

    internal static StaticTarget FindClosest(Vector3 point, float range)
    {
        StaticTarget best = null;
        float bestDistance = range;
        foreach (StaticTarget t in s_targets)
        {
            if (!t || !t.IsValidMonsterTarget()) continue;
            float d = Vector3.Distance(t.transform.position, point);
            if (d < bestDistance) { best = t; bestDistance = d; }
        }
        return best;
    }
}
