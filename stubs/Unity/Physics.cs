// Stand-in for the Unity engine's physics (UnityEngine.Physics, Collider, BoxCollider,
// CharacterController): rays against axis-aligned boxes, and a character that moves through its
// transform and stops at boxes above and below it.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Answers ray queries and character moves against enabled box colliders on active objects,
    /// each taken as an axis-aligned box: rays use a slab test along each axis, and Move shifts
    /// sideways freely and clips only vertical motion.
    /// </summary>
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    [Flags]
    public enum CollisionFlags { None = 0, Sides = 1, Above = 2, Below = 4 }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public float distance { get; set; }
        public Collider collider { get; set; }
        public Transform transform => collider.transform;
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        /// <summary>
        /// The world box, with the object's rotation left out.
        /// </summary>
        internal void Bounds(out Vector3 min, out Vector3 max)
        {
            Vector3 c = transform.TransformPoint(center), h = Vector3.Scale(transform.lossyScale, size) / 2f;
            h = new Vector3(Math.Abs(h.x), Math.Abs(h.y), Math.Abs(h.z));
            min = c - h;
            max = c + h;
        }
    }

    public static class Physics
    {
        /// <summary>
        /// Only BoxColliders are tested, so rays pass through CharacterControllers, which Unity's
        /// raycasts hit.
        /// </summary>
        private static IEnumerable<BoxCollider> Boxes(int mask, QueryTriggerInteraction q)
            => Object.FindObjectsOfType<BoxCollider>().Where(b => b.enabled && (mask & (1 << b.gameObject.layer)) != 0
                && !(b.isTrigger && q == QueryTriggerInteraction.Ignore));

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction)
        {
            Vector3 d = direction.normalized;
            var hits = new List<RaycastHit>();
            foreach (BoxCollider b in Boxes(layerMask, queryTriggerInteraction))
            {
                b.Bounds(out Vector3 min, out Vector3 max);
                float near = 0f, far = maxDistance;
                bool miss = false;
                for (int a = 0; a < 3 && !miss; a++)
                {
                    float o = a == 0 ? origin.x : a == 1 ? origin.y : origin.z, v = a == 0 ? d.x : a == 1 ? d.y : d.z;
                    float lo = a == 0 ? min.x : a == 1 ? min.y : min.z, hi = a == 0 ? max.x : a == 1 ? max.y : max.z;
                    if (Math.Abs(v) < 1e-8f) { miss = o < lo || o > hi; continue; }
                    float t1 = (lo - o) / v, t2 = (hi - o) / v;
                    near = Math.Max(near, Math.Min(t1, t2));
                    far = Math.Min(far, Math.Max(t1, t2));
                    miss = near > far;
                }
                // A ray that starts inside a box does not hit it, as in Unity.
                if (!miss && !(origin.x > min.x && origin.x < max.x && origin.y > min.y && origin.y < max.y && origin.z > min.z && origin.z < max.z))
                    hits.Add(new RaycastHit { point = origin + d * near, distance = near, collider = b });
            }
            return hits.ToArray();
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction)
        {
            RaycastHit[] hits = RaycastAll(origin, direction, maxDistance, layerMask, queryTriggerInteraction);
            hitInfo = hits.OrderBy(h => h.distance).FirstOrDefault();
            return hits.Length > 0;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction)
            => Raycast(origin, direction, out _, maxDistance, layerMask, queryTriggerInteraction);
    }

    public class CharacterController : Collider
    {
        public Vector3 center { get; set; } = new Vector3(0f, 1f, 0f);
        public float height { get; set; } = 2f;
        public CollisionFlags collisionFlags { get; private set; }
        public bool isGrounded => (collisionFlags & CollisionFlags.Below) != 0;

        /// <summary>
        /// Moves freely across; up and down it stops at the first solid box over or under the
        /// capsule's centre line.
        /// </summary>
        public CollisionFlags Move(Vector3 motion)
        {
            // Sides is never set, and sideways motion goes through boxes; Unity's controller is
            // blocked and reports Sides.
            Vector3 p = transform.position + new Vector3(motion.x, 0f, motion.z);
            float bottom = p.y + center.y - height / 2f, top = p.y + center.y + height / 2f, dy = motion.y;
            CollisionFlags flags = CollisionFlags.None;
            foreach (BoxCollider b in Object.FindObjectsOfType<BoxCollider>().Where(b => b.enabled && !b.isTrigger))
            {
                b.Bounds(out Vector3 min, out Vector3 max);
                if (p.x < min.x || p.x > max.x || p.z < min.z || p.z > max.z) continue;
                if (dy <= 0f && max.y <= bottom + 0.05f && bottom + dy <= max.y)
                {
                    dy = max.y - bottom;
                    flags |= CollisionFlags.Below;
                }
                else if (dy >= 0f && min.y >= top - 0.05f && top + dy >= min.y)
                {
                    dy = min.y - top;
                    flags |= CollisionFlags.Above;
                }
            }
            transform.position = p + new Vector3(0f, dy, 0f);
            collisionFlags = flags;
            return flags;
        }
    }
}
