/*
 * Attached to a dropped item, it adds a SaddleStyleRenderer on Start and redraws it whenever the
 * item's variant changes. A Harmony postfix on ItemDrop.GetHoverText appends the style name for
 * items that have a saddle species.
 */
using HarmonyLib;
using System;
using UnityEngine;

namespace RenteNo
{
    // Shows an item's styled saddle geometry.
    [DefaultExecutionOrder(12000)]
    internal sealed class SaddleItemVisual : MonoBehaviour
    {
        internal string Species = "";
        private ItemDrop item;
        private SaddleStyleRenderer renderer;
        /// <summary>
        /// Starts at -1 so the first Update, called directly from Start, redraws unless the item's
        /// variant is also -1.
        /// </summary>
        private int variant = -1;

        private void Start()
        {
            item = GetComponent<ItemDrop>();
            // An empty Species is derived from the item data, and a value set before Start is
            // kept.
            if (Species.Length == 0) Species = SaddleStyles.Species(item.m_itemData);
            renderer = gameObject.AddComponent<SaddleStyleRenderer>();
            Update();
        }

        private void Update()
        {
            if (!item || !renderer || item.m_itemData.m_variant == variant) return;
            // Normalize runs before the variant is read, so the cached value matches what the item
            // holds afterwards and later frames do not redraw again.
            SaddleStyles.Normalize(item.m_itemData);
            variant = item.m_itemData.m_variant;
            renderer.Show(Species, StyleIds.From(variant), transform);
        }
    }

    [HarmonyPatch(typeof(ItemDrop), nameof(ItemDrop.GetHoverText))]
    internal static class SaddleStyleHover
    {
        [HarmonyPostfix]
        private static void Postfix(ItemDrop __instance, ref string __result)
        {
            // Items without a saddle species keep their hover text unchanged.
            if (SaddleStyles.Species(__instance.m_itemData).Length == 0) return;
            __result += "\n" + Texts.T("Style : ", "Style: ") + StyleNames.Name(SaddleStyles.ItemStyle(__instance.m_itemData));
        }
    }
}
