using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.AI;

using Random = UnityEngine.Random;

namespace NorteRix;

/// <summary>
/// Les tableaux de la carte qui saignent : un par un, au fur et a mesure de la Gore.
///
/// Ce mod peint les tableaux lui-meme : une texture *en memoire* par variante (cinq en tout),
/// appliquee *par-dessus* chaque tableau de la carte, decalee de quelques millimetres pour qu'il
/// n'y ait pas de scintillement. C'est un morceau de meme taille que la toile, colle dans le meme
/// cadre, pose quand la Gore l'atteint et seulement quand le joueur ne le regarde pas.
/// </summary>
internal static class CursedPaintings
{
    private sealed class Slot
    {
        public Renderer R;
        public Vector3 C, N, U, V;            // ou est la toile, sa normale, sa droite, son haut
        public float SU, SV;                  // ses dimensions reelles
        public float Order;                   // dans quel ordre elle saigne (commun a tous les postes)
        public int Variant;
        public GameObject Over;               // le morceau peint, une fois pose
        public bool Plane;
    }

    private const int W = 192, H = 256;
    private const int Variants = 5;

    private static readonly List<Slot> slots = [];
    private static Task<Canvas[]> job;
    private static Material[] mats;
    private static string level;
    private static bool scanned;
    private static float scanAt = -1f;

    // les couleurs communes a toutes les variantes
    private static readonly Color Blood = C(0.38f, 0.02f, 0.02f);
    private static readonly Color BloodHi = C(0.55f, 0.04f, 0.03f);
    private static readonly Color Ink = C(0.04f, 0.03f, 0.03f);

    internal static void Update(CreatureManager m, float dt)
    {
        if (Cfg.GoreActif is { B: false }) { Clear(); return; }

        var lv = CreatureManager.CurrentLevelId();
        if (lv != level) { Clear(); level = lv; }

        // jusqu'ou la Gore a monte : au stade 5, toutes les toiles saignent
        float prog = Gore.Stage >= 5 ? 1.01f : Gore.Stage >= 4 ? 0.75f : Gore.Stage >= 3 ? 0.4f : 0f;

        // Stage 5 uses 1.01 rather than 1 so that a slot whose Order is exactly 1 still passes the
        // strict Order < prog test. Each lower stage lets only the slots ranked below its
        // threshold bleed.
        if (prog <= 0f) { if (AnyOn()) RemoveOverlays(); return; }

        // Painting starts once and then lives for the session. Clear resets neither job nor mats,
        // so later levels reuse the same textures. A failed job is set back to null in BuildMats
        // and restarts on the next frame.
        if (job == null) job = Task.Run(PaintAll);
        if (!job.IsCompleted) return;                 // les toiles se peignent en tache de fond
        // Textures and materials are built here on the main thread because Unity objects can't be
        // created from the worker. The background task only fills Color arrays.
        if (mats == null && !BuildMats()) return;      // le shader, l'emissive...

        // After a scan that found nothing, it scans again every 20 s. Once any slot is found,
        // there is no rescan until Clear.
        if (!scanned || (Time.time >= scanAt && slots.Count == 0))
        {
            Scan(); scanned = true; scanAt = Time.time + 20f;   // on recommence plus tard si la carte n'avait pas encore pose ses murs
        }

        var cam = Camera.main;
        if (!cam) return;

        foreach (var s in slots)
        {
            // A slot is painted at most once. RemoveOverlays and Clear are the only ways back.
            if (s.Over) continue;                               // deja saignee, on ne retouche pas
            if (s.Order >= prog) continue;                       // son tour n'est pas encore venu
            if (!s.R) continue;
            if (Seen(cam, s)) continue;                           // on ne la change pas sous les yeux du joueur
            Apply(s);
        }
    }

    private static bool AnyOn()
    {
        foreach (var s in slots) if (s.Over) return true;
        return false;
    }

    /// <summary>
    /// Only top-level painting objects become slots. Children whose names also match are skipped so
    /// one painting never yields two overlays. Grabbable objects and anything named with "Shop" are
    /// left alone.
    /// </summary>
    private static void Scan()
    {
        slots.Clear();
        var all = UnityEngine.Object.FindObjectsByType<Transform>(FindObjectsSortMode.None);
        var cand = new List<Transform>();
        foreach (var t in all)
        {
            if (!t || !t.gameObject.activeInHierarchy || !IsPaintingName(t.name)) continue;
            bool nestedInPainting = false;
            for (var p = t.parent; p; p = p.parent) if (IsPaintingName(p.name)) { nestedInPainting = true; break; }
            if (nestedInPainting) continue;
            if (t.GetComponentInParent<PhysGrabObject>()) continue;       // un objet qu'on peut prendre
            if (t.name.IndexOf("Shop", StringComparison.OrdinalIgnoreCase) >= 0) continue;
            cand.Add(t);
        }
        // MakeSlot returns null when no flat panel is found, so cand.Count in the log can exceed
        // slots.Count.
        foreach (var t in cand) { var s = MakeSlot(t); if (s != null) slots.Add(s); }
        Plugin.Log.LogInfo($"Creature : [Gore] tableaux de la carte : {slots.Count} reperes (sur {cand.Count})");
    }

    private static bool IsPaintingName(string n)
        => n.IndexOf("Painting", StringComparison.OrdinalIgnoreCase) >= 0
           || n.IndexOf("Portrait", StringComparison.OrdinalIgnoreCase) >= 0
           || n.IndexOf("Tableau", StringComparison.OrdinalIgnoreCase) >= 0;

    private static Slot MakeSlot(Transform root)
    {
        // la toile : le plus grand panneau plat de l'arbre (nomme comme telle en plus, les coins des chassis sont aussi plats)
        MeshRenderer quad = null; float area = 0; bool named = false;
        // Panels are chosen by priority. Until a named panel (Plane, Canvas, Picture) appears, the
        // largest flat panel wins. The first named panel then replaces it whatever its size, and
        // after that only named panels compete by area.
        foreach (var r in root.GetComponentsInChildren<MeshRenderer>(false))
        {
            var mf = r.GetComponent<MeshFilter>();
            if (!mf || !mf.sharedMesh) continue;
            var sz = Vector3.Scale(mf.sharedMesh.bounds.size, Abs(r.transform.lossyScale));
            float ar = Mathf.Max(sz.x * sz.y, Mathf.Max(sz.x * sz.z, sz.y * sz.z));
            float thin = Mathf.Min(sz.x, Mathf.Min(sz.y, sz.z));
            float flat = sz.x + sz.y + sz.z - thin - Mathf.Max(sz.x, Mathf.Max(sz.y, sz.z));
            // flat is the middle dimension. A 1.0 × 0.6 × 0.02 board passes (0.02 ≤ 0.15). A 0.1 ×
            // 0.1 × 0.01 frame corner fails because 0.1 < 0.15.
            if (flat < 0.15f || thin > flat * 0.25f) continue;         // pas un panneau plat
            string n = r.name;
            bool isPic = n.IndexOf("Plane", StringComparison.OrdinalIgnoreCase) >= 0
                         || n.IndexOf("Canvas", StringComparison.OrdinalIgnoreCase) >= 0
                         || n.IndexOf("Picture", StringComparison.OrdinalIgnoreCase) >= 0;
            // un cadre peut etre plus grand que la toile qu'il enserre : on prefere donc la partie nommee « Plane »
            if (isPic && !named) { quad = r; area = ar; named = true; }
            else if (!named || isPic) { if (ar > area) { quad = r; area = ar; } }
        }
        if (!quad) return null;

        var mf0 = quad.GetComponent<MeshFilter>();
        var b = mf0.sharedMesh.bounds;
        var tr = quad.transform;
        var scleAbs = Abs(tr.lossyScale);
        var size = Vector3.Scale(b.size, scleAbs);
        var axes = new[] { tr.right, tr.up, tr.forward };
        var dims = new[] { size.x, size.y, size.z };

        // The thinnest world-scaled axis is the normal. On a tie, the lower index wins.
        int ni = dims[0] <= dims[1] && dims[0] <= dims[2] ? 0 : (dims[1] <= dims[2] ? 1 : 2);
        int a = (ni + 1) % 3, c = (ni + 2) % 3;
        // Of the two remaining axes, the one closer to world up is the canvas height. The other is
        // its width.
        int ui = Mathf.Abs(Vector3.Dot(axes[a], Vector3.up)) >= Mathf.Abs(Vector3.Dot(axes[c], Vector3.up)) ? a : c;
        int vi = ui == a ? c : a;

        var cen = tr.TransformPoint(b.center);
        var nor = axes[ni].normalized;
        float half = dims[ni] * 0.5f;
        int mask = LayerMask.GetMask("Default");
        // Each ray starts 1 cm outside one face and looks 30 cm outward on the Default layer. The
        // face that hits something is the one against the wall.
        bool stuckFront = Physics.Raycast(cen + nor * (half + 0.01f), nor, 0.3f, mask, QueryTriggerInteraction.Ignore);
        bool stuckBack = Physics.Raycast(cen - nor * (half + 0.01f), -nor, 0.3f, mask, QueryTriggerInteraction.Ignore);
        // If exactly one side is blocked, the normal is made to point away from it. Otherwise the
        // nearest NavMesh point within 4 m, flattened to the horizontal, decides the front. If
        // none is found, the normal is kept as is.
        if (stuckFront == stuckBack)          // bloque des deux cotes (ou d'aucun) : on demande au NavMesh
        {
            if (NavMesh.SamplePosition(cen, out var hit, 4f, NavMesh.AllAreas))
            {
                var d = hit.position - cen; d.y = 0;
                if (Vector3.Dot(d, nor) < 0) nor = -nor;
            }
        }
        else if (stuckFront) nor = -nor;

        var up = axes[ui].normalized;
        // Forces the image upright whatever the mesh's own up direction.
        if (Vector3.Dot(up, Vector3.up) < 0) up = -up;
        var dispR = Vector3.Cross(up, nor).normalized;

        // Without a named canvas the panel is the whole frame board, so the overlay shrinks to 82%
        // to stay inside the moulding.
        float ins = named ? 1f : 0.82f;        // un cadre : sa toile est plus petite que sa planche exterieure
        // The overlay sits 4 mm in front of the face to avoid z-fighting. SU comes from the width
        // axis and SV from the height axis.
        var s = new Slot
        {
            R = quad, Plane = named,
            C = cen + nor * (half + 0.004f), N = nor, U = dispR, V = up,
            SU = dims[vi] * ins, SV = dims[ui] * ins,
        };

        // un numero stable par tableau : base sur la position, donc le meme a chaque partie
        int ix = Mathf.RoundToInt(cen.x * 10), iz = Mathf.RoundToInt(cen.z * 10), iy = Mathf.RoundToInt(cen.y * 10);
        // Order and Variant depend only on the centre rounded to 10 cm, for example x = 3.46 gives
        // ix = 35. The same painting therefore gets the same rank and image on every run without
        // any shared state.
        s.Order = ChapelPaint.Hash(ix * 73 + iy, iz * 31 - iy);
        // The clamp keeps the index within 0..4 even when the hash product reaches exactly 5. A
        // canvas with SV < 0.75·SU (1.2 wide by 0.8 tall: 0.8 < 0.9) is forced to variant 3 or 4
        // unless it already has 2, 3 or 4. Variants 0 and 1 therefore only appear on canvases that
        // are not wide.
        s.Variant = Mathf.Clamp(Mathf.FloorToInt(ChapelPaint.Hash(iz + 17, ix - 5) * Variants), 0, Variants - 1);
        // une toile large : une des variantes qui s'y pretent
        if (s.SV < s.SU * 0.75f && s.Variant != 2 && s.Variant != 3 && s.Variant != 4) s.Variant = s.Order < 0.5f ? 3 : 4;
        return s;
    }

    private static Vector3 Abs(Vector3 v) => new(Mathf.Abs(v.x), Mathf.Abs(v.y), Mathf.Abs(v.z));

    private static bool Seen(Camera cam, Slot s)
    {
        var vp = cam.WorldToViewportPoint(s.C);
        // Points behind the camera (z ≤ 0), beyond 40 m, or more than 10% outside the viewport
        // count as unseen.
        if (vp.z <= 0f || vp.z > 40f || vp.x < -0.1f || vp.x > 1.1f || vp.y < -0.1f || vp.y > 1.1f) return false;
        // dans le champ : vue si aucun mur ne la cache
        return !Physics.Linecast(cam.transform.position, s.C + s.N * 0.05f, LayerMask.GetMask("Default"), QueryTriggerInteraction.Ignore);
    }

    private static void Apply(Slot s)
    {
        try
        {
            var qg = GameObject.CreatePrimitive(PrimitiveType.Quad);
            qg.name = "CreatureTableauMaudit";
            var col = qg.GetComponent<Collider>();
            // The collider is removed so the overlay never blocks the scan rays or the Seen
            // linecast. Destroy only takes effect at the end of the frame.
            if (col) UnityEngine.Object.Destroy(col);
            // Unity's quad shows its face toward −Z, so looking along −N makes the painted side
            // face out of the wall with V as its up.
            qg.transform.SetPositionAndRotation(s.C, Quaternion.LookRotation(-s.N, s.V));
            qg.transform.localScale = new Vector3(s.SU, s.SV, 1f);
            // Positions are kept in world space. The overlay follows the canvas and is destroyed
            // along with it.
            qg.transform.SetParent(s.R.transform, true);           // suit le mur s'il bouge
            var mr = qg.GetComponent<MeshRenderer>();
            // All overlays of a variant share one material. RemoveOverlays destroys only the
            // quads, never the materials.
            mr.sharedMaterial = mats[s.Variant];
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            s.Over = qg;
        }
        catch (Exception e) { Plugin.Log.LogWarning("Creature : [Gore] tableau maudit impossible : " + e.Message); }
    }

    private static void RemoveOverlays()
    {
        // Over is nulled at once so AnyOn turns false immediately, even though Destroy is
        // deferred.
        foreach (var s in slots) if (s.Over) { UnityEngine.Object.Destroy(s.Over); s.Over = null; }
    }

    /// <summary>
    /// Setting level to null makes the next Update treat the current level as new and store it
    /// again.
    /// </summary>
    internal static void Clear()
    {
        RemoveOverlays();
        slots.Clear();
        scanned = false;
        level = null;
    }

    // --- materiaux ---------------------------------------------------------

    private static bool BuildMats()
    {
        Canvas[] res;
        // Result rethrows the task's error wrapped in an AggregateException, hence
        // GetBaseException. mats stays null, so the build is attempted again once the job is
        // rerun.
        try { res = job.Result; }
        catch (Exception e) { Plugin.Log.LogWarning("Creature : [Gore] peinture des tableaux impossible : " + e.GetBaseException().Message); job = null; return false; }

        var shader = Shader.Find("Standard");
        // Without the Standard shader, mats stays null and this is retried every frame with the
        // finished job.
        if (!shader) return false;

        mats = new Material[Variants];
        for (int i = 0; i < Variants; i++)
        {
            // Apply(true, true) builds the mipmaps and then drops the CPU copy. SetPixels can't be
            // called on these textures afterwards.
            var tex = new Texture2D(W, H, TextureFormat.RGBA32, true)
            {
                name = "CreatureTableau" + i, hideFlags = HideFlags.DontSave,
                wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Trilinear, anisoLevel = 4,
            };
            tex.SetPixels(res[i].Alb); tex.Apply(true, true);

            var m = new Material(shader) { hideFlags = HideFlags.DontSave, mainTexture = tex, color = Color.white };
            m.SetFloat("_Glossiness", 0.32f);
            m.SetFloat("_Metallic", 0f);
            // Only variants 2 and 4 carry an emission array, as set in Paint.
            if (res[i].Emi != null)
            {
                var et = new Texture2D(W, H, TextureFormat.RGBA32, true)
                {
                    name = "CreatureTableauLueur" + i, hideFlags = HideFlags.DontSave,
                    wrapMode = TextureWrapMode.Clamp,
                };
                et.SetPixels(res[i].Emi); et.Apply(true, true);
                // The Standard shader ignores the emission map unless this keyword is on.
                m.EnableKeyword("_EMISSION");
                m.globalIlluminationFlags = MaterialGlobalIlluminationFlags.RealtimeEmissive;
                m.SetTexture("_EmissionMap", et);
                m.SetColor("_EmissionColor", Color.white * 1.6f);
            }
            mats[i] = m;
        }
        return true;
    }

    // --- peinture en memoire -----------------------------------------------

    private sealed class Canvas { public Color[] Alb, Emi; }

    /// <summary>
    /// This runs on a worker thread. Everything it reaches must stay plain math and Color values,
    /// with no Unity objects or UnityEngine.Random.
    /// </summary>
    private static Canvas[] PaintAll()
    {
        var outs = new Canvas[Variants];
        for (int v = 0; v < Variants; v++) outs[v] = Paint(v);
        return outs;
    }

    // bruit et fonctions de forme : memes grammaires que la chapelle (ChapelPaint.cs)

    private static float Hs(int x, int y) => ChapelPaint.Hash(x, y);

    private static float VN(float x, float y)
    {
        int xi = Mathf.FloorToInt(x), yi = Mathf.FloorToInt(y);
        float fx = x - xi, fy = y - yi;
        // Smoothstep on the fractional part removes visible creases at grid cell borders.
        fx = fx * fx * (3 - 2 * fx); fy = fy * fy * (3 - 2 * fy);
        float a = Hs(xi, yi), b = Hs(xi + 1, yi), c = Hs(xi, yi + 1), d = Hs(xi + 1, yi + 1);
        return Mathf.Lerp(Mathf.Lerp(a, b, fx), Mathf.Lerp(c, d, fx), fy);
    }

    /// <summary>
    /// The sum is divided by the total weight, so the result stays in the range of a single VN.
    /// With four octaves, tot = 0.9375. The offsets keep successive octaves from lining up.
    /// </summary>
    private static float Fb(float x, float y, int o = 4)
    {
        float v = 0, amp = 0.5f, tot = 0;
        for (int i = 0; i < o; i++) { v += amp * VN(x, y); tot += amp; x = x * 2.07f + 5.3f; y = y * 2.07f + 1.7f; amp *= 0.5f; }
        return v / tot;
    }

    /// <summary>
    /// Passing a &gt; b gives a falling curve. SS(0.03, 0, w) is 1 at w = 0 and 0 from 0.03 up.
    /// </summary>
    private static float SS(float a, float b, float x) { float t = Mathf.Clamp01((x - a) / (b - a)); return t * t * (3 - 2 * t); }

    private static Color Mix(Color a, Color b, float t) => Color.Lerp(a, b, Mathf.Clamp01(t));
    private static Color C(float r, float g, float b) => new(r, g, b, 1f);

    /// <summary>
    /// Negative inside the ellipse, 0 on its edge, and 1 at twice its radius.
    /// </summary>
    private static float El(float x, float y, float cx, float cy, float rx, float ry)
    {
        float dx = (x - cx) / rx, dy = (y - cy) / ry;
        return Mathf.Sqrt(dx * dx + dy * dy) - 1f;
    }

    /// <summary>
    /// The 1e-6 keeps a zero-length segment from dividing by zero. It then measures the distance to
    /// its point.
    /// </summary>
    private static float Seg(float x, float y, float ax, float ay, float bx, float by)
    {
        float pax = x - ax, pay = y - ay, bax = bx - ax, bay = by - ay;
        float h = Mathf.Clamp01((pax * bax + pay * bay) / (bax * bax + bay * bay + 1e-6f));
        float dx = pax - bax * h, dy = pay - bay * h;
        return Mathf.Sqrt(dx * dx + dy * dy);
    }

    /// <summary>
    /// Columns are 1/density wide and each drip hangs downward from y0. A column either has one
    /// drip or none.
    /// </summary>
    private static float Drips(float x, float y, float y0, float density, int seed)
    {
        float sv = x * density;
        int k = Mathf.FloorToInt(sv);
        float u = sv - k;
        float len = Hs(k, seed) * Hs(k + 7, seed + 3) * 0.6f;
        float form = 0.12f + 0.25f * Hs(k, seed + 9);
        if (Hs(k, seed + 21) < 0.35f) return 0;                       // pas de goutte dans cette colonne
        float d = y0 - y;
        if (d < 0 || d > len) return 0;
        // The width tapers to 40% along the drip, and the last 0.02 gets a wider bead.
        float rad = form * (1 - 0.6f * d / Mathf.Max(0.01f, len)) + (d > len - 0.02f ? 0.15f : 0);
        return Mathf.Abs(u - 0.5f) < rad * 0.5f ? 1f : 0f;
    }

    private static Canvas Paint(int variant)
    {
        int n = W * H;
        var alb = new Color[n];
        var emi = variant == 2 || variant == 4 ? new Color[n] : null;   // 2 : le bourreau ; 4 : la menace (lueurs rouges)
        for (int py = 0; py < H; py++)
        for (int px = 0; px < W; px++)
        {
            // Sampling at pixel centres keeps the result symmetric. SetPixels fills rows from the
            // bottom, so v grows upward and y0 = 1 is the top edge.
            float u = (px + 0.5f) / W, v = (py + 0.5f) / H;
            var e = Color.black;
            var col = Pixel(variant, u, v, ref e);
            // un chassis imprime : sa trame dans le papier
            float weave = Mathf.Abs(Fb(u * 22 + variant * 3, v * 22, 3) - 0.5f);
            col = Mix(col, col * 0.55f, SS(0.03f, 0f, weave) * 0.5f);
            // une lumiere chaude
            col = Mix(col, col * C(1.0f, 0.86f, 0.62f), 0.35f);
            // The vertical distance is weighted by 0.7, which stretches the vignette to follow the
            // tall 192 × 256 canvas.
            float r = Mathf.Sqrt((u - 0.5f) * (u - 0.5f) + (v - 0.5f) * (v - 0.5f) * 0.7f);
            col *= Mathf.Lerp(1f, 0.35f, SS(0.3f, 0.72f, r));                 // les bords tombent noir
            float edge = Mathf.Min(Mathf.Min(u, 1f - u), Mathf.Min(v, 1f - v));
            col *= Mathf.Lerp(0.45f, 1f, SS(0f, 0.04f, edge));                // le passepartout est sombre
            // Multiplying a Color by a number or by another Color also scales alpha, so alpha is
            // restored here.
            col.a = 1f;
            alb[py * W + px] = col;
            if (emi != null) emi[py * W + px] = e;
        }
        return new Canvas { Alb = alb, Emi = emi };
    }

    /// <summary>
    /// x and y are in 0..1 with y up. Each shape overwrites the previous ones, so drawing order is
    /// depth order. emi stays black unless a variant writes to it.
    /// </summary>
    private static Color Pixel(int v, float x, float y, ref Color emi)
    {
        // The v·11 offset gives each variant its own grain.
        float gr = Fb(x * 6 + v * 11, y * 6, 4);
        // ---- 0 : la scene de la douche (la tache sous le rideau) ----
        if (v == 0)
        {
            Color col = Mix(C(0.07f, 0.09f, 0.07f), C(0.16f, 0.13f, 0.09f), gr);
            float shower = El(x, y, 0.5f, 0.02f, 0.46f, 0.32f);
            if (shower < 0) col = Mix(C(0.03f, 0.03f, 0.035f), C(0.08f, 0.07f, 0.07f), gr * (1 + shower));
            // le cadre de porte entrouvert au fond : une forme claire
            float frame = El(x, y, 0.5f, 0.30f, 0.13f, 0.05f);
            if (frame < 0) col = Mix(C(0.55f, 0.52f, 0.44f), C(0.30f, 0.27f, 0.22f), gr);
            float curtain = Mathf.Abs(x - 0.5f) < 0.055f - 0.015f * SS(0.36f, 0.30f, y) && y > 0.3f && y < 0.42f ? -1f : 1f;
            float mat = El(x, y, 0.5f, 0.58f, 0.19f, 0.25f);
            if (mat < 0 || curtain < 0)
            {
                // la tache sous le rideau s'assombrit vers ses bords — un linceul qui s'etale
                float spr = Mathf.Clamp01(1 + Mathf.Min(mat, 0f) * 1.2f);
                Color linen = Mix(C(0.62f, 0.6f, 0.5f), C(0.42f, 0.44f, 0.36f), gr);
                col = Mix(linen, linen * 0.45f, SS(0.55f, 1f, spr) + (x - 0.5f) * 0.6f + (curtain < 0 && mat >= 0 ? 0.45f : 0));
                float fold = Mathf.Abs(Fb(x * 30, y * 30, 2) - 0.5f);
                col = Mix(col, C(0.25f, 0.28f, 0.36f), SS(0.02f, 0f, fold) * 0.5f);
            }
            // la tete
            if (El(x, y, 0.5f, 0.70f, 0.21f, 0.16f) < 0 && y > 0.66f + 0.03f * Mathf.Sin(x * 40))
                col = Mix(C(0.03f, 0.025f, 0.02f), C(0.10f, 0.08f, 0.06f), gr);
            // les deux yeux qui saignent
            for (int s = 0; s < 2; s++)
            {
                float cx = s == 0 ? 0.43f : 0.57f;
                float nick = El(x, y, cx, 0.60f, 0.045f, 0.035f);
                if (nick < 0.6f) col = Mix(col, col * 0.5f, SS(0.6f, 0f, nick));   // la paupiere
                if (nick < 0f) col = Mix(Ink, C(0.12f, 0f, 0f), SS(-1, 0f, nick) * 0.6f);
                float dn = Mathf.Abs(x - cx - 0.004f * Mathf.Sin(y * 60));          // le trait n'est pas droit
                if (y < 0.6f && y > 0.6f - (0.18f + 0.12f * Hs(s, 3)) && dn < 0.008f + 0.006f * (0.6f - y))
                    col = Mix(Blood, BloodHi, gr);
            }
            // la fente du rideau qu'on tire
            float sy = 0.47f, sw = 0.07f;
            if (Mathf.Abs(x - 0.5f) < sw)
            {
                if (Mathf.Abs(y - sy - 0.004f * Mathf.Sin(x * 70)) < 0.004f) col = C(0.12f, 0.02f, 0.03f);
                float step = (x - 0.5f + sw) / (2 * sw) * 7;
                if (Mathf.Abs(step - Mathf.Floor(step) - 0.5f) < 0.09f && Mathf.Abs(y - sy) < 0.018f) col = C(0.08f, 0.06f, 0.05f);
            }
            return col;
        }
        // ---- 1 : le corps au mur (les yeux en croix, le couteau) ----
        if (v == 1)
        {
            Color wall = Mix(C(0.42f, 0.36f, 0.26f), C(0.30f, 0.24f, 0.17f), gr);
            wall *= 0.85f + 0.15f * Mathf.Sin(x * 300) * Mathf.Sin(y * 300);
            float blood = Fb(x * 3 + 8, y * 3, 4);
            wall = Mix(wall, Blood * 0.8f, SS(0.6f, 0.75f, blood) * 0.8f);
            Color tile = Mix(C(0.66f, 0.58f, 0.46f), C(0.48f, 0.4f, 0.3f), gr);
            // la silhouette
            float rec = El(x, y, 0.5f, 0.42f, 0.13f, 0.17f);
            float bod = El(x, y, 0.5f, 0.7f, 0.12f, 0.1f);
            float a1 = Seg(x, y, 0.4f, 0.52f, 0.2f, 0.66f) - 0.04f, a2 = Seg(x, y, 0.45f, 0.28f, 0.38f, 0.08f) - 0.045f;
            float a3 = Seg(x, y, 0.55f, 0.28f, 0.63f, 0.1f) - 0.045f;
            float fin = Mathf.Min(Mathf.Min(rec * 0.13f, bod * 0.11f), Mathf.Min(a1, Mathf.Min(a2, a3)));
            if (fin < 0)
            {
                wall = Mix(tile, tile * 0.6f, SS(-0.03f, 0, fin));
                if (Mathf.Abs(x - 0.5f) < 0.004f && rec < 0) wall = C(0.2f, 0.12f, 0.08f);
            }
            // le couteau planté
            if (El(x, y, 0.61f, 0.52f, 0.035f, 0.03f) < 0) wall = Mix(C(0.88f, 0.86f, 0.8f), BloodHi, Fb(x * 60, y * 60, 2));
            // la rigole
            if (x > 0.6f && x < 0.62f + 0.01f * Mathf.Sin(y * 40) && y < 0.52f && y > 0.32f + 0.06f * Hs(3, 4))
                wall = Mix(Blood, BloodHi, gr);
            // les yeux en croix
            for (int s = 0; s < 2; s++)
            {
                float cx = s == 0 ? 0.46f : 0.54f, cy = 0.72f;
                float dx = Mathf.Min(Seg(x, y, cx - 0.018f, cy - 0.018f, cx + 0.018f, cy + 0.018f), Seg(x, y, cx - 0.018f, cy + 0.018f, cx + 0.018f, cy - 0.018f));
                if (dx < 0.005f) wall = Ink;
            }
            // le cri
            if (Seg(x, y, 0.45f, 0.655f, 0.56f, 0.67f) < 0.004f) wall = C(0.25f, 0.02f, 0.02f);
            // les clous
            float[] px0 = { 0.2f, 0.50f, 0.5f, 0.38f, 0.63f };
            float[] py0 = { 0.66f, 0.78f, 0.42f, 0.09f, 0.11f };
            for (int i = 0; i < 5; i++)
            {
                float m = Mathf.Sqrt((x - px0[i]) * (x - px0[i]) + (y - py0[i]) * (y - py0[i]) * 0.56f);
                if (m < 0.035f && m > 0.012f) wall = Mix(wall, Blood, 0.6f);
                if (m < 0.012f) wall = Mix(C(0.15f, 0.15f, 0.16f), C(0.4f, 0.4f, 0.42f), SS(0.012f, 0, m + (x - px0[i]) * 0.5f));
            }
            // les gouttes
            wall = Mix(wall, Blood, Drips(x, y, 1f, 14f, 5) * 0.9f);
            return wall;
        }
        // ---- 2 : le bourreau ----
        if (v == 2)
        {
            float cx0 = x - 0.5f, cy0 = y - 0.45f;
            float er = Mathf.Max(Mathf.Abs(cx0) / 0.5f, Mathf.Abs(cy0) / 0.55f);
            Color col = Mix(C(0.02f, 0.02f, 0.025f), C(0.17f, 0.15f, 0.12f), SS(0.15f, 1f, er) * (0.7f + 0.3f * gr));
            // Lines radiate from the centre only in the lower half. The 0.02 keeps the ratio
            // bounded right below the horizon.
            if (cy0 < 0f && Mathf.Abs(Mathf.Sin(cx0 / (-cy0 + 0.02f) * 9)) < 0.05f) col = col * 0.55f;
            // une bande rouge sombre au centre (seuls les yeux sont emissifs)
            if (Mathf.Abs(cx0) < 0.12f && cy0 > -0.2f && cy0 < 0.2f)
                col = Mix(C(0.25f, 0.03f, 0.02f), C(0.07f, 0f, 0f), SS(0f, 0.12f, Mathf.Abs(cx0)) + 0.3f * gr);
            // la silhouette noire au centre
            float rect = El(x, y, 0.5f, 0.6f, 0.05f, 0.07f);
            float band = Mathf.Abs(x - 0.5f) < 0.03f + 0.07f * SS(0.6f, 0.25f, y) && y > 0.25f && y < 0.6f ? -1f : 1f;
            if (rect < 0f || band < 0f)
            {
                col = C(0.008f, 0.006f, 0.006f);
                // les yeux rouges : emissifs, avec un halo
                for (int i = 0; i < 2; i++)
                {
                    float ex = i == 0 ? 0.486f : 0.514f;
                    float d = Mathf.Sqrt((x - ex) * (x - ex) + (y - 0.6f) * (y - 0.6f) * 0.5f);
                    if (d < 0.012f) { col = C(1f, 0.15f, 0.08f); emi = C(1f, 0.08f, 0.04f); }
                    else if (d < 0.030f) emi = C(0.4f, 0.02f, 0.01f) * SS(0.03f, 0.012f, d);
                }
            }
            // le sang sur la toile, sous la silhouette
            float sang = Mathf.Abs(cx0 - 0.02f * Mathf.Sin(cy0 * 30f)) - (0.02f + (-cy0) * 0.12f);
            if (cy0 < -0.2f && sang < 0f && Fb(x * 40, y * 12, 2) > 0.35f) col = Mix(Blood * 0.7f, BloodHi, gr);
            return col;
        }
        // ---- 3 : les pendus ----
        if (v == 3)
        {
            Color col = Mix(C(0.35f, 0.3f, 0.22f), C(0.22f, 0.18f, 0.13f), gr);
            float[] bx = { 0.27f, 0.50f, 0.73f };
            float[] by = { 0.62f, 0.68f, 0.50f };
            float[] bw = { 0.08f, 0.085f, 0.06f };
            for (int i = 0; i < 3; i++)
            {
                // l'ombre sous chacun
                if (El(x, y, bx[i], by[i] - 0.36f, bw[i] * 1.25f, 0.3f) < 0) col = Mix(C(0.08f, 0.07f, 0.07f), C(0.16f, 0.14f, 0.12f), gr);
                // le corps
                if (El(x, y, bx[i], by[i], bw[i], bw[i] * 1.3f) < 0)
                {
                    col = Mix(C(0.6f, 0.52f, 0.42f), C(0.45f, 0.38f, 0.3f), gr);
                    float cx0 = (x - bx[i]) / bw[i], cy0 = (y - by[i]) / bw[i];
                    for (int s = 0; s < 9; s++)
                    {
                        float ang = Hs(i * 13 + s, 7) * 3.14f;
                        float off = (Hs(i * 13 + s, 11) - 0.5f) * 1.6f;
                        float d = Mathf.Abs(cx0 * Mathf.Sin(ang) - cy0 * Mathf.Cos(ang) - off);
                        if (d < 0.07f) col = s % 3 == 0 ? Mix(Blood, BloodHi, gr) : Mix(Ink, C(0.2f, 0.18f, 0.16f), d / 0.07f);
                    }
                }
            }
            col = Mix(col, Blood, Drips(x, y, 1f, 18f, 9) * 0.95f);
            return col;
        }
        // ---- 4 : la menace peinte (une tache claire, des marques hesitantes) ----
        {
            // un fond rouge sombre, jamais totalement noir
            Color bg = Mix(C(0.42f, 0.04f, 0.03f), C(0.08f, 0.01f, 0.01f), SS(0.35f, 1f, y) + 0.25f * (gr - 0.5f));
            // une tache claire, sale, qui ressemble presque a une forme
            float stain = El(x, y, 0.68f, 0.76f, 0.12f, 0.08f);
            if (stain < 0)
            {
                bg = Mix(C(0.9f, 0.86f, 0.74f), C(0.75f, 0.35f, 0.3f), SS(-0.4f, 0f, stain));
                if (Mathf.Abs(Fb(x * 40, y * 40, 2) - 0.5f) < 0.02f) bg = Mix(bg, BloodHi, 0.7f);
                // un point sombre au milieu
                float dot = Mathf.Sqrt((x - 0.68f) * (x - 0.68f) + (y - 0.755f) * (y - 0.755f) * 2.2f);
                if (dot < 0.05f) bg = Mix(C(0.3f, 0.32f, 0.12f), C(0.12f, 0.1f, 0.04f), dot / 0.05f);
                if (dot < 0.018f) bg = Ink;
                emi = bg * 0.35f;   // la tache claire renvoie un peu de lueur
            }
            else if (stain < 0.5f) emi = C(0.2f, 0.03f, 0.02f) * SS(0.5f, 0f, stain);
            // le bas sombre, au bord ondule
            float gL = 0.30f + 0.08f * Mathf.Sin(x * 7 + 1) + 0.05f * Fb(x * 4, 2f, 3);
            if (y < gL) bg = Mix(C(0.015f, 0.01f, 0.01f), C(0.06f, 0.03f, 0.02f), gr * (gL - y) * 3f);
            // des traits presque lisibles — marques hesitantes
            float z1 = Seg(x, y, 0.28f, 0.28f, 0.30f, 0.62f) - 0.012f * (1 - (y - 0.28f) * 1.2f);
            float z2 = Seg(x, y, 0.29f, 0.55f, 0.45f, 0.66f) - 0.006f;
            float z3 = Seg(x, y, 0.295f, 0.50f, 0.17f, 0.62f) - 0.005f;
            float notOne = Mathf.Abs(x - 0.42f) < 0.0025f && y < 0.645f && y > 0.53f ? -1f : 1f;
            float dot2 = Mathf.Min(El(x, y, 0.42f, 0.52f, 0.016f, 0.016f), El(x, y, 0.42f, 0.47f, 0.02f, 0.04f));
            if (Mathf.Min(z1, Mathf.Min(z2, z3)) < 0 || notOne < 0 || dot2 < 0) bg = C(0.01f, 0.008f, 0.008f);
            return bg;
        }
    }
}
