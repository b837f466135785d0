/*
 * Declares the mod's config entries as static fields and binds them in Init: player switches, keys
 * and freecam speed, then the admin-only server rules built through Admin. The fields stay null
 * until Init runs, so the getters at the bottom must not be read before it. AutomationOn needs the
 * master switch, the player switch and the server rule all on. RenameOn reuses it, and
 * WorldRulesOn rests on the master switch alone.
 */
using BepInEx.Configuration;
using RuneheimCore;
using UnityEngine;

namespace BelveRix
{
    // The mod's own settings: player switches and keys, and the admin-only server rules.
    public static class Qol
    {
        public static ConfigEntry<bool> Master, Automation, MachineCarts, Freecam;
        public static ConfigEntry<KeyboardShortcut> SortKey, PullKey, StoreKey;
        public static ConfigEntry<float> FreecamSpeed;
        public static ConfigEntry<KeyboardShortcut> FreecamKey;
        public static ConfigEntry<bool> ServerAutomation, ServerCatchUp, ServerPortalOres, ServerFreecam;
        public static ConfigEntry<float> ServerCatchUpHours, ServerFreecamRange;
        public static ConfigEntry<string> ServerPortalExtra;

        /// <summary>
        /// Wraps a description in ConfigurationManagerAttributes marked admin-only; a null range
        /// adds no acceptable-value limit.
        /// </summary>
        public static ConfigDescription Admin(string d, AcceptableValueBase range = null)
        {
            return new ConfigDescription(d, range, new ConfigurationManagerAttributes { IsAdminOnly = true });
        }

        public static void Init(ConfigFile c)
        {
            Master = c.Bind("General", "Enabled", true, "Master switch for every BelveRix feature. Off = none of them run.");
            Automation = c.Bind("Machines", "Machine automation", true, "Shift+E on a machine (smelter, kiln, fermenter, beehive...) opens its automation window; machines then take inputs from and put outputs into nearby chests. Shift+E on a chest renames it.");
            MachineCarts = c.Bind("Machines", "Use carts and ships", false, "Machines also take from and store into carts and ship storage nearby.");
            Freecam = c.Bind("Freecam", "Enabled", true, "Freecam building: with a hammer, hoe or cultivator out near a crafting station, the key detaches the camera to build from anywhere around your base.");
            FreecamKey = c.Bind("Freecam", "Key", new KeyboardShortcut(KeyCode.B), "Starts and ends freecam building.");
            // The acceptable range holds speed between 0.5 and 4, where 1 is the player's own
            // walking or running speed.
            FreecamSpeed = c.Bind("Freecam", "Speed", 1.2f, new ConfigDescription("How fast the freecam flies (1 = your walking / running speed).", new AcceptableValueRange<float>(0.5f, 4f)));
            SortKey = c.Bind("Inventory actions", "Sort key", new KeyboardShortcut(KeyCode.None), "Sorts your bag (the same as the Sort button in Runeheim UI's inventory). None by default.");
            PullKey = c.Bind("Inventory actions", "Pull key", new KeyboardShortcut(KeyCode.None), "Tops up the materials you carry from nearby chests (Pull). None by default.");
            StoreKey = c.Bind("Inventory actions", "Store key", new KeyboardShortcut(KeyCode.None), "Puts items into nearby chests that already hold them (Store). None by default.");
            // All four shortcut entries are handed to RhKeys right after binding, so a new key
            // entry bound above must also be added to this array.
            foreach (var key in new[] { FreecamKey, SortKey, PullKey, StoreKey })
                RhKeys.Register(key);

            // Every server entry goes through Admin. Catch-up hours are held between 1 and 168,
            // and freecam range between 10 and 80 meters.
            ServerAutomation = c.Bind("Server", "Allow machine automation", true, Admin("Server: machine automation (Shift+E windows) and chest renaming."));
            ServerCatchUp = c.Bind("Server", "Allow away catch-up", true, Admin("Server: automated machines catch up on the time nobody was near them (refill from chests, produce, store), as if they had kept running."));
            ServerCatchUpHours = c.Bind("Server", "Max catch-up time", 24f, Admin("Server: the most time (hours) a machine catches up on at once.", new AcceptableValueRange<float>(1f, 168f)));
            ServerPortalOres = c.Bind("Server", "Boss-unlocked portal ores", false, Admin("Server: once a biome's boss is defeated, that biome's ores and metals may go through portals (Elder: copper, tin, bronze; Bonemass: iron; Moder: silver and dragon eggs; Yagluth: black metal; Fader: flametal). Off by default."));
            // An empty default means no extra items; PortalOres re-parses this text only when it
            // changes.
            ServerPortalExtra = c.Bind("Server", "Extra portal unlocks", "", Admin("Server: other mods' items a boss unlocks for portals, as boss: prefab, prefab; boss: ... (bosses: elder, bonemass, moder, yagluth, queen, fader). Example: moder: MyModSilverBar; fader: MyModFlameOre"));
            ServerFreecam = c.Bind("Server", "Allow freecam building", true, Admin("Server: players may detach the camera to build."));
            ServerFreecamRange = c.Bind("Server", "Freecam range", 30f, Admin("Server: how far (meters) the freecam may fly from the crafting station it started at.", new AcceptableValueRange<float>(10f, 80f)));
        }

        public static bool IsAdmin { get { return RhServer.IsAdmin; } }
        /// <summary>
        /// Example: Master on, Automation on and ServerAutomation off gives false, and RenameOn
        /// follows the same result.
        /// </summary>
        public static bool AutomationOn { get { return Master.Value && Automation.Value && ServerAutomation.Value; } }
        public static bool RenameOn { get { return AutomationOn; } }
        /// <summary>
        /// Portal ores check their own server switch in PortalOres.On on top of this one.
        /// </summary>
        public static bool WorldRulesOn { get { return Master.Value; } }
    }
}
