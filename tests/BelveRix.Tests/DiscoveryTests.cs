/*
 * Checks discoveries. Hitting an ore rock as the local player, or standing in a location that is
 * really found, records a named mark with a message and a map pin. Each mark is also written as
 * one line to a per-world, per-character file under the config folder. Switches hide pins or stop
 * new marks, and marks survive a respawn without duplicate pins. Marks of mined-out rocks are
 * dropped from pins and file, and lists from another mod folder are carried over. Each test
 * changes something, then lets 1.1 s of frames run before checking.
 */
using System;
using System.IO;
using System.Linq;
using BelveRix;
using BepInEx;
using UnityEngine;
using Xunit;

public class DiscoveryTests : HostTest
{
    /// <summary>
    /// A random world name per test instance, so each test gets its own file.
    /// </summary>
    readonly string world = "w" + Guid.NewGuid().ToString("N").Substring(0, 8);
    /// <summary>
    /// Files are named world_character under the mod's discoveries folder; the mod argument lets a
    /// test point at another mod's folder.
    /// </summary>
    string File(string mod = "BelveRix") => Path.Combine(Paths.ConfigPath, mod, "discoveries", world + "_Tester.txt");
    static System.Collections.Generic.List<Minimap.PinData> Pins => Minimap.instance.m_pins;

    public DiscoveryTests()
    {
        // Each test starts in its own world, with a little over a second of frames already run.
        ZNet.instance.m_worldName = world;
        PlayerLoop.Run(1.1f);
    }

    static MineRock5 Rock(string name, Vector3 pos) => HostWorld.Spawn<MineRock5>(name, pos, radius: 2f);

    /// <summary>
    /// Deals 1 damage from the given attacker; a null attacker is allowed and tested below.
    /// </summary>
    static void Hit(Component rock, Character by)
    {
        var hit = new HitData { m_damage = 1f };
        hit.SetAttacker(by);
        ((MineRock5)rock).Damage(hit);
    }

    // J22: hitting copper marks it: a message, a pin with the drawn copper mark, a line in the file.
    [Fact]
    public void HittingOreMarksIt()
    {
        var rock = Rock("rock4_copper", new Vector3(10, 0, 5));
        Hit(rock, Me);
        PlayerLoop.Run(1.1f);
        Assert.Equal("Discovered: Copper", LastMessage);
        var pin = Assert.Single(Pins);
        Assert.Equal(new Vector3(10, 0, 5), pin.m_pos);
        // The pin icon is a drawn 60-pixel texture, checked at its centre pixel against the colour
        // MarkArt.Hex gives.
        Assert.Equal(60, pin.m_icon.texture.width);
        Assert.Equal(MarkArt.Hex("#c8743a"), pin.m_icon.texture.GetPixel(30, 30));
        // One line per mark: name, then x, y and z with one decimal, separated by semicolons.
        Assert.Equal(new[] { "Copper;10.0;0.0;5.0" }, System.IO.File.ReadAllLines(File()));

        // None of these adds a pin: a fractured copper rock, a silver rock hit by a non-local
        // player, and one hit with no attacker.
        Hit(Rock("rock4_copper_frac", new Vector3(20, 0, 5)), Me);
        Hit(Rock("rock3_silver", new Vector3(40, 0, 5)), HostWorld.SpawnPlayer("Other", 2, new Vector3(40, 0, 0), local: false));
        Hit(Rock("rock3_silver", new Vector3(60, 0, 5)), null);
        PlayerLoop.Run(1.1f);
        Assert.Single(Pins);
    }

    [Fact]
    public void PlacesMarkThemselvesWhenReallyFound()
    {
        // Spawns the location, puts the player in it, applies any extra setup, clears old
        // messages, and after 1.1 s returns the last message, or null if nothing was reported.
        string Visit(string location, Vector3 at, Action<Player> setup = null)
        {
            HostWorld.Spawn<Location>(location, at, radius: 0f);
            Me.transform.position = at;
            setup?.Invoke(Me);
            Me.m_messages.Clear();
            PlayerLoop.Run(1.1f);
            return LastMessage;
        }
        // A burial chamber counts only with the player inside; a cave only with something solid
        // overhead, here a sphere 20 m up on the static_solid layer.
        Assert.Null(Visit("Crypt2", new Vector3(0, 0, 200)));
        Assert.Equal("Discovered: Burial chamber", Visit("Crypt3", new Vector3(0, 0, 300), p => p.m_inInterior = true));
        Me.m_inInterior = false;
        Assert.Null(Visit("MountainCave02", new Vector3(0, 0, 400)));
        HostWorld.Spawn<SphereCollider>("cave_roof", new Vector3(0, 20, 500), c => c.radius = 5f, "static_solid", radius: 0f);
        Assert.Equal("Discovered: Cave", Visit("MountainCave02", new Vector3(0, 0, 500)));
        Assert.Equal("Discovered: Camp", Visit("GoblinCamp2", new Vector3(0, 0, 600)));
        Assert.Equal("Discovered: Tar pit", Visit("TarPit1", new Vector3(0, 0, 700)));
        // With camps switched off the village is not marked.
        Discoveries.Camps.Value = false;
        Assert.Null(Visit("WoodVillage1", new Vector3(0, 0, 800)));
        // Four discoveries were reported, but only two of them have pins.
        Assert.Equal(2, Pins.Count);
    }

    [Fact]
    public void SwitchesHideAndStopMarks()
    {
        Hit(Rock("rock4_copper", new Vector3(10, 0, 5)), Me);
        PlayerLoop.Run(1.1f);
        // Hiding pins keeps the mark: turning the switch back on brings the pin back.
        Discoveries.ShowOnMap.Value = false;
        PlayerLoop.Run(1.1f);
        Assert.Empty(Pins);
        Discoveries.ShowOnMap.Value = true;
        PlayerLoop.Run(1.1f);
        Assert.Single(Pins);

        // A silver hit with any one of these four off is not recorded, and switching it back on
        // afterwards doesn't record it late.
        foreach (var off in new[] { Discoveries.Ore, Discoveries.Server, Discoveries.On, Qol.Master })
        {
            off.Value = false;
            Hit(Rock("rock3_silver", new Vector3(50, 0, 5)), Me);
            off.Value = true;
        }
        PlayerLoop.Run(1.1f);
        Assert.Single(Pins);
    }

    // After a death and respawn the list loads afresh: each mark keeps one pin, the switch takes all.
    [Fact]
    public void RespawnKeepsOnePinEachMark()
    {
        Hit(Rock("rock4_copper", new Vector3(10, 0, 5)), Me);
        Hit(Rock("rock3_silver", new Vector3(14, 0, 5)), Me);
        PlayerLoop.Run(1.1f);
        try
        {
            // After 2 s with no local player, the next local player loads the list again.
            Player.m_localPlayer = null;
            PlayerLoop.Run(2f);
            // Not through OnSpawned: that spawn's once-a-session log belongs to the portal ores test.
            Player.m_localPlayer = HostWorld.SpawnPlayer("Tester", 1, local: false);
            PlayerLoop.Run(1.1f);
            // Both marks are pinned once each, not twice.
            Assert.Equal(2, Pins.Count);
            Discoveries.ShowOnMap.Value = false;
            PlayerLoop.Run(1.1f);
            Assert.Empty(Pins);
        }
        finally { Player.m_localPlayer = Me; }
    }

    [Fact]
    public void MinedOutDepositsAreForgotten()
    {
        var rock = Rock("rock4_copper", new Vector3(10, 0, 5));
        Hit(rock, Me);
        Hit(Rock("rock3_silver", new Vector3(14, 0, 5)), Me);
        PlayerLoop.Run(1.1f);
        // The player goes 100 m away and comes back, with the copper rock destroyed in between.
        Me.transform.position = new Vector3(100, 0, 0);
        PlayerLoop.Run(1.1f);
        UnityEngine.Object.DestroyImmediate(rock.gameObject);
        Me.transform.position = Vector3.zero;
        PlayerLoop.Run(4f);
        // 4 s after returning both pins remain; by 7 s the copper mark is gone from both the pins
        // and the file.
        Assert.Equal(2, Pins.Count);
        PlayerLoop.Run(3f);
        Assert.Equal(new Vector3(14, 0, 5), Assert.Single(Pins).m_pos);
        Assert.Equal(new[] { "Silver;14.0;0.0;5.0" }, System.IO.File.ReadAllLines(File()));
    }

    [Fact]
    public void EachWorldAndCharacterKeepsItsOwnList()
    {
        Hit(Rock("rock4_copper", new Vector3(10, 0, 5)), Me);
        PlayerLoop.Run(1.1f);
        string first = world;
        // An old list in another mod's folder for world carried: one good line and three bad ones
        // (no fields, a bad number, an unknown name).
        string old = Path.Combine(Paths.ConfigPath, "RuneheimUI", "discoveries", "carried_Tester.txt");
        Directory.CreateDirectory(Path.GetDirectoryName(old));
        System.IO.File.WriteAllLines(old, new[] { "Tin;1.0;2.0;3.0", "garbage", "Copper;x;1;2", "Ghost;1;2;3" });

        ZNet.instance.m_worldName = "carried";
        PlayerLoop.Run(1.1f);
        // Only the good line loads, the old file is left in place and a copy is written under this
        // mod's folder.
        Assert.Equal(new Vector3(1, 2, 3), Assert.Single(Pins).m_pos);
        Assert.True(System.IO.File.Exists(old));
        Assert.True(System.IO.File.Exists(Path.Combine(Paths.ConfigPath, "BelveRix", "discoveries", "carried_Tester.txt")));

        ZNet.instance.m_worldName = first;
        PlayerLoop.Run(1.1f);
        // Going back to the first world brings back its own copper mark alone.
        Assert.Equal(new Vector3(10, 0, 5), Assert.Single(Pins).m_pos);
    }
}
