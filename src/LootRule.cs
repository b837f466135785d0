using System;
using BepInEx.Configuration;
using HarmonyLib;

namespace BelveRix
{
    // Creatures drop loot only when a player (or a player's tamed creature)
    // killed them. Bosses always drop.

    public static class LootRule
    {
        public static ConfigEntry<bool> PlayerKillsOnly;
        private static readonly AccessTools.FieldRef<Character, HitData> LastHit =
            RhSafe.FieldRef<Character, HitData>("m_lastHit");

        public static void Init(ConfigFile c)
        {
            PlayerKillsOnly = c.Bind("Server", "Loot from player kills only", true,
                new ConfigDescription(
                    "Server: creatures drop loot only when a player (or a player's tamed creature) killed them. Bosses always drop.",
                    null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
        }

        // OnDeath arrives once the hit that killed is already in m_lastHit.
        [HarmonyPatch(typeof(Character), "OnDeath")]
        private static class NoStrayDrops
        {
            private static void Prefix(Character __instance)
            {
                // Checked before anything else, so with either switch off the game's drops are
                // untouched.
                if (!LootRule.PlayerKillsOnly.Value || !Qol.WorldRulesOn) return;
                try
                {
                    // Deaths of players and bosses are never affected.
                    if (__instance == null || __instance.IsPlayer() || __instance.IsBoss()) return;
                    // With no recorded hit or no attacker, the killer is null and drops are
                    // disabled.
                    Character killer = LastHit(__instance)?.GetAttacker();
                    if (killer != null && (killer.IsPlayer() || killer.IsTamed())) return;
                    // Runs before the drops are spawned, so nothing drops.
                    __instance.GetComponent<CharacterDrop>()?.SetDropsEnabled(false);
                }
                catch (Exception e) { RhSafe.Swallowed(e); }
            }
        }
    }
}
