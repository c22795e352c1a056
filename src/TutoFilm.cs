/*
 * Builds and plays a pixel-drawn tutorial film made of chapters, each holding a title, a caption
 * and a drawing callback. The constructor first picks a role from its flags, with ending taking
 * priority over dead, dead over creature, and creature over survivor. It then sets the room
 * palette and accent, fills the chapter list through the matching Build method, and drops chapters
 * whose tag the enabled filter rejects. Last, it substitutes placeholders into each caption and
 * computes each chapter's duration. Render is called once per frame with a chapter index and a
 * time: it loops the chapter animation, runs its Draw callback clipped to the scene band, then
 * paints the curtain, header, progress line, typed caption and key hints over it. The static
 * helpers that follow (timing curves, hash, scenery, characters and props) are what the drawing
 * callbacks paint with.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace NorteRix
{
    /// <summary>Le didacticiel est un FILM DESSINE, pixel par pixel, comme un
    /// dessin anime : des chapitres, chacun avec son dessin et son sous-titre.</summary>
    internal sealed partial class TutoFilm
    {
        /// <summary>
        /// Creature is true only when the creature flag is set and neither dead nor ending applies;
        /// Dead is forced false in ending mode.
        /// </summary>
        internal readonly bool Creature, Dead;
        /// <summary>
        /// Accent colours the header label, the progress line, the caption border, the typing caret
        /// and the hold bar, and is passed to every drawing as Acc.
        /// </summary>
        internal readonly uint Accent;
        /// <summary>
        /// Placeholder table used by Fill; it is never null after construction because a missing
        /// dictionary is replaced by an empty one.
        /// </summary>
        readonly Dictionary<string, string> vals;
        /// <summary>
        /// True when no filter is given or when the filter accepts the "poupees" tag.
        /// </summary>
        readonly bool dollMode;

        // L'ecran : haut de la scene, sol, haut du sous-titre.
        internal const int SY = 16, FY = 114, SB = 128;
        /// <summary>
        /// Typing is the caption reveal rate in characters per second. Speed converts film seconds
        /// into animation time, so a chapter with Anim 5 loops every 5 / 1.25 + 0.9 = 4.9 s.
        /// </summary>
        internal const float Typing = 55f, Speed = 1.25f;

        // Palette.
        internal const uint Cyan = 0x5FE3FF, Yellow = 0xFFB84A, Green = 0x8AFF7A, Pink = 0xFF7AD0;
        internal const uint Red = 0xFF4A5A, Orange = 0xFFA63D, Grey = 0x9AA0AD, White = 0xF2F2F2;
        internal const uint Lime = 0x5DFF8A, DressRed = 0xD0484A, DressTeal = 0x2F9A9A;
        internal const uint DressMustard = 0xD9A43A, DressLilac = 0x9A82C8;
        /// <summary>
        /// Room colours are chosen per role in the constructor and read by Room, Stars and Wall.
        /// </summary>
        uint wallCol, brickCol, floorCol, floorTop, bgCol;
        internal readonly bool Ending;
        // feu - comme un generateur allume
        const uint FireO = 0xFF7A1A, FireY = 0xFFD84A, FireW = 0xFFF6C8, Ember = 0xFF4A10;
        const uint Tear = 0x9FDCFF;                              // larme interieure
        const int PyreX = 160, Throws = 7; const float FirstThrow = 1f, ThrowEvery = 1.9f,
            HoldTime = 1.1f, FlyTime = 0.75f, AgonyTime = 4.2f, LastAgony = 6.5f;
        const float RingR = 62f, RingSpeed = 1.15f, Bow = 3.2f; // anneau : rayon, vitesse, arc du retour
        const uint EvilRed = 0xFF1A10;                            // les yeux de la creature
        // rituel final
        const int CX = 160; const float CRx = 52f, CRy = 6.5f, CYc = 121f;
        const float RobeIn = 4f, ChainAt = 5f, DragAt = 6.5f, SinkAt = 9f,
            BurstAt = 12f, OutAt = 12.6f, ShadowAt = 15f, RitEnd = 17.5f;
        // l'arsenal en chantier
        const uint Wood = 0xD9A066, Joint = 0x6B3D1F, Spirit = 0x9FDCFF, Aura = 0xFF8C1F, Ice = 0x8CC8FF;
        const uint KnifeCol = 0xD8DCE6, HiltCol = 0x5A3418;
        const uint ChestWood = 0x4A2C18, ChestDark = 0x2A170C, ChestIron = 0x6A645C;
        const uint Blood = 0xB01020;
        /// <summary>
        /// The order of steps matters: flags are normalised first, then the palette is set, then
        /// chapters are built, filtered, filled and timed. Durations are computed only for chapters
        /// that survive the filter.
        /// </summary>
        internal TutoFilm(bool creature, Dictionary<string, string> values, Func<string, bool> enabled, bool dead = false, bool ending = false)
        {
            // chapitre de fin : ni creature ni ame
            Ending = ending; if (ending) { creature = false; dead = false; }
            // The local creature is overwritten with the corrected flag so the palette and build
            // branches below see it. For example, creature = true with dead = true gives Creature
            // = false and the dead palette.
            Creature = creature && !dead; Dead = dead; creature = Creature;
            vals = values ?? new Dictionary<string, string>();
            // l'ame : bleue
            Accent = dead ? Spirit : creature ? 0xFF3B4E : Cyan;
            // The base palette depends on the role; the dead and ending overrides below replace
            // it. Because ending clears dead, at most one override applies.
            if (creature)
            {
                wallCol = 0x1A0F18; brickCol = 0x24141F; floorCol = 0x120A10;
                floorTop = 0x3A2230; bgCol = 0x07040A;
            }
            else
            {
                wallCol = 0x141829; brickCol = 0x1C2136; floorCol = 0x0D0F18;
                floorTop = 0x2E3550; bgCol = 0x05060C;
            }
            // les poupees peuvent etre coupees
            dollMode = enabled == null || enabled("poupees");
            // l'ame : une piece plus froide
            if (dead) { wallCol = 0x15181F; brickCol = 0x1D212B; floorCol = 0x0C0E13; floorTop = 0x343B4A; bgCol = 0x05060A; }
            if (ending) { Accent = Orange; wallCol = 0x1C130D; brickCol = 0x261A11; floorCol = 0x100A07; floorTop = 0x3E2A1A; bgCol = 0x070403; }
            // Exactly one Build method runs, using the same priority as the header label in
            // Render.
            if (ending) BuildEnding();
            else if (dead) BuildDead(); else if (creature) BuildCreature(); else BuildSurvivor();
            // un chapitre coupe disparait
            Chapters.RemoveAll(c => c.Tag != null && enabled != null && !enabled(c.Tag));
            // Each caption is filled and normalised once here, so Render only wraps and counts the
            // stored text.
            foreach (TutoChapter c in Chapters)
            {
                c.Caption = Fill(c.Caption);
                int v = TutoPix.Visible(c.Caption);
                // Dur is the larger of one animation loop and the reading time. Example: a caption
                // with 110 visible characters and Anim 4 gives a loop of 4 / 1.25 + 0.9 = 4.1 and
                // a reading time of 110/55 + 110/26 + 1.2 ≈ 7.43, so Dur ≈ 7.43 s.
                c.Dur = Math.Max(c.Anim / Speed + 0.9f, v / Typing + v / 26f + 1.2f);
            }
        }

        // Remplace les {CLE} par leurs valeurs - UNE fois le chapitre monte,
        // pas a chaque image du film.
        string Fill(string s)
        {
            // Keys are replaced one at a time in dictionary enumeration order. A value that itself
            // contains a {KEY} is substituted only if that key comes later in the enumeration.
            foreach (KeyValuePair<string, string> kv in vals)
                s = s.Replace("{" + kv.Key + "}", kv.Value);
            return TutoPix.Norm(s);
        }

        /// <summary>
        /// The title is normalised at once. The caption is stored raw because the constructor fills
        /// and normalises it after the build. A null tag keeps the chapter through the filter.
        /// </summary>
        void Add(string title, string caption, float anim, Action<TutoCtx> draw, string tag = null)
        {
            Chapters.Add(new TutoChapter
            {
                Title = TutoPix.Norm(title), Caption = caption,
                Anim = anim, Draw = draw, Tag = tag
            });
        }

        /// <summary>
        /// Total is recomputed from every chapter's Dur on each read, and Render reads it once per
        /// frame.
        /// </summary>
        internal float Total { get { float t = 0; foreach (TutoChapter c in Chapters) t += c.Dur; return t; } }
        internal readonly List<TutoChapter> Chapters = new List<TutoChapter>();

        /// <summary>Dessine une image du chapitre ch. skip : temps tenu sur la touche.
        /// sfx recoit les bruits du dessin.</summary>
        internal void Render(TutoPix p, int ch, float t, float prevT, float skip, List<string> sfx)
        {
            // Clipping is reset before the clear so the whole frame is wiped, not just the last
            // clip rectangle.
            p.NoClip();
            // la marque du film
            p.MarkAccent = Creature ? 0xFFC870 : Accent;
            p.Clear(bgCol);
            // An out-of-range chapter index draws only the cleared background.
            if (ch < 0 || ch >= Chapters.Count) return;
            TutoChapter c = Chapters[ch];
            // Le dessin tourne en boucle.
            float span = c.Anim / Speed + 0.9f;
            // tt wraps the film time into the current loop; pp does the same for the previous
            // frame, or is -1 when no previous time was given.
            float tt = t % span, pp = prevT < 0 ? -1 : prevT % span;
            // When the loop wrapped between two frames, Prev becomes -1 so the drawing sees a
            // restart instead of a backward step. Example with a 4.9 s span: prevT 4.85 and t 4.95
            // give pp 4.85 and tt 0.05, so pp is set to -1.
            if (pp > tt) pp = -1;
            // T is clamped to Anim, so the last 0.9 s of every loop holds the final pose.
            TutoCtx ctx = new TutoCtx
            { P = p, T = Math.Min(tt * Speed, c.Anim), Prev = pp < 0 ? -1 : Math.Min(pp * Speed, c.Anim),
              Acc = Accent, Creature = Creature, Sfx = sfx };
            // Once the previous frame was already in the held tail, Prev is set equal to T, so
            // both times stay identical for the rest of the hold.
            if (pp >= 0 && pp * Speed >= c.Anim) ctx.Prev = ctx.T;
            // le dessin reste dans la scene
            p.Clip(0, SY, 320, SB);
            // Exceptions from a chapter drawing are swallowed, so the overlays below still paint
            // on that frame.
            try { c.Draw(ctx); } catch { }
            p.NoClip();
            // le bandeau et le sous-titre sont TOUJOURS la par-dessus.
            // Le rideau d'entree
            if (t < 0.35f)
            {
                // The curtain lasts 0.35 s, with k falling from 1 to 0. A column stays covered
                // while its hash is below k, so columns open in a fixed per-chapter order; at t =
                // 0.175, k is 0.5 and roughly half the columns are still covered. The 112 covered
                // rows run from SY to SB.
                float k = 1f - t / 0.35f;
                for (int x = 0; x < 320; x++)
                    if (Hash(x * 7 + ch * 131) < k) p.Fill(x, SY, 1, 112, bgCol, 1f);
            }
            // le bandeau
            p.Fill(0, 0, 320, 15, 0x0A0812, 1f); p.Fill(0, 14, 320, 1, TutoPix.Mul(Accent, 0.25f), 1f);
            // The role label uses the same priority as the constructor: ending, then dead, then
            // creature, then survivor.
            string tag = (Ending ? "FIN DE MANCHE" : Dead ? "AME" : Creature ? "CREATURE" : "CHASSEUR") + "  -  " + c.Title;
            p.Text(tag, 6, 4, Accent);
            // The counter pads both numbers to two digits, as in 03/12.
            string num = (ch + 1).ToString("00") + "/" + Chapters.Count.ToString("00");
            p.Text(num, 320 - 6 - TutoPix.TextW(num), 4, Grey);
            // Le trait : la progression du film entier.
            float done = 0; for (int i = 0; i < ch; i++) done += Chapters[i].Dur;
            float k2 = Math.Min(1f, (done + Math.Min(t, c.Dur)) / Math.Max(1f, Total));
            p.Fill(0, 14, (int)(320 * k2), 1, Accent, 1f);
            // le sous-titre
            p.Fill(4, SB, 312, 43, 0x0B0A12, 0.94f); p.Box(4, SB, 312, 43, TutoPix.Mul(Accent, 0.55f), 1f);
            // The caption wraps at 50 characters, and at most five lines are drawn 8 px apart
            // starting at y = 131.
            List<string> lines = TutoPix.Wrap(c.Caption, 50);
            // shown is the budget of revealed characters, which each drawn line consumes.
            int shown = (int)(t * Typing);
            int y = 131;
            for (int i = 0; i < lines.Count && i < 5; i++)
            {
                // The returned w is both subtracted from the budget (plus one for the line break)
                // and multiplied by 6 to place the caret, so it is treated as a character count on
                // a 6 px grid.
                int w = p.Text(lines[i], 10, y, White, 1, 1f, shown);
                shown -= w + 1;
                if (shown < 0)
                {
                    // The caret blinks at 2 Hz right after the last revealed character, and
                    // drawing stops at the line still being typed.
                    if ((int)(t * 4) % 2 == 0) p.Fill(10 + w * 6, y, 5, 7, Accent, 1f);
                    break;
                }
                y += 8;
            }
            string hint = "MAINTIENS ESPACE : PASSER", pk = "{ } CHAPITRES";
            uint skipCol = skip > 0 ? Accent : 0x6A6F80;
            p.Text(hint, 6, 172, skipCol);
            // la barre de maintien
            if (skip > 0) p.Fill(6, 179, (int)(TutoPix.TextW(hint) * Math.Min(1f, skip)), 1, Accent, 1f);
            p.Text(pk, 320 - 6 - TutoPix.TextW(pk), 172, 0x6A6F80);
        }

        /// <summary>
        /// P returns the progress of t from a to b, clamped to 0..1; for example, P(1.5, 1, 2) =
        /// 0.5. When b &lt;= a it becomes a step that jumps to 1 at t = b.
        /// </summary>
        internal static float P(float t, float a, float b) { return b <= a ? (t >= b ? 1f : 0f) : Math.Max(0f, Math.Min(1f, (t - a) / (b - a))); }
        /// <summary>
        /// L is linear interpolation: L(a, b, 0) = a and L(a, b, 1) = b.
        /// </summary>
        internal static float L(float a, float b, float k) { return a + (b - a) * k; }
        /// <summary>
        /// Ease is a smoothstep curve: it maps 0 to 0, 0.5 to 0.5 and 1 to 1, with flat ends.
        /// </summary>
        internal static float Ease(float k) { return k * k * (3 - 2 * k); }
        /// <summary>
        /// Hash turns an integer into a float in [0, 1) built from 24 mixed bits. The same n always
        /// yields the same value, which keeps stars, the curtain, the flicker and the stuffing
        /// stable from frame to frame.
        /// </summary>
        internal static float Hash(int n) { int h = n * unchecked((int)0x9E3779B1); h = (h ^ (int)((uint)h >> 15)) * unchecked((int)0x85EBCA77); return (float)(uint)((h ^ (int)((uint)h >> 13)) & 0xFFFFFF) / 0x1000000; }

        // Vrai une periode sur deux : le dessin vit, il ne glisse plus sur ses pieds.
        internal static bool Blink(float t, float hz)
        {
            // Example: with hz = 2 it returns true for t in [0, 0.5) and false for [0.5, 1).
            return ((int)(t * hz) & 1) == 0;
        }

        // ------------------------------------------------------------------
        // DECORS

        // La piece : un mur de briques et un sol de planches.
        void Room(TutoCtx c)
        {
            // Paints the back wall from SY down to the floor line, then the 14 px floor band from
            // FY to SB.
            TutoPix p = c.P;
            p.Fill(0, SY, 320, 98, wallCol);
            // Mortar rows sit every 8 px; the vertical joints step by SY (16 px) and shift by 8 px
            // on alternate rows to stagger the bricks.
            for (int y = 24; y < FY; y += 8)
            {
                p.Fill(0, y, 320, 1, brickCol);
                for (int x = (y / 8 % 2) * 8; x < 320; x += SY) p.Fill(x, y + 1, 1, 7, brickCol);
            }
            // l'ombre du plafond
            p.Fill(0, SY, 320, 6, TutoPix.Mul(wallCol, 0.6f));
            // le sol
            p.Fill(0, FY, 320, 14, floorCol);
            p.Fill(0, FY, 320, 1, floorTop);
            // Plank seams are 10 px dashes every 22 px, drawn on row 118 in a darkened floor-top
            // colour.
            for (int x = 6; x < 320; x += 22) p.Fill(x, 118, 10, 1, TutoPix.Mul(floorTop, 0.55f));
        }

        /// <summary>
        /// Draws 70 stars over the scene band in place of the brick wall, then the floor line.
        /// </summary>
        void Stars(TutoCtx c)
        {
            // le ciel de nuit : des etoiles qui palpitent
            for (int i = 0; i < 70; i++)
            {
                // Positions come from Hash, so every star stays put; only its brightness pulses,
                // at a rate between 1 and 3 and with a phase set by its index.
                int x = (int)(Hash(i * 3) * 320);
                int y = SY + (int)(Hash(i * 3 + 1) * 98);
                float b = 0.3f + 0.7f * (float)Math.Abs(Math.Sin(c.T * (1f + Hash(i) * 2f) + i));
                c.P.Blend(x, y, Creature ? 0xFF8090u : 0x9FD8FFu, b * 0.7f);
            }
            // Only the floor line is drawn here, with no floor band below it.
            c.P.Fill(0, FY, 320, 1, floorTop);
        }

        /// <summary>
        /// Draws an 8 px wide pillar centred on x, with a lighter left edge and a bar every 6 px.
        /// </summary>
        void Wall(TutoCtx c, int x)
        {
            // le bord d'un mur de briques
            c.P.Fill(x - 4, SY + 6, 8, 92, TutoPix.Mul(wallCol, 1.9f));
            c.P.Fill(x - 4, SY + 6, 1, 92, TutoPix.Mul(wallCol, 2.6f));
            for (int y = 26; y < FY; y += 6) c.P.Fill(x - 3, y, 6, 1, TutoPix.Mul(wallCol, 1.4f));
        }

        // L'ampoule du plafond : allumee ou eteinte.
        internal static void CeilLight(TutoCtx c, int x, float on = 1f)
        {
            // The bulb hangs at x below a 10 px fitting; on scales the bulb, the cone and the glow
            // together.
            TutoPix p = c.P;
            p.Fill(x - 5, 22, 10, 2, 0x50566A);
            // When the light is off, only the dark bulb is drawn, with no cone or glow.
            if (on <= 0f) { p.Fill(x - 2, SY + 8, 4, 2, 0x2A2C36); return; }
            p.Fill(x - 2, 24, 4, 2, 0xFFF2B0, on);
            // le cone - un peu plus large que l'ampoule
            p.Tri(x, 26, x - 30, FY, x + 30, FY, 0xFFE0A0, 0.10f * on, true);
            p.Glow(x, 25, 10f, 0xFFE8B0, 0.5f * on);
        }

        // Le cliquetis, puis le noir pour de bon.
        internal static float Flicker(float t, float offAt)
        {
            // Returns full light until 0.7 s before offAt and zero from offAt on. In between, a
            // hash stepped 20 times per second chooses 1 or 0.15; for example, with offAt = 3, the
            // light flickers for t in [2.3, 3).
            if (t < offAt - 0.7f) return 1f;
            if (t >= offAt) return 0f;
            return Hash((int)(t * 20)) > 0.45f ? 1f : 0.15f;  // le cliquetis
        }

        // ------------------------------------------------------------------
        // PERSONNAGES ET OBJETS

        // L'image du HUD, reduite d'un pas sur deux ou trois.
        internal static void Chut(TutoCtx c, int x0, int y0, float a = 1f, int step = 3)
        {
            // Each output pixel samples the centre of a step × step block of the source image;
            // with step 3, column 2 reads source x = 7. Negative samples are skipped, leaving
            // those pixels undrawn.
            int cols = Hud.ChutW / step, rows = Hud.ChutH / step;
            for (int row = 0; row < rows; row++)
                for (int col = 0; col < cols; col++)
                {
                    int px = Hud.ChutPix(col * step + step / 2, row * step + step / 2);
                    if (px >= 0) c.P.Blend(x0 + col, y0 + row, (uint)px, a);
                }
        }

        // Le "!" rouge et REPERE : il clignote, puis s'efface.
        internal static void Bang(TutoCtx c, int x, int y, float age)
        {
            // The mark is visible from age 0 to 1.6, hidden on even tenths between 0.35 and 0.75,
            // and fades out linearly over its last 0.5 s.
            if (age < 0f || age > 1.6f) return;
            if (age > 0.35f && age < 0.75f && (int)(age * 10f) % 2 == 0) return;
            float a = age < 1.1f ? 1f : 1f - (age - 1.1f) / 0.5f;
            const uint Dark = 0x28040A, Mark = 0xEB1C28;
            c.P.Fill(x - 1, y - 1, 5, 12, Dark, a); c.P.Fill(x, y, 3, 10, Mark, a);
            c.P.Fill(x - 1, y + 12, 5, 5, Dark, a); c.P.Fill(x, y + 13, 3, 3, Mark, a);
            c.P.Text("REPERE", x + 7, y - 1, Mark, 1, a, int.MaxValue, true);
            // les deux accents
            c.P.Put(x + 7 + 18 + 3, y - 3, Mark);
            c.P.Put(x + 7 + 30 + 3, y - 3, Mark);
        }

        // Un oeil dans le noir. open : 0 ferme, 1 grand ouvert ; look : decalage
        // de la pupille ; red : colere.
        internal static void Eye(TutoCtx c, int x, int y, float open, int look, float red, float a)
        {
            // Nothing is drawn when the eye is almost fully transparent.
            if (a <= 0.01f) return;
            uint lid = TutoPix.Mix(0xB02630, 0xFF3A46, 0.5f + 0.5f * red);
            const uint Pupil = 0xFFE0A0;
            c.P.Glow(x, y, 9f, 0xFF2030, 0.12f * a * (0.5f + red));
            for (int dx = -5; dx <= 5; dx++)
            {
                // k is a parabolic profile across the eye's width: 1 at the centre, falling to
                // about 0.17 at dx = ±5.
                float k = 1f - dx / 5.5f * (dx / 5.5f);
                int mid = (int)Math.Round(1.2f * k);
                // The lids interpolate from the closed line at mid (open = 0) to arcs 2.6k above
                // and 2k below (open = 1). When closed, top equals bot and no dark interior is
                // drawn.
                int top = (int)Math.Round(L(mid, -2.6f * k, open));
                int bot = (int)Math.Round(L(mid, 2f * k, open));
                for (int dy = top + 1; dy < bot; dy++) c.P.Blend(x + dx, y + dy, 0x12040A, 0.7f * a);
                c.P.Blend(x + dx, y + top, lid, a);
                // The lower lid is skipped when it coincides with the upper one, so the line is
                // not blended twice.
                if (bot != top) c.P.Blend(x + dx, y + bot, lid, a);
            }
            // Below half open, three lashes are drawn and the pupil is skipped.
            if (open < 0.5f)
            {
                // ferme : trois cils
                for (int i = -1; i <= 1; i++)
                    c.P.Blend(x + i * 3, y + 2 + (i == 0 ? 1 : 0), lid, a * (1f - open));
                return;
            }
            int px = x + look;
            c.P.Blend(px - 1, y - 1, lid, a); c.P.Blend(px + 1, y - 1, lid, a);
            c.P.Blend(px - 1, y + 1, lid, a); c.P.Blend(px + 1, y + 1, lid, a);
            c.P.Blend(px, y, Pupil, a);
            // Above 0.5 anger the pupil grows to three pixels tall.
            if (red > 0.5f) { c.P.Blend(px, y - 1, Pupil, a); c.P.Blend(px, y + 1, Pupil, a); }
        }

        // La poupee. size : 0 petite (avec ses etincelles), 1 moyenne, 2 grande.
        // mode : 0 debout, 1 marche, 2 panique, 3 assise qui pleure,
        // 4 suspendue qui gigote, 5 assise qui dort.
        internal static void Doll(TutoCtx c, float x, float y, int size, int mode, bool flip = false, float a = 1f, uint dress = DressRed)
        {
            // The size maps to a scale s of 0.8, 1 or 1.4, and every offset below is multiplied by
            // s. Outside the hanging mode, y is the ground line.
            TutoPix p = c.P;
            float s = size == 1 ? 1f : size == 0 ? 0.8f : 1.4f;
            float dir = flip ? -1f : 1f, t = c.T;
            uint hem = TutoPix.Mul(dress, 0.7f);
            const uint Skin = 0xEAD6B4, Shoe = 0x2A1E1E, Hair = 0xD8602A;
            bool seated = mode == 3 || mode == 5;
            float headY, shoulderY, bodyTop, bodyBot;
            // In the hanging mode, y is the suspension point: the body hangs below it and sways at
            // 22 rad/s.
            if (mode == 4)
            {
                x += (float)Math.Sin(t * 22f) * 0.7f;
                headY = y + 2.4f * s; shoulderY = headY + 2.6f * s;
                bodyTop = headY + 2f * s; bodyBot = headY + 5.6f * s;
            }
            else
            {
                float sit = seated ? 2.2f * s : 0f;
                // Bob lifts the upper body by whole pixels: 0.6 at 6 Hz when crying, 1 at 14 Hz in
                // panic and 1 at 8 Hz when walking.
                float bob = mode == 3 ? ((int)(t * 6f) & 1) * 0.6f
                    : mode == 2 ? (int)(t * 14f) & 1
                    : mode == 1 ? (int)(t * 8f) & 1 : 0f;
                headY = y - 7.8f * s + sit - bob; shoulderY = y - 5.2f * s + sit - bob;
                // bodyBot ignores bob, so the legs stretch instead of the feet leaving the floor.
                bodyTop = y - 5.6f * s + sit - bob; bodyBot = y - 2f * s + sit;
            }
            // les jambes
            if (mode == 4)
            {
                float kick = (float)Math.Sin(t * 12f) * 1.2f * s;
                p.Line(x - 0.9f * s, bodyBot, x - 0.9f * s + kick, bodyBot + 2.6f * s, Skin, a);
                p.Line(x + 0.9f * s, bodyBot, x + 0.9f * s - kick, bodyBot + 2.6f * s, Skin, a);
                p.Blend((int)(x - 0.9f * s + kick), (int)(bodyBot + 2.8f * s), Shoe, a);
                p.Blend((int)(x + 0.9f * s - kick), (int)(bodyBot + 2.8f * s), Shoe, a);
            }
            else if (seated)
            {
                p.Line(x, y - 0.6f, x + 3.4f * s * dir, y - 0.6f, Skin, a);
                p.Blend((int)(x + 3.6f * s * dir), (int)(y - 1f), Shoe, a);
            }
            else
            {
                // step alternates between -1 and +1, and the two legs take opposite offsets.
                float step = mode == 2 ? ((int)(t * 14f) & 1) * 2f - 1f
                    : mode == 1 ? ((int)(t * 8f) & 1) * 2f - 1f : 0f;
                float dx = step * 0.8f * s;
                p.Line(x - 0.9f * s, bodyBot, x - 0.9f * s + dx, y - 1f, Skin, a);
                p.Line(x + 0.9f * s, bodyBot, x + 0.9f * s - dx, y - 1f, Skin, a);
                p.Blend((int)(x - 0.9f * s + dx), (int)(y - 1f), Shoe, a);
                p.Blend((int)(x + 0.9f * s - dx), (int)(y - 1f), Shoe, a);
            }
            // la robe, evasee vers le bas, l'ourlet plus sombre
            int top = (int)Math.Round(bodyTop), bot = (int)Math.Round(bodyBot);
            // The dress widens row by row from 3.2s to 6s, and its last row uses the darker hem.
            // At s = 1 that is about 3 px at the top and 6 px at the bottom.
            for (int row = top; row <= bot; row++)
            {
                // A dress only one row tall takes k = 1, which avoids dividing by zero.
                float k = bot == top ? 1f : (float)(row - top) / (bot - top);
                float w = (3.2f + 2.8f * k) * s;
                p.Fill((int)Math.Round(x - w / 2f), row, Math.Max(1, (int)Math.Round(w)), 1, row == bot ? hem : dress, a);
            }
            // This one-pixel detail is drawn only at the medium and large sizes.
            if (s >= 1f) p.Blend((int)(x - 0.8f * s * dir), (int)(bodyTop + 1.5f * s), 0x3A1018, a);
            // les bras
            float lx, ly, rx, ry;
            if (mode == 2)
            {
                float wave = (float)Math.Sin(t * 16f) * 1.2f;
                lx = 2.4f * s; ly = -3.4f * s + wave; rx = 2.4f * s; ry = -3.4f * s - wave;
            }
            else if (mode == 4)
            {
                float flail = (float)Math.Sin(t * 15f) * 1.6f * s;
                lx = 3f * s; ly = -0.5f * s + flail; rx = 3f * s; ry = -0.5f * s - flail;
            }
            else if (seated)
            {
                lx = 2.2f * s; ly = 2.4f * s; rx = 2.2f * s; ry = 2.4f * s;
            }
            else
            {
                float swing = mode == 1 ? (((int)(t * 8f) & 1) * 2f - 1f) * 0.7f : 0f;
                lx = 2.4f * s; ly = 2.3f * s + swing; rx = 2.4f * s; ry = 2.3f * s - swing;
            }
            p.Line(x - 1.4f * s, shoulderY, x - lx, shoulderY + ly, Skin, a);
            p.Line(x + 1.4f * s, shoulderY, x + rx, shoulderY + ry, Skin, a);
            // la tete : cheveux, couettes, visage
            p.Disc(x, headY - 0.8f * s, 2.4f * s, Hair, a);
            p.Disc(x - 2.5f * s, headY + 0.3f * s, 0.9f * s, Hair, a);
            p.Disc(x + 2.5f * s, headY + 0.3f * s, 0.9f * s, Hair, a);
            p.Disc(x + 0.25f * s * dir, headY + 0.35f * s, 2.05f * s, Skin, a);
            // The eyes are at least 1 px from the centre, so the small size still shows two
            // separate eyes.
            float eyeDx = Math.Max(1f, 0.95f * s);
            int eyeL = (int)Math.Round(x - eyeDx + 0.4f * dir), eyeR = (int)Math.Round(x + eyeDx + 0.4f * dir);
            if (mode == 5)
            {
                int ey = (int)Math.Round(headY + 0.2f * s);
                p.Blend(eyeL, ey, 0x6A5A50, a);
                p.Blend(eyeR, ey, 0x6A5A50, a);
            }
            else
            {
                int ey = (int)Math.Round(headY);
                p.Blend(eyeL, ey, 0x0D0B14, a);
                // la moyenne a un oeil rouge
                p.Blend(eyeR, ey, size == 1 ? 0xB01A22u : 0x0D0B14u, a);
            }
            p.Blend((int)Math.Round(x + 0.4f * dir), (int)Math.Round(headY + 1.4f * s), 0x8A1E2A, a);
            if (size == 0)
            {
                int sy = (int)Math.Round(headY - 3f * s);
                p.Blend((int)Math.Round(x - 1f), sy, 0xFFC838, a);
                p.Blend((int)Math.Round(x + 1f), sy, 0xFFC838, a);
                p.Glow(x, headY - 3f * s, 4f, 0xFFC838, 0.25f * a);
            }
            if (mode == 3)
            {
                // les larmes
                float k = t * 1.6f % 1f;
                // Tears loop every 1/1.6 s, sliding outward and down while fading.
                p.Blend((int)(x + 3f * s * dir + k * 2f * dir), (int)(headY - 2f * s + k * 4f), 0x8AD8FF, a * (1f - k));
                p.Blend((int)(x - 3f * s * dir - k * 1.5f * dir), (int)(headY - 1f * s + k * 3f), 0x8AD8FF, a * (1f - k) * 0.7f);
            }
            if (mode == 5)
            {
                // The Z rises 8 px and drifts 4 px to the right, fading over each cycle of about
                // 1.43 s.
                float k = t * 0.7f % 1f;
                p.Text("Z", (int)(x + 3f * s + k * 4f), (int)(headY - 9f - k * 8f), 0x9AB0FF, 1, a * (1f - k), int.MaxValue, false);
            }
        }

        // La bourre d'une poupee dechiree, qui vole puis retombe au sol.
        internal static void Stuffing(TutoCtx c, float x, float y, float age, uint dress = DressRed)
        {
            // Twelve flakes get fixed hashed velocities. Each follows x + vx·age and y + vy·age +
            // 40·age², is clamped at row 113 just above the floor line, and fades out over 1.4 s.
            if (age < 0f || age > 1.4f) return;
            for (int i = 0; i < 12; i++)
            {
                float vx = (Hash(i * 5) - 0.5f) * 60f;
                float vy = -18f - Hash(i * 5 + 2) * 34f;
                float px = x + vx * age;
                float py = Math.Min(113f, y + vy * age + 40f * age * age);
                // Every fourth flake takes the dress colour; the others are off-white.
                uint col = i % 4 == 0 ? dress : 0xF4EFE0;
                float fade = 1f - age / 1.4f;
                c.P.Blend((int)px, (int)py, col, fade);
                if (i % 2 == 0) c.P.Blend((int)px + 1, (int)py, col, fade * 0.6f);
            }
        }

        // Le robot. mode : 0 immobile, 1 marche, 2 court, 3 porte, 4 porte en marchant.
        internal static void Robot(TutoCtx c, float x, uint col, int mode = 0, bool flip = false, float a = 1f, int y = FY)
        {
            // Only the walking, running and carrying-while-walking modes animate.
            bool moving = mode == 1 || mode == 2 || mode == 4;
            float hz = mode == 2 ? 14f : 7f;
            // Frames alternate at 7 Hz, or at 14 Hz when running.
            int frame = moving ? (int)(c.T * hz) & 1 : 0;
            // Both carrying modes use the carry sprite; the moving carry mode still bobs through
            // frame.
            string[] spr = mode >= 3 ? TutoSprites.RobotCarry : frame == 0 ? TutoSprites.RobotA : TutoSprites.RobotB;
            // The sprite rises 1 px on the second frame.
            c.P.Spr(spr, (int)Math.Round(x), y + (moving && frame == 1 ? -1 : 0), flip, col, a, 1, null);
        }

        // La creature en robe. mode : 0 flotte, 1 marche, 2 attaque.
        internal static void Robe(TutoCtx c, float x, int mode, bool flip, float a = 1f, int scale = 1, uint? flat = null, bool glow = true, int y = FY)
        {
            // Attack uses its own sprite; walking alternates two sprites at 5 Hz; floating keeps
            // the first.
            string[] spr = mode == 2 ? TutoSprites.RobeAtk
                : mode == 1 && ((int)(c.T * 5f) & 1) == 1 ? TutoSprites.RobeB : TutoSprites.RobeA;
            // Hover is a whole-pixel offset from -1 to 1, applied only while floating.
            int hover = mode == 0 ? (int)Math.Round(Math.Sin(c.T * 3f)) : 0;
            int px = (int)Math.Round(x);
            // A flat tint turns off the eye glow and the eye dots.
            bool eyes = glow && !flat.HasValue;
            // The eye glow sits 23 px per scale unit above y.
            if (eyes) c.P.Glow(px, y - 23 * scale + hover, 12 * scale, 0xFF2030, 0.22f * a);
            c.P.Spr(spr, px, y + hover, flip, 0xFFFFFF, a, scale, flat);
            if (eyes)
            {
                c.P.Add(px - scale, y - 23 * scale + hover, 0xFF6070, 0.6f * a);
                c.P.Add(px + scale, y - 23 * scale + hover, 0xFF6070, 0.6f * a);
            }
        }

        /// <summary>
        /// Bobs 1 px at 6 Hz under an orange glow 12 px above y.
        /// </summary>
        internal static void Mini(TutoCtx c, float x, bool flip = false, float a = 1f, int y = FY)
        {
            int bob = (int)(c.T * 6f) & 1;
            c.P.Glow((int)x, y - 12, 8f, 0xFF8A20, 0.25f * a);
            c.P.Spr(TutoSprites.Mini, (int)Math.Round(x), y - bob, flip, 0xFFFFFF, a, 1, null);
        }

        // La souris : corps, tete, oreille, oeil, museau, queue qui ondule.
        internal static void Mouse(TutoCtx c, float x, uint col, bool flip, bool run, float a = 1f, int y = FY)
        {
            // flip mirrors the head, nose and tail around x.
            TutoPix p = c.P;
            const uint PinkSkin = 0xFF9AB0;
            float dir = flip ? -1f : 1f;
            // The feet shuffle at 16 Hz only when running.
            int step = run ? (int)(c.T * 16f) & 1 : 0;
            p.Disc(x, y - 2.6f, 2.7f, col, a);
            p.Disc(x + 3.2f * dir, y - 3.2f, 1.9f, col, a);
            p.Disc(x + 2f * dir, y - 5.6f, 1.3f, PinkSkin, a);
            p.Blend((int)Math.Floor(x + 4.2f * dir), y - 4, 0x0D0B14, a);
            p.Blend((int)Math.Floor(x + 5.2f * dir), y - 3, PinkSkin, a);
            float wag = (float)Math.Sin(c.T * 8f) * 1.2f;
            p.Line(x - 2.6f * dir, y - 2f, x - 5.5f * dir, y - 3f + wag * 0.5f, PinkSkin, a);
            p.Line(x - 5.5f * dir, y - 3f + wag * 0.5f, x - 8f * dir, y - 4.5f + wag, PinkSkin, a);
            // The two feet move in opposite directions by step.
            p.Blend((int)(x - 1f + step), y - 1, TutoPix.Mul(col, 0.6f), a);
            p.Blend((int)(x + 1f - step), y - 1, TutoPix.Mul(col, 0.6f), a);
        }

        // Un orbe violet. size : 0 petit, 1 moyen, 2 grand.
        internal static void Orb(TutoCtx c, float x, float y, int size, float a = 1f)
        {
            // The radius is 2.2, 3.2 or 5.2, and the glow extends to three times the radius.
            float r = size == 1 ? 3.2f : size == 0 ? 2.2f : 5.2f;
            c.P.Glow(x, y, r * 3f, 0xB070FF, 0.35f * a);
            c.P.Disc(x, y, r, 0x7A34E8, a);
            c.P.Disc(x - r * 0.3f, y - r * 0.3f, r * 0.5f, 0xC8A0FF, a);
            c.P.Blend((int)(x - r * 0.4f), (int)(y - r * 0.5f), White, a);
        }

        // L'extracteur, avec son ecran.
        internal static void Extractor(TutoCtx c, int x, string screen)
        {
            // A body 28 px wide rests on the floor at x, with the screen text centred on x.
            TutoPix p = c.P;
            p.Fill(x - 18, 112, 36, 2, Lime, 0.55f);
            p.Glow(x, 112f, 20f, 0x40FF80, 0.18f);
            p.Fill(x - 14, 88, 28, 24, 0x2A2E3A, 1f);
            p.Box(x - 14, 88, 28, 24, 0x454B5E, 1f);
            p.Fill(x - 6, 78, 12, 10, 0x343A4A, 1f);
            p.Fill(x - 8, 76, 16, 2, 0x454B5E, 1f);
            p.Fill(x - 11, 92, 22, 11, 0x062A12, 1f);
            p.TextC(screen, x, 94, Lime, 1, 1f, false);
        }

        // Une porte : le cadre, la porte remontee (rebuilt 0..1), ses planches au sol.
        internal static void Door(TutoCtx c, int x, float rebuilt, float a = 1f)
        {
            // x is the centre of a door frame 10 px wide, resting on the floor.
            TutoPix p = c.P;
            const uint Frame = 0x3A3F4E, Plank = 0x7A4A24, PlankDark = 0x4A2A12;
            p.Fill(x - 5, 82, 10, 3, Frame, 1f);
            p.Fill(x - 5, 82, 1, 32, Frame, 1f);
            p.Fill(x + 4, 82, 1, 32, Frame, 1f);
            // rebuilt fades the standing door in while the planks on the floor fade out; both show
            // when rebuilt is between 0 and 1.
            if (rebuilt > 0f)
            {
                p.Fill(x - 3, 85, 6, 29, Plank, rebuilt * a);
                p.Box(x - 3, 85, 6, 29, PlankDark, rebuilt * a);
                p.Blend(x + 1, 99, 0xFFD84A, rebuilt * a);
            }
            if (rebuilt < 1f)
            {
                float k = 1f - rebuilt;
                p.Fill(x - 10, 112, 8, 2, Plank, k);
                p.Fill(x + 1, 111, 7, 2, 0x6A3C1A, k);
                p.Fill(x - 4, 109, 6, 2, Plank, k);
                p.Fill(x + 6, 113, 5, 1, PlankDark, k);
            }
        }

        /// <summary>
        /// x is the crate's centre and y its bottom, for an 8 × 8 box with a cross.
        /// </summary>
        internal static void Crate(TutoCtx c, float x, float y)
        {
            int left = (int)x - 4, top = (int)y - 8;
            c.P.Fill(left, top, 8, 8, 0x8A5A2E, 1f);
            c.P.Box(left, top, 8, 8, 0x4A2A12, 1f);
            c.P.Line(left, top, left + 7, top + 7, 0x5A3618, 1f);
            c.P.Line(left + 7, top, left, top + 7, 0x5A3618, 1f);
        }

        /// <summary>
        /// The top spans x0 to x1, h px above the floor, and the legs fill the h - 3 px below it.
        /// </summary>
        internal static void Table(TutoCtx c, int x0, int x1, int h)
        {
            c.P.Fill(x0, FY - h, x1 - x0, 3, 0x6A4424, 1f);
            c.P.Fill(x0, FY - h, x1 - x0, 1, 0x8A5A2E, 1f);
            c.P.Fill(x0 + 2, FY - h + 3, 2, h - 3, 0x4A2A12, 1f);
            c.P.Fill(x1 - 4, FY - h + 3, 2, h - 3, 0x4A2A12, 1f);
        }

        // Le generateur : il vibre quand il tourne, fume quand il s'abime (dmg)
        // et noircit quand il est casse.
        internal static void Generator(TutoCtx c, int x, float dmg, bool broken, float a = 1f)
        {
            // The body sits on the floor centred on x. dmg scales the smoke, while broken forces
            // full dark smoke and a dark dial.
            TutoPix p = c.P;
            p.Fill(x - 10, 111, 2, 3, 0x2A2C36, a);
            p.Fill(x + 8, 111, 2, 3, 0x2A2C36, a);
            p.Fill(x - 10, 100, 20, 11, 0xF0C020, a);
            for (int i = 0; i < 20; i += 4) p.Fill(x - 10 + i, 109, 2, 2, 0x1A1A1A, a);
            p.Fill(x - 7, 95, 9, 5, broken ? 0x3A3A40u : 0x50566Au, a);
            p.Fill(x + 5, 92, 2, 8, 0x2A2C36, a);
            p.Box(x - 10, 100, 20, 11, 0x7A5A10, a);
            // le voyant
            bool lit = !broken && Blink(c.T, 2f);
            p.Fill(x + 3, 102, 3, 2, lit ? 0xFF9A2Eu : 0x3A2A1Au, a);
            if (lit) p.Glow(x + 4, 103f, 6f, 0xFF9A2E, 0.5f * a);
            // The small trembling puff appears only when the generator is intact and undamaged.
            if (!broken && dmg <= 0f)
            {
                float shake = (float)Math.Sin(c.T * 30f) * 0.6f;
                p.Disc(x + 6 + shake, 89f, 1.5f, 0x8A8F9A, 0.35f * a);
            }
            // la fumee
            float smoke = broken ? 1f : dmg;
            // Five staggered puffs rise 20 px and grow while fading; the loop is skipped entirely
            // when smoke is zero.
            for (int i = 0; i < 5 && smoke > 0f; i++)
            {
                float k = (c.T * 0.7f + i * 0.2f) % 1f;
                p.Disc(x + 5 + (float)Math.Sin(i + c.T) * 3f, 90f - k * 20f, 2f + k * 4f,
                    broken ? 0x1A1A1Eu : 0x7A7F8Au, (1f - k) * 0.6f * smoke * a);
            }
            // Only the broken state adds the yellow piece lying on the floor to the left.
            if (broken) p.Fill(x - 13, 112, 9, 2, 0xC8A018, a);
        }
    }
}
