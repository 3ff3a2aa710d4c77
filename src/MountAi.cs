/*
 * Adjusts and traces the AI of supported mounts. A transpiler turns the eight native Flee calls in
 * MonsterAI.UpdateAI into NamedFlee, which sets a thread-static branch label, records it and then
 * calls the original Flee. The Flee prefix sees that label and skips its own heuristic guess.
 * Saddle patches zero two private attack timers while a mount is ridden and after the rider
 * leaves. Tick logs each mount's AI state when it changes.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace RenteNo;

internal static class MountAi
{
    /// <summary>
    /// These private MonsterAI timers are resolved once by name; Reason reads them and
    /// ResetMountedHistory zeroes them.
    /// </summary>
    private static readonly FieldInfo SinceAttack = AccessTools.Field(typeof(MonsterAI), "m_timeSinceAttacking");
    private static readonly FieldInfo Unreachable = AccessTools.Field(typeof(MonsterAI), "m_unableToAttackTargetTimer");
    /// <summary>
    /// Delegate to the native Flee that NamedFlee calls in place of each call site the transpiler
    /// replaces.
    /// </summary>
    private static readonly System.Func<BaseAI, float, Vector3, bool> NativeFlee = AccessTools.MethodDelegate<System.Func<BaseAI, float, Vector3, bool>>(AccessTools.Method(typeof(BaseAI), "Flee"));
    private static readonly Dictionary<ZDOID, string> last = new Dictionary<ZDOID, string>();
    private static float next;
    [System.ThreadStatic] internal static string NativeFleeReason;

    /// <summary>
    /// Takes Flee's own arguments plus the label the transpiler pushes, so it can replace the call
    /// directly and return Flee's result. The finally block clears the label even if Flee throws;
    /// otherwise later unlabelled flees would be skipped by the prefix.
    /// </summary>
    internal static bool NamedFlee(BaseAI ai, float dt, Vector3 from, string reason)
    {
        NativeFleeReason = reason;
        try
        {
            if (ai is MonsterAI monster) TraceMountFlee.Record(monster, reason);
            return NativeFlee(ai, dt, from);
        }
        finally
        {
            NativeFleeReason = null;
        }
    }
    /// <summary>
    /// Acts only on tamed, owned, supported creatures that have a MonsterAI. Zeroing both timers
    /// while ridden keeps mounted time out of the time-since-attacking value that Reason compares
    /// with 30 seconds.
    /// </summary>
    internal static void ResetMountedHistory(Character c)
    {
        if (!MountCapabilities.Supported(c) || !c.IsTamed() || !CreatureState.Owner(c, out _)) return;
        MonsterAI ai = c.GetComponent<MonsterAI>();
        if (!ai) return;
        SinceAttack.SetValue(ai, 0f);
        Unreachable.SetValue(ai, 0f);
    }
    /// <summary>
    /// Scans at most once every two seconds. Turning tracing off clears the cache, so re-enabling
    /// it logs every mount again.
    /// </summary>
    internal static void Tick()
    {
        if (Time.time < next) return;
        next = Time.time + 2f;
        if (!Plugin.AiTrace.Value) { last.Clear(); return; }
        foreach (Character character in Character.GetAllCharacters())
        {
            if (!MountCapabilities.Supported(character)) continue;
            ZNetView net = character.GetComponent<ZNetView>();
            MonsterAI ai = character.GetComponent<MonsterAI>();
            if (!net || !net.IsValid() || !ai) continue;
            string state = $"AI {net.GetZDO().m_uid} species={Utils.GetPrefabName(character.gameObject)} tamed={character.IsTamed()} zdoTamed={net.GetZDO().GetBool(ZDOVars.s_tamed, false)} alert={ai.IsAlerted()} target={ai.GetTargetCreature()?.GetZDOID()} follow={ai.GetFollowTarget()?.name} savedFollow={net.GetZDO().GetString(ZDOVars.s_follow, "")} rider={net.GetZDO().GetLong(ZDOVars.s_user, 0L)} owner={net.GetZDO().GetOwner()} localOwner={net.IsOwner()} health={character.GetHealthPercentage():F2} fireAvoid={ai.m_avoidFire}/{ai.m_afraidOfFire} unreachableFlee={ai.m_fleeIfHurtWhenTargetCantBeReached} lowHealthFlee={ai.m_fleeIfLowHealth}";
            if (!last.TryGetValue(net.GetZDO().m_uid, out string previous) || state != previous)
            {
                Plugin.Info(state);
                last[net.GetZDO().m_uid] = state;
            }
        }
    }
    /// <summary>
    /// Fallback guess for a flee that arrives without a label. It checks conditions in a fixed
    /// order and returns the first match; "candidate" marks reasons inferred from state rather than
    /// from the branch that fired.
    /// </summary>
    internal static string Reason(MonsterAI ai, Character c)
    {
        Character target = ai.GetTargetCreature();
        if (ai.m_fleeInLava && c.InLava()) return "lava";
        if (target is Player player && player.InCrownMode()) return "crown fear (candidate)";
        if (target && ai.m_fleeIfLowHealth > 0f && c.GetHealthPercentage() < ai.m_fleeIfLowHealth) return "low health (candidate)";
        if (target && ai.m_fleeIfNotAlerted && !ai.IsAlerted()) return "not alerted / distant target (candidate)";
        if (target && ai.m_fleeIfHurtWhenTargetCantBeReached && (float)SinceAttack.GetValue(ai) > 30f) return "recent hurt / unreachable target (candidate)";
        return "not identifiable from Flee arguments; inspect target/state and native avoidance branches";
    }
}

[HarmonyPatch(typeof(Sadle), "UpdateRiding")]
internal static class PreventMountedUnreachableHistory
{
    /// <summary>
    /// Runs before each riding update, so the timers stay zeroed for as long as the saddle has a
    /// valid user.
    /// </summary>
    [HarmonyPrefix, HarmonyPriority(Priority.First + 1)]
    private static void Prefix(Sadle __instance)
    {
        if (__instance.isActiveAndEnabled && __instance.HaveValidUser()) MountAi.ResetMountedHistory(__instance.GetCharacter());
    }
}

[HarmonyPatch(typeof(Sadle), "OnUseStop")]
internal static class RestoreMountAi
{
    /// <summary>
    /// Zeroes the timers once more after the rider leaves, so the AI resumes from cleared values.
    /// </summary>
    [HarmonyPostfix]
    private static void Postfix(Sadle __instance) => MountAi.ResetMountedHistory(__instance.GetCharacter());
}

[HarmonyPatch(typeof(BaseAI), "Flee")]
internal static class TraceMountFlee
{
    private static readonly Dictionary<ZDOID, float> next = new Dictionary<ZDOID, float>();
    [HarmonyPrefix]
    private static void Prefix(BaseAI __instance)
    {
        // A non-null label means NamedFlee has already recorded this call with its exact branch.
        if (MountAi.NativeFleeReason != null || __instance is not MonsterAI ai) return;
        Record(ai, MountAi.Reason(ai, ai.GetComponent<Character>()));
    }
    internal static void Record(MonsterAI ai, string reason)
    {
        if (!Plugin.AiTrace.Value) { next.Clear(); return; }
        Character character = ai.GetComponent<Character>();
        if (!MountCapabilities.Supported(character)) return;
        if (next.TryGetValue(character.GetZDOID(), out float until) && Time.time < until) return;
        next[character.GetZDOID()] = Time.time + 2f;
        Plugin.Info($"FLEE {character.GetZDOID()} species={Utils.GetPrefabName(character.gameObject)} tamed={character.IsTamed()} reason={reason} target={ai.GetTargetCreature()?.GetZDOID()} follow={ai.GetFollowTarget()?.name} rider={character.HaveRider()}");
    }
}

[HarmonyPatch(typeof(MonsterAI), "UpdateAI")]
internal static class NativeFleeBranches
{
    /// <summary>
    /// Patches only when exactly eight Flee calls are found, because labels are matched to calls by
    /// order of appearance. Otherwise the method is left unchanged and Reason serves as the
    /// fallback.
    /// </summary>
    [HarmonyTranspiler]
    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        List<CodeInstruction> code = instructions.ToList();
        CodeInstruction[] calls = code.Where(i => i.operand is MethodInfo m && m.DeclaringType == typeof(BaseAI) && m.Name == "Flee").ToArray();
        if (calls.Length != 8) { Plugin.Info("Flee branch annotation skipped: native call count changed; fallback diagnostic available."); return code; }
        string[] reasons =
        {
            "crown fear", "not alerted / distant target", "recent hurt / low health", "lava",
            "wild / no-monster target area", "wild / no-monster local area",
            "recent hurt / unreachable target", "pheromone fear"
        };
        List<CodeInstruction> output = new List<CodeInstruction>();
        int index = 0;
        foreach (CodeInstruction i in code)
        {
            if (calls.Contains(i))
            {
                // The original call is dropped. Its jump labels move to the new ldstr, so branches
                // that targeted the call now push the label first; for example, the third call
                // site gets "recent hurt / low health".
                CodeInstruction label = new CodeInstruction(OpCodes.Ldstr, reasons[index++]);
                label.labels.AddRange(i.labels);
                i.labels.Clear();
                output.Add(label);
                output.Add(new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(MountAi), nameof(MountAi.NamedFlee))));
            }
            else output.Add(i);
        }
        return output;
    }
}

[HarmonyPatch(typeof(Tameable), nameof(Tameable.Interact))]
internal static class LoxCommand
{
    /// <summary>
    /// Before Interact runs, tamed supported Lox are marked commandable so that Interact treats
    /// them as commandable.
    /// </summary>
    [HarmonyPrefix]
    private static void Prefix(Tameable __instance)
    {
        Character c = __instance.GetComponent<Character>();
        if (c && MountCapabilities.Supported(c) && Utils.GetPrefabName(c.gameObject) == "Lox" && c.IsTamed()) __instance.m_commandable = true;
    }
}

[HarmonyPatch(typeof(Tameable), nameof(Tameable.GetHoverText))]
internal static class MountBodyHint
{
    /// <summary>
    /// The finally block passes the text through BreedingPresentation.Hover on every exit,
    /// including the early returns for unsupported or untamed creatures.
    /// </summary>
    [HarmonyPostfix]
    private static void Postfix(Tameable __instance, ref string __result)
    {
        Character character = __instance.GetComponent<Character>();
        try
        {
            if (!MountCapabilities.Supported(character) || !character.IsTamed()) return;
            ZNetView net = character.GetComponent<ZNetView>();
            if (!net || !net.IsValid()) return;
            bool following = !string.IsNullOrEmpty(net.GetZDO().GetString(ZDOVars.s_follow, ""));
            __result = CalibrationMath.Status(__instance.GetHoverName(), Texts.L("$hud_tame") + ", " + Texts.L(__instance.GetStatusString()).Trim());
            __result += Texts.L("\n[<color=yellow>$KEY_Use</color>] ") + Texts.T(following ? "Rester" : "Suivre", following ? "Stay" : "Follow");
            __result += Texts.L("\n[<color=yellow>" + (ZInput.IsNonClassicFunctionality() && ZInput.IsGamepadActive() ? "$KEY_AltKeys" : "$KEY_AltPlace") + " + $KEY_Use</color>] $hud_rename");
            __result += "\n[" + Plugin.EditorKey.Value + "] " + Texts.T("Presets, selle et cavalier", "Presets, saddle and rider");
        }
        finally { __result = BreedingPresentation.Hover(character, __result); }
    }
}
