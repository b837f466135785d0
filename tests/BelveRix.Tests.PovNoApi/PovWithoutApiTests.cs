// Path of Valheiman installed without its Stats API (a version before it): a plug-in under its
// GUID, registered before BelveRix loads, in a test process of its own since BelveRix looks the
// API up once.
using System;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using BelveRix;
using UnityEngine;
using Xunit;

[BepInPlugin("prirazo.pathofvalheiman", "Path of Valheiman", "0.9.0")]
public class PathOfValheimanWithoutApi : BaseUnityPlugin
{
}

public class PovWithoutApiTests
{
    // J23: every node then reads as unlocked, so its versions keep their jobs, with one warning;
    // beside it a taller bag's main rows end at row 3.
    [Fact]
    public void ItsVersionsKeepTheirJobs()
    {
        ManualLogSource.Echo = false;
        Paths.ConfigPath = Path.Combine(Path.GetTempPath(), "belverix-povnoapi-" + Guid.NewGuid().ToString("N"), "config");
        HostWorld.Start();
        Player me = HostWorld.SpawnPlayer("Tester", 1);
        Chainloader.LoadPlugin(typeof(PathOfValheimanWithoutApi));
        Chainloader.LoadPlugin(typeof(Plugin));
        Qol.PullKey.Value = new BepInEx.Configuration.KeyboardShortcut(KeyCode.P);
        Input.Press(KeyCode.P);
        PlayerLoop.Frame();

        Assert.Equal("Path of Valheiman handles this (its quick stack)", me.m_messages[^1].text);
        Assert.False(Logistics.CraftOn || Logistics.BuildOn || BuildCam.Allowed);
        Assert.True(PovApi.Has("AnyNode"));
        Assert.Single(ManualLogSource.Lines, l => l.level <= LogLevel.Warning && l.text.Contains("API (Stats.Has) not found"));

        typeof(Humanoid).GetField("m_inventory", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(me, new Inventory("Inventory", null, 8, 5));
        Assert.True(Bag.IsMain(7, 3));
        Assert.False(Bag.IsMain(0, 4));
    }
}
