/*
 * Tests the away catch-up. When game time jumps, a machine banks the gap as seconds in its
 * networked rhui_away float and spends them over later passes. It draws inputs from chests and
 * puts products into chests, out at its output point or onto the ground. The cases cover smelters,
 * fermenters, hives, sap collectors and ovens, plus a short-gap threshold, the hour cap in
 * Qol.ServerCatchUpHours and a per-pass spending limit. They also cover the roof requirement and
 * the ServerCatchUp switch. SkipTime makes the gap, PlayerLoop.Run lets the passes happen, and
 * Logged checks the summary line.
 */
using System.Linq;
using BelveRix;
using BepInEx.Logging;
using UnityEngine;
using Xunit;

public class AwayCatchUpTests : HostTest
{
    static ZDO Zdo(Component c) => c.GetComponent<ZNetView>().GetZDO();
    /// <summary>
    /// Seconds of away time banked and not yet spent; 0 when nothing is owed.
    /// </summary>
    static float Away(Component c) => Zdo(c).GetFloat("rhui_away");
    /// <summary>
    /// Matches a whole log line exactly, so the count in the message must be exact too.
    /// </summary>
    static bool Logged(string text) => ManualLogSource.Lines.Any(l => l.text == text);

    /// <summary>
    /// Ticks the input only when one is given, and always ticks the output. The hive and tap tests
    /// pass null because they take no input.
    /// </summary>
    static void Ticks(MonoBehaviour m, string input, string output)
    {
        if (input != null) Machines.Set(m, true, input, true);
        Machines.Set(m, false, output, true);
    }

    // J15: two hours away are banked by the smelter's next update and, once the chests have
    // settled, spent from chests into chests.
    [Fact]
    public void SmelterCatchesUpFromChestsIntoChests()
    {
        var s = NewSmelter(new Vector3(4, 0, 0));
        var stock = ChestWith(new Vector3(4, 0, 3), CopperOre, 250);
        stock.GetInventory().AddItem(HostWorld.Stack(Coal, 250));
        var bars = HostWorld.Chest(new Vector3(4, 0, 6));
        Ticks(s, "CopperOre", "Copper");
        Machines.Set(s, true, "Coal", true);
        PlayerLoop.Run(2.1f);

        // The next update banks the two-hour gap as 7200 s, plus up to 5 s for the loop time
        // around it.
        ZNet.instance.SkipTime(7200);
        PlayerLoop.Run(1.1f);
        Assert.InRange(Away(s), 7200f, 7205f);
        PlayerLoop.Run(12f);
        // Bars may land in either chest, so the sum is checked. All 250 ore have left the stock
        // chest while 240 bars are counted.
        Assert.Equal(240, Count(bars, Copper) + Count(stock, Copper));
        Assert.Equal(0, Away(s));
        Assert.Equal(0, Count(stock, CopperOre));
        Assert.True(Logged("Away catch-up: Smelter made 240 while you were away."));
    }

    // A product that is not ticked is left to the smelter, which hands it out at its output point.
    [Fact]
    public void UntickedProductsComeOutOfTheSmelter()
    {
        var s = NewSmelter(new Vector3(4, 0, 0), x => { x.m_maxFuel = 0; x.m_spawnStack = true; });
        ChestWith(new Vector3(4, 0, 3), CopperOre, 3);
        // Only Tin is ticked as output, so the Copper the smelter makes is not moved into a chest.
        Ticks(s, "CopperOre", "Tin");
        PlayerLoop.Run(2.1f);
        Assert.Equal(3, s.GetQueueSize());
        ZNet.instance.SkipTime(600);
        PlayerLoop.Run(12f);
        // Drops are matched by their exact position at the output point. All must be copper, and
        // their stacks must add up to the three ore.
        var drops = Object.FindObjectsOfType<ItemDrop>().Where(d => d.transform.position == s.m_outputPoint.position).ToList();
        Assert.Equal(new[] { "Copper(Clone)" }, drops.Select(d => d.name).Distinct());
        Assert.Equal(3, drops.Sum(d => d.m_itemData.m_stack));
        Assert.True(Logged("Away catch-up: Smelter made 3 while you were away."));
    }

    [Fact]
    public void ShortGapsCapAndPerTickLimitApply()
    {
        // Each bar takes 5 s, and 490 ore keep the smelter supplied through every step of this
        // test.
        var s = NewSmelter(new Vector3(4, 0, 0), x => { x.m_maxFuel = 0; x.m_secPerProduct = 5f; });
        ChestWith(new Vector3(4, 0, 3), CopperOre, 490);
        HostWorld.Chest(new Vector3(4, 0, 6));
        Ticks(s, "CopperOre", "Copper");
        PlayerLoop.Run(1.1f);
        // A 50 s gap is too short to bank anything.
        ZNet.instance.SkipTime(50);
        PlayerLoop.Run(1.1f);
        Assert.Equal(0, Away(s));

        // With the cap at one hour, a 5000 s gap banks only 3600 s.
        Qol.ServerCatchUpHours.Value = 1f;
        ZNet.instance.SkipTime(5000);
        PlayerLoop.Run(1.1f);
        Assert.Equal(3600f, Away(s));
        Qol.ServerCatchUpHours.Value = 24f;
        // 2400 s are written straight in. The first pass that spends leaves 380 to 410 s, about
        // 2000 s or some 400 bars at 5 s each. So one pass does not spend it all, and the next one
        // finishes it.
        Zdo(s).Set("rhui_away", 2400f);
        RunUntil(() => Away(s) < 2400f);
        Assert.InRange(Away(s), 380f, 410f);
        PlayerLoop.Run(2.1f);
        Assert.Equal(0f, Away(s));
    }

    [Fact]
    public void NoRoofOrCatchUpOffGivesNoCredit()
    {
        // The smelter needs a roof and has none, so the hour away makes nothing and nothing stays
        // banked.
        var s = NewSmelter(new Vector3(4, 0, 0), x => { x.m_maxFuel = 0; x.m_requiresRoof = true; x.m_haveRoof = false; });
        ChestWith(new Vector3(4, 0, 3), CopperOre, 50);
        var bars = HostWorld.Chest(new Vector3(4, 0, 6));
        Ticks(s, "CopperOre", "Copper");
        PlayerLoop.Run(1.1f);
        ZNet.instance.SkipTime(3600);
        PlayerLoop.Run(10f);
        Assert.Equal(0, Count(bars, Copper));
        Assert.Equal(0, Away(s));

        // With catch-up off on the server, a gap banks nothing either.
        Qol.ServerCatchUp.Value = false;
        ZNet.instance.SkipTime(3600);
        PlayerLoop.Run(1.1f);
        Assert.Equal(0, Away(s));
    }

    [Fact]
    public void FermenterFinishesWholeBatches()
    {
        var (mead, baseItem) = (Mead, MeadBase);
        var f = NewFermenter(new Vector3(3, 0, 0), 100f);
        var chest = ChestWith(new Vector3(0, 0, 3), baseItem, 6);
        Ticks(f, "MeadBaseTasty", "MeadTasty");
        PlayerLoop.Run(12f);
        // A tick is 100 ns, as the division by 1e7 below also takes it, so 3500000000 moves the
        // batch start 350 s back.
        Zdo(f).Set(ZDOVars.s_startTime, ZNet.instance.GetTime().Ticks - 3500000000L);
        RunUntil(() => Count(chest, mead) > 0);
        // 18 meads are three batches of six, and four of the six bases have left the chest.
        Assert.Equal(18, Count(chest, mead));
        Assert.Equal(2, Count(chest, baseItem));
        double ran = (ZNet.instance.GetTime().Ticks - Zdo(f).GetLong(ZDOVars.s_startTime)) / 1e7;
        // The start now lies 50 to 52.5 s back. Of the 350 s, 300 went on whole batches and the
        // rest carries into the current one.
        Assert.InRange(ran, 50, 52.5);

        // Room for only four meads: the catch-up places none, and the tap's one batch is all.
        var inv = chest.GetInventory();
        inv.GetAllItems().Clear();
        for (int i = 0; i < 9; i++) inv.AddItem(HostWorld.Stack(Stone, 50));
        inv.AddItem(HostWorld.Stack(mead, 46));
        Zdo(f).Set(ZDOVars.s_startTime, ZNet.instance.GetTime().Ticks - 3500000000L);
        PlayerLoop.Run(2.1f);
        var ground = Object.FindObjectsOfType<ItemDrop>().Where(d => d.name == "MeadTasty(Clone)").Sum(d => d.m_itemData.m_stack);
        // 46 meads already in the chest plus one batch of 6 gives 52, split between the chest and
        // the ground.
        Assert.Equal(52, Count(chest, mead) + ground);
    }

    [Fact]
    public void HiveAndSapFillChestsThenThemselves()
    {
        var honey = HostWorld.Item("Honey", "$item_honey");
        var sap = HostWorld.Item("Sap", "$item_sap");
        var hive = HostWorld.Spawn<Beehive>("piece_beehive", new Vector3(3, 0, 0), x => x.m_honeyItem = honey);
        // The root holds at most 3, and after two hours it is drained to 0 with 3 sap in the
        // chest, so the root bounds what the tap gives.
        HostWorld.Spawn<ResourceRoot>("ancient_root", new Vector3(-3, 0, 0), r => r.m_maxLevel = 3f);
        var tap = HostWorld.Spawn<SapCollector>("piece_sapcollector", new Vector3(-3, 0, 0.5f), x => x.m_spawnItem = sap);
        var chest = HostWorld.Chest(new Vector3(0, 0, 3));
        Ticks(hive, null, "Honey");
        Ticks(tap, null, "Sap");
        PlayerLoop.Run(1.1f);
        ZNet.instance.SkipTime(7200);
        PlayerLoop.Run(12f);
        Assert.Equal(6, Count(chest, honey));
        Assert.Equal(3, Count(chest, sap));
        Assert.Equal(0f, Object.FindObjectsOfType<ResourceRoot>().Single().GetLevel());

        chest.GetInventory().GetAllItems().Clear();
        // 500 stone fill the chest, so the next catch-up cannot put honey in it.
        chest.GetInventory().AddItem(HostWorld.Stack(Stone, 500));
        ZNet.instance.SkipTime(7200);
        // Waiting first for time to be banked and then for it to be spent makes sure the whole
        // catch-up has run.
        RunUntil(() => Away(hive) > 0f);
        RunUntil(() => Away(hive) == 0f);
        // Honey kept in the hive and honey dropped on the ground must come to 4 together.
        Assert.Equal(4, hive.GetHoneyLevel() + Object.FindObjectsOfType<ItemDrop>().Where(d => d.name == "Honey(Clone)").Sum(d => d.m_itemData.m_stack));
    }

    [Fact]
    public void FuelledOvenCooksForTheAwayTime()
    {
        var raw = HostWorld.Item("RawMeat", "$item_meat_raw", 20);
        var cooked = HostWorld.Item("CookedMeat", "$item_meat_cooked", 20);
        var cs = HostWorld.Spawn<CookingStation>("piece_oven", new Vector3(3, 0, 0), x =>
        {
            x.m_useFuel = true;
            x.m_maxFuel = 1;
            x.m_fuelItem = Wood;
            x.m_conversion.Add(new CookingStation.ItemConversion { m_from = raw, m_to = cooked, m_cookTime = 600f });
        });
        var chest = ChestWith(new Vector3(0, 0, 3), raw, 10);
        chest.GetInventory().AddItem(HostWorld.Stack(Wood, 5));
        // Wood and raw meat are both ticked as inputs and cooked meat as output. With maxFuel 1
        // the oven's fuel is capped at one.
        Ticks(cs, "Wood", "CookedMeat");
        Machines.Set(cs, true, "RawMeat", true);
        PlayerLoop.Run(2.1f);
        ZNet.instance.SkipTime(7200);
        PlayerLoop.Run(12f);
        // Two hours cook all ten raw pieces at 600 s each but use only two of the five wood.
        Assert.Equal(10, Count(chest, cooked));
        Assert.Equal(3, Count(chest, Wood));
    }
}
