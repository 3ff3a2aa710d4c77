/*
 * Registers a read-only console command that reports on up to five Greyling or Greydwarf
 * characters within 15 metres of the local player, nearest first. Each creature gets one line on
 * the console and in the plugin log. The line covers network ownership, health, hunger, alert
 * state, fire settings, food lists, and whether private component links point back to the
 * creature's own network view. Those private links are the same ones SmallTameFood.Prepare
 * rewires, so they are read here through reflection. Nothing on the creature is changed.
 */
using System;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace RenteNo;

internal static class SmallTameDiagnostics
{
    internal static void Register()
    {
        new Terminal.ConsoleCommand(
            "zf_companion",
            Texts.T(
                "État nourriture/défense des nains gris proches, en lecture seule.",
                "Read-only feeding/defense status of nearby Greyling/Greydwarf companions."),
            args =>
            {
                Player player = Player.m_localPlayer;
                // The command prints nothing at all when there is no local player, network or
                // scene instance, or while PlacementLifecycle.Ending is set.
                if (!player || !ZNet.instance || !ZNetScene.instance || PlacementLifecycle.Ending)
                    return;
                // Candidates are filtered by species and a 15f radius, sorted by distance and
                // capped at five. For example, with seven matches in range only the five nearest
                // are printed.
                Character[] local = Character.GetAllCharacters()
                    .Where(character => character
                        && SmallTameFood.Species(character.gameObject.GetPrefabName())
                        && Vector3.Distance(
                            character.transform.position,
                            player.transform.position) <= 15f)
                    .OrderBy(character => Vector3.Distance(
                        character.transform.position,
                        player.transform.position))
                    .Take(5)
                    .ToArray();
                foreach (Character body in local)
                {
                    string prefab = body.gameObject.GetPrefabName();
                    ZNetView view = body.GetComponent<ZNetView>();
                    MonsterAI ai = body.GetComponent<MonsterAI>();
                    Tameable tame = body.GetComponent<Tameable>();
                    // A body is skipped when its ZNetView is missing or invalid, or is not the
                    // same object the Character holds in its private m_nview. This keeps the
                    // reported ZDO and owner tied to this character.
                    if (!view || !view.IsValid()
                        || AccessTools.Field(typeof(Character), "m_nview")
                            .GetValue(body) != (object)view)
                        continue;
                    Character target = ai ? ai.GetTargetCreature() : null;
                    StaticTarget wall = ai ? ai.GetStaticTarget() : null;
                    // Hunger is only read when the Tameable's private m_nview is this same view.
                    // Otherwise the line shows "unavailable".
                    bool ownTame = tame
                        && AccessTools.Field(typeof(Tameable), "m_nview")
                            .GetValue(tame) == (object)view;
                    // BaseAI's private m_tamable is compared with this body's Tameable and printed
                    // as cacheMatches.
                    object cached = ai
                        ? AccessTools.Field(typeof(BaseAI), "m_tamable").GetValue(ai)
                        : null;
                    bool ownCache = tame && cached == (object)tame;
                    // When no provider rule exists for the prefab, rule stays null and serverFoods
                    // prints "unavailable".
                    Providers.Tames.TryGetValue(prefab, out TameRule rule);
                    // Only non-null consume items are named, comma-joined. A null list prints
                    // "unavailable".
                    string foods = ai?.m_consumeItems == null
                        ? "unavailable"
                        : string.Join(",", ai.m_consumeItems
                            .Where(item => item)
                            .Select(item => item.gameObject.GetPrefabName()));
                    SmallTameDefense defense
                        = body.GetComponent<SmallTameDefense>();
                    // The format has 27 placeholders, 0 to 26, so any added field must keep the
                    // argument order in step. nativeFoodGateBlocked is true only while alerted
                    // with a creature or static target. authorizedDefenseTarget is only evaluated
                    // on the owning client with a defense component and a target.
                    string text = string.Format(
                        "COMPANION name={0} species={1} instance={2} zdo={3} "
                        + "owner={4} localOwner={5} tamed={6} HP={7:F2}/{8:F2} "
                        + "hungry={9} alert={10} nativeFoodGateBlocked={11} "
                        + "fireFear={12}/{13} fireNearby={14} protectedBase={15} "
                        + "cacheMatches={16} follow={17} target={18} "
                        + "staticTarget={19} authorizedDefenseTarget={20} "
                        + "foods={21} serverFoods={22} search={23}/{24}/{25} "
                        + "regenAllHPSeconds={26}",
                        body.GetHoverName(),
                        prefab,
                        body.GetInstanceID(),
                        view.GetZDO().m_uid,
                        view.GetZDO().GetOwner(),
                        view.IsOwner(),
                        body.IsTamed(),
                        body.GetHealth(),
                        body.GetMaxHealth(),
                        ownTame ? tame.IsHungry().ToString() : "unavailable",
                        ai ? ai.IsAlerted().ToString() : "unavailable",
                        ai && ai.IsAlerted()
                        && (target || wall),
                        ai?.m_afraidOfFire,
                        ai?.m_avoidFire,
                        (bool)EffectArea.IsPointInsideArea(
                            body.transform.position,
                            EffectArea.Type.Fire,
                            3f),
                        (bool)EffectArea.IsPointCloseToNoMonsterArea(
                            body.transform.position),
                        ownCache,
                        ai && ai.GetFollowTarget()
                        ? ai.GetFollowTarget().name
                        : "none",
                        target ? target.name : "none",
                        wall ? wall.name : "none",
                        defense && target && view.IsOwner()
                        ? defense.Allowed(target).ToString()
                        : "unavailable",
                        foods,
                        rule?.consumeItems ?? "unavailable",
                        ai?.m_consumeRange,
                        ai?.m_consumeSearchRange,
                        ai?.m_consumeSearchInterval,
                        body.m_regenAllHPTime);
                    args.Context.AddString(text);
                    Plugin.Info(text);
                }
                // The fallback message appears only when no creature passed the filter. Bodies
                // skipped inside the loop still count as found.
                if (local.Length == 0)
                {
                    args.Context.AddString(Texts.T(
                        "Aucun nain gris dans les 15 mètres.",
                        "No Greyling/Greydwarf within 15 metres."));
                }
            });
    }
}
