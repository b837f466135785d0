/*
 * Tests that the automation moves items between chests and production machines. An input ticked
 * with Machines.Set(machine, true, name, true) is pulled from a nearby chest into the machine. An
 * output ticked with Machines.Set(machine, false, name, true) is put back into a chest, and it
 * goes to the world when the chest is full. Each test builds machines and chests with the HostTest
 * helpers, advances game time with ZNet.instance.SkipTime and the loop with PlayerLoop.Run. It
 * then checks chest counts, the machine's own state and loose drops.
 */
using System.Linq;
using BelveRix;
using UnityEngine;
using Xunit;

public class AutomationTests : HostTest
{
    /// <summary>
    /// Every step waits 2.1 seconds of loop time. The asserts after a single Tick expect one full
    /// pass of the automation within that span.
    /// </summary>
    static void Tick() => PlayerLoop.Run(2.1f);
    /// <summary>
    /// The machine's networked state, which some tests write directly to set levels and owners.
    /// </summary>
    static ZDO Zdo(Component c) => c.GetComponent<ZNetView>().GetZDO();
    /// <summary>
    /// Counts drop objects in the scene, not items, so one drop holding a stack of several still
    /// counts once.
    /// </summary>
    static int Dropped(ItemDrop item) => Object.FindObjectsOfType<ItemDrop>().Count(d => d.name == item.name + "(Clone)");

    // J14: the smelter is fed ore and fuel from the chest, and what it smelted goes back in.
    [Fact]
    public void SmelterIsFedAndEmptied()
    {
        var s = NewSmelter(new Vector3(4, 0, 0), x => x.m_spawnStack = true);
        var chest = ChestWith(new Vector3(0, 0, 6), CopperOre, 20);
        chest.GetInventory().AddItem(HostWorld.Stack(Coal, 30));
        Machines.Set(s, true, "CopperOre", true);
        Machines.Set(s, true, "Coal", true);
        Tick();
        // Of 20 ore, 10 move into the queue. Of 30 coal, 20 move and show as fuel 20. That leaves
        // 10 of each in the chest.
        Assert.Equal(10, s.GetQueueSize());
        Assert.Equal(20f, s.GetFuel());
        Assert.Equal(10, Count(chest, CopperOre));
        Assert.Equal(10, Count(chest, Coal));

        // Fifty seconds of game time and one more pass finish one bar. It stays in the processed
        // queue while no output is ticked.
        ZNet.instance.SkipTime(50);
        PlayerLoop.Run(1.1f);
        Assert.Equal(1, s.GetProcessedQueueSize());
        // Once Copper is ticked as output, the next pass moves the bar into the chest and none
        // reaches the ground.
        Machines.Set(s, false, "Copper", true);
        Tick();
        Assert.Equal(0, s.GetProcessedQueueSize());
        Assert.Equal(1, Count(chest, Copper));
        Assert.Equal(0, Dropped(Copper));
    }

    [Fact]
    public void FermenterIsFilledAndTapped()
    {
        var (mead, baseItem) = (Mead, MeadBase);
        var f = NewFermenter(new Vector3(3, 0, 0));
        var chest = ChestWith(new Vector3(0, 0, 3), baseItem, 2);
        Machines.Set(f, true, "MeadBaseTasty", true);
        Machines.Set(f, false, "MeadTasty", true);
        Tick();
        // Only one of the two bases is loaded; the chest keeps the other.
        Assert.Equal(Fermenter.Status.Fermenting, f.GetStatus());
        Assert.Equal(1, Count(chest, baseItem));

        // After 2400 s the tap puts one batch of six meads into the chest, and the pass after that
        // loads the second base.
        ZNet.instance.SkipTime(2400);
        Tick();
        Assert.Equal(6, Count(chest, mead));
        Tick();
        Assert.Equal(0, Count(chest, baseItem));
    }

    [Fact]
    public void CookingStationIsFuelledFilledAndEmptied()
    {
        var raw = HostWorld.Item("RawMeat", "$item_meat_raw", 20);
        var cooked = HostWorld.Item("CookedMeat", "$item_meat_cooked", 20);
        var cs = HostWorld.Spawn<CookingStation>("piece_oven", new Vector3(3, 0, 0), x =>
        {
            x.m_useFuel = true;
            x.m_fuelItem = Wood;
            x.m_conversion.Add(new CookingStation.ItemConversion { m_from = raw, m_to = cooked, m_cookTime = 10f });
        });
        var chest = ChestWith(new Vector3(0, 0, 3), raw, 5);
        chest.GetInventory().AddItem(HostWorld.Stack(Wood, 20));
        Machines.Set(cs, true, "RawMeat", true);
        Machines.Set(cs, true, "Wood", true);
        Machines.Set(cs, false, "CookedMeat", true);
        Tick();
        // Three of the five raw pieces load and fill every slot, so GetFreeSlot gives -1. The fuel
        // reads about 10, checked to one decimal place.
        Assert.Equal(10f, cs.GetFuel(), 1);
        Assert.Equal(2, Count(chest, raw));
        Assert.Equal(-1, cs.GetFreeSlot());

        // Once three cooked pieces are back in the chest the slots are empty again, so the next
        // pass loads the last two raw pieces.
        RunUntil(() => Count(chest, cooked) == 3);
        Tick();
        Assert.Equal(0, Count(chest, raw));
    }

    [Fact]
    public void BeehiveAndSapCollectorAreExtracted()
    {
        var honey = HostWorld.Item("Honey", "$item_honey");
        var sap = HostWorld.Item("Sap", "$item_sap");
        var hive = HostWorld.Spawn<Beehive>("piece_beehive", new Vector3(3, 0, 0), x => x.m_honeyItem = honey);
        var tap = HostWorld.Spawn<SapCollector>("piece_sapcollector", new Vector3(-3, 0, 0), x => x.m_spawnItem = sap);
        var chest = HostWorld.Chest(new Vector3(0, 0, 3));
        // Writing the levels straight into the networked state gives the hive 3 honey and the tap
        // 2 sap without waiting.
        Zdo(hive).Set(ZDOVars.s_level, 3);
        Zdo(tap).Set(ZDOVars.s_level, 2);
        Machines.Set(hive, false, "Honey", true);
        Machines.Set(tap, false, "Sap", true);
        Tick();
        Assert.Equal(3, Count(chest, honey));
        Assert.Equal(2, Count(chest, sap));
        // Extraction empties the hive as well as filling the chest.
        Assert.Equal(0, hive.GetHoneyLevel());
    }

    // The loop's rules: linked chests only, the stored range, the owner only, the switches, a
    // full chest.
    [Fact]
    public void LinksRangeOwnerAndSwitchesBoundTheLoop()
    {
        // The near chest is 3 m from the smelter and the linked one 8 m.
        var s = NewSmelter(new Vector3(4, 0, 0), x => x.m_maxFuel = 0);
        var near = ChestWith(new Vector3(4, 0, 3), CopperOre, 2);
        var linked = ChestWith(new Vector3(4, 0, 8), CopperOre, 2);
        Machines.Set(s, true, "CopperOre", true);
        Machines.SetLink(s, true, linked.GetComponent<ZNetView>().GetZDO().m_uid, true);
        // Once a link exists only the linked chest gives ore, so the near chest keeps its 2.
        Tick();
        Assert.Equal(2, Count(near, CopperOre));
        Assert.Equal(0, Count(linked, CopperOre));

        Machines.SetLink(s, true, linked.GetComponent<ZNetView>().GetZDO().m_uid, false);
        // With the link removed, a stored range of 2 leaves the near chest at 3 m out of reach.
        Machines.SetRange(s, 2f);
        Tick();
        Assert.Equal(2, Count(near, CopperOre));
        // At range 5 the chest is in reach, but first the owner is set to 99 and then automation
        // is switched off. The assert after both passes shows that neither took ore.
        Machines.SetRange(s, 5f);
        Zdo(s).SetOwner(99);
        Tick();
        Qol.Automation.Value = false;
        s.GetComponent<ZNetView>().ClaimOwnership();
        Tick();
        Assert.Equal(2, Count(near, CopperOre));
        // Only with ownership claimed back and automation on are both ore pieces taken.
        Qol.Automation.Value = true;
        Tick();
        Assert.Equal(0, Count(near, CopperOre));
    }

    [Fact]
    public void AFullChestLeavesTheDropInTheWorld()
    {
        var hive = HostWorld.Spawn<Beehive>("piece_beehive", new Vector3(3, 0, 0), x => x.m_honeyItem = HostWorld.Item("Honey", "$item_honey"));
        // 500 stone fill the chest, so the honey cannot go in and lands in the world as one drop
        // object.
        ChestWith(new Vector3(0, 0, 3), Stone, 500);
        Zdo(hive).Set(ZDOVars.s_level, 2);
        Machines.Set(hive, false, "Honey", true);
        Tick();
        Assert.Equal(1, Dropped(hive.m_honeyItem));
    }
}
