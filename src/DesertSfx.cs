using System;
using UnityEngine;

namespace NorteRix
{
    // Sound for everything the Presences do besides crack a stele: the two halves
    // of first contact (ground shatters AND asleep becomes watching), the chapel's
    // own weather, the Sorting's scraping-bowl air, and the two gone-thin moments
    // (torch-fire held in the palm / a saint between two frames).
    // Every clip is synthesized once and cached; the wind is the one looping clip,
    // because its whole job is being quiet.
    internal static class DesertSfx
    {
        /// <summary>
        /// Every clip is built and tagged at this rate, so each duration in seconds below becomes a
        /// sample count through it. WindClip's fade is half of it, 22,050 samples.
        /// </summary>
        const int Rate = 44100;

        // ---- trigger one-offs ---------------------------------------------

        // The opening: one glass bowl somewhere out in the desert. Not a bowl at
        // you, not your bowl - we never say whose. It is loud enough to find and
        // there is no way to silence it; you can only choose to believe you heard
        // it. Played at the camera so it is never quiet and never directional.
        static AudioClip knell;
        internal static void Knell()
        {
            // If synthesis throws, the field is left unset and the next call tries to build the
            // clip again.
            try
            {
                // Unity's bool conversion also treats a destroyed clip as missing, so a destroyed
                // clip is rebuilt here.
                if (!knell)
                {
                    knell = KnellClip();
                }
                Play2D(knell, 0.55f);
            }
            catch { }
        }

        // The second contact, the one that reads as REAL to the eye: the sleep is
        // gone and the thing is simply there. Softer than the ground - a felt
        // plucking-in rather than a shock.
        static AudioClip veil;
        internal static void VeilFall()
        {
            try
            {
                if (!veil)
                {
                    veil = VeilClip();
                }
                Play2D(veil, 0.45f);
            }
            catch { }
        }

        // Dry stone taking weight it keeps refusing: the near-miss with the stele.
        // No pieces - firing three at once is what turns a warning into a sting,
        // and a miss has to feel uncomfortable, not dramatic.
        static AudioClip creak;
        internal static void Creak(Vector3 at)
        {
            try
            {
                if (!creak)
                {
                    creak = CreakClip();
                }
                HolyFire.Play(creak, at, 0.9f, 22f);
            }
            catch { }
        }

        // The crack: sharp above, long and low below, with a crumbling tail.
        // Short and dry, because it is the cave's own voice going quiet, and the
        // only punishment that has to land in under a second.
        static AudioClip crack;
        internal static void Crack(Vector3 at)
        {
            try
            {
                if (!crack)
                {
                    crack = CrackClip();
                }
                HolyFire.Play(crack, at, 1f, 34f);
            }
            catch { }
        }

        // The shake itself. Played where the thing that heard the stone is.
        static AudioClip rumble;
        internal static void Rumble(Vector3 at)
        {
            try
            {
                if (!rumble)
                {
                    rumble = RumbleClip();
                }
                HolyFire.Play(rumble, at, 1f, 30f);
            }
            catch { }
        }

        // The other veil (see GoneThin): holy water gone bad, going down a throat
        // it does not fit - a stream of wet bubbles.
        static AudioClip gurgle;
        internal static void Gurgle(Vector3 at)
        {
            try
            {
                if (!gurgle)
                {
                    gurgle = GurgleClip();
                }
                HolyFire.Play(gurgle, at, 0.7f, 12f);
            }
            catch { }
        }

        // The departure, once, with the crowd - and the NPCs leaving do not turn
        // to watch do it. A clean, polished little arrival: a soft inbound sweep
        // and a short warm tone, nothing gone-thin about it.
        static AudioClip tele;
        internal static void Teleport(Vector3 at)
        {
            try
            {
                if (!tele)
                {
                    tele = TeleClip();
                }
                // Played one unit above the given position.
                HolyFire.Play(tele, at + Vector3.up, 0.7f, 14f);
            }
            catch { }
        }

        // 2D, no panning: the whole game goes quiet, so the music owns the room
        // and this has to reach the back of it. Same voice AND same mix as every
        // other Creature sound, so the player's volume settings move it with the
        // rest (see GeneratorModel.Mixer).
        static void Play2D(AudioClip c, float vol)
        {
            // With master volume at zero, no GameObject is created at all.
            if (!c || HolyFire.Master() <= 0f)
            {
                return;
            }
            var host = new GameObject("CreatureSonDesertion");
            var src = host.AddComponent<AudioSource>();
            src.clip = c;
            src.spatialBlend = 0f;
            // The clamp keeps the product in AudioSource's 0..1 range, so 0.55 times a master of 2
            // plays at 1.
            src.volume = Mathf.Clamp01(vol * HolyFire.Master());
            src.outputAudioMixerGroup = GeneratorModel.Mixer();
            src.Play();
            // The host is destroyed 0.2 s after the clip ends so the source is not cut off
            // mid-tail. The clip itself stays cached.
            UnityEngine.Object.Destroy(host, c.length + 0.2f);
        }

        // Normalizes the samples to the given peak and wraps them in a mono clip
        // that is never saved with the scene.
        static AudioClip Make(string name, float[] d, float gain = 0.9f)
        {
            // Starting above zero keeps an all-silent buffer from dividing by zero, and that
            // buffer comes out still silent.
            float peak = 0.0001f;
            foreach (var v in d)
            {
                peak = Mathf.Max(peak, Mathf.Abs(v));
            }
            for (int i = 0; i < d.Length; i++)
            {
                // This rescales in place, so the caller's array is changed. The loudest sample
                // ends at exactly ±gain.
                d[i] = d[i] / peak * gain;
            }
            var clip = AudioClip.Create(name, d.Length, 1, Rate, false);
            clip.SetData(d, 0);
            clip.hideFlags = HideFlags.DontSave;
            return clip;
        }


        // One soft struck glass, rendered the way a bowl actually is: a handful of
        // inharmonic modes (the ratios are Tibetan-bowl partials, not multiples -
        // an integer harmonic series is what a bell sounds like, and a bowl never
        // does), a long exponential decay per mode, and repeated strikes so it is
        // a sound that HAPPENED rather than a test tone. Deliberately
        // un-directional: the whole point is that the player cannot pin it to a
        // source.
        static AudioClip KnellClip()
        {
            const float dur = 9.0f;
            // 9 s gives 396,900 samples.
            var n = (int)(Rate * dur);
            var s = new float[n];

            // Partial ratios of struck glass / a Tibetan rim bowl. Amplitude and
            // decay are per-mode: higher partial = shorter ring, the real
            // behaviour - which is why a bowl has a shape over time at all.
            float[] ratio = { 0.5f, 1.0f, 1.183f, 1.506f, 2.0f, 2.514f, 2.662f, 3.011f, 4.166f };
            float[] amp = { 0.55f, 1.0f, 0.6f, 0.45f, 0.4f, 0.22f, 0.18f, 0.14f, 0.08f };
            // These are per-second rates: mode 0 falls to 1/e after about 2.9 s, the top mode
            // after about a third of a second.
            float[] decay = { 0.35f, 0.55f, 0.7f, 0.9f, 1.1f, 1.6f, 1.8f, 2.2f, 3.0f };

            // Three strikes of equal force, each ringing on over the last.
            float[] strikes = { 0f, 2.8f, 5.6f };
            foreach (var at in strikes)
            {
                // The strikes at 2.8 and 5.6 s start at samples 123,480 and 246,960. Each one
                // rings to the end of the buffer and is summed onto the earlier ones.
                int o = (int)(at * Rate);
                for (int i = o; i < n; i++)
                {
                    float t = (i - o) / (float)Rate;
                    float v = 0f;
                    // With the 98 Hz base, the modes run from 49 Hz (ratio 0.5) to about 408 Hz
                    // (ratio 4.166).
                    for (int k = 0; k < ratio.Length; k++)
                    {
                        // Each mode starts at its own phase so they do not all
                        // peak together.
                        v += amp[k] * Mathf.Exp(-t * decay[k])
                             * Mathf.Sin(2f * Mathf.PI * 98f * ratio[k] * t + k);
                    }
                    // 200 per second makes the attack a 5 ms ramp.
                    v *= Mathf.Clamp01(t * 200f); // the strike itself is the only click
                    s[i] += v;
                }
            }

            // A lone bowl sitting in a stone cave gets a wash back. Not a reverb
            // plugin - one short feedback comb is enough to stop it sounding like
            // an MP3 and is honest about where it is played.
            int del = (int)(Rate * 0.11f);
            // Iterating forward in place means each echo reads samples that already hold earlier
            // echoes. So repeats recur every 4,851 samples (0.11 s) at 0.35, then about 0.12, then
            // about 0.04 of the level.
            for (int i = del; i < n; i++)
            {
                s[i] += s[i - del] * 0.35f;
            }

            return Make("CreatureGlas", s, 0.85f);
        }

        // The first real contact (second shock) reads as REAL: the sleep is gone
        // and the thing is simply there. The felt half of it: close, dry, a
        // falling sweep over soft noise with a low tone under it.
        static AudioClip VeilClip()
        {
            const float dur = 2.6f;
            int n = (int)(Rate * dur);
            var s = new float[n];
            // Fixed seeds here and in the other clips make every run produce the identical sound.
            var r = new System.Random(5);
            float lf = 0f;
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)Rate;
                // A sweep whose pitch comes DOWN, over smoothed noise.
                lf += (((float)r.NextDouble() * 2f - 1f) - lf) * 0.08f;
                // The instantaneous pitch is 900 − 600t Hz. That is 600 Hz at 0.5 s and zero at
                // 1.5 s, by which point the envelope is down to about 9 %.
                float tone = Mathf.Sin(2 * Mathf.PI * (900f * t - 300f * t * t));
                // The envelope rises over the first 0.125 s, then falls by a factor of e every
                // 0.625 s.
                float e = Mathf.Clamp01(t * 8f) * Mathf.Exp(-t * 1.6f);
                s[i] = (tone * 0.35f + lf * 0.9f) * e + Mathf.Sin(2 * Mathf.PI * 55f * t) * 0.4f
                    * Mathf.Exp(-t * 2.2f);
            }
            return Make("CreatureVoileTombe", s, 0.8f);
        }

        static AudioClip CreakClip()
        {
            const float dur = 2.2f;                       // long enough to strain, then stop
            var n = (int)(Rate * dur);
            var s = new float[n];
            var r = new System.Random(9);
            float phase = 0f;
            float env = 0f;

            for (int i = 0; i < n; i++)
            {
                float t = i / (float)Rate;
                // A low pitch that drifts slowly, because stone under strain
                // does not sing, it groans.
                float f = 38f + 26f * Mathf.Sin(t * 2.3f) + 14f * Mathf.PerlinNoise(t * 3f, 0.5f);
                // The pitch stays roughly between 12 and 78 Hz. Accumulating f/Rate into the phase
                // means the drifting frequency never makes the waveform jump.
                phase += f / Rate;

                // Sawtoothed plates of it, ticking on the sub-rhythm.
                float plate = Mathf.Repeat(phase, 1f) < 0.08f ? 1f : 0f;
                // The 0.35 coefficient rounds the pulse edges, and the ±0.1 jitter roughens them.
                env += (plate + ((float)r.NextDouble() - 0.5f) * 0.2f - env) * 0.35f;

                // One strain across the whole of it, easing at the end: the swell
                // then the clean stop is what "the cave will not take it" sounds
                // like, and what makes backing away the obvious next thing.
                float swell = Mathf.Clamp01(t * 3f) * Mathf.Clamp01((dur - t) * 2f)
                              * (0.6f + 0.4f * Mathf.PerlinNoise(t * 6f, 2f));
                // The swell reaches full level in 1/3 s and falls to exactly zero over the last
                // 0.5 s, so the clip ends silent.
                s[i] = env * swell;
            }
            return Make("CreatureGrincement", s, 0.7f);
        }

        static AudioClip CrackClip()
        {
            const float dur = 2.8f;
            var n = (int)(Rate * dur);
            var s = new float[n];
            var r = new System.Random(13);
            float brown = 0f;

            for (int i = 0; i < n; i++)
            {
                float t = i / (float)Rate;
                // Every draw from r, including the one in the tail test, shifts all later values.
                // Adding or reordering draws therefore changes the whole clip.
                float w = (float)r.NextDouble() * 2f - 1f;
                brown += (w - brown) * 0.04f;          // brownian rock-rumble

                // A hard split above, at the instant it fails.
                float split = w * Mathf.Exp(-t * 28f);

                // The loose tail: rock coming off in sporadic pieces, thinning out.
                float tail = (r.NextDouble() < 0.004 * Mathf.Exp(-t * 2f)) ? w * 3f : 0f;

                // And the long low sag underneath, which is what makes it a cave
                // going rather than a stone breaking.
                float sag = Mathf.Sin(2 * Mathf.PI * (60f - 15f * t) * t)
                            * Mathf.Exp(-t * 3.5f);

                // The split decays to 1/e in about 36 ms. Pop odds start at 0.004 per sample,
                // about 176 a second, and halve roughly every 0.35 s. The sag's pitch is 60 − 30t
                // Hz and reaches zero at 2 s.
                s[i] = split * 1.2f + tail + sag * 1.1f + brown * 2.2f * Mathf.Exp(-t * 1.4f);
            }
            return Make("CreatureEffondrement", s, 0.95f);
        }

        static AudioClip RumbleClip()
        {
            const float dur = 3f;
            var n = (int)(Rate * dur);
            var s = new float[n];
            var r = new System.Random(17);
            float b1 = 0f, b2 = 0f;

            for (int i = 0; i < n; i++)
            {
                float t = i / (float)Rate;
                float w = (float)r.NextDouble() * 2f - 1f;
                // Cutoffs of 0.01 then 0.05 leave a deep rumble whose level is far below the raw
                // noise; Make normalizes it back up.
                b1 += (w - b1) * 0.01f; b2 += (b1 - b2) * 0.05f;    // two smoothings
                                                                    // stacked for a band-limited floor rather than a pure white-ish low end

                // A slow swell rather than a single hit.
                float swell = Mathf.Clamp01(t * 1.5f) * Mathf.Clamp01((dur - t) * 1.2f);

                // And a low steady hum under it: the whole mountain talking in
                // its sleep.
                float far = Mathf.Sin(2 * Mathf.PI * 41f * t) * 0.15f
                            * Mathf.Clamp01(t) * Mathf.Clamp01(dur - t);

                // The noise fades in over 0.67 s and out over the last 0.83 s. The 41 Hz hum fades
                // over the first and last second.
                s[i] = b2 * swell + far;
            }
            return Make("CreatureGrondement", s, 0.9f);
        }

        // Holy water with something in it: a stream of wet bubbles at irregular
        // times, fading out towards the end.
        static AudioClip GurgleClip()
        {
            const float dur = 4.5f;
            var n = (int)(Rate * dur);
            var s = new float[n];
            var r = new System.Random(21);

            // The bubbles: short sine sweeps going UP in pitch while dropping OUT
            // (the classic out-of-water "bloop"), at irregular times.
            float next = 0f;
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)Rate;
                if (t >= next)
                {
                    // Gaps of 30–150 ms against bubble lengths of 40–100 ms mean bubbles can
                    // overlap, and overlapping bubbles are summed.
                    next = t + 0.03f + (float)r.NextDouble() * 0.12f;
                    float freq0 = 280f + (float)r.NextDouble() * 500f;
                    float len = 0.04f + (float)r.NextDouble() * 0.06f;
                    float amp = 0.4f + (float)r.NextDouble() * 0.6f;
                    int o = i;
                    int bn = (int)(len * Rate);
                    // Bubbles that start near the end are cut off at the buffer edge.
                    for (int j = 0; j < bn && o + j < n; j++)
                    {
                        // The instantaneous pitch is freq0 + 4,400u Hz, so a 100 ms bubble climbs
                        // 440 Hz. The fade-out uses the bubble's start time: it begins at 3.25 s
                        // and reaches zero at 4.5 s.
                        float u = j / (float)Rate;
                        float env = Mathf.Exp(-u * 45f);                  // sharp out-of-water drop
                        s[o + j] += Mathf.Sin(2 * Mathf.PI * (freq0 + 2200f * u) * u)
                                    * env * amp * Mathf.Clamp01((dur - t) * 0.8f);
                    }
                }
            }

            return Make("CreatureBenitierVide", s, 0.7f);
        }

        // A polished, even chirp: a soft inbound swell with a short warm tone
        // over it. No wavering, no low whine - the NPCs are leaving happily.
        static AudioClip TeleClip()
        {
            const float dur = 1.4f;
            var n = (int)(Rate * dur);
            var s = new float[n];
            var r = new System.Random(25);
            float lf = 0f;

            for (int i = 0; i < n; i++)
            {
                float t = i / (float)Rate;
                lf += (((float)r.NextDouble() * 2f - 1f) - lf) * 0.15f;   // soft swell of air

                // A quick RISING warm tone, not dropping.
                float tone = Mathf.Sin(2 * Mathf.PI * (180f + 900f * t) * t) * 0.4f;

                // The envelope rises in 50 ms. The tone under it sweeps as 180 + 1,800t Hz, from
                // 180 Hz to about 2.7 kHz at the end.
                float e = Mathf.Clamp01(t * 20f) * Mathf.Exp(-t * 3f);
                s[i] = (tone + lf) * e;
            }

            return Make("CreatureDepartPnj", s, 0.7f);
        }

        // The chapel's weather: low steady air, a slow swell carrying a faint
        // wandering note, and two drips. It is a CLOSED measure (the tail is
        // crossfaded back into its head), so the looping AudioSource does not
        // click at the loop point. Synthesized at first use.
        static AudioClip wind;
        /// <summary>
        /// Unlike the one-offs, this getter has no try/catch, so a synthesis failure reaches the
        /// caller.
        /// </summary>
        internal static AudioClip Wind
        {
            get
            {
                if (!wind)
                {
                    wind = WindClip();
                }
                return wind;
            }
        }

        static AudioClip WindClip()
        {
            const float dur = 12f;
            int n = (int)(Rate * dur);
            var s = new float[n];
            var r = new System.Random(29);
            float b1 = 0f, b2 = 0f, slow = 0f;

            for (int i = 0; i < n; i++)
            {
                float t = i / (float)Rate;
                float w = (float)r.NextDouble() * 2f - 1f;

                // Two smoothings stacked for a band-limited air rather than white
                // noise; a third, lighter one adds a little grain.
                b1 += (w - b1) * 0.02f;
                b2 += (b1 - b2) * 0.08f;
                slow += (w - slow) * 0.25f;

                // One swell for the whole measure. It starts and ends at the same
                // level, which is what lets the loop be a loop at all.
                float swell = 0.45f + 0.35f * Mathf.Sin(t * 2 * Mathf.PI / dur)
                              + 0.2f * Mathf.Sin(t * 2 * Mathf.PI * 3 / dur + 1f);

                // The arcade: a note whose own pitch wanders about a quarter tone,
                // which is the difference between a chord and "a note is playing".
                float note = Mathf.Sin(2 * Mathf.PI
                                        * (620f + 40f * Mathf.Sin(t * 2 * Mathf.PI * 2 / dur)) * t)
                             * 0.03f * swell * swell;

                // Both swell terms have whole periods in 12 s, so the envelope matches at both
                // ends. The noise does not match, and the crossfade below handles it.
                s[i] = b2 * 1.6f * swell + slow * 0.04f * swell + note;
            }

            // The drips: a slow ticking that speeds up a little, under a soft
            // rise and fall.
            foreach (var start in new[] { 3.1f, 8.4f })
            {
                // The drips at 3.1 and 8.4 s end by 9.1 s. That keeps them clear of both the first
                // half second and the cut from 11.5 s, so the crossfade neither doubles nor
                // removes them.
                int o = (int)(start * Rate);
                float pitch = 0f;
                for (int j = 0; j < (int)(0.7f * Rate) && o + j < n; j++)
                {
                    float u = j / (float)Rate;
                    // The tick rate climbs from 45 to 66 Hz over 0.7 s, and the half-sine window
                    // is zero at both ends.
                    pitch += (45f + 30f * u) / Rate;
                    s[o + j] += (Mathf.Repeat(pitch, 1f) < 0.10f ? 0.25f : 0f)
                                * Mathf.Sin(u * Mathf.PI / 0.7f);
                }
            }

            // Crossfade out the final half second over the start, so unit 0 flows
            // into unit n-1 with no difference for the loop point to jump over -
            // then hand the kept middle back. The wind is the one sound that does
            // not arrive and leave, so it is the only one that needs this.
            const int fade = Rate / 2;
            for (int i = 0; i < fade; i++)
            {
                float k = i / (float)fade;
                // At i = 0 the sample becomes s[n − fade], the one that followed the new last
                // sample, so wrapping from the end back to 0 continues the original waveform. By i
                // = fade it is the untouched head.
                s[i] = s[i] * k + s[n - fade + i] * (1f - k);
            }

            // 12 s minus 22,050 samples leaves 507,150 samples, or 11.5 s. The discarded half
            // second survives only inside the blended head.
            Array.Resize(ref s, n - fade);
            return Make("CreatureChapelleVent", s, 0.6f);
        }
    }
}
