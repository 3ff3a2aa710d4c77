using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace RenteNo
{
    /// <summary>
    /// Text and slider fields for one placement draft, shared by the F9 panel and the admin wizard.
    /// Pages and attachment parts are 0 saddle model, 1 rider seat and 2 panniers. Typed values wait
    /// in their fields until Enter, focus loss or CommitAll writes them into the draft.
    /// </summary>
    internal sealed class PlacementControls
    {
        /// <summary>
        /// Keyed by part and quantity, e.g. "m.rot.y" for the model's y rotation, "s.pos.x" for the
        /// seat and "p.scale.z" or "p.spacing" for the panniers.
        /// </summary>
        private readonly Dictionary<string, NumericDraft> inputs = new Dictionary<string, NumericDraft>();
        /// <summary>
        /// The accepted range of each field drawn, as (minimum, maximum).
        /// </summary>
        private readonly Dictionary<string, Vector2> limits = new Dictionary<string, Vector2>();
        /// <summary>
        /// Per part: the attachment path being typed, and the stored path it started from.
        /// </summary>
        private readonly Dictionary<int, string> anchorInputs = new Dictionary<int, string>();
        private readonly Dictionary<int, string> anchorValues = new Dictionary<int, string>();
        private bool keepLayout;
        internal string Message = "";

        /// <summary>
        /// Typed numbers not yet committed, or a typed attachment path that differs from the stored
        /// one, count as unsaved changes.
        /// </summary>
        internal bool Dirty => inputs.Values.Any(n => n.Dirty) || anchorInputs.Any(a => a.Value != Stored(a.Key));

        private string Stored(int part) => anchorValues.TryGetValue(part, out string path) ? path : "";

        /// <summary>
        /// Drops every pending field, so the next draw reloads them from the draft.
        /// </summary>
        internal void Clear()
        {
            inputs.Clear(); limits.Clear(); anchorInputs.Clear(); anchorValues.Clear(); Message = "";
        }

        /// <summary>
        /// All or nothing: every pending field is checked before anything is written, so one invalid
        /// field leaves the whole draft untouched. A typed attachment path that was never applied
        /// also refuses, rather than saving the old path silently.
        /// </summary>
        internal bool CommitAll(PlacementPreset draft)
        {
            if (anchorInputs.Any(a => a.Value != Stored(a.Key)))
            { Message = Texts.T("Chemin d’attache saisi mais non appliqué : Appliquer ou Annuler.", "Attachment path typed but not applied: Apply or Cancel."); return false; }
            Dictionary<string, double> values = new Dictionary<string, double>();
            foreach (KeyValuePair<string, NumericDraft> pair in inputs)
                if (pair.Value.Dirty)
                {
                    Vector2 range = limits[pair.Key];
                    if (!CalibrationMath.Parse(pair.Value.Text, range.x, range.y, out double value))
                    { pair.Value.Invalid = true; Message = Invalid(range); return false; }
                    values[pair.Key] = value;
                }
            foreach (KeyValuePair<string, double> pair in values)
            {
                Set(draft, pair.Key, (float)pair.Value);
                inputs[pair.Key].Reset(Get(draft, pair.Key));
            }
            Message = "";
            return true;
        }

        internal void Draw(PlacementPreset draft, MountPlacement placement, int page)
        {
            if (page == 2)
                draft.Packs.enabled = GUILayout.Toggle(draft.Packs.enabled, Texts.T("Placement personnalisé des sacoches", "Custom pannier placement"));
            Attachment(draft, placement, page);
            string p = page == 0 ? "m" : page == 1 ? "s" : "p";
            Field(draft, p + ".pos.x", Texts.T("Gauche / Droite", "Left / Right"));
            Field(draft, p + ".pos.y", Texts.T("Bas / Haut", "Down / Up"));
            Field(draft, p + ".pos.z", Texts.T("Arrière / Avant", "Back / Forward"));
            Field(draft, p + ".rot.x", Texts.T("Pencher avant / arrière", "Tilt forward / back"));
            Field(draft, p + ".rot.y", Texts.T("Pivoter gauche / droite", "Turn left / right"));
            Field(draft, p + ".rot.z", Texts.T("Incliner gauche / droite", "Lean left / right"));
            // The rider seat has no scale of its own.
            if (page == 1) return;
            Field(draft, p + ".scale.x", Texts.T("Largeur", "Width"));
            Field(draft, p + ".scale.y", Texts.T("Hauteur", "Height"));
            Field(draft, p + ".scale.z", Texts.T("Longueur", "Length"));
            if (page == 2) Field(draft, "p.spacing", Texts.T("Écart entre les sacoches", "Gap between panniers"));
        }

        /// <summary>
        /// Shows the part's attachment path. A path is applied only by the Apply button: on a ready
        /// mount through Reanchor, which can keep the current world position; without a mount the
        /// valid path is stored as typed.
        /// </summary>
        internal void Attachment(PlacementPreset draft, MountPlacement placement, int part)
        {
            string stored = part == 0 ? draft.Anchor : part == 1 ? draft.SeatAnchor : draft.Packs.anchor;
            // A field nobody is typing in follows the draft, which a fit or a copy may have changed.
            if (!anchorValues.ContainsKey(part) || anchorInputs[part] == anchorValues[part]) anchorValues[part] = anchorInputs[part] = stored;
            bool ready = placement && placement.Ready();
            GUILayout.Label(Texts.T("Attache : ", "Attachment: ") + (stored.Length == 0 ? Texts.T("os natif", "native bone") : stored));
            string typed;
            using (new GUILayout.HorizontalScope())
            {
                typed = GUILayout.TextField(anchorInputs[part], 256);
                // The arrows step through the mount's own attachment points, in its sorted order.
                if (ready && GUILayout.Button("◀", GUILayout.Width(35))) typed = Step(placement.Anchors, typed, -1);
                if (ready && GUILayout.Button("▶", GUILayout.Width(35))) typed = Step(placement.Anchors, typed, 1);
            }
            anchorInputs[part] = typed;
            keepLayout = GUILayout.Toggle(keepLayout, Texts.T("Conserver la position actuelle en changeant d’attache", "Keep the current position when changing attachment"));
            using (new GUILayout.HorizontalScope())
            {
                bool enabled = GUI.enabled;
                GUI.enabled = enabled && typed != stored;
                if (GUILayout.Button(Texts.T("Appliquer l’attache", "Apply attachment")))
                {
                    if (ready ? placement.Reanchor(draft, part, typed, keepLayout) : PresetRules.Anchor(typed) && Store(draft, part, typed))
                    { anchorValues[part] = typed; Message = ""; }
                    else Message = Texts.T("Attache introuvable ou position hors limites : chemin précédent conservé.", "Attachment not found or position out of range: previous path kept.");
                }
                if (GUILayout.Button(Texts.T("Annuler la saisie", "Cancel typing"))) anchorInputs[part] = anchorValues[part];
                GUI.enabled = enabled;
            }
        }

        /// <summary>
        /// Without a mount nothing can be resolved, so the path is stored as is, like Reanchor does
        /// when it does not keep the layout.
        /// </summary>
        private static bool Store(PlacementPreset draft, int part, string path)
        {
            if (part == 0) { draft.Anchor = path; draft.Enabled = true; }
            else if (part == 1) { draft.SeatAnchor = path; draft.Enabled = true; }
            else draft.Packs.anchor = path;
            return true;
        }

        /// <summary>
        /// A path not in the list starts from the first (or last) attachment point; the ends wrap.
        /// </summary>
        private static string Step(string[] anchors, string current, int direction)
        {
            if (anchors.Length == 0) return current;
            int index = Array.IndexOf(anchors, current);
            if (index < 0) return anchors[direction > 0 ? 0 : anchors.Length - 1];
            return anchors[(index + direction + anchors.Length) % anchors.Length];
        }

        private void Field(PlacementPreset draft, string key, string label)
        {
            Vector2 range = Range(key);
            limits[key] = range;
            float value = Get(draft, key);
            if (!inputs.TryGetValue(key, out NumericDraft state)) inputs[key] = state = new NumericDraft(value);
            bool focus = GUI.GetNameOfFocusedControl() == key;
            if (focus && !state.Editing) state.Begin(value);
            if (!state.Editing && !state.Dirty) state.Reset(value);
            bool enter = focus && Event.current.type == EventType.KeyDown && (Event.current.keyCode == KeyCode.Return || Event.current.keyCode == KeyCode.KeypadEnter);
            bool scale = key.Contains(".scale."), rotation = key.Contains(".rot.");
            bool sliderChanged;
            float sliderValue;
            string typed;
            using (new GUILayout.HorizontalScope())
            {
                GUILayout.Label(label, GUILayout.Width(200));
                // GUI.changed is isolated around the slider so only its own movement counts.
                bool wasChanged = GUI.changed;
                GUI.changed = false;
                // Scale runs on the 0..1 log curve; positions widen past ±3 to include the value.
                sliderValue = scale ? (float)CalibrationMath.Slider(value) : value;
                sliderValue = GUILayout.HorizontalSlider(sliderValue, scale ? 0f : rotation ? range.x : Mathf.Max(range.x, Mathf.Min(-3f, value)),
                    scale ? 1f : rotation ? range.y : Mathf.Min(range.y, Mathf.Max(3f, value)));
                sliderChanged = GUI.changed;
                GUI.changed |= wasChanged;
                Color oldColor = GUI.color;
                if (state.Invalid) GUI.color = new Color(1f, .55f, .5f);
                GUI.SetNextControlName(key);
                typed = GUILayout.TextField(state.Text, GUILayout.Width(115));
                GUI.color = oldColor;
            }
            bool focused = GUI.GetNameOfFocusedControl() == key;
            if (focused && !state.Editing) state.Begin(value);
            if (typed != state.Text) state.Edit(typed);
            if (enter) { if (Commit(draft, key, state)) GUI.FocusControl(""); if (Event.current.type != EventType.Used) Event.current.Use(); }
            else if (state.Editing && !focused) { if (state.Dirty) Commit(draft, key, state); state.Editing = false; }
            if (sliderChanged)
            {
                float next = scale ? (float)CalibrationMath.Factor(sliderValue) : sliderValue;
                Set(draft, key, Mathf.Clamp(next, range.x, range.y));
                state.Reset(Get(draft, key));
            }
            if (state.Invalid) GUILayout.Label(Invalid(range));
        }

        private bool Commit(PlacementPreset draft, string key, NumericDraft state)
        {
            Vector2 range = limits[key];
            if (!state.Commit(range.x, range.y, out double value)) { Message = Invalid(range); return false; }
            Set(draft, key, (float)value);
            Message = "";
            return true;
        }

        private static string Invalid(Vector2 range) =>
            Texts.Format("Valeur invalide : {0:G9} à {1:G9}. Corriger le champ rouge.", "Invalid value: {0:G9} to {1:G9}. Correct the red field.", range.x, range.y);

        /// <summary>
        /// Positions −20 to 20 units and rotations −180 to 180 degrees for every part; the model
        /// scales 0.001 to 1000 and the panniers 0.01 to 100, with a gap of −10 to 10.
        /// </summary>
        private static Vector2 Range(string key) =>
            key == "p.spacing" ? new Vector2(-10f, 10f) : key.Contains(".rot.") ? new Vector2(-180f, 180f) :
            key.StartsWith("p.scale") ? new Vector2(.01f, 100f) : key.Contains(".scale.") ? new Vector2(.001f, 1000f) : new Vector2(-20f, 20f);

        /// <summary>
        /// The axis comes from the final character of the key: x, y, or anything else for z.
        /// </summary>
        private static int Axis(string key) => key.EndsWith("x") ? 0 : key.EndsWith("y") ? 1 : 2;

        private static Vector3 Vector(PlacementPreset p, string key) =>
            key.StartsWith("m.pos") ? p.Position : key.StartsWith("m.rot") ? p.Rotation : key.StartsWith("m.scale") ? p.Scale : key.StartsWith("s.pos") ? p.Seat : p.SeatRotation;

        private static float[] Values(PackPlacement packs, string key) =>
            key.StartsWith("p.pos") ? packs.position : key.StartsWith("p.rot") ? packs.rotation : packs.scale;

        private static float Get(PlacementPreset p, string key) =>
            key == "p.spacing" ? p.Packs.spacing : key.StartsWith("p.") ? Values(p.Packs, key)[Axis(key)] : Vector(p, key)[Axis(key)];

        /// <summary>
        /// An unchanged value writes nothing, so focusing a field does not turn customisation on.
        /// Any real edit enables the edited part's placement, so the change takes effect. Pannier
        /// arrays are replaced rather than written in place, so no other copy shares the change.
        /// </summary>
        private static void Set(PlacementPreset p, string key, float value)
        {
            if (value.Equals(Get(p, key))) return;
            if (key == "p.spacing") p.Packs.spacing = value;
            else if (key.StartsWith("p."))
            {
                float[] values = (float[])Values(p.Packs, key).Clone();
                values[Axis(key)] = value;
                if (key.StartsWith("p.pos")) p.Packs.position = values; else if (key.StartsWith("p.rot")) p.Packs.rotation = values; else p.Packs.scale = values;
            }
            else
            {
                Vector3 vector = Vector(p, key);
                vector[Axis(key)] = value;
                if (key.StartsWith("m.pos")) p.Position = vector; else if (key.StartsWith("m.rot")) p.Rotation = vector; else if (key.StartsWith("m.scale")) p.Scale = vector; else if (key.StartsWith("s.pos")) p.Seat = vector; else p.SeatRotation = vector;
            }
            if (key.StartsWith("p.")) p.Packs.enabled = true; else p.Enabled = true;
        }
    }
}
