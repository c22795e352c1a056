using System.Collections.Generic;
using UnityEngine;

namespace NorteRix
{
    /// <summary>
    /// Tronc commun du HUD : echelle, palette, types imbriques, etat partage entre les parties
    /// de Hud, et petits outils de dessin (point doux, oeil pixel).
    /// </summary>
    static partial class Hud
    {
        // ============================================================== echelle
        // s : echelle d'interface (hauteur / 1080), posee par Draw a chaque image.
        static float s = 1f;
        // U : pas entier du rendu arcade (pixels ecran par pixel dessine), pose par ArcFrame.
        static int U = 2;

        // ============================================================== palette
        // Meme famille que le menu de test et l'icone de taille : chaude, sombre, lisible.
        static readonly Color Ink = new Color(0.92f, 0.93f, 0.96f);      // texte principal
        static readonly Color Blood = new Color(0.95f, 0.32f, 0.30f);    // danger, creature
        static readonly Color Muted = new Color(0.62f, 0.66f, 0.74f);    // secondaire
        static readonly Color Calm = new Color(0.45f, 0.82f, 0.62f);     // sur, silencieux
        static readonly Color Ember = new Color(1f, 0.62f, 0.24f);       // attention
        static readonly Color Ice = new Color(0.55f, 0.85f, 1f);         // concentration (PxIce)
        static readonly Color PanelBg = new Color(0.05f, 0.055f, 0.07f, 0.86f); // fond IMGUI de repli
        static readonly Color SoulBlue = new Color(0.6f, 0.8f, 1f);      // ames, Veilleurs
        static readonly Color NeonPink = new Color(1f, 0.36f, 0.82f);    // tube du neon (PxNeon)
        static readonly Color NeonCore = new Color(1f, 0.85f, 0.96f);    // coeur du neon (PxNeonCore)

        // ============================================================== messages
        /// <summary>Message court : texte, apparition et fin (temps non mis a l'echelle).</summary>
        sealed class Msg
        {
            internal string Text;
            internal float T0, Until;
        }
        static readonly List<Msg> messages = new List<Msg>();

        // ============================================================== arcade
        /// <summary>Toile d'un bloc arcade : sa texture et son tampon RGBA. Imbriquee pour ne
        /// pas se confondre avec UnityEngine.Canvas.</summary>
        sealed class Canvas
        {
            internal Texture2D T;
            internal byte[] B;
        }
        static readonly Dictionary<string, Canvas> canvases = new Dictionary<string, Canvas>();

        /// <summary>Une carte de capacite de la creature (rendu arcade).</summary>
        sealed class CardInfo
        {
            internal string Name, Status;
            internal string[] Icon;
            internal uint Accent, StatusCol;
            internal float Fill;
            internal bool Ready, Disabled, BlinkStatus;
        }

        // Texte arcade decoupe : glyphes, couleur propre ou non, couleur, et paires [debut, fin[.
        static readonly List<char> tch = new List<char>();
        static readonly List<bool> thas = new List<bool>();
        static readonly List<Color> tcol = new List<Color>();
        static readonly List<int> tlines = new List<int>();
        static int arcScanFor = -1;                               // U de la trame arcScanU

        static readonly List<bool> preyBuf = new List<bool>();   // proies (debout = true)
        // Fronts "prete" par emplacement de carte (quatre cartes au plus, marge comprise).
        static readonly bool[] cardWasReady = new bool[8];
        static readonly float[] cardReadyAt = { -9f, -9f, -9f, -9f, -9f, -9f, -9f, -9f };

        // Plaque de vie : derniere vie lue (-1 = aucune) et instants de blessure / soin.
        static int vitPrevHp = -1;
        static float vitHurtAt = -9f, vitHealAt = -9f;

        /// <summary>Image ou la plaque de vie arcade a ete dessinee : le jeu cache alors ses
        /// propres jauges (CreatureManager).</summary>
        internal static int VitalsFrame = -10;

        // ============================================================== etat partage
        static float levelSeenAt = -1f;                          // premiere image du niveau (-1 = a poser)
        static float showHelpUntil = -1f;                        // aide visible jusqu'a
        static int lastTickSec = -1;                             // derniere seconde du chrono sonnee

        // Jauge d'infiltration.
        static float stealthVis;
        static int stealthFrame = -1, stealthLogState = -1;
        static readonly Texture2D[] icoWave = new Texture2D[3];  // trois arcs du haut-parleur

        /// <summary>Bruit attribue au joueur local par l'hote (Time.time), 0 = jamais.</summary>
        internal static float NoiseAt;
        /// <summary>La creature a entendu le joueur local (Time.time).</summary>
        internal static float HeardAt = -99f;

        // Oreille et concentration (temps non mis a l'echelle ; -99 = jamais).
        static float lastGasp = -99f, alertAt = -99f, lastFocusSeen = -99f, pendingSpotAt = -99f;
        static float whisperFlareAt = -99f, eyeRedAt = -99f, freakAt = -99f;
        static float freakSession = -1f;                          // FocusWarnAt deja signale
        static float lastWhisperVol;
        // Cinq voix : hauteurs decalees et phases de panoramique de depart distinctes.
        static readonly float[] whisperPitch = { 1f, 0.93f, 1.07f, 0.88f, 1.13f };
        static readonly float[] whisperPanPh = { 0f, 1.3f, 2.6f, 3.9f, 5.2f };

        // ============================================================== essaim d'yeux
        /// <summary>Un oeil de l'essaim : position ecran (0-1, y vers le bas), taille relative a
        /// la hauteur, inclinaison, et son minutage.</summary>
        sealed class SwarmEye
        {
            internal PixEye Eye;
            internal Vector2 Pos;
            internal float Size, Tilt;
            internal float AppearAt, OpenDelay, CloseDelay;
            internal float Open, Dx, Dy;
            internal float NextLook, BlinkUntil, NextPaint;
        }
        static readonly List<SwarmEye> swarm = new List<SwarmEye>();
        static float swarmCall = -99f, swarmOpenAt = -1f, swarmCloseAt = -1f;
        // Emplacements le long des bords : le centre de l'ecran reste libre.
        static readonly Vector2[] SwarmSlots =
        {
            new Vector2(0.07f, 0.18f), new Vector2(0.93f, 0.20f), new Vector2(0.05f, 0.50f),
            new Vector2(0.95f, 0.47f), new Vector2(0.08f, 0.82f), new Vector2(0.92f, 0.80f),
            new Vector2(0.30f, 0.08f), new Vector2(0.70f, 0.09f), new Vector2(0.24f, 0.90f),
            new Vector2(0.76f, 0.91f), new Vector2(0.17f, 0.33f), new Vector2(0.83f, 0.35f),
            new Vector2(0.16f, 0.66f), new Vector2(0.84f, 0.64f), new Vector2(0.50f, 0.07f),
        };

        // ============================================================== icones pixel
        // Lignes du haut vers le bas, '#' = pixel allume (PixIcon).
        // Cartes 80x30 : icone en (4,4), au plus 12 x 10 avant le texte.
        static readonly string[] IcoClaw =
        {
            "#...#...#..",
            "#...#...#..",
            ".#...#...#.",
            ".#...#...#.",
            ".#...#...#.",
            "..#...#...#",
            "..#...#...#",
            "..#...#...#",
            "...#...#..#",
            "...#...#...",
        };
        static readonly string[] IcoRun =
        {
            "......##..",
            "......##..",
            "...####...",
            "..#.###.##",
            "....##....",
            "...####...",
            "..#...#...",
            ".#.....#..",
            "#......#..",
        };
        static readonly string[] IcoEar =
        {
            "..####..",
            ".#....#.",
            "#..##..#",
            "#.#..#.#",
            "#....#.#",
            ".#..#..#",
            "...#..#.",
            "...#.#..",
            "..#.#...",
            "..##....",
        };
        static readonly string[] IcoBolt =
        {
            "....###",
            "...###.",
            "..###..",
            ".###...",
            "#######",
            "...###.",
            "..###..",
            ".###...",
            ".##....",
            "#......",
        };
        // Plaque de vie 112x26 : coeur en (4,4) avant la jauge en x 14, eclair en (5,14).
        static readonly string[] IcoHeart =
        {
            ".##...##.",
            "####.####",
            "#########",
            "#########",
            ".#######.",
            "..#####..",
            "...###...",
            "....#....",
        };
        static readonly string[] IcoEnergy =
        {
            "...###",
            "..###.",
            ".###..",
            "######",
            "..###.",
            ".###..",
            ".##...",
            "##....",
            "#.....",
        };

        // ============================================================== point doux
        /// <summary>Disque blanc au bord fondu (alpha en cloche), n x n, pour les halos.</summary>
        static Texture2D SoftDot(int n)
        {
            var t = new Texture2D(n, n, TextureFormat.RGBA32, false)
            { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear, hideFlags = HideFlags.HideAndDontSave };
            var px = new Color32[n * n];
            float c = n / 2f;
            for (int y = 0; y < n; y++)
                for (int x = 0; x < n; x++)
                {
                    // d vaut 0 au centre et 1 au bord du cercle inscrit : l'alpha y tombe a 0.
                    float dx = (x + 0.5f - c) / c, dy = (y + 0.5f - c) / c;
                    float d = Mathf.Clamp01(Mathf.Sqrt(dx * dx + dy * dy));
                    float a = (1f - d * d);
                    px[y * n + x] = new Color32(255, 255, 255, (byte)(a * a * 255f));
                }
            t.SetPixels32(px);
            t.Apply(false, true);
            return t;
        }

        // ============================================================== oeil pixel (PaintEye)
        /// <summary>Contexte de dessin d'un oeil : taille, pixels (y vers le bas a l'ecriture),
        /// ligne mediane et ouverture des paupieres haute et basse en pixels.</summary>
        struct ek
        {
            internal int W, H;
            internal Color32[] px;
            internal float cy, up, dn;
        }

        // Profil des paupieres : 1 au milieu, 0 aux coins (x de -1 a 1) : oeil en amande.
        static float Lid(float x) { return Mathf.Max(0f, 1f - x * x); }

        /// <summary>Paupiere du haut : y (vers le bas) a l'abscisse normalisee x.</summary>
        static float ky(float x, ref ek e) { return e.cy - e.up * Lid(x); }

        /// <summary>Paupiere du bas.</summary>
        static float kz(float x, ref ek e) { return e.cy + e.dn * Lid(x); }

        /// <summary>Oeil ferme : un trait qui s'incurve vers le bas, cils en dessous.</summary>
        static float la(float x, ref ek e) { return e.cy + 2.5f * Lid(x); }

        /// <summary>Pose un pixel 0xRRGGBB d'opacite a par-dessus l'existant (y vers le bas,
        /// retourne pour SetPixels32 qui commence par la rangee du bas). Hors cadre : rien.</summary>
        static void kw(int x, int y, uint col, float a, ref ek e)
        {
            if (x < 0 || y < 0 || x >= e.W || y >= e.H || a <= 0f) return;
            a = Mathf.Clamp01(a);
            int i = (e.H - 1 - y) * e.W + x;
            Color32 d = e.px[i];
            float da = d.a / 255f;
            float oa = a + da * (1f - a);
            float r = ((col >> 16) & 0xFF), g = ((col >> 8) & 0xFF), b = (col & 0xFF);
            // Melange "par-dessus" : la couleur dessous compte selon sa propre opacite.
            float k = da * (1f - a);
            e.px[i] = new Color32(
                (byte)Mathf.Clamp((r * a + d.r * k) / oa, 0f, 255f),
                (byte)Mathf.Clamp((g * a + d.g * k) / oa, 0f, 255f),
                (byte)Mathf.Clamp((b * a + d.b * k) / oa, 0f, 255f),
                (byte)Mathf.Clamp(oa * 255f, 0f, 255f));
        }

        /// <summary>Trait plein de (x0, y0) a (x1, y1), un pixel par pas.</summary>
        static void kx(float x0, float y0, float x1, float y1, uint col, ref ek e)
        {
            float dx = x1 - x0, dy = y1 - y0;
            int n = Mathf.Max(1, Mathf.CeilToInt(Mathf.Max(Mathf.Abs(dx), Mathf.Abs(dy))));
            int lx = int.MinValue, ly = int.MinValue;
            for (int i = 0; i <= n; i++)
            {
                int x = Mathf.FloorToInt(x0 + dx * i / n), y = Mathf.FloorToInt(y0 + dy * i / n);
                // Un meme pixel n'est pose qu'une fois (sinon l'alpha s'accumulerait).
                if (x == lx && y == ly) continue;
                lx = x; ly = y;
                kw(x, y, col, 1f, ref e);
            }
        }
    }
}
