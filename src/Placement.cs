/*
 * A Harmony prefix on the player's placement-ghost update zeroes the ghost piece's space
 * requirement and block radius before the game's update runs. This happens only for the local
 * player, and only while the master switch, the player option and the admin-only server option are
 * all on. Init must run first so the config entries exist.
 */
using BepInEx.Configuration;
using HarmonyLib;
using RuneheimCore;
using UnityEngine;

namespace BelveRix
{
    // Ghost pieces treat one another as solid, marking station additions and machines red.
    // Zero the local ghost's own requirements; the built piece's settings remain authoritative.
    public static class Placement
    {
        public static ConfigEntry<bool> CloseTogether, Server;

        /// <summary>
        /// Reads the player's private placement-ghost field.
        /// </summary>
        static readonly AccessTools.FieldRef<Player, GameObject> Ghost = RhSafe.FieldRef<Player, GameObject>("m_placementGhost");

        public static void Init(ConfigFile c)
        {
            CloseTogether = c.Bind("Placement", "Place machines close together", true,
                "No 'needs more space' when placing station upgrades and machines next to each other or near other pieces.");
            Server = c.Bind("Server", "Allow close placement", true, new ConfigDescription(
                "Server: players may place station upgrades and machines without the game's spacing rules.", null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
        }

        static bool Active => Qol.Master.Value && CloseTogether.Value && Server.Value;

        [HarmonyPatch(typeof(Player), "UpdatePlacementGhost")]
        static class NoSpacing
        {
            static void Prefix(Player __instance)
            {
                // Other players' ghosts are left alone.
                if (!Active || __instance != Player.m_localPlayer) return;
                try
                {
                    GameObject ghost = Ghost(__instance);
                    Piece p = ghost != null ? ghost.GetComponent<Piece>() : null;
                    if (p == null) return;
                    // Applied on every update, so a freshly created ghost is covered too.
                    p.m_spaceRequirement = 0f;
                    p.m_blockRadius = 0f;
                }
                catch (System.Exception e) { RhSafe.Swallowed(e); }
            }
        }
    }
}
