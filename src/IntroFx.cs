using UnityEngine;

namespace NorteRix
{
    /// <summary>
    /// Cinématique d'entrée vue par le joueur local quand il est présent et à 16 m au plus du centre (jamais pour la
    /// créature jouée localement) : bruitage d'ouverture, post-traitement (saturation, contraste, vignette,
    /// distorsion, grain, résolution), caméra qui vise les poupées de décor ou glisse du centre vers la sortie,
    /// petite lampe ponctuelle et bandes noires en haut et en bas. Dure Cfg.CinematiqueDuree (5,5 s par défaut).
    /// </summary>
    internal static class IntroFx
    {
        private static float t0 = -1f;   // <0 = pas en cours
        private static float dur;
        private static Vector3 center;   // centre de la zone, point de visée de départ
        private static Vector3 exit;     // sortie, visée quand il n'y a plus de poupée
        private static Vector3 lookSm;
        private static Texture2D black;
        private static Light lamp;

        internal static bool Active => t0 >= 0f;

        internal static void Start(CreatureManager m, Vector3 c, Vector3 ex)
        {
            // Pas pour la créature jouée localement, ni pour un joueur absent ou trop loin
            if (m.IsLocalCreature) return;
            PlayerAvatar local = PlayerAvatar.instance;
            if (!local || local.isDisabled) return;
            if (Vector3.Distance(local.transform.position, c) > 16f) return;
            center = c; exit = ex; t0 = Time.time; lookSm = c;
            // If the setting is null, the duration falls back to 5.5 s.
            dur = Cfg.CinematiqueDuree != null ? Cfg.CinematiqueDuree.V : 5.5f;
            // le bruitage d'ouverture
            IntroSound.Play();
            Plugin.Log.LogInfo($"Creature : [Intro] scene vue par le joueur local ({dur:0.0} s)");
        }

        internal static void Update(CreatureManager m)
        {
            // Les poupées vivent indépendamment de la cinématique
            IntroDolls.Update(m, Time.deltaTime);
            // Dolls keep updating even when no cinematic is running.
            if (t0 < 0f) return;
            float age = Time.time - t0;
            // fin après dur secondes, ou dès que la créature n'est plus active
            if (age > dur || !m.Active) { t0 = -1f; if (lamp) lamp.enabled = false; return; }

            GameObject self = m.gameObject;

            // 1) post-traitement
            PostProcessing pp = PostProcessing.Instance;
            if (pp)
            {
                pp.SaturationOverride(-90f, 3f, 1.2f, 0.2f, self, 1000);
                pp.ContrastOverride(12f, 3f, 1.2f, 0.2f, self, 1000);
                pp.VignetteOverride(new Color(0f, 0f, 0f), 0.5f, 0.6f, 3f, 1.2f, 0.2f, self, 1000);
                pp.LensDistortionOverride(-22f, 2f, 1.2f, 0.2f, self);
                pp.GrainIntensityOverride(0.9f, 3f, 1.2f, 0.2f, self);
                pp.ResolutionOverride(0.7f, 0.2f);
            }

            // 2) la caméra vise le centre des poupées encore visibles, sinon glisse du centre vers la sortie ;
            //    la visée est lissée et relâchée une seconde avant la fin
            Vector3 aimArea = center, poupees;
            // With no dolls left, the aim slides from the center to the exit over 3 s, so it is
            // halfway at 1.5 s.
            aimArea = IntroDolls.Centroid(out poupees) ? poupees : Vector3.Lerp(center, exit, Mathf.Clamp01(age / 3f));
            // This smoothing is frame-rate independent. At 60 fps each frame moves about 9.5% of
            // the remaining gap.
            lookSm = Vector3.Lerp(lookSm, aimArea, 1f - Mathf.Exp(-Time.deltaTime * 6f));
            // Aiming stops 1 s before the end so the camera is released before the effects finish.
            if (age < dur - 1f && CameraAim.Instance)
                CameraAim.Instance.AimTargetSoftSet(lookSm + Vector3.up * 0.25f, 0.1f, 4f, 5f, self, 90);

            // 3) lampe ponctuelle au-dessus du point visé, créée une fois puis réutilisée, en fondu d'entrée et de sortie
            if (!lamp)
            {
                lamp = new GameObject("CreatureIntroLight") { hideFlags = HideFlags.HideAndDontSave }.AddComponent<Light>();
                lamp.type = LightType.Point; lamp.range = 6f; lamp.color = new Color(0.85f, 0.9f, 1f); lamp.shadows = LightShadows.None;
            }
            // The lamp fades in over 0.5 s and out over the last 1.2 s. With dur 5.5 and age 5.0,
            // intensity is 1.6 × 0.42 ≈ 0.67.
            float envelope = Mathf.Clamp01(age / 0.5f) * Mathf.Clamp01((dur - age) / 1.2f);
            lamp.enabled = true;
            lamp.transform.position = lookSm + Vector3.up * 1.3f;
            lamp.intensity = 1.6f * envelope;
        }

        // bandes noires en haut et en bas de l'écran, en fondu d'entrée et de sortie
        internal static void OnGUI()
        {
            // Drawing only on Repaint means the bars are drawn once per frame and not for each
            // input event.
            if (t0 < 0f || Event.current == null || Event.current.type != EventType.Repaint) return;
            float age = Time.time - t0;
            float a = Mathf.Clamp01(age / 0.6f) * Mathf.Clamp01((dur - age) / 1f);
            // This is smoothstep: 0.25 becomes about 0.16, and 0.5 stays 0.5.
            a = a * a * (3f - 2f * a);                              // le noir « monte » doucement, pas d'un coup
            // The texture is created once, and HideAndDontSave keeps it across scene loads.
            if (!black) { black = new Texture2D(1, 1) { hideFlags = HideFlags.HideAndDontSave }; black.SetPixel(0, 0, Color.black); black.Apply(); }
            // At full strength each bar is 11% of the screen height, so about 119 px at 1080 p.
            float band = Screen.height * 0.11f * a;
            GUI.color = Color.white;
            GUI.DrawTexture(new Rect(0f, 0f, Screen.width, band), black);
            GUI.DrawTexture(new Rect(0f, Screen.height - band, Screen.width, band), black);
        }
    }
}
