/*
 * Runs the local player's after-death soul and draws other players' souls. Each frame, Update
 * picks Free, Puppet or Captive from Puppets and the creature manager, and calls Enter when the
 * mode changes. It then reads mouse look and either moves the soul with its own capsule physics
 * and aim-and-hold possession, or forwards input to the possessed Veilleur. The soul's state is
 * broadcast about every 0.12 s. OnState stores peers' broadcasts, which TryPos and LateUpdate read
 * and prune. DriveCamera places the spectate camera from the shared static state, and Exit or
 * Reset restore the far clip plane and the light culling target.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;

namespace NorteRix
{
    // Ame d'un Invite mort : elle se promene librement, peut habiter un Veilleur libre apres
    // 1.1 s de visee maintenue (controle + voit par ses yeux), ou etre captive du monstre.
    internal static class Souls
    {
        /// <summary>
        /// Mode values travel over the network as floats in element 0 and are compared back as ints
        /// in LateUpdate, so reordering them changes what peers read.
        /// </summary>
        internal enum Mode { None, Free, Puppet, Captive }
        /// <summary>
        /// Only Enter and Exit write Current; None means soul handling is off.
        /// </summary>
        internal static Mode Current { get; private set; }
        internal static bool LocalFree { get { return Current == Mode.Free; } }
        internal static bool Active { get { return Current != Mode.None; } }
        /// <summary>
        /// Set by FreeUpdate to the best-scoring unowned Veilleur in view; Update, PuppetUpdate and
        /// Exit clear it outside Free mode.
        /// </summary>
        internal static Puppets.P Target;     // Veilleur du viseur (libre)
        internal static bool DebugKeepRound;          // F7 : garde le round actif meme si tous sont morts
        /// <summary>
        /// -1 means not captured yet; DriveCamera captures the engine far clip once and Exit
        /// restores it.
        /// </summary>
        private static float prevFar = -1f;
        /// <summary>
        /// Time.time of the last possession request, or -1 when nothing is awaiting an answer.
        /// </summary>
        private static float pendingT = -1f;
        /// <summary>
        /// feet is the bottom of the soul capsule; vel persists across frames to give inertia and
        /// gravity.
        /// </summary>
        private static Vector3 feet, vel;
        private static float yaw, pitch;
        /// <summary>
        /// Countdown timers for the state broadcast and for puppet input sends.
        /// </summary>
        private static float sendT, inputT;
        internal const float HoldTime = 1.1f;     // visee maintenue avant de pouvoir habiter
        /// <summary>
        /// Seconds of continuous aim on the puppet whose Key is in holdKey; holdKey is 0 when
        /// nothing is held.
        /// </summary>
        private static float possessHold;
        private static int holdKey;
        private static int pendingKey;
        /// <summary>
        /// Written by every DriveCamera call; Enter copies it into glidePos/glideRot so the
        /// Veilleur view blends from the soul's last view.
        /// </summary>
        private static Vector3 lastCamPos;        // derniere camera (pour fondre a l'arrivee puppet)
        private static Quaternion lastCamRot = Quaternion.identity;
        private static Vector3 glidePos;
        private static Quaternion glideRot = Quaternion.identity;
        /// <summary>
        /// -9 puts the elapsed time far past the 0.75 s window, so DriveCamera runs no glide.
        /// </summary>
        private static float glideStart = -9f;
        internal static float DebugHold = -1f;    // F11 : test visuel de l'anneau de visee
        /// <summary>
        /// keepWas holds the previous DebugKeepRound so the dead-check flag is cleared only once
        /// when F7 is switched off; started marks the first Enter since Exit.
        /// </summary>
        private static bool grounded, started, keepWas;
        /// <summary>
        /// Persistent object moved to the camera position and used as the light culling target
        /// while the soul drives the camera.
        /// </summary>
        private static Transform anchor;
        private static Material soulMat;
        private static MaterialPropertyBlock mpb;

        internal static bool Pending { get { return pendingT >= 0f; } }
        // temps depuis l'entree dans le Veilleur
        internal static float SinceEnterPuppet { get { return Time.time - glideStart; } }

        /// <summary>
        /// Capsule size in metres used by Move. Eye is also the mouse-look multiplier in Look,
        /// Height the sprint multiplier, and Skin the gap kept from walls.
        /// </summary>
        private const float Radius = 0.28f;
        private const float Height = 1.6f;
        private const float Eye = 1.5f;
        private const float Skin = 0.03f;

        /// <summary>
        /// Keyed by actor number; TryPos ignores entries older than 2 s and LateUpdate removes
        /// those older than 3 s.
        /// </summary>
        private static readonly Dictionary<int, Other> others = new Dictionary<int, Other>();
        private sealed class Other { public Vector3 Pos; public float Yaw; public int Mode; public float T; }
        // anneau de visee : progression 0..1 (debug sinon)
        internal static float HoldK { get { return DebugHold >= 0f ? DebugHold : Mathf.Clamp01(possessHold / HoldTime); } }
        // F11 (dev) : tourne la vue de l'ame libre vers un point du monde (sans toucher le clavier).
        internal static void DebugLookAt(Vector3 p)
        {
            // Direction from the soul's eye point, not from its feet.
            Vector3 d = p - (feet + Vector3.up * Eye);
            // A point at the eye gives no direction, so the view is left unchanged.
            if (d.sqrMagnitude < 0.0001f) return;
            // Yaw from the horizontal components, e.g. d = (1, 0, 1) gives 45 degrees.
            yaw = Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg;
            // Negated because a positive x rotation looks down in Unity: d = (0, 1, 1) gives -45,
            // looking up.
            pitch = -Mathf.Atan2(d.y, new Vector2(d.x, d.z).magnitude) * Mathf.Rad2Deg;
        }

        /// <summary>
        /// The local Free soul answers from feet directly; any other actor needs a broadcast heard
        /// within the last 2 s.
        /// </summary>
        internal static bool TryPos(int actor, out Vector3 pos)
        {
            pos = default(Vector3);
            if (actor == Net.LocalActor && Current == Mode.Free) { pos = feet; return true; }
            Other o; if (others.TryGetValue(actor, out o) && Time.time - o.T < 2f) { pos = o.Pos; return true; }
            return false;
        }
        /// <summary>
        /// Expects [mode, x, y, z, yaw], the layout Update sends; shorter arrays are dropped and
        /// extra elements ignored.
        /// </summary>
        internal static void OnState(int sender, float[] a)
        {
            if (a == null || a.Length < 5) return;
            Other o; if (!others.TryGetValue(sender, out o)) { o = new Other(); others[sender] = o; }
            o.Mode = (int)a[0]; o.Pos = new Vector3(a[1], a[2], a[3]); o.Yaw = a[4]; o.T = Time.time;
        }

        // --- transitions ----------------------------------------------------------------
        private static bool Dead(CreatureManager m)
        {
            // Soul mode needs puppets enabled, an active manager, a local player who is not the
            // creature, a disabled avatar and a spectate camera out of its Normal state.
            var pa = PlayerAvatar.instance; var sc = SpectateCamera.instance;
            return Puppets.Enabled && m.Active && !m.IsLocalCreature && pa && pa.isDisabled && sc && sc.currentState != SpectateCamera.State.Normal;
        }
        internal static void Update(CreatureManager m)
        {
            // F7 (dev) : le round ne se termine pas quand tous les joueurs sont morts
            if (DebugKeepRound && RunManager.instance) RunManager.instance.allPlayersDeadCheckDisabled = true;
            else if (keepWas && RunManager.instance) RunManager.instance.allPlayersDeadCheckDisabled = false;
            keepWas = DebugKeepRound;
            // Leaving any of these conditions ends soul mode once through Exit.
            if (!Dead(m)) { if (Current != Mode.None) Exit(); return; }
            float dt = Time.deltaTime;
            var mine = Puppets.Mine;
            // Priority: Captive while captivity time remains and a Monster exists, then Puppet if
            // the owned Veilleur has a live visual root, else Free.
            Mode want = Puppets.CaptiveLeft(Net.LocalActor) > 0f && m.Monster ? Mode.Captive
                      : mine != null && mine.Vis != null && mine.Vis.Root ? Mode.Puppet : Mode.Free;
            // Enter runs only on a change, including the first dead frame coming from None.
            if (want != Current) Enter(m, want, mine);
            // Blocked input still lets physics run, so a moving soul falls and slides to a stop
            // rather than freezing.
            bool blocked = (ChatManager.instance && ChatManager.instance.chatActive)
                        || DebugMenu.Open || TutoPlayer.Playing || (MenuManager.instance && MenuManager.instance.currentMenuPage);
            // In Captive mode the view follows the monster, so the mouse is not read.
            if (!blocked && Current != Mode.Captive) Look();
            if (Current == Mode.Free) FreeUpdate(m, dt, blocked);
            else if (Current == Mode.Puppet) PuppetUpdate(m, mine, dt, blocked);
            else Target = null;
            sendT -= dt;
            if (sendT <= 0f)
            {
                sendT = 0.12f;   // ~8 Hz : etat de l'ame envoye aux autres
                // In Puppet mode peers receive the Veilleur's feet, while yaw is always the soul's
                // look yaw.
                Vector3 fp = Current == Mode.Puppet && mine != null ? mine.Feet : feet;
                Net.Send(191, new[] { (float)Current, fp.x, fp.y, fp.z, yaw }, -1, false);
            }
        }

        /// <summary>
        /// Applies the side effects of a mode change: placement of the soul, saved look angles,
        /// glide setup and messages.
        /// </summary>
        private static void Enter(CreatureManager m, Mode want, Puppets.P mine)
        {
            Mode prev = Current; Current = want;
            var pa = PlayerAvatar.instance;
            if (!started)
            {
                // premiere entree : part du corps mort, visee = direction du joueur
                started = true;
                var head = pa ? pa.playerDeathHead : null;
                // Start point falls back to the main camera, then to the world origin.
                feet = head ? head.transform.position : (Camera.main ? Camera.main.transform.position : Vector3.zero);
                // Snap then puts the start point on the navmesh and the floor.
                Snap();
                if (Camera.main) { yaw = Camera.main.transform.eulerAngles.y; pitch = 0f; }
                // Created once and reused across later deaths, since it survives scene loads.
                if (!anchor) { var ga = new GameObject("CreatureAme"); Object.DontDestroyOnLoad(ga); anchor = ga.transform; }
                Hud.Message("Tu es une AME : promene-toi, et habite un VEILLEUR (aura orange) pour aider les vivants", 6f);
                Plugin.Log.LogInfo("Creature : [Ame] je deviens une ame");
                TutoPlayer.AutoStartDead();
            }
            if (want == Mode.Free && prev == Mode.Puppet && mine == null)
            {   // Veilleur detruit : l'ame repart pres de la ou elle le controlait
                // Puts the soul a little below and behind the last Veilleur view, then Snap
                // grounds it.
                if (Camera.main) feet = Camera.main.transform.position - Vector3.up * 0.55f - Camera.main.transform.forward * 0.4f;
                Snap();
            }
            if (want == Mode.Free && prev == Mode.Captive)
            {   // recrachee : l'ame repart de la tete du corps
                var head = pa ? pa.playerDeathHead : null;
                if (head) { feet = head.transform.position; Snap(); }
                Hud.Message("Ton ame est recrachee... Attends avant de reprendre un Veilleur", 4f);
            }
            if (want == Mode.Puppet && mine != null)
            {   // entree dans le Veilleur : depuis l'ame, yaw/pitch conserves + transition 0.75 s
                // From Captive or a first entry the view takes the Veilleur's yaw; from Free the
                // soul's aim is kept so the view does not jump.
                if (prev != Mode.Free) { yaw = mine.Yaw; pitch = 0f; }
                // The glide only runs when coming from Free; other entries set -9 so DriveCamera
                // cuts straight in.
                glidePos = lastCamPos; glideRot = lastCamRot; glideStart = prev == Mode.Free ? Time.time : -9f;
                if (prev == Mode.Free) { Hud.Message("Tu habites ce Veilleur... jusqu'a ce que la creature le detruise", 4f); Sfx3D.Play(PuppetModel.Chime, mine.Feet + Vector3.up * 0.6f, 0.8f, 10f); }
            }
            // Every transition cancels the hold and any pending request, so nothing stale carries
            // into the new mode.
            possessHold = 0f; holdKey = 0; pendingT = -1f;
            ForceVoiceRefresh();
        }
        private static void Exit()
        {
            // started = false makes the next death redo the first-entry placement and messages.
            Current = Mode.None; started = false; Target = null; vel = Vector3.zero; possessHold = 0f; pendingT = -1f;
            // The far clip is restored only if DriveCamera captured it.
            var sc = SpectateCamera.instance; if (sc && sc.MainCamera && prevFar > 0f) sc.MainCamera.farClipPlane = prevFar;
            prevFar = -1f;
            // Light culling goes back to the avatar only when it is alive again; otherwise it
            // stays on the anchor.
            if (PlayerAvatar.instance && !PlayerAvatar.instance.isDisabled)
                SemiFunc.LightManagerSetCullTargetTransform(PlayerAvatar.instance.transform);
        }

        // --- vue SANS AUTO-AIM : CameraAim.Instance.overrideAimStop fige la vue ---
        private static void Look()
        {
            var ca = CameraAim.Instance;
            // Without CameraAim the mouse delta is used unscaled.
            float spd = ca ? ca.AimSpeedGet() : 1f;
            float mx = SemiFunc.InputMouseX() * spd, my = SemiFunc.InputMouseY() * spd;
            if (GameplayManager.instance && GameplayManager.instance.aimInvertVertical) my = -my;
            if (ca && ca.overrideAimStop) { mx = 0f; my = 0f; }   // vue figee par le jeu
            // Delta is scaled by aim speed and by Eye (1.5), and yaw wraps into [0, 360): 359 + 2
            // gives 1.
            yaw = Mathf.Repeat(yaw + mx * Eye, 360f);
            // Clamped to ±85 degrees so the view never flips over the vertical; subtracting makes
            // mouse-up look up.
            pitch = Mathf.Clamp(pitch - my * Eye, -85f, 85f);
        }

        // --- mouvement ame ------------------------------------------------------------------
        private static void FreeUpdate(CreatureManager m, float dt, bool blocked)
        {
            float ix = 0f, iy = 0f; bool dash = false, jump = false;
            if (!blocked)
            {   // touches d'origine
                ix = SemiFunc.InputMovementX(); iy = SemiFunc.InputMovementY();
                dash = SemiFunc.InputHold(InputKey.Sprint);  // LeftControl = Sprint
                jump = SemiFunc.InputDown(InputKey.Jump);    // Space = Jump
            }
            // Only yaw turns the input, so looking down does not slow walking.
            Vector3 wish = Quaternion.Euler(0f, yaw, 0f) * new Vector3(ix, 0f, iy);
            // Diagonal input (1, 1) has length 1.41 and is cut to 1; analog input below 1 keeps
            // its size.
            if (wish.sqrMagnitude > 1f) wish.Normalize();
            // Sprint multiplies the configured speed by Height, 1.6.
            float speed = Cfg.AmeVitesse.V * (dash ? Height : 1f);  // vitesse jouable (config)
            Vector3 horiz = new Vector3(vel.x, 0f, vel.z);
            // Acceleration is 30 m/s² on the ground and 8 in the air: reaching 4 m/s from rest
            // takes about 0.13 s grounded and 0.5 s airborne.
            horiz = Vector3.MoveTowards(horiz, wish * speed, dt * (grounded ? 30f : 8f));  // INERTIE (pas d'instop)
            vel = new Vector3(horiz.x, vel.y, horiz.z);
            // A 4.2 m/s jump against 14 m/s² gravity peaks about 0.63 m up.
            if (grounded && jump) vel.y = 4.2f;
            // Gravity applies every frame, even on the ground; Move zeroes vel.y on landing.
            vel.y -= 14f * dt;
            Move(vel * dt);
            // A soul below -60 m is sent back to its death head, or the origin, with velocity
            // cleared.
            if (feet.y < -60f) { var head = PlayerAvatar.instance ? PlayerAvatar.instance.playerDeathHead : null; feet = head ? head.transform.position : Vector3.zero; vel = Vector3.zero; Snap(); }

            // cible du viseur (Veilleurs non habites, dans ma vue)
            var prev = Target; Target = null;
            Vector3 eye = feet + Vector3.up * Eye;  // a la hauteur de vue : voir aussi les Veilleurs au sol
            Vector3 fwd = Quaternion.Euler(pitch, yaw, 0f) * Vector3.forward;
            // Reach is the configured call range plus eye height; best starts high so the first
            // candidate always wins.
            float maxD = Cfg.VeilleurPorteeAppel.V + Eye, best = 1e9f;
            int mask = LayerMask.GetMask("Default");
            foreach (var p in Puppets.List)
            {
                // Owned, held, or visual-less Veilleurs cannot be targeted.
                if (p.Owner != 0 || p.Held || p.Vis == null || !p.Vis.Root) continue;
                // Aims at a point 0.35 m above the Veilleur's feet.
                Vector3 t = p.Feet + Vector3.up * 0.35f;
                float d = Vector3.Distance(eye, t);
                if (d > maxD) continue;
                float ang = Vector3.Angle(fwd, t - eye);
                // Hysteresis: the current target keeps a 50 degree cone while new ones need 35,
                // and both gain 25 degrees within 1.2 m.
                float thr = p == prev ? 50f : 35f; if (d < 1.2f) thr += 25f;   // anti-tremblement pres
                if (ang > thr) continue;
                // A hit counts as blocking only if it lies more than 0.4 m before the aim point;
                // nearer hits are tolerated.
                if (Physics.Linecast(eye, t, out RaycastHit th, mask, QueryTriggerInteraction.Ignore) && th.distance < d - 0.4f) continue;
                // Score is angle plus 6 per metre, minus 12 for the current target: 10° at 3 m
                // scores 28, 20° at 1 m scores 26, so the nearer one wins.
                float score = ang + d * 6f - (p == prev ? 12f : 0f);
                if (score < best) { best = score; Target = p; }
            }
            // anneau de visee / possession
            bool canHold = Puppets.CooldownLeft(Net.LocalActor) <= 0f && !Pending;
            bool aim = !blocked && Input.GetMouseButton(0);
            if (Target == null || !canHold || !aim || (holdKey != 0 && holdKey != Target.Key))
            {
                // A full 1.1 s hold drains in about 0.37 s.
                possessHold = Mathf.Max(0f, possessHold - dt * 3f);       // retente : decroit vite, pas a zero
                if (!aim || Target == null) holdKey = 0;                   // il faut RE-viser
            }
            if (Target != null && canHold && aim)
            {
                // When the aim moves to another Veilleur, this reset overrides the decay applied
                // just above.
                if (holdKey != Target.Key) { holdKey = Target.Key; possessHold = 0f; }   // nouveau viseur : 1.1 s neuves
                possessHold += dt;
                // On reaching 1.1 s the ring stays full, and Pending turns canHold off until the
                // answer or the timeout.
                if (possessHold >= HoldTime)
                {
                    possessHold = HoldTime; pendingKey = Target.Key; pendingT = Time.time;
                    Puppets.RequestPossess(Target.Key);
                    Plugin.Log.LogInfo("Creature : [Ame] demande a habiter le Veilleur " + Target.Key);
                }
            }
            // A successful answer goes through Enter, which clears pendingT; with no answer after
            // 2.5 s the hold is reset.
            if (Pending && Time.time - pendingT > 2.5f)     // refus / deja pris
            { pendingT = -1f; possessHold = 0f; holdKey = 0; Hud.Message("Ce Veilleur ne repond pas... essaie un autre", 2.5f); }
        }

        /// <summary>
        /// Moves horizontally first with up to three slide steps, then vertically on its own,
        /// against the Default layer.
        /// </summary>
        private static void Move(Vector3 delta)
        {
            int mask = LayerMask.GetMask("Default");
            Vector3 h = new Vector3(delta.x, 0f, delta.z);
            for (int it = 0; it < 3 && h.sqrMagnitude > 1e-8f; it++)
            {
                // The capsule bottom sits 0.33 m above the feet, so obstacles lower than that pass
                // under it and the vertical pass lands on top of them.
                Vector3 c0 = feet + Vector3.up * (Radius + 0.33f), c1 = feet + Vector3.up * (Height - Radius);
                float len = h.magnitude; Vector3 dir = h / len;
                if (Physics.CapsuleCast(c0, c1, Radius, dir, out RaycastHit hit, len + Skin, mask))
                {
                    // Stops Skin short of the hit so the next cast does not start inside the wall.
                    float travel = Mathf.Max(0f, hit.distance - Skin);
                    feet += dir * travel;
                    Vector3 rest = h - dir * travel, n = new Vector3(hit.normal.x, 0f, hit.normal.z).normalized;
                    // The rest of the motion is projected onto the wall's horizontal plane: rest
                    // (1, 0, 0) against n (-0.71, 0, 0.71) leaves (0.5, 0, 0.5).
                    h = rest - n * Vector3.Dot(rest, n);
                }
                else { feet += h; h = Vector3.zero; }
            }
            // grounded is recomputed on every call and stays false unless ground is found below
            // this frame.
            float dy = delta.y; grounded = false;
            Vector3 sc = feet + Vector3.up * (Radius + 0.33f);
            if (dy <= 0f)
            {
                // Probes down by the lower sphere's height plus the fall distance; only normals
                // with y above 0.45 count as floor.
                if (Physics.SphereCast(sc, Radius - 0.02f, Vector3.down, out RaycastHit hit, (Radius + 0.33f) - dy, mask) && hit.normal.y > 0.45f)
                {
                    // Floor height is the sphere centre minus the hit distance minus the cast
                    // radius.
                    float surf = sc.y - hit.distance - (Radius - 0.02f);
                    // Snaps onto the floor when this frame's fall reaches within 0.02 m of it;
                    // otherwise the soul keeps falling.
                    if (feet.y + dy <= surf + 0.02f) { feet.y = surf; vel.y = 0f; grounded = true; }
                    else feet.y += dy;
                }
                else feet.y += dy;
            }
            else
            {
                // A ceiling above the head stops upward speed without moving the soul this frame.
                if (Physics.SphereCast(feet + Vector3.up * (Height - Radius), Radius - 0.02f, Vector3.up, out RaycastHit hit, dy + 0.05f, mask)) vel.y = 0f;
                else feet.y += dy;
            }
        }
        /// <summary>
        /// Moves feet to the navmesh within 3 m, then down to any surface within 3 m below a point
        /// 1 m above, and clears velocity.
        /// </summary>
        private static void Snap()
        {
            int mask = LayerMask.GetMask("Default");
            if (NavMesh.SamplePosition(feet, out NavMeshHit nh, 3f, NavMesh.AllAreas)) feet = nh.position;
            if (Physics.Raycast(feet + Vector3.up * 1f, Vector3.down, out RaycastHit hit, 3f, mask, QueryTriggerInteraction.Ignore)) feet = hit.point;
            vel = Vector3.zero;
        }

        // --- mouvement dans le Veilleur (controle) -----------------------------------------
        private static void PuppetUpdate(CreatureManager m, Puppets.P mine, float dt, bool blocked)
        {
            // Target is only used while Free, so it is cleared here.
            Target = null;
            float ix = 0f, iy = 0f;
            if (!blocked)
            {
                ix = SemiFunc.InputMovementX(); iy = SemiFunc.InputMovementY();
                // A lure needs the local cooldown to be nearly zero, and the cooldown restarts
                // from config as soon as it is requested.
                if (Input.GetMouseButtonDown(0) && mine.LureLeft <= 0.05f) { Puppets.RequestLure(); mine.LureLeft = Cfg.VeilleurRechargeLeurre.V; }
                // Right click asks for the opposite of the current eyes state.
                if (Input.GetMouseButtonDown(1)) Puppets.RequestEyes(!mine.Eyes);
            }
            mine.LureLeft = Mathf.Max(0f, mine.LureLeft - dt);
            Vector3 wish = Quaternion.Euler(0f, yaw, 0f) * new Vector3(ix, 0f, iy);
            if (wish.sqrMagnitude > 1f) wish.Normalize();
            inputT -= dt;
            // Input goes to the Veilleur every 0.066 s, about 15 times a second.
            if (inputT <= 0f) { inputT = 0.066f; Puppets.SendInput(wish, yaw, pitch); }
            // The soul's feet follow the Veilleur, so a later return to Free starts from its
            // place.
            feet = mine.Feet;
        }

        // --- camera (appele en LateUpdate depuis CreatureManager) --------------------------
        internal static bool DriveCamera(SpectateCamera sc)
        {
            // false tells the caller the soul is not driving the camera this frame.
            if (Current == Mode.None || !sc || !sc.MainCamera) return false;
            var m = CreatureManager.I; if (!m) return false;
            try
            {
                // on coupe le HUD normal
                SemiFunc.UIHideHealth(); SemiFunc.UIHideOvercharge(); SemiFunc.UIHideEnergy();
                SemiFunc.UIHideInventory(); SemiFunc.UIHideAim();
                if (MissionUI.instance) MissionUI.instance.Hide();
                Camera cam = sc.MainCamera;
                // Captured once per soul session, preferring the spectate camera's stored previous
                // far clip when above 1.
                if (prevFar < 0f) prevFar = sc.previousFarClipPlane > 1f ? sc.previousFarClipPlane : cam.farClipPlane;
                Vector3 camPos; Quaternion camRot; float far = prevFar, near = 0.05f;
                if (Current == Mode.Captive && m.Monster)
                {
                    // en cage : vue depuis les yeux du monstre
                    Transform vis = m.Monster.robeAnim && m.Monster.robeAnim.visionTransform ? m.Monster.robeAnim.visionTransform : m.Monster.transform;
                    camPos = vis.position + m.Monster.transform.forward * 0.15f;
                    // The captive view looks along the monster's heading, tilted a fixed 12
                    // degrees down.
                    camRot = Quaternion.Euler(12f, m.Monster.transform.eulerAngles.y, 0f);
                }
                else if (Current == Mode.Puppet && Puppets.Mine != null && Puppets.Mine.Vis != null && Puppets.Mine.Vis.Root)
                {
                    var vis = Puppets.Mine.Vis;
                    camRot = Quaternion.Euler(pitch, yaw, 0f);
                    // Camera sits 3 cm ahead of the Veilleur's eye centre.
                    camPos = vis.EyeCenter + camRot * Vector3.forward * 0.03f;
                    near = 0.02f;       // plan proche reduit dans le Veilleur
                }
                else
                {   // ame libre
                    camPos = feet + Vector3.up * Eye;
                    camRot = Quaternion.Euler(pitch, yaw, 0f);
                    far = Mathf.Min(prevFar, Mathf.Max(6f, Cfg.AmeVue.V));   // jamais < 6 m, jamais au-dela du moteur
                }
                // With glideStart at -9 this is far above 1, so no glide runs.
                float et = (Time.time - glideStart) / 0.75f;  // transition douce a l'entree
                if (Current == Mode.Puppet && et >= 0f && et < 1f)
                {
                    // Smoothstep easing: et 0.25 gives 0.156 and et 0.5 gives 0.5.
                    float k = et * et * (3f - 2f * et);
                    camPos = Vector3.Lerp(glidePos, camPos, k); camRot = Quaternion.Slerp(glideRot, camRot, k);
                    near = 0.02f;
                }
                // Saved so the next Enter into a Veilleur can glide from here.
                lastCamPos = camPos; lastCamRot = camRot;
                sc.transform.SetPositionAndRotation(camPos, camRot);
                // The child camera is zeroed so the rig transform alone sets the view.
                cam.transform.localPosition = Vector3.zero; cam.transform.localRotation = Quaternion.identity;
                cam.farClipPlane = far; cam.nearClipPlane = near;
                if (CameraZoom.Instance) cam.fieldOfView = CameraZoom.Instance.playerZoomDefault;
                if (sc.TopCamera) sc.TopCamera.fieldOfView = cam.fieldOfView;
                // Fog starts at the near plane.
                RenderSettings.fogStartDistance = near;
                if (AudioManager.instance && AudioManager.instance.AudioListener)
                    AudioManager.instance.AudioListener.TargetPositionTransform = cam.transform;
                if (anchor) { anchor.position = camPos; SemiFunc.LightManagerSetCullTargetTransform(anchor); }
                // Re-applied every frame so the player's own aim stays off while the soul drives
                // the view.
                if (CameraAim.Instance) CameraAim.Instance.OverridePlayerAimDisable(true);
                sc.RoomVolumeLogic();
                SemiFunc.PlayerCameraVisibilityRefresh();
                return true;
            }
            catch (System.Exception e) { Plugin.Log.LogWarning("Creature : [Ame] camera (" + e.Message + ")"); return false; }
        }

        private static void ForceVoiceRefresh() { }

        // ----- voix : les ames s'entendent ; sinon seuls les Veilleurs habites proches sont audibles
        internal static void ApplyVoices(CreatureManager m)
        {
            if (!m.Active || !Puppets.Enabled || !GameDirector.instance) return;
            var pa = PlayerAvatar.instance;
            // True when the local player is a dead non-creature, who hears all free souls.
            bool souls = pa && pa.isDisabled && !m.IsLocalCreature;
            Vector3 from = Camera.main ? Camera.main.transform.position : Vector3.zero;
            if (m.IsLocalCreature && m.MonsterPresent) from = m.Monster.transform.position + Vector3.up * Height;
            foreach (var pl in GameDirector.instance.PlayerList)
            {
                // Only other dead players with a voice chat component are considered.
                if (!pl || pl == pa || !pl.isDisabled || !pl.voiceChat) continue;
                // The creature player's voice and unknown actors are never handled here.
                int actor = Net.ActorOf(pl); if (actor <= 0 || actor == m.CreatureActor) continue;
                bool mute;
                // Captives are muted for everyone.
                if (Puppets.CaptiveLeft(actor) > 0f) mute = true;   // en cage : muet
                else if (souls) mute = false;
                else
                {
                    var po = Puppets.OwnedBy(actor);
                    // For others, a dead player is heard only through an owned Veilleur within the
                    // configured voice range.
                    mute = po == null || po.Vis == null || Vector3.Distance(from, po.Feet) > Cfg.VeilleurVoixPortee.V;
                }
                // Muting is re-applied on every call while the rule holds.
                if (mute) pl.voiceChat.OverrideMute(0.25f);
            }
            // A soul inside a Veilleur is heard by all.
            if (souls && Current == Mode.Puppet && pa.voiceChat) pa.voiceChat.VoiceTargetsAll(0.5f);
        }

        internal static void LateUpdate(CreatureManager m)
        {
            // Keys are copied first because entries cannot be removed while enumerating the
            // dictionary.
            var dead = new List<int>(others.Keys);
            for (int i = 0; i < dead.Count; i++) if (Time.time - others[dead[i]].T > 3f) others.Remove(dead[i]);
            ApplyVoices(m);
            if (Current == Mode.None) return;
            var cam = Camera.main; if (!cam) return;
            // Built once with alpha-additive blending, back-face culling and no depth write, drawn
            // after the transparent queue.
            if (!soulMat)
            {
                var sh = Shader.Find("Hidden/Internal-Colored"); if (!sh) return;
                soulMat = new Material(sh) { hideFlags = HideFlags.HideAndDontSave };
                soulMat.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
                soulMat.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.One);
                soulMat.SetInt("_Cull", (int)UnityEngine.Rendering.CullMode.Back);
                soulMat.SetInt("_ZWrite", 0); soulMat.SetInt("_ZTest", (int)UnityEngine.Rendering.CompareFunction.LessEqual);
                soulMat.renderQueue = 3200;
            }
            if (mpb == null) mpb = new MaterialPropertyBlock();
            foreach (var kv in others)
            {
                // Only peers in Free mode are drawn here; the local player and Veilleur occupants
                // are skipped.
                var o = kv.Value; if (kv.Key == Net.LocalActor || o.Mode != (int)Mode.Free) continue; // Veilleurs : PuppetModel
                // Alpha pulses between 0.22 and 0.38, with the phase offset by actor number so
                // souls do not pulse together.
                float pulse = 0.3f + 0.08f * Mathf.Sin(Time.time * 2f + kv.Key);
                // silhouette bleue translucide suivant l'ame
                mpb.SetColor("_Color", new Color(0.55f, 0.82f, 1f, pulse));
                // Bobs between 0.02 and 0.10 m above the reported feet.
                var fm = Matrix4x4.TRS(o.Pos + Vector3.up * (0.06f + 0.04f * Mathf.Sin(Time.time * 1.7f + kv.Key)),
                                       Quaternion.Euler(0f, o.Yaw, 0f), Vector3.one);
                // Falls back to a wisp when no body figure can be drawn for that actor.
                if (!BodyRebuild.DrawFigure(kv.Key, fm, soulMat, mpb, cam))
                    PuppetModel.DrawWisp(cam, o.Pos + Vector3.up * 1.2f, 0.35f, new Color(0.55f, 0.82f, 1f, pulse));
                // About 15% of frames spawn a rising mote somewhere between 0.2 m and Height.
                if (Random.value < 0.15f) PuppetModel.Mote(o.Pos + Vector3.up * Random.Range(0.2f, Height), Vector3.up * 0.25f, Skin, 1f, PuppetModel.Spirit);
            }
        }

        // l'ame libre ne voit la Creature que de pres
        internal static bool HideCreature(Vector3 monsterPos)
        {
            // Only a Free soul hides the creature, and only beyond the configured view distance
            // from the camera.
            if (Current != Mode.Free) return false;
            var cam = Camera.main;
            return cam && Vector3.Distance(cam.transform.position, monsterPos) > Cfg.AmeVueCreature.V;
        }

        /// <summary>
        /// Leaves soul mode if active and forgets every peer soul.
        /// </summary>
        internal static void Reset()
        {
            if (Current != Mode.None) Exit();
            others.Clear();
        }
    }
}
