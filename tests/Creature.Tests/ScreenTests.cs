// Jobs 24-31: the HUD of both sides, the explorer's ear, the tutorial films, the menu, lobby and
// loading screens, the music and intro, the Twitch window, the volunteer circle and waiting room.
using System.Linq;
using System.Reflection;
using NorteRix;
using UnityEngine;
using Xunit;

[Fresh]
public class Screens : System.IDisposable
{
    readonly bool tutoAuto;

    // Pas de film automatique pendant ces essais (sauf ceux qui le demandent).
    public Screens()
    {
        Game.Boot();
        tutoAuto = Cfg.TutoAuto.Value;
        Cfg.TutoAuto.Value = false;
        TutoPlayer.Stop();
    }

    public void Dispose() { Cfg.TutoAuto.Value = tutoAuto; TutoPlayer.Stop(); }

    // Etat prive du HUD (OnGUI ne dessine rien ici : on lit ce qu'il a calcule).
    static T Field<T>(System.Type t, string name) =>
        (T)t.GetField(name, BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Public).GetValue(null);

    static void MoveMe(Vector3 at)
    {
        PlayerAvatar.instance.transform.position = at;
        Rigidbody rb = PlayerAvatar.instance.GetComponent<Rigidbody>();
        if (rb) rb.position = at;
    }

    static string[] Toasts() => Field<System.Collections.IList>(typeof(Hud), "messages").Cast<object>()
        .Select(x => (string)x.GetType().GetField("Text", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance).GetValue(x)).ToArray();

    static void NoError(string part) =>
        Assert.DoesNotContain(Game.Log, l => l.Contains("erreur dans [" + part));

    /// <summary>A solo round without the tutorial film: the local player is the creature, or an
    /// explorer against the AI-driven Robe; with now, the Robe skips its head start.</summary>
    static CreatureManager Round(bool explorer, bool now = false)
    {
        float delay = Cfg.DelaiDepart.V;
        Cfg.SoloHumain.Value = explorer;
        if (now) Cfg.DelaiDepart.Save(0f);
        try
        {
            CreatureManager m = Game.Round(30);
            for (int i = 0; i < 300 && now && !(explorer ? m.MonsterPresent : m.MonsterSpawned); i++) Game.Frames(1);
            return m;
        }
        finally { Cfg.SoloHumain.Value = false; if (now) Cfg.DelaiDepart.Save(delay); }
    }

    [Fact]
    public void CreatureHudTogglesHelpWithHAndExpiresHitMarks()
    {
        CreatureManager m = Round(false, true);
        Assert.True(m.Active && m.IsLocalCreature && m.MonsterSpawned);
        Game.Frames(5);
        Assert.False(TutoPlayer.Playing);
        Assert.True(Hud.ArcadeOn);
        bool before = Field<bool>(typeof(Hud), "helpToggled");
        Game.Tap(KeyCode.H);
        Assert.NotEqual(before, Field<bool>(typeof(Hud), "helpToggled"));
        Game.Tap(KeyCode.H);
        Assert.Equal(before, Field<bool>(typeof(Hud), "helpToggled"));

        // Une marque de coup monte puis disparait au bout de sa vie (1 s).
        m.Marks.Add(new CreatureManager.HitMark { Pos = m.Monster.transform.position, Name = "Bob", T = Time.time });
        Game.Frames(10);
        Assert.Single(m.Marks);
        Game.Frames(60);
        Assert.Empty(m.Marks);
        NoError("HUD");
    }

    [Fact]
    public void ExplorerHudShowsVitalsStealthToastsAndCruelty()
    {
        CreatureManager m = Round(true);
        Assert.True(m.Active && !m.IsLocalCreature);
        Game.Frames(5);
        // Plaque de vie arcade : dessinee, elle masque les jauges du jeu.
        Assert.True(Hud.VitalsFrame >= Time.frameCount - 2);
        Assert.True(Hud.VitalsRect.width > 0f);

        // L'hote lui attribue un bruit : la jauge d'infiltration passe au rouge.
        m.Handle(Net.EvFx, new object[] { CreatureManager.FxMyNoise, PlayerAvatar.instance.transform.position }, Net.LocalActor);
        Game.Frames(20);
        Assert.True(Game.Logged("[Son] ROUGE (bruit attribue par l'hote)"));
        Assert.True(Field<float>(typeof(Hud), "stealthVis") > 0.6f);

        // Toast : affiche puis efface a son terme.
        Hud.Message("Un toast", 0.5f);
        Game.Frames(2);
        Assert.Contains("Un toast", Toasts());
        Game.Frames(60);
        Assert.DoesNotContain("Un toast", Toasts());

        // Cercle de cruaute : suit la colere de la creature.
        Gore.DebugCruelty(m, 1000f);
        Game.Frames(60);
        Assert.True(Gore.Level > 0.5f);
        Assert.True(Field<float>(typeof(Hud), "crShown") > 0.2f);
        Assert.True(Hud.CrueltyLast.width > 0f);
        NoError("HUD");
    }

    [Fact]
    public void ExplorerEarBeatsNearTheRobeGaspsWhenHeardAndSeesEyesDuringFocus()
    {
        CreatureManager m = Round(true, true);
        Assert.True(m.MonsterPresent);
        PlayerAvatar me = PlayerAvatar.instance;
        m.Monster.transform.position = me.transform.position + Vector3.right * 1.5f;
        Game.Frames(3);
        Assert.True(Hud.EarOn && Hud.HeartOn);
        Assert.True(Field<AudioSource>(typeof(Hud), "heartSrc").isPlaying);

        // Elle l'a entendu : sursaut (halètement) et "! REPERE".
        m.Handle(Net.EvFx, new object[] { CreatureManager.FxHeard, me.transform.position, (byte)0 }, Net.LocalActor);
        Game.Frames(2);
        Assert.True(Field<AudioSource>(typeof(Hud), "gaspSrc").isPlaying);

        // Concentration : l'oreille se glace, les yeux s'ouvrent, les chuchotements montent.
        m.Host.DebugAiFocus();
        for (int i = 0; i < 60 && !Hud.FocusMode(m); i++) Game.Frames(1);
        Game.Frames(30);
        Assert.True(Hud.FocusMode(m));
        Assert.False(Hud.HeartOn);
        Assert.NotEmpty(Field<System.Collections.IList>(typeof(Hud), "swarm"));
        Assert.Contains(Field<AudioSource[]>(typeof(Hud), "whisperSrc"), a => a.isPlaying);

        NoError("HUD");
    }

    static int Chapter => Field<int>(typeof(TutoPlayer), "chapter");
    static int Chapters => ((System.Collections.ICollection)Field<TutoFilm>(typeof(TutoPlayer), "film").Chapters).Count;

    /// <summary>Arrow right until the film ends; returns how many chapters were shown.</summary>
    static int PlayThrough()
    {
        int shown = 1, total = Chapters;
        while (TutoPlayer.Playing && shown <= total) { Game.Tap(KeyCode.RightArrow); shown++; }
        Assert.False(TutoPlayer.Playing);
        return shown - 1;
    }

    [Fact]
    public void TutorialFilmsStartAndReachTheirLastChapterWithTheirAudio()
    {
        CreatureManager m = Round(false);
        // F3 : le film de son role, avec sa musique ; fleches : chapitre suivant / precedent.
        Game.Tap(KeyCode.F3);
        Assert.True(TutoPlayer.Playing);
        AudioSource music = Field<AudioSource>(typeof(TutoPlayer), "music");
        Assert.True(music.isPlaying);
        Assert.Equal("tuto_musique_creature", music.clip.name);
        Game.Tap(KeyCode.RightArrow);
        Assert.Equal(1, Chapter);
        Assert.Equal("tuto_blip", Field<AudioSource>(typeof(TutoPlayer), "fx").lastOneShot.name);
        Game.Tap(KeyCode.LeftArrow);
        Assert.Equal(0, Chapter);
        int creature = Chapters;
        Assert.Equal(creature, PlayThrough());

        // Les trois autres films : chasseur, morts, fin.
        TutoPlayer.Start(false);
        Assert.Equal("tuto_musique_chasseur", music.clip.name);
        Assert.Equal(Chapters, PlayThrough());
        TutoPlayer.Start(false, dead: true);
        Assert.True(TutoPlayer.PlayingDead);
        Assert.Equal(Chapters, PlayThrough());
        TutoPlayer.DebugEnding();
        Assert.True(TutoPlayer.PlayingEnding);
        Assert.Equal(Chapters, PlayThrough());
        Assert.True(Game.Logged("tutoriel des morts lance"));
        Assert.True(Game.Logged("tutoriel FIN (victoire des chasseurs) lance"));
        NoError("Tutoriel");
    }

    [Fact]
    public void EveryChapterOfTheFourFilmsDrawsThroughItsWholeAnimation()
    {
        // Le film avale les erreurs de dessin d'un chapitre : on les appelle ici directement.
        Round(false);
        var failures = new System.Collections.Generic.List<string>();
        bool chut = false;
        foreach (int film in new[] { 0, 1, 2, 3 })
        {
            if (film == 3) TutoPlayer.DebugEnding(); else TutoPlayer.Start(film == 1, dead: film == 2);
            TutoFilm f = Field<TutoFilm>(typeof(TutoPlayer), "film");
            var pix = new TutoPix();
            foreach (TutoChapter c in f.Chapters)
            {
                var sfx = new System.Collections.Generic.List<string>();
                float prev = -1f;
                for (float t = 0f; t <= c.Anim + 0.01f; t += 0.2f)
                {
                    try { c.Draw(new TutoCtx { P = pix, T = System.Math.Min(t, c.Anim), Prev = prev, Acc = 0xFFFFFF, Creature = f.Creature, Sfx = sfx }); }
                    catch (System.Exception e) { failures.Add(film + " " + c.Title + " t=" + t.ToString("0.0") + " : " + e.GetType().Name + " " + e.Message + " " + e.StackTrace.Split('\n')[0]); break; }
                    prev = t;
                }
                // Le chapitre ELLE T'ENTEND recopie l'icone "chut" du HUD (anneau orange, levres).
                if (c.Title == "ELLE T'ENTEND")
                {
                    bool ring = false, lips = false;
                    for (int y = 20; y < 41; y++)
                        for (int x = 6; x < 27; x++)
                        {
                            int i = (y * 320 + x) * 4;
                            byte r = pix.Data[i], g = pix.Data[i + 1], b = pix.Data[i + 2];
                            ring |= r > 200 && g > 130 && g < 180 && b < 90;
                            lips |= r > 180 && g < 70 && b < 80;
                        }
                    Assert.True(ring && lips);
                    chut = true;
                }
            }
            TutoPlayer.Stop();
        }
        Assert.Empty(failures);
        Assert.True(chut);
    }

    [Fact]
    public void AutoStartedFilmAsksBeforeSkippingAndTellsTheOtherPlayers()
    {
        Photon.Pun.PhotonOffline.JoinRoom();
        bool once = Cfg.TutoUneSeuleFois.Value;
        try
        {
            var mod = new ExitGames.Client.Photon.Hashtable { { Net.PropKey, Plugin.Version } };
            Photon.Realtime.Player guest = Photon.Pun.PhotonOffline.AddPlayer("Invite");
            guest.SetCustomProperties(mod);
            Photon.Pun.PhotonNetwork.LocalPlayer.SetCustomProperties(mod);
            // Premiere manche dans ce role, ce lancement : le film part seul.
            Field<System.Collections.Generic.HashSet<int>>(typeof(TutoPlayer), "seenThisLaunch").Clear();
            typeof(TutoPlayer).GetField("triedKey", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            Cfg.TutoUneSeuleFois.Value = false;
            Cfg.TutoAuto.Value = true;
            CreatureManager m = Game.Round(10);
            Assert.True(m.Active);
            Assert.True(TutoPlayer.Playing);
            Assert.Equal(true, Photon.Pun.PhotonNetwork.LocalPlayer.CustomProperties[TutoPlayer.PropKey]);
            Assert.NotNull(TutoPlayer.Watching());

            // Espace maintenu : une question d'abord, Entree confirme.
            Input.Press(KeyCode.Space);
            Game.Frames(50);
            Input.Release(KeyCode.Space);
            Assert.True(TutoPlayer.Playing);
            Assert.True(Game.Logged("tutoriel - demande de confirmation pour passer"));
            Game.Frames(20);
            Game.Tap(KeyCode.Return);
            Assert.False(TutoPlayer.Playing);
            Assert.True(Game.Logged("tutoriel passe (confirme)"));
            Game.Frames(2);
            Assert.Equal(false, Photon.Pun.PhotonNetwork.LocalPlayer.CustomProperties[TutoPlayer.PropKey]);
            // Un autre joueur regarde le sien : la creature l'apprend.
            guest.SetCustomProperties(new ExitGames.Client.Photon.Hashtable { { TutoPlayer.PropKey, true } });
            Assert.Equal("Invite", TutoPlayer.Watching());

            // Lance avec F3, il passe sans question.
            Game.Tap(KeyCode.F3);
            Assert.True(TutoPlayer.Playing);
            Input.Press(KeyCode.Space);
            Game.Frames(50);
            Input.Release(KeyCode.Space);
            Assert.False(TutoPlayer.Playing);
            Assert.True(Game.Logged("tutoriel passe."));
        }
        finally { Cfg.TutoUneSeuleFois.Value = once; Photon.Pun.PhotonOffline.LeaveRoom(); Cfg.ReloadLocal(); }
    }

    // Clic a un point de l'ecran virtuel 320x180 des menus (1920x1080 : echelle 6, sans marge).
    static void ClickMenu(float x, float y, int frames = 5)
    {
        Input.SetMousePosition(new Vector3(x * 6f, Screen.height - y * 6f, 0f));
        Game.Frames(1);
        Input.Click();
        Game.Frames(frames);
    }

    [Fact]
    public void MainMenuCreatureScreenCreatesAPrivateGameAndShowsTheLobbyScreen()
    {
        StandInGame.Go(StandInGame.MainMenu);
        Game.Frames(60);
        // Un chargement du jeu en cours : l'ecran de chargement du mod le couvre, puis s'efface.
        LevelGenerator.Instance.Generated = false;
        LoadingUI.instance.StartLoading();
        Game.Frames(3);
        Assert.Equal(Time.frameCount, LoadScreen.Showing);
        LevelGenerator.Instance.Generated = true;
        Game.Frames(40);
        Assert.True(LoadScreen.Showing < Time.frameCount - 5);
        Assert.True(ModMenu.Blocking);
        ClickMenu(160, 89, 20);     // CREER UNE PARTIE
        ClickMenu(98, 106);         // PRIVEE
        Assert.True(Game.Logged("[Menu] creation d'une partie PRIVEE"));
        Assert.Same(StandInGame.LobbyMenu, RunManager.instance.levelCurrent);
        Game.Frames(240);
        Assert.False(ModMenu.Blocking);
        Assert.True(LobbyScreen.Blocking);
        Assert.True(Game.Logged("[Salon] ecran arcade du salon affiche"));
        NoError("Menu Creature");
        NoError("Salon Creature");
        NoError("Ecran de chargement");
    }

    [Fact]
    public void MenuMusicPlaysInTheMenusAndStopsInARound()
    {
        StandInGame.Go(StandInGame.MainMenu);
        AudioSource music = null;
        // La musique est composee sur un autre fil : on l'attend en temps reel (machine lente).
        var clock = System.Diagnostics.Stopwatch.StartNew();
        for (int i = 0; (i < 600 || clock.Elapsed.TotalSeconds < 120) && !(music && music.isPlaying); i++)
        {
            Game.Frames(1);
            music = Field<AudioSource>(typeof(MenuMusic), "src");
        }
        Assert.True(music && music.isPlaying);
        Assert.Equal("creature_menu_musique", music.clip.name);
        Round(true);
        Game.Frames(120);
        Assert.False(music.isPlaying);
    }

    [Fact]
    public void IntroDollsFleeAndTheCinematicPlaysForTheExplorerWhoComesNear()
    {
        CreatureManager m = Round(true);
        for (int i = 0; i < 300 && !IntroDolls.Any; i++) Game.Frames(1);
        Assert.True(IntroDolls.Centroid(out Vector3 c));
        MoveMe(c + new Vector3(2f, 0f, 0f));
        for (int i = 0; i < 120 && !IntroFx.Active; i++) Game.Frames(1);
        Assert.True(IntroFx.Active);
        Assert.True(Game.Logged("[Intro] scene vue par le joueur local"));
        Assert.True(Field<AudioSource>(typeof(IntroSound), "src").isPlaying);
        Game.Frames(400);
        Assert.False(IntroFx.Active);
        NoError("Scene d'ouverture");
    }

    [Fact]
    public void EndOfRoundMusicTakesOverWhenTheCreatureWins()
    {
        CreatureManager m = Round(false);
        Assert.False(EndMusic.Hold);
        m.Host.CreatureWon = true;
        Game.Frames(3);
        Assert.True(EndMusic.Hold);
        Assert.True(Game.Logged("[Musique] fin de manche : la musique de fin passe en priorite"));
        m.Host.CreatureWon = false;
    }

    [Fact]
    public void TwitchWindowOpensOnceInARoundAndEscapeClosesIt()
    {
        typeof(TwitchPromo).GetField("welcomeDone", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
        TwitchPromo.ModalOpen = false;
        Round(false);
        for (int i = 0; i < 400 && !TwitchPromo.ModalOpen; i++) Game.Frames(1);
        Assert.True(TwitchPromo.ModalOpen);
        Assert.True(Game.Logged("[Twitch] fenetre de bienvenue ouverte en partie"));
        // Echap la ferme ; elle ne revient pas dans la meme partie.
        Game.Tap(KeyCode.Escape, 30);
        Assert.False(TwitchPromo.ModalOpen);
        Game.Frames(240);
        Assert.False(TwitchPromo.ModalOpen);
        NoError("Pub Twitch");
    }

    [Fact]
    public void VolunteerCircleInTheTruckAndTheArenaWaitingRoomWithItsDolls()
    {
        Game.Boot();
        TwitchPromo.SkipWelcomeForTest();
        TwitchPromo.ModalOpen = false;
        // Le camion entre deux niveaux : un cercle rouge, y entrer = se porter volontaire.
        StandInGame.Go(StandInGame.Lobby);
        Game.Frames(10);
        Assert.True(Lobby.HasZone && Lobby.InLobby);
        Assert.Equal(-1, Lobby.Volunteer);
        Game.Frames(200);
        MoveMe(Lobby.Center + Vector3.right * 4f);
        Game.Frames(3);
        MoveMe(Lobby.Center);
        Game.Frames(3);
        Assert.Equal(Net.LocalActor, Lobby.Volunteer);

        // Fin de manche : salle d'attente dans l'arene, decompte, poupees, musique de fin, banniere Twitch.
        Round(false).Host.DebugExplorersWin();
        for (int i = 0; i < 60 && !SemiFunc.RunIsArena(); i++) EngineLoop.Run(1, 0.25f);
        Game.Frames(10);
        Assert.True(Lobby.IsWaitingRoom && WaitingDolls.Active);
        Assert.True(Lobby.TimeLeft > 0f);
        Assert.True(HUD.instance == null || HUD.instance.hidden);
        Assert.True(EndMusic.Hold);
        TutoPlayer.Stop();   // le film de fin de manche, passe
        Game.Frames(300);
        Assert.True(Field<float>(typeof(TwitchPromo), "shownAt") >= 0f);
        Lobby.DebugStartNow();
        Game.Frames(5);
        Assert.True(SemiFunc.RunIsLevel());
        NoError("Salle d'attente");
    }

    [Fact]
    public void GoreOverlayOfADollBiteDrawsAndClearRemovesIt()
    {
        CreatureManager m = Round(true);
        // Morsure d'une poupee : l'eclair est peint, Clear l'efface.
        string bite = Dolls.DebugBite();
        for (int i = 0; i < 300 && bite != "morsure"; i++) { Game.Frames(1); bite = Dolls.DebugBite(); }
        Assert.Equal("morsure", bite);
        Game.Frames(3);
        Assert.True(Time.unscaledTime - Field<float>(typeof(GoreHud), "biteAt") < 0.3f);
        Assert.NotNull(Field<Texture2D>(typeof(GoreHud), "edges"));
        GoreHud.Seen();
        GoreHud.Clear();
        Assert.Equal(-99f, Field<float>(typeof(GoreHud), "biteAt"));
        Assert.Equal(-99f, Field<float>(typeof(GoreHud), "seenAt"));
        NoError("HUD");
        NoError("HUD gore");
    }
}
