/*
 * Redirects aiming for non-player humanoids that carry a MountRiding component, so mounted
 * creatures aim where their controller says. MountedAim builds the rider's target point from a
 * camera raycast and caches it once per frame per saddle. It also picks which weapon attacks suit
 * the creature's current movement. SingleMountedInputOwner skips MountUp's own control prefix when
 * this code already owns the saddle's input. MountedCreatureBrain replaces MonsterAI.UpdateAI for
 * an owned, tamed, ridden creature, passing each frame's delta to a charge hold or to
 * MountRiding.Ride.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using MountCapabilities = global::MountCapabilities;
using MountUp = global::MountUp;

namespace RenteNo;

/// <summary>
/// The postfix replaces the native aim only when the creature has a MountRiding whose Aim succeeds;
/// players and failed aims keep the native result.
/// </summary>
[HarmonyPatch(typeof(Humanoid), "GetAimDir")]
internal static class MountedCreatureAim {
    static void Postfix(Humanoid __instance, Vector3 fromPoint, ref Vector3 __result) {
        if (!__instance || __instance is Player) return;
        MountRiding controller = __instance.GetComponent<MountRiding>();
        if (controller && controller.Aim(fromPoint, out Vector3 direction)) __result = direction.normalized;
    }
}

[HarmonyPatch(typeof(Attack), "GetProjectileSpawnPoint")]
internal static class MountedProjectileAim {
    /// <summary>
    /// ___m_character is the Attack's private character field, injected by Harmony; aimDir is the
    /// ref parameter of GetProjectileSpawnPoint, so overwriting it changes the projectile
    /// direction.
    /// </summary>
    static void Postfix(Humanoid ___m_character, Vector3 spawnPoint, ref Vector3 aimDir) {
        if (!___m_character || ___m_character is Player) return;
        MountRiding controller = ___m_character.GetComponent<MountRiding>();
        if (controller && controller.Aim(spawnPoint, out Vector3 direction)) aimDir = direction.normalized;
    }
}

internal static class MountedAim {
    private static readonly Func<Player, bool> Input = AccessTools.MethodDelegate<Func<Player, bool>>(AccessTools.Method(typeof(Player), "TakeInput"));
    /// <summary>
    /// A shared 64-slot buffer; RaycastNonAlloc fills at most 64 hits and drops any beyond that.
    /// </summary>
    private static readonly RaycastHit[] hits = new RaycastHit[64];
    /// <summary>
    /// frame, cached and point form a one-entry cache keyed on frame number and saddle.
    /// </summary>
    private static int frame = -1;
    private static Sadle cached;
    private static Vector3 point;
    internal static bool TakingInput => Player.m_localPlayer && !MountPanel.Blocked && Input(Player.m_localPlayer);

    internal static void Reset() {
        frame = -1;
        cached = null;
        point = Vector3.zero;
        Array.Clear(hits, 0, hits.Length);
    }

    /// <summary>
    /// The target is the point at the nearest hit along the ray, ignoring the player, the ridden
    /// creature and hits within .01; with no such hit it lies 500 along the ray. Example: hits at
    /// .005 (skipped), the mount at 3 (skipped) and a wall at 42 give the point 42 along the ray.
    /// </summary>
    internal static Vector3 Target(Player player, Sadle saddle, Vector3 fallback) {
        if (!player || !saddle) return fallback;
        // A second call in the same frame for the same saddle returns the cached point, even if
        // the player or fallback differ.
        if (frame == Time.frameCount && cached == saddle) return point;
        GameCamera camera = GameCamera.instance;
        Character rider = saddle.GetCharacter();
        Ray ray = camera ? new Ray(camera.transform.position, camera.transform.forward) :
            new Ray(player.GetEyePoint(), fallback.sqrMagnitude > .001f ? fallback : player.GetLookDir());
        float distance = 500f;
        int count = Physics.RaycastNonAlloc(ray, hits, distance, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
        for (int i = 0; i < count; i++) {
            RaycastHit hit = hits[i];
            Character senter = hit.collider ? hit.collider.GetComponentInParent<Character>() : null;
            if (senter == player || senter == rider || hit.distance <= .01f) continue;
            distance = Mathf.Min(distance, hit.distance);
        }
        frame = Time.frameCount;
        cached = saddle;
        return point = ray.GetPoint(distance);
    }

    /// <summary>
    /// Keeps attacks flagged for the creature's current flying or walking state; if none match, the
    /// unfiltered list is returned instead.
    /// </summary>
    internal static List<MountCapabilities.WeaponAttack> Attacks(Humanoid human) {
        List<MountCapabilities.WeaponAttack> attacks = WizardActions.Attacks(human);
        List<MountCapabilities.WeaponAttack> matched = attacks.Where(a => human.IsFlying() ? a.Weapon.m_shared.m_aiWhenFlying : a.Weapon.m_shared.m_aiWhenWalking).ToList();
        return matched.Count > 0 ? matched : attacks;
    }
}

[HarmonyPatch]
internal static class SingleMountedInputOwner {
    [HarmonyPrepare]
    static bool Prepare() => method != null;
    [HarmonyTargetMethod]
    static MethodBase Target() => method;
    [HarmonyPrefix]
    static bool Prefix(Player __0) {
        // Other players, or disabled common controls, leave MountUp's prefix to run.
        if (!Plugin.CommonControls.Value || !__0 || __0 != Player.m_localPlayer) return true;
        Sadle owned = __0.GetDoodadController() as Sadle;
        // The MountUp prefix is skipped only while the local player's doodad controller is a Sadle
        // that has a MountRiding controller.
        return owned is null || !CommonMountInput.Controller(owned);
    }
    private static readonly MethodInfo method = AccessTools.Method(typeof(MountUp.MountUp), "PrefixSetControls");
}

[HarmonyPatch(typeof(MonsterAI), "UpdateAI")]
internal static class MountedCreatureBrain {
    private static readonly Action<MonsterAI> Wake = AccessTools.MethodDelegate<Action<MonsterAI>>(AccessTools.Method(typeof(MonsterAI), "Wakeup"));
    [HarmonyPrefix]
    [HarmonyPriority(830)]
    static bool Prefix(MonsterAI __instance, float dt, ref bool __result) {
        if (!Drive(__instance, dt)) return true;
        // Returning false skips the native UpdateAI while reporting it as handled.
        __result = true;
        return false;
    }
    internal static bool Drive(MonsterAI ai, float dt) {
        if (!Plugin.CommonControls.Value || !Plugin.ConfigReady || PlacementLifecycle.Ending || !ai) return false;
        Character creature = ai.GetComponent<Character>();
        ZNetView view = creature ? creature.GetComponent<ZNetView>() : null;
        // Only the ZDO owner drives the creature, and only if it is alive, tamed and supports
        // riding.
        if (!creature || creature.IsDead() || !creature.IsTamed() || !view || !view.IsValid() || !view.IsOwner() ||
            !MountCapabilities.RidingSupported(creature)) return false;
        Tameable tameable = creature.GetComponent<Tameable>();
        Sadle saddle = tameable ? tameable.m_saddle : null;
        if (!saddle || !saddle.isActiveAndEnabled || !saddle.HaveValidUser() || view.GetZDO().GetLong(ZDOVars.s_user, 0L) == 0L) return false;
        if (ai.IsSleeping()) Wake(ai);
        MountCharge charge = creature.GetComponent<MountCharge>();
        // An active charge takes precedence over steering: it is held and the frame counts as
        // handled.
        if (charge && charge.Active) { charge.Hold(); return true; }
        MountRiding control = CommonMountInput.Controller(saddle);
        // Without a controller the native AI runs as usual.
        if (!control) return false;
        control.Ride(saddle, dt);
        return true;
    }
}
