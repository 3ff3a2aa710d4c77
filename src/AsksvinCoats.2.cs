/*
 * Sorts a roll into thirds for coat variants 1 to 3 and checks that a variant is in that range.
 */
namespace RenteNo;
internal static class AsksvinCoats{
 internal const int Native=1,Ash=2,Copper=3;
 internal static bool Valid(int variant){return variant>=Native && variant<=Copper;}
 // Deterministic proportional draw in [0,1).
 internal static int Draw(double roll){return roll<1.0/3.0?Native:roll<2.0/3.0?Ash:Copper;}
}
