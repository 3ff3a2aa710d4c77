/*
 * Runs an isolated regression pass over the mount placement editor and logs one pass or failure
 * line. Inspect captures the game's network, scene, world, registry and preset-library statics,
 * then installs local instances under an inactive root GameObject. The local Create helper clones
 * native creature prefabs and wires each clone to a new ZDO by reflection. Placement, pannier,
 * preset-save, wizard and camera-wheel behaviour is then driven through the four species, with
 * every passed Check counted. Three Harmony prefixes share the static fields submitted and
 * personalFile with the checks, and the finally block puts back the captured state whether the run
 * passed or threw.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace RenteNo;

internal static class EditorNativeRegression
{
    /// <summary>
    /// Holds a copy of the last record the Acknowledge prefix received, so the Bjorn save checks
    /// can compare disk and replicated state against exactly what was submitted; finally resets it
    /// to null.
    /// </summary>
    private static PresetRecord submitted;
    /// <summary>
    /// Path handed out by Redirect; it must be assigned before the PersonalFile patch is installed
    /// so the first redirected read already sees the per-run path, and finally empties it again.
    /// </summary>
    private static string personalFile = "";

    /// <summary>
    /// Harmony prefix for the PresetLibrary.PersonalFile getter: writing __result and returning
    /// false makes Harmony skip the original getter, so every personal-library read and write in
    /// the run goes to personalFile.
    /// </summary>
    private static bool Redirect(ref string __result)
    {
        __result = personalFile;
        return false;
    }

    /// <summary>
    /// Harmony prefix for PlacementAuthority.Apply: stores record.Copy() in submitted, reports
    /// success through the callback when one is given, and returns true without running the real
    /// authority call.
    /// </summary>
    private static bool Acknowledge(PresetRecord record, Action<bool, string> callback, ref bool __result)
    {
        submitted = record.Copy();
        callback?.Invoke(true, "fixture acknowledgement");
        __result = true;
        return false;
    }

    /// <summary>
    /// Harmony prefix for ZInput.GetMouseScrollWheel that always reports .035; the wheel checks
    /// pass the same .035 to MountEditorCameraWheel.Filter so blocked and unblocked results can be
    /// told apart.
    /// </summary>
    private static bool Wheel(ref float __result)
    {
        __result = .035F;
        return false;
    }

    /// <summary>
    /// Does nothing unless Diagnostics.IsolatedEnabled; any exception, including a failed Check,
    /// ends the run in the catch block, and the finally block always restores state.
    /// </summary>
    internal static void Inspect()
    {
        if (!Diagnostics.IsolatedEnabled) return;
        // The root is deactivated before anything is added, so components added to it and clones
        // instantiated under it do not run Awake; that is why Create sets the back-references by
        // reflection and calls Mountable.Awake itself.
        GameObject root = new("ZF_Editor041_InactiveFixture");
        root.SetActive(false);
        Harmony harmony = new("Ellavex.Editor041.Fixture");
        FieldInfo serverField = AccessTools.Field(typeof(ZNet), "m_instance");
        FieldInfo sceneField = AccessTools.Field(typeof(ZNetScene), "s_instance");
        FieldInfo managerField = AccessTools.Field(typeof(ZDOMan), "s_instance");
        FieldInfo routerField = AccessTools.Field(typeof(ZRoutedRpc), "s_instance");
        FieldInfo hostField = AccessTools.Field(typeof(ZNet), "m_isServer");
        FieldInfo worldField = AccessTools.Field(typeof(ZNet), "m_world");
        // Every static below is read before the try block changes anything, so finally can write
        // back the exact prior values.
        object previousHost = hostField.GetValue(null);
        object previousWorld = worldField.GetValue(null);
        object previousServer = serverField.GetValue(null);
        object previousScene = sceneField.GetValue(null);
        object previousManager = managerField.GetValue(null);
        object previousRouter = routerField.GetValue(null);
        FieldInfo registryWorld = AccessTools.Field(typeof(MountRegistry), "world");
        object previousWorldUid = registryWorld.GetValue(null);
        MountRegistrySnapshot previousRegistry = MountRegistry.Snapshot;
        FieldInfo registryRecords = AccessTools.Field(typeof(MountRegistry), "records");
        object previousRegistryRecords = registryRecords.GetValue(null);
        PersonalPresets previousPersonal = PresetLibrary.Personal;
        PresetCatalog previousServerCatalog = PresetLibrary.Server;
        FieldInfo playerKey = AccessTools.Field(typeof(PresetLibrary), "playerKey");
        object previousPlayerKey = playerKey.GetValue(null);
        Player previousLocal = Player.m_localPlayer;
        Game previousGame = Game.instance;
        // The editor panel and wizard are the existing scene instances; their listed private
        // fields are captured first so the checks can overwrite them freely.
        MountPanel panel = UnityEngine.Object.FindAnyObjectByType<MountPanel>();
        MountWizard wizard = UnityEngine.Object.FindAnyObjectByType<MountWizard>();
        // Maps each of the 21 named MountPanel fields to its current value; every field the run
        // writes through SetField is in this list, so finally can restore the panel completely.
        Dictionary<string, object> previousState = new[]
        {
            "open", "ownsInput", "pending", "pendingApplication", "draft", "saved", "selected",
            "species", "style", "closing", "libraryTab", "presetId", "presetName", "savedName",
            "serverSource", "openedScope", "contextSerial", "appliedTarget", "appliedExpected",
            "savedApplication", "status"
        }.ToDictionary(n => n, n => AccessTools.Field(typeof(MountPanel), n).GetValue(panel));
        bool previousConfig = Plugin.ConfigReady;
        bool previousEnding = PlacementLifecycle.Ending;
        // Cleanup lists: cloned models, created ZDOs and pack visuals are destroyed, reset or
        // cleared in finally.
        List<GameObject> objects = [];
        List<ZDO> records = [];
        List<MountPackVisual> packVisuals = [];
        int checks = 0;
        // These stay null until the try block builds the scene and ZDO manager, so Create may only
        // be called after those assignments.
        Dictionary<int, GameObject> prefabs = null;
        ZDOMan manager = null;
        Dictionary<ZDO, ZNetView> instances = null;
        // Throws with the label on the first failed condition, which aborts the rest of the run;
        // checks counts only passed conditions and feeds the PASS total.
        void Check(bool okay, string label)
        {
            if (!okay) throw new InvalidOperationException(label);
            checks++;
        }
        // Vectors pass when within .0002 units of each other; both values go into the label so a
        // failure log shows the actual drift.
        void Value(Vector3 a, Vector3 b, string label)
            => Check(Vector3.Distance(a, b) < .0002F, label + " " + a + " vs " + b);
        object Field(string name)
            => AccessTools.Field(typeof(MountPanel), name).GetValue(panel);
        void SetField(string name, object value)
            => AccessTools.Field(typeof(MountPanel), name).SetValue(panel, value);
        // Clones a native prefab under the inactive root and wires it as a networked, tamed
        // creature. The prefab is registered in the scene's named-prefab map under its stable
        // hash, and the clone's name is reset because Unity appends a suffix on Instantiate. A new
        // ZDO owned by this session gets health 100 of 100, tamed and saddle flags. It is linked
        // both ways: ZNetView.m_zdo and the scene's instance map. Character, Tameable and any
        // saddle then receive the view and character references their own Awake would normally
        // set.
        Character Create(string name)
        {
            GameObject source = PrefabManager.Instance.GetPrefab(name);
            // Uses Unity's object-to-bool test, so a missing prefab aborts the run with this
            // label.
            Check(source, "local native prefab " + name);
            prefabs[name.GetStableHashCode()] = source;
            GameObject model = UnityEngine.Object.Instantiate(source, root.transform, false);
            model.name = name;
            objects.Add(model);
            Character character = model.GetComponent<Character>();
            ZNetView view = model.GetComponent<ZNetView>();
            ZDO record = manager.CreateNewZDO(model.transform.position, name.GetStableHashCode());
            records.Add(record);
            record.SetOwner(ZDOMan.GetSessionID());
            record.SetPrefab(name.GetStableHashCode());
            record.Set(ZDOVars.s_health, 100F);
            record.Set(ZDOVars.s_maxHealth, 100F);
            record.Set(ZDOVars.s_tamed, true);
            record.Set(ZDOVars.s_haveSaddleHash, true);
            AccessTools.Field(typeof(ZNetView), "m_zdo").SetValue(view, record);
            instances[record] = view;
            AccessTools.Field(typeof(Character), "m_nview").SetValue(character, view);
            AccessTools.Field(typeof(Character), "m_tamed").SetValue(character, true);
            Tameable tameable = model.GetComponent<Tameable>();
            if (!tameable) tameable = model.AddComponent<Tameable>();
            AccessTools.Field(typeof(Tameable), "m_nview").SetValue(tameable, view);
            AccessTools.Field(typeof(Tameable), "m_character").SetValue(tameable, character);
            // Only Bjorn and species listed as additional or custom mounts get BaseAI wiring and a
            // Mountable, whose Awake is invoked directly because the clone is inactive.
            if (name == "Bjorn" || CreatureMapCatalog.AdditionalMounts.Contains(name) || Setup.customMounts.ContainsKey(name))
            {
                AccessTools.Field(typeof(Character), "m_baseAI").SetValue(character, model.GetComponent<BaseAI>());
                MountUp.Mountable mounted = model.GetComponent<MountUp.Mountable>();
                if (!mounted) mounted = model.AddComponent<MountUp.Mountable>();
                AccessTools.Method(typeof(MountUp.Mountable), "Awake").Invoke(mounted, []);
            }
            // A saddle is wired only when the Tameable actually references one.
            if (tameable.m_saddle)
            {
                AccessTools.Field(typeof(Sadle), "m_nview").SetValue(tameable.m_saddle, view);
                AccessTools.Field(typeof(Sadle), "m_character").SetValue(tameable.m_saddle, character);
            }
            return character;
        }
        try
        {
            // Installs a local ZNet as the singleton, marks it as server and gives it world uid
            // 731041; the scope string below ends with the same uid.
            ZNet net = root.AddComponent<ZNet>();
            serverField.SetValue(null, net);
            hostField.SetValue(null, true);
            worldField.SetValue(null, new World { m_uid = 731041 });
            // A Game is created only when none exists, yet finally writes previousGame back either
            // way.
            if (!Game.instance) AccessTools.Property(typeof(Game), "instance").SetValue(null, root.AddComponent<Game>(), null);
            ZRoutedRpc router = new(true);
            manager = new(512);
            // The router's UID is set to the session ID that Create also uses as ZDO owner.
            router.SetUID(ZDOMan.GetSessionID());
            ZNetScene scene = root.AddComponent<ZNetScene>();
            sceneField.SetValue(null, scene);
            // Create fills these two private scene maps directly, so views and prefabs are found
            // by ZDO and hash without the scene's own startup.
            instances = (Dictionary<ZDO, ZNetView>)AccessTools.Field(typeof(ZNetScene), "m_instances").GetValue(scene);
            prefabs = (Dictionary<int, GameObject>)AccessTools.Field(typeof(ZNetScene), "m_namedPrefabs").GetValue(scene);
            Plugin.ConfigReady = true;
            PlacementLifecycle.Ending = false;
            const string scope = "00000000000000000000000000000410:731041";
            MountRegistrySnapshot registry = new() { scope = scope, revision = 1 };
            foreach (string asset in new[] { "Bjorn", "Lox", "Asksvin", "Moose" })
                registry.species.Add(new() { prefab = asset, name = asset, riding = true, saddles = true, storage = true });
            registryWorld.SetValue(null, net);
            AccessTools.Method(typeof(MountRegistry), "Accept").Invoke(null, [registry]);
            // Empty server catalog sharing the test scope, an empty personal library and a fixed
            // player key, so saved-preset counts start at zero.
            PresetLibrary.Server = new() { scope = scope };
            PresetLibrary.Personal = new();
            playerKey.SetValue(null, "editor041-fixture");
            // A new Guid in "N" format (32 hex digits, no hyphens) gives each run its own folder
            // under diagnostics, so runs never read another run's personal.json.
            personalFile = Path.Combine(PresetLibrary.Folder, "diagnostics", "editor041-" + Guid.NewGuid().ToString("N"), "personal.json");
            harmony.Patch(AccessTools.PropertyGetter(typeof(PresetLibrary), "PersonalFile"),
                prefix: new(AccessTools.Method(typeof(EditorNativeRegression), nameof(Redirect))));
            Check(MountRegistry.Ready && PresetLibrary.PersonalFile == personalFile, "isolated registry and personal-file redirect are active");

            // The player is cloned through Create like the mounts and becomes the local player
            // before any placement binds.
            Player player = (Player)(object)Create("Player");
            Player.m_localPlayer = player;
            foreach (string species in new[] { "Bjorn", "Lox", "Asksvin", "Moose" })
            {
                Character subject = Create(species);
                ZNetView subjectView = subject.GetComponent<ZNetView>();
                MountPlacement placement = MountPlacement.Bind(subject);
                Check(placement && placement.Ready(), species + " native saddle binds");
                // Records the local pose of every transform under Visual that is neither inside
                // Model nor owned by the placement; after the reload these poses must be
                // unchanged, proving saddle edits never move the creature's own rig apart from
                // Seat.
                Dictionary<Transform, (Vector3, Quaternion, Vector3)> liveBodyRig = placement.Visual.GetComponentsInChildren<Transform>(true)
                    .Where(t => !t.IsChildOf(placement.Model) && !placement.OwnedVisual(t))
                    .ToDictionary(t => t, t => (t.localPosition, t.localRotation, t.localScale));
                // Starting preset: native capture, enabled, uniform scale .93, offset (.03, .02,
                // -.04), automatic pannier placement with x raised by .1 and rotation (3, 7, -2).
                // Applied as a preview, its resulting model pose becomes the reference for later
                // comparisons.
                PlacementPreset first = placement.CaptureNative();
                first.Enabled = true;
                first.Scale = Vector3.one * .93F;
                first.Position += new Vector3(.03F, .02F, -.04F);
                first.Packs = MountPackVisual.AutomaticPlacement(placement);
                first.Packs.position[0] += .1F;
                first.Packs.rotation = [3F, 7F, -2F];
                MountPlacement.Previews[placement.GetInstanceID()] = first.Copy();
                placement.Apply();
                Vector3 firstPosition = placement.Model.position;
                Quaternion firstRotation = placement.Model.rotation;
                Vector3 firstScale = placement.Model.localScale;
                // The construction frame and seat are recorded before any reanchor so the checks
                // below can show they do not depend on the chosen attachment.
                placement.ConstructionFrame(out Matrix4x4 seatFrame, out Vector3 seatWorld);
                // Reanchoring index 0 must succeed and leave customization enabled; index 1 is
                // then moved too, and the applied model must stay at firstPosition.
                Check(placement.Reanchor(first, 0, "@visual", true) && first.Enabled, species + " saddle attachment enables customization");
                placement.Reanchor(first, 1, "@visual", true);
                MountPlacement.Previews[placement.GetInstanceID()] = first.Copy();
                placement.Apply();
                Value(placement.Model.position, firstPosition, species + " reanchor retains accepted saddle position");
                placement.ConstructionFrame(out Matrix4x4 movedSeatFrame, out Vector3 movedSeatWorld);
                Value(seatFrame.MultiplyPoint3x4(Vector3.zero), movedSeatFrame.MultiplyPoint3x4(Vector3.zero), species + " construction frame independent of selected attachment");
                Value(seatWorld, movedSeatWorld, species + " construction seat remains native");

                // A separate pack visual shows the panniers so their transforms can be inspected;
                // Single throws if the named node is missing or duplicated, which also ends the
                // run.
                MountPackVisual alternate = new();
                packVisuals.Add(alternate);
                alternate.ShowPlacement(placement, first.Packs, 1, true);
                Transform capturedPanniers = placement.NativeBone.GetComponentsInChildren<Transform>(true).Single(t => t.name == "ZF_CosmeticPanniers");
                Vector3 independentPannierPosition = capturedPanniers.position;
                // Raising pannier x by .23 must move the panniers by Visual.TransformVector(right
                // * .23), that is .23 along Visual's own x axis scaled by Visual, e.g. exactly .23
                // world units along world x when Visual is unrotated at scale 1.
                first.Packs.position[0] += .23F;
                alternate.ShowPlacement(placement, first.Packs, 1, true);
                Value(capturedPanniers.position, independentPannierPosition + placement.Visual.TransformVector(Vector3.right * .23F), species + " manual pannier offset survives attachment following");
                Vector3 independentPitchPosition = capturedPanniers.position;
                Quaternion independentPitchRotation = capturedPanniers.rotation;
                // After reanchoring the pannier slot (index 2) to "@visual", the panniers are
                // looked up under Visual instead of NativeBone, and their world position and
                // rotation must match the pose taken before the move.
                Check(placement.Reanchor(first, 2, "@visual", true), species + " independent pannier reanchor");
                alternate.ShowPlacement(placement, first.Packs, 1, true);
                capturedPanniers = placement.Visual.GetComponentsInChildren<Transform>(true).Single(t => t.name == "ZF_CosmeticPanniers");
                Value(capturedPanniers.position, independentPitchPosition, species + " pannier reanchor preserves pose");
                Check(Quaternion.Angle(capturedPanniers.rotation, independentPitchRotation) < .02F, species + " pannier reanchor preserves rotation");
                alternate.Clear();
                // Serializing the record and reading it back must still satisfy PresetRules.Valid,
                // covering anchors, offsets and pannier values.
                PresetRecord liveRecord = PresetJson.FromJson<PresetRecord>(PresetJson.ToJson(PresetLibrary.Record(species, first, "Editor " + species)));
                Check(PresetRules.Valid(liveRecord), species + " full anchor/offset/pannier JSON roundtrip");
                // Writing the active placement record into the ZDO and then dropping the preview
                // means the next Apply must take its pose from the stored record alone.
                subjectView.GetZDO().Set("zf_active_placement_v1", PresetJson.ToJson(new ActivePlacementRecord
                {
                    scope = scope,
                    species = species,
                    style = first.Style,
                    revision = 1,
                    placement = liveRecord,
                    source = "fixture"
                }));
                MountPlacement.Previews.Remove(placement.GetInstanceID());
                placement.Apply();
                Value(placement.Model.position, firstPosition, species + " saved placement equals preview after clearing preview");
                Value(placement.Model.localScale, firstScale, species + " saved scale retained");
                Check(Quaternion.Angle(placement.Model.rotation, firstRotation) < .02F, species + " saved rotation retained");
                // Releasing and binding again gives a fresh placement component, which must
                // restore the same pose from the ZDO.
                placement.Release();
                placement = MountPlacement.Bind(subject);
                placement.Apply();
                Value(placement.Model.position, firstPosition, species + " component reload reads persistent pose");
                foreach (KeyValuePair<Transform, (Vector3 position, Quaternion rotation, Vector3 scale)> probe in liveBodyRig)
                    if (probe.Key && probe.Key != placement.Seat)
                    {
                        Value(probe.Key.localPosition, probe.Value.position, species + " body rig position unchanged");
                        Check(Quaternion.Angle(probe.Key.localRotation, probe.Value.rotation) < .02F, species + " body rig rotation unchanged");
                    }
                PlacementControls controls = new();
                Dictionary<string, NumericDraft> inputs = (Dictionary<string, NumericDraft>)AccessTools.Field(typeof(PlacementControls), "inputs").GetValue(controls);
                Dictionary<string, Vector2> limits = (Dictionary<string, Vector2>)AccessTools.Field(typeof(PlacementControls), "limits").GetValue(controls);
                // "0,42" uses a comma as decimal separator and "-" is an unfinished number, both
                // within limits of -20 to 20; with y unparsable, CommitAll must fail and leave
                // every coordinate as it was.
                inputs["p.pos.x"] = new(0);
                inputs["p.pos.x"].Edit("0,42");
                limits["p.pos.x"] = new(-20F, 20F);
                inputs["p.pos.y"] = new(0);
                inputs["p.pos.y"].Edit("-");
                limits["p.pos.y"] = new(-20F, 20F);
                PlacementPreset before = first.Copy();
                Check(!controls.CommitAll(first) && first.Same(before), species + " invalid pending pannier field leaves all coordinates unchanged");
                // Once y reads "0.25", CommitAll must succeed and store .42 from "0,42" in
                // Packs.position[0].
                inputs["p.pos.y"].Edit("0.25");
                Check(controls.CommitAll(first) && Math.Abs(first.Packs.position[0] - .42F) < .0001F, species + " Save commits pending comma/decimal fields without Set click");
                Dictionary<int, string> anchorInputs = (Dictionary<int, string>)AccessTools.Field(typeof(PlacementControls), "anchorInputs").GetValue(controls);
                Dictionary<int, string> anchorValues = (Dictionary<int, string>)AccessTools.Field(typeof(PlacementControls), "anchorValues").GetValue(controls);
                // An edited attachment path that differs from the stored one at slot 2 marks the
                // controls dirty, and CommitAll must refuse rather than keep the old path.
                anchorInputs[2] = "Armature/incomplete";
                anchorValues[2] = first.Packs.anchor;
                Check(controls.Dirty && !controls.CommitAll(first), species + " unfinished attachment path cannot silently save the old path");
                controls.Clear();
                // Automatic fitting must succeed and return a preset whose pannier settings equal
                // the current manual ones.
                Check(placement.TryFit(first, out PlacementPreset automatic, out string nativeFitMessage) &&
                    automatic != null && automatic.Packs.Same(first.Packs),
                    species + " automatic calibration uses independent reference and retains panniers");
                // The editor save path runs once, on Bjorn, since it writes the shared personal
                // library and installs the Apply prefix.
                if (species == "Bjorn")
                {
                    Check(placement.TryFit(first, out PlacementPreset automaticAgain, out nativeFitMessage) &&
                        automaticAgain != null && automaticAgain.Packs.Same(first.Packs),
                        "automatic Bjorn calibration retains manual panniers");

                    // Puts the panel in an open state with an unsaved draft matching the saved
                    // copy and no preset id, so Save creates a new personal preset.
                    SetField("open", true);
                    SetField("openedScope", scope);
                    SetField("selected", placement);
                    SetField("draft", first);
                    SetField("saved", first.Copy());
                    SetField("presetId", "");
                    SetField("presetName", "Saved from F9");
                    SetField("savedName", "Saved from F9");
                    SetField("serverSource", false);
                    AccessTools.Field(typeof(MountPanel), "species").SetValue(panel, species);
                    AccessTools.Field(typeof(MountPanel), "style").SetValue(panel, first.Style);
                    // The Acknowledge prefix is installed only for this block and removed again at
                    // its end.
                    harmony.Patch(AccessTools.Method(typeof(PlacementAuthority), "Apply"),
                        prefix: new(AccessTools.Method(typeof(EditorNativeRegression), nameof(Acknowledge))));
                    AccessTools.Method(typeof(MountPanel), "Save").Invoke(panel, [false]);
                    // One Save must produce a submitted record, a file at the redirected path and
                    // exactly one personal preset.
                    Check(submitted != null && File.Exists(personalFile) && PresetLibrary.Personal.presets.Count == 1,
                        "F9 Save writes personal library and submits the same placement");
                    Check(MountPlacement.Previews.ContainsKey(placement.GetInstanceID()),
                        "authority acknowledgement alone does not clear accepted preview before replication");
                    PersonalPresets diskLibrary = PresetJson.FromJson<PersonalPresets>(File.ReadAllText(personalFile));
                    Check(PresetRules.Valid(diskLibrary) && diskLibrary.presets[0].anchor == first.Anchor && diskLibrary.presets[0].packs.Same(first.Packs),
                        "personal disk save retains manual attachment and pannier values");
                    // Replicating the submitted record as revision 2 lets ObserveApplied match it,
                    // which must clear both the preview and the pending flag.
                    subjectView.GetZDO().Set("zf_active_placement_v1", PresetJson.ToJson(new ActivePlacementRecord
                    {
                        scope = scope, species = species, style = first.Style,
                        revision = 2, placement = submitted, source = "fixture"
                    }));
                    AccessTools.Method(typeof(MountPanel), "ObserveApplied").Invoke(panel, []);
                    Check(!MountPlacement.Previews.ContainsKey(placement.GetInstanceID()) && !(bool)Field("pending"),
                        "matching replicated state completes F9 Save without reset");

                    // Favourite is toggled three times so it ends switched on, giving the delete
                    // check a favourite to clear.
                    string reference = PresetRules.Reference(false, submitted.id);
                    PresetLibrary.Favorite(reference);
                    Check(PresetLibrary.Personal.favorites.Contains(reference), "personal list star persists its favourite");
                    PresetLibrary.Favorite(reference);
                    Check(!PresetLibrary.Personal.favorites.Contains(reference), "personal list star toggles favourite off");
                    PresetLibrary.Favorite(reference);
                    // The ZDO placement string is captured before deletion to prove deleting a
                    // personal preset does not touch the creature's live placement.
                    string liveBeforeDelete = subjectView.GetZDO().GetString("zf_active_placement_v1");
                    PresetLibrary.DeletePersonal(submitted.id);
                    Check(PresetLibrary.Personal.presets.Count == 0 && PresetLibrary.Personal.scopedChoices.Count == 0 && PresetLibrary.Personal.favorites.Count == 0,
                        "personal delete clears saved record, active choice and favourite");
                    Check(subjectView.GetZDO().GetString("zf_active_placement_v1") == liveBeforeDelete,
                        "personal delete leaves animal placement and cargo untouched");
                    SetField("open", false);
                    harmony.Unpatch(AccessTools.Method(typeof(PlacementAuthority), "Apply"), HarmonyPatchType.Prefix, harmony.Id);
                }
                // The style key and the preset both name "caravane", so Apply renders authored
                // geometry whose world-space mesh centre serves as the jump reference.
                subjectView.GetZDO().Set("zf_saddle_style_v1", "caravane");
                PlacementPreset authored = placement.CaptureNative();
                authored.Style = "caravane";
                authored.Enabled = true;
                authored.Scale = Vector3.one * .9F;
                MountPlacement.Previews[placement.GetInstanceID()] = authored.Copy();
                placement.Apply();
                SaddlePickSurface fish = placement.Model.GetComponent<SaddleStyleRenderer>().PickSurface;
                Check(fish, species + " authored Caravane geometry exists");
                Vector3 geometryBefore = fish.transform.TransformPoint(fish.Mesh.Bounds.center);
                Check(placement.Reanchor(authored, 0, "@visual", true), species + " authored attachment changes independently");
                MountPlacement.Previews[placement.GetInstanceID()] = authored.Copy();
                placement.Apply();
                fish = placement.Model.GetComponent<SaddleStyleRenderer>().PickSurface;
                Value(fish.transform.TransformPoint(fish.Mesh.Bounds.center), geometryBefore,
                    species + " displayed authored geometry does not jump on reanchor");
                // Storing the authored preset as revision 3 and removing the preview checks that
                // the persisted record renders the geometry in the same place.
                subjectView.GetZDO().Set("zf_active_placement_v1", PresetJson.ToJson(new ActivePlacementRecord
                {
                    scope = scope, species = species, style = "caravane",
                    revision = 3, placement = PresetLibrary.Record(species, authored, "Authored fixture"), source = "fixture"
                }));
                MountPlacement.Previews.Remove(placement.GetInstanceID());
                placement.Apply();
                fish = placement.Model.GetComponent<SaddleStyleRenderer>().PickSurface;
                Value(fish.transform.TransformPoint(fish.Mesh.Bounds.center), geometryBefore,
                    species + " authored rendered frame persists after preview removal");

                // Toggling the same creature twice must select it as the wizard's reference and
                // then clear the reference.
                AccessTools.Method(typeof(MountWizard), "ToggleReference").Invoke(wizard, [subject]);
                Check(AccessTools.Field(typeof(MountWizard), "reference").GetValue(wizard) as MountPlacement == placement,
                    species + " wizard selects clicked individual");
                AccessTools.Method(typeof(MountWizard), "ToggleReference").Invoke(wizard, [subject]);
                Check(AccessTools.Field(typeof(MountWizard), "reference").GetValue(wizard) == null,
                    species + " clicking selected individual again deselects it");
                // Released here so the next species binds with no leftover component.
                placement.Release();
            }

            // Choosing the same species twice must select it and then clear the wizard's choice to
            // an empty string.
            AccessTools.Method(typeof(MountWizard), "ChooseSpecies").Invoke(wizard, ["Asksvin"]);
            Check((string)AccessTools.Field(typeof(MountWizard), "species").GetValue(wizard) == "Asksvin", "wizard species choice is selected");
            AccessTools.Method(typeof(MountWizard), "ChooseSpecies").Invoke(wizard, ["Asksvin"]);
            Check((string)AccessTools.Field(typeof(MountWizard), "species").GetValue(wizard) == "", "wizard species choice toggles off");
            float scaleBeforeDrag = PresetLibrary.Personal.uiScale;
            // A staged scale must not change the stored preference until ApplyUiScale commits it
            // (1.35) and clears the staged value to null.
            AccessTools.Field(typeof(MountWizard), "pendingUiScale").SetValue(wizard, 1.35F);
            Check(PresetLibrary.Personal.uiScale == scaleBeforeDrag, "admin scale slider keeps matrix preference fixed during drag");
            AccessTools.Method(typeof(MountWizard), "ApplyUiScale").Invoke(wizard, []);
            Check(PresetLibrary.Personal.uiScale == 1.35F && AccessTools.Field(typeof(MountWizard), "pendingUiScale").GetValue(wizard) == null,
                "admin release commits staged scale preference once");

            // From here on the raw wheel always reads .035.
            harmony.Patch(AccessTools.Method(typeof(ZInput), "GetMouseScrollWheel"),
                prefix: new(AccessTools.Method(typeof(EditorNativeRegression), nameof(Wheel))));
            // While the panel owns input, both the filter and the raw wheel read must return 0.
            SetField("ownsInput", true);
            Check(MountEditorCameraWheel.Filter(.035F) == 0 && ZInput.GetMouseScrollWheel() == 0,
                "ordinary F9 blocks camera wheel");
            SetField("ownsInput", false);
            // The wizard's own input flag is saved so it can be restored before the final
            // pass-through check.
            FieldInfo adminOpen = AccessTools.Field(typeof(MountWizard), "ownsInput");
            object previousAdmin = adminOpen.GetValue(wizard);
            adminOpen.SetValue(wizard, true);
            Check(MountEditorCameraWheel.Filter(.035F) == 0, "admin wizard blocks camera wheel");
            // The FirstPersonMode checks run only when that type and method resolve at runtime.
            // Each helper is invoked and must carry a prefix owned by RenteNo.
            Type firstPerson = AccessTools.TypeByName("FirstPersonMode.Util.Functions");
            if (firstPerson != null)
                foreach (string helper in new[] { "HandleNotFirstPersonMode", "HandleScrollOutDetection" })
                {
                    MethodInfo method = AccessTools.Method(firstPerson, helper);
                    // A helper that does not resolve is skipped and adds no check.
                    if (method == null) continue;
                    method.Invoke(null, [null, player]);
                    Check(Harmony.GetPatchInfo(method).Prefixes.Any(p => p.owner == "RenteNo"), "loaded FirstPersonMode raw-wheel helper is guarded: " + helper);
                }
            // With neither editor holding input, the filter must return .035 within .0001.
            adminOpen.SetValue(wizard, previousAdmin);
            Check(Math.Abs(MountEditorCameraWheel.Filter(.035F) - .035F) < .0001F,
                "closing both editors restores camera wheel");

            // The remaining suites reuse Create and the same scene or manager and return their own
            // pass counts; a throw in any of them skips the later ones and the PASS line.
            checks += AnimalMapNativeRegression.Inspect(Create, scene, manager);
            checks += AdditionalMountsNativeRegression.Inspect(Create, scene);
            checks += MountedRangedNativeRegression.Inspect(Create);
            checks += Editor044NativeRegression.Inspect(Create, manager);
            checks += AdminTamingNativeRegression.Inspect(scene, manager);
            checks += Editor046NativeRegression.Inspect(Create, scene);
            checks += Riding047NativeRegression.Inspect(Create, scene);
            checks += Carrier048NativeRegression.Inspect(Create, scene);
            checks += MountMotion049NativeRegression.Inspect(Create, scene);
            checks += Mounted050NativeRegression.Inspect(Create, scene);
            checks += Carrier051NativeRegression.Inspect(Create, scene);
            checks += Vertical051NativeRegression.Inspect(Create, scene);
            checks += Localization052NativeRegression.Inspect();
            Plugin.Info($"EDITOR052 PASS {checks} native/fixture checks; existing regressions plus four-language words, menu fonts and initial glyphs. Inactive clones, supplied caches/registry, active physics shells, supplied selected-language return and local RPC routing; no rendered UI, loaded world or multiplayer claim.");
        }
        catch (Exception error)
        {
            // The exception text carries the failed Check label or the original error.
            Plugin.Error("EDITOR052 FAILED " + error);
        }
        finally
        {
            // Cleanup runs whether the checks passed or not: taming state reset, wizard closed,
            // every patch owned by this Harmony id removed, then visuals and previews cleared.
            AdministrativeTaming.Reset();
            AccessTools.Method(typeof(MountWizard), "Close").Invoke(wizard, []);
            harmony.UnpatchSelf();
            foreach (MountPackVisual visual in packVisuals) visual.Clear();
            MountPlacement.Previews.Clear();
            RiderVisualPreview.Restore(null);
            // Clones are destroyed and their ZDOs reset before the root goes; the Unity null test
            // skips clones already destroyed.
            foreach (GameObject model in objects) if (model) UnityEngine.Object.DestroyImmediate(model);
            foreach (ZDO record in records) record.Reset();
            UnityEngine.Object.DestroyImmediate(root);
            // These four singletons are put back to the values captured beforehand.
            serverField.SetValue(null, previousServer);
            sceneField.SetValue(null, previousScene);
            managerField.SetValue(null, previousManager);
            routerField.SetValue(null, previousRouter);
            // The remaining captured statics, library state and flags are written back in the same
            // form they were read.
            hostField.SetValue(null, previousHost);
            worldField.SetValue(null, previousWorld);
            AccessTools.Property(typeof(Game), "instance").SetValue(null, previousGame, null);
            registryWorld.SetValue(null, previousWorldUid);
            MountRegistry.Snapshot = previousRegistry;
            registryRecords.SetValue(null, previousRegistryRecords);
            PresetLibrary.Personal = previousPersonal;
            PresetLibrary.Server = previousServerCatalog;
            playerKey.SetValue(null, previousPlayerKey);
            Player.m_localPlayer = previousLocal;
            Plugin.ConfigReady = previousConfig;
            PlacementLifecycle.Ending = previousEnding;
            // Restores each of the 21 captured panel fields from previousState.
            foreach (KeyValuePair<string, object> value in previousState)
                AccessTools.Field(typeof(MountPanel), value.Key).SetValue(panel, value.Value);
            // Clears the prefix state so a later run starts without a stale record or path.
            submitted = null;
            personalFile = "";
            // With this command-line flag the game quits after the run, flushing every disk log
            // writer first so the PASS or FAILED line reaches the log file.
            if (Environment.GetCommandLineArgs().Contains("-zf-exit-after-editor-regression"))
            {
                foreach (DiskLogListener listener in BepInEx.Logging.Logger.Listeners.OfType<DiskLogListener>()) listener.LogWriter?.Flush();
                Application.Quit();
            }
        }
    }
}
