// Stand-in of the game Valheim: Game (the world session) and the world boot.
//
// HOST HOOK (not game API). The host and the tests start the game through these static members:
//   Game.Boot.Menu()                    the start menu: builds the placeholder prefabs (Prefabs.Create) and brings up
//                                       the menu ObjectDB (its Awake runs, so ObjectDB patches see the items).
//   Game.Boot.World(worldName, playerName, saved)  enters a world as its server (a -world NAME game argument, or saved,
//                                       names a world that is loaded from and saved to <persistentDataPath>/worlds_local/NAME.db): the scene singletons come up as
//                                       MonoBehaviours (ZNet, ZoneSystem, Pathfinding, ZNetScene, ObjectDB, Game, Console, Hud, EnemyHud,
//                                       Minimap, MessageHud, Menu, InventoryGui, TextInput, GameCamera; ZNet.Awake
//                                       creates ZDOMan and ZRoutedRpc as in the game), a frame runs, then the local
//                                       player spawns. Returns the local Player.
//   Game.Boot.Frame(dt)                 runs one engine frame (EngineLoop.Step).
//   Game.Boot.Command(line)             hands a console line to the game's console (Terminal.TryRunCommand).
//   Game.Boot.Screen()                  the game HUD as text: hover text, mount panel, creature bars, map pins, visible effects, damaged logs.
//   Game.Boot.Leave()                   leaves the world (Game.Shutdown: ZNetScene.Shutdown, ZNet.Shutdown with save)
//                                       and destroys the scene objects.
//   Game.Boot.InWorld                   true between World() and Leave().
//   Game.Boot.Join(uid)                 a client peer with that id connects to the server (ZNet.OnNewConnection); returns
//                                       the client's end of the link, which receives what the server sends to the peer.
//   Game.Boot.Part(uid)                 that client peer leaves.
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

/// <summary>The running world session: player profile and player spawning.</summary>
public class Game : MonoBehaviour
{
    public static Game instance { get; private set; }

    public GameObject m_playerPrefab;
    public Vector3 m_spawnPoint = new Vector3(0f, 30f, 0f);

    private PlayerProfile m_playerProfile;
    private bool m_firstSpawn = true;
    private bool m_shuttingDown;

    private void Awake()
    {
        instance = this;
        if (m_playerProfile == null) m_playerProfile = new PlayerProfile("Viking", FileHelpers.FileSource.Local);
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public PlayerProfile GetPlayerProfile() => m_playerProfile;

    public void IncrementPlayerStat(PlayerStatType stat, float amount = 1f) => m_playerProfile?.IncrementStat(stat, amount);

    /// <summary>Spawns the local player at the point and binds it to this session.</summary>
    public Player SpawnPlayer(Vector3 spawnPoint)
    {
        GameObject prefab = m_playerPrefab ? m_playerPrefab : ZNetScene.instance ? ZNetScene.instance.GetPrefab("Player") : null;
        if (!prefab) throw new InvalidOperationException("No Player prefab registered in ZNetScene");
        GameObject go = Instantiate<GameObject>(prefab, spawnPoint, Quaternion.identity);
        Player player = go.GetComponent<Player>();
        player.SetLocalPlayer();
        player.SetPlayerID(m_playerProfile.GetPlayerID(), m_playerProfile.GetName());
        ZNet.instance.SetCharacterID(player.GetZDOID());
        ZNet.instance.SetReferencePosition(spawnPoint);
        if (m_firstSpawn) { m_firstSpawn = false; IncrementPlayerStat(PlayerStatType.WorldLoads); }
        return player;
    }

    private void Update()
    {
        if (Player.m_localPlayer && ZNet.instance) ZNet.instance.SetReferencePosition(Player.m_localPlayer.transform.position);
    }

    public void Shutdown()
    {
        if (m_shuttingDown) return;
        m_shuttingDown = true;
        if (ZNetScene.instance) ZNetScene.instance.Shutdown();
        if (ZNet.instance) ZNet.instance.Shutdown();
    }

    /// <summary>Host hook: boots the menu and the world (see the comment at the top of the file).</summary>
    public static class Boot
    {
        private static GameObject s_menuRoot;
        private static readonly List<GameObject> s_sceneRoots = new List<GameObject>();

        public static bool InWorld { get; private set; }

        public static void Menu()
        {
            Prefabs.Create();
            if (s_menuRoot) return;
            s_menuRoot = new GameObject("_MenuObjectDB");
            s_menuRoot.SetActive(false);
            ObjectDB db = s_menuRoot.AddComponent<ObjectDB>();
            FillObjectDB(db);
            s_menuRoot.SetActive(true);
            Frame(0f);
        }

        private static void FillObjectDB(ObjectDB db)
        {
            db.m_items = new List<GameObject>(Prefabs.Items);
            db.m_recipes = new List<Recipe>(Prefabs.Recipes);
        }

        private static T Bring<T>(string name, Action<T> setup = null) where T : Component
        {
            GameObject go = new GameObject(name);
            go.SetActive(false);
            T c = go.AddComponent<T>();
            setup?.Invoke(c);
            s_sceneRoots.Add(go);
            go.SetActive(true);
            return c;
        }

        public static Player World(string worldName = "Dedicated", string playerName = "Viking", bool saved = false)
        {
            if (InWorld) Leave();
            if (!s_menuRoot) Menu();
            // As at a scene load, the menu's database goes and the game scene brings its own.
            UnityEngine.Object.Destroy(s_menuRoot);
            s_menuRoot = null;
            // As the dedicated server's -world argument: that world is loaded from and saved to its file.
            string[] args = Environment.GetCommandLineArgs();
            int named = Array.IndexOf(args, "-world");
            World world = named >= 0 && named + 1 < args.Length ? new World(args[named + 1], args[named + 1]) : new World(worldName, worldName);
            if (named >= 0 && named + 1 < args.Length || saved) world.m_dbPath = System.IO.Path.Combine(Application.persistentDataPath, "worlds_local", world.m_name + ".db");
            ZNet.SetServer(true, world);
            Bring<ZNet>("_ZNet");
            Bring<ZoneSystem>("_ZoneSystem");
            Bring<Pathfinding>("_Pathfinding");
            Bring<ZNetScene>("_ZNetScene", s => s.m_prefabs = new List<GameObject>(Prefabs.Network));
            Bring<ObjectDB>("_ObjectDB", FillObjectDB);
            Bring<Game>("_Game", g => g.m_playerProfile = new PlayerProfile(playerName, FileHelpers.FileSource.Local));
            Game.instance.m_playerProfile.SetName(playerName);
            Bring<Console>("_Console");
            Bring<Hud>("_Hud");
            Bring<EnemyHud>("_EnemyHud");
            Bring<Minimap>("_Minimap");
            Bring<MessageHud>("_MessageHud");
            Bring<global::Menu>("_Menu");
            Bring<InventoryGui>("_InventoryGui");
            Bring<TextInput>("_TextInput");
            Bring<Camera>("_GameCamera", c => c.gameObject.AddComponent<GameCamera>());
            InWorld = true;
            Frame(0f);
            Player player = Game.instance.SpawnPlayer(Game.instance.m_spawnPoint);
            Frame(0f);
            return player;
        }

        public static void Frame(float dt) => EngineLoop.Step(dt);

        public static void Command(string line)
        {
            if (Console.instance) Console.instance.TryRunCommand(line);
            else System.Console.WriteLine("No console: " + line);
        }

        public static string Screen()
        {
            StringBuilder sb = new StringBuilder();
            if (Hud.instance) sb.AppendLine(Hud.instance.DescribeState());
            if (EnemyHud.instance) { string e = EnemyHud.instance.DescribeState(); if (e.Length > 0) sb.AppendLine(e); }
            if (Minimap.instance) sb.AppendLine(Minimap.instance.DescribeState());
            // Visible particle effects within 20 m, with the creature they stand at.
            Player player = Player.m_localPlayer;
            if (player)
                foreach (ParticleSystem ps in UnityEngine.Object.FindObjectsOfType<ParticleSystem>())
                {
                    Vector3 at = ps.transform.position;
                    if (ps.particleCount == 0 || Vector3.Distance(at, player.transform.position) > 20f) continue;
                    GameObject effect = ps.transform.root.gameObject;
                    Character near = null;
                    foreach (Character c in Character.GetAllCharacters())
                        if (c && c != player && Utils.DistanceXZ(c.transform.position, at) < 2f && (!near || Utils.DistanceXZ(c.transform.position, at) < Utils.DistanceXZ(near.transform.position, at))) near = c;
                    sb.AppendLine("Effect " + Utils.GetPrefabName(effect) + (near ? " at " + near.GetHoverName() : "") + ": " + ps.particleCount + " particles, scale " + effect.transform.localScale.ToString("F2"));
                }
            // Damaged logs within 20 m, with the health they have left.
            if (player)
                foreach (TreeLog log in UnityEngine.Object.FindObjectsOfType<TreeLog>())
                {
                    float health = log.GetComponent<ZNetView>().GetZDO()?.GetFloat(ZDOVars.s_health, log.m_health) ?? log.m_health;
                    if (health < log.m_health && Vector3.Distance(log.transform.position, player.transform.position) <= 20f) sb.AppendLine("Log " + Utils.GetPrefabName(log.gameObject) + ": health " + health + "/" + log.m_health);
                }
            if (InventoryGui.IsVisible()) sb.AppendLine("InventoryGui: open");
            if (TextInput.IsVisible()) sb.AppendLine("TextInput: open");
            if (global::Menu.IsVisible()) sb.AppendLine("Menu: open");
            return sb.ToString().TrimEnd();
        }

        public static ZRpc Join(long uid)
        {
            ZRpc server = new ZRpc(), client = new ZRpc { m_remote = server };
            server.m_remote = client;
            ZNet.instance.OnNewConnection(new ZNetPeer(server, false) { m_uid = uid });
            return client;
        }

        public static void Part(long uid) => ZNet.instance.Part(uid);

        public static void Leave()
        {
            if (!InWorld) return;
            if (Game.instance) Game.instance.Shutdown();
            // The start scene replaces the game scene before the next frame, so no frame runs with the world's singletons.
            foreach (GameObject go in s_sceneRoots) if (go) UnityEngine.Object.DestroyImmediate(go);
            s_sceneRoots.Clear();
            InWorld = false;
            Frame(0f);
        }
    }
}
