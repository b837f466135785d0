// Stand-in for the game's world (ZoneSystem with its global keys, Location, EnvMan, EnvSetup,
// MineRock, MineRock5, Destructible): plain state the host lays out; rocks take damage and
// break; zones load around the local player.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// Keeps a small world's state for the host: global keys stored in lower case, static lists of
/// locations filled on Awake, and zones that count as loaded only within m_activeArea zones of the
/// local player. Breakables lose hit damage from their health and are destroyed at zero or below.
/// Smoke rises each frame unless another collider blocks it, and colliders that
/// Physics.IgnoreCollision paired with it (as SmokePass does) never block it.
/// </summary>
public enum GlobalKeys { NoWorkbench, NoBuildCost, NoCraftCost, PlayerDamage }

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    public const float ZoneSize = 64f;
    public int m_activeArea = 2;
    private readonly HashSet<string> m_globalKeys = new HashSet<string>();

    private void Awake() { instance = this; }

    public bool GetGlobalKey(string name) => m_globalKeys.Contains(name.ToLowerInvariant());
    public bool GetGlobalKey(GlobalKeys key) => GetGlobalKey(key.ToString());
    public void SetGlobalKey(string name) => m_globalKeys.Add(name.ToLowerInvariant());
    public void SetGlobalKey(GlobalKeys key) => SetGlobalKey(key.ToString());
    public void RemoveGlobalKey(string name) => m_globalKeys.Remove(name.ToLowerInvariant());

    public static Vector2i GetZone(Vector3 point) =>
        new Vector2i(Mathf.FloorToInt((point.x + ZoneSize / 2f) / ZoneSize), Mathf.FloorToInt((point.z + ZoneSize / 2f) / ZoneSize));

    // Zones within the active area around the local player are loaded.
    public bool IsZoneLoaded(Vector3 point)
    {
        if (Player.m_localPlayer == null) return false;
        Vector2i at = GetZone(point), me = GetZone(Player.m_localPlayer.transform.position);
        return Mathf.Abs(at.x - me.x) <= m_activeArea && Mathf.Abs(at.y - me.y) <= m_activeArea;
    }
}

public class Location : MonoBehaviour
{
    private static readonly List<Location> m_allLocations = new List<Location>();
    public float m_exteriorRadius = 20f;

    private void Awake() { m_allLocations.Add(this); }
    private void OnDestroy() { m_allLocations.Remove(this); }

    // The location whose area holds the point.
    public static Location GetLocation(Vector3 point, bool checkDungeons = true) =>
        m_allLocations.FirstOrDefault(l => l != null && Utils.DistanceXZ(l.transform.position, point) <= l.m_exteriorRadius);
}

public class EnvSetup
{
    public string m_name = "Clear";
}

public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;
    public List<EnvSetup> m_environments = new List<EnvSetup> { new EnvSetup() };
    public float m_windIntensity = 0.5f;
    private string m_forceEnv = "";

    private void Awake() { instance = this; }

    public void SetForceEnvironment(string env) => m_forceEnv = env ?? "";
    public float GetWindIntensity() => m_windIntensity;

    public EnvSetup GetCurrentEnvironment() =>
        m_environments.FirstOrDefault(e => m_forceEnv != "" && e.m_name == m_forceEnv) ?? m_environments.FirstOrDefault();
}

// Something that breaks when hit hard enough.
public abstract class Breakable : MonoBehaviour
{
    public float m_health = 100f;

    public void Damage(HitData hit)
    {
        m_health -= hit.m_damage;
        if (m_health > 0f) return;
        var nv = GetComponent<ZNetView>();
        if (nv != null) nv.Destroy(); else Object.Destroy(gameObject);
    }
}

public class MineRock : Breakable
{
    public new void Damage(HitData hit) => base.Damage(hit);
}

public class MineRock5 : Breakable
{
    public new void Damage(HitData hit) => base.Damage(hit);
}

public class Destructible : Breakable
{
    public new void Damage(HitData hit) => base.Damage(hit);
}

// A puff of smoke from a fire: it rises until something solid it collides with is above it,
// and fades after a while.
public class Smoke : MonoBehaviour
{
    public float m_vel = 2f;
    public float m_ttl = 10f;
    private Collider m_collider;
    private float m_time;

    private void Awake()
    {
        m_collider = GetComponent<Collider>();
        if (m_collider == null) m_collider = gameObject.AddComponent<SphereCollider>();
    }

    private void Update()
    {
        m_time += Time.deltaTime;
        if (m_time > m_ttl) { Object.Destroy(gameObject); return; }
        Vector3 next = transform.position + Vector3.up * m_vel * Time.deltaTime;
        float r = m_collider is SphereCollider s ? s.radius : 0.5f;
        bool blocked = Physics.OverlapSphere(next, r, LayerMask.GetMask("Default", "piece", "static_solid", "terrain"))
            .Any(c => c != m_collider && !Physics.GetIgnoreCollision(m_collider, c));
        if (!blocked) transform.position = next;
    }
}
