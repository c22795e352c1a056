/*
 * Builds the chapel's Standard-shader materials from pixel data painted away from the main thread.
 * Prewarm starts one background Bake task that fills Layer arrays (albedo, normal and, for glass,
 * emission) through ChapelPaint. Ensure then waits for that task, uploads each layer as a
 * Texture2D and builds the static Material fields, falling back to flat colours when baking threw.
 * Tile later sets each renderer's texture scale, adding a random offset for plaster and stone.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using BepInEx.Logging;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace NorteRix
{
    // Les textures de la chapelle sont peintes pixel par pixel : vitraux, enduit, dallage,
    // boiserie, poutres, ardoises, fer, dorure, tapis et briques percees.
    // Le dessin n'a besoin ni de Unity ni de la carte : on le prepare sur une tache de fond au
    // demarrage, et Ensure() ne monte ensuite que des Texture2D et des Material.
    internal static class ChapelArt
    {
        /// <summary>
        /// Null until Ensure runs; Cloth and Velvet never get a texture, only their flat colour.
        /// </summary>
        internal static Material Flag, Plaster, DarkWood, Wainscot, Beam, Stone, Shingle, BlackWood, Iron, Gold, Cloth, Velvet, Carpet;
        internal static Material[] Glass = new Material[3];
        /// <summary>
        /// Stays empty when baking failed, so callers must cope with zero length; otherwise it
        /// holds one faded material per baked hole layer.
        /// </summary>
        internal static Material[] Holes = new Material[0]; // briques percees, en fondu

        /// <summary>
        /// Set at the start of Ensure even when baking fails; the Flag check beside it is what lets
        /// destroyed materials be rebuilt.
        /// </summary>
        private static bool ready;
        /// <summary>
        /// Assigned only once, so a failed bake stays failed and every later Ensure builds
        /// flat-colour materials.
        /// </summary>
        private static Task<Baked> job;

        /// <summary>
        /// One painted texture set, as row-major arrays of W*H pixels; Emi is filled only for the
        /// stained glass.
        /// </summary>
        private sealed class Layer
        {
            public int W;
            public int H;
            public Color[] Alb;
            public Color[] Nrm;
            public Color[] Emi;
        }

        private sealed class Baked
        {
            public Layer Flag;
            public Layer Plaster;
            public Layer DarkWood;
            public Layer Wainscot;
            public Layer Beam;
            public Layer Stone;
            public Layer Shingle;
            public Layer BlackWood;
            public Layer Iron;
            public Layer Gold;
            public Layer Carpet;
            public Layer[] Glass = new Layer[3];
            public Layer[] Holes = new Layer[4];
        }

        // Le dessin n'a besoin ni de Unity ni de la carte : on le lance au demarrage, sur un autre coeur.
        internal static void Prewarm()
        {
            // Only the first call starts the task; Ensure calls this too, so materials still get
            // built if nobody prewarmed.
            if (job == null)
                job = Task.Run(() => Bake());
        }

        /// <summary>
        /// The painter fills albedo and a height field, and the heights are turned into a normal
        /// map with strength bump.
        /// </summary>
        private static Layer Paint(int w, int h, ChapelPaint.Painter p, float bump)
        {
            var l = new Layer { W = w, H = h, Alb = new Color[w * h] };
            // Heights are only needed to derive the normals and are dropped afterwards.
            var hh = new float[w * h];
            p(w, h, l.Alb, hh);
            l.Nrm = ChapelPaint.Normal(w, h, hh, bump, true);
            return l;
        }

        /// <summary>
        /// Runs on the thread pool, so it must stay on plain Color and float arrays; all Texture2D
        /// and Material work waits for Ensure.
        /// </summary>
        private static Baked Bake()
        {
            var sw = Stopwatch.StartNew();
            var b = new Baked();
            b.Flag = Paint(512, 512, ChapelPaint.Flag, 6f);
            b.Plaster = Paint(512, 512, ChapelPaint.Plaster, 5f);
            b.Wainscot = Paint(256, 256, ChapelPaint.Panel, 8f);
            b.Stone = Paint(256, 256, ChapelPaint.Stone, 6f);
            b.Shingle = Paint(256, 256, ChapelPaint.Shingle, 6f);
            // Trois bois : chene sombre, poutre fumee, bois noir
            b.DarkWood = Paint(256, 512, ChapelPaint.Planks(new Color(0.07f, 0.04f, 0.022f), new Color(0.26f, 0.15f, 0.085f), 4, 1f, false), 5f);
            b.Beam = Paint(256, 512, ChapelPaint.Planks(new Color(0.045f, 0.026f, 0.015f), new Color(0.19f, 0.11f, 0.06f), 2, 9f, false), 5f);
            b.BlackWood = Paint(256, 512, ChapelPaint.Planks(new Color(0.055f, 0.047f, 0.04f), new Color(0.21f, 0.175f, 0.14f), 4, 5f, true), 5f);
            b.Iron = Paint(128, 128, ChapelPaint.Iron, 4f);
            b.Gold = Paint(128, 128, ChapelPaint.Gilt, 3f);
            b.Carpet = Paint(256, 256, ChapelPaint.Carpet, 6f);

            // Glass is built by hand because it needs a third, emission array; v picks one of the
            // three windows.
            for (int v = 0; v < 3; v++)
            {
                var l = new Layer { W = 256, H = 512, Alb = new Color[256 * 512], Emi = new Color[256 * 512] };
                var hh = new float[256 * 512];
                ChapelPaint.Glass(v, 256, 512, l.Alb, hh, l.Emi);
                l.Nrm = ChapelPaint.Normal(256, 512, hh, 6f, false);
                b.Glass[v] = l;
            }
            for (int i = 0; i < b.Holes.Length; i++)
            {
                var l = new Layer { W = 256, H = 256, Alb = new Color[256 * 256] };
                var hh = new float[256 * 256];
                // Hole variants are numbered from 1, so the four layers get 1 to 4.
                ChapelPaint.BrickHole(i + 1, 256, 256, l.Alb, hh);
                l.Nrm = ChapelPaint.Normal(256, 256, hh, 6f, false);
                b.Holes[i] = l;
            }
            Plugin.Log.LogInfo($"Creature : [Chapelle] textures en relief calculees en {sw.ElapsedMilliseconds} ms (tache de fond)");
            return b;
        }

        internal static void Ensure()
        {
            // si les materiaux ont ete detruits entre-temps, on les refait
            if (ready && Flag) return;
            ready = true;
            Baked b = null;
            try
            {
                Prewarm();
                // The log only fires when the main thread is about to block.
                if (!job.IsCompleted)
                    Plugin.Log.LogInfo("Creature : [Chapelle] textures pas encore pretes : on attend la fin du calcul");
                // Result blocks until the bake ends; a faulted task throws here, is caught below,
                // and b stays null.
                b = job.Result;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Creature : [Chapelle] textures en relief impossibles, couleurs unies a la place : " + e);
            }

            var std = Shader.Find("Standard");
            // With b null, each b?. gives a null layer and Mat uses the flat fallback colour
            // instead.
            Flag = Mat(std, b?.Flag, new Color(0.35f, 0.32f, 0.29f), 0.22f);
            Plaster = Mat(std, b?.Plaster, new Color(0.68f, 0.62f, 0.52f), 0.06f);
            DarkWood = Mat(std, b?.DarkWood, new Color(0.18f, 0.105f, 0.06f), 0.30f);
            Wainscot = Mat(std, b?.Wainscot, new Color(0.20f, 0.115f, 0.065f), 0.38f);
            Beam = Mat(std, b?.Beam, new Color(0.12f, 0.07f, 0.04f), 0.20f);
            Stone = Mat(std, b?.Stone, new Color(0.45f, 0.42f, 0.37f), 0.12f);
            Shingle = Mat(std, b?.Shingle, new Color(0.12f, 0.12f, 0.13f), 0.35f);
            BlackWood = Mat(std, b?.BlackWood, new Color(0.09f, 0.075f, 0.065f), 0.18f);
            Iron = Mat(std, b?.Iron, new Color(0.08f, 0.075f, 0.07f), 0.42f, 0.55f);
            Gold = Mat(std, b?.Gold, new Color(0.78f, 0.58f, 0.25f), 0.62f, 0.8f);
            Cloth = Mat(std, null, new Color(0.86f, 0.83f, 0.76f), 0.10f);
            Velvet = Mat(std, null, new Color(0.28f, 0.02f, 0.03f), 0.15f);
            Carpet = Mat(std, b?.Carpet, new Color(0.40f, 0.04f, 0.05f), 0.08f);

            // Hole materials exist only with baked textures; there is no flat fallback for them.
            if (b != null)
            {
                Holes = new Material[b.Holes.Length];
                for (int i = 0; i < Holes.Length; i++)
                {
                    var m = Mat(std, b.Holes[i], Color.white, 0.08f, repeat: false);
                    // _Mode alone doesn't change the Standard shader's blend state, so the blend
                    // factors, depth write, keyword and queue are set here together to get alpha
                    // fading.
                    m.SetFloat("_Mode", 2f); // Fade
                    m.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
                    m.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
                    m.SetInt("_ZWrite", 0);
                    m.EnableKeyword("_ALPHABLEND_ON");
                    m.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Transparent;
                    Holes[i] = m;
                }
            }

            // Verre de couleur : emission pour qu'il brille dans la nef
            for (int i = 0; i < 3; i++)
            {
                var l = b?.Glass[i];
                // The inline array gives the fallback colour per window: blue for 0, amber for 1,
                // red for 2; clamped so the window art isn't tiled.
                var m = Mat(std, l, new[] { new Color(0.20f, 0.25f, 0.60f), new Color(0.85f, 0.65f, 0.20f), new Color(0.60f, 0.10f, 0.08f) }[i], 0.75f, repeat: false);
                m.EnableKeyword("_EMISSION");
                m.globalIlluminationFlags = MaterialGlobalIlluminationFlags.RealtimeEmissive;
                // Without a baked layer there is no main texture either, and the dimmer 0.9
                // emission factor below is used instead of 1.5.
                m.SetTexture("_EmissionMap", l != null ? Tex("CreatureVitrailLueur" + i, l.W, l.H, l.Emi, false, false) : m.mainTexture);
                m.SetColor("_EmissionColor", Color.white * (l != null ? 1.5f : 0.9f));
                Glass[i] = m;
            }
        }

        /// <summary>
        /// With a layer the base colour is white so the texture alone gives the colour; without one
        /// the fallback colour is used and no normal map keyword is enabled.
        /// </summary>
        private static Material Mat(Shader std, Layer l, Color fallback, float gloss, float metal = 0f, float bumpScale = 1f, bool repeat = true)
        {
            var m = new Material(std) { hideFlags = HideFlags.DontSave };
            if (l != null)
            {
                m.color = Color.white;
                m.mainTexture = Tex("CreatureChapelle", l.W, l.H, l.Alb, false, repeat);
                // The normal texture is created linear so its encoded vectors aren't
                // gamma-converted on sampling.
                m.SetTexture("_BumpMap", Tex("CreatureChapelleRelief", l.W, l.H, l.Nrm, true, repeat));
                m.SetFloat("_BumpScale", bumpScale);
                m.EnableKeyword("_NORMALMAP");
            }
            else m.color = fallback;
            m.SetFloat("_Glossiness", gloss);
            m.SetFloat("_Metallic", metal);
            return m;
        }

        // Texture repetee ou bornee au bord ; les mipmaps sont calculees, puis la copie
        // lisible en memoire est liberee.
        private static Texture2D Tex(string name, int w, int h, Color[] px, bool linear, bool repeat)
        {
            var t = new Texture2D(w, h, TextureFormat.RGBA32, true, linear)
            { name = name, hideFlags = HideFlags.DontSave };
            t.wrapMode = repeat ? TextureWrapMode.Repeat : TextureWrapMode.Clamp;
            t.filterMode = FilterMode.Trilinear;
            t.anisoLevel = 8;
            t.SetPixels(px);
            // Apply(true, true) builds the mipmaps and makes the texture unreadable, so SetPixels
            // can't be called on it again.
            t.Apply(true, true);
            return t;
        }

        /// <summary>
        /// Overrides tiling per renderer through a property block, so the shared material isn't
        /// cloned; sx = 4 repeats the texture four times across the UV range.
        /// </summary>
        internal static void Tile(Renderer r, float sx, float sy)
        {
            var mpb = new MaterialPropertyBlock();
            // Read first so other overrides already set on the renderer are kept.
            r.GetPropertyBlock(mpb);
            // Compared against the current static materials, so renderers still using materials
            // from before a rebuild don't get the offset.
            bool decal = r.sharedMaterial == Plaster || r.sharedMaterial == Stone;
            // A random offset in 0..1 on plaster and stone keeps neighbouring surfaces from
            // showing the same patch.
            mpb.SetVector("_MainTex_ST", new Vector4(sx, sy,
                decal ? UnityEngine.Random.value : 0f, decal ? UnityEngine.Random.value : 0f));
            r.SetPropertyBlock(mpb);
        }
    }
}
