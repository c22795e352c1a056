// Jobs 24-31: the HUD of both sides, the explorer's ear, the tutorial films, the menu, lobby and
// loading screens, the music and intro, the Twitch window, the volunteer circle and waiting room.
using System.Linq;
using System.Reflection;
using NorteRix;
using UnityEngine;
using Xunit;

public class Screens
{
    // Etat prive du HUD (OnGUI ne dessine rien ici : on lit ce qu'il a calcule).
    static T Field<T>(System.Type t, string name) =>
        (T)t.GetField(name, BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Public).GetValue(null);

    static void NoError(string part) =>
        Assert.DoesNotContain(Game.Log, l => l.Contains("erreur dans [" + part));

    /// <summary>A solo round where the local player is an explorer against the AI-driven Robe.</summary>
    static CreatureManager ExplorerRound(int frames = 30)
    {
        Game.Boot();
        Cfg.SoloHumain.Value = true;
        try { return Game.Round(frames); }
        finally { Cfg.SoloHumain.Value = false; }
    }

    static CreatureManager CreatureRound(int frames = 30)
    {
        Game.Boot();
        TutoPlayer.Stop();
        bool auto = Cfg.TutoAuto.Value;
        float delay = Cfg.DelaiDepart.V;
        Cfg.TutoAuto.Value = false;
        Cfg.DelaiDepart.Save(0f);
        try
        {
            CreatureManager m = Game.Round(frames);
            for (int i = 0; i < 300 && !m.MonsterSpawned; i++) Game.Frames(1);
            return m;
        }
        finally { Cfg.TutoAuto.Value = auto; Cfg.DelaiDepart.Save(delay); }
    }

    [Fact]
    public void CreatureHudTogglesHelpWithHAndExpiresHitMarks()
    {
        CreatureManager m = CreatureRound();
        Assert.True(m.Active && m.IsLocalCreature && m.MonsterSpawned);
        bool auto = Cfg.TutoAuto.Value;
        Cfg.TutoAuto.Value = false;
        try
        {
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
        finally { Cfg.TutoAuto.Value = auto; }
    }
}
