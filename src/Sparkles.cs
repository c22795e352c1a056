/*
 * Step runs each frame per tracked key with a size before and after. While the size changes, it
 * fires a burst when the change starts or reverses direction, then a steady trickle, and a smaller
 * burst when the change stops. Every sparkle is emitted by One into a single world-space
 * ParticleSystem that Init builds on first use, with its own emission off. Per-key state lives in
 * tracks, and Cleanup drops keys unseen for 5 s or whose Unity object is destroyed. After an Init
 * failure, failed prevents any retry.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace NorteRix
{
    internal static class Sparkles
    {
        /// <summary>
        /// Off when the global switch is missing or off; for the local creature it is also off when
        /// its own switch exists and is off.
        /// </summary>
        private static bool Enabled(CreatureManager m)
        {
            if (Cfg.PaillettesActives == null || !Cfg.PaillettesActives.B) return false;
            if (m != null && m.IsLocalCreature &&
                Cfg.PaillettesCreature != null && !Cfg.PaillettesCreature.B) return false;
            return true;
        }

        // Chaque clé a son accumulateur et son état.
        private sealed class Track
        {
            /// <summary>
            /// Acc holds the fractional sparkles owed to the trickle; Active and Shrinking record
            /// whether a change is under way and its direction.
            /// </summary>
            public float Acc;
            public bool Active, Shrinking;
            /// <summary>
            /// LastSeen is read by Cleanup to expire keys.
            /// </summary>
            public float LastSeen;
        }
        private static readonly Dictionary<object, Track> tracks = new Dictionary<object, Track>();
        private static readonly List<object> dead = new List<object>();

        // Une palette d'ors et d'iris : une poussière noire passerait inaperçue sur le noir.
        private static readonly Color[] palette =
        {
            new Color(1f, 0.86f, 0.42f), new Color(1f, 0.97f, 0.88f),
            new Color(0.62f, 0.9f, 1f),  new Color(1f, 0.62f, 0.88f),
            new Color(1f, 0.78f, 0.3f),
        };

        private static ParticleSystem ps;
        private static Material mat;
        private static Texture2D tex;
        private static bool failed;

        internal static void Step(CreatureManager m, object key, Vector3 feet,
                                  float before, float after, bool local, float dt)
        {
            if (key == null || dt <= 0f) return;
            // The first call for a key creates its Track.
            if (!tracks.TryGetValue(key, out Track t)) { t = new Track(); tracks[key] = t; }
            t.LastSeen = Time.time;

            float d = after - before;
            // Changes of 0.00001 or less count as no change.
            bool changing = Mathf.Abs(d) > 0.00001f;

            // Active is kept in step while effects are off or unavailable, so turning them on
            // mid-change does not fire a start burst, and a stop that happened while off fires no
            // end burst later.
            if (!Enabled(m) || !Init())
            {
                t.Active = changing;
                return;
            }

            if (changing)
            {
                bool shrink = d < 0f;
                // Starting or reversing direction resets the accumulator and emits a burst sized
                // by the larger of the two sizes: 8 sparkles when local, 14 otherwise.
                if (!t.Active || t.Shrinking != shrink)
                {
                    t.Active = true;
                    t.Shrinking = shrink;
                    t.Acc = 0f;
                    Burst(feet, Mathf.Max(before, after), shrink, local ? 8 : 14);
                }
                // The trickle rate is 22 per second when local and 38 otherwise; at 38 per second
                // and a dt of 0.016, Acc gains 0.608 per frame, giving about 3 sparkles every 5
                // frames.
                t.Acc += dt * (local ? 22f : 38f);
                while (t.Acc >= 1f) { t.Acc -= 1f; One(feet, after, shrink, false); }
                return;
            }

            // End of change: a closing burst of 5 or 9 in the last direction.
            if (t.Active)
            {
                t.Active = false;
                Burst(feet, after, t.Shrinking, local ? 5 : 9);
            }
        }

        internal static void Cleanup()
        {
            // Keys are gathered in dead first because the dictionary cannot be changed while it is
            // being enumerated.
            dead.Clear();
            foreach (var kv in tracks)
            {
                bool gone = Time.time - kv.Value.LastSeen > 5f;
                // A destroyed Unity object compares as false, so its key is dropped even if it was
                // seen recently.
                if (!gone && kv.Key is UnityEngine.Object uo && !uo) gone = true;
                if (gone) dead.Add(kv.Key);
            }
            foreach (var k in dead) tracks.Remove(k);
        }

        private static void Burst(Vector3 feet, float size, bool shrinking, int count)
        {
            for (int i = 0; i < count; i++) One(feet, size, shrinking, true);
        }

        private static void One(Vector3 feet, float size, bool shrinking, bool burst)
        {
            // Size is floored at 0.12. The spawn ring radius is 0.12 + 0.38 × s, which is 0.5 m at
            // s = 1 and jittered by 0.75 to 1.15; height is 0.05 to 1.75 × s above the feet.
            float s = Mathf.Max(size, 0.12f);
            float r0 = 0.12f + 0.38f * s;
            float ang = UnityEngine.Random.value * Mathf.PI * 2f;
            Vector3 horiz = new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang));
            float rise = UnityEngine.Random.Range(0.05f, 1.75f) * s;
            Vector3 p = feet + horiz * r0 * UnityEngine.Random.Range(0.75f, 1.15f) + Vector3.up * rise;

            // Grandir = part vers l'extérieur, rapetisser = revient vers le centre.
            Vector3 v = shrinking
                ? -horiz * UnityEngine.Random.Range(0.25f, 0.6f) * s
                  + Vector3.down * UnityEngine.Random.Range(0.1f, 0.5f) * s
                : horiz * UnityEngine.Random.Range(0.3f, 0.8f) * s
                  + Vector3.up * UnityEngine.Random.Range(0.4f, 1.1f) * s;
            // Burst sparkles move 1.6 times faster than trickle ones, and a small random drift is
            // then added to all.
            if (burst) v *= 1.6f;
            v += new Vector3(UnityEngine.Random.Range(-0.08f, 0.08f),
                             UnityEngine.Random.Range(-0.05f, 0.1f),
                             UnityEngine.Random.Range(-0.08f, 0.08f));

            // The colour is picked from the palette with alpha 0.65 to 0.9.
            Color c = palette[UnityEngine.Random.Range(0, palette.Length)];
            c.a = UnityEngine.Random.Range(0.65f, 0.9f);

            // Mathf.Lerp clamps s, so sizes above 1 do not enlarge sparkles beyond 0.075. Lifetime
            // is 0.45 to 0.95 s. The position is used exactly as given.
            var ep = new ParticleSystem.EmitParams
            {
                position = p,
                velocity = v,
                startSize = UnityEngine.Random.Range(0.035f, 0.075f) * Mathf.Lerp(0.45f, 1f, s),
                startLifetime = UnityEngine.Random.Range(0.45f, 0.95f),
                startColor = c,
                rotation = UnityEngine.Random.Range(0f, 360f),
                applyShapeToPosition = false,
            };
            ps.Emit(ep, 1);
        }

        private static bool Init()
        {
            // An existing system means setup is done; a recorded failure means it is never
            // retried.
            if (ps) return true;
            if (failed) return false;
            try
            {
                // D'abord la texture : échec -> aucun objet persistant créé.
                float[] star = HudArt.Star();
                const int S = 64;
                tex = new Texture2D(S, S, TextureFormat.RGBA32, true)
                {
                    name = "CreaturePaillette",
                    hideFlags = HideFlags.HideAndDontSave,
                    wrapMode = TextureWrapMode.Clamp,
                };
                var px = new Color32[S * S];
                for (int i = 0; i < px.Length; i++)
                {
                    float a = Mathf.Clamp01(star[i * 4 + 3]);
                    px[i] = new Color32(255, 255, 255, (byte)(a * 255f));
                }
                tex.SetPixels32(px);
                // Builds mipmaps and makes the texture no longer readable.
                tex.Apply(true, true);

                // Additif, avec replis sur d'autres shaders.
                Shader sh = Shader.Find("Legacy Shaders/Particles/Additive")
                            ?? Shader.Find("Mobile/Particles/Additive")
                            ?? Shader.Find("Sprites/Default")
                            ?? Shader.Find("UI/Default");
                if (!sh) throw new Exception("aucun shader de particules");
                mat = new Material(sh) { hideFlags = HideFlags.HideAndDontSave };
                mat.mainTexture = tex;
                mat.renderQueue = 3100;

                var go = new GameObject("CreaturePaillettes");
                UnityEngine.Object.DontDestroyOnLoad(go);
                go.SetActive(false);              // configurer avant de lancer
                ps = go.AddComponent<ParticleSystem>();
                // Emission and shape are disabled below, so particles appear only through Emit, up
                // to 600 at a time, simulated in world space even off screen.
                ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

                var main = ps.main;
                main.playOnAwake = false;
                main.loop = true;
                main.simulationSpace = ParticleSystemSimulationSpace.World;
                main.maxParticles = 600;
                main.gravityModifier = 0f;
                main.cullingMode = ParticleSystemCullingMode.AlwaysSimulate;

                var em = ps.emission; em.enabled = false;
                var sh2 = ps.shape; sh2.enabled = false;

                // Scintille : la taille pulse puis se résorbe à la fin.
                var so = ps.sizeOverLifetime;
                so.enabled = true;
                // Size pulses twice and then shrinks to 0 at the end of life.
                var curve = new AnimationCurve(
                    new Keyframe(0f, 0.2f), new Keyframe(0.15f, 1f),
                    new Keyframe(0.35f, 0.55f), new Keyframe(0.55f, 1f),
                    new Keyframe(0.75f, 0.5f), new Keyframe(1f, 0f));
                so.size = new ParticleSystem.MinMaxCurve(1f, curve);

                var col = ps.colorOverLifetime;
                col.enabled = true;
                var grad = new Gradient();
                // Alpha rises from 0 to 1 over the first 10% of life, is at 0.8 by 70%, and
                // reaches 0 at the end.
                grad.SetKeys(
                    new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                    new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.1f),
                            new GradientAlphaKey(0.8f, 0.7f), new GradientAlphaKey(0f, 1f) });
                col.color = grad;

                // Un petit tour, rien de trop démonstratif.
                var rot = ps.rotationOverLifetime;
                rot.enabled = true;
                // Each sparkle gets a random spin rate between -3 and 3.
                rot.z = new ParticleSystem.MinMaxCurve(-3f, 3f);

                // La vitesse est amortie.
                var lv = ps.limitVelocityOverLifetime;
                lv.enabled = true;
                // Speeds above 0.2 are damped with a factor of 0.08.
                lv.dampen = 0.08f;
                lv.limit = new ParticleSystem.MinMaxCurve(0.2f);

                var r = go.GetComponent<ParticleSystemRenderer>();
                r.sharedMaterial = mat;
                r.renderMode = ParticleSystemRenderMode.Billboard;
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                r.receiveShadows = false;
                // The minimum screen size is set very low so distant sparkles can stay tiny.
                r.minParticleSize = 0.0005f;

                go.SetActive(true);
                ps.Play();
                Plugin.Log.LogInfo("Creature : paillettes pretes (shader " + sh.name + ").");
                return true;
            }
            catch (Exception e)
            {
                failed = true;
                Plugin.Log.LogWarning("Creature : paillettes indisponibles (" + e.Message + ")");
                return false;
            }
        }
    }
}
