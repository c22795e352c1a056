using System;
using UnityEngine;

namespace NorteRix;

/// <summary>Ultra-V2 : la Poupée s'exprime — pas un son ne vient du corps,
/// tout vient de la bourre (couinement, glapissement, petit rire, soufflet,
/// pas doux à longue portée). Ultra-thème : bouche mécanique sous pression.</summary>
internal static class DollSfx
{
    /// <summary>
    /// Sample rate of every generated clip. The literal 44100 used below must stay equal to it.
    /// </summary>
    private const int Rate = 44100;

    internal static void Play(int snd, Transform follow, Vector3 at, int size = 1)
    {
        try
        {
            Init();
            // Sound 3 and any unlisted index both fall through to the pant clips.
            var clip = snd switch
            {
                0 => squeak[UnityEngine.Random.Range(0, squeak.Length)],
                1 => giggle[UnityEngine.Random.Range(0, giggle.Length)],
                2 => shriek[UnityEngine.Random.Range(0, shriek.Length)],
                4 => gurgle[UnityEngine.Random.Range(0, gurgle.Length)],
                _ => pant[UnityEngine.Random.Range(0, pant.Length)],
            };
            // Audible radius is 22 m for a squeak, 9 m for a pant and 14 m otherwise. Volume is
            // 0.8 for a gurgle, 0.55 for a pant, 0.9 for a squeak and 0.7 otherwise.
            float range = snd == 0 ? 22f : snd == 3 ? 9f : 14f;
            float vol = snd == 4 ? 0.8f : snd == 3 ? 0.55f : snd == 0 ? 0.9f : 0.7f;
            Emit(clip, follow, at, vol, range, Pitch(size) * UnityEngine.Random.Range(0.94f, 1.06f));
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning("Creature : [Poupee] son impossible (" + e.Message + ")");
        }
    }

    internal static void Step(Vector3 at, int size, bool run)
    {
        try
        {
            Init();
            // Steps follow no transform and stay where they were emitted. Running is louder, 0.35
            // against 0.2.
            Emit(step[UnityEngine.Random.Range(0, step.Length)], null, at,
                run ? 0.35f : 0.2f, 8f, Pitch(size) * UnityEngine.Random.Range(0.9f, 1.1f));
        }
        catch { }
    }

    /// <summary>Ultra-V3 — l'ambiance : le souffle de l'âme captive, lointain,
    /// presque inaudible (une vingtaine de mètres) — le secret sonore de la
    /// Poupée. Quelques instances tout au plus dans une manche : aucun coût.</summary>
    internal static void Soul(Vector3 at, int size = 1)
    {
        try
        {
            // The ambient clip has its own cache and does not depend on Init.
            if (!soul) { soul = SoulClip(); }
            // There is no random jitter here, so the cry sounds the same every time for a given
            // size.
            Emit(soul, null, at, 0.85f, 20f, size == 2 ? 0.92f : size == 0 ? 1.06f : 1f);
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning("Creature : [Poupee] son d'ame impossible (" + e.Message + ")");
        }
    }

    /// <summary>Le crépitement de l'ultra-thème filé à l'ambiance : une lamelle
    /// grave résonnée qui s'éteint sur 1,6 s, surmontée d'un souffle d'âme et de
    /// clochettes à peine perçues. Doux, lointain, sous le seuil de la
    /// présence — une impression, pas un effet.</summary>
    private static AudioClip SoulClip()
    {
        // A fixed seed makes the clip come out identical on every run.
        System.Random r = new(600);
        const float dur = 1.6f;
        // The buffer is 3.6 s (158760 samples). The voice fills only the first 1.6 s, and the
        // bells and strikes fill the rest.
        float[] d = new float[Rate * 36 / 10];

        // le fond : souffle sec passe-bas, petite morsure au départ
        float lp1 = 0f, lp2 = 0f;
        double ph = 0;
        int n = (int)(Rate * dur);
        for (int i = 0; i < n; i++)
        {
            float t = i / (float)Rate;
            float nz = (float)r.NextDouble() * 2f - 1f;
            // The filter coefficient slides from 0.32 to 0.07, so the breath grows duller as it
            // decays.
            float a = Mathf.Lerp(0.32f, 0.07f, t / dur);
            lp1 += (nz - lp1) * a;
            lp2 += (lp1 - lp2) * a;
            float bite = Mathf.Clamp01(t / 0.12f) * Mathf.Exp(-t * 2.1f);
            // l'âme : une voix qui retombe (un long "aaah")
            float d0 = Mathf.Lerp(430f, 290f, t / dur);
            // Phase is accumulated instead of computed from t, so the falling pitch glides without
            // clicks.
            ph += d0 / Rate;
            float w = (float)(ph * 2 * Math.PI);
            // ton chantant : harmoniques (ce n'est plus un souffle de vent)
            float voice = (Mathf.Sin(w) * 0.4f + Mathf.Sin(w * 2f) * 0.3f + Mathf.Sin(w * 3f) * 0.12f)
                * Mathf.Clamp01(t / 0.25f) * Mathf.Exp(-t * 3.2f);
            d[i] += (lp1 - lp2 * 0.8f) * bite * 1.3f + voice * 0.22f;
        }
        // les clochettes : trois notes en écho, deux octaves au-dessus, très filées
        float[] bell = { 1318.5f, 1975.5f, 2637f };
        // 37485 / 44100 gives a 0.85 s start and 145530 / 44100 a 3.3 s end. i < d.Length keeps
        // the loop inside the buffer.
        int b0 = 37485, b1 = 145530;                 // attaque à +0,85 s
        for (int i = b0; i < b1 && i < d.Length; i++)
        {
            float t = (i - b0) / 44100f;
            float dur2 = (b1 - b0) / 44100f;
            float u = t / dur2;
            float drop = 1f + 0.22f * u * u;          // note qui monte
            float env = Mathf.Clamp01(u / 0.15f) * Mathf.Pow(1f - u, 1.5f)
                * (0.75f + 0.25f * Mathf.Sin(t * 2 * Mathf.PI * 7f));   // léger tremblement
            float s = 0f;
            for (int k = 0; k < bell.Length; k++)
                s += Mathf.Sin(t * 2 * Mathf.PI * bell[k] * drop + k) * (0.5f / (k + 1));
            d[i] += s * env * 0.16f;
        }
        // le bruit de l'âme : la voix coupée net, puis des coups de plus en plus
        // graves, faibles et espacés — comme si la chose à l'intérieur frappait
        // la coque pour se faire entendre.
        float[] rf = { 1568f, 1318.5f, 1174.7f, 1046.5f, 953.227f };
        float[] rt = { 0f, 0.21f, 0.29f, 0.40f, 0.56f };
        // Onsets accumulate to 0.30, 0.51, 0.80, 1.20 and 1.76 s. Each strike rings at most 1.4 s,
        // so the last one ends by 3.16 s, inside the buffer.
        float acc = 0.30f;   // la voix s'interrompt : le heurt survient vite
        for (int k = 0; k < rf.Length; k++)
        {
            acc += rt[k];
            int at = (int)(44100 * acc);
            // Falls linearly from 1.0 on the first strike to 0.55 on the fifth; k / 4 relies on
            // there being five entries.
            float amp = Mathf.Lerp(1.0f, 0.55f, k / 4f);
            bool final = k == rf.Length - 1;
            for (int i = 0; at + i < d.Length && i < 1.4f * 44100f; i++)
            {
                float t = i / (float)Rate;
                // le dernier coup peine avant d'être net (un très léger étouffé)
                float f = rf[k] * (final ? 1f - 0.025f * Mathf.Min(1f, t * 1.5f) : 1f);
                // The 2 ms attack avoids a click at each onset.
                float e = Mathf.Clamp01(t / 0.002f) * Mathf.Exp(-t * (final ? 2.6f : 3.8f));
                float s = Mathf.Sin(t * 2 * Mathf.PI * f)
                    + 0.35f * Mathf.Sin(t * 2 * Mathf.PI * f * 2f) * Mathf.Exp(-t * 9f)
                    + 0.12f * Mathf.Sin(t * 2 * Mathf.PI * f * 3.01f) * Mathf.Exp(-t * 14f);
                // Added, not assigned, because the strikes overlap the bells and each other.
                d[at + i] += s * e * amp * 0.42f;
            }
        }
        for (int i = 0; i < d.Length; i++)                          // fin qui s'efface
        {
            float t = (float)i / d.Length;
            // Linear fade to zero over the last 10% (0.36 s), so the clip still ends silent after
            // normalisation.
            if (t > 0.9f) { d[i] *= (1f - t) / 0.1f; }
        }
        return Make("PoupeeAme", d);
    }

    /// <summary>
    /// Smaller dolls sound higher: 1.22 for size 0, 0.8 for size 2, 1 otherwise.
    /// </summary>
    private static float Pitch(int size) =>
        size == 0 ? 1.22f : size == 2 ? 0.8f : 1f;

    private static void Emit(AudioClip clip, Transform follow, Vector3 at, float vol, float maxD, float pitch)
    {
        float master = Cfg.SourisVolume != null ? Cfg.SourisVolume.Value : 0.8f;
        // A muted master or a missing clip creates no object at all.
        if (master <= 0f || !clip) { return; }
        GameObject g = new("CreatureSonPoupee");
        if (follow)
        {
            // parent : la source suit le corps vivant quoi qu'il arrive
            g.transform.SetParent(follow, false);
            g.transform.localPosition = Vector3.up * 0.6f;
        }
        else { g.transform.position = at; }
        AudioSource src = g.AddComponent<AudioSource>();
        src.clip = clip;
        // Fully 3D with linear rolloff: full volume within 1.5 m, silent at maxD.
        src.spatialBlend = 1f;
        src.rolloffMode = AudioRolloffMode.Linear;
        src.minDistance = 1.5f;
        src.maxDistance = maxD;
        src.dopplerLevel = 0f;
        src.pitch = pitch;
        src.volume = Mathf.Clamp01(vol * master);
        src.outputAudioMixerGroup = GeneratorModel.Mixer();
        src.Play();
        // Playback time scales with 1 / pitch, so a 1 s clip at pitch 1.22 lasts 0.82 s, plus a
        // 0.2 s margin. Pitch must stay above zero.
        UnityEngine.Object.Destroy(g, clip.length / pitch + 0.2f);
    }

    private static AudioClip[] squeak, giggle, shriek, pant, step, gurgle;
    private static AudioClip soul;

    private static void Init()
    {
        // All arrays are filled together, so a non-null squeak means the others exist.
        if (squeak != null) { return; }
        squeak = new[] { Squeak(0, 2), Squeak(1, 2), Squeak(2, 3) };
        giggle = new[] { Giggle(0, 4), Giggle(1, 5), Giggle(2, 3) };
        shriek = new[] { Shriek(0), Shriek(1) };
        pant = new[] { Pant(0) };
        step = new[] { Tick(0), Tick(1), Tick(2) };
        gurgle = new[] { Gurgle(0), Gurgle(1), Gurgle(2) };
    }

    private static AudioClip Make(string name, float[] d)
    {
        // The floor keeps an all-silent buffer from dividing by zero.
        float peak = 0.0001f;
        foreach (float v in d) { peak = Mathf.Max(peak, Mathf.Abs(v)); }
        // Normalises so the loudest sample is 0.9, whatever the synthesis gain.
        for (int i = 0; i < d.Length; i++) { d[i] = d[i] / peak * 0.9f; }
        AudioClip c = AudioClip.Create(name, d.Length, 1, Rate, false);
        c.SetData(d, 0);
        return c;
    }

    /// <summary>Couinement : deux notes en forme de vaguelette, vibré doux.</summary>
    private static AudioClip Squeak(int v, int n)
    {
        // Each kind has its own seed base (100, 200, 300, 400, 500, 800), plus the variant, so
        // every clip is reproducible and distinct.
        System.Random r = new(100 + v);
        float noteLen = 0.17f + v * 0.02f;      // chaque couinement a sa durée
        float gap = 0.07f;                      // petit temps entre couinements
        // For v = 2 and n = 3: noteLen is 0.21, so 3 × 0.28 + 0.05 gives 0.89 s.
        float[] d = new float[(int)(44100 * (n * (noteLen + gap) + 0.05f))];
        // Phase carries across notes, so note boundaries do not jump.
        double ph = 0;
        for (int k = 0; k < n; k++)
        {
            float f0 = 1350 + (float)r.NextDouble() * 350f;
            // Each note glides from f0 towards 1.35 to 1.5 × f0, peaks at t = 0.625 and ends
            // partway back.
            float f1 = f0 * (1.35f + 0.15f * (float)r.NextDouble());
            int at = (int)(Rate * k * (noteLen + gap));
            int len = (int)(44100 * noteLen);
            for (int i = 0; i < len && at + i < d.Length; i++)
            {
                float t = i / (float)len;
                float f = Mathf.Lerp(f0, f1, Mathf.Sin(t * Mathf.PI * 0.8f))
                    * (1f + 0.02f * Mathf.Sin(i / 44100f * 2 * Mathf.PI * 38f));
                ph += f / 44100f;
                float p = (float)(ph % 1d);
                // onde carrée épointée = timbre "jouet"
                float s = Mathf.Sin(p * 2 * Mathf.PI) * 0.6f + (p < 0.5f ? 0.25f : -0.25f) + Mathf.Sin(p * 4 * Mathf.PI) * 0.15f;
                // The attack takes the first 1/30 of the note, then the note decays to zero.
                float e = Mathf.Min(1f, t * 30f) * Mathf.Pow(1f - t, 0.6f);
                d[at + i] += s * e;
            }
        }
        return Make("PoupeeCouine" + v, d);
    }

    /// <summary>Riisement : un hoquet éraillé de 3 à 5 notes descendantes —
    /// grinçant, toujours naïf (pas un hurlement).</summary>
    private static AudioClip Giggle(int v, int n)
    {
        System.Random r = new(200 + v);
        float noteLen = 0.085f, gap = 0.055f;
        float[] d = new float[(int)(44100 * (n * (noteLen + gap) + 0.1f))];
        double ph = 0;
        float basef = 760 + v * 60f;
        for (int k = 0; k < n; k++)
        {
            // Each note is 5% lower than the one before. For v = 1 the first is near 820 Hz and
            // the fifth near 656 Hz, before up to 3% jitter.
            float f0 = basef * (1f - 0.05f * k) * (1f + 0.03f * (float)r.NextDouble());
            int at = (int)(Rate * k * (noteLen + gap));
            int len = (int)(44100 * noteLen);
            for (int i = 0; i < len && at + i < d.Length; i++)
            {
                float t = i / (float)len;
                float f = f0 * (1f + 0.08f * (1f - t)) * (1f + 0.015f * Mathf.Sin(i / 44100f * 2 * Mathf.PI * 7f));
                ph += f / 44100f;
                float p = (float)(ph * 2 * Math.PI);
                // hoquet : plusieurs battements déformés + une pointe de bruit
                float s = Mathf.Sin(p) * 0.5f + Mathf.Sin(p * 2) * 0.18f + Mathf.Sin(p * 3) * 0.32f + Mathf.Sin(p * 4) * 0.22f + Mathf.Sin(p * 5) * 0.08f;
                float grit = ((float)r.NextDouble() * 2f - 1f) * 0.08f;
                float e = Mathf.Min(1f, t * 14f) * Mathf.Pow(1f - t, 1.4f);
                d[at + i] += (s + grit) * e;
            }
        }
        return Make("PoupeeRire" + v, d);
    }

    /// <summary>Glapissement : un pic aigu qui culmine tôt puis retombe, de
    /// plus en plus long et strident au fil des poupées — cassant, jamais
    /// humain (pas un cri : même moteur mécanique).</summary>
    private static AudioClip Shriek(int v)
    {
        System.Random r = new(300 + v);
        float len = 0.32f + v * 0.05f;
        float[] d = new float[(int)(44100 * len)];
        double ph = 0;
        for (int i = 0; i < d.Length; i++)
        {
            float t = i / (float)d.Length;
            // Rises to 1.55 × base near t = 0.56, so for v = 1 it goes from 1020 Hz to about 1581
            // Hz.
            float f = (900 + v * 120f) * (1f + 0.55f * Mathf.Sin(t * Mathf.PI * 0.9f))
                * (1f + 0.035f * Mathf.Sin(i / 44100f * 2 * Mathf.PI * 11f));
            ph += f / 44100f;
            float p = (float)(ph * 2 * Math.PI);
            float s = Mathf.Sin(p) * 0.45f + Mathf.Sin(p * 3) * 0.3f + Mathf.Sin(p * 4) * 0.2f;
            float e = Mathf.Min(1f, t * 25f) * Mathf.Pow(1f - t, 1.1f);
            d[i] = (s + ((float)r.NextDouble() * 2f - 1f) * 0.06f) * e;
        }
        return Make("PoupeeCri" + v, d);
    }

    /// <summary>Soufflet : quatre expirations basses dans le bruit,
    /// déjà entendu une fois quelque part (et depuis : la Poupée "parle").</summary>
    private static AudioClip Pant(int v)
    {
        System.Random r = new(400 + v);
        float len = 0.20f, gap = 0.11f;
        int n = 4;
        // 4 × 0.31 gives 1.24 s; the trailing gap stays silent.
        float[] d = new float[(int)(Rate * n * (len + gap))];
        float filt1 = 0f, filt2 = 0f;          // passe-bas : un souffle, pas un sifflet
        for (int k = 0; k < n; k++)
        {
            int at = (int)(Rate * k * (len + gap));
            int l = (int)(44100 * len);
            for (int i = 0; i < l && at + i < d.Length; i++)
            {
                float t = i / (float)l;
                float nz = (float)r.NextDouble() * 2f - 1f;
                // Filter state carries over between breaths.
                filt1 += (nz - filt1) * 0.35f;
                filt2 += (filt1 - filt2) * 0.35f;
                float s = filt1 - filt2 * 0.7f;
                float e = Mathf.Sin(t * Mathf.PI) * (k % 2 == 0 ? 1f : 0.7f);   // l'autre expiration est plus faible
                // Assignment works because the breaths never overlap.
                d[at + i] = s * e;
            }
        }
        return Make("PoupeeSouffle" + v, d);
    }

    /// <summary>L'hommage au YUCK : une noyade LENTE — des roulements d'eau
    /// sous pression, étouffés, avec des bulles qui percent la surface et une
    /// toute dernière qui clapote. NE pas imiter le borborygme arcade du
    /// cousin 1014 : c'est un clin d'œil prolongé.</summary>
    private static AudioClip Gurgle(int v)
    {
        System.Random r = new(800 + v);
        float len = 0.75f + v * 0.12f;
        float[] d = new float[(int)(44100 * len)];
        double ph = 0;
        float flow1 = 0f, flow2 = 0f;
        for (int i = 0; i < d.Length; i++)
        {
            float t = i / (float)d.Length;
            // un flux : le souffle d'eau sous pression, lente ondulation du roulis
            float f = (820 + v * 90f) * (1f + 0.4f * Mathf.Sin(t * Mathf.PI * 0.8f))
                * (1f + 0.06f * Mathf.Sin(i / 44100f * 2 * Mathf.PI * 9f));
            ph += f / 44100f;
            float p = (float)(ph * 2 * Math.PI);
            float s = Mathf.Sin(p) * 0.5f + Mathf.Sin(p * 3) * 0.3f + Mathf.Sin(p * 4) * 0.2f;
            // bruit d'eau : passe-bas doux
            flow1 += (s - flow1) * 0.06f; flow2 += (flow1 - flow2) * 0.06f;
            float e = Mathf.Min(1f, t * 12f) * Mathf.Pow(1f - t, 0.8f) * (0.6f + 0.4f * Mathf.Sin(t * Mathf.PI * 2 * 5f + v));
            d[i] = flow2 * e * 2.2f;
        }
        // des bulles qui percent la surface : gouttes de sinus aigu qui montent, brèves
        int bubbles = 10 + v * 3;
        for (int b = 0; b < bubbles; b++)
        {
            // Bubble onsets are random, and one near the end is cut short by the d.Length guard.
            int at = r.Next(d.Length);
            float bf = 250 + (float)r.NextDouble() * 700f;
            float bl = 0.3f + 0.7f * (float)r.NextDouble();
            // Each bubble lasts 40 ms (1764 samples), and its pitch rises up to 2.2× over that
            // time.
            for (int i = 0; i < 0.04f * 44100f && at + i < d.Length; i++)
            {
                float t = i / 44100f;
                float s = Mathf.Sin(t * 2 * Mathf.PI * bf * (1f + t * 30f)) * Mathf.Exp(-t * 90f) * bl;
                d[at + i] += s * 0.7f;
            }
        }
        return Make("PoupeeNoyade" + v, d);
    }

    /// <summary>Pas doux : un toc de bois/textile très étouffé, presque souple —
    /// porte encore la grâce du pantin (effet 1014 : il n'a pas de son de pas,
    /// il ondule ; ici c'est un toc mou, secondaire à l'ondulation).</summary>
    private static AudioClip Tick(int v)
    {
        System.Random r = new(500 + v);
        // 50 ms, or 2205 samples.
        float[] d = new float[(int)(44100 * 0.05f)];
        float filt = 0f;
        for (int i = 0; i < d.Length; i++)
        {
            float t = i / (float)d.Length;
            float nz = (float)r.NextDouble() * 2f - 1f;
            filt += (nz - filt) * (0.22f);
            // Steep decay: halfway through, the envelope is already 1/16.
            float e = Mathf.Pow(1f - t, 4f);
            d[i] = (filt + Mathf.Sin(i / 44100f * 2 * Mathf.PI * (180f + v * 40f)) * 0.5f) * e;
        }
        return Make("PoupeePas" + v, d);
    }
}
