/*
 * BuildSurvivor registers the hunter-side tutorial as a fixed run of Add calls. Each call passes a
 * title, a caption, a float length and a drawing delegate, and most also pass a short tag string.
 * Every delegate bases its picture on c.T: it branches on time windows, builds positions from L, P
 * and Ease, draws through c.P and the shared helpers, and schedules sounds with c.Snd at fixed
 * times. The only outside state read is dollMode and the Val settings, which choose between the
 * doll chapters and the orb chapter, add an optional chapter, and switch on the watcher part of
 * the last-hunter clip.
 */
using System;
using UnityEngine;

namespace NorteRix;

internal sealed partial class TutoFilm
{
    /// <summary>
    /// Add is called in this order: the intro, then the doll or orb objective, then the fixed list
    /// that ends with the send-off.
    /// </summary>
    private void BuildSurvivor()
    {
        // The intro passes no tag argument. Its robots and the red eyes move along wrapping tracks
        // driven by c.T.
        Add("BIENVENUE", "TU ES UN *CHASSEUR*. UNE ~CREATURE~ VOUS TRAQUE DANS LE NOIR. VOICI COMMENT LUI ECHAPPER.", 6f, delegate(TutoCtx c)
        {
            Stars(c);
            float intro = Ease(P(c.T, 0f, 0.6f));
            c.P.TextC("TUTORIEL", 160, (int)L(-10f, 26f, intro), Grey);
            c.P.TextC("CHASSEUR", 160, (int)L(-30f, 38f, intro), c.Acc, 3, 1f, shadow: true);
            c.P.TextC("MODE CREATURE", 160, 66, 0x6A6F80u);
            if (c.T > 0.8f && Blink(c.T, 1.6f))
            {
                c.P.TextC("PRET ?", 160, 82, White);
            }
            uint[] colors = new uint[4] { Cyan, Yellow, Green, Pink };
            for (int i = 0; i < 4; i++)
            {
                // x = (c.T*34 + i*24) % 380 - 30 wraps each robot over -30..350. At c.T = 0 the
                // four robots sit at -30, -6, 18 and 42, spaced 24 apart.
                Robot(c, (c.T * 34f + i * 24f) % 380f - 30f, colors[i], 2);
            }
            // The eyes move at the same speed of 34 but trail the first robot by 46. C# % keeps
            // the sign of a negative left side, so at c.T = 0 this gives -46 - 30 = -76, off
            // screen to the left, until c.T*34 passes 46.
            float eyesX = (c.T * 34f - 46f) % 380f - 30f;
            // Hides the eyes for the first 0.15 of every 2.6 of c.T, which makes a short blink on
            // a fixed period.
            if (!(c.T % 2.6f < 0.15f))
            {
                c.P.Put((int)eyesX - 1, 94, 0xFF3346u);
                c.P.Put((int)eyesX + 2, 94, 0xFF3346u);
                c.P.Glow(eyesX, 94f, 8f, 0xFF2030u, 0.35f);
            }
            c.Snd(0.05f, "coin");
        });
        // In doll mode the doll chapters replace the orb objective. The extra chapter is added
        // only when TelsarixOn reads exactly "1".
        if (dollMode)
        {
            BuildDollChapters();
            if (Val("TelsarixOn", "0") == "1")
            {
                BuildTelsarixHunter();
            }
        }
        else
        {
            // Without doll mode, the objective chapter shows one carrier hauling a small orb and a
            // pair lifting a big orb.
            Add("L'OBJECTIF", "RAMENEZ LES *ORBES* A L'*EXTRACTEUR* : PETITE 1 PT, MOYENNE 2, GROSSE 4 (A DEUX). ATTEIGNEZ L'OBJECTIF EN HAUT.", 8f, delegate(TutoCtx c)
            {
                Room(c);
                CeilLight(c, 60);
                CeilLight(c, 160);
                CeilLight(c, 260);
                // The counter reads "1/9" from AgonyTime on, the same moment used by the "+1" text
                // and the coin sound.
                Extractor(c, 282, (c.T >= AgonyTime) ? "1/9" : "0/9");
                Orb(c, 112f, 110f, 1);
                // carrierX uses L from 30 to RingR while c.T < 1, and from RingR to 258 over 1..4.
                // The branches below pick the matching orb position for each window.
                float carrierX = ((c.T < 1f) ? L(30f, RingR, P(c.T, 0f, 1f)) : L(RingR, 258f, P(c.T, 1f, 4f)));
                if (c.T < 1f)
                {
                    Orb(c, 70f, 111f, 0);
                }
                else if (c.T < 4f)
                {
                    // While carried, the small orb sits 9 ahead of and 3 above the carrier, with a
                    // line drawn from hand to orb.
                    Orb(c, carrierX + 9f, 103f, 0);
                    c.P.Line(carrierX + 4f, 106f, carrierX + 9f, 103f, c.Acc, 0.6f);
                }
                else if (c.T < 4.3f)
                {
                    // Between 4 and 4.3 the orb is placed along L toward the extractor at 282. Its
                    // last argument is 1 minus a P term that starts at AgonyTime.
                    Orb(c, L(carrierX + 9f, 282f, P(c.T, 4f, 4.3f)), L(103f, 108f, P(c.T, 4f, 4.3f)), 0, 1f - P(c.T, AgonyTime, 4.3f));
                }
                // Pose 1 before c.T = 1, pose 4 while carrying up to 4, then pose 0.
                Robot(c, carrierX, Cyan, (c.T < 1f) ? 1 : ((c.T < 4f) ? 4 : 0));
                if (c.T > AgonyTime && c.T < 5.4f)
                {
                    c.P.TextC("+1", 282, (int)L(70f, 56f, P(c.T, AgonyTime, 5.4f)), Lime, 2);
                }
                // From c.T = 2 the big orb is raised from y 108 to 96 and both lifters take pose
                // 4. The labels switch from the 1/2/4 values to "A DEUX !" at the same time.
                bool together = c.T >= 2f;
                float pairX = L(160f, 210f, P(c.T, 2f, 8f));
                // Yellow and green stand 11 to either side of pairX, with green flipped to face
                // the orb.
                Orb(c, pairX, together ? 96 : 108, 2);
                Robot(c, pairX - 11f, Yellow, together ? 4 : 0);
                Robot(c, pairX + 11f, Green, together ? 4 : 0, flip: true);
                if (together)
                {
                    c.P.Line(pairX - 7f, 105f, pairX - 3f, 98f, Yellow, 0.6f);
                    c.P.Line(pairX + 7f, 105f, pairX + 3f, 98f, Green, 0.6f);
                }
                if (c.T < 2f)
                {
                    c.P.Label("1", 70, 98, c.Acc);
                    c.P.Label("2", 112, 96, c.Acc);
                    c.P.Label("4", 160, 92, c.Acc);
                }
                else
                {
                    c.P.Label("A DEUX !", (int)pairX, 74, Orange);
                }
                c.Snd(1f, "blip");
                c.Snd(AgonyTime, "coin");
            });
        }
        Add("ELLE T'ENTEND", "ELLE TE TROUVE *AU SON*. ^MARCHER = SILENCIEUX^. ~COURIR~, ~PRENDRE UN OBJET~, ~CLAQUER UNE PORTE~ = ~BRUYANT~. LA BOUCHE *CHUT* : ELLE PEUT T'ENTENDRE ICI. ~! REPERE~ : ELLE T'A ENTENDU.", 8.5f, delegate(TutoCtx c)
        {
            Room(c);
            CeilLight(c, 100);
            CeilLight(c, 220);
            // The creature figure uses L(292, 262, ...) over the 2.8..4.4 window, and takes pose 1
            // only inside that window.
            float x = L(292f, 262f, P(c.T, 2.8f, 4.4f));
            Robe(c, x, (c.T > 2.8f && c.T < 4.4f) ? 1 : 0, flip: true);
            if (c.T > 2.6f && c.T < 4.4f && Blink(c.T, 6f))
            {
                c.P.TextC("!", (int)x, 74, Red, 2);
            }
            // From 4.6 the crate is no longer drawn on the floor at 214 and is drawn 10 ahead of
            // the hunter instead, so only one crate is ever on screen.
            bool grabbed = c.T >= 4.6f;
            if (!grabbed)
            {
                Crate(c, 214f, 114f);
            }
            float hunterX;
            int pose;
            // Three segments: walk from 24 to 100 until 2.2, run from 100 to 196 over 2.3..3.8,
            // then stand at 196.
            if (c.T < 2.2f)
            {
                hunterX = L(24f, 100f, P(c.T, 0f, 2.2f));
                pose = 1;
            }
            else if (c.T < 3.8f)
            {
                hunterX = L(100f, 196f, P(c.T, 2.3f, 3.8f));
                // For c.T between 2.2 and 2.3 the pose is 0, which makes a short stop between the
                // walk and the run.
                pose = ((!(c.T < 2.3f)) ? 2 : 0);
            }
            else
            {
                hunterX = 196f;
                pose = (grabbed ? 3 : 0);
            }
            Robot(c, hunterX, Cyan, pose);
            if (grabbed)
            {
                Crate(c, hunterX + 10f, 108f);
            }
            // Red rings follow the hunter for the same 2.3..3.8 window as the run. c.At(2.35) adds
            // one ring sound to c.Sfx directly.
            RingsWhile(c, hunterX, 108f, 2.3f, 3.8f, 0.32f, Red);
            if (c.At(2.35f))
            {
                c.Sfx.Add("ring");
            }
            if (grabbed)
            {
                Rings(c, hunterX + 8f, 104f, c.T - 4.6f, Orange);
            }
            c.Snd(4.6f, "ring");
            // The labels cover disjoint windows, so at most one of them shows in any frame.
            if (c.T > 0.2f && c.T < 2.2f)
            {
                c.P.Label("MARCHE : SILENCIEUX", (int)hunterX, 84, Lime);
            }
            else if (c.T >= 2.3f && c.T < 3.9f)
            {
                c.P.Label("COURSE : BRUYANT", (int)hunterX, 84, Red);
            }
            else if (c.T >= 4.6f && c.T < 5.8f)
            {
                c.P.Label("OBJET ATTRAPE : BRUYANT", (int)hunterX, 84, Red);
            }
            else if (c.T >= 5.8f)
            {
                c.P.Label("IMMOBILE : SILENCIEUX", (int)hunterX, 84, Lime);
            }
            // hunterX only exceeds 120 during the run segment and after it, so the mouth and heart
            // start appearing partway through the run.
            if (hunterX > 120f)
            {
                // beat = exp(-phase*8), with phase = (c.T*1.6) % 1. It is 1 at the start of each
                // phase and about 0.018 at phase 0.5, giving a sharp pulse 1.6 times per unit of
                // c.T.
                float beat = (float)Math.Exp((0.0 - (double)(c.T * 1.6f % 1f)) * 8.0);
                // The scale argument moves between 0.85 and 1.0 as beat moves between 0 and 1.
                Chut(c, 6, 20, 0.85f + 0.15f * beat, 3);
                Heart(c, 30, 40, beat);
            }
            Bang(c, 8, 106, c.T - 2.7f);
            Bang(c, 8, 106, c.T - 4.7f);
            c.Snd(2.7f, "hit");
        });
        Add("DEVIENS UNE SOURIS", "*CTRL MAINTENU* : TU DEVIENS UNE *SOURIS*, ^SILENCIEUSE^ MEME EN COURANT. MAIS ELLE N'ATTRAPE ~RIEN~ ET VIDE TON ENERGIE.", 7.5f, delegate(TutoCtx c)
        {
            Room(c);
            CeilLight(c, 90);
            CeilLight(c, 250);
            Table(c, 176, 236, 15);
            // In doll mode the target that is too big to take is a doll in the teal dress instead
            // of a small orb, matching the chapter set chosen above.
            if (dollMode)
            {
                Doll(c, 272f, 114f, 0, 0, flip: true, 1f, DressTeal);
            }
            else
            {
                Orb(c, 272f, 110f, 1);
            }
            // The CTRL key is drawn with its last argument true from c.T = 0.8, when the shrink
            // window opens.
            Key(c, 12, 22, "CTRL", c.T >= 0.8f);
            c.P.Text("S'ACCROUPIR", 12, 38, Grey);
            // Energy starts at 1 and subtracts two P terms. One is weighted 0.45 over 1.4..4, the
            // first mouse run, and the other 0.15 over 5..6, the second run. Neither window covers
            // the 4..5 pause.
            float energy = 1f - 0.45f * P(c.T, 1.4f, 4f) - 0.15f * P(c.T, 5f, 6f);
            c.P.Text("ENERGIE", 236, 22, Grey);
            Bar(c, 236, 31, 72, 6, energy, FireY);
            // The robot is drawn at scale 1 - shrink until 1.4, while the mouse uses min(1,
            // shrink*1.5). The mouse factor therefore hits 1 once shrink reaches 2/3, while the
            // robot factor is still falling.
            float shrink = P(c.T, 0.8f, 1.4f);
            if (c.T < 1.4f)
            {
                Robot(c, 90f, Cyan, 0, flip: false, 1f - shrink);
            }
            // Mouse x is 90 until 1.4, L from 90 to 206 over 1.4..4, fixed at 206 from 4 to 5,
            // then L from 206 to 262 over 5..6. The moving flag on the Mouse call is true in
            // exactly the two L windows.
            float mouseX = ((c.T < 1.4f) ? 90f : ((c.T < 4f) ? L(90f, 206f, P(c.T, 1.4f, 4f)) : ((!(c.T < 5f)) ? L(206f, 262f, P(c.T, 5f, 6f)) : 206f)));
            if (c.T >= 0.9f)
            {
                Mouse(c, mouseX, Cyan, false, (c.T > 1.4f && c.T < 4f) || (c.T > 5f && c.T < 6f), System.Math.Min(1f, shrink * 1.5f));
            }
            Sparkles(c, 90f, 106f, c.T - 0.8f, 0.9f);
            if (c.T > 0.9f && c.T < 2f)
            {
                c.P.Label("COUIC !", 90, 80, 0xFF9AB0u);
                Rings(c, 90f, 110f, c.T - 0.9f, 0xFF9AB0u, 0.6f);
            }
            if (c.T > 4f && c.T < 5f)
            {
                c.P.Label("IMMOBILE : ENERGIE GARDEE", 206, 84, Lime);
            }
            if (c.T > 6f)
            {
                c.P.Label("TROP GROSSE !", 272, 90, Red);
            }
            c.Snd(0.85f, "squeak");
        }, "souris");
        Add("TROUS DE RAT", "EN SOURIS, ENTRE DANS UN *TROU DE RAT* ET CHOISIS TA SORTIE SUR LA CARTE. LA CREATURE ~L'ENTEND GRATTER~.", 8.5f, delegate(TutoCtx c)
        {
            // The clip has three phases on c.T: entering the hole (before 2.6), the exit map (2.6
            // to 5.6) and coming out of another hole (after 5.6).
            if (c.T < 2.6f)
            {
                Room(c);
                CeilLight(c, 110);
                Wall(c, 234);
                Hole(c, 224, 0f, floorCol);
                // The mouse is drawn until 2.3, its scale falling via 1 - P(c.T, 2, 2.3). Poof and
                // the scratch sound start at 2, at the hole at 224.
                float mouseX = L(60f, 222f, P(c.T, 0.3f, 2f));
                if (c.T < 2.3f)
                {
                    Mouse(c, mouseX, Cyan, false, c.T < 2f, 1f - P(c.T, 2f, 2.3f));
                }
                Poof(c, 224f, 111f, c.T - 2f);
                if (c.T > 2f)
                {
                    c.P.Label("GRATT GRATT...", 200, 84, Orange);
                    Rings(c, 224f, 110f, c.T - 2f, Orange, 0.7f);
                }
                c.Snd(2f, "scratch");
            }
            else if (c.T < 5.6f)
            {
                TutoPix p = c.P;
                p.Fill(0, SY, 320, 112, 0x03050Au);
                p.TextC("CHOISIS TA SORTIE", 160, 20, c.Acc);
                // Six rows of four numbers each, passed in column order to Fill and Box to draw
                // the map rooms. The loop below takes the row count from GetLength(0), so rows can
                // be added without touching the loop.
                int[,] rooms = new int[6, 4]
                {
                    { 40, 30, 70, 30 },
                    { 110, 30, 90, 36 },
                    { 200, 34, 80, 26 },
                    { 50, 66, 60, 40 },
                    { 110, 74, 120, 32 },
                    { 230, 66, 60, 40 }
                };
                for (int i = 0; i < rooms.GetLength(0); i++)
                {
                    p.Fill(rooms[i, 0], rooms[i, 1], rooms[i, 2], rooms[i, 3], TutoPix.Mul(c.Acc, 0.12f));
                    p.Box(rooms[i, 0], rooms[i, 1], rooms[i, 2], rooms[i, 3], TutoPix.Mul(c.Acc, 0.5f));
                }
                // Five exit points. exitColors must have the same length, because the loop below
                // runs to a fixed 5. Index 3 (262, 96) is the orange one next to "TOI", and index
                // 2 (238, 46) is the exit the cursor picks.
                float[,] exits = new float[5, 2]
                {
                    { 66f, 50f },
                    { 150f, 92f },
                    { 238f, 46f },
                    { 262f, 96f },
                    { 160f, 44f }
                };
                uint[] exitColors = new uint[5] { Lime, Grey, Lime, Orange, Lime };
                for (int j = 0; j < 5; j++)
                {
                    p.Disc(exits[j, 0], exits[j, 1], 3f, exitColors[j]);
                }
                p.Text("1:40", 140, 100, Grey);
                p.Text("TOI", 254, 104, Orange);
                // The cursor runs from exit 3 toward exit 2 along the eased pick value. The
                // pulsing ring at the target appears once pick passes 0.85.
                float pick = Ease(P(c.T, Bow, 4.6f));
                float cursorX = L(262f, 238f, pick);
                float cursorY = L(96f, 46f, pick);
                if (pick > 0.85f)
                {
                    p.Ring(238f, 46f, 6f + (float)System.Math.Sin(c.T * 8f), 1f, Lime);
                }
                // Four short segments form a crosshair, leaving a gap of 2 on each side of the
                // centre.
                p.Line(cursorX - 5f, cursorY, cursorX - 2f, cursorY, White);
                p.Line(cursorX + 2f, cursorY, cursorX + 5f, cursorY, White);
                p.Line(cursorX, cursorY - 5f, cursorX, cursorY - 2f, White);
                p.Line(cursorX, cursorY + 2f, cursorX, cursorY + 5f, White);
                if (c.T > 4.8f)
                {
                    // After 4.8 a ring grows at 30 per unit of c.T from radius 4 and fades over
                    // 4.8..5.5, timed with the blip.
                    p.Ring(238f, 46f, 4f + (c.T - 4.8f) * 30f, 1.5f, Lime, 1f - P(c.T, 4.8f, 5.5f));
                }
                c.Snd(4.8f, "blip");
            }
            else
            {
                Room(c);
                CeilLight(c, 200);
                Wall(c, 50);
                // In the third phase the exit hole at 60 collapses over 6.3..6.8.
                float collapse = P(c.T, 6.3f, 6.8f);
                Hole(c, 60, collapse, floorCol);
                if (c.T > 6.3f && c.T < 6.8f)
                {
                    // Six debris discs at x 56..66 start falling 0.04 apart, so they come down in
                    // a staggered line.
                    for (int k = 0; k < 6; k++)
                    {
                        c.P.Disc(56 + k * 2, L(46f, 111f, P(c.T, 6.3f + k * 0.04f, 6.8f)), 1.6f, 0x6A6F7Au);
                    }
                }
                // mouseX runs from RingR to 160 over 5.8..7.2. The Mouse scale argument, P(c.T,
                // 5.8, 6), grows it in the first 0.2 of that window.
                float mouseX = L(RingR, 160f, P(c.T, 5.8f, 7.2f));
                if (c.T > 5.8f)
                {
                    Mouse(c, mouseX, Cyan, false, c.T < 7.2f, P(c.T, 5.8f, 6f));
                }
                if (c.T > 6.8f)
                {
                    c.P.Label("EBOULE : 2:00", 64, 84, Grey);
                }
                c.Snd(6.4f, "boom");
            }
        }, "trous");
        Add("BOULES A RAT", "EN SOURIS, ENTRE DANS UNE *BOULE DE VERRE* POUR ROULER VITE. ELLE ~S'ENTEND~ ET SE ~BRISE~ CONTRE UN MUR.", 8f, delegate(TutoCtx c)
        {
            Room(c);
            CeilLight(c, 80);
            CeilLight(c, 220);
            Wall(c, 304);
            // ballX holds at 60 until 1. After that the P term is raised to the power 1.6, so the
            // roll starts slow and speeds up: a value of 0.5 becomes about 0.33.
            float ballX = ((c.T < 1f) ? 60f : L(60f, 292f, (float)Math.Pow(P(c.T, 1f, 3f), 1.600000023841858)));
            if (c.T < 3f)
            {
                if (c.T < 0.8f)
                {
                    Mouse(c, L(20f, 60f, P(c.T, 0f, 0.8f)), Cyan, false, true);
                }
                else
                {
                    // From 0.8 the mouse is drawn with an extra y argument of 112, at the same x
                    // as the ball drawn below.
                    Mouse(c, ballX, Cyan, false, true, 1f, 112);
                }
                if (c.T > 1.4f)
                {
                    // From 1.4, four speed lines trail behind the ball, each 5 further back and 2
                    // higher than the last.
                    for (int i = 0; i < 4; i++)
                    {
                        c.P.Line(ballX - 10f - i * 5, 110 - i * 2, ballX - 18f - i * 5, 110 - i * 2, c.Acc, 0.4f);
                    }
                }
                // The fifth argument grows with ballX, tying the ball's spin to the distance
                // travelled.
                Ball(c, ballX, 108f, 6f, ballX * 0.3f);
            }
            else
            {
                // From 3 the rolling ball is no longer drawn: shards and red rings burst at the
                // wall position 292.
                Shards(c, 292f, 108f, c.T - 3f, 0xCFEAFFu);
                Rings(c, 292f, 108f, c.T - 3f, Red);
                if (c.T < 4.5f)
                {
                    c.P.Label("CRAC !", 280, 84, Red);
                }
                Mouse(c, L(286f, 270f, P(c.T, 3f, 3.4f)), Cyan, c.T < 3.6f, false);
            }
            // From 4 a second, yellow mouse in a ball appears at 140 and grows over 4..4.3. At 5.5
            // its ball breaks and the yellow robot grows back in its place.
            if (c.T > 4f)
            {
                float grow = P(c.T, 4f, 4.3f);
                if (c.T < 5.5f)
                {
                    Mouse(c, 140f, Yellow, false, false, grow, 112);
                    Ball(c, 140f, 108f, 6f, 0f, grow);
                }
                else
                {
                    Shards(c, 140f, 108f, c.T - 5.5f, 0xCFEAFFu);
                    Sparkles(c, 140f, 106f, c.T - 5.5f, 0.9f);
                    Robot(c, 140f, Yellow, 0, flip: false, P(c.T, 5.5f, 5.9f));
                    c.P.Label("REGRANDIR = BOULE BRISEE", 140, 84, Red);
                }
            }
            c.Snd(3f, "glass");
            c.Snd(5.5f, "glass");
        }, "boules");
        Add("TA LAMPE", "*CLIC DROIT* : TA *LAMPE*. DANS SES YEUX, ELLE ~AVEUGLE~ LA CREATURE. ELLE FAIT AUSSI FUIR LES MINI-MONSTRES.", 8f, delegate(TutoCtx c)
        {
            Room(c);
            c.P.Shade(0, SY, 320, 112, 0.55f);
            // The click icon is lit in two windows, HoldTime to 1.35 and ThrowEvery to 2.15,
            // around the two click sounds at 1.2 and 2.
            MouseIcon(c, 14, 24, 1, (c.T > HoldTime && c.T < 1.35f) || (c.T > ThrowEvery && c.T < 2.15f));
            c.P.Text("CLIC DROIT", 32, 29, Grey);
            // The lamp is off only for c.T in [1.2, 2).
            bool on = c.T < 1.2f || c.T >= 2f;
            // Creature x is 340 until 2, then L from 340 to 200 over 2..3.5, L from 200 to 240
            // over 3.6..4.6, then L from 240 to 350 over 4.6..5.6.
            float creatureX = ((c.T < 2f) ? 340f : ((c.T < 3.5f) ? L(340f, 200f, P(c.T, 2f, 3.5f)) : ((c.T < 4.6f) ? L(200f, 240f, P(c.T, 3.6f, 4.6f)) : L(240f, 350f, P(c.T, 4.6f, 5.6f)))));
            bool blinded = c.T > 3.5f && c.T < 5f;
            Robe(c, creatureX, (c.T > 2f) ? 1 : 0, flip: true);
            // While blinded (3.5..5), the Robe is drawn a second time in white with an alpha of
            // FlyTime times 1 - P(c.T, 3.5, 5).
            if (blinded)
            {
                Robe(c, creatureX, 0, flip: true, FlyTime * (1f - P(c.T, 3.5f, 5f)), 1, 0xFFFFFFu, false);
                c.P.Label("AVEUGLEE !", (int)creatureX, 74, White);
            }
            if (c.T > 5.5f && c.T < 6.6f)
            {
                // A Mini comes in from 330 to 196 over 5.5..6.6. Poof at 196 starts at 6.6,
                // together with the poof sound.
                Mini(c, L(330f, 196f, P(c.T, 5.5f, 6.6f)), flip: true);
            }
            Poof(c, 196f, 106f, c.T - 6.6f);
            if (c.T > 6.6f)
            {
                c.P.Label("POUF !", 196, 84, Orange);
            }
            Robot(c, 70f, Cyan);
            Beam(c, 75f, 104f, 1f, 128f, on ? 1f : 0f);
            if (!on)
            {
                c.P.Label("ETEINTE", 70, 84, Grey);
            }
            c.Snd(1.2f, "click");
            c.Snd(2f, "click");
            c.Snd(3.5f, "zap");
            c.Snd(6.6f, "poof");
        }, "lampe");
        Add("ELLE ECOUTE !", "DES *YEUX FERMES* ET DES CHUCHOTEMENTS ? ELLE SE CONCENTRE : TU AS {Preavis} S POUR T'ARRETER. QUAND ILS S'OUVRENT, ELLE ~ENTEND TOUT CE QUI BOUGE~. ^NE BOUGE PLUS^ !", 9f, delegate(TutoCtx c)
        {
            Room(c);
            CeilLight(c, 80);
            // The creature is drawn before the shade and the wall at 170, so both are laid over
            // it.
            Robe(c, 252f, 3, flip: true);
            c.P.Shade(174, SY, 160, 112, 0.88f);
            Wall(c, 170);
            // warning (0.6..2.6) and listening (2.6..6.8) meet at 2.6 without overlapping. The
            // banners below switch from the countdown to "NE BOUGE PLUS" at that instant.
            bool warning = c.T > 0.6f && c.T < 2.6f;
            bool listening = c.T >= 2.6f && c.T < 6.8f;
            if (listening)
            {
                // glare swings between 0.3 and 0.8 around 0.55.
                float glare = 0.55f + 0.25f * (float)Math.Sin(c.T * 5f);
                Robe(c, 252f, 3, flip: true, glare, 1, 0xFF2A3Au, false);
                c.P.Glow(252f, 100f, 26f, 0xFF2030u, 0.25f);
            }
            Robot(c, 46f, Yellow, (c.T < 1.2f) ? 1 : 0);
            if (c.T > 1.4f && c.T < 6.8f)
            {
                c.P.Label("IMMOBILE : OK", 46, 84, Lime);
            }
            // The cyan hunter walks from 90 to 150 over 0.6..4.6. Red rings are drawn only for the
            // part of that walk from 2.6 on.
            float hunterX = ((c.T < 0.6f) ? 90f : ((c.T < 4.6f) ? L(90f, 150f, P(c.T, 0.6f, 4.6f)) : 150f));
            bool moving = c.T > 0.6f && c.T < 4.6f;
            Robot(c, hunterX, Cyan, moving ? 1 : 0);
            if (moving && c.T >= 2.6f)
            {
                RingsWhile(c, hunterX, 108f, 2.6f, 4.6f, 0.45f, Red);
            }
            if (warning)
            {
                c.P.Label("ENCORE PERMIS...", (int)hunterX, 70, Orange);
            }
            // The labels above the hunter are orange during the warning, red from 2.7 to 4.7, and
            // lime from 4.7 to 6.8.
            if (c.T >= 2.7f && c.T < 4.7f)
            {
                c.P.Label("IL BOUGE : ENTENDU !", (int)hunterX, 70, Red);
            }
            if (c.T >= 4.7f && c.T < 6.8f)
            {
                c.P.Label("OUF...", (int)hunterX, 70, Lime);
            }
            // eyeX and eyeY are parallel arrays holding six eye positions. The loop uses
            // eyeX.Length, so both arrays must keep the same length.
            int[] eyeX = new int[6] { 12, 306, 14, 304, 112, 214 };
            int[] eyeY = new int[6] { 40, 44, 88, 92, 38, 40 };
            for (int i = 0; i < eyeX.Length; i++)
            {
                // Each eye i fades in over 0.6+0.25i .. 0.9+0.25i, opens at 2.6+0.03i, starts
                // closing at closeAt = 6.8+0.1i, and fades out over closeAt+0.25 .. closeAt+0.7.
                // For i = 5 that means fade-in over 1.85..2.15, open at 2.75, closing from 7.3,
                // and faded out by 8.0.
                float closeAt = 6.8f + i * 0.1f;
                float alpha = P(c.T, 0.6f + i * 0.25f, 0.9f + i * 0.25f) * (1f - P(c.T, closeAt + 0.25f, closeAt + 0.7f));
                // open is 0 before the eye's opening time and 1 until closeAt, then drops over 0.2
                // via P.
                float open = ((c.T < 2.6f + i * 0.03f) ? 0f : ((c.T < closeAt) ? 1f : (1f - P(c.T, closeAt, closeAt + 0.2f))));
                bool heard = c.T >= 2.75f;
                // Before 2.75 the gaze wanders as round(2·sin(...)), giving -2..2. Once heard,
                // every eye looks ±2 toward the side the hunter is on.
                int gaze = (heard ? ((hunterX < eyeX[i]) ? (-2) : 2) : ((int)Math.Round(2.0 * Math.Sin(c.T * 1.7f + i * ThrowEvery))));
                // Between 2.75 and 3.6 each eye shakes by a Hash-based jitter, reseeded 30 times
                // per unit of c.T. The i*7 offset makes the eyes shake differently.
                int jitter = (heard && c.T < 3.6f) ? ((int)(Hash(i * 7 + (int)(c.T * 30f)) * 3f) - 1) : 0;
                Eye(c, eyeX[i] + jitter, eyeY[i], open, gaze, heard ? 1f : 0f, alpha * 0.9f);
            }
            if (warning)
            {
                // The countdown shows ceil(2.6 - c.T). At c.T = 0.7 that is ceil(1.9) = 2, and at
                // 1.8 it is ceil(0.8) = 1, so with the warning starting after 0.6 it shows 2 and
                // then 1.
                Banner(c, "ELLE VA ECOUTER  " + ((int)Math.Ceiling(2.6f - c.T)).ToString(), 22, Orange, 1f, 1);
            }
            if (listening)
            {
                Banner(c, "NE BOUGE PLUS", 22, White, 1f, 2);
            }
            if (c.T >= 6.9f)
            {
                c.P.Label("C'EST FINI : TU PEUX BOUGER", 160, 54, Lime);
            }
            c.Snd(0.6f, "drone");
            c.Snd(2.75f, "hit");
        }, "conc");
        Add("INVISIBLE", "IMMOBILE, ELLE DEVIENT ~INVISIBLE~ ET TA LAMPE N'Y PEUT RIEN. MEFIE-TOI DES COULOIRS TROP CALMES.", 8f, delegate(TutoCtx c)
        {
            Room(c);
            c.P.Shade(0, SY, 320, 112, 0.35f);
            // Before 5.3, visibility is 1 minus a P term over 0.8..2.6. After that it is a P term
            // over 5.3..5.45, so the creature reappears for the strike. The Max below keeps it
            // from going under 0.02.
            float visibility = ((c.T < 5.3f) ? (1f - P(c.T, 0.8f, 2.6f)) : P(c.T, 5.3f, 5.45f));
            bool striking = c.T > 5.3f && c.T < 6f;
            Robe(c, 206f, striking ? 2 : 0, flip: true, System.Math.Max(0.02f, visibility));
            if (c.T > 0.8f && c.T < 2.6f)
            {
                // Twelve dust specks near x 200..214 reposition 10 times per unit of c.T while the
                // creature goes still.
                for (int i = 0; i < 12; i++)
                {
                    c.P.Add(200 + (int)(Hash(i + (int)(c.T * 10f) * 13) * 14f), FY - (int)(Hash(i * 3 + (int)(c.T * 10f)) * 28f), 0x8A8F9Au, 0.4f);
                }
            }
            if (c.T > 0.8f && c.T < 2.6f)
            {
                c.P.Label("ELLE NE BOUGE PLUS...", 206, 74, Grey);
            }
            if (c.T >= 2.6f && c.T < 3.6f)
            {
                c.P.Label("INVISIBLE !", 206, 74, Red);
            }
            // The hunter walks from 20 to 184 over 3..5.2 with a beam 70 long. From 5.5 it is
            // replaced by Pieces.
            float hunterX = L(20f, 184f, P(c.T, 3f, 5.2f));
            if (c.T < 5.5f)
            {
                Robot(c, hunterX, Cyan, (c.T > 3f && c.T < 5.2f) ? 1 : 0);
                Beam(c, hunterX + 5f, 104f, 1f, 70f, 0.8f);
            }
            else
            {
                Pieces(c, 184f, Cyan, P(c.T, 5.5f, 5.8f), 2);
            }
            // Slash starts at 5.35, inside the 5.3..6 striking window, and the hit sound follows
            // at 5.5.
            Slash(c, 188f, 106f, c.T - 5.35f, -1f);
            if (c.T > 5.8f)
            {
                c.P.Label("TROP TARD...", 184, 84, Red);
            }
            c.Snd(5.35f, "slash");
            c.Snd(5.5f, "hit");
        }, "invis");
        Add("GENERATEURS", "UN *GENERATEUR* CASSE = ~NOIR TOTAL~. RESTEZ PRES DE SA ^SILHOUETTE VERTE^ POUR LE REPARER (PLUS VITE A PLUSIEURS).", 9.5f, delegate(TutoCtx c)
        {
            Room(c);
            // dark (2.4..8.2) starts just after broken (2.2..8.2), and both end at the same repair
            // time.
            bool dark = c.T >= 2.4f && c.T < 8.2f;
            int[] lightXs = new int[3] { 60, 150, 240 };
            foreach (int lightX in lightXs)
            {
                CeilLight(c, lightX, dark ? 0f : 1f);
            }
            // These are the four slash times. hitCount counts how many have passed, so at c.T =
            // 1.2 it is 2 and the generator shows 2/4 = 0.5, until broken forces the value to 1.
            float[] hits = new float[4] { 0.5f, 1f, 1.5f, 2f };
            int hitCount = 0;
            foreach (float hit in hits)
            {
                if (c.T >= hit)
                {
                    hitCount++;
                }
            }
            bool broken = c.T >= 2.2f && c.T < 8.2f;
            Generator(c, 226, broken ? 1f : (hitCount / 4f), broken);
            float creatureX = ((c.T < 2.6f) ? 250f : L(250f, 350f, P(c.T, 2.6f, 3.6f)));
            // striking is true within 0.25 after any of the four hits.
            bool striking = false;
            foreach (float hit in hits)
            {
                if (c.T >= hit && c.T < hit + 0.25f)
                {
                    striking = true;
                }
            }
            Robe(c, creatureX, striking ? 2 : ((c.T > 2.6f) ? 1 : 0), flip: true);
            // Each hit gets its own Slash offset, a glow lasting 0.3 after it, and its own
            // scheduled sound.
            foreach (float hit in hits)
            {
                Slash(c, 232f, 104f, c.T - hit);
                if (c.T - hit >= 0f && c.T - hit < 0.3f)
                {
                    c.P.Glow(228f, 106f, 10f, FireY, 0.6f);
                }
                c.Snd(hit, "slash");
            }
            // Cyan comes in from -20 to 196 over Bow..5, and yellow from -40 to 208 over 3.4..5.2.
            // Both are drawn only after Bow.
            float cyanX = L(-20f, 196f, P(c.T, Bow, 5f));
            float yellowX = L(-40f, 208f, P(c.T, 3.4f, 5.2f));
            if (c.T > Bow)
            {
                Robot(c, cyanX, Cyan, (c.T < 5f) ? 1 : 0);
                Robot(c, yellowX, Yellow, (c.T < 5.2f) ? 1 : 0);
            }
            // The heavy shade covers everything drawn so far. The ghost outline, the dimmed robots
            // and their beams are drawn after it so they stay visible in the dark.
            if (dark)
            {
                c.P.Shade(0, SY, 320, 112, 0.9f);
            }
            if (dark)
            {
                GenGhost(c, 226, Lime, 0.6f + 0.25f * (float)System.Math.Sin(c.T * 4f));
                if (c.T > Bow)
                {
                    Robot(c, cyanX, Cyan, (c.T < 5f) ? 1 : 0, flip: false, 0.35f);
                    Robot(c, yellowX, Yellow, (c.T < 5.2f) ? 1 : 0, flip: false, 0.35f);
                    Beam(c, cyanX + 5f, 104f, 1f, 60f, 0.7f);
                    Beam(c, yellowX + 5f, 104f, 1f, 50f, 0.7f);
                }
                // The "NOIR TOTAL" banner shows only up to AgonyTime.
                if (c.T < AgonyTime)
                {
                    Banner(c, "NOIR TOTAL", 30, Red, 1f, 2);
                }
            }
            // The repair bar fills over 5..8.2, with an "X2" mark beside it for the two hunters.
            if (c.T > 5f && c.T < 8.2f)
            {
                Bar(c, 206, 74, 40, 6, P(c.T, 5f, 8.2f), Lime);
                c.P.Text("X2", 250, 74, Lime);
                c.P.Label("REPARATION", 226, 62, Lime);
            }
            if (c.T >= 8.2f)
            {
                c.P.Label("REPARE !", 226, 74, Lime);
            }
            c.Snd(2.2f, "boom");
            c.Snd(8.2f, "coin");
        }, "gen");
        Add("LES PORTES", "UNE *PORTE FERMEE* LA BLOQUE JUSQU'A CE QU'ELLE LA DETRUISE. REGARDE UN CADRE VIDE 10 S POUR LA ^RECONSTRUIRE^.", 9f, delegate(TutoCtx c)
        {
            Room(c);
            CeilLight(c, 90);
            CeilLight(c, 240);
            // doorState is 1 before 2.5 and 0 from 2.5 to 5.6, after the door breaks. From 5.6 it
            // is P(c.T, 5.6, 8.4) while the door is rebuilt.
            float doorState = ((!(c.T < 2.5f)) ? ((!(c.T < 5.6f)) ? P(c.T, 5.6f, 8.4f) : 0f) : 1f);
            Door(c, 160, doorState);
            if (c.T > 5.6f && c.T < 8.4f)
            {
                Sparkles(c, 160f, 98f, c.T * 1.5f % 0.9f, 0.9f);
            }
            // The creature comes from 330 to 176, waits at the door until 2.8, then leaves toward
            // -30 by 4. It is not drawn from 4.1 on.
            float creatureX = ((c.T < 1.4f) ? L(330f, 176f, P(c.T, 0f, 1.4f)) : ((!(c.T < 2.8f)) ? L(176f, -30f, P(c.T, 2.8f, 4f)) : 176f));
            // The two strike windows open at the Slash times, 1.8 and 2.4.
            bool striking = c.T > 1.8f && c.T < 2.05f || c.T > 2.4f && c.T < 2.65f;
            if (c.T < 4.1f)
            {
                Robe(c, creatureX, striking ? 2 : ((c.T < 1.4f || c.T > 2.8f) ? 1 : 0), flip: true);
            }
            if (c.T > 1.4f && c.T < 1.8f)
            {
                c.P.Label("BLOQUEE !", 176, 74, Orange);
            }
            Slash(c, 164f, 100f, c.T - 1.8f);
            Slash(c, 164f, 100f, c.T - 2.4f);
            if (c.T > 4.4f)
            {
                float hunterX = L(-10f, 130f, P(c.T, 4.4f, 5.4f));
                Robot(c, hunterX, Cyan, (c.T < 5.4f) ? 1 : 0);
                if (c.T > 5.4f && c.T < 8.4f)
                {
                    // i = 0, 3, …, 24 gives nine dots from the hunter toward the door, dropping 1
                    // in y for every 6 steps of i.
                    for (int i = 0; i < 26; i += 3)
                    {
                        c.P.Blend((int)(hunterX + 3f + i), 102 - i / 6, c.Acc, 0.7f);
                    }
                    Bar(c, 140, 68, 40, 6, P(c.T, 5.6f, 8.4f), c.Acc);
                    c.P.Label("RECONSTRUCTION", 160, 56, c.Acc);
                }
            }
            if (c.T > 8.4f)
            {
                c.P.Label("PORTE REPAREE !", 160, 70, Lime);
            }
            c.Snd(1.8f, "slash");
            c.Snd(2.4f, "slash");
            c.Snd(2.5f, "boom");
            c.Snd(8.4f, "coin");
        }, "portes");
        Add("LE SANCTUAIRE", "LA *SALLE DE L'EXTRACTEUR* EST ^INTERDITE A LA CREATURE^. CE QUI EST POSE SUR L'EXTRACTEUR EST A L'ABRI.", 7f, delegate(TutoCtx c)
        {
            Room(c);
            CeilLight(c, 100);
            CeilLight(c, 270);
            // A faint lime strip from x 218 to 320 marks the floor in front of the extractor.
            c.P.Fill(218, FY, 102, 2, Lime, 0.18f);
            Extractor(c, 284, "6/9");
            if (dollMode)
            {
                Doll(c, 284f, 112f, 0, 5, flip: true, 1f, DressMustard);
            }
            else
            {
                Orb(c, 284f, 109f, 1);
            }
            c.P.Label("A L'ABRI", 284, 62, Lime);
            Crosses(c, 212);
            // Creature x has four parts: -20 to 196 over 0.3..2.2, pushed back from 196 to 174
            // over 2.2..2.7, 174 to 196 over 4..4.8, and pushed back again to 172 over 4.8..5.3.
            // Each push-back starts at a zap.
            float creatureX = ((c.T < 2.2f) ? L(-20f, 196f, P(c.T, 0.3f, 2.2f)) : ((c.T < 4f) ? L(196f, 174f, P(c.T, 2.2f, 2.7f)) : ((!(c.T < 4.8f)) ? L(196f, 172f, P(c.T, 4.8f, 5.3f)) : L(174f, 196f, P(c.T, 4f, 4.8f)))));
            Robe(c, creatureX, (c.T < 2.2f || (c.T > 4f && c.T < 4.8f)) ? 1 : 0, flip: false);
            // proximity = max(0, 1 - (212 - x - 6)/30). It is 0 at x = 176 or less and about 0.67
            // at x = 196.
            float proximity = System.Math.Max(0f, 1f - (212f - creatureX - 6f) / 30f);
            // burn takes the larger of two fading terms, started at 2.2 and at 4.8, the two
            // contact times.
            float burn = System.Math.Max((c.T >= 2.2f) ? (1f - P(c.T, 2.2f, 2.9f)) : 0f, (c.T > 4.8f) ? (1f - P(c.T, 4.8f, 5.5f)) : 0f);
            // proximity contributes at most 0.6 to the field, and burn can lift it higher.
            Field(c, 212, System.Math.Max(proximity * 0.6f, burn));
            if (burn > 0f)
            {
                c.P.Glow(212f, 84f, 30f, 0x4AA8FFu, burn * 0.5f);
            }
            Robot(c, 256f, Yellow, 0, flip: true, 1f);
            if (c.T > 2.3f && c.T < 6f)
            {
                c.P.Label("LES CROIX LA BRULENT", 170, 68, Orange);
            }
            c.Snd(2.2f, "zap");
            c.Snd(4.8f, "zap");
        }, "sanct");
        Add("A TERRE", "UN ~COUP DE GRIFFES~ ET TU ES EN MORCEAUX. UN ALLIE RESTE {Reanim} S PRES DE TES MORCEAUX (^VERTS^) POUR TE RECONSTRUIRE.", 9f, delegate(TutoCtx c)
        {
            Room(c);
            CeilLight(c, 150);
            // Creature x goes from 330 to 172 by 1, waits at 172 until 1.8, then leaves for 350 by
            // 3. Pose 2 between 0.95 and 1.3 covers the slash at 1.
            float creatureX = ((c.T < 1f) ? L(330f, 172f, P(c.T, 0f, 1f)) : ((!(c.T < 1.8f)) ? L(172f, 350f, P(c.T, 1.8f, 3f)) : 172f));
            Robe(c, creatureX, (c.T > 0.95f && c.T < 1.3f) ? 2 : ((c.T < 1f || c.T > 1.8f) ? 1 : 0), flip: true);
            Slash(c, 154f, 104f, c.T - 1f);
            // scatter is 0 before RingSpeed, P(c.T, RingSpeed, 1.5) until 6, then 1 - P(c.T, 6, 7)
            // while the pieces come back.
            float scatter = ((c.T < RingSpeed) ? 0f : ((c.T < 6f) ? P(c.T, RingSpeed, 1.5f) : (1f - P(c.T, 6f, 7f))));
            // The whole pink robot is drawn before RingSpeed, and again once scatter is 0 after
            // 6.9. In between it is drawn as Pieces.
            if (scatter <= 0f && c.T > 6.9f)
            {
                Robot(c, 150f, Pink);
            }
            else if (c.T >= RingSpeed)
            {
                Pieces(c, 150f, Pink, scatter, 5);
            }
            else
            {
                Robot(c, 150f, Pink);
            }
            if (c.T > 1.3f && c.T < 2.6f)
            {
                c.P.Label("A TERRE !", 150, 82, Red);
            }
            if (c.T > 2.6f)
            {
                Robot(c, L(-10f, 128f, P(c.T, 2.6f, 3.8f)), Cyan, (c.T < 3.8f) ? 1 : 0);
            }
            if (c.T > 3.8f && c.T < 7f)
            {
                for (int i = 0; i < 6; i++)
                {
                    // rise cycles through [0,1) every 1.25 of c.T, with each of the six particles
                    // offset by 1/6, so they climb 22 and fade one after another.
                    float rise = (c.T * 0.8f + i / 6f) % 1f;
                    c.P.Add(140 + (int)(Hash(i) * 20f), 112 - (int)(rise * 22f), Lime, 1f - rise);
                }
                Bar(c, 130, 74, 40, 6, P(c.T, 3.8f, 6.8f), Lime);
                c.P.Label("RECONSTRUCTION", 150, 62, Lime);
            }
            if (c.T > 7f)
            {
                c.P.Ring(150f, 106f, 11f, 1f, c.Acc, 0.5f + 0.3f * (float)System.Math.Sin(c.T * 8f));
                c.P.Label("PROTEGE !", 150, 80, c.Acc);
            }
            c.Snd(1f, "slash");
            c.Snd(RingSpeed, "hit");
            c.Snd(7f, "coin");
        }, "reanim");
        Add("LE DERNIER", "PLUS QU'UN CHASSEUR DEBOUT ? *CHRONO* DE {Dernier}.{VeilChronoC} A ZERO, ~LA CREATURE GAGNE~. RECONSTRUIS UN ALLIE !", 8f, delegate(TutoCtx c)
        {
            Room(c);
            c.P.Shade(0, SY, 320, 112, 0.3f);
            Pieces(c, 80f, Yellow, 1f, 3);
            // Green stays in pieces until 6.3, then rebuilds over 6.3..7.4, the moment the clock
            // stops.
            float scatter = ((c.T < 6.3f) ? 1f : (1f - P(c.T, 6.3f, 7.4f)));
            if (scatter > 0f)
            {
                Pieces(c, 226f, Green, scatter, 7);
            }
            else
            {
                Robot(c, 226f, Green);
            }
            float hunterX = ((c.T < 5.5f) ? 150f : L(150f, 212f, P(c.T, 5.5f, 6.3f)));
            Robot(c, hunterX, Cyan, (c.T > 5.5f && c.T < 6.3f) ? 1 : 0);
            if (c.T > 0.3f && c.T < 2.8f)
            {
                Banner(c, "TU ES LE DERNIER", 24, c.Acc, 1f, 2);
            }
            // watcher turns on the frozen-clock part of the clip whenever Val returns anything
            // other than the default passed to it.
            bool watcher = Val("VeilChronoC", "") != "";
            // frozen is true from 2.6 to 4.4. During that window the puppet's last argument blinks
            // twice per unit of c.T, and PuppetBreak takes over at 4.4.
            bool frozen = watcher && c.T >= 2.6f && c.T < 4.4f;
            if (watcher)
            {
                if (c.T < 4.4f)
                {
                    Puppet(c, 40f, 1f, eyes: true, -1f, flip: false, 1f, frozen && c.T * 2f % 1f < 0.5f);
                }
                else
                {
                    PuppetBreak(c, 40f, c.T - 4.4f);
                }
                if (frozen)
                {
                    c.P.Label("VEILLEUR : CHRONO BLOQUE", 160, 72, Ice);
                }
                else if (c.T >= 4.4f && c.T < 5.6f)
                {
                    c.P.Label("DETRUIT : LE TEMPS REPART", 160, 72, Orange);
                }
                c.Snd(4.4f, "hit");
            }
            if (c.T < 7.4f)
            {
                // clockT follows c.T, but with the watcher it holds at 2.6 during the freeze and
                // then runs 3.9/2.1 ≈ 1.86 times as fast. At c.T = 6.5 it is back to 2.6 + 2.1 ×
                // 1.86 ≈ 6.5, so the countdown ends where it would have without the freeze.
                float clockT = ((!watcher || c.T < 2.6f) ? c.T : ((c.T < 4.4f) ? 2.6f : (2.6f + (c.T - 4.4f) * 3.9f / 2.1f)));
                // Seconds are rounded up from L(120, 8, ...), the two ends being 2:00 and 0:08.
                int seconds = (int)Math.Ceiling(L(120f, 8f, P(clockT, 0.5f, 6.5f)));
                // Formats whole minutes and zero-padded seconds: 75 gives "1:15" and 8 gives
                // "0:08".
                string readout = (seconds / 60).ToString() + ":" + (seconds % 60).ToString("00");
                // Ice while frozen takes precedence over red, even at 10 seconds or less. The red
                // edge tint below depends on seconds alone.
                uint color = (!frozen) ? ((seconds <= 10) ? Red : Orange) : Ice;
                c.P.Fill(126, 46, 68, 20, 0x05040Au, 0.8f);
                c.P.TextC(readout, 160, 49, color, 2);
                if (seconds <= 10)
                {
                    EdgeTint(c, Red, 0.5f);
                }
            }
            else
            {
                c.P.Label("CHRONO STOPPE !", 160, 52, Lime);
            }
            // Three ticks at 5.6, 6 and 6.4, in the final seconds, are added to c.Sfx directly.
            if (c.At(5.6f) || c.At(6f) || c.At(6.4f))
            {
                c.Sfx.Add("tick");
            }
            c.Snd(7.4f, "coin");
        }, "dernier");
        Add("MINI-MONSTRES", "CHAQUE VICTOIRE AJOUTE UN *MINI-MONSTRE*. S'IL T'ATTRAPE, IL ~T'EMPORTE~. TA ^LAMPE^ LE FAIT DISPARAITRE.", 8.5f, delegate(TutoCtx c)
        {
            Room(c);
            CeilLight(c, 110);
            CeilLight(c, 250);
            if (c.T > 0.2f && c.T < 2.6f)
            {
                c.P.Label("+1 PAR VICTOIRE DES CHASSEURS", 160, 24, Orange);
            }
            Poof(c, 262f, 106f, c.T - 0.5f);
            bool carried = c.T >= 2.8f && c.T < 5.2f;
            // The mini goes from 262 to 116 over 1.2..2.8, then carries the hunter from 116 to 252
            // until 5.2. Over the same window the hunter's x runs from 104 to 240, staying 12
            // behind.
            float miniX = ((c.T < 1.2f) ? 262f : ((c.T < 2.8f) ? L(262f, 116f, P(c.T, 1.2f, 2.8f)) : ((!(c.T < 5.2f)) ? 252f : L(116f, 252f, P(c.T, 2.8f, 5.2f)))));
            float hunterX = ((c.T < 1.5f) ? 120f : ((c.T < 2.8f) ? L(120f, 104f, P(c.T, 1.5f, 2.8f)) : ((!(c.T < 5.2f)) ? 240f : L(104f, 240f, P(c.T, 2.8f, 5.2f)))));
            if (c.T > 0.6f && c.T < 5.4f)
            {
                Mini(c, miniX, !carried);
            }
            Poof(c, 252f, 106f, c.T - 5.4f);
            // While carried, lift = 6 + round(1.5·sin(c.T·6)), giving 4..8. It is subtracted from
            // FY and from the glow's y to raise the hunter.
            int lift = (carried ? (6 + (int)Math.Round(Math.Sin(c.T * 6f) * 1.5)) : 0);
            if (carried)
            {
                c.P.Glow(hunterX, 106 - lift, 14f, 0xFF8A20u, 0.5f);
            }
            // The flip argument is true until 2.8, so the hunter faces the other way once carried.
            Robot(c, hunterX, Cyan, (c.T > 1.5f && c.T < 2.8f) ? 1 : 0, c.T < 2.8f, 1f, FY - lift);
            if (carried)
            {
                c.P.Label("EMPORTE !", (int)hunterX, 80, Orange);
            }
            Robot(c, 50f, Yellow);
            // The yellow hunter's lamp comes on at 5.8. The second mini reaches 204 at 7.2, where
            // Poof and the poof sound start.
            bool lampOn = c.T > 5.8f;
            Beam(c, Typing, 104f, 1f, 150f, lampOn ? 1f : 0f);
            if (c.T > 6f && c.T < 7.2f)
            {
                Mini(c, L(330f, 204f, P(c.T, 6f, 7.2f)), flip: true);
            }
            Poof(c, 204f, 106f, c.T - 7.2f);
            if (c.T > 7.2f)
            {
                c.P.Label("POUF !", 204, 84, Orange);
            }
            c.Snd(0.5f, "poof");
            c.Snd(2.8f, "grab");
            c.Snd(7.2f, "poof");
        }, "minis");
        Add("C'EST PARTI !", "^VICTOIRE^ : L'OBJECTIF. ~DEFAITE~ : TOUS A TERRE. *F1* : REVOIR CE TUTORIEL. BONNE CHANCE...", 6f, delegate(TutoCtx c)
        {
            Stars(c);
            c.P.TextC("VICTOIRE", 90, 30, Lime, 2, 1f, shadow: true);
            c.P.TextC("OBJECTIF ATTEINT", 90, 48, Grey);
            c.P.TextC("DEFAITE", 230, 30, Red, 2, 1f, shadow: true);
            c.P.TextC("TOUS A TERRE", 230, 48, Grey);
            if (Blink(c.T, 1.8f))
            {
                c.P.TextC("BONNE CHANCE !", 160, 70, c.Acc, 2, 1f, shadow: true);
            }
            uint[] colors = new uint[4] { Cyan, Yellow, Green, Pink };
            for (int i = 0; i < 4; i++)
            {
                // Four robots stand at 112, 144, 176 and 208, with every odd-indexed one flipped.
                Robot(c, 112 + i * 32, colors[i], 0, i % 2 == 1);
            }
            c.Snd(0.1f, "coin");
        });
    }
}
