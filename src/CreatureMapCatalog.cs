/*
 * Lists species with map portraits and three extra mounts; Illustrated matches a name against the
 * portraits exactly and case-sensitively.
 */
namespace RenteNo
{
    internal static class CreatureMapCatalog
    {
        internal static readonly string[] Portraits =
        {
            "Bjorn", "Lox", "Asksvin", "Moose", "Wolf", "Boar",
            "Deer", "Hare", "Troll", "Hatchling", "GoblinBrute"
        };
        internal static readonly string[] AdditionalMounts =
        { "Troll", "Hatchling", "GoblinBrute" };
        internal static bool Illustrated(string species)
        {
            return System.Array.IndexOf(Portraits, species) >= 0;
        }
    }
}
