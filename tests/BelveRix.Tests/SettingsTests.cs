/*
 * Tests that the "rq_qol" settings page reflects config switches, key bindings and admin status as
 * each row is read, that the Example program carries a Runeheim UI config into the BelveRix config
 * on its first run only, and that server switch changes are pushed through SynchronizationManager
 * only for admins. The facts share static config entries and RhServer.IsAdmin, so a later step
 * sees values an earlier step set.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using BelveRix;
using Jotunn.Managers;
using RuneheimCore;
using UnityEngine;
using Xunit;

public class SettingsTests : HostTest
{
    /// <summary>
    /// Single throws if the page is missing or registered twice, so either case fails every test
    /// that reads it.
    /// </summary>
    static RhSettings.Page Page => RhSettings.Pages.Single(p => p.Id == "rq_qol");

    // J02: the page reads as the settings window shows it, conditions evaluated now.
    [Fact]
    public void PageFollowsSwitchesKeysAndAdmin()
    {
        Assert.Contains(Plugin.Config, RhServer.Watched);
        Assert.Equal(new[] { "Chests", "Machines", "Building", "World rules", "Discoveries" }, Page.Sections);
        Assert.Equal("20 m", Page["Chest range"].ValueText);

        // Only the craft row depends on this switch; the cart and build rows stay enabled, showing
        // that each row follows its own condition.
        Logistics.ServerCraft.Value = false;
        Assert.False(Page["Craft from nearby chests"].Enabled);
        Assert.True(Page["Carts and ships too"].Enabled);
        Assert.True(Page["Build from nearby chests"].Enabled);

        Qol.Master.Value = false;
        // Player rows are those with an entry other than the master switch and outside the Server
        // section; all 15 must carry a condition and read as disabled once the master is off.
        var playerRows = Page.Rows.Where(r => r.Entry != null && r.Entry != Qol.Master && r.Entry.Definition.Section != "Server").ToList();
        Assert.Equal(15, playerRows.Count);
        Assert.All(playerRows, r => Assert.True(r.HasCondition && !r.Enabled, r.Label));

        Bind(Qol.SortKey, KeyCode.K);
        Assert.Contains("Sort K,", Page.Rows.First(r => r.Kind == "Info").Text);
        RhServer.IsAdmin = false;
        // The last row is re-evaluated on each read, so flipping the admin flag changes its text
        // without rebuilding the page.
        Assert.StartsWith("Server settings are set by the server admin", Page.Rows.Last().Text);
        RhServer.IsAdmin = true;
        Assert.StartsWith("You are an admin", Page.Rows.Last().Text);
    }

    // J03: the first start carries Runeheim UI's settings over; a second start carries nothing.
    [Fact]
    public void FirstStartCarriesRuneheimUiSettingsOver()
    {
        // A fresh directory per run keeps the migration from seeing a config left by an earlier
        // test.
        string dir = Path.Combine(Path.GetTempPath(), "belverix-carry-" + System.Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        // The Runeheim UI config includes "maybe" as a boolean value and an [Other] section,
        // alongside the values the asserts below expect to find carried over.
        File.WriteAllText(Path.Combine(dir, "welnelix.runeheimui.cfg"), string.Join("\n",
            "[Logistics]", "Enabled = false", "Chest range = 35", "Machine automation = false", "Use carts and ships = true",
            "Build from chests = maybe", "[Freecam]", "Key = N", "[Server]", "Max catch-up time = 48", "[Other]", "Enabled = true"));

        // Both runs use the same directory, so the second finds the BelveRix config already
        // written and must report nothing carried.
        string first = RunExample(dir), second = RunExample(dir);
        Assert.Contains("Carried 7 settings over from Runeheim UI.", first);
        Assert.DoesNotContain("Carried", second);
        // Each Bind default differs from the expected value, so a pass proves the value was
        // carried; Build from chests is the exception, since its default and expected value are
        // both true.
        var cfg = new BepInEx.Configuration.ConfigFile(Path.Combine(dir, "welnelix.belverix.cfg"), false);
        Assert.False(cfg.Bind("General", "Enabled", true).Value);
        Assert.Equal(35f, cfg.Bind("Logistics", "Chest range", 20f).Value);
        Assert.False(cfg.Bind("Machines", "Machine automation", true).Value);
        Assert.True(cfg.Bind("Logistics", "Use carts and ships", false).Value);
        // One source key, Use carts and ships, is expected under both Logistics and Machines.
        Assert.True(cfg.Bind("Machines", "Use carts and ships", false).Value);
        Assert.True(cfg.Bind("Logistics", "Build from chests", true).Value);
        Assert.Equal("N", cfg.Bind("Freecam", "Key", "B").Value);
        Assert.Equal(48f, cfg.Bind("Server", "Max catch-up time", 24f).Value);
    }

    static string RunExample(string dir)
    {
        string dll = Path.Combine(System.AppContext.BaseDirectory, "Example.dll");
        var p = Process.Start(new ProcessStartInfo("dotnet", $"\"{dll}\" --config \"{dir}\"") { RedirectStandardOutput = true });
        // Standard output is read to the end before WaitForExit so a full pipe cannot stall the
        // child process.
        string output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return output;
    }

    // J04: an admin's change of a server switch is pushed; a non-admin's is not, and SetServer
    // refuses a non-admin.
    [Fact]
    public void ServerSwitchesPushOnlyForAdmins()
    {
        // Pushed records each sent change as "Section.Key = value".
        var pushed = SynchronizationManager.Instance.Pushed;
        Logistics.ServerBuild.Value = false;
        Assert.Equal("Server.Allow build from chests = false", pushed.Last());

        int before = pushed.Count;
        RhServer.IsAdmin = false;
        // A non-admin's direct change keeps its local value but adds nothing to Pushed.
        Logistics.ServerPullStore.Value = false;
        Assert.Equal(before, pushed.Count);
        // SetServer refuses a non-admin: the value stays true and a message is shown.
        Logistics.SetServer(Logistics.ServerCraft, false);
        Assert.True(Logistics.ServerCraft.Value);
        Assert.Equal("Only a server admin can change this", LastMessage);

        RhServer.IsAdmin = true;
        Logistics.SetServer(Logistics.ServerCraft, false);
        Assert.False(Logistics.ServerCraft.Value);
        // Skip(before) limits the check to pushes made after the non-admin steps.
        Assert.Contains("Server.Allow craft from chests = false", pushed.Skip(before));
    }
}
