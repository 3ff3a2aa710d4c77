/*
 * After the enemy HUD updates, reads its private HUD map through reflection and inserts a sex
 * marker into each name label. Destroyed characters or labels are skipped, and so are characters
 * whose sex mode is 0.
 */
using HarmonyLib;

namespace RenteNo
{
    [HarmonyPatch(typeof(EnemyHud), nameof(EnemyHud.UpdateHuds))]
    static class OverheadSex
    {
        /// <summary>
        /// Both fields are resolved once by name; the map holds Character keys and HudData values.
        /// </summary>
        static readonly System.Reflection.FieldInfo Huds = AccessTools.Field(typeof(EnemyHud), "m_huds");
        static readonly System.Reflection.FieldInfo Label =
            AccessTools.Field(AccessTools.Inner(typeof(EnemyHud), "HudData"), "m_name");

        [HarmonyPostfix]
        static void Postfix(EnemyHud __instance)
        {
            foreach (System.Collections.DictionaryEntry pair in (System.Collections.IDictionary)Huds.GetValue(__instance))
            {
                Character c = (Character)pair.Key;
                TMPro.TextMeshProUGUI t = (TMPro.TextMeshProUGUI)Label.GetValue(pair.Value);
                if (!c || !t || AnimalSexState.Mode(c) == 0) continue;
                t.text = BreedingText.Insert(t.text, Texts.L(c.GetHoverName()), BreedingPresentation.Sex(c, t));
            }
        }
    }
}
