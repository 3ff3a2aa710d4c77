// The host: the game with the plugin installed, run on the stand-ins of the game, the engine and the
// mod loader. Loading and booting live in the stand-ins; this file only starts them, paces frames to
// the wall clock and hands standing input lines to the game (see README, "The host").
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;
using BepInEx.Bootstrap;
using UnityEngine;

namespace Example;

internal static class Program
{
    private const float Step = 0.02f;
    private static readonly Stopwatch Clock = Stopwatch.StartNew();
    private static double next;

    private static int Main(string[] args)
    {
        // The other mods' replacements load only when asked, as when a player installs them too.
        var plugins = new[] { typeof(Jotunn.Main).Assembly, typeof(RenteNo.Plugin).Assembly }.ToList();
        if (args.Contains("-mods"))
            plugins.AddRange(new[] { "LetMeTameYou", "MountUp", "BetterMap", "OdinHorse", "FirstPersonMode" }.Select(name => Assembly.Load(name)));
        Chainloader.Load(plugins.ToArray());
        Game.Boot.Menu();
        if (!Application.isBatchMode) Game.Boot.World();
        var lines = new BlockingCollection<string>();
        new Thread(() => { string line; while ((line = System.Console.ReadLine()) != null) lines.Add(line); lines.CompleteAdding(); }) { IsBackground = true }.Start();
        while (!EngineLoop.QuitRequested)
        {
            Frame();
            if (!lines.TryTake(out string line)) { if (lines.IsCompleted) break; continue; }
            if (line.Trim() == "quit") break;
            Handle(line.Trim());
        }
        if (Game.Boot.InWorld) Game.Boot.Leave();
        if (Chainloader.ManagerObject) UnityEngine.Object.Destroy(Chainloader.ManagerObject);
        Game.Boot.Frame(Step);
        return EngineLoop.ExitCode;
    }

    /// <summary>One frame, run when the wall clock reaches it.</summary>
    private static void Frame()
    {
        double wait = next - Clock.Elapsed.TotalSeconds;
        if (wait > 0) Thread.Sleep(TimeSpan.FromSeconds(wait));
        next = Math.Max(next, Clock.Elapsed.TotalSeconds - Step) + Step;
        Game.Boot.Frame(Step);
    }

    private static void Run(double seconds) { for (double t = 0; t < seconds && !EngineLoop.QuitRequested; t += Step) Frame(); }

    private static void Handle(string line)
    {
        string[] words = line.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
        string rest = words.Length > 1 ? words[1] : "";
        switch (words.FirstOrDefault())
        {
            case null: return;
            case "wait": Run(Number(rest)); return;
            case "press": Keys(rest, 0); return;
            case "hold": string[] held = rest.Split(' '); Keys(held[0], Number(held.Length > 1 ? held[1] : "")); return;
            case "look": string[] turn = rest.Split(' '); Input.SetMouseMotion(new Vector2((float)Number(turn[0]), (float)Number(turn.Length > 1 ? turn[1] : ""))); Frame(); return;
            case "click": EngineLoop.Click(rest); Frame(); return;
            case "type": EngineLoop.Type(rest); Frame(); return;
            case "screen":
                Frame();
                foreach (string drawn in EngineLoop.Drawn) System.Console.WriteLine("GUI " + drawn);
                System.Console.WriteLine(Game.Boot.Screen());
                return;
            default: Game.Boot.Command(line); return;
        }
    }

    private static double Number(string text) => double.TryParse(text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double s) ? s : 0;

    /// <summary>Holds the keys down for the given time (at least one frame), then lets them go.</summary>
    private static void Keys(string names, double seconds)
    {
        KeyCode[] keys = names.Split('+').Select(name => Enum.Parse<KeyCode>(name, true)).ToArray();
        foreach (KeyCode key in keys) Input.SetKey(key, true);
        Frame();
        Run(seconds - Step);
        foreach (KeyCode key in keys) Input.SetKey(key, false);
        Frame();
    }
}
