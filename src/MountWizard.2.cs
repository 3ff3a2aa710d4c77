/*
 * An in-game administrator window, run as a single MonoBehaviour, that lets an admin pick a
 * creature species or an individual animal, edit a saddle, rider and pannier placement draft,
 * preview it on the animal, and save or apply it locally or through server requests. OnGUI draws a
 * seven-step window, and its buttons queue one deferred action that Update runs outside the GUI
 * pass. Update also closes the window when its preconditions lapse, refreshes the list of nearby
 * creatures, and waits for spawned animals. LateUpdate renders the preview each frame, either
 * through the real saddle or through a positioned ghost model. Asynchronous callbacks compare the
 * contextSerial they captured, so replies for a selection the admin has since left are dropped.
 * The pending flag, with a 15-second deadline, keeps requests from overlapping.
 */
using HarmonyLib;
using Jotunn.Managers;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace RenteNo
{
    /// <summary>
    /// Create attaches exactly one instance to the plugin's GameObject, and the static members
    /// reach it through the instance field.
    /// </summary>
    internal sealed class MountWizard : MonoBehaviour
    {
        /// <summary>
        /// Until Create runs this is null, so Blocked reports false and Toggle does nothing.
        /// </summary>
        private static MountWizard instance;
        /// <summary>
        /// open means the window is drawn, while ownsInput means game input is blocked; ownsInput
        /// can outlive open until Update releases it. preview asks LateUpdate to draw the draft.
        /// pending marks one request in flight. unavailable expands the unavailable-species list,
        /// and Open also sets it when the crosshair creature's species is unavailable.
        /// </summary>
        private bool open, ownsInput, preview, pending, unavailable;
        /// <summary>
        /// step indexes the seven toolbar tabs, 0 to 6. contextSerial is bumped whenever the
        /// selection changes or the window closes, and callbacks that captured an older value
        /// ignore their reply.
        /// </summary>
        private int step = 0, contextSerial;
        /// <summary>
        /// Set when the personal UI scale changed and still has to be saved by Close.
        /// </summary>
        private bool uiScaleDirty;
        /// <summary>
        /// Holds the slider value until Update sees no control being dragged, so the window scale
        /// does not change mid-drag.
        /// </summary>
        private float? pendingUiScale;
        private float displayedUiScale = 1f;
        /// <summary>
        /// After a successful apply, ObserveApplied polls until the animal's synced record equals
        /// appliedExpected, then clears both fields.
        /// </summary>
        private MountPlacement appliedTarget;
        private PlacementPreset appliedExpected;
        /// <summary>
        /// level is kept as text for its field and is parsed only in Request. origin labels where
        /// the draft came from. geometryStyle records the style the current ghost was built for.
        /// </summary>
        private string species = "", level = "1", presetName = "My placement", status = "", origin = "automatic", geometryStyle = "";
        /// <summary>
        /// The placement being edited. It is replaced as a whole when the species, the reference
        /// animal or the source changes.
        /// </summary>
        private PlacementPreset draft = new PlacementPreset();
        /// <summary>
        /// Selectable living creatures within 25 units, refreshed every 2 seconds by Update rather
        /// than on every GUI pass.
        /// </summary>
        private Character[] nearby = [];
        /// <summary>
        /// All timestamps are in Time.unscaledTime, so pausing or time scaling does not stretch the
        /// timeouts.
        /// </summary>
        private float nextNearby, waitingUntil, releaseAt, requestUntil;
        /// <summary>
        /// The object id returned by a successful spawn. Update looks for it until waitingUntil and
        /// selects the animal once it exists.
        /// </summary>
        private ZDOID waitingReference;
        private MountPlacement reference;
        /// <summary>
        /// creatureReference is the selected Character and reference is its bound MountPlacement.
        /// crosshairReference is the creature hovered or ridden when the window opened, which
        /// TargetNatural falls back to.
        /// </summary>
        private Character creatureReference, crosshairReference;
        /// <summary>
        /// natural expands the natural-creatures list. naturalConfirm must be ticked before a
        /// permanent natural despawn is enabled, and every selection change resets it.
        /// </summary>
        private bool natural, naturalConfirm;
        /// <summary>
        /// spawnSex is always one of "Automatic", "Male" or "Female", matching the toolbar order in
        /// Draw.
        /// </summary>
        private string openedScope = "", speciesSearch = "", spawnName = "", spawnSex = "Automatic";
        private SexMode speciesSex = SexMode.Disabled;
        private readonly PlacementControls editor = new PlacementControls();
        private GameObject ghost;
        /// <summary>
        /// Maps each model renderer disabled under the ghost to its earlier enabled state, so
        /// ClearGhost can restore it exactly.
        /// </summary>
        private readonly Dictionary<Renderer, bool> hidden = new Dictionary<Renderer, bool>();
        private readonly PresetTransferPanel transfer = new PresetTransferPanel();
        private readonly MountPackVisual cosmeticPacks = new MountPackVisual();
        /// <summary>
        /// Position is kept between openings; OnGUI recomputes the size and clamps the position
        /// every frame.
        /// </summary>
        private Rect window = new Rect(30, 30, 900, 840);
        private Vector2 scroll;
        /// <summary>
        /// Capacity values as edited text, parsed and validated only when the capacity button is
        /// pressed.
        /// </summary>
        private string slots = "6", columns = "3", pairs = "1", weight = "0";
        /// <summary>
        /// At most one deferred task. A later click in the same GUI pass replaces an earlier one.
        /// Update runs it and shows any exception message in status.
        /// </summary>
        private Action action;

        /// <summary>
        /// Stays true briefly after Close as well, because ownsInput is released only after
        /// releaseAt.
        /// </summary>
        internal static bool Blocked { get { return instance && instance.ownsInput; } }
        internal static void Create() { instance = Plugin.Instance.gameObject.AddComponent<MountWizard>(); }
        internal static void Toggle()
        {
            // Non-admins cannot open the window. Closing goes through the same check, although
            // Update already closes the window when admin rights are lost.
            if (!instance || !SynchronizationAccess.Admin) return;
            if (instance.open) instance.Close();
            else instance.Open();
        }

        /// <summary>
        /// Resets the session and seeds the selection from what the player is aiming at or riding.
        /// A selectable creature is bound directly. An unavailable species is shown with its
        /// explanation and no reference. Otherwise the first registry species is chosen with a
        /// default draft and capacity.
        /// </summary>
        private void Open()
        {
            open = ownsInput = true; pending = preview = false; step = 0; status = "";
            editor.Clear();
            // Bumped so replies to requests from a previous session are ignored.
            contextSerial++;
            displayedUiScale = PresetLibrary.Personal.uiScale;
            pendingUiScale = null;
            // Remembered so that Update closes the window if the registry scope changes while it
            // is open.
            openedScope = MountRegistry.Scope;
            GUIManager.BlockInput(true);
            Player player = Player.m_localPlayer;
            Character area = null;
            if (player)
            {
                GameObject hover = player.GetHoverObject();
                area = hover ? hover.GetComponentInParent<Character>() : null;
                // A Sadle doodad takes precedence over the hovered object, so when mounted the
                // ridden animal becomes the candidate.
                Sadle saddle = player.GetDoodadController() as Sadle;
                if (saddle != null) area = saddle.GetCharacter();
            }
            crosshairReference = area;
            creatureReference = null;
            naturalConfirm = false;
            if (area && Selectable(area)) Select(area);
            else if (area && MountAvailability.Unavailable().Contains(Utils.GetPrefabName(area.gameObject)))
            {
                reference = null;
                species = Utils.GetPrefabName(area.gameObject);
                draft = new PlacementPreset { Style = "native", Reference = MountMorphology.Reference(species) };
                unavailable = true;
                status = MountAvailability.Explain(species);
            }
            else
            {
                reference = null;
                // An empty registry leaves species as "", which disables the species-dependent
                // controls.
                species = MountRegistry.Species.FirstOrDefault()?.prefab ?? "";
                // The same default style rule appears in ChooseSpecies and Select: "Bjorn" and
                // "Lox" start as "classic", and every other species starts as "native".
                draft = new PlacementPreset { Style = species == "Bjorn" || species == "Lox" ? "classic" : "native", Reference = MountMorphology.Reference(species) };
                origin = "automatic";
                LoadCapacity();
            }
            // With no species there is no rule to look up, so the mode falls back to Disabled.
            speciesSex = species.Length > 0 ? AnimalSexState.SpeciesMode(species) : SexMode.Disabled;
        }
        /// <summary>
        /// Switches the working species and discards any bound animal, pending apply, sex choice
        /// and draft edits.
        /// </summary>
        private void ChooseSpecies(string value)
        {
            ClearPreview();
            contextSerial++;
            appliedTarget = null;
            appliedExpected = null;
            // Clicking the species that is already selected toggles it off. Choosing "Lox" twice
            // leaves species as "" and the reference scale as Vector3.one.
            species = species == value ? "" : value;
            reference = null;
            creatureReference = null;
            naturalConfirm = false;
            spawnSex = "Automatic";
            speciesSex = species.Length > 0 ? AnimalSexState.SpeciesMode(species) : SexMode.Disabled;
            // An empty species gets Vector3.one, so MountMorphology.Reference is never called with
            // "".
            draft = new PlacementPreset { Style = species == "Bjorn" || species == "Lox" ? "classic" : "native", Reference = species.Length == 0 ? Vector3.one : MountMorphology.Reference(species) };
            origin = "automatic";
            editor.Clear();
            LoadCapacity();
        }
        /// <summary>
        /// Registry species and the taming catalog are merged, duplicates removed and sorted
        /// ordinally. For example "Lox", "Boar", "Lox" becomes "Boar", "Lox", and uppercase names
        /// sort before lowercase ones.
        /// </summary>
        internal static IEnumerable<string> SpeciesCatalog()
        {
            return MountRegistry.Species.Select(s => s.prefab).Concat(AdministrativeTaming.Catalog())
                .Distinct(StringComparer.Ordinal).OrderBy(s => s, StringComparer.Ordinal);
        }
        /// <summary>
        /// A creature qualifies either through the mount registry, or when it is both eligible for
        /// administrative taming and its prefab is permitted for it.
        /// </summary>
        private static bool Selectable(Character c) { return c && (MountRegistry.Allowed(Utils.GetPrefabName(c.gameObject)) || (AdministrativeTaming.Eligible(c.gameObject) && AdministrativeTaming.Permitted(Utils.GetPrefabName(c.gameObject)))); }
        /// <summary>
        /// Leaves the capacity text untouched when the species has no registry record. The weight
        /// is written in the invariant culture, so CapacityFields can parse it back the same way.
        /// </summary>
        private void LoadCapacity()
        {
            StorageCapacity c = MountRegistry.Get(species)?.capacity;
            if (c == null) return;
            slots = c.slots.ToString(); columns = c.columns.ToString(); pairs = c.pairs.ToString(); weight = c.weight.ToString(CultureInfo.InvariantCulture);
        }
        /// <summary>
        /// Makes the animal the reference and reloads the sex and capacity fields. If its placement
        /// is not ready, it falls back to the default draft with an availability message. Otherwise
        /// it starts from the active synced record when that record matches the current scope and
        /// style, or from a capture of the animal's current placement.
        /// </summary>
        private void Select(Character animal)
        {
            ClearPreview();
            contextSerial++;
            creatureReference = animal;
            reference = MountPlacement.Bind(animal);
            species = Utils.GetPrefabName(animal.gameObject);
            level = animal.GetLevel().ToString();
            presetName = "Placement " + species;
            // Animals without the test marker count as natural, which also expands the natural
            // list in step 0.
            natural = !MountAdministration.TestMarker(animal);
            naturalConfirm = false;
            speciesSex = AnimalSexState.SpeciesMode(species);
            spawnSex = "Automatic";
            StorageCapacity capacity = MountRegistry.Get(species)?.capacity;
            if (capacity != null)
            {
                slots = capacity.slots.ToString(); columns = capacity.columns.ToString();
                pairs = capacity.pairs.ToString(); weight = capacity.weight.ToString(CultureInfo.InvariantCulture);
            }
            if (!reference || !reference.Ready())
            {
                draft = new PlacementPreset { Style = species == "Bjorn" || species == "Lox" ? "classic" : "native", Reference = MountMorphology.Reference(species) };
                origin = "automatic";
                status = MountAvailability.Explain(species);
                return;
            }
            // The animal's active placement is read from its ZDO, so the draft reflects the synced
            // state rather than a local guess.
            ActivePlacementRecord active = PlacementAuthority.Read(reference.GetComponent<ZNetView>().GetZDO());
            bool sameActive = active != null && active.scope == MountRegistry.Scope && active.style == reference.Style;
            // A record from another scope or style would not describe what is shown on the animal,
            // so the current placement is captured instead.
            draft = sameActive ? PresetLibrary.Placement(active.placement, reference.ReferenceScale) : reference.Capture();
            draft.Style = reference.Style;
            origin = sameActive ? active.source : Texts.T("Placement effectif natif", "Effective native placement");
            editor.Clear();
            level = animal.GetLevel().ToString();
            presetName = "Placement " + species;
        }
        /// <summary>
        /// The order matters. Deferred GUI work runs first, then the closed-state input release,
        /// then the close checks, then cleanup of stale references, the apply observation, the
        /// timeout, the nearby refresh and the spawn wait.
        /// </summary>
        private void Update()
        {
            transfer.Tick();
            if (open && pendingUiScale.HasValue && GUIUtility.hotControl == 0) ApplyUiScale();
            // The field is cleared before the call, so a task that queues a new action keeps it
            // for the next frame instead of losing it.
            if (action != null) { Action a = action; action = null; try { a(); } catch (Exception e) { status = e.Message; } }
            if (!open) {
                // Input stays blocked until 0.15 seconds after closing and until neither editor
                // key is held, so releasing the hotkey is not passed on as game input.
                if (ownsInput && Time.unscaledTime > releaseAt && !ZInput.GetKey(Plugin.AdminEditorKey.Value.MainKey, false) &&
                    !ZInput.GetKey(Plugin.EditorKey.Value.MainKey, false)) { ownsInput = false; GUIManager.BlockInput(false); }
                return;
            }
            // The window closes when the player is missing or dead, admin rights are lost, the
            // registry is not ready, or the scope differs from the one seen at Open.
            if (!Player.m_localPlayer || Player.m_localPlayer.IsDead() || !SynchronizationAccess.Admin || !MountRegistry.Ready || openedScope != MountRegistry.Scope) { Close(); return; }
            // A dead or vanished animal drops the reference and any pending apply observation, and
            // bumps the serial so callbacks for it are ignored.
            if (reference && (!reference.Animal || reference.Animal.IsDead())) { ClearPreview(); reference = null; appliedTarget = null; appliedExpected = null; contextSerial++; }
            if (creatureReference && creatureReference.IsDead()) { creatureReference = null; reference = null; ClearPreview(); }
            ObserveApplied();
            // After 15 seconds without a reply the pending lock is lifted, and the admin is told
            // to check the state before retrying.
            if (pending && Time.unscaledTime > requestUntil) { pending = false; appliedTarget = null; appliedExpected = null; status = Texts.T("Délai dépassé : inspecter l’état avant de relancer l’action.", "Timeout: inspect the state before requesting the action again."); }
            if (Time.unscaledTime >= nextNearby) { nextNearby = Time.unscaledTime + 2f;
                // The scan runs at most every 2 seconds because it walks every character; it keeps
                // those passing Selectable within 25 units.
                nearby = Character.GetAllCharacters().Where(c => c && !c.IsDead() && Selectable(c) && Vector3.Distance(c.transform.position, Player.m_localPlayer.transform.position) < 25f).ToArray(); }
            // Polled for up to 20 seconds after a spawn reply; the first frame the new instance
            // exists, it is selected as the reference.
            if (waitingUntil > Time.unscaledTime) { GameObject created = ZNetScene.instance.FindInstance(waitingReference); if (created && created.GetComponent<Character>()) { waitingUntil = 0; Select(created.GetComponent<Character>()); } }
        }
        /// <summary>
        /// Draws the preview after Update, using one of two paths. With a real saddle of the
        /// draft's style, the draft is pushed through the animal's own placement. Otherwise a ghost
        /// model is built and posed over the animal.
        /// </summary>
        private void LateUpdate()
        {
            if (!open || !preview || !reference || !reference.Ready()) return;
            try
            {
                // Every anchor the draft uses must resolve on this skeleton, including the pack
                // anchor only when packs are enabled. Otherwise the preview stops with a message.
                if (!reference.Resolve(draft.Anchor) || !reference.Resolve(draft.SeatAnchor) ||
                    (draft.Packs.enabled && !reference.Resolve(draft.Packs.anchor))) { status = Texts.T("Attache absente : corriger le chemin.", "Missing attachment: correct its path."); ClearPreview(); return; }
                // The real-saddle path writes a copy of the draft into Previews under this
                // instance id and calls Apply. The packs are then shown cosmetically, with the
                // stored pair count or 1 when there are none.
                if (reference.GetComponent<ZNetView>().GetZDO().GetBool(ZDOVars.s_haveSaddleHash, false) && draft.Style == reference.Style)
                {
                    ClearGhost();
                    MountPlacement.Previews[reference.GetInstanceID()] = draft.Copy();
                    reference.Apply();
                    MountPackStorage packs = reference.GetComponent<MountPackStorage>();
                    if (packs) packs.SuppressVisual = true;
                    cosmeticPacks.ShowPlacement(reference, draft.Packs,
                        packs && packs.PairCount > 0 ? packs.PairCount : 1, true, null, null);
                    return;
                }
                // On the ghost path any real-saddle preview entry is removed, so Apply stops using
                // the draft.
                MountPlacement.Previews.Remove(reference.GetInstanceID());
                // The ghost is rebuilt only when it is missing or the style changed, and is
                // reposed every frame.
                if (!ghost || geometryStyle != draft.Style)
                {
                    if (ghost) Destroy(ghost);
                    ghost = draft.Style == "native"
                        ? SaddleStyles.NativeCosmetic(reference)
                        : SaddleStyles.Geometry(species, draft.Style, reference.Visual,
                            new Bounds(Vector3.zero, Vector3.one), null);
                    geometryStyle = draft.Style;
                }
                if (ghost)
                {
                    PlacementPreset native = reference.CaptureNative();
                    // nativeModel and nativeAttach describe where the saddle sits natively. For
                    // "native" they come from the captured native placement. For other styles
                    // ConstructionFrame supplies them, and if it fails nothing is posed or shown
                    // this frame.
                    Matrix4x4 nativeModel; Vector3 nativeAttach;
                    if (draft.Style == "native")
                    {
                        nativeModel = reference.ModelFrame(native);
                        nativeAttach = reference.NativeBone.position + reference.Visual.TransformVector(native.Seat);
                    }
                    else if (!reference.ConstructionFrame(out nativeModel, out nativeAttach)) return;
                    // local is the ghost's pose relative to the native model frame, taken 0.32
                    // units below the attach point in the visual's frame. Non-native styles are
                    // also scaled by the species' authored factor.
                    Matrix4x4 local = nativeModel.inverse *
                        Matrix4x4.TRS(nativeAttach - reference.Visual.TransformVector(new Vector3(0f, 0.32f, 0f)),
                            reference.Visual.rotation, Vector3.Scale(reference.Visual.lossyScale,
                            draft.Style == "native" ? Vector3.one : MountMorphology.AuthoredFactor(species)));
                    // Swapping the native frame for the draft's model frame moves the ghost as the
                    // draft moves the saddle. The parent's worldToLocalMatrix turns the result
                    // into local transform values.
                    Matrix4x4 final = ghost.transform.parent.worldToLocalMatrix * reference.ModelFrame(draft) * local;
                    ghost.transform.localPosition = final.MultiplyPoint3x4(Vector3.zero);
                    ghost.transform.localRotation = final.rotation; ghost.transform.localScale = final.lossyScale;
                    // The real model's renderers are hidden under the ghost. Each one's original
                    // state is recorded only the first time, so repeated frames do not overwrite
                    // it with false.
                    foreach (Renderer r in reference.Model.GetComponentsInChildren<Renderer>(true))
                        if (r && !hidden.ContainsKey(r)) { hidden[r] = r.enabled; r.enabled = false; }
                }
                // Real pack visuals are suppressed on both paths so only the cosmetic packs from
                // the draft are shown.
                MountPackStorage packStorage = reference.GetComponent<MountPackStorage>();
                if (packStorage) packStorage.SuppressVisual = true;
                cosmeticPacks.ShowPlacement(reference, draft.Packs, 1, true, ghost ? ghost.transform : null, draft.Style);
            }
            catch (Exception e) when (e is InvalidOperationException || e is System.IO.IOException || e is System.Runtime.Serialization.SerializationException) { status = e.Message; ClearPreview(); }
        }
        private void ClearGhost()
        {
            // The ghost is deactivated first because Destroy takes effect only at the end of the
            // frame.
            if (ghost) { ghost.SetActive(false); Destroy(ghost); }
            ghost = null; geometryStyle = "";
            foreach (KeyValuePair<Renderer, bool> item in hidden) if (item.Key) item.Key.enabled = item.Value;
            hidden.Clear();
        }
        /// <summary>
        /// Ends every form of preview: ghost, cosmetic packs, the Previews entry and pack
        /// suppression. The flag is cleared first, so LateUpdate does not rebuild anything.
        /// </summary>
        private void ClearPreview()
        {
            preview = false; ClearGhost(); cosmeticPacks.Clear();
            if (reference) { MountPlacement.Previews.Remove(reference.GetInstanceID());
                MountPackStorage packs = reference.GetComponent<MountPackStorage>(); if (packs) packs.SuppressVisual = false; }
        }
        private void ApplyUiScale()
        {
            if (!pendingUiScale.HasValue) return;
            // Changes the personal setting immediately, but only marks it dirty; the file is
            // written by Close.
            displayedUiScale = PresetLibrary.Personal.uiScale = pendingUiScale.Value;
            pendingUiScale = null;
            uiScaleDirty = true;
        }
        /// <summary>
        /// Saves the UI scale if it changed, then drops every selection and pending state. If
        /// saving throws, the error is logged and uiScaleDirty stays true, so the next Close tries
        /// again.
        /// </summary>
        private void Close()
        {
            ApplyUiScale();
            if (uiScaleDirty && PresetLibrary.PersonalReady) { try { PresetLibrary.SavePersonal(); uiScaleDirty = false; }
                catch (Exception e) { Plugin.Error("Admin UI scale preserved: " + e.Message); } }
            ClearPreview(); contextSerial++; appliedTarget = null; appliedExpected = null;
            reference = null; creatureReference = null; crosshairReference = null;
            // releaseAt gives Update 0.15 seconds before it gives input back.
            nearby = []; waitingUntil = 0; open = pending = false; action = null; releaseAt = Time.unscaledTime + .15f;
        }
        /// <summary>
        /// Disabling the component releases input at once instead of waiting for Update.
        /// </summary>
        private void OnDisable() { Close(); if (ownsInput) { ownsInput = false; GUIManager.BlockInput(false); } }
        /// <summary>
        /// Sends one administrative operation about the current species and animal. It does nothing
        /// while another request is pending. A callback clears pending and shows the reply, while a
        /// failed send clears it right away.
        /// </summary>
        private void Request(string operation, string data = "")
        {
            if (pending) return;
            // The cap comes from the species record, or from the TestLevelCap setting when the
            // species is not registered.
            int cap = MountRegistry.Get(species)?.levelCap ?? MountRegistry.TestLevelCap.Value;
            // Unparsable text such as "abc" becomes 1. MountBridgeRules.Level then applies the
            // cap, and the result is written back to the field so the admin sees the value that
            // was used.
            if (!int.TryParse(level, out int requestedLevel)) requestedLevel = 1;
            requestedLevel = MountBridgeRules.Level(requestedLevel, cap);
            level = requestedLevel.ToString();

            // Prefers the Character's id, then the placement's ZDO id. Without either the default
            // id is sent.
            ZDOID id = creatureReference ? creatureReference.GetZDOID() : (reference ? reference.GetComponent<ZNetView>().GetZDO().m_uid : default);
            // For spawns, any caller data is replaced by the chosen name and sex as JSON.
            if (operation == "spawn") data = PresetJson.ToJson(new AdminCreatureOptions { name = spawnName, sex = spawnSex });
            pending = true;
            requestUntil = Time.unscaledTime + 15f;
            if (!MountAdministration.Request(operation, species, requestedLevel, id, data, (okay, text, created) =>
            {
                pending = false; status = text;
                // A successful spawn returns the new object's id, and Update waits 20 seconds for
                // it to appear.
                if (okay && operation == "spawn") { waitingReference = created; waitingUntil = Time.unscaledTime + 20f; }
                // After a successful despawn the removed animal's reference and preview are
                // cleared.
                if (okay && (operation == "despawn" || operation == "despawnNatural")) { ClearPreview(); reference = null; creatureReference = null; naturalConfirm = false; }
            })) { pending = false; status = Texts.T("Autorité indisponible.", "Authority unavailable."); }
        }
        /// <summary>
        /// Commits any pending field edits, validates the record, and checks the anchors against
        /// the bound animal. It then saves personally at once, or sends a server upsert. On success
        /// it tries to apply the record to the animal.
        /// </summary>
        private void Save(bool server)
        {
            if (!editor.CommitAll(draft)) { status = editor.Message; return; }
            PresetRecord record = PresetLibrary.Record(species, draft, presetName.Trim());
            if (!PresetRules.Valid(record)) { status = Texts.T("Nom et placement valides requis.", "A valid presetName and placement are required."); return; }
            if (reference && reference.Ready() && !reference.AnchorsValid(record)) { status = Texts.T("Corriger les attaches avant d’enregistrer.", "Correct the attachments before saving."); return; }
            // The serial is captured so that a server reply arriving after the admin changed the
            // selection or closed the window is ignored.
            int serial = contextSerial;
            if (server) { pending = true; requestUntil = Time.unscaledTime + 15f;
                PresetLibrary.Change("upsertDefault", record, record.id, species, (okay, code) => {
                    if (!open || contextSerial != serial) return;
                    pending = false; status = okay ? Texts.T("Référence serveur enregistrée.", "Server default saved.") : code;
                    if (okay) ApplySaved(record); });
                return; }
            // A personal save is local and synchronous, so it applies right away without the
            // pending lock.
            PresetLibrary.Save(record, true); status = Texts.T("Preset personnel enregistré pour ce monde, cette espèce et ce style.", "Personal preset saved for this world, species and style.");
            ApplySaved(record);
        }
        /// <summary>
        /// Applies only when the bound animal is ready, wears a real saddle, and has the record's
        /// style. Otherwise it returns silently and leaves the preview as it is.
        /// </summary>
        private void ApplySaved(PresetRecord record)
        {
            MountPlacement target = reference;
            if (!target || !target.Ready() || record.style != target.Style ||
                !target.GetComponent<ZNetView>().GetZDO().GetBool(ZDOVars.s_haveSaddleHash, false)) return;
            int serial = contextSerial;
            pending = true;
            requestUntil = Time.unscaledTime + 15f;
            // A successful reply does not finish the apply. It stores the expected placement, and
            // ObserveApplied confirms it once the synced record matches. pending stays set until
            // then or until the 15-second timeout.
            if (!PlacementAuthority.Apply(target, record, "wizard saved: " + record.name, (okay, text) =>
            {
                // The reply is dropped if the window closed, the context changed, or the admin
                // selected another animal.
                if (!open || contextSerial != serial || !target || reference != target) return;
                if (!okay) { pending = false; status = text + Texts.T(" Preset et aperçu conservés.", " Preset and preview retained."); return; }
                appliedTarget = target;
                appliedExpected = PresetLibrary.Placement(record, target.ReferenceScale);
                ObserveApplied();
            })) { pending = false; status += Texts.T(" Application indisponible ; aperçu conservé.", " Applying is unavailable; preview retained."); }
        }
        /// <summary>
        /// Completes an apply only when the animal's synced record matches scope, species, style
        /// and placement, with the placement converted at the animal's reference scale. It is
        /// called every frame until that happens.
        /// </summary>
        private void ObserveApplied()
        {
            if (!appliedTarget || appliedExpected == null) return;
            ZNetView view = appliedTarget.GetComponent<ZNetView>();
            if (!view || !view.IsValid()) return;
            ActivePlacementRecord record = PlacementAuthority.Read(view.GetZDO());
            if (record == null || record.scope != MountRegistry.Scope || record.species != appliedTarget.Species ||
                record.style != appliedTarget.Style || !PresetLibrary.Placement(record.placement, appliedTarget.ReferenceScale).Same(appliedExpected)) return;
            // The preview is removed before Apply, so the animal shows the synced placement and
            // not the draft.
            ClearPreview(); appliedTarget.Apply(); appliedTarget = null; appliedExpected = null;
            pending = false; status = Texts.T("Preset enregistré et placement de cet animal synchronisé.", "Preset saved and this animal's placement synchronized.");
        }
        private void ToggleReference(Character animal)
        {
            // Clicking the current chip removes the reference again.
            if (creatureReference == animal || (reference && reference.Animal == animal))
            {
                ClearPreview(); reference = null; creatureReference = null; naturalConfirm = false;
                appliedTarget = null; appliedExpected = null; contextSerial++;
                editor.Clear(); status = Texts.T("Référence désélectionnée.", "Reference deselected."); return;
            }
            Select(animal);
        }
        /// <summary>
        /// Sends a taming request for the selected creature only. The reply is dropped if the
        /// context changed in the meantime.
        /// </summary>
        private void TameReference()
        {
            if (!creatureReference || pending) return;
            int serial = contextSerial;
            pending = true;
            requestUntil = Time.unscaledTime + 15f;
            if (!AdministrativeTaming.Request(new[] { creatureReference.GetZDOID() }, (_, text) =>
            {
                if (!open || contextSerial != serial) return;
                pending = false; status = text;
            })) { pending = false; status = Texts.T("Autorité d’apprivoisement indisponible.", "Taming authority unavailable."); }
        }
        /// <summary>
        /// Uses the current hover target, or the crosshair creature from opening time. It must be
        /// selectable, not a player, and within 15 units; the natural list is then kept expanded.
        /// </summary>
        private void TargetNatural()
        {
            Player player = Player.m_localPlayer;
            Character target = player ? player.GetHoverObject()?.GetComponentInParent<Character>() : null;
            if (!target) target = crosshairReference;
            if (target && player && !target.GetComponent<Player>() && Selectable(target)
                && Vector3.Distance(target.transform.position, player.transform.position) <= 15f)
            {
                Select(target);
                natural = true;
            }
            else status = Texts.T("Viser une créature avec le réticule avant d’ouvrir le menu.", "Aim at a creature before opening the menu.");
        }
        /// <summary>
        /// Escape is queued as an action rather than closing here, so the window is not torn down
        /// in the middle of the GUI pass.
        /// </summary>
        private void OnGUI()
        {
            if (!open) return;
            if ((Event.current.type == EventType.KeyDown && Event.current.keyCode == KeyCode.Escape))
            {
                action = Close; Event.current.Use();
            }
            Matrix4x4 previous = GUI.matrix; GUISkin previousSkin = GUI.skin;
            // The skin depends on the tab: step 3 uses the rider theme, step 4 the pannier theme,
            // and all others the administration theme.
            GUI.skin = MountTheme.ForArea(step == 3 ? MountThemeArea.Rider : step == 4 ? MountThemeArea.PaniersAndSacoches : MountThemeArea.Administration);
            // The scale is the screen-height factor clamped to 0.65 to 1.2, times the personal
            // scale clamped to 0.65 to 1.6. For a 1440-pixel screen at scale 1.0, 1.333 clamps to
            // 1.2, giving 1.2.
            float scale = Mathf.Clamp(Screen.height / 1080f, .65f, 1.2f) * Mathf.Clamp(displayedUiScale, .65f, 1.6f);
            GUI.matrix = Matrix4x4.Scale(new Vector3(scale, scale, 1));
            // Sizes are in scaled units. At scale 1.2 on 1920×1440 the width is min(900, 1570) =
            // 900 and the height is min(870, 1170) = 870. The position is clamped so the window
            // stays on screen.
            window.width = Mathf.Min(900, Screen.width / scale - 30);
            window.height = Mathf.Min(870, Screen.height / scale - 30);
            window.x = Mathf.Clamp(window.x, 0, Mathf.Max(0, Screen.width / scale - window.width));
            window.y = Mathf.Clamp(window.y, 0, Mathf.Max(0, Screen.height / scale - window.height));
            try { window = GUI.Window(731041, window, Draw, Texts.T("Administration · créatures et placement de monture", "Administration · creatures and mount placement")); }
            finally { GUI.matrix = previous; GUI.skin = previousSkin; GUI.enabled = true; }
            // Called after the matrix is restored, so marker labels use unscaled screen pixels
            // from WorldToScreenPoint.
            DrawMarkers();
        }
        private void DrawMarkers()
        {
            if (!preview || !reference || !reference.Ready() || !Camera.main) return;
            // The marked anchor follows the tab: seat anchor on step 3, pack anchor on step 4,
            // saddle anchor otherwise.
            Transform anchorObject = reference.Resolve(step == 3 ? draft.SeatAnchor : step == 4 ? draft.Packs.anchor : draft.Anchor);
            if (!anchorObject) return;
            Camera camera = Camera.main;
            Vector3 p = camera.WorldToScreenPoint(anchorObject.position);
            // A non-positive z means the point is behind the camera. The y value is flipped
            // because GUI coordinates start at the top.
            if (p.z <= 0) return;
            GUI.Label(new Rect(p.x - 16, Screen.height - p.y - 16, 260, 50), "✚ " + (Texts.T("Attache", "Attachment") + " " + anchorObject.name));
            // The rider seat is the seat anchor plus the draft's seat offset, converted by the
            // visual's transform as LateUpdate does for native seats.
            Vector3 seat = reference.Resolve(draft.SeatAnchor).position + reference.Visual.TransformVector(draft.Seat);
            p = camera.WorldToScreenPoint(seat);
            if (p.z > 0) GUI.Label(new Rect(p.x - 10, Screen.height - p.y - 10, 220, 35), "◎ " + Texts.T("Assise du cavalier", "Rider seat"));
        }
        /// <summary>
        /// Buttons never act during the GUI pass. They only store their task for Update.
        /// </summary>
        private void Button(string label, Action task, GUIStyle style = null) { if (GUILayout.Button(label, style ?? GUI.skin.button)) action = task; }
        /// <summary>
        /// Draws the window contents: a UI-scale slider, the step toolbar, a scroll area with the
        /// current step's controls, and a footer with the status and Close. Every state change goes
        /// through action or simple field edits.
        /// </summary>
        private void Draw(int id)
        {
            string[] steps = [Texts.T("1 · Référence", "1 · Reference"), Texts.T("2 · Source", "2 · Source"),
                    Texts.T("3 · Selle", "3 · Saddle"), Texts.T("4 · Cavalier", "4 · Rider"),
                    Texts.T("5 · Sacoches", "5 · Panniers"), Texts.T("6 · Vérifier", "6 · Check"),
                    Texts.T("7 · Enregistrer", "7 · Save")];
            // The main area leaves 145 units at the bottom for the status and Close footer.
            using (new GUILayout.AreaScope(new Rect(16, 34, window.width - 32, window.height - 145)))
            {
                using (new GUILayout.HorizontalScope())
                {
                    GUILayout.Label(Texts.T("Échelle UI", "UI scale"), GUILayout.Width(90));
                    // The slider shows the pending value while dragging, so it does not jump back
                    // to the applied scale before Update applies it.
                    float shown = pendingUiScale ?? displayedUiScale;
                    float chosen = GUILayout.HorizontalSlider(shown, .65f, 1.6f, GUILayout.Width(180));
                    if (chosen != shown) pendingUiScale = chosen;
                    GUILayout.Label(shown.ToString("0.00") + " ×", GUILayout.Width(65));
                }
                int next = GUILayout.Toolbar(step, steps);
                // Switching tabs first commits the editor's fields into the draft. If that fails,
                // the tab stays put and the editor's message is shown.
                if (next != step) action = () => { if (editor.CommitAll(draft)) { step = next; editor.Clear(); scroll = Vector2.zero; } else status = editor.Message; };
                using (GUILayout.ScrollViewScope view = new GUILayout.ScrollViewScope(scroll))
                {
                    scroll = view.scrollPosition;
                    // The default for every step: nothing is editable while a request is pending
                    // or when the species is not an allowed mount. Step 0 overrides this for its
                    // own controls.
                    GUI.enabled = !pending && MountRegistry.Allowed(species);
                    GUILayout.Label(Texts.T("Origine de travail : ", "Working origin: ") + origin + " · " + species + " / " + StyleNames.Name(draft.Style));
                    if (step == 0)
                    {
                        GUI.enabled = !pending; GUILayout.Label(Texts.T("Rechercher une espèce", "Find a species"));
                        speciesSearch = GUILayout.TextField(speciesSearch, 64);
                        foreach (string s in SpeciesCatalog())
                        {
                            // The display name comes from the registry name, then the prefab's
                            // Character name, then the prefab id itself.
                            GameObject prefab = ZNetScene.instance.GetPrefab(s); string name = MountRegistry.Get(s)?.name ?? (prefab ? prefab.GetComponent<Character>()?.m_name : s) ?? s;
                            string label = Texts.L(name) + " [" + s + "]";
                            // The filter matches case-insensitively against the full label,
                            // including the bracketed prefab id.
                            if (speciesSearch.Length == 0 || label.IndexOf(speciesSearch, StringComparison.OrdinalIgnoreCase) >= 0)
                            { string key = s; Button(label + (MountRegistry.Allowed(s)
                                    ? Texts.T(" · monture", " · mount") : Texts.T(" · créature", " · creature")), () => ChooseSpecies(key),
                                    species == key ? MountTheme.Selected : GUI.skin.button); }
                        }
                        Button(Texts.T("Espèces indisponibles", "Unavailable species")
                            + (unavailable ? " ▾" : " ▸"), () => unavailable = !unavailable);
                        if (unavailable)
                        {
                            foreach (string s in MountAvailability.Unavailable())
                            {
                                string candidate = s;
                                Button(candidate + Texts.T(" · configuration requise", " · configuration required"), () =>
                                {
                                    ChooseSpecies(candidate); status = MountAvailability.Explain(candidate);
                                }, species == candidate ? MountTheme.Selected : GUI.skin.button);
                            }
                            if (species.Length > 0 && !MountRegistry.Allowed(species))
                                GUILayout.Box(MountAvailability.Explain(species));
                        }
                        // The level field is enabled only when the species can be tamed
                        // administratively.
                        GUI.enabled = !pending && AdministrativeTaming.CanTame(species);
                        // The cap shown here falls back to 3 when the species has no record, while
                        // Request falls back to TestLevelCap.
                        MountSpeciesRecord record = MountRegistry.Get(species); string capText = Texts.T("Niveau interne (étoiles = niveau − 1). Plafond : ", "Internal level (stars = level − 1). Cap: "); int cap = record?.levelCap ?? 3;
                        GUILayout.Label(capText + cap.ToString() + " · " + record?.levelSource);
                        level = GUILayout.TextField(level, 8);
                        GUILayout.Label(Texts.T("Nom à la création (facultatif)", "Name on creation (optional)")); spawnName = GUILayout.TextField(spawnName, 64);
                        SexMode speciesMode = species.Length > 0 ? AnimalSexState.SpeciesMode(species) : SexMode.Disabled;
                        GUILayout.Label(Texts.T("Règle de sexe de l’espèce", "Species sex rule"));
                        // "Deer" is excluded from the sex rule, because its sex follows its stars,
                        // as the label below says.
                        GUI.enabled = !pending && species.Length > 0 && species != "Deer";
                        speciesSex = (SexMode)GUILayout.Toolbar((int)speciesSex, new[] { Texts.T("Non", "Disabled"), Texts.T("Masculin / Féminin", "Male / Female"), Texts.T("Hermaphrodite", "Hermaphrodite") });
                        Button(Texts.T("Enregistrer cette règle serveur", "Save this server rule"), () => { spawnSex = "Automatic"; Request("sexPolicy", speciesSex.ToString()); });
                        GUI.enabled = !pending && speciesMode == SexMode.MaleFemale && species != "Deer";
                        // An unknown spawnSex gives index -1, and Math.Max turns it into 0, the
                        // random choice.
                        int sex = Array.IndexOf(new[] { "Automatic", "Male", "Female" }, spawnSex);
                        int sexChoice = GUILayout.Toolbar(Math.Max(0, sex), new[] { Texts.T("Aléatoire", "Random"), Texts.T("Masculin", "Male"), Texts.T("Féminin", "Female") });
                        // Unless the saved rule is MaleFemale, the choice is forced back to
                        // "Automatic".
                        spawnSex = speciesMode == SexMode.MaleFemale ? new[] { "Automatic", "Male", "Female" }[sexChoice] : "Automatic";
                        GUI.enabled = true;
                        GUILayout.Label(Texts.T("Règle active : ", "Active rule: ") + speciesMode.ToString() + (species == "Deer" ? Texts.T(" · sexe défini par les étoiles", " · sex follows stars") : ""));
                        // Spawning is allowed only after the edited sex rule has been saved, that
                        // is, when it equals the species' active mode.
                        GUI.enabled = !pending && AdministrativeTaming.CanTame(species) && speciesSex == speciesMode;
                        Button(Texts.T("Créer un animal de test apprivoisé", "Create a tamed test animal"), () => Request("spawn"));
                        if (speciesSex != speciesMode) GUILayout.Label(Texts.T("Enregistrer la règle de sexe avant de créer la créature.", "Save the sex rule before creating the creature."));
                        GUI.enabled = !pending;
                        // Only nearby test-marked creatures of the current species are listed.
                        // Clicking one toggles it as the reference.
                        foreach (Character c in nearby.Where(c => c && MountAdministration.TestMarker(c) && Utils.GetPrefabName(c.gameObject) == species))
                            Button(c.GetHoverName() + " · " + c.GetZDOID().ToString() + " · L" + c.GetLevel(), () => ToggleReference(c),
                                creatureReference == c ? MountTheme.Selected : GUI.skin.button);
                        Button(Texts.T("Créatures naturelles", "Natural creatures") + (natural ? " ▾" : " ▸"), () => { natural = !natural; naturalConfirm = false; });
                        if (natural)
                        {
                            Button(Texts.T("Cibler avec le réticule", "Select crosshair target"), TargetNatural);
                            // Unlike nearby, this list is scanned on every GUI pass and includes
                            // any taming-eligible creature without the test marker within 25
                            // units.
                            foreach (Character c in Character.GetAllCharacters().Where(c => c && !c.IsPlayer() &&
                                !c.IsDead() && AdministrativeTaming.Eligible(c.gameObject) && !MountAdministration.TestMarker(c) &&
                                Vector3.Distance(c.transform.position, Player.m_localPlayer.transform.position) < 25f))
                                Button(c.GetHoverName() + " [" + Utils.GetPrefabName(c.gameObject) + "] · " + c.GetZDOID().ToString(), () => ToggleReference(c),
                                    creatureReference == c ? MountTheme.Selected : GUI.skin.button);
                        }
                        if (creatureReference)
                        {
                            GUILayout.Label(Texts.T("Référence : ", "Reference: ") + creatureReference.GetHoverName() + " [" + creatureReference.GetZDOID().ToString() + "]");
                            GUI.enabled = !pending && AdministrativeTaming.CanTame(species) && !creatureReference.IsTamed();
                            Button(Texts.T("Apprivoiser cette créature", "Tame this creature"), TameReference);
                            GUI.enabled = !pending && MountAdministration.TestMarker(creatureReference);
                            Button(Texts.T("Despawn — créature de test", "Despawn — test creature"), () => Request("despawn"));
                            GUI.enabled = !pending;
                            // Permanent removal of a natural creature needs the natural view, no
                            // test marker, and the explicit confirmation toggle.
                            if (natural && !MountAdministration.TestMarker(creatureReference))
                            {
                                GUILayout.Box(Texts.T("Suppression définitive sans butin : ", "Permanent removal without loot: ") + creatureReference.GetHoverName() + " [" + creatureReference.GetZDOID().ToString() + "]");
                                naturalConfirm = GUILayout.Toggle(naturalConfirm, Texts.T("Je confirme la suppression de cette créature précisément", "I confirm removal of this exact creature"));
                                // The exact object id is sent as data, so the request names the
                                // creature that was confirmed.
                                GUI.enabled = !pending && naturalConfirm; Button(Texts.T("Confirmer le despawn", "Confirm despawn"), () => { if (creatureReference) Request("despawnNatural", creatureReference.GetZDOID().ToString()); });
                            }
                        }
                        GUI.enabled = true;
                        if (species.Length > 0 && !MountRegistry.Allowed(species)) GUILayout.Box(MountAvailability.Explain(species));
                        GUILayout.Label(Texts.T("Despawn est réservé aux animaux de test signés, sans cavalier ni matériel réel.",
                            "Despawn is restricted to signed test animals without riders or real equipment."));
                    }
                    else if (step == 1)
                    {
                        Button(Texts.T("Placement automatique", "Automatic placement"), () =>
                        { draft = reference && reference.Ready() ? reference.Automatic() : new PlacementPreset { Style = draft.Style, Reference = MountMorphology.Reference(species) }; origin = "automatic"; editor.Clear(); });
                        // Choosing a source replaces the draft with an independent copy converted
                        // at the bound animal's scale, or at Vector3.one when there is none.
                        transfer.Sources(PresetLibrary.Record(species, draft, presetName), r => action = () =>
                        {
                            draft = PresetLibrary.Placement(r, reference ? reference.ReferenceScale : Vector3.one);
                            presetName = r.name; origin = Texts.T("Copie indépendante", "Independent copy"); editor.Clear();
                        });
                        transfer.Exchange(species);
                    }
                    else if (step >= 2 && step <= 4)
                    {
                        if (step == 2)
                        {
                            // If the draft's style is not among the species' styles, index is -1.
                            // A click then always differs, and only a chosen value of 0 or more is
                            // accepted.
                            string[] styles = StyleIds.For(species);
                            int index = Array.IndexOf(styles, draft.Style);
                            int chosen = GUILayout.SelectionGrid(index, styles.Select(s => StyleNames.For(species, s)).ToArray(), 4);
                            if (chosen != index && chosen >= 0) action = () => { draft.Style = styles[chosen]; preview = true; };
                        }
                        // The draft is snapshotted so an edit in the editor turns the preview on,
                        // but only while the edited draft is valid.
                        PlacementPreset old = draft.Copy();
                        // step - 2 picks the editor page: 0 for the saddle, 1 for the rider, 2 for
                        // the panniers.
                        editor.Draw(draft, reference, step - 2);
                        if (!draft.Same(old) && draft.Valid()) preview = true;
                        GUILayout.Label(editor.Message);
                        GUILayout.Label(Texts.T("Aperçu cosmétique : aucun objet, inventaire ou droit de monte créé.",
                            "Cosmetic preview: no item, inventory or riding permission is created."));
                    }
                    else if (step == 5)
                    {
                        // Preview controls need a selected creature. Stopping the preview clears
                        // it through ClearPreview.
                        GUI.enabled = !pending && creatureReference; Button(Texts.T("Prévisualiser","Preview"), () => preview = true); Button(Texts.T("Arrêter l’aperçu","Stop preview"), ClearPreview);
                        GUILayout.Label(Texts.T("Les mouvements durent 6 secondes et utilisent la physique native. Un aperçu statique ne valide pas le mouvement. La selle cosmétique ne permet pas de monter : équiper une vraie selle pour tester les commandes du cavalier.",
                            "Motion lasts 6 seconds and uses native physics. A static preview does not validate motion. Cosmetic saddles cannot be ridden: equip a real saddle to check rider controls."));
                        // The loop value is copied into move so each button's task keeps its own
                        // move name.
                        foreach (string m in new[] { "rest", "walk", "run", "turn" })
                        { string move = m; Button(m
                            == "rest" ? Texts.T("Repos","Rest") : m == "walk" ? Texts.T("Marche","Walk") : m == "run" ? Texts.T("Course","Run") : Texts.T("Virage","Turn"), () => Request(move)); }
                        var attacks = WizardActions.Attacks(creatureReference as Humanoid);
                        // Three attack buttons are always drawn, and only those with a matching
                        // attack are enabled. number is the captured index for the request.
                        for (int n = 0; n < 3; n++) { int number = n; GUI.enabled = !pending && n < attacks.Count;
                            Button(Texts.T("Attaque ","Attack ") +(n + 1) + (n < attacks.Count ? " · " +attacks[n].Animation : Texts.T(" · indisponible"," · unavailable")),
                                () => Request("attack", WizardActions.Key(attacks[number])));
                        }
                        GUI.enabled = true;
                        if (reference) GUILayout.Label(Texts.T("Équipement réel : ", "Real equipment: ") + reference.Style + " · " + reference.GetComponent<ZNetView>().GetZDO().GetBool(ZDOVars.s_haveSaddleHash, false));
                    }
                    else if (step == 6)
                    {
                        // The summary shows the draft's species, style, reference scale,
                        // placement, seat and pack settings as they will be saved.
                        presetName = GUILayout.TextField(presetName, 64);
                        GUILayout.Box(species + " / " + StyleNames.Name(draft.Style) + "\n" +
                            Texts.T("Référence de taille : ", "Size reference: ") + draft.Reference +
                            "\nS " + draft.Position + " R " + draft.Rotation + " × " + draft.Scale +
                            "\n" + Texts.T("Cavalier : ", "Rider: ") + draft.Seat + " · " + draft.SeatRotation +
                            "\n" + Texts.T("Sacoches : ", "Panniers: ") + PresetJson.ToJson(draft.Packs));
                        GUILayout.Label(Texts.T("Les coordonnées suivent le squelette de l’individu ; le personnage n’est pas redimensionné. Le modèle sélectionné reste cosmétique jusqu’à l’équipement d’une vraie selle.",
                            "Coordinates follow the individual's skeleton; the character is not resized. The selected model remains cosmetic until a real saddle is equipped."));
                        Button(Texts.T("Enregistrer comme preset personnel", "Save as personal preset"), () => Save(false));
                        Button(Texts.T("Enregistrer comme référence serveur", "Save as server default"), () => Save(true));
                        // Direct apply is offered only when the draft's style matches the equipped
                        // style, since ApplySaved would ignore any other record.
                        if (reference && draft.Style == reference.Style) Button(Texts.T("Appliquer au placement actif de cet animal", "Apply to this animal's active placement"), () =>
                        {
                            if (!editor.CommitAll(draft)) { status = editor.Message; return; }
                            ApplySaved(PresetLibrary.Record(species, draft, presetName));
                        });
                        GUILayout.Label(Texts.T("Configuration administrative des sacoches (par paire)", "Administrative saddlebag capacity (per pair)"));
                        CapacityFields();
                    }
                }
            }
            // The footer is always enabled, so Close works even while a request is pending.
            using (new GUILayout.AreaScope(new Rect(16, window.height - 105, window.width - 32, 95)))
            {
                GUI.enabled = true;
                GUILayout.Label(status, GUILayout.Height(38));
                Button(Texts.T("Fermer","Close"), Close);
            }
            // Only the top 30 units act as the drag handle, so controls below stay clickable.
            GUI.DragWindow(new Rect(0, 0, window.width, 30));
        }
        /// <summary>
        /// The field lengths limit the input to three digits of slots, one of columns, one of pairs
        /// and ten characters of weight. A press parses all four, with the weight in the invariant
        /// culture so "12.5" reads the same in every locale. The capacity is checked with Valid
        /// before it is sent as JSON.
        /// </summary>
        private void CapacityFields()
        {
            using (new GUILayout.HorizontalScope())
            {
                GUILayout.Label(Texts.T("Cases / colonnes / paires / kg (0 = illimité)","Slots / columns / pairs / kg (0 = unlimited)"));
                slots = GUILayout.TextField(slots, 3); columns = GUILayout.TextField(columns, 1); pairs = GUILayout.TextField(pairs, 1); weight = GUILayout.TextField(weight, 10);
            }
            Button(Texts.T("Enregistrer cette capacité serveur","Save this server capacity"), () =>
            {
                if (!int.TryParse(slots, out int a) || !int.TryParse(columns, out int b) || !int.TryParse(pairs, out int c) || !float.TryParse(weight, NumberStyles.Float, CultureInfo.InvariantCulture, out float w))
                { status = Texts.T("Capacité invalide","Invalid capacity"); return; }
                StorageCapacity requested = new StorageCapacity { slots = a, columns = b, pairs = c, weight = w };
                if (!requested.Valid()) { status = Texts.T("Capacité invalide","Invalid capacity"); return; }
                Request("capacity", PresetJson.ToJson(requested));
            });
        }
    }
}
