/*
 * Plays a timed "soul leaving" effect for a doll, driven by T, the seconds since Begin. Pure
 * functions of T shape the body's pose, lift, bounce, colour drain and eye glow; Begin, Update and
 * Clear manage live effect records and the Unity objects they own. Begin stores the start time,
 * adds a point light and pulls a ring of motes inward. Update, given the frame's dt, steps each
 * record until Total + 0.2 s and then destroys it; at GhostAt, Step spawns a translucent copy of
 * the doll and a beam of light. Motes live in their own list, so they keep fading after their
 * effect is gone.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace NorteRix
{
    /// <summary>
    /// The doll's soul leaving: a cold translucent glow floats up off the body inside a rising column of
    /// light, while the body twitches and then collapses empty.
    /// </summary>
    internal static class DollSoul
    {
        /// <summary>
        /// Tint shared by the light, the ghost, the beam and every mote; each sets its own alpha.
        /// </summary>
        internal static readonly Color SoulCol = new Color(0.70f, 0.87f, 1.00f);
        /// <summary>
        /// Times in seconds on T. The ghost appears at 0.9 and its progress reaches 1 at 0.9 + 2.4
        /// = 3.3. The collapse runs from 1.55 to 2.05.
        /// </summary>
        internal const float GhostAt = 0.90f, GhostLife = 2.4f, CollapseAt = 1.55f, CollapseDur = 0.5f, Total = 3.4f;

        /// <summary>
        /// Found once by Additive and reused for every material it makes.
        /// </summary>
        private static Shader shader;
        /// <summary>
        /// One material shared by all motes, created by the first AddMote.
        /// </summary>
        private static Material moteMat;
        /// <summary>
        /// Built once by BeamMesh and shared by every beam.
        /// </summary>
        private static Mesh beamMesh;
        /// <summary>
        /// Created on first use in UpdateMotes and reused for every mote's colour.
        /// </summary>
        private static MaterialPropertyBlock mpb;

        /// <summary>Smooth s-curve 0..1 across [e0, e1].</summary>
        internal static float Smooth(float e0, float e1, float x)
        {
            // Smoothstep: clamps x into 0..1 across the range, then applies 3k² − 2k³. For
            // example, e0 = 0, e1 = 1, x = 0.5 gives 0.25 × 2 = 0.5.
            float k = Mathf.Clamp01((x - e0) / (e1 - e0)); return k * k * (3f - 2f * k);
        }

        /// <summary>0 standing/held -> 1 empty on the ground, easing in after the ghost leaves.</summary>
        internal static float Collapse(float T) => Mathf.Clamp01((T - CollapseAt) / CollapseDur) is float c ? c * c : 0f;

        /// <summary>The body is lifted only while its soul is still near it, and set down as it goes.</summary>
        internal static float Lift(float T) =>
            0.16f * Smooth(0.10f, GhostAt, T) * (1f - Smooth(CollapseAt - 0.1f, CollapseAt + 0.25f, T));

        /// <summary>A small damped bounce once the body has hit the ground.</summary>
        internal static float Bounce(float T)
        {
            // 2.05 is CollapseAt + CollapseDur, the moment Collapse reaches 1 and the body lands.
            float k = T - 2.05f;
            if (k <= 0f) return 0f;
            // |sin| makes repeated arches about π/15 ≈ 0.21 s apart, damped by the exponential. At
            // k = 0.1: 0.997 × 0.449 × 0.06 ≈ 0.027.
            return Mathf.Abs(Mathf.Sin(k * 15f)) * Mathf.Exp(-k * 8f) * 0.06f;
        }

        /// <summary>How much of the doll's colour has drained out of it.</summary>
        internal static float Drain(float T) => Smooth(0.6f, 1.9f, T);

        /// <summary>How strongly the eyes glow while the soul is leaving.</summary>
        internal static float EyeGlow(float T) => Smooth(0.08f, 0.45f, T) * (1f - Smooth(0.85f, 1.3f, T));

        /// <summary>
        /// Blends every listed pose field linearly. Body passes Collapse(T) as k, so k = 0 keeps
        /// the trembling pose and k = 1 gives the empty one.
        /// </summary>
        internal static DollVisual.Pose Lerp(DollVisual.Pose a, DollVisual.Pose b, float k)
        {
            return new DollVisual.Pose
            {
                Sit = Mathf.Lerp(a.Sit, b.Sit, k), Bob = Mathf.Lerp(a.Bob, b.Bob, k), Lean = Mathf.Lerp(a.Lean, b.Lean, k),
                Twist = Mathf.Lerp(a.Twist, b.Twist, k),
                HeadPitch = Mathf.Lerp(a.HeadPitch, b.HeadPitch, k), HeadRoll = Mathf.Lerp(a.HeadRoll, b.HeadRoll, k),
                HeadYaw = Mathf.Lerp(a.HeadYaw, b.HeadYaw, k), Breath = Mathf.Lerp(a.Breath, b.Breath, k),
                ArmLX = Mathf.Lerp(a.ArmLX, b.ArmLX, k), ArmLZ = Mathf.Lerp(a.ArmLZ, b.ArmLZ, k),
                ArmRX = Mathf.Lerp(a.ArmRX, b.ArmRX, k), ArmRZ = Mathf.Lerp(a.ArmRZ, b.ArmRZ, k),
                LegLX = Mathf.Lerp(a.LegLX, b.LegLX, k), LegLZ = Mathf.Lerp(a.LegLZ, b.LegLZ, k),
                LegRX = Mathf.Lerp(a.LegRX, b.LegRX, k), LegRZ = Mathf.Lerp(a.LegRZ, b.LegRZ, k),
            };
        }

        /// <summary>
        /// Hashes key and i into one of 1024 steps from 0 to 1. The &amp; 1023 keeps the low ten
        /// bits, so the result stays in range even when the products overflow or go negative. The
        /// same doll always gets the same values.
        /// </summary>
        private static float Var(int key, int i) => ((key * 73856093 ^ i * 19349663) & 1023) / 1023f;

        /// <summary>Empty on the ground, limbs splayed a little differently for each doll.</summary>
        internal static DollVisual.Pose Lying(int key)
        {
            // One random side mirrors both the head roll and the head yaw, so the head turns
            // consistently.
            float side = Var(key, 1) < 0.5f ? -1f : 1f;
            // Each limb gets a per-doll spread. For example, ArmLZ falls between 62 and 102
            // degrees, and ArmRZ between −55 and −100.
            return new DollVisual.Pose
            {
                ArmLZ = 62f + Var(key, 2) * 40f, ArmRZ = -(55f + Var(key, 3) * 45f),
                ArmLX = -20f + Var(key, 4) * 30f, ArmRX = -15f + Var(key, 5) * 30f,
                LegLZ = 8f + Var(key, 6) * 18f, LegRZ = -(6f + Var(key, 7) * 16f),
                LegLX = Var(key, 8) * 22f, LegRX = -Var(key, 9) * 12f,
                HeadRoll = 38f * side, HeadPitch = -8f, HeadYaw = 22f * side,
            };
        }

        /// <summary>Empty while held: limbs hanging, head dropped onto the chest.</summary>
        internal static DollVisual.Pose Hang(int key)
        {
            // Fixed hanging pose. Only the direction of the head roll varies, taken from the same
            // variate Lying uses for its side.
            return new DollVisual.Pose
            {
                ArmLZ = 5f, ArmRZ = -4f, ArmLX = 8f, ArmRX = 4f,
                LegLX = 6f, LegRX = -4f, LegLZ = 3f, LegRZ = -2f,
                HeadPitch = 42f, HeadRoll = Var(key, 1) < 0.5f ? 24f : -24f, Lean = 6f,
            };
        }

        /// <summary>
        /// Returns the same fixed pose for every key.
        /// </summary>
        internal static DollVisual.Pose Tumble(int key)
        {
            return new DollVisual.Pose
            {
                ArmLZ = 75f, ArmRZ = -70f, LegLZ = 18f, LegRZ = -14f, LegLX = 12f,
                HeadRoll = 30f, HeadPitch = -10f,
            };
        }

        /// <summary>The body while its soul leaves: arms thrown up and trembling, then collapsing empty.</summary>
        internal static DollVisual.Pose Body(int key, float T, float t, bool held)
        {
            // Trembling strength: 1.25 scale before T = 0.3, then 0.7, fading linearly to zero at
            // T = 1.5. At T = 0.1 it is about 0.933 × 1.25 ≈ 1.17; at T = 0.75 it is 0.5 × 0.7 =
            // 0.35.
            float shake = Mathf.Clamp01(1f - T / 1.5f) * (T < 0.3f ? 1.25f : 0.7f);
            // t is a separate clock (Step passes Time.time). Each joint uses a different
            // frequency, so the limbs shake out of step with each other.
            var p = new DollVisual.Pose
            {
                ArmLZ = 108f + Mathf.Sin(t * 53f) * 13f * shake, ArmRZ = -108f + Mathf.Sin(t * 47f + 1f) * 13f * shake,
                ArmLX = -28f + Mathf.Sin(t * 41f) * 8f * shake, ArmRX = -28f + Mathf.Sin(t * 37f + 2f) * 8f * shake,
                LegLX = 9f + Mathf.Sin(t * 43f) * 6f * shake, LegRX = -9f + Mathf.Sin(t * 51f) * 6f * shake,
                LegLZ = 7f, LegRZ = -7f,
                HeadPitch = -40f + Mathf.Sin(t * 59f) * 5f * shake,
                HeadRoll = Mathf.Sin(t * 61f + 2f) * 9f * shake,
                HeadYaw = Mathf.Sin(t * 39f + 3f) * 7f * shake,
                Lean = -17f,
                Twist = Mathf.Sin(t * 29f + 4f) * 6f * shake,
                Breath = 0.06f * Smooth(0.1f, 0.8f, T),
            };
            // The collapse weight is 0 until T = 1.55 and eases in quadratically. At T = 1.8, c =
            // 0.5, so the empty pose has weight 0.25.
            return Lerp(p, held ? Hang(key) : Lying(key), Collapse(T));
        }

        /// <summary>
        /// State of one running effect, owned by fxs from Begin until Kill.
        /// </summary>
        private sealed class Fx
        {
            /// <summary>
            /// Key and Size are passed on to DollVisual.Build and DollSfx.Soul; Key also phases the
            /// ghost's sway and flicker.
            /// </summary>
            public int Key, Size;
            /// <summary>
            /// H is the doll height used for offsets, light range and ghost scale; T0 is the
            /// Time.time at Begin.
            /// </summary>
            public float H, T0;
            /// <summary>
            /// May be destroyed during the effect; Step then falls back on GhostBase.
            /// </summary>
            public Transform Body;
            /// <summary>
            /// Null until T reaches GhostAt; it is built only once per effect.
            /// </summary>
            public DollVisual Ghost;
            public Material GhostMat;
            /// <summary>
            /// Set once when the ghost is spawned, so the ghost no longer follows the body after
            /// that.
            /// </summary>
            public Vector3 GhostBase;
            public float GhostYaw;
            public Light Light;
            public GameObject Beam;
            public Material BeamMat;
            /// <summary>
            /// Time of the next allowed wisp; it starts at 0, so the first wisp is immediate.
            /// </summary>
            public float NextMote;
            /// <summary>
            /// Guards the one-shot burst of motes near the end of the ghost's life.
            /// </summary>
            public bool Burst;
        }

        /// <summary>
        /// Every live effect. Update walks it backwards so RemoveAt never skips an entry.
        /// </summary>
        private static readonly List<Fx> fxs = new List<Fx>();

        /// <summary>
        /// Builds an additive material: SrcAlpha/One blending, no culling, no depth write, depth
        /// test LEqual. The queues order the draws as beam 3140, ghost 3150, motes 3160. Returns
        /// null when the shader is not found, and every caller checks for that.
        /// </summary>
        private static Material Additive(int queue)
        {
            if (!shader) shader = Shader.Find("Hidden/Internal-Colored");
            if (!shader) return null;
            var m = new Material(shader) { hideFlags = HideFlags.HideAndDontSave, renderQueue = queue };
            m.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
            m.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.One);
            m.SetInt("_Cull", 0);
            m.SetInt("_ZWrite", 0);
            m.SetInt("_ZTest", 4);   // LEqual
            return m;
        }

        /// <summary>
        /// Starts one effect at the body. Any exception is logged instead of thrown; if it happens
        /// after fxs.Add, the record stays and is stepped normally.
        /// </summary>
        internal static void Begin(int key, int size, float h, Transform body)
        {
            try
            {
                var f = new Fx { Key = key, Size = size, H = h, T0 = Time.time, Body = body };
                var go = new GameObject("CreatureAmeLumiere");
                f.Light = go.AddComponent<Light>();
                f.Light.type = LightType.Point; f.Light.color = SoulCol; f.Light.intensity = 0f;
                // The range grows with height: h = 1 gives 4.5.
                f.Light.range = 2.5f + h * 2f; f.Light.shadows = LightShadows.None;
                // The light starts at intensity 0; Step ramps it up.
                go.transform.position = body.position + Vector3.up * h * 0.5f;
                fxs.Add(f);

                // a ring of motes drawn into the body straight away
                Vector3 o = body.position + Vector3.up * h * 0.5f;
                // 14 motes about 25.7° apart, each jittered by up to ±10°, 0.6–1.1 out from the
                // body. They have zero velocity and pull 7 toward o, so UpdateMotes draws them
                // into the body.
                for (int i = 0; i < 14; i++)
                {
                    Vector3 dir = Quaternion.Euler(0f, i * (360f / 14f) + UnityEngine.Random.Range(-10f, 10f), 0f) * Vector3.forward;
                    AddMote(o + dir * UnityEngine.Random.Range(0.6f, 1.1f) + Vector3.up * UnityEngine.Random.Range(-0.3f, 0.5f),
                            Vector3.zero, UnityEngine.Random.Range(0.45f, 0.70f), UnityEngine.Random.Range(0.018f, 0.032f), o, 7f);
                }
                DollSfx.Soul(o, size);
                Plugin.Log.LogInfo("Creature : [Poupee] " + key + " perd son ame (effet)");
            }
            catch (Exception ex) { Plugin.Log.LogWarning("Creature : [Poupee] effet d'ame impossible (" + ex.Message + ")"); }
        }

        /// <summary>
        /// Advances every effect, then every mote, by one frame.
        /// </summary>
        internal static void Update(float dt)
        {
            float now = Time.time;
            for (int i = fxs.Count - 1; i >= 0; i--)
            {
                var f = fxs[i];
                float T = now - f.T0;
                // A 0.2 s margin past Total, after which the effect's objects are destroyed.
                if (T >= Total + 0.2f)
                {
                    Kill(f);
                    fxs.RemoveAt(i);
                    continue;
                }
                // a failing effect is removed rather than left behind
                try { Step(f, T, dt); }
                catch (Exception ex) { Plugin.Log.LogWarning("Creature : [Poupee] effet d'ame (" + ex.Message + ")"); Kill(f); fxs.RemoveAt(i); }
            }
            // Motes are updated independently of fxs, so they finish fading even after their
            // effect is killed.
            UpdateMotes(dt);
        }

        private static void Step(Fx f, float T, float dt)
        {
            float h = f.H;
            // The glow point sits 0.55 h along the body's up axis. Without a body it falls back to
            // the ghost anchor plus 0.5 h.
            Vector3 bodyPos = f.Body ? f.Body.position + f.Body.up * h * 0.55f : f.GhostBase + Vector3.up * h * 0.5f;
            float glow;

            // The soul
            if (T >= GhostAt && f.Ghost == null)
            {
                // Anchored to the body once, at the moment of spawning.
                f.GhostBase = f.Body ? f.Body.position : bodyPos - Vector3.up * h * 0.5f;
                f.GhostYaw = f.Body ? f.Body.eulerAngles.y : 0f;
                // The ghost is a full doll built from the same key. Every renderer gets the single
                // additive ghost material, or is disabled when that material is missing.
                f.Ghost = DollVisual.Build(f.Key, f.Size, h);
                f.Ghost.Root.name = "CreatureAme";
                f.GhostMat = Additive(3150);
                HolyFire.Whiten(f.Ghost.Root);
                foreach (Renderer r in f.Ghost.Root.GetComponentsInChildren<Renderer>(true))
                {
                    if (f.GhostMat) r.sharedMaterial = f.GhostMat;
                    else r.enabled = false;
                    r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    r.receiveShadows = false;
                }
                // Starts the ghost in the body's trembling pose at the moment of parting, passing
                // 1. Later frames pass dt × 0.35.
                f.Ghost.Apply(Body(f.Key, T, Time.time, false), 1f);

                f.BeamMat = Additive(3140);
                if (f.BeamMat)
                {
                    f.Beam = new GameObject("CreatureAmeRayon");
                    var mf = f.Beam.AddComponent<MeshFilter>(); mf.sharedMesh = BeamMesh();
                    var mr = f.Beam.AddComponent<MeshRenderer>();
                    mr.sharedMaterial = f.BeamMat; mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; mr.receiveShadows = false;
                    // The beam mesh is one unit tall with a radius of 1 to 1.6. This scale makes
                    // it 2.8 high and 0.16 + 0.22 h across at the base, set just below the anchor.
                    f.Beam.transform.position = f.GhostBase - Vector3.up * 0.05f;
                    f.Beam.transform.localScale = new Vector3(0.16f + h * 0.22f, 2.8f, 0.16f + h * 0.22f);
                }
            }

            if (f.Ghost != null && f.Ghost.Root)
            {
                // Ghost progress. T = 0.9 gives 0, T = 2.1 gives 0.5, T = 3.3 gives 1.
                float s = Mathf.Clamp01((T - GhostAt) / GhostLife);
                // it drifts up off the body, stretching as it goes
                float lift = 1.9f * Mathf.Pow(s, 1.45f);
                // The sway grows with s and is phased by Key, so different dolls drift
                // differently.
                Vector3 sway = new Vector3(Mathf.Sin(s * 7f + f.Key) * 0.07f, 0f, Mathf.Cos(s * 5.3f + f.Key) * 0.07f) * s;
                Transform gt = f.Ghost.Root.transform;
                // The rise accelerates. At s = 0.5, lift = 1.9 × 0.5^1.45 ≈ 0.70.
                gt.position = f.GhostBase + Vector3.up * lift + sway;
                gt.rotation = Quaternion.Euler(Mathf.Sin(s * 9f) * 4f, f.GhostYaw + s * 55f, Mathf.Cos(s * 8f) * 5f);
                // Stretches as it rises: at s = 1 it is 0.8 h wide and 1.45 h tall.
                gt.localScale = new Vector3(h * (1f - 0.2f * s), h * (1f + 0.45f * s), h * (1f - 0.2f * s));
                // arms raised into the light
                float tg = Time.time;
                var soulP = new DollVisual.Pose
                {
                    ArmLZ = 160f + Mathf.Sin(tg * 3f) * 8f, ArmRZ = -160f - Mathf.Sin(tg * 3.4f) * 8f,
                    ArmLX = -10f, ArmRX = -10f,
                    LegLX = 14f + Mathf.Sin(tg * 2.6f) * 10f, LegRX = 10f + Mathf.Sin(tg * 2.6f + 1.4f) * 10f,
                    LegLZ = 2f, LegRZ = -2f,
                    HeadPitch = -30f, Lean = -6f, Breath = 0.04f,
                };
                // The small factor makes the pose change gradual rather than a snap.
                f.Ghost.Apply(soulP, dt * 0.35f);

                // Alpha fades in over s 0–0.1 and out over s 0.55–1. It peaks at 0.62, with a
                // flicker between 86% and 100%.
                float g = 0.62f * Smooth(0f, 0.10f, s)
                          * (1f - Smooth(0.55f, 1f, s))
                          * (0.86f + 0.14f * Mathf.Sin(tg * 23f + f.Key));
                if (f.GhostMat)
                    f.GhostMat.SetColor("_Color", new Color(SoulCol.r, SoulCol.g, SoulCol.b, g));

                if (f.BeamMat)
                {
                    // the soul's own rising light, fading out as it goes
                    float fade = 0.26f * Smooth(0f, 0.15f, s) * (1f - Smooth(0.45f, 0.95f, s));
                    // The beam's alpha peaks at 0.26 and is gone by s = 0.95, before the ghost
                    // itself fades.
                    f.BeamMat.SetColor("_Color", new Color(SoulCol.r, SoulCol.g, SoulCol.b, fade));
                }

                // wisps trailing off the top of it
                Vector3 top = gt.position + Vector3.up * h * 0.55f;
                // One wisp every 0.045 s while s is between 0.05 and 0.85, still subject to
                // AddMote's cap.
                if (s > 0.05f && s < 0.85f && Time.time >= f.NextMote)
                {
                    f.NextMote = Time.time + 0.045f;
                    AddMote(top + UnityEngine.Random.insideUnitSphere * h * 0.25f,
                            Vector3.up * UnityEngine.Random.Range(0.10f, 0.35f) + UnityEngine.Random.insideUnitSphere * 0.2f,
                            UnityEngine.Random.Range(0.8f, 1.5f), UnityEngine.Random.Range(0.014f, 0.030f), Vector3.zero, 0f);
                }
                // Fires once at s = 0.8, which is T ≈ 2.82; Burst stops it repeating.
                if (s >= 0.8f && !f.Burst)
                {
                    f.Burst = true;
                    for (int i = 0; i < 22; i++)
                        AddMote(top + UnityEngine.Random.insideUnitSphere * h * 0.3f,
                                UnityEngine.Random.insideUnitSphere * 1.1f + Vector3.up * 0.7f,
                                UnityEngine.Random.Range(0.7f, 1.4f), UnityEngine.Random.Range(0.016f, 0.036f), Vector3.zero, 0f);
                }
                // The light follows the ghost's alpha, peaking near 0.62 × 3.2 ≈ 2.
                glow = g * 3.2f;
                // the light follows the soul up
                if (f.Light) f.Light.transform.position = Vector3.Lerp(bodyPos, top, Smooth(0f, 0.25f, s));
            }
            else
            {
                // Before the ghost appears, the light ramps to 2.2 by T = 0.7, flickering between
                // 60% and 100% of that.
                glow = 2.2f * Smooth(0.05f, 0.7f, T) * (0.8f + 0.2f * Mathf.Sin(Time.time * 31f));
                if (f.Light) f.Light.transform.position = bodyPos;
            }
            if (f.Light) f.Light.intensity = glow;
        }

        /// <summary>
        /// Destroys only this effect's own objects. The shared mote material, beam mesh and any
        /// motes are left alone.
        /// </summary>
        private static void Kill(Fx f)
        {
            f.Ghost?.Destroy();
            f.Ghost = null;
            if (f.GhostMat) UnityEngine.Object.Destroy(f.GhostMat);
            if (f.Beam) UnityEngine.Object.Destroy(f.Beam);
            if (f.BeamMat) UnityEngine.Object.Destroy(f.BeamMat);
            if (f.Light) UnityEngine.Object.Destroy(f.Light.gameObject);
        }

        /// <summary>
        /// Removes all effects and motes at once; the cached shader, mote material and beam mesh
        /// stay.
        /// </summary>
        internal static void Clear()
        {
            foreach (var f in fxs) Kill(f);
            fxs.Clear();
            foreach (var m in motes)
                if (m.T) UnityEngine.Object.Destroy(m.T.gameObject);
            motes.Clear();
        }

        // ---------------------------------------------------------------
        // Motes
        // ---------------------------------------------------------------

        private sealed class Mote
        {
            /// <summary>
            /// Also removed from the list if destroyed elsewhere.
            /// </summary>
            public Transform T;
            public Renderer R;
            /// <summary>
            /// Velocity, used only when Pull is 0.
            /// </summary>
            public Vector3 V;
            /// <summary>
            /// Life is in seconds, S is the starting scale, Pull is the approach rate toward
            /// Target.
            /// </summary>
            public float Age, Life, S, Pull;
            public Vector3 Target;
        }

        private static readonly List<Mote> motes = new List<Mote>();

        /// <summary>
        /// Returns silently, adding nothing, when there is no material or the list already holds
        /// more than 160 motes.
        /// </summary>
        private static void AddMote(Vector3 at, Vector3 v, float life, float size, Vector3 target, float pull)
        {
            if (!moteMat) moteMat = Additive(3160);
            if (!moteMat || motes.Count > 160) return;
            var go = new GameObject("CreatureAmePoussiere");
            var mf = go.AddComponent<MeshFilter>(); mf.sharedMesh = HolyFire.White(DollVisual.Mesh(1));
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = moteMat; mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = false;
            go.transform.position = at;
            // Size is a uniform scale on the shared mesh.
            go.transform.localScale = Vector3.one * size;
            motes.Add(new Mote { T = go.transform, R = mr, V = v, Life = life, S = size, Target = target, Pull = pull });
        }

        private static void UpdateMotes(float dt)
        {
            if (motes.Count == 0) return;
            // One block reused for every mote, with _Color overwritten before each
            // SetPropertyBlock.
            if ((object)mpb == null) mpb = new MaterialPropertyBlock();
            for (int i = motes.Count - 1; i >= 0; i--)
            {
                var m = motes[i];
                m.Age += dt;
                // Drops motes that have expired or whose object was destroyed.
                if (!m.T || m.Age >= m.Life)
                {
                    if (m.T) UnityEngine.Object.Destroy(m.T.gameObject);
                    motes.RemoveAt(i);
                    continue;
                }
                float k = m.Age / m.Life;
                // Exponential approach whose rate grows with age. With Pull 7, k = 0.5 and dt =
                // 0.016, about 9.6% of the remaining distance is covered this frame.
                if (m.Pull > 0f)
                {
                    // drawn into the body - accelerating as it goes
                    m.T.position = Vector3.Lerp(m.T.position, m.Target, 1f - Mathf.Exp(-dt * m.Pull * (0.4f + k)));
                }
                else
                {
                    // Drag of 1.3 per second plus an upward drift of 0.35 units/s².
                    m.V *= (1f - 1.3f * dt);
                    m.V += Vector3.up * 0.35f * dt;
                    m.T.position += m.V * dt;
                }
                // Shrinks quadratically: at half its life a mote is 0.75 of S.
                m.T.localScale = Vector3.one * m.S * (1f - k * k);
                // Pulled motes fade in over the first 30% of their life; all motes fade out
                // linearly. The flicker is phased by the list index.
                float a = (m.Pull > 0f ? Smooth(0f, 0.3f, k) : 1f) * (1f - k) * (0.75f + 0.25f * Mathf.Sin(m.Age * 40f + i));
                mpb.SetColor("_Color", new Color(SoulCol.r * 1.1f, SoulCol.g * 1.05f, 1.0f, a));
                m.R.SetPropertyBlock(mpb);
            }
        }

        // ---------------------------------------------------------------
        // The beam of light it rises in
        // ---------------------------------------------------------------

        private static Mesh BeamMesh()
        {
            // Built once and shared by every beam; it is never destroyed by Kill or Clear.
            if (beamMesh != null) return beamMesh;
            var v = new List<Vector3>(); var c = new List<Color>(); var t = new List<int>();
            // 7 rings of 21 vertices. The last vertex of each ring repeats the first so the seam
            // closes.
            const int rings = 6, seg = 20;
            for (int r = 0; r <= rings; r++)
            {
                float k = r / (float)rings;
                // Alpha is 0 at the base, full by k = 0.08, then falls as (1 − k)^1.6. Ring 1 (k ≈
                // 0.167) gets about 0.75; the top ring gets 0.
                float alpha = Mathf.Clamp01(k / 0.08f) * Mathf.Pow(1f - k, 1.6f);
                // Widens from radius 1 at the base to 1.6 at the top.
                float rad = 1f + k * 0.6f;
                for (int s = 0; s <= seg; s++)
                {
                    float a = s / (float)seg * Mathf.PI * 2f;
                    v.Add(new Vector3(Mathf.Cos(a) * rad, k, Mathf.Sin(a) * rad));
                    c.Add(new Color(1f, 1f, 1f, alpha));
                }
            }
            for (int r = 0; r < rings; r++)
            {
                for (int s = 0; s < seg; s++)
                {
                    // Corners of one quad between ring r and ring r + 1. For r = 0, s = 0 they are
                    // 0, 1, 21 and 22.
                    int a = r * (seg + 1) + s, b = a + 1, cc = a + (seg + 1), d = cc + 1;
                    // Two triangles per quad. Culling is off in Additive, so both sides of the
                    // tube draw.
                    t.Add(a); t.Add(cc); t.Add(b); t.Add(b); t.Add(cc); t.Add(d);
                }
            }
            beamMesh = new Mesh { name = "CreatureAmeRayon", hideFlags = HideFlags.DontSave };
            beamMesh.SetVertices(v); beamMesh.SetColors(c); beamMesh.SetTriangles(t, 0);
            beamMesh.RecalculateBounds();
            return beamMesh;
        }
    }
}
