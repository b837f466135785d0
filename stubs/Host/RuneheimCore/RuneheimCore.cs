// Stand-in for the maker's Runeheim Core mod (hard dependency): RhKeys, RhServer, RhSettings
// (the shared settings window's pages, kept readable), RhPad (the shared controller layer) and
// RhTheme. Plain: keys come from the engine stand-in's Input, admin state and pad state are
// set by the host.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;

namespace RuneheimCore
{
    public static class RhKeys
    {
        public static readonly List<ConfigEntry<KeyboardShortcut>> Registered = new List<ConfigEntry<KeyboardShortcut>>();

        public static void Register(ConfigEntry<KeyboardShortcut> key)
        {
            if (!Registered.Contains(key)) Registered.Add(key);
        }

        // The shortcut's key went down this frame with its modifiers held.
        public static bool Fired(ConfigEntry<KeyboardShortcut> key)
        {
            KeyboardShortcut k = key.Value;
            return k.MainKey != KeyCode.None && Input.GetKeyDown(k.MainKey) && k.Modifiers.All(Input.GetKey);
        }
    }

    public static class RhServer
    {
        public static readonly List<ConfigFile> Watched = new List<ConfigFile>();
        // Set by the host; a local game is its own server, so its player is admin.
        public static bool IsAdmin { get; set; } = true;

        public static void Watch(ConfigFile cfg)
        {
            if (!Watched.Contains(cfg)) Watched.Add(cfg);
        }
    }

    public static class RhSettings
    {
        public static readonly List<Page> Pages = new List<Page>();

        public static Page AddPage(string id, string title, string group, int order)
        {
            var page = new Page(id, title, group, order);
            Pages.RemoveAll(p => p.Id == id);
            Pages.Add(page);
            return page;
        }

        public class Row
        {
            public string Kind, Section, Label, Description;
            public ConfigEntryBase Entry;
            public bool Indent;
            internal Func<bool> condition;
            internal Func<string> text;
            internal Func<float, string> format;

            // A row without a condition is always available.
            public bool Enabled => condition == null || condition();
            public bool HasCondition => condition != null;
            public string Text => text?.Invoke();
            public string ValueText => format != null ? format((float)Entry.BoxedValue) : Entry?.GetSerializedValue();
        }

        public class Page
        {
            public string Id { get; }
            public string Title { get; }
            public string Group { get; }
            public int Order { get; }
            public readonly List<Row> Rows = new List<Row>();
            private string section = "";

            internal Page(string id, string title, string group, int order) { Id = id; Title = title; Group = group; Order = order; }

            public IEnumerable<string> Sections => Rows.Where(r => r.Kind == "Section").Select(r => r.Label);
            public Row this[string label] => Rows.FirstOrDefault(r => r.Label == label);

            private Row Add(Row r) { r.Section = section; Rows.Add(r); return r; }

            public void Section(string title)
            {
                section = title;
                Add(new Row { Kind = "Section", Label = title });
            }

            public void Toggle(ConfigEntry<bool> entry, string label, string description, Func<bool> condition, bool indent) =>
                Add(new Row { Kind = "Toggle", Entry = entry, Label = label, Description = description, condition = condition, Indent = indent });

            public void Slider(ConfigEntry<float> entry, string label, string description, float min, float max,
                Func<float, string> format, Func<bool> condition, bool indent, bool wholeNumbers) =>
                Add(new Row { Kind = "Slider", Entry = entry, Label = label, Description = description, format = format, condition = condition, Indent = indent });

            public void Info(string text) => Info(() => text);

            public void Info(Func<string> text) => Add(new Row { Kind = "Info", text = text });
        }
    }

    public static class RhPad
    {
        public enum Button { A, B, X, Y, LB, RB, LT, RT, Start, Select }

        public class Window
        {
            public RectTransform Root;
            public Func<bool> IsOpen;
            public Action Back, OnX, OnY;
        }

        public static readonly List<Window> Windows = new List<Window>();
        private static readonly HashSet<Button> held = new HashSet<Button>();
        // Set by the host: a controller is the active input.
        public static bool Using { get; set; }

        public static void SetHeld(Button button, bool down)
        {
            if (down) held.Add(button); else held.Remove(button);
        }

        public static bool Held(Button button) => held.Contains(button);

        // Keeps the window for pad navigation while its open-check holds.
        public static void Add(RectTransform root, Func<bool> isOpen, Action back, Action onX, Action onY)
        {
            Windows.RemoveAll(w => !w.IsOpen());
            Windows.Add(new Window { Root = root, IsOpen = isOpen, Back = back, OnX = onX, OnY = onY });
        }
    }

    public static class RhTheme
    {
        // Styling pass over a window; nothing is drawn here, so there is nothing to style.
        public static void ThemeMe(GameObject root) { }
    }
}
