/*
 * Credits owned smelters, beehives, sap collectors, fermenters and fuelled cooking stations for
 * time that passed while they were not updating. Harmony prefixes on each machine's own update
 * read its time stamp before the game does, bank any gap over the threshold on the ZDO, and move
 * the stamp to now. Run, called per tick, later spends that bank by pulling inputs and fuel from
 * nearby chests and placing products into chests, stopping when either side runs out. Fermenters
 * skip the bank and spend their elapsed fermentation time instead. Private game members are
 * reached through reflection and field refs looked up once.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace BelveRix;

/// <summary>
/// Gives batch machines credit for time that passed while nobody was near them.
/// The missed seconds since the machine's last stamp are banked on its ZDO (capped),
/// and on a later tick the owner spends them: inputs and fuel are pulled from
/// nearby chests and finished products are put into nearby chests.
///
/// Default-off: nothing happens unless automation and Server Catch-Up are on.
/// </summary>
public static class AwayCatchUp
{
    /// <summary>
    /// ZDO key for the banked away seconds: Capture adds to it up to Cap, and Run overwrites it
    /// after spending, so only the smelter path can leave credit behind.
    /// </summary>
    private const string KAway = "rhui_away";

    // Ordinary load-to-load seams are short; ignore them.
    private const float Threshold = 60f;
    /// <summary>
    /// Limits loop work per tick: products per smelter call and attempts per cooking slot, so a
    /// large bank is spread over several ticks instead of one long frame.
    /// </summary>
    private const int MaxPerTick = 400;

    // Per-instance first-seen times for the chest settle delay, keyed by instance ID.
    private static readonly Dictionary<int, float> seen = new();

    /// <summary>
    /// Reflected handles are resolved once when the class is first used, and each is invoked with
    /// an object array matching the game method's parameters.
    /// </summary>
    private static readonly MethodInfo SmQueueOre = AccessTools.Method(typeof(Smelter), "QueueOre");
    private static readonly MethodInfo SmQueueSize = AccessTools.Method(typeof(Smelter), "GetQueueSize");
    private static readonly MethodInfo SmQueued = AccessTools.Method(typeof(Smelter), "GetQueuedOre");
    private static readonly MethodInfo SmRemove = AccessTools.Method(typeof(Smelter), "RemoveOneOre");
    private static readonly MethodInfo SmProcessed = AccessTools.Method(typeof(Smelter), "QueueProcessed");
    private static readonly MethodInfo SmGetFuel = AccessTools.Method(typeof(Smelter), "GetFuel");
    private static readonly MethodInfo SmSetFuel = AccessTools.Method(typeof(Smelter), "SetFuel");
    private static readonly MethodInfo SmGetBake = AccessTools.Method(typeof(Smelter), "GetBakeTimer");
    private static readonly MethodInfo SmSetBake = AccessTools.Method(typeof(Smelter), "SetBakeTimer");

    // A smelter that needs a roof and has none, or whose smoke is blocked,
    // does not work, so missed time there is not credited.
    private static readonly AccessTools.FieldRef<Smelter, bool> SmRoof =
        RhSafe.FieldRef<Smelter, bool>("m_haveRoof");
    private static readonly AccessTools.FieldRef<Smelter, bool> SmSmoke =
        RhSafe.FieldRef<Smelter, bool>("m_blockedSmoke");

    // Fermenter has no stored progress timer; its fermentation time is derived
    // from the start time, so that is what gets spent here, capped at the same ceiling.
    private static readonly MethodInfo FeTime = AccessTools.Method(typeof(Fermenter), "GetFermentationTime");
    /// <summary>
    /// Read in Ferment: an exposed fermenter gets no catch-up at all.
    /// </summary>
    private static readonly AccessTools.FieldRef<Fermenter, bool> FeExposed =
        RhSafe.FieldRef<Fermenter, bool>("m_exposed");

    /// <summary>
    /// Beehive handles: level and free-space checks gate Honey, and the add handle takes a count of
    /// units.
    /// </summary>
    private static readonly MethodInfo BhLevel = AccessTools.Method(typeof(Beehive), "GetHoneyLevel");
    private static readonly MethodInfo BhAdd = AccessTools.Method(typeof(Beehive), "IncreseLevel");
    private static readonly MethodInfo BhBiome = AccessTools.Method(typeof(Beehive), "CheckBiome");
    private static readonly MethodInfo BhSpace = AccessTools.Method(typeof(Beehive), "HaveFreeSpace");

    private static readonly MethodInfo ScLevel = AccessTools.Method(typeof(SapCollector), "GetLevel");
    private static readonly MethodInfo ScAdd = AccessTools.Method(typeof(SapCollector), "IncreseLevel");
    private static readonly AccessTools.FieldRef<SapCollector, ResourceRoot> ScRoot =
        RhSafe.FieldRef<SapCollector, ResourceRoot>("m_root");

    /// <summary>
    /// GetSlot fills its trailing parameters through the args array, which Oven reads back after
    /// the call.
    /// </summary>
    private static readonly MethodInfo CsGetSlot = AccessTools.Method(typeof(CookingStation), "GetSlot");
    private static readonly MethodInfo CsSetSlot = AccessTools.Method(typeof(CookingStation), "SetSlot");
    private static readonly MethodInfo CsConv = AccessTools.Method(typeof(CookingStation), "GetItemConversion");
    private static readonly MethodInfo CsGetFuel = AccessTools.Method(typeof(CookingStation), "GetFuel");
    private static readonly MethodInfo CsSetFuel = AccessTools.Method(typeof(CookingStation), "SetFuel");
    /// <summary>
    /// The nested Status enum is looked up by name; Oven gives up when it is not found and builds
    /// its values from 0 and 1.
    /// </summary>
    private static readonly Type CsStatus = AccessTools.Inner(typeof(CookingStation), "Status");

    /// <summary>Both the automation switch and the Server Catch-Up option are on.</summary>
    private static bool Allowed => Qol.AutomationOn && Qol.ServerCatchUp.Value;

    /// <summary>
    /// The configured hours are floored at one hour, then turned into seconds: 0.5 gives 3600, 12
    /// gives 43200.
    /// </summary>
    private static float Cap => Mathf.Max(1f, Qol.ServerCatchUpHours.Value) * 3600f;

    /// <summary>
    /// Dereferences ZNet.instance, so every caller checks it for null first.
    /// </summary>
    private static DateTime Now => ZNet.instance.GetTime();

    /// <summary>
    /// Only the owner banks time, so one peer writes the ZDO; the machine must also return at least
    /// one entry from Machines.Get.
    /// </summary>
    private static bool Eligible(MonoBehaviour m, ZNetView nv) =>
        Allowed && nv != null && nv.IsValid() && nv.IsOwner() && ZNet.instance != null &&
        Machines.Get(m, false).Count > 0;

    /// <summary>
    /// Called from the update Prefix before the game moves the stamp: banks the
    /// missed seconds under KAway and moves the stamp to now.</summary>
    private static void Capture(ZNetView nv, int stampKey)
    {
        // Example: stamp two hours old, Cap one hour, bank 0: missed is 7200 and the bank becomes
        // 3600.
        var zdo = nv.GetZDO();
        var now = Now.Ticks;
        // No stamp yet counts as no time.
        var last = zdo.GetLong(stampKey, now);
        // DateTime ticks are 100 ns each, so dividing by TicksPerSecond gives seconds.
        var missed = (now - last) / (double)TimeSpan.TicksPerSecond;
        // Gaps of 60 seconds or less leave the stamp untouched, so the game's own update still
        // counts them.
        if (missed <= Threshold)
        {
            return;
        }

        // Moving the stamp to now keeps the same interval from being banked again on the next
        // call.
        zdo.Set(stampKey, now);
        zdo.Set(KAway, Mathf.Min(Cap, zdo.GetFloat(KAway, 0f) + (float)missed));
    }

    /// <summary>Whether nearby chests have had time to load before credit is spent.</summary>
    private static bool ChestsReady(MonoBehaviour m, Vector3 pos, float range,
        HashSet<ZDOID> links)
    {
        // Keyed by Unity instance ID; the first call only records when the machine was seen.
        var key = m.GetInstanceID();
        if (!seen.TryGetValue(key, out var since))
        {
            seen[key] = Time.time;
            return false;
        }

        var waited = Time.time - since;
        // Example: first seen at 100 s; at 103 not ready; at 110 ready if a chest is found; at 131
        // ready regardless.
        if (waited < 5f)
        {
            return false;
        }

        return waited > 30f || Chests.Nearby(pos, range, links).Count > 0;
    }

    /// <summary>Called once per tick per owned machine.</summary>
    public static void Run(MonoBehaviour m, ZNetView nv,
        HashSet<string> ins, HashSet<string> outs,
        Vector3 pos, float range,
        HashSet<ZDOID> linksIn, HashSet<ZDOID> linksOut)
    {
        // With no allowed outputs nothing can be placed, so the bank is left as it is.
        if (!Allowed || outs.Count == 0 || ZNet.instance == null)
        {
            return;
        }

        // Fermenters return before the bank is read, since their credit comes from the start time.
        if (m is Fermenter f)
        {
            if (ChestsReady(m, pos, range, linksOut))
            {
                Ferment(f, nv, ins, outs, pos, range, linksIn, linksOut);
            }

            return;
        }

        var zdo = nv.GetZDO();
        var away = zdo.GetFloat(KAway, 0f);
        if (away <= 0f || !ChestsReady(m, pos, range, linksOut))
        {
            return;
        }

        var leftover = 0f;
        switch (m)
        {
            case Smelter s:
                leftover = Smelt(s, nv, away, ins, outs, pos, range, linksIn, linksOut);
                break;
            case Beehive b:
                Honey(b, away, outs, pos, range, linksOut);
                break;
            case SapCollector t:
                Sap(t, away, outs, pos, range, linksOut);
                break;
            case CookingStation c:
                Oven(c, away, ins, outs, pos, range, linksIn, linksOut);
                break;
        }

        // Non-smelter paths leave leftover at zero, so the bank is cleared after one spend whether
        // or not all of it was used.
        zdo.Set(KAway, leftover);
    }

    /// <summary>
    /// Puts output into nearby chests, up to the room that is free right then.
    /// Returns how many were placed.
    /// </summary>
    private static int Put(string prefab, int count, Vector3 pos, float range, HashSet<ZDOID> links)
    {
        // Zero or negative counts and a missing ObjectDB place nothing.
        if (count <= 0 || ObjectDB.instance == null)
        {
            return 0;
        }

        var go = ObjectDB.instance.GetItemPrefab(prefab);
        var drop = go != null ? go.GetComponent<ItemDrop>() : null;
        if (drop == null)
        {
            return 0;
        }

        var placed = 0;
        foreach (var c in Chests.Nearby(pos, range, links))
        {
            if (placed >= count)
            {
                break;
            }

            var inv = c.GetInventory();
            // A fresh clone per chest, so each AddItem gets its own item instance.
            var item = drop.m_itemData.Clone();
            item.m_dropPrefab = go;
            item.m_worldLevel = (byte)Game.m_worldLevel;
            item.m_stack = 1;
            // Example: existing stacks with 30 free, 2 empty slots, max stack 50: room is 30 + 100
            // = 130.
            var room = inv.FindFreeStackSpace(item.m_shared.m_name, item.m_worldLevel) +
                       inv.GetEmptySlots() * item.m_shared.m_maxStackSize;
            // Chests with no room, or that Chests.Claim refuses, are skipped.
            if (room <= 0 || !Chests.Claim(c))
            {
                continue;
            }

            item.m_stack = Mathf.Min(room, count - placed);
            var taken = item.m_stack;
            // Only a successful AddItem counts toward placed.
            if (inv.AddItem(item))
            {
                placed += taken;
            }
        }

        // Called after the loop whether or not anything was placed.
        Chests.Invalidate();

        return placed;
    }

    private static string Shared(ItemDrop d) => d.m_itemData.m_shared.m_name;

    private static float Smelt(Smelter s, ZNetView nv, float away,
        HashSet<string> ins, HashSet<string> outs,
        Vector3 pos, float range, HashSet<ZDOID> linksIn, HashSet<ZDOID> linksOut)
    {
        // No product time, no roof where one is required, or blocked smoke: no credit.
        if (s.m_secPerProduct <= 0f || (s.m_requiresRoof && !SmRoof(s)) || SmSmoke(s))
        {
            return 0f;
        }

        // Machines without a windmill run at full rate; almost no wind gives no credit.
        var wind = s.m_windmill ? s.m_windmill.GetPowerOutput() : 1f;
        if (wind <= 0.01f)
        {
            return 0f;
        }

        // Both bank and stored timer are put on a wind-scaled clock. Example: secPerProduct 30,
        // wind 0.5, timer 10, away 200: bake 220, perOre 60, three products, 40 left, stored back
        // as 20.
        var bake = away + (float)SmGetBake.Invoke(s, null) / wind;
        var perOre = s.m_secPerProduct / wind;
        var hasFuel = s.m_maxFuel > 0 && s.m_fuelItem && ins.Contains(s.m_fuelItem.name);
        var made = 0;

        while (bake >= perOre)
        {
            // At the cap the timer is zeroed and the unspent wind-scaled bake is returned, which
            // Run writes back as the bank.
            if (made >= MaxPerTick)
            {
                // Hand the rest back as leftover credit for the next tick.
                SmSetBake.Invoke(s, new object[] { 0f });
                return bake;
            }

            // An empty queue is loaded with one ore from the first allowed conversion that a chest
            // can supply; none means stop.
            if ((int)SmQueueSize.Invoke(s, null) == 0)
            {
                var loaded = false;
                foreach (var c in s.m_conversion)
                {
                    if (!c.m_from || !ins.Contains(c.m_from.name))
                    {
                        continue;
                    }

                    if (Chests.Take(Shared(c.m_from), 1, pos, range, linksIn) != 1)
                    {
                        continue;
                    }

                    SmQueueOre.Invoke(s, new object[] { c.m_from.name, false });
                    loaded = true;
                    break;
                }

                if (!loaded)
                {
                    break;
                }
            }

            // Fuel is topped up to one product's worth. Example: fuelPerProduct 1, fuel 0.4: want
            // is ceil(0.6) = 1 item.
            if (s.m_maxFuel > 0)
            {
                var fuel = (float)SmGetFuel.Invoke(s, null);
                if (fuel < s.m_fuelPerProduct && hasFuel)
                {
                    var want = Mathf.CeilToInt(s.m_fuelPerProduct - fuel);
                    fuel += Chests.Take(Shared(s.m_fuelItem), want, pos, range, linksIn);
                }

                // Still short: the partial fuel is stored and the loop stops; the small tolerance
                // absorbs float error.
                if (fuel < s.m_fuelPerProduct - 0.0001f)
                {
                    SmSetFuel.Invoke(s, new object[] { fuel });
                    break;
                }

                SmSetFuel.Invoke(s, new object[] { Mathf.Max(0f, fuel - s.m_fuelPerProduct) });
            }

            // Finds the conversion for the ore at the head of the queue by prefab name.
            var queued = (string)SmQueued.Invoke(s, null);
            Smelter.ItemConversion conv = null;
            foreach (var c in s.m_conversion)
            {
                if (c.m_from && c.m_from.name == queued)
                {
                    conv = c;
                    break;
                }
            }

            if (conv != null && conv.m_to && outs.Contains(conv.m_to.name))
            {
                // Only remove the ore once its product has found a chest.
                if (Put(conv.m_to.name, 1, pos, range, linksOut) != 1)
                {
                    break;
                }

                SmRemove.Invoke(s, null);
            }
            else
            {
                // When the product may not go to chests, it is handed to the smelter's own
                // processed queue instead.
                SmRemove.Invoke(s, null);
                SmProcessed.Invoke(s, new object[] { queued });
            }

            bake -= perOre;
            made++;
        }

        // The leftover is converted back by multiplying by wind and kept below one full product.
        SmSetBake.Invoke(s, new object[] { Mathf.Clamp(bake * wind, 0f, s.m_secPerProduct * 0.99f) });
        if (made > 0)
        {
            Plugin.Log.LogInfo($"Away catch-up: {Machines.Name(s)} made {made} while you were away.");
        }

        // Returning zero means Run clears the bank.
        return 0f;
    }

    /// <summary>
    /// Finishes whole fermentation batches out of the derived fermentation time,
    /// puts their products into chests and refills from chests, then moves the
    /// start time so the remainder keeps counting. </summary>
    private static void Ferment(Fermenter f, ZNetView nv,
        HashSet<string> ins, HashSet<string> outs,
        Vector3 pos, float range, HashSet<ZDOID> linksIn, HashSet<ZDOID> linksOut)
    {
        // s_content stores the stable hash of the input prefab name, so the conversion is found by
        // comparing hashes.
        Fermenter.ItemConversion Conv(int hash)
        {
            foreach (var c in f.m_conversion)
            {
                if (c.m_from && c.m_from.name.GetStableHashCode() == hash)
                {
                    return c;
                }
            }

            return null;
        }

        var zdo = nv.GetZDO();
        var content = zdo.GetInt(ZDOVars.s_content, 0);
        var dur = f.m_fermentationDuration;
        // Empty, no duration, or exposed: nothing ferments.
        if (content == 0 || dur <= 0f || FeExposed(f))
        {
            return;
        }

        // Seconds since the stored start time, as the game computes them, capped at Cap below.
        var sim = (double)FeTime.Invoke(f, null);
        if (sim < dur * 2f)
        {
            return; // less than two batches of time: the game's own handling covers it
        }

        sim = Math.Min(sim, Cap);
        var conv = Conv(content);
        int done = 0;
        // One batch per pass: all its products must fit before it counts.
        while (sim >= dur && conv != null && conv.m_to && outs.Contains(conv.m_to.name))
        {
            var placed = Put(conv.m_to.name, conv.m_producedItems, pos, range, linksOut);
            if (placed < conv.m_producedItems)
            {
                // The batch stays in the fermenter, so the part that fit is taken back out.
                Chests.Take(Shared(conv.m_to), placed, pos, range, linksOut);
                break;
            }

            sim -= dur;
            done++;

            // Refill: the new content is the hash of the first input a chest supplies; none leaves
            // content at 0, which ends the loop.
            conv = null;
            content = 0;
            foreach (var c in f.m_conversion)
            {
                if (!c.m_from || !ins.Contains(c.m_from.name))
                {
                    continue;
                }

                if (Chests.Take(Shared(c.m_from), 1, pos, range, linksIn) != 1)
                {
                    continue;
                }

                conv = c;
                content = c.m_from.name.GetStableHashCode();
                break;
            }
        }

        if (done == 0)
        {
            return;
        }

        zdo.Set(ZDOVars.s_content, content);
        // Example: duration 2400, sim 6000, two batches with refills: sim 1200, start set 1200
        // seconds before now. Content 0 clears the start time.
        zdo.Set(ZDOVars.s_startTime, content != 0 ? Now.Ticks - (long)(sim * TimeSpan.TicksPerSecond) : 0L);
        Plugin.Log.LogInfo($"Away catch-up: {Machines.Name(f)} finished {done} batch(es) while you were away.");
    }

    private static void Honey(Beehive b, float away, HashSet<string> outs, Vector3 pos, float range,
        HashSet<ZDOID> links)
    {
        if (!b.m_honeyItem || !outs.Contains(b.m_honeyItem.name) || b.m_secPerUnit <= 0f)
        {
            return;
        }

        if (!(bool)BhBiome.Invoke(b, null) || !(bool)BhSpace.Invoke(b, null))
        {
            return; // no honey to make here, so nothing to catch up
        }

        // Example: away 3600, secPerUnit 1200: want 3. Honey that does not fit in chests goes into
        // the hive up to its free room.
        var want = Mathf.FloorToInt(away / b.m_secPerUnit);
        var placed = Put(b.m_honeyItem.name, want, pos, range, links);
        var roomLeft = b.m_maxHoney - (int)BhLevel.Invoke(b, null);
        var inJar = Mathf.Min(want - placed, roomLeft);
        // inJar is negative when more was placed than wanted, so only a positive count is added.
        if (inJar > 0)
        {
            BhAdd.Invoke(b, new object[] { inJar });
        }

        if (placed > 0)
        {
            Plugin.Log.LogInfo($"Away catch-up: {Machines.Name(b)} made {placed} while you were away.");
        }
    }

    private static void Sap(SapCollector sc, float away, HashSet<string> outs, Vector3 pos, float range,
        HashSet<ZDOID> links)
    {
        if (!sc.m_spawnItem || !outs.Contains(sc.m_spawnItem.name) || sc.m_secPerUnit <= 0f)
        {
            return;
        }

        var root = ScRoot(sc);
        if (root == null || !root.CanDrain(1f))
        {
            return; // no root or nothing left to drain, so nothing to catch up
        }

        // Also limited by what the root still holds.
        var want = Mathf.Min(Mathf.FloorToInt(away / sc.m_secPerUnit), (int)root.GetLevel());
        var placed = Put(sc.m_spawnItem.name, want, pos, range, links);
        var roomLeft = sc.m_maxLevel - (int)ScLevel.Invoke(sc, null);
        var inSpout = Mathf.Min(want - placed, roomLeft);
        if (inSpout > 0)
        {
            ScAdd.Invoke(sc, new object[] { inSpout });
        }

        // Only what was actually produced drains the root.
        if (placed + Mathf.Max(0, inSpout) > 0)
        {
            // Drains by what went to chests plus what went into the spout.
            root.Drain(placed + Mathf.Max(0, inSpout));
        }

        if (placed > 0)
        {
            Plugin.Log.LogInfo($"Away catch-up: {Machines.Name(sc)} made {placed} while you were away.");
        }
    }

    /// <summary>
    /// Spends the fuelled part of the away time on each slot: finished items go to
    /// chests, empty slots are refilled from chests, and whatever cannot be placed
    /// is left cooked on its slot.
    /// </summary>
    private static void Oven(CookingStation cs, float away,
        HashSet<string> ins, HashSet<string> outs,
        Vector3 pos, float range, HashSet<ZDOID> linksIn, HashSet<ZDOID> linksOut)
    {
        if (!cs.m_useFuel || cs.m_secPerFuel <= 0 || CsStatus == null)
        {
            return;
        }

        var avail = (float)CsGetFuel.Invoke(cs, null);
        // Fuel units needed to cover the whole away time; at most 1000 more are pulled from
        // chests.
        var need = away / cs.m_secPerFuel;
        if (avail < need && cs.m_fuelItem && ins.Contains(cs.m_fuelItem.name))
        {
            avail += Chests.Take(Shared(cs.m_fuelItem), Mathf.Min(Mathf.CeilToInt(need - avail), 1000),
                pos, range, linksIn);
        }

        // Seconds the fuel covers. Example: secPerFuel 100, away 1000, 3 stored plus 4 from
        // chests: stretch 700, fuel left 0.
        var stretch = Mathf.Min(away, avail * cs.m_secPerFuel);
        CsSetFuel.Invoke(cs, new object[] { Mathf.Clamp(avail - stretch / cs.m_secPerFuel, 0f,
            cs.m_maxFuel) });

        var statusEmpty = Enum.ToObject(CsStatus, 0);
        var statusCooking = Enum.ToObject(CsStatus, 1);

        var totalDone = 0;
        for (int i = 0; i < cs.m_slots.Length; i++)
        {
            // Slot index in, then item, timer, status and burnt flag come back in elements 1 to 4.
            var gsArgs = new object[] { i, null, 0f, null, false };
            CsGetSlot.Invoke(cs, gsArgs);
            var item = (string)gsArgs[1] ?? "";
            var cookTimer = (float)gsArgs[2];
            var status = gsArgs[3] ?? statusEmpty;
            var allowBurnt = (bool)gsArgs[4];

            // Every slot gets the full fuelled time, since slots cook side by side.
            var left = stretch;

            for (int attempt = 0; attempt < MaxPerTick; attempt++)
            {
                if (item == "")
                {
                    string filled = null;
                    foreach (var c in cs.m_conversion)
                    {
                        if (!c.m_from || !ins.Contains(c.m_from.name))
                        {
                            continue;
                        }

                        if (Chests.Take(Shared(c.m_from), 1, pos, range, linksIn) == 1)
                        {
                            filled = c.m_from.name;
                            break;
                        }
                    }

                    if (filled == null)
                    {
                        break;
                    }

                    item = filled;
                    cookTimer = 0f;
                    status = statusEmpty;
                }

                // Any status other than empty means the slot holds a product waiting to be moved.
                if (!status.Equals(statusEmpty))
                {
                    // A finished item already on the slot goes to a chest first.
                    if (!outs.Contains(item) || Put(item, 1, pos, range, linksOut) != 1)
                    {
                        break;
                    }

                    item = "";
                    cookTimer = 0f;
                    status = statusEmpty;
                    totalDone++;
                    continue;
                }

                var conv = CsConv.Invoke(cs, new object[] { item }) as CookingStation.ItemConversion;
                if (conv == null || !conv.m_to)
                {
                    break;
                }

                var needTime = conv.m_cookTime - cookTimer;
                // Not enough time left: the partial progress is kept on the slot.
                if (left < needTime)
                {
                    cookTimer += left;
                    break;
                }

                left -= needTime;
                if (outs.Contains(conv.m_to.name) && Put(conv.m_to.name, 1, pos, range, linksOut) == 1)
                {
                    item = "";
                    cookTimer = 0f;
                    totalDone++;
                }
                else
                {
                    // A product that cannot be placed stays on the slot with a full timer and
                    // statusCooking, and the slot stops.
                    item = conv.m_to.name;
                    cookTimer = conv.m_cookTime;
                    status = statusCooking;
                    break;
                }
            }

            // Every slot is written back, changed or not, with 0 as the last argument.
            CsSetSlot.Invoke(cs, new object[] { i, item, cookTimer, status, allowBurnt, 0L });
        }

        if (totalDone > 0)
        {
            Plugin.Log.LogInfo($"Away catch-up: {Machines.Name(cs)} made {totalDone} while you were away.");
        }
    }

    /// <summary>Banks missed time before the game's own update moves the stamp.</summary>
    [HarmonyPatch(typeof(Smelter), "UpdateSmelter")]
    private static class SmelterAway
    {
        /// <summary>
        /// Runs before UpdateSmelter reads its stamp; exceptions go to RhSafe.Swallowed so the
        /// game's update still runs. Smelters bank against s_startTime.
        /// </summary>
        private static void Prefix(Smelter __instance)
        {
            try
            {
                var nv = Machines.View(__instance);
                if (Eligible(__instance, nv))
                {
                    Capture(nv, ZDOVars.s_startTime);
                }
            }
            catch (Exception e)
            {
                RhSafe.Swallowed(e);
            }
        }
    }

    [HarmonyPatch(typeof(Beehive), "UpdateBees")]
    private static class BeehiveAway
    {
        /// <summary>
        /// Beehives bank against s_lastTime.
        /// </summary>
        private static void Prefix(Beehive __instance)
        {
            try
            {
                var nv = Machines.View(__instance);
                if (Eligible(__instance, nv))
                {
                    Capture(nv, ZDOVars.s_lastTime);
                }
            }
            catch (Exception e)
            {
                RhSafe.Swallowed(e);
            }
        }
    }

    [HarmonyPatch(typeof(SapCollector), "UpdateTick")]
    private static class SapAway
    {
        /// <summary>
        /// Sap collectors bank against s_lastTime.
        /// </summary>
        private static void Prefix(SapCollector __instance)
        {
            try
            {
                var nv = Machines.View(__instance);
                if (Eligible(__instance, nv))
                {
                    Capture(nv, ZDOVars.s_lastTime);
                }
            }
            catch (Exception e)
            {
                RhSafe.Swallowed(e);
            }
        }
    }

    [HarmonyPatch(typeof(CookingStation), "UpdateCooking")]
    private static class OvenAway
    {
        private static void Prefix(CookingStation __instance)
        {
            try
            {
                // Only fuelled stations bank time, matching Oven, which spends nothing for
                // unfuelled ones.
                if (__instance.m_useFuel)
                {
                    var nv = Machines.View(__instance);
                    if (Eligible(__instance, nv))
                    {
                        Capture(nv, ZDOVars.s_startTime);
                    }
                }
            }
            catch (Exception e)
            {
                RhSafe.Swallowed(e);
            }
        }
    }
}
