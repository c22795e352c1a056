using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

// "Tout petit": while the creature hunt runs, a player can shrink into a small
// mouse. Being small drains energy, the camera and the collision rig follow the
// scale, the camera near plane is lowered, and the other players learn the
// state over the network and scale the body they see.
namespace NorteRix
{
    internal static class Small
    {
        internal static bool LocalWant;   // shrink requested this frame
        private static bool exhausted;    // energy pool empty: no shrink until the button is released

        private static bool sentState;
        private static float sendTimer;
        // lowest point of the local collision colliders: the camera is anchored to it
        private static float feetY;
        private static bool logged;
        internal static bool BlockCrouch;
        // latched toggle: a tap shrinks, a second tap grows back
        private static bool toggleLatch;
        internal static bool DebugInfinite;
        internal static bool ForceTiny;
        internal const float DollScale = 0.35f; // scale of the waiting-phase doll form
        private static bool waitingWas;     // last frame was in the doll form (reset on exit)
        private static float orbMsgT;       // anti-spam for the carried-object messages
        internal static bool Resting;       // remaining still: energy regen
        private static float restStill;     // seconds still (local player only)
        private static bool wasStuck;
        // camera whose near plane was lowered (see NearClip)
        private static Camera nearCam;

        // current scale of the local player
        internal static float LocalScale = 1f;

        // the flashlight of a shrunken remote player is scaled by the same ratio
        // as its body
        private static void LampScale(PlayerAvatar p, float cur)
        {
            var fc = p.flashlightController;
            // Only remote players that are shown smaller than full size.
            if (!fc || p == PlayerAvatar.instance || cur >= 0.999f) return;
            fc.transform.localScale *= cur;
            if (fc.meshShadows) fc.meshShadows.transform.localScale *= cur;
        }

        internal static bool Enabled => Cfg.PetitActif != null && Cfg.PetitActif.B;
        internal static bool ReplacesCrouch => Enabled && Cfg.PetitRemplaceAccroupi != null && Cfg.PetitRemplaceAccroupi.B;
        internal static bool IsSmall(int actor)
        {
            // The local player still counts as small while growing back, until half size.
            if (actor == Net.LocalActor) return LocalWant || LocalScale < 0.5f;
            return remote.TryGetValue(actor, out var v) && v;
        }

        // small players, or crouching ones when the small form does not replace
        // the crouch, move quietly
        internal static bool QuietMover(int actor, bool nativeCrouch) =>
            IsSmall(actor) || (!ReplacesCrouch && nativeCrouch);
        /// <summary>
        /// The configured size is kept between 0.03 and 0.95.
        /// </summary>
        private static float Size => Mathf.Clamp(Cfg.PetitTaille, 0.03f, 0.95f);
        private static float Speed => Mathf.Max(0.1f, Cfg.PetitVitesse);

        internal static void OnState(int actor, bool small)
        {
            // Ignored for the local player.
            if (actor == Net.LocalActor) return; // the local state comes from its own button
            remote[actor] = small;
        }

        internal static void Update(CreatureManager m)
        {
            float dt = Time.deltaTime;
            var pc = PlayerController.instance;
            var me = PlayerAvatar.instance;

            // waiting phase: every player becomes a doll
            if (WaitingDolls.Active && pc && me && !me.isDisabled)
            {
                waitingWas = true;
                LocalWant = false;
                BlockCrouch = false;
                // At least 1.5 per second, so from 1 to the doll scale takes about 0.43 s.
                LocalScale = Mathf.MoveTowards(LocalScale, DollScale, dt * Mathf.Max(Speed, 1.5f));
                UpdateFeet(pc);
                return;
            }
            // Leaving the doll form snaps straight back to full size, without easing.
            if (waitingWas) { waitingWas = false; LocalScale = 1f; }

            bool on = Enabled && m.Active && !m.IsLocalCreature && pc && me && !me.isDisabled;
            bool chat = ChatManager.instance && ChatManager.instance.chatActive;
            BlockCrouch = on && ReplacesCrouch;
            // The game's own crouch toggle is turned off while the crouch is swallowed, so it
            // cannot stay on unseen.
            if (BlockCrouch && pc.toggleCrouch) pc.toggleCrouch = false;

            // hold or toggle, following the game's toggle setting for the crouch key
            InputManager inputs = InputManager.instance;
            bool want = false;
            if (on && inputs && !chat && !DebugMenu.Open && !TutoPlayer.Playing)
            {
                bool toggled = false;
                // If reading the toggle setting throws, the key works as hold.
                try { toggled = inputs.InputToggleGet(InputKey.Crouch); } catch { }
                if (toggled)
                {
                    if (inputs.KeyDown(InputKey.Crouch, false)) toggleLatch = !toggleLatch;
                    want = toggleLatch;
                }
                else want = inputs.KeyHold(InputKey.Crouch, false);
            }
            else toggleLatch = false;
            // Releasing the key (or losing control) clears the exhausted latch, so the next press
            // can shrink again.
            if (!want) exhausted = false;

            // shrinking needs energy; once it runs out the key waits for a
            // release (exhausted latch)
            bool shrink = false;
            if (want && !exhausted)
            {
                float have = pc.EnergyCurrent;
                // Starting a shrink needs more than PetitEnergieMin, but staying small only needs
                // some energy left. With a minimum of 10 and 5 energy, you cannot shrink, yet a
                // shrink already under way goes on.
                shrink = LocalWant ? have > 0f : have > Cfg.PetitEnergieMin;
            }
            if (ForceTiny && on) { shrink = true; exhausted = false; }
            if (shrink && !ForceTiny && DrainEnergy(pc, dt) <= 0f)
            {
                // The toggle latch is cleared too; otherwise a toggled key would ask to shrink
                // again as soon as it is released and pressed.
                shrink = false; exhausted = true; toggleLatch = false;
                // No message while stuck, because the player stays small until there is room.
                if (!on || !NoRoomToStand()) Hud.Message("Plus d'energie : tu regrandis !", 2f);
            }
            bool stuck = false;
            // Growing back is held off while the stand-up space is blocked. This overrides
            // exhaustion, and the drain keeps energy pinned at zero.
            if (on && !shrink && (LocalWant || LocalScale < 0.999f))
            {
                if (NoRoomToStand())
                {
                    stuck = true;
                    shrink = true;
                    DrainEnergy(pc, dt); // keeps draining while you wait for the space
                }
            }
            if (stuck != wasStuck)
                Plugin.Log.LogInfo("Creature : [Petit] " + (stuck ? "pas la place de regrandir, on attend" : "place libre"));
            wasStuck = stuck;
            // Forget the last drained value so the next shrink is not capped by a stale one.
            if (!shrink) lastEnergy = -1f;
            if (shrink != LocalWant)
                Plugin.Log.LogInfo("Creature : [Petit] " + (shrink ? "retrecit" : "regrandit")
                    + string.Format(" (energie {0:0.0})", pc ? pc.EnergyCurrent : 0f));
            LocalWant = shrink;

            Rest(pc, me, dt, on && !shrink);
            float target = shrink ? Size : 1f;
            LocalScale = on ? Mathf.MoveTowards(LocalScale, target, dt * Speed) : 1f;

            if (on) DropOrb(me, shrink);
            UpdateFeet(pc);
            SendState(m, shrink, dt);
        }

        // height of the physical pieces (see the feetY doc above)
        private static void UpdateFeet(PlayerController pc)
        {
            var me = PlayerAvatar.instance;
            if (LocalScale < 0.999f && PlayerCollision.instance)
            {
                float low = float.MaxValue;
                foreach (var c in PlayerCollision.instance.GetComponentsInChildren<Collider>())
                    if (c && c.enabled && !c.isTrigger) low = Mathf.Min(low, c.bounds.min.y);
                // With no solid collider found, the controller's position serves as the feet.
                if (low < float.MaxValue) feetY = low;
                else if (pc) feetY = pc.transform.position.y;
                // The rig details are logged once, on the first small frame.
                if (!logged)
                {
                    logged = true;
                    var t = PlayerCollision.instance.transform;
                    Plugin.Log.LogInfo("Creature : [Petit] collision '" + t.name + "' pos " + t.position + " echelle " + t.localScale
                        + string.Format(", pieds {0:0.00}, ", feetY)
                        + "controleur " + pc.transform.position + ", decalage camera "
                        + (CameraPosition.instance ? CameraPosition.instance.playerOffset : new Vector3()) + ", "
                        + "plan proche " + (Camera.main ? Camera.main.nearClipPlane : -1f) + ", "
                        + "lampe sous le modele : " + (me && me.flashlightController && me.playerAvatarVisuals
                            && me.flashlightController.transform.IsChildOf(me.playerAvatarVisuals.transform)));
                }
            }
        }

        // tell the other players who's small
        private static void SendState(CreatureManager m, bool want, float dt)
        {
            sendTimer -= dt;
            // A change is always sent. While small, the state is also resent every 1.5 s; the
            // full-size state is sent only once, on the change.
            if (m.Active && (want != sentState || (want && sendTimer <= 0f)))
            {
                sentState = want;
                sendTimer = 1.5f; // periodic resend for the late joiners and to refresh
                Net.Send(191, want, -1, true);
            }
            // When the hunt ends, every remote state is dropped and the local state counts as
            // unsent.
            if (!m.Active) { sentState = false; remote.Clear(); }
        }

        private static float lastEnergy = -1f;
        private static readonly Dictionary<int, bool> remote = new Dictionary<int, bool>();

        // ---- carried objects dropped in the small form ----
        internal static bool NoGrab => Enabled && Cfg.PetitMainsVides != null && Cfg.PetitMainsVides.B;
        private static void DropOrb(PlayerAvatar me, bool want)
        {
            bool natural = NoGrab;
            // With empty hands off, objects are dropped only when PetitSansOrbes is on, and then
            // only orbs.
            if (!natural && (Cfg.PetitSansOrbes == null || !Cfg.PetitSansOrbes.B)) return;
            // drop the object once the form is on, and while it is still scaled down
            if (!want && LocalScale > 0.9f) return;
            var pg = me.physGrabber;
            var obj = pg && pg.grabbed ? pg.grabbedPhysGrabObject : null;
            if (!obj) return;
            // empty hands: any object goes; otherwise only orbs
            bool orb = Orbs.IsOrb(obj.name);
            if (!natural && !orb) return;
            // -1 is passed when the object has no PhotonView.
            try { pg.ReleaseObject(obj.photonView ? obj.photonView.ViewID : -1, 0.5f); }
            catch (Exception e) { Plugin.Log.LogWarning("Creature : [Petit] lacher l'objet impossible : " + e.Message); return; }
            // throttled message (the drop can fire on several frames)
            if (Time.time > orbMsgT)
            {
                orbMsgT = Time.time + 2.5f;
                Hud.Message(orb ? "Trop grosse pour une souris : impossible de porter une " + Dolls.Word(false)
                                : "Trop petite : une souris ne peut rien attraper", 2.5f);
                Plugin.Log.LogInfo("Creature : [Petit] objet lache en souris (" + obj.name + ")");
            }
        }

        // ---- resting (still at full size: energy regen) ----
        private static float restPrevE = -1f;
        private static void Rest(PlayerController pc, PlayerAvatar me, float dt, bool ok)
        {
            // Without a controller, resting stops and the gain baseline is reset.
            if (!pc) { Resting = false; restPrevE = -1f; return; }
            ok = ok && Cfg.ReposActif != null && Cfg.ReposActif.B && LocalScale >= 0.999f && !ForceTiny
                 && !pc.sprinting && !RatHoles.IsInside(Net.LocalActor) && !HoldingDoll(me);
            bool still = false;
            if (ok && pc.rb)
            {
                var v = pc.rb.linearVelocity; v.y = 0f;
                still = v.magnitude <= Cfg.PetitSeuilImmobile;
            }
            restStill = ok && still ? restStill + dt : 0f;
            float e = pc.EnergyCurrent, start = pc.EnergyStart;
            bool had = Resting;
            // Regen starts only after ReposDelai seconds of standing still, and only while energy
            // is below the starting value.
            Resting = ok && still && restStill >= Cfg.ReposDelai && e < start;
            if (Resting && restPrevE >= 0f)
            {
                // Gains of 10 or more in one frame are not treated as regen and get no boost. With
                // a gain of 0.5 and a multiplier of 3, another 1.0 is added.
                float gain = e - restPrevE; // what the game's regen rule added this frame
                if (gain > 0f && gain < 10f)
                {
                    // gain * (mult - 1) on top; clamp at start so it never overfills
                    e = Mathf.Min(start, e + gain * Mathf.Max(0f, Cfg.ReposMultiplicateur - 1f));
                    pc.EnergyCurrent = e;
                }
            }
            if (Resting != had) Plugin.Log.LogInfo("Creature : [Repos] " + (Resting ? "debut" : "fin") + string.Format(" (energie {0:0.0}/{1:0})", e, start));
            // Stored after the boost, so the next frame measures only what the game added.
            restPrevE = e;
        }
        private static bool HoldingDoll(PlayerAvatar me)
        {
            var pg = me ? me.physGrabber : null;
            var obj = pg && pg.grabbed ? pg.grabbedPhysGrabObject : null;
            return obj && Orbs.IsOrb(obj.name);
        }

        // drain while small; returns the energy left
        private static float DrainEnergy(PlayerController pc, float dt)
        {
            float e = pc.EnergyCurrent;
            if (LocalWant && lastEnergy >= 0f) e = Mathf.Min(e, lastEnergy); // never above last frame's value
            if (DebugInfinite) e = Mathf.Max(e, 1f);
            else if (IsMoving(pc))
                e = Mathf.Max(0f, e - Cfg.PetitConso * dt);
            pc.EnergyCurrent = e;
            lastEnergy = e;
            return e;
        }
        // with that option on, the drain only runs while moving
        private static bool IsMoving(PlayerController pc)
        {
            // With the option off, or with no rigidbody, energy drains whether moving or not.
            if (Cfg.PetitConsoEnBougeant == null || !Cfg.PetitConsoEnBougeant.B) return true;
            var rb = pc.rb;
            if (!rb) return true;
            var v = rb.linearVelocity; v.y = 0f;
            return v.magnitude > Cfg.PetitSeuilImmobile;
        }

        // the game's own answer to "is there room to stand up"
        internal static bool NoRoomToStand()
        {
            // With the option off, growing back is never blocked; a throwing check also counts as
            // free.
            if (Cfg.PetitAttendrePlace == null || !Cfg.PetitAttendrePlace.B) return false;
            var stand = PlayerCollisionStand.instance;
            if (!stand || !stand.Collider) return false;
            try { return stand.CheckBlocked(); } catch { return false; }
        }

        // ---- tiny-mode camera near plane ----
        private static float nearOriginal = -1f;
        private static void NearClip()
        {
            var cam = Camera.main;
            // the camera object changed (level change): put the value back on the
            // one we lowered
            if (nearCam && nearCam != cam && nearOriginal > 0f)
            {
                nearCam.nearClipPlane = nearOriginal;
                nearOriginal = -1f;
                nearCam = null;
            }
            if (!cam) return;
            if (LocalScale < 0.999f)
            {
                // The original is captured once, on the first small frame; later frames would read
                // the already lowered value.
                if (nearOriginal < 0f)
                {
                    // Example: an original of 0.1 at scale 0.2 gives 0.02. At scale 0.03 it gives
                    // 0.003, which is raised to 0.005. The Min keeps it from ever going above the
                    // original.
                    nearOriginal = cam.nearClipPlane;
                    nearCam = cam;
                }
                // the near plane follows the scale, never below 5 mm
                cam.nearClipPlane = Mathf.Min(nearOriginal, Mathf.Max(0.005f, nearOriginal * LocalScale));
            }
            else if (nearOriginal > 0f && nearCam)
            {
                nearCam.nearClipPlane = nearOriginal;
                nearOriginal = -1f;
                nearCam = null;
            }
        }

        // ---- visuals: LateUpdate so the animation is done ----
        private static readonly Dictionary<PlayerAvatar, float> shown = new Dictionary<PlayerAvatar, float>();
        private static readonly Dictionary<PlayerAvatar, Vector3> baseScale = new Dictionary<PlayerAvatar, Vector3>();
        private static readonly List<PlayerAvatar> tmp = new List<PlayerAvatar>();

        internal static void LateUpdate(CreatureManager m)
        {
            // the near plane follows the local scale
            NearClip();

            var gd = GameDirector.instance;
            if (!gd) return;
            float step = Time.deltaTime;
            foreach (var p in gd.PlayerList)
            {
                if (!p || !p.playerAvatarVisuals) continue;
                int actor = Net.ActorOf(p);
                float cur;
                if (p == PlayerAvatar.instance) cur = LocalScale;
                else if (WaitingDolls.Active) cur = p.isDisabled ? 1f : DollScale;
                else cur = (m.Active && Enabled && !p.isDisabled && remote.TryGetValue(actor, out var s) && s) ? Size : 1f;
                // A player with no entry reads 0 and starts from full size.
                shown.TryGetValue(p, out var prevC);
                if (prevC <= 0f) prevC = 1f;
                bool hunt = m.Active && m.CreatureActor > 0 && actor == m.CreatureActor;
                // The local player already eases through LocalScale; remote players ease here at
                // the same speed.
                cur = p == PlayerAvatar.instance ? cur : Mathf.MoveTowards(prevC, cur, step * Speed);
                shown[p] = cur;
                // the effects compare the previous shown scale with the new one
                if (!hunt)
                {
                    Sparkles.Step(m, p, p.transform.position, prevC, cur, p == PlayerAvatar.instance, step);
                    if (m.Active) Squeak.Step(p.transform, prevC, cur);
                }
                LampScale(p, cur);
                if (p != PlayerAvatar.instance && (!m.Active || m.CreatureActor <= 0 || actor != m.CreatureActor))
                    MouseSkin.StepPlayer(p, WaitingDolls.Active ? 1f : cur, Size);

                var t = p.playerAvatarVisuals.transform;
                if (cur < 0.999f)
                {
                    // The full-size scale is captured once and every frame multiplies from it, so
                    // the shrink does not compound; it is restored and forgotten at full size.
                    if (!baseScale.ContainsKey(p)) baseScale[p] = t.localScale;
                    t.localScale = baseScale[p] * cur;
                }
                else if (baseScale.TryGetValue(p, out var bs)) { t.localScale = bs; baseScale.Remove(p); }
            }
            // prune players that disconnected (destroyed objects)
            tmp.Clear();
            // Destroyed players test false, so their entries are removed here.
            foreach (var kv in shown) if (!kv.Key) tmp.Add(kv.Key);
            foreach (var k in tmp) { shown.Remove(k); baseScale.Remove(k); }
            Sparkles.Cleanup();
        }

        // the camera follows the feet: its height above them is scaled
        internal static void AdjustCamera(Transform camT)
        {
            if (LocalScale >= 0.999f || !camT) return;
            float h = camT.position.y - feetY;
            // No change when the camera is at or under the feet, or more than 4 above them.
            if (h <= 0f || h > 4f) return;
            // Example: with the camera 1.6 above the feet at scale 0.35, it moves down 1.04 and
            // ends 0.56 above the feet.
            camT.position += Vector3.up * (h * (LocalScale - 1f));
        }

        // the collision rig is scaled with the player
        internal static void AdjustCollision(Transform colT)
        {
            if (LocalScale >= 0.999f || !colT) return;
            colT.localScale = colT.localScale * LocalScale;
        }
    }
}
