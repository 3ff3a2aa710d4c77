/*
 * Picks the placement preset for a species and style within a scope, and decides which characters
 * can take saddles, storage, commands or riding. Resolve prefers the personal selection and falls
 * back to the catalog default that Default looks up. The capability checks read the mount
 * registry, the Growup component and flags stored on the character's network object. Attacks and
 * CrouchParameter read weapon and animator data, and InspectPrefabs logs that data for four fixed
 * prefabs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace RenteNo {
[Serializable] internal sealed class ActivePlacementRecord {
 public int format = 1; public int revision; public string scope = ""; public string species = ""; public string style = "";
 public string source = ""; public PresetRecord placement = new PresetRecord();
 /// <summary>
 /// A record is valid only when its own species and style equal those of the placement it carries,
 /// so the two cannot disagree.
 /// </summary>
 internal bool Valid() => format == 1 && revision > 0 && MountBridgeRules.Scope(scope) && PresetRules.Valid(placement) &&
  species == placement.species && style == placement.style && source != null && source.Length <= 128;
}

internal static class ScopedPresetSelection {
 internal static PresetRecord Default(PresetCatalog catalog, string scope, string species, string style) {
  // A catalog from another scope, or an invalid scope, yields null.
  if (catalog == null || catalog.scope != scope || !MountBridgeRules.Scope(scope)) return null;
  var key = species + "/" + style;
  // An entry under "species/style" comes first. Without one, classic Bjorn and classic Lox fall
  // back to their own catalog fields: for example, with no "Lox/classic" key the id is
  // catalog.loxDefault.
  var id = catalog.styleDefaults.TryGetValue(key, out var styled) ? styled : style == "classic" && species == "Bjorn" ? catalog.bjornDefault :
   style == "classic" && species == "Lox" ? catalog.loxDefault : "";
  // The preset must match species and style as well as the id. A copy is returned so that callers
  // can edit it apart from the catalog, and no match gives null.
  return catalog.presets.FirstOrDefault(r => r.id == id && r.species == species && r.style == style)?.Copy();
 }

 internal static PresetRecord Resolve(PersonalPresets personal, PresetCatalog catalog, string scope, string species, string style) =>
  PersonalPresetDefaults.SelectedScoped(personal, scope, species, style) ?? Default(catalog, scope, species, style);
}

internal static class MountCapabilities {
 internal sealed class WeaponAttack {
  internal readonly ItemDrop.ItemData Weapon;
  internal readonly bool Secondary;
  internal readonly string Animation;

  internal WeaponAttack(ItemDrop.ItemData weapon, bool secondary, string animation) {
   Weapon = weapon;
   Secondary = secondary;
   Animation = animation;
  }
 }

 /// <summary>
 /// Characters with a Growup component are excluded. Otherwise either a registry entry with saddles
 /// set or equipment already stored on the character qualifies it.
 /// </summary>
 internal static bool Supported(Character c) => c && !c.GetComponent<Growup>() && (MountRegistry.Get(Utils.GetPrefabName(c.gameObject))?.saddles == true || HasEquipment(c));
 internal static bool HasEquipment(Character c) {
  // Any of three stored values counts: the game's saddle flag, the packs flag, or a non-empty
  // saddle style string. An invalid network view counts as none.
  var z = c.GetComponent<ZNetView>(); return z && z.IsValid() && (z.GetZDO().GetBool(ZDOVars.s_haveSaddleHash,false) || z.GetZDO().GetBool("zf_mount_packs_v1",false) || z.GetZDO().GetString("zf_saddle_style_v1","").Length>0);
 }
 internal static bool CompanionSupported(Character c) => c && !c.GetComponent<Growup>() && SpeciesTraits.Riding(Utils.GetPrefabName(c.gameObject));
 internal static bool RidingSupported(Character c) => c && !c.IsPlayer() && !c.GetComponent<Growup>() && c.GetComponent<Humanoid>() && c.GetComponent<MonsterAI>() && MountRegistry.Allowed(Utils.GetPrefabName(c.gameObject));
 internal static bool StorageSupported(Character c) => c && !c.GetComponent<Growup>() && (MountRegistry.Get(Utils.GetPrefabName(c.gameObject))?.storage==true || HasEquipment(c));
 internal static void EnableCommands(Character c) {
  // Nothing changes before the configuration is ready, and Bjorn is made commandable only while
  // the registry's OwnTames setting is on.
  if (!Plugin.ConfigReady || !CompanionSupported(c) || (Utils.GetPrefabName(c.gameObject) == "Bjorn" && !MountRegistry.OwnTames)) return;
  var t = c.GetComponent<Tameable>(); if (t) t.m_commandable = true; }
 internal static System.Collections.Generic.List<WeaponAttack> Attacks(System.Collections.Generic.IEnumerable<ItemDrop.ItemData> items) {
  var result = new System.Collections.Generic.List<WeaponAttack>(); var unique = new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal);
  foreach (var item in items) {
   // Only items the AI uses while walking contribute attacks.
   if (item?.m_shared == null || !item.m_shared.m_aiWhenWalking) continue;
   add(item, item.m_shared.m_attack, false); add(item, item.m_shared.m_secondaryAttack, true);
  }
  return result;
  void add(ItemDrop.ItemData item, Attack attack, bool secondary) {
   // Attacks are kept unique by animation name with ordinal comparison, so when two share an
   // animation the earlier item, and its primary attack, win.
   if (attack == null || string.IsNullOrEmpty(attack.m_attackAnimation) || !unique.Add(attack.m_attackAnimation)) return;
   result.Add(new WeaponAttack(item, secondary, attack.m_attackAnimation));
  }
 }
 internal static string CrouchParameter(Animator animator) {
  if (!animator || !animator.runtimeAnimatorController) return null;
  // A name is returned only when some clip name contains "crouch" and a bool parameter named
  // crouching or crouch exists, ignoring case; otherwise the result is null.
  if (!animator.runtimeAnimatorController.animationClips.Any(c => c && c.name.IndexOf("crouch", StringComparison.OrdinalIgnoreCase) >= 0)) return null;
  return animator.parameters.FirstOrDefault(p => p.type == AnimatorControllerParameterType.Bool && (p.name.Equals("crouching", StringComparison.OrdinalIgnoreCase) || p.name.Equals("crouch", StringComparison.OrdinalIgnoreCase)))?.name;
 }
 internal static void InspectPrefabs() {
  foreach (var name in new[]{"Bjorn","Lox","Asksvin","Moose"}) {
   var character = Jotunn.Managers.PrefabManager.Instance.GetPrefab(name);
   if (!character || !character.GetComponent<Humanoid>()) continue;
   var humanoid = character.GetComponent<Humanoid>(); var animator = character.GetComponentInChildren<Animator>(true);
   // Default and random weapons are combined, keeping only objects with an ItemDrop, and the
   // unarmed weapon is appended after them.
   var items = (humanoid.m_defaultItems ?? Array.Empty<GameObject>()).Concat(humanoid.m_randomWeapon ?? Array.Empty<GameObject>()).Where(i => i && i.GetComponent<ItemDrop>()).Select(i => i.GetComponent<ItemDrop>().m_itemData).ToList();
   if (humanoid.m_unarmedWeapon) items.Add(humanoid.m_unarmedWeapon.m_itemData);
   var attacks = Attacks(items);
   foreach (var item in items) Plugin.Info($"MOUNT ITEM {name}: name={item.m_shared.m_name}, primary={item.m_shared.m_attack?.m_attackAnimation}, secondary={item.m_shared.m_secondaryAttack?.m_attackAnimation}, walking={item.m_shared.m_aiWhenWalking}, flying={item.m_shared.m_aiWhenFlying}");
   Plugin.Info($"MOUNT CAPABILITY {name}: crouch={CrouchParameter(animator) ?? "unavailable"}, native attacks={attacks.Count}");
   for (int i=0;i<attacks.Count;i++) Plugin.Info($"MOUNT ATTACK {name} {i+1}: weapon={attacks[i].Weapon.m_shared.m_name}, animation={attacks[i].Animation}, secondary={attacks[i].Secondary}");
   if (animator && animator.runtimeAnimatorController)
    Plugin.Info("MOUNT ANIMATOR " + name + ": params=" + string.Join(",", animator.parameters.Select(p=>p.name+":"+p.type))
     + "; clips=" + string.Join(",", animator.runtimeAnimatorController.animationClips.Where(c=>c).Select(c=>c.name).Distinct()));
  }
 }
}
}
