/*
 * Runs after Character.Start and Humanoid.Start, and once configuration is ready and the creature
 * has a valid network view, sets up its sex state, body scale and stats, plus species-specific
 * state and appearance for deer, bears and asksvin.
 */
using HarmonyLib;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace RenteNo;

[HarmonyPatch]
internal static class InitialSexBody
{
	[HarmonyTargetMethods]
	private static IEnumerable<MethodBase> Targets()
	{
		yield return AccessTools.DeclaredMethod(typeof(Character), "Start");
		yield return AccessTools.DeclaredMethod(typeof(Humanoid), "Start");
	}

	[HarmonyPostfix]
	private static void Postfix(Character __instance)
	{
		if (!Plugin.ConfigReady || !SexBody.Supported(__instance)) return;
		ZNetView view = __instance.GetComponent<ZNetView>();
		// A missing or invalid view ends setup here, so the binding steps below only run on a
		// networked instance.
		if (!view || !view.IsValid()) return;
		AnimalSexState.Ensure(__instance);
		SexBody.Bind(__instance).Refresh();
		SexStats.Refresh(__instance);
		if (DeerState.IsDeer(__instance)) DeerState.Refresh(__instance);
		if (BearGenetics.IsBear(__instance))
			BearAppearance.Bind(__instance).Refresh(BearGenetics.Ensure(__instance));
		if (AsksvinVariants.IsAsksvin(__instance))
			AsksvinAppearance.Bind(__instance).Refresh(AsksvinVariants.Ensure(__instance));
	}
}
