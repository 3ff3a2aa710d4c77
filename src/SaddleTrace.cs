/*
 * Diagnostic logging gated by the SaddleTrace setting. Log writes one line per stage with the
 * animal's prefab, ZDO id and ownership. Patches lists the Harmony prefixes and postfixes on the
 * player and saddle interaction methods. A DropSaddle postfix reports the native drop result and
 * the stored saddle flag.
 */
using HarmonyLib;
using System.Linq;
using UnityEngine;

namespace RenteNo;

internal static class SaddleTrace
{
    internal static void Log(string stage, Sadle saddle, string detail)
    {
        // Nothing is written when tracing is off, the saddle is gone or its animal is unsupported,
        // so callers need no checks of their own.
        if (!Plugin.SaddleTrace.Value || !saddle || !MountInteractions.Supported(saddle)) return;
        Character animal = saddle.GetCharacter();
        // A missing view gives empty owner text and localOwner false instead of failing.
        ZNetView view = animal.GetComponent<ZNetView>();
        Plugin.Info($"SADDLE TRACE stage={stage} species={Utils.GetPrefabName(animal.gameObject)} id={animal.GetZDOID()} owner={view?.GetZDO()?.GetOwner()} localOwner={view && view.IsValid() && view.IsOwner()} {detail}");
    }

    internal static void Patches()
    {
        if (!Plugin.SaddleTrace.Value) return;
        foreach ((System.Type t, string m) in new[] {
            (typeof(Player), "Interact"), (typeof(Player), "FindHoverObject"),
            (typeof(Sadle), nameof(Sadle.Interact)), (typeof(Sadle), "RPC_RemoveSaddle") })
        {
            // For an unpatched method the info is null, and the null-conditional falls back to an
            // empty sequence, so both lists log as empty.
            HarmonyLib.Patches p = Harmony.GetPatchInfo(AccessTools.Method(t, m));
            Plugin.Info($"SADDLE PATCHES {t.Name}.{m} prefixes=" +
                string.Join(",", p?.Prefixes.Select(x => $"{x.owner}:{x.PatchMethod.Name}:{x.priority}") ?? Enumerable.Empty<string>()) +
                " postfixes=" + string.Join(",", p?.Postfixes.Select(x => $"{x.owner}:{x.PatchMethod.Name}") ?? Enumerable.Empty<string>()));
        }
    }
}

[HarmonyPatch(typeof(Tameable), nameof(Tameable.DropSaddle))]
internal static class TraceNativeRestitution
{
    [HarmonyPostfix] private static void Postfix(Tameable __instance, bool __result)
    {
        Character animal = __instance.GetComponent<Character>();
        // Only supported animals are traced, and the saddle flag is read straight from the ZDO
        // after the native drop ran.
        if (MountCapabilities.Supported(animal))
            SaddleTrace.Log("restitution", __instance.m_saddle,
                $"nativeDropResult={__result}; native single SpawnSaddle path; haveSaddleNow={animal.GetComponent<ZNetView>()?.GetZDO()?.GetBool(ZDOVars.s_haveSaddleHash, false)}");
    }
}
