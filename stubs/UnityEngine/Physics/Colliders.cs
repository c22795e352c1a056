// Stand-in for UnityEngine collider components (PhysicsModule): Collider, BoxCollider,
// SphereCollider, CapsuleCollider, MeshCollider. Each keeps its shape data and answers the
// geometric questions the Physics queries ask (world bounds, closest point, ray/sphere sweep,
// overlaps). No contacts are simulated.
using System;

namespace UnityEngine
{
    public class Collider : Component
    {
        bool m_Enabled = true;
        public bool enabled { get => m_Enabled; set => m_Enabled = value; }
        public bool isTrigger { get; set; }
        public float contactOffset { get; set; } = 0.01f;

        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();

        // Boîte englobante monde de la forme.
        public Bounds bounds => WorldBounds();
        internal virtual Bounds WorldBounds() => new Bounds(transform.position, Vector3.zero);

        public Vector3 ClosestPoint(Vector3 position) => ClosestShape(position);
        public Vector3 ClosestPointOnBounds(Vector3 position)
        {
            Bounds b = bounds;
            Vector3 mn = b.min, mx = b.max;
            return new Vector3(Mathf.Clamp(position.x, mn.x, mx.x), Mathf.Clamp(position.y, mn.y, mx.y), Mathf.Clamp(position.z, mn.z, mx.z));
        }

        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default;
            float len = ray.direction.magnitude;
            if (len < 1e-8f) return false;
            return SweepShape(ray.origin, ray.direction / len, 0f, maxDistance, out hitInfo);
        }

        // ---- géométrie, redéfinie par chaque forme ----

        // Point de la forme le plus proche de p (p lui-même à l'intérieur).
        internal virtual Vector3 ClosestShape(Vector3 p) => ClosestPointOnBounds(p);

        // Balayage d'une sphère de rayon r (0 : un rayon) de o selon d (unitaire). Une origine déjà
        // dans la forme ne touche pas, comme dans Unity.
        internal virtual bool SweepShape(Vector3 o, Vector3 d, float r, float max, out RaycastHit hit) =>
            SweepObb(Obb.FromBounds(bounds), o, d, r, max, out hit);

        internal virtual bool OverlapsSphere(Vector3 c, float r) => (ClosestShape(c) - c).sqrMagnitude <= r * r;

        internal virtual bool OverlapsCapsule(Vector3 a, Vector3 b, float r)
        {
            foreach (Vector3 p in Physics.SegmentSamples(a, b, r)) if (OverlapsSphere(p, r)) return true;
            return false;
        }

        internal virtual bool OverlapsBox(Obb box) => Obb.FromBounds(bounds).Intersects(box);

        // ---- outils communs ----

        internal RaycastHit MakeHit(Vector3 o, Vector3 d, float t, Vector3 n, float r)
        {
            var h = new RaycastHit { distance = t, normal = n, point = o + d * t - n * r };
            h.m_Collider = this;
            return h;
        }

        // Rayon contre une boîte orientée gonflée de r (coins approchés par la boîte gonflée).
        internal bool SweepObb(Obb box, Vector3 o, Vector3 d, float r, float max, out RaycastHit hit)
        {
            hit = default;
            float tmin = float.NegativeInfinity, tmax = float.PositiveInfinity;
            Vector3 nmin = Vector3.zero;
            Vector3[] axes = { box.a0, box.a1, box.a2 };
            Vector3[] fallback = { Vector3.right, Vector3.up, Vector3.forward };
            Vector3 rel = o - box.c;
            for (int i = 0; i < 3; i++)
            {
                float half = axes[i].magnitude;
                Vector3 u = half > 1e-8f ? axes[i] / half : fallback[i];
                half += r;
                float e = Vector3.Dot(rel, u), f = Vector3.Dot(d, u);
                if (Mathf.Abs(f) < 1e-9f)
                {
                    if (e < -half || e > half) return false;
                    continue;
                }
                float t1 = (-half - e) / f, t2 = (half - e) / f;
                Vector3 n1 = -u;
                if (t1 > t2) { (t1, t2) = (t2, t1); n1 = u; }
                if (t1 > tmin) { tmin = t1; nmin = n1; }
                if (t2 < tmax) tmax = t2;
                if (tmin > tmax) return false;
            }
            if (tmin < 0f || tmin > max) return false;
            hit = MakeHit(o, d, tmin, nmin, r);
            return true;
        }

        // Rayon contre une sphère ; faux si l'origine est dedans.
        internal static bool RaySphere(Vector3 o, Vector3 d, Vector3 c, float R, out float t)
        {
            t = 0f;
            Vector3 m = o - c;
            float b = Vector3.Dot(m, d), cc = Vector3.Dot(m, m) - R * R;
            if (cc <= 0f) return false;
            if (b > 0f) return false;
            float disc = b * b - cc;
            if (disc < 0f) return false;
            t = -b - Mathf.Sqrt(disc);
            return t >= 0f;
        }

        internal static Bounds TransformBounds(Transform tr, Vector3 center, Vector3 extents)
        {
            bool first = true;
            Bounds b = default;
            for (int i = 0; i < 8; i++)
            {
                Vector3 p = tr.TransformPoint(center + new Vector3((i & 1) == 0 ? -extents.x : extents.x, (i & 2) == 0 ? -extents.y : extents.y, (i & 4) == 0 ? -extents.z : extents.z));
                if (first) { b = new Bounds(p, Vector3.zero); first = false; } else b.Encapsulate(p);
            }
            return b;
        }

        internal static Vector3 AbsScale(Transform tr)
        {
            Vector3 s = tr.lossyScale;
            return new Vector3(Mathf.Abs(s.x), Mathf.Abs(s.y), Mathf.Abs(s.z));
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; } = Vector3.zero;
        public Vector3 size { get; set; } = Vector3.one;

        // La boîte orientée monde : centre et demi-axes (rotation et échelle du transform).
        internal Obb WorldObb()
        {
            Matrix4x4 m = transform.localToWorldMatrix;
            Vector3 h = size * 0.5f;
            return new Obb(m.MultiplyPoint3x4(center), m.MultiplyVector(new Vector3(h.x, 0f, 0f)),
                m.MultiplyVector(new Vector3(0f, h.y, 0f)), m.MultiplyVector(new Vector3(0f, 0f, h.z)));
        }

        internal override Bounds WorldBounds() => TransformBounds(transform, center, size * 0.5f);
        internal override Vector3 ClosestShape(Vector3 p) => WorldObb().Closest(p);
        internal override bool SweepShape(Vector3 o, Vector3 d, float r, float max, out RaycastHit hit) => SweepObb(WorldObb(), o, d, r, max, out hit);
        internal override bool OverlapsBox(Obb box) => WorldObb().Intersects(box);
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; } = Vector3.zero;
        public float radius { get; set; } = 0.5f;

        internal Vector3 WorldCenter => transform.TransformPoint(center);
        internal float WorldRadius { get { Vector3 s = AbsScale(transform); return Mathf.Abs(radius) * Mathf.Max(s.x, Mathf.Max(s.y, s.z)); } }

        internal override Bounds WorldBounds() => new Bounds(WorldCenter, Vector3.one * (2f * WorldRadius));
        internal override Vector3 ClosestShape(Vector3 p)
        {
            Vector3 c = WorldCenter, v = p - c;
            float R = WorldRadius;
            return v.sqrMagnitude <= R * R ? p : c + v.normalized * R;
        }
        internal override bool SweepShape(Vector3 o, Vector3 d, float r, float max, out RaycastHit hit)
        {
            hit = default;
            Vector3 c = WorldCenter;
            if (!RaySphere(o, d, c, WorldRadius + r, out float t) || t > max) return false;
            hit = MakeHit(o, d, t, ((o + d * t) - c).normalized, r);
            return true;
        }
        internal override bool OverlapsBox(Obb box)
        {
            Vector3 c = WorldCenter;
            float R = WorldRadius;
            return (box.Closest(c) - c).sqrMagnitude <= R * R;
        }
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; } = Vector3.zero;
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        // 0 : X, 1 : Y, 2 : Z.
        public int direction { get; set; } = 1;

        // Segment et rayon monde : la hauteur suit l'échelle de l'axe, le rayon la plus grande des deux autres.
        internal void WorldSegment(out Vector3 a, out Vector3 b, out float R)
        {
            Transform tr = transform;
            Vector3 s = AbsScale(tr);
            int ax = Mathf.Clamp(direction, 0, 2);
            float sa = ax == 0 ? s.x : ax == 1 ? s.y : s.z;
            float so = ax == 0 ? Mathf.Max(s.y, s.z) : ax == 1 ? Mathf.Max(s.x, s.z) : Mathf.Max(s.x, s.y);
            R = Mathf.Abs(radius) * so;
            Vector3 local = ax == 0 ? Vector3.right : ax == 1 ? Vector3.up : Vector3.forward;
            Vector3 dir = tr.TransformDirection(local);
            float half = Mathf.Max(0f, Mathf.Abs(height) * sa * 0.5f - R);
            Vector3 c = tr.TransformPoint(center);
            a = c - dir * half;
            b = c + dir * half;
        }

        internal static Vector3 ClosestOnSegment(Vector3 a, Vector3 b, Vector3 p)
        {
            Vector3 ab = b - a;
            float l2 = ab.sqrMagnitude;
            if (l2 < 1e-12f) return a;
            return a + ab * Mathf.Clamp01(Vector3.Dot(p - a, ab) / l2);
        }

        internal override Bounds WorldBounds()
        {
            WorldSegment(out Vector3 a, out Vector3 b, out float R);
            var bb = new Bounds(a, Vector3.one * (2f * R));
            bb.Encapsulate(new Bounds(b, Vector3.one * (2f * R)));
            return bb;
        }

        internal override Vector3 ClosestShape(Vector3 p)
        {
            WorldSegment(out Vector3 a, out Vector3 b, out float R);
            Vector3 q = ClosestOnSegment(a, b, p), v = p - q;
            return v.sqrMagnitude <= R * R ? p : q + v.normalized * R;
        }

        internal override bool SweepShape(Vector3 o, Vector3 d, float r, float max, out RaycastHit hit)
        {
            hit = default;
            WorldSegment(out Vector3 a, out Vector3 b, out float R);
            R += r;
            if ((ClosestOnSegment(a, b, o) - o).sqrMagnitude <= R * R) return false;
            float best = float.PositiveInfinity;
            Vector3 bestN = Vector3.zero;
            // Cylindre entre les deux extrémités.
            Vector3 ab = b - a;
            float L = ab.magnitude;
            if (L > 1e-6f)
            {
                Vector3 ax = ab / L, m = o - a;
                Vector3 dp = d - ax * Vector3.Dot(d, ax), mp = m - ax * Vector3.Dot(m, ax);
                float A = Vector3.Dot(dp, dp), B = 2f * Vector3.Dot(mp, dp), C = Vector3.Dot(mp, mp) - R * R;
                float disc = B * B - 4f * A * C;
                if (A > 1e-10f && disc >= 0f)
                {
                    float t = (-B - Mathf.Sqrt(disc)) / (2f * A);
                    float s = Vector3.Dot(m + d * t, ax);
                    if (t >= 0f && s >= 0f && s <= L) { best = t; bestN = (mp + dp * t).normalized; }
                }
            }
            // Les deux calottes.
            foreach (Vector3 c in new[] { a, b })
                if (RaySphere(o, d, c, R, out float ts) && ts < best) { best = ts; bestN = ((o + d * ts) - c).normalized; }
            if (float.IsPositiveInfinity(best) || best > max) return false;
            hit = MakeHit(o, d, best, bestN, r);
            return true;
        }

        internal override bool OverlapsSphere(Vector3 c, float r)
        {
            WorldSegment(out Vector3 a, out Vector3 b, out float R);
            return (ClosestOnSegment(a, b, c) - c).sqrMagnitude <= (R + r) * (R + r);
        }

        internal override bool OverlapsBox(Obb box)
        {
            WorldSegment(out Vector3 a, out Vector3 b, out float R);
            foreach (Vector3 p in Physics.SegmentSamples(a, b, R))
                if ((box.Closest(p) - p).sqrMagnitude <= R * R) return true;
            return false;
        }
    }

    public class MeshCollider : Collider
    {
        // Comme AddComponent dans Unity : sans maillage donné, celui du MeshFilter voisin.
        Mesh m_Mesh;
        bool m_MeshSet;
        public Mesh sharedMesh
        {
            get
            {
                // Until a mesh is assigned, the MeshFilter's mesh is read on every get, so later
                // changes to the MeshFilter show through; Unity picks that mesh up once, when the
                // component is added, and keeps it.
                if (m_MeshSet) return m_Mesh;
                MeshFilter mf = GetComponent<MeshFilter>();
                return mf != null ? mf.sharedMesh : null;
            }
            set { m_Mesh = value; m_MeshSet = true; }
        }
        /// <summary>
        /// Stored only: the stub's ray test uses the triangles whether or not convex is set,
        /// whereas Unity queries a convex mesh collider against its convex hull.
        /// </summary>
        public bool convex { get; set; }

        internal override Bounds WorldBounds()
        {
            Mesh m = sharedMesh;
            if (m == null) return new Bounds(transform.position, Vector3.zero);
            Bounds lb = m.bounds;
            return TransformBounds(transform, lb.center, lb.extents);
        }

        // Un rayon touche les faces avant des triangles ; un balayage de sphère prend la boîte englobante.
        internal override bool SweepShape(Vector3 o, Vector3 d, float r, float max, out RaycastHit hit)
        {
            hit = default;
            Mesh m = sharedMesh;
            if (m == null) return false;
            if (!SweepObb(Obb.FromBounds(bounds), o, d, r, max, out hit))
            {
                // Départ dans la boîte : les triangles peuvent encore être touchés.
                Bounds bb = bounds;
                bb.Expand(2f * r);
                if (!bb.Contains(o)) return false;
            }
            if (r > 0f) return hit.collider != null;
            Vector3[] v = m.vertices;
            int[] tris = m.triangles;
            if (v == null || tris == null || tris.Length < 3) return hit.collider != null;
            Transform tr = transform;
            var w = new Vector3[v.Length];
            for (int i = 0; i < v.Length; i++) w[i] = tr.TransformPoint(v[i]);
            float best = float.PositiveInfinity;
            int bestTri = -1;
            Vector3 bestBary = Vector3.zero, bestN = Vector3.zero;
            for (int i = 0; i + 2 < tris.Length; i += 3)
            {
                Vector3 p0 = w[tris[i]], p1 = w[tris[i + 1]], p2 = w[tris[i + 2]];
                Vector3 e1 = p1 - p0, e2 = p2 - p0;
                Vector3 n = Vector3.Cross(e1, e2);
                if (Vector3.Dot(n, d) >= 0f) continue; // face arrière
                Vector3 pv = Vector3.Cross(d, e2);
                float det = Vector3.Dot(e1, pv);
                if (Mathf.Abs(det) < 1e-12f) continue;
                float inv = 1f / det;
                Vector3 tv = o - p0;
                float u = Vector3.Dot(tv, pv) * inv;
                if (u < 0f || u > 1f) continue;
                Vector3 qv = Vector3.Cross(tv, e1);
                float vv = Vector3.Dot(d, qv) * inv;
                if (vv < 0f || u + vv > 1f) continue;
                float t = Vector3.Dot(e2, qv) * inv;
                if (t < 0f || t > max || t >= best) continue;
                best = t; bestTri = i / 3; bestBary = new Vector3(1f - u - vv, u, vv); bestN = n.normalized;
            }
            hit = default;
            if (bestTri < 0) return false;
            hit = MakeHit(o, d, best, bestN, 0f);
            hit.barycentricCoordinate = bestBary;
            hit.triangleIndex = bestTri;
            return true;
        }
    }
}
