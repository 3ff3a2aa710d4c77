/*
 * Replaces the visible effect of taming progress with a heart particle effect sized to the animal
 * being tamed. Register clones the Boar soothe effect once into a networked template. A transpiler
 * on Tameable.TamingUpdate records the remaining taming time before the native code runs and
 * reroutes its single EffectList.Create call to TamingHearts.Create. That method shows hearts only
 * on the owning peer, and only when the time actually dropped. Boars keep the native effect; other
 * animals get the template spawned at a collider-and-mesh footprint with a synced scale. A prefix
 * skips TamingUpdate entirely while Ready fails.
 */
namespace RenteNo
{
    using System;
    using System.Linq;
    using HarmonyLib;
    using Jotunn.Managers;
    using UnityEngine;

    // Template is derived dormant; scale is synchronised after network registration.
    internal static class TamingHearts
    {
        internal const string Prefab = "Ellavex_TamingHearts";
        private static readonly AccessTools.FieldRef<Tameable, ZNetView> View = AccessTools.FieldRefAccess<Tameable, ZNetView>("m_nview");
        private static readonly AccessTools.FieldRef<Tameable, Character> Animal = AccessTools.FieldRefAccess<Tameable, Character>("m_character");
        private static readonly AccessTools.FieldRef<Tameable, MonsterAI> AI = AccessTools.FieldRefAccess<Tameable, MonsterAI>("m_monsterAI");
        private static readonly AccessTools.FieldRef<Character, ZNetView> AnimalView = AccessTools.FieldRefAccess<Character, ZNetView>("m_nview");
        private static readonly AccessTools.FieldRef<BaseAI, ZNetView> AIView = AccessTools.FieldRefAccess<BaseAI, ZNetView>("m_nview");
        /// <summary>
        /// Stays null until Register succeeds; Create checks it, and because a failed Register
        /// leaves it null, a later call tries again.
        /// </summary>
        private static GameObject template;
        private static EffectList progress;
        /// <summary>
        /// Cone radius of the source particle shape, read in Register; Footprint divides by it so
        /// the x and z scales turn a wanted radius into a multiple of the native one.
        /// </summary>
        private static float sourceRadius = 0.3f;
        /// <summary>
        /// Limits the failure log to one message even when Register is retried.
        /// </summary>
        private static bool warned;

        internal static void Register()
        {
            if (template) return;
            // The clone is made under this inactive parent so it stays inactive in the hierarchy
            // while it is edited and registered; the finally block destroys the donor.
            GameObject donor = new("ZF_dormant_taming_effect_donor"); // created before active native setup
            donor.SetActive(false);
            try
            {
                GameObject source = PrefabManager.Instance.GetPrefab("Boar")?.GetComponent<Tameable>()?.m_sootheEffect?
                    .m_effectPrefabs?.FirstOrDefault(e => e != null && e.m_enabled && e.m_prefab &&
                        e.m_prefab.GetComponentInChildren<ParticleSystem>(true))?.m_prefab;
                // The source must be active and networked, because the copy is registered as a
                // network prefab and its ZNetView carries the scale.
                if (!source || !source.activeSelf || !source.GetComponent<ZNetView>())
                    throw new InvalidOperationException("Active native Boar soothe network prefab unavailable.");
                GameObject copy = UnityEngine.Object.Instantiate(source, donor.transform, false);
                copy.name = Prefab;
                ParticleSystem[] systems = copy.GetComponentsInChildren<ParticleSystem>(true);
                // The scale maths assumes exactly one particle system with a positive radius; any
                // other layout aborts before the prefab is added.
                if (systems.Length != 1 || systems[0].shape.radius <= 0.0f)
                    throw new InvalidOperationException("Native soothe particle layout changed.");
                ParticleSystem particles = systems[0];
                sourceRadius = particles.shape.radius;
                particles.transform.localPosition = Vector3.zero;
                ParticleSystem.ShapeModule shape = particles.shape;
                // A cone rotated 90 degrees about x with zero radius thickness emits from the rim
                // of a horizontal circle, so the hearts ring the footprint.
                shape.shapeType = ParticleSystemShapeType.Cone;
                shape.rotation = new Vector3(90f, 0f, 0f);
                shape.radiusThickness = 0f;
                ParticleSystem.MainModule main = particles.main;
                // Hierarchy scaling lets the transform scale set through SetLocalScale resize the
                // emission shape.
                main.scalingMode = ParticleSystemScalingMode.Hierarchy;
                // Asks the network view to carry the initial scale, so other peers see the same
                // size.
                copy.GetComponent<ZNetView>().m_syncInitialScale = true;
                PrefabManager.Instance.AddPrefab(copy);
                copy.SetActive(true);
                template = copy;
                // Wraps the template in an EffectList so Create can spawn it the same way the
                // native effect is spawned.
                progress = new EffectList { m_effectPrefabs = [new EffectList.EffectData { m_prefab = copy }] };
                Plugin.Info("Registered native Boar taming hearts; owner-only native progress call, collider footprint and network scale.");
            }
            catch (Exception error) { if (!warned) { warned = true; Plugin.Error("Taming heart registration unavailable; progression unchanged: " + error); } }
            finally { UnityEngine.Object.Destroy(donor); }
        }

        internal static bool Ready(Tameable tame)
        {
            // Reads the game's own private fields; any missing or invalid view, a dead animal or
            // PlacementLifecycle.Ending stops both taming updates and hearts.
            if (!tame || !tame.enabled || PlacementLifecycle.Ending || !ZNet.instance || !ZNetScene.instance) return false;
            ZNetView z = View(tame);
            Character animal = Animal(tame);
            MonsterAI monsterAI = AI(tame);
            return z && z.IsValid() && animal && AnimalView(animal) && AnimalView(animal).IsValid() &&
                monsterAI && AIView(monsterAI) && AIView(monsterAI).IsValid() && !animal.IsDead();
        }

        /// <summary>
        /// NaN marks a tame that is not ready; when no value is stored, the ZDO read falls back to
        /// the full m_tamingTime.
        /// </summary>
        internal static float Remaining(Tameable tame) => !Ready(tame) ? float.NaN : View(tame).GetZDO().GetFloat(ZDOVars.s_tameTimeLeft, tame.m_tamingTime);

        /// <summary>
        /// The box starts as a default shape 0.8 wide and 1.4 tall, centred 0.7 above the animal's
        /// origin. It is then replaced by collider bounds or scaled capsule dimensions, and finally
        /// grows to include the animal's own skinned meshes.
        /// </summary>
        internal static void Footprint(Tameable tame, out Vector3 center, out Vector3 scale)
        {
            CapsuleCollider collider = tame.GetComponent<CapsuleCollider>();
            float radius = .40f, height = 1.40f;
            center = tame.transform.position + Vector3.up * .70f;
            Collider basic = collider ? collider : tame.GetComponent<Collider>();
            // Bounds can be zero-sized, as on a disabled collider; in that case the capsule's own
            // radius and height are scaled by the world scale instead.
            if (basic && basic.bounds.size.sqrMagnitude > 0f)
            {
                Bounds b = basic.bounds;
                center = b.center;
                height = b.size.y;
                radius = Mathf.Max(b.extents.x, b.extents.z);
            }
            else if (collider)
            {
                Vector3 world = tame.transform.lossyScale;
                center = tame.transform.TransformPoint(collider.center);
                radius = collider.radius * Mathf.Max(Mathf.Abs(world.x), Mathf.Abs(world.z));
                // Height is at least the diameter, so a short capsule still gives a box as tall as
                // it is wide.
                height = Mathf.Max(collider.height * Mathf.Abs(world.y), radius * 2f);
            }
            Bounds footprint = new(center, new Vector3(radius * 2f, height, radius * 2f));
            Transform visual = tame.transform.Find("Visual");
            Character animal = tame.GetComponent<Character>();
            if (visual)
            {
                // Only skinned meshes under Visual count, and those under a Sadle or owned by a
                // different Character are skipped, so the box grows only to the animal's own body.
                foreach (SkinnedMeshRenderer rendered in visual.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                    if (rendered && !rendered.GetComponentInParent<Sadle>() &&
                        rendered.GetComponentInParent<Character>() == animal)
                    {
                        Bounds b = rendered.bounds;
                        if (Finite(b.center) && Finite(b.size) && b.size.sqrMagnitude > 0f) footprint.Encapsulate(b);
                    }
            }
            // The centre is lifted by 15% of the box height above its middle.
            center = footprint.center + Vector3.up * (footprint.size.y * .15f);
            float x = Mathf.Clamp(footprint.extents.x, .08f, 20f), z = Mathf.Clamp(footprint.extents.z, .08f, 20f);
            // Example: an extent of 0.5 with sourceRadius 0.3 gives (0.5 * 1.42 + 0.08) / 0.3 ≈
            // 2.63. Clamping keeps extents in 0.08..20, so the ring radius is at least about 0.19,
            // and y stays 1.
            scale = new Vector3(((x * 1.42f) + .08f) / sourceRadius, 1f, ((z * 1.42f) + .08f) / sourceRadius);
        }

        /// <summary>
        /// Stands in for EffectList.Create inside TamingUpdate: the first seven parameters are the
        /// native call's receiver and arguments, and the last two are pushed by the transpiler.
        /// </summary>
        internal static GameObject[] Create(EffectList original, Vector3 position, Quaternion rotation, Transform parent,
            float scale, int variant, ZDOID player, Tameable tame, float before)
        {
            if (!Ready(tame) || !View(tame).IsOwner() || tame.IsTamed()) return [];
            float after = Remaining(tame);
            // The negated comparisons make a NaN from Remaining fail both tests. Hearts appear
            // only while taming is unfinished and the time strictly decreased since the update
            // began, for example from 20 to 19.5.
            if (!(after > 0f) || !(after < before)) return [];
            if (Utils.GetPrefabName(tame.gameObject) == "Boar")
            {
                // Boars keep their native effect, but only when every entry is non-null and each
                // enabled entry has a prefab.
                return original?.m_effectPrefabs == null || !original.m_effectPrefabs.All(e => e != null && (!e.m_enabled || e.m_prefab))
                    ? [] : original.Create(position, rotation, parent, scale, variant, player);
            }
            // Spawns nothing if the prefab the scene has registered under this name is not this
            // template.
            if (!template || progress == null || ZNetScene.instance.GetPrefab(Prefab) != template) return [];
            Footprint(tame, out Vector3 center, out Vector3 footprintScale);
            if (!Finite(center) || !Finite(footprintScale)) return [];
            // Spawned unparented, at identity rotation, with scale 1 and no player, because the
            // size comes from the network scale instead.
            GameObject[] effects = progress.Create(center, Quaternion.identity, null, 1f, -1, default(ZDOID));
            // Only a valid view owned by this peer is scaled, so the synced scale comes from the
            // spawner.
            foreach (GameObject effect in effects) if (effect && effect.GetComponent<ZNetView>() is { } network &&
                network.IsValid() && network.IsOwner()) network.SetLocalScale(footprintScale);
            return effects;
        }

        private static bool Finite(Vector3 v) => !float.IsNaN(v.x) && !float.IsNaN(v.y) && !float.IsNaN(v.z) &&
            !float.IsInfinity(v.x) && !float.IsInfinity(v.y) && !float.IsInfinity(v.z);
    }

    [HarmonyPatch(typeof(Tameable), "TamingUpdate")]
    internal static class NativeTamingHearts
    {
        /// <summary>
        /// Returning false skips native TamingUpdate, including its decrease of the remaining time,
        /// while the tame is not Ready.
        /// </summary>
        [HarmonyPrefix, HarmonyPriority(800)]
        private static bool Prefix(Tameable __instance) => TamingHearts.Ready(__instance);

        [HarmonyTranspiler]
        private static System.Collections.Generic.IEnumerable<CodeInstruction> Transpiler(
            System.Collections.Generic.IEnumerable<CodeInstruction> source, System.Reflection.Emit.ILGenerator generator)
        {
            var instructions = source.ToList();
            var create = AccessTools.Method(typeof(EffectList), nameof(EffectList.Create));
            // The rewrite applies only when the method still has exactly one EffectList.Create
            // call, reads m_sootheEffect and calls DecreaseRemainingTime; otherwise the original
            // instructions are returned unchanged.
            if (instructions.Where(i => i.Calls(create)).ToList().Count != 1 ||
                !instructions.Any(i => i.LoadsField(AccessTools.Field(typeof(Tameable), "m_sootheEffect"))) ||
                !instructions.Any(i => i.Calls(AccessTools.Method(typeof(Tameable), "DecreaseRemainingTime"))))
            { Plugin.Error("Native TamingUpdate effect contract changed; heart routing not applied. Progression left native."); return instructions; }
            var before = generator.DeclareLocal(typeof(float));
            // This prologue stores Remaining(this) in a new local before any native code runs,
            // which gives Create its before value.
            System.Collections.Generic.List<CodeInstruction> result = [
                new CodeInstruction(System.Reflection.Emit.OpCodes.Ldarg_0),
                new CodeInstruction(System.Reflection.Emit.OpCodes.Call, AccessTools.Method(typeof(TamingHearts), nameof(TamingHearts.Remaining))),
                new CodeInstruction(System.Reflection.Emit.OpCodes.Stloc, before)];
            foreach (CodeInstruction instruction in instructions)
            {
                if (instruction.Calls(create))
                {
                    var tame = new CodeInstruction(System.Reflection.Emit.OpCodes.Ldarg_0);
                    // Labels and exception blocks move to the first inserted instruction, so
                    // branches into the call site still execute the added pushes.
                    tame.labels.AddRange(instruction.labels); instruction.labels.Clear();
                    tame.blocks.AddRange(instruction.blocks); instruction.blocks.Clear();
                    result.Add(tame); result.Add(new CodeInstruction(System.Reflection.Emit.OpCodes.Ldloc, before));
                    // With this and before on the stack after the native arguments, the virtual
                    // call becomes a static call whose first parameter takes the EffectList
                    // receiver.
                    instruction.opcode = System.Reflection.Emit.OpCodes.Call;
                    instruction.operand = AccessTools.Method(typeof(TamingHearts), nameof(TamingHearts.Create));
                }
                result.Add(instruction);
            }
            return result;
        }
    }
}
