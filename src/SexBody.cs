/*
 * Scales an animal's body by a factor based on sex and maturity, while tracking its native scale.
 * SexBody remembers the last scale it applied, and a differing transform scale is treated as a new
 * native base. Refresh recomputes the factor and applies it to scale, navigation agent type and
 * saddle reach; OnDestroy restores them. SexScaleSync rewrites ZSyncTransform's OwnerSync and
 * ClientSync so network scale sync reads and writes the native base, not the scaled value.
 */
using HarmonyLib;
using System.Linq;
using UnityEngine;

namespace RenteNo;

internal sealed class SexBody : MonoBehaviour
{
	private Character animal;
	private Vector3 applied;
	private BaseAI ai;
	private Pathfinding.AgentType nativeAgent;
	private Sadle saddle;
	private float nativeAccess;
	private string trace = "";
	internal Vector3 NativeBase { get; private set; }
	internal float Factor { get; private set; } = 1f;

	/// <summary>
	/// A component qualifies if its species is listed in the taming traits, it has traits, or it
	/// already carries a SexBody.
	/// </summary>
	internal static bool Supported(Component c) => c && (
		Taming.SpeciesTraits.Species.Contains(AnimalSexState.Species(c)) ||
		AnimalSexState.Traits(c) || c.GetComponent<SexBody>());

	internal static SexBody Bind(Character c)
	{
		SexBody body = c.GetComponent<SexBody>();
		// An existing component is returned unchanged, keeping its captured native scale and
		// agent.
		if (body) return body;
		body = c.gameObject.AddComponent<SexBody>();
		body.animal = c;
		// The scale at binding is taken as native, and applied is set equal so no foreign change
		// is detected yet.
		body.NativeBase = body.applied = c.transform.localScale;
		body.ai = c.GetComponent<BaseAI>();
		if (body.ai) body.nativeAgent = body.ai.m_pathAgentType;
		return body;
	}

	internal void Refresh()
	{
		if (!animal) return;
		CaptureNativeChange();
		Growup growth = GetComponent<Growup>();
		double maturity = 1d;
		if (growth)
		{
			BaseAI baseAI = GetComponent<BaseAI>();
			// Maturity is time since spawn over grow time, e.g. 300 s of 600 gives 0.5; without
			// BaseAI or with zero grow time it is 0, and animals without Growup count as 1.
			maturity = baseAI && growth.m_growTime > 0f ? baseAI.GetTimeSinceSpawned().TotalSeconds / growth.m_growTime : 0d;
		}
		Factor = (float)SexScaleMath.Factor(
			AnimalSexState.Read(animal) == AnimalSex.Male && AnimalSexState.Mode(animal) == SexMode.MaleFemale,
			AnimalSexState.Mode(animal) == SexMode.Hermaphrodite,
			maturity,
			BearGenetics.MaleFactor.Value);
		applied = NativeBase * Factor;
		transform.localScale = applied;
		if (ai) ai.m_pathAgentType = SexNavigation.Agent(nativeAgent, Factor);
		Sadle currentSaddle = GetComponent<Tameable>()?.m_saddle;
		// The saddle's native reach is captured only when a new saddle appears, so repeated
		// refreshes scale the original range rather than an already scaled one.
		if (currentSaddle && currentSaddle != saddle)
		{
			saddle = currentSaddle;
			nativeAccess = currentSaddle.m_maxUseRange;
		}
		if (saddle) saddle.m_maxUseRange = nativeAccess * Factor;
		string summary = AnimalSexState.Read(animal) + ":" + AnimalSexState.Mode(animal) + ":" +
			NativeBase + ":" + Factor.ToString("F2");
		// Logs only when the summary changes, so repeated refreshes with the same state stay
		// quiet.
		if (BearGenetics.Trace.Value && trace != summary)
		{
			trace = summary;
			ZNetView view = animal.GetComponent<ZNetView>();
			Plugin.Info($"SIZE species={AnimalSexState.Species(animal)} ZDO={view?.GetZDO()?.m_uid} " +
				$"owner={view?.IsOwner()} base={NativeBase.ToString("G9")} maturity={maturity:0.000} " +
				$"sexFactor={Factor:0.000} applied={applied.ToString("G9")} agent={ai?.m_pathAgentType}; separate sex stat bonus, rider unparented");
		}
	}

	internal Vector3 CaptureNativeChange()
	{
		// A scale differing from the last applied one beyond a tiny tolerance was set by other
		// code and becomes the native base.
		if ((transform.localScale - applied).sqrMagnitude > 1e-10f) NativeBase = transform.localScale;
		return NativeBase;
	}

	internal void ReceiveNativeScale(Vector3 value)
	{
		NativeBase = value;
		applied = NativeBase * Factor;
		transform.localScale = applied;
	}

	private void OnDestroy()
	{
		// Restores the native scale only if the current scale is still the one applied here,
		// keeping any scale set elsewhere.
		if (transform && (transform.localScale - applied).sqrMagnitude < 1e-10f) transform.localScale = NativeBase;
		if (ai) ai.m_pathAgentType = nativeAgent;
		if (saddle) saddle.m_maxUseRange = nativeAccess;
	}
}

// ZSyncTransform reads and writes localScale; the managed sex scale is hidden
// from native delta capture and reapplied after native sync.
[HarmonyPatch]
internal static class SexScaleSync
{
	[HarmonyTargetMethods]
	private static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> Targets()
	{
		yield return AccessTools.Method(typeof(ZSyncTransform), "OwnerSync");
		yield return AccessTools.Method(typeof(ZSyncTransform), "ClientSync");
	}

	internal static Vector3 NativeScale(Transform transform)
	{
		SexBody body = transform.GetComponent<SexBody>();
		return body ? body.CaptureNativeChange() : transform.localScale;
	}

	internal static void NativeScale(Transform transform, Vector3 value)
	{
		SexBody body = transform.GetComponent<SexBody>();
		if (body) body.ReceiveNativeScale(value);
		else transform.localScale = value;
	}

	/// <summary>
	/// Replaces every localScale getter and setter call with the static NativeScale overloads; the
	/// transform already on the stack becomes their first argument.
	/// </summary>
	[HarmonyTranspiler]
	private static System.Collections.Generic.IEnumerable<CodeInstruction> Transpiler(
		System.Collections.Generic.IEnumerable<CodeInstruction> source, System.Reflection.MethodBase original)
	{
		int gets = 0, sets = 0;
		System.Reflection.MethodInfo getter = AccessTools.PropertyGetter(typeof(Transform), nameof(Transform.localScale));
		System.Reflection.MethodInfo setter = AccessTools.PropertySetter(typeof(Transform), nameof(Transform.localScale));
		foreach (CodeInstruction instruction in source)
		{
			if (instruction.Calls(getter))
			{
				instruction.opcode = System.Reflection.Emit.OpCodes.Call;
				instruction.operand = AccessTools.Method(typeof(SexScaleSync), nameof(NativeScale),
					new[] { typeof(Transform) });
				gets++;
			}
			else if (instruction.Calls(setter))
			{
				instruction.opcode = System.Reflection.Emit.OpCodes.Call;
				instruction.operand = AccessTools.Method(typeof(SexScaleSync), nameof(NativeScale),
					new[] { typeof(Transform), typeof(Vector3) });
				sets++;
			}
			yield return instruction;
		}
		// Expects two reads in each method and two writes only in ClientSync; any other count
		// throws, so the patch fails rather than syncing scaled values.
		if (gets != 2 || sets != (original.Name == "ClientSync" ? 2 : 0))
			throw new System.InvalidOperationException("Native scale sync contract changed: " + original.Name + " " + gets + "/" + sets);
	}
}
