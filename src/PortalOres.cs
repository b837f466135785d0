using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace BelveRix
{
    // Boss-unlocked portal ores: with the server setting on, once a biome's boss is
    // beaten, that biome's ore and metals may go through portals - copper, tin and bronze
    // from the Elder; iron from Bonemass; silver and dragon eggs from Moder; black metal
    // from Yagluth; flametal from the Fader. Everything else keeps the game's own rules.
    // Off by default. On the first spawn the mod logs which items can't be teleported and
    // no boss unlocks.
    public static class PortalOres
    {
        // Boss key -> prefab names it unlocks.
        private static readonly (string key, string[] items)[] Unlocks =
        {
            ("defeated_gdking", new[] { "CopperOre", "Copper", "TinOre", "Tin", "Bronze", "CopperScrap" }),
            ("defeated_bonemass", new[] { "IronScrap", "IronOre", "Iron" }),
            ("defeated_dragon", new[] { "SilverOre", "Silver", "DragonEgg" }),
            ("defeated_goblinking", new[] { "BlackMetalScrap", "BlackMetal" }),
            ("defeated_fader", new[] { "FlametalOre", "Flametal", "FlametalOreNew", "FlametalNew" }),
        };

        // "Extra portal unlocks": other mods' items a boss unlocks for portals. Format:
        // "elder: MyModCopperBar, bonemass: MyModFineIron; fader: MyModFlameOre" - the first
        // word is the boss (elder, bonemass, moder, yagluth, queen, fader, or the game's
        // defeated_* keys), the rest are prefab names. Anything unknown is ignored.
        private static string extraText;
        /// <summary>
        /// Parsed unlock map for the "Extra portal unlocks" text, as prefab name -&gt; boss key. It
        /// is rebuilt only when that text changes.
        /// </summary>
        private static Dictionary<string, string> extra = new Dictionary<string, string>();
        private static Dictionary<string, string> Extra()
        {
            // A missing config entry counts as empty text, so only the built-in table applies.
            string text = Qol.ServerPortalExtra == null ? "" : Qol.ServerPortalExtra.Value;
            // extraText starts as null, so the first call always parses, even for empty text.
            if (text == extraText) return extra;
            extraText = text;
            extra = new Dictionary<string, string>();
            // Each ';' part is one boss. The boss is the text before the first ':' and the prefabs
            // are the comma list after it. Parts without a ':' are skipped.
            foreach (string part in (text ?? "").Split(';'))
            {
                int i = part.IndexOf(':');
                if (i < 0) continue;
                string boss = part.Substring(0, i).Trim();
                string key;
                if (!BossKeys.TryGetValue(boss, out key))
                    key = boss.StartsWith("defeated_") ? boss : null; // any other defeated_* key may be typed
                if (key == null) continue;
                foreach (string name in part.Substring(i + 1).Split(','))
                {
                    string n = name.Trim();
                    // If a prefab appears twice, the later entry's boss wins. Blank names from
                    // stray commas are skipped.
                    if (n.Length > 0) extra[n] = key;
                }
            }
            return extra;
        }
        /// <summary>
        /// Boss words match ignoring case, so "Moder" and "moder" both give defeated_dragon.
        /// </summary>
        private static readonly Dictionary<string, string> BossKeys = new Dictionary<string, string>(
            StringComparer.OrdinalIgnoreCase)
        {
            { "elder", "defeated_gdking" }, { "bonemass", "defeated_bonemass" }, { "moder", "defeated_dragon" },
            { "yagluth", "defeated_goblinking" }, { "queen", "defeated_queen" }, { "fader", "defeated_fader" },
        };

        /// <summary>
        /// The built-in table is checked first, so an extra entry can't move a built-in item to
        /// another boss. For example, "fader: Iron" still leaves Iron on defeated_bonemass.
        /// </summary>
        private static string KeyFor(string prefab)
        {
            foreach (var (key, items) in Unlocks)
                if (Array.IndexOf(items, prefab) >= 0) return key;
            string x;
            return Extra().TryGetValue(prefab, out x) ? x : null;
        }

        /// <summary>
        /// Needs both the master switch and the server setting.
        /// </summary>
        public static bool On { get { return Qol.WorldRulesOn && Qol.ServerPortalOres != null && Qol.ServerPortalOres.Value; } }

        // Whether this item's boss has been beaten in this world.
        public static bool Unlocked(ItemDrop.ItemData item)
        {
            // Returns false when there is no world (ZoneSystem.instance is null), so nothing is
            // unlocked outside a loaded world.
            if (item == null || item.m_dropPrefab == null || ZoneSystem.instance == null) return false;
            string key = KeyFor(item.m_dropPrefab.name);
            return key != null && ZoneSystem.instance.GetGlobalKey(key);
        }

        // The boss key that unlocks it (null if no boss unlocks this item).
        public static string UnlockedBy(ItemDrop.ItemData item)
        {
            if (item == null || item.m_dropPrefab == null) return null;
            return KeyFor(item.m_dropPrefab.name);
        }

        // Once per session, on the local player's first spawn: log the items that can't be
        // teleported and that no boss unlocks.
        [HarmonyPatch(typeof(Player), nameof(Player.OnSpawned))]
        private static class ListUncovered
        {
            /// <summary>
            /// Static for the whole session. It is set before the scan, so a scan that throws is
            /// not retried on a later spawn.
            /// </summary>
            private static bool done;
            private static void Postfix(Player __instance)
            {
                try
                {
                    var db = ObjectDB.instance;
                    // Runs only for the local player, and only once ObjectDB has its items.
                    // Earlier spawns return without setting done, so the check waits for a spawn
                    // where the list is ready.
                    if (done || __instance != Player.m_localPlayer || db == null || db.m_items == null || db.m_items.Count == 0) return;
                    done = true;
                    var stranded = new List<string>();
                    foreach (GameObject go in db.m_items)
                    {
                        var drop = go != null ? go.GetComponent<ItemDrop>() : null;
                        // Items already teleportable are skipped. So are items with tool tier 1000
                        // or more, which the Allow patch below blocks in every case.
                        if (drop == null || drop.m_itemData.m_shared.m_teleportable || drop.m_itemData.m_shared.m_toolTier >= 1000) continue;
                        if (KeyFor(go.name) == null) stranded.Add(go.name);
                    }
                    if (stranded.Count > 0)
                        Plugin.Log.LogInfo("Portal ores: these items can't be teleported and no boss unlocks them " +
                            "(add them under Extra portal unlocks): " + string.Join(", ", stranded));
                }
                catch (Exception e) { RhSafe.Swallowed(e); }
            }
        }

        // An inventory the game keeps from portals may still go through when every item in
        // it is teleportable or unlocked by its beaten boss.
        [HarmonyPatch(typeof(Inventory), nameof(Inventory.IsTeleportable))]
        private static class Allow
        {
            /// <summary>
            /// This postfix can only turn a refusal into an allow. It never blocks what the game
            /// allowed.
            /// </summary>
            private static void Postfix(Inventory __instance, ref bool __result)
            {
                try
                {
                    // Leaves the game's answer alone when it already allows, or when the feature
                    // is off.
                    if (__result || !PortalOres.On) return;
                    // One blocked stack (wood, ore with its boss undefeated, ...) keeps the
                    // whole inventory from going through.
                    foreach (ItemDrop.ItemData item in __instance.GetAllItems())
                    {
                        // Tool tier 1000 or more blocks even when a boss key would unlock the
                        // item.
                        if (item.m_shared.m_toolTier >= 1000) return;
                        if (!item.m_shared.m_teleportable && !PortalOres.Unlocked(item)) return;
                    }
                    // Reached only when every stack passed both checks. An empty inventory also
                    // lands here.
                    __result = true;
                }
                catch (Exception e) { RhSafe.Swallowed(e); }
            }
        }
    }
}
