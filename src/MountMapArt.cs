/*
 * Builds a map sprite for a species through MountPortraits; the bool overload maps true to Bjorn
 * and false to Lox.
 */
using UnityEngine;

namespace RenteNo
{
    internal static class MountMapArt
    {
        internal static Sprite Create(bool bear) => Create(bear ? "Bjorn" : "Lox");

        internal static Sprite Create(string species) => MountPortraits.Create(species, false);
    }
}
