/*
 * Replaces what the game's TruckScreenText shows with a generated rich-text dashboard, and
 * surrounds the screen with a 3D altarpiece built from primitives. LateUpdate is the only entry
 * point and is meant to be called every frame with the CreatureManager. While txt is null it runs
 * Setup, which computes the usable window, creates the overlay text, saves and swaps the
 * background texture, and builds the frame through Dress. After that, each frame keeps the game's
 * text and chat hidden, animates the frame, and rebuilds the text every 0.12 s through Compose and
 * Clean. Restore undoes all of this through ChatOn and Undress when the feature is switched off or
 * the screen instance changes, using the static fields that hold what was saved.
 */
using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Logging;
using Photon.Pun;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace NorteRix
{
    /// <summary>
    /// Le gros écran du camion d'exorcisme. Le jeu y écrit ses missions ; on pose par-dessus un tableau de bord
    /// de la Société de Sanctification : âmes, présence, profanation, équipe, et une ligne d'Exorcizamus
    /// qui défile. L'écran est encadré d'un retable de bois sombre et d'or.
    /// </summary>
    internal static class ExorcistScreen
    {
        /// <summary>
        /// The screen instance the overlay was built on. When LateUpdate sees a different instance,
        /// Restore tears down the old one so that Setup can rebuild on the new one.
        /// </summary>
        static TruckScreenText owner;
        /// <summary>
        /// Overlay text component. Its presence is the "already set up" test in LateUpdate, and
        /// Restore destroys its GameObject and sets it back to null.
        /// </summary>
        static TextMeshProUGUI txt;
        /// <summary>
        /// Background texture and color as they were before the vellum replaced them. hadBg records
        /// that they were captured, so Restore never writes them onto a screen that had no
        /// background.
        /// </summary>
        static Texture origTex;
        static Color origCol;
        static bool hadBg;
        /// <summary>
        /// Not destroyed by Restore: the texture stays until the next Setup destroys it and builds
        /// a new one.
        /// </summary>
        static Texture2D bgTex;                     // velin de la Societe, au ratio de l'ecran
        /// <summary>
        /// Unscaled time at which Compose may run again. The 0.12 s spacing rebuilds the text about
        /// eight times a second instead of every frame.
        /// </summary>
        static float nextT;
        /// <summary>
        /// Start times of the current Latin line and the current note. Compose measures elapsed
        /// time from them to type out the line and to rotate the notes.
        /// </summary>
        static float latinT0, noteT0;
        /// <summary>
        /// Indices into Latin and Notes. Setup seeds them at random and Compose advances them
        /// modulo the array length.
        /// </summary>
        static int latinI, noteI;

        /// <summary>Repere : la fenetre de l'ecran (0..1), en coordonnees normalisees du fond du jeu.</summary>
        static Rect win = new Rect(0f, 0f, 1f, 1f);

        // Le « chat » de l'écran d'origine (sa bande et les barres de chargement des réponses) :
        // superflu ici, on le tait pendant que la Société occupe l'écran.
        static readonly List<Behaviour> chatOff = new List<Behaviour>();
        /// <summary>
        /// Components this code actually switched off. ChatOff records only the ones it found
        /// enabled, so ChatOn re-enables exactly these and leaves alone anything the game had
        /// disabled itself.
        /// </summary>
        static readonly List<Renderer> chatOffR = new List<Renderer>();
        /// <summary>
        /// Candidates gathered by HideChat. ChatOff disables them again on every frame in case they
        /// have been turned back on.
        /// </summary>
        static readonly List<Behaviour> chatCand = new List<Behaviour>();
        static readonly List<Renderer> chatCandR = new List<Renderer>();

        // Couleurs du tableau de bord
        const string Gold = "#E8C27A";
        /// <summary>
        /// Hex colors inserted into TMP color tags. Several strings in Abandoned and Compose write
        /// the same hex values directly as literals.
        /// </summary>
        const string Dim = "#8C7A64";
        const string Red = "#D8402E";
        const string Ink = "#B9A58A";
        const string Amber = "#E39A3B";

        // Le retable autour de l'écran
        static GameObject frame;
        /// <summary>
        /// Light whose intensity FrameTick varies whenever it is set. Undress drops the reference
        /// together with the frame.
        /// </summary>
        static Light glow;
        /// <summary>
        /// Created once by FrameMats with DontSave. Undress does not destroy them, so later Dress
        /// calls reuse them.
        /// </summary>
        static Material flameMat;
        static Material glassRed;
        static Material plaqueMat;

        /// <summary>
        /// Font capability flags. They stay true until Setup probes the font actually in use, and
        /// Clean reads them to decide which characters to replace.
        /// </summary>
        static bool accents = true;
        static bool glyphs = true;

        /// <summary>Écran « à l'abandon » : la mission est désertée. Le bandeau en prend acte.</summary>
        static string Abandoned(CreatureManager m, float t, bool blink, int lvl)
        {
            // Keeps the same header as Compose. The status lines are fixed; only the headline, the
            // gore bar, the disclaimer and the cursor change, driven by blink and the noise
            // flicker.
            StringBuilder b = new StringBuilder(600);
            // Perlin noise sampled along time on a fixed second coordinate gives a smoothly
            // wandering value. Whenever it rises above 0.8, the disclaimer switches to its garbled
            // spelling for a moment.
            bool flicker = Mathf.PerlinNoise(t * 3f, 0.4f) > 0.8f;
            b.Append("<color=#8C7A64><b>SOCIÉTÉ DE SANCTIFICATION</b></color>\n");
            // The {1:000} format pads the mission number to three digits, so level 7 prints as
            // 007.
            b.Append(string.Format("<size=62%><color={0}>UNITÉ MOBILE N°7  ·  ORDRE DE MISSION {1:000}</color></size>\n\n", Dim, lvl));
            // During the off phase of blink the headline is an empty string. The line keeps its
            // place but shows nothing, which makes the title flash.
            b.Append("<color=#D8402E><b>" + (blink ? "MISSION ABANDONNÉE" : "") + "</b></color>\n\n");
            b.Append("<color=#8C7A64>PERSONNEL</color>   <color=#D8402E>ÉVACUÉ</color>\n");
            // The wording of the pyre line depends on Desertion.Collapsed.
            b.Append("<color=#8C7A64>BÛCHER</color>   <color=#D8402E>" + (Desertion.Collapsed ? "DÉTRUIT" : "HORS SERVICE") + "</color>\n");
            b.Append("<color=#8C7A64>EAU BÉNITE</color>   <color=#D8402E>ÉPUISÉE</color>\n");
            b.Append("<color=#8C7A64>SANCTUAIRE</color>   <color=#D8402E>LEVÉ</color>\n");
            // Gore.Level is clamped to 0..1 for both the bar and the percentage, so a level of 0.5
            // shows 6 of 12 cells lit and "50 %".
            b.Append(string.Format("<color={0}>PROFANATION</color>   {1}  <color={2}>{3} %</color>\n\n",
                Dim, Bar(Mathf.Clamp01(Gore.Level), 12, Red), Red, Mathf.RoundToInt(Mathf.Clamp01(Gore.Level) * 100f)));
            b.Append("<color=#B9A58A>" + (flicker ? "L4 S0C1ÉTÉ N3 S4URAIT ÊTRE T3NUE..." : "La Société ne saurait être tenue pour responsable") + "</color>\n");
            b.Append("<color=#B9A58A>des agents restés sur le site.</color>\n\n");
            // The cursor alternates between an underscore and a space, so the line keeps a
            // constant length while it blinks.
            b.Append("<size=62%><color=#8C7A64>Aucune équipe ne sera envoyée." + (blink ? "_" : " ") + "</color></size>");
            return b.ToString();
        }

        // Consignes de la Société, une toutes les neuf secondes
        static readonly string[] Notes =
        {
            "Rappel : toute compassion envers l'entité sera retenue sur salaire.",
            "Les poupées ne ressentent rien. Ne leur répondez pas.",
            "Une poupée déposée à l'extracteur = une âme sanctifiée.",
            "Si la Robe vous appelle par votre prénom, ne répondez pas.",
            "Le sel ne se balaie pas.",
            "La Société décline toute responsabilité en cas de possession.",
            "En cas de doute, priez. En cas de certitude, courez.",
            "Les registres de Soeur Agathe sont la propriété de la Société.",
        };

        /// <summary>
        /// Compose types each line out at 20 characters per second and holds it 4.5 s after the
        /// last character. It then moves to the next line, wrapping back to the first after the
        /// last one.
        /// </summary>
        static readonly string[] Latin =
        {
            "Exorcizamus te, omnis immundus spiritus.",
            "Crux sacra sit mihi lux, non draco sit mihi dux.",
            "Vade retro, Satana. Numquam suade mihi vana.",
            "Sunt mala quae libas. Ipse venena bibas.",
            "Ab insidiis diaboli, libera nos, Domine.",
            "Ecce crucem Domini : fugite, partes adversae.",
            "Requiem aeternam dona eis, Domine.",
        };

        /// <summary>Une police à empattements, choisie parmi toutes les polices du jeu.</summary>
        static TMP_FontAsset PickFont()
        {
            // Looks through every loaded TMP_FontAsset, including ones not used in the scene. A
            // null result means no name matched, and Setup then keeps the game's own font.
            TMP_FontAsset best = null;
            int bestScore = 0;
            TMP_FontAsset[] all = Resources.FindObjectsOfTypeAll<TMP_FontAsset>();
            // Earlier keywords score higher, using 13 minus the keyword's index plus 1: "cinzel"
            // scores 14 and "libre" scores 2. Only the first keyword found in the name counts.
            string[] pref = { "cinzel", "garamond", "blackletter", "gothic", "medieval", "old", "times", "serif", "book", "baskerville", "georgia", "playfair", "libre" };
            foreach (TMP_FontAsset f in all)
            {
                if (!f) continue;
                string n = f.name.ToLowerInvariant();
                // A name containing "sans" or "mono" is rejected even if it also contains a
                // preferred keyword.
                if (n.Contains("sans") || n.Contains("mono")) continue;     // pas de latin de machine pour le culte
                int s = 0;
                for (int i = 0; i < pref.Length; i++) if (n.Contains(pref[i])) { s = pref.Length - i + 1; break; }
                if (s == 0) continue;
                // A font that cannot draw a plain 'A' and 'e' (fallbacks included) is skipped,
                // whatever its name.
                if (!(f.HasCharacter('A', true) && f.HasCharacter('e', true))) continue;
                // The accent bonus can beat a higher-ranked name: a "serif" font with é scores 7 +
                // 3 = 10, which beats a "times" font without é at 8.
                if (f.HasCharacter('é', true)) s += 3;
                // The comparison is strictly greater, so on a tie the font found first stays the
                // choice.
                if (s > bestScore) { bestScore = s; best = f; }
            }
            // liste diagnostic dans le journal
            List<string> keep = new List<string>();
            // Every loaded font name and the final choice are logged, whatever the outcome.
            foreach (TMP_FontAsset f in all) if (f) keep.Add(f.name);
            Plugin.Log.LogInfo("Creature : [Camion] polices du jeu : " + string.Join(", ", keep) + " -> " + (best ? best.name : "police d'origine"));
            return best;
        }

        /// <summary>
        /// Safe to call every frame: Setup runs only while txt is missing, and a failed Setup
        /// leaves txt null so the next frame retries.
        /// </summary>
        internal static void LateUpdate(CreatureManager m)
        {
            TruckScreenText sc = TruckScreenText.instance;
            // The overlay is wanted only when the truck is built, the config entry exists and is
            // on, and both the game's screen and its text mesh exist.
            bool want = ExorcistTruck.Built && Cfg.CamionEcran != null && Cfg.CamionEcran.B
                && sc && sc.textMesh;
            // A screen other than owner is treated as unwanted for the old setup: Restore puts the
            // old screen back, then Setup below builds on the new one in the same frame.
            if (!want || sc != owner) Restore();
            if (!want) return;

            if (!txt) Setup(sc);
            // Setup can fail and call Restore, which leaves txt null; in that case nothing else is
            // touched this frame.
            if (!txt) return;
            // Disabled again on every frame rather than once, so anything that re-enables the
            // game's text is undone before rendering.
            sc.textMesh.enabled = false;                // le jeu continue d'écrire derrière, on n'affiche pas
            FrameTick();
            // ChatOff touches only the chat candidates that are still enabled.
            ChatOff(sc);                                // le chat d'origine : superflu, on le tait

            // On remplace le fond du jeu par notre velin de la Societe.
            if (sc.background)
            {
                // Reapplied on every frame. A white color shows the vellum with no tint from the
                // game's color.
                sc.background.texture = bgTex;
                sc.background.color = Color.white;
            }

            // Uses unscaled time, so the typing, blinking and note rotation keep pace whatever the
            // game's time scale.
            if (Time.unscaledTime >= nextT)
            {
                nextT = Time.unscaledTime + 0.12f;
                txt.text = Compose(m);
            }
        }

        static void Setup(TruckScreenText sc)
        {
            try
            {
                // owner is set first so that, if anything below throws, the catch block's Restore
                // puts back this same screen.
                owner = sc;
                // L'écran réel est le FOND de la TruckScreenText (c'est là que le jeu peint ses missions).
                // On dépose notre cadre dans la surface du fond, dans son repère local.
                RectTransform bg = sc.background ? sc.background.rectTransform : sc.textMesh.rectTransform;

                // Placed on the background's layer, so cameras that draw the screen also draw the
                // overlay.
                GameObject go = new GameObject("CreatureEcranSociete", typeof(RectTransform)) { layer = bg.gameObject.layer };
                RectTransform rt = (RectTransform)go.transform;
                // Cadre = la fenetre de l'écran, CALCULÉE (repère du fond) : sous le chat et ses barres.
                win = Window(sc, bg);
                // Window returns fractions of the background rect, so they serve directly as
                // anchors. Zero offsets then make the overlay fill exactly that fraction of the
                // background.
                rt.SetParent(bg, false);
                rt.anchorMin = win.min;
                rt.anchorMax = win.max;
                rt.pivot = new Vector2(0.5f, 0.5f);
                rt.offsetMin = Vector2.zero;
                rt.offsetMax = Vector2.zero;
                rt.anchoredPosition3D = new Vector3(0f, 0f, -0.02f);   // un poil au-dessus du fond
                rt.localRotation = Quaternion.identity;
                rt.localScale = Vector3.one;
                // As the last sibling, the overlay is drawn after the other children of the
                // background, so it appears on top.
                rt.SetAsLastSibling();

                // Runs before the text component is added, so the new object has no Graphic yet
                // and cannot be collected as a chat candidate.
                HideChat(sc);

                txt = go.AddComponent<TextMeshProUGUI>();
                TMP_FontAsset gothic = PickFont();
                if (gothic) txt.font = gothic;
                else
                {
                    txt.font = sc.textMesh.font;
                    // Keeps the game's material together with its font, so the fallback renders
                    // like the original text.
                    if (sc.textMesh.fontSharedMaterial) txt.fontSharedMaterial = sc.textMesh.fontSharedMaterial;
                }
                // marge intérieure = la respiration entre la bordure et le texte
                float side = Mathf.Min(rt.rect.width, rt.rect.height);
                // Margins are fractions of the window's shorter side: 8.5 % left and right, 8 %
                // top, 7.5 % bottom. A 400-unit side gives margins of 34, 32, 34 and 30.
                txt.margin = new Vector4(0.085f, 0.08f, 0.085f, 0.075f) * side;
                // Not a raycast target, so the overlay never catches UI pointer events meant for
                // the screen.
                txt.raycastTarget = false;
                txt.enabled = true;
                txt.richText = true;
                txt.alignment = TextAlignmentOptions.TopLeft;
                float size = sc.textMesh.fontSize > 1f ? sc.textMesh.fontSize : 36f;
                // On se cale sur le cadre calcule
                float fh = Mathf.Max(0.5f, Mathf.Min(rt.rect.height, rt.rect.width));
                // The size follows the window, not the game's text size. A 400-unit side gives a
                // maximum of 30 and a minimum of 6, and auto-sizing shrinks the text between the
                // two when it does not fit.
                size = fh * 0.075f;
                txt.enableAutoSizing = true;
                txt.fontSizeMax = size;
                txt.fontSizeMin = fh * 0.015f;
                txt.fontSize = size;
                txt.color = new Color(0.93f, 0.89f, 0.81f);
                // ce qui dépasse du cadre est coupé
                txt.overflowMode = TextOverflowModes.Truncate;
                // A very large limit means no character count trims the text; only the rect
                // truncates it.
                txt.maxVisibleCharacters = 99999;

                TMP_FontAsset usedFont = txt.font;
                // Probed on the font actually in use, whether picked or fallback. Clean turns
                // accents and symbols into ASCII only when these checks fail.
                accents = usedFont && usedFont.HasCharacter('é', true) && usedFont.HasCharacter('É', true) && usedFont.HasCharacter('à', true);
                glyphs = usedFont && usedFont.HasCharacter('■', true) && usedFont.HasCharacter('«', true) && usedFont.HasCharacter('·', true);

                if (sc.background)
                {
                    // Captured only when a background exists; Restore relies on hadBg before
                    // writing anything back.
                    hadBg = true;
                    origTex = sc.background.texture;
                    origCol = sc.background.color;
                }
                // Width-to-height ratio of the background, defaulting to 1 when the height is near
                // zero, so BgTex always gets a usable ratio.
                float aspect = bg.rect.height > 0.01f ? bg.rect.width / bg.rect.height : 1f;
                // A texture from an earlier session is destroyed here rather than in Restore.
                if (bgTex) UnityEngine.Object.Destroy(bgTex);
                bgTex = BgTex(aspect, win);

                // The 3D frame is optional: if building it throws, the error is logged and the
                // screen overlay keeps running.
                try { Dress(sc, bg, win); }
                catch (Exception ex) { Plugin.Log.LogWarning("Creature : [Camion] cadre de l'ecran impossible : " + ex); }

                // Restarting both timers and picking random start lines makes each session open on
                // a random prayer and note.
                latinT0 = noteT0 = Time.unscaledTime;
                latinI = UnityEngine.Random.Range(0, Latin.Length);
                noteI = UnityEngine.Random.Range(0, Notes.Length);

                Plugin.Log.LogInfo(string.Format("Creature : [Camion] ecran de la Societe actif (cadre {0:0}x{1:0}, taille {2:0}, police '{3}', accents {4}, symboles {5})",
                    rt.rect.width, rt.rect.height, size, usedFont ? usedFont.name : "?", accents ? "oui" : "non", glyphs ? "oui" : "non"));
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Creature : [Camion] ecran impossible : " + ex.Message);
                // Undoes whatever part of Setup had already run. Restore also sets txt back to
                // null, so LateUpdate tries again on the next frame.
                Restore();
            }
        }

        static void Restore()
        {
            if (owner)
            {
                if (owner.textMesh) owner.textMesh.enabled = true;
                // The texture and color go back only if Setup captured them for this screen.
                if (hadBg && owner.background)
                {
                    owner.background.texture = origTex;
                    owner.background.color = origCol;
                }
            }
            // The chat widgets and the truck housing are restored even when owner is already gone,
            // since these steps do not depend on it.
            ChatOn();
            Undress();
            // Destroying the overlay GameObject also removes its text component.
            if (txt) UnityEngine.Object.Destroy(txt.gameObject);
            txt = null;
            owner = null;
            hadBg = false;
        }

        static string Compose(CreatureManager m)
        {
            float now = Time.unscaledTime;
            // True for the first 0.6 s of each second. Every flashing element shares this value,
            // so they all pulse together.
            bool blink = Mathf.Repeat(now, 1f) < 0.6f;
            StringBuilder b = new StringBuilder(900);

            // The current mission is levelsCompleted + 1; with no RunManager the header shows 001.
            int lvl = RunManager.instance ? RunManager.instance.levelsCompleted + 1 : 1;
            // Desertion declaree : plus une ligne de mission au camion mais un constat
            if (Desertion.Deserted)
            {
                // Desertion replaces the whole panel. The result still goes through Clean, so it
                // degrades the same way when glyphs are missing.
                return Clean(Abandoned(m, now, blink, lvl));
            }
            b.Append("<color=#E8C27A><b>SOCIÉTÉ DE SANCTIFICATION</b></color>\n");
            b.Append(string.Format("<size=62%><color={0}>UNITÉ MOBILE N°7  ·  ORDRE DE MISSION {1:000}  ·  SITE : ORPHELINAT DE SAINTE-ODILE</color></size>\n\n", Dim, lvl));

            // Âmes
            if (m.Goal > 0)
            {
                // Delivered is clamped into 0..Goal, so over-delivery shows a full bar rather than
                // something like 5 / 4. The Goal > 0 test above keeps the bar's division from
                // being by zero.
                int k = Mathf.Clamp(m.Delivered, 0, m.Goal);
                b.Append(string.Format("<color={0}>ÂMES SANCTIFIÉES</color>   <b>{1} / {2}</b>   {3}\n",
                    Dim, k, m.Goal, Bar((float)k / m.Goal, 12, Gold)));
            }

            // Présence
            string pres; string presCol;
            // The checks run in priority order, so a creature that is listening and sprinting at
            // once shows the listening warning. That warning goes blank during the off phase of
            // blink.
            if (!m.MonsterPresent) { pres = "EN APPROCHE"; presCol = Dim; }
            else if (m.FocusActive) { pres = blink ? "ELLE ÉCOUTE  -  NE BOUGEZ PLUS" : ""; presCol = Red; }
            else if (m.ScreamActive) { pres = "ELLE HURLE"; presCol = Red; }
            else if (m.CreatureSprinting) { pres = "ELLE COURT"; presCol = Amber; }
            else if (m.CreatureInvisible) { pres = "SIGNAL PERDU"; presCol = Dim; }
            else { pres = "DANS LA MAISON"; presCol = Amber; }
            b.Append("<color=#8C7A64>PRÉSENCE</color>   <color=" + presCol + "><b>" + pres + "</b></color>\n");

            // Ruban de cardio-monitor fonction de la proximité
            b.Append("<color=#D8402E><mspace=0.55em>" + Ekg(m, now) + "</mspace></color>\n");

            // Profanation (jauge, couleur evolutive)
            if (Gore.Enabled)
            {
                // Color thresholds for the gauge: 0.55 shows amber and "55 %", 0.7 and above shows
                // red, and below 0.4 shows gold.
                float g = Mathf.Clamp01(Gore.Level);
                string gcol = g >= 0.7f ? Red : g >= 0.4f ? Amber : Gold;
                b.Append(string.Format("<color={0}>PROFANATION</color>   {1}  <color={2}>{3} %</color>\n",
                    Dim, Bar(g, 12, gcol), gcol, Mathf.RoundToInt(g * 100f)));
                // The wall-eyes warning needs that feature enabled, the gore level at or above its
                // configured threshold, and the on phase of blink, so it flashes.
                if (WallEyes.Enabled && g >= Cfg.YeuxMursSeuil.V && blink)
                    b.Append("<color=#D8402E><b>LES MURS REGARDENT. NE LES FIXEZ PAS.</b></color>\n");
            }

            // Écho de l'équipe (qui est à terre, qui tient)
            b.Append("\n<color=#8C7A64>ÉQUIPE</color>\n");
            // Counts the team rows written. The pre-increment test stops the loop once six players
            // are listed.
            int rows = 0;
            if (GameDirector.instance)
            {
                foreach (PlayerAvatar p in GameDirector.instance.PlayerList)
                {
                    if (!p) continue;
                    // The player whose actor number matches the creature's actor is left out of
                    // the team list.
                    if (Net.ActorOf(p) == m.CreatureActor) continue;        // pas la créature
                    if (++rows > 6) break;
                    string name = p.playerName ?? "?";
                    // Names are cut to 16 characters, and the dot leader is 20 minus the name's
                    // length but never fewer than 2 dots. A 4-character name gets 16 dots.
                    if (name.Length > 16) name = name.Substring(0, 16);
                    bool down = p.isDisabled;
                    // Player-chosen names pass through Escape, so they cannot open rich-text tags.
                    b.Append("  " + Escape(name) + "<color=#8C7A64>" + new string('.', Mathf.Max(2, 20 - name.Length)) + "</color>" +
                        (down ? "<color=#D8402E>À TERRE</color>" : "<color=#E8C27A>EN SERVICE</color>") + "\n");
                }
            }

            // Exorcizamus, qui défile
            string line = Latin[latinI];
            // Seconds since this line started. chars grows by 20 per second until it reaches the
            // full length.
            float k2 = now - latinT0;
            int chars = Mathf.Min(line.Length, (int)(k2 * 20f));
            // A 40-character line is fully typed after 2 s and switches at 6.5 s. The switch only
            // shows on the next Compose, because this call keeps using the line it already read.
            if (k2 > line.Length / 20f + 4.5f) { latinI = (latinI + 1) % Latin.Length; latinT0 = now; }
            // While the line is still typing, the underscore follows the text; once it is
            // complete, the underscore blinks.
            b.Append("\n<i><color=#B9A58A>« " + line.Substring(0, chars) + (chars < line.Length || blink ? "_" : " ") + " »</color></i>\n");

            // Un conseil toutes les neuf secondes
            if (now - noteT0 > 9f) { noteI = (noteI + 1) % Notes.Length; noteT0 = now; }
            // The note index moves on once more than 9 s have passed since noteT0, then the timer
            // restarts.
            b.Append("<size=62%><color=#8C7A64>" + Notes[noteI] + "</color></size>");

            return Clean(b.ToString());
        }

        static string Bar(float k, int n, string col)
        {
            // Number of lit cells: k = 0.5 with n = 12 gives 6 lit and 6 dark. Values above 1 are
            // clamped to n, so the bar never has more than n cells.
            int f = Mathf.Clamp(Mathf.RoundToInt(k * n), 0, n);
            // Dark cells use a fixed brown, so the gauge always shows n squares whatever its
            // value.
            return "<color=" + col + ">" + new string('■', f) + "</color><color=#3A3028>" + new string('■', n - f) + "</color>";
        }

        /// <summary>Ruban ECG. Rapide quand elle s'approche.</summary>
        static string Ekg(CreatureManager m, float t)
        {
            float near = 0f;
            if (m.MonsterPresent && ExorcistTruck.Truck)
            {
                float d = Vector3.Distance(m.Monster.transform.position,
                    ExorcistTruck.Truck.TransformPoint(new Vector3(-17f, 1f, 0f)));      // à la maison
                // near is 1 within 8 units of the point, 0 at 48 units or more, and 0.5 at 28
                // units.
                near = Mathf.Clamp01(1f - (d - 8f) / 40f);
            }
            // With no creature present, the strip is a flat line of 34 underscores.
            if (!m.MonsterPresent) return new string('_', 34);
            // The rate runs linearly from 48 to 150 beats per minute: near = 0.5 gives 99 bpm, a
            // beat period of about 0.61 s.
            float speed = Mathf.Lerp(48f, 150f, near);          // battements par minute
            char[] c = new char[34];
            float period = 60f / speed;                         // durée d'un battement
            for (int i = 0; i < 34; i++)
            {
                // Each character samples 0.045 s earlier than its right neighbor. The 34
                // characters therefore cover about 1.5 s of trace, with the newest sample on the
                // right.
                float u = (t - (33 - i) * 0.045f);              // le tracé défile
                float ph = Mathf.Repeat(u, period) / period;
                // The first 4 % of each beat draws '/', the next 4 % '\', the next 3 % '/', and
                // the rest '_'. At 99 bpm the spike lasts about 0.067 s, one or two cells wide.
                c[i] = ph < 0.04f ? '/' : ph < 0.08f ? '\\' : ph < 0.11f ? '/' : '_';
            }
            return new string(c);
        }

        static string Escape(string s)
        {
            // TMP ne sait pas écrire un '<' litéral sans le prendre pour une balise
            return s.Replace("<", "(").Replace(">", ")");
        }

        /// <summary>Les caractères que la police ne connait pas finissent en carré vide. On les remplace par
        /// leur forme ASCII. Les accents ne sont retires que si la police ne les porte pas.</summary>
        static string Clean(string s)
        {
            // Without symbol glyphs: squares become bars so Bar still reads as a gauge, guillemets
            // become straight quotes, middle dots become hyphens, and the degree sign becomes 'o',
            // so "N°7" reads "No7".
            if (!glyphs) s = s.Replace('■', '|').Replace("«", "\"").Replace("»", "\"").Replace('·', '-').Replace("°", "o");
            // When the font has its accents, the text is returned at this point.
            if (accents) return s;
            // FormD splits each accented letter into a base letter and a combining mark: 'É'
            // becomes 'E' plus U+0301, and the category test below drops the mark.
            string d = s.Normalize(NormalizationForm.FormD);
            StringBuilder sb = new StringBuilder(d.Length);
            foreach (char ch in d)
                if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(ch) != System.Globalization.UnicodeCategory.NonSpacingMark)
                    sb.Append(ch);
            // Recomposes whatever sequences remain into their composed form.
            return sb.ToString().Normalize(NormalizationForm.FormC);
        }

        /// <summary>Le rectangle du transform dans le repère NORMALISÉ (0..1) du fond de l'écran du camion : 0,0 coin bas-gauche, 1,1 haut-droite.</summary>
        static Rect Norm(RectTransform bg, RectTransform x)
        {
            // Each world corner of x is brought into bg's local space, then scaled by bg's rect so
            // that its left and bottom edges map to 0 and its right and top edges to 1.
            Vector3[] c = new Vector3[4];
            x.GetWorldCorners(c);
            Rect r = bg.rect;
            // Because the search starts from 1 and 0, the resulting minimum never exceeds 1 and
            // the maximum never falls below 0.
            float mnx = 1f, mny = 1f, mxx = 0f, mxy = 0f;
            foreach (Vector3 p in c)
            {
                Vector3 q = bg.InverseTransformPoint(p);
                float nx = (q.x - r.x) / r.width, ny = (q.y - r.y) / r.height;
                mnx = Mathf.Min(mnx, nx); mny = Mathf.Min(mny, ny);
                mxx = Mathf.Max(mxx, nx); mxy = Mathf.Max(mxy, ny);
            }
            return Rect.MinMaxRect(mnx, mny, mxx, mxy);
        }

        /// <summary>
        /// Le repère de l'écran : le TextMesh du jeu marque l'EMPLACEMENT du texte ; le chat et ses barres,
        /// s'ils sont plus bas, en sont exclus.
        /// </summary>
        static Rect Window(TruckScreenText sc, RectTransform bg)
        {
            // The full background is the default, kept if anything throws or the computed window
            // is too small.
            Rect win = new Rect(0f, 0f, 1f, 1f);
            try
            {
                Rect a = Norm(bg, sc.textMesh.rectTransform);
                // The text rect counts only if it spans more than 20 % of the width and 15 % of
                // the height. It is then padded by 0.02 on every side.
                if (a.width > 0.2f && a.height > 0.15f)
                    win = Rect.MinMaxRect(a.xMin - 0.02f, a.yMin - 0.02f, a.xMax + 0.02f, a.yMax + 0.02f);
                string dbg = string.Format("texte {0}", a);
                // The chat cuts the window only when its center lies below the window's center.
                // Example: window 0.28..0.92 with chat 0.05..0.35 moves yMin up to 0.37.
                if (sc.chatMessage)
                {
                    Rect r = Norm(bg, sc.chatMessage.rectTransform);
                    dbg += string.Format(", chat {0}", r);
                    // le chat ou la barre de reponses : on les exclut du cadre
                    if (r.center.y < win.center.y) win.yMin = Mathf.Max(win.yMin, r.yMax + 0.02f);
                }
                // Each bar gets the same test. A missing bar, or one that is not a RectTransform,
                // is skipped.
                foreach (Transform t in new Transform[] { sc.chatMessageLoadingBar, sc.chatMessageResultBar })
                {
                    RectTransform rt = t as RectTransform;
                    if (rt == null) continue;
                    Rect r = Norm(bg, rt);
                    dbg += string.Format(", barre {0}", r);
                    if (r.center.y < win.center.y) win.yMin = Mathf.Max(win.yMin, r.yMax + 0.02f);
                }
                // Clamped into 0..1, because the padding can push edges beyond the background.
                win = Rect.MinMaxRect(Mathf.Clamp01(win.xMin), Mathf.Clamp01(win.yMin), Mathf.Clamp01(win.xMax), Mathf.Clamp01(win.yMax));
                // If the chat cut leaves less than 25 % of the width or 20 % of the height, the
                // full background is used instead.
                if (win.width < 0.25f || win.height < 0.2f) win = new Rect(0f, 0f, 1f, 1f);
                Plugin.Log.LogInfo(string.Format("Creature : [Camion] ecran : {0} -> fenetre {1}", dbg, win));
            }
            catch (Exception ex) { Plugin.Log.LogWarning("Creature : [Camion] fenetre de l'ecran : " + ex.Message); }
            return win;
        }

        /// <summary>
        /// Relève les composants qui affichent le « chat » de l'écran d'origine (graphismes du canevas, barres,
        /// lumière de la barre de réponses). On n'en coupe que l'AFFICHAGE (ChatOff), sans rien détruire.
        /// </summary>
        static void HideChat(TruckScreenText sc)
        {
            // ChatOn runs first: it restores anything left from an earlier session and empties all
            // four lists.
            ChatOn();
            chatCand.Clear();
            chatCandR.Clear();
            // The search starts from the background's canvas, else the text mesh's canvas, else
            // the screen's own transform.
            Canvas cv = sc.background ? sc.background.canvas : sc.textMesh.canvas;
            Transform root = cv ? cv.transform : sc.transform;
            // Inactive children are included. Every Graphic on that canvas other than the
            // background, the game's text and the overlay counts as chat, so all of them are
            // hidden.
            foreach (Graphic g in root.GetComponentsInChildren<Graphic>(true))
            {
                if (g && g != sc.background && g != sc.textMesh && g != txt)
                    chatCand.Add(g);
            }
            foreach (Transform t in new Transform[] { sc.chatMessageLoadingBar, sc.chatMessageResultBar })
            {
                if (!t) continue;
                // Renderers under the two bars are collected separately, since the Graphic search
                // above does not cover them.
                foreach (Renderer r in t.GetComponentsInChildren<Renderer>(true)) chatCandR.Add(r);
            }
            // The result-bar light is a Behaviour, so it goes in the same list and is toggled
            // through enabled like the rest.
            if (sc.chatMessageResultBarLight) chatCand.Add(sc.chatMessageResultBarLight);
            Plugin.Log.LogInfo(string.Format("Creature : [Camion] bande du chat masquee ({0} element(s), {1} rendu(s))", chatCand.Count, chatCandR.Count));
        }

        static void ChatOff(TruckScreenText sc)
        {
            // Only components that are enabled now are switched off and recorded. Contains keeps a
            // single entry each, even when one is re-enabled and disabled again many times.
            foreach (Behaviour b in chatCand)
            {
                if (b && b.enabled)
                {
                    b.enabled = false;
                    if (!chatOff.Contains(b)) chatOff.Add(b);
                }
            }
            foreach (Renderer r in chatCandR)
            {
                if (r && r.enabled)
                {
                    r.enabled = false;
                    if (!chatOffR.Contains(r)) chatOffR.Add(r);
                }
            }
        }

        static void ChatOn()
        {
            // Re-enables only what was recorded; entries whose objects were destroyed fail the
            // Unity null test and are skipped.
            foreach (Behaviour b in chatOff) if (b) b.enabled = true;
            foreach (Renderer r in chatOffR) if (r) r.enabled = true;
            chatOff.Clear();
            chatOffR.Clear();
            chatCand.Clear();
            chatCandR.Clear();
        }

        /// <summary>
        /// Habille l'écran en retable : boîtier du camion repeint en bois sombre (vitres masquées), cadre de bois
        /// et d'or, tympan cintré avec rosace et croix si la place le permet, pilastres et socle.
        /// </summary>
        static void Dress(TruckScreenText sc, RectTransform bg, Rect wn)
        {
            // Undress runs first, so a repeated call restores the housing and removes the old
            // frame before building. Without it, housing would record wood as the original
            // materials.
            Undress();
            ChapelArt.Ensure();
            Material wood = ChapelArt.DarkWood, gold = ChapelArt.Gold, iron = ChapelArt.Iron;
            // If the wood or gold material is missing, nothing is built and the housing is left as
            // it is.
            if (!wood || !gold) return;
            FrameMats();

            // On remonte jusqu'au camion qui porte l'écran.
            Transform truck = sc.transform;
            // Walks up the parents to the first whose name starts with "Screen Truck". If none
            // matches, only the screen's own subtree is repainted.
            for (Transform t = sc.transform; t; t = t.parent)
                if (t.name.StartsWith("Screen Truck")) { truck = t; break; }
            foreach (MeshRenderer r in truck.GetComponentsInChildren<MeshRenderer>(true))
            {
                if (!r) continue;
                Material[] mats = r.sharedMaterials;
                bool gd = false;
                // Render queue 2450 and above covers Unity's alpha-tested and transparent queues.
                // Any such material slot marks the whole renderer as glass, which is hidden
                // instead of painted.
                foreach (Material mt in mats) if (mt && mt.renderQueue >= 2450) gd = true;
                if (gd)
                {
                    // Les vitres (file transparente) sont masquees
                    if (r.enabled) { r.enabled = false; housingOff.Add(r); }
                    continue;
                }
                // Le reste du boîtier prend le bois sombre
                housing[r] = mats;
                // Every material slot gets wood, while housing keeps the original array for
                // Undress.
                Material[] paint = new Material[mats.Length];
                for (int k = 0; k < paint.Length; k++) paint[k] = wood;
                r.sharedMaterials = paint;
            }

            Rect R = bg.rect;
            // Cn turns normalized window coordinates into world positions on the background's
            // plane.
            Vector3 Cn(float x, float y) { return bg.TransformPoint(new Vector3(R.x + x * R.width, R.y + y * R.height, 0f)); }

            // Le cadre suit le repère que le jeu réserve au texte (Window).
            Vector3[] corners = { Cn(wn.xMin, wn.yMin), Cn(wn.xMin, wn.yMax), Cn(wn.xMax, wn.yMax), Cn(wn.xMax, wn.yMin) };
            // The corners are bottom-left, top-left, top-right and bottom-right. wx and wy are the
            // window's bottom and left edges, and their lengths give its size in world units.
            Vector3 centre = (corners[0] + corners[2]) * 0.5f;
            Vector3 wx = corners[3] - corners[0];
            Vector3 wy = corners[1] - corners[0];
            float w = wx.magnitude, h = wy.magnitude;
            // No frame is built if the window is under 5 cm in either direction.
            if (w < 0.05f || h < 0.05f) return;

            Vector3 n = -bg.forward;                    // face du fond → vers le siège
            frame = new GameObject("CreatureRetableEcran");
            // With wy as the up vector, local x runs along the window's width, local y along its
            // height, and local z along n. Every local position below is expressed in this frame.
            frame.transform.SetPositionAndRotation(centre, Quaternion.LookRotation(n, wy.normalized));
            Transform ft = frame.transform;
            // suit le camion
            if (ExorcistTruck.Truck) ft.SetParent(ExorcistTruck.Truck, true);
            ft.localScale = Vector3.one;

            float hw = w * 0.5f, hh = h * 0.5f;
            // Rails are 7.5 cm wide and 5.5 cm deep. Z offsets are fractions of depth that stack
            // the layers: wood rails at 35 %, gold lines between 60 % and 95 %.
            const float bar = 0.075f, depth = 0.055f;

            // CADRE : deux longerons (haut / bas), deux montants
            P(ft, new Vector3(0f, hh + bar * 0.5f, depth * 0.35f), new Vector3(w + 2f * bar, bar, depth), wood);
            P(ft, new Vector3(0f, -hh - bar * 0.5f, depth * 0.35f), new Vector3(w + 2f * bar, bar, depth), wood);
            P(ft, new Vector3(hw + bar * 0.5f, 0f, depth * 0.35f), new Vector3(bar, h, depth), wood);
            P(ft, new Vector3(-hw - bar * 0.5f, 0f, depth * 0.35f), new Vector3(bar, h, depth), wood);

            // Liseré d'or au ras de l'écran
            P(ft, new Vector3(0f, hh + 0.008f, depth * 0.75f), new Vector3(w + 0.032f, 0.016f, 0.016f), gold);
            P(ft, new Vector3(0f, -hh - 0.008f, depth * 0.75f), new Vector3(w + 0.032f, 0.016f, 0.016f), gold);
            P(ft, new Vector3(hw + 0.008f, 0f, depth * 0.75f), new Vector3(0.016f, h, 0.016f), gold);
            P(ft, new Vector3(-hw - 0.008f, 0f, depth * 0.75f), new Vector3(0.016f, h, 0.016f), gold);

            // Filet d'or extérieur
            float ow = hw + bar, oh = hh + bar;
            // A thin gold fillet runs along the outer edge of the rails, at ow and oh.
            P(ft, new Vector3(0f, oh, depth * 0.6f), new Vector3(ow * 2f + 0.012f, 0.012f, 0.012f), gold);
            P(ft, new Vector3(0f, -oh, depth * 0.6f), new Vector3(ow * 2f + 0.012f, 0.012f, 0.012f), gold);
            P(ft, new Vector3(ow, 0f, depth * 0.6f), new Vector3(0.012f, oh * 2f, 0.012f), gold);
            P(ft, new Vector3(-ow, 0f, depth * 0.6f), new Vector3(0.012f, oh * 2f, 0.012f), gold);

            // Rosettes des coins : losange d'or et bouton de bois
            foreach (float sx in new float[] { -1f, 1f })
                foreach (float sy in new float[] { -1f, 1f })
                {
                    // A 45-degree turn about z makes each square a diamond, and a small wooden
                    // sphere sits just in front of it.
                    P(ft, new Vector3(sx * (hw + bar * 0.5f), sy * (hh + bar * 0.5f), depth * 0.85f), new Vector3(0.05f, 0.05f, 0.02f), gold, new Vector3(0f, 0f, 45f));
                    P(ft, new Vector3(sx * (hw + bar * 0.5f), sy * (hh + bar * 0.5f), depth * 0.95f), Vector3.one * 0.026f, wood, default, PrimitiveType.Sphere);
                }

            // Place libre au-dessus du cadre : le tympan s'y ajuste
            float room = 0.5f;
            // Casts a 2 m ray along the window's up direction from 2 cm above the frame, on all
            // layers and ignoring triggers. room is the distance to the hit, or 0.5 m if nothing
            // is hit.
            if (Physics.Raycast(ft.TransformPoint(new Vector3(0f, oh + 0.02f, 0f)), wy.normalized, out RaycastHit hit, 2f, -1, QueryTriggerInteraction.Ignore))
                room = hit.distance;
            // Arch height is the smaller of a third of the width and room minus 0.2 m, clamped to
            // 0..0.6. A 1.2 m wide window with 0.5 m of room gives 0.3 m.
            float arch = Mathf.Clamp(Mathf.Min(w * 0.34f, room - 0.2f), 0f, 0.6f);
            float pil = 0.07f;
            // Pilaster centers sit 1 cm outside the outer fillet.
            float px = ow + pil * 0.5f + 0.01f;

            // An arch of 8 cm or less, for example when room is under 0.28 m, skips the tympanum,
            // rosette and cross.
            if (arch > 0.08f)
            {
                // The arch's half-width reaches the pilasters' outer faces, so the tympanum spans
                // the whole front.
                float aw = px + pil * 0.5f;
                Mesh mesh = Tympanum(aw, arch, 28);
                GameObject ty = new GameObject("CreatureRetableTympan");
                ty.transform.SetParent(ft, false);
                ty.transform.localPosition = new Vector3(0f, oh, depth * 0.1f);
                ty.AddComponent<MeshFilter>().sharedMesh = mesh;
                MeshRenderer tr = ty.AddComponent<MeshRenderer>();
                tr.sharedMaterial = wood;
                tr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;

                // Moulures : bande de bois et filet d'or
                ArchBand(ft, new Vector3(0f, oh, depth * 0.45f), aw, arch, 0.055f, depth * 0.9f, wood, 0f);
                ArchBand(ft, new Vector3(0f, oh, depth * 0.85f), aw - 0.05f, arch - 0.04f, 0.014f, 0.016f, gold, 0f);

                // Perles d'or le long de l'arc
                for (int i = 1; i < 6; i++)
                {
                    // Five beads are placed at each sixth of the span, leaving the two ends bare,
                    // 3 cm above the curve.
                    float k = i / 6f;
                    float ax = -aw + k * 2f * aw;
                    float ay = ArchY(ax, aw, arch);
                    P(ft, new Vector3(ax, oh + ay + 0.03f, depth * 0.5f), Vector3.one * 0.028f, gold, default, PrimitiveType.Sphere);
                }

                // Rosace : disque d'or, quatre pétales de verre rouge, bouton d'or
                float rs = Mathf.Min(arch * 0.22f, 0.09f);
                // The rosette sits 42 % of the way up the arch. For a 0.3 m arch, rs = 0.066 m and
                // the gold disk is 0.165 m across.
                Vector3 rc = new Vector3(0f, oh + arch * 0.42f, depth * 0.55f);
                Disk(ft, rc + new Vector3(0f, 0f, -0.004f), rs * 2.5f, gold);
                for (int i = 0; i < 4; i++)
                {
                    float a = i * Mathf.PI * 0.5f;
                    // Four red disks are offset by 0.55 rs toward right, up, left and down; they
                    // overlap into petals. The gold disks lie 4 mm behind and in front of them.
                    Disk(ft, rc + new Vector3(Mathf.Cos(a), Mathf.Sin(a), 0f) * rs * 0.55f, rs * 1.15f, glassRed);
                }
                Disk(ft, rc + new Vector3(0f, 0f, 0.004f), rs * 0.5f, gold);

                // Croix au sommet
                Vector3 cb = new Vector3(0f, oh + arch + 0.04f, depth * 0.45f);
                // Cross height is the room left above the arch minus 8 cm, clamped to 6–20 cm. A
                // room of 0.5 m with a 0.3 m arch gives 0.12 m.
                float ch = Mathf.Clamp(room - arch - 0.08f, 0.06f, 0.2f);
                P(ft, cb + new Vector3(0f, ch * 0.5f, 0f), new Vector3(0.022f, ch, 0.022f), gold);
                // The crossbar sits at 68 % of the upright's height and is 62 % as wide as that
                // height.
                P(ft, cb + new Vector3(0f, ch * 0.68f, 0f), new Vector3(ch * 0.62f, 0.022f, 0.022f), gold);
            }

            // Pilastres de part et d'autre, avec chapiteau, pinacle et boule
            float yb = -oh, yt = oh;
            // span is the full width across the pilasters' outer faces; the plinth uses it.
            float span = px * 2f + pil;
            foreach (float side in new float[] { -1f, 1f })
            {
                float cx = side * px;
                // Each shaft runs from the bottom of the frame to its top; the gold strip in front
                // of it is 10 cm shorter.
                P(ft, new Vector3(cx, (yb + yt) * 0.5f, depth * 0.4f), new Vector3(pil, yt - yb, depth * 1.1f), wood);
                P(ft, new Vector3(cx, (yb + yt) * 0.5f, depth), new Vector3(0.014f, yt - yb - 0.1f, 0.012f), gold);
                P(ft, new Vector3(cx, yt + 0.018f, depth * 0.45f), new Vector3(pil + 0.03f, 0.036f, depth * 1.3f), gold);
                // A 45-degree turn about y shows the pinnacle block corner-first from the front.
                P(ft, new Vector3(cx, yt + 0.07f, depth * 0.45f), new Vector3(0.045f, 0.07f, 0.045f), wood, new Vector3(0f, 45f, 0f));
                P(ft, new Vector3(cx, yt + 0.13f, depth * 0.45f), Vector3.one * 0.034f, gold, default, PrimitiveType.Sphere);
            }

            // Socle et ses deux filets d'or
            P(ft, new Vector3(0f, yb - 0.022f, depth * 0.45f), new Vector3(span + 0.03f, 0.044f, depth * 1.3f), wood);
            P(ft, new Vector3(0f, yb + 0.002f, depth * 1.12f), new Vector3(span + 0.03f, 0.01f, 0.01f), gold);
            P(ft, new Vector3(0f, yb - 0.044f, depth * 1.12f), new Vector3(span + 0.03f, 0.008f, 0.008f), gold);

            // The flames list is emptied here. FrameTick animates whatever transforms the list
            // holds.
            flames.Clear();
            Plugin.Log.LogInfo(string.Format("Creature : [Camion] ecran habille en retable ({0:0.00} x {1:0.00} m, arc {2:0.00} m, {3} piece(s) du boitier repeintes, {4} vitre(s) masquee(s))",
                w, h, arch, housing.Count, housingOff.Count));
        }

        static readonly List<Transform> flames = new List<Transform>();

        static void FrameTick()
        {
            if (!frame) return;
            // Scaled time, unlike the text timing, so this flicker stops when the game's time
            // scale is zero.
            float t = Time.time;
            for (int i = 0; i < flames.Count; i++)
            {
                Transform f = flames[i];
                if (!f) continue;
                // scintillement : hauteur + oscillation de l'enveloppe (sinus multiple, non périodique)
                float k = 1f + 0.18f * Mathf.Sin(t * 13f + i * 2.1f) + 0.1f * Mathf.Sin(t * 29f + i);
                f.localScale = new Vector3(0.016f, 0.034f * k, 0.016f);
                f.localRotation = Quaternion.Euler(
                    Mathf.Sin(t * 7f + i) * 6f,
                    0f,
                    Mathf.Sin(t * 5.3f + i * 3f) * 7f);
            }
            // The light's intensity varies between about 0.71 and 1.09 around 0.9.
            if (glow) glow.intensity = 0.9f + 0.12f * Mathf.Sin(t * 11f) + 0.07f * Mathf.Sin(t * 23f);
        }

        /// <summary>Pièces du boîtier repeintes, avec leurs matériaux d'origine.</summary>
        static readonly Dictionary<Renderer, Material[]> housing = new Dictionary<Renderer, Material[]>();
        static readonly List<Renderer> housingOff = new List<Renderer>();   // vitres masquées

        static void Undress()
        {
            // Puts back the original material arrays; renderers destroyed in the meantime are
            // skipped.
            foreach (var kv in housing) if (kv.Key) kv.Key.sharedMaterials = kv.Value;
            foreach (Renderer r in housingOff) if (r) r.enabled = true;
            housing.Clear();
            housingOff.Clear();
            flames.Clear();
            // Destroying the frame removes every piece parented to it, the tympanum included.
            if (frame) UnityEngine.Object.Destroy(frame);
            frame = null;
            glow = null;
        }

        static GameObject P(Transform parent, Vector3 lp, Vector3 size, Material m, Vector3 euler = default, PrimitiveType type = PrimitiveType.Cube)
        {
            // The primitive's collider is destroyed, so the decoration adds no collision. Destroy
            // takes effect at the end of the frame.
            GameObject g = GameObject.CreatePrimitive(type);
            Collider co = g.GetComponent<Collider>();
            if (co) UnityEngine.Object.Destroy(co);
            g.name = "CreatureRetablePiece";
            g.transform.SetParent(parent, false);
            g.transform.localPosition = lp;
            g.transform.localRotation = Quaternion.Euler(euler);
            // Unity's cube is 1 unit per side and its sphere 1 unit across, so size is the piece's
            // real extent.
            g.transform.localScale = size;
            Renderer r = g.GetComponent<Renderer>();
            r.sharedMaterial = m;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            return g;
        }

        /// <summary>Disque plat (cylindre aplati) : rosace, médaillon.</summary>
        static void Disk(Transform parent, Vector3 lp, float d, Material m)
        {
            // Unity's cylinder is 1 unit across and 2 tall, so d is the diameter and the disk is 8
            // mm thick. A 90-degree turn about x points its axis along local z, facing outward.
            P(parent, lp, new Vector3(d, 0.004f, d), m, new Vector3(90f, 0f, 0f), PrimitiveType.Cylinder);
        }

        /// <summary>Ordonnée de l'arc (x = 0 à la clé) : hauteur ah, demi-largeur aw.</summary>
        static float ArchY(float x, float aw, float ah)
        {
            // Gives ah at x = 0, 0 at ±aw, and about 0.707 ah halfway out. The |x| inside the
            // square root gives a pointed key rather than a rounded top.
            return ah * Mathf.Sqrt(Mathf.Max(0f, 1f - Mathf.Abs(x) / aw));
        }

        /// <summary>
        /// Tympan (fronton cintré) en maillage plat, à double face.
        /// </summary>
        static Mesh Tympanum(float aw, float ah, int n)
        {
            // Each face is a triangle fan from a hub at the base center to n + 1 points along the
            // arch. With n = 28 that makes 30 vertices and 28 triangles per face, 60 and 56 in
            // all.
            List<Vector3> v = new List<Vector3>();
            List<Vector3> nm = new List<Vector3>();
            List<int> idx = new List<int>();
            List<Vector2> uv = new List<Vector2>();
            for (int side = 0; side < 2; side++)
            {
                int b0 = v.Count;
                // The back face sits 1 cm behind the front one, with normals flipped.
                float z = side == 0 ? 0f : -0.01f;
                Vector3 nrm = side == 0 ? Vector3.forward : Vector3.back;
                // This hub vertex is shared by every triangle on its face.
                v.Add(new Vector3(0f, 0f, z));
                nm.Add(nrm);
                uv.Add(new Vector2(0.5f, 0f));
                for (int i = 0; i <= n; i++)
                {
                    float x = -aw + 2f * aw * i / n;
                    v.Add(new Vector3(x, ArchY(x, aw, ah), z));
                    nm.Add(nrm);
                    // u follows the position across the arch and v the height as a fraction of ah.
                    // The 0.01 floor prevents division by zero for a flat arch.
                    uv.Add(new Vector2((float)i / n, ArchY(x, aw, ah) / Mathf.Max(0.01f, ah)));
                }
                for (int i = 0; i < n; i++)
                {
                    if (side == 0)
                    {
                        // Front and back triangles wind in opposite directions, so each face is
                        // visible from its own side.
                        idx.Add(b0);
                        idx.Add(b0 + 2 + i);
                        idx.Add(b0 + 1 + i);
                    }
                    else
                    {
                        idx.Add(b0);
                        idx.Add(b0 + 1 + i);
                        idx.Add(b0 + 2 + i);
                    }
                }
            }
            Mesh mesh = new Mesh { name = "CreatureTympan" };
            mesh.SetVertices(v);
            mesh.SetNormals(nm);
            mesh.SetUVs(0, uv);
            mesh.SetTriangles(idx, 0);
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>
        /// Bande épaisse qui épouse un arc : des tronçons tangents à l'arc.
        /// Servent aux moulures du tympan.
        /// </summary>
        static void ArchBand(Transform parent, Vector3 o, float aw, float ah, float w, float d,
            Material m, float z)
        {
            Vector3 prev = new Vector3(-aw, 0f, 0f);
            for (int i = 1; i <= 14; i++)
            {
                // Fourteen chords run from -aw to aw. The start point (-aw, 0) matches ArchY at
                // -aw, so the band begins on the curve.
                float x = -aw + aw * 2f * i / 14;
                Vector3 cur = new Vector3(x, ArchY(x, aw, ah), 0f);
                Vector3 dlt = cur - prev;
                float len = dlt.magnitude;
                // Zero-length chords are skipped.
                if (len > 0.0001f)
                {
                    float ang = Mathf.Atan2(dlt.y, dlt.x) * Mathf.Rad2Deg;
                    // Each cube is centered on its chord's midpoint and rotated to the chord's
                    // angle. Its length is extended by 0.6 w so that neighboring pieces overlap at
                    // the joints.
                    P(parent, o + (prev + cur) * 0.5f + new Vector3(0f, 0f, z),
                        new Vector3(len + w * 0.6f, w, d), m, new Vector3(0f, 0f, ang));
                }
                prev = cur;
            }
        }

        /// <summary>Plaque gravée « SOCIETAS SANCTIFICATIONIS ».</summary>
        static void Plaque(Transform parent, Vector3 lp, float w, float h)
        {
            GameObject go = new GameObject("CreatureRetablePlaque");
            go.transform.SetParent(parent, false);
            go.transform.localPosition = lp;
            // Turned 180 degrees about y, which reverses the side the text faces relative to its
            // parent.
            go.transform.localRotation = Quaternion.Euler(0f, 180f, 0f);
            TextMeshPro tm = go.AddComponent<TextMeshPro>();
            // Reuses the overlay's font when there is one; otherwise the TextMeshPro default
            // stays.
            if (txt && txt.font) tm.font = txt.font;
            tm.text = "SOCIETAS  SANCTIFICATIONIS";
            tm.alignment = TextAlignmentOptions.Center;
            tm.enableAutoSizing = true;
            // Auto-sizing between 0.05 and 2 fits the text into a box 90 % as wide and 75 % as
            // tall as the given size.
            tm.fontSizeMin = 0.05f;
            tm.fontSizeMax = 2f;
            tm.color = new Color(0.16f, 0.1f, 0.04f);
            tm.characterSpacing = 6f;
            tm.rectTransform.sizeDelta = new Vector2(w * 0.9f, h * 0.75f);
            MeshRenderer r = go.GetComponent<MeshRenderer>();
            if (r) r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        }

        static Material wax;
        static Material WaxMat()
        {
            // Created on first request, then shared.
            if (!wax)
            {
                wax = new Material(Shader.Find("Standard"));
                wax.hideFlags = HideFlags.DontSave;
                wax.color = new Color(0.9f, 0.86f, 0.74f);
                wax.SetFloat("_Glossiness", 0.3f);
            }
            return wax;
        }

        static void FrameMats()
        {
            Shader s = Shader.Find("Standard");
            // Each material is created once. The _EMISSION keyword has to be enabled for the
            // Standard shader to use _EmissionColor.
            if (!flameMat)
            {
                flameMat = new Material(s);
                flameMat.hideFlags = HideFlags.DontSave;
                flameMat.color = new Color(1f, 0.75f, 0.3f);
                flameMat.EnableKeyword("_EMISSION");
                flameMat.SetColor("_EmissionColor", new Color(1f, 0.6f, 0.18f) * 3f);
                flameMat.globalIlluminationFlags = MaterialGlobalIlluminationFlags.None;
            }
            if (!glassRed)
            {
                glassRed = new Material(s);
                glassRed.hideFlags = HideFlags.DontSave;
                glassRed.color = new Color(0.5f, 0.04f, 0.03f);
                glassRed.SetFloat("_Glossiness", 0.85f);
                glassRed.EnableKeyword("_EMISSION");
                glassRed.SetColor("_EmissionColor", new Color(0.75f, 0.06f, 0.03f) * 1.4f);
            }
            if (!plaqueMat)
            {
                // Copies ChapelArt.Gold when it exists, so the plaque keeps that material's
                // settings with its own tint.
                plaqueMat = ChapelArt.Gold ? new Material(ChapelArt.Gold) : new Material(s);
                plaqueMat.hideFlags = HideFlags.DontSave;
                plaqueMat.color = new Color(0.85f, 0.7f, 0.42f);
            }
        }

        /// <summary>
        /// Velin de la Société de Sanctification, tracé dans la TEXTURE : fond sombre vignetté, croix en
        /// filigrane, double filet d'or et frise de losanges rouges, rosaces aux coins, croix en haut.
        /// Seule la fenêtre de l'écran est peinte ; le reste de la texture reste transparent.
        /// </summary>
        static Texture2D BgTex(float aspect, Rect wn)
        {
            // The ratio is clamped to 0.4..2.5, and the longer side is always 1024 pixels: 1.6
            // gives 1024 x 640, and 0.5 gives 512 x 1024.
            aspect = Mathf.Clamp(aspect, 0.4f, 2.5f);
            int W = aspect >= 1f ? 1024 : Mathf.RoundToInt(1024f * aspect);
            int H = aspect >= 1f ? Mathf.RoundToInt(1024f / aspect) : 1024;
            // Created with mipmaps; Apply below refills the whole mip chain.
            Texture2D tex = new Texture2D(W, H, TextureFormat.RGBA32, true);
            tex.hideFlags = HideFlags.DontSave;
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.name = "CreatureEcranVelin";
            // New Color entries are transparent black, so every pixel outside the window stays
            // fully transparent.
            Color[] outPix = new Color[W * H];
            // The window's origin in pixels. Its size is clamped between 8 and the remaining width
            // or height, so each copied row stays inside the texture.
            int x0 = Mathf.RoundToInt(wn.xMin * W), y0 = Mathf.RoundToInt(wn.yMin * H);
            int ww = Mathf.Clamp(Mathf.RoundToInt(wn.width * W), 8, W - x0);
            int wh = Mathf.Clamp(Mathf.RoundToInt(wn.height * H), 8, H - y0);
            Color[] win = new Color[ww * wh];
            // tout se dessine au ratio de la FENETRE : le velin, son cadre et ses ornements y cadrent sans s'étirer
            float s = Mathf.Min(ww, wh);
            Color gold = new Color(0.66f, 0.50f, 0.24f), goldDim = new Color(0.36f, 0.25f, 0.10f), red = new Color(0.42f, 0.06f, 0.04f);
            // For s = 500: outer is 11 px, inner 29 px, the frieze center cx 20 px, the motif
            // period 18.9 px, the diamond's half-size 7.56 px and the corner rosette's radius 17.1
            // px.
            float outer = 0.022f * s, inner = 0.058f * s;          // rectangle doré : deux filets fins à ras du bord
            float cx = (outer + inner) * 0.5f;                     // milieu de la frise
            float half = (inner - outer) * 1.05f;                  // pas de la frise

            for (int y = 0; y < wh; y++)
            {
                for (int x = 0; x < ww; x++)
                {
                    // u0 and v0 are centered on the window and scaled so the shorter side spans
                    // -0.5..0.5; the longer side reaches beyond that.
                    float u = (x + 0.5f) / ww, v = (y + 0.5f) / wh;
                    float u0 = (u - 0.5f) * ww / s, v0 = (v - 0.5f) * wh / s;
                    float grain = 0.6f * Mathf.PerlinNoise(x * 0.012f, y * 0.05f)
                                + 0.4f * Mathf.PerlinNoise(x * 0.06f + 13f, y * 0.06f);
                    // vignettage : plus clair au centre
                    float vig = Mathf.Clamp01(1f - (u0 * u0 + v0 * v0) * 1.6f);
                    // vig falls to zero at a distance of about 0.79 from the center, so the far
                    // corners take the darkest color.
                    Color col = Color.Lerp(new Color(0.03f, 0.016f, 0.013f),
                                    new Color(0.12f, 0.065f, 0.045f), vig * (0.75f + 0.35f * grain));
                    float du = Mathf.Abs(u0);
                    // Watermark cross: the upright runs from v0 = -0.34 to 0.30, and the crossbar
                    // sits at +0.14. Rows count from the bottom, so the crossbar is above the
                    // center.
                    if ((du < 0.028f && v0 > -0.34f && v0 < 0.30f) || (Mathf.Abs(v0 - 0.14f) < 0.028f && du < 0.16f))
                        col += new Color(0.030f, 0.017f, 0.008f);   // croix en filigrane
                    // assombrissement vers le bord
                    float bdist = Mathf.Min(Mathf.Min(x, (ww - 1 - x)), Mathf.Min(y, (wh - 1 - y)));
                    // bdist is the distance in pixels to the nearest window edge. Inside the outer
                    // line the color is darkened, reaching 0.55 of its value at the edge.
                    if (bdist < outer - 2f)
                        col *= 0.55f + 0.45f * (bdist / outer);
                    // double filet doré, et un filet sombre un peu en dedans
                    if (Mathf.Abs(bdist - outer) < 1.6f || Mathf.Abs(bdist - inner) < 1.6f) { col = gold * (0.85f + 0.25f * grain); }
                    else if (Mathf.Abs(bdist - inner - 5f) < 0.8f) { col = goldDim; }
                    else if (bdist > outer + 1.6f && bdist < inner - 1.6f)      // entre les filets : frise de losanges
                    {
                        // On the left and right strips the motif repeats along y, and on the top
                        // and bottom strips along x.
                        float along = Mathf.Min(x, (ww - 1 - x)) < Mathf.Min(y, (wh - 1 - y)) ? y : x;
                        float period = half;
                        float rel = Mathf.Repeat(along, period) - period * 0.5f;     // le long du cadre, au centre du motif
                        float ds = bdist - cx;                                         // distance au milieu de la frise
                        // The sum of the two absolute offsets is an L1 distance, so points closer
                        // than a fixed value form a diamond.
                        float radial = Mathf.Abs(rel) + Mathf.Abs(ds);
                        float rector = (inner - outer) * 0.42f;                        // demi-côté du petit losange
                        // Diamonds are red inside, with a gold rim 1.6 px wide.
                        if (radial < rector - 1.6f) col = red * (0.8f + 0.3f * grain);             // remplissage
                        else if (radial < rector) col = gold;                                      // contour
                        else if (Mathf.Abs(Mathf.Repeat(along + period * 0.5f, period) - period * 0.5f) < 1.5f && Mathf.Abs(ds) < 1.5f)
                            col = gold;                                                            // point entre deux losanges
                        else col = new Color(0.05f, 0.025f, 0.02f);                                // plage sombre
                    }
                    // Les quatre coins : une rosace à quatre lobes, or et rouge
                    float dx = Mathf.Min(x, ww - 1 - x) - cx, dy = Mathf.Min(y, wh - 1 - y) - cx;
                    // Measured from the frieze center point (cx, cx) of the nearest corner. The
                    // rosette is drawn after the frieze and lines, so it covers them at the
                    // corners.
                    float r = Mathf.Sqrt(dx * dx + dy * dy);
                    float rmax = (inner - outer) * 0.95f;
                    if (r < rmax + 2f)
                    {
                        float ang = Mathf.Atan2(dy, dx);
                        // Modulating the radius by |cos 4θ| between 72 % and 100 % of rmax
                        // produces the lobes.
                        float rang = rmax * (0.72f + 0.28f * Mathf.Abs(Mathf.Cos(ang * 4f)));
                        if (r < rmax * 0.30f) col = gold;                       // médaillon central
                        else if (r < rang - 1.5f) col = red * 1.1f;             // lobes
                        else if (r < rang + 1f) col = gold;                     // filet de contour
                        else col = new Color(0.04f, 0.02f, 0.016f);
                    }
                    // petite croix d'or au milieu du bord supérieur
                    float tdx = x - ww * 0.5f, tdy = (wh - 1 - y) - cx;
                    // A small gold cross, centered horizontally, measured inward from the top edge
                    // and drawn over everything else in that spot.
                    if ((Mathf.Abs(tdx) < 1.6f && Mathf.Abs(tdy) < (inner - outer) * 0.95f)
                        || (Mathf.Abs(tdy + (inner - outer) * 0.95f * 0.25f) < 1.6f && Mathf.Abs(tdx) < (inner - outer) * 0.95f * 0.6f))
                        col = gold;
                    // Every window pixel is fully opaque, whatever the color steps above produced.
                    col.a = 1f;
                    win[y * ww + x] = col;
                }
            }
            // Seule la FENETRE devient le velin.
            for (int yy = 0; yy < wh; yy++)
                System.Array.Copy(win, yy * ww, outPix, (y0 + yy) * W + x0, ww);
            // Each row of the window was copied to offset (y0 + row) * W + x0. SetPixels counts
            // rows from the bottom, matching the normalized yMin.
            tex.SetPixels(outPix);
            // Apply(true) recomputes the mip levels and uploads the texture.
            tex.Apply(true);
            return tex;
        }
    }
}
