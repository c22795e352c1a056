/*
 * Draws the creature player's heads-up display as small pixel-grid blocks scaled up on screen: a
 * stealth card, a portrait with the prey tally, ability cards, an objective plate, a lamp plate
 * and a vitals plate, plus a procedural parchment texture. Each block is painted into the single
 * shared TutoPix buffer between PixBegin and PixEnd. PixEnd uploads it into a per-block texture
 * kept in the canvases dictionary and draws it with a scanline overlay. So one block must finish
 * before the next begins. Layout methods return heights on non-Repaint events and draw only on
 * Repaint.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace NorteRix
{
    // Pixel-grid HUD for the creature: stealth meter, portrait with the prey,
    // ability cards, objective plate, lamp and vitals, all drawn through TutoPix.
    internal static partial class Hud
    {
        static void DrawStealthArcade(CreatureManager m, float w, float h, int me)
        {
            // Stealth tracking runs on every IMGUI event, but pixels are painted only on Repaint.
            StealthTrack(m, me);
            if (Event.current.type != EventType.Repaint) return;
            InitArcade();
            float t = Time.time;
            // The integer scale u keeps grid pixels square; the card sits in the top-right corner,
            // 20*s from both edges.
            int u = ArcScale(h);                       // integer
            float px = StW * u, py = 22f * u;
            Rect card = new Rect(Mathf.Round(w - px - 20f * s),
                Mathf.Round(20f * s), px, py);

            float target = Mathf.Clamp01(stealthVis);
            // Two colours are chosen separately: the frame colour follows visibility alone, with a
            // 0.33 threshold, while the ink for the label, ear and waves follows noise.
            uint col = ZoneCol(target < 0.33f ? 0 : 2);
            bool noisy = NoiseAt > 0f && t - NoiseAt < 1.2f;
            int zone = noisy || stealthNoise >= 3 ? 2 : 0;
            uint ink = ZoneCol(zone);
            // True for half of each quarter second, so attention effects pulse at 4 Hz.
            bool flash = Mathf.Repeat(t * 4f, 1f) < 0.5f;
            // Any clip left by a previous block is cleared first, then the stealth card's own
            // 22-row area is clipped and filled.
            var p = arcPix; p.NoClip();
            p.Clip(0, 0, StW, 22);
            p.Fill(0, 0, StW, 22, ArcBg, 1f);
            p.Box(0, 0, StW, 22, TutoPix.Mul(col, 0.55f));
            p.Fill(1, 1, 90, 1, TutoPix.Mul(col, 0.22f));

            string label = zone == 2 ? "BRUYANT" : "SILENCIEUX";
            p.Text(label, 4, 3, ink);

            // meter: 15 cells of 3, one pixel apart
            int lit = Mathf.Clamp(Mathf.CeilToInt(target * 15f), 1, 15);
            for (int i = 0; i < 15; i++)
            {
                // The first five cells use zone 0's colour and the remaining ten use zone 2's.
                uint c = ZoneCol(i < 5 ? 0 : 2);
                int bx = 4 + i * 4;
                if (i < lit)
                {
                    // The front cell is the last lit one and is lightened so the fill point stands
                    // out.
                    bool front = i == lit - 1;
                    p.Fill(bx, 13, 3, 5, front ? TutoPix.Mix(c, 0xE8EAF2, 0.55f) : c);
                    p.Fill(bx, 13, 3, 1, TutoPix.Mix(c, 0xFFFFFF, 0.45f));
                }
                else p.Fill(bx, 13, 3, 5, TutoPix.Mul(c, 0.20f));
            }

            // the ears: the first five cells twinkle while EarOn
            if (EarOn)
            {
                // Twinkle swings between 0 and 1; the outline box around the first five cells
                // shows only while it is above 0.35.
                float twinkle = 0.5f + 0.5f * Mathf.Sin(t * 7f);
                uint ash = ZoneCol(0);
                uint earCol = TutoPix.Mix(ash, 0xFFFFFF, 0.25f + 0.35f * twinkle);
                for (int i = 0; i < 5; i++)
                {
                    int bx = 4 + i * 4;
                    p.Fill(bx, 13, 3, 5, earCol);
                    p.Fill(bx, 13, 3, 1, 0xFFFFFF);
                }
                if (twinkle > 0.35f) p.Box(3, 12, 21, 7, TutoPix.Mix(ash, 0xFFFFFF, 0.6f));
            }
            // the needle tracks the last lit cell's centre
            int ex = 4 + (lit - 1) * 4 + 1;
            p.Put(ex, 11, 0xE8EAF2); p.Put(ex - 1, 10, 0xE8EAF2);
            p.Put(ex, 10, 0xE8EAF2); p.Put(ex + 1, 10, 0xE8EAF2);

            // the ear sprite, then a hand when silent or sound waves when noisy
            int ix = 68, iy = 11;
            // Each '#' is one ink pixel; the nine rows are drawn from four rows above iy to four
            // below.
            string[] ear = { "....#", "...##", "#####", "#####", "#####",
                             "#####", "#####", "...##", "....#" };
            for (int y = 0; y < ear.Length; y++)
                for (int x = 0; x < 5; x++)
                    if (ear[y][x] == '#') p.Put(ix + x, iy - 4 + y, ink);
            // When silent, two crossing five-pixel diagonals are drawn right of the ear instead of
            // waves.
            if (stealthNoise == 0 && !noisy)
                for (int i = 0; i < 5; i++) { p.Put(ix + 8 + i, iy - 2 + i, ink);
                                              p.Put(ix + 12 - i, iy - 2 + i, ink); }
            else
            {
                // up to three travelling waves
                int n = noisy ? 3 : stealthNoise;
                for (int k = 0; k < 3; k++)
                {
                    // Active arcs alternate between full and 0.45 strength as stealthWave
                    // advances, each 0.22 of a cycle behind the previous; inactive arcs stay at
                    // 0.15.
                    float lit2 = k < n ? (Mathf.Repeat(stealthWave - k * 0.22f, 1f) < 0.55f ? 1f : 0.45f) : 0.15f;
                    // Arc k is a vertical stroke of half-height 2+2k at x = ix+7+3k, with its end
                    // pixels set one column left to suggest a curve.
                    int rx = ix + 7 + k * 3, ry = iy, rs = 2 + k * 2;
                    for (int y = -rs + 1; y <= rs - 1; y++) p.Blend(rx, ry + y, ink, lit2);
                    p.Blend(rx - 1, ry - rs, ink, lit2); p.Blend(rx - 1, ry + rs, ink, lit2);
                }
            }
            p.NoClip();
            bool scr = m.FocusActive;
            if (scr)
            {
                // while focusing the card turns grayscale
                for (int y = 0; y < 22; y++)
                    for (int x = 0; x < StW; x++)
                    {
                        // Indexing assumes the shared buffer rows are 320 pixels wide with four
                        // bytes per pixel.
                        int i = (y * 320 + x) * 4;
                        // Luma uses the 30/59/11 weights; the result is compressed to 18 to 132
                        // (255*45/100 + 18), with blue lifted by 4 and capped at 255.
                        int lum = (p.Data[i] * 30 + p.Data[i+1] * 59 + p.Data[i+2] * 11) / 100;
                        byte g = (byte)(18 + lum * 45 / 100);
                        p.Data[i] = g;
                        p.Data[i+1] = g;
                        p.Data[i+2] = (byte)System.Math.Min(255, g + 4);
                    }
            }
            ArcUpload(arcStealthTex, StW, 22);

            // The blood-coloured backdrop extends one scale unit beyond each side of the card and
            // pulses with the same 4 Hz flash, but not while focusing.
            if (!scr && stealthRedT > 0f && flash)
            {
                GUI.color = new Color(Blood.r, Blood.g, Blood.b, 0.45f);
                GUI.DrawTexture(new Rect(card.x - u, card.y - u,
                    card.width + u * 2, card.height + u * 2), white);
            }
            GUI.color = Color.white;
            GUI.DrawTexture(card, arcStealthTex);
            // The v range of 22 lays the scanline texture across the card once per grid row.
            GUI.DrawTextureWithTexCoords(card, arcScan, new Rect(0f, 0f, 1f, 22f));
        }

        // ---- pixel-grid HUD primitives, built on TutoPix ------------------------

        static TutoPix PixBegin(int w, int h)
        {
            InitArcade();
            var p = arcPix; p.NoClip();
            p.Fill(0, 0, w, h, ArcBg);
            p.Clip(0, 0, w, h);
            // This returns the shared buffer, not a copy, so the caller must end it with PixEnd
            // before another PixBegin.
            return p;
        }

        // One texture per hud block, recreated when its size changes.
        static Rect PixEnd(string id, int w, int h, float x, float y)
        {
            arcPix.NoClip();     // the next block must not inherit this one's clip
            // A texture is rebuilt when the id is new, when it has been destroyed, or when the
            // block size has changed; the old one is destroyed first so it isn't leaked.
            if (!canvases.TryGetValue(id, out Canvas c) || !c.T ||
                c.T.width != w || c.T.height != h)
            {
                if (c != null && c.T) UnityEngine.Object.Destroy(c.T);
                c = new Canvas { T = new Texture2D(w, h, TextureFormat.RGBA32, false)
                    { name = "CreatureArc_" + id, filterMode = FilterMode.Point,
                      wrapMode = TextureWrapMode.Clamp,
                      hideFlags = HideFlags.HideAndDontSave }, B = new byte[w * h * 4] };
                canvases[id] = c;
            }
            // Uploads the shared pixels through this block's own byte buffer and texture.
            ArcUpload(c.T, c.B, w, h);
            // The position is rounded so grid pixels land on whole screen pixels; the returned
            // rect lets callers stack blocks below it.
            Rect r = new Rect(Mathf.Round(x), Mathf.Round(y),
                w * U, h * U);
            GUI.color = Color.white;
            GUI.DrawTexture(r, c.T);
            if (arcScanU)
                GUI.DrawTextureWithTexCoords(r, arcScanU, new Rect(0f, 0f, 1f, h));
            return r;
        }

        // Border plus a one-pixel inner top highlight.
        static void PixFrame(TutoPix p, int w, int h, uint c)
        {
            p.Box(0, 0, w, h, c);
            // The highlight runs inside the border along row 1, at a quarter of the border colour.
            p.Fill(1, 1, w - 2, 1, TutoPix.Mul(c, 0.25f));
        }

        static void PixIcon(TutoPix p, string[] rows, int x, int y, uint c)
        {
            // Rows may differ in length; any character other than '#' leaves the pixel untouched.
            for (int r = 0; r < rows.Length; r++)
                for (int i = 0; i < rows[r].Length; i++)
                    if (rows[r][i] == '#') p.Put(x + i, y + r, c);
        }

        // Normalised text, cut to maxChars.
        static string Fit(string t, int maxChars)
        {
            t = TutoPix.Norm(t);
            // For example, "CONCENTRATION" is 13 characters and fits exactly at maxChars 13.
            return t.Length > maxChars ? t.Substring(0, maxChars) : t;
        }

        // A gauge is a row of 3-px blocks, 1 px apart, lit up to the fill point.
        static void PixBar(TutoPix p, int x, int y, int blocks, int bh,
            float k, uint c, bool bright)
        {
            // Each block is lit by how far fill passes its index; k = 0.52 over 18 blocks gives
            // fill 9.36, so blocks 0 to 8 are full, block 9 gets a = 0.36 and the 0.4 shade, and
            // the rest are dim.
            float fill = Mathf.Clamp01(k) * blocks;
            for (int i = 0; i < blocks; i++)
            {
                // Blocks are 3 pixels wide on a 4-pixel pitch, so n blocks span 4n-1 pixels.
                int bx = x + i * 4;
                float a = Mathf.Clamp01(fill - i);
                if (a <= 0f)
                {
                    p.Fill(bx, y, 3, bh, TutoPix.Mul(c, 0.2f));
                    continue;
                }
                uint col = a >= 1f ? c : TutoPix.Mul(c, a < 0.5f ? 0.4f : 0.65f);
                if (!bright) col = TutoPix.Mul(col, 0.75f);
                p.Fill(bx, y, 3, bh, col);
                p.Fill(bx, y, 3, 1, TutoPix.Mix(col, PxWhite, 0.45f));
            }
        }

        // Flash rate for attention states.
        static bool Blink(float hz = 4f) =>
            Mathf.Repeat(Time.unscaledTime * hz, 1f) < 0.5f;

        static float DrawCreatureArcade(CreatureManager m, float w, float h)
        {
            // Non-Repaint passes get the same height the Repaint pass will produce, so layout
            // agrees across events: the top margin, the objective plate with its 8*s gap, and 46*s
            // for the end-of-game pill.
            if (Event.current.type != EventType.Repaint)
                return 22f * s + (m.Goal > 0 ? 22 * U + 8f * s : 0f)
                    + (m.Bots.Total > 0 && m.Bots.Ended ? 46f * s : 0f);

            CreaturePortrait(m, 20f * s, 20f * s);
            CreatureCards(m, w, h);

            float y = 22f * s;
            // The objective plate returns its bottom edge, so the pill is stacked below it.
            if (m.Goal > 0) y = ObjectivePlate(m, w, y, true) + 8f * s;
            if (m.Bots.Total > 0 && m.Bots.Ended)
            {
                Pill(new Rect((w - 340f * s) / 2f, y, 340f * s, 38f * s),
                    "Partie terminee  -  F11 pour rejouer", Ink);
                y += 46f * s;
            }
            return y;
        }

        static void CreaturePortrait(CreatureManager m, float x, float y)
        {
            var p = PixBegin(112, 46);
            float t = Time.unscaledTime;
            string state; uint col; bool alert = false;
            // States are checked in priority order, so blindness hides a scream, and focus
            // preparation is checked before listening; only the first three states are alert and
            // blink their text.
            if (m.Blind > 0f) { state = "AVEUGLEE"; col = 0xE8EAF2; alert = true; }
            else if (m.ScreamActive) { state = "TU HURLES !"; col = 0xFF4A5A; alert = true; }
            else if (m.FocusPreLeft > 0f) { state = "CONCENTRATION"; col = PxIce; alert = true; }
            else if (m.FocusLeft >= 0f) { state = "A L'ECOUTE"; col = PxIce; }
            else if (m.CreatureInvisible) { state = "INVISIBLE"; col = 0xB8C4DC; }
            else if (m.Exhaust > 0f) { state = "EPUISEE"; col = PxMuted; }
            else { state = "EN CHASSE"; col = 0xFF4A5A; }

            PixFrame(p, 112, 46, m.ScreamActive && Blink(4f) ? 0xFF4A5Au : PxBlood);

            // attack pose right after a strike, otherwise two idle frames
            string[] body;
            // The attack pose shows during the first 0.4 s of the cooldown; with
            // RecuperationAttaque = 1.5 it shows while AttackCd is above 1.1, assuming the
            // cooldown counts down from that value.
            if ((float)Cfg.RecuperationAttaque > 0f && m.AttackCd > (float)Cfg.RecuperationAttaque - 0.4f)
                body = TutoSprites.RobeAtk;
            else if (Mathf.Repeat(t * 1.6f, 1f) < 0.5f) body = TutoSprites.RobeA;
            else body = TutoSprites.RobeB;
            // beat steps 0, 1, 2 over each 1.2 Hz cycle, growing the glow radius from 15 to 17.
            int beat = Mathf.FloorToInt(Mathf.Repeat(t * 1.2f, 1f) * 3f);
            uint gl = m.FocusLeft >= 0f ? 0x4AA8FFu : 0xFF2A3Au;
            p.Glow(12f, 22f, 15f + beat, gl, m.CreatureInvisible ? 0.18f : 0.38f);
            p.Spr(body, 12, 39, false, 0xFF4A5A, m.CreatureInvisible ? 0.45f : 1f);

            p.Text("LA CREATURE", 27, 4, 0xFF4A5A, 1, 1f, int.MaxValue);
            p.Fill(27, 13, 80, 1, TutoPix.Mul(PxBlood, 0.5f));
            if (!alert || Blink(4f))
                p.Text(Fit(state, 13), 27, 16, col);

            // the prey: standing in colour, caught ones crossed out
            var pj = PreyList(m);
            int n = 8;
            // At most eight prey are drawn, 10 pixels apart from x = 31; a "+n" count marks any
            // overflow.
            for (int i = 0, k = Mathf.Min(pj.Count, n); i < k; i++)
            {
                int cx = 31 + i * 10, by = 43;
                if (pj[i]) p.Spr(TutoSprites.RobotA, cx, by, false, PxCyan, 1f);
                else
                {
                    p.Spr(TutoSprites.RobotA, cx, by, false, PxDim, 0.9f, 1, PxDim);
                    // The two lines form an 8 by 8 cross over the fallen robot sprite, ending 5
                    // pixels above its baseline.
                    p.Line(cx - 4, by - 13, cx + 4, by - 5, 0xFF4A5A);
                    p.Line(cx + 4, by - 13, cx - 4, by - 5, 0xFF4A5A);
                }
            }
            if (pj.Count > n)
                p.Text("+" + (pj.Count - n), 31 + n * 10 - 4, 35, PxMuted, 1, 1f, int.MaxValue, false);
            if (pj.Count == 0) p.Text("AUCUNE PROIE", 27, 34, PxMuted, 1, 1f, int.MaxValue, false);
            PixEnd("portrait", 112, 46, x, y);
        }

        // Bots when there are any, else every player but the creature; standing first.
        static List<bool> PreyList(CreatureManager m)
        {
            // The same list object is reused on every call, so callers must read it before the
            // next call.
            preyBuf.Clear();
            if (m.Bots.Total > 0)
            {
                // Bots have no identity here: the first Alive entries are marked standing, which
                // already keeps standing ones first.
                for (int i = 0; i < m.Bots.Total; i++) preyBuf.Add(i < m.Bots.Alive);
                return preyBuf;
            }
            var d = GameDirector.instance;
            if (d)
                foreach (var a in d.PlayerList)
                    if (a && Net.ActorOf(a) != m.CreatureActor) preyBuf.Add(!a.isDisabled);
            // Sorting bools in descending order puts true (standing) before false.
            preyBuf.Sort((a, b) => b.CompareTo(a));     // standing first
            return preyBuf;
        }

        static void CreatureCards(CreatureManager m, float w, float h)
        {
            var cards = new List<CardInfo>(4);
            // The cooldown is shown as recovered fraction; RecuperationAttaque 2 with AttackCd 0.5
            // gives 0.75, and a zero or negative setting counts as full.
            float cdFill = (float)Cfg.RecuperationAttaque > 0f ? 1f - Mathf.Clamp01(m.AttackCd / (float)Cfg.RecuperationAttaque) : 1f;
            bool exhausted = m.Exhaust > 0f;
            cards.Add(new CardInfo { Name = "GRIFFES", Icon = IcoClaw, Accent = 0xFF4A5A,
                Fill = cdFill, Disabled = exhausted,
                Ready = m.AttackCd <= 0f && !exhausted,
                Status = exhausted ? "EPUISEE" : m.AttackCd > 0f ? string.Format("{0:0.0} S", m.AttackCd) : "CLIC GAUCHE",
                StatusCol = exhausted ? PxMuted : m.AttackCd > 0f ? 0xFF4A5A : PxMuted });

            // The gauge stays full unless fatigue is enabled and a positive maximum exists.
            float stamFill = m.StaminaMax > 0f && Cfg.FatigueActive.B ? Mathf.Clamp01(m.Stamina / m.StaminaMax) : 1f;
            // A free sprint outranks exhaustion in the name, accent, status and disabled state.
            cards.Add(new CardInfo { Name = Puppets.FreeSprintLeft > 0f ? "GRATUIT" : exhausted ? "EPUISEE" : "TRAQUE",
                Icon = IcoRun, Accent = Puppets.FreeSprintLeft > 0f ? 0xFF4A5A : exhausted ? PxMuted : 0xFFA63D,
                Fill = stamFill,
                Ready = Puppets.FreeSprintLeft > 0f || (!exhausted && stamFill >= 0.999f),
                Disabled = exhausted && Puppets.FreeSprintLeft <= 0f,
                Status = Puppets.FreeSprintLeft > 0f ? string.Format("{0} S", Mathf.CeilToInt(Puppets.FreeSprintLeft))
                    : exhausted ? "REPOS..." : "SPRINT",
                StatusCol = Puppets.FreeSprintLeft > 0f ? 0xFF4A5A : exhausted ? 0xFFA63D : PxMuted,
                BlinkStatus = exhausted || Puppets.FreeSprintLeft > 0f });

            if (Cfg.ConcActive.B)
            {
                // A non-negative FocusLeft means listening is running, so the card shows the
                // remaining duration instead of the recharge.
                if (m.FocusLeft >= 0f)
                    cards.Add(new CardInfo { Name = "ECOUTE", Icon = IcoEar, Accent = PxIce, Ready = true,
                        Fill = (float)Cfg.ConcDureeMax > 0f ? Mathf.Clamp01(m.FocusLeft / (float)Cfg.ConcDureeMax) : 0f,
                        Status = m.FocusPreLeft > 0f ? Mathf.CeilToInt(m.FocusPreLeft) + " S" : "REPEREE !",
                        StatusCol = PxIce, BlinkStatus = true });
                else
                {
                    float f = m.FocusCd <= 0f ? 1f : (float)Cfg.ConcRecharge > 0f ? 1f - Mathf.Clamp01(m.FocusCd / (float)Cfg.ConcRecharge) : 1f;
                    cards.Add(new CardInfo { Name = "ECOUTE", Icon = IcoEar, Accent = PxIce, Fill = f,
                        Ready = m.FocusCd <= 0f,
                        Status = m.FocusCd > 0f ? string.Format("{0} S", Mathf.CeilToInt(m.FocusCd)) : "CLIC DROIT",
                        StatusCol = m.FocusCd > 0f ? PxIce : PxMuted });
                }
            }

            // The generator card picks the first match among watcher alert, blackout, lock
            // countdown and idle.
            if (Generators.Enabled && Generators.Pos.Count > 0)
            {
                if (Generators.VeilleurAlert)
                    cards.Add(new CardInfo { Name = "NOIR !", Icon = IcoBolt, Accent = 0xFFA63D, Ready = true,
                        Fill = 1f - Generators.Progress, Status = "VEILLEUR !", StatusCol = 0xFFA63D });
                else if (Generators.Blackout)
                    cards.Add(new CardInfo { Name = "NOIR !", Icon = IcoBolt, Accent = 0x5DFF8A, Ready = true,
                        Fill = 1f - Generators.Progress, Status = string.Format("REPAR {0}%", Mathf.RoundToInt(Generators.Progress * 100f)), StatusCol = 0x5DFF8A });
                else if (Generators.LockNow > 0f)
                    cards.Add(new CardInfo { Name = "OBSCURITE", Icon = IcoBolt, Accent = 0xFFA63D,
                        Fill = 1f - Mathf.Clamp01(Generators.LockNow / Mathf.Max(1f, (float)Cfg.GenDelai)),
                        Status = string.Format("BLOQUE {0}S", Mathf.CeilToInt(Generators.LockNow)), StatusCol = 0xFFA63D });
                else
                    cards.Add(new CardInfo { Name = "OBSCURITE", Icon = IcoBolt, Accent = 0xFFA63D, Fill = 1f,
                        Ready = true, Status = "GENERATEUR", StatusCol = PxMuted });
            }

            // Centred as a group, 5px gap between cards.
            int n = cards.Count;
            // Width is counted in grid pixels and then scaled: four cards give 4*80 + 3*5 = 335
            // grid pixels, centred on the screen.
            float total = (n * 80 + (n - 1) * 5) * U;
            float x0 = Mathf.Round(w / 2f - total / 2f),
                y0 = Mathf.Round(h - 30 * U - 26f * s);
            float now = Time.unscaledTime;
            for (int i = 0; i < n; i++)
            {
                var c = cards[i];
                // Readiness history is kept per slot index, not per card; a false-to-true change
                // starts a 0.3 s white frame.
                if (c.Ready && !cardWasReady[i]) cardReadyAt[i] = now;
                cardWasReady[i] = c.Ready;
                bool flick = now - cardReadyAt[i] < 0.3f;
                var p = PixBegin(80, 30);
                uint acc = c.Disabled ? PxMuted : c.Accent;
                if (c.Ready) p.Fill(1, 1, 78, 28, TutoPix.Mul(acc, 0.10f));
                PixFrame(p, 80, 30, flick ? 0xFFFFFF
                    : c.Ready ? acc : TutoPix.Mul(acc, 0.4f));
                // icon in the left margin, name and status beside it,
                // the block gauge across the bottom
                PixIcon(p, c.Icon, 4, 4, c.Ready ? acc : TutoPix.Mul(acc, 0.5f));
                p.Text(Fit(c.Name, 9), 18, 5, c.Ready ? 0xE8EAF2 : PxMuted);
                // counting statuses blink
                if (!c.BlinkStatus || Blink(3f))
                    p.Text(Fit(c.Status, 11), 5, 15, c.StatusCol);
                PixBar(p, 5, 24, FontCols, 3, c.Fill, acc, c.Ready);
                // Each slot keeps its own texture under "card" plus its index, on an 85-grid-pixel
                // pitch.
                PixEnd("card" + i, 80, 30, x0 + i * 85 * U, y0);
            }
        }

        // Delivered count against the goal, centred under the top edge.
        static float ObjectivePlate(CreatureManager m, float w, float y, bool creature)
        {
            // The returned height matches the 22-grid-pixel plate that PixEnd would draw.
            if (Event.current.type != EventType.Repaint)
                return y + 22 * U;
            // Deliveries beyond the goal are capped so the count and bar never pass it.
            int got = Mathf.Min(m.Delivered, m.Goal);
            var p = PixBegin(ObjPlateW, 22);
            uint acc = creature ? 0xFF4A5Au : 0x5DFF8Au;
            PixFrame(p, ObjPlateW, 22, creature ? PxBlood : 0x3FB86Au);
            string title = creature ? "ILS ONT SAUVE"
                : (Cfg.OrbesActives.B ? Dolls.Enabled ? "POUPEES" : "ORBES SAUVEES"
                : "BUTIN SAUVE");
            p.Text(title, 4, 4, 0xE8EAF2);
            string count = string.Format("{0:00}/{1:00}", got, m.Goal);
            // Within two of the goal the creature's count blinks red; with goal 10, 8 delivered
            // already triggers it.
            bool done = creature && got >= m.Goal - 2;    // almost saved
            if (!done || Blink(2.5f))
                p.Text(count, ObjPlateW - 4 - TutoPix.TextW(count), 4,
                    done ? 0xFF4A5A : acc, 1, 1f, int.MaxValue, true);

            // With a 4-pixel block pitch, bw/4 blocks fill the plate width inside a 4-pixel
            // margin.
            int bw = ObjPlateW - 8;
            PixBar(p, 4, 15, bw / 4, 4,
                m.Goal > 0 ? (float)got / m.Goal : 0f, acc, true);
            return PixEnd(creature ? "objC" : "objE", ObjPlateW, 22,
                (w - ObjPlateW * U) / 2f, y).yMax;
        }

        // Lamp state as a glyph with its name and key.
        static void LampPlate(float w, float h, bool off)
        {
            if (Event.current.type != EventType.Repaint) return;
            // Seconds since the last lamp change, measured on scaled time.
            float i = Time.time - Lamp.ChangedAt;
            var p = PixBegin(StW, 24);
            uint acc = 0xFFDC73;
            // the frame flashes white for 0.3 s after a change
            PixFrame(p, StW, 24, i < 0.3f ? 0xFFFFFFu
                : off ? PxDim : TutoPix.Mul(acc, 0.8f));
            uint glyph = off ? PxMuted : acc;
            // The two fills make the lamp body: a 7 by 3 bar joined to a taller 3 by 7 head.
            p.Fill(4, 11, 7, 3, glyph);
            p.Fill(11, 9, 3, 7, glyph);
            if (off)
                p.Line(4, 17, 14, 7, 0xFF4A5A);             // struck through
            else
            {
                // On, three short rays fan out from the head, and their tip pixels toggle at 2 Hz.
                bool flicker = Mathf.Repeat(Time.unscaledTime * 2f, 1f) < 0.5f;
                p.Line(15, 10, 17, 8, acc);
                p.Line(15, 12, 18, 12, acc);
                p.Line(15, 14, 17, 16, acc);
                if (flicker) { p.Put(18, 7, acc); p.Put(19, 12, acc); p.Put(18, 17, acc); }
            }
            string name = off ? "LAMPE OFF" : "LAMPE ON";
            p.Text(name, 24, 4, off ? 0xE8EAF2 : acc, 1, 1f, int.MaxValue);
            p.Text("CLIC DROIT",
                24, 13, PxMuted, 1, 1f, int.MaxValue, true);
            // Anchored to the bottom-right corner, 24*s in from the side and 64*s above the
            // bottom.
            PixEnd("lamp", StW, 24, w - StW * U - 24f * s, h - 24 * U - 64f * s);
        }

        // Health and energy, with a red flash and a jitter on damage.
        static void VitalsPlate(float x, float y)
        {
            var ins = PlayerAvatar.instance;
            var ctrl = PlayerController.instance;
            // Nothing is drawn or tracked until the avatar, its health component and the
            // controller all exist.
            if (!ins || !ins.playerHealth || !ctrl) return;
            int hp = ins.playerHealth.health;
            int max = Mathf.Max(1, ins.playerHealth.maxHealth);
            float now = Time.unscaledTime;
            // Health changes are detected on every event, before the Repaint check, so no change
            // is missed; a negative vitPrevHp skips the first sample.
            if (vitPrevHp >= 0 && hp < vitPrevHp) vitHurtAt = now;
            if (vitPrevHp >= 0 && hp > vitPrevHp) vitHealAt = now;
            vitPrevHp = hp;
            if (Event.current.type != EventType.Repaint)
            {
                // On other events the frame is marked only once a rect has been drawn before.
                if (VitalsRect.width > 0f) VitalsFrame = Time.frameCount;
                return;
            }

            var p = PixBegin(112, 26);
            bool flash = now - vitHurtAt < 0.35f;
            bool heal = now - vitHealAt < 0.5f;
            PixFrame(p, 112, 26,
                flash ? 0xFF4A5Au : heal ? 0x5DFF8Au : 0x3A8FA8u);
            if (flash)
                p.Fill(1, 1, 110, 24, TutoPix.Mul(0xFF4A5A, 0.18f));

            // max is at least 1, so the ratio is defined; above 0.5 is one colour, above 0.25
            // another, and 0.25 or below counts as dying.
            float hp01 = (float)hp / max;
            uint health = hp01 > 0.5f ? 0x5DFF8Au : hp01 > 0.25f ? 0xFFA63Du : 0xFF4A5Au;
            bool dying = hp01 <= 0.25f;
            // While hurt, the health bar jitters one pixel left and right at 30 Hz.
            int shake = flash ? (Mathf.Repeat(now * 30f, 1f) < 0.5f ? -1 : 1) : 0;
            PixIcon(p, IcoHeart, 4, 4, dying && !Blink(3f) ? TutoPix.Mul(0xFF4A5A, 0.5f) : 0xFF4A5Au);
            // Eighteen blocks span 71 pixels from x = 14, leaving room for the number
            // right-aligned to x = 108.
            PixBar(p, 14 + shake, 4, 18, 5, hp01, health, true);
            string hn = hp.ToString();
            p.Text(hn, 108 - TutoPix.TextW(hn), 3, dying && Blink(3f) ? 0xFF4A5Au : 0xE8EAF2u, 1, 1f, int.MaxValue);

            float en = ctrl.EnergyStart > 0 ? Mathf.Clamp01(ctrl.EnergyCurrent / ctrl.EnergyStart) : 0f;
            bool low = en < 0.2f;
            // Resting overrides the low-energy colour; low means below a fifth of the starting
            // energy.
            uint bolt = Small.Resting ? 0x8DFFB4u : low ? 0xFFA63Du : 0xFFD84Au;
            PixIcon(p, IcoEnergy, 5, 14,
                low && !Small.Resting && !Blink(3f) ? TutoPix.Mul(bolt, 0.5f) : bolt);
            PixBar(p, 14, 15, 18, 5, en, bolt, true);
            // The displayed energy is rounded up and never negative.
            string en2 = Mathf.CeilToInt(Mathf.Max(0f, ctrl.EnergyCurrent)).ToString();
            p.Text(en2, 108 - TutoPix.TextW(en2), 14, Small.Resting ? bolt : low ? 0xFFA63Du : 0xE8EAF2u);
            VitalsRect = PixEnd("vitals", 112, 26, x, y);
            // The frame number records that the vitals rect is current for this frame.
            VitalsFrame = Time.frameCount;      // this frame's layout reads the draw
        }

        // Procedural parchment page: two noise octaves between tan and cream,
        // dark blotches, shaded edges toward the spine, and a seal on the right page.
        static Texture2D Parchment(int seed, bool left)
        {
            const int W = 256, H = 340;
            var pixels = new Color[W * H];
            // The same seed always gives the same page; the offsets shift the noise between 0 and
            // 50.
            var rng = new System.Random(seed);
            float ox = (float)rng.NextDouble() * 50f;
            float oy = (float)rng.NextDouble() * 50f;
            for (int row = 0; row < H; row++)
                for (int col = 0; col < W; col++)
                {
                    float u = col / 256f, v = row / 340f;
                    // Grain mixes a coarse octave (weight 0.6) with a fine one (0.4), and that mix
                    // interpolates between the tan and cream colours.
                    float grain = Mathf.PerlinNoise(u * 6f + ox, v * 6f + oy) * 0.6f
                        + Mathf.PerlinNoise(u * 25f + ox, v * 25f) * 0.4f;
                    Color c = Color.Lerp(new Color(0.7f, 0.6f, 0.42f), new Color(0.9f, 0.83f, 0.66f), grain);
                    float blot = Mathf.PerlinNoise(u * 3f + 11f + ox, v * 3f + oy);
                    // Blotches darken only where the noise is above 0.66; at noise 1 the factor is
                    // 1 - 0.34*1.2, about 0.59.
                    if (blot > 0.66f) c *= 1f - (blot - 0.66f) * 1.2f;
                    float edge = Mathf.Min(Mathf.Min(u, 1f - u), Mathf.Min(v, 1f - v));
                    float side = left ? 1f - u : u;
                    // Borders darken to 0.55 within 1/14 of any edge; a second factor darkens to
                    // 0.72 within a sixth of the width, at u = 0 on the left page and u = 1 on the
                    // right.
                    c *= Mathf.Lerp(0.55f, 1f, Mathf.Clamp01(edge * 14f))
                        * Mathf.Lerp(0.72f, 1f, Mathf.Clamp01((1f - side) * 6f));
                    if (!left)
                    {
                        float dx = u - 0.78f, dy = v - 0.12f;
                        // Weighting dy by 1.6 makes the seal an ellipse shorter than it is wide,
                        // and the noise term roughens its edge by up to 0.025.
                        float d = Mathf.Sqrt(dx * dx + dy * dy * 1.6f)
                            + (Mathf.PerlinNoise(u * 30f, v * 30f) - 0.5f) * 0.05f;
                        if (d < 0.07f)
                            c = Color.Lerp(c, new Color(0.35f, 0.06f, 0.04f), Mathf.Clamp01((0.07f - d) * 40f) * 0.7f);
                    }
                    // The colour multiplications also scaled alpha, so it is reset to opaque.
                    c.a = 1f;
                    pixels[row * W + col] = c;
                }
            var tex = new Texture2D(W, H, TextureFormat.RGBA32, true) { hideFlags = HideFlags.HideAndDontSave };
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.SetPixels(pixels);
            // Mipmaps are rebuilt, and the CPU copy is released, so the texture can't be read or
            // edited afterwards; the caller owns it and must destroy it.
            tex.Apply(true, true);
            return tex;
        }
    }
}
