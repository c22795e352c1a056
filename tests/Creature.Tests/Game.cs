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

    /// <summary>A new round in a Photon room where Bob (actor 2) has the mod; the creature is
    /// "Hote" or "Bob". The caller leaves the room.</summary>
    internal static Photon.Realtime.Player RoundWithBob(string creature = "Hote")
    {
        Cfg.JoueurCreature.Value = creature;
        Cfg.TutoAuto.Value = false;
        PhotonOffline.JoinRoom("Bob");
        var bob = PhotonOffline.AddPlayer("Bob");
        bob.CustomProperties[Net.PropKey] = Plugin.Version;   // le mod de Bob se declare
        Frames(2);
        Round(10);
        return bob;
    }

    /// <summary>Bob's avatar at a spot, as the game spawns it over the network (ViewID = actor * 1000 + n).</summary>
    internal static PlayerAvatar BobAvatar(Vector3 at)
    {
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
