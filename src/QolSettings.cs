/*
 * Builds the BelveRix page of the shared settings window. Register hands the config file to
 * RhServer, adds the page, then fills it section by section. Each player toggle follows the server
 * rule it depends on and is passed a predicate built from the master switch and that rule; server
 * rows are passed a null predicate. The Path of Valheiman section is added only when that mod is
 * present. Info texts given as lambdas read their values when called rather than at registration.
 */
using System;
using BepInEx.Configuration;
using RuneheimCore;
using UnityEngine;

namespace BelveRix
{
    // The mod's page in the shared settings window: player switches beside the server
    // settings they depend on, grouped by block.
    public static class QolSettings
    {
        public static void Register(ConfigFile cfg)
        {
            RhServer.Watch(cfg);
            var page = RhSettings.AddPage("rq_qol", "BelveRix", "Mods", 105);
            // on re-reads Master.Value on each call, so every predicate built from it sees the
            // current master switch.
            Func<bool> on = () => Qol.Master.Value;
            // The master row takes no predicate, unlike the rows below that are tied to it.
            page.Toggle(Qol.Master, "Quality of life features", "Master switch for everything on this page.", null, false);

            // Chests.
            page.Section("Chests");
            page.Toggle(Logistics.ServerCraft, "Allow craft from chests", "Players may craft with materials from nearby chests.", null, false);
            // Example: with ServerCraft off, this predicate is false even while Master is on.
            page.Toggle(Logistics.CraftFromChests, "Craft from nearby chests", "Crafting and upgrading also take materials from chests around you (your inventory first).",
                () => on() && Logistics.ServerCraft.Value, true);
            page.Toggle(Logistics.ServerBuild, "Allow build from chests", "Players may build with materials from nearby chests.", null, false);
            page.Toggle(Logistics.BuildFromChests, "Build from nearby chests", "Building also takes materials from chests around you (your inventory first).",
                () => on() && Logistics.ServerBuild.Value, true);
            // Carts and ships is tied only to the master switch, not to ServerCraft or
            // ServerBuild.
            page.Toggle(Logistics.IncludeCarts, "Carts and ships too", "Carts and ships count as chests for crafting and building.", on, true);
            // The slider spans 5 to 50 and shows whole meters, so 12.6 is shown as 13 m.
            page.Slider(Logistics.Range, "Chest range", "How far from the station (or you, when building) chests are used.", 5f, 50f,
                v => string.Format("{0} m", Mathf.RoundToInt(v)), on, true, false);
            page.Toggle(Logistics.ServerPullStore, "Allow pull and store", "Players may use Pull and Store: topping up materials from nearby chests and putting items into chests that already hold them.", null, false);
            // The four key names are read each time the lambda runs, not fixed at registration.
            page.Info(() => string.Format("Keys: chest crafting on/off {0}, Sort {1}, Pull {2}, Store {3} (config file; Runeheim UI's inventory has buttons for these).",
                Logistics.ToggleKey.Value, Qol.SortKey.Value, Qol.PullKey.Value, Qol.StoreKey.Value));

            // Machines.
            page.Section("Machines");
            page.Toggle(Qol.ServerAutomation, "Allow machine automation", "Players may use machine management windows and rename chests.", null, false);
            page.Toggle(Qol.Automation, "Machine automation", "Shift + E on a smelter, kiln or other machine opens its management window; on a chest it renames it.",
                () => on() && Qol.ServerAutomation.Value, true);
            // This predicate uses Qol.AutomationOn, which already combines Master, the player
            // switch and ServerAutomation.
            page.Toggle(Qol.MachineCarts, "Carts and ships too", "Machines also take from and store into carts and ship storage nearby.",
                () => Qol.AutomationOn, true);
            page.Toggle(Qol.ServerCatchUp, "Allow away catch-up", "Machines whose outputs go to chests catch up on the time nobody was near them: they refill from chests, produce and store, as if they had kept running.", null, false);
            // The slider uses the same 1 to 168 span as the config range; 36.4 shows as 36 h.
            page.Slider(Qol.ServerCatchUpHours, "Max catch-up time", "The most time a machine catches up on at once.", 1f, 168f,
                v => string.Format("{0} h", Mathf.RoundToInt(v)), null, false, false);

            // Building.
            page.Section("Building");
            page.Toggle(Placement.Server, "Allow close placement", "Players may place station upgrades and machines without the game's spacing rules.", null, false);
            page.Toggle(Placement.CloseTogether, "Place machines close together", "No 'needs more space' when placing station upgrades and machines next to each other or near other pieces. Wards, biomes and needing a station still apply.",
                () => on() && Placement.Server.Value, true);
            page.Toggle(Qol.ServerFreecam, "Allow freecam building", "Players may fly the camera while building.", null, false);
            // The span matches the config range of 10 to 80 meters, and like the other server rows
            // the slider gets a null predicate.
            page.Slider(Qol.ServerFreecamRange, "Freecam range", "How far from a crafting station the freecam may fly.", 10f, 80f,
                v => string.Format("{0} m", Mathf.RoundToInt(v)), null, false, false);
            page.Toggle(Qol.Freecam, "Freecam building", "Fly the camera while building, with a hammer, hoe or cultivator out near a crafting station.",
                () => on() && Qol.ServerFreecam.Value, true);
            // Speed needs the master switch, the player freecam switch and the server rule; the
            // default 1.2 is shown as 1.2x.
            page.Slider(Qol.FreecamSpeed, "Freecam speed", "How fast the camera flies.", 0.5f, 4f,
                v => string.Format("{0:0.0}x", v), () => on() && Qol.Freecam.Value && Qol.ServerFreecam.Value, true, false);
            page.Info(() => string.Format("Freecam key: {0} (config file).", Qol.FreecamKey.Value));
            page.Toggle(SmokePass.Server, "Allow smoke through structures", "Smoke may pass through the listed open structures.", null, false);
            page.Toggle(SmokePass.On, "Smoke passes through open structures", "Smoke rises through cage floors and walls, the carved darkwood divider, iron gates, wood ladders and wood stairs instead of collecting under them. The list is in the config file.",
                () => on() && SmokePass.Server.Value, true);

            // World rules.
            page.Section("World rules");
            // Portal ores has only a server row; PortalOres.On also needs Master through
            // Qol.WorldRulesOn.
            page.Toggle(Qol.ServerPortalOres, "Boss-unlocked portal ores", "Once a biome's boss is defeated, that biome's ores and metals may go through portals: Elder copper, tin and bronze; Bonemass iron; Moder silver and dragon eggs; Yagluth black metal; Fader flametal. Other mods' items: Extra portal unlocks in the config file.", null, false);
            page.Toggle(LootRule.PlayerKillsOnly, "Loot from player kills only", "Creatures drop loot only when a player or a player's tamed creature killed them (no piles from falls, drowning, creature fights or raids). Bosses always drop.", null, false);

            // Path of Valheiman handover, present only beside it.
            if (PovHandover.PovPresent)
            {
                // PovPresent is cached after its first read, so whether this section exists is
                // settled for the session.
                page.Section("Path of Valheiman");
                page.Info("Path of Valheiman earns some of these on its skill tree. Taking over: once you've unlocked its node, its own runs and ours stands down; until then ours keeps working.");
                // These four rows pass null descriptions and predicates. Mirroring to Runeheim UI
                // comes from PovHandover's SettingChanged handlers, not from this page.
                page.Toggle(PovHandover.CraftsE, "Its crafting from chests takes over", null, null, false);
                page.Toggle(PovHandover.BuildsE, "Its building from chests takes over", null, null, false);
                page.Toggle(PovHandover.StoresE, "Its quick stack takes over (our Pull and Store stand down)", null, null, false);
                page.Toggle(PovHandover.FreecamE, "Its Hugin's Flight takes over (our freecam stands down)", null, null, false);
            }

            // Discoveries.
            page.Section("Discoveries");
            // discoveriesOn needs Master, the player's Mark discoveries switch and the server
            // rule; the three categories and Show on the map use it.
            Func<bool> discoveriesOn = () => on() && Discoveries.On.Value && Discoveries.Server.Value;
            page.Toggle(Discoveries.Server, "Allow discovery markers", "Players' maps may mark the dungeons, ore and camps they have found.", null, false);
            // Mark discoveries depends only on Master and the server rule, not on its own value.
            page.Toggle(Discoveries.On, "Mark discoveries", "Places mark themselves on your map once you have really found them: ore when you hit it, dungeons when you are inside, camps when you walk in.",
                () => on() && Discoveries.Server.Value, false);
            page.Toggle(Discoveries.Dungeons, "Dungeons", "Burial chambers, sunken crypts, troll caves, frost caves and infested mines.", discoveriesOn, true);
            page.Toggle(Discoveries.Ore, "Ore", "Copper, tin, silver, obsidian, iron scrap, black marble and flametal. Mined-out deposits remove their marker when you're back.", discoveriesOn, true);
            page.Toggle(Discoveries.Camps, "Camps and villages", "Fuling camps, draugr villages, Dvergr camps and tar pits.", discoveriesOn, true);
            page.Toggle(Discoveries.ShowOnMap, "Show on the map", "Show or hide the discovery markers.", discoveriesOn, false);
            // The admin check runs when the lambda is called, so it reflects RhServer.IsAdmin at
            // that moment.
            page.Info(() => RhServer.IsAdmin
                ? "You are an admin: server settings here apply to every player."
                : "Server settings are set by the server admin (read only).");
        }
    }
}
