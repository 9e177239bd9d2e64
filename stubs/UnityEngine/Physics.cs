// Stand-in for the Unity engine's physics (box colliders, rays, overlaps, rigid bodies); written for this
// project's tests and example from how src/ uses them, not Unity's code.
using System;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore }
    public enum ForceMode { Impulse, VelocityChange, Acceleration }

    public struct RaycastHit
    {
        public Vector3 point;
        public Vector3 normal;
        public float distance;
        public Collider collider;
    }

    public abstract class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger;
        public abstract Bounds bounds { get; }
        internal abstract bool Raycast(Vector3 origin, Vector3 dir, float maxDistance, out RaycastHit hit);
        internal abstract bool Overlaps(Vector3 centre, float radius);
    }

    public class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;

        Vector3 Lo => center - size * 0.5f;
        Vector3 Hi => center + size * 0.5f;

        public override Bounds bounds => Mesh.WorldBounds(transform.localToWorldMatrix, new Bounds(center, size));

        internal override bool Raycast(Vector3 origin, Vector3 dir, float maxDistance, out RaycastHit hit)
        {
            hit = default;
            Matrix4x4 inv = transform.worldToLocalMatrix;
            Vector3 o = inv.MultiplyPoint3x4(origin), d = inv.MultiplyVector(dir);
            float tMin = 0f, tMax = maxDistance;
            int axis = -1; float sign = 0f;
            Vector3 lo = Lo, hi = Hi;
            for (int i = 0; i < 3; i++)
            {
                float oi = i == 0 ? o.x : i == 1 ? o.y : o.z, di = i == 0 ? d.x : i == 1 ? d.y : d.z;
                float li = i == 0 ? lo.x : i == 1 ? lo.y : lo.z, hiI = i == 0 ? hi.x : i == 1 ? hi.y : hi.z;
                if (Math.Abs(di) < 1e-12f)
                {
                    if (oi < li || oi > hiI) return false;
                    continue;
                }
                float t1 = (li - oi) / di, t2 = (hiI - oi) / di, s = -1f;
                if (t1 > t2) { float tmp = t1; t1 = t2; t2 = tmp; s = 1f; }
                if (t1 > tMin) { tMin = t1; axis = i; sign = s; }
                if (t2 < tMax) tMax = t2;
                if (tMin > tMax) return false;
            }
            if (axis < 0) return false; // starts inside: the engine reports no hit
            Vector3 n = axis == 0 ? new Vector3(sign, 0, 0) : axis == 1 ? new Vector3(0, sign, 0) : new Vector3(0, 0, sign);
            // Normals go through the inverse transpose.
            Vector3 wn = new Vector3(inv.m00 * n.x + inv.m10 * n.y + inv.m20 * n.z,
                                     inv.m01 * n.x + inv.m11 * n.y + inv.m21 * n.z,
                                     inv.m02 * n.x + inv.m12 * n.y + inv.m22 * n.z).normalized;
            hit = new RaycastHit { point = origin + dir * tMin, normal = wn, distance = tMin, collider = this };
            return true;
        }

        internal override bool Overlaps(Vector3 centre, float radius)
        {
            Vector3 p = transform.worldToLocalMatrix.MultiplyPoint3x4(centre);
            Vector3 lo = Lo, hi = Hi;
            Vector3 q = new Vector3(Mathf.Clamp(p.x, lo.x, hi.x), Mathf.Clamp(p.y, lo.y, hi.y), Mathf.Clamp(p.z, lo.z, hi.z));
            return Vector3.Distance(transform.TransformPoint(q), centre) <= radius;
        }
    }

    public class Rigidbody : Component
    {
        public float mass = 1f;
        public bool isKinematic;
        public Vector3 velocity;

        /// <summary>
        /// Unity applies forces in its next physics step and ignores them on kinematic bodies. This
        /// stub changes velocity at once, even when isKinematic is set. For Impulse it divides by
        /// mass, so an impulse of (2,0,0) on a mass of 4 adds (0.5,0,0).
        /// </summary>
        public void AddForce(Vector3 force, ForceMode mode)
        {
            switch (mode)
            {
                case ForceMode.VelocityChange: velocity += force; break;
                case ForceMode.Impulse: velocity += force / mass; break;
                case ForceMode.Acceleration: velocity += force * Time.fixedDeltaTime; break;
            }
        }
    }

    public static class Physics
    {
        /// <summary>
        /// Unity's UseGlobal follows the global Physics.queriesHitTriggers setting. This stub has
        /// no such setting, so UseGlobal always lets triggers count, which matches Unity's default.
        /// </summary>
        static bool Eligible(Collider c, int mask, QueryTriggerInteraction q)
            => c.enabled && c.gameObject.activeInHierarchy && (mask & (1 << c.gameObject.layer)) != 0
               && !(c.isTrigger && q == QueryTriggerInteraction.Ignore);

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask)
            => Raycast(origin, direction, out hitInfo, maxDistance, layerMask, QueryTriggerInteraction.UseGlobal);

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction q)
        {
            hitInfo = default;
            bool any = false;
            Vector3 dir = direction.normalized;
            foreach (Collider c in Engine.Colliders.ToArray())
            {
                if (!Eligible(c, layerMask, q)) continue;
                if (c.Raycast(origin, dir, any ? hitInfo.distance : maxDistance, out RaycastHit h) && (!any || h.distance < hitInfo.distance))
                {
                    hitInfo = h;
                    any = true;
                }
            }
            return any;
        }

        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask, QueryTriggerInteraction q)
        {
            int n = 0;
            foreach (Collider c in Engine.Colliders.ToArray())
                if (n < results.Length && Eligible(c, layerMask, q) && c.Overlaps(position, radius)) results[n++] = c;
            return n;
        }
    }
}
