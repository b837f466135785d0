// The host's side of the game stand-in: lays out a small world as the game would on loading
// one (its managers, the local player, item prefabs, pieces and machines). Not part of the game's
// API; the example and the tests use it to set the scene.
using System;
using UnityEngine;

public static class HostWorld
{
    public static GameObject Main { get; private set; }

    // The game's managers, on one object, as on entering a world.
    public static void Start(string worldName = "world")
    {
        if (Main) return;
        Main = new GameObject("_GameMain");
        Main.AddComponent<ZNet>().m_worldName = worldName;
        foreach (var t in new[] { typeof(ZoneSystem), typeof(ObjectDB), typeof(EnvMan), typeof(DLCMan), typeof(Minimap), typeof(Hud),
                     typeof(InventoryGui), typeof(Menu), typeof(Console), typeof(Chat), typeof(TextInput) })
            Main.AddComponent(t);
        new GameObject("Main Camera").AddComponent<GameCamera>();
    }

    public static Player SpawnPlayer(string name = "Player", long id = 1, Vector3 position = default, bool local = true)
    {
        var player = Spawn<Player>(name, position, p => { p.m_playerName = name; p.m_playerID = id; }, "character", net: true);
        player.gameObject.AddComponent<PlayerController>();
        if (local)
        {
            Player.m_localPlayer = player;
            player.OnSpawned();
        }
        return player;
    }

    // An item kind: its prefab is registered in ObjectDB under its prefab name.
    public static ItemDrop Item(string prefab, string sharedName, int maxStack = 50, ItemDrop.ItemType type = ItemDrop.ItemType.Material,
        bool teleportable = true, Action<ItemDrop.SharedData> setup = null)
    {
        var known = ObjectDB.instance.GetItemPrefab(prefab);
        if (known) return known.GetComponent<ItemDrop>();
        var go = new GameObject(prefab);
        go.SetActive(false);
        var drop = go.AddComponent<ItemDrop>();
        drop.m_itemData.m_shared = new ItemDrop.SharedData { m_name = sharedName, m_maxStackSize = maxStack, m_itemType = type, m_teleportable = teleportable };
        drop.m_itemData.m_dropPrefab = go;
        setup?.Invoke(drop.m_itemData.m_shared);
        ObjectDB.instance.m_items.Add(go);
        return drop;
    }

    // A stack of an item kind, not yet in any inventory.
    public static ItemDrop.ItemData Stack(ItemDrop prefab, int amount)
    {
        var item = prefab.m_itemData.Clone();
        item.m_stack = amount;
        return item;
    }

    // A networked object with a collider and component T, set up before it wakes, as a prefab
    // would be.
    public static T Spawn<T>(string name, Vector3 position, Action<T> setup = null, string layer = "piece", bool net = true, float radius = 0.5f)
        where T : Component
    {
        var go = new GameObject(name);
        go.SetActive(false);
        go.layer = LayerMask.NameToLayer(layer);
        go.transform.position = position;
        if (net) go.AddComponent<ZNetView>();
        if (radius > 0f) go.AddComponent<SphereCollider>().radius = radius;
        var c = go.AddComponent<T>();
        setup?.Invoke(c);
        go.SetActive(true);
        return c;
    }

    // A built chest: a piece made by the given player, holding a container.
    public static Container Chest(Vector3 position, long creator = 1, Action<Container> setup = null) =>
        Spawn<Container>("piece_chest_wood", position, c =>
        {
            c.gameObject.AddComponent<Piece>().SetCreator(creator);
            setup?.Invoke(c);
        });

    // A child transform, as a machine's output or spawn point.
    public static Transform Point(Component owner, Vector3 local)
    {
        var go = new GameObject("point");
        go.transform.SetParent(owner.transform, false);
        go.transform.localPosition = local;
        return go.transform;
    }
}
