/*
 * Keeps a per-world, per-character list of found ore deposits, dungeons and camps, shows each one
 * as a map pin, and drops ore marks once the deposit has gone. Three Harmony postfixes on the
 * Damage methods feed the local player's hits into Discover. Update runs once a second: it checks
 * the Location the player stands in and prunes mined-out ore. All of these paths share one static
 * list. Load swaps that list whenever the file path for the current world and character changes,
 * Save rewrites the whole text file after each change, and SyncPins adds or removes pins so the
 * map follows the toggles.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Color = UnityEngine.Color;

namespace BelveRix
{
    // Places you find mark themselves on your map: ore you hit, dungeons
    // you have been inside, camps you walk into. The list is kept per world
    // and character.
    public class Discoveries : MonoBehaviour
    {
        /// <summary>
        /// Init must run before anything reads these, since Active and Wanted dereference them
        /// without a null check.
        /// </summary>
        public static ConfigEntry<bool> On, Dungeons, Ore, Camps, Server, ShowOnMap;

        /// <summary>
        /// All six entries are bound here. The server entry carries IsAdminOnly through
        /// ConfigurationManagerAttributes.
        /// </summary>
        public static void Init(ConfigFile c)
        {
            On = c.Bind("Discoveries", "Mark discoveries", true,
                "Places you have found mark themselves on your map: ore you have hit, dungeons you have been inside, camps you have walked into.");
            Dungeons = c.Bind("Discoveries", "Dungeons", true,
                "Burial chambers, sunken crypts, troll caves, frost caves and infested mines.");
            Ore = c.Bind("Discoveries", "Ore", true,
                "Copper, tin, silver, obsidian, iron scrap, black marble and flametal deposits.");
            Camps = c.Bind("Discoveries", "Camps and villages", true,
                "Fuling camps, draugr villages, Dvergr camps and tar pits.");
            ShowOnMap = c.Bind("Discoveries", "Show on the map", true,
                "Show the discovery markers (also the Discoveries chip on the large map).");
            Server = c.Bind("Server", "Allow discovery markers", true, new ConfigDescription(
                "Server: players may have discoveries mark themselves on their map.", null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
        }
        // On only when the mod as a whole, this toggle and the server setting
        // all allow it.
        static bool Active { get { return Qol.Master.Value && On.Value && Server.Value; } }

        /// <summary>
        /// The order matters: IsOre treats Copper through Flametal as one contiguous range. The
        /// names are also written to the save file by ToString and read back by Enum.TryParse, so
        /// renaming a member orphans saved lines.
        /// </summary>
        enum Kind { Crypt, Sunken, Cave, Mine, Copper, Tin, Silver, Obsidian, Iron, Marble, Flametal, Camp, Tar }
        /// <summary>
        /// Mark is one discovery. Only K and Pos are saved; WasAway, ClearSince and Pin exist only
        /// at runtime.
        /// </summary>
        class Mark
        {
            public Kind K;
            public Vector3 Pos;
            /// <summary>
            /// Marks read from file start as true, so they are eligible for the mined-out check at
            /// once. Discover sets false, so a fresh find is not checked until the player has first
            /// gone more than 50 units away.
            /// </summary>
            public bool WasAway = true;
            /// <summary>
            /// -1 means the deposit has not been seen empty; otherwise this holds the Time.time at
            /// which it was first found empty.
            /// </summary>
            public float ClearSince = -1;
            public Minimap.PinData Pin;
        }
        static readonly List<Mark> marks = new List<Mark>();
        /// <summary>
        /// Holds the file path the list belongs to, or null when nothing is loaded. Load compares
        /// against it to decide whether to reload.
        /// </summary>
        static string loadedFor;
        /// <summary>
        /// Holds the Time.time before which Update skips its work.
        /// </summary>
        float next;

        /// <summary>
        /// The first match wins. Tin matches only as "minerock_tin" or as a name prefix; for
        /// example "MineRock_Tin" lowercases to "minerock_tin", which gives Tin.
        /// </summary>
        static Kind? OreKind(string n)
        {
            n = n.ToLowerInvariant();
            if (n.Contains("copper")) return Kind.Copper;
            if (n.Contains("minerock_tin") || n.StartsWith("tin")) return Kind.Tin;
            if (n.Contains("silvervein") || n.Contains("silver")) return Kind.Silver;
            if (n.Contains("obsidian")) return Kind.Obsidian;
            if (n.Contains("mudpile")) return Kind.Iron;
            if (n.Contains("blackmarble")) return Kind.Marble;
            if (n.Contains("meteorite") || n.Contains("flametal")) return Kind.Flametal;
            return null;
        }
        /// <summary>
        /// The order matters: "sunkencrypt" also contains "crypt", so it is tested first. Likewise
        /// "dvergrtownentrance" gives Mine before the general "dvergr" test would give Camp.
        /// </summary>
        static Kind? PlaceKind(string n)
        {
            n = n.ToLowerInvariant();
            if (n.Contains("sunkencrypt")) return Kind.Sunken;
            if (n.Contains("crypt")) return Kind.Crypt;
            if (n.Contains("trollcave") || n.Contains("mountaincave") || n.Contains("cave")) return Kind.Cave;
            if (n.Contains("dvergrtownentrance") || n.Contains("infested")) return Kind.Mine;
            if (n.Contains("goblincamp") || n.Contains("woodvillage") || n.Contains("draugrvillage") || n.Contains("dvergr")) return Kind.Camp;
            if (n.Contains("tarpit")) return Kind.Tar;
            return null;
        }
        static bool IsDungeon(Kind k) { return k == Kind.Crypt || k == Kind.Sunken || k == Kind.Cave || k == Kind.Mine; }
        static bool IsOre(Kind k) { return k >= Kind.Copper && k <= Kind.Flametal; }
        /// <summary>
        /// Kinds that are neither dungeon nor ore, which are Camp and Tar, follow the Camps toggle.
        /// </summary>
        static bool Wanted(Kind k) { return IsDungeon(k) ? Dungeons.Value : IsOre(k) ? Ore.Value : Camps.Value; }
        static string Name(Kind k)
        {
            switch (k)
            {
                case Kind.Crypt: return "Burial chamber";
                case Kind.Sunken: return "Sunken crypt";
                case Kind.Cave: return "Cave";
                case Kind.Mine: return "Infested mine";
                case Kind.Iron: return "Iron (scrap)";
                case Kind.Marble: return "Black marble";
                case Kind.Camp: return "Camp";
                case Kind.Tar: return "Tar pit";
                // Kinds without a case use the enum name, so Copper shows as "Copper".
                default: return k.ToString();
            }
        }

        // A theme mark bundle can give each kind its own picture (see
        // MarkArt.ThemeArt); otherwise one base look per kind, the ores
        // coloured by their metal.
        static Sprite Icon(Kind k)
        {
            // For example, Kind.Flametal asks the theme for "mark_flametal".
            Sprite art = MarkArt.ThemeArt("mark_" + k.ToString().ToLowerInvariant());
            if (art != null) return art;
            switch (k)
            {
                case Kind.Crypt: return MarkArt.Mark("crypt", 30, Color.black);
                case Kind.Sunken: return MarkArt.Mark("sunken", 30, Color.black);
                case Kind.Cave: return MarkArt.Mark("cave", 30, Color.black);
                case Kind.Mine: return MarkArt.Mark("mine", 30, Color.black);
                case Kind.Camp: return MarkArt.Mark("camp", 30, Color.black);
                case Kind.Tar: return MarkArt.Mark("tar", 30, Color.black);
                case Kind.Copper: return MarkArt.Mark("ore", 30, MarkArt.Hex("#c8743a"));
                case Kind.Tin: return MarkArt.Mark("ore", 30, MarkArt.Hex("#9aa3a8"));
                case Kind.Silver: return MarkArt.Mark("ore", 30, MarkArt.Hex("#e8eef2"));
                case Kind.Obsidian: return MarkArt.Mark("ore", 30, MarkArt.Hex("#2a2236"));
                case Kind.Iron: return MarkArt.Mark("ore", 30, MarkArt.Hex("#7a4a34"));
                case Kind.Marble: return MarkArt.Mark("ore", 30, MarkArt.Hex("#1c1d22"));
                // Flametal is the only kind that reaches this default.
                default: return MarkArt.Mark("ore", 30, MarkArt.Hex("#e05a2a"));
            }
        }

        // Where this character's discoveries are kept - the mod's own folder
        // for them, and the earlier RuneheimUI one if they are still there and
        // this one isn't.
        static string FilePath()
        {
            Player player = Player.m_localPlayer;
            ZNet zn = ZNet.instance;
            // Null means there is no character or world yet, and Load treats it as nothing to do.
            if (player == null || zn == null) return null;
            string world = zn.GetWorldName() ?? "world", who = player.GetPlayerName();
            // Characters that are invalid in file names become underscores in both parts, so a
            // world name "A/B" gives the file "A_B_<player>.txt".
            foreach (char bad in Path.GetInvalidFileNameChars()) { world = world.Replace(bad, '_'); who = who.Replace(bad, '_'); }
            string file = world + "_" + who + ".txt";
            string mine = Path.Combine(BepInEx.Paths.ConfigPath, "BelveRix", "discoveries", file);
            string old = Path.Combine(BepInEx.Paths.ConfigPath, "RuneheimUI", "discoveries", file);
            try
            {
                // The old file is copied only when the new one is missing, so it never overwrites.
                // Any failure is swallowed and the new path is still returned.
                if (!File.Exists(mine) && File.Exists(old))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(mine));
                    File.Copy(old, mine);
                }
            }
            catch (Exception e) { RhSafe.Swallowed(e); }
            return mine;
        }
        static void Load()
        {
            string path = FilePath();
            // Load returns early while the path is unchanged, so it is cheap to call on every
            // pass.
            if (path == null || path == loadedFor) return;
            // The previous character's pins are removed before the list is emptied; otherwise they
            // would stay on the map with nothing referring to them.
            ClearPins();
            marks.Clear();
            loadedFor = path;
            // loadedFor is already set at this point, so a missing file yields an empty list that
            // is not retried every second.
            if (!File.Exists(path)) return;
            foreach (string line in File.ReadAllLines(path))
            {
                string[] p = line.Split(';');
                Kind k;
                float x, y, z;
                // Each line reads "Kind;x;y;z" in invariant culture, such as
                // "Copper;120.5;33.0;-450.2". Lines with fewer fields or values that fail to parse
                // are skipped silently.
                if (p.Length >= 4 && Enum.TryParse(p[0], out k)
                    && float.TryParse(p[1], NumberStyles.Float, CultureInfo.InvariantCulture, out x)
                    && float.TryParse(p[2], NumberStyles.Float, CultureInfo.InvariantCulture, out y)
                    && float.TryParse(p[3], NumberStyles.Float, CultureInfo.InvariantCulture, out z))
                    marks.Add(new Mark { K = k, Pos = new Vector3(x, y, z) });
            }
        }
        static void Save()
        {
            // Save writes to the file the list was loaded from, not to a freshly computed path, so
            // marks never land in another character's file.
            string path = loadedFor;
            if (path == null) return;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                CultureInfo inv = CultureInfo.InvariantCulture;
                List<string> lines = new List<string>();
                foreach (Mark m in marks)
                    lines.Add(string.Format("{0};{1};{2};{3}", m.K, m.Pos.x.ToString("0.0", inv), m.Pos.y.ToString("0.0", inv), m.Pos.z.ToString("0.0", inv)));
                File.WriteAllLines(path, lines);
            }
            catch (Exception e) { Plugin.Log.LogWarning("Discoveries: could not save: " + e.Message); }
        }

        static void Discover(Kind k, Vector3 pos)
        {
            // Load runs before the duplicate check so the check compares against the current
            // character's list.
            if (!Active || !Wanted(k)) return;
            Load();
            foreach (Mark m in marks)
                if (m.K == k && Utils.DistanceXZ(m.Pos, pos) < 20f) return; // got it already
            marks.Add(new Mark { K = k, Pos = pos, WasAway = false });
            Save();
            Player p = Player.m_localPlayer;
            if (p != null) p.Message(MessageHud.MessageType.TopLeft, "Discovered: " + Name(k));
        }

        static void ClearPins()
        {
            foreach (Mark m in marks)
                if (m.Pin != null)
                {
                    // Removal errors are swallowed, and Pin is nulled anyway so SyncPins can add a
                    // fresh pin later.
                    try { if (Minimap.instance != null) Minimap.instance.RemovePin(m.Pin); }
                    catch (Exception e) { RhSafe.Swallowed(e); }
                    m.Pin = null;
                }
        }
        /// <summary>
        /// SyncPins brings the pins in line with the toggles. Switching ShowOnMap, the master
        /// toggle or a kind's toggle off removes pins, and switching it back on re-adds them on the
        /// next pass.
        /// </summary>
        static void SyncPins()
        {
            Minimap m = Minimap.instance;
            if (m == null) return;
            bool show = Active && ShowOnMap.Value;
            foreach (Mark mk in marks)
            {
                bool want = show && Wanted(mk.K);
                if (want && mk.Pin == null)
                {
                    mk.Pin = m.AddPin(mk.Pos, Minimap.PinType.EventArea, "", false, false, 0L, default(Splatform.PlatformUserID));
                    mk.Pin.m_icon = Icon(mk.K);
                    mk.Pin.m_worldSize = 0;
                    mk.Pin.m_doubleSize = false;
                    // If the pin's UI element already exists, it gets the same sprite as m_icon.
                    if (mk.Pin.m_iconElement != null) mk.Pin.m_iconElement.sprite = mk.Pin.m_icon;
                }
                else if (!want && mk.Pin != null)
                {
                    m.RemovePin(mk.Pin);
                    mk.Pin = null;
                }
            }
        }

        void Update()
        {
            // Once the player or minimap is gone, the list, its pins and loadedFor are reset, so
            // the next character loads its own file.
            if (Player.m_localPlayer == null || Minimap.instance == null) { if (loadedFor != null) { ClearPins(); marks.Clear(); loadedFor = null; } return; }
            // This throttles the rest of Update to at most once per second.
            if (Time.time < next) return;
            next = Time.time + 1f;
            Load();

            if (Active)
            {
                Player p = Player.m_localPlayer;
                Vector3 pos = p.transform.position;

                // Standing in a dungeon or camp - inside, for the caves and
                // dungeons, and anywhere close for a camp.
                Location loc = Location.GetLocation(pos, true);
                if (loc != null)
                {
                    Kind? k = PlaceKind(Utils.GetPrefabName(loc.gameObject));
                    // Caves need InCave and the other dungeons need an interior, while camps and
                    // tar pits count anywhere the lookup finds them. The location's own position
                    // is recorded, so repeat visits fall inside the 20-unit duplicate check.
                    if (k.HasValue && (k.Value == Kind.Cave ? InCave(p) : IsDungeon(k.Value) ? p.InInterior() : true))
                        Discover(k.Value, loc.transform.position);
                }

                ForgetMinedOut(pos);
            }
            // SyncPins runs even when inactive, so turning the feature off clears its pins.
            SyncPins();
        }

        // A cave is not always an interior, so the test is: inside, a forced
        // or cave environment, or solid rock or terrain overhead.
        static int roofMask;
        /// <summary>
        /// This reads the private m_forceEnv field of EnvMan.
        /// </summary>
        static readonly AccessTools.FieldRef<EnvMan, string> ForcedEnv = RhSafe.FieldRef<EnvMan, string>("m_forceEnv");
        static int RoofMask
        {
            // A stored 0 means the mask has not been built yet, so it is computed once on first
            // use.
            get { return roofMask == 0 ? (roofMask = LayerMask.GetMask("static_solid", "terrain")) : roofMask; }
        }
        static bool InCave(Player p)
        {
            // The cheap checks come first; the 40-unit upward raycast from the head against static
            // solids and terrain runs last.
            if (p.InInterior()) return true;
            EnvMan env = EnvMan.instance;
            if (env != null && !string.IsNullOrEmpty(ForcedEnv(env))) return true;
            EnvSetup biome = env != null ? env.GetCurrentEnvironment() : null;
            if (biome != null && biome.m_name != null && biome.m_name.ToLowerInvariant().Contains("cave")) return true;
            return Physics.Raycast(p.GetHeadPoint(), Vector3.up, 40f, RoofMask);
        }

        // An ore deposit you have come back to and find empty again (left
        // some way off and gone, then back) reads as used up, and its pin
        // goes. Only ever once you are here and the zone is up - never
        // guessed at from far off.
        static void ForgetMinedOut(Vector3 pos)
        {
            bool changed = false;
            // The loop runs backwards so that RemoveAt does not skip the next mark.
            for (int i = marks.Count - 1; i >= 0; i--)
            {
                Mark m = marks[i];
                if (!IsOre(m.K)) continue;
                float d = Utils.DistanceXZ(m.Pos, pos);
                // Leaving at 50 and checking only within 30 adds hysteresis. For example, a mark
                // found at distance 0 stays unchecked until the player passes 60, say, and then is
                // checked on return to 25.
                if (d > 50f) m.WasAway = true;
                // An unloaded zone or an out-of-range mark resets the empty timer, so empty
                // readings must be continuous and close by.
                if (!m.WasAway || d > 30f || !ZoneSystem.instance.IsZoneLoaded(m.Pos)) { m.ClearSince = -1; continue; }
                bool any = false;
                // Any collider within 12 units whose rock or destructible parent has the same ore
                // kind keeps the mark.
                foreach (Collider c in Physics.OverlapSphere(m.Pos, 12f))
                {
                    MineRock5 r5 = c.GetComponentInParent<MineRock5>();
                    MineRock r = c.GetComponentInParent<MineRock>();
                    Destructible dd = c.GetComponentInParent<Destructible>();
                    // MineRock5 is preferred, then MineRock, then Destructible, for the object
                    // whose prefab name is tested.
                    GameObject go = r5 != null ? r5.gameObject : r != null ? r.gameObject : dd != null ? dd.gameObject : null;
                    if (go == null) continue;
                    Kind? k2 = OreKind(Utils.GetPrefabName(go));
                    if (k2 != null && k2.Value == m.K) { any = true; break; }
                }
                if (any) { m.ClearSince = -1; continue; }
                if (m.ClearSince < 0) m.ClearSince = Time.time;
                // The spot must read empty for 5 seconds in a row, which is about five of the
                // once-a-second passes, before the mark goes.
                if (Time.time - m.ClearSince < 5f) continue;
                if (m.Pin != null) { if (Minimap.instance != null) Minimap.instance.RemovePin(m.Pin); m.Pin = null; }
                marks.RemoveAt(i);
                changed = true;
            }
            // All removals in one pass share a single save.
            if (changed) Save();
        }

        // Hitting the ore is what reveals it - two rock classes and loose
        // destructible outcrops, your own hits only.
        [HarmonyPatch(typeof(MineRock5), "Damage")] static class HitRock5 { static void Postfix(MineRock5 __instance, HitData hit) { Hit(__instance, hit); } }
        [HarmonyPatch(typeof(MineRock), "Damage")] static class HitRock { static void Postfix(MineRock __instance, HitData hit) { Hit(__instance, hit); } }
        [HarmonyPatch(typeof(Destructible), "Damage")] static class HitDestructible { static void Postfix(Destructible __instance, HitData hit) { Hit(__instance, hit); } }

        static void Hit(Component rock, HitData hit)
        {
            try
            {
                // Hits from anyone but the local player, or with no attacker, are ignored.
                if (rock == null || hit == null || Player.m_localPlayer == null || hit.GetAttacker() != Player.m_localPlayer) return;
                Kind? k = OreKind(Utils.GetPrefabName(rock.gameObject)); // name first - not every Destructible is ore
                // The rock's own position is stored, so further hits on it fall inside the 20-unit
                // duplicate check.
                if (k != null) Discover(k.Value, rock.transform.position);
            }
            catch (Exception e) { RhSafe.Swallowed(e); }
        }
    }
}
