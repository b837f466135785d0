/*
 * Carries another plugin's saved values into this plugin's bound settings, once. It reads the old
 * .cfg file line by line into a dictionary keyed by section and key, then, for each Map row found
 * there, writes the raw text into the matching entry of cfg. It then saves and logs how many
 * values were carried over. Set only finds entries that are already bound, so the caller must bind
 * every setting first. Any exception is logged as a warning and never rethrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace BelveRix
{
    // One-time carry-over from Runeheim UI to BelveRix, which is the piece those settings
    // belong to. Runeheim Core keeps its own settings and those are untouched. Runs only when
    // this plugin has no settings file of its own yet.
    public static class Migrate
    {
        /// <summary>
        /// Each row pairs a destination section and key with a source section and key. One source
        /// can feed two destinations: the Logistics value "Use carts and ships" fills both
        /// Logistics and Machines.
        /// </summary>
        static readonly (string secTo, string keyTo, string secFrom, string keyFrom)[] Map =
        {
            ("General", "Enabled", "Logistics", "Enabled"),
            ("Logistics", "Craft from chests", "Logistics", "Craft from chests"),
            ("Logistics", "Build from chests", "Logistics", "Build from chests"),
            ("Logistics", "Use carts and ships", "Logistics", "Use carts and ships"),
            ("Logistics", "Chest range", "Logistics", "Chest range"),
            ("Logistics", "Toggle key", "Logistics", "Toggle key"),
            ("Server", "Allow craft from chests", "Server", "Allow craft from chests"),
            ("Server", "Allow build from chests", "Server", "Allow build from chests"),
            ("Server", "Allow inventory pull and store", "Server", "Allow inventory pull and store"),

            ("Machines", "Machine automation", "Logistics", "Machine automation"),
            ("Machines", "Use carts and ships", "Logistics", "Use carts and ships"),
            ("Freecam", "Enabled", "Freecam", "Enabled"),
            ("Freecam", "Key", "Freecam", "Key"),
            ("Freecam", "Speed", "Freecam", "Speed"),
            ("Placement", "Place machines close together", "Logistics", "Place machines close together"),
            ("Smoke", "Smoke passes through open structures", "Logistics", "Smoke passes through open structures"),
            ("Smoke", "Smoke passes through", "Logistics", "Smoke passes through"),
            ("Discoveries", "Mark discoveries", "Discoveries", "Mark discoveries"),
            ("Discoveries", "Dungeons", "Discoveries", "Dungeons"),
            ("Discoveries", "Ore", "Discoveries", "Ore"),
            ("Discoveries", "Camps and villages", "Discoveries", "Camps and villages"),
            ("Discoveries", "Show on the map", "Discoveries", "Show on the map"),
            ("Server", "Allow machine automation", "Server", "Allow machine automation"),
            ("Server", "Allow away catch-up", "Server", "Allow away catch-up"),
            ("Server", "Max catch-up time", "Server", "Max catch-up time"),
            ("Server", "Boss-unlocked portal ores", "Server", "Boss-unlocked portal ores"),
            ("Server", "Extra portal unlocks", "Server", "Extra portal unlocks"),
            ("Server", "Allow freecam building", "Server", "Allow freecam building"),
            ("Server", "Freecam range", "Server", "Freecam range"),
            ("Server", "Allow close placement", "Server", "Allow close placement"),
            ("Server", "Allow smoke through structures", "Server", "Allow smoke through structures"),
            ("Server", "Loot from player kills only", "Server", "Loot from player kills only"),
            ("Server", "Allow discovery markers", "Server", "Allow discovery markers")
        };

        public static void FromRuneheimUI(ConfigFile cfg)
        {
            try
            {
                string old = Path.Combine(Paths.ConfigPath, "welnelix.runeheimui.cfg");
                // With no old file, nothing is written and cfg is not saved.
                if (!File.Exists(old)) return;

                var read = new Dictionary<(string, string), string>();
                string section = "";
                foreach (string raw in File.ReadAllLines(old))
                {
                    string t = raw.Trim();
                    // A header such as "[Server]" sets the section for the lines that follow. Keys
                    // that come before any header fall under an empty section name.
                    if (t.StartsWith("[") && t.EndsWith("]")) { section = t.Substring(1, t.Length - 2); continue; }
                    if (t.Length == 0 || t.StartsWith("#")) continue;
                    int eq = t.IndexOf('=');
                    // Skips lines with no '=' and lines whose key would be empty.
                    if (eq <= 0) continue;
                    // Key and value are both trimmed, so "Chest range = 20" under [Logistics]
                    // stores "20". A later duplicate replaces the earlier one.
                    read[(section, t.Substring(0, eq).Trim())] = t.Substring(eq + 1).Trim();
                }

                int done = 0;
                foreach (var m in Map)
                {
                    // Settings absent from the old file keep their defaults.
                    if (!read.TryGetValue((m.secFrom, m.keyFrom), out string v)) continue;
                    if (Set(cfg, m.secTo, m.keyTo, v)) done++;
                }
                // Saves even when nothing was copied.
                cfg.Save();
                if (done > 0) Plugin.Log.LogInfo($"Carried {done} settings over from Runeheim UI.");
            }
            catch (Exception e) { Plugin.Log.LogWarning($"Settings from Runeheim UI: {e.Message}"); }
        }

        /// <summary>
        /// A linear scan over the bound entries that stops at the first match. A value that fails
        /// to parse leaves the entry unchanged and returns false, so it is not counted.
        /// </summary>
        static bool Set(ConfigFile cfg, string s, string k, string v)
        {
            foreach (var kv in cfg)
            {
                if (kv.Key.Section != s || kv.Key.Key != k) continue;
                try { kv.Value.SetSerializedValue(v); return true; }
                catch { return false; }
            }
            return false;
        }
    }
}
