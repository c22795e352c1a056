/*
 * Registers tutorial film scenes about playing as a dead hunter, and holds the drawing helpers
 * those scenes use. BuildDead and BuildPuppetCreatureChapter each pass a title, a caption, a float
 * and a drawing lambda to Add, and the lambda redraws its frame from c.T alone. Val reads balance
 * values from the shared vals dictionary, with a default string when the key is absent. The same
 * values decide whether some scenes or options exist at all, and they also fill the on-screen
 * labels. Puppet, PuppetBreak, Telsarix, TKnife and ToyChest draw straight into c.P, so a caller
 * sets the draw order by the order of its calls.
 */
using System;
using UnityEngine;

namespace NorteRix
{
    /// <summary>
    /// Film de tutoriel procédural. Les valeurs d'équilibrage affichées viennent de
    /// <c>vals</c> : un texte comme « {VeilReprise} S » se met à jour si l'équilibrage change.
    /// </summary>
    sealed partial class TutoFilm
    {
        /// <summary>
        /// Calls Add once per scene, in the order written; only the body-rebuild scene is
        /// conditional, on the VeilSoinOn value.
        /// </summary>
        void BuildDead()
        {
            // — 1. Tu meurs : ton corps tombe, ton AME s'élève,
            //      le veilleur relève la tête.
            Add("TON AME", "TU ES MORT : TU DEVIENS UNE *AME*. LES VIVANTS NE TE VOIENT " +
                "NI NE T'ENTENDENT (LES AUTRES MORTS, SI). LES *VEILLEURS* ($ORANGE$) T'ATTENDENT.",
                7f, c =>
            {
                // The room and the lights are drawn first so that every figure after them paints
                // over the background.
                Room(c); CeilLight(c, 70); CeilLight(c, 250);
                // Five small fills spaced 3 px apart; i & 1 moves odd ones up a row (i=0 at y 113,
                // i=1 at y 112), giving a ragged strip rather than a straight line.
                for (int i = 0; i < 5; i++) c.P.Fill(46 + i * 3, 113 - (i & 1), 2, 1, Lime, 0.8f);
                float died = P(c.T, 0f, 0.8f);
                // The soul stays at x 52 until c.T reaches 0.8, then goes from 52 to 226 over the
                // 1 to 4.3 window.
                float rise = c.T < 0.8f ? 52f : L(52f, 226f, Ease(P(c.T, 1f, 4.3f)));
                // l'âme pâle qui monte, puis s'efface
                float wf = c.T < 4.3f ? 0.45f + 0.1f * Mathf.Sin(c.T * 6f)
                    : 0.45f * (1f - P(c.T, 4.3f, 4.8f));
                // The int flag is 1 only while the soul is travelling (1 < c.T < 4.3); the last
                // argument comes from L(122, 114, died) cast to int.
                Robot(c, rise, 0x9FDCFF, c.T > 1f && c.T < 4.3f ? 1 : 0, false, wf, (int)L(122f, 114f, died));
                // The label is keyed to (int)rise, so it moves with the soul.
                if (c.T > 1f && c.T < 2.6f) c.P.Label("AME", (int)rise, 84, 0x9FDCFF, 1f);
                // un vivant qui passe sans te voir
                float ax = L(330f, 20f, P(c.T, 0.6f, 5.6f));
                Robot(c, ax, Yellow, 1, true, 1f, 114);
                // The "?" shows only while the passer-by is within 18 px of the soul, marking the
                // moment they cross without seeing it.
                if (Mathf.Abs(ax - rise) < 18f) c.P.Label("?", (int)ax, 86, Grey, 1f);
                // le Veilleur
                float body = P(c.T, 4.6f, 5.6f);
                // From 4.5 on the Veilleur is drawn awake with eyes, and its aura copy below stops
                // being drawn.
                bool away = c.T >= 4.5f;
                // The Veilleur holds at x 236 until 5.6, then goes from 236 to 200 by 7; walk gets
                // c.T * 1.2 only from 5.6, and before that the -1 keeps the legs still.
                float hx = c.T < 5.6f ? 236f : L(236f, 200f, P(c.T, 5.6f, 7f));
                Puppet(c, hx, body, away, c.T >= 5.6f ? c.T * 1.2f : -1f, true, 1f);
                // This second call draws the aura pass over the same pose, with aura true and y
                // 114.
                if (!away) Puppet(c, hx, 0, false, -1f, true, 1f, true, 114);
                // The VEILLEUR label follows hx and is shown only between 4.5 and 6.5.
                if (c.T >= 4.5f && c.T < 6.5f) c.P.Label("VEILLEUR", (int)hx, 88, Aura, 1f);
                // The coin cue at 4.5 matches the frame where away turns true.
                c.Snd(0.1f, "blip"); c.Snd(4.5f, "coin");
            }, "ames");
            // — 2. Le pouvoir : MAINTIENS clic gauche : le cercle autour du Veilleur
            //      se remplit. « Choix définitif ».
            Add("CHOISIS BIEN", "REGARDE UN VEILLEUR ET *MAINTIENS CLIC GAUCHE*. ~CHOIX " +
                "DEFINITIF~ : TU NE PEUX PLUS EN SORTIR TANT QUE LA CREATURE NE L'A PAS " +
                "DETRUIT.", 6.5f, c =>
            {
                // px is the Veilleur's fixed x; the soul, the hold circle and the portrait are all
                // placed relative to it.
                Room(c); CeilLight(c, 200, 0.6f);
                float px = 210;
                // The soul ends 26 px left of the Veilleur (x 184), so it stops beside it rather
                // than on top of it.
                float amX = L(60f, px - 26f, Ease(P(c.T, 0f, 1.6f)));
                // lit feeds both the brightness of the aura pass and the number of circle dots.
                float lit = P(c.T, 1.8f, 3.6f);
                if (c.T < 3.6f)
                {
                    // The wobble 0.5 + 0.1·sin keeps the soul's last argument between 0.4 and 0.6.
                    Robot(c, amX, 0x9FDCFF, c.T < 1.6f ? 1 : 0, false, 0.5f + 0.1f * Mathf.Sin(c.T * 6f));
                    // le Veilleur et son halo qui s'intensifie
                    Puppet(c, px, 0, false, -1f, true, 1f);
                    // Aura pass drawn over the plain puppet; its alpha grows from 0.6 to 1.0 as
                    // lit goes from 0 to 1.
                    Puppet(c, px, 0, false, -1f, true, 0.6f + 0.4f * lit, true);
                    if (c.T >= 1.8f)
                    {
                        // le cercle de maintien qui se remplit
                        int qq = (int)(lit * 28f);
                        for (int i = 0; i < qq; i++)
                        {
                            // Dot i sits at angle -π/2 + i·2π/28 on a 13 px radius around (px,
                            // 106); i=0 lands at (210, 93) and later dots go round from there.
                            double a = -Math.PI / 2 + i / 28.0 * Math.PI * 2;
                            // With qq = (int)(lit * 28), lit 0.5 gives 14 dots, half the ring, and
                            // lit 1 gives all 28.
                            c.P.Put((int)Math.Round(px + Math.Cos(a) * 13), (int)Math.Round(106 + Math.Sin(a) * 13), Aura);
                        }
                        c.P.Label("MAINTIENS CLIC GAUCHE", (int)px, 78, Aura, 1f);
                    }
                }
                else
                {
                    // After 3.6 the held Veilleur is inhabited: relax is passed as stand, so it
                    // rises from seated to standing over 3.6 to 4.4.
                    float relax = P(c.T, 3.6f, 4.4f);
                    // The inhabited Veilleur stays at px until 4.6 and then walks 60 px left by
                    // 6.5.
                    float amX2 = c.T < 4.6f ? px : L(px, px - 60f, P(c.T, 4.6f, 6.5f));
                    Puppet(c, amX2, relax, true, c.T >= 4.6f ? c.T * 1.2f : -1f, true, 1f);
                    // A short flash fading from 0.6 to 0 over 3.6 to 3.9, keyed to the coin cue at
                    // 3.6.
                    if (c.T < 3.9f) c.P.Glow(px, 104, 14, 0x9FDCFF, 0.6f * (1f - P(c.T, 3.6f, 3.9f)));
                    // le petit portrait au-dessus du Veilleur
                    int mx = (int)amX2;
                    // The portrait (ring, fill and two dark pixels) is anchored to mx = (int)amX2,
                    // so it follows the walking Veilleur.
                    c.P.Ring(mx, 77, 2.5f, 1f, Grey, 1f);
                    c.P.Fill(mx - 4, 78, 9, 6, Orange, 1f);
                    c.P.Put(mx, 80, 0x05040A); c.P.Put(mx, 81, 0x05040A);
                    // PLUS DE RETOUR appears only once the stand-up ends at 4.4.
                    if (c.T >= 4.4f) c.P.Label("PLUS DE RETOUR", mx, 66, Red, 1f);
                }
                // The coin cue at 3.6 is the switch between the holding branch and the inhabited
                // branch.
                c.Snd(3.6f, "coin");
            }, "ames");
            // — 3. Le Veilleur : lent ; clic gauche = BRUIT (les cercles) ;
            //      clic droit = YEUX ; il repère les minis ; il est DÉTRUIT
            //      et la creature mange son âme.
            Add("LE VEILLEUR", "IL EST LENT. CLIC GAUCHE = ~BRUIT~ QUI ATTIRE LA " +
                "CREATURE. CLIC DROIT = YEUX : ILS REPERENT LES MINIS. DETRUIT PAR ELLE ? " +
                "~ELLE MANGE TON AME~ {Festin} S.", 8f, c =>
            {
                // Three phases share this frame: a mini is spotted before 4, a noise ring runs
                // from 2.2 to 3.6, and the Veilleur breaks from 5.8.
                Room(c); CeilLight(c, 160, 0.4f);
                float px = 110;
                // gone at 5.8 swaps the puppet for PuppetBreak and starts the soul's flight to the
                // creature.
                bool gone = c.T >= 5.8f;
                bool seeing = c.T < 4.2f;
                if (!gone)
                {
                    Puppet(c, px, 1, seeing, -1f, false);
                    // The faint view cone drawn with Tri exists only while seeing is true (before
                    // 4.2), the same window in which the eyes are passed on.
                    if (seeing) c.P.Tri(px + 2, 101, 230, 84, 230, 118, 0x9FDCFF, 0.1f, true);
                }
                else
                {
                    // ✦ le Veilleur se brise
                    PuppetBreak(c, px, c.T - 5.8f);
                }
                // 1) le mini se fait repérer
                if (c.T < 4f)
                {
                    // The mini drifts from 220 to 190 over 0 to 4 and disappears at 4.
                    float mxx = L(220f, 190f, P(c.T, 0f, 4f));
                    Mini(c, mxx);
                    if (c.T > 0.4f)
                    {
                        // The marker is four pixels 3 px above, left, right and below (tx, 88), a
                        // cross without a centre.
                        int tx = (int)mxx, ty = 88;
                        c.P.Put(tx, ty - 3, 0x9FDCFF); c.P.Put(tx - 3, ty, 0x9FDCFF);
                        c.P.Put(tx + 3, ty, 0x9FDCFF); c.P.Put(tx, ty + 3, 0x9FDCFF);
                        if (c.T < 2.2f) c.P.Label("REPERE + RALENTI", tx, ty - 14, 0x9FDCFF, 1f);
                    }
                }
                // 2) le Veilleur crée le bruit
                if (c.T >= 2.2f && c.T < 3.6f)
                {
                    // c.T - 2.2 starts the ring animation at zero on the frame the branch opens,
                    // matching the ring cue on the next line.
                    Rings(c, px, 106f, c.T - 2.2f, Orange, 1f);
                    c.P.Label("CLIC GAUCHE : BRUIT", (int)px, 80, Orange, 1f);
                }
                c.Snd(2.2f, "ring");
                // The right-click label reuses the label slot at y 80 after the noise label has
                // cleared at 3.6.
                if (c.T >= 4.2f && c.T < 5.4f) c.P.Label("CLIC DROIT : YEUX", (int)px, 80, Grey, 1f);
                // la creature arrive et le rattrape
                if (c.T >= 2.6f)
                {
                    // The creature comes from off-screen x 330 and stops 22 px right of the
                    // Veilleur at 5.4.
                    float cx2 = L(330f, px + 22, Ease(P(c.T, 2.6f, 5.4f)));
                    // The state passed to Robe is 2 only from 5.4 to 6.1, around the hit cue at
                    // 5.5; otherwise it is 1.
                    Robe(c, cx2, c.T >= 5.4f && c.T < 6.1f ? 2 : 1, true, 1f, 1);
                    if (gone)
                    {
                        // The soul's flight runs over 6 to 7.2, starting from where the Veilleur
                        // broke.
                        float t = P(c.T, 6f, 7.2f);
                        float bxx = L(px, cx2, Ease(t));
                        // The arc is the straight path from L minus sin(tπ)·10, so at t = 0.5 the
                        // soul sits 10 px above it and at both ends it touches it.
                        float byy = L(106f, 91f, Ease(t)) - Mathf.Sin(t * Mathf.PI) * 10f;
                        // While t < 1 the soul orb is drawn; once t reaches 1 it is replaced by
                        // the MIAM label over the creature.
                        if (t < 1f) { c.P.Glow(bxx, byy, 6, 0x9FDCFF, 0.7f); c.P.Disc(bxx, byy, 1.5f, White); }
                        else c.P.Label("MIAM", (int)cx2, 62, Red, 1f);
                    }
                }
                // The hit cue is at 5.5 even though gone switches at 5.8.
                c.Snd(5.5f, "hit");
            }, "ames");
            // — 4. Le Veilleur RÉPARE le générateur (plus lentement),
            //      la creature est prevenue — OU il est détruit.
            Add("REPARER", "NOIR TOTAL ? TON VEILLEUR PEUT *REPARER* LE GENERATEUR, " +
                "MAIS ~{VeilLent}X PLUS LENTEMENT~ ET ~LA CREATURE EST PREVENUE~. DETRUIT " +
                "? TA PART EST PERDUE.", 8f, c =>
            {
                // The repair bar and the Veilleur share the timeline: walk in to 2, repair from 2
                // to 5.4, break at 5.6.
                Room(c);
                bool gone = c.T >= 5.6f;
                // rep tops out at 0.45 by 5.4, so the bar never fills before the break; it is
                // forced to 0 before 2 and after gone.
                float rep = c.T < 2f ? 0f : gone ? 0f : 0.45f * P(c.T, 2f, 5.4f);
                // le générateur dans le noir total
                Generator(c, 200, 1f, true, 1f);
                // The Shade call covers the area below y 16 (x 0 to 320, 112 high) with alpha
                // 0.85, drawn after the generator and before GenGhost and the figures.
                c.P.Shade(0, 16, 320, 112, 0.85f);
                // un halo vert doux sur le générateur
                GenGhost(c, 200, Lime, 0.55f + 0.2f * Mathf.Sin(c.T * 4f));
                float kx = L(70f, 178f, Ease(P(c.T, 0f, 2f)));
                // walk is c.T * 1.2 only while walking in (c.T < 2); after that -1 keeps the legs
                // still during the repair.
                if (!gone) Puppet(c, kx, 1f, true, c.T < 2f ? c.T * 1.2f : -1f, false);
                else PuppetBreak(c, 178, c.T - 5.6f);
                if (c.T >= 2f && c.T < 5.6f)
                {
                    Bar(c, 180, 74, 40, 6, rep, Lime);
                    // The caption's {VeilLent} token is replaced here from Val with default "3".
                    c.P.Label("{VeilLent}X PLUS LENT".Replace("{VeilLent}", Val("VeilLent","3")), 200, 62, Lime, 1f);
                }
                // The warning banner from 2.6 to 4.4 pairs with the ring cue at 2.6 and comes
                // before the creature shows up at 4.
                if (c.T >= 2.6f && c.T < 4.4f) Banner(c, "LA CREATURE EST PREVENUE", 30, Orange, 1f, 2);
                if (c.T >= 4f)
                {
                    float cx = L(340f, 206, Ease(P(c.T, 4f, 5.4f)));
                    Robe(c, cx, c.T >= 5.4f && c.T < 6f ? 2 : 1, true, 1f, 1);
                    // Slash gets c.T - 5.5, the same offset as the slash cue.
                    Slash(c, 182, 104, c.T - 5.5f, -1f);
                }
                if (gone)
                {
                    float br = P(c.T, 5.6f, 6.4f);
                    // The red bar drains from 0.45, the cap of the repair bar, down to 0 over 5.6
                    // to 6.4, so it starts at the same level the green bar could reach.
                    Bar(c, 180, 74, 40, 6, L(0.45f, 0f, br), Red);
                    if (c.T >= 6.2f) c.P.Label("PART PERDUE", 200, 62, Red, 1f);
                }
                c.Snd(2.6f, "ring"); c.Snd(5.5f, "slash"); c.Snd(5.6f, "hit");
            }, "vgen");
            // — 5. Ton propre corps : le Veilleur le reconstruit, un allié
            //      accélère. Un veilleur à la fois sur la carte.
            if (Val("VeilSoinOn", "1") == "1") Add("TON CORPS",
                "RAMENE TON VEILLEUR A *TON PROPRE CORPS* : IL SE RECONSTRUIT TOUT SEUL " +
                "EN *{VeilSoin} S*. ~UN SEUL VEILLEUR A LA FOIS~ SUR LA CARTE, ET LA " +
                "CREATURE EST PREVENUE. UN ALLIE PEUT AIDER.", 9f, c =>
            {
                Room(c); CeilLight(c, 200);
                // le corps en morceaux, puis reconstruit
                float rebuild = P(c.T, 7.4f, 7.9f);
                // The body is drawn as pieces until 7.4, then as pieces whose alpha 1 - rebuild
                // falls to 0 by 7.9, and after that as a whole Robot.
                if (c.T < 7.4f) Pieces(c, 210, Pink, 1f, 5);
                else if (rebuild < 1f) Pieces(c, 210, Pink, 1f - rebuild, 5);
                else Robot(c, 210, Pink, 0, false, 1f, 114);
                float ax = L(40f, 188, Ease(P(c.T, 0f, 2.4f)));
                bool soin = c.T >= 2.4f && c.T < 7.4f;
                // The Veilleur is not drawn from 7.4 on, the moment the rebuild starts.
                if (c.T < 7.4f) Puppet(c, ax, 1f, true, c.T < 2.4f ? c.T * 1.1f : -1f, false);
                if (soin)
                {
                    // The bar reaches 0.55 by 5.2 on its own, then goes from 0.55 to 1 over 5.2 to
                    // 7.4 once the ally has arrived.
                    float patch = c.T < 5.2f ? 0.55f * P(c.T, 2.4f, 5.2f) : L(0.55f, 1f, P(c.T, 5.2f, 7.4f));
                    Bar(c, 190, 74, 40, 6, patch, Lime);
                    // The label shows the VeilSoin duration (default "45") until 5.2, then the
                    // ally hint.
                    c.P.Label(c.T < 5.2f ? "{VeilSoin} S".Replace("{VeilSoin}", Val("VeilSoin","45")) : "ALLIE : PLUS VITE !", 210, 62, Lime, 1f);
                    for (int i = 0; i < 6; i++)
                    {
                        // Each of the six sparks is offset by i/6 in the same cycle of 1.25 units
                        // of c.T; cc = 0.5 means 11 px up at alpha 0.5.
                        float cc = (c.T * 0.8f + i / 6f) % 1f;
                        c.P.Add(200 + (int)(Hash(i) * 20), 112 - (int)(cc * 22), Lime, 1f - cc);
                    }
                }
                if (c.T >= 2.8f && c.T < 4.8f) Banner(c, "LA CREATURE EST PREVENUE", 30, Orange, 1f, 2);
                // The cyan ally comes in from x 340 to 228 over 4.4 to 5.2, the same moment the
                // bar speeds up, and is gone at 7.4.
                if (c.T >= 4.4f && c.T < 7.4f)
                    Robot(c, L(340f, 228f, Ease(P(c.T, 4.4f, 5.2f))), Cyan, c.T < 5.2f ? 1 : 0, true);
                if (c.T >= 7.4f)
                {
                    // The pulsing ring's alpha stays between 0.2 and 0.8.
                    c.P.Ring(210, 106, 11, 1, Lime, 0.5f + 0.3f * Mathf.Sin(c.T * 8f));
                    c.P.Label("DE RETOUR !", 210, 80, Lime, 1f);
                }
                c.Snd(2.8f, "ring"); c.Snd(7.4f, "coin");
            }, "vcorps");
            // — 6. Le chrono figé : tant que ton âme habite un Veilleur, le chrono
            //      s'arrete. Détruit, ca fait {VeilReprise} S de perdues ; par
            //      MOMENTS la creature te voit.
            Add("LE TEMPS", "DERNIER CHASSEUR DEBOUT ? TANT QUE TU HABITES UN " +
                "VEILLEUR, ~SON CHRONO EST ARRETE~. LA CREATURE TE VOIT PAR MOMENTS : " +
                "CACHE-TOI ! DETRUIT ? ~{VeilReprise} S PERDUES~.", 8.5f, c =>
            {
                Room(c); CeilLight(c, 250);
                // A light 0.2 shade over the room, much lighter than the repair scene's 0.85.
                c.P.Shade(0, 16, 320, 112, 0.2f);
                bool gone = c.T >= 5.6f;
                // le dernier chasseur debout
                Robot(c, 280, Green, 0, true);
                c.P.Label("DERNIER DEBOUT", 280, 84, Green, 1f);
                if (!gone)
                {
                    // r repeats every 2 units of c.T; sh is 1 only for the first 0.6 of each
                    // cycle, the moments the creature sees the soul.
                    float r = c.T % 2f, sh = r < 0.6f ? 1f : 0f;
                    Puppet(c, 120, 1, true, -1f, false);
                    // During a glimpse the aura pass alpha is sin(r / 0.6 · π), rising from 0 to 1
                    // and back to 0 over the 0.6 window.
                    if (sh > 0.5f) Puppet(c, 120, 1, false, -1f, false, Mathf.Sin(r / 0.6f * Mathf.PI), true);
                    if (sh > 0.5f && c.T < 4f) c.P.Label("ELLE TE VOIT", 120, 84, Aura, 1f);
                }
                else PuppetBreak(c, 120f, c.T - 5.6f);
                if (c.T >= 3.6f)
                {
                    // The creature enters from the left at -20 and stops at 102 by 5.4, just
                    // before the slash cue at 5.5.
                    float cx = L(-20f, 102, Ease(P(c.T, 3.6f, 5.4f)));
                    Robe(c, cx, c.T >= 5.4f && c.T < 6f ? 2 : 1, false);
                    Slash(c, 116, 104, c.T - 5.5f, 1f);
                }
                c.Snd(5.5f, "slash"); c.Snd(5.6f, "hit");
                // le chrono figé / puis sautant (mm:ss, secondes)
                int sec = gone ? (int)Mathf.Ceil(L(74f, 24f, P(c.T, 5.8f, 7.4f))) : 74;
                // mm:ss with seconds padded to two digits: 74 gives "1:14" and 24 gives "0:24".
                string mmss = (sec / 60) + ":" + (sec % 60).ToString("00");
                // A dark backing box behind the clock text keeps it readable over the room.
                c.P.Fill(126, 42, 68, 20, 0x05040A, 0.8f);
                c.P.TextC(mmss, 160, 45, gone ? Orange : Ice, 2);
                if (!gone) c.P.Label("CHRONO BLOQUE", 160, 68, Ice, 1f);
                else c.P.Label("-" + Val("VeilReprise","50") + " S", 160, 68, Red, 1f);
            }, "vchrono");
            // — 7. Les barrières : VOILE BLEU et TÉLÉPORTEUR brûlent un Veilleur habité
            //      (même porté par un allié).
            Add("LES BARRIERES", "~NE PASSE JAMAIS UN VOILE BLEU NI UN TELEPORTEUR~ : " +
                "MEME PORTE PAR UN ALLIE, UN VEILLEUR HABITE Y ~BRULE AUSSITOT~.", 7f, c =>
            {
                Room(c); CeilLight(c, 100); CeilLight(c, 270);
                // The veil, its field and the Veilleur's burn point are all placed at x 212 or
                // within a few px of it.
                Crosses(c, 212);
                // The carrying ally moves from 40 to 216 over 0 to 3, which takes the carried
                // Veilleur at ax + 6 past the field at 212.
                float ax = L(40f, 216f, Ease(P(c.T, 0f, 3f)));
                bool walledNow = c.T >= 3f;
                Field(c, 212, walledNow
                    ? 1f - P(c.T, 3f, 3.8f)
                    : Mathf.Max(0f, 1f - (212f - ax) / 40f) * 0.6f);
                // Before 3 the ally is drawn 6 px behind ax with flag 1; from 3 it stands at ax
                // with flag 0.
                Robot(c, walledNow ? ax : ax - 6f, Cyan, walledNow ? 0 : 1);
                if (!walledNow) Puppet(c, ax + 6f, 1f, true, -1f, false, 1f, false, 100);
                else
                {
                    // il brûle : les étincelles qui montent
                    float el = c.T - 3f;
                    // The burning Veilleur fades out over half a second (alpha 1 - el·2) while
                    // PuppetBreak throws its pieces.
                    if (el < 0.5f) Puppet(c, ax + 6f, 1f, false, -1f, false, 1f - el * 2f, true, 100);
                    PuppetBreak(c, ax + 6f, el, 112);
                    // glow goes from 1 to 0 over 2.5 after the crossing and scales both the orange
                    // halo and every spark.
                    float glow = Mathf.Max(0f, 1f - el / 2.5f);
                    c.P.Glow(ax + 6f, 94, 18, Orange, 0.6f * glow);
                    for (int i = 0; i < 14; i++)
                    {
                        // Hash(i * 3 + 1) gives each of the 14 sparks its own phase, so they do
                        // not rise together.
                        float cc = (el * 1.3f + Hash(i * 3 + 1)) % 1f;
                        // The sparks rise up to 26 px and fade with 1 - cc; every third one is
                        // red.
                        c.P.Add((int)(ax + 6 + (Hash(i) - 0.5f) * 14), 100 - (int)(cc * 26),
                            i % 3 == 0 ? Red : Orange, (1f - cc) * glow);
                    }
                    if (el > 0.3f) c.P.Label("IL BRULE !", (int)ax + 6, 68, Orange, 1f);
                }
                c.Snd(3f, "zap");
            }, "vbrule");
        }

        /// <summary>
        /// Returns the vals entry for key, or def when the key is absent; callers compare the
        /// result as a string, so "1" and other text differ.
        /// </summary>
        string Val(string key, string def) => vals.TryGetValue(key, out var v) ? v : def;

        /// <summary>
        /// Registers the creature-side scene: a Veilleur is destroyed and the soul feast follows,
        /// with the optional parts controlled by Val.
        /// </summary>
        void BuildPuppetCreatureChapter()
        {
            // — 8. Les Veilleurs vus par la creature : les détruire
            //      donne le festin d'âme.
            Add("LES VEILLEURS", "LES MORTS HABITENT DES *VEILLEURS* : ILS ECLAIRENT TES " +
                "MINIS, FONT DU BRUIT{VeilRepC}.{VeilPoulsC} " +
                "DETRUIS-LES : ^FESTIN^, TU ENTENDS TOUT {Festin} S !",
                7.5f, c =>
            {
                Room(c);
                float px = 170;
                bool gone = c.T >= 3.2f;
                // option : le Veilleur répare le générateur (l'alerte prévient la creature)
                if (Val("VeilRep", "0") == "1")
                {
                    // The generator part is drawn only when VeilRep is "1" (default "0"); with
                    // VeilAlert (default "1") the glow turns orange and the alert label shows.
                    bool alert = Val("VeilAlert", "1") == "1";
                    Generator(c, 200, 1f, true, 1f);
                    if (!gone)
                    {
                        GenGhost(c, 200, alert ? Orange : Lime, 0.55f + 0.2f * Mathf.Sin(c.T * 2.2f));
                        if (alert && c.T >= 0.6f) c.P.Label("ALERTE : IL REPARE", 200, 26, Orange, 1f);
                    }
                }
                if (!gone)
                {
                    float am = L(190f, px, P(c.T, 0f, 2.6f));
                    Puppet(c, am, 1, true, c.T * 1.1f, true);
                    c.P.Tri(px - 2, 101, 60, 84, 60, 118, 0x9FDCFF, 0.08f, true);
                    // The chrono pulse and its label appear only when VeilPoulsC is present and
                    // not empty.
                    if (Val("VeilPoulsC", "") != "")
                    {
                        // ph repeats every 1.6; the aura pass shows for the first 0.6 of it, with
                        // alpha following sin(ph / 0.6 · π).
                        float ph = c.T % 1.6f;
                        if (ph < 0.6f) Puppet(c, am, 1, false, -1f, true, Mathf.Sin(ph / 0.6f * Mathf.PI), true);
                        if (c.T < 2.8f) c.P.Label("IL BLOQUE LE CHRONO", (int)am, 84, Aura, 1f);
                    }
                }
                else PuppetBreak(c, 170f, c.T - 3.2f);
                // The creature runs in from x 40 and stops 20 px short of the Veilleur (150) by 3,
                // just before the break at 3.2.
                float cx = L(40f, px - 20, Ease(P(c.T, 0.4f, 3f)));
                // The state passed to Robe is 1 while approaching, 2 from 3 to 3.6 around the hit,
                // and 0 after that.
                Robe(c, cx, c.T >= 3f && c.T < 3.6f ? 2 : (c.T < 3f ? 1 : 0), false, 1f, 1);
                c.Snd(3.1f, "hit");
                if (gone)
                {
                    float t = P(c.T, 3.3f, 4.4f);
                    float bxx = L(px, cx, Ease(t));
                    // Same arc as in the Veilleur scene: 10 px above the straight path at t = 0.5,
                    // ending on the creature at 4.4.
                    float byy = L(106f, 91f, Ease(t)) - Mathf.Sin(t * Mathf.PI) * 10f;
                    if (t < 1f) { c.P.Glow(bxx, byy, 6, 0x9FDCFF, 0.7f); c.P.Disc(bxx, byy, 1.5f, White); }
                }
                // le festin : les anneaux d'ouïe sur toute la salle
                if (c.T >= 4.4f)
                {
                    c.P.Label("FESTIN D'AME", (int)cx, 62, Lime, 1f);
                    // Four rings at x 60, 130, 200 and 270 (y 108), each started 0.2 after the one
                    // before and repeating every 1.2; C# % keeps the sign, so ring i gets a
                    // negative value during its first i·0.2.
                    for (int i = 0; i < 4; i++) Rings(c, 60 + i * 70, 93f + 15, (c.T - 4.4f - i * 0.2f) % 1.2f, Ice);
                    if (c.T >= 5f)
                    {
                        // Two hunters are drawn from 5 on, after the feast rings have started.
                        Robot(c, 250, Cyan, 1);
                        Robot(c, 296, Pink, 1, true);
                    }
                }
                c.Snd(4.4f, "coin");
            }, "ames");
        }

        /// <summary>
        /// Un Veilleur, assis (<paramref name="stand"/> = 0) ou debout (1). Avec
        /// <paramref name="aura"/>, le dessin passe à la couleur de l'aura et l'alpha
        /// pulse comme un halo.
        /// </summary>
        internal static void Puppet(TutoCtx c, float x, float stand, bool eyes, float walk,
            bool flip, float a = 1f, bool aura = false, int y = FY)
        {
            // stand is mapped through e = s²(3 - 2s), so 0 and 1 stay as they are and 0.5 gives
            // 0.5, but values near either end change slowly.
            var p = c.P;
            // d is -1 when flip is true; every sideways offset below is multiplied by d, so the
            // figure is mirrored around x.
            float d = flip ? -1f : 1f;
            float e = stand * stand * (3f - 2f * stand);
            // la hanche, la tête et le cou montent quand il se lève
            float hipX = x; float hipY = L(y - 2f, y - 6f, e);
            // The head, the neck (lgx, lgy) and the hip are each passed to L with a seated value
            // and a standing value, using e.
            float htx = L(x - 2.5f * d, x, e); float hty = L(y - 9f, y - 13.5f, e);
            float lgx = L(x - 2f * d, x, e); float lgy = hty + 2.4f;
            // walk < 0 means standing still (w = 0); otherwise w = sin(walk·2π), so walk 0.25
            // gives w = 1, the widest stride.
            float w = walk >= 0 ? Mathf.Sin(walk * Mathf.PI * 2) : 0f;
            uint line = aura ? Aura : 0xD9A066;
            // With aura the alpha pulses between 0.3a and 0.8a; without it the lines use a as
            // given.
            float la = aura ? a * (0.55f + 0.25f * Mathf.Sin(c.T * 5f)) : a;
            if (aura) p.Glow(x, y - 7, 10, Aura, 0.18f * a);
            // — jambe avant
            float rkx = L(hipX + 3f * d, hipX + w * 1.2f, e);
            // The knee height rky is shared by both legs.
            float rky = L(y - 1.5f, y - 3f, e);
            float rfx = L(hipX + 6f * d, hipX + w * 2.2f, e);
            float fy = y - 0.5f;
            // — jambe arrière
            float lkx = L(hipX + 2.5f * d, hipX - w * 1.2f, e);
            float lfx = L(hipX + 5.5f * d, hipX - w * 2.2f, e);
            // The back leg is drawn first and at 0.75 alpha, so the front leg drawn next paints
            // over it.
            p.Line(hipX, hipY, lkx, rky, line, la * 0.75f);
            p.Line(lkx, rky, lfx, fy, line, la * 0.75f);
            p.Line(hipX, hipY, rkx, rky, line, la);
            p.Line(rkx, rky, rfx, fy, line, la);
            p.Line(hipX, hipY, lgx, lgy, line, la);              // torse
            p.Line(hipX + 0.6f, hipY, lgx + 0.6f, lgy, line, la * 0.7f);
            // — bras qui balance en marchant
            float a2x = L(lgx - 0.3f * d, lgx, e), a2y = lgy + 1f;
            // When standing the hand swings with -w·1.6·d, the opposite way from the front leg's
            // +w, so arm and leg move in turn.
            float dhx2 = L(a2x - 1f * d, a2x - w * 1.6f * d, e);
            float dhy = L(y - 1f, a2y + 4.5f, e);
            p.Line(a2x, a2y, dhx2, dhy, line, la);
            // les articulations (genou, hanche)
            if (!aura)
            {
                // Joints are skipped in the aura pass so that a halo drawn over the figure does
                // not repeat them.
                p.Blend((int)System.Math.Round(rkx), (int)System.Math.Round(rky), Joint, a);
                p.Blend((int)System.Math.Round(hipX), (int)System.Math.Round(hipY), Joint, a);
            }
            p.Disc(htx, hty, 2.3f, line, la); // tête
            // The eye pixel sits 0.8 px from the head centre towards the facing side; rounding
            // places it on a whole pixel.
            int ey = (int)System.Math.Round(hty - 0.3f), ex = (int)System.Math.Round(htx + 0.8f * d);
            if (eyes)
            {
                p.Glow(htx + 1.2f * d, hty, 6, 0x9FDCFF, 0.5f * a);
                p.Put(ex, ey, 0x9FDCFF);
                // The second eye pixel goes one further pixel in the facing direction, so the pair
                // always points the way the figure faces.
                p.Put(ex + (flip ? -1 : 1), ey, 0x9FDCFF);
            }
            else if (!aura) p.Blend(ex, ey, 0x15121A, a); // œil éteint
            // The extra pixel below the neck appears only when the figure is more than half risen
            // (e > 0.5) and not in the aura pass.
            if (!aura && e > 0.5f) p.Blend((int)System.Math.Round(lgx - 1.5f * d), (int)System.Math.Round(lgy + 2),
                    0xE0B040, a);
        }

        /// <summary>
        /// ✦ Veilleur brisé : des éclats qui jaillissent puis retombent au sol.
        /// </summary>
        static void PuppetBreak(TutoCtx c, float x, float age, int y = FY)
        {
            // Nine shards, each with its own spread, lift speed, length and spin taken from Hash
            // with different seeds.
            for (int i = 0; i < 9; i++)
            {
                float ax = (Hash(i * 13 + 5) - 0.5f) * 30f;
                float vy = -18f - Hash(i * 7 + 1) * 20f;
                // Movement stops at age 1.4, so afterwards the shards lie still.
                float u = Mathf.Min(age, 1.4f);
                float px = x + ax * u;
                // Rise then fall: with vy = -18 and u = 0.5, py = y - 8 - 9 + 10 = y - 7; the 40u²
                // term pulls them back down.
                float py = y - 8 + vy * u + 40f * u * u;
                // The shards are clamped to y - 1 so they land on the floor instead of sinking
                // below it.
                if (py > y - 1) py = y - 1;
                float rr = 1.5f + Hash(i) * 2f;
                // b keeps growing with age, so each shard keeps spinning even after it has stopped
                // moving.
                float b = age * 9f + i;
                c.P.Line(px, py, px + Mathf.Cos(b) * rr, py + Mathf.Sin(b) * rr,
                    i % 3 == 0 ? Joint : 0xD9A066u, 1f);
            }
        }

        /// <summary>
        /// La marionnette-enfant au couteau, avec son ombre et une lueur rouge.
        /// Au <paramref name="mode"/> 4, pas de couteau.
        /// </summary>
        static void Telsarix(TutoCtx c, float x, int mode, bool flip, bool raised,
            float a = 1f, int y = FY)
        {
            // The shadow is a 9×1 strip under the feet at 0.6·a, drawn first so the doll covers
            // it.
            c.P.Fill((int)x - 4, y - 1, 9, 1, 0x050205, 0.6f * a);
            Doll(c, x, y, 1, mode, flip, a, DressLilac);
            // The knife is held 2 px towards the facing side; mode 4 draws the doll without it.
            if (mode != 4) TKnife(c, x + (flip ? -2 : 2), y - 5, raised, flip, a);
            c.P.Glow(x, y - 8, 5, 0xFF1020, 0.25f * a);
        }

        static void TKnife(TutoCtx c, float x, float y, bool up, bool flip, float a = 1f)
        {
            float d = flip ? -1f : 1f;
            if (up)
            {
                // Raised: a blade going 6 px up from (x, y) with two hilt pixels under it.
                c.P.Line(x, y, x, y - 6, KnifeCol, a);       // lame dressée
                c.P.Blend((int)x, (int)y + 1, HiltCol, a);
                c.P.Blend((int)x, (int)y + 2, HiltCol, a);
            }
            else
            {
                // Lowered: the blade runs from 1 to 6 px in the facing direction and the hilt
                // pixels sit at x and one px behind it.
                c.P.Line(x + 1 * d, y, x + 6 * d, y, KnifeCol, a);
                c.P.Blend((int)x, (int)y, HiltCol, a);
                c.P.Blend((int)(x - d), (int)y, HiltCol, a);
            }
        }

        /// <summary>
        /// Le coffre-jouet : corps de bois, ferrures, couvercle fermé ou ouvert,
        /// et une chaîne en option.
        /// </summary>
        static void ToyChest(TutoCtx c, int x, float open, float shake, bool chained)
        {
            // Shaking moves the whole chest sideways by sin(c.T·60)·shake, rounded; shake 0 leaves
            // it at x.
            int bx = x + (int)System.Math.Round(Mathf.Sin(c.T * 60f) * shake);
            c.P.Fill(bx - 10, FY - 11, 21, 11, ChestWood, 1f);          // corps
            c.P.Fill(bx - 10, FY - 6, 21, 1, ChestDark, 1f);            // ourlet
            c.P.Fill(bx - 6, FY - 11, 2, 11, ChestIron, 1f);            // 2 ferrures (montants)
            c.P.Fill(bx + 5, FY - 11, 2, 11, ChestIron, 1f);
            // An open value below 0.5 draws the closed lid; 0.5 or more draws it raised with a
            // glow inside, with nothing in between.
            if (open < 0.5f)
            {
                // The closed lid lifts by round(shake·1.5) px while shaking, so the lid rattles
                // along with the side-to-side movement.
                int dy = (int)System.Math.Round(shake * 1.5f);
                c.P.Fill(bx - 11, FY - 13 - dy, 23, 2, ChestDark, 1f);  // couvercle fermé
                c.P.Fill(bx - 6, FY - 13 - dy, 2, 2, ChestIron, 1f);
                c.P.Fill(bx + 5, FY - 13 - dy, 2, 2, ChestIron, 1f);
            }
            else
            {
                c.P.Line(bx - 10, FY - 12f, bx - 14, FY - 28, ChestDark, 1f);  // couvercle ouvert
                c.P.Line(bx - 9, FY - 12f, bx - 13, FY - 28, ChestDark, 1f);   // (épaisseur du trait)
                c.P.Glow(bx, FY - 12f, 8, 0xFF5020, 0.35f);             // l'intérieur rougeoie
            }
            // The chain is a line across the body at FY - 9 with a 3×3 block in its middle.
            if (chained) { c.P.Line(bx - 10, FY - 9f, bx + 10, FY - 9f, 0x8A8478, 1f); c.P.Fill(bx - 1, FY - 9, 3, 3, 0x8A5A30, 1f); }
        }
    }
}
