// Stand-in for the game's networking layer (ZNet, ZNetView, ZDO, ZDOID, ZDOVars) and its small
// utilities (Utils, GetStableHashCode, Vector2i, ZInput, Localization, Splatform). One process,
// no network: every view is valid and owned by this session unless the host says otherwise;
// InvokeRPC calls the handler the object registered; the world clock is ZNet's and the host
// can move it.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;

/// <summary>
/// ZDO is a dictionary keyed by the stable hash of a name. Its string-key overloads hash the name
/// and call the int ones, and reads convert the stored value with Convert.ChangeType, so a value
/// stored as an int can be read back as a float or long. Ownership is compared with
/// ZDOMan.SessionID at each call, so a ZDO made before the host changes that id stops being owned
/// until ClaimOwnership. ZNetView makes its ZDO in Awake. InvokeRPC puts the session id in front of
/// the arguments and rethrows the handler's own exception rather than the reflection wrapper. The
/// world clock is a fixed epoch plus frame time and skipped seconds, and a gamepad press counts as
/// down only on the frame after PressJoy.
/// </summary>
public static class StringExtensionMethods
{
    // A hash that stays the same across runs and machines (unlike string.GetHashCode).
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            int hash = (int)2166136261;
            foreach (char c in str) hash = (hash ^ c) * 16777619;
            return hash;
        }
    }
}

public struct Vector2i : IEquatable<Vector2i>
{
    public int x, y;
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
    public bool Equals(Vector2i o) => x == o.x && y == o.y;
    public override bool Equals(object o) => o is Vector2i v && Equals(v);
    public override int GetHashCode() => x * 7919 + y;
    public static bool operator ==(Vector2i a, Vector2i b) => a.Equals(b);
    public static bool operator !=(Vector2i a, Vector2i b) => !a.Equals(b);
    public override string ToString() => $"({x}, {y})";
}

public struct ZDOID : IEquatable<ZDOID>
{
    public long UserID { get; }
    public uint ID { get; }
    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }
    public bool Equals(ZDOID o) => UserID == o.UserID && ID == o.ID;
    public override bool Equals(object o) => o is ZDOID z && Equals(z);
    public override int GetHashCode() => UserID.GetHashCode() ^ (int)ID;
    public override string ToString() => UserID + ":" + ID;
}

public static class ZDOVars
{
    public static readonly int s_content = "content".GetStableHashCode();
    public static readonly int s_startTime = "StartTime".GetStableHashCode();
    public static readonly int s_lastTime = "lastTime".GetStableHashCode();
    public static readonly int s_inUse = "InUse".GetStableHashCode();
    public static readonly int s_fuel = "fuel".GetStableHashCode();
    public static readonly int s_bakeTimer = "bakeTimer".GetStableHashCode();
    public static readonly int s_level = "level".GetStableHashCode();
    public static readonly int s_product = "product".GetStableHashCode();
    public static readonly int s_queued = "queued".GetStableHashCode();
    public static readonly int s_processed = "processed".GetStableHashCode();
}

public static class ZDOMan
{
    // This process's peer id; objects it creates are owned by it.
    public static long SessionID = 1;
    private static uint next;
    internal static ZDOID NewID() => new ZDOID(SessionID, ++next);
}

public class ZDO
{
    private readonly Dictionary<int, object> values = new Dictionary<int, object>();
    private long owner = ZDOMan.SessionID;
    public ZDOID m_uid = ZDOMan.NewID();

    public void SetOwner(long uid) => owner = uid;
    public bool IsOwner() => owner == ZDOMan.SessionID;

    private T Get<T>(int key, T defaultValue) =>
        values.TryGetValue(key, out object v) ? (T)Convert.ChangeType(v, typeof(T)) : defaultValue;

    public string GetString(int key, string defaultValue = "") => Get(key, defaultValue);
    public string GetString(string key, string defaultValue = "") => Get(key.GetStableHashCode(), defaultValue);
    public int GetInt(int key, int defaultValue = 0) => Get(key, defaultValue);
    public int GetInt(string key, int defaultValue = 0) => Get(key.GetStableHashCode(), defaultValue);
    public float GetFloat(int key, float defaultValue = 0f) => Get(key, defaultValue);
    public float GetFloat(string key, float defaultValue = 0f) => Get(key.GetStableHashCode(), defaultValue);
    public long GetLong(int key, long defaultValue = 0L) => Get(key, defaultValue);
    public long GetLong(string key, long defaultValue = 0L) => Get(key.GetStableHashCode(), defaultValue);

    public void Set(int key, string value) => values[key] = value;
    public void Set(int key, int value) => values[key] = value;
    public void Set(int key, float value) => values[key] = value;
    public void Set(int key, long value) => values[key] = value;
    public void Set(int key, bool value) => values[key] = value;
    public void Set(string key, string value) => Set(key.GetStableHashCode(), value);
    public void Set(string key, int value) => Set(key.GetStableHashCode(), value);
    public void Set(string key, float value) => Set(key.GetStableHashCode(), value);
    public void Set(string key, long value) => Set(key.GetStableHashCode(), value);
    public void Set(string key, bool value) => Set(key.GetStableHashCode(), value);
}

public class ZNetView : MonoBehaviour
{
    private ZDO m_zdo;
    private readonly Dictionary<string, Delegate> rpcs = new Dictionary<string, Delegate>();

    private void Awake() { m_zdo = new ZDO(); }

    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null;
    public bool IsOwner() => IsValid() && m_zdo.IsOwner();
    public void ClaimOwnership() { if (IsValid()) m_zdo.SetOwner(ZDOMan.SessionID); }

    public void Register(string name, Action<long> f) => rpcs[name] = f;
    public void Register<T>(string name, Action<long, T> f) => rpcs[name] = f;
    public void Register<T, U>(string name, Action<long, T, U> f) => rpcs[name] = f;

    // With one peer, the call goes straight to the handler, sent by this session.
    public void InvokeRPC(string method, params object[] parameters)
    {
        if (!IsValid() || !rpcs.TryGetValue(method, out Delegate f)) return;
        try { f.DynamicInvoke(new object[] { ZDOMan.SessionID }.Concat(parameters).ToArray()); }
        catch (System.Reflection.TargetInvocationException e) { System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw(); }
    }

    // Removes the networked object: its ZDO at once, the GameObject at the end of the frame.
    public void Destroy()
    {
        m_zdo = null;
        UnityEngine.Object.Destroy(gameObject);
    }
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    public string m_worldName = "world";
    private static readonly DateTime Epoch = new DateTime(2026, 1, 1, 8, 0, 0, DateTimeKind.Utc);
    private double seconds;

    private void Awake() { instance = this; }
    private void Update() { seconds += Time.deltaTime; }

    public DateTime GetTime() => Epoch.AddSeconds(seconds);
    public string GetWorldName() => m_worldName;

    // The host moves the world clock on (time that passed while nobody was near).
    public void SkipTime(double s) => seconds += s;
}

public static class Utils
{
    public static string GetPrefabName(GameObject gameObject)
    {
        string n = gameObject.name;
        int clone = n.IndexOf("(Clone)", StringComparison.Ordinal);
        return clone >= 0 ? n.Substring(0, clone).Trim() : n;
    }

    public static float DistanceXZ(Vector3 v0, Vector3 v1)
    {
        float x = v1.x - v0.x, z = v1.z - v0.z;
        return Mathf.Sqrt(x * x + z * z);
    }
}

// Keyboard buttons are read from the engine's Input through a fixed binding table; gamepad
// buttons and sticks are set by the host.
public static class ZInput
{
    private static readonly Dictionary<string, KeyCode> Keys = new Dictionary<string, KeyCode>
    {
        { "Use", KeyCode.E }, { "AltPlace", KeyCode.LeftShift }, { "Forward", KeyCode.W }, { "Backward", KeyCode.S },
        { "Left", KeyCode.A }, { "Right", KeyCode.D }, { "Jump", KeyCode.Space }, { "Crouch", KeyCode.LeftControl },
        { "Run", KeyCode.LeftShift }, { "Hide", KeyCode.R }, { "Attack", KeyCode.Mouse0 }, { "Remove", KeyCode.Mouse2 },
    };
    private static readonly Dictionary<string, (int frame, float time)> joy = new Dictionary<string, (int, float)>();
    private static readonly Dictionary<string, float> sticks = new Dictionary<string, float>();

    public static void PressJoy(string button) => joy[button] = (Time.frameCount + 1, Time.time);
    public static void ReleaseJoy(string button) => joy.Remove(button);
    public static void SetStick(string axis, float value) => sticks[axis] = value;
    public static void Reset() { joy.Clear(); sticks.Clear(); }

    public static bool GetButton(string name) =>
        joy.ContainsKey(name) || (Keys.TryGetValue(name, out KeyCode k) && Input.GetKey(k));

    public static bool GetButtonDown(string name) =>
        (joy.TryGetValue(name, out var j) && j.frame == Time.frameCount) || (Keys.TryGetValue(name, out KeyCode k) && Input.GetKeyDown(k));

    // How long a gamepad button has been held.
    public static float GetButtonPressedTimer(string name) => joy.TryGetValue(name, out var j) ? Time.time - j.time : 0f;

    private static float Stick(string axis) => sticks.TryGetValue(axis, out float v) ? v : 0f;
    public static float GetJoyLeftStickX() => Stick("LeftX");
    public static float GetJoyLeftStickY() => Stick("LeftY");
    public static float GetJoyRightStickX() => Stick("RightX");
    public static float GetJoyRightStickY() => Stick("RightY");
}

// Replaces the $tokens it knows with English text; unknown tokens stay as they are.
public class Localization
{
    private static Localization s_instance;
    public static Localization instance => s_instance ??= new Localization();

    /// <summary>
    /// Only this fixed English table exists, whereas the game loads translation files for the
    /// chosen language, so any token missing here shows as raw text.
    /// </summary>
    private readonly Dictionary<string, string> words = new Dictionary<string, string>
    {
        { "piece_chest", "Chest" }, { "piece_chest_wood", "Chest" }, { "piece_container_empty", "empty" },
        { "piece_container_open", "Open" }, { "piece_noaccess", "No access" }, { "msg_cantopen", "You can't open this" },
        { "KEY_Use", "E" }, { "KEY_AltPlace", "Shift" }, { "KEY_JoyUse", "A" }, { "KEY_JoyAltKeys", "LB" },
        { "piece_smelter", "Smelter" }, { "piece_fermenter", "Fermenter" }, { "piece_cookingstation", "Cooking station" },
        { "piece_beehive", "Beehive" }, { "piece_sapcollector", "Sap extractor" },
        { "item_wood", "Wood" }, { "item_stone", "Stone" }, { "item_coal", "Coal" }, { "item_copperore", "Copper ore" },
        { "item_copper", "Copper" }, { "item_honey", "Honey" },
    };

    public string Localize(string text) =>
        text == null ? "" : Regex.Replace(text, @"\$([A-Za-z0-9_]+)", m => words.TryGetValue(m.Groups[1].Value, out string w) ? w : m.Value);
}

namespace Splatform
{
    public struct PlatformUserID { }
}
