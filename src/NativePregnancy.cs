/*
 * Lets an extra time credit stored on a creature's ZDO advance the game's pregnancy-due check, and
 * clears that credit when the pregnancy resets. The credit counts only while the stored pregnancy
 * value matches the one recorded with the credit, so a stale credit does not carry into a later
 * pregnancy. The IsDue postfix only ever turns a false result true. A saddle prefix separately
 * stops a tame's own saddle from being used on characters that NativeMountAccess.Allowed rejects.
 */
using HarmonyLib;
using UnityEngine;

namespace RenteNo
{
    // Extra pregnancy time credit, valid only while its recorded id matches
    // the current pregnancy.
    static class NativePregnancy
    {
        internal const string Pregnancy = "zf_native_pregnancy_advance_id_v1";
        internal const string Milliseconds = "zf_native_pregnancy_advance_ms_v1";

        internal static long Credit(ZDO z)
        {
            long id = z.GetLong(ZDOVars.s_pregnant, 0L);
            long credit = z.GetLong(Milliseconds, 0L);
            // The credit is returned only when a pregnancy is active, its recorded id matches, and
            // the credit lies between 1 and 315537897600000 ms; in every other case the result is
            // 0.
            return id > 0L && z.GetLong(Pregnancy, 0L) == id &&
                credit > 0L && credit <= 315537897600000L ? credit : 0L;
        }

        internal static double AgeSeconds(ZDO z, long nowTicks)
        {
            return PregnancyMath.NativeAge(nowTicks,
                z.GetLong(ZDOVars.s_pregnant, 0L), Credit(z));
        }
    }

    [HarmonyPatch(typeof(Procreation), "IsDue")]
    static class AdvancedNativePregnancy
    {
        [HarmonyPostfix]
        static void Postfix(Procreation __instance, ref bool __result)
        {
            // A true result, creatures handled by CreatureState.Breeding, and a missing network
            // are left alone; every other case recomputes the due state from the credited age.
            if (__result || CreatureState.Breeding(__instance) || !ZNet.instance)
                return;
            ZNetView view = __instance.GetComponent<ZNetView>();
            if (!view || !view.IsValid() ||
                NativePregnancy.Credit(view.GetZDO()) == 0L) return;
            // PregnancyMath.NativeAge combines the current ticks, the stored pregnancy value and
            // the credit, and the result in seconds is compared with the native pregnancy
            // duration.
            __result = NativePregnancy.AgeSeconds(view.GetZDO(),
                ZNet.instance.GetTime().Ticks) >= __instance.m_pregnancyDuration;
        }
    }

    [HarmonyPatch(typeof(Procreation), "ResetPregnancy")]
    static class ClearNativePregnancyAdvance
    {
        [HarmonyPostfix]
        static void Postfix(Procreation __instance)
        {
            ZDO z;
            // Only the owner writes, and each key is cleared only when it is nonzero, so an
            // already clear ZDO is not written.
            if (!CreatureState.Owner(__instance, out z)) return;
            if (z.GetLong("zf_native_pregnancy_advance_id_v1", 0L) != 0L)
                z.Set("zf_native_pregnancy_advance_id_v1", 0L);
            if (z.GetLong("zf_native_pregnancy_advance_ms_v1", 0L) != 0L)
                z.Set("zf_native_pregnancy_advance_ms_v1", 0L);
        }
    }

    [HarmonyPatch(typeof(Sadle), nameof(Sadle.UseItem))]
    static class NativeSaddleUseRestriction
    {
        [HarmonyPrefix]
        [HarmonyPriority(820)]
        static bool Prefix(Sadle __instance, ItemDrop.ItemData item,
            ref bool __result)
        {
            Character c = __instance ? __instance.GetCharacter() : null;
            Tameable tame = c ? c.GetComponent<Tameable>() : null;
            // Only an attempt to use this tame's own saddle item, matched by shared item name, on
            // a character rejected by NativeMountAccess.Allowed is intercepted; anything else runs
            // the original method.
            if (!tame || item == null || item.m_shared == null ||
                !tame.m_saddleItem ||
                item.m_shared.m_name != tame.m_saddleItem.m_itemData.m_shared.m_name ||
                NativeMountAccess.Allowed(c)) return true;
            // Skipping the original with a false result reports the item as not used.
            __result = false;
            return false;
        }
    }
}
