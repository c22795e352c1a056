// Stand-in for GameObject.CreatePrimitive and PrimitiveType: a GameObject with a MeshFilter
// holding a real primitive mesh of Unity's size (cube 1 m, sphere radius 0.5, capsule and
// cylinder 2 m tall with radius 0.5, plane 10 m, quad 1 m facing -Z), a MeshRenderer and the
// matching collider (cylinder: CapsuleCollider; plane and quad: MeshCollider).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Builds primitive GameObjects. CreatePrimitive takes a cached mesh from PrimitiveMeshes,
    /// which Builder assembles from quads, surfaces of revolution and discs. It then adds a
    /// renderer and a collider chosen by the primitive type.
    /// </summary>
    public enum PrimitiveType { Sphere = 0, Capsule = 1, Cylinder = 2, Cube = 3, Plane = 4, Quad = 5 }

    public partial class GameObject
    {
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            Mesh mesh = PrimitiveMeshes.Get(type);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer mr = go.AddComponent<MeshRenderer>();
            Shader sh = Shader.Find("Standard");
            // Unlike Unity, which gives every primitive its one shared built-in default material,
            // each call here creates a new Material. No material is assigned at all when the
            // Standard shader is not found.
            if (sh != null) mr.sharedMaterial = new Material(sh);
            switch (type)
            {
                case PrimitiveType.Sphere: go.AddComponent<SphereCollider>(); break;
                case PrimitiveType.Capsule:
                case PrimitiveType.Cylinder: go.AddComponent<CapsuleCollider>(); break;
                case PrimitiveType.Cube: go.AddComponent<BoxCollider>(); break;
                default: go.AddComponent<MeshCollider>().sharedMesh = mesh; break;
            }
            return go;
        }
    }

    internal static class PrimitiveMeshes
    {
        static readonly Mesh[] cache = new Mesh[6];

        // Les maillages intégrés sont partagés, comme dans Unity ; refaits s'ils ont été détruits.
        public static Mesh Get(PrimitiveType t)
        {
            int i = (int)t;
            if (cache[i] == null) cache[i] = Build(t);
            return cache[i];
        }

        sealed class Builder
        {
            public readonly List<Vector3> v = new List<Vector3>();
            public readonly List<Vector3> n = new List<Vector3>();
            public readonly List<Vector2> uv = new List<Vector2>();
            public readonly List<int> t = new List<int>();

            public int Add(Vector3 p, Vector3 normal, Vector2 texcoord) { v.Add(p); n.Add(normal); uv.Add(texcoord); return v.Count - 1; }

            // Triangle tourné pour que sa face avant (produit vectoriel, repère d'Unity) suive les normales.
            public void Tri(int a, int b, int c)
            {
                Vector3 cr = Vector3.Cross(v[b] - v[a], v[c] - v[a]);
                if (cr.sqrMagnitude < 1e-14f) return;
                if (Vector3.Dot(cr, n[a] + n[b] + n[c]) < 0f) (b, c) = (c, b);
                t.Add(a); t.Add(b); t.Add(c);
            }

            public void Quad(int a, int b, int c, int d) { Tri(a, b, c); Tri(a, c, d); }

            public Mesh ToMesh(string name)
            {
                var m = new Mesh { name = name };
                m.vertices = v.ToArray();
                m.normals = n.ToArray();
                m.uv = uv.ToArray();
                m.triangles = t.ToArray();
                m.RecalculateBounds();
                return m;
            }

            // Surface de révolution autour de Y d'un profil (rayon, hauteur, normale dans le plan r-y).
            public void Revolve((float r, float y, float nr, float ny)[] profile, int segments)
            {
                int start = v.Count, rows = profile.Length;
                for (int i = 0; i < rows; i++)
                    for (int s = 0; s <= segments; s++)
                    {
                        float a = s * 2f * Mathf.PI / segments;
                        float c = Mathf.Cos(a), sn = Mathf.Sin(a);
                        var p = profile[i];
                        Add(new Vector3(p.r * c, p.y, p.r * sn), new Vector3(p.nr * c, p.ny, p.nr * sn).normalized,
                            new Vector2(s / (float)segments, rows > 1 ? 1f - i / (float)(rows - 1) : 0f));
                    }
                for (int i = 0; i + 1 < rows; i++)
                    for (int s = 0; s < segments; s++)
                    {
                        int a = start + i * (segments + 1) + s, b = a + 1, c = a + segments + 1, d = c + 1;
                        Tri(a, b, d); Tri(a, d, c);
                    }
            }

            // Disque horizontal de rayon r à la hauteur y, normale vers le haut ou le bas.
            public void Disc(float r, float y, float ny, int segments)
            {
                int centre = Add(new Vector3(0f, y, 0f), new Vector3(0f, ny, 0f), new Vector2(0.5f, 0.5f));
                int first = v.Count;
                for (int s = 0; s <= segments; s++)
                {
                    float a = s * 2f * Mathf.PI / segments;
                    Add(new Vector3(r * Mathf.Cos(a), y, r * Mathf.Sin(a)), new Vector3(0f, ny, 0f),
                        new Vector2(0.5f + 0.5f * Mathf.Cos(a), 0.5f + 0.5f * Mathf.Sin(a)));
                }
                for (int s = 0; s < segments; s++) Tri(centre, first + s, first + s + 1);
            }
        }

        static Mesh Build(PrimitiveType type)
        {
            var b = new Builder();
            const int seg = 24;
            switch (type)
            {
                case PrimitiveType.Cube:
                {
                    Vector3[] normals = { Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back };
                    foreach (Vector3 nrm in normals)
                    {
                        Vector3 u = Mathf.Abs(nrm.y) > 0.5f ? Vector3.right : Vector3.up;
                        Vector3 w = Vector3.Cross(nrm, u);
                        Vector3 c = nrm * 0.5f;
                        int i0 = b.Add(c - u * 0.5f - w * 0.5f, nrm, new Vector2(0f, 0f));
                        int i1 = b.Add(c + u * 0.5f - w * 0.5f, nrm, new Vector2(1f, 0f));
                        int i2 = b.Add(c + u * 0.5f + w * 0.5f, nrm, new Vector2(1f, 1f));
                        int i3 = b.Add(c - u * 0.5f + w * 0.5f, nrm, new Vector2(0f, 1f));
                        b.Quad(i0, i1, i2, i3);
                    }
                    break;
                }
                case PrimitiveType.Sphere:
                {
                    const int rings = 16;
                    var prof = new (float, float, float, float)[rings + 1];
                    for (int i = 0; i <= rings; i++)
                    {
                        float phi = Mathf.PI * i / rings; // du pôle haut au pôle bas
                        float s = Mathf.Sin(phi), c = Mathf.Cos(phi);
                        prof[i] = (0.5f * s, 0.5f * c, s, c);
                    }
                    b.Revolve(prof, seg);
                    break;
                }
                case PrimitiveType.Capsule:
                {
                    const int half = 8;
                    var prof = new List<(float, float, float, float)>();
                    for (int i = 0; i <= half; i++)
                    {
                        float phi = 0.5f * Mathf.PI * i / half;
                        prof.Add((0.5f * Mathf.Sin(phi), 0.5f + 0.5f * Mathf.Cos(phi), Mathf.Sin(phi), Mathf.Cos(phi)));
                    }
                    for (int i = 0; i <= half; i++)
                    {
                        float phi = 0.5f * Mathf.PI + 0.5f * Mathf.PI * i / half;
                        prof.Add((0.5f * Mathf.Sin(phi), -0.5f + 0.5f * Mathf.Cos(phi), Mathf.Sin(phi), Mathf.Cos(phi)));
                    }
                    b.Revolve(prof.ToArray(), seg);
                    break;
                }
                case PrimitiveType.Cylinder:
                    b.Revolve(new[] { (0.5f, 1f, 1f, 0f), (0.5f, -1f, 1f, 0f) }, seg);
                    b.Disc(0.5f, 1f, 1f, seg);
                    b.Disc(0.5f, -1f, -1f, seg);
                    break;
                case PrimitiveType.Plane:
                {
                    const int cells = 10;
                    for (int z = 0; z <= cells; z++)
                        for (int x = 0; x <= cells; x++)
                            b.Add(new Vector3(5f - x, 0f, 5f - z), Vector3.up, new Vector2(x / (float)cells, z / (float)cells));
                    for (int z = 0; z < cells; z++)
                        for (int x = 0; x < cells; x++)
                        {
                            int a = z * (cells + 1) + x;
                            b.Quad(a, a + 1, a + cells + 2, a + cells + 1);
                        }
                    break;
                }
                case PrimitiveType.Quad:
                {
                    int i0 = b.Add(new Vector3(-0.5f, -0.5f, 0f), Vector3.back, new Vector2(0f, 0f));
                    int i1 = b.Add(new Vector3(0.5f, -0.5f, 0f), Vector3.back, new Vector2(1f, 0f));
                    int i2 = b.Add(new Vector3(0.5f, 0.5f, 0f), Vector3.back, new Vector2(1f, 1f));
                    int i3 = b.Add(new Vector3(-0.5f, 0.5f, 0f), Vector3.back, new Vector2(0f, 1f));
                    b.Quad(i0, i1, i2, i3);
                    break;
                }
            }
            return b.ToMesh(type == PrimitiveType.Cube ? "Cube" : type.ToString());
        }
    }
}
