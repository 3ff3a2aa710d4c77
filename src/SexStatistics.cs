/*
 * Applies sex-based stat multipliers: males in MaleFemale mode get 1.1 times max health, and
 * females get 1.1 times riding stamina. SexStats stores the unscaled health base, the scaled
 * health cap and the stamina cap in the creature's ZDO. With these the owner can rescale current
 * health and stamina in proportion when a multiplier changes, and can keep saved values before
 * config loads. The patches replace SetupMaxHealth and adjust Sadle.GetMaxStamina.
 */
using System;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace RenteNo
{
    internal static class SexStatMath
    {
        internal static bool Supported(string species)
        {
            return species == "Bjorn" || species == "Lox" || species == "Moose" || species == "Deer";
        }

        // 1.1 only for known bulls/cows.
        internal static double Health(string species, AnimalSex sex, SexMode mode)
        {
            if (!Supported(species) || mode == SexMode.Hermaphrodite || sex != AnimalSex.Male) return 1d;
            return 1.1d;
        }

        internal static double Stamina(string species, AnimalSex sex, SexMode mode)
        {
            if (!Supported(species) || mode == SexMode.Hermaphrodite || sex != AnimalSex.Female) return 1d;
            return 1.1d;
        }

        internal static bool Positive(double value)
        {
            // Rejects zero, negative values, NaN and both infinities.
            return value > 0d && !double.IsNaN(value) && !double.IsInfinity(value);
        }

        internal static double ResizePool(double current, double before, double after)
        {
            if (!Positive(before) || !Positive(after) || double.IsNaN(current) || double.IsInfinity(current))
                throw new ArgumentException("Invalid stat pool");
            // Keeps the fill fraction within 0..1 and applies it to the new size. Example: current
            // 50, before 100, after 110 gives 55. A current of 150 clamps to a fraction of 1,
            // giving 110.
            return Math.Max(0d, Math.Min(1d, current / before)) * after;
        }
    }

    internal static class SexStats
    {
        internal const string HealthBase = "zf_sex_hp_base_v1";
        internal const string HealthCap = "zf_sex_hp_cap_v1";
        internal const string StaminaCap = "zf_sex_stamina_cap_v1";

        internal static bool Supported(Component componentSource)
        {
            // A creature also counts as supported when its ZDO already holds a positive health
            // base, so a creature scaled earlier stays supported.
            return componentSource && (SexStatMath.Supported(AnimalSexState.Species(componentSource)) ||
                AnimalSexState.Traits(componentSource) ||
                (componentSource.GetComponent<ZNetView>() is ZNetView view && view.IsValid() && view.GetZDO().GetFloat(HealthBase, 0f) > 0f));
        }

        private static float HealthFactor(Character creature)
        {
            return AnimalSexState.Mode(creature) == SexMode.MaleFemale &&
                AnimalSexState.Read(creature) == AnimalSex.Male ? 1.1f : 1f;
        }

        internal static float StaminaFactor(Character creature)
        {
            return AnimalSexState.Mode(creature) == SexMode.MaleFemale &&
                AnimalSexState.Read(creature) == AnimalSex.Female ? 1.1f : 1f;
        }

        /// <summary>
        /// Sets max health to nativeBase times the factor. Before config is ready, it runs only
        /// with valid saved data and reuses the stored cap-to-base ratio. Example: male with base
        /// 200 becomes 220. With the old max at 200 and health at 100, a rescale gives 110. Current
        /// health is rescaled only when preserveRatio is set or the factor changed.
        /// </summary>
        internal static void NativeHealth(Character creature, float nativeBase,
            bool preserveRatio)
        {
            ZDO z; if (!Supported(creature) || !CreatureState.Owner(creature, out z) ||
                !SexStatMath.Positive(nativeBase)) return;
            float oldHealth = creature.GetMaxHealth(), currentHealth = creature.GetHealth();
            float oldMaxBase = z.GetFloat(HealthBase, 0f), oldMaxCap = z.GetFloat(HealthCap, 0f);
            float oldMaxFactor = SexStatMath.Positive(oldMaxBase) && SexStatMath.Positive(oldMaxCap) ?
                oldMaxCap / oldMaxBase : 1f;
            // oldMaxFactor is read from the ZDO first, because this path relies on it when config
            // is not ready.
            if (!Plugin.ConfigReady && !SavedHealth(z)) return;
            float factor = Plugin.ConfigReady ? HealthFactor(creature) : oldMaxFactor;
            float next = nativeBase * factor;
            if (!SexStatMath.Positive(next)) return;
            if (Mathf.Abs(next - oldHealth) > 0.0001f)
            {
                creature.SetMaxHealth(next);
                if (preserveRatio || Mathf.Abs(oldMaxFactor - factor) > 0.0001f)
                {
                    if (SexStatMath.Positive(oldHealth))
                        creature.SetHealth((float)SexStatMath.ResizePool(currentHealth, oldHealth, next));
                }
            }
            // The base and cap pair is recorded every time this point is reached, including when
            // the max did not change.
            z.Set(HealthBase, nativeBase);
            z.Set(HealthCap, next);
        }

        internal static bool SavedHealth(ZDO z)
        {
            float n = z.GetFloat(HealthBase, 0f), f = z.GetFloat(HealthCap, 0f);
            // Accepts only ratios between 0.9999 and 1.1001, which covers the factors 1 and 1.1
            // with float tolerance.
            return SexStatMath.Positive(n) && SexStatMath.Positive(f) && f / n >= .9999f && f / n <= 1.1001f;
        }

        internal static void Refresh(Character creature)
        {
            ZDO z; if (!Plugin.ConfigReady || !Supported(creature) ||
                !CreatureState.Owner(creature, out z)) return;
            float currentMax = creature.GetMaxHealth();
            float storedBase = z.GetFloat(HealthBase, 0f), storedCap = z.GetFloat(HealthCap, 0f);
            // A max that no longer matches the stored cap means something else changed max health,
            // so the current max becomes the new base. Example: stored cap 220 and current max 250
            // give base 250, which is 275 for a male.
            if (!SexStatMath.Positive(storedBase) || !SexStatMath.Positive(storedCap) ||
                Mathf.Abs(currentMax - storedCap) > 0.0001f) storedBase = currentMax;
            NativeHealth(creature, storedBase, true);

            Sadle saddle = creature.GetComponent<Tameable>()?.m_saddle;
            if (!saddle) return;
            // This value already includes the sex factor through the GetMaxStamina postfix.
            float currentStamina = saddle.GetMaxStamina();
            // On first use the stored cap defaults to the saddle's raw m_maxStamina.
            float oldStamina = z.GetFloat(StaminaCap, saddle.m_maxStamina);
            if (!SexStatMath.Positive(currentStamina) || !SexStatMath.Positive(oldStamina)) return;
            // Rescales the stored stamina pool to the new cap. Example: cap 100 changing to 110
            // with 40 stamina gives 44.
            if (Mathf.Abs(oldStamina - currentStamina) > 0.0001f)
                z.Set(ZDOVars.s_stamina, (float)SexStatMath.ResizePool(z.GetFloat(ZDOVars.s_stamina,
                    oldStamina), oldStamina, currentStamina));
            z.Set(StaminaCap, currentStamina);
        }
    }

    [HarmonyPatch(typeof(Character), "SetupMaxHealth")]
    static class SexHealthSetup
    {
        /// <summary>
        /// Returning false skips the native SetupMaxHealth and uses base times level instead.
        /// Native setup still runs for unsupported creatures, non-owners, and before config when no
        /// valid saved health exists.
        /// </summary>
        static bool Prefix(Character __instance)
        {
            ZDO z; if (!SexStats.Supported(__instance) || !CreatureState.Owner(__instance, out z) ||
                (!Plugin.ConfigReady && !SexStats.SavedHealth(z))) return true;
            SexStats.NativeHealth(__instance, __instance.GetMaxHealthBase() * __instance.GetLevel(), false);
            return false;
        }
    }

    [HarmonyPatch(typeof(Sadle), "GetMaxStamina")]
    static class SexRidingStamina
    {
        /// <summary>
        /// Before config is ready, the saved cap replaces the result instead of applying the
        /// factor. The literal key is the same as StaminaCap.
        /// </summary>
        static void Postfix(Sadle __instance, ref float __result)
        {
            Character rider = __instance.GetCharacter() ?? __instance.GetComponentInParent<Character>();
            if (!rider || !SexStats.Supported(rider)) return;
            if (Plugin.ConfigReady) { __result *= SexStats.StaminaFactor(rider); return; }
            var view = rider.GetComponent<ZNetView>();
            float saved = view && view.IsValid() ? view.GetZDO().GetFloat("zf_sex_stamina_cap_v1", 0f) : 0f;
            if (SexStatMath.Positive(saved)) __result = saved;
        }
    }
}
