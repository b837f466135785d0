// Stand-in for the game's production machines (Smelter, Fermenter, CookingStation, Beehive,
// SapCollector, with ResourceRoot and Windmill). Each keeps its state on its ZDO, registers the
// RPCs that add, tap and extract, works from its time stamp against ZNet's world clock in its
// repeating update, and hands out what it made as item drops at its output or spawn point.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// Machine gathers what the production classes share. It has a guard that lets only the owner of
/// the view change anything. Elapsed reads the seconds since a stored tick stamp and moves the
/// stamp to now, so the first tick gives zero. A level counter is clamped to a maximum, and Extract
/// drops it in full and zeroes it. Smelter keeps queued ore and finished products as comma-joined
/// name lists in ZDO strings. Each tick it adds elapsed time times windmill power to the bake timer
/// and smelts one ore per full period while fuel lasts. With 30 seconds a product, 75 seconds
/// passed, three ore and three fuel, it makes two and carries 15 seconds. Fermenter stores the hash
/// of its input's name and works out its status on every read. CookingStation keeps each slot under
/// its own string keys. Beehive and SapCollector turn each full unit of stored seconds into one
/// level.
/// </summary>
public abstract class Machine : MonoBehaviour, Hoverable
{
    public string m_name = "";
    protected ZNetView m_nview;

    public string GetHoverName() => m_name;
    /// <summary>
    /// Hover text here is only the localized name, whereas the game's machines also show their
    /// state, such as fuel, queued ore or honey level.
    /// </summary>
    public string GetHoverText() => Localization.instance.Localize(m_name);

    protected bool Owned => m_nview != null && m_nview.IsValid() && m_nview.IsOwner();
    protected ZDO Zdo => m_nview.GetZDO();

    // Seconds since the stamp under key, moving the stamp to now; none without a stamp yet.
    protected double Elapsed(int key)
    {
        long now = ZNet.instance.GetTime().Ticks;
        long last = Zdo.GetLong(key, now);
        Zdo.Set(key, now);
        return Math.Max(0.0, (now - last) / (double)TimeSpan.TicksPerSecond);
    }

    protected static ItemDrop Drop(ItemDrop prefab, int amount, Transform at, Transform fallback) =>
        ItemDrop.DropItem(prefab.m_itemData, amount, (at ? at : fallback).position, Quaternion.identity);

    // What a hive or tap has collected, up to max; extracting hands it all out.
    protected int Level => Zdo.GetInt(ZDOVars.s_level);
    protected void AddLevel(int i, int max) => Zdo.Set(ZDOVars.s_level, Mathf.Clamp(Level + i, 0, max));

    protected void Extract(ItemDrop item, Transform at)
    {
        if (!Owned || Level <= 0 || !item) return;
        Drop(item, Level, at, transform);
        Zdo.Set(ZDOVars.s_level, 0);
    }

    protected static ItemDrop Prefab(string name) => ObjectDB.instance?.GetItemPrefab(name)?.GetComponent<ItemDrop>();
}

public class Smelter : Machine
{
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
    }

    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    public ItemDrop m_fuelItem;
    public int m_maxFuel = 20;
    public int m_maxOre = 10;
    public int m_fuelPerProduct = 1;
    public float m_secPerProduct = 30f;
    public bool m_spawnStack;
    public bool m_requiresRoof;
    public Transform m_outputPoint;
    public Windmill m_windmill;
    // Roof and smoke are not simulated here: the host sets them.
    public bool m_haveRoof = true;
    public bool m_blockedSmoke;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_nview.Register<string, bool>("RPC_AddOre", RPC_AddOre);
        m_nview.Register("RPC_AddFuel", RPC_AddFuel);
        m_nview.Register("RPC_EmptyProcessed", RPC_EmptyProcessed);
        InvokeRepeating("UpdateSmelter", 1f, 1f);
    }

    private List<string> List(int key) => Zdo.GetString(key, "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();
    private void SetList(int key, List<string> items) => Zdo.Set(key, string.Join(",", items));

    private ItemConversion GetConversion(string ore) => m_conversion.FirstOrDefault(c => c.m_from && c.m_from.name == ore);

    public int GetQueueSize() => List(ZDOVars.s_queued).Count;
    private void QueueOre(string name, bool effects) { var q = List(ZDOVars.s_queued); q.Add(name); SetList(ZDOVars.s_queued, q); }
    private string GetQueuedOre() => List(ZDOVars.s_queued).FirstOrDefault() ?? "";
    private void RemoveOneOre() { var q = List(ZDOVars.s_queued); if (q.Count > 0) { q.RemoveAt(0); SetList(ZDOVars.s_queued, q); } }
    public int GetProcessedQueueSize() => List(ZDOVars.s_processed).Count;
    // Takes a smelted ore's name: its product is kept for RPC_EmptyProcessed, or handed out at once
    // by a smelter that doesn't spawn stacks.
    private void QueueProcessed(string ore)
    {
        var conv = GetConversion(ore);
        if (conv == null || !conv.m_to) return;
        if (!m_spawnStack) { Drop(conv.m_to, 1, m_outputPoint, transform); return; }
        var q = List(ZDOVars.s_processed); q.Add(conv.m_to.name); SetList(ZDOVars.s_processed, q);
    }
    public float GetFuel() => Zdo.GetFloat(ZDOVars.s_fuel);
    private void SetFuel(float fuel) => Zdo.Set(ZDOVars.s_fuel, fuel);
    private float GetBakeTimer() => Zdo.GetFloat(ZDOVars.s_bakeTimer);
    private void SetBakeTimer(float t) => Zdo.Set(ZDOVars.s_bakeTimer, t);

    private void RPC_AddOre(long sender, string name, bool effects)
    {
        if (!Owned || GetConversion(name) == null || GetQueueSize() >= m_maxOre) return;
        QueueOre(name, effects);
    }

    private void RPC_AddFuel(long sender)
    {
        if (Owned && GetFuel() <= m_maxFuel - 1) SetFuel(GetFuel() + 1f);
    }

    // Hands out everything smelted so far, one drop per product.
    private void RPC_EmptyProcessed(long sender)
    {
        if (!Owned) return;
        foreach (var g in List(ZDOVars.s_processed).GroupBy(n => n))
        {
            var prefab = Prefab(g.Key);
            if (prefab) Drop(prefab, g.Count(), m_outputPoint, transform);
        }
        SetList(ZDOVars.s_processed, new List<string>());
    }

    private void UpdateSmelter()
    {
        if (!Owned) return;
        double dt = Elapsed(ZDOVars.s_startTime);
        float power = m_windmill ? m_windmill.GetPowerOutput() : 1f;
        if ((m_requiresRoof && !m_haveRoof) || m_blockedSmoke || power <= 0f) return;
        float t = GetBakeTimer() + (float)dt * power;
        while (GetQueueSize() > 0 && t >= m_secPerProduct && (m_maxFuel <= 0 || GetFuel() >= m_fuelPerProduct))
        {
            string ore = GetQueuedOre();
            RemoveOneOre();
            if (m_maxFuel > 0) SetFuel(GetFuel() - m_fuelPerProduct);
            t -= m_secPerProduct;
            QueueProcessed(ore);
        }
        SetBakeTimer(GetQueueSize() > 0 ? t : 0f);
    }
}

public class Fermenter : Machine
{
    public enum Status { Empty, Fermenting, Exposed, Ready }

    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
        public int m_producedItems = 6;
    }

    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    public float m_fermentationDuration = 2400f;
    public Transform m_outputPoint;
    // Shelter is not simulated here: the host sets it.
    public bool m_exposed;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_nview.Register<int, bool>("RPC_AddItem", RPC_AddItem);
        m_nview.Register("RPC_Tap", RPC_Tap);
    }

    private ItemConversion Current()
    {
        int content = Zdo.GetInt(ZDOVars.s_content);
        return m_conversion.FirstOrDefault(c => c.m_from && c.m_from.name.GetStableHashCode() == content);
    }

    // Seconds since the batch went in.
    private double GetFermentationTime()
    {
        long start = Zdo.GetLong(ZDOVars.s_startTime);
        return start == 0L ? 0.0 : (ZNet.instance.GetTime().Ticks - start) / (double)TimeSpan.TicksPerSecond;
    }

    public Status GetStatus()
    {
        if (Zdo.GetInt(ZDOVars.s_content) == 0) return Status.Empty;
        if (m_exposed) return Status.Exposed;
        return GetFermentationTime() >= m_fermentationDuration ? Status.Ready : Status.Fermenting;
    }

    private void RPC_AddItem(long sender, int hash, bool effects)
    {
        if (!Owned || GetStatus() != Status.Empty || !m_conversion.Any(c => c.m_from && c.m_from.name.GetStableHashCode() == hash)) return;
        Zdo.Set(ZDOVars.s_content, hash);
        Zdo.Set(ZDOVars.s_startTime, ZNet.instance.GetTime().Ticks);
    }

    private void RPC_Tap(long sender)
    {
        if (!Owned || GetStatus() != Status.Ready) return;
        var conv = Current();
        if (conv != null && conv.m_to) Drop(conv.m_to, conv.m_producedItems, m_outputPoint, transform);
        Zdo.Set(ZDOVars.s_content, 0);
        Zdo.Set(ZDOVars.s_startTime, 0L);
    }
}

public class CookingStation : Machine
{
    public enum Status { NotDone, Done, Burnt }

    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
        public float m_cookTime = 10f;
    }

    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    public GameObject m_overCookedItem;
    public bool m_useFuel;
    public ItemDrop m_fuelItem;
    public int m_maxFuel = 10;
    public int m_secPerFuel = 5000;
    public Transform[] m_slots = new Transform[3];
    public Transform m_spawnPoint;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_nview.Register<string, bool>("RPC_AddItem", RPC_AddItem);
        m_nview.Register("RPC_AddFuel", RPC_AddFuel);
        m_nview.Register<Vector3, int>("RPC_RemoveDoneItem", RPC_RemoveDoneItem);
        InvokeRepeating("UpdateCooking", 1f, 1f);
    }

    public float GetFuel() => Zdo.GetFloat(ZDOVars.s_fuel);
    private void SetFuel(float fuel) => Zdo.Set(ZDOVars.s_fuel, fuel);

    private void GetSlot(int slot, out string itemName, out float cookedTime, out Status status, out bool allowBurnt)
    {
        itemName = Zdo.GetString("slot" + slot, "");
        cookedTime = Zdo.GetFloat("slot" + slot + "_time");
        status = (Status)Zdo.GetInt("slot" + slot + "_status");
        allowBurnt = Zdo.GetInt("slot" + slot + "_burnt") == 1;
    }

    private void SetSlot(int slot, string itemName, float cookedTime, Status status, bool allowBurnt, long addedTicks)
    {
        Zdo.Set("slot" + slot, itemName);
        Zdo.Set("slot" + slot + "_time", cookedTime);
        Zdo.Set("slot" + slot + "_status", (int)status);
        Zdo.Set("slot" + slot + "_burnt", allowBurnt ? 1 : 0);
    }

    private ItemConversion GetItemConversion(string itemName) => m_conversion.FirstOrDefault(c => c.m_from && c.m_from.name == itemName);

    public int GetFreeSlot()
    {
        for (int i = 0; i < m_slots.Length; i++)
        {
            GetSlot(i, out string item, out _, out _, out _);
            if (item == "") return i;
        }
        return -1;
    }

    public bool HaveDoneItem()
    {
        for (int i = 0; i < m_slots.Length; i++)
        {
            GetSlot(i, out string item, out _, out Status status, out _);
            if (item != "" && status != Status.NotDone) return true;
        }
        return false;
    }

    private void RPC_AddItem(long sender, string itemName, bool effects)
    {
        int slot = GetFreeSlot();
        if (!Owned || slot < 0 || GetItemConversion(itemName) == null) return;
        SetSlot(slot, itemName, 0f, Status.NotDone, false, ZNet.instance.GetTime().Ticks);
    }

    private void RPC_AddFuel(long sender)
    {
        if (Owned && GetFuel() <= m_maxFuel - 1) SetFuel(GetFuel() + 1f);
    }

    // Takes the first finished item off its slot and hands it out.
    private void RPC_RemoveDoneItem(long sender, Vector3 userPoint, int amount)
    {
        if (!Owned) return;
        for (int i = 0; i < m_slots.Length; i++)
        {
            GetSlot(i, out string item, out _, out Status status, out _);
            if (item == "" || status == Status.NotDone) continue;
            var prefab = Prefab(item);
            if (prefab) Drop(prefab, amount, m_spawnPoint, transform);
            SetSlot(i, "", 0f, Status.NotDone, false, 0L);
            return;
        }
    }

    // Cooks every slot for the time since the last update, as long as there is fuel for it.
    private void UpdateCooking()
    {
        if (!Owned) return;
        float dt = (float)Elapsed(ZDOVars.s_startTime);
        if (m_useFuel)
        {
            dt = Mathf.Min(dt, GetFuel() * m_secPerFuel);
            SetFuel(Mathf.Max(0f, GetFuel() - dt / m_secPerFuel));
        }
        if (dt <= 0f) return;
        for (int i = 0; i < m_slots.Length; i++)
        {
            GetSlot(i, out string item, out float time, out Status status, out bool allowBurnt);
            if (item == "" || status != Status.NotDone) continue;
            var conv = GetItemConversion(item);
            time += dt;
            if (conv != null && conv.m_to && time >= conv.m_cookTime) SetSlot(i, conv.m_to.name, time, Status.Done, allowBurnt, 0L);
            else SetSlot(i, item, time, status, allowBurnt, 0L);
        }
    }
}

public class Beehive : Machine
{
    public ItemDrop m_honeyItem;
    public float m_secPerUnit = 1200f;
    public int m_maxHoney = 4;
    public Transform m_spawnPoint;
    // Biomes are not simulated here: the host says whether bees thrive where the hive stands.
    public bool m_goodBiome = true;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_nview.Register("RPC_Extract", RPC_Extract);
        InvokeRepeating("UpdateBees", 1f, 1f);
    }

    public int GetHoneyLevel() => Level;
    private void IncreseLevel(int i) => AddLevel(i, m_maxHoney);
    private bool CheckBiome() => m_goodBiome;
    // Bees need open air: no solid thing right on top of the hive.
    private bool HaveFreeSpace() => !Physics.CheckSphere(transform.position + Vector3.up * 1.5f, 0.5f, LayerMask.GetMask("piece", "static_solid"));

    private void RPC_Extract(long caller) => Extract(m_honeyItem, m_spawnPoint);

    private void UpdateBees()
    {
        if (!Owned) return;
        float dt = (float)Elapsed(ZDOVars.s_lastTime);
        if (!CheckBiome() || !HaveFreeSpace()) return;
        float product = Zdo.GetFloat(ZDOVars.s_product) + dt;
        for (; product >= m_secPerUnit; product -= m_secPerUnit) IncreseLevel(1);
        Zdo.Set(ZDOVars.s_product, product);
    }
}

public class SapCollector : Machine
{
    public ItemDrop m_spawnItem;
    public float m_secPerUnit = 60f;
    public int m_maxLevel = 10;
    public Transform m_spawnPoint;
    private ResourceRoot m_root;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_nview.Register("RPC_Extract", RPC_Extract);
        InvokeRepeating("UpdateTick", 1f, 1f);
    }

    public int GetLevel() => Level;
    private void IncreseLevel(int i) => AddLevel(i, m_maxLevel);

    // The root it taps is the one it was built on.
    private ResourceRoot FindRoot() =>
        Physics.OverlapSphere(transform.position, 1f).Select(c => c.GetComponentInParent<ResourceRoot>()).FirstOrDefault(r => r != null);

    private void RPC_Extract(long caller) => Extract(m_spawnItem, m_spawnPoint);

    private void UpdateTick()
    {
        if (!Owned) return;
        float dt = (float)Elapsed(ZDOVars.s_lastTime);
        if (m_root == null) m_root = FindRoot();
        if (m_root == null) return;
        float product = Zdo.GetFloat(ZDOVars.s_product) + dt;
        for (; product >= m_secPerUnit && GetLevel() < m_maxLevel && m_root.CanDrain(1f); product -= m_secPerUnit)
        {
            m_root.Drain(1f);
            IncreseLevel(1);
        }
        Zdo.Set(ZDOVars.s_product, GetLevel() < m_maxLevel && m_root.CanDrain(1f) ? product : 0f);
    }
}

// A root that holds sap; what is drained is gone.
public class ResourceRoot : MonoBehaviour
{
    public float m_maxLevel = 100f;
    private float m_level = -1f;

    public float GetLevel() => m_level < 0f ? m_maxLevel : m_level;
    public bool CanDrain(float amount) => GetLevel() >= amount;

    public bool Drain(float amount)
    {
        if (!CanDrain(amount)) return false;
        m_level = GetLevel() - amount;
        return true;
    }
}

// Turns with the wind: its power is the wind's strength.
public class Windmill : MonoBehaviour
{
    public float GetPowerOutput() => EnvMan.instance != null ? Mathf.Clamp01(EnvMan.instance.GetWindIntensity()) : 0f;
}
