/*
 * Procedurally paints the surface textures: the painters fill caller-supplied albedo and height
 * arrays of w*h texels, row-major with y outer, and Glass and Char also fill an emission array.
 * All randomness comes from a permutation table built once from seed 1 and from an integer hash,
 * so the same arguments give the same pixels on every run. Most painters hand a per-material
 * lambda to Each or EachE, which samples texel centres in UV. The lambdas are built from gradient
 * noise, tiling fbm, Worley cells and distance helpers. Normal needs a filled height array, so it
 * runs after a painter. Glass makes two passes: it labels regions first, then draws lead lines
 * where labels change.
 */
using System;
using UnityEngine;

namespace NorteRix
{
    // The Chapel's surfaces, painted rather than imported.
    //
    // Every texel is computed from a deterministic seed: one function per material writes
    // albedo and height (and, where it glows, emission) from the same field, so colour and
    // relief cannot disagree. Normal maps are derived from the height field.
    //
    // Method: gradient noise and fbm for the grain, a cell structure (Worley) for anything
    // that should read as discrete, and distances to features in UV for joints and edges.
    internal static class ChapelPaint
    {
        private const int Outside = -1;
        /// <summary>
        /// Panel-space height of the great eye's centre, with y running 0..2. The saint's halo and
        /// the madonna's robe and tear streaks also use it as a cut-off, so moving it moves all
        /// three.
        /// </summary>
        private const float EyeY = 1.12f;
        private const float EyeR = 0.6f;
        private const float IrisR = 0.26f;

        /// <summary>
        /// Built once when the type initialises and then only read. The 512 entries let N index
        /// perm[ix + 1] + iy + 1 up to 511 without wrapping.
        /// </summary>
        static readonly int[] perm = BuildPerm();

        // Seed 1, Fisher-Yates drawn from System.Random, doubled to 512.
        static int[] BuildPerm()
        {
            var rng = new System.Random(1);
            int[] p = new int[256];
            for (int i = 0; i < 256; i++) p[i] = i;
            // Fisher-Yates from the top down. j is drawn from [0, i], so every position can swap
            // with itself or with any lower one, and the result is a permutation of 0..255.
            for (int i = 255; i > 0; i--) { int j = rng.Next(i + 1); int t = p[i]; p[i] = p[j]; p[j] = t; }
            int[] o = new int[512];
            // Entry i and entry i + 256 hold the same value. Sums of a table value and a lattice
            // index therefore read the same pattern as if they had wrapped at 256.
            for (int i = 0; i < 512; i++) o[i] = p[i & 255];
            return o;
        }

        /// <summary>
        /// Quintic fade 6t^5 - 15t^4 + 10t^3. It is 0 at t = 0 and 1 at t = 1, with zero first and
        /// second derivatives at both ends, so lattice cells join without visible creases. Worked:
        /// t = 0.5 gives 0.125 * (0.5 * (3 - 15) + 10) = 0.5.
        /// </summary>
        static float Fade5(float t) => t * t * t * (t * (t * 6f - 15f) + 10f);

        // 2D gradient from the low two bits only: the four diagonals.
        static float Grad(int h, float x, float y)
        {
            // The hash value selects a gradient and the return is its dot product with the offset
            // (x, y). For example, h = 6 gives 6 & 3 = 2, which returns x - y, the gradient (1,
            // -1).
            switch (h & 3)
            {
                case 0: return x + y;
                case 1: return -x + y;
                case 2: return x - y;
                default: return -x - y;
            }
        }

        // Gradient noise, in [0,1].
        static float N(float x, float y)
        {
            float fx = Mathf.Floor(x), fy = Mathf.Floor(y);
            // Masking with 255 in two's complement also maps negative cells into 0..255; for
            // example, -1 becomes 255. The pattern therefore repeats every 256 units in both
            // directions.
            int ix = (int)fx & 255, iy = (int)fy & 255;
            x -= fx; y -= fy;
            float u = Fade5(x), v = Fade5(y);
            // a and b are the hashed left and right columns. Adding iy, and iy + 1 through a + 1
            // and b + 1, picks the lower and upper corners for the second lookup.
            int a = perm[ix] + iy, b = perm[ix + 1] + iy;
            // x0 is the lower pair of corners and x1 the upper pair, each blended along x by the
            // faded u. The two results are then blended along y by v.
            float x0 = Grad(perm[a], x, y) + (Grad(perm[b], x - 1, y) - Grad(perm[a], x, y)) * u;
            float x1 = Grad(perm[a + 1], x, y - 1) + (Grad(perm[b + 1], x - 1, y - 1) - Grad(perm[a + 1], x, y - 1)) * u;
            float r = x0 + (x1 - x0) * v;
            // remap, then one clamp
            r = r * 0.5f + 0.5f;
            // Remaps roughly [-1, 1] to [0, 1]. The clamp catches the rare values the diagonal
            // gradients push past either end.
            return r < 0f ? 0f : (r > 1f ? 1f : r);
        }

        // Tiling noise: four offset copies blended across the unit square, so the texture
        // joins up in u and v.
        static float TN(float u, float v, float s, float sx = 0f, float sy = 0f)
        {
            // Only the fractional parts of u and v matter, so any UV tiles. Four copies of the
            // noise field, shifted by s, are blended bilinearly. At u near 1 the weight sits on
            // N(x - s), which equals the u = 0 sample N(sx), so the seam closes for any s. For
            // example, with s = 4 the input runs from sx to sx + 4 and meets itself.
            u -= Mathf.Floor(u); v -= Mathf.Floor(v);
            float x = u * s + sx, y = v * s + sy;
            return N(x, y) * (1 - u) * (1 - v) + N(x - s, y) * u * (1 - v)
                 + N(x, y - s) * (1 - u) * v + N(x - s, y - s) * u * v;
        }
        static float TF(float u, float v, float s, int oct, float seed = 0f)
        {
            float t = 0f, a = 0.5f, n = 0f;
            for (int i = 0; i < oct; i++)
            {
                // The per-octave offsets differ, so successive octaves do not line up on the same
                // lattice. s doubles and a halves per octave, which is ordinary fbm.
                t += a * TN(u, v, s, seed + i * 17.3f, seed * 0.7f + i * 9.1f);
                n += a; s *= 2f; a *= 0.5f;
            }
            // Divides by the summed weights to get the mean, then stretches contrast by 1.6 around
            // 0.5 and clamps. Worked: a mean of 0.6 becomes 0.66, and 0.85 becomes 1.06, clamped
            // to 1.
            return Mathf.Clamp01(0.5f + (t / n - 0.5f) * 1.6f);
        }

        // fbm, normalised by the octave weights.
        static float Fbm(float x, float y, int oct)
        {
            float v = 0f, a = 0.5f, n = 0f;
            for (int i = 0; i < oct; i++)
            {
                // Does not tile. The coordinate update (scale 2.03 plus an offset) moves each
                // octave off the previous lattice. Because N is in [0,1] and v is divided by the
                // weight sum, the result stays in [0,1].
                v += a * N(x, y);
                n += a;
                x = x * 2.03f + 17.1f; y = y * 2.03f + 9.7f;
                a *= 0.5f;
            }
            return v / n;
        }

        internal static float Hash(int a, int b)
        {
            unchecked
            {
                // unchecked makes the uint multiplies wrap mod 2^32 instead of throwing. Negative
                // ints keep their bit pattern through the cast, so negative cell indices hash too.
                uint h = (uint)a * 374761393u + (uint)b * 668265263u;
                h = (h ^ (h >> 13)) * 1274126177u;
                // Keeps the low 16 bits and divides by 65535, giving a value in [0, 1] with both
                // ends reachable. The same (a, b) gives the same value, which is how per-stone,
                // per-brick and per-cell choices stay fixed.
                return (float)((h ^ (h >> 16)) & 65535u) / 65535f;
            }
        }

        // Thin crack lines along the zero set of the tiling fbm: the value divided by its
        // gradient approximates the distance to the line, and w is the line's width in UV.
        static float Crack(float u, float v, float s, int oct, float seed, float w)
        {
            float n = TF(u, v, s, oct, seed) - 0.5f;
            // Forward differences with a UV step of 0.0015 estimate the gradient of the centred
            // field. Each call costs two more full TF evaluations.
            float gu = (TF(u + 0.0015f, v, s, oct, seed) - 0.5f - n) / 0.0015f;
            float gv = (TF(u, v + 0.0015f, s, oct, seed) - 0.5f - n) / 0.0015f;
            // First-order distance to the zero contour: |n| divided by the gradient length. The
            // 1e-3 keeps flat spots from dividing by zero and pushes them away from the line.
            float dist = Mathf.Abs(n) / (Mathf.Sqrt(gu * gu + gv * gv) + 1e-3f);
            // The mask is 1 within 0.4w of the contour and fades to 0 at w. Worked with w =
            // 0.0028: dist 0.001 gives 1. Dist 0.002 gives t = 0.524, smoothstep 0.536, so the
            // mask is about 0.46.
            return 1f - SS(w * 0.4f, w, dist);
        }

        static float SS(float a, float b, float x)
        {
            // Smoothstep. b below a is allowed and gives a falling ramp, which the painters use
            // for 'one below, zero above' masks. a equal to b divides by zero.
            float t = Mathf.Clamp01((x - a) / (b - a));
            return t * t * (3f - 2f * t);
        }
        /// <summary>
        /// Fractional part in [0,1), also for negatives: Frac(-0.25) is 0.75. The painters rely on
        /// this to wrap shifted coordinates.
        /// </summary>
        static float Frac(float x) => x - Mathf.Floor(x);
        static Color C(float r, float g, float b) => new Color(r, g, b, 1f);
        /// <summary>
        /// Scales colour only and leaves alpha as it was.
        /// </summary>
        static Color Mul(Color c, float k) => new Color(c.r * k, c.g * k, c.b * k, c.a);

        // --- writer --------------------------------------------------------------

        static void Each(int w, int h, Color[] alb, float[] hgt, Func<float, float, (Color, float)> f)
        {
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    // Samples texel centres, so u and v stay strictly inside (0,1). With w = 4,
                    // for example, u is 0.125, 0.375, 0.625 and 0.875. The callback's alpha is
                    // discarded. Both arrays must hold at least w*h entries.
                    var (cc, hh) = f((x + 0.5f) / w, (y + 0.5f) / h);
                    cc.a = 1f;
                    alb[y * w + x] = cc;
                    hgt[y * w + x] = hh;
                }
        }

        // Tangent-space normal map from a height field, by central differences scaled by k.
        // With wrap the edges sample across the seam; without, they clamp.
        internal static Color[] Normal(int w, int h, float[] hgt, float k, bool wrap = true)
        {
            var nrm = new Color[w * h];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    // With wrap, the left neighbour of column 0 is column w-1, which matches the
                    // tiling textures. Without wrap, the edge texel is reused, so edge slopes are
                    // one-sided and halved.
                    int xl = wrap ? (x - 1 + w) % w : Mathf.Max(0, x - 1);
                    int xr = wrap ? (x + 1) % w : Mathf.Min(w - 1, x + 1);
                    int yd = wrap ? (y - 1 + h) % h : Mathf.Max(0, y - 1);
                    int yu = wrap ? (y + 1) % h : Mathf.Min(h - 1, y + 1);
                    // The difference spans two texels. For the same field, finer resolution gives
                    // smaller steps, so k has to scale with w and h to keep the same apparent
                    // relief.
                    float dx = (hgt[y * w + xr] - hgt[y * w + xl]) * k;
                    float dy = (hgt[yu * w + x] - hgt[yd * w + x]) * k;
                    float len = Mathf.Sqrt(dx * dx + dy * dy + 1f);
                    // Packs the unit vector (-dx, -dy, 1)/len into [0,1]. A flat area gives (0.5,
                    // 0.5, 1). dx = 1 gives len = sqrt 2 and red 0.5 - 0.354 = 0.146. Rising
                    // height to the right therefore leans the normal toward negative x.
                    nrm[y * w + x] = new Color(0.5f - 0.5f * dx / len, 0.5f - 0.5f * dy / len, 0.5f + 0.5f / len, 1f);
                }
            return nrm;
        }

        // Flagstones: two courses, each split once at a staggered joint, with worn edges,
        // dirt, pale flecks and the odd crack.
        internal static void Flag(int w, int h, Color[] alb, float[] hgt)
        {
            Each(w, h, alb, hgt, (u, v) =>
            {
                bool upper = !(v < 0.5f);
                // Each course is half the texture tall, so lv is the local 0..1 height within the
                // current course.
                float lv = upper ? v * 2f - 1f : v * 2f;
                float start = upper ? 0.17f : 0.43f;
                float split = upper ? 0.71f : 0.96f;
                // su measures u from this course's first joint. The first stone spans sp of the
                // course width and the second spans the rest, wrapping across u = 0. Worked for
                // the upper course: start 0.17 and split 0.71 give sp = 0.54, so one stone runs
                // from u 0.17 to 0.71 and the other from 0.71 round to 0.17.
                float su = Frac(u - start);
                float sp = Frac(split - start);
                // Stone ids are 0 and 1 in the lower course and 2 and 3 in the upper. They seed
                // every per-stone hash below.
                int stone = (upper ? 1 : 0) * 2 + (su < sp ? 0 : 1);
                float lu = su < sp ? su / sp : (su - sp) / (1f - sp);
                float width = su < sp ? sp : 1f - sp;
                // Multiplying by the stone width and the course height (0.5) turns local fractions
                // back into UV. This keeps joints the same width on narrow and wide stones.
                float du = Mathf.Min(lu, 1f - lu) * width;
                float dv = Mathf.Min(lv, 1f - lv) * 0.5f;
                // Noise of about plus or minus 0.009 roughens the joint line. face then rises from
                // 0 at an edge distance of 0.004 to 1 at 0.022, which sinks the joints in height.
                float edge = Mathf.Min(du, dv) + (TF(u, v, 22f, 3, 4f) - 0.5f) * 0.018f;
                float face = SS(0.004f, 0.022f, edge);
                // Gives each stone its own slight slope along and across it, so neighbouring
                // stones sit at different angles.
                float tilt = (Hash(stone, 1) - 0.5f) * 0.25f * (lu - 0.5f) + (Hash(stone, 2) - 0.5f) * 0.2f * (lv - 0.5f);
                float body = TF(u, v, 9f, 5, stone * 3.1f);
                float pit = TF(u, v, 60f, 2, 7f);
                // Pits cut in only where the fine noise exceeds 0.72. The deepest cut is (1 -
                // 0.72) * 0.6 = 0.168.
                float hh = face * (0.62f + tilt + body * 0.14f) - (pit > 0.72f ? (pit - 0.72f) * 0.6f : 0f);
                // Only stones whose hash exceeds 0.55 can crack, and only away from joints. A
                // low-frequency gate then limits the crack to part of the stone.
                float crack = Hash(stone, 5) > 0.55f && edge > 0.02f
                    ? Crack(u, v, 2.4f, 4, 11f + stone, 0.0028f) * SS(0.45f, 0.6f, TF(u, v, 2f, 2, 13f + stone))
                    : 0f;
                bool cracked = crack > 0.05f;
                if (cracked) hh -= 0.22f * crack;
                Color dark = Color.Lerp(C(0.25f, 0.23f, 0.21f), C(0.31f, 0.28f, 0.24f), Hash(stone, 3));
                Color light = Color.Lerp(C(0.46f, 0.43f, 0.39f), C(0.52f, 0.47f, 0.40f), Hash(stone, 4));
                Color c = Color.Lerp(dark, light, body);
                c = Mul(c, 0.86f + 0.22f * TF(u, v, 40f, 2, 2f));
                // Wear brightens the interior, away from the joints, by up to 1.25 times, in noisy
                // patches. Grime does the opposite in the 0.05 band next to the joints.
                float wear = SS(0.03f, 0.16f, edge) * TF(u, v, 4f, 3, 21f);
                c = Color.Lerp(c, Mul(c, 1.25f), wear * 0.6f);
                float grime = 1f - SS(0f, 0.05f, edge);
                c = Color.Lerp(c, C(0.07f, 0.055f, 0.04f), grime * 0.75f);
                // Below 30% face, meaning deep in the joint, colour falls toward near-black in
                // step with face.
                if (face < 0.3f) c = Color.Lerp(C(0.05f, 0.04f, 0.03f), c, face);
                if (cracked) c = Color.Lerp(c, C(0.05f, 0.04f, 0.03f), crack * 0.8f);
                float dirt = TF(u, v, 5f, 3, 33f);
                if (dirt > 0.68f) c = Color.Lerp(c, C(0.12f, 0.10f, 0.08f), (dirt - 0.68f) * 2.2f);
                float fleck = TF(u, v, 30f, 2, 41f);
                float patch = TF(u, v, 3f, 2, 47f);
                // Pale flecks need fine noise, a coarse patch mask and distance from a joint all
                // at once. This keeps them rare and off the joints, and they stand slightly proud.
                if (fleck > 0.86f && patch > 0.62f && edge > 0.04f)
                {
                    c = Color.Lerp(c, C(0.72f, 0.68f, 0.56f), 0.7f);
                    hh += 0.05f;
                }
                return (c, hh);
            });
        }

        // Lime plaster: warm mottling, run-down stains, soot, and two scales of cracks.
        internal static void Plaster(int w, int h, Color[] alb, float[] hgt)
        {
            Each(w, h, alb, hgt, (u, v) =>
            {
                float n = TF(u, v, 6f, 5, 1f);
                // Height is a base of 0.6, large-scale mottling and a little fine texture. Crack
                // depth is subtracted later.
                float hh = 0.6f + n * 0.12f + TF(u, v, 34f, 2, 5f) * 0.03f;
                Color c = Color.Lerp(C(0.47f, 0.41f, 0.32f), C(0.68f, 0.6f, 0.47f), n);
                c = Mul(c, 0.93f + 0.1f * TF(u, v, 50f, 2, 9f));
                // Compressing v by 0.15 stretches the noise along v, so the stains read as runs.
                float streak = TF(u, v * 0.15f, 28f, 2, 13f);
                float stain = SS(0.55f, 0.8f, streak) * SS(0.35f, 0.7f, TF(u, v, 2f, 3, 17f));
                c = Color.Lerp(c, C(0.38f, 0.32f, 0.22f), stain * 0.55f);
                float soot = SS(0.6f, 0.85f, TF(u, v, 1.5f, 3, 29f));
                c = Color.Lerp(c, C(0.16f, 0.13f, 0.10f), soot * 0.45f);
                // Two crack networks at different scales and widths. Each is gated by its own
                // low-frequency noise so cracks appear only in patches; the stronger of the two
                // wins.
                float crack = Mathf.Max(
                    Crack(u, v, 1.7f, 5, 41f, 0.0024f) * SS(0.5f, 0.62f, TF(u, v, 1.5f, 2, 45f)),
                    Crack(u, v, 4f, 4, 43f, 0.0016f) * SS(0.62f, 0.72f, TF(u, v, 2f, 2, 47f)));
                if (crack > 0.01f)
                {
                    hh -= 0.25f * crack;
                    c = Color.Lerp(c, C(0.12f, 0.10f, 0.08f), crack * 0.85f);
                }
                return (c, hh);
            });
        }

        // A ragged hole knocked through plaster into brick: the brick inside, a pale broken
        // lip round it, and a fading dust halo outside that carries the alpha.
        internal static void BrickHole(int seed, int w, int h, Color[] alb, float[] hgt)
        {
            // The seed shifts the noise lookups and drives the hashes, so different seeds give
            // different hole outlines and brick layouts. BrickHole fills its texels itself rather
            // than through Each because it sets its own alpha.
            float ox = seed * 13.7f + 3.1f;
            float oy = seed * 7.3f + 11.9f;
            float squash = 0.75f + Hash(seed, 1) * 0.5f;
            float scale = 2.4f + Hash(seed, 2) * 1.2f;
            float shift = Hash(seed, 3);
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    // Maps texel centres to (-1, 1) with the origin at the texture centre.
                    float px = (x + 0.5f) / w * 2f - 1f;
                    float py = (y + 0.5f) / h * 2f - 1f;
                    float ang = Mathf.Atan2(py, px);
                    // squash is in [0.75, 1.25] and multiplies x and divides y, so the hole is an
                    // ellipse whose axis ratio varies with the seed.
                    float r = Mathf.Sqrt(px * px * squash + py * py / squash);
                    float s = Mathf.Sin(ang);
                    // sin of the angle plus pi/2 is the cosine. Feeding (sin, cos) to the noise
                    // samples it on a closed circle, so the ragged rim has no seam at plus or
                    // minus pi.
                    float co = Mathf.Sin(ang + 1.5708f);
                    float rim = 0.5f + 0.2f * (Fbm(s * 1.3f + ox, co * 1.3f + oy, 3) - 0.5f) * 2.2f
                              + 0.06f * (Fbm(s * 6f + oy, co * 6f + ox, 2) - 0.5f) * 2f;
                    // The pale lip adds 0.05 to 0.09 beyond the rim, varying round the hole.
                    float lip = rim + 0.05f + 0.04f * Fbm(s * 4f + ox * 2f, co * 4f, 2);
                    Color c;
                    float hh, alpha;
                    if (r < rim)
                    {
                        float bu = (px + 1f) * scale;
                        // The extra factor of 2.7 on v makes bricks 2.7 times wider than tall. The
                        // seed shift moves the courses vertically.
                        float bv = (py + 1f) * scale * 2.7f + shift;
                        float row = Mathf.Floor(bv);
                        // Odd rows shift half a brick for running bond. bv is not negative here,
                        // so row % 2 is 0 or 1.
                        float fu = Frac(bu + row % 2f * 0.5f);
                        float fv = Frac(bv);
                        // The horizontal distance is scaled by 2.7 to match the brick aspect, so
                        // mortar lines come out about the same width in both directions.
                        float joint = Mathf.Min(Mathf.Min(fu, 1f - fu) * 2.7f, Mathf.Min(fv, 1f - fv));
                        int brick = (int)Mathf.Floor(bu + row % 2f * 0.5f) * 31 + (int)row + seed * 101;
                        Color bc = Color.Lerp(C(0.30f, 0.12f, 0.08f), C(0.52f, 0.25f, 0.15f), Hash(brick, 1))
                                 * (0.8f + 0.35f * Fbm(px * 20f + ox, py * 20f, 2));
                        // About 18% of bricks (hash above 0.82) are darker. The same test later
                        // sinks them in height.
                        if (Hash(brick, 4) > 0.82f) bc = Mul(bc, 0.55f);
                        float face = SS(0.05f, 0.14f, joint);
                        c = Color.Lerp(C(0.40f, 0.36f, 0.30f), bc, face);
                        hh = 0.15f + face * 0.15f + (Hash(brick, 4) > 0.82f ? -0.08f : 0f);
                        float depth = rim - r;
                        // Shading darkens the brick just inside the rim. Where py is positive the
                        // dark band widens by up to 0.1, so one side of the hole reads deeper.
                        float shade = SS(0f, 0.12f + Mathf.Max(0f, py) * 0.1f, depth);
                        c = Color.Lerp(C(0.06f, 0.045f, 0.035f), c, 0.25f + 0.75f * shade);
                        c.a = 1f;
                        alpha = 1f;
                    }
                    else if (r < lip)
                    {
                        float t = (r - rim) / (lip - rim);
                        c = Color.Lerp(C(0.78f, 0.72f, 0.6f), C(0.6f, 0.53f, 0.42f), t);
                        hh = 0.75f - t * 0.1f;
                        alpha = 1f;
                    }
                    else
                    {
                        // Past the lip, t runs from 0 to 1 across 0.22 of radius. The dust alpha
                        // starts at most 0.45, varies with noise and reaches 0 at t = 1.
                        float t = (r - lip) / 0.22f;
                        alpha = Mathf.Clamp01(1f - t) * 0.45f * (0.6f + 0.4f * Fbm(px * 9f + ox, py * 9f + oy, 2));
                        // In the first 8% of t, alpha is lifted toward 1 so the halo meets the lip
                        // with no gap. Worked: t = 0.04 gives at least 0.5, above the at most 0.45
                        // from the fade.
                        if (t < 0.08f) alpha = Mathf.Max(alpha, 1f - t / 0.08f);
                        c = C(0.2f, 0.16f, 0.11f);
                        hh = 0.6f;
                    }
                    c.a = Mathf.Clamp01(alpha);
                    alb[y * w + x] = c;
                    hgt[y * w + x] = hh;
                }
        }

        // Floor planks running along v, two staggered lengths per board, with rings, grain,
        // knots, sunken joints and optionally two nail heads at the board ends.
        internal static Painter Planks(Color dark, Color light, int boards, float seed, bool nails)
        {
            // Returns a Painter closure that captures the colours, board count, seed and nails
            // flag, so one set of settings can be passed around and applied later to any size.
            return (w, h, alb, hgt) => Each(w, h, alb, hgt, (u, v) =>
            {
                float bu = u * boards;
                int board = (int)Mathf.Floor(bu);
                float fu = bu - board;
                // Each board gets its own joint offset along v, which staggers the plank ends
                // between neighbours.
                float offset = Hash(board, 7 + (int)seed);
                // Shifting v by the offset splits each board into two planks, before and after
                // 0.5. plank numbers them 2*board and 2*board + 1.
                bool second = Frac(v - offset) > 0.5f;
                int plank = board * 2 + (second ? 1 : 0);
                float fv = Frac(v - offset);
                float warp = TF(u, v, 2f, 3, seed + plank) * 0.32f + TF(u, v, 7f, 2, seed + plank + 3f) * 0.05f;
                // About 5.5 ring bands across each board, warped by noise and phase-shifted per
                // plank. late marks the dark latewood part of each band.
                float ring = Frac(fu * 5.5f + warp * 6f + Hash(plank, 2) * 5f);
                float late = SS(0.75f, 0.95f, ring);
                float grain = TF(u * 0.2f + plank * 0.37f, v, 90f, 2, seed + 3f);
                float ku = 0.3f + Hash(plank, 3) * 0.4f;
                float kv = Hash(plank, 4);
                // The knot centre sits in the middle 40% of the board's width, at a hashed v. ky
                // wraps into [-0.5, 0.5) so a knot near v = 0 continues across the seam.
                float kx = (fu - ku) * 2.5f;
                float ky = Frac(v - kv + 0.5f) - 0.5f;
                // Weighting ky by 3 (9 under the root) makes knots about 1.2 times as long across
                // the board as along it. Only planks whose hash exceeds 0.45 get one.
                float kd = Mathf.Sqrt(kx * kx + ky * ky * 9f);
                float knot = Hash(plank, 5) > 0.45f ? 1f - SS(0.05f, 0.16f, kd) : 0f;
                float tone = Mathf.Clamp01(0.55f + grain * 0.3f - late * 0.45f - knot * 0.6f);
                Color c = Color.Lerp(dark, light, tone);
                c = Mul(c, 0.85f + 0.3f * Hash(plank, 6));
                // Distance to the board side in UV. Folding fv by 2 puts the ends at both plank
                // joints, fv = 0 and 0.5. end is the distance to the nearer one in v.
                float side = Mathf.Min(fu, 1f - fu) * (1f / boards);
                float half = Frac(fv * 2f);
                float end = Mathf.Min(half, 1f - half) * 0.5f;
                // gap is 0 in the joints and 1 once the texel is 0.012 from a side and 0.006 from
                // an end. It drives both the sunk height and the darkening toward a quarter of the
                // dark colour.
                float gap = SS(0f, 0.012f, side) * SS(0f, 0.006f, end);
                float hh = gap * (0.6f + late * 0.04f - knot * 0.05f + (grain - 0.5f) * 0.04f);
                c = Color.Lerp(Mul(dark, 0.25f), c, 0.3f + 0.7f * gap);
                if (nails)
                {
                    for (int nb = 0; nb < 2; nb++)
                    {
                        // The two nails sit at 22% and 78% of the board's width and at v = 0.37 on
                        // every board, where Frac(v + 0.13) is 0.5. The factor 8/boards keeps
                        // their width fixed in UV whatever the board count.
                        float nx = (fu - (nb == 0 ? 0.22f : 0.78f)) * (1f / boards) * 8f;
                        float ny = (Frac(v + 0.13f) - 0.5f) * 1.2f;
                        // Within 0.05 is the domed head, rising up to 0.1 above 0.68. From 0.05 to
                        // 0.09 is a rust tint over the wood.
                        float d = Mathf.Sqrt(nx * nx + ny * ny * 64f);
                        if (d < 0.05f)
                        {
                            c = Color.Lerp(C(0.05f, 0.045f, 0.04f), C(0.30f, 0.14f, 0.06f), TF(u, v, 70f, 1, 3f));
                            hh = 0.68f + (0.05f - d) * 2f;
                        }
                        else if (d < 0.09f) c = Color.Lerp(c, C(0.25f, 0.10f, 0.04f), 0.35f);
                    }
                }
                return (c, hh);
            });
        }

        // Dark raised-and-fielded wooden panel: a flat frame, a sunken fillet, a bevel rising
        // to the field, with the grain turned to follow each frame member.
        internal static void Panel(int w, int h, Color[] alb, float[] hgt)
        {
            Each(w, h, alb, hgt, (u, v) =>
            {
                float du = Mathf.Min(u, 1f - u);
                // Stretching v distances by 1.1 makes the rails slightly narrower in UV than the
                // stiles.
                float dv = Mathf.Min(v, 1f - v) * 1.1f;
                float d = Mathf.Min(du, dv);
                bool side = du < dv;
                float hh, shade;
                // The profile by distance from the nearest edge: frame up to 0.1 at height 0.8, a
                // dark fillet to 0.115 at 0.45, then a bevel up to 0.19, then the flat field.
                if (d < 0.1f) { hh = 0.8f; shade = 1f; }
                else if (d < 0.115f) { hh = 0.45f; shade = 0.55f; }
                else if (d < 0.19f)
                {
                    // Across the bevel t runs 0..1, so height rises from 0.45 to 0.85. Worked: d =
                    // 0.1525 gives t = 0.5, height 0.65 and shade 0.9.
                    float t = (d - 0.115f) / 0.075f;
                    hh = 0.45f + t * 0.4f;
                    shade = 0.85f + t * 0.1f;
                }
                else
                {
                    hh = 0.86f + TF(u, v, 6f, 2, 3f) * 0.02f;
                    shade = 1.05f;
                }
                // Stiles, where du < dv, and the field keep (u, v), so the rings run along v.
                // Rails swap the axes so their rings run along u, following the member.
                float gu = side || d >= 0.19f ? u : v;
                float gv = side || d >= 0.19f ? v : u;
                float warp = TF(gu, gv, 2f, 3, 5f) * 0.3f + TF(gu, gv, 6f, 2, 8f) * 0.04f;
                float late = SS(0.7f, 0.95f, Frac(gu * 14f + warp * 9f));
                float grain = TF(gu, gv, 70f, 2, 7f);
                Color c = Color.Lerp(C(0.09f, 0.05f, 0.03f), C(0.27f, 0.155f, 0.085f),
                                     Mathf.Clamp01(0.55f + grain * 0.35f - late * 0.4f));
                c = Mul(c, shade);
                // A thin highlight just inside the frame's inner edge, followed by a pale tint
                // over the fillet band.
                if (d > 0.095f && d < 0.1f) c = Mul(c, 1.35f);
                if (d >= 0.1f && d < 0.118f) c = Color.Lerp(c, C(0.2f, 0.18f, 0.15f), 0.25f);
                float scuff = TF(u, v, 25f, 2, 9f);
                // Scuffs only in the quarter below v = 0.25, where the noise passes close to 0.5.
                // That leaves thin contour-line marks.
                if (v < 0.25f && Mathf.Abs(scuff - 0.5f) < 0.01f) c = Mul(c, 0.6f);
                return (c, hh);
            });
        }

        // Coursed ashlar: four courses of two blocks, running bond, tooled faces, pale bloom
        // under each joint and damp patches.
        internal static void Stone(int w, int h, Color[] alb, float[] hgt)
        {
            Each(w, h, alb, hgt, (u, v) =>
            {
                float rv = v * 4f;
                float row = Mathf.Floor(rv);
                // Four courses in v and two blocks per course in u. Odd courses shift half a
                // block. block gives each block its own hash seed.
                float ru = u * 2f + row % 2f * 0.5f;
                float fu = Frac(ru);
                float fv = Frac(rv);
                int block = (int)Mathf.Floor(ru) * 13 + (int)row;
                // Scaling by block width (0.5) and course height (0.25) puts the joint distance in
                // UV, so head and bed joints come out the same width.
                float joint = Mathf.Min(Mathf.Min(fu, 1f - fu) * 0.5f, Mathf.Min(fv, 1f - fv) * 0.25f);
                joint += (TF(u, v, 18f, 3, 3f) - 0.5f) * 0.01f;
                float face = SS(0.006f, 0.02f, joint);
                float n = TF(u, v, 8f, 4, block * 1.3f);
                // Diagonal tooling at 22 lines per unit of the blended coordinate, bent by the
                // block's noise. The lowest 15% of each period is the groove, sunk and darkened.
                float tool = Frac((u * 2f + v * 4f) * 22f + n * 2f);
                float hh = face * (0.6f + n * 0.12f + (tool < 0.15f ? -0.02f : 0f) + (Hash(block, 1) - 0.5f) * 0.06f);
                Color c = Color.Lerp(C(0.34f, 0.31f, 0.27f), C(0.56f, 0.52f, 0.46f), n);
                c = Mul(c, 0.8f + 0.3f * Hash(block, 2));
                if (tool < 0.15f) c = Mul(c, 0.92f);
                c = Color.Lerp(C(0.1f, 0.09f, 0.08f), c, 0.25f + 0.75f * face);
                // The bloom is strongest at fv = 0, the bed joint on the low-v side of each
                // course, and falls to zero at the next joint.
                float bloom = SS(0.65f, 0.85f, TF(u, v, 4f, 3, 19f)) * (1f - Frac(rv));
                c = Color.Lerp(c, C(0.7f, 0.68f, 0.62f), bloom * 0.35f);
                float damp = SS(0.55f, 0.9f, TF(u, v, 2f, 3, 23f));
                c = Color.Lerp(c, C(0.12f, 0.1f, 0.09f), damp * 0.4f);
                return (c, hh);
            });
        }

        // Slate roof: eight rows of round-ended tiles, staggered, each overlapping the row
        // below, with moss in patches.
        internal static void Shingle(int w, int h, Color[] alb, float[] hgt)
        {
            Each(w, h, alb, hgt, (u, v) =>
            {
                float rv = v * 8f;
                float row = Mathf.Floor(rv);
                // Eight rows and six tiles per row, staggered by half a tile. cu is the offset
                // from the tile centre, in -0.5..0.5.
                float ru = u * 6f + row % 2f * 0.5f;
                float cu = Frac(ru) - 0.5f;
                float fv = Frac(rv);
                // The curve is 0 at the tile centre and 0.32 at its sides: 0.32 minus 0.64 times a
                // semicircle of radius 0.5. Texels below it (over < 0) lie past this tile's
                // rounded end and show the tile beneath.
                float over = fv - (0.32f - Mathf.Sqrt(Mathf.Max(0f, 0.25f - cu * cu)) * 0.64f);
                int tile = (int)Mathf.Floor(ru) * 7 + (int)row;
                float hh = 0.35f + fv * 0.4f;
                Color c = Color.Lerp(C(0.07f, 0.075f, 0.085f), C(0.2f, 0.2f, 0.22f),
                                     Hash(tile, 1) * 0.7f + TF(u, v, 30f, 2, 3f) * 0.3f);
                if (over < 0f)
                {
                    hh = 0.35f + (fv + 1f) * 0.4f - 0.4f;
                    // Below the curve, the shade climbs from 0.45 at the curve to 0.9 by 0.15
                    // away. Above it, the shade rises from 0.65 over 0.6 of fv.
                    c = Mul(c, 0.45f + 0.45f * SS(0f, 0.15f, -over));
                }
                else
                {
                    c = Mul(c, 0.65f + 0.45f * SS(0f, 0.6f, over));
                }
                // A dark outline within 0.025 of the curve, and dark, lower gaps where |cu|
                // exceeds 0.485, between side-by-side tiles.
                if (Mathf.Abs(over) < 0.025f) c = Mul(c, 0.5f);
                if (Mathf.Abs(cu) > 0.485f)
                {
                    c = Mul(c, 0.4f);
                    hh -= 0.1f;
                }
                float moss = SS(0.7f, 0.85f, TF(u, v, 7f, 3, 31f));
                c = Color.Lerp(c, C(0.32f, 0.34f, 0.2f), moss * 0.6f);
                return (c, hh);
            });
        }

        // Red runner: plain border, a gold rope band, a dark fillet, then a diamond lattice
        // with a gold cross in the middle of each repeat.
        internal static void Carpet(int w, int h, Color[] alb, float[] hgt)
        {
            Each(w, h, alb, hgt, (u, v) =>
            {
                float nap = TF(u, v, 60f, 2, 3f);
                float wear = TF(u, v, 3f, 3, 9f);
                Color c = Color.Lerp(C(0.3f, 0.02f, 0.03f), C(0.5f, 0.05f, 0.06f), nap * 0.5f + wear * 0.5f);
                float hh = 0.5f + nap * 0.06f;
                // Distance to the nearer long edge of the runner, in u. The bands are chosen by
                // it, outermost first.
                float e = Mathf.Min(u, 1f - u);
                if (e < 0.03f)
                {
                    c = C(0.2f, 0.01f, 0.02f);
                    hh = 0.45f;
                }
                else if (e < 0.11f)
                {
                    // The stripes slope one way on the left band and the other way on the right,
                    // so the two rope borders mirror. 24 twists per unit of v.
                    float f = Frac(v * 24f + (e - 0.07f) * 12f * (u < 0.5f ? 1f : -1f));
                    c = Color.Lerp(C(0.55f, 0.36f, 0.1f), C(0.92f, 0.72f, 0.3f), SS(0.1f, 0.5f, f) * SS(0.95f, 0.6f, f));
                    hh = 0.62f + 0.06f * Mathf.Sin(f * Mathf.PI);
                }
                else if (e < 0.125f)
                {
                    c = C(0.12f, 0.01f, 0.01f);
                    hh = 0.46f;
                }
                else
                {
                    // Two diagonal families at four repeats per unit. The sum of their centred
                    // fractional distances equals 0.5 along the diamond outlines, and within 0.03
                    // of it a sunk dark groove is drawn.
                    if (Mathf.Abs(Mathf.Abs(Frac((u - 0.5f) * 4f + v * 4f) - 0.5f)
                                + Mathf.Abs(Frac((u - 0.5f) * 4f - v * 4f) - 0.5f) - 0.5f) < 0.03f)
                    {
                        c = Mul(c, 0.7f);
                        hh -= 0.05f;
                    }
                    float cx = Mathf.Abs(u - 0.5f);
                    float cy = Frac(v) - 0.5f;
                    // One gold cross, centred across u at 0.5 with its vertical bar spanning v
                    // 0.33 to 0.67. The cross arm is 0.2 wide, offset 0.06 above the centre.
                    if ((cx < 0.025f && Mathf.Abs(cy) < 0.17f) || (Mathf.Abs(cy - 0.06f) < 0.025f && cx < 0.1f))
                    {
                        c = C(0.88f, 0.68f, 0.26f);
                        hh = 0.62f;
                    }
                }
                // Worn patches, where the coarse wear noise is high, darken toward brown across
                // every band.
                c = Color.Lerp(c, C(0.18f, 0.12f, 0.1f), SS(0.6f, 0.85f, wear) * 0.35f);
                return (c, hh);
            });
        }

        // Hammered iron: a 10x10 wrapping grid of dimples, with rust in patches.
        internal static void Iron(int w, int h, Color[] alb, float[] hgt)
        {
            Each(w, h, alb, hgt, (u, v) =>
            {
                // 9 is above any squared distance the 3x3 search can produce, which is at most 8.
                float best = 9f;
                float px = u * 10f;
                float py = v * 10f;
                int cx = (int)Mathf.Floor(px);
                int cy = (int)Mathf.Floor(py);
                for (int di = -1; di <= 1; di++)
                    for (int dj = -1; dj <= 1; dj++)
                    {
                        int i = cx + di;
                        int j = cy + dj;
                        // Wrapping the cell index with (i + 10) % 10 makes the neighbour cells -1
                        // and 10 reuse the jitter of cells 9 and 0. Feature points lie anywhere in
                        // their cell, and the dimples tile.
                        float fx = i + Hash((i + 10) % 10, (j + 10) % 10);
                        float fy = j + Hash((i + 10) % 10 + 50, (j + 10) % 10);
                        float d2 = (px - fx) * (px - fx) + (py - fy) * (py - fy);
                        if (d2 < best) best = d2;
                    }
                float f1 = Mathf.Sqrt(best);
                // Height is lowest at each feature point and rises with distance, which forms the
                // dimples. Rust is weighted by (1 - f1), so it gathers in their bottoms.
                float hh = 0.5f + f1 * 0.25f;
                Color c = Color.Lerp(C(0.05f, 0.048f, 0.045f), C(0.16f, 0.15f, 0.14f), f1 * 0.8f + TF(u, v, 30f, 2, 2f) * 0.2f);
                float rust = SS(0.62f, 0.8f, TF(u, v, 5f, 3, 9f)) * (1f - f1);
                return (Color.Lerp(c, C(0.3f, 0.13f, 0.05f), rust * 0.8f), hh);
            });
        }

        // Gilding: mottled gold, greenish tarnish in patches, fine bright burnish lines.
        internal static void Gilt(int w, int h, Color[] alb, float[] hgt)
        {
            Each(w, h, alb, hgt, (u, v) =>
            {
                float n = TF(u, v, 6f, 4, 3f);
                Color c = Color.Lerp(C(0.55f, 0.38f, 0.14f), C(0.92f, 0.72f, 0.36f), n);
                float tarnish = SS(0.6f, 0.8f, TF(u, v, 4f, 3, 7f));
                c = Color.Lerp(c, C(0.2f, 0.26f, 0.18f), tarnish * 0.5f);
                // Burnish lines cover the lowest 4% of each of 40 periods along a slanted,
                // noise-bent coordinate.
                if (Frac((u * 3f + v * 1.3f + TF(u, v, 2f, 2, 1f)) * 40f) < 0.04f) c = Mul(c, 1.15f);
                return (c, 0.5f + n * 0.1f - tarnish * 0.06f);
            });
        }

        /// <summary>
        /// Signature of the basic painters, so they can be passed as method groups. Planks returns
        /// one.
        /// </summary>
        internal delegate void Painter(int w, int h, Color[] alb, float[] hgt);
        /// <summary>
        /// Same shape with an extra emission array, matching Char.
        /// </summary>
        internal delegate void PainterE(int w, int h, Color[] alb, float[] hgt, Color[] emi);

        // Every painted panel has straight sides (-0.86..0.86 in x) and a pointed arch above;
        // everything outside that body is the stonework around it.
        static bool InOgive(float x, float y, out float margin)
        {
            // Panel space: x in (-1, 1), y in (0, 2). margin is the smallest distance-like value
            // to the sides at |x| = 0.86, the bottom and, higher up, the arch.
            float ax = Mathf.Abs(x);
            margin = Mathf.Min(0.86f - ax, y);
            if (y > 1.35f)
            {
                // Above 1.35, each half is bounded by an arc of radius 1.42 centred 0.55 past the
                // opposite side, with y scaled by 1.1. The two arcs cross in a point. At y = 1.35
                // and |x| = 0.86 the margin is 0.01, so the arc meets the sides.
                float cx = ax + 0.55f, cy = (y - 1.35f) * 1.1f;
                margin = Mathf.Min(margin, 1.42f - Mathf.Sqrt(cx * cx + cy * cy));
            }
            // The arcs would meet above y = 2, so from 1.98 the top edge caps the point.
            if (y > 1.98f) margin = Mathf.Min(margin, 2f - y);
            return margin > 0f;
        }

        static float Ell(float x, float y, float cx, float cy, float rx, float ry)
        {
            // Normalised elliptical radius: below 1 inside, 1 on the outline.
            float ex = (x - cx) / rx, ey = (y - cy) / ry;
            return Mathf.Sqrt(ex * ex + ey * ey);
        }

        // 0 on the centre line, 1 on the boundary, >1 outside.
        static float Almond(float x, float y, float cx, float cy, float hw, float hh)
        {
            float ex = (x - cx) / hw;
            if (Mathf.Abs(ex) >= 1f) return 9f;
            // The half-height shrinks by (1 - ex^2) toward the ends, which gives a pointed lens.
            // Beyond the horizontal span it returns 9, which is clearly outside. The Max guards
            // the zero height at the tips.
            return Mathf.Abs(y - cy) / Mathf.Max(1e-4f, hh * (1f - ex * ex));
        }

        static float Seg(float px, float py, float ax, float ay, float bx, float by)
        {
            float dx = bx - ax, dy = by - ay;
            // Projects the point onto the segment and clamps t to [0,1], so beyond either end the
            // distance is to the endpoint. The 1e-6 stops a zero-length segment from dividing by
            // zero.
            float t = Mathf.Clamp01(((px - ax) * dx + (py - ay) * dy) / Mathf.Max(1e-6f, dx * dx + dy * dy));
            float ex = px - (ax + dx * t), ey = py - (ay + dy * t);
            return Mathf.Sqrt(ex * ex + ey * ey);
        }

        // Which region a point of the body lies in, and its colour. Negative: the stonework
        // around the panel. 199: the pale fillet inside the frame. 200+: framing bands.
        // 1000+: the quarry ground. Palette 0 saint, 1 eye, 2 madonna. Returns a stable small
        // id per region.
        static int Region(int pal, float x, float y, out Color c)
        {
            // Ids steer two things. Glass draws lead wherever neighbouring ids differ, and Paint
            // keys its detail on them. Regions that share an id, such as the saint's face and
            // neck, join without a lead line.
            c = default;
            float margin;
            if (!InOgive(x, y, out margin)) return -1;
            if (margin < 0.1f)
            {
                // Diagonal stripes, 6.5 per unit of y + 0.6|x|, alternate between the palette's
                // two colours. The +100 on the left half changes the id at x = 0, which puts a
                // lead line down the centre of the frame.
                int band = (int)Mathf.Floor((y + Mathf.Abs(x) * 0.6f) * 6.5f) + (x < 0f ? 100 : 0);
                Color[] cols = pal switch
                {
                    2 => new[] { C(0.80f, 0.60f, 0.15f), C(0.55f, 0.04f, 0.05f) },
                    1 => new[] { C(0.85f, 0.65f, 0.15f), C(0.35f, 0.08f, 0.45f) },
                    _ => new[] { C(0.78f, 0.10f, 0.07f), C(0.85f, 0.66f, 0.18f) }
                };
                c = cols[Mathf.Abs(band) % 2];
                return 200 + band;
            }
            if (margin < 0.125f)
            {
                c = C(0.9f, 0.86f, 0.7f); return 199;
            }
            // The figure functions test shapes in order and return on the first hit, so earlier
            // shapes lie on top of later ones.
            switch (pal)
            {
                case 0: return Saint(x, y, out c);
                case 1: return Eye(x, y, out c);
                default: return Madonna(x, y, out c);
            }
        }

        static int Quarry(float x, float y, float size, Color a, Color b, out Color c)
        {
            // A diamond grid: cells of the 45-degree-rotated coordinates. The +50 offset keeps
            // indices positive for the hash and the id for the panel's extent.
            int cu = (int)Mathf.Floor((x + y) / size), cv = (int)Mathf.Floor((x - y) / size);
            float h = Hash(cu + 50, cv + 50);
            c = Color.Lerp(a, b, h);
            return 1000 + (cu + 50) * 211 + (cv + 50);
        }

        // The saint: face and neck, a golden cross, a gold halo, red and green robe, a brown
        // floor, on a blue quarry ground.
        static int Saint(float x, float y, out Color c)
        {
            if (Ell(x, y, 0f, 1.40f, 0.20f, 0.25f) < 1f) { c = C(0.92f, 0.76f, 0.60f); return 3; }
            if (Mathf.Abs(x) < 0.075f && y > 1.08f && y < 1.20f) { c = C(0.88f, 0.72f, 0.56f); return 3; }
            if (Mathf.Abs(x) < 0.03f && y > 0.48f && y < 0.98f
             || Mathf.Abs(y - (0.84f)) < 0.03f && Mathf.Abs(x) < 0.13f) { c = C(0.95f, 0.75f, 0.25f); return 7; }
            // The halo counts only above EyeY, so it appears behind the head and does not spill
            // onto the robe. Beyond 0.84 of its radius it is a darker ring with id 1.
            float halo = Ell(x, y, 0f, 1.4399999f, 0.4f, 0.4f);
            if (halo < 1f && y > EyeY)
            {
                c = halo > 0.84f ? C(0.75f, 0.5f, 0.1f) : C(0.98f, 0.82f, 0.36f);
                return halo > 0.84f ? 1 : 2;
            }
            if (y > 0.1f && y < 1.14f)
            {
                // The robe widens downward. Worked at y = 0.64: the outline is 0.38 wide and the
                // red centre 0.17. Separate ids for the left and right green halves put a lead
                // line down the middle.
                float rx = 0.2f + (1.14f - y) * 0.36f, ry = 0.09f + (1.14f - y) * 0.16f;
                if (Mathf.Abs(x) < rx)
                {
                    if (Mathf.Abs(x) < ry) { c = C(0.70f, 0.06f, 0.05f); return 4; }
                    c = x < 0f ? C(0.08f, 0.32f, 0.16f) : C(0.10f, 0.38f, 0.18f); return x < 0f ? 5 : 6;
                }
            }
            if (y < 0.24f)
            {
                c = Color.Lerp(C(0.22f, 0.16f, 0.08f), C(0.32f, 0.24f, 0.1f), Hash((int)Mathf.Floor(x * 6f) + 9, 3));
                // Floor slabs in strips a third of a unit wide, each with its own id and shade.
                return 8 + (int)Mathf.Floor((x + 1f) * 3f);
            }
            return Quarry(x, y, 0.17f, C(0.06f, 0.12f, 0.5f), C(0.14f, 0.24f, 0.7f), out c);
        }

        // The eye: a single great eye with a green iris, on a violet quarry ground.
        static int Eye(float x, float y, out Color c)
        {
            if (Ell(x, y, 0f, EyeY, 0.6f, 0.3f) < 1f)
            {
                // The iris is tested inside the white so it wins. Its radii are the constants used
                // again for the iris detail in Paint.
                if (Ell(x, y, 0f, EyeY, 0.26f, 0.13f) < 1f) { c = C(0.30f, 0.72f, 0.28f); return 4; }
                c = C(0.93f, 0.90f, 0.80f); return 3;
            }
            return Quarry(x, y, 0.16f, C(0.12f, 0.03f, 0.2f), C(0.05f, 0.06f, 0.24f), out c);
        }

        // The madonna: face in a blue veil, a red heart with a flame above it, blue robe over
        // white, a rayed gold halo, a floor, on a red quarry ground.
        static int Madonna(float x, float y, out Color c)
        {
            if (Ell(x, y, 0f, 1.36f, 0.17f, 0.22f) < 1f) { c = C(0.88f, 0.80f, 0.72f); return 3; }
            // The heart, and above it a flame.
            if (HeartD(x, y) < 0f) { c = C(0.85f, 0.04f, 0.05f); return 7; }
            if (FlameD(x, y)) { c = C(0.98f, 0.6f, 0.1f); return 8; }
            if (Ell(x, y, 0f, 1.34f, 0.3f, 0.36f) < 1f) { c = C(0.06f, 0.10f, 0.42f); return 5; }
            if (y > 0.1f && y < EyeY)
            {
                // Same widening robe as the saint but starting at EyeY, with a white under-robe
                // centre and blue halves on either side.
                float rx = 0.24f + (EyeY - y) * 0.4f, ry = 0.07f + (EyeY - y) * 0.14f;
                if (Mathf.Abs(x) < rx)
                {
                    if (Mathf.Abs(x) < ry) { c = C(0.90f, 0.88f, 0.80f); return 6; }
                    c = x < 0f ? C(0.07f, 0.12f, 0.48f) : C(0.09f, 0.15f, 0.55f); return x < 0f ? 9 : 10;
                }
            }
            if (Ell(x, y, 0f, 1.39f, 0.46f, 0.46f) < 1f && y > 1f)
            {
                // Twelve sectors per half-turn, so each ray is 15 degrees, alternating light and
                // dark with its own id. Only the part above y = 1 is kept.
                int k = (int)Mathf.Floor(Mathf.Atan2(y - 1.36f, x) / Mathf.PI * 12f);
                c = k % 2 == 0 ? C(0.98f, 0.84f, 0.40f) : C(0.88f, 0.62f, 0.15f);
                return 30 + k;
            }
            if (y < 0.22f)
            {
                c = Color.Lerp(C(0.25f, 0.18f, 0.25f), C(0.35f, 0.25f, 0.30f), Hash((int)Mathf.Floor(x * 7f) + 5, 1));
                return 70 + (int)Mathf.Floor((x + 1f) * 3.5f);
            }
            return Quarry(x, y, 0.17f, C(0.45f, 0.03f, 0.05f), C(0.62f, 0.25f, 0.06f), out c);
        }

        static float HeartD(float x, float y)
        {
            float hx = Mathf.Abs(x) / 0.12f, hy = (y - 0.74f) / 0.12f;
            float q = hx * hx + hy * hy - 1f;
            // The classic implicit heart (x^2 + y^2 - 1)^3 - x^2 y^3, scaled by 0.12 about (0,
            // 0.74). It is negative inside, and Paint uses its depth for shading.
            return q * q * q - hx * hx * hy * hy * hy;
        }

        // A flame: widest at its base, tapering to a point above, with a sway.
        static bool FlameD(float x, float y)
        {
            float t = (y - 0.86f) / 0.16f;
            if (t < 0f || t > 1f) return false;
            // t runs 0..1 over y 0.86 to 1.02. The half-width narrows linearly to 0 with a sine
            // bulge, and the centre line sways by 0.02.
            float half = 0.060f * (1f - t) * (1f + 0.3f * Mathf.Sin(t * 9f));
            return Mathf.Abs(x - 0.02f * Mathf.Sin(t * 7f)) < half;
        }

        /// <summary>
        /// Adds detail on top of a region's flat colour. glow is set to 0..1 where the paint should
        /// shine, and Glass turns it into emission strength. Later tests overwrite earlier ones.
        /// </summary>
        static Color Paint(int pal, int id, float x, float y, Color c, ref float glow)
        {
            Color ink = C(0.06f, 0.04f, 0.03f);
            if (pal == 0)
            {
                if (id == 3)
                {
                    // Shading toward the edge of the face.
                    float face = Ell(x, y, 0f, 1.40f, 0.20f, 0.25f);
                    // Darkens the outer part of the face ellipse, from 0.55 to 1 of its radius, by
                    // up to 40%.
                    c = Mul(c, 1f - 0.4f * SS(0.55f, 1.00f, face));
                    // Eyes: white, an orange iris, a dark pupil and a highlight.
                    for (int s = -1; s <= 1; s += 2)
                    {
                        // The loop runs twice, with s at -1 and 1, mirroring the eyes at x = -0.08
                        // and 0.08.
                        float ex = s * 0.08f, eyY = 1.435f;
                        if (Almond(x, y, ex, eyY, 0.07f, 0.036f) < 1f)
                        {
                            c = C(0.97f, 0.93f, 0.82f);
                            float ir = Ell(x, y, ex + s * -0.008f, eyY, 0.030f, 0.030f);
                            if (ir < 1f)
                            {
                                c = Color.Lerp(C(0.95f, 0.55f, 0.10f), C(0.60f, 0.20f, 0.04f), ir);
                                glow = 1f;
                            }
                            // The pupil is the inner 42% of the iris and glows faintly at 0.3. The
                            // highlight is tested after it, so it shows over the pupil at full
                            // glow.
                            if (ir < 0.42f) { c = C(0.02f, 0.01f, 0.01f); glow = 0.3f; }
                            if (Ell(x, y, ex + s * -0.008f + 0.009f, eyY + 0.01f, 0.006f, 0.006f) < 1f)
                            { c = C(1f, 1f, 0.95f); glow = 1f; }
                        }
                        // lower lid line
                        float bz = Mathf.Abs(y - (eyY + 0.03f * (1f - Mathf.Pow((x - ex) / 0.07f, 2f))));
                        // Both lines follow the same parabola over the eye's width. The brow also
                        // tilts with s so the two brows slant in opposite directions.
                        if (Mathf.Abs(x - ex) < 0.072f && bz < 0.0065f) c = ink;
                        // brow
                        float lid = Mathf.Abs(y - (eyY + 0.065f + 0.012f * (1f - Mathf.Pow((x - ex) / 0.07f, 2f)) - s * (x - ex) * 0.12f));
                        if (Mathf.Abs(x - ex) < 0.07f && lid < 0.006f) c = ink;
                        if (Mathf.Abs(x - ex) < 0.05f && Mathf.Abs(y - (eyY - 0.035f)) < 0.004f) c = Mul(c, 0.7f);
                    }
                    // nose
                    if (Seg(x, y, 0.010f, 1.42f, 0.018f, 1.31f) < 0.005f || Seg(x, y, 0.018f, 1.31f, -0.020f, 1.30f) < 0.005f) c = ink;
                    // beard, darker toward its edge
                    float tache = Ell(x, y, 0f, 1.1999999f, 0.20f, 0.16f);
                    // The beard ellipse is cut off at y = 1.315. Inside it a hair stripe pattern
                    // replaces the skin and darkens toward its edge. The multiply resets alpha, so
                    // it is set back to 1.
                    if (tache < 1f && y < 1.3149999f)
                    {
                        float hair = Frac(x * 34f + Mathf.Sin(y * 40f) * 0.25f);
                        c = Color.Lerp(C(0.22f, 0.13f, 0.07f), C(0.38f, 0.24f, 0.12f), hair)
                          * (1f - 0.35f * SS(0.6f, 1.0f, tache));
                        c.a = 1f;
                    }
                    // mouth
                    float mouth = y - 1.25f + Mathf.Abs(x) * 0.5f;
                    if (Mathf.Abs(x) < 0.045f && Mathf.Abs(mouth) < 0.005f) c = ink;
                    // Hatched dark strokes in a band around y = 1.6, kept to the outer quarter of
                    // the face ellipse as a fringe.
                    if (Mathf.Abs(y - 1.4f - 0.2f) < 0.06f && Frac(x * 30f + y * 4f) < 0.25f
                        && Ell(x, y, 0f, 1.4f, 0.2f, 0.25f) > 0.75f) c = Mul(c, 0.5f);
                }
                // rays in the inner halo
                if (id == 2 && Frac(Mathf.Atan2(y - 1.4f - 0.04f, x) / (2f * Mathf.PI) * 24f) < 0.12f) c = Mul(c, 0.75f);
                // folds in the robe
                if (id == 4 || id == 5 || id == 6)
                {
                    // Folds are stripes nine per unit across x, bent by a sine in y. Each has a
                    // lit middle, and the darkest 6% is a crease.
                    float f = Frac(x * 9f + Mathf.Sin(y * 5f) * 0.4f);
                    c = Mul(c, 0.7f + 0.4f * SS(0f, 0.5f, f) * SS(1f, 0.6f, f));
                    if (f < 0.06f) c = Mul(c, 0.55f);
                }
                // The cross brightens toward its two bar centre lines and glows at 0.6.
                if (id == 7) { c = Mul(c, 0.85f + 0.3f * SS(0.03f, 0f, Mathf.Min(Mathf.Abs(x), Mathf.Abs(y - 0.84f)))); glow = 0.6f; }
                return c;
            }
            if (pal == 1)
            {
                // The eye white's normalised radius, used by the white, the iris and the ground
                // shadow below.
                float iri = Ell(x, y, 0f, EyeY, 0.6f, 0.3f);
                if (id == 4)
                {
                    // rayed iris with a slit pupil
                    float ir = Ell(x, y, 0f, EyeY, 0.26f, 0.13f);
                    float ang = Mathf.Atan2((y - EyeY) * 2.0f, x);
                    // Radial rays come from the angle times 9 plus tiling noise. Brightness fades
                    // with distance from the iris centre, a gold ring is lerped in near the
                    // middle, and past 0.86 the rim goes dark.
                    c = Mul(c, 0.7f + 0.5f * Frac(ang * 9f + TN((x + 1f) * 0.5f, y * 0.5f, 30, 1f) * 0.6f) * (1f - ir * 0.5f));
                    c = Color.Lerp(c, C(0.95f, 0.85f, 0.25f), SS(0.55f, 0.15f, ir) * 0.7f);
                    if (ir > 0.86f) c = Mul(c, 0.35f);
                    glow = 1f;
                    // A vertical slit 0.055 half-wide at its centre, narrowing as an ellipse to
                    // zero at 0.122 above and below EyeY.
                    float sq = 0.055f * Mathf.Sqrt(Mathf.Max(0f, 1f - Mathf.Pow((y - EyeY) / 0.122f, 2f)));
                    if (Mathf.Abs(x) < sq) { c = C(0.02f, 0.01f, 0.01f); glow = 0.15f; }
                }
                if (id == 3)
                {
                    // the white, shaded and veined toward its edge
                    c = Mul(c, 1f - 0.55f * SS(0.45f, 1f, iri));
                    // Veins follow the noise's 0.5 contour and thicken from 0.002 to 0.02 toward
                    // the edge of the white.
                    float ln = Mathf.Abs(TF((x + 1f) * 0.5f, y * 0.5f, 22f, 3, 3f) - 0.5f);
                    float w = SS(0.4f, 0.95f, iri);
                    if (ln < 0.018f * w + 0.002f) c = Color.Lerp(c, C(0.7f, 0.06f, 0.05f), 0.85f);
                    c = Color.Lerp(c, C(0.85f, 0.45f, 0.40f), SS(0.7f, 1.0f, iri) * 0.35f);
                    glow = 0.75f;
                }
                // highlights
                if (Ell(x, y, -0.17f, 1.21f, 0.09f, 0.03f) < 1f || Ell(x, y, 0.13f, 1.035f, 0.035f, 0.013f) < 1f)
                { c = C(1f, 1f, 0.97f); glow = 1f; }
                // A shadow round the eye on the quarry: a 0.5 multiplier at the eye's outline
                // rising to 1 at 1.12 of its radius. Worked: iri = 1.06 gives smoothstep 0.5 and a
                // multiplier of 0.75.
                if (id >= 1000 && iri < EyeY) c = Mul(c, 0.5f + 0.5f * SS(1f, EyeY, iri));
            }
            else
            {
                if (id == 3)
                {
                    // face: closed eyes, red tears, nose and mouth
                    float rod = Ell(x, y, 0f, 1.36f, 0.17f, 0.22f);
                    c = Mul(c, 1f - 0.4f * SS(0.55f, 1f, rod));
                    for (int s = -1; s <= 1; s += 2)
                    {
                        float lx = s * 0.066f, ly = 1.39f;
                        float fr = (x - lx) / 0.052f;
                        if (Mathf.Abs(fr) < 1f)
                        {
                            // A closed lid is a downward arc. Lashes are vertical stripes in the
                            // 0.016 just below it, and the crease line tilts with s.
                            float tip = ly - 0.018f * (1f - fr * fr);
                            if (Mathf.Abs(y - tip) < 0.006f) c = ink;
                            if (y < tip && y > tip - 0.016f && Frac(x * 60f) < 0.35f) c = ink;
                            float interior = ly + 0.05f + 0.01f * (1f - fr * fr) + s * (x - lx) * 0.25f;
                            if (Mathf.Abs(y - interior) < 0.005f) c = ink;
                        }
                        // A wavering tear streak runs from just below each eye down to EyeY, then
                        // a drop at y = 1.115. Both glow at full strength.
                        float col = lx + s * 0.012f + 0.006f * Mathf.Sin(y * 60f);
                        if (y < ly - 0.02f && y > EyeY && Mathf.Abs(x - col) < 0.0075f) { c = C(0.75f, 0.02f, 0.02f); glow = 1f; }
                        if (Ell(x, y, col, 1.115f, 0.014f, 0.018f) < 1f) { c = C(0.80f, 0.03f, 0.02f); glow = 1f; }
                    }
                    if (Seg(x, y, 0f, 1.36f, 0.012f, 1.28f) < 0.0045f) c = ink;
                    if (Mathf.Abs(x) < 0.04f && Mathf.Abs(y - (1.22f + Mathf.Abs(x) * 0.15f)) < 0.0045f) c = ink;
                }
                if (id == 7) { glow = 1f; c = Mul(c, 0.8f + 0.4f * SS(0f, -0.4f, HeartD(x, y))); }
                if (id == 8) glow = 1f;
                if (id == 5 || id == 9 || id == 10)
                {
                    // Veil folds (id 5) also follow the veil ellipse's radius, so they curve round
                    // the head. The robe halves use straight bands.
                    float f = Frac(x * 8f + Mathf.Sin(y * 6f) * 0.35f + (id == 5 ? Ell(x, y, 0f, 1.36f, 0.30f, 0.36f) * 2f : 0f));
                    c = Mul(c, 0.72f + 0.4f * SS(0f, 0.5f, f) * SS(1f, 0.6f, f));
                }
                if (id == 6 && Frac(x * 14f) < 0.08f) c = Mul(c, 0.75f);
                // The veil is divided into a 25-per-unit grid. About 7% of its cells get a small
                // gold star.
                if (id == 5 && Hash((int)Mathf.Floor(x * 25f) + 40, (int)Mathf.Floor(y * 25f)) > 0.93f
                    && Ell(x, y, Mathf.Floor(x * 25f) / 25f + 0.02f, Mathf.Floor(y * 25f) / 25f + 0.02f, 0.008f, 0.008f) < 1f)
                { c = C(0.98f, 0.85f, 0.4f); glow = 0.8f; }
            }
            return c;
        }

        // A painted glass panel: regions, dark lead lines between them, painted detail, and
        // emission from the painted colour, brighter where the paint glows.
        internal static void Glass(int pal, int w, int h, Color[] alb, float[] hgt, Color[] emi)
        {
            var reg = new int[w * h];
            var inkc = new Color[w * h];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    // Texel centres mapped to panel space, x in (-1, 1) and y in (0, 2), the same
                    // as the region functions use.
                    float px = (x + 0.5f) / w * 2f - 1f, py = (y + 0.5f) / h * 2f;
                    // The first pass stores every region id before any lead is drawn, because the
                    // lead search reads neighbours' ids. inkc keeps each texel's base colour for
                    // Paint.
                    reg[y * w + x] = Region(pal, px, py, out inkc[y * w + x]);
                }
            // Lead line weight in pixels, scaled with the texture width.
            int owt = Mathf.Max(1, w / 128);
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    int i = y * w + x;
                    int r = reg[i];
                    float u = (x + 0.5f) / w * 2f - 1f, v = (y + 0.5f) / h * 2f;
                    // The surrounding stonework gets its own noise, high relief and no emission,
                    // and skips the lead search.
                    if (r == -1)
                    {
                        float n0 = TF(u * 0.5f, v * 0.25f, 8f, 3, 5f);
                        alb[i] = Color.Lerp(C(0.17f, 0.155f, 0.14f), C(0.30f, 0.28f, 0.25f), n0);
                        hgt[i] = 0.9f + n0 * 0.05f;
                        emi[i] = Color.black;
                        continue;
                    }
                    // Distance in pixels to the nearest pixel of another region, up to owt + 3.
                    int edge = 99;
                    // Looks outward ring by ring along the 4 axes and 4 diagonals, stopping at the
                    // first pixel of a different region. Stonework counts as different, so the
                    // panel's outline gets lead too. Pixels off the image are ignored, so the
                    // image border draws none.
                    for (int k = 1; k <= owt + 3 && edge == 99; k++)
                        for (int d = 0; d < 8 && edge == 99; d++)
                        {
                            int dx = d == 0 || d == 4 || d == 5 ? k : (d == 1 || d == 6 || d == 7 ? -k : 0);
                            int dy = d == 2 || d == 4 || d == 6 ? k : (d == 3 || d == 5 || d == 7 ? -k : 0);
                            int nx = x + dx, ny = y + dy;
                            if (nx >= 0 && ny >= 0 && nx < w && ny < h && reg[ny * w + nx] != r) edge = k;
                        }
                    if (edge <= owt)
                    {
                        // The lead line: dark, lighter and lower toward its inside edge.
                        float t = (float)edge / (owt + 1);
                        alb[i] = Mul(C(0.075f, 0.07f, 0.065f), 0.8f + 0.4f * t);
                        hgt[i] = 1f - t * t * 0.3f;
                        emi[i] = Color.black;
                        continue;
                    }
                    float inkEm = 0f;
                    Color cc = Paint(pal, r, u, v, inkc[i], ref inkEm);
                    // Faint wash for shading and for the relief of the glass itself.
                    float nz = TN((u + 1f) * 0.5f, v * 0.5f, 6f, r * 0.37f, 1f) * 0.5f + Fbm(u * 3f + r, v * 26f, 2) * 0.5f;
                    float shade = (0.78f + 0.36f * nz) * (0.9f + 0.2f * Hash(r, 77));
                    // Just inside the lead, the glass darkens by 0.81, 0.90 and 0.99 at 1, 2 and 3
                    // pixels past it. Texels with no other region in range keep edge = 99 and skip
                    // this.
                    if (edge <= owt + 3) shade *= 0.72f + 0.09f * (edge - owt); // darker just inside the lead
                    if (Hash(x * 3 + 1, y * 5 + 2) > 0.9985f) shade *= 1.4f;    // the odd bright speck
                    cc = Mul(cc, shade);
                    alb[i] = cc;
                    hgt[i] = 0.3f + nz * 0.04f;
                    // Emission is the shaded glass colour at 0.55 strength, raised toward full by
                    // the painted glow. Full glow also mixes in a quarter of white.
                    float lum = inkEm > 0f ? Mathf.Lerp(0.55f, 1f, inkEm) : 0.55f;
                    Color em = Mul(cc, lum);
                    if (inkEm >= 0.99f) em = Color.Lerp(em, Color.white, 0.25f);
                    em.a = 1f;
                    emi[i] = em;
                }
        }

        static float TN2(float u, float v, int sx, int sy, float ox, float oy)
        {
            // Like TN but with separate integer repeats in x and y, so the noise can stretch along
            // one axis and still tile.
            u -= Mathf.Floor(u); v -= Mathf.Floor(v);
            float x = u * sx + ox, y = v * sy + oy;
            return N(x, y) * (1 - u) * (1 - v) + N(x - sx, y) * u * (1 - v)
                 + N(x, y - sy) * (1 - u) * v + N(x - sx, y - sy) * u * v;
        }

        static float TF2(float u, float v, int sx, int sy, int oct, float seed)
        {
            float t = 0f, a = 0.5f, n = 0f;
            for (int i = 0; i < oct; i++)
            {
                t += a * TN2(u, v, sx, sy, seed + i * 17.3f, seed * 0.7f + i * 9.1f);
                // The doubled integer frequencies per octave keep every octave on the same tiling.
                n += a; sx *= 2; sy *= 2; a *= 0.5f;
            }
            return Mathf.Clamp01(0.5f + (t / n - 0.5f) * 1.6f);
        }

        // Cell structure, wrapping in u and v. Returns nearest and second-nearest feature
        // distances and an id for the winning cell; the difference of the two is the
        // centre-to-edge ramp.
        static void Cells(float u, float v, int nx, int ny, int seed, out float f1, out float f2, out int id)
        {
            // nx and ny are the cell counts across the texture and must be positive.
            float pu = Frac(u) * nx, pv = Frac(v) * ny;
            int cu = (int)Mathf.Floor(pu), cv = (int)Mathf.Floor(pv);
            f1 = f2 = 9f; id = 0;
            for (int dv = -1; dv <= 1; dv++)
                for (int du = -1; du <= 1; du++)
                {
                    int i = cu + du, j = cv + dv;
                    // The double modulo wraps -1 to nx - 1. Feature positions use the unwrapped i
                    // and j, so distances across the seam stay right while the wrapped cell
                    // supplies the hash. For example, nx = 8 and u = 0.01 place the cell 7
                    // neighbour at -0.85..-0.15.
                    int wu = ((i % nx) + nx) % nx, wv = ((j % ny) + ny) % ny;
                    // Points are kept to the inner 70% of their cell, 0.15 to 0.85, so no two are
                    // very close.
                    float fx = i + 0.15f + 0.7f * Hash(wu + seed * 31, wv);
                    float fy = j + 0.15f + 0.7f * Hash(wu + 97, wv + seed * 13);
                    float d = Mathf.Sqrt((pu - fx) * (pu - fx) + (pv - fy) * (pv - fy));
                    // The winning id comes from the wrapped cell, so one cell keeps its id across
                    // the seam.
                    if (d < f1) { f2 = f1; f1 = d; id = wu * 131 + wv; }
                    else if (d < f2) f2 = d;
                }
        }

        static void EachE(int w, int h, Color[] alb, float[] hgt, Color[] emi, Func<float, float, (Color, float, float)> f)
        {
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    var (cc, hh, em) = f((x + 0.5f) / w, (y + 0.5f) / h);
                    cc.a = 1f;
                    alb[y * w + x] = cc;
                    hgt[y * w + x] = hh;
                    float e = Mathf.Clamp01(em);
                    // The emission tint goes from warm white to deeper orange as it dims. e = 1
                    // gives (1, 0.9, 0.7), and e = 0.5 gives (0.5, 0.3625, 0.2625).
                    emi[y * w + x] = new Color(e, e * Mathf.Lerp(0.55f, 0.9f, e), e * Mathf.Lerp(0.35f, 0.7f, e), 1f);
                }
        }

        // Bark: warped ridges running the long way, a slow stain, streaks, latewood dashes,
        // a lighter sheen, and dark patches.
        internal static void Bark(int w, int h, Color[] alb, float[] hgt)
        {
            Each(w, h, alb, hgt, (u, v) =>
            {
                float warp = TF2(u, v, 3, 2, 3, 11f) - 0.5f;
                // Two warped noise fields, folded about 0.5, give ridge lines. The smaller of the
                // two distances, scaled, makes the crevice mask ring, which is 1 in the cracks.
                float d1 = Mathf.Abs(TF2(u + warp * 0.06f, v, 7, 2, 3, 13f) - 0.5f);
                float d2 = Mathf.Abs(TF2(u, v + warp * 0.10f, 11, 3, 3, 27f) - 0.5f);
                float w1 = Mathf.Min(Mathf.Min(d1, d2 * 1.3f) * 3.2f, 0.6f);
                float ring = 1f - SS(0.02f, 0.085f, w1);
                // a slow stain field across the face
                float sap = TF2(u, v, 16, 8, 3, 2f);
                float streak = TF2(u, v, 40, 5, 2, 5f);
                // dashes, running the grain
                float dash = SS(0.90f, 0.97f, Frac(v * 9f + TF2(u, v, 6, 3, 2, 61f) * 2.5f))
                           * SS(0.55f, 0.75f, TF2(u, v, 5, 4, 2, 62f)) * (1f - ring) * 0.6f;
                // Inner to outer: base brown from stain and streak, a slow brightness variation,
                // pale tops on the ridges, crevices darkened by up to 88%, and latewood dashes.
                Color c = Mul(Color.Lerp(Color.Lerp(Mul(Color.Lerp(
                        C(0.15f, 0.105f, 0.07f), C(0.36f, 0.29f, 0.215f), 0.3f + sap * 0.45f + streak * 0.25f),
                        0.85f + 0.3f * TF2(u, v, 4, 2, 2, 66f)), C(0.43f, 0.39f, 0.34f), SS(0.3f, 0.75f, w1) * 0.3f),
                        C(0.045f, 0.032f, 0.024f), ring * 0.88f), 1f - dash * 0.45f);
                float sheen = SS(0.7f, 0.84f, TF2(u, v, 6, 3, 3, 41f)) * (1f - ring);
                Color col = Color.Lerp(c, C(0.42f, 0.45f, 0.32f), sheen * 0.5f);
                float unwrap = SS(0.55f, 0.85f, TF2(u, v, 3, 2, 3, 57f));
                Color col2 = Color.Lerp(col, C(0.04f, 0.035f, 0.03f), unwrap * 0.65f);
                // Crevices drop to near zero height and ridge tops rise with their width. The
                // stain, streaks and dashes add small changes.
                float hh = (1f - ring) * (0.50f + 0.25f * SS(0f, 0.6f, w1)) + sap * 0.08f + streak * 0.05f
                         - dash * 0.08f;
                return (col2, hh);
            });
        }

        // Charred wood: cracked into cells, with ash flecks and a glow in the cracks.
        internal static void Char(int w, int h, Color[] alb, float[] hgt, Color[] emi)
        {
            EachE(w, h, alb, hgt, emi, (u, v) =>
            {
                float warp = TF(u, v, 3f, 3, 4f) - 0.5f;
                // Noise-warped cells, 8 by 6, with cell seed 7. f2 - f1 is zero on a cell boundary
                // and grows toward the middle.
                Cells(u + warp * 0.08f, v + warp * 0.05f, 8, 6, 7, out float f1, out float f2, out int id);
                float coal = f2 - f1;
                // lip is 1 in the cracks and 0 beyond 0.13. inner rises to 1 by 0.55 into a cell.
                float lip = 1f - SS(0.02f, 0.13f, coal);
                float inner = SS(0f, 0.55f, coal);
                float grain = TF(u, v, 24f, 2, 3f);
                Color c = Color.Lerp(C(0.022f, 0.020f, 0.018f), C(0.12f, 0.112f, 0.105f),
                                     inner * 0.45f + grain * 0.35f + Hash(id, 2) * 0.2f);
                c = Color.Lerp(c, C(0.008f, 0.006f, 0.005f), lip);
                float ashy = SS(0.76f, 0.9f, TF(u, v, 10f, 3, 71f)) * inner;
                c = Color.Lerp(c, C(0.46f, 0.44f, 0.41f), ashy * 0.55f);
                float heat = SS(0.5f, 0.78f, TF(u, v, 3f, 3, 13f));
                // The main glow lies in the cracks where the heat noise is high, with a weaker 22%
                // glow in the cell bodies near their edge. Worked: lip 1, heat 1 and grain 0.5
                // give 0.875.
                float em = lip * heat * (0.75f + 0.25f * grain) + heat * (1f - lip) * (1f - inner) * 0.22f;
                if (em > 0.05f) c = Color.Lerp(c, C(0.35f, 0.08f, 0.02f), lip * heat * 0.6f);
                return (c,
                    inner * 0.6f + grain * 0.05f - lip * 0.12f + ashy * 0.04f,
                    em);
            });
        }

        // End grain: concentric rings round an off-centre pith, radial checks, saw marks,
        // and bark at the rim.
        internal static void EndGrain(int w, int h, Color[] alb, float[] hgt)
        {
            Each(w, h, alb, hgt, (u, v) =>
            {
                float a = u * 2f - 1f, b = v * 2f - 1f;
                float rr = Mathf.Sqrt(a * a + b * b);
                // The pith sits at (0.07, -0.05), off the texture centre, and the ring radius xr
                // is measured from it with noise. rr, from the true centre, decides the bark rim.
                float da = a - 0.07f, db = b + 0.05f;
                float xr = Mathf.Sqrt(da * da + db * db) + (TF(u, v, 4f, 3, 5f) - 0.5f) * 0.07f;
                // About 9.5 rings per unit of radius. Inside a radius of 0.3 to 0.55 the wood
                // turns darker toward the pith.
                float yrm = Frac(xr * 9.5f + TF(u, v, 3f, 2, 9f) * 0.5f);
                float yr = SS(0.72f, 0.95f, yrm);
                Color col = Color.Lerp(C(0.60f, 0.46f, 0.30f), C(0.40f, 0.28f, 0.17f), yr * 0.75f);
                col = Color.Lerp(C(0.42f, 0.27f, 0.16f), col, SS(0.3f, 0.55f, xr));
                float yg = TF(u, v, 40f, 2, 3f);
                col = Mul(col, 0.9f + yg * 0.18f);

                float ang = Mathf.Atan2(db, da);
                float check = 0f;
                for (int k = 0; k < 4; k++)
                {
                    float ga = Hash(k, 77) * Mathf.PI * 2f + (TF(u, v, 5f, 2, 20f + k) - 0.5f) * 0.25f;
                    // The angle from each check's direction, wrapped into [-pi, pi). xr * sin
                    // gives the distance across the crack line.
                    float dr = Mathf.Repeat(ang - ga + Mathf.PI, Mathf.PI * 2f) - Mathf.PI;
                    float len = 0.35f + Hash(k, 78) * 0.55f;
                    if (Mathf.Abs(dr) < 1.2f && xr > 0.12f && xr < len)
                    {
                        float among = Mathf.Abs(xr * Mathf.Sin(dr));
                        // The crack is hairline near the pith and widens with radius. It fades out
                        // over the last 0.15 before its length, which is 0.35 to 0.9. Checks start
                        // 0.12 from the pith.
                        check = Mathf.Max(check, (1f - SS(0.002f, 0.004f + 0.012f * xr, among)) * SS(len, len - 0.15f, xr));
                    }
                }
                col = Color.Lerp(col, C(0.080f, 0.05f, 0.03f), check * 0.9f);
                float saw = Frac((a * 0.9f + b * 0.44f) * 16f + TF(u, v, 2f, 2, 4f) * 2f);
                col = Mul(col, 0.95f + 0.07f * SS(0.3f, 0.7f, saw));
                // A pale ring from 0.86 to 0.9, then bark beyond 0.9 that replaces the wood colour
                // and sits 0.08 higher.
                if (rr > 0.86f && rr <= 0.9f) col = Color.Lerp(col, C(0.70f, 0.58f, 0.40f), 0.5f);
                if (rr > 0.9f) col = Color.Lerp(C(0.10f, 0.07f, 0.045f), C(0.24f, 0.18f, 0.12f), TF(u, v, 30f, 2, 8f));
                float stain = SS(0.6f, 0.95f, rr) * SS(0.4f, 0.75f, TF(u, v, 4f, 3, 31f));
                col = Color.Lerp(col, C(0.06f, 0.05f, 0.04f), stain * 0.6f);
                float yh = 0.55f + yr * 0.03f + yg * 0.03f - check * 0.2f
                         + (rr > 0.9f ? 0.08f : 0f)
                         + saw * 0.01f;
                return (col, yh);
            });
        }

        // Oak board: growth rings across, fine grain along, knots, dark edges, and two nail
        // heads.
        internal static void Board(int w, int h, Color[] alb, float[] hgt)
        {
            Each(w, h, alb, hgt, (u, v) =>
            {
                float warp = TF2(u, v, 2, 3, 3, 5f) * 0.5f;
                // About six ring bands across u, warped along v. darkWood marks the latewood at
                // the top of each band.
                float ring = Frac(u * 6f + warp * 2.2f + TF2(u, v, 1, 6, 2, 9f) * 0.5f);
                float darkWood = SS(0.7f, 0.95f, ring);
                float slow = TF2(u, v, 24, 12, 2, 3f);
                Color col = Color.Lerp(C(0.27f, 0.20f, 0.13f), C(0.54f, 0.42f, 0.28f),
                                       Mathf.Clamp01(0.5f + slow * 0.35f - darkWood * 0.4f));
                // fine grain
                float fine = Frac(v * 70f + (u - 0.5f) * (u - 0.5f) * 4f);
                col = Mul(col, 0.94f + 0.08f * SS(0.2f, 0.8f, fine));
                col = Color.Lerp(col, C(0.40f, 0.38f, 0.35f), SS(0.4f, 0.8f, TF2(u, v, 2, 4, 3, 21f)) * 0.35f);
                // dark edges along both sides
                float unwrap = Mathf.Min(u, 1f - u);
                float knotW = 0.025f + 0.09f * TF2(u, v, 1, 10, 3, 44f);
                float knotC = 1f - SS(knotW * 0.4f, knotW, unwrap);
                float knot = SS(0.6f, 0.85f, TF2(u, v, 2, 5, 3, 33f));
                col = Color.Lerp(col, C(0.06f, 0.045f, 0.035f), knot * 0.55f);
                col = Color.Lerp(col, C(0.025f, 0.020f, 0.018f), knotC);
                float hh = 0.60f + slow * 0.05f - darkWood * 0.03f - knotC * 0.12f;
                // nail heads, with a rust halo
                for (int nb = 0; nb < 2; nb++)
                {
                    // A head is within 0.006 of its centre: |u - 0.5| under about 0.027, and v
                    // within about 0.004 of 0.12 or 0.62. From 0.006 to 0.013 a rust halo blends
                    // in.
                    float across = (u - 0.5f) * 0.22f;
                    float along = (Frac(v - (nb == 0 ? 0.12f : 0.62f) + 0.5f) - 0.5f) * 1.5f;
                    float d = Mathf.Sqrt(across * across + along * along);
                    if (d < 0.006f)
                    {
                        col = Color.Lerp(C(0.06f, 0.05f, 0.045f), C(0.30f, 0.14f, 0.06f), TF(u, v, 70f, 1, 3f));
                        hh = 0.68f;
                    }
                    else if (d < 0.013f) col = Color.Lerp(col, C(0.27f, 0.11f, 0.04f), 0.4f);
                }
                return (col, hh);
            });
        }

        // Hemp rope: the twist runs diagonally.
        internal static void Rope(int w, int h, Color[] alb, float[] hgt)
        {
            Each(w, h, alb, hgt, (u, v) =>
            {
                // twist is 0 at strand boundaries and 1 across each strand's middle. With three
                // strands per unit along the u + v diagonal, the grooves repeat across the tile.
                float twist = Mathf.Sin(Frac(u * 3f + v * 3f) * Mathf.PI);
                // Fibres run along a crossing diagonal. fray picks out their brightest part.
                float fraz = Frac(u * 3f * 7f - v * 3f * 5f + TF2(u, v, 6, 6, 2, 3f) * 2f);
                float fray = SS(0.6f, 0.9f, fraz);
                Color c = Color.Lerp(C(0.30f, 0.23f, 0.14f), C(0.66f, 0.56f, 0.37f),
                                     twist * 0.7f + fray * 0.2f + TF2(u, v, 8, 8, 2, 9f) * 0.1f);
                // Dark in the grooves between strands.
                c = Color.Lerp(C(0.10f, 0.075f, 0.045f), c, SS(0.0f, 0.35f, twist));
                c = Color.Lerp(c, C(0.14f, 0.11f, 0.08f), SS(0.6f, 0.85f, TF2(u, v, 2, 3, 3, 15f)) * 0.5f);
                return (c, twist * 0.65f + fray * 0.08f);
            });
        }

        // Ash: warm grey ground, pale and charcoal patches, dark quills, and charred dashes.
        internal static void Ash(int w, int h, Color[] alb, float[] hgt)
        {
            Each(w, h, alb, hgt, (u, v) =>
            {
                float n = TF(u, v, 6f, 5, 3f);
                float m = TF(u, v, 48, 2, 9f);
                Color c = Color.Lerp(C(0.19f, 0.18f, 0.17f), C(0.50f, 0.48f, 0.45f), n * 0.6f + m * 0.4f);
                // pale patches
                c = Color.Lerp(c, C(0.68f, 0.66f, 0.62f), SS(0.66f, 0.82f, TF(u, v, 4f, 3, 21f)) * 0.7f);
                // charcoal patches
                c = Color.Lerp(c, C(0.06f, 0.055f, 0.05f), SS(0.55f, 0.82f, TF(u, v, 3f, 3, 31f)) * 0.7f);
                float hh = n * 0.35f + m * 0.12f;
                // dark quills standing proud
                Cells(u, v, 30, 30, 5, out float f1, out float f2, out int dot);
                if (Hash(dot, 3) > 0.84f && f1 < 0.12f + 0.30f * Hash(dot, 4))
                {
                    float fr = SS(0.3f, 0.05f, f1);
                    c = Color.Lerp(c, C(0.03f, 0.028f, 0.025f) * (0.8f + 0.6f * Hash(dot, 5)), 0.85f);
                    hh += 0.15f + fr * 0.2f;
                }
                // Tiny charred dashes
                for (int k = 0; k < 6; k++)
                {
                    // The hashes use k alone, so the six dashes land in the same places in every
                    // Ash texture.
                    float su = Hash(k, 11), sv = Hash(k, 12), sa = Hash(k, 13) * Mathf.PI,
                          sl = 0.04f + 0.05f * Hash(k, 14);
                    // Offsets are wrapped into [-0.5, 0.5), so a dash near the edge continues
                    // across the seam. r runs along the dash, which has a half-length of 0.04 to
                    // 0.09, and dl across it, with a half-width of 0.004.
                    float cu = Frac(u - su + 0.5f) - 0.5f, cv = Frac(v - sv + 0.5f) - 0.5f;
                    float r = cu * Mathf.Cos(sa) + cv * Mathf.Sin(sa);
                    float dl = -cu * Mathf.Sin(sa) + cv * Mathf.Cos(sa);
                    if (Mathf.Abs(r) < sl && Mathf.Abs(dl) < 0.004f)
                    {
                        c = C(0.035f, 0.03f, 0.027f);
                        hh += 0.12f;
                    }
                }
                return (c, hh);
            });
        }

        // Trampled ground: a grey base, stem cells light and dark, yellowed and reddish
        // patches, darkening toward v = 1.
        internal static void Field(int w, int h, Color[] alb, float[] hgt)
        {
            Each(w, h, alb, hgt, (u, v) =>
            {
                float n = TF(u, v, 5f, 4, 3f);
                Color c = Color.Lerp(C(0.29f, 0.28f, 0.26f), C(0.55f, 0.53f, 0.49f), n);

                // The individual stems.
                Cells(u, v, 70, 70, 9, out float stem, out float f2, out int sid);
                float lean = Hash(sid, 1);
                // body is 1 within 0.12 of a stem's feature point and 0 beyond 0.32.
                float body = SS(0.32f, 0.12f, stem);
                if (lean > 0.72f) c = Color.Lerp(c, C(0.09f, 0.09f, 0.095f), body * 0.8f);
                else if (lean < 0.18f) c = Color.Lerp(c, C(0.74f, 0.72f, 0.68f), body * 0.6f);
                else if (lean < 0.26f) c = Color.Lerp(c, C(0.5f, 0.36f, 0.27f), body * 0.5f);
                float a = SS(0.8f, 0.9f, TF(u, v, 14f, 2, 17f));
                c = Mul(c, 1f - a * 0.3f);
                // The yellow and red patches are full strength below v 0.4 and gone above 0.75.
                // The darkening then rises from v 0.4 to 0.9.
                float ye = SS(0.74f, 0.86f, TF(u, v, 5f, 3, 61f)) * SS(0.75f, 0.4f, v);
                c = Color.Lerp(c, C(0.48f, 0.50f, 0.35f), ye * 0.6f);
                float rd = SS(0.82f, 0.9f, TF(u, v, 9f, 2, 64f)) * SS(0.7f, 0.4f, v);
                c = Color.Lerp(c, C(0.60f, 0.40f, 0.17f), rd * 0.5f);
                float dk = SS(0.4f, 0.9f, v) * (0.45f + 0.55f * TF(u, v, 4f, 3, 7f));
                c = Color.Lerp(c, C(0.045f, 0.04f, 0.036f), dk * 0.8f);
                return (c, n * 0.5f - a * 0.12f + body * 0.02f);
            });
        }

        // Limestone: cream stone with bedding lines, stains in cells, and faint tooling.
        static Color Limestone(float u, float v, out float hh)
        {
            float cream = TF2(u, v, 6, 10, 4, 3f);
            Color c = Color.Lerp(C(0.50f, 0.48f, 0.44f), C(0.74f, 0.71f, 0.65f), cream);
            // Bedding lines sit where the second noise is within 0.012 of 0.5, darkening by up to
            // 45%.
            float bed = 1f - SS(0f, 0.012f, Mathf.Abs(TF2(u, v, 3, 5, 4, 17f) - 0.5f));
            c = Color.Lerp(c, C(0.44f, 0.43f, 0.41f), bed * 0.45f);
            Cells(u, v, 40, 66, 4, out float jh, out float _, out int fr);
            // Cells are 40 by 66. About 38% of them get a stain that is strongest at the feature
            // point and gone by 0.22.
            float stain = Hash(fr, 2) > 0.62f ? SS(0.22f, 0.06f, jh) : 0f;
            Color col = Mul(c, 1f - stain * 0.35f);
            float fl = SS(0.82f, 0.96f, Frac(u * 33f + v * 55f + TF2(u, v, 4, 6, 2, 8f) * 3f));
            col = Mul(col, 1f - fl * 0.05f);
            // Shared with both font faces through the out parameter. Stains, bedding and tooling
            // each lower the height slightly.
            hh = 0.55f + cream * 0.1f - stain * 0.15f - bed * 0.02f - fl * 0.02f;
            return col;
        }

        // Font, outer face: limestone with a dark top edge, weathering, a wavering plinth
        // line, shallow arches hanging from the rim line at 0.935, and a pale rim above it.
        internal static void FontOuter(int w, int h, Color[] alb, float[] hgt)
        {
            Each(w, h, alb, hgt, (u, v) =>
            {
                float bev;
                Color col = Limestone(u, v, out bev);
                float rim = v;
                // The top edge is v near 0. It darkens over the first 0.24, and green weathering
                // is added in the first 0.1.
                float lip = (1f - SS(0.02f, 0.24f, rim)) * (0.55f + 0.45f * TF2(u, v, 5, 8, 3, 23f));
                col = Color.Lerp(col, C(0.20f, 0.18f, 0.15f), lip * 0.7f);
                float wea = (1f - SS(0.00f, 0.10f, rim)) * SS(0.55f, 0.75f, TF2(u, v, 9, 15, 3, 29f));
                col = Color.Lerp(col, C(0.22f, 0.28f, 0.13f), wea * 0.75f);
                // Plinth, shaded below a wavering line
                float plinth = 0.33f + (TF2(u, 0.5f, 5, 1, 3, 37f) - 0.5f) * 0.14f;
                float gap = 1f - SS(plinth - 0.04f, plinth, rim);
                col = Mul(col, 1f - gap * 0.16f);
                if (Mathf.Abs(rim - plinth) < 0.006f) col = Mul(col, 0.82f);

                // Arches under the rim, 24 round, some missing
                float s = u * 24f;
                int slot = (int)Mathf.Floor(s);
                float fru = Frac(s) - 0.5f;
                float wob = (TF2(u, v, 4, 6, 2, 51f) - 0.5f) * 0.5f;
                // 24 arch slots round u. About 65% of them have an arch (hash above 0.35),
                // reaching 0.06 to 0.32 below the rim line.
                float depth = 0.06f + Hash(slot % 24, 3) * 0.26f;
                float rimLine = 0.935f;
                if (Hash(slot % 24, 4) > 0.35f && rim < rimLine && rim > rimLine - depth)
                {
                    float t = (rimLine - rim) / depth;
                    float w0 = 0.28f * (1f - t * 0.6f);
                    // t is 0 at the rim line and 1 at the arch's bottom. The half-width narrows
                    // from 0.28 to 0.112 and the strength fades with t. Worked with depth 0.2 at
                    // rim 0.835: t = 0.5, half-width 0.196, and 0.5 at the slot centre.
                    float arch = (1f - SS(w0 * 0.5f, w0, Mathf.Abs(fru + wob))) * (1f - t);
                    col = Color.Lerp(col, C(0.27f, 0.28f, 0.22f), arch * 0.55f);
                    bev -= arch * 0.02f;
                }
                // The pale rim band starts at 0.935, and its height is pulled toward 0.62.
                float eave = SS(0.935f, 0.955f, rim);
                col = Color.Lerp(col, C(0.8f, 0.78f, 0.72f), eave * 0.35f);
                bev = Mathf.Lerp(bev, 0.62f, eave * 0.6f);

                return (col, bev);
            });
        }

        // Inner face: stone stretched along v, a dark green band below a wavering water line,
        // a pale tide mark just above it, and the pale rim at the top.
        internal static void FontInner(int w, int h, Color[] alb, float[] hgt)
        {
            Each(w, h, alb, hgt, (u, v) =>
            {
                float r;
                // Scaling v by 0.18 stretches the limestone along v. fill maps v in [0,1) to
                // [0.78, 0.96).
                Color col = Limestone(u, v * 0.18f, out r);
                float fill = 0.78f + v * 0.18f;
                // The water line is at fill 0.885 plus or minus 0.003, which is about v 0.58. band
                // is 1 below it, the green submerged stone.
                float tip = 0.885f + (TF2(u, 0.5f, 8, 1, 2, 5f) - 0.5f) * 0.006f;
                float band = 1f - SS(tip - 0.004f, tip + 0.002f, fill);
                col = Color.Lerp(col, C(0.18f, 0.24f, 0.18f), band * (0.65f + 0.2f * TF2(u, v, 10, 3, 3, 9f)));
                float edge = 1f - SS(0.002f, 0.007f, Mathf.Abs(fill - tip));
                col = Color.Lerp(col, C(0.09f, 0.13f, 0.07f), edge * 0.8f);
                // The tide mark starts at the water line and fades out 0.012 to 0.038 above it,
                // pale and slightly raised.
                float notch = SS(tip, tip + 0.006f, fill) *
                              (1f - SS(tip + 0.012f, tip + 0.028f + 0.01f * TF2(u, v, 12, 2, 2, 7f), fill));
                col = Color.Lerp(col, C(0.84f, 0.83f, 0.78f), notch * 0.6f);
                r += notch * 0.06f - band * 0.03f;
                // The rim band begins at fill 0.935, which is v of about 0.86.
                float eave = SS(0.935f, 0.955f, fill);
                return (Color.Lerp(col, C(0.8f, 0.78f, 0.72f), eave * 0.35f), r);
            });
        }

        // Water: grey-white, brighter along warped cell edges and with a slow current, and a
        // height of crossing sine swells plus fine noise.
        internal static void Water(int w, int h, Color[] alb, float[] hgt)
        {
            Each(w, h, alb, hgt, (u, v) =>
            {
                float du = (TF(u, v, 2f, 3, 3f) - 0.5f) * 0.3f, dv = (TF(u, v, 2f, 3, 4f) - 0.5f) * 0.3f;
                // Warped 6 by 6 cells. surf is bright along the cell edges, where f2 - f1 is
                // small, gated by a slow noise.
                Cells(u + du, v + dv, 6, 6, 21, out float wf1, out float cwf2, out int cwid);
                float surf = (1f - SS(0f, 0.22f, cwf2 - wf1)) * SS(0.35f, 0.7f, TF(u, v, 3f, 2, 12f));
                float cur = TF(u, v, 3f, 3, 8f);
                float bright = 0.66f + cur * 0.18f + surf * 0.14f;
                // Two sine swells, 5 cycles across u and a diagonal at 4v + 2u. The whole-number
                // counts and the tiling warp noise keep both continuous across the texture's
                // edges.
                float hh = Mathf.Sin((u * 5f + TF(u, v, 2f, 2, 5f) * 1.5f) * Mathf.PI * 2f) * 0.06f
                         + Mathf.Sin((v * 4f + u * 2f + TF(u, v, 3f, 2, 6f)) * Mathf.PI * 2f) * 0.05f
                         + TF(u, v, 12f, 2, 7f) * 0.08f + surf * 0.03f;

                return (C(bright, bright, bright), hh);
            });
        }
    }
}
