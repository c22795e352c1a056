/*
 * Builds two procedural sounds and the HUD overlays for possession and rat holes. The sounds are a
 * looping double heartbeat whose loudness and pitch follow earClose, and a one-shot gasp that
 * Startle plays at most once per latch. InitEarAudio lazily creates one persistent object holding
 * both AudioSources and the generated clips; HeartKick, UpdateHeart and Startle each call it
 * first, so they work in any order. UpdateHeart runs with a frame delta, easing the heart volume
 * and advancing earBeatPhase from the clip's real playback position. The Draw methods only read
 * state from Hantise, RatHoles, Small, Crosses and CreatureManager, and paint through the shared
 * Tint, Text, Pill and Stroke helpers.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace NorteRix
{
    internal static partial class Hud
    {
        // ---------------------------------------------------------------
        // Sons de l'oreille
        // ---------------------------------------------------------------
        private static void InitEarAudio()
        {
            // Unity's bool test also treats a destroyed source as missing, so a new object and new
            // sources get built in that case.
            if (heartSrc) return;
            var go = new GameObject("CreatureEarAudio");
            // Keeping the object across scene loads lets the guard above skip rebuilding on every
            // level.
            UnityEngine.Object.DontDestroyOnLoad(go);

            heartSrc = go.AddComponent<AudioSource>();
            heartSrc.playOnAwake = false;
            heartSrc.spatialBlend = 0f;   // 2D : un seul boom, pas un bruit place dans le monde
            heartSrc.loop = true;
            heartSrc.volume = 0f;
            // Unity ranks lower numbers as more important, so the gasp at 0 wins over the heart at
            // 10 when voices run short.
            heartSrc.priority = 10;

            gaspSrc = go.AddComponent<AudioSource>();
            gaspSrc.playOnAwake = false;
            gaspSrc.spatialBlend = 0f;
            gaspSrc.priority = 0;
            gaspSrc.bypassReverbZones = true;

            heartClip = MakeHeart();
            gaspClip = MakeGasp();
            heartSrc.clip = heartClip;
        }

        /// <summary>
        /// Restarts the beat at once at the current target loudness, skipping the gradual ramp that
        /// UpdateHeart applies; any exception is swallowed.
        /// </summary>
        private static void HeartKick()
        {
            try
            {
                InitEarAudio();
                heartSrc.volume = HeartVol;
                heartSrc.pitch = HeartPitch;
                // Rewinding puts the kick on the clip's first thump instead of mid-loop.
                heartSrc.time = 0f;
                if (!heartSrc.isPlaying) heartSrc.Play();
            }
            catch { }
        }

        // 0.4 au calme -> 1.0 au plus pres de la creature
        private static float HeartVol
        {
            // With earClose at 0.5 this gives volume 0.7, and HeartPitch gives 0.85 + 0.35 = 1.2.
            get { return 0.4f + 0.6f * earClose; }
        }
        private static float HeartPitch
        {
            get { return 0.85f + 0.7f * earClose; }
        }

        private static void UpdateHeart(float dt)
        {
            try
            {
                InitEarAudio();
                // Heard only while EarOn is set and earFocus is not; otherwise the target is
                // silence.
                float target = (EarOn && !earFocus) ? HeartVol : 0f;
                // Eases 2 units per second while the ear is on and 8 when it is off. Fading from
                // 1.0 at dt 0.016 takes about 8 frames when off and about 31 when on.
                heartSrc.volume = Mathf.MoveTowards(heartSrc.volume, target, dt * (EarOn ? 2f : 8f));
                heartSrc.pitch = HeartPitch;

                // Below 0.001 the source is stopped rather than left playing silently.
                if (heartSrc.volume > 0.001f)
                {
                    if (!heartSrc.isPlaying) heartSrc.Play();
                }
                else if (heartSrc.isPlaying) heartSrc.Stop();

                // The clip lasts exactly 0.62 s, so time / 0.62 stays within [0,1) each loop and
                // follows pitch changes; the fallback adds up without wrapping.
                if (heartSrc.isPlaying && heartClip)
                    earBeatPhase = heartSrc.time / 0.62f; // metronome sur les VRAIS battements
                else
                    earBeatPhase += dt / 0.62f; // repli : mesure reglee de la jauge
            }
            catch { }
        }

        /// <summary>
        /// Kind 3 is ignored, and only a living local hunter reacts.
        /// </summary>
        internal static void Startle(byte kind, bool duringFocus = false)
        {
            if (kind == 3) return;
            if (!LocalAliveHunter()) return;
            CreatureManager m = CreatureManager.I;
            // Nonzero when the caller says it happened during focus, or when the manager reports
            // focus active or warning.
            int fz = (duringFocus?1:0) | (m && (m.FocusActive||m.FocusWarning) ? 1 : 0);
            // le Focus peut deja etre termine quand le son arrive : memo de 1.5 s
            if (fz != 0 || Time.unscaledTime - lastFocusSeen < 1.5f) { if(m && m.FocusActive) FocusSpotted(m); else if(duringFocus) pendingSpotAt=Time.unscaledTime; return; } // pattern demasque : le ring commence, plus de vigilance a l'oreille
            // Outside the hearing zone, or with no manager, nothing happens.
            if (m == null || !InHearZone(m)) return;
            if (spotLatched) return; // 1 vigilance par chasse : attend qu'il oublie / se repose

            // A 5 s cooldown applies even after the latch has been cleared.
            if (Time.unscaledTime - lastGasp < 5f) return;
            lastGasp = Time.unscaledTime;
            // Latching before playing means a second Startle in the same frame returns at the
            // check above.
            spotLatched = true;
            alertAt = Time.unscaledTime;

            try
            {
                InitEarAudio();
                gaspSrc.pitch = 1f;
                gaspSrc.volume = 1f;
                // PlayOneShot lets overlapping gasps layer without swapping the source's clip.
                gaspSrc.PlayOneShot(gaspClip);
            }
            catch { }
        }

        // ---------------------------------------------------------------
        // Synthese des sons
        // ---------------------------------------------------------------
        private static float Sq(float ph)
        {
            // Partial Fourier sum of a square wave: odd harmonics 1, 3, 5 and 7 at amplitude 1/k.
            // At ph = π/2 it gives 1 − 1/3 + 1/5 − 1/7 ≈ 0.724.
            return Mathf.Sin(ph) + Mathf.Sin(3f * ph) / 3f + Mathf.Sin(5f * ph) / 5f
                + Mathf.Sin(7f * ph) / 7f;
        }

        private static float Ding(float t, float f, float amp)
        {
            if (t < 0f) return 0f;
            float ph = 2f * Mathf.PI * f * t;
            float env = Mathf.Clamp01(t / 0.003f) * Mathf.Exp(-t * 9f);
            return (Mathf.Sin(ph) + 0.25f * Mathf.Sin(2.01f * ph) * Mathf.Exp(-t * 20f)) * env * amp;
        }

        // Double battement. Attaque en rampe et graves
        // desserres : un vrai battement, pas un clic.
        private static AudioClip MakeHeart()
        {
            // One 0.2 s thump whose frequency glides linearly from f0 down to 0.55·f0. π(f0+f)t is
            // the exact integrated phase of that glide, so the pitch falls without jumps. It has a
            // 4 ms attack and decays by e^-22t, which leaves about 1.2% at the 0.2 s cutoff.
            System.Func<float, float, float, float> thump = (t, f0, amp) =>
            {
                if (t < 0f || t > 0.2f) return 0f;
                float f = Mathf.Lerp(f0, f0 * 0.55f, t / 0.2f); // le boom descend
                return Mathf.Sin(Mathf.PI * (f0 + f) * t) * Mathf.Exp(-t * 22f) * amp * Mathf.Clamp01(t / 0.004f);
            };
            // The sample count spans one 0.62 s loop, for example 29760 samples at 48000 Hz. At
            // pitch 1 that is about 97 beats a minute, rising to about 150 at pitch 1.55.
            int n = Mathf.RoundToInt(0.62f * EarRate);
            var data = new float[n];
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)EarRate;
                // The second thump lands 0.17 s later, lower and softer, which makes the double
                // beat.
                float v = thump(t, 75f, 1f) + thump(t - 0.17f, 66f, 0.75f);
                // un peu de haut pour que le boom porte
                v += 0.55f * thump(t, 160f, 1f) + 0.45f * thump(t - 0.17f, 140f, 1f);
                // The stacked thumps can sum well past 1, so the 0.9 gain is followed by a hard
                // clamp.
                data[i] = Mathf.Clamp(v * 0.9f, -1f, 1f);
            }
            var c = AudioClip.Create("creature_heart", n, 1, EarRate, false);
            c.SetData(data, 0);
            return c;
        }

        // Inspiration courte, puis deux tons : un bref aigu et un soupir
        // qui s'eteint.
        private static AudioClip MakeGasp()
        {
            int n = Mathf.RoundToInt(0.65f * EarRate);
            var v = new float[n];
            // A fixed seed makes the noise click identical every time the clip is built.
            var rng = new System.Random(5);

            float ding = 0f, bpH = 0f;
            // Starting peak above zero keeps the normalization below from dividing by zero on a
            // silent buffer.
            float f = 0f, peak = 0.0001f;
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)EarRate;
                float s = 0f;

                // inspiration : ton grave qui descend, clic de bruit au debut
                if (t < 0.12f)
                {
                    // The phase is summed per sample so the 140 to 60 Hz glide stays continuous.
                    f += 2f * Mathf.PI * Mathf.Lerp(140f, 60f, t / 0.12f) / EarRate;
                    s += Mathf.Sin(f) * Mathf.Exp(-t * 30f) * 0.9f;
                    if (t < 0.02f)
                        s += (float)(rng.NextDouble() * 2.0 - 1.0) * (1f - t / 0.02f) * 0.5f;
                }

                // bref ton aigu, coupe a 0.07 s
                if (t < 0.07f)
                {
                    // Unlike the other tones, the step here is a constant and is not divided by
                    // EarRate.
                    ding += 0.14073765f;
                    // 2 ms ramp up, flat until 0.06 s, then a linear fall to zero at 0.07 s; at t
                    // = 0.065 the gate is 0.5, which avoids a click at the cut.
                    float gA = Mathf.Clamp01(t / 0.002f) * (t < 0.06f ? 1f : 1f - (t - 0.06f) / 0.01f);
                    s += (Sq(ding) + 0.5f * Sq(2f * ding)) * gA * 0.55f;
                }

                // soupir : second ton avec leger vibrato, qui s'eteint
                float q = t - 0.07f;
                if (q >= 0f)
                {
                    // A 10 Hz vibrato of ±1.5% fades in over the first 0.10 s, swinging 1480 Hz
                    // between about 1458 and 1502 Hz.
                    float gD = 1f + 0.015f * Mathf.Sin(2f * Mathf.PI * 10f * q) * Mathf.Clamp01(q / 0.10f);
                    bpH += 2f * Mathf.PI * 1480f * gD / EarRate;
                    // 2 ms attack, then decay by e^-5q; at the clip's end, q ≈ 0.58 and the level
                    // is about 0.055.
                    float eD = Mathf.Clamp01(q / 0.002f) * Mathf.Exp(-q * 5f);
                    s += (Sq(bpH) + 0.45f * Sq(2f * bpH)) * eD * 0.6f;
                }
                // tanh with a 1.4 drive soft-clips where the overlapping tones stack.
                v[i] = (float)Math.Tanh(s * 1.4f);
                peak = Mathf.Max(peak, Mathf.Abs(v[i]));
            }
            // Rescales so the loudest sample sits at 0.98.
            for (int i = 0; i < n; i++)
                v[i] = v[i] / peak * 0.98f;
            var c = AudioClip.Create("creature_gasp", n, 1, EarRate, false);
            c.SetData(v, 0);
            return c;
        }

        // ---------------------------------------------------------------
        // Hantise : voir les ames qu'on a sur le dos
        // ---------------------------------------------------------------
        private static void DrawHantise(CreatureManager m, float w, float h)
        {
            // Draws only on Repaint, so the other IMGUI passes skip this work.
            if (!Hantise.Enabled || Event.current.type!=EventType.Repaint)
                return;
            var full = new Rect(0, 0, w, h);
            int localId = Net.LocalActor;
            bool haveB = PlayerAvatar.instance && !PlayerAvatar.instance.isDisabled;

            float fe = Time.time - Hantise.LocalEndAt;
            // For end reasons 2 or 3, a warm white flash fades from alpha 0.55 to 0 over 1.2 s.
            if (fe < 1.2f && (Hantise.LocalEndWhy == 2 || Hantise.LocalEndWhy == 3))
            {
                Tint(full, white, new Color(1f, 0.96f, 0.86f, 0.55f * (1f - fe / 1.2f)));
            }

            if (Hantise.LocalPossessed)
            {
                float since = Time.time - Hantise.LocalStartAt;
                // Black cover starts at alpha 0.75 and clears over 0.9 s after the possession
                // begins.
                float fade = Mathf.Clamp01(1f - since / 0.9f);
                // Oscillates between 0.7 and 0.9.
                float pulse = 0.8f + Mathf.Sin(Time.time * 2.4f) * 0.1f;
                if (fade > 0f)
                    Tint(full, white, new Color(0f, 0f, 0f, 0.75f * fade));
                if (vignette)
                {
                    Tint(full, vignette, new Color(0.04f, 0.02f, 0.07f, Mathf.Clamp01(pulse + 0.15f * fade)));
                    Tint(full, vignette, new Color(0.25f, 0.2f, 0.35f,
                        0.25f + 0.1f * Mathf.Sin(Time.time * 5.3f)));
                }

                float cy = h * 0.17f;
                Text(new Rect(0, cy, w, 56 * s), "POSSEDE", title, new Color(0.82f, 0.8f, 0.95f, 0.95f));
                string l2 = "Une ame de poupee a pris ton corps... elle t'emmene vers la creature";
                string l3 = Hantise.LocalAngel
                    ? "Personne ne peut t'aider..."
                    : "Un allie avec un CRUCIFIX allume peut te liberer";
                Text(new Rect(0, cy + 58 * s, w, 30 * s), l2, text, new Color(0.9f, 0.88f, 0.98f, 0.9f));
                // The style is rebuilt only when small's font size changes, instead of on every
                // repaint.
                if (hantSmall == null || hantSmall.fontSize != small.fontSize)
                    hantSmall = new GUIStyle(small) { alignment = TextAnchor.UpperCenter, wordWrap = false };
                Text(new Rect(0, cy + 90 * s, w, 30 * s), l3, hantSmall, new Color(1f, 0.85f, 0.55f, 0.9f));

                var bar = new Rect(w / 2f - 160 * s, cy + 124 * s, 320 * s, Mathf.Max(3f, 5 * s));
                // Remaining time over duration, with the divisor floored at 0.1; 6 s left of 12
                // fills half the bar.
                float f = Mathf.Clamp01(Hantise.LocalLeft / Mathf.Max(0.1f, Hantise.LocalDur));
                var fill2 = new Rect(bar.x, bar.y, bar.width * f, bar.height);
                Tint(bar, white, new Color(0f, 0f, 0f, 0.55f));
                Tint(fill2, white, new Color(0.7f, 0.65f, 0.9f, 0.9f));
                // A possessed player sees only this screen, without markers or crucifix hints.
                return;
            }

            // No markers without a usable local body, or when the local player is the creature.
            if (!haveB || m.IsLocalCreature)
                return;
            var cam = Camera.main;
            bool any = false;
            float nearestTheir = float.MaxValue;
            foreach (int owner in Hantise.Possessed())
            {
                if (owner == localId)
                    continue;
                Vector3 bp;
                if (!Hantise.TryBody(owner, out bp))
                    continue;
                any = true;
                float dd = Vector3.Distance(PlayerAvatar.instance.transform.position, bp);
                nearestTheir = Mathf.Min(nearestTheir, dd);
                // Distance is recorded before the camera check so the crucifix message still works
                // without a camera.
                if (!cam)
                    continue;
                Vector3 vp = cam.WorldToViewportPoint(bp + Vector3.up * 0.9f);
                // Behind the camera, viewport x is mirrored, so a point left of centre is pinned
                // to the right edge at mid-height, and the reverse.
                bool behind = vp.z <= 0f;
                float x = behind
                    ? (vp.x < 0.5f ? w - 40 * s : 40 * s)
                    : vp.x * w;
                float y = behind ? h * 0.5f : (1f - vp.y) * h;
                // Clamping keeps markers and labels inside the screen margins.
                x = Mathf.Clamp(x, 40 * s, w - 40 * s);
                y = Mathf.Clamp(y, 60 * s, h - 80 * s);

                var col = new Color(0.78f, 0.75f, 1f, 0.85f * (0.75f + 0.25f * Mathf.Sin(Time.time * 4f)));
                float sz = 22 * s;
                float th = Mathf.Max(2f, 4f * s);
                // A vertical bar plus a shorter crossbar set above centre draws a cross shape.
                var tmp = new Rect(x - th / 2f, y - sz / 2f, th, sz);
                Tint(tmp, white, col);
                Tint(new Rect(x - sz * 0.32f, y - sz * 0.18f, sz * 0.64f, th), white, col);
                PlayerAvatar pa2 = Net.AvatarOf(owner);
                Text(new Rect(x - 120 * s, y + sz * 0.6f, 240 * s, 22 * s),
                    string.Format("{0} POSSEDE  {1:0} m", pa2 ? pa2.playerName : "?", dd), label, col);
            }

            if (Crosses.LocalHolding())
            {
                string msg = any
                    ? (nearestTheir <= Cfg.HantiseCroixRayon.V + 0.5f
                        ? "CRUCIFIX ALLUME  -  l'ame est chassee..."
                        : string.Format("CRUCIFIX ALLUME  -  approche-le du possede ({0:0} m)", nearestTheir))
                    : "CRUCIFIX ALLUME  -  il chasse l'ame d'un possede";
                Pill(new Rect(w / 2f - 230 * s, h * 0.8f, 460 * s, 40 * s), msg, new Color(1f, 0.85f, 0.5f));
            }
        }

        // -------- reperes des trous de rat ----------------------------
        private static void DrawHoleTracker(float w, float h)
        {
            var cam = Camera.main;
            if (!cam || RatHoles.List.Count == 0)
                return;
            Vector3 me = cam.transform.position;
            float m = 46 * s;
            var tag = new GUIStyle(label) { fontSize = Px(13f) };
            var diste = new GUIStyle(label) { fontSize = Px(11f), fontStyle = FontStyle.Normal };
            for (int i = 0; i < RatHoles.List.Count; i++)
            {
                RatHoles.Hole hole = RatHoles.List[i];
                Vector3 wp = hole.Pos + Vector3.up * 0.15f;
                Vector3 vp2 = cam.WorldToScreenPoint(wp);
                bool behind = vp2.z < 0f;
                // Screen points have y going up and GUI y goes down, hence the flip.
                Vector2 sp = new Vector2(vp2.x, h - vp2.y);
                if (behind)
                    sp = new Vector2(w - sp.x, h - sp.y);
                bool offscreen = behind || sp.x < m || sp.x > w - m || sp.y < m || sp.y > h - m;
                if (offscreen)
                {
                    Vector2 dir = sp - new Vector2(w / 2f, h / 2f);
                    // A point at the exact centre has no direction, so it is pushed straight up.
                    if (dir.sqrMagnitude < 1f)
                        dir = new Vector2(0f, -1f);
                    // Scales dir until it first touches the margin box. With 1920×1080, a margin
                    // of 46 and dir (2000, 100): kx = 0.457 and ky = 4.94, so the marker sits at x
                    // ≈ 1874.
                    float kx = (w / 2f - m) / Mathf.Max(0.01f, Mathf.Abs(dir.x));
                    float ky = (h / 2f - m) / Mathf.Max(0.01f, Mathf.Abs(dir.y));
                    sp = new Vector2(w / 2f, h / 2f) + dir * Mathf.Min(kx, ky);
                }

                float left = RatHoles.BlockLeft(i);
                bool entering = (RatHoles.EntryHole == i) && RatHoles.Busy;
                // Orange while the local player is entering this hole, grey while rubble blocks
                // it, and calm when free.
                Color col = entering ? Ember : (left > 0f ? new Color(0.6f, 0.62f, 0.66f) : Calm);
                float r = 9 * s;
                GUI.color = new Color(0f, 0f, 0f, 0.6f);
                // Three discs: a dark outline, the status colour, then a dark centre for the hole.
                GUI.DrawTexture(new Rect(sp.x - r - 2 * s, sp.y - r - 2 * s, (r + 2 * s) * 2, (r + 2 * s) * 2), round);
                GUI.color = col;
                GUI.DrawTexture(new Rect(sp.x - r, sp.y - r, r * 2, r * 2), round);
                GUI.color = new Color(0.02f, 0.02f, 0.02f, 1f);
                GUI.DrawTexture(new Rect(sp.x - r * 0.45f, sp.y - r * 0.4f, r * 0.9f, r * 0.8f), round);
                if (offscreen)
                {
                    Vector2 nd = (sp - new Vector2(w / 2f, h / 2f)).normalized;
                    float ang = Mathf.Atan2(nd.y, nd.x) * Mathf.Rad2Deg;
                    GUI.color = col;
                    // Two strokes at ±150° from the outward direction form an arrowhead pointing
                    // off-screen.
                    Stroke(sp.x + nd.x * (r + 4 * s), sp.y + nd.y * (r + 4 * s), ang + 150f, 8 * s, 0f, Mathf.Max(2f, 2.5f * s));
                    Stroke(sp.x + nd.x * (r + 4 * s), sp.y + nd.y * (r + 4 * s), ang - 150f, 8 * s, 0f, Mathf.Max(2f, 2.5f * s));
                }

                GUI.color = Color.white;
                float dist = Vector3.Distance(me, hole.Pos);
                // Rounding up means 0.2 s still shows 0:01, and 75 s shows 1:15.
                int sec = Mathf.CeilToInt(left);
                string line1 = string.Format("#{0}  {1:0} m", i + 1, dist)
                    + (Mathf.Abs(hole.Pos.y - me.y) > 2.5f ? (hole.Pos.y > me.y ? "  (haut)" : "  (bas)") : "");
                string line2 = entering ? "toi dedans" : (left > 0f ? string.Format("gravats {0}:{1:00}", sec / 60, sec % 60) : "libre");
                Text(new Rect(sp.x - 90 * s, sp.y + r + 2 * s, 180 * s, 18 * s), line1, tag, Ink);
                Text(new Rect(sp.x - 90 * s, sp.y + r + 18 * s, 180 * s, 16 * s), line2, diste, col);
            }
            GUI.color = Color.white;
        }

        // -------- invite + passage ------------------------------------
        private static void DrawHolePrompt(float w, float h)
        {
            int i = RatHoles.NearHole;
            // Shown only within 1.3 m of the nearest hole, while holes are enabled and no passage
            // is in progress.
            if (!RatHoles.Enabled || RatHoles.Busy || i < 0 || RatHoles.NearDist > 1.3f)
                return;
            PlayerAvatar pa = PlayerAvatar.instance;
            // Counts as tiny only when shrinking is wanted and the scale has already dropped below
            // 0.35.
            bool small = Small.LocalWant && Small.LocalScale < 0.35f;
            bool grabbing = pa && pa.physGrabber && pa.physGrabber.grabbed;
            float left = RatHoles.BlockLeft(i);
            string line;
            Color col;
            // Checks run in order: rubble first, then size, then whether something is being
            // carried.
            if (left > 0f)
            {
                int sec = Mathf.CeilToInt(left);
                line = string.Format("Trou bouche par des gravats  -  encore {0}:{1:00}", sec / 60, sec % 60);
                col = Muted;
            }
            else if (!small)
            {
                line = "Trou de rat : deviens minuscule (CTRL) pour t'y faufiler";
                col = Ink;
            }
            else if (grabbing)
            {
                line = "Trop gros pour passer : lache ce que tu portes";
                col = Ember;
            }
            else
            {
                line = "Avance dans le trou pour t'y faufiler";
                col = Calm;
            }
            // Fits the text plus 70 of padding, capped at the screen width minus 40.
            float ww = Mathf.Min(w - 40 * s, MeasureText(line, text).x + 70 * s);
            Pill(new Rect((w - ww) / 2f, h * 0.7f, ww, 38 * s), line, col);
        }

        private static void DrawHoles(CreatureManager m, float w, float h)
        {
            var full = new Rect(0f, 0f, w, h);
            RatHoles.Phase ph = RatHoles.LocalPhase;
            switch (ph)
            {
                case RatHoles.Phase.Entering:
                    {
                        // Waits 0.10 s, then darkens over 0.60 s, with the vignette reaching full
                        // at half that time. At PhaseT 0.4, t = 0.5: vignette alpha 1 and black
                        // 0.5.
                        float t = Mathf.Clamp01((RatHoles.PhaseT - 0.10f) / 0.60f);
                        Tint(full, vignette, new Color(0.02f, 0.012f, 0.005f, Mathf.Clamp01(t * 2f)));
                        Tint(full, white, new Color(0f, 0f, 0f, t));
                        break;
                    }
                case RatHoles.Phase.Exiting:
                    {
                        // The reverse of entering: starts fully black and clears over 0.60 s with
                        // no delay.
                        float t = 1f - Mathf.Clamp01(RatHoles.PhaseT / 0.60f);
                        Tint(full, white, new Color(0f, 0f, 0f, t));
                        Tint(full, vignette, new Color(0.02f, 0.012f, 0.005f, Mathf.Clamp01(t * 1.5f)));
                        break;
                    }
                // The other phases draw no overlay here.
                case RatHoles.Phase.Map:
                    DrawHoleMap(w, h);
                    break;
            }
        }
    }
}
