/*
 * Plays a looping background track on the main menu, in lobby menus, in waiting rooms and during
 * loading, and silences the game's own music while it is audible. Update is meant to be called
 * every frame: it checks Wanted, starts Compose once on a background task, and builds the
 * AudioClip on the calling thread when the task finishes. It then keeps one persistent
 * AudioSource, fades it in or out, and calls GameMusic. The muted list and the scanAt throttle are
 * shared between those calls, so only sources muted here are ever unmuted.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using BepInEx;
using UnityEngine;
using UnityEngine.Audio;

namespace NorteRix
{
    /// <summary>
    /// Musique du hall et des salles d'attente : un orgue lent en boucle, généré une fois à
    /// partir d'ondes sinusoïdales (graine fixe). La musique du jeu est coupée tant que la
    /// nôtre s'entend.
    /// </summary>
    internal static class MenuMusic
    {
        // 22050 Hz, mono
        private const int Rate = 22050;
        /// <summary>
        /// 48 s at 22050 Hz gives 1,058,400 samples for the whole loop.
        /// </summary>
        private const float Loop = 48f;   // durée de la boucle en secondes

        private static AudioSource src;
        private static AudioClip clip;
        /// <summary>
        /// Null means composition has not started, or was reset after a failure.
        /// </summary>
        private static Task<float[]> gen;
        /// <summary>
        /// Fade position from 0 to 1, shared between frames; the actual volume is derived from it
        /// in Update.
        /// </summary>
        private static float level;
        /// <summary>
        /// Earliest unscaled time at which GameMusic may scan the scene again.
        /// </summary>
        private static float scanAt;

        /// <summary>
        /// A missing config entry falls back to half volume; any value is clamped to 0..1.
        /// </summary>
        private static float Volume =>
            Cfg.VolumeMusiqueMenu != null ? Mathf.Clamp01(Cfg.VolumeMusiqueMenu.Value) : 0.5f;

        private static bool Wanted()
        {
            // Mod cassé OU volume à zéro : silence.
            if (Plugin.Broken || Volume <= 0f) return false;
            if (TutoPlayer.Playing) return false; // le tuto a sa propre musique de fond
            if (!RunManager.instance) return false;
            // Le signal de LoadScreen couvre tout l'enchaînement du chargement.
            if (UnityEngine.Time.frameCount - LoadScreen.Showing < 5) return true;
            // With no config entry, the music plays by default.
            if (SemiFunc.IsMainMenu()) return Cfg.MenuCreature == null || Cfg.MenuCreature.Value;
            if (SemiFunc.RunIsLobbyMenu()) return Cfg.SalonCreature == null || Cfg.SalonCreature.Value;
            // Outside the main menu and lobby menu, music is wanted only in a waiting room.
            return Lobby.IsWaitingRoom;
        }

        internal static void Update()
        {
            bool want = Wanted();

            if (want && clip == null)
            {
                // Compose uses only plain math and arrays, so it runs off the main thread; clip
                // creation waits for a later frame.
                if (gen == null) gen = Task.Run(() => Compose());
                else if (gen.IsCompleted)
                {
                    // The task is reset and the volume set to 0, so Wanted returns false from then
                    // on and composition is not retried every frame.
                    if (gen.IsFaulted) { Plugin.Log.LogWarning("[Musique] generation impossible : " + gen.Exception?.GetBaseException().Message); gen = null; Cfg.VolumeMusiqueMenu.Value = 0f; }
                    else
                    {
                        var d = gen.Result;
                        // Mono, non-streamed clip whose length in samples equals the composed
                        // buffer.
                        clip = AudioClip.Create("creature_menu_musique", d.Length, 1, Rate, false);
                        clip.SetData(d, 0);
                        Plugin.Log.LogInfo("[Musique] musique du menu prete (" + (d.Length / (float)Rate).ToString("0") + " s)");
                        // The WAV copy is written only in auto-test or auto-screenshot modes.
                        if (ModMenu.AutoTest || LobbyScreen.AutoShot) SaveWav(d);
                    }
                }
            }
            // Until the clip exists, the fade level stays where it is and game music is left
            // untouched.
            if (clip == null) return;

            // Unity's null check also catches a destroyed source, which is then recreated.
            if (!src)
            {
                // vie indépendante de la scène : musique du hall ET des salles d'attente
                var go = new GameObject("CreatureMenuMusic") { hideFlags = HideFlags.HideAndDontSave };
                UnityEngine.Object.DontDestroyOnLoad(go);
                src = go.AddComponent<AudioSource>();
                src.clip = clip;
                src.loop = true;
                src.spatialBlend = 0f;            // 2D, comme la musique du jeu
                src.playOnAwake = false;
                src.ignoreListenerPause = true;
                src.priority = 0;                 // la plus haute priorité
            }
            // la musique ne passe par aucun groupe du mixer du jeu
            if (src.outputAudioMixerGroup) src.outputAudioMixerGroup = null;

            // fondu d'entrée (2,5 s) et de sortie (1,2 s)
            level = Mathf.MoveTowards(level, want ? 1f : 0f, Time.unscaledDeltaTime / (want ? 2.5f : 1.2f));
            // Squaring softens the fade: at level 0.5 the source plays at 0.25 × Volume. Fading in
            // from 0 to 1 takes 2.5 s, fading out takes 1.2 s.
            src.volume = level * level * Volume;   // enveloppe quadratique du fondu
            if (level > 0f && !src.isPlaying)
            {
                src.Play();
                Plugin.Log.LogInfo("[Musique] lecture (volume " + Volume.ToString("0.00") + ", groupe "
                    + (src.outputAudioMixerGroup ? src.outputAudioMixerGroup.name : "aucun") + ")");
            }
            // The source pauses only after the fade-out has fully reached 0.
            if (level <= 0f && src.isPlaying) src.Pause();
            // La musique du jeu est coupée tant que la nôtre s'entend.
            GameMusic((level > 0.05f));
        }

        /// <summary>Coupe la musique du jeu ; au retour, seules nos coupes sont levées.</summary>
        private static void GameMusic(bool mute)
        {
            // Unmuting happens as soon as the level drops to 0.05 or below, which is 0.0025 ×
            // Volume.
            if (!mute)
            {
                if (muted.Count == 0) return;
                foreach (var s in muted)
                    if (s) s.mute = false;
                muted.Clear();
                return;
            }
            // The scene scan runs at most every 0.5 s while muting.
            if (Time.unscaledTime < scanAt) return;
            scanAt = Time.unscaledTime + 0.5f;
            var am = AudioManager.instance;
            foreach (var s in UnityEngine.Object.FindObjectsOfType<AudioSource>())
            {
                // Sources that are already muted are never added to the list, so muting done
                // elsewhere is not undone here.
                if (!s || s == src || s.mute) continue;
                var g = s.outputAudioMixerGroup;
                if (!g) continue;
                // A source counts as game music if it feeds AudioManager's music master group or
                // any group whose name contains "music", ignoring case.
                if ((am && g == am.MusicMasterGroup)
                    || g.name.IndexOf("music", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    s.mute = true;
                    muted.Add(s);
                    Plugin.Log.LogInfo("[Musique] musique du jeu coupee : '" + s.name + "' (groupe "
                        + g.name
                        + ", clip " + (s.clip ? s.clip.name : "-") + ")");
                }
            }
        }

        /// <summary>
        /// Writes a 16-bit PCM mono WAV file. The byte rate is 22050 × 2 = 44100 and the block
        /// align is 2. A 48 s loop gives 2,116,800 data bytes.
        /// </summary>
        private static void SaveWav(float[] d)
        {
            try
            {
                var dir = System.IO.Path.Combine(Paths.BepInExRootPath, "creature_shots");
                System.IO.Directory.CreateDirectory(dir);
                var file = System.IO.Path.Combine(dir, "menu_musique.wav");
                using (var bw = new System.IO.BinaryWriter(System.IO.File.Create(file)))
                {
                    int dataBytes = d.Length * 2;
                    bw.Write(System.Text.Encoding.ASCII.GetBytes("RIFF")); bw.Write(36 + dataBytes);
                    bw.Write(System.Text.Encoding.ASCII.GetBytes("WAVEfmt ")); bw.Write(16);
                    bw.Write((short)1); bw.Write((short)1); bw.Write(Rate); bw.Write(44100); bw.Write((short)2); bw.Write((short)16);
                    bw.Write(System.Text.Encoding.ASCII.GetBytes("data")); bw.Write(dataBytes);
                    // Samples are scaled to 16-bit and clamped so that peaks do not wrap around.
                    foreach (var v in d) bw.Write((short)Mathf.Clamp(v * 32767f, -32768f, 32767f));
                }
                Plugin.Log.LogInfo("[Musique] copie ecrite : " + file);
            }
            catch (Exception e) { Plugin.Log.LogWarning("[Musique] copie wav impossible : " + e.Message); }
        }

        /// <summary>
        /// Layers are summed into one buffer: drone, chords, filtered noise, thumps and bells with
        /// echo. The mix is then low-passed and normalized. The fixed seed makes every run produce
        /// the same samples.
        /// </summary>
        private static float[] Compose()
        {
            int n = (int)(Loop * Rate);
            var b = new float[n];
            var rng = new System.Random(1717);

            // 1) bourdon grave : 55 Hz, un double légèrement désaccordé et l'octave, modulé lentement
            for (int i = 0; i < n; i++)
            {
                double t = i / (double)Rate;
                float mod = 0.7f + 0.3f * (float)Math.Sin(2 * Math.PI * t / 24);
                // 55 Hz and 55.125 Hz beat at 0.125 Hz, a swell every 8 s. The 24 s modulation
                // scales the whole drone between 0.4 and 1.0.
                float w = (float)(Math.Sin(2 * Math.PI * 55 * t) + 0.6 * Math.Sin(2 * Math.PI * 55.125 * t) + 0.25 * Math.Sin(2 * Math.PI * 110 * t));
                b[i] += w * 0.07f * mod;
            }

            // 2) accords d'orgue, soufflets de 14 s tous les 12 s, très doux
            float[][] reg = {
                new float[]{220f, 261.63f, 329.63f},   // la mineur
                new float[]{174.61f, 220f, 261.63f},   // fa majeur
                new float[]{220f, 261.63f, 329.63f},   // la mineur
                new float[]{196f, 246.94f, 293.66f}    // sol majeur
            };
            for (int j = 0; j < 4; j++)
            {
                // Chord j starts at 12j − 1 s and lasts 14 s, so neighbouring chords overlap by 2
                // s. Four chords cover the 48 s loop, and the first chord's first second wraps to
                // the end.
                float start = j * 12f - 1f, dur = 14f;
                int s0 = (int)(start * Rate);
                int len = (int)(dur * Rate);
                for (int i = 0; i < len; i++)
                {
                    // The double modulo keeps the index valid for negative positions: sample
                    // −22050 maps to n − 22050.
                    int idx = ((s0 + i) % n + n) % n;
                    double t = i / (double)Rate;
                    // The sin² envelope is zero at both ends, so the overlaps join without clicks.
                    float env = (float)Math.Pow(Math.Sin(Math.PI * t / dur), 2);
                    double s = 0;
                    // Each note gets a partial detuned by 0.3% at 0.3 gain.
                    foreach (var f in reg[j]) s += Math.Sin(2 * Math.PI * f * t) + 0.3 * Math.Sin(2 * Math.PI * f * 1.003 * t);
                    b[idx] += (float)s * 0.018f * env;
                }
            }

            // 2b) souffle filtré, avec une pulsation lente de 16 s
            float thL = 0, thR = 0;
            // Two passes over the buffer: the first only settles the filter state, so the second,
            // audible pass has no filter start-up at the loop start.
            for (int pass = 0; pass < 2; pass++)
            for (int i = 0; i < n; i++)
            {
                double t = i / (double)Rate;
                // Two chained one-pole low-passes with coefficient 0.012 turn white noise into a
                // soft hiss.
                thL += ((float)(rng.NextDouble() * 2 - 1) - thL) * 0.012f;
                thR += (thL - thR) * 0.012f;
                // Gain pulses between 0.4 and 1.0 with a 16 s period.
                if (pass == 1) b[i] += thR * 0.25f * (0.4f + 0.6f * (float)(0.5 + 0.5 * Math.Sin(2 * Math.PI * t / 16)));
            }

            // 2c) les basses : deux coups sourds toutes les 8 s
            for (float t = 2f; t < Loop; t += 8f)
            {
                // Pairs start at 2, 10, 18, 26, 34 and 42 s; the second hit of each pair is 0.34 s
                // later and quieter.
                Thump(b, t, 0.07f);
                Thump(b, t + 0.34f, 0.045f);
            }

            // 3) cloches : une mélodie lente, avec un écho
            var bells = new float[n];
            // MIDI note numbers, with −1 as a rest. 69 maps to 440 Hz and 76 to about 659.3 Hz.
            int[] motif = {76, -1, 72, 74, 76, -1, -1, 69, -1, 72, 71, -1, 69, -1, -1, -1,
                           76, -1, 77, 76, 74, -1, 72, -1, -1, 69, -1, -1, -1, -1, -1, -1};
            float pas = 1.45f;
            for (int i = 0; i < motif.Length; i++)
            {
                if (motif[i] < 0) continue;
                // Slots are 1.45 s apart, so slot 25 starts at 37.75 s. The check below stops any
                // note from starting in the last 2 s.
                float s = 1.5f + i * pas;
                if (s > Loop - 2f) break;
                // A random detune of up to ±0.2% is applied to each note.
                double f = (440 * Math.Pow(2, (motif[i] - 69) / 12.0)) * (1 + (rng.NextDouble() - 0.5) * 0.004);
                Bell(bells, s, 3.0f, (float)f, 0.07f);
            }
            // The echo delay is 0.6 s, which is 13,230 samples.
            int del = (int)(0.6 * Rate);
            var tail = new float[n];
            // The first pass writes the bells delayed at 0.30 gain. In the second pass, each value
            // written ahead is read again later, so echoes repeat every 0.6 s, each at 0.4 of the
            // previous one.
            for (int pass = 0; pass < 2; pass++)
                for (int i = 0; i < n; i++)
                    tail[(i + del) % n] += (pass == 0 ? bells[i] : tail[i]) * (pass == 0 ? 0.30f : 0.40f);
            for (int i = 0; i < n; i++) b[i] += bells[i] + tail[i];

            // passe-bas doux sur le mélange
            float lp = 0;
            // Same two-pass warm-up as the noise filter, here with coefficient 0.35.
            for (int pass = 0; pass < 2; pass++)
                for (int i = 0; i < n; i++) { lp += (b[i] - lp) * 0.35f; if (pass == 1) b[i] = lp; }

            // Starting from 0.0001 avoids dividing by zero if the mix were silent.
            float mx = 0.0001f;
            foreach (var v in b) mx = Math.Max(mx, Math.Abs(v));
            // The peak is normalized to 0.55, whatever the summed level was.
            float sc = 0.55f / mx;                      // dynamique raisonnable
            for (int i = 0; i < n; i++) b[i] *= sc;
            return b;
        }

        // Cloche : attaque de 0,012 s + queue exponentielle, octave qui s'éteint plus vite.
        private static void Bell(float[] b, float start, float dur, float hz, float vol)
        {
            // Positions past the end wrap to the loop start.
            int s0 = (int)(start * Rate);
            int len = (int)(dur * Rate);
            for (int i = 0; i < len; i++)
            {
                int idx = (s0 + i) % b.Length;
                double t = i / (double)Rate;
                // The attack ramps up over 0.012 s, then decays at e^(−1.6t). After the 3 s used
                // here, about 0.8% remains. The octave fades faster, at an extra e^(−4t).
                float env = Math.Min(1f, (float)t / 0.012f) * (float)Math.Exp(-t * 1.6);
                float s = (float)(Math.Sin(2 * Math.PI * hz * t)
                    + 0.2 * Math.Sin(2 * Math.PI * hz * 2 * t) * Math.Exp(-t * 4));
                b[idx] += s * vol * env;
            }
        }

        // Coup sourd de 0,3 s, fréquence descendante.
        private static void Thump(float[] b, float start, float vol)
        {
            int s0 = (int)(start * Rate), len = (int)(0.3f * Rate);
            double ph = 0;
            for (int i = 0; i < len; i++)
            {
                int idx = (s0 + i) % b.Length;
                double t = i / (double)Rate;
                // The phase is accumulated because the pitch changes: 70 Hz at t = 0, about 42.5
                // Hz at 0.1 s. Amplitude falls to about 5% by 0.3 s.
                ph += (40 + 30 * Math.Exp(-t * 25)) / Rate;     // 70 → 40 Hz, vite à 40
                b[idx] += (float)(Math.Sin(2 * Math.PI * ph)) * vol * (float)Math.Exp(-t * 10);
            }
        }

        /// <summary>
        /// Only these sources are unmuted when our music fades.
        /// </summary>
        private static readonly List<AudioSource> muted = new List<AudioSource>();
    }
}
