using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace RenteNo;

/// <summary>
/// Follows MonsterAI.UpdateAI through the stage markers DiagnoseMonsterAIPhases places around its
/// decision calls. The AI instance is held only while the update runs; a failing update reports
/// the last stage it reached and the exception still propagates.
/// </summary>
[HarmonyPatch(typeof(MonsterAI), "UpdateAI")]
internal static class PlacementDiagnostics {
    private static string stage = "";
    private static MonsterAI traced;
    /// <summary>
    /// At most one report per minute of real time and six per session, so a failure repeated every
    /// frame cannot flood the log.
    /// </summary>
    private static int reports;
    private static float next;

    internal static bool TraceActive => traced != null;
    internal static string LastFailurePhase { get; private set; } = "";

    internal static void Stage(string name) => stage = name;

    [HarmonyPrefix]
    [HarmonyPriority(Priority.First)]
    private static void Prefix(MonsterAI __instance) { traced = __instance; stage = ""; }

    /// <summary>
    /// Runs on every exit, so the instance reference is dropped whether the update returned or
    /// threw. The exception is returned unchanged.
    /// </summary>
    [HarmonyFinalizer]
    private static Exception Finalizer(MonsterAI __instance, Exception __exception) {
        if (__exception != null) AIFailure(__instance, __exception);
        traced = null;
        return __exception;
    }

    internal static void AIFailure(MonsterAI ai, Exception error) {
        LastFailurePhase = stage;
        if (reports >= 6 || Time.realtimeSinceStartup < next) return;
        reports++;
        next = Time.realtimeSinceStartup + 60f;
        Plugin.Warn("AI FAILURE " + (ai ? Utils.GetPrefabName(ai.gameObject) : "destroyed AI") + " at '" + stage + "': " + error.GetType().Name + ": " + error.Message);
    }

    /// <summary>
    /// Called when a network session begins, so each session gets its own six reports.
    /// </summary>
    internal static void Reset() { stage = ""; LastFailurePhase = ""; traced = null; reports = 0; next = 0f; }

    /// <summary>
    /// Lists every patch on the method by kind, as owner:Class.Method@priority.
    /// </summary>
    internal static string Patches(MethodBase method) {
        var info = Harmony.GetPatchInfo(method);
        if (info == null) return "none";
        string Kind(string name, IEnumerable<Patch> patches) => name + "=[" + string.Join(", ", patches.Select(p => p.owner + ":" + p.PatchMethod.DeclaringType?.Name + "." + p.PatchMethod.Name + "@" + p.priority)) + "]";
        return Kind("prefixes", info.Prefixes) + " " + Kind("postfixes", info.Postfixes) + " " + Kind("transpilers", info.Transpilers) + " " + Kind("finalizers", info.Finalizers);
    }
}
