/*
 * Sends the game's area tame command through the administrator request path instead of the
 * original. After any tamed check that returns true for a creature lacking a Tameable, it asks
 * Ensure to restore one unless placement is ending.
 */
using HarmonyLib;
using UnityEngine;

namespace RenteNo;

[HarmonyPatch(typeof(Tameable), nameof(Tameable.TameAllInArea))]
internal static class AuthorizedTameCommand
{
    [HarmonyPrefix]
    private static bool Prefix(Vector3 point, float radius) { AdministrativeTaming.Around(point, radius); return false; }
}

[HarmonyPatch(typeof(Character), nameof(Character.IsTamed), typeof(float))]
internal static class RestoreAdministrativeTame
{
    [HarmonyPostfix]
    private static void Postfix(Character __instance, bool __result)
    {
        if (__result && __instance && !PlacementLifecycle.Ending
            && !__instance.GetComponent<Tameable>()) AdministrativeTaming.Ensure(__instance);
    }
}
