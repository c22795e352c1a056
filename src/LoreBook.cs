/*
 * Places a lectern with a book against a wall on each level and lets each player read it. The host
 * waits until the level is generated, then 2.5 s more, and picks a wall spot in Place. It stores
 * the spot as four floats (x, y, z, yaw) and resends them with the level id every 4 s. Received
 * state goes through OnEvent into Apply, which sets Has, Pos, Yaw and level. LateUpdate builds the
 * visible prop lazily from those values and destroys it when they no longer match the current
 * level. LocalUpdate handles opening, page turning and closing for the local player through
 * Reading and Spread, while materials, textures and the page sound are generated once and cached.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.InputSystem;

namespace NorteRix;

/// <summary>Un pupitre de lecture placé contre un mur, choisi par l'hôte pour que tout le monde voie le même.
/// En le fixant et en pressant E, le mode lecture s'ouvre : souris ou clavier pour tourner la page,
/// E / Échap / Retour arrière pour fermer. Le contenu vient de <see cref="LoreStory"/>.
/// La créature ne lit pas.</summary>
internal static class LoreBook
{
    // État de l'hôte, renvoyé régulièrement pour ne pas se perdre.
    internal const int KState = 40;

    /// <summary>
    /// Has, Pos and Yaw describe the lectern as last applied, and level is the level id they belong
    /// to. Every later use compares level with CurrentLevelId, so a placement left over from
    /// another level is ignored.
    /// </summary>
    internal static bool   Has;
    internal static Vector3 Pos;
    internal static float   Yaw;
    static string level;

    /// <summary>
    /// These fields are used by the host only. placed means placement was attempted for
    /// placedLevel, even if no wall was found. readyAt is the earliest placement time, with -1
    /// meaning not scheduled yet. resync counts down to the next broadcast. data holds the x, y, z
    /// and yaw payload, or null when nothing was placed.
    /// </summary>
    static bool placed;
    static string placedLevel;
    static float  readyAt = -1f;
    static float  resync;
    static float[] data;

    /// <summary>
    /// root is the parent of every generated piece, so destroying it removes the whole prop. The
    /// materials are created once and reused by every later Build, and lamps holds the lights that
    /// LateUpdate makes flicker.
    /// </summary>
    static GameObject      root;
    static Material        leather, paper, ribbon, woodFallback;
    static readonly List<Lamp> lamps = new();

    /// <summary>
    /// Spread is the open two-page spread, kept between 0 and SpreadCount - 1. CanOpen is
    /// recomputed each LocalUpdate.
    /// </summary>
    internal static bool Reading;
    internal static bool CanOpen;
    internal static int  Spread;

    // ---------------------------------------------------------------- hôte : placement et mémoire
    internal static void HostUpdate(CreatureManager m, float dt)
    {
        // When the level id changes under an existing placement, host state is reset so a new spot
        // is chosen for the new level.
        string cur = CreatureManager.CurrentLevelId();
        if (placed && placedLevel != cur) { placed = false; data = null; readyAt = -1f; }

        if (!placed && LevelGenerator.Instance && LevelGenerator.Instance.Generated)
        {
            // The first generated frame schedules placement 2.5 s ahead; later frames wait for
            // that time.
            if (readyAt < 0f) readyAt = Time.time + 2.5f;
            if (Time.time >= readyAt)
            {
                // placed and placedLevel are set before Place runs. A throw or a level with no
                // free wall is therefore not retried every frame; only a level change or HostReset
                // clears it.
                placed = true;
                placedLevel = cur;
                try { Place(); }
                catch (Exception e) { Plugin.Log.LogWarning($"Creature : [Livre] placement impossible : {e.Message}"); }
                // With resync at 0, the first broadcast goes out in this same update.
                resync = 0f;
            }
        }
        if (!placed || data == null) return;

        resync -= dt;
        // The level id travels with the data so that receivers on another level drop it.
        if (resync <= 0f) { resync = 4f; Net.Send(198, new object[] { KState, cur, data }, -1, true); }
    }

    /// <summary>
    /// Only host bookkeeping is reset here; the displayed prop is handled by Clear.
    /// </summary>
    internal static void HostReset() { placed = false; data = null; readyAt = -1f; }

    /// <summary>Choisit un mur libre et fixe le pupitre contre lui. Écarté : le camion, le puits
    /// d'extraction (les gens passent dedans), les générateurs, les trous.</summary>
    static void Place()
    {
        var lg = LevelGenerator.Instance;
        if (!lg || lg.LevelPathPoints == null) return;

        // Wall and floor rays hit only the Default layer, while the clearance capsule also counts
        // the grabbable-object layers.
        int wallMask = LayerMask.GetMask("Default");
        int blockMask = LayerMask.GetMask("Default", "PhysGrabObject", "PhysGrabObjectCart",
                                          "PhysGrabObjectHinge", "StaticGrabObject");
        // Positions of truck room volumes are collected once; path points within 15 m of any of
        // them are skipped.
        var truck = new List<Vector3>();
        foreach (var rv in UnityEngine.Object.FindObjectsByType<RoomVolume>(FindObjectsSortMode.None))
            if (rv && rv.Truck) truck.Add(rv.transform.position);
        var zone = new List<Vector4>();

        foreach (var lp in lg.LevelPathPoints)
        {
            // Each level path point is a candidate centre. Truck points, start-room points and
            // points within 3 m of the extraction zone are skipped.
            if (!lp || lp.Truck || lp.inStartRoom) continue;
            Vector3 c = lp.transform.position;
            if (ExtractionZone.Inside(c, 3f)) continue;
            bool near = false;
            foreach (Vector3 t in truck) if (Vector3.Distance(t, c) < 15f) { near = true; break; }
            if (near) continue;

            // Un mur proche, cherché dans huit directions.
            for (int s = 0; s < 8; s++)
            {
                // The eight rays are 45° apart and offset by 10°, so s = 0 aims at yaw 10°, s = 1
                // at 55°, and so on up to 325°. Each ray that passes every check adds one
                // candidate, so one path point can add up to eight.
                Vector3 dir = Quaternion.Euler(0f, s * 45f + 10f, 0f) * Vector3.forward;
                if (!Physics.Raycast(c + Vector3.up * 0.3f, dir, out RaycastHit h, 4f, wallMask, QueryTriggerInteraction.Ignore)) continue;
                // Hits closer than 0.8 m are rejected, and a normal with |y| above 0.15 is too
                // tilted to count as a wall.
                if (h.distance < 0.8f) continue;
                Vector3 n = h.normal;
                if (Mathf.Abs(n.y) > 0.15f) continue;
                n.y = 0f; n.Normalize();
                // A second ray at 1.4 m height must land within 0.25 m of the first. For example,
                // a low hit at 2.0 m needs the upper hit between 1.75 and 2.25 m.
                if (!Physics.Raycast(c + Vector3.up * 1.4f, dir, out RaycastHit h2, h.distance + 0.4f, wallMask, QueryTriggerInteraction.Ignore)) continue;
                if (Mathf.Abs(h2.distance - h.distance) > 0.25f) continue; // mur plat sur sa hauteur

                // Le pupitre se colle au mur, posé sur le sol.
                Vector3 p = h.point + n * 0.42f;
                // The point 0.42 m out from the wall is dropped from 0.8 m above onto the floor,
                // searching down to 1.6 m. It must land within 0.6 m of the path point's height,
                // keeping it on the same floor.
                if (!Physics.Raycast(p + Vector3.up * 0.8f, Vector3.down, out RaycastHit gh, 1.6f, wallMask, QueryTriggerInteraction.Ignore)) continue;
                p = gh.point;
                if (Mathf.Abs(p.y - c.y) > 0.6f) continue;
                // A capsule of radius 0.32 m, from 0.45 to 1.5 m above the floor, must be empty of
                // geometry and grabbable objects.
                if (Physics.CheckCapsule(p + Vector3.up * 0.45f, p + Vector3.up * 1.5f, 0.32f, blockMask, QueryTriggerInteraction.Ignore)) continue;
                // A NavMesh point must exist within 0.5 m of the spot 0.6 m in front of the
                // lectern, so the reading side can be reached on foot.
                if (!NavMesh.SamplePosition(p + n * 0.6f, out _, 0.5f, NavMesh.AllAreas)) continue;
                if (ExtractionZone.Inside(p, 2f)) continue;
                bool block = false;
                // Further exclusions apply: 2 m around the extraction zone, 3 m around any
                // generator and 1.5 m around any hole.
                foreach (Vector3 g in Generators.Pos) if (Vector3.Distance(g, p) < 3f) { block = true; break; }
                foreach (var hole in RatHoles.List) if (Vector3.Distance(hole.Pos, p) < 1.5f) { block = true; break; }
                if (block) continue;
                // w stores the yaw of the wall normal, so the lectern's local +z points away from
                // the wall into the room.
                zone.Add(new Vector4(p.x, p.y, p.z, Quaternion.LookRotation(n).eulerAngles.y));
            }
        }
        // With no candidate, data stays null and nothing is ever broadcast for this level.
        if (zone.Count == 0) { Plugin.Log.LogWarning("Creature : [Livre] aucun mur libre pour le pupitre."); return; }

        // Only the host draws the random index; others receive the result, so everyone sees the
        // same spot.
        Vector4 chosen = zone[UnityEngine.Random.Range(0, zone.Count)];
        data = new[] { chosen.x, chosen.y, chosen.z, chosen.w };
        Apply(CreatureManager.CurrentLevelId(), data);
        Plugin.Log.LogInfo($"Creature : [Livre] pupitre pose en {new Vector3(chosen.x, chosen.y, chosen.z)} ({zone.Count} emplacements possibles)");
    }

    internal static void OnEvent(CreatureManager m, object[] a)
    {
        // a[1] must be the current level id and a[2] the float array, in the same layout the host
        // sends.
        if (a.Length < 3 || (string)a[1] != CreatureManager.CurrentLevelId()) return;
        Apply((string)a[1], (float[])a[2]);
    }

    static void Apply(string id, float[] d)
    {
        // Arrays shorter than four floats are ignored.
        if (d == null || d.Length < 4) return;
        var p = new Vector3(d[0], d[1], d[2]);
        // A resend for the same level with a position within 0.1 m (squared distance 0.01) does
        // nothing, so the 4-second resync does not rebuild the prop. Otherwise the old prop is
        // cleared and LateUpdate rebuilds it from the new values.
        if (Has && level == id && (p - Pos).sqrMagnitude < 0.01f) return;
        Clear();
        Has = true;
        Pos = p;
        Yaw = d[3];
        level = id;
    }

    /// <summary>
    /// Drops the applied placement and the built prop and closes the book. Host bookkeeping is
    /// untouched here; ClearAll also resets it on the master or in singleplayer.
    /// </summary>
    internal static void Clear()
    {
        Has = false;
        level = null;
        if (root) UnityEngine.Object.Destroy(root);
        root = null;
        lamps.Clear();
        Close();
    }

    internal static void ClearAll()
    {
        Clear();
        if (SemiFunc.IsMasterClientOrSingleplayer()) HostReset();
    }

    // ---------------------------------------------------------------- affichage
    // Point du livre sur le pupitre, en monde : il bouge avec le pupitre, pas avec la carte.
    internal static Vector3 BookPoint => Pos + Vector3.up * 1.12f + Quaternion.Euler(0f, Yaw, 0f) * (Vector3.forward * 0.02f);

    internal static void LateUpdate(CreatureManager m)
    {
        // Reading is closed here only when the manager is inactive; LocalUpdate covers the other
        // cases.
        if (!m.Active || !Has || level != CreatureManager.CurrentLevelId())
        {
            if (root) { UnityEngine.Object.Destroy(root); root = null; lamps.Clear(); }
            if (Reading && !m.Active) Close();
            return;
        }

        // Build runs whenever root is missing, for example after Clear or after the branch above
        // destroyed it.
        if (!root) Build();

        float t = Time.time;
        // Intensity is Base × (0.85 plus sines of amplitude 0.1 and 0.05), which stays between 0.7
        // and 1.0 × Base. For the candle light that is 0.91 to 1.3, and Seed shifts the phase per
        // lamp.
        foreach (var l in lamps)
            if (l.L) l.L.intensity = l.Base * (0.85f + 0.1f * Mathf.Sin(t * 7.3f + l.Seed) + 0.05f * Mathf.Sin(t * 12.7f + l.Seed * 2f));
    }

    /// <summary>
    /// Builds a cube in parent-local space and removes its default collider unless asked. As a
    /// result, only the base, the column and the tilted top block movement.
    /// </summary>
    static GameObject Cube(Transform parent, Vector3 lp, Vector3 size, Material mat, Vector3 euler = default, bool collider = false)
    {
        var c = GameObject.CreatePrimitive(PrimitiveType.Cube);
        c.name = "CreatureLivrePiece";
        if (!collider) { var cc = c.GetComponent<Collider>(); if (cc) UnityEngine.Object.Destroy(cc); }
        c.transform.SetParent(parent, false);
        c.transform.localPosition = lp;
        c.transform.localRotation = Quaternion.Euler(euler);
        c.transform.localScale = size;
        var mr = c.GetComponent<MeshRenderer>();
        if (mr && mat) mr.sharedMaterial = mat;
        return c;
    }

    // Le pupitre : un socle, une colonne avec sa bague de laiton, un support et une planchette inclinée
    // portant un panneau, et le livre posé dessus. Trois bougies autour pour la lueur.
    static void Build()
    {
        try
        {
            Mats();
            // When TeleArt is not ready, both wood and brass fall back to the plain brown
            // material.
            var wood  = TeleArt.Ready ? TeleArt.Wood  : woodFallback;
            var brass = TeleArt.Ready ? TeleArt.Brass : woodFallback;

            root = new GameObject("CreatureLivre");
            // Every piece is placed in root-local space, where +z faces away from the wall.
            root.transform.SetPositionAndRotation(Pos, Quaternion.Euler(0f, Yaw, 0f));
            Transform rt = root.transform;

            // Le socle, la colonne et sa bague de laiton, puis le support sous la planchette.
            Cube(rt, new Vector3(0f, 0.03f, 0f), new Vector3(0.44f, 0.06f, 0.38f), wood, collider: true);
            Cube(rt, new Vector3(0f, 0.53f, -0.02f), new Vector3(0.085f, 0.95f, 0.085f), wood, collider: true);
            Cube(rt, new Vector3(0f, 0.08f, -0.02f), new Vector3(0.16f, 0.05f, 0.16f), brass);
            Cube(rt, new Vector3(0f, 1f, -0.02f), new Vector3(0.3f, 0.05f, 0.24f), wood);

            // La planchette du dessus, inclinée comme un vrai pupitre, et le panneau qu'elle porte.
            var top = Cube(rt, new Vector3(0f, 1.06f, 0f), new Vector3(0.54f, 0.03f, 0.42f), wood,
                           new Vector3(22f, 0f, 0f), collider: true).transform;
            // The panel is a child of the scaled top, so its position and size are multiplied by
            // (0.54, 0.03, 0.42). Its local position (0, 1.2, 0.5) becomes about (0, 0.036, 0.21)
            // in the top's unscaled frame.
            Cube(top, new Vector3(0f, 1.2f, 0.5f), new Vector3(1f, 1.4f, 0.06f), wood);

            // Le livre posé, une fois pour toutes.
            var lv = new GameObject("Livre").transform;
            lv.SetParent(rt, false);
            lv.localPosition = new Vector3(0f, 1.077f, 0.005f);
            // The book has its own unscaled transform tilted by the same 22° as the top, so its
            // covers, page block, left edge and ribbon keep their given sizes.
            lv.localRotation = Quaternion.Euler(22f, 0f, 0f);
            Cube(lv, new Vector3(0f, 0.004f, 0f), new Vector3(0.34f, 0.01f, 0.26f), leather);
            Cube(lv, new Vector3(0.006f, 0.026f, 0f), new Vector3(0.32f, 0.036f, 0.245f), paper);
            Cube(lv, new Vector3(0f, 0.049f, 0f), new Vector3(0.34f, 0.01f, 0.26f), leather);
            Cube(lv, new Vector3(-0.168f, 0.026f, 0f), new Vector3(0.016f, 0.054f, 0.262f), leather);   // tranche de gauche
            Cube(lv, new Vector3(0.06f, 0.012f, 0.16f), new Vector3(0.018f, 0.003f, 0.08f), ribbon);

            // Les mêmes bougies à chandelle que sur les câbles et les générateurs.
            if (GeneratorModel.Ready && GeneratorModel.CandleMesh)
            {
                // Seeding from Pos's hash gives the same candle heights each time the prop is
                // rebuilt at that spot.
                var rnd = new System.Random(Pos.GetHashCode());
                Vector3[] at = { new(-0.38f, 0f, 0.12f), new(-0.3f, 0f, 0.3f), new(0.36f, 0f, 0.2f) };
                for (int i = 0; i < at.Length; i++)
                {
                    // tall ranges from 0.6 to 1.5 and scales the candle on y. The flame sits at
                    // 0.15 × tall + 0.012, so tall = 1.0 puts it 0.162 above the base.
                    float tall = 0.6f + (float)rnd.NextDouble() * 0.9f;

                    var cnd = new GameObject("CreatureBougie");
                    cnd.transform.SetParent(rt, false);
                    cnd.transform.localPosition = at[i];
                    cnd.transform.localScale = new Vector3(1f, tall, 1f);
                    cnd.AddComponent<MeshFilter>().sharedMesh = GeneratorModel.CandleMesh;
                    cnd.AddComponent<MeshRenderer>().sharedMaterial = GeneratorModel.DecorMat;

                    // The wax puddle is lifted by 1 mm above the candle's base point.
                    var wax = new GameObject("CreatureCire");
                    wax.transform.SetParent(rt, false);
                    wax.transform.localPosition = at[i] + Vector3.up * 0.001f;
                    wax.AddComponent<MeshFilter>().sharedMesh = GeneratorModel.PuddleMesh;
                    wax.AddComponent<MeshRenderer>().sharedMaterial = GeneratorModel.DecorMat;

                    var fl = new GameObject("CreatureFlamme");
                    fl.transform.SetParent(rt, false);
                    fl.transform.localPosition = at[i] + Vector3.up * (0.15f * tall + 0.012f);
                    fl.AddComponent<MeshFilter>().sharedMesh = GeneratorModel.FlameMesh;
                    var flr = fl.AddComponent<MeshRenderer>();
                    flr.sharedMaterial = GeneratorModel.FlameMat;
                    flr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                }
            }

            // La lueur des bougies sur le livre : c'est ce qui le donne à lire.
            var lt = new GameObject("CreatureLivreLueur");
            // This single point light sits 1.5 m up and 0.45 m in front; it is the only entry in
            // lamps, so only it flickers.
            lt.transform.SetParent(rt, false);
            lt.transform.localPosition = new Vector3(0f, 1.5f, 0.45f);
            var light = lt.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = new Color(1f, 0.68f, 0.35f);
            light.range = 3.2f;
            light.shadows = LightShadows.Soft;
            lamps.Add(new Lamp { L = light, Base = 1.3f, Seed = 1.7f });
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"Creature : [Livre] decor impossible : {e.Message}");
        }
    }

    static void Mats()
    {
        // leather marks that the materials already exist. All of them use the Standard shader and
        // are kept in static fields for later builds.
        if (leather) return;
        var sh = Shader.Find("Standard");
        woodFallback = new Material(sh) { hideFlags = HideFlags.HideAndDontSave, color = new Color(0.3f, 0.18f, 0.1f) };

        leather = new Material(sh) { hideFlags = HideFlags.HideAndDontSave };
        leather.SetTexture("_MainTex", LeatherTex());
        leather.SetFloat("_Glossiness", 0.32f);
        leather.SetFloat("_Metallic", 0f);
        paper = new Material(sh) { hideFlags = HideFlags.HideAndDontSave };
        paper.SetTexture("_MainTex", PaperEdgeTex());
        paper.SetFloat("_Glossiness", 0.05f);
        ribbon = new Material(sh) { hideFlags = HideFlags.HideAndDontSave, color = new Color(0.45f, 0.04f, 0.05f) };
        ribbon.SetFloat("_Glossiness", 0.4f);
    }

    /// <summary>Un cuir sang séché bien sombre, un double filet doré et une croix dorée au centre.</summary>
    static Texture2D LeatherTex()
    {
        // Builds a 256 × 256 leather texture pixel by pixel, with mipmaps.
        const int T = 256;
        var px = new Color[T * T];
        for (int y = 0; y < T; y++)
            for (int x = 0; x < T; x++)
            {
                float u = x / (float)T, v = y / (float)T;
                // Two Perlin layers, a fine one at scale 40 and a coarse one at scale 9, are
                // averaged into n, which blends dark and lighter red-brown.
                float n = Mathf.PerlinNoise(u * 40f, v * 40f) * 0.5f + Mathf.PerlinNoise(u * 9f + 3f, v * 9f) * 0.5f;
                Color col = Color.Lerp(new Color(0.16f, 0.04f, 0.035f), new Color(0.32f, 0.09f, 0.06f), n);
                // margin is the UV distance to the nearest edge. Scaled by 12 and clamped, it
                // darkens a band about 0.083 wide, down to 0.6 brightness at the very edge.
                float margin = Mathf.Min(Mathf.Min(u, 1f - u), Mathf.Min(v, 1f - v));
                col *= Mathf.Lerp(0.6f, 1f, Mathf.Clamp01(margin * 12f));

                var gold = new Color(0.78f, 0.6f, 0.25f) * (0.75f + 0.35f * Mathf.PerlinNoise(u * 30f, v * 30f));
                // Two gold frame lines sit at margin 0.06 ± 0.006 and 0.08 ± 0.004, about 3 and 2
                // pixels wide at this size.
                if (Mathf.Abs(margin - 0.06f) < 0.006f || Mathf.Abs(margin - 0.08f) < 0.004f) col = gold;
                float dx = Mathf.Abs(u - 0.5f), dy = v - 0.5f;
                // The cross has a vertical bar 0.07 wide from v 0.20 to 0.72, and a horizontal bar
                // 0.30 wide spanning v 0.565 to 0.635.
                if ((dx < 0.035f && dy > -0.30f && dy < 0.22f) || (Mathf.Abs(dy - 0.10f) < 0.035f && dx < 0.15f)) col = gold;
                px[y * T + x] = col;
            }
        var t = new Texture2D(T, T, TextureFormat.RGBA32, true) { hideFlags = HideFlags.HideAndDontSave, name = "CreatureLivreCuir", anisoLevel = 4 };
        t.SetPixels(px);
        // This builds the mipmaps and makes the texture non-readable, so pixels cannot be read
        // back afterwards.
        t.Apply(true, true);
        return t;
    }

    static Texture2D PaperEdgeTex()
    {
        const int T = 64;
        var px = new Color[T * T];
        for (int y = 0; y < T; y++)
            for (int x = 0; x < T; x++)
            {
                // Every third row is 20% darker to suggest page edges, and the noise varies three
                // times faster along y than along x.
                float lines = y % 3 == 0 ? 0.8f : 1f;
                float n = Mathf.PerlinNoise(x * 0.1f, y * 0.3f);
                px[y * T + x] = new Color(0.82f, 0.74f, 0.58f) * lines * (0.85f + 0.15f * n);
            }
        var t = new Texture2D(T, T, TextureFormat.RGBA32, true) { hideFlags = HideFlags.HideAndDontSave, name = "CreatureLivrePages" };
        t.SetPixels(px);
        t.Apply(true, true);
        return t;
    }

    /// <summary>Livres imprimés : deux pages par feuille, recto-verso.</summary>
    internal static int SpreadCount => (LoreStory.Pages.Length + 1) / 2;

    // ---------------------------------------------------------------- lecture
    internal static float TurnedAt = -9f; // moment du dernier tour de page
    /// <summary>
    /// ClosedAt starts at -9 so the 0.3 s reopen guard never blocks the first open.
    /// </summary>
    internal static float ClosedAt = -9f, OpenedAt;

    /// <summary>Chaque joueur, en local : ouverture, tour des pages et fermeture.</summary>
    internal static void LocalUpdate(CreatureManager m)
    {
        // CanOpen is reset every frame, so it is true only on frames that pass every check below.
        CanOpen = false;
        var pa = PlayerAvatar.instance;
        var pc = PlayerController.instance;
        var cam = Camera.main;
        // Besides a missing placement or inactive manager, reading is forced shut while the local
        // player is the creature, while a needed object is missing, while the avatar is disabled,
        // or while RatHoles.Busy or TutoPlayer.Playing is set.
        if (!m.Active || !Has || level != CreatureManager.CurrentLevelId() || m.IsLocalCreature
            || !pa || !pc || !cam || pa.isDisabled || RatHoles.Busy || TutoPlayer.Playing)
        {
            if (Reading) Close();
            return;
        }
        var im = InputManager.instance;

        if (Reading)
        {
            // Movement, aiming and controller input are disabled for 0.25 s and renewed each
            // frame, so they return at most 0.25 s after closing.
            if (im) { im.DisableMovement(0.25f); im.DisableAiming(0.25f); }
            pc.InputDisable(0.25f);

            // Un pas en arrière et c'est fermé : on ne va pas lire plus loin.
            if (Vector3.Distance(cam.transform.position, BookPoint) > 3.2f) { Close(); return; }

            // Clavier ou souris pour tourner la page.
            var k = Keyboard.current;
            var mo = Mouse.current;
            // Later checks override earlier ones in the same frame: back beats forward on each
            // device, and the mouse beats the keyboard.
            int step = 0;
            if (k != null && (k.rightArrowKey.wasPressedThisFrame || k.dKey.wasPressedThisFrame || k.spaceKey.wasPressedThisFrame)) step = 1;
            if (k != null && (k.leftArrowKey.wasPressedThisFrame || k.aKey.wasPressedThisFrame || k.qKey.wasPressedThisFrame)) step = -1;
            if (mo != null && mo.leftButton.wasPressedThisFrame) step = 1;
            if (mo != null && mo.rightButton.wasPressedThisFrame) step = -1;
            if (step != 0)
            {
                // The result is clamped to the range of spreads, and at either end s equals
                // Spread, so nothing plays. For example, with four spreads and Spread at 3,
                // pressing forward leaves 3.
                int s = Mathf.Clamp(Spread + step, 0, SpreadCount - 1);
                if (s != Spread) { Spread = s; TurnedAt = Time.unscaledTime; Sfx.Play(PageClip(), 0.55f); }
            }

            // Pas tout de suite : c'est la touche qui a ouvert le livre qui le ferme aussi.
            bool close = Time.unscaledTime - OpenedAt > 0.3f
                      && ((k != null && (k.eKey.wasPressedThisFrame || k.escapeKey.wasPressedThisFrame || k.backspaceKey.wasPressedThisFrame))
                       || (im != null && (im.KeyDown(InputKey.Interact) || im.KeyDown(InputKey.Back))));
            if (close) Close();
            return;
        }

        Vector3 bp = BookPoint, ep = cam.transform.position;
        // Opening needs the camera within 2.4 m of BookPoint and aimed within 28°, while an open
        // book stays open out to 3.2 m.
        if (Vector3.Distance(ep, bp) > 2.4f) return;
        if (Vector3.Angle(cam.transform.forward, bp - ep) > 28f) return; // il faut regarder le pupitre
        CanOpen = true;

        // The 0.3 s after ClosedAt keeps the press that closed the book from reopening it. Each
        // open starts at spread 0.
        if (Time.unscaledTime - ClosedAt > 0.3f && im && im.KeyDown(InputKey.Interact))
        {
            Reading = true;
            Spread = 0;
            OpenedAt = TurnedAt = Time.unscaledTime;
            Sfx.Play(PageClip(), 0.7f);
            Plugin.Log.LogInfo("Creature : [Livre] ouvert");
        }
    }

    /// <summary>DEBUG : se pose devant le pupitre pour le vérifier près.</summary>
    internal static string DebugTeleport()
    {
        // Puts the player 1.3 m in front of the lectern and 0.1 m up, inside the 2.4 m opening
        // range. It zeroes the rigidbody velocity and aims the camera at BookPoint from 1.5 m
        // above that spot, ignoring any aiming error.
        var pc = PlayerController.instance;
        if (!pc) return "joueur introuvable";
        if (!Has || level != CreatureManager.CurrentLevelId()) return "aucun livre sur cette carte";
        Vector3 outward = Quaternion.Euler(0f, Yaw, 0f) * Vector3.forward;
        Vector3 p = Pos + outward * 1.3f + Vector3.up * 0.1f;
        pc.transform.position = p;
        if (pc.rb) { pc.rb.position = p; pc.rb.linearVelocity = Vector3.zero; }
        try { CameraAim.Instance.SetPlayerAim(Quaternion.LookRotation((BookPoint - (p + Vector3.up * 1.5f)).normalized), true); } catch { }
        return "devant le livre (E pour lire)";
    }

    internal static void Close()
    {
        // Close does nothing when the book is not open, so callers can invoke it freely. It stamps
        // ClosedAt for the reopen guard.
        if (!Reading) return;
        Reading = false;
        ClosedAt = Time.unscaledTime;
        Sfx.Play(PageClip(), 0.4f);
    }

    // ---------------------------------------------------------------- son : une page qu'on tourne
    static AudioClip page;
    static AudioClip PageClip()
    {
        // The clip is synthesized on first use and cached for every later call.
        if (page) return page;
        // Un froissement bruité en deux temps, sous deux enveloppes successives.
        const int N = 19845;
        // 19845 samples at 44100 Hz make a 0.45 s mono clip. The fixed seed gives the same clip
        // every run.
        var s = new float[N];
        var r = new System.Random(9);
        float prev = 0f, state = 0f;
        for (int i = 0; i < N; i++)
        {
            float t = i / 44100f;
            float white = (float)r.NextDouble() * 2f - 1f;
            // Subtracting the previous white sample tilts the noise toward high frequencies, and
            // the following one-pole filter with coefficient 0.5 then softens it.
            float x = white - prev;
            prev = white;
            state += (x - state) * 0.5f;                 // un peu lissé : on n'entend pas que du souffle
            // The envelope sums two Gaussian bumps. The first peaks at 0.12 s with width 0.07 s;
            // the second peaks at 0.30 s, is 0.6 as high and is narrower, at 0.04 s.
            float env = Mathf.Exp(-Mathf.Pow((t - 0.12f) / 0.07f, 2f)) + 0.6f * Mathf.Exp(-Mathf.Pow((t - 0.30f) / 0.04f, 2f));
            // About 0.4% of samples get a 0.5 click added before the envelope, and the result is
            // clamped to [-1, 1].
            float crackle = r.NextDouble() < 0.004 ? 0.5f : 0f;
            s[i] = Mathf.Clamp((state * 0.6f + crackle) * env * 0.7f, -1f, 1f);
        }
        // The clip is created non-streamed with one channel, then filled with the samples.
        page = AudioClip.Create("creature_page", N, 1, 44100, false);
        page.SetData(s, 0);
        page.hideFlags = HideFlags.HideAndDontSave;
        return page;
    }

    /// <summary>
    /// Each lamp holds a light, its base intensity and the phase seed used for the flicker in
    /// LateUpdate.
    /// </summary>
    sealed class Lamp { public Light L; public float Base, Seed; }
}
