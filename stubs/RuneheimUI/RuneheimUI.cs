// Stand-in for the optional Runeheim UI mod, which BelveRix finds only by its GUID and type
// names: a plain stand-in with only the members BelveRix calls. Its plug-in binds the
// "Path of Valheiman" choices; InventorySlots and IconSkin answer from state the host sets.
using System.Collections.Generic;
using BepInEx;
using UnityEngine;

namespace RuneheimUI
{
    [BepInPlugin("welnelix.runeheimui", "Runeheim UI", "1.0.0")]
    public class RuneheimUIPlugin : BaseUnityPlugin
    {
        private void Awake()
        {
            // Which mod's version of each feature runs: "PathOfValheiman" or "RuneheimUI".
            foreach (string key in new[] { "Crafting from nearby chests", "Building from nearby chests",
                         "Moving items to and from nearby chests", "Freecam building" })
                Config.Bind("Path of Valheiman", key, "PathOfValheiman", "PathOfValheiman or RuneheimUI.");
        }
    }

    // The main bag: its rows in the order they fill, each Width cells wide.
    public static class InventorySlots
    {
        // Set by the host; the player bag, 8 x 4, by default.
        public static List<int> Rows = new List<int> { 0, 1, 2, 3 };
        public static int Width = 8;

        public static bool IsMain(int x, int y) => x >= 0 && x < Width && Rows.Contains(y);

        public static IEnumerable<int> MainRowOrder() => Rows;
    }

    // The theme's named art.
    public static class IconSkin
    {
        // Filled by the host.
        public static readonly Dictionary<string, Sprite> Art = new Dictionary<string, Sprite>();

        public static Sprite ThemeArt(string name) => Art.TryGetValue(name, out Sprite art) ? art : null;
    }
}
