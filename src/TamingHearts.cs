/*
 * Replaces the progress effect shown while an animal is being tamed with a heart ring sized to the
 * animal's body, and keeps the native effect for Boar. Register clones the Boar soothe effect
 * under an inactive donor, reshapes its single particle system into a flat ring and registers it
 * as a network prefab. The TamingUpdate transpiler records Remaining before the native decrease
 * and redirects the one EffectList.Create call to Create, which shows hearts only on the owner and
 * only when the remaining time actually dropped. Footprint measures colliders and body renderers
 * to derive the ring's scale relative to the source radius.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace RenteNo
{
    internal static class TamingHearts
    {
        internal const string Prefab = "Ellavex_TamingHearts";
        /// <summary>
        /// Registered heart prefab; when it is non-null, Register has succeeded and later calls
        /// return early.
        /// </summary>
        private static GameObject template;
        private static EffectList progress;
        private static bool warned;
        /// <summary>
        /// Shape radius of the cloned particle system, used as the divisor that turns a body radius
        /// into a scale factor.
        /// </summary>
        private static float sourceRadius = 0.3f;
        private static readonly AccessTools.FieldRef<Tameable, ZNetView> View = AccessTools.FieldRefAccess<Tameable, ZNetView>("m_nview");
        private static readonly AccessTools.FieldRef<Tameable, Character> Animal = AccessTools.FieldRefAccess<Tameable, Character>("m_character");
        private static readonly AccessTools.FieldRef<Tameable, MonsterAI> AI = AccessTools.FieldRefAccess<Tameable, MonsterAI>("m_monsterAI");
        private static readonly AccessTools.FieldRef<Character, ZNetView> AnimalView = AccessTools.FieldRefAccess<Character, ZNetView>("m_nview");
        private static readonly AccessTools.FieldRef<BaseAI, ZNetView> AIView = AccessTools.FieldRefAccess<BaseAI, ZNetView>("m_nview");

        internal static void Register()
        {
            if (template) return;
            // Parenting the clone under an inactive object keeps its components from waking, so
            // its ZNetView does not register a network object during setup.
            var donor = new GameObject("ZF_dormant_taming_effect_donor");
            donor.SetActive(false);
            // The finally block keeps the donor alive across scenes only when template was set; on
            // any failure the donor and the partial clone are destroyed, and the error is logged
            // only once.
            try
            {
                var boar = PrefabManager.Instance.GetPrefab("Boar")?.GetComponent<Tameable>();
                // Picks the first enabled soothe entry whose prefab contains a particle system,
                // counting inactive children.
                var original = boar?.m_sootheEffect?.m_effectPrefabs?.FirstOrDefault(e => e != null && e.m_enabled && e.m_prefab && e.m_prefab.GetComponentInChildren<ParticleSystem>(true))?.m_prefab;
                if (!original || !original.activeSelf || !original.GetComponent<ZNetView>())
                    throw new InvalidOperationException("Active native Boar soothe network prefab unavailable.");
                var heart = UnityEngine.Object.Instantiate(original, donor.transform, false);
                heart.name = Prefab;
                var systems = heart.GetComponentsInChildren<ParticleSystem>(true);
                // Requires exactly one particle system with a positive radius, because the scaling
                // math divides by that radius.
                if (systems.Length != 1 || systems[0].shape.radius <= 0f) throw new InvalidOperationException("Native soothe particle layout changed.");
                var main = systems[0]; sourceRadius = main.shape.radius; main.transform.localPosition = Vector3.zero;
                // A circle rotated 90 degrees around X lies flat, and a radius thickness of zero
                // emits only from its edge, which gives a ring.
                var shape = main.shape; shape.shapeType = ParticleSystemShapeType.Circle; shape.rotation = new Vector3(90f, 0f, 0f); shape.radiusThickness = 0f;
                // Shape scaling lets the transform's scale widen the emitter without enlarging the
                // individual particles.
                var module = main.main; module.scalingMode = ParticleSystemScalingMode.Shape;
                // Sends the instance's initial scale through the network so peers see the same
                // ring size.
                heart.GetComponent<ZNetView>().m_syncInitialScale = true;
                PrefabManager.Instance.AddPrefab(heart); heart.SetActive(true); template = heart;
                progress = new EffectList { m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = heart } } };
                Plugin.Info("Registered native Boar taming hearts; owner-only native progress call, collider footprint and network scale.");
            }
            catch (Exception ex) { if (!warned) { warned = true; Plugin.Error("Taming heart registration unavailable; progression unchanged: " + ex); } }
            finally { if (template) UnityEngine.Object.DontDestroyOnLoad(donor); else UnityEngine.Object.Destroy(donor); }
        }

        internal static bool Ready(Tameable tame)
        {
            // Any missing component or invalid view, or a dead animal, returns false, and the
            // prefix then skips TamingUpdate entirely.
            if (!tame || !tame.enabled || PlacementLifecycle.Ending || !ZNet.instance || !ZNetScene.instance) return false;
            var net = View(tame); var animal = Animal(tame); var ai = AI(tame);
            return net && net.IsValid() && animal && AnimalView(animal) && AnimalView(animal).IsValid() &&
                ai && AIView(ai) && AIView(ai).IsValid() && !animal.IsDead();
        }
        /// <summary>
        /// Returns NaN when the tame isn't ready; a ZDO with no stored value reports the full
        /// taming time.
        /// </summary>
        internal static float Remaining(Tameable tame) => !Ready(tame) ? float.NaN :
            View(tame).GetZDO().GetFloat(ZDOVars.s_tameTimeLeft, tame.m_tamingTime);

        internal static void Footprint(Tameable tame, out Vector3 center, out Vector3 scale)
        {
            var hull = tame.GetComponent<CapsuleCollider>();
            // Defaults used when no collider yields bounds: a box with radius 0.4 and height 1.4,
            // centred 0.7 above the pivot.
            var radius = 0.4f; var height = 1.4f;
            center = tame.transform.position + Vector3.up * 0.7f;
            var collider = hull ? (Collider)hull : tame.GetComponent<Collider>();
            // World-space collider bounds are preferred; the capsule fallback computes the size
            // from its local dimensions and the lossy scale, keeping the height at least the
            // diameter.
            if (collider && collider.bounds.size.sqrMagnitude > 0f)
            {
                var b = collider.bounds; center = b.center; height = b.size.y; radius = Mathf.Max(b.extents.x, b.extents.z);
            }
            else if (hull)
            {
                var s = tame.transform.lossyScale;
                center = tame.transform.TransformPoint(hull.center);
                radius = hull.radius * Mathf.Max(Mathf.Abs(s.x), Mathf.Abs(s.z));
                height = Mathf.Max(hull.height * Mathf.Abs(s.y), radius * 2f);
            }
            var bounds = new Bounds(center, new Vector3(radius * 2f, height, radius * 2f));
            var visual = tame.transform.Find("Visual");
            var character = tame.GetComponent<Character>();
            // Grows the box by the skinned meshes under "Visual" that belong to this character and
            // not to a saddle, skipping bounds that are non-finite or empty.
            if (visual) foreach (var renderer in visual.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                if (renderer && !renderer.GetComponentInParent<Sadle>() &&
                    renderer.GetComponentInParent<Character>() == character)
                {
                    var b = renderer.bounds;
                    if (Finite(b.center) && Finite(b.size) && b.size.sqrMagnitude > 0f) bounds.Encapsulate(b);
                }
            // Lifts the ring by 15% of the body height above the box centre.
            center = bounds.center + Vector3.up * (bounds.size.y * 0.15f);
            var bodyRadiusX = Mathf.Clamp(bounds.extents.x, 0.08f, 20f);
            var bodyRadiusZ = Mathf.Clamp(bounds.extents.z, 0.08f, 20f);
            // For example, extents.x 0.5 and a source radius of 0.3 give (0.5 * 1.42 + 0.08) / 0.3
            // ≈ 2.63; the clamp keeps each radius between 0.08 and 20, and Y stays 1.
            scale = new Vector3((bodyRadiusX * 1.42f + 0.08f) / sourceRadius, 1f, (bodyRadiusZ * 1.42f + 0.08f) / sourceRadius);
        }
        /// <summary>
        /// Takes EffectList.Create's receiver and arguments, followed by the tame and the remaining
        /// time read before DecreaseRemainingTime, which matches the stack the transpiler builds.
        /// </summary>
        internal static GameObject[] Create(EffectList original, Vector3 position, Quaternion rotation, Transform parent, float scale, int variant, ZDOID player, Tameable tame, float before)
        {
            if (!Ready(tame) || !View(tame).IsOwner() || tame.IsTamed()) return Array.Empty<GameObject>();
            // The negated comparison also returns nothing for a NaN remaining; hearts appear only
            // while taming is unfinished and the time went down, for example from 1800 to 1799.
            var remaining = Remaining(tame); if (!(remaining > 0f && remaining < before)) return Array.Empty<GameObject>();
            if (Utils.GetPrefabName(tame.gameObject) == "Boar")
            {
                // Boar keeps its native effect, which is used only when every enabled entry has a
                // prefab.
                if (original?.m_effectPrefabs == null || !original.m_effectPrefabs.All(e => e != null && (!e.m_enabled || e.m_prefab))) return Array.Empty<GameObject>();
                return original.Create(position, rotation, parent, scale, variant, player);
            }
            // Returns nothing when the prefab the scene resolves by this name is no longer the
            // registered template.
            if (!template || progress == null || ZNetScene.instance.GetPrefab(Prefab) != template) return Array.Empty<GameObject>();
            Footprint(tame, out var footprintCenter, out var footprintScale);
            if (!Finite(footprintCenter) || !Finite(footprintScale)) return Array.Empty<GameObject>();
            var instances = progress.Create(footprintCenter, Quaternion.identity, null, 1f, -1, default);
            foreach (var heart in instances)
            {
                if (!heart) continue;
                var net = heart.GetComponent<ZNetView>();
                // The scale is set only through an owned, valid view, because the owner is the one
                // that writes it to the network.
                if (net && net.IsValid() && net.IsOwner()) net.SetLocalScale(footprintScale);
            }
            return instances;
        }
        private static bool Finite(Vector3 v) => !float.IsNaN(v.x) && !float.IsNaN(v.y) && !float.IsNaN(v.z) &&
            !float.IsInfinity(v.x) && !float.IsInfinity(v.y) && !float.IsInfinity(v.z);
    }
    [HarmonyPatch(typeof(Tameable), "TamingUpdate")]
    internal static class NativeTamingHearts
    {
        /// <summary>
        /// Priority.First runs this prefix ahead of others; returning false skips the native
        /// TamingUpdate for tames that aren't fully set up.
        /// </summary>
        [HarmonyPrefix, HarmonyPriority(Priority.First)]
        private static bool Prefix(Tameable __instance) => TamingHearts.Ready(__instance);

        [HarmonyTranspiler]
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> source, ILGenerator generator)
        {
            var code = source.ToList(); var create = AccessTools.Method(typeof(EffectList), nameof(EffectList.Create));
            // Leaves the method untouched unless it has exactly one Create call, loads
            // m_sootheEffect and calls DecreaseRemainingTime.
            if (code.Where(i => i.Calls(create)).ToList().Count != 1 || !code.Any(i => i.LoadsField(AccessTools.Field(typeof(Tameable), "m_sootheEffect")))
                || !code.Any(i => i.Calls(AccessTools.Method(typeof(Tameable), "DecreaseRemainingTime"))))
            { Plugin.Error("Native TamingUpdate effect contract changed; heart routing not applied. Progression left native."); return code; }
            var beforeTime = generator.DeclareLocal(typeof(float));
            // The new body starts by storing Remaining in a local, so the value is taken before
            // the native code decreases it.
            var replacement = new List<CodeInstruction>
            {
                new CodeInstruction(OpCodes.Ldarg_0), new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(TamingHearts), nameof(TamingHearts.Remaining))),
                new CodeInstruction(OpCodes.Stloc, beforeTime)
            };
            foreach (var instruction in code)
            {
                if (instruction.Calls(create))
                {
                    // Moves labels and exception blocks onto the first pushed argument, so jumps
                    // and try regions that targeted the call still cover the added loads.
                    var receiver = new CodeInstruction(OpCodes.Ldarg_0); receiver.labels.AddRange(instruction.labels); instruction.labels.Clear();
                    receiver.blocks.AddRange(instruction.blocks); instruction.blocks.Clear();
                    replacement.Add(receiver); replacement.Add(new CodeInstruction(OpCodes.Ldloc, beforeTime));
                    // The call becomes static: the EffectList already on the stack is its first
                    // argument, and the two added values are its last.
                    instruction.opcode = OpCodes.Call; instruction.operand = AccessTools.Method(typeof(TamingHearts), nameof(TamingHearts.Create));
                }
                replacement.Add(instruction);
            }
            return replacement;
        }
    }
}
