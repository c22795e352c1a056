/*
 * Runs scripted test sessions from a one-shot flag file in the BepInEx config folder. Awake reads
 * the file, turns each keyword it finds into a pending test, may force the solo role setting, and
 * then deletes the file. On every frame, Update first drives AutoStart, which waits for the main
 * menu, starts a solo game, skips the truck lobby and the shop with NewLevel, and stamps each
 * requested test's start time once a level is generated. Each Auto*Test method then polls real
 * time since its own start, runs at most one timed step per frame, and logs state and takes
 * captures through Shot or FreeShot. When a test that forces the role ends normally, it writes
 * back the value it saved.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using BepInEx;
using UnityEngine;
using UnityEngine.AI;

namespace NorteRix
{
    // ---------------------------------------------------------------------
    // Lancement rapide pour les testeurs
    // ---------------------------------------------------------------------
    // Si BepInEx\config\creature_quickstart.flag existe au demarrage, il est lu
    // puis efface, et le jeu part seul : menu principal, nouvelle partie solo
    // et arrivee dans un niveau. Les mots du fichier activent les tests
    // automatiques ci-dessous ("menu" lance plutot le test du menu Creature).
    //
    // Captures : BepInEx\creature_shots\*.png
    internal class QuickStart : MonoBehaviour
    {
        /// <summary>
        /// Progress of the automatic start. Off when no flag was read or the menu test was chosen.
        /// WaitMenu until the solo game is launched, WaitArrival until a level is loaded, and Done
        /// afterwards, or after a timeout or an exception in Update.
        /// </summary>
        private enum Step { Off, WaitMenu, WaitArrival, Done }
        private Step step = Step.Off;
        /// <summary>
        /// Unscaled seconds for which the current wait condition has held without a break.
        /// AutoStart resets it to zero whenever the condition fails, so a brief flicker of
        /// readiness does not count.
        /// </summary>
        private float timer;
        /// <summary>
        /// Deadline in Time.realtimeSinceStartup seconds. Awake first sets it to an absolute 120,
        /// and AutoStart then moves it to 90 s after the solo game is launched. Past it, AutoStart
        /// gives up and sets Done.
        /// </summary>
        private float giveUpAt;

        /// <summary>
        /// Resolved against the BepInEx config folder each time it is read. Awake deletes the file
        /// after parsing it, so one flag file gives exactly one automatic run.
        /// </summary>
        internal static string FlagPath => Path.Combine(Paths.ConfigPath, "creature_quickstart.flag");

        // Test cliente du puzzle (fichier contient "salle") : 12 s apres l'arrivee
        // dans le niveau, on simule la victoire des explorateurs
        private bool autoWin;
        /// <summary>
        /// Convention shared by every *At and *T0 field below: a negative value means the timer is
        /// not armed, and a positive one is a Time.realtimeSinceStartup instant set when the level
        /// is reached.
        /// </summary>
        private float autoWinAt = -1f;

        // Test cliente des portes : fichier contient "porte"
        private bool autoDoor;
        private int autoDoorStep;
        private float autoDoorAt = -1f;

        // Test cliente des cartes : fichier contient "taille" ; six niveaux
        // enchaines, un nouveau toutes les 14 s
        private int autoSize;
        /// <summary>
        /// Next tick of the map test. autoSize is a counter rather than a flag: Awake sets it to 6
        /// and each tick decrements it, which gives five level changes after the first map.
        /// </summary>
        private float autoSizeAt = -1f;

        // Test cliente des minis (fichier contient "mini") : teleport au
        // generateur 0 a 8 s, puis a 10 s un essai random et un essai droit devant
        // la camera, avec la vue des minis activee ; puis on releve leur etat
        private bool autoMini;
        private float autoMiniT0 = -1f;
        private int autoMiniStep;

        // Test cliente des poupees (fichier contient "poupee") : 3 poupees
        // de differentes tailles posees devant le joueur 3 s apres l'arrivee,
        // puis leur etat releve toutes les 2 s
        private bool autoDoll;
        private float autoDollT0 = -1f;
        private int autoDollStep;

        // Test de defaite (fichier contient "defaite") : le joueur local meurt 12 s apres l'arrivee
        private bool autoLose;
        private float autoLoseAt = -1f;

        // Test de l'ame (fichier contient "ame")
        private bool autoSoul;
        private float autoSoulT0 = -1f;
        private int autoSoulStep;
        /// <summary>
        /// Role setting seen before this test forced the hunter role; EndSoulTest writes it back.
        /// </summary>
        private bool soulRoleWas;
        /// <summary>
        /// Key of the Veilleur for which possession was requested at step 7.
        /// </summary>
        private int soulPup;
        /// <summary>
        /// Ground point 2.2 m in front of the camera where the Veilleur was spawned; later steps
        /// aim the soul at it, 0.4 m higher. It stays at the origin if no main camera existed at
        /// that step.
        /// </summary>
        private Vector3 soulFrom;

        // Test des voiles (fichier contient "voile")
        private bool autoVeil;
        private bool veilRoleWas;
        private float autoVeilT0 = -1f;
        private int autoVeilStep;
        /// <summary>
        /// Built once when the veil test starts: up to three ordinary veils, then the first cage.
        /// Capture names use the position in this list, not the veil index.
        /// </summary>
        private readonly List<int> veilShots = new List<int>();

        // Test du rituel (fichier contient "rituel")
        private bool autoRit;
        private bool ritRoleWas;
        private float autoRitT0 = -1f;
        private int autoRitStep;

        // Test du gore (fichier contient "gore")
        private bool autoGore;
        private bool goreRoleWas;
        private float autoGoreT0 = -1f;
        private int autoGoreStep;
        /// <summary>
        /// Player position and flattened camera forward, recorded at the first gore step. Every
        /// later view and the fallback doll position are derived from them.
        /// </summary>
        private Vector3 goreStand;
        private Vector3 goreFwd;

        // Test du bucher et du benitier (fichier contient "bucher")
        private bool autoPyre;
        private bool pyreRoleWas;
        private float autoPyreT0 = -1f;
        private int autoPyreStep;

        // Test de l'apparence de la Robe (fichier contient "skin")
        private bool autoSkin;
        private bool skinRoleWas;
        private float autoSkinT0 = -1f;
        private int autoSkinStep;
        /// <summary>
        /// Mannequin and point light created at the first skin step and destroyed at the last one.
        /// </summary>
        private GameObject skinDummy;
        private Light skinLight;
        /// <summary>
        /// skinP0 and skinF are the player position and flattened forward at the first skin step.
        /// skinFeet lies 3.2 m ahead of skinP0, and every camera stand is measured back from
        /// skinFeet.
        /// </summary>
        private Vector3 skinP0;
        private Vector3 skinF;
        private Vector3 skinFeet;

        // Test de l'intro des poupees (fichier contient "intro")
        private bool autoIntro;
        private bool introRoleWas;
        private float autoIntroT0 = -1f;
        private int autoIntroStep;
        /// <summary>
        /// Centroid of the intro dolls, plus two viewpoints on the player's side of it (8.5 m and
        /// 3.2 m away), snapped to the navmesh.
        /// </summary>
        private Vector3 introC;
        private Vector3 introFar;
        private Vector3 introNear;

        // Test du camion (fichier contient "camion")
        private bool autoTruck;
        private bool truckRoleWas;
        private float autoTruckT0 = -1f;
        private int autoTruckStep;

        // Test de la hantise (fichier contient "hantise")
        private bool autoHaunt;
        private bool hauntRoleWas;
        private float autoHauntT0 = -1f;
        private int autoHauntStep;

        // Captures (fichier contient "captures")
        private bool autoShots;
        private bool shotsRoleWas;
        private float autoShotsT0 = -1f;
        private int autoShotsStep;

        private void Awake()
        {
            try
            {
                // Without a flag file every test stays off and step stays Off, so the game starts
                // normally and Update only serves the F5 key.
                if (File.Exists(FlagPath))
                {
                    // Keywords are matched as lowercase substrings anywhere in the text, so
                    // separators do not matter and one file can enable several tests. A keyword
                    // inside a longer word also counts.
                    string mode = File.ReadAllText(FlagPath).ToLowerInvariant();
                    autoWin = mode.Contains("salle");
                    autoDoor = mode.Contains("porte");
                    autoSize = mode.Contains("taille") ? 6 : 0;
                    autoMini = mode.Contains("mini");
                    autoDoll = mode.Contains("poupee");
                    autoLose = mode.Contains("defaite");
                    autoSoul = mode.Contains("ame");
                    autoVeil = mode.Contains("voile");
                    autoSkin = mode.Contains("skin");
                    autoPyre = mode.Contains("bucher");
                    autoIntro = mode.Contains("intro");
                    autoTruck = mode.Contains("camion");
                    // Tests that must play the hunter save the current role setting and force it
                    // to true. When several are requested, every one checked after the first saves
                    // the value already forced, so only the first saved field holds the player's
                    // own setting.
                    if (autoSkin && Cfg.SoloHumain != null) { skinRoleWas = Cfg.SoloHumain.Value; Cfg.SoloHumain.Value = true; }
                    if (autoTruck && Cfg.SoloHumain != null) { truckRoleWas = Cfg.SoloHumain.Value; Cfg.SoloHumain.Value = true; }
                    if (autoIntro && Cfg.SoloHumain != null) { introRoleWas = Cfg.SoloHumain.Value; Cfg.SoloHumain.Value = true; }
                    autoHaunt = mode.Contains("hantise");
                    autoGore = mode.Contains("gore");
                    autoRit = mode.Contains("rituel");
                    if (autoRit && Cfg.SoloHumain != null) { ritRoleWas = Cfg.SoloHumain.Value; Cfg.SoloHumain.Value = true; }
                    if (autoGore && Cfg.SoloHumain != null) { goreRoleWas = Cfg.SoloHumain.Value; Cfg.SoloHumain.Value = true; }
                    if (autoHaunt && Cfg.SoloHumain != null) { hauntRoleWas = Cfg.SoloHumain.Value; Cfg.SoloHumain.Value = true; }
                    if (autoPyre && Cfg.SoloHumain != null) { pyreRoleWas = Cfg.SoloHumain.Value; Cfg.SoloHumain.Value = true; }
                    if (autoVeil && Cfg.SoloHumain != null) { veilRoleWas = Cfg.SoloHumain.Value; Cfg.SoloHumain.Value = true; }
                    // Test du telepod (fichier contient "tele"), en chasseur
                    if (mode.Contains("tele") && Cfg.SoloHumain != null)
                    {
                        // The telepod test only sets switches on Telepods, including the saved
                        // role, and takes no part in the timers of this class.
                        Telepods.AutoTest = true;
                        Telepods.AutoRoleWas = Cfg.SoloHumain.Value;
                        Cfg.SoloHumain.Value = true;
                    }
                    autoShots = mode.Contains("captures");
                    // Captures vues du chasseur ou de la creature (fichier contient
                    // aussi "creature" ou "humain")
                    if (autoShots && Cfg.SoloHumain != null)
                    {
                        // The capture run saves the role but changes it only when "creature" or
                        // "humain" also appears. This block runs after the hunter-forcing blocks,
                        // so "creature" overrides a hunter role forced above; with neither word,
                        // the role is left as it is.
                        shotsRoleWas = Cfg.SoloHumain.Value;
                        if (mode.Contains("creature")) Cfg.SoloHumain.Value = false;
                        else if (mode.Contains("humain")) Cfg.SoloHumain.Value = true;
                    }
                    if (autoSoul && Cfg.SoloHumain != null)
                    {
                        soulRoleWas = Cfg.SoloHumain.Value;
                        Cfg.SoloHumain.Value = true;
                    }
                    // The flag is deleted before the menu branch, so it is consumed in both modes
                    // and a crash later cannot replay it at the next launch.
                    File.Delete(FlagPath);
                    // With "menu" the method returns with step still at Off. AutoStart then never
                    // reaches a level, so the other tests enabled above never receive a start
                    // time; only the menu and lobby switches take effect.
                    if (mode.Contains("menu"))
                    {
                        ModMenu.AutoTest = true;
                        ModMenu.AutoTestPublic = mode.Contains("public");
                        LobbyScreen.AutoShot = mode.Contains("salon");
                        LobbyScreen.AutoLaunch = mode.Contains("lancer");
                        Plugin.Log.LogInfo("QuickStart : test du menu Creature (captures + partie privee).");
                        return;
                    }
                    // giveUpAt is an absolute time since startup here, so the main menu must be
                    // reached within the first 120 s of the process.
                    step = Step.WaitMenu;
                    giveUpAt = 120f;
                    Plugin.Log.LogInfo("QuickStart : lancement rapide demande, partie solo auto.");
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("QuickStart : flag illisible : " + e.Message); }
        }

        /// <summary>
        /// Runs every frame. The automatic start, the F5 key and every test poller are called in a
        /// fixed order. Each poller returns at once unless its own start time is armed, so idle
        /// tests cost a single comparison.
        /// </summary>
        private void Update()
        {
            // An exception from any call aborts the remaining calls for this frame and sets step
            // to Done. That stops the automatic start but leaves every test timer armed as it was.
            try
            {
                AutoStart();
                Keys();
                AutoDoorTest();
                AutoMiniTest();
                AutoDollTest();
                AutoSoulTest();
                AutoShotsTest();
                AutoVeilTest();
                AutoSkinTest();
                AutoPyreTest();
                AutoIntroTest();
                AutoTruckTest();
                AutoGoreTest();
                AutoRitualTest();
                AutoHauntTest();

                // Defeat test: it fires once, 12 s after arrival, by clearing its deadline before
                // calling PlayerDeath. The death is skipped when no local avatar exists.
                if (autoLoseAt > 0f && Time.realtimeSinceStartup >= autoLoseAt)
                {
                    autoLoseAt = -1f;
                    PlayerAvatar local = PlayerAvatar.instance;
                    Plugin.Log.LogInfo("QuickStart : [test defaite] niveau " + Hud.LevelNumber + ", le joueur local meurt");
                    if (local) local.PlayerDeath(-1);
                }
                // Map test: a tick runs only after its deadline, and only while a level is
                // generated and active, so a tick that falls during loading waits for the next
                // level. Trace: autoSize goes from 6 to 5 and loads a map, and so on, until it
                // goes from 1 to 0 and logs FIN, giving five reloads.
                if (autoSize > 0 && autoSizeAt > 0f && Time.realtimeSinceStartup >= autoSizeAt
                    && SemiFunc.LevelGenDone() && SemiFunc.RunIsLevel())
                {
                    autoSize--;
                    autoSizeAt = autoSize > 0 ? Time.realtimeSinceStartup + 14f : -1f;
                    if (autoSize > 0)
                    {
                        Plugin.Log.LogInfo("QuickStart : [test taille] carte suivante...");
                        NewLevel();
                    }
                    else Plugin.Log.LogInfo("QuickStart : [test taille] FIN");
                }
                // Puzzle test: a single attempt 12 s after arrival. It calls the host's simulated
                // explorer win only when Creature mode is active and this client hosts; otherwise
                // it logs a cancel and is not retried.
                if (autoWinAt > 0f && Time.realtimeSinceStartup >= autoWinAt)
                {
                    autoWinAt = -1f;
                    CreatureManager m = CreatureManager.I;
                    if (m != null && m.Active && m.IsHost)
                    {
                        Plugin.Log.LogInfo("QuickStart : [test salle] victoire des explorateurs simulee.");
                        m.Host.DebugExplorersWin();
                    }
                    else Plugin.Log.LogWarning("QuickStart : [test salle] mode Creature inactif, test annule.");
                }
            }
            catch (Exception e) { Plugin.Log.LogError("QuickStart : " + e); step = Step.Done; }
        }

        /// <summary>
        /// Two-stage state machine advanced once per frame. Both waits count unscaled time, so a
        /// paused or slowed game clock cannot stall them.
        /// </summary>
        private void AutoStart()
        {
            if (step == Step.Off || step == Step.Done) return;
            // One timeout covers both stages: 120 s since startup for the menu, then 90 s after
            // launching for the level.
            if (Time.realtimeSinceStartup > giveUpAt)
            {
                Plugin.Log.LogWarning("QuickStart : abandon (delai depasse), lance la partie a la main.");
                step = Step.Done;
                return;
            }
            if (step == Step.WaitMenu)
            {
                // The menu counts as ready only when the run, menu and main-page singletons exist
                // and the game reports the main menu. It must stay ready for one full second
                // before the solo game is launched.
                bool ready = RunManager.instance && MenuManager.instance && MenuPageMain.instance
                             && SemiFunc.IsMainMenu();
                if (!ready) { timer = 0f; return; }
                timer += Time.unscaledDeltaTime;
                if (timer < 1f) return;
                Plugin.Log.LogInfo("QuickStart : menu principal detecte -> nouvelle partie solo.");
                SemiFunc.MenuActionSingleplayerGame(null, null);
                // The step changes in the same frame as the launch, so the single-player action is
                // issued only once.
                step = Step.WaitArrival;
                timer = 0f;
                // on attend maintenant que le niveau soit charge
                giveUpAt = Time.realtimeSinceStartup + 90f;
                return;
            }
            // WaitArrival : attendre que le niveau soit genere
            if (!RunManager.instance || !SemiFunc.LevelGenDone()) { timer = 0f; return; }
            // Level generation must report done for 0.5 s in a row. The timer restarts whenever
            // the run manager is missing or generation is still in progress.
            timer += Time.unscaledDeltaTime;
            if (timer < 0.5f) return;
            // Only a real level ends the wait. step becomes Done first, so the arming block below
            // runs once, and each requested test takes this moment as its start time. Several
            // flags are cleared here as they are armed.
            if (SemiFunc.RunIsLevel())
            {
                Plugin.Log.LogInfo("QuickStart : arrive dans un niveau, pret a tester.");
                Hud.Message("Lancement rapide : partie solo prete (F5 = nouveau niveau)", 4f);
                step = Step.Done;
                if (autoWin)
                {
                    autoWinAt = Time.realtimeSinceStartup + 12f;
                    Hud.Message("[Test salle] victoire simulee dans 12 s", 6f);
                }
                if (autoDoor)
                {
                    autoDoorAt = Time.realtimeSinceStartup + 10f;
                    autoDoorStep = 0;
                }
                // The map test's first tick comes 6 s after arrival.
                if (autoSize > 0) autoSizeAt = Time.realtimeSinceStartup + 6f;
                if (autoMini)
                {
                    autoMiniT0 = Time.realtimeSinceStartup;
                    autoMiniStep = 0;
                }
                if (autoDoll)
                {
                    autoDollT0 = Time.realtimeSinceStartup;
                    autoDollStep = 0;
                }
                if (autoLose) { autoLoseAt = Time.realtimeSinceStartup + 12f; autoLose = false; }
                if (autoShots) { autoShotsT0 = Time.realtimeSinceStartup; autoShotsStep = 0; autoShots = false; }
                if (autoVeil) { autoVeilT0 = Time.realtimeSinceStartup; autoVeilStep = 0; autoVeil = false; }
                // The skin, truck and intro tests also call a welcome-skip hook before their
                // timers start.
                if (autoSkin) { autoSkinT0 = Time.realtimeSinceStartup; autoSkinStep = 0; autoSkin = false; TwitchPromo.SkipWelcomeForTest(); }
                if (autoPyre) { autoPyreT0 = Time.realtimeSinceStartup; autoPyreStep = 0; autoPyre = false; }
                if (autoTruck) { autoTruckT0 = Time.realtimeSinceStartup; autoTruckStep = 0; autoTruck = false; TwitchPromo.SkipWelcomeForTest(); }
                if (autoIntro) { autoIntroT0 = Time.realtimeSinceStartup; autoIntroStep = 0; autoIntro = false; TwitchPromo.SkipWelcomeForTest(); }
                if (autoGore) { autoGoreT0 = Time.realtimeSinceStartup; autoGoreStep = 0; autoGore = false; }
                if (autoRit) { autoRitT0 = Time.realtimeSinceStartup; autoRitStep = 0; autoRit = false; }
                if (autoHaunt) { autoHauntT0 = Time.realtimeSinceStartup; autoHauntStep = 0; autoHaunt = false; }
                if (autoSoul) { autoSoulT0 = Time.realtimeSinceStartup; autoSoulStep = 0; autoSoul = false; }
            }
            else if (SemiFunc.RunIsLobby() || SemiFunc.RunIsShop())
            {
                // au camion ou au magasin : on saute directement a un niveau
                Plugin.Log.LogInfo("QuickStart : camion/magasin -> saut direct vers un niveau.");
                // In the truck lobby or the shop, a level change is requested and the settle timer
                // restarts, so the next check waits another 0.5 s of finished generation before
                // deciding again.
                NewLevel();
                timer = 0f;
            }
        }

        /// <summary>
        /// Doll test: spawns three dolls at t ≈ 3 s, then logs the doll state every 2 s. It needs
        /// Creature mode active on the host and cancels after 8 s without it.
        /// </summary>
        private void AutoDollTest()
        {
            if (autoDollT0 < 0f) return;
            float t = Time.realtimeSinceStartup - autoDollT0;
            CreatureManager m = CreatureManager.I;
            if (m == null || !m.Active || !m.IsHost)
            {
                if (t > 8f) { Plugin.Log.LogWarning("QuickStart : [test poupee] mode Creature inactif, test annule."); autoDollT0 = -1f; }
                return;
            }
            if (autoDollStep == 0 && t > 3f)
            {
                autoDollStep = 1;
                // trois poupees posees devant la camera, a 2,6 m, sur le sol
                Camera cam = Camera.main;
                // Spawn origin: the main camera if there is one, else 1.5 m above the local
                // avatar, else the world origin.
                Vector3 from = cam ? cam.transform.position : (PlayerAvatar.instance ? PlayerAvatar.instance.transform.position + Vector3.up * 1.5f : Vector3.zero);
                // Forward is flattened to the horizontal. When the camera looks almost straight up
                // or down (squared length at most 0.01), world forward is used instead.
                Vector3 fwd = cam ? cam.transform.forward : Vector3.forward; fwd.y = 0f;
                fwd = fwd.sqrMagnitude > 0.01f ? fwd.normalized : Vector3.forward;
                // Cross(up, forward) gives the horizontal right vector, so the three dolls line up
                // across the view.
                Vector3 side = Vector3.Cross(Vector3.up, fwd);
                for (int k = 0; k < 3; k++)
                {
                    // k = 0, 1, 2 gives side offsets of −0.9, 0 and +0.9 m, 2.6 m ahead at origin
                    // height. k is also passed as the first argument to Orbs.SpawnAt and logged as
                    // the size.
                    Vector3 p = from + fwd * 2.6f + side * ((k - 1) * 0.9f);
                    // A downward ray of at most 4 m on the Default layer, ignoring triggers, drops
                    // the point to 0.4 m above the ground. With no hit the doll is placed at
                    // origin height.
                    if (Physics.Raycast(p, Vector3.down, out RaycastHit g, 4f, LayerMask.GetMask("Default"), QueryTriggerInteraction.Ignore)) p = g.point + Vector3.up * 0.4f;
                    Plugin.Log.LogInfo("QuickStart : [test poupee] taille " + k + " : "
                        + (Orbs.SpawnAt(k, p) ? "posee" : "ECHEC") + " a " + p);
                }
            }
            else if (autoDollStep >= 1 && t > 3f + autoDollStep * 2f)
            {
                // Step n is logged once t exceeds 3 + 2n: step 1 after 5 s, step 12 after 27 s.
                // The step then reaches 13 and the test ends after twelve lines.
                autoDollStep++;
                Plugin.Log.LogInfo("QuickStart : [test poupee] " + Dolls.DebugLine());
                if (autoDollStep > 12) { Plugin.Log.LogInfo("QuickStart : [test poupee] FIN"); autoDollT0 = -1f; }
            }
        }

        /// <summary>
        /// Saves a screenshot as creature_shots/&lt;name&gt;.png under the BepInEx root, creating
        /// the folder if needed. Unity writes the file after the current frame renders, so the path
        /// is logged before the file exists. A repeated name replaces the earlier file.
        /// </summary>
        internal static void Shot(string name)
        {
            try
            {
                string dir = Path.Combine(Paths.BepInExRootPath, "creature_shots");
                Directory.CreateDirectory(dir);
                string path = Path.Combine(dir, name + ".png");
                ScreenCapture.CaptureScreenshot(path);
                Plugin.Log.LogInfo("QuickStart : capture " + path);
            }
            catch (Exception e) { Plugin.Log.LogWarning("QuickStart : capture impossible " + e.Message); }
        }

        // Test de l'ame (flag "ame") : mort du chasseur, choix d'un Veilleur,
        // possession, captivite, attente, resurrection puis seconde mort
        private void AutoSoulTest()
        {
            // Steps run in order, with 51 inserted between 5 and 6. Each branch tests the current
            // step and a time threshold, so at most one step runs per frame and none is skipped.
            if (autoSoulT0 < 0f) return;
            float t = Time.realtimeSinceStartup - autoSoulT0;
            CreatureManager m = CreatureManager.I;
            // Without Creature mode active on the host, the test waits up to 10 s and then ends
            // through EndSoulTest, which also restores the role.
            if (m == null || !m.Active || !m.IsHost)
            {
                if (t > 10f) { Plugin.Log.LogWarning("QuickStart : [test ame] mode Creature inactif, test annule."); EndSoulTest(); }
                return;
            }
            PlayerAvatar local = PlayerAvatar.instance;
            Camera cam = Camera.main;
            if (autoSoulStep == 0 && t > 3f)
            {
                autoSoulStep = 1;
                Plugin.Log.LogInfo("QuickStart : [test ame] tutoriel en cours = " + TutoPlayer.Playing + " (morts = " + TutoPlayer.PlayingDead + ")");
                if (TutoPlayer.Playing) Shot("1_tuto_chasseur");
            }
            else if (autoSoulStep == 1 && t > 4f)
            {
                // DebugKeepRound is set before the first death and stays set until EndSoulTest
                // clears it.
                autoSoulStep = 2;
                TutoPlayer.Stop();
                Souls.DebugKeepRound = true;
                Plugin.Log.LogInfo("QuickStart : [test ame] role " + (m.IsLocalCreature ? "CREATURE (test impossible)" : "chasseur")
                    + ", " + Puppets.List.Count + " Veilleur(s) places");
                // The Veilleur is spawned on the ground 2.2 m ahead, with a yaw equal to the
                // camera's yaw plus 180°. If there is no main camera, nothing is spawned and
                // soulFrom keeps its old value.
                if (cam)
                {
                    Vector3 fwd = cam.transform.forward; fwd.y = 0f;
                    fwd = fwd.sqrMagnitude > 0.01f ? fwd.normalized : Vector3.forward;
                    Vector3 p = cam.transform.position + fwd * 2.2f;
                    if (Physics.Raycast(p, Vector3.down, out RaycastHit g, 4f, LayerMask.GetMask("Default"), QueryTriggerInteraction.Ignore)) p = g.point;
                    Plugin.Log.LogInfo("QuickStart : [test ame] " + Puppets.DebugSpawnInFront(m, p, cam.transform.eulerAngles.y + 180f));
                    soulFrom = p;
                }
            }
            else if (autoSoulStep == 2 && t > 7f)
            {
                autoSoulStep = 3;
                Shot("2_hud_chasseur");
            }
            else if (autoSoulStep == 3 && t > 8f)
            {
                autoSoulStep = 4;
                Plugin.Log.LogInfo("QuickStart : [test ame] le joueur local meurt (1re fois)");
                // First death of the local player, skipped when no avatar exists. The next steps
                // log the soul mode and stop the tutorial film it starts.
                if (local) local.PlayerDeath(-1);
            }
            else if (autoSoulStep == 4 && t > 14f)
            {
                autoSoulStep = 5;
                Plugin.Log.LogInfo("QuickStart : [test ame] mode = " + Souls.Current + ", film en cours = " + TutoPlayer.Playing
                    + " (morts = " + TutoPlayer.PlayingDead + ") ; on passe le film en cours");
                TutoPlayer.Stop();
            }
            else if (autoSoulStep == 5 && t > 15.5f)
            {
                autoSoulStep = 51;
                Plugin.Log.LogInfo("QuickStart : [test ame] film des morts en cours = " + TutoPlayer.PlayingDead);
                if (TutoPlayer.Playing) Shot("3_tuto_morts");
            }
            else if (autoSoulStep == 51 && t > 17f)
            {
                // The aim at the spawned Veilleur is applied here and again 1.5 s later, just
                // before the target is read and captured.
                autoSoulStep = 6;
                TutoPlayer.Stop();
                Souls.DebugLookAt(soulFrom + Vector3.up * 0.4f);
            }
            else if (autoSoulStep == 6 && t > 18.5f)
            {
                autoSoulStep = 7;
                Souls.DebugLookAt(soulFrom + Vector3.up * 0.4f);
                Plugin.Log.LogInfo("QuickStart : [test ame] cible = " + (Souls.Target != null ? Souls.Target.Key.ToString() : "aucune"));
                // DebugHold stays at 0.6 only across the step-7 capture; step 8 sets it back to −1
                // first.
                Souls.DebugHold = 0.6f;
                Shot("4_ame_cible");
            }
            else if (autoSoulStep == 7 && t > 19.5f)
            {
                autoSoulStep = 8;
                Souls.DebugHold = -1f;
                Puppets.P target = Souls.Target;
                // When the aim picked no target, the free Veilleur (Owner 0) nearest the camera is
                // used. None qualifies without a main camera, and with no candidate no possession
                // is requested.
                if (target == null)
                {
                    // a defaut de cible : le Veilleur libre le plus proche
                    Puppets.P best = null;
                    float bestDist = 1e9f;
                    foreach (Puppets.P p in Puppets.List)
                    {
                        if (p.Owner != 0 || !cam) continue;
                        float d = Vector3.Distance(Puppets.Center(p), cam.transform.position);
                        if (d < bestDist) { bestDist = d; best = p; }
                    }
                    target = best;
                }
                if (target != null)
                {
                    Plugin.Log.LogInfo("QuickStart : [test ame] demande d'habiter " + target.Key);
                    Puppets.RequestPossess(target.Key);
                    soulPup = target.Key;
                }
            }
            else if (autoSoulStep == 8 && t > 21f)
            {
                autoSoulStep = 9;
                Shot("5_veilleur");
                Plugin.Log.LogInfo("QuickStart : [test ame] mode = " + Souls.Current + " ; tentative de sortie (doit etre refusee)");
                // The leave request is expected to be refused; step 9 logs whether Puppets.Mine is
                // still set.
                Puppets.RequestLeave();
            }
            else if (autoSoulStep == 9 && t > 23f)
            {
                autoSoulStep = 10;
                Puppets.P mine = Puppets.Mine;
                Plugin.Log.LogInfo("QuickStart : [test ame] apres tentative de sortie : mode = " + Souls.Current
                    + ", Veilleur = " + (mine != null ? mine.Key.ToString() : "aucun")
                    + " -> " + (mine != null ? "OK, toujours dedans" : "ERREUR, sorti"));
                // Kills the Veilleur nearest the possessed one, falling back to the camera
                // position and then the origin, with true as the last argument. Steps 10 and 11
                // then log the captive and cooldown times of the local actor.
                Plugin.Log.LogInfo("QuickStart : [test ame] " + Puppets.DebugKillNearest(m,
                    mine != null ? Puppets.Center(mine) : (cam ? cam.transform.position : Vector3.zero), true));
            }
            else if (autoSoulStep == 10 && t > 25f)
            {
                autoSoulStep = 11;
                Shot("6_captif");
                Plugin.Log.LogInfo("QuickStart : [test ame] mode = " + Souls.Current + ", captif "
                    + Puppets.CaptiveLeft(Net.LocalActor).ToString("0.0") + " s");
            }
            else if (autoSoulStep == 11 && t > 37f)
            {
                autoSoulStep = 12;
                Shot("7_ame_attente");
                Plugin.Log.LogInfo("QuickStart : [test ame] mode = " + Souls.Current + ", attente "
                    + Puppets.CooldownLeft(Net.LocalActor).ToString("0.0") + " s ; on ressuscite");
                // Revive has its own try, so a failure is logged and the sequence still goes on to
                // the second death.
                try { local.Revive(false); }
                catch (Exception e) { Plugin.Log.LogWarning("QuickStart : [test ame] " + e.Message); }
            }
            else if (autoSoulStep == 12 && t > 42f)
            {
                autoSoulStep = 13;
                Plugin.Log.LogInfo("QuickStart : [test ame] vivant = " + (local && !local.isDisabled) + " ; 2e mort");
                if (local) local.PlayerDeath(-1);
            }
            else if (autoSoulStep == 13 && t > 50f)
            {
                // Eight seconds after the second death, a tutorial film still playing is logged as
                // an error, since the film for the dead is expected to play only once.
                autoSoulStep = 14;
                Plugin.Log.LogInfo("QuickStart : [test ame] 2e mort : mode = " + Souls.Current + ", film des morts relance = "
                    + TutoPlayer.Playing + " -> " + (TutoPlayer.Playing ? "ERREUR double tutoriel" : "OK une seule fois"));
                Shot("8_ame_2e_mort");
                Plugin.Log.LogInfo("QuickStart : [test ame] FIN");
                EndSoulTest();
            }
        }

        /// <summary>
        /// Disarms the soul test, clears DebugKeepRound and writes back the role saved in Awake. It
        /// serves both the normal end and the inactive-mode cancel.
        /// </summary>
        private void EndSoulTest()
        {
            autoSoulT0 = -1f;
            Souls.DebugKeepRound = false;
            if (Cfg.SoloHumain != null) Cfg.SoloHumain.Value = soulRoleWas;
        }

        /// <summary>
        /// Mini test on the host. It waits up to 5 s for Creature mode, teleports at 8 s, spawns
        /// two minis at 10 s, and logs state and a catch attempt at 13 s. It then follows up every
        /// 2 s and closes on the frame after the last follow-up.
        /// </summary>
        private void AutoMiniTest()
        {
            if (autoMiniT0 < 0f) return;
            float t = Time.realtimeSinceStartup - autoMiniT0;
            CreatureManager m = CreatureManager.I;
            if (m == null || !m.Active || !m.IsHost)
            {
                if (t > 5f) { Plugin.Log.LogWarning("QuickStart : [test mini] mode Creature inactif, test annule."); autoMiniT0 = -1f; }
                return;
            }
            PlayerAvatar local = PlayerAvatar.instance;
            if (autoMiniStep == 0 && t > 8f)
            {
                autoMiniStep++;
                Minis.DebugView = true;
                Generators.DebugTeleport(0);
                Plugin.Log.LogInfo("QuickStart : [test mini] teleporte au generateur 0 (hors du camion)");
            }
            else if (autoMiniStep == 1 && t > 10f)
            {
                autoMiniStep++;
                Plugin.Log.LogInfo("QuickStart : [test mini] " + Minis.DebugSpawnRandom(m));
                Plugin.Log.LogInfo("QuickStart : [test mini] " + Minis.DebugSpawnInFront(m));
            }
            else if (autoMiniStep == 2 && t > 13f)
            {
                autoMiniStep++;
                Plugin.Log.LogInfo("QuickStart : [test mini] etat : " + State(ref local));
                Plugin.Log.LogInfo("QuickStart : [test mini] " + Minis.DebugCatch(m));
            }
            else if (autoMiniStep >= 3 && autoMiniStep < 16 && t > 13f + (autoMiniStep - 2) * 2f)
            {
                // Follow-up steps 3 to 15 fire when t > 13 + 2·(step − 2): at 15 s, 17 s, and so
                // on up to 39 s, thirteen lines in all. Step 16 then runs on the next frame with
                // no time check.
                autoMiniStep++;
                Plugin.Log.LogInfo("QuickStart : [test mini] suivi : " + State(ref local));
            }
            else if (autoMiniStep == 16)
            {
                autoMiniStep++;
                autoMiniT0 = -1f;
                Plugin.Log.LogInfo("QuickStart : [test mini] FIN : " + State(ref local));
            }
            else return;

            // Builds one line: the local position, the tumble state ("?" without an avatar or
            // tumble) and the possession flag, then one entry per mini with id, state name,
            // position and whether its visual object is active ("non" when it has none).
            static string State(ref PlayerAvatar me)
            {
                StringBuilder sb = new StringBuilder();
                foreach (Minis.Mini x in Minis.List) sb.Append(" #" + x.Id + ":" + Minis.StateName(x.State) + "@" + x.Pos
                    + " vis=" + (x.Vis ? x.Vis.activeSelf.ToString() : "non"));
                string tumble = (me && me.tumble) ? ("tumble=" + me.tumble.isTumbling) : "tumble=?";
                return "moi " + (me ? me.transform.position.ToString() : "?") + " " + tumble
                    + " possede=" + Minis.LocalPossessed + " |" + sb;
            }
        }

        /// <summary>
        /// Door test: each step pushes autoDoorAt forward, so the steps run at 10, 14, 15, 18, 19,
        /// 22, 23 and 26 s after arrival. Unlike the other tests, it cancels at once if Creature
        /// mode is not active on the host when its first deadline comes.
        /// </summary>
        private void AutoDoorTest()
        {
            if (autoDoorAt < 0f || Time.realtimeSinceStartup < autoDoorAt) return;
            CreatureManager m = CreatureManager.I;
            if (m == null || !m.Active || !m.IsHost)
            {
                Plugin.Log.LogWarning("QuickStart : [test porte] mode Creature inactif, test annule.");
                autoDoorAt = -1f;
                return;
            }
            // The player position is re-read at each step and falls back to the origin without an
            // avatar. The break, destroy and state helpers measure from it.
            Vector3 me = PlayerAvatar.instance ? PlayerAvatar.instance.transform.position : Vector3.zero;
            switch (autoDoorStep)
            {
                case 0:
                    Plugin.Log.LogInfo("QuickStart : [test porte] " + DoorRepair.DebugBreakNearest(me));
                    autoDoorAt += 4f;
                    break;
                case 1:
                    Plugin.Log.LogInfo("QuickStart : [test porte] apres casse : " + DoorRepair.DebugState(me));
                    autoDoorAt += 1f;
                    break;
                case 2:
                    Plugin.Log.LogInfo("QuickStart : [test porte] " + DoorRepair.DebugRebuildAll() + " porte(s) reconstruite(s)");
                    autoDoorAt += 3f;
                    break;
                case 3:
                    Plugin.Log.LogInfo("QuickStart : [test porte] apres reconstruction : " + DoorRepair.DebugState(me));
                    autoDoorAt += 1f;
                    break;
                // puis une porte detruite entierement
                case 4:
                    Plugin.Log.LogInfo("QuickStart : [test porte] " + DoorRepair.DebugDestroyNearest(me));
                    autoDoorAt += 3f;
                    break;
                case 5:
                    Plugin.Log.LogInfo("QuickStart : [test porte] apres destruction complete : " + DoorRepair.DebugState(me));
                    autoDoorAt += 1f;
                    break;
                case 6:
                    Plugin.Log.LogInfo("QuickStart : [test porte] " + DoorRepair.DebugRebuildAll() + " porte(s) reconstruite(s) apres destruction");
                    autoDoorAt += 3f;
                    break;
                default:
                    Plugin.Log.LogInfo("QuickStart : [test porte] FIN : " + DoorRepair.DebugState(me));
                    autoDoorAt = -1f;
                    break;
            }
            // The step advances after every case, including the final one, which has already
            // cleared the deadline, so the default case runs once.
            autoDoorStep++;
        }

        // F5 : repart sur un nouveau niveau (solo ou hote seul)
        private void Keys()
        {
            // F5 works only in solo, or when hosting with no other players, inside a run, not on
            // the main menu or the lobby menu, and after generation has finished, so a reload
            // cannot be stacked onto one still loading.
            if (!Input.GetKeyDown(KeyCode.F5)) return;
            if (!Net.Alone || !SemiFunc.IsMasterClientOrSingleplayer()) return;
            if (!RunManager.instance || SemiFunc.IsMainMenu() || SemiFunc.RunIsLobbyMenu()) return;
            if (!SemiFunc.LevelGenDone()) return;
            Plugin.Log.LogInfo("QuickStart : F5 -> nouveau niveau.");
            Hud.Message("Nouveau niveau...", 2f);
            NewLevel();
        }

        /// <summary>
        /// Passe directement a un niveau de la partie en cours.
        /// </summary>
        internal static void NewLevel()
        {
            // RunManager.instance is used without a null check, so this needs a run in progress.
            // The map test, F5 and the lobby/shop skip all route through here.
            RunManager.instance.ChangeLevel(false, false, RunManager.ChangeLevelType.RunLevel);
        }

        /// <summary>
        /// Capture run with no Creature-mode check. The role label comes from IsLocalCreature,
        /// falls back to "chasseur", and is re-evaluated every frame. Captures at 12, 24 and 42 s;
        /// the debug menu opens at 44 s, is captured at 46 s and closes at 47 s, when the role is
        /// restored.
        /// </summary>
        private void AutoShotsTest()
        {
            if (autoShotsT0 < 0f) return;
            float t = Time.realtimeSinceStartup - autoShotsT0;
            CreatureManager m = CreatureManager.I;
            // on coupe le film du tutoriel au debut
            if (t < 30f && TutoPlayer.Playing) TutoPlayer.Stop();
            string role = (m != null && m.IsLocalCreature) ? "creature" : "chasseur";
            if (autoShotsStep == 0 && t > 12f) { autoShotsStep++; Shot(role + "_1"); }
            else if (autoShotsStep == 1 && t > 24f) { autoShotsStep++; Shot(role + "_2"); }
            else if (autoShotsStep == 2 && t > 42f) { autoShotsStep++; Shot(role + "_3"); }
            else if (autoShotsStep == 3 && t > 44f) { autoShotsStep++; DebugMenu.Open = true; }
            else if (autoShotsStep == 4 && t > 46f) { autoShotsStep++; Shot(role + "_menu"); }
            else if (autoShotsStep == 5 && t > 47f)
            {
                autoShotsStep++;
                DebugMenu.Open = false;
                autoShotsT0 = -1f;
                if (Cfg.SoloHumain != null) Cfg.SoloHumain.Value = shotsRoleWas;
                Plugin.Log.LogInfo("QuickStart : [captures] FIN");
            }
        }

        private void AutoVeilTest()
        {
            if (autoVeilT0 < 0f) return;
            float t = Time.realtimeSinceStartup - autoVeilT0;
            // test visuel des voiles : jusqu'a trois voiles ordinaires et une
            // cage, chacun vu au repos puis selectionne, avec capture
            if (TutoPlayer.Playing) TutoPlayer.Stop();
            // Step 0 waits until 12 s and then builds the capture list once. This test runs no
            // Creature-mode check.
            if (autoVeilStep == 0)
            {
                if (t < 12f) return;
                veilShots.Clear();
                int count = Sanctuary.VeilCount;
                // First pass: up to three non-cage veils in index order. Second pass: the first
                // cage found. At most four entries in all.
                for (int i = 0; i < count && veilShots.Count < 3; i++)
                    if (!Sanctuary.VeilIsCage(i)) veilShots.Add(i);
                for (int i = 0; i < count; i++)
                    if (Sanctuary.VeilIsCage(i)) { veilShots.Add(i); break; }
                Plugin.Log.LogInfo("QuickStart : [voile] " + count + " voile(s), captures de " + veilShots.Count);
                autoVeilStep = 1;
                // An empty list ends the test at once.
                if (veilShots.Count == 0) { autoVeilT0 = -1f; Plugin.Log.LogInfo("QuickStart : [voile] FIN (aucun voile)"); }
                return;
            }
            // Each later step is half of a pair, with pair = (step − 1) / 2. Pairs 0 to n−1 show
            // the veils at rest, pairs n to 2n−1 show the same veils selected, and pair 2n ends
            // the test.
            int pair = (autoVeilStep - 1) / 2;
            bool active = pair >= veilShots.Count && pair < veilShots.Count * 2;
            int idx = active ? pair - veilShots.Count : pair;
            if (pair >= veilShots.Count * 2)
            {
                autoVeilT0 = -1f;
                if (Cfg.SoloHumain != null) Cfg.SoloHumain.Value = veilRoleWas;
                Plugin.Log.LogInfo("QuickStart : [voile] FIN");
                return;
            }
            // Pair k starts at 12 + 5k s: DebugView is called, and 3 s later the state is logged
            // and a capture taken. With n = 4: rest views at 12, 17, 22 and 27 s, selected views
            // at 32, 37, 42 and 47 s, end after 50 s.
            float at = 12f + pair * 5f;
            if ((autoVeilStep - 1) % 2 == 0 && t > at)
            {
                Plugin.Log.LogInfo("QuickStart : [voile] " + Sanctuary.DebugView(veilShots[idx], active));
                autoVeilStep++;
            }
            else if ((autoVeilStep - 1) % 2 == 1 && t > at + 3f)
            {
                Plugin.Log.LogInfo("QuickStart : [voile] etat : " + Sanctuary.DebugState(veilShots[idx]));
                // File names use the list position idx, with "_sel" added for the selected pass.
                Shot("voile_" + idx + (active ? "_sel" : ""));
                autoVeilStep++;
            }
        }

        // Rituel en solo (flag "rituel") : les bougies s'allument avec la
        // cruaute, puis le joueur monte au centre du cercle ; captures a chaque
        // etape, puis etat de la victoire des chasseurs.
        private void AutoRitualTest()
        {
            if (autoRitT0 < 0f) return;
            float t = Time.realtimeSinceStartup - autoRitT0;
            if (TutoPlayer.Playing) TutoPlayer.Stop();
            CreatureManager m = CreatureManager.I;
            // Waits up to 20 s for Creature mode on the host, then ends without running any step
            // and without restoring the role.
            if (m == null || !m.Active || !m.IsHost)
            {
                if (t > 20f) { Plugin.Log.LogWarning("QuickStart : [rituel] mode Creature inactif : FIN"); autoRitT0 = -1f; }
                return;
            }
            bool done;
            int idx;
            // Sequencing helper. Every call increments idx, so only the call whose position equals
            // autoRitStep can act, and only once t has passed its time; done limits the method to
            // one action per frame. The step advances before the action runs, so an action that
            // throws is logged and not retried.
            void At(float at, System.Action a)
            {
                if (done || idx++ != autoRitStep) return;
                if (t <= at) return;
                done = true;
                autoRitStep++;
                try { a(); } catch (System.Exception e) { Plugin.Log.LogWarning("QuickStart : [rituel] " + e.Message); }
            }
            // idx and done are reset every frame before the calls. The calls must stay in time
            // order, since each one waits for all earlier ones.
            idx = 0; done = false;
            At(12f, () =>
            {
                Plugin.Log.LogInfo("QuickStart : [rituel] " + Ritual.DebugLine());
            });
            At(13f, () => Plugin.Log.LogInfo("QuickStart : [rituel] " + Ritual.DebugGo()));
            At(15f, () => Shot("rituel_1_cercle_froid"));
            // Cruelty is set to 60% and then 100% of Gore.Max, each followed by DebugGo and a
            // capture, to show the candle count at each level.
            At(16f, () => Plugin.Log.LogInfo("QuickStart : [rituel] " + Gore.DebugCruelty(m, Gore.Max * 0.6f)));
            At(18f, () => { Plugin.Log.LogInfo("QuickStart : [rituel] " + Ritual.DebugGo()); Shot("rituel_2_trois_bougies"); });
            At(19f, () => Plugin.Log.LogInfo("QuickStart : [rituel] " + Gore.DebugCruelty(m, Gore.Max)));
            At(21f, () => { Plugin.Log.LogInfo("QuickStart : [rituel] " + Ritual.DebugGo()); Shot("rituel_3_cinq_bougies"); });
            At(22f, () => {
                // on monte au centre du cercle
                if (Ritual.DebugWhere(out Vector3 center) && PlayerController.instance)
                {
                    // Moves the player 0.2 m above the circle centre. Both transform and Rigidbody
                    // positions are set and velocity is zeroed, so the body starts at rest there.
                    // Skipped when no centre is reported or no controller exists.
                    PlayerController c = PlayerController.instance;
                    c.transform.position = center + Vector3.up * 0.2f;
                    if (c.rb) { c.rb.position = center + Vector3.up * 0.2f; c.rb.linearVelocity = Vector3.zero; }
                }
                Plugin.Log.LogInfo("QuickStart : [rituel] dans le cercle : " + Ritual.DebugLine());
            });
            At(30f, () => { Plugin.Log.LogInfo("QuickStart : [rituel] " + Ritual.DebugLine()); Shot("rituel_4_en_cours"); });
            At(52f, () =>
            {
                // Thirty seconds after entering the circle, the ritual line and the explorers' win
                // flag are logged together.
                Plugin.Log.LogInfo("QuickStart : [rituel] " + Ritual.DebugLine() + " ; victoire chasseurs " + m.Host.ExplorersWon);
                Shot("rituel_5_fin");
            });
            At(54f, () =>
            {
                autoRitT0 = -1f;
                if (Cfg.SoloHumain != null) Cfg.SoloHumain.Value = ritRoleWas;
                Plugin.Log.LogInfo("QuickStart : [rituel] FIN");
            });
        }

        // Gore en solo (flag "gore") : une poupee posee devant le joueur est
        // dechiree pas a pas, avec captures a chaque etape.
        private void AutoGoreTest()
        {
            if (autoGoreT0 < 0f) return;
            float t = Time.realtimeSinceStartup - autoGoreT0;
            if (TutoPlayer.Playing) TutoPlayer.Stop();
            CreatureManager m = CreatureManager.I;
            if (m == null || !m.Active || !m.IsHost)
            {
                // Waits up to 15 s for Creature mode on the host, then ends without restoring the
                // role.
                if (t > 15f) { Plugin.Log.LogWarning("QuickStart : [gore] mode Creature inactif : FIN"); autoGoreT0 = -1f; }
                return;
            }
            bool done;
            int idx;
            // Same sequencing helper as in AutoRitualTest: one action per frame, in call order,
            // each once its time has passed.
            void At(float at, System.Action a)
            {
                if (done || idx++ != autoGoreStep) return;
                if (t <= at) return;
                done = true;
                autoGoreStep++;
                try { a(); } catch (System.Exception e) { Plugin.Log.LogWarning("QuickStart : [gore] " + e.Message); }
            }
            // Position of the doll nearest goreStand, or a point 1.6 m ahead of it when no doll is
            // found.
            Vector3 Nearest()
            {
                return Dolls.DebugNearestPos(goreStand, out Vector3 p) ? p : goreStand + goreFwd * 1.6f;
            }
            // vise la poupee la plus proche
            void Look(float back)
            {
                // Aims from goreStand at the nearest doll, 0.1 m above its position.
                Vector3 o = Nearest();
                QuickStart.Look(goreStand, o + Vector3.up * 0.1f);
            }
            idx = 0; done = false;
            At(10f, () =>
            {
                PlayerController pc = PlayerController.instance;
                // Stand and forward are captured once, here. Every later view reuses them, so each
                // Look puts the player back on this spot.
                goreStand = pc ? pc.transform.position : Vector3.zero;
                Camera cam = Camera.main;
                goreFwd = cam ? cam.transform.forward : Vector3.forward;
                goreFwd.y = 0f;
                goreFwd = goreFwd.sqrMagnitude > 0.01f ? goreFwd.normalized : Vector3.forward;
                // une poupee posee 1,7 m devant la camera, sur le sol
                Vector3 p = goreStand + Vector3.up * 1f + goreFwd * 1.7f;
                if (Physics.Raycast(p, Vector3.down, out RaycastHit g, 4f, LayerMask.GetMask("Default"), QueryTriggerInteraction.Ignore)) p = g.point + Vector3.up * 0.4f;
                Plugin.Log.LogInfo("QuickStart : [gore] poupee : "
                    + (Orbs.SpawnAt(0, p) ? "posee" : "ECHEC") + " a " + p);
            });
            At(12.5f, () => { Dolls.DebugTireAll(); Look(0f); Plugin.Log.LogInfo("QuickStart : [gore] " + Dolls.DebugLine()); });
            At(13.5f, () => Shot("gore_0_intacte"));
            At(14f, () =>
            {
                Plugin.Log.LogInfo("QuickStart : [gore] " + Dolls.DebugSplat());
                Plugin.Log.LogInfo("QuickStart : [gore] " + Dolls.DebugSplat());
            });
            At(15f, () => { Dolls.DebugTireAll(); Look(0f); Shot("gore_1_choc"); Plugin.Log.LogInfo("QuickStart : [gore] " + Gore.DebugLine()); });
            At(15.5f, () => Plugin.Log.LogInfo("QuickStart : [gore] " + Dolls.DebugTear(false)));
            At(15.8f, () => Shot("gore_2_vol"));
            At(17.5f, () => { Dolls.DebugTireAll(); Look(0f); Shot("gore_3_bras"); });
            At(18f, () =>
            {
                Plugin.Log.LogInfo("QuickStart : [gore] " + Dolls.DebugTear(false));
                Plugin.Log.LogInfo("QuickStart : [gore] " + Dolls.DebugTear(false));
                Plugin.Log.LogInfo("QuickStart : [gore] " + Dolls.DebugTear(false));
            });
            At(20f, () => { Dolls.DebugMove(goreStand, Nearest()); Look(0f); Shot("gore_4_sans_membres"); Plugin.Log.LogInfo("QuickStart : [gore] " + Gore.DebugLine()); });
            // Aims 3 m ahead and 1 m below stand level to frame the floor.
            At(21f, () => { QuickStart.Look(goreStand, goreStand + goreFwd * 3f - Vector3.up); Shot("gore_5_sol"); });
            At(22f, () => Plugin.Log.LogInfo("QuickStart : [gore] " + Gore.DebugCruelty(m, 30f)));
            At(23f, () => Plugin.Log.LogInfo("QuickStart : [gore] " + Dolls.DebugTear(true)));
            At(24.5f, () => { QuickStart.Look(goreStand, Nearest()); Shot("gore_6_tete"); Plugin.Log.LogInfo("QuickStart : [gore] " + Dolls.DebugLine()); });
            At(28f, () => { QuickStart.Look(goreStand, Nearest() - Vector3.up * 0.2f); Shot("gore_7_craie"); Plugin.Log.LogInfo("QuickStart : [gore] " + Gore.DebugLine()); });
            At(29f, () =>
            {
                Plugin.Log.LogInfo("QuickStart : [gore] " + GoreWorld.DebugPrints());
                Plugin.Log.LogInfo("QuickStart : [gore] " + GoreWorld.DebugOoze());
            });
            // Views of the last wall mark are taken only when GoreArt reports one; otherwise the
            // camera keeps its previous aim for the capture.
            At(30f, () => { if (GoreArt.DebugLastWall(out Vector3 w, out _)) QuickStart.Look(goreStand, w); });
            At(31f, () => Shot("gore_8_mur"));
            At(36f, () => { if (GoreArt.DebugLastWall(out Vector3 w, out _)) QuickStart.Look(goreStand, w); Shot("gore_9_mur_coule"); });
            At(37f, () =>
            {
                // restes empiles au sol
                for (int i = 0; i < 4; i++)
                {
                    // Four remains share one spot 1.4 m ahead. Seeds are 4242 to 4245, io is 0,
                    // and part is 0, 3, 12, 0 for i = 0 to 3.
                    int seed = 4242 + i;
                    int io = 0;
                    int part = i == 1 ? 3 : (i == 2 ? 12 : 0);
                    GoreArt.Remains(seed, io, part, goreStand + goreFwd * 1.4f);
                }
            });
            At(38f, () => { QuickStart.Look(goreStand, goreStand + goreFwd * 1.4f); Shot("gore_10_restes"); });
            At(39f, () => Plugin.Log.LogInfo("QuickStart : [gore] " + DollParts.DebugLine()));
            At(39.6f, () => Shot("gore_11_visiere"));
            At(40f, () => Plugin.Log.LogInfo("QuickStart : [gore] " + Dolls.DebugBite()));
            At(40.3f, () => Shot("gore_12_morsure"));
            At(42f, () =>
            {
                Plugin.Log.LogInfo("QuickStart : [gore] " + Gore.DebugLine());
                autoGoreT0 = -1f;
                if (Cfg.SoloHumain != null) Cfg.SoloHumain.Value = goreRoleWas;
                Plugin.Log.LogInfo("QuickStart : [gore] FIN");
            });
        }

        // Place le joueur en stand et oriente la camera vers look
        private static void Look(Vector3 stand, Vector3 look)
        {
            // Does nothing without a player controller. Transform and Rigidbody are both moved and
            // velocity is zeroed, then the aim is computed from an eye point 1.45 m above the
            // stand, not from the stand itself.
            PlayerController pc = PlayerController.instance;
            if (!pc) return;
            pc.transform.position = stand;
            if (pc.rb) { pc.rb.position = stand; pc.rb.linearVelocity = Vector3.zero; }
            Vector3 eye = stand + Vector3.up * 1.45f;
            try
            {
                // Any exception from CameraAim is ignored, so the teleport still stands even if
                // the aim fails.
                if (CameraAim.Instance) CameraAim.Instance.SetPlayerAim(Quaternion.LookRotation(look - eye), true);
            }
            catch { }
        }

        // Apparence de la Robe (flag "skin") : mannequin pose devant le joueur,
        // eclaire par une lampe, vu de face, de pres, sans lampe et de dos.
        private void AutoSkinTest()
        {
            if (autoSkinT0 < 0f) return;
            float t = Time.realtimeSinceStartup - autoSkinT0;
            if (TutoPlayer.Playing) TutoPlayer.Stop();
            // Steps are compared against this snapshot, so at most one runs per frame; there is no
            // Creature-mode check.
            int s = autoSkinStep;
            if (s == 0 && t > 10f)
            {
                PlayerController pc = PlayerController.instance;
                // Without a controller the step does not advance and is retried on later frames.
                if (!pc) return;
                skinP0 = pc.transform.position;
                skinF = pc.transform.forward;
                skinF.y = 0f;
                skinF = skinF.sqrMagnitude > 0.01f ? skinF.normalized : Vector3.forward;
                skinFeet = skinP0 + skinF * 3.2f;
                // The mannequin stands at skinFeet, facing −skinF, back toward the player's start.
                skinDummy = RobeSkin.DebugMannequin(skinFeet, -skinF);
                GameObject lamp = new GameObject("SkinTestLight");
                skinLight = lamp.AddComponent<Light>();
                skinLight.type = LightType.Point;
                // Warm point light with a 7 m range. Stand moves it to 1.6 m above each viewing
                // spot.
                skinLight.range = 7f;
                skinLight.intensity = 1.6f;
                skinLight.color = new Color(1f, 0.93f, 0.85f);
                Plugin.Log.LogInfo("QuickStart : [skin] " + (skinDummy ? "Robe posee" : "ECHEC : pas de Robe"));
                autoSkinStep++;
            }
            else if (s == 1 && t > 12f)
            {
                Stand(3.2f, 0f, 1.5f);
                autoSkinStep++;
            }
            else if (s == 2 && t > 13.5f)
            {
                if (skinDummy)
                {
                    // Counts renderers, inactive ones included. "on" needs the renderer enabled
                    // and its object active in the hierarchy; "visible" uses Renderer.isVisible,
                    // which is true when any camera rendered it.
                    int on = 0, visible = 0, total = 0;
                    foreach (Renderer rd in skinDummy.GetComponentsInChildren<Renderer>(true))
                    {
                        total++;
                        if (rd.enabled && rd.gameObject.activeInHierarchy) on++;
                        if (rd.isVisible) visible++;
                    }
                    Transform camT = CameraAim.Instance ? CameraAim.Instance.transform : null;
                    Plugin.Log.LogInfo("QuickStart : [skin] Robe a " + skinDummy.transform.position + ", actif " + skinDummy.activeInHierarchy
                        + ", renderers " + on + "/" + total + " allumes, " + visible + " visibles ; "
                        + "joueur " + PlayerController.instance.transform.position
                        + ", camera " + (camT ? camT.position.ToString() : "?") + " vers " + (camT ? camT.forward.ToString() : "?"));
                }
                Shot("skin_corps");
                autoSkinStep++;
            }
            else if (s == 3 && t > 14.5f)
            {
                // Close-up from 1.7 m, aimed at 2.62 m, the same height Head uses. The light is
                // then moved 1.1 m in front of the head toward the viewer, overriding the
                // placement Stand just made.
                Stand(1.7f, 0f, 2.62f);
                if (skinLight) skinLight.transform.position = Head() - skinF * 1.1f;
                autoSkinStep++;
            }
            else if (s == 4 && t > 16f)
            {
                Shot("skin_visage");
                autoSkinStep++;
            }
            else if (s == 5 && t > 17f)
            {
                // DebugToggle is called here and again at step 7, so the pair brackets the
                // "skin_visage_origine" capture.
                RobeSkin.DebugToggle();
                autoSkinStep++;
            }
            else if (s == 6 && t > 18.5f)
            {
                Shot("skin_visage_origine");
                autoSkinStep++;
            }
            else if (s == 7 && t > 20f)
            {
                RobeSkin.DebugToggle();
                // Toggled back, light off, viewer 3.6 m away for the lamp-only capture.
                if (skinLight) skinLight.enabled = false;
                Stand(3.6f, 0f, 1.6f);
                autoSkinStep++;
            }
            else if (s == 8 && t > 21.5f)
            {
                Shot("skin_lampe_seule");
                autoSkinStep++;
            }
            else if (s == 9 && t > 22.5f)
            {
                if (skinLight) skinLight.enabled = true;
                // The mannequin is turned to face +skinF, away from the viewer, for the back view.
                if (skinDummy) skinDummy.transform.rotation = Quaternion.LookRotation(skinF);
                Stand(3f, 0f, 1.5f);
                autoSkinStep++;
            }
            else if (s == 10 && t > 24f)
            {
                Shot("skin_dos");
                autoSkinStep++;
            }
            else if (s == 11 && t > 25f)
            {
                // Both objects are destroyed and the role restored; the test is then disarmed.
                if (skinDummy) Destroy(skinDummy);
                if (skinLight) Destroy(skinLight.gameObject);
                autoSkinT0 = -1f;
                if (Cfg.SoloHumain != null) Cfg.SoloHumain.Value = skinRoleWas;
                Plugin.Log.LogInfo("QuickStart : [skin] FIN");
            }

            Vector3 Head()
            {
                return skinFeet + Vector3.up * 2.62f;
            }
            // Places the viewer dist metres from the feet back toward the start, shifted sideways
            // by side along the right vector, aims at lookY above the feet, and keeps the light
            // 1.6 m above the spot. Example: Stand(3.2, 0, 1.5) puts the viewer exactly at skinP0,
            // since skinFeet is 3.2 m ahead of it.
            void Stand(float dist, float side, float lookY)
            {
                Vector3 across = Vector3.Cross(Vector3.up, skinF);
                Vector3 pos = skinFeet - skinF * dist + across * side;
                Look(pos, skinFeet + Vector3.up * lookY);
                if (skinLight) skinLight.transform.position = pos + Vector3.up * 1.6f;
            }
        }

        // Intro des poupees (flag "intro") : vue de loin puis de pres du groupe
        private void AutoIntroTest()
        {
            if (autoIntroT0 < 0f) return;
            float t = Time.realtimeSinceStartup - autoIntroT0;
            if (TutoPlayer.Playing) TutoPlayer.Stop();
            // Same per-frame sequencing helper as the other timed tests; no Creature-mode check.
            bool done;
            int idx;
            void At(float at, System.Action a)
            {
                if (done || idx++ != autoIntroStep) return;
                if (t <= at) return;
                done = true;
                autoIntroStep++;
                try { a(); } catch (System.Exception e) { Plugin.Log.LogWarning("QuickStart : [intro] " + e.Message); }
            }
            idx = 0; done = false;
            At(8f, () =>
            {
                Plugin.Log.LogInfo("QuickStart : [intro] " + Dolls.IntroDebug());
                // Without any scene doll the test ends at 8 s and restores the role.
                if (!IntroDolls.Centroid(out introC))
                {
                    Plugin.Log.LogWarning("QuickStart : [intro] aucune poupee de la scene : FIN");
                    autoIntroT0 = -1f;
                    if (Cfg.SoloHumain != null) Cfg.SoloHumain.Value = introRoleWas;
                    return;
                }
                // Direction from the centroid toward the player, flattened. Without an avatar it
                // becomes world forward.
                Vector3 away = (PlayerAvatar.instance ? PlayerAvatar.instance.transform.position : introC + Vector3.forward * 10f) - introC;
                away.y = 0f;
                away = away.sqrMagnitude > 0.01f ? away.normalized : Vector3.forward;
                // Viewpoints 8.5 m and 3.2 m out, snapped to the navmesh within 2.5 m, or to the
                // centroid itself when no navmesh is near.
                introFar = Nav(introC + away * 8.5f, introC);
                introNear = Nav(introC + away * 3.2f, introC);
                Look(introFar, introC);
            });
            At(10f, () => Shot("intro_1_attente"));
            At(11f, () => Look(introNear, introC));
            At(11.7f, () => Shot("intro_2"));
            At(12.6f, () => Shot("intro_3"));
            At(13.6f, () => { Shot("intro_4"); Plugin.Log.LogInfo("QuickStart : [intro] " + Dolls.IntroDebug()); });
            At(15f, () => Shot("intro_5"));
            At(17f, () => { Shot("intro_6"); Plugin.Log.LogInfo("QuickStart : [intro] " + Dolls.DebugLine()); });
            At(21f, () =>
            {
                Plugin.Log.LogInfo("QuickStart : [intro] " + Dolls.IntroDebug() + " | " + Dolls.DebugLine());
                Plugin.Log.LogInfo("QuickStart : [intro] FIN");
                autoIntroT0 = -1f;
                if (Cfg.SoloHumain != null) Cfg.SoloHumain.Value = introRoleWas;
            });
        }

        // Camion (flag "camion") : visite de l'interieur, yeux rouges, yeux des
        // murs, vues libres de l'exterieur et de la sortie
        private void AutoTruckTest()
        {
            if (autoTruckT0 < 0f) return;
            float t = Time.realtimeSinceStartup - autoTruckT0;
            if (TutoPlayer.Playing) TutoPlayer.Stop();
            // on attend que le camion soit construit
            if (autoTruckStep == 0 && !ExorcistTruck.Built && t < 60f)
            {
                // While the truck is not built, the start time is moved forward each frame so t
                // stays near 5 s. The schedule below therefore counts from the moment the truck
                // appears, and its first action fires about 1 s later.
                if (t > 5f) autoTruckT0 = Time.realtimeSinceStartup - 5f;
                return;
            }
            bool done;
            int idx;
            void At(float at, System.Action a)
            {
                if (done || idx++ != autoTruckStep) return;
                if (t <= at) return;
                done = true;
                autoTruckStep++;
                try { a(); } catch (System.Exception e) { Plugin.Log.LogWarning("QuickStart : [camion] " + e.Message); }
            }
            // The floor height is read every frame, before the local helpers below use it.
            float f = ExorcistTruck.FloorY;
            // Floor and Point read f, assigned just above. Heights are offsets above
            // ExorcistTruck.FloorY, and Floor adds 0.05 so the stand point is just above the
            // floor.
            Vector3 Floor(float x, float z) => ExorcistTruck.W(x, f + 0.05f, z);
            Vector3 Point(float x, float y, float z) => ExorcistTruck.W(x, f + y, z);
            idx = 0; done = false;
            // bx, from ExorcistTruck.BackX, is the x reference for several stand and look points
            // below.
            float bx = ExorcistTruck.BackX;
            At(6f, () =>
            {
                Plugin.Log.LogInfo("QuickStart : [camion] " + ExorcistTruck.DebugLine());
                if (!ExorcistTruck.Built)
                {
                    Plugin.Log.LogWarning("QuickStart : [camion] pas de camion : FIN");
                    autoTruckT0 = -1f;
                    if (Cfg.SoloHumain != null) Cfg.SoloHumain.Value = truckRoleWas;
                    return;
                }
                Look(Floor(-14.3f, 0f), Point(bx, 1.6f, 0f));
            });
            At(8f, () => Shot("camion_1_vers_le_fond"));
            At(8.5f, () => Look(Floor(bx + 1.6f, 0.3f), Point(-13.3f, 3.6f, 0f)));
            At(10.5f, () => Shot("camion_2_ecran"));
            At(11f, () => Look(Floor(-15.6f, -1.2f), Point(-14.9f, 1.6f, 2.3f)));
            At(13f, () => Shot("camion_3_tableau"));
            At(13.5f, () => Look(Floor(-16.6f, 1.2f), Point(-19.6f, 2.4f, -2.3f)));
            At(15.5f, () => Shot("camion_4_autel"));
            At(16f, () => Look(Floor(-17f, 1f), Point(bx, 0.2f, 0f)));
            At(18f, () => Shot("camion_5_sortie"));
            At(18.5f, () => Look(Floor(-13.6f, 0.6f), Point(-15.75f, 1f, 1.9f)));
            At(20.5f, () => Shot("camion_6_table"));
            At(21f, () =>
            {
                CreatureManager m = CreatureManager.I;
                Look(Floor(bx + 1.2f, 0f), Point(-17f, 1.4f, 0f));
                // RedEyes.DebugLevel is set to 0.9 here and again at 26 s, then set back to −1 in
                // the final step.
                RedEyes.DebugLevel = 0.9f;
                Plugin.Log.LogInfo("QuickStart : [camion] " + RedEyes.DebugMannequin(m, Floor(-17.4f, 0f)));
            });
            At(23.5f, () => { Shot("yeux_1_mannequin"); Plugin.Log.LogInfo("QuickStart : [camion] " + RedEyes.DebugLine()); });
            At(24f, () => Look(Floor(-15.6f, 0.4f), Point(-17.4f, 1.3f, 0f)));
            At(25.5f, () => Shot("yeux_2_mannequin_pres"));
            At(26f, () => { Look(Floor(-18.5f, -1f), Point(-19.5f, 1.6f, 2.4f)); RedEyes.DebugLevel = 0.9f; });
            At(27f, () => Plugin.Log.LogInfo("QuickStart : [camion] " + WallEyes.DebugHere()));
            At(28.2f, () => Shot("oeil_1_ouverture"));
            At(29.5f, () => { Shot("oeil_2_regard"); Plugin.Log.LogInfo("QuickStart : [camion] " + WallEyes.DebugLine()); });
            At(31f, () => Shot("oeil_3_vu"));
            // Exterior views use FreeShot, which renders from a separate camera and leaves the
            // player where the last Look put it.
            At(32f, () => FreeShot("dehors_1_porte", ExorcistTruck.W(bx - 7f, f + 1.8f, 3f), Point(-18f, 2.4f, 0f)));
            At(33f, () => FreeShot("dehors_2_flanc", ExorcistTruck.W(-18.5f, f + 1.2f, 10f), Point(-18.5f, 2.6f, 0f)));
            At(34f, () => FreeShot("dehors_3_trois_quarts", ExorcistTruck.W(-30f, f + 4f, -9f), Point(-18f, 2.5f, 0f)));
            At(35f, () => FreeShot("dehors_4_avant", ExorcistTruck.W(-5f, f + 5f, 8f), Point(-18f, 3f, 0f)));
            At(36f, () =>
            {
                // Exit views: the stand is 2.6 m before the exit and the look point 1.6 m past it
                // along x, both scaled by ExitDir.
                float ex = ExorcistTruck.ExitX, dir = ExorcistTruck.ExitDir;
                Look(Floor(ex - dir * 2.6f, 0.4f), Point(ex + dir * 1.6f, -0.4f, 0f));
            });
            At(38f, () => Shot("sortie_1_interieur"));
            At(38.5f, () =>
            {
                float ex = ExorcistTruck.ExitX, dir = ExorcistTruck.ExitDir;
                FreeShot("sortie_2_dehors", ExorcistTruck.W(ex + dir * 3.8f, f + 1.4f, 2.2f), Point(ex, -0.3f, 0f));
            });
            At(39f, () =>
            {
                float ex = ExorcistTruck.ExitX, dir = ExorcistTruck.ExitDir;
                FreeShot("sortie_3_ras_du_sol", ExorcistTruck.W(ex + dir * 1.6f, f + 0.5f, 3.4f), Point(ex + dir * 0.8f, -0.5f, 0f));
            });
            At(41f, () =>
            {
                Plugin.Log.LogInfo("QuickStart : [camion] FIN");
                RedEyes.DebugLevel = -1f;
                autoTruckT0 = -1f;
                if (Cfg.SoloHumain != null) Cfg.SoloHumain.Value = truckRoleWas;
            });
        }

        // Capture depuis une camera libre, hors du joueur
        private static void FreeShot(string name, Vector3 pos, Vector3 look)
        {
            GameObject go = new GameObject("CreatureCameraTest");
            try
            {
                Camera cam = go.AddComponent<Camera>();
                // Disabled so it renders only on the explicit Render call below, not every frame.
                cam.enabled = false;
                cam.fieldOfView = 70f;
                cam.nearClipPlane = 0.05f;
                cam.farClipPlane = 300f;
                cam.clearFlags = CameraClearFlags.SolidColor;
                cam.backgroundColor = new Color(0.05f, 0.05f, 0.08f);
                go.transform.SetPositionAndRotation(pos, Quaternion.LookRotation(look - pos));
                // Fixed 1600×900 target with a 24-bit depth buffer, so the PNG has that size
                // whatever the screen resolution.
                RenderTexture rt = new RenderTexture(1600, 900, 24);
                cam.targetTexture = rt;
                cam.Render();
                // ReadPixels reads from RenderTexture.active, so the target is made active for the
                // read and the previous one restored afterwards.
                RenderTexture previous = RenderTexture.active;
                RenderTexture.active = rt;
                Texture2D tex = new Texture2D(1600, 900, TextureFormat.RGB24, false);
                tex.ReadPixels(new Rect(0f, 0f, 1600f, 900f), 0, 0);
                tex.Apply();
                RenderTexture.active = previous;
                cam.targetTexture = null;
                string dir = Path.Combine(Paths.BepInExRootPath, "creature_shots");
                Directory.CreateDirectory(dir);
                // Written synchronously, unlike Shot, so the file exists when this method returns.
                File.WriteAllBytes(Path.Combine(dir, name + ".png"), tex.EncodeToPNG());
                Destroy(tex);
                rt.Release();
                Destroy(rt);
            }
            catch (Exception e) { Plugin.Log.LogWarning("QuickStart : capture libre impossible : " + e.Message); }
            // Outside the try, so the camera object is destroyed even when the capture throws.
            Destroy(go);
        }

        // Point du navmesh le plus proche de p, sinon fallback
        private static Vector3 Nav(Vector3 p, Vector3 fallback)
        {
            // Samples within 2.5 m over all areas. Both results are lifted 0.2 m, so the fallback
            // comes back as the fallback point raised 0.2 m.
            if (NavMesh.SamplePosition(p, out NavMeshHit hit, 2.5f, NavMesh.AllAreas)) return hit.position + Vector3.up * 0.2f;
            return fallback + Vector3.up * 0.2f;
        }

        // Bucher et benitier en solo (flag "bucher") : poupee vivante sur le
        // feu, poupee noyee dans le benitier, puis portee au bucher ; captures.
        private void AutoPyreTest() {
            if (autoPyreT0 < 0f) return;
            float t = Time.realtimeSinceStartup - autoPyreT0;
            if (TutoPlayer.Playing) TutoPlayer.Stop();
            CreatureManager m = CreatureManager.I;
            // The pyre site and the font are re-read every frame, and no step runs until both
            // exist. After 30 s without them the test ends.
            if (!Pyre.DebugSite(out Vector3 c, out float r, out Vector3 dir) || !Pyre.DebugFont(out Vector3 fp, out float rr))
            {
                if (t > 30f) { Plugin.Log.LogWarning("QuickStart : [bucher] pas de bucher ou de benitier : FIN"); autoPyreT0 = -1f; }
                return;
            }
            // Water level is 0.885 m above the font point; held dolls go 6 cm below it.
            Vector3 water = fp + Vector3.up * 0.885f;
            // Pyre view: r + 2.6 m out from the centre along dir, at the font's height plus 0.1 m.
            // For example, r = 2 puts it 4.6 m from the centre.
            Vector3 pyreStand = c + dir * (r + 2.6f); pyreStand.y = fp.y + 0.1f;
            Vector3 f = fp - c; f.y = 0f;
            // Font view: 0.55·r from the pyre centre toward the font, and 0.3 m up. For example, r
            // = 2 gives 1.1 m.
            Vector3 fontStand = c + f.normalized * (r * 0.55f) + Vector3.up * 0.3f;
            bool done;
            int idx;
            void At(float at, System.Action a)
            {
                if (done || idx++ != autoPyreStep) return;
                if (t <= at) return;
                done = true;
                autoPyreStep++;
                try { a(); } catch (System.Exception e) { Plugin.Log.LogWarning("QuickStart : [bucher] " + e.Message); }
            }
            idx = 0; done = false;
            At(12f, () =>
            {
                Plugin.Log.LogInfo("QuickStart : [bucher] " + $"bucher {c} rayon {r:0.00}, benitier {fp}");
                QuickStart.Look(pyreStand, c + Vector3.up * 0.3f);
            });
            At(15f, () => Shot("bucher_1"));
            At(16f, () => QuickStart.Look(fontStand, water));
            At(19f, () => Shot("benitier_1"));
            At(20f, () =>
            {
                // poupee vivante posee sur le bucher
                QuickStart.Look(pyreStand, c + Vector3.up * 0.5f);
                // The live doll is spawned DebugTop + 0.3 m above the pyre centre, so it lands on
                // top of the pile.
                Plugin.Log.LogInfo("QuickStart : [bucher] poupee VIVANTE sur le bucher : "
                    + Dolls.DebugSpawnFront(c + Vector3.up * (Pyre.DebugTop + 0.3f)));
            });
            At(22.5f, () => Shot("feu_1"));
            At(24f, () => { Shot("feu_2"); Plugin.Log.LogInfo("QuickStart : [bucher] " + Dolls.DebugLine()); });
            At(26.5f, () => Shot("feu_3"));
            At(28f, () =>
            {
                // poupee lachee dans le benitier
                QuickStart.Look(fontStand, water);
                Plugin.Log.LogInfo("QuickStart : [bucher] poupee lachee dans le benitier (elle doit sauter dehors) : "
                    + Dolls.DebugSpawnFront(water + Vector3.up * 0.5f));
            });
            At(29.3f, () => Shot("evade_1"));
            At(30.5f, () => Plugin.Log.LogInfo("QuickStart : [bucher] " +
                Dolls.DebugHold(water - Vector3.up * 0.06f)));
            At(31.5f, () => Shot("noyade_1"));
            At(32.5f, () => Shot("noyade_2"));
            At(33.7f, () => { Shot("noyade_3"); Plugin.Log.LogInfo("QuickStart : [bucher] " + Dolls.DebugLine()); });
            At(34.9f, () => Shot("noyade_4"));
            At(35.8f, () => Shot("noyade_5"));
            At(36.6f, () => Shot("ame_1"));
            At(37.3f, () => Shot("ame_2"));
            At(38.2f, () => { Shot("ame_3"); Plugin.Log.LogInfo("QuickStart : [bucher] " + Dolls.DebugLine()); });
            // Passes null to DebugHold, the same call EndHaunt makes during its cleanup.
            At(39f, () => Plugin.Log.LogInfo("QuickStart : [bucher] " + Dolls.DebugHold(null)));
            At(40f, () =>
            {
                // transport de la poupee sans ame vers le bucher
                QuickStart.Look(pyreStand, c + Vector3.up * 0.3f);
                // DebugMove from the water to DebugTop + 0.35 m above the pyre centre.
                Plugin.Log.LogInfo("QuickStart : [bucher] sans ame -> bucher : "
                    + Dolls.DebugMove(water, c + Vector3.up * (Pyre.DebugTop + 0.35f)));
            });
            At(41.5f, () => Shot("brule_1"));
            // vue de l'ecran de l'extracteur
            At(42.2f, () => { if (ExtractorFace.DebugView(out Vector3 op, out Vector3 look)) Look(op, look); });
            At(43f, () => Shot("ecran_pouce"));
            At(43.6f, () => QuickStart.Look(pyreStand, c + Vector3.up * 0.6f));
            At(44.5f, () => Shot("brule_3"));
            // Logs the host's delivered count, or "?" when no manager exists.
            At(47.5f, () => { Shot("brule_4"); Plugin.Log.LogInfo("QuickStart : [bucher] " + Dolls.DebugLine() + " ; objectif " + (m ? m.Host.Delivered.ToString() : "?")); });
            At(50f, () =>
            {
                autoPyreT0 = -1f;
                if (Cfg.SoloHumain != null) Cfg.SoloHumain.Value = pyreRoleWas;
                Plugin.Log.LogInfo("QuickStart : [bucher] FIN");
            });
        }

        // Hantise en solo (flag "hantise") : crucifix allume, poupee possedante
        // noyee, possession du joueur, liberation par l'ange puis par le crucifix
        private void AutoHauntTest()
        {
            if (autoHauntT0 < 0f) return;
            float t = Time.realtimeSinceStartup - autoHauntT0;
            if (TutoPlayer.Playing) TutoPlayer.Stop();
            CreatureManager m = CreatureManager.I;
            // Needs the pyre, the font and at least one crucifix on every frame. After 35 s
            // without them, EndHaunt ends the test.
            if (!Pyre.DebugSite(out Vector3 c, out float r, out _) || !Pyre.DebugFont(out Vector3 fp, out _) || Crosses.List.Count == 0)
            {
                if (t > 35f) { Plugin.Log.LogWarning("QuickStart : [hantise] pas de bucher, de benitier ou de crucifix : FIN"); EndHaunt(); }
                return;
            }
            Vector3 water = fp + Vector3.up * 0.885f;
            Vector3 f = fp - c; f.y = 0f;
            Vector3 fontStand = c + f.normalized * (r * 0.55f) + Vector3.up * 0.3f;
            bool done;
            int idx;
            void At(float at, System.Action a)
            {
                if (done || idx++ != autoHauntStep) return;
                if (t <= at) return;
                done = true;
                autoHauntStep++;
                try { a(); } catch (System.Exception e) { Plugin.Log.LogWarning("QuickStart : [hantise] " + e.Message); }
            }
            idx = 0; done = false;
            Crosses.DebugFirst(out Vector3 crossPos, out int crossKey);
            // Stand 1.4 m from the first crucifix toward the pyre centre, with its height set 0.1
            // m below the crucifix.
            Vector3 crossStand = crossPos + (c - crossPos).normalized * 1.4f;
            crossStand.y = crossPos.y - 0.1f;
            At(12f, () =>
            {
                Plugin.Log.LogInfo("QuickStart : [hantise] " + Crosses.DebugLine() + ", premier en " + crossPos);
                Look(crossStand, crossPos);
            });
            At(14f, () => Shot("crucifix_sol"));
            At(14.5f, () =>
            {
                // The lit key is held only for the "crucifix_allume" capture and reset to
                // int.MinValue right after it.
                Crosses.DebugLitKey = crossKey;
                Plugin.Log.LogInfo("QuickStart : [hantise] crucifix allume (allie imaginaire)");
            });
            At(16.5f, () => { Shot("crucifix_allume"); Crosses.DebugLitKey = int.MinValue; });
            At(17f, () =>
            {
                // DebugNext is set before the doll is held under water; EndHaunt resets it to −1.
                Hantise.DebugNext = 1;
                Look(fontStand, water);
                Plugin.Log.LogInfo("QuickStart : [hantise] poupee POSSEDANTE tenue sous l'eau : "
                    + Dolls.DebugHold(water - Vector3.up * 0.06f));
            });
            At(19f, () => Shot("noyade_possedante"));
            At(22.6f, () => { Shot("possede_1"); Plugin.Log.LogInfo("QuickStart : [hantise] " + Hantise.DebugLine() + " ; " + Dolls.DebugLine()); });
            At(23.5f, () => Shot("ange_1"));
            At(24.3f, () => Shot("ange_2"));
            At(25.4f, () => { Shot("libere_ange"); Plugin.Log.LogInfo("QuickStart : [hantise] " + Hantise.DebugLine()); });
            At(26.5f, () =>
            {
                Look(fontStand, water);
                Shot("pourrie");
                Plugin.Log.LogInfo("QuickStart : [hantise] " + Dolls.DebugLine());
            });
            At(29f, () =>
            {
                // DebugNoAngel stays on from here until EndHaunt.
                Hantise.DebugNoAngel = true;
                Plugin.Log.LogInfo("QuickStart : [hantise] possession 20 s : " + (m ? Hantise.DebugPossessMe(m) : "?"));
            });
            At(32f, () => { Shot("possede_20s_1"); Plugin.Log.LogInfo("QuickStart : [hantise] " + Hantise.DebugLine()); });
            At(35f, () => { Shot("possede_20s_2"); Plugin.Log.LogInfo("QuickStart : [hantise] " + Hantise.DebugLine()); });
            At(36f, () =>
            {
                // le crucifix apporte au joueur possede
                PlayerAvatar me = PlayerAvatar.instance;
                // Target is the tumble body while the player tumbles, else the avatar, else the
                // origin. The crucifix is brought 0.4 m above it, with true as the second
                // argument.
                Vector3 p = me && me.tumble && me.tumble.isTumbling ? me.tumble.transform.position
                    : (me ? me.transform.position : Vector3.zero);
                Plugin.Log.LogInfo("QuickStart : [hantise] " + Crosses.DebugBring(p + Vector3.up * 0.4f, true));
            });
            At(36.4f, () => Plugin.Log.LogInfo("QuickStart : [hantise] apres crucifix : " + Hantise.DebugLine()));
            At(36.9f, () => Shot("libere_crucifix"));
            At(38f, () => EndHaunt());
        }

        /// <summary>
        /// Resets every debug switch this test set, passes null to Dolls.DebugHold and restores the
        /// saved role. It runs on the normal end and on the 35 s cancel.
        /// </summary>
        private void EndHaunt()
        {
            autoHauntT0 = -1f;
            Hantise.DebugNoAngel = false;
            Hantise.DebugNext = -1;
            Crosses.DebugLitKey = int.MinValue;
            Dolls.DebugHold(null);
            if (Cfg.SoloHumain != null) Cfg.SoloHumain.Value = hauntRoleWas;
            Plugin.Log.LogInfo("QuickStart : [hantise] FIN");
        }
    }
}
