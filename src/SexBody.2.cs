/*
 * Each animal gets one SexBody from Bind, which records its native scale, path agent type and,
 * later, its saddle use range. Refresh multiplies the native scale by a factor from sex, mode and
 * maturity, and adjusts the agent type and saddle range to match. OnDestroy restores those values.
 * The transpiler reroutes ZSyncTransform's localScale reads and writes through NativeScale, so
 * network sync carries the native scale while the local transform keeps the scaled one.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace RenteNo;

// Scales an animal by sex and maturity, remembering its native scale, path
// agent and saddle reach so they can be restored.
internal sealed class SexBody : MonoBehaviour
{
    private Character animal;
    /// <summary>
    /// The scale this component last wrote. When the transform holds a different scale, another
    /// code path changed it.
    /// </summary>
    private Vector3 applied;
    private BaseAI ai;
    private Pathfinding.AgentType nativeAgent;
    private Sadle saddle;
    private float nativeAccess;
    internal float Factor { get; private set; } = 1f;
    internal Vector3 NativeBase { get; private set; }
    private string trace = "";
    /// <summary>
    /// A component counts as supported by species list, by traits, or by already carrying a
    /// SexBody.
    /// </summary>
    internal static bool Supported(Component c) => c && (SpeciesTraits.Species.Contains(AnimalSexState.Species(c))
        || (bool)AnimalSexState.Traits(c) || c.GetComponent<SexBody>());
    internal static SexBody Bind(Character c)
    {
        SexBody current = c.GetComponent<SexBody>();
        // Binding twice returns the existing component, so the first captured native values are
        // kept.
        if (current) return current;
        SexBody body = c.gameObject.AddComponent<SexBody>();
        body.animal = c;
        body.NativeBase = body.applied = c.transform.localScale;
        body.ai = c.GetComponent<BaseAI>();
        if (body.ai) body.nativeAgent = body.ai.m_pathAgentType;
        return body;
    }

    internal void Refresh()
    {
        if (!animal) return;
        CaptureNativeChange();
        Growup growup = GetComponent<Growup>();
        double maturity = 1;
        if (growup)
        {
            BaseAI ai = GetComponent<BaseAI>();
            // Without a Growup the animal counts as grown. With one, maturity is seconds since
            // spawn divided by grow time, so 300 s of 600 gives 0.5. A missing AI or a zero grow
            // time gives 0.
            maturity = ai && growup.m_growTime > 0 ? ai.GetTimeSinceSpawned().TotalSeconds / growup.m_growTime : 0;
        }
        // Male scaling applies only in male/female mode, and hermaphrodite mode is passed as its
        // own flag.
        Factor = (float)SexScaleMath.Factor(AnimalSexState.Read(animal) == AnimalSex.Male
            && AnimalSexState.Mode(animal) == SexMode.MaleFemale, AnimalSexState.Mode(animal) == SexMode.Hermaphrodite,
            maturity, BearGenetics.MaleFactor.Value);
        // Scaling always starts from NativeBase rather than the current scale, so repeated
        // refreshes do not compound.
        applied = NativeBase * Factor;
        transform.localScale = applied;
        if (ai) ai.m_pathAgentType = SexNavigation.Agent(nativeAgent, Factor);
        Sadle current = GetComponent<Tameable>()?.m_saddle;
        // The range is captured once per saddle object, before scaling, so a new saddle starts
        // from its own unscaled value.
        if (current && current != saddle)
        {
            saddle = current;
            nativeAccess = current.m_maxUseRange;
        }
        // Example: a native range of 2 with factor 1.2 becomes 2.4.
        if (saddle) saddle.m_maxUseRange = nativeAccess * Factor;
        string state = AnimalSexState.Read(animal) + ":" + AnimalSexState.Mode(animal) + ":" + NativeBase + ":" + Factor.ToString("F2");
        // The size line is logged only when the state text changes, not on every refresh.
        if (BearGenetics.Trace.Value && trace != state)
        {
            trace = state;
            ZNetView view = animal.GetComponent<ZNetView>();
            Plugin.Info($"SIZE species={AnimalSexState.Species(animal)} ZDO={view?.GetZDO()?.m_uid} owner={view?.IsOwner()} " +
                $"base={NativeBase.ToString("G9")} maturity={maturity:0.000} sexFactor={Factor:0.000} applied={applied.ToString("G9")} agent={ai?.m_pathAgentType}; " +
                "separate sex stat bonus, rider unparented");
        }
    }

    internal Vector3 CaptureNativeChange()
    {
        // A squared difference above 1e-10 from the applied scale counts as a native change and
        // becomes the new base. If native code sets 1.5 while 1.32 was applied, NativeBase becomes
        // 1.5 and the next Refresh scales that.
        if ((transform.localScale - applied).sqrMagnitude > 0.0000000001f) NativeBase = transform.localScale;
        return NativeBase;
    }

    internal void ReceiveNativeScale(Vector3 value)
    {
        // Synced values are treated as native and are rescaled at once.
        NativeBase = value;
        applied = NativeBase * Factor;
        transform.localScale = applied;
    }

    private void OnDestroy()
    {
        // The native scale is restored only if the transform still holds this component's scale,
        // so another writer's change survives.
        if (transform && (transform.localScale - applied).sqrMagnitude < 0.0000000001f)
            transform.localScale = NativeBase;
        if (ai) ai.m_pathAgentType = nativeAgent;
        if (saddle) saddle.m_maxUseRange = nativeAccess;
    }
}

[HarmonyPatch]
internal static class SexScaleSync
{
    [HarmonyTargetMethods]
    private static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> Targets() => new[] {
        AccessTools.Method(typeof(ZSyncTransform), "OwnerSync"),
        AccessTools.Method(typeof(ZSyncTransform), "ClientSync") };

    /// <summary>
    /// Replaces the getter, so sync sends the native base instead of the scaled local value.
    /// </summary>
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

    [HarmonyTranspiler]
    private static IEnumerable<CodeInstruction> Transpiler(System.Collections.Generic.IEnumerable<CodeInstruction> source, System.Reflection.MethodBase original)
    {
        int get = 0, set = 0;
        var getter = AccessTools.PropertyGetter(typeof(Transform), "localScale");
        var setter = AccessTools.PropertySetter(typeof(Transform), "localScale");
        foreach (CodeInstruction i in source)
        {
            if (i.Calls(getter))
            {
                // The instance call becomes a static call that takes the Transform already on the
                // stack as its first argument.
                i.opcode = System.Reflection.Emit.OpCodes.Call;
                i.operand = AccessTools.Method(typeof(SexScaleSync), nameof(NativeScale), new[] { typeof(Transform) });
                get++;
            }
            else if (i.Calls(setter))
            {
                i.opcode = System.Reflection.Emit.OpCodes.Call;
                i.operand = AccessTools.Method(typeof(SexScaleSync), nameof(NativeScale), new[] { typeof(Transform), typeof(Vector3) });
                set++;
            }
            yield return i;
        }
        // Anything other than two reads in each method, plus two writes in ClientSync or none in
        // OwnerSync, throws, so a changed method body is not partly rerouted.
        if (get != 2 || set != (original.Name == "ClientSync" ? 2 : 0))
            throw new System.InvalidOperationException("Native scale sync contract changed: " + original.Name + " " + get + "/" + set);
    }
}
