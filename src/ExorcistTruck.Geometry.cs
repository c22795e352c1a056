/*
 * Generates procedural textures, and the shape functions for the robe, hood and body surface,
 * through per-pixel callbacks and closed-form geometry. Each texture method passes Tex a lambda
 * that maps normalized u and v to a color; the later checks in each lambda overwrite the earlier
 * ones. The static collections and floats below hold state that the other parts of the partial
 * class share. RobeShape, Hood and HoodFlap turn a ring index and an angle around the vertical
 * axis into radii or points. Hood and HoodFlap both rely on OpenAngle, so the flaps follow the
 * same opening edge that the hood leaves.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace NorteRix
{
    internal static partial class ExorcistTruck
    {
        // === Textures procédurales des livres ===
        static Texture2D PageTex()
        {
            return Tex(128, 180, (u, v) =>
            {
                // Noise n, roughly in 0..1, blends the paper between a darker and a lighter tan.
                float n = Mathf.PerlinNoise(u * 8f, v * 8f);
                Color c = Color.Lerp(new Color(0.66f, 0.56f, 0.38f), new Color(0.86f, 0.78f, 0.6f), n);
                // edge is the distance to the nearest border in uv; times 14 and clamped, the
                // border darkens to 0.6 and full brightness starts about 0.071 in.
                float edge = Mathf.Min(Mathf.Min(u, 1f - u), Mathf.Min(v, 1f - v));
                c *= Mathf.Lerp(0.6f, 1f, Mathf.Clamp01(edge * 14f));
                // lignes d'écriture
                if (u > 0.12f && u < 0.88f && v > 0.18f && v < 0.86f)
                {
                    // row is the position inside one of 22 bands along v; mk samples noise once
                    // per band (Floor), so each band gets its own pattern of ink marks.
                    float row = Mathf.Repeat(v * 22f, 1f), mk = Mathf.PerlinNoise(u * 26f, Mathf.Floor(v * 22f) * 3.1f);
                    // Ink falls in the lower 32% of each band where the noise exceeds 0.38; the
                    // 75% blend keeps some paper showing through.
                    if (row < 0.32f && mk > 0.38f) c = Color.Lerp(c, new Color(0.12f, 0.08f, 0.06f), 0.75f);
                }
                // la signature
                if (u > 0.12f && u < 0.24f && v > 0.74f && v < 0.86f) c = new Color(0.5f, 0.05f, 0.04f);
                // un petit sceau rouge dans le coin
                float a = u - 0.72f, b = v - 0.10f;
                // A disc centered at (0.72, 0.10) with a radius of sqrt(0.004), about 0.063.
                if (a * a + b * b < 0.004f) c = new Color(ExCz, 0.03f, 0.03f);
                return c;
            }, true);
        }
        static Texture2D PhotoTex()
        {
            return Tex(512, 160, (u, v) =>
            {
                // The Min keeps u = 1 in panel 3 instead of a fifth panel; u = 0.6 gives panel 2.
                int panel = Mathf.Min(3, (int)(u * 4f)); // 3 = la pancarte, à droite
                // lu is the 0..1 coordinate inside the current panel.
                float lu = u * 4f - panel, lv = v;
                Color mount = new Color(0.92f, 0.9f, 0.84f);
                // A 7% margin on every side shows the mount color; only the bottom strip is
                // darkened to 97%.
                if (lu < 0.07f || lu > 0.93f || lv < 0.07f || lv > 0.93f)
                    return (lv < 0.07f && lu > 0.07f && lu < 0.93f) ? mount * 0.97f : mount; // biseau
                float n = Mathf.PerlinNoise(u * 50f, v * 50f);
                Color sky = Color.Lerp(new Color(0.28f, 0.2f, 0.13f), new Color(0.62f, 0.5f, 0.36f), lv * 0.6f + n * 0.3f);
                Color ink = new Color(0.12f, 0.08f, 0.05f);
                float dx = lu - 0.5f;
                if (panel == 3)
                {
                    // The shape widens below lv 0.55: at lv 0.2, half = 0.09 + 0.35 * 0.3 = 0.195,
                    // and above 0.55 it stays at 0.09.
                    float half = 0.09f + Mathf.Max(0f, 0.55f - lv) * 0.3f;
                    // The factor of 25 gives a soft edge that fades over 0.04 in dx.
                    if (Mathf.Abs(dx) < half && lv > 0.18f && lv < 0.7f)
                        sky = Color.Lerp(sky, ink, 0.7f * Mathf.Clamp01((half - Mathf.Abs(dx)) * 25f));
                    float ha = lv - 0.76f;
                    // A disc of radius about 0.077 centered at lv 0.76, above the widening shape.
                    if (dx * dx + ha * ha < 0.006f) sky = Color.Lerp(sky, ink, 0.7f);
                }
                else
                {
                    // le chapeau du cavalier (sur les panneaux 0, 1, 2)
                    float hy = lv - 0.62f;
                    // A disc of radius sqrt(0.018), about 0.134, centered at lv 0.62.
                    if (dx * dx + hy * hy < 0.018f) sky = Color.Lerp(sky, new Color(0.55f, 0.45f, 0.35f), 0.85f);
                    // A vertical band with |dx| < 0.15 running from lv 0.25 to 0.52.
                    if (Mathf.Abs(dx) < 0.15f && lv > 0.25f && lv < 0.52f) sky = Color.Lerp(sky, new Color(0.35f, 0.22f, 0.18f), 0.85f);
                    // le col, au joint des deux silhouettes
                    bool joint = Mathf.Abs(dx + 0.05f) < 0.015f || Mathf.Abs(dx - 0.05f) < 0.015f;
                    // Two thin strips at dx = ±0.05, only within 0.015 of hy = 0, get solid ink.
                    if (joint && Mathf.Abs(hy) < 0.015f) sky = ink;
                    // le cou de l'ombre noire (panneau 1)
                    if (panel == 1 && lv < 0.25f && Mathf.Abs(dx) < 0.25f && (Mathf.Abs(dx) > 0.2f || lv > 0.2f))
                        sky = Color.Lerp(sky, ink, 0.6f);
                }
                // Brightness varies from 0.85 to 1 with the same noise.
                return sky * (0.85f + 0.15f * n);
            }, true);
        }
        static Texture2D RingTex()
        {
            return Tex(128, 128, (u, v) =>
            {
                float a = u * 2f - 1f, b = v * 2f - 1f;
                // Dividing a² by 0.8 makes the ring narrower in u: at r = 0.82 it crosses b = 0 at
                // a ≈ 0.733.
                float r = Mathf.Sqrt(a * a / 0.8f + b * b);
                // Alpha peaks at r = 0.82, falls linearly to zero 0.05 away, and the noise scales
                // it by 0.6 to 1.
                float n = Mathf.Clamp01(1f - Mathf.Abs(r - 0.82f) / 0.05f) * (0.6f + 0.4f * Mathf.PerlinNoise(u * 20f, v * 20f));
                return new Color(0.75f, 0.04f, 0.04f, n);
            }, true);
        }
        // le cercle chauffé à blanc
        static Texture2D EmblemTex()
        {
            return Tex(256, 256, (u, v) =>
            {
                // a and b run from -1 to 1 with the center of the texture at the origin.
                float a = u * 2f - 1f, b = v * 2f - 1f;
                float r = Mathf.Sqrt(a * a + b * b), ang = Mathf.Atan2(b, a);
                // w takes the larger of the two Ring values at radii 0.9 and 0.76.
                float w = Mathf.Max(Ring(r, 0.9f, 0.04f), Ring(r, 0.76f, 0.025f));
                // A cross at full weight: a vertical bar with |a| < 0.08 for b from -0.6 to 0.55,
                // and a bar at b = 0.18 with |a| < 0.4.
                if ((Mathf.Abs(a) < 0.08f && b > -0.6f && b < 0.55f) || (Mathf.Abs(b - 0.18f) < 0.08f && Mathf.Abs(a) < 0.4f)) w = 1f;
                // les quelques rayons qui s'échappent de l'espace
                if (r > 0.60f && r < 0.72f && Mathf.Repeat(ang / (2f * Mathf.PI) * 24f, 1f) < 0.3f) w = Mathf.Max(w, 0.9f);
                // Two noise octaves mixed 70/30.
                float n = Mathf.PerlinNoise(u * 18f, v * 18f) * 0.7f + Mathf.PerlinNoise(u * 60f, v * 60f) * 0.3f;
                // A hard threshold: noise above 0.32 keeps 92% of the weight, anything below drops
                // to 15%, which pits the emblem.
                w *= n > 0.32f ? 0.92f : 0.15f;
                // Only alpha carries the shape; the color is fixed.
                return new Color(0.9f, 0.88f, 0.82f, Mathf.Clamp01(w));
            }, true);
        }

        /// <summary>
        /// Reports one of three states: built (truck name, or "?" when truck tests false, with
        /// floor and ceiling to one decimal), DebugOff, or neither.
        /// </summary>
        internal static string DebugLine()
        {
            if (Built) return string.Format("Camion des exorcistes : actif ('{0}', sol {1:0.0}, plafond {2:0.0})",
                truck ? truck.name : "?", floorY, ceilY);
            return DebugOff ? "Camion des exorcistes : COUPE" : "Camion des exorcistes : pas de camion";
        }

        // === Ranger ===
        static readonly Dictionary<Renderer, bool> hidden = new Dictionary<Renderer, bool>();
        static readonly Dictionary<Renderer, Material[]> reskinned = new Dictionary<Renderer, Material[]>();
        static readonly List<Vector3> busy = new List<Vector3>();
        static readonly List<Transform> lampSpots = new List<Transform>();
        static readonly List<Behaviour> offBehaviours = new List<Behaviour>();
        static readonly List<Collider> offColliders = new List<Collider>();
        static readonly List<Renderer> offFx = new List<Renderer>();
        // demi-largeur du camion en z et avant en x
        static float zL = -2.35f, zR = 2.35f, frontX = -12.9f;
        static float screenX = -13.32f, screenY = 4.09f;
        static float doorZ0 = -1.2f, doorZ1 = 1.2f;
        static bool doorFront = true;
        static readonly HashSet<Transform> keepPieces = new HashSet<Transform>();
        static float exSqueakAt = -1f;
        static readonly UnityEngine.Transform[] exDoors = new UnityEngine.Transform[2];
        static readonly UnityEngine.Transform[] exSlide = new UnityEngine.Transform[4];
        /// <summary>
        /// These arrays have the same length, four, as exSlide and exTearT, so one index addresses
        /// one slot in each.
        /// </summary>
        static readonly Vector3[] exSlide0 = new Vector3[4], exSlideDir = new Vector3[4];
        static readonly float[] exTearT = new float[4];
        static readonly List<UnityEngine.GameObject> exJunk = new List<UnityEngine.GameObject>();
        static float exPress = -1f;
        static float exClickT = -9f, exJerk = -9f;
        static float exNpcTalkT = -99f, exNpcReactAt = -1f;
        /// <summary>
        /// Five fixed lines for Ignace's reactions.
        /// </summary>
        static readonly string[] IgnaceReact = { "...Ah. Voila. Maintenant je sais.", "Encore ?! Elle n'avait rien fait, celle-la...",
            "Je le note dans le registre. Specimen numero... je ne sais plus.", "On devrait vraiment mettre une etiquette \"Ne pas toucher\".",
            "Le Pere Superieur va encore me demander qui a appuye." };
        static readonly List<Npc> npcs = new List<Npc>();
        static readonly List<Material> screenMats = new List<Material>();
        static readonly Dictionary<Material, Material> cleanEyes = new Dictionary<Material, Material>();
        static readonly Dictionary<int, Material> sashMats = new Dictionary<int, Material>();
        static string level = "", failedLevel = "";

        // === Les tubulures, elles vivent ===
        // des lampes qui scintillent et des tuyaux qui oscillent
        static readonly Dictionary<Light, Color> lightColors = new Dictionary<Light, Color>();
        static readonly List<Sway> sways = new List<Sway>();
        static readonly List<Flick> flicks = new List<Flick>();
        static readonly Dictionary<Light, float> gloomBase = new Dictionary<Light, float>();

        // ===== Geometrie =====

        static Vector3 BodyPoint(float x, float y, ref BodySlice a)
        {
            // Without an outer function, the radius is simply the slice radius.
            float R = a.r;
            if (a.outer != null)
            {
                // x / r is clamped so Asin stays defined; negative angles are shifted by TwoPi
                // into the positive turn.
                float asn = Mathf.Asin(Mathf.Clamp(x / a.r, -1f, 1f));
                float th = asn < 0f ? asn + TwoPi : asn;
                // R stays at least |x| + 0.01, so the square root below is positive, and 0.012
                // outside the outer surface.
                R = Mathf.Max(Mathf.Abs(x) + 0.01f, a.outer(y, th) + 0.012f);
            }
            // zz is the depth on a circle of radius R: R = 0.5 and x = 0.3 give zz = 0.4; the Max
            // guards against R < |x| when there is no outer function.
            float zz = Mathf.Sqrt(Mathf.Max(0f, R * R - x * x));
            // The point is offset by the slice center (Cx, Cz) in the local space of a.body and
            // then moved to world space; y passes through unchanged.
            return a.body.TransformPoint(new Vector3(a.d.Cx + x, y, a.d.Cz + zz));
        }

        internal static float OpenAngle(int i)
        {
            if (i < 11)
            {
                // Rings 0 to 10 map to a quarter turn, from 0 to π/2, and the result is lerped
                // from 0.34 to 1.
                float a = i / 10f * Mathf.PI * 0.5f;
                return Mathf.Lerp(0.34f, 1f, SS(0.25f, 1.25f, a));
            }
            // For rings 11 and up, f runs from 1/9 to 1; the base 1 - 1.35f is 0.85 at ring 11 and
            // clamps to 0 from ring 17 (f = 7/9) on, before being raised to SoulAt.
            int j = i - 11; float f = (j + 1) / 9f;
            return 1f * Mathf.Pow(Mathf.Clamp01(1f - f * 1.35f), SoulAt);
        }

        sealed class Npc
        {
            public Transform Root, Visual, HeadUp, HeadSide;
            public float BaseYaw, Yaw, Seed;
            public bool Reader, Seated;
            public float NextTalkOk;
            public bool Near;
            public AudioSource Voice;
            public Transform ArmL, ArmR, LegL, LegR;
            public Vector3 LegLHip, LegRHip;
            public float Look, SwitchAt, LookVel;
            public float TalkT = -99f;
            public readonly List<Transform> ResetRot = new List<Transform>();
            public readonly List<Transform> Pupils = new List<Transform>();
            public readonly List<Transform> EyeRot = new List<Transform>();
            public readonly List<Transform> ResetPos = new List<Transform>();
            public readonly List<Vector3> ResetPos0 = new List<Vector3>();
            public float LegLen = 0.55f;
            public float LookTarget = 1f;
            public float ScreenYaw = 20f;
        }
        class Sway { public Transform T; public float Amp, Speed, Seed; public Vector3 Axis; }
        class Flick { public Light L; public float Base, Seed; }

        // La robe : un profil de rayons par hauteur, évasé sous la taille, et une cape par-dessus.
        sealed class RobeShape
        {
            public List<Vector2> prof; public float waist, bottom, seed, amp; public List<float> hs;
            public bool seated;
            public float span, top, capeBot, r0;
            public List<float> ch, lh, bh;
            public float capeA;
            public Func<float, float, float> surface;

            public float ProfileRadius(float h)
            {
                // prof is read as heights in descending order: above the first entry its radius is
                // returned, below the last entry the last radius.
                if (h >= prof[0].x) return prof[0].y;
                for (int i = 1; i < prof.Count; i++)
                    if (h >= prof[i].x) return Mathf.Lerp(prof[i].y, prof[i - 1].y, Mathf.InverseLerp(prof[i].x, prof[i - 1].x, h));
                return prof[prof.Count - 1].y;
            }
            public float Flare(float h, float a)
            {
                // b is 0 at the waist and 1 at the bottom; the 0.05 floor avoids division by zero
                // when waist and bottom coincide.
                float b = Mathf.Clamp01((waist - h) / Mathf.Max(0.05f, waist - bottom));
                // c is the angular distance from angle 0, from 0 to π.
                float c = Mathf.Abs(Mathf.DeltaAngle(0f, a * Mathf.Rad2Deg)) * Mathf.Deg2Rad;
                // m is zero up to c = 0.42, so the front sector gets no flare.
                float m = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.42f, ExTop, c));
                // wave stays in 0..1 and mixes 7 and 12 lobes, offset by the per-robe seed.
                float wave = 0.5f + 0.5f * (0.62f * Mathf.Sin(7f * a + seed) + 0.38f * Mathf.Sin(12f * a + seed * 1.7f + b * LiftDur));
                return amp * Mathf.Pow(b, 1.15f) * m * wave;
            }
            public float Radius(float h, float a) => ProfileRadius(h) * (1f + Flare(h, a));
            public Vector3 BodyVertex(int i, float a)
            {
                float h = hs[i];
                // Only the last ring of a standing robe is raised, by flare / amp * 0.018, so the
                // hem rises with the waves; the radius still uses the unraised height.
                if (i == hs.Count - 1 && !seated) h += Flare(h, a) / amp * 0.018f;
                // The third component runs from 0.015 at the bottom, scaled by span.
                return new Vector3(h, Radius(hs[i], a), (h - bottom) / span * 0.97f + 0.015f);
            }
            public float CapeRadius(float h, float a)
            {
                // t is 0 just above top (+0.008) and 1 at capeBot.
                float t = Mathf.InverseLerp(top + 0.008f, capeBot, h);
                // The first 18% eases from 0.84 r0 to 1.03 r0 along a sine, then grows linearly to
                // 1.16 r0; at t = 0.59 that gives 1.095 r0.
                float r = t < 0.18f
                    ? Mathf.Lerp(r0 * 0.84f, r0 * 1.03f, Mathf.Sin(t / 0.18f * Mathf.PI * 0.5f))
                    : Mathf.Lerp(r0 * 1.03f, r0 * 1.16f, (t - 0.18f) / 0.82f);
                float w = 0.5f + 0.5f * Mathf.Sin(9f * a + seed * 2.3f);
                // The ripple grows with t² up to 2.8%, plus a fixed 0.006 offset.
                return r * (1f + 0.028f * t * t * w) + 0.006f;
            }
            public Vector3 CapeVertex(int i, float a) => new Vector3(ch[i], CapeRadius(ch[i], a), Mathf.Lerp(0.82f, 0.62f, i / 7f));
            public Vector3 HemVertex(int i, float a) => new Vector3(lh[i], CapeRadius(capeBot, a) + 0.003f, i * 0.2f);
            public float CapeOuter(float h, float a) => CapeRadius(h, a) + 0.003f;
            /// <summary>
            /// Rings 1 and 2 stand 0.01 outside r0, the others 0.005.
            /// </summary>
            public Vector3 BeltVertex(int i, float a) => new Vector3(bh[i], r0 + (i == 1 || i == 2 ? 0.01f : 0.005f), i / 3f);
            public float OuterRadius(float h, float a)
            {
                float c = Mathf.Abs(Mathf.DeltaAngle(0f, a * Mathf.Rad2Deg)) * Mathf.Deg2Rad;
                // At angles of at least capeA from angle 0 the cape surface is used, otherwise the
                // body.
                return c >= capeA ? CapeRadius(h, a) : Radius(h, a);
            }
            public float HullRadius(float h, float a)
            {
                float r = Radius(h, a);
                float c = Mathf.Abs(Mathf.DeltaAngle(0f, a * Mathf.Rad2Deg)) * Mathf.Deg2Rad;
                // Takes the larger of body and cape, only within the cape's height band and
                // angular range, so the hull encloses both.
                if (h <= top + 0.008f && h >= capeBot && c >= capeA) r = Mathf.Max(r, CapeRadius(h, a));
                return r;
            }
        }

        // La capuche : un dôme ouvert sur le devant, qui retombe jusqu'au corps.
        sealed class Hood
        {
            public Vector3 e, c;
            public Func<float, float, float> outer;
            public float yb, seed;

            public Vector3 Point(int i, float a, float extra)
            {
                // The radii are the scaled half-axes in e plus a margin; extra pushes a layer
                // outward.
                float rx = e.x * 1.12f + 0.022f + extra;
                float ry = e.y * 1.08f + 0.028f + extra;
                float rz = e.z * 1.12f + 0.022f + extra;
                float off = Mathf.Abs(Mathf.DeltaAngle(0f, a * Mathf.Rad2Deg)) * Mathf.Deg2Rad;
                // back is 1 at off = π and falls as a Gaussian: at off = π - 0.837 it is about
                // 0.37.
                float back = Mathf.Exp(-(Mathf.PI - off) * (Mathf.PI - off) / 0.7f);
                if (i < 11)
                {
                    // s runs from 0 at the crown to π/2 at ring 10.
                    float s = i / 10f * Mathf.PI * 0.5f;
                    float sn = Mathf.Sin(s), cs = Mathf.Cos(s);
                    // The bulge peaks at s = π/4 and is scaled by back.
                    float bulge = 0.05f * back * Mathf.Sin(s * 2f);
                    Vector3 p = c + new Vector3((rx + bulge) * sn * Mathf.Sin(a), ry * cs, (rz + bulge) * sn * Mathf.Cos(a));
                    // f = (1 - s / (π/2))² is 1 at the crown and 0 at ring 10; it moves the crown
                    // back by 0.04 and up by 0.012.
                    float f = 1f - s / (Mathf.PI * 0.5f);
                    f *= f;
                    p.z -= 0.04f * f;
                    p.y += 0.012f * f;
                    // rim weights the edge near the opening angle of the ring, which sets the lip
                    // in z and down in y.
                    float rim = 1f - SS(0f, 0.6f, off - OpenAngle(i));
                    p.z += 0.028f * rim * SS(0.15f, 0.6f, s) * (1f - SS(1.1f, 1.57f, s));
                    p.y -= 0.01f * rim * (1f - SS(0.9f, 1.4f, s));
                    return p;
                }
                // Rings 11 to 19 form the skirt, with k from 1/9 up to 1 at ring 19.
                float k = (i - 11 + 1) / 9f;
                float l = SS(0f, 1f, k);
                // m is the outer surface radius at height yb, plus a small gap and extra.
                float m = outer(yb, a) + 0.005f + extra;
                float n = 1f + 0.05f * Mathf.Sin(Mathf.PI * k) * (0.5f + 0.5f * Mathf.Sin(8f * a + seed));
                // The radii and the center are blended toward m and the origin, so at k = 1 the
                // skirt lands on the outer surface.
                float wx = Mathf.Lerp(rx, m, l) * n;
                float wz = Mathf.Lerp(rz, m, l) * n;
                float cx = Mathf.Lerp(c.x, 0f, l);
                float cz = Mathf.Lerp(c.z, 0f, l);
                // y falls linearly from c.y to yb, with a sine bulge that is weaker at the back.
                float y = Mathf.Lerp(c.y, yb, k) + 0.02f * Mathf.Sin(Mathf.PI * k) * (1f - back * 0.5f);
                return new Vector3(cx + wx * Mathf.Sin(a), y, cz + wz * Mathf.Cos(a));
            }
            public (Vector3 P, Vector2 UV) Vertex(int i, int k)
            {
                float a = OpenAngle(i);
                // k from 0 to 48 sweeps from a to 2π - a, which leaves an opening of width 2a
                // around angle 0.
                float th = Mathf.Lerp(a, TwoPi - a, k / 48f);
                return (Point(i, th, 0f), new Vector2(th / TwoPi * 4f, Mathf.Lerp(ExTop, 0.78f, i / 19f)));
            }
        }

        // Le bord de l'ouverture de la capuche, d'un côté ou de l'autre.
        sealed class HoodFlap
        {
            public int side;
            public Hood hood;

            public (Vector3 P, Vector2 UV) Vertex(int i, int k)
            {
                // g is capped by 0.075 and by a itself; k takes steps of half g.
                float a = OpenAngle(i), g = Mathf.Min(0.075f, a);
                // Side 0 starts at the opening edge a and moves inward; side 1 mirrors it from 2π
                // - a: a = 0.5 and k = 2 give th = 0.575.
                float th = side == 0 ? a + k / 2f * g : TwoPi - a - k / 2f * g;
                // The 0.004 offset sets the flap just outside the hood shell.
                return (hood.Point(i, th, 0.004f), new Vector2(k / 2f, i / 19f));
            }
        }

        /// <summary>
        /// The slice data that BodyPoint reads: the radius, an optional outer function, the
        /// transform that positions the points, and the dimensions that supply the center.
        /// </summary>
        struct BodySlice { public float r; public Func<float, float, float> outer; public Transform body; public BodyDims d; }
        struct BodyDims { public Transform Host; public float Top, R, Cx, Cz, Bottom; }
        struct Tier { public float X0, X1, H, Z0, Z1; }
    }
}
