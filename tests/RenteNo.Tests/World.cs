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
    public Player Player => global::Player.m_localPlayer;
    private Type last;

    public World()
    {
        Directory.CreateDirectory(Root);
        Paths.SetRoot(Root);
        EngineLoop.DataFolder = Path.Combine(Root, "data");
        BepInEx.Logging.Logger.Listeners.Add(this);
        Chainloader.Load(typeof(Jotunn.Main).Assembly, typeof(Plugin).Assembly);
        Game.Boot.Menu();
        Game.Boot.World();
        Run(0.5);
    }

    /// <summary>
    /// Each test class plays in a world of its own: its first test leaves the world the class before
    /// played in and enters a fresh one, as a player does who logs out and in again.
    /// </summary>
    public World For(object test)
    {
        if (last != null && last != test.GetType()) { Game.Boot.World(); Run(0.5); }
        last = test.GetType();
        return this;
    }

    public void LogEvent(object sender, LogEventArgs eventArgs) => Log.Enqueue(eventArgs.ToString());
    public void Dispose() { }

    public void Run(double seconds) { for (double t = 0; t < seconds; t += 0.02) Game.Boot.Frame(0.02f); }

    /// <summary>Removes every creature but the player and every dropped item, so a test starts alone.</summary>
    public void Clear()
    {
        foreach (Character c in Character.GetAllCharacters().ToList()) if (c && c != Player) ZNetScene.instance.Destroy(c.gameObject);
        foreach (ItemDrop item in ItemDrop.GetInstances().ToList()) if (item) ZNetScene.instance.Destroy(item.gameObject);
        Game.Boot.Frame(0.02f);
    }

    /// <summary>Creates a prefab's network object at a point, as the game does when it spawns one.</summary>
    public GameObject Spawn(string prefab, Vector3 position)
    {
        GameObject go = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), position, Quaternion.identity);
        Game.Boot.Frame(0.02f);
        return go;
    }

    /// <summary>Types a console line and returns what the console printed for it (after the echoed line,
    /// found by identity, since the console keeps only its last 300 lines).</summary>
    public List<string> Console(string line)
    {
        string echo = new System.Text.StringBuilder("> ").Append(line).ToString();
        global::Console.instance.AddString(echo);
        Game.Boot.Command(line);
        Game.Boot.Frame(0.02f);
        var buffer = global::Console.instance.GetChatBuffer().ToList();
        return buffer.Skip(buffer.FindLastIndex(printed => ReferenceEquals(printed, echo)) + 1).ToList();
    }
}

[CollectionDefinition("World")]
public sealed class WorldCollection : ICollectionFixture<World> { }
