/*
 * Copies chosen groups of placement data (saddle, rider seat and packs) from one preset onto a
 * copy of another, optionally rescaled by the ratio of their reference sizes. It also checks the
 * limits of a preset bundle. Into validates both inputs, builds a per-axis factor, copies each
 * requested group into the result, then validates the result again.
 */
using System;
using System.Linq;

namespace RenteNo {
internal static class PlacementCopy {
 internal static PresetRecord Into(PresetRecord source, PresetRecord target, PlacementParts parts, bool proportional) {
  // An empty selection, or any bit above the lowest three, is rejected.
  if (!PresetRules.Valid(source) || !PresetRules.Valid(target) || parts == 0 || ((int)parts & ~7) != 0) throw new ArgumentException("Invalid placement copy");
  // When proportional, each axis factor is target over source reference: with references 2 and 3
  // the factor is 1.5, so a position of 4 becomes 6. Otherwise every factor stays 1 and positions
  // copy unchanged.
  var result = target.Copy(); float[] factor = {1,1,1}; if (proportional) for (int i = 0; i < 3; ++i) factor[i] = target.reference[i] / source.reference[i];
  var likeSpecies = source.species == target.species;
  if ((parts & PlacementParts.Saddle) != 0) {
   result.enabled = source.enabled; result.position = V(source.position); result.rotation = (float[])source.rotation.Clone();
   // Scale goes the other way. When proportional it is kept as is; otherwise it is multiplied by
   // source over target reference, so scale 1 with references 2 and 3 becomes about 0.667.
   result.scale = source.scale.Select((x,i)=>proportional?x:x*source.reference[i]/target.reference[i]).ToArray();
   result.anchor = likeSpecies ? source.anchor : "";
  }
  if ((parts & PlacementParts.Rider) != 0) {
   result.seat = V(source.seat); result.seatRotation = (float[])source.seatRotation.Clone(); result.seatAnchor = likeSpecies ? source.seatAnchor : "";
  }
  if ((parts & PlacementParts.Packs) != 0) {
   result.packs = source.packs.Copy(); result.packs.position = V(source.packs.position);
   result.packs.scale = source.packs.scale.Select((x,i)=>proportional?x:x*source.reference[i]/target.reference[i]).ToArray();
   result.packs.spacing *= factor[0]; if(!likeSpecies) result.packs.anchor = "";
  }
  // Rescaling can push values out of range, so the finished result is checked again.
  if (!PresetRules.Valid(result)) throw new ArgumentException("Adapted placement exceeds bounds; use a manual reference");
  return result;

  float[] V(float[] v) => v.Select((x, i) => x * factor[i]).ToArray();
 }
}

[Serializable] internal sealed class PresetPack {
 public int format = 1; public System.Collections.Generic.List<PresetRecord> presets = new System.Collections.Generic.List<PresetRecord>();
 public System.Collections.Generic.List<string> dependencies = new System.Collections.Generic.List<string>();
 /// <summary>
 /// A valid pack holds 1 to 128 valid presets and up to 256 dependency strings, each at most 256
 /// characters with no control characters.
 /// </summary>
 internal bool Valid() => format == 1 && presets != null && presets.Count > 0 && presets.Count <= 128 && presets.All(PresetRules.Valid) && dependencies != null && dependencies.Count <= 256 &&
  dependencies.All(d => d != null && d.Length <= 256 && !d.Any(char.IsControl));
}
}
