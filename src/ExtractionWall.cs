/*
 * Draws a translucent hexagon-patterned wall on the face of the extraction zone nearest the local
 * creature's monster, while ExtractionZone.Forbids holds. Each frame, Update asks
 * ExtractionZone.NearestWall for the closest outside face and eases a shared point and normal
 * toward it. It also fades alpha and push, and hides the object once alpha is near zero. Init
 * builds the material, texture, mesh and GameObject once; if it throws, failed keeps it from ever
 * retrying. Rebuild then rewrites the shared vertex, UV and colour arrays in place on every
 * visible frame.
 */
using System;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.Rendering;

namespace NorteRix;

// Un mur bleu à hexagones, dressé sur la paroi de la zone d'extraction la plus
// proche du Creature quand la règle lui interdit d'y entrer. Il s'allume à
// l'approche, suit la paroi en douceur, et une onde le parcourt quand le
// Creature est collé contre lui.
internal static class ExtractionWall
{
    /// <summary>
    /// Vertices per side of the grid: 16 x 16 = 256 vertices forming 15 x 15 quads.
    /// </summary>
    private const int N = 16;

    // Largeur, hauteur, taille d'une case de texture (en mètres).
    private const float W = 4.6f, H = 3.4f, Cell = 0.55f;

    private static UnityEngine.GameObject go;
    private static UnityEngine.Mesh mesh;
    private static UnityEngine.Material mat;
    private static Texture2D hex;
    private static bool failed;

    /// <summary>
    /// Reused by Rebuild every frame to avoid allocation; index k = i * N + j, where row i goes up
    /// and column j goes across.
    /// </summary>
    private static readonly Vector3[] verts = new Vector3[N * N];
    private static readonly Vector2[] uvs = new Vector2[N * N];
    private static readonly Color[] cols = new Color[N * N];

    /// <summary>
    /// Set when point and normal hold a wall position; cleared only once alpha fades out, so the
    /// next appearance snaps rather than glides.
    /// </summary>
    private static bool has;
    private static float alpha;
    private static float push;
    private static Vector3 point;
    private static Vector3 normal;

    // Chaque frame : allume le mur face au Creature quand il approche de la zone interdite.
    internal static void Update(CreatureManager m)
    {
        var dt = Time.deltaTime;
        var target = 0f;
        var dist = 99f;
        // If any condition fails, target stays 0 and dist stays 99, so alpha and push both fade to
        // zero.
        var walling = m.Active && m.IsLocalCreature && m.MonsterPresent && ExtractionZone.Forbids;
        var floorY = 0f;

        if (walling)
        {
            var agent = m.Monster.enemy;
            var npos = agent && agent.NavMeshAgent ? agent.NavMeshAgent.transform.position : m.Monster.transform.position;
            floorY = npos.y;

            // With target = 1 - (dist - 0.2) / 2.6, a distance of 1.5 m gives 0.5, and anything at
            // or under 0.2 m gives full strength.
            if (ExtractionZone.NearestWall(npos, 0.6f, out var p, out var n, out dist))
            {
                // Le mur s'allume dès 2,8 m.
                target = Mathf.Clamp01(1f - (dist - 0.2f) / 2.6f);

                // Au-delà de 2 m il saute sur la nouvelle paroi ; sinon il y glisse.
                if (!has || (p - point).sqrMagnitude > 4f)
                {
                    point = p;
                    normal = n;
                    has = true;
                }
                else
                {
                    // Frame-rate-independent easing: at 60 fps, dt ≈ 0.0167 gives rx ≈ 0.15 of the
                    // remaining gap per frame.
                    var rx = 1f - Mathf.Exp(-dt * 10f);
                    point = Vector3.Lerp(point, p, rx);
                    normal = Vector3.Slerp(normal, n, rx).normalized;
                }
            }
        }

        // A full fade takes 0.4 s for alpha and 0.5 s for push; push only rises while the monster
        // is within 0.3 m.
        alpha = Mathf.MoveTowards(alpha, target, dt * 2.5f);
        push = Mathf.MoveTowards(push, dist < 0.3f ? 1f : 0f, dt * 2f);

        if (alpha <= 0.01f || !has)
        {
            if (go && go.activeSelf) go.SetActive(false);
            if (alpha <= 0.01f) has = false;
            return;
        }

        // If Init has failed, nothing is ever shown.
        if (!Init()) return;
        if (!go.activeSelf) go.SetActive(true);

        Rebuild(floorY);
    }

    private static void Rebuild(float floorY)
    {
        // The wall lies in the vertical plane spanned by world up and across. It is W wide and
        // centred on point, starts 0.2 m below the floor, and sits 0.02 m out along the normal.
        var up = normal;
        var across = Vector3.Cross(Vector3.up, up).normalized;

        var origin = new Vector3(point.x, floorY - 0.2f, point.z) + up * 0.02f;
        var t = Time.time;

        // Centre de l'effet, à 1,3 m de haut au milieu du mur.
        const float slope = 1.3f;
        for (var i = 0; i < N; i++)
        {
            for (var j = 0; j < N; j++)
            {
                var u = j / (float)(N - 1) - 0.5f;
                var v = i / (float)(N - 1);
                var along = across * (u * W) + Vector3.up * (v * H);
                var pt = origin + along;

                var k = i * N + j;
                verts[k] = pt;
                var ah = Vector3.Dot(pt, across);
                // UVs come from world position, so the hex pattern stays fixed in the world while
                // the wall slides; V divides world height by a fixed factor.
                uvs[k] = new Vector2(ah / Cell, pt.y / 0.95262796f);

                // Tache centrale qui s'estompe vers les bords.
                var a = u * 2f;
                // a runs from -1 to 1 across the width, and b is the height offset from 1.3 m
                // divided by 1.7. dEdge is 0 at the centre, and hexCell falls off over 0.35 to 1.
                var b = (v * H - slope) / 1.7f;
                var dEdge = Mathf.Sqrt(a * a + b * b);
                var hexCell = 1f - Sanctuary.Smooth(0.35f, 1f, dEdge);

                // Onde circulaire qui part du centre quand le Creature pousse contre le mur.
                var dist = Mathf.Sqrt(u * W * u * W + (v * H - slope) * (v * H - slope));
                const float period = 2.4f;
                // The ring radius grows from 0 to 2.4 m in each cycle of about 1.11 s. bgWave is a
                // Gaussian band about 0.25 m wide that weakens as the ring grows and is zero when
                // push is 0.
                var swell = Mathf.Repeat(t * 0.9f, 1f) * period;
                var bgWave = push * Mathf.Exp(-Mathf.Pow((dist - swell) / 0.25f, 2f)) * (1f - swell / period);

                var ripple = hexCell * (Cell + 0.45f * push) + bgWave * 0.8f;
                cols[k] = new Color(0.38f + 0.30f * bgWave, 0.68f + 0.20f * bgWave, 1f,
                    Mathf.Clamp01(ripple * alpha * 0.85f));
            }
        }

        mesh.vertices = verts;
        mesh.uv = uvs;
        mesh.colors = cols;
        // Needed because the vertices move every frame; stale bounds would cull the wall wrongly.
        mesh.RecalculateBounds();
    }

    private static bool Init()
    {
        if (go) return true;
        if (failed) return false;
        try
        {
            var shader = Shader.Find("Sprites/Default") ?? Shader.Find("UI/Default");
            if (!shader) throw new Exception("shader introuvable");

            hex = MakeHex(128, 222);
            // Queue 3050 draws after Unity's default transparent queue of 3000.
            mat = new Material(shader)
            {
                hideFlags = HideFlags.HideAndDontSave,
                mainTexture = hex,
                renderQueue = 3050,
            };

            mesh = new Mesh { name = "CreatureMurExtraction", hideFlags = HideFlags.HideAndDontSave };
            // Hints that the vertex data is rewritten every frame.
            mesh.MarkDynamic();

            // This is 15 * 15 * 6 = 1350 indices. Each quad has a at the bottom-left, b to its
            // right, d above a and e diagonal to a, split into triangles (a, d, e) and (a, e, b).
            var tris = new int[(N - 1) * (N - 1) * 6];
            var q = 0;
            for (var i = 0; i < N - 1; i++)
            {
                for (var j = 0; j < N - 1; j++)
                {
                    int a = i * N + j;
                    int b = a + 1;
                    int d = a + N;
                    int e = d + 1;
                    tris[q++] = a; tris[q++] = d; tris[q++] = e;
                    tris[q++] = a; tris[q++] = e; tris[q++] = b;
                }
            }
            // Vertices are assigned before triangles so the indices up to 255 are in range;
            // Rebuild fills in the real values.
            mesh.vertices = verts;
            mesh.uv = uvs;
            mesh.colors = cols;
            mesh.triangles = tris;

            go = new UnityEngine.GameObject("CreatureMurExtraction");
            UnityEngine.Object.DontDestroyOnLoad(go);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = mat;
            mr.shadowCastingMode = ShadowCastingMode.Off;
            mr.receiveShadows = false;
            go.SetActive(false);
            return true;
        }
        catch (Exception e)
        {
            failed = true;
            Plugin.Log.LogWarning("Creature : mur de l'extracteur indisponible (" + e.Message + ")");
            return false;
        }
    }

    // Texture d'hexagones en blanc, motif porté par l'alpha.
    private static Texture2D MakeHex(int w, int h)
    {
        // Uses Repeat wrapping because the UVs grow without bound with world coordinates.
        var tex = new Texture2D(w, h, TextureFormat.RGBA32, true)
        {
            name = "CreatureHexagones",
            hideFlags = HideFlags.HideAndDontSave,
            wrapMode = TextureWrapMode.Repeat,
            filterMode = FilterMode.Trilinear,
            anisoLevel = 4,
        };
        var px = new Color32[w * h];
        for (var y = 0; y < h; y++)
        {
            for (var x = 0; x < w; x++)
            {
                // y is scaled by √3 so one tile holds two hex lattices offset by half a cell; c is
                // the offset to the nearer centre.
                var p = new Vector2((x + 0.5f) / w, (y + 0.5f) / h * 1.7320508f);
                var a = new Vector2(Mod(p.x, 1f) - 0.5f, Mod(p.y, 1.7320508f) - 0.8660254f);
                var b = new Vector2(Mod(p.x - 0.5f, 1f) - 0.5f, Mod(p.y - 0.8660254f, 1.7320508f) - 0.8660254f);
                var c = a.sqrMagnitude < b.sqrMagnitude ? a : b;

                var q = new Vector2(Mathf.Abs(c.x), Mathf.Abs(c.y));
                // d is the hexagon distance from the centre, and edge = 0.5 - d is how far the
                // pixel lies inside the cell border.
                var d = Mathf.Max(Vector2.Dot(q, new Vector2(0.5f, 0.8660254f)), q.x);
                var edge = 0.5f - d;

                // Trait fin sur les arêtes, avec un léger fond de case plus dense au bord.
                const float lw = 0.045f;
                var stroke = 1f - Sanctuary.Smooth(0f, lw, edge);
                var interior = 0.1f + 0.12f * (1f - Mathf.Clamp01(edge / 0.5f));

                var lum = Mathf.Clamp01(stroke * 0.95f + interior);
                px[y * w + x] = new Color32(255, 255, 255, (byte)(lum * 255f));
            }
        }
        tex.SetPixels32(px);
        // Builds the mipmaps and then makes the texture non-readable.
        tex.Apply(true, true);
        return tex;
    }

    private static float Mod(float a, float m)
    {
        // Floor-based modulo stays non-negative: Mod(-0.25, 1) = 0.75, whereas % would give -0.25.
        return a - m * Mathf.Floor(a / m);
    }
}
