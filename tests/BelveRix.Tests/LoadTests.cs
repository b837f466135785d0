/*
 * Checks plugin startup against the written config file, Harmony's patch registry, the settings
 * page list and the log.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using BelveRix;
using HarmonyLib;
using UnityEngine;
using Xunit;

public class LoadTests : HostTest
{
    // J01: Awake binds every setting into the file, applies every patch class, registers the
    // page and adds Discoveries; frames then run without a warning.
    [Fact]
    public void AwakeLoadsEverything()
    {
        string text = File.ReadAllText(Path.Combine(Paths.ConfigPath, "welnelix.belverix.cfg"));
        // 40 entries, each written to the file as its key followed by " = ".
        Assert.Equal(40, Plugin.Config.Count());
        foreach (var kv in Plugin.Config) Assert.Contains(kv.Key.Key + " = ", text);

        var patchClasses = typeof(Plugin).Assembly.GetTypes().Where(t => t.GetCustomAttributes<HarmonyPatch>().Any()).ToList();
        var owners = Harmony.GetAllPatchedMethods().SelectMany(m =>
        {
            var p = Harmony.GetPatchInfo(m);
            return p.Prefixes.Concat(p.Postfixes).Concat(p.Finalizers).Select(x => x.PatchMethod.DeclaringType);
        }).ToHashSet();
        // Every type carrying a HarmonyPatch attribute must own at least one applied prefix,
        // postfix or finalizer.
        Assert.All(patchClasses, t => Assert.Contains(t, owners));

        Assert.Contains(RuneheimCore.RhSettings.Pages, p => p.Id == "rq_qol" && p.Title == "BelveRix" && p.Group == "Mods" && p.Order == 105);
        Assert.NotNull(Plugin.GetComponent<Discoveries>());
        PlayerLoop.Frames(20);
        // BepInEx log levels get less severe as values rise, so this rejects any warning, error or
        // fatal line logged over 20 frames.
        Assert.DoesNotContain(ManualLogSource.Lines, l => l.level <= LogLevel.Warning);
    }
}
