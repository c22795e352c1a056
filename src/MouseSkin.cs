using System.Collections.Generic;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace NorteRix;

// Souris : le dernier stade du rétrécissement. On pose deux oreilles sur la
// tête, mesurée sur le corps lui-même, et une queue qui repart de l'arrière
// du bassin. Les oreilles suivent l'os de la tête, la queue l'os des jambes ;
// la queue n'est animée qu'à proximité de la caméra.
internal static partial class MouseSkin
{
    private static readonly Dictionary<object, Skin> skins = new Dictionary<object, Skin>();
    private static readonly List<object> tmp = new List<object>();

    internal static bool DebugPreview;

    // Sonde : le mannequin d'aperçu est posé à la petite taille configurée.
    internal static bool DebugPreviewTiny;
    internal static bool DebugPreviewStill;
    // Force la peau pleine, quelle que soit la taille.
    internal static bool DebugForce;

    // Sonde : l'aperçu se déplace aussi sur un cercle au sol. Sans effet en jeu.
    internal static bool DebugPreviewBall;
    private static Vector3 previewHome;
    private static float previewAng;
    private static GameObject preview;
    private static bool previewTiny;

    // Clé de l'aperçu, distincte de tout vrai PlayerAvatar.
    private static readonly object PreviewKey = new object();
    private sealed class Skin
    {
        public Transform Root;
        public GameObject EarL, EarR, Tail;
        public Mesh TailMesh;
        public Vector3[] V, N;
        public Renderer Probe;            // renderer visible le plus grand, jugement de cachette
        public float K, Target;           // apparition 0 → 1
        public float L, R0, R1;           // dimensions de la queue, en mètres
        public float Seed;                // phase du sillage, propre à la souris
        public float EarSize;             // taille des oreilles, fraction de la tête
        public int SeenFrame;
    }

    // Maillage de l'oreille : un disque bombé, aplati d'avant en arrière, un peu
    // resserré vers le bas. Deux sous-maillages : la chair et l'intérieur rose
    // (l'avant de l'oreille). Généré une fois, partagé par les deux oreilles.
    private const int Segs = 16, Sides = 8;
    private static Mesh earMesh;
    private static Material fur, pink, tailMat;
    private static bool logged, failed;

    internal static bool Enabled => Cfg.SkinSouris == null || Cfg.SkinSouris.B;

    internal static void StepPlayer(PlayerAvatar p, float scale, float tiny)
    {
        var v = p && p.playerAvatarVisuals ? p.playerAvatarVisuals : null;
        if (!v) return;
        Step(p, v.transform, scale, tiny, v.attachPointTopHeadMiddle, v.headUpTransform, v.legTwistTransform);
    }

    internal static void StepClone(object key, Transform cloneRoot, float scale, float tiny)
    {
        var v = PlayerAvatar.instance ? PlayerAvatar.instance.playerAvatarVisuals : null;
        if (!cloneRoot) return;
        // The path-based bone lookup is skipped when a skin already sits on this root, or when the
        // clone is at full size. In that second case Step gets no bones, and a build would place
        // everything from root-space estimates.
        if ((skins.TryGetValue(key, out var cur) && cur.Root == cloneRoot)
            || (!DebugForce && scale >= 0.999f && key != PreviewKey)) { Step(key, cloneRoot, scale, tiny, null, null, null); return; }
        Transform head = null, headUp = null, legs = null;
        if (v)
        {
            // Même squelette que le joueur : la tête et le bassin se retrouvent
            // au chemin près, sans qu'on ait à deviner le rig des clones.
            head = Same(v.transform, v.attachPointTopHeadMiddle, cloneRoot);
            headUp = Same(v.transform, v.headUpTransform, cloneRoot);
            legs = Same(v.transform, v.legTwistTransform, cloneRoot);
        }
        Step(key, cloneRoot, scale, tiny, head, headUp, legs);
    }

    private static void Step(object key, Transform root, float scale, float tiny, Transform head, Transform headUp, Transform legs)
    {
        if (failed || !root) return;
        // Target appearance from the shrink. Example: scale 0.5 with tiny 0.25 gives (1-0.5)/0.75
        // = 0.67. Scale 1 gives 0, and any scale at or below tiny gives 1. The 0.01 floor keeps
        // the division finite when tiny reaches 1.
        float tgt = DebugForce ? 1 : Enabled ? Mathf.Clamp01((1 - scale) / Mathf.Max(0.01f, 1 - tiny)) : 0;
        // A skin is rebuilt when the key is new, when its root was destroyed, or when the same key
        // now points at another root.
        if (!skins.TryGetValue(key, out var s) || !s.Root || s.Root != root)
        {
            // Nothing is built below this threshold. A skin that already exists still gets its
            // target updated, so it can fade back down to 0.
            if (tgt <= 0.001f) return;                    // pas encore assez petit : on ne construit rien
            if (s != null) Destroy(s);                    // le visuel a été reconstruit
            try { s = Build(root, head, headUp, legs); }
            catch (System.Exception e) { failed = true; Plugin.Log.LogWarning("Creature : [Souris] skin impossible : " + e); return; }
            skins[key] = s;
        }
        s.Target = tgt;
        // LateUpdate drops any skin whose key has not been stepped for more than 30 frames.
        s.SeenFrame = Time.frameCount;
    }

    // Tout se joue ici, après l'animation : les oreilles ne sont pas des os.
    internal static void LateUpdate(CreatureManager m)
    {
        UpdatePreview();
        if (skins.Count == 0) return;
        float dt = Time.deltaTime, now = Time.time;
        // La queue (137 sommets) ne se rejoue qu'à moins de 40 m de la caméra.
        var cam = Camera.main;
        var camPos = cam ? cam.transform.position : Vector3.zero;
        tmp.Clear();
        foreach (var kv in skins)
        {
            var s = kv.Value;
            // Expired skins are only queued here. They are removed after the loop because the
            // dictionary cannot change while it is being enumerated.
            if (!s.Root || Time.frameCount - s.SeenFrame > 30) { tmp.Add(kv.Key); continue; }
            // K moves 3 units per second, so going from 0 to full takes about 0.33 s.
            s.K = Mathf.MoveTowards(s.K, s.Target, dt * 3f);
            bool vis = s.K > 0.005f && Visible(s.Probe);   // hors de sa cachette, on ne montre rien
            Act(s.EarL, vis); Act(s.EarR, vis); Act(s.Tail, vis);
            if (!vis) continue;
            // EaseOutBack overshoots by about 10% near K 0.58, so the ear briefly grows past
            // EarSize before settling.
            float sz = EaseOutBack(s.K) * s.EarSize;       // une oreille pousse, on ne la voit pas glisser
            s.EarL.transform.localScale = Vector3.one * sz;
            s.EarR.transform.localScale = Vector3.one * sz;
            // 1600 is 40 m squared, compared against the squared distance. With no camera,
            // distance is measured from the world origin.
            if ((s.Root.position - camPos).sqrMagnitude < 1600f)
                UpdateTail(s, now);
        }
        foreach (var k in tmp) { Destroy(skins[k]); skins.Remove(k); }
    }

    internal static void Clear()
    {
        foreach (var s in skins.Values) Destroy(s); skins.Clear();
        KillPreview();
    }

    // ---------------- construction ----------------

    private static Skin Build(Transform root, Transform head, Transform headUp, Transform legs)
    {
        Materials();
        if (!earMesh) earMesh = BuildEar();

        // Mesh de la tête de CE corps (invariant d'échelle : on mesure en local).
        var headMin = Vector3.one * 1e9f; var headMax = -Vector3.one * 1e9f;
        float topAll = -1e9f, botAll = 1e9f;
        var others = new List<(Vector3 mn, Vector3 mx)>();
        Renderer probe = null; float best = -1;
        foreach (var r in root.GetComponentsInChildren<Renderer>(true))
        {
            if (!r || r is ParticleSystemRenderer) continue;
            if (!LocalBox(r, root, out var mn, out var mx)) continue;
            topAll = Mathf.Max(topAll, mx.y); botAll = Mathf.Min(botAll, mn.y);
            // La tête est ce que porte headUp.
            bool isHead = headUp && r.transform.IsChildOf(headUp);
            if (isHead) { headMin = Vector3.Min(headMin, mn); headMax = Vector3.Max(headMax, mx); }
            else others.Add((mn, mx));
            float surf = (mx - mn).sqrMagnitude;
            // The probe is the enabled renderer with the largest box diagonal.
            if (surf > best && r.enabled) { best = surf; probe = r; }
        }
        // When no renderer could be measured, a height of 1.5 and a bottom of 0 are assumed.
        if (topAll < -1e8f) { topAll = 1.5f; botAll = 0; }

        var pivot = head ? root.InverseTransformPoint(head.position) : new Vector3(0, topAll, 0);
        // H runs from the lower of 0 and the lowest renderer up to the head pivot, and is at least
        // 0.3. Example: a pivot at 1.6 and a bottom at -0.1 give H 1.7 and EarSize 0.221.
        float H = Mathf.Max(0.3f, pivot.y - Mathf.Min(0f, botAll));
        // The measured head is used only if its box is non-empty and narrower than H. Otherwise
        // the head size comes from fixed fractions of H.
        bool hasHead = headMax.x > headMin.x && headMax.x - headMin.x < H;
        float halfW = hasHead ? (headMax.x - headMin.x) * 0.5f : 0.16f * H;
        float thick = hasHead ? headMax.y - headMin.y : 0.30f * H;
        float cx = hasHead ? (headMin.x + headMax.x) * 0.5f : pivot.x;
        float cz = hasHead ? (headMin.z + headMax.z) * 0.5f : pivot.z;
        float top = hasHead ? Mathf.Max(headMax.y, pivot.y) : pivot.y;

        var s = new Skin { Root = root, Probe = probe, Seed = Random.value * 10f };
        s.EarSize = 0.13f * H;

        int lay = root.gameObject.layer;
        Transform anchor = head ? head : root;
        // Oreilles : chair + intérieur clair, posées sur les côtés du haut de la
        // tête, légèrement inclinées vers l'extérieur.
        for (int sgn = -1; sgn <= 1; sgn += 2)
        {
            var ear = new GameObject(sgn < 0 ? "CreatureSourisOreilleG" : "CreatureSourisOreilleD");
            ear.layer = lay; ear.transform.SetParent(anchor, false);
            // Each ear sits sideways at 62% of the head half-width, but never less than 0.05 H. It
            // is lowered by 18% of the head thickness and pulled 0.02 H toward -z.
            var o = new Vector3(cx + sgn * Mathf.Max(halfW * 0.62f, 0.05f * H), top - 0.18f * thick, cz - 0.02f * H);
            ear.transform.position = root.TransformPoint(o);
            ear.transform.rotation = root.rotation * Quaternion.Euler(-8f, sgn * 22f, -sgn * 24f);
            // Ears start almost at zero scale and inactive. LateUpdate drives both their scale and
            // their visibility.
            ear.transform.localScale = Vector3.one * 0.001f;
            ear.AddComponent<MeshFilter>().sharedMesh = earMesh;
            var mr = ear.AddComponent<MeshRenderer>();
            mr.sharedMaterials = new[] { fur, pink };
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
            ear.SetActive(false);
            if (sgn < 0) s.EarL = ear; else s.EarR = ear;
        }
        // La taille est mesurée dans le repère du corps : on compense l'échelle
        // propre de l'os d'attache.
        float host = anchor.lossyScale.x > 1e-5f ? root.lossyScale.x / anchor.lossyScale.x : 1f;
        s.EarSize *= host;

        // Queue : à hauteur de bassin, derrière la plus reculée des pièces qui
        // traversent cette hauteur sans être plus profondes que le corps n'est haut.
        float backTop = Mathf.Min(0f, botAll) + 0.46f * H;
        float backZ = 1e9f;
        foreach (var (mn, mx) in others)
        {
            // Only pieces that cross the pelvis height and are shallower in z than H count. The
            // smallest z among them is the back.
            if (mn.y <= backTop && mx.y >= backTop && mx.z - mn.z < H)
                backZ = Mathf.Min(backZ, mn.z);
        }
        if (backZ > 1e8f) backZ = -0.14f * H;
        var tail = new GameObject("CreatureSourisQueue");
        tail.layer = lay; tail.transform.SetParent(legs ? legs : root, false);
        // The tail root is moved 0.03 H toward +z from that back face.
        tail.transform.position = root.TransformPoint(new Vector3(0, backTop, backZ + 0.03f * H));
        tail.transform.rotation = root.rotation;
        float hostT = (legs ? legs : root).lossyScale.x > 1e-5f ? root.lossyScale.x / (legs ? legs : root).lossyScale.x : 1f;
        tail.transform.localScale = Vector3.one * hostT;
        // Tube effilé : large à la racine, fin au bout. Longueur 0.75 H.
        s.L = 0.75f * H; s.R0 = 0.032f * H; s.R1 = 0.007f * H;
        s.TailMesh = NewTailMesh(s);
        tail.AddComponent<MeshFilter>().sharedMesh = s.TailMesh;
        var mr2 = tail.AddComponent<MeshRenderer>();
        mr2.sharedMaterial = tailMat;
        mr2.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
        tail.SetActive(false);
        s.Tail = tail;

        // Only the first skin built is logged.
        if (!logged)
        {
            logged = true;
            Plugin.Log.LogInfo($"Creature : [Souris] skin pose sur '{root.name}' : hauteur {H:0.00}, tete {(hasHead ? "mesuree" : "estimee")} " +
                $"(demi-largeur {halfW:0.00}, haut {top:0.00}), oreilles sur '{anchor.name}', queue sur '{(legs ? legs : root).name}' " +
                $"a y {backTop:0.00} z {backZ:0.00}, sonde '{(probe ? probe.name : "-")}'");
        }
        return s;
    }
}
