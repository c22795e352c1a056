// Jobs 7 to 14: the creature, played in a solo round (the local player is the creature, bots explore).
using System.Collections.Generic;
using System.Linq;
using NorteRix;
using UnityEngine;
using Xunit;

[Fresh]
public class CreatureTests
{
    static CreatureManager m;
    static EnemyRobe Robe => m.Monster;

    /// <summary>The shared solo round with the Robe spawned and driven by the local player (a new
    /// round only when none is running).</summary>
    static CreatureManager Ready(bool fresh = false)
    {
        Game.Boot();
        m = CreatureManager.I;
        // (Les autres tests peuvent laisser un joueur mort, un role humain, le menu de test ouvert,
        // une manche a plusieurs, sans bots.)
        if (fresh || !m.Active || !m.IsLocalCreature || m.Bots.Ended || m.Bots.Total == 0 || m.Host.ExplorersWon || RunManager.instance.levelCurrent != StandInGame.RunLevel
            || !PlayerAvatar.instance || PlayerAvatar.instance.isDisabled)
        {
            Cfg.SoloHumain.Value = false;
            m = Game.Round(40);
        }
        if (TutoPlayer.Playing) TutoPlayer.Stop();
        DebugMenu.Open = false;
        for (int i = 0; i < 60 && !m.Monster; i++) Game.Frames(1);
        if (!m.MonsterPresent)
        {
            m.Host.DebugSpawnRobeNow();
            // Au-dela des 4 s de verification de l'apparition.
            Fast(100);
        }
        m.Host.DebugResetCooldowns();
        // La lumiere des lampes prise aux tests precedents ne l'aveugle pas dans celui-ci.
        typeof(HostLogic).GetField("exposure", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).SetValue(m.Host, 0f);
        return m;
    }

    /// <summary>True when the HUD shows a message holding this text (Hud.Message).</summary>
    static bool Shown(string part)
    {
        var list = (System.Collections.IEnumerable)typeof(Hud).GetField("messages", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null);
        foreach (object msg in list)
            if (((string)msg.GetType().GetField("Text", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(msg)).Contains(part)) return true;
        return false;
    }

    /// <summary>A bot held in the hall (set down there if needed: the stand-in's doors do not swing
    /// open for a bot that pushes them).</summary>
    static int Explorer()
    {
        if (!m.Bots.Ids().Any()) { m.Bots.Respawn(m); Game.Frames(5); }
        int id = m.Bots.Ids().First();
        foreach (int b in m.Bots.Ids())
            if (m.Bots.TryGet(b, out Vector3 p, out _) && p.x > 16f && p.x < 32f && Mathf.Abs(p.z) < 5f) { id = b; break; }
        m.Bots.TryGet(id, out Vector3 at, out _);
        if (at.x <= 16f || at.x >= 32f || Mathf.Abs(at.z) >= 5f)
        {
            Object.FindObjectsByType<UnityEngine.AI.NavMeshAgent>(FindObjectsSortMode.None)
                .OrderBy(a => Vector3.Distance(a.transform.position, at)).First().Warp(new Vector3(20f, 0f, -1f));
            Game.Frames(2);
            m.Bots.TryGet(id, out at, out _);
        }
        m.Bots.Control(id, at);
        return id;
    }

    /// <summary>The spot of the hall and library farthest from every bot, grabbable object and
    /// generator (nothing to hit, no bot lamp there).</summary>
    static Vector3 FarFromBots()
    {
        var things = m.Bots.Ids().Select(id => m.Bots.TryGet(id, out Vector3 p, out _) ? p : new Vector3(999f, 0f, 0f))
            .Concat(Object.FindObjectsByType<PhysGrabObject>(FindObjectsSortMode.None).Select(o => o.transform.position))
            .Concat(Generators.Pos).ToList();
        var spots = new List<Vector3>();
        for (float x = 14f; x <= 31f; x += 1f) for (float z = -4f; z <= 4f; z += 2f) spots.Add(new Vector3(x, 0f, z));
        return spots.OrderByDescending(v => things.Select(t => Vector3.Distance(new Vector3(t.x, 0f, t.z), v)).DefaultIfEmpty(99f).Min()).First();
    }

    /// <summary>Frames at 20 per second (long waits).</summary>
    static void Fast(int frames) => EngineLoop.Run(frames, 0.05f);

    /// <summary>Puts the Robe at a spot and turns the camera (the creature's aim) toward a point.</summary>
    static void Place(Vector3 at, Vector3 look)
    {
        Robe.enemy.EnemyTeleported(at);
        Robe.enemy.NavMeshAgent.ResetPath();
        Vector3 f = look - at; f.y = 0f;
        Camera.main.transform.rotation = Quaternion.LookRotation(f);
        Game.Frames(5);
    }

    /// <summary>A claw attack (E) from 3.5 m in front of the target along -x, then the swing's frames.</summary>
    static void Claw(Vector3 target, float from = 3.5f)
    {
        m.Host.DebugResetCooldowns();
        Place(new Vector3(target.x - from, 0f, target.z), target);
        Game.Tap(KeyCode.E, 95);   // DureeAttaque 1,5 s
    }

    [Fact]
    public void PlayerSteersTheRobeWithStaminaExhaustionAndInvisibility()
    {
        Ready();
        Place(new Vector3(20f, 0f, -4f), new Vector3(20f, 0f, 0f));
        Vector3 start = Robe.transform.position;
        Input.Press(KeyCode.W);
        Game.Frames(60);
        Assert.True(m.Host.HasInput && m.Host.InMy == 1f);
        float walk = Cfg.VitesseMarche.V * Gore.SpeedMulCreature;     // 1 s de marche
        Assert.InRange(Robe.transform.position.z - start.z, walk * 0.8f, walk * 1.1f);
        Assert.False(m.CreatureSprinting);
        Input.Press(KeyCode.LeftShift);
        Game.Frames(30);
        Assert.True(m.CreatureSprinting);
        Assert.True(m.Stamina < 100f);
        Fast(80);                                                        // 100 / 28 par seconde
        Assert.True(m.Exhaust > 0f);
        Assert.False(m.CreatureSprinting);
        Input.Release(KeyCode.LeftShift);
        Input.Release(KeyCode.W);
        int log = Game.Log.Length;
        Fast(80);
        Assert.True(m.CreatureInvisible);
        Assert.Contains(Game.Log.Skip(log), l => l.Contains("invisible (immobile)"));
        Input.Press(KeyCode.D);
        Game.Frames(6);
        Input.Release(KeyCode.D);
        Assert.False(m.CreatureInvisible);
    }

    [Fact]
    public void ClawHitsBotsObjectsDoorsAndGeneratorsWithFeedback()
    {
        Ready();
        float aim = Cfg.AssistanceVisee.V;
        Cfg.AssistanceVisee.V = 0f;   // le coup part droit devant, sans se tourner vers un bot
        try
        {
            // Dans le vide (loin des bots, tenus sur place) : un coup rate.
            foreach (int id in m.Bots.Ids()) if (m.Bots.TryGet(id, out Vector3 p, out _)) m.Bots.Control(id, p);
            float miss = m.MissAt;
            Claw(FarFromBots());
            Assert.True(m.MissAt > miss);

            // Un objet de valeur perd de sa valeur.
            ValuableObject vase = Object.FindObjectsByType<ValuableObject>(FindObjectsSortMode.None).Where(v => v.name == "Valuable Clock")
                .OrderBy(v => Vector3.Distance(v.transform.position, new Vector3(20f, 0f, -3f))).First();
            float value = vase.dollarValueCurrent, obj = m.ObjectAt, victim = m.HitConfirmAt;
            Claw(vase.transform.position);
            Assert.True(vase.dollarValueCurrent < value);
            Assert.True(m.ObjectAt > obj || m.HitConfirmAt > victim);   // un bot dans l'arc passe avant

            // Un generateur encaisse le coup.
            int gen = Generators.Pos.FindIndex(p => p.x < 20f);
            int hits = Generators.Hits.Length > gen ? Generators.Hits[gen] : 0;
            Claw(Generators.Pos[gen]);
            Assert.True(Generators.Hits[gen] > hits);

            // Une porte fermee : CoupsPourCasser coups l'arrachent.
            PhysGrabHinge door = Object.FindObjectsByType<PhysGrabHinge>(FindObjectsSortMode.None)
                .OrderBy(h => Vector3.Distance(h.transform.position, new Vector3(25f, 1f, 0f))).First();
            Claw(new Vector3(25f, 0f, 0f));
            Claw(new Vector3(25f, 0f, 0f));
            Assert.True(door.broken || !door.GetComponent<Joint>());

            // Une boule a rat se brise.
            RatBalls.Ball ball = RatBalls.List.FirstOrDefault(b => b.Pgo && b.Rider == 0 && b.Pgo.transform.position.x > 10f
                && b.Pgo.transform.position.x < 33f && Mathf.Abs(b.Pgo.transform.position.z) < 5f);
            if (ball != null)
            {
                Claw(ball.Pgo.transform.position);
                Assert.DoesNotContain(ball, RatBalls.List);
                Assert.True(Game.Logged("[Boule] brisee (griffes)"));
            }
        }
        finally
        {
            Cfg.AssistanceVisee.V = aim;
            foreach (int id in m.Bots.Ids()) m.Bots.Release(id);
        }

        // Un bot : la visee assistee le prend, le coup l'abat, la creature le sait.
        int bot = Explorer();
        m.Bots.TryGet(bot, out Vector3 at, out _);
        string name = m.Bots.NameOf(bot);
        float hit = m.HitConfirmAt;
        m.Host.DebugResetCooldowns();
        Place(at + new Vector3(-3f, 0f, 0.4f), at);
        Game.Tap(KeyCode.E, 95);
        Assert.True(m.HitConfirmAt > hit, $"bot {at} robe {Robe.transform.position}");
        Assert.True(m.DownedAt >= m.HitConfirmAt);
        Assert.Contains(name, m.LastVictim);
        Assert.False(m.Bots.TryGet(bot, out _, out _));

        // Le saut (Q) lance le corps de la Robe.
        m.Host.DebugResetCooldowns();
        Rigidbody body = Robe.enemy.Rigidbody.rb;
        Game.Tap(KeyCode.Q, 1);
        Assert.True(body.linearVelocity.y > 0f || body.position.y > 0.05f);
    }

    [Fact]
    public void FocusWarnsThenHearsTheWholeMapAndTheCreatureScreams()
    {
        Ready();
        foreach (int id in m.Bots.Ids()) if (m.Bots.TryGet(id, out Vector3 p, out _)) m.Bots.Control(id, p);
        Vector3 at = FarFromBots();
        Place(at, at + Vector3.right);
        Input.PressMouse(1);
        Game.Frames(20);
        Assert.True(m.FocusWarning, $"etat {Robe.currentState} apparue {Robe.enemy.EnemyParent.Spawned} aveugle {typeof(HostLogic).GetField("blind", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(m.Host)} gagne {m.Host.ExplorersWon} en {Robe.transform.position}");              // preavis : les explorateurs sont prevenus
        Assert.False(m.FocusActive || m.Host.HearAll);
        Assert.True(m.FocusPreLeft > 0f);
        Input.Press(KeyCode.W);                   // figee pendant la concentration
        Vector3 still = Robe.transform.position;
        Fast(45);
        Input.Release(KeyCode.W);
        Assert.True(Vector3.Distance(still, Robe.transform.position) < 0.05f);
        Assert.True(m.FocusActive && m.Host.HearAll);
        Assert.True(m.FocusLeft > 0f);
        Input.ReleaseMouse(1);
        Game.Frames(10);
        foreach (int id in m.Bots.Ids()) m.Bots.Release(id);
        Assert.False(m.FocusActive);
        Assert.True(m.FocusCd > 0f);

        int log = Game.Log.Length;
        m.Host.DebugScream();                     // menu de test : "Forcer un cri"
        Game.Frames(5);
        Assert.True(m.ScreamActive && m.Host.Screaming && m.Revealing);
        Assert.Contains(Game.Log.Skip(log), l => l.Contains("cri involontaire"));
    }

    [Fact]
    public void NoisesNearExplorersReachTheCreatureAsGhostsOrSmoke()
    {
        Ready();
        int bot = Explorer();
        m.Bots.TryGet(bot, out Vector3 at, out _);
        Place(at + new Vector3(0f, 0f, at.z > 0f ? -5f : 5f), at - new Vector3(0f, 0f, at.z > 0f ? -10f : 10f));   // dos au bruit
        float smoke = Cfg.FumeeDeSon.V;
        try
        {
            // Silhouette : le bruit du jeu est attribue au bot le plus proche.
            Cfg.FumeeDeSon.V = 0f;
            m.Ghosts.Clear();
            EnemyDirector.instance.SetInvestigate(at + Vector3.right * 0.5f, 10f, false);
            Game.Frames(2);
            Assert.True(m.Ghosts.Has(bot));

            // Fumee : une bouffee a l'endroit exact du bruit.
            Cfg.FumeeDeSon.V = 1f;
            var puffs = (System.Collections.IList)typeof(SoundSmoke).GetField("puffs", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null);
            SoundSmoke.Clear();
            SoundSmoke.Allowed = true;
            EnemyDirector.instance.SetInvestigate(at + Vector3.left * 0.5f, 10f, false);
            Assert.True(puffs.Count > 0);
        }
        finally { Cfg.FumeeDeSon.V = smoke; m.Bots.Release(bot); }

        // Trop loin (au-dela de RayonBruits) : rien n'arrive.
        m.Ghosts.Clear();
        Cfg.FumeeDeSon.V = 0f;
        try
        {
            Place(new Vector3(at.x > 20f ? 2f : 38f, 0f, 0f), at);
            EnemyDirector.instance.SetInvestigate(at, 10f, false);
            Game.Frames(2);
            Assert.False(m.Ghosts.Has(bot) && Vector3.Distance(Robe.transform.position, at) > Cfg.EcouteBruit.V * Gore.HearMul);
        }
        finally { Cfg.FumeeDeSon.V = smoke; }
    }

    [Fact]
    public void HostHidesAndRevealsTheExplorerAndItsLampBlindsTheRobe()
    {
        Ready();
        bool god = HostLogic.DebugGod;
        HostLogic.DebugGod = true;   // la Robe de l'IA ne doit pas abattre l'explorateur du test
        m.ToggleSoloRole();          // tu deviens l'explorateur, l'IA pilote la Robe
        try
        {
            Assert.Equal(-1, m.CreatureActor);
            PlayerAvatar me = PlayerAvatar.instance;
            Game.Frames(2);
            if (TutoPlayer.Playing) TutoPlayer.Stop();       // le film du chasseur
            Fast(10);
            Assert.Contains(1, m.Hidden);                    // immobile et silencieux : cache
            Input.Press(KeyCode.W); Input.Press(KeyCode.LeftShift);
            Game.Frames(15);
            Assert.DoesNotContain(1, m.Hidden);              // il court : il fait du bruit
            EnemyDirector.instance.SetInvestigate(me.transform.position, 5f, false);
            Input.Release(KeyCode.W); Input.Release(KeyCode.LeftShift);
            Fast(12);                                        // l'etat part toutes les 0,5 s
            Assert.Contains(1, m.Revealed);                  // un bruit a ses pieds le revele
            Fast(10);
            Assert.DoesNotContain(1, m.Hidden);              // revele : pas de cachette pendant DureeRevele

            // Sa lampe braquee sur la tete de la Robe l'aveugle.
            // (Un aveuglement precedent par la lampe d'un bot laisse jusqu'a 12 s d'immunite.)
            Transform lamp = me.flashlightController.spotlight.transform;
            lamp.rotation = Quaternion.identity;
            int hurt = Robe.robeAnim.sfxHurt.PlayCount;
            for (int i = 0; i < 40 && Robe.robeAnim.sfxHurt.PlayCount == hurt; i++)
            {
                Robe.enemy.EnemyTeleported(lamp.position + new Vector3(0f, -1.9f, 3f));
                Robe.enemy.Stun(1f);                         // elle reste sous la lampe
                Fast(10);
            }
            Assert.True(Robe.robeAnim.sfxHurt.PlayCount > hurt);   // son de douleur de la Robe
            Assert.True(Shown("La creature est aveuglee"));
        }
        finally { Robe.enemy.StunTimer = 0f; m.ToggleSoloRole(); HostLogic.DebugGod = god; }
        Assert.Equal(Net.LocalActor, m.CreatureActor);
    }

    // Job 11: in a room, an explorer still and quiet in the creature's view is watched and stays
    // visible (VuEmpecheCachette); out of its view, or with the setting off, he hides.
    [Fact]
    public void AnExplorerInTheCreaturesViewCannotHide()
    {
        try
        {
            Game.RoundWithBob();
            PlayerAvatar bob = Game.BobAvatar(new Vector3(20f, 0f, 2f));
            m = CreatureManager.I;
            Assert.Equal(1, m.CreatureActor);
            m.Host.DebugSpawnRobeNow();
            Fast(100);
            Place(new Vector3(15f, 0f, 2f), bob.transform.position);
            Fast(20);
            Assert.Contains(2, m.Watched);
            Assert.DoesNotContain(2, m.Hidden);
            Place(new Vector3(15f, 0f, 2f), new Vector3(10f, 0f, 2f));   // elle se detourne
            Fast(20);
            Assert.Contains(2, m.Hidden);
            Place(new Vector3(15f, 0f, 2f), bob.transform.position);
            Fast(20);
            Assert.DoesNotContain(2, m.Hidden);
            Cfg.VuEmpecheCachette.V = 0f;
            Fast(20);
            Assert.Contains(2, m.Hidden);
        }
        finally { Photon.Pun.PhotonOffline.LeaveRoom(); }
    }

    [Fact]
    public void DoorsHoldTheRobeTheExtractionRoomKeepsItOutAndItIsUnstuck()
    {
        Ready();
        // Une porte fermee l'arrete net (et reste figee pres d'elle).
        PhysGrabHinge door = Object.FindObjectsByType<PhysGrabHinge>(FindObjectsSortMode.None)
            .Where(h => !h.broken && !h.dead && h.closed && h.GetComponent<Joint>() && h.transform.position.x < 20f)
            .OrderBy(h => Vector3.Distance(h.transform.position, new Vector3(15f, 1f, 0f))).First();
        Vector3 d = door.transform.position;
        Place(new Vector3(d.x - 2.5f, 0f, d.z), d + Vector3.right * 5f);
        Input.Press(KeyCode.W);
        Game.Frames(90);
        Input.Release(KeyCode.W);
        Assert.InRange(Robe.transform.position.x, d.x - 2f, d.x - 0.3f);
        Assert.True(door.physGrabObject.rb.isKinematic);

        // La salle d'extraction lui reste fermee.
        Place(new Vector3(32f, 0f, 3f), new Vector3(40f, 0f, 3f));
        Input.Press(KeyCode.W);
        Game.Frames(120);
        Input.Release(KeyCode.W);
        Assert.True(ExtractionZone.Forbids);
        Assert.False(ExtractionZone.Inside(Robe.enemy.NavMeshAgent.transform.position, 0f));
        Assert.True(Robe.transform.position.x < 35f);

        // Hors du NavMesh (au-dela du sol) : reposee dessus.
        int log = Game.Log.Length;
        Robe.enemy.EnemyTeleported(new Vector3(20f, 0f, 10f));
        Fast(30);
        Assert.Contains(Game.Log.Skip(log), l => l.Contains("[Anti-blocage] Robe hors du NavMesh"));
        Assert.True(Robe.enemy.NavMeshAgent.Agent.isOnNavMesh);

        // Ses apparitions evitent les teleporteurs et la zone d'extraction.
        for (int i = 0; i < 12; i++)
        {
            Robe.enemy.TeleportToPoint(0f, 100f);
            Assert.False(SpawnGuard.Forbidden(Robe.enemy.NavMeshAgent.transform.position));
        }
        Assert.True(Game.Logged("[Apparition] point pres d'un teleporteur/sanctuaire refuse"));
    }

    [Fact]
    public void HeadStartTutorialHoldRespawnReinforcementsAndTheAiRobe()
    {
        Game.Boot();
        int renforts = HostLogic.Renforts;
        HostLogic.Renforts = 1;                 // menu de test : un renfort prevu
        try { m = Game.Round(40); }
        finally { HostLogic.Renforts = renforts; }
        Assert.True(Game.Logged("mini-monstres = 1"));
        if (TutoPlayer.Playing) TutoPlayer.Stop();
        EnemyParent parent = Robe.enemy.EnemyParent;

        // Avance des explorateurs : la Robe n'est pas la, son compte a rebours court.
        Assert.False(parent.Spawned);
        Assert.True(parent.DespawnedTimer > Cfg.DelaiDepart.V - 2f);
        Assert.True(m.SpawnWait > 0f && m.Grace);

        // Tant qu'un tutoriel est regarde (F3), le compte a rebours est fige.
        Game.Tap(KeyCode.F3);
        Assert.True(TutoPlayer.Playing);
        float timer = parent.DespawnedTimer;
        Fast(40);
        Assert.True(parent.DespawnedTimer >= timer - 0.05f);
        Assert.True(HostLogic.TutoHeld > 1.5f);
        TutoPlayer.Stop();

        // Abattue, elle revient apres RetourApresMort.
        m.Host.DebugSpawnRobeNow();
        Fast(10);
        Assert.True(parent.Spawned);
        Robe.enemy.Health.Hurt(9999, Vector3.forward);
        Game.Frames(3);
        Assert.False(parent.Spawned);
        Assert.True(parent.DespawnedTimer > Cfg.RespawnCreature.V - 1f);
        Assert.True(Shown("La creature est a terre"));

        // Sans joueur pour la piloter, l'IA du jeu la conduit et se concentre d'elle-meme.
        m.ToggleSoloRole();
        try
        {
            Game.Frames(2);
            if (TutoPlayer.Playing) TutoPlayer.Stop();
            m.Host.DebugSpawnRobeNow();
            Fast(60);
            Assert.True(parent.Spawned);
            int log = Game.Log.Length;
            m.Host.DebugAiFocus();
            Game.Frames(3);
            Assert.Contains(Game.Log.Skip(log), l => l.Contains("[IA] concentration"));
            Assert.True(m.Host.FocusWarming || m.Host.Focusing);
        }
        finally { m.ToggleSoloRole(); }
    }

    [Fact]
    public void CreatureCameraVisionGlowHiddenBodyVoiceRedEyesAndSkin()
    {
        Ready();
        Place(new Vector3(20f, 0f, 0f), new Vector3(20f, 0f, 5f));
        Game.Frames(20);
        Vector3 eyes = Robe.robeAnim.visionTransform.position;
        Renderer robeMesh = Robe.robeAnim.GetComponentInChildren<MeshRenderer>(true);
        Light glow = GameObject.Find("CreatureLueur").GetComponent<Light>();
        Renderer body = PlayerAvatar.instance.playerAvatarVisuals.GetComponentInChildren<MeshRenderer>(true);

        // Premiere personne (CameraDistance 0) : camera aux yeux, corps et lueur caches pour elle.
        Assert.True(CameraPosition.instance.overridePositionTimer > 0f);
        Assert.True(Vector3.Distance(CameraPosition.instance.overridePosition, eyes) < 0.6f);
        Assert.False(robeMesh.enabled);
        Assert.False(glow.enabled);
        Assert.False(body.enabled);                          // le corps du joueur-creature
        // Vision de predateur : le brouillard tombe a DistanceVision.
        Assert.Equal(Cfg.DistanceVision.V, RenderSettings.fogEndDistance, 3);

        // Vue de dos : la camera recule, la Robe et sa lueur reapparaissent.
        float dist = Cfg.CameraDistance.V;
        Cfg.CameraDistance.V = 3f;
        try
        {
            Game.Frames(20);
            Assert.True(robeMesh.enabled && glow.enabled);
            Assert.InRange(Vector3.Distance(CameraPosition.instance.overridePosition, eyes), 2f, 4f);
        }
        finally { Cfg.CameraDistance.V = dist; }

        // Sa voix va a tous ; deformee (grave, echo) chez ceux qui l'entendent (test : DebugSelf).
        PlayerVoiceChat voice = PlayerAvatar.instance.voiceChat;
        Assert.True(voice.voiceTargetsAllTimer > 0f);
        CreatureVoice.DebugSelf = true;
        try
        {
            Game.Frames(3);
            Assert.Equal(Cfg.VoixGrave.V, voice.pitchMultiplier, 3);
            Assert.True(voice.audioSource.GetComponent<AudioEchoFilter>().enabled);
        }
        finally { CreatureVoice.DebugSelf = false; }
        Game.Frames(2);
        Assert.False(voice.audioSource.GetComponent<AudioEchoFilter>().enabled);

        // Yeux rouges selon la cruaute (forcee par le menu de test), rendus a la vraie ensuite
        // (nulle, ou montee par les coups des tests precedents).
        PlayerHealth health = PlayerAvatar.instance.playerHealth;
        RedEyes.DebugLevel = 0.9f;
        try
        {
            Game.Frames(2);
            Assert.True(health.eyeMaterial.GetFloat(health.materialHurtAmount) > 0.5f);
            Assert.True(health.pupilMaterial.GetFloat(health.materialHurtAmount) > 0.5f);
        }
        finally { RedEyes.DebugLevel = -1f; }
        Game.Frames(2);
        Assert.Equal(RedEyes.K <= 0.001f, health.eyeMaterial.GetFloat(health.materialHurtAmount) == 0f);
        Assert.Equal(Mathf.Clamp01((RedEyes.K - 0.45f) / 0.4f), health.pupilMaterial.GetFloat(health.materialHurtAmount), 3);

        // Skin de la Robe : ses images lues (ou, sans elles, l'apparence du jeu gardee), sans erreur.
        Assert.True(Game.Logged("[Skin] textures Soeur Agathe chargees") || Game.Logged("[Skin] texture de Soeur Agathe introuvable"));
        Assert.False(Game.Logged("erreur dans [Skin Ombeline]"));
        // Habillee : l'albedo de son materiau est celui de Soeur Agathe ; son visuel (poupees, mannequin) est trouve.
        Assert.Equal("CreatureAgatheCouleur", robeMesh.sharedMaterial?.GetTexture("_AlbedoTexture")?.name);
        Assert.NotNull(WaitingDolls.RobeVisualSource());
        Assert.True(robeMesh.enabled || CreatureManager.FirstPerson);
    }
}
