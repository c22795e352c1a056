using System;
using System.Collections.Generic;

namespace NorteRix
{
    /// <summary>Procedural audio for the tutorial + its music and sound effects (no asset files:
    /// everything is synthesized at load and handed to Unity as PCM AudioClips).</summary>
    internal static class TutoAudio
    {
        internal const int Rate = 22050;

        /// <summary>
        /// MIDI 69 maps to 440 Hz and each step is one semitone; Freq(81) is 880 Hz.
        /// </summary>
        static float Freq(int midi) { return 440f * (float)Math.Pow(2.0, (midi - 69) / 12.0); }
        static float Square(double ph, float duty) { double f = ph - Math.Floor(ph); return f < duty ? 1f : -1f; }
        static float Tri(double ph) { double f = ph - Math.Floor(ph); return (float)(f < 0.5 ? f * 4 - 1 : 3 - f * 4); }
        static float Saw(double ph) { double f = ph - Math.Floor(ph); return (float)(f * 2 - 1); }

        static void Note(float[] buf, float start, float dur, float hz, float vol, int wave,
                         float duty = 0.5f, float decay = 0f, float vib = 0f)
        {
            // Phase is accumulated per sample rather than computed as hz*t, so vibrato changes
            // pitch without phase jumps.
            int s0 = (int)(start * Rate), n = (int)(dur * Rate); double ph = 0;
            for (int i = 0; i < n; i++)
            {
                // Samples falling outside the buffer are skipped but i still advances, so a
                // clipped note keeps its envelope timing; tails past the loop end are dropped, not
                // wrapped.
                int idx = s0 + i; if (idx < 0 || idx >= buf.Length) continue;
                float t = i / (float)Rate;
                // 4 ms attack and 12 ms release ramps avoid clicks; notes shorter than 16 ms never
                // reach full level.
                float env = Math.Min(1f, t / 0.004f) * Math.Min(1f, (dur - t) / 0.012f);
                if (decay > 0) env *= (float)Math.Exp(-t * decay);
                // vib is a fractional depth at 5.5 Hz; 0.004 swings pitch by plus or minus 0.4%.
                float f = hz * (1f + vib * (float)Math.Sin(t * 2 * Math.PI * 5.5));
                ph += f / Rate;
                // 0 square, 1 triangle, 2 saw, any other value sine.
                float s = wave == 0 ? Square(ph, duty) : wave == 1 ? Tri(ph) : wave == 2 ? Saw(ph) : (float)Math.Sin(ph * 2 * Math.PI);
                // Notes are summed, so overlaps can exceed 1 until Normalize rescales.
                buf[idx] += s * vol * env;
            }
        }
        static void Noise(float[] buf, float start, float dur, float vol, float decay, int hold, Random rng)
        {
            int s0 = (int)(start * Rate), n = (int)(dur * Rate); float v = 0;
            for (int i = 0; i < n; i++)
            {
                int idx = s0 + i; if (idx < 0 || idx >= buf.Length) continue;
                // A new random value is held for hold samples, so a larger hold gives a duller
                // noise; hold of 0 or less acts as 1.
                if (i % Math.Max(1, hold) == 0) v = (float)(rng.NextDouble() * 2 - 1);
                float t = i / (float)Rate;
                buf[idx] += v * vol * (float)Math.Exp(-t * decay) * Math.Min(1f, (dur - t) / 0.005f);
            }
        }
        static void Kick(float[] buf, float start, float vol)
        {   // pitch-drop sine: the drum
            int s0 = (int)(start * Rate), n = (int)(0.22f * Rate); double ph = 0;
            for (int i = 0; i < n; i++)
            {
                int idx = s0 + i; if (idx < 0 || idx >= buf.Length) continue;
                float t = i / (float)Rate;
                // Pitch falls from 160 Hz toward 50 Hz while the amplitude decays more slowly.
                ph += (50 + 110 * (float)Math.Exp(-t * 30)) / Rate;
                buf[idx] += (float)Math.Sin(ph * 2 * Math.PI) * vol * (float)Math.Exp(-t * 14);
            }
        }
        static float[] Normalize(float[] b, float peak)
        {
            // The 0.0001 floor prevents division by zero, so an all-silent buffer stays silent.
            float m = 0.0001f; foreach (float v in b) m = Math.Max(m, Math.Abs(v));
            // Scales so the loudest sample equals peak; quiet buffers are boosted as well as loud
            // ones cut.
            float k = peak / m; for (int i = 0; i < b.Length; i++) b[i] *= k; return b;
        }

        /// <summary>Theme music. creature=true: the creature's tense danger loop; false: a bright
        /// adventurous theme for the survivors (seamless loop).</summary>
        internal static float[] Music(bool creature) => creature ? CreatureTheme() : SurvivorTheme();

        static float[] SurvivorTheme()
        {   // steady organ arpeggio over a bouncing bass and four-on-the-floor drums,
            // a bright lead joining in the second half.
            float dur = 0.11363637f;   // 132 BPM, seamless looping shell
            int total = 8 * 16;
            float[] b = new float[(int)(total * dur * Rate)];
            // Fixed seed, so the theme comes out sample-identical on every load; each call starts
            // a fresh generator.
            Random rng = new Random(7);
            int[][] ch = { new[]{57,60,64,69}, new[]{53,57,60,65}, new[]{48,52,55,60}, new[]{55,59,62,67},
                           new[]{57,60,64,69}, new[]{53,57,60,65}, new[]{55,59,62,67}, new[]{52,56,59,64} };  // Am F C G | Am F G E
            int[] arp = { 0, 1, 2, 3, 2, 1, 0, 1, 2, 3, 2, 1, 0, 2, 1, 3 };
            // lead melody for bars 5-8 (-1 holds the previous note)
            int[] lead = { 76, -1, 74, 72, 74, -1, 72, -1, 69, -1, -1, -1, 72, 74, 76, -1,
                           77, -1, 76, 74, 72, -1, 69, -1, 72, -1, -1, -1, 69, 72, 74, -1,
                           74, -1, 72, 71, 72, -1, 74, -1, 76, -1, 79, -1, 76, -1, 74, -1,
                           71, -1, 72, 74, 76, -1, -1, -1, 75, -1, 76, -1, -1, -1, -1, -1 };
            for (int step = 0; step < total; step++)
            {
                int bar = step / 16, s = step % 16; float t0 = step * dur;
                int[] c = ch[bar];
                // organ arpeggio: steady 16th pulse, dance-floor energy (adventurous, not threatening)
                Note(b, t0, dur * 0.9f, Freq(c[arp[s]] + 12), 0.10f, 0, 0.25f, 6f, 0f);
                // bass note on the 8ths
                if (s % 2 == 0) Note(b, t0, dur * 1.8f, Freq(c[0] - 12 + (s % 8 == 6 ? 12 : 0)), 0.16f, 0, 0.5f, 3f, 0f);
                // kick on 1 and 3 plus a push; clap on 2 and 4; off-beat tick
                if (s % 8 == 0 || s == 10) Kick(b, t0, 0.55f);
                if (s == 4 || s == 12) Noise(b, t0, 0.12f, 0.22f, 26f, 2, rng);
                if (s % 2 == 1) Noise(b, t0, 0.03f, 0.07f, 90f, 1, rng);
                // bright lead
                if (bar >= 4)
                {
                    // lead holds 64 entries, four bars of sixteenths for bars 4 to 7.
                    int note = lead[(bar - 4) * 16 + s];
                    if (note > 0)
                    {
                        // Counts the -1 entries after this note, stopping at the bar end and at 4
                        // steps, so a hold never carries into the next bar; e.g. 69,-1,-1,-1 gives
                        // a note 4 * 0.95 steps long.
                        int hold = 1; while (s + hold < 16 && lead[(bar - 4) * 16 + s + hold] == -1 && hold < 4) hold++;
                        Note(b, t0, dur * hold * 0.95f, Freq(note), 0.11f, 1, 0.5f, 1.5f, 0.004f);
                    }
                }
            }
            return Normalize(b, 0.85f);
        }
        static float[] CreatureTheme()
        {   // slow and tense: a bar-long low drone, a sparse thin arpeggio, a heartbeat kick,
            // a bell line every other bar and a high arpeggio on every fourth bar.
            float dur = 0.17857143f;   // 84 BPM
            int total = 8 * 16;
            float[] b = new float[(int)(total * dur * Rate)];
            Random rng = new Random(13);
            int[][] ch = { new[]{50,53,57,62}, new[]{46,50,53,58}, new[]{43,46,50,55}, new[]{45,49,52,57},     // Dm Bb Gm A
                           new[]{50,53,57,62}, new[]{46,50,53,58}, new[]{51,55,58,63}, new[]{45,49,52,57} };     // | Dm Bb Eb A
            int[] arp = { 0, 2, 1, 3, 0, 2, 1, 2 };
            for (int step = 0; step < total; step++)
            {
                int bar = step / 16, s = step % 16; float t0 = step * dur;
                int[] c = ch[bar];
                // low drone held for the whole bar
                if (s == 0) Note(b, t0, dur * 16f, Freq(c[0] - 12), 0.22f, 1, 0.5f, 0.4f, 0f);
                // thin pulse arpeggio on the 8ths
                if (s % 2 == 0) Note(b, t0, dur * 1.9f, Freq(c[arp[s / 2 % 8]] + 12), 0.07f, 0, 0.125f, 5f, 0f);
                // heartbeat kick: strong on 1, softer echo right after
                if (s == 0 || s == 3) Kick(b, t0, s == 0 ? 0.6f : 0.4f);
                if (s == 0 && bar % 2 == 0) Note(b, t0, dur * 14f, Freq(c[3] + 18), 0.06f, 3, 0.5f, 0.9f, 0f); // slow bell line
                if (s == 8 || s == 14) Noise(b, t0, 0.05f, 0.05f, 50f, 3, rng);
                // high saw arpeggio in the second half of every fourth bar
                if (bar % 4 == 3 && s >= 8) Note(b, t0, dur, Freq(c[s / 2 % 4] + 24), 0.05f, 2, 0.5f, 8f, 0.01f);
            }
            return Normalize(b, 0.85f);
        }

        /// <summary>One-shot sound effects, keyed by label.</summary>
        internal static Dictionary<string, float[]> Sfx()
        {
            var d = new Dictionary<string, float[]>();
            float[] Buf(float sec) { return new float[(int)(sec * Rate)]; }
            // Every noise call and the glass pitches draw from this one seeded generator in order,
            // so adding, removing or reordering an effect changes the random content of every
            // effect after it.
            Random rng = new Random(99);

            { // coin: two-note register ring-out
              var b = Buf(0.35f);
              Note(b, 0, 0.08f, Freq(83), 0.4f, 0, 0.5f, 0f);
              Note(b, 0.08f, 0.26f, Freq(88), 0.4f, 0, 0.5f, 8f);
              d["coin"] = Normalize(b, 0.6f); }
            { var b = Buf(0.12f); Note(b, 0, 0.05f, 880, 0.4f, 0, 0.5f, 0f); Note(b, 0.05f, 0.06f, 1320, 0.4f, 0, 0.5f, 0f); d["blip"] = Normalize(b, 0.5f); }
            { var b = Buf(0.05f); Noise(b, 0, 0.03f, 0.6f, 120f, 1, rng); Note(b, 0, 0.03f, 2400f, 0.3f, 0, 0.5f, 0f); d["click"] = Normalize(b, 0.4f); }
            { var b = Buf(0.06f); Note(b, 0, 0.04f, 1800, 0.5f, 0, 0.5f, 60f); d["tick"] = Normalize(b, 0.45f); }
            { var b = Buf(0.4f);   // descending bell
              for (int i = 0; i < 3; i++) Note(b, i * 0.09f, 0.18f, 620f - i * 90, 0.3f, 3, 0.5f, 12f);
              d["ring"] = Normalize(b, 0.4f); }
            { var b = Buf(0.25f);   // slash: noise over a falling square
              // Pitch falls from 1400 Hz to 400 Hz over the 0.25 s buffer.
              double ph = 0; for (int i = 0; i < b.Length; i++) { float t = i / (float)Rate; ph += (1400 - t * 4000) / Rate;
                  float env = (float)Math.Exp(-t * 18); b[i] = ((float)(rng.NextDouble() * 2 - 1) * 0.7f + Square(ph, 0.3f) * 0.3f) * env; } d["slash"] = Normalize(b, 0.6f); }
            { var b = Buf(0.3f);   // airy: shaped noise swell
              for (int i = 0; i < b.Length; i++) { float t = i / (float)Rate;
                  // A half sine across the full 0.3 s starts and ends at zero.
                  b[i] = (float)(rng.NextDouble() * 2 - 1) * (float)Math.Sin(Math.PI * t / 0.3f) * 0.5f; }
              d["whoosh"] = Normalize(b, 0.35f); }
            { var b = Buf(0.35f); Kick(b, 0, 0.9f); Noise(b, 0, 0.15f, 0.4f, 30f, 4, rng); d["hit"] = Normalize(b, 0.7f); }
            { var b = Buf(0.7f); Kick(b, 0, 1f); Noise(b, 0, 0.6f, 0.5f, 7f, 8, rng); d["boom"] = Normalize(b, 0.7f); }
            { var b = Buf(0.6f);   // noise crash + glass-like high sines
              Noise(b, 0, 0.25f, 0.5f, 22f, 1, rng);
              for (int i = 0; i < 6; i++) Note(b, 0.01f + i * 0.04f, 0.3f, 2800f + (float)rng.NextDouble() * 2200f, 0.18f, 3, 0.5f, 14f);
              d["glass"] = Normalize(b, 0.6f); }
            { var b = Buf(0.32f);   // squeak: two short rising sines
              // No bounds check here: the buffer must hold 0.15 + 0.1 s; offsets are 0 and 3307
              // samples, each burst 2205 samples long.
              for (int k = 0; k < 2; k++) { double pp = 0; int o = (int)(k * 0.15f * Rate);
                  for (int i = 0; i < (int)(0.1f * Rate); i++) { float t = i / (float)Rate;
                      pp += (3200 + 1400 * (t / 0.1f)) / Rate;
                      b[o + i] += (float)Math.Sin(pp * 2 * Math.PI) * (float)Math.Sin(Math.PI * t / 0.1f) * 0.5f; } }
              d["squeak"] = Normalize(b, 0.45f); }
            { var b = Buf(0.6f);   // record scratch
              for (int r = 0; r < 6; r++) Noise(b, r * 0.09f, 0.06f, 0.5f, 30f, 2, rng);
              d["scratch"] = Normalize(b, 0.45f); }
            { var b = Buf(0.45f);   // falling pitch snap + noise
              double ph = 0; for (int i = 0; i < b.Length; i++)
              { float t = i / (float)Rate; ph += (1600f * (float)Math.Exp(-t * 6f) + 90f) / Rate;
                  b[i] = (Square(ph, 0.5f) * 0.6f + (float)(rng.NextDouble() * 2 - 1) * 0.2f) * (float)Math.Exp(-t * 6f); }
              d["zap"] = Normalize(b, 0.5f); }
            { var b = Buf(0.4f); Noise(b, 0, 0.4f, 0.6f, 9f, 6, rng); d["poof"] = Normalize(b, 0.45f); }
            { var b = Buf(0.35f); Noise(b, 0, 0.35f, 0.5f, 10f, 10, rng); d["puff"] = Normalize(b, 0.3f); }
            { var b = Buf(0.25f);   // grab: soft double blip
              Note(b, 0, 0.1f, 660f, 0.4f, 0, 0.25f, 0f); Note(b, 0.1f, 0.14f, 440f, 0.4f, 0, 0.25f, 10f);
              d["grab"] = Normalize(b, 0.45f); }
            { var b = Buf(1.1f); Note(b, 0, 1.1f, 55f, 0.5f, 2, 0.5f, 1.2f, 0.02f); Note(b, 0, 1.1f, 82.5f, 0.3f, 2, 0.5f, 1.5f, 0.03f); d["drone"] = Normalize(b, 0.5f); }
            { var b = Buf(0.5f); Kick(b, 0, 0.8f); Kick(b, 0.18f, 0.55f); d["heart"] = Normalize(b, 0.6f); }
            { var b = Buf(0.6f);   // stuttering 120 Hz square, gated in pseudo-random 1/30 s slices
              double ph = 0; for (int i = 0; i < b.Length; i++)
                  { float t = i / (float)Rate; ph += 120f / Rate;
                    // Slice n = floor(t*30) is on when (n*7919) % 5 is 2, 3 or 4, i.e. n % 5 in
                    // 1..3: a fixed off,on,on,on,off pattern repeating every 5/30 s, with no
                    // randomness involved.
                    float gate = ((int)(t * 30) * 7919) % 5 > 1 ? 1f : 0f;
                    b[i] = gate * (Square(ph, 0.5f) * 0.3f); } d["flicker"] = Normalize(b, 0.3f); }
            { var b = Buf(1f); double ph = 0;     // wobbly saw + static, fading out
              for (int i = 0; i < b.Length; i++) { float t = i / (float)Rate;
                  // Centre 520 Hz swings 260 Hz slowly, plus a 40 Hz flutter at 9 Hz.
                  float f = 520f + 260f * (float)Math.Sin(t * 3) + 40f * (float)Math.Sin(t * 2 * Math.PI * 9);
                  ph += f / Rate; float env = Math.Min(1f, t / 0.05f) * (float)Math.Exp(-t * 1.8f);
                  b[i] = (Saw(ph) * 0.6f + (float)(rng.NextDouble() * 2 - 1) * 0.3f) * env; } d["scream"] = Normalize(b, 0.6f); }
            return d;
        }

    }
}
