/*
 * Rearranges and moves the local player's items. Sort and SortChest merge partial stacks of the
 * same name, quality, variant and world level, then order items by type, localized name, falling
 * quality and falling stack size. Sort places the movable backpack items into free main-grid
 * cells. SortChest lays the open chest's items out from the top-left corner. Pull and Store move
 * stackable items between the player and nearby chests through Logistics, and both must first pass
 * Check. Sort, SortChest and Pull change the item list directly through the m_inventory field,
 * then raise the inventory's change notification through Changed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace BelveRix
{
    // One-click inventory actions:
    //   - Sort: merges stacks and re-arranges the backpack into item type / name / quality order.
    //   - Sort chest: the same for the open chest, if this client owns it.
    //   - Pull: tops up every stackable material from nearby chests.
    //   - Store: puts stacks you carry into nearby chests that already hold them.
    // Pull and Store need the server's permission and step aside for Path of Valheiman.

    public static class InvActions
    {
        /// <summary>
        /// Looked up once by reflection and left null if Inventory has no method of that name;
        /// Changed then does nothing.
        /// </summary>
        private static readonly MethodInfo mChanged = AccessTools.Method(typeof(Inventory), "Changed");

        // Fire the inventory's change notification.
        // Some game builds take two arguments; others take none.
        private static void Changed(Inventory inv)
        {
            try
            {
                // The argument list follows the found method's parameter count: two parameters get
                // false, false, and any other count gets none. Any exception goes to
                // RhSafe.Swallowed instead of reaching the caller.
                mChanged?.Invoke(inv,
                    mChanged.GetParameters().Length == 2 ? new object[] { false, false } : Array.Empty<object>());
            }
            catch (Exception e) { RhSafe.Swallowed(e); }
        }

        /// <summary>
        /// A direct handle on the inventory's backing item list. Stack sizes and grid positions are
        /// edited through it without the inventory's own add and remove methods, so callers raise
        /// Changed afterwards.
        /// </summary>
        private static readonly AccessTools.FieldRef<Inventory, List<ItemDrop.ItemData>> Items =
            RhSafe.FieldRef<Inventory, List<ItemDrop.ItemData>>("m_inventory");

        /// <summary>
        /// Decides what Sort may re-place and Store may hand over. An item that fails any of the
        /// three tests keeps its slot.
        /// </summary>
        private static bool Movable(Player p, ItemDrop.ItemData it) =>
            // Backpack rows only (the top row stays), main grid only, never equipped items.
            it.m_gridPos.y >= 1 && Bag.IsMain(it.m_gridPos.x, it.m_gridPos.y) && !p.IsItemEquiped(it);

        // Stackable items without quality levels.
        private static bool Material(ItemDrop.ItemData it) =>
            it.m_shared.m_maxStackSize > 1 && it.m_shared.m_maxQuality <= 1;

        // ---- sort ----

        public static void Sort()
        {
            Player p = Player.m_localPlayer;
            if (p == null) return;

            try
            {
                Inventory inv = p.GetInventory();
                List<ItemDrop.ItemData> all = Items(inv);
                // Only these items are merged and re-placed. Everything else in all keeps its
                // position and later counts as an occupied cell.
                List<ItemDrop.ItemData> mine = all.Where(i => Movable(p, i)).ToList();

                // Merge partial stacks first.
                foreach (var run in mine.Where(i => i.m_shared.m_maxStackSize > 1)
                                        .GroupBy(i => (i.m_shared.m_name, i.m_quality, i.m_variant, i.m_worldLevel)).ToList())
                {
                    // The group's combined count is poured back into its stacks in list order,
                    // filling each one to the maximum. Example: stacks of 30, 50 and 20 with a
                    // maximum of 50 give a total of 100, so they become 50, 50 and 0.
                    int total = run.Sum(i => i.m_stack);
                    int per = run.First().m_shared.m_maxStackSize;
                    foreach (ItemDrop.ItemData it in run)
                    {
                        it.m_stack = Mathf.Min(per, total);
                        total -= it.m_stack;
                        // Stacks left at 0 are taken out of both lists, so they are neither placed
                        // nor kept in the inventory.
                        if (it.m_stack <= 0) { all.Remove(it); mine.Remove(it); }
                    }
                }

                // Order is item type ascending, then display name in the current culture, then
                // higher quality first, then larger stack first. Two stacks of one item at quality
                // 3 and 1 end with the quality 3 stack earlier.
                mine.Sort((a, b) =>
                {
                    int c = ((int)a.m_shared.m_itemType).CompareTo((int)b.m_shared.m_itemType);
                    if (c == 0) c = string.Compare(Localization.instance.Localize(a.m_shared.m_name),
                                                  Localization.instance.Localize(b.m_shared.m_name),
                                                  StringComparison.CurrentCulture);
                    if (c == 0) c = b.m_quality.CompareTo(a.m_quality);
                    return c == 0 ? b.m_stack.CompareTo(a.m_stack) : c;
                });

                // Cells held by items that stay in place. The placement loop skips them, so a
                // moved item never lands on one.
                var others = new HashSet<Vector2i>(all.Where(i => !mine.Contains(i)).Select(i => i.m_gridPos));
                int width = inv.GetWidth();
                int idx = 0;
                // Walks the rows from Bag.Rows left to right, skipping row 0 and cells outside the
                // main grid. Each free cell goes to the next sorted item until the list runs out.
                foreach (int y in Bag.Rows(inv))
                {
                    for (int x = 0; x < width && idx < mine.Count && y >= 1; x++)
                        if (Bag.IsMain(x, y) && !others.Contains(new Vector2i(x, y)))
                            mine[idx++].m_gridPos = new Vector2i(x, y);
                }

                Changed(inv);
            }
            catch (Exception e) { Plugin.Log.LogWarning($"Sort: {e.Message}"); }
        }

        // ---- sort a chest's own inventory ----

        private static readonly AccessTools.FieldRef<InventoryGui, Container> OpenContainer =
            RhSafe.FieldRef<InventoryGui, Container>("m_currentContainer");

        /// <summary>
        /// Works on the container open in the inventory screen. It does nothing when the master
        /// switch is off or no valid networked container is open.
        /// </summary>
        public static void SortChest()
        {
            Player p = Player.m_localPlayer;
            InventoryGui gui = InventoryGui.instance;
            if (p == null || gui == null || !Qol.Master.Value) return;

            try
            {
                Container target = OpenContainer(gui);
                ZNetView znv = target != null ? target.GetComponent<ZNetView>() : null;
                if (target == null || znv == null || !znv.IsValid()) return;
                // Only the chest's owner rearranges it; anyone else gets a message instead.
                if (!znv.IsOwner()) { p.Message(MessageHud.MessageType.Center, "Someone else is using this chest"); return; }

                Inventory inv = target.GetInventory();
                List<ItemDrop.ItemData> its = Items(inv);

                // Merge stacks, then rebuild the chest in sorted order.
                foreach (var run in its.Where(i => i.m_shared.m_maxStackSize > 1)
                                       .GroupBy(i => (i.m_shared.m_name, i.m_quality, i.m_variant, i.m_worldLevel)).ToList())
                {
                    int total = run.Sum(i => i.m_stack);
                    int per = run.First().m_shared.m_maxStackSize;
                    // Same fill-in-order rule as Sort: the group total is spread over its stacks,
                    // and any stack left at 0 is dropped from the chest's list.
                    foreach (ItemDrop.ItemData it in run.ToList())
                    {
                        it.m_stack = Mathf.Min(per, total);
                        total -= it.m_stack;
                        if (it.m_stack <= 0) its.Remove(it);
                    }
                }
                List<ItemDrop.ItemData> list = its.ToList();
                list.Sort((a, b) =>
                {
                    int c = ((int)a.m_shared.m_itemType).CompareTo((int)b.m_shared.m_itemType);
                    if (c == 0) c = string.Compare(Localization.instance.Localize(a.m_shared.m_name),
                                                  Localization.instance.Localize(b.m_shared.m_name),
                                                  StringComparison.CurrentCulture);
                    if (c == 0) c = b.m_quality.CompareTo(a.m_quality);
                    return c == 0 ? b.m_stack.CompareTo(a.m_stack) : c;
                });
                int width = inv.GetWidth();
                // Places items row by row from the top-left corner with no gaps. With a width of
                // 8, the eleventh item (index 10) goes to column 2, row 1.
                for (int i = 0; i < list.Count; i++)
                    list[i].m_gridPos = new Vector2i(i % width, i / width);

                Changed(inv);
            }
            catch (Exception e) { Plugin.Log.LogWarning($"Chest sort: {e.Message}"); }
        }

        // ---- pull from chests ----

        public static void Pull()
        {
            Player p = Player.m_localPlayer;
            if (p == null || !Check(p)) return;

            try
            {
                Inventory inv = p.GetInventory();
                int took = 0;
                // Covers every stackable item without quality levels that the player carries,
                // whatever its slot and whether or not it is equipped.
                foreach (ItemDrop.ItemData it in Items(inv).Where(Material).ToList())
                {
                    // Only the gap to a full stack is asked for. A stack of 35 with a maximum of
                    // 50 asks Logistics.Take for 15 and adds whatever amount it reports taken.
                    int room = it.m_shared.m_maxStackSize - it.m_stack;
                    if (room <= 0) continue;
                    int got = Logistics.Take(it.m_shared.m_name, room, p.transform.position, Logistics.Range.Value);
                    if (got > 0) { it.m_stack += got; took += got; }
                }
                // Raised even when nothing was taken. The message below reports the total across
                // all stacks.
                Changed(inv);
                p.Message(MessageHud.MessageType.TopLeft, took > 0 ? $"Took {took} from nearby chests" : "Nothing to top up nearby");
            }
            catch (Exception e) { Plugin.Log.LogWarning($"Pull: {e.Message}"); }
        }

        // ---- store into chests ----

        public static void Store()
        {
            Player p = Player.m_localPlayer;
            if (p == null || !Check(p)) return;

            try
            {
                Inventory inv = p.GetInventory();
                int stored = 0;
                // The chest list is gathered once, before anything moves, and reused for every
                // item.
                List<Container> near = Logistics.Nearby(p.transform.position, Logistics.Range.Value);
                // A snapshot list, because RemoveItem changes the inventory while this loop runs.
                foreach (ItemDrop.ItemData it in Items(inv).Where(i => Movable(p, i) && i.m_shared.m_maxStackSize > 1).ToList())
                {
                    // Any nearby chest that already holds the item.
                    foreach (Container c in near)
                    {
                        Inventory ci = c.GetInventory();
                        // A chest is skipped unless it already holds something of that name. Once
                        // the carried stack is used up, the remaining chests are skipped too.
                        if (it.m_stack <= 0 || ci.CountItems(it.m_shared.m_name, -1, true) <= 0) continue;
                        // Capacity is the free space in existing stacks of the item plus one full
                        // stack per empty slot. Example: 10 free in stacks and 2 empty slots with
                        // a maximum of 50 give 110.
                        int room = ci.FindFreeStackSpace(it.m_shared.m_name, it.m_worldLevel) + ci.GetEmptySlots() * it.m_shared.m_maxStackSize;
                        int give = Mathf.Min(room, it.m_stack);
                        // The chest must be claimed through Logistics.Claim before it is written
                        // to. A chest that can't be claimed is passed over.
                        if (give <= 0 || !Logistics.Claim(c)) continue;
                        // A clone holding only the amount given is added. The carried stack
                        // shrinks by the same amount only when AddItem reports success.
                        ItemDrop.ItemData part = it.Clone(); part.m_stack = give;
                        if (ci.AddItem(part)) { inv.RemoveItem(it, give); stored += give; }
                    }
                }
                // Chest contents changed, so the cached nearby counts used for crafting and
                // building are rebuilt on their next read.
                Logistics.Invalidate();
                p.Message(MessageHud.MessageType.TopLeft, stored > 0 ? $"Stored {stored} in nearby chests" : "No nearby chest holds those items");
            }
            catch (Exception e) { Plugin.Log.LogWarning($"Store: {e.Message}"); }
        }

        // Whether pull / store are allowed; otherwise tells the player why not.
        private static bool Check(Player p)
        {
            // When blocked, the message gives the first reason in this order: master switch off,
            // then server setting off, otherwise the handover.
            if (Logistics.PullStoreOn) return true;
            p.Message(MessageHud.MessageType.Center,
                !Qol.Master.Value ? "BelveRix is switched off"
                : !Logistics.ServerPullStore.Value ? "The server has turned this off"
                : "Path of Valheiman handles this (its quick stack)");
            return false;
        }
    }
}
