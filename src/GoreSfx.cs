/*
 * Builds short gore sound clips in code and plays them as 3D sounds at a world position. The first
 * call to any public method that needs a clip runs Init, which generates every clip once with a
 * fixed seed per variant and caches it in static fields. Each public call picks a cached clip (at
 * random where there are variants) and passes it to Emit. Emit creates a temporary GameObject with
 * an AudioSource and destroys it once the clip has played. Cries, bites, sobs and whimpers are
 * handed to DollSfx instead.
 */
using System;
using UnityEngine;

namespace NorteRix
{
    /// <summary>
    /// Sons gore générés à la volée (déchirure, mouille, choc, sanglot,
    /// murmure, morsure, gouttes, couture). Les cris passent par DollSfx.
    /// </summary>
    internal static class GoreSfx
    {
        /// <summary>
        /// Sample rate used both for sizing the generated buffers and for AudioClip.Create, so
        /// durations in seconds map to Rate * seconds samples.
        /// </summary>
        private const int Rate = 44100;
        /// <summary>
        /// Variant arrays filled once by Init; rip being non-null is the only test Init makes for
        /// whether the cache is ready.
        /// </summary>
        private static AudioClip[] rip, squelch, thud, sob, whisper;
        private static AudioClip bite, drip, sew;

        /// <summary>
        /// Lazily builds all clips on first use. Rip(0) and similar calls resolve to the private
        /// generator overloads taking an int, not to the public methods of the same name.
        /// </summary>
        private static void Init()
        {
            if (rip != null) return;
            rip = new[] { Rip(0), Rip(1), Rip(2) };
            squelch = new[] { Squelch(0), Squelch(1), Squelch(2) };
            thud = new[] { Thud(0), Thud(1) };
            sob = new[] { Sob(0), Sob(1), Sob(2) };
            whisper = new[] { Whisper(0), Whisper(1), Whisper(2) };
            bite = Bite();
            drip = Drip();
            sew = Sew();
        }

        /// <summary>
        /// Random.Range with int bounds excludes the upper bound, so each index from 0 to Length -
        /// 1 is equally likely.
        /// </summary>
        private static AudioClip Pick(AudioClip[] a) => a[UnityEngine.Random.Range(0, a.Length)];

        // ------------------------------------------------------------------
        // API

        /// <summary>Déchirure, suivie d'une mouille si la cible saigne.</summary>
        internal static void Rip(Vector3 at, bool bloody)
        {
            try
            {
            Init();
            // Pitch is randomized per call so repeated tears from the same three clips sound less
            // alike.
            Emit(Pick(rip), null, at, 0.95f, 18f, UnityEngine.Random.Range(0.9f, 1.12f));
            // The wet layer starts at the same moment as the tear, so the two overlap rather than
            // play in sequence.
            if (bloody) Emit(Pick(squelch), null, at, 0.9f, 14f, UnityEngine.Random.Range(0.85f, 1.05f));
            }
            catch (Exception e) { Plugin.Log.LogWarning("Creature : [Gore] son impossible : " + e.Message); }
        }

        /// <summary>Impact : mouille si la cible saigne, sinon choc sourd ;
        /// le volume suit la force k.</summary>
        internal static void Splat(Vector3 at, bool bloody, float k)
        {
            try
            {
            Init();
            // Volume grows linearly with k: k = 0 gives 0.55, k = 1 gives 0.95; Emit clamps the
            // product with the config volume to 1.
            if (bloody) Emit(Pick(squelch), null, at, 0.55f + 0.4f * k, 14f, UnityEngine.Random.Range(0.85f, 1.15f));
            else Emit(Pick(thud), null, at, 0.55f + 0.4f * k, 14f, UnityEngine.Random.Range(0.85f, 1.15f));
            }
            catch { }
        }

        /// <summary>Cri : voix humaine (DollSfx).</summary>
        internal static void Shriek(Vector3 at)
        {
            // Passes the arguments straight to DollSfx.Play; any exception is dropped.
            try { DollSfx.Play(2, null, at, 0); } catch { }
        }

        /// <summary>Morsure : voix humaine (DollSfx).</summary>
        internal static void Bite(Vector3 at)
        {
            try { DollSfx.Play(2, null, at, 0); } catch { }
        }

        /// <summary>Sanglot : voix humaine (DollSfx), éventuellement attachée à un objet.</summary>
        internal static void Sob(Transform follow, Vector3 at, int size)
        {
            try { DollSfx.Play(0, follow, at, size); } catch { }
        }

        /// <summary>Murmure généré, audible de près seulement.</summary>
        internal static void Whisper(Vector3 at)
        {
            try
            {
            Init();
            // Max distance of 5 units keeps this the shortest-range sound here, so it is only
            // heard close by.
            Emit(Pick(whisper), null, at, 1f, 5f, UnityEngine.Random.Range(0.92f, 1.06f));
            }
            catch { }
        }

        /// <summary>Gémissement : voix humaine (DollSfx).</summary>
        internal static void Whimper(Vector3 at, int n)
        {
            try { DollSfx.Play(0, null, at, 0); } catch { }
        }

        internal static void Squelch(Vector3 at, float vol, float pitch)
        {
            try
            {
            Init();
            // Caller chooses volume and pitch directly; nothing is randomized here.
            Emit(Pick(squelch), null, at, vol, 9f, pitch);
            }
            catch { }
        }

        internal static void Drip(Vector3 at)
        {
            try
            {
            Init();
            // There is a single drip clip, so only the pitch varies between calls.
            Emit(drip, null, at, 0.6f, 9f, UnityEngine.Random.Range(0.9f, 1.1f));
            }
            catch { }
        }

        internal static void Sew(Vector3 at)
        {
            try
            {
            Init();
            Emit(sew, null, at, 0.7f, 10f, UnityEngine.Random.Range(0.95f, 1.1f));
            }
            catch { }
        }

        // ------------------------------------------------------------------
        // Émission spatiale

        private static void Emit(AudioClip clip, Transform follow, Vector3 at, float vol, float maxD, float pitch)
        {
            // Falls back to 0.8 when the config entry does not exist; a value of zero or below
            // mutes every sound from this class.
            float watt = Cfg.SourisVolume != null ? Cfg.SourisVolume.Value : 0.8f;
            // The Unity bool conversion of clip also rejects a destroyed clip, not just null.
            if (watt <= 0f || !clip) return;
            var go = new GameObject("CreatureSonGore");
            // With a follow target, the sound is parented 0.6 units above it and moves with it;
            // otherwise it stays fixed at the given position.
            if (follow) { go.transform.SetParent(follow, false); go.transform.localPosition = Vector3.up * 0.6f; }
            else go.transform.position = at;
            var src = go.AddComponent<AudioSource>();
            src.clip = clip;
            src.spatialBlend = 1f;
            src.rolloffMode = AudioRolloffMode.Linear;
            src.minDistance = 1.2f;
            src.maxDistance = maxD;
            src.dopplerLevel = 0f;
            src.pitch = pitch;
            // Example: vol 0.95 with config 0.8 gives 0.76; vol 1 with config 1.5 is clamped to 1.
            src.volume = Mathf.Clamp01(vol * watt);
            src.outputAudioMixerGroup = GeneratorModel.Mixer();
            src.Play();
            // Lifetime scales with playback speed, since lower pitch plays longer: a 0.5 s clip at
            // pitch 0.9 lives about 0.556 + 0.2 = 0.756 s. The 0.1 floor stops a near-zero pitch
            // from producing a huge or infinite delay.
            UnityEngine.Object.Destroy(go, clip.length / Mathf.Max(0.1f, pitch) + 0.2f);
        }

        private static AudioClip Make(string name, float[] d)
        {
            // Starting peak above zero keeps the division finite if the buffer is silent.
            float peak = 0.0001f;
            foreach (var x in d) peak = Mathf.Max(peak, Mathf.Abs(x));
            // Scales the buffer so its largest absolute sample becomes 0.9. For example, with peak
            // 2.5, a sample of 1.25 becomes 0.45. Generators can therefore sum layers freely
            // without clipping.
            for (int i = 0; i < d.Length; i++) d[i] = d[i] / peak * 0.9f;
            // Mono, non-streamed clip; SetData then copies the whole normalized buffer in from
            // offset 0.
            var c = AudioClip.Create(name, d.Length, 1, Rate, false);
            c.SetData(d, 0);
            return c;
        }

        // ------------------------------------------------------------------
        // Générateurs (normalisés par Make)

        // DÉCHIRURE : bruit aigu au grain crépitant croissant, sursaut vers
        // 72-80 %, fondu final.
        private static AudioClip Rip(int v)
        {
            // A fixed seed per variant means each variant comes out the same every time it is
            // generated.
            var rnd = new System.Random(3100 + v);
            // Variants last 0.50, 0.58 and 0.66 s; at 44100 Hz variant 0 has 22050 samples.
            float dur = 0.50f + v * 0.08f;
            int n = (int)(Rate * dur);
            var d = new float[n];
            float lp = 0;
            for (int i = 0; i < n; i++)
            {
                // t is normalized from 0 to 1 over the clip here, unlike Squelch and Thud, where t
                // is in seconds.
                float t = (float)i / n;
                float w = (float)rnd.NextDouble() * 2f - 1f;
                // lp is a one-pole low-pass of the noise, so w - lp keeps its high-frequency part
                // for the tearing texture.
                lp += (w - lp) * 0.35f;
                float tex = w - lp;
                float craq = Mathf.Lerp(0.004f, 0.09f, t * t);          // grain croissant
                // Crackle chance per sample rises with t squared, from 0.4 % at the start to 9 %
                // at the end, so the grain thickens late.
                float spike = rnd.NextDouble() < craq ? (float)rnd.NextDouble() * 1.6f : 0f;
                float shape = Mathf.Sin(t * Mathf.PI) * (0.25f + 0.75f * t) * 0.5f; // doux, peu bruyant
                d[i] = tex * (shape + spike) + lp * shape * 0.4f;
                // Adds a half-sine burst of extra texture over t from 0.72 to 0.80, peaking at
                // 0.76.
                if (t > 0.72f && t < 0.80f) d[i] += tex * 1.4f * Mathf.Sin((t - 0.72f) / 0.08f * Mathf.PI);
            }
            for (int i = 0; i < n; i++)                                 // queue = fondu
            {
                float t = (float)i / n;
                // Linear fade over the last 15 %: at t = 0.925 the sample is halved, and it
                // reaches zero at the end.
                if (t > 0.85f) d[i] *= (1f - t) / 0.15f;
            }
            return Make("GoreDechirure" + v, d);
        }

        // SQUELCH : coup grave descendant + texture humide, puis bulles.
        private static AudioClip Squelch(int v)
        {
            var rnd = new System.Random(3200 + v);
            float dur = 0.42f;
            int n = (int)(Rate * dur);
            var d = new float[n];
            float lp = 0, hp = 0;
            double ph = 0;
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)Rate;
                // The thump's pitch glides from 95 to 48 Hz over the first 0.18 s, then holds.
                // Accumulating phase in ph keeps the glide free of clicks.
                float fall = Mathf.Lerp(95f, 48f, Mathf.Clamp01(t / 0.18f));
                ph += fall / Rate;
                float beat = Mathf.Sin((float)(ph * 2 * Mathf.PI)) * Mathf.Exp(-t * 18f) * 0.9f;
                float w = (float)rnd.NextDouble() * 2f - 1f;
                lp += (w - lp) * 0.12f;
                // Two cascaded one-pole filters; lp - hp keeps a mid band of the noise for the wet
                // texture, which decays faster than the thump.
                hp += (lp - hp) * 0.2f;
                float tex = (lp - hp) * Mathf.Exp(-t * 11f) * (1f + 0.6f * Mathf.Sin(t * 260f + v)) * 2.4f;
                d[i] = beat + tex;
            }
            int pops = 5 + v * 2;                                       // bulles (v0 5, v1 7, v2 9)
            for (int p = 0; p < pops; p++)
            {
                // Each bubble starts between 0.03 and 0.33 s. This draws from the same Random
                // after the main loop, so bubble placement depends on how many numbers that loop
                // used.
                int start = (int)(Rate * (0.03f + (float)rnd.NextDouble() * 0.3f));     // 0,03 à 0,33 s
                float f0 = 320f + (float)rnd.NextDouble() * 500f;
                float gAmp = 0.2f + 0.4f * (float)rnd.NextDouble();
                // 1323 samples is 30 ms at 44100 Hz; the bound on n cuts a bubble short if it
                // would run past the end.
                for (int j = 0; j < 1323 && start + j < n; j++)
                {
                    float t = j / (float)Rate;
                    // The frequency factor (1 + 25t) makes each bubble chirp upward while it
                    // decays quickly.
                    d[start + j] += Mathf.Sin(t * 2 * Mathf.PI * f0 * (1 + t * 25f)) * Mathf.Exp(-t * 110f) * gAmp;
                }
            }
            return Make("GoreMouille" + v, d);
        }

        // CRÂNE : bruit sourd filtré + sinus grave (~120 Hz), décroissance rapide.
        private static AudioClip Thud(int v)
        {
            var rnd = new System.Random(3300 + v);
            // 0.16 s, or 7056 samples.
            int n = (int)(Rate * 0.16f);
            var d = new float[n];
            float lp = 0;
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)Rate;
                float w = (float)rnd.NextDouble() * 2f - 1f;
                lp += (w - lp) * 0.08f;
                // Tone is 120 Hz for variant 0 and 140 Hz for variant 1, mixed with heavily
                // low-passed noise under one shared fast decay.
                float body = Mathf.Sin(t * 2 * Mathf.PI * (120f + v * 20f)) * 0.5f;
                d[i] = (lp * 3f + body) * Mathf.Exp(-t * 30f);
            }
            return Make("GoreTissu" + v, d);
        }

        // SANGLOT : petits cris courts séparés par des gargouillements, puis
        // un cri final plus long à l'inflexion descendante.
        private static AudioClip Sob(int v)
        {
            var rnd = new System.Random(3400 + v);
            float dur = 1.9f + v * 0.25f;
            int n = (int)(Rate * dur);
            var d = new float[n];
            // Variants 0 and 2 get 3 cries and variant 1 gets 4; the last one is always the long
            // burst.
            int cris = 3 + v % 2;
            // cur is the running start time in seconds for the next cry or gap.
            float cur = 0.05f;                                          // départ
            // Phase and filter state carry over between cries and gaps, so the voice and breath
            // stay continuous across segments.
            double ph = 0;
            float lp = 0, hp2 = 0;
            for (int c = 0; c < cris; c++)
            {
                bool burst = (c == cris - 1);
                // Short cries last 0.16 to 0.21 s and the final burst 0.55 s plus 0.1 s per
                // variant. For variant 0 the whole sequence ends by about 1.42 s of the 1.9 s
                // buffer.
                float len = burst ? (0.55f + 0.1f * v) : (0.16f + 0.05f * (float)rnd.NextDouble());
                // Base pitch drops 25 Hz with each later cry and rises 15 Hz per variant, with up
                // to 4 % random detune.
                float f0 = (560f - c * 25f + v * 15f) * (1f + 0.04f * (float)rnd.NextDouble());
                int k0 = (int)(Rate * cur);
                int len2 = (int)(Rate * len);
                // Writes are bounded by n, so a sequence longer than the buffer is truncated
                // rather than overflowing.
                for (int i = 0; i < len2 && k0 + i < n; i++)
                {
                    float t = i / (float)len2;
                    // petite gigue de hauteur
                    float jit = 1f + 0.025f * Mathf.Sin(i / (float)Rate * 2 * Mathf.PI * (6.5f + 3f * (float)rnd.NextDouble())) + 0.012f * ((float)rnd.NextDouble() * 2f - 1f);
                    float f = f0 * (burst ? Mathf.Lerp(1.08f, 0.78f, t) : Mathf.Lerp(1.05f, 0.92f, t)) * jit; // inflexion descendante plus forte sur le cri final
                    ph += f / Rate;
                    float phase = (float)(ph * 2 * Mathf.PI);
                    float body = Mathf.Sin(phase) * 0.6f + Mathf.Sin(phase * 2f) * 0.22f + Mathf.Sin(phase * 3f) * 0.08f;
                    float w = (float)rnd.NextDouble() * 2f - 1f;       // souffle humide
                    lp += (w - lp) * 0.3f; hp2 += (lp - hp2) * 0.3f;
                    float wet = (lp - hp2 * 0.6f) * 0.35f;
                    // Short cries reach full level after 1/14 of their length and the burst after
                    // 1/6; both then fall toward zero at their end.
                    float env = Mathf.Clamp01(t * (burst ? 6f : 14f)) * Mathf.Pow(1f - t, burst ? 1.2f : 0.7f);
                    if (rnd.NextDouble() < 0.0006) env *= 0.2f;        // rares creux de volume
                    d[k0 + i] += (body + wet) * env;
                }
                cur += len;
                // petit silence entre les petits cris, aucun après le cri final
                float gap = burst ? 0f : (0.14f + 0.06f * (float)rnd.NextDouble());
                int gs = (int)(Rate * cur), gl = (int)(Rate * gap);
                // Fills each gap with band-passed noise under a half-sine envelope; gl is zero
                // after the burst, so nothing is added there.
                for (int i = 0; i < gl && gs + i < n; i++)              // gargouillements
                {
                    float t = i / (float)gl;
                    float w2 = (float)rnd.NextDouble() * 2f - 1f;
                    lp += (w2 - lp) * 0.45f; hp2 += (lp - hp2) * 0.45f;
                    d[gs + i] += (lp - hp2) * Mathf.Sin(t * Mathf.PI) * 0.5f * (0.6f + 0.4f * Mathf.Sin(t * 40f));
                }
                cur += gap;
            }
            // queue nette
            for (int i = 0; i < n; i++)
            { float t = i / (float)n; if (t > 0.92f) d[i] *= (1f - t) / 0.08f; }
            // Before this, the last 8 % of the buffer fades linearly to zero.
            return Make("GoreSanglot" + v, d);
        }

        // MURMURE : bruit filtré découpé en phrases de volume aléatoire,
        // certaines presque muettes, avec transitions lentes.
        private static AudioClip Whisper(int v)
        {
            var rnd = new System.Random(3500 + v);
            float dur = 1.5f + v * 0.3f;
            int n = (int)(Rate * dur);
            var d = new float[n];
            float lp = 0, hp = 0, gate = 0;
            float amp = 0f;
            int nextPhrase = 0;
            for (int i = 0; i < n; i++)
            {
                if (i >= nextPhrase)
                {
                    // A new phrase starts every 0.09 to 0.21 s.
                    nextPhrase = i + (int)(Rate * (0.09f + 0.12f * (float)rnd.NextDouble()));
                    // There is an 18 % chance that a phrase is almost mute at 0.05; otherwise its
                    // level is between 0.4 and 1.
                    amp = (rnd.NextDouble() < 0.18) ? 0.05f : 0.4f + 0.6f * (float)rnd.NextDouble();
                }
                // gate follows amp with a one-pole smoother that closes 0.4 % of the gap per
                // sample, so a level change takes a few hundred samples.
                gate += (amp - gate) * 0.004f;                          // transition lente
                float w = (float)rnd.NextDouble() * 2f - 1f;
                lp += (w - lp) * 0.5f; hp += (lp - hp) * 0.5f;
                float v2 = lp - hp;
                float jit = (rnd.NextDouble() < 0.02) ? 1.5f : 1f;      // rares échantillons plus forts
                float env = gate * jit;
                float t = (float)i / n;
                // Fades in over the first 1/12 of the clip and out over the last 1/8.
                d[i] = v2 * env * Mathf.Clamp01(t * 12f) * Mathf.Clamp01((1f - t) * 8f);
            }
            return Make("GoreMurmure" + v, d);
        }

        // MORSURE : claquement d'attaque + grognement descendant.
        private static AudioClip Bite()
        {
            var rnd = new System.Random(3600);
            int n = (int)(Rate * 0.60f);
            var d = new float[n];
            double ph2 = 0;
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)Rate;
                // Noise click during the first 12 ms that falls linearly to zero.
                float click = t < 0.012f ? ((float)rnd.NextDouble() * 2f - 1f) * (1f - t / 0.012f) * 1.4f : 0f;
                // Pitch slides from 420 to 260 Hz over 0.5 s, with a 31 Hz wobble of ±18 %.
                float f = Mathf.Lerp(420f, 260f, Mathf.Clamp01(t / 0.5f)) * (1f + 0.18f * Mathf.Sin(t * 2f * Mathf.PI * 31f));
                ph2 += f / Rate;
                // Mixes a sawtooth taken from the fractional phase with a sine (6.283 is about
                // 2π). It fades in from 0.03 s, reaching full level about 33 ms later, then
                // decays.
                float sq = (((float)(ph2 % 1.0) * 2f - 1f) * 0.6f + Mathf.Sin((float)(ph2 * 6.283)) * 0.4f) * Mathf.Clamp01((t - 0.03f) * 30f) * Mathf.Exp(-t * 4.5f) * 0.7f;
                d[i] = click + sq;
            }
            return Make("GoreMorsure", d);
        }

        // GOUTTES : cinq gouttes à rythme irrégulier, chacune un coup
        // sinusoïdal qui descend en fréquence, queue courte.
        private static AudioClip Drip()
        {
            // 2.6 s buffer; the drip times are fixed and no random generator is used, so the clip
            // is fully deterministic.
            int n = (int)(Rate * 2.6f);
            var d = new float[n];
            float[] times = { 0.05f, 0.80f, 1.45f, 1.90f, 2.30f };     // rythme irrégulier
            foreach (float ts in times)
            {
                // Each drip lasts 80 ms and its pitch falls from 1500 to 520 Hz during the first
                // 30 ms; the phase restarts at zero for every drip.
                int s = (int)(Rate * ts);
                int dn = (int)(Rate * 0.08f);
                double ph = 0;
                for (int i = 0; i < dn && s + i < n; i++)
                {
                    float t = i / (float)Rate;
                    float f = Mathf.Lerp(1500f, 520f, Mathf.Clamp01(t / 0.03f));
                    ph += f / Rate;
                    d[s + i] += Mathf.Sin((float)(ph * 2 * Mathf.PI)) * Mathf.Exp(-t * 60f);
                }
            }
            return Make("GoreGouttes", d);
        }

        // COUTURE : frottement de soie haché par un crépitement qui accélère.
        private static AudioClip Sew()
        {
            var rnd = new System.Random(3700);
            int n = (int)(Rate * 0.50f);
            var d = new float[n];
            float lp = 0;
            for (int i = 0; i < n; i++)
            {
                // t is normalized over the 0.5 s clip, and the half-sine at the end fades the
                // whole clip in and out.
                float t = (float)i / n;
                float w = (float)rnd.NextDouble() * 2f - 1f;
                lp += (w - lp) * 0.6f;
                float silk = w - lp;                                    // frottement de soie
                // The gate's oscillation rate grows as t rises, so the chopping speeds up toward
                // the end.
                float gate = 0.5f + 0.5f * Mathf.Sin(t * 2 * Mathf.PI * Mathf.Lerp(18f, 60f, t)); // crépitement
                d[i] = silk * gate * Mathf.Sin(t * Mathf.PI) * 0.7f;
            }
            return Make("GoreCouture", d);
        }
    }
}
