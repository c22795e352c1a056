/*
 * Builds a jointed wooden puppet entirely from code: a 17-bone hierarchy, one lathe-turned mesh
 * per bone, a 512-pixel atlas of colour, height and emission, and a few procedural poses.
 * BuildMeshes must run before Compose, which reads the shared Parts array and chains each bone's
 * rotation and offset down the Parent table to place those pieces into one three-submesh mesh.
 * Every mesh piece goes through Lathe, which sweeps a Catmull-Rom profile from Prof around an axis
 * and maps it onto a random spot of an atlas region at a fixed pixels-per-metre scale.
 * BuildTextures paints those same regions into the shared Alb, Hgt and Emi arrays with noise-based
 * wood, brass and eye patterns, and NormalMap turns Hgt into a normal map.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace NorteRix
{
    // ==========================================================
    //  Pantin de bois, construit ENTIEREMENT par programme :
    //  17 os, 17 meshes (un par os), une albedo 512x512,
    //  une hauteur 512x512 et des recettes de pose.
    //  Aucun asset externe.
    // ==========================================================
    internal static class PuppetArt
    {
        /// <summary>
        /// Side in pixels of the square atlas; Lathe and Eye divide pixel positions by it to get
        /// 0..1 UVs, and BuildPerm uses it as the length of the permutation table.
        /// </summary>
        public const int S = 512;
        /// <summary>
        /// Shuffled lookup for Perlin, built once from a fixed seed so every run yields the same
        /// noise; as a static initializer it is ready before any texture call.
        /// </summary>
        static readonly int[] perm = BuildPerm(9001);

        // =================== ATLAS dedie ==========
        public static readonly Reg LW = new Reg(0, 0, 256, 512, 1024f);     // bois clair
        /// <summary>
        /// Read as x, y, width, height, the five regions tile the 512 square without overlap: LW
        /// takes columns 0..255, DW rows 0..255 and LW2 rows 256..511 of columns 256..383 and
        /// 256..511, and BR and EYE split the 128-wide strip at columns 384..511 above LW2.
        /// </summary>
        public static readonly Reg DW = new Reg(256, 0, 128, 256, 1024f);   // bois fonce
        public static readonly Reg BR = new Reg(384, 0, 128, 128, 1024f);   // laiton
        /// <summary>
        /// Eye maps its UVs into this region by hand rather than through Lathe, and EyeTex paints
        /// it in the region's own normalised coordinates rather than in metres.
        /// </summary>
        public static readonly Reg EYE = new Reg(384, 128, 128, 128, 0f);   // iris peint
        public static readonly Reg LW2 = new Reg(256, 256, 256, 256, 1024f);// bois clair 2

        // -------- 3 matieres, un mesh par os --------
        public static MeshData[] Parts;

        // ==================== os ====================
        public static readonly string[] BoneName = {
            "Bassin","Torse","Cou","Tete","BrasG","AvantBrasG","MainG","BrasD","AvantBrasD","MainD",
            "CuisseG","TibiaG","PiedG","CuisseD","TibiaD","PiedD","Cle" };
        /// <summary>
        /// Parent index per bone, -1 for the root; every parent index is lower than its child's,
        /// which lets Compose resolve the whole chain in one forward pass.
        /// </summary>
        public static readonly int[] Parent = { -1, 0, 1, 2, 1, 4, 5, 1, 7, 8, 0, 10, 11, 0, 13, 14, 1 };
        /// <summary>
        /// Offset of each bone's origin from its parent's, expressed in the parent's rotated frame;
        /// entry 0 is ignored because the root takes RootPos. The downward offsets equal the
        /// lengths handed to Limb (arm 0.11, forearm 0.10, thigh 0.16, shin 0.15), so each child
        /// joint sits at the tip of its parent's piece.
        /// </summary>
        public static readonly V3[] Local = {
            new V3(0,0,0), new V3(0,0.06f,0), new V3(0,0.13f,0), new V3(0,0.035f,0),
            new V3(-0.083f,0.108f,0), new V3(0,-0.11f,0), new V3(0,-0.1f,0),
            new V3(0.083f,0.108f,0), new V3(0,-0.11f,0), new V3(0,-0.1f,0),
            new V3(-0.045f,-0.02f,0), new V3(0,-0.16f,0), new V3(0,-0.15f,0),
            new V3(0.045f,-0.02f,0), new V3(0,-0.16f,0), new V3(0,-0.15f,0),
            new V3(0,0.075f,-0.04f) };
        /// <summary>
        /// Bone indices into BoneName, Parent, Local, Parts and Pose.R; BoneCount sizes all of
        /// those arrays.
        /// </summary>
        public const int Hips=0, Spine=1, Neck=2, Head=3, ArmL=4, ForeL=5, HandL=6, ArmR=7, ForeR=8,
            HandR=9, ThighL=10, ShinL=11, FootL=12, ThighR=13, ShinR=14, FootR=15, Key=16, BoneCount=17;
        /// <summary>
        /// HipY is the root height Stand uses, and also the top of Walk's vertical bob.
        /// </summary>
        public const float HipY = 0.368f, Height = 0.733f;

        /// <summary>
        /// Eye centres in the head bone's local frame, written by BuildMeshes from the head
        /// profile, so they are only meaningful after it has run.
        /// </summary>
        public static V3 EyeL, EyeR;      // pupilles (collées sur la tête)
        /// <summary>
        /// Radius of the eyeball sphere that Eye builds; the eye centres are sunk less than this
        /// into the head.
        /// </summary>
        public const float EyeRadius = 0.019f;

        // ==================== RECETTES DE POSE ====================
        internal sealed class Pose
        {
            /// <summary>
            /// Root translation, and root Euler angles in degrees that are applied outside the root
            /// bone's own rotation.
            /// </summary>
            public V3 RootPos, RootRot;
            /// <summary>
            /// Per-bone Euler angles in degrees, relative to the parent, indexed by the bone
            /// constants.
            /// </summary>
            public readonly V3[] R = new V3[BoneCount];
            public Pose Clone()
            {
                var p = new Pose { RootPos = RootPos, RootRot = RootRot };
                Array.Copy(R, p.R, BoneCount);
                return p;
            }

            /// <summary>
            /// Blends component by component on raw degree values, so a bone going from 170 to -170
            /// sweeps through 0 rather than across 180; t is not clamped, so values outside 0..1
            /// extrapolate.
            /// </summary>
            public static Pose Lerp(Pose a, Pose b, float t)
            {
                var p = new Pose { RootPos = V3.Lerp(a.RootPos, b.RootPos, t), RootRot = V3.Lerp(a.RootRot, b.RootRot, t) };
                for (int i = 0; i < BoneCount; i++) p.R[i] = V3.Lerp(a.R[i], b.R[i], t);
                return p;
            }
        }

        /// <summary>
        /// Seated pose: the root drops to 0.048 and turns -14 degrees about X, both thighs rotate
        /// about -95 degrees so the legs point forward, and small unequal yaw and roll on head,
        /// arms and feet keep the two sides from mirroring each other.
        /// </summary>
        public static Pose Sit()
        {
            var p = new Pose { RootPos = new V3(0f, 0.048f, 0f), RootRot = new V3(-14f, 0, 0) };
            p.R[Spine] = new V3(-16, 4, 3);
            p.R[Neck] = new V3(30, 0, 8);
            p.R[Head] = new V3(22, -14, 22);          // la tête pend sur le côté
            // bras le long du corps, relâchés
            p.R[ArmL] = new V3(-4, 0, -20);  p.R[ForeL] = new V3(-10, 0, 0);   p.R[HandL] = new V3(0, 0, -12);
            p.R[ArmR] = new V3(2, 0, 16);    p.R[ForeR] = new V3(-26, 0, 0);   p.R[HandR] = new V3(0, 0, 14);
            // jambes pliées : cuisse qui part vers le devant puis genou
            p.R[ThighL] = new V3(-95, -16, 0);  p.R[ShinL] = new V3(8, 0, 0);     p.R[FootL] = new V3(14, -22, 0);
            p.R[ThighR] = new V3(-97, 15, 0);   p.R[ShinR] = new V3(24, 0, 0);    p.R[FootR] = new V3(8, 24, 0);
            return p;
        }

        public static Pose Stand()
        {
            var p = new Pose { RootPos = new V3(0f, HipY, 0f) };
            p.R[Spine] = new V3(2, 0, 0);
            p.R[Neck] = new V3(-2, 0, 0);
            p.R[Head] = new V3(-5, 0, 0);
            p.R[ArmL] = new V3(4, 0, -6);  p.R[ForeL] = new V3(-10, 0, 0);
            p.R[ArmR] = new V3(4, 0, 6);   p.R[ForeR] = new V3(-10, 0, 0);
            return p;
        }

        /// <summary>Cycle de marche, phase 0..1.</summary>
        public static Pose Walk(float phase)
        {
            // Starting from Stand keeps the rest pose for any bone the cycle does not drive.
            var p = Stand();
            // One full cycle per unit of phase (6.2832 is 2π); only sin and cos of the phase are
            // used, so phases beyond 0..1 simply repeat.
            float a = (float)Math.Sin(phase * 6.2832f), co = (float)Math.Cos(phase * 6.2832f);
            // Each knee bends during only half the cycle: the left when the cosine is negative
            // (phase 0.25..0.75), the right when it is positive. At phase 0.5, co = -1 gives lift
            // 38, so the left shin bends 42 degrees and its foot -11.4 while the right shin stays
            // at 4.
            float lift = Math.Max(0, -co) * 38f, lift2 = Math.Max(0, co) * 38f;
            p.R[ThighL] = new V3(-26 * a, 0, 0); p.R[ShinL] = new V3(lift + 4, 0, 0); p.R[FootL] = new V3(-lift * 0.3f, 0, 0);
            p.R[ThighR] = new V3(26 * a, 0, 0);  p.R[ShinR] = new V3(lift2 + 4, 0, 0); p.R[FootR] = new V3(-lift2 * 0.3f, 0, 0);
            // Arms swing against the leg on their own side: at phase 0.25 (a = 1) the left thigh
            // is at -26 while the left arm is at +22.
            p.R[ArmL] = new V3(22 * a, 0, -7);  p.R[ForeL] = new V3(-18, 0, 0);
            p.R[ArmR] = new V3(-22 * a, 0, 7); p.R[ForeR] = new V3(-18, 0, 0);
            p.R[Spine] = new V3(4, 6 * a, -3 * a);
            p.R[Head] = new V3(-4, -5 * a, 4 * a);
            // The root bobs between 0.356 at a = 0 and 0.368 (HipY) at |a| = 1, so it rises twice
            // per cycle.
            p.RootPos = new V3(0, 0.356f + Math.Abs(a) * 0.012f, 0);
            p.RootRot = new V3(0, 0, 2.5f * a);
            return p;
        }

        // ==================== GRAPHE D'OS → SKIN RIGIDE ====================
        public static float[] Rot(V3 e)
        {
            // Builds row-major 3x3 matrices from degrees; the result Ry·(Rx·Rz), applied by Apply
            // to a column vector, rotates about Z first, then X, then Y.
            const float d2r = Mathf.Deg2Rad;
            float cx = (float)Math.Cos(e.x * d2r), sx = (float)Math.Sin(e.x * d2r);
            float cy = (float)Math.Cos(e.y * d2r), sy = (float)Math.Sin(e.y * d2r);
            float cz = (float)Math.Cos(e.z * d2r), sz = (float)Math.Sin(e.z * d2r);
            float[] rx = { 1, 0, 0, 0, cx, -sx, 0, sx, cx };
            float[] ry = { cy, 0, sy, 0, 1, 0, -sy, 0, cy };
            float[] rz = { cz, -sz, 0, sz, cz, 0, 0, 0, 1 };
            return Mul(ry, Mul(rx, rz));
        }

        /// <summary>
        /// Row-major 3x3 product a·b; Compose uses it to put a parent's rotation in front of the
        /// child's local one.
        /// </summary>
        public static float[] Mul(float[] a, float[] b)
        {
            var r = new float[9];
            for (int i = 0; i < 3; i++)
                for (int j = 0; j < 3; j++)
                    r[i * 3 + j] = a[i * 3] * b[j] + a[i * 3 + 1] * b[3 + j] + a[i * 3 + 2] * b[6 + j];
            return r;
        }

        /// <summary>
        /// Multiplies a row-major 3x3 matrix by v taken as a column vector; any translation is
        /// added by the caller.
        /// </summary>
        public static V3 Apply(float[] m, V3 v) => new V3(
            m[0] * v.x + m[1] * v.y + m[2] * v.z,
            m[3] * v.x + m[4] * v.y + m[5] * v.z,
            m[6] * v.x + m[7] * v.y + m[8] * v.z);

        /// <summary>
        /// Poses a copy of every bone piece and needs Parts filled by BuildMeshes first. Returns a
        /// new three-submesh mesh in which each piece keeps its vertex order and its triangle
        /// indices are shifted by the vertices already emitted.
        /// </summary>
        public static MeshData Compose(Pose p, bool eyesOn)
        {
            var outm = new MeshData(3);
            var rot = new float[BoneCount][];
            var pos = new V3[BoneCount];
            for (int b = 0; b < BoneCount; b++)
            {
                float[] local = Rot(p.R[b]);
                // Root: the pose's root rotation goes outside the root bone's own rotation, and
                // the origin is RootPos rather than Local[0].
                if (Parent[b] < 0)
                {
                    rot[b] = Mul(Rot(p.RootRot), local);
                    pos[b] = p.RootPos;
                }
                else
                {
                    // Relies on the parent having been handled earlier in this loop, which the
                    // Parent ordering ensures; Local[b] is turned by the parent's rotation only,
                    // so a bone's own angle swings its children but never moves its own origin.
                    rot[b] = Mul(rot[Parent[b]], local);
                    pos[b] = pos[Parent[b]] + Apply(rot[Parent[b]], Local[b]);
                }
                var part = Parts[b];
                // Index of this piece's first output vertex, added to each of its triangle indices
                // below.
                int baseIdx = outm.V.Count;
                for (int i = 0; i < part.V.Count; i++)
                {
                    outm.V.Add(pos[b] + Apply(rot[b], part.V[i]));
                    // Normals take the rotation only; products of rotation matrices stay
                    // orthonormal, so unit normals stay unit length.
                    outm.N.Add(Apply(rot[b], part.N[i]));
                    outm.U.Add(part.U[i]);
                }
                // Keeps each piece's submesh split (wood, brass, eye) in the combined mesh.
                for (int s = 0; s < 3; s++)
                    foreach (int t in part.T[s]) outm.T[s].Add(baseIdx + t);
            }
            return outm;
        }

        // ==================== MESHES ====================
        public static void BuildMeshes()
        {
            // Every piece is built in its own bone's local frame with the joint at the origin;
            // Compose places it later.
            Parts = new MeshData[BoneCount];
            for (int i = 0; i < BoneCount; i++) Parts[i] = new MeshData(3) { SolidOn = false };
            // In each Lathe call the third direction becomes the sR axis, and the cross product of
            // the axis with it becomes the sF axis.
            V3 up = new V3(0, 1, 0), fwd = new V3(0, 0, 1), right = new V3(1, 0, 0), zero = new V3(0, 0, 0);

            // ---------------- bassin et torse ----------------
            Lathe(Parts[0], 0, LW2, zero, up, right, Prof(-0.036f, 0.060f, (0f, 0f), (0.12f, 0.030f), (0.30f, 0.048f), (0.55f, 0.053f), (0.8f, 0.046f), (0.95f, 0.030f), (1f, 0)), 20, 1.12f, 0.72f,
                1, false, 0f); // bassin (ellipse aplatie d'avant en arrière)
            // Dark-wood sphere at the torso's origin, where it joins the pelvis.
            Ball(Parts[1], 0, DW, zero, 0.030f, 2);                       // noeud des hanches
            // torse
            Lathe(Parts[1], 0, LW2, zero, up, right, Prof(0.004f, 0.134f, (0f, 0f), (0.05f, 0.030f), (0.25f, 0.040f), (0.50f, 0.053f), (0.72f, 0.062f), (0.86f, 0.058f), (0.95f, 0.040f), (1f, 0)), 22, 1.13f, 0.70f,
                3, false, 0f);
            // petite pièce de laiton sur le devant du torse
            Lathe(Parts[1], 1, BR, new V3(0, 0.075f, -0.034f), new V3(0, 0, -1), right,
                Prof(-0.004f, 0.007f, (0f, 0f), (0.15f, 0.010f), (0.6f, 0.011f), (1f, 0.006f)), 14, 1f, 1f, 4);

            // ---------------- 2 = cou, 3 = tête ----------------
            Ball(Parts[2], 0, DW, new V3(0, 0.004f, 0), 0.018f, 5);       // racine du cou
            // The neck profile starts and ends at a nonzero radius, so this tube stays open at
            // both ends, between the neck ball and the head.
            Lathe(Parts[2], 0, LW, zero, up, right, Prof(0f, 0.040f, (0, 0.014f), (0.5f, 0.0125f), (1f, 0.0145f)), 12, 1f, 1f,
                6, open: true);
            // tête : crâne tourné
            var hp = Prof(-0.004f, 0.146f, (0f, 0), (0.06f, 0.026f), (0.20f, 0.044f), (0.42f, 0.056f),
                (0.62f, 0.060f), (0.80f, 0.054f), (0.93f, 0.036f), (1f, 0));
            // Skull turned about Y and narrowed to 94 % across X; the same profile hp is reused
            // below to seat the eyes on its surface.
            Lathe(Parts[3], 0, LW2, new V3(0f, 0, 0.004f), up, right, hp, 24, 0.94f, 1f, 7);
            // hauteur et écart des yeux
            float hdP = 0.074f, hdPpos = 0.027f;
            // rayon du crâne à cette hauteur, projection horizontale
            float rProf = ProfR(hp, hdP + 0.004f);
            // skR is the eye's x offset as a fraction of the skull's half-width at that height (sR
            // 0.94), and sqrt(1 - skR²) gives the matching depth on the circle. With the profile
            // radius near 0.059, skR is about 0.49 and skOut about 0.055 including the skull's
            // 0.004 forward offset; the 0.05 floor keeps the square root defined.
            float skR = hdPpos / (rProf * 0.94f);
            float skOut = rProf * (float)Math.Sqrt(Math.Max(0.05f, 1f - skR * skR)) + 0.004f;
            // Eyes are sunk 7.5 mm inside that surface, less than EyeRadius, so the front of each
            // sphere stays visible.
            EyeL = new V3(-hdPpos, hdP, skOut-0.0075f);
            EyeR = new V3(hdPpos, hdP, skOut-0.0075f);
            foreach (var ep in new[] { EyeL, EyeR })
            {
                // Each eye's axis leans outward with its own x offset: at x = ±0.027 it turns
                // about 0.016 sideways per unit forward.
                var n = new V3(ep.x * 0.6f, 0f, 1f).N;
                // orbite en bois foncé autour de l'œil
                Lathe(Parts[3], 0, DW, ep - n * 0.004f, n, up, Prof(-0.006f, 0.008f, (0f,0),(0.25f,0.0235f),(0.7f,0.0245f),(1f,0.0215f)), 18, 1f, 1f,
                    8, open: true);
                // The eyeball goes into submesh 2, separate from the dark-wood socket around it.
                Eye(Parts[3], ep, n);
            }

            // ---------------- bras : 4 = bras G, 5 = avant-bras G, 6 = main G, 7 = bras D, 8 = avant-bras D, 9 = main D ----------------
            Ball(Parts[4], 0, DW, zero, 0.022f, 9);               // épaule G
            // Length 0.11 matches ForeL's Local offset, so the elbow ball lands at the tip of this
            // piece.
            Limb(Parts[4], 0.11f, 0.017f, 0.020f, 0.014f, 10);       // bras
            Ball(Parts[5], 0, DW, zero, 0.016f, 11);         // coude G
            Limb(Parts[5], 0.10f, 0.014f, 0.0155f, 0.011f, 12);     // avant-bras
            Ball(Parts[6], 0, DW, zero, 0.012f, 13);   // poignet G
            // Hand hangs from the wrist ball at the origin of the hand bone, 0.10 below the elbow.
            Hand(Parts[6], 14);
            Ball(Parts[7], 0, DW, zero, 0.022f, 15);         // épaule D
            Limb(Parts[7], 0.11f, 0.017f, 0.020f, 0.014f, 16);          // bras
            Ball(Parts[8], 0, DW, zero, 0.016f, 17);         // coude D
            Limb(Parts[8], 0.10f, 0.014f, 0.0155f, 0.011f, 18);     // avant-bras
            Ball(Parts[9], 0, DW, zero, 0.012f, 19);   // poignet D
            Hand(Parts[9], 20);

            // ---------------- jambe gauche (cuisse G + mollet G + pied G) ----------------
            Ball(Parts[ThighL], 0, DW, zero, 0.029f, 21);                       // hanche G
            // Length 0.16 matches the shin's Local offset, so the knee ball sits at the end of the
            // thigh.
            Limb(Parts[ThighL], 0.16f, 0.028f, 0.031f, 0.020f, 22);               // cuisse jusqu'au genou
            Ball(Parts[ShinL], 0, DW, zero, 0.021f, 23);                        // genou G
            Limb(Parts[ShinL], 0.15f, 0.020f, 0.0215f, 0.014f, 24);               // mollet (PLUS FIN)

            // Ankle ball at the foot bone's origin, which Local places 0.15 below the knee.
            Ball(Parts[FootL], 0, DW, zero, 0.0145f, 25);
            Foot(Parts[FootL], 26);          // pied G

            // ---------------- jambe droite (cuisse D + mollet D + pied D) ----------------
            Ball(Parts[ThighR], 0, DW, zero, 0.029f, 27);                       // hanche D
            Limb(Parts[ThighR], 0.16f, 0.028f, 0.031f, 0.020f, 28);               // cuisse
            Ball(Parts[ShinR], 0, DW, zero, 0.021f, 29);                        // genou D
            Limb(Parts[ShinR], 0.15f, 0.020f, 0.0215f, 0.014f, 30);               // mollet (PLUS FIN)

            Ball(Parts[FootR], 0, DW, zero, 0.0145f, 31);
            Foot(Parts[FootR], 32);          // pied D


            // ---------------- la clé : tige + 2 ailettes + boule ----------------
            var k = Parts[16];
            // tige de 4 cm vers l'arrière
            Lathe(k, 1, BR, zero, new V3(0, 0, -1), right,
                Prof(0f, 0.040f, (0, 0.005f), (0.70f, 0.005f), (0.85f, 0.008f), (1f, 0.0055f)), 10, 1f, 1f, 33, true);
            // s = -1 then 1 puts one fin on each side of the stem's end at z = -0.042: each is a
            // thin disc 6.4 mm thick along Z and 36 mm across, squeezed to 80 % in Y by sF.
            for (int s = -1; s <= 1; s += 2)
            {
                var tp = new V3(s * 0.0195f, 0, -0.042f);
                Lathe(k, 1, BR, tp, fwd, right, Prof(-0.0032f, 0.0032f, (0,0),(0.2f,0.016f),(0.5f,0.018f),(0.8f,0.016f),(1f,0)), 18, 1f, 0.8f, 34 + s, false);
            }
            // Sphere over the fins' shared centre, just past the 4 cm stem.
            Ball(k, 1, BR, new V3(0, 0, -0.042f), 0.0075f, 36);
        }

        // bras/jambe : cylindre effilé, bout rond, attache ronde en haut
        static void Limb(MeshData m, float len, float r0, float rMax, float r1, int seed)
        {
            // Hangs down -Y from 6 mm below the joint, closing to a point at the top and ending in
            // an open ring at 55 % of r1 exactly at -len, where the next joint's larger ball
            // covers it; sF 0.92 flattens it front to back, since the sF axis here is Z.
            Lathe(m, 0, LW, new V3(0, -0.006f, 0), new V3(0, -1, 0), new V3(1, 0, 0),
                Prof(0f, len - 0.006f, (0, 0), (0.05f, r0 * 0.9f), (0.22f, rMax), (0.6f, (rMax + r1) * 0.5f), (0.92f, r1), (1f, r1 * 0.55f)), 14, 1f, 0.92f, seed);
        }

        /// <summary>
        /// Two closed lathes: a stub squeezed to 52 % across X, then a thin ring turned about an
        /// axis tilted forward (-0.55 in Y, 0.84 in Z).
        /// </summary>
        static void Hand(MeshData m, int seed)
        {
            // main = moignon rond plus large que le poignet,
            // plus bague fine au bout (petit boudin).
            Lathe(m, 0, LW, new V3(0, -0.006f, 0.002f), new V3(0, -1, 0), new V3(1, 0, 0),
                Prof(0f, 0.052f, (0, 0), (0.12f, 0.012f), (0.45f, 0.019f), (0.80f, 0.017f), (1f, 0)), 14, 0.52f, 1f, seed);
            // Bague : petit boudin autour du bout (deuxième section, décalée)
            Lathe(m, 0, LW, new V3(0, -0.014f, 0.012f), new V3(0, -0.55f, 0.84f).N, new V3(1, 0, 0),
                Prof(0f, 0.026f, (0, 0), (0.2f, 0.007f), (0.7f, 0.0065f), (1f, 0)), 10, 1f, 1f, seed + 50);
        }

        /// <summary>
        /// The foot runs along +Z from 22 mm below and behind the ankle, 78 mm long, and sF 0.72
        /// flattens it vertically because the sF axis here is Y.
        /// </summary>
        static void Foot(MeshData m, int seed)
        {
            // empeigne ovale (cheville→orteils)
            Lathe(m, 0, LW, new V3(0, -0.022f, -0.022f), new V3(0, 0, 1), new V3(1, 0, 0),
                Prof(0f, 0.078f, (0, 0), (0.10f, 0.016f), (0.40f, 0.022f), (0.80f, 0.020f), (1f, 0)), 16, 1f, 0.72f, seed);
        }

        /// <summary>
        /// Sphere of radius r made by Lathe from a half-circle of 11 samples, bottom pole to top
        /// pole.
        /// </summary>
        static void Ball(MeshData m, int sub, Reg g, V3 c, float r, int seed)
        {
            var prof = new List<(float, float)>();
            const int N = 10;
            for (int i = 0; i <= N; i++)
            {
                // t sweeps -π/2..π/2, so sin gives the height and cos the radius of each ring.
                float t = -1.5708f + 3.1416f * i / N;
                prof.Add((Mathf.Sin(t) * r, Mathf.Cos(t) * r));
            }
            // End radii are forced to exactly 0 because cos(±1.5708) is only near zero; the poles
            // then collapse to one point and Lathe drops their zero-area triangles.
            prof[0] = (prof[0].Item1, 0f);
            prof[N] = (prof[N].Item1, 0f);
            Lathe(m, sub, g, c, new V3(0, 1, 0), new V3(1, 0, 0), prof, 14, 1f, 1f, seed);
        }

        static void Eye(MeshData m, V3 c, V3 fwd)
        {
            // Frame around fwd: right is perpendicular to Y and fwd, and up is rebuilt to be
            // perpendicular to both.
            V3 up = new V3(0, 1, 0); V3 right = V3.Cross(up, fwd).N; up = V3.Cross(fwd, right).N;
            int R = 10, Seg = 20;
            float rr = EyeRadius;
            var idx = new int[R + 1, Seg + 1];
            for (int i = 0; i <= R; i++)
            {
                float a = 3.1416f * i / R;
                float cx2 = Mathf.Cos(a), sy2 = Mathf.Sin(a);
                for (int j = 0; j <= Seg; j++)
                {
                    float b = 6.2832f * j / Seg;
                    float cb = Mathf.Cos(b), sb = Mathf.Sin(b);
                    V3 dir = fwd * cx2 + right * (sy2 * cb) + up * (sy2 * sb);
                    // UV : centre de l'iris, debord de la sclera
                    float u = 0.5f + 0.5f * sy2 * cb * (cx2>0? 1f:1f);
                    float v = 0.5f + 0.5f * sy2 * sb;
                    // reduire pour ne pas sortir de la sclere : garder seulement cotes avant
                    if (cx2 < 0) { u = 0.5f + (u - 0.5f) * 0.02f; v = 0.5f + (v - 0.5f) * 0.02f+0.48f; }
                    idx[i, j] = Vert(m, c + dir * rr, dir, new V2((EYE.X + u * EYE.W) / S,
                        (EYE.Y + v * EYE.H) / S));
                }
            }
            for (int i = 0; i < R; i++)
                for (int j = 0; j < Seg; j++)
                {
                    // Direction from the centre to the quad's diagonal midpoint points outward;
                    // Tri winds both triangles to face it and drops the zero-area ones at the
                    // poles.
                    V3 want = (m.V[idx[i, j]] + m.V[idx[i + 1, j + 1]]) * 0.5f - c;
                    Tri(m, 2, idx[i, j], idx[i + 1, j], idx[i + 1, j + 1], want);
                    Tri(m, 2, idx[i, j], idx[i + 1, j + 1], idx[i, j + 1], want);
                }
        }

        // =====================================================
        //  Moteur de tour : profil (y,r), repère (axe, normale)
        // =====================================================
        static List<(float, float)> Prof(float y0, float y1, params (float, float)[] pts)
        {
            // interpole la polyligne en splines Catmull-Rom pour un profil lisse
            var l = new List<(float, float)>();
            // Each span between points i and i+1 yields 4 samples at u = 0, 0.25, 0.5, 0.75, and
            // the end point is appended after the loop, so n points give 4(n-1)+1 samples, e.g. 25
            // for the seven-point pelvis.
            for (int i = 0; i < pts.Length - 1; i++)
            {
                // Neighbour indices are clamped, so the first and last spans reuse their end point
                // as the missing control point.
                var p0 = pts[Math.Max(0, i - 1)]; var p1 = pts[i]; var p2 = pts[i + 1];
                var p3 = pts[Math.Min(pts.Length - 1, i + 2)];
                int N = 4; // segments par tronçon
                for (int k = 0; k < N; k++)
                {
                    float u = (float)k / N;
                    float yy = CR(p0.Item1, p1.Item1, p2.Item1, p3.Item1, u);
                    float rr = CR(p0.Item2, p1.Item2, p2.Item2, p3.Item2, u);
                    // The first value is a 0..1 position mapped onto y0..y1; negative radii from
                    // spline overshoot are clamped to 0.
                    l.Add((y0 + (y1 - y0) * yy, Math.Max(0, rr)));
                }
            }
            var last = pts[pts.Length - 1];
            l.Add((y0 + (y1 - y0) * last.Item1, last.Item2));
            return l;
        }
        static float CR(float a, float b, float c, float d, float u)
        {
            // Uniform Catmull-Rom: it returns b at u = 0 and c at u = 1, so the curve passes
            // through every given point.
            return 0.5f * ((2 * b) + (-a + c) * u + (2 * a - 5 * b + 4 * c - d) * u * u + (-a + 3 * b - 3 * c + d) * u * u * u);
        }
        static float ProfR(List<(float, float)> p, float y)
        {
            // Linear lookup of the radius at height y, assuming heights rise along the list; for y
            // outside the profile it returns the last radius.
            for (int i = 0; i < p.Count - 1; i++)
                if (y >= p[i].Item1 && y <= p[i + 1].Item1)
                {
                    // The floor on the span length avoids dividing by zero when two samples share
                    // a height.
                    float t = (y - p[i].Item1) / Math.Max(1e-6f, p[i + 1].Item1 - p[i].Item1);
                    return p[i].Item2 + (p[i + 1].Item2 - p[i].Item2) * t;
                }
            return p[p.Count - 1].Item2;
        }

        // Tour + UV dans l'atlas.
        static void Lathe(MeshData m, int sub, Reg g, V3 o, V3 A, V3 R, List<(float, float)> prof,
            int seg, float sR, float sF, int seed, bool open = false, float torusR = 0f)
        {
            // A is the turning axis, R is made perpendicular to it and B completes the frame;
            // radii are scaled by sR along R and sF along B.
            A = A.N;
            R = (R - A * V3.Dot(R, A)).N;
            V3 B = V3.Cross(A, R).N;
            // Seeded from the piece's seed, so a given call always lands on the same atlas spot.
            var rnd = new System.Random(seed * 131 + 7);

            // longueur d'arc cumulée du profil
            int P = prof.Count;
            // Cumulative length along the profile in (height, radius) space, used as the V
            // coordinate so texels keep even spacing on steep and flat parts alike.
            float[] arc = new float[P];
            float rMax = 0f;
            for (int i = 1; i < P; i++)
            {
                float u = (prof[i].Item1 - prof[i - 1].Item1), v = (prof[i].Item2 - prof[i - 1].Item2);
                arc[i] = arc[i - 1] + (float)Math.Sqrt(u * u + v * v);
            }
            foreach (var q in prof) rMax = Math.Max(rMax, q.Item2);
            // Circumference of the widest ring. Example: a Limb with rMax 0.020 and sR 1 gives
            // about 0.126 m, which at 1024 pixels per metre is about 129 pixels of the 256-wide LW
            // region, leaving x0 a random start in 0..127.
            float tourLen = 6.2832f * (rMax + torusR) * Math.Max(sR, sF);
            // pixels par mètre, fixés par la région (0 = région entière)
            float pxPerM = g.Ppm;
            // A one-pixel margin on each side keeps samples inside the region; a band wider than
            // the region is clamped, so the texture is then stretched rather than repeated.
            float bw = pxPerM > 0 ? Math.Min(g.W - 2, tourLen * pxPerM) : g.W - 2;
            float bh = pxPerM > 0 ? arc[P - 1] * pxPerM : g.H - 2;
            float x0 = (float)rnd.NextDouble() * Math.Max(0f, g.W - 2 - bw);
            // y0 is drawn against the clamped band height, and bh itself is clamped just after.
            float y0 = (float)rnd.NextDouble() * Math.Max(0f, g.H - 2 - Math.Min(bh, g.H - 2));
            if (bh > g.H - 2) bh = g.H - 2;

            var grid = new int[P, seg + 1];
            for (int i = 0; i < P; i++)
            {
                // A central difference along the profile (one-sided at the ends) gives the slope;
                // turning it 90 degrees gives the normal in the profile plane, pointing outward
                // and back along the axis where the radius grows.
                int i0 = Math.Max(0, i - 1), i1 = Math.Min(P - 1, i + 1);
                float du = (prof[i1].Item1 - prof[i0].Item1);
                float dv = (prof[i1].Item2 - prof[i0].Item2);
                float dd = (float)Math.Sqrt(du * du + dv * dv);
                // A zero-length step between repeated points falls back to a purely radial normal.
                if (dd < 1e-8f) { du = 1f; dd = 1f; }
                float nx = du / dd;
                float ny = -dv / dd;
                // A ring of zero radius is a pole, so its normal points straight along -A at the
                // start or +A at the end.
                if (i == 0 && prof[0].Item2 <= 1e-6f) { nx = 0f; ny = -1f; }
                if (i == P - 1 && prof[P - 1].Item2 <= 1e-6f) { nx = 0f; ny = 1f; }
                // j runs to seg inclusive: the seam ring is emitted twice, with U at both ends of
                // the band, so the texture does not wrap back across the last quad.
                for (int j = 0; j <= seg; j++)
                {
                    float a = 6.2832f * j / seg;
                    float ca = Mathf.Cos(a), sa = Mathf.Sin(a);
                    float rr = prof[i].Item2 + torusR;
                    V3 dir = R * (ca * sR) + B * (sa * sF);
                    V3 pos = o + A * prof[i].Item1 + dir * rr;
                    // Radial parts are divided by sR and sF, the inverse of the ellipse scaling,
                    // so normals stay perpendicular to the squashed surface.
                    V3 nrm = (A * ny + R * (nx * ca / sR) + B * (nx * sa / sF)).N;
                    // Pixel position inside the region plus the one-pixel margin and random
                    // offsets, divided by S to get 0..1.
                    var uv = new V2((g.X + 1 + x0 + bw * (j / (float)seg)) / S,
                        (g.Y + 1 + y0 + bh * (arc[i] / Math.Max(1e-6f, arc[P - 1]))) / S);
                    grid[i, j] = Vert(m, pos, nrm, uv);
                }
            }

            for (int i = 0; i < P - 1; i++)
                for (int j = 0; j < seg; j++)
                {
                    int p00 = grid[i, j], p01 = grid[i, j + 1], p10 = grid[i + 1, j], p11 = grid[i + 1, j + 1];
                    // The sum of the quad's four normals gives the outward side that Tri winds
                    // toward.
                    V3 c = m.N[p00] + m.N[p11] + m.N[p01] + m.N[p10];
                    // On a zero-radius ring the two vertices of that ring coincide, so the
                    // triangle using both is skipped.
                    bool capA = prof[i].Item2 + torusR <= 1e-6f, capB = prof[i + 1].Item2 + torusR <= 1e-6f;
                    if (!capA) Tri(m, sub, p00, p10, p01, c);
                    if (!capB) Tri(m, sub, p01, p10, p11, c);
                }
        }

        /// <summary>
        /// Appends one vertex with its normal and UV and returns its index for later triangles.
        /// </summary>
        static int Vert(MeshData m, V3 p, V3 n, V2 uv)
        {
            m.V.Add(p); m.N.Add(n); m.U.Add(uv); return m.V.Count - 1;
        }

        /// <summary>
        /// Adds a triangle to submesh sub, dropping it when its area is zero and swapping b and c
        /// when its face normal points away from want, so the winding always faces that direction.
        /// </summary>
        static void Tri(MeshData m, int sub, int a, int b, int c, V3 want)
        {
            V3 n = V3.Cross(m.V[b] - m.V[a], m.V[c] - m.V[a]);
            if (n.Len < 1e-12f) return;
            if (V3.Dot(n, want) < 0f) { int t = b; b = c; c = t; }
            m.T[sub].Add(a); m.T[sub].Add(b); m.T[sub].Add(c);
        }

        // ==================== TEXTURES ====================
        public static float[] Alb, Hgt, Emi;

        /// <summary>
        /// Fills the whole atlas: Hgt starts at a flat 0.5, and Emi is written only by EyeTex, so
        /// it stays zero elsewhere.
        /// </summary>
        public static void BuildTextures()
        {
            Alb = new float[S * S * 3]; Hgt = new float[S * S];
            Emi = new float[S * S * 3];
            for (int i = 0; i < Hgt.Length; i++) Hgt[i] = 0.5f;
            // Rnd reads this field and only Wood's cracks use it, so it must be set before the
            // Wood calls and the crack layout depends on their order.
            rng = new System.Random(707);
            Wood(LW, 0.80f, 0.62f, 0.41f, 3f);      // bois clair
            Wood(LW2, 0.82f, 0.64f, 0.43f, 17f);    // idem, grain différent
            Wood(DW, 0.33f, 0.20f, 0.11f, 29f);     // bois FONCÉ de noeud
            Brass(BR);                              // laiton
            EyeTex(EYE);                            // iris et blanc peints une fois
        }

        /// <summary>Bois tranché : anneaux, fibres, noeud foncé, micro-grain.</summary>
        static void Wood(Reg g, float br, float bg, float bb, float seed)
        {
            // seed offsets the noise inputs, so the three wood regions differ while sharing one
            // permutation table.
            for (int y = 0; y < g.H; y++)
                for (int x = 0; x < g.W; x++)
                {
                    // Dividing by the region's pixels per metre puts the pattern in metres, the
                    // same scale Lathe uses for UVs, so rings keep their real size on every piece.
                    float u = x / g.Ppm, v = y / g.Ppm; // coordonnées en mètres
                    // anneaux du tube + fibre longitudinale
                    float warp = Fbm(u * 14f + seed, v * 3f, 3) * 0.9f;
                    // Rings vary with u only before warping: sin(95πu) repeats every 2/95 m, about
                    // 21.6 pixels at 1024 per metre.
                    float ring = Mathf.Sin((u * 95f + warp * 7f) * 3.1416f);
                    float grain = 0.5f + 0.5f * ring;
                    // fibres fines ultra-allongées
                    float fib = Perlin(u * 420f + seed, v * 18f);
                    float tone = 0.86f + 0.10f * grain + fib * 0.05f;
                    float r = br * tone, gg = bg * tone, b = bb * tone;
                    // noeud foncé
                    float no = Smooth(0.45f, 0.85f, Fbm(u * 6f + 40f + seed, v * 6f, 3)) * 0.22f;
                    r = Lerp(r, br * 0.62f, no); gg = Lerp(gg, bg * 0.55f, no); b = Lerp(b, bb * 0.45f, no);
                    // reflet chaud des fibres denses
                    float @ref = Smooth(0.72f, 0.90f, Fbm(u * 10f + 7f, v * 10f + seed, 2)) * 0.15f;
                    r = Lerp(r, Math.Min(1f, br * 1.18f), @ref);
                    gg = Lerp(gg, Math.Min(1f, bg * 1.18f), @ref);
                    b = Lerp(b, Math.Min(1f, bb * 1.15f), @ref);
                    Set(g.X + x, g.Y + y, r, gg, b);
                    // hauteur : grain dans les vallées
                    Hgt[(g.Y + y) * S + g.X + x] = 0.5f + grain * 0.06f + fib * 0.03f;
                }
            // 18 short cracks 3..12 pixels long, starting at least 4 pixels inside the region;
            // Line pulls the height toward 0.38, below the 0.5 base, so they read as grooves.
            for (int k = 0; k < 18; k++) // fissures
            {
                float ax = g.X + Rnd(4f, g.W - 4), ay = g.Y + Rnd(4f, g.H - 4);
                float ang = Rnd(0f, 6.28f), len = Rnd(3f, 12f);
                Line(ax, ay, ax + Mathf.Cos(ang) * len, ay + Mathf.Sin(ang) * len, 1f,
                    br * 0.45f, bg * 0.40f, bb * 0.35f, 0.7f, 0.38f);
            }
        }

        static void Brass(Reg g)
        {
            // Works in pixel units rather than metres: low-frequency noise picks tarnish patches
            // that blend up to half way toward dark brown, and stretched Perlin adds fine streaks.
            for (int y = 0; y < g.H; y++)
                for (int x = 0; x < g.W; x++)
                {
                    float tar = Fbm(x * 0.05f, y * 0.05f + 9f, 3);
                    float grn = Perlin(x * 0.6f, y * 0.04f);
                    float patina = Smooth(0.5f, 0.8f, tar) * 0.5f;
                    float r = Lerp(0.78f, 0.36f, patina) + grn * 0.04f;
                    float gg = Lerp(0.60f, 0.30f, patina) + grn * 0.03f;
                    float b = Lerp(0.26f, 0.16f, patina);
                    Set(g.X + x, g.Y + y, r, gg, b);
                    Hgt[(g.Y + y) * S + g.X + x] = 0.5f + grn * 0.03f;
                }
        }

        static void EyeTex(Reg g)
        {
            // Paints in the region's own -1..1 coordinates, matching Eye's UV mapping: a coloured
            // disc of radius 0.62 with radial rays, a near-black centre of radius 0.24, a dark
            // band at the disc edge and a dark background outside.
            for (int y = 0; y < g.H; y++)
                for (int x = 0; x < g.W; x++)
                {
                    // The +0.5 samples pixel centres, so the disc is symmetric about the region's
                    // middle.
                    float u = (x + 0.5f) / g.W * 2f - 1f, v = (y + 0.5f) / g.H * 2f - 1f;
                    float rr = Mathf.Sqrt(u * u + v * v);
                    float ang = Mathf.Atan2(v, u);
                    // fond sombre
                    float r = 0.05f, gg = 0.06f, b = 0.09f;
                    float sclera = 0.62f, irisR = 0.24f;
                    float inSclera = 1f - Smooth(sclera - 0.04f, sclera + 0.02f, rr);
                    float inIris = 1f - Smooth(irisR - 0.03f, irisR + 0.03f, rr);
                    // Ray contrast is 0 inside irisR and full beyond sclera, so the streaks fade
                    // in toward the disc edge.
                    float rays = 0.6f + 0.4f * Mathf.Sin(ang * 23f + Perlin(rr * 8f, ang * 3f) * 4f) * Smooth(irisR, sclera, rr);
                    float ir1 = 0.22f + 0.25f * rays, ig = 0.42f + 0.30f * rays, ib = 0.55f + 0.30f * rays;
                    r = Lerp(r, ir1, inSclera); gg = Lerp(gg, ig, inSclera); b = Lerp(b, ib, inSclera);
                    r = Lerp(r, 0.02f, inIris); gg = Lerp(gg, 0.02f, inIris); b = Lerp(b, 0.03f, inIris);
                    // contour sombre net
                    float rim = Smooth(sclera - 0.06f, sclera, rr) * inSclera;
                    r *= 1f - rim * 0.6f; gg *= 1f - rim * 0.6f; b *= 1f - rim * 0.5f;
                    Set(g.X + x, g.Y + y, r, gg, b);
                    // émission de l'iris (seuls pixels émissifs du pantin)
                    float lit = inSclera * (0.65f + 0.35f * rays) * (1f - inIris * 0.55f) + Math.Max(0f, 1f - rr) * 0.18f;
                    int ei = ((g.Y + y) * S + g.X + x) * 3;
                    Emi[ei] = lit; Emi[ei + 1] = lit; Emi[ei + 2] = lit;
                    // Flat height, so the normal map leaves the eye smooth.
                    Hgt[(g.Y + y) * S + g.X + x] = 0.5f;
                }
        }

        /// <summary>
        /// Uses the puppet's own height field, so it needs BuildTextures to have run.
        /// </summary>
        public static float[] NormalMap(float strength) => NormalMap(Hgt, S, strength);

        /// <summary>The same for any square height field of side S (GenArt's atlas too).</summary>
        internal static float[] NormalMap(float[] Hgt, int S, float strength)
        {
            // S here is the parameter, which hides the class constant; Hgt must hold at least S*S
            // values.
            var nm = new float[S * S * 3];
            for (int y = 0; y < S; y++)
                for (int x = 0; x < S; x++)
                {
                    // Edge pixels stand in for their missing neighbours through clamped indices.
                    float hL = Hgt[y * S + Math.Max(0, x - 1)], hR = Hgt[y * S + Math.Min(S - 1, x + 1)];
                    float hU = Hgt[Math.Max(0, y - 1) * S + x], hD = Hgt[Math.Min(S - 1, y + 1) * S + x];
                    // Slope from the two neighbours, scaled by strength; a flat area gives dx = dy
                    // = 0 and encodes as (0.5, 0.5, 1).
                    float dx = (hL - hR) * strength, dy = (hU - hD) * strength;
                    float len = (float)Math.Sqrt(dx * dx + dy * dy + 1f);
                    int k = (y * S + x) * 3;
                    // Each unit-vector component is mapped from -1..1 to 0..1.
                    nm[k] = dx / len * 0.5f + 0.5f;
                    nm[k + 1] = dy / len * 0.5f + 0.5f;
                    nm[k + 2] = 1 / len * 0.5f + 0.5f;
                }
            return nm;
        }

        /// <summary>
        /// Fisher-Yates shuffle of 0..255 from a fixed seed, repeated to fill 512 entries, so
        /// Perlin's perm[perm[xi] + yi + 1] reaches at most index 511.
        /// </summary>
        static int[] BuildPerm(int seed)
        {
            var rr = new System.Random(seed);
            var p = new int[S]; var bas = new int[256];
            for (int i = 0; i < 256; i++) bas[i] = i;
            for (int i = 255; i > 0; i--) { int j = rr.Next(i + 1); int t = bas[i]; bas[i] = bas[j]; bas[j] = t; }
            for (int i = 0; i < S; i++) p[i] = bas[i & 255];
            return p;
        }
        /// <summary>
        /// Quintic fade 6t^5 - 15t^4 + 10t^3, flat at 0 and 1 so neighbouring cells join smoothly.
        /// </summary>
        static float Fade(float t) => t * t * t * (t * (t * 6 - 15) + 10);
        static float Grad(int h, float x, float y)
        {
            // Picks one of four diagonal gradients from the hash's low two bits and dots it with
            // the corner offset.
            switch (h & 3) { case 0: return x + y; case 1: return -x + y; case 2: return x - y; default: return -x - y; }
        }
        static float Perlin(float x, float y)
        {
            // Cell coordinates wrap to 0..255 after the fractional part is taken; the four corner
            // values are blended with the fade weights, so the result is 0 at every integer
            // lattice point.
            int xi = (int)Math.Floor(x), yi = (int)Math.Floor(y);
            float xf = x - xi, yf = y - yi;
            xi &= 255; yi &= 255;
            float u = Fade(xf), v = Fade(yf);
            int aa = perm[perm[xi] + yi], ab = perm[perm[xi] + yi + 1], ba = perm[perm[xi + 1] + yi], bb = perm[perm[xi + 1] + yi + 1];
            return Lerp(Lerp(Grad(aa, xf, yf), Grad(ba, xf - 1, yf), u), Lerp(Grad(ab, xf, yf - 1), Grad(bb, xf - 1, yf - 1), u), v);
        }
        static float Fbm(float x, float y, int oct)
        {
            // Sums oct octaves, halving amplitude and doubling frequency each time, then maps the
            // sum to be centred on 0.5.
            float s = 0, amp = 0.5f, f = 1f; for (int i = 0; i < oct; i++) { s += amp * Perlin(x * f, y * f); amp *= 0.5f; f *= 2f; }
            return s * 0.5f + 0.5f;
        }
        static float Lerp(float a, float b, float t) => a + (b - a) * t;
        static float Clamp01(float v) => v < 0 ? 0 : v > 1 ? 1 : v;
        /// <summary>
        /// Hermite smoothstep: 0 at or below a, 1 at or above b.
        /// </summary>
        static float Smooth(float a, float b, float v) { float t = Clamp01((v - a) / (b - a)); return t * t * (3 - 2 * t); }
        /// <summary>
        /// Uniform in a..b from the shared rng, which BuildTextures seeds.
        /// </summary>
        static float Rnd(float a, float b) => a + (float)rng.NextDouble() * (b - a);
        static System.Random rng;
        static void Set(int x, int y, float r, float g, float b)
        {
            // x and y are atlas pixels, not region-relative ones.
            int i = (y * S + x) * 3; Alb[i] = r; Alb[i + 1] = g; Alb[i + 2] = b;
        }
        static void Line(float ax, float ay, float bx, float by, float w, float r, float g, float b, float alpha, float h)
        {
            // Stamps a soft round brush twice per pixel of length; each stamp blends colour and
            // height by alpha times coverage, full within w - 0.5 of the sample and zero beyond w
            // + 0.5. Because neighbouring stamps overlap, a pixel is blended several times and
            // ends darker than a single alpha pass.
            float len = (float)Math.Sqrt((bx - ax) * (bx - ax) + (by - ay) * (by - ay));
            int n = Math.Max(1, (int)(len * 2));
            for (int s = 0; s <= n; s++)
            {
                float u = (float)s / n, xx = ax + (bx - ax) * u, yy = ay + (by - ay) * u;
                for (int dy = (int)(yy - w - 1); dy <= (int)(yy + w + 1); dy++)
                    for (int dx = (int)(xx - w - 1); dx <= (int)(xx + w + 1); dx++)
                    {
                        // Pixels outside the atlas are skipped.
                        if (dx < 0 || dy < 0 || dx >= S || dy >= S) continue;
                        float d = (float)Math.Sqrt((dx - xx) * (dx - xx) + (dy - yy) * (dy - yy));
                        float a = alpha * Clamp01(w + 0.5f - d);
                        if (a <= 0) continue;
                        int i = (dy * S + dx) * 3;
                        Alb[i] = Lerp(Alb[i], r, a); Alb[i + 1] = Lerp(Alb[i + 1], g, a); Alb[i + 2] = Lerp(Alb[i + 2], b, a);
                        Hgt[dy * S + dx] = Lerp(Hgt[dy * S + dx], h, a);
                    }
            }
        }
    }
}
