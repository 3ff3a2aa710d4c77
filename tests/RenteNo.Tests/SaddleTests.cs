/*
 * Tests saddles and riding in the shared World fixture. Tests add or craft saddle items, hand them
 * to tamed creatures with UseItem, and mount by interacting with the saddle. Results are read back
 * from the creature's ZDO, the player's inventory and doodad controller, the message HUD, the log
 * and the console. Tamed and Saddled build the mounts, UseSaddle presses Use with Left Alt held or
 * released as the removal modifier, and WithRuleFiles swaps mount rule files in the config folder.
 * Global settings such as the saddle cost, postures and ride lists are saved and restored in
 * finally blocks, followed by a few frames so the restored rules are in force for later tests.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;
using static RenteNo.Tests.World;

namespace RenteNo.Tests;

/// <summary>Jobs 18-24: saddles, who may ride, standalone mounts and portals.</summary>
[Collection("World")]
public class SaddleTests
{
    private readonly World world;
    public SaddleTests(World world) => this.world = world.For(this);

    /// <summary>
    /// Unlike a fixed world offset, this follows the player's facing; for example, Ahead(3, 4) is 3
    /// m in front and 4 m to the right.
    /// </summary>
    private Vector3 Ahead(float distance, float side = 0f) => world.Player.transform.position + world.Player.transform.forward * distance + world.Player.transform.right * side;

    /// <summary>A tamed creature of the species, spawned in front of the player.</summary>
    private Tameable Tamed(string species, float side = 0f)
    {
        // The side offset keeps two mounts apart; for example, -3 and 3 place them 6 m from each
        // other.
        GameObject go = world.Spawn(species, Ahead(2.5f, side));
        // The admin tame is rate-limited to one request every half second of real time.
        List<string> said = world.Console("tame");
        // Only one retry is made, after 600 ms of real time, which is just past the limit; a
        // second refusal shows up only in the assertion message below.
        if (said.Any(line => line.Contains("Please wait"))) { System.Threading.Thread.Sleep(600); said = world.Console("tame"); }
        // This polls for up to 50 steps of 0.04 s, or 2 s of game time. The component is checked
        // before IsTamed so that a missing Tameable ends nothing and is simply checked again on
        // the next step.
        for (int i = 0; i < 50 && !(go.GetComponent<Tameable>() && go.GetComponent<Tameable>().IsTamed()); i++) world.Run(0.04);
        Tameable tame = go.GetComponent<Tameable>();
        // A failure message carries the console replies and whether the spawned object still
        // exists.
        Assert.True(tame && tame.IsTamed(), string.Join("|", said) + " go=" + (bool)go);
        return tame;
    }

    [Fact]
    public void BjornSaddleIsCraftedAtTheForgeAndMakesATamedBjornRideable()
    {
        world.Clear();
        Inventory inventory = world.Player.GetInventory();
        inventory.RemoveAll();
        // The forge is 3 m ahead and 4 m right, with its extension 2 m further right; both are
        // destroyed in finally so a failed craft does not leave them for later tests.
        GameObject[] pieces = { world.Spawn("forge", Ahead(3f, 4f)), world.Spawn("forge_ext1", Ahead(3f, 6f)) };
        try { CraftAndRide(inventory); }
        finally { foreach (GameObject piece in pieces) ZNetScene.instance.Destroy(piece); }
    }

    private void CraftAndRide(Inventory inventory)
    {
        // The cost has the form Item:Amount separated by commas; for example, "Iron:2,Wood:3" adds
        // 2 Iron and 3 Wood. Adding exactly the cost is what leaves the saddle as the single item
        // after crafting.
        foreach (string part in Plugin.SaddleCost.Value.Split(','))
            inventory.AddItem(part.Split(':')[0], int.Parse(part.Split(':')[1]), 1, 0, 0, "");
        // The station is looked up at the same point the forge was spawned.
        CraftingStation forge = CraftingStation.GetCraftingStation(Ahead(3f, 4f));
        world.Player.Interact(forge.gameObject, false, false);
        world.Run(0.04);
        world.Click("Makeshift saddle");
        world.Click("Style");
        // The style scroll must be drawn after Style is clicked, before a variant can be picked.
        Assert.Contains(EngineLoop.Drawn, line => line.Contains("ZF_SaddleStyleScroll"));
        world.Click("Variant 1");
        world.Click("Craft");
        InventoryGui.instance.Hide();
        ItemDrop.ItemData saddle = Assert.Single(inventory.GetAllItems());
        Assert.Equal(Saddle.Id, saddle.m_dropPrefab.name);
        // The chosen Variant 1 is stored as the item's variant, which the bear later reports as
        // the style "nordic".
        Assert.Equal(1, saddle.m_variant);

        Tameable bjorn = Tamed("Bjorn");
        // UseItem hands the saddle over; after half a second the inventory must be empty and the
        // saddle stored on the bear.
        bjorn.UseItem(world.Player, saddle);
        world.Run(0.5);
        Assert.Empty(inventory.GetAllItems());
        Assert.True(bjorn.HaveSaddle());
        Assert.Equal("nordic", Zdo(bjorn).GetString("zf_saddle_style_v1", ""));
        Assert.True(bjorn.m_saddle.gameObject.activeInHierarchy);
        // Interacting with the saddle mounts the player; the doodad controller is then a Sadle
        // whose character is the bear.
        world.Player.Interact(bjorn.m_saddle.gameObject, false, false);
        world.Run(0.2);
        Assert.Same(bjorn.GetComponent<Character>(), (world.Player.GetDoodadController() as Sadle)?.GetCharacter());
        // The player is dismounted so the next test starts on foot.
        world.Player.StopDoodadControl();
        world.Player.AttachStop();
    }

    /// <summary>Uses the player's interaction on the mount's saddle with the saddle removal modifier held or not.</summary>
    private void UseSaddle(Tameable mount, bool removal)
    {
        // One frame runs after setting the key so the held or released Left Alt is in effect when
        // Interact runs; finally releases it even if Interact throws.
        Input.SetKey(KeyCode.LeftAlt, removal);
        world.Run(0.02);
        try { world.Player.Interact(mount.m_saddle.gameObject, false, false); world.Run(0.2); }
        finally { Input.SetKey(KeyCode.LeftAlt, false); world.Run(0.02); }
    }

    private Tameable Saddled(string style)
    {
        Tameable bjorn = Tamed("Bjorn");
        // The style name is turned into the item variant, so the saddle added here carries the
        // style into UseItem.
        ItemDrop.ItemData saddle = world.Player.GetInventory().AddItem(Saddle.Id, 1, 1, StyleIds.Index(style), 0, "");
        bjorn.UseItem(world.Player, saddle);
        world.Run(0.3);
        Assert.True(bjorn.HaveSaddle());
        return bjorn;
    }

    [Fact]
    public void AStyledSaddleIsEquippedThroughTheExchangeAndDropsBackAsTheSameStyle()
    {
        world.Clear();
        world.Player.GetInventory().RemoveAll();
        Tameable bjorn = Saddled("runic");
        ZDO zdo = Zdo(bjorn);
        Assert.Equal("runic", zdo.GetString("zf_saddle_style_v1", ""));
        // After equipping, the ZDO holds both the style and the saddle prefab name, and the log
        // records an accepted receipt for that style.
        Assert.Equal(Saddle.Id, zdo.GetString(StyledSaddleEquip.EquippedPrefab, ""));
        Assert.Contains(world.Log, line => line.Contains("SADDLE EQUIP receipt=") && line.Contains("accepted=True style=runic"));
        Assert.Contains(world.Log, line => line.Contains("STYLE GEOMETRY 021 Bjorn/runic"));
        Assert.Empty(world.Player.GetInventory().GetAllItems());

        UseSaddle(bjorn, removal: true);
        Assert.False(bjorn.HaveSaddle());
        // Single requires exactly one saddle drop in the world, which the earlier Clear makes
        // possible; its variant must map back to "runic".
        ItemDrop dropped = ItemDrop.GetInstances().Single(d => d && d.m_itemData.m_dropPrefab && d.m_itemData.m_dropPrefab.name == Saddle.Id);
        Assert.Equal(StyleIds.Index("runic"), dropped.m_itemData.m_variant);
    }

    [Fact]
    public void SaddleRemovalIsRefusedWhileRiddenAndAltPlaceRenamesTheMount()
    {
        world.Clear();
        world.Player.GetInventory().RemoveAll();
        Tameable bjorn = Saddled("classic");
        UseSaddle(bjorn, removal: false);
        Assert.NotNull(world.Player.GetDoodadController());
        Input.SetKey(KeyCode.LeftAlt, true);
        // While the bear is ridden, the removal press on the saddle returns false, the saddle
        // stays, and the HUD explains why.
        try { Assert.False(bjorn.m_saddle.Interact(world.Player, false, false)); }
        finally { Input.SetKey(KeyCode.LeftAlt, false); }
        world.Run(0.2);
        Assert.True(bjorn.HaveSaddle());
        Assert.Contains("Saddle occupied: cannot remove it.", MessageHud.instance.GetMessages());
        world.Player.StopDoodadControl();
        world.Player.AttachStop();
        world.Run(0.2);

        Input.SetKey(KeyCode.LeftShift, true);
        // Left Shift with the alt flag set opens the text input, and the name submitted there
        // becomes the bear's text.
        try { world.Player.Interact(bjorn.gameObject, false, true); }
        finally { Input.SetKey(KeyCode.LeftShift, false); }
        Assert.True(TextInput.IsVisible());
        TextInput.instance.Submit("Ursa");
        world.Run(0.1);
        Assert.Equal("Ursa", bjorn.GetText());

        // Each console toggle answers with the new diagnostic state.
        Assert.Contains("Saddle diagnostic: True", world.Console("zf_saddle_trace on"));
        Assert.Contains("Saddle diagnostic: False", world.Console("zf_saddle_trace off"));
    }

    [Fact]
    public void AnUnconfirmedSaddleIsRefundedFromEscrow()
    {
        world.Clear();
        Inventory inventory = world.Player.GetInventory();
        inventory.RemoveAll();
        Tameable bjorn = Tamed("Bjorn");
        world.Run(0.1);
        ItemDrop.ItemData saddle = inventory.AddItem(Saddle.Id, 1, 1, StyleIds.Index("royal"), 0, "");
        // The owner refuses a saddle handed over from beyond 10 m; the item comes back from escrow.
        bjorn.transform.position = world.Player.transform.position + Vector3.forward * 12f;
        bjorn.UseItem(world.Player, saddle);
        world.Run(0.3);
        Assert.False(bjorn.HaveSaddle());
        ItemDrop.ItemData back = Assert.Single(inventory.GetAllItems());
        Assert.Equal(Saddle.Id, back.m_dropPrefab.name);
        Assert.Equal(StyleIds.Index("royal"), back.m_variant);
        Assert.Contains("Equip refused; saddle returned.", MessageHud.instance.GetMessages());
        // The escrow file is named by player ID; after the refund it must no longer contain the
        // value of the bear's zf_saddle_animal_v1 key.
        string escrow = Path.Combine(PresetLibrary.Folder, "escrow", world.Player.GetPlayerID() + ".json");
        Assert.DoesNotContain(Zdo(bjorn).GetString("zf_saddle_animal_v1", "?"), File.ReadAllText(escrow));

        // An escrow over 128 entries is refused on every try: nothing is added to it and the saddle stays.
        long id = world.Player.GetPlayerID();
        string name = world.Player.GetPlayerName();
        // Switching to the next player ID gives a fresh escrow file, so the real player's file is
        // not touched; finally restores the ID and deletes the file.
        world.Player.SetPlayerID(id + 1, name);
        string full = Path.Combine(PresetLibrary.Folder, "escrow", (id + 1) + ".json");
        // The file is given 129 default entries, one more than the limit.
        string entries = PresetJson.ToJson(new SaddleEscrows { entries = Enumerable.Range(0, 129).Select(_ => new SaddleEscrow()).ToList() }, false);
        File.WriteAllText(full, entries);
        try
        {
            bjorn.transform.position = Ahead(2.5f);
            // Two attempts show the refusal repeats: each throws InvalidDataException, the file
            // stays identical, and the saddle stays in the inventory.
            for (int i = 0; i < 2; i++)
                Assert.Throws<InvalidDataException>(() => bjorn.UseItem(world.Player, back));
            Assert.Equal(entries, File.ReadAllText(full));
            Assert.Contains(back, inventory.GetAllItems());
        }
        finally { world.Player.SetPlayerID(id, name); File.Delete(full); }
    }

    [Fact]
    public void AutomaticSaddlesGiveATrollTheBackCarrierAndAHatchlingASaddleFromTheSpeciesFits()
    {
        world.Clear();
        Inventory inventory = world.Player.GetInventory();
        inventory.RemoveAll();
        Tameable troll = Tamed("Troll", -3f);
        Tameable hatchling = Tamed("Hatchling", 3f);
        Assert.Equal(BackCarrier.Id, MountUpSetup.customMounts["Troll"].customSaddle);
        Assert.Equal(Saddle.Id, MountUpSetup.customMounts["Hatchling"].customSaddle);
        Assert.True(troll.m_saddle && hatchling.m_saddle);

        // The troll's posture expects the back carrier, so a plain saddle is refused with a
        // message naming the right item, while the back carrier is accepted.
        troll.UseItem(world.Player, inventory.AddItem(Saddle.Id, 1, 1, 0, 0, ""));
        world.Run(0.2);
        Assert.False(troll.HaveSaddle());
        Assert.Contains(MessageHud.instance.GetMessages(), m => m.StartsWith("Equipment does not match this posture: use "));
        inventory.RemoveAll();
        troll.UseItem(world.Player, inventory.AddItem(BackCarrier.Id, 1, 1, 0, 0, ""));
        world.Run(0.3);
        Assert.True(troll.HaveSaddle());

        // The hatchling's saddle and seat come from its entry in the embedded species table.
        PlacementPreset fit = SpeciesSaddleFit.ReferenceFit(MountPlacement.Bind(hatchling.GetComponent<Character>()), "classic");
        // The seat is 0.32 m up with no position offset, taken from the species table for the
        // classic style.
        Assert.Equal(new Vector3(0f, 0.32f, 0f), fit.Seat);
        Assert.Equal(Vector3.zero, fit.Position);
    }

    [Fact]
    public void PostureOverridesChooseTheEquipmentAndABadValueKeepsThePreviousRules()
    {
        string before = AutomaticSaddles.Postures.Value;
        try
        {
            // The override sets the troll to the plain saddle and disables the hatchling's
            // posture.
            AutomaticSaddles.Postures.Value = "{\"Troll\":\"Saddle\",\"Hatchling\":\"Disabled\"}";
            Assert.Equal(Saddle.Id, AutomaticSaddles.Item("Troll"));
            Assert.True(AutomaticSaddles.Compatible("Troll", Saddle.Id));
            Assert.True(AutomaticSaddles.PostureDisabled("Hatchling"));
            // "Sideways" is not an accepted value, so the rules from the previous value stay: the
            // troll keeps the plain saddle and the hatchling stays disabled.
            AutomaticSaddles.Postures.Value = "{\"Troll\":\"Sideways\"}";
            Assert.Equal(Saddle.Id, AutomaticSaddles.Item("Troll"));
            Assert.True(AutomaticSaddles.PostureDisabled("Hatchling"));
        }
        finally { AutomaticSaddles.Postures.Value = before; }
        // After the old value is restored, the troll is back on the back carrier and the hatchling
        // is enabled.
        Assert.Equal(BackCarrier.Id, AutomaticSaddles.Item("Troll"));
        Assert.False(AutomaticSaddles.PostureDisabled("Hatchling"));
    }

    [Fact]
    public void TheForbidAndAllowListsDecideWhichSpeciesMayBeRidden()
    {
        world.Clear();
        world.Player.GetInventory().RemoveAll();
        Tameable bjorn = Saddled("classic");
        Assert.True(MountRegistry.Allowed("Bjorn"));
        string forbidden = MountRegistry.Forbidden.Value, allowed = MountRegistry.RideAllow.Value;
        try
        {
            // A forbidden species can no longer be ridden even with a saddle already on it: the
            // Use press on the saddle gives no doodad controller.
            MountRegistry.Forbidden.Value = "Bjorn";
            world.Run(0.1);
            Assert.False(MountRegistry.Allowed("Bjorn"));
            Assert.True(MountRegistry.Allowed("Lox"));
            UseSaddle(bjorn, removal: false);
            Assert.Null(world.Player.GetDoodadController());

            MountRegistry.Forbidden.Value = "";
            // A non-empty allow list admits only the species it names, so the bear stays refused
            // with the forbid list empty.
            MountRegistry.RideAllow.Value = "Lox";
            world.Run(0.1);
            Assert.False(MountRegistry.Allowed("Bjorn"));
            Assert.True(MountRegistry.Allowed("Lox"));
        }
        finally { MountRegistry.Forbidden.Value = forbidden; MountRegistry.RideAllow.Value = allowed; world.Run(0.1); }
        Assert.True(MountRegistry.Allowed("Bjorn"));
        UseSaddle(bjorn, removal: false);
        Assert.NotNull(world.Player.GetDoodadController());
        world.Player.StopDoodadControl();
        world.Player.AttachStop();
        // The registry scope starts with the trimmed server identity from the preset folder
        // followed by a colon.
        Assert.StartsWith(File.ReadAllText(Path.Combine(PresetLibrary.Folder, "server-identity.txt")).Trim() + ":", MountRegistry.Scope);
    }

    [Fact]
    public void Job22_AClientsQueryGetsTheHostsAnswerOnlyForThisWorldAndAConnectedPeer()
    {
        // The client is a fake peer with ID 4242; replies are collected from RoutedRPC packets
        // that carry the reply method's hash.
        const long client = 4242;
        long uid = ZNet.instance.GetWorldUID();
        List<ZPackage> replies = new List<ZPackage>();
        ZRpc link = Game.Boot.Join(client);
        link.Register<ZPackage>("RoutedRPC", (rpc, wire) =>
        {
            ZRoutedRpc.RoutedRPCData data = new ZRoutedRpc.RoutedRPCData();
            data.Deserialize(wire);
            if (data.m_methodHash == "ZF_MountRegistryReply_v1".GetStableHashCode()) replies.Add(data.m_parameters.ReadPackage());
        });
        // Ask wraps the world UID in a query package and routes it from the given sender to the
        // host's session, exactly as a client's routed call arrives.
        void Ask(long sender, long worldUID)
        {
            ZPackage query = new ZPackage();
            query.Write(worldUID);
            ZRoutedRpc.RoutedRPCData data = new ZRoutedRpc.RoutedRPCData { m_senderPeerID = sender, m_targetPeerID = ZDOMan.GetSessionID(), m_methodHash = "ZF_MountRegistryQuery_v1".GetStableHashCode() };
            data.m_parameters.Write(query);
            ZPackage wire = new ZPackage();
            data.Serialize(wire);
            link.Invoke("RoutedRPC", wire);
        }
        try
        {
            // A wrong world UID and a sender that never joined both get no answer.
            Ask(client, uid + 1);
            Ask(client + 1, uid);
            Assert.Empty(replies);
            Ask(client, uid);
            // The one reply starts with the world UID and follows it with the registry snapshot as
            // JSON, scoped like the host's registry.
            ZPackage reply = Assert.Single(replies);
            Assert.Equal(uid, reply.ReadLong());
            MountRegistrySnapshot answer = PresetJson.FromJson<MountRegistrySnapshot>(reply.ReadString());
            Assert.Equal(MountRegistry.Scope, answer.scope);
            Assert.Contains(answer.species, record => record.prefab == "Bjorn");
        }
        finally { Game.Boot.Part(client); }
    }

    [Fact]
    public void WithoutMountUpTheWolfAndBoarGetTheBuiltInRigsAndTheirTierSaddles()
    {
        world.Clear();
        Inventory inventory = world.Player.GetInventory();
        inventory.RemoveAll();
        // All eight tier saddles, SaddleT1 to SaddleT8, must exist as item prefabs.
        Assert.All(Enumerable.Range(1, 8), tier => Assert.NotNull(ObjectDB.instance.GetItemPrefab("SaddleT" + tier)));
        Tameable boar = Tamed("Boar", -2f);
        Tameable wolf = Tamed("Wolf", 2f);
        Assert.True(StandaloneMounts.UsesDefaultRig("Boar") && StandaloneMounts.UsesDefaultRig("Wolf"));
        // The boar maps to tier 1 and the wolf to tier 4, and both carry the built-in saddle
        // model.
        Assert.Equal("SaddleT1", boar.m_saddleItem.name);
        Assert.Equal("SaddleT4", wolf.m_saddleItem.name);
        Assert.Equal(StandaloneMounts.ModelName, boar.m_saddle.name);

        // The Bjorn saddle in the biome style of the mount's tier stands for the tier saddle.
        boar.UseItem(world.Player, inventory.AddItem(Saddle.Id, 1, 1, StyleIds.Index("meadows-biome"), 0, ""));
        world.Run(0.3);
        Assert.True(boar.HaveSaddle());
        Assert.Equal("meadows-biome", Zdo(boar).GetString("zf_saddle_style_v1", ""));
        UseSaddle(boar, removal: false);
        Assert.Same(boar.GetComponent<Character>(), (world.Player.GetDoodadController() as Sadle)?.GetCharacter());
        world.Player.StopDoodadControl();
        world.Player.AttachStop();
    }

    /// <summary>Puts mount rule files in the config folder and reads the rules as the plugin does at its start;
    /// afterwards the files are removed and the rules read again.</summary>
    private static void WithRuleFiles(Dictionary<string, string> files, Action check)
    {
        // Rule files go beside the plugin's config file, and Configure re-reads the rules both
        // after writing them and after deleting them.
        string folder = Path.GetDirectoryName(Plugin.Instance.Config.ConfigFilePath);
        try
        {
            foreach (var file in files) File.WriteAllText(Path.Combine(folder, file.Key), file.Value);
            StandaloneSettings.Configure(Plugin.Instance.Config);
            check();
        }
        finally
        {
            foreach (var file in files) File.Delete(Path.Combine(folder, file.Key));
            StandaloneSettings.Configure(Plugin.Instance.Config);
        }
    }

    [Fact]
    public void AMountRuleFileInTheConfigFolderMakesAHenRideableAndChangesTheBoarSaddle()
    {
        world.Clear();
        // The Hen gets a mount path and tier 2, and the Boar's tier is raised to 3.
        WithRuleFiles(new() { ["RenteNo_Mounts.yml"] = "Hen:\n  mountPath: Armature/Hips/Spine/Spine1\n  saddleTier: 2\nBoar:\n  saddleTier: 3\n" }, () =>
        {
            Tameable hen = Tamed("Hen", -2f), boar = Tamed("Boar", 2f);
            Assert.Equal(StandaloneMounts.ModelName, hen.m_saddle.name);
            Assert.Equal("SaddleT2", hen.m_saddleItem.name);
            Assert.Equal("SaddleT3", boar.m_saddleItem.name);
            Assert.False(StandaloneMounts.UsesDefaultRig("Boar"));
        });
        // Once the file is removed and the rules are re-read, the Boar is back on the default rig.
        Assert.True(StandaloneMounts.UsesDefaultRig("Boar"));
    }

    [Fact]
    public void ABrokenRuleFileIsSkippedAndABadValueDropsOnlyItsEntry()
    {
        // The invalid stamina value drops only the Hen's entry from its file, while the unreadable
        // YAML file is skipped whole, so the Wolf keeps the default rig.
        WithRuleFiles(new()
        {
            ["RenteNo_Mounts.yml"] = "Hen:\n  stamina: fast\nBoar:\n  saddleTier: 3\n",
            ["RenteNo_Mounts_broken.yml"] = "Wolf:\n  saddleTier: [1\n"
        }, () =>
        {
            Assert.Contains(world.Log, line => line.Contains("Skipped RenteNo_Mounts_broken.yml:"));
            Assert.Contains(world.Log, line => line.Contains("RenteNo_Mounts.yml / Hen:"));
            Assert.False(MountUpSetup.customMounts.ContainsKey("Hen"));
            Assert.Equal(3, MountUpSetup.customMounts["Boar"].saddleTier);
            Assert.True(StandaloneMounts.UsesDefaultRig("Wolf"));
        });
    }

    [Fact]
    public void ARiddenMountGoesThroughAPortalWithItsRider()
    {
        world.Clear();
        world.Player.GetInventory().RemoveAll();
        Tameable bjorn = Saddled("classic");
        UseSaddle(bjorn, removal: false);
        Assert.NotNull(world.Player.GetDoodadController());
        Vector3 start = world.Player.transform.position;
        // The far portal is 40 m off on both X and Z; the near one is spawned 1 m under the ridden
        // bear.
        GameObject far = world.Spawn("portal_wood", bjorn.transform.position + new Vector3(40f, 0f, 40f));
        GameObject near = world.Spawn("portal_wood", bjorn.transform.position - Vector3.up);
        try { Travel(bjorn, far); }
        finally
        {
            world.Player.StopDoodadControl();
            world.Player.AttachStop();
            ZNetScene.instance.Destroy(near);
            ZNetScene.instance.Destroy(far);
            world.Player.transform.position = start;
            world.Run(0.1);
        }
    }

    private void Travel(Tameable bjorn, GameObject far)
    {
        // The exit point is the far portal's position moved forward by its exit distance and
        // raised 1 m.
        Vector3 exit = far.transform.position + far.transform.forward * far.GetComponent<TeleportWorld>().m_exitDistance + Vector3.up;
        // They arrive after the jump and stay: the arrival does not send them back.
        foreach (double seconds in new[] { 3, 3 })
        {
            world.Run(seconds);
            Assert.True(Vector3.Distance(world.Player.transform.position, exit) < 3f, world.Player.transform.position + " " + exit);
            Assert.True(Vector3.Distance(bjorn.transform.position, exit) < 3f, bjorn.transform.position + " " + exit);
            // The ZDO position is checked as well, so the bear's stored position also moved with
            // the bear itself.
            Assert.True(Vector3.Distance(Zdo(bjorn).GetPosition(), exit) < 3f);
        }
    }

    [Fact]
    public void TheSaddleRecipeFollowsItsRequirementsSettingAndABadListIsRefused()
    {
        string before = Plugin.SaddleCost.Value;
        Recipe recipe = ObjectDB.instance.m_recipes.First(r => r.m_item && r.m_item.name == Saddle.Id);
        try
        {
            // After half a second the recipe's resources follow the new setting in the same order
            // and amounts.
            Plugin.SaddleCost.Value = "Iron:2,Wood:3";
            world.Run(0.5);
            Assert.Equal("Iron:2,Wood:3", string.Join(",", recipe.m_resources.Select(r => r.m_resItem.name + ":" + r.m_amount)));
            // Each list is refused with a FormatException: a repeated item, a zero amount, a plus
            // sign, a missing amount, and the out-of-range 10001.
            foreach (string bad in new[] { "Iron:2,Iron:3", "Iron:0", "Iron:+2", "Iron", "Iron:10001" })
            {
                Plugin.SaddleCost.Value = bad;
                Assert.Throws<FormatException>(() => Saddle.Requirements());
            }
        }
        finally { Plugin.SaddleCost.Value = before; world.Run(0.5); }
        // Restoring the old value and running frames rebuilds the recipe from it.
        Assert.Equal(before, string.Join(",", recipe.m_resources.Select(r => r.m_resItem.name + ":" + r.m_amount)));
    }
}
