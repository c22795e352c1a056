/*
 * Draws the local player's heads-up display with Unity's immediate-mode GUI: a help panel, the
 * explorer overlay, a stealth gauge and a lobby banner. DrawExplorer is the main path and draws
 * from back to front, because later GUI calls paint over earlier ones. When the player has no
 * active body it shows only the soul, last-stand and self-revive views, then returns. Otherwise it
 * draws each overlay its settings enable, and then the gauge through DrawStealth or
 * DrawStealthArcade. StealthTrack fills the static stealth fields at most once per frame, and
 * DrawStealth reads them after calling it and building its icons lazily.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using UnityEngine.Rendering;

namespace NorteRix
{
    static partial class Hud
    {
        /// <summary>
        /// Draws the help panel at the bottom left. While waiting is true the panel is always
        /// drawn, and otherwise only while Time.unscaledTime is at or below showHelpUntil.
        /// </summary>
        static void DrawHelp(CreatureManager m, float w, float h, bool waiting)
        {
            // Toggling on pins the panel open with float.MaxValue, and toggling off hides it at
            // once with -1. A finite showHelpUntil shows the panel until that time.
            // OnGUI passe plusieurs fois par image (Layout, touche, Repaint) : une bascule par image.
            if (Input.GetKeyDown(KeyCode.H) && Event.current != null && Event.current.type == EventType.Repaint) { helpToggled = !helpToggled; showHelpUntil = helpToggled ? float.MaxValue : -1f; }
            bool show = Time.unscaledTime <= showHelpUntil;
            // En salle d'attente l'aide est TOUJOURS la.
            if (!show && !waiting) return;
            // A positive goal from the manager wins, and otherwise the configured object count is
            // rounded. With m.Goal at 0 and ObjectifObjets at 7.6 the text says 8.
            int goal = m.Goal > 0 ? m.Goal : Mathf.RoundToInt((float)Cfg.ObjectifObjets);
            string creatureText =
                "<b>Tu es la Creature.</b> Tu les reperes au <b>bruit</b> :\n" +
                "chaque son laisse <color=#8cccff>" + (SoundSmoke.Enabled ? "une fumee" : "une silhouette") + "</color>.\n" +
                (HostLogic.WalkSilent ? "Tu n'entends pas marcher : seulement courir, objets, portes.\n<b>Clic droit</b> : ecoute TOUT ce qui bouge.\n" : "") +
                (Cfg.ObjectifActif.B ? "Empeche-les de ramener " + goal + " " +
                    (Cfg.OrbesActives.B ? "points de " + Dolls.Word(true) : "objets") +
                    "\na l'extracteur.\n" : "Attrape-les tous.\n") +
                (Generators.Enabled ? "Casse un generateur pour les plonger dans le noir.\n" : "") +
                (Dolls.PossEnabled && Cfg.ConcActive.B ? "Concentree, <b>vise une poupee + clic gauche</b> : tu entres dedans.\n" : "") +
                "<color=#9aa0ad>H : afficher / cacher cette aide</color>";
            // Each '\n' adds a line, so the trailing help line is counted too and the classic
            // height grows with every optional sentence that is included.
            int lines = creatureText.Split('\n').Length;
            float pw = 560f * s;
            // Classic sizing is 22 units per line plus 28 of padding. Six lines give (132 + 28) *
            // s = 160 * s.
            float ph = (22f * lines + 28f) * s;
            // Arcade mode replaces both fixed sizes with measured ones. The width is the text
            // width plus 48 * s, clamped between 420 * s and 70% of the screen, and the height is
            // measured at that width less the side padding.
            if (arcOn) {
                // En style arcade : on mesure le texte pour dimensionner l'encart.
                pw = Mathf.Clamp(MeasureText(creatureText, small).x + 48f * s,
                    420f * s, w * 0.7f);
                ph = MeasureTextH(creatureText, small, pw - 48f * s) + 40f * s;
            }
            // The box is anchored 26 * s above the bottom edge. Outside the waiting room the
            // arcade layout lifts it by a further 30 * U + 20 * s.
            Rect box = new Rect(26f * s, h - ph - 26f * s
                - (arcOn && !waiting ? 30 * U + 20f * s : 0f), pw, ph);
            Panel(box);
            // Text padding matches the panel style: wider in arcade mode, 24/20 * s, than in
            // classic mode, 18/14 * s.
            float ax = arcOn ? 24f * s : 18f * s;
            float ay = arcOn ? 20f * s : 14f * s;
            Text(new Rect(box.x + ax, box.y + ay, box.width - ax * 2f, box.height - ay * 2f), creatureText, small, Ink);
        }

        /// <summary>
        /// Draws the explorer's overlays for one GUI pass. The order matters: prompts and bars come
        /// first, and the objective, last stand, win banner and stealth gauge are painted last so
        /// they sit on top.
        /// </summary>
        static void DrawExplorer(CreatureManager m, float w, float h)
        {
            int me = Net.LocalActor;

            Rect full = new Rect(0, 0, w, h);
            // A player counts as having a body only if an avatar exists and is not disabled. Every
            // later branch that reads PlayerAvatar.instance.transform depends on this check and
            // the early return below.
            bool inBody = PlayerAvatar.instance && !PlayerAvatar.instance.isDisabled;
            if (inBody) VisorFrame(w, h);
            if (inBody && arcOn) VitalsPlate(26f * s, 26f * s);
            else VitalsRect = default;

            // Sous l'objectif, s'il y en a un.
            float y = 22f * s + (m.Goal > 0 ? (arcOn ? 22 * U + 8f * s
                                                    : 46f * s) : 0f);

            // y sits just below the objective block when a goal exists, using the arcade or
            // classic objective height, and is 0 otherwise. DrawLastStand uses it to avoid
            // overlapping the objective.
            if (!inBody)
            {
                // When DrawSoul reports the player as dying, the gauge is drawn inactive and no
                // revive progress is shown.
                bool dying = DrawSoul(m, w, h);
                if (dying)
                {
                    DrawStealthInactive(w, h);
                    DrawLastStand(m, w, h, y, false);
                    return;
                }
                DrawLastStand(m, w, h, y, false);

                // Reanimation : progression de son propre corps.
                if (!Cfg.ReanimActive.B) return;
                foreach (var body in m.Bodies)
                {
                    if (body.Actor == me)
                    {
                        // Progress is divided by the configured duration, with a floor of 0.1 so a
                        // zero setting cannot divide by zero. Progress 3 of a 10-second duration
                        // gives 0.3. Any value above 1% switches the text to the 'being rebuilt'
                        // message.
                        float f = Mathf.Clamp01(body.Progress / Mathf.Max(0.1f, (float)Cfg.ReanimDuree));
                        string what = f > 0.01f ? "Un allie te reconstruit... piece par piece"
                            : "Ton corps brille en vert pour tes allies : ils peuvent venir te reconstruire";
                        ReviveBar(w, h, what, f);
                    }
                }
                return;
            }

            // Objet porte : points et poids.
            if (Cfg.OrbesActives.B && PlayerAvatar.instance && PlayerAvatar.instance.physGrabber)
            {
                PhysGrabber grabber = PlayerAvatar.instance.physGrabber;
                // The carried object is read only while the grabber actually holds something.
                // Orbs.SizeOf returns a negative index for objects it does not recognise, and
                // those show no pill.
                PhysGrabObject carried = grabber.grabbed ? grabber.grabbedPhysGrabObject : null;
                int sizeIdx = carried ? Orbs.SizeOf(carried.gameObject.name) : -1;
                if (sizeIdx >= 0)
                {
                    int points = Dolls.Enabled ? Dolls.PointsOf(carried) : Orbs.PointsOf(carried.gameObject.name);
                    // With no grabbing list the count falls back to 1, the local holder alone.
                    int nGrab = carried.playerGrabbing != null ? carried.playerGrabbing.Count : 1;
                    string todo;
                    Color c;
                    string kind = Dolls.Enabled ? Dolls.StateLabel(carried) : Orbs.Label(sizeIdx);
                    string word = points + " point" + (points > 1 ? "s" : "");
                    bool poupees = Dolls.Enabled;
                    if (poupees && Dolls.IsWorthless(carried))
                    {
                        float pw2 = 560f * s;
                        Pill(new Rect((w - pw2) / 2f, h * 0.70f, pw2, 38f * s), "Corps demembre : 0 point   -   il ne vaut plus rien", Ember);
                    }
                    else
                    {
                        // Size index 2 needs at least two grabbers. With one holder the pill turns
                        // Ember and shows "(1/2)", and from two upward it turns Calm.
                        if (sizeIdx == 2)
                        {
                            bool ok = nGrab >= 2;
                            todo = ok ? kind + " : " + word + "   -   a deux, ca passe !"
                                      : kind + " : " + word + "   -   trop lourde seul : il faut etre 2 (" + nGrab + "/2)";
                            c = ok ? Calm : Ember;
                        }
                        else if (sizeIdx == 1) { todo = poupees ? (kind + " : " + word + "   -   elle couine : vite a l'extracteur !") : (kind + " : " + word + "   -   lourde"); c = Ink; }
                        else { todo = poupees ? (kind + " : " + word + "   -   la plus rapide, ne la lache pas !") : (kind + " : " + word); c = Ink; }
                        float pw = 560f * s;
                        Pill(new Rect((w - pw) / 2f, h * 0.70f, pw, 38f * s), todo, c);
                    }
                }
            }

            // Reconstruction de porte : independante des orbes.
            if (Cfg.PortesReconstructibles.B)
            {
                // A non-zero LocalDoor means this player is repairing a door now. Otherwise only a
                // hint is shown, and only when a broken door is nearby.
                if (DoorRepair.LocalDoor != 0)
                {
                    // With ReparationDuree at 8 and progress at 5.3, the bar is at 0.66 and the
                    // text reads 3 s, because 2.7 is rounded up.
                    float f = Mathf.Clamp01(DoorRepair.LocalProgress / Mathf.Max(0.1f, (float)Cfg.ReparationDuree));
                    float left = Mathf.Max(0f, (float)Cfg.ReparationDuree - DoorRepair.LocalProgress);
                    ReviveBar(w, h, "Reconstruction de la porte : encore " + Mathf.CeilToInt(left) +
                        " s, garde les yeux sur l'encadrement", f);
                }
                else if (DoorRepair.NearBrokenDoor)
                    Text(new Rect(0, h * 0.62f, w, 24f * s),
                        "Porte detruite : fixe son encadrement pour la reconstruire", text,
                        new Color(Muted.r, Muted.g, Muted.b, 0.9f));
            }

            // Reanimation : le premier corps a portee, et le temps restant.
            if (Cfg.ReanimActive.B)
            foreach (var body in m.Bodies)
            {
                // The local player's own body is skipped here because it is handled in the
                // bodiless branch above.
                if (body.Actor == me) continue;
                // The reach is the configured radius plus a 0.4 margin, and the distance is
                // measured from the avatar to the stored body position.
                if (Vector3.Distance(PlayerAvatar.instance.transform.position, body.Pos) > (float)Cfg.ReanimRayon + 0.4f) continue;
                PlayerAvatar who = Net.AvatarOf(body.Actor);
                float f = Mathf.Clamp01(body.Progress / Mathf.Max(0.1f, (float)Cfg.ReanimDuree));
                float left = Mathf.Max(0f, (float)Cfg.ReanimDuree - body.Progress);
                // The name comes from the live avatar. An actor with no avatar is labelled as the
                // fake ally if HostLogic.IsFake says so, and as "?" otherwise.
                string what = "Reconstruction de " + (who ? who.playerName
                    : (HostLogic.IsFake(body.Actor) ? "l'allie fictif" : "?")) +
                    " : encore " + Mathf.CeilToInt(left) + " s, reste pres de son corps";
                ReviveBar(w, h, what, f);
                // Only the first body in range gets a bar, because every bar is drawn through the
                // same ReviveBar call.
                break;
            }

            // Battements de coeur a l'approche de la creature (reglage Coeur).
            if (Cfg.CoeurActif.B && m.MonsterPresent && !m.CreatureInvisible)
            {
                float d = Vector3.Distance(PlayerAvatar.instance.transform.position, m.Monster.transform.position);
                // Closeness runs from 0 at CoeurDistance, with a floor of 1, to 1 at contact. At a
                // distance of 5 and a setting of 20 it is 0.75, so the rate below is 1 + 1.6 *
                // 0.75 = 2.2 Hz.
                float n2 = 1f - Mathf.Clamp01(d / Mathf.Max(1, (float)Cfg.CoeurDistance));
                if (n2 > 0f)
                {
                    // Rythme : 1 Hz au loin a 2.6 Hz a bout touchant, avec le doublement "lub-dub".
                    float hz = Mathf.Lerp(1f, 2.6f, n2);
                    // The phase advances only on the Repaint event, so the several OnGUI passes in
                    // a frame do not speed the heartbeat up.
                    if (Event.current.type == EventType.Repaint) heartPhase += Time.unscaledDeltaTime * hz;
                    float p = heartPhase % 1f;
                    // The beat is the larger of a sharp decay from the start of each cycle and a
                    // second peak of 0.6 at phase 0.28. This gives the double pulse, whose height
                    // then scales the vignette's alpha up to 0.58 at contact.
                    float beat = Mathf.Max(Mathf.Exp(-p * 9f), 0.6f * Mathf.Exp(-Mathf.Abs(p - 0.28f) * 14f));
                    Tint(full, vignette, new Color(0.5f, 0.02f, 0.04f, n2 * (0.18f + 0.4f * beat)));
                }
            }

            // Concentration de la creature : prevenance orange 0,3 s, puis "NE BOUGE PLUS"
            // en grand pendant l'ecoute ; sinon le hurlement.
            if (m.FocusWarning && !m.FocusActive && m.MonsterPresent)
            {
                // The warning fades in over 0.3 s from FocusWarnStart, and the countdown rounds
                // the time left up to whole seconds.
                float pop = Mathf.Clamp01((Time.time - m.FocusWarnStart) / 0.3f);
                float secs = Mathf.CeilToInt(m.FocusWarnLeft);
                Color prevCol = new Color(1f, 0.55f, 0.12f, pop);
                // The alpha set in the constructor is overwritten, so the final warning alpha is
                // pop * 0.85.
                prevCol.a = pop * 0.85f;
                Text(new Rect(0, h * 0.12f, w, 30f * s), "ELLE VA ECOUTER  " + secs, new GUIStyle(title) { fontSize = Px(22f) }, prevCol);
                Text(new Rect(0, h * 0.12f + 28f * s, w, 22f * s), "Ne bouge plus", text, new Color(Ink.r, Ink.g, Ink.b, pop * 0.75f));
            }
            else if (m.Revealing && m.MonsterPresent)
            {
                bool focus = m.FocusActive;
                // The fade-in takes 0.5 s and starts at FocusWarnAt while focusing, or at ScreamAt
                // for the scream. The three branches exclude each other, so only one of warning,
                // reveal or sprint tint is drawn.
                float pop = Mathf.Clamp01((Time.time - (focus ? m.FocusWarnAt : m.ScreamAt)) / 0.5f);
                if (focus)
                {
                    Text(new Rect(0, h * 0.11f, w, 40f * s), "NE BOUGE PLUS", new GUIStyle(title) { fontSize = Px(30f) }, new Color(Ink.r, Ink.g, Ink.b, pop * 0.95f));
                }
                else
                {
                    Tint(full, vignette, new Color(0.6f, 0.02f, 0.03f, 0.2f * pop));
                    Text(new Rect(0, h * 0.12f, w, 30f * s), "LA CREATURE HURLE", new GUIStyle(title) { fontSize = Px(22f) }, new Color(Blood.r, Blood.g, Blood.b, pop * 0.85f));
                }
            }
            else if (m.SprintNearby)
            {
                // A nearby sprint gives a fixed faint red vignette with no fade.
                Tint(full, vignette, new Color(0.6f, 0.02f, 0.03f, 0.16f));
            }

            // Vue creature (debug) : un veilleur repare le generateur.
            if (Generators.DebugCreatureView && Generators.VeilleurAlert)
            {
                Pill(new Rect(w / 2f - 300f * s, h * 0.17f + 48f * s, 600f * s, 38f * s),
                    "[vue creature]  UN VEILLEUR REPARE LE GENERATEUR (orange)", new Color(1f, 0.55f, 0.12f));
            }

            // Noir total : barre de reparation pres du generateur, sinon rappel.
            if (Generators.Blackout)
            {
                Color g = new Color(0.30f, 1f, 0.45f);
                // Near a broken generator the player sees a progress bar, with a multiplier only
                // when more than one repairer is counted. Elsewhere a reminder pill appears, and
                // its percentage appears only once progress passes 1%.
                if (Generators.LocalNearBroken())
                {
                    string mult = Generators.Repairers > 1 ? "  (x" + Generators.Repairers + ")" : "";
                    ReviveBar(w, h, "Reparation" + mult, Mathf.Clamp01(Generators.Progress));
                }
                else
                {
                    Pill(new Rect((w - 520f * s) / 2f, h - 150f * s, 520f * s, 38f * s),
                        Generators.Progress > 0.01f ? "NOIR TOTAL  -  generateur vert " + Mathf.RoundToInt(Generators.Progress * 100f) + " %"
                                      : "NOIR TOTAL  -  repare le generateur vert", g);
                }
            }

            // Noyade d'une poupee : la maintenir sous l'eau, elle peut s'echapper.
            if (Dolls.LocalDrown(out float brisDone, out bool brisFlee))
            {
                ReviveBar(w, h, brisFlee ? "ELLE S'ECHAPPE !" : "Maintiens-la sous l'eau",
                    Mathf.Clamp01(brisDone));
            }

            if (Lamp.Enabled)
            {
                DrawLamp(w, h, Lamp.LocalOff);
            }
            // These prompt helpers are called unconditionally and are drawn above the earlier
            // overlays.
            DrawHolePrompt(w, h);
            DrawTelepod(w, h);
            DrawBookPrompt(w, h);

            // Objectif / points (en haut a gauche, le plus lisible)
            if (m.Goal > 0) Objective(m, w, 22f * s, false);

            // Derniere chance et banniere de victoire.
            DrawLastStand(m, w, h, y, false);
            WinBanner(m, w, h, false);
            // The arcade style setting picks one of the two stealth gauge renderers, and only one
            // of them is drawn.
            if (Cfg.StyleArcade.Value)
            {
                DrawStealthArcade(m, w, h, me);
            }
            else
            {
                // Jauge de visibilite et haut-parleur (ondes), aux couleurs des barres.
                DrawStealth(m, w, h, me);
            }
            // The hint carousel runs only within 60 s of levelSeenAt. Each enabled hint gets a
            // 5-second slot, so with an empty list nothing is drawn.
            if (levelSeenAt > 0f && (Time.unscaledTime - levelSeenAt) < 60f)
            {
                List<string> hints = new List<string>();
                if (Cfg.ObjectifActif.B) hints.Add(
                    Cfg.OrbesActives.B
                        ? (Dolls.Enabled
                            ? "Attrape les poupees qui s'enfuient et ramene " + (m.Goal > 0 ? m.Goal : Mathf.RoundToInt((float)Cfg.ObjectifObjets)) +
                              " points a l'extracteur : entiere " + Mathf.RoundToInt((float)Cfg.PoupeePointsEntiere) + ", abimee " +
                              Mathf.RoundToInt((float)Cfg.PoupeePointsAbimee) + ", demembree 0."
                            : "Ramene " + (m.Goal > 0 ? m.Goal : Mathf.RoundToInt((float)Cfg.ObjectifObjets)) + " points d'orbes a l'extracteur. Elles sont fragiles.")
                        : "Ramene " + (m.Goal > 0 ? m.Goal : Mathf.RoundToInt((float)Cfg.ObjectifObjets)) + " objets de valeur a l'extracteur.");
                if (Cfg.PetitActif.B) hints.Add("CTRL : deviens une souris.");
                if (ExtractionZone.Forbids && Cfg.Sanctuaire.B) hints.Add("Derriere le voile bleu, tu es a l'abri.");
                float tt = Time.unscaledTime - levelSeenAt;
                if (tt < hints.Count * 5f)
                {
                    // The slot index is the elapsed time divided by 5. With three hints at tt =
                    // 7.2 the index is 1 and local is 2.2.
                    int idx = Mathf.Min(hints.Count - 1, Mathf.FloorToInt(tt / 5f));
                    float local = tt - idx * 5f;
                    // The alpha fades in over the first 0.4 s of each slot and out over its last
                    // 0.6 s. At local = 4.7 the fade-out factor is (5 - 4.7) / 0.6 = 0.5.
                    float alpha = Mathf.Clamp01(local / 0.4f) * Mathf.Clamp01((5f - local) / 0.6f);
                    float bw = Mathf.Min(w - 40f * s, 1000f * s);
                    float bh = MeasureTextH(hints[idx], text, bw - 40f * s);
                    Rect box = new Rect((w - bw) / 2f, h - bh - 92f * s, bw, bh + 20f * s);
                    PanelA(box, alpha);
                    Text(new Rect(box.x + 20f * s, box.y + 10f * s, bw - 40f * s, bh), hints[idx], text, new Color(Ink.r, Ink.g, Ink.b, alpha));
                }
            }

        }

        /// <summary>Une lecture par image : vitesse lissee, niveau de bruit (0 silence, 3 course,
        /// 4 boule qui roule) et visibilite a la creature.</summary>
        static void StealthTrack(CreatureManager m, int me)
        {
            // The frame-count guard runs the tracking once per rendered frame even when several
            // GUI passes or renderers call it. Without it, smoothing and timers would advance
            // several times per frame.
            if (stealthFrame == Time.frameCount) return;
            stealthFrame = Time.frameCount;
            PlayerAvatar av = PlayerAvatar.instance;
            PlayerController pc = PlayerController.instance;
            // The time step has a floor so the position-based speed below never divides by zero.
            float dt = Mathf.Max(Time.deltaTime, 0.0001f);

            float speed;
            // Horizontal speed comes from the controller's rigidbody velocity when there is one.
            // Otherwise it is the position change over dt, and stealthLastPos is stored only on
            // that fallback path.
            if (pc && pc.rb)
            {
                Vector3 vel = pc.rb.linearVelocity;
                speed = new Vector3(vel.x, 0f, vel.z).magnitude;
            }
            else
            {
                Vector3 pos = av.transform.position;
                speed = new Vector3(pos.x - stealthLastPos.x, 0f, pos.z - stealthLastPos.z).magnitude / dt;
                stealthLastPos = pos;
            }
            // A reading above 30 is treated as 0, so one implausibly large reading does not feed
            // the smoothing.
            if (speed > 30f) speed = 0f;
            // Exponential smoothing with factor dt * 20 moves stealthSpeed about a third of the
            // way toward the raw speed per step at 60 fps.
            stealthSpeed = Mathf.Lerp(stealthSpeed, speed, Mathf.Clamp01(dt * 20f));

            bool quiet = Small.QuietMover(me, (pc ? pc.Crouching || pc.Crawling : false) || av.isCrouching || av.isCrawling);
            bool pulseNoise = NoiseAt > 0f && Time.time - NoiseAt < 1.2f;
            // Sprinting counts only above a smoothed 0.6 and only when HostLogic.TinyQuiet is
            // false for this actor.
            bool sprint = (av.isSprinting || (pc && pc.sprinting)) && stealthSpeed > 0.6f && !HostLogic.TinyQuiet(me);
            bool riding = RatBalls.IsRiding(me) && (Cfg.BoulesRoulement == null || Cfg.BoulesRoulement.V > 0.01f);
            // Walking makes noise when riding a ball with rolling above 0.01 or with no rolling
            // setting. Otherwise it makes noise only if walking is not silent globally and the
            // player is not a quiet mover.
            bool walking = stealthSpeed > 0.6f && (riding || (!HostLogic.WalkSilent && !quiet));
            bool moving = stealthSpeed > 0.5f;

            // Moving during the creature's focus forces level 3 even without sprinting. Level 4
            // comes only from the walking case.
            if (m.FocusActive && moving) stealthNoise = 3;
            else if (sprint) stealthNoise = 3;
            else if (walking) stealthNoise = 4;
            else stealthNoise = 0;
            bool silent = stealthNoise == 0 && !pulseNoise;

            // A host-attributed pulse is logged as state 9, so the log line is written only when
            // the effective state changes.
            int logState = pulseNoise ? 9 : stealthNoise;
            if (logState != stealthLogState)
            {
                stealthLogState = logState;
                Plugin.Log.LogInfo("[Son] " +
                    (pulseNoise ? (m.Revealed.Contains(me) ? "ROUGE (revele)" : "ROUGE (bruit attribue par l'hote)")
                        : stealthNoise == 3 ? "ROUGE (course)"
                        : stealthNoise == 4 ? "ROUGE (boule qui roule)" : "VERT (silence)") +
                    string.Format(" vitesse {0:0.00} m/s, sprint {1}, accroupi {2}",
                        stealthSpeed, av.isSprinting ? "oui" : "non", quiet ? "oui" : "non"));
            }

            // stealthStill builds up only while fully silent and resets to 0 on any noise.
            stealthStill = silent ? stealthStill + dt : 0f;
            float target;
            if (pulseNoise) target = 1f;
            else if (stealthNoise >= 3) target = m.FocusActive && moving ? 0.97f : 0.88f;
            else
            {
                // Silence lowers visibility from 0.3 to 0.1 as stillness reaches
                // DelaiEntreeCachette. After 1 s of a 2 s delay the target is 0.2, and being
                // hidden with hiding enabled pins it at 0.05.
                float still = Mathf.Clamp01(stealthStill / Mathf.Max(0.05f, (float)Cfg.DelaiEntreeCachette));
                target = Cfg.CachetteActive.B && m.Hidden.Contains(me) ? 0.05f : Mathf.Lerp(0.3f, 0.1f, still);
            }
            // Visibility rises faster than it falls, at rate 16 against 9, so noise shows almost
            // at once while recovery lags.
            float rate = target > stealthVis ? 16f : 9f;
            stealthVis = Mathf.Lerp(stealthVis, target, Mathf.Clamp01(dt * rate));
            // The wave phase only drives the speaker-arc animation and advances faster at higher
            // noise levels.
            stealthWave += dt * (stealthNoise >= 3 ? 2.6f : stealthNoise == 2 ? 1.6f : 0.9f);
            // stealthRedT counts the seconds visibility has stayed above 0.66 and resets below it.
            // It drives the halo in DrawStealth.
            stealthRedT = stealthVis > 0.66f ? stealthRedT + dt : 0f;
        }

        /// <summary>
        /// Below 0.33 the colour is Calm. From 0.33 to 0.45 it blends to Blood, so 0.39 is halfway,
        /// and above that it is pure Blood.
        /// </summary>
        static Color VisColor(float v)
        {
            return v < 0.33f ? Calm : Color.Lerp(Calm, Blood, Mathf.InverseLerp(0.33f, 0.45f, v));
        }

        /// <summary>
        /// Builds the speaker, three wave and mute textures once. They are white with alpha-only
        /// shapes, so GUI.color can tint them at draw time.
        /// </summary>
        static void InitStealthIcons()
        {
            Texture2D New()
            {
                Texture2D t = new Texture2D(64, 64, TextureFormat.RGBA32, false);
                t.wrapMode = TextureWrapMode.Clamp;
                t.filterMode = FilterMode.Bilinear;
                return t;
            }
            // icoSpeaker doubles as the 'already built' flag, and all the textures are created
            // together after this check.
            if (icoSpeaker) return;

            icoSpeaker = New();
            for (int yy = 0; yy < 64; yy++)
                for (int x = 0; x < 64; x++)
                {
                    // Pixel centres are sampled. The speaker is a band of half-height 8.5 from x =
                    // 6 to 16 around y = 32, followed by a cone widening from 8 to 20 up to x =
                    // 28, with a one-pixel soft edge.
                    float fx = x + 0.5f, fy = yy + 0.5f;
                    float inside = 0f;
                    if (fx >= 6f && fx <= 16f)
                        inside = Mathf.Clamp01(8.5f - Mathf.Abs(fy - 32f));
                    else if (fx > 16f && fx <= 28f)
                        inside = Mathf.Clamp01(Mathf.Lerp(8f, 20f, (fx - 16f) / 12f) - Mathf.Abs(fy - 32f) + 0.5f)
                               * Mathf.Clamp01(28.5f - fx);
                    icoSpeaker.SetPixel(x, yy, new Color(1, 1, 1, inside));
                }
            icoSpeaker.Apply();

            // Each wave texture is a ring of one radius around (24, 32), kept to the right-hand
            // side.
            float[] radii = new float[] { 13f, 21f, 29f };
            for (int k = 0; k < 3; k++)
            {
                Texture2D t = New();
                for (int yy = 0; yy < 64; yy++)
                    for (int x = 0; x < 64; x++)
                    {
                        float dx = x + 0.5f - 24f, dy = yy + 0.5f - 32f;
                        float r = Mathf.Sqrt(dx * dx + dy * dy);
                        // The angle is folded to 0..180°, so the arc covers ±48° with a 6° fade at
                        // its ends.
                        float angDeg = Mathf.Abs(Mathf.Atan2(dy, dx) * Mathf.Rad2Deg);
                        float a = dx > 0 ? Mathf.Clamp01(2.4f - Mathf.Abs(r - radii[k]) + 0.5f)
                                       * Mathf.Clamp01((48f - angDeg) / 6f) : 0f;
                        t.SetPixel(x, yy, new Color(1, 1, 1, a));
                    }
                t.Apply();
                icoWave[k] = t;
            }

            icoMute = New();
            for (int yy = 0; yy < 64; yy++)
                for (int x = 0; x < 64; x++)
                {
                    float dx = x + 0.5f - 46f, dy = yy + 0.5f - 32f;
                    // The mute mark is a soft X made from the two diagonals through (46, 32),
                    // clipped to a square of half-size 9.5.
                    float sq = Mathf.Clamp01(9.5f - Mathf.Max(Mathf.Abs(dx), Mathf.Abs(dy)));
                    float d1 = Mathf.Abs(dx - dy) / 1.4142f;
                    float d2 = Mathf.Abs(dx + dy) / 1.4142f;
                    float diag = Mathf.Clamp01(2.6f - Mathf.Min(d1, d2)) * sq;
                    icoMute.SetPixel(x, yy, new Color(1, 1, 1, diag));
                }
            icoMute.Apply();
        }

        /// <summary>
        /// Draws the classic stealth gauge in the top-right corner: a three-segment bar with a fill
        /// and cap, then the speaker icon. It calls StealthTrack and InitStealthIcons first so the
        /// fields and textures are ready.
        /// </summary>
        static void DrawStealth(CreatureManager m, float w, float h, int me)
        {
            StealthTrack(m, me);
            InitStealthIcons();
            float t = Time.time;
            float barW = 168f * s, barH = 10f * s, padX = 12f * s, iconSz = 30f * s, gapB = 12f * s;
            float contW = padX + barW + gapB + iconSz + padX;
            // The container is the taller of bar and icon plus padding. With the defaults that is
            // (30 + 24 - 4) * s = 50 * s.
            float contH = Mathf.Max(barH, iconSz) + 2f * padX - 4f * s;
            Rect box = new Rect(w - contW - 20f * s, 20f * s, contW, contH);

            float v = Mathf.Clamp01(stealthVis);
            Color ecol = VisColor(v);

            // The halo fades in over 0.25 s of staying very visible, then pulses between alphas of
            // 0.12 and 0.32.
            if (stealthRedT > 0f)
            {
                // Halo rouge qui pulse tant qu'on reste tres visible.
                float a = Mathf.Clamp01(stealthRedT / 0.25f) * (0.22f + 0.10f * Mathf.Sin(t * 6f));
                GUI.color = new Color(Blood.r, Blood.g, Blood.b, a);
                GUI.Box(new Rect(box.x - 4f * s, box.y - 4f * s, box.width + 8f * s, box.height + 8f * s), GUIContent.none, panel);
            }
            Panel(box);

            Rect bar = new Rect(box.x + padX, box.y + box.height / 2f - barH / 2f, barW, barH);
            float segW = barW / 3f, gap = 2f * s;
            for (int k = 0; k < 3; k++)
            {
                Color c = k == 0 ? Calm : Blood;
                // Only the first, green segment is lit below 0.33. At or above that, only the two
                // red ones are.
                bool lit = v < 0.33f ? (k == 0) : (k > 0);
                GUI.color = new Color(c.r, c.g, c.b, lit ? 0.30f : 0.14f);
                // The outer segments lose half a gap and the middle one a full gap, so the three
                // widths with two gaps still sum to barW.
                GUI.DrawTexture(new Rect(bar.x + k * segW + (k > 0 ? gap / 2f : 0f), bar.y, segW - (k == 0 || k == 2 ? gap / 2f : gap), barH), white);
            }
            // Oreille : le premier segment vert pulse.
            if (EarOn)
            {
                // The Ear state pulses the green segment with a 7 rad/s sine and draws a round
                // glow plus a fill lightened 35% toward white.
                float pulse = 0.5f + 0.5f * Mathf.Sin(t * 7f);
                Rect pipEar = new Rect(bar.x, bar.y, segW - gap / 2f, barH);
                GUI.color = new Color(Calm.r, Calm.g, Calm.b, 0.30f + 0.30f * pulse);
                GUI.DrawTexture(new Rect(pipEar.x - 6f * s, pipEar.y - 7f * s,
                    pipEar.width + 12f * s, pipEar.height + 14f * s), round);
                GUI.color = new Color(Mathf.Lerp(Calm.r, 1f, 0.35f),
                    Mathf.Lerp(Calm.g, 1f, 0.35f), Mathf.Lerp(Calm.b, 1f, 0.35f), 0.65f + 0.35f * pulse);
                GUI.DrawTexture(pipEar, white);
            }
            GUI.color = ecol;
            // The fill is a thinner strip, 60% of the bar height, and is barW * v wide. The cap
            // marker sits on its right end at capX.
            GUI.DrawTexture(new Rect(bar.x, bar.y + barH * 0.20f, barW * v, barH * 0.60f), white);
            float capX = bar.x + barW * v;
            GUI.color = new Color(ecol.r, ecol.g, ecol.b, 0.45f);
            GUI.DrawTexture(new Rect(capX - 4f * s, bar.y - 5f * s, 8f * s, barH + 10f * s), round);
            GUI.color = Ink;
            GUI.DrawTexture(new Rect(capX - 1.5f * s, bar.y - 4f * s, 3f * s, barH + 8f * s), white);

            Rect ico = new Rect(bar.xMax + gapB, box.y + box.height / 2f - iconSz / 2f, iconSz, iconSz);
            // Like StealthTrack, a noise pulse lasts 1.2 s after NoiseAt and turns the icon red
            // just as level 3 or higher does.
            bool pulseNoise = NoiseAt > 0f && (t - NoiseAt) < 1.2f;
            Color ic = (pulseNoise || stealthNoise >= 3) ? Blood : Calm;
            GUI.color = ic;
            GUI.DrawTexture(ico, icoSpeaker);
            if (stealthNoise == 0 && !pulseNoise)
            {
                GUI.color = new Color(ic.r, ic.g, ic.b, 0.85f);
                GUI.DrawTexture(ico, icoMute);
            }
            else
            {
                // A pulse shows all three arcs, and level 4 also lights all three because every k
                // is below 4.
                int shown = pulseNoise ? 3 : stealthNoise;
                for (int k = 0; k < 3; k++)
                {
                    float a;
                    if (k < shown)
                    {
                        // Each arc peaks when its phase wraps, fades to its floor over 0.625 of a
                        // cycle, and is offset by 0.22 from its neighbour, so the arcs ripple
                        // outward.
                        float p = Mathf.Repeat(stealthWave - k * 0.22f, 1f);
                        a = 0.55f + 0.45f * Mathf.Clamp01(1f - p * 1.6f);
                    }
                    else
                    {
                        a = 0.12f;
                    }
                    GUI.color = new Color(ic.r, ic.g, ic.b, a);
                    GUI.DrawTexture(ico, icoWave[k]);
                }
            }

            // During the creature's focus a grey veil covers the whole gauge.
            if (m.FocusActive)
            {
                GUI.color = new Color(0.30f, 0.30f, 0.32f, 0.82f);
                GUI.DrawTexture(box, white);
            }
            // GUI.color is reset so later GUI calls are not tinted by the last colour set here.
            GUI.color = Color.white;
        }

        /// <summary>
        /// Draws the lobby banner with one of three messages: the local player is the volunteer,
        /// someone else is, or nobody is yet. The wording changes when waiting dolls are active or
        /// the player is alone.
        /// </summary>
        static void DrawLobby(float w, float h)
        {
            string head, sub;
            Color c;
            // Le volontaire sera la creature a la prochaine manche.
            if (Lobby.Volunteer > 0 && Lobby.Volunteer == Net.LocalActor) { head = "Tu seras LA CREATURE a la prochaine manche"; sub = WaitingDolls.Active ? "Les autres te voient en MINI-MONSTRE. La place reste a toi, sauf si quelqu'un d'autre entre dans le cercle." : "Sors du cercle si tu veux : la place reste a toi, sauf si quelqu'un d'autre y entre."; c = Blood; }
            else if (Lobby.Volunteer > 0) { PlayerAvatar who = Net.AvatarOf(Lobby.Volunteer); head = (who ? who.playerName : "?") + " sera la creature a la prochaine manche"; sub = WaitingDolls.Active ? "Tu es une POUPEE. Entre dans le cercle rouge au centre pour prendre sa place (tu deviendras le mini-monstre)." : "Entre dans le cercle rouge au centre pour prendre sa place."; c = Ember; }
            else { head = "Entre dans le cercle ROUGE au centre pour etre la creature"; sub = (WaitingDolls.Active ? "Vous etes tous des POUPEES. " : "") + (Net.Alone ? "Seul : sinon tu gardes ton role actuel (menu de test)." : "Si personne n'y va : tirage au sort."); c = Ink; }
            // A negative TimeLeft means no countdown. The box then shrinks from 104 to 74 * s and
            // the timer line is skipped.
            bool timing = Lobby.TimeLeft >= 0f;
            float bw = 720f * s, bh = (timing ? 104 : 74) * s;
            Rect box = new Rect((w - bw) / 2f, 24f * s, bw, bh);
            Panel(box);
            Text(new Rect(box.x, box.y + 8f * s, box.width, 30f * s), head, new GUIStyle(label) { fontSize = Px(20f) }, c);
            Text(new Rect(box.x, box.y + 40f * s, box.width, 24f * s), sub, text, Muted);
            if (timing) Text(new Rect(box.x, box.y + 70f * s, box.width, 26f * s), "Prochaine manche dans " + Mathf.CeilToInt(Lobby.TimeLeft) + " s", new GUIStyle(label) { fontSize = Px(18f) }, Ink);
        }
    }
}
