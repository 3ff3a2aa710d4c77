/*
 * Runs an in-game admin window as a MonoBehaviour for choosing a creature species or one animal,
 * editing its saddle, rider seat and pannier placement as a draft, previewing that draft
 * cosmetically, and sending spawn, despawn, tame, capacity, rule and preset requests to
 * server-side authorities. Toggle opens or closes the window, and Open seeds the selection from
 * the crosshair or from the ridden animal. OnGUI draws a seven-step toolbar, and its buttons only
 * store one deferred action, which Update runs on the next frame outside the GUI pass. LateUpdate
 * draws the preview after the animal has been posed. Asynchronous callbacks compare the
 * contextSerial they captured and return early when the context has changed, while pending, with a
 * 15-second requestUntil timeout, disables further requests.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Managers;
using UnityEngine;
using RenteNo;

namespace RenteNo
{
    /// <summary>
    /// Single component added to the plugin's game object by Create. The static instance field is
    /// what Toggle and Blocked read.
    /// </summary>
    internal sealed class MountWizard : MonoBehaviour
    {
        /// <summary>
        /// Null until Create runs. Toggle and Blocked both check it before use.
        /// </summary>
        static MountWizard instance;
        /// <summary>
        /// ownsInput can stay true after open turns false, until the activation keys are released.
        /// unavailable both expands the unavailable-species list and marks that Open found an
        /// unavailable crosshair target.
        /// </summary>
        bool open, ownsInput, preview, pending, unavailable;
        readonly MountPackVisual cosmeticPacks = new MountPackVisual();
        /// <summary>
        /// The time fields are all compared against Time.unscaledTime, so pausing or slowing game
        /// time does not delay timeouts, scans or input release.
        /// </summary>
        float displayedUiScale = 1f, nextNearby, waitingUntil, releaseAt, requestUntil;
        /// <summary>
        /// Set by the spawn callback. Update polls it until the spawned object appears or
        /// waitingUntil passes.
        /// </summary>
        ZDOID waitingReference;
        /// <summary>
        /// step is the toolbar index 0 to 6. contextSerial is incremented whenever the selection
        /// context changes, and callbacks that captured an older value leave the state alone.
        /// </summary>
        int step, contextSerial;
        /// <summary>
        /// Set when the scale has changed in memory but has not yet been written. Close saves it
        /// and clears it only on success.
        /// </summary>
        bool uiScaleDirty;
        /// <summary>
        /// Holds the slider value while it is being dragged. Update promotes it to displayedUiScale
        /// only when no GUI control is hot.
        /// </summary>
        float? pendingUiScale;
        /// <summary>
        /// level holds the text typed by the admin. Request overwrites it with the converted
        /// internal level.
        /// </summary>
        string species = "", level = "1", presetName = "My placement", status = "";
        /// <summary>
        /// appliedTarget is the animal whose server-side placement is awaited after ApplySaved.
        /// ObserveApplied clears it once the ZDO shows the expected placement.
        /// </summary>
        MountPlacement reference, appliedTarget;
        /// <summary>
        /// crosshairReference remembers what Open saw under the crosshair, so TargetNatural still
        /// has a target after the player looks at the window.
        /// </summary>
        Character creatureReference, crosshairReference;
        /// <summary>
        /// draft is the working preset that the editor mutates in place. appliedExpected is the
        /// placement ObserveApplied waits to see in the ZDO.
        /// </summary>
        PlacementPreset appliedExpected, draft = new PlacementPreset();
        /// <summary>
        /// naturalConfirm must be ticked before the despawnNatural button is enabled. Any change of
        /// reference resets it.
        /// </summary>
        bool natural, naturalConfirm;
        /// <summary>
        /// The literal "automatic" is a sentinel that Draw replaces with a translated label. Any
        /// other value is shown as it stands.
        /// </summary>
        string origin = "automatic";
        /// <summary>
        /// Cosmetic saddle object shown when the real saddle cannot be used for the preview.
        /// </summary>
        GameObject ghost;
        /// <summary>
        /// Maps each model renderer hidden behind the ghost to its enabled state before hiding, so
        /// ClearGhost can restore it.
        /// </summary>
        readonly Dictionary<Renderer,bool> hidden = new Dictionary<Renderer,bool>();
        /// <summary>
        /// Style the ghost was built for. An empty string forces LateUpdate to rebuild the ghost.
        /// </summary>
        string geometryStyle = "";
        /// <summary>
        /// Scope captured at Open. Update closes the window if MountRegistry.Scope later differs.
        /// </summary>
        string openedScope = "";
        /// <summary>
        /// Refreshed at most every 2 seconds by Update with selectable, living characters within 25
        /// units of the player.
        /// </summary>
        Character[] nearby = Array.Empty<Character>();
        Vector2 scroll;
        /// <summary>
        /// Only one deferred task is kept. If two buttons fire in the same GUI frame, the later one
        /// replaces the earlier.
        /// </summary>
        Action action;
        readonly PlacementControls editor = new PlacementControls();
        readonly PresetTransferPanel transfer = new PresetTransferPanel();
        /// <summary>
        /// Width and height are recomputed on every OnGUI from the screen size and scale, so only x
        /// and y persist between frames.
        /// </summary>
        Rect window = new Rect(30,30,900,840);
        /// <summary>
        /// Capacity inputs are kept as text and parsed only when the capacity button is pressed.
        /// </summary>
        string slots = "6", columns = "3", pairs = "1", weight = "0";
        /// <summary>
        /// editedRules is a JSON deep copy of savedRules, so comparing the two detects unsaved
        /// edits.
        /// </summary>
        SpeciesChoices savedRules = new SpeciesChoices(), editedRules = new SpeciesChoices();
        /// <summary>
        /// A null ruleSpecies forces DrawSpeciesRules to reload the rules on its next pass.
        /// </summary>
        string ruleSpecies, secondsText = "";
        bool foodExpanded, foodPicker;
        /// <summary>
        /// 0 means inherit, 1 means allow with a diet, and 2 means forbid. This is the index of the
        /// DrawDiet toolbar.
        /// </summary>
        int dietMode;
        /// <summary>
        /// spawnSex stays one of "Automatic", "Male" or "Female". DrawSpeciesRules resets it to
        /// "Automatic" whenever the sex choice is disabled.
        /// </summary>
        string speciesSearch = "", spawnName = "", spawnSex = "Automatic";
        int spawnPacks;
        Vector2 itemScroll;
        /// <summary>
        /// Item prefab names. The add path keeps it free of duplicates and at no more than 64
        /// entries.
        /// </summary>
        readonly List<string> diet = new List<string>();
        (string,string)[] itemChoices = Array.Empty<(string,string)>();
        /// <summary>
        /// Cache key for itemChoices. A different ObjectDB instance forces the item list to be
        /// rebuilt.
        /// </summary>
        ObjectDB itemDb;
        /// <summary>
        /// filter is the search text that available was last built from. Setting it to null forces
        /// a refilter on the next draw.
        /// </summary>
        string itemLanguage = "", filter, foodSearch = "";
        (string,string)[] available = Array.Empty<(string,string)>();

        /// <summary>
        /// Also stays true during the short hold after closing, until Update releases input.
        /// </summary>
        internal static bool Blocked => instance && instance.ownsInput;
        internal static void Create() { instance = Plugin.Instance.gameObject.AddComponent<MountWizard>(); }
        /// <summary>
        /// Does nothing unless the component exists and the local player is an admin.
        /// </summary>
        internal static void Toggle()
        {
            if (!instance || !SynchronizationAccess.Admin) return;
            if (instance.open) instance.Close(); else instance.Open();
        }
        /// <summary>
        /// Resets the session state, blocks game input, then picks the initial species from what
        /// the player is looking at or riding.
        /// </summary>
        void Open()
        {
            // Incrementing contextSerial makes callbacks left over from a previous session return
            // without effect.
            open = ownsInput = true; pending = preview = false; step = 0; status = ""; editor.Clear(); contextSerial++;
            foodExpanded = false; ruleSpecies = null;
            displayedUiScale = PresetLibrary.Personal.uiScale; pendingUiScale = null; openedScope = MountRegistry.Scope;
            GUIManager.BlockInput(true);
            Player player = Player.m_localPlayer;
            Character target = null;
            if (player)
            {
                // The hovered object is checked first, but when the player is riding, the ridden
                // character replaces it.
                GameObject hovered = player.GetHoverObject();
                target = hovered ? hovered.GetComponentInParent<Character>() : null;
                if (player.GetDoodadController() is Sadle ride) target = ride.GetCharacter();
            }
            crosshairReference = target;
            creatureReference = null;
            naturalConfirm = false;
            // A selectable target goes straight to Select and skips the species fallback below.
            if (target && Selectable(target)) { Select(target); return; }
            // A target whose species is unavailable becomes the shown species with a native draft
            // and an explanation. Capacity fields are not reloaded in this case.
            if (target && MountAvailability.Unavailable().Contains(Utils.GetPrefabName(target.gameObject)))
            {
                reference = null; species = Utils.GetPrefabName(target.gameObject); draft = new PlacementPreset{Style = "native", Reference = MountMorphology.Reference(species)};
                unavailable = true; status = MountAvailability.Explain(species); return;
            }
            // With no usable target, the first registered species is chosen, or the empty string
            // if none is registered.
            reference = null; species = MountRegistry.Species.FirstOrDefault()?.prefab ?? "";
            // Bjorn and Lox start in the classic style and every other species starts native.
            // ChooseSpecies and Select repeat this rule.
            draft = new PlacementPreset{Style = species == "Bjorn" || species == "Lox" ? "classic" : "native", Reference = MountMorphology.Reference(species)}; origin = "automatic";
            LoadCapacity();
        }

        /// <summary>
        /// Clicking the selected species again clears it. An empty species gets a Vector3.one
        /// reference instead of a morphology lookup.
        /// </summary>
        void ChooseSpecies(string value)
        {
            ClearPreview(); contextSerial++; appliedTarget = null; appliedExpected = null;
            species = species == value ? "" : value; reference = null; creatureReference = null; naturalConfirm = false; spawnSex = "Automatic";
            draft = new PlacementPreset{Style = species == "Bjorn" || species == "Lox" ? "classic" : "native", Reference = species.Length == 0 ? Vector3.one : MountMorphology.Reference(species)}; origin = "automatic"; editor.Clear();
            LoadCapacity();
        }
        /// <summary>
        /// Registered mount prefabs and taming catalog entries are merged, with duplicates removed
        /// and sorted ordinally.
        /// </summary>
        internal static IEnumerable<string> SpeciesCatalog() =>
            MountRegistry.Species.Select(s => s.prefab).Concat(AdministrativeTaming.Catalog()).Distinct(StringComparer.Ordinal).OrderBy(s => s, StringComparer.Ordinal);

        /// <summary>
        /// A character qualifies if its species is an allowed mount, or if it is eligible for admin
        /// taming and its species is permitted.
        /// </summary>
        static bool Selectable(Character c) =>
            c && (MountRegistry.Allowed(Utils.GetPrefabName(c.gameObject)) ||
                (AdministrativeTaming.Eligible(c.gameObject) && AdministrativeTaming.Permitted(Utils.GetPrefabName(c.gameObject))));
        /// <summary>
        /// Leaves the text fields unchanged when the species has no record or capacity. Weight is
        /// formatted with the invariant culture so that CapacityFields parses it back the same way.
        /// </summary>
        void LoadCapacity()
        {
            StorageCapacity c = MountRegistry.Get(species)?.capacity; if (c == null) return;
            slots = c.slots.ToString();
            columns = c.columns.ToString(); pairs = c.pairs.ToString();
            weight = c.weight.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }
        /// <summary>
        /// Binds the animal as both creatureReference and a MountPlacement, then fills draft from
        /// the animal's active placement or from its model.
        /// </summary>
        void Select(Character animal)
        {
            ClearPreview(); contextSerial++; creatureReference = animal; reference = MountPlacement.Bind(animal);
            species = Utils.GetPrefabName(animal.gameObject); level = animal.GetLevel().ToString(); presetName = "Placement " + species;
            // An animal without the test marker counts as natural, which opens the
            // natural-creatures section.
            natural = !MountAdministration.TestMarker(animal); naturalConfirm = false; spawnSex = "Automatic";
            StorageCapacity c = MountRegistry.Get(species)?.capacity;
            if (c != null) { slots = c.slots.ToString(); columns = c.columns.ToString(); pairs = c.pairs.ToString(); weight = c.weight.ToString(System.Globalization.CultureInfo.InvariantCulture); }
            // Without a ready placement binding, the default style draft and an availability
            // explanation are used instead.
            if (!reference || !reference.Ready())
            {
                draft = new PlacementPreset{Style = species == "Bjorn" || species == "Lox" ? "classic" : "native", Reference = MountMorphology.Reference(species)}; origin = "automatic";
                status = MountAvailability.Explain(species);
                return;
            }
            // The active record from the animal's ZDO is reused only when its scope and style
            // match. Otherwise the current model placement is captured.
            ActivePlacementRecord active = PlacementAuthority.Read(reference.GetComponent<ZNetView>().GetZDO());
            bool activeMatches = active != null && active.scope == MountRegistry.Scope && active.style == reference.Style;
            draft = activeMatches ? PresetLibrary.Placement(active.placement, reference.ReferenceScale) : reference.Capture(); draft.Style = reference.Style;
            origin = activeMatches ? active.source : Texts.T("Placement effectif natif", "Effective native placement"); editor.Clear();
            level = animal.GetLevel().ToString(); presetName = "Placement " + species;
        }
        /// <summary>
        /// Per frame, in order: ticks the transfer panel, commits the UI scale, runs the deferred
        /// action, handles input release while closed, closes on lost preconditions, drops dead
        /// references, then polls applied placement, timeouts, the nearby scan and a pending spawn.
        /// </summary>
        void Update()
        {
            transfer.Tick();
            // hotControl 0 means no control is being dragged, so the window does not rescale under
            // the mouse during a slider drag.
            if (open && pendingUiScale.HasValue && GUIUtility.hotControl == 0) ApplyUiScale();
            // The action is cleared before it is invoked, so an action that queues a new one keeps
            // it for the next frame. A thrown exception becomes the status text.
            if (action != null) { var a = action; action = null; try { a(); } catch (Exception e) { status = e.Message; } }
            if (!open)
            {
                // Keep the activation key blocked until release so the same press cannot open
                // the game's inventory after Escape closes the wizard.
                if (ownsInput && Time.unscaledTime > releaseAt &&
                    !ZInput.GetKey(Plugin.AdminEditorKey.Value.MainKey) &&
                    !ZInput.GetKey(Plugin.EditorKey.Value.MainKey)) { ownsInput = false; GUIManager.BlockInput(false); }
                return;
            }
            // Closes when the player is missing or dead, admin rights are lost, the registry is
            // not ready, or the scope changed since Open.
            if (!Player.m_localPlayer || Player.m_localPlayer.IsDead() || !SynchronizationAccess.Admin ||
                !MountRegistry.Ready || openedScope != MountRegistry.Scope) { Close(); return; }
            // A placement whose animal died or vanished is dropped. contextSerial is incremented
            // so any in-flight apply callback is ignored.
            if (reference && (!reference.Animal || reference.Animal.IsDead())) { ClearPreview(); reference = null; appliedTarget = null; appliedExpected = null; contextSerial++; }
            if (creatureReference && creatureReference.IsDead()) { creatureReference = null; reference = null; ClearPreview(); }
            ObserveApplied();
            // After 15 seconds without an answer, pending is lifted so the controls work again.
            // The status text asks the admin to check the state first.
            if (pending && Time.unscaledTime > requestUntil)
            {
                pending = false; appliedTarget = null; appliedExpected = null;
                status = Texts.T("Délai dépassé : inspecter l’état avant de relancer l’action.", "Timeout: inspect the state before requesting the action again.");
            }
            // The nearby list is rescanned every 2 seconds rather than every frame.
            if (Time.unscaledTime >= nextNearby)
            {
                nextNearby = Time.unscaledTime + 2f;
                nearby = Character.GetAllCharacters().Where(c => c && !c.IsDead() && Selectable(c) && Vector3.Distance(c.transform.position, Player.m_localPlayer.transform.position) < 25f).ToArray();
            }
            // After a successful spawn, this polls for up to 20 seconds until the new instance
            // exists with a Character, then selects it.
            if (waitingUntil > Time.unscaledTime)
            {
                GameObject spawned = ZNetScene.instance.FindInstance(waitingReference);
                if (spawned && spawned.GetComponent<Character>()) { waitingUntil = 0f; Select(spawned.GetComponent<Character>()); }
            }
        }

        /// <summary>
        /// Runs after animation has been evaluated, so the preview follows the current pose. It
        /// does nothing unless the window is open, preview is on and the reference is ready.
        /// </summary>
        void LateUpdate()
        {
            if (!open || !preview || !reference || !reference.Ready()) return;
            try
            {
                // Every anchor the draft uses must resolve. The pack anchor is only checked when
                // packs are enabled, and a missing one stops the preview.
                if (!reference.Resolve(draft.Anchor) || !reference.Resolve(draft.SeatAnchor) ||
                    (draft.Packs.enabled && !reference.Resolve(draft.Packs.anchor)))
                {
                    status = Texts.T("Attache absente : corriger le chemin.", "Missing attachment: correct its path."); ClearPreview(); return;
                }
                // When a real saddle of the same style is equipped, a copy of the draft is
                // registered in Previews and applied to the real saddle. Real pannier visuals are
                // suppressed and cosmetic packs are shown with the real pair count, or 1 if it has
                // none.
                if (reference.GetComponent<ZNetView>().GetZDO().GetBool(ZDOVars.s_haveSaddleHash, false) && draft.Style == reference.Style)
                {
                    ClearGhost(); MountPlacement.Previews[reference.GetInstanceID()] = draft.Copy(); reference.Apply();
                    MountPackStorage real = reference.GetComponent<MountPackStorage>();
                    if (real) real.SuppressVisual = true;
                    cosmeticPacks.ShowPlacement(reference, draft.Packs, real && real.PairCount > 0 ? real.PairCount : 1, true);
                    return;
                }
                // Otherwise the real saddle keeps its saved placement and a ghost model is used
                // instead.
                MountPlacement.Previews.Remove(reference.GetInstanceID());
                bool destructible = reference.Model.name == "Ellavex_RidingSaddle";
                // Only a native style on a model other than the named riding saddle uses the
                // native cosmetic. Native on that model is built as classic geometry.
                bool nativeGhost = draft.Style == "native" && !destructible;
                // The ghost is rebuilt only when it is missing or the draft style changed, not on
                // every frame.
                if (!ghost || geometryStyle != draft.Style)
                {
                    if (ghost) Destroy(ghost);
                    ghost = nativeGhost ? SaddleStyles.NativeCosmetic(reference) :
                        SaddleStyles.Geometry(species, draft.Style == "native" ? "classic" : draft.Style, reference.Visual,
                            new Bounds(Vector3.zero, Vector3.one), null, destructible);
                    geometryStyle = draft.Style;
                }
                if (ghost)
                {
                    Matrix4x4 anchor;
                    Vector3 observedSeat;
                    Quaternion seatRotation = reference.Visual.rotation;
                    // The native ghost frame comes from the captured native transform. For other
                    // styles a failed construction frame returns without placing the ghost or
                    // packs.
                    if (nativeGhost)
                    {
                        PlacementPreset nativeTransform = reference.CaptureNative();
                        anchor = reference.ModelFrame(nativeTransform);
                        observedSeat = reference.NativeBone.position + reference.Visual.TransformVector(nativeTransform.Seat);
                    }
                    else if (!reference.ConstructionFrame(out anchor, out observedSeat, out seatRotation, draft.Style)) return;
                    // The authored frame is scaled by the model's world scale, times a per-species
                    // factor for constructed styles only.
                    Matrix4x4 authored = SaddleStyleRenderer.AuthoredFrame(anchor, observedSeat, seatRotation,
                        Vector3.Scale(reference.Visual.lossyScale, nativeGhost ? Vector3.one : MountMorphology.AuthoredFactor(species)));
                    // The draft frame is composed with the authored frame in world space, then
                    // converted into the ghost parent's space because only local transform values
                    // are assigned.
                    Matrix4x4 world = reference.ModelFrame(draft) * authored;
                    Matrix4x4 local = ghost.transform.parent.worldToLocalMatrix * world;
                    ghost.transform.localPosition = local.MultiplyPoint3x4(Vector3.zero);
                    ghost.transform.localRotation = local.rotation; ghost.transform.localScale = local.lossyScale;
                    // Model renderers are hidden once. ContainsKey stops a later frame from
                    // recording the already-disabled state as the original.
                    foreach (Renderer renderer in reference.Model.GetComponentsInChildren<Renderer>(true))
                    {
                        if (!renderer || hidden.ContainsKey(renderer)) continue;
                        hidden[renderer] = renderer.enabled; renderer.enabled = false;
                    }
                }
                MountPackStorage ghostPacks = reference.GetComponent<MountPackStorage>();
                if (ghostPacks) ghostPacks.SuppressVisual = true;
                // The ghost's cosmetic packs always use one pair and attach to the ghost when it
                // exists.
                cosmeticPacks.ShowPlacement(reference, draft.Packs, 1, true, ghost ? ghost.transform : null, draft.Style);
            }
            catch (Exception e) when (e is InvalidOperationException || e is System.IO.IOException ||
                e is System.Runtime.Serialization.SerializationException) { status = e.Message; ClearPreview(); }
        }
        /// <summary>
        /// SetActive(false) hides the ghost at once because Destroy only takes effect at the end of
        /// the frame. Renderers destroyed in the meantime are skipped when restoring.
        /// </summary>
        void ClearGhost()
        {
            if (ghost) { ghost.SetActive(false); Destroy(ghost); }
            ghost = null; geometryStyle = "";
            foreach (KeyValuePair<Renderer,bool> item in hidden) if (item.Key) item.Key.enabled = item.Value;
            hidden.Clear();
        }
        /// <summary>
        /// Turns the preview off and undoes its effects: ghost, cosmetic packs, the Previews entry
        /// and real pannier suppression.
        /// </summary>
        void ClearPreview()
        {
            preview = false; ClearGhost(); cosmeticPacks.Clear();
            if (reference)
            {
                MountPlacement.Previews.Remove(reference.GetInstanceID());
                MountPackStorage storage = reference.GetComponent<MountPackStorage>();
                if (storage) storage.SuppressVisual = false;
            }
        }
        /// <summary>
        /// Commits the pending slider value to the personal settings in memory only.
        /// </summary>
        void ApplyUiScale()
        {
            if (!pendingUiScale.HasValue) return;
            displayedUiScale = PresetLibrary.Personal.uiScale = pendingUiScale.Value;
            pendingUiScale = null;
            // Hold the change in memory until the drag ends; it is written once when the window closes.
            uiScaleDirty = true;
        }
        /// <summary>
        /// Saves the scale if it changed. A failed save keeps uiScaleDirty so a later close
        /// retries. ownsInput is left set so Update can hold the key block for at least 0.15 s and
        /// until the keys are released.
        /// </summary>
        void Close()
        {
            ApplyUiScale();
            if (uiScaleDirty && PresetLibrary.PersonalReady)
            {
                try { PresetLibrary.SavePersonal(); uiScaleDirty = false; }
                catch (Exception error) { Plugin.Error("Admin UI scale preserved: " + error.Message); }
            }
            ClearPreview(); contextSerial++; appliedTarget = null; appliedExpected = null; reference = null; creatureReference = null;
            crosshairReference = null; nearby = Array.Empty<Character>(); waitingUntil = 0; open = pending = false; action = null;
            releaseAt = Time.unscaledTime + 0.15f;
        }
        /// <summary>
        /// Input is released here directly because Update no longer runs on a disabled component.
        /// </summary>
        void OnDisable()
        {
            Close();
            if (ownsInput) { ownsInput = false; GUIManager.BlockInput(false); }
        }
        /// <summary>
        /// Sends one server operation for the current species and reference. It refuses while
        /// another request is pending.
        /// </summary>
        void Request(string operation, string data = "")
        {
            if (pending) return;
            int levelCap = MountRegistry.Get(species)?.levelCap ?? MountRegistry.TestLevelCap.Value;
            // Non-numeric level text falls back to 1 before conversion against the species cap, or
            // the test cap when the species has no record.
            if (!int.TryParse(level, out int entered)) entered = 1;
            int internalLevel = MountBridgeRules.Level(entered, levelCap);
            level = internalLevel.ToString();
            // Prefers the chosen character's id, then the bound placement's ZDO id, else an empty
            // ZDOID for species-only operations.
            ZDOID targetId = creatureReference ? creatureReference.GetZDOID() : reference ? reference.GetComponent<ZNetView>().GetZDO().m_uid : new ZDOID();
            if (operation == "spawn")
                data = PresetJson.ToJson(new AdminCreatureOptions{name = spawnName, sex = spawnSex, packs = spawnPacks});
            pending = true; requestUntil = Time.unscaledTime + 15;
            // The callback applies its effects without checking contextSerial: a spawn starts
            // waiting for the new id, a despawn drops the reference, a rules save forces a rule
            // reload, and a capacity save reloads the fields.
            if (!MountAdministration.Request(operation, species, internalLevel, targetId, data, (okay, text, id) => { pending = false; status = text; if (okay && operation == "spawn") { waitingReference = id; waitingUntil = Time.unscaledTime + 20; } if (okay && (operation == "despawn" || operation == "despawnNatural")) { ClearPreview(); reference = null; creatureReference = null; naturalConfirm = false; } if (operation == "speciesRules") { ruleSpecies = null; if (okay) status = Texts.T("Règle appliquée sur le serveur.", "Rule applied to the running server."); } if (operation == "capacity") LoadCapacity(); }))
            { pending = false; status = Texts.T("Autorité indisponible.", "Authority unavailable."); }
        }
        /// <summary>
        /// Commits the editor fields, validates the record and its anchors, then saves either as
        /// the server default asynchronously or as a personal preset at once. Both paths try to
        /// apply the result to the current animal.
        /// </summary>
        void Save(bool server)
        {
            if (!editor.CommitAll(draft)) { status = editor.Message; return; }
            PresetRecord record = PresetLibrary.Record(species, draft, presetName.Trim());
            if (!PresetRules.Valid(record)) { status = Texts.T("Nom et placement valides requis.", "A valid presetName and placement are required."); return; }
            if (reference && reference.Ready() && !reference.AnchorsValid(record)) { status = Texts.T("Corriger les attaches avant d’enregistrer.", "Correct the attachments before saving."); return; }
            // Captured so a late server answer is ignored if the window closed or the selection
            // changed meanwhile.
            int serial = contextSerial;
            if (server)
            {
                pending = true; requestUntil = Time.unscaledTime + 15;
                PresetLibrary.Change("upsertDefault", record, record.id, species, (okay, code) =>
                {
                    if (!open || contextSerial != serial) return;
                    pending = false;
                    status = okay ? Texts.T("Référence serveur enregistrée.", "Server default saved.") : code;
                    if (okay) ApplySaved(record);
                });
                return;
            }
            PresetLibrary.Save(record, true); status = Texts.T("Preset personnel enregistré pour ce monde, cette espèce et ce style.", "Personal preset saved for this world, species and style."); ApplySaved(record);
        }
        /// <summary>
        /// Applies only to a ready reference whose equipped style matches the record and that has a
        /// real saddle. Otherwise it returns without changing status.
        /// </summary>
        void ApplySaved(PresetRecord record)
        {
            MountPlacement target = reference;
            if (!target || !target.Ready() || record.style != target.Style || !target.GetComponent<ZNetView>().GetZDO().GetBool(ZDOVars.s_haveSaddleHash, false)) return;
            // Both target and serial are captured, so the callback is ignored if the window
            // closed, the context changed or another animal was selected.
            int serial = contextSerial; pending = true; requestUntil = Time.unscaledTime + 15;
            if (!PlacementAuthority.Apply(target, record, "wizard saved: " + record.name, (okay, text) =>
            {
                if (!open || contextSerial != serial || !target || reference != target) return;
                if (!okay) { pending = false; status = text + Texts.T(" Preset et aperçu conservés.", " Preset and preview retained."); return; }
                // Success does not clear pending. It records the expected placement, and
                // ObserveApplied lifts pending once the ZDO reflects it, or the 15 s timeout does.
                appliedTarget = target; appliedExpected = PresetLibrary.Placement(record, target.ReferenceScale);
                ObserveApplied();
            }))
            { pending = false; status += Texts.T(" Application indisponible ; aperçu conservé.", " Applying is unavailable; preview retained."); }
        }
        /// <summary>
        /// Polled each Update. It completes only when the ZDO record matches the current scope,
        /// species and style, and its placement equals the expected one.
        /// </summary>
        void ObserveApplied()
        {
            if (!appliedTarget || appliedExpected == null) return;
            ZNetView view = appliedTarget.GetComponent<ZNetView>();
            if (!view || !view.IsValid()) return;
            ActivePlacementRecord active = PlacementAuthority.Read(view.GetZDO());
            if (active == null || active.scope != MountRegistry.Scope || active.species != appliedTarget.Species ||
                active.style != appliedTarget.Style ||
                !PresetLibrary.Placement(active.placement, appliedTarget.ReferenceScale).Same(appliedExpected)) return;
            // The preview is cleared before Apply so the real saddle shows the stored placement
            // rather than the draft.
            ClearPreview(); appliedTarget.Apply(); appliedTarget = null; appliedExpected = null; pending = false;
            status = Texts.T("Preset enregistré et placement de cet animal synchronisé.", "Preset saved and this animal's placement synchronized.");
        }
        /// <summary>
        /// Clicking the selected animal again deselects it. Any other animal is selected.
        /// </summary>
        void ToggleReference(Character animal)
        {
            if (creatureReference == animal || (reference && reference.Animal == animal))
            {
                ClearPreview(); reference = null; creatureReference = null; naturalConfirm = false;
                appliedTarget = null; appliedExpected = null; contextSerial++; editor.Clear();
                status = Texts.T("Référence désélectionnée.", "Reference deselected."); return;
            }
            Select(animal);
        }
        /// <summary>
        /// Only available with a chosen character and no request pending. A stale callback is
        /// ignored through contextSerial.
        /// </summary>
        void TameReference()
        {
            if (!creatureReference || pending) return;
            int serial = contextSerial; pending = true; requestUntil = Time.unscaledTime + 15;
            if (!AdministrativeTaming.Request(new[]{creatureReference.GetZDOID()}, (okay, text) =>
            {
                if (!open || contextSerial != serial) return;
                pending = false; status = text;
            }))
            { pending = false; status = Texts.T("Autorité d’apprivoisement indisponible.", "Taming authority unavailable."); }
        }
        /// <summary>
        /// Uses the current hover target, or else the one remembered at Open. Players,
        /// non-selectable characters and anything beyond 15 units are rejected.
        /// </summary>
        void TargetNatural()
        {
            Player player = Player.m_localPlayer;
            GameObject hover = player ? player.GetHoverObject() : null;
            Character target = hover ? hover.GetComponentInParent<Character>() : null;
            if (!target) target = crosshairReference;
            if (target && player && !target.GetComponent<Player>() && Selectable(target) &&
                Vector3.Distance(target.transform.position, player.transform.position) <= 15f)
            { Select(target); natural = true; }
            else status = Texts.T("Viser une créature avec le réticule avant d’ouvrir le menu.", "Aim at a creature before opening the menu.");
        }
        /// <summary>
        /// Escape is turned into a deferred Close and consumed, so the game does not also handle
        /// it.
        /// </summary>
        void OnGUI()
        {
            if (!open) return;
            if (Event.current.type == EventType.KeyDown && Event.current.keyCode == KeyCode.Escape)
            { action = Close; Event.current.Use(); }
            // GUI.matrix and the GUI skin are Unity's global state, so restore them on every exit.
            Matrix4x4 previousMatrix = GUI.matrix;
            GUISkin previousSkin = GUI.skin;
            GUI.skin = MountTheme.ForArea(step == 3 ? MountThemeArea.Saddle : step == 4 ? MountThemeArea.Pack : MountThemeArea.Menu);
            // Screen height sets a base scale of 0.65 to 1.2, multiplied by the user scale clamped
            // to 0.65 to 1.6. At 1440 px high, 1440/1080 = 1.33 is clamped to 1.2, and with user
            // scale 1 the result is 1.2.
            float scale = Mathf.Clamp(Screen.height / 1080f, .65f, 1.2f) * Mathf.Clamp(displayedUiScale, .65f, 1.6f);
            GUI.matrix = Matrix4x4.Scale(new Vector3(scale, scale, 1));
            // The user-selected UI scale remains effective at any resolution. Clamp only the
            // logical area that guarantees enough visible space for controls inside the panel.
            window.width = Mathf.Min(900f, Screen.width / scale - 30f);
            window.height = Mathf.Min(870f, Screen.height / scale - 30f);
            // x and y are clamped so the scaled window stays fully on screen. Max(0, …) handles
            // screens narrower than the window.
            window.x = Mathf.Clamp(window.x, 0f, Mathf.Max(0f, Screen.width / scale - window.width));
            window.y = Mathf.Clamp(window.y, 0f, Mathf.Max(0f, Screen.height / scale - window.height));
            // The matrix, skin and enabled flag are restored in finally so an exception inside
            // Draw cannot leave other GUI code scaled or disabled.
            try { window = GUI.Window(731041, window, Draw, Texts.T("Administration · créatures et placement de monture", "Administration · creatures and mount placement")); }
            finally { GUI.matrix = previousMatrix; GUI.skin = previousSkin; GUI.enabled = true; }
            // Drawn after the matrix is restored, so marker positions are in raw screen pixels,
            // matching WorldToScreenPoint.
            DrawMarkers();
        }
        /// <summary>
        /// Step 3 marks the seat anchor, step 4 the pack anchor, and every other step the main
        /// anchor. The rider seat marker is drawn in all cases.
        /// </summary>
        void DrawMarkers()
        {
            if (!preview || !reference || !reference.Ready() || !Camera.main) return;
            Transform t = reference.Resolve(step == 3 ? draft.SeatAnchor : step == 4 ? draft.Packs.anchor : draft.Anchor); if (!t) return;
            Vector3 point = Camera.main.WorldToScreenPoint(t.position);
            // A z of 0 or less is behind the camera, so no marker is drawn.
            if (point.z <= 0) return;
            // Screen y grows upward while GUI y grows downward, so the label is placed at
            // Screen.height − y.
            GUI.Label(new Rect(point.x - 16, Screen.height - point.y - 16, 260, 50), "✚ " + Texts.T("Attache", "Attachment") + " " + t.name);
            Vector3 seat = reference.Resolve(draft.SeatAnchor).position + reference.Visual.TransformVector(draft.Seat);
            point = Camera.main.WorldToScreenPoint(seat);
            if (point.z > 0) GUI.Label(new Rect(point.x - 10, Screen.height - point.y - 10, 220, 35), "◎ " + Texts.T("Assise du cavalier", "Rider seat"));
        }
        /// <summary>
        /// Clicking only stores the task. Update runs it on the next frame.
        /// </summary>
        void Button(string label, Action task, GUIStyle style = null) { if (GUILayout.Button(label, style ?? GUI.skin.button)) action = task; }
        /// <summary>
        /// Draws the window content: the UI scale slider, the step toolbar, the scrolling page for
        /// the current step, and a fixed status and close area.
        /// </summary>
        void Draw(int id)
        {
            string[] steps = { Texts.T("1 · Référence", "1 · Reference"), Texts.T("2 · Source", "2 · Source"), Texts.T("3 · Selle", "3 · Saddle"), Texts.T("4 · Cavalier", "4 · Rider"), Texts.T("5 · Sacoches", "5 · Panniers"), Texts.T("6 · Vérifier", "6 · Check"), Texts.T("7 · Enregistrer", "7 · Save") };
            // The content area stops 145 px above the window bottom to leave room for the status
            // area, which starts 105 px above it.
            using (new GUILayout.AreaScope(new Rect(16,34,window.width-32,window.height-145)))
            {
                using (new GUILayout.HorizontalScope())
                {
                    GUILayout.Label(Texts.T("Échelle UI", "UI scale"), GUILayout.Width(90));
                    // The slider shows the pending value while dragging, and changes are only
                    // stored as pending.
                    float shown = pendingUiScale ?? displayedUiScale;
                    float value = GUILayout.HorizontalSlider(shown, .65f, 1.6f, GUILayout.Width(180));
                    if (value != shown) pendingUiScale = value;
                    GUILayout.Label(shown.ToString("0.00") + " ×", GUILayout.Width(65));
                }
                int next = GUILayout.Toolbar(step, steps);
                // The step changes only if the editor fields commit into draft. Otherwise the
                // message is shown and the step stays.
                if (next != step) action = () => { if (editor.CommitAll(draft)) { step = next; editor.Clear(); scroll = Vector2.zero; } else status = editor.Message; };
                using (var scope = new GUILayout.ScrollViewScope(scroll))
                {
                    scroll = scope.scrollPosition;
                    // Pages are disabled while a request is pending or for species that are not
                    // allowed mounts. Step 0 overrides this below.
                    GUI.enabled = !pending && MountRegistry.Allowed(species);
                    string shownOrigin = origin == "automatic" ? Texts.T("Placement automatique", "Automatic placement") : origin;
                    GUILayout.Label(Texts.T("Origine de travail : ", "Working origin: ") + shownOrigin + " · " + species + " / " + StyleNames.Name(draft.Style));
                    switch (step)
                    {
                        case 0:
                            GUI.enabled = !pending;
                            GUILayout.Label(Texts.T("Rechercher une espèce", "Find a species"));
                            speciesSearch = GUILayout.TextField(speciesSearch, 64);
                            foreach (string candidate in SpeciesCatalog())
                            {
                                GameObject prefab = ZNetScene.instance.GetPrefab(candidate);
                                // The display name comes from the registry record, else the
                                // prefab's Character name, else the prefab id itself.
                                string rawName = MountRegistry.Get(candidate)?.name ?? (prefab ? prefab.GetComponent<Character>()?.m_name : candidate) ?? candidate;
                                string display = Texts.L(rawName) + " [" + candidate + "]";
                                // Case-insensitive substring filter on the whole displayed label,
                                // which includes the bracketed prefab id.
                                if (speciesSearch.Length > 0 && display.IndexOf(speciesSearch, StringComparison.OrdinalIgnoreCase) < 0) continue;
                                // Copied into a loop-local so each button's lambda keeps its own
                                // species.
                                string key = candidate;
                                Button(display + (MountRegistry.Allowed(candidate) ? Texts.T(" · monture", " · mount") : Texts.T(" · créature", " · creature")), () => ChooseSpecies(key), species == key ? MountTheme.Selected : GUI.skin.button);
                            }
                            Button(Texts.T("Espèces indisponibles", "Unavailable species") + (unavailable ? " ▾" : " ▸"), () => unavailable = !unavailable);
                            if (unavailable)
                            {
                                foreach (string unavailableSpecies in MountAvailability.Unavailable())
                                {
                                    string candidate = unavailableSpecies;
                                    Button(candidate + Texts.T(" · configuration requise", " · configuration required"), () => { ChooseSpecies(candidate); status = MountAvailability.Explain(candidate); }, species == candidate ? MountTheme.Selected : GUI.skin.button);
                                }
                                // Explains why the selected species cannot be used as a mount.
                                if (species.Length > 0 && !MountRegistry.Allowed(species)) GUILayout.Box(MountAvailability.Explain(species));
                            }
                            // The level and name fields are enabled only for species that can be
                            // tamed.
                            GUI.enabled = !pending && AdministrativeTaming.CanTame(species);
                            MountSpeciesRecord record = MountRegistry.Get(species);
                            string levelSource = record?.levelSource == "administrative fallback"
                                ? Texts.T("limite administrative par défaut", "administrative fallback")
                                : record?.levelSource ?? "";
                            // Shows 3 as the cap when the species has no record. Request itself
                            // falls back to the test cap setting.
                            GUILayout.Label(Texts.T("Niveau interne (étoiles = niveau − 1). Plafond : ", "Internal level (stars = level − 1). Cap: ") + (record != null ? record.levelCap : 3) + (levelSource.Length > 0 ? " · " + levelSource : ""));
                            level = GUILayout.TextField(level, 8);
                            GUILayout.Label(Texts.T("Nom à la création (facultatif)", "Name on creation (optional)"));
                            spawnName = GUILayout.TextField(spawnName, 64);
                            DrawSpeciesRules();
                            GUI.enabled = !pending;
                            // Only test-marked animals of the selected species from the 2-second
                            // nearby scan are listed.
                            foreach (var c in nearby.Where(c => c && MountAdministration.TestMarker(c) && Utils.GetPrefabName(c.gameObject) == species))
                                Button(c.GetHoverName() + " · " + c.GetZDOID() + " · L" + c.GetLevel(), () => ToggleReference(c), creatureReference == c ? MountTheme.Selected : GUI.skin.button);
                            Button(Texts.T("Créatures naturelles", "Natural creatures") + (natural ? " ▾" : " ▸"), () => { natural = !natural; naturalConfirm = false; });
                            if (natural)
                            {
                                Button(Texts.T("Cibler avec le réticule", "Select crosshair target"), TargetNatural);
                                // Scanned on every GUI pass: living, non-player, taming-eligible
                                // characters without the test marker within 25 units.
                                foreach (Character c in Character.GetAllCharacters().Where(c => c && !c.IsPlayer() && !c.IsDead() && AdministrativeTaming.Eligible(c.gameObject) && !MountAdministration.TestMarker(c) && Vector3.Distance(c.transform.position, Player.m_localPlayer.transform.position) < 25f))
                                    Button(c.GetHoverName() + " [" + Utils.GetPrefabName(c.gameObject) + "] · " + c.GetZDOID(), () => ToggleReference(c), creatureReference == c ? MountTheme.Selected : GUI.skin.button);
                            }
                            if (creatureReference)
                            {
                                GUILayout.Label(Texts.T("Référence : ", "Reference: ") + creatureReference.GetHoverName() + " [" + creatureReference.GetZDOID() + "]");
                                GUI.enabled = !pending && AdministrativeTaming.CanTame(species) && !creatureReference.IsTamed();
                                Button(Texts.T("Apprivoiser cette créature", "Tame this creature"), TameReference);
                                // Despawn actions require the player to be within 15 units of the
                                // creature.
                                bool reachable = Vector3.Distance(Player.m_localPlayer.transform.position, creatureReference.transform.position) <= 15f;
                                if (!reachable) GUILayout.Label(Texts.T("Approche-toi à 15 m ou moins de la créature.", "Move within 15 m of the creature."));
                                GUI.enabled = !pending && reachable && MountAdministration.TestMarker(creatureReference);
                                Button(Texts.T("Despawn — créature de test", "Despawn — test creature"), () => Request("despawn"));
                                GUI.enabled = !pending;
                                // A natural creature needs an explicit confirmation toggle, and
                                // its id is sent as request data.
                                if (natural && !MountAdministration.TestMarker(creatureReference))
                                {
                                    GUILayout.Box(Texts.T("Suppression définitive sans butin : ", "Permanent removal without loot: ") + creatureReference.GetHoverName() + " [" + creatureReference.GetZDOID() + "]");
                                    naturalConfirm = GUILayout.Toggle(naturalConfirm, Texts.T("Je confirme la suppression de cette créature précisément", "I confirm removal of this exact creature"));
                                    GUI.enabled = !pending && reachable && naturalConfirm;
                                    Button(Texts.T("Confirmer le despawn", "Confirm despawn"), () => { if (creatureReference) Request("despawnNatural", creatureReference.GetZDOID().ToString()); });
                                }
                            }
                            GUI.enabled = true;
                            if (species.Length > 0 && !MountRegistry.Allowed(species)) GUILayout.Box(MountAvailability.Explain(species));
                            GUILayout.Label(Texts.T("Despawn est réservé aux animaux de test signés, sans cavalier ni matériel réel.", "Despawn is restricted to signed test animals without riders or real equipment."));
                            break;
                        case 1:
                            // Without a ready reference, the automatic draft keeps the current
                            // style and only resets the reference scale.
                            Button(Texts.T("Placement automatique", "Automatic placement"), () => { draft = !reference || !reference.Ready() ? new PlacementPreset{Style = draft.Style, Reference = MountMorphology.Reference(species)} : reference.Automatic(); origin = "automatic"; editor.Clear(); });
                            // A chosen source is copied in a deferred action, scaled to the
                            // reference, or to Vector3.one when there is none.
                            transfer.Sources(PresetLibrary.Record(species, draft, presetName), r => action = () => { draft = PresetLibrary.Placement(r, reference ? reference.ReferenceScale : Vector3.one); presetName = r.name; origin = Texts.T("Copie indépendante", "Independent copy"); editor.Clear(); });
                            transfer.Exchange(species);
                            break;
                        // Steps 2 to 4 share one editor, which receives section index 0, 1 or 2.
                        case 2: case 3: case 4:
                            if (step == 2)
                            {
                                string[] options = StyleNames.Selectable(species);
                                // IndexOf gives −1 when the draft style is not offered, and the
                                // picked >= 0 check ignores that case.
                                int selected = Array.IndexOf(options, draft.Style);
                                int picked = GUILayout.SelectionGrid(selected, options.Select(o => StyleNames.For(species, o)).ToArray(), 4);
                                if (picked != selected && picked >= 0) action = () => { draft.Style = options[picked]; preview = true; };
                            }
                            if (step == 4) { GUILayout.Label(Texts.T("Configuration administrative des sacoches (par paire)", "Administrative saddlebag capacity (per pair)")); CapacityFields(); }
                            PlacementPreset previous = draft.Copy();
                            editor.Draw(draft, reference, step - 2);
                            // A draft edit starts the preview only if the result is valid.
                            if (!draft.Same(previous) && draft.Valid()) preview = true;
                            GUILayout.Label(editor.Message);
                            GUILayout.Label(Texts.T("Aperçu cosmétique : aucun objet, inventaire ou droit de monte créé.", "Cosmetic preview: no item, inventory or riding permission is created."));
                            break;
                        case 5:
                            // The preview and motion tests need a chosen character.
                            GUI.enabled = !pending && creatureReference;
                            Button(Texts.T("Prévisualiser", "Preview"), () => preview = true);
                            Button(Texts.T("Arrêter l’aperçu", "Stop preview"), ClearPreview);
                            GUILayout.Label(Texts.T("Les mouvements durent 6 secondes et utilisent la physique native. Un aperçu statique ne valide pas le mouvement. La selle cosmétique ne permet pas de monter : équiper une vraie selle pour tester les commandes du cavalier.", "Motion lasts 6 seconds and uses native physics. A static preview does not validate motion. Cosmetic saddles cannot be ridden: equip a real saddle to check rider controls."));
                            foreach (string basic in new[]{"rest","walk","run","turn"}) { string b = basic; Button(b == "rest" ? Texts.T("Repos", "Rest") : b == "walk" ? Texts.T("Marche", "Walk") : b == "run" ? Texts.T("Course", "Run") : Texts.T("Virage", "Turn"), () => Request(b)); }
                            var attacks = WizardActions.Attacks(creatureReference as Humanoid);
                            // Three attack slots are always drawn. Slots beyond the available
                            // attacks are disabled.
                            for (int i = 0; i < 3; i++) { int number = i; GUI.enabled = !pending && i < attacks.Count; Button(Texts.T("Attaque ", "Attack ") + (i + 1) + (i < attacks.Count ? " · " + attacks[i].Animation : Texts.T(" · indisponible", " · unavailable")), () => Request("attack", WizardActions.Key(attacks[number]))); }
                            GUI.enabled = true;
                            if (reference) GUILayout.Label(Texts.T("Équipement réel : ", "Real equipment: ") + reference.Style + " · " + reference.GetComponent<ZNetView>().GetZDO().GetBool(ZDOVars.s_haveSaddleHash, false));
                            break;
                        // Step 6, the last step: name the preset, review the full draft and save
                        // or apply it.
                        default:
                            presetName = GUILayout.TextField(presetName, 64);
                            GUILayout.Box(species + " / " + StyleNames.Name(draft.Style) + "\n" + Texts.T("Référence de taille : ", "Size reference: ") + draft.Reference + "\nS " + draft.Position + " R " + draft.Rotation + " × " + draft.Scale + "\n" + Texts.T("Cavalier : ", "Rider: ") + draft.Seat + " · " + draft.SeatRotation + "\n" + Texts.T("Sacoches : ", "Panniers: ") + PresetJson.ToJson(draft.Packs));
                            GUILayout.Label(Texts.T("Les coordonnées suivent le squelette de l’individu ; le personnage n’est pas redimensionné. Le modèle sélectionné reste cosmétique jusqu’à l’équipement d’une vraie selle.", "Coordinates follow the individual's skeleton; the character is not resized. The selected model remains cosmetic until a real saddle is equipped."));
                            Button(Texts.T("Enregistrer comme preset personnel", "Save as personal preset"), () => Save(false));
                            Button(Texts.T("Enregistrer comme référence serveur", "Save as server default"), () => Save(true));
                            // Applying is only offered when the draft style matches the style the
                            // animal actually wears.
                            if (reference && draft.Style == reference.Style)
                                Button(Texts.T("Appliquer au placement actif de cet animal", "Apply to this animal's active placement"), () => { if (editor.CommitAll(draft)) ApplySaved(PresetLibrary.Record(species, draft, presetName)); else status = editor.Message; });
                            break;
                    }
                }
            }
            // Fixed bottom area, always enabled, so status and Close stay usable while a request
            // is pending.
            using (new GUILayout.AreaScope(new Rect(16, window.height - 105, window.width - 32, 95)))
            {
                GUI.enabled = true; GUILayout.Label(status, GUILayout.Height(38));
                Button(Texts.T("Fermer", "Close"), Close);
            }
            // Only the top 30 px title strip drags the window.
            GUI.DragWindow(new Rect(0,0,window.width,30));
        }
        /// <summary>
        /// Edits the per-pair capacity. The text limits are 3, 1, 1 and 10 characters.
        /// </summary>
        void CapacityFields()
        {
            using (new GUILayout.HorizontalScope())
            {
                GUILayout.Label(Texts.T("Cases / colonnes / paires / kg (0 = illimité)", "Slots / columns / pairs / kg (0 = unlimited)"));
                slots = GUILayout.TextField(slots, 3); columns = GUILayout.TextField(columns, 1); pairs = GUILayout.TextField(pairs, 1); weight = GUILayout.TextField(weight, 10);
            }
            Button(Texts.T("Enregistrer cette capacité serveur", "Save this server capacity"), () =>
            {
                // Weight is parsed with the invariant culture so the decimal separator matches
                // LoadCapacity's formatting.
                if (!int.TryParse(slots, out int s) || !int.TryParse(columns, out int c) || !int.TryParse(pairs, out int p) || !float.TryParse(weight, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float w)) { status = Texts.T("Capacité invalide", "Invalid capacity"); return; }
                var value = new StorageCapacity{slots=s,columns=c,pairs=p,weight=w};
                if (!value.Valid()) { status = Texts.T("Capacité invalide", "Invalid capacity"); return; }
                Request("capacity", PresetJson.ToJson(value));
            });
        }
        /// <summary>
        /// Loads the species rules and seeds the editing fields. The JSON round trip makes
        /// editedRules independent of savedRules.
        /// </summary>
        void LoadRules()
        {
            savedRules = SpeciesChoices.Read(species);
            editedRules = PresetJson.FromJson<SpeciesChoices>(PresetJson.ToJson(savedRules));
            ruleSpecies = species; diet.Clear(); filter = null; foodPicker = false; foodSearch = ""; itemScroll = Vector2.zero;
            GameObject prefab = ZNetScene.instance.GetPrefab(species);
            MonsterAI consumer = prefab ? prefab.GetComponent<MonsterAI>() : null;
            Tameable tameable = prefab ? prefab.GetComponent<Tameable>() : null;
            // A saved food rule wins. Otherwise the creature's own consume items seed the diet,
            // without duplicates.
            if (savedRules.food != null && savedRules.food.foods.Length > 0) diet.AddRange(savedRules.food.Items());
            else if (consumer && consumer.m_consumeItems != null) diet.AddRange(consumer.m_consumeItems.Where(i => i).Select(i => i.gameObject.name).Distinct());
            // The duration is the saved seconds if positive, else the taming time rounded with a
            // minimum of 1, else 1800. For example, a taming time of 1799.6 gives 1800.
            secondsText = (savedRules.food?.seconds > 0 ? savedRules.food.seconds :
                tameable ? Mathf.Max(1, Mathf.RoundToInt(tameable.m_tamingTime)) : 1800).ToString();
            // No saved food rule means inherit, a disabled one means forbid, and any other means
            // allow.
            dietMode = savedRules.food == null ? 0 : savedRules.food.disabled ? 2 : 1;
            // The default spawn pairs are capped to the species' current pack limit.
            spawnPacks = Math.Min(savedRules.spawnPairs, MountAdministration.PackLimit(species));
        }
        /// <summary>
        /// Maps a tri-state to toolbar indexes (null to 0, true to 1, false to 2) and back.
        /// </summary>
        static bool? Permission(string label, bool? value)
        {
            int next;
            using (new GUILayout.HorizontalScope())
            {
                GUILayout.Label(label, GUILayout.Width(150));
                next = GUILayout.Toolbar(!value.HasValue ? 0 : value.Value ? 1 : 2, new[] { Texts.T("Hériter", "Inherit"), Texts.T("Autoriser", "Allow"), Texts.T("Interdire", "Forbid") });
            }
            return next == 0 ? (bool?)null : next == 1;
        }
        /// <summary>
        /// Draws the species rule editor. The rules are reloaded whenever the species differs from
        /// the one they were loaded for.
        /// </summary>
        void DrawSpeciesRules()
        {
            if (string.IsNullOrEmpty(species)) return;
            if (ruleSpecies != species) LoadRules();
            GameObject prefab = ZNetScene.instance.GetPrefab(species);
            GUI.enabled = !pending && species != "Deer" && AdministrativeTaming.Permitted(species);
            string[] keys = { "Inherit", "Disabled", "MaleFemale", "Hermaphrodite" };
            GUILayout.Label(Texts.T("Règle de sexe de l’espèce", "Species sex rule"));
            // An unknown sex key gives IndexOf −1, which Max turns into 0, so it is shown and
            // saved as "Inherit".
            int nextSex = GUILayout.Toolbar(Math.Max(0, Array.IndexOf(keys, editedRules.sex)), new[]{ Texts.T("Hériter","Inherit"), Texts.T("Non","Disabled"), Texts.T("Masculin / Féminin","Male / Female"), Texts.T("Hermaphrodite","Hermaphrodite")});
            editedRules.sex = keys[nextSex];
            GUI.enabled = !pending && NaturalFoodSettings.Eligible(prefab) && AdministrativeTaming.Permitted(species);
            Button(Texts.T("Apprivoisement par nourriture", "Food taming") + (foodExpanded ? " ▾" : " ▸"),
                () => foodExpanded = !foodExpanded);
            if (foodExpanded) DrawDiet();
            editedRules.breeding = Permission(Texts.T("Reproduction", "Breeding"), editedRules.breeding);
            int packLimit = MountAdministration.PackLimit(species);
            using (new GUILayout.HorizontalScope())
            {
                GUILayout.Label(Texts.T("Paires de sacoches par défaut à la création", "Default pairs on test spawns"));
                // The range includes the stored value even when it exceeds the current pack limit,
                // so it stays selectable.
                int maximumPairs = Math.Max(packLimit, editedRules.spawnPairs);
                editedRules.spawnPairs = GUILayout.Toolbar(editedRules.spawnPairs, Enumerable.Range(0, maximumPairs + 1).Select(n => n.ToString()).ToArray());
            }
            editedRules.riding = Permission(Texts.T("Monte", "Riding"), editedRules.riding);
            // A complete rule needs 1 to 604800 seconds and 1 to 64 foods.
            bool rulesComplete = int.TryParse(secondsText, out int seconds) && seconds >= 1 && seconds <= 604800 &&
                diet.Count > 0 && diet.Count <= 64;
            // Inherit stores no food rule. Forbid keeps the diet and seconds only when complete,
            // or else stores an empty list and zero.
            editedRules.food = dietMode == 0 ? null : dietMode == 2
                ? new NaturalFoodRule { disabled = true, foods = rulesComplete ? string.Join(",", diet) : "", seconds = rulesComplete ? seconds : 0 }
                : new NaturalFoodRule { foods = string.Join(",", diet), seconds = seconds };
            // Saving needs an edit, and test spawning further down needs the opposite, so unsaved
            // rules block spawning.
            bool changed = !savedRules.Same(editedRules);
            GUI.enabled = !pending && changed && (dietMode != 1 || rulesComplete) && AdministrativeTaming.Permitted(species);
            Button(Texts.T("Enregistrer cette règle serveur","Save this server rule"),
                () => Request("speciesRules", PresetJson.ToJson(new AdminSpeciesEdit{previous=savedRules,replacement=editedRules})));
            if (dietMode == 1 && !rulesComplete)
                GUILayout.Label(Texts.T("Indiquer au moins une nourriture et une durée de 1 à 604800 secondes.", "Enter at least one food and a duration from 1 to 604800 seconds."));
            GUI.enabled = !pending && packLimit > 0;
            bool returnPacks = GUILayout.Toggle(spawnPacks > 0, Texts.T("Créer avec des sacoches", "Spawn with saddlebags"));
            // Turning the toggle on from 0 gives at least one pair. With packLimit 2, Max(1,
            // Min(2, 0)) = 1, which the toolbar shows as its first button, "1".
            spawnPacks = returnPacks ? Math.Max(1, Math.Min(packLimit, spawnPacks)) : 0;
            if (returnPacks && packLimit > 0)
                spawnPacks = 1 + GUILayout.Toolbar(spawnPacks - 1, Enumerable.Range(1, packLimit).Select(n => n.ToString()).ToArray());
            SexMode mode = AnimalSexState.SpeciesMode(species);
            GUI.enabled = !pending && mode == SexMode.MaleFemale && species != "Deer";
            string[] choices = { "Automatic", "Male", "Female" };
            int nextChoice = GUILayout.Toolbar(Math.Max(0, Array.IndexOf(choices, spawnSex)), new[]{ Texts.T("Aléatoire","Random"), Texts.T("Masculin","Male"), Texts.T("Féminin","Female")});
            // When the toolbar is disabled, the choice falls back to "Automatic" rather than
            // keeping a stale sex.
            spawnSex = GUI.enabled ? choices[nextChoice] : "Automatic";
            GUI.enabled = !pending && !changed && AdministrativeTaming.CanTame(species);
            Button(Texts.T("Créer un animal de test apprivoisé","Create a tamed test animal"), () => Request("spawn"));
        }
        /// <summary>
        /// Edits the allowed diet in allow mode only: removal buttons, a searchable item picker and
        /// the base duration field.
        /// </summary>
        void DrawDiet()
        {
            dietMode = GUILayout.Toolbar(dietMode, new[] { Texts.T("Hériter", "Inherit"), Texts.T("Autoriser", "Allow"), Texts.T("Interdire", "Forbid") });
            if (dietMode != 1) return;
            // The loop walks a copy, and removals are deferred through action, so the list does
            // not change while it is drawn.
            foreach (string id in diet.ToList())
            {
                GameObject prefab = ObjectDB.instance.GetItemPrefab(id);
                ItemDrop item = prefab ? prefab.GetComponent<ItemDrop>() : null;
                using (new GUILayout.HorizontalScope())
                {
                    GUILayout.Label(item ? Texts.L(item.m_itemData.m_shared.m_name) + " [" + id + "]" : id);
                    if (GUILayout.Button("×", GUILayout.Width(38))) action = () => { diet.Remove(id); filter = null; };
                }
            }
            Button(Texts.T("Ajouter une nourriture", "Add a food") + (foodPicker ? " ▾" : " ▸"), () => foodPicker = !foodPicker);
            if (foodPicker)
            {
                // The item list is rebuilt when the ObjectDB instance or the language changes,
                // because labels are translated names.
                if (itemDb != ObjectDB.instance || itemLanguage != Texts.Language)
                {
                    itemDb = ObjectDB.instance; itemLanguage = Texts.Language; filter = null;
                    itemChoices = itemDb.m_items.Where(p => p && MountBridgeRules.Prefab(p.name))
                        .Select(p => p.GetComponent<ItemDrop>()).Where(i => i && i.m_itemData?.m_shared != null)
                        .Select(i => (i.gameObject.name, Texts.L(i.m_itemData.m_shared.m_name) + " [" + i.gameObject.name + "]"))
                        .OrderBy(i => i.Item2, StringComparer.CurrentCultureIgnoreCase).ToArray();
                }
                GUILayout.Label(Texts.T("Rechercher un objet", "Find an item"));
                string search = GUILayout.TextField(foodSearch, 80);
                if (search != foodSearch) { foodSearch = search; itemScroll = Vector2.zero; }
                // Refiltered only when the search or the diet changes. Items already in the diet
                // are left out.
                if (filter != search) { filter = search; available = itemChoices.Where(i => !diet.Contains(i.Item1) && i.Item2.IndexOf(search, StringComparison.CurrentCultureIgnoreCase) >= 0).ToArray(); }
                // This fixed 30 px pitch gives dependable offsets for ScrollViewScope.
                using (var foodScroll = new GUILayout.ScrollViewScope(itemScroll, false, true, GUILayout.Height(150)))
                {
                    itemScroll = foodScroll.scrollPosition;
                    // Rows are drawn on a 30 px pitch, 7 at a time, with spacers keeping the full
                    // scroll height. At scroll y 95, first = 3, last = 10, with 90 px of space
                    // above.
                    int first = Math.Max(0, Math.Min(available.Length, Mathf.FloorToInt(itemScroll.y / 30f)));
                    int last = Math.Min(available.Length, first + 7);
                    GUILayout.Space(30f * first);
                    for (int i = first; i < last; i++)
                    {
                        var choice = available[i];
                        if (GUILayout.Button(choice.Item2, GUILayout.Height(28))) action = () =>
                        {
                            // Checked again at click time, so the 64 limit and duplicates hold
                            // even if the list is stale.
                            if (diet.Count < 64 && !diet.Contains(choice.Item1)) { diet.Add(choice.Item1); filter = null; }
                        };
                    }
                    GUILayout.Space(30f * (available.Length - last));
                }
            }
            GUILayout.Label(Texts.T("Durée de base en secondes", "Base taming time in seconds")); secondsText = GUILayout.TextField(secondsText, 8);
        }
    }
}
