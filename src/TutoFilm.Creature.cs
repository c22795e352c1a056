/*
 * Builds the creature-side tutorial as an ordered run of chapters. Each chapter is registered
 * through Add with a title, a caption, a length in seconds, a drawing delegate and sometimes a
 * short tag. The delegate gets a TutoCtx whose T is the time inside the chapter. From T alone it
 * redraws the whole scene through c.P and the TutoFilm helpers, and pairs each event time with a
 * sound name through c.Snd. The order of the Add calls sets the playing order.
 * BuildTelsarixCreature, when its condition holds, and BuildPuppetCreatureChapter insert further
 * chapters at fixed points in that sequence.
 */
using System;
using UnityEngine;
using UnityEngine.InputSystem;
using Photon.Pun;

#pragma warning disable CS0618

namespace NorteRix
{
    internal sealed partial class TutoFilm
    {
        /// <summary>
        /// Only registers chapters and draws nothing itself. Each delegate runs later, once per
        /// rendered frame of its chapter.
        /// </summary>
        private void BuildCreature()
        {
            // Les lambdas ecrivent TutoFilm.Room, TutoFilm.dollMode... : ce nom designe ici ce film-ci (les membres statiques restent joignables).
            TutoFilm TutoFilm = this;
            Add("BIENVENUE", "TU ES *LA CREATURE*. METS LES CHASSEURS ~TOUS A TERRE~ AVANT QU'ILS NE REMPLISSENT LEUR OBJECTIF.", 6f, delegate(TutoCtx c)
            {
                TutoFilm.Stars(c);
                // p eases the first 0.6 s into a slide that drops TUTORIEL from y -10 to 22 and
                // CREATURE from -30 to 32, so both titles enter from above the frame.
                float p = TutoFilm.Ease(TutoFilm.P(c.T, 0f, 0.6f));
                c.P.TextC("TUTORIEL", 160, (int)TutoFilm.L(-10, 22, p), TutoFilm.Grey, 1, 1f, false);
                c.P.TextC("CREATURE", 160, (int)TutoFilm.L(-30, 32, p), c.Acc, 3, 1f, true);
                TutoFilm.Robe(c, 160f, 0, false, TutoFilm.P(c.T, 0.4f, 1.4f), 2, null, true, TutoFilm.FY);
                // Four hunter colours, indexed by i, so each runner keeps its colour as it spreads
                // outward.
                uint[] cols = new uint[]
                {
                    TutoFilm.Cyan,
                    TutoFilm.Yellow,
                    TutoFilm.Green,
                    TutoFilm.Pink
                };
                for (int i = 0; i < 4; i++)
                {
                    // The offset grows by 30 px per second, starting at 40, 54, 68 and 82. Even
                    // indices go left and odd ones go right, and the flip flag follows the same
                    // parity.
                    float sp = 40f + c.T * 30f + i * 14;
                    TutoFilm.Robot(c, (i % 2 == 0) ? (160 - sp) : (160 + sp), cols[i], 2, i % 2 == 0, 1f, TutoFilm.FY);
                }
                c.Snd(0.05f, "coin");
            });
            Add("LA TRAQUE", "*SHIFT* = SPRINT, RAPIDE MAIS ~EPUISANT~. EN COURANT, LES CHASSEURS PROCHES TE VOIENT A TRAVERS LES MURS.", 8f, delegate(TutoCtx c)
            {
                TutoFilm.Room(c);
                TutoFilm.CeilLight(c, 80, 1f);
                TutoFilm.CeilLight(c, 240, 1f);
                // The sprint window of 2 to 4.5 s drives the lit SHIFT key, the speed lines, the
                // faster animation and the rings. It also matches the middle leg of cx.
                bool fast = c.T >= 2f && c.T < 4.5f;
                // Z stays lit through walking and sprinting and goes dark at 4.5 s, when the robe
                // tires and only drifts.
                TutoFilm.Key(c, 26, 20, "Z", c.T < 4.5f);
                TutoFilm.Key(c, 12, 35, "Q", false);
                TutoFilm.Key(c, 26, 35, "S", false);
                TutoFilm.Key(c, 40, 35, "D", false);
                TutoFilm.Key(c, 58, 35, "SHIFT", fast);
                // Stamina holds at 1 until 2 s and drains to 0 by 4.5 s. After that, P(c.T, 6, 8)
                // keeps it at 0 until 6 s and refills it by 8 s, so at 7 s the bar reads 0.5.
                float stam = ((c.T < 2f) ? 1f : ((c.T < 4.5f) ? (1f - TutoFilm.P(c.T, 2f, 4.5f)) : TutoFilm.P(c.T, 6f, 8f)));
                // The exhausted label runs from 4.5 to 6.5 s, past the start of the refill at 6 s.
                bool tire = c.T >= 4.5f && c.T < 6.5f;
                c.P.Text(tire ? "EPUISEE" : "TRAQUE", 236, 22, tire ? 0x9AA0ADu : 0xFFA63Du, 1);
                TutoFilm.Bar(c, 236, 31, 72, 6, stam, TutoFilm.Orange);
                // Three legs: a walk from 110 to 150 over 2 s (20 px/s), a sprint from 150 to 270
                // over 2.5 s (48 px/s), then a slow drift from 270 to 285 until 8 s.
                float cx = ((c.T < 2f) ? TutoFilm.L(110f, 150f, TutoFilm.P(c.T, 0f, 2f)) : ((c.T < 4.5f) ? TutoFilm.L(150f, 270f, TutoFilm.P(c.T, 2f, 4.5f)) : TutoFilm.L(270f, 285f, TutoFilm.P(c.T, 4.5f, 8f))));
                if (fast)
                {
                    // Four speed lines trail behind cx. Each one sits 5 px higher and 5 px further
                    // back than the last, so they stack as a fan behind the robe.
                    for (int j = 0; j < 4; j++)
                    {
                        c.P.Line(cx - TutoFilm.BurstAt - j * 5, 106 - j * 5, cx - 22f - j * 5, 106 - j * 5, c.Acc, 0.45f);
                    }
                }
                // c.T is scaled by 1.8 only for the Robe call, which speeds up its animation
                // during the sprint. It is restored straight after, because the rings and labels
                // below must read the real time, or their windows would shift.
                float ts = c.T;
                if (fast) c.T *= 1.8f;
                TutoFilm.Robe(c, cx, 1, false, 1f, 1, null, true, TutoFilm.FY);
                c.T = ts;
                if (fast) TutoFilm.RingsWhile(c, cx, 102f, 2f, 4.5f, 0.4f, TutoFilm.Red);
                if (c.T > 2.4f && c.T < 4.5f) c.P.Label("ILS T'ENTENDENT COURIR", (int)cx, 72, TutoFilm.Red);
                if (c.T >= 4.5f && c.T < 6.5f) c.P.Label("EPUISEE...", (int)cx, 72, TutoFilm.Grey);
            });
            // The button shows pressed twice: once for the hit near 1 s and once for the miss at 5
            // s.
            Add("TES GRIFFES", "*CLIC GAUCHE* : GRIFFES. ~UN COUP = UN CHASSEUR A TERRE~, PUIS {Recup} S DE RECHARGE. LE X BLANC = TOUCHE.", 7f, delegate(TutoCtx c)
            {
                TutoFilm.Room(c);
                TutoFilm.CeilLight(c, 150, 1f);
                TutoFilm.MouseIcon(c, 14, 24, 0, (c.T > 1f && c.T < TutoFilm.Speed) || (c.T > 5f && c.T < 5.25f));
                c.P.Text("CLIC GAUCHE", 32, 29, TutoFilm.Grey);
                // The robe stands at 110 until 1 s, then lunges 40 px to 150 in 0.2 s, arriving as
                // the hunter breaks.
                float rx = ((c.T < 1f) ? 110f : TutoFilm.L(110f, 150f, TutoFilm.P(c.T, 1f, 1.2f)));
                // The attack pose covers the hit at 1 to 1.5 s and the miss at 5 to 5.4 s.
                bool atk = (c.T > 1f && c.T < 1.5f) || (c.T > 5f && c.T < 5.4f);
                TutoFilm.Robe(c, rx, atk ? 2 : 0, false, 1f, 1, null, true, TutoFilm.FY);
                float sl = TutoFilm.P(c.T, 1.2f, 1.5f);
                // The yellow hunter steps from 180 to 170 until 1.2 s. From then on it is replaced
                // at the same x by Pieces, whose progress sl runs from 0 to 1 over 1.2 to 1.5 s.
                if (c.T < 1.2f) TutoFilm.Robot(c, TutoFilm.L(180f, 170f, TutoFilm.P(c.T, 0f, 1.2f)), TutoFilm.Yellow, 1, true, 1f, TutoFilm.FY);
                else TutoFilm.Pieces(c, 170f, TutoFilm.Yellow, sl, 1, 1f);
                TutoFilm.Slash(c, 166f, 102f, c.T - TutoFilm.HoldTime, 1f);
                if (c.T > 1.2f && c.T < TutoFilm.ThrowEvery)
                {
                    // The two diagonals span (162, 92) to (176, 106), drawing a 14 px X centred at
                    // (169, 99) over the downed hunter.
                    c.P.Line(162f, 92f, 176f, 106f, TutoFilm.White);
                    c.P.Line(176f, 92f, 162f, 106f, TutoFilm.White);
                }
                if (c.T > 1.4f && c.T < 3f) c.P.Label("A TERRE !", 170, 78, TutoFilm.Red);
                if (c.T > 1.2f && c.T < 3.8f)
                {
                    // The recharge bar fills from 1.2 to 3.8 s, so at 2.5 s it is half full.
                    TutoFilm.Bar(c, 130, 118, 40, 5, TutoFilm.P(c.T, 1.2f, 3.8f), c.Acc);
                    c.P.Text("RECHARGE", 176, 117, TutoFilm.Grey);
                }
                // A second slash at 5.1 s hits nothing. It pairs with the attack pose from 5 s and
                // the "RATE" label from 5.2 s.
                TutoFilm.Slash(c, 166f, 102f, c.T - 5.1f, 1f);
                if (c.T > 5.2f) c.P.Label("RATE", 176, 84, TutoFilm.Grey);
                c.Snd(1f, "slash"); c.Snd(1.2f, "hit"); c.Snd(5f, "whoosh");
            });
            Add("TON OUIE", "TU N'ENTENDS PAS MARCHER. ~COURIR~, ~PRENDRE~ OU ~PORTER~ UN OBJET, CLAQUER UNE PORTE : *FUMEE BLEUE* A L'ENDROIT DU BRUIT.", 9f, delegate(TutoCtx c)
            {
                TutoFilm.Room(c);
                TutoFilm.CeilLight(c, 50, 1f);
                TutoFilm.Robe(c, 46f, 0, false, 1f, 1, null, true, TutoFilm.FY);
                // The yellow hunter walks 54 px over the first 3 s, under the "MARCHE : RIEN"
                // label, and gives off no smoke, because walking is silent.
                float cx = TutoFilm.L(136f, 190f, TutoFilm.P(c.T, 0f, 3f));
                bool held = c.T >= 5f;
                // While not held, the crate is drawn before the hunter on the floor at y 114. Once
                // held from 5 s, it is drawn after the hunter, 6 px higher at 108, so it sits in
                // front of it.
                if (!held) TutoFilm.Crate(c, 206f, 114f);
                // The green hunter waits at 246 until 3 s, then runs to 296. Its puff at 3.3 s and
                // the "COURSE !" label mark the noise from running.
                float bx = ((c.T < 3f) ? 246f : TutoFilm.L(246f, 296f, TutoFilm.P(c.T, 3f, TutoFilm.AgonyTime)));
                // The dark band from x 124 to 324 is the hunters' side, beyond the walls at 120
                // and 226, out of the robe's sight.
                c.P.Shade(124, TutoFilm.SY, 200, 112, 0.6f);
                // Pose 1 while walking, 0 while standing from 3 s, and 3 once carrying from 5 s.
                // The x freezes at 196, beside the crate.
                TutoFilm.Robot(c, (c.T < 5f) ? cx : 196f, TutoFilm.Yellow, (c.T < 3f) ? 1 : (held ? 3 : 0), false, 0.45f, TutoFilm.FY);
                if (held) TutoFilm.Crate(c, 206f, 108f);
                TutoFilm.Robot(c, bx, TutoFilm.Green, (c.T > 3f && c.T < TutoFilm.AgonyTime) ? 2 : 0, false, 0.45f, TutoFilm.FY);
                if (c.T > 6.5f) TutoFilm.Shards(c, 300f, 108f, c.T - 6.5f, 0xCFEAFFu);
                TutoFilm.Wall(c, 120);
                TutoFilm.Wall(c, 226);
                if (c.T > 0.3f && c.T < 2.9f) c.P.Label("MARCHE : RIEN", (int)cx, 84, TutoFilm.Grey);
                // Each puff gets the time since its own event (3.3, 5 and 6.5 s), so it appears at
                // the moment its cue sounds. The glass puff is drawn 1.4 times larger.
                TutoFilm.Smoke(c, 270f, 104f, c.T - 3.3f, 3.5f, 1f);
                if (c.T > 3.3f && c.T < 5f) c.P.Label("COURSE !", 272, 80, c.Acc);
                TutoFilm.Smoke(c, 200f, 104f, c.T - 5f, 3.5f, 1f);
                if (c.T > 5f && c.T < 6.5f) c.P.Label("OBJET ATTRAPE", 196, 80, c.Acc);
                TutoFilm.Smoke(c, 300f, 106f, c.T - 6.5f, 3.5f, 1.4f);
                if (c.T > 6.5f) c.P.Label("VERRE BRISE", 286, 80, c.Acc);
                c.Snd(3.3f, "puff"); c.Snd(5f, "puff"); c.Snd(6.5f, "glass");
            });
            Add("CONCENTRATION", "*CLIC DROIT MAINTENU* : FIGEE, TU ENTENDS ^TOUT CE QUI BOUGE^... MAIS ILS ~TE VOIENT EN ROUGE~. {Conc} S MAX.", 8.5f, delegate(TutoCtx c)
            {
                TutoFilm.Room(c);
                // The hold runs from 0.8 to 6.8 s, which is the same window the listening bar
                // drains over.
                bool on = c.T > 0.8f && c.T < 6.8f;
                TutoFilm.MouseIcon(c, 14, 24, 1, on);
                c.P.Text("MAINTENIR", 32, 29, TutoFilm.Grey);
                TutoFilm.Robe(c, 46f, on ? 3 : 0, false, 1f, 1, null, true, TutoFilm.FY);
                c.P.Shade(124, TutoFilm.SY, 200, 112, 0.6f);
                // The hunters are drawn at half strength because they sit behind the walls and are
                // sensed, not seen.
                float ghost = 0.5f;
                // 0.5 − 0.5·cos gives a smooth back-and-forth. The rates 1.2, 0.9 and 1.6 give
                // periods of about 5.2, 7.0 and 3.9 s, and the phase offsets keep the three
                // figures from moving in step.
                float sx = TutoFilm.L(136f, 200f, (float)(0.5 - 0.5 * Math.Cos(c.T * 1.2f)));
                float bx = TutoFilm.L(250f, 300f, (float)(0.5 - 0.5 * Math.Cos(c.T * 0.9f + 1f)));
                float mx = TutoFilm.L(150f, 210f, (float)(0.5 - 0.5 * Math.Cos(c.T * 1.6f + 2f)));
                TutoFilm.Robot(c, sx, TutoFilm.Yellow, 1, false, ghost, TutoFilm.FY);
                TutoFilm.Robot(c, bx, TutoFilm.Green, 1, false, ghost, TutoFilm.FY);
                TutoFilm.Mouse(c, mx, TutoFilm.Cyan, false, true, ghost, TutoFilm.FY);
                TutoFilm.Wall(c, 120);
                TutoFilm.Wall(c, 226);
                if (on)
                {
                    TutoFilm.EdgeTint(c, 0x7AB8FFu, 0.6f);
                    c.P.Label("FIGEE", 46, 74, 0x9FD0FFu);
                    // A trail step drops puffs every 0.8 s from 1 s, at the spot each figure held
                    // at that moment, so the puffs mark where they have been. At T 3 the steps are
                    // 1, 1.8 and 2.6, with ages 2, 1.2 and 0.4.
                    for (float trail = 1f; trail < Math.Min(c.T, 6.8f); trail += 0.8f)
                    {
                        float age = c.T - trail;
                        TutoFilm.Smoke(c, TutoFilm.L(136f, 200f, (float)(0.5 - 0.5 * Math.Cos(trail * 1.2f))), 104f, age, 2.2f, 0.7f);
                        TutoFilm.Smoke(c, TutoFilm.L(250f, 300f, (float)(0.5 - 0.5 * Math.Cos(trail * 0.9f + 1f))), 104f, age, 2.2f, 0.7f);
                        TutoFilm.Smoke(c, TutoFilm.L(150f, 210f, (float)(0.5 - 0.5 * Math.Cos(trail * 1.6f + 2f))), 110f, age, 2.2f, 0.5f);
                    }
                    // The boxed inset in the top right shows the hunters' view. The robe sprite is
                    // tinted red and its strength pulses between 0.25 and 0.75 at 5 rad/s, while a
                    // pillar stands between it and the hunter.
                    c.P.Fill(226, 20, 88, 44, 0x05040Au, 0.9f);
                    c.P.Box(226, 20, 88, 44, TutoFilm.Red);
                    c.P.Text("CHEZ EUX :", 230, 23, TutoFilm.Grey);
                    c.P.Spr(TutoSprites.RobotA, 244, 62, false, TutoFilm.Yellow);
                    c.P.Fill(268, 32, 3, 30, 0x3A3F4Eu);
                    c.P.Spr(TutoSprites.RobeA, 292, 62, false, 0xFFFFFFu, 0.5f + 0.25f * (float)Math.Sin(c.T * 5f), 1, 0xFF2A3Au);
                }
                // The bar is full before the hold and drains over 0.8–6.8 s. After release it
                // refills only to 30%, reached at 8.5 s.
                float bar = on ? (1f - TutoFilm.P(c.T, 0.8f, 6.8f)) : ((c.T >= 6.8f) ? TutoFilm.P(c.T, 6.8f, 8.5f) * 0.3f : 1f);
                TutoFilm.Bar(c, 60, 46, 60, 5, bar, 0x9FD0FFu);
                c.P.Text("ECOUTE", 60, 37, TutoFilm.Grey);
                // The drone starts with the hold at 0.8 s.
                c.Snd(0.8f, "drone");
            }, "conc");
            Add("TON CRI", "PARFOIS UN ~CRI~ T'ECHAPPE : ILS TE VOIENT A TRAVERS LES MURS. TU ES PREVENUE 4 S AVANT.", 7f, delegate(TutoCtx c)
            {
                TutoFilm.Room(c);
                bool cry = c.T >= 3.4f;
                // The jitter seed changes 40 times per second. Outside 3.4–4.8 s the shake is 0,
                // so the robe and the scream text stay centred.
                float shk = (cry && c.T < 4.8f) ? ((TutoFilm.Hash((int)(c.T * 40f)) - 0.5f) * 3f) : 0f;
                // Pose 2 lasts only while the scream shakes, from 3.4 to 4.8 s. After that the
                // robe returns to pose 0.
                TutoFilm.Robe(c, 160f + shk, (cry && c.T < 4.8f) ? 2 : 0, false, 1f, 1, null, true, TutoFilm.FY);
                // The countdown value is 3 from 0.3 s, 2 from 1.33 s and 1 from 2.36 s. At T 2, (2
                // − 0.3) / 1.03 ≈ 1.65, which truncates to 1 and shows "2". The three steps line
                // up with the tick cues below.
                if (c.T > 0.3f && c.T < 3.4f) c.P.Label("UN CRI MONTE EN TOI... " + (3 - (int)((c.T - 0.3f) / 1.03f)), 160, 70, TutoFilm.Orange);
                // From 3.4 s, walls and two hunters appear. A second, faint, red-tinted robe is
                // drawn over the first at 160, marking what the hunters see through the walls.
                if (cry)
                {
                    TutoFilm.RingsWhile(c, 160f, 92f, 3.4f, 4.8f, 0.25f, TutoFilm.Red);
                    if (c.T < 4.8f) c.P.TextC("AAAARGH !", 160 + (int)shk, 28, TutoFilm.Red, 2, 1f, true);
                    TutoFilm.Wall(c, 96);
                    TutoFilm.Wall(c, 224);
                    TutoFilm.Robot(c, 46f, TutoFilm.Yellow, 0, false, 1f, TutoFilm.FY);
                    TutoFilm.Robot(c, 276f, TutoFilm.Green, 0, true, 1f, TutoFilm.FY);
                    TutoFilm.Robe(c, 160f, 0, false, 0.45f, 1, 0xFF2A3Au, false, TutoFilm.FY);
                    if (c.T > 4.8f) c.P.Label("ILS TE VOIENT !", 160, 70, TutoFilm.Red);
                }
                if (c.At(0.3f) || c.At(1.33f) || c.At(2.36f)) c.Sfx.Add("tick");
                c.Snd(3.4f, "scream");
            }, "cri");
            Add("INVISIBLE", "IMMOBILE {Invis} S : TU DEVIENS ^INVISIBLE^ ET LES LAMPES NE T'AVEUGLENT PLUS. PARFAIT POUR UNE EMBUSCADE.", 8.5f, delegate(TutoCtx c)
            {
                TutoFilm.Room(c);
                c.P.Shade(0, TutoFilm.SY, 320, 112, 0.3f);
                // The invisible effect runs from 3.5 to 6.4 s. The strike pose then takes over
                // from 6.4 to 6.9 s.
                bool fx = c.T >= 3.5f && c.T < 6.4f;
                bool swing = c.T >= 6.4f && c.T < 6.9f;
                // During fx the robe is drawn at 0.3 strength and otherwise at full strength.
                TutoFilm.Robe(c, 206f, swing ? 2 : 0, true, fx ? 0.3f : 1f, 1, null, true, TutoFilm.FY);
                // The label shows 3 at 0.5 s, 2 at 1.5 s and 1 at 2.5 s. It never shows 0, because
                // it stops at 3.5 s, when fx starts.
                if (c.T > 0.5f && c.T < 3.5f) c.P.Label("IMMOBILE... " + (3 - (int)(c.T - 0.5f)), 206, 74, TutoFilm.Grey);
                // From 4 s, the lamp hunter walks from 20 to 184 over 2.2 s with its beam on,
                // passing in front of the hidden robe.
                float hideT = TutoFilm.P(c.T, 4f, 6.2f);
                float bx = TutoFilm.L(20f, 184f, hideT);
                // Until 6.6 s the hunter and its beam are drawn. From then on it breaks into
                // Pieces at 184 over 0.3 s, on the "hit" cue.
                if (c.T < 6.6f)
                {
                    TutoFilm.Robot(c, bx, 0x5FE3FF, (c.T > 4f && c.T < 6.2f) ? 1 : 0, false, 1f, TutoFilm.FY);
                    if (c.T > 4f) TutoFilm.Beam(c, bx + 5f, 104, 1f, 70f, 0.8f);
                }
                else
                {
                    TutoFilm.Pieces(c, 184f, TutoFilm.Cyan, TutoFilm.P(c.T, 6.6f, 6.9f), 4);
                }
                if (fx)
                {
                    for (int j = 0; j < 40; j++)
                    {
                        float a = j * 0.157f;
                        float r = 120f + TutoFilm.Hash(j + (int)(c.T * 3f)) * 30f;
                        // 40 steps of 0.157 rad cover about 6.28 rad, a full ring. The ring is
                        // stretched 1.4 horizontally and 0.6 vertically around (160, 72). Its
                        // radius jitter is re-seeded three times per second.
                        c.P.Disc(160f + (float)Math.Cos(a) * r * 1.4f, 104 - 32 + (float)Math.Sin(a) * r * 0.6f, 14f, 0x6A6F7A, 0.08f);
                    }
                    c.P.Label("INVISIBLE", 160, 24, TutoFilm.Grey);
                    if (c.T > 4.6f && c.T < 6.2f) c.P.Label("SA LAMPE NE FAIT RIEN", (int)bx + 30, 74, TutoFilm.Lime);
                }
                // The slash starts at 6.45 s, with the "slash" cue, just after the strike pose
                // begins.
                TutoFilm.Slash(c, 188f, 106f, c.T - 6.45f, -1f);
                if (c.T > 6.8f) c.P.Label("EMBUSCADE !", 184, 84, TutoFilm.Red);
                c.Snd(6.45f, "slash"); c.Snd(6.6f, "hit");
            }, "invis");
            Add("OMBRE ET LAMPES", "LES ~LUMIERES S'ETEIGNENT~ OU TU ENTRES. MAIS UN FAISCEAU DE *LAMPE* DANS LES YEUX T'~AVEUGLE~.", 7f, delegate(TutoCtx c)
            {
                TutoFilm.Room(c);
                // The robe enters from 350 to 210 by 2.2 s, waits until 3.6 s, steps to 192, then
                // backs off from 192 to 250 over 4.4 to 5.4 s, after the beam blinds it.
                float rx = ((c.T < 2.2f) ? TutoFilm.L(350f, 210f, TutoFilm.P(c.T, 0f, 2.2f)) : ((c.T < 3.6f) ? 210f : ((c.T < TutoFilm.AgonyTime) ? TutoFilm.L(210f, 192f, TutoFilm.P(c.T, 3.6f, TutoFilm.AgonyTime)) : TutoFilm.L(192f, 250f, TutoFilm.P(c.T, 4.4f, 5.4f)))));
                foreach (int zcx in new[] {120, 200, 280})
                {
                    // kills is when the incoming robe reaches the zone's right edge zcx + 40.
                    // Since rx covers 140 px in 2.2 s, zone 200 gets 110 / 140 × 2.2 ≈ 1.73 s.
                    // Zone 280 gets about 0.47 s, which Math.Max raises to 0.7. The 120 zone gets
                    // 99, beyond this 7 s chapter.
                    float kills = zcx >= 200 ? ((350 - (zcx + 40)) / 140f * 2.2f) : 99f;
                    float light = TutoFilm.Flicker(c.T, Math.Max(0.7f, kills));
                    // The shade covers the same 80 px zone centred on zcx, and only while that
                    // zone's light is at or below zero.
                    if (light <= 0f) c.P.Shade(zcx - 40, TutoFilm.SY, 80, 112, 0.5f);
                    TutoFilm.CeilLight(c, zcx, light);
                }
                if (c.T > 1.5f && c.T < 3.5f) c.P.Label("TA SALLE S'ETEINT", 230, 26, TutoFilm.Orange);
                TutoFilm.Robe(c, rx, (c.T < 2.2f) || (c.T > 3.6f && c.T < TutoFilm.AgonyTime) || (c.T > 4.4f) ? 1 : 0, true, 1f, 1, null, true, TutoFilm.FY);
                TutoFilm.Robot(c, 70f, TutoFilm.Cyan, 0, false, 1f, TutoFilm.FY);
                // The beam has 0 strength until 3.5 s, when the "click" cue turns the lamp on.
                TutoFilm.Beam(c, 75f, 104, 1f, 122, (c.T > 3.5f) ? 1f : 0f);
                if (c.T > TutoFilm.AgonyTime)
                {
                    // fl fades the white flash from full at AgonyTime to nothing at 5.6 s.
                    float fl = 1f - TutoFilm.P(c.T, TutoFilm.AgonyTime, 5.6f);
                    c.P.Fill(0, TutoFilm.SY, 320, 112, 0xFFFBE8, 0.8f * fl);
                    c.P.Label("AVEUGLEE !", 200, 40, TutoFilm.Red);
                }
                c.Snd(1.6f, "flicker"); c.Snd(3.5f, "click"); c.Snd(TutoFilm.AgonyTime, "zap");
            });
            Add("GENERATEURS", "LACERE UN *GENERATEUR* ({Coups} COUPS, SILHOUETTES ORANGE) : ~NOIR TOTAL~ JUSQU'A LA REPARATION. GUETTE LES REPARATEURS.", 10f, delegate(TutoCtx c)
            {
                TutoFilm.Room(c);
                // Before 2.5 s the scene returns early. That also skips the Snd calls further
                // down, but all of them are at 2.8 s or later, so no cue falls in the skipped
                // window.
                if (c.T < 2.5f)
                {
                    c.P.Shade(0, TutoFilm.SY, 320, 112, 0.5f);
                    foreach (int gx in new[] {40, 120, 210, 290})
                    {
                        // Offsetting the phase by gx keeps the four generators from pulsing
                        // together.
                        TutoFilm.GenGhost(c, gx, TutoFilm.Orange, 0.5f + 0.2f * (float)Math.Sin(c.T * 3f + gx));
                    }
                    TutoFilm.Robe(c, 160f, 0, false, 1f, 1, null, true, TutoFilm.FY);
                    c.P.Label("4 GENERATEURS", 160, 26, TutoFilm.Orange);
                    return;
                }
                // Four strikes 0.6 s apart. The same times drive the hit count, the attack
                // windows, the slashes and their sounds.
                float[] cut = new[]
                {
                    2.8f,
                    3.4f,
                    4.0f,
                    4.6f
                };
                // hits counts the strike times already passed, from 0 to 4. Passed as hits / 4, it
                // steps the generator through 0, 0.25, 0.5, 0.75 and 1. From 4.8 s, off forces 1.
                int hits = 0;
                foreach (float t in cut)
                {
                    if (c.T >= t) hits++;
                }
                bool off = c.T >= 4.8f;
                TutoFilm.CeilLight(c, 160, 1f);
                // Each strike lifts the generator a quarter, and it is fully wrecked from 4.8 s,
                // on the "boom".
                TutoFilm.Generator(c, 200, off ? 1f : (hits / 4f), off);
                bool atk = false;
                // Each strike opens a 0.25 s attack pose. The 0.6 s spacing in cut keeps these
                // windows apart.
                foreach (float t in cut)
                {
                    if (c.T >= t && c.T < t + 0.25f) atk = true;
                }
                // From 6.5 s the robe moves off its spot at 224 to lie in wait at 292. The room
                // dims and the wrecked generator shows as a lime outline.
                bool hide = c.T > 6.5f;
                if (!hide) TutoFilm.Robe(c, 224f, atk ? 2 : 0, true, 1f, 1, null, true, TutoFilm.FY);
                foreach (float t in cut)
                {
                    TutoFilm.Slash(c, 206f, 104f, c.T - t, -1f);
                    c.Snd(t, "slash");
                }
                if (c.T > 4.8f && c.T < 6.5f) c.P.Label("NOIR TOTAL CHEZ EUX !", 200, 26, TutoFilm.Red);
                if (hide)
                {
                    c.P.Shade(0, TutoFilm.SY, 320, 112, 0.6f);
                    TutoFilm.GenGhost(c, 200, TutoFilm.Lime, 0.5f);
                    // Two repairers arrive from off-screen left. Cyan goes from -20 to 176 over
                    // 6.5 to 8 s and yellow from -40 to 186 over 6.7 to 8.2 s, each dropping to
                    // pose 0 once it arrives.
                    TutoFilm.Robot(c, TutoFilm.L(-20f, 176f, TutoFilm.P(c.T, 6.5f, 8f)), TutoFilm.Cyan, c.T < 8f ? 1 : 0, false, 1f, TutoFilm.FY);
                    TutoFilm.Robot(c, TutoFilm.L(-40f, 186f, TutoFilm.P(c.T, 6.7f, 8.2f)), TutoFilm.Yellow, c.T < 8.2f ? 1 : 0, false, 1f, TutoFilm.FY);
                    TutoFilm.Robe(c, 292f, 0, true, 0.8f, 1, null, true, TutoFilm.FY);
                    if (c.T > 8.2f) c.P.Label("GUETTE-LES...", 292, 74, TutoFilm.Red);
                }
                c.Snd(4.8f, "boom");
            }, "gen");
            Add("LES PORTES", "UNE *PORTE FERMEE* TE BLOQUE : ~DETRUIS-LA~. ILS PEUVENT LA RECONSTRUIRE.", 6f, delegate(TutoCtx c)
            {
                TutoFilm.Room(c);
                TutoFilm.CeilLight(c, 90, 1f);
                TutoFilm.CeilLight(c, 240, 1f);
                // The door stays shut until 2.5 s, which matches the second slash at 2.4 s and the
                // "boom" cue at 2.5 s.
                TutoFilm.Door(c, 160, (c.T < 2.5f) ? 1f : 0f, 1f);
                // The robe comes from 330 to the door at 176 by 1.4 s, strikes twice, then walks
                // through to -30 from 2.8 s, once the door at 160 is open.
                float rx = ((c.T < 1.4f) ? TutoFilm.L(330f, 176f, TutoFilm.P(c.T, 0f, 1.4f)) : ((c.T < 2.8f) ? 176f : TutoFilm.L(176f, -30f, TutoFilm.P(c.T, 2.8f, 4.6f))));
                // Both strike windows start at their slash times, 1.8 and 2.4 s, and last 0.25 s.
                bool whack = (c.T > 1.8f && c.T < 2.05f) || (c.T > 2.4f && c.T < 2.65f);
                TutoFilm.Robe(c, rx, whack ? 2 : ((c.T < 1.4f || c.T > 2.8f) ? 1 : 0), true, 1f, 1, null, true, TutoFilm.FY);
                if (c.T > 1.4f && c.T < 1.8f) c.P.Label("BLOQUEE", 176, 74, TutoFilm.Orange);
                TutoFilm.Slash(c, 164f, 100f, c.T - 1.8f, -1f);
                TutoFilm.Slash(c, 164f, 100f, c.T - 2.4f, -1f);
                if (c.T > 2.6f) c.P.Label("PASSAGE LIBRE !", 160, 30, c.Acc);
                c.Snd(1.8f, "slash"); c.Snd(2.4f, "slash"); c.Snd(2.5f, "boom");
            }, "portes");
            // dollMode picks both the title and the caption. Only the doll caption carries
            // {HantC}.
            Add(TutoFilm.dollMode ? "LEURS POUPEES" : "LEURS ORBES", TutoFilm.dollMode ? "UNE POUPEE PORTEE ~COUINE~ : SON ~AURA ORANGE~ TE MONTRE LE PORTEUR. CE SONT ~TES ENFANTS~ : TU NE LEUR FAIS ^JAMAIS^ DE MAL. RESTE IMMOBILE PRES D'UNE POUPEE MUTILEE POUR LA ~RECOUDRE~.{HantC}" : "TES GRIFFES ~BRISENT LEURS ORBES~. LES GROSSES SE PORTENT A DEUX, LENTEMENT : DES PROIES IDEALES.", 7f, delegate(TutoCtx c)
            {
                TutoFilm.Room(c);
                TutoFilm.CeilLight(c, 100, 1f); TutoFilm.CeilLight(c, 250, 1f);
                // The carriers move from 40 to 150 over 3 s, reaching the break point just before
                // the strike.
                float cx = TutoFilm.L(40f, 150f, TutoFilm.P(c.T, 0f, 3f));
                if (!(c.T >= 3.1f))
                {
                    if (TutoFilm.dollMode)
                    {
                        // T × 1.3 splits time into 0.77 s cycles, and the aura and rings show only
                        // on even cycles. At T 0.5 the cycle is 0 and the glow is 0.55 × (1 −
                        // 0.65) ≈ 0.19. At T 1 the cycle is 1, so nothing shows.
                        if (((int)(c.T * 1.3f) & 1) == 0)
                        {
                            c.P.Glow(cx, 102, 16f, TutoFilm.Orange, 0.55f * (1f - ((c.T * 1.3f) % 1f)));
                        }
                        TutoFilm.Doll(c, cx, 101, 0, 4, false, 1f, TutoFilm.DressLilac);
                        if (((int)(c.T * 1.3f) & 1) == 0)
                        {
                            TutoFilm.Rings(c, cx, 102, (c.T * 1.3f) % 1f, TutoFilm.Orange, 0.7f);
                        }
                        TutoFilm.Robot(c, cx - 9f, TutoFilm.Yellow, 4, false, 1f, TutoFilm.FY);
                        TutoFilm.Robot(c, cx - 30f, TutoFilm.Green, 1, false, 1f, TutoFilm.FY);
                    }
                    else
                    {
                        TutoFilm.Orb(c, cx, 96f, 2, 1f);
                        TutoFilm.Robot(c, cx - 11f, TutoFilm.Yellow, 4, false, 1f, TutoFilm.FY);
                        TutoFilm.Robot(c, cx + 11f, TutoFilm.Green, 4, true, 1f, TutoFilm.FY);
                    }
                }
                else
                {
                    // After 3.1 s the carried item bursts where the strike lands at 150, and both
                    // hunters flee left, from 139 and 161 to off-screen.
                    if (TutoFilm.dollMode) TutoFilm.Stuffing(c, 150f, 100f, c.T - 3.1f, TutoFilm.DressLilac);
                    else TutoFilm.Shards(c, 150f, 96f, c.T - 3.1f, 0xC8A0FFu);
                    TutoFilm.Robot(c, TutoFilm.L(139f, -20f, TutoFilm.P(c.T, TutoFilm.Bow, 4.6f)), TutoFilm.Yellow, 2, true, 1f, TutoFilm.FY);
                    TutoFilm.Robot(c, TutoFilm.L(161f, -10f, TutoFilm.P(c.T, 3.3f, 4.8f)), TutoFilm.Green, 2, true, 1f, TutoFilm.FY);
                    if (c.T < 4.6f) c.P.Label(TutoFilm.dollMode ? "DECHIREE !" : "BRISEE !", 150, 74, TutoFilm.Red);
                }
                // The robe arrives at 2.8 s, ahead of its strike at 2.9–3.3 s, the slash at 3.0 s
                // and the break at 3.1 s.
                float dx = ((c.T < 2.8f) ? TutoFilm.L(330f, 172f, TutoFilm.P(c.T, 0.5f, 2.8f)) : 172f);
                TutoFilm.Robe(c, dx, (c.T > 2.9f && c.T < 3.3f) ? 2 : ((c.T < 2.8f) ? 1 : 0), true, 1f, 1, null, true, TutoFilm.FY);
                TutoFilm.Slash(c, 156f, 100f - 6, c.T - 3f, -1f);
                // From 5 s a fresh item fades in at 296 over 0.5 s, with sparkles.
                if (c.T > 5f)
                {
                    TutoFilm.Sparkles(c, 296f, 108f, c.T - 5f, 0.9f);
                    if (TutoFilm.dollMode) TutoFilm.Doll(c, 296f, 114, 0, 0, true, TutoFilm.P(c.T, 5f, 5.5f), TutoFilm.DressTeal);
                    else TutoFilm.Orb(c, 296f, 110, 1, TutoFilm.P(c.T, 5f, 5.5f));
                    c.P.Label("REAPPARAIT AILLEURS", 260, 84, TutoFilm.Grey);
                }
                c.Snd(3f, "slash"); c.Snd(3.1f, "glass");
            });
            Add("LE SANCTUAIRE", "LA *SALLE DE L'EXTRACTEUR* T'EST INTERDITE. COUPE-LEUR LA ROUTE AVANT QU'ILS N'Y ARRIVENT !", 6f, delegate(TutoCtx c)
            {
                TutoFilm.Room(c);
                TutoFilm.CeilLight(c, 100, 1f);
                TutoFilm.CeilLight(c, 270, 1f);
                // The extractor sits at 284 with the crosses and the field at 212 in front of it,
                // so the robe must stop short of x 212.
                TutoFilm.Extractor(c, 284, "4/9");
                TutoFilm.Crosses(c, 212);
                // The robe approaches from -20 to 196 over 0.3 to 2.2 s. It is pushed back to 174
                // by 2.7 s, holds until 4 s, then returns to 196 by 4.8 s.
                float cx = ((c.T < 2.2f) ? TutoFilm.L(-20f, 196f, TutoFilm.P(c.T, 0.3f, 2.2f)) : ((c.T < 4f) ? TutoFilm.L(196f, 174f, TutoFilm.P(c.T, 2.2f, 2.7f)) : TutoFilm.L(174f, 196f, TutoFilm.P(c.T, 4f, 4.8f))));
                TutoFilm.Robe(c, cx, (c.T < 2.2f || c.T > 4f) ? 1 : 0, false, 1f, 1, null, true, TutoFilm.FY);
                // near is 0 when the robe is 36 px or more short of the field and rises to 1 at 6
                // px. At cx 196, 1 − 10 / 30 ≈ 0.67. At 174 it clamps to 0.
                float near = Math.Max(0f, 1f - (212f - cx - 6f) / 30f);
                // After 2.2 s the field's value is the larger of near and this fade, which drops
                // from 1 to 0 over 2.2–2.9 s. This keeps the field lit while the robe backs away.
                float fade = 1f - TutoFilm.P(c.T, 2.2f, 2.9f);
                TutoFilm.Field(c, 212, Math.Max(near, (c.T >= 2.2f) ? fade : 0f));
                if (c.T >= 2.2f && fade > 0f) c.P.Glow(212f, 84, 30f, 0x4AA8FF, fade * 0.5f);
                TutoFilm.Robot(c, 258f, TutoFilm.Yellow, 0, true, 1f, TutoFilm.FY);
                if (c.T > 2.3f) c.P.Label("INTERDIT !", 196, 68, 0x6AB8FF);
                c.Snd(2.2f, "zap");
            }, "sanct");
            Add("LES SOURIS", "ILS PEUVENT DEVENIR DES ~SOURIS~ SILENCIEUSES. ECOUTE LES *COUINEMENTS*, LES TROUS QUI *GRATTENT*, LE VERRE QUI SE *BRISE*.", 8f, delegate(TutoCtx c)
            {
                TutoFilm.Room(c);
                TutoFilm.CeilLight(c, 80, 1f);
                TutoFilm.CeilLight(c, 240, 1f);
                TutoFilm.Wall(c, 166);
                // The hole sits at 156, just left of the wall at 166, which is where the mouse
                // runs.
                TutoFilm.Hole(c, 156, 0f, TutoFilm.floorCol);
                TutoFilm.Robe(c, 290f, 0, true, 1f, 1, null, true, TutoFilm.FY);
                // trans runs from 0.6 s to HoldTime. The hunter fades out as trans grows, while
                // the mouse fades in at 1.5 times that rate, so it is full at two-thirds of the
                // change.
                float trans = TutoFilm.P(c.T, 0.6f, TutoFilm.HoldTime);
                if (c.T < TutoFilm.HoldTime) TutoFilm.Robot(c, 60f, TutoFilm.Yellow, 0, false, 1f - trans, TutoFilm.FY);
                TutoFilm.Sparkles(c, 60f, 106f, c.T - 0.6f, 0.9f);
                // The mouse shows from 0.7 s and runs from 60 to the hole at 154 over 1.2 to 2.6
                // s, then vanishes into it.
                if (c.T > 0.7f && c.T < 2.6f) TutoFilm.Mouse(c, TutoFilm.L(60f, 154f, TutoFilm.P(c.T, 1.2f, 2.6f)), TutoFilm.Yellow, false, c.T > 1.2f, Math.Min(1f, trans * 1.5f), TutoFilm.FY);
                if (c.T > 0.7f && c.T < 2f) TutoFilm.Rings(c, 60f, 110, c.T - 0.7f, 0xFF9AB0, 0.7f);
                if (c.T > 0.7f && c.T < 2f) c.P.Label("COUIC !", 60, 84, 0xFF9AB0);
                if (c.T > 2.6f && c.T < 3.8f) TutoFilm.Rings(c, 156f, 110, c.T - 2.6f, TutoFilm.Orange, 0.7f);
                if (c.T > 2.6f && c.T < 3.8f) c.P.Label("GRATT GRATT", 156, 84, TutoFilm.Orange);
                TutoFilm.Crate(c, 250f, 114f);
                // The green mouse pushes a ball from 190 to 240 over 4 to 5.6 s. The ball's last
                // argument follows mx × 0.3, so it changes with the distance rolled.
                if (c.T > 4f && c.T < 5.6f)
                {
                    float mx = TutoFilm.L(190f, 240f, TutoFilm.P(c.T, 4f, 5.6f));
                    TutoFilm.Mouse(c, mx, TutoFilm.Green, false, true, 1f, 112);
                    TutoFilm.Ball(c, mx, 108, 6f, mx * 0.3f);
                }
                // At 5.6 s the ball reaches 240 and the glass breaks there, with rings and the
                // "glass" cue.
                if (c.T >= 5.6f)
                {
                    TutoFilm.Shards(c, 240f, 108f, c.T - 5.6f, 0xCFEAFFu);
                    TutoFilm.Rings(c, 240f, 108, c.T - 5.6f, TutoFilm.Red, 1f);
                    TutoFilm.Mouse(c, 232f, TutoFilm.Green, true, false, 1f, TutoFilm.FY);
                    c.P.Label("VERRE BRISE", 240, 84, TutoFilm.Red);
                }
                c.Snd(0.65f, "squeak"); c.Snd(2.6f, "scratch"); c.Snd(5.6f, "glass");
            }, "souris");
            // The setting must be exactly the string "1". Any other value skips the chapter, and
            // so does dollMode being false.
            if (TutoFilm.dollMode && TutoFilm.Val("TelsarixOn", "0") == "1") BuildTelsarixCreature();
            Add("RECONSTRUCTION", "ILS ^RECONSTRUISENT^ UN ALLIE EN {Reanim} S PRES DE SES MORCEAUX : SURVEILLE LES CORPS. DERNIER DEBOUT : *CHRONO* DE {Dernier}{VeilChronoCr}, A ZERO ~TU GAGNES~.", 8.5f, delegate(TutoCtx c)
            {
                TutoFilm.Room(c);
                c.P.Shade(0, TutoFilm.SY, 320, 112, 0.25f);
                // The pink hunter's pieces lie fully broken at 124 for the whole chapter.
                TutoFilm.Pieces(c, 124f, TutoFilm.Pink, 1f, 2);
                // Until 2.8 s the cyan hunter rebuilds the pink one. Its bar only reaches 0.7 at
                // 2.8 s, so the rebuild is cut short. From then on the cyan hunter itself breaks,
                // over 2.8 to 3.1 s.
                if (c.T < 2.8f)
                {
                    TutoFilm.Robot(c, 104f, TutoFilm.Cyan, 0, false, 1f, TutoFilm.FY);
                    for (int j = 0; j < 6; j++)
                    {
                        // The six particles are staggered by a sixth of a cycle, each cycle
                        // lasting 1.25 s. Each one rises 22 px and fades out over its cycle.
                        float t = (c.T * 0.8f + j / 6f) % 1f;
                        c.P.Add(TutoFilm.FY + (int)(TutoFilm.Hash(j) * 20f), 112 - (int)(t * 22f), TutoFilm.Lime, 1f - t);
                    }
                    TutoFilm.Bar(c, 104, 74, 40, 6, TutoFilm.P(c.T, 0f, 2.8f) * 0.7f, TutoFilm.Lime);
                    c.P.Label("ILS LE RECONSTRUISENT !", 124, 62, TutoFilm.Lime);
                }
                else
                {
                    TutoFilm.Pieces(c, 104f, TutoFilm.Cyan, TutoFilm.P(c.T, 2.8f, 3.1f), 6);
                }
                // The robe is hidden before 1 s, then comes from 330 to 120 by 2.6 s and strikes
                // from 2.6 to 3 s.
                float cx = ((c.T < 2.6f) ? TutoFilm.L(330f, 120f, TutoFilm.P(c.T, 1f, 2.6f)) : 120f);
                if (c.T > 1f) TutoFilm.Robe(c, cx, (c.T > 2.6f && c.T < 3f) ? 2 : ((c.T < 2.6f) ? 1 : 0), true, 1f, 1, null, true, TutoFilm.FY);
                TutoFilm.Slash(c, 108f, 104f, c.T - 2.65f, -1f);
                TutoFilm.Robot(c, 296f, TutoFilm.Green, 0, true, 0.6f, TutoFilm.FY);
                if (c.T > TutoFilm.Bow)
                {
                    TutoFilm.Banner(c, "PLUS QU'UN SEUL !", 22, c.Acc, 1f, 2);
                    // The clock counts 120 down to 0 over 3.6–7.8 s and is shown as m:ss. For
                    // example, 75 gives "1:15". Ceiling keeps 0:00 from showing until the end of
                    // the window. At 10 or below the colour switches.
                    int sec = (int)Math.Ceiling(TutoFilm.L(120f, 0f, TutoFilm.P(c.T, 3.6f, 7.8f)));
                    string clock = ((sec / 60)).ToString() + ":" + ((sec % 60)).ToString("00");
                    c.P.Fill(126, 42, 68, 20, 0x05040Au, 0.8f);
                    c.P.TextC(clock, 160, 45, (sec <= 10) ? 0xFF4A5Au : 0xFFA63Du, 2, 1f, false);
                    if (c.T > 7.8f) TutoFilm.Banner(c, "TU GAGNES", 70, TutoFilm.Red, 1f, 2);
                }
                c.Snd(2.65f, "slash"); c.Snd(2.8f, "hit"); c.Snd(7.8f, "coin");
            }, "reanim");
            // Adds its chapter at this point in the order, between reconstruction and
            // mini-monsters.
            BuildPuppetCreatureChapter();
            Add("MINI-MONSTRES", "CHAQUE VICTOIRE DES CHASSEURS T'OFFRE UN *MINI-MONSTRE* QUI ~EMPORTE~ CEUX QU'IL ATTRAPE. LES LAMPES LE FONT FUIR.", 7f, delegate(TutoCtx c)
            {
                TutoFilm.Room(c);
                TutoFilm.CeilLight(c, 110, 1f);
                TutoFilm.CeilLight(c, 250, 1f);
                if (c.T > 0.2f && c.T < 2.6f) c.P.Label("+1 ALLIE PAR VICTOIRE DES CHASSEURS", 160, 24, TutoFilm.Orange);
                TutoFilm.Poof(c, 262f, 106f, c.T - 0.5f);
                bool anger = c.T >= 2.8f && c.T < 5.6f;
                // The mini appears with a puff at 262, walks to 116 over 1.2 to 2.8 s, then
                // carries the hunter back to 260 by 5.6 s, when it vanishes in a second puff.
                float mx = ((c.T < 1.2f) ? 262f : ((c.T < 2.8f) ? TutoFilm.L(262f, 116f, TutoFilm.P(c.T, 1.2f, 2.8f)) : ((c.T < 5.6f) ? TutoFilm.L(116f, 260f, TutoFilm.P(c.T, 2.8f, 5.6f)) : 260f)));
                // The hunter steps from 120 to 104 while the mini approaches. From 2.8 s it moves
                // from 104 to 248, staying 12 px behind the mini (116 to 260), so it looks
                // carried.
                float tx = ((c.T < 1.5f) ? 120f : ((c.T < 2.8f) ? TutoFilm.L(120f, 104f, TutoFilm.P(c.T, 1.5f, 2.8f)) : ((c.T < 5.6f) ? TutoFilm.L(104f, 248f, TutoFilm.P(c.T, 2.8f, 5.6f)) : 248f)));
                if (c.T > 0.6f && c.T < 5.8f) TutoFilm.Mini(c, mx, !anger, 1f, TutoFilm.FY);
                TutoFilm.Poof(c, 260f, 106f, c.T - 5.8f);
                // sin × 1.5 rounds to between -2 and 2, so the carried hunter is lifted 4 to 8 px
                // and bobs as it goes.
                int shake = anger ? (int)(6 + Math.Round(Math.Sin(c.T * 6f) * 1.5)) : 0;
                if (anger)
                {
                    // An orange copy at half strength, one pixel lower, plus a glow, forms the
                    // aura behind the carried hunter.
                    TutoFilm.Robot(c, tx, TutoFilm.Orange, 0, false, 0.5f, TutoFilm.FY - shake + 1);
                    c.P.Glow(tx, 90 + 16 - shake, 16f, 0xFF8A20, 0.7f);
                }
                // The flip flag is set before 2.8 s, while the hunter steps left, and cleared when
                // it is dragged right.
                TutoFilm.Robot(c, tx, 0x5FE3FF, (c.T > 1.5f && c.T < 2.8f) ? 1 : 0, c.T < 2.8f, 1f, TutoFilm.FY - shake);
                if (anger) c.P.Label("AURA ORANGE", (int)tx, 80, TutoFilm.Orange);
                TutoFilm.Robe(c, 40f, 0, false, 0.8f, 1, null, true, TutoFilm.FY);
                c.Snd(0.5f, "poof"); c.Snd(2.8f, "grab");
            }, "minis");
            Add("A TOI DE JOUER", "*H* : AIDE. *F1* : REVOIR CE TUTORIEL. ~VICTOIRE~ : TOUS A TERRE. BONNE CHASSE...", 6f, delegate(TutoCtx c)
            {
                TutoFilm.Stars(c);
                // H lights on one half of the blink cycle and F1 on the other, because F1 uses the
                // negated Blink, so the two keys alternate.
                TutoFilm.Key(c, 92, 30, "H", TutoFilm.Blink(c.T, 1.2f));
                c.P.Text("AIDE", 110, 33, TutoFilm.Grey);
                TutoFilm.Key(c, 180, 30, "F1", !TutoFilm.Blink(c.T, 1.2f));
                c.P.Text("TUTORIEL", 202, 33, TutoFilm.Grey);
                if (TutoFilm.Blink(c.T, 1.6f)) c.P.TextC("BONNE CHASSE...", 160, 58, c.Acc, 2, 1f, true);
                TutoFilm.Robe(c, 160f, 0, false, 1f, 1, null, true, TutoFilm.FY);
                c.Snd(0.1f, "coin");
            });
        }
    }
}
