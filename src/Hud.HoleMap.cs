/*
 * Draws several full-screen HUD layers: the hole map during the map phase, the level number sign
 * in a pixel-baked or a plain style, the doll's ability cards and status pills, the soul screens
 * for each soul mode, the hold ring over a possess target, and the festin banners. The hole map
 * projects world X/Z onto the screen with one uniform scale, caches room footprints and extraction
 * volumes per level id in mapFeet, mapExt and mapLevel, and writes each hole's screen position
 * into RatHoles.MapPos every frame. Most timed elements read a remaining time and turn it into a
 * bar fill or a rounded-up seconds label.
 */
using UnityEngine;

namespace NorteRix
{
    internal static partial class Hud
    {
        /// <summary>
        /// Top-down map of the hole tunnels: the level's room outlines, each hole with its state or
        /// countdown, the extractors, the pointer and the map phase's countdown.
        /// </summary>
        private static void DrawHoleMap(float w, float h)
        {
            var full = new Rect(0f, 0f, w, h);
            // The run opens with black: a fade over the normal screen, then the board itself.
            float a = Mathf.Clamp01(RatHoles.PhaseT / 0.35f);
            Tint(full, white, new Color(0.012f, 0.012f, 0.014f, 1f));
            Tint(full, vignette, new Color(0.16f, 0.09f, 0.04f, 0.9f));
            // Draws that do not set their own colour take this faded white.
            GUI.color = new Color(1f, 1f, 1f, a);

            string lv = CreatureManager.CurrentLevelId();
            // Footprints and extraction volumes are fetched again only when the level id changes
            // or nothing is cached yet; on other frames the cached arrays are reused.
            if (mapLevel != lv || mapFeet == null)
            {
                mapFeet = Rooms.Footprints();
                mapExt = ExtractionZone.Volumes();
                mapLevel = lv;
            }

            var holes = RatHoles.List;
            // With no holes, only the two tints are drawn; returning here also keeps the bounds
            // below from staying at their float.MaxValue start values.
            if (holes.Count == 0) return;
            int myHole = RatHoles.EntryHole;
            // layerY is the height of the entry hole, or 0 when EntryHole is out of range (for
            // example -1); it splits floors into the player's and the others.
            float layerY = myHole >= 0 && myHole < holes.Count ? holes[myHole].Pos.y : 0f;

            // World bounds: the room outlines and the holes.
            float minX = float.MaxValue, maxX = float.MinValue, minZ = float.MaxValue, maxZ = float.MinValue;
            // Only X and Z widen the bounds, since height plays no part in the top-down
            // projection.
            void Grow(Vector3 v)
            {
                minX = Mathf.Min(minX, v.x); maxX = Mathf.Max(maxX, v.x);
                minZ = Mathf.Min(minZ, v.z); maxZ = Mathf.Max(maxZ, v.z);
            }
            foreach (var f in mapFeet) { Grow(f.A); Grow(f.B); Grow(f.C); Grow(f.D); }
            foreach (var k in holes) Grow(k.Pos);
            float pad = 120f * s, top = 130f * s, sideX = 60f * s;
            float mapW = w - 2f * sideX, mapH = h - pad - top;
            // One scale for both axes, the smaller of the two fit ratios, so the bounds fit
            // without stretching: mapW 800 over 400 world units gives 2, mapH 500 over 100 gives
            // 5, so sc = 2. Max(1, …) keeps a zero-width span from dividing by zero.
            float sc = Mathf.Min(mapW / Mathf.Max(1f, maxX - minX), mapH / Mathf.Max(1f, maxZ - minZ));
            // Screen centre of the map area and world centre of the bounds; Map shifts one onto
            // the other.
            float cx = w / 2f, cy = pad + mapH / 2f, mx = (minX + maxX) / 2f, mz = (minZ + maxZ) / 2f;

            // World X goes right; world Z goes up the screen, hence the minus, because GUI y grows
            // downward.
            Vector2 Map(Vector3 v) => new Vector2(cx + (v.x - mx) * sc, cy - (v.z - mz) * sc);
            // Bounding box of a 4-corner face in screen space.
            Rect Box(Vector3 o, Vector3 dx, Vector3 dy, Vector3 dz)
            {
                // The min/max of the four projected corners gives an axis-aligned rectangle, so a
                // rotated face is drawn as its enclosing box.
                var p = Map(o); var q = Map(dx); var t = Map(dy); var u = Map(dz);
                float x0 = Mathf.Min(Mathf.Min(p.x, q.x), Mathf.Min(t.x, u.x));
                float x1 = Mathf.Max(Mathf.Max(p.x, q.x), Mathf.Max(t.x, u.x));
                float y0 = Mathf.Min(Mathf.Min(p.y, q.y), Mathf.Min(t.y, u.y));
                float y1 = Mathf.Max(Mathf.Max(p.y, q.y), Mathf.Max(t.y, u.y));
                return new Rect(x0, y0, x1 - x0, y1 - y0);
            }
            // Two passes: other floors first, so the player's floor is drawn over them.
            for (int pass = 0; pass < 2; pass++)
                foreach (var f in mapFeet)
                {
                    // A footprint more than 2.5 units above or below the entry hole counts as
                    // another floor.
                    bool other = Mathf.Abs(f.Y - layerY) > 2.5f;
                    // Reads as (pass == 0) == other: pass 0 draws other floors, pass 1 draws the
                    // player's floor on top.
                    if (pass == 0 == other)
                    {
                        var rb = Box(f.A, f.B, f.C, f.D);
                        // Other floors are drawn at 35% of the current fade.
                        float fade = (other ? 0.35f : 1f) * a;
                        GUI.color = new Color(0.07f, 0.13f, 0.15f, 0.92f * fade);
                        GUI.DrawTexture(rb, white);
                        GUI.color = new Color(0.35f, 0.75f, 0.8f, 0.45f * fade);
                        // The outline is at least one pixel thick however small the scale.
                        float ow = Mathf.Max(1f, s);
                        // Four thin strips along the edges of the box make the outline.
                        GUI.DrawTexture(new Rect(rb.x, rb.y, rb.width, ow), white);
                        GUI.DrawTexture(new Rect(rb.x, rb.yMax - ow, rb.width, ow), white);
                        GUI.DrawTexture(new Rect(rb.x, rb.y, ow, rb.height), white);
                        GUI.DrawTexture(new Rect(rb.xMax - ow, rb.y, ow, rb.height), white);
                    }
                }

            // Extractors: golden pads with the escape mark, centred among them.
            var ep = Vector2.zero;
            int en = 0;
            foreach (var e in mapExt)
            {
                // The four corners of the volume's flat rectangle: the centre plus or minus each
                // axis times its half extent; Half.y is not used, so the volume's height is
                // ignored.
                var rb = Box(e.C - e.X * e.Half.x - e.Z * e.Half.z, e.C + e.X * e.Half.x - e.Z * e.Half.z,
                             e.C + e.X * e.Half.x + e.Z * e.Half.z, e.C - e.X * e.Half.x + e.Z * e.Half.z);
                GUI.color = new Color(0.55f, 0.45f, 0.18f, 0.35f * a);
                GUI.DrawTexture(rb, white);
                // The box centres are summed here and divided by the count below, so the mark sits
                // at their mean; pads centred at (100, 200) and (300, 200) put it at (200, 200).
                ep += rb.center;
                en++;
            }
            if (en > 0)
            {
                ep /= en;
                float mk = 16f * s, th = 4f * s;
                GUI.color = new Color(1f, 0.85f, 0.45f, 0.95f * a);
                // A tall vertical bar and a shorter horizontal bar set above the centre form the
                // mark.
                GUI.DrawTexture(new Rect(ep.x - th / 2f, ep.y - mk * 0.65f, th, mk * 1.3f), white);
                GUI.DrawTexture(new Rect(ep.x - mk / 2f, ep.y - mk * 0.3f, mk, th), white);
                Text(new Rect(ep.x - 100f * s, ep.y + mk * 0.75f, 200f * s, 20f * s), "EXTRACTEUR",
                    new GUIStyle(label) { fontSize = Px(12f) }, new Color(1f, 0.85f, 0.45f, 0.9f * a));
            }
            // Capture screen positions for the pointer (same transform as the nodes below).
            if (RatHoles.MapPos.Length != holes.Count) RatHoles.MapPos = new Vector2[holes.Count];
            // MapPos is index-aligned with holes and filled with the same Map transform the nodes
            // use, so each stored position matches where that node is drawn.
            for (int i = 0; i < holes.Count; i++)
            {
                Vector2 p = Map(holes[i].Pos);
                RatHoles.MapPos[i] = p;
                bool mine = i == myHole;
                // left is the hole's remaining block time; at zero or below the hole counts as
                // open (back), except the entry hole, which never does.
                float left = RatHoles.BlockLeft(i);
                bool back = !mine && left <= 0f;
                float r = 11f * s;
                // Only an open, hovered hole is treated as selected.
                bool sel = back && RatHoles.Hover == i;
                // thisLayer is true when the hole lies more than 2.5 units off the entry hole's
                // height, the same test the footprints use.
                bool thisLayer = Mathf.Abs(holes[i].Pos.y - layerY) > 2.5f;
                Color c = mine ? Ember : back ? Calm : new Color(0.45f, 0.47f, 0.5f);
                // Holes for which thisLayer is true are drawn at 75% unless selected.
                float nodeT = a * (thisLayer && !sel ? 0.75f : 1f); // the rest of the run, dimmed
                // A glow, a dark halo and the colour itself.
                if (sel) r *= 1.35f; // the one picked to go out
                // Only open holes get a glow disc twice the node radius, stronger when selected.
                if (back) { GUI.color = new Color(c.r, c.g, c.b, (sel ? 0.45f : 0.2f) * nodeT); GUI.DrawTexture(new Rect(p.x - r * 2f, p.y - r * 2f, r * 4f, r * 4f), round); }
                GUI.color = new Color(0f, 0f, 0f, 0.7f * nodeT);
                // A dark disc 2·s wider than the node on each side sits behind it as a halo.
                GUI.DrawTexture(new Rect(p.x - r - 2f * s, p.y - r - 2f * s, (r + 2f * s) * 2f, (r + 2f * s) * 2f), round);
                GUI.color = new Color(c.r, c.g, c.b, nodeT);
                GUI.DrawTexture(new Rect(p.x - r, p.y - r, r * 2f, r * 2f), round);
                GUI.color = new Color(0.02f, 0.02f, 0.02f, nodeT);
                // A dark inner oval slightly shorter than it is wide.
                GUI.DrawTexture(new Rect(p.x - r * 0.5f, p.y - r * 0.45f, r, r * 0.9f), round);
                GUI.color = Color.white;
                // Entry hole: its own label; open hole: the pick prompt when selected, an up or
                // down floor tag when thisLayer is true, else nothing; blocked hole: m:ss from the
                // rounded-up seconds, so left 75.2 gives 76 and "1:16".
                string lab = mine ? "TON ENTREE" :
                             back ? (sel ? "SORTIR ICI" : thisLayer ? (holes[i].Pos.y > layerY ? "etage +" : "etage -") : "") :
                             $"{Mathf.CeilToInt(left) / 60}:{Mathf.CeilToInt(left) % 60:00}";
                // Empty labels are skipped.
                if (lab.Length > 0)
                    Text(new Rect(p.x - 90f * s, p.y + r + 3f * s, 180f * s, 20f * s), lab,
                        new GUIStyle(label) { fontSize = Px(sel ? 15 : 12) }, new Color(c.r, c.g, c.b, nodeT));
            }
            // The pointer: a crosshair, green once a hole is lined up. A shadow behind it
            // keeps it readable anywhere on the map.
            {
                var pt = RatHoles.Pointer;
                // ring is true while any hole is hovered; it lengthens the arms from 7·s to 9·s
                // and turns them Calm.
                bool ring = RatHoles.Hover >= 0;
                float arm = (ring ? 9f : 7f) * s;
                float th = Mathf.Max(2f, 2f * s);
                GUI.color = new Color(0f, 0f, 0f, 0.6f * a);
                // The shadow bars reach 2·s past each arm end and 1 px past each side, and are
                // drawn first so the coloured bars sit on top.
                GUI.DrawTexture(new Rect(pt.x - arm - 2f * s, pt.y - th / 2f - 1f, (arm + 2f * s) * 2f, th + 2f), white);
                GUI.DrawTexture(new Rect(pt.x - th / 2f - 1f, pt.y - arm - 2f * s, th + 2f, (arm + 2f * s) * 2f), white);
                GUI.color = ring ? new Color(Calm.r, Calm.g, Calm.b, a) : new Color(Ink.r, Ink.g, Ink.b, 0.9f * a);
                GUI.DrawTexture(new Rect(pt.x - arm, pt.y - th / 2f, arm * 2f, th), white);
                GUI.DrawTexture(new Rect(pt.x - th / 2f, pt.y - arm, th, arm * 2f), white);
                GUI.color = Color.white;
            }

            // Titles and timer at the top, legend at the bottom.
            Text(new Rect(0f, 26f * s, w, 50f * s), "TERRIERS", new GUIStyle(title) { fontSize = Px(38f) }, new Color(Ink.r, Ink.g, Ink.b, a));
            // The instruction line switches to the crawling message while RatHoles.WaitingAnswer
            // is set.
            Text(new Rect(0f, 74f * s, w, 26f * s),
                RatHoles.WaitingAnswer ? "Tu rampes vers la sortie..." :
                "Souris : vise un trou vert puis clic gauche   -   fleches : trou suivant, Entree : valider",
                text, new Color(Muted.r, Muted.g, Muted.b, a));
            // The map phase's own countdown.
            float waitLeft = Mathf.Max(0f, RatHoles.MapUntil - Time.time);
            float barW = 420f * s;
            // Fill is waitLeft over Cfg.TrousChoix (at least 1); with 20 and 10 s left the bar is
            // half full. Under 5 s it turns Ember.
            Bar(new Rect((w - barW) / 2f, h - 86f * s, barW, 8f * s), waitLeft / Mathf.Max(1f, (float)Cfg.TrousChoix),
                waitLeft < 5f ? Ember : Calm, a);
            // Rounded up, so 4.2 s left reads 5.
            Text(new Rect(0f, h - 74f * s, w, 24f * s),
                $"Sortie au hasard dans {Mathf.CeilToInt(waitLeft)} s", text, new Color(Ink.r, Ink.g, Ink.b, a));
            var legendLabel = new GUIStyle(label) { alignment = TextAnchor.MiddleLeft, fontStyle = FontStyle.Normal, fontSize = Px(13f) };
            float ly = h - 44f * s, lx = 40f * s;
            // Each call draws a dot and its label at lx, then moves lx right by 190·s, so the
            // calls below line up left to right in call order.
            void Legend(Color c, string t)
            {
                GUI.color = c;
                GUI.DrawTexture(new Rect(lx, ly + 4f * s, 12f * s, 12f * s), round);
                GUI.color = Color.white;
                Text(new Rect(lx + 18f * s, ly, 200f * s, 20f * s), t, legendLabel, Muted);
                lx += 190f * s;
            }
            Legend(Calm, "trou libre");
            // Same grey as blocked hole nodes.
            Legend(new Color(0.45f, 0.47f, 0.5f), "gravats");
            Legend(Ember, "ton entree");
            Legend(new Color(1f, 0.85f, 0.45f), "extracteur");
            GUI.color = Color.white;
        }

        // Level counter: levels completed in this run, plus one.
        internal static int LevelNumber => RunManager.instance ? RunManager.instance.levelsCompleted + 1 : 1;

        // ---- neon sign -----------------------------------------------------------------------
        private static void DrawLevelNeon(CreatureManager m, float w, float h)
        {
            // The sign text, built from LevelNumber.
            string line = $"NIVEAU {LevelNumber}";
            // When m.IsLocalCreature is false, the sign is moved left to leave room beside it.
            bool dollOpen = !m.IsLocalCreature;
            if (arcOn)
            {
                // A baked pixel tube next to the round HUD, 20 px from the top; glow and frame are
                // part of the bake.
                if (Event.current.type != EventType.Repaint) return;
                // Canvas width is 6 px per character plus 12, at least 52; "NIVEAU 3" (8
                // characters) gives 60, height fixed at 22.
                int tw = Mathf.Max(52, line.Length * 6 + 12), th = 22;
                var g = PixBegin(tw, th);
                g.Glow(tw / 2f, 11f, tw * 0.55f, PxNeon, 0.10f);
                // Frame lines: top at row 2, bottom at row th − 3, sides at columns 2 and tw − 3.
                g.Fill(3, 2, tw - 6, 1, PxNeon);
                g.Fill(3, th - 3, tw - 6, 1, PxNeon);
                g.Fill(2, 3, 1, FontCols, PxNeon);
                g.Fill(tw - 3, 3, 1, FontCols, PxNeon);
                // Text width is 6 per character minus the last gap; cl centres it, so 8 characters
                // give cw 47 and cl (60 − 47) / 2 = 6.
                int cw = line.Length * 6 - 1;
                int cl = (tw - cw) / 2;
                for (int i = 0; i < line.Length; i++)
                    if (line[i] != ' ') g.Glow(cl + i * 6 + 2.5f, 11f, 5f, PxNeon, 0.22f);
                g.Text(line, cl, 8, PxNeonCore);
                float ps = ArcScale(h);
                // With dollOpen the sign's right edge sits 8·s left of a StW-wide block scaled by
                // ArcScale; otherwise it sits 20·s from the screen's right edge.
                float nx2 = dollOpen
                    ? Mathf.Round(w - StW * ps - 20f * s) - tw * U - 8f * s
                    : w - tw * U - 20f * s;
                PixEnd("niveau", tw, th, nx2, Mathf.Round(20f * s));
                return;
            }
            // hx is the width kept clear at the right when dollOpen; hw and nh size the plain
            // sign.
            float hx = 234f * s, hw = 150f * s, nh = 50f * s;
            // Next to the round HUD when it is shown, else top right.
            float nx = dollOpen ? w - hx - 20f * s - hw - 10f * s : w - hw - 20f * s;
            var box = new Rect(nx, 20f * s, hw, nh);
            GUI.color = new Color(0.04f, 0.02f, 0.05f, 0.82f);
            GUI.DrawTexture(box, white);
            // Three soft halos and a solid tube.
            for (int k = 3; k >= 0; k--)
            {
                // k runs from 3 down to 0, outer to inner: each step out pushes the outline 2·s
                // further and thickens it, so k = 3 gives push 6·s and width 8·s; k = 0 is the
                // solid tube at 0.95 alpha, the others are faint 0.10 halos that build up where
                // they overlap.
                float push = k * 2f * s;
                float width = (k == 0 ? 2f : 2f + k * 2f) * s;
                GUI.color = new Color(NeonPink.r, NeonPink.g, NeonPink.b, k == 0 ? 0.95f : 0.10f);
                var b = new Rect(box.x + 5f * s - push, box.y + 5f * s - push,
                    box.width - 10f * s + 2f * push, box.height - 10f * s + 2f * push);
                GUI.DrawTexture(new Rect(b.x, b.y, b.width, width), white);
                GUI.DrawTexture(new Rect(b.x, b.yMax - width, b.width, width), white);
                GUI.DrawTexture(new Rect(b.x, b.y, width, b.height), white);
                GUI.DrawTexture(new Rect(b.xMax - width, b.y, width, b.height), white);
            }
            GUI.color = Color.white;
            var big = new GUIStyle(label)
            {
                alignment = TextAnchor.MiddleCenter,
                fontSize = Px(19f),
                fontStyle = FontStyle.Bold
            };
            // The style's text colour is saved here and put back at the end.
            Color main = big.normal.textColor;
            // Eight faint pink copies offset 2.5·s around a circle in 45° steps make a glow around
            // the core text drawn afterwards.
            for (int k = 0; k < 8; k++)
            {
                float a = k * Mathf.PI / 4f;
                big.normal.textColor = new Color(NeonPink.r, NeonPink.g, NeonPink.b, 0.22f);
                GUI.Label(new Rect(box.x + Mathf.Cos(a) * 2.5f * s, box.y + Mathf.Sin(a) * 2.5f * s,
                    box.width, box.height), line, big);
            }
            big.normal.textColor = NeonCore;
            GUI.Label(box, line, big);
            big.normal.textColor = main;
        }

        // ---- doll ----------------------------------------------------------------------------
        private static void DrawDollHud(CreatureManager m, Dolls.Doll d, float w, float h)
        {
            // held is passed to every card and also changes the RETOUR hint and the status pill.
            bool held = Dolls.IsHeldSt(d);
            float aw = 150f * s, ah = 66f * s, gap = 12f * s;
            // Three cards and two gaps, centred horizontally.
            float total = 3f * aw + 2f * gap;
            float x = (w - total) / 2f, y = h - ah - 28f * s;
            float knifeCd = Telsarix.PossKnifeCdLeft;
            // Cooldown length is at least 0.5, keeping the division below away from zero.
            float kd = Mathf.Max(0.5f, Cfg.PossDelaiCoup.V);
            // Fill is 1 minus the remaining share: kd 2 and 0.5 s left give 0.75; a ready knife is
            // full, and the seconds label only shows above 0.05 s.
            Ability(new Rect(x, y, aw, ah), "COUTEAU", "Clic gauche",
                knifeCd > 0f ? 1f - Mathf.Clamp01(knifeCd / kd) : 1f,
                knifeCd > 0.05f ? knifeCd.ToString("0.0") : null, Blood, held);
            Ability(new Rect(x + aw + gap, y, aw, ah), "COURSE", "MAJ", 1f, null, Ember, held);
            Ability(new Rect(x + 2f * (aw + gap), y, aw, ah), "RETOUR", held ? "Bloque" : "Clic droit", 1f, null, Ice, held);
            Pill(new Rect(w / 2f - 280f * s, y - 50f * s, 560f * s, 38f * s),
                held ? "UN CHASSEUR TE TIENT : TU NE PEUX PLUS RIEN FAIRE"
                     : "DANS LA POUPEE  -  ta Robe t'attend, invisible",
                held ? Blood : new Color(0.95f, 0.6f, 0.55f));
            // top stacks the optional pills: each one shown moves what follows down by 46·s.
            float top = 22f * s;
            if (m.Goal > 0)
            {
                Objective(m, w, top, true);
                top += 46f * s;
            }
            if (m.Bots.Total > 0)
            {
                // Once bots have ended, the counter is replaced by the replay message.
                string info = m.Bots.Ended ? "Partie terminee  -  F11 pour rejouer"
                                           : $"{m.Bots.Alive} / {m.Bots.Total} explorateurs";
                Pill(new Rect((w - 340f * s) / 2f, top, 340f * s, 38f * s), info, Ink);
                top += 46f * s;
            }
            // top is passed on so the last-stand display starts below whatever pills were stacked.
            DrawLastStand(m, w, h, top, true);
            WinBanner(m, w, h, true);
        }

        // ---- soul ----------------------------------------------------------------------------
        private static bool DrawSoul(CreatureManager m, float w, float h)
        {
            // Returns false when no soul mode is active or the mode is not one of the three
            // handled below; each handled mode returns true, even when Puppet mode has no puppet
            // to show.
            if (!Souls.Active) return false;
            var full = new Rect(0f, 0f, w, h);
            int me = Net.LocalActor;
            // Cooldown for the local actor, in seconds.
            float cd = Puppets.CooldownLeft(me);
            float bw = 560f * s, bh = 40f * s;
            float bx = w / 2f - bw / 2f;
            switch (Souls.Current)
            {
                case Souls.Mode.Free:
                    Tint(full, white, new Color(0.5f, 0.56f, 0.66f, 0.16f));
                    Tint(full, vignette, new Color(0.02f, 0.03f, 0.06f, 0.75f));
                    Text(new Rect(0f, 22f * s, w, 40f * s), "AME", title, new Color(SoulBlue.r, SoulBlue.g, SoulBlue.b, 0.85f));
                    Text(new Rect(0f, 72f * s, w, 24f * s), "Les vivants ne te voient pas et ne t'entendent pas",
                        SmallCentered(), Muted);
                    if (Souls.Target != null) DrawPossessTarget(Souls.Target, w, h);
                    string status = null;
                    Color sc = Ink;
                    // Priority: the cooldown message first; then, if nothing is pending, the hold
                    // prompt when a target exists or the approach hint; while pending with no
                    // cooldown, status stays null and no pill is drawn.
                    if (cd > 0f) { status = $"Tu pourras habiter un Veilleur dans {Mathf.CeilToInt(cd)} s"; sc = Muted; }
                    else if (!Souls.Pending)
                    {
                        if (Souls.Target != null)
                        {
                            status = "MAINTIENS clic gauche : habiter ce Veilleur (choix definitif)";
                            sc = Puppets.Orange;
                        }
                        else { status = "Approche-toi d'un Veilleur (silhouette orange) et regarde-le"; sc = Ink; }
                    }
                    if (status != null) Pill(new Rect(bx, h - 120f * s, bw, bh), status, sc);
                    return true;
                case Souls.Mode.Puppet:
                    var mine = Puppets.Mine;
                    // No puppet yet: nothing is drawn, but the mode still counts as handled.
                    if (mine == null) return true;
                    Tint(full, vignette, new Color(0.03f, 0.02f, 0.01f, 0.55f));
                    float since = Souls.SinceEnterPuppet;
                    // A blue flash fading linearly over 1.2 s after entering; at 0.6 s its alpha
                    // is 0.175.
                    if (since >= 0f && since < 1.2f)
                        Tint(full, white, new Color(SoulBlue.r, SoulBlue.g, SoulBlue.b, 0.35f * (1f - since / 1.2f)));
                    // One stacked panel: title, lure with its refill bar, eyes, then the voice range.
                    string line1 = mine.Held ? "VEILLEUR  -  un chasseur te porte" : "VEILLEUR";
                    string line2 = mine.LureLeft > 0.05f
                        ? $"Bruit dans {Mathf.CeilToInt(mine.LureLeft)} s"
                        : "Clic gauche : faire du bruit";
                    string line3 = mine.Eyes ? "Clic droit : eteindre les yeux (on te voit)"
                                             : "Clic droit : rallumer les yeux (tu te caches)";
                    string line4 = $"Lie a ce Veilleur jusqu'a sa destruction  -  voix a {Mathf.RoundToInt(Cfg.VeilleurVoixPortee.V)} m";
                    float pad = 20f * s, gapY = 6f * s;
                    // Each line is measured so the panel fits its widest line.
                    Vector2 s1 = MeasureText(line1, text), s2 = MeasureText(line2, small), s3 = MeasureText(line3, small), s4 = MeasureText(line4, small);
                    // Panel width is the widest line plus both paddings, at least 380·s and at
                    // most the screen width minus 40·s.
                    float panelW = Mathf.Min(w - 40f * s,
                        Mathf.Max(380f * s, Mathf.Max(Mathf.Max(s1.x, s2.x), Mathf.Max(s3.x, s4.x)) + pad * 2f));
                    float rowB = 8f * s;
                    // The height sums the same rows and gaps, in the same order, that yy advances
                    // through below; changing one needs the same change in the other.
                    float panelH = pad * 0.8f + s1.y + gapY * 2f + s2.y + gapY + rowB + gapY * 2f + s3.y + gapY + s4.y + pad * 0.8f;
                    float panelX = w / 2f - panelW / 2f;
                    float panelY = h - panelH - 30f * s;
                    Panel(new Rect(panelX, panelY, panelW, panelH));
                    float yy = panelY + pad * 0.8f;
                    float pw = panelW - pad * 2f;
                    Text(new Rect(panelX, yy, panelW, s1.y), line1, text, Puppets.Orange); yy += s1.y + gapY * 2f;
                    Text(new Rect(panelX + pad, yy, pw, s2.y), line2, small, mine.LureLeft > 0.05f ? Muted : Ink); yy += s2.y + gapY;
                    // refill is the share of the recharge still to wait; the bar shows 1 minus it,
                    // so recharge 10 with 4 s left fills 0.6.
                    float refill = Mathf.Clamp01(mine.LureLeft / Mathf.Max(0.1f, Cfg.VeilleurRechargeLeurre.V));
                    Bar(new Rect(panelX + pad, yy, pw, rowB), 1f - refill, Puppets.Orange); yy += rowB + gapY * 2f;
                    Text(new Rect(panelX + pad, yy, pw, s3.y), line3, small, mine.Eyes ? SoulBlue : Muted); yy += s3.y + gapY;
                    Text(new Rect(panelX + pad, yy, pw, s4.y), line4, small, Muted);
                    // The null check comes before reading B.
                    if (Cfg.VeilleurSoigneCorps != null && Cfg.VeilleurSoigneCorps.B)
                        foreach (var body in m.Bodies)
                        {
                            // Only the body whose Actor is the local player is considered.
                            if (body.Actor != me) continue;
                            Color green = new Color(0.3f, 1f, 0.45f);
                            // During a blackout this pill sits higher, clearing the repair pill
                            // placed at panelY − 56·s below.
                            var r = new Rect(w / 2f - 300f * s, panelY - (Generators.Blackout ? 104f : 56f) * s, 600f * s, 38f * s);
                            // Rebuild progress as a share of Cfg.ReanimDuree (at least 0.1).
                            float p0 = Mathf.Clamp01(body.Progress / Mathf.Max(0.1f, (float)Cfg.ReanimDuree));
                            if (body.Self)
                            {
                                Pill(r, $"Tu reconstruis ton corps : {Mathf.RoundToInt(p0 * 100f)} %  -  LA CREATURE EST PREVENUE", green);
                            }
                            else
                                Pill(r, "Ramene ce Veilleur a ton corps (vert) pour te reconstruire", Muted);
                            // Either way only the first matching body is shown; the progress bar
                            // is drawn only while rebuilding it oneself.
                            if (!body.Self) break;
                            Bar(new Rect(r.x + 24f * s, r.yMax + 4f * s, r.width - 48f * s, 6f * s), p0, green);
                            break;
                        }
                    if (Generators.Blackout && Cfg.VeilleurRepare.B)
                    {
                        Color green = new Color(0.3f, 1f, 0.45f);
                        int slow = Mathf.RoundToInt(Cfg.VeilleurRepareLenteur.V);
                        var r = new Rect(w / 2f - 300f * s, panelY - 56f * s, 600f * s, 38f * s);
                        // The repair progress shows only when the puppet is near a broken
                        // generator and not held; otherwise the hint pill.
                        if (Generators.PuppetNearBroken(mine) && !mine.Held)
                        {
                            Pill(r, $"Tu repares ({slow}x plus lent) : {Mathf.RoundToInt(Generators.Progress * 100f)} %  -  LA CREATURE EST PREVENUE", green);
                            Bar(new Rect(r.x + 24f * s, r.yMax + 4f * s, r.width - 48f * s, 6f * s), Mathf.Clamp01(Generators.Progress), green);
                        }
                        else Pill(r, "NOIR TOTAL : va au generateur vert pour aider a le reparer", Muted);
                    }
                    return true;
                case Souls.Mode.Captive:
                    float left = Puppets.CaptiveLeft(me);
                    Tint(full, vignette, new Color(0.35f, 0f, 0.02f, 0.85f));
                    // The veins overlay is added only if its texture is loaded.
                    if (veinsTex) Tint(full, veinsTex, new Color(1f, 1f, 1f, 0.35f));
                    Text(new Rect(0f, h * 0.24f, w, 46f * s), "DANS LE VENTRE DE LA CREATURE", title, Blood);
                    Text(new Rect(0f, h * 0.24f + 50f * s, w, 26f * s),
                        $"Tu vois par ses yeux... et tu es muet ({Mathf.CeilToInt(left)} s)", text, Ink);
                    return true;
            }
            // Any other mode draws nothing here.
            return false;
        }

        private static GUIStyle SmallCentered()
        {
            // The style is created once and cached; font, size and alignment are copied on every
            // call so changes to small carry over.
            if (smallCentered == null) smallCentered = new GUIStyle(small);
            smallCentered.font = small.font;
            smallCentered.fontSize = small.fontSize;
            smallCentered.alignment = TextAnchor.UpperCenter;
            return smallCentered;
        }

        private static void DrawPossessTarget(Puppets.P p, float w, float h)
        {
            var cam = Camera.main;
            // Needs a main camera, and draws only on Repaint events.
            if (!cam || Event.current.type != EventType.Repaint) return;
            var sp = cam.WorldToViewportPoint(p.Feet + Vector3.up * 0.4f);
            // A point behind the camera (z ≤ 0) gets no ring.
            if (sp.z <= 0f) return;
            // Viewport y grows upward, GUI y downward, hence the flip.
            float cx = sp.x * w, cy = (1f - sp.y) * h;
            float dist = Mathf.Max(0.5f, sp.z);
            // Radius shrinks with distance: 1 m gives 90·s, 5 m gives 18·s, clamped up to 34·s.
            float radius = Mathf.Clamp(90f * s / dist, 34f * s, 140f * s);
            // While pending, the ring is shown full.
            float progress = Souls.Pending ? 1f : Souls.HoldK;
            const int segments = 48;
            float thick = Mathf.Max(2f, Mathf.Round(3f * s));
            // 48 dots starting at the top (−π/2) and running clockwise on screen, because GUI y
            // points down.
            for (int i = 0; i < segments; i++)
            {
                float ang = -Mathf.PI / 2f + (i / (float)segments) * Mathf.PI * 2f;
                // The first round(progress × 48) dots are lit; progress 0.5 lights 24.
                bool on = i < Mathf.RoundToInt(progress * segments);
                // Lit dots move from orange toward white as progress rises and are drawn 1.4 times
                // larger.
                Color c = on ? new Color(1f, 0.75f + 0.25f * progress, 0.4f + 0.6f * progress, 1f)
                             : new Color(Puppets.Orange.r, Puppets.Orange.g, Puppets.Orange.b, 0.35f);
                float size = on ? thick * 1.4f : thick;
                GUI.color = c;
                GUI.DrawTexture(new Rect(
                    Mathf.Round(cx + Mathf.Cos(ang) * radius - size / 2f),
                    Mathf.Round(cy + Mathf.Sin(ang) * radius - size / 2f),
                    size, size), white);
            }
            GUI.color = Color.white;
            // Pending wins over progress; any hold above 0.01 switches the tag.
            string tag = Souls.Pending ? "EVEIL..." : progress > 0.01f ? "CHOIX DEFINITIF" : "VEILLEUR LIBRE";
            Vector2 tz = MeasureText(tag, small);
            Text(new Rect(cx - tz.x / 2f - 4f * s, cy + radius + 6f * s, tz.x + 8f * s, tz.y + 2f * s), tag, small,
                progress > 0.01f ? Ink : Puppets.Orange);
        }

        private static void DrawFestin(CreatureManager m, float w, float h)
        {
            float left = Puppets.FestinLeft;
            // Nothing is drawn once the festin time has run out, including the sprint pill.
            if (left <= 0f) return;
            Tint(new Rect(0f, 0f, w, h), vignette, new Color(Ice.r * 0.5f, Ice.g * 0.6f, Ice.b * 0.8f, 0.25f));
            Pill(new Rect(w / 2f - 240f * s, h * 0.17f, 480f * s, 40f * s),
                $"FESTIN D'AME : tu entends tout ({Mathf.CeilToInt(left)} s)", Ember);
            float spLeft = Puppets.FreeSprintLeft;
            if (spLeft > 0f)
            {
                // pulse swings between 0.4 and 1.0, nine radians per second, shifting the pill's
                // green and blue.
                float pulse = 0.7f + 0.3f * Mathf.Sin(Time.time * 9f);
                Pill(new Rect(w / 2f - 240f * s, h * 0.17f + 46f * s, 480f * s, 38f * s),
                    $"SPRINT GRATUIT ({Mathf.CeilToInt(spLeft)} s)",
                    new Color(1f, 0.25f * pulse + 0.1f, 0.1f * pulse));
            }
        }
    }
}
