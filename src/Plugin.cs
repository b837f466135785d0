using System.IO;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Utils;
using RuneheimCore;
using UnityEngine;

namespace BelveRix
{
    /// <summary>
    /// Core and Jotunn are hard dependencies. NotEnforced with no version strictness means Jotunn
    /// does not require clients and server to match.
    /// </summary>
    [BepInPlugin(Guid, ModName, Version)]
    [BepInDependency("welnelix.runeheimcore")]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [NetworkCompatibility(CompatibilityLevel.NotEnforced, VersionStrictness.None)]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "welnelix.belverix";
        public const string ModName = "BelveRix";
        public const string Version = "1.0.7";
        public static Plugin Instance;
        public static ManualLogSource Log;

        internal static readonly string Notice =
            "BelveRix (c) 2026 Welnelix. All rights reserved. Not open source; no reuse of this code, by hand or by AI, without permission.";

        private void Awake()
        {
            Instance = this;
            Log = Logger;

            // Checked before anything binds a setting, which would write the file.
            bool fresh = !File.Exists(Config.ConfigFilePath);
            Qol.Init(Config);
            Logistics.Init(Config);
            PovHandover.Init(Config);
            Placement.Init(Config);
            LootRule.Init(Config);
            SmokePass.Init(Config);
            Discoveries.Init(Config);

            // One-time carry-over: a player who ran Runeheim UI keeps the settings that belong
            // to the pieces BelveRix now offers. Runeheim Core keeps its own settings.
            if (fresh) Migrate.FromRuneheimUI(Config);

            QolSettings.Register(Config);
            // Applies every HarmonyPatch class in this assembly, including the placement prefix.
            new Harmony(Guid).PatchAll();
            gameObject.AddComponent<Discoveries>();
        }

        private void Update()
        {
            PovHandover.SyncOnce();

            // The hotkeys stay quiet while the player types in the console, chat or a text box.
            bool typing = (Console.instance != null && Console.IsVisible()) ||
                          (Chat.instance != null && Chat.instance.HasFocus()) ||
                          TextInput.IsVisible();
            // Receives the typing flag instead of being skipped, so it still runs every frame.
            Logistics.Tick(typing);

            // The inventory hotkeys need a local player.
            if (!typing && Player.m_localPlayer != null)
            {
                // The else-if chain allows at most one action per frame, with Sort checked first.
                if (RhKeys.Fired(Qol.SortKey)) InvActions.Sort();
                else if (RhKeys.Fired(Qol.PullKey)) InvActions.Pull();
                else if (RhKeys.Fired(Qol.StoreKey)) InvActions.Store();
            }

            Machines.Tick();
        }

        // Hides the game menu when it shows up within a frame of Escape closing a machine
        // window. Frame-counted, since game time stops while the game is paused.
        private void LateUpdate()
        {
            // Matches when Escape was handled in this frame or the previous one.
            if (Time.frameCount - MachineWindow.EscapeFrame <= 1 && Menu.IsVisible() &&
                Menu.instance != null)
                Menu.instance.Hide();
        }
    }
}
