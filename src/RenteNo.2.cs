/*
 * Patches MonsterAI so its targeting, attack-choice and eating code works for characters that are
 * not Humanoid, and adds a self-check routine for deer sex, coat and mesh handling and for the
 * animal map markers. The four Harmony patch classes each change one method on their own and share
 * no state. Inspect spawns animals through a factory the caller passes in and counts each
 * assertion that passes through Fail. It writes PNG exports under the preset folder, then restores
 * the marker setting and clears the marker registry whether it passes or throws.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using YamlDotNet.Serialization;
using Path = System.IO.Path;
namespace RenteNo;

[HarmonyPatch(typeof(MonsterAI), nameof(MonsterAI.UpdateTarget))]
internal static class AnimalTargeting
{
    /// <summary>
    /// Finds the first ldarg.1 that is directly followed by a load of m_aiCannotTargetOthers, and
    /// makes the flag come from the AI's own m_character instead of argument 1. Only that first
    /// match is rewritten. If no match is found, the method is returned unchanged.
    /// </summary>
    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        List<CodeInstruction> codes = new(instructions);
        FieldInfo pacification = AccessTools.Field(typeof(Character), nameof(Character.m_aiCannotTargetOthers));
        FieldInfo owner = AccessTools.Field(typeof(BaseAI), "m_character");
        for (int i = 0; i + 1 < codes.Count; ++i)
        {
            if (codes[i].opcode != OpCodes.Ldarg_1 || !codes[i + 1].LoadsField(pacification)) continue;
            // The existing instruction object is edited rather than replaced, so any labels or
            // jump targets on it stay valid.
            codes[i].opcode = OpCodes.Ldarg_0;
            // Inserting at i + 1 places the new load between ldarg.0 and the flag load, giving
            // this → m_character → m_aiCannotTargetOthers.
            codes.Insert(i + 1, new CodeInstruction(OpCodes.Ldfld, owner));
            break;
        }
        return codes;
    }
}

[HarmonyPatch(typeof(MonsterAI), nameof(MonsterAI.SelectBestAttack))]
internal static class AnimalWeaponSelection
{
    /// <summary>
    /// Runs the original when a humanoid is given, when the AI has no character, or when its
    /// character is a Humanoid. Unity's null test also treats destroyed objects as missing. In the
    /// remaining case, a non-humanoid animal, the patch returns a null attack and skips the
    /// original.
    /// </summary>
    private static bool Prefix(Humanoid humanoid, Character ___m_character, ref ItemDrop.ItemData __result)
    {
        if (humanoid || !___m_character || ___m_character is Humanoid) return true;
        __result = null;
        return false;
    }
}

[HarmonyPatch(typeof(MonsterAI), nameof(MonsterAI.UpdateConsumeItem))]
internal static class AnimalEatingEffects
{
    /// <summary>
    /// One shared empty list handed out for every missing humanoid, so callers must never add to
    /// it.
    /// </summary>
    private static readonly EffectList NoEffects = new();
    private static EffectList EffectsFor(Humanoid humanoid)
    {
        // Unity's bool conversion sends both null and destroyed humanoids to the empty list.
        return humanoid ? humanoid.m_consumeItemEffects : NoEffects;
    }
    /// <summary>
    /// Turns each ldfld of m_consumeItemEffects into a call to EffectsFor. The stack stays balanced
    /// because the call takes the same Humanoid reference the field load would have popped. Reusing
    /// each instruction object keeps its labels.
    /// </summary>
    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        FieldInfo effects = AccessTools.Field(typeof(Humanoid), nameof(Humanoid.m_consumeItemEffects));
        MethodInfo resolve = AccessTools.Method(typeof(AnimalEatingEffects), nameof(EffectsFor));
        foreach (CodeInstruction instruction in instructions)
        {
            if (instruction.LoadsField(effects))
            {
                instruction.opcode = OpCodes.Call;
                instruction.operand = resolve;
            }
            yield return instruction;
        }
    }
}

[HarmonyPatch(typeof(MonoUpdatersExtra), nameof(MonoUpdatersExtra.UpdateAI))]
internal static class AnimalUpdateBatch
{
    /// <summary>
    /// In Harmony, a finalizer that returns void does not swallow the exception, so it still
    /// propagates. When UpdateAI throws, the container list is emptied so the failed pass leaves
    /// nothing in it. The list is left alone when it is the same object as source, so the source
    /// list is never wiped.
    /// </summary>
    private static void Finalizer(Exception __exception, List<IUpdateAI> container, List<IUpdateAI> source)
    {
        if (__exception is null || container is null || ReferenceEquals(container, source)) return;
        container.Clear();
    }
}

internal static class AnimalMapNativeRegression
{
    /// <summary>
    /// Throws InvalidOperationException naming the first failed check. On success it returns the
    /// number of checks that passed. Markers are forced on for the run and restored in finally.
    /// </summary>
    internal static int Inspect(Func<string, Character> actor, ZNetScene scene, ZDOMan manager)
    {
        int checks = 0;
        string output = Path.Combine(PresetLibrary.Folder, "diagnostics", "animals042");
        Directory.CreateDirectory(output);
        bool old = Plugin.Markers.Value;
        Plugin.Markers.Value = true;
        List<Character> spawned = new();
        try
        {
            // The actor factory is called once per name here. Its results go into spawned, which
            // the marker checks below use.
            string[] species = { "Wolf", "Boar", "Hare", "Greyling", "Deer" };
            for (int index = 0; index < species.Length; ++index)
            {
                Character animal = actor(species[index]);
                spawned.Add(animal);
                ZDO durable = animal.GetComponent<ZNetView>().GetZDO();
                if (species[index] == "Deer")
                {
                    SkinnedMeshRenderer[] renderers = animal.GetComponentsInChildren<SkinnedMeshRenderer>(true);
                    foreach (SkinnedMeshRenderer native in renderers)
                        Plugin.Info("DEER042 NATIVE renderer=" + native.name + " mesh=" + native.sharedMesh?.name +
                            " bones=" + string.Join(",", native.bones.Where(b => b).Select(b => b.name)) +
                            " materials=" + string.Join(",", native.sharedMaterials.Where(m => m).Select(m => m.name + ":" + m.mainTexture?.name)));
                    Dictionary<SkinnedMeshRenderer, Material[]> nativeMaterials = renderers.ToDictionary(r => r, r => r.sharedMaterials);
                    // Level 1 is expected to be the spotted doe, and levels 2 and 3 are starred
                    // stags with the male size factor.
                    for (int level = 1; level <= 3; ++level)
                    {
                        animal.SetLevel(level);
                        AnimalSexState.Ensure(animal);
                        SexBody sexBody = SexBody.Bind(animal);
                        sexBody.Refresh();
                        SexStats.Refresh(animal);
                        DeerState.Refresh(animal);
                        Fail(AnimalSexState.Read(animal) == DeerTraits.Sex(level) &&
                            durable.GetInt("zf_sex_v1", 0) == (int)DeerTraits.Sex(level), "native Deer level sex assignment " + level, ref checks);
                        Fail(animal.GetHoverName() == Texts.L(DeerTraits.NameKey(level)), "native Deer default hover name " + level, ref checks);
                        Fail(Mathf.Abs(sexBody.Factor - (level == 1 ? 1f : BearGenetics.MaleFactor.Value)) < .0001f, "Deer uses existing sex size factor " + level, ref checks);
                        float health = animal.GetMaxHealth();
                        float scale = animal.transform.localScale.x;
                        // Five extra refreshes must leave max health and scale unchanged, which
                        // shows that refreshing does not stack bonuses.
                        for (int repeat = 0; repeat < 5; ++repeat)
                        {
                            sexBody.Refresh();
                            SexStats.Refresh(animal);
                            DeerState.Refresh(animal);
                        }
                        Fail(Mathf.Abs(health - animal.GetMaxHealth()) < .0001f && Mathf.Abs(scale - animal.transform.localScale.x) < .0001f,
                            "Deer idempotent stats/scale " + level, ref checks);
                        // Expected health is base × level × 1.10 for males. For example, with base
                        // 100 a level-2 stag must read 220 and a level-3 stag 330, while a level-1
                        // doe stays at 100.
                        Fail(Mathf.Abs(health - animal.GetMaxHealthBase() * level * (level == 1 ? 1f : 1.10f)) < .001f,
                            "Deer star HP and sex bonus compose once " + level, ref checks);
                        if (level == 1)
                        {
                            Fail(renderers.Any(r => r.sharedMaterials.Any(m => m && m.name.StartsWith("ZF_DoeSpots_", StringComparison.Ordinal))),
                                "native doe actually receives a spotted private material", ref checks);
                            foreach (SkinnedMeshRenderer renderer in renderers)
                            {
                                Mesh modified = renderer.sharedMesh;
                                // Reads the untouched mesh from the registered Deer prefab,
                                // matching renderers by name. First throws if no renderer has that
                                // name.
                                SkinnedMeshRenderer nativeRenderer = PrefabManager.Instance.GetPrefab("Deer").GetComponentsInChildren<SkinnedMeshRenderer>(true).First(n => n.name == renderer.name);
                                Mesh nativeMesh = nativeRenderer.sharedMesh;
                                Mesh nativeBake = new(), modifiedBake = new();
                                try
                                {
                                    // Both meshes are baked through the same renderer and pose, so
                                    // the vertex positions can be compared directly.
                                    renderer.sharedMesh = nativeMesh; renderer.BakeMesh(nativeBake, false);
                                    renderer.sharedMesh = modified; renderer.BakeMesh(modifiedBake, false);
                                    int[] triangles = nativeBake.triangles;
                                    Vector3[] nativePositions = nativeBake.vertices;
                                    Vector3[] atlasPositions = modifiedBake.vertices;
                                    // The modified mesh must have one vertex per triangle corner.
                                    // A native mesh with 300 indices therefore needs 300 modified
                                    // vertices and the same 300 indices.
                                    Fail(triangles.Length == modified.vertexCount && triangles.Length == modifiedBake.triangles.Length,
                                        "atlas duplicates vertices without adding or losing faces", ref checks);
                                    // Corner i of the modified mesh must lie within 0.0001 of the
                                    // native vertex that triangle index i points to.
                                    Fail(triangles.Select((index, i) => Vector3.Distance(nativePositions[index], atlasPositions[i])).All(distance => distance < .0001f),
                                        "atlas preserves exact skinned native surface", ref checks);
                                    Fail(modified.bindposes.Length == nativeMesh.bindposes.Length && modified.boneWeights.All(w => Mathf.Abs(w.weight0 + w.weight1 + w.weight2 + w.weight3 - 1f) < .001f),
                                        "private atlas retains native bind poses and normalized bone weights", ref checks);
                                }
                                finally
                                {
                                    // The modified mesh is put back and the temporary bake meshes
                                    // are destroyed even when a check throws.
                                    renderer.sharedMesh = modified;
                                    UnityEngine.Object.Destroy(nativeBake);
                                    UnityEngine.Object.Destroy(modifiedBake);
                                }
                            }
                            foreach (SkinnedMeshRenderer doeRenderer in renderers)
                                foreach (Material material in doeRenderer.sharedMaterials.Where(m => m && m.name.StartsWith("ZF_DoeSpots_", StringComparison.Ordinal)))
                                    File.WriteAllBytes(Path.Combine(output, "doe-" + doeRenderer.name + "-albedo.png"), ((Texture2D)material.mainTexture).EncodeToPNG());
                            AnimalMapVisualFixture.Render(animal, output, "doe-spotted");
                        }
                        else Fail(!renderers.Any(r => r.sharedMaterials.Any(m => m && m.name.StartsWith("ZF_DoeSpots_", StringComparison.Ordinal))),
                            "starred stag keeps native coat " + level, ref checks);
                        // A tamed name set on the ZDO must win over the sex-based default name. It
                        // is cleared afterwards so the next level starts from the default again.
                        durable.Set(ZDOVars.s_tamedName, "Map custom name");
                        Fail(animal.GetHoverName() == "Map custom name", "custom Deer name retains native precedence " + level, ref checks);
                        durable.Set(ZDOVars.s_tamedName, "");
                    }
                    // The spotted material must appear only on spawned instances and never on the
                    // shared prefab.
                    Fail(!PrefabManager.Instance.GetPrefab("Deer").GetComponentsInChildren<Renderer>(true).Any(r => r.sharedMaterials.Any(m => m &&
                        m.name.StartsWith("ZF_DoeSpots_", StringComparison.Ordinal))), "prefab materials unchanged", ref checks);
                    foreach (SkinnedMeshRenderer renderer in renderers)
                        Fail(renderer.sharedMesh, "native Deer topology retained", ref checks);
                }
            }
            MountMarkers.Reset();
            MountMarkers.Tick();
            MountMarkers.Record[] snapshot = MountMarkers.Snapshot();
            // Retries Tick up to 80 times, stopping once every spawned character's ZDOID appears
            // in the snapshot. Before each retry it zeroes MountMarkers' private static next field
            // through reflection.
            for (int frame = 0; frame < 80 && spawned.Any(c => !snapshot.Any(r => r.Id == c.GetZDOID())); ++frame)
            {
                AccessTools.Field(typeof(MountMarkers), "next").SetValue(null, 0.0);
                MountMarkers.Tick();
                snapshot = MountMarkers.Snapshot();
            }
            foreach (Character animal in spawned)
            {
                ZDOID identity = animal.GetZDOID();
                Fail(snapshot.Any(r => r.Id == identity), "durable map registry includes " + animal.name, ref checks);
                Fail(MountMarkers.Tracks(animal), "optional duplicate admission owns tamed " + animal.name, ref checks);
                Fail(AnimalMapPreferences.Identity(snapshot.Single(item => item.Id == identity).Key), "world-scoped marker identity " + animal.name, ref checks);
            }
            // Requires the factory to name the Greyling exactly "Greyling", or First throws.
            Character grey = spawned.First(c => c.name == "Greyling");
            ZNetView greyView = grey.GetComponent<ZNetView>();
            MountMarkers.Record greyRecord = snapshot.Single(r => r.Id == grey.GetZDOID());
            // Greyling is not among the illustrated species, so its portrait must fall back to a
            // localized initial rather than '?'.
            Fail(!MountMarkers.Species.Contains(greyRecord.Species) && !(MountPortraits.Initial(MountMarkers.SpeciesLabel(greyRecord.Species, 0)) == '?'),
                "unillustrated species resolves localized initial", ref checks);
            // Toggles the Greyling key into both favorites and hidden. The personal file is then
            // read back from disk, so the check covers the saved data and not just memory.
            PresetLibrary.EditAnimalMap(p =>
            {
                AnimalMapPreferences.Toggle(p.favorites, greyRecord.Key);
                AnimalMapPreferences.Toggle(p.hiddenAnimals, greyRecord.Key);
            });
            PersonalPresets savedPersonal = PresetJson.FromJson<PersonalPresets>(File.ReadAllText(PresetLibrary.PersonalFile));
            Fail(savedPersonal.animalMap.favorites.Contains(greyRecord.Key) &&
                !savedPersonal.animalMap.Visible(greyRecord.Species, greyRecord.Key),
                "actual redirected personal save retains individual filters and favorites", ref checks);
            ((Dictionary<ZDO, ZNetView>)AccessTools.Field(typeof(ZNetScene), "m_instances").GetValue(scene)).Remove(greyView.GetZDO());
            AccessTools.Field(typeof(MountMarkers), "next").SetValue(null, 0.0);
            MountMarkers.Tick();
            Fail(MountMarkers.Snapshot().Any(r => r.Id == greyRecord.Id), "zone unload retains durable marker", ref checks);
            // Setting ZDO health to zero must make the next forced Tick drop the marker.
            greyView.GetZDO().Set(ZDOVars.s_health, 0f);
            AccessTools.Field(typeof(MountMarkers), "next").SetValue(null, 0.0);
            MountMarkers.Tick();
            Fail(!MountMarkers.Snapshot().Any(r => r.Id == greyRecord.Id), "dead ZDO removes durable marker", ref checks);
            // Covers every illustrated species plus "Doe" and a letter fallback, each in plain and
            // favorite form. That is two portraits per entry, each required to be 96 pixels wide.
            foreach (string portraitSpecies in MountMarkers.Species.Concat(new[] { "Doe", "letter:G" }))
                foreach (bool favorite in new[] { false, true })
                {
                    Sprite portrait = MountPortraits.Create(portraitSpecies, favorite);
                    Fail(portrait && portrait.texture.width == 96, "native map portrait " + portraitSpecies + " favorite=" + favorite, ref checks);
                    // ':' is replaced with '-' so the letter entry gives a usable file name.
                    File.WriteAllBytes(Path.Combine(output, portraitSpecies.Replace(':', '-') + (favorite ? "-favorite" : "") + ".png"), portrait.texture.EncodeToPNG());
                    // Each generated texture and sprite is destroyed after export.
                    UnityEngine.Object.Destroy(portrait.texture);
                    UnityEngine.Object.Destroy(portrait);
                }
            Plugin.Info("ANIMALMAP042 PASS " + checks + " native inactive-prefab checks; coat textures exported; no loaded-world or multiplayer claim.");
            return checks;
        }
        finally
        {
            Plugin.Markers.Value = old;
            // The registry is cleared so the test's records do not stay in later marker state.
            MountMarkers.Reset();
        }
    }
    /// <summary>
    /// Stops at the first false condition by throwing with the check's name. The count only goes up
    /// on success, so a thrown run never returns a partial total.
    /// </summary>
    private static void Fail(bool value, string name, ref int checks)
    {
        if (!value) throw new InvalidOperationException(name);
        ++checks;
    }
}
