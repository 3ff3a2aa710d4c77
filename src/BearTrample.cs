/*
 * Gives tamed, fully grown creatures identified as "Bjorn" a trample hitbox while they run fast.
 * The hitbox is a scaled, weakened copy of the Lox run-damage object. Update decides each frame
 * whether trampling is active, builds the hitbox on first need and then only switches it on or
 * off. A Harmony prefix on Aoe.OnHit drops every hit from that hitbox except on trees, logs and
 * destructibles.
 */
using HarmonyLib;
using Jotunn.Managers;
using System.Reflection.Emit;
using UnityEngine;
using static RenteNo.Plugin;

namespace RenteNo;

internal sealed class BearTrample : MonoBehaviour {
    private Character bear;
    private ZNetView view;
    /// <summary>
    /// The copied run-damage object. It is built once, under a wrapper child of the bear, and after
    /// that it is only toggled.
    /// </summary>
    private GameObject damage;
    internal GameObject DamageObject => damage;

    internal static void Bind(Character c) {
        // Other creatures, growing young and bears that already have the component are skipped, so
        // calling this again is harmless.
        if (!c || !CreatureState.Is(c, "Bjorn") || c.GetComponent<Growup>() || c.GetComponent<BearTrample>()) return;
        c.gameObject.AddComponent<BearTrample>();
    }
    private void Awake() { bear = GetComponent<Character>(); view = GetComponent<ZNetView>(); }
    private void Update() {
        if (!bear || !view || !view.IsValid()) return;
        // Only the owning client runs the hitbox. Any non-empty value in that ZDO string turns
        // trampling off.
        bool active = ConfigReady && BearTrampling.Value && view.IsOwner() && bear.IsTamed() && !bear.IsDead() && bear.IsRunning()
                      && bear.IsOnGround() && !bear.IsSwimming() && !GetComponent<Rigidbody>().isKinematic
                      && view.GetZDO().GetString("bf_passenger_v1", "").Length == 0;
        // Vertical speed is ignored, so a velocity of (3, 9, 3) gives about 4.24 and counts, while
        // (2, 0, 2) gives about 2.83 and does not.
        Vector3 v = bear.GetVelocity(); v.y = 0; active &= v.magnitude > 4f;
        if (active && !damage) Create();
        if (damage && damage.activeSelf != active) damage.SetActive(active);
    }
    private void Create() {
        if (damage) return;
        MovementDamage prefab = PrefabManager.Instance.GetPrefab("Lox")?.GetComponent<MovementDamage>();
        // Returning here leaves damage null, so Update tries to build it again on the next frame
        // that qualifies.
        if (!prefab || !prefab.m_runDamageObject) return;
        // The wrapper starts inactive, so the copy stays inactive in the hierarchy while its Aoe
        // values are edited.
        GameObject wrapper = new("Ellavex bear running damage"); wrapper.SetActive(false);
        wrapper.transform.SetParent(transform, false); damage = Instantiate(prefab.m_runDamageObject, wrapper.transform, false);
        damage.name = "Ellavex_BearRunDamage"; damage.transform.localPosition = new(0, 0.8f, 1.2f); damage.transform.localRotation = Quaternion.identity;
        // A source scale of (2, 2, 2) becomes (1.1, 1.1, 1.1).
        damage.transform.localScale = Vector3.Scale(prefab.m_runDamageObject.transform.localScale, Vector3.one * 0.55f);
        damage.AddComponent<BearTrampleArea>();
        foreach (Aoe a in damage.GetComponentsInChildren<Aoe>(true)) {
            a.m_damage.Modify(0.5f); a.m_attackForce *= 0.5f;
            a.m_hitCharacters = false; a.m_hitFriendly = false; a.m_hitOwner = false; a.m_hitTerrain = false;
            // Registers the bear as the owner of each Aoe.
            a.Setup(bear, Vector3.zero, 0, null, null, null);
        }
        // The hitbox stays off until Update finds the bear trampling.
        damage.SetActive(false); wrapper.SetActive(true);
    }
    internal static bool NaturalObstacle(Collider collider) {
        GameObject hit = collider ? Projectile.FindHitObject(collider) : null;
        // Colliders that belong to a built piece or to any character are rejected, even when they
        // carry one of the three natural components.
        return hit && !hit.GetComponentInParent<Piece>() && !hit.GetComponentInParent<Character>()
               && (hit.GetComponent<TreeLog>() || hit.GetComponent<TreeBase>() || hit.GetComponent<Destructible>());
    }
    private void OnDisable() { if (damage) damage.SetActive(false); }
}
internal sealed class BearTrampleArea : MonoBehaviour { }

[HarmonyPatch(typeof(Aoe), "OnHit")]
internal static class BearTrampleTargets {
    /// <summary>
    /// Returning true lets the original OnHit run. Returning false skips it and reports the hit as
    /// not handled.
    /// </summary>
    [HarmonyPrefix] static bool Prefix(Aoe __instance, Collider collider, ref bool __result) {
        if (!__instance.GetComponentInParent<BearTrampleArea>(true)) return true;
        // Keep trampling limited to natural obstacles.
        if (BearTrample.NaturalObstacle(collider)) return true; __result = false; return false;
    }
}
