// Installs Path of Valheiman and Runeheim UI (with a player's stored choices), then loads
// BelveRix once for the whole process, as BepInEx does; each test gets a clean world, both
// plug-ins' settings at their defaults, no node unlocked, Runeheim UI's bag and art as they came.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using BelveRix;
using RuneheimUI;
using UnityEngine;
using Valheiman.Api;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public abstract class ModsTest
{
    private static GameObject[] baseObjects;
    protected static Plugin Plugin;
    protected static BaseUnityPlugin Ui;
    protected static Player Me;
    // Our four Path of Valheiman switches as the first frame left them.
    protected static bool[] FirstFrame;

    protected ModsTest()
    {
        if (Plugin == null)
        {
            ManualLogSource.Echo = false;
            Paths.ConfigPath = Path.Combine(Path.GetTempPath(), "belverix-mods-" + Guid.NewGuid().ToString("N"), "config");
            Directory.CreateDirectory(Paths.ConfigPath);
            // The player chose Runeheim UI's own crafting and quick stack there.
            File.WriteAllLines(Path.Combine(Paths.ConfigPath, "welnelix.runeheimui.cfg"), new[] { "[Path of Valheiman]",
                "Crafting from nearby chests = RuneheimUI", "Moving items to and from nearby chests = RuneheimUI" });
            HostWorld.Start();
            Me = HostWorld.SpawnPlayer("Tester", 1);
            Chainloader.Load(typeof(Stats).Assembly);
            Ui = Chainloader.Load(typeof(InventorySlots).Assembly).Single();
            Plugin = (Plugin)Chainloader.LoadPlugin(typeof(Plugin));
            PlayerLoop.Frame();
            FirstFrame = new[] { PovHandover.CraftsE, PovHandover.BuildsE, PovHandover.StoresE, PovHandover.FreecamE }.Select(e => e.Value).ToArray();
            baseObjects = UnityEngine.Object.FindObjectsOfType<GameObject>();
        }
        foreach (var go in UnityEngine.Object.FindObjectsOfType<GameObject>().Except(baseObjects)) UnityEngine.Object.DestroyImmediate(go);
        foreach (var kv in Ui.Config.Concat(Plugin.Config)) kv.Value.BoxedValue = kv.Value.DefaultValue;
        Stats.Unlocked.Clear();
        InventorySlots.Rows = new List<int> { 0, 1, 2, 3 };
        InventorySlots.Width = 8;
        IconSkin.Art.Clear();
        Input.Reset();
        Me.transform.position = Vector3.zero;
        Me.GetInventory().GetAllItems().Clear();
        Me.m_messages.Clear();
        Me.SetCraftingStation(null);
        // A second passes between tests.
        PlayerLoop.Run(1f);
    }

    protected static ItemDrop Wood => HostWorld.Item("Wood", "$item_wood");
    protected static ItemDrop Stone => HostWorld.Item("Stone", "$item_stone");

    // The player presses the key bound to the action, for one frame.
    protected static void Press(ConfigEntry<KeyboardShortcut> action, KeyCode key)
    {
        action.Value = new KeyboardShortcut(key);
        Input.Press(key);
        PlayerLoop.Frame();
        Input.Release(key);
    }

    // Path of Valheiman's answers are asked again on the next frame.
    protected static void Unlock(params string[] nodes)
    {
        Stats.Unlocked.UnionWith(nodes);
        PlayerLoop.Frame();
    }

    protected static ConfigEntryBase UiChoice(string key) => Ui.Config.Single(kv => kv.Key.Key == key).Value;
}
