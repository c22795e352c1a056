using System.Collections.Generic;
using UnityEngine;

namespace NorteRix
{
    /// <summary>
    /// Les ecrans poses par le bucher a la place de l'extracteur (Pyre.MakeMonitor) : un visage
    /// en gros pixels, dessine dans la texture du materiau de l'ecran. Il cligne, suit du regard
    /// le joueur qui s'approche, et leve le pouce quand une poupee brule pres de lui
    /// (<see cref="Approve"/>). La lumiere de l'ecran et le voyant suivent l'image.
    /// Tout est local : chaque machine anime ses propres ecrans.
    /// </summary>
    internal static class ExtractorFace
    {
        internal sealed class Screen
        {
            public Transform T;      // le quad de l'ecran (visible de son cote -Z)
            public Material M;       // materiau cree par NewScreenMaterial
            public Light L;          // lueur de l'ecran devant la tete
            public Material Led;     // voyant rouge sous l'ecran

            internal Texture2D Tex;
            internal Color32[] Px;
            internal float ApproveAt = -100f;
            internal float NextDraw, BlinkAt, Seed;
        }

        /// <summary>Cote de l'image en pixels : gros pixels, filtrage au plus proche.</summary>
        const int N = 48;
        /// <summary>Duree de l'approbation : eclair, pouce leve, puis sourire.</summary>
        const float ApproveLen = 3.6f;

        // palette (0xRRGGBB), celle des ecrans du mod
        const uint Bg = 0x070B0D, Frame = 0x1A2328, Face = 0xDDE6E8, Pupil = 0x0C1214, Dim = 0x3A4A52;
        const uint Green = 0x5DFF8A, GreenDark = 0x1E6B3A;
        static readonly Color LightIdle = new Color(0.85f, 0.85f, 0.82f);
        static readonly Color LightOk = new Color(0.45f, 1f, 0.6f);
        static readonly Color LedRed = new Color(1f, 0.12f, 0.08f);
        static readonly Color LedGreen = new Color(0.2f, 1f, 0.35f);

        // le pouce leve, 16 x 16 : '#' la main, '-' les plis des doigts
        static readonly string[] Thumb =
        {
            "................",
            "......##........",
            ".....###........",
            ".....###........",
            "....###.........",
            "....###.........",
            "...##########...",
            "##.###########..",
            "##.#####------..",
            "##.###########..",
            "##.#####------..",
            "##.###########..",
            "##.#####------..",
            "##.##########...",
            "##..#########...",
            "................",
        };

        static readonly List<Screen> screens = new List<Screen>();
        static Shader shader;

        /// <summary>
        /// Materiau neuf avec sa propre texture : l'image sert de couleur et d'emission, pour
        /// que l'ecran luise dans le noir. Il commence eteint.
        /// </summary>
        internal static Material NewScreenMaterial()
        {
            var tex = new Texture2D(N, N, TextureFormat.RGBA32, false)
            {
                name = "CreatureEcranBucher",
                hideFlags = HideFlags.DontSave,
                filterMode = FilterMode.Point,
                wrapMode = TextureWrapMode.Clamp,
            };
            var px = new Color32[N * N];
            for (int i = 0; i < px.Length; i++) px[i] = new Color32(0, 0, 0, 255);
            tex.SetPixels32(px);
            tex.Apply(false);
            if (!shader) shader = Shader.Find("Standard") ?? Shader.Find("Unlit/Texture");
            var m = new Material(shader) { hideFlags = HideFlags.DontSave, mainTexture = tex, color = new Color(0.3f, 0.3f, 0.3f) };
            // une vitre : lisse, pas metallique
            m.SetFloat("_Glossiness", 0.85f);
            m.SetFloat("_Metallic", 0f);
            m.EnableKeyword("_EMISSION");
            m.SetTexture("_EmissionMap", tex);
            m.SetColor("_EmissionColor", Color.white);
            m.globalIlluminationFlags = MaterialGlobalIlluminationFlags.None;
            return m;
        }

        internal static void Register(Screen s)
        {
            if (s == null || screens.Contains(s)) return;
            s.Tex = s.M ? s.M.mainTexture as Texture2D : null;
            s.Px = new Color32[N * N];
            s.Seed = Random.Range(0f, 100f);
            s.BlinkAt = Time.time + Random.Range(1f, 4f);
            s.NextDraw = 0f;
            screens.Add(s);
        }

        /// <summary>Retire l'ecran et libere sa texture et son materiau (les objets partent avec le bucher).</summary>
        internal static void Unregister(Screen s)
        {
            if (s == null) return;
            screens.Remove(s);
            if (s.Tex) Object.Destroy(s.Tex);
            if (s.M) Object.Destroy(s.M);
            s.Tex = null; s.M = null;
        }

        internal static void Approve(Screen s)
        {
            if (s == null) return;
            s.ApproveAt = Time.time;
            s.NextDraw = 0f;
        }

        /// <summary>Chaque LateUpdate : image (12 par seconde, a portee de vue), lumiere, voyant.</summary>
        internal static void Update(CreatureManager m)
        {
            if (screens.Count == 0) return;
            float now = Time.time;
            var cam = Camera.main;
            Vector3 eye = cam ? cam.transform.position : Vector3.zero;
            for (int i = screens.Count - 1; i >= 0; i--)
            {
                var s = screens[i];
                // detruit sans passer par Unregister (changement de scene)
                if (s == null || !s.T) { screens.RemoveAt(i); continue; }
                float since = now - s.ApproveAt;
                bool ok = since >= 0f && since < ApproveLen;

                if (s.L)
                {
                    // la lueur suit l'image : un eclair a l'approbation, un leger grouillement sinon
                    float flick = 0.92f + 0.08f * Mathf.PerlinNoise(now * 7f, s.Seed);
                    float flash = ok && since < 0.25f ? 2.2f : ok ? 1.5f : 1f;
                    s.L.intensity = 0.35f * flick * flash;
                    s.L.color = ok ? LightOk : LightIdle;
                }
                if (s.Led)
                {
                    // rouge qui bat toutes les 1.6 s ; vert fixe pendant l'approbation
                    bool on = (now + s.Seed) % 1.6f < 0.2f;
                    s.Led.SetColor("_EmissionColor", ok ? LedGreen * 1.5f : LedRed * (on ? 1.2f : 0.15f));
                }

                if (now < s.NextDraw || !s.Tex) continue;
                s.NextDraw = now + 1f / 12f;
                if (cam && (eye - s.T.position).sqrMagnitude > 30f * 30f) continue;
                Draw(s, now, since, ok, cam ? eye : (Vector3?)null);
            }
        }

        // ------------------------------------------------------------------ dessin

        static void Draw(Screen s, float now, float since, bool ok, Vector3? eye)
        {
            var px = s.Px;
            Fill(px, 0, 0, N, N, Bg);
            if (ok && since < 0.2f)
            {
                // eclair vert plein ecran
                Fill(px, 0, 0, N, N, GreenDark);
            }
            else if (ok && since < 2.5f)
            {
                // pouce leve, qui rebondit
                int bob = Mathf.RoundToInt(Mathf.Abs(Mathf.Sin((since - 0.2f) * 7f)) * -3f * Mathf.Clamp01(1.6f - since));
                DrawThumb(px, (N - 32) / 2, (N - 32) / 2 + bob + 1, 2);
            }
            else if (ok) Happy(px);
            else Idle(s, px, now, eye);

            Border(px);
            Scanlines(px, now, s.Seed);
            s.Tex.SetPixels32(px);
            s.Tex.Apply(false);
        }

        /// <summary>Visage au repos : les yeux suivent la camera, clignent de temps en temps.</summary>
        static void Idle(Screen s, Color32[] px, float now, Vector3? eye)
        {
            // regard : vers la camera si elle est devant l'ecran, sinon il erre
            float lx = Mathf.PerlinNoise(now * 0.3f, s.Seed) * 2f - 1f;
            float ly = Mathf.PerlinNoise(s.Seed, now * 0.25f) * 2f - 1f;
            if (eye.HasValue)
            {
                Vector3 d = eye.Value - s.T.position;
                float fz = Vector3.Dot(d, -s.T.forward);
                if (fz > 0.2f && d.sqrMagnitude < 12f * 12f)
                {
                    lx = Mathf.Clamp(Vector3.Dot(d, s.T.right) / fz * 1.5f, -1f, 1f);
                    ly = Mathf.Clamp(Vector3.Dot(d, s.T.up) / fz * 1.5f, -1f, 1f);
                }
            }
            if (now > s.BlinkAt + 0.15f) s.BlinkAt = now + Random.Range(2.5f, 6f);
            bool blink = now >= s.BlinkAt;

            int ox = Mathf.RoundToInt(lx * 2f), oy = Mathf.RoundToInt(-ly * 2f);
            foreach (int cx in new[] { 15, 32 })
            {
                if (blink) { Fill(px, cx - 4, 19, 9, 2, Face); continue; }
                // oeil ovale, pupille carree
                Fill(px, cx - 3, 13, 7, 13, Face);
                Fill(px, cx - 4, 15, 9, 9, Face);
                Fill(px, cx - 1 + ox, 18 + oy, 3, 4, Pupil);
            }
            // bouche : un trait, qui tremble un peu
            int wob = Mathf.PerlinNoise(now * 2f, s.Seed + 5f) > 0.7f ? 1 : 0;
            Fill(px, 17, 34, 14, 2, Face);
            Fill(px, 17, 34 - wob, 3, 1, wob > 0 ? Face : Bg);
        }

        /// <summary>Fin de l'approbation : yeux plisses et grand sourire.</summary>
        static void Happy(Color32[] px)
        {
            foreach (int cx in new[] { 15, 32 })
                for (int k = -4; k <= 4; k++)
                    Fill(px, cx + k, 17 + Mathf.Abs(k) / 2, 1, 2, Face);
            for (int x = 14; x <= 33; x++)
            {
                float t = (x - 23.5f) / 9.5f;
                // y descend vers le bas de l'image : le milieu plus bas, un sourire
                int y = 32 + Mathf.RoundToInt((1f - t * t) * 5f);
                Fill(px, x, y, 1, 2, Face);
            }
        }

        static void DrawThumb(Color32[] px, int x0, int y0, int k)
        {
            for (int j = 0; j < 16; j++)
                for (int i = 0; i < 16; i++)
                {
                    char c = Thumb[j][i];
                    if (c == '.') continue;
                    bool edge = c == '#' && (i == 0 || j == 0 || i == 15 || j == 15
                        || Thumb[j][i - 1] == '.' || Thumb[j][i + 1] == '.' || Thumb[j - 1][i] == '.' || Thumb[j + 1][i] == '.');
                    Fill(px, x0 + i * k, y0 + j * k, k, k, c == '-' || edge ? GreenDark : Green);
                }
        }

        static void Border(Color32[] px)
        {
            Fill(px, 0, 0, N, 1, Frame); Fill(px, 0, N - 1, N, 1, Frame);
            Fill(px, 0, 0, 1, N, Frame); Fill(px, N - 1, 0, 1, N, Frame);
            // coins arrondis du tube
            foreach (int x in new[] { 1, N - 2 })
                foreach (int y in new[] { 1, N - 2 }) Fill(px, x, y, 1, 1, Frame);
        }

        /// <summary>Une ligne sur deux plus sombre, et une bande claire qui descend lentement.</summary>
        static void Scanlines(Color32[] px, float now, float seed)
        {
            int band = (int)((now * 9f + seed * 7f) % (N + 12)) - 6;
            for (int y = 0; y < N; y++)
            {
                float k = (y & 1) == 0 ? 1f : 0.78f;
                if (Mathf.Abs(y - band) < 3) k *= 1.18f;
                int row = (N - 1 - y) * N;
                for (int x = 0; x < N; x++)
                {
                    var c = px[row + x];
                    px[row + x] = new Color32((byte)Mathf.Min(255f, c.r * k), (byte)Mathf.Min(255f, c.g * k), (byte)Mathf.Min(255f, c.b * k), 255);
                }
            }
        }

        /// <summary>Rectangle en coordonnees d'ecran (y vers le bas), borne a l'image.</summary>
        static void Fill(Color32[] px, int x, int y, int w, int h, uint c)
        {
            var col = new Color32((byte)(c >> 16), (byte)(c >> 8), (byte)c, 255);
            for (int j = Mathf.Max(0, y); j < Mathf.Min(N, y + h); j++)
            {
                // la ligne 0 d'une texture Unity est en bas
                int row = (N - 1 - j) * N;
                for (int i = Mathf.Max(0, x); i < Mathf.Min(N, x + w); i++) px[row + i] = col;
            }
        }

        // ------------------------------------------------------------------ test

        static Screen First()
        {
            foreach (var s in screens) if (s != null && s.T) return s;
            return null;
        }

        /// <summary>Bouton du menu de test : le premier ecran leve le pouce.</summary>
        internal static string DebugApprove()
        {
            var s = First();
            if (s == null) return "aucun ecran de bucher";
            Approve(s);
            return "pouce leve sur l'ecran du bucher (" + screens.Count + " ecran(s))";
        }

        /// <summary>
        /// Un point au sol a 1.4 m devant le premier ecran, et le centre de l'ecran a regarder.
        /// Faux sans ecran.
        /// </summary>
        internal static bool DebugView(out Vector3 pos, out Vector3 look)
        {
            pos = look = Vector3.zero;
            var s = First();
            if (s == null) return false;
            look = s.T.position;
            // l'image se voit du cote -Z du quad
            Vector3 front = -s.T.forward; front.y = 0f;
            front = front.sqrMagnitude > 1e-4f ? front.normalized : Vector3.forward;
            // le pied de l'ecran est la racine, deux niveaux au-dessus (tete, pied)
            Transform foot = s.T.parent ? s.T.parent.parent : null;
            float floor = foot ? foot.position.y : look.y - 2f;
            pos = look + front * 1.4f;
            pos.y = floor + 0.05f;
            return true;
        }
    }
}
