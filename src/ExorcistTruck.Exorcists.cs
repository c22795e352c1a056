/*
 * Builds the props and figures of the exorcists' set under the shared root transform: tilted
 * monitors with their own screen materials, a cluttered desk with a looping typing sound,
 * high-backed chairs, a procedural phosphor terminal texture, and clones of the player dressed as
 * exorcists. MakeNpc drives the figure path: it clones the player's visual, resets and records
 * bones into an Npc, then calls Skin (which ends with CleanEyes), Robe and Necklace, adds a
 * collider and, for the standing reader, a voice. Necklace calls Measure to size the rosary from
 * mesh bounds. Shared state includes root, screenMats, npcs, the cleanEyes cache and the optional
 * leather materials.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.Rendering;

namespace NorteRix
{
    internal static partial class ExorcistTruck
    {
        // === L'ecran : un moniteur cathodique pose sur un socle ===
        // tube ecru, socle et plateau, tourne vers le spectateur.
        static void Monitor(Vector3 at, Vector3 viewer)
        {
            // Zeroing y keeps only the horizontal direction to the viewer, so the monitor turns
            // about the vertical axis only and never tilts up or down toward a viewer standing
            // higher or lower.
            Vector3 flat = viewer - at; flat.y = 0f;
            // Every part below is placed in this node's local frame, and LookRotation(flat) points
            // its local +z at the viewer, so the screen side built on +z faces them.
            Transform m = Node(root.transform, at,
                new Vector3(0f, Quaternion.LookRotation(flat).eulerAngles.y, 0f));
            // One ecru material is shared by the case and the back of the tube.
            Material ecru = Std(new Color(0.55f, 0.50f, 0.40f), 0.30f);
            // socle et plateau : cuir des livres s'il existe, sinon bois sombre / rouge.
            Box(m, new Vector3(0f, 0.035f, -0.05f), new Vector3(0.40f, 0.07f, 0.30f),
                leather != null ? leather[1] : woodDark);
            Box(m, new Vector3(0f, 0.095f, -0.05f), new Vector3(0.36f, LastTearAt, 0.27f),
                leather != null ? leather[0] : red,
                new Vector3(0f, 4f, 0f));
            // le tube : caisse, arriere, vitre sombre, diode verte.
            Transform tube = Node(m, new Vector3(0f, 0.12f, 0f), new Vector3(-5f, 0f, 0f));
            Box(tube, new Vector3(0f, 0.20f, -0.08f), new Vector3(0.46f, 0.38f, 0.32f), ecru);
            Box(tube, new Vector3(0f, 0.20f, -0.30f), new Vector3(0.32f, 0.26f, 0.16f), ecru);
            // The dark glass is centred just past the case's front face at z 0.08 (case centre
            // -0.08 plus half its 0.32 depth).
            Box(tube, new Vector3(0f, 0.21f, 0.081f), new Vector3(0.40f, 0.31f, 0.01f),
                Std(new Color(0.06f, 0.06f, LastTearAt), 0.4f));
            Box(tube, new Vector3(0.17f, 0.045f, 0.082f), new Vector3(0.015f, 0.015f, 0.006f),
                Std(new Color(0.2f, DropAt, 0.3f), 0.5f), default(Vector3), PrimitiveType.Sphere);
            // l'image de l'ecran : un materiau propre a chaque moniteur.
            Material mm = NewScreenMat();
            // A fresh material per monitor is added to the shared screenMats list, so each
            // screen's material stays reachable after the build and screens need not share an
            // image.
            screenMats.Add(mm);
            // At z 0.0875 the screen quad lies in front of the glass, whose front edge is at
            // 0.086. Unity's built-in quad faces negative z, so the 180 degree turn makes it face
            // out along the tube's +z front.
            Box(tube, new Vector3(0f, 0.21f, 0.0875f), new Vector3(0.34f, 0.26f, 1f), mm,
                new Vector3(0f, 180f, 0f), PrimitiveType.Quad);
            // A shadowless point light just in front of the screen gives the glow; range 2 keeps
            // it local to the monitor.
            Light sl = new GameObject("CreatureEcranLueur").AddComponent<Light>();
            sl.transform.SetParent(tube, false);
            sl.transform.localPosition = new Vector3(0f, 0.22f, ExDomeR);
            sl.type = LightType.Point; sl.color = new Color(ExCz, 1f, 0.55f);
            sl.intensity = 0.7f; sl.range = 2f;
            sl.shadows = LightShadows.None;
        }

        // Le bureau : clavier, feuilles, encrier, livres, petite croix, bougies.
        static void DeskClutter(float cx, float cz, float inw, float top)
        {
            // y is the desk top in world space, raised 1 mm so flat props do not z-fight with the
            // desk surface.
            float y = floorY + top + 0.001f;
            Vector3 c = new Vector3(cx, y, cz);
            // dir is a flat unit vector from the desk centre toward a point offset by inw*1.05 in
            // x and -1.05 in z, so the sign of inw mirrors the layout. With inw 0.5 the offset is
            // (0.525, 0, -1.05) and dir is about (0.447, 0, -0.894).
            Vector3 dir = new Vector3(cx + inw * 1.05f, y, cz - 1.05f) - c;
            dir.y = 0f; dir.Normalize();

            // ===== LE CLAVIER =====
            Transform kb = Node(root.transform,
                c + dir * 0.62f + Vector3.up * 0.012f,
                new Vector3(4f, Quaternion.LookRotation(-dir).eulerAngles.y, 0f));
            Material black = Std(new Color(0.55f, 0.50f, 0.40f), 0.30f);
            // The keyboard node above stands 0.62 m along dir, 1.2 cm up, tilted 4 degrees and
            // turned to face back along -dir; this slab is its base.
            Box(kb, Vector3.zero, new Vector3(0.42f, 0.025f, 0.15f), black);
            Material key = Std(new Color(0.75f, 0.71f, 0.62f), 0.20f);
            // 4 rows of 12 keys 0.0335 apart, odd rows shifted 8 mm for a stagger. Row 0 runs from
            // x -0.185 to 0.1835, inside the base's half-width of 0.21.
            for (int row = 0; row < 4; row++)
                for (int col = 0; col < 12; col++)
                    Box(kb, new Vector3(-0.185f + col * 0.0335f + (row % 2) * 0.008f, 0.016f, -0.05f + row * 0.033f),
                        new Vector3(0.027f, 0.012f, 0.027f), key);
            // le cliquetis d'une frappe continue
            if (Cfg.CamionVolume != null && Cfg.CamionVolume.Value > 0.001f)
            {
                // Built only when the truck volume setting exists and exceeds 0.001. The loop is
                // fully 3D on the keyboard, fades linearly to nothing at 6 m, and has doppler off
                // so moving listeners hear no pitch shift.
                AudioSource ks = new GameObject("CreatureClavier").AddComponent<AudioSource>();
                ks.transform.SetParent(kb, false);
                ks.clip = TypeClip(); ks.loop = true; ks.spatialBlend = 1f;
                ks.rolloffMode = AudioRolloffMode.Linear; ks.minDistance = 0.8f; ks.maxDistance = 6f;
                ks.volume = Cfg.CamionVolume.Value * 0.9f;
                ks.dopplerLevel = 0f;
                ks.Play();
            }

            // ===== LES FEUILLES =====
            // deux feuilles jetees a plat, un encrier, une plume, une bougie.
            Vector3 at = new Vector3(cx + inw * 0.34f, y, cz - 1.5f);
            // Both sheets are quads turned 90 degrees about x to lie flat, at 2 mm and 4 mm above
            // the desk so the overlapping pair does not z-fight, and yawed 20 and -12 degrees.
            Box(root.transform, at + new Vector3(0f, 0.002f, 0.12f), new Vector3(0.21f, 0.30f, 1f),
                parchment, new Vector3(90f, 20f, 0f), PrimitiveType.Quad);
            Box(root.transform, at + new Vector3(inw * 0.06f, 0.004f, -0.08f), new Vector3(0.21f, 0.30f, 1f),
                parchment, new Vector3(90f, -12f, 0f), PrimitiveType.Quad);
            // A dark cylinder forms the inkwell; the thin wax box above it, leaned 18 degrees
            // about z, is the quill standing in it.
            Box(root.transform, at + new Vector3(-inw * 0.10f, 0.025f, 0.33f), new Vector3(LastTearAt, 0.03f, LastTearAt),
                Std(new Color(0.03f, 0.03f, LastTearAt), 0.8f), default(Vector3), PrimitiveType.Cylinder);
            Box(root.transform, at + new Vector3(-inw * 0.10f, 0.085f, 0.33f), new Vector3(0.006f, 0.08f, 0.02f),
                wax, new Vector3(0f, 0f, -18f));
            // Each candle is paired with a warm point light placed near it.
            Candle(root.transform, at + new Vector3(-inw * 0.15f, 0f, -0.2f), 1.1f);
            AddLight(root.transform, at + new Vector3(0f, 0.4f, -0.1f),
                new Color(1f, 0.62f, 0.3f), 0.6f, 2.4f);

            // ===== LES LIVRES =====
            // une pile de livres de cuir, une petite croix sur son socle, une bougie.
            Vector3 pk = new Vector3(cx + inw * 1.40f, y, cz - 0.32f);
            // Four books, each 5 cm higher and 2 cm narrower than the one below, yawed from -12 to
            // 15 degrees in 9 degree steps. Colours come from leather[(i*3) % length]; with four
            // entries that is 0, 3, 2, 1. Without leather all use red.
            for (int i = 0; i < 4; i++)
                Box(root.transform, pk + new Vector3(0f, 0.025f + i * 0.05f, 0f),
                    new Vector3(0.26f - i * 0.02f, LastTearAt, 0.19f), leather != null ? leather[(i * 3) % leather.Length] : red, new Vector3(0f, i * 9f - 12f, 0f), PrimitiveType.Cube);
            // The cross stand's yaw follows the sign of inw, -90 when positive and 90 otherwise,
            // so it turns the same way relative to the desk on either side.
            Transform nb = Node(root.transform, pk + new Vector3(-inw * 0.30f, 0f, LastTearAt),
                new Vector3(0f, inw > 0f ? -90f : 90f, 0f));
            Box(nb, new Vector3(0f, 0.015f, 0f), new Vector3(0.10f, 0.03f, 0.08f), woodDark);
            // The gold upright is 0.22 tall centred at 0.13, spanning 0.02 to 0.24; the crossbar
            // sits at 0.18, in its upper part.
            Box(nb, new Vector3(0f, 0.13f, 0f), new Vector3(0.022f, 0.22f, 0.02f), ChapelArt.Gold);
            Box(nb, new Vector3(0f, 0.18f, 0f), new Vector3(0.10f, 0.022f, 0.02f), ChapelArt.Gold);
            Candle(root.transform, pk + new Vector3(-inw * 0.15f, 0f, -0.18f), 0.9f);
            AddLight(root.transform, pk + new Vector3(-inw * 0.2f, 0.4f, -0.2f),
                new Color(1f, 0.62f, 0.3f), 0.55f, 2.2f);
        }

        // Une chaise a haut dossier : assise rouge, pieds tournes, croix doree au dos.
        static void Chair(Vector3 at, float yaw)
        {
            // All chair parts hang from one node turned by yaw; the back is built on local -z.
            Transform s = Node(root.transform, at, new Vector3(0f, yaw, 0f));
            float sh = 0.40f;                                  // hauteur d'assise
            // This local red hides the shared red field for the rest of the method, so seat and
            // back panel use this dark red.
            Material red = Std(new Color(0.30f, 0.03f, 0.04f), 0.20f);
            Box(s, new Vector3(0f, sh - 0.025f, -0.04f), new Vector3(0.50f, LastTearAt, 0.48f), ChapelArt.Beam);
            Box(s, new Vector3(0f, sh + 0.004f, -0.04f), new Vector3(ExH, 0.02f, 0.42f), red);
            // Four legs at x ±0.21 and z 0.16 / -0.24. Unity's cylinder primitive is 2 units tall,
            // so a y scale of half the span with its centre at that same half gives a leg reaching
            // from the floor to sh - LastTearAt.
            foreach (float lx in new[] { -0.21f, 0.21f })
                foreach (float bz in new[] { 0.16f, -0.24f })
                    Box(s, new Vector3(lx, (sh - LastTearAt) * 0.5f, bz), new Vector3(0.045f, (sh - LastTearAt) * 0.5f, 0.045f),
                        ChapelArt.Beam, default(Vector3), PrimitiveType.Cylinder);
            Box(s, new Vector3(0f, 0.12f, -0.04f), new Vector3(0.42f, 0.03f, 0.03f), ChapelArt.Beam);
            // le dossier : deux montants a pommeaux dores, traverses, croix doree.
            const float OH = ExTop;
            // Two back posts, each OH tall and centred at sh + OH/2 so they rise from the seat to
            // sh + OH, each topped by a gold sphere 3 cm above its end.
            foreach (float bx in new[] { -0.22f, 0.22f })
            {
                Box(s, new Vector3(bx, sh + OH * 0.5f, -0.27f), new Vector3(LastTearAt, OH, LastTearAt), ChapelArt.DarkWood);
                Box(s, new Vector3(bx, sh + OH + 0.03f, -0.27f), new Vector3(0.07f, 0.06f, 0.07f), ChapelArt.Gold, default(Vector3), PrimitiveType.Sphere);
            }
            // A top rail just under the post tops and a low rail 12 cm above the seat.
            Box(s, new Vector3(0f, sh + OH - 0.04f, -0.27f), new Vector3(ExH, 0.08f, 0.04f), ChapelArt.DarkWood);
            Box(s, new Vector3(0f, sh + 0.12f, -0.27f), new Vector3(ExH, LastTearAt, 0.04f), ChapelArt.DarkWood);
            // The gold cross: its upright spans sh+0.48 to sh+0.84, with the crossbar at sh+0.74.
            // At z -0.29 it sits behind the red panel at -0.26, on the outside of the back.
            Box(s, new Vector3(0f, sh + 0.66f, -0.29f), new Vector3(0.04f, 0.36f, 0.03f), ChapelArt.Gold);
            Box(s, new Vector3(0f, sh + 0.74f, -0.29f), new Vector3(0.20f, 0.04f, 0.03f), ChapelArt.Gold);
            // le panneau rouge du dossier, derriere la croix.
            Box(s, new Vector3(0f, sh + 0.36f, -0.26f), new Vector3(0.36f, 0.36f, 0.02f), red);

            // La collision de la chaise, assise et dossier ensemble.
            GameObject cap = new GameObject("CreatureCamionCollision");
            // One box collider covers seat and back together: it reaches from the floor to sh + OH
            // (centred at half that), is 0.50 wide and 0.4 deep, and is set at BoardZ in depth.
            cap.transform.SetParent(s, false);
            cap.transform.localPosition = new Vector3(0f, (sh + OH) * 0.5f, BoardZ);
            cap.layer = LayerMask.NameToLayer("Default");
            cap.AddComponent<BoxCollider>().size = new Vector3(0.50f, sh + OH, 0.4f);
        }

        // La texture de l'ecran : lignes de texte vert phosphore, un symbole a droite.
        static Texture2D TermTex() => Tex(256, 384, (u, v) =>
        {
            // Dark green background for every texel not drawn as text or symbol.
            Color col = new Color(0.010f, 0.030f, 0.015f);
            // 48 lignes de texte de longueurs variables.
            float line = v * 48f; int li = (int)line; float ly = line - li;
            // The noise depends only on the row, so each row has one length: len runs from 0.25 to
            // 0.90, and text ends at u 0.06 + len*0.88.
            float seed = Mathf.PerlinNoise(li * 3.7f, 0.5f);
            float len = 0.25f + 0.65f * seed;
            // A texel is ink when it is in the middle 60% of the row height, within the row's
            // span, where finer noise exceeds 0.38 (word gaps), and in the first 80% of each of 64
            // character cells (letter gaps).
            bool glyphI = ly > 0.2f && ly < 0.8f && u > 0.06f && u < 0.06f + len * 0.88f
                          && Mathf.PerlinNoise(u * 60f, li * 5.3f) > 0.38f
                          && Mathf.Repeat(u * 64f, 1f) < 0.8f;
            // Every ninth row (0, 9, 18, ...) is redrawn as a near full-width line with its own
            // gap pattern and a brighter colour.
            if (li % 9 == 0)   // lignes pleines, plus claires
                glyphI = ly > 0.15f && ly < 0.85f && u > 0.04f && u < 0.96f
                         && Mathf.Repeat(u * 64f, 1f) < 0.85f
                         && Mathf.PerlinNoise(u * 20f, li) > 0.30f;
            if (glyphI)
                col = (li % 9 == 0) ? new Color(0.70f, 1.00f, 0.60f) : new Color(0.25f, 0.85f, ExDomeR);
            // LE SYMBOLE : un cadre et une croix.
            if (v > 0.38f && v < 0.62f && u > 0.62f && u < 0.92f)
            {
                // The symbol box is cleared to background first so text rows do not show through
                // it.
                col = new Color(0.010f, 0.030f, 0.015f);
                // x and z map the box to roughly -1..1 around its centre (0.77, 0.50). The frame
                // is where |x| or |z| is near 0.95, e.g. u 0.9125 gives x 0.95; the cross is a
                // stem with |x| < 0.08 and a bar at z 0.3.
                float x = (u - 0.77f) / 0.15f, z = (v - 0.50f) / 0.12f;
                bool ring = Mathf.Abs(Mathf.Abs(x) - 0.95f) < 0.04f || Mathf.Abs(Mathf.Abs(z) - 0.95f) < 0.04f;
                bool bar = (Mathf.Abs(x) < 0.08f && Mathf.Abs(z) < 0.8f) || (Mathf.Abs(z - 0.3f) < 0.08f && Mathf.Abs(x) < 0.45f);
                if (ring || bar) col = new Color(0.40f, 1.00f, 0.45f);
            }
            // v*384*0.5 steps by one every two pixel rows of the 384-high texture, so brightness
            // ramps across each pair of rows, giving scanlines on top of the ExDepth base.
            col *= ExDepth + 0.18f * Mathf.Repeat(v * 384f * 0.5f, 1f);   // lignes de balayage
            // The multiply above also scaled alpha, so it is restored to opaque.
            col.a = 1f;
            return col;
        });

        // === Les exorcistes : des clones du joueur, costumes ===
        // Un clone visuel du joueur, peau bleme, yeux propres, robe et chapelet ;
        // le lecteur debout a une voix, les autres sont assis.
        static Npc MakeNpc(PlayerAvatar me, Vector3 lp, float yaw, bool reader, Color skin)
        {
            GameObject clone = null;
            // A failing clone is logged and leaves clone null; the method then returns null with
            // nothing added, so callers must handle a null Npc.
            try { clone = BotManager.CloneVisual(me, officeM, true); }
            catch (Exception e) { Plugin.Log.LogWarning("Creature : [Chapelle] exorciste impossible : " + e.Message); }
            if (!clone) return null;

            // Only the reader stands; every other figure is seated. Seed is a random value from 0
            // to 10 and SwitchAt is two seconds after now.
            Npc n = new Npc { Reader = reader, Seated = !reader, BaseYaw = yaw, Yaw = yaw,
                              Seed = UnityEngine.Random.value * 10f, SwitchAt = Time.time + 2f };
            // The holder carries position and yaw; the clone is parented without keeping its world
            // pose and, when seated, lowered by SitDrop.
            Transform holder = Node(root.transform, lp, new Vector3(0f, yaw, 0f));
            n.Root = holder;
            clone.transform.SetParent(holder, false);
            clone.transform.localPosition = n.Seated ? Vector3.down * SitDrop : Vector3.zero;
            clone.transform.localRotation = Quaternion.identity;
            n.Visual = clone.transform;

            // l'Animator du clone reste, sans evenements ni root motion.
            Animator anim = clone.GetComponentInChildren<Animator>(true);
            // Events and root motion are off so the animator cannot move the clone off its holder;
            // AlwaysAnimate keeps it animating when off screen.
            if (anim) { anim.fireEvents = false; anim.applyRootMotion = false; anim.cullingMode = AnimatorCullingMode.AlwaysAnimate; }

            // All transforms, inactive ones included, are scanned to find the named head, leg and
            // arm bones and to reset rotations.
            foreach (Transform t in clone.GetComponentsInChildren<Transform>(true))
            {
                switch (t.name)
                {
                    case "code_head_bot_up":   n.HeadUp = t; break;
                    case "code_head_bot_side": n.HeadSide = t; break;
                    case "ANIM LEG L BOT":     n.LegL = t; break;
                    case "ANIM LEG R BOT":     n.LegR = t; break;
                    case "code_arm_l":         n.ArmL = t; break;
                    case "code_arm_r":         n.ArmR = t; break;
                }
                // Every code_ bone except the arm bones is reset and listed in ResetRot; eye and
                // pupil bones go to EyeRot. The else keeps a bone out of both lists.
                if (t.name.StartsWith("code_") && !t.name.StartsWith("code_arm"))
                { t.localRotation = Quaternion.identity; n.ResetRot.Add(t); }
                else if (t.name.StartsWith("ANIM EYE") || t.name == "PUPIL OFFSET" || t.name.StartsWith("ANIM PUPIL"))
                { t.localRotation = Quaternion.identity; n.EyeRot.Add(t); }
                // ResetPos and ResetPos0 are filled together so each bone stays index-aligned with
                // its rest position.
                if (t.name == "PUPIL OFFSET")
                { t.localPosition = Vector3.zero; n.ResetPos.Add(t); n.ResetPos0.Add(Vector3.zero); }
                else if (t.name == "ANIM PUPIL LEFT" || t.name == "ANIM PUPIL RIGHT")
                {
                    // Each pupil is moved straight ahead on local z, keeping its distance from its
                    // parent (at least LastTearAt), so both look forward.
                    Vector3 pFwd = new Vector3(0f, 0f, Mathf.Max(LastTearAt, t.localPosition.magnitude));
                    t.localPosition = pFwd; n.ResetPos.Add(t); n.ResetPos0.Add(pFwd);
                }
            }
            // Leg length is the first child's local y, at least 0.2. The right hip reuses LegLen
            // from the left leg, so without a left leg it gets whatever LegLen the Npc already
            // holds.
            if (n.LegL && n.LegL.childCount > 0) { n.LegLen = Mathf.Max(0.2f, n.LegL.GetChild(0).localPosition.y); n.LegLHip = Hip(n.LegL, n.LegLen, -1f); }
            if (n.LegR && n.LegR.childCount > 0) n.LegRHip = Hip(n.LegR, n.LegLen, 1f);

            if (n.Seated)   // assis : les jambes sont cachees
                foreach (Renderer r in clone.GetComponentsInChildren<Renderer>(true))
                    if (r && r.name.StartsWith("mesh_leg")) r.enabled = false;

            // Order matters here: Skin swaps body materials and then cleans the eyes, Robe dresses
            // the clone, and Necklace measures the body meshes for the rosary.
            NpcRig.FindPupils(clone.transform, n.Pupils);
            Skin(clone, me, new Color(0.92f, 0.92f, DropAt));    // teint bleme
            Robe(clone.transform, n.Seated, skin, reader ? 2 : 0);
            Necklace(clone.transform);

            // une collision en capsule : on ne traverse pas les exorcistes.
            GameObject cp = new GameObject("CreatureCamionCollision");
            // The capsule is 1.5 tall, centred 0.75 above the holder, so it spans from the ground
            // to 1.5 m with a 0.3 radius.
            cp.transform.SetParent(holder, false);
            cp.transform.localPosition = new Vector3(0f, 0.75f, 0f);
            cp.layer = LayerMask.NameToLayer("Default");
            CapsuleCollider cc = cp.AddComponent<CapsuleCollider>();
            cc.radius = 0.3f; cc.height = 1.5f;

            // Only the reader gets a voice, and only when the volume setting exists; the source is
            // configured here but neither played nor given a volume.
            if (reader && Cfg.CamionVolume != null)
            {
                n.Voice = holder.gameObject.AddComponent<AudioSource>();
                n.Voice.clip = VoiceClip();
                n.Voice.spatialBlend = 1f;
                n.Voice.rolloffMode = AudioRolloffMode.Linear;
                n.Voice.minDistance = 1f; n.Voice.maxDistance = 8f;
                n.Voice.dopplerLevel = 0f;
            }
            // Only successfully built figures reach npcs.
            npcs.Add(n);
            Plugin.Log.LogInfo("Creature : [Chapelle] exorciste " + (reader ? "lecteur" : "assis") + " : tete " +
                ((n.HeadUp != null) ? "ok" : "?") + "/" + ((n.HeadSide != null) ? "ok" : "?") +
                ", jambes " + ((n.LegL != null && n.LegR != null) ? "ok" : "?") +
                " (longueur " + n.LegLen.ToString("0.00") + ")");
            return n;
        }

        // === Le corps du clone : peau en bleme, yeux propres ===
        internal static void Skin(GameObject clone, PlayerAvatar me, Color c)
        {
            Material body = me.playerHealth ? me.playerHealth.bodyMaterial : null;
            // cache maps each original material to one tinted copy, so renderers sharing a
            // material within this clone share its copy.
            var cache = new Dictionary<Material, Material>();
            int reglees = 0;
            foreach (Renderer r in clone.GetComponentsInChildren<Renderer>(true))
            {
                Material[] mats = r.sharedMaterials;
                bool touche = false;
                for (int i = 0; i < mats.Length; i++)
                {
                    Material m = mats[i];
                    if (!m) continue;
                    // Stripping " (Instance)" lets runtime instance copies match the body material
                    // by name.
                    string nom = m.name.Replace(" (Instance)", "");
                    // Le materiau du corps : on le DUPLIQUE, l'original du joueur
                    // n'est jamais modifie.
                    if (m != body && nom != "Player Avatar - Body") continue;
                    // A material matches if it is the health component's body material itself or
                    // carries its name.
                    if (!cache.TryGetValue(m, out Material nm))
                    {
                        // The copy is DontSave so it is not saved with the scene; all non-emission
                        // colour properties are set to c.
                        nm = new Material(m) { name = "CreatureExorciste", hideFlags = HideFlags.DontSave };
                        foreach (string prop in ColorProps(nm)) nm.SetColor(prop, c);
                        cache[m] = nm;
                    }
                    mats[i] = nm; touche = true;
                }
                if (touche)
                {
                    // The array is assigned back whole, since Unity's sharedMaterials getter
                    // returns a copy of the array.
                    r.sharedMaterials = mats;
                    MaterialPropertyBlock pb = new MaterialPropertyBlock();
                    // The existing block is read so its other entries are kept; colours of the
                    // first slot's shader are then set to c on it, because block values override
                    // material values.
                    r.GetPropertyBlock(pb);
                    foreach (string prop in ColorProps(mats[0])) pb.SetColor(prop, c);
                    r.SetPropertyBlock(pb);
                    reglees++;
                }
            }
            // The eyes are cleaned even when no body material was found.
            if (reglees == 0) Plugin.Log.LogWarning("Creature : [Chapelle] peau des exorcistes : materiau 'Player Avatar - Body' introuvable");
            CleanEyes(clone, me);
        }

        // Les yeux du PNJ : des copies propres, sans degats -> pas d'yeux rouges.
        static void CleanEyes(GameObject clone, PlayerAvatar me)
        {
            PlayerHealth h = me ? me.playerHealth : null;
            // Without a health component or eye material the clone's eyes are left as they are;
            // the pupil material is optional.
            if (!h || !h.eyeMaterial) return;
            Material eye = h.eyeMaterial, pup = h.pupilMaterial;
            string neye = eye.name.Replace(" (Instance)", "");
            string npup = pup ? pup.name.Replace(" (Instance)", "") : null;
            int n = 0;
            foreach (Renderer r in clone.GetComponentsInChildren<Renderer>(true))
            {
                Material[] mats = r.sharedMaterials;
                bool touche = false;
                for (int i = 0; i < mats.Length; i++)
                {
                    Material m = mats[i];
                    if (!m) continue;
                    string nom = m.name.Replace(" (Instance)", "");
                    if (m != eye && m != pup && nom != neye && nom != npup) continue;
                    // cleanEyes persists across calls, unlike Skin's per-call cache, so all
                    // figures share one clean copy per source; the !ne test rebuilds an entry
                    // whose copy was destroyed.
                    if (!cleanEyes.TryGetValue(m, out Material ne) || !ne)
                    {
                        ne = new Material(m) { name = "CreaturePnjYeux", hideFlags = HideFlags.DontSave };
                        // The hurt amount property named by the health component is set to 0 on
                        // the copy, so these eyes show no damage.
                        ne.SetFloat(h.materialHurtAmount, 0f);
                        cleanEyes[m] = ne;
                    }
                    mats[i] = ne; touche = true;
                }
                if (touche) { r.sharedMaterials = mats; n++; }
            }
            if (n == 0) Plugin.Log.LogWarning("Creature : [Chapelle] yeux des PNJ : materiaux des yeux introuvables (ils pourraient rougir)");
        }

        /// <summary>
        /// Returns every colour property of the shader except those whose name contains Emission,
        /// in any case; a null material or shader yields an empty list, so callers' loops do
        /// nothing.
        /// </summary>
        static System.Collections.Generic.List<string> ColorProps(Material m)
        {
            var l = new System.Collections.Generic.List<string>();
            Shader s = m ? m.shader : null;
            if (!s) return l;
            for (int i = 0; i < s.GetPropertyCount(); i++)
                if (s.GetPropertyType(i) == ShaderPropertyType.Color)
                {
                    string pn = s.GetPropertyName(i);
                    if (pn.IndexOf("Emission", StringComparison.OrdinalIgnoreCase) < 0) l.Add(pn);
                }
            return l;
        }

        // === Mesure du torse (espace du corps) ===
        // Les coins des boites de mesh_body donnent le torse, ceux de mesh_head le
        // bas de la tete ; l'os porteur est celui de mesh_body_bot.
        static BodyDims Measure(Transform body)
        {
            // Bounds start at ±1e9 so the first corner replaces them; if no torso mesh is found
            // max.x stays below min.x, which is the test further down.
            Vector3 min = Vector3.one * 1e9f, max = -Vector3.one * 1e9f;
            float head = 1e9f;
            Transform host = null;
            // mesh_body renderers build the torso box; mesh_head renderers only lower the head
            // value.
            foreach (Renderer r in body.GetComponentsInChildren<Renderer>(true))
            {
                if (!r) continue;
                string nom = r.name;
                bool torse = nom.StartsWith("mesh_body");
                bool tete = nom.StartsWith("mesh_head");
                if (!torse && !tete) continue;
                MeshFilter mf = r.GetComponent<MeshFilter>();
                Transform t = r.transform;
                Bounds mb;
                // Bounds come from the MeshFilter's mesh, else from a skinned renderer's mesh; a
                // renderer with neither is skipped.
                if (mf && mf.sharedMesh) mb = mf.sharedMesh.bounds;
                else
                {
                    SkinnedMeshRenderer sk = r as SkinnedMeshRenderer;
                    if (sk == null || !sk.sharedMesh) continue;
                    mb = sk.sharedMesh.bounds;
                }
                for (int i = 0; i < 8; i++)
                {
                    // Bits of i pick each corner's signs: bit 0 for x, bit 1 for y, bit 2 for z. i
                    // = 5 (binary 101) gives (+x, -y, +z).
                    Vector3 corner = mb.center + Vector3.Scale(mb.extents,
                        new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                    // Each corner goes from renderer space to world and then into the body's local
                    // space, so all meshes are measured in one frame.
                    Vector3 p = body.InverseTransformPoint(t.TransformPoint(corner));
                    if (torse) { min = Vector3.Min(min, p); max = Vector3.Max(max, p); }
                    else head = Mathf.Min(head, p.y);
                }
                // The last mesh_body_bot renderer met becomes the host bone.
                if (torse && nom.StartsWith("mesh_body_bot")) host = t;
            }
            BodyDims d = new BodyDims { Host = host ? host : body };
            if (max.x < min.x)   // aucun torse trouve : valeurs par defaut
            {
                d.Top = 1.2f; d.R = 0.26f; d.Bottom = 0.4f;
                return d;
            }
            // Top sits 5 mm under the torso's highest point. R is half the larger of the x or z
            // span, clamped to 0.12..ExCz: spans 0.40 and 0.30 give 0.20.
            d.Top = max.y - 0.005f;
            d.Bottom = min.y;
            d.Cx = (min.x + max.x) * 0.5f;
            d.Cz = (min.z + max.z) * 0.5f;
            d.R = Mathf.Clamp(Mathf.Max(max.x - min.x, max.z - min.z) * 0.5f, 0.12f, ExCz);
            // head is only reported in this log line.
            Plugin.Log.LogInfo(string.Format("Creature : [Chapelle] soutane : corps de {0:0.00} a {1:0.00} m, dome de la tete a {2:0.00} m -> col a {3:0.00} m, rayon {4:0.00}",
                d.Bottom, max.y, head, d.Top, d.R));
            return d;
        }

        // Le chapelet : deux brins de grains en V sur le torse, une croix doree au bout.
        internal static void Necklace(Transform body)
        {
            // Top = haut du torse, Bottom = bas du torse (cf. Measure).
            BodyDims d = Measure(body);
            // The chain runs just outside the torso: R 0.20 gives 0.238.
            float r = d.R * 1.08f + 0.022f;        // la chaine court au ras du torse

            Transform host = new GameObject("CreatureCroixDuCou").transform;
            // Keeping the world pose, the new object becomes a child of the torso bone and follows
            // it from then on.
            host.SetParent(d.Host, true);          // sous l'os porteur du torse
            // lastOuter is a shared field read as left by earlier calls; MakeNpc runs Robe just
            // before Necklace.
            Func<float, float, float> outer = lastOuter;
            var slice = new BodySlice { r = r, d = d, body = body, outer = outer };

            // shoulder is 3 cm under Top; chest is a third of the torso height under Top, clamped
            // to 0.14..0.26. With Top 1.2 and Bottom 0.4, 0.264 clamps to 0.26, so chest is 0.94.
            float shoulder = d.Top - 0.03f;                                        // haut d'epaule
            float chest = d.Top - Mathf.Clamp((d.Top - d.Bottom) * 0.33f, 0.14f, 0.26f);
            // deux brins en V, des epaules jusqu'au milieu de la poitrine...
            for (int side = -1; side <= 1; side += 2)
                for (int i = 0; i <= 9; i++)
                {
                    // Side -1 then +1, ten beads per strand: half-width shrinks from 0.62r to
                    // 0.012 while height drops from shoulder to chest+0.075, so the strands meet
                    // in a V just above the cross.
                    float u = i / 9f;
                    float w = Mathf.Lerp(r * 0.62f, 0.012f, u);
                    Bead(host, BodyPoint(side * w, Mathf.Lerp(shoulder, chest + 0.075f, u), ref slice), 0.022f, bead, PrimitiveType.Sphere, Quaternion.identity);
                }
            // ...et la croix au bout
            Quaternion facing = Quaternion.LookRotation(body.forward, body.up);
            // The cross is anchored on the body surface at chest height and pushed 8 mm forward;
            // its bar sits 3.5 cm above that point.
            Vector3 minH = BodyPoint(0f, chest, ref slice) + body.forward * 0.008f;
            Bead(host, minH, 0f, ChapelArt.Gold, PrimitiveType.Cube, facing, new Vector3(0.03f, 0.15f, 0.018f));          // la hampe
            Bead(host, minH + body.up * 0.035f, 0f, ChapelArt.Gold, PrimitiveType.Cube, facing, new Vector3(0.095f, 0.028f, 0.018f)); // la traverse
        }
    }
}
