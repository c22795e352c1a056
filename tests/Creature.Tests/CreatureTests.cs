// Jobs 7 to 14: the creature, played in a solo round (the local player is the creature, bots explore).
using System.Linq;
using NorteRix;
using UnityEngine;
using Xunit;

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
        if (fresh || !m.Active || !m.IsLocalCreature || m.Bots.Ended || RunManager.instance.levelCurrent != StandInGame.RunLevel)
            m = Game.Round(40);
        if (TutoPlayer.Playing) TutoPlayer.Stop();
        for (int i = 0; i < 60 && !m.Monster; i++) Game.Frames(1);
        if (!m.MonsterPresent)
        {
            m.Host.DebugSpawnRobeNow();
            // Au-dela des 4 s de verification de l'apparition.
            Fast(100);
        }
        m.Host.DebugResetCooldowns();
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

    /// <summary>A bot held in the hall (it walks there under control if needed).</summary>
    static int Explorer()
    {
        if (!m.Bots.Ids().Any()) { m.Bots.Respawn(m); Game.Frames(5); }
        int id = m.Bots.Ids().First();
        foreach (int b in m.Bots.Ids())
            if (m.Bots.TryGet(b, out Vector3 p, out _) && p.x > 12f && p.x < 32f && Mathf.Abs(p.z) < 5f) { id = b; break; }
        m.Bots.TryGet(id, out Vector3 at, out _);
        if (at.x <= 12f || at.x >= 32f || Mathf.Abs(at.z) >= 5f)
        {
            m.Bots.Control(id, new Vector3(20f, 0f, -1f));
            for (int i = 0; i < 400 && !m.Bots.ControlDone(id); i++) Fast(1);
            m.Bots.TryGet(id, out at, out _);
        }
        m.Bots.Control(id, at);
        return id;
    }

    /// <summary>The spot of the hall and library farthest from every bot (no bot, no bot lamp there).</summary>
    static Vector3 FarFromBots()
    {
        return new[] { new Vector3(22f, 0f, 3f), new Vector3(22f, 0f, -3f), new Vector3(30f, 0f, 3f), new Vector3(14f, 0f, 3f), new Vector3(30f, 0f, -3f), new Vector3(14f, 0f, -3f) }
            .OrderByDescending(v => m.Bots.Ids().Select(id => m.Bots.TryGet(id, out Vector3 p, out _) ? Vector3.Distance(p, v) : 99f).DefaultIfEmpty(99f).Min()).First();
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
            Assert.True(m.MissAt > miss, $"robe {Robe.transform.position} st {Robe.currentState} sp {m.MonsterPresent} obj {m.ObjectAt} hit {m.HitConfirmAt} miss {m.MissAt} t {Time.time} won {m.ExplorersWon} blind {m.Blind} ex {m.Exhaust} cd {m.AttackCd} tuto {TutoPlayer.Playing} act {m.CreatureActor} dm {DebugMenu.Open}");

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
            if (RatBalls.List.Count > 0)
            {
                int balls = RatBalls.List.Count;
                Claw(RatBalls.List[0].Pgo.transform.position);
                Assert.True(RatBalls.List.Count < balls);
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
        Assert.True(m.FocusWarning);              // preavis : les explorateurs sont prevenus
        Assert.False(m.FocusActive || m.Host.HearAll);
        Assert.True(m.FocusPreLeft > 0f);
        Input.Press(KeyCode.W);                   // figee pendant la concentration
        Vector3 still = Robe.transform.position;
        Fast(45);
        Input.Release(KeyCode.W);
        Assert.True(Vector3.Distance(still, Robe.transform.position) < 0.05f, $"{still} {Robe.transform.position} blind {m.Blind} f {m.FocusActive} {m.FocusWarning}");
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
            Vector3 p0 = me.transform.position;
            Input.Press(KeyCode.W); Input.Press(KeyCode.LeftShift);
            Game.Frames(15);
            Assert.True(!m.Hidden.Contains(1), $"{p0} {me.transform.position} spr {me.isSprinting} {PlayerController.instance.sprinting} dis {me.isDisabled} cd {InputManager.instance.disableControlsTimer} mv {InputManager.instance.disableMovementTimer} ctl {PlayerController.instance.inputDisableTimer} {PlayerController.instance.EnergyCurrent}");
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
            Assert.True(Robe.robeAnim.sfxHurt.PlayCount > hurt, $"head {Robe.enemy.Vision.VisionTransform.position} robe {Robe.transform.position} lamp {lamp.position} {lamp.forward} act {me.flashlightController.LightActive} spawned {m.MonsterPresent} inv {m.Host.Invisible} ca {m.CreatureActor} st {Robe.currentState}");   // son de douleur de la Robe
            Assert.True(Shown("La creature est aveuglee"));
        }
        finally { Robe.enemy.StunTimer = 0f; m.ToggleSoloRole(); HostLogic.DebugGod = god; }
        Assert.Equal(Net.LocalActor, m.CreatureActor);
    }
}
