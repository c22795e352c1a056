/*
 * Turns a truck into a chapel. HideTruck hides most truck renderers and records the size of the
 * hull meshes. It also switches off any charging station and gives table and door pieces wood
 * materials. MeasureChapel then finds the walls, front, door side and door height by raycasts.
 * Interior builds the floor, ceiling, beams, walls, pillars, windows, end walls and plaster holes
 * as primitives under root. HideTruck must run before MeasureChapel, which must run before
 * Interior, because each reads values the previous one sets. The shared hidden, reskinned and off*
 * collections hold what was changed, so RestoreTruck can put it back and KeepHidden can hide it
 * again.
 */
using System;
using UnityEngine;

namespace NorteRix;

/// <summary>La caisse a l'exorciste : un camion aux allures d'eglise.</summary>
internal static partial class ExorcistTruck
{
    /// <summary>
    /// doorX is the door's x in truck-local space, or NaN when the truck has no child named "Door".
    /// doorTop stays 0 until DoorBounds accepts a door.
    /// </summary>
    static float backX, doorTop, doorX;
    static bool doorFlush;
    /// <summary>
    /// outer collects, in truck-local space, the corners of hidden renderers named "Mesh" that sit
    /// directly under the truck. hasOuter tells whether the first point has been stored yet.
    /// </summary>
    static Bounds outer; static bool hasOuter;
    static float daisTop;

    const float TwoPi = Mathf.PI * 2f;

    const float ExTop = 0.95f, ExCz = 0.45f, ExHalf = 0.43f, ExHole = 0.24f;
    const float ExH = 0.44f, ExDepth = 0.82f, ExDomeR = 0.35f;
    const float BoardZ = -0.12f, BoardFront = -0.107499994f, DollZ = -0.047499996f;
    const float LastTearAt = 0.05f, DropAt = 0.9f;
    const float SoulAt = 1.3f, DownAt = 3.4f, LiftDur = 1.8f;
    const float CloseAt = 5.2f, SwapAt = 5.8f, OpenAt = 6.2f, UpAt = 6.6f, DoneAt = 8.5f;

    static int exReactLine = -1;
    static Transform exT, exPlat, exBtnCap, exBtn;
    static DollVisual exDoll;
    static float exNextStruggle, exStruggleEnd, exHint;
    static int exTorn, exMask, exCount;
    static bool exSwapped, exSoulSaid;
    static Vector3 exDropP0; static Quaternion exDropR0;
    static AudioSource exAudio; static AudioClip exClick, exRip, exMotor, exClunk;
    static Material exBlood, exGlass;
    static NpcRig exNpc;
    static AudioSource exNpcVoice;
    static float exNpcNextTalk, exNpcYaw, exNpcSeed;
    static bool exNpcNear;
    static float screenStep;
    static CreatureManager officeM;
    static AudioClip voiceClip, typeClip;
    /// <summary>
    /// ArchFrame also uses SitDrop to move each door post outward by half its 0.26 width.
    /// </summary>
    const float SitDrop = 0.13f, SitLeg = 62f;

    static Material[] leather;
    static Material robeMat, collarMat, btnMat;
    static Texture2D robeAlb, robeNrm, sashAlb, sashNrm;
    static Func<float, float, float> lastOuter;

    internal static bool DebugOff;

    static Transform truck;
    static GameObject root;
    static float floorY, ceilY;
    static Transform censer;
    static float smokeT;
    static AudioSource chant;
    static Material wood, woodDark, brass, chalk, salt, parchment, cork, red,
                    glassMat, herb, photoMat, emblem, bead, wax;
    const float AltarX = -19.6f;
    static AudioClip chantClip;
    static bool departed;
    static AudioSource wind;

    /// <summary>
    /// Both values depend on doorFront, which MeasureChapel sets. With the door at the front, the
    /// exit is frontX heading +x; otherwise it is backX heading -x.
    /// </summary>
    internal static float ExitX => doorFront ? frontX : backX;
    internal static float ExitDir => doorFront ? 1f : -1f;

    /// <summary>Seulement ce qui sert au passage.</summary>
    static bool Keep(Transform t)
    {
        // Walks from t up through its parents and stops before the truck, so a match on t or on
        // any ancestor below the truck keeps it. The truck's own name is never tested.
        for (Transform a = t; a != null && a != truck; a = a.parent)
        {
            string n = a.name;
            if (n.StartsWith("Screen Truck") || n.StartsWith("Truck Table")
                || n.StartsWith("Map") || n == "Door")
                return true;
        }
        return false;
    }

    /// <summary>On lit la taille du camion avant de cacher le camion.</summary>
    static void HideTruck()
    {
        // The door values are reset on every call. If no door is found or accepted, EndWall falls
        // back to a 2.4 m opening centred on z = 0, and MeasureChapel replaces doorTop with its
        // own fallback height.
        hasOuter = false;
        doorTop = 0f;
        doorZ0 = -1.2f; doorZ1 = 1.2f;
        doorX = float.NaN;
        Transform tdoor = truck.Find("Door");
        if (tdoor) doorX = truck.InverseTransformPoint(tdoor.position).x;

        // Seuls les rendus que je cache s'agrandissent.
        foreach (Renderer r in truck.GetComponentsInChildren<Renderer>(true))
        {
            // Renderers under the chapel root are skipped, so building the chapel never hides
            // itself. Particle, line and trail renderers stay visible.
            if (r == null
                || (root != null && r.transform.IsChildOf(root.transform))
                || r is ParticleSystemRenderer || r is LineRenderer || r is TrailRenderer) // fumee, traceur du van
                continue;
            // Lamps and the door are handled before the Keep check, so their positions and bounds
            // are recorded even when the renderer is hidden or kept.
            if (r.name.StartsWith("Truck Lamp"))
                lampSpots.Add(r.transform);
            if (r.name == "Truck Door") DoorBounds(r);
            if (Keep(r.transform)) continue;
            // Only hidden direct children named "Mesh" count toward outer.
            if (r.transform.parent == truck && r.name == "Mesh") Grow(r.bounds);
            // Each renderer's previous enabled state is stored so RestoreTruck can put back
            // exactly what was there.
            hidden[r] = r.enabled;
            r.enabled = false;
        }
        // La borne de recharge electrique est retiree.
        foreach (Transform c2 in truck)
        {
            // Only parts that were enabled and are not already in hidden get recorded, so each
            // component belongs to one list and restore only turns back on what was on. The log
            // line after this loop prints running totals across stations.
            if (!c2.name.StartsWith("Charging Station")) continue;
            foreach (Renderer r in c2.GetComponentsInChildren<Renderer>(true))
                if (r && r.enabled && !hidden.ContainsKey(r)) { r.enabled = false; offFx.Add(r); }
            foreach (Collider c in c2.GetComponentsInChildren<Collider>(true))
                if (c && c.enabled) { c.enabled = false; offColliders.Add(c); }
            foreach (Light light in c2.GetComponentsInChildren<Light>(true))
                if (light && light.enabled) { light.enabled = false; offBehaviours.Add(light); }
            foreach (AudioSource sound in c2.GetComponentsInChildren<AudioSource>(true))
                if (sound && sound.enabled) { sound.enabled = false; offBehaviours.Add(sound); }
            Plugin.Log.LogInfo($"Creature : [Chapelle] borne de recharge retiree ({offFx.Count} rendus, {offColliders.Count} collisions)");
        }
        // La table et la porte : bois d'eglise.
        foreach (MeshRenderer m in truck.GetComponentsInChildren<MeshRenderer>(true))
        {
            // Renderers already hidden are skipped, so only kept pieces are reskinned.
            if (m == null || (root != null && m.transform.IsChildOf(root.transform)) || hidden.ContainsKey(m))
                continue;
            // On garde le fonctionnement et on montre la chapelle.
            bool table = false, door = false;
            // If a piece sits under both a table and the door, the door flag wins and the piece
            // gets DarkWood.
            for (Transform a = m.transform; a != null && a != truck; a = a.parent)
            {
                if (a.name.StartsWith("Truck Table")) table = true;
                if (a.name == "Door") door = true;
            }
            if (!table && !door) continue;
            // The original array is saved for RestoreTruck. The new array keeps the same number of
            // slots, so every submesh still gets a material.
            reskinned[m] = m.sharedMaterials;
            Material[] mats = new Material[m.sharedMaterials.Length];
            for (int i = 0; i < mats.Length; i++)
                mats[i] = door ? ChapelArt.DarkWood : ChapelArt.Beam;
            m.sharedMaterials = mats;
        }
        Plugin.Log.LogInfo($"Creature : [Chapelle] {hidden.Count} pieces du camion masquees, {reskinned.Count} rhabillees, encombrement {(hasOuter ? outer.ToString() : "?")}");
    }

    static void Grow(Bounds wb)
    {
        // The three low bits of i pick the sign on x, y and z. For example, i = 5 (binary 101)
        // gives the corner at +x, -y, +z. Each world corner is converted to truck-local space
        // before it extends outer.
        for (int i = 0; i < 8; i++)
        {
            Vector3 c = wb.center + Vector3.Scale(wb.extents,
                new Vector3((i & 1) == 0 ? -1f : 1f, (i & 2) == 0 ? -1f : 1f,
                            (i & 4) == 0 ? -1f : 1f));
            Vector3 p = truck.InverseTransformPoint(c);
            if (!hasOuter) { outer = new Bounds(p, Vector3.zero); hasOuter = true; }
            else outer.Encapsulate(p);
        }
    }

    /// <summary>La porte : on ne retient son encombrement que pour une
    /// largeur entre 1,2 et 4,6 m.</summary>
    static void DoorBounds(Renderer r)
    {
        Bounds b = r.bounds;
        // Converting min and max can swap their order when the truck is rotated, which is why Min
        // and Max are applied afterwards. The door is accepted only if its width along z is
        // strictly between 1.2 and 4.6. For example, z -1.3 to 1.3 (2.6 wide) passes; otherwise
        // the earlier defaults stay.
        Vector3 p0 = truck.InverseTransformPoint(b.min), p1 = truck.InverseTransformPoint(b.max);
        float z0 = Mathf.Min(p0.z, p1.z), z1 = Mathf.Max(p0.z, p1.z);
        float top = Mathf.Max(p0.y, p1.y);
        if (z1 - z0 > 1.2f && z1 - z0 < 4.6f) { doorZ0 = z0; doorZ1 = z1; doorTop = top; }
    }

    static void RestoreTruck()
    {
        // The bool test on Unity objects skips anything destroyed since it was recorded. Every
        // collection is cleared afterwards, including busy, lampSpots and keepPieces, so the next
        // build starts empty.
        foreach (var kv in hidden)
            if (kv.Key) kv.Key.enabled = kv.Value;
        foreach (var kv in reskinned)
            if (kv.Key) kv.Key.sharedMaterials = kv.Value;
        foreach (Renderer r in offFx) if (r) r.enabled = true;
        foreach (Collider c in offColliders) if (c) c.enabled = true;
        foreach (Behaviour b in offBehaviours) if (b) b.enabled = true;
        offFx.Clear();
        offColliders.Clear();
        offBehaviours.Clear();
        hidden.Clear();
        reskinned.Clear();
        busy.Clear();
        lampSpots.Clear();
        keepPieces.Clear();
    }

    /// <summary>Je recache ce que je veux caché.</summary>
    static void KeepHidden()
    {
        // Turns off again anything that has been switched back on. Colliders in offColliders are
        // not re-checked here.
        foreach (var kv in hidden)
            if (kv.Key && kv.Key.enabled) kv.Key.enabled = false;
        foreach (Renderer r in offFx)
            if (r && r.enabled) r.enabled = false;
        foreach (Behaviour b in offBehaviours)
            if (b && b.enabled) b.enabled = false;
    }

    // --- Les mesures de la chapelle ------------------------------

    static void MeasureChapel()
    {
        // Side walls default to ±2.35. Rays go out 4 m along ±z, 2.8 above the floor, at five x
        // positions. Only hits more than 1.6 from the centre count, and the widest one per side
        // wins. The first hit replaces the default even if it is narrower. For example, right hits
        // at 2.1 and 2.3 give zR = 2.3.
        const float hw = 2.35f;
        zR = hw; zL = -hw;
        bool gr = false, gl = false;
        foreach (float x in new[] { -15f, -17f, -19f, -21f, -23f })
        {
            if (Ray(new Vector3(x, floorY + 2.8f, 0), Vector3.forward, 4f, out _, out Vector3 h)
                && h.z > 1.6f) { zR = gr ? Mathf.Max(zR, h.z) : h.z; gr = true; }
            if (Ray(new Vector3(x, floorY + 2.8f, 0), Vector3.back, 4f, out _, out Vector3 g)
                && g.z < -1.6f) { zL = gl ? Mathf.Min(zL, g.z) : g.z; gl = true; }
        }

        // With no screen instance, screenX and screenY keep their previous values.
        var sc = TruckScreenText.instance;
        if (sc)
        {
            Vector3 sp = truck.InverseTransformPoint(sc.transform.position);
            screenX = sp.x; screenY = sp.y;
        }
        // Rays run along +x from x = -19 at three heights and two z values. Only hits past screenX
        // - 0.2 count, and the farthest one wins. The fallback is screenX + 0.45. The result is
        // clamped to screenX + 0.3 … screenX + 2.5. For example, screenX -10 with a hit at -7
        // gives frontX = -7.5.
        float xf = screenX + ExCz; bool gf = false;
        foreach (float y in new[] { 0.6f, 1.8f, 2.4f })
            foreach (float z in new[] { -1.4f, 1.4f })
                if (Ray(new Vector3(-19f, floorY + y, z), Vector3.right, 12f, out _, out Vector3 f)
                    && f.x > screenX - 0.2f) { xf = gf ? Mathf.Max(xf, f.x) : f.x; gf = true; }
        frontX = Mathf.Clamp(xf, screenX + 0.3f, screenX + 2.5f);
        // The door counts as front when doorX is at least as close to frontX as to backX. In that
        // case the front wall moves to 5 cm short of the door, so the door stays in front of it.
        if (!float.IsNaN(doorX)) doorFront = Mathf.Abs(doorX - frontX) <= Mathf.Abs(doorX - backX);
        if (doorFront && !float.IsNaN(doorX)) frontX = Mathf.Min(frontX, doorX - 0.05f);

        // With no door top found, doorTop falls back to floor + 3.2. It is then clamped to floor +
        // 2.2 … ceiling - 0.3. For example, floor 0 and ceiling 3 turn 3.2 into 2.7.
        if (doorTop <= 0f) doorTop = floorY + 3.2f;
        doorTop = Mathf.Clamp(doorTop, floorY + 2.2f, ceilY - 0.3f);

        Plugin.Log.LogInfo($"Creature : [Chapelle] parois z {zL:0.00} / {zR:0.00}, avant {frontX:0.00} (ecran {screenX:0.00}), fond {backX:0.00}, porte z {doorZ0:0.00}..{doorZ1:0.00} haut {doorTop:0.00}, porte en x {doorX:0.00} = {(doorFront ? "AVANT (cote ecran)" : "FOND")}");
    }

    // --- Les surfaces, toujours collees au mur ou au plafond ---

    /// <summary>Un plan plaque a la paroi.</summary>
    static GameObject Quad(Vector3 lp, float w, float h, Vector3 euler,
                           Material m, float tw, float th)
    {
        // The quad's z scale is 1 because a quad is flat. Tiling is applied only when tw is
        // positive.
        var go = Box(root.transform, lp, new Vector3(w, h, 1f), m, euler, PrimitiveType.Quad);
        var r = go.GetComponent<Renderer>();
        r.receiveShadows = true;
        if (tw > 0f) ChapelArt.Tile(r, tw, th);
        return go;
    }

    /// <summary>Une piece pleine.</summary>
    static GameObject TBox(Vector3 lp, Vector3 size, Material m,
                           float tw = 0f, float th = 0f, Vector3 euler = default)
    {
        var go = Box(root.transform, lp, size, m, euler, PrimitiveType.Cube);
        if (tw > 0f) ChapelArt.Tile(go.GetComponent<Renderer>(), tw, th);
        return go;
    }

    /// <summary>Le dedans : sol, plafond, parois, piliers, fenetres, murs des bouts.</summary>
    static void Interior()
    {
        // The floor quad sits 6 mm above the floor and the ceiling quad 4 mm below it. A rotation
        // of 90 on x turns a quad to face up, and -90 turns it to face down.
        float length = frontX - backX, cx = (frontX + backX) * 0.5f;
        float depth = zR - zL, cz = (zL + zR) * 0.5f;
        float ht = ceilY - floorY;
        const float teg = 1.15f;

        Quad(new Vector3(cx, floorY + 0.006f, cz), length, depth,
             new Vector3(90f, 0, 0), ChapelArt.Flag, length / 1.3f, depth / 1.3f);
        Quad(new Vector3(cx, ceilY - 0.004f, cz), length, depth,
             new Vector3(-90f, 0, 0), ChapelArt.Beam, length / 1.5f, 1f);

        // Poutres du toit, tous les 1,15 m.
        for (float x = backX + 0.5f; x < frontX - 0.2f; x += 1.15f)
            TBox(new Vector3(x, ceilY - 0.11f, cz), new Vector3(0.15f, 0.2f, depth),
                 ChapelArt.Beam, 1f, 3f);
        TBox(new Vector3(cx, ceilY - 0.09f, zR - 0.25f),
             new Vector3(length, 0.16f, 0.16f), ChapelArt.Beam, 6f, 1f);
        TBox(new Vector3(cx, ceilY - 0.09f, zL + 0.25f),
             new Vector3(length, 0.16f, 0.16f), ChapelArt.Beam, 6f, 1f);

        // Walls are split into n bays of about 2.8 m, never fewer than 2. For example, length 8.4
        // gives 3 bays and 4 pillars. Pillars are clamped 0.13 inside each end, which is half
        // their width, so the end pillars touch the end walls.
        int n = Mathf.Max(2, Mathf.RoundToInt(length / 2.8f));
        float step = length / n;
        for (int s = -1; s <= 1; s += 2)
        {
            // s = -1 is the zL wall and s = +1 the zR wall. Subtracting s times a small offset
            // moves each layer inward, with wainscot to 1.15 m, a rail, a skirting board and
            // plaster above.
            float wz = s > 0 ? zR : zL;
            // La paroi : lambris sombre sur platre clair.
            TBox(new Vector3(cx, floorY + teg * 0.5f, wz - s * 0.018f),
                 new Vector3(length, teg, 0.036f), ChapelArt.Wainscot, length / 1.05f, 1f);
            TBox(new Vector3(cx, floorY + teg + 0.03f, wz - s * 0.04f),
                 new Vector3(length, 0.07f, 0.08f), ChapelArt.DarkWood, 4f, 1f);
            TBox(new Vector3(cx, floorY + 0.07f, wz - s * 0.03f),
                 new Vector3(length, 0.14f, 0.06f), ChapelArt.DarkWood, 4f, 1f);
            TBox(new Vector3(cx, (ceilY + floorY + teg) * 0.5f, wz - s * 0.008f),
                 new Vector3(length, ht - teg, 0.012f), ChapelArt.Plaster,
                 length / 2.5f, (ht - teg) / 2.5f);
            for (int b = 0; b <= n; b++)
            {
                float x = Mathf.Clamp(backX + b * step, backX + 0.13f, frontX - 0.13f);
                TBox(new Vector3(x, floorY + ht * 0.5f, wz - s * 0.05f),
                     new Vector3(0.26f, ht, 0.1f), ChapelArt.Stone, 1f, ht / 1.2f);
                TBox(new Vector3(x, ceilY - 0.25f, wz - s * 0.09f),
                     new Vector3(0.36f, 0.18f, 0.18f), ChapelArt.Stone, 1f, 0.3f);
            }
            // Each bay centre gets a window, except left bays within 1.3 of the altar and right
            // bays with x past -15.9. Every bay, window or not, is added to busy as (x, side,
            // radius) so the plaster holes avoid it. The palette index (i + 1 on the left) % 3
            // makes facing windows differ. For example, bay 2 uses palette 2 on the right and 0 on
            // the left.
            for (int i = 0; i < n; i++)
            {
                float x = backX + (i + 0.5f) * step;
                if (s < 0 && Mathf.Abs(x - AltarX) < 1.3f)
                {
                    // Pres de l'autel : pas de fenetre.
                    busy.Add(new Vector3(x, s, 1.3f));
                    continue;
                }
                if (s > 0 && x > -15.9f)
                {
                    busy.Add(new Vector3(x, s, 1f));
                    continue;
                }
                Window(x, s, (i + (s <= 0 ? 1 : 0)) % 3, true);
                busy.Add(new Vector3(x, s, 0.75f));
            }
        }
        // Only the end wall on the door's side is built open.
        EndWall(frontX, 1f, doorFront);
        EndWall(backX, -1f, !doorFront);
        PlasterHoles();
        // Chandeliers go where the truck's lamp renderers were, converted to truck-local space.
        foreach (var spot in lampSpots)
            if (spot) Chandelier(truck.InverseTransformPoint(spot.position));
    }

    /// <summary>Trous dans le platre : la patine.</summary>
    static void PlasterHoles()
    {
        // Holes are placed in a band from floor + 1.6 to ceiling - 0.55 and skipped if that band
        // is empty. For example, floor 0 and ceiling 3 give 1.6 … 2.45. The Random is unseeded, so
        // the layout changes on every build.
        if (ChapelArt.Holes == null || ChapelArt.Holes.Length == 0) return;
        var rng = new System.Random();
        float y0 = floorY + 1.15f + ExCz, lim = ceilY - 0.55f;
        if (lim <= y0) return;
        int made = 0;
        for (int s = -1; s <= 1; s += 2)
        {
            float wz = s > 0 ? zR : zL;
            // Each side aims for 2 or 3 holes within 30 tries. Tries that land on a busy spot are
            // dropped, so fewer holes can appear. Width sz·r and height sz/r stretch the shape
            // while keeping its area at sz². Each placed hole joins busy, so later holes avoid it.
            int count = 2 + rng.Next(2);
            for (int tries = 0; tries < 30 && count > 0; tries++)
            {
                float sz = 0.45f + (float)rng.NextDouble() * 0.6f;
                float x = backX + 0.5f + (float)rng.NextDouble() * (frontX - backX - 1f);
                if (Busy(x, s, sz * 0.55f)) continue;
                float y = y0 + (float)rng.NextDouble() * (lim - y0);
                float r = 0.7f + (float)rng.NextDouble() * 0.7f;
                var go = Box(root.transform, new Vector3(x, y, wz - s * 0.018f),
                    new Vector3(sz * r, sz / r, 1f),
                    ChapelArt.Holes[rng.Next(ChapelArt.Holes.Length)],
                    new Vector3(0f, s > 0 ? 0f : 180f, ((float)rng.NextDouble() - 0.5f) * 8f),
                    PrimitiveType.Quad);
                go.GetComponent<Renderer>().receiveShadows = true;
                busy.Add(new Vector3(x, s, sz * 0.5f));
                count--; made++;
            }
        }
        // Le mur plein du bout : un trou, le plus souvent.
        float ex = doorFront ? backX : frontX;
        float sign = doorFront ? -1f : 1f;
        if (rng.NextDouble() < 0.8)
        {
            float sz = 0.5f + (float)rng.NextDouble() * 0.5f;
            float z = (zL + zR) * 0.5f + Mathf.Lerp(-0.15f, 0.45f, (float)rng.NextDouble());
            float y = y0 + (float)rng.NextDouble() * (lim - y0);
            Box(root.transform, new Vector3(ex - sign * 0.018f, y, z), new Vector3(sz, sz, 1f),
                ChapelArt.Holes[rng.Next(ChapelArt.Holes.Length)],
                new Vector3(0f, sign > 0 ? 90f : -90f, ((float)rng.NextDouble() - 0.5f) * 8f),
                PrimitiveType.Quad);
            made++;
        }
        Plugin.Log.LogInfo($"Creature : [Chapelle] {made} trou(s) dans le platre");
    }

    /// <summary>Mur du bout : un mur plein, ou l'ouverture de la porte avec son
    /// cadre en arc.</summary>
    static void EndWall(float px, float dir, bool open)
    {
        float depth = zR - zL, cz = (zL + zR) * 0.5f;
        float ht = ceilY - floorY, k = 1.15f;
        float rot = dir > 0 ? 90f : -90f;
        // Applies to the open wall only: the plaster quads sit 3 mm inside the wall plane, while
        // the solid wall uses the box offsets below.
        float wall = px - dir * 0.003f;      // la toile passe devant, a peine : pas de scintillement

        if (!open)
        {
            TBox(new Vector3(px - dir * 0.018f, floorY + k * 0.5f, cz),
                 new Vector3(0.036f, k, depth), ChapelArt.Wainscot, depth / 1.05f, 1f);
            TBox(new Vector3(px - dir * 0.008f, (ceilY + floorY + k) * 0.5f, cz),
                 new Vector3(0.012f, ht - k, depth),
                 ChapelArt.Plaster, depth / 2.5f, (ht - k) / 2.5f);
            return;
        }

        // The opening is the door span widened by 5 cm on each side, kept at least 0.2 from the
        // side walls. Plaster fills the space left and right of it (if wider than 2 cm) and above
        // the arch (if taller than 5 cm). For example, zL -2.35 and doorZ0 -1.2 give L = -1.25 and
        // a left piece 1.1 wide.
        float L = Mathf.Max(zL + 0.2f, doorZ0 - 0.05f);
        float R = Mathf.Min(zR - 0.2f, doorZ1 + 0.05f);
        float arch = doorTop + 0.05f;
        if (L - zL > 0.02f)
            Quad(new Vector3(wall, floorY + ht * 0.5f, (zL + L) * 0.5f), L - zL, ht,
                 new Vector3(0f, rot, 0f), ChapelArt.Plaster, (L - zL) / 2.5f, ht / 2.5f);
        if (zR - R > 0.02f)
            Quad(new Vector3(wall, floorY + ht * 0.5f, (R + zR) * 0.5f), zR - R, ht,
                 new Vector3(0f, rot, 0f), ChapelArt.Plaster, (zR - R) / 2.5f, ht / 2.5f);
        if (ceilY - arch > 0.05f)
            Quad(new Vector3(wall, (arch + ceilY) * 0.5f, (L + R) * 0.5f), R - L, ceilY - arch,
                 new Vector3(0f, rot, 0f), ChapelArt.Plaster, (R - L) / 2.5f, 0.6f);
        ArchFrame(px - dir * 0.06f, L, R, arch, 0.14f);
    }

    /// <summary>Le cadre de la porte : deux montants et l'arc.</summary>
    static void ArchFrame(float px, float z0, float z1, float top, float depth)
    {
        // The posts are offset by SitDrop (0.13), half their 0.26 width, so their inner faces line
        // up with z0 and z1.
        float h = top - floorY;
        TBox(new Vector3(px, floorY + h * 0.5f, z0 - SitDrop),
             new Vector3(depth, h, 0.26f), ChapelArt.Stone, 1f, h / 1.2f);
        TBox(new Vector3(px, floorY + h * 0.5f, z1 + SitDrop),
             new Vector3(depth, h, 0.26f), ChapelArt.Stone, 1f, h / 1.2f);
        // L'arc : un linteau, deux rampants et la cle.
        float span = z1 - z0 + 0.52f, cz = (z0 + z1) * 0.5f;
        TBox(new Vector3(px, top + 0.11f, cz), new Vector3(depth, 0.22f, span),
             ChapelArt.Stone, span / 1.2f, 0.4f);
        float rise = Mathf.Min(0.6f, ceilY - top - 0.25f);
        if (rise > 0.15f)
        {
            float hs = span * 0.5f;
            float ang = Mathf.Atan2(rise, hs) * Mathf.Rad2Deg;
            float blen = Mathf.Sqrt(hs * hs + rise * rise);
            TBox(new Vector3(px, top + 0.22f + rise * 0.5f, cz - hs * 0.5f),
                 new Vector3(depth, 0.2f, blen), ChapelArt.Stone, blen / 1.2f, 0.3f,
                 new Vector3(-ang, 0, 0));
            TBox(new Vector3(px, top + 0.22f + rise * 0.5f, cz + hs * 0.5f),
                 new Vector3(depth, 0.2f, blen), ChapelArt.Stone, blen / 1.2f, 0.3f,
                 new Vector3(ang, 0, 0));
            TBox(new Vector3(px, top + 0.22f + rise, cz), // la cle
                 new Vector3(depth * 1.2f, 0.26f, 0.2f), ChapelArt.Stone, 0.3f, 0.3f);
        }
    }

    /// <summary>Fenetre gothique sur la paroi : vitrail, meneaux, allege, rosace.</summary>
    static void Window(float x, float s, int pal, bool inside)
    {
        // Inside windows sit on zL or zR and face the room. Outside windows sit at OuterZ with the
        // facing flipped. toward always points away from the wall into the space the window is
        // seen from.
        float u = inside ? (s > 0 ? zR : zL) : s * OuterZ();
        float face = inside ? (s > 0 ? 0f : 180f) : (s > 0 ? 180f : 0f);
        float toward = inside ? -s : s;          // ou se trouve la salle, depuis le mur
        // The window centre is the lower of floor + 2.85 and ceiling - 1.15. For example, floor 0
        // and ceiling 3.8 give 2.65, so the 1.56-tall glass tops out at 3.43.
        float ceiling = Mathf.Min(floorY + 2.85f, ceilY - 1.15f);
        float cy = ceiling;
        float off = inside ? 0.024f : 0.1f;

        // Le vitrail se lit droit de face : il ne prend pas la pente du toit.
        Quad(new Vector3(x, cy, u + toward * off), 0.78f, 1.56f,
             new Vector3(0f, face, 0f), ChapelArt.Glass[pal], 1f, 1f);
        // Meneaux, allege, rosace.
        TBox(new Vector3(x - 0.45f, cy, u + toward * (off + 0.03f)),
             new Vector3(0.12f, 1.62f, 0.08f), ChapelArt.Stone, 0.3f, 1.3f);
        TBox(new Vector3(x + 0.45f, cy, u + toward * (off + 0.03f)),
             new Vector3(0.12f, 1.62f, 0.08f), ChapelArt.Stone, 0.3f, 1.3f);
        TBox(new Vector3(x, cy - 0.84f, u + toward * (off + 0.05f)),
             new Vector3(1.04f, 0.09f, 0.14f), ChapelArt.Stone, 0.8f, 0.2f);
        TBox(new Vector3(x - 0.22f, cy + 0.86f, u + toward * (off + 0.034f)),
             new Vector3(0.52f, 0.1f, 0.08f), ChapelArt.Stone, 0.4f, 0.2f, new Vector3(0, 0, 28f));
        TBox(new Vector3(x + 0.22f, cy + 0.86f, u + toward * (off + 0.04f)),
             new Vector3(0.52f, 0.1f, 0.08f), ChapelArt.Stone, 0.4f, 0.2f, new Vector3(0, 0, -28f));
        TBox(new Vector3(x, cy + 0.97f, u + toward * (off + 0.05f)),
             new Vector3(0.14f, 0.17f, 0.09f), ChapelArt.Stone, 0.15f, 0.2f); // tete de la rosace

        // Only inside windows get a light. It is a spot aimed down and into the room, coloured by
        // palette, with no shadows.
        if (!inside) return;
        // Lueur par vitrail, tournee vers la salle.
        var l = new GameObject("CreatureVitrailLumiere").AddComponent<Light>();
        l.transform.SetParent(root.transform, false);
        l.transform.localPosition = new Vector3(x, cy + 0.3f, u + toward * 0.25f);
        l.transform.localRotation = Quaternion.LookRotation(
            new Vector3(0f, -0.75f, toward), Vector3.up);
        l.type = LightType.Spot;
        l.spotAngle = 55f;
        l.range = 6.5f;
        l.color = pal == 0 ? new Color(1f, 0.35f, 0.25f)
                : pal == 1 ? new Color(0.45f, 0.4f, 1f) : new Color(1f, 0.55f, 0.2f);
        l.intensity = 1.6f;
        l.shadows = LightShadows.None;
    }
}
