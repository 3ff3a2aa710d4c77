/*
 * Self-check for mounted camera collision and rider contact handling, run against live Unity
 * physics. Inspect builds inactive fixture bodies on layer 30 and patches
 * MountedCameraCollision.Context to report the fixture rider and mount. It then runs ray,
 * sphere-cast, overlap and contact-pair checks, throwing on the first failure. Objects, the patch
 * and the statics are torn down in finally whether the checks pass or throw.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace RenteNo;

/// <summary>
/// The lifecycle overrides are empty and never call base, so adding this component runs none of
/// Character's Awake, Start, enable, disable or destroy logic; FixturePlayer050 does the same for
/// Player.
/// </summary>
internal sealed class FixtureBody050 : Character {
    protected override void Awake() {
    }

    protected override void Start() {
    }

    protected override void OnEnable() {
    }

    protected override void OnDisable() {
    }

    protected override void OnDestroy() {
    }
}

internal sealed class FixturePlayer050 : Player {
    protected override void Awake() {
    }

    protected override void Start() {
    }

    protected override void OnEnable() {
    }

    protected override void OnDisable() {
    }

    protected override void OnDestroy() {
    }
}

internal static class MountedPhysics050Regression {
    private static Player rider;
    private static Character mount;

    /// <summary>
    /// Harmony prefix for MountedCameraCollision.Context: it writes the fixture rider and mount
    /// into the by-ref arguments, sets the result to true, and returns false so the original body
    /// is skipped.
    /// </summary>
    private static bool Context(ref Player player, ref Character animal, ref bool __result) {
        player = rider;
        animal = mount;
        __result = true;
        return false;
    }

    internal static int Inspect() {
        int checks = 0;
        Harmony harmony = new("Ellavex.Mounted050.PhysicsFixture");
        List<GameObject> objects = [];
        // Throws with the expectation text when a check fails and otherwise counts it, so a full
        // pass returns 12.
        void Check(bool value, string message) { if (!value) { throw new InvalidOperationException(message); } checks++; }
        // Objects start inactive on layer 30 and are tracked for cleanup; every query masks to 1
        // << 30, so only that layer's colliders can answer.
        GameObject Object(string name, Vector3 position) { GameObject result = new(name); result.SetActive(false); result.layer = 30; result.transform.position = position; objects.Add(result); return result; }
        Vector3 origin = new(12000f, 12000f, 12000f);
        try {
            GameObject mountObject = Object("ZF_050_MountBody", origin);
            mount = mountObject.AddComponent<FixtureBody050>();
            mount.enabled = false;
            GameObject riderObject = Object("ZF_050_RiderBody", origin + Vector3.right * 3f);
            rider = riderObject.AddComponent<FixturePlayer050>();
            rider.enabled = false;
            BoxCollider riderMain = riderObject.AddComponent<BoxCollider>();
            SphereCollider riderChild = riderObject.AddComponent<SphereCollider>();
            BoxCollider mainCollider = mountObject.AddComponent<BoxCollider>();
            mainCollider.center = Vector3.forward * 2f;
            mountObject.SetActive(true);
            riderObject.SetActive(true);
            GameObject wallObject = Object("ZF_050_WorldWall", origin + Vector3.forward * 6f);
            BoxCollider wall = wallObject.AddComponent<BoxCollider>();
            wallObject.SetActive(true);
            // Pushes the transform changes into the physics scene so the queries see the new
            // collider positions.
            Physics.SyncTransforms();

            // Baseline with no patch: the unit mount box centered 2 ahead has its near face at
            // z+1.5, before the wall face at z+5.5, and the rider 3 to the side is off the ray.
            Check(Physics.Raycast(origin, Vector3.forward, out RaycastHit native, 10f, 1 << 30) && native.collider == mainCollider, "native camera ray would first encounter its own body");
            harmony.Patch(AccessTools.Method(typeof(MountedCameraCollision), "Context"), prefix: new HarmonyMethod(AccessTools.Method(typeof(MountedPhysics050Regression), "Context")));
            Check(MountedCameraCollision.Raycast(origin, Vector3.forward, out RaycastHit guarded, 10f, 1 << 30) && guarded.collider == wall, "camera ray skips its own body and still stops at the world wall");
            Check(MountedCameraCollision.SphereCast(origin, 0.1f, Vector3.forward, out RaycastHit swept, 10f, 1 << 30) && swept.collider == wall, "camera sphere cast retains world-wall obstruction");
            // A sphere at z+2 lies inside the mount box, far from the rider (x+2.5 to x+3.5) and
            // the wall, so false means the own-body overlap was dropped.
            Check(!MountedCameraCollision.CheckSphere(origin + Vector3.forward * 2f, 0.1f, 1 << 30), "near-clip test ignores only the mount body overlap");
            Check(MountedCameraCollision.CheckSphere(wallObject.transform.position, 0.1f, 1 << 30), "near-clip test retains a real wall overlap");

            // 68 small boxes at z offsets 1.00 to 3.68 in 0.04 steps, each an own-body hit ahead
            // of the wall; parenting with worldPositionStays keeps those positions while making
            // them part of the mount hierarchy.
            for (int index = 0; index < 68; index++) {
                GameObject child = Object("ZF_050_OwnCollider_" + index, origin + Vector3.forward * (1f + index * 0.04f));
                child.transform.SetParent(mountObject.transform, true);
                child.AddComponent<BoxCollider>().size = Vector3.one * 0.1f;
                child.SetActive(true);
            }
            Physics.SyncTransforms();
            Check(MountedCameraCollision.Raycast(origin, Vector3.forward, out guarded, 10f, 1 << 30) && guarded.collider == wall, "saturated ray hit buffer cannot hide a world obstacle");
            Check(MountedCameraCollision.SphereCast(origin, 0.1f, Vector3.forward, out swept, 10f, 1 << 30) && swept.collider == wall, "saturated sphere hit buffer cannot hide a world obstacle");

            // A preexisting ignore on riderMain and mainCollider must survive both Refresh and
            // Restore, and a collider added after the first Refresh must be picked up by the
            // second.
            MountedContactPairs pairs = MountedContactPairs.Bind(rider);
            Physics.IgnoreCollision(riderMain, mainCollider, true);
            pairs.Refresh(mount);
            Check(Physics.GetIgnoreCollision(riderMain, mainCollider) && Physics.GetIgnoreCollision(riderChild, mainCollider), "contact repair keeps a preexisting ignore and covers an additional player collider");
            SphereCollider late = mountObject.AddComponent<SphereCollider>();
            late.center = Vector3.up * 2f;
            pairs.Refresh(mount);
            Check(Physics.GetIgnoreCollision(riderMain, late) && Physics.GetIgnoreCollision(riderChild, late), "new mount colliders are added without changing world collisions");
            pairs.Restore();
            Check(Physics.GetIgnoreCollision(riderMain, mainCollider), "restoration preserves a preexisting native collision ignore");
            Check(!Physics.GetIgnoreCollision(riderChild, mainCollider) && !Physics.GetIgnoreCollision(riderMain, late) && !Physics.GetIgnoreCollision(riderChild, late), "restoration releases only contact pairs introduced by Taming");
            Check(!Physics.GetIgnoreCollision(riderMain, wall), "world-wall physical contacts are never disabled");
            Plugin.Info("PHYSICS050 PASS " + checks + " active Unity collider/query checks with supplied camera ownership; no loaded-world navigation or rendered camera claim.");
            return checks;
        } finally {
            // Destroying the mount also destroys its parented children, so Unity's bool check
            // skips list entries already gone.
            foreach (GameObject item in objects) { if (item) { UnityEngine.Object.DestroyImmediate(item); } }
            // Removes only the patch made under this Harmony id, then clears the statics Context
            // read.
            harmony.UnpatchSelf();
            rider = null;
            mount = null;
        }
    }
}
