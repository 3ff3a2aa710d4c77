/*
 * Points mounted combat at a camera raycast and chooses which attacks a ridden creature may use.
 * Target caches one aim point per frame and saddle. Two postfixes let MountRiding.Aim replace the
 * aim direction of non-player humanoids for GetAimDir and projectile spawning.
 * SingleMountedInputOwner skips a provider's PrefixSetControls method when common controls drive
 * the local player's saddle.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace RenteNo;

// Mounted weapon use aims at the first hit of a ray cast from the player
// camera, up to 500 m, ignoring the rider and the mount. A controlled mount
// uses that target for its aim direction and projectile vector.
internal static class MountedAim
{
    /// <summary>
    /// True only when there is a local player, no panel is blocking, and the player's private
    /// TakeInput returns true.
    /// </summary>
    internal static bool TakingInput => Player.m_localPlayer && !MountPanel.Blocked && Input(Player.m_localPlayer);
    /// <summary>
    /// Shared buffer for RaycastNonAlloc, so at most 64 hits are examined per cast.
    /// </summary>
    static readonly RaycastHit[] hits = new RaycastHit[64];
    static readonly Func<Player, bool> Input = AccessTools.MethodDelegate<Func<Player, bool>>(AccessTools.Method(typeof(Player), "TakeInput"));
    static int frame = -1;
    static Sadle cached;
    static Vector3 point;

    /// <summary>
    /// Clears the per-frame cache so the next Target call casts a new ray.
    /// </summary>
    internal static void Reset() { frame = -1; cached = null; point = default; Array.Clear(hits, 0, hits.Length); }

    internal static Vector3 Target(Player player, Sadle saddle, Vector3 fallback)
    {
        if (!player || !saddle) return fallback;
        // Later calls in the same frame for the same saddle return the cached point without
        // casting again.
        if (frame == Time.frameCount && ReferenceEquals(cached, saddle)) return point;
        GameCamera camera = GameCamera.instance;
        Character mount = saddle.GetCharacter();
        // Without a GameCamera, the ray starts at the eye and follows fallback, or the look
        // direction when fallback's squared length is 0.001 or less.
        Ray ray = camera ? new Ray(camera.transform.position, camera.transform.forward) : new Ray(player.GetEyePoint(), fallback.sqrMagnitude > .001f ? fallback : player.GetLookDir());
        float distance = 500;
        int count = Physics.RaycastNonAlloc(ray, hits, distance, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
        // The hits come back unordered, so the loop keeps the smallest distance. Hits on the
        // rider, the mount or within 0.01 m are skipped, and with no valid hit the point lies 500
        // m along the ray.
        for (int index = 0; index < count; index++)
        {
            RaycastHit hit = hits[index]; Character character = hit.collider ? hit.collider.GetComponentInParent<Character>() : null;
            if (ReferenceEquals(character, player) || ReferenceEquals(character, mount) || hit.distance <= .01f) continue;
            distance = Mathf.Min(distance, hit.distance);
        }
        frame = Time.frameCount; cached = saddle; return point = ray.GetPoint(distance);
    }

    internal static List<MountCapabilities.WeaponAttack> Attacks(Humanoid human)
    {
        // Only attacks whose weapon allows the current flying or walking state are kept. If none
        // match, every native attack is used.
        List<MountCapabilities.WeaponAttack> native = WizardActions.Attacks(human);
        List<MountCapabilities.WeaponAttack> preferred = native.Where(a => human.IsFlying() ? a.Weapon.m_shared.m_aiWhenFlying : a.Weapon.m_shared.m_aiWhenWalking).ToList();
        List<MountCapabilities.WeaponAttack> usable = preferred.Count > 0 ? preferred : native;
        // A custom order applies only when no mount provider is present and the prefab's rule has
        // a non-blank order.
        if (Providers.Mounts != null || !MountUpSetup.customMounts.TryGetValue(Utils.GetPrefabName(human.gameObject), out MountRule rule) || string.IsNullOrWhiteSpace(rule.customAttackOrder)) return usable;
        string[] order = rule.customAttackOrder.Split(',');
        List<ItemDrop.ItemData> inventory = human.GetInventory().GetAllItems();
        List<MountCapabilities.WeaponAttack> preset = [];
        // The first four comma-separated entries are read as inventory indices. Non-numeric or
        // out-of-range entries, and items without a usable attack, are skipped. With five items,
        // "2, x, 9" keeps only the attack for index 2.
        foreach (string item in order.Take(4)) if (int.TryParse(item.Trim(), out int index) && index >= 0 && index < inventory.Count)
            if (usable.FirstOrDefault(a => ReferenceEquals(a.Weapon, inventory[index])) is MountCapabilities.WeaponAttack attack) preset.Add(attack);
        // Fall back to all usable attacks when no preset entry is valid.
        return preset.Count > 0 ? preset : usable;
    }
}

[HarmonyPatch(typeof(Humanoid), nameof(Humanoid.GetAimDir))]
internal static class MountedCreatureAim
{
    [HarmonyPostfix]
    static void Postfix(Humanoid __instance, Vector3 fromPoint, ref Vector3 __result)
    {
        // Players keep their native aim. A mount with MountRiding replaces the result only when
        // Aim succeeds.
        if (!__instance || __instance is Player) return;
        MountRiding rider = __instance.GetComponent<MountRiding>();
        if (rider && rider.Aim(fromPoint, out Vector3 direction)) __result = direction.normalized;
    }
}

[HarmonyPatch(typeof(Attack), "GetProjectileSpawnPoint")]
internal static class MountedProjectileAim
{
    [HarmonyPostfix]
    static void Postfix(Humanoid ___m_character, Vector3 spawnPoint, ref Vector3 aimDir)
    {
        // Same rule as the aim postfix, applied to the projectile direction at the spawn point.
        if (!___m_character || ___m_character is Player) return;
        MountRiding rider = ___m_character.GetComponent<MountRiding>();
        if (rider && rider.Aim(spawnPoint, out Vector3 direction)) aimDir = direction.normalized;
    }
}

[HarmonyPatch] internal static class SingleMountedInputOwner
{
    static readonly System.Reflection.MethodInfo method = Providers.MountMethod("PrefixSetControls");
    /// <summary>
    /// The patch is prepared only when the provider exposes PrefixSetControls, and its first
    /// argument is taken as the player.
    /// </summary>
    [HarmonyPrepare] static bool Prepare() => method != null;
    [HarmonyTargetMethod] static System.Reflection.MethodBase Target() => method;

    [HarmonyPrefix]
    static bool Prefix(Player __0)
    {
        // The provider's prefix runs unchanged unless common controls are on and the argument is
        // the local player. Even then it is skipped only while that player rides a Sadle that
        // CommonMountInput controls.
        if (!Plugin.CommonControls.Value || !__0 || !ReferenceEquals(__0, Player.m_localPlayer)) return true;
        return __0.GetDoodadController() is not Sadle saddle || !CommonMountInput.Controller(saddle);
    }
}
