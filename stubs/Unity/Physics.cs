// Plain stand-in for Unity's physics queries written for this project; nothing is simulated or drawn.
using System;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct Ray
    {
        public Ray(Vector3 origin, Vector3 direction)
        {
            this.origin = origin;
            this.direction = direction.normalized;
        }

        public Vector3 origin { get; set; }
        public Vector3 direction { get; set; }
        public Vector3 GetPoint(float distance) => origin + direction * distance;
    }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; set; }
    }

    public class Rigidbody : Component
    {
    }

    public abstract class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }

        public abstract bool Raycast(Ray worldRay, out RaycastHit hit, float maxDistance);
        public abstract Vector3 ClosestPoint(Vector3 worldPoint);
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; } = Vector3.zero;
        public Vector3 size { get; set; } = Vector3.one;

        private void LocalBox(out Vector3 min, out Vector3 max)
        {
            var half = new Vector3(MathF.Abs(size.x), MathF.Abs(size.y), MathF.Abs(size.z)) * 0.5f;
            min = center - half;
            max = center + half;
        }

        public override bool Raycast(Ray worldRay, out RaycastHit hit, float maxDistance)
        {
            hit = default;
            Vector3 dirWorld = worldRay.direction.normalized;
            if (transform is null || dirWorld.sqrMagnitude == 0f) return false;

            // The ray goes to the box's local space; the affine map keeps the parameter t,
            // and t is the world distance because the world direction has unit length.
            Matrix4x4 toLocal = transform.worldToLocalMatrix;
            Vector3 o = toLocal.MultiplyPoint3x4(worldRay.origin);
            Vector3 d = toLocal.MultiplyVector(dirWorld);
            LocalBox(out Vector3 min, out Vector3 max);

            float tNear = float.NegativeInfinity, tFar = float.PositiveInfinity;
            int hitAxis = -1;
            float hitSign = 0f;
            for (int axis = 0; axis < 3; axis++)
            {
                float oi = Get(o, axis), di = Get(d, axis), lo = Get(min, axis), hi = Get(max, axis);
                if (MathF.Abs(di) < 1e-12f)
                {
                    if (oi < lo || oi > hi) return false;
                    continue;
                }
                float t1 = (lo - oi) / di, t2 = (hi - oi) / di;
                float sign = -1f;
                if (t1 > t2) { (t1, t2) = (t2, t1); sign = 1f; }
                if (t1 > tNear) { tNear = t1; hitAxis = axis; hitSign = sign; }
                if (t2 < tFar) tFar = t2;
                if (tNear > tFar) return false;
            }

            // A ray starting inside the box does not hit it.
            if (hitAxis < 0 || tNear < 0f || tNear > maxDistance) return false;

            // Face normal back to world space through the inverse transpose.
            var n = hitAxis switch
            {
                0 => new Vector3(toLocal.m00, toLocal.m01, toLocal.m02),
                1 => new Vector3(toLocal.m10, toLocal.m11, toLocal.m12),
                _ => new Vector3(toLocal.m20, toLocal.m21, toLocal.m22),
            };
            hit = new RaycastHit
            {
                point = worldRay.origin + dirWorld * tNear,
                normal = (n * hitSign).normalized,
                distance = tNear,
                collider = this,
            };
            return true;
        }

        public override Vector3 ClosestPoint(Vector3 worldPoint)
        {
            if (transform is null) return worldPoint;
            Vector3 p = transform.worldToLocalMatrix.MultiplyPoint3x4(worldPoint);
            LocalBox(out Vector3 min, out Vector3 max);
            var c = new Vector3(Mathf.Clamp(p.x, min.x, max.x), Mathf.Clamp(p.y, min.y, max.y), Mathf.Clamp(p.z, min.z, max.z));
            if (c.x == p.x && c.y == p.y && c.z == p.z) return worldPoint;
            return transform.localToWorldMatrix.MultiplyPoint3x4(c);
        }

        private static float Get(Vector3 v, int axis) => axis == 0 ? v.x : axis == 1 ? v.y : v.z;
    }

    public static class Physics
    {
        /// <summary>
        /// Uses every layer (-1) and ignores triggers. Unity's overload uses the default raycast
        /// layers, which leave out the Ignore Raycast layer, and UseGlobal.
        /// </summary>
        public static bool Raycast(Ray ray, out RaycastHit hit, float maxDistance) =>
            Raycast(ray.origin, ray.direction, out hit, maxDistance, -1, QueryTriggerInteraction.Ignore);

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float maxDistance,
            int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            hit = default;
            Vector3 dir = direction.normalized;
            if (dir.sqrMagnitude == 0f) return false;
            var ray = new Ray(origin, dir);
            bool found = false;
            foreach (var collider in Resources.FindObjectsOfTypeAll<Collider>())
            {
                GameObject go = collider.gameObject;
                if (!collider.enabled || go is null || !go.activeInHierarchy) continue;
                if ((layerMask & (1 << go.layer)) == 0) continue;
                // UseGlobal is treated the same as Ignore here. Unity reads
                // Physics.queriesHitTriggers, which is true by default, so triggers are hit.
                if (collider.isTrigger && queryTriggerInteraction != QueryTriggerInteraction.Collide) continue;
                if (collider.Raycast(ray, out var h, maxDistance) && (!found || h.distance < hit.distance))
                {
                    hit = h;
                    found = true;
                }
            }
            return found;
        }

        /// <summary>
        /// Empty because each query reads transform matrices directly. Unity copies pending
        /// transform changes into the physics scene here.
        /// </summary>
        public static void SyncTransforms() { }
    }
}
