/*
 * Draws the telepod prompts and the focus-mode eye swarm, and plays the procedural whisper and
 * scare sounds that go with focus mode. FocusMode reduces a CreatureManager to one flag.
 * WhisperUpdate and DrawEyeSwarm read that flag every frame: the first moves a shared whisperLevel
 * that drives five looping whisper layers, and the second spawns, opens and fades a set of pixel
 * eyes that PaintEye repaints. WhisperFlare stamps the shared timestamps whisperFlareAt, eyeRedAt
 * and freakAt, which briefly mute and then boost the whispers, turn the eyes red and shake them.
 * InitWhisper lazily builds every audio source and must run before whisperSrc or whisperFx is
 * used.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace NorteRix;

internal static partial class Hud
{
    private static void DrawTelepod(float w, float h)
    {
        // The full-screen flash lasts 0.7 s with a squared fade. At 0.35 s fade is 0.5, so alpha
        // is 0.85 × 0.25 ≈ 0.21. A negative sinceFlash, meaning FlashAt lies in the future, draws
        // nothing.
        float sinceFlash = Time.unscaledTime - Telepods.FlashAt;
        if (sinceFlash >= 0f && sinceFlash < 0.7f)
        {
            float fade = 1f - sinceFlash / 0.7f;
            Tint(new Rect(0f, 0f, w, h), white, new Color(1f, 0.92f, 0.75f, 0.85f * fade * fade));
        }
        if (!Telepods.Ready)
        {
            return;
        }
        Color readyColor = new Color(1f, 0.82f, 0.45f);
        // NearPod 0 names the other sanctuary. Any other index names Telepods.Home.
        string destination = ((Telepods.NearPod == 0) ? "l'autre sanctuaire" : Telepods.Home);
        float cooldown = Telepods.Cooldown;
        if (Telepods.Asleep)
        {
            // A sleeping pod shows its hint only while on a pad or within 2.2 of a pod. The
            // negated comparison also hides the hint when NearDist is NaN.
            if (Telepods.OnPad < 0 && (Telepods.NearPod < 0 || !(Telepods.NearDist <= 2.2f)))
            {
                return;
            }
            Pill(new Rect((w - 620f * s) / 2f, h * 0.74f, 620f * s, 38f * s), "Le teleporteur dort... quelque chose t'attend pres du bucher", Muted);
            return;
        }
        // On a pad there are three states, checked in order: cooldown, a charge in progress, and a
        // spent charge that needs the player to step out and back in.
        if (Telepods.OnPad >= 0)
        {
            if (cooldown > 0f)
            {
                // CeilToInt keeps the count from reading 0 while time remains; for example, 0.2 s
                // left shows "1 s".
                Pill(new Rect((w - 520f * s) / 2f, h * 0.74f, 520f * s, 38f * s), $"Teleporteur en recharge : {Mathf.CeilToInt(cooldown)} s", Muted);
            }
            else if (Telepods.Charge > 0f)
            {
                ReviveBar(w, h, "Teleportation vers " + destination + "... reste dans le cercle", Telepods.Charge);
            }
            else
            {
                Pill(new Rect((w - 520f * s) / 2f, h * 0.74f, 520f * s, 38f * s), "Sors du cercle puis reviens pour repartir", Muted);
            }
            return;
        }
        // Off the pad, the cooldown notice needs a distance within 1.6. The ready prompt shows at
        // any distance once NearPod is valid.
        if (Telepods.NearPod < 0 || (cooldown > 0f && Telepods.NearDist > 1.6f))
        {
            return;
        }
        string prompt = ((cooldown > 0f) ? $"Teleporteur en recharge : {Mathf.CeilToInt(cooldown)} s" : "Entre dans le cercle : teleportation vers " + destination + " (avec ta " + Dolls.Word(plural: false) + ")");
        Pill(new Rect((w - 620f * s) / 2f, h * 0.74f, 620f * s, 38f * s), prompt, (cooldown > 0f) ? Muted : readyColor);
    }

    /// <summary>
    /// Returns false when the manager is null, inactive or has no monster. Otherwise another
    /// player's creature counts from its warning phase on, and the local creature counts from its
    /// FocusPreLeft countdown on.
    /// </summary>
    internal static bool FocusMode(CreatureManager m)
    {
        if (m == null || !m.Active || !m.MonsterPresent)
        {
            return false;
        }
        if (!m.IsLocalCreature)
        {
            if (!m.FocusActive)
            {
                return m.FocusWarning;
            }
            return true;
        }
        if (!m.FocusActive)
        {
            return m.FocusPreLeft > 0f;
        }
        return true;
    }

    internal static void WhisperFlare()
    {
        float unscaledTime = Time.unscaledTime;
        whisperFlareAt = unscaledTime;
        eyeRedAt = unscaledTime;
        freakAt = unscaledTime;
        // The timestamps are set before this block, so the visual flare still happens if audio
        // setup or playback throws; the exception is discarded.
        try
        {
            InitWhisper();
            // Unity's object bool treats a null or destroyed clip alike. The clip is generated
            // once and then reused.
            if (!freakClip)
            {
                freakClip = MakeFreak();
            }
            whisperFx.PlayOneShot(freakClip, 0.4f);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Clears the pending spot and flares only once per FocusWarnAt value, so repeated spots within
    /// one warning session play a single scare.
    /// </summary>
    private static void FocusSpotted(CreatureManager m)
    {
        pendingSpotAt = -99f;
        if (freakSession != m.FocusWarnAt)
        {
            freakSession = m.FocusWarnAt;
            WhisperFlare();
        }
    }

    internal static void WhisperUpdate(CreatureManager m)
    {
        // dt is capped at 0.1 s so a long frame hitch cannot jump the level or the pan phases.
        float dt = Mathf.Min(0.1f, Time.unscaledDeltaTime);
        float target = 0f;
        float volume = 0f;
        bool inFocus = FocusMode(m);
        if (inFocus)
        {
            lastFocusSeen = Time.unscaledTime;
        }
        // A positive pendingSpotAt marks a pending spot, and -99 means idle. The spot is retried
        // each frame until the conditions hold, and dropped after 1.5 s.
        if (pendingSpotAt > 0f)
        {
            if (m != null && m.FocusActive && !m.IsLocalCreature && LocalAliveHunter())
            {
                FocusSpotted(m);
            }
            else if (Time.unscaledTime - pendingSpotAt > 1.5f)
            {
                pendingSpotAt = -99f;
            }
        }
        if (inFocus)
        {
            PlayerAvatar instance = PlayerAvatar.instance;
            if (m.IsLocalCreature || LocalAliveHunter())
            {
                if (m.FocusActive)
                {
                    target = 1f;
                }
                else if (m.IsLocalCreature)
                {
                    target = 0.3f;
                }
                else
                {
                    // During the warning, b rises from 0 to 1 as FocusWarnLeft counts down. For
                    // example, with ConcPreavis 4 and 1 s left, b is 0.75 and target is 0.12 +
                    // 0.38 × 0.75 ≈ 0.41. If ConcPreavis is 0.01 or less, b is 1 and target is
                    // 0.5.
                    float b = (((float)Cfg.ConcPreavis > 0.01f) ? Mathf.Clamp01(1f - m.FocusWarnLeft / (float)Cfg.ConcPreavis) : 1f);
                    target = Mathf.Lerp(0.12f, 0.5f, b);
                }
                // The creature and the hunters read separate volume settings, with fallbacks used
                // when a config entry is null.
                volume = ((!m.IsLocalCreature) ? (Cfg.ChuchotVolume?.Value ?? 0.7f) : (Cfg.ChuchotCreature?.Value ?? 0.3f));
            }
            else
            {
                // Players who are neither the creature nor a living hunter hear nothing, so target
                // stays 0 and the whispers fade out.
                inFocus = false;
            }
        }
        if (volume <= 0.001f)
        {
            target = 0f;
        }
        // lastWhisperVol is kept after focus ends so the fade-out scales by the last volume
        // instead of cutting to silence.
        if (inFocus)
        {
            lastWhisperVol = volume;
        }
        // The level rises at 1.2 per second and falls at 0.7 per second, so a drop from 1 to 0
        // takes about 1.4 s.
        whisperLevel = Mathf.MoveTowards(whisperLevel, target, dt * ((target > whisperLevel) ? 1.2f : 0.7f));
        // Skipping here means no audio objects are created until whispers are first needed.
        if (whisperLevel <= 0.001f && whisperSrc == null)
        {
            return;
        }
        try
        {
            InitWhisper();
            float sinceFlare = Time.unscaledTime - whisperFlareAt;
            float volBoost = 1f;
            float pitchBoost = 1f;
            // For the first 0.5 s after a flare the whispers are silent while the scare clip
            // plays. Over the next 2.5 s a boost decays linearly; at 1.75 s boostLeft is 0.5,
            // giving volume × 1.175 and pitch × 1.09.
            if (sinceFlare >= 0f && sinceFlare < 0.5f)
            {
                volBoost = 0f;
            }
            else if (sinceFlare >= 0.5f && sinceFlare < 3f)
            {
                float boostLeft = 1f - (sinceFlare - 0.5f) / 2.5f;
                volBoost = 1f + 0.35f * boostLeft;
                pitchBoost = 1f + 0.18f * boostLeft;
            }
            float masterVol = whisperLevel * lastWhisperVol;
            // Five layers, matching the array InitWhisper allocates.
            for (int i = 0; i < 5; i++)
            {
                AudioSource audioSource = whisperSrc[i];
                // Layers enter one by one. Layer i reaches full gain at whisperLevel (1 + 0.85i) /
                // 5. At level 0.3 (the creature's pre-focus target) layer 0 is full, layer 1 is at
                // 0.65 and the rest are silent; all five need about 0.88.
                float layerGain = Mathf.Clamp01(whisperLevel * 5f - i * 0.85f);
                float layerVol = masterVol * layerGain * volBoost * ((i == 0) ? 0.55f : 0.42f);
                audioSource.volume = layerVol;
                audioSource.pitch = whisperPitch[i] * pitchBoost;
                // Each layer advances its pan phase at its own rate, so the layers drift across
                // the stereo field independently. Layer 0 stays nearer the centre.
                whisperPanPh[i] += dt * (0.25f + 0.08f * i);
                audioSource.panStereo = Mathf.Sin(whisperPanPh[i]) * ((i == 0) ? 0.35f : 0.85f);
                if (layerVol > 0.0005f)
                {
                    if (!audioSource.isPlaying)
                    {
                        // A random start within the first 90% of the clip keeps layers that
                        // restart together from sounding in sync.
                        audioSource.time = UnityEngine.Random.Range(0f, audioSource.clip.length * 0.9f);
                        audioSource.Play();
                    }
                }
                else if (audioSource.isPlaying && volBoost > 0f)
                {
                    // Reached only while volBoost > 0, so during the muted half second the layers keep
                    // playing silently and resume where they were instead of restarting at a
                    // random offset.
                    audioSource.Stop();
                }
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// The null check on whisperSrc makes repeated calls cheap. DontDestroyOnLoad keeps the sources
    /// alive across scene loads. Layer seeds are 101, 138, 175, 212 and 249, and lengths run from
    /// 5.5 to 8.3 s, so the loops do not line up.
    /// </summary>
    private static void InitWhisper()
    {
        if (whisperSrc != null)
        {
            return;
        }
        GameObject gameObject = new GameObject("CreatureWhispers");
        UnityEngine.Object.DontDestroyOnLoad(gameObject);
        whisperSrc = new AudioSource[5];
        for (int i = 0; i < 5; i++)
        {
            AudioSource audioSource = gameObject.AddComponent<AudioSource>();
            audioSource.playOnAwake = false;
            audioSource.spatialBlend = 0f;
            audioSource.loop = true;
            audioSource.volume = 0f;
            audioSource.priority = 20;
            audioSource.clip = MakeWhisper(101 + i * 37, 5.5f + i * 0.7f);
            whisperSrc[i] = audioSource;
        }
        // whisperFx is a separate non-looping source used only for one-shots such as the scare
        // clip.
        whisperFx = gameObject.AddComponent<AudioSource>();
        whisperFx.playOnAwake = false;
        whisperFx.spatialBlend = 0f;
        whisperFx.priority = 20;
    }

    /// <summary>
    /// Builds a mono 44.1 kHz clip that is fully determined by seed and len. It first lays out
    /// syllable timings, then synthesises each sample, then normalises and fades the result.
    /// </summary>
    private static AudioClip MakeWhisper(int seed, float len)
    {
        int sampleCount = Mathf.RoundToInt(len * 44100f);
        float[] data = new float[sampleCount];
        System.Random rng = new System.Random(seed);
        // Every random draw comes from one seeded sequence, so reordering any call to R or rng
        // changes the whole clip.
        float R()
        {
            return (float)rng.NextDouble();
        }
        // Each row gives the two goal frequencies for the first and second Res stages during a
        // voiced syllable.
        float[,] vowels = new float[6, 2]
        {
            { 700f, 1200f },
            { 400f, 2000f },
            { 300f, 2300f },
            { 500f, 900f },
            { 350f, 800f },
            { 600f, 1700f }
        };
        List<float> starts = new List<float>();
        List<float> durs = new List<float>();
        List<int> kinds = new List<int>();
        // Groups are separated by gaps of 0.3–1.2 s. Each group holds 3–9 syllables lasting
        // 0.09–0.26 s, with up to 0.04 s between them. No group starts within 0.6 s of the end and
        // no syllable within 0.5 s, which leaves the tail free for the fade.
        for (float at = 0.25f + R() * 0.3f; at < len - 0.6f; at += 0.3f + R() * 0.9f)
        {
            int groupSize = 3 + rng.Next(7);
            for (int i = 0; i < groupSize && !(at >= len - 0.5f); i++)
            {
                float dur = 0.09f + R() * 0.17f;
                starts.Add(at);
                durs.Add(dur);
                // About 22% of syllables get -1 or -2, which skips the table and uses hiss alone.
                kinds.Add((R() < 0.22f) ? (-1 - rng.Next(2)) : rng.Next(vowels.GetLength(0)));
                at += dur + R() * 0.04f;
            }
        }
        // The Res stages are value structs whose state carries from sample to sample, so they stay
        // outside the loop.
        TelsarixSfx.Res f1 = default(TelsarixSfx.Res);
        TelsarixSfx.Res f2 = default(TelsarixSfx.Res);
        TelsarixSfx.Res f3 = default(TelsarixSfx.Res);
        TelsarixSfx.Res hiss = default(TelsarixSfx.Res);
        int syl = 0;
        float peak = 0.0001f;
        float f1Hz = 500f;
        float f2Hz = 1500f;
        for (int j = 0; j < sampleCount; j++)
        {
            float t = j / 44100f;
            // starts only increases, so the index moves forward and never passes the last
            // syllable.
            while (syl < starts.Count - 1 && t > starts[syl] + durs[syl])
            {
                syl++;
            }
            float env = 0f;
            int kind = 0;
            // With no syllables at all (a very short len), env stays 0 and only the noise floor
            // remains.
            if (syl < starts.Count)
            {
                float phase = (t - starts[syl]) / durs[syl];
                // Between syllables kind stays 0 with env 0, so the voiced branch runs at zero
                // gain and keeps its stages running.
                if (phase >= 0f && phase <= 1f)
                {
                    kind = kinds[syl];
                    env = Mathf.Sin(MathF.PI * phase);
                    env *= env;
                    // Each syllable gets a fixed gain between 0.4 and 1.0, derived from seed and
                    // its index.
                    env *= 0.7f + 0.3f * Mathf.Sin(seed + syl * 1.7f);
                }
            }
            // Goals are refreshed every 64 samples (about 1.45 ms). The 0.25 lerp makes the
            // frequencies glide between syllables instead of jumping.
            if ((j & 0x3F) == 0)
            {
                float f1Goal = 500f;
                float f2Goal = 1500f;
                // Between syllables and on hiss syllables the goals relax to 500 and 1500.
                if (kind >= 0 && env > 0f)
                {
                    f1Goal = vowels[kind, 0];
                    f2Goal = vowels[kind, 1];
                }
                f1Hz = Mathf.Lerp(f1Hz, f1Goal, 0.25f);
                f2Hz = Mathf.Lerp(f2Hz, f2Goal, 0.25f);
                f1.Set(f1Hz, 6f);
                f2.Set(f2Hz, 8f);
                f3.Set(2800f, 6f);
                // Kind -2 sets a lower hiss frequency and setting than kind -1.
                hiss.Set((kind == -2) ? 3200f : 6500f, (kind == -2) ? 2f : 2.5f);
            }
            float noise = R() * 2f - 1f;
            float sample;
            if (kind < 0)
            {
                sample = hiss.Run(noise) * env * 1.3f;
            }
            else
            {
                float out1 = f1.Run(noise);
                float out2 = f2.Run(noise);
                float out3 = f3.Run(noise);
                sample = (out1 * 1f + out2 * 0.7f + out3 * 0.25f) * env;
            }
            // A constant low noise floor sits under the whole clip.
            sample += noise * 0.012f;
            data[j] = sample;
            peak = Mathf.Max(peak, Mathf.Abs(sample));
        }
        // 4410 samples is 0.1 s. The peak is normalised to 0.9 and both ends are faded, so the
        // loop seam is silent. peak starts above zero so a silent buffer never divides by zero.
        int fadeLen = 4410;
        for (int k = 0; k < sampleCount; k++)
        {
            // The fade factor is the product of a rising and a falling ramp, each 4410 samples
            // long, so the middle of the clip keeps factor 1.
            float fade = Mathf.Clamp01((float)k / fadeLen) * Mathf.Clamp01((float)(sampleCount - 1 - k) / fadeLen);
            data[k] = data[k] / peak * 0.9f * fade;
        }
        AudioClip clip = AudioClip.Create("creature_whisper_" + seed, sampleCount, 1, 44100, stream: false);
        clip.SetData(data, 0);
        return clip;
    }

    /// <summary>
    /// Repaints an eye texture from scratch on every call: it clears e.Px, draws into it through
    /// the ek state and helper calls, then uploads the pixels to e.Tex. An open value of 0.08 or
    /// less takes the closed-eye branch. fill, red, pupil and blood shape the open eye.
    /// </summary>
    private static void PaintEye(PixEye e, float open, float dx, float dy, float red, float pupil, float blood, float t, float fill = 0f)
    {
        Hud.ek ek = default(Hud.ek);
        ek.W = e.W;
        ek.H = e.H;
        // The texture is created lazily and again if destroyed, with point filtering and clamping.
        if (!e.Tex)
        {
            e.Tex = new Texture2D(ek.W, ek.H, TextureFormat.RGBA32, mipChain: false)
            {
                filterMode = FilterMode.Point,
                wrapMode = TextureWrapMode.Clamp,
                hideFlags = HideFlags.HideAndDontSave
            };
        }
        ek.px = e.Px;
        // The buffer is cleared in full, so nothing from earlier paints survives.
        for (int i = 0; i < ek.px.Length; i++)
        {
            ek.px[i] = new Color32(0, 0, 0, 0);
        }
        // pulse swings between 0 and 1. With red at 0 the lid mix factor is 0, so the pulse has no
        // effect.
        float pulse = 0.5f + 0.5f * Mathf.Sin(t * 8f);
        uint lidCol = TutoPix.Mix(0xFF3A46u, 0xFFB0B0u, red * pulse * 0.7f);
        uint irisCol = TutoPix.Mix(0xB02630u, 0xFF4050u, 0.4f + 0.6f * red);
        uint pupilCol = 0xFFE0A0u;
        uint bloodCol = 0xB02630u;
        float cx = ek.W / 2f;
        ek.cy = ek.H / 2f;
        // halfW leaves a 1.5 px margin. Horizontal positions are normalised to nx in -1..1 across
        // it, and points with |nx| ≥ 1 are skipped below.
        float halfW = ek.W / 2f - 1.5f;
        ek.up = (ek.H / 2f - 2.5f) * open;
        // The lower extent is capped at open 1.1. The 1.15 overshoot DrawEyeSwarm applies during a
        // shake therefore stretches only the upper extent.
        ek.dn = (ek.H / 2f - 4.5f) * Mathf.Min(open, 1.1f);
        if (open > 0.08f)
        {
            float radius = ek.H * 0.26f;
            // Gaze offsets move the iris 1.1 radii horizontally but only 0.4 radii vertically per
            // unit of dx or dy.
            float irisX = cx + dx * radius * 1.1f;
            float irisY = ek.cy + dy * radius * 0.4f;
            if (fill > 0f)
            {
                for (int j = 0; j < ek.H; j++)
                {
                    for (int k = 0; k < ek.W; k++)
                    {
                        float nx = (k + 0.5f - cx) / halfW;
                        if (!(Mathf.Abs(nx) >= 1f) && !(j + 0.5f <= ky(nx, ref ek)) && !(j + 0.5f >= kz(nx, ref ek)))
                        {
                            kw(k, j, 0x140004u, fill, ref ek);
                        }
                    }
                }
            }
            // The iris is 120 ring points, not a filled disc. Points past the ky and kz values,
            // with 0.5 px slack, are not drawn.
            for (int l = 0; l < 120; l++)
            {
                float angle = l / 120f * MathF.PI * 2f;
                float ringX = irisX + Mathf.Cos(angle) * radius;
                float ringY = irisY + Mathf.Sin(angle) * radius;
                float nx = (ringX - cx) / halfW;
                if (!(Mathf.Abs(nx) >= 1f) && !(ringY <= ky(nx, ref ek) + 0.5f) && !(ringY >= kz(nx, ref ek) - 0.5f))
                {
                    kw(Mathf.FloorToInt(ringX), Mathf.FloorToInt(ringY), irisCol, 1f, ref ek);
                }
            }
            // For a 26 px tall eye the radius is 6.76. Pupil half-width goes from 0.5 px at pupil
            // 0 to about 3.7 px at pupil 1, and half-height is fixed at about 5.1 px.
            float pupilW = Mathf.Lerp(0.5f, radius * 0.55f, pupil);
            float pupilH = radius * 0.75f;
            for (int m = Mathf.FloorToInt(irisY - pupilH); m <= Mathf.CeilToInt(irisY + pupilH); m++)
            {
                for (int n = Mathf.FloorToInt(irisX - pupilW - 1f); n <= Mathf.CeilToInt(irisX + pupilW + 1f); n++)
                {
                    float ny = (m + 0.5f - irisY) / pupilH;
                    if (!(Mathf.Abs(ny) > 1f))
                    {
                        // rowHalf is the ellipse half-width for this row. Max(0.5) keeps at least
                        // the centre column on every row.
                        float rowHalf = pupilW * Mathf.Sqrt(1f - ny * ny);
                        float nx = (n + 0.5f - cx) / halfW;
                        if (!(Mathf.Abs(nx) >= 1f) && !(Mathf.Abs(n + 0.5f - irisX) > Mathf.Max(0.5f, rowHalf)) && !(m + 0.5f <= ky(nx, ref ek)) && !(m + 0.5f >= kz(nx, ref ek)))
                        {
                            kw(n, m, pupilCol, 1f, ref ek);
                        }
                    }
                }
            }
            // Both edges are traced as 48 straight segments across u from -1 to 1.
            for (int seg = 0; seg < 48; seg++)
            {
                float u0 = -1f + 2f * seg / 48f;
                float u1 = -1f + 2f * (seg + 1) / 48f;
                kx(cx + u0 * halfW, ky(u0, ref ek), cx + u1 * halfW, ky(u1, ref ek), lidCol, ref ek);
                kx(cx + u0 * halfW, kz(u0, ref ek), cx + u1 * halfW, kz(u1, ref ek), lidCol, ref ek);
            }
            // Three lashes sit at u = -0.45, 0 and 0.45. The outer two lean outward by 0.45 × 2.5
            // px.
            for (int lash = -1; lash <= 1; lash++)
            {
                float lashX = lash * 0.45f;
                kx(cx + lashX * halfW, ky(lashX, ref ek) - 1f, cx + lashX * halfW + lashX * 2.5f, ky(lashX, ref ek) - 3.5f, lidCol, ref ek);
            }
        }
        else
        {
            for (int seg = 0; seg < 48; seg++)
            {
                float u0 = -1f + 2f * seg / 48f;
                float u1 = -1f + 2f * (seg + 1) / 48f;
                kx(cx + u0 * halfW, la(u0, ref ek), cx + u1 * halfW, la(u1, ref ek), lidCol, ref ek);
            }
            for (int lash = -1; lash <= 1; lash++)
            {
                float lashX = lash * 0.45f;
                kx(cx + lashX * halfW, la(lashX, ref ek) + 1f, cx + lashX * halfW + lashX * 2.5f, la(lashX, ref ek) + 3.5f, lidCol, ref ek);
            }
        }
        // Two drips hang only from an open eye. The second starts once blood exceeds about 0.27;
        // for example, blood 0.5 gives reaches of 0.75 and 0.35.
        if (blood > 0.05f && open > 0.08f)
        {
            float[] drips = new float[2] { -0.45f, 0.3f };
            for (int d = 0; d < drips.Length; d++)
            {
                float reach = Mathf.Clamp01(blood * 1.5f - d * 0.4f);
                if (!(reach <= 0f))
                {
                    int x = Mathf.FloorToInt(cx + drips[d] * halfW);
                    int top = Mathf.FloorToInt(kz(drips[d], ref ek)) + 1;
                    int length = Mathf.RoundToInt(reach * (ek.H - top - 2));
                    for (int y = 0; y < length; y++)
                    {
                        kw(x, top + y, bloodCol, 1f, ref ek);
                    }
                    // A brighter pixel marks the tip of each drip.
                    kw(x, top + length, 0xFF4050u, 1f, ref ek);
                }
            }
        }
        e.Tex.SetPixels32(ek.px);
        e.Tex.Apply(updateMipmaps: false, makeNoLongerReadable: false);
    }

    /// <summary>
    /// Must be called every GUI pass while it should draw. A gap of more than 0.5 s between calls
    /// discards the swarm, so the next focus builds a new one.
    /// </summary>
    private static void DrawEyeSwarm(CreatureManager m, bool focus)
    {
        float unscaledTime = Time.unscaledTime;
        if (unscaledTime - swarmCall > 0.5f)
        {
            swarm.Clear();
            swarmOn = false;
        }
        swarmCall = unscaledTime;
        if (focus && !swarmOn)
        {
            swarmOn = true;
            swarmOpenAt = -1f;
            swarmCloseAt = -1f;
            // The swarm is rebuilt only when empty. Re-entering focus while old eyes are still
            // closing reuses them with their timers reset.
            if (swarm.Count == 0)
            {
                int[] order = new int[SwarmSlots.Length];
                for (int i = 0; i < order.Length; i++)
                {
                    order[i] = i;
                }
                // A Fisher–Yates shuffle gives each eye a random slot and appearance order.
                for (int last = order.Length - 1; last > 0; last--)
                {
                    int pick = UnityEngine.Random.Range(0, last + 1);
                    int swap = order[last];
                    order[last] = order[pick];
                    order[pick] = swap;
                }
                // Appearances are spread over this many seconds: 0.3 when focus is already active,
                // otherwise 0.75 × ConcPreavis with a minimum of 0.3. ConcPreavis 4 gives 3 s.
                float spread = (m.FocusActive ? 0.3f : Mathf.Max(0.3f, (((float)Cfg.ConcPreavis > 0.01f) ? (float)Cfg.ConcPreavis : 0.3f) * 0.75f));
                for (int j = 0; j < order.Length; j++)
                {
                    Vector2 slot = SwarmSlots[order[j]];
                    swarm.Add(new SwarmEye
                    {
                        Eye = new PixEye(40, 26, UnityEngine.Random.Range(1, 99999)),
                        Pos = slot + new Vector2(UnityEngine.Random.Range(-0.02f, 0.02f), UnityEngine.Random.Range(-0.02f, 0.02f)),
                        Size = UnityEngine.Random.Range(0.055f, 0.095f),
                        Tilt = UnityEngine.Random.Range(-16f, 16f),
                        AppearAt = unscaledTime + spread * j / order.Length,
                        OpenDelay = UnityEngine.Random.Range(0f, 0.12f),
                        CloseDelay = j * 0.11f,
                        NextLook = unscaledTime + UnityEngine.Random.Range(0.2f, 0.8f)
                    });
                }
            }
        }
        // swarmOpenAt is set once, when focus turns active. Until then the eyes stay shut.
        if (focus && m.FocusActive && swarmOpenAt < 0f)
        {
            swarmOpenAt = unscaledTime;
        }
        if (!focus && swarmOn)
        {
            swarmOn = false;
            swarmCloseAt = unscaledTime;
        }
        if (swarm.Count == 0)
        {
            return;
        }
        // redFade falls from 1 at the flare to 0 after 2.5 s.
        float redFade = Mathf.Clamp01(1f - (unscaledTime - eyeRedAt) / 2.5f);
        // Only a flare at or after the eyes opened (within 0.01 s) counts, so an earlier flare
        // leaves them unreddened.
        bool flared = swarmOpenAt >= 0f && eyeRedAt >= swarmOpenAt - 0.01f;
        float sinceFreak = unscaledTime - freakAt;
        // shake falls from 1 to 0 over 0.8 s after freakAt. A negative time gives 0.
        float shake = ((!(sinceFreak >= 0f) || !(sinceFreak < 0.8f)) ? 0f : (1f - sinceFreak / 0.8f));
        float height = Screen.height;
        float width = Screen.width;
        if (crGlow == null)
        {
            crGlow = SoftDot(64);
        }
        bool anyShown = false;
        foreach (SwarmEye item in swarm)
        {
            // Each eye fades in over 0.3 s from its AppearAt.
            float fade = Mathf.Clamp01((unscaledTime - item.AppearAt) / 0.3f);
            if (unscaledTime < item.AppearAt)
            {
                continue;
            }
            float openTarget = 0f;
            if (swarmCloseAt < 0f && swarmOpenAt >= 0f && unscaledTime >= swarmOpenAt + item.OpenDelay)
            {
                openTarget = 1f;
            }
            if (openTarget > 0f && unscaledTime < item.BlinkUntil)
            {
                openTarget = 0f;
            }
            // After closing starts, each eye waits its CloseDelay (0.11 s × its index) plus 0.15 s
            // and then fades out over 0.3 s. An eye that opened is held open until its delay
            // passes.
            if (swarmCloseAt >= 0f)
            {
                float sinceClose = unscaledTime - swarmCloseAt - item.CloseDelay;
                if (sinceClose > 0.15f)
                {
                    fade *= Mathf.Clamp01(1f - (sinceClose - 0.15f) / 0.3f);
                }
                else if (sinceClose < 0f && swarmOpenAt >= 0f)
                {
                    openTarget = 1f;
                }
            }
            if (!(fade <= 0.001f))
            {
                anyShown = true;
                // Lids open at 9 per second and close at 7 per second. During a shake the open
                // target overshoots to 1.15.
                item.Open = Mathf.MoveTowards(item.Open, openTarget * ((shake > 0f) ? 1.15f : 1f), Time.unscaledDeltaTime * ((openTarget > item.Open) ? 9f : 7f));
                // While flared, the gaze eases 40% toward centre on each pass.
                if (flared)
                {
                    item.Dx = Mathf.Lerp(item.Dx, 0f, 0.4f);
                    item.Dy = Mathf.Lerp(item.Dy, 0f, 0.4f);
                }
                else if (unscaledTime >= item.NextLook)
                {
                    item.NextLook = unscaledTime + UnityEngine.Random.Range(0.3f, 0.9f);
                    item.Dx = UnityEngine.Random.Range(-0.85f, 0.85f);
                    item.Dy = UnityEngine.Random.Range(-0.5f, 0.6f);
                    // Each gaze change has a 12% chance of a 0.14 s blink if the eye is almost
                    // fully open.
                    if (item.Open > 0.9f && UnityEngine.Random.value < 0.12f)
                    {
                        item.BlinkUntil = unscaledTime + 0.14f;
                    }
                }
                // Each eye is repainted at most every 0.06 s, or at once if its texture is
                // missing.
                if (unscaledTime >= item.NextPaint || !item.Eye.Tex)
                {
                    item.NextPaint = unscaledTime + 0.06f;
                    float pupil = (flared ? (0.55f + 0.35f * redFade) : 0.12f);
                    PaintEye(item.Eye, item.Open, item.Dx, item.Dy, flared ? Mathf.Max(0.5f, redFade) : 0f, pupil, flared ? Mathf.Clamp01((unscaledTime - eyeRedAt) / 2f) : 0f, unscaledTime, 0.35f);
                }
                float breathe = 1f + 0.03f * Mathf.Sin(unscaledTime * 2.4f + item.Tilt);
                float grow = ((fade < 1f) ? Mathf.Lerp(0.6f, 1f, fade) : 1f);
                // Size is a fraction of screen height. Width keeps the eye texture's aspect ratio.
                float eyeH = Mathf.Round(height * item.Size * breathe * grow);
                float eyeW = Mathf.Round(eyeH * item.Eye.W / item.Eye.H);
                // Jitter scales with resolution: 0.6 px at 1080 lines normally, rising to 5.6 px
                // at the peak of a shake.
                float jitter = (shake * 5f + 0.6f) * (height / 1080f);
                Vector2 centre = new Vector2(item.Pos.x * width + UnityEngine.Random.Range(0f - jitter, jitter), item.Pos.y * height + UnityEngine.Random.Range(0f - jitter, jitter));
                Rect position = new Rect(Mathf.Round(centre.x - eyeW / 2f), Mathf.Round(centre.y - eyeH / 2f), eyeW, eyeH);
                float alpha = fade * (flared ? 0.75f : 0.5f);
                GUI.color = new Color(0.9f, 0.03f, 0.05f, alpha * (0.25f + 0.35f * shake));
                GUI.DrawTexture(new Rect(centre.x - eyeW * 0.65f, centre.y - eyeH * 0.8f, eyeW * 1.3f, eyeH * 1.6f), crGlow);
                // The glow is drawn before the rotation and stays upright. The matrix is restored
                // after the eye so the tilt does not leak into later GUI drawing.
                Matrix4x4 matrix = GUI.matrix;
                GUIUtility.RotateAroundPivot(item.Tilt, centre);
                GUI.color = new Color(1f, 1f, 1f, alpha);
                GUI.DrawTexture(position, item.Eye.Tex);
                GUI.matrix = matrix;
            }
        }
        GUI.color = Color.white;
        // Once every eye has faded after a close, the list is emptied so the next focus builds a
        // fresh swarm.
        if (!anyShown && swarmCloseAt >= 0f)
        {
            swarm.Clear();
        }
    }

    /// <summary>
    /// Builds a fixed 2.6 s mono clip from seed 13. A noise swell through highBand rises on a cubic
    /// curve for 0.22 s. Then comes a hit: a tanh-shaped sweep from 110 to 28 Hz over 0.5 s, a low
    /// tonal layer through lowBand, and a 0.06 s noise burst.
    /// </summary>
    private static AudioClip MakeFreak()
    {
        int sampleCount = Mathf.RoundToInt(2.6f * 44100f);
        float[] data = new float[sampleCount];
        System.Random rng = new System.Random(13);
        TelsarixSfx.Res lowBand = default(TelsarixSfx.Res);
        lowBand.Set(180f, 0.8f);
        TelsarixSfx.Res highBand = default(TelsarixSfx.Res);
        highBand.Set(1400f, 1.5f);
        float ramp1Ph = 0f;
        float ramp2Ph = 0f;
        float sinePh = 0f;
        float sweepPh = 0f;
        float peak = 0.0001f;
        for (int i = 0; i < sampleCount; i++)
        {
            float t = i / 44100f;
            float sample = 0f;
            float noise = (float)rng.NextDouble() * 2f - 1f;
            if (t < 0.22f)
            {
                sample += highBand.Run(noise) * Mathf.Pow(t / 0.22f, 3f) * 0.9f;
            }
            float sinceHit = t - 0.22f;
            if (sinceHit >= 0f)
            {
                float decay = Mathf.Exp(-sinceHit * 2.2f);
                sweepPh += MathF.PI * 2f * Mathf.Lerp(110f, 28f, Mathf.Clamp01(sinceHit / 0.5f)) / 44100f;
                sample += (float)Math.Tanh(Mathf.Sin(sweepPh) * 4f) * decay * 1.1f;
                ramp1Ph += 0.00584151f;
                ramp2Ph += 0.0061977003f;
                sinePh += 0.008306343f;
                // Two ramp waves plus a sine, mixed with noise into lowBand, with a 0.08 s attack and
                // slow decay.
                float tone = Mathf.Repeat(ramp1Ph / (MathF.PI * 2f), 1f) * 2f - 1f + (Mathf.Repeat(ramp2Ph / (MathF.PI * 2f), 1f) * 2f - 1f) * 0.8f + Mathf.Sin(sinePh) * 0.6f;
                float env = Mathf.Clamp01(sinceHit / 0.08f) * Mathf.Exp(-sinceHit * 1.1f);
                sample += lowBand.Run(tone * 0.8f + noise * 0.6f) * env * 2.2f;
                if (sinceHit < 0.06f)
                {
                    sample += noise * (1f - sinceHit / 0.06f) * 0.7f;
                }
            }
            // Each sample is soft-clipped with tanh and the result is normalised to 0.97. Only the
            // end gets a 5512-sample fade, because the opening swell already starts at zero
            // amplitude.
            data[i] = (float)Math.Tanh(sample * 1.6f);
            peak = Mathf.Max(peak, Mathf.Abs(data[i]));
        }
        int fadeLen = 5512;
        for (int j = 0; j < sampleCount; j++)
        {
            data[j] = data[j] / peak * 0.97f * Mathf.Clamp01((float)(sampleCount - 1 - j) / fadeLen);
        }
        AudioClip clip = AudioClip.Create("creature_eye_freak", sampleCount, 1, 44100, stream: false);
        clip.SetData(data, 0);
        return clip;
    }
}
