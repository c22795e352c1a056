using HarmonyLib;
using UnityEngine;

namespace NorteRix
{
    // ECRAN DE CHARGEMENT : aux couleurs de l'interface, il couvre le chargement du jeu tant que
    //  le LoadingUI du jeu est affiche, puis s'efface en fondu.
    //
    //  L'animation de niveau du jeu — LoadingUI.LevelAnimationStart() — est coupee
    //  (debugDisableLevelAnimation) tant que notre ecran est actif.
    internal static class LoadScreen
    {
        /// <summary>
        /// The screen is drawn into a fixed 320x180 buffer and scaled up on screen, so all layout
        /// coordinates in Render are in this grid.
        /// </summary>
        private const int W = 320, H = 180;

        private static TutoPix pix;
        private static Texture2D tex, scan, black;
        private static byte[] flipped;
        private static int tip;
        private static float cover;
        private static float probeNext;
        private static int probeN;
        private static float lastRender = -1f;
        private static float activeSince = -1f;

        private static float shownSince = -1f;
        // Sonde de diagnostic : tant que ProbeUntil n'est pas depasse, l'etat du LoadingUI part au
        // journal avec une capture d'ecran, toutes les 1,5 s.
        //
        // L'ecran est desactive quand Cfg.Actif est coupe : c'est alors le chargement vanilla qu'on voit.
        internal static float ProbeUntil = -1f;

        internal static bool Enabled =>
            Cfg.Actif != null && Cfg.Actif.Value && Cfg.EcranChargement != null && Cfg.EcranChargement.Value;

        private static void Probe()
        {
            if (ProbeUntil < 0f || Event.current.type != EventType.Repaint) return;
            if (Time.unscaledTime > ProbeUntil) { ProbeUntil = -1f; return; }
            if (Time.unscaledTime < probeNext) return;
            probeNext = Time.unscaledTime + 1.5f;
            probeN++;
            var ui = LoadingUI.instance;
            string st = ui
                ? $"actif {ui.gameObject.activeInHierarchy}, fondu {(ui.fadeImage ? ui.fadeImage.color.a : -1f):0.00}, fond {(ui.fadeBehindImage ? ui.fadeBehindImage.color.a : -1f):0.00}, " +
                  $"g1 {(ui.loadingGraphic01 ? ui.loadingGraphic01.gameObject.activeInHierarchy + "/" + ui.loadingGraphic01.color.a.ToString("0.00") : "-")}, skip {(RunManager.instance && RunManager.instance.skipLoadingUI)}"
                : "pas de LoadingUI";
            Plugin.Log.LogInfo($"[Chargement] sonde {probeN} : lieu '{(RunManager.instance && RunManager.instance.levelCurrent ? RunManager.instance.levelCurrent.name : "?")}', {st}, ecran mod {shownSince >= 0f}");
            QuickStart.Shot("chargement_" + probeN.ToString("00"));
        }

        internal static int Showing = -100;

        internal static void Draw()
        {
            // The probe runs before the Enabled and Repaint checks, so the vanilla loading screen
            // is logged and captured too.
            if (UnityEngine.Event.current != null) Probe(); // la preuve AVANT tout, quel que soit l'etat de l'ecran
            if (UnityEngine.Event.current == null || UnityEngine.Event.current.type != EventType.Repaint || !Enabled) return;

            // couverture : on suit la bache du jeu, puis on retombe en fondu un peu plus lent
            var loading = LoadingUI.instance;
            bool vanilla = loading && loading.gameObject.activeInHierarchy && (!RunManager.instance || !RunManager.instance.skipLoadingUI);
            float now = Time.unscaledTime;
            if (vanilla)
            {
                if (activeSince < 0f) activeSince = now;
                // The cover follows the game's own fade alpha but is forced to full within 0.25 s
                // of the LoadingUI appearing. With no fade image it is always 1.
                cover = Mathf.Max(loading.fadeImage ? loading.fadeImage.color.a : 1f, Mathf.Clamp01((now - activeSince) / 0.25f));
            }
            else
            {
                activeSince = -1f;
                // The cover falls at 1/0.4 per second, so from full to gone in 0.4 s. If the
                // screen was never shown, it drops straight to 0 and nothing is drawn.
                cover = shownSince >= 0f ? cover - Time.unscaledDeltaTime / 0.4f : 0f;
            }
            float c = cover;
            if (c <= 0.01f)
            {
                shownSince = -1f;
                cover = 0f; // remise a zero
                return;
            }

            Init();
            // Records the frame of the last draw. The initial -100 can never equal a real frame
            // count.
            Showing = Time.frameCount;
            float t = Time.unscaledTime;
            if (shownSince < 0f)
            {
                shownSince = t;
                tip = UnityEngine.Random.Range(0, Tips.Length);
                lastRender = -1f;
            }
            // The buffer is re-rendered and uploaded at most 30 times a second. The texture is
            // still drawn on every repaint.
            if (t - lastRender >= 1f / 30f)
            {
                Render(t - shownSince);
                Upload();
                lastRender = t;
            }

            float sw = Screen.width, sh = Screen.height;
            float sc = Mathf.Min(sw / (float)W, sh / (float)H);
            // Scales of 1 or more are floored so pixels stay square. At 1366x768 the scale is 4,
            // giving a 1280x720 image offset by 43,24. Below 1 the fractional scale is kept.
            if (sc >= 1f) sc = Mathf.Floor(sc);
            float w = W * sc, h = H * sc;
            Rect r = new Rect(Mathf.Round((sw - w) / 2f), Mathf.Round((sh - h) / 2f), w, h);

            GUI.color = new Color(1f, 1f, 1f, c);
            GUI.DrawTexture(new Rect(0f, 0f, sw, sh), black); // le noir du jeu sous le kit
            GUI.DrawTexture(r, tex);
            // Texture coordinates of height H repeat the 1x4 scanline texture once per source row,
            // so each buffer row gets four dark and light bands.
            GUI.DrawTextureWithTexCoords(r, scan, new Rect(0, 0, 1f, H));
            GUI.color = Color.white;
        }

        private static readonly string[] Tips =
        {
            "~CREATURE~ : CLIC DROIT MAINTENU = TOUT ENTENDRE",
            "CHASSEUR : *ACCROUPI* MAINTENU = MINUSCULE",
            "LES ORBES SONT ~FRAGILES~ : PORTE-LES DOUCEMENT",
            "QUAND ELLE ~ECOUTE~ : NE BOUGE PLUS DU TOUT",
            "LES CROIX DE L'EXTRACTEUR LA ^REPOUSSENT^",
            "~CREATURE~ : CASSE UN $GENERATEUR$ = NOIR TOTAL",
            "*CLIC DROIT* : ALLUMER / ETEINDRE TA LAMPE",
            "UN ALLIE A TERRE ? RESTE ^PRES DE LUI^",
            "TROUS DE RAT : DEVIENS *MINUSCULE* POUR PASSER",
            "COURIR FAIT DU BRUIT : ELLE ~T'ENTEND~",
        };

        private static void Render(float t)
        {
            var p = pix;
            p.NoClip();
            ModMenu.Background(p, Time.unscaledTime, true); // meme decor que les menus UI_BACK
            p.Glow(W / 2f, 30, 64f, 0xFF2A3A, 0.13f + 0.03f * Mathf.Sin(t * 2.4f));
            p.TextC("CREATURE", W / 2, 16, 0xFF4A5A, 4, 1f, true);
            p.TextC("1 CONTRE TOUS", W / 2, 50, 0x9AA0AD, 1, 1f, true);

            int dots = (int)(t * 3f) % 4;
            // Trailing spaces pad the dots to a constant 3 characters, so the centered text does
            // not shift as they cycle.
            string msg = (SemiFunc.RunIsLobbyMenu() ? "OUVERTURE DU SALON" : "CHARGEMENT DE LA CARTE") + new string('.', dots) + new string(' ', 3 - dots);
            p.TextC(msg, W / 2, 86, 0xE8EAF2, 1, 1f, true);

            // la barre (cadre + balayage), dessinee dans le style du mod
            int idx = (int)(t * 18f) % 47;
            // Forty-one segments 4 px apart span x 79 to 242, inside the frame drawn from 77 to
            // 243. idx runs to 46 so the 6-segment tail slides fully out before the sweep wraps.
            int start = W / 2 - (41 - 1) * 2 - 1;
            for (int i = 0; i < 41; i++)
            {
                int off = idx - i;
                uint col = (off >= 0 && off < 6) ? TutoPix.Mix(0xFF4A5A, 0xFFFFFF, off == 0 ? 0.5f : 0f) : 0x2A1418;
                float a = (off >= 0 && off < 6) ? 1f - off * 0.13f : 1f;
                p.Fill(start + i * 4, 98, 3, 5, col, a);
            }
            p.Box(W / 2 - 83, 96, 167, 9, 0x50566A, 1f);

            // The random start tip advances every 4 s and wraps by Tips.Length.
            int ti = (tip + (int)(t / 4f)) % Tips.Length; // change toutes les 4 s
            p.TextC("ASTUCE", W / 2, 118, 0x50566A, 1, 1f, false);
            p.TextC(Tips[ti], W / 2, 128, 0xC8CCD6, 1, 1f, true);
        }

        // le buffer du dessin est en lignes aval (y 0 = haut) ; l'Y de l'ecran est vers le haut
        //  — on retourne en blocs de 1280 octets
        private static void Upload()
        {
            // Each row is 320 x 4 = 1280 bytes. Buffer row 0 goes to texture row 179.
            const int rowBytes = W * 4;
            for (int row = 0; row < H; row++)
                System.Buffer.BlockCopy(pix.Data, row * rowBytes, flipped, (H - 1 - row) * rowBytes, rowBytes);
            // LoadRawTextureData needs exactly W*H*4 bytes (230400), so pix.Data must have that
            // length.
            tex.LoadRawTextureData(flipped);
            tex.Apply(false);
        }

        private static void Init()
        {
            if (pix == null) { pix = new TutoPix(); flipped = new byte[pix.Data.Length]; }
            // Unity's null check makes each texture rebuild itself if it has been destroyed.
            if (!tex)
            {
                tex = new Texture2D(W, H, TextureFormat.RGBA32, false) { name = "CreatureLoad" };
                tex.filterMode = FilterMode.Point;
                tex.wrapMode = TextureWrapMode.Clamp;
                tex.hideFlags = HideFlags.HideAndDontSave;
            }
            if (!black)
            {
                black = new Texture2D(1, 1) { hideFlags = HideFlags.HideAndDontSave };
                black.SetPixel(0, 0, Color.black);
                black.Apply();
            }
            if (!scan)
            {
                scan = new Texture2D(1, 4, TextureFormat.RGBA32, false);
                scan.filterMode = FilterMode.Point;
                scan.wrapMode = TextureWrapMode.Repeat;
                scan.hideFlags = HideFlags.HideAndDontSave;
                scan.SetPixel(0, 0, new Color(0, 0, 0, 0.3f));
                scan.SetPixel(0, 1, new Color(0, 0, 0, 0.05f));
                scan.SetPixel(0, 2, new Color(0, 0, 0, 0f));
                scan.SetPixel(0, 3, new Color(0, 0, 0, 0.05f));
                scan.Apply();
            }
        }

        // l'animation de niveau du jeu recouvrirait notre ecran : on la coupe quand il est actif
        [HarmonyPatch(typeof(LoadingUI), "LevelAnimationStart")]
        private static class P_NoLevelAnimation
        {
            private static void Prefix(LoadingUI __instance)
            {
                // This only ever sets the flag. It is not cleared here when the screen is off.
                if (Enabled) __instance.debugDisableLevelAnimation = true;
            }
        }
    }
}
