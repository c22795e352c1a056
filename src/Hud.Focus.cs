using System;
using System.Collections.Generic;
using UnityEngine;

namespace NorteRix;

internal static partial class Hud
{
    private static void DrawTelepod(float w, float h)
    {
        // The flash lasts 0.7 s with alpha 0.85·(1 - t/0.7)², so it is about 0.21 at 0.35 s. A
        // FlashAt in the future shows nothing.
        float num = Time.unscaledTime - Telepods.FlashAt;
        if (num >= 0f && num < 0.7f)
        {
            float num2 = 1f - num / 0.7f;
            Tint(new Rect(0f, 0f, w, h), white, new Color(1f, 0.92f, 0.75f, 0.85f * num2 * num2));
        }
        if (!Telepods.Ready)
        {
            return;
        }
        Color color = new Color(1f, 0.82f, 0.45f);
        string text = ((Telepods.NearPod == 0) ? "l'autre sanctuaire" : Telepods.Home);
        float cooldown = Telepods.Cooldown;
        if (Telepods.Asleep)
        {
            // While asleep, the hint shows only on a pad or within 2.2 of a pod.
            if (Telepods.OnPad < 0 && (Telepods.NearPod < 0 || !(Telepods.NearDist <= 2.2f)))
            {
                return;
            }
            Pill(new Rect((w - 620f * s) / 2f, h * 0.74f, 620f * s, 38f * s), "Le teleporteur dort... quelque chose t'attend pres du bucher", Muted);
            return;
        }
        if (Telepods.OnPad >= 0)
        {
            if (cooldown > 0f)
            {
                // CeilToInt shows 0.2 s left as 1 s, not 0.
                Pill(new Rect((w - 520f * s) / 2f, h * 0.74f, 520f * s, 38f * s), $"Teleporteur en recharge : {Mathf.CeilToInt(cooldown)} s", Muted);
            }
            else if (Telepods.Charge > 0f)
            {
                ReviveBar(w, h, "Teleportation vers " + text + "... reste dans le cercle", Telepods.Charge);
            }
            else
            {
                Pill(new Rect((w - 520f * s) / 2f, h * 0.74f, 520f * s, 38f * s), "Sors du cercle puis reviens pour repartir", Muted);
            }
            return;
        }
        // A cooldown notice shows only within 1.6, while the ready prompt shows whenever NearPod
        // is set.
        if (Telepods.NearPod < 0 || (cooldown > 0f && Telepods.NearDist > 1.6f))
        {
            return;
        }
        string text2 = ((cooldown > 0f) ? $"Teleporteur en recharge : {Mathf.CeilToInt(cooldown)} s" : "Entre dans le cercle : teleportation vers " + text + " (avec ta " + Dolls.Word(plural: false) + ")");
        Pill(new Rect((w - 620f * s) / 2f, h * 0.74f, 620f * s, 38f * s), text2, (cooldown > 0f) ? Muted : color);
    }

    internal static bool FocusMode(CreatureManager m)
    {
        if (m == null || !m.Active || !m.MonsterPresent)
        {
            return false;
        }
        // Other players treat the warning phase as focus. The creature's own client uses its
        // pre-focus countdown instead.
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
        // Timestamps are set before the audio, so red eyes and shake still run if sound setup
        // throws.
        float unscaledTime = Time.unscaledTime;
        whisperFlareAt = unscaledTime;
        eyeRedAt = unscaledTime;
        freakAt = unscaledTime;
        try
        {
            InitWhisper();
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

    private static void FocusSpotted(CreatureManager m)
    {
        pendingSpotAt = -99f;
        // The cue fires once per warning, keyed by FocusWarnAt, however many spots arrive during
        // it.
        if (freakSession != m.FocusWarnAt)
        {
            freakSession = m.FocusWarnAt;
            WhisperFlare();
        }
    }

    internal static void WhisperUpdate(CreatureManager m)
    {
        // The step is capped at 0.1 s so a long frame hitch cannot jump the fade. The level rises
        // at 1.2 per second and falls at 0.7.
        float num = Mathf.Min(0.1f, Time.unscaledDeltaTime);
        float num2 = 0f;
        float num3 = 0f;
        bool flag = FocusMode(m);
        if (flag)
        {
            lastFocusSeen = Time.unscaledTime;
        }
        // A spot request waits up to 1.5 s for active focus while the local player is a living
        // hunter. -99 marks none pending.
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
        if (flag)
        {
            PlayerAvatar instance = PlayerAvatar.instance;
            if (m.IsLocalCreature || LocalAliveHunter())
            {
                if (m.FocusActive)
                {
                    num2 = 1f;
                }
                else if (m.IsLocalCreature)
                {
                    num2 = 0.3f;
                }
                else
                {
                    // b is 1 - FocusWarnLeft/ConcPreavis, clamped, so the target climbs from 0.12
                    // toward 0.5 as FocusWarnLeft shrinks. With ConcPreavis 4 and 1 left, b = 0.75
                    // and the target is 0.405. A near-zero ConcPreavis gives 1 instead of
                    // dividing.
                    float b = (((float)Cfg.ConcPreavis > 0.01f) ? Mathf.Clamp01(1f - m.FocusWarnLeft / (float)Cfg.ConcPreavis) : 1f);
                    num2 = Mathf.Lerp(0.12f, 0.5f, b);
                }
                num3 = ((!m.IsLocalCreature) ? (Cfg.ChuchotVolume?.Value ?? 0.7f) : (Cfg.ChuchotCreature?.Value ?? 0.3f));
            }
            else
            {
                flag = false;
            }
        }
        // A zero volume setting fades the layers out rather than cutting them.
        if (num3 <= 0.001f)
        {
            num2 = 0f;
        }
        if (flag)
        {
            // The volume is latched only while focus shows, so the fade-out keeps the last volume
            // instead of dropping to silence at once.
            lastWhisperVol = num3;
        }
        whisperLevel = Mathf.MoveTowards(whisperLevel, num2, num * ((num2 > whisperLevel) ? 1.2f : 0.7f));
        // Sources are built on the first audible frame. Once they exist, updates continue so the
        // fade-out reaches them.
        if (whisperLevel <= 0.001f && whisperSrc == null)
        {
            return;
        }
        try
        {
            InitWhisper();
            float num4 = Time.unscaledTime - whisperFlareAt;
            float num5 = 1f;
            float num6 = 1f;
            // For 0.5 s after a flare every layer is muted to leave room for the scare cue. From
            // 0.5 s to 3 s, volume and pitch get a boost that shrinks linearly to none. At 1.75 s
            // it is halfway: volume x1.175, pitch x1.09.
            if (num4 >= 0f && num4 < 0.5f)
            {
                num5 = 0f;
            }
            else if (num4 >= 0.5f && num4 < 3f)
            {
                float num7 = 1f - (num4 - 0.5f) / 2.5f;
                num5 = 1f + 0.35f * num7;
                num6 = 1f + 0.18f * num7;
            }
            float num8 = whisperLevel * lastWhisperVol;
            for (int i = 0; i < 5; i++)
            {
                AudioSource audioSource = whisperSrc[i];
                // Layers enter one by one as the level rises: layer i starts above 0.17·i and is
                // full at (1 + 0.85·i)/5. The creature's 0.3 reaches only layer 1, and the
                // hunters' warning peak of 0.5 reaches layer 2 at 0.8. Layers 3 and 4 need active
                // focus.
                float num9 = Mathf.Clamp01(whisperLevel * 5f - (float)i * 0.85f);
                float num10 = num8 * num9 * num5 * ((i == 0) ? 0.55f : 0.42f);
                audioSource.volume = num10;
                audioSource.pitch = whisperPitch[i] * num6;
                // Each layer's pan phase advances at its own rate, so the voices drift apart
                // across the stereo field. Layer 0 swings narrower.
                whisperPanPh[i] += num * (0.25f + 0.08f * (float)i);
                audioSource.panStereo = Mathf.Sin(whisperPanPh[i]) * ((i == 0) ? 0.35f : 0.85f);
                if (num10 > 0.0005f)
                {
                    if (!audioSource.isPlaying)
                    {
                        // A random start within the first 90% of the clip keeps restarted layers
                        // out of step.
                        audioSource.time = UnityEngine.Random.Range(0f, audioSource.clip.length * 0.9f);
                        audioSource.Play();
                    }
                }
                else if (audioSource.isPlaying && num5 > 0f)
                {
                    // Reached only while num5 > 0, so during the muted half second the layers keep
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

    private static void InitWhisper()
    {
        // Sources are created once, on one object kept across scene loads.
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
            // Distinct seeds and lengths from 5.5 s to 8.3 s keep the five loops from lining up.
            audioSource.clip = MakeWhisper(101 + i * 37, 5.5f + (float)i * 0.7f);
            whisperSrc[i] = audioSource;
        }
        whisperFx = gameObject.AddComponent<AudioSource>();
        whisperFx.playOnAwake = false;
        whisperFx.spatialBlend = 0f;
        whisperFx.priority = 20;
    }

    private static AudioClip MakeWhisper(int seed, float len)
    {
        int num = Mathf.RoundToInt(len * 44100f);
        float[] data = new float[num];
        System.Random rng = new System.Random(seed);
        float R()
        {
            return (float)rng.NextDouble();
        }
        float[,] array = new float[6, 2]
        {
            { 700f, 1200f },
            { 400f, 2000f },
            { 300f, 2300f },
            { 500f, 900f },
            { 350f, 800f },
            { 600f, 1700f }
        };
        List<float> list = new List<float>();
        List<float> list2 = new List<float>();
        List<int> list3 = new List<int>();
        // Syllables come in groups of 3 to 9, each 0.09 to 0.26 s long with gaps of up to 0.04 s.
        // Groups are 0.3 to 1.2 s apart, and nothing starts in the last 0.5 s.
        for (float num2 = 0.25f + R() * 0.3f; num2 < len - 0.6f; num2 += 0.3f + R() * 0.9f)
        {
            int num3 = 3 + rng.Next(7);
            for (int i = 0; i < num3 && !(num2 >= len - 0.5f); i++)
            {
                float num4 = 0.09f + R() * 0.17f;
                list.Add(num2);
                list2.Add(num4);
                // About 22% of syllables get -1 or -2, which skips the table and uses bp4 alone.
                list3.Add((R() < 0.22f) ? (-1 - rng.Next(2)) : rng.Next(array.GetLength(0)));
                num2 += num4 + R() * 0.04f;
            }
        }
        TelsarixSfx.Res bp = default(TelsarixSfx.Res);
        TelsarixSfx.Res bp2 = default(TelsarixSfx.Res);
        TelsarixSfx.Res bp3 = default(TelsarixSfx.Res);
        TelsarixSfx.Res bp4 = default(TelsarixSfx.Res);
        int num5 = 0;
        float num6 = 0.0001f;
        float num7 = 500f;
        float num8 = 1500f;
        for (int j = 0; j < num; j++)
        {
            float num9 = (float)j / 44100f;
            // Syllables are in time order, so the cursor only moves forward and stops on the last
            // one.
            while (num5 < list.Count - 1 && num9 > list[num5] + list2[num5])
            {
                num5++;
            }
            float num10 = 0f;
            int num11 = 0;
            if (num5 < list.Count)
            {
                float num12 = (num9 - list[num5]) / list2[num5];
                if (num12 >= 0f && num12 <= 1f)
                {
                    num11 = list3[num5];
                    // A squared sine envelope, times a per-syllable gain of 0.4 to 1.0 taken from
                    // the seed and index.
                    num10 = Mathf.Sin(MathF.PI * num12);
                    num10 *= num10;
                    num10 *= 0.7f + 0.3f * Mathf.Sin((float)seed + (float)num5 * 1.7f);
                }
            }
            // Filters are reset every 64 samples. Centres glide a quarter of the way to their
            // target each time, so syllables blend instead of jumping, and drift back to 500 and
            // 1500 between syllables.
            if ((j & 0x3F) == 0)
            {
                float num13 = 500f;
                float num14 = 1500f;
                if (num11 >= 0 && num10 > 0f)
                {
                    num13 = array[num11, 0];
                    num14 = array[num11, 1];
                }
                num7 = Mathf.Lerp(num7, num13, 0.25f);
                num8 = Mathf.Lerp(num8, num14, 0.25f);
                bp.Set(num7, 6f);
                bp2.Set(num8, 8f);
                bp3.Set(2800f, 6f);
                bp4.Set((num11 == -2) ? 3200f : 6500f, (num11 == -2) ? 2f : 2.5f);
            }
            float num15 = R() * 2f - 1f;
            float num16;
            if (num11 < 0)
            {
                num16 = bp4.Run(num15) * num10 * 1.3f;
            }
            else
            {
                float num17 = bp.Run(num15);
                float num18 = bp2.Run(num15);
                float num19 = bp3.Run(num15);
                num16 = (num17 * 1f + num18 * 0.7f + num19 * 0.25f) * num10;
            }
            num16 += num15 * 0.012f;
            data[j] = num16;
            num6 = Mathf.Max(num6, Mathf.Abs(num16));
        }
        // 4410 samples is 0.1 s. The peak is normalised to 0.9 and both ends are faded, so the
        // loop seam is silent. num6 starts above zero so a silent buffer never divides by zero.
        int num20 = 4410;
        for (int k = 0; k < num; k++)
        {
            float num21 = Mathf.Clamp01((float)k / (float)num20) * Mathf.Clamp01((float)(num - 1 - k) / (float)num20);
            data[k] = data[k] / num6 * 0.9f * num21;
        }
        AudioClip obj = AudioClip.Create("creature_whisper_" + seed, num, 1, 44100, stream: false);
        obj.SetData(data, 0);
        return obj;
    }

    /// <summary>
    /// e.Px is cleared and fully redrawn, then uploaded, so each call starts from transparency.
    /// </summary>
    private static void PaintEye(PixEye e, float open, float dx, float dy, float red, float pupil, float blood, float t, float fill = 0f)
    {
        Hud.ek ek = default(Hud.ek);
        ek.W = e.W;
        ek.H = e.H;
        if (!e.Tex)
        {
            // Point filtering keeps the pixel look when scaled up.
            e.Tex = new Texture2D(ek.W, ek.H, TextureFormat.RGBA32, mipChain: false)
            {
                filterMode = FilterMode.Point,
                wrapMode = TextureWrapMode.Clamp,
                hideFlags = HideFlags.HideAndDontSave
            };
        }
        ek.px = e.Px;
        for (int i = 0; i < ek.px.Length; i++)
        {
            ek.px[i] = new Color32(0, 0, 0, 0);
        }
        float num = 0.5f + 0.5f * Mathf.Sin(t * 8f);
        uint col = TutoPix.Mix(16726598u, 16756912u, red * num * 0.7f);
        uint col2 = TutoPix.Mix(11544112u, 16728144u, 0.4f + 0.6f * red);
        uint col3 = 16769184u;
        uint col4 = 11544112u;
        float num2 = (float)ek.W / 2f;
        ek.cy = (float)ek.H / 2f;
        float num3 = (float)ek.W / 2f - 1.5f;
        ek.up = ((float)ek.H / 2f - 2.5f) * open;
        // Capped at open 1.1, so an overshoot to 1.15 stretches ek.up by 15% but ek.dn by only
        // 10%.
        ek.dn = ((float)ek.H / 2f - 4.5f) * Mathf.Min(open, 1.1f);
        // At 0.08 open or below the eye is drawn closed with la, and no blood.
        if (open > 0.08f)
        {
            // The radius is 0.26 of the height, 6.76 px on a 26 px eye. dx = 0.85 moves the centre
            // about 6.3 px, while dy moves it only 0.4 of the radius.
            float num4 = (float)ek.H * 0.26f;
            float num5 = num2 + dx * num4 * 1.1f;
            float num6 = ek.cy + dy * num4 * 0.4f;
            if (fill > 0f)
            {
                for (int j = 0; j < ek.H; j++)
                {
                    for (int k = 0; k < ek.W; k++)
                    {
                        float num7 = ((float)k + 0.5f - num2) / num3;
                        if (!(Mathf.Abs(num7) >= 1f) && !((float)j + 0.5f <= ky(num7, ref ek)) && !((float)j + 0.5f >= kz(num7, ref ek)))
                        {
                            kw(k, j, 1310724u, fill, ref ek);
                        }
                    }
                }
            }
            for (int l = 0; l < 120; l++)
            {
                float num8 = (float)l / 120f * MathF.PI * 2f;
                float num9 = num5 + Mathf.Cos(num8) * num4;
                float num10 = num6 + Mathf.Sin(num8) * num4;
                float num11 = (num9 - num2) / num3;
                if (!(Mathf.Abs(num11) >= 1f) && !(num10 <= ky(num11, ref ek) + 0.5f) && !(num10 >= kz(num11, ref ek) - 0.5f))
                {
                    kw(Mathf.FloorToInt(num9), Mathf.FloorToInt(num10), col2, 1f, ref ek);
                }
            }
            // The pupil half-width runs from 0.5 px to 0.55 of the radius, and its half-height is
            // 0.75 of it. Max(0.5, …) keeps a one-pixel column at the tips.
            float num12 = Mathf.Lerp(0.5f, num4 * 0.55f, pupil);
            float num13 = num4 * 0.75f;
            for (int m = Mathf.FloorToInt(num6 - num13); m <= Mathf.CeilToInt(num6 + num13); m++)
            {
                for (int n = Mathf.FloorToInt(num5 - num12 - 1f); n <= Mathf.CeilToInt(num5 + num12 + 1f); n++)
                {
                    float num14 = ((float)m + 0.5f - num6) / num13;
                    if (!(Mathf.Abs(num14) > 1f))
                    {
                        float num15 = num12 * Mathf.Sqrt(1f - num14 * num14);
                        float num16 = ((float)n + 0.5f - num2) / num3;
                        if (!(Mathf.Abs(num16) >= 1f) && !(Mathf.Abs((float)n + 0.5f - num5) > Mathf.Max(0.5f, num15)) && !((float)m + 0.5f <= ky(num16, ref ek)) && !((float)m + 0.5f >= kz(num16, ref ek)))
                        {
                            kw(n, m, col3, 1f, ref ek);
                        }
                    }
                }
            }
            for (int num17 = 0; num17 < 48; num17++)
            {
                float num18 = -1f + 2f * (float)num17 / 48f;
                float num19 = -1f + 2f * (float)(num17 + 1) / 48f;
                kx(num2 + num18 * num3, ky(num18, ref ek), num2 + num19 * num3, ky(num19, ref ek), col, ref ek);
                kx(num2 + num18 * num3, kz(num18, ref ek), num2 + num19 * num3, kz(num19, ref ek), col, ref ek);
            }
            for (int num20 = -1; num20 <= 1; num20++)
            {
                float num21 = (float)num20 * 0.45f;
                kx(num2 + num21 * num3, ky(num21, ref ek) - 1f, num2 + num21 * num3 + num21 * 2.5f, ky(num21, ref ek) - 3.5f, col, ref ek);
            }
        }
        else
        {
            for (int num22 = 0; num22 < 48; num22++)
            {
                float num23 = -1f + 2f * (float)num22 / 48f;
                float num24 = -1f + 2f * (float)(num22 + 1) / 48f;
                kx(num2 + num23 * num3, la(num23, ref ek), num2 + num24 * num3, la(num24, ref ek), col, ref ek);
            }
            for (int num25 = -1; num25 <= 1; num25++)
            {
                float num26 = (float)num25 * 0.45f;
                kx(num2 + num26 * num3, la(num26, ref ek) + 1f, num2 + num26 * num3 + num26 * 2.5f, la(num26, ref ek) + 3.5f, col, ref ek);
            }
        }
        if (blood > 0.05f && open > 0.08f)
        {
            float[] array = new float[2] { -0.45f, 0.3f };
            for (int num27 = 0; num27 < array.Length; num27++)
            {
                // The second drip starts once blood passes about 0.27, and both are full by about
                // 0.93. Length stops two pixels above the bottom, and the tip pixel gets its own
                // colour.
                float value = Mathf.Clamp01(blood * 1.5f - (float)num27 * 0.4f);
                if (!(value <= 0f))
                {
                    int num28 = Mathf.FloorToInt(num2 + array[num27] * num3);
                    int num29 = Mathf.FloorToInt(kz(array[num27], ref ek)) + 1;
                    int num30 = Mathf.RoundToInt(value * (float)(ek.H - num29 - 2));
                    for (int num31 = 0; num31 < num30; num31++)
                    {
                        kw(num28, num29 + num31, col4, 1f, ref ek);
                    }
                    kw(num28, num29 + num30, 16728144u, 1f, ref ek);
                }
            }
        }
        e.Tex.SetPixels32(ek.px);
        e.Tex.Apply(updateMipmaps: false, makeNoLongerReadable: false);
    }

    private static void DrawEyeSwarm(CreatureManager m, bool focus)
    {
        float unscaledTime = Time.unscaledTime;
        // A gap over 0.5 s between calls means the swarm was not drawn, so it is dropped and
        // rebuilt.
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
            if (swarm.Count == 0)
            {
                int[] array = new int[SwarmSlots.Length];
                for (int i = 0; i < array.Length; i++)
                {
                    array[i] = i;
                }
                // Fisher–Yates shuffle, so slots fill in random order.
                for (int num = array.Length - 1; num > 0; num--)
                {
                    int num2 = UnityEngine.Random.Range(0, num + 1);
                    int num3 = array[num];
                    array[num] = array[num2];
                    array[num2] = num3;
                }
                // Appearance is spread over 0.3 s if focus is already active, else over 0.75 of
                // the warning time with a 0.3 s floor. A 4 s warning spreads it over 3 s.
                float num4 = (m.FocusActive ? 0.3f : Mathf.Max(0.3f, (((float)Cfg.ConcPreavis > 0.01f) ? (float)Cfg.ConcPreavis : 0.3f) * 0.75f));
                for (int j = 0; j < array.Length; j++)
                {
                    Vector2 vector = SwarmSlots[array[j]];
                    swarm.Add(new SwarmEye
                    {
                        Eye = new PixEye(40, 26, UnityEngine.Random.Range(1, 99999)),
                        Pos = vector + new Vector2(UnityEngine.Random.Range(-0.02f, 0.02f), UnityEngine.Random.Range(-0.02f, 0.02f)),
                        Size = UnityEngine.Random.Range(0.055f, 0.095f),
                        Tilt = UnityEngine.Random.Range(-16f, 16f),
                        AppearAt = unscaledTime + num4 * (float)j / (float)array.Length,
                        OpenDelay = UnityEngine.Random.Range(0f, 0.12f),
                        CloseDelay = (float)j * 0.11f,
                        NextLook = unscaledTime + UnityEngine.Random.Range(0.2f, 0.8f)
                    });
                }
            }
        }
        // Set once per session, when focus first goes active. Each eye then opens after its own
        // OpenDelay.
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
        // Red fades from 1 to 0 over 2.5 s after a flare.
        float num5 = Mathf.Clamp01(1f - (unscaledTime - eyeRedAt) / 2.5f);
        // True when a flare came after the eyes opened, with 10 ms leeway. The eyes then stare
        // centre, turn red and bleed.
        bool flag = swarmOpenAt >= 0f && eyeRedAt >= swarmOpenAt - 0.01f;
        float num6 = unscaledTime - freakAt;
        // Shake strength is 1 at the flare, falling to 0 over 0.8 s.
        float num7 = ((!(num6 >= 0f) || !(num6 < 0.8f)) ? 0f : (1f - num6 / 0.8f));
        float height = Screen.height;
        float width = Screen.width;
        if (crGlow == null)
        {
            crGlow = SoftDot(64);
        }
        bool flag2 = false;
        foreach (SwarmEye item in swarm)
        {
            float num8 = Mathf.Clamp01((unscaledTime - item.AppearAt) / 0.3f);
            if (unscaledTime < item.AppearAt)
            {
                continue;
            }
            float num9 = 0f;
            if (swarmCloseAt < 0f && swarmOpenAt >= 0f && unscaledTime >= swarmOpenAt + item.OpenDelay)
            {
                num9 = 1f;
            }
            if (num9 > 0f && unscaledTime < item.BlinkUntil)
            {
                num9 = 0f;
            }
            if (swarmCloseAt >= 0f)
            {
                // Closing ripples in spawn order, 0.11 s per eye. Each holds 0.15 s past its
                // delay, then fades over 0.3 s while shutting. Before its delay an opened eye
                // stays open, even through a blink.
                float num10 = unscaledTime - swarmCloseAt - item.CloseDelay;
                if (num10 > 0.15f)
                {
                    num8 *= Mathf.Clamp01(1f - (num10 - 0.15f) / 0.3f);
                }
                else if (num10 < 0f && swarmOpenAt >= 0f)
                {
                    num9 = 1f;
                }
            }
            if (!(num8 <= 0.001f))
            {
                flag2 = true;
                // Opens at 9 per second and shuts at 7. During the shake the target is 1.15, so
                // the eye bulges.
                item.Open = Mathf.MoveTowards(item.Open, num9 * ((num7 > 0f) ? 1.15f : 1f), Time.unscaledDeltaTime * ((num9 > item.Open) ? 9f : 7f));
                if (flag)
                {
                    item.Dx = Mathf.Lerp(item.Dx, 0f, 0.4f);
                    item.Dy = Mathf.Lerp(item.Dy, 0f, 0.4f);
                }
                else if (unscaledTime >= item.NextLook)
                {
                    item.NextLook = unscaledTime + UnityEngine.Random.Range(0.3f, 0.9f);
                    item.Dx = UnityEngine.Random.Range(-0.85f, 0.85f);
                    item.Dy = UnityEngine.Random.Range(-0.5f, 0.6f);
                    // Only a wide-open eye blinks, on 12% of gaze changes, for 0.14 s.
                    if (item.Open > 0.9f && UnityEngine.Random.value < 0.12f)
                    {
                        item.BlinkUntil = unscaledTime + 0.14f;
                    }
                }
                // Repaints are capped near 16 per second, since each rewrites and uploads the
                // whole texture.
                if (unscaledTime >= item.NextPaint || !item.Eye.Tex)
                {
                    item.NextPaint = unscaledTime + 0.06f;
                    float pupil = (flag ? (0.55f + 0.35f * num5) : 0.12f);
                    PaintEye(item.Eye, item.Open, item.Dx, item.Dy, flag ? Mathf.Max(0.5f, num5) : 0f, pupil, flag ? Mathf.Clamp01((unscaledTime - eyeRedAt) / 2f) : 0f, unscaledTime, 0.35f);
                }
                float num11 = 1f + 0.03f * Mathf.Sin(unscaledTime * 2.4f + item.Tilt);
                float num12 = ((num8 < 1f) ? Mathf.Lerp(0.6f, 1f, num8) : 1f);
                // Sizes are rounded so point-filtered pixels stay square. The eye grows from 60%
                // while fading in and breathes by ±3%.
                float num13 = Mathf.Round(height * item.Size * num11 * num12);
                float num14 = Mathf.Round(num13 * (float)item.Eye.W / (float)item.Eye.H);
                // Jitter is 0.6 px at 1080p, up to 5.6 px at the flare, scaled with screen height.
                float num15 = (num7 * 5f + 0.6f) * (height / 1080f);
                Vector2 vector = new Vector2(item.Pos.x * width + UnityEngine.Random.Range(0f - num15, num15), item.Pos.y * height + UnityEngine.Random.Range(0f - num15, num15));
                Rect position = new Rect(Mathf.Round(vector.x - num14 / 2f), Mathf.Round(vector.y - num13 / 2f), num14, num13);
                float num16 = num8 * (flag ? 0.75f : 0.5f);
                GUI.color = new Color(0.9f, 0.03f, 0.05f, num16 * (0.25f + 0.35f * num7));
                GUI.DrawTexture(new Rect(vector.x - num14 * 0.65f, vector.y - num13 * 0.8f, num14 * 1.3f, num13 * 1.6f), crGlow);
                // The matrix is restored after the rotated draw so later GUI calls are not turned.
                // The glow above is drawn unrotated.
                Matrix4x4 matrix = GUI.matrix;
                GUIUtility.RotateAroundPivot(item.Tilt, vector);
                GUI.color = new Color(1f, 1f, 1f, num16);
                GUI.DrawTexture(position, item.Eye.Tex);
                GUI.matrix = matrix;
            }
        }
        GUI.color = Color.white;
        // Once the close is done and no eye shows, the swarm is cleared so the next focus gets a
        // fresh layout.
        if (!flag2 && swarmCloseAt >= 0f)
        {
            swarm.Clear();
        }
    }

    /// <summary>
    /// A fixed seed gives the same 2.6 s clip each time it is built: 0.22 s of rising noise, then a
    /// hit.
    /// </summary>
    private static AudioClip MakeFreak()
    {
        int num = Mathf.RoundToInt(2.6f * 44100f);
        float[] array = new float[num];
        System.Random random = new System.Random(13);
        TelsarixSfx.Res bp5 = default(TelsarixSfx.Res);
        bp5.Set(180f, 0.8f);
        TelsarixSfx.Res bp6 = default(TelsarixSfx.Res);
        bp6.Set(1400f, 1.5f);
        float num2 = 0f;
        float num3 = 0f;
        float num4 = 0f;
        float num5 = 0f;
        float num6 = 0.0001f;
        for (int i = 0; i < num; i++)
        {
            float num7 = (float)i / 44100f;
            float num8 = 0f;
            float num9 = (float)random.NextDouble() * 2f - 1f;
            if (num7 < 0.22f)
            {
                num8 += bp6.Run(num9) * Mathf.Pow(num7 / 0.22f, 3f) * 0.9f;
            }
            float num10 = num7 - 0.22f;
            if (num10 >= 0f)
            {
                float num11 = Mathf.Exp(-num10 * 2.2f);
                // Sweeps from 110 Hz to 28 Hz over 0.5 s, saturated by tanh and decaying.
                num5 += MathF.PI * 2f * Mathf.Lerp(110f, 28f, Mathf.Clamp01(num10 / 0.5f)) / 44100f;
                num8 += (float)Math.Tanh(Mathf.Sin(num5) * 4f) * num11 * 1.1f;
                num2 += 0.00584151f;
                num3 += 0.0061977003f;
                num4 += 0.008306343f;
                // Two ramp waves plus a sine, mixed with noise into bp5, with a 0.08 s attack and
                // slow decay.
                float num12 = Mathf.Repeat(num2 / (MathF.PI * 2f), 1f) * 2f - 1f + (Mathf.Repeat(num3 / (MathF.PI * 2f), 1f) * 2f - 1f) * 0.8f + Mathf.Sin(num4) * 0.6f;
                float num13 = Mathf.Clamp01(num10 / 0.08f) * Mathf.Exp(-num10 * 1.1f);
                num8 += bp5.Run(num12 * 0.8f + num9 * 0.6f) * num13 * 2.2f;
                // A 60 ms burst of raw noise marks the hit.
                if (num10 < 0.06f)
                {
                    num8 += num9 * (1f - num10 / 0.06f) * 0.7f;
                }
            }
            array[i] = (float)Math.Tanh(num8 * 1.6f);
            num6 = Mathf.Max(num6, Mathf.Abs(array[i]));
        }
        // The peak is set to 0.97 and the last 5512 samples, about 0.125 s, fade so the clip ends
        // silent.
        int num14 = 5512;
        for (int j = 0; j < num; j++)
        {
            array[j] = array[j] / num6 * 0.97f * Mathf.Clamp01((float)(num - 1 - j) / (float)num14);
        }
        AudioClip obj = AudioClip.Create("creature_eye_freak", num, 1, 44100, stream: false);
        obj.SetData(array, 0);
        return obj;
    }
}
