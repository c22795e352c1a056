// Stand-in for UnityEngine.Physics (PhysicsModule): scene queries without a physics engine.
// Queries are real geometry against every live, enabled collider of an active GameObject
// (box colliders by their oriented box, spheres and capsules by their shape, other colliders
// by their world bounds, mesh colliders by their triangles for rays), honouring the layer mask
// and triggers. Hits are sorted by distance.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Answers Unity's ray, sphere, capsule and box queries by testing collider geometry directly,
    /// with no physics simulation behind it. Candidates filters the registry's colliders by enabled
    /// state, active hierarchy, layer mask and trigger rule. Sweep and the Overlap*List helpers
    /// then ask each remaining collider for a hit, and the public overloads return that as a bool,
    /// the nearest hit, an array or a filled buffer. Obb supports the box tests, and LayerMask
    /// resolves names from a fixed table.
    /// </summary>
    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1, Collide = 2 }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Vector3 barycentricCoordinate { get; set; }
        public int triangleIndex { get; internal set; }
        internal Collider m_Collider;
        public Collider collider => m_Collider;
        public Transform transform
        {
            get
            {
                if (m_Collider == null) return null;
                Rigidbody rb = m_Collider.attachedRigidbody;
                return rb != null ? rb.transform : m_Collider.transform;
            }
        }
        public Rigidbody rigidbody => m_Collider != null ? m_Collider.attachedRigidbody : null;
    }

    public static class Physics
    {
        public const int IgnoreRaycastLayer = 1 << 2;
        public const int DefaultRaycastLayers = ~IgnoreRaycastLayer;
        public const int AllLayers = ~0;

        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);
        public static bool queriesHitTriggers { get; set; } = true;

        // Paires de colliders ignorées (gardées ; sans moteur, aucun contact à filtrer).
        static readonly HashSet<(Collider, Collider)> ignored = new HashSet<(Collider, Collider)>();

        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore = true)
        {
            if (ignore) ignored.Add((collider1, collider2)); else { ignored.Remove((collider1, collider2)); ignored.Remove((collider2, collider1)); }
        }
        public static bool GetIgnoreCollision(Collider collider1, Collider collider2) =>
            ignored.Contains((collider1, collider2)) || ignored.Contains((collider2, collider1));

        /// <summary>
        /// Does nothing in this stub, unlike Unity, which pushes pending Transform changes into the
        /// physics scene before the next query.
        /// </summary>
        public static void SyncTransforms() { }

        // ---- candidate colliders ----
        static Object[] s_Registry;
        static Collider[] s_Colliders = new Collider[0];
        internal static List<Collider> Candidates(int layerMask, QueryTriggerInteraction q)
        {
            bool triggers = q == QueryTriggerInteraction.Collide || (q == QueryTriggerInteraction.UseGlobal && queriesHitTriggers);
            var list = new List<Collider>();
            // Les colliders du registre, relus seulement quand un objet est cree ou detruit.
            Object[] snap = ObjectRegistry.Snapshot();
            if (!ReferenceEquals(snap, s_Registry))
            {
                var all = new List<Collider>();
                foreach (Object o in snap) if (o is Collider k) all.Add(k);
                s_Colliders = all.ToArray();
                s_Registry = snap;
            }
            foreach (Collider c in s_Colliders)
            {
                if (c == null || !c.enabled) continue;
                GameObject go = c.gameObject;
                if (go == null || !go.activeInHierarchy) continue;
                if ((layerMask & (1 << go.layer)) == 0) continue;
                if (c.isTrigger && !triggers) continue;
                list.Add(c);
            }
            return list;
        }

        // ---- sweeps: a ray (radius 0) or a sphere (radius r) ----
        static List<RaycastHit> Sweep(Vector3 origin, Vector3 direction, float radius, float maxDistance, int layerMask, QueryTriggerInteraction q)
        {
            var hits = new List<RaycastHit>();
            float len = direction.magnitude;
            if (len < 1e-8f || float.IsNaN(maxDistance) || maxDistance < 0f) return hits;
            Vector3 d = direction / len;
            foreach (Collider c in Candidates(layerMask, q))
                if (c.SweepShape(origin, d, radius, maxDistance, out RaycastHit h)) hits.Add(h);
            hits.Sort((a, b) => a.distance.CompareTo(b.distance));
            return hits;
        }

        static bool First(List<RaycastHit> hits, out RaycastHit hitInfo)
        {
            hitInfo = hits.Count > 0 ? hits[0] : default;
            return hits.Count > 0;
        }

        static int Fill<T>(List<T> src, T[] results)
        {
            if (results == null) return 0;
            int n = Math.Min(src.Count, results.Length);
            for (int i = 0; i < n; i++) results[i] = src[i];
            return n;
        }

        // Raycast
        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Sweep(origin, direction, 0f, maxDistance, layerMask, queryTriggerInteraction).Count > 0;
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            First(Sweep(origin, direction, 0f, maxDistance, layerMask, queryTriggerInteraction), out hitInfo);
        public static bool Raycast(Ray ray, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Raycast(ray.origin, ray.direction, maxDistance, layerMask, queryTriggerInteraction);
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Raycast(ray.origin, ray.direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Sweep(origin, direction, 0f, maxDistance, layerMask, queryTriggerInteraction).ToArray();
        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            RaycastAll(ray.origin, ray.direction, maxDistance, layerMask, queryTriggerInteraction);

        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Fill(Sweep(origin, direction, 0f, maxDistance, layerMask, queryTriggerInteraction), results);
        public static int RaycastNonAlloc(Ray ray, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            RaycastNonAlloc(ray.origin, ray.direction, results, maxDistance, layerMask, queryTriggerInteraction);

        // Linecast
        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Linecast(start, end, out _, layerMask, queryTriggerInteraction);
        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            Vector3 d = end - start;
            return Raycast(start, d, out hitInfo, d.magnitude, layerMask, queryTriggerInteraction);
        }

        // SphereCast
        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            First(Sweep(origin, direction, Mathf.Max(0f, radius), maxDistance, layerMask, queryTriggerInteraction), out hitInfo);
        public static bool SphereCast(Ray ray, float radius, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            SphereCast(ray.origin, radius, ray.direction, out _, maxDistance, layerMask, queryTriggerInteraction);
        public static bool SphereCast(Ray ray, float radius, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            SphereCast(ray.origin, radius, ray.direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);
        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Sweep(origin, direction, Mathf.Max(0f, radius), maxDistance, layerMask, queryTriggerInteraction).ToArray();
        public static RaycastHit[] SphereCastAll(Ray ray, float radius, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            SphereCastAll(ray.origin, radius, ray.direction, maxDistance, layerMask, queryTriggerInteraction);

        // CapsuleCast: the capsule is swept as spheres spaced along its segment; the nearest hit wins.
        public static bool CapsuleCast(Vector3 point1, Vector3 point2, float radius, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            CapsuleCast(point1, point2, radius, direction, out _, maxDistance, layerMask, queryTriggerInteraction);
        /// <summary>
        /// SegmentSamples caps the steps at 256, so on long capsules the sampled spheres end up
        /// wider apart than half the radius. For example, a 10 m segment with radius 0.02 would
        /// need 1000 steps but gets 256, about 0.039 m apart, whereas Unity sweeps the exact
        /// capsule shape.
        /// </summary>
        public static bool CapsuleCast(Vector3 point1, Vector3 point2, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            hitInfo = default;
            bool found = false;
            foreach (Vector3 p in SegmentSamples(point1, point2, radius))
            {
                if (SphereCast(p, radius, direction, out RaycastHit h, maxDistance, layerMask, queryTriggerInteraction) && (!found || h.distance < hitInfo.distance))
                { hitInfo = h; found = true; }
            }
            return found;
        }

        // Points along a segment spaced by at most half the radius (at least both ends).
        internal static IEnumerable<Vector3> SegmentSamples(Vector3 a, Vector3 b, float radius)
        {
            float len = Vector3.Distance(a, b);
            int n = Mathf.Max(1, Mathf.CeilToInt(len / Mathf.Max(0.01f, radius * 0.5f)));
            n = Math.Min(n, 256);
            for (int i = 0; i <= n; i++) yield return Vector3.Lerp(a, b, i / (float)n);
        }

        // ---- overlaps ----
        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            OverlapSphereList(position, radius, layerMask, queryTriggerInteraction).ToArray();
        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Fill(OverlapSphereList(position, radius, layerMask, queryTriggerInteraction), results);
        public static bool CheckSphere(Vector3 position, float radius, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            OverlapSphereList(position, radius, layerMask, queryTriggerInteraction).Count > 0;

        static List<Collider> OverlapSphereList(Vector3 position, float radius, int layerMask, QueryTriggerInteraction q)
        {
            var list = new List<Collider>();
            foreach (Collider c in Candidates(layerMask, q))
                if (c.OverlapsSphere(position, radius)) list.Add(c);
            return list;
        }

        public static Collider[] OverlapCapsule(Vector3 point0, Vector3 point1, float radius, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            OverlapCapsuleList(point0, point1, radius, layerMask, queryTriggerInteraction).ToArray();
        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            OverlapCapsuleList(start, end, radius, layerMask, queryTriggerInteraction).Count > 0;

        static List<Collider> OverlapCapsuleList(Vector3 a, Vector3 b, float radius, int layerMask, QueryTriggerInteraction q)
        {
            var list = new List<Collider>();
            foreach (Collider c in Candidates(layerMask, q))
                if (c.OverlapsCapsule(a, b, radius)) list.Add(c);
            return list;
        }

        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents) => OverlapBox(center, halfExtents, Quaternion.identity);
        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            OverlapBoxList(center, halfExtents, orientation, layerMask, queryTriggerInteraction).ToArray();
        public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Collider[] results) => OverlapBoxNonAlloc(center, halfExtents, results, Quaternion.identity);
        public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Collider[] results, Quaternion orientation, int mask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Fill(OverlapBoxList(center, halfExtents, orientation, mask, queryTriggerInteraction), results);
        public static bool CheckBox(Vector3 center, Vector3 halfExtents) => CheckBox(center, halfExtents, Quaternion.identity);
        public static bool CheckBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layermask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            OverlapBoxList(center, halfExtents, orientation, layermask, queryTriggerInteraction).Count > 0;

        static List<Collider> OverlapBoxList(Vector3 center, Vector3 half, Quaternion rot, int layerMask, QueryTriggerInteraction q)
        {
            var list = new List<Collider>();
            var box = new Obb(center, rot * new Vector3(Mathf.Abs(half.x), 0f, 0f), rot * new Vector3(0f, Mathf.Abs(half.y), 0f), rot * new Vector3(0f, 0f, Mathf.Abs(half.z)));
            foreach (Collider c in Candidates(layerMask, q))
                if (c.OverlapsBox(box)) list.Add(c);
            return list;
        }
    }

    // Boîte orientée : centre et trois demi-axes (vecteurs monde).
    internal struct Obb
    {
        public Vector3 c, a0, a1, a2;
        public Obb(Vector3 c, Vector3 a0, Vector3 a1, Vector3 a2) { this.c = c; this.a0 = a0; this.a1 = a1; this.a2 = a2; }
        public static Obb FromBounds(Bounds b) =>
            new Obb(b.center, new Vector3(b.extents.x, 0f, 0f), new Vector3(0f, b.extents.y, 0f), new Vector3(0f, 0f, b.extents.z));

        static Vector3 Unit(Vector3 v, Vector3 fallback) { float m = v.magnitude; return m > 1e-8f ? v / m : fallback; }

        // Point de la boîte le plus proche de p (p lui-même à l'intérieur).
        public Vector3 Closest(Vector3 p)
        {
            Vector3 d = p - c, r = c;
            foreach (Vector3 a in new[] { a0, a1, a2 })
            {
                float len = a.magnitude;
                if (len < 1e-8f) continue;
                Vector3 u = a / len;
                r += u * Mathf.Clamp(Vector3.Dot(d, u), -len, len);
            }
            return r;
        }

        float Radius(Vector3 axis) =>
            Mathf.Abs(Vector3.Dot(a0, axis)) + Mathf.Abs(Vector3.Dot(a1, axis)) + Mathf.Abs(Vector3.Dot(a2, axis));

        // Test des axes séparateurs (15 axes).
        public bool Intersects(Obb o)
        {
            Vector3[] A = { Unit(a0, Vector3.right), Unit(a1, Vector3.up), Unit(a2, Vector3.forward) };
            Vector3[] B = { Unit(o.a0, Vector3.right), Unit(o.a1, Vector3.up), Unit(o.a2, Vector3.forward) };
            Vector3 t = o.c - c;
            var axes = new List<Vector3>(15);
            axes.AddRange(A); axes.AddRange(B);
            foreach (Vector3 x in A) foreach (Vector3 y in B) axes.Add(Vector3.Cross(x, y));
            foreach (Vector3 ax in axes)
            {
                if (ax.sqrMagnitude < 1e-10f) continue;
                Vector3 l = ax.normalized;
                if (Mathf.Abs(Vector3.Dot(t, l)) > Radius(l) + o.Radius(l) + 1e-5f) return false;
            }
            return true;
        }
    }

    public struct LayerMask
    {
        // Table fixe des calques : ceux d'Unity et ceux du jeu que le mod nomme.
        static readonly string[] names = new string[32];
        static LayerMask()
        {
            names[0] = "Default"; names[1] = "TransparentFX"; names[2] = "Ignore Raycast"; names[4] = "Water"; names[5] = "UI";
            names[8] = "PhysGrabObject"; names[9] = "PhysGrabObjectCart"; names[10] = "PhysGrabObjectHinge"; names[11] = "StaticGrabObject";
        }

        int m_Mask;
        public int value { get => m_Mask; set => m_Mask = value; }

        public static implicit operator int(LayerMask mask) => mask.m_Mask;
        public static implicit operator LayerMask(int intVal) => new LayerMask { m_Mask = intVal };

        /// <summary>
        /// Layer names come only from the table filled in the static constructor, unlike Unity,
        /// which reads them from the project's layer settings. Any layer missing from the table
        /// gives an empty string here, and NameToLayer gives -1 for it.
        /// </summary>
        public static string LayerToName(int layer) => layer >= 0 && layer < 32 ? names[layer] ?? "" : "";
        public static int NameToLayer(string layerName)
        {
            for (int i = 0; i < 32; i++) if (names[i] != null && names[i] == layerName) return i;
            return -1;
        }
        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            if (layerNames == null) return 0;
            foreach (string n in layerNames) { int l = NameToLayer(n); if (l >= 0) mask |= 1 << l; }
            return mask;
        }
    }
}
