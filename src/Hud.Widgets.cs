/*
 * Draws the IMGUI widgets of the HUD: the lamp state, the revive bar, the objective and last-stand
 * gauges, the win banner, the stacked messages, the ability cards, the generator prompts and the
 * invisibility smoke. Most widgets first test arcOn and hand off to an alternate renderer.
 * Otherwise they build rects scaled by s and draw through shared primitives (Panel/PanelA, Bar,
 * Nine, Glow, Pill), which set GUI.color and mostly reset it to white before returning. The cr
 * flag switches panels, bars and message dots between creature and explorer looks. The glow and
 * smoke textures are built on first use and cached in static fields.
 */
using System;
using UnityEngine;

namespace NorteRix;

internal static partial class Hud
{
    static void DrawLamp(float w, float h, bool off)
    {
        if (arcOn)
        {
            LampPlate(w, h, off);
            return;
        }
        Color yel = new(1f, 0.86f, 0.45f);
        float age = Time.time - Lamp.ChangedAt;
        // For 0.35 s after Lamp.ChangedAt the scale follows half a sine wave, from 1 up to 1.06
        // and back. At age 0.175 s it peaks at 1.06, and after 0.35 s it stays at 1.
        float pop = age < 0.35f ? 1f + 0.06f * Mathf.Sin(age / 0.35f * Mathf.PI) : 1f; // micro pop au changement d'etat
        float pw = 250f * s * pop, ph = 50f * s * pop;
        // Anchored 24s from the right edge and 64s from the bottom, so a pop grows the panel
        // toward the upper left.
        Rect r = new(w - pw - 24f * s, h - ph - 64f * s, pw, ph);
        Panel(r);
        if (age < 0.5f) // bref flash de la bordure a l'action
        {
            // Alpha falls linearly from 0.5 to 0 over half a second; at age 0.25 s it is 0.25. The
            // strip is muted when the lamp is off and yellow when it is on.
            GUI.color = new Color(off ? Muted.r : yel.r, off ? Muted.g : yel.g, off ? Muted.b : yel.b, 0.5f * (1f - age / 0.5f));
            GUI.DrawTexture(new Rect(r.x, r.yMax - 2f * s, r.width, 2f * s), white);
        }
        float px = r.x + 16f * s, cy = r.center.y;
        GUI.color = off ? Muted : yel;
        // Two plain rectangles form the lamp icon: an 18x7 body and a 7x13 block at its right end.
        GUI.DrawTexture(new Rect(px, cy - 3.5f * s, 18f * s, 7f * s), white);
        GUI.DrawTexture(new Rect(px + 18f * s, cy - 6.5f * s, 7f * s, 13f * s), white);
        // Off draws one Blood stroke across the icon. On draws three strokes from the icon's front
        // that differ only in their angle argument (-22, 0, 22).
        if (off) { GUI.color = Blood; Stroke(px + 2f * s, cy + 10f * s, -38f, 28f * s, 0f, 3f * s); }
        else
        {
            GUI.color = new Color(yel.r, yel.g, yel.b, 0.85f);
            Stroke(px + 26f * s, cy, -22f, 9f * s, 2f * s, 2f * s);
            Stroke(px + 26f * s, cy, 0f, 11f * s, 2f * s, 2f * s);
            Stroke(px + 26f * s, cy, 22f, 9f * s, 2f * s, 2f * s);
        }
        GUI.color = Color.white;
        // The text column starts 46s right of the icon and stops 10s short of the panel's right
        // edge.
        float tx = px + 46f * s, tw = r.xMax - tx - 10f * s;
        Text(new Rect(tx, r.y + 6f * s, tw, 22f * s), off ? "LAMPE ETEINTE" : "LAMPE ALLUMEE",
             new GUIStyle(label) { alignment = TextAnchor.MiddleLeft, fontSize = Px(15f) }, off ? Ink : yel);
        Text(new Rect(tx, r.y + 25f * s, tw, 20f * s), off ? "Clic droit : rallumer" : "Clic droit : eteindre",
             new GUIStyle(label) { alignment = TextAnchor.MiddleLeft, fontStyle = FontStyle.Normal, fontSize = Px(13f) }, Muted);
    }

    // Barre du medecin : teaser (progression de l'autre) OU action en cours.
    static void ReviveBar(float w, float h, string msg, float k)
    {
        if (arcOn)
        {
            // The panel width is capped at 900s and at the screen minus 40s. The message is
            // measured wrapped to that width less padding, and the panel is at least 560s wide and
            // as tall as the text plus 44s.
            float pw = Mathf.Min(w - 40f * s, 900f * s);
            Vector2 m = ArcMeasure(msg, text, pw - 40f * s);
            float rw = Mathf.Max(560f * s, m.x + 44f * s), rh = m.y + 44f * s;
            Rect ra = new((w - rw) / 2f, h * 0.62f, rw, rh);
            Panel(ra);
            Bar(new Rect(ra.x + 20f * s, ra.yMax - 18f * s, ra.width - 40f * s, 6f * s), k, new Color(1f, 0.85f, 0.35f, 0.95f));
            Text(new Rect(ra.x + 20f * s, ra.y + 12f * s, ra.width - 40f * s, m.y + 2f * s), msg, text, Ink);
            return;
        }
        // The plain path uses a fixed 560x54 panel, centred horizontally at 62% of the screen
        // height.
        float rw2 = 560f * s, rh2 = 54f * s;
        Rect r = new((w - rw2) / 2f, h * 0.62f, rw2, rh2);
        Panel(r);
        Bar(new Rect(r.x + 18f * s, r.yMax - 14f * s, r.width - 36f * s, 6f * s), k, new Color(1f, 0.85f, 0.35f, 0.95f));
        Text(new Rect(r.x, r.y + 4f * s, r.width, 30f * s), msg, text, Ink);
    }
    static void Objective(CreatureManager m, float w, float y, bool creature)
    {
        if (arcOn) { ObjectivePlate(m, w, y, creature); return; }
        // Deliveries past the goal are clamped, so Delivered 7 with Goal 5 shows "5 / 5" and a
        // full bar.
        int done = Mathf.Min(m.Delivered, m.Goal);
        float pw = 360f * s, ph = 38f * s;
        Rect r = new((w - pw) / 2f, y, pw, ph);
        Panel(r);
        Rect bar = new(r.x + 16f * s, r.yMax - 10f * s, r.width - 32f * s, 5f * s);
        Color c = creature ? Blood : Calm;
        // A zero goal gives an empty bar instead of dividing by zero.
        Bar(bar, m.Goal > 0 ? done / (float)m.Goal : 0f, c);
        string what = Cfg.OrbesActives.B ? (Dolls.Enabled ? "Poupees" : "Orbes") : "Butin";
        string txt = creature
            ? $"{what} sauve(e)s par eux : {done} / {m.Goal}"
            : $"{what} a l'extraction : {done} / {m.Goal}";
        // On the creature side the text turns Blood once done is within two of the goal; with Goal
        // 10 that starts at 8.
        Text(new Rect(r.x, r.y - 3f * s, r.width, r.height), txt, label, done >= m.Goal - 2 && creature ? Blood : Ink);
    }

    // Chronometre du dernier qui tient (arme par LastStand) : compte a rebours + duree.
    static void DrawLastStand(CreatureManager m, float w, float h, float y, bool creature)
    {
        float left = m.LastStandLeft;
        // A negative time left means no last stand is running. Resetting lastTickSec to -1 keeps
        // the next last stand from ticking on its first drawn second.
        if (left < 0f || m.ExplorersWon || m.Bots.Ended) { lastTickSec = -1; return; }
        // Counts as the local player's last stand only if the local actor holds it and its avatar
        // exists and is not disabled.
        bool mine = !creature && m.LastStandActor == Net.LocalActor
            && PlayerAvatar.instance && !PlayerAvatar.instance.isDisabled;
        bool paused = m.LastStandPaused; // le Veilleur tient : chrono fige
        // The countdown ticks only in the last 10 seconds and never while paused.
        bool ticking = left <= 10f && !paused;
        // Rounds up, so 9.2 s left displays and counts as 10.
        int sec = Mathf.CeilToInt(left);
        // Only Repaint events are used, so the sound plays once per change of the displayed second
        // even though OnGUI also runs for other event types. The lastTickSec >= 0 check skips the
        // first second seen after a reset. The last three seconds play at full volume.
        if (Event.current.type == EventType.Repaint && sec != lastTickSec)
        {
            if (ticking && sec > 0 && lastTickSec >= 0 && (mine || creature))
            {
                Sfx.Play(Sfx.Tick, sec <= 3 ? 1f : 0.7f);
            }
            lastTickSec = sec;
        }
        PlayerAvatar who = Net.AvatarOf(m.LastStandActor);
        // Any bots at all give the generic bot name. Otherwise the avatar's name is used, or a
        // fallback when no avatar is found.
        string name = m.Bots.Total > 0 ? "Le dernier bot" : (who ? who.playerName : "Le dernier explorateur");
        // Formats m:ss, so 75 seconds gives "1:15".
        string time = $"{sec / 60}:{sec % 60:00}";
        Color c = ticking ? Blood : Ember;
        // Banniere plein ecran au declenchement (retombee 5 s).
        float lsAge = Time.time - m.LastStandSince;
        if (lsAge >= 0f && lsAge < 5f)
        {
            // Fades in over 0.35 s and out over the last 0.8 s. At lsAge 4.6 the alpha is 1 × 0.5
            // = 0.5.
            float a = Mathf.Clamp01(lsAge / 0.35f) * Mathf.Clamp01((5f - lsAge) / 0.8f);
            string big, sub;
            if (mine) { big = "TU ES LE DERNIER"; sub = "Ranime un allie ou termine l'objectif avant la fin du chrono !"; }
            else if (creature) { big = "PLUS QU'UN SEUL"; sub = "S'il ne ranime personne et ne finit pas l'objectif avant la fin du chrono, tu gagnes."; }
            else { big = name.ToUpperInvariant() + " EST LE DERNIER"; sub = "Il doit te ranimer ou finir l'objectif avant la fin du chrono."; }
            Text(new Rect(0f, h * 0.30f, w, 62f * s), big, new GUIStyle(title) { fontSize = Px(48f) }, new Color(Blood.r, Blood.g, Blood.b, a));
            Text(new Rect(0f, h * 0.30f + 60f * s, w, 28f * s), sub, text, new Color(Ink.r, Ink.g, Ink.b, a * 0.95f));
        }
        if (mine && ticking)
        {
            // The red vignette is shown only to the local last player during the final ticking
            // seconds.
            Tint(new Rect(0f, 0f, w, h), vignette, new Color(0.6f, 0.02f, 0.03f, 0.22f));
        }
        // Chrono fige (Veilleur) : le libelle dit qui tient le corps, et la barre passe bleu glace.
        string lab = mine ? "TU ES LE DERNIER" : creature ? "DERNIER EXPLORATEUR" : name;
        if (paused)
        {
            // Freeze mode 2 gets the Veilleur wording; any other value while paused gets the
            // guarding-the-body wording. The bar also switches to a fixed light blue.
            lab = m.LastStandFreeze == 2
                ? (creature ? "UN VEILLEUR BLOQUE LE CHRONO" : "LE VEILLEUR BLOQUE LE CHRONO")
                : (creature ? "TU GARDES LE CORPS : CHRONO FIGE" : "ELLE GARDE LE CORPS : CHRONO FIGE");
            c = new Color(0.45f, 0.7f, 1f);
        }
        float pw = 360f * s, ph = 38f * s;
        // With arcOn the panel widens to fit the measured label plus 48s, but never drops below
        // 360s.
        if (arcOn) pw = Mathf.Max(pw, ArcMeasure(lab + "   " + time, label, 0f).x + 48f * s);
        Rect r = new((w - pw) / 2f, y, pw, ph);
        Panel(r);
        // The 0.01 floor keeps a zero LastStandTotal from dividing by zero.
        Bar(new Rect(r.x + 16f * s, r.yMax - 10f * s, r.width - 32f * s, 5f * s), left / Mathf.Max(0.01f, m.LastStandTotal), c);
        Text(new Rect(r.x, r.y - 3f * s, r.width, r.height), lab + "   " + time, label, ticking ? Blood : paused ? c : Ink);
        if (paused && (mine || creature))
        {
            string sub = m.LastStandFreeze == 2
                ? (creature ? "Trouve le Veilleur habite et detruis-le : il bat en orange par moments." : "Tant que le Veilleur tient, le temps est arrete. Protege-le !")
                : (creature ? "" :
                   "Elle campe : profites-en pour finir l'objectif !");
            // A creature in a freeze other than mode 2 gets an empty hint, which the length check
            // skips.
            if (sub.Length > 0) Text(new Rect(r.x - 120f * s, r.yMax + 2f * s, r.width + 240f * s, 24f * s), sub, text, Ink);
        }
    }

    /// <summary>
    /// False when the config entry is null, so a missing setting means no ending cinematic.
    /// </summary>
    internal static bool EndingWillPlay => Cfg.CinematiqueFin != null && Cfg.CinematiqueFin.Value;

    static void WinBanner(CreatureManager m, float w, float h, bool creature)
    {
        if (EndingWillPlay) return; // la cinematica lo sustituye: dos mensajes era ruido
        float age = Time.time - m.WinShownAt;
        // Shown only for the 7 s after WinShownAt; a negative age, meaning a timestamp still in
        // the future, hides it.
        if (!m.ExplorersWon || age > 7f || age < 0f) return;
        // Fades in over 0.4 s and out over the final second; at age 6.5 the alpha is 0.5.
        float a = Mathf.Clamp01(age / 0.4f) * Mathf.Clamp01((7f - age) / 1f); // fondu in/out doux
        GUIStyle big = new(title) { fontSize = Px(54f) };
        Text(new Rect(0f, h * 0.34f, w, 70f * s), creature ? "ILS T'ONT ECHAPPE" : "BUTIN SAUVE !",
             big, new Color(creature ? Blood.r : Calm.r, creature ? Blood.g : Calm.g, creature ? Blood.b : Calm.b, a));
        // Reinforcement wording needs the flag set and a maximum above 0.5.
        bool renforts = Cfg.RenfortsActifs.B && (float)Cfg.RenfortsMax > 0.5f;
        string sub = creature ? (renforts ? "Manche suivante, un mini-monstre de plus rodera pour toi..." : "Manche suivante : venge-toi.")
                              : (renforts ? "Les explorateurs gagnent. Attention : un mini-monstre de plus rodera la prochaine fois." : "Les explorateurs gagnent !");
        Text(new Rect(0f, h * 0.34f + 70f * s, w, 30f * s), sub, text, new Color(Ink.r, Ink.g, Ink.b, a));
    }

    // Messages ephemeres empiles en haut de l'ecran.
    static void DrawMessages(float w, float h)
    {
        // Unscaled time lets messages fade and expire even when the time scale is zero.
        float now = Time.unscaledTime;
        // Expired messages are removed before layout, so the survivors close up the gap at once.
        messages.RemoveAll(x => now > x.Until);
        float y = h * 0.12f;
        foreach (Msg msg in messages)
        {
            // The lower of a 0.25 s fade-in and a 0.6 s fade-out, so short messages never reach
            // full opacity in both ramps at once.
            float a = Mathf.Min(Mathf.Clamp01((now - msg.T0) / 0.25f), Mathf.Clamp01((msg.Until - now) / 0.6f));
            Vector2 size = MeasureText(msg.Text, text);
            float pad = 44f * s;
            // Width is the text width plus padding on both sides, capped at 86% of the screen.
            // Height is then measured wrapped to the remaining text width, with a minimum of 46s,
            // so long messages grow taller rather than wider.
            float mw = Mathf.Min(w * 0.86f, size.x + pad * 2f), tw = mw - pad * 2f;
            float th = MeasureTextH(msg.Text, text, tw);
            float mh = Mathf.Max(46f * s, th + 22f * s);
            Rect r = new((w - mw) / 2f, y, mw, mh);
            PanelA(r, a);
            GUI.color = cr ? new Color(Blood.r, Blood.g, Blood.b, a) : new Color(0.55f, 0.92f, 1f, a);
            GUI.DrawTexture(new Rect(r.x + 18f * s, r.y + mh / 2f - 3f * s, 6f * s, 6f * s), round);
            GUI.color = Color.white;
            Text(new Rect(r.x + pad, r.y, tw, mh), msg.Text, text, new Color(Ink.r, Ink.g, Ink.b, a));
            // Messages stack downward from 12% of the screen height with a 10s gap.
            y += mh + 10f * s;
        }
    }

    static void Ability(Rect r, string name, string key, float ready, string cd, Color accent, bool disabled)
    {
        // The 0.999 threshold treats a nearly full cooldown as ready, which avoids float
        // shortfalls just under 1.
        bool ok = ready >= 0.999f && !disabled;
        Color ring = disabled ? Muted : accent;
        if (ok) Glow(r, new Color(ring.r, ring.g, ring.b, 0.5f));
        Panel(r);
        Bar(new Rect(r.x + 14f * s, r.yMax - 16f * s, r.width - 28f * s, 5f * s), ready, new Color(ring.r, ring.g, ring.b), ok ? 1f : 0.7f);
        GUI.color = Color.white;
        Text(new Rect(r.x, r.y + 8f * s, r.width, 24f * s), name, label, ok ? Ink : Muted);
        // A cooldown string, when given, replaces the key hint and takes the accent colour;
        // otherwise the key shows in Muted.
        Text(new Rect(r.x, r.y + 30f * s, r.width, 18f * s), cd ?? key,
             new GUIStyle(label) { fontStyle = FontStyle.Normal, fontSize = Px(13f) }, cd != null ? ring : Muted);
    }

    // Bandeau generateur (coté creature) : phases de destruction, puis cadenas.
    static void DrawGenPrompt(CreatureManager m, float w, float h)
    {
        int hits, max, phase;
        // A negative result means there is no generator prompt to show this frame.
        if (Generators.CreaturePrompt(m, out hits, out max, out phase) < 0) return;
        Color c = new(1f, 0.55f, 0.12f);
        float pw = 400f * s, ph = 38f * s, px = (w - pw) / 2f, py = h * 0.6f;
        if (phase == 0)
        {
            // With max 3: hits 0 gives the instruction, 1 gives "continue" and 2 gives
            // "acheve-le".
            string msg = hits <= 0 ? "CLIC GAUCHE  -  lacerer le generateur"
                       : hits >= max - 1 ? "Il agonise...  acheve-le" : "Il flanche...  continue";
            Pill(new Rect(px, py, pw, ph), msg, c);
        }
        else
        {
            // Phase 1 means locked. Any other non-zero phase shows the repair lock time, rounded
            // up to whole seconds.
            string msg = phase == 1
                ? "Generateur verrouille : un autre est deja casse"
                : $"Generateur tout juste repare : encore {Mathf.CeilToInt(Generators.LockNow)} s";
            Pill(new Rect(px, py, pw, ph), msg, Muted);
        }
    }

    // Bandeau d'etat centre-bas, fond sombre plein : lisible sur n'importe quel decor.
    static void Pill(Rect r, string msg, Color c)
    {
        if (arcOn)
        {
            // The arc path sizes the pill to the measured text, keeps the requested rect's centre
            // and clamps the result so it stays 20s inside the screen edges.
            float cap = Screen.width - 40f * s;
            Vector2 am = ArcMeasure(msg, text, cap - 64f * s);
            float aw = Mathf.Min(cap, Mathf.Max(r.width, am.x + 64f * s)), ah = Mathf.Max(r.height, am.y + 18f * s);
            r = new Rect(Mathf.Clamp(r.center.x - aw / 2f, 20f * s, Screen.width - aw - 20f * s), r.center.y - ah / 2f, aw, ah);
            Panel(r);
            GUI.color = c;
            // The marker square is rounded to whole pixels in multiples of U.
            GUI.DrawTexture(new Rect(Mathf.Round(r.x + 4 * U), Mathf.Round(r.center.y - U), 2 * U, 2 * U), white);
            GUI.color = Color.white;
            Text(new Rect(r.x + 32f * s, r.y, r.width - 64f * s, r.height), msg, text, c);
            return;
        }
        Panel(r);
        GUI.color = c;
        GUI.DrawTexture(new Rect(r.x + 14f * s, r.y + r.height / 2f - 4f * s, 8f * s, 8f * s), round);
        GUI.color = Color.white;
        Text(new Rect(r.x + 10f * s, r.y, r.width - 10f * s, r.height), msg, text, c);
    }

    static void Panel(Rect r) => PanelA(r, 1f);

    // Panel : cadre en pierre (explorateurs) / chair (creature) de l'asset pack, sinon fond IMGUI.
    static void PanelA(Rect r, float a)
    {
        // Skipped entirely when fully transparent.
        if (a <= 0f) return;
        if (arcOn) { ArcPanel(r, a, ArcAccent); return; }
        // Creature and explorer frames each need their texture to be loaded. Otherwise the code
        // falls back to the IMGUI box tinted by PanelBg, with its alpha scaled by a.
        if (cr && crePanel)
        {
            Nine(r, crePanel, 30, 0.85f, a);
            if (fleshTex)
            {
                // Inset is 10s, or 30% of the height on short panels.
                float f = Mathf.Min(10f * s, r.height * 0.3f);
                Rect fr = new(r.x + f, r.y + f, r.width - 2f * f, r.height - 2f * f);
                float tile = 128f * s * 1.2f;
                GUI.color = new Color(1f, 1f, 1f, 0.07f * a);
                // Texture coordinates come from the panel's screen position divided by the tile
                // size (153.6s). This pins the flesh pattern to the screen rather than to each
                // panel.
                GUI.DrawTextureWithTexCoords(fr, fleshTex, new Rect(r.x / tile, r.y / tile, fr.width / tile, fr.height / tile));
            }
        }
        else if (!cr && expPanel)
        {
            Nine(r, expPanel, 18, 0.85f, a);
            if (scanTex)
            {
                float f = 4f * s, t = Mathf.Max(1f, Mathf.Round(s));
                Rect fr = new(r.x + f, r.y + f, r.width - 2f * f, r.height - 2f * f);
                GUI.color = new Color(1f, 1f, 1f, a);
                // The vertical texture range is fr.height/(3t), so one texture height spans 3t
                // pixels of the panel.
                GUI.DrawTextureWithTexCoords(fr, scanTex, new Rect(0f, 0f, 1f, fr.height / (3f * t)));
            }
        }
        else
        {
            GUI.color = new Color(PanelBg.r, PanelBg.g, PanelBg.b, PanelBg.a * a);
            GUI.Box(r, GUIContent.none, panel);
        }
        GUI.color = Color.white;
    }

    // 9-slice (coins nets, bords/centre en etirement).
    static void Nine(Rect r, Texture2D t, int border, float scale, float a) => Nine(r, t, border, scale, new Color(1f, 1f, 1f, a));
    /// <summary>
    /// The screen corner size is border × s × scale, capped at half the rect's width and height.
    /// With border 30, s 1 and scale 0.85 it is 25.5, but a 38-high panel caps it at 19. Texture
    /// corners use the unscaled border in texels.
    /// </summary>
    static void Nine(Rect r, Texture2D t, int border, float scale, Color tint)
    {
        float tw = t.width, th = t.height;
        float bu = Mathf.Min(new[] { border * s * scale, r.width * 0.5f, r.height * 0.5f });
        float tx = border / tw, ty = border / th;
        float[] X = { r.x, r.x + bu, r.xMax - bu, r.xMax };
        float[] Y = { r.y, r.y + bu, r.yMax - bu, r.yMax };
        float[] Tx = { 0f, tx, 1f - tx, 1f };
        // Ty runs from 1 down to 0 because GUI texture coordinates start at the bottom while
        // screen Y grows downward.
        float[] Ty = { 1f, 1f - ty, ty, 0f };
        GUI.color = tint;
        for (int i = 0; i < 3; i++)
            for (int j = 0; j < 3; j++)
            {
                float w = X[i + 1] - X[i], h = Y[j + 1] - Y[j];
                // Skips empty cells, such as the middle column when the corners take half the
                // width each.
                if (w <= 0.01f || h <= 0.01f) continue;
                GUI.DrawTextureWithTexCoords(new Rect(X[i], Y[j], w, h), t, new Rect(Tx[i], Ty[j + 1], Tx[i + 1] - Tx[i], Ty[j] - Ty[j + 1]));
            }
    }

    static void Bar(Rect r, float k, Color c, float a = 1f)
    {
        // Clamping lets callers pass raw ratios, including overflow or NaN-free values above 1.
        k = Mathf.Clamp01(k);
        if (arcOn) { ArcBar(r, k, c, a); return; }
        if (cr)
        {
            GUI.color = new Color(0.06f, 0f, 0.005f, 0.85f * a);
            GUI.DrawTexture(r, white);
            float f = r.width * k;
            // Fills under half a pixel are not drawn. The fill uses 70% of the colour, with a
            // brighter top 35% band and a pale marker at its leading edge.
            if (f > 0.5f)
            {
                GUI.color = new Color(c.r * 0.7f, c.g * 0.7f, c.b * 0.7f, a);
                GUI.DrawTexture(new Rect(r.x, r.y, f, r.height), white);
                GUI.color = new Color(Mathf.Min(1f, c.r * 1.15f), Mathf.Min(1f, c.g * 1.15f), Mathf.Min(1f, c.b * 1.15f), a);
                GUI.DrawTexture(new Rect(r.x, r.y, f, Mathf.Max(1f, r.height * 0.35f)), white);
                GUI.color = new Color(1f, 0.85f, 0.8f, 0.8f * a); // bord du front
                GUI.DrawTexture(new Rect(r.x + f - Mathf.Max(1f, 2f * s), r.y - 1f, Mathf.Max(1f, 2f * s), r.height + 2f), white);
            }
        }
        else
        {
            // Jauges VHS : segments discrets, le segment courant se remplit en partie.
            float gap = Mathf.Max(1f, 2f * s);
            float segH = Mathf.Max(3f, r.height * 1.3f);
            // At least one segment. Width 328, height 5 and s 1 give gap 2, segH 6.5, 38 segments
            // and a segment width of about 6.68.
            int segs = Mathf.Max(1, Mathf.FloorToInt((r.width + gap) / (segH + gap)));
            float segW = (r.width - gap * (segs - 1)) / segs;
            for (int i = 0; i < segs; i++)
            {
                Rect seg = new(r.x + i * (segW + gap), r.y, segW, r.height);
                // Each segment takes the part of k that falls in its slot. With 38 segments and k
                // 0.5, segments 0 to 18 are full and segment 19 is empty.
                float fill = Mathf.Clamp01(k * segs - i);
                GUI.color = new Color(c.r * 0.22f + 0.02f, c.g * 0.22f + 0.02f, c.b * 0.22f + 0.02f, 0.85f * a);
                GUI.DrawTexture(seg, white);
                if (fill > 0f)
                {
                    GUI.color = new Color(c.r, c.g, c.b, a * fill);
                    GUI.DrawTexture(seg, white);
                    GUI.color = new Color(Mathf.Min(1f, c.r * 1.3f + 0.1f), Mathf.Min(1f, c.g * 1.3f + 0.1f), Mathf.Min(1f, c.b * 1.3f + 0.1f), a * fill * 0.9f);
                    GUI.DrawTexture(new Rect(seg.x, seg.y, seg.width, Mathf.Max(1f, seg.height * 0.25f)), white);
                }
            }
        }
        GUI.color = Color.white;
    }

    // Lueur derriere les cadres (capacites pretes).
    static void Glow(Rect r, Color c)
    {
        if (arcOn) { ArcGlow(r, c); return; }
        // Built once. HideAndDontSave keeps the texture out of scene saving and unused-asset
        // unloading.
        if (!glowTex)
        {
            glowTex = new Texture2D(64, 64, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave, wrapMode = TextureWrapMode.Clamp };
            var px = new Color32[64 * 64];
            for (int v = 0; v < 64; v++)
                for (int u = 0; u < 64; u++)
                {
                    float dx = Mathf.Abs(u + .5f - 32) - 4f, dy = Mathf.Abs(v + .5f - 32) - 4f;
                    // Signed distance to a square of half-size 4 at the centre, rounded by radius
                    // 8. Outside, alpha decays exponentially; inside, it ramps up to 0.6.
                    float d = new Vector2(Mathf.Max(dx, 0), Mathf.Max(dy, 0)).magnitude + Mathf.Min(Mathf.Max(dx, dy), 0) - 8f;
                    float a = d > 0 ? Mathf.Exp(-d / 5.5f) : Mathf.Clamp01(1f + d / 2f) * 0.6f;
                    px[v * 64 + u] = new Color32(255, 255, 255, (byte)(Mathf.Clamp01(a) * 255));
                }
            glowTex.SetPixels32(px);
            // The second argument makes the texture non-readable after upload.
            glowTex.Apply(false, true);
        }
        float sp = 14f * s;
        // The glow is drawn 14s larger than the frame on every side and 9-sliced with a 30-texel
        // border.
        Nine(new Rect(r.x - sp, r.y - sp, r.width + 2f * sp, r.height + 2f * sp), glowTex, 30, 1f, c);
        GUI.color = Color.white;
    }

    // Cadre visiere : quatre equerres fines aux coins de l'ecran (baseline VHS).
    static void VisorFrame(float w, float h)
    {
        float m = 18f * s, L = 64f * s, t = arcOn ? U : Mathf.Max(1f, 2f * s); // trazo entero = bitmap limpio (sin halo borroso)
        // With arcOn, the margin and arm length snap to multiples of U and the thickness is
        // exactly U.
        if (arcOn) { m = Mathf.Round(m / U) * U; L = Mathf.Round(L / U) * U; } // esquinas alineadas a la rejilla CEF
        GUI.color = new Color(0.55f, 0.92f, 1f, 0.16f);
        for (int i = 0; i < 4; i++)
        {
            // i maps 0 to top-left, 1 to top-right, 2 to bottom-left and 3 to bottom-right. Each
            // corner draws a horizontal and a vertical arm that point inward.
            bool r = i % 2 == 1, b = i >= 2;
            float x = r ? w - m : m, y = b ? h - m : m;
            GUI.DrawTexture(new Rect(r ? x - L : x, b ? y - t : y, L, t), white);
            GUI.DrawTexture(new Rect(r ? x - t : x, b ? y - L : y, t, L), white);
        }
        GUI.color = Color.white;
    }

    // Effet invisibilite : flou de verre via Perlin (fumee froide mouvante, 3 couches,
    // crete progressive), seuil bas, coins assombris, rappel discret.
    static void DrawSmoke(CreatureManager m, float w, float h)
    {
        // The smoke texture is generated once at 128x128 and reused.
        if (!smoke) smoke = MakeSmoke(128);
        // smokeK only rises here, at 1.5 per second, so the fade reaches 1 in about 0.67 s.
        smokeK = Mathf.MoveTowards(smokeK, 1f, Time.unscaledDeltaTime * 1.5f); // fondu 0.67 s
        float k = smokeK, t = Time.unscaledTime;
        Rect full = new(0f, 0f, w, h);
        float aspect = w / Mathf.Max(1f, h);
        for (int i = 0; i < 3; i++) // trois couches : derive lente, sens alternes
        {
            float tile = 1.1f + i * 0.55f;
            // Each layer tiles more densely, drifts faster and alternates horizontal direction.
            // The U range is multiplied by the aspect ratio so the noise is not stretched.
            Rect uv = new(t * (0.010f + i * 0.006f) * (i % 2 == 0 ? 1f : -1f), t * (0.006f + i * 0.004f), tile * aspect * 0.6f, tile * 0.6f);
            // Layer alphas are 0.10, 0.078 and 0.056 of the fade.
            GUI.color = new Color(0.62f, 0.66f, 0.74f, k * (0.10f - i * 0.022f));
            GUI.DrawTextureWithTexCoords(full, smoke, uv);
        }
        GUI.color = Color.white;
        Tint(full, vignette, new Color(0.55f, 0.58f, 0.66f, k * 0.42f));
        Tint(full, vignette, new Color(0.3f, 0.32f, 0.38f, k * 0.3f));
        Pill(new Rect((w - 300f * s) / 2f, h * 0.16f, 300f * s, 34f * s), "INVISIBLE  -  ne bouge pas", new Color(0.82f, 0.86f, 0.93f, k));
    }

    // FBM Perlin tilable: valeurs fortes = dense, faibles dissipees (seuil doux).
    static Texture2D MakeSmoke(int n)
    {
        var tex = new Texture2D(n, n, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Repeat, filterMode = FilterMode.Bilinear };
        for (int y = 0; y < n; y++)
            for (int x = 0; x < n; x++)
            {
                float v = 0f, amp = 0.55f, freq = 4f;
                // Four octaves: amplitude starts at 0.55 and halves, frequency starts at 4 and
                // doubles.
                for (int o = 0; o < 4; o++) // fbm tilable : interpolation bilineaire sur l'espace du bruit
                {
                    float fx = (float)x / n, fy = (float)y / n;
                    float n00 = Mathf.PerlinNoise(fx * freq, fy * freq), n10 = Mathf.PerlinNoise((fx - 1f) * freq, fy * freq);
                    float n01 = Mathf.PerlinNoise(fx * freq, (fy - 1f) * freq), n11 = Mathf.PerlinNoise((fx - 1f) * freq, (fy - 1f) * freq);
                    // Blending each sample with copies shifted by one full period makes opposite
                    // edges match, so the texture repeats without seams.
                    float p = Mathf.Lerp(Mathf.Lerp(n00, n10, fx), Mathf.Lerp(n01, n11, fx), fy);
                    v += p * amp; amp *= 0.5f; freq *= 2f;
                }
                // Sums at or below 0.32 are transparent and those at or above 0.82 are opaque. A
                // sum of 0.57 gives alpha 0.5.
                float a = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((v - 0.32f) / 0.5f));
                tex.SetPixel(x, y, new Color(1f, 1f, 1f, a));
            }
        // Uploads the pixels set above to the GPU; the texture stays readable.
        tex.Apply();
        return tex;
    }
}
