using System.Collections.Generic;
using UnityEngine;

namespace NorteRix
{
    /// <summary>
    /// Aura de ranimation : sur chaque corps a ranimer, un faisceau et un cercle vert clair
    /// translucides ; plus la ranimation avance, plus un disque plein ambre s'agrandit.
    ///
    /// Dessine avec le shader interne "Hidden/Internal-Colored" (pas d'eclairage, melange
    /// additif, toujours par-dessus). Construit a la demande et detruit des que le corps
    /// n'est plus a ranimer. Sans ce shader, pas d'aura.
    /// </summary>
    internal class ReviveAura
    {
        private sealed class A
        {
            public GameObject Root;
            public Transform Beam;
            public Transform Ring;
            public Transform Fill;            // disque plein : la jauge
            public Material BeamMat, RingMat, FillMat;
            public Vector3 Pos;
        }

        /// <summary>
        /// Keys are body actors. Any aura whose actor is not in the current list is destroyed at
        /// the end of Update.
        /// </summary>
        private readonly Dictionary<int, A> auras = new Dictionary<int, A>();   // clé : acteur du corps
        private Shader shader;
        private bool searched;

        /// <summary>Détruit toutes les auras.</summary>
        internal void Clear()
        {
            foreach (A a in auras.Values) Destroy(a);
            auras.Clear();
        }

        /// <summary>
        /// Materials are separate assets with HideAndDontSave. Destroying the root does not free
        /// them, so each one is destroyed here.
        /// </summary>
        private static void Destroy(A a)
        {
            if (a.Root) Object.Destroy(a.Root);
            if (a.BeamMat) Object.Destroy(a.BeamMat);
            if (a.RingMat) Object.Destroy(a.RingMat);
            if (a.FillMat) Object.Destroy(a.FillMat);
        }

        /// <summary>Une aura par corps donné ; celles des autres corps sont détruites.</summary>
        internal void Update(List<CreatureManager.Body> bodies, Camera cam)
        {
            // Without a camera nothing runs, including the removal of stale auras.
            if (!cam) return;
            HashSet<int> alive = new HashSet<int>();
            foreach (CreatureManager.Body b in bodies)
            {
                alive.Add(b.Actor);
                if (!auras.TryGetValue(b.Actor, out A a) || !a.Root)
                {
                    a = Build();
                    // Without the shader, every Build returns null, so this frame ends here,
                    // before stale auras are removed.
                    if (a == null) return;
                    auras[b.Actor] = a;
                }
                a.Pos = Ground(b.Pos);
                // Duration has a floor of 0.1 s. For example, 1.5 s of progress out of 3 s gives k
                // = 0.5, so the fill is half the ring's diameter.
                float k = Mathf.Clamp01(b.Progress / Mathf.Max(0.1f, (float)Cfg.ReanimDuree));
                float r = (float)Cfg.ReanimRayon;
                // The cylinder primitive is 1 unit wide and 2 tall, so an X/Z scale of 2r gives
                // radius r, and Y = 0.01 makes it 2 cm thick.
                a.Ring.localScale = new Vector3(r * 2f, 0.010f, r * 2f);
                a.Fill.localScale = new Vector3(r * 2f * k, 0.012f, r * 2f * k);   // la jauge : un disque plein
                a.Fill.gameObject.SetActive(k > 0.01f);
                // The beam's colour shifts toward amber and its alpha goes from 0.16 to 0.22 as k
                // rises.
                a.BeamMat.SetColor("_Color", Color.Lerp(BeamColor,
                    new Color(FillColor.r, FillColor.g, FillColor.b, 0.22f), k));   // le faisceau prend la teinte de la jauge

                // au-dela de la distance d'affichage, l'aura est rapprochee de la camera
                // et reduite d'autant.
                Vector3 ex = cam.transform.position;
                float dist = Vector3.Distance(ex, a.Pos);
                // Past 80 % of the far plane (at least 5 m), the aura is moved closer and shrunk
                // by the same factor, so it keeps its apparent size and is not clipped. For
                // example, with a far plane of 100 and a body 160 m away, f = 0.5: the aura is
                // placed 80 m out at half scale.
                float cull = Mathf.Max(5f, cam.farClipPlane * 0.8f);
                if (dist > cull)
                {
                    float f = cull / dist;
                    a.Root.transform.position = ex + (a.Pos - ex) * f;
                    a.Root.transform.localScale = Vector3.one * f;
                }
                else
                {
                    a.Root.transform.position = a.Pos;
                    a.Root.transform.localScale = Vector3.one;
                }
            }
            // Keys are collected first, because removing from a dictionary while enumerating it
            // throws.
            List<int> gone = null;
            foreach (var kv in auras)
                if (!alive.Contains(kv.Key))
                    (gone ?? (gone = new List<int>())).Add(kv.Key);
            if (gone != null)
                foreach (int k in gone) { Destroy(auras[k]); auras.Remove(k); }
        }

        /// <summary>
        /// Le sol sous le corps (rayon depuis un peu au-dessus), sinon le point donné.
        /// </summary>
        private static Vector3 Ground(Vector3 p)
        {
            // The ray starts 0.3 m above the point and reaches 3 m down. A hit point is lifted by
            // 3 cm.
            if (Physics.Raycast(p + Vector3.up * 0.3f, Vector3.down, out RaycastHit h, 3f,
                LayerMask.GetMask("Default"), QueryTriggerInteraction.Ignore))
                return h.point + Vector3.up * 0.03f;
            return p;
        }

        // ------------------------------------------------------------ construction

        private static readonly Color BeamColor = new Color(0.35f, 1f, 0.75f, 0.16f);   // vert clair : le soin
        private static readonly Color RingColor = new Color(0.35f, 1f, 0.75f, 0.22f);
        private static readonly Color FillColor = new Color(1f, 0.85f, 0.35f, 0.45f);   // le progrès : ambré

        private A Build()
        {
            // The lookup happens once, so a missing shader is logged only once and never searched
            // again.
            if (!searched)
            {
                searched = true;
                shader = Shader.Find("Hidden/Internal-Colored");
                if (!shader)
                    Plugin.Log.LogWarning("Creature : shader introuvable, pas d'aura de ranimation.");
            }
            if (!shader) return null;

            A a = new A { Root = new GameObject("CreatureReviveAura") };
            a.BeamMat = Mat(BeamColor);
            a.RingMat = Mat(RingColor);
            a.FillMat = Mat(FillColor);
            a.Beam = Part(a.Root.transform, a.BeamMat, new Vector3(0f, 3f, 0f), new Vector3(0.45f, 3f, 0.45f));   // 6 m de haut : se lit par-dessus les obstacles
            a.Ring = Part(a.Root.transform, a.RingMat, Vector3.zero, Vector3.one);
            a.Fill = Part(a.Root.transform, a.FillMat, new Vector3(0f, 0.005f, 0f), Vector3.one);   // posé juste au-dessus du cercle
            return a;
        }

        private Material Mat(Color c)
        {
            Material m = new Material(shader);
            m.hideFlags = HideFlags.HideAndDontSave;
            m.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
            m.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.One);          // additif
            m.SetInt("_Cull", (int)UnityEngine.Rendering.CullMode.Off);           // visible des deux faces
            m.SetInt("_ZWrite", 0);
            // Always passing the depth test and drawing in queue 4000 (overlay) makes the aura
            // show through walls.
            m.SetInt("_ZTest", (int)UnityEngine.Rendering.CompareFunction.Always);
            m.renderQueue = 4000;                        // après tout le solide
            m.SetColor("_Color", c);
            return m;
        }

        private static Transform Part(Transform parent, Material mat, Vector3 localPos, Vector3 scale)
        {
            GameObject o = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            Collider col = o.GetComponent<Collider>();
            // Destroy takes effect at the end of the frame. Until then, the collider still exists.
            if (col) Object.Destroy(col);                // décor : pas une cible
            o.name = "Aura";
            o.layer = LayerMask.NameToLayer("Default");
            o.transform.SetParent(parent, false);
            o.transform.localPosition = localPos;
            o.transform.localScale = scale;
            MeshRenderer mr = o.GetComponent<MeshRenderer>();
            mr.sharedMaterial = mat;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = false;
            return o.transform;
        }
    }
}
