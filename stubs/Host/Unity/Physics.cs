// Stand-in for Unity's physics queries (Physics, LayerMask, Collider, RaycastHit) over sphere
// colliders only: overlaps, casts and ignored pairs are computed for real; nothing moves.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct LayerMask
    {
        // A fixed layer table: the index is the layer.
        private static readonly string[] Layers =
        {
            "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "",
            "effect", "character", "piece", "terrain", "item", "ghost", "Hidden", "static_solid",
            "smoke", "vehicle", "piece_nonsolid", "viewblock", "character_net", "character_noenv",
        };

        public int value;
        public static implicit operator int(LayerMask m) => m.value;
        public static implicit operator LayerMask(int v) => new LayerMask { value = v };

        public static int NameToLayer(string name) => Array.IndexOf(Layers, name);

        public static int GetMask(params string[] names)
        {
            int mask = 0;
            foreach (string n in names)
            {
                int i = NameToLayer(n);
                if (i >= 0) mask |= 1 << i;
            }
            return mask;
        }
    }

    public class Collider : Component
    {
        public bool enabled = true;
        public bool isTrigger;
    }

    public class SphereCollider : Collider
    {
        public float radius = 0.5f;
        public Vector3 center;
        /// <summary>
        /// Scale is ignored here. Unity moves the center and grows the radius with the object's
        /// world scale, so scaled objects overlap differently in this stub.
        /// </summary>
        internal Vector3 World => transform.position + transform.rotation * center;
    }

    public struct RaycastHit
    {
        public Vector3 point, normal;
        public float distance;
        public Collider collider;
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = -5;
        private static readonly HashSet<(Collider, Collider)> ignored = new HashSet<(Collider, Collider)>();

        private static IEnumerable<SphereCollider> All(int mask, QueryTriggerInteraction q) =>
            GameObject.all.Where(g => g.activeInHierarchy && (mask & (1 << g.layer)) != 0)
                .SelectMany(g => g.GetComponents<SphereCollider>())
                .Where(c => c.enabled && !(c.isTrigger && q == QueryTriggerInteraction.Ignore));

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            All(layerMask, queryTriggerInteraction)
                .Where(c => (c.World - position).sqrMagnitude <= (c.radius + radius) * (c.radius + radius))
                .Cast<Collider>().ToArray();

        public static bool CheckSphere(Vector3 position, float radius, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            OverlapSphere(position, radius, layerMask, queryTriggerInteraction).Length > 0;

        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo,
            float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            hitInfo = default;
            Vector3 d = direction.normalized;
            bool any = false;
            foreach (var c in All(layerMask, queryTriggerInteraction))
            {
                // A sphere swept along the ray meets a collider where the ray meets the collider
                // grown by the swept radius. Colliders it starts inside are not reported.
                float r = c.radius + radius;
                Vector3 oc = origin - c.World;
                float b = Vector3.Dot(oc, d), cc = oc.sqrMagnitude - r * r;
                if (cc <= 0f || b * b - cc < 0f) continue;
                float t = -b - Mathf.Sqrt(b * b - cc);
                if (t < 0f || t > maxDistance || (any && t >= hitInfo.distance)) continue;
                any = true;
                Vector3 at = origin + d * t;
                Vector3 n = (at - c.World).normalized;
                hitInfo = new RaycastHit { distance = t, collider = c, normal = n, point = at - n * radius };
            }
            return any;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo,
            float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            SphereCast(origin, 0f, direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers) =>
            Raycast(origin, direction, out _, maxDistance, layerMask);

        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore = true)
        {
            if (ignore) { ignored.Add((collider1, collider2)); ignored.Add((collider2, collider1)); }
            else { ignored.Remove((collider1, collider2)); ignored.Remove((collider2, collider1)); }
        }

        public static bool GetIgnoreCollision(Collider collider1, Collider collider2) => ignored.Contains((collider1, collider2));
    }
}
