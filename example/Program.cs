// The start: the host's part only. Points the config folder somewhere, enters a world with a
// local player, loads BelveRix through the Chainloader as BepInEx would (after the optional
// stand-in mods, with --with-mods), runs frames and prints what was logged.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using UnityEngine;

static class Program
{
    static int Main(string[] args)
    {
        int at = Array.IndexOf(args, "--config");
        Paths.ConfigPath = Path.GetFullPath(at >= 0 && at + 1 < args.Length ? args[at + 1] : Path.Combine(Path.GetTempPath(), "belverix-example", "config"));
        Directory.CreateDirectory(Paths.ConfigPath);
        System.Console.WriteLine("Config folder: " + Paths.ConfigPath);

        HostWorld.Start();
        HostWorld.SpawnPlayer("Ragna");
        // The optional mods, installed only when asked, before BelveRix first looks for them.
        // Loaded by name, so without the flag neither assembly enters the process.
        if (args.Contains("--with-mods"))
            foreach (string mod in new[] { "PathOfValheiman", "RuneheimUI" })
                Chainloader.Load(Assembly.Load(new AssemblyName(mod)));
        Chainloader.LoadPlugin(typeof(BelveRix.Plugin));
        PlayerLoop.Frames(60);

        var problems = ManualLogSource.Lines.Count(l => l.level <= LogLevel.Warning);
        System.Console.WriteLine($"Loaded: {string.Join(", ", Chainloader.PluginInfos.Values.Select(p => p.Metadata.Name + " " + p.Metadata.Version))}");
        System.Console.WriteLine($"Patched methods: {HarmonyLib.Harmony.GetAllPatchedMethods().Count()}");
        System.Console.WriteLine($"Settings file: {Path.Combine(Paths.ConfigPath, BelveRix.Plugin.Guid + ".cfg")}");
        System.Console.WriteLine($"Log: {ManualLogSource.Lines.Count} lines, {problems} warnings or errors");
        return problems == 0 ? 0 : 1;
    }
}
