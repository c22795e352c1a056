using System;
using System.Collections.Generic;

namespace NorteRix
{
    // ==========================================================
    //  Generateur portatif, construit ENTIEREMENT par programme,
    //  sur le modele de PuppetArt : un atlas 1024x1024 (couleur,
    //  lumiere, hauteur), les meshes du generateur et ceux du decor
    //  (croix, bougie, flamme, cire, trou de rat, gravats), et le
    //  bruit du moteur. Aucun type Unity : tout peut tourner hors
    //  du fil principal.
    //
    //  Repere du generateur : x a droite (largeur 0.96), y en haut
    //  (0 au sol, 0.84 en haut), z vers l'avant (profondeur 0.62).
    //  La boite 0.96 x 0.84 x 0.62 centree en y = 0.42 le contient.
    // ==========================================================
    internal static class GenArt
    {
        public const int S = 1024;

        // =================== ATLAS ===================
        static readonly Reg PAINT = new Reg(0, 0, 512, 512, 600f);       // tole peinte
        static readonly Reg METAL = new Reg(512, 0, 512, 256, 600f);     // acier nu, graisse
        static readonly Reg VENT = new Reg(512, 256, 256, 128, 0f);      // ouies, lueur derriere
        static readonly Reg GAUGE = new Reg(768, 256, 128, 128, 0f);     // cadran
        static readonly Reg LENS = new Reg(896, 256, 128, 128, 0f);      // voyant ambre
        static readonly Reg MARK = new Reg(512, 384, 256, 128, 0f);      // griffure dans la tole
        static readonly Reg NEEDLE = new Reg(768, 384, 64, 64, 0f);      // aiguille rouge
        static readonly Reg WOOD = new Reg(0, 512, 256, 256, 1024f);     // bois de la croix
        static readonly Reg WAX = new Reg(256, 512, 256, 256, 1024f);    // cire
        static readonly Reg FLAME = new Reg(512, 512, 128, 128, 0f);     // flamme
        static readonly Reg DARK = new Reg(512, 640, 128, 128, 0f);      // suie du trou
        static readonly Reg SCRATCH = new Reg(640, 512, 256, 128, 0f);   // griffes dans le platre
        static readonly Reg DIRT = new Reg(640, 640, 256, 128, 512f);    // terre du tunnel
        static readonly Reg PLASTER = new Reg(0, 768, 512, 256, 512f);   // platre et briques

        // =================== MESHES ===================
        /// <summary>Corps : sous-mesh 0 peint (lueur), 1 metal.</summary>
        public static MeshData Body, Cover, Needle, Mark;
        public static MeshData Cross, Candle, Flame, Puddle, Hole, HoleMarks;
        public static MeshData[] Rubble;

        /// <summary>Charniere du capot (bas de la trappe avant) : le capot est construit autour d'elle.</summary>
        public static readonly V3 CoverHinge = new V3(0f, 0.36f, 0.228f);
        /// <summary>Centre du voyant ambre, sur la face avant.</summary>
        public static readonly V3 LensPos = new V3(0.30f, 0.52f, 0.245f);
        /// <summary>Grille du dessus, d'ou sort la fumee noire.</summary>
        public static readonly V3 SmokeAt = new V3(0.31f, 0.70f, 0.0f);
        /// <summary>Axe de l'aiguille du cadran (elle monte en +y a mi-course).</summary>
        public static readonly V3 NeedlePivot = new V3(-0.30f, 0.50f, 0.233f);
        /// <summary>Bout du pot d'echappement, a l'arriere droit, et sa direction.</summary>
        public static readonly V3 ExhaustAt = new V3(0.37f, 0.60f, -0.265f);
        public static readonly V3 ExhaustDir = new V3(0.55f, 0.45f, -0.70f).N;

        // =====================================================
        //  MESHES
        // =====================================================
        public static void BuildMeshes()
        {
            V3 X = new V3(1, 0, 0), Y = new V3(0, 1, 0), Z = new V3(0, 0, 1);

            // ---------------- corps ----------------
            var b = Body = new MeshData(2);
            // carter principal
            Box(b, 0, PAINT, new V3(0f, 0.37f, -0.01f), new V3(0.40f, 0.31f, 0.235f), 1);
            // reservoir sur le dessus, et son bouchon
            Box(b, 0, PAINT, new V3(-0.08f, 0.745f, -0.01f), new V3(0.30f, 0.065f, 0.20f), 2);
            Lathe(b, 1, METAL, new V3(-0.20f, 0.81f, 0.02f), Y, X,
                P((0f, 0f), (0f, 0.042f), (0.010f, 0.042f), (0.012f, 0.036f), (0.022f, 0.034f), (0.025f, 0.02f), (0.026f, 0f)), 16, 3);
            // le moteur, visible quand la trappe est ouverte
            Quad(b, 1, METAL, new V3(-0.19f, 0.365f, 0.2262f), X * 0.38f, Y * 0.23f, Z, 4);
            for (int i = 0; i < 3; i++)
                Box(b, 1, METAL, new V3(-0.05f + i * 0.05f, 0.48f, 0.2268f), new V3(0.012f, 0.10f, 0.0006f), 5 + i);
            // cadran : lunette metal, fond peint (il luit avec le corps)
            Lathe(b, 1, METAL, new V3(-0.30f, 0.50f, 0.2255f), Z, X,
                P((0f, 0.064f), (0.012f, 0.064f), (0.014f, 0.058f), (0.006f, 0.054f)), 24, 8);
            Disc(b, 0, GAUGE, new V3(-0.30f, 0.50f, 0.232f), Z, X * -1f, Y, 0.056f, 24);
            // voyant ambre dans sa lunette
            Lathe(b, 1, METAL, new V3(0.30f, 0.52f, 0.2255f), Z, X,
                P((0f, 0.046f), (0.010f, 0.046f), (0.012f, 0.040f), (0.004f, 0.034f)), 20, 9);
            Lathe(b, 0, LENS, new V3(0.30f, 0.52f, 0.229f), Z, X,
                P((0f, 0.035f), (0.008f, 0.031f), (0.013f, 0.020f), (0.016f, 0f)), 20, 10, polar: true);
            // interrupteur et prise sous le voyant et le cadran
            Box(b, 1, METAL, new V3(0.30f, 0.42f, 0.232f), new V3(0.03f, 0.02f, 0.007f), 11);
            Box(b, 1, METAL, new V3(0.30f, 0.425f, 0.245f), new V3(0.006f, 0.012f, 0.008f), 12);
            Lathe(b, 1, METAL, new V3(-0.30f, 0.38f, 0.2255f), Z, X,
                P((0f, 0.035f), (0.008f, 0.035f), (0.009f, 0.028f), (0.004f, 0f)), 16, 13);
            // ouies : cote gauche et grille du dessus (la fumee noire en sort)
            Quad(b, 0, VENT, new V3(-0.4005f, 0.20f, 0.15f), Z * -0.30f, Y * 0.25f, X * -1f, 14);
            Quad(b, 0, VENT, new V3(0.24f, 0.6805f, 0.15f), X * 0.14f, Z * -0.30f, Y, 15);
            // lanceur a droite : tambour et poignee
            Lathe(b, 1, METAL, new V3(0.40f, 0.40f, -0.05f), X, Y,
                P((0f, 0.092f), (0.022f, 0.092f), (0.030f, 0.08f), (0.034f, 0.03f), (0.036f, 0f)), 20, 16);
            Tube(b, 1, METAL, new V3(0.436f, 0.40f, -0.05f), new V3(0.452f, 0.40f, -0.05f), 0.004f, 8, 17);
            Box(b, 1, METAL, new V3(0.458f, 0.40f, -0.05f), new V3(0.008f, 0.012f, 0.04f), 18);
            // pot d'echappement a l'arriere et sa sortie
            Lathe(b, 1, METAL, new V3(0.06f, 0.55f, -0.265f), X, Y,
                P((0f, 0f), (0f, 0.030f), (0.012f, 0.040f), (0.228f, 0.040f), (0.24f, 0.030f), (0.24f, 0f)), 18, 19);
            Tube(b, 1, METAL, new V3(0.29f, 0.55f, -0.265f), ExhaustAt, 0.012f, 10, 20);
            // cadre tubulaire : quatre montants, traverses hautes, patins bas
            const float fx = 0.45f, fz = 0.27f, fr = 0.016f, fy0 = 0.03f, fy1 = 0.80f;
            int seed = 30;
            foreach (float sx in new[] { -1f, 1f })
                foreach (float sz in new[] { -1f, 1f })
                {
                    Tube(b, 1, METAL, new V3(sx * fx, fy0, sz * fz), new V3(sx * fx, fy1, sz * fz), fr, 10, seed++);
                    Box(b, 1, METAL, new V3(sx * fx, 0.012f, sz * fz), new V3(0.024f, 0.012f, 0.03f), seed++); // patin de caoutchouc
                }
            foreach (float s in new[] { -1f, 1f })
            {
                Tube(b, 1, METAL, new V3(-fx, fy1, s * fz), new V3(fx, fy1, s * fz), fr, 10, seed++);
                Tube(b, 1, METAL, new V3(s * fx, fy1, -fz), new V3(s * fx, fy1, fz), fr, 10, seed++);
                Tube(b, 1, METAL, new V3(s * fx, fy0, -fz), new V3(s * fx, fy0, fz), fr, 10, seed++);
            }
            // pattes qui tiennent le carter sur les patins
            foreach (float s in new[] { -1f, 1f })
                Box(b, 1, METAL, new V3(s * 0.42f, 0.05f, 0f), new V3(0.03f, 0.012f, 0.2f), seed++);

            // ---------------- capot (trappe avant), en repere de la charniere ----------------
            var c = Cover = new MeshData(1);
            Box(c, 0, PAINT, new V3(0f, 0.12f, 0.007f), new V3(0.20f, 0.12f, 0.007f), 50);
            Quad(c, 0, VENT, new V3(-0.15f, 0.06f, 0.0145f), X * 0.30f, Y * 0.12f, Z, 51);
            Tube(c, 0, METAL, new V3(-0.06f, 0.215f, 0.03f), new V3(0.06f, 0.215f, 0.03f), 0.006f, 8, 52);
            foreach (float s in new[] { -1f, 1f })
                Tube(c, 0, METAL, new V3(s * 0.06f, 0.215f, 0.014f), new V3(s * 0.06f, 0.215f, 0.036f), 0.006f, 8, 53);

            // ---------------- aiguille, en repere de son axe ----------------
            var n = Needle = new MeshData(1) { SolidOn = false };
            Strip(n, 0, NEEDLE, new V3(0f, -0.010f, 0.002f), Y, X, 0.058f, 0.0035f, 0.2f, 60);
            Lathe(n, 0, METAL, new V3(0f, 0f, 0f), Z, X, P((0f, 0f), (0f, 0.007f), (0.003f, 0.007f), (0.005f, 0f)), 12, 61);

            // ---------------- griffure : trois entailles, normale +z ----------------
            var mk = Mark = new MeshData(1) { SolidOn = false };
            for (int i = -1; i <= 1; i++)
                Strip(mk, 0, MARK, new V3(i * 0.022f, -0.055f + Math.Abs(i) * 0.008f, 0f), Y, X,
                    0.11f - Math.Abs(i) * 0.018f, 0.0055f, 0.0f, 70 + i);

            // ---------------- decor ----------------
            Cross = new MeshData(1) { SolidOn = false };
            Box(Cross, 0, WOOD, new V3(0f, 0.15f, 0f), new V3(0.018f, 0.15f, 0.012f), 80);
            Box(Cross, 0, WOOD, new V3(0f, 0.205f, 0f), new V3(0.085f, 0.017f, 0.0125f), 81);

            // bougie de 15 cm, bord fondu, meche ; la flamme se pose a 0.162
            Candle = new MeshData(1) { SolidOn = false };
            Lathe(Candle, 0, WAX, new V3(0f, 0f, 0f), Y, X,
                P((0f, 0f), (0f, 0.0195f), (0.06f, 0.0192f), (0.135f, 0.0188f), (0.148f, 0.0182f), (0.150f, 0.015f), (0.146f, 0.009f), (0.144f, 0f)), 16, 82);
            Lump(Candle, 0, WAX, new V3(0.016f, 0.12f, 0.006f), new V3(0.006f, 0.014f, 0.006f), 83);
            Lump(Candle, 0, WAX, new V3(-0.012f, 0.10f, -0.013f), new V3(0.005f, 0.018f, 0.005f), 84);
            Tube(Candle, 0, DARK, new V3(0f, 0.143f, 0f), new V3(0.001f, 0.158f, 0f), 0.0012f, 6, 85);

            // flamme en goutte, pied a l'origine
            Flame = new MeshData(1) { SolidOn = false };
            Lathe(Flame, 0, FLAME, new V3(0f, 0f, 0f), Y, X,
                P((0f, 0f), (0.002f, 0.004f), (0.007f, 0.0075f), (0.014f, 0.008f), (0.022f, 0.0065f), (0.030f, 0.0035f), (0.037f, 0.001f), (0.040f, 0f)), 12, 86);

            // flaque de cire au pied de la bougie
            Puddle = new MeshData(1) { SolidOn = false };
            Splat(Puddle, 0, WAX, 0.042f, 0.003f, 87);

            BuildHole();
            Rubble = new MeshData[3];
            for (int i = 0; i < Rubble.Length; i++) Rubble[i] = RubbleHeap(200 + i * 17);
        }

        // ---------- trou de rat : +z sort du mur, y = 0 au sol, origine au pied du mur ----------
        const float HoleW = 0.15f, HoleH0 = 0.13f, HoleDepth = 0.32f, HoleFront = 0.016f;

        /// <summary>Contour de l'ouverture : cote gauche, arc, cote droit (x, y).</summary>
        static List<(float, float)> Arch(float w, float h0)
        {
            var l = new List<(float, float)> { (-w, 0f) };
            const int N = 12;
            for (int i = 0; i <= N; i++)
            {
                double a = Math.PI - Math.PI * i / N;
                l.Add(((float)Math.Cos(a) * w, h0 + (float)Math.Sin(a) * w));
            }
            l.Add((w, 0f));
            return l;
        }

        static void BuildHole()
        {
            var h = Hole = new MeshData(1) { SolidOn = false };
            var rnd = new Random(91);
            var inner = Arch(HoleW, HoleH0);
            int n = inner.Count;
            V3 Z = new V3(0, 0, 1);
            // rebord de platre casse : de l'ouverture vers un contour dechiquete, pose contre le mur
            var ring = new int[n, 2];
            for (int i = 0; i < n; i++)
            {
                var (x, y) = inner[i];
                // contour exterieur : l'arche agrandie au hasard, les pieds restent au sol
                float k = 1.28f + 0.22f * (float)rnd.NextDouble();
                float ox = x * k, oy = i == 0 || i == n - 1 ? 0f : y * k;
                var pIn = new V3(x, y, HoleFront);
                var pOut = new V3(ox, oy, 0.001f);
                V3 nrm = (Z * 3f + (pOut - pIn).N).N;
                float pu = (float)rnd.NextDouble() * 0.1f;
                ring[i, 0] = Vt(h, pIn, nrm, PLASTER, (x + 0.3f) * PLASTER.Ppm, (y + pu) * PLASTER.Ppm);
                ring[i, 1] = Vt(h, pOut, nrm, PLASTER, (ox + 0.3f) * PLASTER.Ppm, (oy + pu) * PLASTER.Ppm);
            }
            for (int i = 0; i < n - 1; i++)
            {
                Tri(h, 0, ring[i, 0], ring[i + 1, 0], ring[i + 1, 1], Z);
                Tri(h, 0, ring[i, 0], ring[i + 1, 1], ring[i, 1], Z);
            }
            // tunnel : parois de suie vers le fond, normales vers l'interieur
            var cIn = new V3(0f, HoleH0 * 0.8f, 0f);
            for (int i = 0; i < n - 1; i++)
            {
                var (x0, y0) = inner[i]; var (x1, y1) = inner[i + 1];
                V3 a = new V3(x0, y0, HoleFront), bq = new V3(x1, y1, HoleFront);
                V3 want = cIn - (a + bq) * 0.5f; want.z = 0f;
                Quad(h, 0, DARK, a, bq - a, new V3(0f, 0f, -HoleDepth - HoleFront), want, 92 + i);
            }
            // sol de terre et fond noir
            Quad(h, 0, DIRT, new V3(-HoleW, 0.002f, HoleFront), new V3(2f * HoleW, 0f, 0f), new V3(0f, 0f, -HoleDepth - HoleFront), new V3(0, 1, 0), 110);
            var back = new List<int>();
            int cb = Vt(h, new V3(0f, HoleH0 * 0.7f, -HoleDepth), Z, DARK, DARK.W * 0.5f, DARK.H * 0.5f);
            foreach (var (x, y) in inner)
                back.Add(Vt(h, new V3(x, y, -HoleDepth), Z, DARK, DARK.W * (0.5f + x * 2f), DARK.H * (0.2f + y * 2f)));
            for (int i = 0; i < back.Count - 1; i++) Tri(h, 0, cb, back[i], back[i + 1], Z);

            // griffures autour du trou, a plat sur le mur
            var hm = HoleMarks = new MeshData(1) { SolidOn = false };
            V3 X = new V3(1, 0, 0), Y = new V3(0, 1, 0);
            for (int g = 0; g < 5; g++)
            {
                double ang = Math.PI * (0.12 + 0.76 * g / 4.0) + (rnd.NextDouble() - 0.5) * 0.2;
                float rr = 0.27f + (float)rnd.NextDouble() * 0.06f;
                var center = new V3((float)Math.Cos(ang) * rr, Math.Max(0.06f, HoleH0 * 0.6f + (float)Math.Sin(ang) * rr), 0.003f);
                double tilt = ang + Math.PI * 0.5 + (rnd.NextDouble() - 0.5) * 0.6;
                V3 along = new V3((float)Math.Cos(tilt), (float)Math.Sin(tilt), 0f), across = V3.Cross(along, Z).N;
                int claws = 2 + rnd.Next(3);
                for (int k = 0; k < claws; k++)
                {
                    float len = 0.06f + (float)rnd.NextDouble() * 0.06f;
                    Strip(hm, 0, SCRATCH, center + across * ((k - (claws - 1) * 0.5f) * 0.016f) - along * (len * 0.5f), along, across, len, 0.004f, 0f, 120 + g * 5 + k);
                }
            }
        }

        /// <summary>Tas de gravats qui bouche la bouche du trou (11 cm devant le mur), pied a y = 0.</summary>
        static MeshData RubbleHeap(int seed)
        {
            var m = new MeshData(1) { SolidOn = false };
            var rnd = new Random(seed);
            float Rf(float a, float b) => a + (float)rnd.NextDouble() * (b - a);
            // gros blocs au pied, plus petits en haut : le tas remplit l'ouverture (0.34 x 0.28)
            for (int i = 0; i < 14; i++)
            {
                float t = i / 13f;
                float r = Rf(0.045f, 0.075f) * (1f - 0.45f * t);
                var c = new V3(Rf(-0.15f, 0.15f) * (1f - 0.4f * t), r * 0.7f + t * 0.2f, Rf(-0.09f, 0.05f));
                Lump(m, 0, PLASTER, c, new V3(r * Rf(0.9f, 1.3f), r * Rf(0.6f, 0.9f), r * Rf(0.8f, 1.1f)), seed + i);
            }
            return m;
        }

        // =====================================================
        //  Primitives : toutes les faces sont tournees vers
        //  l'exterieur (Cross(b-a, c-a) du cote de la normale).
        // =====================================================
        static List<(float, float)> P(params (float, float)[] pts) => new List<(float, float)>(pts);

        static int Vt(MeshData m, V3 p, V3 n, Reg g, float px, float py) =>
            m.Vert(p, n, new V2((g.X + 1 + Clamp(px, 0f, g.W - 2)) / S, (g.Y + 1 + Clamp(py, 0f, g.H - 2)) / S));

        static void Tri(MeshData m, int sub, int a, int b, int c, V3 want)
        {
            V3 n = V3.Cross(m.V[b] - m.V[a], m.V[c] - m.V[a]);
            // triangle degenere : ignore
            if (n.Len < 1e-12f) return;
            if (V3.Dot(n, want) < 0f) { int t = b; b = c; c = t; }
            m.Tri(sub, a, b, c);
        }

        /// <summary>Etendue en pixels d'une longueur, et decalage au hasard dans la region.</summary>
        static void Band(Reg g, float lenU, float lenV, Random rnd, out float u0, out float v0, out float bu, out float bv)
        {
            bu = g.Ppm > 0 ? Math.Min(g.W - 2, lenU * g.Ppm) : g.W - 2;
            bv = g.Ppm > 0 ? Math.Min(g.H - 2, lenV * g.Ppm) : g.H - 2;
            u0 = (float)rnd.NextDouble() * (g.W - 2 - bu);
            v0 = (float)rnd.NextDouble() * (g.H - 2 - bv);
        }

        /// <summary>Un quadrilatere o, o+eu, o+eu+ev, o+ev, tourne vers <paramref name="outN"/>.</summary>
        static void Quad(MeshData m, int sub, Reg g, V3 o, V3 eu, V3 ev, V3 outN, int seed)
        {
            var rnd = new Random(seed * 131 + 7);
            Band(g, eu.Len, ev.Len, rnd, out float u0, out float v0, out float bu, out float bv);
            V3 n = outN.N;
            int a = Vt(m, o, n, g, u0, v0), b = Vt(m, o + eu, n, g, u0 + bu, v0);
            int c = Vt(m, o + eu + ev, n, g, u0 + bu, v0 + bv), d = Vt(m, o + ev, n, g, u0, v0 + bv);
            Tri(m, sub, a, b, c, n); Tri(m, sub, a, c, d, n);
        }

        static void Box(MeshData m, int sub, Reg g, V3 c, V3 h, int seed)
        {
            V3 X = new V3(h.x, 0, 0), Y = new V3(0, h.y, 0), Z = new V3(0, 0, h.z);
            Quad(m, sub, g, c - X - Y + Z, X * 2f, Y * 2f, Z, seed);          // avant
            Quad(m, sub, g, c + X - Y - Z, X * -2f, Y * 2f, Z * -1f, seed + 1); // arriere
            Quad(m, sub, g, c + X - Y + Z, Z * -2f, Y * 2f, X, seed + 2);       // droite
            Quad(m, sub, g, c - X - Y - Z, Z * 2f, Y * 2f, X * -1f, seed + 3);  // gauche
            Quad(m, sub, g, c - X + Y + Z, X * 2f, Z * -2f, Y, seed + 4);       // dessus
            Quad(m, sub, g, c - X - Y - Z, X * 2f, Z * 2f, Y * -1f, seed + 5);  // dessous
        }

        /// <summary>
        /// Tour : profil (axial, rayon) tourne autour de A depuis o. Un anneau par bout de
        /// segment ; les normales se lissent entre segments voisins a moins de 40 degres,
        /// sinon l'arete reste vive. UV : tour en u, longueur d'arc en v ; en polaire, le
        /// profil est projete sur un disque centre dans la region (voyant, bouchons).
        /// </summary>
        static void Lathe(MeshData m, int sub, Reg g, V3 o, V3 A, V3 R, List<(float, float)> prof, int seg, int seed, bool polar = false)
        {
            A = A.N;
            R = (R - A * V3.Dot(R, A)).N;
            V3 B = V3.Cross(A, R).N;
            var rnd = new Random(seed * 131 + 7);
            int P = prof.Count;
            float rMax = 1e-6f, arcLen = 0f;
            var arc = new float[P];
            for (int i = 0; i < P; i++) rMax = Math.Max(rMax, prof[i].Item2);
            for (int i = 1; i < P; i++)
            {
                float da = prof[i].Item1 - prof[i - 1].Item1, dr = prof[i].Item2 - prof[i - 1].Item2;
                arc[i] = arc[i - 1] + (float)Math.Sqrt(da * da + dr * dr);
            }
            arcLen = Math.Max(1e-6f, arc[P - 1]);
            Band(g, 6.2832f * rMax, arcLen, rnd, out float u0, out float v0, out float bu, out float bv);

            // normale (axiale, radiale) de chaque segment
            var sn = new (float, float)[P - 1];
            var ok = new bool[P - 1];
            for (int i = 0; i < P - 1; i++)
            {
                float da = prof[i + 1].Item1 - prof[i].Item1, dr = prof[i + 1].Item2 - prof[i].Item2;
                float l = (float)Math.Sqrt(da * da + dr * dr);
                ok[i] = l > 1e-7f;
                sn[i] = ok[i] ? (-dr / l, da / l) : (0f, 1f);
            }

            for (int i = 0; i < P - 1; i++)
            {
                if (!ok[i]) continue;
                var idx = new int[2, seg + 1];
                for (int e = 0; e < 2; e++)
                {
                    int pi = i + e;
                    var nn = sn[i];
                    // lissage avec le segment voisin s'il est presque dans le prolongement
                    int nb = e == 0 ? i - 1 : i + 1;
                    if (nb >= 0 && nb < P - 1 && ok[nb] && sn[i].Item1 * sn[nb].Item1 + sn[i].Item2 * sn[nb].Item2 > 0.766f)
                    {
                        float na = sn[i].Item1 + sn[nb].Item1, nr = sn[i].Item2 + sn[nb].Item2;
                        float l = (float)Math.Sqrt(na * na + nr * nr);
                        nn = (na / l, nr / l);
                    }
                    float ax = prof[pi].Item1, rad = prof[pi].Item2;
                    for (int j = 0; j <= seg; j++)
                    {
                        float an = 6.2832f * j / seg;
                        float ca = (float)Math.Cos(an), sa = (float)Math.Sin(an);
                        V3 dir = R * ca + B * sa;
                        V3 pos = o + A * ax + dir * rad;
                        V3 nrm = (A * nn.Item1 + dir * nn.Item2).N;
                        float pu, pv;
                        if (polar)
                        {
                            float k = rad / rMax * 0.5f;
                            pu = (g.W - 2) * (0.5f + ca * k); pv = (g.H - 2) * (0.5f + sa * k);
                        }
                        else { pu = u0 + bu * j / seg; pv = v0 + bv * arc[pi] / arcLen; }
                        idx[e, j] = Vt(m, pos, nrm, g, pu, pv);
                    }
                }
                for (int j = 0; j < seg; j++)
                {
                    int p00 = idx[0, j], p01 = idx[0, j + 1], p10 = idx[1, j], p11 = idx[1, j + 1];
                    V3 want = m.N[p00] + m.N[p01] + m.N[p10] + m.N[p11];
                    Tri(m, sub, p00, p10, p01, want);
                    Tri(m, sub, p01, p10, p11, want);
                }
            }
        }

        /// <summary>Tube ferme de a a b.</summary>
        static void Tube(MeshData m, int sub, Reg g, V3 a, V3 b, float r, int seg, int seed)
        {
            V3 d = b - a;
            float len = d.Len;
            V3 side = Math.Abs(d.N.y) > 0.9f ? new V3(1, 0, 0) : new V3(0, 1, 0);
            Lathe(m, sub, g, a, d, side, P((0f, 0f), (0f, r), (len, r), (len, 0f)), seg, seed);
        }

        /// <summary>Disque plat, texture projetee en entier sur la region (cadran).</summary>
        static void Disc(MeshData m, int sub, Reg g, V3 c, V3 n, V3 right, V3 up, float r, int seg)
        {
            n = n.N;
            int ci = Vt(m, c, n, g, (g.W - 2) * 0.5f, (g.H - 2) * 0.5f);
            var rim = new int[seg + 1];
            for (int j = 0; j <= seg; j++)
            {
                float an = 6.2832f * j / seg, ca = (float)Math.Cos(an), sa = (float)Math.Sin(an);
                rim[j] = Vt(m, c + right * (ca * r) + up * (sa * r), n, g, (g.W - 2) * (0.5f + ca * 0.5f), (g.H - 2) * (0.5f + sa * 0.5f));
            }
            for (int j = 0; j < seg; j++) Tri(m, sub, ci, rim[j], rim[j + 1], n);
        }

        /// <summary>
        /// Bande effilee aux deux bouts (aiguille, entaille) de longueur len le long de
        /// <paramref name="along"/>, normale along x across. <paramref name="tipKeep"/> garde
        /// une largeur au pied (0 : pointue aux deux bouts).
        /// </summary>
        static void Strip(MeshData m, int sub, Reg g, V3 o, V3 along, V3 across, float len, float halfW, float tipKeep, int seed)
        {
            along = along.N; across = across.N;
            V3 n = V3.Cross(across, along).N;
            const int K = 8;
            var l = new int[K + 1]; var r = new int[K + 1];
            for (int k = 0; k <= K; k++)
            {
                float t = k / (float)K;
                // aiguille : large au pied, pointue au bout ; entaille : pointue aux deux bouts
                float w = tipKeep > 0f ? halfW * Math.Max(tipKeep, 1f - t)
                                       : halfW * (float)Math.Pow(Math.Sin(Math.PI * t), 0.6);
                V3 p = o + along * (len * t);
                l[k] = Vt(m, p - across * w, n, g, (g.W - 2) * (0.5f - w / halfW * 0.5f), (g.H - 2) * t);
                r[k] = Vt(m, p + across * w, n, g, (g.W - 2) * (0.5f + w / halfW * 0.5f), (g.H - 2) * t);
            }
            for (int k = 0; k < K; k++)
            {
                Tri(m, sub, l[k], r[k], r[k + 1], n);
                Tri(m, sub, l[k], r[k + 1], l[k + 1], n);
            }
        }

        /// <summary>Motte deformee (sphere bosselee) : gravats, coulures de cire.</summary>
        static void Lump(MeshData m, int sub, Reg g, V3 c, V3 rad, int seed)
        {
            // peu de facettes et de fortes bosses : un caillou anguleux, pas une bille
            const int R = 5, Sg = 7;
            var rnd = new Random(seed);
            var bump = new float[Sg];
            for (int j = 0; j < Sg; j++) bump[j] = 0.72f + 0.5f * (float)rnd.NextDouble();
            var idx = new int[R + 1, Sg + 1];
            float u0 = (float)rnd.NextDouble() * (g.W * 0.5f), v0 = (float)rnd.NextDouble() * (g.H * 0.5f);
            float span = g.Ppm > 0 ? Math.Max(rad.x, rad.y) * 6.2832f * g.Ppm : g.W * 0.5f;
            for (int i = 0; i <= R; i++)
            {
                double th = Math.PI * i / R;
                float sy = (float)Math.Cos(th), sr = (float)Math.Sin(th);
                // les poles restent en place, les facettes du milieu bossellent
                float kb = i == 0 || i == R ? 1f : 0.85f + 0.3f * (float)rnd.NextDouble();
                for (int j = 0; j <= Sg; j++)
                {
                    double ph = 6.2832 * j / Sg;
                    float k = kb * bump[j % Sg];
                    var d = new V3((float)Math.Cos(ph) * sr * k, sy * (i == R ? 1f : k), (float)Math.Sin(ph) * sr * k);
                    var p = new V3(c.x + d.x * rad.x, c.y + d.y * rad.y, c.z + d.z * rad.z);
                    // le bas est aplati au sol
                    if (p.y < 0f) p.y = 0f;
                    var nrm = new V3(d.x / rad.x, d.y / rad.y, d.z / rad.z).N;
                    idx[i, j] = Vt(m, p, nrm, g, u0 + span * j / Sg * 0.5f, v0 + span * i / R * 0.25f);
                }
            }
            for (int i = 0; i < R; i++)
                for (int j = 0; j < Sg; j++)
                {
                    V3 want = (m.V[idx[i, j]] + m.V[idx[i + 1, j + 1]]) * 0.5f - c;
                    Tri(m, sub, idx[i, j], idx[i + 1, j], idx[i + 1, j + 1], want);
                    Tri(m, sub, idx[i, j], idx[i + 1, j + 1], idx[i, j + 1], want);
                }
        }

        /// <summary>Flaque : disque bombe au bord irregulier, pose sur y = 0.</summary>
        static void Splat(MeshData m, int sub, Reg g, float r, float h, int seed)
        {
            const int Sg = 20;
            var rnd = new Random(seed);
            V3 up = new V3(0, 1, 0);
            int ci = Vt(m, new V3(0f, h, 0f), up, g, g.W * 0.5f, g.H * 0.5f);
            var top = new int[Sg + 1]; var foot = new int[Sg + 1];
            var rr = new float[Sg];
            for (int j = 0; j < Sg; j++) rr[j] = r * (0.72f + 0.45f * (float)rnd.NextDouble());
            for (int j = 0; j <= Sg; j++)
            {
                double a = 6.2832 * j / Sg;
                float ca = (float)Math.Cos(a), sa = (float)Math.Sin(a), q = rr[j % Sg];
                var dir = new V3(ca, 0f, sa);
                float pu = g.W * 0.5f + ca * q * g.Ppm, pv = g.H * 0.5f + sa * q * g.Ppm;
                top[j] = Vt(m, new V3(ca * q * 0.85f, h * 0.8f, sa * q * 0.85f), (up * 3f + dir).N, g, pu * 0.95f, pv * 0.95f);
                foot[j] = Vt(m, new V3(ca * q, 0f, sa * q), (up + dir).N, g, pu, pv);
            }
            for (int j = 0; j < Sg; j++)
            {
                Tri(m, sub, ci, top[j], top[j + 1], up);
                V3 w = (m.N[top[j]] + m.N[foot[j + 1]]);
                Tri(m, sub, top[j], foot[j], foot[j + 1], w);
                Tri(m, sub, top[j], foot[j + 1], top[j + 1], w);
            }
        }

        // =====================================================
        //  TEXTURES : couleur (Alb), lumiere (Emi), hauteur (Hgt)
        // =====================================================
        public static float[] Alb, Emi, Hgt;
        static Random rng;

        public static void BuildTextures()
        {
            Alb = new float[S * S * 3];
            Emi = new float[S * S * 3];
            Hgt = new float[S * S];
            for (int i = 0; i < Hgt.Length; i++) Hgt[i] = 0.5f;
            // graine fixe : la meme usure a chaque chargement
            rng = new Random(4242);
            Paint(PAINT);
            Metal(METAL);
            Vent(VENT);
            Gauge(GAUGE);
            Lens(LENS);
            Gouge(MARK, false);
            Gouge(SCRATCH, true);
            NeedleTex(NEEDLE);
            Wood(WOOD);
            Wax(WAX);
            FlameTex(FLAME);
            Soot(DARK);
            Dirt(DIRT);
            Plaster(PLASTER);
        }

        /// <summary>Tole peinte moutarde : marbrures, coulures, rouille, rayures a nu.</summary>
        static void Paint(Reg g)
        {
            for (int y = 0; y < g.H; y++)
                for (int x = 0; x < g.W; x++)
                {
                    float u = x / g.Ppm, v = y / g.Ppm;
                    float mot = Fbm(u * 6f, v * 6f, 11, 4);
                    float fine = Fbm(u * 40f, v * 40f, 12, 2);
                    float drip = Smooth(0.62f, 0.85f, Fbm(u * 45f, v * 2.5f, 13, 2));
                    float rust = Smooth(0.60f, 0.74f, Fbm(u * 3.2f + 5f, v * 3.2f, 14, 4) + (fine - 0.5f) * 0.12f);
                    float k = 0.82f + 0.26f * mot + 0.05f * fine - 0.16f * drip;
                    float r = 0.66f * k, gg = 0.46f * k, b = 0.12f * k;
                    float rk = 0.75f + 0.5f * fine;
                    r = Lerp(r, 0.34f * rk, rust); gg = Lerp(gg, 0.16f * rk, rust); b = Lerp(b, 0.07f * rk, rust);
                    Set(g.X + x, g.Y + y, r, gg, b, 0.5f + fine * 0.03f - rust * 0.05f - drip * 0.01f);
                }
            for (int k = 0; k < 90; k++)
            {
                float ax = g.X + Rnd(4f, g.W - 4), ay = g.Y + Rnd(4f, g.H - 4);
                float ang = Rnd(0f, 6.28f), len = Rnd(4f, 22f);
                Line(g, ax, ay, ax + (float)Math.Cos(ang) * len, ay + (float)Math.Sin(ang) * len, 0.5f,
                    0.50f, 0.46f, 0.40f, 0.55f, 0.44f);
            }
        }

        /// <summary>Acier : brossage, crasse, taches d'huile.</summary>
        static void Metal(Reg g)
        {
            for (int y = 0; y < g.H; y++)
                for (int x = 0; x < g.W; x++)
                {
                    float u = x / g.Ppm, v = y / g.Ppm;
                    float brush = Noise(u * 600f, v * 12f, 21);
                    float grime = Smooth(0.45f, 0.8f, Fbm(u * 5f, v * 5f, 22, 4));
                    float oil = Smooth(0.72f, 0.8f, Fbm(u * 9f + 3f, v * 9f, 23, 3));
                    float k = 0.30f + 0.07f * brush - 0.14f * grime - 0.1f * oil;
                    Set(g.X + x, g.Y + y, k, k * 0.98f, k * 0.95f, 0.5f + brush * 0.02f + grime * 0.02f);
                }
        }

        /// <summary>Ouies horizontales : fentes sombres, la lueur du moteur passe entre les lames.</summary>
        static void Vent(Reg g)
        {
            const int slots = 7;
            for (int y = 0; y < g.H; y++)
                for (int x = 0; x < g.W; x++)
                {
                    float fy = y / (float)g.H * slots, f = fy - (float)Math.Floor(fy);
                    bool frame = x < 8 || x >= g.W - 8 || y < 6 || y >= g.H - 6;
                    float fine = Noise(x * 0.3f, y * 0.3f, 31);
                    float r, gg, b, h, e = 0f;
                    if (frame) { r = 0.50f; gg = 0.36f; b = 0.10f; h = 0.55f; }
                    else if (f > 0.30f && f < 0.75f)
                    {
                        // fente : noire, la lueur monte vers le milieu
                        float mid = 1f - Math.Abs((f - 0.525f) / 0.225f);
                        r = 0.03f; gg = 0.025f; b = 0.02f; h = 0.3f;
                        e = 0.25f + 0.75f * mid;
                    }
                    else
                    {
                        // lame : peinte, eclairee sur le dessus
                        float sh = f <= 0.30f ? 0.7f + f : 1.2f - (f - 0.75f);
                        r = 0.62f * sh; gg = 0.44f * sh; b = 0.12f * sh; h = 0.6f;
                    }
                    Set(g.X + x, g.Y + y, r * (0.9f + 0.2f * fine), gg * (0.9f + 0.2f * fine), b * (0.9f + 0.2f * fine), h);
                    SetE(g.X + x, g.Y + y, e, e * 0.9f, e * 0.8f);
                }
        }

        /// <summary>Cadran vu de face : 0 en bas a gauche, plein en bas a droite (240 degres).</summary>
        static void Gauge(Reg g)
        {
            for (int y = 0; y < g.H; y++)
                for (int x = 0; x < g.W; x++)
                {
                    float u = (x + 0.5f) / g.W * 2f - 1f, v = (y + 0.5f) / g.H * 2f - 1f;
                    float rr = (float)Math.Sqrt(u * u + v * v);
                    // angle compte depuis le haut, positif vers la droite
                    float ang = (float)(Math.Atan2(u, v) * 180.0 / Math.PI);
                    float val = (ang + 120f) / 240f;
                    float r = 0.86f, gg = 0.82f, b = 0.70f, e = 0.45f;
                    bool onArc = val >= 0f && val <= 1f;
                    if (onArc && rr > 0.62f && rr < 0.72f)
                    {
                        // zone rouge (a sec) puis verte (regime)
                        if (val < 0.16f) { r = 0.75f; gg = 0.12f; b = 0.08f; }
                        else if (val > 0.62f && val < 0.88f) { r = 0.22f; gg = 0.55f; b = 0.22f; }
                    }
                    float tick = val * 10f, ft = Math.Abs(tick - (float)Math.Round(tick));
                    if (onArc && rr > 0.74f && rr < (Math.Round(tick) % 5 == 0 ? 0.92f : 0.86f) && ft * 24f < 1.2f)
                    { r = gg = b = 0.06f; e = 0.1f; }
                    if (rr < 0.08f) { r = gg = b = 0.08f; }
                    if (rr > 0.95f) { r = gg = b = 0.05f; e = 0f; }
                    float dirt = Fbm(u * 3f, v * 3f, 41, 3);
                    r *= 0.85f + 0.2f * dirt; gg *= 0.85f + 0.2f * dirt; b *= 0.8f + 0.2f * dirt;
                    Set(g.X + x, g.Y + y, r, gg, b, 0.5f);
                    SetE(g.X + x, g.Y + y, e, e, e * 0.9f);
                }
        }

        /// <summary>Verre ambre a facettes : le centre est le plus lumineux.</summary>
        static void Lens(Reg g)
        {
            for (int y = 0; y < g.H; y++)
                for (int x = 0; x < g.W; x++)
                {
                    float u = (x + 0.5f) / g.W * 2f - 1f, v = (y + 0.5f) / g.H * 2f - 1f;
                    float rr = Math.Min(1f, (float)Math.Sqrt(u * u + v * v));
                    float facet = 0.85f + 0.15f * (float)Math.Sin(rr * 38f);
                    float k = (1f - rr * 0.6f) * facet;
                    Set(g.X + x, g.Y + y, Lerp(1f, 0.55f, rr) * k, Lerp(0.78f, 0.22f, rr) * k, Lerp(0.42f, 0.04f, rr) * k, 0.5f + 0.05f * facet);
                    float e = 0.35f + 0.65f * (1f - rr) * facet;
                    SetE(g.X + x, g.Y + y, e, e * 0.85f, e * 0.6f);
                }
        }

        /// <summary>
        /// Entaille vue en travers (u) : fond clair a nu (tole) ou sombre (platre), bavures
        /// au bord, stries dans la longueur (v).
        /// </summary>
        static void Gouge(Reg g, bool plaster)
        {
            for (int y = 0; y < g.H; y++)
                for (int x = 0; x < g.W; x++)
                {
                    float t = Math.Abs((x + 0.5f) / g.W * 2f - 1f);
                    float streak = Noise(x * 0.6f, y * 0.03f, plaster ? 51 : 52);
                    float r, gg, b, h;
                    if (t < 0.4f)
                    {
                        float k = plaster ? 0.16f + 0.08f * streak : 0.62f + 0.16f * streak;
                        r = k; gg = k * 0.97f; b = k * (plaster ? 0.9f : 0.93f); h = 0.3f;
                    }
                    else if (t < 0.7f)
                    {
                        float k = plaster ? 0.82f : 0.14f;
                        r = k; gg = k * 0.95f; b = k * 0.86f; h = 0.65f;
                    }
                    else if (plaster) { r = 0.70f; gg = 0.66f; b = 0.58f; h = 0.5f; }
                    else { r = 0.60f; gg = 0.42f; b = 0.11f; h = 0.5f; }
                    Set(g.X + x, g.Y + y, r, gg, b, h);
                }
        }

        static void NeedleTex(Reg g)
        {
            for (int y = 0; y < g.H; y++)
                for (int x = 0; x < g.W; x++)
                {
                    float k = 0.85f + 0.15f * Noise(x * 0.5f, y * 0.5f, 61);
                    Set(g.X + x, g.Y + y, 0.78f * k, 0.08f * k, 0.05f * k, 0.5f);
                    SetE(g.X + x, g.Y + y, 0.25f, 0.05f, 0.03f);
                }
        }

        /// <summary>Bois sombre : fil dans la longueur (v), anneaux, noeuds.</summary>
        static void Wood(Reg g)
        {
            for (int y = 0; y < g.H; y++)
                for (int x = 0; x < g.W; x++)
                {
                    float u = x / g.Ppm, v = y / g.Ppm;
                    float warp = Fbm(u * 12f, v * 2f, 71, 3);
                    float ring = 0.5f + 0.5f * (float)Math.Sin((u * 160f + warp * 8f) * 3.1416f);
                    float fib = Noise(u * 500f, v * 20f, 72);
                    float knot = Smooth(0.55f, 0.85f, Fbm(u * 7f, v * 7f, 73, 3));
                    float k = 0.8f + 0.15f * ring + 0.07f * fib - 0.3f * knot;
                    Set(g.X + x, g.Y + y, 0.36f * k, 0.22f * k, 0.12f * k, 0.5f + ring * 0.05f + fib * 0.03f);
                }
        }

        /// <summary>Cire ivoire, un peu marbree, des coulures plus claires.</summary>
        static void Wax(Reg g)
        {
            for (int y = 0; y < g.H; y++)
                for (int x = 0; x < g.W; x++)
                {
                    float u = x / g.Ppm, v = y / g.Ppm;
                    float mar = Fbm(u * 20f, v * 20f, 81, 3);
                    float drip = Smooth(0.6f, 0.8f, Fbm(u * 60f, v * 6f, 82, 2));
                    float k = 0.9f + 0.1f * mar + 0.05f * drip;
                    Set(g.X + x, g.Y + y, 0.88f * k, 0.83f * k, 0.70f * k, 0.5f + drip * 0.05f + mar * 0.02f);
                }
        }

        /// <summary>Flamme le long de v : pied bleute, coeur blanc-jaune, pointe orangee.</summary>
        static void FlameTex(Reg g)
        {
            for (int y = 0; y < g.H; y++)
                for (int x = 0; x < g.W; x++)
                {
                    float v = (y + 0.5f) / g.H;
                    float r, gg, b;
                    if (v < 0.18f) { float t = v / 0.18f; r = Lerp(0.25f, 1f, t); gg = Lerp(0.3f, 0.9f, t); b = Lerp(0.7f, 0.65f, t); }
                    else if (v < 0.6f) { r = 1f; gg = 0.92f; b = 0.68f; }
                    else { float t = (v - 0.6f) / 0.4f; r = 1f; gg = Lerp(0.92f, 0.45f, t); b = Lerp(0.68f, 0.1f, t); }
                    Set(g.X + x, g.Y + y, r, gg, b, 0.5f);
                    SetE(g.X + x, g.Y + y, r, gg, b);
                }
        }

        static void Soot(Reg g)
        {
            for (int y = 0; y < g.H; y++)
                for (int x = 0; x < g.W; x++)
                {
                    float n = Fbm(x * 0.05f, y * 0.05f, 91, 3);
                    float k = 0.03f + 0.05f * n;
                    Set(g.X + x, g.Y + y, k, k * 0.9f, k * 0.8f, 0.5f + n * 0.06f);
                }
        }

        static void Dirt(Reg g)
        {
            for (int y = 0; y < g.H; y++)
                for (int x = 0; x < g.W; x++)
                {
                    float u = x / g.Ppm, v = y / g.Ppm;
                    float n = Fbm(u * 25f, v * 25f, 95, 4), grit = Noise(u * 300f, v * 300f, 96);
                    float k = 0.7f + 0.4f * n + 0.1f * grit;
                    Set(g.X + x, g.Y + y, 0.22f * k, 0.17f * k, 0.12f * k, 0.5f + n * 0.08f + grit * 0.04f);
                }
        }

        /// <summary>Platre casse : enduit fissure, briques a nu la ou il est tombe.</summary>
        static void Plaster(Reg g)
        {
            for (int y = 0; y < g.H; y++)
                for (int x = 0; x < g.W; x++)
                {
                    float u = x / g.Ppm, v = y / g.Ppm;
                    float n = Fbm(u * 8f, v * 8f, 101, 4), fine = Noise(u * 200f, v * 200f, 102);
                    float bare = Smooth(0.52f, 0.58f, n);
                    // briques de 20 x 6.5 cm, joints de 1 cm, rangs decales
                    float row = v / 0.065f;
                    int ri = (int)Math.Floor(row);
                    float col = u / 0.20f + (ri % 2 == 0 ? 0f : 0.5f);
                    bool joint = row - ri < 0.15f || col - (float)Math.Floor(col) < 0.05f;
                    float br = joint ? 0.55f : 0.45f + 0.2f * Hash((int)Math.Floor(col), ri, 103);
                    float pr = 0.72f + 0.08f * fine, pg = 0.68f + 0.08f * fine, pb = 0.60f + 0.07f * fine;
                    float rr = joint ? br : br * 1.25f, gg2 = joint ? br * 0.95f : br * 0.6f, bb2 = joint ? br * 0.85f : br * 0.42f;
                    Set(g.X + x, g.Y + y, Lerp(pr, rr, bare), Lerp(pg, gg2, bare), Lerp(pb, bb2, bare),
                        0.5f + fine * 0.03f - bare * (joint ? 0.12f : 0.05f));
                }
            for (int k = 0; k < 40; k++)
            {
                float ax = g.X + Rnd(4f, g.W - 4), ay = g.Y + Rnd(4f, g.H - 4);
                float ang = Rnd(0f, 6.28f), len = Rnd(6f, 30f);
                Line(g, ax, ay, ax + (float)Math.Cos(ang) * len, ay + (float)Math.Sin(ang) * len, 0.6f, 0.3f, 0.28f, 0.25f, 0.7f, 0.38f);
            }
        }

        /// <summary>
        /// BuildTextures doit avoir tourne. Differences centrees, bornees aux bords de l'atlas,
        /// -1..1 code en 0..1 (comme PuppetArt).
        /// </summary>
        public static float[] NormalMap(float strength) => PuppetArt.NormalMap(Hgt, S, strength);

        // ---------- bruit et dessin ----------
        static float Hash(int x, int y, int s)
        {
            unchecked
            {
                uint h = (uint)(x * 374761393 + y * 668265263 + s * 1442695041);
                h = (h ^ (h >> 13)) * 1274126177u;
                h ^= h >> 16;
                return (h & 0xFFFFFF) / 16777215f;
            }
        }

        /// <summary>Bruit de valeur lisse, 0..1.</summary>
        static float Noise(float x, float y, int s)
        {
            int xi = (int)Math.Floor(x), yi = (int)Math.Floor(y);
            float fx = x - xi, fy = y - yi;
            fx = fx * fx * (3f - 2f * fx); fy = fy * fy * (3f - 2f * fy);
            float a = Hash(xi, yi, s), b = Hash(xi + 1, yi, s), c = Hash(xi, yi + 1, s), d = Hash(xi + 1, yi + 1, s);
            return Lerp(Lerp(a, b, fx), Lerp(c, d, fx), fy);
        }

        static float Fbm(float x, float y, int s, int oct)
        {
            float sum = 0f, amp = 0.5f, f = 1f, norm = 0f;
            for (int i = 0; i < oct; i++) { sum += amp * Noise(x * f, y * f, s + i * 7); norm += amp; amp *= 0.5f; f *= 2f; }
            return sum / norm;
        }

        static float Lerp(float a, float b, float t) => a + (b - a) * t;
        static float Clamp(float v, float a, float b) => v < a ? a : v > b ? b : v;
        static float Smooth(float a, float b, float v) { float t = Clamp((v - a) / (b - a), 0f, 1f); return t * t * (3 - 2 * t); }
        static float Rnd(float a, float b) => a + (float)rng.NextDouble() * (b - a);

        static void Set(int x, int y, float r, float g, float b, float h)
        {
            int i = y * S + x;
            Alb[i * 3] = r; Alb[i * 3 + 1] = g; Alb[i * 3 + 2] = b;
            Hgt[i] = h;
        }

        static void SetE(int x, int y, float r, float g, float b)
        {
            int i = (y * S + x) * 3;
            Emi[i] = r; Emi[i + 1] = g; Emi[i + 2] = b;
        }

        /// <summary>Trait antialiase, borne a sa region.</summary>
        static void Line(Reg g, float ax, float ay, float bx, float by, float w, float r, float gg, float b, float alpha, float h)
        {
            float len = (float)Math.Sqrt((bx - ax) * (bx - ax) + (by - ay) * (by - ay));
            int n = Math.Max(1, (int)(len * 2));
            for (int s = 0; s <= n; s++)
            {
                float t = (float)s / n, xx = ax + (bx - ax) * t, yy = ay + (by - ay) * t;
                for (int dy = (int)(yy - w - 1); dy <= (int)(yy + w + 1); dy++)
                    for (int dx = (int)(xx - w - 1); dx <= (int)(xx + w + 1); dx++)
                    {
                        if (dx < g.X || dy < g.Y || dx >= g.X + g.W || dy >= g.Y + g.H) continue;
                        float d = (float)Math.Sqrt((dx - xx) * (dx - xx) + (dy - yy) * (dy - yy));
                        float a = alpha * Clamp(w + 0.5f - d, 0f, 1f);
                        if (a <= 0f) continue;
                        int i = dy * S + dx;
                        Alb[i * 3] = Lerp(Alb[i * 3], r, a); Alb[i * 3 + 1] = Lerp(Alb[i * 3 + 1], gg, a); Alb[i * 3 + 2] = Lerp(Alb[i * 3 + 2], b, a);
                        Hgt[i] = Lerp(Hgt[i], h, a);
                    }
            }
        }

        // =====================================================
        //  SON : ronronnement en boucle d'une seconde
        // =====================================================
        /// <summary>
        /// Une seconde exacte, qui boucle sans couture : 30 explosions par seconde (moteur a
        /// 3600 tr/min, un temps sur deux), l'alternateur a 120 Hz et ses harmoniques, un
        /// cliquetis de soupapes et un souffle d'echappement. Toutes les frequences sont
        /// entieres et les queues des coups reviennent au debut du tampon.
        /// </summary>
        public static float[] Hum(int sampleRate)
        {
            int n = Math.Max(1, sampleRate);
            var d = new float[n];
            var r = new Random(3600);
            const int fires = 30;
            int period = n / fires;
            // coups de piston : un choc grave qui s'eteint, d'intensite un peu inegale
            for (int f = 0; f < fires; f++)
            {
                float amp = 0.55f + 0.25f * (float)r.NextDouble();
                int start = f * period + r.Next(0, Math.Max(1, period / 20));
                int len = period * 2;
                float lp = 0f;
                for (int i = 0; i < len; i++)
                {
                    float t = i / (float)sampleRate;
                    float env = (float)Math.Exp(-t * 55f);
                    float thump = (float)Math.Sin(2 * Math.PI * 62.0 * t) * env;
                    float noise = (float)(r.NextDouble() * 2 - 1);
                    lp += (noise - lp) * 0.08f;
                    d[(start + i) % n] += (thump * 0.8f + lp * 1.6f * (float)Math.Exp(-t * 90f)) * amp;
                }
            }
            // cliquetis des soupapes : petits tics metalliques, un par tour
            for (int f = 0; f < fires * 2; f++)
            {
                int start = f * (n / (fires * 2)) + period / 3;
                for (int i = 0; i < sampleRate / 200; i++)
                {
                    float t = i / (float)sampleRate;
                    d[(start + i) % n] += (float)Math.Sin(2 * Math.PI * 2300.0 * t) * (float)Math.Exp(-t * 900f) * 0.07f;
                }
            }
            // souffle : du bruit filtre, qui n'est pas periodique ; on en tire 20 ms de plus
            // et on fond ce surplus dans le debut pour que la boucle ne claque pas
            int fade = Math.Max(1, sampleRate / 50);
            var hiss = new float[n + fade];
            float lp2 = 0f;
            for (int i = 0; i < hiss.Length; i++) { lp2 += ((float)(r.NextDouble() * 2 - 1) - lp2) * 0.2f; hiss[i] = lp2; }
            for (int i = 0; i < fade && i < n; i++)
            {
                float k = i / (float)fade;
                hiss[i] = hiss[i] * k + hiss[n + i] * (1f - k);
            }
            // alternateur : frequences entieres, donc periodiques sur la seconde
            for (int i = 0; i < n; i++)
            {
                double t = i / (double)sampleRate;
                float hum = (float)(0.16 * Math.Sin(2 * Math.PI * 120 * t) + 0.07 * Math.Sin(2 * Math.PI * 240 * t)
                    + 0.04 * Math.Sin(2 * Math.PI * 360 * t + 0.5) + 0.10 * Math.Sin(2 * Math.PI * 30 * t));
                d[i] += hum + hiss[i] * 0.05f;
            }
            float peak = 1e-6f;
            foreach (float v in d) peak = Math.Max(peak, Math.Abs(v));
            for (int i = 0; i < n; i++) d[i] = d[i] / peak * 0.8f;
            return d;
        }
    }
}
