using UnityEngine;

namespace NorteRix
{
    /// <summary>
    /// Un oeil en pixels pour le HUD (essaim de la concentration) : sa taille, ses pixels
    /// (W x H, redessines par Hud.PaintEye) et la texture ou ils sont envoyes.
    /// </summary>
    internal sealed class PixEye
    {
        internal readonly int W, H;
        /// <summary>Graine de l'oeil (tirage propre a chaque oeil de l'essaim).</summary>
        internal readonly int Seed;
        /// <summary>Creee au premier dessin, texture point par point.</summary>
        internal Texture2D Tex;
        /// <summary>W x H pixels, rangee du bas en premier (ordre de SetPixels32).</summary>
        internal readonly Color32[] Px;

        internal PixEye(int w, int h, int seed)
        {
            W = Mathf.Max(1, w);
            H = Mathf.Max(1, h);
            Seed = seed;
            Px = new Color32[W * H];
        }
    }
}
