/*
 * Names eight species, gives Asksvin a Hermaphrodite default and all others MaleFemale, and marks
 * Bjorn, Lox, Asksvin and Moose as rideable.
 */
namespace RenteNo;
internal static class SpeciesTraits{
 internal static readonly string[] Species=new[]{"Bjorn","Hare","Lox","Wolf","Boar","Asksvin","Moose","Deer"};
 internal static SexMode DefaultMode(string species){return species=="Asksvin" ? SexMode.Hermaphrodite : SexMode.MaleFemale;}
 internal static bool Riding(string species){return species=="Bjorn" || species=="Lox" || species=="Asksvin" || species=="Moose";}
}
