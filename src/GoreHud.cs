using UnityEngine;

namespace NorteRix
{
    /// <summary>
    /// Surcouche gore du joueur local : l'eclair d'une morsure de poupee (rouge sang si elle
    /// saigne, bourre pale sinon) et la pulsation "il t'a vu" d'un oeil des murs.
    /// Dessinee dans OnGUI apres le HUD, seulement tant qu'un effet vit.
    /// </summary>
    internal static class GoreHud
    {
        // Durees des deux effets (temps non mis a l'echelle).
        private const float BiteDur = 1.1f, SeenDur = 1.6f;

        private static float biteAt = -99f, seenAt = -99f;
        private static bool biteBloody;
        private static Texture2D white, edges;

        /// <summary>Le joueur local vient d'etre mordu par une poupee.</summary>
        internal static void Bite(bool bloody)
        {
            biteAt = Time.unscaledTime;
            biteBloody = bloody;
        }

        /// <summary>Le joueur local a fixe un oeil des murs : il l'a vu.</summary>
        internal static void Seen()
        {
            seenAt = Time.unscaledTime;
        }

        /// <summary>Efface les deux effets (fin de manche, nettoyage du gore).</summary>
        internal static void Clear()
        {
            biteAt = -99f;
            seenAt = -99f;
            biteBloody = false;
        }

        internal static void Draw(CreatureManager m)
        {
            // Un seul dessin par image, et rien hors manche.
            if (Event.current == null || Event.current.type != EventType.Repaint || m == null || !m.Active) return;
            float now = Time.unscaledTime;
            float bite = now - biteAt, seen = now - seenAt;
            bool biting = bite >= 0f && bite < BiteDur;
            bool seeing = seen >= 0f && seen < SeenDur;
            if (!biting && !seeing) return;
            Init();
            var full = new Rect(0f, 0f, Screen.width, Screen.height);

            if (seeing)
            {
                // Deux battements sourds qui s'eteignent : bords rouge sombre.
                float fade = 1f - seen / SeenDur;
                float beat = 0.55f + 0.45f * Mathf.Cos(seen * Mathf.PI * 2f / 0.8f);
                Tint(full, edges, new Color(0.35f, 0f, 0.03f, 0.8f * fade * beat));
                Tint(full, white, new Color(0.25f, 0f, 0.02f, 0.12f * fade * beat));
            }

            if (biting)
            {
                // Eclair plein ecran qui retombe, encore net 0.3 s apres (environ 0.32), et des
                // bords plus denses qui durent un peu plus.
                float k = 1f - bite / BiteDur;
                float flash = 0.55f * Mathf.Pow(k, 1.5f);
                Color c = biteBloody ? new Color(0.6f, 0.02f, 0.03f) : new Color(0.93f, 0.89f, 0.8f);
                Tint(full, white, new Color(c.r, c.g, c.b, flash));
                Color rim = biteBloody ? new Color(0.4f, 0f, 0.02f) : new Color(0.75f, 0.7f, 0.6f);
                Tint(full, edges, new Color(rim.r, rim.g, rim.b, 0.9f * k));
            }
            GUI.color = Color.white;
        }

        private static void Tint(Rect r, Texture t, Color c)
        {
            GUI.color = c;
            GUI.DrawTexture(r, t);
        }

        // Textures : blanc uni et bords fondus (centre transparent).
        private static void Init()
        {
            if (!white)
            {
                white = new Texture2D(1, 1, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave };
                white.SetPixel(0, 0, Color.white);
                white.Apply();
            }
            if (!edges)
            {
                const int n = 64;
                edges = new Texture2D(n, n, TextureFormat.RGBA32, false)
                { hideFlags = HideFlags.HideAndDontSave, wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
                var px = new Color32[n * n];
                for (int y = 0; y < n; y++)
                    for (int x = 0; x < n; x++)
                    {
                        // 0 au centre, environ 1 au milieu des bords, 1.4 aux coins.
                        float nx = (x + 0.5f) / n * 2f - 1f, ny = (y + 0.5f) / n * 2f - 1f;
                        float d = Mathf.Sqrt(nx * nx + ny * ny);
                        float a = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((d - 0.45f) / 0.85f));
                        px[y * n + x] = new Color32(255, 255, 255, (byte)(a * 255f));
                    }
                edges.SetPixels32(px);
                edges.Apply(false, true);
            }
        }
    }
}
