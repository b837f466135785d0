/*
 * Keeps a registry of storage containers and finds those the local player may draw from near a
 * point, nearest first. Containers are added when they wake, and destroyed ones are pruned lazily
 * during searches. Take walks that sorted list, claims each chest's network ownership, reloads its
 * inventory, and removes items until the amount is met, then invalidates logistics caches.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace BelveRix
{
    public static class Chests
    {
        /// <summary>
        /// Destroyed containers compare equal to null and are removed only when Nearby next scans
        /// the list.
        /// </summary>
        internal static readonly List<Container> All = new List<Container>();
        private static readonly AccessTools.FieldRef<Container, ZNetView> CView = RhSafe.FieldRef<Container, ZNetView>("m_nview");
        private static readonly AccessTools.FieldRef<Container, Piece> CPiece = RhSafe.FieldRef<Container, Piece>("m_piece");
        private static readonly MethodInfo CLoad = AccessTools.Method(typeof(Container), "Load");
        private static readonly AccessTools.FieldRef<InventoryGui, Container> Open = RhSafe.FieldRef<InventoryGui, Container>("m_currentContainer");

        // Tombstones pass through Awake too and aren't storage.
        [HarmonyPatch(typeof(Container), "Awake")]
        private static class ContainerAwake
        {
            private static void Postfix(Container __instance)
            {
                try { if (__instance != null && __instance.GetComponent<TombStone>() == null) All.Add(__instance); }
                catch (System.Exception e) { RhSafe.Swallowed(e); }
            }
        }

        public static ZNetView View(Container c) => c != null ? CView(c) : null;
        public static Piece PieceOf(Container c) => c != null ? CPiece(c) : null;

        public static Container Current => InventoryGui.instance != null && InventoryGui.instance.IsContainerOpen() ? Open(InventoryGui.instance) : null;

        /// <summary>
        /// Iterates backwards so that RemoveAt does not skip the next entry. The distance test is
        /// in 3D. An empty id set means no id filter. A null carts value falls back to the
        /// machine-carts setting.
        /// </summary>
        public static List<Container> Nearby(Vector3 pos, float range, ICollection<ZDOID> only = null, bool? carts = null)
        {
            var found = new List<Container>();
            var me = Player.m_localPlayer;
            if (me == null) return found;
            long pid = me.GetPlayerID();
            float range2 = range * range;
            for (int n = All.Count - 1; n >= 0; n--)
            {
                var c = All[n];
                if (c == null) { All.RemoveAt(n); continue; }
                if ((c.transform.position - pos).sqrMagnitude > range2) continue;
                var nv = CView(c);
                if (nv == null || !nv.IsValid()) continue;
                if (only != null && only.Count > 0 && !only.Contains(nv.GetZDO().m_uid)) continue;
                // Containers on carts and ships count only when asked; elsewhere only built pieces count.
                bool onStructure = c.GetComponentInParent<Vagon>() != null || c.GetComponentInParent<Ship>() != null;
                // Containers on a cart or ship are included only when carts are enabled; any other
                // container must belong to a built piece.
                if (onStructure ? !(carts ?? Qol.MachineCarts.Value) : CPiece(c) == null) continue;
                if (!MayUse(c, nv, pid)) continue;
                found.Add(c);
            }
            // Sorting by squared distance puts the nearest containers first, which is the order
            // Take drains them in.
            found.Sort((a, b) => ((a.transform.position - pos).sqrMagnitude).CompareTo((b.transform.position - pos).sqrMagnitude));
            return found;
        }

        private static bool MayUse(Container c, ZNetView nv, long pid)
        {
            // A container marked as in use is skipped unless it is the one this player has open.
            if (Current != c && nv.GetZDO().GetInt(ZDOVars.s_inUse, 0) == 1) return false;
            if (c.m_checkGuardStone && !PrivateArea.CheckAccess(c.transform.position, 0f, false)) return false;
            switch (c.m_privacy)
            {
                case Container.PrivacySetting.Private: { var p = CPiece(c); return p != null && p.GetCreator() == pid; }
                case Container.PrivacySetting.Public: return true;
                default: return false;
            }
        }

        /// <summary>
        /// Takes network ownership and reloads the inventory through the game's private Load, so
        /// the removal works on current contents. It returns false if ownership was not obtained,
        /// and Take then skips that chest.
        /// </summary>
        public static bool Claim(Container c)
        {
            var nv = CView(c);
            if (nv == null || !nv.IsValid()) return false;
            if (!nv.IsOwner()) nv.ClaimOwnership();
            try { CLoad?.Invoke(c, null); } catch (System.Exception e) { RhSafe.Swallowed(e); }
            return nv.IsOwner();
        }

        public static void Invalidate() => Logistics.Invalidate();

        /// <summary>
        /// Drains the nearest containers first until the amount is met. For example, asking for 10
        /// when the nearest chest has 4 and the next has 9 takes 4, then 6. It returns the count
        /// actually removed, which may be less than asked.
        /// </summary>
        public static int Take(string name, int amount, Vector3 pos, float range, ICollection<ZDOID> only = null, bool? carts = null)
        {
            int taken = 0;
            foreach (var c in Nearby(pos, range, only, carts))
            {
                if (taken >= amount) break;
                var inv = c.GetInventory();
                int have = inv.CountItems(name);
                if (have <= 0) continue;
                if (!Claim(c)) continue;
                int want = Mathf.Min(have, amount - taken);
                inv.RemoveItem(name, want);
                taken += want;
            }
            Invalidate();
            return taken;
        }
    }
}
