/*
 * Lists eight species and their defaults: Asksvin is hermaphrodite and the rest are male and
 * female, and Bjorn, Lox, Asksvin and Moose can be ridden.
 */
namespace RenteNo;

internal static class SpeciesTraits
{
    internal static readonly string[] Species = {
        "Bjorn", "Hare", "Lox", "Wolf", "Boar", "Asksvin", "Moose", "Deer" };

    internal static SexMode DefaultMode(string species) =>
        species == "Asksvin" ? SexMode.Hermaphrodite : SexMode.MaleFemale;

    internal static bool Riding(string species) =>
        species == "Bjorn" || species == "Lox" || species == "Asksvin" || species == "Moose";
}
