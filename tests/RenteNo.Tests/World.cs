using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using UnityEngine;
using Xunit;

namespace RenteNo.Tests;

/// <summary>
/// The game with the plugin installed, started once for every test in the "World" collection the way
/// the host starts it: the loader loads Jotunn and the plugin, the game boots its menu and a world.
/// </summary>
public sealed class World : ILogListener
{
    public readonly ConcurrentQueue<string> Log = new();
    public readonly string Root = Path.Combine(Path.GetTempPath(), "RenteNo.Tests." + Guid.NewGuid().ToString("N"));
    public readonly Player Player;

    public World()
    {
        Directory.CreateDirectory(Root);
        Paths.SetRoot(Root);
        EngineLoop.DataFolder = Path.Combine(Root, "data");
        BepInEx.Logging.Logger.Listeners.Add(this);
        Chainloader.Load(typeof(Jotunn.Main).Assembly, typeof(Plugin).Assembly);
        Game.Boot.Menu();
        Player = Game.Boot.World();
        Run(0.5);
    }

    public void LogEvent(object sender, LogEventArgs eventArgs) => Log.Enqueue(eventArgs.ToString());
    public void Dispose() { }

    public void Run(double seconds) { for (double t = 0; t < seconds; t += 0.02) Game.Boot.Frame(0.02f); }

    /// <summary>Types a console line and returns what the console printed for it.</summary>
    public List<string> Console(string line)
    {
        int before = global::Console.instance.GetChatBuffer().Count;
        Game.Boot.Command(line);
        Game.Boot.Frame(0.02f);
        return global::Console.instance.GetChatBuffer().Skip(before).ToList();
    }
}

[CollectionDefinition("World")]
public sealed class WorldCollection : ICollectionFixture<World> { }
