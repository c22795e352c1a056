/*
 * Builds a decorated interior inside the truck that a TruckScreenText belongs to, and removes it
 * again. LateUpdate decides each frame whether the decor should exist: it calls Teardown or Build,
 * then animates. Build finds the truck, creates its root under it, prepares materials, raycasts
 * the floor, ceiling and back wall in truck-local space, then runs a fixed chain of builders.
 * These builders share static state: root, truck, the measured heights, and lists of lights,
 * candle flicker and sway entries. Teardown restores and clears that state. Helpers make
 * revolution shells, double-sided strips, procedural textures with normal maps, and cached
 * materials.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace NorteRix
{
    internal static partial class ExorcistTruck
    {
        /// <summary>
        /// Adds a child named "Creature" plus the name, using a shared mesh and material, with no
        /// collider; shadow casting follows the flag.
        /// </summary>
        private static void Part(Transform parent, string name, Mesh mesh, Material m, bool shadows)
        {
            var o = new GameObject("Creature" + name);
            o.transform.SetParent(parent, false);
            o.AddComponent<MeshFilter>().sharedMesh = mesh;
            var r = o.AddComponent<MeshRenderer>();
            r.sharedMaterial = m;
            r.shadowCastingMode = shadows ? ShadowCastingMode.On : ShadowCastingMode.Off;
        }

        // Coque de revolution : un anneau par rangee de a0 a a1, doublee vers l'axe si thick > 0.
        private static Mesh Shell(List<float> rows, int seg, float a0, float a1, Func<int, float, Vector3> f, float uTurns, float thick)
        {
            // Vertex grid of rows.Count rings with seg+1 vertices each; only the count of rows is
            // read here. f(row, angle) returns height in x, radius in y and the V coordinate in z.
            var v = new List<Vector3>();
            var uv = new List<Vector2>();
            var tri = new List<int>();
            int ring = seg + 1;
            int n = rows.Count;
            for (int r = 0; r < n; r++)
                for (int i = 0; i <= seg; i++)
                {
                    // The last vertex repeats angle a1 so the UV seam gets its own vertices; e.g.
                    // seg=4, a0=0, a1=π gives 0, π/4, π/2, 3π/4, π.
                    float a = Mathf.Lerp(a0, a1, i / (float)seg);
                    Vector3 fr = f(r, a);
                    // Angle 0 points along local +Z and π/2 along +X.
                    v.Add(new Vector3(Mathf.Sin(a) * fr.y, fr.x, Mathf.Cos(a) * fr.y));
                    // A full turn spans uTurns repeats of the texture; e.g. a=π with uTurns=2
                    // gives U=1.
                    uv.Add(new Vector2(a / TwoPi * uTurns, fr.z));
                }
            for (int r = 0; r + 1 < n; r++)
                for (int i = 0; i < seg; i++)
                {
                    // a and b lie on the current ring, c and d on the next one; each quad becomes
                    // two triangles with the same winding.
                    int a = r * ring + i, b = a + 1, c = a + ring, d = c + 1;
                    tri.Add(a); tri.Add(c); tri.Add(b);
                    tri.Add(b); tri.Add(c); tri.Add(d);
                }
            var m = new Mesh { name = "CreatureSoutane", hideFlags = HideFlags.DontSave };
            m.SetVertices(v);
            m.SetUVs(0, uv);
            m.SetTriangles(tri, 0);
            // Normals are computed before thickening, so the inner copy can reuse them negated.
            m.RecalculateNormals();
            if (thick > 0f)
            {
                var normals = new List<Vector3>();
                m.GetNormals(normals);
                int count = v.Count;
                for (int i = 0; i < count; i++)
                {
                    Vector3 p = v[i];
                    // Each copied vertex moves horizontally toward the axis by thick and keeps its
                    // height; e.g. p=(0.3, 1, 0.4), thick 0.02 gives (0.288, 1, 0.384). A vertex
                    // within 0.0001 of the axis stays put, so no division by zero occurs.
                    Vector3 flat = new Vector3(p.x, 0f, p.z);
                    float len = flat.magnitude;
                    v.Add(len > 0.0001f ? p - flat / len * thick : p);
                    uv.Add(uv[i]);
                    // Inner vertices face inward, so the lining is lit from the axis side.
                    normals.Add(-normals[i]);
                }
                // The count is taken first so that only the outer triangles are copied. Swapping
                // the last two indices reverses the winding, and the inner faces turn toward the
                // axis.
                int m2 = tri.Count;
                for (int i = 0; i < m2; i += 3)
                {
                    tri.Add(tri[i] + count); tri.Add(tri[i + 2] + count); tri.Add(tri[i + 1] + count);
                }
                // The arrays are set again with the explicit normals and no recalculation, so the
                // flipped inner normals survive.
                m.SetVertices(v);
                m.SetUVs(0, uv);
                m.SetNormals(normals);
                m.SetTriangles(tri, 0);
            }
            // Tangents come last, after the final normals and UVs, because the Standard normal map
            // needs them.
            m.RecalculateTangents();
            m.RecalculateBounds();
            return m;
        }

        // Bande autour de l'axe vertical : 5 points par rangee sur la largeur autour de l'angle ac, double face
        private static Mesh Strip(List<float> rows, float ac, float halfW, Func<float, float, float> r, bool tex)
        {
            // Here rows holds heights. Each row gets 5 points spread over the half-width halfW.
            var v = new List<Vector3>();
            var uv = new List<Vector2>();
            var tri = new List<int>();
            for (int i = 0; i < rows.Count; i++)
            {
                float z = rows[i];
                for (int j = 0; j <= 4; j++)
                {
                    float k = j / 4f;
                    // Dividing by the radius at the centre angle turns the half-width into an
                    // angle; e.g. halfW 0.1 at radius 0.5 gives ac ± 0.2 rad. The 0.08 floor
                    // limits the spread near the axis.
                    float a = ac + (k * 2f - 1f) * halfW / Mathf.Max(0.08f, r(z, ac));
                    float rr = r(z, a);
                    v.Add(new Vector3(Mathf.Sin(a) * rr, z, Mathf.Cos(a) * rr));
                    // With tex, V runs from 0 at the first row to 1 at the last; otherwise V is
                    // fixed at 0.5 and only U varies.
                    uv.Add(tex ? new Vector2(k, i / (float)(rows.Count - 1)) : new Vector2(k, 0.5f));
                }
            }
            // Matches the 5 vertices written per row (j from 0 to 4).
            int ring = 5;
            for (int i = 0; i + 1 < rows.Count; i++)
                for (int j = 0; j < 4; j++)
                {
                    int a = i * ring + j;
                    int b = a + 1, c = a + ring, d = c + 1;
                    // Each quad is emitted twice with opposite winding, so the strip shows from
                    // both sides without duplicate vertices.
                    tri.Add(a); tri.Add(c); tri.Add(b);
                    tri.Add(b); tri.Add(c); tri.Add(d);
                    tri.Add(a); tri.Add(b); tri.Add(c);
                    tri.Add(b); tri.Add(d); tri.Add(c);
                }
            var m = new Mesh { name = "CreatureEtole", hideFlags = HideFlags.DontSave };
            m.SetVertices(v);
            m.SetUVs(0, uv);
            m.SetTriangles(tri, 0);
            m.RecalculateNormals();
            m.RecalculateTangents();
            m.RecalculateBounds();
            return m;
        }

        /// <summary>
        /// Runs its body once, while robeMat is unset. It also builds the sash textures that
        /// SashMat reads.
        /// </summary>
        private static void RobeMats()
        {
            if (robeMat) return;
            var sh = Shader.Find("Standard");
            BuildRobeTex();
            BuildSashTex();
            robeMat = new Material(sh) { name = "CreatureSoutane", hideFlags = HideFlags.DontSave, color = Color.white, mainTexture = robeAlb };
            robeMat.SetFloat("_Glossiness", 0.2f);
            robeMat.SetFloat("_Metallic", 0f);
            robeMat.SetTexture("_BumpMap", robeNrm);
            robeMat.SetFloat("_BumpScale", 1f);
            // The Standard shader samples _BumpMap only when this keyword is on, which a script
            // must set itself.
            robeMat.EnableKeyword("_NORMALMAP");
            collarMat = new Material(sh) { hideFlags = HideFlags.DontSave, color = new Color(ExTop, 0.94f, DropAt) };
            collarMat.SetFloat("_Glossiness", ExDomeR);
            btnMat = new Material(sh) { hideFlags = HideFlags.DontSave, color = new Color(0.03f, 0.025f, 0.03f) };
            btnMat.SetFloat("_Glossiness", 0.85f);
        }

        // Materiau de cordon, un par couleur (mis en cache).
        private static Material SashMat(Color c)
        {
            // Packs 8-bit RGB into one key; e.g. (1, 0.5, 0) gives 255<<16 | 127<<8 | 0. Alpha is
            // ignored, so colours that differ only in alpha share one material.
            int key = ((int)(c.r * 255f) << 16) | ((int)(c.g * 255f) << 8) | (int)(c.b * 255f);
            Material m;
            // A cached material is reused only while it still exists as a Unity object; a
            // destroyed one is rebuilt and replaces the entry.
            if (sashMats.TryGetValue(key, out m) && m) return m;
            m = new Material(Shader.Find("Standard")) { name = "CreatureCordon", hideFlags = HideFlags.DontSave, color = c, mainTexture = sashAlb };
            m.SetFloat("_Glossiness", 0.5f);
            m.SetTexture("_BumpMap", sashNrm);
            m.SetFloat("_BumpScale", 0.7f);
            m.EnableKeyword("_NORMALMAP");
            sashMats[key] = m;
            return m;
        }

        // Bruit de valeur continu sur la boucle du cylindre
        private static float TN(float u, float v, float fu, float fv)
        {
            // Cross-fades two samples that sit fu apart in U. At u=0 and at u=1 both reduce to the
            // same Perlin sample, so the noise tiles seamlessly around the cylinder.
            return (1f - u) * Mathf.PerlinNoise((u + 1f) * fu + 13.7f, v * fv + 5.1f)
                 + u * Mathf.PerlinNoise(u * fu + 13.7f, v * fv + 5.1f);
        }

        /// <summary>
        /// Smoothstep from a to b. With a &gt; b it falls instead; e.g. SS(0.2, 0, v) is 1 at v=0
        /// and 0 from v=0.2 upward. Example: SS(0.5, 0.78, 0.64) gives t=0.5 and 0.5.
        /// </summary>
        private static float SS(float a, float b, float x)
        {
            float t = Mathf.Clamp01((x - a) / (b - a));
            return t * t * (3f - 2f * t);
        }

        private static Texture2D MakeTex(string name, int w, int h, Color[] px, bool linear, bool repeatV)
        {
            // Mipmapped RGBA32. Pass linear true for normal maps so they skip sRGB conversion; U
            // always repeats.
            var t = new Texture2D(w, h, TextureFormat.RGBA32, true, linear) { name = name, hideFlags = HideFlags.DontSave };
            t.anisoLevel = 4;
            t.wrapModeU = TextureWrapMode.Repeat;
            t.wrapModeV = repeatV ? TextureWrapMode.Repeat : TextureWrapMode.Clamp;
            t.SetPixels(px);
            // Apply(true) uploads the pixels and generates the mip chain.
            t.Apply(true);
            return t;
        }

        // Serge : trame diagonale + bruit, couture sur les bords en U, ourlet en bas, poussiere et taches pres du bas.
        private static void BuildRobeTex()
        {
            // px holds the albedo, and lum is a height field that ChapelPaint.Normal turns into
            // the normal map.
            const int W = 128, H = 512;
            var px = new Color[W * H];
            var lum = new float[W * H];
            for (int y = 0; y < H; y++)
            {
                for (int x = 0; x < W; x++)
                {
                    float u = (x + 0.5f) / W;
                    float v = (y + 0.5f) / H;
                    // A diagonal twill with a 4-pixel period: as x+y steps by 1 the values run
                    // 0.5, 1, 0.5, 0.
                    float waveA = 0.5f + 0.5f * Mathf.Sin((x + y) * Mathf.PI / 2f);
                    // cot varies fast along U, and lin varies fast along V to give thread streaks.
                    float cot = TN(u, v, 64f, 6f);
                    float lin = TN(u, v, 8f, 90f);
                    float l = LastTearAt + 0.018f * waveA + 0.016f * (cot - 0.5f) + 0.01f * (lin - 0.5f);
                    float h = waveA * ExCz + cot * 0.3f;
                    // Weight of up to 0.8 for patches that shift toward a lighter, warmer tint.
                    float av = SS(0.5f, 0.78f, TN(u, v, 3f, 7f)) * 0.8f;
                    Color col = Color.Lerp(new Color(l * ExTop, l * ExTop, l * 1.1f), new Color(l * 1.35f, l * 1.32f, l * 1.05f), av);
                    // d is the pixel distance to the nearer U edge, where the texture meets itself
                    // around the shell. Under 1.6 px it is a dark, sunken seam; from 1.6 to 3.2 px
                    // a raised, lighter ridge.
                    float d = Mathf.Min(u, 1f - u) * W;
                    if (d < 1.6f)               { col *= 0.55f; h -= 0.5f; }
                    else if (d < 3.2f)          { h += 0.25f; col *= 1.12f; }
                    // Stitches inside the ridge: 3 of every 7 rows are darkened and raised.
                    if (d >= 1.6f && d < 2.6f && y % 7 < 3)
                    {
                        col = Color.Lerp(col, new Color(0.11f, 0.11f, 0.12f), 0.7f);
                        h += 0.3f;
                    }
                    // Hem band, in pixels from v=0. Between 16 and 18 px is a dark fold, and
                    // between 12 and 13.5 px a stitch row on 3 of every 6 columns.
                    float bottom = v * H;
                    if (bottom < 18f)
                    {
                        h += 0.25f;
                        if (bottom > 16f) { col *= 0.5f; h -= 0.6f; }
                        if (bottom > 12f && bottom < 13.5f && x % 6 < 3) { col = Color.Lerp(col, new Color(0.12f, 0.12f, 0.12f), 0.8f); h += ExDomeR; }
                        // Frayed edge: w=0 gives colour ×0.55 and height −0.4, while w=1 gives
                        // ×1.15 with no drop.
                        if (bottom < 2.5f)
                        {
                            float w = TN(u, 0.3f, 96f, 1f);
                            col *= 0.55f + 0.6f * w;
                            h -= 0.4f * (1f - w);
                        }
                    }
                    // Poussiere d'usure (du bas vers le haut) + taches sombres pres du bas
                    float dust = SS(0.2f, 0f, v) * (0.55f + ExCz * TN(u, v, 10f, 24f));
                    col = Color.Lerp(col, new Color(0.2f, 0.185f, 0.165f), dust * 0.6f);
                    float gr = TN(u, v, 14f, 40f);
                    // Stains appear only below v=SitDrop and where the noise exceeds 0.68; t fades
                    // with both the noise and the height.
                    if (v < SitDrop && gr > 0.68f)
                    {
                        float t = SS(0.68f, 0.75f, gr) * SS(SitDrop, 0.03f, v);
                        col = Color.Lerp(col, new Color(SitDrop, 0.095f, 0.065f), t * 0.85f);
                        h += t * 0.4f;
                    }
                    // Rares points clairs
                    if (ChapelPaint.Hash(x * 31 + 7, y * 17 + 3) > 0.9975f)
                        col = Color.Lerp(col, new Color(0.32f, 0.31f, 0.3f), 0.7f);
                    col.a = 1f;
                    px[y * W + x] = col;
                    lum[y * W + x] = h;
                }
            }
            // The albedo is sRGB and the normal map linear; V clamps, so the hem does not bleed
            // into the top row.
            robeAlb = MakeTex("CreatureSoutane", W, H, px, false, false);
            robeNrm = MakeTex("CreatureSoutaneN", W, H, ChapelPaint.Normal(W, H, lum, 2.2f, false), true, false);
        }

        // Cordon tresse : rayures + grain de fil
        private static void BuildSashTex()
        {
            const int S = 64;
            var px = new Color[S * S];
            var lum = new float[S * S];
            for (int y = 0; y < S; y++)
            {
                for (int x = 0; x < S; x++)
                {
                    // Stripes repeat every 3 pixels across x.
                    float stripe = 0.5f + 0.5f * Mathf.Sin(x * 2f * Mathf.PI / 3f);
                    float grain = Mathf.PerlinNoise(x * 0.4f + 2f, y * LastTearAt + 9f);
                    float l = 0.72f + 0.22f * stripe + 0.12f * (grain - 0.5f);
                    px[y * S + x] = new Color(l, l, l, 1f);
                    lum[y * S + x] = stripe * 0.6f + grain * 0.2f;
                }
            }
            // Both sash textures repeat in V, unlike the robe.
            sashAlb = MakeTex("CreatureCordon", S, S, px, false, true);
            sashNrm = MakeTex("CreatureCordonN", S, S, ChapelPaint.Normal(S, S, lum, 2f, true), true, true);
        }

        /// <summary>
        /// These accessors hold truck-local values, which become meaningful once Build has run
        /// Measure.
        /// </summary>
        internal static Transform Truck => truck;

        internal static float FloorY => floorY;

        internal static float CeilY => ceilY;

        internal static float BackX => backX;

        // Point du repere camion en coordonnees monde
        internal static Vector3 W(float x, float y, float z)
        {
            if (!truck) return Vector3.zero;
            return truck.TransformPoint(new Vector3(x, y, z));
        }

        /// <summary>
        /// True while the root object exists, and false after Teardown or a failed Build.
        /// </summary>
        internal static bool Built => root;

        internal static void LateUpdate(CreatureManager m)
        {
            // The decor runs only if the manager is active, debug is not off, the config flag is
            // set and a truck screen exists.
            bool on = m.Active && !DebugOff && Cfg.CamionExorciste != null && Cfg.CamionExorciste.B && TruckScreenText.instance;
            string lvl = CreatureManager.CurrentLevelId();
            // A level whose build failed stays blocked until the level id changes, so Build is not
            // retried every frame.
            if (lvl == failedLevel) on = false;
            // Tears down when disabled, on a level change, or when the truck was destroyed while
            // the root remains. Teardown only touches objects that still exist, so it can run with
            // nothing built.
            if (!on || lvl != level || (root && !truck)) Teardown();
            if (!on) return;
            officeM = m;
            if (!root)
            {
                level = lvl;
                Build();
                // Build leaves root null when no truck is found or when its catch ran Teardown.
                if (!root)
                {
                    failedLevel = lvl;
                    return;
                }
            }
            Animate();
        }

        private static Transform FindTruck()
        {
            var screen = TruckScreenText.instance;
            if (!screen) return null;
            // The search starts at the screen's parent and climbs to the first ancestor whose name
            // starts with "Truck Run". Without one it falls back to the direct parent.
            for (Transform t = screen.transform.parent; t; t = t.parent)
                if (t.name.StartsWith("Truck Run")) return t;
            return screen.transform.parent;
        }

        private static void Build()
        {
            try
            {
                truck = FindTruck();
                // Returns with root still null, which LateUpdate records as a failed level.
                if (!truck) return;

                // Le décor s'accroche au camion
                root = new GameObject("CreatureCamionExorcistes");
                // The root exists before any raycast, so Ray can exclude everything built under
                // it.
                root.transform.SetParent(truck, false);

                ChapelArt.Ensure();
                Mats();
                // Must run before the builders, because they place pieces from floorY, ceilY and
                // backX.
                Measure();
                Plugin.Log.LogInfo($"Creature : [Camion] '{truck.name}' : sol {floorY:0.00}, plafond {ceilY:0.00}, fond {backX:0.00} (repere du camion)");
                HideTruck();
                MeasureChapel();
                Interior();
                ExteriorShell();
                Altar();
                FloorCircle();
                SaltLine();
                Ceiling();
                CaseBoard();
                Prayers();
                TableDecor();
                // Office and Exhibit each catch their own exceptions, so a failure there only logs
                // and the build goes on.
                try { Office(); } catch (Exception e) { Plugin.Log.LogWarning("Creature : [Chapelle] bureau impossible : " + e); }
                Dais();
                try { Exhibit(); } catch (Exception e) { Plugin.Log.LogWarning("Creature : [Chapelle] vitrine impossible : " + e); }
                Lights();
                Chant();
                Plugin.Log.LogInfo($"Creature : [Camion] camion des exorcistes pret ({lightColors.Count} lumieres teintees, {flicks.Count} lueurs de bougie)");
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Creature : [Camion] decor impossible : " + e);
                // Any other exception discards the partial build and leaves root null.
                Teardown();
            }
        }

        private static void Teardown()
        {
            // Puts back the original colours of the truck lights that were tinted.
            foreach (var kv in lightColors)
                if (kv.Key) kv.Key.color = kv.Value;
            lightColors.Clear();
            RestoreTruck();
            ExhibitClear();
            // Destroying the root removes every piece, light and candle built under it. Materials
            // are not cleared, so Mats and RobeMats skip their work on the next build.
            if (root) UnityEngine.Object.Destroy(root);
            foreach (var kv in gloomBase)
                if (kv.Key) kv.Key.intensity = kv.Value;
            gloomBase.Clear();
            wind = null;
            root = null;
            truck = null;
            censer = null;
            chant = null;
            npcs.Clear();
            departed = false;
            sways.Clear();
            flicks.Clear();
        }

        // Lancer de rayon repere camion : premier obstacle fixe, hors joueurs, objets attrapables et decor du mod
        private static bool Ray(Vector3 localFrom, Vector3 localDir, float max, out float dist, out Vector3 point)
        {
            // Needs truck set. It casts against all layers, ignores triggers, and keeps the
            // nearest qualifying hit, because RaycastAll does not sort its results.
            dist = 0f;
            point = Vector3.zero;
            var from = truck.TransformPoint(localFrom);
            var dir = truck.TransformDirection(localDir).normalized;
            var hits = Physics.RaycastAll(from, dir, max, ~0, QueryTriggerInteraction.Ignore);
            float bestD = float.MaxValue;
            foreach (var h in hits)
            {
                var c = h.collider;
                // Skips moving rigidbodies, players, grabbable objects and the mod's own decor, so
                // the result comes from fixed truck geometry.
                if (!c || (c.attachedRigidbody && !c.attachedRigidbody.isKinematic)) continue;
                if (c.GetComponentInParent<PlayerAvatar>() || c.GetComponentInParent<PlayerController>() || c.GetComponentInParent<PhysGrabObject>()) continue;
                if (root && c.transform.IsChildOf(root.transform)) continue;
                if (h.distance < bestD)
                {
                    bestD = h.distance;
                    // The point comes back in truck-local space; dist is the world distance along
                    // the normalized direction.
                    point = truck.InverseTransformPoint(h.point);
                }
            }
            // With no qualifying hit it returns false, with dist 0 and the point at zero.
            if (bestD == float.MaxValue) return false;
            dist = bestD;
            return true;
        }

        private static void Measure()
        {
            // Sol : rayon vers le bas, plafond : vers le haut, fond : vers l'arriere a hauteur d'epaule.
            floorY = Ray(new Vector3(-18.6f, 4f, DropAt), Vector3.down, 6f, out _, out var f) ? f.y : 0.55f;
            ceilY = Ray(new Vector3(-18.6f, floorY + 1f, DropAt), Vector3.up, 9f, out _, out var c) ? c.y : floorY + 5f;
            backX = Ray(new Vector3(-19f, floorY + 1.6f, 0f), Vector3.left, 9f, out _, out var b) ? b.x : -24.5f;
        }

        private static Material Std(Color c, float gloss, Texture tex = null)
        {
            var m = new Material(Shader.Find("Standard")) { hideFlags = HideFlags.DontSave, color = c };
            m.SetFloat("_Glossiness", gloss);
            // The texture is assigned only when one is given.
            if (tex) m.mainTexture = tex;
            return m;
        }

        // Materiau Standard en mode Fade : l'alpha de la texture et de la couleur gouverne l'opacite
        private static Material Fade(Texture tex, float gloss)
        {
            var m = Std(Color.white, gloss, tex);
            // _Mode 2 is the Standard shader's Fade. Since no inspector applies it here, the blend
            // factors, the ZWrite-off setting, the keyword and the transparent queue are set by
            // hand.
            m.SetFloat("_Mode", 2f);
            m.SetInt("_SrcBlend", (int)BlendMode.SrcAlpha);
            m.SetInt("_DstBlend", (int)BlendMode.OneMinusSrcAlpha);
            m.SetInt("_ZWrite", 0);
            m.EnableKeyword("_ALPHABLEND_ON");
            m.renderQueue = (int)RenderQueue.Transparent;
            return m;
        }

        private static void Mats()
        {
            // Runs once, because wood survives Teardown.
            if (wood) return;
            // Bois et laiton de TeleArt s'ils sont prets, sinon materiaux de repli
            if (TeleArt.Ready && TeleArt.Wood)
            {
                // A copy of the TeleArt wood, whereas the brass and dark wood materials below are
                // shared directly.
                wood = new Material(TeleArt.Wood) { hideFlags = HideFlags.DontSave };
            }
            else
            {
                wood = Std(new Color(0.30f, 0.18f, 0.10f), 0.25f, PlankTex());
            }
            woodDark = ChapelArt.DarkWood ? ChapelArt.DarkWood : Std(new Color(0.17f, 0.10f, 0.06f), 0.3f, PlankTex());
            brass = TeleArt.Ready && TeleArt.Brass ? TeleArt.Brass : Std(new Color(0.75f, 0.58f, 0.28f), 0.6f);
            chalk = Fade(CircleTex(), 0.1f);
            salt = Fade(SaltTex(), 0.2f);
            parchment = Std(Color.white, LastTearAt, PageTex());
            cork = Std(new Color(0.42f, 0.30f, 0.19f), LastTearAt, CorkTex());
            red = Std(new Color(0.55f, 0.03f, 0.03f), ExDomeR);
            glassMat = Fade(null, ExTop);
            // No texture, so opacity comes only from this colour's alpha.
            glassMat.color = new Color(0.55f, 0.75f, ExTop, ExCz);
            herb = Std(new Color(0.22f, ExHole, 0.12f), 0.1f);
            photoMat = Std(Color.white, 0.25f, PhotoTex());
            emblem = Fade(EmblemTex(), 0.2f);
            bead = Std(new Color(0.12f, 0.07f, LastTearAt), 0.6f);
            wax = Std(new Color(0.88f, 0.84f, 0.72f), 0.25f);
        }

        // Primitive sans collider ni ombre.
        private static GameObject Box(Transform parent, Vector3 lp, Vector3 size, Material mat, Vector3 euler = default, PrimitiveType t = PrimitiveType.Cube)
        {
            var g = GameObject.CreatePrimitive(t);
            g.name = "CreatureCamionPiece";
            var col = g.GetComponent<Collider>();
            // No collider is kept, so pieces do not block players or physics. Until the deferred
            // Destroy runs, Ray still ignores them because they sit under root.
            if (col) UnityEngine.Object.Destroy(col);
            g.transform.SetParent(parent, false);
            g.transform.localPosition = lp;
            g.transform.localRotation = Quaternion.Euler(euler);
            g.transform.localScale = size;
            var r = g.GetComponent<Renderer>();
            r.sharedMaterial = mat;
            r.shadowCastingMode = ShadowCastingMode.Off;
            return g;
        }

        // Monture locale vide
        private static Transform Node(Transform parent, Vector3 lp, Vector3 euler = default)
        {
            var n = new GameObject("CreatureCamionNoeud").transform;
            n.SetParent(parent, false);
            n.localPosition = lp;
            n.localRotation = Quaternion.Euler(euler);
            return n;
        }

        // Monture locale posée sur la paroi latérale côté `side`, recalée sur le mur touché
        // par un rayon parti de l'axe du camion, tournée vers l'intérieur
        private static Transform OnSideWall(float x, float y, float side, out bool ok, float off = 0f)
        {
            ok = Ray(new Vector3(x, y, 0f), new Vector3(0f, 0f, side), 3.6f, out _, out var wall)
                && Mathf.Abs(wall.z) > 1.4f;
            float wz = ok ? wall.z : side * 2.35f;
            // Pulled back toward the centre by 0.012+off so pieces sit in front of the wall. A
            // 180° turn on the +Z side makes local +Z point into the cabin on both sides.
            return Node(root.transform, new Vector3(x, y, wz - side * (0.012f + off)),
                new Vector3(0f, side > 0f ? 180f : 0f, 0f));
        }

        private static void Candle(Transform parent, Vector3 lp, float h)
        {
            if (GeneratorModel.Ready && GeneratorModel.CandleMesh)
            {
                // La tige des GeneratorModel, flaque de cire et flamme posées au sommet
                var body = new GameObject("CreatureBougie");
                body.transform.SetParent(parent, false);
                body.transform.localPosition = lp;
                // Only the stem is stretched by h; the puddle sits 1 mm above the base and the
                // flame at 0.15·h+0.012, e.g. 0.177 for h=1.1.
                body.transform.localScale = new Vector3(1f, h, 1f);
                body.AddComponent<MeshFilter>().sharedMesh = GeneratorModel.CandleMesh;
                body.AddComponent<MeshRenderer>().sharedMaterial = GeneratorModel.DecorMat;
                var wax = new GameObject("CreatureCire");
                wax.transform.SetParent(parent, false);
                wax.transform.localPosition = lp + Vector3.up * 0.001f;
                wax.AddComponent<MeshFilter>().sharedMesh = GeneratorModel.PuddleMesh;
                wax.AddComponent<MeshRenderer>().sharedMaterial = GeneratorModel.DecorMat;
                var flame = new GameObject("CreatureFlamme");
                flame.transform.SetParent(parent, false);
                flame.transform.localPosition = lp + Vector3.up * (0.15f * h + 0.012f);
                flame.AddComponent<MeshFilter>().sharedMesh = GeneratorModel.FlameMesh;
                var fr = flame.AddComponent<MeshRenderer>();
                fr.sharedMaterial = GeneratorModel.FlameMat;
                fr.shadowCastingMode = ShadowCastingMode.Off;
                // Registers the flame so Animate rocks it about its forward axis with a random
                // phase.
                sways.Add(new Sway { T = flame.transform, Amp = 4f, Speed = 6f, Seed = UnityEngine.Random.value * 10f, Axis = Vector3.forward });
            }
            else
            {
                // This branch's wax is the shared material field, since the local wax above exists
                // only in the other branch. A Unity cylinder is 2 units tall, so scale 0.06·h
                // centred at 0.06·h rests its base on lp.
                Box(parent, lp + Vector3.up * 0.06f * h, new Vector3(0.03f, 0.06f * h, 0.03f), wax, default, PrimitiveType.Cylinder);
            }
        }

        private static void AddLight(Transform parent, Vector3 lp, Color c, float intensity, float range)
        {
            var l = new GameObject("CreatureCamionLueur").AddComponent<Light>();
            l.transform.SetParent(parent, false);
            l.transform.localPosition = lp;
            l.type = LightType.Point;
            l.color = c;
            l.intensity = intensity;
            l.range = range;
            l.shadows = LightShadows.None;
            // Each light is stored with its base intensity so Animate can flicker around it; these
            // lights are not put in lightColors.
            flicks.Add(new Flick { L = l, Base = intensity, Seed = UnityEngine.Random.value * 10f });
        }

        private static void Altar()
        {
            // Paroi latérale derrière l'autel
            var aU = OnSideWall(AltarX, floorY + 2.6f, -1f, out var oU, 0.010f);
            if (!oU) Plugin.Log.LogWarning("Creature : [Camion] paroi de l'autel non trouvee (place quand meme)");
            // Monture ramenée à hauteur du sol
            var u = aU.localPosition;
            // Dropped to floor height, so child offsets count from the floor.
            aU.localPosition = new Vector3(u.x, floorY, u.z);
            // Top height above the floor, capped 1.1 below the ceiling; e.g. floor 0.55 and
            // ceiling 3.9 give min(3.3, 2.8) − 0.55 = 2.25.
            float aT = Mathf.Min(floorY + 2.75f, ceilY - 1.1f) - floorY;
            // Colonne + traverse, plaques de laiton + losange, supports de laiton + bougies + lueurs
            Box(aU, new Vector3(0f, aT, 0.04f), new Vector3(0.16f, 1.55f, 0.07f), woodDark);
            Box(aU, new Vector3(0f, aT + 0.33f, 0.04f), new Vector3(DropAt, 0.15f, 0.07f), woodDark);
            Box(aU, new Vector3(0f, aT, 0.078f), new Vector3(LastTearAt, 1.4f, 0.01f), brass);
            Box(aU, new Vector3(0f, aT + 0.33f, 0.078f), new Vector3(0.78f, LastTearAt, 0.01f), brass);
            // A brass square turned 45° about Z to form the diamond.
            Box(aU, new Vector3(0f, aT + 0.33f, 0.085f), new Vector3(0.11f, 0.11f, 0.012f), brass, new Vector3(0f, 0f, 45f));
            // Two mirrored brackets at ±0.75, each with a dish, a candle and a warm light.
            for (int s = -1; s <= 1; s += 2)
            {
                var ts = Node(aU, new Vector3(s * 0.75f, aT - ExDomeR, 0f));
                Box(ts, new Vector3(0f, 0f, 0.09f), new Vector3(LastTearAt, LastTearAt, 0.18f), brass);
                Box(ts, new Vector3(0f, 0.015f, 0.17f), new Vector3(0.11f, 0.02f, 0.11f), brass, default, PrimitiveType.Cylinder);
                Candle(ts, new Vector3(0f, 0.035f, 0.17f), 1.1f);
                AddLight(ts, new Vector3(0f, 0.25f, 0.25f), new Color(1f, 0.62f, 0.3f), 1.1f, 3.5f);
            }
            // Two extra room lights at fixed truck-local X positions, hung on the root rather than
            // on the wall.
            AddLight(root.transform, new Vector3(-15.8f, floorY + 2.2f, 0f), new Color(1f, 0.58f, 0.27f), 1.2f, 6f);
            AddLight(root.transform, new Vector3(-21.4f, floorY + 2f, 0.4f), new Color(1f, 0.55f, 0.25f), 1.0f, 5.5f);
        }
    }
}
