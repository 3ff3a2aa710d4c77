// The host: the game with the plugin installed, run on the stand-ins of the game, the engine and the
// mod loader. Loading and booting live in the stand-ins; this file only starts them and reads input.
using System;

namespace Example;

internal static class Program
{
    private static int Main(string[] args)
    {
        Console.WriteLine($"Host for {typeof(RenteNo.ChargeMath).Assembly.GetName().Name}; the loader and game stand-ins are not complete yet.");
        string line;
        while ((line = Console.ReadLine()) != null && line.Trim() != "quit") { }
        return 0;
    }
}
