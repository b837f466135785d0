// Stand-in for the Jotunn mod library (Jotunn, Jotunn.Utils, Jotunn.Managers, the global
// ConfigurationManagerAttributes): GUIManager builds real GameObject trees; there are no
// clients, so SynchronizationManager only records which admin-only settings it would push.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.UI;

public class ConfigurationManagerAttributes
{
    public bool? IsAdminOnly;
}

namespace Jotunn
{
    public class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";
    }
}

namespace Jotunn.Configs
{
    // Jotunn's config types; the plug-in names the namespace and uses none of them.
    internal static class Unused { }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { NotEnforced, VersionCheckOnly, EveryoneMustHaveMod, ClientMustHaveMod, ServerMustHaveMod }
    public enum VersionStrictness { None, Major, Minor, Patch }

    [AttributeUsage(AttributeTargets.Class)]
    public class NetworkCompatibilityAttribute : Attribute
    {
        public CompatibilityLevel EnforceModOnClients { get; }
        public VersionStrictness EnforceSameVersion { get; }

        public NetworkCompatibilityAttribute(CompatibilityLevel enforceModOnClients, VersionStrictness enforceSameVersion)
        {
            EnforceModOnClients = enforceModOnClients;
            EnforceSameVersion = enforceSameVersion;
        }
    }
}

namespace Jotunn.Managers
{
    public class GUIManager
    {
        private static GUIManager instance;
        private static GameObject front;
        public static GUIManager Instance => instance ??= new GUIManager();
        // The front layer that custom windows hang from.
        public static GameObject CustomGUIFront => front ? front : front = new GameObject("CustomGUIFront", typeof(RectTransform));
        public static bool InputBlocked { get; private set; }

        public Color ValheimOrange = new Color(1f, 0.631f, 0.235f, 1f);
        public Font AveriaSerif = new Font("AveriaSerifLibre-Regular");
        public Font AveriaSerifBold = new Font("AveriaSerifLibre-Bold");

        public static void BlockInput(bool block) => InputBlocked = block;

        private static GameObject Make(string name, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, float width, float height)
        {
            var go = new GameObject(name, typeof(RectTransform));
            var rt = (RectTransform)go.transform;
            rt.SetParent(parent, false);
            rt.anchorMin = anchorMin;
            rt.anchorMax = anchorMax;
            rt.anchoredPosition = position;
            rt.sizeDelta = new Vector2(width, height);
            return go;
        }

        public GameObject CreateWoodpanel(Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position,
            float width = 0f, float height = 0f, bool draggable = true)
        {
            var go = Make("Woodpanel", parent, anchorMin, anchorMax, position, width, height);
            // The draggable argument is ignored in this stub, unlike Jotunn, which also makes the
            // panel draggable when draggable is true; here the panel only gains an Image.
            go.AddComponent<Image>();
            return go;
        }

        public GameObject CreateText(string text, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position,
            Font font, int fontSize, Color color, bool outline, Color outlineColor, float width, float height, bool addContentSizeFitter)
        {
            var go = Make("Text", parent, anchorMin, anchorMax, position, width, height);
            // The outline, outlineColor and addContentSizeFitter arguments are ignored in this
            // stub, unlike Jotunn, which adds an Outline and a ContentSizeFitter component when
            // they are set.
            var t = go.AddComponent<Text>();
            t.text = text;
            t.font = font;
            t.fontSize = fontSize;
            t.color = color;
            return go;
        }

        public GameObject CreateButton(string text, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position,
            float width = 0f, float height = 0f)
        {
            var go = Make(text, parent, anchorMin, anchorMax, position, width, height);
            go.AddComponent<Image>();
            go.AddComponent<Button>();
            go.AddComponent<ButtonSfx>();
            CreateText(text, go.transform, Vector2.zero, Vector2.one, Vector2.zero, AveriaSerifBold, 16, Color.white, true, Color.black, width, height, false);
            return go;
        }

        public GameObject CreateToggle(Transform parent, float width, float height)
        {
            var go = Make("Toggle", parent, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, width, height);
            go.AddComponent<Toggle>();
            return go;
        }
    }

    public class SynchronizationManager
    {
        private static SynchronizationManager instance;
        public static SynchronizationManager Instance => instance ??= new SynchronizationManager();
        // What each push sent, as "Section.Key = value" lines, for the host to read.
        public readonly List<string> Pushed = new List<string>();
        private static readonly BepInEx.Logging.ManualLogSource Log = new BepInEx.Logging.ManualLogSource("Jotunn");
        private readonly Dictionary<ConfigEntryBase, string> sent = new Dictionary<ConfigEntryBase, string>();

        private static bool AdminOnly(ConfigEntryBase e) =>
            e.Description.Tags.OfType<ConfigurationManagerAttributes>().Any(a => a.IsAdminOnly == true);

        // Sends every admin-only setting whose value differs from what was last sent (at first,
        // its default) to the clients; there are none here, so it is recorded and logged.
        private void SynchronizeChangedConfig()
        {
            foreach (var plugin in Chainloader.PluginInfos.Values.Where(p => p.Instance != null))
                foreach (var kv in plugin.Instance.Config.Where(kv => AdminOnly(kv.Value)))
                {
                    string now = kv.Value.GetSerializedValue();
                    string before = sent.TryGetValue(kv.Value, out string s) ? s : Toml.Write(kv.Value.DefaultValue, kv.Value.SettingType);
                    if (now == before) continue;
                    sent[kv.Value] = now;
                    Pushed.Add(kv.Key + " = " + now);
                    Log.LogInfo("Sending changed admin-only setting " + kv.Key + " = " + now);
                }
        }
    }
}
