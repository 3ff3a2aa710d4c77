/*
 * Tracks which personal preset is chosen per species, per style and per server/world scope.
 * Choices are references built by PresetRules.Reference(false,id) and stored in several places: a
 * species-wide map that overrides the rest, per-style entries keyed species/style, the Bjorn and
 * lox fields for the classic style, and scoped entries keyed by MountBridgeRules.Key. Store,
 * Delete and ClearChoice keep these maps in line with the preset list, and MigrateScope copies
 * unscoped choices into one scope.
 */
namespace RenteNo{
using System;
using System.Linq;

internal static class PersonalPresetDefaults{
 internal static void MigrateScope(PersonalPresets p, string scope){
  // Runs once per library: a non-empty legacyChoiceScope marks the migration as done, while an
  // invalid scope leaves it unmarked so a later call can still migrate.
  if(p.legacyChoiceScope.Length!=0||!MountBridgeRules.Scope(scope))return;
  // Empty Bjorn or lox choices fall out at the personal: prefix filter.
  var references=p.styleChoices.Values.Concat(p.speciesChoices.Values).Concat(new[]{p.bjornChoice,p.loxChoice})
   .Where(k=>k.StartsWith("personal:",StringComparison.Ordinal)).Distinct();
  foreach(string key in references){
   PresetRecord source=p.presets.FirstOrDefault(x=>key==PresetRules.Reference(false,x.id));
   // Only presets with scaleFormat 2 are migrated, and an existing scoped choice is never
   // overwritten.
   if(source!=null&&source.scaleFormat==2){string scoped=MountBridgeRules.Key(scope,source.species,source.style);
    if(!p.scopedChoices.ContainsKey(scoped))p.scopedChoices[scoped]=key;}
  }
  p.legacyChoiceScope=scope;
 }
 internal static PresetRecord SelectedScoped(PersonalPresets personal,string scope,string species,string style){
  if(!MountBridgeRules.Scope(scope)||!personal.scopedChoices.TryGetValue(MountBridgeRules.Key(scope,species,style),out string reference))return null;
  // The reference must still resolve to a preset of the same species and style; a stale reference
  // yields null.
  return personal.presets.FirstOrDefault(r=>reference==PresetRules.Reference(false,r.id)&&r.species==species&&r.style==style)?.Copy();
 }
 internal static string StoreScoped(PersonalPresets personal,string scope,PresetRecord record){
  if(!MountBridgeRules.Scope(scope)||record.scaleFormat!=2)throw new ArgumentException("A server/world scope and a relative placement are required");
  string context=MountBridgeRules.Key(scope,record.species,record.style);
  // If another scope context already points at this record id, the stored copy gets a new GUID, so
  // saving here leaves the other context's choice unchanged.
  bool contentLibrarySelected=personal.scopedChoices.Any(k=>k.Key!=context&&k.Value==PresetRules.Reference(false,record.id));
  PresetRecord copy=record.Copy();
  if(contentLibrarySelected)copy.id=Guid.NewGuid().ToString();
  // Stored without activating, so the species-wide choice is untouched.
  Store(personal,copy,false);
  personal.scopedChoices[context]=PresetRules.Reference(false,copy.id);
  return copy.id;
 }
 internal static void ClearScoped(PersonalPresets personal,string scope,string species,string style)=>personal.scopedChoices.Remove(MountBridgeRules.Key(scope,species,style));
 internal static string Choice(PersonalPresets personal,string species,string style){
  // Lookup order: the species-wide choice first, then the species/style entry for a non-classic
  // style. For classic, the Bjorn field is used when species is Bjorn and the lox field for any
  // other species.
  if(!StyleIds.Supports(species,style))return "";
  if(personal.speciesChoices.TryGetValue(species,out string old))return old;
  if(style!="classic")return personal.styleChoices.TryGetValue(species+"/"+style,out string scoped)?scoped:"";
  return species=="Bjorn"?personal.bjornChoice:personal.loxChoice;
 }
 internal static PresetRecord Selected(PersonalPresets personal,string species,string style,Func<string,PresetRecord> resolve){
  string key=Choice(personal,species,style);PresetRecord r=key.Length==0?null:resolve(key);
  bool combined=personal.speciesChoices.ContainsKey(species);
  // A species-wide choice may come from another style and is restyled by ForStyle; choices from
  // the other sources must already match the requested style.
  return PresetRules.Valid(r)&&r.species==species&&(combined||r.style==style)?ForStyle(r,style):null;
 }
 internal static PresetRecord ForStyle(PresetRecord source,string style){
  // Throws for an invalid preset, or for a style that the preset's species does not support.
  if(!PresetRules.Valid(source)||!StyleIds.Supports(source.species,style))throw new ArgumentException("Incompatible preset species or style");
  PresetRecord copy=source.Copy();
  copy.style=style;
  return copy;
 }
 internal static void Store(PersonalPresets personal,PresetRecord record,bool activate){
  if(!PresetRules.Valid(record)||(activate&&record.scaleFormat!=2))throw new ArgumentException("A relative, valid personal model is required");
  // Works as an upsert by id: an existing record must keep its species and is replaced, while a
  // new record counts against the 128 limit.
  int index=personal.presets.FindIndex(r=>r.id==record.id);
  if(index>=0){
   if(personal.presets[index].species!=record.species)throw new ArgumentException("Personal preset species cannot change");
   personal.presets[index]=record.Copy();
  }else{
   if(personal.presets.Count>=128)throw new InvalidOperationException("Preset limit 128");
   personal.presets.Add(record.Copy());
  }
  // Activation sets the species-wide choice, which Choice then prefers over every style entry.
  if(activate)personal.speciesChoices[record.species]=PresetRules.Reference(false,record.id);
 }
 internal static void ClearChoice(PersonalPresets personal,string species){
  // Clears the species-wide, classic and every species/style choice for this species; scoped
  // choices stay in place.
  if(!PresetRules.Species(species))throw new ArgumentException("Unsupported preset species");
  personal.speciesChoices.Remove(species);
  if(species=="Bjorn")personal.bjornChoice="";else personal.loxChoice="";
  foreach(string k in personal.styleChoices.Keys.Where(k=>k.StartsWith(species+"/",StringComparison.Ordinal)).ToArray())personal.styleChoices.Remove(k);
 }
 internal static void Delete(PersonalPresets personal,string id){
  string reference=PresetRules.Reference(false,id);
  // Removes the preset and every favorite or choice pointing at it, so no later lookup meets its
  // reference.
  personal.presets.RemoveAll(r=>r.id==id);personal.favorites.Remove(reference);
  foreach(var kv in personal.scopedChoices.Where(k=>k.Value==reference).Select(k=>k.Key).ToArray())personal.scopedChoices.Remove(kv);
  foreach(var kv in personal.speciesChoices.Where(k=>k.Value==reference).Select(k=>k.Key).ToArray())personal.speciesChoices.Remove(kv);
  if(personal.bjornChoice==reference)personal.bjornChoice="";if(personal.loxChoice==reference)personal.loxChoice="";
  foreach(var kv in personal.styleChoices.Where(k=>k.Value==reference).Select(k=>k.Key).ToArray())personal.styleChoices.Remove(kv);
 }
}
}
