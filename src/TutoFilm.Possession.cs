/*
 * Static drawing helpers and three scene builders for the possession and ritual tutorial clips.
 * Each builder registers clips through Add with a title, a caption, a length in seconds and a
 * lambda. The lambda redraws the whole frame from the clip time c.T through the painter c.P, and
 * it keeps no state between frames. Sounds are queued with c.Snd at fixed times that match the
 * visual beats. Scenes are layered back to front (room, lights, robe, dolls, robots, labels), so
 * moving a call changes what covers what.
 */
using System;

namespace NorteRix
{
    internal sealed partial class TutoFilm
    {
        /// <summary>
        /// A negative age draws nothing. For the first 1.6 s the doll darkens and shakes, then
        /// sparkles and smoke follow. For example, at age 0.8 k is 0.5, so the colour is halfway to
        /// near-black, the shake is halved, the pose is 2 and the alpha is 0.75.
        /// </summary>
        private static void Burning(TutoCtx c, float x, float y, float age, uint dress, int size)
        {
            if (age < 0f) return;
            var px = c.P;
            if (age < 1.6f)
            {
                // La poupée noircit et tremble dans les flammes.
                float k = age / 1.6f;
                uint col = TutoPix.Mix(dress, 0x140C08u, k);
                // The shake is multiplied by (1 - k), so it dies out as the doll blackens. The
                // pose switches from 2 to 3 at k = 0.6, which is age 0.96, and the alpha falls
                // from 1 to 0.5.
                Doll(c, x + (float)Math.Sin(age * 30f) * (1f - k), y, size, k < 0.6f ? 2 : 3, false, 1f - k * 0.5f, col);
                px.Glow(x, y - 6f, 10f, FireO, 0.7f);
                for (int i = 0; i < 4; i++)
                {
                    // Four flames sit at x-4, x-1, x+2 and x+5. Each one's height swings between 6
                    // and 14 px with its own phase i.
                    float fx = x - 4f + i * 3;
                    float h = 6f + 8f * (float)Math.Abs(Math.Sin(age * 9f + i));
                    px.Tri(fx - 2f, y, fx + 2f, y, fx, y - h, FireY, 0.7f, true);
                }
                // The "!" blinks only during the first 0.7 s.
                if (age < 0.7f && Blink(age, 10f))
                    px.TextC("!", (int)x, (int)y - 22, Red, 2, 1f, false);
            }
            else
            {
                // Étincelles, puis fumée qui monte.
                Sparkles(c, x, y - 6f, age - 1.6f, 0.8f);
                for (int i = 0; i < 3; i++)
                {
                    // s is the age of puff i since the burning phase ended, delayed 0.2 s per
                    // puff. A puff lives 2 s; it rises 14 px and grows 2 px in radius per second,
                    // and fades to zero at s = 2.
                    float s = age - 1.6f - i * 0.2f;
                    if (s < 0f || s > 2f) continue;
                    px.Disc(x + (float)Math.Sin(s * 3f + i) * 3f, y - 6f - s * 14f, 2f + s * 2f, 0x4A4650u, 0.4f * (1f - s / 2f));
                }
            }
        }

        /// <summary>
        /// A dark disc with a ring, centred 1.5 px above y. One highlight pixel sits 0.8 px from
        /// the centre at angle rot, so different rot values make the buttons look turned
        /// differently.
        /// </summary>
        private static void Button(TutoCtx c, float x, float y, float rot)
        {
            var px = c.P;
            px.Disc(x, y - 1.5f, 2.2f, 0x1A1418u, 1f);
            px.Ring(x, y - 1.5f, 2.2f, 0.8f, 0x4A4048u, 1f);
            px.Put((int)Math.Round(x + Math.Cos(rot) * 0.8), (int)Math.Round(y - 1.5f + Math.Sin(rot) * 0.8), 0x8A7A80u);
        }

        // Un tas de cendres avec des boutons, des braises et de la fumée.
        private static void Ashes(TutoCtx c, int x, float t)
        {
            var px = c.P;
            for (int i = 0; i < 8; i++)
            {
                // Eight one-pixel rows stack upward from y = 113 to 106, with widths 70, 62, ...
                // 14. Each row blends toward the lighter grey as it rises, which gives a mound
                // shape.
                int w = 70 - i * 8;
                px.Fill(x - w / 2, 113 - i, w, 1, TutoPix.Mix(0x3A3634u, 0x5A5654u, i / 8f), 1f);
            }
            // A dark 3×18 post runs from y 88 to 105 at the centre of the mound.
            px.Fill(x - 1, 88, 3, 18, 0x1A120Cu, 1f);
            for (int i = 0; i < 9; i++)
                Button(c, x - 30 + Hash(i * 17) * 60f, 112 - (int)(Hash(i * 17 + 1) * 6f), i);
            for (int i = 0; i < 6; i++)
                px.Add(x - 20 + (int)(Hash(i * 9) * 40f), 111 - (int)(Hash(i * 9 + 2) * 4f), Ember,
                    0.4f + 0.3f * (float)Math.Sin(t * 3f + i));
            for (int i = 0; i < 4; i++)
            {
                // Each puff cycles every 2 s (t * 0.5), and the four puffs are offset by a quarter
                // cycle. A puff rises from 104 to 54, grows from radius 3 to 9, and fades to zero
                // at the top. For example, at t = 1 puff 0 has k = 0.5 and sits at y 79.
                float k = (t * 0.5f + i * 0.25f) % 1f;
                px.Disc(x + (float)Math.Sin(k * 6f + i) * 5f, 104f - k * 50f, 3f + k * 6f, 0x4A4650u, 0.3f * (1f - k));
            }
        }

        // Des notes de musique qui montent et s'effacent.
        private static void Notes(TutoCtx c)
        {
            for (int i = 0; i < 5; i++)
            {
                // Five notes loop every 2.5 s, spaced a fifth of a cycle apart. Each rises from y
                // 74 to 24, fading as k goes to 1.
                float k = (c.T * 0.4f + i * 0.2f) % 1f;
                // The horizontal base is 60 plus Hash(i*23) scaled by 200, and a sine wobble of ±6
                // px is added as the note rises.
                int nx = (int)(60f + Hash(i * 23) * 200f + Math.Sin(k * 8f + i) * 6d);
                int ny = (int)(74f - k * 50f);
                // The index wraps with i % 4, so note 4 takes the same colour as note 0.
                uint col = Hunters[i % 4];
                // Each note is a head disc with a 6-pixel stem on its right and a 3-pixel flag on
                // top, all fading together.
                c.P.Disc(nx, ny, 1.6f, col, 1f - k);
                c.P.Fill(nx + 1, ny - 6, 1, 6, col, 1f - k);
                c.P.Fill(nx + 1, ny - 6, 3, 1, col, 1f - k);
            }
        }

        // La poupée possédée : ombre au sol, halo rouge et yeux allumés.
        private static void PossDoll(TutoCtx c, float x, int mode, bool flip, bool raised, float eyes = 1f, float a = 1f, int y = 114)
        {
            // The ground shadow and the two red side dots appear only when the doll stands at
            // floor height FY and its eyes are lit. Dolls drawn at other y, such as the held ones
            // at 114 - 13, skip them.
            if (y == FY && eyes > 0f)
            {
                c.P.Fill((int)x - 9, y - 1, 19, 2, 0x050003u, 0.75f * a * eyes);
                c.P.Fill((int)x - 11, y - 1, 2, 1, 0xFF2010u, 0.7f * a * eyes);
                c.P.Fill((int)x + 10, y - 1, 2, 1, 0xFF2010u, 0.7f * a * eyes);
            }
            // The halo's alpha is scaled by eyes, so eyes = 0 removes it. The body is drawn after
            // the halo and before the eye pixels, so the eyes end up on top.
            c.P.Glow(x, y - 8, 7f, EvilRed, 0.22f * a * eyes);
            Telsarix(c, x, mode, flip, raised, a, y);
            if (eyes > 0f)
            {
                // The pulse runs between 0.5 and 1.0 with a period of about 1.57 s (2π / 4).
                float pulse = 0.75f + 0.25f * (float)Math.Sin(c.T * 4f);
                c.P.Glow(x, y - 11, 3f, EvilRed, 0.7f * a * eyes * pulse);
                c.P.Add((int)x - 1, y - 11, EvilRed, a * eyes);
                c.P.Add((int)x + 1, y - 11, EvilRed, a * eyes);
            }
        }

        // L'âme qui vole en arc d'un point à l'autre.
        private static void SoulFly(TutoCtx c, float x0, float y0, float x1, float y1, float k)
        {
            // Nothing is drawn unless k is strictly between 0 and 1. Callers pass a progress value
            // over a time window, so the soul shows only during that window.
            if (k <= 0f || k >= 1f) return;
            for (int i = 0; i < 5; i++)
            {
                // Five glows form a trail. Each one is 0.04 of progress behind the one before,
                // clamped at 0, so the tail bunches at the start point early on.
                float s = Math.Max(0f, k - i * 0.04f);
                float sx = L(x0, x1, s);
                // The sine term lifts the path into an arc. The lift is zero at both ends and the
                // full 22 px at s = 0.5.
                float sy = L(y0, y1, s) - (float)Math.Sin(s * Math.PI) * 22f;
                // The head glow is the largest and brightest (radius 4, alpha 0.8). The last one
                // has radius 1.6 and alpha 0.24.
                c.P.Glow(sx, sy, 4f - i * 0.6f, 0xFF2030u, 0.8f - i * 0.14f);
            }
        }

        // ---------------------------------------------------- petite fille -
        private void BuildPossessHunter()
        {
            // A 10 s clip seen from the hunter's side: the creature leaves its robe, lights up a
            // doll, stabs the hunter and walks off as he flees leaving blood.
            Add("LA POUPEE POSSEDEE",
                "LA CREATURE PEUT ~SAUTER DANS UNE POUPEE~ : SES YEUX-BOUTONS S'ALLUMENT EN ROUGE, UN HALO ET UN CERCLE D'OMBRES L'ENTOURENT. ELLE A UN ~COUTEAU~ : TU SAIGNES ET ^TU BOITES^. MAIS ^ELLE NE T'ENTEND PAS^, ET DANS LE NOIR ^ELLE Y VOIT AUSSI MAL QUE TOI^. SA ROBE, INVISIBLE, RESTE FIGEE.", 10f, c =>
            {
                Room(c);
                CeilLight(c, 70, 1f); CeilLight(c, 230, 1f);
                float dollX = 40f;
                // At 1.6 s the robe switches to its frozen, 0.25-alpha look and the soul leaves
                // it. This matches the "whoosh" cue at the same time.
                bool hasKnife = c.T >= 1.6f;
                Robe(c, dollX, hasKnife ? 3 : 0, false, hasKnife ? 0.25f : 1f, 1,
                    hasKnife ? (uint?)0x5A5F70u : null, !hasKnife);
                if (hasKnife)
                    c.P.Label("INVISIBLE, FIGEE", (int)dollX, 74, Grey);

                // The soul flies from the robe at (40, 90) to the doll at (160, 103) between 1.6
                // and 2.6 s.
                SoulFly(c, dollX, 90f, 160f, 103f, P(c.T, 1.6f, 2.6f));

                // The eye intensity ramps from 2.5 to 2.9 s, so the doll lights up just as the
                // soul lands.
                float sh = P(c.T, 2.5f, 2.9f);                               // la possession
                // dySh is the robot's x position. It approaches from 300 to 205 until 4.6 s, then
                // flees from 205 to 120 over 4.9 to 9.5 s.
                float dySh = c.T < 4.6f ? L(300f, 205f, P(c.T, 0.5f, 4.6f)) // la chasse
                    : L(205f, 120f, P(c.T, 4.9f, 9.5f));                      // la fuite
                // The doll stays at 160 until Bow. It then closes on dySh - 9, a target that moves
                // with the robot, and after the stab walks from 2 px past that point out to 250
                // over 5 to 8 s.
                float dxSh = c.T < Bow ? 160f : c.T < 4.6f ? L(160f, dySh - 9f, P(c.T, Bow, 4.5f))
                    : L(dySh - 9f + 2f, 250f, P(c.T, 5f, 8f));
                // The doll raises its knife only between AgonyTime and 4.8 s. At 4.8 s it also
                // flips to face away.
                bool stumbling = c.T > AgonyTime && c.T < 4.8f;
                PossDoll(c, dxSh, c.T < Bow ? 0 : 2, flip: c.T >= 4.8f, raised: stumbling, eyes: sh);
                if (c.T > 2.6f && c.T < 3.6f)
                    c.P.Label("SES YEUX S'ALLUMENT", 160, 84, Red);

                Robot(c,
                    dySh,                                                    // touchée
                    Yellow, c.T < 4.6f ? 1 : 1, c.T < 4.6f);
                if (c.T >= 4.6f && c.T < 6f)
                {
                    // The blood glow fades over the half second after the 4.6 s stab.
                    if (c.T < 5.1f) // le sang coule juste après la prise
                        c.P.Glow(dySh, 104f, 9f, Blood,
                            0.8f * (1f - P(c.T, 4.6f, 5.1f)));
                    c.P.Label("AIE !", (int)dySh, 84, Red);
                }
                // le sang qu'elle laisse
                if (c.T > 4.8f)
                    for (float s = dySh + 6f; s < 205f; s += 9f) c.P.Put((int)s, 113, Blood);
                if (c.T > 5.6f)
                    c.P.Label("IL SAIGNE ET IL BOITE", 150, 70, Red);

                // The cue times line up with the visual beats: the soul leaves at 1.6 s, the stab
                // lands at 4.6 s, and the "AIE" appears at 4.9 s.
                c.Snd(1.6f, "whoosh");    // elle entre
                c.Snd(4.6f, "slash");     // prise
                c.Snd(4.65f, "hit");
                c.Snd(4.9f, "scream");    // aïe
            }, "possh");

            Add("LES SOURIS",
                "UNE *SOURIS* POIGNARDEE PAR LA POUPEE EST ~A TERRE SUR LE COUP~ (TES AMIS PEUVENT TE RANIMER). SI ELLE TE TROUVE : ^REPRENDS TA TAILLE^ ET ATTRAPE-LA. ELLE NE PEUT PAS ETRE PARTOUT : SI ELLE EST DANS LA POUPEE, ^SA ROBE NE CHASSE PLUS^.", 9.5f, c =>
            {
                Room(c);
                CeilLight(c, 110, 1f); CeilLight(c, 250, 1f);
                if (c.T < 4.6f)
                {
                    // The mouse runs from 250 to 150 over the first 2.2 s. It is caught at 2.4 s,
                    // when the "squeak" plays.
                    float mX = L(250f, 150f, P(c.T, 0f, 2.2f));
                    bool grabbed = c.T >= 2.4f;
                    // The doll creeps from 40 to just behind the mouse (mX - 8) by 2.3 s.
                    float dxi = L(40f, mX - 8f, P(c.T, 0.4f, 2.3f)); // elle se glisse vers la souris
                    if (!grabbed)
                        Mouse(c, mX, Cyan, true, true);
                    else
                    {
                        Mouse(c, mX, TutoPix.Mul(Cyan, 0.5f), true, false, 0.8f);
                        c.P.Glow(mX, 112f, 7f, Blood, 0.7f);
                        c.P.Label("A TERRE", (int)mX, 90, Red);
                    }
                    // Once the mouse is caught, the doll is pinned 4 px left of it. (int)(T*8) & 1
                    // toggles the raised knife every eighth of a second. For example, T = 2.5
                    // gives 20, which is even, so the knife is raised; T = 2.625 gives 21, so it
                    // is lowered.
                    PossDoll(c, grabbed ? mX - 4f : dxi, grabbed ? 0 : 2,
                        flip: false, raised: grabbed && ((int)(c.T * 8f) & 1) == 0);
                    c.Snd(2.3f, "slash");
                    c.Snd(2.4f, "squeak");
                    c.Snd(2.7f, "hit");
                    c.Snd(3.0f, "hit");
                }
                else
                {
                    // Le chasseur reprend sa taille et l'attrape.
                    float k = P(c.T, 4.6f, 6.4f);
                    float gX = L(260f, 186f, k);
                    if (c.T < 5.2f)
                        Mouse(c, 260f, Green, true, false);
                    else
                        Robot(c, gX, Green, c.T < 6.4f ? 1 : 3, true);
                    if (c.T >= 5.1f && c.T < 5.4f)
                        Sparkles(c, 260f, 106f, c.T - 5.1f, 0.9f);
                    if (c.T < 6.4f)
                    {
                        PossDoll(c, 150f, 0, false, false);
                    }
                    else
                    {
                        // The caught doll is drawn 13 px above the floor and 9 px left of the
                        // robot at 186, which is the same held offset used in the carrying scene.
                        PossDoll(c, 177f, 4, flip: true, raised: false, y: 114 - 13);
                        c.P.Label("ATTRAPEE : ELLE NE FRAPPE PLUS", 186, 78, Lime);
                    }
                    if (c.T >= 5.2f && c.T < 6.4f)
                        c.P.Label("REPRENDS TA TAILLE !", 220, 78, Lime);
                    c.Snd(5.1f, "poof");
                    c.Snd(6.4f, "grab");
                }
            }, "possm");

            Add("LUI ARRACHER SON COUTEAU",
                "ATTRAPEE, ELLE ^NE PEUT PLUS RIEN FAIRE^ : C'EST TOI QUI DECIDES. ~COGNE-LA 3 FOIS CONTRE UN MUR~ (LA CRUAUTE MONTE A CHAQUE COUP) : LE COUTEAU TOMBE ET DISPARAIT, LA CREATURE EST CHASSEE. OU ^NOIE-LA DANS L'EAU BENITE^, OU ^ENFERME-LA DANS UN COFFRE A JOUETS^.", 10f, c =>
            {
                Room(c);
                CeilLight(c, 120, 1f);
                Wall(c, 270);
                // The robot walks from 60 to 236 in 2 s and then stays by the wall drawn at 270.
                float gX = c.T < 2f ? L(60f, 236f, P(c.T, 0f, 2f)) : 236f;
                // The hit count steps up at 2.6, 3.8 and 5.0 s, the same times as the three "hit"
                // cues.
                int hits = c.T < 2.6f ? 0 : c.T < 3.8f ? 1 : c.T < 5f ? 2 : 3;
                // From 2 s on, each 1.2 s cycle counts as an impact after its first 0.45 s, until
                // 5.4 s. For example, T = 3.0 gives 1.0, which is an impact; T = 3.3 gives 0.1,
                // which is not.
                bool impact = c.T >= 2f && c.T < 5.4f && (c.T - 2f) % 1.2f > 0.45f;
                // Au troisième coup, ses yeux s'éteignent.
                float eyes = hits >= 3 ? 1f - P(c.T, 5f, 5.6f) : 1f;

                if (c.T < 5f)
                {
                    // During an impact the doll is shown at 258, against the wall. Otherwise it
                    // hangs 9 px right of the robot.
                    float dxSh = impact ? 258f : gX + 9f;
                    PossDoll(c, dxSh, 4, flip: false, raised: false, eyes: eyes, y: 101);
                    // The white flash covers only the 0.45 to 0.6 s part of each cycle, the start
                    // of the impact.
                    if (impact && (c.T - 2f) % 1.2f < 0.6f)
                        c.P.Glow(262f, 100f, 6f, 0xFFFFFFu, 0.5f);
                }
                else
                {
                    // La poupée retombe, le couteau s'efface.
                    float f = P(c.T, 5f, 7.5f);
                    Doll(c, 252f, 114f, 1, 0, true, 1f, DressLilac);
                    TKnife(c, 244f, 113f, false, false, 1f - f);
                    c.P.Fill(238, 113, 12, 1, 0x050003, 0.7f * (1f - f));
                    if (c.T < 8.5f)
                        c.P.Label("LE COUTEAU DISPARAIT : CHASSEE !", 210, 74, Lime);
                }
                Robot(c, gX, Cyan, c.T < 2f ? 4 : 3, false);
                if (hits > 0 && c.T < 5.6f)
                    c.P.Label(hits + " / 3", 236, 68, hits >= 3 ? Lime : Orange);
                if (c.T > 2f && c.T < 5f)
                    c.P.Label("ELLE NE PEUT RIEN FAIRE", 160, 84, Lime);

                c.Snd(2.6f, "hit");
                c.Snd(3.8f, "hit");
                c.Snd(5f, "hit");
                c.Snd(5.2f, "click");
                c.Snd(5.4f, "poof");
            }, "possk");
        }

        // La créature se glisse dans une poupée immobile.
        private void BuildPossessCreature()
        {
            Add("POSSEDER UNE POUPEE",
                "^CONCENTRE-TOI^ (CLIC DROIT MAINTENU) : TES POUPEES APPARAISSENT A TRAVERS LES MURS. ^VISE-EN UNE ET CLIC GAUCHE^ : TU SAUTES DEDANS, OU QU'ELLE SOIT. ~TA ROBE RESTE FIGEE~ (INVISIBLE). DEDANS, ~TU N'ENTENDS RIEN~ ET DANS LE NOIR TU VOIS AUSSI MAL QU'EUX. ^CLIC DROIT^ : RETOUR.", 10f, c =>
            {
                Room(c);
                CeilLight(c, 150, 1f);
                const int y = 24;
                // Concentration, drawn as a held right button, lasts from 0.5 to 3 s. The
                // possession itself lasts from 3.2 to 8.4 s.
                bool concentrating = c.T > 0.5f && c.T < 3f;
                bool possessed = c.T >= 3.2f && c.T < 8.4f;
                int left = 14;
                // The icon's state and highlight also cover 8.2 to 8.5 s, the right click that
                // returns. The highlight additionally covers 2.6 to 2.9 s, the left click just
                // before the 2.8 s jump.
                MouseIcon(c, left, y, concentrating || (c.T > 8.2f && c.T < 8.5f) ? 1 : 0,
                    concentrating || (c.T > 2.6f && c.T < 2.9f) || (c.T > 8.2f && c.T < 8.5f));

                // Sa robe, immobile.
                Robe(c, 40f, possessed ? 3 : 0, false, possessed ? 0.25f : 1f, 1,
                    possessed ? (uint?)0x5A5F70u : null, !possessed);
                if (possessed)
                    c.P.Label("FIGEE, INVISIBLE", 40, 74, Grey);

                // Concentrée : ses poupées brillent à travers les murs.
                if (concentrating)
                {
                    RingsWhile(c, 40f, 94f, 0.5f, 3f, 0.8f, 0x60A0FFu);
                    // After 1.6 s the nearer doll glows red to show it is aimed at. The far doll
                    // keeps its pale glow.
                    bool close = c.T > 1.6f;
                    c.P.Glow(180f, 106f, 6f, close ? EvilRed : 0xC0D0FFu, 0.5f);
                    c.P.Glow(280f, 106f, 6f, 0xC0D0FFu, 0.4f);
                    if (close) c.P.Label("CLIC GAUCHE : POSSEDER", 180, 84, Red);
                }
                // Outside the possession both dolls stand normally. During it, the lilac doll is
                // replaced by the possessed one, so only the teal doll is drawn here.
                if (c.T < 3.2f || c.T >= 8.4f)
                {
                    Doll(c, 180f, 114f, 1, 0, false, concentrating ? 0.5f : 1f, DressLilac); // la cible
                    Doll(c, 280f, 114f, 1, 0, true, concentrating ? 0.5f : 1f, DressTeal);
                }
                else
                    Doll(c, 280f, 114f, 1, 0, true, 1f, DressTeal);

                // The soul enters the doll from 2.8 to 3.3 s. It returns to the robe from 230,
                // where the doll stops walking, between 8.4 and 9.2 s.
                SoulFly(c, 40f, 90f, 180f, 103f, P(c.T, 2.8f, 3.3f));
                SoulFly(c, 230f, 103f, 40f, 90f, P(c.T, 8.4f, 9.2f));

                if (possessed)
                {
                    // The doll walks from 180 to 230 over 3.6 to 6 s and then stays put.
                    float dx = L(180f, 230f, P(c.T, 3.6f, 6f)); // elle se ballade d'un pas mou
                    // Mode 1 is used while walking and mode 0 afterwards. The knife is raised from
                    // 6.6 to 7.2 s, around the 6.7 s "slash".
                    PossDoll(c, dx, c.T < 6f ? 1 : 0, flip: false,
                        raised: c.T > 6.6f && c.T < 7.2f, 1f, 1f);
                    if (c.T > 3.4f && c.T < 6f) c.P.Label("TU ES DEDANS", (int)dx, 84, Red);
                    if (c.T >= 6.4f && c.T < 8.2f)
                    {
                        Key(c, 60, 24, "MAJ", false);
                        c.P.Label("COURIR    CLIC GAUCHE : COUTEAU", 160, 30, White);
                    }
                }
                if (c.T >= 8.4f)
                    c.P.Label("RETOUR DANS LA ROBE", 120, 70, Grey);

                c.Snd(2.8f, "whoosh"); // entrée
                c.Snd(6.7f, "slash");  // le couteau
                c.Snd(8.4f, "whoosh"); // sortie
            }, "possc");

            Add("LA CHASSE DE LA POUPEE",
                "UNE *SOURIS* QUE TU POIGNARDES EST ~A TERRE SUR LE COUP~. UN CHASSEUR, LUI, ^SAIGNE ET BOITE^ : SUIS LE SANG. ~TENUE, TU NE PEUX PLUS RIEN FAIRE~ (NI FRAPPER, NI QUITTER LA POUPEE). COGNEE 3 FOIS CONTRE UN MUR, NOYEE OU ENFERMEE DANS UN COFFRE : ~TU ES CHASSEE~ ET TU DOIS ATTENDRE.", 9.5f, c =>
            {
                Room(c);
                CeilLight(c, 100, 1f); CeilLight(c, 240, 1f);
                if (c.T < AgonyTime)
                {
                    // Elle poignarde la souris.
                    float mX = L(260f, 170f, P(c.T, 0f, 2f));
                    bool stabbed = c.T >= 2.1f;
                    if (!stabbed)
                        Mouse(c, mX, Yellow, true, true);
                    else
                    {
                        Mouse(c, mX, TutoPix.Mul(Yellow, 0.5f), true, false, 0.8f);
                        c.P.Glow(mX, 112f, 7f, Blood, 0.7f);
                        c.P.Label("A TERRE !", (int)mX, 90, Red);
                    }
                    // The pin and knife toggle pattern is the same as in the mouse scene: the doll
                    // creeps from 60 until 2 s, then stabs repeatedly from 2.1 s.
                    PossDoll(c, stabbed ? mX - 4f : L(60f, mX - 8f, P(c.T, 0.2f, 2f)), stabbed ? 0 : 2,
                        flip: false, raised: stabbed && ((int)(c.T * 8f) & 1) == 0);
                    MouseIcon(c, 14, 24, 0, c.T > 2f && c.T < 2.3f);
                    c.Snd(2f, "slash");
                    c.Snd(2.1f, "squeak");
                    c.Snd(2.5f, "hit");
                }
                else
                {
                    // Le chasseur l'emporte : elle ne peut plus rien faire.
                    float rx = L(220f, 90f, P(c.T, 4.4f, 8.6f));
                    Robot(c, rx, Green, 4, true);
                    PossDoll(c, rx - 9f, 4, flip: true, raised: false, y: 114 - 13);
                    // The mouse icon keeps switching state through Blink, showing clicks that now
                    // have no effect.
                    MouseIcon(c, 14, 24, Blink(c.T, 2f) ? 0 : 1, Blink(c.T, 4f));
                    c.P.Label("TENUE : TU NE PEUX RIEN FAIRE", (int)rx, 74, Red);
                    if (c.T > 6.4f)
                        c.P.Label("MUR, EAU BENITE OU COFFRE...", 160, 60, Orange);
                    c.Snd(4.4f, "grab");
                }
            }, "possc2");
        }

        // ------------------------------------------------ fin rituelle -----
        private void BuildRitualEnding()
        {
            // A 20.7 s ending with no id: the robe is drawn into the pentagram, explodes at Burst,
            // the candles go out, and child shadows rise.
            Add("BON TRAVAIL", Gore.EndingCaption(), 20.7f, c =>
            {
                const float Burst = 12f;
                var px = c.P;
                float t = c.T;
                Room(c);
                px.Shade(0, SY, 320, 112, 0.6f);

                // lit is a flash that starts at 1 at Burst and decays to 0 over 1.2 s.
                float lit = t >= Burst
                    ? Math.Max(0f, 1f - (t - Burst) / 1.2f) : 0f;
                // Before Burst, wk rises from 0.35 to 0.6 between 5 s and Burst, with a ±0.06
                // flicker. After Burst it restarts at 0.3 and fades to 0 between OutAt and 15.1 s.
                // The lit flash covers the jump down from about 0.6 to 0.3.
                float wk = t < Burst
                    ? 0.35f + 0.25f * P(t, 5f, Burst) + 0.06f * (float)Math.Sin(t * 9f)
                    : 0.3f * (1f - P(t, OutAt, 15.1f));
                // Le cercle s'allume pour de bon : rouge comme le pentagramme.
                px.Glow(160f, 104f, 140f, 0xFF1020u, 0.18f * wk + 0.4f * lit);
                px.Glow(160f, 110f, 60f, 0xFF3020u, 0.3f * wk + 0.5f * lit);
                CircleFloor(c, wk + lit);
                // Candles go out one every 0.5 s after OutAt, and Min keeps the count from
                // dropping below zero. For example, at OutAt + 1.2 s, (int)2.4 is 2, so 3 candles
                // stay lit.
                int litCandles = t < OutAt ? 5 : 5 - Math.Min(5, (int)((t - OutAt) / 0.5f));
                Candles(c, litCandles, wk + lit);

                bool done = t >= RitEnd;
                // Hunters 1 to 3 stand at x 54, 74 and 94. Hunter 0, at 160, is handled separately
                // below.
                for (int i = 1; i < 4; i++)
                {
                    float rx = 34 + i * 20;
                    if (done)
                    {
                        float g = t - RitEnd;
                        // After RitEnd each robot alternates between its carry and idle sprites
                        // every third of a second. Hunter i starts 0.6 + 0.12·i s in, with a phase
                        // offset of i·0.2 s, so they don't move in step.
                        bool lift = g > 0.6f + i * 0.12f && ((int)((g + i * 0.2f) * 3f) & 1) == 0;
                        c.P.Spr(lift ? TutoSprites.RobotCarry : TutoSprites.RobotA,
                            (int)rx, 120, false, Hunters[i]);
                    }
                    else
                        Robot(c, rx, Hunters[i], 0, false);
                }
                if (done)
                {
                    float g = t - RitEnd;
                    bool moving = g > 0.6f && ((int)(g * 3f) & 1) == 0;
                    c.P.Spr(moving ? TutoSprites.RobotCarry : TutoSprites.RobotA,
                        160, 120, false, Hunters[0]);
                }
                else
                    c.P.Spr(TutoSprites.RobotCarry,
                        160 + (t > 5f && t < Burst && Blink(t, 12f) ? 1 : 0), FY, false, Hunters[0]);

                // L'approche, puis la descente dans le cercle.
                float twitch = Blink(t, 10f) ? 1f : 0f;
                if (t < Burst)
                {
                    float cx, baseY = 114f;
                    int pose;
                    // The robe's path has four legs. It eases in from 350 to 238 over 0.6 to 4 s,
                    // then holds and shakes, then is dragged to 186 over 6.5 to 9 s. From 9 s
                    // baseY rises from FY by up to CRx as it sinks.
                    if (t < 4f) { cx = L(350f, 238f, Ease(P(t, 0.6f, 4f))); pose = 1; }
                    else if (t < 6.5f) { cx = 238f + (t > 5f && Blink(t, 14f) ? 1f : 0f); pose = t > 5f ? 3 : 0; }
                    else if (t < 9f) { cx = L(238f, 186f, Ease(P(t, 6.5f, 9f))); pose = 2; }
                    else { cx = 186f + twitch; pose = 2; baseY = FY + (int)(Ease(P(t, 9f, 11.6f)) * CRx); }
                    Robe(c, cx, pose, true, 1f, 1, null, true, (int)baseY);
                    if (t >= 9f)
                    {
                        // Le sol cache ses pieds quand elle s'enfonce.
                        px.Fill((int)cx - 16, 115, 32, 13, floorCol, 1f);
                        px.Fill((int)cx - 16, 114, 32, 1, floorTop, 1f);
                        CircleFloor(c, wk + lit);
                        // Two clawing arms shrink to nothing over 10.2 to 11.6 s and are skipped
                        // once a reaches 1.
                        float a = P(t, 10.2f, 11.6f);
                        if (a < 1f)
                        {
                            px.Line(cx - 6f, 114f, cx - 9f + (float)Math.Sin(t * 30f), 114f - 6f * (1f - a), 0x2A2030u, 0.9f);
                            px.Line(cx + 4f, 114f, cx + 7f + (float)Math.Sin(t * 27f), 114f - 5f * (1f - a), 0x2A2030u, 0.9f);
                        }
                    }
                    // Des fils partent des pointes de l'étoile vers elle.
                    if (t >= 5f && t < 11.2f)
                    {
                        // kp stretches the threads from the star points to the robe over 5 to 5.4
                        // s. ky is kept 18 px above min(baseY, 114), so the threads stay at floor
                        // level while the robe sinks.
                        float kp = P(t, 5f, 5.4f);
                        float kcx = cx, ky = Math.Min(baseY, 114f) - 18f;
                        for (int i = 0; i < 5; i++)
                        {
                            Star(i, out float sx, out float sy);
                            float ex = L(sx, kcx, kp), ey = L(sy - 4f, ky, kp);
                            float slack = (float)Math.Sin(t * 20f + i) * 1.2f;
                            px.Line(sx, sy - 4f, ex, ey + slack, 0xFF2030u, 0.85f);
                            px.Line(sx, sy - 5f, ex, ey + slack - 1f, 0xFF9080u, 0.35f);
                        }
                        px.Glow(kcx, ky, 14f, 0xFF2030u, 0.4f);
                    }
                    if (t >= 6.5f && t < 11f && Blink(t, 6f))
                        px.Ring(cx, Math.Min(baseY, 114f) - 20f, 6f + t * 18f % 14f, 1f, 0xFF4060u, 0.6f);
                }

                // L'explosion : des étincelles, puis de la fumée.
                if (t >= Burst)
                {
                    // The sparkles start where the robe went down, at 186.
                    Sparkles(c, 186f, 108f, t - Burst, 1.4f);
                    for (int i = 0; i < 5; i++)
                    {
                        // Five smoke puffs start 0.15 s apart. Each lives 3 s, rising 16 px and
                        // widening 4 px per second.
                        float age = t - Burst - i * 0.15f;
                        if (age < 0f || age > 3f) continue;
                        px.Disc(186f + (float)Math.Sin(age * 2f + i) * 6f, 108f - age * 16f,
                            3f + age * 4f, 0x1A1418u, 0.6f * (1f - age / 3f));
                    }
                }

                // Des ombres d'enfants se lèvent une à une.
                if (t >= ShadowAt)
                {
                    float[] srcX = { 120, 204, 228, 252, 276, 298 };
                    for (int i = 0; i < srcX.Length; i++)
                    {
                        // The six shadows rise one after another, 0.25 s apart. Each one eases in
                        // over 1.2 s.
                        float a = Ease(P(t, ShadowAt + i * 0.25f, ShadowAt + i * 0.25f + 1.2f));
                        ChildShadow(c, srcX[i], a, i);
                    }
                }
                c.Snd(0.2f, "drone");
                c.Snd(3.0f, "heart"); c.Snd(4.0f, "heart");
                c.Snd(5.0f, "zap"); c.Snd(5.2f, "zap");
                c.Snd(6.5f, "scream"); c.Snd(7.9f, "scream");
                c.Snd(9.0f, "drone");
                c.Snd(10.5f, "scream");
                c.Snd(Burst, "boom");
                // The five "puff" cues match the candles going out every 0.5 s after OutAt.
                for (int i = 0; i < 5; i++) c.Snd(OutAt + i * 0.5f, "puff");
                c.Snd(ShadowAt, "drone");
                c.Snd(18.1f, "coin");
            }, null);
        }

        // Les pointes du pentagramme, sur l'ellipse du cercle.
        private static void Star(int i, out float x, out float y)
        {
            // The angles start at π/2 and step by 72°. i = 0 gives cos 0 and sin 1, which is the
            // point at (160, CYc + about 6) on the near side of the flattened ellipse.
            double ang = Math.PI / 2 + i * Math.PI * 2d / 5d;
            x = 160f + (float)Math.Cos(ang) * CRx * 0.92f;
            y = CYc + (float)Math.Sin(ang) * 6.5f * 0.92f;
        }

        private static void CircleFloor(TutoCtx c, float glow)
        {
            var px = c.P;
            // glow is capped at 1 because wk + lit can exceed it, for example 0.3 + 1 at the
            // burst.
            uint col = TutoPix.Mix(0x6A0C12u, 0xFF2A30u, Math.Min(1f, glow));
            // 120 pixels trace an ellipse of radius 52 × 6.5 centred on (160, 121).
            for (int i = 0; i < 120; i++)
            {
                double ang = i * Math.PI * 2d / 120d;
                px.Put((int)Math.Round(160d + Math.Cos(ang) * 52d), (int)Math.Round(121d + Math.Sin(ang) * 6.5), col);
            }
            for (int i = 0; i < 5; i++)
            {
                Star(i, out float x0, out float y0);
                // Joining each point to the one two steps on produces the five strokes of a
                // pentagram.
                Star((i + 2) % 5, out float x1, out float y1);
                px.Line(x0, y0, x1, y1, col, 0.9f);
            }
        }

        // Une bougie par pointe ; les éteintes fument.
        private static void Candles(TutoCtx c, int lit, float glow)
        {
            var px = c.P;
            for (int i = 0; i < 5; i++)
            {
                Star(i, out float sx, out float sy);
                int cx = (int)Math.Round(sx);
                int cy = (int)Math.Round(sy);
                // The candle body is 3×5 px above its star point, with a wick pixel at cy - 6.
                px.Fill(cx - 1, cy - 5, 3, 5, 0x18141Au, 1f);
                px.Put(cx, cy - 6, 0x3A3034u);
                // Indices below lit keep their flame, so the candles go out from index 4 downward
                // as lit shrinks.
                if (i < lit)
                {
                    float flick = 0.8f + 0.2f * (float)Math.Sin(c.T * 13f + i * 1.7f);
                    px.Glow(cx, cy - 8, 6f + 4f * glow, 0xFF7A20u, 0.45f * flick);
                    px.Tri(cx - 1, cy - 6, cx + 1, cy - 6, cx + (float)Math.Sin(c.T * 7f + i) * 0.6f,
                        cy - 9 - 2f * glow, FireY, 0.85f, true);
                    px.Add(cx, cy - 7, FireW, 0.8f);
                }
                else
                    px.Add(cx, cy - 8 - (int)((c.T * 6f + i) % 6f), 0x5A5458u, 0.5f);
            }
        }

        // Une ombre d'enfant : corps sombre et deux yeux clairs qui clignent.
        private static void ChildShadow(TutoCtx c, float x, float a, int seed)
        {
            // Nothing is drawn when a is zero or less. a scales every layer, so the shadow fades
            // in as a whole.
            if (a <= 0f) return;
            var P = c.P;
            int sx = (int)Math.Round(x);
            // wf sways the head and the body tip by up to ±0.6 px, with a per-shadow phase set by
            // seed.
            float wf = (float)Math.Sin(c.T * 1.3f + seed) * 0.6f;
            P.Glow(sx, 104f, 13f, Blood, 0.35f * a);
            P.Tri(sx - 5, 114, sx + 5, 114, sx + wf, 101f, 0x050306u, 0.85f * a, false);
            P.Fill(sx - 3, 100, 6, 3, 0x050306u, 0.85f * a);
            P.Disc(sx + wf, 96f, 3.4f, 0x050306u, 0.9f * a);
            // Hash is re-read every half second per seed. A value above 0.92 hides the eyes, which
            // makes irregular blinks.
            if (!(Hash((int)(c.T * 2f) + seed * 17) > 0.92f))
            {
                // The eye colour blends from the body colour toward pale white with a, so the eyes
                // brighten as the shadow rises.
                P.Put(sx - 1 + (int)wf, 96, TutoPix.Mix(0x050306u, 0xFFF0F0u, a));
                P.Put(sx + 1 + (int)wf, 96, TutoPix.Mix(0x050306u, 0xFFF0F0u, a));
            }
        }
    }
}
