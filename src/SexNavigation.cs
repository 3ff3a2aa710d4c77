/*
 * Maps a native navmesh agent type and a size factor to an enlarged agent type registered in the
 * Pathfinding singleton, so scaled-up creatures path with a wider and taller agent. Factors are
 * rounded up into tenths above 1. Each native type and tenth pair is created once through
 * reflection on Pathfinding's agent list and AddAgent, then cached. The cache is emptied when the
 * Pathfinding instance changes.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.AI;

namespace RenteNo
{
    internal static class SexNavigation
    {
        private static Pathfinding instance;
        private static readonly Dictionary<string, Pathfinding.AgentType> agents =
            new Dictionary<string, Pathfinding.AgentType>();

        internal static Pathfinding.AgentType Agent(Pathfinding.AgentType native, float factor)
        {
            // Factors of 1 or less, with a small tolerance, use the native agent.
            if (!Pathfinding.instance || factor <= 1.00001f) return native;
            if (instance != Pathfinding.instance) { instance = Pathfinding.instance; agents.Clear(); }
            // Example: factor 1.23 gives 0.22999*10 = 2.2999, which rounds up to 3. The multiplier
            // below becomes 1.3 and the key becomes "native:3". Rounding up keeps the agent at
            // least as large as the creature.
            int tenths = Mathf.CeilToInt((factor - 1.00001f) * 10f);
            string key = ((int)native) + ":" + tenths;
            Pathfinding.AgentType cached;
            if (agents.TryGetValue(key, out cached)) return cached;
            var list = (System.Collections.IList)AccessTools.Field(typeof(Pathfinding), "m_agentSettings").GetValue(instance);
            object original = list[(int)native];
            // The new agent id is the current list length, which is the slot the next added agent
            // takes.
            var next = (Pathfinding.AgentType)list.Count;
            object settings = AccessTools.Method(typeof(Pathfinding), "AddAgent").Invoke(instance, new object[] { next, original });
            var type = settings.GetType();
            var buildField = AccessTools.Field(type, "m_build");
            var build = (NavMeshBuildSettings)buildField.GetValue(settings);
            float multiplier = 1f + tenths * 0.1f;
            build.agentRadius *= multiplier;
            build.agentHeight *= multiplier;
            buildField.SetValue(settings, build);
            // Copies the walking, water, swimming and area-mask settings from the native agent, so
            // the enlarged agent moves over the same terrain.
            foreach (string name in new[] { "m_canWalk", "m_avoidWater", "m_canSwim", "m_swimDepth", "m_areaMask" })
            {
                var field = AccessTools.Field(type, name);
                field.SetValue(settings, field.GetValue(original));
            }
            agents[key] = next;
            return next;
        }
    }
}
