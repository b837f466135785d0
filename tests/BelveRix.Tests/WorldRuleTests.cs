/*
 * Tests world rules: portal passage for ores gated by boss-defeat global keys, an extra-unlocks
 * string that maps other items to bosses, a one-time log of items no boss unlocks, and loot
 * dropped only for player or tame kills. Ore and Teleportable build items and check a whole
 * inventory, and the global keys each fact sets are removed before it ends.
 */
using System.Linq;
using BelveRix;
using BepInEx.Logging;
using UnityEngine;
using Xunit;

public class WorldRuleTests : HostTest
{
    /// <summary>
    /// Ores are created non-teleportable with the given tool tier; tier 1000 is used for items no
    /// boss unlocks.
    /// </summary>
    static ItemDrop Ore(string prefab, int tier = 0) =>
        HostWorld.Item(prefab, "$item_" + prefab.ToLowerInvariant(), 50, teleportable: false, setup: s => s.m_toolTier = tier);

    /// <summary>
    /// One of each item goes into an 8×4 inventory, so the result is true only if every item may
    /// pass.
    /// </summary>
    static bool Teleportable(params ItemDrop[] items)
    {
        var inv = new Inventory("bag", null, 8, 4);
        foreach (var i in items) inv.AddItem(HostWorld.Stack(i, 1));
        return inv.IsTeleportable();
    }

    // J20: a beaten boss lets its biome's ores through portals.
    [Fact]
    public void BeatenBossesUnlockTheirOres()
    {
        Qol.ServerPortalOres.Value = true;
        var copper = Ore("CopperOre");
        var iron = Ore("IronOre");
        Assert.False(Teleportable(copper, Wood));
        ZoneSystem.instance.SetGlobalKey("defeated_gdking");
        Assert.True(Teleportable(copper, Wood));
        // Defeating gdking unlocks copper, but iron still blocks the bag until bonemass falls.
        Assert.False(Teleportable(copper, iron));
        Assert.Equal("defeated_bonemass", PortalOres.UnlockedBy(HostWorld.Stack(iron, 1)));
        ZoneSystem.instance.SetGlobalKey("defeated_bonemass");
        Assert.True(Teleportable(copper, iron));

        var odd = Ore("CopperScrap", 1000);
        Assert.False(Teleportable(odd));
        // With the master switch or the portal-ores switch off, copper is blocked even though both
        // boss keys are set.
        Qol.Master.Value = false;
        Assert.False(Teleportable(copper));
        Qol.Master.Value = true;
        Qol.ServerPortalOres.Value = false;
        Assert.False(Teleportable(copper));
        ZoneSystem.instance.RemoveGlobalKey("defeated_gdking");
        ZoneSystem.instance.RemoveGlobalKey("defeated_bonemass");
    }

    [Fact]
    public void ExtraUnlocksAddOtherModsItems()
    {
        Qol.ServerPortalOres.Value = true;
        // Entries are "boss: items" separated by semicolons; the asserts show boss names match
        // regardless of case, a blank item after a comma is skipped, an unknown boss name unlocks
        // nothing, and "Iron" listed under yagluth still resolves to bonemass.
        Qol.ServerPortalExtra.Value = "MODER: MyModSilverBar; fader: MyModFlameOre, ; dragonqueen: MyModGem; yagluth: Iron";
        string By(string prefab) => PortalOres.UnlockedBy(HostWorld.Stack(Ore(prefab), 1));
        Assert.Equal("defeated_dragon", By("MyModSilverBar"));
        Assert.Equal("defeated_fader", By("MyModFlameOre"));
        Assert.Null(By("MyModGem"));
        Assert.Equal("defeated_bonemass", By("Iron"));
        ZoneSystem.instance.SetGlobalKey("defeated_fader");
        Assert.True(Teleportable(Ore("MyModFlameOre")));
        ZoneSystem.instance.RemoveGlobalKey("defeated_fader");
    }

    [Fact]
    public void FirstSpawnListsStrandedItemsOnce()
    {
        // Of these three, only DragonTear is expected in the log line; boss-unlocked CopperOre and
        // the tier-1000 Cheat are left out.
        Ore("CopperOre");
        Ore("DragonTear");
        Ore("Cheat", 1000);
        Me.OnSpawned();
        // The second spawn must not log again.
        Me.OnSpawned();
        var lines = ManualLogSource.Lines.Where(l => l.text.StartsWith("Portal ores:")).ToList();
        Assert.Single(lines);
        Assert.EndsWith("(add them under Extra portal unlocks): DragonTear", lines[0].text);
    }

    // J21: creatures drop loot only when a player or a tame killed them; bosses always drop.
    [Fact]
    public void LootOnlyFromPlayerKills()
    {
        var leather = HostWorld.Item("LeatherScraps", "$item_leatherscraps");
        var wolf = HostWorld.Spawn<Character>("Wolf", new Vector3(9, 0, 0), c => c.m_tamed = true, "character");
        var other = HostWorld.SpawnPlayer("Other", 2, new Vector3(9, 0, 9), local: false);
        // Each call spawns a boar with a drop of two leather scraps, kills it with 500 damage from
        // the given attacker and runs a frame, then counts and destroys the dropped scraps so the
        // next call starts from zero.
        int Drops(Character killer, bool boss = false)
        {
            var boar = HostWorld.Spawn<Character>("Boar", new Vector3(5, 0, 0), c => c.m_boss = boss, "character");
            boar.gameObject.AddComponent<CharacterDrop>().m_drops.Add((leather.gameObject, 2));
            var hit = new HitData { m_damage = 500f };
            hit.SetAttacker(killer);
            boar.Damage(hit);
            PlayerLoop.Frame();
            int n = Object.FindObjectsOfType<ItemDrop>().Where(d => d.name == "LeatherScraps(Clone)").Sum(d => d.m_itemData.m_stack);
            foreach (var d in Object.FindObjectsOfType<ItemDrop>().Where(d => d.name == "LeatherScraps(Clone)")) Object.DestroyImmediate(d.gameObject);
            return n;
        }
        Assert.Equal(2, Drops(Me));
        Assert.Equal(2, Drops(other));
        Assert.Equal(2, Drops(wolf));
        // A null attacker yields no loot, as does a wolf once untamed; a boss drops regardless,
        // and turning the rule off restores drops from any kill.
        Assert.Equal(0, Drops(null));
        wolf.m_tamed = false;
        Assert.Equal(0, Drops(wolf));
        Assert.Equal(2, Drops(null, boss: true));
        LootRule.PlayerKillsOnly.Value = false;
        Assert.Equal(2, Drops(null));
    }
}
