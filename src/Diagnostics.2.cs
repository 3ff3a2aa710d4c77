/*
 * Runs two self-contained in-game checks that build temporary mounts and a local player from real
 * prefabs, then drive the mount panel's private setter and preview methods, native attach logic,
 * animation sampling and the network receiver through reflection, counting each passed assertion.
 * Release038Diagnostics.Inspect saves several global statics plus ZNet's private ZDO manager and
 * character ID, overrides them for the run, and restores them in finally after destroying every
 * created object and resetting every created ZDO. Require throws on a false condition, so the
 * first failed check ends the run and the catch logs it as an error. Release039Diagnostics removes
 * the Bjorn entry from Setup.customMounts, checks that geometry inspection skips it and that
 * DiagnosticLaunch.Allowed depends on arguments and network state, then refills the dictionary
 * from a copy and verifies every entry by reference.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Jotunn.Managers;
using MountUp;
using UnityEngine;

namespace RenteNo;

/// <summary>
/// The small structs below are passed by ref between Inspect and its helpers, so the helpers share
/// one check counter and one set of fixture handles.
/// </summary>
internal static class Release038Diagnostics
{
    /// <summary>
    /// Must be passed by ref: checks is a value field, so a by-value copy would lose the increments
    /// made in Require, although additions to the two lists would survive.
    /// </summary>
    private struct Fixture
    {
        /// <summary>
        /// Number of Require calls that passed; it is reported in the final summary.
        /// </summary>
        public int checks;
        public Transform root;
        /// <summary>
        /// Every GameObject created by the run; the finally block releases and destroys each one.
        /// </summary>
        public List<GameObject> objects;
        /// <summary>
        /// Every ZDO created by MakeZdo; the finally block calls Reset on each one.
        /// </summary>
        public List<ZDO> records;
    }

    /// <summary>
    /// Reflection handles to the panel's private draft field and Preview method, plus the fixture
    /// player, shared by PreviewPlacement and the assertion helpers.
    /// </summary>
    private struct Controls
    {
        public FieldInfo draftField;
        public MountPanel panel;
        public MethodInfo previewMethod;
        public Player player;
    }

    private struct Species
    {
        public string species;
    }

    /// <summary>
    /// Per-species state: the bound placement, the far-away marker used by AssertUnrelated, and the
    /// preset captured from the native seat.
    /// </summary>
    private struct Rig
    {
        public MountPlacement placement;
        public Vector3 marker;
        public PlacementPreset preset;
    }

    /// <summary>
    /// All created objects are parented under root; the globals changed here are restored in
    /// finally whether the checks pass or throw.
    /// </summary>
    internal static void Inspect(Transform root)
    {
        var fixture = new Fixture
        {
            root = root,
            objects = [],
            records = [],
        };
        // Snapshot of every global the run overwrites, taken before the try so the finally block
        // can always put it back.
        var originalReady = Plugin.ConfigReady;
        var originalEnding = PlacementLifecycle.Ending;
        var originalCatalog = PresetLibrary.Server;
        var originalLocal = Player.m_localPlayer;
        var originalExists = Player.m_localPlayerExists;
        fixture.checks = 0;
        var f9AxisEdits = 0;
        var animatedPoses = 0;
        var netManager = ZNet.instance;
        // ZNet's private ZDO manager and character ID are read before any change and written back
        // in finally.
        var zdoField = AccessTools.Field(typeof(ZNet), "m_zdoMan");
        var characterField = AccessTools.Field(typeof(ZNet), "m_characterID");
        var originalZdoMan = zdoField.GetValue(netManager);
        var originalCharacter = characterField.GetValue(netManager);
        try
        {
            Plugin.ConfigReady = true;
            PlacementLifecycle.Ending = false;
            PresetLibrary.Server = new PresetCatalog();
            // Points ZNet at the live ZDOMan so the ZDOs created by MakeZdo belong to the manager
            // ZNet uses.
            zdoField.SetValue(netManager, ZDOMan.instance);
            var playerGo = MakeObject("Player", ref fixture);
            var playerView = MakeZdo(playerGo, ref fixture);
            var controls = new Controls { player = playerGo.GetComponent<Player>() };
            // Assigns the player's private body field from its own Rigidbody component so code
            // that reads m_body finds it.
            AccessTools.Field(typeof(Character), "m_body")
                .SetValue(controls.player, playerGo.GetComponent<Rigidbody>());
            Player.m_localPlayer = controls.player;
            Player.m_localPlayerExists = true;
            // Sets ZNet's character ID to the player's ZDO uid so that ZDO identifies the local
            // player.
            characterField.SetValue(netManager, playerView.GetZDO().m_uid);
            var attachedField = AccessTools.Field(typeof(Player), "m_attached");
            var attachPointField = AccessTools.Field(typeof(Player), "m_attachPoint");
            var controllerField = AccessTools.Field(typeof(Player), "m_doodadController");
            var valid = AccessTools.Field(typeof(Sadle), "m_haveValidUser");
            var updateAttach = AccessTools.Method(typeof(Player), "UpdateAttach");
            // The holder is made inactive before MountPanel is added, so Unity does not call the
            // panel's Awake or OnEnable on the new component.
            var fixture9 = new GameObject("ZF_038_F9_fixture");
            fixture9.SetActive(false);
            fixture9.transform.SetParent(fixture.root, false);
            fixture.objects.Add(fixture9);
            controls.panel = fixture9.AddComponent<MountPanel>();
            controls.draftField = AccessTools.Field(typeof(MountPanel), "draft");
            controls.previewMethod = AccessTools.Method(typeof(MountPanel), "Preview");
            var setMethod = AccessTools.Method(typeof(MountPanel), "SetValue");
            // Each species gets its own mount, saddle and placement; the mounted state set at the
            // top of an iteration is cleared at its end.
            foreach (var species in new[] { "Lox", "Bjorn" })
            {
                var mountedSpecies = new Species { species = species };
                var go = MakeObject(mountedSpecies.species, ref fixture);
                var tame = Component<Tameable>(go);
                var view = MakeZdo(go, ref fixture);
                var character = go.GetComponent<Character>();
                // Bjorn is given a saddle by instantiating an extra Lox (tracked in
                // fixture.objects), cloning its saddle under Bjorn's Visual child, adding a mount
                // point one unit above Visual's origin, and wiring that point and saddle into the
                // Mountable component through reflection.
                if (mountedSpecies.species == "Bjorn")
                {
                    var loxSaddle = MakeObject("Lox", ref fixture).GetComponent<Tameable>().m_saddle;
                    var localSaddle = UnityEngine.Object.Instantiate(
                        loxSaddle.gameObject,
                        go.transform.Find("Visual"), false);
                    tame.m_saddle = localSaddle.GetComponent<Sadle>();
                    var mountPoint = new GameObject("FixtureMountPoint").transform;
                    mountPoint.SetParent(go.transform.Find("Visual"), false);
                    mountPoint.localPosition = Vector3.up;
                    tame.m_saddle.m_attachPoint = mountPoint;
                    var exactBjorn = Component<Mountable>(go);
                    exactBjorn.mountPoint = mountPoint.gameObject;
                    AccessTools.Field(typeof(Mountable), "saddle")
                        .SetValue(exactBjorn, localSaddle);
                }
                var saddle = tame.m_saddle;
                // Links the saddle's private fields to this character, view and tameable, marks it
                // as having a valid user and records this session as its user in the ZDO.
                AccessTools.Field(typeof(Sadle), "m_character").SetValue(saddle, character);
                AccessTools.Field(typeof(Sadle), "m_nview").SetValue(saddle, view);
                AccessTools.Field(typeof(Sadle), "m_tambable").SetValue(saddle, tame);
                valid.SetValue(saddle, true);
                view.GetZDO().Set(ZDOVars.s_user, ZDOMan.GetSessionID());
                // Puts the player in the mounted state: its doodad controller is this saddle and
                // its attached flag is true.
                controllerField.SetValue(controls.player, saddle);
                attachedField.SetValue(controls.player, true);

                // A null binding throws with the species name, ending the run before any check
                // reads the placement.
                var initial = MountPlacement.Bind(character)
                    ?? throw new InvalidOperationException(
                        mountedSpecies.species + " missing placement");
                var rig = new Rig { placement = initial };
                Require(rig.placement.Ready(), mountedSpecies.species + " real placement rig", ref fixture);
                // The player's attach point becomes the calibrated Seat; the next Require confirms
                // GetAttachPoint reports it.
                attachPointField.SetValue(controls.player, rig.placement.Seat);
                // Original parent and local transform of the seat, compared after Release at the
                // end of the iteration.
                var oldParent = rig.placement.Seat.parent;
                var oldPosition = rig.placement.Seat.localPosition;
                var oldRotation = rig.placement.Seat.localRotation;
                var oldScale = rig.placement.Seat.localScale;
                Require(controls.player.GetAttachPoint() == rig.placement.Seat,
                    mountedSpecies.species + " native attachment uses the calibrated seat", ref fixture);
                // Fills the panel's private selection and style as if this mount had been chosen
                // in the panel.
                AccessTools.Field(typeof(MountPanel), "selected")
                    .SetValue(controls.panel, rig.placement);
                AccessTools.Field(typeof(MountPanel), "style")
                    .SetValue(controls.panel, rig.placement.Style);
                // Starts from the native seat values with customization enabled, then runs
                // UpdateAttach once so the player sits on the seat before any edit.
                rig.preset = rig.placement.CaptureNative();
                rig.preset.Enabled = true;
                updateAttach.Invoke(controls.player, []);

                foreach (var key in new[] {
                    "seat.pos.x", "seat.pos.y", "seat.pos.z",
                    "seat.rot.x", "seat.rot.y", "seat.rot.z" })
                {
                    // Axis comes from the key's last letter: "seat.rot.z" gives 2, x gives 0, y
                    // gives 1.
                    var axis = key.EndsWith("x") ? 0 : key.EndsWith("y") ? 1 : 2;
                    controls.draftField.SetValue(controls.panel, rig.preset);
                    // Position keys add 0.25 to the current axis value and rotation keys add 11,
                    // e.g. a Seat.y of 1.0 is set to 1.25.
                    var edited = key.StartsWith("seat.pos")
                        ? rig.preset.Seat[axis] + 0.25f
                        : rig.preset.SeatRotation[axis] + 11;
                    // SetValue returns bool; false means the field rejected the key and the run
                    // aborts with that key in the message.
                    Require((bool)setMethod.Invoke(controls.panel, [key, edited]),
                        mountedSpecies.species + " F9 field accepts " + key, ref fixture);
                    PreviewPlacement(rig.preset, ref controls);
                    f9AxisEdits++;
                    // Errors are measured and logged before AssertImmediateRider runs, so the log
                    // line is written even when the assertion then throws.
                    var positionError = Vector3.Distance(
                        controls.player.transform.position,
                        rig.placement.Seat.position);
                    var rotationError = Quaternion.Angle(
                        controls.player.transform.rotation,
                        rig.placement.Seat.rotation);
                    Plugin.Info(string.Format(
                        "RIDER038 F9 {0} field={1} preview={2} " +
                        "immediatePositionError={3:G9} immediateRotationError={4:G9}",
                        mountedSpecies.species,
                        key,
                        MountPlacement.Previews.ContainsKey(
                            rig.placement.GetInstanceID()),
                        positionError,
                        rotationError));
                    // Passes only if the player is within 0.0001 units and 0.03 degrees of the
                    // seat.
                    AssertImmediateRider(key, ref fixture, ref controls, ref mountedSpecies, ref rig);
                }

                // Searches inactive children too; Distinct keeps each clip once even if several
                // states share it.
                var animator = rig.placement.Visual
                    .GetComponentInChildren<Animator>(true);
                foreach (var clip in animator.runtimeAnimatorController.animationClips.Distinct())
                {
                    // Four sample times per clip, e.g. a 2-second clip sampled at .43 is posed at
                    // 0.86 s; after Apply the seat must equal the bone position plus the preset
                    // offset transformed by Visual, within 0.0001 units.
                    foreach (var fraction in new[] { 0f, .17f, .43f, .85f })
                    {
                        clip.SampleAnimation(animator.gameObject,
                            clip.length * fraction);
                        rig.placement.Apply();
                        animatedPoses++;
                        Require(Vector3.Distance(rig.placement.Seat.position,
                            rig.placement.Bone.position +
                            rig.placement.Visual.TransformVector(rig.preset.Seat)) < .0001f,
                            mountedSpecies.species + " animated placement " + clip.name, ref fixture);
                        AssertImmediateRider(clip.name + "@" + fraction, ref fixture,
                            ref controls, ref mountedSpecies, ref rig);
                    }
                }

                // Builds a seat maxUseRange + 1 above the character root, expressed from the bone
                // in Visual's local space, with Position half a unit below it.
                var safe = rig.preset.Copy();
                var normalizedTarget = (character.transform.position +
                                        Vector3.up * (saddle.m_maxUseRange + 1f) -
                                        rig.placement.Bone.position);
                safe.Seat = rig.placement.Visual.InverseTransformVector(normalizedTarget);
                safe.Position = safe.Seat - rig.placement.Visual.InverseTransformVector(
                    Vector3.up * .5f);
                var previousSeparation = Vector3.Distance(
                    character.transform.position,
                    rig.placement.Bone.position +
                    rig.placement.Visual.TransformVector(safe.Seat));
                // Distance from the root equals maxUseRange + 1, e.g. 3 for a range of 2, which is
                // never below 2 - 0.25, so this root-distance test is false and the Require
                // asserts that.
                var previousRootGuardAccepted =
                    previousSeparation < saddle.m_maxUseRange - .25f;
                Require(!previousRootGuardAccepted,
                    mountedSpecies.species + " pre-fix root-distance control rejects this " +
                    "valid saddle-relative placement", ref fixture);
                Require(rig.placement.RiderSafe(safe),
                    mountedSpecies.species + " corrected guard accepts close saddle and rider", ref fixture);
                PreviewPlacement(safe, ref controls);
                AssertImmediateRider("saddle-relative access", ref fixture, ref controls,
                    ref mountedSpecies, ref rig);
                // Copies the player's moved transform into its ZDO position so Occupied reads the
                // current location.
                playerView.GetZDO().SetPosition(controls.player.transform.position);
                Require(MountInteractions.Occupied(saddle),
                    mountedSpecies.species + " actual native owner occupancy accepts the " +
                    "corrected distance", ref fixture);
                Plugin.Info(string.Format(
                    "RIDER038 ACCESS {0} legacyRootSafe={1} fixedSafe={2} nativeOccupied={3} " +
                    "rootDistance={4:G9} saddleDistance={5:G9} maxUseRange={6:G9}",
                    mountedSpecies.species,
                    previousRootGuardAccepted,
                    rig.placement.RiderSafe(safe),
                    saddle.HaveValidUser(),
                    Vector3.Distance(character.transform.position, controls.player.transform.position),
                    Vector3.Distance(saddle.transform.position, controls.player.transform.position),
                    saddle.m_maxUseRange));

                // Receive takes a sender session, a number and a JSON payload; accepted data is
                // stored in the mount ZDO's string under "zf_rider_preset_v2".
                var receiver = go.GetComponent<RiderPlacement>();
                var receive = AccessTools.Method(typeof(RiderPlacement), "Receive");
                var payload = PresetJson.ToJson(
                    PresetLibrary.Record(mountedSpecies.species, safe, "038 native access"));
                receive.Invoke(receiver, [ZDOMan.GetSessionID(), 1, payload]);
                Require(view.GetZDO().GetString("zf_rider_preset_v2", "") == payload,
                    mountedSpecies.species + " owner receiver accepts safe authorized rider data", ref fixture);
                // Dropping the preview entry makes Apply run without it, and the rider must still
                // sit exactly on the seat.
                MountPlacement.Previews.Remove(rig.placement.GetInstanceID());
                rig.placement.Apply();
                AssertImmediateRider("network lease", ref fixture, ref controls,
                    ref mountedSpecies, ref rig);

                // Moves the seat maxUseRange + 1 sideways from Position, which RiderSafe must
                // reject.
                var unsafePreset = safe.Copy();
                unsafePreset.Seat = unsafePreset.Position + rig.placement.Visual.InverseTransformVector(
                    Vector3.right * (saddle.m_maxUseRange + 1f));
                Require(!rig.placement.RiderSafe(unsafePreset),
                    mountedSpecies.species + " unsafe seat remains rejected", ref fixture);
                // A rejected preview must neither add a Previews entry nor move the seat by 0.0001
                // units or more.
                var beforeUnsafePose = rig.placement.Seat.position;
                PreviewPlacement(unsafePreset, ref controls);
                Require(!MountPlacement.Previews.ContainsKey(
                            rig.placement.GetInstanceID()) &&
                        Vector3.Distance(beforeUnsafePose,
                            rig.placement.Seat.position) < .0001f,
                        mountedSpecies.species +
                        " unsafe mounted UI edit preserves placement", ref fixture);
                // A rejected payload from the right session must leave the stored string equal to
                // the earlier accepted payload.
                receive.Invoke(receiver, [ZDOMan.GetSessionID(), 2,
                    PresetJson.ToJson(PresetLibrary.Record(
                        mountedSpecies.species, unsafePreset, "038 unsafe"))]);
                Require(view.GetZDO().GetString("zf_rider_preset_v2", "") == payload,
                    mountedSpecies.species +
                    " unsafe network edit preserves the accepted lease", ref fixture);
                // The accepted payload sent from a different session number must also leave the
                // stored string as it was.
                receive.Invoke(receiver, [ZDOMan.GetSessionID() + 1, 3,
                    payload]);
                Require(view.GetZDO().GetString("zf_rider_preset_v2", "") == payload,
                    mountedSpecies.species + " wrong sender remains rejected", ref fixture);
                // The receiver is released and the placement bound to RiderPlacement again before
                // the unrelated-player cases.
                receiver.Release();
                RiderPlacement.Bind(rig.placement);

                // Each case below breaks one mounted condition, checks that Apply leaves the
                // player at the marker, then restores that condition before the next case.
                rig.marker = new Vector3(31, 62, -49);
                controllerField.SetValue(controls.player, null);
                valid.SetValue(saddle, false);
                AssertUnrelated("not controlling this saddle", ref fixture, ref controls,
                    ref mountedSpecies, ref rig);
                controllerField.SetValue(controls.player, saddle);
                attachedField.SetValue(controls.player, false);
                AssertUnrelated("dismounted", ref fixture, ref controls,
                    ref mountedSpecies, ref rig);
                attachedField.SetValue(controls.player, true);
                attachPointField.SetValue(controls.player, null);
                AssertUnrelated("missing native attach point", ref fixture, ref controls,
                    ref mountedSpecies, ref rig);
                attachPointField.SetValue(controls.player, rig.placement.Seat);
                playerView.GetZDO().SetOwner(ZDOMan.GetSessionID() + 1);
                AssertUnrelated("nonowner player", ref fixture, ref controls,
                    ref mountedSpecies, ref rig);
                playerView.GetZDO().SetOwner(ZDOMan.GetSessionID());
                var originalPlayerZdo = playerView.GetZDO();
                AccessTools.Field(typeof(ZNetView), "m_zdo").SetValue(playerView, null);
                AssertUnrelated("unavailable player network", ref fixture, ref controls,
                    ref mountedSpecies, ref rig);
                AccessTools.Field(typeof(ZNetView), "m_zdo").SetValue(playerView, originalPlayerZdo);
                Player.m_localPlayer = null;
                AssertUnrelated("missing local player", ref fixture, ref controls,
                    ref mountedSpecies, ref rig);
                Player.m_localPlayer = controls.player;
                valid.SetValue(saddle, true);

                // Previewing the native capture must keep the rider exactly on the seat.
                PreviewPlacement(rig.placement.CaptureNative(), ref controls);
                AssertImmediateRider("customization disabled", ref fixture, ref controls,
                    ref mountedSpecies, ref rig);

                // Release must clear Seat and put the original attach point back under its old
                // parent with its old local position, rotation (within 0.03 degrees) and exact
                // scale.
                rig.placement.Release();
                Require(rig.placement.Seat == null &&
                        tame.m_saddle.m_attachPoint.parent == oldParent,
                    mountedSpecies.species +
                    " release restores original seat identity and parent", ref fixture);
                var restoredSeat = tame.m_saddle.m_attachPoint;
                Require(Vector3.Distance(restoredSeat.localPosition, oldPosition) < .0001f &&
                        Quaternion.Angle(restoredSeat.localRotation, oldRotation) < .03f &&
                        restoredSeat.localScale == oldScale,
                    mountedSpecies.species + " original seat transforms restored", ref fixture);
                // Clears the mounted state so the next species starts from an unmounted player.
                controllerField.SetValue(controls.player, null);
                attachedField.SetValue(controls.player, false);
                attachPointField.SetValue(controls.player, null);
            }
            // Reached only if every Require passed, since any failure throws into the catch.
            Plugin.Info(string.Format(
                "ISOLATED 038 {0} native mounted-preview checks passed; " +
                "F9AxisEdits={1} animatedPoses={2}. Real rigs/clips, F9 field/preview " +
                "methods, native attachment and occupancy; inactive Awake/mounted/peer " +
                "state simulated. No loaded-world visual or two-client validation.",
                fixture.checks,
                f9AxisEdits,
                animatedPoses));
        }
        catch (Exception ex) { Plugin.Error("ISOLATED 038 FAILED " + ex); }
        finally
        {
            // Unity's bool check skips objects already destroyed; any MountPlacement is released
            // before its object is destroyed immediately.
            foreach (var go in fixture.objects)
                if (go)
                {
                    go.GetComponent<MountPlacement>()?.Release();
                    UnityEngine.Object.DestroyImmediate(go);
                }
            // Resets each recorded ZDO, then the saved globals are written back.
            foreach (var zdo in fixture.records)
                zdo.Reset();
            zdoField.SetValue(netManager, originalZdoMan);
            characterField.SetValue(netManager, originalCharacter);
            Player.m_localPlayer = originalLocal;
            Player.m_localPlayerExists = originalExists;
            PresetLibrary.Server = originalCatalog;
            Plugin.ConfigReady = originalReady;
            PlacementLifecycle.Ending = originalEnding;
        }
    }

    /// <summary>
    /// Throws with the label on failure, otherwise counts the check.
    /// </summary>
    private static void Require(bool value, string label, ref Fixture fixture)
    {
        if (!value) throw new InvalidOperationException(label);
        fixture.checks++;
    }

    /// <summary>
    /// Returns the existing component or adds one, so a component is never added twice.
    /// </summary>
    internal static T Component<T>(GameObject go) where T : UnityEngine.Component =>
        go.GetComponent<T>() ? go.GetComponent<T>() : go.AddComponent<T>();

    /// <summary>
    /// The name is reset to the prefab name because Instantiate appends "(Clone)", and MakeZdo
    /// hashes go.name as the prefab hash.
    /// </summary>
    private static GameObject MakeObject(string species, ref Fixture fixture)
    {
        var go = UnityEngine.Object.Instantiate(
            PrefabManager.Instance.GetPrefab(species), fixture.root, false);
        go.name = species;
        fixture.objects.Add(go);
        return go;
    }

    /// <summary>
    /// Creates a ZDO at the object's position owned by this session with 500 health and tamed set,
    /// then stores it in the view's private field.
    /// </summary>
    private static ZNetView MakeZdo(GameObject go, ref Fixture fixture)
    {
        var view = Component<ZNetView>(go);
        var zdo = ZDOMan.instance.CreateNewZDO(
            go.transform.position, go.name.GetStableHashCode());
        fixture.records.Add(zdo);
        zdo.SetPrefab(go.name.GetStableHashCode());
        zdo.SetOwner(ZDOMan.GetSessionID());
        zdo.Set(ZDOVars.s_health, 500f);
        zdo.Set(ZDOVars.s_tamed, true);
        AccessTools.Field(typeof(ZNetView), "m_zdo").SetValue(view, zdo);
        // Each of these components present on the object gets the view in its private m_nview
        // field; missing ones are skipped.
        foreach (var type in new[] { typeof(Character), typeof(Tameable), typeof(BaseAI) })
        {
            var component = go.GetComponent(type);
            if (component)
                AccessTools.Field(type, "m_nview").SetValue(component, view);
        }
        // Also applied to the player, because Player derives from Character.
        AccessTools.Field(typeof(Character), "m_tamed")
            .SetValue(go.GetComponent<Character>(), true);
        return view;
    }

    /// <summary>
    /// Writes the preset into the panel's private draft and calls Preview, the same route the panel
    /// uses for an edit.
    /// </summary>
    private static void PreviewPlacement(PlacementPreset value, ref Controls controls)
    {
        controls.draftField.SetValue(controls.panel, value);
        controls.previewMethod.Invoke(controls.panel, []);
    }

    /// <summary>
    /// Tolerances are 0.0001 units for position and 0.03 degrees for rotation.
    /// </summary>
    private static void AssertImmediateRider(
        string label, ref Fixture fixture, ref Controls controls,
        ref Species species, ref Rig rig)
    {
        Require(Vector3.Distance(
                    controls.player.transform.position, rig.placement.Seat.position) < .0001f,
                species.species + " immediate native rider position " + label, ref fixture);
        Require(Quaternion.Angle(
                    controls.player.transform.rotation, rig.placement.Seat.rotation) < .03f,
                species.species + " immediate native rider rotation " + label, ref fixture);
    }

    /// <summary>
    /// Moves the player to the marker, forces a preview entry for this placement and applies it;
    /// Unity's Vector3 equality allows about 1e-5, so any real move of the player fails the check.
    /// </summary>
    private static void AssertUnrelated(
        string label, ref Fixture fixture, ref Controls controls,
        ref Species species, ref Rig rig)
    {
        controls.player.transform.position = rig.marker;
        MountPlacement.Previews[rig.placement.GetInstanceID()] = rig.preset;
        rig.placement.Apply();
        Require(controls.player.transform.position == rig.marker,
            species.species + " unrelated player untouched " + label, ref fixture);
    }
}

/// <summary>
/// Checks the mount geometry inspection and the launch gate when the Bjorn mount entry is missing.
/// </summary>
internal static class Release039Diagnostics
{
    private struct Fixture
    {
        public int checks;
    }

    internal static void Inspect()
    {
        // Does nothing unless isolated diagnostics are enabled.
        if (!Diagnostics.IsolatedEnabled) return;
        var fixture = new Fixture();
        // original is the live dictionary; backup is a shallow copy used to refill it.
        var original = Setup.customMounts;
        var backup = new Dictionary<string, Mount>(original);
        var missingChecks = 0;
        var missingSkips = 0;
        try
        {
            // With Bjorn removed, the plain indexer throws KeyNotFoundException, which the first
            // Require asserts.
            original.Remove("Bjorn");
            var raisedBeforeFix = false;
            try { _ = original["Bjorn"]; }
            catch (KeyNotFoundException) { raisedBeforeFix = true; }
            Require(raisedBeforeFix,
                "Exact pre-fix Bjorn dictionary access reproduces the server exception", ref fixture);
            // Item1 is stored as the skip count and Item2 as the check count; one skip and zero
            // checks are required.
            var summary = GeometryDiagnostics.Inspect();
            missingSkips = summary.Item1;
            missingChecks = summary.Item2;
            Require(missingChecks == 0 && missingSkips == 1,
                "Unavailable Bjorn inspection is skipped once without an error", ref fixture);
            Require(!original.ContainsKey("Bjorn"), "Diagnostic does not fabricate a mount configuration", ref fixture);
            // Server arguments without the opt-in flag are refused, the flag with a batch client
            // is allowed, and a true last argument refuses even with the flag.
            Require(!DiagnosticLaunch.Allowed(true, ["valheim_server", "-batchmode"], false),
                "Ordinary dedicated startup cannot run isolated inspections", ref fixture);
            Require(DiagnosticLaunch.Allowed(
                        true, ["valheim", "-batchmode", "-zf-clock-regression"], false),
                "Explicit batch menu fixture is allowed", ref fixture);
            Require(!DiagnosticLaunch.Allowed(
                        true, ["valheim_server", "-batchmode", "-zf-clock-regression"], true),
                "A network world prevents inspection even with the opt-in flag", ref fixture);
        }
        catch (Exception ex) { Plugin.Error("ISOLATED 039 FAILED " + ex); }
        finally
        {
            // Refilled in place so any other holder of this dictionary reference sees the original
            // entries again.
            original.Clear();
            foreach (var item in backup)
                original.Add(item.Key, item.Value);
        }
        // Restoration counts only if sizes match and every key maps to the same object reference
        // as before.
        var restored = original.Count == backup.Count;
        foreach (var item in backup)
            restored &= original.TryGetValue(item.Key, out var value) && ReferenceEquals(value, item.Value);
        if (!restored) { Plugin.Error("ISOLATED 039 FAILED original mount dictionary not restored"); return; }
        // The try block holds six Require calls, so the summary is logged only when all passed;
        // the logged count adds one for the restoration check.
        if (fixture.checks == 6)
            Plugin.Info(string.Format(
                "ISOLATED 039 {0} diagnostic-startup checks passed; beforeFixKeyNotFound=" +
                "True missingBjornErrors={1} missingBjornSkips={2} originalDictionaryRestored=" +
                "True. Exact old indexer control and real isolated geometry path; dedicated " +
                "launch flags simulated, no real dedicated-server deployment.",
                fixture.checks + 1, missingChecks, missingSkips));
    }

    /// <summary>
    /// Throws with the label on failure, otherwise counts the check.
    /// </summary>
    private static void Require(bool value, string label, ref Fixture fixture)
    {
        if (!value) throw new InvalidOperationException(label);
        fixture.checks++;
    }
}
