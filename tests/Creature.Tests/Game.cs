// The example host's stand-in game, booted once for the whole test run (Unity, the game and the
// mod keep global state, so the tests run one after the other).
using System.Collections.Generic;
using System.IO;
using NorteRix;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

internal static class Game
{
    internal static string Dir;

    internal static void Boot()
    {
        if (Dir != null) return;
        Dir = Path.Combine(Path.GetTempPath(), "creature-tests-" + System.Guid.NewGuid().ToString("N"));
        StandInGame.Boot(Dir);
        EngineLoop.Step();
    }

    /// <summary>A new run level (a solo round unless the config says otherwise), after a few frames.</summary>
    internal static CreatureManager Round(int frames = 5)
    {
        Boot();
        StandInGame.Go(StandInGame.RunLevel);
        EngineLoop.Run(frames);
        return CreatureManager.I;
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
