/*
 * Identifies deer by species, keeps their sex in the owner's ZDO in step with their level and
 * refreshes a DeerAppearance component. Harmony patches replace the hover name of deer without a
 * custom name with a level-based localized one, and rebuild appearance, body and stats around
 * SetLevel.
 */
using HarmonyLib;
using UnityEngine;

namespace RenteNo;

internal static class DeerState
{
    /// <summary>
    /// The bool cast treats destroyed Unity objects as absent.
    /// </summary>
    internal static bool IsDeer(Component c) => (bool)c && AnimalSexState.Species(c) == "Deer";

    internal static void Ensure(Component c)
    {
        // Only the ZDO owner writes, and only when the stored value differs.
        if (!IsDeer(c) || !CreatureState.Owner(c, out ZDO zdo)) return;
        Character creature = c.GetComponent<Character>(); if (!creature) return;
        int sex = (int)DeerTraits.Sex(creature.GetLevel());
        if (zdo.GetInt("zf_sex_v1", 0) != sex) zdo.Set("zf_sex_v1", sex);
    }

    internal static void Refresh(Character c)
    {
        if (!c || !IsDeer(c)) return;
        Ensure(c);
        // The appearance component is added on first refresh.
        DeerAppearance appearance = c.GetComponent<DeerAppearance>() ?? c.gameObject.AddComponent<DeerAppearance>();
        appearance.Refresh(c);
    }
}

[HarmonyPatch(typeof(Character), "GetHoverName")]
internal static class DeerHoverName
{
    [HarmonyPostfix]
    static void Postfix(Character __instance, ref string __result)
    {
        if (!Plugin.ConfigReady || !DeerState.IsDeer(__instance)) return;
        ZNetView view = __instance.GetComponent<ZNetView>(); if (!view || !view.IsValid()) return;
        var tameable = __instance.GetComponent<Tameable>();
        // && binds before ||, so this keeps a pet's own name, or a non-empty override name on deer
        // without Tameable.
        if (tameable && !string.IsNullOrWhiteSpace(tameable.GetText()) || !tameable && !string.IsNullOrWhiteSpace(view.GetZDO().GetString(ZDOVars.s_overrideHoverName))) return;
        __result = Texts.L(DeerTraits.NameKey(__instance.GetLevel()));
    }
}

[HarmonyPatch(typeof(Tameable), "GetHoverName")]
internal static class DeerTameName
{
    [HarmonyPostfix]
    static void Postfix(Tameable __instance, ref string __result)
    {
        if (!Plugin.ConfigReady || !DeerState.IsDeer(__instance)) return;
        ZNetView view = __instance.GetComponent<ZNetView>(); if (!view || !view.IsValid() || !string.IsNullOrWhiteSpace(__instance.GetText())) return;
        Character c = __instance.GetComponent<Character>(); if (c) __result = Texts.L(DeerTraits.NameKey(c.GetLevel()));
    }
}

[HarmonyPatch(typeof(Character), "SetLevel")]
internal static class DeerLevelChanged
{
    [HarmonyPrefix]
    static void Prefix(Character __instance)
    {
        // Restores the old appearance before the level changes, even before configuration is
        // ready.
        if (DeerState.IsDeer(__instance)) __instance.GetComponent<DeerAppearance>()?.Restore();
    }

    [HarmonyPostfix]
    static void Postfix(Character __instance)
    {
        if (!Plugin.ConfigReady || !DeerState.IsDeer(__instance)) return;
        ZNetView view = __instance.GetComponent<ZNetView>(); if (!view || !view.IsValid()) return;
        DeerState.Refresh(__instance);
        SexBody.Bind(__instance).Refresh();
        SexStats.Refresh(__instance);
    }
}
