// Stand-in for Unity's physics (Unity can't be had here): rigidbodies integrated on the fixed step (gravity, forces,
// damping, resting on colliders below), box-shaped colliders and ray/overlap queries against them.
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// VelocityChange (2) is missing from this ForceMode. A value cast to it reaches the default
    /// cases below, which add it straight to the velocity, as Unity's VelocityChange does.
    /// </summary>
    public enum ForceMode { Force = 0, Impulse = 1, Acceleration = 5 }
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct RaycastHit
    {
        public Vector3 point, normal;
        public float distance;
        public Collider collider { get; internal set; }
        public Transform transform => collider != null ? collider.transform : null;
    }

    public class Rigidbody : Component
    {
        public Vector3 linearVelocity, angularVelocity;
        public bool isKinematic, useGravity = true, freezeRotation;
        public float mass = 1f, linearDamping, angularDamping = 0.05f, maxAngularVelocity = 50f;
        Vector3 m_Force, m_Torque;   // accelerations gathered for the next step

        public Vector3 position { get => transform.position; set => transform.position = value; }

        internal override void EngineOnEnable() => Physics.Add(Physics.bodies, this);

        public void AddForce(Vector3 f, ForceMode mode = ForceMode.Force)
        {
            if (isKinematic) return;
            switch (mode)
            {
                case ForceMode.Force: m_Force += f / mass; break;
                case ForceMode.Acceleration: m_Force += f; break;
                case ForceMode.Impulse: linearVelocity += f / mass; break;
                default: linearVelocity += f; break;
            }
        }


        // Torque treats the body as a unit sphere of its mass (inertia = mass).
        public void AddTorque(Vector3 t, ForceMode mode = ForceMode.Force)
        {
            if (isKinematic) return;
            switch (mode)
            {
                case ForceMode.Force: m_Torque += t / mass; break;
                case ForceMode.Acceleration: m_Torque += t; break;
                case ForceMode.Impulse: angularVelocity += t / mass; break;
                default: angularVelocity += t; break;
            }
        }

        // Semi-implicit Euler step, then a stop on whatever collider lies under the body's own colliders.
        internal void Step(float dt)
        {
            if (isKinematic) { m_Force = m_Torque = Vector3.zero; return; }
            Vector3 acc = m_Force + (useGravity ? Physics.gravity : Vector3.zero);
            linearVelocity = (linearVelocity + acc * dt) / (1f + dt * linearDamping);
            angularVelocity = freezeRotation ? Vector3.zero : (angularVelocity + m_Torque * dt) / (1f + dt * angularDamping);
            if (angularVelocity.magnitude > maxAngularVelocity) angularVelocity = angularVelocity.normalized * maxAngularVelocity;
            m_Force = m_Torque = Vector3.zero;

            List<Collider> own = Own();
            Bounds before = Extent(own, out bool solid);
            Transform t = transform;
            t.position += linearVelocity * dt;
            float w = angularVelocity.magnitude;
            if (w > 1e-6f) t.rotation = Quaternion.AngleAxis(w * dt * Mathf.Rad2Deg, angularVelocity / w) * t.rotation;
            // Only a downward move is checked against colliders. Sideways or upward motion passes
            // through them, and a body never pushes another, unlike with Unity's solver.
            if (!solid || linearVelocity.y > 0f) return;

            // Cast down from the old centre height to the new bottom: a collider top in between stops the fall.
            Bounds after = Extent(own, out _);
            Vector3 from = new Vector3(after.center.x, Mathf.Max(before.center.y, after.center.y), after.center.z);
            float reach = from.y - after.min.y;
            if (Physics.Cast(from, Vector3.down, reach, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore, this, out RaycastHit hit)
                && hit.point.y > after.min.y)
            {
                t.position += new Vector3(0f, hit.point.y - after.min.y, 0f);
                // Landing zeroes the vertical speed and applies a fixed damping. There is no
                // bounce and no material friction, unlike Unity.
                linearVelocity = new Vector3(linearVelocity.x, 0f, linearVelocity.z) / (1f + dt * 4f);   // ground friction
                angularVelocity /= 1f + dt * 4f;
            }
        }

        List<Collider> Own()
        {
            var list = new List<Collider>();
            foreach (Collider c in GetComponentsInChildren<Collider>())
                if (c.enabled && !c.isTrigger && c.attachedRigidbody == this) list.Add(c);
            return list;
        }

        Bounds Extent(List<Collider> own, out bool solid)
        {
            solid = own.Count > 0;
            if (!solid) return new Bounds(transform.position, Vector3.zero);
            Bounds b = own[0].bounds;
            foreach (Collider c in own) b.Encapsulate(c.bounds);
            return b;
        }
    }

    // Every collider is queried as an oriented box in its transform's space (spheres and capsules by their boxes).
    public class Collider : Component
    {
        bool m_Enabled = true;
        public bool isTrigger;
        public bool enabled { get => m_Enabled; set => m_Enabled = value; }
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();
        internal virtual Vector3 BoxCenter => Vector3.zero;
        internal virtual Vector3 BoxSize => Vector3.one;
        public Bounds bounds => Geometry.WorldBounds(transform.localToWorldMatrix, BoxCenter, BoxSize * 0.5f);

        internal override void EngineOnEnable() => Physics.Add(Physics.colliders, this);
        internal bool Live => this != null && m_Enabled && gameObject.activeInHierarchy;

        // Nearest point of the box to p (p itself when inside).
        public Vector3 ClosestPoint(Vector3 p)
        {
            Vector3 l = transform.InverseTransformPoint(p) - BoxCenter, h = BoxSize * 0.5f;
            return transform.TransformPoint(BoxCenter + new Vector3(Mathf.Clamp(l.x, -h.x, h.x), Mathf.Clamp(l.y, -h.y, h.y), Mathf.Clamp(l.z, -h.z, h.z)));
        }

        // Slab test in the box's local space; t stays in world units because the direction keeps its scale.
        internal bool Ray(Vector3 origin, Vector3 dir, float maxDistance, out RaycastHit hit)
        {
            hit = default;
            Matrix4x4 w2l = transform.worldToLocalMatrix;
            Vector3 o = w2l.MultiplyPoint3x4(origin) - BoxCenter, d = w2l.MultiplyVector(dir), h = BoxSize * 0.5f;
            float tMin = 0f, tMax = maxDistance;
            int axis = -1; float sign = 0f;
            for (int i = 0; i < 3; i++)
            {
                if (Mathf.Abs(d[i]) < 1e-9f) { if (o[i] < -h[i] || o[i] > h[i]) return false; continue; }
                float t1 = (-h[i] - o[i]) / d[i], t2 = (h[i] - o[i]) / d[i];
                float s = -1f;
                if (t1 > t2) { float x = t1; t1 = t2; t2 = x; s = 1f; }
                if (t1 > tMin) { tMin = t1; axis = i; sign = s; }
                if (t2 < tMax) tMax = t2;
                if (tMin > tMax) return false;
            }
            if (axis < 0) return false;   // the ray starts inside: Unity reports no hit
            Vector3 n = Vector3.zero; n[axis] = sign;
            hit.distance = tMin;
            hit.point = origin + dir * tMin;
            hit.normal = transform.TransformDirection(n).normalized;
            hit.collider = this;
            return true;
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center, size = Vector3.one;
        internal override Vector3 BoxCenter => center;
        internal override Vector3 BoxSize => size;
    }

    public class SphereCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f;
        internal override Vector3 BoxCenter => center;
        internal override Vector3 BoxSize => Vector3.one * (radius * 2f);
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f, height = 2f;
        public int direction = 1;
        internal override Vector3 BoxCenter => center;
        internal override Vector3 BoxSize { get { Vector3 s = Vector3.one * (radius * 2f); s[direction] = Mathf.Max(height, radius * 2f); return s; } }
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh;
        internal override Vector3 BoxCenter => sharedMesh != null ? sharedMesh.bounds.center : Vector3.zero;
        internal override Vector3 BoxSize => sharedMesh != null ? sharedMesh.bounds.size : Vector3.zero;
    }

    /// <summary>
    /// Joint has no members and links nothing here, unlike Unity's joints, which constrain their
    /// body to another.
    /// </summary>
    public class Joint : Component { }

    public static class Physics
    {
        public const int IgnoreRaycastLayer = 4, DefaultRaycastLayers = ~IgnoreRaycastLayer, AllLayers = -1;
        public static Vector3 gravity = new Vector3(0f, -9.81f, 0f);
        public static bool queriesHitTriggers = true;
        internal static readonly List<Rigidbody> bodies = new List<Rigidbody>();
        internal static readonly List<Collider> colliders = new List<Collider>();

        internal static void Add<T>(List<T> list, T item) where T : Component { if (!list.Contains(item)) list.Add(item); }

        // Steps every active rigidbody (the frame loop calls this after each FixedUpdate).
        public static void Simulate(float step)
        {
            bodies.RemoveAll(b => b == null);
            foreach (Rigidbody b in bodies.ToArray())
                if (b != null && b.gameObject.activeInHierarchy) b.Step(step);
        }

        static List<Collider> Query(int layerMask, QueryTriggerInteraction q, Rigidbody skip)
        {
            colliders.RemoveAll(c => c == null);
            bool triggers = q == QueryTriggerInteraction.Collide || (q == QueryTriggerInteraction.UseGlobal && queriesHitTriggers);
            return colliders.FindAll(c => c.Live && (layerMask & (1 << c.gameObject.layer)) != 0 && (triggers || !c.isTrigger)
                && (skip == null || c.attachedRigidbody != skip));
        }

        static List<RaycastHit> Hits(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction q, Rigidbody skip)
        {
            var hits = new List<RaycastHit>();
            if (direction.sqrMagnitude < 1e-12f) return hits;
            Vector3 dir = direction.normalized;
            foreach (Collider c in Query(layerMask, q, skip))
                if (c.Ray(origin, dir, maxDistance, out RaycastHit h)) hits.Add(h);
            hits.Sort((a, b) => a.distance.CompareTo(b.distance));
            return hits;
        }

        internal static bool Cast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction q, Rigidbody skip, out RaycastHit hit)
        {
            List<RaycastHit> hits = Hits(origin, direction, maxDistance, layerMask, q, skip);
            hit = hits.Count > 0 ? hits[0] : default;
            return hits.Count > 0;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Cast(origin, direction, maxDistance, layerMask, queryTriggerInteraction, null, out hitInfo);

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Query(layerMask, queryTriggerInteraction, null).FindAll(c => (c.ClosestPoint(position) - position).sqrMagnitude <= radius * radius).ToArray();
    }
}
