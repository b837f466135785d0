using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using UnityEngine;

namespace BelveRix
{
    // Handover to Path of Valheiman: when both mods are in, its skill-tree versions of
    // chest crafting, chest building, quick stack and freecam take over, and ours step
    // aside for each of them, one by one, while its switch here is on AND you have
    // unlocked it (checked through PovApi). Worlds without Path of Valheiman keep ours.
    // The same choices live in Runeheim UI's Path of Valheiman section and are kept in step.
    public static class PovHandover
    {
        /// <summary>
        /// The plugin GUID looked up in Chainloader to decide whether Path of Valheiman is
        /// installed.
        /// </summary>
        public const string PovGuid = "prirazo.pathofvalheiman";
        public const string UiGuid = "welnelix.runeheimui";

        // The switches (kept in step with Runeheim UI's choices both ways).
        public static ConfigEntry<bool> CraftsE, BuildsE, StoresE, FreecamE;

        public static void Init(ConfigFile c)
        {
            CraftsE = c.Bind("Path of Valheiman", "Its crafting from chests takes over", true,
                "With Path of Valheiman installed, its crafting from nearby chests (skill tree) runs and ours stands down. Off: ours runs.");
            BuildsE = c.Bind("Path of Valheiman", "Its building from chests takes over", true,
                "With Path of Valheiman installed, its building from nearby chests (skill tree) runs and ours stands down. Off: ours runs.");
            StoresE = c.Bind("Path of Valheiman", "Its quick stack takes over", true,
                "With Path of Valheiman installed, its quick stack (skill tree) moves items to and from chests and our Pull / Store stand down. Off: ours run.");
            FreecamE = c.Bind("Path of Valheiman", "Its freecam takes over", true,
                "With Path of Valheiman installed, its Hugin's Flight (skill tree) is the freecam and ours stands down. Off: ours runs (give the two different keys).");
            // Each key is the setting name in Runeheim UI's "Path of Valheiman" section that
            // mirrors the switch beside it.
            pairs = new (ConfigEntry<bool> entry, string key)[]
                {
                    (CraftsE, "Crafting from nearby chests"),
                    (BuildsE, "Building from nearby chests"),
                    (StoresE, "Moving items to and from nearby chests"),
                    (FreecamE, "Freecam building"),
                };
            // Whichever side changes, the other follows.
            foreach (var (entry, key) in pairs)
            {
                // Our change is written to Runeheim UI's entry. That fires its own change event,
                // and the handler in SyncOnce finds the values already equal, so the echo stops
                // there.
                entry.SettingChanged += (s, a) => WriteUi(entry, key);
            }
        }
        private static (ConfigEntry<bool> entry, string key)[] pairs;
        /// <summary>
        /// Cached on the first read. A plugin registered after that first read is not seen.
        /// </summary>
        private static bool? present;
        public static bool PovPresent
        {
            get { return present ?? (bool)(present = Chainloader.PluginInfos.ContainsKey(PovGuid)); }
        }
        /// <summary>
        /// Has is true if any one of the listed stats is unlocked, so a single chest node is enough
        /// here.
        /// </summary>
        public static bool Crafts { get { return PovPresent && CraftsE.Value && PovApi.Has("CraftFromChests", "ChestsWeapons", "ChestsArmor", "ChestsAmmo", "ChestsCooking", "ChestsBrewing", "ChestsBuilding"); } }
        public static bool Builds { get { return PovPresent && BuildsE.Value && PovApi.Has("CraftFromChests", "ChestsBuilding"); } }
        public static bool Stores { get { return PovPresent && StoresE.Value && PovApi.Has("TidyPack"); } }
        public static bool Freecam { get { return PovPresent && FreecamE.Value && PovApi.Has("HuginsFlight"); } }

        private static ConfigEntryBase UiEntry(string key)
        {
            PluginInfo pi;
            // Null when Runeheim UI isn't installed or has no instance. Callers then skip syncing.
            if (!Chainloader.PluginInfos.TryGetValue(UiGuid, out pi) || pi.Instance == null) return null;
            // Linear search over Runeheim UI's whole config, once per call.
            foreach (var p in pi.Instance.Config)
                if (p.Key.Section == "Path of Valheiman" && p.Key.Key == key) return p.Value;
            return null;
        }
        private static void WriteUi(ConfigEntry<bool> own, string key)
        {
            try
            {
                var e = UiEntry(key);
                // Runeheim UI stores the choice as the string "PathOfValheiman" or "RuneheimUI".
                if (e != null) e.SetSerializedValue(own.Value ? "PathOfValheiman" : "RuneheimUI");
            }
            catch (Exception e) { RhSafe.Swallowed(e); }
        }

        // Runeheim UI's choices are read into ours once, and followed from then on.
        private static bool synced;
        /// <summary>
        /// Runeheim UI's stored choices overwrite ours here. Setting own.Value fires WriteUi, which
        /// writes the same value back.
        /// </summary>
        public static void SyncOnce()
        {
            if (synced) return;
            // Set before the work, so a failed sync is not retried.
            synced = true;
            try
            {
                foreach (var p in pairs)
                {
                    var own = p.entry;
                    var e = UiEntry(p.key);
                    if (e == null) continue;
                    // Any value other than "PathOfValheiman", including an unknown one, means ours
                    // runs.
                    own.Value = e.GetSerializedValue() == "PathOfValheiman";
                    // The event is on Runeheim UI's whole config file, so the handler filters for
                    // this one entry.
                    e.ConfigFile.SettingChanged += (s, a) =>
                    {
                        if (a.ChangedSetting == e)
                        {
                            bool v = e.GetSerializedValue() == "PathOfValheiman";
                            // Writing only on a real difference is what ends the two-way echo with
                            // WriteUi.
                            if (own.Value != v) own.Value = v;
                        }
                    };
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("Path of Valheiman choices from Runeheim UI: " + e.Message); }
        }
    }

    // Path of Valheiman's public API (Valheiman.Api.Stats.Has), found by reflection so
    // there is no hard dependency; cached per frame. True if any of the stats is unlocked.
    public static class PovApi
    {
        private static Func<string, bool> has;
        private static bool looked;

        public static bool Has(params string[] stats)
        {
            // Without Path of Valheiman, nothing is unlocked, so our versions run.
            if (!PovHandover.PovPresent) return false;
            if (!looked)
            {
                // The reflection lookup happens once. If it fails, has stays null for the session.
                looked = true;
                try
                {
                    var t = HarmonyLib.AccessTools.TypeByName("Valheiman.Api.Stats");
                    var m = t != null ? HarmonyLib.AccessTools.Method(t, "Has", new[] { typeof(string) }) : null;
                    if (m != null) has = (Func<string, bool>)Delegate.CreateDelegate(typeof(Func<string, bool>), m);
                    else Plugin.Log.LogWarning("Path of Valheiman's API (Stats.Has) not found: its versions keep their jobs.");
                }
                catch (Exception e) { Plugin.Log.LogWarning("Path of Valheiman's API: " + e.Message); }
            }
            // When it is installed but Stats.Has isn't found, every check says unlocked.
            if (has == null) return true; // installed but no API: its versions keep their jobs
            // The cache key keeps the argument order, so ("A","B") and ("B","A") get separate
            // entries.
            string key = string.Join("|", stats);
            int frame = Time.frameCount;
            (int frame, bool value) last;
            // Answers are reused within one frame and asked again on the next.
            if (cache.TryGetValue(key, out last) && last.frame == frame) return last.value;
            bool unlocked = false;
            try { foreach (string s in stats) if (has(s)) { unlocked = true; break; } }
            catch (Exception e) { RhSafe.Swallowed(e); unlocked = true; }
            cache[key] = (frame, unlocked);
            return unlocked;
        }
        private static readonly Dictionary<string, (int frame, bool value)> cache = new Dictionary<string, (int, bool)>();
    }
}
