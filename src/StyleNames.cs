/*
 * Maps saddle style ids to display names, passing French and English variants to Texts.T.
 */
using UnityEngine;

namespace RenteNo
{
    internal static class StyleNames
    {
        internal static string For(string species, string id)
        {
            // The native id gets a carrier label instead when BackCarrier reports one for the
            // species.
            if (id == "native" && BackCarrier.For(species)) return Texts.T("Porte-cavalier d’origine", "Original rider carrier");
            return Name(id);
        }
        internal static string Name(string id)
        {
            if (id == "native") return Texts.T("Selle externe / native", "External / native saddle");
            // Both arrays hold 19 names in the same order, indexed by StyleIds.Index; an index
            // outside 0 to 18 throws.
            return Texts.T(new[] { "Classique", "Nordique", "Chasseur", "Runique", "Forestière", "Dorée", "Épine noire", "Sang", "Royale", "Expédition", "Sportive", "Toison blanche", "Bastion", "Épure", "Tressée", "Nacelle", "Ossature", "Nomade", "Caravane" }[StyleIds.Index(id)],
                new[] { "Classic", "Nordic", "Hunter", "Runic", "Forest", "Gilded", "Blackthorn", "Blood", "Royal", "Expedition", "Sport", "White fleece", "Bastion", "Pure", "Woven", "Cradle", "Bonework", "Nomad", "Caravan" }[StyleIds.Index(id)]);
        }
    }

    /// <summary>
    /// Serializable mesh part with geometry stored as flat number arrays plus a material name.
    /// </summary>
    [System.Serializable]
    internal sealed class SaddleMeshPart
    {
        public string name = "", material = "";
        public float[] vertices = System.Array.Empty<float>(), uv = System.Array.Empty<float>(), normals = System.Array.Empty<float>(), flex = System.Array.Empty<float>();
        public int[] triangles = System.Array.Empty<int>();
    }
}
