// Loads BelveRix once for the whole test process, as BepInEx does, and gives each test a clean
// world: its own objects, the player back at the start, every setting at its default.
using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using BelveRix;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public abstract class HostTest
{
    private static GameObject[] baseObjects;
    protected static Plugin Plugin;
    protected static Player Me;

    protected HostTest()
    {
        if (Plugin == null)
        {
            ManualLogSource.Echo = false;
            Paths.ConfigPath = Path.Combine(Path.GetTempPath(), "belverix-tests-" + Guid.NewGuid().ToString("N"), "config");
            Directory.CreateDirectory(Paths.ConfigPath);
            HostWorld.Start();
            Me = HostWorld.SpawnPlayer("Tester", 1);
            Plugin = (Plugin)Chainloader.LoadPlugin(typeof(Plugin));
            PlayerLoop.Frame();
            baseObjects = UnityEngine.Object.FindObjectsOfType<GameObject>();
        }
        foreach (var go in UnityEngine.Object.FindObjectsOfType<GameObject>().Except(baseObjects)) UnityEngine.Object.DestroyImmediate(go);
        foreach (var kv in Plugin.Config) kv.Value.BoxedValue = kv.Value.DefaultValue;
        Input.Reset();
        ZInput.Reset();
        InventoryGui.instance.Hide();
        Menu.instance.Hide();
        Me.transform.position = Vector3.zero;
        Me.m_eye.rotation = Quaternion.identity;
        Me.HideHandItems();
        Me.GetInventory().GetAllItems().Clear();
        Me.m_messages.Clear();
        Me.SetCraftingStation(null);
        RuneheimCore.RhServer.IsAdmin = true;
        // A second passes between tests, so nothing the plug-in caches for a moment carries over.
        PlayerLoop.Run(1f);
    }

    protected static ItemDrop Wood => HostWorld.Item("Wood", "$item_wood");
    protected static ItemDrop Stone => HostWorld.Item("Stone", "$item_stone");

    protected static ItemDrop CopperOre => HostWorld.Item("CopperOre", "$item_copperore");
    protected static ItemDrop Copper => HostWorld.Item("Copper", "$item_copper");
    protected static ItemDrop Coal => HostWorld.Item("Coal", "$item_coal");

    // A smelter turning copper ore into copper, burning coal, its output point beside it.
    protected static Smelter NewSmelter(Vector3 pos, Action<Smelter> setup = null) =>
        HostWorld.Spawn<Smelter>("smelter", pos, s =>
        {
            s.m_name = "$piece_smelter";
            s.m_conversion.Add(new Smelter.ItemConversion { m_from = CopperOre, m_to = Copper });
            s.m_fuelItem = Coal;
            s.m_outputPoint = HostWorld.Point(s, new Vector3(1, 0, 0));
            setup?.Invoke(s);
        });

    protected static ItemDrop Mead => HostWorld.Item("MeadTasty", "$item_mead");
    protected static ItemDrop MeadBase => HostWorld.Item("MeadBaseTasty", "$item_meadbase", 10);

    // A fermenter turning mead base into six meads.
    protected static Fermenter NewFermenter(Vector3 pos, float duration = 2400f) =>
        HostWorld.Spawn<Fermenter>("fermenter", pos, x =>
        {
            x.m_fermentationDuration = duration;
            x.m_conversion.Add(new Fermenter.ItemConversion { m_from = MeadBase, m_to = Mead, m_producedItems = 6 });
        });

    protected static void Press(KeyCode key, params KeyCode[] held)
    {
        foreach (var k in held) Input.Press(k);
        Input.Press(key);
        PlayerLoop.Frame();
        Input.Release(key);
        foreach (var k in held) Input.Release(k);
    }

    // Frames of a tenth of a second until done, for at most 30 seconds of game time.
    protected static void RunUntil(Func<bool> done)
    {
        for (int i = 0; i < 300 && !done(); i++) PlayerLoop.Frame(0.1f);
    }

    protected static void Bind(ConfigEntry<KeyboardShortcut> entry, KeyCode key) => entry.Value = new KeyboardShortcut(key);
    protected static string LastMessage => Me.m_messages.Count > 0 ? Me.m_messages[^1].text : null;
    protected static int Count(Container c, ItemDrop item) => c.GetInventory().CountItems(item.m_itemData.m_shared.m_name);
    protected static int Count(Inventory inv, ItemDrop item) => inv.CountItems(item.m_itemData.m_shared.m_name);

    protected static Container ChestWith(Vector3 pos, ItemDrop item, int amount)
    {
        var c = HostWorld.Chest(pos);
        if (amount > 0) c.GetInventory().AddItem(HostWorld.Stack(item, amount));
        return c;
    }
}
