using System.Collections.Generic;
using System.Linq;
using BelveRix;
using RuneheimUI;
using UnityEngine;
using Xunit;

public class RuneheimUiTests : ModsTest
{
    // J24: the Sort key fills Runeheim UI's main rows in its order (row 3 before row 1 here) and
    // leaves what lies outside them (row 2, columns from 4 on) where it is.
    [Fact]
    public void SortKeyUsesItsInventorySlots()
    {
        InventorySlots.Rows = new List<int> { 0, 3, 1 };
        InventorySlots.Width = 4;
        var inv = Me.GetInventory();
        inv.AddItem(HostWorld.Stack(Wood, 10), new Vector2i(0, 1));
        inv.AddItem(HostWorld.Stack(Stone, 5), new Vector2i(3, 1));
        inv.AddItem(HostWorld.Stack(Wood, 20), new Vector2i(0, 2));
        inv.AddItem(HostWorld.Stack(Wood, 30), new Vector2i(6, 1));

        Press(Qol.SortKey, KeyCode.K);

        string At(int x, int y) => inv.GetItemAt(x, y) is { } it ? it.m_shared.m_name + " " + it.m_stack : null;
        Assert.Equal(new[] { "$item_stone 5", "$item_wood 10", "$item_wood 20", "$item_wood 30" }, new[] { At(0, 3), At(1, 3), At(0, 2), At(6, 1) });
        Assert.Equal(4, inv.NrOfItems());
    }

    // J24: a copper deposit's pin wears Runeheim UI's theme art for "mark_copper" when it has
    // one, else MarkArt's own.
    [Fact]
    public void DiscoveryPinsWearItsThemeArt()
    {
        var art = Sprite.Create(null, new Rect(0, 0, 1, 1), Vector2.zero);
        IconSkin.Art["mark_copper"] = art;
        Assert.Same(art, PinAfterHitting(new Vector3(100, 0, 0)).m_icon);
        IconSkin.Art.Clear();
        Assert.Same(MarkArt.Mark("ore", 30, MarkArt.Hex("#c8743a")), PinAfterHitting(new Vector3(-100, 0, 0)).m_icon);
    }

    private static Minimap.PinData PinAfterHitting(Vector3 at)
    {
        var hit = new HitData();
        hit.SetAttacker(Me);
        HostWorld.Spawn<MineRock5>("rock4_copper", at).Damage(hit);
        PlayerLoop.Run(1.1f);
        return Minimap.instance.m_pins.Single(p => p.m_pos == at);
    }
}
