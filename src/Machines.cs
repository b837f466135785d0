/*
 * Automates crafting stations: postfixes on the Awake of five station types record each instance
 * in a shared list, and Tick walks that list at most once every two seconds. For each station this
 * client owns, Run reads settings stored on the station's ZDO (enabled input and output prefab
 * names, range, linked chest ids). It then pulls enabled inputs from nearby chests into the
 * station through the station's own RPCs, and triggers output extraction before moving matching
 * dropped items into chests. Setters claim ZDO ownership before writing. Find drives the hover
 * hint and the alt-interact patch that opens the management window.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using TMPro;
using UnityEngine;

namespace BelveRix
{
    public static class Machines
    {
        public const float DefaultRange = 10f;
        /// <summary>
        /// ZDO keys holding the per-station settings; the item lists and link lists are stored as
        /// comma-separated strings.
        /// </summary>
        static readonly string KIn = "rhui_auto_in", KOut = "rhui_auto_out", KRange = "rhui_auto_range",
                               KLinksIn = "rhui_auto_links", KLinksOut = "rhui_auto_links_out";
        /// <summary>
        /// Filled by the Awake postfixes; entries whose Unity object was destroyed compare equal to
        /// null and are removed in Tick.
        /// </summary>
        internal static readonly List<MonoBehaviour> All = new List<MonoBehaviour>();
        static void Track(MonoBehaviour m) { try { if (m != null) All.Add(m); } catch (Exception e) { RhSafe.Swallowed(e); } }

        [HarmonyPatch(typeof(Smelter), "Awake")] static class SmelterAwake { static void Postfix(Smelter __instance) => Track(__instance); }
        [HarmonyPatch(typeof(Fermenter), "Awake")] static class FermenterAwake { static void Postfix(Fermenter __instance) => Track(__instance); }
        [HarmonyPatch(typeof(CookingStation), "Awake")] static class CookingStationAwake { static void Postfix(CookingStation __instance) => Track(__instance); }
        [HarmonyPatch(typeof(Beehive), "Awake")] static class BeehiveAwake { static void Postfix(Beehive __instance) => Track(__instance); }
        [HarmonyPatch(typeof(SapCollector), "Awake")] static class SapCollectorAwake { static void Postfix(SapCollector __instance) => Track(__instance); }

        /// <summary>
        /// Types are tried in a fixed order, so the first type with a match in the parent chain
        /// wins, not the nearest ancestor overall.
        /// </summary>
        public static MonoBehaviour Find(GameObject go)
        {
            if (go == null) return null;
            var sm = go.GetComponentInParent<Smelter>(); if (sm) return sm;
            var fe = go.GetComponentInParent<Fermenter>(); if (fe) return fe;
            var cs = go.GetComponentInParent<CookingStation>(); if (cs) return cs;
            var bh = go.GetComponentInParent<Beehive>(); if (bh) return bh;
            var sc = go.GetComponentInParent<SapCollector>(); if (sc) return sc;
            return null;
        }
        /// <summary>
        /// Prefers a ZNetView on the component's own object and only then searches parents.
        /// </summary>
        public static ZNetView View(MonoBehaviour m) { return m != null ? (m.GetComponent<ZNetView>() ?? m.GetComponentInParent<ZNetView>()) : null; }
        public static string Name(MonoBehaviour m)
        {
            // Types outside the five fall back to the GameObject name before localization.
            string n = (m is Smelter s) ? s.m_name : (m is Fermenter f) ? f.m_name : (m is CookingStation c) ? c.m_name : (m is Beehive b) ? b.m_name : (m is SapCollector p) ? p.m_name : m.name;
            return Localization.instance.Localize(n);
        }

        /// <summary>
        /// Returns the prefabs a station accepts. Beehive and SapCollector take nothing, so they
        /// yield an empty list. Smelter fuel counts only when the smelter can hold fuel.
        /// </summary>
        public static List<ItemDrop> Inputs(MonoBehaviour m)
        {
            var r = new List<ItemDrop>();
            if (m is Smelter s) { foreach (var c in s.m_conversion) if (c.m_from) r.Add(c.m_from); if (s.m_fuelItem && s.m_maxFuel > 0) r.Add(s.m_fuelItem); }
            else if (m is Fermenter fe) { foreach (var c in fe.m_conversion) if (c.m_from) r.Add(c.m_from); }
            else if (m is CookingStation cs)
            {
                foreach (var c in cs.m_conversion) if (c.m_from) r.Add(c.m_from);
                if (cs.m_useFuel && cs.m_fuelItem) r.Add(cs.m_fuelItem);
            }
            // Deduplicates by prefab name, keeping the first occurrence; two conversions from the
            // same ore give one entry.
            return r.Where(i => i != null).GroupBy(i => i.name).Select(g => g.First()).ToList();
        }
        public static List<ItemDrop> Outputs(MonoBehaviour m)
        {
            var r = new List<ItemDrop>();
            if (m is Smelter s) { foreach (var c in s.m_conversion) if (c.m_to) r.Add(c.m_to); }
            else if (m is Fermenter fe) { foreach (var c in fe.m_conversion) if (c.m_to) r.Add(c.m_to); }
            else if (m is CookingStation cs)
            {
                foreach (var c in cs.m_conversion) if (c.m_to) r.Add(c.m_to);
                // The overcooked item is a GameObject whose ItemDrop may be absent; a null from
                // GetComponent is dropped by the filter below.
                if (cs.m_overCookedItem) r.Add(cs.m_overCookedItem.GetComponent<ItemDrop>());
            }
            else if (m is Beehive b) { if (b.m_honeyItem) r.Add(b.m_honeyItem); }
            else if (m is SapCollector sc) { if (sc.m_spawnItem) r.Add(sc.m_spawnItem); }
            return r.Where(i => i != null).GroupBy(i => i.name).Select(g => g.First()).ToList();
        }

        /// <summary>
        /// Yields an empty set when the view is missing or invalid or the key is unset, because
        /// RemoveEmptyEntries turns "" into no entries.
        /// </summary>
        public static HashSet<string> Get(MonoBehaviour m, bool inputs)
        {
            var nv = View(m);
            string s = (nv != null && nv.IsValid()) ? nv.GetZDO().GetString(inputs ? KIn : KOut, "") : "";
            return new HashSet<string>(s.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries));
        }
        /// <summary>
        /// Read-modify-write of the whole list. Adding a name twice or removing an absent one
        /// leaves the set unchanged but still rewrites the key.
        /// </summary>
        public static void Set(MonoBehaviour m, bool inputs, string item, bool on)
        {
            var hs = Get(m, inputs);
            if (on) hs.Add(item); else hs.Remove(item);
            Write(m, inputs ? KIn : KOut, string.Join(",", hs));
        }
        /// <summary>
        /// A stored value of zero or less, or none at all, gives DefaultRange, so writing 0 resets
        /// a station to 10.
        /// </summary>
        public static float GetRange(MonoBehaviour m) { var nv = View(m); float r = (nv != null && nv.IsValid()) ? nv.GetZDO().GetFloat(KRange, 0f) : 0f; return r > 0f ? r : DefaultRange; }
        public static void SetRange(MonoBehaviour m, float r) { var nv = View(m); if (nv == null || !nv.IsValid()) return; Own(nv); nv.GetZDO().Set(KRange, r); }

        // chests linked to this machine, stored as comma separated "userID:ID" pairs.
        public static HashSet<ZDOID> Links(MonoBehaviour m, bool inputs)
        {
            // Malformed parts are skipped silently; for example "5:7,x,3:" yields only the ZDOID
            // (5, 7).
            var hs = new HashSet<ZDOID>(); var nv = View(m);
            if (nv == null || !nv.IsValid()) return hs;
            foreach (var part in nv.GetZDO().GetString(inputs ? KLinksIn : KLinksOut, "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var p = part.Split(new[] { ':' });
                if (p.Length == 2 && long.TryParse(p[0], out var uid) && uint.TryParse(p[1], out var id))
                    hs.Add(new ZDOID(uid, id));
            }
            return hs;
        }
        public static void SetLink(MonoBehaviour m, bool inputs, ZDOID chest, bool on)
        {
            var hs = Links(m, inputs); if (on) hs.Add(chest); else hs.Remove(chest);
            // Writes the same "userID:ID" form that Links parses back.
            Write(m, inputs ? KLinksIn : KLinksOut, string.Join(",", hs.Select(z => z.UserID + ":" + z.ID)));
        }
        static void Write(MonoBehaviour m, string key, string value) { var nv = View(m); if (nv == null || !nv.IsValid()) return; Own(nv); nv.GetZDO().Set(key, value); }
        /// <summary>
        /// Write sets the value right after requesting ownership, without checking whether the
        /// claim has taken effect.
        /// </summary>
        static void Own(ZNetView nv) { if (!nv.IsOwner()) nv.ClaimOwnership(); }

        // ------------------------------------------------------------- the loop

        public static void Tick()
        {
            // next holds the earliest time of the following pass, giving at least two seconds
            // between passes.
            if (!Qol.AutomationOn || Player.m_localPlayer == null || Time.time < next) return;
            next = Time.time + 2f;
            // Iterating backwards keeps RemoveAt from skipping entries. A failure on one station
            // is logged and the loop continues with the rest.
            for (int i = All.Count - 1; i >= 0; i--) { var m = All[i]; if (m == null) { All.RemoveAt(i); continue; } try { Run(m); } catch (Exception e) { Plugin.Log.LogWarning("Automation (" + m.name + "): " + e.Message); } }
        }
        static float next;

        static void Run(MonoBehaviour m)
        {
            var nv = View(m);
            // Only the ZDO owner acts, so several clients do not feed or empty the same station.
            if (nv == null || !nv.IsValid() || !nv.IsOwner()) return;
            var ins = Get(m, true); var outs = Get(m, false);
            // A station with nothing enabled in either direction is skipped entirely, including
            // AwayCatchUp.
            if (ins.Count == 0 && outs.Count == 0) return;
            float range = GetRange(m); var pos = m.transform.position;
            AwayCatchUp.Run(m, nv, ins, outs, pos, range, Links(m, true), Links(m, false));
            if (ins.Count > 0) Feed(m, nv, ins, pos, range, Links(m, true));
            if (outs.Count > 0) Empty(m, nv, outs, pos, range, Links(m, false));
        }

        /// <summary>
        /// Reflection handles for non-public station methods; Call returns default(T) when one is
        /// null.
        /// </summary>
        static readonly MethodInfo SmQueue = AccessTools.Method(typeof(Smelter), "GetQueueSize"),
                                   SmFuel = AccessTools.Method(typeof(Smelter), "GetFuel"),
                                   SmProcessed = AccessTools.Method(typeof(Smelter), "GetProcessedQueueSize"),
                                   FeStatus = AccessTools.Method(typeof(Fermenter), "GetStatus"),
                                   CsFree = AccessTools.Method(typeof(CookingStation), "GetFreeSlot"),
                                   CsFuel = AccessTools.Method(typeof(CookingStation), "GetFuel"),
                                   CsDone = AccessTools.Method(typeof(CookingStation), "HaveDoneItem"),
                                   BhLevel = AccessTools.Method(typeof(Beehive), "GetHoneyLevel"),
                                   ScLevel = AccessTools.Method(typeof(SapCollector), "GetLevel");

        static int CountIn(List<Container> chests, string sharedName) { return chests.Sum(c => c.GetInventory().CountItems(sharedName, -1, true)); }
        static string Shared(ItemDrop d) { return d.m_itemData.m_shared.m_name; }
        /// <summary>
        /// With a null handle the result is 0/false/null, so in Feed a missing SmQueue makes want
        /// equal the full m_maxOre.
        /// </summary>
        static T Call<T>(MethodInfo mi, object o) { return mi != null ? (T)mi.Invoke(o, null) : default(T); }

        static void Feed(MonoBehaviour m, ZNetView nv, HashSet<string> ins, Vector3 pos, float range, HashSet<ZDOID> links)
        {
            // Returns early when no chest is in range or linked, before any fuel or ore is taken.
            var chests = Chests.Nearby(pos, range, links);
            if (chests.Count == 0) return;

            if (m is Smelter s)
            {
                if (s.m_fuelItem && s.m_maxFuel > 0 && ins.Contains(s.m_fuelItem.name))
                {
                    // Fuel is fractional, so it is rounded up: maxFuel 20 with fuel 12.3 gives 20
                    // - 13 = 7. One RPC_AddFuel is sent per unit actually taken.
                    int want = s.m_maxFuel - Mathf.CeilToInt(Call<float>(SmFuel, s));
                    if (want > 0)
                    {
                        int got = Chests.Take(Shared(s.m_fuelItem), want, pos, range, links);
                        for (int i = 0; i < got; i++) nv.InvokeRPC("RPC_AddFuel");
                    }
                }
                if (s.m_maxOre > 0)
                {
                    foreach (var c in s.m_conversion)
                    {
                        if (!c.m_from || !ins.Contains(c.m_from.name)) continue;
                        // The queue is re-read for each conversion because earlier ones filled it.
                        // With maxOre 10 and queue 4, up to 6 of the first enabled ore are taken;
                        // once the queue is full, Feed returns.
                        int want = s.m_maxOre - Call<int>(SmQueue, s);
                        if (want <= 0) return;
                        int got = Chests.Take(Shared(c.m_from), want, pos, range, links);
                        for (int i = 0; i < got; i++) nv.InvokeRPC("RPC_AddOre", c.m_from.name, false);
                    }
                }
            }
            else if (m is Fermenter fe)
            {
                // A fermenter is fed only while its status reads "Empty", and at most one item per
                // pass.
                if (Call<object>(FeStatus, fe)?.ToString() != "Empty") return;
                foreach (var c in fe.m_conversion)
                {
                    // CountIn skips conversions whose item no chest holds, so Take is not
                    // attempted for them.
                    if (!c.m_from || !ins.Contains(c.m_from.name) || CountIn(chests, Shared(c.m_from)) <= 0) continue;
                    if (Chests.Take(Shared(c.m_from), 1, pos, range, links) == 1)
                    {
                        // The fermenter RPC takes the prefab name's stable hash, while the cooking
                        // station RPC below takes the name string.
                        nv.InvokeRPC("RPC_AddItem", c.m_from.name.GetStableHashCode(), false);
                        return;
                    }
                }
            }
            else if (m is CookingStation cs)
            {
                if (cs.m_useFuel && cs.m_fuelItem && ins.Contains(cs.m_fuelItem.name))
                {
                    int want = cs.m_maxFuel - Mathf.CeilToInt(Call<float>(CsFuel, cs));
                    if (want > 0)
                    {
                        int got = Chests.Take(Shared(cs.m_fuelItem), want, pos, range, links);
                        for (int i = 0; i < got; i++) nv.InvokeRPC("RPC_AddFuel");
                    }
                }
                foreach (var c in cs.m_conversion)
                {
                    if (!c.m_from || !ins.Contains(c.m_from.name)) continue;
                    // GetFreeSlot returns -1 when every slot is full. The loop fills slots while
                    // chests still hold the item, and the break on a failed Take keeps it from
                    // spinning.
                    while (Call<int>(CsFree, cs) >= 0 && CountIn(chests, Shared(c.m_from)) > 0)
                    {
                        if (Chests.Take(Shared(c.m_from), 1, pos, range, links) != 1) break;
                        nv.InvokeRPC("RPC_AddItem", c.m_from.name, false);
                    }
                }
            }
        }

        /// <summary>
        /// Each branch asks the station to release its finished output, which spawns at the
        /// station's output point; Collect then sweeps that spot. A station without an output point
        /// uses its own position.
        /// </summary>
        static void Empty(MonoBehaviour m, ZNetView nv, HashSet<string> outs, Vector3 pos, float range, HashSet<ZDOID> links)
        {
            Transform spot = null;
            if (m is Smelter s)
            {
                spot = s.m_outputPoint;
                if (s.m_spawnStack && Call<int>(SmProcessed, s) > 0) nv.InvokeRPC("RPC_EmptyProcessed");
            }
            else if (m is Fermenter fe)
            {
                spot = fe.m_outputPoint;
                if (Call<object>(FeStatus, fe)?.ToString() == "Ready") nv.InvokeRPC("RPC_Tap");
            }
            else if (m is CookingStation cs)
            {
                spot = cs.m_spawnPoint;
                // At most one removal per slot, stopping early once no done item remains.
                for (int i = 0; i < cs.m_slots.Length && Call<bool>(CsDone, cs); i++)
                    nv.InvokeRPC("RPC_RemoveDoneItem", spot ? spot.position : pos, 1);
            }
            else if (m is Beehive b)
            {
                spot = b.m_spawnPoint;
                if (Call<int>(BhLevel, b) > 0) nv.InvokeRPC("RPC_Extract");
            }
            else if (m is SapCollector sc)
            {
                spot = sc.m_spawnPoint;
                if (Call<int>(ScLevel, sc) > 0) nv.InvokeRPC("RPC_Extract");
            }
            Collect(spot ? spot.position : pos, outs, pos, range, links);
        }

        [HarmonyPatch(typeof(Hud), "UpdateCrosshair")]
        static class HoverHint
        {
            /// <summary>
            /// The EndsWith check keeps the hint from being appended again on each crosshair
            /// update.
            /// </summary>
            static void Postfix(Hud __instance, Player player)
            {
                try
                {
                    if (!Qol.AutomationOn || player == null || __instance.m_hoverName == null) return;
                    string s = __instance.m_hoverName.text;
                    if (string.IsNullOrEmpty(s) || Machines.Find(player.GetHoverObject()) == null) return;
                    string hint = Localization.instance.Localize("\n[<color=yellow><b>" + Pad.AltUseKeys + "</b></color>] Management window");
                    if (!s.EndsWith(hint)) __instance.m_hoverName.text = s + hint;
                }
                catch (Exception e) { RhSafe.Swallowed(e); }
            }
        }

        [HarmonyPatch(typeof(Player), "Interact")]
        static class ShiftE
        {
            /// <summary>
            /// Runs only for the local player's alt-use (the alt flag or a held alt key) without
            /// hold, and is gated on RenameOn. Returning false skips the game's Interact.
            /// </summary>
            static bool Prefix(Player __instance, GameObject go, bool hold, bool alt)
            {
                try
                {
                    if ((!alt && !Pad.AltHeld) || hold || !Qol.RenameOn || __instance != Player.m_localPlayer || go == null) return true;
                    var m = Find(go);
                    if (m != null) { MachineWindow.Open(m, false); return false; }

                    var c = go.GetComponentInParent<Container>();
                    // Containers get a rename attempt; when it does not handle the interaction,
                    // the original Interact still runs.
                    return c == null || !ChestNames.TryRename(c, __instance);
                }
                catch (Exception e) { Plugin.Log.LogWarning("Automation menu: " + e.Message); return true; }
            }
        }

        /// <summary>
        /// Radius around the output spot in which spawned drops are collected.
        /// </summary>
        const float DropRadius = 2.5f;
        /// <summary>
        /// Shared buffer reused across calls and cleared at the start of each Collect.
        /// </summary>
        static readonly List<ItemDrop> drops = new List<ItemDrop>();
        static readonly AccessTools.FieldRef<ItemDrop, ZNetView> DView = RhSafe.FieldRef<ItemDrop, ZNetView>("m_nview");

        static void Collect(Vector3 at, HashSet<string> outs, Vector3 pos, float range, HashSet<ZDOID> links)
        {
            drops.Clear();
            foreach (var c in Physics.OverlapSphere(at, DropRadius))
            {
                var d = c != null ? c.GetComponentInParent<ItemDrop>() : null;
                // One item can have several colliders, so the Contains check adds each ItemDrop
                // only once.
                if (d == null || drops.Contains(d)) continue;
                // Matched by prefab name, the same form stored in the output list.
                if (outs.Contains(Utils.GetPrefabName(d.gameObject))) drops.Add(d);
            }
            if (drops.Count == 0) return;

            var chests = Chests.Nearby(pos, range, links);
            foreach (var d in drops)
            {
                var nv = DView(d);
                if (nv == null || !nv.IsValid()) continue;
                foreach (var cont in chests)
                {
                    var inv = cont.GetInventory();
                    // A chest must fit the whole stack and be claimable; otherwise the next chest
                    // is tried.
                    if (!inv.CanAddItem(d.m_itemData, d.m_itemData.m_stack) || !Chests.Claim(cont)) continue;
                    if (!nv.IsOwner()) nv.ClaimOwnership();
                    // If ownership of the drop is not granted at once, this drop is left for a
                    // later pass.
                    if (!nv.IsOwner()) break;

                    // A clone goes into the chest before the world drop is destroyed. If AddItem
                    // fails, the drop stays on the ground. Chests.Invalidate is called after each
                    // successful transfer.
                    if (!inv.AddItem(d.m_itemData.Clone())) break;
                    nv.Destroy(); Chests.Invalidate(); break;
                }
            }
        }
    }

}
