// The example host's stand-in game, booted once for the whole test run (Unity, the game and the
// mod keep global state, so the tests run one after the other).
using System.IO;
using System.Reflection;
using NorteRix;
using Photon.Pun;
using UnityEngine;
using Xunit;
using Xunit.Sdk;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

internal static class Game
{
    internal static string Dir;
    static string cfgPath, cfgText;

    internal static void Boot()
    {
        if (Dir != null) return;
        Dir = Path.Combine(Path.GetTempPath(), "creature-tests-" + System.Guid.NewGuid().ToString("N"));
        // Les memes tirages d'une execution a l'autre (le moteur, lui, part d'une graine au hasard).
        UnityEngine.Random.InitState(int.Parse(System.Environment.GetEnvironmentVariable("CREATURE_SEED") ?? "1"));
        StandInGame.Boot(Dir);
        EngineLoop.Step();
        cfgPath = Path.Combine(Dir, "BepInEx", "config", "Creature.cfg");
        cfgText = File.ReadAllText(cfgPath);
    }

    /// <summary>What one test may leave behind is undone before the next: the config file as the
    /// plugin wrote it, the test menu and the film closed, no key held, no Photon room.</summary>
    internal static void Fresh()
    {
        Boot();
        File.WriteAllText(cfgPath, cfgText);
        Cfg.ReloadLocal();
        DebugMenu.Open = false;
        TutoPlayer.Stop();
        // Une fin de film programmee par la victoire d'un test precedent ne part pas dans le suivant.
        typeof(TutoPlayer).GetField("endingAt", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, -1f);
        Input.Reset();
        if (PhotonNetwork.InRoom) PhotonOffline.LeaveRoom();
    }

    /// <summary>A new run level (a solo round unless the config says otherwise), after a few frames.</summary>
    internal static CreatureManager Round(int frames = 5)
    {
        Boot();
        StandInGame.Go(StandInGame.RunLevel);
        EngineLoop.Run(frames);
        return CreatureManager.I;
    }

    /// <summary>A room where the host plays the creature against Bob (actor 2, with the mod), and
    /// a new round; Bob's avatar stands at the given spot. The caller leaves the room.</summary>
    internal static PlayerAvatar RoundWithBob(Vector3 at)
    {
        Cfg.JoueurCreature.Value = "Hote";
        PhotonOffline.JoinRoom("Bob");
        var bob = PhotonOffline.AddPlayer("Bob");
        bob.CustomProperties["norteRix"] = Plugin.Version;   // le mod de Bob se declare
        Frames(2);
        Cfg.TutoAuto.Value = false;
        Round(10);
        // Les avatars que le jeu fait apparaitre par le reseau (ViewID = acteur * 1000 + n).
        PlayerAvatar.instance.photonView.ViewID = 1001;
        var go = new GameObject("Player Bob");
        go.transform.position = at;
        go.AddComponent<PhotonView>().ViewID = 2001;
        go.AddComponent<PlayerHealth>();
        PlayerAvatar avatar = go.AddComponent<PlayerAvatar>();
        avatar.playerName = "Bob";
        return avatar;
    }

    internal static void Frames(int n) => EngineLoop.Run(n);

    /// <summary>Taps a key for one frame, then runs the given frames.</summary>
    internal static void Tap(KeyCode key, int frames = 2)
    {
        Input.Press(key);
        EngineLoop.Step();
        Input.Release(key);
        EngineLoop.Run(frames);
    }

    internal static string[] Log => BepInEx.Logging.Logger.GetLines();

    internal static bool Logged(string part) => System.Array.Exists(Log, l => l.Contains(part));
}

/// <summary>Runs Game.Fresh before each test of the class.</summary>
internal sealed class FreshAttribute : BeforeAfterTestAttribute
{
    public override void Before(MethodInfo methodUnderTest) => Game.Fresh();
}
