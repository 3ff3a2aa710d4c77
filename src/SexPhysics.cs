/*
 * Gives enlarged animals a matching navigation agent and height. Agent clones the native agent
 * settings into new pathfinding agent types with radius and height grown in 10% steps, cached per
 * native type and step. SexHeight multiplies Character.GetHeight by the body factor.
 */
using HarmonyLib;
using System.Collections.Generic;
using UnityEngine;

namespace RenteNo;

internal static class SexNavigation
{
	private static Pathfinding instance;
	private static readonly Dictionary<string, Pathfinding.AgentType> agents = new Dictionary<string, Pathfinding.AgentType>();

	internal static Pathfinding.AgentType Agent(Pathfinding.AgentType native, float factor)
	{
		// Factors at or below one keep the native agent; the cache is cleared whenever Pathfinding
		// is replaced.
		if (!Pathfinding.instance || factor <= 1.00001f) return native;
		if (instance != Pathfinding.instance) { instance = Pathfinding.instance; agents.Clear(); }
		// Factors round up to tenths above one: 1.23 gives bucket 3 and multiplier 1.3, so size is
		// never understated.
		int bucket = Mathf.CeilToInt((factor - 1.00001f) * 10f);
		string key = ((int)native) + ":" + bucket;
		if (agents.TryGetValue(key, out Pathfinding.AgentType cached)) return cached;
		System.Collections.IList settings =
			(System.Collections.IList)AccessTools.Field(typeof(Pathfinding), "m_agentSettings").GetValue(instance);
		object source = settings[(int)native];
		// The new agent type takes the next index after the existing settings.
		Pathfinding.AgentType result = (Pathfinding.AgentType)settings.Count;
		object settingsObject = AccessTools.Method(typeof(Pathfinding), "AddAgent")
			.Invoke(instance, new object[] { result, source });
		System.Type type = settingsObject.GetType();
		System.Reflection.FieldInfo buildField = AccessTools.Field(type, "m_build");
		UnityEngine.AI.NavMeshBuildSettings build =
			(UnityEngine.AI.NavMeshBuildSettings)buildField.GetValue(settingsObject);
		float multiplier = 1f + bucket * 0.1f;
		build.agentRadius *= multiplier;
		build.agentHeight *= multiplier;
		buildField.SetValue(settingsObject, build);
		// Movement capabilities are copied from the native agent, so only size differs.
		string[] capabilities = { "m_canWalk", "m_avoidWater", "m_canSwim", "m_swimDepth", "m_areaMask" };
		foreach (string name in capabilities)
		{
			System.Reflection.FieldInfo field = AccessTools.Field(type, name);
			field.SetValue(settingsObject, field.GetValue(source));
		}
		agents[key] = result;
		return result;
	}
}

[HarmonyPatch(typeof(Character), "GetHeight")]
internal static class SexHeight
{
	[HarmonyPostfix]
	private static void Postfix(Character __instance, ref float __result)
	{
		SexBody body = __instance.GetComponent<SexBody>();
		if (body) __result *= body.Factor;
	}
}
