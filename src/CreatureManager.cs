using System;
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

namespace NorteRix
{
    // Passe après les scripts du jeu (ordre d'exécution tardif).
    [DefaultExecutionOrder(10000)]
    internal class CreatureManager : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake to the instance that woke most recently; nothing in this class clears it.
        /// </summary>
        internal static CreatureManager I;

        /// <summary>
        /// True between Activate and Deactivate. Most host-side updates and many message handlers
        /// do nothing while it is false.
        /// </summary>
        internal bool Active;
        /// <summary>
        /// CurrentLevelId captured at activation. Update compares it every frame and deactivates
        /// the round once the current id differs.
        /// </summary>
        internal string LevelId;
        /// <summary>
        /// The robe enemy being driven. Activate and Deactivate null it, and Update searches for it
        /// again every 0.5 s while it is missing. PlayFx also looks it up on demand.
        /// </summary>
        internal EnemyRobe Monster;

        /// <summary>
        /// Both come from the host's EvHidden state. HideMoney shows them as "min(Delivered,
        /// Goal)/Goal", so 7 delivered against a goal of 5 reads "5/5".
        /// </summary>
        internal int Delivered, Goal;
        /// <summary>
        /// MismatchWarned makes the version-mismatch message in EvSync appear only once, even
        /// though every later sync is still rejected.
        /// </summary>
        internal bool ExplorersWon, MismatchWarned;

        /// <summary>
        /// Copied from EvStatus (indices 2, 3, 4, 5 and 8), which is only accepted on the local
        /// creature's client.
        /// </summary>
        internal float Exhaust, Blind, AttackCd, SpawnWait, FocusCd;
        /// <summary>
        /// Set from EvHidden index 6, or directly by FxFocus when no pre-warning is configured.
        /// </summary>
        internal bool FocusActive;
        internal bool CreatureWonShown;
        internal bool ScreamActive;
        internal bool CreatureSprinting;
        /// <summary>
        /// Nonzero means the last-stand countdown is paused. It is read from EvHidden index 17 when
        /// that entry is an int, and is 0 otherwise.
        /// </summary>
        internal int LastStandFreeze;
        /// <summary>
        /// The seconds left reported by the last sync. LastStandLeft returns this frozen value
        /// while paused, instead of counting down to LastStandEnd.
        /// </summary>
        internal float LastStandPausedLeft;
        /// <summary>
        /// When true on a non-creature client, ApplyVisibility hides the robe's renderers.
        /// UpdateGlow also turns the glow off while it is true.
        /// </summary>
        internal bool CreatureInvisible;
        /// <summary>
        /// From EvStatus index 6 (above 0.5 means spawned). Gates the creature camera's follow
        /// logic and the SoundSmoke permission.
        /// </summary>
        internal bool MonsterSpawned;
        /// <summary>
        /// Limits silhouette captures in ExplorerFocusView to one every 0.15 s. Scream and focus FX
        /// reset it to 0 so a capture happens on the very next frame.
        /// </summary>
        float creatureGhostTimer;

        /// <summary>
        /// -1 means no creature. IsLocalCreature needs a positive actor, while Possessing accepts 0
        /// and up, so an actor of 0 counts as possessing without being anyone's local creature.
        /// </summary>
        internal int CreatureActor = -1;

        /// <summary>
        /// Each of these three sets is replaced wholesale by Fill on every EvHidden. Entries from
        /// an earlier message never linger.
        /// </summary>
        internal readonly HashSet<int> Hidden = new HashSet<int>();
        internal readonly HashSet<int> Revealed = new HashSet<int>();
        internal readonly HashSet<int> Watched = new HashSet<int>();

        /// <summary>
        /// Starts at -99 so that any "time since" test reads as long elapsed until the first real
        /// win.
        /// </summary>
        internal float WinShownAt = -99f;
        internal float Stamina = 100f, StaminaMax = 100f;
        /// <summary>
        /// -1 here means inactive or unknown; EvStatus restores -1 when the host's array is too
        /// short to carry the value.
        /// </summary>
        internal float FocusLeft = -1f;
        internal float ScreamIn = -1f, ScreamAt = -99f;
        /// <summary>
        /// FocusWarnEnd is an absolute Time.time deadline: FocusWarning holds while it lies in the
        /// future, and FocusWarnLeft counts down to it.
        /// </summary>
        internal float FocusWarnEnd = -1f, FocusWarnStart = -99f;
        internal float FocusPreLeft = -1f;
        internal float LastStandEnd = -1f;
        /// <summary>
        /// The start and length of the current last-stand countdown. They are only reset when a new
        /// countdown begins or the actor changes, and the total is clamped to at least 1 second.
        /// </summary>
        internal float LastStandSince = -99f, LastStandTotal = 120f;
        internal int LastStandActor = -1;
        internal float InvisibleSince = -99f;
        /// <summary>
        /// Rebuilt from scratch on every EvHidden that carries body arrays (index 10 or beyond).
        /// </summary>
        internal readonly List<Body> Bodies = new List<Body>();
        /// <summary>
        /// Self is true when the actor also appears in the optional int array at EvHidden index 16.
        /// </summary>
        internal struct Body { public int Actor; public Vector3 Pos; public float Progress; public bool Self; }
        /// <summary>
        /// Updated every LateUpdate with the current Bodies list, and cleared in Deactivate.
        /// </summary>
        internal readonly ReviveAura Auras = new ReviveAura();
        /// <summary>
        /// Set from EvStatus index 7. Activate restores it to true at each round start.
        /// </summary>
        internal bool Grace = true;

        /// <summary>
        /// Both are updated only on the host. Deactivate resets Host and clears Bots.
        /// </summary>
        internal readonly HostLogic Host = new HostLogic();
        internal readonly BotManager Bots = new BotManager();

        /// <summary>
        /// Flipped by F8, but only in solo debug mode (DebugKeysExtra).
        /// </summary>
        internal bool ShowDebug;
        /// <summary>
        /// The controls left enabled while playing the creature. CreatureInput passes this list to
        /// DisableControlsExcept every frame.
        /// </summary>
        static readonly List<InputKey> AllowedKeys = new List<InputKey>
        {
            InputKey.Movement, InputKey.Camera, InputKey.Stamina, InputKey.Interact,
            InputKey.Map, InputKey.Emote, InputKey.Chat, InputKey.MenuEsc, InputKey.Tumble,
            InputKey.Grab
        };

        /// <summary>
        /// inputTimer limits EvInput sends to one every 0.05 s; findTimer limits FindCreature calls
        /// to one every 0.5 s.
        /// </summary>
        float inputTimer, findTimer;
        /// <summary>
        /// The right-mouse scan state from the previous frame. A change zeroes inputTimer so the
        /// new state is sent on the same frame.
        /// </summary>
        bool lastFocus;
        /// <summary>
        /// The last computed camera position. It stays applied while the robe is unavailable.
        /// Vector3.zero means nothing has been computed yet, so no override is applied.
        /// </summary>
        Vector3 lastCamPos;
        /// <summary>
        /// A point light created lazily by UpdateGlow and destroyed by Deactivate.
        /// </summary>
        Light glow;
        /// <summary>
        /// The generator seen at activation. Update deactivates the round if
        /// LevelGenerator.Instance later points to a different object.
        /// </summary>
        LevelGenerator activeGen;
        float extractionScanTimer;
        /// <summary>
        /// A cached scan of extraction points, refreshed at most every 3 s by HideMoney.
        /// </summary>
        ExtractionPoint[] extractions;
        /// <summary>
        /// The generator for which Gore.OnRoundStart last ran, so a second activation on the same
        /// generator does not start gore again.
        /// </summary>
        LevelGenerator goreRoundGen;
        /// <summary>
        /// Afterimages of explorers, shown on the local creature's screen.
        /// </summary>
        internal readonly GhostManager Ghosts = new GhostManager();
        /// <summary>
        /// A red silhouette of the creature shown to explorers. It is enabled unless the
        /// ContourCreature config entry exists and is set to false.
        /// </summary>
        internal readonly GhostManager CreatureGhost = new GhostManager(
            new Color(1f, 0.16f, 0.12f), () => 3f, 0.7f,
            () => Cfg.ContourCreature == null || Cfg.ContourCreature.Value);
        /// <summary>
        /// Maps each renderer this class has turned off to its enabled state before hiding, so it
        /// can be restored exactly later.
        /// </summary>
        readonly Dictionary<Renderer, bool> disabledRenderers = new Dictionary<Renderer, bool>();
        /// <summary>
        /// Rebuilt on every ApplyVisibility call; holds the renderers that must be off this frame.
        /// </summary>
        readonly HashSet<Renderer> wantHidden = new HashSet<Renderer>();
        /// <summary>
        /// Per-avatar renderer lists for the creature player's body. Cleared whenever
        /// ApplyVisibility runs while inactive.
        /// </summary>
        readonly Dictionary<PlayerAvatar, Renderer[]> rendererCache = new Dictionary<PlayerAvatar, Renderer[]>();

        internal float FocusWarnAt = -99f;
        /// <summary>
        /// The creature's recent hit markers, capped at 6 by OnVictim (the oldest is dropped
        /// first).
        /// </summary>
        internal readonly List<HitMark> Marks = new List<HitMark>();
        /// <summary>
        /// Start at -9 so the feedback for each kind of event reads as long past until it first
        /// happens.
        /// </summary>
        internal float HitConfirmAt = -9f, DownedAt = -9f, MissAt = -9f, ObjectAt = -9f;
        internal string LastVictim = "";
        /// <summary>
        /// The unscaled time at which F11 was pressed, or -1 after a short press has been handled.
        /// </summary>
        float f11DownAt = -1f;

        internal struct HitMark { public Vector3 Pos; public string Name; public bool Downed; public float T; }

        /// <summary>
        /// The first byte of an EvFx payload. PlayFx switches on these codes.
        /// </summary>
        internal const byte FxDoorHit = 1, FxDoorBreak = 2, FxBlind = 3, FxPlayerHit = 4, FxRoar = 6;
        internal const byte FxMiss = 8, FxVictim = 9, FxObjectHit = 10, FxExplorersWin = 11;
        internal const byte FxFocus = 12, FxScream = 13, FxDoorRepair = 14, FxDoorVanish = 15;
        internal const byte FxHeard = 16, FxMyNoise = 17;
        internal const byte FxGenHit = 18, FxGenBreak = 19, FxGenRepair = 20;
        internal const byte FxMiniVanish = 21, FxMiniGrab = 22, FxMiniAppear = 23;
        internal const byte FxCreatureWin = 24;

        /// <summary>
        /// True whenever the synced freeze value is nonzero, whatever its value.
        /// </summary>
        internal bool LastStandPaused { get { return LastStandFreeze != 0; } }
        internal float LastStandLeft
        {
            get
            {
                // -1 means no countdown. Otherwise, while running, it returns the time to the
                // deadline, e.g. End 105 at Time.time 100 gives 5, and it never goes below 0.
                if (LastStandEnd < 0) return -1f;
                return LastStandPaused ? LastStandPausedLeft : Mathf.Max(0f, LastStandEnd - Time.time);
            }
        }
        /// <summary>
        /// True whenever explorers should see the creature's silhouette: during focus, its warning
        /// phase, or a scream.
        /// </summary>
        internal bool Revealing { get { return FocusActive || FocusWarning || ScreamActive; } }
        internal bool FocusWarning { get { return FocusWarnEnd > Time.time; } }
        internal float FocusWarnLeft { get { return Mathf.Max(0f, FocusWarnEnd - Time.time); } }
        /// <summary>
        /// Counts hits landing within 0.8 s of the previous one; OnVictim resets it after a longer
        /// gap.
        /// </summary>
        internal int HitCombo;

        // La creature partage sa salle avec un explorateur.
        bool sameRoom;
        /// <summary>
        /// Counts down to the next room recomputation in ExplorerInMyRoom; sameRoom holds the
        /// cached answer in between.
        /// </summary>
        float sameRoomTimer;
        internal bool SprintNearby
        {
            get
            {
                // Only for non-creature clients with a live local avatar. A CourseVisibleRayon of
                // 0.1 or less turns the check off; otherwise the creature must be sprinting within
                // that radius of the local player.
                return CreatureSprinting && MonsterPresent && !IsLocalCreature
                    && PlayerAvatar.instance && !PlayerAvatar.instance.isDisabled
                    && Cfg.CourseVisibleRayon > 0.1f
                    && Vector3.Distance(PlayerAvatar.instance.transform.position, Monster.transform.position) <= Cfg.CourseVisibleRayon;
            }
        }

        // Le mode du solo : true = tu joues la creature contre des bots ;
        // false = tu prends le role de l'explorateur humain et la vraie Robe te chasse.
        internal bool SoloCreatureRole { get { return Cfg.SoloHumain == null || !Cfg.SoloHumain.Value; } }
        /// <summary>
        /// Reports a renderer's state as if this class had not hidden it, using the saved value
        /// when present. It is passed to Ghosts.Capture so afterimages do not copy the forced-off
        /// state.
        /// </summary>
        internal bool OriginalEnabled(Renderer r)
        {
            bool state;
            return disabledRenderers.TryGetValue(r, out state) ? state : r.enabled;
        }
        /// <summary>
        /// The smoothed creature eye height used by CreatureCamera. 0 means not yet measured.
        /// </summary>
        float eyeHeight;
        Vector3 camSmooth, camVel;
        bool camSmoothInit;
        /// <summary>
        /// Set to true only for the duration of the door FX shakes, so IsSelfShake lets those
        /// shakes through even near the creature.
        /// </summary>
        internal static bool AllowSelfShake;
        /// <summary>
        /// The robe's renderers, cached for the Monster stored in robeRenderersOf and reloaded when
        /// Monster changes.
        /// </summary>
        Renderer[] robeRenderers;
        EnemyRobe robeRenderersOf;

        internal bool IsHost { get { return SemiFunc.IsMasterClientOrSingleplayer(); } }
        internal bool IsLocalCreature
        {
            // Only a positive actor can match the local Photon actor, so CreatureActor -1 or 0
            // never makes this client the creature.
            get { return Active && CreatureActor > 0 && CreatureActor == Net.LocalActor; }
        }
        internal bool Possessing { get { return Active && CreatureActor >= 0; } }
        internal bool MonsterPresent
        {
            get
            {
                // Each link is checked with Unity's null test, so a destroyed enemy or parent
                // reads as absent instead of throwing.
                return Monster && Monster.enemy && Monster.enemy.EnemyParent
                    && Monster.enemy.EnemyParent.Spawned;
            }
        }

        /// <summary>
        /// Publishes the instance for other modules; nothing here clears it on destruction.
        /// </summary>
        void Awake() { I = this; }

        // ---------------------------------------------------------------- Update

        void Update()
        {
            // Once the plugin is flagged broken, every per-frame step below is skipped.
            if (Plugin.Broken) return;
            // Runs before any round logic, every frame.
            Safe.Run("Reseau", this, m => Net.EnsureProperty());
            Safe.Run("Touches de test", this, m => m.DebugKeys());
            Safe.Run("Musique du menu", this, m => MenuMusic.Update());
            Safe.Run("Musique de fin", this, m => EndMusic.Update(m));
            Safe.Run("Scene d'ouverture", this, m => IntroFx.Update(m));
            Safe.Run("Desertion", this, m => Desertion.Update(m));
            Safe.Run("Gardien du bucher", this, m => PyreKeeper.Update(m));
            Safe.Run("Gardien de la porte", this, m => DoorKeeper.Update(m));
            Safe.Run("Yeux du bureau", this, m => ExorcistTruck.OfficeEyes());
            Safe.Run("Plan de placement", this, m => Blueprint.Update());
            Safe.Run("Manche", this, m =>
            {
                // Deactivates when leaving a level, losing the generator, changing level id, or
                // getting a new generator. ReferenceEquals avoids Unity's overloaded equality, so
                // a stored generator that has been destroyed is still compared by identity instead
                // of reading as null.
                if (m.Active && (!SemiFunc.RunIsLevel() || LevelGenerator.Instance == null
                    || CurrentLevelId() != m.LevelId || (!ReferenceEquals(m.activeGen, null) && !ReferenceEquals(LevelGenerator.Instance, m.activeGen))))
                    m.Deactivate();
                // Activate leaves findTimer at 0, so the first search happens on the first active
                // frame and then repeats every 0.5 s until a robe is found.
                if (m.Active && !m.Monster)
                {
                    m.findTimer -= Time.deltaTime;
                    if (m.findTimer <= 0f)
                    {
                        m.findTimer = 0.5f;
                        m.Monster = FindCreature();
                    }
                }
            });

            Safe.Run("Extracteurs", this, m => ExtraExtractors.Update(m));
            // Host-only logic. Bots receive MonsterPresent each frame so they can react to whether
            // the robe is spawned.
            if (IsHost) Safe.Run("Hote", this, m => m.Host.Update(m));
            if (IsHost) Safe.Run("Bots", this, m => m.Bots.Update(m, m.MonsterPresent));
            if (IsHost) Safe.Run("Hote (test)", this, m => m.Host.DebugUpdate());
            Safe.Run("Portes", this, m =>
            {
                DoorRepair.UpdateLocal(m);
                // Every client applies door state locally; only an active host with rebuildable
                // doors enabled advances repairs.
                if (m.IsHost && m.Active && Cfg.PortesReconstructibles.B) DoorRepair.HostUpdate(Time.deltaTime);
            });
            Safe.Run("Menu de test", this, m => DebugMenu.Update(m));
            Safe.Run("Tutoriel", this, m => TutoPlayer.Update(m));
            Safe.Run("Salle d'attente", this, m => Lobby.Update(m));

            // Only the client whose actor is the creature reads its keys and sends them to the
            // host.
            if (IsLocalCreature) Safe.Run("Creature (touches)", this, m => m.CreatureInput());

            Safe.Run("Souris", this, m => Small.Update(m));
            Safe.Run("Lampe", this, m => Lamp.Update(m));

            // For each feature, the host step runs before the local step in the same frame, so
            // local visuals see that frame's host changes when this client is the host.
            if (IsHost && Active) Safe.Run("Teleporteur (hote)", this, m => Telepods.HostUpdate(m, Time.deltaTime));
            Safe.Run("Teleporteur", this, m => Telepods.LocalUpdate(m));

            if (IsHost && Active) Safe.Run("Livre (hote)", this, m => LoreBook.HostUpdate(m, Time.deltaTime));
            Safe.Run("Livre", this, m => LoreBook.LocalUpdate(m));
            if (IsHost && Active) Safe.Run("Generateurs (hote)", this, m => Generators.HostUpdate(m, Time.deltaTime));
            if (IsHost && Active) Safe.Run("Trous (hote)", this, m => RatHoles.HostUpdate(m, Time.deltaTime));
            Safe.Run("Trous", this, m => RatHoles.LocalUpdate(m));

            if (IsHost && Active) Safe.Run("Boules (hote)", this, m => RatBalls.HostUpdate(m, Time.deltaTime));
            Safe.Run("Boules", this, m => RatBalls.LocalUpdate(m));
            // Unlike most host steps, mini-monsters and haunting run on the host even outside an
            // active round.
            if (IsHost) Safe.Run("Mini-monstres (hote)", this, m => Minis.HostUpdate(m, Time.deltaTime));
            if (IsHost && Active) Safe.Run("Poupees (hote)", this, m => Dolls.HostUpdate(m, Time.deltaTime));
            if (IsHost && Active) Safe.Run("Veilleurs (hote)", this, m => Puppets.HostUpdate(m, Time.deltaTime));
            if (IsHost && Active) Safe.Run("Alerte reconstruction (hote)", this, m => Puppets.HostRebuildAlerts(m));
            if (IsHost && Active) Safe.Run("Crucifix (hote)", this, m => Crosses.HostUpdate(m, Time.deltaTime));
            if (IsHost) Safe.Run("Hantise (hote)", this, m => Hantise.HostUpdate(m, Time.deltaTime));
            Safe.Run("Ames", this, m => Souls.Update(m));
        }

        // Physique des projectiles, côté hôte.
        void FixedUpdate()
        {
            // Projectile physics only advances on the host during a round; clients receive the
            // results through sync events.
            if (Plugin.Broken || !IsHost || !Active) return;
            Safe.Run("Boules (physique)", this, m => RatBalls.HostFixedUpdate(m));
            Safe.Run("Mini-monstres (physique)", this, m => Minis.HostFixedUpdate(m));
            Safe.Run("Poupees (physique)", this, m => Dolls.HostFixedUpdate(m));
            Safe.Run("Veilleurs (physique)", this, m => Puppets.HostFixedUpdate(m));
            Safe.Run("Hantise (physique)", this, m => Hantise.HostFixedUpdate(m));
        }

        void LateUpdate()
        {
            if (Plugin.Broken) return;
            // Visibility is applied first in LateUpdate, after the game's own updates, so this
            // frame's hiding overrides any renderer the game re-enabled.
            Safe.Run("Visibilite", this, m => m.ApplyVisibility());
            Safe.Run("Yeux du bureau (copie)", this, m => ExorcistTruck.OfficeEyesLate());
            Safe.Run("Souris (taille)", this, m => Small.LateUpdate(m));
            Safe.Run("Souris (skin)", this, m => MouseSkin.LateUpdate(m));
            Safe.Run("Lampe (affichage)", this, m => Lamp.Apply(m));
            Safe.Run("Generateurs", this, m => Generators.LateUpdate(m));
            Safe.Run("Mur d'extraction", this, m => ExtractionWall.Update(m));
            Safe.Run("Sanctuaire", this, m => Sanctuary.Update(m));
            Safe.Run("Chariots", this, m => NoCarts.Update(m));
            Safe.Run("Salle d'attente (poupees)", this, m => WaitingDolls.LateUpdate(m));
            Safe.Run("Ecran extracteur", this, m => ExtractorFace.Update(m));
            Safe.Run("Livre (decor)", this, m => LoreBook.LateUpdate(m));
            Safe.Run("Teleporteur (decor)", this, m => Telepods.LateUpdate(m));
            Safe.Run("Trous (decor)", this, m => RatHoles.LateUpdate(m));
            Safe.Run("Boules (decor)", this, m => RatBalls.LateUpdate(m));
            Safe.Run("Mini-monstres", this, m => Minis.LateUpdate(m));
            Safe.Run("Poupees", this, m => Dolls.LateUpdate(m));
            Safe.Run("Feu", this, m => HolyFire.Update(Time.deltaTime));
            Safe.Run("Gore", this, m => Gore.LateUpdate(m));
            Safe.Run("Membres", this, m => DollParts.LateUpdate(m));
            Safe.Run("Rituel", this, m => Ritual.LateUpdate(m));
            Safe.Run("Desertion (decor)", this, m => Desertion.LateUpdate(m));
            Safe.Run("Crucifix", this, m => Crosses.LateUpdate(m));
            Safe.Run("Hantise", this, m => Hantise.LateUpdate(m));
            Safe.Run("Veilleurs", this, m => Puppets.LateUpdate(m));
            Safe.Run("Ames (affichage)", this, m => Souls.LateUpdate(m));
            // Runs every frame whatever the spectate camera's state; Souls.DriveCamera receives
            // SpectateCamera.instance as it is.
            Safe.Run("Ames (camera)", this, m => Souls.DriveCamera(SpectateCamera.instance));
            Safe.Run("Lueur", this, m => m.UpdateGlow());
            Safe.Run("Skin Ombeline", this, m => RobeSkin.LateUpdate(m));
            Safe.Run("Ombre", this, m => ShadowLights.Update(m));
            Safe.Run("Voix creature", this, m => CreatureVoice.Update(m));
            Safe.Run("Yeux rouges", this, m => RedEyes.LateUpdate(m));
            Safe.Run("Yeux des murs", this, m => WallEyes.LateUpdate(m));
            Safe.Run("Camion des exorcistes", this, m => ExorcistTruck.LateUpdate(m));
            Safe.Run("Chuchotements", this, m => Hud.WhisperUpdate(m));
            Hud.EarWatchdog();
            Safe.Run("Ecran du camion", this, m => ExorcistScreen.LateUpdate(m));

            if (IsLocalCreature)
            {
                Safe.Run("Creature (camera)", this, m => m.CreatureCamera());
                Safe.Run("Creature (vision)", this, m =>
                {
                    // Predator fog is skipped while a doll is being controlled.
                    if (Telsarix.LocalDoll() == null) m.PredatorVision();
                    // Sound smoke is only allowed once the robe has spawned and no explorer is
                    // visible or in the creature's room. Ghosts then use SeenForReal to decide
                    // which afterimages count as actually seen.
                    SoundSmoke.Allowed = m.MonsterSpawned && !m.AnyExplorerInSight() && !m.ExplorerInMyRoom();
                    SoundSmoke.Render(m);
                    m.Ghosts.Update(Camera.main, SoundSmoke.Allowed, m.SeenForReal);
                });
                // The creature has no vitals of its own, so the health and energy bars are hidden
                // every frame.
                if (HealthUI.instance) ((SemiUI)HealthUI.instance).Hide();
                if (EnergyUI.instance) ((SemiUI)EnergyUI.instance).Hide();
            }
            else if (Ghosts.Count > 0)
                Safe.Run("Fantomes", this, m => m.Ghosts.Clear());
            // For explorers, the vitals bars are hidden while Hud.VitalsFrame was set within the
            // last two frames.
            if (Active && !IsLocalCreature && Hud.VitalsFrame >= Time.frameCount - 2)
            {
                if (HealthUI.instance) ((SemiUI)HealthUI.instance).Hide();
                if (EnergyUI.instance) ((SemiUI)EnergyUI.instance).Hide();
            }

            // With the money-hiding option on, HideMoney also takes over the extraction screens'
            // text.
            if (Active && Cfg.MasquerArgent.B)
                Safe.Run("Argent masque", this, m => m.HideMoney());

            // Mission instructions are hidden every frame while the round is active and the option
            // is on.
            if (Active && Cfg.MasquerConsignes.Value && MissionUI.instance)
                ((SemiUI)MissionUI.instance).Hide();

            // Runs on every client; ExplorerFocusView itself clears the silhouette on the
            // creature's client and while inactive.
            Safe.Run("Silhouette creature", this, m => m.ExplorerFocusView());
            // Une aura par corps a ranimer ; Update detruit celles des corps qui n'y sont plus.
            Safe.Run("Aura de ranimation", this, m => m.Auras.Update(m.Bodies, Camera.main));

            // Runs every frame, in or out of a round.
            Safe.Run("Reconstruction", this, m => BodyRebuild.Update(m));
        }

        void HideMoney()
        {
            // These three UI panels are hidden every frame; with no goal set, the extraction
            // screens are left untouched.
            if (CurrencyUI.instance) ((SemiUI)CurrencyUI.instance).Hide();
            if (HaulUI.instance) ((SemiUI)HaulUI.instance).Hide();
            if (GoalUI.instance) ((SemiUI)GoalUI.instance).Hide();
            if (Goal <= 0) return;
            extractionScanTimer -= Time.deltaTime;
            if (extractions == null || extractionScanTimer <= 0f)
            {
                extractionScanTimer = 3f;
                // Rescans at most every 3 s. Points spawned in between appear at the next scan.
                extractions = UnityEngine.Object.FindObjectsByType<ExtractionPoint>(FindObjectsSortMode.None);
            }
            // Caps the shown count at the goal, e.g. Delivered 9 and Goal 6 gives "6/6". Screens
            // are only written when their text differs.
            string target = string.Format("{0}/{1}", Mathf.Min(Delivered, Goal), Goal);
            foreach (var ext in extractions)
                if (ext && ext.haulGoalScreen && ext.haulGoalScreen.text != target)
                    ext.haulGoalScreen.text = target;
        }

        void ExplorerFocusView()
        {
            // True on an explorer's client during a round; anywhere else the silhouette is cleared
            // and nothing more runs.
            bool host = Active && !IsLocalCreature;
            if (!host)
            {
                if (CreatureGhost.Count > 0) CreatureGhost.Clear();
                return;
            }
            // A new capture is taken while the creature is revealing or sprinting nearby, at most
            // every 0.15 s and only when the robe is present.
            if (Revealing || SprintNearby)
            {
                if (MonsterPresent)
                {
                    creatureGhostTimer -= Time.deltaTime;
                    if (creatureGhostTimer <= 0f)
                    {
                        creatureGhostTimer = 0.15f;
                        // Mesh et animator sur des objets frères : on capture tout le corps.
                        Animator anim = Monster.robeAnim ? Monster.robeAnim.animator : null;
                        // Takes the animator's object when one exists, otherwise the robeAnim
                        // object itself. With neither, no capture is taken.
                        GameObject body = anim ? anim.gameObject : (Monster.robeAnim ? Monster.robeAnim.gameObject : null);
                        if (body) CreatureGhost.Capture(1, body, null, null);
                    }
                }
            }
            // The silhouette manager is updated every frame on explorers, also between captures
            // and after revealing ends.
            CreatureGhost.Update(Camera.main, true, null);
        }

        // --------------------------------------------------------- Détection

        internal static EnemyRobe FindCreature()
        {
            // Prefers the spawned enemies list, returning the first EnemyRobe under any entry,
            // inactive children included.
            EnemyDirector dir = EnemyDirector.instance;
            if (dir && dir.enemiesSpawned != null)
                foreach (var ep in dir.enemiesSpawned)
                    if (ep)
                    {
                        EnemyRobe r = ep.GetComponentInChildren<EnemyRobe>(true);
                        if (r) return r;
                    }
            // Falls back to a scene-wide search that also includes inactive objects; returns null
            // if there is no robe at all.
            return UnityEngine.Object.FindFirstObjectByType<EnemyRobe>(FindObjectsInactive.Include);
        }

        // ---------------------------------------------------- Activation

        void OnGUI()
        {
            // A broken plugin draws nothing.
            if (Plugin.Broken) return;
            // The creature's outline is drawn only for explorers during a round.
            if (Active && !IsLocalCreature)
                Safe.Run("Contour creature", this, m => m.CreatureGhost.DrawOutline(Camera.main));
            Safe.Run("HUD", this, m => Hud.Draw(m));
            Safe.Run("Scene d'ouverture (bandes)", this, m => IntroFx.OnGUI());
            Safe.Run("HUD gore", this, m => GoreHud.Draw(m));
            Safe.Run("HUD telsarix", this, m => Telsarix.DrawHud(m));
            Safe.Run("HUD rituel", this, m => Ritual.Draw(m));
            Safe.Run("HUD mini-monstres", this, m => Minis.OnGUI(m));
            Safe.Run("HUD Veilleurs", this, m => Puppets.OnGUI(m));
            Safe.Run("Menu de test (affichage)", this, m => DebugMenu.Draw(m));
            Safe.Run("Menu Creature", this, m => ModMenu.Draw());
            Safe.Run("Salon Creature", this, m => { LobbyScreen.Draw(); LobbyScreen.AutoTick(); });
            Safe.Run("Pub Twitch", this, m => TwitchPromo.Draw());
            Safe.Run("Ecran de chargement", this, m => LoadScreen.Draw());
            Safe.Run("Tutoriel (affichage)", this, m => TutoPlayer.Draw());
        }


        internal static string CurrentLevelId()
        {
            RunManager rm = RunManager.instance;
            // Returns an empty string without a run manager or current level, so Update then never
            // matches a stored id from a real level.
            if (!rm || !rm.levelCurrent) return "";
            // The level name plus the completed-level count, e.g. "Level_A#3". Replaying the same
            // level later still gives a new id.
            return rm.levelCurrent.name + "#" + rm.levelsCompleted;
        }

        /// <summary>
        /// Starts a round for creatureActor on the current level and generator. It clears every
        /// per-round value and asks each feature module to reset, with host-only resets added when
        /// this client is the host.
        /// </summary>
        internal void Activate(int creatureActor)
        {
            Active = true;
            CreatureActor = creatureActor;
            LevelId = CurrentLevelId();
            activeGen = LevelGenerator.Instance;
            // Monster is looked up again from scratch, since the robe from the previous round may
            // no longer exist.
            Monster = null; findTimer = 0f; // nouvelle manche : la Robe est cherchee tout de suite
            Hidden.Clear(); Revealed.Clear(); Marks.Clear(); Watched.Clear();
            Delivered = 0; Goal = 0; ExplorersWon = false; CreatureWonShown = false;
            FocusActive = false; FocusLeft = -1f; FocusWarnEnd = -1f; FocusPreLeft = -1f;
            CreatureInvisible = false;
            ScreamActive = false; ScreamIn = -1f;
            Bodies.Clear(); LastStandEnd = -1f; LastStandActor = -1; LastStandFreeze = 0;
            Grace = true;
            MonsterSpawned = false;
            Generators.Clear();
            // Generators are cleared locally on every client; only the host also resets its
            // authoritative state.
            if (IsHost) Generators.HostReset();
            // Un trou/une boule de la manche précédente ne survit pas à la nouvelle
            RatHoles.AbortLocal(); RatHoles.Clear();
            if (IsHost) RatHoles.HostReset();
            Telepods.ClearAll();
            if (IsHost) Telepods.HostReset();
            LoreBook.ClearAll();
            RatBalls.Clear();
            if (IsHost) RatBalls.HostReset();
            Minis.Reset();
            Dolls.ClearAll();
            if (IsHost) Crosses.HostReset();
            Crosses.ClearAll();
            Hantise.Clear();
            if (IsHost) Hantise.HostReset();
            Puppets.Clear();
            if (IsHost) Puppets.HostReset();
            Souls.Reset();
            Gore.ClearAll();
            // Doll parts, ritual and wall eyes have host-side resets; only Ritual also has a local
            // reset on every client.
            if (IsHost) { DollParts.HostReset(); Ritual.HostReset(); WallEyes.HostReset(); }
            Ritual.Reset();
            // Gore starts once per generator: a reactivation on the same generator skips
            // OnRoundStart.
            if (IsHost && goreRoundGen != activeGen)
            {
                goreRoundGen = activeGen;
                Gore.OnRoundStart(this);
            }
        }

        /// <summary>
        /// Ends the round: clears all round state, resets host and bot logic, lets ApplyVisibility
        /// restore every hidden renderer, shuts feature modules down, and gives back the
        /// flashlight.
        /// </summary>
        internal void Deactivate()
        {
            Active = false;
            CreatureActor = -1;
            Monster = null;
            activeGen = null;
            Hidden.Clear(); Revealed.Clear(); Watched.Clear();
            Delivered = 0; Goal = 0; ExplorersWon = false; CreatureWonShown = false;
            FocusActive = false; FocusLeft = -1f; FocusWarnEnd = -1f; FocusPreLeft = -1f;
            CreatureInvisible = false; CreatureGhost.Clear();
            Bodies.Clear(); Auras.Clear(); LastStandEnd = -1f; LastStandActor = -1; LastStandFreeze = 0;

            Host.Reset();
            Bots.Clear();
            Ghosts.Clear();
            // Called after Active is false, so nothing is wanted hidden: every saved renderer gets
            // its original state back and the avatar cache is emptied.
            ApplyVisibility();
            Generators.ClearAll();
            RatHoles.ClearAll();
            Telepods.ClearAll();
            LoreBook.ClearAll();
            if (IsHost) RatBalls.HostReset();
            RatBalls.ClearAll();
            Minis.Reset();
            Dolls.ClearAll();
            if (IsHost) Crosses.HostReset();
            Crosses.ClearAll();
            Hantise.Clear();
            if (IsHost) Hantise.HostReset();
            if (IsHost) Puppets.HostReset();
            Puppets.ClearAll();
            Souls.Reset();
            Gore.ClearAll();
            ShadowLights.Blackout = false;
            // Lights altered by the blackout effect are restored when the round ends.
            ShadowLights.RestoreAll();
            sameRoom = false;
            // The glow object is destroyed rather than disabled; UpdateGlow recreates it in the
            // next round.
            if (glow) Destroy(glow.gameObject);

            // Undoes the flashlight hiding that CreatureInput applies each frame.
            if (PlayerAvatar.instance && PlayerAvatar.instance.flashlightController)
                PlayerAvatar.instance.flashlightController.hideFlashlight = false;
        }

        // ---------------------------------------------------- Messages reseau

        internal void Handle(byte code, object data, int sender)
        {
            // Nothing is processed once the plugin is broken.
            if (Plugin.Broken) return;
            // Seuls les messages du master (ou du solo) sont fiables.
            bool trusted = sender == Net.MasterActor || !Net.Multi;

            try
            {
                switch (code)
                {
                    // Payload: [0] mod version, [1] level id, [2] creature actor, [3] packed
                    // config floats. The version is checked before the host check, so a mismatch
                    // warns and stops processing on any receiver.
                    case Net.EvSync:
                        if (!trusted) return;
                        object[] rs = (object[])data;
                        string modVersion = (string)rs[0], levelId = (string)rs[1];
                        int creatureActor = (int)rs[2];
                        if (modVersion != Plugin.Version)
                        {
                            if (!MismatchWarned)
                                Hud.Message("Mod Creature : l'hote a la version " + modVersion
                                    + ", tu as la " + Plugin.Version + ". Mod inactif.", 10f);
                            MismatchWarned = true;
                            return;
                        }
                        // After the version check, the host ignores the sync, since it produced
                        // it.
                        if (IsHost) return;
                        // Clients ignore syncs for another level or sent before their own
                        // generator is ready; the host repeats them later.
                        if (levelId != CurrentLevelId()) return;
                        if (!LevelGenerator.Instance || !LevelGenerator.Instance.Generated) return;
                        Cfg.Unpack((float[])rs[3]);
                        // A first sync starts the round. A later one with a different actor only
                        // moves the creature role and looks up the robe again, keeping the rest of
                        // the round.
                        if (!Active) Activate(creatureActor);
                        else if (CreatureActor != creatureActor)
                        {
                            Plugin.Log.LogInfo("Creature : acteur creature " + CreatureActor + " -> " + creatureActor + " (manche conservee)");
                            CreatureActor = creatureActor;
                            Monster = null;
                        }
                        break;

                    case Net.EvHidden:
                        // Shorter payloads are accepted: each group of fields is read only when
                        // the array reaches its index, so older or smaller messages still update
                        // the earlier fields.
                        if (!trusted || !Active) return;
                        object[] st = (object[])data;
                        Fill(Hidden, (int[])st[0]);
                        Fill(Revealed, (int[])st[1]);
                        if (st.Length > 5)
                        {
                            Fill(Watched, (int[])st[2]);
                            Delivered = (int)st[3];
                            Goal = (int)st[4];
                            ExplorersWon = (bool)st[5];
                        }
                        if (st.Length > 6)
                        {
                            bool wasFocus = FocusActive;
                            FocusActive = (bool)st[6];
                            // Explorers get an alert and an impact sound only when focus switches
                            // from off to on.
                            if (FocusActive && !wasFocus && !IsLocalCreature)
                            {
                                FocusWarnAt = Time.time;
                                if (AudioScare.instance && PlayerAvatar.instance && !PlayerAvatar.instance.isDisabled)
                                    AudioScare.instance.PlayImpact();
                            }
                        }
                        // Index 15 is the seconds left in the focus warning, made absolute here,
                        // e.g. 3 at Time.time 50 gives FocusWarnEnd 53; 0 or less clears it.
                        if (st.Length > 15) { float fw = (float)st[15]; FocusWarnEnd = fw > 0f ? Time.time + fw : -1f; }
                        else FocusWarnEnd = -1f;
                        if (FocusActive) FocusWarnEnd = -1f;   // le focus a démarré
                        if (st.Length > 7) ScreamActive = (bool)st[7];
                        if (st.Length > 11) CreatureSprinting = (bool)st[11];
                        if (st.Length > 12)
                        {
                            bool inv = (bool)st[12];
                            // InvisibleSince records only the moment invisibility turns on, not
                            // each repeat of the same state.
                            if (inv && !CreatureInvisible) InvisibleSince = Time.time;
                            CreatureInvisible = inv;
                        }
                        if (st.Length > 14)
                        {
                            float left = (float)st[13];
                            int actor = (int)st[14];
                            // A negative time left means no last stand. Otherwise the countdown
                            // restarts its start and total only when it is new or belongs to
                            // another actor, while the end time is re-synced on every message.
                            if (left >= 0f)
                            {
                                if (LastStandEnd < 0f || actor != LastStandActor)
                                {
                                    LastStandSince = Time.time;
                                    LastStandTotal = Mathf.Max(1f, left);
                                }
                                LastStandEnd = Time.time + left;
                                LastStandActor = actor;
                                LastStandFreeze = st.Length > 17 && st[17] is int ? (int)st[17] : 0;
                                LastStandPausedLeft = left;
                            }
                            else { LastStandEnd = -1f; LastStandActor = -1; LastStandFreeze = 0; }
                        }
                        if (st.Length > 10)
                        {
                            int[] actors = (int[])st[8];
                            float[] poses = (float[])st[9];
                            float[] progress = (float[])st[10];
                            Bodies.Clear();
                            // Positions are packed three floats per body. The loop stops at the
                            // shortest array, e.g. 2 actors with 5 position floats gives 1 body,
                            // because the second body would need index 5.
                            for (int i = 0; actors != null && i < actors.Length && i * 3 + 2 < poses.Length && i < progress.Length; i++)
                            {
                                Bodies.Add(new Body
                                {
                                    Actor = actors[i],
                                    Pos = new Vector3(poses[i * 3], poses[i * 3 + 1], poses[i * 3 + 2]),
                                    Progress = progress[i],
                                    Self = st.Length > 16 && st[16] is int[] selfIds && Array.IndexOf(selfIds, actors[i]) >= 0
                                });
                            }
                        }
                        break;

                    case Net.EvMsg:
                        {
                            if (!trusted) return;
                            // Payload: [0] text, [1] duration in seconds, optional [2] flag; a
                            // true flag drops the text when the ending sequence is going to play.
                            object[] m = (object[])data;
                            // Le coup de grâce : le son l'annonce, le message texte est redondant
                            if (!(m.Length > 2 && m[2] is bool && (bool)m[2] && Hud.EndingWillPlay))
                                Hud.Message((string)m[0], (float)m[1]);
                            break;
                        }

                    case Net.EvFx:
                        {
                            if (!trusted || !Active) return;
                            // Payload: [0] FX code, [1] world position. The whole array goes to
                            // PlayFx so each FX can read its extra entries.
                            object[] f = (object[])data;
                            PlayFx((byte)f[0], (Vector3)f[1], f);
                            break;
                        }

                    case Net.EvPing:
                        {
                            // Pings only reach the creature's client. Payload: [0] position, [1]
                            // kind byte, [2] source id, optional [3] for kind 4.
                            if (!trusted || !IsLocalCreature) return;
                            object[] o = (object[])data;
                            int evid = (int)o[2];
                            if ((byte)o[1] == 4)
                                Dolls.Aura(o.Length > 3 ? (int)o[3] : 0, (Vector3)o[0]);
                            else
                            {
                                // Kind 3 is a lure, placed at the lure position. A source id of 0
                                // leaves nothing; with sound smoke enabled, pings become smoke
                                // instead of afterimages.
                                bool lure = (byte)o[1] == 3;
                                if (evid != 0)
                                {
                                    if (SoundSmoke.Enabled) SoundSmoke.Add((Vector3)o[0], (byte)o[1], evid);
                                    else LeaveGhost(evid, lure ? (Vector3?)((Vector3)o[0]) : null);
                                }
                            }
                            break;
                        }

                    case Net.EvStatus:
                        {
                            if (!trusted || !IsLocalCreature) return;
                            float[] t = (float[])data;
                            // Layout of the float status array: 0 stamina, 1 max stamina, 2
                            // exhaust, 3 blind, 4 attack cooldown, 5 spawn wait, 6 spawned flag, 7
                            // grace flag, 8 focus cooldown; 9 to 11 are optional.
                            Stamina = t[0]; StaminaMax = t[1];
                            Exhaust = t[2]; Blind = t[3]; AttackCd = t[4];
                            SpawnWait = t[5]; MonsterSpawned = t[6] > 0.5f; Grace = t[7] > 0.5f;
                            FocusCd = t[8];
                            FocusLeft = t.Length > 9 ? t[9] : -1f;
                            ScreamIn = t.Length > 10 ? t[10] : -1f;
                            FocusPreLeft = t.Length > 11 ? t[11] : -1f;
                            break;
                        }

                    case Net.EvInput:
                        {
                            // Only the host takes input, and in multiplayer only from the
                            // creature's actor. Payload: move x, move y, yaw, run flag, and
                            // optional scan flag.
                            if (!IsHost || !Active || (Net.Multi && sender != CreatureActor)) return;
                            float[] inp = (float[])data;
                            Host.SetInput(inp[0], inp[1], inp[2], inp[3] > 0.5f, inp.Length > 4 && inp[4] > 0.5f);
                            break;
                        }

                    case Net.EvRepair:
                        if (!IsHost || !Active) return;
                        // Repair requests come from explorers; in multiplayer the creature's own
                        // requests are dropped.
                        if (Net.Multi && sender == CreatureActor) return;   // pas la creature
                        DoorRepair.OnRequest((int)data);
                        break;

                    // Lamp state is stored per sender and is applied without the master check or
                    // an active round.
                    case Net.EvLamp: Lamp.OnState(sender, (bool)data); break;

                    case Net.EvGen:
                        // These state syncs are applied on clients only; the host already holds
                        // the state it sent.
                        if (!trusted || IsHost) return;
                        Generators.OnSync((object[])data);
                        break;

                    case Net.EvMini:
                        if (!trusted || IsHost) return;
                        Minis.OnSync(this, (object[])data);
                        break;

                    case Net.EvHoles:
                        if (!trusted || IsHost) return;
                        RatHoles.OnSync((object[])data);
                        break;

                    case Net.EvHoleReq:
                        if (!IsHost || !Active) return;
                        // In solo the requester is the local actor, because sender does not
                        // identify a distinct player there.
                        RatHoles.HostRequest(this, Net.Multi ? sender : Net.LocalActor, (int[])data);
                        break;

                    case Net.EvBalls:
                        {
                            if (!trusted) return;
                            object[] a = (object[])data;
                            // Routing by the first element runs from high ranges to low, so
                            // reordering these checks reroutes events: 80 to 89 go to Telsarix, 60
                            // to 65 are split (64 and 65 to Ritual, 63 to WallEyes, 62 to
                            // DollParts, 60 and 61 to Gore), and every other value from 50 up,
                            // including 66 to 79 and 90 and above, lands in the 50s branch.
                            // Anything below 10, a non-int first element or a null array falls
                            // through to RatBalls.
                            if (a != null && a.Length > 0 && a[0] is int && (int)a[0] >= 80 && (int)a[0] < 90) { if (Active) Telsarix.OnEvent(this, a); break; }
                            if (a != null && a.Length > 0 && a[0] is int && (int)a[0] >= 60 && (int)a[0] <= 65) { if ((int)a[0] >= 64) Ritual.OnEvent(this, a); else if ((int)a[0] == 63) { if (Active) WallEyes.OnEvent(this, a); } else if ((int)a[0] == 62) DollParts.OnEvent(this, a); else Gore.OnEvent(this, a); break; }
                            if (a != null && a.Length > 0 && a[0] is int && (int)a[0] >= 50) { if ((int)a[0] == 51) Crosses.OnEvent(this, a); else Hantise.OnEvent(this, a); break; }
                            // The 80s, the 63 case, the 40s and the 30s are skipped outside a
                            // round, while Ritual, DollParts, Gore, Crosses, Hantise, Puppets,
                            // Dolls and RatBalls events are always delivered.
                            if (a != null && a.Length > 0 && a[0] is int && (int)a[0] >= 40) { if (Active) LoreBook.OnEvent(this, a); break; }
                            if (a != null && a.Length > 0 && a[0] is int && (int)a[0] >= 30) { if (Active) Telepods.OnEvent(this, a); break; }
                            if (a != null && a.Length > 0 && a[0] is int && (int)a[0] >= 20) { Puppets.OnEvent(this, a); break; }
                            if (a != null && a.Length > 0 && a[0] is int && (int)a[0] >= 10) { Dolls.OnEvent(this, a); break; }
                            RatBalls.OnEvent(this, a);
                            break;
                        }

                    case Net.EvBallReq:
                        {
                            if (!IsHost || !Active) return;
                            float[] rq = (float[])data;
                            // The tag in rq[0] is truncated to an int for the exact matches, so
                            // 95.5 counts as 95. Because 95 and 90 are tested first, they never
                            // reach the 30-and-up telepod branch; below 20, a request goes to
                            // RatBalls.
                            if (rq != null && rq.Length > 0 && (int)rq[0] == 95)
                                Dolls.HostPossRequest(this, Net.Multi ? sender : Net.LocalActor, rq);
                            else if (rq != null && rq.Length > 0 && (int)rq[0] == 90)
                                WallEyes.HostRequest(this, Net.Multi ? sender : Net.LocalActor, rq);
                            else if (rq != null && rq.Length > 0 && rq[0] >= 30)
                                Telepods.HostRequest(this, Net.Multi ? sender : Net.LocalActor, rq);
                            else if (rq != null && rq.Length > 0 && rq[0] >= 20)
                                Puppets.HostRequest(this, Net.Multi ? sender : Net.LocalActor, rq);
                            else
                                RatBalls.HostRequest(this, Net.Multi ? sender : Net.LocalActor, rq);
                            break;
                        }

                    case Net.EvHoleAns:
                        if (!trusted) return;
                        RatHoles.OnAnswer(this, (int[])data);
                        break;

                    case Net.EvSmall:
                        {
                            // A float array is a soul state and is only applied during a round;
                            // any other payload is read as the bool state of the small form.
                            float[] ad = data as float[];
                            if (ad != null) { if (Active) Souls.OnState(Net.Multi ? sender : Net.LocalActor, ad); }
                            else Small.OnState(sender, (bool)data);
                            break;
                        }

                    case Net.EvLobby:
                        if (!trusted || IsHost) return;
                        Lobby.OnSync((object[])data);
                        break;

                    case Net.EvAction:
                        // Actions, like input, come only from the creature's actor in multiplayer.
                        if (!IsHost || !Active || (Net.Multi && sender != CreatureActor)) return;
                        Host.Action((byte)data);
                        break;
                }
            }
            catch (Exception e)
            {
                // Any cast failure or out-of-range index in a payload drops that one message with
                // a warning and leaves the state already applied.
                Plugin.Log.LogWarning("Creature : message reseau " + code + " invalide ignore (" + e.Message + ")");
            }
        }

        /// <summary>
        /// Replaces the set's contents; a null array leaves the set empty.
        /// </summary>
        static void Fill(HashSet<int> set, int[] values)
        {
            set.Clear();
            if (values != null) foreach (int a in values) set.Add(a);
        }

        // --------------------------------------------------- Retours d'impact

        void OnVictim(Vector3 pos, string name, bool downed)
        {
            // Hits within 0.8 s chain: hits on A at 10.0 s and on B at 10.5 s give combo 2 and "A
            // + B", while a hit at 11.5 s starts again at 1 with only the new name.
            GameDirector gd = GameDirector.instance;
            if (Time.time - HitConfirmAt > 0.8f) HitCombo = 0;
            HitCombo++;
            HitConfirmAt = Time.time;
            LastVictim = HitCombo > 1 ? LastVictim + " + " + name : name;
            if (downed) DownedAt = Time.time;
            Marks.Add(new HitMark { Pos = pos, Name = name, Downed = downed, T = Time.time });
            // Keeps only the 6 most recent markers.
            if (Marks.Count > 6) Marks.RemoveAt(0);
            gd?.CameraImpact.Shake(downed ? 4f : 3f, 0.15f);
            Sfx.Play(downed ? Sfx.Kill : Sfx.Hit);
        }

        void PlayFx(byte kind, Vector3 pos, object[] a)
        {
            // FX can arrive before Update's periodic search has found the robe, so it is looked up
            // here first.
            if (!Monster) Monster = FindCreature();
            EnemyRobeAnim anim = Monster ? Monster.robeAnim : null;
            GameDirector gd = GameDirector.instance;

            switch (kind)
            {
                case FxDoorHit:
                    {
                        // The flag lets IsSelfShake pass these shakes even when the creature
                        // stands at the door; finally clears it even if a shake call throws.
                        AllowSelfShake = true;
                        try
                        {
                            gd?.CameraShake.ShakeDistance(4f, 3f, 12f, pos, 0.3f);
                            gd?.CameraImpact.ShakeDistance(3f, 3f, 12f, pos, 0.1f);
                        } finally { AllowSelfShake = false; }
                        break;
                    }
                case FxDoorBreak:
                    {
                        AllowSelfShake = true;
                        try
                        {
                            gd?.CameraShake.ShakeDistance(7f, 3f, 15f, pos, 0.5f);
                            gd?.CameraImpact.ShakeDistance(5f, 3f, 15f, pos, 0.1f);
                        } finally { AllowSelfShake = false; }
                        break;
                    }
                case FxBlind:
                    {
                        anim?.sfxHurt.Play(pos);
                        if (!IsLocalCreature) Hud.Message("La creature est aveuglee !", 2.5f);
                        break;
                    }
                case FxPlayerHit:
                    gd?.CameraImpact.ShakeDistance(5f, 2f, 8f, pos, 0.2f);
                    break;
                case FxVictim:
                    // Only the creature gets hit feedback. a[2] is the victim's name ("?" if
                    // absent) and a[3] says whether the victim went down.
                    if (IsLocalCreature) OnVictim(pos, a.Length > 2 ? a[2] as string : "?", a.Length > 3 && a[3] is bool && (bool)a[3]);
                    break;
                case FxCreatureWin:
                    CreatureWonShown = true;
                    break;
                case FxExplorersWin:
                    // Sets the win state locally as soon as the FX arrives, without waiting for
                    // the next EvHidden.
                    WinShownAt = Time.time;
                    ExplorersWon = true;
                    if (AudioScare.instance && IsLocalCreature) AudioScare.instance.PlayImpact();
                    break;
                case FxObjectHit:
                    if (IsLocalCreature)
                    {
                        ObjectAt = Time.time;
                        Sfx.Play(Sfx.Thud, 0.8f);
                        gd?.CameraImpact.Shake(2f, 0.1f);
                    }
                    break;
                case FxMiss:
                    if (IsLocalCreature) { MissAt = Time.time; Sfx.Play(Sfx.Whoosh, 0.7f); }
                    break;
                case FxHeard:
                    // Seul l'explorateur entend : c'est son alerte, pas la creature
                    if (!IsLocalCreature)
                    {
                        // a[2] is the noise kind byte and a[3] an optional flag passed to
                        // Hud.Startle; kind 3 marks a lure.
                        Hud.HeardAt = Time.time;
                        // L'appat senti comme tel, pas comme un bruit de pied ou une voix
                        Hud.HeardLure = a.Length > 2 && a[2] is byte && (byte)a[2] == (byte)3;
                        Hud.Startle((a.Length > 2 && a[2] is byte) ? (byte)a[2] : (byte)0,
                            a.Length > 3 && a[3] is bool && (bool)a[3]);
                    }
                    break;

                case FxMyNoise:
                    // Explorers record when the creature heard their own noise.
                    if (!IsLocalCreature) Hud.NoiseAt = Time.time;
                    break;

                case FxGenHit: case FxGenBreak: case FxGenRepair:
                    Generators.OnFx(this, kind, pos, a);
                    break;
                case FxMiniVanish: case FxMiniGrab: case FxMiniAppear:
                    Minis.OnFx(this, kind, pos, a);
                    break;

                case FxDoorVanish:
                    // a[2] carries the door's id; without it, the door state is left as is.
                    if (a.Length > 2) DoorRepair.ApplyVanish((int)a[2]);
                    break;
                case FxDoorRepair:
                    if (a.Length > 2) DoorRepair.ApplyRestore((int)a[2]);
                    if (!IsLocalCreature) Hud.Message("Porte reconstruite !", 2.5f);
                    break;
                case FxScream:
                    // Scream state is switched on locally here; later EvHidden messages carry its
                    // synced value.
                    ScreamActive = true;
                    ScreamAt = Time.time;
                    if (!IsLocalCreature)
                    {
                        creatureGhostTimer = 0f;
                        gd?.CameraShake.ShakeDistance(4f, 3f, 25f, pos, 0.6f);
                        if (AudioScare.instance && PlayerAvatar.instance && !PlayerAvatar.instance.isDisabled) AudioScare.instance.PlayImpact();
                    }
                    break;
                case FxFocus:
                    // With a pre-warning above 0.01 s, only the warning starts, e.g. 2 s gives
                    // FocusWarnEnd at now + 2. The host's later EvHidden then turns focus on and
                    // clears the warning.
                    if (Cfg.ConcPreavis.V > 0.01f) { FocusWarnEnd = Time.time + Cfg.ConcPreavis.V; FocusWarnStart = Time.time; }
                    else FocusActive = true;
                    if (!IsLocalCreature)
                    {
                        FocusWarnAt = Time.time;
                        creatureGhostTimer = 0f;
                        if (AudioScare.instance && PlayerAvatar.instance && !PlayerAvatar.instance.isDisabled)
                            AudioScare.instance.PlayImpact();
                    }
                    break;
            }
        }

        // ------------------------------------------------------------ Créature

        void CreatureInput()
        {
            // Without an input manager, nothing is sent this frame, so the host keeps the last
            // received input.
            InputManager im = InputManager.instance;
            if (!im) return;

            // Called every frame while this client is the creature, so only the listed keys stay
            // usable.
            im.DisableControlsExcept(0.25f, AllowedKeys);

            // Reapplied each frame; Deactivate and the human solo role release it.
            if (PlayerAvatar.instance && PlayerAvatar.instance.flashlightController)
                PlayerAvatar.instance.flashlightController.hideFlashlight = true;

            bool chat = ChatManager.instance && ChatManager.instance.chatActive;
            float x = 0f, y = 0f;
            bool run = false;
            // Chat, the debug menu and the tutorial zero the movement, but it is still sent so the
            // host stops the creature instead of keeping it moving.
            if (!chat && !DebugMenu.Open && !TutoPlayer.Playing)
            {
                x = im.GetMovementX();
                y = im.GetMovementY();
                run = im.KeyHold(InputKey.Stamina);
                // A click first goes to Telsarix; only if it does not use it is action 1 sent.
                if (im.KeyDown(InputKey.Interact) && !Telsarix.TryPossessClick(this)) Net.Send(Net.EvAction, (byte)1, 0, true);
                // Tumble sends action 2; Interact sends action 1 only when Telsarix does not take
                // the click.
                if (im.KeyDown(InputKey.Tumble)) Net.Send(Net.EvAction, (byte)2, 0, true);
            }
            // Right mouse held means scanning; it is suppressed under the same conditions as
            // movement.
            bool lookScan = !chat && !DebugMenu.Open && !TutoPlayer.Playing && Input.GetMouseButton(1);
            if (lookScan != lastFocus) inputTimer = 0f;
            lastFocus = lookScan;

            const float InputPeriod = 0.05f;
            inputTimer -= Time.deltaTime;
            if (inputTimer <= 0f)
            {
                inputTimer = InputPeriod;
                Camera cam = Camera.main;
                // Le serveur sait où la creature regarde.
                float yaw = cam ? cam.transform.eulerAngles.y : 0f;
                // The array order must match the host's EvInput parser: x, y, yaw, run, scan.
                Net.Send(Net.EvInput, new float[] { x, y, yaw, run ? 1f : 0f, lookScan ? 1f : 0f }, 0, false);
            }
        }

        void LeaveGhost(int who, Vector3? lureAt = null)
        {
            // Positive ids are players; zero and negative ids are looked up among the bots.
            if (who > 0)
            {
                PlayerAvatar p = Net.AvatarOf(who);
                if (!p || p.isDisabled || !p.playerAvatarVisuals) return;
                Vector3? placeAt = null;
                if (lureAt.HasValue)
                {
                    Vector3 c = lureAt.Value;
                    // For a lure, the afterimage is placed on the ground found up to 4 m below a
                    // point 0.5 m above the lure, or at the lure point itself when nothing is hit.
                    placeAt = Physics.Raycast(c + Vector3.up * 0.5f, Vector3.down, out var hit, 4f,
                        LayerMask.GetMask("Default"), QueryTriggerInteraction.Ignore)
                        ? hit.point : (Vector3?)c;
                }
                // OriginalEnabled lets the capture see renderers as they were before this class
                // hid any.
                Ghosts.Capture(who, p.playerAvatarVisuals.gameObject, OriginalEnabled, placeAt);
                return;
            }
            Func<Renderer, bool> alive;
            GameObject body = Bots.VisualOf(who, out alive);
            if (body) Ghosts.Capture(who, body, alive);
        }

        // ---------------------------------------------------------- Le joueur

        // "Vrai" au sens géométrie, bots compris.
        bool SeenForReal(int who)
        {
            // Needs a main camera and a present robe, else nothing counts as seen.
            Camera cam = Camera.main;
            if (!cam || !MonsterPresent) return false;
            Vector3 pos; bool in_aura;
            if (who > 0)
            {
                PlayerAvatar p = Net.AvatarOf(who);
                if (!p || p.isDisabled) return false;
                pos = p.transform.position;
                in_aura = Hidden.Contains(who);
            }
            else if (!Bots.TryGet(who, out pos, out in_aura)) return false;
            // Uses the vision transform when there is one, otherwise a point 1.8 m above the
            // robe's origin.
            Vector3 eyes = Monster.robeAnim && Monster.robeAnim.visionTransform
                ? Monster.robeAnim.visionTransform.position : Monster.transform.position + Vector3.up * 1.8f;
            // Aims at chest height, 1 m above the target's position, and first rejects anything
            // beyond DistanceVision from the eyes.
            Vector3 target = pos + Vector3.up * 1f;
            if (Vector3.Distance(eyes, target) > Cfg.DistanceVision) return false;
            Vector3 sp = cam.WorldToViewportPoint(target);
            // Targets behind the camera or in the outer 5% of the screen are rejected, e.g.
            // viewport x 0.97.
            if (sp.z <= 0f || sp.x < 0.05f || sp.x > 0.95f || sp.y < 0.05f || sp.y > 0.95f) return false;
            int mask = LayerMask.GetMask("Default");
            // Seen if either the camera or the creature's eyes has a clear line to the target on
            // the Default layer.
            return !Physics.Linecast(cam.transform.position, target, mask, QueryTriggerInteraction.Ignore)
                || !Physics.Linecast(eyes, target, mask, QueryTriggerInteraction.Ignore);
        }

        /// <summary>
        /// Checks live players other than the creature's actor, then every bot, and stops at the
        /// first one seen.
        /// </summary>
        bool AnyExplorerInSight()
        {
            if (!MonsterPresent) return false;
            if (GameDirector.instance)
                foreach (PlayerAvatar p in GameDirector.instance.PlayerList)
                    if (p && !p.isDisabled)
                    {
                        int who = Net.ActorOf(p);
                        if (who > 0 && who != CreatureActor && SeenForReal(who)) return true;
                    }
            foreach (int who in Bots.Ids())
                if (SeenForReal(who)) return true;
            return false;
        }

        bool ExplorerInMyRoom()
        {
            // Only works with the shared-room option on and the robe present; otherwise it always
            // returns false.
            if (Cfg.SalleCommuneSansAura == null || !Cfg.SalleCommuneSansAura.B || !MonsterPresent) return false;
            // Recalcule au 5e de seconde seulement.
            sameRoomTimer -= Time.deltaTime;
            // Between recomputations, the cached answer from the last check is returned.
            if (sameRoomTimer > 0f) return sameRoom;
            sameRoomTimer = 0.2f;
            sameRoom = false;
            // Rooms are sampled 0.5 m above each position, and ShadowLights.CreatureRoom is used
            // when the robe's room cannot be found. Without any room, the answer is false.
            UnityEngine.Object room = Rooms.RoomOf(Monster.transform.position + Vector3.up * 0.5f) ?? ShadowLights.CreatureRoom;
            if (room == null) return false;
            if (GameDirector.instance)
                foreach (PlayerAvatar p in GameDirector.instance.PlayerList)
                    if (p && !p.isDisabled)
                    {
                        int who = Net.ActorOf(p);
                        // Players (other than the creature) are checked first, then bots; the
                        // first match sets the cache and returns.
                        if (who > 0 && who != CreatureActor && Rooms.RoomOf(p.transform.position + Vector3.up * 0.5f) == room) { sameRoom = true; return true; }
                    }
            foreach (int who in Bots.Ids())
            {
                Vector3 pos; bool inAura;
                if (Bots.TryGet(who, out pos, out inAura) && Rooms.RoomOf(pos + Vector3.up * 0.5f) == room) { sameRoom = true; return true; }
            }
            return false;
        }

        void CreatureCamera()
        {
            // Nothing can be overridden without a camera position component.
            if (!CameraPosition.instance) return;
            // Possession en cours : la caméra suit l'objet possédé.
            if (Telsarix.PossCamera(out Vector3 possCam))
            {
                // Possession uses the same smoothing state as the normal follow camera, so
                // switching between them stays continuous unless the jump exceeds 3 m.
                lastCamPos = Smooth(possCam, Time.deltaTime);
                CameraPosition.instance.OverridePosition(lastCamPos, 0.3f);
                return;
            }
            Camera cam = Camera.main;
            // Without the robe, spawn or a camera, the block is skipped and the last computed
            // position stays in use.
            if (Monster && MonsterSpawned && cam)
            {
                Vector3 eyes = Monster.robeAnim && Monster.robeAnim.visionTransform
                    ? Monster.robeAnim.visionTransform.position : Monster.transform.position + Vector3.up * 1.8f;
                // Les pieds : la position de l'agent navmesh s'il existe.
                Vector3 feet = Monster.enemy && Monster.enemy.NavMeshAgent
                    ? Monster.enemy.NavMeshAgent.transform.position : Monster.transform.position;
                // The camera's own forward drives placement, so mouse look orbits the camera
                // around the creature.
                Vector3 fwd = cam.transform.forward;
                // Hauteur de la creature calée sur ses yeux réels, avec une inertie :
                // sinon toute bosse de terrain décalait la caméra d'un coup.
                float dt = Time.deltaTime;
                // The measured height is clamped to 0.5–3.5 m. At 60 fps it moves about 1.3% of
                // the gap per frame, and the first measurement is taken as is.
                float measured = Mathf.Clamp(eyes.y - feet.y, 0.5f, 3.5f);
                eyeHeight = eyeHeight > 0f
                    ? Mathf.Lerp(eyeHeight, measured, Mathf.Clamp01(dt * 0.8f))
                    : measured;
                // The focus is built from the feet plus the smoothed height, not from the raw eye
                // position.
                Vector3 focus = new Vector3(feet.x, feet.y + eyeHeight, feet.z);

                if (FirstPerson)
                {
                    Vector3 flatFwd = new Vector3(fwd.x, 0f, fwd.z);
                    // Looking straight up or down leaves almost no flat direction, so the robe's
                    // own forward is used instead.
                    flatFwd = flatFwd.sqrMagnitude > 0.001f ? flatFwd.normalized : Monster.transform.forward;
                    // First person places the camera 0.2 m ahead of the eye point, so the robe's
                    // head, if visible, is behind it.
                    lastCamPos = Smooth(focus + flatFwd * 0.2f, dt);
                }
                else
                {
                    // L'inertie s'applique à l'objet visé : une bosse du terrain ne
                    // doit pas donner un à-coup de caméra
                    Vector3 target = Smooth(focus, dt) + Vector3.up * Cfg.CameraHauteur;
                    float dist = Cfg.CameraDistance;
                    Vector3 want = target - fwd * dist;
                    // A sphere cast pulls the camera in front of walls, e.g. with a 3 m distance
                    // and a hit at 1.5 m, the camera sits 1.4 m behind the target.
                    if (Physics.SphereCast(target, 0.2f, -fwd, out var hit, dist,
                        LayerMask.GetMask("Default"), QueryTriggerInteraction.Ignore))
                        want = target - fwd * Mathf.Max(0f, hit.distance - 0.1f);
                    lastCamPos = want;
                }
            }
            // A zero position means the camera was never placed, so the game's camera is left
            // alone until the first computation.
            if (lastCamPos != Vector3.zero) CameraPosition.instance.OverridePosition(lastCamPos, 0.3f);
        }

        void PredatorVision()
        {
            EnvironmentDirector ed = EnvironmentDirector.Instance;
            // Without an environment director, the fog is left as the game set it.
            if (!ed) return;
            float D = Cfg.DistanceVision;
            ed.OverrideFogColor(new Color(0.02f, 0.03f, 0.06f), 0.25f);
            // Fog starts at 35% of the vision distance and ends at it, e.g. 20 m gives 7 to 20 m.
            ed.OverrideFogDistance(new Vector2(D * 0.35f, D), 0.25f);
            ed.OverrideAmbientColor(new Color(0.16f, 0.2f, 0.3f), 0.25f);
        }

        void UpdateGlow()
        {
            // Off outside a possessed round, with the option disabled, without a robe, or where
            // souls hide the creature.
            if (!Active || !Possessing || !Cfg.Lueur.B || !MonsterPresent
                || Souls.HideCreature(Monster.transform.position))
            {
                if (glow) glow.enabled = false;
                return;
            }
            // Created once and then reused; Deactivate destroys it.
            if (!glow)
            {
                GameObject go = new GameObject("CreatureLueur");
                glow = go.AddComponent<Light>();
                glow.type = LightType.Point;
                glow.color = new Color(1f, 0.18f, 0.12f);
                glow.range = 3.5f;
                glow.shadows = LightShadows.None;
            }

            Transform head = Monster.robeAnim && Monster.robeAnim.visionTransform
                ? Monster.robeAnim.visionTransform : Monster.transform;
            glow.transform.position = head.position + Vector3.up * 0.1f;
            // Pulses between 0.65 and 1.15.
            glow.intensity = 0.9f + Mathf.Sin(Time.time * 2.1f) * 0.25f;
            // The creature's own player sees the glow only in third person, and it is always off
            // while the creature is invisible.
            glow.enabled = (!IsLocalCreature || CameraDistance() > 0.5f) && !CreatureInvisible;
        }

        /// <summary>
        /// Reads the configured camera distance; below 0.5 it counts as first person.
        /// </summary>
        static float CameraDistance() { return Cfg.CameraDistance; }

        // Lissage de la caméra ; un saut de plus de 3 m repart de zéro.
        Vector3 Smooth(Vector3 target, float dt)
        {
            // A jump over 3 m (squared distance above 9) or the first call snaps straight to the
            // target and clears the velocity.
            if (!camSmoothInit || (target - camSmooth).sqrMagnitude > 9f)
            {
                camSmoothInit = true;
                camSmooth = target;
                camVel = Vector3.zero;
                return target;
            }
            // Uses a 0.08 s smoothing time; dt is kept above zero so a zero-length frame does not
            // stall SmoothDamp.
            camSmooth = Vector3.SmoothDamp(camSmooth, target, ref camVel, 0.08f,
                Mathf.Infinity, Mathf.Max(dt, 0.0001f));
            return camSmooth;
        }

        internal bool IsSelfShake(Vector3 pos)
        {
            // True for shakes within 4.5 m of the creature on its own client, unless door FX has
            // allowed them.
            return !AllowSelfShake && IsLocalCreature && MonsterPresent
                && Vector3.Distance(pos, Monster.transform.position) < 4.5f;
        }

        // ----------------------------------------------------------- Visibilité

        internal static bool FirstPerson { get { return Cfg.CameraDistance < 0.5f; } }

        /// <summary>
        /// Decides which renderers must be hidden this frame, restores any that no longer need
        /// hiding, and turns off the rest while saving their prior state.
        /// </summary>
        void ApplyVisibility()
        {
            wantHidden.Clear();
            if (Active && GameDirector.instance)
            {
                bool me = IsLocalCreature;
                foreach (PlayerAvatar p in GameDirector.instance.PlayerList)
                    if (p && p.playerAvatarVisuals)
                    {
                        int who = Net.ActorOf(p);
                        // The creature player's own avatar is hidden on every client, including
                        // the creature's own.
                        if (CreatureActor > 0 && who == CreatureActor)
                        {
                            Renderer[] rs;
                            // Avatar renderers are looked up once, inactive children included, and
                            // reused until the round ends.
                            if (!rendererCache.TryGetValue(p, out rs) || rs == null)
                                rendererCache[p] = rs = p.playerAvatarVisuals.GetComponentsInChildren<Renderer>(true);
                            foreach (Renderer r in rs) if (r) wantHidden.Add(r);

                            FlashlightController fl = p.flashlightController;
                            // Other clients also lose the creature player's flashlight, which the
                            // creature's client hides itself.
                            if (fl && who != Net.LocalActor)
                            {
                                if (fl.spotlight) fl.spotlight.enabled = false;
                                if (fl.mesh) fl.mesh.enabled = false;
                                if (fl.halo) fl.halo.enabled = false;
                            }
                        }
                    }

                // En vue subjective (distance 0) ou âme habitée : la creature s'efface
                // (vue à la première personne, ou l'âme pilote son hôte de l'intérieur)
                if ((me && FirstPerson) || (!me && CreatureInvisible && CreatureActor > 0)
                    || (Monster && Souls.HideCreature(Monster.transform.position)))
                {
                    // The robe is hidden when the creature plays in first person, when explorers
                    // see it as invisible, or when souls hide it.
                    if (Monster && Monster.enemy && Monster.enemy.EnemyParent)
                    {
                        // Renderers are reloaded when Monster changes, so a new robe is never
                        // matched with a previous robe's list.
                        if (robeRenderers == null || robeRenderersOf != Monster)
                        {
                            robeRenderersOf = Monster;
                            robeRenderers = Monster.enemy.EnemyParent.GetComponentsInChildren<Renderer>(true);
                        }
                        foreach (Renderer r in robeRenderers) if (r) wantHidden.Add(r);
                    }
                }
            }

            if (disabledRenderers.Count > 0)
            {
                // Collected first and removed afterwards, since a dictionary cannot be changed
                // while it is being enumerated.
                List<Renderer> done = new List<Renderer>();
                foreach (var kv in disabledRenderers)
                    if (!wantHidden.Contains(kv.Key))
                    {
                        // Destroyed renderers are dropped from the map without being restored.
                        if (kv.Key) kv.Key.enabled = kv.Value;
                        done.Add(kv.Key);
                    }
                foreach (Renderer r in done) disabledRenderers.Remove(r);
            }
            foreach (Renderer r in wantHidden)
            {
                // The original state is saved only the first time a renderer is hidden, so later
                // frames never save the forced false.
                if (!disabledRenderers.ContainsKey(r)) disabledRenderers[r] = r.enabled;
                r.enabled = false;
            }
            // Once inactive, the avatar cache is emptied, since the avatars may change by the next
            // round.
            if (!Active) rendererCache.Clear();
        }

        // --------------------------------------------------------------- Touches

        void DebugKeys()
        {
            // Test keys only work when playing alone as the active host.
            if (!Net.Alone || !Active || !IsHost) return;
            // F11 court : relancer la manche seul (les bots sont alors recrees)
            if (Input.GetKeyDown(KeyCode.F11)) f11DownAt = Time.unscaledTime;
            // A press under 0.6 s of unscaled time counts as short; it respawns the bots, and only
            // while playing the creature.
            if (Input.GetKeyUp(KeyCode.F11) && f11DownAt >= 0f
                && Time.unscaledTime - f11DownAt < 0.6f && IsLocalCreature)
            {
                // Reset so that a key release without a new press does nothing.
                f11DownAt = -1f;
                Bots.Respawn(this);
                Hud.Message("Nouvelle partie contre les bots", 2f);
            }
            // Le reste est réservé aux constructeurs (Debug : Oui dans "Creature *")
            if (!Cfg.DebugSolo.Value) return;
            // Only with the solo debug option on.
            DebugKeysExtra();
        }

        // Bascule rapide : créature contre les bots <-> tu incarnes l'explorateur
        // face à la vraie Robe (IA du jeu)
        internal void ToggleSoloRole()
        {
            // Writing the current creature role into SoloHumain flips it: creature becomes human
            // and human becomes creature. SoloCreatureRole below therefore already reads the new
            // role.
            Cfg.SoloHumain.Value = SoloCreatureRole;   // la bascule s'applique à chaud
            // The creature role takes the local actor; the human role leaves no creature actor, so
            // the game's own robe behaviour applies.
            CreatureActor = SoloCreatureRole ? Net.LocalActor : -1;
            // Forces a sync so every part of the mode sees the new role at once.
            Host.ForceSync();
            // Switching to human gives back the flashlight that CreatureInput had been hiding.
            if (!SoloCreatureRole && PlayerAvatar.instance && PlayerAvatar.instance.flashlightController)
                PlayerAvatar.instance.flashlightController.hideFlashlight = false;
            Hud.Message(SoloCreatureRole ? "Role : CREATURE (contre des bots)"
                : "Role : HUMAIN normal (la Robe te chasse, IA du jeu)", 4f);
            Plugin.Log.LogInfo("Creature : role solo = " + (SoloCreatureRole ? "creature" : "humain"));
        }

        // Recharge la config (le .cfg peut être édité pendant la manche)
        internal void ReloadConfig()
        {
            // Rereads the config and forces a sync so the new values take effect.
            Cfg.ReloadLocal();
            Host.ForceSync();
            Hud.Message("Config rechargee", 2f);
        }

        internal void BringCreature()
        {
            if (!Monster || !PlayerAvatar.instance) return;
            Transform me = PlayerAvatar.instance.transform;
            // Warps the robe's navmesh agent 5 m in front of the local player.
            Monster.enemy.NavMeshAgent.Warp(me.position + me.forward * 5f, true);
            Hud.Message("Creature amenee devant toi", 1.5f);
        }

        void DebugKeysExtra()
        {
            // Each key works independently and several can fire in the same frame.
            if (Input.GetKeyDown(KeyCode.F8)) ShowDebug = !ShowDebug;
            if (Input.GetKeyDown(KeyCode.F9)) { Cfg.ReloadLocal(); Host.ForceSync(); Hud.Message("Config rechargee", 2f); }
            if (Input.GetKeyDown(KeyCode.F7) && PlayerAvatar.instance)
            {
                // A random point within 12 m, flattened to the player's height, is sent to the
                // enemy director as a fake noise to investigate.
                Vector3 spot = PlayerAvatar.instance.transform.position + UnityEngine.Random.insideUnitSphere * 12f;
                spot.y = PlayerAvatar.instance.transform.position.y;
                EnemyDirector.instance?.SetInvestigate(spot, 10f, false);
                Hud.Message("Faux bruit cree", 1.5f);
            }
            if (Input.GetKeyDown(KeyCode.F10) && Monster && PlayerAvatar.instance)
            {
                Transform me = PlayerAvatar.instance.transform;
                // The same warp as BringCreature, 5 m ahead of the player.
                Monster.enemy.NavMeshAgent.Warp(me.position + me.forward * 5f, true);
                Hud.Message("Creature amenee devant toi", 1.5f);
            }
        }
    }
}
