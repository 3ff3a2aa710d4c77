/*
 * Inserts a diagnostic stage marker before and after selected AI calls inside MonsterAI.UpdateAI,
 * and leaves the method untouched when its instruction layout doesn't match the expected shape.
 * The transpiler first screens the whole method, then rebuilds the instruction list. Native
 * decides which calls get bracketed.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;

namespace RenteNo;

/// Runtime isolation aid: brackets the AI decision calls made by
/// MonsterAI.UpdateAI with diagnostic stage markers.
/// Annotation only; it never skips a call.
[HarmonyPatch(typeof(MonsterAI), "UpdateAI")]
internal static class DiagnoseMonsterAIPhases {
    /// <summary>
    /// Method names that qualify for bracketing; a call must also be declared on one of the four
    /// types checked in Native.
    /// </summary>
    private static readonly HashSet<string> names = new HashSet<string> {
        "UpdateAI", "UpdateSleep", "IsSleeping",
        "HuntPlayer", "SetAlerted", "UpdateTarget",
        "UpdateRiding", "MoveToWater", "MoveAwayAndDespawn",
        "AvoidFire", "UpdateConsumeItem", "SelectBestAttack",
        "Follow", "IdleMovement", "ChargeStop", "NamedFlee"
    };

    [HarmonyTranspiler]
    [HarmonyPriority(Priority.Last)]

    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions) {
        List<CodeInstruction> list = instructions.ToList();

        // The layout check below needs UpdateAI, UpdateTarget, UpdateRiding and SelectBestAttack
        // each called at least once; if any is absent, the original list is returned unchanged.
        MethodInfo[] calls = list.Where(Native).Select(i => (MethodInfo)i.operand).ToArray();
        // Exception blocks, tail calls and constrained calls mean the method
        // already has an unusual native AI layout; do not publish phase bounds.
        if (list.Any(i => i.blocks.Count > 0 || i.opcode == OpCodes.Tailcall || i.opcode == OpCodes.Constrained) || !(new[] { "UpdateAI", "UpdateTarget", "UpdateRiding", "SelectBestAttack" }).All(name => calls.Any(m => m.Name == name))) {
            Plugin.Info("AI phase annotation skipped: native call layout changed; reference diagnostics remain available.");
            return list;
        }

        MethodInfo stage = AccessTools.Method(typeof(PlacementDiagnostics), nameof(PlacementDiagnostics.Stage));
        var output = new List<CodeInstruction>();
        foreach (CodeInstruction instruction in list) {
            if (!Native(instruction)) { output.Add(instruction); continue; }
            var method = (MethodInfo)instruction.operand;
            string name = method.DeclaringType.Name + "." + method.Name;
            // For a matched MonsterAI.UpdateTarget call the output is: ldstr "call
            // MonsterAI.UpdateTarget", call Stage, the original call, ldstr "returned
            // MonsterAI.UpdateTarget", call Stage.
            var label = new CodeInstruction(OpCodes.Ldstr, "call " + name);
            // Branch labels move from the call to the marker, so jumps that targeted the call also
            // run the marker. Stage must take the string and leave nothing, because the call's
            // arguments (and later its result) sit beneath it.
            label.labels.AddRange(instruction.labels);
            instruction.labels.Clear();
            output.Add(label); output.Add(new CodeInstruction(OpCodes.Call, stage));
            output.Add(instruction);
            output.Add(new CodeInstruction(OpCodes.Ldstr, "returned " + name));
            output.Add(new CodeInstruction(OpCodes.Call, stage));
        }
        return output;

    }
    /// <summary>
    /// Matching is by simple name and exact declaring type, so every overload with a listed name
    /// qualifies, including calls made through callvirt.
    /// </summary>
    private static bool Native(CodeInstruction instruction) => (instruction.opcode == OpCodes.Call || instruction.opcode == OpCodes.Callvirt)
        && instruction.operand is MethodInfo m && names.Contains(m.Name)
        && (new[] { typeof(BaseAI), typeof(MonsterAI), typeof(Sadle), typeof(MountAi) }).Contains(m.DeclaringType);
}
