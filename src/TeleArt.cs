/*
 * Paints every texture of a teleporter model in code and builds its meshes, then bakes a second,
 * darkened set of materials on demand. Reading Ready runs Load once, which creates four opaque
 * Standard materials from painter callbacks, two additive materials, and the socle, pillar, ring
 * and tube meshes. Each opaque material's raw albedo, height and emission arrays are stored in
 * raws so BakeDarkStep can later derive the dark variants from them, one material per call. Shared
 * helpers supply fractal noise, segment distance, groove profiles and a tangent-space normal map
 * built from height, and the small MB builder assembles submeshes from prisms, tori and a tube.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace NorteRix
{
    /// <summary>
    /// Habillage du téléporteur : pierre runique gravée avec inscriptions en laiton, pilier et anneaux.
    /// Toutes les textures sont peintes par code, sans fichier.
    /// </summary>
    internal static class TeleArt
    {
        /// <summary>Hauteur du dessus de pierre.</summary>
        internal const float TopY = 0.135f;

        /// <summary>Rayon du dessus de pierre.</summary>
        internal const float TopR = 1.05f;

        /// <summary>
        /// Null until Load succeeds; Column and Mote also stay null when no additive shader is
        /// found.
        /// </summary>
        internal static Material StoneTop, StoneSide, Wood, Brass, Column, Mote;
        /// <summary>
        /// Built in BuildMeshes at the end of Load, so they are set only when ready becomes true.
        /// </summary>
        internal static Mesh Plinth, Pillar, Ring, InnerRing, Tube;
        /// <summary>
        /// One-shot flags: once failed is set, Load is never attempted again and Ready stays false.
        /// </summary>
        private static bool ready, failed;

        /// <summary>
        /// Reading this property is what triggers loading, so the first caller pays the whole
        /// painting cost on that frame.
        /// </summary>
        internal static bool Ready
        {
            get
            {
                // Chargé au premier appel plutôt qu'au préchargement.
                if (!ready && !failed) Load();
                return ready;
            }
        }

        /// <summary>
        /// Any exception, including a missing Standard shader, is caught and recorded in failed
        /// instead of propagating to the caller of Ready.
        /// </summary>
        private static void Load()
        {
            // Measures only for the log message below.
            var sw = System.Diagnostics.Stopwatch.StartNew();
            try
            {
                Shader std = Shader.Find("Standard");
                if (!std) throw new Exception("shader Standard introuvable");
                // Falls back to a second shader when the first is not found; if neither exists the
                // additive materials are simply skipped.
                Shader additive = Shader.Find("Sprites/Default") ?? Shader.Find("UI/Default");

                // Opaques : albédo + normale, sans glossmap.
                StoneTop = Mat(std, "Dessus", 512, 512, TopTex,  0f, 0.18f, 4f, true);
                // The four opaque materials are built in the order top, side, wood, brass, which
                // is also the order their raw maps land in raws and so the order BakeDarkStep
                // bakes them; only the top material is emissive.
                StoneSide = Mat(std, "Pierre", 256, 128, SideTex, 0f, 0.12f, 3f, false);
                Wood = Mat(std, "Bois", 128, 512, WoodTex,  0f, 0.28f, 4f, false);
                Brass = Mat(std, "Laiton", 256, 256, BrassTex, 0.8f, 0.55f, 2f, false);

                if (additive)
                {
                    // Render queues 3010 and 3020 place both after the default transparent queue
                    // of 3000, with the motes drawn after the column.
                    Column = new Material(additive) { hideFlags = HideFlags.HideAndDontSave, mainTexture = ColumnTex(), renderQueue = 3010 };
                    Mote = new Material(additive) { hideFlags = HideFlags.HideAndDontSave, mainTexture = MoteTex(), renderQueue = 3020 };
                }

                // Meshes are built after all materials so that an exception while painting leaves
                // no meshes and ready stays false.
                BuildMeshes();
                ready = true;
                Plugin.Log.LogInfo("Creature : modele du teleporteur pret en " + sw.ElapsedMilliseconds + " ms.");
            }
            catch (Exception e)
            {
                failed = true;
                // The caller is expected to fall back to simpler shapes when Ready is false.
                Plugin.Log.LogWarning("Creature : modele du teleporteur indisponible, formes simples a la place (" + e + ")");
            }
        }

        /// <summary>Un matériau opaque, sans glossmap.</summary>
        private static Material Mat(Shader std, string name, int w, int h, Painter paint,
                                    float metal, float gloss, float bump, bool emissive)
        {
            // Painter callbacks fill these arrays in place, one entry per pixel in row-major order
            // (index y * w + x).
            var alb = new Color[w * h];
            var hgt = new float[w * h];
            // The emission buffer exists only for emissive materials; painters other than TopTex
            // never write to it.
            var emi = emissive ? new float[w * h] : null;
            // The raw arrays are stored before being turned into textures, since BakeDarkStep
            // reads them later to derive the dark variant.
            paint(w, h, alb, hgt, emi);

            // On garde les cartes brutes pour cuire plus tard l'état profané.
            raws.Add(new Raw
            {
                Name = name, W = w, H = h, Alb = alb, Hgt = hgt, Emi = emi,
                Metal = metal, Gloss = gloss, Bump = bump, Emissive = emissive
            });
            return Build(std, name, w, h, alb, hgt, emi, metal, gloss, bump, emissive);
        }

        /// <summary>
        /// Shared by Mat and BakeDarkStep: turns albedo, height and optional emission arrays into a
        /// Standard material with an albedo texture, a normal map derived from height, and an
        /// optional grayscale emission map.
        /// </summary>
        private static Material Build(Shader std, string name, int w, int h,
                                      Color[] alb, float[] hgt, float[] emi,
                                      float metal, float gloss, float bump, bool emissive)
        {
            // Albédo, normale, et émission si elle existe.
            var m = new Material(std) { hideFlags = HideFlags.HideAndDontSave, name = "CreatureTeleporteur" + name };
            // White tint leaves the painted albedo unchanged.
            m.SetColor("_Color", Color.white);
            m.SetTexture("_MainTex",   Tex("CreatureTele" + name,         w, h, alb, false));
            // The normal map is generated from the height field with bump as slope gain, and
            // stored as linear data rather than sRGB.
            m.SetTexture("_BumpMap",   Tex("CreatureTele" + name + "Relief", w, h, Normal(w, h, hgt, bump), true));
            m.SetFloat("_BumpScale", 1f);
            m.EnableKeyword("_NORMALMAP");
            m.SetFloat("_Metallic", metal);
            m.SetFloat("_Glossiness", gloss);

            if (emissive)
            {
                var lum = new Color[w * h];
                // Each emission value becomes a grey pixel, so the map's brightness follows the
                // painted glow mask.
                for (int i = 0; i < lum.Length; i++) lum[i] = new Color(emi[i], emi[i], emi[i], 1f);
                m.SetTexture("_EmissionMap", Tex("CreatureTele" + name + "Lumiere", w, h, lum, false));
                m.EnableKeyword("_EMISSION");
                // Emission colour starts black, so the emission map contributes nothing until
                // _EmissionColor is raised on the material.
                m.SetColor("_EmissionColor", Color.black);
                m.globalIlluminationFlags = MaterialGlobalIlluminationFlags.None;
            }
            return m;
        }

        // ----------------------------------------------------------------- profanées

        internal static bool DarkReady => DarkTop && DarkSide && DarkWood && DarkBrass;
        /// <summary>
        /// Null until BakeDarkStep has produced each one; DarkReady is true only when all four
        /// exist.
        /// </summary>
        internal static Material DarkTop, DarkSide, DarkWood, DarkBrass;
        /// <summary>
        /// Index into raws of the next material to bake; it increments on every baking call.
        /// </summary>
        private static int darkStep;

        /// <summary>
        /// Cuisson à la volée de l'état profané — une matière par appel.
        /// </summary>
        internal static bool BakeDarkStep()
        {
            // Spreads the expensive per-pixel work over several calls: each call bakes one entry
            // of raws and returns true only once all four dark materials exist. It returns false
            // without work if loading failed or the raw maps are gone.
            if (DarkReady) return true;
            if (!Ready || raws.Count == 0) return false;

            Shader std = Shader.Find("Standard");
            if (!std) return false;

            var sw = System.Diagnostics.Stopwatch.StartNew();
            // The clamp keeps the index inside raws even if calls continue past its length.
            var r = raws[Mathf.Clamp(darkStep, 0, raws.Count - 1)];
            darkStep++;

            // Fresh arrays are filled so that the stored raw maps are read but never modified.
            var alb = new Color[r.Alb.Length];
            var hgt = new float[r.Hgt.Length];
            var emi = r.Emi != null ? new float[r.Emi.Length] : null;
            bool wood = r.Name == "Bois", brass = r.Name == "Laiton", stone = r.Name == "Pierre";

            for (int y = 0; y < r.H; y++)
            {
                for (int x = 0; x < r.W; x++)
                {
                    int i = y * r.W + x;
                    // Normalised texture coordinates in [0, 1), used as noise inputs and for the
                    // vertical gradient on the side stone.
                    float u = (float)x / r.W, v = (float)y / r.H;
                    Color c = r.Alb[i];
                    float h = r.Hgt[i];
                    // Perceptual luminance of the original albedo, the only part of the original
                    // colour the stone and brass branches keep.
                    float lum = c.r * 0.3f + c.g * 0.59f + c.b * 0.11f;
                    // Two noise fields shared by all branches: a broad stain pattern and a finer
                    // grain.
                    float wetness = Fbm(u * 7f + 31f, v * 7f + 3f, 4);
                    float micro = Fbm(u * 23f + 5f, v * 23f + 11f, 3);

                    if (wood)
                    {
                        // Product of two rectified sines whose phases are warped by noise; it
                        // falls below 0.06 only near their zeros, which become thin pale veins on
                        // otherwise near-black wood.
                        float fib = Mathf.Abs(Mathf.Sin(u * 38f + wetness * 6f)) * Mathf.Abs(Mathf.Sin(v * 9f + micro * 4f));
                        float vein = fib < 0.06f ? 1f : 0f;
                        c = Color.Lerp(new Color(0.035f, 0.03f, 0.028f) * (0.7f + 0.6f * micro),
                                       new Color(0.34f, 0.33f, 0.32f), vein * 0.75f);
                        c = Color.Lerp(c, new Color(lum * 0.25f, lum * 0.22f, lum * 0.2f), 0.18f);
                        // Height is rebuilt from the fibre pattern, with veins cut in as grooves.
                        h = h * 0.4f + fib * 0.5f - vein * 0.4f;
                    }
                    else if (brass)
                    {
                        // Tarnish ramps from 0 to 1 as wetness goes from 0.35 to 0.7, blending the
                        // brass toward a dull green-grey.
                        float tarn = Mathf.SmoothStep(0.35f, 0.7f, wetness);
                        c = Color.Lerp(new Color(0.16f, 0.13f, 0.08f) * (0.6f + lum),
                                       new Color(0.09f, 0.13f, 0.1f), tarn * 0.8f);
                        c *= 0.75f + 0.35f * micro;
                        h = h * 0.6f + tarn * 0.15f;
                    }
                    else
                    {
                        // The stone and top materials fall into this branch and become a pale grey
                        // from luminance alone; the top's inlay and runes lose their colour here
                        // too.
                        float bone = lum * 0.55f;
                        c = new Color(bone * 0.95f, bone * 0.93f, bone * 0.92f);
                        // On the side stone darkness grows toward v = 0, e.g. wetness 0.5 at v = 0
                        // gives 0.65 - 0.25 + 0.55 = 0.95; the top only gets a flat +0.15.
                        float dark = Mathf.Clamp01(wetness * 1.3f - 0.25f + (stone ? (1f - v) * 0.55f : 0.15f));
                        // Nonzero only where the sine is within 1/9 of zero, squared for a sharp
                        // line, fading above v = 1.2 and multiplied by zero on anything but the
                        // side stone.
                        float crack = Mathf.Pow(Mathf.Clamp01(1f - Mathf.Abs(Mathf.Sin(u * 61f + wetness * 3f)) * 9f), 2f)
                                    * Mathf.Clamp01(1.2f - v) * (stone ? 1f : 0f);
                        c = Color.Lerp(c, new Color(0.025f, 0.022f, 0.02f), Mathf.Clamp01(dark * 0.85f + crack * 0.6f));
                        c *= 0.85f + 0.25f * micro;
                    }
                    c.a = 1f;
                    alb[i] = c;
                    hgt[i] = h;
                    // Emission keeps the raw glow mask but dims it to between 35% and 100%
                    // depending on the grain noise.
                    if (emi != null) emi[i] = r.Emi[i] * (0.35f + 0.65f * Mathf.SmoothStep(0.45f, 0.8f, micro));
                }
            }

            // Only brass gets new metallic and gloss values; wood is nearly matte, and the stone
            // and top lose 40% of their gloss.
            float metal = brass ? 0.35f : r.Metal;
            float gloss = brass ? 0.16f : (wood ? 0.05f : r.Gloss * 0.6f);
            // Wood's relief is exaggerated by 1.4 over its original bump strength.
            var d = Build(std, r.Name + "Profane", r.W, r.H, alb, hgt, emi, metal, gloss,
                          r.Bump * (wood ? 1.4f : 1f), r.Emissive);

            // Routing uses the raw entry's name, not the suffixed material name.
            switch (r.Name)
            {
                case "Dessus": DarkTop = d; break;
                case "Pierre": DarkSide = d; break;
                case "Bois": DarkWood = d; break;
                case "Laiton": DarkBrass = d; break;
                default: UnityEngine.Object.Destroy(d); break;
            }
            Plugin.Log.LogInfo("Creature : [Teleporteur] texture profanee '" + r.Name + "' cuite en " + sw.ElapsedMilliseconds + " ms");
            // Once all four exist the raw maps are dropped, so baking cannot run again for this
            // load.
            if (DarkReady) raws.Clear();
            return DarkReady;
        }

        /// <summary>
        /// Creates a repeating texture with mipmaps; linear is true only for normal maps.
        /// </summary>
        private static Texture2D Tex(string name, int w, int h, Color[] px, bool linear)
        {
            // Avec mipmaps et filtre trilinéaire.
            var t = new Texture2D(w, h, TextureFormat.RGBA32, true, linear)
            {
                name = name, hideFlags = HideFlags.HideAndDontSave,
                wrapMode = TextureWrapMode.Repeat, filterMode = FilterMode.Trilinear, anisoLevel = 4
            };
            t.SetPixels(px);
            // Generates mipmaps and marks the texture non-readable, releasing its CPU-side pixel
            // copy.
            t.Apply(true, true);
            return t;
        }

        /// <summary>Normale en espace tangent à partir d'une carte de relief (convention OpenGL, celle d'Unity).</summary>
        private static Color[] Normal(int w, int h, float[] hgt, float k)
        {
            // Central differences of the height field, scaled by k, give the surface slope at each
            // pixel.
            var n = new Color[w * h];
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    // Neighbour indices wrap at the borders so tiling textures get seamless
                    // normals at their edges.
                    int xl = (x - 1 + w) % w, xr = (x + 1) % w, yd = (y - 1 + h) % h, yu = (y + 1) % h;
                    float dx = (hgt[y * w + xr] - hgt[y * w + xl]) * k;
                    float dy = (hgt[yu * w + x] - hgt[yd * w + x]) * k;
                    // Normalises the vector (-dx, -dy, 1); e.g. left 0.2, right 0.4, k = 4 gives
                    // dx = 0.8, inv = 1/sqrt(1.64) ≈ 0.781.
                    float inv = 1f / Mathf.Sqrt(dx * dx + dy * dy + 1f);
                    // Packs the normal from [-1, 1] into [0, 1]; the example above yields about
                    // (0.188, 0.5, 0.89).
                    n[y * w + x] = new Color(0.5f - 0.5f * dx * inv, 0.5f - 0.5f * dy * inv, 0.5f + 0.5f * inv, 1f);
                }
            }
            return n;
        }

        // ----------------------------------------------------------------- peinture

        private delegate void Painter(int w, int h, Color[] alb, float[] hgt, float[] emi);

        /// <summary>
        /// Sums oct octaves of Perlin noise with halving amplitude and roughly doubling frequency,
        /// then divides by the total amplitude, keeping the result in the same range as a single
        /// Mathf.PerlinNoise sample; e.g. two octaves weigh 0.5 and 0.25 over a norm of 0.75.
        /// </summary>
        private static float Fbm(float x, float y, int oct)
        {
            float v = 0, amp = 0.5f, norm = 0;
            for (int i = 0; i < oct; i++)
            {
                v += amp * Mathf.PerlinNoise(x, y);
                norm += amp;
                // The offsets shift each octave to a different region of the noise field so
                // octaves do not line up at the origin.
                x = x * 2.03f + 17.1f; y = y * 2.03f + 9.7f;
                amp *= 0.5f;
            }
            return v / norm;
        }

        /// <summary>
        /// Distance from p to the closest point of segment ab, found by projecting p onto the line
        /// and clamping the parameter to the segment.
        /// </summary>
        private static float SegDist(Vector2 p, Vector2 a, Vector2 b)
        {
            Vector2 ab = b - a;
            // The floor on the squared length avoids dividing by zero when a and b coincide, which
            // reduces to the distance to a.
            float t = Mathf.Clamp01(Vector2.Dot(p - a, ab) / Mathf.Max(1e-6f, ab.sqrMagnitude));
            return (p - (a + ab * t)).magnitude;
        }

        /// <summary>1 dans la rainure, avec un bord adouci de part et d'autre.</summary>
        private static float Groove(float d, float width)
        {
            // Returns 1 while d is at most half the width and falls smoothly to 0 at 1.1 times the
            // width; e.g. width 0.022 is full up to 0.011 and gone by 0.0242.
            return 1f - Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((d - width * 0.5f) / (width * 0.6f)));
        }

        /// <summary>
        /// Base rock pattern shared by the top and side textures: colour from layered strata noise
        /// and fine grain, with height derived from the same noise.
        /// </summary>
        private static void Stone(float x, float y, out Color c, out float h)
        {
            // Strata picks between a dark and a light grey; grain modulates brightness by ±9%
            // around its centre.
            float strata = Fbm(x * 2.2f + 3f, y * 2.2f + 7f, 5);
            float micro = Fbm(x * 14f, y * 14f, 3);
            c = Color.Lerp(new Color(0.36f, 0.35f, 0.33f), new Color(0.62f, 0.6f, 0.55f), strata) * (0.88f + 0.18f * micro);
            h = strata * 0.3f + micro * 0.12f;
            // Sparse darker, lower speckles where high-frequency noise exceeds 0.78.
            if (Mathf.PerlinNoise(x * 48f + 5f, y * 48f + 1f) > 0.78f) { c *= 0.75f; h -= 0.08f; }
            // Fissure fine.
            float crack = Mathf.Abs(Fbm(x * 1.3f + 11f, y * 1.3f + 4f, 4) - 0.5f);
            // The crack follows the 0.5 contour of a low-frequency noise field; within 0.012 of it
            // colour darkens and height drops, strongest on the contour itself.
            if (crack < 0.012f) { float g = 1f - crack / 0.012f; c = Color.Lerp(c, c * 0.55f, g); h -= 0.25f * g; }
            c.a = 1f;
        }

        /// <summary>
        /// Raw maps and surface settings captured by Mat, kept so BakeDarkStep can rebuild the
        /// material with modified pixels.
        /// </summary>
        private sealed class Raw
        {
            public string Name;
            public int W, H;
            public Color[] Alb;
            public float[] Hgt, Emi;
            public float Metal, Gloss, Bump;
            public bool Emissive;
        }

        /// <summary>
        /// Filled by Mat during Load and cleared by BakeDarkStep after the last dark material is
        /// baked.
        /// </summary>
        private static readonly List<Raw> raws = new List<Raw>();

        /// <summary>
        /// Fixed seed gives the same runes in every run, but the generator is static and advances,
        /// so a second TopTex call would draw different runes.
        /// </summary>
        private static readonly System.Random runeRng = new System.Random(4242);

        /// <summary>
        /// Paints the top disc: stone base, engraved concentric rings and spokes, sixteen random
        /// runes in a band, and a raised central inlay; only this painter fills the emission map,
        /// with glow where the stone is engraved.
        /// </summary>
        private static void TopTex(int w, int h, Color[] alb, float[] hgt, float[] emi)
        {
            // Runes tirées au hasard (graine fixe), une par secteur, puis rastérisées.
            var spokes = new List<Vector2[]>();       // segments (i, j) en alternance, dans ce repère
            // One rune per sector, each made of 2 to 4 segments whose endpoints lie on a grid of x
            // in {-0.5, 0, 0.5} and y in {-0.6, -0.2, 0.2, 0.6}.
            for (int s = 0; s < 16; s++)
            {
                int segs = 2 + runeRng.Next(3);
                var pts = new Vector2[segs * 2];
                for (int i = 0; i < segs; i++)
                {
                    var a = new Vector2(runeRng.Next(3) * 0.5f - 0.5f, runeRng.Next(4) * 0.4f - 0.6f);
                    var b = new Vector2(runeRng.Next(3) * 0.5f - 0.5f, runeRng.Next(4) * 0.4f - 0.6f);
                    // Grid points are at least 0.4 apart, so this catches only identical endpoints
                    // and mirrors b vertically to make a visible stroke.
                    if ((a - b).sqrMagnitude < 0.01f) b.y = -a.y;
                    pts[i * 2] = a; pts[i * 2 + 1] = b;
                }
                spokes.Add(pts);
            }

            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    // Pixel centres mapped to [-1, 1] on both axes, so radius 1 touches the
                    // texture edges.
                    float u = (x + 0.5f) / w * 2f - 1f, v = (y + 0.5f) / h * 2f - 1f;
                    float r = Mathf.Sqrt(u * u + v * v);
                    float ang = Mathf.Atan2(v, u);
                    Color c; float hh2;
                    // Scaling by TopR makes the stone noise match the physical size of the top.
                    Stone(u * TopR, v * TopR, out c, out hh2);

                    // ----- Tracé gravé (valeurs de relief négatives = creux). -----
                    var p = new Vector2(u, v);
                    // groove accumulates the strongest engraving at this pixel by taking the
                    // maximum over every feature.
                    float groove = 0f;
                    // Outer double ring at radii 0.8 and 0.71; the runes are drawn in the band
                    // between them.
                    groove = Mathf.Max(groove, Groove(Mathf.Abs(r - 0.8f), 0.022f));
                    groove = Mathf.Max(groove, Groove(Mathf.Abs(r - 0.71f), 0.014f));
                    // Eight spokes at 22.5° plus multiples of 45°, running from radius 0.43 to
                    // 0.71.
                    for (int k = 0; k < 8; k++)
                    {
                        float ak = k * Mathf.PI / 4f + Mathf.PI / 8f;
                        var dir = new Vector2(Mathf.Cos(ak), Mathf.Sin(ak));
                        groove = Mathf.Max(groove, Groove(SegDist(p, dir * 0.43f, dir * 0.71f), 0.009f));
                    }
                    // Inner pair of rings at radii 0.43 and 0.30.
                    groove = Mathf.Max(groove, Groove(Mathf.Abs(r - 0.43f), 0.016f));
                    groove = Mathf.Max(groove, Groove(Mathf.Abs(r - 0.30f), 0.011f));

                    // Runes, alignées sur le repère des 16 secteurs.
                    if (r > 0.71f && r < 0.80f)
                    {
                        // Each of the 16 sectors spans 22.5°.
                        const float step = Mathf.PI * 2f / 16f;
                        // The angle from Atan2 is shifted into [0, 2π]; the modulo folds the
                        // single case of exactly 2π back to sector 0.
                        int sec = Mathf.FloorToInt((ang + Mathf.PI) / step) % 16;
                        // c0 is the angular centre of the sector, giving a local frame with a
                        // radial axis axR and a tangential axis axT2.
                        float c0 = -Mathf.PI + (sec + 0.5f) * step;
                        var axR = new Vector2(Mathf.Cos(c0), Mathf.Sin(c0));
                        var axT2 = new Vector2(-axR.y, axR.x);
                        // Position relative to the rune's centre at radius 0.755, midway between
                        // the two bounding rings.
                        var rel = p - axR * 0.755f;
                        // Divides by 0.026 so rune coordinates of ±0.6 span about ±0.016 in disc
                        // units, inside the band's half-width of 0.045.
                        var q = new Vector2(Vector2.Dot(rel, axT2), Vector2.Dot(rel, axR)) / 0.026f;
                        var pts = spokes[sec];
                        float best = 99f;
                        for (int i = 0; i + 1 < pts.Length; i += 2) best = Mathf.Min(best, SegDist(q, pts[i], pts[i + 1]));
                        // The rune distance is scaled back to disc units before the groove test so
                        // stroke width is measured on the disc.
                        groove = Mathf.Max(groove, Groove(best * 0.026f, 0.008f));
                    }

                    // dt shifts the inlay slightly off centre along v; repX uses |u| so the shape
                    // is mirrored across the vertical axis.
                    float repX = Mathf.Abs(u), dt = v - 0.03f;
                    bool hole = (repX < 0.04f && dt > -0.24f && dt < 0.2f)
                             || (Mathf.Abs(dt - 0.06f) < 0.04f && repX < 0.15f);
                    // Approximate signed distance to the union of a vertical bar and a horizontal
                    // bar: negative inside, positive outside.
                    float holeR = Mathf.Min(Mathf.Max(repX - 0.04f, Mathf.Max(-0.24f - dt, dt - 0.2f)),
                                            Mathf.Max(Mathf.Abs(dt - 0.06f) - 0.04f, repX - 0.15f));
                    // Outside the inlay a thin groove traces its outline about 0.012 beyond its
                    // edge.
                    if (!hole) groove = Mathf.Max(groove, Groove(Mathf.Abs(holeR - 0.012f), 0.008f));

                    // Le bord du disque s'assombrit.
                    float centre = Mathf.SmoothStep(0.85f, 1f, r);
                    // Darkens up to 25% as radius goes from 0.85 to 1.
                    c *= 1f - 0.25f * centre;

                    // Le creux s'encrasse.
                    c = Color.Lerp(c, new Color(0.16f, 0.13f, 0.1f), groove * 0.7f);
                    // Engravings cut down to 0.55 below the stone surface at full groove strength.
                    hh2 -= groove * 0.55f;

                    // Les creux éclairent la carte d'émission ; le motif central est en laiton patiné.
                    float glow = groove;
                    // Inside the inlay the stone is replaced by brass with green patches, raised
                    // above the stone, with a low fixed glow instead of the groove mask.
                    if (hole)
                    {
                        float patina = Fbm(u * 30f, v * 6f, 2);
                        c = Color.Lerp(new Color(0.58f, 0.42f, 0.2f), new Color(0.86f, 0.68f, 0.36f), patina);
                        if (Fbm(u * 9f + 3f, v * 9f, 3) > 0.62f) c = Color.Lerp(c, new Color(0.30f, 0.46f, 0.38f), 0.6f);
                        // Height rises further toward the inlay's interior, up to an extra 0.08
                        // once 0.02 inside its edge.
                        hh2 += 0.18f + Mathf.Clamp01(-holeR / 0.02f) * 0.08f;
                        glow = 0.18f;
                    }
                    c.a = 1f;

                    int i2 = y * w + x;
                    // TopTex writes emi unconditionally, so it relies on being used only with an
                    // emissive material, whose buffer Mat allocates.
                    alb[i2] = c; hgt[i2] = hh2; emi[i2] = glow;
                }
            }
        }

        /// <summary>
        /// Paints the pillar-shaft and socle side stone as regular masonry with offset courses;
        /// leaves the emission buffer untouched.
        /// </summary>
        private static void SideTex(int w, int h, Color[] alb, float[] hgt, float[] emi)
        {
            // Pierre en appareil régulier : rangées de 0,25 × assises décalées de 0,5.
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    // T spans [0, 2) across the width and v spans [0, 1) down the height.
                    float T = (float)x / w * 2f, v = (float)y / h * 1f;   // tour entier, hauteur 1
                    Color c; float hh;
                    // The +30 offset samples a different part of the noise field than the top
                    // disc.
                    Stone(T * 1.7f + 30f, v * 1.7f, out c, out hh);

                    // Four courses of height 0.25 in v.
                    float row = v / 0.25f;
                    int rowI = Mathf.FloorToInt(row);
                    // Blocks are 0.5 wide in T, four per course, with odd courses shifted by half
                    // a block.
                    float col = T / 0.5f + (rowI % 2) * 0.5f;
                    // Distance to the nearest horizontal joint in v units; e.g. v = 0.3 gives row
                    // 1.2 and distance 0.2 × 0.25 = 0.05.
                    float dh = Mathf.Abs(row - Mathf.Round(row)) * 0.25f;  // distance au joint horizontal
                    float dv = Mathf.Abs(col - Mathf.Round(col)) * 0.5f;
                    // Strongest of the horizontal and vertical joint grooves, each a 0.012 wide
                    // mortar line.
                    float joint = Mathf.Max(Groove(dh, 0.012f), Groove(dv, 0.012f));
                    // Mortier plus sombre.
                    c = Color.Lerp(c, new Color(0.22f, 0.2f, 0.18f), joint * 0.8f);
                    // Mortar is recessed by up to 0.4.
                    hh -= joint * 0.4f;
                    // Ombre du bas : ancre la colonne dans le socle.
                    c *= 0.75f + 0.25f * v;
                    c.a = 1f;
                    alb[y * w + x] = c; hgt[y * w + x] = hh;
                }
            }
        }

        /// <summary>
        /// Paints wood with long grain running along v, fibres and two knots; leaves the emission
        /// buffer untouched.
        /// </summary>
        private static void WoodTex(int w, int h, Color[] alb, float[] hgt, float[] emi)
        {
            // Veines longues (verticales), noeuds, densité d'anneaux irrégulière.
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    float u = (float)x / w, v = (float)y / h;
                    // Noise warp bends the ring bands so they are not straight stripes.
                    float warp = Fbm(u * 3f, v * 0.6f, 3) * 2.4f;
                    // Nine ring bands across u, remapped from sine into [0, 1].
                    float ring = Mathf.Sin((u * 9f + warp) * Mathf.PI * 2f) * 0.5f + 0.5f;
                    float fiber = Fbm(u * 40f, v * 3f, 2);
                    Color c = Color.Lerp(new Color(0.16f, 0.09f, 0.05f), new Color(0.38f, 0.23f, 0.12f), ring * 0.6f + fiber * 0.4f);
                    float hh = ring * 0.25f + fiber * 0.2f;
                    // Two knots, at (0.3, 0.25) and (0.7, 0.75).
                    for (int k = 0; k < 2; k++)
                    {
                        var knot = new Vector2(0.3f + 0.4f * k, 0.25f + 0.5f * k);
                        // Horizontal distance wraps around u so knots tile seamlessly, while
                        // vertical distance is multiplied by 4, making each knot 0.06 wide but
                        // only 0.015 tall.
                        var p = new Vector2(Mathf.Min(Mathf.Abs(u - knot.x), 1f - Mathf.Abs(u - knot.x)) * 1f, (v - knot.y) * 4f);
                        float d = p.magnitude;
                        // Inside the knot radius the colour darkens and height drops, both
                        // strongest at the centre.
                        if (d < 0.06f)
                        {
                            float m = 1f - d / 0.06f;
                            c = Color.Lerp(c, new Color(0.1f, 0.05f, 0.03f), m * 0.8f);
                            hh -= m * 0.2f;
                        }
                    }
                    c.a = 1f; alb[y * w + x] = c; hgt[y * w + x] = hh;
                }
            }
        }

        /// <summary>
        /// Paints brass with polishing streaks and green patina; leaves the emission buffer
        /// untouched.
        /// </summary>
        private static void BrassTex(int w, int h, Color[] alb, float[] hgt, float[] emi)
        {
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    float u = (float)x / w, v = (float)y / h;
                    // High frequency along v and low along u produce streaks running across the
                    // texture.
                    float polish = Fbm(u * 2f, v * 60f, 2);
                    Color c = Color.Lerp(new Color(0.55f, 0.4f, 0.18f), new Color(0.88f, 0.7f, 0.38f), polish);
                    float patina = Fbm(u * 5f + 2f, v * 5f, 4);
                    // Patina fades in over 0.58 to about 0.75, reaching at most 70% green.
                    if (patina > 0.58f) c = Color.Lerp(c, new Color(0.28f, 0.44f, 0.36f), Mathf.Clamp01((patina - 0.58f) * 6f) * 0.7f);
                    c.a = 1f; alb[y * w + x] = c;
                    // Patina sits slightly below the metal, 0.05 lower in height.
                    hgt[y * w + x] = polish * 0.15f - (patina > 0.58f ? 0.05f : 0f);
                }
            }
        }

        /// <summary>Colonne de lumière : fondu par le haut comme par le bas, bruit vertical.</summary>
        private static Texture2D ColumnTex()
        {
            // 64 × 256 white pixels whose alpha carries the whole shape.
            var px = new Color[64 * 256];
            for (int v = 0; v < 256; v++)
            {
                for (int u = 0; u < 64; u++)
                {
                    float ux = u / 64f, vy = v / 256f;
                    // Fades in over the lowest 12% of the height.
                    float bottom = Mathf.SmoothStep(0f, 1f, vy / 0.12f);
                    // Falls off toward the top, e.g. vy = 0.5 gives 0.5^1.6 ≈ 0.33.
                    float top = Mathf.Pow(1f - vy, 1.6f);
                    // Noise stretched vertically gives streaks with brightness between 0.55 and 1.
                    float col = 0.55f + 0.45f * Mathf.PerlinNoise(ux * 24f, vy * 1.5f);
                    px[v * 64 + u] = new Color(1f, 1f, 1f, Mathf.Clamp01(bottom * top * col));
                }
            }
            var t = new Texture2D(64, 256, TextureFormat.RGBA32, true) { name = "CreatureTeleColonne", hideFlags = HideFlags.HideAndDontSave };
            // Wraps around horizontally but clamps vertically, so the faded ends are never
            // repeated along the tube.
            t.wrapMode = TextureWrapMode.Repeat; t.wrapModeV = TextureWrapMode.Clamp;
            t.SetPixels(px); t.Apply(true, true);
            return t;
        }

        /// <summary>Petite tache radiale pour les particules.</summary>
        private static Texture2D MoteTex()
        {
            // 32 × 32 white pixels with alpha forming a radial spot.
            var px = new Color[32 * 32];
            for (int y = 0; y < 32; y++)
            {
                for (int x = 0; x < 32; x++)
                {
                    float dx = (x + 0.5f) / 32 * 2 - 1, dy = (y + 0.5f) / 32 * 2 - 1;
                    float d = Mathf.Sqrt(dx * dx + dy * dy);
                    // Alpha is 1 at the centre, 0 from the inscribed circle outward, squared for a
                    // softer falloff.
                    float f = Mathf.Clamp01(1f - d);
                    f *= f;
                    px[y * 32 + x] = new Color(1f, 1f, 1f, f);
                }
            }
            // No mipmaps, and clamped so the transparent border is not sampled from the opposite
            // edge.
            var t = new Texture2D(32, 32, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave };
            t.wrapMode = TextureWrapMode.Clamp;
            // Apply(false, true) uploads without mipmaps and makes the texture non-readable.
            t.SetPixels(px); t.Apply(false, true);
            return t;
        }

        // ----------------------------------------------------------------- géométries

        /// <summary>Construction minimaliste : un sous-maillage par matériau.</summary>
        private sealed class MB
        {
            /// <summary>
            /// Parallel lists: each vertex index has a position, a normal and a UV.
            /// </summary>
            public readonly List<Vector3> V = new List<Vector3>(), N = new List<Vector3>();
            public readonly List<Vector2> U = new List<Vector2>();
            /// <summary>
            /// One triangle index list per submesh, each later drawn with its own material slot.
            /// </summary>
            public readonly List<int>[] T;

            /// <summary>
            /// subs fixes the number of submeshes; indices given to Quad must be below it.
            /// </summary>
            public MB(int subs) { T = new List<int>[subs]; for (int i = 0; i < subs; i++) T[i] = new List<int>(); }

            /// <summary>
            /// Returns the new vertex's index so callers can wire it into triangles.
            /// </summary>
            public int Add(Vector3 v, Vector3 n, Vector2 u) { V.Add(v); N.Add(n); U.Add(u); return V.Count - 1; }
            /// <summary>
            /// Splits quad a, b, c, d into the triangles a, b, c and a, c, d.
            /// </summary>
            public void Quad(int s, int a, int b, int c, int d) { T[s].Add(a); T[s].Add(b); T[s].Add(c); T[s].Add(a); T[s].Add(c); T[s].Add(d); }

            /// <summary>
            /// Converts the lists into a mesh with one submesh per triangle list.
            /// </summary>
            public Mesh Build(string name)
            {
                var m = new Mesh { name = name, hideFlags = HideFlags.HideAndDontSave };
                m.SetVertices(V); m.SetNormals(N); m.SetUVs(0, U);
                m.subMeshCount = T.Length;
                for (int i = 0; i < T.Length; i++) m.SetTriangles(T[i], i);
                // Bounds must be recomputed because vertices were set directly.
                m.RecalculateBounds();
                // Nécessaire pour la normal map de la pierre.
                m.RecalculateTangents();
                return m;
            }
        }

        /// <summary>Tronc de cône régulier à n pans, du bas (r0) au haut (r1).</summary>
        private static void Prism(MB mb, int sub, int n, float rot, float y0, float y1,
                                  float r0, float r1, float uScale, float vScale, int capSub = -1, float capR = 1f, Vector3 off = default)
        {
            // Normale de chaque pan : celle de sa face plane.
            float accum = 0f;
            // Each side gets four vertices of its own instead of sharing edge vertices with its
            // neighbours, so the flat per-face normal is not averaged across edges.
            for (int i = 0; i < n; i++)
            {
                // Corner angles in radians, starting at rot degrees and advancing 360/n per side.
                float a = (rot + i * 360f / n) * Mathf.Deg2Rad, b = (rot + (i + 1) * 360f / n) * Mathf.Deg2Rad;
                var dir = new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a));
                var nextDir = new Vector3(Mathf.Cos(b), 0, Mathf.Sin(b));
                var p0 = off + dir * r0 + Vector3.up * y0;
                var p1 = off + nextDir * r0 + Vector3.up * y0;
                var p2 = off + nextDir * r1 + Vector3.up * y1;
                var p3 = off + dir * r1 + Vector3.up * y1;
                // Normal of the side's plane; with the winding used below it points away from the
                // prism axis.
                Vector3 nrm = Vector3.Cross(p3 - p0, p1 - p0).normalized;
                // UV horizontal cumulé : sans ça, l'échelle de la pierre saute d'un pan à l'autre.
                float arc = (p1 - p0).magnitude;
                // u grows with the running edge length and v is the world height, so texel density
                // follows the geometry.
                int a0 = mb.Add(p0, nrm, new Vector2(accum * uScale, y0 * vScale));
                int a1 = mb.Add(p1, nrm, new Vector2((accum + arc) * uScale, y0 * vScale));
                int a2 = mb.Add(p2, nrm, new Vector2((accum + arc) * uScale, y1 * vScale));
                int a3 = mb.Add(p3, nrm, new Vector2(accum * uScale, y1 * vScale));
                // Winding a0, a3, a2, a1 makes the side face outward.
                mb.Quad(sub, a0, a3, a2, a1);
                accum += arc;
            }
            // Without a cap submesh only the sides are built.
            if (capSub < 0) return;
            // Centre vertex of a fan cap at the top height; cap UVs map a disc of radius capR onto
            // the full [0, 1] range, e.g. a rim point at x = capR gets u = 1.
            var c = mb.Add(off + Vector3.up * y1, Vector3.up, Cap(Vector3.zero, capR));
            var e = new int[n + 1];
            // n + 1 rim vertices, the last repeating the first corner so the fan closes.
            for (int i = 0; i <= n; i++)
            {
                float a = (rot + i * 360f / n) * Mathf.Deg2Rad;
                var p = new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a)) * r1;
                e[i] = mb.Add(off + p + Vector3.up * y1, Vector3.up, Cap(p, capR));
            }
            // Fan triangles from the centre to consecutive rim vertices, wound to face upward.
            for (int i = 0; i < n; i++) { mb.T[capSub].Add(c); mb.T[capSub].Add(e[i + 1]); mb.T[capSub].Add(e[i]); }
        }

        /// <summary>UV du couvercle : le disque se projette sur sa propre texture.</summary>
        private static Vector2 Cap(Vector3 p, float r) { return new Vector2(p.x / (2f * r) + 0.5f, p.z / (2f * r) + 0.5f); }

        /// <summary>Tore (plan horizontal).</summary>
        private static void Torus(MB mb, int sub, float R, float rr, int seg, int segR)
        {
            // New vertices append after any already in the builder, so indices are offset from
            // this base.
            int baseIdx = mb.V.Count;
            // seg + 1 rings and segR + 1 vertices per ring duplicate the seam vertices, letting
            // UVs run continuously from 0 to their maximum.
            for (int i = 0; i <= seg; i++)
            {
                float u = (float)i / seg * Mathf.PI * 2f;
                Vector3 c = new Vector3(Mathf.Cos(u), 0, Mathf.Sin(u));
                for (int j = 0; j <= segR; j++)
                {
                    float v = (float)j / segR * Mathf.PI * 2f;
                    Vector3 n = c * Mathf.Cos(v) + Vector3.up * Mathf.Sin(v);
                    // u repeats six times around the main circle and v once around the tube.
                    mb.Add(c * R + n * rr, n, new Vector2((float)i / seg * 6f, (float)j / segR));
                }
            }
            // Vertices per ring, the stride between neighbouring rings.
            int row = segR + 1;
            for (int i = 0; i < seg; i++)
            {
                for (int j = 0; j < segR; j++)
                {
                    // b is the matching vertex on the next ring, so each quad joins two adjacent
                    // rings.
                    int a = baseIdx + i * row + j; int b = a + row;
                    mb.Quad(sub, a, a + 1, b + 1, b);
                }
            }
        }

        /// <summary>
        /// Builds every mesh from fixed dimensions: an octagonal socle, a stacked pillar, two flat
        /// rings and an open light tube.
        /// </summary>
        private static void BuildMeshes()
        {
            // ----- Socle : marches en pierre taillée. -----
            var platform = new MB(2);
            // Three octagonal steps on submesh 1, stepping inward from radius 1.2 to 1.1 and up to
            // height 0.12.
            Prism(platform, 1, 8, 22.5f, 0f,    0.06f, 1.2f, 1.2f, 0.5f, 1f);
            // Rotating by 22.5° puts a flat side rather than a corner on each axis.
            Prism(platform, 1, 8, 22.5f, 0.06f, 0.075f, 1.2f, 1.14f, 0.5f, 1f);
            Prism(platform, 1, 8, 22.5f, 0.075f, 0.12f, 1.12f, 1.1f, 0.5f, 1f);
            // Dessus : couvercle sur le sous-maillage 0, celui des gravures.
            Prism(platform, 1, 8, 22.5f, 0.12f, TopY, 1.1f, TopR, 0.5f, 1f, 0,
                  TopR / Mathf.Cos(22.5f * Mathf.Deg2Rad) * Mathf.Cos(22.5f * Mathf.Deg2Rad));
            // The final prism's fan cap at TopY goes to submesh 0, so the top face and the sides
            // can take different materials.
            Plinth = platform.Build("CreatureTeleporteurSocle");

            // ----- Pilier : base large, fût, chapiteau ; trois sous-matériaux. -----
            var pil = new MB(3);
            // Pillar layers from the socle top upward: a four-sided base on submesh 2, octagonal
            // mouldings on submesh 1, and the shaft, cornice and crown on submesh 0.
            Prism(pil, 2, 4, 45f, TopY, 0.42f, 0.16f, 0.15f, 0.5f, 1f, 2, 0.2f);                  // base évasée
            Prism(pil, 1, 8, 22.5f, 0.42f, 0.46f, 0.1f, 0.1f, 1f, 1f, 1, 0.1f);                    // tore du pied
            Prism(pil, 0, 8, 22.5f, 0.46f, 2.12f, 0.085f, 0.068f, 1.8f, 0.55f);                    // fût, légèrement conique
            Prism(pil, 1, 8, 22.5f, 2.12f, 2.16f, 0.086f, 0.086f, 1f, 1f);                         // tore de chapiteau
            Prism(pil, 0, 4, 45f, 2.16f, 2.2f, 0.11f, 0.15f, 1.5f, 0.55f);                         // corniche
            Prism(pil, 0, 4, 45f, 2.2f, 2.3f, 0.15f, 0.15f, 1.5f, 0.55f, 0, 0.2f);                 // couronnement
            // The pillar sits at the local origin; any placement is left to the caller.
            Pillar = pil.Build("CreatureTeleporteurPilier");

            // ----- Anneaux et colonne d'énergie. -----
            var r = new MB(1); Torus(r, 0, 1.0f, 0.045f, 64, 10); Ring = r.Build("CreatureTeleporteurAnneau");
            // Outer ring of radius 1.0 and inner ring of radius 0.66, both single-submesh tori in
            // the horizontal plane.
            var r2 = new MB(1); Torus(r2, 0, 0.66f, 0.022f, 48, 8); InnerRing = r2.Build("CreatureTeleporteurAnneauInterieur");
            // Colonne : rayon 0,74, de 0,145 à 2,3, 32 segments.
            var col = new MB(1);
            // Starts at the current vertex count so the quad indices stay correct.
            int ci = col.V.Count;
            // 33 vertex pairs, the last repeating the first angle so the UV seam closes cleanly.
            for (int i = 0; i <= 32; i++)
            {
                float u = (float)i / 32 * Mathf.PI * 2f;
                Vector3 n = new Vector3(Mathf.Cos(u), 0, Mathf.Sin(u));
                // Each pair is a bottom and a top vertex with v = 0 and v = 1, matching the
                // vertically clamped column texture; u repeats three times around.
                col.Add(n * 0.74f + Vector3.up * 0.145f, n, new Vector2((float)i / 32 * 3f, 0f));
                col.Add(n * 0.74f + Vector3.up * 2.3f, n, new Vector2((float)i / 32 * 3f, 1f));
            }
            // Quads join pair i to pair i + 1; the tube has no caps and is open at both ends.
            for (int i = 0; i < 32; i++) { int a = ci + i * 2; col.Quad(0, a, a + 1, a + 3, a + 2); }
            Tube = col.Build("CreatureTeleporteurColonne");
        }
    }
}
