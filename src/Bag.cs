/*
 * Decides which inventory cells count as the main bag. Look runs once and binds Runeheim UI's
 * InventorySlots.IsMain and MainRowOrder by reflection. IsMain and Rows call Look first and use
 * their own delegate when it was found. Otherwise they fall back to rows 0 through Last: row 3
 * when Path of Valheiman is present, else the inventory's last row.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;

namespace BelveRix
{
    // The main bag rows: Runeheim UI's own answer when it is there, otherwise the whole
    // inventory (the first four rows beside Path of Valheiman).
    public static class Bag
    {
        private static bool looked;
        private static Func<int, int, bool> uiIsMain;
        private static Func<IEnumerable<int>> uiRows;

        private static void Look()
        {
            // The reflection lookup happens once per session, and a missing type or method leaves
            // its delegate null from then on.
            if (looked) return;
            looked = true;
            try
            {
                var t = AccessTools.TypeByName("RuneheimUI.InventorySlots");
                var isMain = t != null ? AccessTools.Method(t, "IsMain", new[] { typeof(int), typeof(int) }) : null;
                var rows = t != null ? AccessTools.Method(t, "MainRowOrder", Type.EmptyTypes) : null;
                if (isMain != null) uiIsMain = (Func<int, int, bool>)Delegate.CreateDelegate(typeof(Func<int, int, bool>), isMain);
                if (rows != null) uiRows = (Func<IEnumerable<int>>)Delegate.CreateDelegate(typeof(Func<IEnumerable<int>>), rows);
            }
            catch
            {
                // A failed bind clears both delegates, so one half of Runeheim UI's answer is
                // never used without the other.
                uiIsMain = null;
                uiRows = null;
            }
        }

        private static int Last(Inventory inv)
        {
            return !PovHandover.PovPresent ? inv.GetHeight() - 1 : 3;
        }

        public static bool IsMain(int x, int y)
        {
            Look();
            if (uiIsMain != null) return uiIsMain(x, y);
            Inventory inv = Player.m_localPlayer?.GetInventory();
            // Example: in an 8-wide inventory without Path of Valheiman, (8, 0) is rejected
            // because x must be below the width.
            return inv != null && x >= 0 && x < inv.GetWidth() && y >= 0 && y <= Last(inv);
        }

        public static IEnumerable<int> Rows(Inventory inv)
        {
            Look();
            if (uiRows != null)
            {
                foreach (int row in uiRows()) yield return row;
            }
            else
            {
                for (int y = 0; y <= Last(inv); y++) yield return y;
            }
        }
    }
}
