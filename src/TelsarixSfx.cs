/*
 * Synthesises every sound effect for the creature in code as mono 44.1 kHz AudioClips, and plays
 * each one as a short-lived positioned AudioSource. The entry points Play, Stab, Scream, Knock,
 * Chains and Giggle first call Init, which builds the shared clip set once into static fields.
 * Swing, MouseDeath, PossessIn and MusicBox instead build and cache their own clip on first use.
 * Each generator fills a float buffer from seeded System.Random noise, sine or sawtooth
 * oscillators and the Res band-pass filter, then hands it to Make, which normalises and soft-clips
 * it into a clip. Emit spawns a GameObject carrying an AudioSource, optionally parented to a
 * moving Transform, and schedules its destruction for when playback ends.
 */
using System;
using UnityEngine;

namespace NorteRix
{
    /// <summary>
    /// Sound design for Telsarix.
    /// <para>
    /// Every sound is computed from sine and noise generators, then assembled
    /// into an <see cref="AudioClip"/> at load. There is nothing to bundle.
    /// </para>
    /// </summary>
    internal static class TelsarixSfx
    {
        /// <summary>
        /// Sample rate of every clip. The generators also hard-code 44100, so both must change
        /// together.
        /// </summary>
        private const int Rate = 44100;

        /// <summary>
        /// Variant sets: Pick chooses one at random on each play, so repeated calls vary.
        /// </summary>
        private static AudioClip[] cackle, hum, scrape, knock;
        private static AudioClip stab, scream, slam, burst, clatter, cold, chains, pick;
        /// <summary>
        /// Built and cached by their own play methods, not by Init.
        /// </summary>
        private static AudioClip swingClip, mouseDeathClip, possessClip;

        private static void Init()
        {
            // cackle doubles as the built flag, so the whole set is built on the first call only.
            if (cackle != null) return;
            // Cackle(seed, syllables): the middle variant has three syllables, the others two.
            cackle = new[] { Cackle(0, 2), Cackle(1, 3), Cackle(2, 2) };
            hum = new[] { Hum(0), Hum(1) };
            scrape = new[] { Scrape(0), Scrape(1) };
            knock = new[] { Knock(0), Knock(1), Knock(2) };
            stab = Stab();
            scream = Scream();
            slam = Slam();
            burst = Burst();
            clatter = Clatter();
            cold = Cold();
            chains = Chain();
            // This is the parameterless Pick() generator, not the random-choice overload.
            pick = Pick();
        }

        /// <summary>
        /// snd selects a preset, and codes outside the switch play nothing. When follow is non-null
        /// it parents the sound so it moves with that Transform; otherwise the sound stays at at.
        /// </summary>
        internal static void Play(int snd, Transform follow, Vector3 at)
        {
            try
            {
                Init();
                switch (snd)
                {
                    // Code -1 ignores follow and always plays the same clip at pitch 1.
                    case -1: Emit(cold, null, at, 0.8f, 6f, 1f); break;
                    // Cackle variants: 0 waits 0.35 s and jitters pitch, 6 plays slightly raised,
                    // and 8 plays 15 to 25 percent raised.
                    case 0: Emit(Pick(cackle), follow, at, 0.95f, 24f, UnityEngine.Random.Range(0.96f, 1.06f), 0.35f); break;
                    case 6: Emit(Pick(cackle), follow, at, 0.9f, 18f, 1.12f); break;
                    case 8: Emit(Pick(cackle), follow, at, 1f, 20f, UnityEngine.Random.Range(1.15f, 1.25f)); break;
                    case 1: Emit(Pick(hum), follow, at, 0.45f, 13f, UnityEngine.Random.Range(0.97f, 1.03f)); break;
                    case 2: Emit(Pick(scrape), follow, at, 0.4f, 11f, UnityEngine.Random.Range(0.9f, 1.1f)); break;
                    // Cases 3 and 4 layer two clips. In case 4 the cackle starts 0.45 s after the
                    // burst.
                    case 3: Emit(slam, null, at, 1f, 26f, 1f); Emit(chains, null, at, 0.7f, 14f, 1f); break;
                    case 4: Emit(burst, null, at, 1f, 40f, 1f); Emit(Pick(cackle), follow, at, 1f, 26f, 1.05f, 0.45f); break;
                    case 5: Emit(clatter, null, at, 0.9f, 16f, UnityEngine.Random.Range(0.95f, 1.05f)); break;
                    case 7: Emit(pick, follow, at, 0.8f, 14f, 1f); break;
                    // The laugh set is built lazily by EvilLaugh on the first code 9, not by Init.
                    case 9: Emit(EvilLaugh(), follow, at, 1f, 30f, UnityEngine.Random.Range(0.94f, 1.05f)); break;
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("Creature : [Telsarix] son impossible (" + e.Message + ")"); }
        }

        internal static void Stab(Vector3 at)
        {
            try
            {
                Init();
                Emit(stab, null, at, 1f, 18f, UnityEngine.Random.Range(0.95f, 1.05f));
            }
            catch { }
        }

        /// <summary>
        /// When me is true the scream plays quieter (0.75) and mostly non-spatial (spatial blend
        /// 0.2); otherwise it plays at full volume and fully 3D. Playback waits 0.05 s either way.
        /// </summary>
        internal static void Scream(Vector3 at, bool me)
        {
            try
            {
                Init();
                Emit(scream, null, at, me ? 0.75f : 1f, 35f, UnityEngine.Random.Range(0.92f, 1.08f), 0.05f, me ? 0.2f : 1f);
            }
            catch { }
        }

        internal static void Knock(Vector3 at, float k)
        {
            try
            {
                Init();
                // Mathf.Lerp clamps k to 0..1, so volume is 0.5 at k = 0, 0.75 at k = 0.5 and 1 at
                // k = 1 or above.
                Emit(Pick(knock), null, at, Mathf.Lerp(0.5f, 1f, k), 22f, UnityEngine.Random.Range(0.9f, 1.1f));
            }
            catch { }
        }

        internal static void Chains(Vector3 at)
        {
            try
            {
                Init();
                Emit(chains, null, at, 0.6f, 14f, UnityEngine.Random.Range(0.9f, 1.15f));
            }
            catch { }
        }

        internal static void Giggle(Vector3 at)
        {
            try
            {
                Init();
                // Reuses the cackle set quietly and lowered in pitch, audible only within 10
                // units.
                Emit(Pick(cackle), null, at, 0.35f, 10f, 0.85f);
            }
            catch { }
        }

        /// <summary>
        /// Uniform index in [0, Length), because the int Range overload excludes the maximum. An
        /// empty array throws here, and the callers' try blocks catch it.
        /// </summary>
        private static AudioClip Pick(AudioClip[] set)
        {
            return set[UnityEngine.Random.Range(0, set.Length)];
        }

        /// <summary>
        /// Built lazily by EvilLaugh and MusicBox respectively, not by Init.
        /// </summary>
        private static AudioClip[] laughs;
        private static AudioClip musicBox;

        private static AudioClip EvilLaugh()
        {
            if (laughs == null) laughs = new[] { Laugh(0), Laugh(1), Laugh(2) };
            return laughs[UnityEngine.Random.Range(0, laughs.Length)];
        }

        /// <summary>
        /// Synthesises a laugh of 5 + seed descending syllables through pairs of formant
        /// resonators, then adds two echoes. Seed 2 gives 7 syllables and 7 × 0.185 + 0.9 = 2.195
        /// s, which is 96799 samples.
        /// </summary>
        private static AudioClip Laugh(int seed)
        {
            // A fixed seed makes each variant identical every time it is built.
            System.Random rnd = new System.Random(900 + seed * 37);
            int n = 5 + seed;
            float len = 0.13f, gap = 0.055f;
            float total = n * (len + gap) + 0.9f;
            float[] o = new float[(int)(44100f * total)];

            // oral and nose shape the main sawtooth, while oralL and noseL shape the sub-octave
            // one. Their state is only retuned between syllables, never reset.
            Res oral = new Res(), nose = new Res();
            Res oralL = new Res(), noseL = new Res();
            // Phases run in double and are reduced with % 1, so precision holds over the whole
            // buffer.
            double ph = 0;
            double buz = 0;

            for (int k = 0; k < n; k++)
            {
                float u = (float)k / Mathf.Max(1, n - 1);
                // every syllable lower than the one before
                float f = Mathf.Lerp(470f, 330f, u) * (1f + .04f * (float)(rnd.NextDouble() - .5));
                bool last = k == n - 1;
                float ln = len * (last ? 2.2f : 1f);
                // Syllables start every len + gap = 0.185 s after a 20 ms lead-in. For example, k
                // = 3 starts at 0.575 s, which is sample 25357.
                int s0 = (int)(44100f * (.02f + k * (len + gap)));
                // The final, longer syllable gets more open formant settings.
                oral.Set(last ? 650 : 380, 6); nose.Set(last ? 1100 : 2500, 9);
                oralL.Set(last ? 500 : 300, 5); noseL.Set(last ? 900 : 1900, 7);
                // The bound check truncates a syllable that would run past the buffer.
                for (int i = 0; i < (int)(44100f * ln) && s0 + i < o.Length; i++)
                {
                    float t = i / 44100f, a = t / ln;
                    // Pitch sags over the syllable by 8 percent, or 25 percent on the last, with a
                    // 7 Hz, 2.5 percent vibrato.
                    float f0 = f * (1f - (last ? .25f : .08f) * a) * (1f + .025f * Mathf.Sin(t * 2f * 3.1415927f * 7f));
                    ph += f0 / 44100f;
                    // buz runs at half of f0, giving a sub-octave sawtooth for the second voice.
                    buz += f0 * .5f / 44100f;
                    float sa = (float)(ph % 1d) * 2f - 1f, sb = (float)(buz % 1d) * 2f - 1f;
                    float nz = (float)(rnd.NextDouble() * 2 - 1);
                    // For the first 22 percent of a syllable, breath noise cross-fades into the
                    // voiced sawtooth. At a = 0.11 the mix is half noise.
                    float br = a < .22f ? 1f - a / .22f : 0f;
                    // Reaches full level at 4 percent of the syllable, then decays to zero at its
                    // end, more slowly on the last syllable.
                    float en = Mathf.Min(1f, a * 25f) * Mathf.Pow(1f - a, last ? .8f : .5f);
                    float v = oral.Run(sa * (1f - br) + nz * br * .7f) * 1.2f + nose.Run(sa) * .8f;
                    float b = oralL.Run(sb) * .9f + noseL.Run(sb) * .35f;
                    o[s0 + i] += (v * 1f + b * .55f) * en;
                }
            }
            // two late reflections
            float[] w = new float[o.Length];
            // Echo delays are 7497 and 14994 samples. Both read the dry buffer o, so the echoes
            // never feed back into each other.
            int d1 = (int)(.17f * 44100), d2 = (int)(.34f * 44100);
            for (int i = 0; i < w.Length; i++)
                w[i] = o[i] + (i >= d1 ? o[i - d1] * .32f : 0) + (i >= d2 ? o[i - d2] * .14f : 0);
            return Make("TelsarixRire" + seed, w, .85f);
        }

        // A rising whoosh of filtered noise.
        internal static void Swing(Transform follow)
        {
            try
            {
                // Built once and cached. Unity's bool conversion also rebuilds the clip if it was
                // destroyed.
                if (!swingClip)
                {
                    // 9702 samples is 0.22 s.
                    float[] o = new float[9702];
                    System.Random rnd = new System.Random(77);
                    Res bp = new Res();
                    for (int i = 0; i < o.Length; i++)
                    {
                        float u = (float)i / o.Length;
                        // Retuning on every sample sweeps the band from 900 to 3800 Hz, and the
                        // filter keeps its state, so the sweep is continuous. The sine window
                        // makes the whoosh swell and fade.
                        bp.Set(Mathf.Lerp(900f, 3800f, u), 1.6f);
                        float nz = (float)(rnd.NextDouble() * 2 - 1);
                        o[i] = bp.Run(nz) * Mathf.Sin(u * 3.1415927f) * 3f;
                    }
                    swingClip = Make("TelsarixFend", o, 0.7f);
                }
                // With no follow, the sound is placed at the world origin.
                Emit(swingClip, follow, follow ? follow.position : Vector3.zero, 0.55f, 9f, UnityEngine.Random.Range(0.9f, 1.15f));
            }
            catch { }
        }

        // A rising squeak, then four falling, fading chirps.
        internal static void MouseDeath(Vector3 at)
        {
            try
            {
                if (!mouseDeathClip)
                {
                    // 1.2 s in total: a 0.32 s squeak followed by 0.88 s of chirps.
                    float[] o = new float[52920];
                    double ph = 0;
                    System.Random rnd = new System.Random(5);
                    for (int i = 0; i < o.Length; i++)
                    {
                        float t = i / 44100f;
                        float f, en;
                        if (t < 0.32f)
                        {
                            f = Mathf.Lerp(1900f, 3400f, t / 0.32f);
                            en = Mathf.Min(1f, t * 60f);
                        }
                        else
                        {
                            float u = (t - 0.32f) / 0.88f;
                            // Four 0.22 s chirps, indexed 0 to 3. Their base pitches are 2600,
                            // 2180, 1760 and 1340 Hz, each falling 25 percent within its chirp,
                            // with levels 0.7, 0.55, 0.4 and 0.25.
                            int chirp = Mathf.FloorToInt(u * 4f);
                            float c = u * 4f - chirp;
                            f = (2600f - chirp * 420f) * (1f - c * 0.25f);
                            // Each chirp goes silent for the last quarter of its slot, leaving a
                            // gap before the next.
                            en = Mathf.Pow(Mathf.Max(0f, Mathf.Sin(c * 3.1415927f)), 1.5f) * (0.7f - chirp * 0.15f) * (c < 0.75f ? 1f : 0f);
                        }
                        ph += f * (1f + 0.04f * Mathf.Sin(t * 2f * 3.1415927f * 38f)) / 44100f;
                        float p = (float)(ph % 1d);
                        // A square offset on top of the sine adds buzzy upper harmonics.
                        float tone = Mathf.Sin(p * 2f * 3.1415927f) * 0.7f + (p < 0.5f ? 0.2f : -0.2f);
                        // Noise appears only in the chirp section and fades in over its first 0.5
                        // s.
                        float nz = t > 0.32f ? (float)(rnd.NextDouble() * 2 - 1) * 0.25f * Mathf.Clamp01((t - 0.32f) * 2f) : 0f;
                        o[i] = (tone + nz) * en;
                    }
                    mouseDeathClip = Make("SourisEventree", o, 0.85f);
                }
                Emit(mouseDeathClip, null, at, 1f, 22f, UnityEngine.Random.Range(0.95f, 1.05f));
            }
            catch { }
        }

        // A swelling rush of noise that ends in a low decaying tone.
        internal static void PossessIn(Vector3 at, bool me)
        {
            try
            {
                if (!possessClip)
                {
                    // 0.9 s in total: a 0.65 s rising noise rush, then 0.25 s of decaying tone.
                    float[] o = new float[39690];
                    System.Random rnd = new System.Random(19);
                    Res bp = new Res();
                    for (int i = 0; i < o.Length; i++)
                    {
                        float t = i / 44100f;
                        float u = Mathf.Clamp01(t / 0.65f);
                        // Squaring u makes both the band sweep (300 to 2200 Hz) and the level
                        // start slowly and then accelerate. At u = 0.5 the centre is 775 Hz.
                        bp.Set(Mathf.Lerp(300f, 2200f, u * u), 2.5f);
                        float nz = (float)(rnd.NextDouble() * 2 - 1);
                        float rush = bp.Run(nz) * u * u * (t < 0.65f ? 1f : 0f) * 2.5f;
                        float after = t - 0.65f;
                        // After 0.65 s, a sine at 345.5752 rad/s (about 55 Hz) decays with a time
                        // constant of 1/14 s.
                        float hit = after > 0f ? Mathf.Sin(345.5752f * after) * Mathf.Exp(-after * 14f) * 1.2f : 0f;
                        o[i] = rush + hit;
                    }
                    possessClip = Make("TelsarixPossession", o, 0.85f);
                }
                // Same me convention as Scream: louder and mostly non-spatial when true.
                Emit(possessClip, null, at, me ? 0.8f : 0.6f, 14f, 1f, 0f, me ? 0.2f : 1f);
            }
            catch { }
        }

        /// <summary>
        /// Returns the cached music-box clip, building it on the first call; unlike the other
        /// sounds it is not played here. On failure it logs and returns null, and the next call
        /// tries again.
        /// </summary>
        internal static AudioClip MusicBox()
        {
            if (musicBox) return musicBox;
            try
            {
                // m is the melody and bl the bass, as MIDI note numbers with one entry per step;
                // -1 marks a rest. bl is indexed by m's count, so both arrays must stay the same
                // length.
                int[] m = { 76, 72, 69, 71, 72, 71, 68, 64, 69, 72, 76, 77, 76, 75, 76, -1, 77, 76, 72, 69, 71, 68, 69, -1, 76, 74, 72, 71, 69, 68, 63, -1 };
                int[] bl = { 57, -1, -1, -1, 52, -1, -1, -1, 57, -1, -1, -1, 53, -1, -1, -1, 50, -1, -1, -1, 52, -1, -1, -1, 57, -1, -1, -1, 51, -1, -1, -1 };
                System.Random rnd = new System.Random(4242);
                float beat = 0.44f;
                float[] at = new float[m.Length];
                float t = 0.15f;
                for (int k = 0; k < m.Length; k++)
                {
                    // Jitter of up to ±25 ms moves only the onset. t accumulates without it, so
                    // timing never drifts.
                    at[k] = t + (float)(rnd.NextDouble() - .5) * .05f;
                    float d = beat;
                    // it winds DOWN : each note a little slower than the last
                    if (k >= 24) d *= 1f + (k - 24) * .11f;
                    if (k == 7 || k == 15) d *= 1.25f;       // breath at the phrase ends
                    t += d;
                }
                // The 2.2 s tail lets the last tines ring out and leaves room for the closing note
                // at dur − 1.1.
                float dur = t + 2.2f;
                float[] o = new float[(int)(44100f * dur)];
                for (int k = 0; k < m.Length; k++)
                {
                    // Random calls happen in a fixed order, so seed 4242 always yields the same
                    // clip; reordering the calls changes it.
                    float flutter = 1f + (float)(rnd.NextDouble() - .5) * .012f;
                    if (m[k] > 0) Tine(o, at[k], Midi(m[k]) * flutter, 0.55f, rnd);
                    // The bass starts 12 ms later and 0.4 percent flat.
                    if (bl[k] > 0) Tine(o, at[k] + 0.012f, Midi(bl[k]) * 0.996f, 0.38f, rnd);
                    // the mechanical tick ahead of every note
                    int s0 = (int)(at[k] * 44100f) - 300;
                    for (int i = 0; i < 220 && s0 + i < o.Length; i++)
                        if (s0 + i >= 0) o[s0 + i] += (float)(rnd.NextDouble() * 2 - 1) * 0.035f * (1 - i / 220f);
                }
                // A single quiet high note closes the piece, 1.1 s before the end.
                Tine(o, dur - 1.1f, Midi(80) * 0.995f, 0.18f, rnd);
                musicBox = Make("TelsarixBoiteMusique", o, 0.8f);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Creature : [Telsarix] boite a musique impossible (" + e.Message + ")");
            }
            return musicBox;
        }

        /// <summary>
        /// Equal-tempered conversion with note 69 at 440 Hz. Note 81 gives 880 Hz and note 57 gives
        /// 220 Hz.
        /// </summary>
        private static float Midi(int n) { return 440f * Mathf.Pow(2f, (n - 69) / 12f); }

        // A struck tine with inharmonic partials, each decaying at its own rate.
        private static void Tine(float[] d, float at, float f, float amp, System.Random r)
        {
            // Negative onsets clamp to 0. Writes are additive, so overlapping tines stack.
            int s0 = Mathf.Max(0, (int)(at * 44100f));
            // Each tine rings for at most 2.4 s, or until the buffer ends.
            int len = 105840;
            // A random 0.6 to 1.8 Hz wobble modulates the fundamental's level by 8 percent.
            float wob = 0.6f + (float)r.NextDouble() * 1.2f;
            for (int i = 0; i < len && s0 + i < d.Length; i++)
            {
                float t = i / 44100f;
                float w = 6.2831855f * f * t;
                // Partials at 2.003, 5.41 and 8.93 times f decay faster the higher they are, so
                // the tone dulls as it rings.
                float v = Mathf.Sin(w) * Mathf.Exp(-t * 1.6f) * (1f + 0.08f * Mathf.Sin(6.2831855f * wob * t))
                        + 0.28f * Mathf.Sin(w * 2.003f) * Mathf.Exp(-t * 4.5f)
                        + 0.16f * Mathf.Sin(w * 5.41f) * Mathf.Exp(-t * 14f)
                        + 0.08f * Mathf.Sin(w * 8.93f) * Mathf.Exp(-t * 30f);
                // A linear attack over about 1.1 ms avoids a click at the onset.
                float atk = Mathf.Min(1f, t * 900f);
                d[s0 + i] += v * atk * amp;
            }
        }

        /// <summary>
        /// Spawns a throwaway object for each sound. vol is clamped to 0..1, and blend runs from 0
        /// (fully 2D) to 1 (fully 3D).
        /// </summary>
        private static void Emit(AudioClip clip, Transform follow, Vector3 at, float vol, float maxD, float pitch, float delay = 0f, float blend = 1f)
        {
            if (!clip) return;
            GameObject go = new GameObject("CreatureSonTelsarix");
            // Parented sounds sit 0.6 units above the target and ignore at.
            if (follow) { go.transform.SetParent(follow, false); go.transform.localPosition = Vector3.up * .6f; }
            else go.transform.position = at;
            AudioSource a = go.AddComponent<AudioSource>();
            a.clip = clip; a.spatialBlend = blend;
            // With linear rolloff the volume reaches zero at maxD.
            a.rolloffMode = AudioRolloffMode.Linear; a.minDistance = 1.5f; a.maxDistance = maxD;
            a.dopplerLevel = 0; a.pitch = pitch;
            // Output goes to the mixer group returned by GeneratorModel.Mixer().
            a.volume = Mathf.Clamp01(vol); a.outputAudioMixerGroup = GeneratorModel.Mixer();
            if (delay > 0f) a.PlayDelayed(delay);
            else a.Play();
            // The lifetime covers the delay plus the clip length at the playback pitch. For
            // example, a 1 s clip at pitch 0.85 lives 1.176 + 0.2 s.
            UnityEngine.Object.Destroy(go, delay + clip.length / pitch + 0.2f);
        }

        // Normalises to the peak, then soft-clips.
        private static AudioClip Make(string name, float[] d, float peak = 0.85f)
        {
            // The small floor keeps the division finite for an all-silent buffer.
            float max = 0.0001f;
            foreach (float f in d) max = Mathf.Max(max, Mathf.Abs(f));
            float g = peak / max;
            for (int i = 0; i < d.Length; i++)
                d[i] = (float)Math.Tanh(d[i] * g * 1.1f) * 0.92f;
            // Creates a mono, non-streamed clip at Rate.
            AudioClip clip = AudioClip.Create(name, d.Length, 1, Rate, false);
            clip.SetData(d, 0);
            return clip;
        }

        /// <summary>
        /// Builds n chirp syllables, each sweeping up a random interval then dropping, over a
        /// sub-octave square wave.
        /// </summary>
        private static AudioClip Cackle(int seed, int n)
        {
            System.Random rnd = new System.Random(seed * 131);
            float len = 0.16f + seed * 0.015f, gap = 0.06f;
            // Leaves room for n syllable slots plus 80 ms. The last syllable runs 35 percent
            // longer, and the bound check cuts it if it would overrun.
            float[] o = new float[(int)(44100f * (n * (len + gap) + 0.08f))];
            double ph = 0;
            for (int k = 0; k < n; k++)
            {
                float f1 = 1000f + (float)rnd.NextDouble() * 240f;
                // f2 sits 30 to 42 percent above f1.
                float f2 = f1 * (1.3f + 0.12f * (float)rnd.NextDouble());
                bool last = k == n - 1;
                int s0 = (int)(Rate * k * (len + gap));
                int ln = (int)(44100f * len * (last ? 1.35f : 1f));
                for (int i = 0; i < ln && s0 + i < o.Length; i++)
                {
                    float a = (float)i / ln;
                    float t = i / 44100f;
                    // Over the first 55 percent, pitch eases from f1 to f2. After that it drops by
                    // up to 30 percent, or 55 percent on the last syllable.
                    float rise = Mathf.Sin(Mathf.Min(a, 0.55f) / 0.55f * 3.1415927f * 0.5f);
                    float drop = a > 0.55f ? Mathf.Pow((a - 0.55f) / 0.45f, 1.5f) * (last ? 0.55f : 0.3f) : 0f;
                    float f = Mathf.Lerp(f1, f2, rise) * (1f - drop) * (1f + 0.03f * Mathf.Sin(t * 2f * 3.1415927f * 46f));
                    ph += f / 44100f;
                    float p = (float)(ph % 1d);
                    float tone = Mathf.Sin(p * 2f * 3.1415927f) * 0.6f + (p < 0.5f ? 0.25f : -0.25f) + Mathf.Sin(p * 4f * 3.1415927f) * 0.15f;
                    // A half-rate square taken from the same phase, faded in over the first 40
                    // percent of the syllable.
                    float sub = ph * 0.5 % 1d < 0.5 ? 0.22f : -0.22f;
                    // A 63 Hz amplitude ripple between 0.5 and 1 gives the rasp.
                    float rasp = 0.75f + 0.25f * Mathf.Sin(t * 2f * 3.1415927f * 63f);
                    float en = Mathf.Min(1f, a * 30f) * Mathf.Pow(1f - a, 0.6f);
                    o[s0 + i] += (tone + sub * Mathf.Clamp01(a * 2.5f)) * rasp * en;
                }
            }
            return Make("TelsarixCouine", o, 0.8f);
        }

        private static AudioClip Hum(int seed)
        {
            // Seed 0 plays the six-note phrase and any other seed the five-note one. Values are
            // note frequencies in Hz.
            float[] notes = seed == 0
                ? new[] { 523.3f, 587.3f, 523.3f, 440f, 466.2f, 440f }
                : new[] { 659.3f, 587.3f, 523.3f, 493.9f, 523.3f };
            float len = 0.42f;
            float[] o = new float[(int)(44100f * (notes.Length * len + 0.4f))];
            Res bp = new Res();
            bp.Set(420f, 2.2f);
            // One phase runs through all the notes, so pitch changes do not jump the waveform.
            double ph = 0;
            for (int k = 0; k < notes.Length; k++)
            {
                int s0 = (int)(k * len * 44100f);
                // Each note lasts 0.54 s but starts every 0.42 s, so neighbours overlap by 0.12 s
                // and are summed.
                int s1 = Mathf.Min(o.Length, s0 + (int)((len + 0.12f) * 44100f));
                // The last note is flattened by 1.5 percent.
                float f = notes[k] * (k == notes.Length - 1 ? 0.985f : 1f);
                for (int i = s0; i < s1; i++)
                {
                    float t = (i - s0) / 44100f;
                    float a = t / (len + 0.12f);
                    ph += f * (1f + 0.012f * Mathf.Sin(t * 2f * 3.1415927f * 5.5f)) / 44100f;
                    float w = (float)(ph * 2d * Math.PI);
                    float v = Mathf.Sin(w) + 0.3f * Mathf.Sin(w * 2f) + 0.12f * Mathf.Sin(w * 3f);
                    // Rises over the first 15 percent of the note and falls over the last 35
                    // percent.
                    float en = Mathf.Clamp01(a / 0.15f) * Mathf.Clamp01((1f - a) / 0.35f);
                    // Mostly the 420 Hz band-passed voice, plus a little of the dry harmonic tone.
                    o[i] += bp.Run(v) * en * 0.8f + v * en * 0.15f;
                }
            }
            return Make("TelsarixComptine", o, 0.6f);
        }

        private static AudioClip Scrape(int seed)
        {
            System.Random rnd = new System.Random(300 + seed);
            // 0.7 s long; a normalises time to that length.
            float[] o = new float[30870];
            Res lo = new Res(), hi = new Res();
            // Two band-passes filter the same noise. seed shifts the lower one: 4200 Hz for seed
            // 0, 4800 Hz for seed 1.
            lo.Set(4200f + seed * 600f, 6f);
            hi.Set(6800f, 9f);
            for (int i = 0; i < o.Length; i++)
            {
                float t = i / 44100f;
                float a = t / 0.7f;
                float nz = (float)rnd.NextDouble() * 2f - 1f;
                // Grain ripples the level at 38 ± 12 Hz, with the rate itself drifting slowly.
                float grain = 0.5f + 0.5f * Mathf.Sin(t * 2f * 3.1415927f * (38f + 12f * Mathf.Sin(t * 7f)));
                float en = Mathf.Clamp01(a / 0.15f) * Mathf.Clamp01((1f - a) / 0.4f);
                o[i] = (lo.Run(nz) * 1.1f + hi.Run(nz) * 0.6f) * grain * en + Mathf.Sin(t * 2f * 3.1415927f * 3150f) * 0.05f * en;
            }
            return Make("TelsarixRacle", o, 0.55f);
        }

        private static AudioClip Stab()
        {
            System.Random rnd = new System.Random(901);
            // 0.45 s: a metallic ring, a noise slice centred at 30 ms, then a low thud from 60 ms.
            float[] o = new float[19845];
            float lp = 0f;
            Res bp = new Res();
            bp.Set(2600f, 5f);
            for (int i = 0; i < o.Length; i++)
            {
                float t = i / 44100f;
                float nz = (float)rnd.NextDouble() * 2f - 1f;
                float ring = (Mathf.Sin(t * 2f * 3.1415927f * 2350f) + 0.6f * Mathf.Sin(t * 2f * 3.1415927f * 3710f)) * Mathf.Exp(-t * 22f) * Mathf.Clamp01(t / 0.004f);
                float slice = bp.Run(nz) * Mathf.Exp(-Mathf.Pow((t - 0.03f) / 0.025f, 2f)) * 1.5f;
                // One-pole low-pass: the small 0.08 coefficient keeps only slow noise movement,
                // while the larger coefficients in other generators keep more high end.
                lp += (nz - lp) * 0.08f;
                // The sine slides down from 140 Hz by 80 Hz per second, and the thud is gated off
                // before 60 ms.
                float thud = (lp * 3f + Mathf.Sin(t * 2f * 3.1415927f * (140f - 80f * t))) * Mathf.Exp(-Mathf.Max(0f, t - 0.06f) * 18f) * (t > 0.06f ? 1f : 0f);
                o[i] = ring * 0.45f + slice + thud * 0.8f;
            }
            return Make("TelsarixCoup", o, 0.9f);
        }

        private static AudioClip Scream()
        {
            System.Random rnd = new System.Random(77);
            // 0.75 s sawtooth voice through three fixed formant band-passes.
            float[] o = new float[33075];
            Res f1 = new Res(), f2 = new Res(), f3 = new Res();
            f1.Set(760f, 6f);
            f2.Set(1180f, 8f);
            f3.Set(2550f, 10f);
            double ph = 0;
            for (int i = 0; i < o.Length; i++)
            {
                float t = i / 44100f;
                float a = t / 0.75f;
                // Pitch falls from 250 to 165 Hz, fastest early on, with 7 Hz vibrato and ±3 Hz
                // jitter.
                float f = Mathf.Lerp(250f, 165f, Mathf.Pow(a, 0.7f)) * (1f + 0.03f * Mathf.Sin(t * 2f * 3.1415927f * 7f)) + ((float)rnd.NextDouble() - 0.5f) * 6f;
                ph += f / 44100f;
                // Sawtooth in −1..1, taken from the fractional part of the phase.
                float saw = (float)(2d * (ph - Math.Floor(ph)) - 1d);
                float v = f1.Run(saw) * 1.3f + f2.Run(saw) * 1f + f3.Run(saw) * 0.45f + ((float)rnd.NextDouble() * 2f - 1f) * 0.12f;
                // A 30 ms attack, then a fall that reaches zero at the end of the buffer.
                float en = Mathf.Clamp01(t / 0.03f) * Mathf.Pow(1f - a, 1.4f);
                o[i] = v * en;
            }
            return Make("TelsarixCri", o, 0.9f);
        }

        private static AudioClip Knock(int seed)
        {
            System.Random rnd = new System.Random(500 + seed);
            // 0.3 s long. Each seed step raises the band-pass by 40 Hz and the tone by 15 Hz.
            float[] o = new float[13230];
            float lp = 0f;
            Res bp = new Res();
            bp.Set(240f + seed * 40f, 3f);
            for (int i = 0; i < o.Length; i++)
            {
                float t = i / 44100f;
                float nz = (float)rnd.NextDouble() * 2f - 1f;
                lp += (nz - lp) * 0.2f;
                // The filtered noise and tone decay at rate 26, and the low-passed click much
                // faster at 90.
                o[i] = (bp.Run(nz) * 4f + Mathf.Sin(t * 2f * 3.1415927f * (110f + seed * 15f)) * 0.8f) * Mathf.Exp(-t * 26f) + lp * Mathf.Exp(-t * 90f) * 0.6f;
            }
            return Make("TelsarixCogne", o, 0.85f);
        }

        private static AudioClip Slam()
        {
            System.Random rnd = new System.Random(610);
            // 0.7 s: body, crack and, after 80 ms, sparse rattle impulses.
            float[] o = new float[30870];
            float lp = 0f;
            Res bp = new Res();
            bp.Set(180f, 2.5f);
            for (int i = 0; i < o.Length; i++)
            {
                float t = i / 44100f;
                float nz = (float)rnd.NextDouble() * 2f - 1f;
                lp += (nz - lp) * 0.15f;
                float body = (bp.Run(nz) * 5f + Mathf.Sin(t * 2f * 3.1415927f * (80f - 30f * t)) * 1.1f) * Mathf.Exp(-t * 9f);
                float crack = lp * Mathf.Exp(-t * 40f) * 1.2f;
                // Each sample after 80 ms has a 2 percent chance of a unit impulse, scaled by a
                // decaying envelope.
                float rattle = t > 0.08f ? ((float)rnd.NextDouble() < 0.02f ? 1f : 0f) * Mathf.Exp(-(t - 0.08f) * 6f) : 0f;
                o[i] = body + crack + rattle * 0.5f;
            }
            return Make("TelsarixClaque", o, 0.95f);
        }

        private static AudioClip Burst()
        {
            System.Random rnd = new System.Random(620);
            // 57329 samples, just under 1.3 s.
            float[] o = new float[57329];
            float lp = 0f;
            Res low = new Res(), tone = new Res();
            low.Set(120f, 2f);
            tone.Set(900f, 14f);
            double ph = 0;
            for (int i = 0; i < o.Length; i++)
            {
                float t = i / 44100f;
                float nz = (float)rnd.NextDouble() * 2f - 1f;
                lp += (nz - lp) * 0.25f;
                float boom = (low.Run(nz) * 6f + Mathf.Sin(t * 2f * 3.1415927f * (65f - 20f * t)) * 1.3f) * Mathf.Exp(-t * 4.5f);
                float crack = lp * Mathf.Exp(-t * 14f) * 1.5f;
                ph += (220f + 90f * Mathf.Sin(t * 3f)) / 44100f;
                // The whine fades in from 0.25 to 0.45 s, then decays, with its pitch wandering
                // 220 ± 90 Hz.
                float whine = tone.Run((float)(2d * (ph - Math.Floor(ph)) - 1d)) * Mathf.Clamp01((t - 0.25f) / 0.2f) * Mathf.Exp(-Mathf.Max(0f, t - 0.45f) * 3f) * 0.6f;
                // Random impulses at 0.4 percent per sample, only in the first 0.9 s.
                float debris = (float)rnd.NextDouble() < 0.004f && t < 0.9f ? 1f : 0f;
                o[i] = boom + crack + whine + debris * 0.4f;
            }
            return Make("TelsarixSaute", o, 0.95f);
        }

        private static AudioClip Clatter()
        {
            System.Random rnd = new System.Random(630);
            // 0.8 s with five hits at fixed times. Each hit adds a two-partial ring from its start
            // to the end of the buffer.
            float[] o = new float[35280];
            float[] hits = { 0f, 0.13f, 0.24f, 0.31f, 0.36f };
            for (int k = 0; k < hits.Length; k++)
            {
                float f1 = 2400f + (float)rnd.NextDouble() * 1800f;
                float f2 = f1 * 1.47f;
                // Later hits are quieter: 1, 0.83, 0.66, 0.49 and 0.32.
                float g = 1f - k * 0.17f;
                int s0 = (int)(hits[k] * 44100f);
                for (int i = s0; i < o.Length; i++)
                {
                    float t = (i - s0) / 44100f;
                    o[i] += (Mathf.Sin(t * 2f * 3.1415927f * f1) + 0.5f * Mathf.Sin(t * 2f * 3.1415927f * f2)) * Mathf.Exp(-t * 30f) * g
                          + ((float)rnd.NextDouble() * 2f - 1f) * Mathf.Exp(-t * 200f) * g * 0.6f;
                }
            }
            return Make("TelsarixTombe", o, 0.7f);
        }

        private static AudioClip Cold()
        {
            System.Random rnd = new System.Random(640);
            // 1.1 s of heavily low-passed noise, plus two low sines 5.5 Hz apart that beat against
            // each other.
            float[] o = new float[48510];
            float lp = 0f;
            for (int i = 0; i < o.Length; i++)
            {
                float t = i / 44100f;
                float a = t / 1.1f;
                float nz = (float)rnd.NextDouble() * 2f - 1f;
                lp += (nz - lp) * 0.03f;
                // A 100 ms fade-in, then a fall to zero at the end.
                float en = Mathf.Clamp01(a / 0.1f) * Mathf.Pow(1f - a, 1.5f);
                o[i] = lp * 6f * en + (Mathf.Sin(t * 2f * 3.1415927f * 92f) + 0.6f * Mathf.Sin(t * 2f * 3.1415927f * 97.5f)) * 0.35f * en;
            }
            return Make("TelsarixFroid", o, 0.6f);
        }

        private static AudioClip Chain()
        {
            System.Random rnd = new System.Random(650);
            float[] o = new float[30870];
            // Fourteen pings at random times in the first 0.55 s, each at 3000 to 5500 Hz, summed.
            for (int k = 0; k < 14; k++)
            {
                float at = (float)rnd.NextDouble() * 0.55f;
                float f = 3000f + (float)rnd.NextDouble() * 2500f;
                int s0 = (int)(at * 44100f);
                for (int i = s0; i < o.Length; i++)
                {
                    float t = (i - s0) / 44100f;
                    o[i] += Mathf.Sin(t * 2f * 3.1415927f * f) * Mathf.Exp(-t * 60f) * 0.6f;
                }
            }
            return Make("TelsarixChaines", o, 0.6f);
        }

        private static AudioClip Pick()
        {
            // A 0.9 s tone whose pitch and level rise together over the first 0.25 s, from 1800 to
            // 3200 Hz.
            float[] o = new float[39690];
            double ph = 0;
            for (int i = 0; i < o.Length; i++)
            {
                float t = i / 44100f;
                float u = Mathf.Clamp01(t / 0.25f);
                float f = 1800f + 1400f * u;
                ph += f / 44100f;
                float w = (float)(ph * 2d * Math.PI);
                // A second partial at 1.5 times the phase decays faster.
                o[i] = Mathf.Sin(w) * Mathf.Exp(-t * 4f) * 0.4f * u
                     + Mathf.Sin(w * 1.5f) * Mathf.Exp(-t * 6f) * 0.15f;
            }
            return Make("TelsarixArme", o, 0.5f);
        }

        // Band-pass biquad.
        internal struct Res
        {
            /// <summary>
            /// Holds the coefficients plus the last two inputs and outputs; b1 is zero for this
            /// band-pass, so it has no field. Copying this struct copies its history, so callers
            /// keep it in a local and call Run on that.
            /// </summary>
            private float b0, b2, a1, a2, x1, x2, y1, y2;

            internal void Set(float f, float q)
            {
                // The centre frequency is clamped to 20..19845 Hz (0.45 of the rate) before
                // conversion to radians per sample.
                float w = 6.2831855f * Mathf.Clamp(f, 20f, 19845f) / 44100f;
                // A higher q gives a narrower band, and gain is unity at the centre. Set keeps the
                // filter history, so calling it on every sample sweeps smoothly.
                float alpha = Mathf.Sin(w) / (2f * q);
                float a0 = 1f + alpha;
                b0 = alpha / a0;
                b2 = -alpha / a0;
                a1 = -2f * Mathf.Cos(w) / a0;
                a2 = (1f - alpha) / a0;
            }

            internal float Run(float x)
            {
                float y = b0 * x + b2 * x2 - a1 * y1 - a2 * y2;
                x2 = x1;
                x1 = x;
                y2 = y1;
                y1 = y;
                return y;
            }
        }
    }
}
