/*
 * Runs the in-game panel for choosing, editing, saving, sharing and applying mount placement
 * presets, plus read-only bear lineage views. Update polls the hotkeys and auto-closes the panel
 * when its context disappears. It also runs the single action that GUI buttons queued in uiAction,
 * so state changes happen outside the immediate-mode GUI pass. OnGUI scales and draws either the
 * main window or the family-tree window. Edits go into draft and are compared against saved to
 * compute Dirty, and Switch routes context changes through an unsaved-changes prompt. Server
 * writes and apply requests set pending until Completed, ObserveApplied or a 12-second timeout
 * clears it, and contextSerial discards replies from a context that has since changed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace RenteNo
{
    /// <summary>
    /// Single component added by Create and reached through the static instance field; all panel
    /// state lives in its fields and is reset by Open, Close and OnDisable.
    /// </summary>
    internal sealed class MountPanel : MonoBehaviour
    {
        /// <summary>
        /// &amp;&amp; binds tighter than ||, so this is (instance alive &amp;&amp; ownsInput) ||
        /// wizard open. Because ownsInput stays true after Close until Update releases the block,
        /// Blocked remains true for at least 0.15 s after the panel disappears.
        /// </summary>
        internal static bool Blocked => (bool)instance && instance.ownsInput || MountWizard.Blocked;
        internal static bool SuppressPause => Blocked;
        private static MountPanel instance;
        /// <summary>
        /// Delegate to the player's non-public TakeInput method, built once through Harmony's
        /// AccessTools; opening the panel and the admin toggle both require it to return true when
        /// the panel is closed.
        /// </summary>
        private static readonly Func<Player, bool>
            TakeInput = AccessTools.MethodDelegate<Func<Player, bool>>(AccessTools.Method(typeof(Player), "TakeInput"));
        private readonly PlacementControls packsEditor = new PlacementControls();
        private readonly PresetTransferPanel transfer = new PresetTransferPanel();
        private readonly PresetClicks presetClicks = new PresetClicks();
        private readonly AnimalMapPanel animalMap = new AnimalMapPanel();
        /// <summary>
        /// Text drafts for the numeric fields, keyed like "model.pos.x" or "scale.z". It is cleared
        /// whenever draft is replaced or an anchor changes, so typed text is never committed
        /// against values it was not typed for.
        /// </summary>
        private readonly Dictionary<string, NumericDraft> numeric = new Dictionary<string, NumericDraft>();
        /// <summary>
        /// ownsInput records that this component called GUIManager.BlockInput(true) and must
        /// release it; closing means the unsaved-changes prompt is showing with switchAction
        /// waiting.
        /// </summary>
        private bool speciesMenu, copyMenu, mapMenu, open, ownsInput, closing, pending, pendingApplication, serverSource, uiScaleDirty, wasMounted, saddleMenu;
        /// <summary>
        /// All three are compared with Time.unscaledTime, so pausing or time scaling does not
        /// stretch the input-release delay, the apply timeout or the nearby refresh interval.
        /// </summary>
        private float unblockAt, requestedAt, nextNearby;
        /// <summary>
        /// Slider value held back until no control is hot, so the GUI scale matrix does not change
        /// while the user is still dragging the slider.
        /// </summary>
        private float? pendingUiScale;
        private MountPlacement selected;
        private Character geneticTarget, geneticMate;
        private bool geneticDetails, familyMenu;
        private Character familyTarget;
        private BearGenes previewParentA, previewParentB;
        private double[] previewChances;
        /// <summary>
        /// saved is the baseline copy that Dirty compares draft against; both are null while the
        /// panel is closed.
        /// </summary>
        private PlacementPreset draft, saved;
        private float noticeUntil;
        /// <summary>
        /// contextSerial is incremented on every Load, Close and OnDisable; apply callbacks capture
        /// it and do nothing if it has changed. lastMoveFrame limits +/− button movement to one
        /// step per frame.
        /// </summary>
        private int libraryTab, tab, lastMoveFrame, contextSerial;
        /// <summary>
        /// Target and expected placement of an accepted apply request; ObserveApplied clears them
        /// once the synchronized state on the animal matches.
        /// </summary>
        private MountPlacement appliedTarget;
        private PlacementPreset appliedExpected;
        /// <summary>
        /// True when the running apply came from a personal save, so completion must also run Saved
        /// and any deferred afterSave.
        /// </summary>
        private bool savedApplication;
        private Vector2 scroll, listScroll;
        /// <summary>
        /// confirmation is the action waiting for Confirm; afterSave runs after a successful save;
        /// switchAction is the change deferred by the unsaved prompt; sharedDone runs when a server
        /// change succeeds; uiAction is the one action queued by a GUI button for the next Update.
        /// </summary>
        private Action confirmation, afterSave, switchAction, sharedDone, uiAction;
        /// <summary>
        /// 0 hides the lower menus, 1 shows Manage, 2 shows Share and 3 shows Server
        /// administration; each button toggles its own value back to 0.
        /// </summary>
        private int menu;
        /// <summary>
        /// Registry scope captured in Open; Update closes the panel if MountRegistry.Scope changes,
        /// and ObserveApplied ignores synchronized records from another scope.
        /// </summary>
        private string openedScope = "";
        private bool proportions = true;
        private float displayedUiScale = 1f;
        private Character[] nearby = Array.Empty<Character>();
        private Rect familyWindow = new Rect(20, 20, 1240, 850);
        private readonly FamilyTreeView familyTree = new FamilyTreeView();
        private Character[] geneticNearby = Array.Empty<Character>();
        private double[] previewWeights = Array.Empty<double>();
        private string style = "classic", species = "Bjorn", presetId = "", presetName = "Mon preset", savedName = "", status = "", notice = "", importFile = "";
        private Rect window = new Rect(20, 20, 830, 780);
        private string confirmationText = "";

        /// <summary>
        /// Dirty only when both draft and saved exist. It covers placement changes, a renamed
        /// preset, numeric text typed but not yet committed, and pannier editor changes. For
        /// example, typing "2.5" without pressing Enter already counts as unsaved.
        /// </summary>
        private bool Dirty => draft != null && saved != null && (!draft.Same(saved) || presetName != savedName ||
                              numeric.Values.Any(n => n.Dirty) ||
                              packsEditor.Dirty);

        internal static void Create()
        {
            // Hooks the library's server-reply callback to this instance, so catalogue writes and
            // deletes report back through Completed.
            instance = Plugin.Instance.gameObject.AddComponent<MountPanel>();
            PresetLibrary.Completed = instance.Completed;
        }

        private void Update()
        {
            // The transfer panel ticks every frame whether or not this panel is open.
            transfer.Tick();
            if (open && pendingUiScale != null && GUIUtility.hotControl == 0) ApplyUiScale();
            // The action is taken and cleared before it runs, so it can queue another action
            // without that one being lost. An exception only sets the status line and is logged,
            // and the panel stays open.
            if (uiAction != null)
            {
                Action action = uiAction;
                uiAction = null;
                try { action(); }
                catch (Exception ex)
                {
                    status = Texts.T("Opération refusée : ", "Operation refused: ") + ex.Message;
                    Plugin.Error("Preset action preserved: " + ex);
                }
            }
            // The admin key is checked first and returns, so one frame never processes both
            // hotkeys.
            if (Plugin.AdminEditorKey.Value.IsDown())
            {
                // The admin key is ignored while a text field has keyboard focus. It is also
                // ignored unless the panel or wizard is open or the player can currently take
                // input.
                if (GUIUtility.keyboardControl == 0 && (open || MountWizard.Blocked ||
                    (Player.m_localPlayer && TakeInput(Player.m_localPlayer))))
                {
                    if (SynchronizationAccess.Admin)
                    {
                        // Opening the wizard closes this panel directly, without the unsaved
                        // prompt, and clears ownsInput without calling BlockInput(false) itself.
                        if (open) { Close(); ownsInput = false; }
                        MountWizard.Toggle();
                    }
                }
                return;
            }
            if (Plugin.EditorKey.Value.IsDown())
            {
                // Order matters: the editor key first closes the wizard, then asks to close an
                // open panel, and only then tries to open. Opening needs a local player,
                // synchronized config and registry, and a player able to take input.
                if (MountWizard.Blocked) { MountWizard.Toggle(); return; }
                else if (open) RequestClose();
                else if (!Player.m_localPlayer)
                    Notice(Texts.T("Entrer dans un monde pour ouvrir les presets.", "Enter a world to open presets."));
                else if (!Plugin.ConfigReady || !MountRegistry.Ready)
                    Notice(Texts.T("Configuration en cours de synchronisation.", "Configuration is synchronizing."));
                else if (TakeInput(Player.m_localPlayer)) Open();
            }
            if (!open)
            {
                // While closed, the input block is released only after unblockAt and once no
                // close-related key or action button is held. This keeps the key press that closed
                // the panel from reaching the game.
                if (ownsInput && Time.unscaledTime >= unblockAt && !Held())
                {
                    GUIManager.BlockInput(false);
                    ownsInput = false;
                }
                return;
            }
            animalMap.Tick();
            // Auto-close when the player is gone or dead, when config or registry stops being
            // ready, when the world scope changes, or when the panel was opened mounted and the
            // player is no longer on a Sadle. Close skips the unsaved prompt, so the draft is
            // discarded.
            if (!Player.m_localPlayer ||
                Player.m_localPlayer.IsDead() || !Plugin.ConfigReady || !MountRegistry.Ready ||
                openedScope != MountRegistry.Scope ||
                wasMounted && !(Player.m_localPlayer.GetDoodadController() is Sadle))
            {
                Close();
                return;
            }
            // A selected animal that was destroyed, died or became untamed loses its preview entry
            // and the selection, so later previews and applies find no target.
            if (selected && (!selected.Animal || selected.Animal.IsDead() || !selected.Animal.IsTamed()))
            {
                MountPlacement.Previews.Remove(selected.GetInstanceID());
                selected = null;
            }
            // Nearby lists are rebuilt at most every 2 seconds of real time, not every frame.
            if (Time.unscaledTime >= nextNearby)
            {
                nextNearby = Time.unscaledTime + 2f;
                RefreshNearby();
            }
            // Polled every frame, because an apply completes only when the networked state
            // reflects it, not when the request is accepted.
            ObserveApplied();
            // After 12 s without a reply, all waiting state is dropped, including a deferred
            // afterSave. The local preview and any personal save already written remain.
            if (pending && Time.unscaledTime - requestedAt > 12f)
            {
                pending = pendingApplication = false;
                appliedTarget = null;
                appliedExpected = null;
                afterSave = null;
                status = Texts.T(
                    "Réponse serveur non reçue ; aperçu et preset personnel conservés.",
                    "No server reply; preview and personal preset retained.");
            }
        }

        /// <summary>
        /// Keys and buttons that could have closed the panel; input is handed back to the game only
        /// once all of them are released.
        /// </summary>
        private static bool Held() => ZInput.GetKey(KeyCode.Escape, false) ||
                                                         ZInput.GetButton("Attack") ||
                                                         ZInput.GetButton("Block") ||
                                                         ZInput.GetButton("SecondaryAttack") ||
                                                         ZInput.GetButton("Jump") || ZInput.GetButton("Use");

        /// <summary>
        /// Each open resets the session and chooses the animal to edit. A mounted, supported Sadle
        /// comes first, then a hovered tamed animal from the nearby list. A species the server does
        /// not allow falls back to the first registered one.
        /// </summary>
        private void Open()
        {
            presetClicks.Clear();
            openedScope = MountRegistry.Scope;
            displayedUiScale = PresetLibrary.Personal.uiScale;
            pendingUiScale = null;
            RefreshNearby();
            open = true;
            // Resets prompts and menus left over from the last session; Close also clears most of
            // these, but Update's admin path can close without them all being reset.
            closing = pending = saddleMenu = mapMenu = false;
            confirmation = sharedDone = afterSave = switchAction = null;
            // BlockInput(true) is called only if not already owned, which happens when the panel
            // reopens before Update released the previous block.
            if (!ownsInput)
            {
                GUIManager.BlockInput(true);
                ownsInput = true;
            }
            selected = null;
            geneticMate = geneticTarget = null;
            geneticDetails = familyMenu = false;
            // Recorded so Update can close the panel when the player dismounts during this
            // session.
            wasMounted = Player.m_localPlayer.GetDoodadController() is Sadle;
            // Bind is called on any mounted Sadle, supported or not, and its returned object, when
            // not null, has Cancel called before editing begins.
            if (Player.m_localPlayer.GetDoodadController() is Sadle existing) MountCharge.Bind(existing)?.Cancel();
            if (Player.m_localPlayer.GetDoodadController() is Sadle mounted && MountCapabilities.Supported(mounted.GetCharacter()))
            {
                CommonMountInput.Controller(mounted)?.Clear();
                selected = MountPlacement.Bind(mounted.GetCharacter());
                species = selected.Species; style = selected.Style;
            }
            if (!selected)
            {
                GameObject hover = Player.m_localPlayer.GetHoverObject();
                Character hovered = hover ? hover.GetComponentInParent<Character>() : null;
                // A hovered bear becomes the lineage target and forces the species to Bjorn even
                // if it is not selectable. If it is also in nearby, the next line selects it and
                // takes its real species and style.
                if (hovered && BearGenetics.IsBear(hovered)) { geneticTarget = hovered; species = "Bjorn"; }
                if (hovered && nearby.Contains(hovered)) { selected = MountPlacement.Bind(hovered); species = selected.Species; style = selected.Style; }
            }
            if (!MountRegistry.Allowed(species))
            {
                // With no registered species the value is "". Bjorn and Lox start on "classic" and
                // every other species on "native", the same rule used by the species menu.
                species = MountRegistry.Species.FirstOrDefault()?.prefab ?? "";
                style = species == "Bjorn" || species == "Lox" ? "classic" : "native";
            }
            LoadPreferred();
            animalMap.Tick();
            // The window returns to its default position and size on every open; OnGUI then
            // shrinks it to fit the scaled screen.
            window = new Rect(20, 20, 830, 780);
        }

        private void RefreshNearby()
        {
            // Living characters within 25 units of the player, nearest first; this list is
            // computed once and filtered twice.
            Character[] cached = Player.m_localPlayer
                ? Character.GetAllCharacters().Where(c => !c.IsDead() && Vector3.Distance(c.transform.position, Player.m_localPlayer.transform.position) < 25).OrderBy(c => Vector3.Distance(c.transform.position, Player.m_localPlayer.transform.position)).ToArray()
                : Array.Empty<Character>();
            // Selectable mounts must be an allowed prefab, supported and tamed; genetics
            // candidates are any bear in range, wild or tame.
            nearby = cached.Where(c => MountRegistry.Allowed(Utils.GetPrefabName(c.gameObject)) && MountCapabilities.Supported(c) && c.IsTamed()).ToArray();
            geneticNearby = cached.Where(BearGenetics.IsBear).ToArray();
        }

        private void Close()
        {
            presetClicks.Clear();
            // A slider value still waiting for mouse release is applied first, so closing mid-drag
            // keeps it.
            ApplyUiScale();
            // UI scale and theme changes are written to disk only here. On failure uiScaleDirty
            // stays true, so the next close tries again.
            if (uiScaleDirty && PresetLibrary.PersonalReady)
            {
                try { PresetLibrary.SavePersonal(); uiScaleDirty = false; }
                catch (Exception slider) { Plugin.Error("UI scale save failed; original preserved: " + slider.Message); }
            }
            // Clears every preview entry, not only the selected animal's, so all mounts fall back
            // to their synchronized placement.
            MountPlacement.Previews.Clear();
            numeric.Clear();
            packsEditor.Clear();
            draft = saved = null;
            selected = null;
            // Increments the serial so apply callbacks still in flight from this session are
            // ignored.
            contextSerial++;
            appliedTarget = null;
            appliedExpected = null;
            pendingApplication = false;
            open = closing = pending = familyMenu = false;
            familyTarget = null;
            confirmation = afterSave = switchAction = sharedDone = uiAction = null;
            // Close does not release the input block; it sets the earliest time Update may do so.
            unblockAt = Time.unscaledTime + 0.15f;
        }

        /// <summary>
        /// Unlike Close, disabling releases the input block immediately, since Update will no
        /// longer run to do it later.
        /// </summary>
        private void OnDisable()
        {
            MountPlacement.Previews.Clear();
            contextSerial++;
            appliedTarget = null;
            appliedExpected = null;
            pending = pendingApplication = false;
            if (ownsInput) GUIManager.BlockInput(false);
            ownsInput = open = false;
        }

        /// <summary>
        /// Writes the new scale into the in-memory personal settings and marks them for saving; the
        /// file is written in Close.
        /// </summary>
        private void ApplyUiScale()
        {
            if (pendingUiScale == null) return;
            displayedUiScale = PresetLibrary.Personal.uiScale = pendingUiScale.Value;
            pendingUiScale = null;
            uiScaleDirty = true;
        }

        private void RequestClose() => Switch(Close);

        /// <summary>
        /// With unsaved changes the action is deferred into switchAction and the footer prompt
        /// appears. The map view is left so that prompt is visible. Without changes the action runs
        /// at once.
        /// </summary>
        private void Switch(Action action)
        {
            if (Dirty) { mapMenu = false; closing = true; switchAction = action; }
            else action();
        }

        /// <summary>
        /// Static so it can be called through the instance. The text appears in the closed-panel
        /// box for 6 seconds, in the log, and as a centre-screen message.
        /// </summary>
        private static void Notice(string text)
        {
            instance.notice = text;
            instance.noticeUntil = Time.unscaledTime + 6;
            Plugin.Info("CALIBRATION " + text);
            if (MessageHud.instance) MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, text, 0, null, false, true);
        }

        /// <summary>
        /// Replaces the whole editing context. A record with scaleFormat 0 needs a ready selected
        /// mount of the same species to convert its scale; without one the load is refused and the
        /// current draft kept.
        /// </summary>
        private void Load(PresetRecord r, bool server)
        {
            if (r != null && r.scaleFormat == 0 && (!selected || selected.Species != r.species || !selected.Ready()))
            {
                status = Texts.T(
                    "Charger une référence Bjorn avec selle pour convertir ce preset historique sans perdre son échelle.",
                    "Load a saddled Bjorn reference to convert this legacy preset without losing its scale.");
                return;
            }
            MountPlacement.Previews.Clear();
            numeric.Clear();
            packsEditor.Clear();
            contextSerial++;
            serverSource = server;
            presetId = r?.id ?? "";
            presetName = r?.name ?? Texts.T("Mon preset", "My preset");
            species = r?.species ?? species;
            style = r?.style ?? style;
            // A record is converted using the selected mount's reference scale, or Vector3.one
            // without a selection. A null record yields the automatic fit of a ready selected
            // mount, or an empty preset with only the style set.
            draft = r != null ? PresetLibrary.Placement(r, selected ? selected.ReferenceScale : Vector3.one)
                : !selected || !selected.Ready() ? new PlacementPreset { Style = style }
                : selected.Automatic();
            saved = draft.Copy();
            savedName = presetName;
            status = "";
            // A disabled draft whose offsets are all zero and scale is one carries no placement.
            // With a ready mount it is replaced by the mount's captured native pose, so editing
            // starts from what the mount currently shows. saved is recopied so this does not count
            // as a change.
            if (draft is
                { Enabled: false, Position: var zeroPosition, Rotation: var zeroRotation, Seat: var zeroSeat,
                    SeatRotation: var zeroSeatRotation, Scale: var identityScale
                } &&
                zeroPosition == Vector3.zero && zeroRotation == Vector3.zero &&
                zeroSeat == Vector3.zero && zeroSeatRotation == Vector3.zero &&
                identityScale == Vector3.one && selected && selected.Ready())
            { draft = selected.CaptureNative(); draft.Style = style; saved = draft.Copy(); }
        }

        /// <summary>
        /// A source of the same species and style loads as-is. Otherwise transfer.Copy fits it onto
        /// a reference pose built from the current draft, and the result loads as a personal draft
        /// with no id, so saving creates a new record.
        /// </summary>
        private void LoadSource(PresetRecord source, bool server)
        {
            if (source.species == species && source.style == style)
            {
                Load(source, server);
                return;
            }
            PresetRecord referencePose = PresetLibrary.Record(species, draft ?? new PlacementPreset { Style = style }, presetName);
            PresetRecord fitted = transfer.Copy(source, referencePose);
            Load(fitted, false);
            presetId = "";
            status = Texts.T("Copie indépendante depuis ", "Independent copy from ") + StyleNames.Name(source.style) + " · " + source.name + Texts.T(" ; selle équipée conservée.", "; equipped saddle retained.");
        }

        private void ChoosePreset(PresetRecord record, bool shared)
        {
            // The click is registered before Switch, so it counts even if loading waits behind the
            // unsaved prompt. When Click returns true the load is followed by Preview; the library
            // tooltip presents this as a double-click.
            bool preview = presetClicks.Click(PresetRules.Reference(shared, record.id), Time.unscaledTime);
            Switch(() => { LoadSource(record, shared); if (preview) Preview(); });
        }

        private void Select(MountPlacement p)
        {
            // Selecting a mount reloads its preferred preset. The warning is set after
            // LoadPreferred because Load clears status.
            selected = p; species = p.Species; style = p.Style; LoadPreferred();
            if (!p.Ready() || !p.Animal.GetComponent<Tameable>().m_saddle.isActiveAndEnabled)
                status = Texts.T("Équiper la selle pour prévisualiser et mesurer.", "Equip a saddle to preview and measure.");
        }

        /// <summary>
        /// Here the local selected is the preset record and shadows the MountPlacement field. A
        /// missing choice, or one starting with "server:", loads as a server preset, falling back
        /// to the species/style default.
        /// </summary>
        private void LoadPreferred()
        {
            PresetRecord selected = PresetLibrary.Selected(species, style);
            bool shared = selected == null || PresetLibrary.Choice(species, style).StartsWith("server:", StringComparison.Ordinal);
            Load(selected ?? PresetLibrary.Default(species, style), shared);
            // A personal choice switches the library to the My presets tab so its entry is
            // visible.
            if (selected != null && !shared) libraryTab = 1;
        }

        private void Preview()
        {
            // Previews need a ready selected mount wearing the current style; without one the
            // draft stays editable but nothing is shown.
            if (!selected || !selected.Ready() || selected.Style != style)
            { status = Texts.T("Aucun aperçu : sélectionner une monture équipée du style choisi. Le preset reste modifiable.", "No preview: select a mount wearing the chosen style. You can still edit the preset."); return; }
            if (draft == null || !draft.Valid()) return;
            Sadle preview = selected.Animal.GetComponent<Tameable>().m_saddle;
            // While the player rides this saddle, a seat that fails RiderSafe is refused, as is
            // any preview on a saddle another player occupies.
            if (Player.m_localPlayer.GetDoodadController() == preview && !selected.RiderSafe(draft))
            { status = Texts.T("Point d’assise hors de la distance d’accès native : aperçu monté refusé.", "Seat exceeds native access distance: mounted preview refused."); return; }
            if (preview.HaveValidUser() && Player.m_localPlayer.GetDoodadController() != preview)
            { status = Texts.T("Cette monture est chevauchée par un autre joueur ; aperçu personnel refusé.", "Another player rides this mount; personal preview refused."); return; }
            // A copy is stored so later draft edits do not change the preview until Preview runs
            // again; Apply then reapplies the mount.
            MountPlacement.Previews[selected.GetInstanceID()] = draft.Copy();
            selected.Apply();
        }

        private void Completed(bool success, string code)
        {
            // Replies are ignored when closed, when nothing is pending, or during an animal apply,
            // which reports through PlacementAuthority's callback instead.
            if (!open || !pending || pendingApplication) return;
            pending = false;
            status = success
                ? Texts.T("Catalogue serveur enregistré et synchronisé.", "Server catalogue saved and synchronized.")
                : Texts.T("Écriture refusée : droits, conflit de version, défaut protégé ou valeurs invalides. Recharger la liste.", "Write refused: access, revision conflict, protected default or invalid values. Reload the list.");
            // sharedDone is taken and cleared before it runs, so it runs once; a failure discards
            // both sharedDone and any deferred afterSave.
            if (!success) { afterSave = null; sharedDone = null; }
            else { Action done = sharedDone; sharedDone = null; done?.Invoke(); }
        }

        /// <summary>
        /// Marks the draft as the saved baseline, dismisses the unsaved prompt, then runs afterSave
        /// once. When the user chose Save in that prompt, this is the deferred close or switch.
        /// </summary>
        private void Saved()
        {
            saved = draft.Copy(); savedName = presetName; closing = false;
            Action after = afterSave; afterSave = null; after?.Invoke();
        }

        private bool ApplyRecord(PresetRecord record, bool savedPreset)
        {
            // The target and serial are captured now. The callback does nothing if the panel
            // closed, the context changed, the mount was destroyed or another mount was selected.
            MountPlacement target = selected;
            if (!target || !target.Ready() || target.Style != record.style) return false;
            int serial = contextSerial;
            pending = pendingApplication = true;
            requestedAt = Time.unscaledTime;
            savedApplication = savedPreset;
            // The string argument is "personal: " plus the name for saved presets and "F9"
            // otherwise. A false return means the request was not sent, and the waiting state is
            // undone below.
            bool accepted = PlacementAuthority.Apply(target, record, savedPreset ? "personal: " + record.name : "F9", (okay, text) =>
            {
                if (!open || contextSerial != serial || !target || selected != target) return;
                if (!okay)
                {
                    pending = pendingApplication = false; afterSave = null;
                    status = text + Texts.T(" Aperçu conservé.", " Preview retained.");
                    return;
                }
                // Acceptance only records what to wait for; completion happens when ObserveApplied
                // sees matching synchronized state, checked immediately in case it already
                // matches.
                appliedTarget = target; appliedExpected = PresetLibrary.Placement(record, target.ReferenceScale);
                status = Texts.T("Placement accepté ; attente de l’état synchronisé…", "Placement accepted; waiting for synchronized state…");
                ObserveApplied();
            });
            if (!accepted) { pending = pendingApplication = false; afterSave = null; }
            return accepted;
        }

        /// <summary>
        /// Completes an accepted apply once the networked record matches the scope opened with, the
        /// target's species and style, and the expected placement after both are converted with the
        /// same reference scale.
        /// </summary>
        private void ObserveApplied()
        {
            if (!pendingApplication || !appliedTarget || appliedExpected == null) return;
            ZNetView zView = appliedTarget.GetComponent<ZNetView>();
            if (!zView || !zView.IsValid()) return;
            ActivePlacementRecord saddle = PlacementAuthority.Read(zView.GetZDO());
            if (saddle == null || saddle.scope != openedScope || saddle.species != appliedTarget.Species || saddle.style != appliedTarget.Style ||
                !PresetLibrary.Placement(saddle.placement, appliedTarget.ReferenceScale).Same(appliedExpected)) return;
            // The preview is removed before Apply so the mount shows the synchronized placement,
            // not the local preview.
            MountPlacement.Previews.Remove(appliedTarget.GetInstanceID());
            appliedTarget.Apply();
            appliedTarget = null; appliedExpected = null; pending = pendingApplication = false;
            status = savedApplication
                ? Texts.T("Preset personnel enregistré et placement de cet animal synchronisé.", "Personal preset saved and this animal's placement synchronized.")
                : Texts.T("Placement de cet animal synchronisé.", "This animal's placement synchronized.");
            // For personal saves, Saved runs only now, which is when a save-then-close from the
            // unsaved prompt finally closes.
            if (savedApplication) Saved();
        }

        private void Save(bool shared)
        {
            // Text typed into numeric fields is committed first; an invalid field cancels the
            // save.
            if (!CommitAll() || draft == null) return;
            // The current id is reused only when saving back to the library it came from. A server
            // preset saved personally gets a null id and becomes a new record.
            PresetRecord record = PresetLibrary.Record(species, draft, presetName.Trim(),
                string.IsNullOrEmpty(presetId) || shared != serverSource ? null : presetId);
            if (!PresetRules.Valid(record)) { status = Texts.T("Nom de 1 à 64 caractères et valeurs valides requis.", "A 1..64 character name and valid values are required."); return; }
            // Anchors are checked only when the selected mount can show this style; without such a
            // mount the save skips that check.
            if (selected && selected.Ready() && selected.Style == style && !selected.AnchorsValid(record))
            { status = Texts.T("Une attache est introuvable ; corriger le placement avant de sauvegarder.", "An attachment is missing; correct the placement before saving."); return; }
            List<PresetRecord> library = shared ? PresetLibrary.Server?.presets : PresetLibrary.Personal.presets;
            // A match is a preset of the same species with the same id, or with the same style and
            // a case-insensitive equal name. For example, saving "trail" when "Trail" exists for
            // this style asks to overwrite it.
            PresetRecord existing = library?.FirstOrDefault(r => r.species == species && (r.id == record.id || r.style == style && r.name.Equals(record.name, StringComparison.OrdinalIgnoreCase)));
            Action write = () =>
            {
                // Overwriting adopts the existing record's id, so the library replaces that entry
                // instead of adding a same-named one.
                if (existing != null) record.id = existing.id;
                try
                {
                    if (shared)
                    {
                        // Server saves only send the change; Saved runs through sharedDone when
                        // Completed reports success.
                        presetId = record.id; serverSource = true; pending = true;
                        sharedDone = Saved; requestedAt = Time.unscaledTime;
                        PresetLibrary.Change("upsert", record, record.id, species);
                    }
                    else
                    {
                        // Personal saves are written immediately and the baseline updated. With a
                        // matching mount selected, the preset is previewed and applied, and the
                        // final Saved waits for the synchronized state.
                        PresetLibrary.Save(record, true);
                        presetId = record.id; serverSource = false; libraryTab = 1; saved = draft.Copy(); savedName = presetName; closing = false;
                        if (selected && selected.Ready() && selected.Style == style)
                        {
                            Preview();
                            // If the apply cannot be sent, ApplyRecord clears afterSave and
                            // closing is already false, so a deferred close or switch does not
                            // run.
                            if (!ApplyRecord(record, true))
                                status = Texts.T(
                                    "Preset personnel enregistré ; application indisponible, aperçu conservé. Utiliser Appliquer à cet animal.",
                                    "Personal preset saved; applying is unavailable, preview retained. Use Apply to this animal.");
                        }
                        else
                        {
                            status = Texts.T("Preset personnel enregistré pour cette variante de ", "Personal preset saved for this style of ") + species + Texts.T(", dans ce monde.", ", in this world.");
                            Saved();
                        }
                    }
                }
                catch (Exception ex)
                { status = Texts.T("Échec d’enregistrement : ", "Save failed: ") + ex.Message; pending = false; afterSave = null; }
            };
            if (existing != null) Confirm(Texts.T("Écraser ce preset ? ", "Overwrite this preset? ") + existing.name, write);
            else write();
        }

        /// <summary>
        /// Only stores the text and action; the footer shows them, and Escape or Cancel clears them
        /// together with afterSave.
        /// </summary>
        private void Confirm(string message, Action action)
        {
            confirmationText = message;
            confirmation = action;
        }

        private void OnGUI()
        {
            // While closed, only a recent Notice is drawn, for 6 seconds after it was set.
            if (!open)
            {
                if (Time.unscaledTime < noticeUntil)
                    GUI.Box(new Rect(20, 40, 650, 70), "RenteNo " + Plugin.LoadedVersion + "\n" + notice);
                return;
            }
            // Escape is handled innermost first. It closes the family view, cancels a numeric
            // field being edited, dismisses a confirmation, dismisses the unsaved prompt, or
            // closes the saddle list. Otherwise it requests closing, and the event is used so it
            // goes no further.
            if (Event.current.type == EventType.KeyDown && Event.current.keyCode == KeyCode.Escape)
            {
                string focused = GUI.GetNameOfFocusedControl();
                if (familyMenu) uiAction = () => familyMenu = false;
                else if (numeric.TryGetValue(focused, out NumericDraft edited) && edited.Editing)
                { edited.Cancel(Value(focused)); GUI.FocusControl(""); }
                else if (confirmation != null) { confirmation = null; afterSave = null; }
                else if (closing) { closing = false; switchAction = null; }
                else if (saddleMenu) uiAction = () => saddleMenu = false;
                else RequestClose();
                Event.current.Use();
            }
            // A clean RequestClose above runs Close at once, so the panel may already be closed
            // here.
            if (!open) return;
            Matrix4x4 oldMatrix = GUI.matrix;
            GUISkin oldSkin = GUI.skin;
            Color oldColor = GUI.color;
            GUI.skin = MountTheme.ForArea((MountThemeArea)tab);
            // Screen-height factor clamped to 0.65–1.2 times the user scale clamped to 0.65–1.6.
            // For example, 1440 px height gives 1.33, clamped to 1.2, and with user scale 1.0 the
            // result is 1.2.
            float scale = Mathf.Clamp(Screen.height / 1080f, 0.65f, 1.2f) * Mathf.Clamp(displayedUiScale, 0.65f, 1.6f);
            GUI.matrix = Matrix4x4.Scale(new Vector3(scale, scale, 1));
            // Window sizes and positions are in scaled units. At 2560 px width and scale 1.2 the
            // limit is 2133 − 20, so the width stays 830.
            window.width = Mathf.Min(830, Screen.width / scale - 20);
            window.height = Mathf.Min(800, Screen.height / scale - 20);
            window.x = Mathf.Clamp(window.x, 0, Mathf.Max(0, Screen.width / scale - window.width));
            window.y = Mathf.Clamp(window.y, 0, Mathf.Max(0, Screen.height / scale - window.height));
            try
            {
                if (familyMenu)
                {
                    familyWindow.width = Mathf.Min(1240, Screen.width / scale - 20);
                    familyWindow.height = Mathf.Min(850, Screen.height / scale - 20);
                    familyWindow.x = Mathf.Clamp(familyWindow.x, 0, Mathf.Max(0, Screen.width / scale - familyWindow.width));
                    familyWindow.y = Mathf.Clamp(familyWindow.y, 0, Mathf.Max(0, Screen.height / scale - familyWindow.height));
                    // While the family view is open it replaces the main window, so only one
                    // window is drawn per frame.
                    familyWindow = GUI.Window(731032, familyWindow, DrawFamily, Texts.T("Arbre généalogique · 3 générations", "Family tree · 3 generations"));
                }
                else window = GUI.Window(731031, window, Draw, "RenteNo " + Plugin.LoadedVersion + " · " + Texts.T("Presets et calibration", "Presets and calibration"));
            }
            catch (Exception ex) when (ex is not ExitGUIException)
            {
                status = Texts.T("Opération refusée ; fichier précédent conservé : ", "Operation refused; previous file retained: ") + ex.Message;
                Plugin.Error("Preset panel: " + ex.Message);
                GUIUtility.ExitGUI();
            }
            finally
            {
                // GUI state is restored whatever happened, so other mods' GUI does not inherit
                // this scale, skin, tint or disabled state.
                GUI.matrix = oldMatrix;
                GUI.skin = oldSkin;
                GUI.color = oldColor;
                GUI.enabled = true;
            }
        }

        /// <summary>
        /// Any variant other than the four named ones, including an empty string from missing
        /// genes, shows as Unknown.
        /// </summary>
        private static string VariantName(string variant) => variant switch
        {
            "grizzly" => Texts.T("Grizzly", "Grizzly"),
            "brown" => Texts.T("Ours brun", "Brown bear"),
            "black" => Texts.T("Noir", "Black"),
            "gray" => Texts.T("Gris", "Gray"),
            _ => Texts.T("Inconnue", "Unknown")
        };

        /// <summary>
        /// Tamed animals use the Tameable hover name and others the character's; unreadable genes
        /// show the Unknown variant.
        /// </summary>
        private static string BearLabel(Character c) => (c.GetComponent<Tameable>() ? c.GetComponent<Tameable>().GetHoverName() : c.GetHoverName()) + " · " + VariantName(BearGenetics.Read(c)?.variant ?? "");
        /// <summary>
        /// Each percentage is labelled by position, so Percentages must return values in the same
        /// order as BearInheritance.Variants.
        /// </summary>
        private static string Chances(double[] p) => string.Join(" · ", BearInheritance.Percentages(p).Select((n, i) => VariantName(BearInheritance.Variants[i]) + " " + n.ToString("0.0") + " %"));
        /// <summary>
        /// Each opening clears the tree view's state and puts the family window back at its default
        /// rectangle.
        /// </summary>
        private void OpenFamily(Character animal)
        { familyTarget = animal; familyMenu = true; familyTree.Reset(); familyWindow = new Rect(20, 20, 1240, 850); }

        private void DrawFamily(int id)
        {
            familyTree.Draw(familyTarget, familyWindow.width, familyWindow.height);
            if (GUI.Button(new Rect(16, familyWindow.height - 48, familyWindow.width - 32, 32),
                Texts.T("Retour aux réglages", "Back to settings"))) uiAction = () => familyMenu = false;
            GUI.DragWindow(new Rect(0, 0, familyWindow.width, 30));
        }

        /// <summary>
        /// Read-only lineage panel for Bjorn. Expanding it defaults the target to the selected
        /// mount if that is a bear. It lists nearby bears, three ancestor generations and birth
        /// probabilities, then previews offspring chances with a chosen partner.
        /// </summary>
        private void DrawGenetics()
        {
            Button(Texts.T("Variante et lignée", "Variant and lineage") + (geneticDetails ? " ▾" : " ▸"), () =>
            {
                geneticDetails = !geneticDetails;
                if (!geneticTarget && selected && BearGenetics.IsBear(selected.Animal)) geneticTarget = selected.Animal;
            }, Texts.T("Consultation des Bjorn, sauvages inclus. Aucune modification de preset ni aucun tirage.", "Read-only Bjorn details, including wild bears. No preset change or draw."));
            if (!geneticDetails) return;
            foreach (Character c in geneticNearby)
                Button(BearLabel(c), () => { geneticTarget = c; geneticMate = null; }, "", geneticTarget == c ? MountTheme.Selected : GUI.skin.button);
            if (!geneticTarget) { GUILayout.Label(Texts.T("Sélectionner un Bjorn pour consulter sa lignée.", "Select a Bjorn to inspect its lineage.")); return; }
            Button(Texts.T("Ouvrir le grand arbre généalogique", "Open the full family tree"), () => OpenFamily(geneticTarget));
            BearGenes genes = BearGenetics.Read(geneticTarget);
            if (genes == null) { GUILayout.Label(Texts.T("Données en attente de l’autorité ou données invalides conservées ; consulter le diagnostic.", "Waiting for authority data, or existing invalid data preserved; check diagnostics.")); return; }
            GUILayout.Label(VariantName(genes.variant) + " · ID " + genes.id, MountTheme.Title);
            Ancestor[][] levels = { genes.g1, genes.g2, genes.g3 };
            int[] counts = { 2, 4, 8 };
            // Generation g has 2, 4 or 8 slots; an absent entry or an empty id shows Unknown. For
            // example, g2 with three recorded ancestors shows three names and one Unknown.
            for (int g = 0; g < 3; g++) GUILayout.Label("G" + (g + 1) + " : " + string.Join(" ; ", Enumerable.Range(0, counts[g]).Select(i =>
                i < levels[g].Length && levels[g][i].id.Length > 0 ? VariantName(levels[g][i].variant) + " [" + levels[g][i].id + "]" : Texts.T("Inconnu", "Unknown"))));
            // Birth probabilities are shown only when exactly four values were recorded.
            if (genes.birth.Length == 4)
            {
                GUILayout.Label(genes.origin == "inherited" ? Texts.T("Probabilités utilisées à sa naissance", "Probabilities used at its birth") : Texts.T("Distribution utilisée pour son attribution initiale", "Distribution used for its initial assignment"), MountTheme.Title);
                GUILayout.Label(Chances(genes.birth));
                if (genes.origin == "legacy-unrecorded-conception") GUILayout.Label(Texts.T("Ancienne gestation sans parenté enregistrée : ascendance inconnue, échéance conservée.", "Legacy pregnancy with unrecorded parentage: unknown ancestry, original deadline retained."));
            }
            GUILayout.Label(Texts.T("Partenaire pour un prochain petit", "Partner for a future offspring"), MountTheme.Title);
            // Partners exclude the target itself and any animal carrying a Growup component.
            foreach (Character c in geneticNearby.Where(c => c != geneticTarget && !c.GetComponent<Growup>()))
                Button(BearLabel(c), () => geneticMate = c, "", geneticMate == c ? MountTheme.Selected : GUI.skin.button);
            if (!geneticMate) return;
            BearGenes otherGenes = BearGenetics.Read(geneticMate);
            if (otherGenes == null) return;
            SexMode sexMode = AnimalSexState.Mode(geneticTarget);
            AnimalSex aSex = AnimalSexState.Read(geneticTarget), bSex = AnimalSexState.Read(geneticMate);
            // The sexes are checked in both orders, so the warning appears only if neither animal
            // can take either role.
            if (!BreedingMath.Compatible(sexMode, aSex, bSex, true) && !BreedingMath.Compatible(sexMode, bSex, aSex, true)) GUILayout.Label(Texts.T("Sexes incompatibles selon les règles du serveur.", "Sexes incompatible under server rules."));
            double[] weights = BearGenetics.Weights;
            // Chances are recomputed only when either parent's gene object (compared by reference)
            // or the weights change, not on every GUI event.
            if (!ReferenceEquals(previewParentA, genes) || !ReferenceEquals(previewParentB, otherGenes) || !previewWeights.SequenceEqual(weights))
            {
                previewParentA = genes; previewParentB = otherGenes; previewWeights = weights;
                // An ArgumentException from building the hypothetical child leaves previewChances
                // null, which shows the "conception blocked" message below.
                try { previewChances = BearInheritance.Probabilities(BearInheritance.Child(genes, otherGenes, "preview"), weights); }
                catch (ArgumentException) { previewChances = null; }
            }
            if (previewChances != null)
            {
                GUILayout.Label(Texts.T("Chances d’un prochain petit avec ce partenaire", "Chances of a future offspring with this partner"), MountTheme.Title);
                GUILayout.Label(Chances(previewChances));
                GUILayout.Label(Texts.T("Aperçu théorique, sans tirage. Nourriture, alerte, âge, distance et population restent requis.", "Theoretical preview, no draw. Food, alert, age, distance and population gates still apply."));
            }
            else GUILayout.Label(Texts.T("Aucune ascendance connue avec un poids positif : conception bloquée, aucune mutation ajoutée.", "No known ancestry with positive weight: conception blocked, no mutation introduced."));
        }

        /// <summary>
        /// Buttons never act during the GUI pass; a click only replaces uiAction, which Update runs
        /// next frame. wordWrap is set on the passed style object itself, so it stays set for every
        /// later use of that style.
        /// </summary>
        private void Button(string label, Action action, string tooltip = "", GUIStyle style = null, params GUILayoutOption[] options)
        {
            GUIStyle visual = style ?? GUI.skin.button;
            visual.wordWrap = true;
            if (GUILayout.Button(new GUIContent(label, tooltip), visual, options)) uiAction = action;
        }

        private void SaveButton(bool compact = false)
        {
            Button(compact ? Texts.T("Sauvegarder", "Save") : Texts.T("Enregistrer mon modèle personnel", "Save my personal model"), () => Save(false),
                Texts.T("Enregistre ce placement pour votre compte, ce serveur/monde, cette espèce et ce style. Un écrasement demande confirmation.", "Save this placement for your account, server/world, species and style. Overwrites require confirmation."));
        }

        /// <summary>
        /// Main window body. Controls are disabled while a server reply is pending, the unsaved
        /// prompt is open or a confirmation waits; the footer re-enables what it needs.
        /// </summary>
        private void Draw(int id)
        {
            GUI.enabled = !pending && !closing && confirmation == null;
            if (GUI.Button(new Rect(window.width - 187, 3, 175, 24), mapMenu ? Texts.T("Selles et presets", "Saddles and presets") : Texts.T("Carte et favoris", "Map and favorites")))
                uiAction = () => Switch(() => mapMenu = !mapMenu);
            // Map mode draws its own layout and returns early. Close stays clickable even while
            // pending because enabled is forced back on.
            if (mapMenu)
            {
                using (new GUILayout.AreaScope(new Rect(16, 35, window.width - 32, 35)))
                using (new GUILayout.HorizontalScope())
                {
                    GUILayout.Label(Texts.T("Échelle UI", "UI scale"), GUILayout.Width(85));
                    float draftScale = pendingUiScale ?? displayedUiScale;
                    float nextScale = GUILayout.HorizontalSlider(draftScale, 0.65f, 1.6f, GUILayout.Width(150));
                    if (nextScale != draftScale) pendingUiScale = nextScale;
                    // The theme index cycles through five values and reuses uiScaleDirty, so the
                    // new theme is saved with the UI scale on close.
                    Button(Texts.T("Thème : ", "Theme: ") + MountTheme.Name(PresetLibrary.Personal.uiTheme),
                        () => { PresetLibrary.Personal.uiTheme = (PresetLibrary.Personal.uiTheme + 1) % 5; uiScaleDirty = true; });
                }
                animalMap.Draw(window.width, window.height, action => uiAction = action);
                GUI.enabled = true;
                if (GUI.Button(new Rect(window.width - 170, window.height - 37, 154, 28), Texts.T("Fermer", "Close"))) uiAction = RequestClose;
                GUI.DragWindow(new Rect(0, 0, window.width - 195, 27));
                return;
            }
            // Besides the global conditions, editing is disabled when the current species is not
            // allowed by the server.
            bool enabled = !pending && !closing && confirmation == null && MountRegistry.Allowed(species);
            GUI.enabled = enabled;
            string[] styles = StyleIds.For(species);
            // The style grid has four columns of 28 px rows. For example, six styles need
            // ceil(1.5) = 2 rows, so 56 px is added and the body starts at 170.
            float popupHeight = saddleMenu ? Mathf.Ceil(styles.Length / 4f) * 28 : 0;
            float contentTop = 114 + popupHeight;
            using (new GUILayout.AreaScope(new Rect(16, 34, window.width - 32, 74 + popupHeight)))
            using (new GUILayout.VerticalScope())
            {
                using (new GUILayout.HorizontalScope())
                {
                    GUILayout.Label(Texts.T("Espèce", "Species"), GUILayout.Width(65));
                    MountSpeciesRecord selectedSpecies = MountRegistry.Get(species);
                    Button((selectedSpecies != null ? Texts.L(selectedSpecies.name) : species) + " [" + species + "] ▾",
                        () => speciesMenu = !speciesMenu);
                    GUILayout.Label(Texts.T("Échelle UI", "UI scale"), GUILayout.Width(85));
                    float draftScale = pendingUiScale ?? displayedUiScale;
                    float nextScale = GUILayout.HorizontalSlider(draftScale, 0.65f, 1.6f, GUILayout.Width(110));
                    if (nextScale != draftScale) pendingUiScale = nextScale;
                }
                using (new GUILayout.HorizontalScope())
                {
                    Button((BackCarrier.For(species) ? Texts.T("Porte-cavalier", "Rider carrier") : Texts.T("Selle", "Saddle")) + (saddleMenu ? " ▾" : " ▸"),
                        () => saddleMenu = !saddleMenu,
                        Texts.T("Afficher ou masquer les modèles adaptés à cette espèce.", "Show or hide models adapted to this species."),
                        null, GUILayout.Width(BackCarrier.For(species) ? 160 : 125));
		                    GUILayout.Label(StyleNames.For(species, style));
		                    Button(Texts.T("Thème : ", "Theme: ") + MountTheme.Name(PresetLibrary.Personal.uiTheme),
		                        () => { PresetLibrary.Personal.uiTheme = (PresetLibrary.Personal.uiTheme + 1) % 5; uiScaleDirty = true; },
	                        Texts.T("Changer la palette. Selle, cavalier, sacoches et gestion ont des teintes distinctes.", "Cycle palettes. Saddle, rider, panniers and management have distinct shades."),
	                        null, GUILayout.Width(180));
                }
                if (saddleMenu)
                {
                    // IndexOf returns −1 when the current style is not in the list, leaving no
                    // cell highlighted. A different style is applied through Switch and drops the
                    // selected mount, which wears another style.
                    int nextStyle = GUILayout.SelectionGrid(Array.IndexOf(styles, style), styles.Select(s => StyleNames.For(species, s)).ToArray(), 4,
                        GUILayout.Height(popupHeight));
                    if (nextStyle >= 0 && nextStyle < styles.Length && nextStyle != Array.IndexOf(styles, style))
                        uiAction = () => Switch(() => { style = styles[nextStyle]; selected = null; saddleMenu = false; LoadPreferred(); });
                }
            }
            // The body leaves 208 px at the bottom for the footer, which starts 200 px above the
            // window's lower edge.
            using (new GUILayout.AreaScope(new Rect(16, contentTop, window.width - 32, window.height - contentTop - 208)))
            {
                using (var body = new GUILayout.ScrollViewScope(scroll, GUILayout.Height(window.height - contentTop - 208)))
                {
                    scroll = body.scrollPosition;
                    if (!MountRegistry.Species.Any())
                        GUILayout.Label(Texts.T("Ce serveur n’autorise aucune espèce de monture chargée.", "This server authorizes no loaded mount species."));
                    if (speciesMenu)
                    {
                        foreach (MountSpeciesRecord mount in MountRegistry.Species)
                        {
                            string prefab = mount.prefab;
                            Button(Texts.L(mount.name) + " [" + prefab + "]", () => Switch(() =>
                            { species = prefab; style = prefab == "Bjorn" || prefab == "Lox" ? "classic" : "native"; selected = null; speciesMenu = false; LoadPreferred(); }));
                        }
                    }
                    GUILayout.Label(Texts.T("Bibliothèque de presets", "Preset library"), MountTheme.Title);
                    int nextLibrary = GUILayout.Toolbar(libraryTab, new[] { Texts.T("Serveur", "Server"), Texts.T("Mes presets", "My presets"), Texts.T("Favoris", "Favorites") });
                    if (nextLibrary != libraryTab) uiAction = () => libraryTab = nextLibrary;
                    using (var scope = new GUILayout.ScrollViewScope(listScroll, GUILayout.Height(125)))
                    {
                        listScroll = scope.scrollPosition;
                        IEnumerable<(PresetRecord record, bool shared)> entries;
                        // Favorites that no longer resolve are dropped; a key starting with
                        // "server:" marks a server preset.
                        if (libraryTab == 2)
                            entries = PresetLibrary.Personal.favorites.Select(key => (record: PresetLibrary.Resolve(key), shared: key.StartsWith("server:")))
                                .Where(t => t.record != null).Select(t => (t.record, t.shared));
                        else if (libraryTab == 1) entries = PresetLibrary.Personal.presets.Select(r => (r, false));
                        else entries = PresetLibrary.Server?.presets.Select(r => (r, true)) ?? Enumerable.Empty<(PresetRecord, bool)>();
                        // Only presets of the current species are listed; ToArray takes a snapshot
                        // before buttons queue changes.
                        foreach ((PresetRecord r, bool shared) in entries.Where(t => t.record.species == species).ToArray())
                        {
                            // Labels the row with style, name and origin, marks the server default
                            // for the current style and the active personal model for this scope,
                            // species and style.
                            string text = StyleNames.Name(r.style) + " · " + r.name + " · " + (shared ? Texts.T("Serveur", "Server") : Texts.T("Personnel", "Personal")) +
                                          (shared && PresetLibrary.Default(species, style)?.id == r.id ? Texts.T("  · défaut serveur", "  · server default") : "") +
                                          (!shared && PresetLibrary.Personal.scopedChoices.TryGetValue(MountBridgeRules.Key(PresetLibrary.Scope, species, style), out string choice) && choice == PresetRules.Reference(false, r.id) ? Texts.T("  · modèle personnel actif", "  · active personal model") : "");
                            using (new GUILayout.HorizontalScope())
                            {
                                Button(text, () => ChoosePreset(r, shared),
                                    Texts.T("Un clic sélectionne ; un double-clic prévisualise localement.", "Click to select; double-click to preview locally."),
                                    r.id == presetId && shared == serverSource ? MountTheme.Selected : GUI.skin.button);
                                string key = PresetRules.Reference(shared, r.id);
                                bool favorite = PresetLibrary.Personal.favorites.Contains(key);
                                Button(favorite ? "★" : "☆", () => PresetLibrary.Favorite(key),
                                    favorite ? Texts.T("Retirer des favoris", "Remove from favorites") : Texts.T("Ajouter aux favoris", "Add to favorites"),
                                    favorite ? MountTheme.Selected : GUI.skin.button, GUILayout.Width(38));
                                if (!shared)
                                    Button("×", () => DeletePersonal(r), Texts.T("Supprimer ce preset personnel", "Delete this personal preset"), null, GUILayout.Width(36));
                            }
                        }
                        if (libraryTab == 0 && PresetLibrary.Server == null) GUILayout.Label(Texts.T("Catalogue en cours de réception…", "Receiving catalogue…"));
                    }
                    using (new GUILayout.HorizontalScope())
                    {
                        GUILayout.Label(Texts.T("Nom", "Name"), GUILayout.Width(45));
                        // The 64-character limit matches the 1..64 name rule Save enforces.
                        presetName = GUILayout.TextField(presetName, 64);
                        bool favorite = presetId.Length > 0 && PresetLibrary.Personal.favorites.Contains(PresetRules.Reference(serverSource, presetId));
                        Button(favorite ? "★" : "☆",
                            () =>
                            {
                                if (presetId.Length > 0) PresetLibrary.Favorite(PresetRules.Reference(serverSource, presetId));
                                else status = Texts.T("Enregistrer avant d’ajouter un favori.", "Save before adding a favorite.");
                            },
                            favorite ? Texts.T("Retirer des favoris", "Remove from favorites") : Texts.T("Ajouter aux favoris", "Add to favorites"),
                            null, GUILayout.Width(42));
                    }
                    // "Saved" requires both no unsaved changes and an id; a new preset always
                    // reads as unsaved.
                    GUILayout.Label((serverSource ? Texts.T("Origine : Serveur", "Origin: Server") : Texts.T("Origine : Personnel", "Origin: Personal")) +
                        (serverSource && presetId.Length > 0 && PresetLibrary.Default(species, style)?.id == presetId ? Texts.T(" · Défaut serveur", " · Server default") : "") +
                        " · " + (!Dirty && presetId.Length > 0 ? Texts.T("Enregistré", "Saved") : Texts.T("● Non enregistré", "● Unsaved")));
                    Button(Texts.T("Copier/réutiliser un placement", "Copy/reuse a placement"), () => copyMenu = !copyMenu);
                    // The copy source list is built from the current draft. A chosen source loads
                    // as a personal draft with no id, so saving creates a new preset.
                    if (copyMenu && draft != null)
                    {
                        PresetRecord reference = PresetLibrary.Record(species, draft, presetName);
                    transfer.Sources(reference, source =>
                        uiAction = () => { Load(source, false); presetId = ""; copyMenu = false; });
                    }
                    Button(Texts.T("Prévisualiser localement", "Preview locally"), Preview);
                    Button(Texts.T("Appliquer à cet animal", "Apply to this animal"), () =>
                    {
                        // Apply requires committed field text, a draft and a selected mount of the
                        // current style; the placement is sent without saving the preset.
                        if (CommitAll() && draft != null && selected && selected.Style == style)
                        {
                            PresetRecord preset = PresetLibrary.Record(species, draft, presetName);
                            if (!ApplyRecord(preset, false))
                                status = Texts.T("Application indisponible : équipement et autorisation requis.", "Apply unavailable: equipment and authorization required.");
                        }
                        else status = Texts.T("Sélectionner un animal portant ce modèle.", "Select an animal wearing this model.");
                    });
                    SaveButton();
                    // Removes the stored choice for this species and style and returns to the
                    // server default, or an automatic placement when there is none; saved presets
                    // are kept.
                    Button(Texts.T("Restaurer le placement serveur", "Restore server placement"), () => Switch(() =>
                    {
                        PresetLibrary.ClearChoice(species, style);
                        MountPlacement.Previews.Clear();
                        Load(PresetLibrary.Default(species, style), true);
                        status = PresetLibrary.Default(species, style) == null
                            ? Texts.T("Aucune référence serveur : placement automatique.", "No server default: automatic placement.")
                            : Texts.T("Suivi de la référence serveur rétabli.", "Server default tracking restored.");
                    }), Texts.T("Retire explicitement le choix pour ce monde, cette espèce et ce style ; conserve les modèles enregistrés.", "Explicitly remove the choice for this world, species and style; retain saved templates."));
                    using (new GUILayout.HorizontalScope())
                    {
                        Button(Texts.T("Gérer le preset", "Manage preset"), () => menu = menu == 1 ? 0 : 1, "", menu == 1 ? MountTheme.Selected : GUI.skin.button);
                        Button(Texts.T("Partager", "Share"), () => menu = menu == 2 ? 0 : 2);
                        if (SynchronizationAccess.Admin)
                            Button(Texts.T("Administration serveur", "Server administration"), () => menu = menu == 3 ? 0 : 3);
                    }
                    if (menu == 1)
                    {
                        using (new MountTheme.Section(MountThemeArea.Management))
                        using (new GUILayout.VerticalScope(GUI.skin.box))
                        {
                        GUILayout.Label(Texts.T("Gérer le preset", "Manage preset"), MountTheme.Title);
                        // New preset starts an unsaved personal draft with no id, built the same
                        // way as loading a null record.
                        Button(Texts.T("Nouveau preset", "New preset"), () => Switch(() => { Load(null, false); presetId = ""; presetName = Texts.T("Nouveau preset", "New preset"); libraryTab = 1; }));
                        // Clearing the id and origin makes Save create a new personal record,
                        // though a same-named preset for this style still triggers the overwrite
                        // confirmation.
                        Button(Texts.T("Enregistrer sous un nouveau nom…", "Save under a new name…"), () => { presetId = ""; serverSource = false; Save(false); });
                        Button(Texts.T("Dupliquer en preset personnel", "Duplicate as personal preset"), () =>
                        {
                            if (!CommitAll() || draft == null) return;
                            int number = 1; string name;
                            // The name is cut to 55 characters before " (n)", which stays within
                            // 64 for counters up to six digits. For example, with "Trail (1)"
                            // present the duplicate is "Trail (2)".
                            do name = presetName.Substring(0, Math.Min(55, presetName.Length)) + " (" + number++ + ")"; while (PresetLibrary.Personal.presets.Any(r => r.name == name && r.species == species));
                            // The duplicate is saved immediately without an overwrite prompt and
                            // becomes the loaded personal preset.
                            PresetRecord record = PresetLibrary.Record(species, draft, name); if (PresetRules.Valid(record)) { PresetLibrary.Save(record, true); Load(record, false); libraryTab = 1; }
                        });
                        // Rename and Delete need a saved preset; server presets additionally need
                        // admin rights. The previous enabled state returns after these two
                        // buttons.
                        GUI.enabled = enabled && presetId.Length > 0 && (!serverSource || SynchronizationAccess.Admin);
	                        Button(Texts.T("Renommer", "Rename"), Rename);
	                        Button(Texts.T("Supprimer", "Delete"), () => Confirm(Texts.T("Supprimer définitivement ce preset ? ", "Delete this preset? ") + presetName, () =>
	                        {
	                            // Server deletes wait for Completed, then load the server default;
	                            // personal deletes apply at once and reload the preferred preset.
	                            if (serverSource)
                            {
                                pending = true; requestedAt = Time.unscaledTime;
                                sharedDone = () => Load(PresetLibrary.Default(species, style), true);
                                PresetLibrary.Change("delete", null, presetId, species);
                            }
                            else { PresetLibrary.DeletePersonal(presetId); LoadPreferred(); }
                        }));
                            GUI.enabled = enabled;
                        }
                    }
                    if (menu == 2)
                    {
		                        transfer.Exchange(species);
		                        Button(Texts.T("Exporter ce preset en JSON", "Export this preset as JSON"), () =>
		                        {
		                            if (CommitAll() && draft != null) status = Texts.T("Export : ", "Export: ") +
		                                PresetLibrary.Export(PresetLibrary.Record(species, draft, presetName, presetId.Length > 0 ? presetId : null));
		                        });
                        GUILayout.Label(Texts.T(
                            "Fichier à importer (indépendant du nom du preset)",
                            "Import filename (independent of the preset name)"));
	                        importFile = GUILayout.TextField(importFile, 255);
	                        // Up to twenty JSON files from the exchange folder are listed;
	                        // clicking one only fills the filename field.
	                        if (Directory.Exists(PresetLibrary.Exchange))
                            foreach (string file in Directory.GetFiles(PresetLibrary.Exchange, "*.json").Take(20))
                            { string name = Path.GetFileName(file); Button(name, () => importFile = name); }
	                        // The file is read before confirmation. The summary always states one
	                        // addition and no replacements, and names the species, style and
	                        // whether the species is allowed.
	                        Button(Texts.T("Analyser le preset individuel avant import", "Inspect the individual preset before import"), () => Switch(() =>
	                        {
	                            PresetRecord record = PresetLibrary.Import(importFile);
	                            Confirm(Texts.T("Ajouts : 1 ; remplacements : 0. Espèce : ", "Additions: 1; replacements: 0. Species: ") + record.species +
	                                " / " + record.style + (!MountRegistry.Allowed(record.species) ? Texts.T(" (absente/non autorisée)", " (missing/unauthorized)") : "") + " · " + record.name,
	                                () =>
	                                {
	                                    PresetLibrary.ImportPack(new PresetPack { presets = { record } });
	                                    libraryTab = 1;
	                                    status = Texts.T("Importé sans activation ni changement d’équipement.", "Imported without activation or equipment changes.");
	                                });
	                        }));
	                        GUILayout.Label(Texts.T("Dossier d’échange : BepInEx/config/RenteNo/exchange", "Exchange folder: BepInEx/config/RenteNo/exchange"));
                    }
                    if (menu == 3 && SynchronizationAccess.Admin)
                    {
                        GUILayout.Label(Texts.T("Catalogue partagé — administrateurs", "Shared catalogue — administrators"), MountTheme.Title);
                        Button(Texts.T("Publier dans le catalogue serveur", "Publish to server catalogue"), () => Save(true));
                        // Setting the server default needs a saved server preset with no unsaved
                        // changes, since the catalogue entry is what becomes the default.
                        GUI.enabled = enabled && serverSource && presetId.Length > 0 && !Dirty;
                        Button(
                            Texts.T("Définir comme réglage par défaut du serveur", "Set as the server default setting"),
                            () =>
                            {
                                pending = true; requestedAt = Time.unscaledTime;
                                // An empty sharedDone still lets Completed report the result,
                                // because Completed ignores replies while nothing is pending.
                                sharedDone = () => { };
                                PresetLibrary.Change("default", null, presetId, species);
                            }, Texts.T(
                                "Modifie le réglage commun par défaut pour cette espèce. Action réservée aux administrateurs.",
                                "Change the common default for this species. Administrators only."));
                        GUI.enabled = enabled;
                    }
                    GUILayout.Label(Texts.T("Monture utilisée pour l’aperçu", "Mount used for preview"), MountTheme.Title);
                    GUILayout.Label(Texts.T("Personnel → référence serveur → automatique. Sélectionner une monture ne modifie pas son placement actif.", "Personal → server default → automatic. Selecting a mount does not change its active placement."));
                    // Only nearby mounts of the current species wearing the current style are
                    // offered, so a selection can always preview this draft.
                    foreach (Character c in nearby.Where(c => Utils.GetPrefabName(c.gameObject) == species && SaddleStyles.Style(c) == style))
                        Button(c.GetComponent<Tameable>().GetHoverName() + " · " + Mathf.Max(0, c.GetLevel() - 1) + " ★", () => Switch(() => Select(MountPlacement.Bind(c))), "", selected && selected.Animal == c ? MountTheme.Selected : GUI.skin.button);
                    if (!selected) GUILayout.Label(Texts.T("Sélectionnez une monture portant ce style dans la liste ci-dessus : sans sélection, les réglages modifient uniquement le preset.", "Select a mount wearing this style above: without selection, controls edit only the preset."));
                    if (!selected) GUILayout.Label(Texts.T("Aperçu local temporaire ; Appliquer ou monter partage le placement actif.", "Preview is local and temporary; Apply or mounting shares the active placement."));
                    if (selected) Button(Texts.T("Arbre généalogique · 3 générations", "Family tree · 3 generations"),
                        () => OpenFamily(selected.Animal), Texts.T("Grande vue de la monture sélectionnée, ses deux parents, quatre grands-parents et huit arrière-grands-parents. Les ancêtres inconnus restent inconnus.", "Full view of the selected mount, its two parents, four grandparents and eight great-grandparents. Unknown ancestors stay unknown."));
                    if (species == "Bjorn") DrawGenetics();
                    if (draft != null)
                    {
                        // Snapshot taken before the controls run; if any control changed the draft
                        // to a valid state, the end of this block previews it live.
                        PlacementPreset beforeEdit = draft.Copy();
                        draft.Enabled = GUILayout.Toggle(draft.Enabled, Texts.T("Personnaliser le placement", "Customize placement"));
                        int nextTab = GUILayout.Toolbar(tab, new[] { Texts.T("Selle", "Saddle"), Texts.T("Cavalier", "Rider"), Texts.T("Sacoches", "Panniers") });
                        if (nextTab != tab)
                            uiAction = () => { if (CommitAll()) { tab = nextTab; GUI.FocusControl(""); } };
                        GUILayout.Label(Texts.T("Curseurs directs. Positions : unités Visual ; rotations : degrés ; échelle : facteur relatif. Entrée valide, premier Échap annule la saisie puis Échap ferme.", "Direct sliders. Positions: Visual units; rotations: degrees; scale: relative factor. Enter commits, first Escape cancels typing then Escape closes."));
	                        if (tab == 2) packsEditor.Draw(draft, selected, 2);
	                        else
	                        {
                            // Changing the attachment clears all numeric drafts, because their
                            // values belonged to the previous anchor.
                            string priorAttachment = tab == 0 ? draft.Anchor : draft.SeatAnchor;
                            packsEditor.Attachment(draft, selected, tab); if (priorAttachment != (tab == 0 ? draft.Anchor : draft.SeatAnchor)) numeric.Clear();
	                            string p = tab == 0 ? "model" : "seat";
	                            Number(p + ".pos.x", Texts.T("Gauche / Droite", "Left / Right"), "u", false); Number(p + ".pos.y", Texts.T("Bas / Haut", "Down / Up"), "u", false); Number(p + ".pos.z", Texts.T("Arrière / Avant", "Back / Forward"), "u", false);
	                            Number(p + ".rot.x", Texts.T("Pencher avant / arrière", "Tilt forward / back"), "°", true); Number(p + ".rot.y", Texts.T("Pivoter gauche / droite", "Turn left / right"), "°", true); Number(p + ".rot.z", Texts.T("Incliner gauche / droite", "Lean left / right"), "°", true);
	                            if (tab == 0)
	                            {
	                                proportions = GUILayout.Toggle(proportions, Texts.T("Conserver les proportions", "Keep proportions"));
	                                Number("scale.x", Texts.T("Largeur", "Width"), "×", false, true); Number("scale.y", Texts.T("Hauteur", "Height"), "×", false, true); Number("scale.z", Texts.T("Longueur", "Length"), "×", false, true);
	                            }
	                        }
                        // Automatic fit needs a ready selected mount; the &= keeps it disabled if
                        // the panel was already disabled.
                        GUI.enabled &= selected && selected.Ready();
                        Button(Texts.T("Ajustement automatique — gabarit de référence", "Automatic fit — reference calibration"), () =>
	                        {
                            if (CommitAll())
                            {
                                // On success the fitted draft replaces the current one, stale
                                // field and pannier drafts are cleared and the result is
                                // previewed; the fit's message is shown either way.
                                if (selected.TryFit(draft, out PlacementPreset fitted, out string fitMessage))
                                {
                                    draft = fitted; numeric.Clear(); packsEditor.Clear(); Preview();
                                }
                                status = fitMessage;
                            }
                        });
                        GUI.enabled = !pending && !closing && confirmation == null;
                        if (!draft.Same(beforeEdit) && draft.Valid()) Preview();
                    }
                }
            }
            using (new GUILayout.AreaScope(new Rect(16, window.height - 200, window.width - 32, 190)))
            {
                // The footer is drawn enabled so status and tooltip stay readable; each branch
                // below disables its own buttons as needed.
                GUI.enabled = true;
                GUILayout.Label(status, GUILayout.Height(32));
                // GUI.tooltip holds the tooltip of the hovered control; otherwise a fixed note
                // about real-time gestation is shown.
                GUILayout.Box(string.IsNullOrEmpty(GUI.tooltip) ? Texts.T("Durée réelle : dormir ou avancer l’heure du monde n’accélère pas la gestation.", "Real duration: sleeping or advancing world time does not accelerate pregnancy.") : GUI.tooltip, GUILayout.Height(60));
                if (confirmation != null)
                {
	                    GUILayout.Box(confirmationText);
	                    using (new GUILayout.HorizontalScope())
	                    {
	                        // The confirmed action is cleared before it runs, so it runs only once
	                        // even if it sets a new confirmation.
	                        Button(Texts.T("Confirmer", "Confirm"), () => { Action confirmed = confirmation; confirmation = null; confirmed?.Invoke(); });
	                        Button(Texts.T("Annuler", "Cancel"), () => { confirmation = null; afterSave = null; });
	                    }
                }
                else if (closing)
                {
                    GUI.enabled = !pending;
                    GUILayout.Box(Texts.T("Modifications non enregistrées", "Unsaved changes"));
                    using (new GUILayout.HorizontalScope())
                    {
                        // Save defers the pending switch into afterSave, so the close or switch
                        // happens only after Saved runs.
                        Button(Texts.T("Enregistrer", "Save"), () => { afterSave = switchAction; Save(false); });
                        // Discard drops previews and field drafts and runs the deferred switch.
                        // The draft is not restored here because the switch normally replaces it.
                        Button(Texts.T("Abandonner", "Discard"), () => { closing = false; MountPlacement.Previews.Clear(); numeric.Clear(); packsEditor.Clear(); Action proceed = switchAction; switchAction = null; proceed?.Invoke(); });
                        Button(Texts.T("Continuer les réglages", "Continue editing"), () => { closing = false; switchAction = null; });
                    }
                }
                else
                {
                    GUI.enabled = !pending;
                    SaveButton(true);
                    using (new GUILayout.HorizontalScope())
                    {
	                        // Restores draft and name from the saved baseline and removes
	                        // previews, so mounts fall back to their synchronized placement.
	                        Button(Texts.T("Annuler les changements", "Cancel changes"), () =>
	                        { numeric.Clear(); packsEditor.Clear(); draft = saved.Copy(); presetName = savedName; MountPlacement.Previews.Clear(); });
                        Button(Texts.T("Fermer", "Close"), RequestClose);
                    }
                }
                GUI.enabled = true;
            }
            GUI.DragWindow(new Rect(0, 0, window.width, 27));
        }

        /// <summary>
        /// After deleting the loaded personal preset the preferred one is reloaded; placements
        /// already applied to animals are not touched.
        /// </summary>
        private void DeletePersonal(PresetRecord record) => Confirm(
            Texts.T("Supprimer définitivement ce preset personnel ? ", "Delete this personal preset? ") + record.name,
            () =>
            {
                PresetLibrary.DeletePersonal(record.id);
                if (!serverSource && presetId == record.id) LoadPreferred();
                status = Texts.T("Preset personnel supprimé ; placement actif des animaux conservé.", "Personal preset deleted; animals' active placement retained.");
            });

        /// <summary>
        /// Renames the loaded preset in its own library. It needs a saved record, a valid name and
        /// admin rights for server presets, and refuses a name another preset of this species
        /// already uses (case-insensitive).
        /// </summary>
        private void Rename()
        {
            List<PresetRecord> library = serverSource ? PresetLibrary.Server?.presets : PresetLibrary.Personal.presets;
            PresetRecord record = library?.FirstOrDefault(r => r.id == presetId);
            if (record == null || !PresetRules.Name(presetName) || (serverSource && !SynchronizationAccess.Admin))
            { status = Texts.T("Sélectionner un preset enregistré ; catalogue serveur réservé aux administrateurs.", "Select a saved preset; server catalogue editing requires admin access."); return; }
            if (library.Any(r => r.id != presetId && r.species == species && r.name.Equals(presetName.Trim(), StringComparison.OrdinalIgnoreCase)))
            { status = Texts.T("Ce nom existe déjà ; utiliser Enregistrer sous pour un écrasement explicite.", "This name already exists; use Save as for an explicit overwrite."); return; }
            PresetRecord renamed = record.Copy(); renamed.name = presetName.Trim();
            // done updates both names so the preset does not read as unsaved; for server renames
            // it runs only after Completed reports success.
            Action done = () => { savedName = renamed.name; presetName = renamed.name; };
            if (serverSource)
            {
                pending = true; requestedAt = Time.unscaledTime; sharedDone = done;
                PresetLibrary.Change("upsert", renamed, renamed.id, species); }
            else { PresetLibrary.Save(renamed, false); done(); }
        }

        /// <summary>
        /// Scale keys allow 0.001–1000, rotation keys −180–180 degrees, and every other key,
        /// meaning positions, −20–20 units.
        /// </summary>
        private static void Limits(string key, out double min, out double max)
        {
            bool scaleKey = key.StartsWith("scale");
            bool rotationKey = key.Contains(".rot.");
            min = scaleKey ? 0.001 : rotationKey ? -180 : -20;
            max = scaleKey ? 1000d : rotationKey ? 180 : 20;
        }

        /// <summary>
        /// The axis comes from the key's last letter and the vector from its prefix. For example,
        /// "seat.rot.y" matches no earlier prefix, so it reads SeatRotation[1].
        /// </summary>
        private float Value(string key)
        {
            int axis = key.EndsWith("x") ? 0 : key.EndsWith("y") ? 1 : 2;
            Vector3 vector = key.StartsWith("scale") ? draft.Scale : key.StartsWith("model.pos") ? draft.Position : key.StartsWith("model.rot") ? draft.Rotation : key.StartsWith("seat.pos") ? draft.Seat : draft.SeatRotation;
            return vector[axis];
        }

        /// <summary>
        /// Writes one component into the draft. A value equal to the current one returns true
        /// without changes; any real change turns customization on.
        /// </summary>
        private bool SetValue(string key, float value)
        {
            if (draft == null || value.Equals(Value(key))) return true;
            int axis = key.EndsWith("x") ? 0 : key.EndsWith("y") ? 1 : 2;
            if (key.StartsWith("scale"))
            {
                Vector3 nextScale = draft.Scale;
                // With proportions kept, the whole scale is multiplied by value / current axis.
                // For example, (1, 2, 1) with x set to 1.5 gives factor 1.5 and (1.5, 3, 1.5).
                if (proportions) nextScale *= value / nextScale[axis]; else nextScale[axis] = value;
                if (!PlacementPreset.ScaleValid(nextScale))
                { status = Texts.T("Limite d’échelle atteinte sur un autre axe. Désactiver Conserver les proportions pour le régler séparément.", "Another axis reached its scale limit. Disable Keep proportions to adjust independently."); return false; }
                draft.Scale = nextScale;
                // All three scale fields are reset to the new vector, because a proportional
                // change moves the other axes too.
                foreach (string scaleKey in new[] { "scale.x", "scale.y", "scale.z" })
                    if (numeric.TryGetValue(scaleKey, out NumericDraft state)) state.Reset(Value(scaleKey));
            }
            else
            {
                // Vector3 is a struct, so the changed copy must be assigned back to the matching
                // draft property.
                Vector3 vector = key.StartsWith("model.pos") ? draft.Position : key.StartsWith("model.rot") ? draft.Rotation : key.StartsWith("seat.pos") ? draft.Seat : draft.SeatRotation;
                vector[axis] = value;
                if (key.StartsWith("model.pos")) draft.Position = vector; else if (key.StartsWith("model.rot")) draft.Rotation = vector; else if (key.StartsWith("seat.pos")) draft.Seat = vector; else draft.SeatRotation = vector;
            }
            draft.Enabled = true;
            return true;
        }

        /// <summary>
        /// Parses the field within its key's limits. When SetValue rejects the number, the typed
        /// text is put back and the field marked invalid instead of reset.
        /// </summary>
        private bool Commit(string key, NumericDraft state)
        {
            Limits(key, out double min, out double max);
            string previous = state.Text;
            if (!state.Commit(min, max, out double value)) { status = Texts.Format("Valeur invalide : {0:G9} à {1:G9}. Corriger ou Échap pour annuler la saisie.", "Invalid value: {0:G9} to {1:G9}. Correct it or press Escape to cancel typing.", min, max); return false; }
            if (SetValue(key, (float)value)) return true;
            state.Edit(previous); state.Invalid = true; return false;
        }

        /// <summary>
        /// All dirty fields are validated before any is written, so one bad field leaves the draft
        /// untouched. The pannier editor commits next, then the fields, and any change is previewed
        /// once.
        /// </summary>
        private bool CommitAll()
        {
            if (draft == null) return true;
            bool live = packsEditor.Dirty;
            foreach (KeyValuePair<string, NumericDraft> pair in numeric.ToArray())
                if (pair.Value.Dirty)
                {
                    Limits(pair.Key, out double lo, out double hi);
                    if (!CalibrationMath.Parse(pair.Value.Text, lo, hi, out _))
                    { pair.Value.Invalid = true; status = Texts.T("Saisie invalide. Corriger le champ rouge ou Échap pour annuler avant d’enregistrer.", "Invalid input. Correct the red field or press Escape to cancel before saving."); return false; }
                }
            if (!packsEditor.CommitAll(draft)) { status = packsEditor.Message; return false; }
            foreach (KeyValuePair<string, NumericDraft> pair in numeric.ToArray())
                if (pair.Value.Dirty) { if (!Commit(pair.Key, pair.Value)) return false; live = true; }
            if (live) Preview();
            return true;
        }

        /// <summary>
        /// Draws one labelled row: −/+ buttons, slider, text field and unit. Enter and Escape are
        /// read before the text field handles the key event, and the row edits draft through
        /// SetValue.
        /// </summary>
        private void Number(string key, string label, string unit, bool rotation, bool scale = false)
        {
            float value = Value(key);
            if (!numeric.TryGetValue(key, out NumericDraft state))
            {
                state = new NumericDraft(value);
                numeric[key] = state;
            }
            bool focus = GUI.GetNameOfFocusedControl() == key;
            if (focus && !state.Editing) state.Begin(value);
            // A field not being edited and holding no pending text always shows the current draft
            // value, so outside changes appear.
            if (!state.Editing && !state.Dirty) state.Reset(value);
            bool enter = focus && Event.current.type == EventType.KeyDown && (Event.current.keyCode == KeyCode.Return || Event.current.keyCode == KeyCode.KeypadEnter);
            bool escape = focus && Event.current.type == EventType.KeyDown && Event.current.keyCode == KeyCode.Escape;
            GUILayout.Label(label);
            bool lower, upper, sliderChanged;
            float sliderValue;
            string typed;
            using (new GUILayout.HorizontalScope())
            {
                lower = GUILayout.RepeatButton("−", GUILayout.Width(35));
                // GUI.changed is isolated around the slider so only the slider's own change is
                // detected; earlier changes are restored afterwards.
                bool wasChanged = GUI.changed;
                GUI.changed = false;
                // Scale maps to a 0–1 slider through CalibrationMath. Position ranges are at least
                // ±3 and widen to include the current value, so 7 gives −3 to 7.
                sliderValue = scale ? (float)CalibrationMath.Slider(value) : value;
                sliderValue = GUILayout.HorizontalSlider(sliderValue, scale ? 0f : rotation ? -180 : Mathf.Min(-3, value), scale ? 1f : rotation ? 180 : Mathf.Max(3, value));
                sliderChanged = GUI.changed;
                GUI.changed |= wasChanged;
                upper = GUILayout.RepeatButton("+", GUILayout.Width(35));
                Color oldColor = GUI.color;
                if (state.Invalid) GUI.color = new Color(1f, .55f, .5f);
                // The control name lets focus checks identify this row's text field by its key.
                GUI.SetNextControlName(key);
                typed = GUILayout.TextField(state.Text, GUILayout.Width(115));
                GUI.color = oldColor;
                GUILayout.Label(unit, GUILayout.Width(20));
            }
            bool focused = GUI.GetNameOfFocusedControl() == key;
            if (focused && !state.Editing) state.Begin(value);
            if (typed != state.Text) state.Edit(typed);
            // Escape reverts to the draft value and drops focus. Enter commits and drops focus
            // only if valid. Leaving the field commits dirty text without showing errors through
            // focus.
            if (escape) { state.Cancel(Value(key)); GUI.FocusControl(""); if (Event.current.type != EventType.Used) Event.current.Use(); }
            else if (enter) { if (Commit(key, state)) GUI.FocusControl(""); if (Event.current.type != EventType.Used) Event.current.Use(); }
            else if (state.Editing && !focused) { if (state.Dirty) Commit(key, state); state.Editing = false; }
            Limits(key, out double min, out double max);
            if (sliderChanged)
            {
                float next = scale ? (float)CalibrationMath.Factor(sliderValue) : sliderValue;
                if (SetValue(key, next)) state.Reset(Value(key));
            }
            else if ((lower || upper) && Event.current.type == EventType.Repaint && lastMoveFrame != Time.frameCount)
            {
                lastMoveFrame = Time.frameCount;
                float rate = rotation ? 45 : scale ? 1.5f : .3f;
                float next = scale ? value * Mathf.Exp((upper ? 1 : -1) * rate * Time.unscaledDeltaTime) : value + (upper ? 1 : -1) * rate * Time.unscaledDeltaTime;
                // The stepped value is clamped to the key's limits before it is written.
                if (SetValue(key, Mathf.Clamp(next, (float)min, (float)max))) state.Reset(Value(key));
            }
            // The warning stays until the field is corrected, cancelled or reset by a later
            // successful change.
            if (state.Invalid) GUILayout.Label(Texts.T("Saisie invalide — placement conservé pour ce champ.", "Invalid input — this field's placement is unchanged."));
        }
    }
}
