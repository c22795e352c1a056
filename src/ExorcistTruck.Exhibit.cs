/*
 * Builds the chapel dressing inside the exorcists' truck and the doll display cabinet. Dais
 * measures the "Truck Table" renderers in truck space, gets a tier profile from DaisProfile, and
 * DressTiers lays wood tops, carpet, wainscot, risers and gold trim on it. Edge finds, along z,
 * where the dais height first leaves a given level. Exhibit resets the shared ex* fields through
 * ExhibitClear, picks a pose from the config or an automatic wall segment, and builds the cabinet,
 * platform, doll, colliders, audio and NPC. The Debug* entry points compute a new pose and hand it
 * to ExSave, which writes the config and calls ExhibitRebuild to destroy and rebuild the whole
 * cabinet.
 */
using System.Collections.Generic;
using UnityEngine;

namespace NorteRix
{
    // Le camion des exorcistes : estrade habillee et vitrine de la poupee.
    internal static partial class ExorcistTruck
    {
        // le plus loin ou la hauteur de l'estrade reste h, sans depasser la limite
        static float Edge(float x, float from, float limit, float dir, float h)
        {
            // Walks from `from` toward `limit` in steps of dir*0.05 until DaisH at (x, a) differs
            // from h by more than 0.03. If dir is zero the condition is false at once, so limit is
            // returned.
            for (float a = from; (limit - a) * dir > 0f; a += dir * 0.05f)
                if (Mathf.Abs(DaisH(x, a) - h) > 0.03f)
                {
                    // lo is the last step still at height h and hi the first one off it. Eight
                    // halvings shrink the 0.05 bracket to about 0.0002 (0.05/256), with lo always
                    // kept on the level side.
                    float lo = a - dir * 0.05f, hi = a;
                    for (int k = 0; k < 8; k++)
                    {
                        float m = (lo + hi) * 0.5f;
                        if (Mathf.Abs(DaisH(x, m) - h) <= 0.03f) lo = m; else hi = m;
                    }
                    float r = (lo + hi) * 0.5f;
                    // The refined edge is clamped so it never passes limit in the direction of
                    // travel.
                    return dir > 0f ? Mathf.Min(limit, r) : Mathf.Max(limit, r);
                }
            // No height change before limit, so the level runs all the way to the limit.
            return limit;
        }

        // L'estrade : mesuree sur les bounds des tables du camion ("Truck Table"),
        // puis habillee niveau par niveau
        static void Dais()
        {
            // any marks the first corner seen. Encapsulating into the default Bounds would drag
            // the box out to the truck origin, so the first corner seeds it instead.
            bool any = false;
            Bounds b = new Bounds();
            foreach (Renderer r in truck.GetComponentsInChildren<Renderer>(true))
            {
                if (!r) continue;
                // Renderers under root are the generated dressing itself; skipping them keeps a
                // rebuild from measuring its own decoration.
                if (root && r.transform.IsChildOf(root.transform)) continue;
                bool deco = false;
                // A renderer counts when it or any parent up to the truck has a name starting with
                // "Truck Table".
                for (Transform t = r.transform; t && t != truck; t = t.parent)
                    if (t.name.StartsWith("Truck Table")) { deco = true; break; }
                if (!deco) continue;
                Bounds w = r.bounds;
                // Bits of i pick the sign per axis, so the eight values cover every corner of the
                // world AABB; i=5 gives (+x, -y, +z). Each corner is brought into truck space,
                // which keeps the box correct when the truck is rotated.
                for (int i = 0; i < 8; i++)
                {
                    Vector3 p = w.center + Vector3.Scale(w.extents,
                        new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1,
                                    (i & 4) == 0 ? -1 : 1));
                    Vector3 q = truck.InverseTransformPoint(p);
                    if (!any) { b = new Bounds(q, Vector3.zero); any = true; }
                    else b.Encapsulate(q);
                }
            }
            // With no table found, nothing is dressed and daisTop keeps its previous value.
            if (!any) { Plugin.Log.LogWarning("Creature : [Chapelle] estrade : pas de table trouvee"); return; }
            // The dais top sits 5 cm above the highest table corner.
            daisTop = b.max.y + 0.05f;
            float cz = (zL + zR) * 0.5f;

            // The x span is the tables widened by 0.3 on each side. The z span is the truck
            // interior zL..zR, inset by 3 cm at each wall.
            float dx0 = b.min.x - 0.3f, dx1 = b.max.x + 0.3f, dz0 = zL + 0.03f, dz1 = zR - 0.03f;
            List<Tier> prof = DaisProfile(dx0, dx1, cz, dz0, dz1);
            float seam = cz, runTop = cz, runW = 0f;
            const float strip = 0.003f;
            // Only tiers raised more than 4 cm above floorY count. seam takes the smallest Z0,
            // runTop the largest Z1 (both start at cz), and runW the narrowest depth. With a
            // narrowest depth of 2.0 m the carpet becomes 0.84 m; with no raised tier runW stays 0
            // and is clamped to 0.6.
            foreach (Tier t in prof)
                if (t.H > floorY + 0.04f)
                {
                    seam = Mathf.Min(seam, t.Z0);
                    runTop = Mathf.Max(runTop, t.Z1);
                    runW = runW <= 0f ? t.Z1 - t.Z0 : Mathf.Min(runW, t.Z1 - t.Z0);
                }
            // le tapis suit le niveau le plus etroit
            runW = Mathf.Clamp(runW * 0.42f, 0.6f, 1.3f);

            // The central profile gets the carpet at cz. Side strips are profiled only when more
            // than 0.3 m of depth remains outside seam..runTop, and they start 3 mm past it so the
            // two profiles don't share a face.
            int dressed = DressTiers(prof, true, cz, runW, "centre");
            // les bandes laterales hors du profil central
            if (runTop < dz1 - 0.3f)
                dressed += DressTiers(DaisProfile(dx0, dx1, (runTop + dz1) * 0.5f,
                                                  runTop + strip, dz1), false, 0f, 0f,
                                      "cote z+");
            if (seam > dz0 + 0.3f)
                dressed += DressTiers(DaisProfile(dx0, dx1, (seam + dz0) * 0.5f, dz0,
                                                  seam - strip), false, 0f, 0f, "cote z-");
            // dressed adds up the raised tiers of all profiles that were built.
            Plugin.Log.LogInfo(string.Format("Creature : [Chapelle] estrade habillee : " +
                "{0} niveau(x), rampe z {1:0.00}..{2:0.00}, tapis {3:0.00} m",
                dressed, seam, runTop, runW));
        }

        // habille chaque niveau : dessus en bois, tapis, lambris des flancs et des
        // marches, baguettes dorees ; rend le nombre de niveaux habilles
        static int DressTiers(List<Tier> tiers, bool carpet, float carpetZ, float runW, string label)
        {
            // Gathers one log entry per raised tier, with the height given relative to floorY.
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            foreach (Tier t in tiers)
                if (t.H > floorY + 0.04f)
                    sb.Append(string.Format(" [{0:0.00}..{1:0.00} h {2:0.00} z {3:0.00}..{4:0.00}]",
                                            t.X0, t.X1, t.H - floorY, t.Z0, t.Z1));
            Plugin.Log.LogInfo(string.Format("Creature : [Chapelle] estrade ({0}) :{1}", label, sb));
            int dressed = 0;
            // Unraised tiers are still walked because a raised neighbour's risers are drawn from
            // its own iteration and need the lower tier's height.
            for (int i = 0; i < tiers.Count; i++)
            {
                Tier t = tiers[i];
                float w = t.X1 - t.X0, cx = (t.X0 + t.X1) * 0.5f;
                float d = t.Z1 - t.Z0, cz = (t.Z0 + t.Z1) * 0.5f;
                // Tiers under 5 cm deep in z are skipped entirely, risers included.
                if (d < 0.05f) continue;
                if (t.H > floorY + 0.04f)
                {
                    dressed++;
                    // The wood top sits 4 mm above the tier and the carpet 9 mm, so the carpet
                    // stays above the wood.
                    Quad(new Vector3(cx, t.H + 0.004f, cz), d, w, new Vector3(90f, 90f, 0f),
                         ChapelArt.DarkWood, d / 1.2f, w / 1.6f);
                    if (carpet)
                        Quad(new Vector3(cx, t.H + 0.009f, carpetZ), runW, w, new Vector3(90f, 90f, 0f),
                             ChapelArt.Carpet, 1f, w / 0.8f);
                    // Wainscot and gold trim go on a tier's z faces only where the face is more
                    // than 12 cm from the truck wall (zL or zR).
                    float rise = t.H - floorY;
                    if (t.Z0 - zL > 0.12f)
                        Quad(new Vector3(cx, floorY + rise * 0.5f, t.Z0 - 0.004f), w, rise, Vector3.zero,
                             ChapelArt.Wainscot, w / 0.75f, 1f);
                    if (zR - t.Z1 > 0.12f)
                        Quad(new Vector3(cx, floorY + rise * 0.5f, t.Z1 + 0.004f), w, rise, new Vector3(0f, 180f, 0f),
                             ChapelArt.Wainscot, w / 0.75f, 1f);
                    if (t.Z0 - zL > 0.12f)
                        Box(root.transform, new Vector3(cx, t.H - 0.012f, t.Z0 - 0.012f), new Vector3(w, 0.03f, 0.035f), ChapelArt.Gold);
                    if (zR - t.Z1 > 0.12f)
                        Box(root.transform, new Vector3(cx, t.H - 0.012f, t.Z1 + 0.012f), new Vector3(w, 0.03f, 0.035f), ChapelArt.Gold);
                }
                // contremarches vers les niveaux voisins plus bas
                for (int side = -1; side <= 1; side += 2)
                {
                    // Neighbours are the previous and next list entries. A side of -1 uses X0 and
                    // +1 uses X1, so the list is treated as ordered along x.
                    int j = i + side;
                    if (j < 0 || j >= tiers.Count) continue;
                    Tier n = tiers[j];
                    // Only the higher of two neighbours draws the riser, so each step gets exactly
                    // one. Flatter steps under 4 cm get none. With t.H = 1.0 and n.H = 0.7, step
                    // is 0.3 and the riser is centred at 0.85.
                    if (t.H - n.H < 0.04f) continue;
                    // ex is the tier edge facing that neighbour. The offsets of side * 0.004,
                    // 0.009 and 0.012 push each layer slightly outward.
                    float ex = side < 0 ? t.X0 : t.X1;
                    float step = t.H - n.H, my = (t.H + n.H) * 0.5f;
                    // The yaw turns the riser toward the x side it stands on.
                    float yaw = side < 0 ? 90f : -90f;
                    Quad(new Vector3(ex + side * 0.004f, my, cz), d, step, new Vector3(0f, yaw, 0f),
                         ChapelArt.Wainscot, d / 0.75f, 1f);
                    Box(root.transform, new Vector3(ex + side * 0.012f, t.H - 0.012f, cz),
                        new Vector3(0.035f, 0.03f, d + 0.01f), ChapelArt.Gold);
                    if (carpet)
                    {
                        Quad(new Vector3(ex + side * 0.009f, my, carpetZ), runW, step, new Vector3(0f, yaw, 0f),
                             ChapelArt.Carpet, 1f, step / 0.8f);
                        // barre de tapis et ses pommeaux
                        Box(root.transform, new Vector3(ex - side * 0.05f, t.H + 0.022f, carpetZ),
                            new Vector3(0.022f, runW * 0.5f + 0.06f, 0.022f), ChapelArt.Gold,
                            new Vector3(90f, 0f, 0f), PrimitiveType.Cylinder);
                        // The rod sits 5 cm inside the edge (ex - side * 0.05). The two knobs sit
                        // 6 cm beyond each side of the carpet's half-width.
                        foreach (float z in new[] { carpetZ - runW * 0.5f - 0.06f, carpetZ + runW * 0.5f + 0.06f })
                            Box(root.transform, new Vector3(ex - side * 0.05f, t.H + 0.022f, z),
                                Vector3.one * 0.045f, ChapelArt.Gold, Vector3.zero, PrimitiveType.Sphere);
                    }
                }
            }
            // Counts raised tiers only, not risers or skipped shallow tiers.
            return dressed;
        }

        /// <summary>
        /// exPress holds -1 when idle, and ExhibitClear resets it to that value.
        /// </summary>
        static bool ExBusy { get { return exPress >= 0f; } }

        /// <summary>
        /// Drops every cabinet reference and destroys only the doll. The cabinet object and NPC
        /// root are destroyed by ExhibitRebuild before it calls this.
        /// </summary>
        static void ExhibitClear()
        {
            if (exDoll != null) exDoll.Destroy();
            exDoll = null; exBtn = null; exBtnCap = null; exPlat = null;
            exT = null; exAudio = null; exNpc = null; exNpcVoice = null;
            exJunk.Clear();
            exPress = -1f; exNpcReactAt = -1f; exTorn = 0; exMask = 0;
            // exSlide is walked as four slots and exDoors as two.
            for (int i = 0; i < 4; i++) exSlide[i] = null;
            exDoors[0] = exDoors[1] = null;
        }

        static void Exhibit()
        {
            ExhibitClear();
            // The truck length is cut into segments of about 2.8 m, with at least two. For
            // example, len 10 gives round(3.57) = 4 segments of 2.5 m.
            float len = frontX - backX;
            int segs = Mathf.Max(2, Mathf.RoundToInt(len / 2.8f));
            float segLen = len / segs;
            // The dock end is the truck end where the door is.
            float dockX = doorFront ? frontX : backX;
            // la position reglee fait autorite ; sinon le segment le plus proche de
            // x = -20.7, loin de la porte
            float vx = -20.2f, best = float.MaxValue;
            // Segment centres within 2.3 m of the door end are skipped, and the centre nearest x =
            // -20.7 wins. If every segment is skipped, vx keeps -20.2.
            for (int i = 0; i < segs; i++)
            {
                float cx = backX + (i + 0.5f) * segLen;
                if (Mathf.Abs(cx - dockX) < 2.3f) continue;
                float d = Mathf.Abs(cx + 20.7f);
                if (d < best) { best = d; vx = cx; }
            }
            bool placeKnown = true;
            // A saved pose is used only when the VitrinePoseActive setting exists and is on.
            bool custom = Cfg.VitrinePoseActive != null && Cfg.VitrinePoseActive.B;
            Transform vip;
            if (custom)
            {
                vip = Node(root.transform, new Vector3(Cfg.VitrineX.V, Cfg.VitrineY.V,
                                                       Cfg.VitrineZ.V),
                           new Vector3(0f, Cfg.VitrineAngle.V, 0f));
                vx = Cfg.VitrineX.V;
            }
            else
            {
                // If the wall search fails, a warning is logged and the cabinet is placed anyway.
                // Its height is then forced down to floorY.
                vip = OnSideWall(vx, floorY + 0.6f, 1f, out placeKnown, 0.04f);
                if (!placeKnown) Plugin.Log.LogWarning("Creature : [Chapelle] vitrine : paroi non trouvee (placee quand meme)");
                Vector3 vp = vip.localPosition;
                vip.localPosition = new Vector3(vp.x, floorY, vp.z);   // posee sur le plancher
            }
            vip.name = "CreatureVitrine";
            exT = vip;
            // The blood and glass materials are kept across rebuilds and created only when
            // missing.
            if (!exBlood) exBlood = DollVisual.Mat(GoreArt.BloodCol, 0.85f, false);
            if (!exGlass)
            {
                exGlass = Fade(null, 0.97f);
                exGlass.color = new Color(0.82f, 0.9f, 1f, 0.14f);
                exGlass.SetFloat("_Metallic", 0.1f);
            }

            // --- la boite, le dome et le socle ---
            Cabinet(vip);
            // Cabinet, Dome and Pedestal all build under vip, before the platform that hangs off
            // it.
            Dome(vip);
            Pedestal(vip);

            // --- le plateau de la poupee ---
            exPlat = Node(vip, new Vector3(0f, ExTop, ExCz), Vector3.zero);
            // The platform holds a wood plate, gold trim, and a velvet backboard framed in gold at
            // BoardZ.
            Box(exPlat, new Vector3(0f, -0.015f, 0f), new Vector3(ExH, 0.03f, ExH), ChapelArt.DarkWood);
            Box(exPlat, new Vector3(0f, -0.004f, 0f), new Vector3(0.452f, 0.012f, 0.452f), ChapelArt.Gold);
            Box(exPlat, new Vector3(0f, 0.27f, BoardZ), new Vector3(0.46f, 0.52f, 0.025f), ChapelArt.Velvet);
            Box(exPlat, new Vector3(0f, 0.535f, BoardZ), new Vector3(0.48f, 0.022f, 0.035f), ChapelArt.Gold);
            Box(exPlat, new Vector3(-0.235f, 0.27f, BoardZ), new Vector3(0.018f, 0.54f, 0.035f), ChapelArt.Gold);
            Box(exPlat, new Vector3(0.235f, 0.27f, BoardZ), new Vector3(0.018f, 0.54f, 0.035f), ChapelArt.Gold);

            // --- le drain ---
            Box(exPlat, new Vector3(0f, 0.05f, -0.18f), new Vector3(0.05f, 0.1f, 0.1f), ChapelArt.DarkWood);

            // --- la poupee ---
            NewDoll();
            // The pins are built after NewDoll, so the doll exists when they are made.
            BuildPins();

            // The first struggle is scheduled 2 to 5 s after the build.
            exNextStruggle = Time.time + Random.Range(2f, 5f);

            // --- les collisions : boite, dome et pupitre ---
            ExCol(new Vector3(0f, 0.475f, ExCz), new Vector3(0.86f, ExTop, 0.86f));
            // These boxes match the dome and the lectern; the first ExCol matches the cabinet.
            ExCol(new Vector3(0f, 1.28f, ExCz), new Vector3(0.7f, 0.66f, 0.7f));
            ExCol(new Vector3(-0.66f, 0.55f, 0.53f), new Vector3(ExHole, 1.1f, 0.22f));

            // --- le son de la vitrine ---
            GameObject son = new GameObject("CreatureVitrineSon");
            // The audio is 3D with linear falloff from 1 to 12 m and no doppler.
            son.transform.SetParent(vip, false);
            son.transform.localPosition = new Vector3(0f, 1.15f, ExCz);
            exAudio = son.AddComponent<AudioSource>();
            exAudio.spatialBlend = 1f; exAudio.rolloffMode = AudioRolloffMode.Linear;
            exAudio.minDistance = 1f; exAudio.maxDistance = 12f; exAudio.dopplerLevel = 0f;
            // If the mixer group lookup throws, the error is swallowed and the source keeps its
            // default output.
            try { exAudio.outputAudioMixerGroup = GeneratorModel.Mixer(); } catch { }
            ExClips();
            // If the NPC build fails, the exception is logged, the rest of the cabinet stays, and
            // exNpc is reported absent.
            try { ExNpcBuild(); }
            catch (System.Exception e) { Plugin.Log.LogWarning("Creature : [Chapelle] frere Ignace impossible : " + e.Message); }
            Plugin.Log.LogInfo(string.Format(
                "Creature : [Chapelle] vitrine du specimen {0} en x {1:0.00} (paroi {2}), frere Ignace {3}",
                custom ? "a l'endroit choisi" : "pres du cercle", vx,
                placeKnown ? "ok" : "?", exNpc != null ? "present" : "absent"));
        }

        // vrai si le point (repere camion) est a moins de r de la vitrine reglee
        static bool ExhibitNear(Vector3 local, float r)
        {
            // With automatic placement this always returns false.
            if (Cfg.VitrinePoseActive == null || !Cfg.VitrinePoseActive.B) return false;
            Vector3 pos = new Vector3(Cfg.VitrineX.V, Cfg.VitrineY.V, Cfg.VitrineZ.V);
            Quaternion q = Quaternion.Euler(0f, Cfg.VitrineAngle.V, 0f);
            // Three footprint points are tested: the cabinet centre, the lectern, and a third
            // point at (-1.08, ExTop). Distances are measured in the horizontal plane against r +
            // ExCz.
            foreach (Vector3 c in new[] { new Vector3(0f, 0f, ExCz),
                                          new Vector3(-0.66f, 0f, 0.53f),
                                          new Vector3(-1.08f, 0f, ExTop) })
            {
                Vector3 p = pos + q * c; p.y = 0f;
                Vector3 l = local; l.y = 0f;
                if (Vector3.Distance(p, l) < r + ExCz) return true;
            }
            return false;
        }

        static void ExhibitRebuild()
        {
            // After destruction and clearing, the cabinet is rebuilt only if both the root and the
            // truck still exist.
            if (exT) Object.Destroy(exT.gameObject);
            if (exNpc != null && exNpc.Root) Object.Destroy(exNpc.Root);
            ExhibitClear();
            if (root && truck) Exhibit();
        }

        /// <summary>
        /// Stores the pose in truck space and wraps the yaw into 0..360 (-30 becomes 330). It also
        /// turns the saved pose on, writes the config file when present, and rebuilds.
        /// </summary>
        static void ExSave(Vector3 local, float yaw)
        {
            Cfg.VitrineX.Save(local.x); Cfg.VitrineY.Save(local.y);
            Cfg.VitrineZ.Save(local.z);
            Cfg.VitrineAngle.Save(Mathf.Repeat(yaw, 360f));
            Cfg.VitrinePoseActive.Save(1f);
            Cfg.File?.Save();
            ExhibitRebuild();
        }

        internal static string DebugExhibitHere()
        {
            if (!root || !truck) return "camion des exorcistes absent (il faut etre en manche Creature)";
            PlayerController player = PlayerController.instance;
            Camera cam = Camera.main;
            if (!player) return "joueur introuvable";
            // The view is flattened onto the ground plane. If the camera looks straight down, the
            // player's forward is used instead.
            Vector3 view = cam ? cam.transform.forward : player.transform.forward;
            view.y = 0f;
            if (view.sqrMagnitude < 0.0001f) view = player.transform.forward;
            view.Normalize();
            Vector3 target = player.transform.position + view * 1.45f;
            Vector3 local = truck.InverseTransformPoint(target);
            Vector3 f = truck.InverseTransformDirection(-view);
            // The yaw is taken from -view in truck space, so the cabinet placed 1.45 m ahead turns
            // back toward the player.
            float yaw = Mathf.Atan2(f.x, f.z) * Mathf.Rad2Deg;
            ExSave(local, yaw);
            // local : coordonnees du camion, pour recopier en valeurs par defaut
            return string.Format("vitrine placee devant toi (enregistre : {0:0.00} / {1:0.00} / {2:0.00}, angle {3:0})",
                                 local.x, local.y, local.z, Mathf.Repeat(yaw, 360f));
        }

        internal static string DebugExhibitPlan()
        {
            if (!root || !truck) return "camion des exorcistes absent (il faut etre en manche Creature)";
            // The ghost parts repeat the cabinet, dome, lectern and a capsule-shaped figure at
            // their relative offsets. CheckCenter and CheckHalf bound the placement check.
            Blueprint.Spec spec = new Blueprint.Spec
            {
                Name = "Vitrine de la poupee",
                CheckCenter = new Vector3(-0.33f, 0.6f, 0.04f),
                CheckHalf = new Vector3(0.66f, 0.55f, 0.45f),
                Build = (g, m) =>
                {
                    Blueprint.Part(g, PrimitiveType.Cube, new Vector3(0f, 0.475f, 0f), new Vector3(0.86f, 0.95f, 0.86f), m);
                    Blueprint.Part(g, PrimitiveType.Cylinder, new Vector3(0f, 1.28f, 0f), new Vector3(0.7f, 0.33f, 0.7f), m);
                    Blueprint.Part(g, PrimitiveType.Cube, new Vector3(-0.66f, 0.52f, 0.08f), new Vector3(0.09f, 1.04f, 0.09f), m);
                    Blueprint.Part(g, PrimitiveType.Cube, new Vector3(-0.66f, 1.05f, 0.08f), new Vector3(0.24f, 0.06f, 0.2f), m, new Vector3(28f, 0f, 0f));
                    Blueprint.Part(g, PrimitiveType.Sphere, new Vector3(-0.66f, 1.1f, 0.1f), Vector3.one * 0.07f, m);
                    Blueprint.Part(g, PrimitiveType.Capsule, new Vector3(-1.08f, 0.8f, 0.5f), new Vector3(0.5f, 0.8f, 0.5f), m);
                },
                Confirm = (p, yaw) =>
                {
                    if (!root || !truck) return "camion des exorcistes absent";
                    // p is treated as a point 0.45 m ahead of the cabinet origin along the chosen
                    // yaw. The origin is moved back by that amount, and the yaw is made relative
                    // to the truck's world yaw.
                    Vector3 piv = p - Quaternion.Euler(0f, yaw, 0f) * new Vector3(0f, 0f, 0.45f);
                    ExSave(truck.InverseTransformPoint(piv), yaw - truck.eulerAngles.y);
                    return string.Format("vitrine posee (enregistre : {0:0.00} / {1:0.00} / {2:0.00}, angle {3:0})",
                                         Cfg.VitrineX.V, Cfg.VitrineY.V, Cfg.VitrineZ.V, Cfg.VitrineAngle.V);
                }
            };
            // The current cabinet and NPC are placed in the Ignore list.
            if (exT) spec.Ignore.Add(exT);
            if (exNpc != null && exNpc.Root) spec.Ignore.Add(exNpc.Root.transform);
            Blueprint.Start(spec);
            return "plan bleu : vise l'endroit voulu";
        }

        internal static string DebugExhibitTurn()
        {
            if (!root || !truck || !exT) return "vitrine absente";
            Vector3 local = exT.localPosition;
            float yaw = exT.localEulerAngles.y;
            // Turns about a pivot 0.45 m ahead of the origin so the pivot stays put. From the
            // origin with yaw 0, the pivot is (0, 0, 0.45) and the new origin at yaw 90 is (-0.45,
            // 0, 0.45).
            Vector3 piv = local + Quaternion.Euler(0f, yaw, 0f) * new Vector3(0f, 0f, 0.45f);
            yaw += 90f;
            ExSave(piv - Quaternion.Euler(0f, yaw, 0f) * new Vector3(0f, 0f, 0.45f), yaw);
            return string.Format("vitrine tournee (angle {0:0}, enregistre)", Mathf.Repeat(yaw, 360f));
        }

        internal static string DebugExhibitAuto()
        {
            // Only the flag is reset; the saved x, y, z and angle remain in the config.
            if (Cfg.VitrinePoseActive == null) return "reglage absent";
            Cfg.VitrinePoseActive.Save(0f);
            Cfg.File?.Save();
            ExhibitRebuild();
            return "vitrine : placement automatique (pres du cercle de craie)";
        }

        // une collision Default (boite) sous la vitrine
        static void ExCol(Vector3 local, Vector3 size)
        {
            // The collider is a child of the cabinet on the Default layer, centred at local with
            // the given full size.
            GameObject cg = new GameObject("CreatureCamionCollision");
            cg.transform.SetParent(exT, false);
            cg.transform.localPosition = local;
            cg.layer = LayerMask.NameToLayer("Default");
            cg.AddComponent<BoxCollider>().size = size;
        }
    }
}
