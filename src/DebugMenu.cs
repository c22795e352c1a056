/*
 * Builds a host-only test window with Unity's immediate-mode GUI, usable while a round runs or
 * while the waiting room is active. Update must run every frame: it times a held F11 key, flips
 * Open after five seconds, and while open keeps the cursor unlocked and aiming disabled. Draw runs
 * during GUI events, scales everything to a 1080p reference frame and hands the window body to
 * Body. Body shows either a single waiting-room page or a chip bar, a tab strip and one of six tab
 * pages, each calling debug hooks on other game systems. The slider and switch helpers write into
 * shared settings and request a host sync when an S setting changes; Styles must build the styles
 * and textures before any helper draws.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace NorteRix
{
    // Menu de TEST - hote seulement, pendant une manche ou dans la salle d'attente.
    // Menu graphique, pense pour être beau et facile a lire.
    internal static class DebugMenu
    {
        /// <summary>
        /// Read by Draw and flipped by Update. Also cleared by the X button, by Update when the
        /// menu is no longer allowed, and by buttons that start a cutscene.
        /// </summary>
        internal static bool Open;

        // maintenir F11 5 s ouvre/ferme le menu.
        private const float HoldSeconds = 5f;
        /// <summary>
        /// Unscaled time at which F11 went down, or -1 when no hold is being timed. Using unscaled
        /// time keeps the 5 s count independent of Time.timeScale.
        /// </summary>
        private static float holdSince = -1f;
        /// <summary>
        /// Set once a hold has toggled the menu, so keeping F11 down past 5 s toggles only once;
        /// only a fresh key press clears it.
        /// </summary>
        private static bool holdFired;

        /// <summary>
        /// A single scroll position shared by the waiting room and all six tabs; clicking a tab
        /// resets it to the top.
        /// </summary>
        private static Vector2 scroll;
        /// <summary>
        /// False until the first Draw, which centres the window once; after that the window keeps
        /// wherever dragging left it, clamped to the screen.
        /// </summary>
        private static bool placed;
        /// <summary>
        /// Word-wrapping copy of sText, built on first use by Wrap because sText only exists after
        /// Styles has run.
        /// </summary>
        private static GUIStyle sWrap;

        /// <summary>
        /// Index into Tabs; Body's switch maps 0 to 5 onto the tab methods in the same order.
        /// </summary>
        private static int tab;

        // palette - chaude et sombre.
        private static readonly Color Accent = new Color(1f, 0.62f, 0.24f);
        /// <summary>
        /// Calm tints the explorer chip and the positive buttons, Blood the creature chip, bad text
        /// and destructive buttons, Muted the secondary labels.
        /// </summary>
        private static readonly Color Calm = new Color(0.45f, 0.82f, 0.62f);
        private static readonly Color Blood = new Color(0.95f, 0.32f, 0.30f);
        private static readonly Color Muted = new Color(0.62f, 0.66f, 0.74f);

        /// <summary>
        /// The order here must match the cases in Body's switch, so a new tab needs an entry here
        /// and a case there.
        /// </summary>
        private static readonly string[] Tabs = { "Partie", "Souris", "Son", "Creature", "Carte", "Minis" };
        /// <summary>
        /// Only the starting values; Draw recomputes width and height from the screen every frame
        /// and sets x and y on the first frame.
        /// </summary>
        private static Rect win = new Rect(40, 70, 540, 10);
        /// <summary>
        /// All null until Styles runs on the first Draw; every drawing helper below reads them.
        /// </summary>
        private static GUIStyle sWin, sCard, sTitle, sHeader, sText, sTextDim, sTextBad, sMuted, sValue, sChip;
        private static GUIStyle sBtn, sBtnSmall, sBtnGood, sBtnBad, sTab, sTabOn, sTrack, sThumb;
        /// <summary>
        /// Both hold the same kind of 32 px white rounded texture, tinted at draw time through
        /// GUI.color; dot is the switch thumb, pill everything else.
        /// </summary>
        private static Texture2D pill, dot;
        /// <summary>
        /// Together with a live pill texture, tells Styles that the styles and textures are already
        /// built.
        /// </summary>
        private static bool styled;

        /// <summary>
        /// Opens a vertical group in the card style with an upper-cased header. Every Card needs a
        /// matching EndCard, or the GUILayout groups stop balancing and layout fails.
        /// </summary>
        private static void Card(string title)
        {
            GUILayout.BeginVertical(sCard);
            GUILayout.Label(title.ToUpperInvariant(), sHeader);
            GUILayout.Space(2);
        }
        /// <summary>
        /// Closes the group opened by Card and leaves an 8 px gap before the next card.
        /// </summary>
        private static void EndCard() { GUILayout.EndVertical(); GUILayout.Space(8); }

        /// <summary>
        /// Maximum width for wrapped labels: the window width minus 60 for the 14 px area insets on
        /// each side and the card padding. With an 820 px window, text wraps at 760 px.
        /// </summary>
        private static float ContentW => win.width - 60;

        /// <summary>
        /// Built once by ArrowTexture(48) on the first repaint that draws the cursor.
        /// </summary>
        private static Texture2D cursorTex;   // curseur dessine a la main

        // Accessible en cours de manche comme entre deux manches.
        internal static bool Allowed(CreatureManager m)
            => m.IsHost && (m.Active || WaitingDolls.Active);

        /// <summary>
        /// Runs every frame because Input.GetKeyDown is only true on the frame the key goes down.
        /// Example: F11 pressed at t=10 and held; at t=15 the difference reaches HoldSeconds, Open
        /// flips and holdFired blocks further flips until F11 is released and pressed again.
        /// </summary>
        internal static void Update(CreatureManager m)
        {
            // Outside a round or waiting room, or for a non-host, the menu is forced closed and
            // any hold in progress is dropped, so it cannot open the moment access returns.
            if (!Allowed(m)) { Open = false; holdSince = -1f; return; }
            // maintien de la touche F11 pendant HoldSeconds
            if (Input.GetKeyDown(KeyCode.F11)) { holdSince = Time.unscaledTime; holdFired = false; }
            // Releasing F11 before 5 s drops the timer, so a short tap followed by a later hold
            // starts counting again from the new press.
            if (!Input.GetKey(KeyCode.F11))
            {
                holdSince = -1f;
            }
            else if (holdSince >= 0f && !holdFired && Time.unscaledTime - holdSince >= HoldSeconds)
            {
                // Marked first so the toggle fires once per hold, not every frame after the 5 s
                // mark.
                holdFired = true;
                Open = !Open;
            }
            // The two calls below are repeated every frame the menu stays open; their short
            // duration arguments mean each call only covers a moment ahead.
            if (!Open) return;
            // Both singletons are checked with Unity's implicit bool, so a missing or destroyed
            // manager is skipped instead of throwing.
            if (CursorManager.instance) CursorManager.instance.Unlock(0.2f);
            if (InputManager.instance) InputManager.instance.DisableAiming(0.1f);
        }

        /// <summary>
        /// Does nothing unless the menu is open and still allowed. Between setting GUI.matrix and
        /// restoring it, all coordinates are in a 1080p-based reference frame.
        /// </summary>
        internal static void Draw(CreatureManager m)
        {
            if (!Open || !Allowed(m)) return;
            // Must come before any style is read; on every later call it returns at once.
            Styles();

            // Mise a l'echelle : le menu occupe presque tout l'ecran, meme en 1920x1080.
            // Toutes les coordonnees sont exprimees dans un repere 1080p ; on appliquera GUI.matrix une seule fois.
            float scale = Mathf.Max(1f, Screen.height / 1080f);
            // The previous matrix is kept so it can be restored after the window, leaving other
            // GUI drawn this frame unscaled.
            Matrix4x4 prevGui = GUI.matrix;
            GUI.matrix = Matrix4x4.Scale(new Vector3(scale, scale, 1));
            // Screen size in reference units. At 3840x2160 the scale is 2, giving 1920x1080; below
            // 1080 px high the scale stays 1 because of the Max, so small screens are not shrunk.
            float refW = Screen.width / scale, refH = Screen.height / scale;

            // Window fills the screen less an 80 px margin, within fixed limits: at 1920 reference
            // width, 1840 is clamped to 820; at 1080 reference height, 1000 is clamped to 900.
            win.width = Mathf.Clamp(refW - 80, 420, 820);
            win.height = Mathf.Clamp(refH - 80, 300, 900);
            // Centred only on the first frame: with an 820x900 window in 1920x1080, x = 550 and y
            // = 90.
            if (!placed) { placed = true; win.x = (refW - win.width) * 0.5f; win.y = (refH - win.height) * 0.5f; }

            // The fixed id lets Unity recognise the same window across frames; the returned rect
            // includes any drag done this event.
            win = GUI.Window(918273, win, id => Body(m), GUIContent.none, sWin);
            // Keeps the window inside the reference screen after a drag. The Max(0, ...) keeps the
            // upper bound non-negative when the window is larger than the screen area, pinning it
            // to 0 instead.
            win.x = Mathf.Clamp(win.x, 0, Mathf.Max(0, refW - win.width));
            win.y = Mathf.Clamp(win.y, 0, Mathf.Max(0, refH - win.height));
            // Restored after the window so the scale only applies to this menu.
            GUI.matrix = prevGui;
        }

        /// <summary>
        /// Runs inside the window, so all coordinates are relative to its top-left corner. W is
        /// read once at the top and used for the close button, the content area and the drag strip.
        /// </summary>
        static void Body(CreatureManager m)
        {
            float W = win.width;
            GUI.Label(new Rect(18, 12, 300, 24), "CREATURE", sTitle);
            // The subtitle starts 12 px after the title's measured width, so it follows the title
            // whatever the font size.
            GUI.Label(new Rect(18 + sTitle.CalcSize(new GUIContent("CREATURE")).x + 12, 15, 300, 20), "menu de test  -  v3.10.1", sMuted);
            // Closing here only clears Open; Update will not reopen the menu until F11 is held
            // another 5 s.
            if (GUI.Button(new Rect(W - 44, 10, 30, 28), "X", sBtn)) Open = false;

            // Salle d'attente : pas de manche → une seule page pour lancer la prochaine.
            if (!m.Active)
            {
                // Content area: 14 px side insets, starting 46 px down below the title strip, 58
                // px shorter than the window to allow for that strip and a bottom margin.
                GUILayout.BeginArea(new Rect(14, 46, W - 28, win.height - 58));
                WaitingRoom(m);
                GUILayout.EndArea();
                // The cursor is drawn after the content so it appears on top of it. The drag strip
                // covers the top 44 px except the right-hand 50 px, leaving the X button
                // clickable.
                DrawCursor();
                GUI.DragWindow(new Rect(0, 0, W - 50, 44));
                return;
            }

            GUILayout.BeginArea(new Rect(14, 46, W - 28, win.height - 58));
            GUILayout.BeginHorizontal();
            // Role chip for the local player: red for the creature, green for an explorer.
            Chip(m.IsLocalCreature ? "CREATURE" : "EXPLORATEUR", m.IsLocalCreature ? Blood : Calm);
            // Robe chip reads "joueur" when a player actor is the creature (CreatureActor > 0),
            // "IA" otherwise, and "absente" when no monster is present.
            Chip("Robe " + (m.MonsterPresent ? (m.CreatureActor > 0 ? "joueur" : "IA") : "absente"), Muted);
            Chip(Dolls.Enabled ? $"Poupees {m.Delivered}/{m.Goal}" : $"Orbes {m.Delivered}/{m.Goal}", Accent);
            Chip($"Score {HostLogic.ScoreCreature}-{HostLogic.ScoreExplorers}", Muted);
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();
            GUILayout.Space(8);
            GUILayout.BeginHorizontal();
            for (int i = 0; i < Tabs.Length; i++)
            {
                // Switching tabs also resets the scroll, so a new page opens at its top.
                if (GUILayout.Button(Tabs[i], i == tab ? sTabOn : sTab)) { tab = i; scroll = Vector2.zero; }
            }
            GUILayout.EndHorizontal();
            GUILayout.Space(8);

            // The horizontal scrollbar style is GUIStyle.none, so only a vertical scrollbar is
            // ever drawn.
            scroll = GUILayout.BeginScrollView(scroll, false, false, GUIStyle.none, GUI.skin.verticalScrollbar);
            switch (tab)
            {
                case 0: TabGame(m); break;
                case 1: TabMouse(m); break;
                case 2: TabSound(m); break;
                case 3: TabCreature(m); break;
                case 4: TabMap(m); break;
                case 5: TabMinis(m); break;
            }
            GUILayout.Space(6);
            GUILayout.EndScrollView();
            GUILayout.EndArea();
            DrawCursor();
            GUI.DragWindow(new Rect(0, 0, W - 50, 44));
        }

        /// <summary>
        /// The only page shown between rounds. It uses the same shared scroll field as the tabs and
        /// must close its scroll view before Body ends the area.
        /// </summary>
        static void WaitingRoom(CreatureManager m)
        {
            GUILayout.BeginHorizontal();
            Chip("SALLE D'ATTENTE", Accent);
            Chip($"Score {HostLogic.ScoreCreature}-{HostLogic.ScoreExplorers}", Muted);
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();
            GUILayout.Space(8);
            scroll = GUILayout.BeginScrollView(scroll, false, false, GUIStyle.none, GUI.skin.verticalScrollbar);
            Card("Entre deux manches");
            // A negative TimeLeft shows "-"; otherwise it is rounded up, so 4.2 s remaining shows
            // "dans 5 s".
            Stat("Prochaine manche", Lobby.TimeLeft >= 0 ? $"dans {Mathf.CeilToInt(Lobby.TimeLeft)} s" : "-");
            // Looked up only when a volunteer actor is set; a volunteer with no avatar found shows
            // "?".
            var v = Lobby.Volunteer > 0 ? Net.AvatarOf(Lobby.Volunteer) : null;
            // Without a volunteer, a lone player sees the role SoloCreatureRole gives them next
            // round; with other players the creature is shown as picked at random.
            Stat("Prochaine creature", Lobby.Volunteer > 0 ? (v ? v.playerName : "?")
                : (Net.Alone ? (m.SoloCreatureRole ? "moi" : "IA (je suis humain)") : "au hasard"));
            Row(() =>
            {
                if (Btn("Lancer la manche MAINTENANT", sBtnGood)) Lobby.DebugStartNow();
                if (Btn("+60 s d'attente")) Lobby.DebugAddTime(60);
            });
            Row(() =>
            {
                if (Btn("Recharger Creature.cfg (F9)")) m.ReloadConfig();
                // Only offered when playing alone. The button label names the role the click
                // switches to, not the current one.
                if (Net.Alone && Btn(m.SoloCreatureRole ? "Prochaine manche : HUMAIN" : "Prochaine manche : CREATURE"))
                {
                    // SoloHumain takes the current SoloCreatureRole value. The message then reads
                    // SoloCreatureRole after this write, so it reports the role as it stands once
                    // the setting has changed.
                    Cfg.SoloHumain.Value = m.SoloCreatureRole;
                    Hud.Message(m.SoloCreatureRole ? "Prochaine manche : tu seras la CREATURE" : "Prochaine manche : tu seras HUMAIN", 3f);
                }
            });
            // Tells a lone player they can also choose the creature role by entering the red
            // circle.
            if (Net.Alone) Note("Seul : entrer dans le cercle rouge = jouer la creature a la prochaine manche.");
            EndCard();
            GUILayout.Space(6);
            GUILayout.EndScrollView();
        }

        /// <summary>
        /// Main round page: round outcome, delivery count, props and effects, explorers, souls and
        /// bots. Many sections appear only when their feature flag (Gore, Dolls, Puppets, Telsarix,
        /// Hantise, Generators) is on. Closures passed to Row read local variables such as host,
        /// captured once at the top of each section.
        /// </summary>
        static void TabGame(CreatureManager m)
        {
            // En terre EXPLORATEUR : aller au cercle impie (l'hote) puis se sacrifier, depuis le menu de test.
            if (Gore.Enabled && !m.IsLocalCreature && Btn("ME TELEPORTER AU CERCLE IMPIE (rituel)", sBtnBad))
            { Hud.Message("[Test] " + Ritual.DebugGo(), 3f); }
            // Mourir de l'interieur : l'ame part dans le monde des morts.
            {
                // Die or revive shortcut shown above the cards, only for an explorer when puppets
                // are on and a local avatar exists.
                var pa = PlayerAvatar.instance;
                if (Puppets.Enabled && !m.IsLocalCreature && pa)
                {
                    // A living avatar gets the die button; a disabled (downed) one gets the revive
                    // button instead.
                    if (!pa.isDisabled)
                    {
                        if (Btn("MOURIR  ->  monde des morts (la manche continue)", sBtnBad))
                        {
                            // Set before the kill so the death is handled with the round kept
                            // running, as the comment on it says.
                            Souls.DebugKeepRound = true;   // la manche continue apres la mort
                            m.Host.DebugKill(pa);
                            Hud.Message("[Test] Tu meurs : ton ame arrive dans quelques secondes", 2.5f);
                            Plugin.Log.LogInfo("Creature : [Test] mort volontaire (monde des morts)");
                        }
                    }
                    else if (Btn("REVIVRE  (quitter le monde des morts)"))
                    {
                        // Any exception from Revive is caught and its message shown in the HUD
                        // instead of escaping the GUI call.
                        try { pa.Revive(false); Hud.Message("[Test] Tu reviens a la vie", 2f); }
                        catch (Exception e) { Hud.Message("[Test] impossible : " + e.Message, 3f); }
                    }
                }
            }
            // Captured once so every Row closure below uses the same host object.
            var host = m.Host;

            Card("Manche");
            Row(() =>
            {
                if (Btn("Victoire EXPLORATEURS", sBtnGood)) host.DebugExplorersWin();
                if (Btn("Victoire CREATURE", sBtnBad)) host.DebugCreatureWin();
                // Both ending buttons close the menu first, then set RitualWin to choose which
                // ending TutoPlayer.DebugEnding plays.
                if (Btn("Cinematique de fin (seule)")){ Open = false; Gore.RitualWin = false; TutoPlayer.DebugEnding(); }
                if (Btn("Fin du rituel (seule)")){ Open = false; Gore.RitualWin = true; TutoPlayer.DebugEnding(); }
            });
            Row(() =>
            {
                // Adds exactly one delivered point.
                if (Btn("+1 point livre")) host.DebugDeliver(1);
                // Brings delivery to one short of the goal: with a goal of 10 and 4 delivered it
                // adds 5, giving 9/10. Max(0, ...) turns a negative gap (already at or past goal -
                // 1) into a zero delivery.
                if (Btn("Objectif a 1 point de la fin")) host.DebugDeliver(Mathf.Max(0, m.Goal - 1 - m.Delivered));
            });
            Wrap(ExorcistTruck.DebugLine());
            // The switch shows "on" when DebugOff is false, so the stored value is the inverse of
            // what is drawn.
            ExorcistTruck.DebugOff = !Switch("Camion des exorcistes (decor + ecran)", !ExorcistTruck.DebugOff);
            // SliderE writes the BepInEx entry directly, with no host sync.
            SliderE("Volume du chant (camion)", Cfg.CamionVolume, 0f, 1f, "0.00");
            Row(() =>
            {
                if (!m.IsLocalCreature && Btn("Placer la vitrine (plan bleu)", sBtnGood))
                    Hud.Message("[Test] " + ExorcistTruck.DebugExhibitPlan(), 3f);
                if (Btn("Tourner la vitrine (90)"))
                    Hud.Message("[Test] " + ExorcistTruck.DebugExhibitTurn(), 3f);
                if (Btn("Vitrine : placement auto"))
                    Hud.Message("[Test] " + ExorcistTruck.DebugExhibitAuto(), 3f);
            });
            // The note text depends on whether a placement has been stored through the blue-plane
            // tool.
            Note(Cfg.VitrinePoseActive.B ? "Vitrine : endroit choisi (memorise pour toutes les cartes)."
                : "Vitrine : pres du cercle de craie. 'Placer la vitrine (plan bleu)' : un plan bleu suit ton regard (le bouton rouge est a sa droite), clic gauche pour la poser.");
            // One wrapped status line joining the red-eyes and creature-voice debug texts.
            Wrap(RedEyes.DebugLine() + "  |  " + CreatureVoice.DebugLine());
            Row(() =>
            {
                // The label switches between adding and removing the test dummy according to
                // RedEyes.HasMannequin.
                if (Btn(RedEyes.HasMannequin ? "Retirer le mannequin" : "Mannequin de test (devant moi)"))
                    Hud.Message("[Test] " + RedEyes.DebugMannequin(m, InFront()), 2f);
                // A negative DebugLevel means no override. Forcing starts from the current
                // Gore.Level clamped to 0..1; clicking again sets it back to -1.
                if (Btn(RedEyes.DebugLevel >= 0f ? "Yeux : vraie cruaute" : "Yeux : forcer la cruaute"))
                    RedEyes.DebugLevel = RedEyes.DebugLevel >= 0f ? -1f : Mathf.Clamp01(Gore.Level);
            });
            // The slider works in percent and the result is divided back: 40 on the slider stores
            // 0.4.
            if (RedEyes.DebugLevel >= 0f)
                RedEyes.DebugLevel = SliderRow("Cruaute vue par les yeux", RedEyes.DebugLevel * 100f, 0f, 100f, "0") / 100f;
            // Writes straight back to CreatureVoice.DebugSelf every frame, the same pattern every
            // Switch call here uses.
            CreatureVoice.DebugSelf = Switch("M'entendre avec la voix de la creature (micro)", CreatureVoice.DebugSelf);
            // Slider writes an S setting and requests a host sync when the value moves.
            Slider("Voix : grave", Cfg.VoixGrave, 0.4f, 1.2f, "0.00");
            Slider("Voix : portee (m)", Cfg.VoixPortee, 2f, 60f, "0");
            // Doll tools; the gore, telsarix and possession groups below nest under this check, so
            // they only appear when dolls are on.
            if (Dolls.Enabled)
            {
                Wrap(Dolls.DebugLine());
                Row(() =>
                {
                    if (Btn("Poupees : toutes essoufflees")) Dolls.DebugTireAll();
                    if (Btn("Poupee devant moi")) Hud.Message("[Test] " + Dolls.DebugSpawnFront(InFront()), 2f);
                });
                Row(() =>
                {
                    if (Btn("Faire couiner la plus proche (aura orange)")) Hud.Message("[Test] " + Dolls.DebugSqueak(), 2f);
                });
                Row(() =>
                {
                    if (Btn("La plus proche perd son ame (eau benite)")) Hud.Message("[Test] " + Dolls.DebugSoul(), 2f);
                });
                Row(() =>
                {
                    if (Btn("La plus proche prend feu (bucher)")) Hud.Message("[Test] " + Dolls.DebugIgnite(), 2f);
                });
                // Gore tools only show when both dolls and gore are enabled.
                if (Gore.Enabled)
                {
                    Wrap(Gore.DebugLine());
                    Row(() =>
                    {
                        if (Btn("Arracher un membre", sBtnBad)) Hud.Message("[Test] " + Dolls.DebugTear(false), 2f);
                        if (Btn("Arracher la tete", sBtnBad)) Hud.Message("[Test] " + Dolls.DebugTear(true), 2f);
                    });
                    Row(() =>
                    {
                        if (Btn("Choc (tache)")) Hud.Message("[Test] " + Dolls.DebugSplat(), 2f);
                        if (Btn("Tout recoudre", sBtnGood)) Hud.Message("[Test] " + Dolls.DebugSewAll(), 2f);
                    });
                    Row(() =>
                    {
                        if (Btn("A bout (morsure)")) Hud.Message("[Test] " + Dolls.DebugAgit(false), 2f);
                        if (Btn("A bout (secousse)")) Hud.Message("[Test] " + Dolls.DebugAgit(true), 2f);
                    });
                    Row(() =>
                    {
                        if (Btn("Me faire mordre")) Hud.Message("[Test] " + Dolls.DebugBite(), 2f);
                    });
                    Row(() =>
                    {
                        if (Btn("Cruaute +5", sBtnBad)) Hud.Message("[Test] " + Gore.DebugCruelty(m, 5f), 2f);
                        if (Btn("Petites mains (mur proche)")) Hud.Message("[Test] " + GoreWorld.DebugPrints(), 2f);
                        if (Btn("Mur qui suinte")) Hud.Message("[Test] " + GoreWorld.DebugOoze(), 2f);
                        if (Btn("Poupee pendue")) Hud.Message("[Test] " + GoreArt.DebugHang(), 2f);
                        if (Btn("Spectatrice")) Hud.Message("[Test] " + GoreAmbience.DebugWatcher(), 2f);
                    });
                    Wrap(WallEyes.DebugLine());
                    Row(() =>
                    {
                        // The m.IsHost checks always pass here, since Allowed already requires the
                        // host for the menu to be drawn.
                        if (m.IsHost && Btn("Oeil la ou je vise", sBtnBad)) Hud.Message("[Test] " + WallEyes.DebugHere(), 2f);
                        if (m.IsHost && Btn("Oeil pres de moi (hors de vue)", sBtnBad)) Hud.Message("[Test] " + WallEyes.DebugNear(m), 3f);
                    });
                    Wrap(Ritual.DebugLine());
                    Row(() =>
                    {
                        if (m.IsHost && Btn("Cruaute au maximum", sBtnBad)) Hud.Message("[Test] " + Gore.DebugCruelty(m, Gore.Max), 2f);
                        if (Btn("Aller au cercle impie")) Hud.Message("[Test] " + Ritual.DebugGo(), 3f);
                        if (m.IsHost && Btn("Replacer le cercle")) Hud.Message("[Test] " + Ritual.DebugReplace(), 3f);
                    });
                    Wrap(Desertion.DebugLine());
                    Row(() =>
                    {
                        // The label shows the desertion threshold as a whole percentage, for
                        // example 0.5 as "50 %".
                        if (m.IsHost && Btn("Cruaute a " + Mathf.RoundToInt(Desertion.Threshold * 100f) + " % (depart des exorcistes)", sBtnBad))
                            Hud.Message("[Test] " + Gore.DebugCruelty(m, Mathf.Max(0f, Desertion.Threshold * Gore.Max - Gore.Cruelty + 0.05f)), 2f);
                        // Ritual.DebugGo(1) goes to the second circle; the earlier calls without
                        // an argument go to the default one.
                        if (Btn("Aller au 2e cercle (bucher)")) Hud.Message("[Test] " + Ritual.DebugGo(1), 3f);
                    });
                    // Telsarix tools are nested under both the dolls and gore checks.
                    if (Telsarix.Enabled)
                    {
                        Wrap(Telsarix.DebugLine());
                        Row(() =>
                        {
                            // The label follows Dolls.HostPossessing, so the same button enters or
                            // leaves the nearest doll.
                            if (m.IsHost && Btn(Dolls.HostPossessing ? "Sortir de la poupee" : "Posseder la poupee la plus proche", sBtnBad))
                                Hud.Message("[Test] " + Dolls.DebugPossessNearest(), 3f);
                            if (m.IsHost && Btn("Poupee au COUTEAU devant moi", sBtnBad))
                                Hud.Message("[Test] " + Dolls.DebugSpawnArmed(InFront()), 3f);
                            if (m.IsHost && Btn("Armer la plus proche (telsarix)", sBtnBad))
                                Hud.Message("[Test] " + Dolls.DebugArmNearest(), 2f);
                            if (m.IsHost && Btn("Elles frappent tout de suite", sBtnBad))
                                Hud.Message("[Test] " + Dolls.DebugTelsarixReady(), 2f);
                            if (m.IsHost && Btn("Tout desarmer", sBtnGood))
                                Hud.Message("[Test] " + Dolls.DebugDisarmAll(), 2f);
                        });
                        Row(() =>
                        {
                            if (Btn("Me faire poignarder"))
                                Hud.Message("[Test] " + Telsarix.DebugStabMe(), 2f);
                            if (m.IsHost && Btn("Couteau de l'ombre devant moi"))
                                Hud.Message("[Test] " + Dolls.DebugKnifeHere(), 2f);
                            if (Btn("Aller a un couteau"))
                                Hud.Message("[Test] " + Telsarix.DebugGoKnife(), 2f);
                        });
                        Row(() =>
                        {
                            if (Btn("Aller au coffre le plus proche"))
                                Hud.Message("[Test] " + Telsarix.DebugGoChest(), 2f);
                            if (m.IsHost && Btn("Enfermer la telsarix la plus proche", sBtnGood))
                                Hud.Message("[Test] " + Dolls.DebugLockNearest(), 2f);
                        });
                        Row(() =>
                        {
                            if (m.IsHost && Btn("Coffre : plus que 12 s"))
                                Hud.Message("[Test] " + Dolls.DebugChestAlmost(), 2f);
                            if (m.IsHost && Btn("Ouvrir le coffre (comme la creature)", sBtnBad))
                                Hud.Message("[Test] " + Dolls.DebugChestOpen(), 2f);
                            if (m.IsHost && Btn("Replacer coffres et couteaux"))
                                Hud.Message("[Test] " + Dolls.DebugReplaceTelsarix(), 2f);
                        });
                    }
                }
                // Les possedantes : prochaine noyee marquee, me faire posseder, ange a tester seul.
                if (Hantise.Enabled)
                {
                    // Haunting status joined with the crucifix status on one wrapped line.
                    Wrap("Possedantes : " + Hantise.DebugLine() + "  |  " + Crosses.DebugLine());
                    Row(() =>
                    {
                        // DebugNext = 1 marks the next drowned doll as possessing and 0 as normal.
                        if (Btn("Prochaine noyee = POSSEDANTE", sBtnBad))
                            { Hantise.DebugNext = 1; Hud.Message("[Test] la prochaine poupee noyee sera possedante", 2f); }
                        if (Btn("Prochaine noyee = normale", sBtnGood))
                            { Hantise.DebugNext = 0; Hud.Message("[Test] la prochaine poupee noyee sera normale", 2f); }
                    });
                    Row(() =>
                    {
                        if (Btn("Me faire posseder", sBtnBad))
                            Hud.Message("[Test] " + Hantise.DebugPossessMe(m), 2f);
                        if (Btn("Liberer tout le monde"))
                            Hud.Message("[Test] " + Hantise.DebugFreeAll(m), 2f);
                        // The label shows the current state of DebugNoAngel and the click flips
                        // it.
                        if (Btn(Hantise.DebugNoAngel ? "Ange : COUPE" : "Ange : actif (seul)"))
                            Hantise.DebugNoAngel = !Hantise.DebugNoAngel;
                    });
                    Row(() =>
                    {
                        if (Btn("Crucifix le plus proche devant moi"))
                            Hud.Message("[Test] " + Crosses.DebugBring(InFront()), 2f);
                    });
                }
            }

            // Level and role controls sit at the end of the "Manche" card, after the feature
            // sections.
            Row(() =>
            {
                if (Btn("Nouveau niveau (F5)")) QuickStart.NewLevel();
                // Role switching is only offered when playing alone.
                if (Net.Alone && Btn(m.IsLocalCreature ? "Devenir HUMAIN" : "Devenir CREATURE")) m.ToggleSoloRole();
            });
            Row(() =>
            {
                if (Btn("Recharger Creature.cfg (F9)")) m.ReloadConfig();
                // Bot respawn is only offered to the local creature, and only while m.Bots.Alive
                // is not negative.
                if (m.IsLocalCreature && m.Bots.Alive >= 0 && Btn("Nouveaux bots (F11)")) { m.Bots.Respawn(m); Hud.Message("Nouvelle partie contre les bots", 2f); }
            });
            EndCard();

            // ---------------- EXPLORATEURS ----------------
            Card("Explorateurs");
            // Lays a fake downed ally at the point InFront finds.
            if (Btn("Faux allie a terre devant moi  (corps + reconstruction)")) host.DebugFakeBody(InFront());

            // Switch reads and writes HostLogic.DebugGod directly each frame.
            HostLogic.DebugGod = Switch("Je suis invincible (moi, l'hote)", HostLogic.DebugGod);

            // A negative LastStandLeft means no last-stand timer is running; otherwise it is
            // rounded up for display.
            float last = host.LastStandLeft;
            Note(last >= 0
                ? $"Dernier chasseur : chrono {Mathf.CeilToInt(last)} s"
                : "Dernier chasseur : pas de chrono (un faux allie a terre le declenche)");
            host.DebugForceLastStand = Switch("Forcer le chrono du dernier chasseur (meme seul)", host.DebugForceLastStand);
            // The 12 s button is greyed out when no timer runs (-1) or it is already at or below
            // 12 s, so the timer cannot be pushed upward. GUI.enabled is reset to true straight
            // after.
            GUI.enabled = last > 12f;
            if (Btn("Chrono a 12 s (tester la fin)")) host.DebugLastStandSeconds(12f);
            GUI.enabled = true;

            // Joueurs humains (la creature n'est pas proposee comme cible).
            if (GameDirector.instance)
            {
                // Lists every non-null player except the creature as a kill target.
                foreach (var p in GameDirector.instance.PlayerList)
                {
                    if (!p) continue;
                    // A player counts as the creature only when their actor matches a positive
                    // CreatureActor; with an AI creature (CreatureActor not above 0) no player is
                    // excluded.
                    bool creature = Net.ActorOf(p) == m.CreatureActor && m.CreatureActor > 0;
                    if (!creature)
                    {
                        // Downed players stay listed with an "(a terre)" label but the button is
                        // greyed out; GUI.enabled is restored after each row so it does not leak
                        // into later controls.
                        GUI.enabled = !p.isDisabled;
                        if (Btn((p.isDisabled ? "(a terre) " : "Tuer : ") + p.playerName + (p == PlayerAvatar.instance ? "  (moi)" : ""), sBtnBad))
                            host.DebugKill(p);
                        GUI.enabled = true;
                    }
                }
            }
            // Only a lone explorer sees this reminder about how a solo death is handled.
            if (Net.Alone && !m.IsLocalCreature)
                Note("Seul, ta mort termine la partie (regle du jeu) : utilise plutot le faux allie, ou active 'Mort sans fin de manche' (Ames).");
            EndCard();

            // ---------------- AMES ET VEILLEURS ----------------
            if (Puppets.Enabled)
            {
                // Soul and watcher card, shown only when puppets are enabled.
                Card("Ames et Veilleurs");
                var mine = Puppets.Mine;
                // Maps Souls.Current to text: None, Free and Puppet each have a label, and any
                // other mode is shown as captive.
                Stat("Moi", Souls.Current == Souls.Mode.None ? "vivant (ou pas encore ame)"
                    : Souls.Current == Souls.Mode.Free ? "AME libre"
                    : Souls.Current == Souls.Mode.Puppet ? "dans un VEILLEUR" : "CAPTIF de la creature");
                // Counts watchers with a non-zero Owner as inhabited.
                int habites = 0;
                foreach (var p in Puppets.List) if (p.Owner != 0) habites++;
                Stat("Veilleurs", $"{Puppets.List.Count} sur la carte, {habites} habite(s)");
                // Both timers are for the local actor. When both are running, the captive time is
                // shown in preference to the cooldown.
                float mineCd = Puppets.CooldownLeft(Net.LocalActor), captif = Puppets.CaptiveLeft(Net.LocalActor);
                if (mineCd > 0 || captif > 0)
                    Stat("Attente", captif > 0 ? $"captif {Mathf.CeilToInt(captif)} s"
                        : $"{Mathf.CeilToInt(mineCd)} s avant de reprendre un Veilleur");
                var meP = PlayerAvatar.instance;
                // Three cases: the creature is told to switch role, a living explorer gets the die
                // button, a downed explorer gets revive and replay.
                if (m.IsLocalCreature)
                    Note("Tu es la creature : passe en HUMAIN (onglet Partie) pour pouvoir mourir.");
                else if (meP && !meP.isDisabled)
                {
                    if (Btn("MOURIR  ->  monde des morts", sBtnBad))
                    {
                        // Set before the kill, as in the die button at the top of the tab, so the
                        // round continues after this death.
                        Souls.DebugKeepRound = true;
                        host.DebugKill(meP);
                        Hud.Message("[Test] Tu meurs : ton ame arrive dans quelques secondes", 2.5f);
                        Plugin.Log.LogInfo("Creature : [Test] mort volontaire (monde des morts)");
                    }
                }
                else if (meP && meP.isDisabled)
                {
                    // Deja mort : revenir a la vie ou revoir le film des morts.
                    Row(() =>
                    {
                        if (Btn("REVIVRE (quitter les morts)"))
                        {
                            // Revive failures are caught and their message shown in the HUD.
                            try { meP.Revive(false); Hud.Message("[Test] Tu reviens a la vie", 2f); }
                            catch (Exception e) { Hud.Message("[Test] impossible : " + e.Message, 3f); }
                        }
                        if (Btn("Revoir le film des morts"))
                        {
                            // The menu closes before the film starts, leaving the screen to the
                            // cutscene.
                            Open = false; TutoPlayer.Start(false, dead: true);
                        }
                    });
                }
                // Lets the keep-round flag be set by hand before dying some other way.
                Souls.DebugKeepRound = Switch("Mort sans fin de manche (tester l'ame seul)", Souls.DebugKeepRound);
                Row(() =>
                {
                    if (Btn("Veilleur devant moi"))
                    {
                        var c = Camera.main;
                        // The camera yaw plus 180 degrees turns the new watcher to face the
                        // camera; with no camera the yaw is 0.
                        Hud.Message("[Test] " + Puppets.DebugSpawnInFront(m, InFront(), c ? c.transform.eulerAngles.y + 180f : 0f), 2f);
                    }
                    if (Btn("Habiter le plus proche"))
                    {
                        var c = Camera.main;
                        // Search point is the camera position, or the world origin when there is
                        // no main camera.
                        Hud.Message("[Test] " + Puppets.DebugPossessNearest(m,
                            c ? c.transform.position : Vector3.zero, Net.LocalActor), 2f);
                    }
                });
                Row(() =>
                {
                    // The bool passed to DebugKillNearest picks the cause: true for the creature,
                    // false for a hunter.
                    if (Btn("Detruit par la CREATURE (festin)", sBtnBad))
                    {
                        var c = Camera.main;
                        Hud.Message("[Test] " + Puppets.DebugKillNearest(m,
                            c ? c.transform.position : Vector3.zero, true), 2f);
                    }
                    if (Btn("Ecrase par un chasseur", sBtnBad))
                    {
                        var c = Camera.main;
                        Hud.Message("[Test] " + Puppets.DebugKillNearest(m,
                            c ? c.transform.position : Vector3.zero, false), 2f);
                    }
                });
                // Reparation par des Veilleurs : IA autonome ou les miens.
                if (Generators.Enabled)
                {
                    // Repair tools are shown only when generators are enabled, inside the souls
                    // card.
                    Note("Reparation par un Veilleur : un faux mort habite un Veilleur et marche tout seul jusqu'au generateur casse.");
                    // With no blackout a short text; otherwise the broken index, repair progress
                    // as a rounded percentage, and the hunter and watcher repair counts.
                    string mg = !Generators.Blackout ? "aucun generateur casse"
                        : $"#{Generators.Broken} casse - {Mathf.RoundToInt(Generators.Progress * 100f)} % - chasseurs {Generators.Repairers}, Veilleurs {Generators.VeilleursRepairing}";
                    Stat("Generateur", mg);
                    Stat("Alerte creature", Generators.VeilleurAlert ? "OUI (orange chez la creature)" : "non");
                    // The slowness setting is shown rounded to a whole multiplier.
                    Stat("Veilleurs IA", $"{Puppets.AiCount()} en test - lenteur x{Mathf.RoundToInt(Cfg.VeilleurRepareLenteur.V)}");
                    Row(() =>
                    {
                        // Breaking is only allowed when nothing is broken (Broken < 0) and at
                        // least one generator exists; teleporting needs a blackout.
                        // DebugTeleport(-1) is the broken-generator target here.
                        GUI.enabled = Generators.Broken < 0 && Generators.Pos.Count > 0;
                        if (Btn("Casser le plus proche"))
                        {
                            var c = Camera.main;
                            Generators.DebugBreakNearest(c ? c.transform.position : Vector3.zero);
                        }
                        GUI.enabled = Generators.Blackout;
                        if (Btn("Aller au generateur casse")) Generators.DebugTeleport(-1);
                        GUI.enabled = true;
                    });
                    Row(() =>
                    {
                        if (Btn("Veilleur IA devant moi -> va reparer", sBtnGood))
                        {
                            var c = Camera.main;
                            // The true flag here spawns a new AI watcher at the InFront point
                            // facing the camera; the next button passes false with the camera
                            // position to send the nearest free watcher instead.
                            Hud.Message("[Test] " + Puppets.DebugAiRepair(m, InFront(),
                                c ? c.transform.eulerAngles.y + 180f : 0f, true), 3f);
                        }
                        if (Btn("Le Veilleur libre le + proche -> va reparer"))
                        {
                            var c = Camera.main;
                            Hud.Message("[Test] " + Puppets.DebugAiRepair(m,
                                c ? c.transform.position : Vector3.zero, 0f, false), 3f);
                        }
                    });
                    Row(() =>
                    {
                        // The stop button is greyed out while no AI watcher exists.
                        GUI.enabled = Puppets.AiCount() > 0;
                        if (Btn("Arreter les Veilleurs IA")) Hud.Message($"[Test] {Puppets.DebugAiStop(m)} Veilleur(s) IA arretes", 2f);
                        GUI.enabled = true;
                    });
                    // A creature already sees the creature view, so the switch is only offered to
                    // explorers.
                    if (!m.IsLocalCreature) Generators.DebugCreatureView = Switch("Voir comme la creature (generateur orange = alerte)", Generators.DebugCreatureView);
                    Slider("Lenteur d'un Veilleur (x)", Cfg.VeilleurRepareLenteur, 1f, 20f, "0");
                    Slider("Duree de reparation d'un chasseur (s)", Cfg.GenReparation, 1f, 60f, "0");
                }
                EndCard();
            }

            // ---------------- BOTS ----------------
            if (m.Bots.Alive > 0)
            {
                // Bot card shown only while at least one bot is alive; its title shows the live
                // count.
                Card($"Bots ({m.Bots.Alive} en vie)");
                Row(() =>
                {
                    if (Btn("Tous minuscules (12 s)"))
                        Hud.Message($"[Test] {m.Bots.DebugShrinkAll()} bot(s) retrecissent", 3f);
                    // Bots can only be sent to repair during a blackout.
                    GUI.enabled = Generators.Blackout;
                    if (Btn("Aller reparer")) Hud.Message($"[Test] {m.Bots.DebugGoRepair()} bot(s) vont au generateur", 3f);
                    GUI.enabled = true;
                });
                EndCard();
            }
        }

        /// <summary>
        /// Mouse-related page: the local explorer's size and energy, the mouse skin and squeaks,
        /// rat balls and rat holes. The first card is only shown when the local player is not the
        /// creature.
        /// </summary>
        static void TabMouse(CreatureManager m)
        {
            var host = m.Host;

            if (!m.IsLocalCreature)
            {
                Card("Moi : minuscule, energie, lampe");
                var pcm = PlayerController.instance;
                // The size and energy readout is skipped when there is no player controller.
                if (pcm)
                {
                    Stat("Taille", $"{Small.LocalScale:0.00}  ({(Small.LocalWant ? "minuscule" : "normale")})");
                    // The bar shows current/start energy; a zero EnergyStart shows an empty bar
                    // instead of dividing by zero.
                    Bar("Energie", pcm.EnergyStart > 0 ? pcm.EnergyCurrent / pcm.EnergyStart : 0f,
                        $"{pcm.EnergyCurrent:0} / {pcm.EnergyStart:0}");
                }
                Small.DebugInfinite = Switch("Energie infinie (rester minuscule sans limite)", Small.DebugInfinite);
                Row(() =>
                {
                    // Btn comes first in each test so the button is drawn even when pcm is
                    // missing; the && then skips the write.
                    if (Btn("Energie 0") && pcm) pcm.EnergyCurrent = 0f;
                    if (Btn("Energie 5") && pcm) pcm.EnergyCurrent = 5f;
                    if (Btn("Energie pleine") && pcm) pcm.EnergyCurrent = pcm.EnergyStart;
                });
                if (Btn(Lamp.LocalOff ? "Rallumer ma lampe (= clic droit)" : "Eteindre ma lampe (= clic droit)")) Lamp.DebugToggle();
                Slider("Taille minuscule", Cfg.PetitTaille, 0.03f, 0.6f, "0.00");
                Slider("Energie / s (minuscule)", Cfg.PetitConso, 0.1f, 10f, "0.0");
                // SwitchS turns an S setting into a switch that stores 1 or 0 and asks the host to
                // sync.
                SwitchS("Orbes trop grosses pour une souris", Cfg.PetitSansOrbes);
                EndCard();
            }

            // ---------------- SKIN DE SOURIS + CRIS ----------------
            Card("Skin de souris + cris");
            // The value before the switch is kept so turning the preview on can be detected as a
            // change.
            bool prevPrev = MouseSkin.DebugPreview;
            MouseSkin.DebugPreview = Switch("APERCU : mannequin de moi avec le skin, devant moi", MouseSkin.DebugPreview);
            // Turning the preview on clears ball mode and places the dummy in front of the player.
            if (MouseSkin.DebugPreview && !prevPrev) { MouseSkin.DebugPreviewBall = false; MouseSkin.PlacePreview(); }
            if (MouseSkin.DebugPreview)
            {
                MouseSkin.DebugPreviewTiny = Switch("Mannequin a la vraie taille minuscule", MouseSkin.DebugPreviewTiny);
                MouseSkin.DebugPreviewStill = Switch("Mannequin immobile", MouseSkin.DebugPreviewStill);
                if (Btn("Replacer le mannequin devant moi")) MouseSkin.PlacePreview();
            }
            MouseSkin.DebugForce = Switch("Skin sur tout le monde, meme a taille normale", MouseSkin.DebugForce);
            SwitchS("Skin souris actif en jeu", Cfg.SkinSouris);
            Row(() =>
            {
                if (Btn("Ecouter le cri (squik squik)")) Squeak.DebugPlay();
                if (m.Bots.Alive > 0 && Btn("Bots minuscules (cris)"))
                    Hud.Message($"[Test] {m.Bots.DebugShrinkAll()} bot(s) retrecissent", 3f);
            });
            SwitchS("Cris de souris actifs", Cfg.CriSouris);
            Slider("Portee des cris (m)", Cfg.CriSourisPortee, 3f, 60f, "0");
            SliderE("Volume des cris (personnel)", Cfg.SourisVolume, 0f, 1f, "0.00");
            EndCard();

            // ---------------- BOULES A RAT ----------------
            Card("Boules a rat");
            // The ball switch shows "on" only when the preview is on and in ball mode.
            bool prevBall = MouseSkin.DebugPreview && MouseSkin.DebugPreviewBall;
            bool ball = Switch("APERCU : moi en souris dans une boule (elle roule)", prevBall);
            // Changing the ball switch sets both flags together, so turning it off also ends the
            // whole preview; turning it on also places the dummy.
            if (ball != prevBall)
            {
                MouseSkin.DebugPreviewBall = ball;
                MouseSkin.DebugPreview = ball;
                if (ball) MouseSkin.PlacePreview();
            }
            if (ball)
            {
                MouseSkin.DebugPreviewStill = Switch("Arreter le mannequin (boule immobile)", MouseSkin.DebugPreviewStill);
                if (Btn("Replacer devant moi")) MouseSkin.PlacePreview();
            }
            int occupied = 0;
            // Counts balls with a non-zero Rider as occupied.
            foreach (var b in RatBalls.List) if (b.Rider != 0) occupied++;
            Stat("Sur la carte", $"{RatBalls.List.Count} boule(s), {occupied} occupee(s), {RatBalls.Pending} en attente de reapparition");
            Stat("Moi", RatBalls.Riding ? "DANS UNE BOULE" : "dehors");
            Row(() =>
            {
                if (Btn("Poser une boule devant moi"))
                    Hud.Message("[Test] " + RatBalls.DebugSpawnInFront(m, InFront()), 2f);
                if (!m.IsLocalCreature && Btn("Aller a la plus proche")) RatBalls.DebugGoNearest();
            });
            Row(() =>
            {
                // Breaking your own ball is only possible while riding one; GUI.enabled is reset
                // right after so the next buttons stay active.
                GUI.enabled = RatBalls.Riding;
                if (Btn("Briser ma boule", sBtnBad)) RatBalls.DebugBreakMine();
                GUI.enabled = true;
                if (Btn("Replacer les boules")) Hud.Message("[Test] " + RatBalls.DebugReplace(m), 2f);
                if (Btn("Briser toutes", sBtnBad)) Hud.Message("[Test] " + RatBalls.DebugBreakAll(m), 3f);
            });
            SwitchS("Boules actives", Cfg.BoulesActives);
            Slider("Vitesse dans la boule (x)", Cfg.BoulesVitesse, 1f, 6f, "0.0");
            Slider("Vitesse de choc (m/s)", Cfg.BoulesVitesseChoc, 0.5f, 10f, "0.0");
            Slider("Casse si lancee a (m/s)", Cfg.BoulesCasseLancer, 2f, 20f, "0.0");
            Slider("Reapparition (s)", Cfg.BoulesReapparition, 5f, 300f, "0");
            Slider("Bruit du bris (m)", Cfg.BoulesBruit, 0f, 60f, "0");
            EndCard();

            // ---------------- TROUS DE RAT ----------------
            Card("Trous de rat");
            // holes is the live list; the counts and rows below index it directly.
            var holes = RatHoles.List;
            int bouches = 0;
            // A hole counts as blocked while its BlockLeft time is above zero.
            for (int i = 0; i < holes.Count; i++) if (RatHoles.BlockLeft(i) > 0f) bouches++;
            string inside = RatHoles.InsideNames();
            Stat("Trous", $"{holes.Count}  (libres {holes.Count - bouches}, bouches {bouches})");
            Stat("Dans les terriers", inside.Length > 0 ? inside : "personne");
            // Shown only while the local player is in a rat hole. The entry index is shown from 1;
            // the auto-exit delay is clamped at zero and rounded up.
            if (RatHoles.Busy) Stat("Moi", $"{RatHoles.LocalPhase} (entree #{RatHoles.EntryHole + 1}{(RatHoles.InMap ? $", sortie auto dans {Mathf.CeilToInt(Mathf.Max(0f, RatHoles.MapUntil - Time.time))} s" : "")})");
            RatHoles.DebugTrack = Switch("Traquer en temps reel (reperes a travers les murs)", RatHoles.DebugTrack);
            Row(() =>
            {
                if (!m.IsLocalCreature && Btn("Aller au plus proche"))
                    RatHoles.DebugGoTo(RatHoles.DebugNearest());
                if (!m.IsLocalCreature && Btn("Aller au suivant")) RatHoles.DebugTeleport();
            });
            Row(() =>
            {
                if (Btn("Deboucher tous")) RatHoles.DebugClearRubble();
                if (Btn("Boucher tous")) RatHoles.DebugBlockAll();
                if (Btn("Replacer")) RatHoles.DebugReplace();
            });
            // Distances are measured from the camera, or the origin when there is no main camera.
            var myP = Camera.main ? Camera.main.transform.position : Vector3.zero;
            for (int i = 0; i < holes.Count; i++)
            {
                float left = RatHoles.BlockLeft(i);
                int secs = Mathf.CeilToInt(left);
                // Remaining blocked time as minutes:seconds: 125 s is shown as "2:05".
                string state = left > 0f ? $"gravats {secs / 60}:{secs % 60:00}" : "libre";
                GUILayout.BeginHorizontal();
                // A hole more than 2.5 m above or below the camera is labelled as on another
                // floor.
                GUILayout.Label($"#{i + 1}   {Vector3.Distance(myP, holes[i].Pos):0} m   {state}"
                    + (Mathf.Abs(holes[i].Pos.y - myP.y) > 2.5f ? "   (autre etage)" : ""), sText, GUILayout.Width(300));
                // Teleport buttons are hidden for the creature.
                if (!m.IsLocalCreature && GUILayout.Button("Y aller", sBtnSmall, GUILayout.Width(70))) RatHoles.DebugGoTo(i);
                // The second argument is true for a free hole, so one button blocks a free hole or
                // clears a blocked one.
                if (GUILayout.Button(left > 0f ? "Deboucher" : "Boucher", sBtnSmall, GUILayout.Width(86))) RatHoles.DebugBlock(i, left <= 0f);
                GUILayout.EndHorizontal();
            }
            EndCard();
        }

        /// <summary>
        /// Hearing rules, live noise state and the creature's view of sounds. Each Slider and
        /// SwitchS here edits an S setting that is synced from the host.
        /// </summary>
        static void TabSound(CreatureManager m)
        {
            var host = m.Host;
            // ---------------- BRUITS ET ECOUTE ----------------
            Card("Regles d'ecoute (cache-cache)");
            Slider("Course entendue a (m)", Cfg.EcouteCourse, 0f, 60f, "0");
            Slider("Bruits du jeu entendus a (m)", Cfg.EcouteBruit, 0f, 80f, "0");
            SwitchS("Attraper / porter un objet fait du bruit", Cfg.BruitPriseActif);
            Slider("Attraper un objet (m)", Cfg.BruitPrise, 0f, 60f, "0");
            Slider("Porter un objet (m)", Cfg.BruitPort, 0f, 60f, "0");
            Slider("Un bruit toutes les (s) en portant", Cfg.BruitPortIntervalle, 0.5f, 15f, "0.0");
            SwitchS("Pousser une porte d'un coup fait du bruit", Cfg.BruitPorteActif);
            Slider("Porte poussee (m)", Cfg.BruitPorte, 0f, 60f, "0");
            Slider("Vitesse d'une porte bruyante (rad/s)", Cfg.BruitPorteVitesse, 0.3f, 10f, "0.0");
            EndCard();

            Card("En direct");
            int myA = Net.LocalActor;
            // Hidden is checked before Revealed, so an actor in both sets shows as silent.
            if (!m.IsLocalCreature) Stat("Moi", m.Hidden.Contains(myA) ? "SILENCIEUX" : m.Revealed.Contains(myA) ? "REVELE" : "audible");
            Stat("Concentration", host.Focusing ? "EN COURS (tout ce qui bouge s'entend)" : "non");
            // Seconds since the last action noise; the entry is shown only when a noise name
            // exists and it is less than 600 s old.
            float sine = Time.time - HostLogic.LastNoiseAt;
            Stat("Dernier bruit d'action", HostLogic.LastNoise.Length > 0 && sine < 600f
                ? $"{HostLogic.LastNoise}  (il y a {sine:0} s)" : "aucun");
            if (!m.IsLocalCreature && Btn("Faire un bruit d'action ici (test de ma barre)"))
                host.ExternalNoise(PlayerAvatar.instance ? PlayerAvatar.instance.transform.position : InFront(), myA, 20f, "bruit de test");
            EndCard();

            Card("Ce que voit la creature");
            SwitchS("Sons = FUMEE (sinon silhouettes)", Cfg.FumeeDeSon);
            // The smoke test button is enabled only for the local creature; for others it is
            // greyed and its label says so.
            GUI.enabled = m.IsLocalCreature;
            if (Btn("Fumee de test devant moi" + (m.IsLocalCreature ? "" : "  (en creature)")))
            {
                Vector3 p = InFront();
                // Two test smokes 4 m apart along world X, with different arguments, so they can
                // be compared side by side.
                SoundSmoke.Add(p, 1, 1);
                SoundSmoke.Add(p + Vector3.right * 4f, 0, 2);
            }
            GUI.enabled = true;
            Slider("Duree d'une fumee / silhouette (s)", Cfg.DureeFantome, 1f, 30f, "0");
            EndCard();
        }

        /// <summary>
        /// Creature page: spawn and control of the Robe, cooldown reset, skin switch, and ability
        /// tuning sliders.
        /// </summary>
        static void TabCreature(CreatureManager m)
        {
            var host = m.Host;

            // ---------------- LA ROBE ----------------
            Card("La Robe");
            Row(() =>
            {
                if (Btn("Apparaitre maintenant")) host.DebugSpawnRobeNow();
                // Bringing the creature over needs it to be present and the local player not to be
                // it.
                GUI.enabled = m.MonsterPresent && !m.IsLocalCreature;
                if (Btn("L'amener devant moi (F10)")) m.BringCreature();
                GUI.enabled = true;
            });
            Row(() =>
            {
                if (Btn("Forcer un cri")) host.DebugScream();
                // The AI focus button only works when CreatureActor is negative.
                GUI.enabled = m.CreatureActor < 0;
                if (Btn("Concentration de l'IA")) host.DebugAiFocus();
                GUI.enabled = true;
            });
            if (Btn("Recharger griffes, concentration, endurance")) host.DebugResetCooldowns();
            // The label names the current skin and the one a click switches to.
            if (Btn(RobeSkin.Enabled ? "Skin : Soeur Agathe (cliquer = origine)" : "Skin : origine (cliquer = Soeur Agathe)"))
                RobeSkin.DebugToggle();
            EndCard();

            Card("Capacites");
            Slider("Concentration : duree max (s)", Cfg.ConcDureeMax, 1f, 20f, "0.0");
            Slider("Concentration : recharge (s)", Cfg.ConcRecharge, 0f, 120f, "0");
            Slider("Portee des griffes (m)", Cfg.PorteeAttaque, 0.5f, 5f, "0.0");
            Slider("Recuperation apres attaque (s)", Cfg.RecuperationAttaque, 0.2f, 8f, "0.0");
            SwitchS("Un coup de griffe = a terre", Cfg.CoupMortel);
            // SwitchE writes a local BepInEx bool, without a host sync.
            SwitchE("Camera de la creature sans secousse (personnel)", Cfg.CameraSansSecousse);
            EndCard();
        }

        /// <summary>
        /// Map page: generators and blackout, doors, the lore book, the pyre screen, the extractor
        /// room and the teleporter.
        /// </summary>
        static void TabMap(CreatureManager m)
        {
            // ---------------- GENERATEURS ET NOIR TOTAL ----------------
            if (Generators.Enabled)
            {
                Card("Generateurs / noir total");
                // Status text in priority order: no generators, a broken one with repair progress,
                // the remaining lock delay, or intact and breakable.
                string state = Generators.Pos.Count == 0 ? "aucun generateur place"
                    : Generators.Blackout ? $"#{Generators.Broken} CASSE  -  reparation {Mathf.RoundToInt(Generators.Progress * 100f)} %  -  reparateurs {Generators.Repairers}"
                    : Generators.LockNow > 0f ? $"intacts, verrouilles encore {Generators.LockNow:0} s" : "intacts, la creature peut en casser un";
                Stat($"{Generators.Pos.Count} generateur(s)", state);
                // The progress bar is shown only during a blackout.
                if (Generators.Blackout) Bar("Reparation", Generators.Progress, $"{Mathf.RoundToInt(Generators.Progress * 100f)} %");
                Vector3 myG = PlayerAvatar.instance ? PlayerAvatar.instance.transform.position : Vector3.zero;
                // One row per generator with its distance from the avatar. Indices start at 0
                // here, unlike rat holes which start at 1.
                for (int i = 0; i < Generators.Pos.Count; i++)
                {
                    GUILayout.BeginHorizontal();
                    GUILayout.Label($"#{i}   {Vector3.Distance(myG, Generators.Pos[i]):0} m{(i == Generators.Broken ? "   CASSE" : "")}",
                        i == Generators.Broken ? sTextBad : sText, GUILayout.Width(300));
                    // Any generator can be broken only while none is broken; GUI.enabled is
                    // restored before the teleport button.
                    GUI.enabled = Generators.Broken < 0;
                    if (GUILayout.Button("Casser", sBtnSmall, GUILayout.Width(70))) Generators.Break(i);
                    GUI.enabled = true;
                    if (GUILayout.Button("Y aller", sBtnSmall, GUILayout.Width(86))) Generators.DebugTeleport(i);
                    GUILayout.EndHorizontal();
                }
                Row(() =>
                {
                    // Breaking from the Robe's position needs the monster to be present, since
                    // m.Monster's transform is read in the click.
                    GUI.enabled = Generators.Broken < 0 && m.MonsterPresent;
                    if (Btn("La Robe casse le plus proche")) Generators.DebugBreakNearest(m.Monster.transform.position);
                    // The progress and repair buttons only work during a blackout.
                    GUI.enabled = Generators.Blackout;
                    if (Btn("+25 %")) Generators.DebugAddProgress(0.25f);
                    if (Btn("Reparer", sBtnGood)) Generators.DebugRepair();
                    GUI.enabled = true;
                });
                Row(() =>
                {
                    // The delay reset is enabled only while a lock is running; replacing needs no
                    // broken generator.
                    GUI.enabled = Generators.LockNow > 0f;
                    if (Btn("Annuler le delai")) Generators.DebugResetLock();
                    GUI.enabled = Generators.Broken < 0;
                    if (Btn("Replacer")) Generators.DebugReplace();
                    GUI.enabled = true;
                });
                if (!m.IsLocalCreature) Generators.DebugCreatureView = Switch("Voir les silhouettes comme la creature", Generators.DebugCreatureView);
                Slider("Noirceur (explorateurs)", Cfg.GenNoirceur, 0f, 1f, "0.00");
                Slider("Visibilite silhouettes (creature)", Cfg.GenVisibilite, 0f, 3f, "0.0");
                Slider("Duree de reparation (s)", Cfg.GenReparation, 1f, 60f, "0");
                SliderE("Ronronnement : portee (m, personnel)", Cfg.GenPortee, 1f, 30f, "0.0");
                SliderE("Ronronnement : volume (personnel)", Cfg.GenVolume, 0f, 1f, "0.00");
                EndCard();
            }

            // ---------------- PORTES ----------------
            Card("Portes");
            // Door actions search from the avatar's position, or the world origin when there is no
            // avatar.
            Vector3 myD = PlayerAvatar.instance ? PlayerAvatar.instance.transform.position : Vector3.zero;
            Row(() =>
            {
                if (Btn("Casser la plus proche")) Hud.Message("[Test] " + DoorRepair.DebugBreakNearest(myD), 4f);
                if (Btn("Detruire", sBtnBad)) Hud.Message("[Test] " + DoorRepair.DebugDestroyNearest(myD), 4f);
                if (Btn("Reconstruire tout", sBtnGood)) Hud.Message($"[Test] {DoorRepair.DebugRebuildAll()} porte(s) reconstruite(s)", 3f);
            });
            EndCard();

            // ---------------- LIVRE ----------------
            Card("Livre (registre de Soeur Agathe)");
            // Only an explorer gets the teleport button; the creature gets a text hint instead.
            if (!m.IsLocalCreature) { if (Btn("Aller devant le livre")) Hud.Message("[Test] " + LoreBook.DebugTeleport(), 3f); }
            else GUILayout.Label("Passe en explorateur (F6) pour aller lire le livre.");
            EndCard();

            // ---------------- BUCHER - ECRAN ----------------
            Card("Bucher (remplace l'extracteur)");
            if (Btn("Ecran : pouce leve")) Hud.Message("[Test] " + ExtractorFace.DebugApprove(), 2f);
            if (!m.IsLocalCreature && Btn("Aller devant l'ecran du bucher"))
            {
                var lp = PlayerController.instance;
                // DebugView gives a viewing position and a target point, and returns false when
                // there is no pyre screen.
                if (lp && ExtractorFace.DebugView(out Vector3 ep, out Vector3 et))
                {
                    lp.transform.position = ep;
                    // Both the transform and the rigidbody are moved and the velocity zeroed, so
                    // the player lands in place instead of sliding.
                    if (lp.rb) { lp.rb.position = ep; lp.rb.linearVelocity = Vector3.zero; }
                    // Aims from a point 1.5 m above the arrival spot toward the screen; any
                    // exception from the camera call is swallowed.
                    try { CameraAim.Instance.SetPlayerAim(Quaternion.LookRotation((et - (ep + Vector3.up * 1.5f)).normalized), true); } catch { }
                }
                else Hud.Message("[Test] pas d'ecran de bucher", 2f);
            }
            EndCard();

            // ---------------- SALLE DE L'EXTRACTEUR ----------------
            Card("Salle de l'extracteur");
            // The sanctuary teleport is only offered to an explorer.
            if (!m.IsLocalCreature && Btn("Aller voir le voile bleu (entree de la salle)")) Sanctuary.DebugTeleport();
            EndCard();

            // ---------------- TELEPORTEUR ----------------
            Card("Teleporteur (2e sanctuaire)");
            Note(Telepods.DebugLine());
            Row(() =>
            {
                // The first machine's label depends on whether the teleporter is in the truck.
                if (!m.IsLocalCreature && Btn(Telepods.InTruck ? "Machine camion" : "Machine extracteur")) Telepods.DebugGoTo(0);
                if (!m.IsLocalCreature && Btn("Machine 2e salle")) Telepods.DebugGoTo(1);
            });
            Row(() =>
            {
                if (Btn("Recharge a zero", sBtnGood)) Telepods.DebugResetCooldown();
                if (Btn("Rechoisir la salle")) Telepods.DebugReplace();
            });
            Row(() =>
            {
                if (!m.IsLocalCreature && Btn("Placer la machine (plan bleu)", sBtnGood))
                    Hud.Message("[Test] " + Telepods.DebugPosePlan(), 3f);
                if (Btn("Placement auto")) Hud.Message("[Test] " + Telepods.DebugPoseAuto(), 4f);
            });
            Note(Cfg.TelePoseActive.B ? "Machine du camion : endroit choisi (memorise pour toutes les cartes)."
                : "Machine du camion : placement automatique. 'Placer la machine (plan bleu)' : un plan bleu suit ton regard, clic gauche pour la poser.");
            Note("Les secousses de camera de l'extracteur sont coupees pendant les manches.");
            EndCard();
        }

        /// <summary>
        /// Mini-monster page: counts, reinforcements for the next round, view and freeze switches,
        /// spawn and remove actions, a row per mini, and tuning sliders.
        /// </summary>
        static void TabMinis(CreatureManager m)
        {
            // ---------------- MINIS ----------------
            Card("Mini-monstres (possession)");
            Stat("Sur la carte", $"{Minis.Present} / {Minis.List.Count}");
            GUILayout.BeginHorizontal();
            GUILayout.Label($"Prevus a la prochaine manche : {HostLogic.Renforts}", sText);
            GUILayout.FlexibleSpace();
            // Reinforcements for the next round are kept within 0 to 10 by these buttons.
            if (GUILayout.Button("-", sBtnSmall, GUILayout.Width(34))) HostLogic.Renforts = Mathf.Max(0, HostLogic.Renforts - 1);
            if (GUILayout.Button("+", sBtnSmall, GUILayout.Width(34))) HostLogic.Renforts = Mathf.Min(10, HostLogic.Renforts + 1);
            GUILayout.EndHorizontal();
            Minis.DebugView = Switch("Voir en temps reel (murs + chemin + radar)", Minis.DebugView);
            Minis.DebugFreeze = Switch("Les figer sur place", Minis.DebugFreeze);
            // The creature view switch is only offered to explorers.
            if (!m.IsLocalCreature) Generators.DebugCreatureView = Switch("Voir l'aura orange des possedes (vue creature)", Generators.DebugCreatureView);
            Row(() =>
            {
                if (Btn("Apparaitre devant moi")) Hud.Message("[Test] " + Minis.DebugSpawnInFront(m), 3f);
                if (Btn("Apparaitre au hasard")) Hud.Message("[Test] " + Minis.DebugSpawnRandom(m), 3f);
            });
            // Distances and the nearest mini are measured from the avatar, or the origin when
            // there is none.
            Vector3 myPos = PlayerAvatar.instance ? PlayerAvatar.instance.transform.position : Vector3.zero;
            Row(() =>
            {
                // Remove buttons are greyed out while the list is empty; GUI.enabled is reset
                // before the catch button.
                GUI.enabled = Minis.List.Count > 0;
                if (Btn("Retirer le plus proche")) Minis.DebugRemove(m, Minis.Nearest(myPos, false));
                if (Btn("Retirer tous", sBtnBad)) Minis.DebugRemoveAll(m);
                GUI.enabled = true;
                if (Btn(m.IsLocalCreature ? "Possede un bot" : "Me faire posseder"))
                    Hud.Message("[Test] " + Minis.DebugCatch(m), 4f);
            });
            // Iterates a copy, so a remove clicked inside the loop does not change the list being
            // walked.
            foreach (var q in Minis.List.ToArray())
            {
                GUILayout.BeginHorizontal();
                // A mini that is away shows its return delay clamped at 0; the others show their
                // distance.
                string info = q.State == Minis.St.Away ? $"revient dans {Mathf.Max(0f, q.BackAt - Time.time):0} s" : $"{Vector3.Distance(myPos, q.Pos):0} m";
                GUILayout.Label($"#{q.Id}   {Minis.StateName(q.State)}   {info}", sText, GUILayout.Width(380));
                if (GUILayout.Button("Retirer", sBtnSmall, GUILayout.Width(80))) Minis.DebugRemove(m, q);
                GUILayout.EndHorizontal();
            }
            EndCard();
            Card("Reglages");
            Slider("Vitesse balade (m/s)", Cfg.MiniVitesse, 0.2f, 6f, "0.0");
            Slider("Vitesse chasse (m/s)", Cfg.MiniVitesseChasse, 0.2f, 8f, "0.0");
            Slider("Distance de vue (m)", Cfg.MiniVue, 1f, 40f, "0");
            Slider("Distance d'ecoute (m)", Cfg.MiniOuie, 0f, 25f, "0");
            Slider("Taille (m)", Cfg.MiniTaille, 0.4f, 2.5f, "0.00");
            EndCard();
        }


        // Presentation : helpers de rendu
        // -------------------------------------------------------------------

        static void Row(Action a) { GUILayout.BeginHorizontal(); a(); GUILayout.EndHorizontal(); }

        /// <summary>
        /// Uses sBtn when no style is given. MinWidth(0) with ExpandWidth lets buttons shrink below
        /// their text width and fill the row, so several buttons in one Row split its width.
        /// </summary>
        static bool Btn(string text, GUIStyle st = null)
            => GUILayout.Button(text, st ?? sBtn, GUILayout.MinWidth(0), GUILayout.ExpandWidth(true));

        /// <summary>
        /// Word-wrapped label no wider than ContentW, so long debug lines wrap inside the card.
        /// </summary>
        static void Wrap(string t)
        {
            if (sWrap == null) sWrap = new GUIStyle(sText) { wordWrap = true };
            GUILayout.Label(t, sWrap, GUILayout.MaxWidth(ContentW));
        }
        /// <summary>
        /// Muted, wrapped label; a new style copy is made on every call.
        /// </summary>
        static void Note(string t) => GUILayout.Label(t, new GUIStyle(sMuted) { wordWrap = true }, GUILayout.MaxWidth(ContentW));

        /// <summary>
        /// Key and value row; the 150 px key column lines up with Bar.
        /// </summary>
        static void Stat(string k, string v)
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label(k, sMuted, GUILayout.Width(150));
            GUILayout.Label(v, sText);
            GUILayout.EndHorizontal();
        }

        // Pastille de statut (couleur selon le role ou l'etat).
        static void Chip(string text, Color c)
        {
            // The rect is sized from the text with the chip style, so the pill fits the label.
            var content = new GUIContent(text);
            Rect r = GUILayoutUtility.GetRect(content, sChip);
            Color prev = GUI.color;
            // The pill is drawn in the chip colour at 22% alpha, then GUI.color is restored.
            GUI.color = new Color(c.r, c.g, c.b, 0.22f);
            GUI.DrawTexture(r, pill);
            GUI.color = prev;
            // sChip is shared, so its text colour is set on each call, lightened 35% toward white.
            sChip.normal.textColor = Color.Lerp(c, Color.white, 0.35f);
            GUI.Label(r, content, sChip);
            GUILayout.Space(4);
        }

        // Barre de progression ambree (ex. reparation du generateur).
        static void Bar(string k, float v, string label)
        {
            // Label column, then a track 80 px shorter than the row, leaving room for the value
            // label on its right.
            GUILayout.BeginHorizontal();
            GUILayout.Label(k, sMuted, GUILayout.Width(150));
            Rect r = GUILayoutUtility.GetRect(10, 18, GUILayout.ExpandWidth(true));
            Rect track = new Rect(r.x, r.y + 5, r.width - 80, 8);
            Color prev = GUI.color;
            GUI.color = new Color(1, 1, 1, 0.08f);
            GUI.DrawTexture(track, pill);
            GUI.color = Accent;
            // The fill is v (clamped to 0..1) times the track width, never under 8 px: at a 300 px
            // track, v = 0.25 gives 75 px, and v = 0 still shows an 8 px pill.
            GUI.DrawTexture(new Rect(track.x, track.y, Mathf.Max(8, track.width * Mathf.Clamp01(v)), track.height), pill);
            GUI.color = prev;
            GUI.Label(new Rect(track.xMax + 10, r.y - 1, 70, 20), label, sText);
            GUILayout.EndHorizontal();
        }

        // Interrupteur : toute la ligne est cliquable, une pastille glisse (orange = actif).
        static bool Switch(string label, bool value)
        {
            // The full-width row is one invisible button, so clicking anywhere on the line toggles
            // it.
            Rect r = GUILayoutUtility.GetRect(10, 26, GUILayout.ExpandWidth(true));
            // The hover tint is skipped while GUI.enabled is false.
            bool hover = r.Contains(Event.current.mousePosition) && GUI.enabled;
            // The flipped value is only returned; callers must store the result for the change to
            // last.
            if (GUI.Button(r, GUIContent.none, GUIStyle.none)) value = !value;
            // The track and thumb are drawn only on Repaint events; the click test above runs on
            // every event.
            if (Event.current.type == EventType.Repaint)
            {
                Color prev = GUI.color;
                if (hover)
                {
                    GUI.color = new Color(1, 1, 1, 0.04f);
                    GUI.DrawTexture(r, pill);
                }
                Rect track = new Rect(r.xMax - 44, r.y + 5, 38, 16);
                GUI.color = value ? Accent : new Color(1, 1, 1, 0.16f);
                GUI.DrawTexture(track, pill);
                GUI.color = Color.white;
                // The 14 px thumb sits at the right end of the 38 px track when on and at the left
                // end when off.
                GUI.DrawTexture(new Rect(value ? track.xMax - 15 : track.x + 1, track.y + 1, 14, 14), dot);
                GUI.color = prev;
            }
            // The label leaves 56 px on the right for the track and is dimmed while the switch is
            // off.
            GUI.Label(new Rect(r.x + 4, r.y + 3, r.width - 56, 22), label, value ? sText : sTextDim);
            return value;
        }
        /// <summary>
        /// A null setting draws nothing. A change stores 1 or 0 in V and asks the host to sync; if
        /// CreatureManager.I is null the value still changes but no sync is sent.
        /// </summary>
        static void SwitchS(string label, S s) { if (s == null) return; bool b = Switch(label, s.B); if (b != s.B) { s.V = b ? 1f : 0f; CreatureManager.I?.Host.ForceSync(); } }
        /// <summary>
        /// A null entry draws nothing; the BepInEx entry is written only when the switch changes,
        /// with no sync.
        /// </summary>
        static void SwitchE(string label, ConfigEntry<bool> e) { if (e == null) return; bool b = Switch(label, e.Value); if (b != e.Value) e.Value = b; }
        /// <summary>
        /// A null setting draws nothing. A write and host sync happen only when the slider moves
        /// more than 0.0001, so an idle slider sends no syncs.
        /// </summary>
        static void Slider(string name, S setting, float min, float max, string fmt)
        {
            if (setting == null) return;
            float v0 = SliderRow(name, setting.V, min, max, fmt);
            if (Mathf.Abs(v0 - setting.V) > 0.0001f) { setting.V = v0; CreatureManager.I?.Host.ForceSync(); }
        }
        /// <summary>
        /// Same pattern for a local BepInEx float: written on change, never synced.
        /// </summary>
        static void SliderE(string name, ConfigEntry<float> e, float min, float max, string fmt)
        {
            if (e == null) return;
            float v0 = SliderRow(name, e.Value, min, max, fmt);
            if (Mathf.Abs(v0 - e.Value) > 0.0001f) e.Value = v0;
        }
        /// <summary>
        /// Draws the name and the current value formatted with fmt on one line, then a full-width
        /// slider below; with "0.00", 0.4 shows as "0.40". Returns the slider value, clamped by
        /// Unity to min..max.
        /// </summary>
        static float SliderRow(string name, float value, float min, float max, string fmt)
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label(name, sTextDim);
            GUILayout.FlexibleSpace();
            GUILayout.Label(value.ToString(fmt), sValue);
            GUILayout.EndHorizontal();
            float nv = GUILayout.HorizontalSlider(value, min, max, sTrack, sThumb, GUILayout.Height(14));
            GUILayout.Space(4);
            return nv;
        }

        // -------------------------------------------------------------------
        // Styles + textures (creees UNE fois, pas a chaque image).
        // -------------------------------------------------------------------

        static void Styles()
        {
            // Skips the rebuild only when the styles are built and pill still exists; a destroyed
            // pill makes every style and texture get rebuilt.
            if (styled && pill) return;   // le "&& pill" recree tout si la texture a disparu
            styled = true;
            // Radius 16 on a 32 px square gives a circle, stretched into a pill wherever it is
            // drawn.
            pill = Round(32, 16, Color.white);
            dot = Round(32, 16, Color.white);

            // The 14 px border matches the 14 px corner radius of the window texture, so the
            // corners keep their shape when stretched.
            sWin = new GUIStyle { border = new RectOffset(14, 14, 14, 14), padding = new RectOffset(0, 0, 0, 0) };
            // Dark, nearly opaque window fill with a faint orange outline.
            sWin.normal.background = sWin.onNormal.background =
                Round(48, 14, new Color(0.07f, 0.075f, 0.095f, 0.97f), new Color(1f, 0.62f, 0.24f, 0.35f));

            // The 10 px border matches the card texture's radius 10; the right margin of 4 leaves
            // a gap next to the scrollbar.
            sCard = new GUIStyle
            {
                border = new RectOffset(10, 10, 10, 10), padding = new RectOffset(12, 12, 10, 10),
                margin = new RectOffset(0, 4, 0, 0)
            };
            sCard.normal.background = Round(32, 10, new Color(1f, 1f, 1f, 0.045f), new Color(1f, 1f, 1f, 0.07f));

            sTitle = Lbl(18, Accent, FontStyle.Bold);
            sHeader = Lbl(11, new Color(Accent.r, Accent.g, Accent.b, 0.95f), FontStyle.Bold);
            sHeader.margin = new RectOffset(0, 0, 0, 4);
            sText = Lbl(13, new Color(0.9f, 0.91f, 0.95f), FontStyle.Normal);
            sTextDim = Lbl(13, new Color(0.74f, 0.77f, 0.84f), FontStyle.Normal);
            sTextBad = Lbl(13, Blood, FontStyle.Bold);
            // sMuted wraps, unlike the other label styles built by Lbl.
            sMuted = Lbl(12, Muted, FontStyle.Normal); sMuted.wordWrap = true;
            sValue = Lbl(13, Accent, FontStyle.Bold); sValue.alignment = TextAnchor.MiddleRight;
            // Chip text is centred with side padding, which GetRect in Chip uses to size the pill.
            sChip = Lbl(11, Color.white, FontStyle.Bold); sChip.padding = new RectOffset(10, 10, 4, 4); sChip.alignment = TextAnchor.MiddleCenter;

            // Plain buttons are 30 px high; sBtnSmall is 24 px with a 12 pt font for the row
            // buttons.
            sBtn = Button(new Color(1f, 1f, 1f, 0.07f), new Color(1f, 1f, 1f, 0.13f), new Color(0.9f, 0.91f, 0.95f), 30);
            sBtnSmall = Button(new Color(1f, 1f, 1f, 0.07f), new Color(1f, 1f, 1f, 0.13f), new Color(0.9f, 0.91f, 0.95f), 24);
            sBtnSmall.fontSize = 12;
            sBtnGood = Button(new Color(Calm.r, Calm.g, Calm.b, 0.22f), new Color(Calm.r, Calm.g, Calm.b, 0.35f), Color.Lerp(Calm, Color.white, 0.4f), 30);
            sBtnBad = Button(new Color(Blood.r, Blood.g, Blood.b, 0.20f), new Color(Blood.r, Blood.g, Blood.b, 0.34f), Color.Lerp(Blood, Color.white, 0.4f), 30);
            sTab = Button(new Color(1f, 1f, 1f, 0.04f), new Color(1f, 1f, 1f, 0.10f), new Color(0.72f, 0.75f, 0.82f), 30);
            // The selected tab is filled with the accent colour and uses dark, bold text.
            sTabOn = Button(new Color(Accent.r, Accent.g, Accent.b, 0.85f), new Color(Accent.r, Accent.g, Accent.b, 0.95f), new Color(0.08f, 0.06f, 0.04f), 30);
            sTabOn.fontStyle = FontStyle.Bold;

            // The slider track is a 6 px bar; the thumb's -5 top margin centres the 16 px thumb
            // over it.
            sTrack = new GUIStyle { border = new RectOffset(4, 4, 4, 4), fixedHeight = 6, margin = new RectOffset(2, 2, 6, 6) };
            sTrack.normal.background = Round(16, 4, new Color(1f, 1f, 1f, 0.14f));
            sThumb = new GUIStyle { fixedWidth = 16, fixedHeight = 16, margin = new RectOffset(0, 0, -5, 0) };
            sThumb.normal.background = Round(32, 16, Accent);
            sThumb.hover.background = sThumb.active.background = Round(32, 16, Color.Lerp(Accent, Color.white, 0.3f));
        }

        /// <summary>
        /// Copies the skin's label style with the given size, colour and weight, rich text on and
        /// wrapping off; Styles turns wrapping on where needed.
        /// </summary>
        static GUIStyle Lbl(int size, Color c, FontStyle fs)
        {
            var st = new GUIStyle(GUI.skin.label)
            { fontSize = size, fontStyle = fs, richText = true, wordWrap = false, padding = new RectOffset(0, 0, 2, 2) };
            st.normal.textColor = c;
            return st;
        }

        /// <summary>
        /// Copies the skin's button style with a fixed height and rounded textures: bg normally,
        /// hover on hover, and a translucent accent while pressed.
        /// </summary>
        static GUIStyle Button(Color bg, Color hover, Color text, int h)
        {
            var st = new GUIStyle(GUI.skin.button)
            {
                fontSize = 13, fixedHeight = h, alignment = TextAnchor.MiddleCenter,
                border = new RectOffset(8, 8, 8, 8), padding = new RectOffset(10, 10, 4, 4),
                margin = new RectOffset(2, 2, 2, 3)
            };
            st.normal.background = Round(24, 8, bg);
            st.hover.background = Round(24, 8, hover);
            st.active.background = Round(24, 8, new Color(Accent.r, Accent.g, Accent.b, 0.45f));
            // The focused state reuses the normal background, so a focused button looks the same
            // as an idle one.
            st.focused.background = st.normal.background;
            // One text colour for all four states.
            st.normal.textColor = st.hover.textColor = st.active.textColor = st.focused.textColor = text;
            return st;
        }

        // Rectangle arrondi, antialiase - un dessin par valeur, a garder en cache.
        static Texture2D Round(int size, int radius, Color fill, Color? border = null)
        {
            // Each call allocates a new texture; HideAndDontSave keeps it out of the scene and
            // scene saving.
            var t = new Texture2D(size, size, TextureFormat.RGBA32, false)
            {
                wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear, hideFlags = HideFlags.HideAndDontSave
            };
            var px = new Color[size * size];
            float rr = radius;
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    // Clamps the pixel centre into the inner square [radius, size - radius]; the
                    // distance to that clamped point minus the radius gives a signed distance to
                    // the rounded edge, negative inside.
                    float cx2 = Mathf.Clamp(x + 0.5f, rr, size - rr);
                    float cy2 = Mathf.Clamp(y + 0.5f, rr, size - rr);
                    // Example, size 32 and radius 16: the inner square shrinks to the point (16,
                    // 16), giving a circle; pixel (0, 0) is about 21.9 from it, so d is about 5.9
                    // and the pixel is transparent.
                    float d = Vector2.Distance(new Vector2(x + 0.5f, y + 0.5f), new Vector2(cx2, cy2)) - rr;
                    // Alpha ramps from 1 to 0 as d goes from -0.5 to 0.5, a one-pixel soft edge.
                    float a = Mathf.Clamp01(0.5f - d);
                    Color col = fill;
                    if (border.HasValue)
                    {
                        // The border weight is 1 where d is within 0.5 of -1, one pixel inside the
                        // edge, and fades to 0 at d = -2.5 and d = 0.5.
                        float e = Mathf.Clamp01(1.5f - Mathf.Abs(d + 1f));
                        // Blends toward the border colour made opaque, in proportion to the weight
                        // times the border's alpha; the alpha is then the larger of the fill's and
                        // the border's.
                        col = Color.Lerp(fill, new Color(border.Value.r, border.Value.g, border.Value.b, 1f), e * border.Value.a);
                        col.a = Mathf.Max(fill.a, e * border.Value.a);
                    }
                    // The edge mask applies last, so the border fades out with the shape.
                    col.a *= a;
                    px[y * size + x] = col;
                }
            }
            t.SetPixels(px);
            // No mipmaps; the second argument drops the CPU-side pixel copy once uploaded.
            t.Apply(false, true);
            return t;
        }

        // Curseur dessine a la main (pointeur classique, blanc a liseré sombre).
        static void DrawCursor()
        {
            // Drawn only on Repaint, since other events have nothing to draw.
            if (Event.current.type != EventType.Repaint) return;
            if (!cursorTex) cursorTex = ArrowTexture(48);
            Vector2 m = Event.current.mousePosition;
            // The 22 px arrow is shifted 1 px up and left so its tip sits on the mouse point.
            GUI.DrawTexture(new Rect(m.x - 1f, m.y - 1f, 22f, 22f), cursorTex);
        }

        // Sprite de flèche de souris sur grille de 48 px, antialiase par distance au segment
        // (meme esprit que Round : dessine une seule fois, mis en cache).
        static Texture2D ArrowTexture(int size)
        {
            // Polygone de la flèche (coordonnées pour 48 px).
            Vector2[] pts = {
                new Vector2(0.06f, 0.04f), new Vector2(0.06f, 0.80f), new Vector2(0.24f, 0.63f),
                new Vector2(0.37f, 0.93f), new Vector2(0.49f, 0.88f), new Vector2(0.36f, 0.59f),
                new Vector2(0.62f, 0.59f)
            };
            // Arrow points are in 0..1 texture space with y growing downward, so any texture size
            // works.
            var t = new Texture2D(size, size, TextureFormat.RGBA32, false)
            {
                wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear, hideFlags = HideFlags.HideAndDontSave
            };
            var px = new Color[size * size];
            for (int yy = 0; yy < size; yy++)
            {
                for (int xx = 0; xx < size; xx++)
                {
                    // Pixel centre mapped to 0..1 so it can be tested against the normalised
                    // points.
                    Vector2 p = new Vector2((xx + 0.5f) / size, (yy + 0.5f) / size);
                    bool inside = false;
                    float minD = float.MaxValue;
                    int k = 0, j = pts.Length - 1;
                    // For each edge from pts[j] to pts[k], a horizontal-ray crossing test flips
                    // inside (even-odd rule), and the distance to the segment keeps the smallest
                    // value.
                    while (k < pts.Length)
                    {
                        Vector2 pi = pts[k], pj = pts[j];
                        if ((pi.y > p.y) != (pj.y > p.y) &&
                            p.x < pi.x + (p.y - pi.y) * (pj.x - pi.x) / (pj.y - pi.y)) inside = !inside;
                        Vector2 seg = pj - pi;
                        float u = Mathf.Clamp01(Vector2.Dot(p - pi, seg) / seg.sqrMagnitude);
                        minD = Mathf.Min(minD, Vector2.Distance(p, pi + seg * u));
                        // j trails k by one, so the first edge joins the last point to the first.
                        j = k++;
                    }
                    // olw is the dark outline thickness in normalised units, about 2.4 px at 48
                    // px; fw is the soft edge width, 1.2 px.
                    float fw = 1.2f / size, olw = 0.05f;
                    Color dark = new Color(0.05f, 0.05f, 0.07f, 1f);
                    Color c;
                    // Inside the arrow, pixels stay dark within olw of the edge and then blend to
                    // white over fw, giving a dark outline around a white fill.
                    if (inside) c = Color.Lerp(dark, Color.white, Mathf.Clamp01((minD - olw) / fw));
                    else { c = dark; c.a = Mathf.Clamp01(0.5f - minD / fw); }
                    // Rows are written flipped because Texture2D row 0 is the bottom while the
                    // points have y growing downward.
                    px[(size - 1 - yy) * size + xx] = c;
                }
            }
            t.SetPixels(px);
            t.Apply(false, true);
            return t;
        }

        // Point visé : là où le regard croise le sol (jamais dans un mur, jamais dans le vide).
        static Vector3 InFront()
        {
            // Without a main camera, returns the local avatar position, or the origin when there
            // is no avatar.
            Camera c = Camera.main;
            if (!c) return PlayerAvatar.instance ? PlayerAvatar.instance.transform.position : Vector3.zero;
            Vector3 f = c.transform.forward;
            // Flattened to the horizontal plane; looking almost straight down falls back to world
            // forward, so the point stays a horizontal step away.
            f.y = 0f;
            f = f.sqrMagnitude > 0.001f ? f.normalized : Vector3.forward;
            // Aims 3 m ahead along the flattened direction, at camera height.
            Vector3 p = c.transform.position + f * 3f;

            // Only colliders on the Default layer are hit, and triggers are ignored in both casts.
            int mask = LayerMask.GetMask("Default");
            // When a wall lies between the camera and the target, the point is pulled back 0.4 m
            // from the hit toward the camera.
            if (Physics.Linecast(c.transform.position, p, out RaycastHit wall, mask, QueryTriggerInteraction.Ignore))
                p = wall.point - f * 0.4f;

            // Drops a 6 m ray from 0.5 m above the point; a hit returns the ground point,
            // otherwise the floating point is returned.
            if (Physics.Raycast(p + Vector3.up * 0.5f, Vector3.down, out RaycastHit g, 6f, mask, QueryTriggerInteraction.Ignore))
                return g.point;
            return p;
        }
    }
}
