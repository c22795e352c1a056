/*
 * Add turns a sound at a position into a small cloud of drifting puffs, skipping a repeat from the
 * same source near the same spot within 0.4 s, and keeps them in one shared list capped at 260.
 * Render, called with a CreatureManager, drops expired puffs, builds the material and four noisy
 * disc meshes through Init on first need, and draws each puff as a camera-facing disc whose alpha,
 * size and drift all come from its age. If Init fails, the failed flag stops every later Render.
 * Clear empties both the puff list and the dedup list.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace NorteRix
{
    internal static class SoundSmoke
    {
        /// <summary>
        /// True when the config entry is null or its B flag is set.
        /// </summary>
        internal static bool Enabled => Cfg.FumeeDeSon == null || Cfg.FumeeDeSon.B;
        /// <summary>
        /// When false, Add returns at once, but puffs already queued are still rendered.
        /// </summary>
        internal static bool Allowed = true;

        private static readonly Color Tint = new Color(0.72f, 0.84f, 0.96f);

        /// <summary>
        /// T0 is the birth time, Life the lifetime in seconds, Peak the largest alpha, Grow the
        /// final scale factor, and Mesh an index 0 to 3 into meshes.
        /// </summary>
        private struct Puff
        {
            public Vector3 Pos, Vel;
            public float T0, Size, Grow, Rot, RotSpeed, Peak, Life;
            public int Mesh;
        }

        private static Mesh[] meshes;
        private static Material mat;
        private static MaterialPropertyBlock mpb;
        private static bool failed;
        /// <summary>
        /// Oldest puffs come first, so trimming from the front drops the oldest.
        /// </summary>
        private static readonly List<Puff> puffs = new List<Puff>();
        // Dédup : même source au même endroit pendant 0,4 s.
        private static readonly List<(Vector3 pos, int who, float t)> recent =
            new List<(Vector3 pos, int who, float t)>();

        // Pour les genres 1 et 2, les bouffées naissent 0,55 m au-dessus du point donné.
        internal static void Add(Vector3 pos, byte kind, int who)
        {
            if (!Allowed) return;
            float now = Time.time;

            if (kind == 1 || kind == 2) pos += Vector3.up * 0.55f;

            // Stale entries are pruned before the check; a repeat means the same who within a
            // squared distance of 0.6, about 0.77 m.
            recent.RemoveAll(r => now - r.t > 0.4f);
            foreach (var r in recent)
                if (r.who == who && (r.pos - pos).sqrMagnitude < 0.6f) return;
            recent.Add((pos, who, now));

            // Base lifetime comes from Cfg.DureeFantome, never below 1.5 s.
            float dur = Mathf.Max(1.5f, (float)Cfg.DureeFantome);
            // Kind 2 gives 3 small puffs with life capped at 2.6 s, kind 1 gives 7 large ones, and
            // any other kind gives 6; with DureeFantome 4, kind 2 lives 2.6 s and the others 4 s.
            int n = kind == 2 ? 3 : kind == 1 ? 7 : 6;
            float cloud = kind == 2 ? 0.22f : kind == 1 ? 0.40f : 0.32f;
            float sz = kind == 2 ? 0.32f : kind == 1 ? 0.50f : 0.42f;
            float life = kind == 2 ? Mathf.Min(2.6f, dur) : dur;

            for (int i = 0; i < n; i++)
            {
                Vector3 off = UnityEngine.Random.insideUnitSphere * cloud;
                // Flattens the vertical spread so the cloud is wider than it is tall.
                off.y *= 0.6f;
                // T0 is set up to 0.12 s in the past so the puffs of one cloud fade in slightly
                // out of step; kind 2 also gets a fainter Peak.
                puffs.Add(new Puff
                {
                    Pos = pos + off,
                    Vel = new Vector3(UnityEngine.Random.Range(-0.05f, 0.05f),
                                      UnityEngine.Random.Range(0.08f, 0.2f),
                                      UnityEngine.Random.Range(-0.05f, 0.05f)),
                    T0 = now - UnityEngine.Random.Range(0f, 0.12f),
                    Size = sz * UnityEngine.Random.Range(0.75f, 1.25f),
                    Grow = UnityEngine.Random.Range(1.6f, 2.4f),
                    Rot = UnityEngine.Random.Range(0f, 360f),
                    RotSpeed = UnityEngine.Random.Range(-18f, 18f),
                    Peak = UnityEngine.Random.Range(0.18f, 0.30f) * (kind == 2 ? 0.8f : 1f),
                    Life = life * UnityEngine.Random.Range(0.85f, 1.1f),
                    Mesh = UnityEngine.Random.Range(0, 4),
                });
            }
            // Keeps at most 260 puffs, discarding the oldest.
            if (puffs.Count > 260) puffs.RemoveRange(0, puffs.Count - 260);
        }

        internal static void Clear()
        {
            puffs.Clear();
            recent.Clear();
        }

        internal static void Render(CreatureManager m)
        {
            if (puffs.Count == 0 || failed) return;
            Camera cam = Camera.main;
            // Without a main camera, or when the manager is not the active local creature, all
            // pending puffs are dropped.
            if (cam == null || !m.IsLocalCreature || !m.Active) { puffs.Clear(); return; }

            float now = Time.time;
            puffs.RemoveAll(p => now - p.T0 > p.Life);
            if (puffs.Count == 0) return;
            // On the first failure, Init sets failed, and the early return above then skips all
            // later frames.
            if (!Init()) return;

            Vector3 camPos = cam.transform.position;
            // Puffs are kept inside 80% of the far clip plane, never less than 2 m.
            float clipR = Mathf.Max(2f, cam.farClipPlane * 0.8f);

            foreach (var p in puffs)
            {
                float a = now - p.T0;
                if (a < 0f) continue;

                // Alpha is the fade-in over 0.3 s, times a fade from 1 to 0.38 between 1.4 s and 3
                // s, times a fade-out over the last max(0.5, 45% of Life) seconds, times Peak.
                // With Life 4 and age 3.5, this gives 0.38 × (0.5 / 1.8 ≈ 0.28) × Peak.
                float morph = Mathf.SmoothStep(0f, 1f, a / 0.3f);
                float fade = a < 1.4f ? 1f : Mathf.Lerp(1f, 0.38f, Mathf.Clamp01((a - 1.4f) / 1.6f));
                float life = Mathf.Clamp01((p.Life - a) / Mathf.Max(0.5f, p.Life * 0.45f));
                float alpha = morph * fade * life * p.Peak;
                if (alpha <= 0.003f) continue;

                // Scale eases from 1 toward Grow. Position drifts with a decaying speed, so the
                // total offset approaches Vel / 0.6; a vertical speed of 0.15 rises at most 0.25
                // m.
                float sc = 1f + (p.Grow - 1f) * (1f - Mathf.Exp(-a * 0.9f));
                Vector3 wp = p.Pos + p.Vel * (1f - Mathf.Exp(-a * 0.6f)) / 0.6f;
                float s = p.Size * sc;

                // Au-delà du plan lointain : centre ramené vers la caméra, taille réduite d'autant.
                float dist = Vector3.Distance(camPos, wp);
                // Position and size are scaled by the same factor t, so the apparent size stays
                // the same. With clipR 800, dist 1000 and s 1, t = 0.799.
                if (dist + s > clipR && dist > 0.01f)
                {
                    float t = Mathf.Clamp((clipR - Mathf.Min(s, clipR * 0.5f)) / dist, 0.02f, 1f);
                    wp = camPos + (wp - camPos) * t;
                    s *= t;
                }
                // Near puffs are dimmed to 0.55 at 1.5 m or less, and far ones are boosted up to
                // 1.25 at 25 m or more.
                alpha *= Mathf.Lerp(0.55f, 1.25f, Mathf.InverseLerp(1.5f, 25f, dist));
                // The disc lies in its local XY plane, so looking along the view ray turns it to
                // face the camera; the roll adds each puff's slow spin.
                Quaternion rot = Quaternion.LookRotation(wp - camPos, cam.transform.up) *
                                 Quaternion.Euler(0f, 0f, p.Rot + p.RotSpeed * a);

                mpb.SetColor("_Color", new Color(Tint.r, Tint.g, Tint.b, Mathf.Clamp01(alpha)));
                // Drawn on layer 0 for this camera only, with shadows and light probes off.
                Graphics.DrawMesh(meshes[p.Mesh], Matrix4x4.TRS(wp, rot, Vector3.one * s),
                                  mat, 0, cam, 0, mpb, false, false, false);
            }
        }

        private static bool Init()
        {
            // A live material means setup has already succeeded.
            if (mat) return true;
            try
            {
                Shader sh = Shader.Find("Hidden/Internal-Colored");
                if (!sh) throw new Exception("shader Internal-Colored introuvable");
                mat = new Material(sh)
                {
                    name = "CreatureFumeeSon",
                    hideFlags = HideFlags.HideAndDontSave,
                    renderQueue = 3150,
                };
                // Alpha blending with culling off, no depth writes and ZTest Always, so puffs are
                // drawn even behind geometry.
                mat.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
                mat.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
                mat.SetInt("_Cull", (int)UnityEngine.Rendering.CullMode.Off);
                mat.SetInt("_ZWrite", 0);
                mat.SetInt("_ZTest", (int)UnityEngine.Rendering.CompareFunction.Always);
                mpb = new MaterialPropertyBlock();
                meshes = new Mesh[4];
                // Fixed seeds 1000, 1077, 1154 and 1231 give four differently shaped blobs.
                for (int i = 0; i < 4; i++) meshes[i] = Blob(1000 + i * 77);
                return true;
            }
            catch (Exception e)
            {
                failed = true;
                Plugin.Log.LogWarning("Creature : fumee de son indisponible (" + e.Message + ")");
                return false;
            }
        }

        // Disque au bord bruité, presque opaque au centre, bord doux.
        private static Mesh Blob(int seed)
        {
            // Random phases make each seed's noise pattern different; Noise sums four sine terms
            // of angle and ring position.
            System.Random R = new System.Random(seed);
            float[] ph = new float[6];
            for (int i = 0; i < ph.Length; i++) ph[i] = (float)R.NextDouble() * 6.283f;

            float Noise(float ang, float rho) =>
                0.50f * Mathf.Sin(ang * 3f + ph[0])
              + 0.30f * Mathf.Sin(ang * 5f + ph[1] + rho * 2f)
              + 0.20f * Mathf.Sin(ang * 9f + ph[2] - rho * 3f)
              + 0.25f * Mathf.Sin(rho * 6f + ph[3] + ang * 2f);

            // One centre vertex plus 7 rings of 40 gives 281 vertices. The alpha shape is carried
            // in vertex colours.
            const int seg = 40, ring = 7;
            var verts = new List<Vector3>();
            var cols = new List<Color>();
            var tris = new List<int>();
            verts.Add(Vector3.zero);
            cols.Add(new Color(1f, 1f, 1f, 0.9f));

            for (int r = 1; r <= ring; r++)
            {
                float rho = r / (float)ring;
                for (int i = 0; i < seg; i++)
                {
                    float ang = i * Mathf.PI * 2f / seg;
                    // The radius uses Noise(ang, 1) for every ring, so all rings share one ragged
                    // outline of roughly 1 ± 0.22 × noise.
                    float radius = 1f + 0.22f * Noise(ang, 1f);
                    float dist = rho * radius;
                    // Alpha falls as (1 - rho)^1.7, is modulated by noise, and is forced to 0 on
                    // the outer ring so the edge fades out fully.
                    float a = Mathf.Pow(1f - rho, 1.7f);
                    a *= Mathf.Clamp01(0.75f + 0.35f * Noise(ang + 1.3f, rho));
                    if (r == ring) a = 0f;
                    verts.Add(new Vector3(Mathf.Cos(ang) * dist, Mathf.Sin(ang) * dist, 0f));
                    cols.Add(new Color(1f, 1f, 1f, Mathf.Clamp01(a)));
                }
            }
            // A fan of 40 triangles joins the centre to ring 1, and two triangles per segment join
            // each pair of rings; vertex index 1 + (r - 1) × seg + i addresses ring r.
            for (int i = 0; i < seg; i++)
            {
                int j = (i + 1) % seg;
                tris.Add(0); tris.Add(1 + j); tris.Add(1 + i);
                for (int r = 1; r < ring; r++)
                {
                    int a0 = 1 + (r - 1) * seg + i, a1 = 1 + (r - 1) * seg + j;
                    int b0 = 1 + r * seg + i, b1 = 1 + r * seg + j;
                    tris.Add(a0); tris.Add(a1); tris.Add(b1);
                    tris.Add(a0); tris.Add(b1); tris.Add(b0);
                }
            }
            Mesh me = new Mesh { name = "CreatureFumeeBlob", hideFlags = HideFlags.HideAndDontSave };
            me.SetVertices(verts);
            me.SetColors(cols);
            me.SetTriangles(tris, 0);
            me.RecalculateBounds();
            return me;
        }
    }
}
