/*
 * Validates a JSON object that maps species names to SexMode names, and resolves a species' mode:
 * Deer is always MaleFemale, and otherwise an override wins over the baseline.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RenteNo;

internal static class SpeciesSexRules {
 internal static Dictionary<string,SexMode> Parse(string json){
  if(json==null || json.Length>32768) throw new ArgumentException("Sex overrides exceed the configuration limit");
  string trimmed=json.Trim();
  // Only the trimmed text is checked for braces; the untrimmed json is what gets deserialized.
  if(!trimmed.StartsWith("{",StringComparison.Ordinal) || !trimmed.EndsWith("}",StringComparison.Ordinal)) throw new ArgumentException("Sex overrides must be a JSON object");
  var values=PresetJson.FromJson<Dictionary<string,string>>(json);
  if(values==null || values.Count>256) throw new ArgumentException("Expected at most 256 species sex overrides");
  var result=new Dictionary<string,SexMode>(StringComparer.Ordinal);
  foreach(var pair in values){
   // Mode names must match a SexMode member exactly, case included; Player and Deer cannot be
   // overridden, and one bad pair rejects the whole object.
   if(!MountBridgeRules.Prefab(pair.Key) || pair.Key=="Player" || pair.Key=="Deer" || !Enum.GetNames(typeof(SexMode)).Contains(pair.Value)) throw new ArgumentException("Invalid species/sex mode: "+pair.Key+"; use Disabled, MaleFemale or Hermaphrodite. Deer sex follows stars.");
   result.Add(pair.Key,(SexMode)Enum.Parse(typeof(SexMode),pair.Value));
  }
  return result;
 }

 internal static SexMode Resolve(string species,SexMode baseline,Dictionary<string,SexMode> overrides){
  if(species=="Deer") return SexMode.MaleFemale;
  SexMode mode;
  return overrides.TryGetValue(species,out mode) ? mode : baseline;
 }
}
