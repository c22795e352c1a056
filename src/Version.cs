/*
 * Tutorial chapters for the Telsarix role, one builder for the hunter side and one for the
 * creature side. If the "PossOn" setting is "1", each builder hands off to its possession variant
 * instead. Each chapter passes a marked-up caption, a length and a drawing delegate, which lays
 * out the scene by comparing the context time T to fixed cut points. Sound cues are queued through
 * TutoCtx.Snd, so each one fires only on the frame that crosses its time.
 */
namespace NorteRix
{
    internal sealed partial class TutoFilm
    {
        private static readonly uint[] Hunters = { 0x5FE3FF, 0xFFB84A, 0x8AFF7A, 0xFF7AD0 };
        private static readonly uint[] Dresses = { 0xD0484A, 0x2F9A9A, 0xD9A43A, 0x9A82C8 };

        // ---------------- TELSARIX (chasseur) ----------------
        private void BuildTelsarixHunter()
        {
            // The early return keeps the regular chapters from being added alongside the
            // possession ones.
            if (Val("PossOn", "0") == "1") { BuildPossessHunter(); return; }
            Add("LA TELSARIX", "UNE POUPEE A UN ~COUTEAU~ : ELLE TE SUIT ET ~TE POIGNARDE DANS LE DOS~. TU CRIES, TU SAIGNES : LA CREATURE SUIT LE SANG. ^REGARDE-LA : ELLE SE FIGE^. JAMAIS SUR UNE *SOURIS*.", 9.5f, delegate(TutoCtx c)
            {
                Room(c);
                CeilLight(c, 90, 1f);
                CeilLight(c, 230, 1f);
                // Between 2.4 and 3.6 s both figures stop; 'look' also sets the robot's face and
                // raises the "freezes" label.
                bool look = c.T >= 2.4f && c.T < 3.6f;
                // The robot's x holds at 130 during the look window; each other window passes its
                // start and end x, together with P over that window's times, to L.
                float px = c.T < 2.4f ? L(70, 130, P(c.T, 0f, 2.4f)) : c.T < 3.6f ? 130f : c.T < 4.7f ? L(130, 150, P(c.T, 3.6f, 4.7f)) : L(150, 250, P(c.T, 4.7f, 8.5f));
                float tx; int tdir; bool tstab = false;
                if (c.T < 2.4f) { tx = L(10, 100, P(c.T, 0f, 2.4f)); tdir = 1; }
                else if (look) { tx = 100f; tdir = 0; }
                else if (c.T < 4.7f) { tx = L(100, px - 9, P(c.T, 3.6f, 4.6f)); tdir = 1; tstab = c.T > 4.3f; }
                else { tx = L(141, 20, P(c.T, 4.9f, 7.5f)); tdir = c.T < 4.9f ? 0 : 2; tstab = c.T < 4.9f; }
                Telsarix(c, tx, tdir, tdir == 2, tstab, 1f, FY);
                int face = look || (c.T >= 4.7f && c.T < 5f) ? 0 : 1;
                Robot(c, px, Yellow, face, look, 1f, FY);
                if (look) c.P.Label("ELLE SE FIGE...", 100, 88, Lime);
                if (c.T >= 4.7f && c.T < 6f)
                {
                    if (c.T < 5.2f) c.P.Glow(px, 104, 9f, Blood, 0.8f * (1f - P(c.T, 4.7f, 5.2f)));
                    c.P.Label("AIE !", (int)px, 84, Red);
                }
                if (c.T > 5f && c.T < 7f) c.P.Label("UIIK-OUH !", (int)tx, 92, 0xC8A0FF);
                if (c.T > 4.8f)
                    for (float x = 150; x < px - 4; x += 9) c.P.Put((int)x, 113, Blood);
                if (c.T > 6f) c.P.Label("IL SAIGNE : LA CREATURE SUIT LE SANG", 200, 70, Red);
                if (c.T > 7.2f) Robe(c, 300f, 1, true, P(c.T, 7.2f, 8f), 1);
                // Each cue fires once, when playback crosses its time, so the cues can be listed
                // after the drawing in any order.
                c.Snd(4.7f, "slash"); c.Snd(4.75f, "hit"); c.Snd(5.0f, "squeak");
            }, "telsarix");

            Add("LE COFFRE", "PORTEE, ELLE ^NE FRAPPE PAS^ (MAIS GARDE SON COUTEAU). ~COGNEE 3 FOIS CONTRE UN MUR~, ELLE LE LACHE (LA CRUAUTE MONTE A CHAQUE COUP). SINON, ^LACHE-LA DANS UN COFFRE A JOUETS^ : ENFERMEE {TelsarixCoffre} S... PUIS ELLE SORT, ~FURIEUSE ET TOUJOURS ARMEE~.", 10f, delegate(TutoCtx c)
            {
                Room(c);
                CeilLight(c, 110, 1f);
                CeilLight(c, 250, 1f);
                bool trapped = c.T >= 3.3f && c.T < 7f;
                // The shake alternates every third of a second between full and 0.2 strength, with
                // stronger levels later. Example: T=4.0 gives (int)12, even, so 0.3; T=6.5 gives
                // 19, odd, so 1.3*0.2 = 0.26.
                float rock = trapped ? ((c.T < 5f ? 0.3f : c.T < 6.2f ? 0.7f : 1.3f) * (((int)(c.T * 3)) % 2 == 0 ? 1f : 0.2f)) : 0f;
                ToyChest(c, 236, trapped ? 0f : 1f, rock, trapped);
                float rx = c.T < 3f ? L(40, 214, P(c.T, 0f, 3f)) : c.T < 7f ? 214f : L(214, 150, P(c.T, 7f, 8.2f));
                if (c.T < 3f)
                {
                    Telsarix(c, rx + 9, 4, false, false, 1f, 101);
                    c.P.Label("PORTEE : ELLE NE FRAPPE PAS", (int)rx, 80, Lime);
                }
                else if (c.T < 3.3f)
                {
                    // Carries the doll from the robot's hand into the chest over the 0.3 s before
                    // it is shut.
                    Telsarix(c, L(rx + 9, 236, P(c.T, 3f, 3.3f)), 4, false, false, 1f, (int)L(101, 98, P(c.T, 3f, 3.3f)));
                }
                Robot(c, rx, Cyan, c.T < 3f ? 4 : c.T < 7f ? 0 : 2, c.T >= 7f, 1f, FY);
                if (trapped)
                {
                    // The start value is read with V under "TelsarixCoffre" (default "70") and
                    // must parse as an integer. Ceiling and the floor at 0 keep the label a whole,
                    // non-negative count.
                    int left = System.Math.Max(0, (int)System.Math.Ceiling(L(int.Parse(V("TelsarixCoffre", "70")), 0f, P(c.T, 3.3f, 7f))));
                    c.P.Label("ENFERMEE : " + left + " S", 236, 80, Orange);
                    if (c.T > 5f && Blink(c.T, 5f)) c.P.Label("TOC TOC", 236, 92, White);
                }
                if (c.T >= 7f)
                {
                    float out_ = P(c.T, 7f, 8.6f);
                    float tx = L(236, 160, out_);
                    Telsarix(c, tx, 2, true, true, 1f, FY);
                    c.P.Glow(tx, 106, 10f, Red, 0.4f);
                    if (c.T < 8.8f) c.P.Label("FURIEUSE : ELLE SE VENGE", 206, 74, Red);
                    Sparkles(c, 236f, 102f, c.T - 7f, 0.9f);
                }
                c.Snd(3.3f, "hit"); c.Snd(5.2f, "hit"); c.Snd(6.4f, "hit"); c.Snd(7f, "poof");
            }, "coffre");
        }

        // ---------------- TELSARIX (creature) ----------------
        private void BuildTelsarixCreature()
        {
            if (Val("PossOn", "0") == "1") { BuildPossessCreature(); return; }
            Add("TES ENFANTS ARMES", "UNE DE TES ENFANTS A UN ~COUTEAU~ : ELLE POIGNARDE LES CHASSEURS (TU ENTENDS LE CRI, ^SUIS LE SANG^). ENFERMEE DANS UN COFFRE ? TU L'ENTENDS COGNER : ^RESTE IMMOBILE CONTRE LUI^ POUR L'OUVRIR... ~MAIS ILS TE VERRONT~.", 9f, delegate(TutoCtx c)
            {
                Room(c);
                CeilLight(c, 120, 1f);
                bool trapped = c.T < 5.6f;
                // Unlike the hunter chapter, the shake strength stays fixed at 0.5, alternating
                // every third of a second.
                float rock = trapped ? (0.5f * (((int)(c.T * 3)) % 2 == 0 ? 1f : 0.2f)) : 0f;
                ToyChest(c, 200, trapped ? 0f : 1f, rock, trapped);
                if (trapped && Blink(c.T, 2f)) Rings(c, 200f, 106f, (c.T * 0.8f) % 1f, Orange, 0.8f);
                float tx = c.T < 2.4f ? L(40, 180, P(c.T, 0f, 2.4f)) : 180f;
                bool still = c.T >= 2.4f && c.T < 5.6f;
                // Red tint only from 5.6 to 8.6 s, while the "they see you" label shows; the
                // (uint?) cast lets the ternary's null branch keep normal colours.
                Robe(c, tx, c.T < 2.4f ? 1 : 0, false, 1f, 1, c.T >= 5.6f && c.T < 8.6f ? (uint?)0xFF2A3A : null);
                // The bar fills over the 2.4–5.6 s stand-still, and the chest opens when it ends.
                if (still) { Bar(c, 180, 74, 40, 5, P(c.T, 2.4f, 5.6f), Orange); c.P.Label("IMMOBILE...", 200, 64, Orange); }
                if (c.T >= 5.6f)
                {
                    float out_ = L(200, 300, P(c.T, 5.8f, 8.5f));
                    Telsarix(c, out_, 2, false, true, 1f, FY);
                    Sparkles(c, 200f, 102f, c.T - 5.6f, 0.9f);
                    if (c.T < 8.6f) c.P.Label("ILS TE VOIENT : 3 S", (int)tx, 62, Red);
                    c.P.Label("ELLE SE VENGE", (int)out_, 90, 0xC8A0FF);
                }
                c.Snd(0.4f, "hit"); c.Snd(1.6f, "hit"); c.Snd(5.6f, "poof");
            }, "taignec");
        }
    }

    // contexte passé à chaque chapitre
    internal sealed class TutoCtx
    {
        internal TutoPix P;
        /// <summary>
        /// Drawing delegates use this as their clock, in seconds from the start of the chapter.
        /// </summary>
        internal float T;                 // temps (secondes)
        internal float Prev;              // temps de l'image d'avant
        internal uint Acc;
        internal bool Creature;
        internal System.Collections.Generic.List<string> Sfx;

        /// <summary>
        /// True only on the frame where time crosses t: Prev=4.68 and T=4.72 trigger 4.7, the next
        /// frame does not, and a frame with Prev &gt;= t never does.
        /// </summary>
        internal bool At(float t) { return Prev < t && T >= t; }
        /// <summary>
        /// With a null Sfx list, cues are dropped without error.
        /// </summary>
        internal void Snd(float t, string name) { if (At(t) && Sfx != null) Sfx.Add(name); }
    }

    // un chapitre du film : texte + dessin
    internal sealed class TutoChapter
    {
        internal string Title, Caption, Tag;
        internal float Anim;
        internal float Dur;                        // durée de lecture
        /// <summary>
        /// Receives the shared context each frame and draws into its TutoPix.
        /// </summary>
        internal System.Action<TutoCtx> Draw;
    }
}
