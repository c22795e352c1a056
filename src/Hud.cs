/*
 * Draws the mod's whole on-screen interface from a CreatureManager's state, once per GUI pass.
 * Draw is the entry point: it builds textures, styles and fonts through Init on first use, sets
 * the scale factor from screen height, and stamps the font sizes. It then chooses one screen in
 * priority order: tutorial, rat-hole retreat, lore book, creature view, explorer view, lobby.
 * Messages and debug are drawn last. Draw should run inside an OnGUI pass, because Init reads
 * GUI.skin and everything else goes through GUI calls. Static fields carry state between frames:
 * the side flag read by ApplyFonts, the level-change tracking that reopens help, and the
 * attack-feedback timings.
 */
using System.Collections.Generic;
using UnityEngine;

namespace NorteRix
{
    /// <summary>
    /// Interface minimaliste, polie et chaleureuse, en coins arrondis : barre d'etat discrete,
    /// aide en resume, messages doux, victoire/defaite grandes et lisibles, et une boite centree
    /// pour le menu. Rien de brutal, mais les infos vitales restent visibles.
    /// </summary>
    static partial class Hud
    {
        // Materiaux generes : texture unie + coins arrondis lisse (9-slice).
        static Texture2D white, round, vignette;
        /// <summary>
        /// Built once in Init from GUI.skin.label; their font sizes are rewritten on every Draw
        /// from the screen scale.
        /// </summary>
        static GUIStyle panel, title, text, small, label;
        static bool helpToggled;
        /// <summary>
        /// Level id last handled by Draw; when it differs from m.LevelId, levelSeenAt goes back to
        /// -1 so help is shown again on the new level.
        /// </summary>
        static string lastLevel;
        static float heartPhase;

        // Habillage : panneaux des deux camps + trame des veines.
        static Texture2D expPanel, crePanel;     // panneaux unis 9-slice
        static Texture2D fleshTex;               // chair organique tuilable
        static Texture2D veinsTex;               // toile de veines plein ecran
        static Texture2D scanTex;                // balayage : 1 ligne claire toutes les 3 px
        // Polices : techno cote explorateur, gothique cote creature.
        static Font fontTech, fontGothic, fontDefault;
        /// <summary>
        /// Recomputed at the start of every Draw, before ApplyFonts, which gives titles the gothic
        /// font only while this is true.
        /// </summary>
        static bool cr;                          // panneau en cours : creature

        static Vector3 stealthLastPos;
        static float stealthSpeed, stealthStill, stealthWave, stealthRedT;
        static int stealthNoise;
        static Texture2D icoSpeaker, icoMute;
        internal static bool HeardLure;
        static Texture2D glowTex, smoke;
        static float smokeK;
        static Texture2D grayEdgeTex;

        /// <summary>
        /// Builds every generated texture, style and font on the first call; later calls return at
        /// once.
        /// </summary>
        static void Init()
        {
            // The white texture doubles as the "already built" flag. Unity objects test false once
            // destroyed, so losing it rebuilds everything.
            if (white) return;
            white = new Texture2D(1, 1);
            white.SetPixel(0, 0, Color.white);
            white.Apply();

            // Panneau 32px avec coins arrondis de 12px lisses.
            const int sz = 32, r = 12;
            // Coverage is stored in alpha only, so the colour comes from GUI.color when the panel
            // style draws it.
            round = new Texture2D(sz, sz, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
            for (int y = 0; y < sz; y++)
                for (int x = 0; x < sz; x++)
                {
                    // Clamping the pixel centre into the inner square [12, 20] gives the nearest
                    // point of the un-rounded core. The distance to it is zero along the straight
                    // edges and grows only in the four corners.
                    float cx = Mathf.Clamp(x + 0.5f, r, sz - r), cy = Mathf.Clamp(y + 0.5f, r, sz - r);
                    float d = Vector2.Distance(new Vector2(x + 0.5f, y + 0.5f), new Vector2(cx, cy));
                    // The +0.5 makes a one-pixel anti-aliased edge on the radius: d = 11.5 gives
                    // alpha 1, d = 12 gives 0.5, d = 12.5 gives 0. Pixel (0,0) has d ≈ 16.3, so it
                    // is fully transparent.
                    round.SetPixel(x, y, new Color(1f, 1f, 1f, Mathf.Clamp01((r - d) + 0.5f)));
                }
            round.Apply();

            // Vignette de vision de creature : fondu lisse noir depuis les bords.
            const int vs = 128;
            // Alpha rises from the edges inward and stays clear in the centre, so tinting it
            // darkens only the borders.
            vignette = new Texture2D(vs, vs, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
            for (int y = 0; y < vs; y++)
                for (int x = 0; x < vs; x++)
                {
                    // Maps pixel centres to -1..1 on both axes; x = 0 gives about -0.992, x = 127
                    // about 0.992.
                    float nx = (x + 0.5f) / vs * 2f - 1f, ny = (y + 0.5f) / vs * 2f - 1f;
                    float dist = Mathf.Sqrt(nx * nx + ny * ny);
                    // Alpha is 0 inside radius 0.55 and reaches 1 at 1.4, just before the corners
                    // (about 1.41). At an edge midpoint (dist ≈ 1), (1 - 0.55) / 0.85 ≈ 0.53, and
                    // SmoothStep turns that into about 0.54.
                    vignette.SetPixel(x, y, new Color(1f, 1f, 1f, Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((dist - 0.55f) / 0.85f))));
                }
            vignette.Apply();

            // A 12-pixel border matches the corner radius, so 9-slice stretching scales only the
            // flat middle and keeps the rounded corners undistorted at any panel size.
            panel = new GUIStyle { normal = { background = round }, border = new RectOffset(12, 12, 12, 12) };
            title = new GUIStyle(GUI.skin.label) { fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter, wordWrap = true };
            text = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, wordWrap = true };
            small = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.UpperLeft, wordWrap = true, richText = true };
            label = new GUIStyle(GUI.skin.label) { fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };

            // Habillage : trame par-dessus (regenerable a l'identique, pas de fichier).
            fontDefault = GUI.skin.label.font;
            // Filtrage bilineaire : pas de crenelage brutal sur les compositions.
            FilterMode hudFilter = FilterMode.Bilinear;
            // If one art build throws, the textures not yet assigned stay null and the HUD still
            // works without them; DrawCreature, for example, tests veinsTex before using it.
            try
            {
                // The sizes passed here must match the HudArt arrays, which hold w*h*4 floats
                // each: 64x64 means 16384 values.
                expPanel = Tex("CreatureHudVisiere", HudArt.ExplorerPanel(), 64, 64, TextureWrapMode.Clamp, hudFilter);
                crePanel = Tex("CreatureHudChair", HudArt.CreaturePanel(), 96, 96, TextureWrapMode.Clamp, hudFilter);
                fleshTex = Tex("CreatureHudVeinesTuile", HudArt.Flesh(), 128, 128, TextureWrapMode.Repeat, hudFilter);
                veinsTex = Tex("CreatureHudVeines", HudArt.Veins(), 512, 512, TextureWrapMode.Clamp, hudFilter);
                // A 1x3 repeating texture with point filtering keeps each scanline exactly one
                // pixel sharp, where bilinear filtering would blur it across neighbours.
                scanTex = Tex("CreatureHudBalayage", HudArt.Scanlines(), 1, 3, TextureWrapMode.Repeat, FilterMode.Point);
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning($"Creature : habillage de l'interface indisponible ({e.Message})");
            }
            // Polices des deux factions : techno (explorateur), gothique (creature). OS-side, aucun asset.
            try
            {
                // Unity takes the first installed name in each list. If both calls fail, the
                // fields stay null and ApplyFonts falls back to the skin's default font.
                fontTech = Font.CreateDynamicFontFromOSFont(new[] { "Bahnschrift", "Segoe UI", "Arial" }, 20);
                fontGothic = Font.CreateDynamicFontFromOSFont(new[] { "Georgia", "Times New Roman", "Bahnschrift", "Arial" }, 20);
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning($"Creature : polices systeme indisponibles ({e.Message})");
            }
        }
        // Toile depuis une composition RGBA 0-1.
        static Texture2D Tex(string name, float[] rgba, int w, int h, TextureWrapMode wrap, FilterMode filter)
        {
            // HideAndDontSave keeps the texture out of the hierarchy and stops it being unloaded
            // on scene changes, so it survives level loads like the rest of this static state.
            var t = new Texture2D(w, h, TextureFormat.RGBA32, false) { name = name, hideFlags = HideFlags.HideAndDontSave, wrapMode = wrap, filterMode = filter };
            var px = new Color32[w * h];
            for (int i = 0; i < px.Length; i++)
            {
                // Element i reads floats 4i to 4i+3 in row order, which is the bottom-up layout
                // SetPixels32 expects. Each channel is clamped, then truncated to a byte, so 0.5
                // becomes 127 and 1.2 becomes 255.
                px[i] = new Color32((byte)(Mathf.Clamp01(rgba[i * 4]) * 255f), (byte)(Mathf.Clamp01(rgba[i * 4 + 1]) * 255f), (byte)(Mathf.Clamp01(rgba[i * 4 + 2]) * 255f), (byte)(Mathf.Clamp01(rgba[i * 4 + 3]) * 255f));
            }
            t.SetPixels32(px);
            // No mipmap rebuild. The second argument makes the texture non-readable and frees its
            // CPU-side copy, so these pixels cannot be read back later.
            t.Apply(false, true);
            return t;
        }

        /// <summary>
        /// Titles and labels take the faction font; body and small text always use the tech font.
        /// Each missing system font falls back one step: gothic to tech, tech to the skin default.
        /// </summary>
        static void ApplyFonts()
        {
            var tech = fontTech ? fontTech : (Font)fontDefault;
            var gothic = (cr && fontGothic) ? fontGothic : tech;
            title.font = gothic;
            label.font = gothic;
            text.font = tech;
            small.font = tech;
        }

        /// <summary>Affiche ou rafraichit un message court (meme texte = prend sa place).</summary>
        internal static void Message(string msg, float seconds)
        {
            // Removing identical text first means a repeated message restarts its timer and moves
            // to the end instead of stacking a duplicate.
            messages.RemoveAll(m => m.Text == msg);
            // Unscaled time keeps messages expiring even when the game's time scale is slowed or
            // paused.
            messages.Add(new Msg { Text = msg, T0 = Time.unscaledTime, Until = Time.unscaledTime + seconds });
            // No more than three messages are kept; a fourth distinct message drops the oldest
            // one.
            if (messages.Count > 3) messages.RemoveAt(0);
        }

        internal static void Draw(CreatureManager m)
        {
            Init();
            // Taille fixe 1080p, etendue via le ratio : meme rapport relatif a l'ecran.
            float w = Screen.width, h = Screen.height;
            // Everything is laid out for 1080 pixels of height and scaled. At 1440p, s ≈ 1.333, so
            // Px(20) gives 27.
            s = h / 1080f;
            ArcFrame(h);
            title.fontSize = Px(40);
            text.fontSize = Px(20);
            small.fontSize = Px(16);
            label.fontSize = Px(14);
            // True only when the mod is active and the local player is the creature; it also
            // controls the font choice just below.
            cr = m.Active && m.IsLocalCreature;
            ApplyFonts();

            // Before the game starts, only level tracking is reset, so help opens afresh once play
            // begins on that level.
            if (!GameStarted() && !m.ShowDebug)
            {
                if (m.Active && lastLevel != m.LevelId) { lastLevel = m.LevelId; levelSeenAt = -1f; }
                return;
            }

            if (m.Active) TutoPlayer.AutoStart(m);
            // Tutoriel : la partie passe au second plan, le script est montre a sa place.
            if (TutoPlayer.Playing)
            {
                // A level watched during the tutorial is marked as new, so the help timer starts
                // when the tutorial ends. This is skipped while PlayingDead is set.
                if (m.Active && !TutoPlayer.PlayingDead) { lastLevel = m.LevelId; levelSeenAt = -1f; }
                return;
            }
            // Retour en detresse : progression + disparition + message.
            if (m.Active && !m.IsLocalCreature && RatHoles.Busy) { DrawHoles(m, w, h); DrawMessages(w, h); return; }
            // Livret des pouvoirs ouvert : il prend l'ecran.
            if (m.Active && LoreBook.Reading) { DrawBook(w, h); return; }
            // Creature and explorer screens are exclusive; the level neon is drawn for both.
            if (m.Active)
            {
                if (lastLevel != m.LevelId) { lastLevel = m.LevelId; levelSeenAt = -1f; }
                // The first frame on a level stamps the time and keeps help open for 14 unscaled
                // seconds.
                if (levelSeenAt < 0f) { levelSeenAt = Time.unscaledTime; showHelpUntil = Time.unscaledTime + 14f; }
                if (m.IsLocalCreature) DrawCreature(m, w, h);
                else
                {
                    DrawExplorer(m, w, h);
                    DrawHantise(m, w, h);
                    SizeIcon.Draw(m);
                    CrueltyGauge(m);
                    // Focale audio, exploratrices seulement.
                    EarUpdate(m);
                }
                DrawLevelNeon(m, w, h);
            }
            // Lobby : zone d'accueil quand le mod est actif.
            if (!m.Active && Lobby.HasZone && Lobby.InLobby && Cfg.Actif.Value)
                DrawLobby(w, h);

            if (m.Active && RatHoles.DebugTrack) DrawHoleTracker(w, h);
            // IMGUI paints in call order, so messages drawn this late sit above every HUD layer.
            // Debug output comes after them.
            DrawMessages(w, h);
            if (m.ShowDebug) DrawDebug(m);
        }

        /// <summary>Taille de police a l'echelle d'ecran.</summary>
        static int Px(float v) => Mathf.Max(10, Mathf.RoundToInt(v * s));

        /// <summary>Partie en cours et niveau genere.</summary>
        internal static bool GameStarted()
        {
            // False with no director, or outside the Main state.
            var director = GameDirector.instance;
            if (!director || director.currentState != GameDirector.gameState.Main) return false;
            // A level generator that has not finished blocks the HUD. Having no generator instance
            // counts as started.
            if (LevelGenerator.Instance && !LevelGenerator.Instance.Generated) return false;
            return true;
        }

        /// <summary>
        /// Layers are painted back to front: screen tints first, then prompts and ability panels,
        /// then banners and help. Early returns cut this short before spawn and while a doll is
        /// controlled.
        /// </summary>
        static void DrawCreature(CreatureManager m, float w, float h)
        {
            var full = new Rect(0f, 0f, w, h);
            // Vision de creature : bords sombres + veines discretes.
            Tint(full, vignette, new Color(0.01f, 0.02f, 0.05f, 0.85f));
            // Skipped when the vein art failed to build in Init.
            if (veinsTex) Tint(full, veinsTex, new Color(1f, 1f, 1f, 0.1f));
            // A negative FocusLeft means no focus is running; the ability row uses the same test.
            if (m.FocusLeft >= 0f) Tint(full, vignette, new Color(Ice.r * 0.5f, Ice.g * 0.6f, Ice.b * 0.8f, 0.3f));
            if (m.Blind > 0f)
            {
                // Whiteout opacity scales with Blind: 0.6 gives 0.5 × 0.93 ≈ 0.47, and anything
                // from 1.2 up gives 0.93. The caption fades only during the final second.
                Tint(full, white, new Color(1f, 0.98f, 0.92f, Mathf.Clamp01(m.Blind / 1.2f) * 0.93f));
                Text(new Rect(0f, h * 0.46f, w, 50f * s), "Aveuglee", title, new Color(0.25f, 0.25f, 0.28f, Mathf.Clamp01(m.Blind)));
            }

            // Pas encore (ou plus) dans le niveau : ecran noir et decompte.
            if (!m.MonsterSpawned)
            {
                // Before spawn, an almost opaque black screen hides the world. The return below
                // skips every other creature layer.
                Tint(full, white, new Color(0.01f, 0.01f, 0.02f, 0.96f));
                float cy = h * 0.4f;
                Text(new Rect(0f, cy - 70f * s, w, 50f * s), m.Grace ? "TU ES LA CREATURE" : "TU AS ETE REPOUSSEE", title, Blood);
                Text(new Rect(0f, cy - 15f * s, w, 30f * s), m.Grace ? "Ils se dispersent dans le noir..." : "Ta forme se reconstitue...", text, Muted);
                var big = new GUIStyle(title) { fontSize = Px(72f) };
                // The wait is rounded up and floored at zero: 3.2 shows "4", and a negative wait
                // shows "0".
                Text(new Rect(0f, cy + 30f * s, w, 90f * s), Mathf.CeilToInt(Mathf.Max(0f, m.SpawnWait)).ToString(), big, Ink);
                // The tutorial watcher is only looked up during the grace period.
                string watcher = m.Grace ? TutoPlayer.Watching() : null;
                if (watcher != null)
                    Text(new Rect(0f, cy + 120f * s, w, 26f * s), watcher + " regarde le tutoriel : tu attends qu'il ait fini", text, Muted);
                if (m.Grace) DrawHelp(m, w, h, true);
                return;
            }

            DrawAttackFeedback(m, w, h);
            DrawFestin(m, w, h);
            // While a doll is controlled, its own HUD replaces the rest of the creature screen,
            // and smoke is reset so it does not linger afterwards.
            var doll = Telsarix.LocalDoll();
            if (doll != null)
            {
                smokeK = 0f;
                DrawDollHud(m, doll, w, h);
                return;
            }
            // Outside invisibility, smoke fades at 4 per second, so full smoke clears in 0.25 s.
            if (m.CreatureInvisible && Telsarix.LocalDoll() == null) DrawSmoke(m, w, h);
            else smokeK = Mathf.MoveTowards(smokeK, 0f, Time.unscaledDeltaTime * 4f);

            // The notice appears as soon as the monster is within a 2.2 margin of the forbidden
            // room; the wording depends on the sanctuary option.
            if (ExtractionZone.Forbids && m.MonsterPresent && ExtractionZone.Inside(m.Monster.transform.position, 2.2f))
                Text(new Rect(0f, h * 0.3f, w, 26f * s), Cfg.Sanctuaire.B ? "Les croix te brulent : tu ne peux pas entrer ici" : "Salle de l'extracteur : interdite a la creature", text, new Color(Muted.r, Muted.g, Muted.b, 0.9f));

            if (Cfg.CriActif.B)
            {
                // A live scream takes priority; otherwise the countdown shows only in the final 4
                // seconds, rounded up (2.3 shows "(3)").
                var screamRect = new Rect(0f, h - 150f * s, w, 24f * s);
                if (m.ScreamActive)
                    Text(screamRect, "Ton cri t'a trahie : ils te voient a travers les murs", text, new Color(Blood.r, Blood.g, Blood.b, 0.9f));
                else if (m.ScreamIn >= 0f && m.ScreamIn < 4f)
                    Text(screamRect, $"Un cri monte en toi... ({Mathf.CeilToInt(m.ScreamIn)})", text, new Color(Ember.r, Ember.g, Ember.b, 0.85f));
            }

            DrawGenPrompt(m, w, h);
            if (Generators.VeilleurAlert)
            {
                // The text switches to plural when more than one repairer is counted.
                string alert = Generators.VeilleursRepairing > 1 ? $"{Generators.VeilleursRepairing} VEILLEURS REPARENT LE GENERATEUR (orange)" : "UN VEILLEUR REPARE LE GENERATEUR (orange)";
                Pill(new Rect(w / 2f - 260f * s, h * 0.17f + 48f * s, 520f * s, 38f * s), alert, new Color(1f, 0.55f, 0.12f));
            }

            // Y position where the top status stack ends, passed to DrawLastStand so it can stack
            // below. The arcade layout returns its own value.
            float top;
            if (arcOn) top = DrawCreatureArcade(m, w, h);
            else
            {
                // Rangee de capacites centree en bas d'ecran.
                float bw = 150f * s, bh = 66f * s, gap = 12f * s;
                // Two fixed slots, plus focus when enabled, plus generator when any exist. With
                // all four, total = 4×150 + 3×12 = 636 scaled px, so at 1080p the row starts at
                // (1920 - 636) / 2 = 642.
                int count = (Cfg.ConcActive.B ? 3 : 2) + (Generators.Enabled && Generators.Pos.Count > 0 ? 1 : 0);
                float total = count * bw + (count - 1) * gap;
                float x = (w - total) / 2f;
                float y = h - bh - 28f * s;

                // Fill is the recovered fraction: recovery 2 with 0.5 s left gives 0.75. A
                // recovery time of zero or less shows the slot as full.
                float attack = (float)Cfg.RecuperationAttaque > 0f ? 1f - Mathf.Clamp01(m.AttackCd / (float)Cfg.RecuperationAttaque) : 1f;
                Ability(new Rect(x, y, bw, bh), "GRIFFES", "Clic gauche", attack, m.AttackCd > 0f ? $"{m.AttackCd:0.0}" : null, Blood, m.Exhaust > 0f);
                x += bw + gap;

                float stamina = m.StaminaMax > 0f ? Mathf.Clamp01(m.Stamina / m.StaminaMax) : 1f;
                // With fatigue off, the bar always shows full, whatever the stamina value.
                if (!Cfg.FatigueActive.B) stamina = 1f;
                // A free sprint overrides the sprint slot and counts down instead of showing
                // stamina.
                if (Puppets.FreeSprintLeft > 0f)
                    Ability(new Rect(x, y, bw, bh), "SPRINT GRATUIT", "Festin d'ame", stamina, Puppets.FreeSprintLeft.ToString("0.0"), Blood, false);
                else
                    Ability(new Rect(x, y, bw, bh), m.Exhaust > 0f ? "EPUISEE" : "TRAQUE", "Sprint", stamina, null, m.Exhaust > 0f ? Muted : Ember, false);
                x += bw + gap;

                if (Cfg.ConcActive.B)
                {
                    if (m.FocusLeft >= 0f)
                    {
                        // While focus runs, fill is the remaining share of the maximum duration.
                        // During the warning phase (FocusPreLeft), the bar is forced full and a
                        // countdown is shown.
                        float left = (float)Cfg.ConcDureeMax > 0f ? Mathf.Clamp01(m.FocusLeft / (float)Cfg.ConcDureeMax) : 0f;
                        if (m.FocusPreLeft > 0f)
                            Ability(new Rect(x, y, bw, bh), "CONCENTRATION...", "Ils sont prevenus", 1f, m.FocusPreLeft.ToString("0.0"), Ice, false);
                        else
                            Ability(new Rect(x, y, bw, bh), "A L'ECOUTE", "Ils te voient !", left, null, Ice, false);
                    }
                    else
                    {
                        // The cooldown fraction is forced to full once FocusCd reaches zero. The
                        // label rounds the cooldown up to whole seconds.
                        float ready = (float)Cfg.ConcRecharge > 0f ? 1f - Mathf.Clamp01(m.FocusCd / (float)Cfg.ConcRecharge) : 1f;
                        if (m.FocusCd <= 0f) ready = 1f;
                        Ability(new Rect(x, y, bw, bh), "CONCENTRATION", "Clic droit (maintenir)", ready, m.FocusCd > 0f ? Mathf.CeilToInt(m.FocusCd).ToString() : null, Ice, false);
                    }
                    x += bw + gap;
                }

                // States are checked in priority order: repair alert, blackout, repair lock
                // countdown, ready. Fill goes with 1 - Progress, or for the lock, 1 - LockNow /
                // delay; Max(1) avoids a zero delay, and delay 30 with 12 left gives 0.6.
                if (Generators.Enabled && Generators.Pos.Count > 0)
                {
                    var genColor = new Color(1f, 0.55f, 0.12f);
                    if (Generators.VeilleurAlert)
                        Ability(new Rect(x, y, bw, bh), "NOIR TOTAL", "Un Veilleur repare !", 1f - Generators.Progress, null, genColor, false);
                    else if (Generators.Blackout)
                        Ability(new Rect(x, y, bw, bh), "NOIR TOTAL", "Ils doivent reparer", 1f - Generators.Progress, null, new Color(0.3f, 1f, 0.45f), false);
                    else if (Generators.LockNow > 0f)
                        Ability(new Rect(x, y, bw, bh), "OBSCURITE", "Generateur repare", 1f - Mathf.Clamp01(Generators.LockNow / Mathf.Max(1f, (float)Cfg.GenDelai)), Mathf.CeilToInt(Generators.LockNow).ToString(), genColor, false);
                    else
                        Ability(new Rect(x, y, bw, bh), "OBSCURITE", "Griffes : generateur", 1f, null, genColor, false);
                }

                // Status pills start 22 scaled px from the top, and each one pushes the next 46 px
                // lower.
                top = 22f * s;
                if (m.Goal > 0)
                {
                    Objective(m, w, top, true);
                    top += 46f * s;
                }
                if (m.Bots.Total > 0)
                {
                    string bots = m.Bots.Ended ? "Partie terminee  -  F11 pour rejouer" : $"{m.Bots.Alive} / {m.Bots.Total} explorateurs";
                    Pill(new Rect((w - 340f * s) / 2f, top, 340f * s, 38f * s), bots, Ink);
                    top += 46f * s;
                }
            }
            // Shared by both layouts, using whichever top value was produced.
            DrawLastStand(m, w, h, top, true);
            WinBanner(m, w, h, true);
            DrawHelp(m, w, h, false);
        }

        /// <summary>Reticule et retours de coup : touche, a terre, objet, rate.</summary>
        static void DrawAttackFeedback(CreatureManager m, float w, float h)
        {
            // Timestamps are compared with Time.time, so the manager must record HitConfirmAt,
            // DownedAt, MissAt and ObjectAt on scaled time.
            var full = new Rect(0f, 0f, w, h);
            float now = Time.time;
            float sinceHit = now - m.HitConfirmAt;
            float sinceDown = now - m.DownedAt;
            float sinceMiss = now - m.MissAt;
            float sinceObject = now - m.ObjectAt;
            float cx = w / 2f, cy = h / 2f;
            float thick = arcOn ? U : Mathf.Max(1f, 2f * s);

            // Marques au monde : croix sur la victime, qui monte et s'efface.
            var cam = Camera.main;
            if (cam)
            {
                // Walks backwards so RemoveAt does not skip entries. Expired marks are pruned only
                // while a main camera exists.
                for (int i = m.Marks.Count - 1; i >= 0; i--)
                {
                    var mark = m.Marks[i];
                    float age = now - mark.T;
                    float life = mark.Downed ? 1.6f : 1f;
                    if (age > life) { m.Marks.RemoveAt(i); continue; }
                    // The mark starts 0.2 above its position and rises 0.4 units per second.
                    Vector3 p = cam.WorldToViewportPoint(mark.Pos + Vector3.up * (0.2f + age * 0.4f));
                    // Points behind the camera have z ≤ 0 and would project mirrored, so they are
                    // skipped.
                    if (p.z <= 0f) continue;
                    p.x *= w;
                    // Viewport y grows upward while GUI y grows downward, hence h - p.y below.
                    p.y *= h;
                    // Full opacity for the first half of its life, then a linear fade: life 1 at
                    // age 0.75 gives 0.5.
                    float markAlpha = 1f - Mathf.Clamp01((age - life * 0.5f) / (life * 0.5f));
                    // Starts 1.6 times larger and settles within about 0.3 s (exp(-4.2) ≈ 0.015).
                    float markPop = 1f + 0.6f * Mathf.Exp(-age * 14f);
                    Color markColor = mark.Downed ? new Color(1f, 0.15f, 0.12f, markAlpha) : new Color(Blood.r, Blood.g, Blood.b, markAlpha);
                    Cross(p.x, h - p.y, (mark.Downed ? 16f : 11f) * s * markPop, 3.5f * s, Mathf.Max(2f, (mark.Downed ? 4f : 3f) * s), markColor);
                    Text(new Rect(p.x - 150f * s, h - p.y - 44f * s * markPop, 300f * s, 24f * s), mark.Name, label, new Color(Ink.r, Ink.g, Ink.b, markAlpha));
                }
            }

            // Reticule : tremble sur un coup rate, s'ouvre sur un coup porte.
            var crossColor = new Color(Ink.r, Ink.g, Ink.b, 0.35f);
            // The reticle has three arms (left, right, below), separated from the centre by open.
            float arm = 7f * s, open = 5f * s, shake = 0f;
            if (sinceMiss < 0.35f)
            {
                // Decaying sine jitter: amplitude 5 scaled px, fading linearly to zero over 0.35
                // s.
                shake = Mathf.Sin(sinceMiss * 60f) * 5f * s * (1f - sinceMiss / 0.35f);
                crossColor = new Color(Muted.r, Muted.g, Muted.b, 0.6f);
            }
            // The arms spring from 10 back to 5 scaled px during the first quarter second after a
            // hit.
            if (sinceHit < 0.25f) open = Mathf.Lerp(5f, 10f, 1f - sinceHit / 0.25f) * s;
            GUI.color = crossColor;
            GUI.DrawTexture(new Rect(cx + shake - open - arm, cy - thick / 2f, arm, thick), white);
            GUI.DrawTexture(new Rect(cx + shake + open, cy - thick / 2f, arm, thick), white);
            GUI.DrawTexture(new Rect(cx + shake - thick / 2f, cy + open, thick, arm), white);
            // Resets the tint so later GUI draws are not coloured by the reticle.
            GUI.color = Color.white;

            // A knockdown keeps feedback up for 1.4 s even after the hit window has expired.
            bool downed = sinceDown < 1.4f;
            if (sinceHit < 0.7f || downed)
            {
                float fade = 1f - Mathf.Clamp01(sinceHit / 0.7f);
                float pop = 1f + 0.8f * Mathf.Exp(-sinceHit * 18f);
                // Opacity is the larger of the squared hit fade and the linear knockdown fade.
                // Example: sinceHit 0.35 gives fade 0.5, squared 0.25, times 0.3 = 0.075 without a
                // knockdown.
                Tint(full, vignette, new Color(Blood.r, Blood.g, Blood.b, (downed ? 0.45f : 0.3f) * Mathf.Max(fade * fade, downed ? 1f - sinceDown / 1.4f : 0f)));
                if (sinceHit < 0.5f)
                {
                    float hitAlpha = 1f - sinceHit / 0.5f;
                    Color hitColor = downed ? new Color(1f, 0.92f, 0.9f, hitAlpha) : new Color(Blood.r * 1.1f, Blood.g, Blood.b, hitAlpha);
                    Cross(cx, cy, (downed ? 20f : 14f) * s * pop, 7f * s * pop, Mathf.Max(2f, (downed ? 4.5f : 3.5f) * s), hitColor);
                    if (downed)
                        Cross(cx, cy, 26f * s * pop, 10f * s * pop, Mathf.Max(2f, 3f * s), new Color(Blood.r, Blood.g, Blood.b, hitAlpha));
                }
                if (downed)
                {
                    // Fully opaque until 0.9 s, then gone by 1.4 s.
                    float downAlpha = 1f - Mathf.Clamp01((sinceDown - 0.9f) / 0.5f);
                    var big = new GUIStyle(title) { fontSize = Px(44f * (1f + 0.25f * Mathf.Exp(-sinceDown * 10f))) };
                    Text(new Rect(0f, cy + 34f * s, w, 56f * s), "A TERRE !", big, new Color(Blood.r, Blood.g, Blood.b, downAlpha));
                    Text(new Rect(0f, cy + 86f * s, w, 26f * s), m.LastVictim, text, new Color(Ink.r, Ink.g, Ink.b, downAlpha));
                    // Each early return leaves only one caption per frame, in priority order:
                    // knockdown, hit, object, miss.
                    return;
                }
                // The multiplier is shown only from two consecutive hits upward.
                string hit = m.HitCombo > 1 ? $"TOUCHE x{m.HitCombo}" : "TOUCHE";
                var hitStyle = new GUIStyle(label) { fontSize = Px(22f * (1f + 0.3f * Mathf.Exp(-sinceHit * 14f))) };
                Text(new Rect(0f, cy + 34f * s, w, 32f * s), hit, hitStyle, new Color(Blood.r, Blood.g, Blood.b, Mathf.Max(fade, 0f)));
                Text(new Rect(0f, cy + 64f * s, w, 24f * s), m.LastVictim, text, new Color(Ink.r, Ink.g, Ink.b, fade));
                return;
            }
            // An object hit is shown only when no explorer hit or knockdown is showing.
            if (sinceObject < 0.9f)
            {
                float objAlpha = 1f - sinceObject / 0.9f;
                Text(new Rect(0f, cy + 34f * s, w, 26f * s), "OBJET", label, new Color(Ember.r, Ember.g, Ember.b, objAlpha));
                Text(new Rect(0f, cy + 58f * s, w, 22f * s), "aucun explorateur touche", new GUIStyle(label) { fontStyle = FontStyle.Normal, fontSize = Px(14f) }, new Color(Muted.r, Muted.g, Muted.b, objAlpha));
                return;
            }
            if (sinceMiss < 0.9f)
            {
                float missAlpha = 1f - sinceMiss / 0.9f;
                var missStyle = new GUIStyle(label) { fontSize = Px(20f) };
                Text(new Rect(shake, cy + 34f * s, w, 30f * s), "RATE", missStyle, new Color(Muted.r, Muted.g, Muted.b, missAlpha));
            }
        }

        /// <summary>Croix en X : ombre portee puis trait.</summary>
        static void Cross(float x, float y, float len, float gap, float thick, Color c)
        {
            // Stroke rotates GUI.matrix, so the matrix is saved here and restored at the end. The
            // shadow pass is offset 1.5 scaled px at half alpha, then the coloured pass is drawn
            // on top.
            Matrix4x4 saved = GUI.matrix;
            GUI.color = new Color(0f, 0f, 0f, c.a * 0.5f);
            for (int k = 0; k < 4; k++)
                Stroke(x + 1.5f * s, y + 1.5f * s, 45f + 90f * k, len, gap, thick);
            GUI.color = c;
            for (int k = 0; k < 4; k++)
                Stroke(x, y, 45f + 90f * k, len, gap, thick);
            GUI.matrix = saved;
            GUI.color = Color.white;
        }

        static void Stroke(float x, float y, float angle, float len, float gap, float thick)
        {
            // In arcade mode, strokes are handed to the arcade drawer and GUI.matrix is left
            // alone.
            if (arcOn) { ArcStroke(x, y, angle, len, gap, thick); return; }
            Matrix4x4 saved = GUI.matrix;
            // The rotation is applied around the cross centre, so the rect below runs outward
            // along the rotated x axis; the matrix is restored after every stroke so the rotations
            // do not accumulate.
            GUIUtility.RotateAroundPivot(angle, new Vector2(x, y));
            GUI.DrawTexture(new Rect(x + gap, y - thick / 2f, len, thick), white);
            GUI.matrix = saved;
        }

        // ============================================================== arcade
        const int StW = 92, StH = 22;
        static TutoPix arcPix;                                   // dessin actif (null = tronque)
        static Texture2D arcStealthTex, arcScan;                 // coupe de l'infiltration + scanlines
        static byte[] arcBuf;
        const uint ArcBg = 0x0A0910u;
        const uint ArcGreen = 0x5DFF8Au;
        const uint ArcOrange = 0xFFA63Du;
        const uint ArcRed = 0xFF4A5Au;
        const uint ArcInk = 0xE8EAF2u;
        static bool arcOn;                                       // arcade actif
        static Texture2D arcFont, arcDot, roundSmooth, arcScanU;

        const int FontCols = 16, FontRows = 6, CellW = 6, CellH = 8;

        // Couleurs des panneaux arcade.
        const uint PxInk = ArcInk;
        const uint PxMuted = 0x8A8F9Cu;
        const uint PxDim = 0x50566Au;
        const uint PxRed = ArcRed;
        const uint PxBlood = 0xD8323Cu;
        const uint PxIce = 0x8CD8FFu;
        const uint PxOrange = ArcOrange;
        const uint PxGreen = ArcGreen;
        const uint PxCyan = 0x5FE3FFu;
        const uint PxWhite = 0xFFFFFFu;

        // Plaque d'objet (style objets neon).
        const int ObjPlateW = 132, ObjPlateH = 22;
        internal static Rect VitalsRect;


        // ============================================================== livret
        static Texture2D parchL, parchR, bookShade;
        static GUIStyle bookText, bookNum, bookHint, slipText;
        static Font typewriter;
        static bool typewriterSearched;

        // ============================================================== motif de cruaute
        const int CrN = 26;
        static Texture2D crTex, crGlow;
        static Color32[] crPx;
        static float crShown;

        /// <summary>Derniere zone du cercle de cruaute, px ecran.</summary>
        internal static Rect CrueltyLast;

        // ===================================================================== ouie audio
        const int EarRate = 44100;
        static Texture2D earTex, fingerTex;                      // oreille + main posee (icone)
        /// <summary>
        /// Eases toward the listening state rather than jumping to it.
        /// </summary>
        static float earShown;                                   // anneau qui avance (0->1) dans le bouton
        static float earBeatPhase;                               // 0..1 : pulse de la main
        internal static bool EarOn, HeartOn;
        static bool earFocus;                                    // marche d'ecoute emise
        static AudioSource heartSrc, gaspSrc;
        static AudioClip heartClip, gaspClip;
        static bool spotLatched;                                 // spotlight pose par l'ecoute
        static float closeRaw, earClose;
        static Texture2D bangTex, repTex;

        static GUIStyle hantSmall;
        static List<Rooms.Foot> mapFeet;
        static List<ExtractionZone.Vol> mapExt;
        static string mapLevel;

        const uint PxNeon = 0xFF5CD2u;
        const uint PxNeonCore = 0xFFD8F6u;

        static GUIStyle smallCentered;

        const int WhisperVoices = 5;
        static AudioSource[] whisperSrc;
        static AudioSource whisperFx;
        static float whisperLevel;

        const int EyeGridH = 26, EyeGridW = 40;
        static bool swarmOn;
        static AudioClip freakClip;
    }
}
