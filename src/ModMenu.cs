/*
 * Draws a 320x180 pixel-art main menu over the game's own main menu from OnGUI. Each frame is
 * painted into a TutoPix buffer, its rows are reversed, and it is uploaded to a texture at most 30
 * times a second, then drawn at the largest whole-number scale. Mouse and keys move a selection
 * across three pages: Home, Choice and Launching. Activate opens the choice page, hands control to
 * the game's menu, quits, or starts a private or public game through the game's own managers.
 * After a launch, AfterLaunch runs on every OnGUI call: it confirms the game's password page and
 * logs the room it gets, giving up after 120 s. The Blocking flag and a Harmony prefix mute the
 * game's hover sounds while the menu is shown, except for sounds played through Hover and Click
 * while ownSound is set.
 */
using BepInEx.Configuration;
using UnityEngine;
using Photon.Pun;
using HarmonyLib;
using TMPro;

namespace NorteRix
{
    // Le menu principal : un ecran minimal qui passe devant
    // celui du jeu, un bouton "Creer une partie", puis "Privee" ou "Publique".
    internal static class ModMenu
    {
        /// <summary>
        /// The menu shows only while Plugin is not Broken and the MenuCreature setting is either
        /// absent (null) or true.
        /// </summary>
        private static bool Enabled => !Plugin.Broken && (Cfg.MenuCreature == null || Cfg.MenuCreature.Value);

        /// <summary>
        /// Off-screen drawing surface filled by Render and copied into tex by Upload. Init creates
        /// it lazily.
        /// </summary>
        private static TutoPix pix;
        /// <summary>
        /// tex receives the rendered frame. scan is a 1x4 scanline strip tiled over it. black is a
        /// 1x1 texture stretched across the whole screen.
        /// </summary>
        private static Texture2D tex, scan, black;
        /// <summary>
        /// Same length as pix.Data. It holds the rows in reverse order so they can be uploaded.
        /// </summary>
        private static byte[] flipped;
        /// <summary>
        /// lastRender caps rendering at 30 fps. pageAt is when the current page was entered and
        /// drives the fade-in and the input delay. mainSince is when the main menu was first seen;
        /// it is -1 while away from it.
        /// </summary>
        private static float lastRender = -1, pageAt, mainSince = -1;
        private enum Page { Home, Choice, Launching }
        private static Page page = Page.Home;
        /// <summary>
        /// Set when the user picks the game's menu. It is cleared by the reopen button or by
        /// leaving the main menu.
        /// </summary>
        private static bool dismissed;
        private static bool launchPublic;
        /// <summary>
        /// Remembers that the menu was shown, so the cursor is restored only once when it hides.
        /// </summary>
        private static bool wasVisible;
        /// <summary>
        /// Rectangle in 320x180 menu pixels. Contains is half-open: with X=60 and W=200, x from 60
        /// up to but not including 260 is inside.
        /// </summary>
        internal struct Btn { public int Id, X, Y, W, H; public bool Contains(Vector2 p) => p.x >= X && p.x < X + W && p.y >= Y && p.y < Y + H; }

        /// <summary>
        /// Index into the array returned by Buttons() for the current page, not a button Id.
        /// </summary>
        private static int sel;
        /// <summary>
        /// Button index under the mouse at the last move. The hover sound plays only when this
        /// changes to a new button.
        /// </summary>
        private static int lastHover = -1;
        /// <summary>
        /// Message shown under the menu, fading out 6 s after errorAt.
        /// </summary>
        private static string error;
        /// <summary>
        /// launchedAt is -1 when no launch is being tracked by AfterLaunch.
        /// </summary>
        private static float errorAt = -1, launchedAt = -1;
        /// <summary>
        /// True only during our own Hover and Click calls, so the Harmony prefix lets those sounds
        /// through.
        /// </summary>
        internal static bool ownSound;
        // Vrai tant que notre menu est affiche : les sons de survol du jeu sont alors coupes.
        internal static bool Blocking;

        /// <summary>
        /// Home uses Ids 0 to 2 and Choice uses 10 to 12. Activate switches on these Ids, never on
        /// array positions.
        /// </summary>
        private const int BCreate = 0, BGameMenu = 1, BQuit = 2, BPrivate = 10, BPublic = 11, BBack = 12;

        /// <summary>
        /// Palette values passed to TutoPix drawing calls and to Frame.
        /// </summary>
        internal const uint Red = 0xFF4A5A;
        internal const uint RedDark = 0x3A0D16;
        internal const uint Ink = 0xE8EAF2;
        internal const uint Muted = 0x9AA0AD;
        internal const uint Dim = 0x50566A;
        internal const uint Panel = 0x0D0A14;
        internal const uint TreeColor = 0x040308;

        // Captures reproductibles du menu et de la creation, pour les relectures.
        internal static bool AutoTest, AutoTestPublic;
        /// <summary>
        /// Position in the timed AutoTestTick sequence.
        /// </summary>
        private static int autoStep;

        /// <summary>
        /// Builds a new array on each call. The array order is the keyboard navigation order and is
        /// what sel indexes. Input returns for Launching before it uses this array, so the empty
        /// array never reaches the modulo arithmetic.
        /// </summary>
        private static Btn[] Buttons()
        {
            switch (page)
            {
                case Page.Home: return new[] {
                    new Btn { Id = BCreate, X = 60, Y = 76, W = 200, H = 26 },
                    new Btn { Id = BGameMenu, X = 60, Y = 110, W = 96, H = 15 },
                    new Btn { Id = BQuit, X = 164, Y = 110, W = 96, H = 15 } };
                case Page.Choice: return new[] {
                    new Btn { Id = BPrivate, X = 40, Y = 76, W = 116, H = 60 },
                    new Btn { Id = BPublic, X = 164, Y = 76, W = 116, H = 60 },
                    new Btn { Id = BBack, X = 128, Y = 152, W = 64, H = 14 } };
                default: return new Btn[0];
            }
        }

        private static bool AtMainMenu()
        {
            // False when either manager is missing or the game is not on its main menu.
            if (!RunManager.instance || !MenuManager.instance || !SemiFunc.IsMainMenu()) return false;
            // Pendant le chargement d'une partie, l'ecran d'intro du jeu passe devant nous :
            // il ne faut pas nous redessiner par-dessus sa transition
            var ld = LoadingUI.instance;
            // The intro transition counts as covering the menu once its fade image is more than
            // half opaque.
            if (ld && ld.gameObject.activeInHierarchy && ld.fadeImage != null && ld.fadeImage.color.a > 0.5f) return false;
            return true;
        }
        /// <summary>
        /// True only when the game's own page is Main and no pop-up is pending. It reads
        /// MenuManager.instance without a check, so it must only be called after AtMainMenu has
        /// passed.
        /// </summary>
        private static bool GameMainPage()
        {
            var mm = MenuManager.instance;
            if (mm.pagePopUpScheduled) return false;
            return mm.currentMenuPage && mm.currentMenuPageIndex == MenuPageIndex.Main;
        }

        // Appele depuis OnGUI.
        internal static void Draw()
        {
            // Reset on every call, so the flag is true only while the current call ends up showing
            // the menu.
            Blocking = false;
            var ev = Event.current;
            // Outside a GUI event there is nothing to draw or handle.
            if (ev == null) return;
            // Runs before the visibility checks, because once the game leaves the main menu after
            // a launch, Draw returns early below.
            AfterLaunch();
            if (!Enabled || !AtMainMenu())
            {
                // Leaving the main menu clears dismissed and mainSince, so the next visit starts
                // fresh on Home. A Launching page is dropped so the menu cannot stay stuck on it.
                if (!RunManager.instance || !SemiFunc.IsMainMenu()) { dismissed = false; mainSince = -1; if (page == Page.Launching) page = Page.Home; }
                if (wasVisible) { wasVisible = false; TwitchPromo.RestoreCursor(); }
                return;
            }
            var now = Time.unscaledTime;
            // First frame back on the main menu: start on Home with the first button selected.
            if (mainSince < 0) { mainSince = now; page = Page.Home; sel = 0; pageAt = now; }

            // Une creation qui n'aboutit pas (pop-up du jeu ou delai depasse) ramene a l'accueil
            if (page == Page.Launching)
            {
                var mmX = MenuManager.instance;
                // A game pop-up, or a switch to the AudioVideo or Language page, is taken as a
                // failed start.
                var turn = mmX.pagePopUpScheduled || mmX.currentMenuPageIndex == MenuPageIndex.AudioVideo
                    || mmX.currentMenuPageIndex == MenuPageIndex.Language;
                // Either cause returns to Home with a warning, but only the 25 s timeout sets an
                // on-screen error.
                if (turn || now - pageAt > 25f)
                {
                    Plugin.Log.LogWarning("[Menu] la partie n'a pas demarre (" + (turn ? "pop-up du jeu" : "delai depasse") + "), retour a l'accueil");
                    Go(Page.Home, now);
                    if (!turn) { error = "LA PARTIE N'A PAS DEMARRE, REESSAIE"; errorAt = now; }
                }
            }

            // L'utilisateur est passe au menu du jeu : on lui rend la main
            if (dismissed || (page != Page.Launching && !GameMainPage()))
            {
                if (wasVisible) { wasVisible = false; TwitchPromo.RestoreCursor(); }
                // The reopen button appears only when the user chose to leave and the game's main
                // page is showing.
                if (dismissed && GameMainPage()) ReopenButton(ev);
                return;
            }

            // Notre menu est affiche : il prend la souris et le clavier
            Blocking = true;
            wasVisible = true;
            TwitchPromo.FreeMouse();
            Init();

            // Ecran de 320x180 mis a l'echelle entiere la plus grande possible
            var w = Screen.width; var h = Screen.height;
            // Example: at 1366x768 the ratios are 4.27 and 4.27, floored to 4, giving a 1280x720
            // rect at (43, 24). Below a scale of 1 the fractional value is kept.
            var scale = Mathf.Min(w / 320f, h / 180f);
            if (scale >= 1) scale = Mathf.Floor(scale);
            var sq = 320 * scale; var sqH = 180 * scale;
            var rect = new Rect(Mathf.Round((w - sq) / 2f), Mathf.Round((h - sqH) / 2f), sq, sqH);
            // Mouse position converted to menu pixels, the space that Btn coordinates use.
            var mp = new Vector2((ev.mousePosition.x - rect.x) / scale, (ev.mousePosition.y - rect.y) / scale);

            // Run only on Repaint, so timed steps advance once per frame rather than once per
            // event.
            if (ev.type == EventType.Repaint) AutoTestTick(now);
            // Input is handled before rendering, so a changed selection is drawn in the same
            // frame.
            Input(ev, mp, now);

            if (ev.type != EventType.Repaint) return;
            // Between renders, the last uploaded texture is drawn again.
            if (now - lastRender >= 1f / 30f) { Render(now, mp); Upload(); lastRender = now; }
            GUI.color = Color.white;
            // The full-screen black hides the game's menu and letterboxes the scaled image.
            GUI.DrawTexture(new Rect(0, 0, w, h), black);
            GUI.DrawTexture(rect, tex);
            // Texture coordinates 180 units tall repeat the 4-texel strip 180 times, so each menu
            // pixel row gets one full band pattern.
            GUI.DrawTextureWithTexCoords(rect, scan, new Rect(0, 0, 1, 180));
            // The cursor is hidden while launching and sized relative to a 1080-pixel-high screen.
            if (page != Page.Launching) TwitchPromo.DrawCursor(ev.mousePosition, h / 1080f);
        }

        // Captures reproductibles de l'accueil et de la page de choix
        private static void AutoTestTick(float now)
        {
            // The else-if chain fires at most one step per frame, each once, at these delays after
            // mainSince. At 3 s it captures Home, at 4.5 s it opens Choice, at 6 s it captures, at
            // 6.5 s it selects index 1 (Public), at 8 s it captures, at 9 s it activates, and at
            // 10 s it captures and stops.
            if (!AutoTest) return;
            var since = now - mainSince;
            if (autoStep == 0 && since > 3f) { autoStep++; QuickStart.Shot("menu_1_accueil"); }
            else if (autoStep == 1 && since > 4.5f) { autoStep++; Go(Page.Choice, now); }
            else if (autoStep == 2 && since > 6f) { autoStep++; QuickStart.Shot("menu_2_choix_privee"); }
            else if (autoStep == 3 && since > 6.5f) { autoStep++; sel = 1; }
            else if (autoStep == 4 && since > 8f) { autoStep++; QuickStart.Shot("menu_3_choix_publique"); }
            else if (autoStep == 5 && since > 9f) { autoStep++; Activate(AutoTestPublic ? BPublic : BPrivate, now); }
            else if (autoStep == 6 && since > 10f) { autoStep++; QuickStart.Shot("menu_4_lancement"); AutoTest = false; }
        }

        // Apres un lancement : passe la page du mot de passe du jeu, puis note le salon obtenu
        // (ou l'absence de salon apres 120 s).
        private static void AfterLaunch()
        {
            // No launch is being tracked.
            if (launchedAt < 0) return;
            var age = Time.unscaledTime - launchedAt;
            if (age > 120f) { Plugin.Log.LogWarning("[Menu] pas de salon apres 120 s"); launchedAt = -1; return; }
            // The password page is confirmed at most once per launch. Activate resets
            // passwordSkipped.
            if (!passwordSkipped)
            {
                var mpp = MenuPagePassword.instance;
                // The page is acted on only while it is active and not already closing.
                if (mpp && mpp.menuPage && mpp.gameObject.activeInHierarchy
                    && mpp.menuPage.currentPageState != MenuPage.PageState.Closing)
                {
                    passwordSkipped = true;
                    // Clearing the field before confirming makes the game go on with an empty
                    // password.
                    if (mpp.passwordInput) mpp.passwordInput.textCurrent = "";
                    mpp.ConfirmButton();
                    Plugin.Log.LogInfo("[Menu] page mot de passe passee automatiquement (" + age.ToString("0.0") + " s)");
                }
            }
            // Success means the game has left the main menu and Photon is in a room. Logging it
            // ends tracking.
            if (RunManager.instance && !SemiFunc.IsMainMenu() && PhotonNetwork.InRoom)
            {
                var room = PhotonNetwork.CurrentRoom;
                Plugin.Log.LogInfo(string.Format("[Menu] partie {0} prete : salon '{1}' visible {2}, ", launchPublic ? "PUBLIQUE" : "PRIVEE", room?.Name, room?.IsVisible)
                    + string.Format("lieu '{0}', hote {1}, en {2:0.0} s", RunManager.instance.levelCurrent ? RunManager.instance.levelCurrent.name : "?", PhotonNetwork.IsMasterClient, age));
                launchedAt = -1;
            }
        }
        private static bool passwordSkipped;
        /// <summary>
        /// Resetting sel and lastHover selects the first button and lets the next mouse move play a
        /// hover sound.
        /// </summary>
        private static void Go(Page p, float now) { page = p; pageAt = now; sel = 0; lastHover = -1; }

        private static void Input(Event ev, Vector2 mp, float now)
        {
            if (page == Page.Launching)
            {
                // While launching, every key and mouse event is consumed so the game's UI does not
                // receive it.
                if (ev.isKey || ev.isMouse) ev.Use();
                return;
            }
            var b = Buttons();
            // Activations are ignored for 0.8 s after reaching the main menu and 0.15 s after a
            // page change, so a click or key press carried over from the previous screen does
            // nothing.
            var canAct = now - mainSince > 0.8f && now - pageAt > 0.15f;
            int over = -1;
            // If rectangles overlapped the last one would win; the shown layouts do not overlap.
            for (int i = 0; i < b.Length; i++) if (b[i].Contains(mp)) over = i;
            if (ev.type == EventType.MouseMove || ev.type == EventType.MouseDrag)
            {
                // Moving off all buttons keeps the current selection; the sound plays only on
                // entering a different button.
                if (over >= 0 && over != lastHover) { sel = over; Hover(); }
                lastHover = over;
            }

            if (ev.type == EventType.MouseDown)
            {
                if (ev.button == 0 && over >= 0 && canAct) { sel = over; Activate(b[over].Id, now); }
                // Every mouse press is consumed, even one that misses the buttons.
                ev.Use();
                return;
            }
            if (ev.type != EventType.KeyDown) return;

            switch (ev.keyCode)
            {
                case KeyCode.UpArrow: case KeyCode.LeftArrow: case KeyCode.W: case KeyCode.Z: case KeyCode.A: case KeyCode.Q:
                    // Both QWERTY and AZERTY movement keys wrap around. With 3 buttons and sel 0,
                    // up gives (0 + 3 - 1) % 3 = 2.
                    sel = (sel + b.Length - 1) % b.Length; Hover(); ev.Use(); break;
                case KeyCode.DownArrow: case KeyCode.RightArrow: case KeyCode.S: case KeyCode.D: case KeyCode.Tab:
                    sel = (sel + 1) % b.Length; Hover(); ev.Use(); break;
                case KeyCode.Return: case KeyCode.KeypadEnter: case KeyCode.Space:
                    // The key is consumed even when canAct blocks activation.
                    if (canAct && sel >= 0 && sel < b.Length) Activate(b[sel].Id, now); ev.Use(); break;
                case KeyCode.Escape: case KeyCode.Backspace:
                    // Escape and Backspace only act on the Choice page.
                    if (page == Page.Choice) { Go(Page.Home, now); Click(false); } ev.Use(); break;
            }
        }

        private static void Activate(int id, float now)
        {
            // Any activation clears the previous error message.
            error = null;
            switch (id)
            {
                case BCreate:
                    Click(true);
                    Go(Page.Choice, now);
                    break;
                case BGameMenu:
                    Click(true);
                    dismissed = true;
                    break;
                case BQuit:
                    Click(true);
                    Plugin.Log.LogInfo("[Menu] quitter le jeu");
                    if (MenuPageMain.instance) MenuPageMain.instance.ButtonEventQuit();
                    else Application.Quit();
                    break;
                case BPrivate:
                case BPublic:
                    Click(true);
                    // State is set before Launch runs, so an exception in Launch can roll back to
                    // Home with an error.
                    launchPublic = id == BPublic;
                    Go(Page.Launching, now);
                    launchedAt = now;
                    passwordSkipped = false;
                    if (AutoTest) LoadScreen.ProbeUntil = now + 12f;  // on garde une trace du chargement
                    // Any exception from the game's creation calls is logged and shown on screen
                    // instead of breaking OnGUI.
                    try { Launch(launchPublic); }
                    catch (System.Exception ex)
                    {
                        Plugin.Log.LogError("[Menu] creation de la partie impossible : " + ex);
                        Go(Page.Home, now);
                        error = "ERREUR : PARTIE NON CREEE"; errorAt = now;
                    }
                    break;
                case BBack:
                    Click(false);
                    Go(Page.Home, now);
                    break;
            }
        }

        // Cree la partie comme le ferait le bouton "Creer une partie" du jeu.
        private static void Launch(bool pub)
        {
            var dd = DataDirector.instance;
            // Leftover password and join name are cleared, and a null region becomes empty, before
            // any hosting call.
            if (dd.networkRegion == null) dd.networkRegion = "";
            dd.networkPassword = "";
            dd.networkJoinServerName = "";
            // Closing every game page is why Draw exempts Launching from the GameMainPage test.
            MenuManager.instance.PageCloseAll();

            if (pub)
            {
                // The public path sets the lobby name, resets progress, selects random connect and
                // a public lobby, creates a save file, and moves to the first level with lobbyJoin
                // set.
                dd.networkServerName = ServerName();
                Plugin.Log.LogInfo("[Menu] creation d'une partie PUBLIQUE \"" + dd.networkServerName + "\" (region '" + dd.networkRegion + "')");
                RunManager.instance.ResetProgress();
                GameManager.instance.SetConnectRandom(true);
                GameManager.instance.SetLobbyType(GameManager.LobbyTypes.Public);
                SemiFunc.SaveFileCreate();
                GameManager.instance.localTest = false;
                RunManager.instance.ChangeLevel(true, false, RunManager.ChangeLevelType.FirstLevel);
                RunManager.instance.lobbyJoin = true;
            }
            else
            {
                // The private path clears the server name and hands off to the game's multiplayer
                // host action.
                dd.networkServerName = "";
                Plugin.Log.LogInfo("[Menu] creation d'une partie PRIVEE (region '" + dd.networkRegion + "')");
                SemiFunc.MainMenuSetMultiplayer();
                SemiFunc.MenuActionHostGame();
            }
        }

        private static string ServerName()
        {
            // Any failure reading the Steam name is swallowed, and the name falls back to "UN
            // AMI".
            string name = null;
            try { name = SteamName(); } catch { }
            if (string.IsNullOrEmpty(name)) name = "UN AMI";
            var n = "[MOD CREATURE] " + name;
            // The 15-character prefix leaves room for 45 characters of name before the
            // 60-character cut.
            return n.Length <= 60 ? n : n.Substring(0, 60);
        }
        private static string SteamName()
        {
            // Returns null when the Steam client is not initialised.
            if (!Steamworks.SteamClient.IsValid) return null;
            return Steamworks.SteamClient.Name;
        }

        // Sons des boutons : ceux du jeu seulement
        internal static void Hover()
        {
            // ownSound is set around the game's call so the hover prefix allows it. finally clears
            // it even if the call throws.
            try { ownSound = true; if (MenuManager.instance) MenuManager.instance.MenuEffectHover(1f, 1f); }
            catch { }
            finally { ownSound = false; }
        }
        /// <summary>
        /// confirm picks the game's Confirm click sound; false picks BackUp.
        /// </summary>
        internal static void Click(bool confirm)
        {
            try
            {
                ownSound = true;
                if (MenuManager.instance) MenuManager.instance.MenuEffectClick(
                    confirm ? MenuManager.MenuClickEffectType.Confirm : MenuManager.MenuClickEffectType.BackUp, null, 1f, 1f);
            }
            catch { }
            finally { ownSound = false; }
        }

        // Petit bouton pour rouvrir le notre depuis le menu du jeu
        private static GUIStyle reopenStyle;
        private static void ReopenButton(Event ev)
        {
            // Screen-pixel rect scaled by height/1080. At 1080p it is 228x44, 22 px from the top
            // and from the right edge.
            var s = Screen.height / 1080f;
            var rect = new Rect(Screen.width - 250 * s, 22 * s, 228 * s, 44 * s);
            bool over = rect.Contains(ev.mousePosition);
            // The click is handled before the Repaint check, reopening on Home and consuming the
            // event.
            if (ev.type == EventType.MouseDown && ev.button == 0 && over)
            {
                dismissed = false;
                Go(Page.Home, Time.unscaledTime);
                Click(true);
                ev.Use();
                return;
            }
            if (ev.type != EventType.Repaint) return;
            // Le style n'est recree que quand la taille du texte change avec l'echelle
            int fs = Mathf.Max(10, Mathf.RoundToInt(20f * s));
            if (reopenStyle == null || reopenStyle.fontSize != fs)
                reopenStyle = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold, fontSize = fs };
            // The first draw fills a rounded background. The second draws only a border of width
            // 2*s in the hover or idle colour.
            GUI.DrawTexture(rect, Texture2D.whiteTexture, ScaleMode.StretchToFill, true, 0, new Color(.05f, .03f, .06f, .9f), 0, 8 * s);
            GUI.DrawTexture(rect, Texture2D.whiteTexture, ScaleMode.StretchToFill, true, 0, over ? new Color(1f, .35f, .4f) : new Color(1f, .29f, .35f, .7f), 2 * s, 8 * s);
            reopenStyle.normal.textColor = over ? Color.white : new Color(1f, .75f, .78f);
            GUI.Label(rect, "MENU CREATURE", reopenStyle);
        }

        // ------------------------------------------------------------- rendu -----

        private static void Render(float now, Vector2 mp)
        {
            // The whole frame is redrawn on each call, in order: background, title, page content,
            // error, version and hint.
            var p = pix;
            p.NoClip();
            Background(p, now, true);
            // Halo rouge derriere le titre
            var gl = 0.13f + 0.03f * Mathf.Sin(now * 2.4f);
            p.Glow(160, 30, 64, 0xFF2A3Au, gl);
            p.TextC("CREATURE", 160, 16, Red, 4, 1f, true);
            p.TextC("1 CONTRE TOUS", 160, 50, Muted, 1, 1f, true);

            var elapsed = now - pageAt;
            // Fades each page in over 0.25 s: 0.1 s after a change gives 0.4.
            var appear = Mathf.Clamp01(elapsed / 0.25f);
            var bs = Buttons();
            switch (page)
            {
                case Page.Home:
                    for (int i = 0; i < bs.Length; i++)
                    {
                        var b = bs[i];
                        bool on = i == sel;
                        if (b.Id == BCreate)
                        {
                            bool sel2 = on;
                            // A selected Create button pulses between 0.06 and 0.14; an unselected
                            // one stays at 0.05.
                            var pulse = sel2 ? 0.10f + 0.04f * Mathf.Sin(now * 5) : 0.05f;
                            p.Glow(b.X + b.W / 2f, b.Y + b.H / 2f, 42, 0xFF2A3Au, pulse * appear);
                            Frame(p, b, sel2, primary: true, appear, Red);
                            p.TextC("CREER UNE PARTIE", b.X + b.W / 2, b.Y + 6, sel2 ? 0xFFFFFFu : 0xFFD0D4u, 2, appear, true);
                            if (sel2) Arrows(p, b, now, appear);
                        }
                        else
                        {
                            bool sel2 = on;
                            Frame(p, b, sel2, primary: false, appear, Red);
                            var label = b.Id == BGameMenu ? "MENU DU JEU" : "QUITTER";
                            p.TextC(label, b.X + b.W / 2, b.Y + 4, sel2 ? 0xFFFFFFu : Muted, 1, appear, false);
                        }
                    }
                    p.TextC("INVITE TES AMIS ET C'EST PARTI !", 160, 134, Dim, 1, appear, false);
                    break;

                case Page.Choice:
                {
                    p.TextC("QUI PEUT REJOINDRE ?", 160, 64, Ink, 1, appear, true);
                    for (int i = 0; i < bs.Length; i++)
                    {
                        var b = bs[i];
                        bool sel2 = i == sel;
                        if (b.Id == BBack)
                        {
                            Frame(p, b, sel2, false, appear, Red);
                            p.TextC("RETOUR", b.X + b.W / 2, b.Y + 4, sel2 ? 0xFFFFFFu : Muted, 1, appear, false);
                            continue;
                        }
                        bool isPub = b.Id == BPublic;
                        uint accent = isPub ? 0x5FE3FFu : 0xFFD84Au;
                        if (sel2) p.Glow(b.X + b.W / 2f, b.Y + b.H / 2f, 60, accent, (0.16f + 0.05f * Mathf.Sin(now * 5)) * appear);
                        Frame(p, b, sel2, false, appear, accent);
                        var cx = b.X + b.W / 2;
                        if (isPub) Globe(p, cx, b.Y + 11, sel2 ? accent : TutoPix.Mul(accent, .7f), now, appear);
                        else Lock(p, cx, b.Y + 11, sel2 ? accent : TutoPix.Mul(accent, .7f), appear);
                        p.TextC(isPub ? "PUBLIQUE" : "PRIVEE", cx, b.Y + 21, sel2 ? 0xFFFFFFu : TutoPix.Mix(accent, 0xFFFFFFu, .5f), 2, appear, true);
                        p.TextC(isPub ? "TOUT LE MONDE" : "TES AMIS, SUR", cx, b.Y + 40, sel2 ? Ink : Muted, 1, appear, false);
                        p.TextC(isPub ? "PEUT REJOINDRE" : "INVITATION STEAM", cx, b.Y + 49, sel2 ? Ink : Muted, 1, appear, false);
                    }
                    // Index 1 on the Choice page is the Public button.
                    if (sel == 1) p.TextC("LES JOUEURS DOIVENT AVOIR LE MOD", 160, 141, 0xFF9A2Eu, 1, appear, false);
                    break;
                }

                case Page.Launching:
                {
                    // From 0 to 3 dots, advancing three times a second. Trailing spaces keep the
                    // centred text the same width.
                    var spin = (int)(elapsed * 3f) % 4;
                    p.TextC("CREATION DE LA PARTIE" + new string('.', spin) + new string(' ', 3 - spin), 160, 78, Ink, 1, 1f, true);
                    p.TextC(launchPublic ? "PARTIE PUBLIQUE" : "PARTIE PRIVEE", 160, 66, launchPublic ? 0x5FE3FFu : 0xFFD84Au, 1, 1f, true);
                    // Barre d'attente qui defile pendant la generation
                    int dice = (int)(elapsed * 18f) % 47;
                    for (int i = 0; i < 41; i++)
                    {
                        var f = dice - i; bool lit = f >= 0 && f < 6;
                        p.Fill(79 + i * 4, 92, 3, 5, lit ? TutoPix.Mix(Red, 0xFFFFFFu, f == 0 ? .5f : 0) : 0x2A1418u, lit ? 1 - f * .13f : 1);
                    }
                    // The frame spans x 77 to 243, enclosing the cells from 79 to 242.
                    p.Box(77, 90, 167, 9, Dim, 1f);
                    p.TextC(launchPublic ? "DES JOUEURS VONT POUVOIR TE REJOINDRE" : "DANS LE LOBBY : BOUTON INVITER", 160, 108, Muted, 1, 1, false);
                    break;
                }
            }

            // Alpha is 6 minus the age, clamped, so the error stays opaque until 5 s and fades to
            // zero at 6 s.
            if (error != null && now - errorAt < 6f)
                p.TextC(error, 160, 146, Red, 1, Mathf.Clamp01(6f - (now - errorAt)), true);
            p.Text("V3.10.1", 4, 4, Dim, 1, 0.8f, int.MaxValue, false);
            if (page == Page.Choice) p.Text("ECHAP : RETOUR", 4, 167, Dim, 1, 0.8f, int.MaxValue, false);
        }

        // Cadre sombre a trait rouge (accueil et choix)
        internal static void Frame(TutoPix p, Btn b, bool on, bool primary = false, float a = 1f, uint accent = Red)
        {
            // The selected fill is RedDark for the red accent, otherwise the accent scaled to 18
            // %. Unselected buttons use Panel.
            p.Fill(b.X, b.Y, b.W, b.H, on ? (accent == Red ? RedDark : TutoPix.Mul(accent, .18f)) : Panel, 0.92f * a);
            uint border = on ? accent : (primary ? TutoPix.Mul(accent, .7f) : Dim);
            p.Box(b.X, b.Y, b.W, b.H, border, a);
            // An inner outline at 45 % of the border colour is added for selected or primary
            // buttons.
            if (on || primary) p.Box(b.X + 1, b.Y + 1, b.W - 2, b.H - 2, TutoPix.Mul(border, .45f), a);
            // Painting the four corners dark gives the frame clipped corners.
            p.Put(b.X, b.Y, 0x05040A); p.Put(b.X + b.W - 1, b.Y, 0x05040A);
            p.Put(b.X, b.Y + b.H - 1, 0x05040A); p.Put(b.X + b.W - 1, b.Y + b.H - 1, 0x05040A);
        }

        // Fleches de selection qui coulissent
        private static void Arrows(TutoPix p, Btn b, float now, float a)
        {
            // Alternates between offsets 0 and 2 every 1/6 s, sliding both arrows outward and
            // back.
            int off = Mathf.Repeat(now * 3f, 1) < 0.5f ? 0 : 2;
            int cy = b.Y + b.H / 2;
            for (int i = 0; i < 4; i++)
            {
                // Four columns 7, 5, 3 and 1 px tall form triangles. The left one's tip is at X-7
                // and the right one's at X+W+6, both pointing at the button.
                p.Fill(b.X - 10 - off + i, cy - 3 + i, 1, 7 - 2 * i, Red, a);
                p.Fill(b.X + b.W + 9 + off - i, cy - 3 + i, 1, 7 - 2 * i, Red, a);
            }
        }

        // Cadenas de la partie privee : anneau, corps, serrure
        private static void Lock(TutoPix p, int cx, int cy, uint c, float a)
        {
            // Shackle ring above, 9x7 body, then a 1x3 keyhole in the dark corner colour.
            p.Ring(cx, cy - 3, 3.2f, 1.4f, c, a);
            p.Fill(cx - 4, cy - 2, 9, 7, c, a);
            p.Fill(cx, cy, 1, 3, 0x05040A, a);
        }

        // Globe terrestre : anneau fin, equateur et meridiens qui tournent (public = ouvert a tous)
        private static void Globe(TutoPix p, int cx, int cy, uint c, float now, float a)
        {
            p.Ring(cx, cy, 5f, 1.1f, c, a);
            p.Fill(cx - 5, cy, 11, 1, c, a * 0.8f);
            // Two meridians half a cycle apart sweep from cx+4 to cx-4 about every 1.67 s.
            var ph = Mathf.Repeat(now * 0.6f, 1);
            for (int e = 0; e < 2; e++)
            {
                var q = Mathf.Repeat(ph + e * .5f, 1);
                var ex = Mathf.RoundToInt(cx + Mathf.Cos(q * Mathf.PI) * 4f);
                for (int j = -4; j <= 4; j++) p.Blend(ex, cy + j, c, a * 0.8f);
            }
        }

        // -------------------------------------------------------- fond partage -----
        // Nuit, lune, collines, batiments aux fenetres ambre, brouillard, cimetiere, arbre mort,
        // yeux dans l'herbe, et les robots poursuivis par la creature.

        private static float Hill(float x, float baseY, float a1, float f1, float a2, float f2, float ph) =>
            baseY + a1 * Mathf.Sin(x * f1 + ph) + a2 * Mathf.Sin(x * f2 + ph * 1.7f);

        /// <summary>
        /// Paints back to front over the full 320x180, starting with the sky, so no clear is
        /// needed. chase false skips the robots, the creature and the central dark veil.
        /// </summary>
        internal static void Background(TutoPix p, float now, bool chase = true)
        {
            int i, k; float y, t, s, sp, a;
            uint eye;

            // Degrade du ciel
            for (y = 0; y < 180; y++) { t = Mathf.SmoothStep(0f, 1f, y / 140f); p.Fill(0, (int)y, 320, 1, TutoPix.Mix(0x04040Au, 0x1A1830u, t), 1); }
            // Etoiles
            for (i = 0; i < 60; i++)
            {
                // A fixed integer hash of i keeps each star in place between frames: x is hash %
                // 320 and y is (hash >> 9) % 90.
                uint hh = (uint)(i * 2654435761u);
                s = hh % 320; sp = (hh >> 9) % 90;
                float tw = 0.18f + 0.32f * (0.5f + 0.5f * Mathf.Sin(now * (0.9f + (hh % 7) * 0.25f) + i));
                // Stars fade with height through the 1 - y/110 factor, on top of their twinkle.
                p.Blend((int)s, (int)sp, 0xC8CCF0u, tw * (1f - sp / 110f));
            }
            // Lune
            p.Glow(268, 38, 52, 0x8F9CFFu, 0.12f);
            p.Glow(268, 38, 22, 0xC8D0FFu, 0.18f);
            p.Disc(268, 38, 12, 0xD8DCECu, 1f);
            p.Disc(264, 35, 2.6f, 0xBABDD0u, 1f); p.Disc(272, 43, 2f, 0xBABDD0u, 1f); p.Disc(273, 33, 1.4f, 0xBABDD0u, 1f);
            // Nuage qui derive
            a = Mathf.Repeat(now * 3, 420f) - 60;
            for (i = 0; i < 5; i++) p.Disc(a + i * 9, 44 + (i % 2) * 2, 7f - Mathf.Abs(i - 2) * 1.2f, 0x2A2840u, .55f);

            // Colline du fond
            for (s = 0; s < 320; s++)
            {
                int hy = Mathf.RoundToInt(Hill(s, 124, 5, 0.019f, 2.5f, 0.051f, 1.3f));
                p.Fill((int)s, hy, 1, 180 - hy, 0x100F1Eu, 1);
            }
            // Grand batiment a toit en pente
            p.Fill(180, 100, 108, 40, 0x08070Fu, 1); p.Tri(176, 101, 292, 101, 234, 86, 0x08070Fu, 1, false);
            // Eglise
            p.Fill(226, 70, 16, 32, 0x08070Fu, 1); p.Tri(223, 71, 245, 71, 234, 50, 0x08070Fu, 1, false); p.Line(234, 50, 234, 44, 0x08070Fu, 1);
            // Deux tourelles
            p.Fill(182, 84, 12, 22, 0x08070Fu, 1); p.Tri(180, 85, 196, 85, 188, 70, 0x08070Fu, 1, false);
            p.Fill(274, 84, 12, 22, 0x08070Fu, 1); p.Tri(272, 85, 288, 85, 280, 70, 0x08070Fu, 1, false);
            // Cheminees
            p.Fill(205, 84, 3, 8, 0x08070Fu, 1); p.Fill(262, 82, 3, 10, 0x08070Fu, 1);
            // Lueurs de fenetres : ambre, une parfois rouge
            for (i = 0; i < 14; i++)
            {
                // Two rows of 7 windows, 14 px apart, at x 187 to 271. Columns in the 226 to 240
                // church range are skipped, which removes x 229.
                int col = i % 7; int wx = 187 + col * 14; int wy = i < 7 ? 106 : 120;
                if (wx >= 226 && wx <= 240) continue;
                a = Mathf.PerlinNoise(i * 3.1f, now * 0.6f);
                // Perlin noise below 0.45 leaves a window dark, so lights flicker on and off over
                // time.
                if (a < 0.45f) continue;
                // Window 9, at x 215 in the lower row, turns red while sin(now * 0.45) is above
                // 0.7.
                eye = (i == 9 && Mathf.Sin(now * .45f) > .7f) ? 0xFF3346u : 0xFFB347u;
                p.Glow(wx + 1.5f, wy + 3, 5, eye, 0.10f * a);
                p.Fill(wx, wy + 1, 3, 5, eye, 0.35f + 0.5f * a); p.Fill(wx + 1, wy, 1, 1, eye, 0.35f + 0.5f * a);
            }
            p.Fill(232, 72, 4, 6, 0xFFB347u, 0.25f + 0.45f * Mathf.PerlinNoise(7f, now * .8f));   // Fenetre du clocher

            // Porte
            p.Fill(230, 126, 8, 14, 0x150F12u, 1);

            // Colline du milieu
            for (s = 0; s < 320; s++)
            {
                int hy = Mathf.RoundToInt(Hill(s, 140, 4, 0.013f, 1.5f, 0.07f, 4.2f));
                p.Fill((int)s, hy, 1, 180 - hy, 0x0B0A16u, 1);
            }
            // Brouillard bas
            for (y = 112; y < 180; y++)
            {
                // Density peaks around y=142 and rises again from y=158 to the bottom. Rows where
                // it is below 0.02, such as y=112, are skipped.
                a = Mathf.Exp(-Mathf.Pow((y - 142) / 13f, 2)) * 0.8f + Mathf.Clamp01((y - 158) / 20f) * 0.6f;
                if (a < 0.02f) continue;
                for (s = 0; s < 320; s++)
                {
                    var n1 = Mathf.PerlinNoise(s * 0.016f + now * 0.05f, y * 0.045f) * 0.65f
                           + Mathf.PerlinNoise(s * 0.04f - now * 0.08f, y * 0.09f + 3) * 0.35f;
                    var d2 = Mathf.SmoothStep(0.3f, 0.85f, n1) * a * 0.26f;
                    if (d2 > 0.008f) p.Blend((int)s, (int)y, 0x7C84AAu, d2);
                }
            }
            // The front hill uses the same curve as the grave placement below, so the graves sit
            // on it.
            for (s = 0; s < 320; s++)
            {
                int hy = Mathf.RoundToInt(Hill(s, 163, 2.5f, 0.022f, 1, 0.09f, 0.4f));
                p.Fill((int)s, hy, 1, 180 - hy, 0x060510u, 1);
            }
            // Pierres tombales et croix
            int[] graves = {48, 70, 132, 150, 300};
            for (k = 0; k < graves.Length; k++)
            {
                int wx = graves[k]; int gy = Mathf.RoundToInt(Hill(wx, 163, 2.5f, 0.022f, 1, 0.09f, 0.4f));
                // Even indices draw a tombstone and odd ones a cross.
                if (k % 2 == 0)
                {
                    p.Fill(wx - 3, gy - 8, 7, 9, 0x060510u, 1);
                    p.Fill(wx - 2, gy - 9, 5, 1, 0x060510u, 1);
                }
                else
                {
                    p.Fill(wx, gy - 11, 2, 12, 0x060510u, 1);
                    p.Fill(wx - 3, gy - 8, 8, 2, 0x060510u, 1);
                }
            }
            // Arbre mort au premier plan a gauche
            p.Fill(18, 96, 4, 80, TreeColor, 1);
            p.Line(20, 128, 4, 104, TreeColor, 1); p.Line(19, 116, 8, 92, TreeColor, 1);
            p.Line(21, 112, 40, 92, TreeColor, 1); p.Line(30, 102, 36, 84, TreeColor, 1);
            p.Line(21, 100, 26, 80, TreeColor, 1); p.Line(8, 112, 2, 110, TreeColor, 1);
            p.Line(36, 95, 46, 92, TreeColor, 1);
            // Paires d'yeux rouges qui s'allument dans l'herbe
            for (int v = 0; v < 3; v++)
            {
                // Each pair is lit for 30 % of a 6.25 s cycle, with the three pairs a third of a
                // cycle apart. pk rises and falls as a sine, and fl makes brief blinks.
                var ph = Mathf.Repeat(now * .16f + v * .33f, 1);
                if (ph > 0.3f) continue;
                var fl = Mathf.Repeat(ph * 18f, 1) < 0.08f ? 0f : 1f;
                var pk = Mathf.Sin(ph / .3f * Mathf.PI) * fl;
                int rx = v == 0 ? 10 : (v == 1 ? 100 : 160), ry = v == 0 ? 150 : (v == 1 ? 158 : 166);
                p.Glow(rx + 2, ry, 4, 0xFF2A3Au, 0.18f * pk);
                p.Blend(rx, ry, 0xFF3346u, pk); p.Blend(rx + 4, ry, 0xFF3346u, pk);
            }
            // Parterre d'herbe
            p.Fill(0, 176, 320, 4, TreeColor, 1);

            // Les robots traversent l'ecran, poursuivis par la creature
            if (!chase) return;
            // rs cycles from -40 to 420 at 40 px/s. The second robot trails by 20 px and the
            // creature by 60 px, wobbling by up to 6 px.
            float rx2 = 460f, rs = Mathf.Repeat(now * 40f, rx2) - 40;
            // The two robots use swapped frames so their steps are out of phase.
            var startToggle = Mathf.Repeat(now * 6f, 1) < 0.5f;
            p.Spr(startToggle ? TutoSprites.RobotA : TutoSprites.RobotB, (int)rs, 176, false, 0x5FE3FFu, 0.9f, 1, null);
            p.Spr(startToggle ? TutoSprites.RobotB : TutoSprites.RobotA, (int)(rs - 20), 176, false, 0xFFD84Au, 0.9f, 1, null);

            // La creature les suit en ondulant
            float ox = rs - 60 + Mathf.Sin(now * 2.2f) * 6;
            p.Glow(ox, 162, 14, 0xFF2A3Au, 0.22f);
            p.Spr(Mathf.Repeat(now * 4f, 1) < 0.5f ? TutoSprites.RobeA : TutoSprites.RobeB, (int)ox, 176, false, Red, 1, 1, null);

            // Voile sombre au centre, sous le menu
            for (int ey = 4; ey < 150; ey++) for (int ex = 20; ex < 300; ex++)
            {
                float nx = (ex - 160f) / 140f, ny = (ey - 80f) / 76f;
                float v = 0.5f * (1 - (nx * nx + ny * ny));
                if (v > 0.01f) p.Blend(ex, ey, 0x04040Au, v);
            }
        }

        // ------------------------------------------------- plomberie de texture -----

        private static void Upload()
        {
            // One row is 320 pixels of 4 bytes. Rows are reversed because pix row 0 is the top of
            // the menu while Unity raw texture data starts from the bottom row.
            int row = 320 * 4;
            for (int y = 0; y < 180; y++)
                System.Buffer.BlockCopy(pix.Data, y * row, flipped, (180 - 1 - y) * row, row);
            tex.LoadRawTextureData(flipped);
            // Apply(false) uploads without generating mipmaps, matching the mipmap-free texture.
            tex.Apply(false);
        }

        // Les textures sont creees au premier dessin
        private static void Init()
        {
            // Each object is checked on its own, so a destroyed texture, which Unity's bool
            // conversion treats as false, is rebuilt alone.
            if (pix == null) { pix = new TutoPix(); flipped = new byte[pix.Data.Length]; }
            if (!tex) { tex = new Texture2D(320, 180, TextureFormat.RGBA32, false) { name = "CreatureMenu" }; tex.filterMode = FilterMode.Point; tex.wrapMode = TextureWrapMode.Clamp; tex.hideFlags = HideFlags.HideAndDontSave; }
            if (!black) { black = new Texture2D(1, 1) { hideFlags = HideFlags.HideAndDontSave }; black.SetPixel(0, 0, Color.black); black.Apply(); }
            if (!scan) { scan = new Texture2D(1, 4, TextureFormat.RGBA32, false); scan.filterMode = FilterMode.Point; scan.wrapMode = TextureWrapMode.Repeat; scan.hideFlags = HideFlags.HideAndDontSave;
                // Band alphas of 0.3, 0.05, 0 and 0.05 darken one row in four most strongly.
                scan.SetPixel(0, 0, new Color(0, 0, 0, .3f)); scan.SetPixel(0, 1, new Color(0, 0, 0, .05f)); scan.SetPixel(0, 2, new Color(0, 0, 0, 0)); scan.SetPixel(0, 3, new Color(0, 0, 0, .05f)); scan.Apply(); }
        }

        // Les survols des boutons du jeu restent muets tant qu'un de nos ecrans passe devant,
        // sauf quand c'est nous qui jouons le son.
        [HarmonyPatch(typeof(MenuManager), nameof(MenuManager.MenuEffectHover))]
        private static class P_NoHiddenHover
        {
            /// <summary>
            /// Returning false skips the game's hover sound. It plays when neither this menu nor
            /// LobbyScreen is blocking, or when ownSound marks our own call.
            /// </summary>
            private static bool Prefix() => (!Blocking && !LobbyScreen.Blocking) || ownSound;
        }
    }
}
