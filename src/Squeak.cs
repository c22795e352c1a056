/*
 * Builds three short mouse-squeak clips by synthesis on first use and plays one at random as a 3D
 * sound attached to a transform. Step plays one when a value falls from full, and DebugPlay plays
 * one at the local player even when squeaks are switched off. Init caches the clips in a static
 * array. Each playback uses its own temporary GameObject, which is destroyed once the clip ends.
 */
using System;
using UnityEngine;
using UnityEngine.Audio;

namespace NorteRix
{
    internal static class Squeak
    {
        const int Rate = 44100;
        static AudioClip[] clips;
        static float lastLocal;

        /// <summary>
        /// True when the setting is missing or its B flag is set.
        /// </summary>
        internal static bool Enabled => Cfg.CriSouris == null || Cfg.CriSouris.B;

        internal static void Step(Transform follow, float before, float cur)
        {
            // Plays only on a drop from full. For example, a change from 1.0 to 0.8 plays a
            // squeak, but a change from 0.9 to 0.8 does not.
            if (before >= 0.999f && cur < before) Play(follow);
        }

        internal static void Play(Transform follow)
        {
            if (!Enabled || !follow) return;
            try
            {
                Init();
                var v = Cfg.SourisVolume != null ? Cfg.SourisVolume.Value : 0.8f;
                if (v <= 0f) return;
                var clip = clips[UnityEngine.Random.Range(0, clips.Length)];
                var go = new GameObject("CreatureCriSouris");
                go.transform.SetParent(follow, false);
                go.transform.localPosition = Vector3.up * 0.15f;
                var src = go.AddComponent<AudioSource>();
                src.clip = clip;
                src.spatialBlend = 1f;
                src.rolloffMode = AudioRolloffMode.Linear;
                src.minDistance = 2f;
                src.maxDistance = Mathf.Max(3f, Cfg.CriSourisPortee != null ? Cfg.CriSourisPortee.V : 18f);
                src.dopplerLevel = 0f;
                src.pitch = UnityEngine.Random.Range(0.92f, 1.1f);
                src.volume = Mathf.Clamp01(v);
                src.outputAudioMixerGroup = GeneratorModel.Mixer();
                src.Play();
                // The lifetime is divided by pitch because a higher pitch shortens playback. A
                // 0.305 s clip at pitch 1.1 lasts about 0.277 s, so the object is destroyed after
                // about 0.477 s.
                UnityEngine.Object.Destroy(go, clip.length / src.pitch + 0.2f);
            }
            catch (Exception ex) { Plugin.Log.LogWarning("Creature : cri de souris impossible (" + ex.Message + ")"); }
        }

        internal static void DebugPlay()
        {
            var me = PlayerAvatar.instance;
            // Ignores calls that come less than 0.3 s after the last one.
            if (Time.time - lastLocal < 0.3f) return;
            lastLocal = Time.time;
            var wasOn = Cfg.CriSouris == null || Cfg.CriSouris.B;
            // Forces Enabled to true so that Play does not return early. Afterwards the setting is
            // set back to 1 or 0, depending on its earlier state.
            if (Cfg.CriSouris != null) Cfg.CriSouris.V = 1f;
            Play(me ? me.transform : (Camera.main ? Camera.main.transform : null));
            if (Cfg.CriSouris != null) Cfg.CriSouris.V = wasOn ? 1f : 0f;
        }

        static void Init()
        {
            // Builds the clips once, on the first Play.
            if (clips != null) return;
            clips = new[]
            {
                Make("creature_souris_1", new[] { (0f, 0.095f, 1f), (0.17f, 0.085f, 1.06f) }, 11),
                Make("creature_souris_2", new[] { (0f, 0.075f, 1.04f), (0.12f, 0.075f, 0.98f), (0.24f, 0.09f, 1.1f) }, 23),
                Make("creature_souris_3", new[] { (0f, 0.16f, 0.94f), (0.24f, 0.08f, 1.08f) }, 37),
            };
        }

        static AudioClip Make(string name, (float start, float dur, float f0)[] chirps, int seed)
        {
            // The length is the latest chirp end plus a 0.05 s tail. For clip 1 that is 0.255 +
            // 0.05 = 0.305 s, which gives 13451 samples.
            float total = 0f;
            foreach (var c in chirps) total = Mathf.Max(total, c.start + c.dur);
            total += 0.05f;
            int n = Mathf.CeilToInt(total * Rate);
            var data = new float[n];
            // The fixed seed makes each clip's trill rate and noise the same on every run.
            var rnd = new System.Random(seed);
            foreach (var ch in chirps)
            {
                double ph = 0;
                int s0 = Mathf.FloorToInt(ch.start * Rate);
                int len = Mathf.CeilToInt(ch.dur * Rate);
                float trillRate = 38f + (float)rnd.NextDouble() * 14f;
                for (int i = 0; i < len && s0 + i < n; i++)
                {
                    float u = (float)i / len;
                    float t = i / (float)Rate;
                    // The pitch rises from 3200 to 4600 Hz over the first 30% of the chirp, then
                    // falls to 3400 Hz. It is scaled by f0 and by a 3.5% trill at 38–52 Hz.
                    float f = u < 0.3f ? Mathf.Lerp(3200f, 4600f, Mathf.SmoothStep(0, 1, u / 0.3f))
                                       : Mathf.Lerp(4600f, 3400f, Mathf.SmoothStep(0, 1, (u - 0.3f) / 0.7f));
                    f *= ch.f0 * (1f + 0.035f * Mathf.Sin(2 * Mathf.PI * trillRate * t)); // trille
                    // Accumulating the phase keeps the waveform continuous while the frequency
                    // changes.
                    ph += 2 * Math.PI * f / Rate;
                    // The envelope is zero at both ends and peaks early, near u ≈ 0.315.
                    float env = Mathf.Sin(Mathf.PI * Mathf.Pow(u, 0.6f));
                    env *= env;
                    float s = Mathf.Sin((float)ph) * 0.75f + Mathf.Sin((float)(ph * 2)) * 0.18f
                            + Mathf.Sin((float)(ph * 3)) * 0.07f
                            + ((float)rnd.NextDouble() * 2f - 1f) * 0.06f;
                    // Adds onto the buffer, so chirps that overlap are summed.
                    data[s0 + i] += s * env * 0.55f;
                }
            }
            // Clamps the buffer because overlapping chirps could sum past full scale.
            for (int i = 0; i < n; i++) data[i] = Mathf.Clamp(data[i], -1f, 1f);
            var clip = AudioClip.Create(name, n, 1, Rate, false);
            clip.SetData(data, 0);
            // Keeps the cached clip hidden and stops it from being unloaded as an unused asset.
            clip.hideFlags = HideFlags.HideAndDontSave;
            return clip;
        }
    }
}
