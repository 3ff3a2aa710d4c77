using System;
using System.Linq;
using UnityEngine;
using Xunit;

namespace RenteNo.Tests;

[Collection("World")]
public class SaddlebagTests
{
    private readonly World world;
    public SaddlebagTests(World world) => this.world = world.For(this);

    /// <summary>A tamed Lox in front of the player with its native saddle on.</summary>
    private Tameable SaddledLox()
    {
        Character lox = world.Spawn("Lox", world.Player.transform.position + new Vector3(0, 0, 3)).GetComponent<Character>();
        Tameable tame = lox.GetComponent<Tameable>();
        tame.Tame();
        world.Run(0.1);
        Assert.True(tame.UseItem(world.Player, world.Player.GetInventory().AddItem("SaddleLox", 1, 1, 0, 0, "")));
        world.Run(0.2);
        Assert.True(tame.HaveSaddle());
        return tame;
    }

    /// <summary>Runs frames paced to the wall clock, as the host runs them: the saddlebags act on an open
    /// request in their Update, which follows real time (every 0.2 s), not game time.</summary>
    private void Play(double seconds)
    {
        var clock = System.Diagnostics.Stopwatch.StartNew();
        for (double t = 0; t < seconds; t += 0.02)
        {
            double wait = t - clock.Elapsed.TotalSeconds;
            if (wait > 0) System.Threading.Thread.Sleep(TimeSpan.FromSeconds(wait));
            world.Run(0.02);
        }
    }

    [Fact]
    public void Job37_SaddlebagsGoOnASaddledLoxOpenWithTabAndKeepTheirItemsInTheMount()
    {
        world.Clear();
        Tameable lox = SaddledLox();
        ItemDrop.ItemData bag = world.Player.GetInventory().AddItem(MountPacks.Id, 1, 1, 0, 0, "");
        world.Run(3.5);
        Assert.True(lox.UseItem(world.Player, bag));
        world.Run(1);
        ZDO zdo = lox.GetComponent<ZNetView>().GetZDO();
        Assert.True(zdo.GetBool(MountPackStorage.Have, false));
        Assert.Equal(0, world.Player.GetInventory().CountItems("$zf_mount_packs"));

        lox.transform.position = world.Player.transform.position + world.Player.transform.forward * 3f;
        lox.transform.rotation = Quaternion.identity;
        world.Run(0.1);
        Assert.Equal(lox.gameObject, world.Player.GetHoverObject());
        Input.SetKey(KeyCode.Tab, true); world.Run(0.02); Input.SetKey(KeyCode.Tab, false); Play(0.5);
        var container = Assert.IsType<MountPackContainer>(MountPacks.Current.Invoke(InventoryGui.instance));
        Inventory cargo = container.GetInventory();
        Assert.Equal((MountPacks.Columns.Value, MountPacks.Rows.Value), (cargo.GetWidth(), cargo.GetHeight()));
        cargo.AddItem("Wood", 5, 1, 0, 0, "");
        InventoryGui.instance.Hide();
        Play(0.5);
        Assert.NotEmpty(zdo.GetByteArray(MountPackStorage.Data, null) ?? Array.Empty<byte>());
        Assert.True(zdo.GetFloat(MountPackStorage.Weight, 0f) > 0f);
    }
}
