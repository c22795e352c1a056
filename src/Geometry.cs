using System;
using System.Collections.Generic;

namespace NorteRix
{
    // ==========================================================
    //  Petits types de geometrie pour les modeles construits hors
    //  du fil principal (PuppetArt, GenArt) : aucun type Unity ici,
    //  on peut donc les remplir depuis n'importe quel thread.
    // ==========================================================

    /// <summary>Vecteur 3D. Vaut (0, 0, 0) par defaut, comme un tableau neuf.</summary>
    internal struct V3
    {
        public float x, y, z;

        public V3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        public float Len => (float)Math.Sqrt(x * x + y * y + z * z);

        /// <summary>Copie normalisee ; un vecteur nul reste nul.</summary>
        public V3 N
        {
            get
            {
                float l = Len;
                return l > 1e-12f ? new V3(x / l, y / l, z / l) : new V3(0f, 0f, 0f);
            }
        }

        /// <summary>Interpolation composante par composante, sans borne sur t.</summary>
        public static V3 Lerp(V3 a, V3 b, float t) =>
            new V3(a.x + (b.x - a.x) * t, a.y + (b.y - a.y) * t, a.z + (b.z - a.z) * t);

        public static V3 Cross(V3 a, V3 b) =>
            new V3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);

        public static float Dot(V3 a, V3 b) => a.x * b.x + a.y * b.y + a.z * b.z;

        public static V3 operator +(V3 a, V3 b) => new V3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static V3 operator -(V3 a, V3 b) => new V3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static V3 operator *(V3 a, float k) => new V3(a.x * k, a.y * k, a.z * k);
    }

    /// <summary>Coordonnees de texture.</summary>
    internal struct V2
    {
        public float x, y;
        public V2(float x, float y) { this.x = x; this.y = y; }
    }

    /// <summary>
    /// Un mesh en cours de construction : sommets, normales et UV paralleles, une liste
    /// d'indices par sous-mesh. Tant que <see cref="SolidOn"/> est vrai, chaque triangle
    /// ajoute par <see cref="Tri"/> garde aussi ses trois coins dans <see cref="Solid"/>
    /// (pour les raycasts sur le modele).
    /// </summary>
    internal sealed class MeshData
    {
        public readonly List<V3> V = new List<V3>();
        public readonly List<V3> N = new List<V3>();
        public readonly List<V2> U = new List<V2>();
        public readonly List<int>[] T;
        public bool SolidOn = true;
        private readonly List<V3> solid = new List<V3>();

        public MeshData(int submeshes)
        {
            T = new List<int>[Math.Max(1, submeshes)];
            for (int i = 0; i < T.Length; i++) T[i] = new List<int>();
        }

        /// <summary>Coins des triangles enregistres, trois par triangle.</summary>
        public IEnumerable<V3> Solid => solid;

        public int Vert(V3 p, V3 n, V2 uv)
        {
            V.Add(p); N.Add(n); U.Add(uv);
            return V.Count - 1;
        }

        public void Tri(int sub, int a, int b, int c)
        {
            T[sub].Add(a); T[sub].Add(b); T[sub].Add(c);
            if (SolidOn) { solid.Add(V[a]); solid.Add(V[b]); solid.Add(V[c]); }
        }
    }

    /// <summary>
    /// Un rectangle d'atlas en pixels, et l'echelle en pixels par metre de ce qu'on y peint
    /// (0 : la bande couvre toute la region).
    /// </summary>
    internal sealed class Reg
    {
        public readonly int X, Y, W, H;
        public readonly float Ppm;

        public Reg(int x, int y, int w, int h, float pxPerMetre)
        {
            X = x; Y = y; W = w; H = h; Ppm = pxPerMetre;
        }
    }
}
