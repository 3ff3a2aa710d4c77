/*
 * Harmony patches hand the combat choices of any MonsterAI for which SmallTameDefense.Bind returns
 * a component to that component. On the peer that owns the creature, enemy search is replaced by
 * Find and new targets are filtered through Allowed. Reconcile runs before each UpdateAI and again
 * after each UpdateTarget. Damage RPCs record health before the hit and report the attacker to
 * SmallTameDefense.Damage only when health really fell. A console command prints read-only status
 * for up to five nearby Greyling or Greydwarf.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using HarmonyLib;

namespace RenteNo;

/// <summary>
/// The prefix runs last among prefixes. For an unbound AI or a non-owner it returns true and the
/// game's FindEnemy runs. Otherwise it returns false, which skips the game's search and returns
/// Find's result.
/// </summary>
[HarmonyPatch(typeof(BaseAI), nameof(BaseAI.FindEnemy))]
internal static class SmallTameFindThreat { [HarmonyPrefix] [HarmonyPriority(Priority.Last)] static bool Prefix(BaseAI __instance, ref Character __result) { var defense = __instance is MonsterAI ? SmallTameDefense.Bind((MonsterAI)__instance) : null; if (!defense || !__instance.GetComponent<ZNetView>().IsOwner()) return true; __result = defense.Find(); return false; } }

/// <summary>
/// Both UpdateAI methods are listed so that each is patched. The prefix runs first, so Reconcile
/// happens before any other prefix. When Bind returns null, the update is left untouched.
/// </summary>
[HarmonyPatch]
internal static class SmallTameThreatState { static IEnumerable<MethodBase> TargetMethods() { yield return AccessTools.Method(typeof(MonsterAI), "UpdateAI"); yield return AccessTools.Method(typeof(LetMeTameYou.LMTY_AnimalAI), "UpdateAI"); } [HarmonyPrefix][HarmonyPriority(Priority.First)] static void Prefix(MonsterAI __instance) => SmallTameDefense.Bind(__instance)?.Reconcile(); }

[HarmonyPatch(typeof(MonsterAI), nameof(MonsterAI.UpdateTarget))]
internal static class SmallTameTargetGate {
    /// <summary>
    /// Reconcile runs again after the game picks a target. If no creature target is left, both ref
    /// flags are cleared, so UpdateTarget reports neither hearing nor seeing one.
    /// </summary>
    [HarmonyPostfix] [HarmonyPriority(Priority.Last)]
    static void Postfix(MonsterAI __instance, ref bool canHearTarget, ref bool canSeeTarget) { var defense=SmallTameDefense.Bind(__instance); if(!defense)return; defense.Reconcile(); if(!__instance.GetTargetCreature())canHearTarget=canSeeTarget=false; }
}

[HarmonyPatch(typeof(MonsterAI), nameof(MonsterAI.SetTarget))]
internal static class SmallTameTargetAssignment {
    /// <summary>
    /// Returning false skips SetTarget. On the owner of a bound AI, only attackers that Allowed
    /// accepts become targets. Non-owners and unbound AIs always run the original.
    /// </summary>
    [HarmonyPrefix] [HarmonyPriority(Priority.Last)]
    static bool Prefix(MonsterAI __instance, Character attacker) { var defense=SmallTameDefense.Bind(__instance); return !defense || !__instance.GetComponent<ZNetView>().IsOwner() || defense.Allowed(attacker); }
}

[HarmonyPatch(typeof(Character), nameof(Character.RPC_Damage))]
internal static class SmallTameDamageNotification {
    /// <summary>
    /// __state passes health from before the hit to the postfix. NaN means it was not measured (no
    /// instance, an invalid view, not the owner, or PlacementLifecycle.Ending), and the postfix
    /// then does nothing.
    /// </summary>
    [HarmonyPrefix]
    static void Prefix(Character __instance, out float __state) { __state = float.NaN; if (!__instance) return; var view=__instance.GetComponent<ZNetView>(); if(!PlacementLifecycle.Ending && view&&view.IsValid()&&view.IsOwner()) __state = __instance.GetHealth(); }
    /// <summary>
    /// Damage is reported only on an actual drop in health. For example, 40 before and 40 after
    /// reports nothing, while 40 before and 32 after calls Damage with hit's attacker.
    /// </summary>
    [HarmonyPostfix]
    static void Postfix(Character __instance, HitData hit, float __state) { if (!__instance) return; var view=__instance.GetComponent<ZNetView>(); if(!float.IsNaN(__state)&&view&&view.IsValid()&&view.IsOwner()&&__instance.GetHealth()<__state)SmallTameDefense.Damage(__instance,hit.GetAttacker()); }
}

internal static class SmallTameDiagnostics {
    /// <summary>
    /// Registers the zf_companion console command. Its help text comes from Texts.T with a French
    /// and an English string.
    /// </summary>
    internal static void Register() => new Terminal.ConsoleCommand("zf_companion",Texts.T("État nourriture/défense des nains gris proches, en lecture seule.","Read-only feeding/defense status of nearby Greyling/Greydwarf companions."), args => {
        // Does nothing without a local player, network, scene, or while PlacementLifecycle.Ending
        // is set.
        var player=Player.m_localPlayer;if(!player||!ZNet.instance||!ZNetScene.instance||PlacementLifecycle.Ending)return;
        // Keeps Greyling or Greydwarf prefabs within 15 metres of the player, nearest first, at
        // most five.
        var companions=Character.GetAllCharacters().Where(c=>c&&SmallTameFood.Species(Utils.GetPrefabName(c.gameObject))&&Vector3.Distance(c.transform.position,player.transform.position)<=15f).OrderBy(c=>Vector3.Distance(c.transform.position,player.transform.position)).Take(5).ToArray();
        // Skips a companion whose view is missing or invalid, or whose private Character.m_nview
        // is not that same object. The cast to object makes this a reference comparison.
        foreach(var companion in companions){var prefab=Utils.GetPrefabName(companion.gameObject);var view=companion.GetComponent<ZNetView>();var ai=companion.GetComponent<MonsterAI>();var dynamic=companion.GetComponent<Tameable>();if(!view||!view.IsValid()||AccessTools.Field(typeof(Character),"m_nview").GetValue(companion)!=(object)view)continue;
            // nativeTame requires the Tameable's private view to be this view. foodGate checks
            // that BaseAI.m_tamable points at this Tameable, the link SmallTameFood.Prepare
            // writes. rules may stay null.
            var target=ai?ai.GetTargetCreature():null; var wall=ai?ai.GetStaticTarget():null; var nativeTame=dynamic&&AccessTools.Field(typeof(Tameable),"m_nview").GetValue(dynamic)==(object)view; var ownTame=ai?AccessTools.Field(typeof(BaseAI),"m_tamable").GetValue(ai):null; var foodGate=dynamic&&ownTame==(object)dynamic; Providers.Tames.TryGetValue(prefab,out var rules);
            // Lists consume-item prefab names and drops destroyed entries. It prints "unavailable"
            // when there is no AI or no list.
            var foods=ai?.m_consumeItems==null?"unavailable":string.Join(",",ai.m_consumeItems.Where(item=>item).Select(item=>Utils.GetPrefabName(item.gameObject)));
            // The (bool) casts turn the returned EffectArea into a presence check. alert is true
            // only when the AI is alerted and has a creature or static target.
            // authorizedDefenseTarget asks Allowed only on the owner, and only when both a defense
            // component and a target exist.
            var defense=companion.GetComponent<SmallTameDefense>(); var text=string.Format("COMPANION name={0} species={1} instance={2} zdo={3} owner={4} localOwner={5} tamed={6} HP={7:F2}/{8:F2} hungry={9} alert={10} nativeFoodGateBlocked={11} fireFear={12}/{13} fireNearby={14} protectedBase={15} cacheMatches={16} follow={17} target={18} staticTarget={19} authorizedDefenseTarget={20} foods={21} serverFoods={22} search={23}/{24}/{25} regenAllHPSeconds={26}",
                companion.GetHoverName(),prefab,companion.GetInstanceID(),view.GetZDO().m_uid,view.GetZDO().GetOwner(),view.IsOwner(),companion.IsTamed(),companion.GetHealth(),companion.GetMaxHealth(),nativeTame?dynamic.IsHungry().ToString():"unavailable",ai?ai.IsAlerted().ToString():"unavailable",ai&&ai.IsAlerted()&&(target||wall),ai?.m_afraidOfFire,ai?.m_avoidFire,(bool)EffectArea.IsPointInsideArea(companion.transform.position,EffectArea.Type.Fire,3f),(bool)EffectArea.IsPointCloseToNoMonsterArea(companion.transform.position),foodGate,ai&&ai.GetFollowTarget()?ai.GetFollowTarget().name:"none",target?target.name:"none",wall?wall.name:"none",defense&&target&&view.IsOwner()?defense.Allowed(target).ToString():"unavailable",foods,rules?.consumeItems??"unavailable",ai?.m_consumeRange,ai?.m_consumeSearchRange,ai?.m_consumeSearchInterval,companion.m_regenAllHPTime);
            // Each status line goes to the console and to the plugin log.
            args.Context.AddString(text);Plugin.Info(text);}
        // Reports when the 15-metre search found no companion.
        if(companions.Length==0)args.Context.AddString(Texts.T("Aucun nain gris dans les 15 mètres.", "No Greyling/Greydwarf within 15 metres."));
    });
}
