/*
 * Plays a full-screen pixel-art tutorial film over the game. Update drives it once per frame and
 * Draw shows it during the IMGUI pass. Start collects config values into a dictionary, builds a
 * TutoFilm from them and the Enabled filter, resets the playhead, and prepares the textures and
 * audio sources. Update then advances time, handles the skip and chapter keys, and every 1/30 s
 * asks the film to render into a 320x180 TutoPix buffer; Upload flips that buffer into a texture
 * and the sound names the film queued are played. All state is static and shared: a non-null film
 * means playing, and Stop clears it.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Globalization;
using BepInEx;
using Photon.Pun;
using UnityEngine;
using UnityEngine.Audio;

namespace NorteRix
{
    /// <summary>Tutoriel cinematique : un film en pixels montre au joueur comment marche le mod.</summary>
    internal static class TutoPlayer
    {
        /// <summary>
        /// Photon custom player property that is set to true while the local player watches a
        /// non-dead, non-ending film; Watching reads it on every player.
        /// </summary>
        internal const string PropKey = "creatureTuto";

        /// <summary>
        /// Current film; null means nothing is playing, and Playing, PlayingDead and PlayingEnding
        /// all rest on this.
        /// </summary>
        private static TutoFilm film;
        /// <summary>
        /// Index into film.Chapters; t is the seconds elapsed inside that chapter and restarts at 0
        /// on every chapter change.
        /// </summary>
        private static int chapter;
        private static float t;
        /// <summary>
        /// Time gathered since the last render; Start and chapter changes set it to FrameStep so
        /// the very next Update renders at once.
        /// </summary>
        private static float frameAcc;
        /// <summary>
        /// Progress of holding Space, from 0 to 1; reaching 1 skips or asks for confirmation. It is
        /// also passed to Render.
        /// </summary>
        private static float skipHold;
        private static TutoPix pix;
        /// <summary>
        /// Same size as pix.Data; receives the rows in reverse order before the texture upload.
        /// </summary>
        private static byte[] flipped;
        private static Texture2D tex;
        private static Texture2D scan;
        private static Texture2D vignette;
        private static Texture2D black;
        private static AudioSource music;
        private static AudioSource fx;
        private static Dictionary<string, AudioClip> sfx;
        /// <summary>
        /// Last level-and-role key AutoStart looked at, so the decision is made once per level and
        /// role.
        /// </summary>
        private static string triedKey;
        /// <summary>
        /// Value of "explorers won" on the previous call, so only the change from false to true
        /// schedules the ending.
        /// </summary>
        private static bool wonSeen;

        internal static bool Playing { get { return film != null; } }
        internal static bool PlayingDead { get { return film != null && film.Dead; } }
        internal static bool PlayingEnding { get { return film != null && film.Ending; } }

        /// <summary>Lance directement la cinematique de fin.</summary>
        internal static void DebugEnding()
        {
            // Stopping first restores the cursor if the skip question was open, and stops the
            // music before the ending film replaces the current one.
            if (Playing) Stop();
            Start(false, false, true);
        }

        /// <summary>Detecte la victoire des chasseurs et lance la cinematique de fin peu apres.</summary>
        private static void WatchVictory(CreatureManager m)
        {
            bool won = m.Active && m.ExplorersWon;
            // Fires only on the rising edge of the win and only when the ending option exists and
            // is on; for example, a win at time 100 s schedules the start at 102.5 s.
            if (won && !wonSeen && Cfg.CinematiqueFin != null && Cfg.CinematiqueFin.Value)
                endingAt = Time.unscaledTime + 2.5f;   // laisse au fondu de musique le temps de descendre
            wonSeen = won;
            if (endingAt > 0f && Time.unscaledTime >= endingAt)
            {
                // Reset to -1 before starting, so the scheduled ending fires a single time.
                endingAt = -1f;
                if (PlayingEnding) { }                // deja en lecture
                else
                {
                    if (Playing) Stop();              // interrompt le tutoriel en cours
                    Start(false, false, true);
                }
            }
        }

        /// <summary>Au premier depart de partie dans un role, propose le tutoriel.</summary>
        internal static void AutoStart(CreatureManager m)
        {
            // Nothing is offered while a film plays or when automatic tutorials are off or absent
            // from the config.
            if (Playing || Cfg.TutoAuto == null || !Cfg.TutoAuto.Value) return;
            bool creature = m.IsLocalCreature;
            // Gives, for example, "<LevelId>|C" for the creature and "<LevelId>|S" otherwise, so a
            // new level or a role change produces a new key.
            string key = m.LevelId + (creature ? "|C" : "|S");
            if (triedKey == key) return;
            // The key is stored before the checks below, so a refusal (soul mode, already seen) is
            // not re-evaluated again in the same level and role.
            triedKey = key;
            if (Souls.Active) return;                       // en mode ame
            // Codes are 0 hunter, 1 creature, 2 dead. Start adds them, so a film started with F3
            // also counts.
            if (seenThisLaunch.Contains(creature ? 1 : 0)) return;   // deja fait ou passe ce lancement
            // With TutoUneSeuleFois on, the persistent per-role flags that Start sets keep the
            // tutorial from coming back on later launches.
            if (Cfg.TutoUneSeuleFois.Value && (creature ? Cfg.TutoVuCreature.Value : Cfg.TutoVuChasseur.Value)) return;
            Start(creature);
            // True only if Start succeeded, since Start leaves film null on error. The flag makes
            // skipping ask for confirmation; it is set after Start because Start clears it.
            autoStarted = Playing;
        }

        /// <summary>Au premier passage en mort : le joueur decouvre la cinematique des ames
        /// (une fois par lancement, a la fin du tutoriel en cours s'il y en a un).</summary>
        internal static void AutoStartDead()
        {
            // Code 2 marks the dead cinematic as already shown in this launch.
            if (seenThisLaunch.Contains(2) || Cfg.TutoAuto == null || !Cfg.TutoAuto.Value || !Puppets.Enabled) return;
            // When a film is already running, the dead film waits: Update starts it once nothing
            // plays and the player is still in soul mode.
            if (Playing) deadQueued = true;
            else { Start(false, true); autoStarted = Playing; }
        }

        internal static void Start(bool creature, bool dead = false, bool ending = false)
        {
            try
            {
                // Values handed to TutoFilm by name: mostly config numbers rounded to whole
                // numbers as text, "1"/"0" flags, and sentence fragments that are empty when their
                // feature is off. Recup keeps one decimal with the invariant culture, so 1.5 gives
                // "1.5" and 2.0 gives "2".
                var v = new Dictionary<string, string>
                {
                    { "DelaiDepart", Mathf.RoundToInt(Cfg.DelaiDepart).ToString() },
                    { "Recup", Cfg.RecuperationAttaque.V.ToString("0.#", CultureInfo.InvariantCulture) },
                    { "Conc", Mathf.RoundToInt(Cfg.ConcDureeMax).ToString() },
                    { "CriMin", Mathf.RoundToInt(Cfg.CriIntervalleMin).ToString() },
                    { "CriMax", Mathf.RoundToInt(Cfg.CriIntervalleMax).ToString() },
                    { "Invis", Mathf.RoundToInt(Cfg.InvisDelai).ToString() },
                    { "Gen", Mathf.RoundToInt(Cfg.GenNombre).ToString() },
                    { "Coups", Mathf.RoundToInt(Cfg.GenCoups).ToString() },
                    { "Reanim", Mathf.RoundToInt(Cfg.ReanimDuree).ToString() },
                    { "Preavis", Mathf.RoundToInt(Mathf.Max(0f, Cfg.ConcPreavis)).ToString() },
                    { "VeilSoin", Mathf.RoundToInt(Cfg.VeilleurSoinDuree.V).ToString() },
                    { "VeilSoinOn", Cfg.VeilleurSoigneCorps.B ? "1" : "0" },
                    { "Dernier", Duration(Cfg.DernierDuree) },
                    { "VeilReprise", Mathf.RoundToInt(Cfg.VeilleurDelaiReprise).ToString() },
                    { "VeilChronoC", VeilChrono ? " ~UN VEILLEUR HABITE L'ARRETE~." : "" },
                    { "VeilChronoCr", VeilChrono ? " (^BLOQUE TANT QU'UN VEILLEUR EST HABITE^)" : "" },
                    { "VeilPoulsC", VeilChrono && Cfg.DernierVeilleurPouls > 0f ? " S'ILS BLOQUENT LE CHRONO, ILS ^BATTENT EN ORANGE^." : "" },
                    { "PtsPetite", Mathf.RoundToInt(Cfg.PointsPetite).ToString() },
                    { "PtsEntiere", Mathf.RoundToInt(Cfg.PoupeePointsEntiere).ToString() },
                    { "PtsAbimee", Mathf.RoundToInt(Cfg.PoupeePointsAbimee).ToString() },
                    { "PtsMoyenne", Mathf.RoundToInt(Cfg.PointsMoyenne).ToString() },
                    { "PtsGrosse", Mathf.RoundToInt(Cfg.PointsGrosse).ToString() },
                    { "Festin", Mathf.RoundToInt(Cfg.VeilleurFestin).ToString() },
                    { "VeilLent", Mathf.RoundToInt(Cfg.VeilleurRepareLenteur).ToString() },
                    { "VeilRep", Generators.Enabled && Cfg.VeilleurRepare.B ? "1" : "0" },
                    { "VeilAlert", Cfg.VeilleurRepareAlerte.B ? "1" : "0" },
                    { "VeilRepC", Generators.Enabled && Cfg.VeilleurRepare.B
                        ? (Cfg.VeilleurRepareAlerte.B ? " ET REPARENT LE GENERATEUR (^ORANGE^ = ALERTE)" : " ET REPARENT LE GENERATEUR") : "" },
                    { "TelsarixOn", Cfg.TelsarixActive != null && Cfg.TelsarixActive.B && Gore.Enabled ? "1" : "0" },
                    { "TelsarixCoffre", Mathf.RoundToInt(Cfg.TelsarixCoffreDuree.V).ToString() },
                    { "PossOn", Cfg.PossActive != null && Cfg.PossActive.B &&
                        (Cfg.TelsarixAutonome == null || !Cfg.TelsarixAutonome.B) ? "1" : "0" },
                    { "HantC", Hantise.Enabled ? " CERTAINES SONT POSSEDEES : PARFOIS, UN CHASSEUR ^VIENT A TOI TOUT SEUL^." : "" }
                };
                // The Enabled method is passed along with the values; any exception here or below
                // is caught and leaves film null.
                film = new TutoFilm(creature, v, Enabled, dead, ending);
                // lastRenderT -1 and a full frameAcc make the first Update render chapter 0 from
                // its start.
                chapter = 0; t = 0f; lastRenderT = -1f; frameAcc = FrameStep; skipHold = 0f;
                autoStarted = false; confirmOpen = false;
                // Endings are not recorded, so they can play after every win.
                if (!ending) seenThisLaunch.Add(dead ? 2 : (creature ? 1 : 0));
                // Only the hunter and creature tutorials set the persistent "seen" flags.
                if (!dead && !ending) { if (creature) Cfg.TutoVuCreature.Value = true; else Cfg.TutoVuChasseur.Value = true; }
                InitMedia();
                // The creature track is used only for a creature tutorial; the dead and ending
                // films use the hunter track.
                PlayMusic(creature && !ending);
                Plugin.Log.LogInfo("Creature : tutoriel " + (ending ? "FIN (victoire des chasseurs)" : dead ? "des morts" : creature ? "creature" : "chasseur") +
                    " lance (" + film.Chapters.Count + " chapitres, " + film.Total.ToString("0") + " s) : " +
                    string.Join(", ", film.Chapters.ConvertAll(c => c.Title)));
            }
            catch (Exception e) { film = null; Plugin.Log.LogWarning("Creature : tutoriel impossible (" + e + ")"); }
        }

        /// <summary>
        /// True when the souls, the last-survivor timer and its watcher option are all on; feeds
        /// the chrono text fragments and the "vchrono" tag.
        /// </summary>
        private static bool VeilChrono { get { return Puppets.Enabled && Cfg.DernierActif.B && Cfg.DernierVeilleur.B; } }

        /// <summary>Durees lisibles : "2 MIN" mais aussi "2 MIN 30", "5 MIN 05".</summary>
        private static string Duration(float sec)
        {
            // The value is rounded first: 120 gives "2 MIN", 150 gives "2 MIN 30", and 305 gives
            // "5 MIN 05" because the seconds are padded to two digits.
            int s = Mathf.RoundToInt(sec);
            if (s % 60 == 0) return (s / 60) + " MIN";
            return (s / 60) + " MIN " + (s % 60).ToString("00");
        }

        private static bool Enabled(string tag)
        {
            // Maps film tags to the features they depend on; any unknown tag counts as enabled.
            switch (tag)
            {
                case "souris": return Cfg.PetitActif.B;
                case "trous": return Cfg.PetitActif.B && Cfg.TrousActifs.B;
                case "boules": return Cfg.PetitActif.B && Cfg.BoulesActives.B;
                // The lamp section shows if either the right-click lamp or the light feature is
                // on.
                case "lampe": return Cfg.LampeClicDroit.B || Cfg.LumiereActive.B;
                case "conc": return Cfg.ConcActive.B;
                case "cri": return Cfg.CriActif.B;
                case "invis": return Cfg.InvisActive.B;
                case "gen": return Cfg.GenActifs.B;
                case "portes": return Cfg.PortesActives.B;
                case "sanct": return Cfg.SalleExtractionInterdite.B;
                case "reanim": return Cfg.ReanimActive.B;
                case "dernier": return Cfg.DernierActif.B;
                case "minis": return Cfg.RenfortsActifs.B;
                case "poupees": return Dolls.Enabled;
                case "hantise": return Hantise.Enabled;
                case "ames": return Puppets.Enabled;
                case "vgen": return Puppets.Enabled && Generators.Enabled && Cfg.VeilleurRepare.B;
                case "vcorps": return Puppets.Enabled && Cfg.VeilleurSoigneCorps.B;
                case "vchrono": return VeilChrono;
                case "vbrule": return Puppets.Enabled && Cfg.VeilleurBrule.B;
                default: return true;
            }
        }

        internal static void Stop()
        {
            if (!Playing) return;
            film = null; skipHold = 0f;
            // The mouse freed for the skip question is handed back before the flag is cleared.
            if (confirmOpen) TwitchPromo.RestoreCursor();
            confirmOpen = false; autoStarted = false;
            if (music) music.Stop();
        }

        internal static void Update(CreatureManager m)
        {
            // These two run on every call, even when no film is playing, so the network flag and
            // the victory watch stay current.
            SyncProperty();
            WatchVictory(m);
            // F3 starts a film by hand for the current role, or the dead film in soul mode; it is
            // ignored while the chat is being typed in. A manual start leaves autoStarted false,
            // so skipping needs no confirmation.
            if (!Playing && m.Active && Hud.GameStarted() && Input.GetKeyDown(KeyCode.F3) &&
                (!ChatManager.instance || !ChatManager.instance.chatActive))
                Start(m.IsLocalCreature, Souls.Active);
            // Starts the dead film that was put off while another film played.
            if (!Playing && deadQueued && m.Active && Souls.Active) { deadQueued = false; AutoStartDead(); }
            if (!Playing) return;

            // Every film except the ending stops when the manager goes inactive or the run leaves
            // a level.
            if (!film.Ending && (!m.Active || !SemiFunc.RunIsLevel())) { Stop(); return; }
            // Clamped to 0.1 s so a long hitch cannot jump far into a chapter.
            float dt = Mathf.Min(Time.unscaledDeltaTime, 0.1f);
            var inp = InputManager.instance;
            // Short blocks renewed on every frame keep movement and aiming frozen for as long as
            // the film plays.
            if (inp) { inp.DisableMovement(0.25f); inp.DisableAiming(0.1f); }
            // While the question is open the film is frozen: t does not advance and nothing is
            // rendered.
            if (confirmOpen)   // tuto auto : passer exige une confirmation sur la question affichee
            {
                TwitchPromo.FreeMouse();   // le jeu reprend possession de la souris a chaque image : on la lui reprend
                // The 0.3 s guard ignores an Enter press arriving right after the question opened.
                if (Time.unscaledTime - confirmAt > 0.3f &&
                    (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter))) ConfirmSkip();
                return;
            }
            // Holding Space fills the bar in SkipHoldTotal seconds (0.7 s); releasing drains it at
            // 3 per second, so a full bar empties in about 0.33 s.
            if (Input.GetKey(KeyCode.Space)) skipHold += dt / SkipHoldTotal;
            else skipHold = Mathf.Max(0f, skipHold - dt * 3f);
            if (skipHold >= 1f)
            {
                skipHold = 0f;
                // The ending never asks, and a manual start never asks either.
                if (autoStarted && !film.Ending)   // tuto auto : passer exige une confirmation (pas un doigt colle)
                { confirmOpen = true; confirmAt = Time.unscaledTime; PlaySfx("blip");
                    Plugin.Log.LogInfo("Creature : tutoriel - demande de confirmation pour passer"); return; }
                Plugin.Log.LogInfo("Creature : tutoriel passe."); Stop(); return;
            }
            // Right arrow or Enter jumps to the next chapter, which stops the film after the last
            // one.
            if (Input.GetKeyDown(KeyCode.RightArrow) || Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter))
            {
                NextChapter();
                if (!Playing) return;
            }
            if (Input.GetKeyDown(KeyCode.LeftArrow))
                { if (t < 1.5f && chapter > 0) chapter--; t = 0f; lastRenderT = -1f; frameAcc = FrameStep; PlaySfx("blip"); }
            t += dt;
            // When the chapter runs out, the film moves on exactly as if Right had been pressed.
            if (t >= film.Chapters[chapter].Dur)
            {
                NextChapter();
                if (!Playing) return;
            }
            frameAcc += dt;
            // At most one render per FrameStep. frameAcc is reset to 0 rather than reduced, so any
            // leftover time is dropped.
            if (frameAcc >= FrameStep)
            {
                frameAcc = 0f;
                queue.Clear();
                // Render receives the previous and the current t, so every sound event passed
                // between two frames lands in queue. They are played after the upload.
                film.Render(pix, chapter, t, lastRenderT, skipHold, queue);   // tous les evenements entre deux images
                lastRenderT = t;
                Upload();
                foreach (var s in queue) PlaySfx(s);
            }
        }

        private static void NextChapter()
        {
            chapter++;
            if (chapter >= film.Chapters.Count) { Stop(); return; }
            t = 0f; lastRenderT = -1f; frameAcc = FrameStep; PlaySfx("blip");   // neutre : les timecodes absolus changent d'un chapitre a l'autre
        }

        internal static void Draw()
        {
            // Nothing is drawn until InitMedia has created the texture.
            if (!Playing || !tex || Event.current == null) return;
            // The film is drawn only on Repaint, while the question also needs mouse events and so
            // runs for every event.
            if (Event.current.type == EventType.Repaint) DrawFilm();
            if (confirmOpen) DrawConfirm();
        }

        private static void ConfirmSkip()
        {
            Plugin.Log.LogInfo("Creature : tutoriel passe (confirme).");
            Stop();
        }

        private static void ResumeFilm()
        {
            confirmOpen = false;
            TwitchPromo.RestoreCursor();
            PlaySfx("blip");
            Plugin.Log.LogInfo("Creature : tutoriel - le joueur reprend la video");
        }

        private static GUIStyle cTitle, cBody, cBtn;

        /// <summary>Question affichee quand le joueur tente de passer un tuto lance automatiquement :
        /// OUI passe, NON reprend la video la ou elle est.</summary>
        private static void DrawConfirm()
        {
            Event e = Event.current;
            // u scales every size to the screen height relative to 1080 px; Px never returns less
            // than 9 points.
            float u = Screen.height / 1080f;
            int Px(float v) { return Mathf.Max(9, Mathf.RoundToInt(v * u)); }
            // Styles are rebuilt on the first call and whenever u changes, for example after a
            // resolution switch.
            if (cTitle == null || !Mathf.Approximately(cStylesFor, u))   // styles GUI : refaits si la resolution change
            {
                cStylesFor = u;
                // Tries a few system fonts; if creation throws, the font stays null and the skin's
                // default font is used.
                if (!cFont) { try { cFont = Font.CreateDynamicFontFromOSFont(new[] { "Segoe UI", "Bahnschrift", "Arial" }, 20); } catch { cFont = null; } }
                var baseS = new GUIStyle(GUI.skin.label) { font = cFont, alignment = TextAnchor.MiddleCenter,
                    wordWrap = true, clipping = TextClipping.Overflow, richText = false };
                cTitle = new GUIStyle(baseS) { fontSize = Px(34), fontStyle = FontStyle.Bold };
                cBody = new GUIStyle(baseS) { fontSize = Px(22) };
                cBtn = new GUIStyle(baseS) { fontSize = Px(20), fontStyle = FontStyle.Bold, wordWrap = false };
            }
            float w = 820f * u, h = 330f * u;
            Rect panel = new Rect((Screen.width - w) / 2f, (Screen.height - h) / 2f, w, h);
            float bw = 300f * u, bh = 58f * u, gap = 24f * u;
            float y = panel.yMax - bh - 30f * u;
            // The left button, labelled "Confirmer", skips the film; the right one, "Regarder le
            // tutoriel", resumes it.
            Rect oui = new Rect(panel.center.x - bw - gap / 2f, y, bw, bh);      // bouton principal a gauche (convention des menus)
            Rect non = new Rect(panel.center.x + gap / 2f, y, bw, bh);

            Vector2 mp = e.mousePosition;
            // Every left click is consumed, even outside the buttons, so it does not reach the
            // game; clicks within 0.3 s of opening are ignored.
            if (e.type == EventType.MouseDown && e.button == 0)
            {
                if (Time.unscaledTime - confirmAt > 0.3f)
                {
                    if (oui.Contains(mp)) ConfirmSkip();
                    else if (non.Contains(mp)) ResumeFilm();
                }
                e.Use();
                return;
            }
            if (e.type != EventType.Repaint) return;

            Color accent = new Color(1f, 0.3f, 0.25f);
            // Drawn in order: a full-screen dimming layer, a shadow offset down and right, the
            // panel fill, then its accent outline.
            CBox(new Rect(0f, 0f, Screen.width, Screen.height), new Color(0f, 0f, 0f, 0.6f), 0f, 0f);
            CBox(new Rect(panel.x + 4f * u, panel.y + 8f * u, panel.width, panel.height), new Color(0f, 0f, 0f, 0.45f), 0f, 18f * u);
            CBox(panel, new Color(0.075f, 0.065f, 0.11f, 0.98f), 0f, 18f * u);
            CBox(panel, new Color(accent.r, accent.g, accent.b, 0.85f), 2f * u, 18f * u);
            CLabel(new Rect(panel.x, panel.y + 26f * u, panel.width, 48f * u), "Attention", cTitle, accent);
            CLabel(new Rect(panel.x + 50f * u, panel.y + 84f * u, panel.width - 100f * u, 120f * u),
                "Le mod est très complet : afin de profiter de toutes ses mécaniques, consultez au moins une fois le tutoriel.",
                cBody, new Color(0.93f, 0.92f, 0.96f));
            bool hovO = oui.Contains(mp), hovN = non.Contains(mp);
            CBox(oui, new Color(1f, 1f, 1f, hovO ? 0.16f : 0.08f), 0f, 10f * u);
            CBox(oui, new Color(1f, 1f, 1f, 0.25f), 1f * u, 10f * u);
            CLabel(oui, "Confirmer", cBtn, Color.white);
            CBox(non, hovN ? new Color(0.95f, 0.4f, 0.35f) : new Color(0.82f, 0.24f, 0.2f), 0f, 10f * u);
            CLabel(non, "Regarder le tutoriel", cBtn, Color.white);
            // Draws a cursor at the mouse position because the system cursor is not relied on
            // here.
            TwitchPromo.DrawCursor(mp, u);
            GUI.color = Color.white;
        }

        private static void CBox(Rect r, Color c, float border, float radius)
        {
            GUI.color = Color.white;
            // A border width above 0 draws only an outline; the radius rounds the corners.
            GUI.DrawTexture(r, Texture2D.whiteTexture, ScaleMode.StretchToFill, true, 0f, c, border, radius);
        }

        private static void CLabel(Rect r, string msg, GUIStyle st, Color c)
        {
            GUI.color = Color.white;
            // Changes the shared style's text colour, so each label sets its own colour just
            // before drawing.
            st.normal.textColor = c;
            GUI.Label(r, msg, st);
        }

        /// <summary>Image grossie net (filtre nearest), barres de cinema, balayage et vignette.</summary>
        private static void DrawFilm()
        {
            float sw = Screen.width, sh = Screen.height;
            GUI.color = Color.white;
            GUI.DrawTexture(new Rect(0f, 0f, sw, sh), black);
            // Fits the 320x180 picture into the screen with a 16:9 ratio, centred. For 2560x1080
            // the scale is min(8, 6) = 6, giving 1920x1080 with 320 px black bars on each side.
            float scale = Mathf.Min(sw / 320f, sh / 180f);
            float dw = 320f * scale, dh = 180f * scale;
            var r = new Rect((sw - dw) / 2f, (sh - dh) / 2f, dw, dh);
            GUI.DrawTexture(r, tex);
            // With a repeating texture 4 texels tall and a UV height of 180, the scanline pattern
            // repeats once per source pixel row.
            GUI.DrawTextureWithTexCoords(r, scan, new Rect(0f, 0f, 1f, 180f));
            GUI.DrawTexture(r, vignette);
        }

        private static void Upload()
        {
            // 320 pixels x 4 bytes (RGBA32) per row; the buffer holds 180 such rows.
            int rowBytes = 1280;
            for (int y = 0; y < 180; y++)   // le top-left (framebuffer) devient le bas (Unity)
                Buffer.BlockCopy(pix.Data, y * rowBytes, flipped, (179 - y) * rowBytes, rowBytes);
            tex.LoadRawTextureData(flipped);
            // No mipmaps are regenerated; the texture has none.
            tex.Apply(false);
        }

        // ---------------- Medias : image de scene + son de scene ----------------
        private const float FrameStep = 1f / 30f;       // le rendu reste a 30 ips caracteristique
        /// <summary>
        /// At 0.7 s the bar fills at about 1.43 per second of holding.
        /// </summary>
        private const float SkipHoldTotal = 0.7f;       // maintenir Espace pour passer : ~0.7 s, un hoquet ne suffit pas
        private static float lastRenderT = -1f;         // dernier temps de scene rendu (-1 : rafale d'actions initiale)
        /// <summary>
        /// Generated music cached per role: index 0 is the hunter track, 1 the creature track.
        /// </summary>
        private static readonly AudioClip[] musicClips = new AudioClip[2];
        private static readonly List<string> queue = new List<string>();
        private static readonly HashSet<int> seenThisLaunch = new HashSet<int>();   // creature, chasseur, mort
        private static float endingAt = -1f;            // fin differee : lancee peu apres la victoire des chasseurs
        /// <summary>
        /// Value of u the confirm styles were built for; -1 forces the first build.
        /// </summary>
        private static float cStylesFor = -1f;
        private static Font cFont;

        private static void InitMedia()
        {
            // The buffer and its flip copy are made once and reused by every later film.
            if (pix == null) { pix = new TutoPix(); flipped = new byte[pix.Data.Length]; }
            if (!tex)
            {
                tex = new Texture2D(320, 180, TextureFormat.RGBA32, false) { name = "CreatureTuto" };
                tex.filterMode = FilterMode.Point; tex.wrapMode = TextureWrapMode.Clamp;
                // Textures are kept out of scene saving and unloading so they survive level
                // changes.
                tex.hideFlags = HideFlags.HideAndDontSave;
            }
            if (!black)
            {
                black = new Texture2D(1, 1) { hideFlags = HideFlags.HideAndDontSave };
                black.SetPixel(0, 0, Color.black); black.Apply();
            }
            if (!scan)   // bandes fines : lignes sombres et lignes claires alternees
            {
                // One texel wide and four tall, repeated vertically and point-filtered, so each
                // line keeps a crisp edge.
                scan = new Texture2D(1, 4, TextureFormat.RGBA32, false) { filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Repeat, hideFlags = HideFlags.HideAndDontSave };
                scan.SetPixel(0, 0, new Color(0f, 0f, 0f, 0.30f));   // 4 lignes fines : lecture plus confortable
                scan.SetPixel(0, 1, new Color(0f, 0f, 0f, 0.05f));
                scan.SetPixel(0, 2, new Color(0f, 0f, 0f, 0f));
                scan.SetPixel(0, 3, new Color(0f, 0f, 0f, 0.05f));
                scan.Apply();
            }
            if (!vignette)   // ombre dans les angles + leger vignettage circulaire
            {
                vignette = new Texture2D(64, 64, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp, hideFlags = HideFlags.HideAndDontSave };
                for (int yy = 0; yy < 64; yy++)
                {
                    for (int xx = 0; xx < 64; xx++)
                    {
                        // Maps pixel centres to -1..1 and takes an elliptical distance d. The
                        // alpha is 0 up to d = 0.75 and rises smoothly toward 0.55 at d = 1.35; a
                        // corner pixel gives d of about 1.28 and an alpha of about 0.53.
                        float u = (xx + .5f) / 64f * 2f - 1f, vv = (yy + .5f) / 64f * 2f - 1f;
                        float d = Mathf.Sqrt(u * u * 0.8f + vv * vv * 0.9f);
                        vignette.SetPixel(xx, yy, new Color(0f, 0f, 0f, Mathf.SmoothStep(0f, 0.55f, Mathf.Clamp01((d - 0.75f) / 0.6f))));
                    }
                }
                vignette.Apply();
            }
            if (!music)
            {
                var go = new GameObject("CreatureTutoSon");
                // A single object that survives scene loads carries both sources: music loops, and
                // fx plays one-shots.
                UnityEngine.Object.DontDestroyOnLoad(go);
                go.hideFlags = HideFlags.HideAndDontSave;
                music = go.AddComponent<AudioSource>(); fx = go.AddComponent<AudioSource>();
                foreach (var src in new[] { music, fx })
                {
                    src.playOnAwake = false; src.spatialBlend = 0f; src.priority = 0;
                    src.ignoreListenerPause = true;       // pause au sol (Echap) : la musique du tuto continue
                    // With no mixer group the sources play outside the game's mix.
                    src.outputAudioMixerGroup = null;     // hors mix de jeu : la pause l'etouffait
                }
                music.loop = true;
            }
            if (sfx == null)
            {
                sfx = new Dictionary<string, AudioClip>();
                // Each effect from TutoAudio becomes a clip named "tuto_" plus its key, looked up
                // by PlaySfx.
                foreach (var s in TutoAudio.Sfx()) sfx[s.Key] = Clip("tuto_" + s.Key, s.Value);
            }
        }

        private static AudioClip Clip(string name, float[] data)
        {
            // Mono, 22050 Hz, one sample per array element, not streamed.
            var c = AudioClip.Create(name, data.Length, 1, 22050, false);
            c.SetData(data, 0);
            return c;
        }

        /// <summary>
        /// Falls back to 0.6 when the volume option does not exist.
        /// </summary>
        private static float Volume { get { return Cfg.TutoVolume == null ? 0.6f : Cfg.TutoVolume.Value; } }

        private static void PlayMusic(bool creature)
        {
            int which = creature ? 1 : 0;
            // Each track is synthesised only the first time its role needs it.
            if (!musicClips[which])
                musicClips[which] = Clip(creature ? "tuto_musique_creature" : "tuto_musique_chasseur", TutoAudio.Music(creature));
            music.clip = musicClips[which];
            // Explicite : meme sortie audio, tuto auto ou lance par F3.
            music.outputAudioMixerGroup = null;
            if (fx) fx.outputAudioMixerGroup = null;
            music.mute = false; if (fx) fx.mute = false;
            // Music plays at 0.45 of the tutorial volume; effects play at 0.8 of it in PlaySfx.
            music.volume = 0.45f * Volume;
            if (Volume > 0f) music.Play();   // a 0 : silence propre
            Plugin.Log.LogInfo("Creature : [Tutoriel] musique " + (creature ? "creature" : "chasseur") +
                " lancee (volume " + music.volume.ToString("0.00") + ", " + music.clip.length.ToString("0") + " s)");
        }

        private static void PlaySfx(string name)
        {
            AudioClip c;
            // Unknown names, a missing source or a volume of 0 are silently ignored.
            if (fx && sfx != null && Volume > 0f && sfx.TryGetValue(name, out c) && c)
                fx.PlayOneShot(c, 0.8f * Volume);
        }

        // ---------------- Spectateur : le chasseur voit "X regarde le tutoriel" ----------------
        private static bool propSent;
        /// <summary>
        /// Set in AutoStartDead and cleared by Update when the dead film finally starts.
        /// </summary>
        private static bool deadQueued;                   // on est mort alors qu'un tuto tournait : il part a la fin
        private static bool autoStarted;                  // le tuto etait propose, pas demande : skip = confirmation
        private static bool confirmOpen;                  // question de confirmation affichee
        /// <summary>
        /// Unscaled time the question opened, used by both 0.3 s click guards.
        /// </summary>
        private static float confirmAt;
        /// <summary>
        /// Countdown to the next forced check of the network property.
        /// </summary>
        private static float propTimer;

        /// <summary>Cle declaree aux autres joueurs pendant un tutoriel (multijoueur uniquement).</summary>
        private static void SyncProperty()
        {
            // Outside a multiplayer room nothing is sent, and the remembered state is cleared so
            // it is checked again after joining.
            if (!Net.Multi || !PhotonNetwork.InRoom || PhotonNetwork.LocalPlayer == null) { propSent = false; return; }
            propTimer -= Time.unscaledDeltaTime;
            bool now = Playing && !PlayingDead && !PlayingEnding;   // le mort regarde pour de vrai, l'ame n'est pas "en cinematique"
            if (now == propSent && propTimer > 0f) return;          // rafraichie toutes les 3 s (Photon ne renvoie qu'en cas de changement)
            propTimer = 3f;
            object cur; var c = PhotonNetwork.LocalPlayer.CustomProperties;
            // The property is rewritten only when the value already on the local player differs,
            // which avoids needless network traffic.
            bool was = c != null && c.TryGetValue(PropKey, out cur) && cur is bool && (bool)cur;
            if (was != now)
                PhotonNetwork.LocalPlayer.SetCustomProperties(new ExitGames.Client.Photon.Hashtable { { PropKey, now } });
            propSent = now;
        }

        /// <summary>Pseudo d'un joueur en train de regarder le tutoriel, sinon null.</summary>
        internal static string Watching()
        {
            if (!Net.Multi)   // solo : nous-meme
            {
                // In solo, any film except the dead one reports the local player.
                return Playing && !PlayingDead ? "Toi" : null;
            }
            if (!PhotonNetwork.InRoom) return null;
            // Returns the first player in the list flagged as watching, the local player included;
            // an empty nickname becomes "Un joueur".
            foreach (var p in PhotonNetwork.PlayerList)
            {
                object cur;
                if (p.CustomProperties != null && p.CustomProperties.TryGetValue(PropKey, out cur) && cur is bool && (bool)cur)
                    return string.IsNullOrEmpty(p.NickName) ? "Un joueur" : p.NickName;
            }
            return null;
        }
    }
}
