using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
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

    /// <summary>A point on the ground this far from the player.</summary>
    public Vector3 Near(float x, float z) => Player.transform.position + new Vector3(x, 0f, z);

    /// <summary>Presses the keys for one frame, then lets them go (the host's `press` line).</summary>
    public void Press(params KeyCode[] keys)
    {
        foreach (KeyCode key in keys) Input.SetKey(key, true);
        Run(0.02);
        foreach (KeyCode key in keys) Input.SetKey(key, false);
        Run(0.1);
    }

    /// <summary>Clicks the panel control with that caption (the host's `click` line).</summary>
    public void Click(string caption) { EngineLoop.Click(caption); Run(0.1); }

    /// <summary>The network object (ZDO) of a creature or item.</summary>
    public static ZDO Zdo(Component c) => c.GetComponent<ZNetView>().GetZDO();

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

/// <summary>
/// The host's build copied into a game folder of its own (without a BepInEx folder the build may hold), as an admin
/// installs the game; Run starts the host there as a child process, so the shared world is left alone.
/// </summary>
public sealed class Install
{
    private static readonly string Built = Path.Combine(FindRoot(AppContext.BaseDirectory), "example", "bin", "Debug", "net10.0");
    public readonly string Root = Path.Combine(Path.GetTempPath(), "RenteNo.Tests." + Guid.NewGuid().ToString("N"));
    public string Config => Path.Combine(Root, "BepInEx", "config", "RenteNo.cfg");

    public Install()
    {
        foreach (string file in Directory.GetFiles(Built, "*", SearchOption.AllDirectories))
        {
            string relative = Path.GetRelativePath(Built, file);
            if (relative.StartsWith("BepInEx" + Path.DirectorySeparatorChar)) continue;
            string target = Path.Combine(Root, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            File.Copy(file, target);
        }
        Directory.CreateDirectory(Path.GetDirectoryName(Config));
    }

    /// <summary>Runs the host with the game arguments and returns what it printed. The input lines are typed and
    /// the input then ends; with null it stays open, so only the game itself ends the run.</summary>
    public string Run(string input, params string[] args)
    {
        var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet") { WorkingDirectory = Root, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        start.ArgumentList.Add(Path.Combine(Root, "example.dll"));
        foreach (string arg in args) start.ArgumentList.Add(arg);
        using Process host = Process.Start(start);
        var output = host.StandardOutput.ReadToEndAsync();
        var errors = host.StandardError.ReadToEndAsync();
        if (input != null) { if (input.Length > 0) host.StandardInput.WriteLine(input); host.StandardInput.Close(); }
        bool exited = host.WaitForExit(120_000);
        if (!exited) host.Kill(true);
        Assert.True(exited, "the host did not end");
        return output.Result + errors.Result;
    }

    /// <summary>The self-tests' start: the host in a fresh game folder, its input ended at once or left open; returns its output and the folder.</summary>
    public static (string log, string game) Host(bool closeInput, params string[] args)
    {
        var game = new Install();
        return (game.Run(closeInput ? "" : null, args), game.Root);
    }

    private static string FindRoot(string folder) => File.Exists(Path.Combine(folder, "RenteNo.sln")) ? folder : FindRoot(Path.GetDirectoryName(folder.TrimEnd(Path.DirectorySeparatorChar)));
}
