/*
 * Holds the geometry and helpers behind the mouse skin. Build measures each renderer with
 * LocalBox, creates the shared materials and ear mesh once, and gives every skin its own tail
 * mesh. LateUpdate then calls Visible, Act and EaseOutBack each frame, and UpdateTail rewrites
 * that tail mesh's vertex arrays in place through TailShape. The debug mannequin is a player clone
 * registered under PreviewKey through StepClone, so it goes through the same build and update path
 * as any other clone.
 */
using System.Collections.Generic;
using UnityEngine;

namespace NorteRix;

internal static partial class MouseSkin
{
    /// <summary>
    /// Gives the renderer's box in root-local space, so measurements do not depend on the body's
    /// world scale. It returns false when there is no mesh, and for the skin's own CreatureSouris
    /// objects so the ears and tail never skew a later measurement.
    /// </summary>
    private static bool LocalBox(Renderer r, Transform root, out Vector3 mn, out Vector3 mx)
    {
        mn = Vector3.one * 1e9f; mx = -Vector3.one * 1e9f;
        Mesh mesh = null;
        if (r is SkinnedMeshRenderer sk) mesh = sk.sharedMesh;
        else if (r is MeshRenderer) { var f = r.GetComponent<MeshFilter>(); mesh = f ? f.sharedMesh : null; }
        if (!mesh || r.name.StartsWith("CreatureSouris")) return false;
        var b = mesh.bounds;
        for (int i = 0; i < 8; i++)
        {
            // The three low bits of i pick the sign on each axis, so the loop visits all 8
            // corners; for example i=5 (binary 101) gives (+1,-1,+1).
            var o = new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1);
            var local = root.InverseTransformPoint(r.transform.TransformPoint(b.center + Vector3.Scale(b.extents, o)));
            mn = Vector3.Min(mn, local); mx = Vector3.Max(mx, local);
        }
        return true;
    }

    private static void Materials()
    {
        // All three materials are created together, so checking fur alone is enough.
        if (fur) return;
        var sh = Shader.Find("Standard");
        // If the Standard shader is not found, the shader is borrowed from the default material of
        // a temporary sphere, which is then destroyed.
        if (!sh) { var p = GameObject.CreatePrimitive(PrimitiveType.Sphere); sh = p.GetComponent<Renderer>().sharedMaterial.shader; Object.Destroy(p); }
        fur = Mat(sh, "CreatureSourisFourrure", new Color(0.50f, 0.46f, 0.44f), 0.12f);
        pink = Mat(sh, "CreatureSourisRose", new Color(0.97f, 0.62f, 0.68f), 0.30f);
        tailMat = Mat(sh, "CreatureSourisQueue", new Color(0.90f, 0.60f, 0.63f), 0.38f);
    }

    private static Material Mat(Shader sh, string name, Color c, float gloss)
    {
        var m = new Material(sh) { name = name, color = c, hideFlags = HideFlags.DontSave };
        if (m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness", gloss);
        if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", 0f);
        return m;
    }

    // Ajoute un triangle, retourné si besoin pour que sa face regarde vers want.
    private static void Tri(List<int> t, List<Vector3> v, int a, int b, int c, Vector3 want)
    {
        // A negative dot product between the face normal and want means the winding faces away
        // from want, so swapping b and c reverses it.
        if (Vector3.Dot(Vector3.Cross(v[b] - v[a], v[c] - v[a]), want) < 0) { int k = b; b = c; c = k; }
        t.Add(a); t.Add(b); t.Add(c);
    }

    private static Mesh BuildEar()
    {
        const int EarRings = 8, EarSides = 28;
        // Disque en coordonnées polaires (ρ, a), un peu étiré en hauteur et
        // resserré vers le bas ; la face avant et la face arrière sont bombées
        // en z.
        Vector3 P(float rho, float a, bool front)
        {
            // The bulge is 1 at the centre and 0 at the rim. The front face runs from -0.11 at the
            // centre to 0.05 at the rim, and the back face from -0.25 to -0.05, so the disc is
            // cupped toward -z.
            float z = 1f - rho * rho;
            // Only the lower half narrows: at a=-π/2 the width factor is 0.82.
            float flare = Mathf.Sin(a) < 0f ? 1f - 0.18f * Mathf.Pow(-Mathf.Sin(a), 2f) : 1f;
            float rz = front ? 0.05f - 0.16f * z : -0.05f - 0.20f * z;
            // The 1.12 stretch and the 0.92 offset put the lowest rim point at y=-0.20 and the top
            // at 2.04, so the ear's pivot sits near its base.
            return new Vector3(Mathf.Cos(a) * rho * flare, Mathf.Sin(a) * rho * 1.12f + 0.92f, rz);
        }
        var v = new List<Vector3>();
        int Center(bool front) { v.Add(P(0, 0, front)); return v.Count - 1; }

        var fleshT = new List<int>(); var inT = new List<int>();
        // Slot r*EarSides+k holds ring r, spoke k; ring 0 is never filled because each face has
        // its own centre vertex.
        var idx = new int[2, (EarRings + 1) * EarSides];
        for (int e = 0; e < 2; e++)
        {
            bool front = e == 0;
            int c = Center(front);
            for (int r = 1; r <= EarRings; r++) for (int k = 0; k < EarSides; k++)
            { idx[e, r * EarSides + k] = v.Count; v.Add(P(r / (float)EarRings, k * Mathf.PI * 2 / EarSides, front)); }
            var want = front ? Vector3.forward : Vector3.back;   // face du disque, vue de l'extérieur
            for (int k = 0; k < EarSides; k++)
            {
                int k2 = (k + 1) % EarSides;
                Tri(front ? inT : fleshT, v, c, idx[e, EarSides + k], idx[e, EarSides + k2], want);
                for (int r = 1; r < EarRings; r++)
                {
                    // With 8 rings, EarRings*3/4 is 6, so rings 1 to 5 on the front (plus the
                    // centre fan) use the pink submesh and the outer band stays fur.
                    bool inside = front && r < EarRings * 3 / 4;
                    var t = inside ? inT : fleshT;
                    int a0 = idx[e, r * EarSides + k], b0 = idx[e, r * EarSides + k2];
                    int c0 = idx[e, (r + 1) * EarSides + k], d0 = idx[e, (r + 1) * EarSides + k2];
                    Tri(t, v, a0, c0, d0, want); Tri(t, v, a0, d0, b0, want);
                }
            }
        }
        // Tranche : relie le bord de la face avant à celui de la face arrière.
        for (int k = 0; k < EarSides; k++)
        {
            int k2 = (k + 1) % EarSides;
            int f0 = idx[0, EarRings * EarSides + k], g0 = idx[0, EarRings * EarSides + k2];
            int f1 = idx[1, EarRings * EarSides + k], g1 = idx[1, EarRings * EarSides + k2];
            // This is the outward radial direction in the disc plane, with the 0.92 offset
            // removed, so the rim faces outward.
            var w = new Vector3(v[f0].x, v[f0].y - 0.92f, 0f);
            Tri(fleshT, v, f0, f1, g1, w); Tri(fleshT, v, f0, g1, g0, w);
        }
        var m = new Mesh { name = "CreatureSourisOreille", hideFlags = HideFlags.DontSave };
        m.SetVertices(v);
        // Submesh 0 is fur and submesh 1 is pink, in the same order as the sharedMaterials array
        // set in Build.
        m.subMeshCount = 2; m.SetTriangles(fleshT, 0); m.SetTriangles(inT, 1);
        m.RecalculateNormals(); m.RecalculateBounds();
        return m;
    }

    private static Mesh NewTailMesh(Skin s)
    {
        // 17 rings of 8 vertices plus one tip vertex gives 137.
        int n = (Segs + 1) * Sides + 1;
        s.V = new Vector3[n]; s.N = new Vector3[n];
        var m = new Mesh { name = "CreatureSourisQueue", hideFlags = HideFlags.DontSave };
        m.MarkDynamic();
        // The first shape is taken at full length (k=1), so the winding checks below use the real
        // outward normals.
        TailShape(s, 0, 1);
        var vl = new List<Vector3>(s.V);
        var tl = new List<int>();
        for (int i = 0; i < Segs; i++) for (int k = 0; k < Sides; k++)
        {
            int k2 = (k + 1) % Sides;
            int a = i * Sides + k, b = i * Sides + k2, c = (i + 1) * Sides + k, d = (i + 1) * Sides + k2;
            // The ring normal at a is the outward direction, so every side face points away from
            // the tube axis.
            Tri(tl, vl, a, c, d, s.N[a]); Tri(tl, vl, a, d, b, s.N[a]);
        }
        int end = n - 1;
        // The tip cap fans toward the final vertex, with faces pointing along the tail's end
        // tangent.
        for (int k = 0; k < Sides; k++) { int a = Segs * Sides + k, b = Segs * Sides + (k + 1) % Sides; Tri(tl, vl, a, b, end, s.N[end]); }
        m.vertices = s.V; m.normals = s.N; m.SetTriangles(tl, 0);
        // Bornes larges et fixes : les sommets bougent à chaque image.
        m.bounds = new Bounds(Vector3.back * s.L * 0.5f, Vector3.one * s.L * 2.2f);
        return m;
    }

    private static void UpdateTail(Skin s, float time)
    {
        // Passing s.K makes the tail length grow with the appearance.
        TailShape(s, time, s.K);
        s.TailMesh.vertices = s.V;
        s.TailMesh.normals = s.N;
    }

    // Ligne centrale courbe qui ondule, puis anneau autour. K la fait pousser
    // avec l'apparition au lieu d'apparaître toute faite.
    private static void TailShape(Skin s, float time, float k)
    {
        // SmoothStep eases the length and never lets it fall below 2%; for example k=0.5 gives
        // half the length.
        float L = s.L * Mathf.Max(0.02f, Mathf.SmoothStep(0, 1, k));
        Vector3 C(float u)
        {
            // Both waves are scaled by u, so the root stays still and the tip swings up to about
            // 0.27 L. The -u phase terms make the wave travel toward the tip.
            float wag = Mathf.Sin(time * 2.3f + s.Seed - u * 3.6f) * 0.24f * L * u
                      + Mathf.Sin(time * 5.1f + s.Seed * 2f - u * 7.0f) * 0.03f * L * u;
            float sag = Mathf.Sin(time * 1.3f + s.Seed) * 0.05f * L * u * u;
            // At u=1 the z term gives -0.88 L, and y is -0.20 L + 0.50 L = 0.30 L plus sag, so the
            // tail curls upward at its end.
            return new Vector3(wag, -0.20f * L * u + 0.50f * L * u * u * u + sag, -L * u * (1f - 0.12f * u * u));
        }
        for (int i = 0; i <= Segs; i++)
        {
            float u = i / (float)Segs;
            var p = C(u);
            // The tangent is a central difference clamped to [0,1], so both ends still get a valid
            // direction.
            var ru = ((C(Mathf.Min(1, u + 0.02f)) - C(Mathf.Max(0, u - 0.02f))).normalized);
            // Repère attaché au tube : « droite » = horizontale de la tangente.
            var right = Vector3.Cross(ru, Vector3.up);
            // When the tangent is vertical the cross product vanishes, so Vector3.right is used
            // instead.
            right = right.sqrMagnitude > 1e-6f ? right.normalized : Vector3.right;
            var up = Vector3.Cross(right, ru).normalized;
            // The 0.8 exponent thins the radius a little faster than linearly, from R0 toward R1.
            float r = Mathf.Lerp(s.R0, s.R1, Mathf.Pow(u, 0.8f));
            for (int j = 0; j < Sides; j++)
            {
                float a = j * Mathf.PI * 2 / Sides;
                var dir = right * Mathf.Cos(a) + up * Mathf.Sin(a);
                s.V[i * Sides + j] = p + dir * r; s.N[i * Sides + j] = dir;
            }
            // The tip vertex sits R1 past the last ring's centre, so the tail ends in a point
            // rather than an open ring.
            if (i == Segs) { s.V[s.V.Length - 1] = p + ru * s.R1; s.N[s.N.Length - 1] = ru; }
        }
    }

    // ---------------- sonde : un mannequin souris ----------------
    // Un clone posé devant le joueur, traité par le même chemin que les autres
    // clones, mais toujours à l'état plein.

    internal static void PlacePreview() { KillPreview(); }   // l'aperçu se re-pose à l'activation

    // Le mannequin est posé au sol devant la caméra, puis tourne sur lui-même
    // ou, en mode balle, parcourt un cercle.
    private static void UpdatePreview()
    {
        if (!DebugPreview) { KillPreview(); return; }
        var pa = PlayerAvatar.instance; var cam = Camera.main;
        if (!pa || !cam || !CreatureManager.I) return;
        // Ball mode always uses the small mannequin.
        bool wantTiny = DebugPreviewTiny || DebugPreviewBall;
        // Changing between small and full size rebuilds the mannequin.
        if (preview && previewTiny != wantTiny) KillPreview();
        if (!preview)
        {
            try { preview = BotManager.CloneVisual(pa, CreatureManager.I, false); }
            catch (System.Exception e) { Plugin.Log.LogWarning("Creature : [Souris] apercu impossible : " + e.Message); DebugPreview = false; return; }
            // Any failure turns the probe off, so it is not retried every frame.
            if (!preview) { DebugPreview = false; return; }
            preview.name = "CreatureSourisApercu";
            previewTiny = wantTiny;
            // The factor Small.LocalScale (never below 0.03) is divided out of the clone's scale.
            // The configured small size, clamped to [0.03, 0.95], is then applied only in tiny
            // mode.
            float pavS = Mathf.Max(0.03f, Small.LocalScale);
            var basePav = preview.transform.localScale / pavS;
            float itTiny = Mathf.Clamp((float)Cfg.PetitTaille, 0.03f, 0.95f);
            preview.transform.localScale = basePav * (previewTiny ? itTiny : 1f);
            // The camera's forward is flattened to the ground plane, with Vector3.forward as the
            // fallback when the camera looks straight down.
            var at = cam.transform.forward; at.y = 0; at = at.sqrMagnitude > 1e-3f ? at.normalized : Vector3.forward;
            float dist = DebugPreviewBall ? 1.1f : previewTiny ? 0.5f : 2.2f;
            var spot = cam.transform.position + at * dist;
            int mask = LayerMask.GetMask("Default");
            // If a wall blocks the line of sight, the spot is pulled 0.3 m back in front of it.
            if (Physics.Linecast(cam.transform.position, spot, out var hw, mask, QueryTriggerInteraction.Ignore)) spot = hw.point - at * 0.3f;
            // The spot then drops to the floor, searching from 0.3 m above it down to 6 m.
            if (Physics.Raycast(spot + Vector3.up * 0.3f, Vector3.down, out var hf, 6f, mask, QueryTriggerInteraction.Ignore)) spot = hf.point;
            preview.transform.position = spot;
            previewHome = spot; previewAng = 0;
            preview.transform.rotation = Quaternion.LookRotation(at, Vector3.up);
            Hud.Message("[Test] Mannequin souris pose devant toi", 2.5f);
        }
        if (DebugPreviewBall)
        {
            // Le mannequin parcourt un cercle au sol, tourné vers où il va.
            if (!DebugPreviewStill) previewAng += Time.deltaTime * 0.9f;
            // The circle has a radius of 0.45 m around the home spot; at 0.9 rad/s one lap takes
            // about 7 s.
            var at = previewHome + new Vector3(Mathf.Cos(previewAng), 0, Mathf.Sin(previewAng)) * 0.45f;
            int rm = LayerMask.GetMask("Default");
            if (Physics.Raycast(at + Vector3.up * 0.4f, Vector3.down, out var hh, 2f, rm, QueryTriggerInteraction.Ignore)) at.y = hh.point.y;
            // This is the circle's tangent, so the mannequin faces the way it moves.
            var move = new Vector3(-Mathf.Sin(previewAng), 0, Mathf.Cos(previewAng));
            preview.transform.SetPositionAndRotation(at, Quaternion.LookRotation(move, Vector3.up));
            RatBalls.PreviewBall(at, true);
        }
        else
        {
            RatBalls.PreviewBall(Vector3.zero, false);
            // Mannequin tournant : c'est ainsi qu'on juge.
            if (!DebugPreviewStill) preview.transform.Rotate(Vector3.up, 30f * Time.deltaTime, Space.World);
        }
        // A scale of 0 gives a target of 1, and PreviewKey skips the full-size shortcut in
        // StepClone, so the skin is built at once.
        StepClone(PreviewKey, preview.transform, 0f, 0f);     // la sonde montre l'état plein
        // The full target is set again every frame.
        if (skins.TryGetValue(PreviewKey, out var s)) s.Target = 1f;   // apparition immédiate
    }

    private static void KillPreview()
    {
        // The entry is removed so LateUpdate never touches destroyed objects.
        if (skins.TryGetValue(PreviewKey, out var s)) { Destroy(s); skins.Remove(PreviewKey); }
        if (preview) Object.Destroy(preview);
        preview = null;
        RatBalls.PreviewBall(Vector3.zero, false);
    }

    // Sans sonde, on considère le corps visible.
    private static bool Visible(Renderer probe) => !probe || (probe.enabled && probe.gameObject.activeInHierarchy);
    /// <summary>
    /// SetActive is called only when the state actually changes.
    /// </summary>
    private static void Act(GameObject g, bool on) { if (g && g.activeSelf != on) g.SetActive(on); }

    private static float EaseOutBack(float x)
    {
        // Shifting x into [-1,0] gives 0 at K=0 and 1 at K=1 with an overshoot between; for
        // example K=0.8 gives about 1.047.
        x = Mathf.Clamp01(x) - 1f;
        return 1 + 2.70158f * x * x * x + 1.70158f * x * x;
    }

    private static void Destroy(Skin s)
    {
        if (s == null) return;
        // Only objects owned by this skin are destroyed; the ear mesh and the materials are shared
        // statics and stay alive.
        if (s.EarL) Object.Destroy(s.EarL);
        if (s.EarR) Object.Destroy(s.EarR);
        if (s.Tail) Object.Destroy(s.Tail);
        if (s.TailMesh) Object.Destroy(s.TailMesh);
    }

    // Même squelette que le joueur : on retrouve l'os du clone par le chemin
    // de noms depuis la racine.
    private static Transform Same(Transform srcRoot, Transform bone, Transform cloneRoot)
    {
        // Returns null for bones that are not under the player's visual.
        if (!bone || !bone.IsChildOf(srcRoot)) return null;
        if (bone == srcRoot) return cloneRoot;
        var path = new List<string>();
        // The names are collected from the bone up to the root, then reversed and joined as
        // "A/B/C" for Find, which returns null if the clone's hierarchy differs.
        for (var t = bone; t && t != srcRoot; t = t.parent) path.Add(t.name);
        path.Reverse();
        return cloneRoot.Find(string.Join("/", path));
    }
}
