// Stand-in for the Unity engine: rigidbodies, colliders, overlap and ray queries, layers.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ForceMode { Force, Acceleration, Impulse, VelocityChange }
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public class Rigidbody : Component
    {
        static readonly List<Rigidbody> All = new List<Rigidbody>();
        Vector3 _acceleration, _velocityChange;

        public Rigidbody() { All.Add(this); }

        public Vector3 linearVelocity { get; set; }
        public bool isKinematic { get; set; }
        public float mass { get; set; } = 1f;

        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            float m = Mathf.Max(1e-4f, mass);
            switch (mode)
            {
                case ForceMode.Force: _acceleration += force / m; break;
                case ForceMode.Acceleration: _acceleration += force; break;
                case ForceMode.Impulse: _velocityChange += force / m; break;
                default: _velocityChange += force; break;
            }
        }

        // One physics step: the forces added since the last one change the velocity, which moves the body.
        internal static void Simulate(float dt)
        {
            foreach (Rigidbody b in All.ToArray())
            {
                if (b == null) { All.Remove(b); continue; }
                if (!b.isKinematic)
                {
                    b.linearVelocity += b._acceleration * dt + b._velocityChange;
                    b.transform.position += b.linearVelocity * dt;
                }
                b._acceleration = b._velocityChange = Vector3.zero;
            }
        }
    }

    public class Collider : Component
    {
        internal static readonly List<Collider> All = new List<Collider>();

        public Collider() { All.Add(this); }

        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public Rigidbody attachedRigidbody { get { return GetComponentInParent<Rigidbody>(); } }
        public virtual Bounds bounds { get { return new Bounds(transform.position, Vector3.zero); } }

        internal bool Usable(int layerMask, QueryTriggerInteraction triggers)
        {
            return !Destroyed && enabled && gameObject.activeInHierarchy && (layerMask & (1 << gameObject.layer)) != 0
                && !(isTrigger && triggers == QueryTriggerInteraction.Ignore);
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        public override Bounds bounds { get { return transform.WorldBox(new Bounds(center, size)); } }
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        public override Bounds bounds { get { return sharedMesh != null ? transform.WorldBox(sharedMesh.bounds) : base.bounds; } }
    }

    public struct RaycastHit
    {
        public Collider collider { get; internal set; }
        public Vector3 point { get; internal set; }
        public Vector3 normal { get; internal set; }
        public float distance { get; internal set; }
    }

    public static class Physics
    {
        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            int n = 0;
            foreach (Collider c in Collider.All.ToArray())
            {
                if (n >= results.Length) break;
                if (c.Usable(layerMask, queryTriggerInteraction) && c.bounds.SqrDistance(position) <= radius * radius)
                    results[n++] = c;
            }
            return n;
        }

        // Against box colliders: the ray is taken into the box's own space and clipped by its slabs.
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            List<RaycastHit> hits = new List<RaycastHit>();
            Vector3 dir = direction.normalized;
            foreach (Collider c in Collider.All.ToArray())
            {
                BoxCollider box = c as BoxCollider;
                if (box == null || !c.Usable(layerMask, queryTriggerInteraction)) continue;
                Matrix4x4 toLocal = box.transform.worldToLocalMatrix;
                Vector3 o = toLocal.MultiplyPoint3x4(origin), d = toLocal.MultiplyVector(dir);
                Vector3 min = box.center - box.size * 0.5f, max = box.center + box.size * 0.5f;
                float enter = float.NegativeInfinity, exit = float.PositiveInfinity;
                int axis = -1;
                bool miss = false;
                for (int a = 0; a < 3 && !miss; a++)
                {
                    float oa = a == 0 ? o.x : a == 1 ? o.y : o.z, da = a == 0 ? d.x : a == 1 ? d.y : d.z;
                    float lo = a == 0 ? min.x : a == 1 ? min.y : min.z, hi = a == 0 ? max.x : a == 1 ? max.y : max.z;
                    if (Mathf.Abs(da) < 1e-8f) { miss = oa < lo || oa > hi; continue; }
                    float t1 = (lo - oa) / da, t2 = (hi - oa) / da;
                    if (t1 > t2) { float s = t1; t1 = t2; t2 = s; }
                    if (t1 > enter) { enter = t1; axis = a; }
                    exit = Mathf.Min(exit, t2);
                }
                // A ray that starts inside the box does not hit it, as in Unity.
                if (miss || axis < 0 || enter < 0f || enter > exit) continue;
                Vector3 localPoint = o + d * enter;
                float da2 = axis == 0 ? d.x : axis == 1 ? d.y : d.z;
                Vector3 localNormal = new Vector3(axis == 0 ? -Mathf.Sign(da2) : 0f, axis == 1 ? -Mathf.Sign(da2) : 0f, axis == 2 ? -Mathf.Sign(da2) : 0f);
                Matrix4x4 toWorld = box.transform.localToWorldMatrix;
                Vector3 point = toWorld.MultiplyPoint3x4(localPoint);
                float distance = Vector3.Distance(origin, point);
                if (distance > maxDistance) continue;
                // A face of the box stays square to its own axes under any scale, so only the rotation turns its normal.
                Vector3 normal = box.transform.rotation * localNormal;
                hits.Add(new RaycastHit { collider = c, point = point, normal = normal, distance = distance });
            }
            return hits.ToArray();
        }
    }

    public struct LayerMask
    {
        // Fixed layer numbers by name.
        static readonly string[] Names = new string[32];

        static LayerMask()
        {
            Names[0] = "Default"; Names[1] = "TransparentFX"; Names[2] = "Ignore Raycast"; Names[4] = "Water"; Names[5] = "UI";
            Names[9] = "character"; Names[10] = "piece"; Names[11] = "terrain"; Names[15] = "static_solid"; Names[28] = "vehicle";
        }

        public static int NameToLayer(string layerName) { return System.Array.IndexOf(Names, layerName); }

        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (string n in layerNames)
            {
                int layer = NameToLayer(n);
                if (layer >= 0) mask |= 1 << layer;
            }
            return mask;
        }
    }
}
