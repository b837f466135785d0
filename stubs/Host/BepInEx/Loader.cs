// Stand-in for the BepInEx mod loader (BepInEx, BepInEx.Logging, BepInEx.Bootstrap): a small
// working replacement. Paths.ConfigPath is set by the host; the Chainloader loads plug-in classes
// by their BepInPlugin attribute, registers them in PluginInfos and adds them as components.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            // A version string that does not parse throws here, while BepInEx's attribute leaves
            // Version null.
            this.Version = System.Version.Parse(Version);
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public string DependencyGUID { get; }
        public BepInDependency(string DependencyGUID) { this.DependencyGUID = DependencyGUID; }
    }

    public static class Paths
    {
        public static string ConfigPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
        public string Location { get; internal set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public PluginInfo Info { get; }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            var meta = GetType().GetCustomAttribute<BepInPlugin>();
            Info = new PluginInfo { Metadata = meta, Instance = this, Location = GetType().Assembly.Location };
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), false);
            Logger = new ManualLogSource(meta.Name);
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
        public static GameObject ManagerObject { get; private set; }

        // Loads every plug-in class of the assembly, as the loader does for a dll in plugins/.
        public static List<BaseUnityPlugin> Load(Assembly assembly) =>
            assembly.GetTypes().Where(t => t.GetCustomAttribute<BepInPlugin>() != null && !t.IsAbstract)
                .Select(LoadPlugin).ToList();

        public static BaseUnityPlugin LoadPlugin(Type type)
        {
            var meta = type.GetCustomAttribute<BepInPlugin>();
            if (meta == null) throw new ArgumentException(type + " has no BepInPlugin attribute");
            if (PluginInfos.TryGetValue(meta.GUID, out var known)) return known.Instance;
            var missing = type.GetCustomAttributes<BepInDependency>().Select(d => d.DependencyGUID)
                .Where(g => !PluginInfos.ContainsKey(g) && !Provided.Contains(g)).ToList();
            // A missing dependency aborts with an exception here, whereas BepInEx's chainloader
            // logs an error and skips that plug-in.
            if (missing.Count > 0)
                throw new InvalidOperationException($"{meta.Name} needs {string.Join(", ", missing)}");
            if (ManagerObject == null) ManagerObject = new GameObject("BepInEx_Manager");
            var info = new PluginInfo { Metadata = meta, Location = type.Assembly.Location };
            PluginInfos[meta.GUID] = info;
            info.Instance = (BaseUnityPlugin)ManagerObject.AddComponent(type);
            return info.Instance;
        }

        // Hard dependencies whose stand-ins live in the host itself (Jotunn, Runeheim Core).
        public static readonly HashSet<string> Provided = new HashSet<string> { "com.jotunn.jotunn", "welnelix.runeheimcore" };
    }
}

namespace BepInEx.Logging
{
    public enum LogLevel { Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32 }

    public class ManualLogSource
    {
        // Every line logged in this process, for the host to read.
        public static readonly List<(LogLevel level, string source, string text)> Lines = new List<(LogLevel, string, string)>();
        public static bool Echo = true;
        public string SourceName { get; }

        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public void Log(LogLevel level, object data)
        {
            lock (Lines) Lines.Add((level, SourceName, data?.ToString()));
            if (Echo) System.Console.WriteLine($"[{level,-7}:{SourceName,10}] {data}");
        }

        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }
}
