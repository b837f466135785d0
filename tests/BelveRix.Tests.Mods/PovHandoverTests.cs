using System;
using System.Linq;
using BelveRix;
using BepInEx.Configuration;
using BepInEx.Logging;
using RuneheimCore;
using UnityEngine;
using Xunit;

public class PovHandoverTests : ModsTest
{
    // J23: a recipe needing 10 Wood, 4 carried, 8 in a chest 15 m from the station: ours counts
    // the chest until Path of Valheiman's node is unlocked with its switch on; switched off, ours
    // counts it again.
    [Fact]
    public void CraftingFromChestsHandsOver()
    {
        Me.SetCraftingStation(HostWorld.Spawn<CraftingStation>("piece_workbench", new Vector3(10, 0, 0)));
        HostWorld.Chest(new Vector3(25, 0, 0)).GetInventory().AddItem(HostWorld.Stack(Wood, 8));
        Me.GetInventory().AddItem(HostWorld.Stack(Wood, 4));
        var recipe = new Recipe { m_resources = new[] { new Piece.Requirement { m_resItem = Wood, m_amount = 10 } } };

        Assert.True(Me.HaveRequirementItems(recipe, false, 1));
        Unlock("CraftFromChests");
        Assert.False(Me.HaveRequirementItems(recipe, false, 1));
        PovHandover.CraftsE.Value = false;
        Assert.True(Me.HaveRequirementItems(recipe, false, 1));
    }

    // J23: with its quick stack unlocked, the Pull and Store keys say it handles them.
    [Fact]
    public void PullAndStoreKeysHandOver()
    {
        Unlock("TidyPack");
        Press(Qol.PullKey, KeyCode.P);
        Press(Qol.StoreKey, KeyCode.O);
        PovHandover.StoresE.Value = false;
        Press(Qol.StoreKey, KeyCode.O);
        string pov = "Path of Valheiman handles this (its quick stack)";
        Assert.Equal(new[] { pov, pov, "No nearby chest holds those items" }, Me.m_messages.Select(m => m.text));
    }

    // J23: each feature stands down only while its switch is on and one of its nodes is unlocked.
    [Fact]
    public void EachFeatureStandsDownOnlyForItsUnlockedNode()
    {
        var features = new (ConfigEntry<bool> on, string node, Func<bool> ours)[]
        {
            (PovHandover.CraftsE, "ChestsCooking", () => Logistics.CraftOn),
            (PovHandover.CraftsE, "ChestsBuilding", () => Logistics.CraftOn),
            (PovHandover.BuildsE, "CraftFromChests", () => Logistics.BuildOn),
            (PovHandover.BuildsE, "ChestsBuilding", () => Logistics.BuildOn),
            (PovHandover.StoresE, "TidyPack", () => Logistics.PullStoreOn),
            (PovHandover.FreecamE, "HuginsFlight", () => BuildCam.Allowed),
        };
        foreach (var (on, node, ours) in features)
        {
            Assert.True(ours(), node);
            Unlock(node);
            Assert.False(ours(), node);
            on.Value = false;
            Assert.True(ours(), node);
            on.Value = true;
            Valheiman.Api.Stats.Unlocked.Clear();
            PlayerLoop.Frame();
        }
    }

    // J23: the first frame took Runeheim UI's stored choices; after that either side follows the
    // other, and any value but "PathOfValheiman" means ours runs.
    [Fact]
    public void SwitchesFollowRuneheimUiBothWays()
    {
        Assert.Equal(new[] { false, true, false, true }, FirstFrame);
        PovHandover.BuildsE.Value = false;
        Assert.Equal("RuneheimUI", UiChoice("Building from nearby chests").GetSerializedValue());
        UiChoice("Freecam building").SetSerializedValue("RuneheimUI");
        Assert.False(PovHandover.FreecamE.Value);
        UiChoice("Freecam building").SetSerializedValue("PathOfValheiman");
        Assert.True(PovHandover.FreecamE.Value);
        UiChoice("Freecam building").SetSerializedValue("Both");
        Assert.False(PovHandover.FreecamE.Value);
    }

    // J23: beside Path of Valheiman the settings page has its section with the four switches, and
    // loading beside both mods logs no warning.
    [Fact]
    public void SettingsPageGainsThePathOfValheimanSection()
    {
        var rows = RhSettings.Pages.Single(p => p.Id == "rq_qol").Rows.Where(r => r.Section == "Path of Valheiman" && r.Kind == "Toggle");
        Assert.Equal(new[] { PovHandover.CraftsE, PovHandover.BuildsE, PovHandover.StoresE, PovHandover.FreecamE }, rows.Select(r => r.Entry));
        Assert.DoesNotContain(ManualLogSource.Lines, l => l.level <= LogLevel.Warning);
    }
}
