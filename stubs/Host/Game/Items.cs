// Stand-in for the game's items and storage (ItemDrop, Inventory, Container, ObjectDB, Game,
// TombStone, Vagon, Ship): an inventory stacks, counts, adds and removes; a chest keeps one;
// item drops are GameObjects with ItemDrop, ZNetView and a collider.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// ItemDrop.DropItem builds its object inactive, adds its components and a copy of the item with
/// the new stack, and only then activates it. As a result, Awake finds the ZNetView, and it looks
/// up a drop prefab in ObjectDB by the clone-stripped name only when the copy carries none.
/// Inventory is a width-by-height grid of item records. CanAddItem adds the free room on matching
/// partial stacks to the empty cells times the maximum stack size, and every add or remove ends by
/// raising m_onChanged. A Container builds its inventory from its own size in Awake and keeps its
/// in-use flag on its ZDO.
/// </summary>
public interface Hoverable
{
    string GetHoverText();
    string GetHoverName();
}

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_itemData.m_dropPrefab == null) m_itemData.m_dropPrefab = ObjectDB.instance?.GetItemPrefab(Utils.GetPrefabName(gameObject));
    }

    // A drop of amount of the item, lying in the world at position.
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        // The game instantiates the item's drop prefab here. This stub instead builds a bare
        // object with only a ZNetView, a sphere collider and ItemDrop, so its drops have no model
        // and no rigidbody and stay where they are put.
        var go = new GameObject((item.m_dropPrefab != null ? item.m_dropPrefab.name : item.m_shared.m_name) + "(Clone)");
        go.SetActive(false);
        go.layer = LayerMask.NameToLayer("item");
        go.transform.position = position;
        go.transform.rotation = rotation;
        go.AddComponent<ZNetView>();
        go.AddComponent<SphereCollider>().radius = 0.3f;
        var drop = go.AddComponent<ItemDrop>();
        drop.m_itemData = item.Clone();
        drop.m_itemData.m_stack = amount;
        go.SetActive(true);
        return drop;
    }

    public class ItemData
    {
        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public int m_quality = 1;
        public int m_variant;
        public int m_worldLevel;
        public bool m_equipped;
        public Vector2i m_gridPos;
        public GameObject m_dropPrefab;

        // The shared data stays shared, as it belongs to the item kind.
        public ItemData Clone() => (ItemData)MemberwiseClone();

        public Sprite GetIcon() =>
            m_shared.m_icons != null && m_shared.m_icons.Length > 0 ? m_shared.m_icons[Mathf.Clamp(m_variant, 0, m_shared.m_icons.Length - 1)] : null;
    }

    public enum ItemType
    {
        None, Material, Consumable, OneHandedWeapon, Bow, Shield, Helmet, Chest, Ammo, Customization,
        Legs, Hands, Trophy, TwoHandedWeapon, Torch, Misc, Shoulder, Utility, Tool, Fish,
    }

    public class SharedData
    {
        public string m_name = "";
        public ItemType m_itemType = ItemType.Material;
        public int m_maxStackSize = 1;
        public int m_maxQuality = 1;
        public bool m_teleportable = true;
        public int m_toolTier;
        public PieceTable m_buildPieces;
        public Sprite[] m_icons = new Sprite[0];
    }
}

public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    private readonly string m_name;
    private readonly int m_width, m_height;
    public Action m_onChanged;

    public Inventory(string name, Sprite bkg, int w, int h)
    {
        m_name = name;
        m_width = w;
        m_height = h;
    }

    public int GetWidth() => m_width;
    public int GetHeight() => m_height;
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public int NrOfItems() => m_inventory.Count;
    public int GetEmptySlots() => m_width * m_height - m_inventory.Count;
    public ItemDrop.ItemData GetItemAt(int x, int y) => m_inventory.FirstOrDefault(i => i.m_gridPos.x == x && i.m_gridPos.y == y);

    private void Changed() => m_onChanged?.Invoke();

    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true) =>
        m_inventory.Where(i => i.m_shared.m_name == name && (quality < 0 || i.m_quality == quality)).Sum(i => i.m_stack);

    // Free room on the stacks of this item that are not full.
    public int FindFreeStackSpace(string name, float worldLevel) =>
        m_inventory.Where(i => i.m_shared.m_name == name && i.m_worldLevel == (int)worldLevel)
            .Sum(i => Math.Max(0, i.m_shared.m_maxStackSize - i.m_stack));

    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1)
    {
        if (stack < 0) stack = item.m_stack;
        return FindFreeStackSpace(item.m_shared.m_name, item.m_worldLevel) + GetEmptySlots() * item.m_shared.m_maxStackSize >= stack;
    }

    private Vector2i? FreeSlot()
    {
        for (int y = 0; y < m_height; y++)
            for (int x = 0; x < m_width; x++)
                if (GetItemAt(x, y) == null) return new Vector2i(x, y);
        return null;
    }

    // Tops up the item's partial stacks first, then fills empty slots; nothing is added when it
    // does not all fit.
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (!CanAddItem(item)) return false;
        int left = item.m_stack;
        foreach (var s in m_inventory.Where(i => i.m_shared.m_name == item.m_shared.m_name && i.m_quality == item.m_quality && i.m_worldLevel == item.m_worldLevel))
        {
            int put = Math.Min(left, s.m_shared.m_maxStackSize - s.m_stack);
            if (put <= 0) continue;
            s.m_stack += put;
            left -= put;
        }
        while (left > 0)
        {
            var slot = FreeSlot();
            if (slot == null) break;
            var s = item.Clone();
            s.m_stack = Math.Min(left, item.m_shared.m_maxStackSize);
            s.m_gridPos = slot.Value;
            s.m_equipped = false;
            m_inventory.Add(s);
            left -= s.m_stack;
        }
        Changed();
        return true;
    }

    // Puts the item at a given cell, as the game does when loading or moving items.
    public bool AddItem(ItemDrop.ItemData item, Vector2i pos)
    {
        if (GetItemAt(pos.x, pos.y) != null || pos.x >= m_width || pos.y >= m_height) return false;
        item.m_gridPos = pos;
        m_inventory.Add(item);
        Changed();
        return true;
    }

    public void RemoveItem(string name, int amount, int itemQuality = -1, bool worldLevelBased = true)
    {
        foreach (var i in m_inventory.Where(i => i.m_shared.m_name == name && (itemQuality < 0 || i.m_quality == itemQuality))
                     .OrderBy(i => i.m_stack).ToList())
        {
            if (amount <= 0) break;
            int take = Math.Min(amount, i.m_stack);
            i.m_stack -= take;
            amount -= take;
            if (i.m_stack <= 0) m_inventory.Remove(i);
        }
        Changed();
    }

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item)) return false;
        item.m_stack -= amount;
        if (item.m_stack <= 0) m_inventory.Remove(item);
        Changed();
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item) => RemoveItem(item, item.m_stack);

    public bool IsTeleportable() => m_inventory.All(i => i.m_shared.m_teleportable);
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();

    private void Awake() { instance = this; }

    public GameObject GetItemPrefab(string name) => m_items.FirstOrDefault(i => i != null && i.name == name);
}

public class Game : MonoBehaviour
{
    public static int m_worldLevel;
}

public class Container : MonoBehaviour, Hoverable, Interactable
{
    public enum PrivacySetting { Private, Group, Public }

    public string m_name = "$piece_chest";
    public int m_width = 5;
    public int m_height = 2;
    public PrivacySetting m_privacy = PrivacySetting.Public;
    public bool m_checkGuardStone = true;
    private ZNetView m_nview;
    private Piece m_piece;
    private Inventory m_inventory;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_piece = GetComponent<Piece>();
        m_inventory = new Inventory(m_name, null, m_width, m_height);
    }

    public Inventory GetInventory() => m_inventory;

    // The inventory is kept in this process and is always current, so there is nothing to read back.
    private void Load() { }

    public bool IsInUse() => m_nview.IsValid() && m_nview.GetZDO().GetInt(ZDOVars.s_inUse) == 1;
    public void SetInUse(bool inUse) { if (m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_inUse, inUse ? 1 : 0); }

    public string GetHoverName() => m_name;

    public string GetHoverText()
    {
        if (m_checkGuardStone && !PrivateArea.CheckAccess(transform.position, 0f, false))
            return Localization.instance.Localize(m_name + "\n$piece_noaccess");
        string empty = m_inventory.NrOfItems() == 0 ? " ($piece_container_empty)" : "";
        return Localization.instance.Localize(m_name + empty + "\n[$KEY_Use] $piece_container_open");
    }

    private bool CheckAccess(long playerID) =>
        m_privacy == PrivacySetting.Public || (m_privacy == PrivacySetting.Private && m_piece != null && m_piece.GetCreator() == playerID);

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || !(user is Player p)) return false;
        if (!CheckAccess(p.GetPlayerID()) || (m_checkGuardStone && !PrivateArea.CheckAccess(transform.position, 0f, true)))
        {
            p.Message(MessageHud.MessageType.Center, "$msg_cantopen");
            return true;
        }
        if (IsInUse()) { p.Message(MessageHud.MessageType.Center, "$msg_inuse"); return true; }
        InventoryGui.instance?.Show(this);
        return true;
    }
}

public class TombStone : MonoBehaviour { }
public class Vagon : MonoBehaviour { }
public class Ship : MonoBehaviour { }
