/*
 * An immediate-mode GUI panel that copies placement data from a chosen preset into a target preset
 * and moves preset packs in and out of the exchange folder. Sources and Exchange draw their
 * controls on every GUI pass. Clicks that change what gets drawn are not applied during drawing:
 * the cross-species toggle, paging, pack inspection and import confirmation are each stored in the
 * single `queued` slot. Tick later runs and clears that slot. Copy, export and import messages
 * share one `status` string. `review` keeps an inspected pack from the moment it is inspected
 * until its import is confirmed.
 */
using System;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using Jotunn.Managers; 
using UnityEngine;
namespace RenteNo
{
    internal sealed class PresetTransferPanel
    {
        /// <summary>
        /// The saddle, rider and packs flags feed Parts, and proportional matters only for
        /// cross-species copies. `queued` holds at most one deferred action, so a second click in
        /// the same pass replaces the first.
        /// </summary>
        private bool saddle=true, rider=true, packs=true, proportional=true, cross; private string file="", status=""; PresetPack review; Action queued;
        /// <summary>
        /// This is a zero-based index into pages of 30 rows. It is reset when cross mode changes
        /// and clamped again on every draw.
        /// </summary>
        int page;
        /// <summary>
        /// The slot is cleared before the action runs, so a throwing action is not retried. Its
        /// message goes to status instead of escaping the GUI pass.
        /// </summary>
        internal void Tick(){var a=queued;queued=null;if(a!=null){try{a();}catch(Exception e){status=e.Message;}}}
        /// <summary>
        /// With all three toggles off this yields the zero value, meaning no parts are selected.
        /// </summary>
        internal PlacementParts Parts => (saddle?PlacementParts.Saddle:0)|(rider?PlacementParts.Rider:0)|(packs?PlacementParts.Panniers:0);
        internal void Options() { using (new GUILayout.HorizontalScope()) { saddle=GUILayout.Toggle(saddle,Texts.T("Copier selle","Copy saddle")); rider=GUILayout.Toggle(rider,Texts.T("Cavalier","Rider")); packs=GUILayout.Toggle(packs,Texts.T("Sacoches","Panniers"));} }
        /// <summary>
        /// Proportional adaptation is requested only when the species differ and the option is on.
        /// The fresh Guid keeps the copy's id separate from both the source and the target.
        /// </summary>
        internal PresetRecord Copy(PresetRecord source,PresetRecord target)
        { var r=PlacementCopy.Into(source,target,Parts,source.species!=target.species&&proportional); r.id=Guid.NewGuid().ToString(); r.name=source.name; return r; }
        /// <summary>
        /// Toggling cross mode resets the page, so a page number from the other list is not reused.
        /// </summary>
        internal void Sources(PresetRecord target,Action<PresetRecord> choose)
        { Options(); var nextCross=GUILayout.Toggle(cross,Texts.T("Copier depuis une autre espèce (action distincte)","Copy from another species (separate action)")); if(nextCross!=cross)queued=()=>{cross=nextCross;page=0;}; if(cross){proportional=GUILayout.Toggle(proportional,Texts.T("Adapter proportionnellement à l’espèce cible","Adapt to target species proportions")); GUILayout.Label(Texts.T("Les chemins d’os sont retirés ; vérifier les nouvelles attaches.","Bone paths are removed; inspect the target attachments."));}
          // Server presets, when a server library exists, come first and are tagged true; personal
          // presets follow, tagged false. Cross mode keeps only other species, and normal mode
          // keeps only the target's species.
          var all=(PresetLibrary.Server?.presets.Select(r=>(r,true))??Enumerable.Empty<(PresetRecord,bool)>()).Concat(PresetLibrary.Personal.presets.Select(r=>(r,false))).Where(t=>cross?t.r.species!=target.species:t.r.species==target.species).ToArray();
          // With 61 entries the highest page is (61-1)/30 = 2 and the label reads "1 / 3". An
          // empty list clamps to page 0 and reads "1 / 1". The next button increments without a
          // bound and relies on this clamp on the following pass.
          page=Math.Max(0,Math.Min(page,(Math.Max(1,all.Length)-1)/30)); using(new GUILayout.HorizontalScope()){if(GUILayout.Button("◀",GUILayout.Width(45))){queued=()=>page=Math.Max(0,page-1);} GUILayout.Label((page+1)+" / "+Math.Max(1,(all.Length+29)/30)); if(GUILayout.Button("▶",GUILayout.Width(45))){queued=()=>page++;}}
          // Favorites are matched through the reference built from the source kind and the id, so
          // a server preset and a personal preset with the same id are told apart. A failed copy
          // leaves choose uncalled.
          foreach(var (r,serverSource) in all.Skip(page*30).Take(30)){ string reference=PresetRules.Reference(serverSource,r.id); if(GUILayout.Button((cross?r.species+" / ":"")+StyleNames.Name(r.style)+" · "+r.name+" · "+(serverSource?Texts.T("Serveur","Server"):Texts.T("Personnel","Personal"))+(PresetLibrary.Personal.favorites.Contains(reference)?" ★":""))) { try{ choose(Copy(r,target)); status=Texts.T("Copie indépendante prête à prévisualiser ; équipement inchangé.","Independent copy ready to preview; equipment unchanged.");}catch(Exception e){status=e.Message;} } }
          GUILayout.Label(status); }
        /// <summary>
        /// Export runs at once rather than being queued, and whatever string ExportPack returns
        /// becomes the status.
        /// </summary>
        internal void Exchange(string species)
        { if(GUILayout.Button(Texts.T("Exporter tous mes presets de cette espèce","Export all my presets of this species"))) { try{status=PresetLibrary.ExportPack(PresetLibrary.Personal.presets.Where(r=>r.species==species));}catch(Exception e){status=e.Message;} }
          // Without a server library, an empty sequence is passed to ExportPack.
          if(GUILayout.Button(Texts.T("Exporter les références serveur de cette espèce","Export server references for this species"))) { try{status=PresetLibrary.ExportPack(PresetLibrary.Server?.presets.Where(r=>r.species==species)??Enumerable.Empty<PresetRecord>());}catch(Exception e){status=e.Message;} }
          // The filename field is limited to 255 characters.
          GUILayout.Label(Texts.T("Nom du pack JSON dans le dossier exchange","Pack JSON filename in the exchange folder")); file=GUILayout.TextField(file,255);
          // On failure review is cleared, so a pack from an earlier inspection cannot be confirmed
          // afterwards.
          if(GUILayout.Button(Texts.T("Analyser avant import","Inspect before import"))) queued=()=>{try{review=PresetLibrary.InspectPack(file); status="";}catch(Exception e){review=null; status=e.Message;}}
          ;
          // `name` counts pack entries whose species, style and name all match a personal preset;
          // that count is shown as renamed conflicts, and replacements are always shown as 0.
          // Unauthorized species are listed once each. review is cleared only after a successful
          // import.
          if(review!=null){ var name=review.presets.Count(r=>PresetLibrary.Personal.presets.Any(p=>p.species==r.species&&p.style==r.style&&p.name==r.name)); var unauthorized=string.Join(", ",review.presets.Select(r=>r.species).Distinct().Where(s=>!MountRegistry.Allowed(s))); GUILayout.Box(Texts.T("Ajouts : ","Additions: ")+review.presets.Count+Texts.T(" ; remplacements : 0 ; noms en conflit renommés : ","; replacements: 0; conflicting names renamed: ")+name+"\n"+Texts.T("Espèces absentes/non autorisées : ","Missing/unauthorized species: ")+(unauthorized.Length>0?unauthorized:"—")+"\n"+Texts.T("Dépendances : ","Dependencies: ")+string.Join(", ",review.dependencies)); if(GUILayout.Button(Texts.T("Confirmer l’import personnel sans activation","Confirm personal import without activation"))) queued=()=>{try{PresetLibrary.ImportPack(review); review=null; status=Texts.T("Importé. Sélectionner un preset pour le copier ou le publier avec les droits admin.","Imported. Select a preset to copy it or publish it with admin access.");}catch(Exception e){status=e.Message;}}; }
          // The status line is followed by the PresetLibrary.Exchange text.
          GUILayout.Label(status); GUILayout.Label(PresetLibrary.Exchange); }
    }
}
