using System.Collections.Generic;
using UnityEngine;

namespace NorteRix;

// Fin de manche : la musique de fin passe en priorité. Les ambiances sont atténuées
// et la musique du niveau est coupée tant que la manche est terminée ; tout est
// rétabli dès que la fin n'est plus en cours.
internal static class EndMusic
{
    /// <summary>
    /// -1 whenever Hold is false.
    /// </summary>
    internal static float HoldSince = -1f;  // Time.unscaledTime d'entrée, pour dater
    private static float scanAt;
    private static readonly List<AudioSource> muted = new();

    // Vrai pendant la fin de manche ou en salle d'attente.
    internal static bool Hold { get; private set; }

    internal static void Update(CreatureManager m)
    {
        bool manche = m.Active && (m.ExplorersWon || m.CreatureWonShown ||
                      (m.Host != null && m.Host.CreatureWon) ||
                      (m.Bots != null && m.Bots.Ended));
        bool hold = manche || Lobby.IsWaitingRoom;
        // The time is stamped and logged only on entering the hold, not on every frame of it.
        if (hold && !Hold)
        {
            HoldSince = Time.unscaledTime;
            Plugin.Log.LogInfo("Creature : [Musique] fin de manche : la musique de fin passe en priorite");
        }
        Hold = hold;
        // Leaving the hold unmutes only the sources this class muted.
        if (!hold) { HoldSince = -1f; Unmute(); return; }

        // Les ambiances du mod s'effacent.
        float dt = Time.unscaledDeltaTime;
        GoreAmbience.SilenceBox(dt);
        IntroSound.Silence(dt);
        Ritual.SilenceDrone(dt);
        // Ambience fades in the waiting room too, but level music is muted only at the end of a
        // round.
        if (manche) MuteLevelMusic();
    }

    // Coupe, deux fois par seconde au plus, les sources de la musique du niveau,
    // de la musique constante et de la musique d'ennemi proche.
    private static void MuteLevelMusic()
    {
        // Unscaled time keeps the rescan running even when timeScale is 0. Sources that appear
        // later are caught on a later pass.
        if (Time.unscaledTime < scanAt) return;
        scanAt = Time.unscaledTime + 0.5f;
        var src = new List<Component>();
        foreach (LevelMusic lm in Object.FindObjectsByType<LevelMusic>(FindObjectsSortMode.None))
            src.Add(lm);
        foreach (ConstantMusic cm in Object.FindObjectsByType<ConstantMusic>(FindObjectsSortMode.None))
            src.Add(cm);
        if (MusicEnemyNear.instance) src.Add(MusicEnemyNear.instance);
        foreach (Component c in src)
        {
            if (!c) continue;
            foreach (AudioSource a in c.GetComponentsInChildren<AudioSource>(true))
            {
                // Sources that are already muted are not recorded, so Unmute never unmutes a
                // source muted elsewhere.
                if (!a || a.mute) continue;
                a.mute = true;
                muted.Add(a);
                Plugin.Log.LogInfo($"Creature : [Musique] fin de manche : '{a.name}' coupee " +
                                   $"({(a.clip ? a.clip.name : "-")})");
            }
        }
    }

    private static void Unmute()
    {
        if (muted.Count == 0) return;
        foreach (AudioSource a in muted)
            if (a) a.mute = false;
        muted.Clear();
    }
}
