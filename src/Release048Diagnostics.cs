/*
 * Writes species diagnostics and runs a self-check of Asksvin and Moose breeding, sex, size, stats
 * and coat behaviour against the installed prefabs. Templates dumps prefab components, baked
 * meshes as OBJ, material properties and textures as PNG into a diagnostics folder under
 * PresetLibrary.Folder. Inspect saves global flags, network time and the named-prefab table. It
 * then spawns animals through Spawn, which builds a ZDO and wires component references by
 * reflection, drives their setup through Run and ApplyList, and asserts each outcome with Check.
 * The first failed check throws and ends the run, and the finally block destroys spawned objects
 * and created ZDOs and restores the saved state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace RenteNo
{
    internal static class Release048Diagnostics
    {
        /// <summary>
        /// Carries everything Inspect creates or borrows, so the helpers can share it and cleanup
        /// can undo it. It is a struct, so Check and Spawn take it by ref; passed by value, the
        /// checks count would be lost. The lists and dictionaries are shared either way because
        /// they are references.
        /// </summary>
        private struct State
        {
            /// <summary>
            /// Number of passed checks, reported in the final log line.
            /// </summary>
            public int checks;
            /// <summary>
            /// The scene's live named-prefab table, not a copy; Spawn writes into it and Inspect
            /// restores it from a snapshot.
            /// </summary>
            public Dictionary<int, GameObject> named;
            public Transform root;
            public List<GameObject> objects;
            /// <summary>
            /// ZDOs created by Spawn, destroyed during cleanup; a ZDO passed in as saved is not
            /// added here.
            /// </summary>
            public List<ZDO> records;
            /// <summary>
            /// The scene's live ZDO-to-view map; spawned views are registered here so lookups by
            /// ZDO find them.
            /// </summary>
            public Dictionary<ZDO, ZNetView> instances;
            /// <summary>
            /// The global character list; spawned characters are added so code that scans all
            /// characters sees them, and are removed again in cleanup.
            /// </summary>
            public List<Character> characters;
        }

        /// <summary>
        /// For each listed prefab name, logs its character, taming, breeding and growth settings.
        /// For every skinned mesh renderer it exports the baked mesh as an OBJ file, logs each
        /// material's shader, keywords, colours and floats, and saves its main and emission
        /// textures as PNG. A missing prefab is logged and skipped.
        /// </summary>
        internal static void Templates()
        {
            // Same folder that Inspect writes to; CreateDirectory does nothing if the folder
            // already exists.
            var folder = Path.Combine(PresetLibrary.Folder, "diagnostics", "species-035");
            Directory.CreateDirectory(folder);
            foreach (var name in new[] { "Asksvin", "Asksvin_hatchling", "AsksvinEgg", "Moose", "Moose_calf" })
            {
                var p = Jotunn.Managers.PrefabManager.Instance.GetPrefab(name);
                if (!p) { Plugin.Info("SPECIES035 missing " + name); continue; }
                var c = p.GetComponent<Character>();
                var pr = p.GetComponent<Procreation>();
                var tame = p.GetComponent<Tameable>();
                var grow = p.GetComponent<Growup>();
                // Null-conditional reads print empty fields when a component is absent; (bool)tame
                // and (bool)pr use the Unity object conversion, so they show whether the component
                // exists.
                Plugin.Info(string.Format(
                    "SPECIES035 {0} character={1} HP={2} tame={3} commandable={4} breeding={5} offspring={6} separatePartner={7} grow={8} hatch={9} nativeLevelFx={10} saddle={11}",
                    name, c?.GetType().Name, c?.m_health, (bool)tame, tame?.m_commandable, (bool)pr,
                    pr?.m_offspring?.name, pr?.m_seperatePartner?.name, grow?.m_grownPrefab?.name,
                    p.GetComponent<EggGrow>()?.m_grownPrefab?.name,
                    p.GetComponentsInChildren<LevelEffects>(true).Length, tame?.m_saddle?.name));
                foreach (var s in p.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                {
                    Plugin.Info(string.Format(
                        "ANATOMY035 {0}/{1} mesh={2} vertices={3} bones={4}", name, s.name,
                        s.sharedMesh?.name, s.sharedMesh?.vertexCount,
                        string.Join(",", s.bones.Select(b => b ? b.name : "?"))));
                    if (s.sharedMesh)
                    {
                        // BakeMesh fills a fresh mesh with the renderer's currently posed
                        // vertices, so the export reflects the rig's pose rather than the raw
                        // shared mesh. The temporary mesh is destroyed after the file is written.
                        var b = new Mesh();
                        s.BakeMesh(b);
                        var lines = new List<string>();
                        var ic = CultureInfo.InvariantCulture;
                        // Invariant culture keeps dots as decimal separators in the OBJ text
                        // whatever the system locale is.
                        foreach (var v in b.vertices) lines.Add(string.Format(ic, "v {0} {1} {2}", v.x, v.y, v.z));
                        foreach (var v in b.uv) lines.Add(string.Format(ic, "vt {0} {1}", v.x, v.y));
                        for (var sub = 0; sub < b.subMeshCount; ++sub)
                        {
                            // Each submesh becomes its own OBJ group, so material slots stay
                            // separable.
                            lines.Add("g material_" + sub);
                            var tr = b.GetTriangles(sub);
                            // OBJ indices are 1-based, so each triangle index gets +1. The same
                            // index serves for vertex and UV because the uv array runs parallel to
                            // the vertex array. Example: triangle 0,1,2 is written as f 1/1 2/2
                            // 3/3.
                            for (var i = 0; i < tr.Length; i += 3)
                                lines.Add(string.Format("f {0}/{1} {2}/{3} {4}/{5}",
                                    tr[i] + 1, tr[i] + 1, tr[i + 1] + 1, tr[i + 1] + 1, tr[i + 2] + 1, tr[i + 2] + 1));
                        }
                        File.WriteAllLines(Path.Combine(folder, name + "-" + s.name + ".obj"), lines);
                        Object.DestroyImmediate(b);
                    }
                    // m0 counts material slots, including empty ones, so logged and file indices
                    // match the renderer's slot positions; an empty slot increments the counter
                    // and is skipped.
                    var m0 = 0;
                    foreach (var m in s.sharedMaterials)
                    {
                        if (!m) { m0++; continue; }
                        Plugin.Info(string.Format(
                            "MATERIAL035 {0}/{1}/{2} {3} shader={4} keywords={5} textures={6}",
                            name, s.name, m0, m.name, m.shader.name, string.Join(",", m.shaderKeywords),
                            string.Join(",", m.GetTexturePropertyNames().Select(n => n + "=" + m.GetTexture(n)?.name))));
                        // Walks every shader property and logs only colour and float or range
                        // values; texture properties are covered by the texture list above.
                        for (var i = 0; i < m.shader.GetPropertyCount(); ++i)
                        {
                            var n = m.shader.GetPropertyName(i);
                            var k = m.shader.GetPropertyType(i);
                            if (k == UnityEngine.Rendering.ShaderPropertyType.Color)
                                Plugin.Info("MATCOLOR035 " + name + "/" + s.name + " " + n + "=" + m.GetColor(n));
                            else if (k == UnityEngine.Rendering.ShaderPropertyType.Float || k == UnityEngine.Rendering.ShaderPropertyType.Range)
                                Plugin.Info("MATFLOAT035 " + name + "/" + s.name + " " + n + "=" + m.GetFloat(n));
                        }
                        // Each texture is copied through a temporary render texture and read back,
                        // which yields a readable copy even when the source cannot be read on the
                        // CPU. Properties that the material lacks or leaves empty are skipped.
                        foreach (var texProperty in new[] { "_MainTex", "_EmissionMap" })
                        {
                            var t = m.HasProperty(texProperty) ? m.GetTexture(texProperty) : null;
                            if (!t) continue;
                            var old = RenderTexture.active;
                            var rt = RenderTexture.GetTemporary(t.width, t.height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
                            var tex = new Texture2D(t.width, t.height, TextureFormat.RGBA32, false, false);
                            try
                            {
                                Graphics.Blit(t, rt);
                                RenderTexture.active = rt;
                                tex.ReadPixels(new Rect(0f, 0f, t.width, t.height), 0, 0);
                                tex.Apply();
                                File.WriteAllBytes(Path.Combine(folder, name + "-" + s.name + "-" + m0 + texProperty + ".png"), tex.EncodeToPNG());
                            }
                            finally
                            {
                                // Restoring the previously active render texture, releasing the
                                // temporary one and destroying the copy all happen even if
                                // encoding or writing fails.
                                RenderTexture.active = old;
                                RenderTexture.ReleaseTemporary(rt);
                                Object.DestroyImmediate(tex);
                            }
                        }
                        ++m0;
                    }
                }
            }
        }

        /// <summary>
        /// Runs the isolated species self-test under the given parent transform. It marks the
        /// plugin config ready, clears the teardown flag and fixes the network time. It then covers
        /// sex modes, per-animal sex and coat persistence, Moose size and stat bonuses, calf growth
        /// scaling, partner search and pregnancy, juvenile-to-adult coat transfer with texture
        /// checks, and replica behaviour. On success it logs the pass count. Any exception,
        /// including a failed check, is logged as a failure, and cleanup runs either way.
        /// </summary>
        internal static void Inspect(Transform root)
        {
            var s = new State();
            s.root = root;
            // The original flag values and network time are captured first so the finally block
            // can put them back.
            var oldReady = Plugin.ConfigReady;
            var oldEnding = PlacementLifecycle.Ending;
            s.objects = new List<GameObject>();
            s.records = new List<ZDO>();
            s.characters = Character.GetAllCharacters();
            var scene = ZNetScene.instance;
            // Private scene fields are reached through Harmony's AccessTools; the dictionaries
            // obtained are the live ones, so changes affect the running scene until cleanup.
            s.instances = (Dictionary<ZDO, ZNetView>)AccessTools.Field(typeof(ZNetScene), "m_instances").GetValue(scene);
            var netTime = AccessTools.Field(typeof(ZNet), "m_netTime");
            var oldTime = netTime.GetValue(ZNet.instance);
            s.named = (Dictionary<int, GameObject>)AccessTools.Field(typeof(ZNetScene), "m_namedPrefabs").GetValue(scene);
            // Snapshot of the named-prefab table taken before Spawn adds entries; cleanup clears
            // the table and refills it from this copy.
            var oldNamed = new Dictionary<int, GameObject>(s.named);
            var folder = Path.Combine(PresetLibrary.Folder, "diagnostics", "species-035");
            Directory.CreateDirectory(folder);
            try
            {
                Plugin.ConfigReady = true;
                PlacementLifecycle.Ending = false;
                // Sets the private network time field to a fixed value for the run; the old value
                // is restored in finally.
                netTime.SetValue(ZNet.instance, 200_000.0);
                Check(AnimalSexState.Mode(Jotunn.Managers.PrefabManager.Instance.GetPrefab("Asksvin").transform) == SexMode.Hermaphrodite, "Asksvin native breeding uses default hermaphrodite rule", ref s);
                Check(AnimalSexState.Mode(Jotunn.Managers.PrefabManager.Instance.GetPrefab("Moose").transform) == SexMode.MaleFemale, "Moose native breeding uses default M/F rule", ref s);
                var eggPart = Jotunn.Managers.PrefabManager.Instance.GetPrefab("AsksvinEgg").GetComponent<EggGrow>();
                // Registers the egg prefab under its stable hash so lookups by that hash resolve
                // during the test.
                s.named["AsksvinEgg".GetStableHashCode()] = eggPart.gameObject;
                Check(eggPart && eggPart.m_grownPrefab.name == "Asksvin_hatchling", "installed native egg hatches into supported juvenile", ref s);
                // For each adult and juvenile, Run performs the initial setup. The saved sex must
                // be Male or Female and stay the same after ten more Ensure calls. For Asksvin,
                // the coat must be valid and never redrawn, the body scale factor must stay 1, and
                // the presented sex must carry the hermaphrodite symbol.
                foreach (var name in new[] { "Asksvin", "Asksvin_hatchling", "Moose", "Moose_calf" })
                {
                    var created = Spawn(name, null, ref s);
                    var zdoC = created.GetComponent<ZNetView>().GetZDO();
                    Run(created);
                    var sex = AnimalSexState.Read(created);
                    Check(sex == AnimalSex.Male || sex == AnimalSex.Female, "one saved sex assignment " + name, ref s);
                    for (var i = 0; i < 10; ++i) AnimalSexState.Ensure(created);
                    Check(AnimalSexState.Read(created) == sex, "repeated initialization retains sex " + name, ref s);
                    var asks = AsksvinVariants.IsAsksvin(created);
                    // IsAsksvin must agree with the species resolved from the sex state, for the
                    // adult and the hatchling alike.
                    Check(asks == (AnimalSexState.Species(created) == "Asksvin"), "juvenile adult resolution " + name, ref s);
                    if (asks)
                    {
                        var coat = AsksvinVariants.Read(created);
                        Check(AsksvinCoats.Valid(coat), "juvenile/adult has owner-assigned coat " + name, ref s);
                        for (var i = 0; i < 10; ++i) Check(AsksvinVariants.Ensure(created) == coat, "no repeated coat draw " + name, ref s);
                        Check(created.GetComponent<SexBody>().Factor == 1f, "hermaphrodite keeps native dimensions " + name, ref s);
                        Check(BreedingPresentation.Sex(created, null).Contains("⚧"), "hermaphrodite symbol without a text label " + name, ref s);
                    }
                }
                // Each Moose gets a fixed sex before setup. Expected values: males scale by
                // MaleFactor and get 1.1 times max health; females keep their scale and get 1.1
                // times saddle stamina. Example: with m_health 200, a male's max health is 220.
                foreach (var sex in new[] { AnimalSex.Female, AnimalSex.Male })
                {
                    var moose = Spawn("Moose", null, ref s);
                    var zdoM = moose.GetComponent<ZNetView>().GetZDO();
                    zdoM.Set("zf_sex_v1", (int)sex);
                    var originalScale = moose.transform.localScale;
                    Run(moose);
                    var scaleFactor = sex == AnimalSex.Male ? BearGenetics.MaleFactor.Value : 1f;
                    Check(Vector3.Distance(moose.transform.localScale, originalScale * scaleFactor) < 0.00001f, "Moose sex size " + sex, ref s);
                    // SetupMaxHealth is private and is invoked by reflection so that max health is
                    // recomputed after the sex was set.
                    var set = AccessTools.Method(typeof(Character), "SetupMaxHealth");
                    set.Invoke(moose, null);
                    var maxHealth = moose.GetMaxHealth();
                    Check(Mathf.Abs(maxHealth - moose.m_health * (sex == AnimalSex.Male ? 1.1f : 1f)) < 0.001f, "Moose exact HP bonus " + sex, ref s);
                    var saddle = moose.GetComponent<Tameable>().m_saddle;
                    Check(Mathf.Abs(saddle.GetMaxStamina() - saddle.m_maxStamina * (sex == AnimalSex.Female ? 1.1f : 1f)) < 0.001f, "Moose native saddle stamina bonus " + sex, ref s);
                    // Puts the animal at 40% health and 30% stamina, then refreshes twenty times;
                    // the ratios must not drift, showing that refreshes neither heal nor stack the
                    // bonus.
                    moose.SetHealth(maxHealth * 0.4f);
                    SexStats.Refresh(moose);
                    var stamina = saddle.GetMaxStamina();
                    zdoM.Set(ZDOVars.s_stamina, stamina * 0.3f);
                    for (var i = 0; i < 20; ++i) { SexBody.Bind(moose).Refresh(); SexStats.Refresh(moose); }
                    Check(Mathf.Abs(moose.GetHealth() / moose.GetMaxHealth() - 0.4f) < 0.0001f && Mathf.Abs(saddle.GetStamina() / saddle.GetMaxStamina() - 0.3f) < 0.0001f,
                        "Moose repeated updates preserve wounds/stamina " + sex, ref s);
                    // NativeScale must still report the unscaled prefab scale, so the sex factor
                    // is not folded into the networked base scale.
                    Check(Vector3.Distance(moose.transform.localScale, originalScale * scaleFactor) < 0.00001f
                        && SexScaleSync.NativeScale(moose.transform) == originalScale,
                        "Moose scale does not stack or leak into network base " + sex, ref s);
                    ApplyList(moose);
                    // Star levels multiply max health: a male at level 3 expects m_health × 3 ×
                    // 1.1, and returning to level 1 shows the change reverses. ApplyList hooks
                    // level effects first, so SetLevel runs the native star callback.
                    foreach (var level in new[] { 2, 3, 1 })
                    {
                        moose.SetLevel(level);
                        Check(Mathf.Abs(moose.GetMaxHealth() - moose.m_health * level * (sex == AnimalSex.Male ? 1.1f : 1f)) < 0.001f, "Moose native star/sex HP " + sex + " " + level, ref s);
                    }
                    var beforeSex = zdoM.GetInt("zf_sex_v1", 0);
                    // Clearing Owner through its setter makes the ZDO act as a replica, and Run
                    // must then leave the stored sex untouched. Ownership is restored right after,
                    // so later steps act as owner.
                    AccessTools.Property(typeof(ZDO), "Owner").SetValue(zdoM, false);
                    Run(moose);
                    Check(zdoM.GetInt("zf_sex_v1", 0) == beforeSex, "Moose replica retains authoritative sex", ref s);
                    AccessTools.Property(typeof(ZDO), "Owner").SetValue(zdoM, true);
                }
                // A male calf is aged by moving its saved spawn time back by a fraction of the
                // grow time. Ticks are 100 ns, so seconds × 10,000,000 gives ticks. With a grow
                // time of 3000 s and progress .5, the spawn time is 15,000,000,000 ticks before
                // now.
                var calf = Spawn("Moose_calf", null, ref s);
                var zdoC2 = calf.GetComponent<ZNetView>().GetZDO();
                zdoC2.Set("zf_sex_v1", (int)AnimalSex.Male);
                var adultScale = calf.transform.localScale;
                var growth = calf.GetComponent<Growup>();
                foreach (var progress in new[] { 0f, .5f, 1f })
                {
                    zdoC2.Set(ZDOVars.s_spawnTime, ZNet.instance.GetTime().Ticks - (long)(growth.m_growTime * progress * 10_000_000f));
                    Run(calf);
                    // The size factor runs linearly from 1 to MaleFactor with progress; with
                    // MaleFactor 1.2 and progress .5 the expected factor is 1.1, and the scale is
                    // 1.1 times the starting scale.
                    var expected = 1f + (BearGenetics.MaleFactor.Value - 1f) * progress;
                    Check(Mathf.Abs(calf.GetComponent<SexBody>().Factor - expected) < .0001f && Vector3.Distance(calf.transform.localScale, adultScale * expected) < .0001f,
                        "Moose calf native growth clock progressively adds male size " + progress, ref s);
                }
                // Two Asksvin with the same saved sex at the same point must pair, and moving one
                // 100 units away must leave no partner. After it is moved back, Begin on the first
                // starts a pregnancy and Begin on the second must not start another.
                var a = Spawn("Asksvin", null, ref s);
                var b = Spawn("Asksvin", null, ref s);
                foreach (var animal in new[] { a, b })
                {
                    animal.transform.position = new Vector3(500f, 0f, 0f);
                    var zdoA = animal.GetComponent<ZNetView>().GetZDO();
                    zdoA.SetPosition(animal.transform.position);
                    zdoA.Set("zf_sex_v1", (int)AnimalSex.Male);
                }
                var pa = a.GetComponent<Procreation>();
                var pb = b.GetComponent<Procreation>();
                Check(AnimalSexState.Partner(pa) == pb, "hermaphrodite allows two distinct animals with the same hidden saved sex", ref s);
                b.transform.position = new Vector3(600f, 0f, 0f);
                Check(!AnimalSexState.Partner(pa), "hermaphrodite cannot breed alone", ref s);
                b.transform.position = a.transform.position;
                // Tick runs before Begin; the pregnancy checks read the saved pregnant value,
                // which is nonzero once a pregnancy has started.
                MatingAuthority.Tick();
                MatingAuthority.Begin(pa);
                Check(a.GetComponent<ZNetView>().GetZDO().GetLong(ZDOVars.s_pregnant, 0) > 0, "existing server/owner mating authorization starts native Asksvin pregnancy", ref s);
                MatingAuthority.Begin(pb);
                Check(b.GetComponent<ZNetView>().GetZDO().GetLong(ZDOVars.s_pregnant, 0) == 0, "one pregnancy per hermaphrodite pairing", ref s);
                // Two male Moose at the same point must not pair; switching one to female must
                // find the other as mate and let Begin start her pregnancy.
                var mooseA = Spawn("Moose", null, ref s);
                var mooseB = Spawn("Moose", null, ref s);
                foreach (var animal in new[] { mooseA, mooseB })
                {
                    animal.transform.position = new Vector3(700f, 0f, 0f);
                    var zdoA = animal.GetComponent<ZNetView>().GetZDO();
                    zdoA.SetPosition(animal.transform.position);
                    zdoA.Set("zf_sex_v1", (int)AnimalSex.Male);
                }
                Check(!AnimalSexState.Partner(mooseA.GetComponent<Procreation>()), "Moose male cannot carry pregnancy", ref s);
                mooseA.GetComponent<ZNetView>().GetZDO().Set("zf_sex_v1", (int)AnimalSex.Female);
                Check(AnimalSexState.Partner(mooseA.GetComponent<Procreation>()) == mooseB.GetComponent<Procreation>(), "Moose female finds opposite-sex mate", ref s);
                MatingAuthority.Begin(mooseA.GetComponent<Procreation>());
                Check(mooseA.GetComponent<ZNetView>().GetZDO().GetLong(ZDOVars.s_pregnant, 0) > 0, "Moose female uses existing native pregnancy authorization", ref s);
                // For coat variants 1 to 3, a hatchling with that coat passes it to a fresh adult
                // through Grown, and both must then read the same coat. Each animal is checked for
                // its own material copy on the named body renderer, an unchanged mesh and the
                // texture content. Star level changes must keep the material and coat, and a
                // portrait is rendered through Release046Diagnostics.
                foreach (var variant in new[] { 1, 2, 3 })
                {
                    var juvenile = Spawn("Asksvin_hatchling", null, ref s);
                    juvenile.GetComponent<ZNetView>().GetZDO().Set("zf_asksvin_coat_v1", variant);
                    Run(juvenile);
                    var matureUnassigned = Spawn("Asksvin", null, ref s);
                    var destination = matureUnassigned.GetComponent<ZNetView>().GetZDO();
                    AsksvinVariants.Grown(juvenile, matureUnassigned.gameObject);
                    Run(matureUnassigned);
                    Check(AsksvinVariants.Read(juvenile) == variant && AsksvinVariants.Read(matureUnassigned) == variant,
                        "exact juvenile/adult coat transfer " + variant, ref s);
                    foreach (var animal in new[] { juvenile, matureUnassigned })
                    {
                        // First throws if no renderer has that name, and the catch block reports
                        // that as a failure.
                        var body = animal.GetComponentsInChildren<SkinnedMeshRenderer>(true).First(m => m.name == "LavaNeck.001");
                        var material = body.sharedMaterial;
                        var prefabSource = Jotunn.Managers.PrefabManager.Instance.GetPrefab(animal.name)
                            .GetComponentsInChildren<SkinnedMeshRenderer>(true).First(m => m.name == body.name);
                        Check(material != prefabSource.sharedMaterial && material.name.StartsWith("ZF_Asksvin_"),
                            "individual native rig material " + animal.name + " " + variant, ref s);
                        Check(body.sharedMesh == prefabSource.sharedMesh, "native mesh/skin unchanged " + animal.name, ref s);
                        // Variant 1 must reuse the prefab's texture object itself; other variants
                        // get a generated texture that is read back and checked texel by texel.
                        if (variant == 1)
                            Check(material.mainTexture == prefabSource.sharedMaterial.mainTexture,
                                "base variant uses exact native texture " + animal.name, ref s);
                        else
                        {
                            var colored = Readable(material.mainTexture);
                            try
                            {
                                File.WriteAllBytes(Path.Combine(folder, animal.name + "-coat-" + variant + ".png"), colored.EncodeToPNG());
                                // Samples one texel at fixed fractions of the texture size; on a
                                // 1024×1024 texture that is texel (93, 939). It must be nearly
                                // black.
                                var pupil = colored.GetPixel(Mathf.FloorToInt(.091f * colored.width), Mathf.FloorToInt(.917f * colored.height));
                                // GetPixels returns rows in order, so index i maps to column i %
                                // width and row i / width. Each texel centre (+.5) is normalised
                                // and kept if it lies inside a small window around the sampled
                                // point. At least three kept texels must match the variant's
                                // colour rule.
                                var iris = colored.GetPixels().Where((_, i) =>
                                    Mathf.Abs((i % colored.width + .5f) / colored.width - .091f) < .063f &&
                                    Mathf.Abs((i / colored.width + .5f) / colored.height - .917f) < .04f).ToArray();
                                Check(pupil.maxColorComponent < .06f, "black pupil " + animal.name + " " + variant + " " + pupil, ref s);
                                Check(iris.Count(p => variant == 2
                                    ? p.r > p.g * 3f && p.r > .1f
                                    : p.r > p.g && p.g > p.b * 2f && p.g > .1f) >= 3,
                                    "specified iris color on actual eye UV island " + animal.name + " " + variant, ref s);
                                var nativeTexture = Readable(prefabSource.sharedMaterial.mainTexture);
                                try
                                {
                                    var native = nativeTexture.GetPixels();
                                    var full = colored.GetPixels();
                                    // Changed texels are counted outside a slightly larger window
                                    // than the one tested above, so eye texels never count as
                                    // coat. A texel counts as changed when its summed absolute RGB
                                    // difference from the native texture exceeds .04; both copies
                                    // are read at the same size, so indices line up.
                                    var changedCoat = full.Where((p, i) =>
                                        !(Mathf.Abs((i % colored.width + .5f) / colored.width - .091f) < .07f &&
                                          Mathf.Abs((i / colored.width + .5f) / colored.height - .917f) < .05f) &&
                                        Mathf.Abs(p.r - native[i].r) + Mathf.Abs(p.g - native[i].g) +
                                            Mathf.Abs(p.b - native[i].b) > .04f).ToArray();
                                    // More than 8% of all texels must differ. Over 90% of the
                                    // changed ones must fit the variant's palette: near-equal
                                    // channels for variant 2, red above green above blue
                                    // otherwise. Their grayscale spread must exceed .08 so that
                                    // shading survives.
                                    Check(changedCoat.Length > full.Length * .08f,
                                        "body coat changes mapped texels rather than unused atlas space " +
                                        animal.name + " " + variant, ref s);
                                    Check(changedCoat.Count(p => variant == 2
                                        ? Mathf.Abs(p.r - p.g) < .04f && Mathf.Abs(p.g - p.b) < .05f
                                        : p.r > p.g && p.g > p.b) > changedCoat.Length * .9f,
                                        "body palette on changed native texels " + animal.name + " " + variant, ref s);
                                    Check(changedCoat.Max(p => p.grayscale) - changedCoat.Min(p => p.grayscale) > .08f,
                                        "coat keeps shaded tonal detail " + animal.name + " " + variant, ref s);
                                }
                                finally { Object.DestroyImmediate(nativeTexture); }
                            }
                            finally { Object.DestroyImmediate(colored); }
                        }
                        // Star levels 1, 2, 3 and back to 2 each run the native callback and an
                        // appearance refresh; the body must keep the same material, texture and
                        // saved coat, with zero emission.
                        ApplyList(animal);
                        var destinationZdo = animal.GetComponent<ZNetView>().GetZDO();
                        var expectedMaterial = material;
                        var expectedTexture = material.mainTexture;
                        foreach (var level in new[] { 1, 2, 3, 2 })
                        {
                            animal.SetLevel(level);
                            AsksvinAppearance.Bind(animal).Refresh(AsksvinVariants.Read(animal));
                            Check(body.sharedMaterial == expectedMaterial && expectedMaterial.mainTexture == expectedTexture
                                && destinationZdo.GetInt("zf_asksvin_coat_v1", 0) == variant,
                                "star callback retains individual coat " + animal.name + " " + variant + " level " + level, ref s);
                            var emission = expectedMaterial.GetColor("_EmissionColor");
                            Check(emission.maxColorComponent == 0f, "nonemissive coat/eyes " + animal.name, ref s);
                        }
                        var saddle = animal.GetComponent<Tameable>()?.m_saddle;
                        if (saddle)
                            Check(saddle.GetComponentInChildren<SkinnedMeshRenderer>(true).sharedMaterial.name == "asksvinsaddle_mat",
                                "Asksvin saddle materials unchanged", ref s);
                        // Render is non-public on Release046Diagnostics, so it is called by
                        // reflection with the animal, the folder and a file base name.
                        AccessTools.Method(typeof(Release046Diagnostics), "Render")
                            .Invoke(null, new object[] { animal, folder, animal.name + "-portrait-" + variant });
                    }
                    // A second Asksvin is spawned on the adult's existing ZDO to act as a reload
                    // or remote copy. With ownership cleared, Run must apply the saved coat and an
                    // AsksvinAppearance must be present. This ZDO is not added to the records
                    // list.
                    var destinationRemote = destination;
                    var remote = Spawn("Asksvin", destinationRemote, ref s);
                    AccessTools.Property(typeof(ZDO), "Owner").SetValue(destinationRemote, false);
                    Run(remote);
                    Check(AsksvinVariants.Read(remote) == variant && remote.GetComponentInChildren<AsksvinAppearance>() != null,
                        "replica/reload applies saved coat " + variant, ref s);
                    AccessTools.Property(typeof(ZDO), "Owner").SetValue(destinationRemote, true);
                }
                // An unrecognised coat value such as 99 must be kept by Ensure rather than
                // replaced.
                var ownedDefault = Spawn("Asksvin", null, ref s);
                ownedDefault.GetComponent<ZNetView>().GetZDO().Set("zf_asksvin_coat_v1", 99);
                Run(ownedDefault);
                Check(AsksvinVariants.Ensure(ownedDefault) == 99, "unknown existing coat is retained without replacement", ref s);
                // A fresh non-owner must not assign sex or coat during setup, and with the
                // teardown flag set even the owner's Ensure must return 0.
                var peer = Spawn("Asksvin", null, ref s);
                var peerZdo = peer.GetComponent<ZNetView>().GetZDO();
                AccessTools.Property(typeof(ZDO), "Owner").SetValue(peerZdo, false);
                Run(peer);
                Check(AsksvinVariants.Read(peer) == 0 && AnimalSexState.Read(peer) == AnimalSex.Unknown,
                    "peer never invents sex or coat", ref s);
                AccessTools.Property(typeof(ZDO), "Owner").SetValue(peerZdo, true);
                PlacementLifecycle.Ending = true;
                Check(AsksvinVariants.Ensure(peer) == 0, "session teardown cannot assign a coat", ref s);
                PlacementLifecycle.Ending = false;
                Plugin.Info(string.Format(
                    "ISOLATED 048 {0} native species checks passed; real Asksvin/Moose adult/juvenile rigs, saved traits, native star callbacks, HP/stamina, replica/reload controls and controlled portraits. Inactive Awake, ownership and growth transition supplied; no loaded-world or two-client qualification.",
                    s.checks));
            }
            catch (Exception error) { Plugin.Error("ISOLATED 048 FAILED " + error); }
            finally
            {
                // Each spawned object is unlinked from the character list and the ZDO map, and its
                // view is reset before destruction; objects already destroyed are skipped.
                foreach (var o in s.objects)
                {
                    if (!o) continue;
                    s.characters.Remove(o.GetComponent<Character>());
                    var view = o.GetComponent<ZNetView>();
                    if (view && view.IsValid()) { s.instances.Remove(view.GetZDO()); view.ResetZDO(); }
                    Object.DestroyImmediate(o);
                }
                // Only ZDOs created by Spawn are destroyed; saved ZDOs passed in belong to another
                // spawned object that appears in this list.
                foreach (var zdo in s.records) ZDOMan.instance.DestroyZDO(zdo);
                // Clearing and refilling restores the table in place, because the scene still
                // holds the same dictionary instance.
                s.named.Clear();
                foreach (var pair in oldNamed) s.named[pair.Key] = pair.Value;
                netTime.SetValue(ZNet.instance, oldTime);
                Plugin.ConfigReady = oldReady;
                PlacementLifecycle.Ending = oldEnding;
            }
        }

        /// <summary>
        /// Counts a passed assertion; a failure throws with the description, which stops Inspect at
        /// the first failed check.
        /// </summary>
        private static void Check(bool ok, string why, ref State s)
        {
            if (!ok) throw new InvalidOperationException(why);
            ++s.checks;
        }
        /// <summary>
        /// Instantiates the named prefab under the test root and connects it to a new ZDO or to the
        /// given saved one. A new ZDO is registered for cleanup, owned by this session, and given
        /// the prefab hash, health 100/100, tamed and a last-feeding time of now; a saved ZDO is
        /// reused as it is. The method then sets the character's private view, level 1 and tamed
        /// flag, and points the AI, Tameable, Procreation and saddle components at the same view
        /// and character, skipping any that are absent.
        /// </summary>
        private static Character Spawn(string name, [Optional, DefaultParameterValue(null)] ZDO saved, ref State s)
        {
            var p = Jotunn.Managers.PrefabManager.Instance.GetPrefab(name);
            Check(p, "installed prefab " + name, ref s);
            // Registers the prefab by stable hash so that code resolving prefabs by hash finds it
            // during the test.
            s.named[name.GetStableHashCode()] = p;
            var g = Object.Instantiate(p, s.root, false);
            // Renaming drops the Instantiate clone suffix, so later prefab lookups by animal.name
            // use the plain prefab name.
            g.name = name;
            s.objects.Add(g);
            var c = g.GetComponent<Character>();
            var view = g.GetComponent<ZNetView>();
            // CreateNewZDO is reached only when no saved ZDO is supplied.
            var zdo = saved ?? ZDOMan.instance.CreateNewZDO(g.transform.position, name.GetStableHashCode());
            if (saved == null)
            {
                s.records.Add(zdo);
                zdo.SetOwner(ZDOMan.GetSessionID());
                zdo.SetPrefab(name.GetStableHashCode());
                zdo.Set(ZDOVars.s_health, 100f);
                zdo.Set(ZDOVars.s_maxHealth, 100f);
                zdo.Set(ZDOVars.s_tamed, true);
                zdo.Set(ZDOVars.s_tameLastFeeding, ZNet.instance.GetTime().Ticks);
            }
            AccessTools.Field(typeof(ZNetView), "m_zdo").SetValue(view, zdo);
            // Registering in the live instance map lets code that looks up a view from its ZDO
            // find this object.
            s.instances[zdo] = view;
            AccessTools.Field(typeof(Character), "m_nview").SetValue(c, view);
            AccessTools.Field(typeof(Character), "m_level").SetValue(c, 1);
            AccessTools.Field(typeof(Character), "m_tamed").SetValue(c, true);
            s.characters.Add(c);
            var ai = g.GetComponent<BaseAI>();
            if (ai)
            {
                AccessTools.Field(typeof(BaseAI), "m_nview").SetValue(ai, view);
                AccessTools.Field(typeof(BaseAI), "m_character").SetValue(ai, c);
            }
            var tame = g.GetComponent<Tameable>();
            if (tame)
            {
                AccessTools.Field(typeof(Tameable), "m_nview").SetValue(tame, view);
                AccessTools.Field(typeof(Tameable), "m_character").SetValue(tame, c);
                AccessTools.Field(typeof(Tameable), "m_monsterAI").SetValue(tame, ai);
            }
            var pr = g.GetComponent<Procreation>();
            if (pr)
            {
                AccessTools.Field(typeof(Procreation), "m_nview").SetValue(pr, view);
                AccessTools.Field(typeof(Procreation), "m_character").SetValue(pr, c);
                AccessTools.Field(typeof(Procreation), "m_baseAI").SetValue(pr, ai);
                AccessTools.Field(typeof(Procreation), "m_tameable").SetValue(pr, tame);
            }
            var saddle = tame ? tame.m_saddle : null;
            if (saddle)
            {
                AccessTools.Field(typeof(Sadle), "m_nview").SetValue(saddle, view);
                AccessTools.Field(typeof(Sadle), "m_character").SetValue(saddle, c);
            }
            return c;
        }
        /// <summary>
        /// Runs InitialSexBody's non-public Postfix by reflection on the given character; Inspect
        /// calls it wherever an animal's setup step should run.
        /// </summary>
        internal static void Run(Character c) => AccessTools.Method(typeof(InitialSexBody), "Postfix").Invoke(null, new object[] { c });
        /// <summary>
        /// Binds the first LevelEffects found under the character to it and subscribes its
        /// OnLevelSet to m_onLevelSet, so SetLevel updates the native star visuals. Returns without
        /// change if there is none. Each call adds another subscription, and Inspect calls it once
        /// per animal.
        /// </summary>
        internal static void ApplyList(Character c)
        {
            var level = ((Component)c).GetComponentInChildren<LevelEffects>(true);
            if (!level) return;
            AccessTools.Field(typeof(LevelEffects), "m_character").SetValue(level, c);
            c.m_onLevelSet += (Action<int>)Delegate.CreateDelegate(typeof(Action<int>), level, AccessTools.Method(typeof(LevelEffects), "OnLevelSet"));
        }
        /// <summary>
        /// Returns a CPU-readable RGBA32 copy of any texture by blitting it into a temporary sRGB
        /// render texture and reading the pixels back. The caller owns the result and must destroy
        /// it, as Inspect does in its finally blocks. The active render texture is restored and the
        /// temporary one released even if reading fails.
        /// </summary>
        internal static Texture2D Readable(Texture source)
        {
            var old = RenderTexture.active;
            var rt = RenderTexture.GetTemporary(source.width, source.height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            var tex = new Texture2D(source.width, source.height, TextureFormat.RGBA32, false, false);
            try
            {
                Graphics.Blit(source, rt);
                RenderTexture.active = rt;
                tex.ReadPixels(new Rect(0f, 0f, source.width, source.height), 0, 0);
                tex.Apply();
                return tex;
            }
            finally
            {
                RenderTexture.active = old;
                RenderTexture.ReleaseTemporary(rt);
            }
        }
    }
}
