/*
 * Synthesizes short sound clips in code and plays them. Sfx builds five mono 44.1 kHz clips in
 * Init, which runs from the static constructor and again at the start of every Play, returning
 * early once the shared source exists. It plays them as 2D one-shots scaled by the configured
 * volume. Make turns a function of time and a phase accumulator into samples with a short fade at
 * the end. Sfx3D builds its glass and pop clips on first access and plays each call on a temporary
 * positioned source that it destroys after the clip ends.
 */
using BepInEx.Configuration;
using System;
using UnityEngine;
using UnityEngine.Audio;

namespace NorteRix
{
    // Sons PROCEDURAUX : aucun fichier audio n'est embarque (cout zero, aucun
    // asset a distribuer). Les sons sont synthetises au premier appel :
    //  - reception d'un coup : claquement net + souffle,
    //  - execution : impact + photon,
    //  - choc sourd, souffle filtre et tic aigu.

    internal static class Sfx
    {
        /// <summary>
        /// Filled by Init, which runs before the first use of Sfx.
        /// </summary>
        internal static AudioClip Hit, Kill, Thud, Whoosh, Tick;

        /// <summary>
        /// Failure is only logged, and these fields stay null until a later Init succeeds.
        /// </summary>
        static Sfx() { try { Init(); } catch (Exception e) { Plugin.Log.LogWarning("Creature : sons de retour impossibles (" + e.Message + ")"); } }

        /// <summary>
        /// One non-spatial source shared by every Sfx clip; PlayOneShot lets clips overlap on it.
        /// </summary>
        private static AudioSource src;
        private const int Rate = 44100;

        internal static void Play(AudioClip clip, float volume = 1f)
        {
            try
            {
                Init();
                // Without a config entry the volume defaults to 0.8. The product is clamped, so
                // 1.5 × 0.8 = 1.2 plays at 1, and a volume of zero skips playback.
                float vol = Cfg.VolumeRetourCoup != null ? Cfg.VolumeRetourCoup.Value : 0.8f;
                if (clip != null && vol > 0f)
                    src.PlayOneShot(clip, Mathf.Clamp01(volume * vol));
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Creature : son de retour impossible (" + e.Message + ")");
            }
        }

        private static void Init()
        {
            if (src != null) return;
            // The object survives scene loads, so the source is created only once.
            var go = new GameObject("CreatureSfx");
            UnityEngine.Object.DontDestroyOnLoad(go);
            src = go.AddComponent<AudioSource>();
            src.playOnAwake = false;
            // A blend of 0 makes the sound fully 2D, and priority 0 is the highest, so these
            // sounds are the last to be culled.
            src.spatialBlend = 0f;
            src.priority = 0;

            // The fixed seed gives the same noise every run; the generator is shared by every clip
            // in build order.
            var rng = new System.Random(1234);
            Func<float> noise = () => (float)(rng.NextDouble() * 2 - 1);

            // Hit : claquement + petit souffle.
            Hit = Make("creature_hit", 0.26f, (t, ph) =>
            {
                // Pitch sweeps from 150 to 55 Hz over the first 0.12 s through the phase
                // accumulator; the click decays far faster than the body.
                float dur = Mathf.Lerp(150f, 55f, Mathf.Clamp01(t / 0.12f));
                float body = Mathf.Sin(ph(dur)) * Mathf.Exp(-t * 16f);
                float swell = noise() * Mathf.Exp(-t * 38f) * 0.55f;
                float click = noise() * Mathf.Exp(-t * 120f) * 0.5f;
                return Mathf.Clamp((body * 0.95f + swell + click) * 1.1f, -1f, 1f);
            });

            // Kill : impact sourd + photon qui s'etire.
            Kill = Make("creature_kill", 0.65f, (t, ph) =>
            {
                float thud = Mathf.Sin(ph(Mathf.Lerp(160f, 50f, Mathf.Clamp01(t / 0.12f)))) * Mathf.Exp(-t * 14f);
                float u = t - 0.11f;
                // The photon starts 0.11 s in and glides from 90 to 32 Hz. Its phase is computed
                // from u directly rather than through ph, and the click gets a second burst at the
                // same moment.
                float photon = u > 0f ? Mathf.Sin(u * 2f * Mathf.PI * Mathf.Lerp(90f, 32f, Mathf.Clamp01(u / 0.3f))) * Mathf.Exp(-u * 6f) : 0f;
                float click = noise() * (Mathf.Exp(-t * 30f) * 0.5f + (u > 0f ? Mathf.Exp(-u * 25f) * 0.35f : 0f));
                return Mathf.Clamp((thud * 0.8f + photon * 1.0f + click) * 1.05f, -1f, 1f);
            });

            // The pitch sweeps from 260 to 150 Hz over the whole 0.16 s clip.
            Thud = Make("creature_thud", 0.16f, (t, ph) =>
                Mathf.Clamp(Mathf.Sin(ph(Mathf.Lerp(260f, 150f, t / 0.16f))) * Mathf.Exp(-t * 30f) * 0.7f
                          + noise() * Mathf.Exp(-t * 70f) * 0.35f, -1f, 1f));

            // Whoosh : bruit de souffle filtre.
            float lp = 0f;
            // lp lives outside the lambda, so it carries across samples as a one-pole low-pass.
            // Its coefficient rises from 0.04 to 0.22 mid-clip and falls back, brightening the
            // noise at the peak of the half-sine envelope.
            Whoosh = Make("creature_whoosh", 0.3f, (t, ph) =>
            {
                float env = Mathf.Sin(Mathf.PI * t / 0.3f);
                float k = Mathf.Lerp(0.04f, 0.22f, Mathf.Sin(Mathf.PI * t / 0.3f));
                lp += (noise() - lp) * k;
                return lp * env * 1.6f;
            });

            // Tick : claquement aigu bref.
            Tick = Make("creature_tick", 0.09f, (t, ph) =>
                Mathf.Clamp(noise() * Mathf.Exp(-t * 260f) * 0.6f
                          + Mathf.Sin(ph(1850f)) * Mathf.Exp(-t * 70f) * 0.55f, -1f, 1f));
        }

        /// <summary>
        /// Because ph advances the phase by 2π·freq/Rate on each call, f must call it once per
        /// sample for the pitch to be right; phase stays continuous as the frequency changes.
        /// Example: 0.26 s gives 11466 samples.
        /// </summary>
        private static AudioClip Make(string name, float seconds, Func<float, Func<float, float>, float> f)
        {
            int samples = Mathf.CeilToInt(seconds * Rate);
            float[] data = new float[samples];
            float phase = 0f;
            Func<float, float> ph = freq =>
            {
                phase += 2f * Mathf.PI * freq / Rate;
                return phase;
            };
            for (int i = 0; i < samples; i++)
            {
                float t = i / (float)Rate;
                // Fades the last Rate/100 = 441 samples (10 ms) linearly; 220 samples before the
                // end the gain is about 0.5.
                float gate = Mathf.Clamp01((samples - i) / (float)(Rate / 100)); // fin douce, pas de clic
                data[i] = f(t, ph) * gate;
            }
            AudioClip c = AudioClip.Create(name, samples, 1, Rate, false);
            c.SetData(data, 0);
            return c;
        }
    }

    // Sons 3D : verre brise et petit pop. Synthetises au premier appel
    // (meme esprit que les SFX ci-dessus, rien n'est embarque).
    internal static class Sfx3D
    {
        private const int Rate = 44100;
        private static AudioClip glass, pop;

        internal static AudioClip Glass { get { return glass != null ? glass : (glass = MakeGlass()); } }
        internal static AudioClip Pop { get { return pop != null ? pop : (pop = MakePop()); } }

        // Son spatialise, sur le groupe de mixage du jeu.
        internal static void Play(AudioClip clip, Vector3 pos, float vol, float maxDist)
        {
            // A null clip does nothing, since clip.length is needed below.
            if (clip == null) return;
            try
            {
                // Each call gets its own object and source, so several sounds can overlap at
                // different positions.
                var go = new GameObject("CreatureSon3D") { transform = { position = pos } };
                var src = go.AddComponent<AudioSource>();
                src.clip = clip;
                src.spatialBlend = 1f;
                src.rolloffMode = AudioRolloffMode.Linear;
                src.minDistance = 1f;
                src.maxDistance = maxDist;
                src.dopplerLevel = 0f;
                src.volume = vol;
                src.pitch = UnityEngine.Random.Range(0.93f, 1.07f);
                src.outputAudioMixerGroup = GeneratorModel.Mixer();
                src.Play();
                // The lifetime accounts for pitch: a 1.1 s clip at pitch 0.93 lasts about 1.18 s,
                // plus a 0.2 s margin.
                UnityEngine.Object.Destroy(go, clip.length / src.pitch + 0.2f);
            }
            catch (Exception e) { Plugin.Log.LogWarning("Creature : son 3D impossible (" + e.Message + ")"); }
        }

        // Verre : bruit filtre avec decroissance lente + tintements aigus.
        private static AudioClip MakeGlass()
        {
            float seconds = 1.1f;
            int samples = Mathf.CeilToInt(seconds * Rate);
            float[] data = new float[samples];
            var rng = new System.Random(77);
            float lp = 0f, prev = 0f;
            for (int i = 0; i < samples; i++)
            {
                float t = i / (float)Rate;
                float n = (float)rng.NextDouble() * 2f - 1f;
                // Subtracting the previous sample removes low frequencies, and 0.92 is the leak
                // factor; the noise then decays as exp(-22t).
                lp = 0.92f * (lp + n - prev); // high-pass leger : coupe le souffle grave
                prev = n;
                data[i] = lp * Mathf.Exp(-t * 22f) * 0.7f;
            }
            // The sixteen tones start within the first 0.7 s at 2800 to 7000 Hz. Each lasts at
            // most a quarter second, and later tones are quieter by the factor (1 - start).
            for (int s = 0; s < 16; s++) // debris qui tintent
            {
                float start = (float)rng.NextDouble() * 0.7f;
                float freq = 2800f + (float)rng.NextDouble() * 4200f;
                float amp = 0.08f + (float)rng.NextDouble() * 0.12f;
                int i0 = (int)(start * Rate);
                for (int i = i0; i < samples && i < i0 + Rate / 4; i++)
                {
                    float u = (i - i0) / (float)Rate;
                    data[i] += Mathf.Sin(2f * Mathf.PI * freq * u) * Mathf.Exp(-u * 28f) * amp * (1f - start);
                }
            }
            // This last pass fades the final Rate/50 = 882 samples (20 ms) and clamps the result,
            // since the added tones can push the sum past 1.
            for (int i = 0; i < samples; i++)
                data[i] = Mathf.Clamp(data[i] * Mathf.Clamp01((samples - i) / (float)(Rate / 50)), -1f, 1f);
            AudioClip c = AudioClip.Create("creature_verre", samples, 1, Rate, false);
            c.SetData(data, 0);
            // HideAndDontSave keeps the cached clip out of the hierarchy and from being unloaded
            // as an unused asset.
            c.hideFlags = HideFlags.HideAndDontSave;
            return c;
        }

        // Pop : petit bip montant et bref.
        private static AudioClip MakePop()
        {
            float seconds = 0.14f;
            int samples = Mathf.CeilToInt(seconds * Rate);
            float[] data = new float[samples];
            // The phase accumulates in double while the frequency rises from 900 to 1700 Hz. No
            // end fade is applied, but the decay leaves only about 1.5% of the amplitude at the
            // last sample.
            double ph = 0;
            for (int i = 0; i < samples; i++)
            {
                float t = i / (float)Rate;
                float f = Mathf.Lerp(900f, 1700f, t / seconds);
                ph += 2.0 * Math.PI * f / Rate;
                data[i] = Mathf.Sin((float)ph) * Mathf.Exp(-t * 30f) * 0.5f;
            }
            AudioClip c = AudioClip.Create("creature_pop", samples, 1, Rate, false);
            c.SetData(data, 0);
            c.hideFlags = HideFlags.HideAndDontSave;
            return c;
        }
    }
}
