/*
 * Checks the inventory keys and actions: sorting the bag and an open chest, pulling carried
 * materials up from chests in range, and storing carried stacks into chests that already hold
 * them. Items go into exact slots so the tests can read the grid back with At. Refusals are
 * checked by their messages or silence: another owner, a master or server switch off, and chests
 * that are private, in use, carts, warded or tombstones. Keys pressed while the console, chat or a
 * text prompt takes typing must do nothing.
 */
using System.Linq;
using BelveRix;
using BepInEx.Configuration;
using UnityEngine;
using Xunit;

public class InvActionsTests : HostTest
{
    static ItemDrop Honey => HostWorld.Item("Honey", "$item_honey", 50, ItemDrop.ItemType.Consumable);
    static ItemDrop Sword => HostWorld.Item("SwordIron", "$item_sword_iron", 1, ItemDrop.ItemType.OneHandedWeapon);

    /// <summary>
    /// Adds a stack at an exact slot and returns the item, so a test can equip it.
    /// </summary>
    static ItemDrop.ItemData Put(Inventory inv, ItemDrop item, int amount, int x, int y)
    {
        var s = HostWorld.Stack(item, amount);
        inv.AddItem(s, new Vector2i(x, y));
        return s;
    }

    /// <summary>
    /// Reads a slot as name and stack, or "-" when empty.
    /// </summary>
    static string At(Inventory inv, int x, int y)
    {
        var i = inv.GetItemAt(x, y);
        return i == null ? "-" : i.m_shared.m_name + " " + i.m_stack;
    }

    // J08: the sort key merges stacks and orders the bag rows around what stays.
    [Fact]
    public void SortKeyMergesAndOrdersTheBag()
    {
        var inv = Me.GetInventory();
        // Row 0 holds 5 wood that the sort must leave alone.
        Put(inv, Wood, 5, 0, 0);
        // The equipped sword at slot 2 of row 1 keeps its place.
        Me.EquipItem(Put(inv, Sword, 1, 2, 1));
        Put(inv, Honey, 3, 0, 3);
        Put(inv, Wood, 30, 5, 3);
        Put(inv, Wood, 30, 1, 2);
        Put(inv, Stone, 10, 7, 1);
        int changed = 0;
        inv.m_onChanged = () => changed++;

        Bind(Qol.SortKey, KeyCode.K);
        // The two 30-wood stacks merge into 50 and 10; with the stone and honey they fill row 1
        // around the sword.
        Press(KeyCode.K);
        Assert.Equal(new[] { "$item_stone 10", "$item_wood 50", "$item_sword_iron 1", "$item_wood 10", "$item_honey 3" },
            Enumerable.Range(0, 5).Select(x => At(inv, x, 1)));
        Assert.Equal("$item_wood 5", At(inv, 0, 0));
        // 5 wood, sword, honey, wood 50, wood 10 and stone: 6 items.
        Assert.Equal(6, inv.NrOfItems());
        // The whole sort raises one change event.
        Assert.Equal(1, changed);
    }

    [Fact]
    public void SortChestPacksOnlyAnOwnedOpenChest()
    {
        var chest = HostWorld.Chest(new Vector3(2, 0, 0));
        var inv = chest.GetInventory();
        Put(inv, Wood, 30, 4, 1);
        Put(inv, Honey, 2, 0, 0);
        Put(inv, Wood, 30, 1, 0);
        InventoryGui.instance.Show(chest);

        // Ownership by another peer id blocks sorting with a message and leaves the chest
        // unchanged.
        chest.GetComponent<ZNetView>().GetZDO().SetOwner(99);
        InvActions.SortChest();
        Assert.Equal("Someone else is using this chest", LastMessage);
        Assert.Equal("$item_wood 30", At(inv, 4, 1));

        Qol.Master.Value = false;
        Me.m_messages.Clear();
        chest.GetComponent<ZNetView>().ClaimOwnership();
        // With the master switch off, sorting does nothing and says nothing, even when owned.
        InvActions.SortChest();
        Assert.Empty(Me.m_messages);
        Assert.Equal("$item_wood 30", At(inv, 4, 1));

        Qol.Master.Value = true;
        InvActions.SortChest();
        // The chest's row 0 is packed from the left: the two 30 stacks become 50 and 10, the honey
        // follows and the fourth slot is empty.
        Assert.Equal(new[] { "$item_wood 50", "$item_wood 10", "$item_honey 2", "-" }, Enumerable.Range(0, 4).Select(x => At(inv, x, 0)));
    }

    // J10: the pull key tops carried material stacks up from the chests in range.
    [Fact]
    public void PullKeyTopsUpFromChests()
    {
        var inv = Me.GetInventory();
        Put(inv, Wood, 30, 0, 1);
        // A tool is carried and the near chest holds more of it; the pull must not touch it.
        var tool = HostWorld.Item("Pickaxe", "$item_pickaxe", 5, ItemDrop.ItemType.Tool, setup: s => s.m_maxQuality = 4);
        Put(inv, tool, 1, 1, 1);
        var near = ChestWith(new Vector3(3, 0, 0), Wood, 15);
        near.GetInventory().AddItem(HostWorld.Stack(tool, 4));
        var far = ChestWith(new Vector3(0, 0, 10), Wood, 10);

        Bind(Qol.PullKey, KeyCode.P);
        Press(KeyCode.P);
        // Carried wood rises from 30 to 50: all 15 from the near chest, then 5 of the far chest's
        // 10.
        Assert.Equal("Took 20 from nearby chests", LastMessage);
        Assert.Equal(50, Count(inv, Wood));
        Assert.Equal(0, Count(near, Wood));
        Assert.Equal(5, Count(far, Wood));
        // The tool is not topped up.
        Assert.Equal(1, Count(inv, tool));

        Press(KeyCode.P);
        // With the wood now at 50 nothing more is taken.
        Assert.Equal("Nothing to top up nearby", LastMessage);
    }

    [Fact]
    public void PullAndStoreSayWhyTheyAreOff()
    {
        // Each refusal names its reason: the server switch first, then the master switch.
        Logistics.ServerPullStore.Value = false;
        InvActions.Pull();
        Assert.Equal("The server has turned this off", LastMessage);
        Qol.Master.Value = false;
        InvActions.Store();
        Assert.Equal("BelveRix is switched off", LastMessage);
    }

    // J11: the store key puts carried stacks into the chests that already hold them.
    [Fact]
    public void StoreKeyFillsChestsThatHoldTheItem()
    {
        var inv = Me.GetInventory();
        Put(inv, Wood, 40, 0, 1);
        Put(inv, Stone, 7, 1, 1);
        Put(inv, Honey, 5, 0, 0);
        var chest = ChestWith(new Vector3(3, 0, 0), Wood, 45);
        chest.m_width = 1;
        // A one-slot chest already holding 40 wood.
        var small = HostWorld.Chest(new Vector3(-3, 0, 0), 1, c => { c.m_width = 1; c.m_height = 1; });
        small.GetInventory().AddItem(HostWorld.Stack(Wood, 40));
        var honeyChest = ChestWith(new Vector3(0, 0, 3), Honey, 1);

        Bind(Qol.StoreKey, KeyCode.O);
        Press(KeyCode.O);
        // All 40 carried wood go out; 10 of them fill the small chest to 50.
        Assert.Equal("Stored 40 in nearby chests", LastMessage);
        Assert.Equal(0, Count(inv, Wood));
        Assert.Equal(50, Count(small, Wood));
        // Stone has no chest holding it, and the honey chest gets nothing from the honey carried
        // in row 0.
        Assert.Equal(7, Count(inv, Stone));
        Assert.Equal(1, Count(honeyChest, Honey));

        Press(KeyCode.O);
        // Only stone is carried now, and no chest holds it.
        Assert.Equal("No nearby chest holds those items", LastMessage);
    }

    [Fact]
    public void StoreSkipsChestsItMayNotUse()
    {
        Put(Me.GetInventory(), Wood, 10, 0, 1);
        var cs = new[]
        {
            ChestWith(new Vector3(1, 0, 0), Wood, 1),
            ChestWith(new Vector3(2, 0, 0), Wood, 1),
            ChestWith(new Vector3(3, 0, 0), Wood, 1),
            ChestWith(new Vector3(4, 0, 0), Wood, 1),
        };
        // Blocked chests: cs0 private with another creator, cs1 in use, cs2 a cart, cs3 inside the
        // ward below (about 3.16 m from it, under the 3.5 m radius).
        cs[0].m_privacy = Container.PrivacySetting.Private;
        cs[0].GetComponent<Piece>().SetCreator(42);
        cs[1].SetInUse(true);
        cs[2].gameObject.AddComponent<Vagon>();
        HostWorld.Spawn<PrivateArea>("guard_stone", new Vector3(5, 0, -3), w => w.m_radius = 3.5f, radius: 0f);
        // A tombstone with wood, skipped as well.
        HostWorld.Chest(new Vector3(0, 0, 1), 1, c => c.gameObject.AddComponent<TombStone>()).GetInventory().AddItem(HostWorld.Stack(Wood, 1));

        InvActions.Store();
        Assert.Equal("No nearby chest holds those items", LastMessage);
        // With carts allowed, the cart takes all 10.
        Logistics.IncludeCarts.Value = true;
        InvActions.Store();
        Assert.Equal(11, Count(cs[2], Wood));
    }

    // J12: the keys stay quiet while the player types; Keys.Down needs the key and its modifiers.
    [Fact]
    public void KeysStayQuietWhileTyping()
    {
        Put(Me.GetInventory(), Wood, 30, 0, 1);
        ChestWith(new Vector3(3, 0, 0), Wood, 15);
        Bind(Qol.PullKey, KeyCode.P);
        Bind(Logistics.ToggleKey, KeyCode.F7);
        // Console open, chat focused, then a text prompt showing: each swallows the key press.
        Console.instance.m_open = true;
        Press(KeyCode.P);
        Console.instance.m_open = false;
        Chat.instance.m_focused = true;
        Press(KeyCode.F7);
        Chat.instance.m_focused = false;
        TextInput.instance.RequestText(null, "Name", 10);
        Press(KeyCode.P);
        TextInput.instance.Enter("x");
        Assert.Empty(Me.m_messages);
        // The toggle didn't fire, so crafting from chests is still on.
        Assert.True(Logistics.CraftFromChests.Value);

        var shortcut = new KeyboardShortcut(KeyCode.E, KeyCode.LeftShift);
        // E alone doesn't satisfy a Shift + E shortcut; with Shift also held it does.
        Input.Press(KeyCode.E);
        PlayerLoop.Frame();
        Assert.False(Keys.Down(shortcut));
        Input.Press(KeyCode.LeftShift);
        Input.Press(KeyCode.E);
        PlayerLoop.Frame();
        Assert.True(Keys.Down(shortcut));
        // A shortcut bound to None is never down.
        Assert.False(Keys.Down(new KeyboardShortcut(KeyCode.None)));
    }
}
