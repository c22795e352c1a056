/*
 * Builds and animates a pale blue barrier around the extraction room for the local view. Once a
 * generated level is active and both config switches are on, Update waits a short delay and then
 * calls Build. Build finds walkable openings on the edges of the extraction volumes, or falls back
 * to module connection points, and gives each opening a textured veil mesh, a strip of salt, a
 * point light and drifting crosses; the teleporter circle, when present, gets a ring instead.
 * Every created object goes into shared static lists that Animate reads on each call to fade veils
 * and crosses by distance from the viewer, and that Clear empties and destroys. After desertion, a
 * fall factor drives the veils into a flickering collapse, after which they are destroyed and not
 * rebuilt.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.UI;
using TMPro;
using Photon.Pun;

namespace NorteRix
{
    /// <summary>
    /// All state is static, so only one sanctuary exists at a time; Update is the entry point, and
    /// the debug and query members only read the lists that Build and BuildRing fill.
    /// </summary>
    internal static class Sanctuary
    {
        // Le sanctuaire borde la salle d'extraction : un voile bleu pâle sur chaque ouverture qui
        // la ferme, un anneau autour du cercle du téléporteur, du sel au sol et des croix qui
        // montent le long des voiles. Au déserteur, les voiles tombent puis sont détruits.

        private static readonly List<GameObject> objs = new List<GameObject>();
        /// <summary>
        /// Emptied by Clear along with the other lists; each veil's light is reached through
        /// Veil.L.
        /// </summary>
        private static readonly List<Lamp> lamps = new List<Lamp>();
        /// <summary>
        /// Level id the current build belongs to; when CreatureManager.CurrentLevelId returns a
        /// different id, Update clears everything and schedules a fresh build 2 s later.
        /// </summary>
        private static string level;
        /// <summary>
        /// Set once Build has been attempted for this level; Build resets it to ask for a retry,
        /// and Update forces it to true after the fall so nothing is rebuilt.
        /// </summary>
        private static bool built;
        /// <summary>
        /// Number of builds so far that found no opening; Build stops retrying after the sixth.
        /// </summary>
        private static int tries;
        /// <summary>
        /// readyAt is the Time.time after which Build runs, or -1 when nothing is scheduled; fall
        /// goes from 0 to 1 during the post-desertion collapse and is read by Animate.
        /// </summary>
        private static float readyAt = -1f, fall;
        // Premier voile posé : point d'arrivée de la téléportation de test.
        private static Vector3 firstPos, firstNormal;
        /// <summary>
        /// Set by Build for the first flat veil and reset by Clear; DebugTeleport refuses to move
        /// the player while it is false.
        /// </summary>
        private static bool hasFirst;
        // Révision de la zone d'extraction au moment de la construction.
        private static int builtRev = -1;
        /// <summary>
        /// Frame of the last Animate pass that had veils, reported by DebugState so a stalled
        /// animation shows up as an old frame number.
        /// </summary>
        private static int animFrame = -1;
        /// <summary>
        /// One entry per flat veil or ring, in build order; the debug indices refer to this order.
        /// </summary>
        private static readonly List<Veil> veils = new List<Veil>();
        /// <summary>
        /// Each cross keeps a reference to its veil, so Animate can position it in the veil's local
        /// space and hide it along with the veil.
        /// </summary>
        private static readonly List<Glyph> glyphs = new List<Glyph>();
        /// <summary>
        /// Cached property id, so the per-frame SetColor calls in Animate avoid a string lookup.
        /// </summary>
        private static readonly int ColorId = Shader.PropertyToID("_Color");
        private static readonly Color VeilCol = new Color(0.30f, 0.60f, 1f);
        private static readonly Color GlyphCol = new Color(0.62f, 0.85f, 1f);
        private static readonly int floorMask = LayerMask.GetMask("Default"); // sol du module
        // compteurs de diagnostic du balayage : sans sol / marche / pas a la limite /
        // hors navigation / passage obstrue / passables
        internal static readonly int[] Rej = new int[6];

        /// <summary>
        /// Center is a floor point on the room boundary, Normal is horizontal and points out of the
        /// room across it, Tangent runs along the wall, and Width is in metres; Ring marks the
        /// teleporter circle, which uses Radius instead of Width.
        /// </summary>
        internal struct Opening { public Vector3 Center, Normal, Tangent; public float Width; public bool Cage, Ring; public float Radius; }
        private sealed class Lamp { public Light L; public float Seed, Base; }
        /// <summary>
        /// W and H are the veil mesh's width and height in metres (W is the diameter for a ring),
        /// Seed offsets its flicker, L is its optional point light, and Radius only matters when
        /// Ring is set.
        /// </summary>
        private sealed class Veil { public Transform T; public Renderer R; public float W, H, Seed, Radius; public Light L; public bool Cage, Ring; }
        /// <summary>
        /// X is the lateral offset in metres on a flat veil or the angle in radians on a ring;
        /// Phase and Period (9 to 14 s) set where the cross is in its climb cycle.
        /// </summary>
        private sealed class Glyph { public Transform T; public Renderer R; public Veil V; public float X, Phase, Period, Size; }

        /// <summary>
        /// Created lazily and shared by every veil, cross and salt strip; Clear destroys neither
        /// these materials nor the cross mesh, so they persist across levels.
        /// </summary>
        private static Material veilMat, glyphMat, saltMat; private static Mesh glyphMesh;
        /// <summary>
        /// mpb is reused for every renderer in Animate; once matFailed is set, Mats stops trying to
        /// create materials.
        /// </summary>
        private static MaterialPropertyBlock mpb; private static bool matFailed;

        /// <summary>
        /// Runs the lifecycle: it decides whether the sanctuary is wanted, tears it down when the
        /// level, the zone revision or the fall requires it, triggers Build when the delay expires,
        /// then animates from the viewer position.
        /// </summary>
        internal static void Update(CreatureManager m)
        {
            // Both config entries must exist and be switched on, the manager must be active, and
            // the level generator must report a finished generation.
            bool want = m.Active && Cfg.SalleExtractionInterdite != null && Cfg.SalleExtractionInterdite.B && Cfg.Sanctuaire != null && Cfg.Sanctuaire.B
                && LevelGenerator.Instance && LevelGenerator.Instance.Generated;
            string id = CreatureManager.CurrentLevelId();
            // La zone d'extraction a changé depuis la construction : on reconstruit à neuf.
            if (want && built && ExtractionZone.Revision != builtRev)
            {
                Clear();
                // This delay is shorter than the one for a new level, because the room is already
                // loaded; the block below leaves it unchanged because the level id has not
                // changed.
                readyAt = Time.time + 0.5f;
                tries = 0;
            }
            if (!want || id != level)
            {
                // niveau quitté ou sanctuaire désactivé : on jette tout
                if (objs.Count > 0 || built) Clear();
                // Storing null while disabled means that re-enabling looks like a new level, which
                // schedules a full rebuild.
                level = want ? id : null;
                readyAt = want ? Time.time + 2f : -1f; // laisse au niveau le temps de finir de se charger
                tries = 0;
            }
            if (!want) return;

            // Déserteur : à 3,9 s, les voiles craquent et retombent dans le sol pendant 1,6 s. On
            // les détruit ensuite (plus de recréation).
            fall = Desertion.Deserted ? Mathf.Clamp01((Desertion.SinceDesert - 3.9f) / 1.6f) : 0f;
            if (fall >= 1f)
            {
                if (objs.Count > 0) { Clear(); Plugin.Log.LogInfo("Creature : [Sanctuaire] le voile bleu est tombe"); }
                // Because Desertion stays true, every later call reaches this branch again and
                // returns before Build or Animate.
                built = true; // on ne reconstruit pas pendant que c'est mort
                return;
            }
            // built is set before Build runs so that an early return is not retried every call;
            // Build sets it back to false itself when it wants another attempt.
            if (!built && readyAt > 0f && Time.time >= readyAt) { built = true; Build(id); }
            // Runs on every call, even before the build; Animate returns at once while there are
            // no veils.
            Animate(ViewPos(m));
        }

        /// <summary>
        /// Places the player 2.2 m out along the first veil's normal and 0.3 m up, measured from
        /// the opening centre rather than from the offset veil.
        /// </summary>
        internal static void DebugTeleport()
        {
            var pc = PlayerController.instance;
            if (!pc || !hasFirst) { Hud.Message("[Test] aucun voile place sur ce niveau", 2f); return; }
            var p = firstPos + firstNormal * 2.2f + Vector3.up * 0.3f;
            pc.transform.position = p;
            // The transform and the rigidbody are both moved and the velocity zeroed, so the
            // physics step does not carry the player back or onward.
            if (pc.rb) { pc.rb.position = p; pc.rb.linearVelocity = Vector3.zero; }
            Hud.Message("[Test] devant le voile bleu (retourne-toi vers la salle)", 3f);
        }

        /// <summary>
        /// Uses the standing view: 3 m in front of the veil with a level gaze.
        /// </summary>
        internal static string DebugView(int i) => DebugView(i, false);

        /// <summary>
        /// Teleports the player in front of veil i and aims the camera back at it. The index wraps
        /// modulo the veil count, a negative index selects the first veil that is not a cage, and
        /// low moves the player closer and aims downward at the salt. Returns a one-line status.
        /// </summary>
        internal static string DebugView(int i, bool low)
        {
            var pc = PlayerController.instance;
            if (!pc || veils.Count == 0) return "aucun voile";
            // Falls back to index 0 when every veil is a cage.
            if (i < 0) { i = veils.FindIndex(v => v != null && !v.Cage); if (i < 0) i = 0; }
            var vw = veils[i % veils.Count];
            if (!vw.T) return "voile detruit";
            var f = vw.T.forward;
            // A ring's transform sits at the circle's centre, so its radius is added. Example: a
            // ring of radius 1.5 with the standing view puts the player 4.5 m along world +z from
            // the centre, since the ring has identity rotation.
            var pos = vw.T.position + f * ((low ? 1.3f : 3f) + (vw.Ring ? vw.Radius : 0f)) + Vector3.up * 0.2f;
            pc.transform.position = pos;
            if (pc.rb) { pc.rb.position = pos; pc.rb.linearVelocity = Vector3.zero; }
            try
            {
                // Looks back along -f toward the veil; the low view adds a downward component of
                // 1.1. Exceptions from the camera are swallowed so that the report is still
                // returned.
                if (CameraAim.Instance) CameraAim.Instance.SetPlayerAim(Quaternion.LookRotation(low ? -f - Vector3.up * 1.1f : -f), true);
            }
            catch { }
            return $"voile {i % veils.Count}/{veils.Count}{(vw.Cage ? " (cage machine)" : "")} en {vw.T.position}, {vw.W:0.0} x {vw.H:0.0} m, rendu {(vw.R ? vw.R.enabled.ToString() : "-")}";
        }

        /// <summary>
        /// Reads back what the renderer actually holds for veil i: active state, visibility, layer,
        /// shader and queue, the colour in the property block, vertex count, bounds, light, the
        /// viewer position and the frame of the last animation.
        /// </summary>
        internal static string DebugState(int i)
        {
            if (i < 0 || i >= veils.Count) return "pas de voile " + i;
            var v = veils[i];
            if (!v.T) return "voile detruit";
            var mr = v.R as MeshRenderer;
            var mf = v.T.GetComponent<MeshFilter>();
            var blk = new MaterialPropertyBlock();
            mr.GetPropertyBlock(blk);
            var mat = mr.sharedMaterial;
            return $"go actif {v.T.gameObject.activeInHierarchy}, rendu {mr.enabled}, visible {mr.isVisible}, couche {v.T.gameObject.layer}, shader {(mat ? mat.shader.name : "-")}, file {(mat ? mat.renderQueue : 0)}, "
                + $"couleur {blk.GetColor(ColorId)}, sommets {(mf && mf.sharedMesh ? mf.sharedMesh.vertexCount : 0)}, bornes {mr.bounds}, lumiere {(v.L ? v.L.intensity.ToString("0.00") + (v.L.enabled ? "" : " off") : "-")}, vue depuis {ViewPos(CreatureManager.I)}, frame {Time.frameCount}, anim {animFrame}";
        }

        internal static int VeilCount => veils.Count;

        /// <summary>
        /// Rings count as cages here too, even though Build keeps the two flags separate.
        /// </summary>
        internal static bool VeilIsCage(int i) => i >= 0 && i < veils.Count && (veils[i].Cage || veils[i].Ring);

        /// <summary>
        /// Destroys every tracked root object, together with its child lights, crosses and salt.
        /// The generated meshes are found by name: the veil or ring mesh on the root, and the salt
        /// mesh on the children. The shared cross mesh has another name, so it survives. Scheduling
        /// fields such as level, readyAt and builtRev are left for the callers to set.
        /// </summary>
        internal static void Clear()
        {
            hasFirst = false;
            foreach (var go in objs)
            {
                if (!go) continue;
                var mf = go.GetComponent<MeshFilter>();
                if (mf && mf.sharedMesh && mf.sharedMesh.name == "CreatureVoile") UnityEngine.Object.Destroy(mf.sharedMesh);
                foreach (var f in go.GetComponentsInChildren<MeshFilter>(true))
                    if (f && f.sharedMesh && f.sharedMesh.name == "CreatureSel") UnityEngine.Object.Destroy(f.sharedMesh);
                UnityEngine.Object.Destroy(go);
            }
            objs.Clear(); lamps.Clear(); veils.Clear(); glyphs.Clear();
            built = false;
        }

        /// <summary>
        /// Returns the position the fade distances are measured from: 1.5 m above the local monster
        /// if one is present, otherwise above the player, otherwise the main camera, and the origin
        /// if there is no camera. Exceptions from the game objects fall through to the camera.
        /// </summary>
        private static Vector3 ViewPos(CreatureManager m)
        {
            try
            {
                if (m && m.IsLocalCreature && m.MonsterPresent) return m.Monster.transform.position + Vector3.up * 1.5f;
                if (PlayerController.instance) return PlayerController.instance.transform.position + Vector3.up * 1.5f;
            }
            catch { }
            var c = Camera.main;
            return c ? c.transform.position : Vector3.zero;
        }

        // Interpolation douce (smoothstep) entre e0 et e1.
        internal static float Smooth(float e0, float e1, float x) { float t = Mathf.Clamp01((x - e0) / (e1 - e0)); return t * t * (3f - 2f * t); }


        /// <summary>
        /// Scrolls the shared veil texture, then sets alpha per renderer through one property
        /// block, so the shared materials keep their own colour. Veils fade with distance and
        /// flicker, and crosses climb, drift, spin and fade inside their veil.
        /// </summary>
        private static void Animate(Vector3 cp)
        {
            if (veils.Count == 0) return;
            animFrame = Time.frameCount;
            float t = Time.time;
            // The offset is set on the shared material, so every veil and ring scrolls together,
            // at 0.012 texture units per second sideways and 0.035 downward.
            if (veilMat) veilMat.mainTextureOffset = new Vector2(t * 0.012f, -t * 0.035f);
            if (mpb == null) mpb = new MaterialPropertyBlock();
            foreach (var v in veils)
            {
                if (!v.T) continue;
                // Distance is measured to the veil's mid-height, not to its floor pivot.
                float dist = Vector3.Distance(cp, v.T.position + Vector3.up * v.H * 0.5f);
                // Example: at 25 m the veil is at half opacity, and at 32 m or more it is
                // invisible.
                float nearGone = 1f - Smooth(18f, 32f, dist); // au-delà de 18 m le voile s'efface
                // The sine keeps flick between 0.76 and 1.0, offset per veil by Seed.
                float flick = 0.88f + 0.12f * Mathf.Sin(t * 0.9f + v.Seed);
                // During the fall, brightness shrinks with 1 - fall, and Perlin noise switches
                // between a 1.6 flash and a 0.15 dim. The threshold rises with fall, so flashes
                // become rarer; for example, at fall 0.5 the threshold is 0.6 and flick is at most
                // 0.8.
                if (fall > 0f) flick *= (1f - fall) * (Mathf.PerlinNoise(t * 23f, v.Seed) > 0.35f + 0.5f * fall ? 1.6f : 0.15f);
                // Renderers whose alpha would be near zero are disabled so they are not drawn at
                // all.
                v.R.enabled = nearGone > 0.01f && flick > 0.01f;
                mpb.SetColor(ColorId, new Color(VeilCol.r, VeilCol.g, VeilCol.b, nearGone * flick));
                v.R.SetPropertyBlock(mpb);
                // The light follows the same fade and flicker, up to 0.4.
                if (v.L) v.L.intensity = 0.4f * flick * nearGone;
            }
            foreach (var g in glyphs)
            {
                // Crosses whose veil has been destroyed are skipped.
                if (!g.T || g.V == null || !g.V.T) continue;
                // Example: with Period 10 s and Phase 0.3, at t = 4 s frac is 0.7; it wraps back
                // to 0 at the top.
                float frac = Mathf.Repeat(t / g.Period + g.Phase, 1f); // du sol au sommet, puis repart
                // The cross travels from 0.35 m to H - 0.45 m, and at least 0.4 m. Example: H 2.7
                // gives a 1.9 m travel, so at frac 0.7 the cross sits at about 1.68 m.
                float y = 0.35f + frac * Mathf.Max(0.4f, g.V.H - 0.8f);
                // At fall 1 the cross has dropped 2.4 m, held at least 5 cm above the floor.
                if (fall > 0f) y = Mathf.Max(0.05f, y - fall * fall * 2.4f); // elles descendent avec les voiles
                // A roll of up to ±5 degrees.
                float spin = Mathf.Sin(t * 0.8f + g.Phase * 5f) * 5f;
                if (g.V.Ring)
                {
                    // The 0.07 m sideways sway is turned into an angle by dividing by the radius,
                    // which is held at 0.5 or more.
                    float a = g.X + Mathf.Sin(t * 0.55f + g.Phase * 9f) * 0.07f / Mathf.Max(0.5f, g.V.Radius); // dérive en cercle
                    var n = new Vector3(Mathf.Sin(a), 0f, Mathf.Cos(a));
                    // Sits 1 cm outside the ring surface and faces outward along the radius.
                    g.T.localPosition = n * (g.V.Radius + 0.01f) + Vector3.up * y;
                    g.T.localRotation = Quaternion.LookRotation(n) * Quaternion.Euler(0, 0, spin);
                }
                else
                {
                    float x = g.X + Mathf.Sin(t * 0.55f + g.Phase * 9f) * 0.07f; // dérive latérale
                    g.T.localPosition = new Vector3(x, y, 0);
                    g.T.localRotation = Quaternion.Euler(0, 0, spin);
                }
                // A cross is hidden whenever its veil's renderer is off; otherwise it uses its own
                // distance fade.
                float gone = g.V.R.enabled ? 1f - Smooth(18f, 32f, Vector3.Distance(cp, g.T.position)) : 0f;
                // The squared sine fades the cross in at the bottom and out at the top: frac 0.5
                // gives 1, frac 0.1 gives about 0.095.
                float fade = Mathf.Sin(frac * Mathf.PI); fade *= fade;
                fade *= 1f - fall;
                g.R.enabled = gone * fade > 0.01f;
                // Alpha peaks at 0.5.
                mpb.SetColor(ColorId, new Color(GlyphCol.r, GlyphCol.g, GlyphCol.b, fade * gone * 0.5f));
                g.R.SetPropertyBlock(mpb);
            }
        }
        /// <summary>
        /// Creates the veil and cross materials and the cross mesh once. Later calls return true at
        /// once, and after one failure every call returns false without retrying, which makes Build
        /// skip the level.
        /// </summary>
        private static bool Mats()
        {
            if (veilMat && glyphMat && glyphMesh) return true;
            if (matFailed) return false;
            try
            {
                // The veils need one of these two sprite or UI shaders; without either, the
                // exception below disables the sanctuary.
                var sh = Shader.Find("Sprites/Default") ?? Shader.Find("UI/Default");
                // The internal colour shader exposes blend, cull and depth settings as properties;
                // when it is missing, the crosses use the veil's shader.
                var cs = Shader.Find("Hidden/Internal-Colored");
                if (!sh) throw new Exception("shader introuvable");

                // Voile : texture de bruit procédural bleu-blanc, défilant lentement.
                veilMat = new Material(sh) { name = "CreatureVoile", hideFlags = HideFlags.HideAndDontSave, mainTexture = MakeVeilTex(64, 256), renderQueue = 3040 };

                // Croix lumineuse : mélange additif, sans culling ni écriture de profondeur.
                if (cs) { glyphMat = new Material(cs) { name = "CreatureCroixLumiere", hideFlags = HideFlags.HideAndDontSave, renderQueue = 3045 };
                    // SrcAlpha and One give additive blending, so overlapping crosses brighten
                    // rather than cover each other.
                    glyphMat.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha); glyphMat.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.One);
                    glyphMat.SetInt("_Cull", (int)UnityEngine.Rendering.CullMode.Off); glyphMat.SetInt("_ZWrite", 0);
                    glyphMat.SetInt("_ZTest", (int)UnityEngine.Rendering.CompareFunction.LessEqual);
                } else glyphMat = new Material(sh) { name = "CreatureCroixLumiere", hideFlags = HideFlags.HideAndDontSave, renderQueue = 3045 };
                // One cross mesh is shared by every cross on every veil.
                glyphMesh = MakeCrossMesh();
                return true;
            }
            catch (Exception e) { matFailed = true; Plugin.Log.LogWarning("Creature : voile du sanctuaire indisponible (" + e.Message + ")"); return false; }
        }

        // Voile maillé : grille de 15 × 11 sommets, bords latéraux effilés, haut qui s'estompe,
        // lisière basse plus claire ; texture en mètres (environ 1,3 m × 2,6 m par répétition).
        private static Mesh MakeVeilMesh(float w, float h)
        {
            // The grid is 15 columns by 11 rows, 165 vertices, indexed as iy * 15 + ix.
            var vs = new Vector3[11 * 15]; var uv = new Vector2[vs.Length]; var cols = new Color[vs.Length];
            for (int iy = 0; iy <= 10; iy++) for (int ix = 0; ix <= 14; ix++)
            {
                float x = ix / 14f, y = iy / 10f; int idx = iy * 15 + ix;
                // The pivot is at the bottom centre, and the plane lies in local XY, so the veil
                // faces along the transform's forward axis.
                vs[idx] = new Vector3((x - .5f) * w, y * h, 0);
                uv[idx] = new Vector2((x - .5f) * w / 1.3f, y * h / 2.6f); // texture ~1,3 m × 2,6 m
                // The edge taper covers min(0.5, 0.35 / max(0.5, w)) of the normalised width on
                // each side. Example: w = 2 gives 0.175, so the alpha ramps over about 0.35 m at
                // each edge and is 0 at the edge itself.
                float edge = Smooth(0f, 1f, Mathf.Min(x, 1f - x) / Mathf.Min(.5f, .35f / Mathf.Max(.5f, w)));
                float full = 1f - Smooth(.45f, 1f, y);            // haute bordure : effile
                // Example: 0.1 m above the floor this term is exp(-0.7), about 0.5.
                float glow = Mathf.Exp(-y * h * 7f);               // sol : clarté bleutée
                // Example: at the bottom centre edge, full and glow are all 1, so alpha is 0.35;
                // at the top, full is 0 and alpha drops to edge × 0.11 × 0.2.
                float a = edge * (.11f + .06f * full + .18f * glow) * Mathf.Lerp(.2f, 1f, full);
                cols[idx] = new Color(1, 1, 1, Mathf.Clamp01(a));
            }
            // 10 × 14 quads, each made of two triangles of three indices.
            var tr = new int[10 * 14 * 6]; int k = 0;
            for (int iy = 0; iy < 10; iy++) for (int ix = 0; ix < 14; ix++)
            {
                int a = iy * 15 + ix, b = a + 1, c = a + 15, d = c + 1;
                // Each quad is split along its a-d diagonal, with both triangles wound the same
                // way.
                tr[k++] = a; tr[k++] = c; tr[k++] = d; tr[k++] = a; tr[k++] = d; tr[k++] = b;
            }
            // Clear finds and destroys the mesh by this name.
            var m = new Mesh { name = "CreatureVoile", hideFlags = HideFlags.HideAndDontSave, vertices = vs, uv = uv, colors = cols, triangles = tr };
            m.RecalculateBounds(); return m;
        }
        // Croix : barre verticale + trait horizontal au-dessus du centre. Alpha central 1 → bord 0
        // sur les 2 couches (bords doux).
        private static Mesh MakeCrossMesh()
        {
            // Each bar is an inner quad with alpha 1 plus an outer outline 5 cm larger with alpha
            // 0, so the edges blend out softly: 8 vertices and 10 triangles per bar.
            var vs = new List<Vector3>(); var cs = new List<Color>(); var tr = new List<int>();
            void Bar(float cx, float cy, float hw, float hh)
            {
                float o = .05f;
                var c = new[] { new Vector3(cx - hw, cy - hh), new Vector3(cx + hw, cy - hh), new Vector3(cx + hw, cy + hh), new Vector3(cx - hw, cy + hh) };
                var d = new[] { new Vector3(cx - hw - o, cy - hh - o), new Vector3(cx + hw + o, cy - hh - o), new Vector3(cx + hw + o, cy + hh + o), new Vector3(cx - hw - o, cy + hh + o) };
                int b = vs.Count;
                foreach (var p in c) { vs.Add(p); cs.Add(new Color(1f, 1f, 1f, 1f)); }
                foreach (var p in d) { vs.Add(p); cs.Add(new Color(1f, 1f, 1f, 0f)); }
                // The two triangles of the opaque inner quad.
                tr.AddRange(new[] { b, b + 3, b + 2, b, b + 2, b + 1 });
                for (int i = 0; i < 4; i++)
                {
                    // Each side of the quad gets a strip of two triangles joining inner corner
                    // p0-p1 to outer corner q0-q1.
                    int p0 = b + i, p1 = b + (i + 1) % 4, q0 = b + 4 + i, q1 = b + 4 + (i + 1) % 4;
                    tr.AddRange(new[] { p0, q0, q1, p0, q1, p1 });
                }
            }
            // The mesh is 7 cm wide and 1 m tall; Build scales it by 0.3 to 0.4.
            Bar(0f, 0f, .035f, .5f);      // barre verticale
            // The bar is 54 cm wide, centred 0.18 above the middle of the vertical bar.
            Bar(0f, .18f, .27f, .035f);   // trait horizontal, au-dessus du centre
            // This name differs from the veil mesh's, so Clear leaves the shared cross mesh alone.
            var m = new Mesh { name = "CreatureCroixLumiere", hideFlags = HideFlags.HideAndDontSave };
            m.SetVertices(vs); m.SetColors(cs); m.SetTriangles(tr, 0); m.RecalculateBounds(); return m;
        }

        // Texture du voile : somme de sinusoïdes déformées (bruit procédural répétable) et un
        // halo diagonal plus clair.
        private static Texture2D MakeVeilTex(int w, int h)
        {
            // Repeat wrapping lets the veil's UVs run past 0..1 and scroll; the true argument
            // requests mipmaps, which trilinear filtering uses.
            var t = new Texture2D(w, h, TextureFormat.RGBA32, true) { name = "CreatureVoile", hideFlags = HideFlags.HideAndDontSave, wrapMode = TextureWrapMode.Repeat, filterMode = FilterMode.Trilinear };
            var px = new Color32[w * h];
            for (int y = 0; y < h; y++) for (int x = 0; x < w; x++)
            {
                // u and v run over [0, 1), and every sine below completes whole cycles in both (3,
                // 7 and 13 in u), so the texture tiles without seams.
                float u = (float)x / w, v = (float)y / h;
                float n = 0.5f + 0.22f * Mathf.Sin(2 * Mathf.PI * (3f * u + .15f * Mathf.Sin(2 * Mathf.PI * v)))
                              + 0.16f * Mathf.Sin(2 * Mathf.PI * (7f * u + .6f) + .9f * Mathf.Sin(4 * Mathf.PI * v))
                              + 0.12f * Mathf.Sin(2 * Mathf.PI * (13f * u) + 1.7f * Mathf.Sin(2 * Mathf.PI * (v + u)));
                float halo = Mathf.Pow(Mathf.Clamp01(0.5f + 0.5f * Mathf.Sin(2 * Mathf.PI * (2 * u + v))), 6) * 0.35f;
                // Example: noise 0.5 with no halo gives alpha 0.7; the noise moves it by ±0.3 and
                // the halo adds up to 0.35 before clamping.
                float alpha = Mathf.Clamp01(0.7f + 0.3f * (n - .5f) * 2f) + halo;
                // Red and green range from 0.85 to about 1 while blue stays at 255, so the pixels
                // are bluish white and whitest in the halo.
                byte wMod = (byte)(Mathf.Clamp01(.85f + halo * .4f) * 255);
                px[y * w + x] = new Color32(wMod, wMod, 255, (byte)(Mathf.Clamp01(alpha) * 255));
            }
            // Apply(true, true) rebuilds the mipmaps and drops the CPU-side copy of the pixels.
            t.SetPixels32(px); t.Apply(true, true); return t;
        }

        /// <summary>
        /// Builds the whole sanctuary for level id: it finds the openings, widens flat ones to the
        /// walls, then creates a veil, salt, a light for the first ten veils and crosses for each,
        /// or a ring for the teleporter circle. Everything is registered in objs and veils for
        /// Animate and Clear.
        /// </summary>
        private static void Build(string id)
        {
            // Without materials it returns with built still true, so this level gets no sanctuary.
            if (!Mats()) return;
            // The counters are reset so the log line describes only this scan.
            Array.Clear(Rej, 0, Rej.Length);
            // Voiles bleu pâle sur toutes les ouvertures de la salle d'extraction. Voir FindOpenings.
            var openings = FindOpenings();
            string diag = $"echantillons : {Rej[0]} sans sol, {Rej[1]} marche, {Rej[2]} pas a la limite, {Rej[3]} hors navigation, {Rej[4]} mur, {Rej[5]} passables";
            // The revision is recorded before any retry, so that Update does not tear down a retry
            // in progress because of a mismatch.
            builtRev = ExtractionZone.Revision;
            if (openings.Count == 0)
            {
                // Aucune ouverture trouvée (salle pas encore posée) : on retente toutes les 3 s,
                // jusqu'à la sixième tentative.
                if (++tries < 6) { built = false; readyAt = Time.time + 3f; return; }
            }
            // One generator, seeded from the hash of the level id, supplies every random seed,
            // size, offset and phase, drawn in opening order.
            var rnd = new System.Random(id.GetHashCode());
            // This local shadows the lamps field and counts down one per flat veil.
            int lamps = 10;
            var log = new List<string>();
            foreach (var serie in openings)
            {
                // Flat openings from the scan are stretched to the real walls; rings and cages
                // keep the geometry they were found with.
                var o = serie.Ring || serie.Cage ? serie : FitJambs(serie);
                if (o.Ring) { BuildRing(o, rnd); log.Add($"[{o.Center.x:0.0} {o.Center.y:0.0} {o.Center.z:0.0} aura ronde r={o.Radius:0.0}]"); continue; }
                // The log labels a flat opening as extractor when a point 0.5 m back into the room
                // and 0.5 m up lies in the extraction zone.
                log.Add($"[{o.Center.x:0.0} {o.Center.y:0.0} {o.Center.z:0.0} l={o.Width:0.0}{(o.Cage ? " cercle machine" : (ExtractionZone.InsideExtraction(o.Center - o.Normal * .5f + Vector3.up * .5f, 0f) ? " extracteur" : " teleporteur/camion"))}]");
                // hauteur colonne = jusqu’au plafond (raycast), bornée à [1,6 ; 3 m]
                float h = o.Cage ? 2.4f : 2.7f;
                // A ray starts 0.3 m above the floor and goes up 3.2 m. Example: a ceiling hit 2.5
                // m above the opening centre gives h = 2.46; with no hit, h stays 2.7.
                if (!o.Cage && Physics.Raycast(o.Center + Vector3.up * 0.3f, Vector3.up, out var hit, 3.2f, floorMask, QueryTriggerInteraction.Ignore))
                    h = Mathf.Clamp(hit.point.y - o.Center.y - 0.04f, 1.6f, 3f);

                // Flat veils get 12 cm of extra width beyond the fitted opening.
                float w = o.Cage ? o.Width : o.Width + 0.12f;
                var go = new GameObject("CreatureVoileSanctuaire");
                // The veil is pushed 0.3 m outward along the normal and faces outward;
                // ExtractorDoor undoes this offset.
                go.transform.SetPositionAndRotation(o.Center + o.Normal * (o.Cage ? 0.04f : 0.3f), Quaternion.LookRotation(o.Normal));
                var mf = go.AddComponent<MeshFilter>(); mf.sharedMesh = MakeVeilMesh(w, h);
                var mr = go.AddComponent<MeshRenderer>(); mr.sharedMaterial = veilMat; mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; mr.receiveShadows = false;
                objs.Add(go);
                var veil = new Veil { T = go.transform, R = mr, W = w, H = h, Seed = (float)rnd.NextDouble() * 10f, Cage = o.Cage };
                veils.Add(veil);
                // The centre and normal are stored unshifted; DebugTeleport adds its own offset.
                if (!hasFirst) { hasFirst = true; firstPos = o.Center; firstNormal = o.Normal; }

                if (!o.Cage)
                {
                    // The salt line runs along the veil's right axis: t from 0 to 1 maps to -w/2
                    // to +w/2 around the veil position, and the salt spreads along the opening
                    // normal.
                    Vector3 b0 = go.transform.position, axis = go.transform.right, nrm = o.Normal;
                    float len = w;
                    Salt(go.transform, t => b0 + axis * ((t - 0.5f) * len), w, t => nrm, rnd);
                }
                // Au plus dix lampes, une par voile.
                if (lamps-- > 0)
                {
                    // The light is a child of the veil, so Clear destroys it with the veil.
                    var lo = new GameObject("CreatureLueurVoile"); lo.transform.SetParent(go.transform, false);
                    // In local space the light sits 0.9 m up and 0.35 m further out, beyond the
                    // veil's front face.
                    lo.transform.localPosition = new Vector3(0f, 0.9f, 0.35f);
                    var light = lo.AddComponent<Light>(); light.type = LightType.Point;
                    // Example: w = 2 gives 1.8, clamped to 2 m; w = 5 gives 4.5, clamped to 3.5 m.
                    light.color = new Color(0.5f, 0.75f, 1f); light.range = Mathf.Clamp(w * 0.9f, 2f, 3.5f);
                    light.shadows = LightShadows.None; veil.L = light;
                }
                // croix le long du voile, dérive lente, taille variable
                {
                    // Example: w = 2.12 gives 2 crosses; w = 5 rounds 4.5 to 5, clamped to 4.
                    int crosses = Mathf.Clamp(Mathf.RoundToInt(w / 1.1f), 1, 4);
                    for (int i = 0; i < crosses; i++)
                    {
                        var gh = new GameObject("CreatureCroixVoile"); gh.transform.SetParent(go.transform, false);
                        float s = 0.3f + (float)rnd.NextDouble() * 0.1f; // 30–40 cm
                        gh.transform.localScale = Vector3.one * s;
                        gh.AddComponent<MeshFilter>().sharedMesh = glyphMesh;
                        var rr = gh.AddComponent<MeshRenderer>(); rr.sharedMaterial = glyphMat; rr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; rr.receiveShadows = false;
                        // Crosses are spread evenly over the central 80% of the width, with up to
                        // ±7.5 cm of jitter. Example: 2 crosses on w = 2 sit near -0.4 m and +0.4
                        // m.
                        float x = ((i + 0.5f) / crosses - 0.5f) * w * 0.8f + (float)(rnd.NextDouble() - 0.5) * 0.15f;
                        glyphs.Add(new Glyph { T = gh.transform, R = rr, V = veil, X = x, Size = s, Phase = (float)rnd.NextDouble(), Period = 9f + (float)rnd.NextDouble() * 5f });
                    }
                }
            }
            Plugin.Log.LogInfo($"Creature : sanctuaire(s) (extracteur{(Telepods.RoomBoxes.Count > 0 ? " + teleporteur" : "")}) : {openings.Count} entree(s), {veils.Count} voile(s) bleu(s), {glyphs.Count} croix ({diag}) ; {string.Join(" ", log)}");
        }

        // Anneau de voile autour du cercle du téléporteur, avec sel, lampe et sept croix.
        private static void BuildRing(Opening o, System.Random rnd)
        {
            // The ring is 2.4 m tall, with the radius the opening finder took from the circle box.
            float R = o.Radius, h = 2.4f;
            var go = new GameObject("CreatureAuraTeleporteur");
            // Identity rotation makes the ring's forward axis world +z, which DebugView uses for a
            // ring.
            go.transform.SetPositionAndRotation(o.Center + Vector3.up * 0.01f, Quaternion.identity);
            go.AddComponent<MeshFilter>().sharedMesh = MakeRingMesh(R, h);
            var mr = go.AddComponent<MeshRenderer>(); mr.sharedMaterial = veilMat; mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; mr.receiveShadows = false;
            objs.Add(go);

            // W is stored as the diameter; Radius is what Animate and DebugView use.
            var veil = new Veil { T = go.transform, R = mr, W = R * 2f, H = h, Seed = (float)rnd.NextDouble() * 10f, Ring = true, Radius = R };
            veils.Add(veil);

            Vector3 cen = go.transform.position;
            // Salt runs around the whole circumference; the side direction is the outward radial
            // vector, so the Gaussian spread goes across the ring line.
            Salt(go.transform, t => cen + new Vector3(Mathf.Sin(t * Mathf.PI * 2f), 0f, Mathf.Cos(t * Mathf.PI * 2f)) * R,
                 2.0f * Mathf.PI * R, t => new Vector3(Mathf.Sin(t * Mathf.PI * 2f), 0f, Mathf.Cos(t * Mathf.PI * 2f)), rnd);

            var lo = new GameObject("CreatureLueurAura"); lo.transform.SetParent(go.transform, false);
            lo.transform.localPosition = new Vector3(0f, 1.1f, 0f);
            var lt = lo.AddComponent<Light>(); lt.type = LightType.Point; lt.color = new Color(0.5f, 0.75f, 1f);
            // The light's reach grows with the ring: radius + 2 m.
            lt.range = R + 2f; lt.shadows = LightShadows.None; veil.L = lt;

            // Seven crosses, one per seventh of the circle.
            for (int i = 0, n = 7; i < n; i++)
            {
                var gh = new GameObject("CreatureCroixAura"); gh.transform.SetParent(go.transform, false);
                float s = 0.3f + (float)rnd.NextDouble() * 0.1f;
                gh.transform.localScale = Vector3.one * s;
                gh.AddComponent<MeshFilter>().sharedMesh = glyphMesh;
                var rr = gh.AddComponent<MeshRenderer>(); rr.sharedMaterial = glyphMat; rr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; rr.receiveShadows = false;
                // Each cross starts within its own seventh, jittered by up to 0.6 of a step.
                // Example: i = 3 with a draw of 0.5 gives 3.3 / 7 × 2π, about 2.96 rad.
                float a = (i + (float)rnd.NextDouble() * .6f) / n * Mathf.PI * 2f;
                glyphs.Add(new Glyph { T = gh.transform, R = rr, V = veil, X = a, Size = s, Phase = (float)rnd.NextDouble(), Period = 9f + (float)rnd.NextDouble() * 5f });
            }
        }

        /// <summary>
        /// Builds an open cylinder of radius R and height h: 65 columns around the circle by 11
        /// rows. The last column repeats the first angle with u equal to uvRepeat, so the texture
        /// closes the loop without a seam.
        /// </summary>
        private static Mesh MakeRingMesh(float R, float h)
        {
            var vs = new Vector3[11 * 65]; var uv = new Vector2[vs.Length]; var cols = new Color[vs.Length];
            // The repeat count is a whole number, so the texture tiles seamlessly around the ring
            // at roughly 1.3 m per repeat. Example: R = 1.5 gives a 9.42 m circumference, so 7
            // repeats.
            float circumference = 2f * Mathf.PI * R, uvRepeat = Mathf.Max(1f, Mathf.Round(circumference / 1.30f));
            for (int iy = 0; iy <= 10; iy++) for (int ix = 0; ix <= 64; ix++)
            {
                float f = ix / 64f, y = iy / 10f, a = f * Mathf.PI * 2f; int idx = iy * 65 + ix;
                vs[idx] = new Vector3(Mathf.Sin(a) * R, y * h, Mathf.Cos(a) * R); uv[idx] = new Vector2(f * uvRepeat, y * h / 2.6f);
                // The vertical profile matches the flat veil, but without a side taper and with a
                // base of 0.10 instead of 0.11.
                float full = 1f - Smooth(.45f, 1f, y), glow = Mathf.Exp(-y * h * 7f), alpha = (.10f + .06f * full + .18f * glow) * Mathf.Lerp(.2f, 1f, full);
                cols[idx] = new Color(1, 1, 1, Mathf.Clamp01(alpha));
            }
            var tr = new int[10 * 64 * 6]; int k = 0;
            for (int iy = 0; iy < 10; iy++) for (int ix = 0; ix < 64; ix++) { int a = iy * 65 + ix, b = a + 1, c = a + 65, d = c + 1; tr[k++] = a; tr[k++] = c; tr[k++] = d; tr[k++] = a; tr[k++] = d; tr[k++] = b; }
            // It shares the flat veil mesh's name, so Clear destroys ring meshes too.
            var m = new Mesh { name = "CreatureVoile", hideFlags = HideFlags.HideAndDontSave, vertices = vs, uv = uv, colors = cols, triangles = tr }; m.RecalculateBounds(); return m;
        }

        // Sel blanc au sol le long du voile : amas de fines écailles triangulaires inclinées au
        // hasard, réparties en gaussienne autour de la ligne, avec un léger bombement au centre.
        // Le mesh (nommé "CreatureSel") est monté sous le voile et détruit avec lui par Clear.
        private static void Salt(Transform parent, Func<float, Vector3> path, float length, Func<float, Vector3> side, System.Random rnd)
        {
            // The salt material is created on first use; without the Standard shader, Salt returns
            // and the veil gets no salt.
            if (!saltMat)
            {
                var std = Shader.Find("Standard");
                if (!std) return;
                saltMat = new Material(std) { name = "CreatureSel", hideFlags = HideFlags.HideAndDontSave, color = new Color(0.9f, 0.9f, 0.88f) };
                saltMat.SetFloat("_Glossiness", 0.55f); saltMat.SetFloat("_Metallic", 0f);
            }
            // 340 flakes per metre of path, clamped to 80 to 8000. Example: a 2.12 m veil gets 721
            // flakes, and a ring of radius 1.5 gets about 3204.
            int flocons = Mathf.Clamp(Mathf.RoundToInt(length * 340f), 80, 8000);
            // Each flake uses 12 vertices and 12 indices: four unshared triangles.
            var vs = new List<Vector3>(flocons * 12); var tr = new List<int>(flocons * 12); var cs = new List<Color>(flocons * 12);
            // sol physique : raycast vertical tous les 20 cm le long du voile
            int steps = Mathf.Max(2, Mathf.CeilToInt(length / 0.2f) + 1);
            // The sample count is ceil(length / 0.2) + 1, at least 2. Example: 2.12 m gives 12
            // samples.
            var floorAt = new float[steps];
            for (int s = 0; s < steps; s++)
            {
                // The path is walked from t = 0 to t = 1, so the first and last samples hit its
                // two ends.
                var a = path((float)s / (steps - 1));
                // The raycast floor is used only when it lies within 0.5 m of the path height;
                // otherwise the path's own height is kept.
                floorAt[s] = Floor(a + Vector3.up * 0.3f, out Vector3 fp) && Mathf.Abs(fp.y - a.y) < 0.5f ? fp.y : a.y;
            }
            for (int i = 0; i < flocons; i++)
            {
                float t = (float)rnd.NextDouble();
                // Box-Muller gives a normal sideways offset: σ is 2.5 cm for most flakes and 9 cm
                // for about 6% of them. The 0.0001 floor keeps the logarithm finite.
                float gauss = Mathf.Max(0.0001f, (float)rnd.NextDouble());
                float gauss2 = (float)rnd.NextDouble();
                float offs = Mathf.Sqrt(-2f * Mathf.Log(gauss)) * Mathf.Cos(2f * Mathf.PI * gauss2) * (rnd.NextDouble() < .06 ? 0.09f : 0.025f);
                // ligne du sol interpolée entre les raycasts
                float seg = t * (steps - 1); int a = Mathf.Min(steps - 2, (int)seg);
                // Example: with 12 samples, t = 0.5 gives seg 5.5, so the height is halfway
                // between samples 5 and 6; capping the index at steps - 2 keeps a + 1 in range
                // when t is near 1.
                float groundY = Mathf.Lerp(floorAt[a], floorAt[a + 1], seg - a);
                // léger bombement au centre de la ligne
                float band = Mathf.Exp(-(offs * offs) / .000968f) * .014f * (float)rnd.NextDouble();
                // The height comes from the interpolated floor rather than the path, so the flakes
                // follow steps and slopes.
                var p = path(t) + side(t) * offs;
                // Flakes sit 2 mm above the floor, plus the central bump, which reaches up to 1.4
                // cm on the line and about 61% of that 2.2 cm off it.
                p.y = groundY + 0.002f + band;
                // Base size is 0.5 to 1.5 cm, and the apex height is 0.5 to 1.1 times that size.
                float size = 0.005f + (float)rnd.NextDouble() * .010f;
                float th = size * (.5f + (float)rnd.NextDouble() * .6f);
                // Random yaw, plus a tilt of up to ±25 degrees on each horizontal axis.
                var rot = Quaternion.Euler((float)(rnd.NextDouble() - .5f) * 50f, (float)rnd.NextDouble() * 360f, (float)(rnd.NextDouble() - .5f) * 50f);
                // Three base corners around the flake's centre plus an apex above it form a small
                // tetrahedron.
                var p0 = p + rot * new Vector3(0f, 0f, size);
                var p1 = p + rot * new Vector3(size * .87f, 0f, -size * .5f);
                var p2 = p + rot * new Vector3(-size * .87f, 0f, -size * .5f);
                var pt = p + rot * new Vector3(0f, th, 0f);
                float sh = .82f + (float)rnd.NextDouble() * .18f;
                var col = new Color(sh, sh, sh * .98f);
                void Tri(Vector3 a, Vector3 b, Vector3 c)
                {
                    // Vertices are stored in the parent's local space, because the salt object is
                    // attached under the parent at its local origin.
                    int k = vs.Count; vs.Add(parent.InverseTransformPoint(a)); vs.Add(parent.InverseTransformPoint(b)); vs.Add(parent.InverseTransformPoint(c));
                    cs.Add(col); cs.Add(col); cs.Add(col); tr.Add(k); tr.Add(k + 1); tr.Add(k + 2);
                }
                // The three sloping sides, then the base wound the other way.
                Tri(p0, p1, pt); Tri(p1, p2, pt); Tri(p2, p0, pt); Tri(p0, p2, p1); // côtés, dessous plat
            }
            // 32-bit indices are needed because up to 8000 flakes × 12 vertices exceeds the 65535
            // a 16-bit index can address.
            var msh = new Mesh { name = "CreatureSel", hideFlags = HideFlags.HideAndDontSave, indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 };
            msh.SetVertices(vs); msh.SetColors(cs); msh.SetTriangles(tr, 0);
            msh.RecalculateNormals(); msh.RecalculateBounds();
            var go = new GameObject("CreatureSel"); go.transform.SetParent(parent, false);
            go.AddComponent<MeshFilter>().sharedMesh = msh;
            var scrr = go.AddComponent<MeshRenderer>(); scrr.sharedMaterial = saltMat;
            // Salt casts no shadows but receives them; the material is shared by every strip.
            scrr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; scrr.receiveShadows = true;
        }

        // --- Ouvertures de la salle d'extraction ---

        // Épouse le voile à l’ouverture réelle : décale/élargit la série pour se coller
        // aux parois des deux côtés (rayons latéraux à trois hauteurs, ± 15 cm, portée 3,5 m)
        private static Opening FitJambs(Opening o)
        {
            // Side casts six rays along the tangent in direction sgn, from three heights and two
            // offsets across the opening, and returns the nearest hit within 3.5 m, or -1 when
            // none hits.
            float Side(float sgn)
            {
                float best = -1f;
                foreach (float hy in new[] { 0.5f, 1.1f, 1.7f })
                foreach (float ofs in new[] { -0.15f, 0.15f })
                    if (Physics.Raycast(o.Center + Vector3.up * hy + o.Normal * ofs, o.Tangent * sgn, out var h, 3.5f, floorMask, QueryTriggerInteraction.Ignore))
                        best = best < 0f ? h.distance : Mathf.Min(best, h.distance);
                return best;
            }
            float baseW = o.Width * 0.5f, l = Side(-1f), r = Side(+1f);
            // A found wall is used only up to 2 m beyond the current half-width. Example: with a
            // half-width of 1 and a ray range of 3.5, a wall 3.5 m away still gives 3.
            float nl = l > 0f ? Mathf.Min(l, baseW + 2f) : baseW;   // pas de mur trouvé : on garde la demi-largeur
            float nr = r > 0f ? Mathf.Min(r, baseW + 2f) : baseW;
            // Example: width 2 with l = 0.6 and r = 1.8 gives nl = 1 and nr = 1.8, so the new
            // width is 2.8 and the centre moves 0.4 m toward r.
            nl = Mathf.Max(nl, baseW); nr = Mathf.Max(nr, baseW);   // on ne rétrécit jamais
            // The total width is capped at 6 m.
            float width = Mathf.Min(nl + nr, 6f);
            // The centre moves along the tangent to sit midway between the two limits.
            o.Center += o.Tangent * ((nr - nl) * 0.5f);
            o.Width = width;
            return o;
        }

        /// <summary>
        /// Creates a mesh object with the given transform and registers it in objs, so Clear
        /// destroys it.
        /// </summary>
        private static GameObject Piece(string name, Mesh mesh, Material mat, Vector3 pos, Quaternion rot, Vector3 scale, bool shadows)
        {
            var go = new GameObject(name);
            go.transform.SetPositionAndRotation(pos, rot);
            go.transform.localScale = scale;
            var mf = go.AddComponent<MeshFilter>(); mf.sharedMesh = mesh;
            var mr = go.AddComponent<MeshRenderer>(); mr.sharedMaterial = mat;
            mr.shadowCastingMode = shadows ? UnityEngine.Rendering.ShadowCastingMode.On : UnityEngine.Rendering.ShadowCastingMode.Off;
            objs.Add(go);
            return go;
        }

        /// <summary>
        /// Casts downward from 1.2 m above p over 2.6 m, so floors between 1.2 m above and 1.4 m
        /// below p are found; on a miss, fp is left equal to p.
        /// </summary>
        private static bool Floor(Vector3 p, out Vector3 fp)
        {
            fp = p;
            if (Physics.Raycast(p + Vector3.up * 1.2f, Vector3.down, out var h, 2.6f, floorMask, QueryTriggerInteraction.Ignore))
            { fp = h.point; return true; }
            return false;
        }

        // Ouvertures = frontières des volumes d'extraction qu'on peut franchir à pied ; repli sur
        // les passages entre modules, plus l'anneau du cercle du téléporteur.
        private static List<Opening> FindOpenings()
        {
            // Collects the openings: walkable boundaries of the extraction volumes after removing
            // teleporter and truck boxes, module doors when that finds nothing, and a ring opening
            // for the far teleporter circle when it exists.
            var vols = ExtractionZone.Volumes();
            // Les boîtes de cabine du téléporteur et les volumes du camion ne font pas partie de
            // la salle : on les sort avant le balayage.
            var skip = new List<ExtractionZone.Vol>();
            // Each skipped box is converted to the same volume form, so it can be matched against
            // the zone volumes by centre.
            foreach (var c in Telepods.CircleBoxes) if (c) skip.Add(ExtractionZone.ToVol(c));
            foreach (var rv in UnityEngine.Object.FindObjectsByType<RoomVolume>(FindObjectsInactive.Include, FindObjectsSortMode.None))
                if (rv && rv.Truck) foreach (var b in rv.GetComponentsInChildren<BoxCollider>(true)) if (b) skip.Add(ExtractionZone.ToVol(b));
            // A zone volume is dropped when its centre lies within 10 cm of a skipped box's
            // centre.
            vols.RemoveAll(v => skip.Exists(c => (c.C - v.C).sqrMagnitude < 0.01f));
            // The boundary test uses ExtractionZone.Inside with zero margin.
            var found = FindOpenings(vols, p => ExtractionZone.Inside(p, 0f));
            if (found.Count == 0) found.AddRange(ModuleDoors()); // repli : passages entre modules
            // Cercle du téléporteur : un anneau posé au sol s'il est trouvé à moins de 60 cm.
            var far = Telepods.FarCircle;
            if (far)
            {
                var fv = ExtractionZone.ToVol(far);
                // The ring starts 10 cm above the bottom of the circle box and snaps to the floor
                // when the floor is within 0.6 m.
                Vector3 fc = fv.C; fc.y = fv.C.y - fv.Half.y + 0.1f;
                if (Floor(fc, out Vector3 fg) && Mathf.Abs(fg.y - fc.y) < 0.6f) fc = fg;
                // The radius is the smaller horizontal half-extent of the circle box; BuildRing
                // reads only the centre and radius, so the normal and tangent are fixed world
                // axes.
                found.Add(new Opening { Center = fc, Normal = Vector3.forward, Tangent = Vector3.right, Width = 0f, Ring = true, Radius = Mathf.Min(fv.Half.x, fv.Half.z) });
            }
            return found;
        }

        // Premier voile plat dont l'arrière donne dans l'extracteur : seuil, normale, largeur et
        // transform du voile.
        internal static bool ExtractorDoor(out Vector3 c, out Vector3 n, out float w, out Transform veilT)
        {
            // Outputs are zeroed first, so a false result leaves them at zero and null.
            c = n = Vector3.zero; w = 0f; veilT = null;
            foreach (var v in veils)
            {
                // Only flat veils qualify; cages, rings and destroyed veils are skipped.
                if (v == null || !v.T || v.Cage || v.Ring) continue;
                var f = v.T.forward; f.y = 0f;
                if (f.sqrMagnitude < 0.01f) continue;
                f.Normalize();
                // Build pushed the veil 0.3 m outward, so moving 0.3 m back lands on the opening
                // centre in plan.
                Vector3 p = v.T.position - f * 0.3f; // point sur le seuil, côté extracteur
                // The test point is 0.6 m further into the room and 0.5 m up.
                if (ExtractionZone.InsideExtraction(p - f * 0.6f + Vector3.up * 0.5f, 0f))
                { c = p; n = f; w = v.W; veilT = v.T; return true; }
            }
            return false;
        }

        // Repli : aucune frontière trouvée par le balayage → pour chaque point de connexion entre
        // modules, on cherche la direction où l'on change d'état (dans / hors extraction), puis
        // on avance jusqu'à la frontière pour y poser une porte de 2 m.
        private static List<Opening> ModuleDoors()
        {
            // Connection points without a floor beneath them, or with no inside/outside change in
            // any direction around them, are skipped.
            var found = new List<Opening>();
            var ld = LevelGenerator.Instance;
            if (!ld || ld.LevelPathPoints == null) return found;
            foreach (var mp in ld.LevelPathPoints)
            {
                if (!mp || !mp.ModuleConnect) continue;
                var m0 = mp.transform.position;
                if (!Floor(m0, out Vector3 fp)) continue;
                // The search works from the floor point, not the marker's own height.
                m0 = fp;
                bool Door(out Vector3 door, out Vector3 n)
                {
                    door = m0; n = Vector3.zero;
                    // Records whether the connection point itself is inside the extraction zone;
                    // the eight probes below look for the opposite state.
                    bool intLocal = ExtractionZone.InsideExtraction(m0 + Vector3.up * .5f, 0f);
                    Vector3 sum = Vector3.zero; int hits = 0;
                    // Eight directions 45 degrees apart, each probed 1.5 m out; the directions
                    // where the state differs are summed.
                    for (int i = 0; i < 8; i++)
                    {
                        Vector3 d = Quaternion.Euler(0, i * 45f, 0) * Vector3.forward;
                        if (ExtractionZone.InsideExtraction(m0 + d * 1.5f + Vector3.up * .5f, 0f) != intLocal) { sum += d; hits++; }
                    }
                    // Fails when no direction changes state, or when opposite directions cancel
                    // out.
                    if (hits == 0 || sum.sqrMagnitude < .01f) return false;
                    // The summed direction points toward the other state, so it already points
                    // outward from an inside point and is flipped for an outside point.
                    n = sum.normalized; if (!intLocal) n = -n; // +n toujours vers l’extérieur
                    door = m0;
                    // Marches in 15 cm steps toward the boundary, at most 12 steps (1.8 m),
                    // stopping at the midpoint of the step that crosses it; if nothing is crossed,
                    // the door ends where the march stops.
                    for (int i = 0; i < 12; i++)
                    {
                        bool inL = ExtractionZone.InsideExtraction(door + Vector3.up * .5f, 0f);
                        Vector3 q = door + (inL ? n : -n) * .15f;
                        if (ExtractionZone.InsideExtraction(q + Vector3.up * .5f, 0f) != inL) { door = (door + q) * .5f; break; }
                        door = q;
                    }
                    if (Floor(door, out Vector3 f2)) door = f2;
                    return true;
                }
                if (!Door(out Vector3 c, out Vector3 n)) continue;
                // A door within 1.5 m of one already found is treated as the same passage.
                if (found.Exists(o => Vector3.Distance(o.Center, c) < 1.5f)) continue;
                // The tangent is horizontal and perpendicular to the outward normal; the width is
                // a fixed 2 m.
                found.Add(new Opening { Center = c, Normal = n, Tangent = Vector3.Cross(Vector3.up, n).normalized, Width = 2f });
            }
            // Logged on every call, including when no door was found.
            Plugin.Log.LogInfo($"Creature : sanctuaire : balayage sans resultat, {found.Count} entree(s) prises sur les passages entre modules");
            return found;
        }

        // Balaye les quatre faces de chaque volume tous les 25 cm, à chaque niveau de sol ; les
        // échantillons passables contigus d'un même niveau forment une ouverture.
        internal static List<Opening> FindOpenings(List<ExtractionZone.Vol> vols, Func<Vector3, bool> inside)
        {
            // The lists are reused for each face: ys holds the reference height of each floor
            // band, and cnt the sample positions found passable in that band.
            var found = new List<Opening>();
            var ys = new List<float>(); var cnt = new List<List<float>>();
            foreach (var v0 in vols) for (int i = 0; i < 4; i++)
            {
                var P = v0;
                // Face order: +X, -X, +Z, -Z of the volume's axes.
                Vector3 n = i switch { 0 => P.X, 1 => -P.X, 2 => P.Z, _ => -P.Z };
                // hd is the distance from the centre to the face, len is the half-length along it.
                Vector3 tg = i < 2 ? P.Z : P.X; float hd = i < 2 ? P.Half.x : P.Half.z, len = i < 2 ? P.Half.z : P.Half.x;
                n.y = 0; n.Normalize(); tg.y = 0; tg.Normalize(); // robuste si la salle n’est pas tout a fait d’equerre
                // O is the centre of the face, at the volume centre's height.
                Vector3 O = P.C + n * hd;
                float cmax = P.C.y + P.Half.y, cmin = P.C.y - P.Half.y;
                ys.Clear(); cnt.Clear();
                // Samples every 25 cm, starting 20 cm in from each end. Example: len 1 gives t =
                // -0.8, -0.55, ... 0.7, seven samples.
                for (float t = -len + .2f; t <= len - .2f + .001f; t += .25f)
                {
                    // The downward rays are cast 0.75 m inside the face.
                    Vector3 q = O + tg * t - n * .75f;
                    float ry = cmax + .1f;
                    // Stacked rays find every floor level in the column: up to 16 hits, each next
                    // ray starting 5 cm below the last hit and stopping 0.3 m below the volume's
                    // bottom.
                    for (int k = 0; k < 16 && ry > cmin - .3f; k++)
                    {
                        if (!Physics.Raycast(new Vector3(q.x, ry, q.z), Vector3.down, out var h, ry - cmin + .3f, floorMask, QueryTriggerInteraction.Ignore)) break;
                        ry = h.point.y - .05f;
                        // Surfaces steeper than 30 degrees, and hits within 0.3 m of the volume's
                        // top, are passed over, but the scan continues below them.
                        if (Vector3.Angle(h.normal, Vector3.up) > 30f || h.point.y > cmax - .3f) continue;
                        Vector3 pb = O + tg * t; pb.y = h.point.y;
                        // Passability is checked on the face itself at this floor height, 0.75 m
                        // to each side.
                        if (!Passable(pb, n, .75f, inside)) continue;
                        // Heights within 45 cm of an existing band join it; the first height seen
                        // becomes the band's reference.
                        int band = -1; for (int j = 0; j < ys.Count; j++) if (Mathf.Abs(ys[j] - h.point.y) < .45f) { band = j; break; }
                        if (band < 0) { ys.Add(h.point.y); cnt.Add(new List<float>()); band = ys.Count - 1; }
                        // Each sample position is counted once per band, even if several floors in
                        // the column fall into it.
                        if (!cnt[band].Contains(t)) cnt[band].Add(t);
                    }
                }
                for (int bi = 0; bi < ys.Count; bi++)
                {
                    var ts = cnt[bi]; ts.Sort();
                    int s = 0;
                    for (int k = 1; k <= ts.Count; k++)
                    {
                        // Gaps up to 0.375 m (one and a half steps) stay in one run, so a single
                        // missing sample (a 0.5 m gap) splits the opening.
                        if (k < ts.Count && ts[k] - ts[k - 1] <= .375f) continue; // échantillons voisins : même ouverture
                        // Width is the span plus one step. Example: samples from -0.3 to 0.45 give
                        // 1.0 m; a lone sample gives 0.25 and is dropped, and two neighbours give
                        // exactly 0.5 and are kept.
                        float w = ts[k - 1] - ts[s] + .25f;
                        if (w >= .5f)
                        {
                            Vector3 c = O + tg * ((ts[s] + ts[k - 1]) * .5f); c.y = ys[bi];
                            // The centre snaps to the floor 10 cm outside the face, and the width
                            // is capped at 5 m.
                            if (Floor(c + n * .1f, out Vector3 f)) c = f;
                            found.Add(new Opening { Center = c, Normal = n, Tangent = tg, Width = Mathf.Min(w, 5f) });
                        }
                        s = k;
                    }
                }
            }
            // Widest openings come first, so de-duplication keeps the wider of two overlapping
            // ones.
            found.Sort((a, b) => b.Width.CompareTo(a.Width));
            var kept = new List<Opening>();
            foreach (var o in found)
            {
                bool dup = false;
                // An opening is dropped if its centre is closer to a kept opening than 1.2 m or
                // half that opening's width. Example: near a kept 4 m opening, anything within 2 m
                // is dropped.
                foreach (var e in kept) if (Vector3.Distance(e.Center, o.Center) < Mathf.Max(1.2f, e.Width * .5f)) { dup = true; break; }
                if (!dup) kept.Add(o);
            }
            return kept;
        }

        // L'échantillon ouvre-t-il sur l'extérieur de la salle : sol des deux côtés, dénivelé
        // faible, dedans d'un côté et dehors de l'autre, NavMesh des deux côtés, et aucun mur
        // entre les deux à hauteur de torse.
        private static bool Passable(Vector3 boundary, Vector3 n, float probe, Func<Vector3, bool> inside)
        {
            // Point a lies outside along the normal and b inside; each rejection reason increments
            // its own Rej counter.
            if (!Floor(boundary + n * probe, out Vector3 a) || !Floor(boundary - n * probe, out Vector3 b)) { Rej[0]++; return false; }
            // A height difference over 0.6 m between the two sides counts as a step.
            if (Mathf.Abs(a.y - b.y) > .6f) { Rej[1]++; return false; }            // marche trop haute
            // a must be outside the zone and b inside, both tested 0.5 m above the floor.
            if (inside(a + Vector3.up * .5f) || !inside(b + Vector3.up * .5f)) { Rej[2]++; return false; }         // pas a la limite
            // Both sides need NavMesh within 0.5 m, with every area allowed.
            if (!NavMesh.SamplePosition(a, out _, .5f, -1) || !NavMesh.SamplePosition(b, out _, .5f, -1)) { Rej[3]++; return false; }
            var a2 = a + Vector3.up * .9f; var b2 = b + Vector3.up * .9f;
            if (Physics.Linecast(a2, b2, floorMask, QueryTriggerInteraction.Ignore)) { Rej[4]++; return false; } // passage obstrue
            Rej[5]++;
            return true;
        }
    }
}
