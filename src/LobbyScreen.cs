/*
 * Draws a 320x180 pixel-art screen over the game's lobby menu page. It builds its player list from
 * that page's own entries and calls the page's own button handlers. Draw runs on every GUI event:
 * it decides whether the screen shows, refreshes the rows at most every 0.2 s and routes input,
 * and on Repaint renders into the TutoPix buffer at most 30 times a second, then flips the buffer
 * into a texture drawn at an integer scale. All state is static and shared: since marks when the
 * screen opened and gates input, rows and arrivedAt drive the animations, and dismissed swaps the
 * screen for a reopen button over the game's lobby. AutoTick relies on since and Blocking from
 * Draw, so it acts only once Draw has shown the screen.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;
using TMPro;
using Photon.Pun;
using Photon.Realtime;
using static NorteRix.TutoPix;

namespace NorteRix
{
    // Le salon (lobby) a la sauce jeu video : les joueurs alignes au bas de l'ecran, le type
    // de partie et le compteur de joueurs en en-tete, LANCER LA PARTIE cote hote et une
    // attente cote client.
    internal static class LobbyScreen
    {
        /// <summary>
        /// Removes everything between angle brackets, so "&lt;b&gt;48&lt;/b&gt; ms" becomes "48
        /// ms"; used on names, chat and ping text read from TextMeshPro labels.
        /// </summary>
        private static readonly Regex Tags = new Regex("<[^>]*>");
        /// <summary>
        /// Packed colours in the same layout Refresh builds from head colours, picked by row
        /// position modulo the length, so an eleventh player reuses the first entry.
        /// </summary>
        private static readonly uint[] Fallback = { 0x5FE3FF, 0xFFD84A, 0x4CFF7A, 0xFF9AB0, 0xFF9A2E, 0xA8D8FF, 0xC89AFF, 0xE8EAF2, 0x9FF0FF, 0xFFB347 };

        // Vrai pendant que le salon tient l'ecran : les autres surcouches ne dessinent pas
        // par-dessus.
        internal static bool Blocking;

        /// <summary>
        /// Drawing buffer in 320x180 virtual pixels, created lazily by Init.
        /// </summary>
        private static TutoPix pix;
        private static Texture2D tex;
        private static Texture2D scan;
        private static Texture2D black;
        /// <summary>
        /// Row-reversed copy of pix.Data, the same length, which Upload hands to the texture.
        /// </summary>
        private static byte[] flipped;
        /// <summary>
        /// since is the time the screen was first shown in this lobby visit, or -1 before that;
        /// lastRender throttles Render.
        /// </summary>
        private static float lastRender = -1f, since = -1f;
        /// <summary>
        /// sel is an index into Buttons() (-1 for none); lastHover is the button last under the
        /// mouse, so the hover sound plays only when it changes.
        /// </summary>
        private static int sel = -1, lastHover = -1;

        /// <summary>
        /// Snapshot of one listed player, rebuilt by Refresh and read by Render.
        /// </summary>
        private struct Row
        {
            public string Name, Ping, Chat;
            public bool Host, Local;
            public uint Color;
            /// <summary>
            /// Photon actor number, or the entry's instance id when there is no Photon player; used
            /// as the arrivedAt key.
            /// </summary>
            public int Key;
        }

        private static readonly List<Row> rows = new List<Row>();
        private static float rowsAt = -1f;
        /// <summary>
        /// First time each Key was seen. It survives refreshes and is cleared only when leaving the
        /// lobby menu, so a returning entry does not replay its entrance.
        /// </summary>
        private static readonly Dictionary<int, float> arrivedAt = new Dictionary<int, float>();

        /// <summary>
        /// When the config entry is absent, the screen defaults to on unless Plugin.Broken is set.
        /// </summary>
        private static bool Enabled => !Plugin.Broken && (Cfg.SalonCreature == null || Cfg.SalonCreature.Value);

        // Le menu du salon doit etre actif et aucun fondu de chargement ne doit le couvrir.
        private static bool Visible()
        {
            // Fails unless a run and a menu manager exist and the run is in its lobby menu.
            if (!RunManager.instance || !MenuManager.instance || !SemiFunc.RunIsLobbyMenu()) return false;
            MenuPageLobby page = MenuPageLobby.instance;
            if (!page || !page.gameObject.activeInHierarchy) return false;
            LoadingUI lui = LoadingUI.instance;
            // Le fondu de l'ecran de chargement dit qu'un rideau est la.
            if (lui && lui.gameObject.activeInHierarchy && lui.fadeImage && lui.fadeImage.color.a > 0.5f)
                return false;
            return true;
        }

        /// <summary>
        /// Precondition: MenuManager.instance exists, which Visible has already checked at every
        /// call site. Returns false while a popup is scheduled or another page such as settings is
        /// current, so pages opened from the screen's buttons are not hidden.
        /// </summary>
        private static bool LobbyPageOnTop()
        {
            MenuManager mm = MenuManager.instance;
            return !mm.pagePopUpScheduled && mm.currentMenuPage
                && mm.currentMenuPageIndex == MenuPageIndex.Lobby;
        }

        /// <summary>
        /// Set by SALON DU JEU; while true the game's lobby shows with ReopenButton on top.
        /// </summary>
        private static bool dismissed;
        /// <summary>
        /// Whether the screen showed on the last event, so the cursor is restored only once when it
        /// hides.
        /// </summary>
        private static bool wasVisible;

        internal static void Draw()
        {
            // Reset on every event, so Blocking is true only after this event has got as far as
            // drawing the screen.
            Blocking = false;
            Event ev = Event.current;
            if (ev == null) return;
            if (!Enabled || !Visible())
            {
                // Tout retour sur le monde reouvre le salon la prochaine fois.
                if (!RunManager.instance || !SemiFunc.RunIsLobbyMenu())
                {
                    // Leaving the lobby menu resets the visit. A loading fade inside the lobby
                    // keeps since, so the open timer and entrance animations continue.
                    dismissed = false;
                    since = -1f;
                    arrivedAt.Clear();
                }
                if (wasVisible)
                {
                    wasVisible = false;
                    TwitchPromo.RestoreCursor();
                }
                return;
            }

            float now = Time.unscaledTime;
            // First visible event of this visit: start the open timer that arms input and paces
            // the waiting dots.
            if (since < 0f)
            {
                since = now;
                sel = -1;
                Plugin.Log.LogInfo("[Salon] ecran arcade du salon affiche");
            }
            // Dismissed, or another page is current: nothing is drawn, but since and the rows are
            // kept.
            if (dismissed || !LobbyPageOnTop())
            {
                if (wasVisible) { wasVisible = false; TwitchPromo.RestoreCursor(); }
                // The reopen button is drawn only when the lobby page itself is current.
                if (dismissed && LobbyPageOnTop()) ReopenButton(ev);
                return;
            }
            Blocking = true;
            wasVisible = true;
            TwitchPromo.FreeMouse();
            Init();
            // Refresh scans the scene for chat objects, so it runs at most every 0.2 s instead of
            // on every GUI event.
            if (now - rowsAt > 0.2f) { Refresh(now); rowsAt = now; }

            float scrW = Screen.width, scrH = Screen.height;
            // Largest whole scale that fits both axes. 1366x768 gives min(4.27, 4.27) floored to
            // 4, a 1280x720 box centred with margins of 43 and 24. Below 1 the fractional scale is
            // kept.
            float pixel = Mathf.Min(scrW / 320f, scrH / 180f);
            if (pixel >= 1f) pixel = Mathf.Floor(pixel);
            float w = 320 * pixel, h = 180 * pixel;
            Rect box = new Rect(Mathf.Round((scrW - w) / 2f), Mathf.Round((scrH - h) / 2f), w, h);
            // Mouse position in virtual pixels: with box.x 43 and scale 4, a mouse x of 443 maps
            // to 100.
            Vector2 mp = new Vector2((ev.mousePosition.x - box.x) / pixel, (ev.mousePosition.y - box.y) / pixel);

            // Input runs before the Repaint filter because clicks and keys arrive as other event
            // types.
            Input(ev, mp, now);
            if (ev.type != EventType.Repaint) return;

            // Renders at most 30 times a second; Repaints in between redraw the last uploaded
            // texture.
            if (now - lastRender >= 1f / 30f) { Render(now); Upload(); lastRender = now; }

            GUI.color = Color.white;
            // Full-screen black covers the margins and the game's lobby page behind the box.
            GUI.DrawTexture(new Rect(0f, 0f, scrW, scrH), black);
            GUI.DrawTexture(box, tex);
            // With a texcoord height of 180, the 1x4 scanline texture repeats once per virtual
            // row, giving every row the same four-step shading.
            GUI.DrawTextureWithTexCoords(box, scan, new Rect(0f, 0f, 1f, 180f));
            TwitchPromo.DrawCursor(ev.mousePosition, scrH / 1080f);
        }

        // ----- liste des joueurs, telle que le jeu la maintient -----

        private static void Refresh(float now)
        {
            // Rows follow the order of the page's menuPlayerListedList; without a page or list
            // they stay empty.
            rows.Clear();
            MenuPageLobby page = MenuPageLobby.instance;
            if (!page || page.menuPlayerListedList == null) return;

            // Chat text per listed player, kept only when the chat label has text.
            Dictionary<MenuPlayerListed, string> chats = new Dictionary<MenuPlayerListed, string>();
            foreach (LobbyChatUI c in Object.FindObjectsOfType<LobbyChatUI>())
                if (c && c.menuPlayerListed && c.uiText && !string.IsNullOrEmpty(c.uiText.text))
                    chats[c.menuPlayerListed] = c.uiText.text;

            int n = 0;
            foreach (MenuPlayerListed e in page.menuPlayerListedList)
            {
                if (!e) continue;
                Row r = new Row();
                // Prefers the avatar's name, then the label text, then "?".
                r.Name = e.playerAvatar != null && !string.IsNullOrEmpty(e.playerAvatar.playerName)
                    ? e.playerAvatar.playerName : e.playerName ? e.playerName.text : "?";
                r.Name = Clean(r.Name, 17);
                // Ping comes from the first digit run once tags are stripped, so "<b>84</b>ms"
                // gives 84 and "84 MS". No digits gives -1 and an empty Ping, and no ping is
                // drawn.
                int ping = e.pingText ? ParseInt(Tags.Replace(e.pingText.text, "")) : -1;
                r.Ping = ping >= 0 ? ping + " MS" : "";
                // The Photon player decides host status when present; otherwise the visible left
                // crown does.
                r.Host = e.playerPhoton != null ? e.playerPhoton.IsMasterClient
                    : e.leftCrown && e.leftCrown.activeSelf;
                r.Local = e.isLocal || (e.playerPhoton != null && e.playerPhoton.IsLocal);
                r.Key = e.playerPhoton != null ? e.playerPhoton.ActorNumber : e.GetInstanceID();
                // n counts only non-null entries, so the fallback colour follows the displayed
                // position.
                r.Color = Fallback[n % Fallback.Length];
                if (e.playerHead)
                {
                    Color c = e.playerHead.playerColorTop;
                    // The head colour is used only when mostly opaque and not near black. For
                    // (0.9, 0.2, 0.1), the channels truncate to 229, 51 and 25, giving 0xE53319.
                    if (c.a > 0.1f && c.r + c.g + c.b > 0.15f)
                        r.Color = ((uint)(Mathf.Clamp01(c.r) * 255) << 16)
                                | ((uint)(Mathf.Clamp01(c.g) * 255) << 8)
                                | (uint)(Mathf.Clamp01(c.b) * 255);
                }
                r.Chat = chats.TryGetValue(e, out string msg) ? Clean(msg, 60) : null;
                // Arrival is stored once per key, which keeps each entrance animation anchored to
                // the first sighting.
                if (!arrivedAt.ContainsKey(r.Key)) arrivedAt[r.Key] = now;
                rows.Add(r);
                n++;
            }
        }

        private static string Clean(string s, int max)
        {
            // Strips tags, applies Norm, turns newlines into spaces and trims. Text longer than
            // max keeps max-1 characters plus ".": a 20-character name at max 17 becomes 16
            // characters and a dot.
            if (string.IsNullOrEmpty(s)) return "";
            s = Norm(Tags.Replace(s, "")).Replace("\n", " ").Trim();
            return s.Length > max ? s.Substring(0, max - 1) + "." : s;
        }

        // ----- boutons -----

        private const int BInvite = 0;
        /// <summary>
        /// Ids equal positions in Buttons(), so sel works both as an array index and as the button
        /// it names.
        /// </summary>
        private const int BStart = 1;
        private const int BCustom = 2;
        private const int BSettings = 3;
        private const int BLeave = 4;
        private const int BGameLobby = 5;

        /// <summary>
        /// Rectangles are in virtual pixels. Arrow keys cycle in this order, ending at SALON DU JEU
        /// in the top-left corner.
        /// </summary>
        private static ModMenu.Btn[] Buttons() => new[]
        {
            new ModMenu.Btn { Id = BInvite, X = 186, Y = 44, W = 122, H = 18 },
            new ModMenu.Btn { Id = BStart, X = 186, Y = 66, W = 122, H = 22 },
            new ModMenu.Btn { Id = BCustom, X = 186, Y = 94, W = 122, H = 13 },
            new ModMenu.Btn { Id = BSettings, X = 186, Y = 110, W = 59, H = 13 },
            new ModMenu.Btn { Id = BLeave, X = 249, Y = 110, W = 59, H = 13 },
            new ModMenu.Btn { Id = BGameLobby, X = 2, Y = 2, W = 64, H = 11 },
        };

        /// <summary>
        /// Outside a Photon room the local player counts as host.
        /// </summary>
        private static bool IsHost => PhotonNetwork.IsMasterClient || !PhotonNetwork.InRoom;

        private static bool StartLocked()
        {
            MenuPageLobby page = MenuPageLobby.instance;
            // Clients cannot start, and neither can the host while a player is joining.
            return !IsHost || (page && page.joiningPlayer);
        }

        private static bool ChatTyping()
        {
            ChatManager cm = ChatManager.instance;
            return cm && cm.chatActive;
        }

        private static void Input(Event ev, Vector2 mp, float now)
        {
            // Taper dans le chat : le clic du joueur ne doit manger ni le lancement de la
            // partie ni l'ouverture d'un reglage, et le clavier reste aux lettres du chat.
            if (ChatTyping())
            {
                // Only mouse events are consumed here; key events are left for the chat.
                if (ev.isMouse) ev.Use();
                return;
            }
            ModMenu.Btn[] btns = Buttons();
            // Gates both clicks and Enter.
            bool armed = now - since > 0.6f;

            int over = -1;
            for (int i = 0; i < btns.Length; i++)
                if (btns[i].Contains(mp)) over = i;

            if (ev.type == EventType.MouseMove || ev.type == EventType.MouseDrag)
            {
                // The hover sound plays only when the pointer enters a different button. Moving
                // off all buttons keeps sel, so the keyboard highlight stays put.
                if (over >= 0 && over != lastHover) { sel = over; ModMenu.Hover(); }
                lastHover = over;
            }
            if (ev.type == EventType.MouseDown)
            {
                // Rien ne s'active dans les 0,6 s qui suivent l'ouverture du salon.
                if (ev.button == 0 && over >= 0 && armed)
                { sel = over; Activate(btns[over].Id); }
                // Every mouse-down is consumed, even off the buttons or before arming, so none
                // reaches the game UI underneath.
                ev.Use();
            }
            else if (ev.type == EventType.KeyDown)
            {
                switch (ev.keyCode)
                {
                    case KeyCode.UpArrow: case KeyCode.LeftArrow:
                        // Wraps around: from 0, (0 + 6 - 1) % 6 selects 5. With no selection,
                        // either direction selects 0.
                        sel = sel < 0 ? 0 : (sel + btns.Length - 1) % btns.Length;
                        ModMenu.Hover(); ev.Use(); break;
                    case KeyCode.DownArrow: case KeyCode.RightArrow:
                        sel = sel < 0 ? 0 : (sel + 1) % btns.Length;
                        ModMenu.Hover(); ev.Use(); break;
                    case KeyCode.Return: case KeyCode.KeypadEnter:
                        // Enter is consumed only when it activated a button.
                        if (armed && sel >= 0 && sel < btns.Length) { Activate(btns[sel].Id); ev.Use(); }
                        break;
                }
            }
        }

        /// <summary>
        /// Each button calls the lobby page's own handler. Refused starts and leaving play the
        /// negative click.
        /// </summary>
        private static void Activate(int id)
        {
            MenuPageLobby page = MenuPageLobby.instance;
            if (!page) return;
            switch (id)
            {
                case BInvite:
                    ModMenu.Click(true);
                    page.ButtonInvite();
                    Plugin.Log.LogInfo("[Salon] inviter");
                    break;
                case BStart:
                    // A locked start only plays the refusal click; the screen itself shows the
                    // reason.
                    if (StartLocked()) { ModMenu.Click(false); break; }
                    ModMenu.Click(true);
                    Plugin.Log.LogInfo("[Salon] lancer la partie (" + rows.Count + " joueur(s))");
                    page.ButtonStart();
                    break;
                case BCustom:
                    ModMenu.Click(true);
                    page.ChangeColorButton();
                    break;
                case BSettings:
                    ModMenu.Click(true);
                    page.ButtonSettings();
                    break;
                case BLeave:
                    ModMenu.Click(false);
                    Plugin.Log.LogInfo("[Salon] quitter le salon");
                    page.ButtonLeave();
                    break;
                case BGameLobby:
                    ModMenu.Click(true);
                    // Hides the screen for this visit only; Draw then offers ReopenButton, and
                    // leaving the lobby menu clears the flag.
                    dismissed = true;
                    break;
            }
        }

        // Apres SALON DU JEU, un bouton en haut a droite reouvre l'ecran arcade.
        private static GUIStyle reopenStyle;

        private static void ReopenButton(Event ev)
        {
            // Sized against 1080p: a 228x44 button 22 px from the top and right edges, scaled by
            // 0.667 at 720p.
            float scale = Screen.height / 1080f;
            Rect r = new Rect(Screen.width - 250f * scale, 22f * scale, 228f * scale, 44f * scale);
            bool over = r.Contains(ev.mousePosition);
            if (ev.type == EventType.MouseDown && ev.button == 0 && over)
            {
                // The next event shows the screen again; since is unchanged, so input is already
                // armed.
                dismissed = false;
                ModMenu.Click(true);
                ev.Use();
                return;
            }
            if (ev.type != EventType.Repaint) return;
            int fontSize = Mathf.Max(10, Mathf.RoundToInt(20f * scale));
            // The style is rebuilt only when the resolution changes the font size.
            if (reopenStyle == null || reopenStyle.fontSize != fontSize)
                reopenStyle = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold, fontSize = fontSize };
            // A dark rounded fill, then a border 2 px wide at 1080p, brighter while hovered.
            GUI.DrawTexture(r, Texture2D.whiteTexture, ScaleMode.StretchToFill, true, 0f, new Color(0.05f, 0.03f, 0.06f, 0.9f), 0f, 8f * scale);
            GUI.DrawTexture(r, Texture2D.whiteTexture, ScaleMode.StretchToFill, true, 0f, over ? new Color(1f, 0.35f, 0.40f) : new Color(1f, 0.29f, 0.35f, 0.7f), 2f * scale, 8f * scale);
            reopenStyle.normal.textColor = over ? Color.white : new Color(1f, 0.75f, 0.78f);
            GUI.Label(r, "SALON CREATURE", reopenStyle);
        }

        // ----- rendu -----

        private static void Render(float now)
        {
            // Redraws the whole frame from scratch in virtual coordinates.
            TutoPix p = pix;
            p.NoClip();
            ModMenu.Background(p, now, false);

            float open = now - since;

            // bandeau d'en-tete : type de partie et compteur de joueurs
            for (int y = 0; y < 142; y++)
            {
                // Header shade fades from 0.55 at the top to about 0.065 at row 141.
                float a = 0.55f * (1f - y / 160f);
                p.Fill(0, y, 320, 1, 0x05040A, a);
            }
            p.Glow(160, 14, 52, 0xFF2A3A, 0.12f + 0.03f * Mathf.Sin(now * 2.4f));
            p.TextC("LE SALON", 160, 6, 0xFF4A5A, 3, 1f, true);

            bool publicLobby = GameManager.instance && GameManager.instance.lobbyType == GameManager.LobbyTypes.Public;
            // A capacity of 0 leaves out the " / cap" part.
            int cap = GameManager.instance ? GameManager.instance.maxPlayers : 0;
            string meta = (publicLobby ? "PARTIE PUBLIQUE" : "PARTIE PRIVEE") + "  -  "
                + rows.Count + (cap > 0 ? " / " + cap : "") + " JOUEUR" + (rows.Count > 1 ? "S" : "");
            p.TextC(meta, 160, 31, publicLobby ? 0x5FE3FFu : 0xFFD84Au, 1, 1f, true);

            // panneau des joueurs
            p.Fill(12, 44, 166, 79, 0x0D0A14, 0.88f);
            p.Box(12, 44, 166, 79, 0x50566A, 1f);
            p.Text("JOUEURS", 17, 48, 0x9AA0AD, 1);
            p.Fill(16, 57, 158, 1, 0x50566A, 1f);

            // At most seven rows fit, 9 px apart from y 61, so the last starts at y 115.
            int shown = Mathf.Min(rows.Count, 7);
            for (int i = 0; i < shown; i++)
            {
                Row r = rows[i];
                int y = 61 + i * 9;
                // Each row fades in over 0.4 s from its arrival.
                float fresh = arrivedAt.TryGetValue(r.Key, out float at) ? Mathf.Clamp01((now - at) / 0.4f) : 1f;
                if (r.Local) p.Fill(14, y - 1, 162, 9, 0x2A1418, 0.8f * fresh);
                p.Fill(18, y + 1, 5, 5, r.Color, fresh);
                if (r.Host) Crown(p, 26, y, fresh);
                p.Text(r.Name, r.Host ? 36 : 27, y, r.Local ? 0xFFFFFFu : 0xE8EAF2u, 1, fresh);
                if (!string.IsNullOrEmpty(r.Ping))
                {
                    // Ping is reparsed from its text ("84 MS" gives 84), then coloured by the
                    // bands under 90, under 180 and above.
                    int ms = ParseInt(r.Ping);
                    uint pc = ms < 0 ? 0x9AA0ADu : ms < 90 ? 0x4CFF7Au : ms < 180 ? 0xFF9A2Eu : 0xFF4A5Au;
                    // Right-aligned to x 173.
                    p.Text(r.Ping, 173 - TextW(r.Ping, 1), y, pc, 1, fresh);
                }
            }
            if (rows.Count > shown)
                p.TextC("+" + (rows.Count - shown) + " AUTRE(S)", 95, 114, 0x9AA0AD, 1);
            if (rows.Count <= 1)
            {
                // Zero to three dots, advancing twice a second and padded with spaces, so the
                // centred text keeps the same width.
                int dots = (int)(open * 2f) % 4;
                p.TextC("EN ATTENTE DE JOUEURS" + new string('.', dots) + new string(' ', 3 - dots), 95, 82, 0x50566A, 1);
                p.TextC("CLIQUE SUR *INVITER* !", 95, 97, 0x9AA0AD, 1);
            }

            // boutons
            p.Fill(182, 40, 130, 87, 0x0D0A14, 0.82f);
            p.Box(182, 40, 130, 87, Mul(0x50566A, 0.7f), 1f);
            ModMenu.Btn[] btns = Buttons();
            MenuPageLobby page = MenuPageLobby.instance;
            bool locked = StartLocked();
            for (int i = 0; i < btns.Length; i++)
            {
                ModMenu.Btn b = btns[i];
                // Highlight comes from sel; this works because array position equals Id.
                bool on = i == sel;
                int cx = b.X + b.W / 2;
                switch (b.Id)
                {
                    case BInvite:
                        if (on) p.Glow(cx, b.Y + b.H / 2f, 50f, 0xFFD84A, 0.15f);
                        ModMenu.Frame(p, b, on, true, 1f, 0xFFD84A);
                        p.TextC("INVITER", cx, b.Y + 5, on ? 0xFFFFFFu : 0xFFE9A0u, 1, 1f, true);
                        PlusIcon(p, b.X + 10, b.Y + b.H / 2, on ? 0xFFFFFFu : 0xFFD84Au);
                        break;
                    case BStart: // lancer la partie (hote), ou attente (client)
                        if (locked)
                        {
                            p.Fill(b.X, b.Y, b.W, b.H, 0x0D0A14, 0.9f);
                            p.Box(b.X, b.Y, b.W, b.H, 0x50566A, 1f);
                            // Tells a joining player apart from a client waiting for the host.
                            bool arriving = page && page.joiningPlayer;
                            int d = (int)(open * 2f) % 4;
                            p.TextC(arriving ? "UN JOUEUR ARRIVE" : "L'HOTE VA LANCER", cx, b.Y + 4, 0x9AA0AD, 1);
                            p.TextC(new string('.', d) + new string(' ', 3 - d), cx, b.Y + 12, 0x50566A, 1);
                        }
                        else
                        {
                            p.Glow(cx, b.Y + b.H / 2f, 36f, 0xFF2A3A, on ? 0.10f + 0.04f * Mathf.Sin(now * 5f) : 0.05f);
                            ModMenu.Frame(p, b, on, true);
                            p.TextC("LANCER LA PARTIE", cx, b.Y + 8, on ? 0xFFFFFFu : 0xFFD0D4u, 1, 1f, true);
                        }
                        break;
                    case BCustom:
                        ModMenu.Frame(p, b, on);
                        p.TextC("PERSONNALISER", cx, b.Y + 3, on ? 0xFFFFFFu : 0x9AA0ADu, 1);
                        break;
                    case BSettings:
                        ModMenu.Frame(p, b, on);
                        p.TextC("REGLAGES", cx, b.Y + 3, on ? 0xFFFFFFu : 0x9AA0ADu, 1);
                        break;
                    case BLeave:
                        ModMenu.Frame(p, b, on);
                        p.TextC("QUITTER", cx, b.Y + 3, on ? 0xFFFFFFu : 0x9AA0ADu, 1);
                        break;
                    case BGameLobby: // salon du jeu
                        p.Text("SALON DU JEU", b.X + 2, b.Y + 2, on ? 0xFFFFFFu : 0x50566Au, 1, 0.9f);
                        break;
                }
            }

            // les creatures : un rang au bas de l'ecran
            int n = Mathf.Max(1, rows.Count);
            // Slots are up to 26 px apart, shrinking to fit 230 px and centred on x 175. Four
            // players sit at 136, 162, 188 and 214; twelve are 19.2 px apart from x 69.6.
            float spacing = Mathf.Min(26f, 230f / n);
            float x0 = 175f - spacing * (n - 1) / 2f;
            for (int i = 0; i < rows.Count; i++)
            {
                Row r = rows[i];
                float fresh = arrivedAt.TryGetValue(r.Key, out float at) ? Mathf.Clamp01((now - at) / 1.6f) : 1f;
                // Run-in from x -20 over 1.6 s with ease-out: at half time the creature has
                // covered 75% of the way.
                float tx = Mathf.Lerp(-20f, x0 + i * spacing, 1f - (1f - fresh) * (1f - fresh));
                bool runIn = fresh < 1f;
                // Running alternates two sprites six times a second, offset per index. Once
                // arrived, the creature bobs 1 px and blinks now and then.
                bool step = Mathf.Repeat(now * 6f + i * 0.37f, 1f) < 0.5f;
                int y = 176 + ((!runIn && Mathf.Repeat(now * 1.1f + i * 0.29f, 1f) < 0.5f) ? 1 : 0);
                bool blink = !runIn && Mathf.Sin(now * 0.4f + i * 1.7f) > 0.75f;
                p.Spr(runIn ? (step ? TutoSprites.RobotA : TutoSprites.RobotB) : TutoSprites.RobotA,
                    Mathf.RoundToInt(tx), y, blink, r.Color);
                if (r.Host) Crown(p, Mathf.RoundToInt(tx) - 4, 155, 1f);
            }
            // les messages de chat : une bulle au-dessus de la tete de leur auteur
            for (int i = 0; i < rows.Count; i++)
                if (!string.IsNullOrEmpty(rows[i].Chat))
                {
                    // Bubbles sit over the final slot, not the animated position, so during a
                    // run-in a bubble waits where its author will stop.
                    int cx = Mathf.RoundToInt(x0 + i * spacing);
                    Bubble(p, rows[i].Chat, cx, 150, rows[i].Color);
                }
            // une silhouette en robe passe de temps en temps sur le bord gauche
            float window = Mathf.Repeat(now * 0.09f, 1f);
            if (window < 0.22f)
            {
                float a = Mathf.Sin(window / 0.22f * Mathf.PI);
                int sx = 22 + Mathf.RoundToInt(a * 9f);
                p.Glow(sx, 164, 12, 0xFF2A3A, 0.2f * a);
                p.Spr(TutoSprites.RobeA, sx, 176, true, 0xFF4A5A, a);
                p.Fill(18, 96, 4, 80, 0x040308, 1f);
            }

            // invite de chat ou message de team
            string prompt = page && page.chatPromptText ? Clean(page.chatPromptText.text, 30) : "";
            ChatManager cm = ChatManager.instance;
            if (cm && cm.chatActive)
            {
                // Typed text is clipped to 44 characters with a caret blinking twice a second. The
                // box is at least 120 px wide, grows with the text and stays centred.
                string typed = Clean(cm.chatMessage ?? "", 44) + (Mathf.Repeat(now * 2f, 1f) < 0.5f ? "_" : " ");
                int bw = Mathf.Max(120, TextW("> " + typed, 1) + 10);
                p.Fill(160 - bw / 2, 128, bw, 12, 0x05040A, 0.92f);
                p.Box(160 - bw / 2, 128, bw, 12, 0xFF4A5A, 1f);
                p.Text("> " + typed, 160 - bw / 2 + 5, 130, 0xFFFFFF, 1);
            }
            else if (prompt.Length > 0)
                p.TextC(prompt, 160, 130, 0x50566A, 1);

            p.Text("V3.10.1", 316 - TextW("V3.10.1", 1), 4, 0x50566A, 1, 0.8f);
        }

        /// <summary>
        /// Reads the first run of digits and stops at the next non-digit, so "ab12c3" gives 12;
        /// returns -1 when there is no digit.
        /// </summary>
        private static int ParseInt(string s)
        {
            int v = 0; bool found = false;
            foreach (char c in s)
                if (c >= '0' && c <= '9') { v = v * 10 + (c - '0'); found = true; }
                else if (found) break;
            return found ? v : -1;
        }

        private static void Crown(TutoPix p, int x, int y, float a)
        {
            // Crown base fades with a; the three spikes are plotted with Put.
            p.Fill(x, y + 4, 7, 3, 0xFFD84A, a);
            p.Put(x, y + 2, 0xFFD84A); p.Put(x, y + 3, 0xFFD84A);
            p.Put(x + 3, y + 1, 0xFFD84A); p.Put(x + 3, y + 2, 0xFFD84A); p.Put(x + 3, y + 3, 0xFFD84A);
            p.Put(x + 6, y + 2, 0xFFD84A); p.Put(x + 6, y + 3, 0xFFD84A);
        }

        private static void PlusIcon(TutoPix p, int cx, int cy, uint c)
        {
            p.Fill(cx - 3, cy - 1, 7, 2, c); p.Fill(cx - 1, cy - 3, 2, 7, c);
        }

        private static void Bubble(TutoPix p, string msg, int cx, int by, uint accent)
        {
            // Keeps at most two of Wrap's 18-column lines; a cut second line keeps 16 characters
            // plus "..".
            List<string> lines = Wrap(msg, 18);
            if (lines.Count > 2)
            {
                lines = lines.GetRange(0, 2);
                lines[1] = (lines[1].Length > 16 ? lines[1].Substring(0, 16) : lines[1]) + "..";
            }
            int bw = 0;
            foreach (string l in lines) bw = Mathf.Max(bw, TextW(l, 1));
            bw += 6;
            // Height is 9 px per line plus 3. Two lines give 21, so a bubble ending at 150 starts
            // at 129.
            int bh = lines.Count * 9 + 3;
            // Horizontally clamped so the bubble stays 2 px inside the 320-px frame, while the
            // tail stays at cx.
            int x = Mathf.Clamp(cx - bw / 2, 2, 320 - bw - 2);
            int y = by - bh;
            p.Fill(x, y, bw, bh, 0xF2F2F2);
            p.Box(x, y, bw, bh, accent, 1f);
            p.Fill(cx - 1, by, 3, 1, 0xF2F2F2);
            p.Put(cx, by + 1, 0xF2F2F2);
            for (int i = 0; i < lines.Count; i++)
                p.Text(lines[i], x + 3, y + 2 + i * 9, 0x0D0B14, 1);
        }

        private static void Upload()
        {
            // 320 RGBA32 pixels make 1280 bytes per row. Rows are reversed because Unity texture
            // data starts at the bottom row while pix row 0 is the top.
            int stride = 320 * 4;
            for (int y = 0; y < 180; y++)
                System.Buffer.BlockCopy(pix.Data, y * stride, flipped, (179 - y) * stride, stride);
            tex.LoadRawTextureData(flipped);
            tex.Apply(updateMipmaps: false);
        }

        private static void Init()
        {
            // Called on every shown event. Each object is created only when missing, and Unity's
            // null check recreates any that were destroyed.
            if (pix == null) { pix = new TutoPix(); flipped = new byte[pix.Data.Length]; }
            if (!tex)
            {
                tex = new Texture2D(320, 180, TextureFormat.RGBA32, false);
                tex.name = "CreatureLobby";
                // Point filtering keeps pixel edges hard when the box is scaled up.
                tex.filterMode = FilterMode.Point;
                tex.wrapMode = TextureWrapMode.Clamp;
                tex.hideFlags = HideFlags.HideAndDontSave;
            }
            if (!black)
            {
                black = new Texture2D(1, 1) { hideFlags = HideFlags.HideAndDontSave };
                black.SetPixel(0, 0, Color.black);
                black.Apply();
            }
            if (!scan)
            {
                scan = new Texture2D(1, 4, TextureFormat.RGBA32, false);
                scan.filterMode = FilterMode.Point;
                scan.wrapMode = TextureWrapMode.Repeat;
                scan.hideFlags = HideFlags.HideAndDontSave;
                // Four vertical texels, from darkest to clear, that the scanline overlay repeats
                // across each virtual row.
                scan.SetPixel(0, 0, new Color(0, 0, 0, 0.30f));
                scan.SetPixel(0, 1, new Color(0, 0, 0, 0.05f));
                scan.SetPixel(0, 2, new Color(0, 0, 0, 0));
                scan.SetPixel(0, 3, new Color(0, 0, 0, 0.05f));
                scan.Apply();
            }
        }

        // ----- captures automatiques du salon -----

        internal static bool AutoShot, AutoLaunch;
        /// <summary>
        /// autoStep advances 0, 1, 2 and is not reset.
        /// </summary>
        private static int autoStep;
        private static float autoAt = -1f;

        internal static void AutoTick()
        {
            if (!AutoShot || since < 0f || !Blocking) return;
            // The first tick while the screen is shown schedules the first shot 4 s later.
            if (autoAt < 0f) autoAt = Time.unscaledTime + 4f;
            if (autoStep == 0 && Time.unscaledTime >= autoAt)
            {
                autoStep = 1;
                // une capture, puis un message envoye dans le chat pour la capture suivante
                QuickStart.Shot("salon_1");
                if (ChatManager.instance)
                    ChatManager.instance.ForceSendMessage("Salut tout le monde, on lance ?");
            }
            else if (autoStep == 1 && Time.unscaledTime >= autoAt + 2.5f)
            {
                autoStep = 2;
                QuickStart.Shot("salon_2_chat");
                if (AutoLaunch)
                {
                    // L'ecran de chargement est observe pendant 30 s apres le lancement.
                    LoadScreen.ProbeUntil = Time.unscaledTime + 30f;
                    // Goes through Activate, so a client only gets the refusal click.
                    Activate(BStart);
                }
                // Cleared so later ticks return at once.
                AutoShot = false;
            }
        }
    }
}
