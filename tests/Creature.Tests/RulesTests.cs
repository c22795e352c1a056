// Jobs 15-23: the rules of the round (objective, wins, revives, last stand, money UI), solo bots,
// the test keys, the host test menu and the testers' quick start.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using NorteRix;
using UnityEngine;
using Xunit;

[Fresh]
public class Rules : System.IDisposable
{
    readonly bool tuto;

    public Rules() { Game.Boot(); tuto = Cfg.TutoAuto.Value; }

    /// <summary>Les autres tests attendent le role par defaut (creature) et leurs reglages.</summary>
    public void Dispose()
    {
        Cfg.SoloHumain.Value = false;
        Cfg.DebugSolo.Value = false;
        Cfg.TutoAuto.Value = tuto;
        DebugMenu.Open = false;
        Input.Release(KeyCode.F11);
        // Le HUD fait ici n'est pas celui des autres tests.
        if (hud) { Object.Destroy(hud); Game.Frames(1); }
    }

    /// <summary>The texts the Hud shows now (its short messages, the "toasts").</summary>
    static List<string> Toasts()
    {
        var list = (IList)typeof(Hud).GetField("messages", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        var texts = new List<string>();
        foreach (object msg in list) texts.Add((string)msg.GetType().GetField("Text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(msg));
        return texts;
    }

    GameObject hud;

    /// <summary>The game's HUD canvas (its counters, vitals and mission line), made once.</summary>
    void GameHud()
    {
        if (HUD.instance) return;
        var ui = hud = new GameObject("HUD Canvas");
        Object.DontDestroyOnLoad(ui);
        ui.AddComponent<HUD>(); ui.AddComponent<HealthUI>(); ui.AddComponent<CurrencyUI>();
        ui.AddComponent<HaulUI>(); ui.AddComponent<GoalUI>(); ui.AddComponent<MissionUI>();
    }

    static bool Toast(string part) => Toasts().Exists(t => t.Contains(part));

    /// <summary>A solo round in the given role, without the tutorial films. A level costs a lot
    /// here (the mod paints its art for each one), so a round still running in that role, not yet
    /// won, is kept.</summary>
    static CreatureManager Round(bool human, int frames = 10)
    {
        Game.Boot();
        Cfg.TutoAuto.Value = false;
        Cfg.DebugSolo.Value = false;
        CreatureManager m = CreatureManager.I;
        bool same = m && m.Active && SemiFunc.RunIsLevel() && m.SoloCreatureRole == !human && !m.Host.ExplorersWon
            && !m.Host.CreatureWon && !m.Bots.Ended && Net.Alone && PlayerAvatar.instance && !PlayerAvatar.instance.isDisabled;
        Cfg.SoloHumain.Value = human;
        if (same && (human || m.Bots.Alive == Cfg.BotsNombre.Value)) return m;
        m = Game.Round(frames);
        if (!human) Assert.True(Until(() => m.Bots.Total > 0, 60));
        return m;
    }

    /// <summary>Runs frames of dt seconds until the condition holds (at most max frames).</summary>
    static bool Until(System.Func<bool> done, int max, float dt = 1f / 60f)
    {
        for (int i = 0; i < max; i++)
        {
            if (done()) return true;
            EngineLoop.Step(dt);
        }
        return done();
    }

    // Job 15: a valuable laid on the pyre counts, a toast tells it, the goal reached makes the
    // explorers win and, after the delay, the host changes level asking for the waiting room.
    [Fact]
    public void DeliveredPointsToastWinAndLevelChange()
    {
        CreatureManager m = Round(human: true);
        int explorersBefore = HostLogic.ScoreExplorers;
        var vase = Object.FindObjectsByType<ValuableObject>(FindObjectsSortMode.None).First(v => v.name == "Valuable Vase" && v.gameObject.activeInHierarchy);
        // Posee sur le bucher, elle y reste (au repos : aucune physique de contact ici).
        vase.transform.position = new Vector3(40f, 0.5f, 0f);
        vase.GetComponent<Rigidbody>().Sleep();
        Assert.True(Until(() => m.Host.Delivered == 1, 60));
        Game.Frames(2);
        Assert.True(Toast("Objet rapportee : +1"), string.Join(" | ", Toasts()));
        Assert.Equal(1, m.Delivered);

        bool? asked = null;
        var build = RunManager.LevelBuilder;
        RunManager.LevelBuilder = l => { asked = Lobby.WaitingRoomRequested; build(l); };
        try
        {
            m.Host.DebugDeliver(m.Goal);
            Assert.True(m.Host.ExplorersWon);
            Assert.Equal(explorersBefore + 1, HostLogic.ScoreExplorers);
            // La cinematique de fin remplace le message de victoire (Hud.EndingWillPlay).
            Assert.True(Game.Logged("[Bilan] Victoire EXPLORATEURS"));
            Assert.True(Until(() => asked != null, 60, 0.25f));
        }
        finally { RunManager.LevelBuilder = build; }
        Assert.True(asked);
        Assert.Same(StandInGame.Arena, RunManager.instance.levelCurrent);
    }

    // Job 16: with one bot left standing, the last-stand timer runs out and the creature wins;
    // the next solo round starts on its own 6 s later.
    [Fact]
    public void CreatureWinsWhenTheLastStandTimerRunsOut()
    {
        CreatureManager m = Round(human: false);
        int before = HostLogic.ScoreCreature;
        foreach (int id in m.Bots.Ids().Skip(1).ToList()) Assert.True(m.Bots.KillBot(id));
        Assert.Equal(1, m.Bots.Alive);
        Assert.True(Until(() => m.Host.LastStandLeft > 0f, 30));
        Assert.True(Game.Logged("est le dernier debout -> chrono"));
        m.Host.DebugLastStandSeconds(0.5f);
        Assert.True(Until(() => m.Bots.Ended, 120));
        Assert.Equal(before + 1, HostLogic.ScoreCreature);
        Assert.True(Game.Logged("[Bilan solo] Victoire CREATURE (TEMPS ECOULE)"));
        Assert.True(Toast("LA CREATURE A GAGNE"));
        Assert.True(Until(() => Game.Logged("[Bilan solo] nouvelle manche automatique"), 40, 0.25f));
        Game.Frames(5);
        Assert.True(m.Active);
        Assert.False(m.Bots.Ended);
    }

    // Job 17 (and issue 13): a body on the ground gets its aura and its rebuilt pieces; staying
    // near it fills the progress until the ally is revived, then the aura goes.
    [Fact]
    public void StayingNearADownedBodyRevivesIt()
    {
        CreatureManager m = Round(human: true);
        Vector3 at = PlayerAvatar.instance.transform.position + Vector3.right;
        m.Host.DebugFakeBody(at);
        Assert.True(Until(() => m.Bodies.Count == 1, 30));
        Assert.True(Until(() => GameObject.Find("CreatureReviveAura") && GameObject.Find("CreatureCorpsPiece"), 30));
        Assert.True(Until(() => m.Bodies.Count == 1 && m.Bodies[0].Progress > 1f, 80, 0.05f));
        Assert.True(Until(() => Toast("L'allie fictif a ete ranime"), 200, 0.1f));
        Game.Frames(40);
        Assert.Empty(m.Bodies);
        Assert.Null(GameObject.Find("CreatureReviveAura"));
    }

    // Job 18: a lone explorer with an ally down far away gets the timer; it holds while the
    // creature stands by the body, runs again when it leaves, and ends the round when out.
    [Fact]
    public void LastStandTimerPausesWhileTheCreatureGuardsABody()
    {
        CreatureManager m = Round(human: true);
        float camp = Cfg.DernierAntiCamp.V;
        Cfg.DernierAntiCamp.Save(1f);
        try { GuardedLastStand(m); }
        finally { Cfg.DernierAntiCamp.Save(camp); }
    }

    static void GuardedLastStand(CreatureManager m)
    {
        Vector3 body = new Vector3(30f, 0f, 3f);
        m.Host.DebugFakeBody(body);
        Assert.True(Until(() => m.Host.LastStandLeft > 0f, 30));
        m.Host.DebugSpawnRobeNow();
        Assert.True(Until(() => m.Monster.enemy.EnemyParent.Spawned, 60, 0.1f));
        m.Monster.enemy.NavMeshAgent.Warp(body + Vector3.left, true);
        Assert.True(Until(() => Game.Logged("chrono suspendu (la creature garde un corps)"), 20));
        float held = m.Host.LastStandLeft;
        Game.Frames(30);
        Assert.Equal(held, m.Host.LastStandLeft);
        m.Monster.enemy.NavMeshAgent.Warp(new Vector3(5f, 0f, -4f), true);
        Assert.True(Until(() => m.Host.LastStandLeft < held, 30));
        Cfg.DernierAntiCamp.Save(0f);   // la Robe de l'IA peut revenir au corps
        m.Host.DebugLastStandSeconds(0.5f);
        Assert.True(Until(() => m.Host.CreatureWon, 60));
        Assert.True(Game.Logged("[Dernier] temps ecoule"));
        Assert.True(Toast("TEMPS ECOULE"));
    }

    // Job 19: during a round the game's money counters and mission line are hidden and the
    // extraction screen shows the points delivered out of the goal.
    [Fact]
    public void MoneyHiddenAndExtractionScreenShowsPoints()
    {
        GameHud();
        CreatureManager m = Round(human: true);
        Assert.True(Until(() => m.Goal > 0, 60));
        Game.Frames(2);
        Assert.True(CurrencyUI.instance.hidden && HaulUI.instance.hidden && GoalUI.instance.hidden && MissionUI.instance.hidden);
        // Les ecrans d'extraction sont recherches toutes les 3 s.
        ExtractionPoint ep = Object.FindFirstObjectByType<ExtractionPoint>();
        Assert.True(Until(() => ep.haulGoalScreen.text == $"{m.Delivered}/{m.Goal}", 240));
    }

    // Job 20: the bots spawn and roam with their lamps; one that falls leaves a corpse that the
    // others rebuild; when none is left standing the creature wins.
    [Fact]
    public void SoloBotsRoamDieAreRebuiltAndLose()
    {
        CreatureManager m = Round(human: false);
        int before = HostLogic.ScoreCreature;
        Assert.Equal(Cfg.BotsNombre.Value, m.Bots.Total);
        int first = m.Bots.Ids().First();
        m.Bots.TryGet(first, out Vector3 start, out _);
        Assert.NotEmpty(m.Bots.Lamps());
        Game.Frames(60);
        Assert.True(m.Bots.TryGet(first, out Vector3 now, out _) && Vector3.Distance(start, now) > 0.5f);
        string name = m.Bots.NameOf(first);
        Assert.True(m.Bots.KillBot(first));
        Assert.Equal(1, m.Bots.CorpseCount);
        Assert.True(Until(() => m.Bodies.Count == 1, 30));
        Assert.True(Until(() => Game.Logged("[Bot] " + name + " reconstruit par"), 400, 0.1f));
        Assert.Equal(0, m.Bots.CorpseCount);
        Assert.Equal(m.Bots.Total, m.Bots.Alive);
        foreach (int id in m.Bots.Ids().ToList()) m.Bots.KillBot(id);
        Assert.True(m.Bots.Ended);
        Assert.Equal(before + 1, HostLogic.ScoreCreature);
        Assert.True(Game.Logged("[Bilan solo] Victoire CREATURE"));
    }

    // Job 21: alone in a round, F7 makes a fake noise, F8 shows the infos, F9 reloads the config,
    // F10 brings the creature, and a short F11 gives new bots; without TouchesDeTest only F11 works.
    [Fact]
    public void SoloTestKeys()
    {
        CreatureManager m = Round(human: false);
        Game.Tap(KeyCode.F7);
        Assert.False(Toast("Faux bruit cree"));
        try
        {
            Cfg.DebugSolo.Value = true;
            Game.Tap(KeyCode.F7);
            Assert.True(Toast("Faux bruit cree"));
            bool shown = m.ShowDebug;
            Game.Tap(KeyCode.F8);
            Assert.NotEqual(shown, m.ShowDebug);
            Game.Tap(KeyCode.F9);
            Assert.True(Toast("Config rechargee"));
            PlayerAvatar me = PlayerAvatar.instance;
            Game.Tap(KeyCode.F10);
            Assert.True(Toast("Creature amenee devant toi"));
            Assert.True(Vector3.Distance(m.Monster.enemy.NavMeshAgent.transform.position, me.transform.position + me.transform.forward * 5f) < 0.5f);
        }
        finally { Cfg.DebugSolo.Value = false; }
        m.Bots.KillBot(m.Bots.Ids().First());
        Assert.Equal(1, m.Bots.CorpseCount);
        Game.Tap(KeyCode.F11, 5);
        Assert.True(Toast("Nouvelle partie contre les bots"));
        Assert.Equal(0, m.Bots.CorpseCount);
        Assert.Equal(Cfg.BotsNombre.Value, m.Bots.Alive);
    }

    // Job 22: holding F11 five seconds opens the host's test menu (a short hold does not), each of
    // its six tabs draws, and holding it again closes it.
    [Fact]
    public void HostTestMenuOpensOnAFiveSecondHoldWithSixTabs()
    {
        CreatureManager m = Round(human: false);
        int bots = m.Bots.Total;
        Input.Press(KeyCode.F11);
        EngineLoop.Run(20, 0.2f);   // 4 s
        Assert.False(DebugMenu.Open);
        EngineLoop.Run(7, 0.2f);   // 5.4 s, au-dela des 5 s malgre l'arrondi des temps
        Assert.True(DebugMenu.Open);
        Input.Release(KeyCode.F11);
        Game.Frames(2);
        Assert.True(DebugMenu.Open);
        Assert.False(Toast("Nouvelle partie contre les bots"));   // un long maintien n'est pas un F11 court
        FieldInfo tab = typeof(DebugMenu).GetField("tab", BindingFlags.NonPublic | BindingFlags.Static);
        for (int i = 0; i < 6; i++)
        {
            tab.SetValue(null, i);
            Game.Frames(2);
        }
        tab.SetValue(null, 0);
        Assert.DoesNotContain(Game.Log, l => l.Contains("erreur dans [Menu de test"));
        Input.Press(KeyCode.F11);
        EngineLoop.Run(27, 0.2f);
        Input.Release(KeyCode.F11);
        Game.Frames(2);
        Assert.False(DebugMenu.Open);
    }

    // Job 23: F5 goes to a new level; a creature_quickstart.flag file present when the game
    // starts is read once and deleted, and the game goes alone from the main menu to a level.
    [Fact]
    public void QuickStartFlagAndF5NewLevel()
    {
        CreatureManager m = Round(human: false);
        LevelGenerator level = LevelGenerator.Instance;
        Game.Tap(KeyCode.F5, 10);
        Assert.True(Game.Logged("QuickStart : F5 -> nouveau niveau."));
        Assert.True(m.Active);
        Assert.NotEqual(level, LevelGenerator.Instance);

        // Le drapeau est lu au lancement du jeu : un jeu neuf (l'hote d'exemple) part du menu
        // principal, lance seul une partie solo et arrive dans un niveau, le drapeau efface.
        string dir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "creature-quickstart-" + System.Guid.NewGuid().ToString("N"));
        string flag = System.IO.Path.Combine(dir, "BepInEx", "config", "creature_quickstart.flag");
        System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(flag));
        System.IO.File.WriteAllText(flag, "salle");
        var run = new System.Diagnostics.ProcessStartInfo("dotnet")
        {
            RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false,
        };
        foreach (string a in new[] { typeof(StandInGame).Assembly.Location, "300", "--level", "menu", "--dir", dir }) run.ArgumentList.Add(a);
        using var host = System.Diagnostics.Process.Start(run);
        var err = host.StandardError.ReadToEndAsync();
        string output = host.StandardOutput.ReadToEnd();
        Assert.True(host.WaitForExit(300000));
        Assert.Contains("QuickStart : lancement rapide demande, partie solo auto.", output);
        Assert.Contains("QuickStart : menu principal detecte -> nouvelle partie solo.", output);
        Assert.Contains("QuickStart : arrive dans un niveau, pret a tester.", output);
        Assert.Contains("manche active : True", output);
        Assert.False(System.IO.File.Exists(flag));
    }

    // Job 22 (and issue 13): in the arena waiting room (asked for by the end of a round) the test
    // menu shows its single page; starting the next round from it brings the game HUD back.
    [Fact]
    public void TestMenuWaitingRoomPageAndHudBack()
    {
        GameHud();
        CreatureManager m = Round(human: false);
        m.Host.DebugExplorersWin();   // la fin de manche mene a l'arene
        Assert.True(Until(() => SemiFunc.RunIsArena(), 60, 0.25f));
        Game.Frames(2);
        Assert.True(WaitingDolls.Active);
        Assert.False(m.Active);
        Assert.True(HealthUI.instance.hidden && CurrencyUI.instance.hidden);
        HUD.instance.Hide();   // le jeu peut masquer son HUD dans l'arene
        Input.Press(KeyCode.F11);
        EngineLoop.Run(27, 0.2f);
        Input.Release(KeyCode.F11);
        Game.Frames(2);
        Assert.True(DebugMenu.Open);
        Assert.DoesNotContain(Game.Log, l => l.Contains("erreur dans [Menu de test"));
        Lobby.DebugStartNow();   // bouton "Lancer la manche MAINTENANT"
        Assert.True(Until(() => m.Active, 30));
        Assert.False(WaitingDolls.Active);
        Assert.False(HUD.instance.hidden);
        Assert.False(DebugMenu.Open && !DebugMenu.Allowed(m));
    }

    // Job 16: in a room, the host creature wins once every explorer is down; after the delay
    // the level changes and the lost level is taken back off the count.
    [Fact]
    public void CreatureWinsWhenEveryExplorerIsDown()
    {
        string choice = Cfg.JoueurCreature.Value;
        try
        {
            Game.RoundWithBob();
            PlayerAvatar avatar = Game.BobAvatar(new Vector3(20f, 0f, 2f));
            CreatureManager m = CreatureManager.I;
            Assert.True(m.Active, string.Join("\n", Game.Log.TakeLast(10)));
            Assert.Equal(1, m.CreatureActor);
            Game.Frames(40);
            Assert.False(m.Host.CreatureWon);
            int completed = RunManager.instance.levelsCompleted;
            m.Host.DebugKill(avatar);   // bouton "Tuer : Bob" du menu de test
            Assert.True(avatar.isDisabled);
            Assert.True(Until(() => m.Host.CreatureWon, 40));
            Assert.True(Game.Logged("[Bilan] Victoire CREATURE"));
            Game.Frames(2);
            Assert.True(Toast("LA CREATURE A GAGNE"));
            Assert.True(Until(() => RunManager.instance.levelCurrent != StandInGame.RunLevel, 60, 0.25f));
            // Le niveau perdu n'est pas compte (le decompte ne descend pas sous zero).
            Assert.Equal(System.Math.Max(completed, 1), RunManager.instance.levelsCompleted);
        }
        finally
        {
            Photon.Pun.PhotonOffline.LeaveRoom();
            Cfg.JoueurCreature.Value = choice;
        }
    }
}
