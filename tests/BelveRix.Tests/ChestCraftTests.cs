/*
 * Checks that crafting and building draw on nearby chests. A recipe or piece counts carried items
 * plus chest stock, and consuming takes carried items before chest ones. The game's own rules
 * still decide: upgrader resources, one-of recipes, discover mode, stations, DLC and global keys.
 * Each test sets up a bench or a hammer, chests and carried stacks, then calls the player's
 * requirement and consume methods or presses keys. Three switches each turn chest use off, and a
 * bound key flips crafting and building together.
 */
using System.Linq;
using BelveRix;
using TMPro;
using UnityEngine;
using Xunit;

public class ChestCraftTests : HostTest
{
    /// <summary>
    /// Requirement with an optional upgrader flag; the tests below show such a resource is only
    /// asked for at an upgrader station.
    /// </summary>
    static Piece.Requirement Need(ItemDrop item, int amount, bool upgrader = false) =>
        new Piece.Requirement { m_resItem = item, m_amount = amount, m_upgraderResource = upgrader };

    /// <summary>
    /// Spawns a fresh workbench 2 m ahead and makes it the player's station; a later call replaces
    /// the earlier bench, which the upgrader test relies on.
    /// </summary>
    CraftingStation AtBench(bool upgrader = false)
    {
        var bench = HostWorld.Spawn<CraftingStation>("piece_workbench", new Vector3(0, 0, 2), s => s.m_upgrader = upgrader);
        Me.SetCraftingStation(bench);
        return bench;
    }

    // J05: carried wood plus chest wood covers the recipe; crafting takes the carried first.
    [Fact]
    public void CraftingUsesNearbyChests()
    {
        AtBench();
        // The chest stands about 15 m away, yet its wood still counts.
        var chest = ChestWith(new Vector3(15, 0, 2), Wood, 8);
        Me.GetInventory().AddItem(HostWorld.Stack(Wood, 4));
        var recipe = new Recipe { m_resources = new[] { Need(Wood, 10) } };

        // 4 carried plus 8 in the chest make 12, enough for 10.
        Assert.True(Me.HaveRequirementItems(recipe, false, 1, 1));
        // Only chest stock is counted here, not the 4 carried.
        Assert.Equal(8, Logistics.NearbyForCraft(Me, "$item_wood"));
        // A bare requirement row: SetupRequirement looks up the child named res_amount and writes
        // the count into its text.
        var row = new GameObject("row");
        new GameObject("res_amount").transform.SetParent(row.transform);
        var amount = row.transform.Find("res_amount").gameObject.AddComponent<TMP_Text>();
        Assert.True(InventoryGui.SetupRequirement(row.transform, recipe.m_resources[0], Me, true, 1, 1));
        // Shown as available over needed, 4 + 8 = 12 over 10, and white because there is enough.
        Assert.Equal("12/10", amount.text);
        Assert.Equal(Color.white, amount.color);

        // Needs 10: the 4 carried go first, then 6 from the chest, so the chest falls from 8 to 2.
        Me.ConsumeResources(recipe.m_resources, 1, -1, 1);
        Assert.Equal(0, Count(Me.GetInventory(), Wood));
        Assert.Equal(2, Count(chest, Wood));
    }

    [Fact]
    public void AnySwitchOffLeavesTheChestsOut()
    {
        AtBench();
        var chest = ChestWith(new Vector3(5, 0, 2), Wood, 8);
        Me.GetInventory().AddItem(HostWorld.Stack(Wood, 4));
        var recipe = new Recipe { m_resources = new[] { Need(Wood, 10) } };
        // Each switch is turned off alone; with only 4 carried the recipe then fails, and
        // consuming leaves all 8 in the chest.
        foreach (var entry in new[] { Logistics.ServerCraft, Qol.Master, Logistics.CraftFromChests })
        {
            entry.Value = false;
            Assert.False(Me.HaveRequirementItems(recipe, false, 1, 1));
            Me.ConsumeResources(recipe.m_resources, 1, -1, 1);
            Assert.Equal(8, Count(chest, Wood));
            // The switch goes back on and the carried wood is restored before the next switch is
            // tried.
            entry.Value = true;
            Me.GetInventory().AddItem(HostWorld.Stack(Wood, 4));
        }
    }

    [Fact]
    public void UpgraderFlagOneOfAndDiscoverFollowTheGame()
    {
        ChestWith(new Vector3(5, 0, 2), Wood, 20);
        // Stone is an upgrader-only resource that nobody holds; the chest's 20 wood covers the
        // wood.
        var recipe = new Recipe { m_resources = new[] { Need(Stone, 5, upgrader: true), Need(Wood, 10) } };
        AtBench();
        Assert.True(Me.HaveRequirementItems(recipe, false, 1, 1));
        AtBench(upgrader: true);
        // At an upgrader bench the stone is demanded and can't be found.
        Assert.False(Me.HaveRequirementItems(recipe, false, 1, 1));

        AtBench();
        var oneOf = new Recipe { m_requireOnlyOneIngredient = true, m_resources = new[] { Need(Stone, 50), Need(Wood, 10) } };
        // One-of recipe: the missing 50 stone doesn't matter while 10 wood are in reach.
        Assert.True(Me.HaveRequirementItems(oneOf, false, 1, 1));
        // In discover mode (second argument true) chest wood doesn't count, so this fails with 20
        // in the chest.
        Assert.False(Me.HaveRequirementItems(new Recipe { m_resources = new[] { Need(Wood, 10) } }, true, 1, 1));
        // 30 is more than the 20 in the chest.
        Assert.False(Me.HaveRequirementItems(new Recipe { m_resources = new[] { Need(Wood, 30) } }, false, 1, 1));
    }

    /// <summary>
    /// Equips a new hammer whose build table holds only the given piece, so placement uses that
    /// piece; returns the piece for chaining.
    /// </summary>
    Piece Hammer(Piece piece)
    {
        var hammer = HostWorld.Item("Hammer", "$item_hammer", 1, ItemDrop.ItemType.Tool, setup: s => s.m_buildPieces = new PieceTable());
        var item = HostWorld.Stack(hammer, 1);
        item.m_shared.m_buildPieces.m_pieces.Clear();
        item.m_shared.m_buildPieces.m_pieces.Add(piece.gameObject);
        Me.GetInventory().AddItem(item);
        Me.EquipItem(item);
        return piece;
    }

    // J06: placing a piece takes its stone from the chest beside the player.
    [Fact]
    public void BuildingUsesNearbyChests()
    {
        // The template piece sits 50 m below, clear of the placement area; its 5 stone are all in
        // the chest 3 m to the side.
        var wall = Hammer(HostWorld.Spawn<Piece>("stone_wall", new Vector3(0, -50, 0), p => p.m_resources = new[] { Need(Stone, 5) }, radius: 0));
        var chest = ChestWith(new Vector3(-3, 0, 0), Stone, 5);
        // A terrain sphere ahead at eye height gives placement a surface to hit.
        HostWorld.Spawn<SphereCollider>("ground", new Vector3(0, 1.6f, 1.5f), c => c.radius = 1f, layer: "terrain", radius: 0f);
        // One frame lets the placement preview update before the check and the click.
        PlayerLoop.Frame();
        Assert.True(Me.HaveRequirements(wall, Player.RequirementMode.CanBuild));

        // The click places the piece and takes all 5 stone from the chest.
        Press(KeyCode.Mouse0);
        Assert.Equal(0, Count(chest, Stone));
        Assert.NotNull(GameObject.FindObjectsOfType<Piece>().FirstOrDefault(p => p.name == "stone_wall(Clone)"));
    }

    [Fact]
    public void StationDlcAndModesStillApplyToBuilding()
    {
        ChestWith(new Vector3(-3, 0, 0), Stone, 1);
        var far = HostWorld.Spawn<CraftingStation>("piece_stonecutter", new Vector3(200, 0, 0), s => s.m_name = "$piece_stonecutter");
        var piece = Hammer(HostWorld.Spawn<Piece>("stone_floor", new Vector3(0, -50, 0), p => p.m_resources = new[] { Need(Stone, 1) }, radius: 0));
        // Chest stone counts for CanBuild, but the IsKnown check fails with nothing carried.
        Assert.True(Me.HaveRequirements(piece, Player.RequirementMode.CanBuild));
        Assert.False(Me.HaveRequirements(piece, Player.RequirementMode.IsKnown));

        // The station is 200 m away, so building fails until the no-workbench global key lifts
        // that rule.
        piece.m_craftingStation = far;
        Assert.False(Me.HaveRequirements(piece, Player.RequirementMode.CanBuild));
        ZoneSystem.instance.SetGlobalKey(GlobalKeys.NoWorkbench);
        Assert.True(Me.HaveRequirements(piece, Player.RequirementMode.CanBuild));
        // The key is removed so the DLC and amount checks below run under normal rules.
        ZoneSystem.instance.RemoveGlobalKey("NoWorkbench");

        piece.m_craftingStation = null;
        // A DLC name on the piece blocks building here.
        piece.m_dlc = "Mistlands";
        Assert.False(Me.HaveRequirements(piece, Player.RequirementMode.CanBuild));

        piece.m_dlc = "";
        piece.m_resources = new[] { Need(Stone, 5) };
        // Only 1 of 5 stone is in reach: CanBuild fails while CanAlmostBuild still passes.
        Assert.False(Me.HaveRequirements(piece, Player.RequirementMode.CanBuild));
        Assert.True(Me.HaveRequirements(piece, Player.RequirementMode.CanAlmostBuild));
    }

    // J07: the toggle key turns both off when both are on, otherwise both on.
    [Fact]
    public void ToggleKeySwitchesCraftAndBuild()
    {
        Bind(Logistics.ToggleKey, KeyCode.F7);
        Press(KeyCode.F7);
        // Both switches start on, so the first press turns both off.
        Assert.False(Logistics.CraftFromChests.Value || Logistics.BuildFromChests.Value);
        Assert.Equal("Crafting from chests: off", LastMessage);
        // Crafting is off and building on, so not both are on and the next press turns both on.
        Logistics.BuildFromChests.Value = true;
        Press(KeyCode.F7);
        Assert.True(Logistics.CraftFromChests.Value && Logistics.BuildFromChests.Value);
        Assert.Equal("Crafting from chests: on", LastMessage);
    }
}
