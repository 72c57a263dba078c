// Stand-in for Unity: colliders, ray casts against their world boxes (no simulation), and cameras.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        /// <summary>
        /// A collider without its own override gives an empty box at its position here, where Unity
        /// measures the collider's real shape.
        /// </summary>
        public virtual Bounds bounds => new(transform.position, Vector3.zero);
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        public override Bounds bounds => Renderer.WorldBox(transform, new Bounds(center, size));
    }

    public struct RaycastHit
    {
        public Collider collider { get; internal set; }
        public float distance { get; internal set; }
        public Vector3 point { get; internal set; }
    }

    public static class Physics
    {
        public static Vector3 gravity { get; set; } = new(0, -9.81f, 0);

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction query)
        {
            var dir = direction.normalized;
            var hits = new List<RaycastHit>();
            foreach (var c in Engine.Live.Where(g => g.activeInHierarchy && (layerMask & (1 << g.layer)) != 0)
                         .SelectMany(g => g.Components.OfType<Collider>()).ToList())
            {
                if (!c.enabled || (c.isTrigger && query == QueryTriggerInteraction.Ignore)) continue;
                if (Enter(c.bounds, origin, dir) is { } d && d <= maxDistance)
                    hits.Add(new RaycastHit { collider = c, distance = d, point = origin + dir * d });
            }
            return hits.ToArray();
        }

        // Distance along the ray to where it enters the box; null when it misses or starts inside.
        private static float? Enter(Bounds b, Vector3 o, Vector3 d)
        {
            float near = float.NegativeInfinity, far = float.PositiveInfinity;
            for (int i = 0; i < 3; i++)
            {
                float lo = b.min[i], hi = b.max[i];
                if (MathF.Abs(d[i]) < 1e-8f) { if (o[i] < lo || o[i] > hi) return null; continue; }
                float t1 = (lo - o[i]) / d[i], t2 = (hi - o[i]) / d[i];
                near = MathF.Max(near, MathF.Min(t1, t2));
                far = MathF.Min(far, MathF.Max(t1, t2));
            }
            return near <= far && near >= 0 ? near : null;
        }
    }

    public class Camera : Behaviour
    {
        public float fieldOfView { get; set; } = 60f;

        public static Camera main => Engine.Live
            .Where(g => g.activeInHierarchy && g.tag == "MainCamera")
            .SelectMany(g => g.Components.OfType<Camera>()).FirstOrDefault(c => c.enabled);

        // Pixels from the bottom-left, z the depth in front of the camera.
        public Vector3 WorldToScreenPoint(Vector3 p)
        {
            var v = Quaternion.Inverse(transform.rotation) * (p - transform.position);
            float f = 1f / MathF.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad), aspect = (float)Screen.width / Screen.height;
            float nx = v.x * f / (aspect * v.z), ny = v.y * f / v.z;
            return new Vector3((nx + 1f) * 0.5f * Screen.width, (ny + 1f) * 0.5f * Screen.height, v.z);
        }
    }
}
