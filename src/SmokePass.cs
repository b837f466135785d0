using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace BelveRix
{
    // Smoke rises through open structures (cage floors and walls, the carved darkwood divider,
    // iron gates, wood ladders and wood stairs) instead of collecting under them: a puff that
    // wakes near a listed piece stops colliding with that piece's colliders.
    public static class SmokePass
    {
        public static ConfigEntry<bool> On, Server;
        public static ConfigEntry<string> Pieces;

        /// <summary>
        /// How far from a new puff the listed pieces are looked for.
        /// </summary>
        private const float Reach = 10f;

        public static void Init(ConfigFile c)
        {
            On = c.Bind("Smoke", "Smoke passes through open structures", true,
                "Smoke rises through the structures listed below instead of collecting under them.");
            Pieces = c.Bind("Smoke", "Smoke passes through", "piece_cage_floor, piece_cage_wall, darkwood_divider_carved, iron_grate, wood_ladder, wood_stair",
                "Prefab names of the pieces smoke passes through, separated by commas.");
            Server = c.Bind("Server", "Allow smoke through structures", true, new ConfigDescription(
                "Server: smoke may pass through the listed open structures.", null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
        }

        /// <summary>
        /// All three must be on: the master switch, the player's choice, and the server permission.
        /// </summary>
        static bool Active => Qol.Master.Value && On.Value && Server.Value;

        /// <summary>
        /// The listed prefab names. Blank entries from stray commas are skipped.
        /// </summary>
        static HashSet<string> Listed() =>
            new HashSet<string>(Pieces.Value.Split(',').Select(n => n.Trim()).Where(n => n.Length > 0));

        [HarmonyPatch(typeof(Smoke), "Awake")]
        static class Puff
        {
            static void Postfix(Smoke __instance)
            {
                if (!Active) return;
                try
                {
                    Collider own = __instance.GetComponent<Collider>();
                    if (own == null) return;
                    HashSet<string> listed = Listed();
                    foreach (Collider c in Physics.OverlapSphere(__instance.transform.position, Reach))
                    {
                        Piece p = c.GetComponentInParent<Piece>();
                        if (p != null && listed.Contains(Utils.GetPrefabName(p.gameObject))) Physics.IgnoreCollision(own, c);
                    }
                }
                catch (Exception e) { RhSafe.Swallowed(e); }
            }
        }
    }
}
