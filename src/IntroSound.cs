/*
 * Builds a five-second mono shock sound once, on the first Play, and plays it in 2D through one
 * persistent AudioSource; Silence then fades that source out frame by frame. Make sums four layers
 * into one float buffer: a struck chord, five descending cries, a filtered-noise rumble, and a
 * bell sequence with its own echo buffer. It then scales the peak to 0.9, fades the last 0.6 s and
 * soft-clips the result. Silence does nothing until Play has created the source.
 */
using System;
using UnityEngine;

namespace NorteRix
{
    // SON D'INTRO : un choc synthetise une seule fois (accord, cris, souffle grave, carillon en echo),
    //  joue en 2D et coupe en fondu par Silence().
    internal static class IntroSound
    {
        /// <summary>
        /// Samples per second, so the buffer holds Rate * 5 = 110250 samples.
        /// </summary>
        private const int Rate = 22050;
        private const float Tau = 6.2831855f;

        private static AudioClip clip;
        private static AudioSource src;
        internal const float Volume = 0.55f;

        internal static void Silence(float dt)
        {
            if (!src || !src.isPlaying) return;
            // At 1.2 volume units per second, the starting Volume of 0.55 reaches zero in about
            // 0.46 s; the source is then stopped rather than left playing silently.
            src.volume = Mathf.MoveTowards(src.volume, 0f, dt * 1.2f);
            if (src.volume <= 0.001f) src.Stop();
        }

        internal static void Play()
        {
            if (EndMusic.Hold) return;
            try
            {
                // The clip is built only once and reused by every later Play.
                if (!clip) clip = Make();
                if (!src)
                {
                    // HideAndDontSave together with DontDestroyOnLoad keeps the source alive
                    // across scene loads, so later calls reuse it.
                    var go = new GameObject("CreatureIntroSon") { hideFlags = HideFlags.HideAndDontSave };
                    UnityEngine.Object.DontDestroyOnLoad(go);
                    src = go.AddComponent<AudioSource>();
                    src.spatialBlend = 0f;
                    src.playOnAwake = false;
                    src.loop = false;
                }
                src.clip = clip;
                // Volume is reset on every play because Silence may have faded it to zero.
                src.volume = Volume;
                src.Play();
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Creature : [Intro] son impossible : " + e.Message);
            }
        }

        private static float Saw(float phase)
        {
            // Wraps the phase into [0,1) and then maps it to [-1,1); for example 2.25 becomes
            // 0.25, which gives -0.5.
            phase -= Mathf.Floor(phase);
            return phase * 2f - 1f;
        }

        private static AudioClip Make()
        {
            int total = Rate * 5; // 5 s
            float[] mix = new float[total];
            // The fixed seed makes the cries and the noise identical every time the clip is built.
            var rng = new System.Random(13);

            // 1) l'accord dissonant, frappe sec puis decroissance (2,6 s)
            float[] chord = { 220f, 233.1f, 329.6f, 110f, 466.2f };
            for (int i = 0; i < total; i++)
            {
                float time = i / (float)Rate;
                if (time > 2.6f) break;
                // Rises linearly over 8 ms, then decays as exp(-1.6 t), which is about 0.016 at
                // the 2.6 s cutoff.
                float env = Mathf.Min(1f, time / 0.008f) * Mathf.Exp(-time * 1.6f);
                float sum = 0f;
                for (int n = 0; n < chord.Length; n++)
                {
                    // Each voice drifts by at most ±0.3% on a slow sine offset by its index, so
                    // the voices do not drift in step.
                    float freq = chord[n] * (1f + 0.003f * Mathf.Sin(time * 5f + n));
                    sum += (Saw(freq * time) * 0.5f + Mathf.Sin(Tau * freq * time)) * (n == 3 ? 0.9f : 0.45f);
                }
                mix[i] += sum * env * 0.11f;
            }

            // 2) cinq cris qui glissent vers le grave, avec vibrato et souffle
            for (int s = 0; s < 5; s++)
            {
                float start = 0.03f + s * 0.11f + (float)rng.NextDouble() * 0.08f;
                float length = 0.55f + (float)rng.NextDouble() * 0.5f;
                float freqFrom = 1050f + (float)rng.NextDouble() * 500f;
                float freqTo = freqFrom * (0.55f + (float)rng.NextDouble() * 0.15f);
                float vibrato = 9f + (float)rng.NextDouble() * 6f;
                float gain = 0.16f - s * 0.015f;
                float phase = 0f;
                int from = (int)(start * Rate);
                int to = Mathf.Min(total, (int)((start + length) * Rate));
                for (int k = from; k < to; k++)
                {
                    float x = (float)(k - from) / (float)(to - from);
                    // The x * x factor makes the glide start slowly and speed up toward the end of
                    // the cry.
                    float freq = Mathf.Lerp(freqFrom, freqTo, x * x) * (1f + 0.04f * Mathf.Sin(Tau * vibrato * x * length));
                    // Phase is accumulated sample by sample instead of computed as freq * time, so
                    // the changing frequency never makes the waveform jump.
                    phase += freq / Rate;
                    float env = Mathf.Min(1f, x / 0.04f) * Mathf.Pow(1f - x, 1.6f);
                    // 12.566371 and 18.849556 are 2 and 3 times Tau, which adds the second and
                    // third harmonics.
                    float wave = Mathf.Sin(Tau * phase) + 0.5f * Mathf.Sin(12.566371f * phase) + 0.25f * Mathf.Sin(18.849556f * phase);
                    wave += ((float)rng.NextDouble() * 2f - 1f) * 0.25f;
                    mix[k] += wave * env * gain;
                }
            }

            // 3) le souffle grave : bruit filtre + 41 Hz
            float rumble = 0f;
            for (int i = 0; i < total; i++)
            {
                float time = i / (float)Rate;
                float env = Mathf.Min(1f, time / 0.4f) * Mathf.Exp(-time * 0.7f);
                // A one-pole low-pass: rumble moves 2% of the way toward each new random sample.
                rumble += ((float)rng.NextDouble() * 2f - 1f - rumble) * 0.02f;
                mix[i] += (rumble * 2.2f + Mathf.Sin(257.6106f * time) * 0.6f) * env * 0.12f;
            }

            // 4) le carillon descendant, avec un echo
            float[] bells = { 1318.5f, 1046.5f, 987.8f, 698.5f, 659.3f, 622.3f };
            float[] bellAt = { 1.35f, 1.75f, 2.1f, 2.6f, 3.05f, 3.6f };
            // The bells go into their own buffer so that the echo below applies only to them.
            float[] chime = new float[total];
            for (int b = 0; b < bells.Length; b++)
            {
                int from = (int)(bellAt[b] * Rate);
                float freq = bells[b] * (1f - 0.012f * b);
                for (int k = from; k < total; k++)
                {
                    float dt = (k - from) / (float)Rate;
                    if (dt > 1.6f) break;
                    float env = Mathf.Min(1f, dt / 0.003f) * Mathf.Exp(-dt * 3.2f);
                    float wobble = 1f + 0.004f * Mathf.Sin(dt * 30f);
                    // The partial at 2.76 times the frequency fades faster, as exp(-6 dt), than
                    // the main tone.
                    chime[k] += (Mathf.Sin(Tau * freq * wobble * dt) + 0.3f * Mathf.Sin(Tau * freq * 2.76f * dt) * Mathf.Exp(-dt * 6f)) * env * 0.12f;
                }
            }
            const int echo = 5953;
            // The delay is 5953 samples, about 0.27 s. Because the loop runs forward, the source
            // sample already contains its own echo, so the repeats keep decaying: 0.42, then about
            // 0.18, and so on.
            for (int k = echo; k < total; k++) chime[k] += chime[k - echo] * 0.42f;
            for (int k = 0; k < total; k++) mix[k] += chime[k];

            // normalisation, fondu final et saturation douce
            float peak = 0.001f;
            // Peak starts at 0.001 so that a silent buffer never divides by zero.
            for (int i = 0; i < total; i++) peak = Mathf.Max(peak, Mathf.Abs(mix[i]));
            float norm = 0.9f / peak;
            for (int i = 0; i < total; i++)
            {
                float time = i / (float)Rate;
                // Stays at 1 until 4.4 s, then falls linearly to 0 at 5 s.
                float fade = Mathf.Clamp01((5f - time) / 0.6f);
                float v = mix[i] * norm * fade;
                // Soft saturation v/(1+0.3|v|): a value of 0.9 becomes about 0.71.
                mix[i] = v / (1f + Mathf.Abs(v) * 0.3f);
            }

            var result = AudioClip.Create("CreatureIntroChoc", total, 1, Rate, false);
            result.SetData(mix, 0);
            return result;
        }
    }
}
