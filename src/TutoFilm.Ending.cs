/*
 * Builds timed scenes for a tutorial film. BuildDollChapters registers four chapters through Add,
 * and BuildEnding registers one ending scene. Each scene is a title, a caption, a length in
 * seconds and a lambda that redraws everything from c.T and schedules its sounds at fixed times
 * with c.Snd. BuildEnding hands off to BuildRitualEnding when Gore.RitualWin is set. Otherwise its
 * scene length comes from the throw schedule in ThrowAt, FlyTime and the dance constants. The
 * static helpers share ThrowEvery, FlyTime, HoldTime and AgonyTime, so heap counts, held dolls,
 * flights, landings, buttons and sounds all line up on the same timeline.
 */
using System;

namespace NorteRix
{
    internal sealed partial class TutoFilm
    {
        /// <summary>
        /// Returns the vals entry for key, or def when the key is absent; a present entry is
        /// returned as stored. For example, V("PtsEntiere", "2") gives "2" only when vals lacks
        /// PtsEntiere, so captions show a fallback score.
        /// </summary>
        string V(string key, string def)
        {
            if (!vals.TryGetValue(key, out string v)) return def;
            return v;
        }

        /// <summary>
        /// Registers the doll chapters in the order they play. Each lambda is called with c and
        /// rebuilds the whole frame from c.T, so drawing order inside a lambda decides what
        /// overlaps what.
        /// </summary>
        void BuildDollChapters() {
        // =========================================================
        Add("L'OBJECTIF",
            "BRULEZ LES *POUPEES* SUR LE *BUCHER* : ^ENTIERE {PtsEntiere} PTS^, ~UN MEMBRE ARRACHE {PtsAbimee} PT~, DEMEMBREE 0. ATTEIGNEZ L'OBJECTIF EN HAUT.", 7f,
            c => {
                Room(c);
                CeilLight(c, 60); CeilLight(c, 160); CeilLight(c, 260);
                Extractor(c, 282, c.T >= AgonyTime ? "2/9" : "0/9");
                // The teal doll sways 10 around x = 170. Cos is the sign of the sway's slope, so
                // the facing flag is true exactly while the doll moves toward smaller x.
                float baseX = 170f + (float)Math.Sin(c.T * 0.8f) * 10f;
                Doll(c, baseX, FY, 0, 1, Math.Cos(c.T * 0.8f) < 0, 1f, DressTeal);
                float gx = c.T < 1f ? L(30f, RingR, P(c.T, 0, 1f))
                          : L(RingR, 258f, P(c.T, 1f, 4f));
                // Four stages for the red doll: pose 0 at x = 72 before 1 s, carried at gx + 9, y
                // 101 until 4 s, a 0.3 s drop toward 282,106, then pose 5 at 282,112.
                if (c.T < 1f) Doll(c, 72, FY, 0, 0, true, 1f, DressRed);
                else if (c.T < 4f) Doll(c, gx + 9, 101, 0, 4, false, 1f, DressRed);
                else if (c.T < 4.3f) Doll(c, L(gx + 9, 282, P(c.T, 4f, 4.3f)), L(101, 106, P(c.T, 4f, 4.3f)), 0, 4, false, 1f, DressRed);
                else Doll(c, 282, 112, 0, 5, false, 1f, DressRed);
                Robot(c, gx, Cyan, c.T < 1f ? 1 : c.T < 4f ? 4 : 0, false);
                // The first label shows only during the first two seconds, while the robot is
                // still walking to the doll.
                if (c.T < 2f) c.P.Label("ENTIERE : " + V("PtsEntiere", "2") + " PTS", 72, 96, c.Acc);
                if (c.T > AgonyTime && c.T < 5.4f)
                    c.P.TextC("+" + V("PtsEntiere", "2"), 282, (int)L(70, 56, P(c.T, AgonyTime, 5.4f)), Lime, 2, 1f, false);
                // baseX is reused so this label follows the swaying teal doll.
                if (c.T > 5.2f) c.P.Label("UN MEMBRE EN MOINS : " + V("PtsAbimee", "1") + " PT", (int)baseX, 92, Orange);
                c.Snd(1f, "blip"); c.Snd(AgonyTime, "coin");
            });

        // =========================================================
        Add("ATTRAPE-LES !",
            "ELLES ~FUIENT~ QUAND ELLES TE VOIENT. ^ESSOUFFLEE, UNE POUPEE S'ASSOIT^ : C'EST LE MOMENT !", 9f,
            c => {
                Room(c);
                CeilLight(c, 80); CeilLight(c, 200); CeilLight(c, 300);
                // Three stages for the fleeing doll: 150 to 165 before 1.2 s, then 165 to 245 with
                // Ease until AgonyTime, then fixed at 245. Pose goes 1, 2, 3 on the same
                // boundaries, and 3 is the seated state the caption describes.
                float x = c.T < 1.2f ? L(150, 165, P(c.T, 0, 1.2f))
                     : c.T < AgonyTime ? L(165, 245, Ease(P(c.T, 1.2f, AgonyTime))) : 245f;
                int pose = c.T < 1.2f ? 1 : c.T < AgonyTime ? 2 : 3;
                // The robot trails the doll: it reaches 190 at AgonyTime, then closes to 234 by
                // 5.6 s. That is 11 short of 245, so gx + 9 lands near the doll.
                float gx = c.T < 1.2f ? L(-10, 70, P(c.T, 0, 1.2f))
                         : c.T < AgonyTime ? L(70, 190, P(c.T, 1.2f, AgonyTime))
                         : L(190, 234, P(c.T, AgonyTime, 5.6f));
                // The grab waits until 5.8 s, leaving 0.2 s with the robot at pose 0 before the
                // doll switches to the carried position gx + 9, y 101 used in the other chapters.
                bool grabbed = c.T >= 5.8f;
                if (!grabbed) Doll(c, x, FY, 0, pose, false, 1f, DressTeal); else Doll(c, gx + 9, 101, 0, 4, false, 1f, DressTeal);
                Robot(c, gx, Cyan, grabbed ? 3 : c.T < 5.6f ? 1 : 0, false);
                // Blink(c.T, 8f) gates the "!" for one second after the doll starts fleeing.
                if (c.T > 1.2f && c.T < 2.2f && Blink(c.T, 8f)) c.P.TextC("!", (int)x, 92, Red);
                if (c.T > 1.3f && c.T < 4.1f) c.P.Label("ELLE FUIT !", (int)x, 84, Orange);
                if (c.T > 4.3f && c.T < 5.8f) c.P.Label("ESSOUFFLEE !", 245, 88, Lime);
                if (grabbed) { c.P.Label("ATTRAPEE !", (int)gx + 4, 80, Lime); Sparkles(c, gx + 9, 102, c.T - 5.8f, 0.9f); }
                // a second doll slips by, untouched
                float d2 = L(300, 340, P(c.T, 1.4f, 3.4f));
                if (c.T < 3.4f) Doll(c, d2, FY, 0, c.T > 1.4f ? 2 : 0, false, 0.85f, DressMustard);
                c.Snd(1.2f, "blip"); c.Snd(AgonyTime, "squeak"); c.Snd(5.8f, "coin");
            });

        // =========================================================
        Add("ELLE COUINE",
            "PORTEE, ELLE ~COUINE~ : LA CREATURE VOIT SON ~AURA ORANGE~. NOIE-LA DANS L'~EAU BENITE~ (TIENS BON), PUIS AU ^BUCHER^.", 8.5f,
            c => {
                Room(c);
                CeilLight(c, 90); CeilLight(c, 270);
                c.P.Fill(218, FY, 102, 2, Lime, 0.18f);  // water hall
                // drownDone at 6.6 s overrides every other doll state below and switches the
                // counter from "4/9" to "6/9".
                bool drownDone = c.T >= 6.6f;
                Extractor(c, 284, drownDone ? "6/9" : "4/9");
                Crosses(c, 212);
                // bucket of holy water at the pool
                c.P.Fill(226, 104, 22, 10, 0x8C8A86u); c.P.Fill(228, 104, 18, 3, 0x4AA8FFu, 0.9f);
                c.P.Fill(234, 113, 6, 1, 0x8C8A86u);   // handle
                // Three stages for the robot: 40 to 214 over 0.2..3.6 s, a hold at 214 during the
                // drowning, then 214 to 266 over 5.6..6.4 s.
                float x = c.T < 3.6f ? L(40f, 214f, P(c.T, 0.2f, 3.6f))
                                     : c.T < 5.6f ? 214f : L(214f, 266f, P(c.T, 5.6f, 6.4f));
                bool drown = c.T >= 3.6f && c.T < 5.6f;
                bool burn = c.T >= 5.6f;
                // drownDone is tested first, so from 6.6 s the doll sits at 284,112 regardless of
                // drown or burn. Before that the drown branch shows the doll bobbing in the
                // bucket, where sin(c.T*20)*1.2 shakes it by up to 1.2.
                if (drownDone) Doll(c, 284, 112, 0, 5, false, 1f, 0x8A8A8Au);
                else if (drown) { Doll(c, 237, 105 + (float)Math.Sin(c.T * 20f) * 1.2f, 0, 4, false, 1f, DressRed); if ((int)(c.T * 4) % 2 == 0) Rings(c, 237, 105, (c.T * 2f) % 1f, 0x4AA8FFu, 0.6f); c.P.Label("TIENS BON...", 237, 80, 0x4AA8FFu); }
                else Doll(c, x + 9, 101, 0, 4, false, 1f, burn ? 0x8A8A8Au : DressRed);
                Robot(c, x, Cyan, drownDone ? 0 : drown ? 3 : 4, false);
                if (burn && !drownDone) c.P.Label("SANS AME", (int)x + 9, 84, Grey);
                // One burst per squeak time, each lasting one second. cx is computed from td with
                // the same expression as x's first stage, so the rings stay where the doll was at
                // the squeak even as the robot keeps walking. The glow fades from 0.6 to 0 over
                // that second.
                foreach (float td in new[] { 0.6f, ThrowEvery, 3.0f })
                    if (c.T >= td && c.T <= td + 1f)
                    {
                        float cx = L(40, 214f, P(td, 0.2f, 3.6f)) + 9f;
                        Rings(c, cx, 106, c.T - td, Orange, 0.8f);
                        c.P.Glow(cx, 106, 14, Orange, 0.6f * (1f - (c.T - td)));
                        if (c.T < td + 0.8f) c.P.Label("COUIC !", (int)cx, 82, 0xFF9AB0u);
                    }
                // The robed figure advances from 16 to 70 during 0.8..3.6 s, the same span as the
                // squeaks, and its "?" blinks only then.
                float gx = L(16, 70, P(c.T, 0.8f, 3.6f));
                Robe(c, gx, c.T > 0.8f && c.T < 3.6f ? 1 : 0, false, 1f, 1, null, true);
                if (c.T > 0.7f && c.T < 3.6f && Blink(c.T, 2f)) c.P.TextC("?", (int)gx, 70, Red);
                if (drownDone)
                {
                    c.P.Glow(284, 106, 16 + 3 * (float)Math.Sin(c.T * 9f), Orange, 0.7f);
                    c.P.Label("AU BUCHER !", 284, 62, Lime);
                    Sparkles(c, 284, 106, c.T - 6.6f, 0.9f);
                }
                // The points text rises from 74 to 64 over the 1.2 s after the drowning ends.
                if (c.T > 6.6f && c.T < 7.8f)
                    c.P.TextC("+" + V("PtsEntiere", "2"), 284, (int)L(74, 64, P(c.T, 6.6f, 7.8f)), Lime, 2, 1f, false);
                c.Snd(0.6f, "squeak"); c.Snd(ThrowEvery, "squeak"); c.Snd(3.0f, "squeak"); c.Snd(6.6f, "coin");
            });

        // =========================================================
        Add("UNE SUR DEUX",
            "^UNE POUPEE SUR DEUX^ EST POSSEDEE. NOYEE, SON AME ~PREND TON CORPS~ ET T'EMMENE VERS LA CREATURE. UN ALLIE AVEC UN *CRUCIFIX* EN MAIN TE LIBERE.", 9f,
            c => {
                Room(c);
                CeilLight(c, 90); CeilLight(c, 250);
                c.P.Fill(232, 104, 22, 10, 0x8C8A86u); c.P.Fill(234, 104, 18, 3, 0x4AA8FFu, 0.9f); c.P.Fill(240, 113, 6, 1, 0x8C8A86u);
                Robe(c, 34, 0, false, 1f, 1, null, true);
                // carryT covers 2.6..3.2 s, the moment the possessed robot is lifted. It is 0
                // before and 1 after.
                float carryT = P(c.T, 2.6f, 3.2f);
                float x = c.T < 2.6f ? 256f : L(256f, 70f, P(c.T, 3.2f, 7.4f));
                bool ally = c.T >= 6.6f;
                if (ally) x = L(256f, 70f, P(6.6f, 3.2f, 7.4f));
                // pose carries a y value passed as Robot's last argument. It is FY once freed.
                // Otherwise it is lowered by up to 3 with carryT, with a sin wobble of 1 added
                // only after Bow.
                int pose = ally ? FY : FY - (int)(3f * carryT + (float)Math.Sin(c.T * 6f) * (c.T > Bow ? 1 : 0));
                // Before 2.5 s the doll struggles in the bucket with the "5 S..." label.
                // Afterwards draw runs 0..1 over 2.5..5.0 s, sinking the doll by up to 6 and
                // taking its sixth argument from 1 to 0, and it is not drawn once draw reaches 1.
                if (c.T < 2.5f) { Doll(c, 243, 105 + (int)(Math.Sin(c.T * 20f) * 1.2), 0, 4, false, 1f, DressRed); if ((int)(c.T * 4) % 2 == 0) Rings(c, 243, 105, (c.T * 2f) % 1f, 0x4AA8FFu, 0.6f); c.P.Label("5 S...", 243, 80, 0x4AA8FFu); }
                else { float draw = P(c.T, 2.5f, 5.0f); if (draw < 1) Doll(c, 243, 105 + (int)(draw * 6), 0, 5, false, 1f - draw, 0x6A6A5Au); }
                // Between 2.4 s and Bow a glow travels from the bucket (243) to the robot at x,
                // along an arc that peaks 18 above its path halfway through, where sin(pp*3.14) is
                // highest.
                if (c.T > 2.4f && c.T < Bow) { float pp = P(c.T, 2.4f, 3.2f); float ix = L(243, x, pp), iy = L(102, 100, pp) - (float)Math.Sin(pp * 3.14f) * 18f; c.P.Glow(ix, iy, 7, 0x8A6CFFu, 0.9f); c.P.Label("POSSEDEE !", 243, 70, 0x8A6CFFu); }
                if (c.T > Bow && !ally) { c.P.Glow(x, 104, 14, 0x8A6CFFu, 0.45f + 0.15f * (float)Math.Sin(c.T * 7f)); c.P.Label("EMMENE...", (int)x, 80, 0x8A6CFFu); }
                // The robot shows pose 3 while the doll drowns, then 0. Its flag turns on after
                // Bow, the same time as the "EMMENE..." glow.
                Robot(c, x, Cyan, c.T < 2.5f ? 3 : 0, c.T > Bow, 1f, pose);
                if (c.T > 3.6f)
                {
                    // The yellow helper appears at 3.6 s, walks from 300 to x + 16 by 6.6 s, then
                    // stays 16 to the right of the frozen x.
                    float hx = c.T < 6.6f ? L(300f, x + 16f, P(c.T, 3.6f, 6.6f)) : x + 16f;
                    Robot(c, hx, Yellow, c.T < 6.6f ? 2 : 0, true, 1f, FY);
                    // The crucifix is two fills, a 2x9 upright and a 6x2 crossbar, placed 7 left
                    // of the helper with a glow around it.
                    int bx = (int)hx - 7, by = 92;
                    c.P.Fill(bx, by, 2, 9, 0xFFD27Au); c.P.Fill(bx - 2, by + 2, 6, 2, 0xFFD27Au);
                    c.P.Glow(bx + 1, by + 4, 8, 0xFFD27Au, 0.55f);
                    if (c.T < 5.4f) c.P.Label("CRUCIFIX", (int)hx, 78, 0xFFD27Au);
                }
                if (ally)
                {
                    // frth runs 0..1 over 6.6..7.6 s. The release flash shrinks from radius 36 to
                    // 6 and its strength drops from 1 to 0.
                    float frth = P(c.T, 6.6f, 7.6f);
                    c.P.Glow(x, 104, 30 * (1f - frth) + 6, 0xFFF4D8u, 1 - frth);
                    c.P.Label("LIBERE !", (int)x, 74, Lime);
                }
                c.Snd(2.4f, "squeak"); c.Snd(6.6f, "coin");
            }, "hantise");
        }

        // last capture lands here, right after the final throw
        static float LastLand => ThrowAt(6) + FlyTime;
        /// <summary>
        /// LastLand is 2.1 + 6*ThrowEvery + FlyTime, when the seventh doll lands. The dance
        /// continues 6.5 s past it before the dancers walk off.
        /// </summary>
        static float DanceEnd => LastLand + 6.5f;

        /// <summary>
        /// With RitualWin set, only BuildRitualEnding runs. Otherwise the scene lasts DanceEnd +
        /// 3.2, which leaves 3.2 s for the walk-off after the dance stops.
        /// </summary>
        void BuildEnding()
        {        if(Gore.RitualWin){ BuildRitualEnding(); return; }
// =========================================================
        Add(
            "BON TRAVAIL",
            Gore.EndingCaption(),
            DanceEnd + 3.2f,
            c => {
                FireRoom(c, 1f, 160);
                // The heap starts with seven dolls and loses one each time a throw's hold window
                // opens at ThrowAt(k) - HoldTime. This is the same moment Holding starts returning
                // k, so a doll leaves the heap as soon as a dancer raises it.
                int laid = 7;
                for (int k = 0; k < 7; k++) { if (c.T >= ThrowAt(k) - HoldTime) laid--; }
                Heap(c, 34, laid);
                Pyre2D(c, 160, 1f);
                // buttons landing on the burnt dolls (the last one places its own)
                for (int k = 0; k < 6; k++) { float ly = ThrowAt(k) + FlyTime + AgonyTime; if (c.T >= ly) Button(c, LandX(k) + 2, 93, 0); }
                // the circle: dancers behind the pyre first, then the ones in front
                bool finished = c.T >= DanceEnd;
                if (!finished)
                {
                    // Layer 0 draws the dancers whose sin(angle) is negative, and layer 1 first
                    // redraws the pyre's front with frontOnly, then draws the rest. The pyre thus
                    // covers the back half of the circle. Back dancers are darkened to 0.55 and
                    // drawn at y 110 instead of FY.
                    for (int layer = 0; layer < 2; layer++)
                    {
                        if (layer == 1) Pyre2D(c, 160, 1f, true);
                        for (int i = 0; i < 4; i++)
                        {
                            // The four dancers are a quarter turn apart, and DancerAngle advances
                            // them all at RingSpeed.
                            float a = DancerAngle(c.T, i);
                            bool back = Math.Sin(a) < 0;
                            if (back != (layer == 0)) continue;
                            float sx = 160f + (float)Math.Cos(a) * RingR;
                            uint sc = back ? TutoPix.Mul(Hunters[i], 0.55f) : Hunters[i];
                            int sy = back ? 110 : FY;
                            // Holding gives the doll index in this dancer's hold window, or -1.
                            // While it is not -1, the dancer is drawn in its holding art and the
                            // doll swings above.
                            int holding = Holding(c.T, i);
                            Dancer(c, sx, sc, i * 0.4f, 1f, sy, holding >= 0);
                            if (holding >= 0)
                            {
                                // she raises the caught doll for them; it swings with her
                                float bob = c.T * 9f + i;
                                float px = sx + (float)Math.Cos(bob) * 9f;
                                float py = sy - 24f + (float)Math.Sin(bob) * 5f;
                                c.P.Line(sx + 2, sy - 15, px, py, 0xEAD6B4u, 0.8f);
                                Doll(c, px, py, SizeOf(holding), 4, false, back ? 0.6f : 1f, Dresses[holding % 4]);
                            }
                        }
                    }
                }
                else
                {
                    Pyre2D(c, 160, 1f, true);
                    float after = c.T - DanceEnd;
                    for (int i = 0; i < 4; i++)
                    {
                        // Each dancer starts from where it stood when the dance ended and slides
                        // to its slot over 0.9 s with Ease. Slots are 37 apart starting at 104.
                        float a = DancerAngle(DanceEnd, i);
                        float sx = 160f + (float)Math.Cos(a) * RingR;
                        float ty = 104 + i * 37;               // packed line
                        float x = L(sx, ty, Ease(P(after, 0f, 0.9f)));
                        // From 1.6 + 0.12*i seconds after the dance, each dancer alternates
                        // between the carry and A sprites every third of a second. The i*0.2
                        // offset keeps them out of step.
                        string[] art = after > 1.6f + i * 0.12f && (int)((after + i * 0.2f) * 3f) % 2 == 0
                            ? TutoSprites.RobotCarry : TutoSprites.RobotA;
                        c.P.Spr(art, (int)Math.Round(x), 120, false, Hunters[i]);
                    }
                }
                // Per throw, la is seconds since ThrowAt(k): nothing is drawn before the throw,
                // there is a flight for FlyTime, then the landed doll. Doll 6 lands into LastOne
                // and the others into Agony, each given the time since landing.
                for (int k = 0; k < 7; k++)
                {
                    float t0 = ThrowAt(k), la = c.T - t0;
                    if (la < 0) continue;
                    if (la < FlyTime)
                    {
                        // The thrower is dancer k % 4, matching Holding, which gives dancer i the
                        // dolls i and i + 4. The flight starts at that dancer's position on the
                        // ring at the throw moment.
                        int pick = k % 4;
                        float a0 = DancerAngle(t0, pick), hx = 160f + (float)Math.Cos(a0) * RingR,
                              atY = 90f, tx = LandX(k);
                        float u = la / FlyTime;
                        // The arc rises by up to 38 at mid-flight, where sin(u*PI) is 1. The doll
                        // flips for the second half.
                        float fx2 = L(hx, tx, u), fy = L(atY, 92f, u) - (float)Math.Sin(u * Math.PI) * 38f;
                        Doll(c, fx2, fy + 8, SizeOf(k), 2, u > 0.5f, 1f, Dresses[k % 4]);
                    }
                    else if (k == 6) LastOne(c, LandX(k), 92, la - FlyTime, Dresses[k % 4], SizeOf(k));
                    else Agony(c, LandX(k), 92, la - FlyTime, Dresses[k % 4], SizeOf(k), k);
                }
                // the chant only while she is dancing
                if (!finished) Notes(c);
                c.Snd(0.2f, "coin");
                // Each throw gets four sounds: whoosh at release, boom on landing, scream 0.1 s
                // later and squeak 1.4 s after landing.
                for (int k = 0; k < 7; k++) { float t0 = ThrowAt(k); c.Snd(t0, "whoosh"); c.Snd(t0 + FlyTime, "boom"); c.Snd(t0 + FlyTime + 0.1f, "scream"); c.Snd(t0 + FlyTime + 1.4f, "squeak"); }
                // Two extra squeaks fall inside LastOne's 6 s run for the final doll.
                c.Snd(LastLand + 2.6f, "squeak"); c.Snd(LastLand + 4.4f, "squeak");
                c.Snd(DanceEnd, "drone"); c.Snd(DanceEnd + 1.6f, "coin");
            });
        }

        // ---------- ritual geometry ----------
        static int SizeOf(int k) { return 0; }
        /// <summary>
        /// Throws are evenly spaced ThrowEvery apart, starting at 2.1 s.
        /// </summary>
        static float ThrowAt(int k) { return 2.1f + k * ThrowEvery; }
        /// <summary>
        /// 11k mod 29 spreads the landing points: k = 0..6 give 146, 157, 168, 150, 161, 172, 154,
        /// so no two of the seven dolls share a spot.
        /// </summary>
        static float LandX(int k) { return 146 + (k * 11) % 29; }
        static float DancerAngle(float t, int i) { return t * RingSpeed + i * (float)Math.PI * 0.5f; }
        /// <summary>
        /// Scans this dancer's dolls k = i, i + 4 and returns the first whose window [ThrowAt(k) -
        /// HoldTime, ThrowAt(k)) contains t. Dancer 3 has only doll 3, since 7 is out of range. It
        /// returns -1 when no window matches.
        /// </summary>
        static int Holding(float t, int i)
        {
            for (int k = i; k < 7; k += 4)
            {
                float t0 = ThrowAt(k);
                if (t >= t0 - HoldTime && t < t0) return k;
            }
            return -1;
        }

        // ---------- ritual building blocks ----------
        static void Heap(TutoCtx c, int x, int n)
        {
            for (int j = 0; j < n; j++)
            {
                // Dolls are laid in rows of four, 7 apart. Each higher row sits 6 up and 3 right;
                // for example j = 5 lands at x, FY - 6.
                int ox = x - 10 + (j % 4) * 7 + (j / 4) * 3;
                int oy = FY - (j / 4) * 6;
                // The dress index (6 - j) % 4 means that when laid drops from n to n - 1 for throw
                // k = 6 - (n - 1), the removed top doll wears Dresses[k % 4]. That is the dress of
                // the doll the dancer then holds and throws.
                Doll(c, ox, oy, 0, 3, j % 2 == 0, 1f, Dresses[(6 - j) % 4]);
            }
        }
        static void Engulf(TutoCtx c, float px, float py, float a, float fire, int seed)
        {
            TutoPix p = c.P;
            // A glow behind the figure, then five flame triangles 2.5 apart. Each is 6 to 16 high
            // scaled by fire, and seed shifts the phase so burning dolls flicker differently. A
            // smaller inner triangle is half as tall.
            p.Glow(px, py - 7, 13, FireO, FlyTime * fire);
            for (int k = 0; k < 5; k++)
            {
                float sx = px - 5 + k * 2.5f;
                float h = (6f + 10f * (float)Math.Abs(Math.Sin(a * 9f + k * 1.3f + seed))) * fire;
                p.Tri(sx - 2, py, sx + 2, py, sx + (float)Math.Sin(a * 6f + k) * 2f, py - h, FireY, FlyTime, true);
                p.Tri(sx - 1, py, sx + 1, py, sx, py - h * 0.5f, FireW, 0.5f, true);
            }
            for (int k = 0; k < 3; k++)
            {
                // Three embers each cycle e through 0..1, moving from 8 above py down to py while
                // fading by (1 - e).
                float e = (a * 1.7f + k * 0.33f) % 1f;
                p.Add((int)(px - 3 + k * 3), (int)(py - 8f + e * 8), Ember, (1 - e) * fire);
            }
        }
        static void Agony(TutoCtx c, float x, float y, float a, uint dress, int size, int seed)
        {
            // a is seconds since landing. From lifeEnd on, the figure is replaced by Dissolve,
            // given the time past lifeEnd.
            if (a < 0) return;                        // not thrown yet
            TutoPix p = c.P;
            const float lifeEnd = 3.4999998f;
            if (a >= lifeEnd) { Dissolve(c, x, y, a - lifeEnd); return; }
            // Even seeds push the doll toward smaller x and odd seeds toward larger x, and dir > 0
            // also sets the flip flag.
            float dir = seed % 2 == 0 ? -1f : 1f;
            float fly = a / lifeEnd;
            // charring, cloth goes dark
            uint dr = TutoPix.Mix(dress, 0x120A06u, Math.Min(1f, fly * 1.4f));
            // surge is 0 for the first second, eases to 1 over 1..2 s, then eases back to 0 by
            // 2.35 s. It pushes the doll sideways by ShadowAt and down by 5.
            float surge = a < 1 ? 0 : a < 2 ? Ease(P(a, 1f, 2f)) : 1f - Ease(P(a, 2f, 2.35f));
            float fx = x + dir * surge * ShadowAt, fy = y + surge * 5f;
            // The first second is constant shaking. After 2.6 s, twitches occur only in 1/6 s
            // slots where Hash passes 0.72, shrinking as fly grows.
            float jit = a < 1 ? (float)Math.Sin(a * 45f + seed) * 2.2f
                       : a > 2.6f && Hash((int)(a * 6) + seed * 31) > 0.72f ? (float)Math.Sin(a * 60f) * 1.4f * (1 - fly) : 0;
            // During the first second Blink alternates poses 2 and 4. Pose 4 also lifts the doll
            // 10, and a 5 high hop plays in the first 0.25 s.
            int pose = a < 1 ? (Blink(a, 9) ? 2 : 4) : a < 2.35f ? 2 : 3;
            float scream = pose == 4 ? -10 : 0;
            float hop = a < 0.25f ? -(float)Math.Sin(a / 0.25f * Math.PI) * 5 : 0;
            Doll(c, fx + jit, fy + scream + hop, size, pose, dir > 0, 1f - fly * 0.3f, dr);
            if (surge > 0.3f) p.Line(fx + dir * 3, fy - 4, fx + dir * 8, fy - 6 + (float)Math.Sin(a * 22), 0xEAD6B4u, 0.9f);
            if (a > 2.6f && a < 3.4f)
            {
                // thr goes 0 to 1 and back to 0 across 2.6..3.4 s, so this line grows and then
                // vanishes.
                float thr = (float)Math.Sin(P(a, 2.6f, 3.4f) * Math.PI);   // in, out, gone
                p.Line(fx, fy - 5, fx + dir * 2 + (float)Math.Sin(a * 30) * 0.8f, fy - 5 - thr * 7,
                    TutoPix.Mix(0xEAD6B4u, 0x1A120Cu, fly), 0.9f);
            }
            // Fire strength starts at 0.45 and reaches its cap of 1 once fly passes 0.55.
            Engulf(c, fx, fy, a, Math.Min(1f, 0.45f + fly), seed);
        }
        static void LastOne(TutoCtx c, float x, float y, float a, uint dress, int size)
        {
            if (a < 0) return;                 // not thrown yet
            TutoPix p = c.P;
            const float run = 6f;
            if (a >= run) { Dissolve(c, x + 6, 123, a - run); if (a - run > 0.8f) Button(c, x + 7, 123, 0); return; }
            float fly = a / run;
            uint dr = TutoPix.Mix(dress, 0x120A06u, Math.Min(1f, fly * 1.2f));
            // fwd eases 0 to 1 over 0.8..1.3 s, moving the doll 6 right and toward y 116. lob then
            // rises as 1 - (1 - p)^2 over 1.3..4 s, adding up to 7 more.
            float fwd = Ease(P(a, 0.8f, 1.3f));                // first she RUNS at the pyre
            float lob = 1f - (float)Math.Pow(1 - P(a, 1.3f, 4f), 2);
            float fx = x + fwd * 6f, fy = L(y, 116, fwd) + lob * 7f;
            float jit = a < 0.8f ? (float)Math.Sin(a * 45) * 2
                       : a > AgonyTime && Hash((int)(a * 5)) > 0.7f ? (float)Math.Sin(a * 60) * 1.2f : 0;
            int pose = a < 0.8f ? (Blink(a, 9) ? 2 : 4) : a < 4f ? 2 : 3;
            float scream = pose == 4 ? -10 : 0;
            // ghx lifts the doll by up to 1.2 on the positive half of sin(a*7), only during 1.3..4
            // s.
            float ghx = a > 1.3f && a < 4f ? (float)Math.Max(0, Math.Sin(a * 7)) * 1.2f : 0;
            Doll(c, fx + jit, fy + scream - ghx, size, pose, false, 1f - fly * 0.25f, dr);
            if (a > 1.3f && a < 5.4f)
            {
                // The line keeps full length until 4.6 s, then shrinks to 0 by 5.4 s.
                float k = a < 4.6f ? 1 : 1 - P(a, 4.6f, 5.4f);
                p.Line(fx + 1, fy - 4, fx + 2 + (float)Math.Sin(a * 26) * 0.7f, fy - 4 + k * 7,
                    TutoPix.Mix(0xEAD6B4u, 0x1A120Cu, fly), 0.95f);
            }
            for (int k = 0; k < 6; k++)
            {
                // h is k/6 of lob. k = 0 is always skipped, so five marks are drawn, reaching down
                // to 116 + 7*(5/6)*lob.
                float h = k / 6f * lob; if (h <= 0) continue;
                p.Fill((int)(x + 6), (int)(116f + h * 7), 3, 1, 0x0A0706u, 0.6f);
            }
            Engulf(c, fx, fy, a, Math.Max(0.25f, 1f - fly * 0.7f), 7);
        }
        static void Dissolve(TutoCtx c, float x, float y, float e)
        {
            TutoPix p = c.P;
            Sparkles(c, x, y - 6, e, 0.9f);
            for (int k = 0; k < 4; k++)
            {
                // The four smoke puffs start 0.12 s apart. Each rises 18 per second and grows by 3
                // per second, and its strength reaches 0 at r = 1.4.
                float r = e - k * 0.12f; if (r < 0) continue;
                p.Disc(x + (float)Math.Sin(r * 3 + k) * 3, y - 6 - r * 18, 2 + r * 3, 0x2A2628u, 0.55f * Math.Max(0, 1 - r / 1.4f));
            }
        }
        void FireRoom(TutoCtx c, float fire, int fx = 160)
        {
            Room(c);
            TutoPix p = c.P;
            p.Shade(0, SY, 320, 112, 0.55f);
            // The product of two sines stays in -1..1, so the flicker keeps f between 0.7 and 1.0
            // times fire.
            float f = fire * (0.85f + 0.15f * (float)Math.Sin(c.T * 13) * (float)Math.Sin(c.T * 7.3f));
            p.Glow(fx, 94, 150, 0xFF6A20u, 0.22f * f);
            p.Glow(fx, 100, 70, 0xFFA040u, 0.25f * f);
        }
        static void Pyre2D(TutoCtx c, int x, float fire, bool frontOnly = false)
        {
            TutoPix p = c.P;
            if (!frontOnly)
            {
                p.Fill(x - 1, 52, 3, 44, 0x4A2E18u);       // stake
                p.Fill(x - 1, 52, 1, 44, 0x6B4426u);
                p.Fill(x - 1, 50, 3, 3, 0x1A120Cu);
                p.Fill(x - 2, 72, 5, 1, 0xA0874Fu);         // ties
                p.Fill(x - 2, 75, 5, 1, 0xA0874Fu);
                // Four log layers, each 4 higher and 6 narrower (58, 52, 46, 40), with a disc
                // drawn at both ends.
                for (int k = 0; k < 4; k++)
                {
                    int sy = 109 - k * 4, sw = 58 - k * 6;
                    p.Fill(x - sw / 2, sy, sw, 4, (k % 2 == 0 ? 0x5A3618u : 0x4A2C14u));
                    p.Fill(x - sw / 2, sy, sw, 1, 0x7A5030u);
                    for (int e = -1; e <= 1; e += 2) { p.Disc(x + e * (sw / 2), sy + 2, 2f, 0xC89A62u); p.Put(x + e * (sw / 2), sy + 2, 0x6B4426u); }
                }
                p.Fill(x - 26, 93, 52, 2, 0x8A6038u);
                for (int k = 0; k < 12; k++) p.Add(x - 30 + (int)(Hash(k * 5) * 60), 113 - (int)(Hash(k * 5 + 1) * 3), Ember, (0.5f + 0.5f * (float)Math.Sin(c.T * 5 + k)) * fire);
            }
            // With fire at 0 or below, only the wood is drawn.
            if (fire <= 0) return;
            // flames
            for (int k = 0; k < 9; k++)
            {
                // Nine flames 7 apart span x - 28 to x + 28, on bases that alternate between FY -
                // 6 and FY - 14. Heights range 16 to 38 scaled by fire and a 0.4..1.0 flicker.
                float fx = x - 28 + k * 7 + (float)Math.Sin(c.T * 4 + k) * 2;
                float h = (16f + 22f * Hash(k * 13)) * fire * (0.7f + 0.3f * (float)Math.Sin(c.T * (7 + k) + k * 1.7f));
                float lean = (float)Math.Sin(c.T * 3 + k) * 4;
                int by = FY - (k % 2 == 0 ? 6 : 14);
                p.Tri(fx - 5, by, fx + 5, by, fx + lean, by - h, FireO, 0.55f, true);
                p.Tri(fx - 3, by, fx + 3, by, fx + lean * 0.8f, by - h * 0.65f, FireY, 0.6f, true);
                p.Tri(fx - 1.5f, by, fx + 1.5f, by, fx + lean * 0.6f, by - h * 0.3f, FireW, 0.5f, true);
            }
            // embers
            for (int k = 0; k < 16; k++)
            {
                // Each of the 16 embers loops over its own life of 1.4 to 2.6 s from a hashed
                // start offset. It rises up to 70 from y 96 and fades as it goes.
                float life = 1.4f + Hash(k * 3) * 1.2f;
                float e = ((c.T + Hash(k * 7) * 3) % life) / life;
                int ex = x - 24 + (int)(Hash(k * 11) * 48 + Math.Sin(c.T * 3 + k) * 4);
                int ey = (int)(96 - e * 70);
                c.P.Add(ex, ey, k % 3 == 0 ? FireY : FireO, (1 - e) * fire);
            }
        }
        static void Cage(TutoCtx c, float x, float t, float fill = 1f)     // fill 0..1 : how many dolls sit inside
        {
            TutoPix p = c.P;
            int cx = (int)x;
            // Ceiling rounds partial fills up: fill 0.5 gives 3 dolls and fill 1 gives 5. The
            // dolls are drawn before the bars so the bars cover them.
            int n = (int)Math.Ceiling(5 * fill);
            for (int k = 0; k < n; k++) Doll(c, cx - 16 + k * 8, 108, 0, k % 2 == 0 ? 3 : 5, k % 2 == 0, 1f, Dresses[k % 4]);
            p.Fill(cx - 22, 108, 44, 2, 0x3A3F4Eu);
            p.Fill(cx - 22, 80, 44, 2, 0x3A3F4Eu);
            // Nine bars 5 apart span cx - 22 to cx + 18.
            for (int k = 0; k <= 8; k++) p.Fill(cx - 22 + k * 5 + (k == 8 ? 0 : 0), 81, 1, 27, 0x6A7088u);
            float a = t * 6f;
            foreach (int ax in new[] { cx - 14, cx + 14 })     // wheels
            {
                p.Ring(ax, 111, 3, 1, 0x2A2C36u);
                // A single dot orbits each wheel at radius 2, turning at 6 radians per second of
                // t.
                p.Put(ax + (int)Math.Round(Math.Cos(a) * 2), 111 + (int)Math.Round(Math.Sin(a) * 2), 0x6A7088u);
            }
            p.Fill(cx - 4, 83, 8, 4, 0x8A8F9Au);          // padlock
            p.Put(cx - 2, 84, 0x0D0B14u); p.Put(cx + 1, 84, 0x0D0B14u);
        }
        static void Dancer(TutoCtx c, float x, uint col, float phase, float energy, int y = FY, bool holding = false)
        {
            float w = c.T * 6 + phase * 6;
            // bob is |sin(w/2)|*5*energy, rounded, so the dancer hops up to 5 when energy is 1.
            int bob = (int)Math.Round(Math.Abs(Math.Sin(w * 0.5f)) * 5 * energy);
            // The carry art shows when floor(w/PI) is even or when holding. Otherwise the sprite
            // alternates A and B with the parity of floor(w), and the flip flag toggles at 1.6 per
            // second.
            bool atk = ((int)(w / Math.PI) & 1) == 0 | holding;
            bool other = ((int)(c.T * 1.6f + phase) & 1) == 0;
            string[] art = atk ? TutoSprites.RobotCarry : ((int)w & 1) == 0 ? TutoSprites.RobotA : TutoSprites.RobotB;
            c.P.Spr(art, (int)Math.Round(x), y - bob, other, col);
        }
        void Throw(TutoCtx c, float fromX, uint col, float t0, uint dress, int size, int idx)
        {
            // t is seconds since t0, and each idx lands 6 further right from 154. Before t0 the
            // robot stands at pose 0. For the first 0.35 s it holds the doll at fromX + 9, 101.
            float t = c.T - t0;
            float tx = 154 + idx * 6;
            if (t < 0) { Robot(c, fromX, col, 0, false); return; } // not yet
            if (t < 0.35f) { Robot(c, fromX, col, 3, false); Doll(c, fromX + 9, 101, size, 4, false, 1f, dress); return; }
            // The flight runs over 0.35..1.15 s with an arc peaking 34 high. The robot leans 2
            // forward during the first 30% of it, and "HOP !" shows during the first 35%.
            float fly = P(t, 0.35f, 1.15f);
            Robot(c, fromX + (fly < 0.3f ? 2 : 0), col, fly < 1 ? 3 : 0, false);
            if (fly < 1)
            {
                float fx = L(fromX + 9, tx, fly), fy = L(101, 90, fly) - (float)Math.Sin(fly * Math.PI) * 34f;
                Doll(c, fx, fy + 8, size, 2, fly > 0.5f, 1f, dress);
                if (fly < 0.35f) c.P.Label("HOP !", (int)fromX, 84, White);
            }
            else Burning(c, tx, 92, t - 1.15f, dress, size);
        }
    }
}
