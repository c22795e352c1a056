/*
 * Builds the chapel's exterior around the truck: side walls, the two end faces, a pitched roof,
 * gables, a bell tower, stained-glass windows, an undercarriage with wheels, a ceiling chandelier,
 * an exit ramp and a profile of the dais steps. Every measurement is in truck-local space, taken
 * against the level by raycasts and box overlaps that skip the truck's own colliders, moving
 * rigidbodies and players. ExteriorShell first sets the shared doorFlush flag. ExtEnd, the roof
 * and the gables read that flag afterwards. ExtEnd adds the ramp pieces to keepPieces, and the
 * final CullClipping pass hides every other new piece that cuts into level geometry.
 */
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

namespace NorteRix {
    internal static partial class ExorcistTruck {
        // Lustre suspendu au plafond : chaine, couronne de fer, six bougies,
        // une lumiere chaude, et un balancement lent.
        private static void Chandelier(Vector3 lp) {
            // The hook hangs 0.02 below the ceiling; the chain, crown, cups and light are all
            // parented under it, so the sway applied to the hook moves the whole chandelier.
            Transform hook = Node(root.transform, new Vector3(lp.x, ceilY - 0.02f, lp.z), default(Vector3));
            // The chain takes the room height beyond 3.3, clamped to 0.4–1.4. With 4 between floor
            // and ceiling it is 0.7; with 3.5 the 0.2 result is raised to 0.4.
            float chain = Mathf.Clamp(ceilY - floorY - 3.3f, 0.4f, 1.4f);
            Box(hook, new Vector3(0f, -chain * 0.5f, 0f), new Vector3(0.02f, chain * 0.5f, 0.02f), ChapelArt.Iron, default(Vector3), PrimitiveType.Cylinder);
            Transform crown = Node(hook, new Vector3(0f, -chain, 0f), default(Vector3));
            Box(crown, Vector3.zero, new Vector3(DropAt, 0.015f, DropAt), ChapelArt.Iron, default(Vector3), PrimitiveType.Cylinder);
            Box(crown, Vector3.zero, new Vector3(0.8f, 0.02f, 0.8f), ChapelArt.Beam, default(Vector3), PrimitiveType.Cylinder);
            // Six candle cups at 60° steps sit on a circle of radius 0.42 around the crown centre.
            // The candles stand 0.01 above each cup.
            for (int i = 0; i < 6; i++) {
                float angle = i * 60f * Mathf.Deg2Rad;
                Vector3 cup = new Vector3(Mathf.Cos(angle) * 0.42f, 0.02f, Mathf.Sin(angle) * 0.42f);
                Box(crown, cup, new Vector3(LastTearAt, 0.01f, LastTearAt), ChapelArt.Iron, default(Vector3), PrimitiveType.Cylinder);
                Candle(crown, cup + Vector3.up * 0.01f, DropAt);
            }
            AddLight(crown, new Vector3(0f, 0.25f, 0f), new Color(1f, 0.62f, 0.3f), SoulAt, 6f);
            // The x position is passed as Seed, so chandeliers at different x carry different
            // seeds. The sway axis tips mostly about X with a little Z.
            sways.Add(new Sway { T = hook, Amp = 1.2f, Speed = 0.5f, Seed = lp.x, Axis = new Vector3(1f, 0f, 0.3f) });
        }

        // Demi-largeur des murs exterieurs : juste au-dela de la carrosserie.
        private static float OuterZ() {
            // Without measured outer bounds the walls fall back to 0.12 beyond zR.
            if (!hasOuter) {
                return zR + 0.12f;
            }
            // Takes the wider of the two body sides plus 0.04, kept between zR + 0.1 and zR +
            // ExDomeR. For example, bounds spanning -1.5 to 1.6 in z give 1.64 before the clamp.
            return Mathf.Clamp(Mathf.Max(Mathf.Abs(outer.min.z), Mathf.Abs(outer.max.z)) + 0.04f, zR + 0.1f, zR + ExDomeR);
        }

        // Coque exterieure : murs lateraux, pignons, toit, clocher, vitraux,
        // soubassement et roues. Les pieces qui traversent le decor sont masquees.
        private static void ExteriorShell() {
            // Children added from this index on are the pieces that CullClipping later tests.
            int first = root.transform.childCount;
            float halfZ = OuterZ();
            // The shell ends follow the outer bounds with 0.04 of margin but stay within fixed
            // distances of the body ends: 0.15–1 behind backX and 0.15–4.5 ahead of frontX.
            float x0 = hasOuter ? Mathf.Clamp(outer.min.x - 0.04f, backX - 1f, backX - 0.15f) : backX - 0.3f;
            float x1 = hasOuter ? Mathf.Clamp(outer.max.x + 0.04f, frontX + 0.15f, frontX + 4.5f) : frontX + 2.5f;
            // doorFlush must be set here, before ExtEnd, the roof and the gables read it. It is
            // true only when a door position exists and RoomWallAt finds level geometry right
            // outside it.
            doorFlush = !float.IsNaN(doorX) && RoomWallAt(doorX, doorFront ? 1f : -1f, halfZ);
            if (!float.IsNaN(doorX)) {
                // A flush door pulls the shell end 0.04 back inside the door line. An open-air
                // door pushes it outward instead, by 0.12 at the front or by BoardZ at the back.
                float edge = doorFlush ? doorX - (doorFront ? 0.04f : -0.04f) : doorX + (doorFront ? 0.12f : BoardZ);
                if (doorFront) {
                    x1 = Mathf.Max(frontX + LastTearAt, edge);
                } else {
                    x0 = Mathf.Min(backX - LastTearAt, edge);
                }
            }
            Plugin.Log.LogInfo("Creature : [Chapelle] porte " + (doorFlush ? "contre un mur du niveau : pas de facade de ce cote" : "a l'air libre : facade complete"));

            // Walls run from 0.4 under the floor to 0.3 over the ceiling, so they hide the body's
            // edges at both ends.
            float yb = floorY - 0.4f;
            float yt = ceilY + 0.3f;
            float length = x1 - x0;
            float mid = (x0 + x1) * 0.5f;
            float height = yt - yb;

            // Murs lateraux, panneau par panneau, poses sur le sol du niveau.
            int panels = Mathf.Max(1, Mathf.CeilToInt(length / 1f));
            // Panels are at most 1 wide: a length of 7.3 gives 8 panels of 0.9125. Each panel's
            // foot is set to the local ground, so the walls follow uneven terrain.
            float panelW = length / panels;
            for (int side = -1; side <= 1; side += 2) {
                for (int i = 0; i < panels; i++) {
                    float px = x0 + (i + 0.5f) * panelW;
                    // Ground is sampled 0.25 outside the wall line. When nothing is hit,
                    // GroundAt's low fallback leaves the foot at yb.
                    float bottom = Mathf.Max(yb, GroundAt(px, side * (halfZ + 0.25f)) + 0.02f);
                    float wallH = yt - bottom;
                    // Panels where the ground rises to within 0.3 of the wall top are skipped
                    // entirely.
                    if (wallH < 0.3f) {
                        continue;
                    }
                    // Each panel is 0.005 wider than its step, so neighbouring panels overlap
                    // slightly.
                    TBox(new Vector3(px, bottom + wallH * 0.5f, side * halfZ), new Vector3(panelW + 0.005f, wallH, 0.06f), ChapelArt.BlackWood, panelW / 1.2f, wallH / 2.5f, default(Vector3));
                    TBox(new Vector3(px, yt - 0.06f, side * (halfZ + 0.045f)), new Vector3(panelW + 0.005f, 0.12f, LastTearAt), ChapelArt.Beam, panelW, 0.3f, default(Vector3));
                    TBox(new Vector3(px, bottom + 0.06f, side * (halfZ + 0.045f)), new Vector3(panelW + 0.005f, 0.12f, LastTearAt), ChapelArt.Beam, panelW, 0.3f, default(Vector3));
                    // A vertical post sits at the left edge of every even-numbered panel, 0.07 in
                    // from that edge.
                    if (i % 2 == 0) {
                        TBox(new Vector3(x0 + i * panelW + 0.07f, bottom + wallH * 0.5f, side * (halfZ + 0.04f)), new Vector3(0.14f, wallH, 0.04f), ChapelArt.Beam, 0.3f, wallH, default(Vector3));
                    }
                }
                // One emblem per side, set back from x1 by 20% of the length (at most 2.2). It is
                // turned 180° on the +Z side, so the two sides mirror each other.
                Quad(new Vector3(x1 - Mathf.Min(2.2f, length * 0.2f), yb + height * 0.55f, side * (halfZ + 0.09f)), 1.7f, 1.7f, new Vector3(0f, side > 0 ? 180f : 0f, 0f), emblem, 0f, 0f);
            }
            // The end on the door's side is built open; the other end gets a solid wall.
            ExtEnd(x1, 1f, doorFront, halfZ, yb, yt);
            ExtEnd(x0, -1f, !doorFront, halfZ, yb, yt);

            // Toit a deux pans et faitage.
            float rise = Mathf.Clamp(halfZ * 0.55f, DropAt, 1.6f);
            // Each roof slope is the hypotenuse of halfZ and rise, plus ExDomeR, minus 0.2. For
            // halfZ 2 and rise 1.1 that is about 2.28 + ExDomeR − 0.2, with a pitch of about
            // 28.8°.
            float slope = Mathf.Sqrt(halfZ * halfZ + rise * rise) + ExDomeR;
            float pitch = Mathf.Atan2(rise, halfZ) * Mathf.Rad2Deg;
            // The roof overhangs each end by 0.15, except at a door end that is flush against a
            // level wall.
            float roofX0 = x0 - (doorFlush && !doorFront ? 0f : 0.15f);
            float roofLen = x1 + (doorFlush && doorFront ? 0f : 0.15f) - roofX0;
            slope -= 0.2f;
            // Roof rows are at most 1.2 long. Each slope panel is centred halfway out at ±halfZ/2
            // and tilted by ±pitch about X; a ridge beam caps every row.
            int rows = Mathf.Max(1, Mathf.CeilToInt(roofLen / 1.2f));
            float rowW = roofLen / rows;
            for (int i = 0; i < rows; i++) {
                float rx = roofX0 + (i + 0.5f) * rowW;
                for (int side = -1; side <= 1; side += 2) {
                    TBox(new Vector3(rx, yt + rise * 0.5f, side * halfZ * 0.5f), new Vector3(rowW + 0.005f, 0.09f, slope), ChapelArt.Shingle, rowW / 1.6f, slope / 1.6f, new Vector3(side * pitch, 0f, 0f));
                }
                TBox(new Vector3(rx, yt + rise + LastTearAt, 0f), new Vector3(rowW + 0.005f, 0.12f, 0.18f), ChapelArt.Beam, rowW, 0.3f, default(Vector3));
            }

            // Pignons triangulaires, sauf du cote d'une porte collee a un mur.
            foreach (float gx in new float[] { x0 - 0.03f, x1 + 0.03f }) {
                // The gable on the side of a flush door is skipped, where gx beyond mid means the
                // front end.
                if (doorFlush && (gx > mid) == doorFront) {
                    continue;
                }
                Transform gable = Node(root.transform, new Vector3(gx, yt, 0f), default(Vector3));
                // A cube with Y and Z sizes of halfZ·1.414, turned 45° about X, forms a diamond
                // reaching ±halfZ vertically and sideways. The parent's Y scale of rise/halfZ
                // flattens it to ±rise. The lower half sits inside the walls and the upper half
                // fills the triangle under the roof.
                gable.localScale = new Vector3(1f, rise / halfZ, 1f);
                Box(gable, Vector3.zero, new Vector3(0.07f, halfZ * 1.414f, halfZ * 1.414f), ChapelArt.BlackWood, new Vector3(45f, 0f, 0f), PrimitiveType.Cube);
            }

            // Clocher au-dessus de l'entree : tour, abat-sons, cloche, fleche et croix.
            float towerX = doorFront ? x1 - SoulAt : x0 + SoulAt;
            float towerY = yt + rise * 0.55f;
            TBox(new Vector3(towerX, towerY + 0.75f, 0f), new Vector3(1.1f, 1.5f, 1.1f), ChapelArt.BlackWood, 1f, 1.2f, default(Vector3));
            // Louvre boards on the four faces of the 1.1-wide tower stand 0.56 out, just past its
            // 0.55 half width. Each board is thin along its own face direction.
            for (int i = 0; i < 4; i++) {
                Vector3 face = Quaternion.Euler(0f, i * 90f, 0f) * Vector3.forward;
                TBox(new Vector3(towerX, towerY + ExTop, 0f) + face * 0.56f, new Vector3(Mathf.Abs(face.x) > 0.5f ? 0.02f : 0.5f, 0.7f, Mathf.Abs(face.z) > 0.5f ? 0.02f : 0.5f), ChapelArt.Iron, 0f, 0f, default(Vector3));
            }
            Box(root.transform, new Vector3(towerX, towerY + 1f, 0f), Vector3.one * 0.38f, ChapelArt.Gold, default(Vector3), PrimitiveType.Sphere);
            // Five shingle tiers, each 0.2 tall and 0.26 narrower than the one below, stack from
            // towerY + 1.55 up to the spire base at towerY + 2.55.
            for (int i = 0; i < 5; i++) {
                float tier = SoulAt - i * 0.26f;
                TBox(new Vector3(towerX, towerY + 1.55f + i * 0.2f, 0f), new Vector3(tier, 0.2f, tier), ChapelArt.Shingle, tier, 0.2f, default(Vector3));
            }
            // The cross has a 0.8 upright above the spire base and a 0.4 crossbar at 0.55 above
            // that base.
            float spire = towerY + 1.55f + 1f;
            TBox(new Vector3(towerX, spire + 0.4f, 0f), new Vector3(0.07f, 0.8f, 0.07f), ChapelArt.Gold, 0f, 0f, default(Vector3));
            TBox(new Vector3(towerX, spire + 0.55f, 0f), new Vector3(0.07f, 0.07f, 0.4f), ChapelArt.Gold, 0f, 0f, default(Vector3));

            // Vitraux le long des flancs, hors de l'autel et de l'avant.
            int windows = Mathf.Max(2, Mathf.RoundToInt((frontX - backX) / 2.8f));
            float windowStep = (frontX - backX) / windows;
            for (int side = -1; side <= 1; side += 2) {
                for (int i = 0; i < windows; i++) {
                    float wx = backX + (i + 0.5f) * windowStep;
                    // On the −Z side, windows within SoulAt of the altar are left out.
                    if (side < 0 && Mathf.Abs(wx - AltarX) < SoulAt) {
                        continue;
                    }
                    // On the +Z side, only windows at x ≤ -15.9 are built.
                    if (side > 0 && wx > -15.9f) {
                        continue;
                    }
                    // The pattern index cycles through 3 values; the −Z side is shifted by one, so
                    // facing windows differ.
                    Window(wx, side, (i + (side <= 0 ? 1 : 0)) % 3, false);
                }
            }

            // Soubassement et roues.
            TBox(new Vector3(mid, yb - 0.15f, 0f), new Vector3(length - 0.6f, 0.3f, halfZ * 2f - 0.5f), ChapelArt.Iron, 0f, 0f, default(Vector3));
            // Wheels rest on the body's lowest point, clamped to 0.3–1.6 below the floor, or 0.7
            // below when there are no bounds.
            float wheelBase = hasOuter ? Mathf.Clamp(outer.min.y, floorY - 1.6f, floorY - 0.3f) : floorY - 0.7f;
            // The wheel centre is lifted by the radius, so the bottom of the rim touches
            // wheelBase.
            float radius = Mathf.Clamp(yb - wheelBase + ExDomeR, 0.55f, 1f);
            // One axle sits near each end, at least 1.2 from x0 and 1.6 from x1, growing with
            // length. Each wheel stands 0.12 outside the wall.
            foreach (float ax in new float[] { x0 + Mathf.Max(1.2f, length * 0.14f), x1 - Mathf.Max(1.6f, length * 0.18f) }) {
                for (int side = -1; side <= 1; side += 2) {
                    Wheel(new Vector3(ax, wheelBase + radius, side * (halfZ + 0.12f)), radius, side);
                }
            }
            // Culling comes last, after every shell piece and the ramp's keepPieces entries exist.
            CullClipping(first);
        }

        // Hauteur locale du sol du niveau sous (x, z), hors camion, joueurs et objets mobiles.
        private static float GroundAt(float x, float z) {
            // A 5-long ray is cast down from 0.6 above the floor, along the truck's down axis and
            // against all layers. It returns the highest qualifying hit as truck-local y.
            Vector3 from = truck.TransformPoint(new Vector3(x, floorY + 0.6f, z));
            float best = float.NegativeInfinity;
            foreach (RaycastHit hit in Physics.RaycastAll(from, -truck.up, 5f, -1, QueryTriggerInteraction.Ignore)) {
                Collider col = hit.collider;
                // Ignored hits: the truck's own parts, non-kinematic rigidbodies, players and
                // grabbable objects. Only static or kinematic level geometry counts as ground.
                if (!col || col.transform.IsChildOf(truck)) {
                    continue;
                }
                if (col.attachedRigidbody && !col.attachedRigidbody.isKinematic) {
                    continue;
                }
                if (col.GetComponentInParent<PlayerAvatar>() || col.GetComponentInParent<PlayerController>() || col.GetComponentInParent<PhysGrabObject>()) {
                    continue;
                }
                best = Mathf.Max(best, truck.InverseTransformPoint(hit.point).y);
            }
            if (!float.IsNegativeInfinity(best)) {
                return best;
            }
            // With no ground found the result is 9 below the floor, well under yb, so callers
            // taking a maximum with yb keep yb.
            return floorY - 9f;
        }

        // Masque les pieces exterieures qui traversent le decor du niveau.
        private static void CullClipping(int first) {
            int hidden = 0;
            int total = 0;
            // OverlapBoxNonAlloc fills at most 16 results per query; further overlaps are not
            // reported.
            Collider[] overlaps = new Collider[16];
            for (int i = first; i < root.transform.childCount; i++) {
                Transform piece = root.transform.GetChild(i);
                // Ramp pieces are kept even though they rest on the level's ground.
                if (keepPieces.Contains(piece)) {
                    continue;
                }
                foreach (MeshRenderer renderer in piece.GetComponentsInChildren<MeshRenderer>(true)) {
                    MeshFilter filter = renderer.GetComponent<MeshFilter>();
                    if (!filter || !filter.sharedMesh) {
                        continue;
                    }
                    total++;
                    Bounds bounds = filter.sharedMesh.bounds;
                    Vector3 scale = renderer.transform.lossyScale;
                    // The box is the mesh bounds scaled by the absolute world scale.
                    Vector3 extents = Vector3.Scale(bounds.extents, new Vector3(Mathf.Abs(scale.x), Mathf.Abs(scale.y), Mathf.Abs(scale.z)));
                    // Each half-extent is shrunk by 0.015, keeping at least 0.004, so pieces that
                    // merely touch level surfaces are not counted. A 0.06-thick wall's 0.03 half
                    // depth becomes 0.015.
                    extents = new Vector3(Mathf.Max(0.004f, extents.x - 0.015f), Mathf.Max(0.004f, extents.y - 0.015f), Mathf.Max(0.004f, extents.z - 0.015f));
                    int count = Physics.OverlapBoxNonAlloc(renderer.transform.TransformPoint(bounds.center), extents, overlaps, renderer.transform.rotation, -1, QueryTriggerInteraction.Ignore);
                    for (int n = 0; n < count; n++) {
                        Collider col = overlaps[n];
                        if (!col || col.transform.IsChildOf(truck)) {
                            continue;
                        }
                        if (col.attachedRigidbody && !col.attachedRigidbody.isKinematic) {
                            continue;
                        }
                        if (col.GetComponentInParent<PlayerAvatar>() || col.GetComponentInParent<PlayerController>() || col.GetComponentInParent<PhysGrabObject>()) {
                            continue;
                        }
                        // The first qualifying overlap disables that renderer and stops testing
                        // it. total and hidden count renderers, not top-level pieces.
                        renderer.enabled = false;
                        hidden++;
                        break;
                    }
                }
            }
            Plugin.Log.LogInfo(string.Format("Creature : [Chapelle] exterieur : {0}/{1} pieces retirees (elles traversaient le decor du niveau)", hidden, total));
        }

        // Extremite de la coque : mur plein, ou facade percee autour de la porte
        // avec encadrement, lanterne, tapis et rampe de sortie.
        private static void ExtEnd(float px, float dir, bool open, float halfZ, float yb, float yt) {
            float height = yt - yb;
            // A flush door end gets no façade panels and no lantern, but still gets the frame, mat
            // and ramp.
            bool flush = open && doorFlush;
            if (!open) {
                TBox(new Vector3(px, yb + height * 0.5f, 0f), new Vector3(0.08f, height, halfZ * 2f), ChapelArt.BlackWood, halfZ * 2f / 1.2f, height / 2.5f, default(Vector3));
                return;
            }
            // The door opening is widened by LastTearAt on each side but stays at least 0.3 inside
            // the side walls.
            float z0 = Mathf.Max(-halfZ + 0.3f, doorZ0 - LastTearAt);
            float z1 = Mathf.Min(halfZ - 0.3f, doorZ1 + LastTearAt);
            float top = doorTop + LastTearAt;
            // Three panels surround the opening: one from −halfZ to z0, one from z1 to halfZ, and
            // a lintel from the door top up to yt.
            if (!flush) {
                TBox(new Vector3(px, yb + height * 0.5f, (-halfZ + z0) * 0.5f), new Vector3(0.08f, height, z0 + halfZ), ChapelArt.BlackWood, (z0 + halfZ) / 1.2f, height / 2.5f, default(Vector3));
                TBox(new Vector3(px, yb + height * 0.5f, (z1 + halfZ) * 0.5f), new Vector3(0.08f, height, halfZ - z1), ChapelArt.BlackWood, (halfZ - z1) / 1.2f, height / 2.5f, default(Vector3));
                TBox(new Vector3(px, (top + yt) * 0.5f, (z0 + z1) * 0.5f), new Vector3(0.08f, yt - top, z1 - z0), ChapelArt.BlackWood, (z1 - z0) / 1.2f, 0.5f, default(Vector3));
            }
            float bodyX = dir > 0f ? frontX : backX;
            // The frame spans from the shell end back to the body end, at least 0.14 deep.
            float depth = Mathf.Max(0.14f, Mathf.Abs(px - bodyX) + 0.1f);
            ArchFrame((px + bodyX) * 0.5f, z0, z1, top, depth);
            if (!flush) {
                Lantern(px, dir, top, z1);
            }
            float sill = bodyX - dir * 0.02f;
            float door = float.IsNaN(doorX) ? px : doorX;
            // The mat is laid only when the door lies more than 0.02 beyond the sill in the
            // outward direction.
            if ((door - sill) * dir > 0.02f) {
                Quad(new Vector3((sill + door) * 0.5f, floorY + 0.008f, (z0 + z1) * 0.5f), Mathf.Abs(door - sill), z1 - z0 + 0.3f, new Vector3(90f, 0f, 0f), ChapelArt.Flag, Mathf.Abs(door - sill) / SoulAt, (z1 - z0) / SoulAt);
            }
            // Every child the ramp adds is recorded in keepPieces, so CullClipping leaves it
            // visible.
            int firstRamp = root.transform.childCount;
            Ramp(door, dir, z0 - 0.1f, z1 + 0.1f);
            for (int i = firstRamp; i < root.transform.childCount; i++) {
                keepPieces.Add(root.transform.GetChild(i));
            }
        }

        // Lanterne murale a cote de la porte.
        private static void Lantern(float px, float dir, float top, float z1) {
            // The lantern hangs 0.25 outside the façade and 0.55 above the opening, beside its z1
            // edge offset by ExCz. Its bracket arm points back toward the wall.
            Transform lamp = Node(root.transform, new Vector3(px + dir * 0.25f, top + 0.55f, z1 + ExCz), default(Vector3));
            Box(lamp, Vector3.zero, new Vector3(0.18f, 0.26f, 0.18f), ChapelArt.Iron, default(Vector3), PrimitiveType.Cube);
            Box(lamp, Vector3.zero, new Vector3(0.14f, 0.2f, 0.19f), ChapelArt.Glass[2], default(Vector3), PrimitiveType.Cube);
            Box(lamp, new Vector3(-dir * 0.2f, 0.12f, 0f), new Vector3(0.4f, 0.03f, 0.03f), ChapelArt.Iron, default(Vector3), PrimitiveType.Cube);
            AddLight(lamp, new Vector3(dir * 0.15f, 0f, 0f), new Color(1f, 0.6f, 0.28f), 1.6f, 6f);
        }

        // Un mur du niveau se dresse-t-il juste devant la porte ? Au moins deux
        // sondes sur huit doivent le toucher.
        private static bool RoomWallAt(float px, float dir, float halfZ) {
            int hits = 0;
            // Eight probes: two heights times four lanes. The lanes are the two shell sides 0.6
            // out and the two door edges 0.3 beyond.
            foreach (float y in new float[] { floorY + 1f, floorY + 2.6f }) {
                foreach (float z in new float[] { halfZ + 0.6f, -(halfZ + 0.6f), doorZ1 + 0.3f, doorZ0 - 0.3f }) {
                    Vector3 from = truck.TransformPoint(new Vector3(px + dir * 1.5f, y, z));
                    Vector3 toward = truck.TransformDirection(new Vector3(-dir, 0f, 0f));
                    // Each ray starts 1.5 outside px and runs 2.2 back toward the body, ending 0.7
                    // inside px.
                    foreach (RaycastHit hit in Physics.RaycastAll(from, toward, 2.2f, -1, QueryTriggerInteraction.Ignore)) {
                        Collider col = hit.collider;
                        if (!col || col.transform.IsChildOf(truck)) {
                            continue;
                        }
                        if (col.attachedRigidbody && !col.attachedRigidbody.isKinematic) {
                            continue;
                        }
                        if (col.GetComponentInParent<PlayerAvatar>() || col.GetComponentInParent<PlayerController>()) {
                            continue;
                        }
                        // Only a hit within 0.7 of px counts, and each probe counts at most once.
                        if (Mathf.Abs(truck.InverseTransformPoint(hit.point).x - px) < 0.7f) {
                            hits++;
                            break;
                        }
                    }
                }
            }
            return hits >= 2;
        }

        // Roue de charrette : cerclage, bois, moyeu et rayons.
        private static void Wheel(Vector3 center, float radius, float side) {
            Transform hub = Node(root.transform, center, default(Vector3));
            // The rim is an iron disc of radius·2, turned 90° about X so it faces along Z. The
            // side value pushes the wooden disc, plate, spokes and hub progressively outward.
            Box(hub, Vector3.zero, new Vector3(radius * 2f, LastTearAt, radius * 2f), ChapelArt.Iron, new Vector3(90f, 0f, 0f), PrimitiveType.Cylinder);
            Box(hub, new Vector3(0f, 0f, side * 0.01f), new Vector3(radius * 1.78f, 0.06f, radius * 1.78f), ChapelArt.BlackWood, new Vector3(90f, 0f, 0f), PrimitiveType.Cylinder);
            Box(hub, new Vector3(0f, 0f, side * 0.04f), new Vector3(radius * 1.62f, 0.035f, radius * 1.62f), ChapelArt.Iron, new Vector3(90f, 0f, 0f), PrimitiveType.Cylinder);
            // Six bars through the centre at 30° steps give twelve radial spokes.
            for (int i = 0; i < 6; i++) {
                Box(hub, new Vector3(0f, 0f, side * 0.07f), new Vector3(0.06f, radius * 1.62f, LastTearAt), ChapelArt.Beam, new Vector3(0f, 0f, i * 30f), PrimitiveType.Cube);
            }
            Box(hub, new Vector3(0f, 0f, side * 0.08f), new Vector3(0.22f, 0.07f, 0.22f), ChapelArt.Iron, new Vector3(90f, 0f, 0f), PrimitiveType.Cylinder);
        }

        // Rampe de sortie : suit le sol mesure pas a pas depuis la porte, puis
        // pose des planches sur les ruptures de pente, avec des jupes dessous.
        private static void Ramp(float x0, float dir, float z0, float z1) {
            float width = z1 - z0;
            float zMid = (z0 + z1) * 0.5f;
            // The profile starts at the door's floor height. Each step is 0.2 further out, for at
            // most 28 steps (5.6).
            List<Vector2> profile = new List<Vector2> { new Vector2(x0, floorY) };
            int flatSteps = 0;
            for (int step = 1; step <= 28; step++) {
                float x = x0 + dir * step * 0.2f;
                float ground = float.NegativeInfinity;
                // Three lanes across the ramp (middle, 20% and 80% of the width) are cast down 6
                // from 1.5 above the floor; the highest hit wins.
                foreach (float z in new float[] { zMid, Mathf.Lerp(z0, z1, 0.2f), Mathf.Lerp(z0, z1, 0.8f) }) {
                    if (Ray(new Vector3(x, floorY + 1.5f, z), Vector3.down, 6f, out float distance, out Vector3 point)) {
                        ground = Mathf.Max(ground, point.y);
                    }
                }
                if (float.IsNegativeInfinity(ground)) {
                    break;
                }
                Vector2 last = profile[profile.Count - 1];
                // The walk stops when no ground is found or the ground rises more than 0.08 above
                // the previous point. It also stops after two consecutive steps that change by
                // less than 0.012.
                if (ground > last.y + 0.08f) {
                    break;
                }
                profile.Add(new Vector2(x, ground));
                flatSteps = Mathf.Abs(ground - last.y) < 0.012f ? flatSteps + 1 : 0;
                if (flatSteps >= 2) {
                    break;
                }
            }
            // Flat points are trimmed until only one remains after the slope. Heights 0, −0.3,
            // −0.5, −0.5, −0.5 become 0, −0.3, −0.5, −0.5, ending 0.2 into the flat. Fewer than 2
            // points means no ramp.
            while (profile.Count > 2
                   && Mathf.Abs(profile[profile.Count - 1].y - profile[profile.Count - 2].y) < 0.012f
                   && Mathf.Abs(profile[profile.Count - 2].y - profile[profile.Count - 3].y) < 0.012f) {
                profile.RemoveAt(profile.Count - 1);
            }
            if (profile.Count < 2) {
                return;
            }
            float lowest = floorY;
            foreach (Vector2 p in profile) {
                lowest = Mathf.Min(lowest, p.y);
            }
            // A point becomes a knot when its incoming slope, measured from the last knot, differs
            // from its outgoing slope by more than 3°. Taking the absolute x keeps this valid for
            // either dir.
            List<Vector2> knots = new List<Vector2> { profile[0] };
            for (int i = 1; i < profile.Count - 1; i++) {
                Vector2 inDir = profile[i] - knots[knots.Count - 1];
                Vector2 outDir = profile[i + 1] - profile[i];
                if (Mathf.Abs(Mathf.Atan2(inDir.y, Mathf.Abs(inDir.x)) - Mathf.Atan2(outDir.y, Mathf.Abs(outDir.x))) * Mathf.Rad2Deg > 3f) {
                    knots.Add(profile[i]);
                }
            }
            knots.Add(profile[profile.Count - 1]);
            float skirtBase = lowest - 0.6f;
            for (int i = 1; i < knots.Count; i++) {
                Vector2 a = knots[i - 1];
                Vector2 b = knots[i];
                Vector2 span = b - a;
                float spanLen = span.magnitude;
                if (spanLen < 0.01f) {
                    continue;
                }
                Vector2 along = span / spanLen;
                float angle = Mathf.Atan2(span.y, span.x) * Mathf.Rad2Deg;
                // Inner plank ends are extended by 0.03 so neighbours overlap at each bend. The
                // centre shifts along the span so the first and last planks stay flush with their
                // end knots.
                float padIn = i == 1 ? 0f : 0.03f;
                float padOut = i == knots.Count - 1 ? 0f : 0.03f;
                float plank = spanLen + padIn + padOut;
                Vector2 centre = (a + b) * 0.5f + along * ((padOut - padIn) * 0.5f);
                // Planks alternate by parity: odd ones are lifted 0.003 and skirts are inset
                // ±0.004, so overlapping neighbours do not share a surface.
                float lift = i % 2 * 0.003f;
                float inset = (i % 2 == 0 ? 1f : -1f) * 0.004f;
                Vector2 normal = new Vector2(-along.y, along.x);
                // The 0.09-thick deck is offset along the span normal, putting its top face 0.01
                // (plus any lift) above the measured line.
                Vector2 deck = centre + normal * (0.01f + lift - 0.045f);
                TBox(new Vector3(deck.x, deck.y, zMid), new Vector3(plank, 0.09f, width), ChapelArt.Beam, plank / 0.6f, width / 0.6f, new Vector3(0f, 0f, angle));
                // Skirts reach from the lower knot down to 0.6 below the lowest profile point, at
                // least LastTearAt tall. They hang just under the deck at both ramp edges.
                float skirt = Mathf.Max(LastTearAt, Mathf.Min(a.y, b.y) - skirtBase);
                Vector2 skirtCentre = centre + normal * (-0.045f - 0.035f - skirt * 0.5f + 0.005f);
                foreach (float sz in new float[] { z0 + 0.03f + inset, z1 - 0.03f - inset }) {
                    TBox(new Vector3(skirtCentre.x, skirtCentre.y, sz), new Vector3(plank, skirt, 0.06f), ChapelArt.DarkWood, plank / 0.6f, skirt / 0.6f, new Vector3(0f, 0f, angle));
                }
            }
            Plugin.Log.LogInfo(string.Format("Creature : [Chapelle] rampe de sortie : {0} mesure(s), {1} planche(s), de {2:0.00} a {3:0.00} sur {4:0.0} m", profile.Count - 1, knots.Count - 1, floorY, profile[profile.Count - 1].y, Mathf.Abs(profile[profile.Count - 1].x - x0)));
        }

        // Un emplacement deja occupe de ce cote recouvre-t-il x ?
        private static bool Busy(float x, float side, float half) {
            // Each busy slot stores centre x, side and half-width. A slot on the same side blocks
            // x when the centres are closer than the two half-widths combined.
            foreach (Vector3 slot in busy) {
                if (Mathf.Approximately(slot.y, side) && Mathf.Abs(slot.x - x) < slot.z + half) {
                    return true;
                }
            }
            return false;
        }

        // Hauteur du palier en (x, z), bornee entre le sol et `daisTop`.
        private static float DaisH(float x, float z) {
            // Casts from 0.25 above daisTop down to 0.75 below the floor. A miss, a hit above
            // daisTop, or a hit more than LastTearAt below the floor all count as bare floor, so
            // the result stays within floorY to daisTop.
            if (!Ray(new Vector3(x, daisTop + 0.25f, z), Vector3.down, daisTop + 1f - floorY, out float distance, out Vector3 hit)) {
                return floorY;
            }
            if (hit.y > daisTop || hit.y < floorY - LastTearAt) {
                return floorY;
            }
            return Mathf.Max(floorY, hit.y);
        }

        // Profil du palier le long de X : marches de hauteur constante, les
        // plus etroites fusionnees, les bords affines par dichotomie, et la
        // largeur en Z mesuree pour chaque marche surelevee.
        private static List<Tier> DaisProfile(float xa, float xb, float lane, float zMin, float zMax) {
            List<Tier> tiers = new List<Tier>();
            // Samples every 0.03 along the lane, each covering ±0.015. A sample within 0.025 of
            // the current tier's height extends it; H keeps the height of the tier's first sample.
            for (float x = xa; x <= xb; x += 0.03f) {
                float h = DaisH(x, lane);
                if (tiers.Count > 0 && Mathf.Abs(tiers[tiers.Count - 1].H - h) < 0.025f) {
                    Tier last = tiers[tiers.Count - 1];
                    last.X1 = x + 0.015f;
                    tiers[tiers.Count - 1] = last;
                } else {
                    tiers.Add(new Tier { X0 = x - 0.015f, X1 = x + 0.015f, H = h });
                }
            }
            // Tiers narrower than 0.07 (fewer than three samples) are folded into the previous
            // tier, or the next one for the first. Walking backward keeps indices still to be
            // visited stable, and at least one tier always remains.
            for (int i = tiers.Count - 1; i >= 0 && tiers.Count > 1; i--) {
                if (tiers[i].X1 - tiers[i].X0 >= 0.07f) {
                    continue;
                }
                int into = i > 0 ? i - 1 : i + 1;
                Tier merged = tiers[into];
                merged.X0 = Mathf.Min(merged.X0, tiers[i].X0);
                merged.X1 = Mathf.Max(merged.X1, tiers[i].X1);
                tiers[into] = merged;
                tiers.RemoveAt(i);
            }
            // Each boundary is refined by 9 halvings of a 0.09 window around the coarse edge,
            // about 0.0002 precision. A probe moves whichever bound its height resembles more.
            for (int i = 0; i + 1 < tiers.Count; i++) {
                float lo = tiers[i].X1 - 0.045f;
                float hi = tiers[i].X1 + 0.045f;
                float hA = tiers[i].H;
                float hB = tiers[i + 1].H;
                for (int n = 0; n < 9; n++) {
                    float probe = (lo + hi) * 0.5f;
                    float h = DaisH(probe, lane);
                    if (Mathf.Abs(h - hA) < Mathf.Abs(h - hB)) {
                        lo = probe;
                    } else {
                        hi = probe;
                    }
                }
                float edge = (lo + hi) * 0.5f;
                Tier left = tiers[i];
                left.X1 = edge;
                tiers[i] = left;
                Tier right = tiers[i + 1];
                right.X0 = edge;
                tiers[i + 1] = right;
            }
            // Tiers within 0.04 of the floor keep the full zMin–zMax width; raised tiers measure
            // their sides with Edge at their centre and height.
            for (int i = 0; i < tiers.Count; i++) {
                Tier tier = tiers[i];
                float centre = (tier.X0 + tier.X1) * 0.5f;
                tier.Z0 = zMin;
                tier.Z1 = zMax;
                if (tier.H > floorY + 0.04f) {
                    tier.Z0 = Edge(centre, lane, zMin, -1f, tier.H);
                    tier.Z1 = Edge(centre, lane, zMax, 1f, tier.H);
                }
                tiers[i] = tier;
            }
            return tiers;
        }
    }
}
