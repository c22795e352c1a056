using System.Collections.Generic;
using UnityEngine;

namespace NorteRix
{
    /// <summary>
    /// Yeux rouges des joueurs selon l'intensite de la Cruaute.
    ///   - Sclere et pupilles rougissent progressivement, une lumiere rouge s'allume
    ///     sur les yeux des autres joueurs quand la cruaute monte.
    ///   - Au-dela, une lueur est dessinee sur les yeux des survivants et des copies
    ///     enregistrees (dont le mannequin de test).
    ///
    /// Tout retombe proprement : materiaux remis a zero, lumiere eteinte, controle rendu au
    /// jeu.
    /// </summary>
    internal static class RedEyes
    {
        // ---------------------------------------------------------------- etat partage

        private static readonly Color Sclera0 = new Color(0.9f, 0.30f, 0.26f);  //  0 % : douces, un peu teintees
        private static readonly Color Sclera1 = new Color(0.34f, 0.0f, 0.0f);   // 100 % : moities noires
        private static readonly Color PupilRed = new Color(1f, 0.06f, 0.02f);
        private static readonly Color LightRed = new Color(1f, 0.08f, 0.04f);

        /// <summary>Positif ou nul = la cruaute est imposee a cette valeur (test du debug).</summary>
        internal static float DebugLevel = -1f;

        // joueurs dont ce code a pris la main sur les yeux : on les libere quand la cruaute retombe a zero
        private static readonly HashSet<PlayerHealth> touched = new HashSet<PlayerHealth>();
        private static readonly List<Copy> copies = new List<Copy>();

        private sealed class Copy
        {
            public GameObject Root;
            public Transform L;      // oeil gauche
            public Transform R;      // oeil droit
            public Renderer Eye;     // pour savoir si l'avatar a ete range (non instancie)
            public Light Lamp;
        }

        // ------------------------------------------------------------- reglage effectif

        /// <summary>Cruaute effective : celle imposee par le debug, sinon celle du Gore s'il est actif.</summary>
        internal static float K => DebugLevel >= 0 ? DebugLevel : (Gore.Enabled ? Gore.Level : 0f);

        private static bool On(CreatureManager m) =>
            Cfg.YeuxRouges.B && (m.Active || DebugLevel >= 0f);

        // ------------------------------------------------------------ point d'entree

        internal static void LateUpdate(CreatureManager m)
        {
            // When the effect is off or disabled in the config, k is forced to 0, which runs the
            // release path below so that every touched player is restored.
            float k = On(m) ? Mathf.Clamp01(K) : 0f;
            ApplyPlayers(m, k);
            ApplyCopies(k);
        }

        // ------------------------------------------------------------------- joueurs

        private static void ApplyPlayers(CreatureManager m, float k)
        {
            if (!GameDirector.instance) return;

            // Redness jumps straight to 0.22 as soon as k is above zero, then eases in and
            // saturates at k ≈ 0.87 because of the 1.15 factor. For example, k = 0.5 gives
            // smoothstep(0.575) ≈ 0.61 and red ≈ 0.70.
            float red = k <= 0.001f ? 0f : Mathf.Lerp(0.22f, 1f, Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(k * 1.15f)));
            Color sclera = Color.Lerp(Sclera0, Sclera1, k);
            // Pupils go from 0 at k = 0.45 to 1 at k = 0.85.
            float pupil = Mathf.Clamp01((k - 0.45f) / 0.4f);            // pupilles rouges vers 65 %
            // The light goes from 0 at k = 0.35 to full at k = 1.
            float glow = Mathf.Clamp01((k - 0.35f) / 0.65f);            // lumiere vers 100 %
            // The flicker multiplier stays roughly between 0.85 and 1. Copies use a different
            // noise row (2.1), so they do not flicker in step with players.
            float pulse = 0.85f + 0.15f * Mathf.PerlinNoise(Time.time * 3f, 0.7f);

            foreach (PlayerAvatar p in GameDirector.instance.PlayerList)
            {
                if (!p || !p.playerHealth) continue;
                PlayerHealth h = p.playerHealth;
                if (!h.eyeMaterial) continue;

                // le jeu a la main sur les yeux : on s'efface
                if (h.overrideEyeMaterialLerp > 0.001f || h.materialEffect) { touched.Remove(h); continue; }

                if (k <= 0.001f)
                {
                    // Only players whose materials this code wrote are reset. Players in the set
                    // are reset once and then dropped, so later frames skip them.
                    if (!touched.Remove(h)) continue;            // on n'avait rien touche sur lui
                    h.eyeMaterial.SetFloat(h.materialHurtAmount, 0f);
                    if (h.pupilMaterial) h.pupilMaterial.SetFloat(h.materialHurtAmount, 0f);
                    if (h.eyeLight) h.eyeLight.gameObject.SetActive(false);
                    continue;
                }

                touched.Add(h);
                h.eyeMaterial.SetFloat(h.materialHurtAmount, red);
                h.eyeMaterial.SetColor(h.materialHurtColor, sclera);
                if (h.pupilMaterial)
                {
                    h.pupilMaterial.SetFloat(h.materialHurtAmount, pupil);
                    h.pupilMaterial.SetColor(h.materialHurtColor, PupilRed);
                }
                if (h.eyeLight)
                {
                    // The light stays off for the local player, disabled players and the
                    // creature's own player.
                    bool on = glow > 0.01f && !p.isLocal && !p.isDisabled && Net.ActorOf(p) != m.CreatureActor;
                    // The object is toggled only on a state change, so SetActive is not called
                    // every frame.
                    if (h.eyeLight.gameObject.activeSelf != on) h.eyeLight.gameObject.SetActive(on);
                    if (on)
                    {
                        h.eyeLight.color = LightRed;
                        h.eyeLight.intensity = 1.4f * glow * pulse;
                    }
                }

                // Logged once per session, because the flag is static and never reset.
                if (!loggedOnce)
                {
                    loggedOnce = true;
                    Plugin.Log.LogInfo(
                        $"Creature : [Yeux] yeux rouges actifs (cruaute {k:0.00}) : oeil '{h.eyeMaterial.shader.name}', " +
                        $"pupille {(h.pupilMaterial ? "ok" : "absente")}, lumiere {(h.eyeLight ? "ok" : "absente")}");
                }
            }
        }

        private static bool loggedOnce;

        // ------------------------------------------------------------------- copies

        /// <summary>Branche a la copie d'un joueur : ses yeux peuvent rougir.</summary>
        internal static void Register(GameObject clone, PlayerAvatar src)
        {
            if (!clone || !src || !src.playerAvatarVisuals) return;
            PlayerAvatarVisuals vis = src.playerAvatarVisuals;
            PlayerEyes eyes = vis.playerEyes;

            Copy c = new Copy { Root = clone };
            if (eyes)
            {
                c.L = FindSame(vis.transform, eyes.eyeLeft, clone.transform);
                c.R = FindSame(vis.transform, eyes.eyeRight, clone.transform);
            }
            // This renderer is how ApplyCopies tells that the copy's avatar is hidden. Without it,
            // only activeInHierarchy is checked.
            if (c.L) c.Eye = c.L.GetComponentInChildren<Renderer>(true);

            GameObject go = new GameObject("CreatureYeuxRouges");
            // When parented to the eye's parent, the light follows the head. Without eyes, it sits
            // 1.45 m up and 0.15 m forward from the clone root.
            go.transform.SetParent(c.L ? c.L.parent : clone.transform, false);
            if (!c.L) go.transform.localPosition = new Vector3(0f, 1.45f, 0.15f);
            c.Lamp = go.AddComponent<Light>();
            c.Lamp.type = LightType.Point;
            c.Lamp.range = 2.6f;
            c.Lamp.color = LightRed;
            c.Lamp.shadows = LightShadows.None;
            // The light stays off until ApplyCopies decides it should be shown.
            c.Lamp.enabled = false;

            copies.Add(c);
            if (!c.L) Plugin.Log.LogWarning("Creature : [Yeux] yeux introuvables sur une copie (lumiere seulement)");
        }

        /// <summary>
        /// Retrouve, dans la copie, le transform jumeau du transform donne (meme chemin de
        /// noms dans la hierarchie), sinon le premier enfant du meme nom.
        /// </summary>
        private static Transform FindSame(Transform srcRoot, Transform target, Transform cloneRoot)
        {
            if (!target) return null;
            List<string> path = new List<string>();
            // The path holds names from just under srcRoot down to target. If target is not under
            // srcRoot, it runs up to the scene root, the lookup fails, and the name search takes
            // over.
            for (Transform t = target; t && t != srcRoot; t = t.parent) path.Insert(0, t.name);
            Transform f = cloneRoot;
            foreach (string n in path) { f = f ? f.Find(n) : null; if (!f) break; }
            if (f) return f;
            // The name search includes inactive children and returns the first match in hierarchy
            // order.
            foreach (Transform t in cloneRoot.GetComponentsInChildren<Transform>(true))
                if (t.name == target.name) return t;
            return null;
        }

        private static void ApplyCopies(float k)
        {
            float glow = Mathf.Clamp01((k - 0.35f) / 0.65f);
            // Glare is 0 at k = 0.55 and full at k = 1.
            float glare = Mathf.Clamp01((k - 0.55f) / 0.45f);
            Camera cam = Camera.main;
            float pulse = 0.85f + 0.15f * Mathf.PerlinNoise(Time.time * 3f, 2.1f);

            // Iterating backwards lets RemoveAt run without skipping an entry.
            for (int i = copies.Count - 1; i >= 0; i--)
            {
                Copy c = copies[i];
                // A destroyed root also ends the mannequin, so HasMannequin and MannequinHead stop
                // using it.
                if (!c.Root) { copies.RemoveAt(i); if (c == mannequin) mannequin = null; continue; }
                bool visible = c.Root.activeInHierarchy && (!c.Eye || c.Eye.enabled);   // rangee = l'avatar n'est pas instancie

                // la lumiere rouge suit les yeux
                if (c.L && c.R) c.Lamp.transform.position = (c.L.position + c.R.position) * 0.5f + c.Root.transform.forward * 0.12f;
                c.Lamp.enabled = visible && glow > 0.01f;
                if (c.Lamp.enabled) c.Lamp.intensity = 1.4f * glow * pulse;

                if (visible && glare > 0.01f && cam && c.L && c.R)
                {
                    Glow(cam, c.L, c.Root.transform.forward, glare);
                    Glow(cam, c.R, c.Root.transform.forward, glare);
                }
            }

            // les yeux des autres joueurs
            if (glare <= 0.01f || !cam || !GameDirector.instance) return;
            var m = CreatureManager.I;
            foreach (PlayerAvatar p in GameDirector.instance.PlayerList)
            {
                if (!p || p.isLocal || p.isDisabled || !p.playerAvatarVisuals) continue;
                // CreatureManager.I may be null, and then no player is skipped as the creature.
                if (m != null && Net.ActorOf(p) == m.CreatureActor) continue;       // c'est la creature : elle a sa propre lueur
                PlayerEyes eyes = p.playerAvatarVisuals.playerEyes;
                if (!eyes || !eyes.eyeLeft || !eyes.eyeRight) continue;
                // le jeu a la main sur les yeux de cet avatar : on s'efface
                PlayerHealth hp = p.playerHealth;
                if (hp && (hp.overrideEyeMaterialLerp > 0.001f || hp.materialEffect)) continue;
                Vector3 f = p.playerAvatarVisuals.headLookAtTransform
                    ? p.playerAvatarVisuals.headLookAtTransform.forward
                    : p.playerAvatarVisuals.transform.forward;
                Glow(cam, eyes.eyeLeft, f, glare);
                Glow(cam, eyes.eyeRight, f, glare);
            }
        }

        private static void Glow(Camera cam, Transform eye, Vector3 fwd, float k)
        {
            // The glow is pushed one eye radius in front of the eye, with a minimum radius of
            // 0.04.
            float r = Mathf.Max(0.04f, eye.lossyScale.x * 0.5f);
            Vector3 head = eye.position + fwd.normalized * r;
            Vector3 toCam = cam.transform.position - head;
            float facing = Vector3.Dot(fwd.normalized, toCam.normalized);
            // Below 0.1 (about 84° off the camera), nothing is drawn.
            if (facing < 0.1f) return;                                   // yeux tournes a l'oppose : rien a montrer
            // Strength ramps with facing and is full from facing 0.5 on. At k = 1 and full facing
            // it is 0.85.
            PuppetModel.DrawEyeGlow(cam, head, LightRed, k * 0.85f * Mathf.Clamp01(facing * 2f));
        }

        // ---------------------------------------------- mannequin de test (debug)

        /// <summary>Avatar de test (copie de ton personnage) pose dans le monde, null sinon.</summary>
        private static Copy mannequin;

        /// <summary>
        /// The Unity null check on Root makes this false once the root is destroyed, even while
        /// mannequin is still set.
        /// </summary>
        internal static bool HasMannequin => mannequin != null && mannequin.Root;

        /// <summary>
        /// Position de la tete du mannequin pose :
        /// point entre les deux yeux s'ils sont trouves, sinon 1,45 m au-dessus de sa base.
        /// </summary>
        internal static Vector3 MannequinHead(out bool has)
        {
            has = HasMannequin;
            if (!has) return Vector3.zero;
            if (mannequin.L && mannequin.R) return (mannequin.L.position + mannequin.R.position) * 0.5f;
            return mannequin.Root.transform.position + Vector3.up * 1.45f;
        }

        /// <summary>
        /// Pose (ou retire) un clone de ton personnage, tourne vers toi, pour tester la lueur
        /// des yeux. Rend un message pour le debug.
        /// </summary>
        internal static string DebugMannequin(CreatureManager m, Vector3 at)
        {
            if (HasMannequin)
            {
                // Calling again removes the mannequin. Destroying the root also destroys the clone
                // under it, and its copy entry is dropped on the next ApplyCopies.
                Object.Destroy(mannequin.Root);
                mannequin = null;
                return "mannequin retire";
            }
            PlayerAvatar avatar = PlayerAvatar.instance;
            if (!avatar) return "pas de joueur local";
            GameObject clone = null;
            // Any exception from cloning is logged and reported as a failed copy.
            try { clone = BotManager.CloneVisual(avatar, m, false); }
            catch (System.Exception e) { Plugin.Log.LogWarning("Creature : [Yeux] mannequin impossible : " + e.Message); }
            if (!clone) return "copie de ton personnage impossible";
            // The ground is searched from 1.5 m above down to 2.5 m below the given point. If
            // nothing is hit, the point is kept.
            if (Physics.Raycast(at + Vector3.up * 1.5f, Vector3.down, out RaycastHit hit, 4f,
                    LayerMask.GetMask("Default"), QueryTriggerInteraction.Ignore))
                at = hit.point;
            GameObject root = new GameObject("CreatureMannequin");
            root.transform.position = at;
            // Only the horizontal direction is used, so the mannequin stays upright. Within 0.1 m
            // it keeps the default rotation.
            Vector3 toMe = avatar.transform.position - at; toMe.y = 0f;
            root.transform.rotation = toMe.sqrMagnitude > 0.01f ? Quaternion.LookRotation(toMe) : Quaternion.identity;
            clone.transform.SetParent(root.transform, false);
            clone.transform.localPosition = Vector3.zero;
            clone.transform.localRotation = Quaternion.identity;
            Register(clone, avatar);
            mannequin = copies[copies.Count - 1];
            // Root is replaced with the posed parent, so destroying it removes both objects, and
            // the activity check covers the parent.
            mannequin.Root = root;                       // l'objet reellement pose, parent du clone
            Plugin.Log.LogInfo($"Creature : [Yeux] mannequin de test pose en {at} (yeux {(mannequin.L ? "trouves" : "introuvables")})");
            return "mannequin pose devant toi";
        }

        // --------------------------------------------------- ligne du DEBUG

        /// <summary>
        /// Texte de la ligne de debug : niveau applique (force ou cruaute effective)
        /// + etat du mannequin.
        /// </summary>
        internal static string DebugLine()
        {
            // A forced level of 0.5 shows as "FORCES a 50 %".
            string lvl = DebugLevel >= 0f ? $"FORCES a {DebugLevel * 100f:0} %" : $"cruaute {K * 100f:0} %";
            return "Yeux rouges : " + lvl + (HasMannequin ? " - mannequin pose" : "");
        }
    }
}
