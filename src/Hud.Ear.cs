using System;
using UnityEngine;

namespace NorteRix
{
    /// <summary>
    /// Oreille de l'explorateur (zone d'ecoute de la creature, battements, "! REPERE"),
    /// essaim d'yeux de la concentration, cercle de cruaute, et l'icone "chut" que le film
    /// du tutoriel recopie.
    /// </summary>
    static partial class Hud
    {
        // ============================================================== oreille : etat
        static int earFrame = -10;                               // derniere image ou EarUpdate a tourne
        static int earStateFrame = -1;                           // etat deja calcule pour cette image
        static float lastInZoneAt = -99f;                        // derniere fois dans la zone d'ecoute
        static Texture2D earDisc;                                // fond rond du bouton

        /// <summary>Le joueur local est un explorateur, en manche, dans un corps vivant.</summary>
        internal static bool LocalAliveHunter()
        {
            CreatureManager m = CreatureManager.I;
            PlayerAvatar pa = PlayerAvatar.instance;
            return m && m.Active && !m.IsLocalCreature && pa && !pa.isDisabled;
        }

        /// <summary>Portee a laquelle la creature entend l'explorateur hors concentration :
        /// la plus longue des portees d'ecoute de l'hote (course, autres bruits), et sa colere.</summary>
        static float HearRange()
        {
            float range = Mathf.Max(Cfg.EcouteCourse.V, Cfg.EcouteBruit.V);
            if (!HostLogic.WalkSilent) range = Mathf.Max(range, Cfg.EcoutePas.V);
            return range * Gore.HearMul;
        }

        /// <summary>L'explorateur local est a portee d'oreille de la creature (partout pendant
        /// sa concentration, ou elle entend toute la carte).</summary>
        internal static bool InHearZone(CreatureManager m)
        {
            PlayerAvatar pa = PlayerAvatar.instance;
            if (m == null || !m.MonsterPresent || !m.Monster || !pa) return false;
            if (m.FocusActive) return true;
            return Vector3.Distance(pa.transform.position, m.Monster.transform.position) <= HearRange();
        }

        /// <summary>
        /// Oreille, chaque passage OnGUI de l'explorateur : zone d'ecoute, proximite, coeur,
        /// vigilance ; puis, au Repaint, l'essaim d'yeux et le bouton "chut". Le son du coeur
        /// suit dans EarWatchdog (LateUpdate).
        /// </summary>
        internal static void EarUpdate(CreatureManager m)
        {
            earFrame = Time.frameCount;
            float now = Time.unscaledTime;
            bool alive = LocalAliveHunter();
            // OnGUI passe plusieurs fois par image : l'etat n'avance qu'une fois.
            if (earStateFrame != Time.frameCount)
            {
                earStateFrame = Time.frameCount;
                float dt = Mathf.Min(0.1f, Time.unscaledDeltaTime);
                bool zone = false;
                closeRaw = 0f;
                if (alive && m.MonsterPresent && m.Monster)
                {
                    float range = HearRange();
                    float d = Vector3.Distance(PlayerAvatar.instance.transform.position, m.Monster.transform.position);
                    // 0 au bord de la zone, 1 au contact.
                    closeRaw = range > 0.01f ? Mathf.Clamp01(1f - d / range) : 0f;
                    zone = InHearZone(m);
                }
                earFocus = FocusMode(m);
                bool was = EarOn;
                EarOn = zone;
                earClose = Mathf.MoveTowards(earClose, EarOn ? closeRaw : 0f, dt * 1.5f);
                // En entrant dans la zone, le coeur repart sur son premier battement.
                if (EarOn && !was && !earFocus) HeartKick();
                HeartOn = EarOn && !earFocus;
                if (EarOn) lastInZoneAt = now;
                // Une vigilance par chasse : hors de portee depuis 4 s, elle a oublie.
                if (spotLatched && !EarOn && now - lastInZoneAt > 4f && now - alertAt > 4f) spotLatched = false;
                // L'anneau du bouton avance a l'entree, recule a la sortie.
                earShown = Mathf.MoveTowards(earShown, EarOn ? 1f : 0f, dt * (EarOn ? 3f : 2f));
            }

            if (Event.current == null || Event.current.type != EventType.Repaint) return;
            // Les yeux s'ouvrent pour les chasseurs pendant la concentration.
            DrawEyeSwarm(m, alive && FocusMode(m));
            if (!alive) return;
            InitEarIcons();

            float w = Screen.width;
            float bs = Mathf.Round(58f * s);
            // Sous la jauge d'infiltration (en haut a droite).
            float top = arcOn ? Mathf.Round(20f * s) + 22 * ArcScale(Screen.height) + 10f * s : 20f * s + 50f * s + 10f * s;
            var btn = new Rect(Mathf.Round(w - bs - 20f * s), Mathf.Round(top), bs, bs);

            if (earShown > 0.01f)
            {
                float a = Mathf.Clamp01(earShown * 3f);
                Color ring = Color.Lerp(Ember, Blood, earClose);
                // Fond rond puis anneau de points qui se referme autour du bouton.
                GUI.color = new Color(0f, 0f, 0f, 0.55f * a);
                GUI.DrawTexture(new Rect(btn.x - 4f * s, btn.y - 4f * s, bs + 8f * s, bs + 8f * s), earDisc);
                const int dots = 28;
                float rad = bs / 2f + 2f * s, dot = Mathf.Max(2f, Mathf.Round(3f * s));
                int lit = Mathf.RoundToInt(earShown * dots);
                for (int i = 0; i < lit; i++)
                {
                    float ang = -Mathf.PI / 2f + i / (float)dots * Mathf.PI * 2f;
                    GUI.color = new Color(ring.r, ring.g, ring.b, 0.9f * a);
                    GUI.DrawTexture(new Rect(Mathf.Round(btn.center.x + Mathf.Cos(ang) * rad - dot / 2f),
                        Mathf.Round(btn.center.y + Mathf.Sin(ang) * rad - dot / 2f), dot, dot), white);
                }
                // La main bat avec le coeur (phase du vrai battement).
                float beat = HeartOn ? Mathf.Exp(-Mathf.Repeat(earBeatPhase, 1f) * 6f) : 0f;
                float k = 1f + 0.08f * beat;
                float iw = bs * k;
                GUI.color = new Color(1f, 1f, 1f, a);
                GUI.DrawTexture(new Rect(btn.center.x - iw / 2f, btn.center.y - iw / 2f, iw, iw), fingerTex);
                // L'oreille a gauche : glacee quand elle se concentre, clignotante.
                float es = Mathf.Round(bs * 0.42f);
                Color ec = earFocus ? (Mathf.Repeat(now * 3f, 1f) < 0.5f ? Ice : Ink) : new Color(Muted.r, Muted.g, Muted.b);
                GUI.color = new Color(ec.r, ec.g, ec.b, 0.9f * a);
                GUI.DrawTexture(new Rect(btn.x - es - 8f * s, btn.center.y - es * 0.625f, es, es * 1.25f), earTex);
                GUI.color = Color.white;
            }

            // "! REPERE" : elle t'a entendu (meme minutage que le film du tutoriel).
            float age = Mathf.Min(now - alertAt, Time.time - HeardAt);
            if (age >= 0f && age <= 1.6f && !(HeardLure && now - alertAt > 1.6f))
            {
                bool hidden = age > 0.35f && age < 0.75f && (int)(age * 10f) % 2 == 0;
                if (!hidden)
                {
                    float a = age < 1.1f ? 1f : 1f - (age - 1.1f) / 0.5f;
                    float q = Mathf.Max(2f, Mathf.Round(2f * s));
                    // "!" puis REPERE, cale a droite comme le bouton.
                    float bx = Mathf.Round(w - 20f * s - (bangTex.width + 2 + repTex.width) * q), by = btn.yMax + 6f * s;
                    GUI.color = new Color(1f, 1f, 1f, a);
                    GUI.DrawTexture(new Rect(bx, by, bangTex.width * q, bangTex.height * q), bangTex);
                    GUI.DrawTexture(new Rect(bx + (bangTex.width + 2) * q, by, repTex.width * q, repTex.height * q), repTex);
                    GUI.color = Color.white;
                }
            }
            else if (HeardLure && Time.time - HeardAt >= 0f && Time.time - HeardAt < 1.6f)
            {
                // L'appat : elle l'a entendu comme un appat, pas comme toi.
                float a = Mathf.Clamp01((1.6f - (Time.time - HeardAt)) / 0.5f);
                Text(new Rect(btn.x - 120f * s, btn.yMax + 6f * s, btn.width + 140f * s, 22f * s), "APPAT ENTENDU",
                    new GUIStyle(label) { alignment = TextAnchor.MiddleRight }, new Color(Ember.r, Ember.g, Ember.b, a));
            }
        }

        /// <summary>
        /// Chaque LateUpdate, hors Safe.Run : fait suivre le son du coeur, et coupe l'oreille
        /// quand EarUpdate n'a pas tourne depuis deux images (creature, menu, tutoriel...).
        /// </summary>
        internal static void EarWatchdog()
        {
            try
            {
                if (earFrame < Time.frameCount - 2)
                {
                    EarOn = false;
                    HeartOn = false;
                    earFocus = false;
                    closeRaw = 0f;
                    earClose = 0f;
                    earShown = 0f;
                }
                // Le son n'est cree qu'au premier besoin ; ensuite il suit jusqu'au silence.
                if (heartSrc || EarOn) UpdateHeart(Mathf.Min(0.1f, Time.unscaledDeltaTime));
            }
            catch { }
        }

        // Textures de l'oreille : main "chut", oreille, "!" et REPERE (pixels nets).
        static void InitEarIcons()
        {
            if (!fingerTex) fingerTex = PixTex(ChutW, ChutH, ChutPix, FilterMode.Bilinear);
            if (!earTex)
                earTex = PixTex(IcoEar[0].Length + 2, IcoEar.Length + 2,
                    (x, y) => y >= 1 && y <= IcoEar.Length && x >= 1 && x <= IcoEar[0].Length && IcoEar[y - 1][x - 1] == '#' ? 0xFFFFFF : -1,
                    FilterMode.Point);
            if (!bangTex)
                bangTex = PixTex(5, 17, (x, y) =>
                {
                    // Meme trace que le "!" du film : barre puis point, liseré sombre.
                    bool bar = y <= 11, dotRow = y >= 12;
                    bool inner = x >= 1 && x <= 3 && ((bar && y >= 1 && y <= 10) || (dotRow && y >= 13 && y <= 15));
                    if (inner) return 0xEB1C28;
                    return (bar || dotRow) ? 0x28040A : -1;
                }, FilterMode.Point);
            if (!repTex)
            {
                // "REPERE" en police 5x7, ombre d'un pixel, deux accents au-dessus des E.
                const string word = "REPERE";
                int tw = word.Length * 6, th = 10;
                var ink = new bool[tw, th];
                for (int i = 0; i < word.Length; i++)
                {
                    byte[] g = TutoFont.Get(word[i]);
                    for (int row = 0; row < 7; row++)
                        for (int b = 0; b < 5; b++)
                            if ((g[row] & (1 << (4 - b))) != 0) ink[i * 6 + b, row + 2] = true;
                }
                ink[21, 0] = true;
                ink[33, 0] = true;
                repTex = PixTex(tw, th, (x, y) =>
                {
                    if (ink[x, y]) return 0xEB1C28;
                    return x > 0 && y > 0 && ink[x - 1, y - 1] ? 0x28040A : -1;
                }, FilterMode.Point);
            }
            if (!earDisc)
            {
                // Disque plein au bord lisse.
                earDisc = PixTex(64, 64, (x, y) => 0xFFFFFF, FilterMode.Bilinear, (x, y) =>
                {
                    float dx = x + 0.5f - 32f, dy = y + 0.5f - 32f;
                    return Mathf.Clamp01(31.5f - Mathf.Sqrt(dx * dx + dy * dy));
                });
            }
        }

        /// <summary>Texture depuis une fonction de pixels (y vers le bas, 0xRRGGBB, negatif =
        /// transparent), avec une couverture optionnelle pour les bords lisses.</summary>
        static Texture2D PixTex(int w, int h, Func<int, int, int> pix, FilterMode filter, Func<int, int, float> cover = null)
        {
            var t = new Texture2D(w, h, TextureFormat.RGBA32, false)
            { filterMode = filter, wrapMode = TextureWrapMode.Clamp, hideFlags = HideFlags.HideAndDontSave };
            var px = new Color32[w * h];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    int c = pix(x, y);
                    if (c < 0) continue;
                    float a = cover != null ? cover(x, y) : 1f;
                    px[(h - 1 - y) * w + x] = new Color32((byte)((c >> 16) & 0xFF), (byte)((c >> 8) & 0xFF), (byte)(c & 0xFF), (byte)(a * 255f));
                }
            t.SetPixels32(px);
            t.Apply(false, true);
            return t;
        }

        // ============================================================== icone "chut"
        /// <summary>Taille de l'icone "chut" du HUD, en pixels.</summary>
        internal const int ChutW = 64, ChutH = 64;

        /// <summary>
        /// Pixel (x, y vers le bas) de l'icone "chut" : un doigt pose sur des levres, dans un
        /// bouton rond cercle d'orange. 0xRRGGBB, ou -1 hors de l'icone (transparent).
        /// </summary>
        internal static int ChutPix(int x, int y)
        {
            if (x < 0 || y < 0 || x >= ChutW || y >= ChutH) return -1;
            float fx = x + 0.5f, fy = y + 0.5f;
            float dc = Mathf.Sqrt((fx - 32f) * (fx - 32f) + (fy - 32f) * (fy - 32f));
            if (dc > 31f) return -1;

            // Le doigt : une gelule verticale qui monte du bas du bouton jusqu'au-dessus des levres.
            float segY = Mathf.Clamp(fy, 17f, 60f);
            float fd = Mathf.Sqrt((fx - 32f) * (fx - 32f) + (fy - segY) * (fy - segY)) - 5.2f;
            float ax = Mathf.Abs(fx - 32f);
            if (fd <= 0f)
            {
                if (fy >= 13f && fy <= 20f && ax <= 3f) return fy <= 13.9f || ax > 2.2f ? 0xC8946A : 0xFFE6D2; // ongle
                if ((Mathf.Abs(fy - 30f) < 0.6f || Mathf.Abs(fy - 45f) < 0.6f) && ax <= 3.5f) return 0xC8946A;  // plis
                return fx < 29.6f ? 0xC8946A : 0xF2C9A0;                                                         // ombre, peau
            }
            if (fd <= 1.2f && dc <= 28.5f) return 0x2A1A14;

            // Les levres : une ellipse coupee par la fente de la bouche.
            float ex = (fx - 32f) / 17f, ey = (fy - 38f) / 8.5f;
            float e = ex * ex + ey * ey;
            if (e <= 1f)
            {
                if (Mathf.Abs(fy - 38f) < 1f) return 0x3A0A10;
                if (fy >= 41f && fy <= 43.5f && ax < 8f) return 0xFF6A70;
                return 0xD8323C;
            }
            if (e <= 1.25f) return 0x2A0A0E;

            // Le bouton : fond sombre, anneau orange.
            if (dc > 28.5f) return 0xFFA63D;
            if (dc > 27.5f) return 0x7A4A1E;
            return 0x18121C;
        }

        // ============================================================== cercle de cruaute
        static int crDrawn = -1;                                 // etat deja peint dans crPx

        /// <summary>
        /// Cercle de cruaute des explorateurs : un anneau qui se remplit dans le sens horaire
        /// avec la colere de la creature (Gore.Level), une goutte qui monte au centre, et le
        /// seuil de depart des exorcistes marque sur l'anneau.
        /// </summary>
        static void CrueltyGauge(CreatureManager m)
        {
            if (!Gore.Enabled)
            {
                CrueltyLast = default;
                crShown = 0f;
                return;
            }
            if (Event.current == null || Event.current.type != EventType.Repaint) return;
            crShown = Mathf.MoveTowards(crShown, Mathf.Clamp01(Gore.Level), Mathf.Min(0.1f, Time.unscaledDeltaTime) * 0.35f);
            if (!crTex)
            {
                crTex = new Texture2D(CrN, CrN, TextureFormat.RGBA32, false)
                { filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp, hideFlags = HideFlags.HideAndDontSave, name = "CreatureCruaute" };
                crPx = new Color32[CrN * CrN];
                crDrawn = -1;
            }
            int q = Mathf.RoundToInt(crShown * 240f) + (Desertion.Enabled ? 1000 : 0);
            if (q != crDrawn)
            {
                crDrawn = q;
                PaintCruelty(crShown);
            }

            // Sous la plaque de vie en arcade, sinon a gauche sous les jauges du jeu.
            float size = arcOn ? CrN * U : Mathf.Round(CrN * 2f * s);
            Rect r = arcOn && VitalsRect.width > 1f
                ? new Rect(Mathf.Round(VitalsRect.x), Mathf.Round(VitalsRect.yMax + 6f * s), size, size)
                : new Rect(Mathf.Round(26f * s), Mathf.Round(150f * s), size, size);
            if (crShown > 0.6f)
            {
                // Au-dela de 60 %, un halo rouge bat derriere le cercle.
                if (!crGlow) crGlow = SoftDot(64);
                float pulse = 0.5f + 0.5f * Mathf.Sin(Time.unscaledTime * (2f + 4f * crShown));
                GUI.color = new Color(0.9f, 0.05f, 0.08f, (crShown - 0.6f) * (0.5f + 0.5f * pulse));
                GUI.DrawTexture(new Rect(r.x - size * 0.35f, r.y - size * 0.35f, size * 1.7f, size * 1.7f), crGlow);
            }
            GUI.color = Color.white;
            GUI.DrawTexture(r, crTex);
            CrueltyLast = r;
        }

        // Peint le motif dans crPx (y vers le bas) puis l'envoie dans crTex.
        static void PaintCruelty(float k)
        {
            float c = CrN / 2f;
            float thr = Desertion.Enabled ? Desertion.Threshold : -1f;
            uint lit = TutoPix.Mix(0x7A0A12u, 0xFF2A3Au, k);
            // Niveau de la goutte : du bas (19.5) vers le haut (8) a mesure que k monte.
            float level = 19.5f - k * 12f;
            for (int y = 0; y < CrN; y++)
                for (int x = 0; x < CrN; x++)
                {
                    float dx = x + 0.5f - c, dy = y + 0.5f - c;
                    float d = Mathf.Sqrt(dx * dx + dy * dy);
                    // Fraction du tour, 0 en haut, dans le sens horaire (y vers le bas).
                    float frac = Mathf.Repeat(Mathf.Atan2(dx, -dy) / (Mathf.PI * 2f), 1f);
                    uint col = 0; float a = 0f;
                    if (d <= 12.9f && d > 12.2f) { col = 0x0A0206; a = 0.9f; }
                    else if (d <= 12.2f && d >= 9.3f)
                    {
                        col = frac <= k ? lit : 0x2A0A0Eu; a = 1f;
                        if (thr > 0f && Mathf.Abs(frac - thr) < 0.022f) col = 0xFFD8A0;
                    }
                    else if (d < 9.3f && d > 8.6f) { col = 0x0A0206; a = 0.9f; }
                    else if (d <= 8.6f)
                    {
                        col = 0x120508; a = 0.85f;
                        // La goutte : un rond en bas, une pointe vers le haut.
                        float gx = x + 0.5f - c, gy = y + 0.5f - 15f;
                        bool drop = gx * gx + gy * gy <= 4.2f * 4.2f
                            || (y + 0.5f >= 7.5f && y + 0.5f < 15f && Mathf.Abs(gx) <= (y + 0.5f - 7.5f) * 0.5f);
                        if (drop) { col = y + 0.5f >= level ? 0xD8323Cu : 0x3A1014u; a = 1f; }
                    }
                    crPx[(CrN - 1 - y) * CrN + x] = new Color32((byte)(col >> 16), (byte)(col >> 8), (byte)col, (byte)(a * 255f));
                }
            crTex.SetPixels32(crPx);
            crTex.Apply(false);
        }
    }
}
