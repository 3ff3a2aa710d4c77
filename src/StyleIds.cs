/*
 * Maps saddle style identifiers to per-species choice lists, stable indexes and fixed placement
 * offsets. For returns either the nineteen named styles or those plus native, depending on
 * species, and an empty array when MountBridgeRules.Prefab rejects the species. Supports, Index
 * and From all work over these arrays.
 */
namespace RenteNo
{
    using System;
    using System.Linq;

    // Twenty remembered identities; native means no explicit saddle override.
    internal static class StyleIds
    {
        internal static readonly string[] All = ["classic", "nordic", "hunter", "runic", "forest", "gilded",
            "blackthorn", "blood", "royal", "expedition", "sport", "sheepskin", "bastion", "epure", "tressee", "nacelle",
            "ossature", "nomade", "caravane"];
        private static readonly string[] generic = All.Concat(["native"]).ToArray();

        internal static string[] For(string species) => MountBridgeRules.Prefab(species) ? species == "Bjorn" || species == "Lox" || species == "BackCarrier" ? All : generic : [];
        internal static bool Supports(string species, string id) => Array.IndexOf(For(species), id) >= 0;
        internal static bool Valid(string id) => id == "native" || Array.IndexOf(All, id) >= 0;
        /// <summary>
        /// Unknown ids and native get -1 from IndexOf, which is clamped to 0, so they index as
        /// classic.
        /// </summary>
        internal static int Index(string id) => Math.Max(0, Array.IndexOf(All, id));
        internal static string From(int index) => index < 0 || index >= All.Length ? "classic" : All[index];
        internal static int SharedStyleCount => For("Bjorn").Length + For("Lox").Length - 2;
        /// <summary>
        /// Ids from index 12 (bastion) onward get the 0.12 lift; unknown ids count as classic and
        /// get 0.
        /// </summary>
        internal static float FactoryLift(string id) => Index(id) < 12 ? 0f : 0.12f;
        internal static float FactorySetback(string id) => Index(id) < 12 ? 0f : 0.15f;
    }
}
