// Stand-in for the optional Path of Valheiman mod, which BelveRix finds only by its GUID and its
// API type's name: a plain stand-in with only the members BelveRix calls. Stats.Has answers from
// the skill tree nodes the host has unlocked.
using System.Collections.Generic;
using BepInEx;

namespace Valheiman
{
    [BepInPlugin("prirazo.pathofvalheiman", "Path of Valheiman", "1.0.0")]
    public class PathOfValheimanPlugin : BaseUnityPlugin
    {
    }
}

namespace Valheiman.Api
{
    public static class Stats
    {
        // The unlocked nodes, set by the host.
        public static readonly HashSet<string> Unlocked = new HashSet<string>();

        public static bool Has(string stat) => Unlocked.Contains(stat);
    }
}
