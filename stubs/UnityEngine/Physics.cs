// Stand-in for the engine's physics: rigidbodies that move their transform, 3D and 2D colliders,
// and plain Raycast/OverlapSphere queries against the colliders present (no simulation).
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum CollisionDetectionMode { Discrete, Continuous, ContinuousDynamic, ContinuousSpeculative }
    public enum CollisionDetectionMode2D { Discrete, Continuous }
    public enum RigidbodyType2D { Dynamic, Kinematic, Static }

    public class Rigidbody : Component
    {
        public bool isKinematic;
        public CollisionDetectionMode collisionDetectionMode;
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
        /// <summary>
        /// The transform moves at once here, while the engine applies MovePosition during the next
        /// physics step.
        /// </summary>
        public void MovePosition(Vector3 p) => position = p;
    }

    public class Rigidbody2D : Component
    {
        public bool isKinematic;
        public RigidbodyType2D bodyType;
        public CollisionDetectionMode2D collisionDetectionMode;

        public Vector2 position
        {
            get => transform.position;
            set => transform.position = new Vector3(value.x, value.y, transform.position.z);
        }

        /// <summary>Degrees around z; the other axes of the transform stay.</summary>
        public float rotation
        {
            get => transform.rotation.eulerAngles.z;
            set { Vector3 e = transform.rotation.eulerAngles; transform.rotation = Quaternion.Euler(e.x, e.y, value); }
        }

        public void MovePosition(Vector2 p) => position = p;
    }

    public class Collider : Component
    {
        public bool enabled = true;
        public bool isTrigger;
        internal virtual Vector3 WorldCenter => transform.position;
        internal virtual bool Contains(Vector3 p) => false;
        internal virtual float? Raycast(Vector3 origin, Vector3 dir) => null;
    }

    public class SphereCollider : Collider
    {
        public float radius = 0.5f;
        public Vector3 center;
        internal override Vector3 WorldCenter => transform.TransformPoint(center);
        /// <summary>
        /// Only the x axis of the lossy scale sizes the sphere, whereas the engine scales the
        /// radius by the largest absolute axis of the scale.
        /// </summary>
        private float WorldRadius => radius * Mathf.Abs(transform.lossyScale.x);
        internal override bool Contains(Vector3 p) => Vector3.Distance(p, WorldCenter) <= WorldRadius;

        internal override float? Raycast(Vector3 origin, Vector3 dir)
        {
            Vector3 oc = origin - WorldCenter;
            float b = Vector3.Dot(oc, dir), c = oc.sqrMagnitude - WorldRadius * WorldRadius;
            float disc = b * b - c;
            if (disc < 0) return null;
            float t = -b - Mathf.Sqrt(disc);
            // An origin inside the sphere reports a hit at distance 0, unlike the engine, whose
            // raycasts do not detect a collider that contains their origin.
            return t >= 0 ? t : (c <= 0 ? 0f : (float?)null);
        }
    }

    /// <summary>Treated as axis-aligned in world space.</summary>
    public class BoxCollider : Collider
    {
        public Vector3 size = Vector3.one;
        public Vector3 center;
        internal override Vector3 WorldCenter => transform.TransformPoint(center);
        private Vector3 Half => Vector3.Scale(size, transform.lossyScale) * 0.5f;

        internal override bool Contains(Vector3 p)
        {
            Vector3 d = p - WorldCenter, h = Half;
            return Mathf.Abs(d.x) <= Mathf.Abs(h.x) && Mathf.Abs(d.y) <= Mathf.Abs(h.y) && Mathf.Abs(d.z) <= Mathf.Abs(h.z);
        }

        internal override float? Raycast(Vector3 origin, Vector3 dir)
        {
            Vector3 c = WorldCenter, h = Half;
            float tMin = 0, tMax = float.MaxValue;
            float[] o = { origin.x - c.x, origin.y - c.y, origin.z - c.z }, d = { dir.x, dir.y, dir.z }, e = { Mathf.Abs(h.x), Mathf.Abs(h.y), Mathf.Abs(h.z) };
            for (int i = 0; i < 3; i++)
            {
                if (Mathf.Abs(d[i]) < 1e-8f)
                {
                    if (o[i] < -e[i] || o[i] > e[i]) return null;
                    continue;
                }
                float t1 = (-e[i] - o[i]) / d[i], t2 = (e[i] - o[i]) / d[i];
                tMin = Mathf.Max(tMin, Mathf.Min(t1, t2));
                tMax = Mathf.Min(tMax, Mathf.Max(t1, t2));
                if (tMin > tMax) return null;
            }
            // An origin inside the box returns 0 as a hit, while the engine ignores a collider
            // that contains the ray's origin.
            return tMin;
        }
    }

    public class Collider2D : Component
    {
        public bool enabled = true;
        public bool isTrigger;
        public Vector2 offset;
    }

    public class BoxCollider2D : Collider2D
    {
        public Vector2 size = Vector2.one;
    }

    public class CircleCollider2D : Collider2D
    {
        public float radius = 0.5f;
    }

    public class Collision
    {
        public Collider collider;
        public Transform transform => collider.transform;
        public GameObject gameObject => collider.gameObject;
    }

    public class Collision2D
    {
        public Collider2D collider;
        public Transform transform => collider.transform;
        public GameObject gameObject => collider.gameObject;
    }

    public struct RaycastHit
    {
        public Vector3 point;
        public float distance;
        public Collider collider;
        public Transform transform => collider.transform;
    }

    public static class Physics
    {
        private static IEnumerable<Collider> Colliders() =>
            EngineLoop.SceneObjects().Where(g => g.activeInHierarchy).SelectMany(g => g.GetComponents<Collider>()).Where(c => c.enabled);

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity)
        {
            hitInfo = default;
            Vector3 dir = direction.normalized;
            bool hit = false;
            // Triggers are always skipped here; the engine by default lets raycasts hit triggers
            // (Physics.queriesHitTriggers is true) and also filters by layer mask, which this stub
            // does not take.
            foreach (Collider c in Colliders().Where(c => !c.isTrigger))
            {
                float? t = c.Raycast(origin, dir);
                if (t == null || t > maxDistance || (hit && t >= hitInfo.distance)) continue;
                hit = true;
                hitInfo = new RaycastHit { distance = t.Value, point = origin + dir * t.Value, collider = c };
            }
            return hit;
        }

        /// <summary>Colliders whose centre lies within the radius, or that contain the centre.</summary>
        public static Collider[] OverlapSphere(Vector3 position, float radius) =>
            Colliders().Where(c => Vector3.Distance(c.WorldCenter, position) <= radius || c.Contains(position)).ToArray();
    }
}
