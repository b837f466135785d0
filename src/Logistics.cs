/*
 * Lets crafting and building count and spend materials held in nearby containers. Harmony
 * postfixes on the player's requirement checks add nearby stock only when the game's own check has
 * failed. Around ConsumeResources, a prefix records the carried counts and a postfix takes the
 * shortfall from chests. A per-name total is rescanned at most every half second, or sooner when
 * the origin moves more than a meter. That total feeds both the checks and the counts shown in the
 * menu. Init must run before anything reads these settings, because the ConfigEntry fields stay
 * null until it binds them.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace BelveRix
{
    // Craft and build with materials from nearby chests. Chest scanning lives in
    // Chests so the inventory's pull/store buttons can share it.

    public static class Logistics
    {
        public static ConfigEntry<bool> CraftFromChests;
        public static ConfigEntry<bool> BuildFromChests;
        public static ConfigEntry<bool> IncludeCarts;
        /// <summary>
        /// Search radius in meters, held to 5–50 by its acceptable range. Counting, taking, pulling
        /// and storing all use it.
        /// </summary>
        public static ConfigEntry<float> Range;
        public static ConfigEntry<KeyboardShortcut> ToggleKey;
        /// <summary>
        /// Admin-only entries. A change made on an admin's client triggers Sync, so connected
        /// clients receive it.
        /// </summary>
        public static ConfigEntry<bool> ServerCraft;
        public static ConfigEntry<bool> ServerBuild;
        public static ConfigEntry<bool> ServerPullStore;

        // Pushes changed admin-only settings to the connected clients.
        private static readonly MethodInfo mSync =
            AccessTools.Method(typeof(SynchronizationManager), "SynchronizeChangedConfig");

        public static void Init(ConfigFile c)
        {
            // Local helper that marks a setting as admin-only for the configuration manager.
            ConfigDescription Admin(string text) =>
                new ConfigDescription(text, null, new ConfigurationManagerAttributes { IsAdminOnly = true });

            CraftFromChests = c.Bind("Logistics", "Craft from chests", true, "Crafting at a station also uses materials from nearby chests (your inventory first).");
            BuildFromChests = c.Bind("Logistics", "Build from chests", true, "Building with the hammer, hoe or cultivator also uses materials from nearby chests (your inventory first).");
            IncludeCarts = c.Bind("Logistics", "Use carts and ships", false, "Also take materials from carts and ship storage nearby.");
            Range = c.Bind("Logistics", "Chest range", 20f, new ConfigDescription("How far (meters) from the crafting station, or from you when building, chests are used.", new AcceptableValueRange<float>(5f, 50f)));
            ToggleKey = c.Bind("Logistics", "Toggle key", new KeyboardShortcut(KeyCode.None), "Turns crafting and building from chests on / off in game (none by default).");
            // Registered with RhKeys so that Tick can poll it through RhKeys.Fired.
            RuneheimCore.RhKeys.Register(ToggleKey);

            ServerCraft = c.Bind("Server", "Allow craft from chests", true, Admin("Server: players may craft with materials from nearby chests."));
            ServerBuild = c.Bind("Server", "Allow build from chests", true, Admin("Server: players may build with materials from nearby chests."));
            ServerPullStore = c.Bind("Server", "Allow inventory pull and store", true, Admin("Server: the inventory's Pull and Store buttons (taking from / putting into nearby chests)."));
            foreach (ConfigEntry<bool> e in new[] { ServerCraft, ServerBuild, ServerPullStore })
                e.SettingChanged += (s, a) => { if (IsAdmin) Sync(); };
        }

        public static void Sync()
        {
            // Reflection call with no arguments on the SynchronizationManager instance. If the
            // method wasn't found nothing happens, and a failure is only logged.
            try { mSync?.Invoke(SynchronizationManager.Instance, null); }
            catch (Exception e) { Plugin.Log.LogWarning($"Server settings sync: {e.Message}"); }
        }

        // Admin check, and the in-game setter for the server settings.
        public static bool IsAdmin => RuneheimCore.RhServer.IsAdmin;

        public static void SetServer(ConfigEntry<bool> entry, bool value)
        {
            // A non-admin gets a centered message and the entry keeps its value.
            if (!IsAdmin) { Player.m_localPlayer?.Message(MessageHud.MessageType.Center, "Only a server admin can change this"); return; }
            entry.Value = value;
        }

        /// <summary>
        /// Each feature needs all four conditions: the master switch, the client setting, the
        /// server setting, and no handover flag.
        /// </summary>
        public static bool CraftOn => Qol.Master.Value && CraftFromChests.Value && ServerCraft.Value && !PovHandover.Crafts;
        public static bool BuildOn => Qol.Master.Value && BuildFromChests.Value && ServerBuild.Value && !PovHandover.Builds;
        // Same Path-of-Valheiman handover as the rest: its quick stack does this.
        public static bool PullStoreOn => Qol.Master.Value && ServerPullStore.Value && !PovHandover.Stores;

        public static void Tick(bool typing)
        {
            if (typing || Player.m_localPlayer == null) return;
            if (RuneheimCore.RhKeys.Fired(ToggleKey))
            {
                // If either setting is off, both are turned on; only when both are on does the key
                // turn both off. Example: crafting on and building off gives both on.
                bool on = !CraftFromChests.Value || !BuildFromChests.Value;
                CraftFromChests.Value = BuildFromChests.Value = on;
                Player.m_localPlayer.Message(MessageHud.MessageType.Center, on ? "Crafting from chests: on" : "Crafting from chests: off");
            }
        }

        // ---- shared scanning helpers ----

        public static List<Container> Nearby(Vector3 pos, float range, ICollection<ZDOID> only = null) => Chests.Nearby(pos, range, only, IncludeCarts.Value);

        public static bool Claim(Container c) => Chests.Claim(c);

        // Forces the next count to rescan the chests.
        public static void Invalidate() { cacheTime = -1f; }

        /// <summary>
        /// Starting at -1 forces the first read to rescan, since Time.time minus -1 is at least 1
        /// and so over 0.5.
        /// </summary>
        private static float cacheTime = -1f;
        /// <summary>
        /// Maps each item name to the summed stack count across every nearby container at the last
        /// scan.
        /// </summary>
        private static readonly Dictionary<string, int> cache = new Dictionary<string, int>();

        public static int CountNearby(string name, Vector3 pos)
        {
            // Rescans when the cache is older than half a second or the origin moved more than 1 m
            // (squared distance over 1). Otherwise the last totals are reused, whichever name is
            // asked for.
            if (Time.time - cacheTime > 0.5f || (pos - cachePos).sqrMagnitude > 1f)
            {
                cache.Clear();
                cacheTime = Time.time;
                cachePos = pos;
                // The scan uses the current Range value, and includes carts and ships through
                // Nearby when that setting is on.
                foreach (Container c in Nearby(pos, Range.Value))
                    foreach (ItemDrop.ItemData it in c.GetInventory().GetAllItems())
                        cache[it.m_shared.m_name] = (cache.TryGetValue(it.m_shared.m_name, out int n) ? n : 0) + it.m_stack;
            }
            // A name found in no nearby container counts as 0.
            return cache.TryGetValue(name, out int v) ? v : 0;
        }

        private static Vector3 cachePos;

        // Takes up to the given amount from nearby chests; returns how much was taken.
        public static int Take(string name, int amount, Vector3 pos, float range, ICollection<ZDOID> only = null)
            => Chests.Take(name, amount, pos, range, only, IncludeCarts.Value);

        // Where chests are looked for: the current crafting station, else the player.
        public static Vector3 Origin(Player p)
        {
            CraftingStation s = p.GetCurrentCraftingStation();
            // When the player is at a station, its position is used, so crafting counts chests
            // around the station rather than around the player.
            return s != null ? s.transform.position : p.transform.position;
        }

        // What the menu shows next to each material: nearby chest stock, counted the
        // same way the crafting check itself counts it.
        public static int NearbyForCraft(Player p, string name) => CraftOn ? CountNearby(name, Origin(p)) : 0;
        /// <summary>
        /// Carried count plus nearby count; the nearby part is added only while the matching
        /// feature (crafting or building) is on. The nearby count is taken around Origin in both
        /// cases.
        /// </summary>
        private static int Have(Player p, string name, bool craft) =>
            p.GetInventory().CountItems(name) + ((craft ? CraftOn : BuildOn) ? CountNearby(name, Origin(p)) : 0);

        // ---- Crafting: count nearby chests as available ----

        [HarmonyPatch(typeof(Player), nameof(Player.HaveRequirementItems))]
        private static class HaveRecipeItems
        {
            private static void Postfix(Player __instance, Recipe piece, bool discover, int qualityLevel, int amount, ref bool __result)
            {
                try
                {
                    // Only a failed check is changed. A true result, a discovery query, another
                    // player, a missing recipe or a disabled feature leave the game's answer as it
                    // is.
                    if (__result || discover || !CraftOn || __instance != Player.m_localPlayer || piece == null) return;
                    CraftingStation station = __instance.GetCurrentCraftingStation();
                    bool any = false;
                    foreach (Piece.Requirement r in piece.m_resources)
                    {
                        if (!r.m_resItem) continue;
                        // Same filter as the Consume postfix. At a station, only requirements
                        // whose upgrader flag matches the station's are checked; away from a
                        // station, upgrader requirements are ignored.
                        if (station != null && station.m_upgrader != r.m_upgraderResource) continue;
                        if (station == null && r.m_upgraderResource) continue;
                        int have = Have(__instance, r.m_resItem.m_itemData.m_shared.m_name, true);
                        // The need is GetAmount for the quality level times the craft amount.
                        // Example: GetAmount 6 with an amount of 2 needs 12 across inventory and
                        // chests.
                        bool ok = have >= r.GetAmount(qualityLevel) * amount;
                        // With the one-ingredient flag, the first requirement that is met is
                        // enough. Otherwise the first one that falls short returns, which leaves
                        // the result false.
                        if (piece.m_requireOnlyOneIngredient) { if (ok) { any = true; break; } }
                        else if (!ok) return;
                    }
                    // Reached only when no checked requirement fell short, or when one ingredient
                    // was enough and it was found.
                    __result = !piece.m_requireOnlyOneIngredient || any;
                }
                catch (Exception e) { Plugin.Log.LogWarning($"Craft from chests: {e.Message}"); }
            }
        }

        // ---- Building: count nearby chests as available ----

        [HarmonyPatch(typeof(Player), nameof(Player.HaveRequirements), new[] { typeof(Piece), typeof(Player.RequirementMode) })]
        private static class HavePieceItems
        {
            private static void Postfix(Player __instance, Piece piece, Player.RequirementMode mode, ref bool __result)
            {
                try
                {
                    // IsKnown queries and true results are left exactly as the game returned them.
                    if (__result || mode == Player.RequirementMode.IsKnown || !BuildOn || __instance != Player.m_localPlayer || piece == null) return;
                    // Mirror the game's own check so we only add, never grant early.
                    if (piece.m_craftingStation && !CraftingStation.HaveBuildStationInRange(piece.m_craftingStation.m_name, __instance.transform.position) && !ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoWorkbench)) return;
                    if (piece.m_dlc.Length > 0 && !DLCMan.instance.IsDLCInstalled(piece.m_dlc)) return;
                    foreach (Piece.Requirement r in piece.m_resources)
                    {
                        if (!r.m_resItem || r.m_amount <= 0) continue;
                        int have = Have(__instance, r.m_resItem.m_itemData.m_shared.m_name, false);
                        // CanAlmostBuild needs only at least 1 of each material; any other mode
                        // needs the full amount. Requirements of 0 or less were skipped above.
                        if (mode == Player.RequirementMode.CanAlmostBuild ? have <= 0 : have < r.m_amount) return;
                    }
                    __result = true;
                }
                catch (Exception e) { Plugin.Log.LogWarning($"Build from chests: {e.Message}"); }
            }
        }

        // ---- Actually spend the nearby materials ----

        [HarmonyPatch(typeof(Player), nameof(Player.ConsumeResources))]
        private static class Consume
        {
            private static void Prefix(Player __instance, Piece.Requirement[] requirements, out Dictionary<string, int> __state)
            {
                // A null state tells the postfix to do nothing, so every early return and every
                // failure leaves it null.
                __state = null;
                try
                {
                    if (__instance != Player.m_localPlayer || requirements == null) return;
                    // Place mode counts as building; anything else counts as crafting.
                    if (!(__instance.InPlaceMode() ? BuildOn : CraftOn)) return;
                    __state = new Dictionary<string, int>();
                    // Records how many of each required item the player carried before the game
                    // consumes them.
                    foreach (Piece.Requirement r in requirements)
                        if (r.m_resItem) __state[r.m_resItem.m_itemData.m_shared.m_name] = __instance.GetInventory().CountItems(r.m_resItem.m_itemData.m_shared.m_name);
                }
                catch (Exception e) { __state = null; Plugin.Log.LogWarning($"Chests (before use): {e.Message}"); }
            }

            private static void Postfix(Player __instance, Piece.Requirement[] requirements, int qualityLevel, int multiplier, Dictionary<string, int> __state)
            {
                if (__state == null) return;
                try
                {
                    CraftingStation station = __instance.GetCurrentCraftingStation();
                    // Building draws from chests around the player; crafting draws from around the
                    // station, through Origin.
                    Vector3 pos = __instance.InPlaceMode() ? __instance.transform.position : Origin(__instance);
                    foreach (Piece.Requirement r in requirements)
                    {
                        if (!r.m_resItem) continue;
                        if (station != null && station.m_upgrader != r.m_upgraderResource) continue;
                        if (station == null && r.m_upgraderResource) continue;
                        string name = r.m_resItem.m_itemData.m_shared.m_name;
                        int need = r.GetAmount(qualityLevel) * multiplier;
                        // The game's own consumption has already used up to the carried count, so
                        // only the shortfall comes from chests. Example: need 10 with 4 carried
                        // gives fromInv 4, and Take is asked for 6. The recorded count drops by 4,
                        // so a later requirement of the same name sees only what is left.
                        int fromInv = Mathf.Min(need, __state.TryGetValue(name, out int i) ? i : 0);
                        __state[name] = Mathf.Max(0, i - fromInv);
                        if (need - fromInv > 0) Take(name, need - fromInv, pos, Range.Value);
                    }
                }
                catch (Exception e) { Plugin.Log.LogWarning($"Chests (use): {e.Message}"); }
            }
        }

        // ---- Show "1/4" in red when materials exist in chests ----

        [HarmonyPatch(typeof(InventoryGui), "SetupRequirement")]
        private static class ShowCounts
        {
            private static void Postfix(Transform elementRoot, Piece.Requirement req, Player player, bool craft, int quality, int craftMultiplier, bool __result)
            {
                try
                {
                    // Acts only where the game's setup returned true, and only for the local
                    // player.
                    if (!__result || req == null || req.m_resItem == null || player == null || player != Player.m_localPlayer) return;
                    bool build = player.InPlaceMode();
                    if (!(build ? BuildOn : CraftOn)) return;
                    // Finds the amount label by its child name; if there is none, nothing is
                    // changed.
                    TMP_Text txt = elementRoot.Find("res_amount")?.GetComponent<TMP_Text>();
                    if (txt == null) return;
                    int need = req.GetAmount(quality) * craftMultiplier;
                    if (need <= 0) return;
                    int have = Have(player, req.m_resItem.m_itemData.m_shared.m_name, !build);
                    // Replaces the game's count with carried plus nearby. With 1 carried, 3 in
                    // chests and 4 needed, it shows 4/4 in white; below the need, the color stays
                    // as the game set it.
                    txt.text = have + "/" + need;
                    if (have >= need) txt.color = Color.white;
                }
                catch (Exception e) { Plugin.Log.LogWarning($"Chest counts: {e.Message}"); }
            }
        }
    }
}
