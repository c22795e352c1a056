// Jobs 24-31: the HUD of both sides, the explorer's ear, the tutorial films, the menu, lobby and
// loading screens, the music and intro, the Twitch window, the volunteer circle and waiting room.
using System.Linq;
using System.Reflection;
using NorteRix;
using UnityEngine;
using Xunit;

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
        Assert.True(m.Active && m.IsLocalCreature && m.MonsterSpawned, $"{m.Active} {m.IsLocalCreature} {m.MonsterSpawned} {m.MonsterPresent} {m.CreatureActor}");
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
        Assert.Contains(Field<System.Collections.IList>(typeof(Hud), "messages").Cast<object>(), x => x.ToString() != null);
        Game.Frames(60);
        Assert.Empty(Field<System.Collections.IList>(typeof(Hud), "messages"));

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
        Assert.True(Hud.EarOn && Hud.HeartOn, $"{Hud.EarOn} {Hud.HeartOn} {m.MonsterPresent} {m.FocusActive} {Hud.LocalAliveHunter()} {Hud.InHearZone(m)} {Hud.VitalsFrame} {Time.frameCount} {TutoPlayer.Playing}");
        Assert.True(Field<AudioSource>(typeof(Hud), "heartSrc").isPlaying);

        // Elle l'a entendu : sursaut (halètement) et "! REPERE".
        m.Handle(Net.EvFx, new object[] { CreatureManager.FxHeard, me.transform.position, (byte)0 }, Net.LocalActor);
        Game.Frames(2);
        Assert.True(Field<AudioSource>(typeof(Hud), "gaspSrc").isPlaying, $"{Hud.HeardAt} {Time.time} {Hud.InHearZone(m)} {Field<bool>(typeof(Hud), "spotLatched")} {Field<float>(typeof(Hud), "lastGasp")} {Time.unscaledTime} {Field<AudioSource>(typeof(Hud), "gaspSrc").lastOneShot?.length}");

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
}
