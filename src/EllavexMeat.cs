/*
 * Runs taming, pregnancy and growth for the named species on a server clock (milliseconds), with
 * the timestamps stored in each creature's ZDO, and swaps in repainted coats for level-one
 * characters. The meal postfix keeps a current and a previous meal window with their meat factors,
 * and the taming prefix drains the stored taming time using those windows. Conception stamps a
 * pregnancy start, which IsDue compares with the pregnancy duration and reset clears. A growth
 * start stamped by Growup or on first query drives the reported spawn age. Only the ZDO owner
 * writes these keys; non-owners only read them.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Utils;
using UnityEngine;
using static RenteNo.CreatureState;

namespace RenteNo
{
 /// <summary>
 /// ZDO keys and helpers shared by every patch here through the static import. A stored -1 marks an
 /// unset timestamp.
 /// </summary>
 internal static class CreatureState
 {
  internal const string MealStart = "zf_meal_start_v1";
  internal const string MealEnd = "zf_meal_end_v1";
  internal const string MealFactor = "zf_meal_factor_v1";
  internal const string PreviousStart = "zf_previous_meal_start_v1";
  internal const string PreviousEnd = "zf_previous_meal_end_v1";
  internal const string PreviousFactor = "zf_previous_meal_factor_v1";
  internal const string PregnancyStart = "zf_pregnancy_start_v1";
  internal const string GrowthStart = "zf_growth_start_v1";
  internal const string SignedPregnancy = "zf_pregnancy_signed_v1";
  /// <summary>
  /// A pregnancy counts as started with either a stamped time or the signed flag, even when the
  /// stamp is still -1.
  /// </summary>
  static internal bool HasPregnancyStart(ZDO z)
  { return z.GetLong(PregnancyStart, -1L) >= 0L || z.GetBool(SignedPregnancy, false); }
  /// <summary>
  /// A ZDO without a stored health counts as alive; only a stored health of zero or less is dead.
  /// </summary>
  static internal bool Alive(ZDO z)
  { return z.GetFloat(ZDOVars.s_health, 1f) > 0f; }
  /// <summary>
  /// Returns false with a null zdo when the view is missing, invalid or owned elsewhere, so callers
  /// never write a ZDO they do not own.
  /// </summary>
  static internal bool Owner(Component component, out ZDO zdo)
  {
   ZNetView view = component.GetComponent<ZNetView>(); zdo = null;
   if (!view || !view.IsValid() || !view.IsOwner()) return false;
   zdo = view.GetZDO(); return true;
  }
  static internal bool Is(Component component, string prefab)
  { return Utils.GetPrefabName(component.gameObject) == prefab; }
  static internal bool Breeding(Component component)
  { return Is(component, "Bjorn") || Is(component, "Hare"); }
  static internal bool Baby(Component component)
  {
   Growup growup = component.GetComponent<Growup>();
   return growup && growup.m_grownPrefab && (growup.m_grownPrefab.name == "Bjorn" || growup.m_grownPrefab.name == "Hare");
  }
  /// <summary>
  /// Lazily stamps a missing timestamp with now and returns it. For example, an unset GrowthStart
  /// at now=5000 is stored and returned as 5000.
  /// </summary>
  static internal long Start(ZDO zdo, string key, long now)
  {
   long start = zdo.GetLong(key, -1L);
   // A signed pregnancy with no stamp is left at -1 and nothing is written.
   if (start < 0L && !(key == PregnancyStart && zdo.GetBool(SignedPregnancy, false))) {
   start = now; zdo.Set(key, now); }
   return start;
  }
 }

 [HarmonyPatch(typeof(Tameable), "OnConsumedItem")]
 static class ConsumedMeat
 {
  [HarmonyPostfix]
  static void Postfix(Tameable __instance, ItemDrop item)
  {
   if (!Is(__instance, "Bjorn") || !Owner(__instance, out ZDO zdo)) return;
   string meat = item.m_itemData.m_dropPrefab
    ? item.m_itemData.m_dropPrefab.name : Utils.GetPrefabName(item.gameObject);
   // Without a server time or a meat table, the meal is not recorded at all.
   if (!ServerClock.TryNow(out long now) || Plugin.ValidMeats == null)
   {
    return;
   }
   // Only a newly owned meal row supersedes the visible previous meal.
   zdo.Set(PreviousStart, zdo.GetLong(MealStart, -1L));
   // A meal still running is cut off at now, so the two windows do not overlap. For example,
   // MealEnd=9000 with now=6000 stores 6000.
   zdo.Set(PreviousEnd, Math.Min(now, zdo.GetLong(MealEnd, -1L)));
   zdo.Set(PreviousFactor, zdo.GetFloat(MealFactor, 1f));
   zdo.Set(MealStart, now);
   // m_fedDuration is in seconds and is converted to ms. For example, 600 s at now=1000 gives an
   // end of 601000.
   zdo.Set(MealEnd, now + (long)(__instance.m_fedDuration * 1000f));
   // Meats missing from the table weigh 1.
   zdo.Set(MealFactor, Plugin.ValidMeats.TryGetValue(meat, out float f) ? f : 1f);
   Plugin.Info(string.Format("Bjorn ate {0}; coefficient {1:0.###}, owner {2}, ZDO {3}.",
     meat, zdo.GetFloat(MealFactor, 0f), zdo.GetOwner(), zdo.m_uid));
  }
 }

 [HarmonyPatch(typeof(Tameable), "DecreaseRemainingTime")]
 static class BearProgress
 {
  [HarmonyPrefix, HarmonyPriority(Priority.Last)]
  static bool Prefix(Tameable __instance, float time)
  {
   // Returning true lets the native countdown run for other creatures, or when OwnTames is off.
   // Every later path skips it.
   if (!Is(__instance, "Bjorn") || !MountRegistry.OwnTames) return true;
   if (Plugin.ValidMeats == null || !Owner(__instance, out ZDO zdo)
     || !ServerClock.TryNow(out long now))
    return false;
   // No progress while the creature is tamed, hungry, alerted or lacking a MonsterAI, because a
   // null MonsterAI makes the comparison true.
   if (__instance.IsTamed() || __instance.IsHungry()
     || __instance.GetComponent<MonsterAI>()?.IsAlerted() != false) return false;
   float raw = zdo.GetFloat(ZDOVars.s_tameTimeLeft, __instance.m_tamingTime);
   // The timestamp where this tick's interval begins. For example, now=100000 and time=2 give
   // 98000. A negative time is clamped to 0.
   double elapsed = now - Math.Max(0f, time) * 1000d;
   // Adds the weighted overlap of the interval with the current meal and with the previous meal,
   // then subtracts the tick length itself.
   double effective = ProgressMath.WeightedSeconds(elapsed, now,
     zdo.GetLong(MealStart, -1L), zdo.GetLong(MealEnd, -1L), zdo.GetFloat(MealFactor, 1f))
     + ProgressMath.WeightedSeconds(elapsed, now,
     zdo.GetLong(PreviousStart, -1L), zdo.GetLong(PreviousEnd, -1L),
     zdo.GetFloat(PreviousFactor, 1f)) - Math.Max(0f, time);
   effective *= TamingSpeed.Multiplier(__instance);
   // Remaining time never drops below zero.
   zdo.Set(ZDOVars.s_tameTimeLeft, Math.Max(0f, raw - (float)effective));
   return false;
  }
 }

 [HarmonyPatch(typeof(Procreation), "MakePregnant")]
 static class BeginPregnancy
 {
  [HarmonyPostfix]
  static void Postfix(Procreation __instance, bool __runOriginal)
  {
   // Stamps only after the original actually ran and left the pregnant flag set.
   if (!__runOriginal || !Breeding(__instance) || !Owner(__instance, out ZDO zdo)
     || zdo.GetLong(ZDOVars.s_pregnant, 0L) == 0L) return;
   BearGenetics.Conceived(__instance);
   // Native, validated conception begins real gestation. Never force birth.
   zdo.Set(SignedPregnancy, false);
   // Without a clock the start stays -1, and the first owned IsDue call stamps it later.
   zdo.Set(PregnancyStart, ServerClock.TryNow(out long now)
     ? now : -1L);
   Plugin.Info("BREEDING pregnancy START species="
     + Utils.GetPrefabName(__instance.gameObject)
     + " ZDO=" + zdo.m_uid + " owner=" + zdo.GetOwner()
     + " realStartMs=" + zdo.GetLong(PregnancyStart, 0L)
     + " durationSeconds=" + __instance.m_pregnancyDuration
     + "; native success, no forced birth.");
  }
 }

 [HarmonyPatch(typeof(Procreation), "IsDue")]
 static class RealPregnancy
 {
  [HarmonyPrefix]
  static bool Prefix(Procreation __instance, ref bool __result)
  {
   if (!Breeding(__instance)) return true;
   // For these species, the result stays false on every early exit, so the native due check never
   // runs.
   __result = false;
   if (!Owner(__instance, out ZDO zdo) || !ServerClock.TryNow(out long now)
     || zdo.GetLong(ZDOVars.s_pregnant, 0L) == 0L)
    return false;
   long start = Start(zdo, PregnancyStart, now);
   // Due once the real seconds since the stamp reach m_pregnancyDuration.
   __result = ProgressMath.AgeSeconds(now, start) >= __instance.m_pregnancyDuration;
   return false;
  }
 }

 [HarmonyPatch(typeof(Procreation), "ResetPregnancy")]
 static class ResetPregnancy
 {
  [HarmonyPostfix]
  static void Postfix(Procreation __instance)
  {
   // Clears both the stamp and the signed flag, so the next conception starts fresh.
   if (Breeding(__instance) && Owner(__instance, out ZDO zdo))
   { zdo.Set(PregnancyStart, -1L); zdo.Set(SignedPregnancy, false); }
  }
 }

 [HarmonyPatch(typeof(Growup), "Start")]
 static class BeginGrowth
 {
  [HarmonyPostfix]
  static void Postfix(Growup __instance)
  {
   if (Baby(__instance) && Owner(__instance, out ZDO zdo)
     && ServerClock.TryNow(out long now))
    Start(zdo, GrowthStart, now);
  }
 }

 [HarmonyPatch(typeof(BaseAI), "GetTimeSinceSpawned")]
 static class RealGrowth
 {
  [HarmonyPrefix]
  static bool Prefix(BaseAI __instance, ref TimeSpan __result)
  {
   if (!Baby(__instance)) return true;
   // Babies report zero age until a growth start exists.
   __result = TimeSpan.Zero; // never real playtime
   ZNetView view = __instance.GetComponent<ZNetView>();
   if (!view || !view.IsValid() || !ServerClock.TryNow(out long now))
    return false;
   ZDO zdo = view.GetZDO(); long start = zdo.GetLong(GrowthStart, -1L);
   // Only the owner may stamp a missing start. A non-owner keeps reporting zero until the stamp
   // replicates.
   if (start < 0L && view.IsOwner()) start = Start(zdo, GrowthStart, now);
   if (start >= 0L) __result = TimeSpan.FromSeconds(ProgressMath.AgeSeconds(now, start));
   return false;
  }
 }

 internal sealed class DeerAppearance : MonoBehaviour
 {
  /// <summary>
  /// Static, so painted textures are shared by every instance. Restore never destroys them.
  /// </summary>
  static readonly Dictionary<string, Texture2D> textures = new();
  /// <summary>
  /// The renderer, mesh and materials of each swapped renderer, kept so Restore can put them back.
  /// </summary>
  readonly List<(SkinnedMeshRenderer renderer, Mesh mesh, Material[] materials)> originals = new();
  readonly List<Material> owned = new();
  /// <summary>
  /// failed stays set after Restore, so a character whose repaint threw is never retried.
  /// </summary>
  bool applied, failed;

  internal void Refresh(Character character)
  {
   // Skips work when no graphics device exists.
   if (!character || SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null) return;
   // Characters above level one get their native look back.
   if (character.GetLevel() > 1) { Restore(); return; }
   // When no renderer matched, applied stays false, so a later call tries again.
   if (applied || failed) return;
   try
   {
    foreach (SkinnedMeshRenderer renderer in character.GetComponentsInChildren<SkinnedMeshRenderer>(true))
    {
     if (!renderer || !renderer.sharedMesh) continue;
     DeerCoatSurface surface = DeerCoatSurface.Read(renderer, character.transform);
     // Read returns null for renderers it cannot repaint, which are left untouched.
     if (surface == null) continue;
     Material[] native = renderer.sharedMaterials;
     Material[] painted = (Material[])native.Clone();
     bool changed = false;
     for (int i = 0; i < native.Length; i++)
     {
      Material source = native[i];
      // Materials without a main texture keep their native entry in the painted array.
      if (!source || !source.mainTexture) continue;
      Material copy = new Material(source) { name = "ZF_DoeSpots_" + source.name };
      foreach (string property in source.GetTexturePropertyNames())
      {
       Texture texture = source.GetTexture(property);
       if (!texture) continue;
       bool main = property == "_MainTex" || property == "_BaseMap";
       Vector2 scale = source.GetTextureScale(property);
       Vector2 offset = source.GetTextureOffset(property);
       // The cache key includes scale and offset because Paint receives them, so one texture under
       // two tilings yields two results.
       string key = surface.NativeId + ":" + texture.GetInstanceID() + ":" + property
         + ":" + scale.ToString() + ":" + offset.ToString();
       if (!textures.TryGetValue(key, out Texture2D result))
        textures[key] = result = surface.Paint(texture, main, scale, offset);
       copy.SetTexture(property, result);
       // The copy samples the painted result with identity tiling instead of the source's scale
       // and offset.
       copy.SetTextureScale(property, Vector2.one);
       copy.SetTextureOffset(property, Vector2.zero);
      }
      painted[i] = copy; owned.Add(copy); changed = true;
     }
     if (changed)
     {
      originals.Add((renderer, renderer.sharedMesh, native));
      renderer.sharedMesh = surface.AtlasMesh;
      renderer.sharedMaterials = painted;
     }
    }
    applied = originals.Count > 0;
   }
   catch (Exception e)
   {
    // A failure undoes any swaps already made on earlier renderers.
    Restore(); failed = true;
    Plugin.Error("Deer coat retained its native materials: " + e.Message);
   }
  }

  internal void Restore()
  {
   foreach (var original in originals)
    if (original.renderer)
    {
     original.renderer.sharedMesh = original.mesh;
     original.renderer.sharedMaterials = original.materials;
    }
   // Only the material copies made here are destroyed. Native materials and cached textures stay
   // alive.
   foreach (Material material in owned)
    if (material) UnityEngine.Object.Destroy(material);
   originals.Clear(); owned.Clear(); applied = false;
  }

  void OnDestroy() { Restore(); }
 }
}
