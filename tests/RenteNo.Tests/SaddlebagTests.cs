/*
 * Exercises mount saddlebags end to end in the shared World collection. SaddledLox gives an
 * empty-handed player a tamed, saddled Lox, Equip adds a pair of bags through Tameable.UseItem,
 * and Pack opens them with Tab, edits their grid and closes them. The results are read back from
 * the Lox's ZDO (Have, Data, Weight, Receipts), from the MountPackStorage component, and from log
 * lines and JSON files under PresetLibrary.Folder. Tests that change a config value restore it in
 * finally, because the world and settings are shared with the other tests.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace RenteNo.Tests;

[Collection("World")]
public class SaddlebagTests
{
    private readonly World world;
    public SaddlebagTests(World world) => this.world = world.For(this);

    private Inventory Items => world.Player.GetInventory();
    /// <summary>
    /// The localized bag name, used to build the labels and button names the test UI draws.
    /// </summary>
    private static string Bags => Localization.instance.Localize("$zf_mount_packs");

    /// <summary>Starts alone with an empty inventory and a tamed Lox in front of the player with its native saddle on.</summary>
    private Tameable SaddledLox()
    {
        world.Clear();
        if (InventoryGui.IsVisible()) InventoryGui.instance.Hide();
        // An empty inventory makes every later item count start at zero.
        Items.RemoveAll();
        Character lox = world.Spawn("Lox", world.Player.transform.position + new Vector3(0, 0, 3)).GetComponent<Character>();
        Tameable tame = lox.GetComponent<Tameable>();
        tame.Tame();
        world.Run(0.1);
        // The saddle is made under id 0 with an empty name, and the Lox must accept it.
        Assert.True(tame.UseItem(world.Player, Items.AddItem("SaddleLox", 1, 1, 0, 0, "")));
        world.Run(0.5);
        Assert.True(tame.HaveSaddle());
        return tame;
    }

    /// <summary>Uses a new pair of saddlebags on the mount, as the hotbar does on the hovered mount.</summary>
    private MountPackStorage Equip(Tameable lox)
    {
        // Each call adds a fresh bag item; the assert fails the test if the mount refuses it.
        Assert.True(lox.UseItem(world.Player, Items.AddItem(MountPacks.Id, 1, 1, 0, 0, "")));
        world.Run(0.2);
        return lox.GetComponent<MountPackStorage>();
    }

    /// <summary>Puts the mount 3 m in front of the player, under the cross-hair (a tamed Lox wanders when idle).</summary>
    private void InFront(Tameable lox)
    {
        // Resetting the rotation and running 0.1 s lets the hover update; the assert makes sure
        // keys pressed next act on the Lox.
        lox.transform.position = world.Player.transform.position + world.Player.transform.forward * 3f;
        lox.transform.rotation = Quaternion.identity;
        world.Run(0.1);
        Assert.Equal(lox.gameObject, world.Player.GetHoverObject());
    }

    /// <summary>Runs frames paced to the wall clock, as the host runs them: the saddlebags act on an open
    /// request in their Update, which follows real time (every 0.2 s), not game time.</summary>
    private void Play(double seconds)
    {
        // The stopwatch measures real time from the first step.
        var clock = System.Diagnostics.Stopwatch.StartNew();
        for (double t = 0; t < seconds; t += 0.02)
        {
            // Sleeps until real time catches up with step t, e.g. at t = 0.1 with 0.06 s elapsed
            // it waits 0.04 s, so Play(0.5) takes at least half a real second.
            double wait = t - clock.Elapsed.TotalSeconds;
            if (wait > 0) System.Threading.Thread.Sleep(TimeSpan.FromSeconds(wait));
            world.Run(0.02);
        }
    }

    /// <summary>Opens the mount's bags with Tab, lets <paramref name="change"/> act on their grid, closes them.</summary>
    private void Pack(Tameable lox, Action<Inventory> change)
    {
        InFront(lox);
        world.Press(KeyCode.Tab);
        Play(0.5);
        // IsType fails the test unless the open container is the bags' own; MountPacks.Current is
        // invoked on the inventory GUI to get it.
        change(Assert.IsType<MountPackContainer>(MountPacks.Current.Invoke(InventoryGui.instance)).GetInventory());
        // Hiding the GUI and waiting 0.3 s of real time gives the bags' Update a pass to act on
        // the closed grid.
        InventoryGui.instance.Hide();
        Play(0.3);
    }

    [Fact]
    public void Job37_SaddlebagsFromTheHotbarOpenWithTabAndTakeItemsThroughTheInventory()
    {
        Tameable lox = SaddledLox();
        Items.AddItem(MountPacks.Id, 1, 1, 0, 0, "");
        Items.AddItem("Wood", 5, 1, 0, 0, "");
        InFront(lox);
        // The hotbar's first key, with the Lox hovered, uses the bag item on it; the bag then
        // leaves the inventory.
        world.Press(KeyCode.Alpha1);
        world.Run(0.2);
        ZDO zdo = lox.GetComponent<ZNetView>().GetZDO();
        Assert.True(zdo.GetBool(MountPackStorage.Have, false));
        Assert.Equal(0, Items.CountItems("$zf_mount_packs"));

        InFront(lox);
        world.Press(KeyCode.Tab);
        Play(0.5);
        // The grid label shows the configured columns x rows and an empty weight of 0.
        Assert.Contains("Label: Container: " + Bags + " " + MountPacks.Columns.Value + "x" + MountPacks.Rows.Value + ", weight 0", EngineLoop.Drawn);
        // Clicks the 5 wood in the player's inventory, then bag cell 0,0, which moves the stack
        // into the bags.
        world.Click("$item_wood 5/50");
        world.Click(Bags + " 0,0");
        Assert.Contains("Button: " + Bags + " 0,0: $item_wood 5/50", EngineLoop.Drawn);
        // A second Tab closes the bags, and the real-time wait lets them write to the ZDO.
        world.Press(KeyCode.Tab);
        Play(0.3);
        Assert.False(InventoryGui.IsVisible());
        Assert.Equal(0, Items.CountItems("$item_wood"));
        Assert.NotEmpty(zdo.GetByteArray(MountPackStorage.Data, null) ?? Array.Empty<byte>());
        // Five wood give a stored weight of 5.
        Assert.Equal(5f, zdo.GetFloat(MountPackStorage.Weight, 0f));
    }

    [Fact]
    public void Crafting_TheWorkbenchRecipeFollowsTheRequirementsAndTheEnabledSwitch()
    {
        SaddledLox();
        // Exactly one recipe makes the bags.
        Recipe recipe = ObjectDB.instance.m_recipes.Single(r => r.m_item && r.m_item.name == MountPacks.Id);
        string cost = MountPacks.Cost.Value;
        GameObject bench = world.Spawn("piece_workbench", world.Player.transform.position + new Vector3(2, 0, 0));
        try
        {
            // The cost string is read into the recipe's resources in order: "Wood:3,Resin:2" gives
            // 3 Wood, then 2 Resin.
            MountPacks.Cost.Value = "Wood:3,Resin:2";
            Assert.Equal(new[] { ("Wood", 3), ("Resin", 2) }, recipe.m_resources.Select(r => (r.m_resItem.name, r.m_amount)));
            // With the bench as the station, the workbench lists the recipe.
            world.Player.SetCraftingStation(bench.GetComponent<CraftingStation>());
            Assert.Contains(recipe, InventoryGui.instance.AvailableRecipes(world.Player));
            // A malformed list (a name twice) switches crafting off; a valid one switches it back on.
            MountPacks.Cost.Value = "Wood:3,Wood:2";
            Assert.False(recipe.m_enabled);
            MountPacks.Cost.Value = "Wood:3,Resin:2";
            Assert.True(recipe.m_enabled);
            // "Crafting enabled" off: the workbench no longer lists the bags, and bags already made are not put on.
            MountPacks.Enabled.Value = false;
            Assert.DoesNotContain(recipe, InventoryGui.instance.AvailableRecipes(world.Player));
            // After SaddledLox the only character besides the player is the Lox.
            Tameable lox = Character.GetAllCharacters().Single(c => c && c != world.Player).GetComponent<Tameable>();
            ItemDrop.ItemData bag = Items.AddItem(MountPacks.Id, 1, 1, 0, 0, "");
            // The refused bag stays in the inventory.
            Assert.False(lox.UseItem(world.Player, bag));
            Assert.True(Items.ContainsItem(bag));
        }
        finally
        {
            // Settings and the bench are put back even when an assert fails.
            MountPacks.Enabled.Value = true;
            MountPacks.Cost.Value = cost;
            world.Player.SetCraftingStation(null);
            ZNetScene.instance.Destroy(bench);
        }
    }

    [Fact]
    public void Pairs_OnePairByDefaultASpeciesOverrideAllowsTwoAndLoweringKeepsThem()
    {
        Tameable lox = SaddledLox();
        MountPackStorage storage = Equip(lox);
        // One pair goes on by default, and a second one is refused and kept.
        Assert.Equal(1, storage.PairCount);
        ItemDrop.ItemData second = Items.AddItem(MountPacks.Id, 1, 1, 0, 0, "");
        Assert.False(lox.UseItem(world.Player, second));
        Assert.True(Items.ContainsItem(second));
        string overrides = MountRegistry.CapacityJson.Value;
        int max = MountPacks.MaxPairs.Value;
        try
        {
            // An override for Lox alone: 4 slots, 2 columns, 2 pairs, weight 0.
            MountRegistry.CapacityJson.Value = "{\"Lox\":{\"slots\":4,\"columns\":2,\"pairs\":2,\"weight\":0}}";
            world.Run(0.1);
            Assert.True(lox.UseItem(world.Player, second));
            world.Run(0.2);
            Assert.Equal(2, storage.PairCount);
            // The empty pairs take the override's size: 2 columns, 2 rows each.
            Play(0.5);
            // Two pairs of 2 x 2 stack into a grid 2 wide and 4 tall, 8 slots in all.
            Assert.Equal((2, 4), (storage.Inventory.GetWidth(), storage.Inventory.GetHeight()));
            Assert.Contains("2 pair(s) (0 / 8 slots)", lox.GetHoverText());
            // A refused override is reported, and the registry that stands is kept.
            MountRegistry.CapacityJson.Value = "{\"Lox\":null}";
            world.Run(0.1);
            Assert.Contains(world.Log, line => line.Contains("MOUNT BRIDGE registry: Invalid species capacity overrides"));
            // The refused override leaves the 2-pair capacity in force.
            Assert.Equal(2, storage.Capacity.pairs);
            // Back to the "Maximum equipped pairs" of 1: both pairs stay on, no third fits.
            MountRegistry.CapacityJson.Value = "{}";
            world.Run(0.1);
            // With the override gone, capacity drops to 1, yet both equipped pairs stay.
            Assert.Equal(1, storage.Capacity.pairs);
            Assert.Equal(2, storage.PairCount);
            // Raising the maximum to 2 matches the 2 pairs already on, so a third is still
            // refused.
            MountPacks.MaxPairs.Value = 2;
            world.Run(0.1);
            Assert.Equal(2, storage.Capacity.pairs);
            Assert.False(lox.UseItem(world.Player, Items.AddItem(MountPacks.Id, 1, 1, 0, 0, "")));
        }
        finally
        {
            MountRegistry.CapacityJson.Value = overrides;
            MountPacks.MaxPairs.Value = max;
        }
    }

    [Fact]
    public void Remove_LeftShiftTabKeepsAFullPairAndTheSaddleThenTakesOffTheEmptiedPair()
    {
        Tameable lox = SaddledLox();
        MountPackStorage storage = Equip(lox);
        // Fills the bags with 5 wood before trying to take them off.
        Pack(lox, cargo => cargo.AddItem("Wood", 5, 1, 0, 0, ""));
        InFront(lox);
        // Shift+Tab on a full pair keeps it on and drops no bag item, and the saddle cannot be
        // dropped while bags are on.
        world.Press(KeyCode.LeftShift, KeyCode.Tab);
        Play(0.3);
        Assert.True(storage.Equipped);
        Assert.DoesNotContain(ItemDrop.GetInstances(), d => d && MountPacks.IsItem(d.m_itemData));
        Assert.False(lox.DropSaddle(world.Player.transform.position));
        Assert.True(lox.HaveSaddle());

        // Empties the pair, so the same Shift+Tab now takes it off and drops exactly one bag item.
        Pack(lox, cargo => cargo.RemoveItem(cargo.GetAllItems().Single()));
        InFront(lox);
        world.Press(KeyCode.LeftShift, KeyCode.Tab);
        Play(0.3);
        Assert.False(storage.Equipped);
        Assert.Single(ItemDrop.GetInstances(), d => d && MountPacks.IsItem(d.m_itemData));
    }

    [Fact]
    public void SaveAndReload_TheCargoStaysInTheMountsZdo()
    {
        // Eight hex characters of a new GUID give this test its own save name.
        string name = "Bags" + Guid.NewGuid().ToString("N").Substring(0, 8);
        try
        {
            Game.Boot.World(name, "Viking", saved: true);
            world.Run(0.5);
            Tameable lox = SaddledLox();
            Equip(lox);
            Pack(lox, cargo => cargo.AddItem("Wood", 5, 1, 0, 0, ""));
            // Saves, then boots the same saved world again, which reloads the Lox from disk.
            world.Console("save");
            Game.Boot.World(name, "Viking", saved: true);
            world.Run(0.5);
            // The only non-player character after the reload must be the Lox.
            Character loaded = Character.GetAllCharacters().Single(c => c && c != world.Player);
            Assert.Equal("Lox", Utils.GetPrefabName(loaded.gameObject));
            // The storage binds to the loaded mount (the plugin's scan does so every 3 s) and reads its ZDO.
            MountPackStorage storage = MountPacks.Bind(loaded);
            // The container must exist before Load reads the cargo into it.
            Assert.True(storage.EnsureContainer());
            storage.Load();
            Assert.Equal(5, storage.Inventory.CountItems("$item_wood"));
        }
        finally { Game.Boot.World(); world.Run(0.5); }
    }

    [Fact]
    public void Escrow_AnExchangeTheMountRefusesIsRefundedFromTheJournal()
    {
        Tameable lox = SaddledLox();
        ZDO zdo = lox.GetComponent<ZNetView>().GetZDO();
        // Another player holds the bags open: their reader lease refuses a new pair on the owner's side.
        zdo.Set("zf_mount_pack_reader_v1", 424242L);
        zdo.Set("zf_mount_pack_until_v1", ZNet.instance.GetTime().Ticks + 150000000L);
        ItemDrop.ItemData bag = Items.AddItem(MountPacks.Id, 1, 1, 0, 0, "");
        // UseItem still returns true, but the bags are not put on.
        Assert.True(lox.UseItem(world.Player, bag));
        world.Run(0.1);
        Assert.False(zdo.GetBool(MountPackStorage.Have, false));
        // The receipt string ends with the player's id and 0.
        Assert.EndsWith(":" + world.Player.GetPlayerID() + ":0", zdo.GetString(MountPackStorage.Receipts, ""));
        ItemDrop.ItemData refunded = Items.GetAllItems().Single(MountPacks.IsItem);
        // The refunded bag carries a ticket, and the player's escrow journal is left with no
        // entries.
        Assert.True(refunded.m_customData.ContainsKey(MountPackCodec.Ticket));
        string journal = Path.Combine(PresetLibrary.Folder, "escrow", "saddlebags-" + world.Player.GetPlayerID() + ".json");
        Assert.Empty(PresetJson.FromJson<PackTransferList>(File.ReadAllText(journal)).entries);
    }

    [Fact]
    public void Death_TheCargoDropsInARecoveryBagWithARecordAndGoesOnAnotherMount()
    {
        Tameable lox = SaddledLox();
        Equip(lox);
        Pack(lox, cargo => cargo.AddItem("Wood", 5, 1, 0, 0, ""));
        string folder = Path.Combine(PresetLibrary.Folder, "storage-recovery");
        // Files already in the folder are noted so that the new record is found by difference.
        string[] before = Directory.Exists(folder) ? Directory.GetFiles(folder, "*.json") : Array.Empty<string>();
        // killall must kill exactly one monster, the Lox.
        Assert.Contains("Killed 1 monsters.", world.Console("killall"));
        world.Run(0.2);
        ItemDrop dropped = ItemDrop.GetInstances().Single(d => d && MountPacks.IsItem(d.m_itemData));
        Assert.True(dropped.m_itemData.m_customData.ContainsKey(MountPackCodec.Cargo));
        // The dropped bag weighs 2 + 5, the 5 wood of cargo added to 2.
        Assert.Equal(2f + 5f, dropped.m_itemData.GetWeight(), 3);
        string record = File.ReadAllText(Directory.GetFiles(folder, "*.json").Except(before).Single());
        Assert.Contains("\"species\":\"Lox\"", record);
        // The record names the ZDO id of the dropped bag.
        Assert.Contains("\"deliveredZdo\":\"" + dropped.GetComponent<ZNetView>().GetZDO().m_uid + "\"", record);

        dropped.Pickup(world.Player);
        ItemDrop.ItemData recovered = Items.GetAllItems().Single(MountPacks.IsItem);
        // SaddledLox empties the inventory, so the recovered bag is added back before use.
        Tameable next = SaddledLox();
        Items.AddItem(recovered);
        Assert.True(next.UseItem(world.Player, recovered));
        world.Run(0.2);
        MountPackStorage storage = next.GetComponent<MountPackStorage>();
        Assert.True(storage.EnsureContainer());
        storage.Load();
        // The new mount loads the same 5 wood from the recovered bag.
        Assert.Equal(5, storage.Inventory.CountItems("$item_wood"));
    }
}
