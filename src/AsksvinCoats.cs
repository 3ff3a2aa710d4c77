/*
 * Defines three coat variants numbered 1 to 3, checks that a value is one of them, and maps a roll
 * in [0,1) to one variant, a third each.
 */
namespace RenteNo;

internal static class AsksvinCoats
{
    internal const int Native = 1;
    internal const int Ash = 2;
    internal const int Copper = 3;

    internal static bool Valid(int variant) => variant >= Native && variant <= Copper;

    internal static int Draw(double roll) =>
        roll < 1.0 / 3.0 ? Native : roll < 2.0 / 3.0 ? Ash : Copper;
}
