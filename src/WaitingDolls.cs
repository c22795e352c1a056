using System;
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

namespace NorteRix
{
    // =====================================================================
    // Salle d'attente : les joueurs deviennent des poupees du hub
    // (DollVisual) a la place du robot, posees SUR LE SOL.
    //
    // Le HUD du jeu est masque (HideHud) : la salle d'attente n'est pas
    // une partie. Le volontaire devient un mini-monstre (modele de robe du
    // monstre) ; chaque bascule poupee <-> monstre fait un nuage de decor.
    // Le joueur local ne voit que l'ombre de son propre modele.
    // =====================================================================
    internal static class WaitingDolls
    {
        // Taille d'une poupee et hauteur des pieds au sol
        private const float DollHeight = 0.55f;

        /// <summary>
        /// Per-avatar state, kept from frame to frame for as long as the avatar is in PlayerList.
        /// </summary>
        private sealed class Skin
        {
            public PlayerAvatar P;
            public int Actor;
            public DollVisual Doll;
            public float Phase;
            public Vector3 LastPos;
            public float Speed;
            public GameObject Mini;                 // mini-monstre (a la place de la poupee du volontaire)
            public Animator MiniAnim;               // son animator : en marche, il bat la mesure du pas
            public Light MiniEye;                   // ses yeux rouges
            public Quaternion MiniRot = Quaternion.identity;
            public Vector3 MiniScale = Vector3.one; // echelle normalisee sur MiniHeight
            public float MiniLift;                  // hauteur pour poser les pieds au sol
            public readonly List<Renderer> Off = new List<Renderer>();   // robot masque
            public float PoofAt = -1f;              // passage a/depuis mini (apparition en fanfare)
            public bool WasMini;
        }

        private static readonly Dictionary<PlayerAvatar, Skin> skins = new Dictionary<PlayerAvatar, Skin>();

        // Hauteur du mini-monstre (pleine echelle normalisee)
        private const float MiniHeight = 0.8f;              // ~80 cm au garrot, elegant
        /// <summary>
        /// Only ClearAll reads this flag; when it is set, ClearAll shows the game HUD again.
        /// </summary>
        private static bool hudHidden;                      // le HUD est-il masque par nous ?
        private static bool loggedHud;

        // Le modele de robe du monstre (source du mini-monstre)
        private static GameObject robeSource;
        internal static Quaternion robeRot = Quaternion.identity;

        internal static bool Active => Lobby.IsWaitingRoom && Lobby.InLobby;

        internal static void LateUpdate(CreatureManager m)
        {
            // Tear down as soon as the mod is off or the player leaves the waiting room, but only
            // if something is left to undo.
            if ((Plugin.Broken || !Cfg.Actif.Value || !Active)
                && (skins.Count > 0 || hudHidden)) ClearAll();
            if (!(!Plugin.Broken && Cfg.Actif.Value && Active)) return;

            HideHud();

            var gd = GameDirector.instance;
            if (!gd) return;

            var seen = new HashSet<PlayerAvatar>();
            // The floor on dt keeps the speed division below from dividing by zero on a
            // zero-length frame.
            float dt = Mathf.Max(Time.deltaTime, 0.0001f);
            foreach (var p in gd.PlayerList)
            {
                if (!p || !p.playerAvatarVisuals) continue;
                seen.Add(p);
                if (!skins.TryGetValue(p, out var s))
                {
                    s = new Skin { P = p, Actor = Net.ActorOf(p), LastPos = p.transform.position };
                    skins[p] = s;
                }
                if (s.Actor <= 0) s.Actor = Net.ActorOf(p);

                bool downed = p.isDisabled;
                bool self = p.isLocal;
                // Mini en salle d'attente : seulement le volontaire.
                bool mini = !downed && s.Actor > 0 && s.Actor == Lobby.Volunteer;
                // Runs every frame, so the game cannot re-enable the robot renderers.
                HideRobot(s);

                // Vitesse horizontale lissee
                var pos = p.transform.position;
                var dp = pos - s.LastPos;
                dp.y = 0f;
                // Frame-rate-independent smoothing, capped at 8 m/s. At 60 fps the blend factor is
                // 1-exp(-1/6), about 0.15 per frame.
                s.Speed = Mathf.Lerp(s.Speed, Mathf.Min(dp.magnitude / dt, 8f), 1f - Mathf.Exp(-dt * 10f));
                s.LastPos = pos;

                float yaw = p.playerAvatarVisuals.transform.eulerAngles.y;
                var feet = FeetOf(p);

                // Vague de decor a chaque bascule humain <-> monstre
                if (mini != s.WasMini)
                {
                    s.WasMini = mini;
                    s.PoofAt = Time.time;
                    Fluff.Burst(feet + Vector3.up * MiniHeight, mini
                        ? new Color(0.5f, 0.1f, 0.12f) : new Color(0.9f, 0.85f, 0.8f));
                }

                if (mini)
                {
                    // MINI-MONSTRE : le modele de robe du vrai monstre, rien de plus.
                    if (!s.Mini) BuildMini(s);
                    // The doll is only deactivated, so it can be reused when the player stops
                    // being the volunteer.
                    if (s.Doll != null && s.Doll.Root) s.Doll.Root.SetActive(false);
                    if (s.Mini)
                    {
                        if (!s.Mini.activeSelf) s.Mini.SetActive(true);
                        // The pop factor scales the lift as well as the size, so the feet stay on
                        // the floor during the pop.
                        float sk = PopScale(s);
                        s.Mini.transform.SetPositionAndRotation(
                            feet + Vector3.up * s.MiniLift * sk, Quaternion.Euler(0f, yaw, 0f) * s.MiniRot);
                        s.Mini.transform.localScale = s.MiniScale * sk;
                        // En marche, il bat la mesure du pas (mouvement des jambes)
                        if (s.MiniAnim)
                            s.MiniAnim.speed = 0.8f + Mathf.Min(s.Speed, 4f) * 0.35f;
                        // The local player gets no eye light, so it cannot light their own view.
                        // The Actor offset keeps the flickers of different players apart, and
                        // intensity ranges from 0.65 to 1.15.
                        if (s.MiniEye) { s.MiniEye.enabled = !self; s.MiniEye.intensity = 0.9f + 0.25f * Mathf.Sin(Time.time * 3f + s.Actor); }
                        ShadowOnly(s.Mini, self);
                    }
                    else
                        ShowDoll(s, feet, yaw, dt, downed, true, self);   // modele introuvable : poupee sombre
                }
                else
                {
                    if (s.Mini && s.Mini.activeSelf) s.Mini.SetActive(false);
                    ShowDoll(s, feet, yaw, dt, downed, false, self);
                }
            }

            var gone = new List<PlayerAvatar>();
            foreach (var kv in skins)
                if (!seen.Contains(kv.Key)) gone.Add(kv.Key);
            foreach (var p in gone) { Restore(skins[p]); skins.Remove(p); }
        }

        // Echelle qui "pop" a chaque bascule (0.35 s)
        private static float PopScale(Skin s)
        {
            // A negative PoofAt means no switch has happened yet, so the scale stays at full size.
            if (s.PoofAt < 0f) return 1f;
            float t = (Time.time - s.PoofAt) / 0.35f;
            if (t >= 1f) return 1f;
            // Grows from 0.2 to 1 over 0.35 s with a bump in the middle. At t = 0.5 the scale is
            // 0.6 + 0.15 = 0.75.
            return Mathf.Lerp(0.2f, 1f, t) + Mathf.Sin(t * Mathf.PI) * 0.15f;
        }

        // Le sol sous le joueur
        private static Vector3 FeetOf(PlayerAvatar p)
        {
            var pos = p.transform.position;
            // The ray starts 0.6 m above the avatar and reaches 2.5 m down, so it finds floor up
            // to 1.9 m below. If it misses, the avatar position is kept.
            if (Physics.Raycast(pos + Vector3.up * 0.6f, Vector3.down, out RaycastHit h, 2.5f,
                    LayerMask.GetMask("Default"), QueryTriggerInteraction.Ignore))
                pos.y = h.point.y;
            return pos;
        }

        // --- Masquage du HUD du jeu ---------------------------------------
        private static void HideHud()
        {
            // Called every frame so the HUD stays hidden even if the game shows it again. Errors
            // are ignored so the doll update still runs.
            try
            {
                SemiFunc.UIHideHealth(); SemiFunc.UIHideEnergy(); SemiFunc.UIHideOvercharge();
                SemiFunc.UIHideInventory(); SemiFunc.UIHideAim(); SemiFunc.UIHideTumble();
                SemiFunc.UIHideHaul(); SemiFunc.UIHideGoal(); SemiFunc.UIHideCurrency();
                SemiFunc.UIHideValuableDiscover();
            }
            catch { }
            hudHidden = true;
            // Logged once per visit; ClearAll resets the flag.
            if (!loggedHud)
            {
                loggedHud = true;
                Plugin.Log.LogInfo("Creature : [Salle d'attente] HUD du jeu masque, joueurs en poupees");
            }
        }

        // Le joueur local ne voit que l'ombre de son propre modele
        private static void ShadowOnly(GameObject go, bool self)
        {
            if (!go) return;
            // ShadowsOnly keeps the local player's own model out of their camera while it still
            // casts a shadow.
            var want = self ? UnityEngine.Rendering.ShadowCastingMode.ShadowsOnly
                            : UnityEngine.Rendering.ShadowCastingMode.On;
            foreach (var r in go.GetComponentsInChildren<Renderer>(true))
                if (r.shadowCastingMode != want) r.shadowCastingMode = want;
        }

        // ------------------------------------------------------------------
        // Poupee du hub (et repli sombre si le modele de robe n'est pas trouve)
        // ------------------------------------------------------------------
        // dark=true : poupee sombre aux yeux rouges (voir Darken)
        private static void ShowDoll(Skin s, Vector3 feet, float yaw, float dt, bool hidden,
                                     bool dark, bool self)
        {
            // A doll is dark exactly when its Dress red is below 0.1, the value Darken sets. A
            // change of mode, or a destroyed root, rebuilds the doll.
            if (s.Doll == null || !s.Doll.Root || (s.Doll.Dress.r < 0.1f) != dark)
            {
                s.Doll?.Destroy();
                // The seed is stable per actor, so a player keeps the same look across rebuilds.
                // For example, actor 3 gives 400.
                int seed = s.Actor > 0 ? s.Actor * 131 + 7 : s.P.GetInstanceID();
                s.Doll = DollVisual.Build(seed, 1, DollHeight);
                if (dark) Darken(s.Doll);
                // Shadows are reset to On here; ShadowOnly then switches them for the owner.
                foreach (var r in s.Doll.Root.GetComponentsInChildren<Renderer>(true))
                    r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
            }
            var go = s.Doll.Root;
            // A downed player's doll is hidden rather than destroyed.
            if (go.activeSelf == hidden) go.SetActive(!hidden);
            ShadowOnly(go, self);          // le proprietaire voit son ombre, pas son corps
            if (hidden) return;

            var t = go.transform;
            var want = Vector3.one * DollHeight * PopScale(s);
            t.localScale = want;
            var rot = Quaternion.Euler(0f, yaw, 0f);
            float k = 1f - Mathf.Exp(-dt * 18f);
            // Beyond 2 m (squared 4), such as after a teleport, the doll snaps into place.
            // Otherwise it eases in: at 60 fps k = 1-exp(-0.3), about 0.26 per frame.
            if ((t.position - feet).sqrMagnitude > 4f)
                t.SetPositionAndRotation(feet, rot);
            else
                t.SetPositionAndRotation(Vector3.Lerp(t.position, feet, k),
                                         Quaternion.Slerp(t.rotation, rot, k));

            // Pose : assis, marche ou debout
            var pose = new DollVisual.Pose();
            // Offsets of 0 to 31 × 0.41 s keep the idle motions of different players out of step.
            float time = Time.time + (s.Actor & 31) * 0.41f;
            if (s.P.isCrouching || s.P.isCrawling)
            {
                pose.Sit = 0.7f;
                pose.Lean = 25f;
                pose.LegLX = -55f;
                pose.LegRX = -55f;
                pose.HeadPitch = -10f;
                if (s.Speed > 0.15f)
                {
                    s.Phase += s.Speed * 2.2f * dt;
                    pose.LegLX += Mathf.Sin(s.Phase) * 20f;
                    pose.LegRX -= Mathf.Sin(s.Phase) * 20f;
                }
            }
            else if (s.Speed > 0.15f)
            {
                // Foulee dont la cadence suit la vitesse reelle (0.495 m/s)
                s.Phase += (s.Speed / 0.495f) * 1.9f * dt;
                // Above 3.2 m/s the stride widens from 30° to 50°.
                bool run = s.Speed > 3.2f;
                float stride = run ? 50f : 30f;
                float sw = Mathf.Sin(s.Phase);
                pose.LegLX = sw * stride;
                pose.LegRX = -sw * stride;
                // The absolute cosine gives two bobs per stride cycle, one per step.
                pose.Bob = Mathf.Abs(Mathf.Cos(s.Phase)) * (run ? 0.05f : 0.025f);
                pose.Lean = run ? 14f : 4f;
                pose.HeadRoll = sw * 8f;
                // Bras ballants en contre-phase
                pose.ArmLX = -sw * stride * 0.8f;
                pose.ArmRX = sw * stride * 0.8f;
                pose.ArmLZ = 8f;
                pose.ArmRZ = -8f;
            }
            else
            {
                // Station debout decontractee : air curieux qui regarde autour,
                // bras qui pendent, leger balancement
                pose.HeadRoll = 18f + Mathf.Sin(time * 0.6f) * 6f;
                pose.HeadYaw = Mathf.Sin(time * 0.4f) * 15f;
                pose.ArmLZ = 10f + Mathf.Sin(time * 1.3f) * 3f;
                pose.ArmRZ = -10f - Mathf.Sin(time * 1.3f + 1f) * 3f;
                pose.Twist = Mathf.Sin(time * 0.8f) * 6f;
                pose.Breath = 0.02f * Mathf.Sin(time * 1.6f);
            }
            s.Doll.Apply(pose, dt);
        }

        // ------------------------------------------------------------------
        // Poupee sombre : tons assombris + yeux rouges
        // ------------------------------------------------------------------
        private static void Darken(DollVisual d)
        {
            foreach (var r in d.Root.GetComponentsInChildren<Renderer>(true))
            {
                // The materials property returns per-renderer copies, so other dolls keep their
                // colours. The edited array has to be assigned back, as the next lines do.
                var mats = r.materials;
                for (int i = 0; i < mats.Length; i++)
                    if (mats[i]) mats[i].color = Color.Lerp(mats[i].color, new Color(0.06f, 0.03f, 0.04f), 0.8f);
                r.materials = mats;
            }
            // This Dress value is the marker ShowDoll uses to tell a dark doll from a normal one.
            d.Dress = new Color(0.05f, 0.02f, 0.02f);
            // De vrais yeux rouges : une lumiere a hauteur de la tete
            var eyes = new GameObject("YeuxRouges");
            eyes.transform.SetParent(d.Root.transform, false);
            eyes.transform.localPosition = new Vector3(0f, 0.85f, 0.2f);
            var li = eyes.AddComponent<Light>();
            li.type = LightType.Point;
            li.color = new Color(1f, 0.15f, 0.1f);
            li.range = 1.6f;
            li.intensity = 1.2f;
            li.shadows = LightShadows.None;
        }

        // ------------------------------------------------------------------
        // MINI-MONSTRE : le modele du vrai monstre (EnemyRobe > Animator),
        // echelle / lumiere / yeux ajustes pour le hub.
        // ------------------------------------------------------------------
        // La source : le prefab du monstre n'est pas charge dans le hub,
        // donc on le va chercher UNE fois dans les prefabs du EnemyDirector.
        internal static GameObject RobeVisualSource()
        {
            // Cached after the first hit. robeSource is a child of a prefab and is never placed in
            // the scene itself.
            if (robeSource) return robeSource;
            var ed = EnemyDirector.instance;
            if (!ed) return null;
            var lists = new[] { ed.enemiesDifficulty1, ed.enemiesDifficulty2, ed.enemiesDifficulty3 };
            foreach (var l in lists)
            {
                if (l == null) continue;
                foreach (var era in l)
                {
                    if (!era || era.spawnObjects == null) continue;
                    foreach (var pr in era.spawnObjects)
                    {
                        if (pr == null) continue;
                        // A prefab that throws is skipped and the search goes on.
                        try
                        {
                            var prefab = pr.Prefab;
                            var er = prefab ? prefab.GetComponentInChildren<EnemyRobe>(true) : null;
                            if (!er || !er.robeAnim) continue;
                            robeSource = er.robeAnim.animator
                                ? er.robeAnim.animator.gameObject
                                : er.robeAnim.gameObject;
                            if (robeSource)
                            {
                                // Rotation of the animated model relative to its EnemyRobe; it is
                                // reapplied as MiniRot on top of the player's yaw.
                                robeRot = Quaternion.Inverse(er.transform.rotation) * robeSource.transform.rotation;
                                return robeSource;
                            }
                        }
                        catch { }
                    }
                }
            }
            return null;
        }

        private static void BuildMini(Skin s)
        {
            if (s.Mini) return;
            var src = RobeVisualSource();
            if (!src) return;
            try
            {
                var holder = new GameObject("MiniHolder");
                // Instantiating under an inactive parent keeps the copy's scripts from running
                // Awake or OnEnable before they are removed.
                holder.SetActive(false);
                var mini = UnityEngine.Object.Instantiate(src, holder.transform);

                // Nettoyage iteratif : on repasse plusieurs fois jusqu'a ce
                // que tout soit vide.
                for (int pass = 0; pass < 4; pass++)
                {
                    foreach (var jo in mini.GetComponentsInChildren<Joint>(true))
                        UnityEngine.Object.DestroyImmediate(jo);            // plus de joints
                    foreach (var mb in mini.GetComponentsInChildren<MonoBehaviour>(true))
                        if (mb) UnityEngine.Object.DestroyImmediate(mb);    // plus d'EnemyRobe/RobeBounce
                    foreach (var c in mini.GetComponentsInChildren<Collider>(true))
                        UnityEngine.Object.DestroyImmediate(c);             // plus de colliders
                    foreach (var rb in mini.GetComponentsInChildren<Rigidbody>(true))
                        UnityEngine.Object.DestroyImmediate(rb);
                    foreach (var au in mini.GetComponentsInChildren<AudioSource>(true))
                        UnityEngine.Object.DestroyImmediate(au);            // pas de sons d'enemy
                    foreach (var li in mini.GetComponentsInChildren<Light>(true))
                        UnityEngine.Object.DestroyImmediate(li);            // pas de lumieres du prefab
                    foreach (var ps in mini.GetComponentsInChildren<ParticleSystemRenderer>(true))
                        UnityEngine.Object.DestroyImmediate(ps);            // pas de fumee d'enemy
                    foreach (var ps in mini.GetComponentsInChildren<ParticleSystem>(true))
                        UnityEngine.Object.DestroyImmediate(ps);
                }

                // L'Animator du modele (il porte le controleur)
                var anim = mini.GetComponent<Animator>() ?? mini.GetComponentInChildren<Animator>(true);
                if (anim)
                {
                    // With the scripts gone, animation events would have no receiver.
                    anim.fireEvents = false;
                    anim.applyRootMotion = false;
                    anim.cullingMode = AnimatorCullingMode.AlwaysAnimate;   // meme hors cadre
                }

                // Couches neutres + rendu garanti
                int def = LayerMask.NameToLayer("Default");
                foreach (var t in mini.GetComponentsInChildren<Transform>(true))
                    t.gameObject.layer = def;
                foreach (var r in mini.GetComponentsInChildren<Renderer>(true))
                {
                    r.enabled = true;
                    r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
                    // Keeps skinned bounds following the animation, so the mesh is not culled
                    // while it moves.
                    if (r is SkinnedMeshRenderer smr) smr.updateWhenOffscreen = true;
                }

                // Libere du conteneur, parente libre, echelle du prefab
                mini.transform.SetParent(null, false);
                mini.name = "CreatureSalleMiniMonstre#" + s.Actor;
                UnityEngine.Object.Destroy(holder);
                Vector3 baseScale = src.transform.lossyScale;
                // The model sits at the origin here, so the bounds measured next are relative to
                // its pivot.
                mini.transform.SetPositionAndRotation(Vector3.zero, Quaternion.identity);
                mini.transform.localScale = baseScale;
                mini.SetActive(true);

                // Bounds englobant tous les renderers actifs : c'est lui
                // qu'il faut normaliser.
                bool anyR = false;
                Bounds rb2 = default;
                // Only active renderers count toward the height.
                foreach (var r in mini.GetComponentsInChildren<Renderer>(false))
                {
                    if (!r.enabled) continue;
                    if (!anyR) { rb2 = r.bounds; anyR = true; }
                    else rb2.Encapsulate(r.bounds);
                }
                float rawH = anyR ? rb2.size.y : 2.2f;
                // With no renderer, or a height outside 0.3 to 8 m, the height is taken as 2.2 m.
                if (rawH < 0.3f || rawH > 8f) rawH = 2.2f;      // garde-fou
                // For example, a 2.2 m model gives k = 0.8 / 2.2, about 0.36.
                float k = Mathf.Clamp(MiniHeight / rawH, 0.05f, 3f);
                s.MiniScale = baseScale * k;
                // On remonte le modele pour poser le bas du bounds sur le sol.
                s.MiniLift = anyR ? -rb2.min.y * k : 0f;
                s.MiniRot = robeRot;
                mini.transform.localScale = baseScale * k;

                // Yeux rouges
                var eye = new GameObject("Yeux");
                eye.transform.SetParent(mini.transform, false);
                eye.transform.localPosition = Vector3.up * (rawH * MiniHeight);
                s.MiniEye = eye.AddComponent<Light>();
                s.MiniEye.type = LightType.Point;
                s.MiniEye.range = 2.4f;
                // Intensity is not set here; LateUpdate sets it every frame.
                s.MiniEye.shadows = LightShadows.None;
                s.MiniEye.color = new Color(1f, 0.25f, 0.12f);

                s.Mini = mini;
                s.MiniAnim = anim;
                Plugin.Log.LogInfo($"Creature : [Salle d'attente] joueur {s.Actor} -> mini-monstre " +
                                   $"(Robe {rawH:0.00} m -> {MiniHeight:0.00} m)");
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Creature : [Salle d'attente] mini-monstre impossible : " + ex.Message);
            }
        }

        // Le robot du joueur disparait, remplace par sa poupee du hub
        private static void HideRobot(Skin s)
        {
            // Only renderers that were enabled on the first frame are recorded, and Restore
            // re-enables exactly those.
            if (s.Off.Count == 0)
            {
                foreach (var r in s.P.playerAvatarVisuals.GetComponentsInChildren<Renderer>(true))
                    if (r && r.enabled) { r.enabled = false; s.Off.Add(r); }
            }
            foreach (var r in s.Off)
                if (r && r.enabled) r.enabled = false;
        }

        private static void Restore(Skin s)
        {
            foreach (var r in s.Off) if (r) r.enabled = true;
            s.Off.Clear();
            s.Doll?.Destroy();
            s.Doll = null;
            // Destroyed rather than hidden, so the next visit builds a fresh copy.
            if (s.Mini) UnityEngine.Object.Destroy(s.Mini);
            s.Mini = null;
        }

        internal static void ClearAll()
        {
            foreach (var kv in skins) Restore(kv.Value);
            skins.Clear();
            // Lets the HUD message be logged again on the next visit.
            loggedHud = false;
            if (hudHidden)
            {
                hudHidden = false;
                if (HUD.instance && HUD.instance.hidden) HUD.instance.Show();
            }
        }
    }
}
