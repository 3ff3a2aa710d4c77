/*
 * Lists the species that have portraits and the three extra mounts, plus a lookup telling whether
 * a species appears, by exact match, in the portrait list.
 */
namespace RenteNo
{
    internal static class CreatureMapCatalog
    {
        internal static readonly string[] Portraits = new[]
        {
            "Bjorn", "Lox", "Asksvin", "Moose", "Wolf", "Boar", "Deer", "Hare",
            "Troll", "Hatchling", "GoblinBrute"
        };
        internal static readonly string[] AdditionalMounts = new[] { "Troll", "Hatchling", "GoblinBrute" };
        internal static bool Illustrated(string species) => System.Array.IndexOf(Portraits, species) >= 0;
    }
}
