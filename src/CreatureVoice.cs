using UnityEngine;

namespace NorteRix;

// La CREATURE parle. Elle hérite du système de chat vocal du joueur qui l'incarne.
// On se cale sur sa tête, on abaisse son grave, on la déforme un peu... mais JAMAIS
// on ne remplace ce qu'elle dit. On change juste le TIMBRE, pas la voix.
internal static class CreatureVoice
{
    internal static bool DebugSelf;      // test : tu t'entends en « creature »

    // La voix sur laquelle l'écho et la réverbération sont posés, et ces deux filtres.
    private static PlayerVoiceChat filtered;
    private static AudioEchoFilter echo;
    private static AudioReverbFilter reverb;

    // Délai avant de renouveler les cibles de la voix de la créature.
    private static float targetsT;

    // Rappel affiché à la créature, une fois par niveau.
    private static float toldAt = -1f;
    private static string toldLevel = "";

    // ===========================================================================

    internal static void Update(CreatureManager m)
    {
        PlayerVoiceChat chat = null;
        try
        {
            // If Run throws, chat stays null, so the finally block below switches the filters off
            // rather than leaving them on a stale voice.
            chat = Run(m);
        }
        finally
        {
            // TOUJOURS, en dernier — même si quelque chose, plus bas, jette une exception.
            SetFilters(chat);
        }
    }

    /// <summary>
    /// Returns the voice that should carry echo and reverb this frame, or null when no voice should
    /// be filtered.
    /// </summary>
    private static PlayerVoiceChat Run(CreatureManager m)
    {
        PlayerAvatar mine = PlayerAvatar.instance;

        if (DebugSelf)
        {
            if (mine == null || mine.voiceChat == null)
            {
                return null;
            }
            PlayerVoiceChat v = mine.voiceChat;
            bool ok;
            Vector3 mib = RedEyes.MannequinHead(out ok);
            // Without a mannequin head, the voice sits 3 m ahead of the camera, or 1.5 m above the
            // avatar when there is no camera.
            Vector3 at = ok ? mib
                              : (Camera.main != null ? Camera.main.transform.position + Camera.main.transform.forward * 3f
                                                     : mine.transform.position + Vector3.up * 1.5f);
            v.OverrideHearSelf(0f, 0.4f);     // tu t'entends te parler... en « creature »
            v.OverridePosition(at, 0.2f);
            v.transform.position = at;
            // Elle sort du mannequin comme elle surgirait de la créature.
            Disguise(v);
            return v;
        }

        if (!m.Active || !Cfg.VoixDepuisMonstre.B || m.CreatureActor <= 0) { return null; }

        PlayerAvatar creature = Net.AvatarOf(m.CreatureActor);
        if (creature == null || creature.voiceChat == null) { return null; }

        // CHEZ ELLE : rien à déformer — on ne touche PAS à la voix du joueur-créature. On force
        // seulement sa voix à être transmise à TOUS les joueurs, régulièrement.
        if (m.IsLocalCreature)
        {
            if (!m.MonsterPresent) { return null; }
            targetsT -= Time.deltaTime;
            if (targetsT <= 0f)
            {
                // Targets are refreshed every 0.3 s with a 0.6 s override, so the override never
                // lapses between refreshes.
                targetsT = 0.3f;
                creature.voiceChat.VoiceTargetsAll(0.6f);
            }
            // À chaque nouveau niveau, quelques secondes après, on le lui dit — une fois.
            string lvl = CreatureManager.CurrentLevelId();
            // A new level id arms the reminder 6 s later. A toldAt of -1 means nothing is pending,
            // so it shows once per level.
            if (lvl != toldLevel) { toldLevel = lvl; toldAt = Time.time + 6f; }
            if (toldAt > 0f && Time.time >= toldAt)
            {
                toldAt = -1f;
                Hud.Message("Parle dans ton micro : ils entendent ta voix, deformee, sortir de toi... "
                          + $"a moins de {Mathf.RoundToInt(Cfg.VoixPortee.V)} m. Elle te trahit aussi.", 7f);
            }
            // Null here keeps echo and reverb off the local creature player's own voice.
            return null;
        }
        PlayerVoiceChat v2 = creature.voiceChat;
        if (!m.MonsterPresent)
        {
            // Overrides last 0.25 s and are renewed every frame, so the voice comes back within
            // that time once the monster is present again.
            v2.OverrideMute(0.25f);
            return null;
        }
        Vector3 at2 = m.Monster.enemy.CenterTransform ? m.Monster.enemy.CenterTransform.position : m.Monster.transform.position;
        v2.OverridePosition(at2, 0.2f);
        v2.transform.position = at2;

        // Hors d'atteinte : muet.
        // Portée mesurée depuis la caméra du joueur, à défaut depuis son avatar.
        Vector3 ear = Camera.main != null ? Camera.main.transform.position : mine != null ? mine.transform.position : at2;
        // Strictly beyond range is muted. With a range of 20, a distance of 20.5 is silent and
        // exactly 20 is heard.
        if (Vector3.Distance(ear, at2) > Cfg.VoixPortee.V)
        {
            v2.OverrideMute(0.25f);
            return null;
        }

        // Modulation : pitch plus grave, distorsion si elle est activée.
        Disguise(v2);
        return v2;
    }

    // ---------------------------------------------------------------------------

    // Le timbre de la créature.
    private static void Disguise(PlayerVoiceChat vc)
    {
        float f = Cfg.VoixGrave.V;
        // Pitch is overridden only when the factor is more than 0.01 away from 1. For example,
        // 0.995 leaves the pitch untouched.
        if (f < 0.99f || f > 1.01f)
        {
            vc.OverridePitch(f, 0.25f, 0.5f, 0.3f, 0.025f, 1.3f);
        }
        if (Cfg.VoixDistordue.B)
        {
            vc.OverrideVoiceDistortion(0.3f);
        }
    }

    // Écho et réverbération sur la source audio de la voix déformée, coupés dès qu'elle ne l'est plus.
    private static void SetFilters(PlayerVoiceChat want)
    {
        // Option désactivée : aucun filtre.
        if (want != null && !Cfg.VoixEcho.B) { want = null; }

        AudioSource src = want != null ? want.audioSource : null;
        if (src == null) { want = null; }       // pas encore créée : rien à filtrer

        // Rebuild when the target voice changes, or when the echo is no longer on that voice's
        // current audio source object. Old filters are only disabled, never removed.
        if (filtered != want || (want != null && (!echo || echo.gameObject != src.gameObject)))
        {
            if (echo) { echo.enabled = false; }
            if (reverb) { reverb.enabled = false; }
            echo = null;
            reverb = null;
            filtered = want;

            if (want != null)
            {
                GameObject go = src.gameObject;
                echo = go.GetComponent<AudioEchoFilter>() ?? go.AddComponent<AudioEchoFilter>();
                reverb = go.GetComponent<AudioReverbFilter>() ?? go.AddComponent<AudioReverbFilter>();
                echo.delay = 290f;
                echo.decayRatio = 0.32f;
                echo.wetMix = 0.38f;
                echo.dryMix = 1f;
                reverb.reverbPreset = AudioReverbPreset.StoneCorridor;

                Plugin.Log.LogInfo("Creature : [Voix] filtres de la creature poses sur la voix de "
                    + (want.playerAvatar != null ? want.playerAvatar.playerName : "?"));
            }
        }
        // Enabled state is reapplied every frame, so filters go off as soon as want becomes null.
        if (echo) { echo.enabled = want != null; }
        if (reverb) { reverb.enabled = want != null; }
    }

    internal static string DebugLine()
    {
        return DebugSelf
            ? "Voix de la creature : TEST (tu t'entends" + (RedEyes.HasMannequin ? ", elle sort du mannequin)" : ", 3 m devant toi)")
            : $"Voix de la creature : portee {Mathf.RoundToInt(Cfg.VoixPortee.V)} m, grave x{Cfg.VoixGrave.V:0.00}";
    }
}
