// Stand-in for UnityEngine: physics on one flat, open plane at y = 0 (rays hit the plane; overlaps test collider bounds); not the real library.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public float distance { get; set; }
        public Collider collider { get; set; }
    }

    public struct Bounds
    {
        public Vector3 center { get; set; }
        public Vector3 extents { get; set; }
        public Bounds(Vector3 center, Vector3 size) { this.center = center; extents = size * 0.5f; }
        public Vector3 size => extents * 2f;
        public Vector3 min => center - extents;
        public Vector3 max => center + extents;
        internal float SqrDistance(Vector3 p) => (Vector3.Max(min, Vector3.Min(max, p)) - p).sqrMagnitude;
    }

    public static class LayerMask
    {
        static readonly string[] builtin = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI" };
        public static string LayerToName(int layer) => layer >= 0 && layer < builtin.Length ? builtin[layer] : "";
    }

    public static class Physics
    {
        static BoxCollider ground;
        static Collider Ground()
        {
            if (ground) return ground;
            ground = Engine.MarkAsset(new GameObject("Ground")).AddComponent<BoxCollider>();
            ground.center = new Vector3(0f, -0.5f, 0f); ground.size = new Vector3(1e6f, 1f, 1e6f);
            return ground;
        }

        /// <summary>
        /// Only the ground plane can be hit: layerMask and queryTriggerInteraction are ignored and
        /// no other collider is returned, while Unity tests every collider that the mask allows.
        /// </summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = -5, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            hitInfo = default;
            var d = direction.normalized;
            if (d.y >= 0f || origin.y < 0f) return false;
            float t = origin.y / -d.y;
            if (t > maxDistance) return false;
            hitInfo = new RaycastHit { point = new Vector3(origin.x + d.x * t, 0f, origin.z + d.z * t), distance = t, collider = Ground() };
            return true;
        }
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
            => Raycast(origin, direction, out var h, maxDistance, layerMask, queryTriggerInteraction) ? new[] { h } : Array.Empty<RaycastHit>();

        /// <summary>
        /// The ground is listed whatever the layerMask, and each collider is tested by its
        /// axis-aligned bounds rather than its shape, while Unity filters every collider by layer
        /// and tests exact shapes.
        /// </summary>
        static Collider[] Overlap(Func<Bounds, bool> touches, int layerMask, QueryTriggerInteraction q)
        {
            var found = new List<Collider>();
            if (touches(Ground().bounds)) found.Add(ground);
            found.AddRange(Object.Alive<Collider>().Where(c => c.enabled && c.m_go.activeInHierarchy
                && (layerMask & (1 << c.m_go.layer)) != 0 && !(c.isTrigger && q == QueryTriggerInteraction.Ignore) && touches(c.bounds)));
            return found.ToArray();
        }
        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = -1, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Overlap(b => b.SqrDistance(position) <= radius * radius, layerMask, queryTriggerInteraction);
        public static Collider[] OverlapCapsule(Vector3 point0, Vector3 point1, float radius, int layerMask = -1, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Overlap(b => Enumerable.Range(0, 9).Any(i => b.SqrDistance(Vector3.Lerp(point0, point1, i / 8f)) <= radius * radius), layerMask, queryTriggerInteraction);
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        internal virtual Bounds Local => new(center, size);
        public Vector3 center { get; set; }
        internal virtual Vector3 size => Vector3.zero;
        public Bounds bounds
        {
            get { var l = Local; var s = transform.lossyScale; return new Bounds(transform.TransformPoint(l.center), Vector3.Scale(l.size, new Vector3(Math.Abs(s.x), Math.Abs(s.y), Math.Abs(s.z)))); }
        }
    }

    public class BoxCollider : Collider
    {
        public new Vector3 size { get; set; } = Vector3.one;
        internal override Bounds Local => new(center, size);
    }

    [Flags] public enum CollisionFlags { None = 0, Below = 4 }

    public class CharacterController : Collider
    {
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        float Bottom => center.y - height * 0.5f;
        public bool isGrounded => transform.position.y + Bottom <= 1e-3f;
        internal override Vector3 size => new(2f * radius, Math.Max(height, 2f * radius), 2f * radius);

        /// <summary>
        /// Stops only at the ground plane, passing through other colliders and ignoring slopes and
        /// step offset, while Unity's controller collides and slides along them.
        /// </summary>
        public CollisionFlags Move(Vector3 motion)
        {
            var to = transform.position + motion;
            if (to.y + Bottom < 0f) to.y = -Bottom;
            transform.position = to;
            return isGrounded ? CollisionFlags.Below : CollisionFlags.None;
        }
    }

    public class Rigidbody : Component { public bool isKinematic { get; set; } }

    public class CharacterJoint : Component { }
}
