/*
 * Harmony patches that supply taming and mount behaviour when no external provider is present.
 * Each patch first checks Providers.Taming or Providers.Mounts and leaves the game method
 * unchanged when that provider is set. Tunable values are read from StandaloneSettings by name on
 * every call. Feeding and fed time affect taming progress, and follow distance and tool hints
 * affect tames. Stamina, drowning and flight drain affect ridden saddles.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;
using Ellavex.MountUp;

namespace RenteNo;

[HarmonyPatch(typeof(MonsterAI), "UpdateConsumeItem")]
internal static class StandaloneFeedingGate
{
    [HarmonyPrefix]
    private static bool Prefix(MonsterAI __instance, ref bool __result)
    {
        // Returning true runs the original method, so with a taming provider present this patch
        // does nothing.
        if (Providers.Taming != default) return true;
        var tame = __instance.GetComponent<Tameable>();
        // Creatures without a Tameable, or those allowed to progress, run the original; otherwise
        // __result is false and the original is skipped, so no food is consumed.
        if (!tame || StandaloneTames.ProgressAllowed(tame)) return true;
        __result = false;
        return false;
    }
}

[HarmonyPatch]
internal static class StandaloneFedTime
{
    [HarmonyTargetMethods]
    private static IEnumerable<MethodBase> Targets()
    {
        yield return AccessTools.Method(typeof(Tameable), "Awake");
        yield return AccessTools.Method(typeof(Tameable), "Tame");
    }

    [HarmonyPostfix]
    private static void Postfix(Tameable __instance)
    {
        if (Providers.Taming != default || !ZNetScene.instance || !__instance.IsTamed()) return;
        Tameable prefab = ZNetScene.instance.GetPrefab(Utils.GetPrefabName(__instance.gameObject))
            ?.GetComponent<Tameable>();
        // The value is computed from the prefab's base, not the instance's current one, so
        // repeated calls do not compound; a prefab value of 600 with multiplier 4 gives 2400, and
        // a negative multiplier clamps to 0.
        if (prefab && prefab != __instance)
            __instance.m_fedDuration = prefab.m_fedDuration *
                Mathf.Max(0f, StandaloneSettings.Number("TamedFedMultiplier", 4f));
    }
}

[HarmonyPatch(typeof(BaseAI), "Follow")]
internal static class StandaloneFollowRange
{
    [HarmonyPrepare]
    private static bool Prepare() => Providers.Taming == default;

    private static float Distance(BaseAI ai)
    {
        // For a listed tame of size 1.5, scale 1 and followDistMulti 1, the distance is 2.2 × 1.5
        // = 3.3; unlisted creatures get 3 × scale.
        float scale = StandaloneSettings.Number("Follow Distance Multiplier", 1f);
        return Providers.Tames.TryGetValue(Utils.GetPrefabName(ai.gameObject), out TameRule tame)
            ? 2.2f * tame.size * scale * tame.followDistMulti : 3f * scale;
    }

    [HarmonyTranspiler]
    private static IEnumerable<CodeInstruction> Rewrite(IEnumerable<CodeInstruction> instructions)
    {
        foreach (CodeInstruction ins in instructions)
        {
            // Each literal 3f in Follow is replaced by loading this and calling Distance, which
            // still leaves one float on the stack; labels move to the new first instruction so
            // branches into the old constant stay valid.
            if (ins.opcode == OpCodes.Ldc_R4 && ins.operand is float value && value == 3f)
            {
                yield return new CodeInstruction(OpCodes.Ldarg_0).MoveLabelsFrom(ins);
                yield return new CodeInstruction(OpCodes.Call,
                    AccessTools.Method(typeof(StandaloneFollowRange), nameof(Distance)));
            }
            else yield return ins;
        }
    }
}

[HarmonyPatch(typeof(Sadle), "Awake")]
internal static class StandaloneSaddleStamina
{
    [HarmonyPostfix]
    private static void Postfix(Sadle __instance)
    {
        if (Providers.Mounts != default || !__instance.GetCharacter()) return;
        string species = Utils.GetPrefabName(__instance.GetCharacter().gameObject);
        if (species == "Asksvin" || species == "Lox")
        {
            // The default of -1 means the stamina is overridden only when the setting is positive.
            float max = StandaloneSettings.Number(species + " Stamina Override", -1f);
            if (max > 0f) __instance.m_maxStamina = max;
        }
        // The multiplier is clamped at zero so regeneration can never turn into drain.
        float scale = Mathf.Max(0f, StandaloneSettings.Number("Stamina Regen Multiplier", 1f));
        __instance.m_staminaRegen *= scale;
        __instance.m_staminaRegenHungry *= scale;
    }
}

[HarmonyPatch(typeof(Sadle), "UpdateDrown")]
internal static class StandaloneMountedDrowning
{
    [HarmonyPrefix]
    private static bool Prefix(Sadle __instance) =>
        Providers.Mounts != default ||
        StandaloneSettings.Flag("Land Mounts can Drown", true) ||
        __instance.GetCharacter()?.GetComponent<MonsterAI>()?.m_avoidLand == true;
}

[HarmonyPatch(typeof(Tameable), nameof(Tameable.GetHoverText))]
internal static class StandaloneToolHints
{
    [HarmonyPostfix]
    private static void Postfix(Tameable __instance, ref string __result)
    {
        if (Providers.Taming != default || !StandaloneSettings.Flag("useTamingTool", true) ||
            !Player.m_localPlayer) return;
        ItemDrop.ItemData weapon = ((Humanoid)Player.m_localPlayer).GetCurrentWeapon();
        // The hint appears only while the local player holds the item whose drop prefab is
        // LMTY_TamingTool.
        if (!weapon?.m_dropPrefab || weapon.m_dropPrefab.name != "LMTY_TamingTool") return;
        MonsterAI ai = __instance.GetComponent<MonsterAI>();
        if (ai?.m_consumeItems == null || ai.m_consumeItems.Count == 0) return;
        __result += "\n" + Texts.L("$zf_taming_diet") + " " + string.Join(", ",
            ai.m_consumeItems.Where(i => i).Select(i => Texts.L(i.m_itemData.m_shared.m_name)));
    }
}

[HarmonyPatch(typeof(Sadle), "UpdateStamina")]
internal static class StandaloneFlightStamina
{
    /// <summary>
    /// The delegate to the non-public UseStamina is bound once, when the class is initialized.
    /// </summary>
    private static readonly System.Action<Sadle, float> Use =
        AccessTools.MethodDelegate<System.Action<Sadle, float>>(
            AccessTools.Method(typeof(Sadle), "UseStamina"));

    [HarmonyPrefix]
    private static void Prefix(Sadle __instance, float dt)
    {
        if (Providers.Mounts != default || !__instance.HaveValidUser()) return;
        Character creature = __instance.GetCharacter();
        // Drain applies only to a ridden, flying creature listed in customMounts that is neither
        // in volture flight nor resting.
        if (!creature || !creature.IsFlying() ||
            !MountUpSetup.customMounts.TryGetValue(Utils.GetPrefabName(creature.gameObject),
                out MountRule rule) || MountStamina.VoltureFlight(creature) ||
            MountStamina.Resting(creature)) return;
        // A negative flyingStamina means a default of 1 per second, and zero disables drain; at
        // rate 2 and dt 0.02 a frame costs 0.04, and the creature lands once stamina reaches zero.
        float rate = rule.flyingStamina < 0f ? 1f : rule.flyingStamina;
        if (rate <= 0f) return;
        Use(__instance, rate * dt);
        if (__instance.GetStamina() <= 0f) creature.Land();
    }
}
