using System;
using System.Collections.Generic;
using UnityEngine;

namespace NorteRix;

// Fantomes temporaires d'un objet.
//
// Un fantome est une copie jetable du modele de l'objet (via Instantiate)
// dont on a retire tout ce qui agit ou reagit :
//   - les joints ;                     - les MonoBehaviours ;
//   - les colliders ;                  - les rigidbodies ;
//   - les animateurs ;                 - les sources audio ;
//   - les lumieres et particules.
// Il est rendu en translucide par-dessus la scene, puis disparait.
// La duree et l'opacite arrivent par lifeOf/maxAlpha.
internal class GhostManager
{
    /// <summary>
    /// SrcT and GhostT, like SrcR and GhostR, are paired by index.
    /// </summary>
    private class Ghost
    {
        public GameObject Go;           // copie
        public GameObject Src;          // objet d'origine
        public Transform[] SrcT, GhostT;
        public Renderer[] SrcR, GhostR;
        public Material Mat;            // materiau translucide partage
        public Vector3 Pos;             // position capturee
        public Vector3 BaseScale;       // echelle monde de l'objet d'origine
        public float T0;                // debut de vie du fantome
        public bool Shown;              // visible pendant ce frame
        public int Layer = -1;          // couche appliquee aux fils (contour)
    }

    private readonly Dictionary<int, Ghost> ghosts = new Dictionary<int, Ghost>();

    private Shader shader;
    private bool shaderSearched;
    private bool zTestAlways;              // shader avec test d'occlusion desactive
    private readonly Color Tint;           // teinte
    private readonly Func<float> lifeOf;   // duree de vie, voir le constructeur
    private readonly float maxAlpha;       // opacite maximale
    private readonly Func<bool> outlineOf; // contour actif

    private bool Outline => outlineOf != null && outlineOf();

    public GhostManager()
        : this(new Color(0.55f, 0.9f, 1f),                     // teinte d'origine
               () => (float)Cfg.DureeFantome,                 // duree de vie
               0.55f)                                         // opacite d'origine
    {
    }

    /// <summary>
    /// With outline null, outline mode is always off.
    /// </summary>
    internal GhostManager(Color tint, Func<float> life, float alpha = 0.55f,
                          Func<bool> outline = null)
    {
        Tint = tint;
        lifeOf = life;
        maxAlpha = alpha;
        outlineOf = outline;
    }

    // Nombre de fantomes.
    internal int Count => ghosts.Count;

    internal bool Has(int id) => ghosts.ContainsKey(id);

    // Identifiants des fantomes actifs (copie de la liste).
    internal IEnumerable<int> Ids()
    {
        // A copy is returned so callers can call Remove while iterating over it.
        return new List<int>(ghosts.Keys);
    }

    // Retire un fantome immediatement, sans fondu.
    internal void Remove(int id)
    {
        if (!ghosts.TryGetValue(id, out var g))
        {
            return;
        }

        Destroy(g);
        ghosts.Remove(id);
    }

    internal void Clear()
    {
        foreach (var g in ghosts.Values)
        {
            Destroy(g);
        }

        ghosts.Clear();
    }

    private static void Destroy(Ghost g)
    {
        if (g.Go)
        {
            UnityEngine.Object.Destroy(g.Go);
        }

        if (g.Mat)
        {
            UnityEngine.Object.Destroy(g.Mat);
        }
    }

    // Capture ou rafraichit le fantome de l'objet src.
    // enabledOf donne l'etat d'activation de chaque renderer a reprendre.
    // at, s'il est donne, remplace la position capturee.
    internal void Capture(int id, GameObject src, Func<Renderer, bool> enabledOf, Vector3? at = null)
    {
        // An inactive or destroyed source leaves any existing ghost as it is.
        if (!src || !src.activeInHierarchy)
        {
            return;
        }

        if (!FindShader())
        {
            return;
        }

        // Une copie dont l'original a change de forme n'est plus valable.
        ghosts.TryGetValue(id, out var old);

        // The ghost is rebuilt when the copy was destroyed elsewhere, when the id now points to
        // another object, or when the hierarchy changed.
        if (old != null
            && (!old.Go || old.Src != src || !SameHierarchy(old)))
        {
            Destroy(old);
            ghosts.Remove(id);
            old = null;
        }

        try
        {
            // This is read before Snapshot, which activates the copy.
            var wasShown = old != null && old.Go && old.Go.activeSelf;

            if (old == null)
            {
                old = Build(src);

                if (old == null)
                {
                    return;
                }

                ghosts[id] = old;
            }

            Snapshot(old, enabledOf);

            // Un fantome encore affiche saute le debut de son fondu d'apparition.
            if (wasShown)
            {
                // Moving T0 back by 0.15 s, the same span as the fade-in in Update, makes the
                // fade-in factor start at 1.
                old.T0 = Time.time - 0.15f;
            }

            if (at.HasValue)
            {
                old.Pos = at.Value;
                old.Go.transform.position = at.Value;
            }
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning("Creature : fantome impossible a creer (" + ex.Message + ")");

            if (old != null)
            {
                Destroy(old);
                ghosts.Remove(id);
            }
        }
    }

    // Une copie ne tient que si les objets de l'original, adresses par index
    // dans la hierarchie, existent encore et sont toujours aussi nombreux.
    private static bool SameHierarchy(Ghost g)
    {
        // SrcT[0] is the source root.
        if (g.SrcT.Length == 0 || !g.SrcT[0])
        {
            return false;
        }

        foreach (var t in g.SrcT)
        {
            if (!t)
            {
                return false;
            }
        }

        // A child that was added or removed changes the count and invalidates the index pairing.
        return g.Src.GetComponentsInChildren<Transform>(true).Length == g.SrcT.Length;
    }

    private Ghost Build(GameObject src)
    {
        // La copie nait dans un conteneur desactive : ses composants ne
        // s'eveillent pas avant d'avoir ete retires.
        var holder = new GameObject("CreatureGhostHolder");
        holder.SetActive(false);

        var go = UnityEngine.Object.Instantiate(src, holder.transform);
        var ghost = new Ghost
        {
            Src = src,
            SrcT = src.GetComponentsInChildren<Transform>(true),
            GhostT = go.GetComponentsInChildren<Transform>(true),
            SrcR = src.GetComponentsInChildren<Renderer>(true),
            GhostR = go.GetComponentsInChildren<Renderer>(true),
        };
        // Snapshot pairs source and copy entries by index, so both arrays must have the same
        // length.
        if (ghost.SrcT.Length != ghost.GhostT.Length
            || ghost.SrcR.Length != ghost.GhostR.Length)
        {
            // Le decoupage ci-dessous est indexe par hierarchie : une difference
            // de nombre signifie un original exotique, on n'essaie meme pas.
            UnityEngine.Object.Destroy(holder);
            return null;
        }

        // Plusieurs passages, un composant pouvant en retenir un autre.
        for (var pass = 0; pass < 4; pass++)
        {
            // Joints are removed first because they depend on a Rigidbody. Unity refuses to remove
            // a component that another component requires, which is why the passes are repeated.
            foreach (var j in go.GetComponentsInChildren<Joint>(true))
            {
                // DestroyImmediate is used so the removed components are gone before the copy is
                // activated, and no later lookup returns them.
                UnityEngine.Object.DestroyImmediate(j);
            }

            foreach (var b in go.GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (!b)
                {
                    continue;
                }

                UnityEngine.Object.DestroyImmediate(b);
            }

            foreach (var c in go.GetComponentsInChildren<Collider>(true))
            {
                UnityEngine.Object.DestroyImmediate(c);
            }

            foreach (var r in go.GetComponentsInChildren<Rigidbody>(true))
            {
                UnityEngine.Object.DestroyImmediate(r);
            }

            foreach (var a in go.GetComponentsInChildren<Animator>(true))
            {
                UnityEngine.Object.DestroyImmediate(a);
            }

            foreach (var s in go.GetComponentsInChildren<AudioSource>(true))
            {
                UnityEngine.Object.DestroyImmediate(s);
            }

            foreach (var l in go.GetComponentsInChildren<Light>(true))
            {
                UnityEngine.Object.DestroyImmediate(l);
            }

            foreach (var p in go.GetComponentsInChildren<ParticleSystem>(true))
            {
                UnityEngine.Object.DestroyImmediate(p);
            }
        }

        ghost.Mat = new Material(shader)
        {
            hideFlags = HideFlags.HideAndDontSave,
        };

        ghost.Mat.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
        ghost.Mat.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.One); // additif
        ghost.Mat.SetInt("_Cull", (int)UnityEngine.Rendering.CullMode.Back);
        ghost.Mat.SetInt("_ZWrite", 0);
        ghost.Mat.SetInt("_ZTest", (int)UnityEngine.Rendering.CompareFunction.Always);
        // Queue 4000 draws after opaque and transparent geometry. Together with ZTest Always and
        // no depth write, the copy shows over walls.
        ghost.Mat.renderQueue = 4000;

        // Couche Default pour toute la copie.
        var defaultLayer = LayerMask.NameToLayer("Default");

        foreach (var t in ghost.GhostT)
        {
            t.gameObject.layer = defaultLayer;
        }

        foreach (var r in ghost.GhostR)
        {
            if (!r)
            {
                continue;
            }

            // There is at least one slot, so a renderer with no materials still draws. All slots
            // share Mat, so one SetColor tints the whole copy.
            var mats = new Material[Mathf.Max(1, r.sharedMaterials.Length)];

            for (var i = 0; i < mats.Length; i++)
            {
                mats[i] = ghost.Mat;
            }

            r.sharedMaterials = mats;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;

            if (r is SkinnedMeshRenderer sk)
            {
                // Bounds are recomputed each frame so the copy is not culled on stale bounds.
                sk.updateWhenOffscreen = true;
            }
        }

        // Passing true keeps the world pose when the copy is taken out of the holder.
        go.transform.SetParent(null, true);
        go.name = "CreatureGhost";
        UnityEngine.Object.Destroy(holder);

        ghost.Go = go;
        return ghost;
    }

    private static void Snapshot(Ghost g, Func<Renderer, bool> enabledOf)
    {
        var t = g.Src.transform;

        g.Go.transform.SetPositionAndRotation(t.position, t.rotation);
        // The copy has no parent here, so the source's world scale can be set as its local scale.
        g.Go.transform.localScale = t.lossyScale;

        // Index 0 is the root, which was set from its world pose above.
        for (var i = 1; i < g.SrcT.Length; i++)
        {
            var st = g.SrcT[i];
            var gt = g.GhostT[i];

            if (!st || !gt)
            {
                continue;
            }

            gt.localPosition = st.localPosition;
            gt.localRotation = st.localRotation;
            gt.localScale = st.localScale;

            if (gt.gameObject.activeSelf != st.gameObject.activeSelf)
            {
                gt.gameObject.SetActive(st.gameObject.activeSelf);
            }
        }

        for (var i = 0; i < g.SrcR.Length; i++)
        {
            if (g.SrcR[i] && g.GhostR[i])
            {
                // When enabledOf is null, the source renderer's own enabled flag is used.
                g.GhostR[i].enabled = enabledOf != null ? enabledOf(g.SrcR[i]) : g.SrcR[i].enabled;
            }
        }

        g.Pos = t.position;
        g.BaseScale = t.lossyScale;
        g.T0 = Time.time;

        if (!g.Go.activeSelf)
        {
            g.Go.SetActive(true);
        }
    }

    // seenForReal dit si l'objet reel est percu a l'instant : son fantome
    // est alors ecourte.
    internal void Update(Camera cam, bool visible, Func<int, bool> seenForReal = null)
    {
        if (ghosts.Count == 0)
        {
            return;
        }

        // The floor of 0.5 s keeps the age division away from zero or negative lifetimes.
        var life = Mathf.Max(0.5f, lifeOf());
        var now = Time.time;
        var outline = Outline;
        // Couche de rendu des fantomes : celle du contour s'il est actif.
        var defaultLayer = LayerMask.NameToLayer("Default");
        var layer = outline ? OutlineLayer() : defaultLayer;
        // Expired ids are removed after the loop, because the dictionary cannot change while it is
        // being enumerated.
        List<int> expired = null;

        foreach (var kv in ghosts)
        {
            var g = kv.Value;
            var age = (now - g.T0) / life; // 0..1

            if (!g.Go || age >= 1f)
            {
                (expired ??= new List<int>()).Add(kv.Key);
                continue;
            }

            // Objet reel de nouveau percu : le fondu est ecourte.
            if (seenForReal != null
                && now - g.T0 > 0.2f
                && seenForReal(kv.Key))
            {
                // T0 is pulled back so that age becomes at least 0.85, which leaves 15% of the
                // life. With a life of 4 s, that is 0.6 s. Min keeps a ghost that is already older
                // from being pushed back.
                g.T0 = Mathf.Min(g.T0, now - life * 0.85f);
                age = (now - g.T0) / life;

                if (age >= 1f)
                {
                    (expired ??= new List<int>()).Add(kv.Key);
                    continue;
                }
            }

            var shown = visible && cam;

            if (g.Go.activeSelf != shown)
            {
                g.Go.SetActive(shown);
            }

            g.Shown = shown;

            if (!shown)
            {
                continue;
            }

            // Layer starts at -1, so the first shown frame always applies the layer.
            if (g.Layer != layer)
            {
                g.Layer = layer;

                foreach (var t in g.GhostT)
                {
                    if (t)
                    {
                        t.gameObject.layer = layer;
                    }
                }
            }

            // Fondu d'apparition puis de disparition.
            var alpha = Mathf.Lerp(maxAlpha, 0f, age * age)
                        * Mathf.Clamp01((now - g.T0) / 0.15f);

            if (outline)
            {
                // En mode contour, l'opacite est ramenee a la plage 0..1.
                alpha = Mathf.Clamp01(alpha / Mathf.Max(0.01f, maxAlpha));
            }

            g.Mat.SetColor("_Color", new Color(Tint.r, Tint.g, Tint.b, alpha));

            // Au-dela du plan de coupe lointain, la copie est rapprochee de la
            // camera et reduite dans la meme proportion.
            var camPos = cam.transform.position;
            var dist = Vector3.Distance(camPos, g.Pos);
            var maxDist = Mathf.Max(2f, cam.farClipPlane * 0.8f);

            if (dist > maxDist && !outline)
            {
                // The copy is moved to maxDist and its scale reduced by the same ratio, so it
                // looks the same size. With a far plane of 1000, maxDist is 800; at a distance of
                // 1600, s = 0.5.
                var s = maxDist / dist;
                g.Go.transform.position = camPos + (g.Pos - camPos) * s;
                g.Go.transform.localScale = g.BaseScale * s;
            }
            else
            {
                g.Go.transform.position = g.Pos;
                g.Go.transform.localScale = g.BaseScale;
            }
        }

        if (expired != null)
        {
            foreach (var id in expired)
            {
                Destroy(ghosts[id]);
                ghosts.Remove(id);
            }
        }
    }

    /// <summary>
    /// -1 means no free layer was found, and 31 is used instead.
    /// </summary>
    private static int outlineLayer = -2; // -2 : non choisi
    private static Camera outlineCam;
    private static RenderTexture outlineRt;

    // Contour : les copies sont rendues dans une texture, decalees d'un pixel
    // dans les huit directions, puis le centre est efface ; le resultat est
    // dessine par-dessus l'ecran.
    internal void DrawOutline(Camera cam)
    {
        // OnGUI runs once per event. Rendering and drawing only on Repaint keeps this to one pass
        // per frame.
        if (Event.current == null || Event.current.type != EventType.Repaint)
        {
            return;
        }

        if (!Outline || !cam || ghosts.Count == 0)
        {
            return;
        }

        // Au moins un fantome affiche.
        var any = false;

        foreach (var g in ghosts.Values)
        {
            if (g.Go && g.Shown && g.Mat)
            {
                any = true;
                break;
            }
        }

        if (!any)
        {
            return;
        }

        try
        {
            // Rendu a definition reduite.
            var div = Mathf.Max(2, Mathf.RoundToInt(Screen.height / 360f));
            var w = Mathf.Max(16, Screen.width / div);
            var h = Mathf.Max(16, Screen.height / div);

            if (outlineRt == null || outlineRt.width != w || outlineRt.height != h)
            {
                if (outlineRt != null)
                {
                    outlineRt.Release();
                    UnityEngine.Object.Destroy(outlineRt);
                }

                outlineRt = new RenderTexture(w, h, 16, RenderTextureFormat.ARGB32)
                {
                    filterMode = FilterMode.Point,
                    hideFlags = HideFlags.HideAndDontSave,
                    name = "CreatureContour",
                };

                outlineRt.Create();
            }

            if (!outlineCam)
            {
                var go = new GameObject("CreatureContourCam")
                {
                    hideFlags = HideFlags.HideAndDontSave,
                };

                // The camera is static and kept across scene loads, so every manager shares it.
                UnityEngine.Object.DontDestroyOnLoad(go);
                outlineCam = go.AddComponent<Camera>();
                // Disabled, the camera renders only on the explicit Render calls.
                outlineCam.enabled = false;
                outlineCam.allowHDR = false;
                outlineCam.allowMSAA = false;
                outlineCam.useOcclusionCulling = false;
                outlineCam.renderingPath = RenderingPath.Forward;
            }

            var cc = outlineCam;
            cc.transform.SetPositionAndRotation(cam.transform.position, cam.transform.rotation);
            // The outline camera renders only the copies, which are on this layer only while
            // outline mode is active.
            cc.cullingMask = 1 << OutlineLayer(); // seulement les copies
            cc.targetTexture = outlineRt;
            cc.backgroundColor = new Color(0, 0, 0, 0);

            // Projection de la camera de jeu, avec des plans de coupe propres.
            var projection = Matrix4x4.Perspective(cam.fieldOfView,
                Screen.width / (float)Mathf.Max(1, Screen.height), 0.05f, 600f);

            cc.fieldOfView = cam.fieldOfView;
            cc.aspect = Screen.width / (float)Mathf.Max(1, Screen.height);
            cc.nearClipPlane = 0.05f;
            cc.farClipPlane = 600f;

            var saved = RenderTexture.active;
            var pxx = 2f / w;
            var pxy = 2f / h;
            var first = true;

            // This pass writes the silhouette opaquely, replacing what is there. After the eight
            // offset renders, the texture holds the silhouette grown by one texel on every side.
            SetBlend(UnityEngine.Rendering.BlendMode.One, UnityEngine.Rendering.BlendMode.Zero);

            // Copies decalees d'un pixel dans les huit directions.
            for (var ox = -1; ox <= 1; ox++)
            {
                for (var oy = -1; oy <= 1; oy++)
                {
                    if (ox == 0 && oy == 0)
                    {
                        continue;
                    }

                    var p = projection;
                    // Shifting m02 and m12 moves the image by exactly one texel, since clip space
                    // spans 2 units over w or h texels. With w = 640, pxx = 2 / 640 = 0.003125.
                    p.m02 -= ox * pxx; // decalage horizontal
                    p.m12 -= oy * pxy; // decalage vertical

                    // Only the first pass clears to transparent; the later passes add to what is
                    // already drawn.
                    cc.clearFlags = first ? CameraClearFlags.SolidColor : CameraClearFlags.Nothing;
                    first = false;

                    cc.projectionMatrix = p;
                    cc.Render();
                }
            }

            // Zero/Zero writes transparent black wherever the unshifted copy covers, so only the
            // one-texel ring around each silhouette is left.
            SetBlend(UnityEngine.Rendering.BlendMode.Zero, UnityEngine.Rendering.BlendMode.Zero);

            // Rendu sans decalage : efface l'interieur de la silhouette.
            cc.clearFlags = CameraClearFlags.Nothing;
            cc.projectionMatrix = projection;
            cc.Render();

            // This restores the blend that Build set, so the normal additive ghost rendering stays
            // unchanged. The catch block restores it as well.
            SetBlend(UnityEngine.Rendering.BlendMode.SrcAlpha, UnityEngine.Rendering.BlendMode.One);
            cc.targetTexture = null;
            // This restores the previously active render target.
            RenderTexture.active = saved;

            // The texture is stretched with Point filtering, so each texel becomes a div-sized
            // block on screen.
            GUI.DrawTexture(new Rect(0, 0, Screen.width, Screen.height), outlineRt, ScaleMode.StretchToFill, true);
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning("Creature : [Contour] dessin impossible (" + ex.Message + ")");
            SetBlend(UnityEngine.Rendering.BlendMode.SrcAlpha, UnityEngine.Rendering.BlendMode.One); // par surete
        }
    }

    private void SetBlend(UnityEngine.Rendering.BlendMode src, UnityEngine.Rendering.BlendMode dst)
    {
        foreach (var g in ghosts.Values)
        {
            if (g.Mat)
            {
                g.Mat.SetInt("_SrcBlend", (int)src);
                g.Mat.SetInt("_DstBlend", (int)dst);
            }
        }
    }

    // Couche du contour, choisie une fois : la plus haute couche sans nom
    // qu'aucune camera ne rend, sinon la plus haute sans nom, sinon 31.
    private static int OutlineLayer()
    {
        if (outlineLayer >= -1)
        {
            return outlineLayer < 0 ? 31 : outlineLayer;
        }

        var used = 0;

        foreach (var cm in Camera.allCameras)
        {
            if (cm)
            {
                // This is the union of the masks of all cameras.
                used |= cm.cullingMask;
            }
        }

        outlineLayer = -1;

        // Unity reserves layers 0 to 7.
        for (var i = 31; i >= 8; i--)
        {
            if (string.IsNullOrEmpty(LayerMask.LayerToName(i)) && (used & (1 << i)) == 0)
            {
                outlineLayer = i;
                break;
            }
        }

        if (outlineLayer < 0)
        {
            for (var i = 31; i >= 8; i--)
            {
                if (string.IsNullOrEmpty(LayerMask.LayerToName(i)))
                {
                    outlineLayer = i;
                    break;
                }
            }
        }

        Plugin.Log.LogInfo("Creature : [Contour] couche " +
                           (outlineLayer < 0 ? "31 (secours)" : outlineLayer.ToString()));

        return outlineLayer < 0 ? 31 : outlineLayer;
    }

    // Shader partage : Hidden/Internal-Colored, sinon Sprites/Default en secours.
    private bool FindShader()
    {
        // The search runs once, so a failure disables ghosts for the whole lifetime of this
        // manager.
        if (shaderSearched)
        {
            return shader != null;
        }

        shaderSearched = true;
        shader = Shader.Find("Hidden/Internal-Colored");
        zTestAlways = shader != null;

        if (shader == null)
        {
            shader = Shader.Find("Sprites/Default");
        }

        if (shader == null)
        {
            Plugin.Log.LogWarning("Creature : aucun shader pour les fantomes, ils sont desactives.");
        }
        else if (!zTestAlways)
        {
            Plugin.Log.LogWarning("Creature : shader de secours utilise, les fantomes ne seront pas visibles a travers les murs.");
        }

        return shader != null;
    }
}
