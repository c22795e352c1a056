/*
 * Runs the shadow knives on the ground and the toy chests that lock dolls away, plus the local
 * side of doll possession. The host fills the shared Knives and Chests lists in HostPlace and
 * broadcasts them from HostTick through HostSync. Clients rebuild those lists from the KState case
 * of OnEvent. OnEvent is the single entry point for the sub-codes carried in element 0 of an event
 * payload. On every peer, LateUpdate builds and animates local knife views, chest views and
 * armed-doll props, then advances possession, bleed trails and prompts, and DrawHud paints the
 * overlays. All state is static, and ClearAll resets it.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Rendering;
using Photon.Pun;
using Random = UnityEngine.Random;

namespace NorteRix {
    // Telsarix : couteaux de l'ombre au sol et coffres a jouets des poupees.
    // L'hote place couteaux et coffres et les synchronise vers les clients
    // (balise lente, plus rapide quand l'etat change) ; chaque client construit
    // et anime ses propres vues. Une poupee enfermee dans un coffre se libere
    // au bout de LockDuration (Telsarix_Coffre_Duree, defaut 70 s).
    internal static class Telsarix {
        /// <summary>
        /// Sub-codes sent in element 0 of the event 198 payload; OnEvent switches on them, partly
        /// with literal values that must stay equal to these constants.
        /// </summary>
        internal const int KState = 80;         // hote -> clients : couteaux + coffres
        internal const int KStab = 81;          // coup de couteau d'une poupee
        internal const int KSnd = 82;           // son localise
        internal const int KRelease = 83;       // hote -> joueur : lacher la poupee (0 coffre, 2 debat)
        internal const int KPoss = 84;          // entree / sortie de possession
        internal const int KSwing = 85;         // hote -> tous : swing de couteau de l'ombre
        internal const int KMouseKill = 86;     // hote -> tous : une souris eventree
        /// <summary>
        /// Sound ids passed to HostSnd and TelsarixSfx.Play. In the KSnd case, SndBurst and SndSlam
        /// also start the lid animation of the nearest chest view.
        /// </summary>
        internal const int SndCackle = 0;   // ricane a travers le coffre
        internal const int SndHum = 1;      // murmure a l'interieur du bois
        internal const int SndScrape = 2;   // griffe contre les planches
        internal const int SndSlam = 3;     // le couvercle se referme
        internal const int SndBurst = 4;    // le couvercle eclate
        internal const int SndClatter = 5;  // le couteau par terre
        internal const int SndSlip = 6;
        internal const int SndPick = 7;     // on ramasse un couteau
        internal const int SndHit = 8;      // un coup porte
        internal const int SndLaugh = 9;

        /// <summary>
        /// Full sleep length used to turn remaining sleep into a wake ratio in UpdateViews: with 5
        /// s left, wake = 1 - 5/20 = 0.75.
        /// </summary>
        internal const float Dormant = 20f; // duree du sommeil d'un couteau lache (s)

        /// <summary>
        /// Set by HostPlace and cleared by HostReset.
        /// </summary>
        internal static bool Placed;

        // Sync hote->clients.
        private static float syncT;
        /// <summary>
        /// Set whenever host state changes, so HostTick can send before the 3 s heartbeat runs out.
        /// </summary>
        private static bool hostDirty;
        /// <summary>
        /// Level id of the last accepted state message. On clients, LateUpdate empties the lists
        /// whenever it differs from the current level, and ClearAll sets it to null so nothing
        /// shows until a fresh state arrives.
        /// </summary>
        private static string recvLevel;
        /// <summary>
        /// Earliest time the "knife stuck in the floor" message may appear again (10 s throttle).
        /// </summary>
        private static float nextBlockedMsg;
        /// <summary>
        /// Earliest time the creature may get another chest hint.
        /// </summary>
        private static float nextCreatureHint;
        /// <summary>
        /// Seed for the slash layout in DrawHud; it is drawn once per hit, so the three slashes
        /// keep the same place on every frame of one flash.
        /// </summary>
        private static int hudSeed;
        private static Texture2D slashTex, flashTex;
        /// <summary>
        /// Throttle for LetCreatureThrough, which does its collider scan at most once per second.
        /// </summary>
        private static float throughAt;
        /// <summary>
        /// Procedural textures built on first use and cached by their getters.
        /// </summary>
        private static Texture2D haloTex, shadowRingTex, glowRingTex;
        private static Shader std, sprite;
        /// <summary>
        /// Materials created once by InitMats and shared by every chest and knife; wood doubles as
        /// the "already built" flag.
        /// </summary>
        private static Material wood, woodLid, iron, rust, handle, inner, steelShared, chalk;
        private static Mesh bladeMesh;
        private static Material wispMat;
        private static Texture2D puddleTex, wispTex;

        // Compteurs POSSEDEE locaux.
        internal static int LocalPossKey;              // poupee possedee localement (0 = aucune)
        private static float possCdEnd;                // fin du delai avant nouvelle possession
        private static float slowUntil;                // fin du ralenti apres un coup
        private static float knifeReadyAt;             // fin du delai de dispo du couteau (possedee)
        // Selection a l'oeil (cote Creature seulement).
        private static bool selOk;
        private static string selWhy;
        private static int selKey;
        // Couteau en main (vue de la possedee).
        private static GameObject viewKnife;
        /// <summary>
        /// Created lazily inside DrawPossess because GUI.skin is only usable during OnGUI.
        /// </summary>
        private static GUIStyle possStyle, possSmall;

        /// <summary>
        /// Requires the doll and gore systems as well as the Telsarix switch; a missing config
        /// entry counts as off.
        /// </summary>
        internal static bool Enabled => Dolls.Enabled && Gore.Enabled && Cfg.TelsarixActive != null && Cfg.TelsarixActive.B;
        /// <summary>
        /// Missing config gives 70 s; any configured value is raised to at least 10 s, so 5 becomes
        /// 10.
        /// </summary>
        internal static float LockDuration => Cfg.TelsarixCoffreDuree == null ? 70f : Mathf.Max(10f, Cfg.TelsarixCoffreDuree.V);

        /// <summary>
        /// Remaining knife delay for the local possessed doll, clamped so it never goes negative.
        /// </summary>
        internal static float PossKnifeCdLeft => Mathf.Max(0, knifeReadyAt - Time.time);

        // Hit = la poupee a touche : delai reglable (defaut 4 s, min 0,5 s).
        // Miss : nouveau coup apres un delai court (0,7 s).
        internal static void NoteKnife(int key, bool hit) {
            if (key == 0 || key != LocalPossKey) return;
            float d = hit ? Mathf.Max(0.5f, Cfg.PossDelaiCoup != null ? Cfg.PossDelaiCoup.V : 4f) : 0.7f;
            knifeReadyAt = Mathf.Max(knifeReadyAt, Time.time + d);
        }
        /// <summary>
        /// The setter only pushes the end time later, so overlapping hits keep the longest
        /// slowdown.
        /// </summary>
        internal static float SlowUntil {
            get => slowUntil;
            set => slowUntil = Mathf.Max(slowUntil, value);
        }
        internal static float PossCdLeft => Mathf.Max(0, possCdEnd - Time.time);
        // Halo = fonction de la distance (vu de loin il reste visible).
        private static float AuraH(float h, float dist) => Mathf.Max(h * 1.1f, dist * 0.03f);
        internal static int SelKey => selKey;
        /// <summary>
        /// Linear scan of the active frenzies; a doll stays "in frenzy" for the 1.6 s
        /// UpdatePossession keeps the entry.
        /// </summary>
        internal static bool InFrenzy(int key) {
            foreach (var f in frenzies) if (f.Key == key) return true;
            return false;
        }

        // === POSSESSION =========================================================
        internal static Dolls.Doll LocalDoll() {
            if (LocalPossKey == 0 || !CreatureManager.I || !CreatureManager.I.IsLocalCreature) return null;
            var d = Dolls.List.Find(x => x.Key == LocalPossKey);
            return d != null && d.Pgo ? d : null;
        }
        /// <summary>
        /// Transform that sounds follow, or null when the doll has no built visual yet.
        /// </summary>
        internal static Transform PossFollow(int key) {
            var d = Dolls.List.Find(x => x.Key == key);
            return d != null && d.Vis != null && d.Vis.Root ? d.Vis.Root.transform : null;
        }
        /// <summary>
        /// Drops all local possession state and destroys the vanishing knives with their owned
        /// puddle materials. The frenzies and selection candidates go too, so nothing keeps
        /// animating afterwards.
        /// </summary>
        internal static void PossClearLocal() {
            LocalPossKey = 0; possCdEnd = 0; selKey = 0;
            cands.Clear(); frenzies.Clear();
            foreach (var v in vanishing) { if (v.Go) UnityEngine.Object.Destroy(v.Go); if (v.Mat) UnityEngine.Object.Destroy(v.Mat); }
            vanishing.Clear();
            if (viewKnife) UnityEngine.Object.Destroy(viewKnife); viewKnife = null;
        }

        /// <summary>
        /// Payload: a[1] doll key, a[2] 1 for entry and anything else for exit, a[3] cooldown in
        /// seconds, a[4] position, a[5] exit reason. The Possessed and Armed flags change on every
        /// peer. LocalPossKey and the cooldown change only for the local creature player.
        /// </summary>
        private static void PossOnEvent(CreatureManager m, object[] a) {
            int key = (int)a[1], aa = (int)a[2];
            float penalty = (float)a[3];
            Vector3 at = (Vector3)a[4];
            int why = (int)a[5];
            var d = Dolls.List.Find(x => x.Key == key);
            // On entry, selKey is cleared so the selection prompt stops at once, before the next
            // UpdateSelection.
            if (aa == 1) {   // entree
                if (d != null) { d.Possessed = true; d.Armed = true; }
                TelsarixSfx.PossessIn(at, m.IsLocalCreature);
                if (m.IsLocalCreature) {
                    LocalPossKey = key;
                    selKey = 0;
                    Hud.Message("Tu es DANS LA POUPEE. Clic gauche : couteau. MAJ : courir. Clic droit : retourner dans ta Robe.",
                        5f);
                }
                return;
            }
            // sortie
            if (d != null) { d.Possessed = false; d.Armed = false; }
            // Cleared for any peer whose key matches, so a stale key cannot outlive the exit.
            if (LocalPossKey == key) LocalPossKey = 0;
            if (m.IsLocalCreature) {
                possCdEnd = Time.time + penalty;
                // Reason codes pick the message. Code 4 gives null, so the exit is silent; unknown
                // codes fall back to the plain return text.
                string msg = why == 6 ? "Ils t'ont NOYEE dans l'eau benite ! Ton ame est rejetee dans ta Robe."
                           : why == 3 ? "Ta poupee est perdue. Tu retournes dans ta Robe."
                           : why == 2 ? "ENFERMEE dans un coffre ! Tu es chassee de la poupee."
                           : why == 1 ? "Ils t'ont ARRACHE ton couteau ! Tu retournes dans ta Robe."
                           : why == 5 ? "La salle de l'extracteur te chasse de la poupee."
                           : why == 4 ? null
                           : "Tu retournes dans ta Robe.";
                // The countdown is rounded up, so a 2.3 s penalty reads as 3 s. Penalties under
                // one second show the bare message.
                if (msg != null) Hud.Message(penalty >= 1f
                    ? $"{msg} (possession dans {Mathf.CeilToInt(penalty)} s)" : msg, 4f);
            }
            // Le couteau reste au sol et se dissout, sauf coffre.
            if (why != 2 && at != Vector3.zero) SpawnVanishKnife(at);
        }

        /// <summary>
        /// Payload: a[1] doll key, a[2] victim id, a[3] position. A positive victim is looked up as
        /// a player avatar; a negative one ends after the sound. Every peer starts a 1.6 s stabbing
        /// frenzy at the spot, and the local possessor's knife delay is counted as a hit.
        /// </summary>
        private static void MouseKillOnEvent(CreatureManager m, object[] a) {
            int key = (int)a[1], victim = (int)a[2];
            Vector3 at = (Vector3)a[3];
            PlayerAvatar av = victim > 0 ? Net.AvatarOf(victim) : null;
            frenzies.Add(new Frenzy { Key = key, Victim = victim, At = at, T0 = Time.time, Next = Time.time });
            NoteKnife(key, true);
            if (av == null && victim < 0 && m.IsLocalCreature) Hud.Message("Tu as EVENTRE une souris !", 3.5f);
            TelsarixSfx.MouseDeath(at);
            if (victim < 0) return;
            // The local victim gets a camera shake and the red slash flash, which DrawHud shows
            // for 2.4 s from hudStabAt.
            if (victim == Net.LocalActor && !m.IsLocalCreature) {
                try { GameDirector.instance?.CameraImpact.Shake(9f, 0.4f); } catch { }
                hudStabAt = Time.time; hudSeed = Random.Range(0, 9999);
                Hud.Message("La poupee t'a EVENTRE. Une souris ne fait pas le poids...", 4f);
                return;
            }
            if (m.IsLocalCreature)
                Hud.Message("Tu as EVENTRE la souris" + (av ? " de " + av.playerName : "") + " !", 3.5f);
        }

        /// <summary>
        /// Per-frame possession upkeep called from LateUpdate after the views. Both lists are
        /// walked backwards so RemoveAt does not skip entries.
        /// </summary>
        private static void UpdatePossession(CreatureManager m, float dt) {
            float now = Time.time;
            if (LocalPossKey != 0 && !m.IsLocalCreature) LocalPossKey = 0;
            // While a stab slowdown is active, the local non-creature player's speed is overridden
            // every frame with the configured factor, clamped to 0.1–1.
            if (now < slowUntil && !m.IsLocalCreature && PlayerController.instance && Cfg.PossRalenti != null)
                PlayerController.instance.OverrideSpeed(Mathf.Clamp(Cfg.PossRalenti.V, 0.1f, 1f), 0.2f, 0f);
            for (int i = frenzies.Count - 1; i >= 0; i--) {
                var f = frenzies[i];
                // A frenzy stabs every 0.2–0.3 s until 1.6 s have passed, then leaves one blood
                // splat on the ground below and is removed.
                if (now - f.T0 > 1.6f) {
                    if (Physics.Raycast(f.At + Vector3.up*0.3f, Vector3.down, out var gh, 2f,
                        LayerMask.GetMask("Default"), QueryTriggerInteraction.Ignore))
                        GoreArt.Splat(gh.point, gh.normal, 0.22f, false);
                    frenzies.RemoveAt(i);
                } else if (now >= f.Next) {
                    f.Next = now + Random.Range(0.2f, 0.3f);
                    // Writing stabAt drives the stab animation of the first-person knife through
                    // StabPhase.
                    stabAt[f.Key] = now;
                    TelsarixSfx.Stab(f.At);
                    GoreArt.Spray(f.At + Vector3.up*0.05f, Vector3.up + Random.insideUnitSphere*0.7f, 0.35f + 0.25f*Random.value);
                }
            }
            for (int i = vanishing.Count - 1; i >= 0; i--) {
                var v = vanishing[i];
                float dtv = now - v.T0;
                // A vanishing knife lies still for 2.5 s, then sinks 4 cm, shrinks and fades over
                // 2 s, and is destroyed at 4.5 s or as soon as its object is gone.
                if (!v.Go || dtv > 4.5f) {
                    if (v.Go) UnityEngine.Object.Destroy(v.Go);
                    if (v.Mat) UnityEngine.Object.Destroy(v.Mat);
                    vanishing.RemoveAt(i);
                } else {
                    // Example at 3.5 s: s = 0.5, scale = lerp(1.6, 0.05, 0.25) ≈ 1.21, puddle
                    // alpha = 0.85 × 0.5 = 0.425.
                    float s = Mathf.Clamp01((dtv - 2.5f)/2f);
                    v.Go.transform.position = v.P - Vector3.up*(0.04f*s);
                    v.Go.transform.localScale = Vector3.one*Mathf.Lerp(1.6f, 0.05f, s*s);
                    if (v.Mat) v.Mat.color = new Color(0.05f, 0, 0, 0.85f*(1 - s));
                }
            }
            UpdateViewKnife(m, now);
            UpdateSelection(m);
        }

        // Couteau qui se dissout au sol a la sortie de possession.
        private static void SpawnVanishKnife(Vector3 at) {
            try {
                Vector3 p = at;
                if (Physics.Raycast(at + Vector3.up*0.2f, Vector3.down, out var h, 3f,
                    LayerMask.GetMask("Default"), QueryTriggerInteraction.Ignore))
                    p = h.point + Vector3.up*0.015f;
                var go = new GameObject("CreatureCouteauQuiSeDissout");
                go.transform.position = p;
                go.transform.rotation = Quaternion.Euler(0, Random.Range(0f, 360f), 0);
                var knife = KnifeModel(out _, false);
                knife.transform.SetParent(go.transform, false);
                knife.transform.localRotation = Quaternion.Euler(0, 0, 90f);
                foreach (var r in knife.GetComponentsInChildren<Renderer>())
                    r.shadowCastingMode = ShadowCastingMode.Off;
                var shadow = Flat("Ombre", PuddleTex(), out var mat, new Color(0.05f, 0, 0, 0.85f));
                shadow.transform.SetParent(go.transform, false);
                shadow.transform.localRotation = Quaternion.Euler(90f, 0, 0);
                shadow.transform.localScale = new Vector3(0.35f, 0.35f, 1f);
                vanishing.Add(new Vanish { Go = go, T0 = Time.time, P = p, Mat = mat });
                TelsarixSfx.Play(SndClatter, null, p);
            } catch (Exception e) {
                Plugin.Log.LogWarning($"Creature : [Possession] couteau au sol impossible : {e.Message}");
            }
        }

        // Couteau en main sous la camera de la possedee (vue a la premiere personne).
        private static void UpdateViewKnife(CreatureManager m, float now) {
            var d = LocalDoll();
            var cam = Camera.main;
            bool show = d != null && cam && !Dolls.IsHeldSt(d) && (float)Cfg.CameraDistance < 0.5f;
            if (!show) {
                if (viewKnife && viewKnife.activeSelf) viewKnife.SetActive(false);
                return;
            }
            // A changed main camera makes the parent test fail, and the knife is rebuilt under the
            // new camera.
            if (!viewKnife || viewKnife.transform.parent != cam.transform) {
                if (viewKnife) UnityEngine.Object.Destroy(viewKnife);
                viewKnife = KnifeModel(out _, false);
                viewKnife.name = "CreatureCouteauEnMain";
                viewKnife.transform.SetParent(cam.transform, false);
                foreach (var r in viewKnife.GetComponentsInChildren<Renderer>()) {
                    r.shadowCastingMode = ShadowCastingMode.Off;
                    r.receiveShadows = false;
                }
            }
            if (!viewKnife.activeSelf) viewKnife.SetActive(true);
            // A stab is a half-sine over the first 0.35 s after the last swing: at 0.175 s stab =
            // 1, and the knife sits 20 cm further forward. With no recorded swing StabPhase
            // returns 99, so stab is 0.
            float ph = StabPhase(d.Key);
            float stab = ph < 0.35f ? Mathf.Sin(ph/0.35f*Mathf.PI) : 0f;
            // Bob uses horizontal rigidbody speed only; amplitude reaches its 1.2 cm maximum at 3
            // m/s and frequency rises with speed.
            float speed = d.Pgo && d.Pgo.rb
                ? new Vector3(d.Pgo.rb.linearVelocity.x, 0, d.Pgo.rb.linearVelocity.z).magnitude : 0f;
            float bob = Mathf.Sin(now*(4f + speed*1.6f))*Mathf.Clamp01(speed/3f)*0.012f;
            viewKnife.transform.localPosition = new Vector3(0.13f - stab*0.05f, -0.12f + bob + stab*0.03f, 0.24f + stab*0.2f);
            viewKnife.transform.localRotation = Quaternion.Euler(-12f - stab*20f + Mathf.Sin(now*1.3f)*1.5f, -14f + stab*10f, -8f);
            viewKnife.transform.localScale = Vector3.one*0.85f;
        }

        // Selection a l'oeil des poupees possedables (cote Creature).
        private static void UpdateSelection(CreatureManager m) {
            cands.Clear();
            selKey = 0; selOk = false; selWhy = null;
            var cam = Camera.main;
            if (!m.IsLocalCreature || !cam || LocalDoll() != null || !Dolls.PossEnabled || !m.MonsterSpawned) return;
            // Selection needs one of the two focus timers to be zero or positive.
            if (!(m.FocusLeft >= 0f) && !(m.FocusPreLeft >= 0f)) return;
            Vector3 eye = cam.transform.position, fwd = cam.transform.forward;
            float best = float.MaxValue;
            foreach (var d in Dolls.List) {
                if (!Dolls.ClientShowPossess(d)) continue;
                float h = d.Vis != null ? Mathf.Max(0.2f, d.Vis.H) : 0.5f;
                Vector3 c = Dolls.CenterOf(d);
                Vector3 to = c - eye;
                float dist = to.magnitude;
                bool ok = Dolls.ClientCanPossess(d, out string why);
                cands.Add(new Cand { Key = d.Key, C = c, Dist = dist, H = h, Ok = ok, Why = why });
                // The cone half-angle is the angle under the apparent half-height plus a 0.8°
                // margin. For h=0.5 at 10 m: AuraH = 0.55, atan2(0.3025, 10) ≈ 1.73°, so the limit
                // is ≈ 2.53°.
                float lim = Mathf.Atan2(AuraH(h, dist)*0.55f, Mathf.Max(0.1f, dist))*Mathf.Rad2Deg + 0.8f;
                float ang = Vector3.Angle(fwd, to);
                // Angle divided by limit favours whichever doll is most centred relative to its
                // own cone, so a small far doll can beat a large near one.
                if (ang <= lim && ang/lim < best) {
                    best = ang/lim;
                    selKey = d.Key; selOk = ok; selWhy = why;
                }
            }
        }

        /// <summary>
        /// Returns true whenever the click was used, including when it only showed a refusal. The
        /// request goes out through Net.Send; local possession state changes only when the KPoss
        /// event comes back through PossOnEvent.
        /// </summary>
        internal static bool TryPossessClick(CreatureManager m) {
            if (selKey == 0 || LocalDoll() != null) return false;
            if (!selOk) {
                Hud.Message("Impossible : " + (selWhy ?? "cette poupee n'est pas libre"), 2f);
                return true;
            }
            if (PossCdLeft > 0f) {
                Hud.Message($"Trop tot : possession dans {Mathf.CeilToInt(PossCdLeft)} s", 2f);
                return true;
            }
            Net.Send(199, new float[] { 95f, selKey }, target: 0, reliable: true);
            return true;
        }

        /// <summary>
        /// Eye point for the possessed doll's camera: 85 % of its height plus 4 cm above its feet,
        /// pushed 9 cm along the flattened camera forward. For h=0.5 that is 0.465 m up. A camera
        /// looking straight up or down falls back to world forward.
        /// </summary>
        internal static bool PossCamera(out Vector3 pos) {
            pos = default;
            var d = LocalDoll();
            if (d == null) return false;
            var cam = Camera.main;
            float h = d.Vis != null ? Mathf.Max(0.2f, d.Vis.H) : 0.5f;
            Vector3 feet = Dolls.CenterOf(d) - Vector3.up*d.R;
            Vector3 fwd = cam ? cam.transform.forward : Vector3.forward;
            fwd.y = 0;
            fwd = fwd.sqrMagnitude > 0.001f ? fwd.normalized : Vector3.forward;
            pos = feet + Vector3.up*(h*0.85f + 0.04f) + fwd*0.09f;
            return true;
        }

        /// <summary>
        /// Everything is scaled by screen height against 1080: at 720 px k ≈ 0.667, so the main
        /// font is 13 px. The minimum sizes keep text readable on tiny windows.
        /// </summary>
        private static void DrawPossess(CreatureManager m) {
            if (!m.IsLocalCreature) return;
            var cam = Camera.main;
            float sw = Screen.width, sh = Screen.height;
            float k = sh/1080f;
            if (possStyle == null) {
                possStyle = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold, wordWrap = true };
                possSmall = new GUIStyle(possStyle) { fontStyle = FontStyle.Normal };
            }
            possStyle.fontSize = Mathf.Max(10, Mathf.RoundToInt(20f*k));
            possSmall.fontSize = Mathf.Max(9, Mathf.RoundToInt(16f*k));
            var old = GUI.color;
            if (cam && cands.Count > 0) {
                foreach (var c in cands) {
                    if (c.Key != selKey) continue;
                    // The selected doll's label is red only when it is free and the cooldown is
                    // over; otherwise it is grey with the reason or the countdown.
                    string txt = !c.Ok ? "INDISPONIBLE : " + (c.Why ?? "pas libre").ToUpperInvariant()
                        : PossCdLeft > 0f ? $"POSSESSION DANS {Mathf.CeilToInt(PossCdLeft)} s"
                        : $"CLIC GAUCHE POUR CONTROLER  ({c.Dist:0} m)";
                    Shadowed(new Rect(sw/2f - 300f*k, sh*0.55f, 600f*k, 30f*k), txt, possStyle,
                        c.Ok && PossCdLeft <= 0f ? new Color(1f, 0.25f, 0.2f) : new Color(0.7f, 0.7f, 0.75f));
                }
            }
            if (cands.Count > 0) {
                Shadowed(new Rect(0, sh*0.6f, sw, 26f*k), "Dans une poupee, tu n'entends plus rien : tu chasses a l'oeil.",
                    possSmall, new Color(0.8f, 0.8f, 0.85f, 0.85f));
                if (Generators.Blackout)
                    Shadowed(new Rect(0, sh*0.6f + 26f*k, sw, 26f*k), "COURANT COUPE : dans une poupee, tu verras aussi mal qu'eux.",
                        possSmall, new Color(1f, 0.6f, 0.3f, 0.95f));
            }
            // While possessing, the red edge vignette is drawn over the whole screen, with alpha
            // breathing between 0.17 and 0.27.
            if (LocalDoll() != null) {
                if (!flashTex) flashTex = MakeFlashTex();
                GUI.color = new Color(1, 1, 1, 0.22f + 0.05f*Mathf.Sin(Time.time*1.7f));
                GUI.DrawTexture(new Rect(0, 0, sw, sh), flashTex);
            } else if (PossCdLeft > 0f && (m.FocusLeft >= 0f || m.FocusPreLeft >= 0f) && cands.Count == 0) {
                Shadowed(new Rect(0, sh*0.7f, sw, 26f*k), $"Possession dans {Mathf.CeilToInt(PossCdLeft)} s",
                    possSmall, new Color(0.7f, 0.7f, 0.75f));
            }
            GUI.color = old;
        }

        /// <summary>
        /// Draws a black copy offset 2 px at 80 % of the colour's alpha, then the coloured text.
        /// GUI.color is left at c, so callers restore it.
        /// </summary>
        private static void Shadowed(Rect r, string t, GUIStyle st, Color c) {
            GUI.color = new Color(0, 0, 0, c.a*0.8f);
            GUI.Label(new Rect(r.x + 2f, r.y + 2f, r.width, r.height), t, st);
            GUI.color = c;
            GUI.Label(r, t, st);
        }

        /// <summary>
        /// One possessable doll seen this frame: centre, distance, height, whether it can be taken,
        /// and the refusal reason.
        /// </summary>
        private struct Cand { public int Key; public Vector3 C; public float Dist, H; public bool Ok; public string Why; }
        private static readonly List<Cand> cands = new List<Cand>();
        private static readonly List<Frenzy> frenzies = new List<Frenzy>();
        private static readonly List<Vanish> vanishing = new List<Vanish>();
        /// <summary>
        /// Starts far in the past so DrawHud shows no stab flash before the first hit.
        /// </summary>
        private static float hudStabAt = -99f;

        /// <summary>
        /// Empties host state and zeroes the timer, so the very next HostTick broadcasts the empty
        /// lists.
        /// </summary>
        public static void HostReset() { Knives.Clear(); Chests.Clear();
            Placed = false; hostDirty = true; syncT = 0; }
        internal static void HostMarkDirty() => hostDirty = true;
        /// <summary>
        /// Parsed as (hostDirty &amp;&amp; syncT &lt;= 2.6) || syncT &lt;= 0. A change is therefore
        /// sent no sooner than 0.4 s after the previous send, otherwise a heartbeat goes out every
        /// 3 s: a change at t=0.1 after a send at t=0 goes out at t=0.4.
        /// </summary>
        internal static void HostTick(float dt) {
            syncT -= dt;
            if (hostDirty && syncT <= 2.6f || syncT <= 0) HostSync();
        }
        /// <summary>
        /// Knives go out as 5 floats (x, y, z, yaw, remaining sleep) and chests as 6 (x, y, z, yaw,
        /// seconds since locking or -1 when open, Free), with chest keys and lockers in parallel
        /// int arrays. Durations are sent instead of host timestamps because each peer's Time.time
        /// differs. The message is unreliable, and the heartbeat resends it.
        /// </summary>
        private static void HostSync() {
            syncT = 3f;
            hostDirty = false;
            float now = Time.time;
            float[] kp = new float[Knives.Count*5];
            for (int i=0; i<Knives.Count; i++) {
                var k = Knives[i];
                kp[i*5]=k.Pos.x; kp[i*5+1]=k.Pos.y; kp[i*5+2]=k.Pos.z; kp[i*5+3]=k.Yaw;
                kp[i*5+4]=Mathf.Max(0, k.DormantUntil-now);   // temps de repos restant (0 = reveille)
            }
            float[] cp = new float[Chests.Count*6];
            var ck = new int[Chests.Count];
            var cl = new int[Chests.Count];
            for (int i=0; i<Chests.Count; i++) {
                var c = Chests[i];
                cp[i*6]=c.Pos.x; cp[i*6+1]=c.Pos.y; cp[i*6+2]=c.Pos.z; cp[i*6+3]=c.Yaw;
                cp[i*6+4]=c.Closed?now - c.LockedAt:-1;
                cp[i*6+5]=c.Free;
                ck[i]=c.Key; cl[i]=c.Locker;
            }
            Net.Send(198, new object[] { KState, CreatureManager.CurrentLevelId(), kp, cp, ck, cl },
                target: -1, reliable: false);
        }

        // Couteau lache au sol (dormant le temps indique).
        internal static void HostDropKnife(Vector3 at, float dormant) {
            if (!Dolls.Autonomous && dormant > 0) return;
            int mask = LayerMask.GetMask("Default");
            Vector3 p = at;
            if (Physics.Raycast(at + Vector3.up*0.3f, Vector3.down, out RaycastHit h, 4f, mask, QueryTriggerInteraction.Ignore))
                p = h.point;
            Knives.Add(new Knife { Pos = p, Yaw = Random.Range(0f, 360f), DormantUntil = Time.time + dormant });
            hostDirty = true;
            HostSnd(SndClatter, p, 0);
        }
        /// <summary>
        /// The pick-up sound is sent before RemoveAt because it needs the knife's position;
        /// out-of-range indexes are ignored.
        /// </summary>
        internal static void HostTakeKnife(int i) {
            if (i < 0 || i >= Knives.Count) return;
            HostSnd(SndPick, Knives[i].Pos, 0);
            Knives.RemoveAt(i);
            hostDirty = true;
        }
        /// <summary>
        /// Sounds tied to a muted doll are dropped, except hits; key 0 means no doll and is always
        /// sent.
        /// </summary>
        internal static void HostSnd(int snd, Vector3 at, int key) {
            if (key != 0 && snd != SndHit && Dolls.TelsarixMuteKey(key)) return;
            Net.Send(198, new object[] { KSnd, snd, at, key }, target: -1, reliable: false);
        }
        // Hote : le joueur doit lacher la poupee.
        internal static void HostRelease(int actor, int why) {
            if (actor > 0) Net.Send(198, new object[] { KRelease, why }, target: actor, reliable: true);
        }
        // Niveau genere cote hote : poser les couteaux (sol) et les coffres.
        internal static void HostPlace(CreatureManager m) {
            Placed = true;
            Knives.Clear(); Chests.Clear();
            var lvl = LevelGenerator.Instance;
            if (!lvl || lvl.LevelPathPoints == null) return;
            Ritual.CollectCovers();
            int mask = LayerMask.GetMask("Default");
            // Camions (zone de depart) a eviter.
            var truck = new List<Vector3>();
            foreach (var r in UnityEngine.Object.FindObjectsByType<RoomVolume>(FindObjectsSortMode.None))
                if (r != null && r.Truck) truck.Add(r.transform.position);
            // Zones interdites : extraction, camion, cabines, generateurs, rituel.
            System.Func<Vector3, bool> bad = cz => {
                if (ExtractionZone.Inside(cz, 3f)) return true;
                foreach (var t in truck) if (Vector3.Distance(t, cz) < 14f) return true;
                for (int s = 0; s < 2; s++)
                    if (Telepods.Pods[s] != null && Vector3.Distance(Telepods.Pods[s].Pos, cz) < 6f) return true;
                foreach (var gp in Generators.Pos)
                    if (Vector3.Distance(gp, cz) < 3.5f) return true;
                if (Ritual.DebugWhere(out Vector3 pj) && Vector3.Distance(pj, cz) < 3.5f) return true;
                return false;
            };
            // --- Coffres : contre un mur pres d'un point de chemin.
            var cands = new List<KeyValuePair<float, Chest>>();   // (score de place, coffre)
            foreach (var p in lvl.LevelPathPoints) {
                if (p == null || p.Truck || p.inStartRoom || p.ModuleConnect) continue;
                Vector3 o = p.transform.position;
                if (bad(o)) continue;
                Vector3 eye = o + Vector3.up*0.45f;
                // Sixteen rays, 22.5° apart with ±6° jitter, search for a wall within 4.5 m at
                // 0.45 m height. Hits with |normal.y| > 0.25 are not walls and are skipped.
                for (int k=0; k<16; k++) {
                    Vector3 dir = Quaternion.Euler(0, k*22.5f + Random.Range(-6f, 6f), 0) * Vector3.forward;
                    if (!Physics.Raycast(eye, dir, out var w, 4.5f, mask, QueryTriggerInteraction.Ignore) || Mathf.Abs(w.normal.y) > 0.25f) continue;
                    Vector3 n = new Vector3(w.normal.x, 0, w.normal.z).normalized;
                    if (w.collider.attachedRigidbody) continue;   // mur mobile : on ne pose RIEN dessus
                    var ch = TryChest(w.point, n, o.y, mask, out float room);
                    if (ch != null && !bad(ch.Pos))
                        cands.Add(new KeyValuePair<float, Chest>(room + Random.Range(0f, 1.5f), ch));
                }
            }
            // Target count is the config value scaled halfway toward the map balance factor,
            // clamped 0–8: 4 chests with factor 1.5 gives round(4 × 1.25) = 5.
            int want = Mathf.Clamp(Mathf.RoundToInt(Cfg.TelsarixCoffres.V
                * Mathf.Lerp(1f, MapBalance.Factor, 0.5f)), 0, 8);
            cands.Sort((a, b) => b.Key.CompareTo(a.Key));   // les plus spacieux en premier
            // Greedy spread. The first chest is the best-scoring spot; each later one must be at
            // least 9 m from every placed chest and scores room plus twice its nearest-chest
            // distance. Chosen and nearby candidates stay in the list but fail the 9 m test, so
            // the loop ends when none qualify.
            while (Chests.Count < want && cands.Count > 0) {
                // repartition : loin des coffres deja poses (>= 9 m).
                Chest best = null; float bestScore = -1;
                foreach (var co in cands) {
                    float near = 99;
                    foreach (var x in Chests) near = Mathf.Min(near, Vector3.Distance(x.Pos, co.Value.Pos));
                    float score = (Chests.Count == 0 ? 0 : near*2) + co.Key;
                    if (Chests.Count > 0 && near < 9) continue;
                    if (score > bestScore) { bestScore = score; best = co.Value; }
                }
                if (best == null) break;
                Chests.Add(best);
            }
            // --- Couteaux au sol : pres des points de chemin, loin des coffres.
            var sol = new List<Vector3>();
            foreach (var p in lvl.LevelPathPoints) {
                if (p == null || p.Truck || p.inStartRoom) continue;
                // Each path point is jittered ±1.5 m and must lie on the navmesh within 1.2 m, on
                // flat ground (normal.y ≥ 0.9), outside the excluded zones, at least 10 m by
                // ZoneDist, uncovered and 4 m from any chest.
                Vector3 o = p.transform.position + new Vector3(Random.Range(-1.5f, 1.5f), 0, Random.Range(-1.5f, 1.5f));
                if (!NavMesh.SamplePosition(o, out var nh, 1.2f, NavMesh.AllAreas)) continue;
                if (!Physics.Raycast(nh.position + Vector3.up*0.4f, Vector3.down, out var g, 1f, mask, QueryTriggerInteraction.Ignore)) continue;
                if (g.normal.y < 0.9f || bad(g.point) || Dolls.ZoneDist(g.point) < 10f || Ritual.Covered(g.point, 0.25f)) continue;
                bool ok = true; foreach (var c in Chests) if (Vector3.Distance(c.Pos, g.point) < 4f) ok = false;
                if (ok) sol.Add(g.point);
            }
            // Without autonomous dolls no ground knives are placed.
            int nk = Dolls.Autonomous ? Mathf.Clamp(Mathf.RoundToInt(Cfg.TelsarixCouteaux.V), 0, 8) : 0;
            if (sol.Count > 0 && nk > 0) {
                // Farthest-point sampling. After a random first knife, each new one is the spot
                // farthest from its nearest picked knife, and placement stops early once that best
                // distance drops under 6 m.
                var picked = new List<Vector3> { sol[Random.Range(0, sol.Count)] };
                while (picked.Count < nk) {
                    float bd = -1; Vector3 bp = Vector3.zero;
                    foreach (var c in sol) {
                        float near = float.MaxValue;
                        foreach (var p in picked) near = Mathf.Min(near, Vector3.Distance(c, p));
                        if (near > bd) { bd = near; bp = c; }
                    }
                    if (bd < 6f) break;
                    picked.Add(bp);
                }
                foreach (var p in picked)
                    Knives.Add(new Knife { Pos = p, Yaw = Random.Range(0f, 360f), DormantUntil = 0 });  // sol : visible meme au repos
            }
            hostDirty = true;
            // The count in brackets is the number of candidate chest spots, not placed chests.
            Plugin.Log.LogInfo($"Creature : [Telsarix] {Chests.Count} coffre(s) a jouets ({cands.Count} emplacements), {Knives.Count} couteau(x) de l'ombre au sol");
        }

        /// <summary>
        /// Checks one wall hit for a chest 0.3 m out from the wall and returns it with a placement
        /// score in room, or null. The floor below must be nearly flat (normal.y ≥ 0.92) and within
        /// 0.8 m of the path point height.
        /// </summary>
        private static Chest TryChest(Vector3 wallHit, Vector3 n, float refY, int mask, out float room) {
            room = 0f;
            Vector3 tangent = Vector3.Cross(Vector3.up, n);
            Vector3 o = wallHit + n*0.3f;
            if (!Physics.Raycast(o + Vector3.up*0.6f, Vector3.down, out var g, 1.6f, mask, QueryTriggerInteraction.Ignore) || g.normal.y < 0.92f) return null;
            if (Mathf.Abs(g.point.y - refY) > 0.8f) return null;   // pas a un autre etage que le point
            o.y = g.point.y;
            // Sol plat sous toute l'emprise de la caisse.
            foreach (var off in new[]{tangent*0.42f, -tangent*0.42f, n*0.22f+tangent*0.42f, n*0.22f-tangent*0.42f}) {
                if (!Physics.Raycast(o+off+Vector3.up*0.4f, Vector3.down, out var gg, 0.8f, mask, QueryTriggerInteraction.Ignore)
                    || Mathf.Abs(gg.point.y - o.y) > 0.04f) return null;
            }
            // Mur vertical continu derriere toute la caisse.
            foreach (float u in new float[]{-0.42f, 0f, 0.42f})
                foreach (float vv in new float[]{0.15f, 0.75f}) {
                    if (!Physics.Raycast(o+tangent*u+Vector3.up*vv, -n, out var ww, 0.5f, mask, QueryTriggerInteraction.Ignore)
                        || Mathf.Abs(ww.normal.y) > 0.3f) return null;
                }
            // Volume de la caisse libre.
            var rot = Quaternion.LookRotation(n);
            // The clearance box is slightly smaller than the 0.9 × 0.54 × 0.5 chest collider and
            // starts 7 cm above the floor, so floor contact does not count as blocked.
            if (Physics.CheckBox(o+Vector3.up*0.55f, new Vector3(0.49f, 0.48f, 0.27f),
                rot, mask, QueryTriggerInteraction.Ignore)) return null;
            // Pas sous une couverture.
            if (Ritual.Covered(o, 0.45f)) return null;
            // Place devant la caisse.
            var eye = o + Vector3.up*0.35f + n*0.25f;
            // Needs at least 2.2 m of free space in front, reachable navmesh 0.9 m ahead, and a
            // passage at least 2.4 m wide. The score caps depth at 6 and adds half the width:
            // depth 7 and width 4 give 6 + 2 = 8.
            room = Physics.Raycast(eye, n, out var wf, 7f, mask, QueryTriggerInteraction.Ignore) ? wf.distance : 7f;
            if (room < 2.2f) return null;
            if (!NavMesh.SamplePosition(o + n*0.9f, out var nh2, 0.6f, NavMesh.AllAreas)) return null;   // devant = nav
            // Largeur du passage devant.
            float lf = Physics.Raycast(eye + n*0.6f, tangent, out var f1, 3f, mask, QueryTriggerInteraction.Ignore) ? f1.distance : 3f;
            float lb = Physics.Raycast(eye + n*0.6f, -tangent, out var f2, 3f, mask, QueryTriggerInteraction.Ignore) ? f2.distance : 3f;
            if (lf + lb < 2.4f) return null;
            room = Mathf.Min(room, 6f) + Mathf.Min(lf+lb, 6f)*0.5f;
            // The yaw comes from the wall normal, so the chest's forward (Chest.Fwd) points away
            // from the wall into the room.
            return new Chest { Pos = o, Yaw = rot.eulerAngles.y };
        }

        /// <summary>
        /// Seconds since the doll's last stab or swing; 99 when it never stabbed, so animations
        /// read it as finished.
        /// </summary>
        internal static float StabPhase(int key) {
            if (!stabAt.TryGetValue(key, out float t)) return 99f;   // jamais
            return Time.time - t;
        }

        internal static void OnEvent(CreatureManager m, object[] a) {
            int sub = (int)a[0];
            switch (sub) {
                case 80: {   // sync hote->clients
                    // The host ignores its own broadcast, and messages for another level are
                    // dropped before any state changes.
                    if (m.IsHost) return;
                    if ((string)a[1] != CreatureManager.CurrentLevelId()) return;
                    recvLevel = (string)a[1];
                    var kp = (float[])a[2]; var cp = (float[])a[3];
                    var ck = (int[])a[4]; var cl = (int[])a[5];
                    float now = Time.time;
                    Knives.Clear();
                    // Only complete 5-float records are read, so a truncated array drops its tail
                    // instead of reading out of bounds.
                    for (int i=0; i+4<kp.Length; i+=5)
                        Knives.Add(new Knife { Pos = new Vector3(kp[i],kp[i+1],kp[i+2]), Yaw = kp[i+3], DormLeft = kp[i+4], RecvAt = now });
                    int nc = cp.Length/6;
                    // Coffres reconstruits seulement si leur nombre ou leur place change.
                    bool rebuild = nc != Chests.Count;
                    for (int i=0; i<nc && !rebuild; i++)
                        if ((Chests[i].Pos - new Vector3(cp[i*6],cp[i*6+1],cp[i*6+2])).sqrMagnitude > 0.01f) rebuild = true;
                    if (rebuild) {
                        Chests.Clear();
                        for (int i=0;i<nc;i++) Chests.Add(new Chest());
                    }
                    for (int i=0;i<nc;i++) {
                        var c = Chests[i];
                        c.Pos = new Vector3(cp[i*6],cp[i*6+1],cp[i*6+2]); c.Yaw = cp[i*6+3];
                        // Missing entries in the int arrays read as 0, which means open chest or
                        // no locker.
                        int rk = i<ck.Length?ck[i]:0;
                        c.Key = rk;
                        // Age with RecvAt gives Chest.AgeNow: age 10 received at t=50 reads 13 at
                        // t=53.
                        c.Age=cp[i*6+4]; c.Free=cp[i*6+5]; c.RecvAt=now;
                        c.Locker=i<cl.Length?cl[i]:0;
                    }
                    break;
                }
                case 81: {   // coup de couteau d'une poupee
                    // Payload: a[1] doll key (stored in stabAt), a[2] victim id, a[3] position,
                    // and an optional a[4] equal to 1 that marks a landed hit.
                    int actor=(int)a[1], victim=(int)a[2];
                    Vector3 at=(Vector3)a[3];
                    stabAt[actor]=Time.time;
                    TelsarixSfx.Stab(at);
                    TelsarixSfx.Scream(at, victim>0 && victim==Net.LocalActor);
                    GoreArt.Spray(at - Vector3.up*0.35f, Vector3.up + Random.insideUnitSphere*0.4f, 0.55f);
                    if (Physics.Raycast(at, Vector3.down, out var gh, 3f, LayerMask.GetMask("Default"), QueryTriggerInteraction.Ignore))
                        GoreArt.Splat(gh.point, gh.normal, 0.12f, false);
                    // La victime saigne (piste de sang) pendant la duree reglee.
                    float bleedAmt = Cfg.TelsarixSaignement != null ? Cfg.TelsarixSaignement.V : 12;
                    // The victim id bleeds for the configured seconds (12 by default); a config
                    // value of 0 or less disables the trail.
                    if (bleedAmt > 0) Bleed[victim] = Time.time + bleedAmt;
                    bool fatalHit = a.Length > 4 && a[4] is int hitMark && hitMark == 1;
                    if (fatalHit) NoteKnife(actor, true);
                    // Branch order matters: a local victim hit by a landed blow gets the slowdown
                    // and flash; the creature gets a tracking hint; a local victim hit without the
                    // mark loses energy instead; the creature hears of the hit otherwise.
                    if (victim > 0 && victim == Net.LocalActor && !m.IsLocalCreature && fatalHit) {
                        // Coup porte : ralenti + choc camera.
                        if (Cfg.PossRalentiDuree != null) SlowUntil = Time.time + Cfg.PossRalentiDuree.V;
                        try {
                            GameDirector.instance?.CameraImpact.Shake(6f, 0.25f);
                            GameDirector.instance?.CameraShake.ShakeDistance(
                                4f, 1f, 6f, at, 0.5f);
                        } catch { }
                        hudStabAt = Time.time; hudSeed = Random.Range(0, 9999);
                        Hud.Message("La poupee t'a POIGNARDE ! Tu saignes, tu boites... la creature suit ton sang.", 4f);
                    } else if (m.IsLocalCreature && victim != 0 && fatalHit) {
                        Hud.Message("TOUCHE ! Il saigne et il boite : suis le sang.", 3f);
                    } else if (!fatalHit && victim > 0 && victim == Net.LocalActor && !m.IsLocalCreature) {
                        // Coup d'une poupee autonome : perte d'energie.
                        var pcC = PlayerController.instance;
                        if (pcC && Cfg.TelsarixEnergie != null)
                            pcC.EnergyCurrent = Mathf.Max(0f,
                                pcC.EnergyCurrent - Cfg.TelsarixEnergie.V);
                        try {
                            GameDirector.instance?.CameraImpact.Shake(6f, 0.25f);
                            GameDirector.instance?.CameraShake.ShakeDistance(
                                4f, 1f, 6f, at, 0.5f);
                        } catch { }
                        hudStabAt = Time.time; hudSeed = Random.Range(0, 9999);
                        Hud.Message("Une poupee t'a POIGNARDE dans le dos ! Tu saignes... la creature t'a entendu crier.", 4f);
                    } else if (m.IsLocalCreature && victim != 0) {
                        Hud.Message("Un cri ! Une de tes enfants a poignarde un chasseur : il saigne, suis le sang.", 3.5f);
                    }
                    break;
                }
                case 82: {   // son localise
                    int snd=(int)a[1]; Vector3 at=(Vector3)a[2];
                    // An optional doll key makes the sound follow that doll's visual root.
                    int skey = a.Length>3 && a[3] is int sk ? sk : 0;
                    Transform follow=null;
                    if (skey != 0) {
                        var d = Dolls.List.Find(x => x.Key == skey);
                        if (d != null && d.Vis != null && d.Vis.Root) follow = d.Vis.Root.transform;
                    }
                    TelsarixSfx.Play(snd, follow, at);
                    if (snd == SndBurst) BurstFx(at);
                    if (snd == SndSlam) SlamFx(at);
                    break;
                }
                case KRelease: {  // lacher la poupee tenue
                    int why = (int)a[1];
                    // Releases whatever the local player holds, with a 0.9 s lock, before showing
                    // the reason.
                    ReleaseLocal(0.9f);
                    if (why == 0) Hud.Message(
                        $"ENFERMEE dans le coffre ! Elle se liberera dans {Mathf.RoundToInt(LockDuration)} s... ou la creature viendra l'ouvrir.", 4.5f);
                    else if (why == 2) Hud.Message("Elle se DEBAT et t'echappe des mains !", 2.5f);
                    else Hud.Message("Elle t'echappe des mains ! Elle est en furie...", 2.5f);
                    break;
                }
                case KPoss:
                    PossOnEvent(m, a);
                    break;
                case KSwing: {   // swing du couteau de la possedee
                    int key = (int)a[1];
                    stabAt[key] = Time.time;
                    TelsarixSfx.Swing(PossFollow(key));
                    NoteKnife(key, false);
                    break;
                }
                case KMouseKill:
                    MouseKillOnEvent(m, a);
                    break;
            }
        }

        // Lacher l'objet tenu localement (physgrab).
        private static void ReleaseLocal(float lockTime) {
            var pa = PlayerAvatar.instance;
            var pg = pa != null ? pa.physGrabber : null;
            var obj = pg != null && pg.grabbed ? pg.grabbedPhysGrabObject : null;
            if (!obj) return;
            try { pg.ReleaseObject(obj.photonView ? obj.photonView.ViewID : -1, lockTime); }
            catch (Exception e) { Plugin.Log.LogWarning($"Creature : [Telsarix] lacher impossible : {e.Message}"); }
        }

        /// <summary>
        /// When inactive or disabled it tears down every view and returns. Otherwise views are
        /// updated before possession, so the stab timers and doll props are current for this frame.
        /// </summary>
        internal static void LateUpdate(CreatureManager m, float dt) {
            if (!m.Active || !Enabled) { if (knifeViews.Count > 0 || chestViews.Count > 0) ClearViews(); return; }
            if (!m.IsHost && recvLevel != CreatureManager.CurrentLevelId()) { Knives.Clear(); Chests.Clear(); }
            UpdateViews(m, dt);
            UpdatePossession(m, dt);
            UpdateBleed(m);
            UpdatePrompts(m);
        }

        /// <summary>
        /// Time of the last stab per doll key, written by stabs, swings and frenzies and read
        /// through StabPhase.
        /// </summary>
        private static readonly Dictionary<int, float> stabAt = new Dictionary<int, float>();   // dernier coup par poupee
        // Derniere goutte de chaque cible qui saigne.
        private static readonly Dictionary<int, Vector3> lastDropPos = new Dictionary<int, Vector3>();
        private static readonly Dictionary<int, float> nextDrop = new Dictionary<int, float>();

        /// <summary>
        /// Walks a copy because entries are removed during the loop. Positive keys are player
        /// actors located through their avatar; other keys are bots that only the host can locate,
        /// so clients skip them.
        /// </summary>
        private static void UpdateBleed(CreatureManager m) {
            if (Bleed.Count == 0) return;
            float now = Time.time;
            int mask = LayerMask.GetMask("Default");
            foreach (var kv in new List<KeyValuePair<int, float>>(Bleed)) {
                if (now > kv.Value) { Bleed.Remove(kv.Key); lastDropPos.Remove(kv.Key); continue; }
                Vector3 p;
                if (kv.Key > 0) {
                    var av = Net.AvatarOf(kv.Key);
                    if (!av || av.isDisabled) { Bleed.Remove(kv.Key); continue; }
                    p = av.transform.position;
                } else {
                    if (!m.IsHost || !m.Bots.TryGet(kv.Key, out Vector3 bp, out bool boss)) continue;
                    p = bp;
                }
                // A target that moved more than 35 cm horizontally since its last drop drips every
                // 0.22 s; a still one is checked every 1.1 s and drips only half the time, so
                // puddles form without flooding the spot.
                if (!nextDrop.TryGetValue(kv.Key, out float nd) || now >= nd) {
                    bool fresh = !lastDropPos.TryGetValue(kv.Key, out var lp)
                        || new Vector3(p.x - lp.x, 0, p.z - lp.z).sqrMagnitude > 0.35f*0.35f;
                    nextDrop[kv.Key] = now + (fresh ? 0.22f : 1.1f);
                    if (!fresh && Random.value < 0.5f) continue;
                    if (Physics.Raycast(p + Vector3.up*0.6f + new Vector3(Random.Range(-0.2f, 0.2f), 0, Random.Range(-0.2f, 0.2f)),
                        Vector3.down, out var gh, 2.5f, mask, QueryTriggerInteraction.Ignore)) {
                        GoreArt.Drop(gh.point, gh.normal, Random.Range(0.016f, 0.034f), true);
                        lastDropPos[kv.Key] = p;
                    }
                }
            }
        }

        // Messages d'interaction : creature pres d'un coffre ferme, joueur qui tente de ramasser un couteau.
        private static void UpdatePrompts(CreatureManager m) {
            float now = Time.time;
            var pa = PlayerAvatar.instance;
            var cam = Camera.main;
            if (!pa || !cam) return;
            if (m.IsLocalCreature) {
                if (now < nextCreatureHint) return;
                foreach (var c in Chests) {
                    if (!c.Closed) continue;
                    var mon = m.Monster;
                    Vector3 p = mon ? mon.transform.position : cam.transform.position;
                    if (new Vector2(p.x - c.Pos.x, p.z - c.Pos.z).magnitude > 3f || Mathf.Abs(p.y - c.Pos.y) > 2.5f) continue;
                    if (c.Free > 0.02f) {
                        // Free is the opening progress from 0 to 1: 0.456 shows as 46 %, refreshed
                        // every 0.4 s.
                        Hud.Message($"Tu ouvres le coffre... {Mathf.RoundToInt(c.Free*100f)} %", 0.8f);
                        nextCreatureHint = now + 0.4f;
                        return;
                    }
                    Hud.Message("Un de tes enfants est enferme ici. Reste IMMOBILE contre le coffre pour l'ouvrir.", 3f);
                    nextCreatureHint = now + 5f;
                    return;
                }
                return;
            }
            if (pa.isDisabled || now < nextBlockedMsg) return;
            bool pressed = false;
            try { pressed = SemiFunc.InputDown(InputKey.Grab); } catch { }
            if (!pressed) return;
            var ray = new Ray(cam.transform.position, cam.transform.forward);
            // A knife counts as aimed at when its point lies 0.2–3.2 m along the view ray and
            // within 28 cm of it; the message is then held back for 10 s.
            foreach (var k in Knives) {
                Vector3 tip = k.Pos + Vector3.up*0.03f;
                Vector3 to = tip - ray.origin;
                float along = Vector3.Dot(to, ray.direction);
                if (along < 0.2f || along > 3.2f) continue;
                if ((to - ray.direction*along).magnitude > 0.28f) continue;
                nextBlockedMsg = now + 10f;
                Hud.Message("Ce couteau semble bloque dans le sol.", 3f);
                TelsarixSfx.Play(-1, null, tip);
                return;
            }
        }

        /// <summary>
        /// Both effects mark the nearest chest view within 2.5 m, and AnimateChest plays the lid
        /// motion from those timestamps.
        /// </summary>
        private static void BurstFx(Vector3 at) {
            var v = ViewAt(at);
            if (v != null) v.BurstT = Time.time;
            try { GameDirector.instance?.CameraShake.ShakeDistance(3f, 2f, 12f, at, 0.4f); } catch { }
        }
        private static void SlamFx(Vector3 at) {
            var v = ViewAt(at);
            if (v != null) v.SlamT = Time.time;
        }

        /// <summary>
        /// Only the Repaint pass draws, so layout events do not double the work. The stab flash is
        /// skipped for the creature player.
        /// </summary>
        internal static void DrawHud(CreatureManager m) {
            if (Event.current.type != EventType.Repaint) return;
            if (m.Active && Enabled) DrawPossess(m);
            // Voile + entailles a l'ecran apres un coup de couteau.
            float elapsed = Time.time - hudStabAt;
            if (elapsed < 0 || elapsed > 2.4f || m.IsLocalCreature) return;
            if (!slashTex) slashTex = MakeSlashTex();
            if (!flashTex) flashTex = MakeFlashTex();
            float sw = Screen.width, sh = Screen.height;
            // Fades in over 0.08 s, holds to 0.6 s, then fades out until 2.4 s: at 1.5 s fade = 1
            // - 0.9/1.8 = 0.5.
            float fade = elapsed < 0.08f ? elapsed/0.08f : Mathf.Clamp01(1f - (elapsed-0.6f)/1.8f);
            var old = GUI.color;
            GUI.color = new Color(1, 1, 1, fade*(0.55f + 0.25f*Mathf.Sin(elapsed*18f)));
            GUI.DrawTexture(new Rect(0, 0, sw, sh), flashTex);
            // 3 longues entailles.
            var rnd = new System.Random(hudSeed);
            for (int i = 0; i < 3; i++) {
                float cx = sw*(0.3f + 0.4f*(float)rnd.NextDouble());
                float cy = sh*(0.55f + 0.3f*(float)rnd.NextDouble());
                float len = sh*(0.32f + 0.18f*(float)rnd.NextDouble());   // long
                float th = len*0.09f;
                float ang = -35f + 70f*(float)rnd.NextDouble();
                // Each slash grows to full length over 0.09 s, the three starting 0.05 s apart.
                // GUI.matrix is saved and restored around each rotation.
                float seg = Mathf.Clamp01((elapsed - i*0.05f)/0.09f);
                var mb = GUI.matrix;
                GUIUtility.RotateAroundPivot(ang, new Vector2(cx, cy));
                GUI.color = new Color(1, 1, 1, fade*0.95f);
                GUI.DrawTexture(new Rect(cx - th*0.5f, cy - len*0.5f*seg, th, len*seg), slashTex);
                GUI.matrix = mb;
            }
            GUI.color = old;
        }

        // Entaille : coeur sombre, bords rouges, alpha en fuseau.
        private static Texture2D MakeSlashTex() {
            Color32[] px = new Color32[32*256];
            var r = new System.Random(77);
            for (int y = 0; y < 256; y++) {
                float v = y/255f;
                float bow = Mathf.Sin(v*Mathf.PI);
                float sway = 0.12f*(float)System.Math.Sin(v*61d)
                           + 0.08f*(float)(r.NextDouble() - 0.5);
                for (int x = 0; x < 32; x++) {
                    float u = (x/31f - 0.5f)*2f - sway;   // -1..1 autour de la ligne
                    float core = Mathf.Clamp01(1f - Mathf.Abs(u)/(0.25f*bow + 0.02f));
                    float big = Mathf.Clamp01(1f - Mathf.Abs(u)/(0.9f*bow + 0.05f));
                    float alpha = Mathf.Max(core, big*0.55f);
                    Color c = Color.Lerp(new Color(0.35f, 0f, 0.02f), new Color(0.85f, 0.04f, 0.05f), core);
                    if (core > 0.85f) c = new Color(0.12f, 0f, 0f);
                    px[y*32 + x] = new Color(c.r, c.g, c.b, alpha);
                }
            }
            var tex = new Texture2D(32, 256, TextureFormat.RGBA32, false) {
                hideFlags = HideFlags.HideAndDontSave, wrapMode = TextureWrapMode.Clamp };
            tex.SetPixels32(px); tex.Apply(false, false);
            return tex;
        }

        // Voile rouge autour de l'ecran.
        private static Texture2D MakeFlashTex() {
            Color32[] px = new Color32[64*64];
            for (int y = 0; y < 64; y++)
                for (int x = 0; x < 64; x++) {
                    float nx = x/63f*2 - 1, ny = y/63f*2 - 1;
                    float r = Mathf.Sqrt(nx*nx + ny*ny);
                    float edge = Mathf.Clamp01((r - 0.55f)/0.6f);
                    px[y*64 + x] = new Color(0.6f, 0f, 0.02f, edge*edge*0.9f);
                }
            var tex = new Texture2D(64, 64, TextureFormat.RGBA32, false) {
                hideFlags = HideFlags.HideAndDontSave, wrapMode = TextureWrapMode.Clamp };
            tex.SetPixels32(px); tex.Apply(false, false);
            return tex;
        }

        // La creature traverse les coffres (paires de colliders ignorees).
        private static readonly HashSet<long> throughPairs = new HashSet<long>();
        /// <summary>
        /// Dolls the local player is looking at, rebuilt each frame by UpdateAura.
        /// </summary>
        private static readonly HashSet<int> localWatched = new HashSet<int>();   // poupees regardees localement
        internal static bool LocalWatched(int key) => localWatched.Contains(key);
        /// <summary>
        /// Disables collision between every chest view collider and every collider under the
        /// creature's EnemyParent, or its parent when it has none, so the creature passes through
        /// chests.
        /// </summary>
        internal static void LetCreatureThrough(UnityEngine.Component creature) {
            if (!creature || chestViews.Count == 0 || Time.time < throughAt) return;
            throughAt = Time.time + 1f;
            var ep = creature.GetComponentInParent<EnemyParent>();
            var cols = (ep != null ? ep.transform : creature.transform.parent
                ? creature.transform.parent : creature.transform).GetComponentsInChildren<Collider>(true);
            foreach (var cv in chestViews) {
                if (!cv.Root) continue;
                foreach (var a in cv.Root.GetComponentsInChildren<Collider>(true))
                    foreach (var b in cols) {
                        if (!a || !b) continue;
                        long k = ((long)a.GetInstanceID() << 32) ^ (uint)b.GetInstanceID();
                        if (throughPairs.Add(k)) Physics.IgnoreCollision(a, b, true);
                    }
            }
        }

        /// <summary>
        /// Non-host peers drop the lists because their content only comes from sync messages; the
        /// host keeps what it placed.
        /// </summary>
        internal static void ClearAll() {
            ClearViews();
            PossClearLocal();
            Bleed.Clear(); stabAt.Clear(); lastDropPos.Clear(); nextDrop.Clear();
            if (!SemiFunc.IsMasterClientOrSingleplayer()) { Knives.Clear(); Chests.Clear(); }   // etat = etat recu
            recvLevel = null;
        }

        internal static string DebugLine() {
            int arm = 0, lk = 0;
            foreach (var d in Dolls.List) { if (d.Armed) arm++; if (d.Locked) lk++; }
            return $"Telsarix : {arm} poupee(s) armee(s) ({lk} enfermee(s)), {Knives.Count} couteau(x) au sol, {Chests.Count} coffre(s)";
        }
        /// <summary>
        /// Teleports the player 1.4 m in front of the nearest chest that is more than 3 m away;
        /// when every chest is closer than that, chest 0 is used.
        /// </summary>
        internal static string DebugGoChest() {
            if (Chests.Count == 0) return "aucun coffre";
            var pc = PlayerController.instance;
            if (!pc) return "pas de joueur";
            Vector3 me = pc.transform.position;
            int bi = 0; float bd = float.MaxValue;
            for (int i = 0; i < Chests.Count; i++) {
                float d = Vector3.Distance(me, Chests[i].Pos);
                if (d < bd && d > 3f) { bd = d; bi = i; }
            }
            var c = Chests[bi];
            Vector3 dest = c.Pos + c.Fwd*1.4f + Vector3.up*0.3f;
            pc.transform.position = dest;
            if (pc.rb) { pc.rb.position = dest; pc.rb.linearVelocity = Vector3.zero; }
            return $"coffre {bi} ({(c.Closed ? $"FERME, {Mathf.RoundToInt(c.AgeNow)} s" : "ouvert")})";
        }
        /// <summary>
        /// Drops the player 1.2 m from a random knife along its yaw and stops the rigidbody.
        /// </summary>
        internal static string DebugGoKnife() {
            if (Knives.Count == 0) return "aucun couteau au sol";
            var pc = PlayerController.instance;
            if (!pc) return "pas de joueur";
            var k = Knives[Random.Range(0, Knives.Count)];
            Vector3 dest = k.Pos + Vector3.up*0.3f + Quaternion.Euler(0, k.Yaw, 0)*Vector3.forward*1.2f;
            pc.transform.position = dest;
            if (pc.rb) { pc.rb.position = dest; pc.rb.linearVelocity = Vector3.zero; }
            return "couteau de l'ombre";
        }
        /// <summary>
        /// The message has no fifth element, so receivers handle it as an unmarked hit: the local
        /// player loses energy and gets the flash. The host also pings the player's position.
        /// </summary>
        internal static string DebugStabMe() {   // test du coup de couteau local (effets seuls)
            var m = CreatureManager.I;
            if (m == null) return "?";
            int key = Dolls.List.Count>0 ? Dolls.List[0].Key : 0;
            Vector3 at = PlayerAvatar.instance ? PlayerAvatar.instance.transform.position + Vector3.up : Vector3.zero;
            Net.Send(198, new object[] { KStab, key, Net.LocalActor, at }, target: -1, reliable: true);
            if (m.IsHost) m.Host.SendPingPublic(at, 0, Net.LocalActor, 40f);   // le ping te designe
            return "coup de couteau (effets seulement)";
        }

        /// <summary>
        /// Nearest chest view within 2.5 m (6.25 is the squared radius), or null.
        /// </summary>
        private static ChestView ViewAt(Vector3 at) {
            ChestView best = null;
            float bd = 6.25f;
            foreach (var v in chestViews) {
                float d = (v.Pos - at).sqrMagnitude;
                if (d < bd) { bd = d; best = v; }
            }
            return best;
        }

        /// <summary>
        /// Destroys only what these views own: knife roots with their own blade and puddle
        /// materials, chest roots, and armed-doll props. Shared materials and textures are kept.
        /// </summary>
        private static void ClearViews() {
            foreach (var v in knifeViews) {
                if (v.Root) UnityEngine.Object.Destroy(v.Root);
                if (v.Blade) UnityEngine.Object.Destroy(v.Blade);
                if (v.PuddleMat) UnityEngine.Object.Destroy(v.PuddleMat);
            }
            knifeViews.Clear();
            foreach (var v in chestViews) if (v.Root) UnityEngine.Object.Destroy(v.Root);
            chestViews.Clear();
            throughPairs.Clear();
            foreach (var dk in dollKnives.Values) KillDollKnife(dk);
            dollKnives.Clear();
        }

        /// <summary>
        /// Eye, Aura and Box are components, so their GameObjects are destroyed. The eye glows
        /// share EyeMat, which is destroyed once after them.
        /// </summary>
        private static void KillDollKnife(DollKnife dk) {
            if (dk.Knife) UnityEngine.Object.Destroy(dk.Knife);
            if (dk.Puddle) UnityEngine.Object.Destroy(dk.Puddle);
            if (dk.PuddleMat) UnityEngine.Object.Destroy(dk.PuddleMat);
            if (dk.Eye) UnityEngine.Object.Destroy(dk.Eye.gameObject);
            if (dk.Halo) UnityEngine.Object.Destroy(dk.Halo);
            if (dk.Ring) UnityEngine.Object.Destroy(dk.Ring);
            if (dk.Ring2) UnityEngine.Object.Destroy(dk.Ring2);
            if (dk.HaloMat) UnityEngine.Object.Destroy(dk.HaloMat);
            if (dk.RingMat) UnityEngine.Object.Destroy(dk.RingMat);
            if (dk.Ring2Mat) UnityEngine.Object.Destroy(dk.Ring2Mat);
            if (dk.Aura) UnityEngine.Object.Destroy(dk.Aura.gameObject);
            if (dk.Box) UnityEngine.Object.Destroy(dk.Box.gameObject);
            if (dk.EyeGlow != null)
                foreach (var g in dk.EyeGlow) if (g) UnityEngine.Object.Destroy(g);
            if (dk.EyeMat) UnityEngine.Object.Destroy(dk.EyeMat);
        }

        /// <summary>
        /// Knife views match Knives by index: extra views are trimmed from the end, and a view is
        /// rebuilt when its knife moved more than 2 cm (0.0004 = 0.02²). Views farther than 40 m
        /// from the camera are disabled and not animated.
        /// </summary>
        private static void UpdateViews(CreatureManager m, float dt) {
            float now = Time.time;
            var cam = Camera.main;
            Vector3 eye = cam ? cam.transform.position : Vector3.zero;
            while (knifeViews.Count > Knives.Count) {
                var v = knifeViews[knifeViews.Count - 1];
                if (v.Root) UnityEngine.Object.Destroy(v.Root);
                if (v.Blade) UnityEngine.Object.Destroy(v.Blade);
                if (v.PuddleMat) UnityEngine.Object.Destroy(v.PuddleMat);
                knifeViews.RemoveAt(knifeViews.Count - 1);
            }
            for (int i = 0; i < Knives.Count; i++) {
                var k = Knives[i];
                if (i >= knifeViews.Count) knifeViews.Add(BuildKnifeView(k));
                var v = knifeViews[i];
                if ((v.Pos - k.Pos).sqrMagnitude > 0.0004f) {
                    if (v.Root) UnityEngine.Object.Destroy(v.Root);
                    if (v.Blade) UnityEngine.Object.Destroy(v.Blade);
                    if (v.PuddleMat) UnityEngine.Object.Destroy(v.PuddleMat);
                    knifeViews[i] = v = BuildKnifeView(k);
                }
                if (!v.Root) continue;
                bool near = (k.Pos - eye).sqrMagnitude < 40f*40f;
                if (v.Root.activeSelf != near) v.Root.SetActive(near);
                if (!near) continue;
                // L'hote connait la fin du sommeil ; les clients la reconstruisent
                // depuis la duree restante recue.
                float left = m.IsHost ? Mathf.Max(0, k.DormantUntil - now) : k.Left;
                // A knife with 0.05 s or less of sleep counts as awake. wake runs 0→1 over the
                // last Dormant seconds and drives its rise out of the floor.
                bool dormant = left > 0.05f;
                float wake = dormant ? Mathf.Clamp01(1f - left/Dormant) : 1f;
                AnimateKnife(v, now, dormant, wake, dt);
            }
            // Vues des coffres : reconstruites si le nombre ou une position change.
            bool arrRebuild = chestViews.Count != Chests.Count;
            for (int i = 0; !arrRebuild && i < Chests.Count; i++)
                if ((chestViews[i].Pos - Chests[i].Pos).sqrMagnitude > 0.0004f) arrRebuild = true;
            if (arrRebuild) {
                foreach (var v in chestViews) if (v.Root) UnityEngine.Object.Destroy(v.Root);
                chestViews.Clear(); throughPairs.Clear();   // les vues detruites emportent leurs paires IgnoreCollision
                foreach (var c in Chests) chestViews.Add(BuildChest(c));
            }
            for (int i = 0; i < Chests.Count && i < chestViews.Count; i++)
                AnimateChest(m, Chests[i], chestViews[i], now, dt, eye);
            // Couteau dans la main des poupees armees + oeil rouge + aura.
            var presentKeys = new HashSet<int>();
            localWatched.Clear();
            // Props are built for armed, unlocked dolls whose visual is active. They are rebuilt
            // when the hand changes, for example when the right arm is lost.
            foreach (var d in Dolls.List) {
                if (!d.Armed || d.Locked || d.Vis == null || !d.Vis.Root || !d.Vis.Root.activeInHierarchy) continue;
                int mi = d.Vis.Missing;
                // main droite si intacte, sinon main gauche.
                Transform hand = (mi & 2) == 0 ? d.Vis.Limb(1) : (mi & 1) == 0 ? d.Vis.Limb(0) : null;
                if (!hand) continue;
                presentKeys.Add(d.Key);
                if (!dollKnives.TryGetValue(d.Key, out var dk) || !dk.Knife
                    || dk.Parent != hand) {
                    if (dk != null) KillDollKnife(dk);
                    dk = new DollKnife { Parent = hand };
                    float h = Mathf.Max(0.2f, d.Vis.H);
                    dk.Knife = KnifeModel(out _, false);
                    dk.Knife.transform.SetParent(hand, false);
                    dk.Knife.transform.localPosition = new Vector3(0, -0.275f, 0.02f);
                    dk.Knife.transform.localRotation = Quaternion.Euler(8, 0, 0);
                    // Scale grows with doll height over height: h = 0.5 gives (1.2 + 0.425)/0.5 =
                    // 3.25.
                    dk.Knife.transform.localScale = Vector3.one*((1.2f + 0.85f*h)/h);
                    var eyeGo = new GameObject("CreatureTelsarixOeil");
                    eyeGo.transform.SetParent(d.Vis.Root.transform, false);
                    eyeGo.transform.localPosition = new Vector3(0, 0.85f, 0.25f);
                    dk.Eye = eyeGo.AddComponent<Light>();
                    dk.Eye.type = LightType.Point;
                    dk.Eye.color = new Color(1f, 0.08f, 0.05f);
                    dk.Eye.range = 1.1f;
                    dk.Eye.intensity = 0.7f;
                    dk.Eye.shadows = LightShadows.None;
                    dollKnives[d.Key] = dk;
                }
                // The eye light flickers with Perlin noise and gets 0.8 more in fury. It is turned
                // off for the player possessing this doll, so the light does not sit in their own
                // view.
                if (dk.Eye) dk.Eye.intensity =
                    0.45f + 0.35f*Mathf.PerlinNoise(now*2f, d.Key*0.1f)
                    + (d.Fury ? 0.8f : 0);
                bool mine = d.Possessed && m.IsLocalCreature && LocalPossKey == d.Key;
                if (dk.Eye && dk.Eye.enabled == mine) dk.Eye.enabled = !mine;
                UpdateAura(m, d, dk, now, dt, cam, eye);
            }
            // Props of dolls not seen this frame are destroyed, which covers disarmed, locked and
            // deleted dolls.
            if (dollKnives.Count > presentKeys.Count) {
                foreach (var k in new List<int>(dollKnives.Keys))
                    if (!presentKeys.Contains(k)) { KillDollKnife(dollKnives[k]); dollKnives.Remove(k); }
            }
        }

        // Lumiere rouge, halo, cercles au sol et boite a musique d'une poupee armee.
        private static void UpdateAura(CreatureManager m, Dolls.Doll d, DollKnife dk, float now, float dt, Camera cam, Vector3 eye) {
            float h = Mathf.Max(0.2f, d.Vis.H);
            Vector3 center = d.Vis.Root.transform.position + Vector3.up*h*0.5f;
            bool held = Dolls.IsHeldSt(d);
            bool near = (center - eye).sqrMagnitude < 40f*40f;
            bool seen = false;
            // The local player sees the doll when it is within 16 m, about 37° of the view centre
            // (dot > 0.8) and not blocked by Default geometry. The creature player and held dolls
            // never count.
            if (cam && !held && !m.IsLocalCreature) {
                Vector3 to = center - eye;
                float dist = to.magnitude;
                if (dist < 16f && dist > 0.05f && Vector3.Dot(cam.transform.forward, to/dist) > 0.8f
                    && !Physics.Linecast(eye, center, LayerMask.GetMask("Default"), QueryTriggerInteraction.Ignore))
                    seen = true;
            }
            bool mine = d.Possessed && m.IsLocalCreature && LocalPossKey == d.Key;
            if (seen && !d.Possessed) localWatched.Add(d.Key);
            bool looked = !held && (seen || d.Watched);
            // Look rises at 3/s and falls at 0.7/s, so the glow reacts fast and fades slowly;
            // MeLook counts only the local player's gaze and feeds the music volume.
            dk.Look = Mathf.MoveTowards(dk.Look, looked ? 1f : 0f, dt*(looked ? 3f : 0.7f));
            dk.MeLook = Mathf.MoveTowards(dk.MeLook, seen ? 1f : 0f, dt*(seen ? 1.2f : 0.45f));
            float look = dk.Look;
            // While watched, noise briefly dims the aura and halo for a flicker.
            float flick = look > 0.3f && Mathf.PerlinNoise(now*13f, d.Key*0.37f) > 0.68f ? 0.45f : 0f;
            if (!dk.Aura) {
                var go = new GameObject("CreatureTelsarixAura");
                go.transform.SetParent(d.Vis.Root.transform, false);
                dk.Aura = go.AddComponent<Light>();
                dk.Aura.type = LightType.Point;
                dk.Aura.color = new Color(1f, 0.04f, 0.03f);
                dk.Aura.shadows = LightShadows.None;
            }
            dk.Aura.transform.position = center + Vector3.up*h*0.2f;
            dk.Aura.range = 2.2f + h*1.5f + look*0.8f;
            dk.Aura.intensity = (0.9f + 0.4f*Mathf.PerlinNoise(now*1.7f, d.Key*0.2f))*(1f + look*0.9f)*(1f - flick*0.8f);
            if (dk.Aura.enabled == mine) dk.Aura.enabled = !mine;
            if (!dk.Halo) dk.Halo = Flat("CreatureTelsarixHalo", HaloTex(), out dk.HaloMat, Color.clear);
            bool showHalo = near && !mine;
            if (dk.Halo.activeSelf != showHalo) dk.Halo.SetActive(showHalo);
            UpdateEyeGlow(d, dk, now, eye, near && !mine && d.Possessed);
            // The halo is a camera-facing quad placed slightly in front of the doll's centre,
            // stretched taller than wide.
            if (showHalo) {
                Vector3 dir = center - eye;
                dir = dir.sqrMagnitude > 0.001f ? dir.normalized : Vector3.forward;
                dk.Halo.transform.position = center + dir*(0.08f + h*0.12f);
                dk.Halo.transform.rotation = Quaternion.LookRotation(dir);
                float s = h*(1f + 0.03f*Mathf.Sin(now*2.1f + d.Key))*(1f + 0.06f*look);
                dk.Halo.transform.localScale = new Vector3(s*1.05f, s*1.9f, 1f);
                float al = (0.32f + 0.12f*Mathf.PerlinNoise(now*0.9f, d.Key*0.5f) + 0.3f*look)*(1f - flick);
                dk.HaloMat.color = new Color(1f, 0.05f, 0.03f, al);
            }
            if (!dk.Ring) {
                dk.Ring = Flat("CreatureTelsarixCercleOmbre", ShadowRingTex(), out dk.RingMat, Color.clear);
                dk.Ring2 = Flat("CreatureTelsarixCercleRouge", GlowRingTex(), out dk.Ring2Mat, Color.clear);
                dk.RingMat.renderQueue = 2999;
                dk.Ring2Mat.renderQueue = 3000;
                dk.Spin = Random.Range(0f, 360f);
                dk.Spin2 = Random.Range(0f, 360f);
            }
            RaycastHit gh = default;
            // The rings need ground within h + 3 m under the doll's centre. Both quads are enabled
            // and disabled together.
            bool ground = near && Physics.Raycast(center, Vector3.down, out gh, h + 3f, LayerMask.GetMask("Default"), QueryTriggerInteraction.Ignore);
            if (dk.Ring.activeSelf != ground) {
                dk.Ring.SetActive(ground);
                dk.Ring2.SetActive(ground);
            }
            if (ground) {
                // Spin and pulse slow as look rises, so the rings go still while the doll is
                // watched.
                float calm = 1f - look;
                dk.Spin += dt*14f*calm;
                dk.Spin2 -= dt*22f*calm;
                Quaternion up = Quaternion.FromToRotation(Vector3.up, gh.normal);
                dk.Ring.transform.SetPositionAndRotation(gh.point + gh.normal*0.012f, up*Quaternion.Euler(90f, dk.Spin, 0));
                dk.Ring2.transform.SetPositionAndRotation(gh.point + gh.normal*0.02f, up*Quaternion.Euler(90f, dk.Spin2, 0));
                float pulse = 1f + 0.05f*Mathf.Sin(now*1.3f + d.Key)*calm;
                float rs = (1.9f + h*1.1f)*pulse*(1f - 0.1f*look);
                dk.Ring.transform.localScale = new Vector3(rs, rs, 1f);
                dk.Ring2.transform.localScale = new Vector3(rs*0.78f, rs*0.78f, 1f);
                // The rings fade as the doll rises above the floor; fully opaque while resting
                // (for h = 0.5 the clamp stays at 1) and gone 1.5 m higher.
                float fadeH = Mathf.Clamp01(1f - (center.y - gh.point.y - h)/1.5f);
                dk.RingMat.color = new Color(0.75f, 0.2f, 0.2f, 0.92f*fadeH);
                dk.Ring2Mat.color = new Color(1f, 0.06f, 0.03f, (0.45f + 0.15f*Mathf.Sin(now*2.7f)*calm + 0.4f*look)*(1f - flick)*fadeH);
            }
            // Boite a musique : seulement quand le joueur local la regarde.
            float vol = (Cfg.TelsarixMusiqueVolume != null ? Cfg.TelsarixMusiqueVolume.Value : 0.7f)*dk.MeLook*dk.MeLook;
            if (vol > 0.001f) {
                if (!dk.Box) {
                    var bg = new GameObject("CreatureTelsarixBoiteMusique");
                    bg.transform.SetParent(d.Vis.Root.transform, false);
                    bg.transform.localPosition = Vector3.up*h*0.5f;
                    dk.Box = bg.AddComponent<AudioSource>();
                    dk.Box.clip = TelsarixSfx.MusicBox();
                    dk.Box.loop = true;
                    dk.Box.spatialBlend = 0.75f;
                    dk.Box.rolloffMode = AudioRolloffMode.Linear;
                    dk.Box.minDistance = 2f;
                    dk.Box.maxDistance = 26f;
                    dk.Box.dopplerLevel = 0f;
                    dk.Box.outputAudioMixerGroup = GeneratorModel.Mixer();
                }
                // Playback restarts from the start with the pitch reset, whenever the box was
                // stopped.
                if (dk.Box.clip && !dk.Box.isPlaying) {
                    dk.Box.time = 0f;
                    dk.BoxPitch = 1f;
                    dk.Box.Play();
                }
                // While seen, pitch sinks toward 0.8 at 0.008 per second (about 25 s to get there)
                // and recovers six times faster when the player looks away.
                dk.BoxPitch = seen ? Mathf.MoveTowards(dk.BoxPitch, 0.8f, dt*0.008f) : Mathf.MoveTowards(dk.BoxPitch, 1f, dt*0.05f);
                dk.Box.pitch = dk.BoxPitch*(1f + 0.018f*(Mathf.PerlinNoise(now*0.6f, d.Key*0.9f) - 0.5f));
                dk.Box.volume = Mathf.Clamp01(vol);
                return;
            }
            if (dk.Box && dk.Box.isPlaying) dk.Box.Stop();
        }

        // Lueur rouge sur les yeux d'une poupee possedee.
        private static void UpdateEyeGlow(Dolls.Doll d, DollKnife dk, float now, Vector3 eye, bool show) {
            int count = d.Vis.EyeCount;
            if (!show || count == 0) {
                if (dk.EyeGlow != null)
                    foreach (var g in dk.EyeGlow) if (g && g.activeSelf) g.SetActive(false);
                return;
            }
            if (dk.EyeGlow == null || dk.EyeGlow.Length != count) {
                if (dk.EyeGlow != null)
                    foreach (var g in dk.EyeGlow) if (g) UnityEngine.Object.Destroy(g);
                dk.EyeGlow = new GameObject[count];
                for (int i = 0; i < count; i++) {
                    dk.EyeGlow[i] = Flat("CreatureTelsarixOeilRouge", WispTex(), out var mat, Color.clear);
                    if (i == 0) dk.EyeMat = mat;
                    else {
                        dk.EyeGlow[i].GetComponent<Renderer>().sharedMaterial = dk.EyeMat;
                        UnityEngine.Object.Destroy(mat);
                    }
                }
                dk.EyeMat.renderQueue = 3002;
            }
            float h = Mathf.Max(0.2f, d.Vis.H);
            float pulse = 0.75f + 0.25f*Mathf.Sin(now*2.3f + d.Key) + (Mathf.PerlinNoise(now*0.8f, d.Key) > 0.7f ? 0.35f : 0f);
            dk.EyeMat.color = new Color(1f, 0.08f, 0.04f, Mathf.Clamp01(0.85f*pulse));
            float size = (0.07f + 0.09f*h)*(0.9f + 0.2f*pulse);
            for (int i = 0; i < count; i++) {
                var g = dk.EyeGlow[i];
                if (!g) continue;
                if (!g.activeSelf) g.SetActive(true);
                Vector3 p = d.Vis.EyePos(i);
                Vector3 dir = p - eye;
                dir = dir.sqrMagnitude > 0.0001f ? dir.normalized : Vector3.forward;
                // Each glow sits 2 cm toward the viewer from the eye and faces along the viewer's
                // line, so it is not hidden inside the head.
                g.transform.position = p - dir*0.02f;
                g.transform.rotation = Quaternion.LookRotation(dir);
                g.transform.localScale = new Vector3(size, size, 1f);
            }
        }

        /// <summary>
        /// White texture whose alpha carries a wobbly ring at radius 0.55, a soft fill and eleven
        /// rays, faded to zero at the edge; tinting comes from the material colour. Built once and
        /// cached.
        /// </summary>
        private static Texture2D HaloTex() {
            if (haloTex) return haloTex;
            Color32[] px = new Color32[128*128];
            for (int y = 0; y < 128; y++)
                for (int x = 0; x < 128; x++) {
                    float u = x/127f*2f - 1f, v = y/127f*2f - 1f;
                    float r = Mathf.Sqrt(u*u + v*v);
                    float ang = Mathf.Atan2(v, u);
                    float wob = 0.06f*(Mathf.PerlinNoise(Mathf.Cos(ang)*2.5f + 7f, Mathf.Sin(ang)*2.5f + 7f) - 0.5f);
                    float ring = Mathf.Exp(-Mathf.Pow((r - 0.55f - wob)/0.17f, 2f));
                    float fill = Mathf.Clamp01(1f - r/0.6f)*0.35f;
                    float rays = Mathf.Pow(Mathf.Max(0f, Mathf.Sin(ang*11f + Mathf.Sin(ang*3f)*2f)), 12f)
                        * Mathf.Clamp01((1f - r)/0.45f)*0.5f;
                    float a = Mathf.Clamp01(Mathf.Max(ring, fill) + rays)*Mathf.Clamp01((1f - r)/0.15f);
                    px[y*128 + x] = new Color(1f, 1f, 1f, a);
                }
            return haloTex = Tex(128, 128, px, true);
        }

        /// <summary>
        /// Noisy ring at radius 0.68 with swirling streaks and a faint centre; darker colour where
        /// the noise is strong. Cached after the first call.
        /// </summary>
        private static Texture2D ShadowRingTex() {
            if (shadowRingTex) return shadowRingTex;
            Color32[] px = new Color32[256*256];
            for (int y = 0; y < 256; y++)
                for (int x = 0; x < 256; x++) {
                    float u = x/255f*2f - 1f, v = y/255f*2f - 1f;
                    float r = Mathf.Sqrt(u*u + v*v);
                    float ang = Mathf.Atan2(v, u);
                    float ca = Mathf.Cos(ang), sa = Mathf.Sin(ang);
                    float n = Mathf.PerlinNoise(ca*3f + r*4f + 11f, sa*3f + r*4f + 5f)*0.65f
                            + Mathf.PerlinNoise(ca*7f + r*9f, sa*7f - r*9f + 40f)*0.35f;
                    float ring = Mathf.Exp(-Mathf.Pow((r - 0.68f)/0.2f, 2f));
                    float swirl = Mathf.Pow(Mathf.Max(0f, Mathf.Sin(ang*9f + r*6f + n*3f)), 10f)
                        * Mathf.Clamp01((1f - r)/0.25f)*Mathf.Clamp01((r - 0.25f)/0.2f);
                    float fill = Mathf.Clamp01(1f - r/0.5f)*0.35f;
                    float a = Mathf.Clamp01(ring*(0.45f + n*0.9f) + swirl*0.85f + fill)*Mathf.Clamp01((1f - r)/0.08f);
                    float lum = Mathf.Clamp01(1.25f - n*1.6f);
                    px[y*256 + x] = new Color(lum, lum*0.12f, lum*0.1f, a);
                }
            return shadowRingTex = Tex(256, 256, px, true);
        }

        /// <summary>
        /// Thin ring at radius 0.8 broken by noise gaps, a faint outer line and 13 evenly spaced
        /// ticks (the angle is scaled by 13/2π). Cached after the first call.
        /// </summary>
        private static Texture2D GlowRingTex() {
            if (glowRingTex) return glowRingTex;
            Color32[] px = new Color32[256*256];
            for (int y = 0; y < 256; y++)
                for (int x = 0; x < 256; x++) {
                    float u = x/255f*2f - 1f, v = y/255f*2f - 1f;
                    float r = Mathf.Sqrt(u*u + v*v);
                    float ang = Mathf.Atan2(v, u);
                    float wob = 0.015f*(Mathf.PerlinNoise(Mathf.Cos(ang)*6f + 3f, Mathf.Sin(ang)*6f + 9f) - 0.5f);
                    float line = Mathf.Exp(-Mathf.Pow((r - 0.8f - wob)/0.018f, 2f));
                    float gap = Mathf.PerlinNoise(ang*2.2f + 30f, 1.7f) > 0.72f ? 0.15f : 1f;
                    float outer = Mathf.Exp(-Mathf.Pow((r - 0.93f)/0.01f, 2f))*0.35f;
                    float seg = ang/6.2831855f*13f;
                    float ticks = Mathf.Exp(-Mathf.Pow((seg - Mathf.Floor(seg) - 0.5f)/0.035f, 2f))
                        * (r > 0.72f && r < 0.88f ? 1f : 0f)*0.9f;
                    float glow = Mathf.Exp(-Mathf.Pow((r - 0.8f)/0.08f, 2f))*0.25f;
                    float a = Mathf.Clamp01(line*gap + outer + ticks + glow)*Mathf.Clamp01((1f - r)/0.04f);
                    px[y*256 + x] = new Color(1f, 1f, 1f, a);
                }
            return glowRingTex = Tex(256, 256, px, true);
        }

        /// <summary>
        /// Sleeping knives sit lower and rise as they wake: at wake 0 the offset is -6 mm, at wake
        /// 1 it is +4 mm, after which awake knives bob.
        /// </summary>
        private static void AnimateKnife(KnifeView v, float now, bool dormant, float wake, float dt) {
            v.Model.transform.localPosition = new Vector3(0,
                dormant ? 0.004f - 0.01f*(1f - wake) : 0.006f + 0.002f*Mathf.Sin(now*1.3f), 0);
            // Awake knives glint every 2.5–6 s for 0.6 s, with emission rising from 0.06 to 1.66
            // times the red. This works because each ground knife owns its blade material.
            if (!dormant && now >= v.NextGlint) {
                v.NextGlint = now + Random.Range(2.5f, 6f);
                v.GlintT = now;
            }
            float gt = now - v.GlintT;
            float glint = !dormant && gt < 0.6f ? Mathf.Sin(Mathf.Clamp01(gt/0.6f)*Mathf.PI) : 0f;
            if (v.Blade) v.Blade.SetColor("_EmissionColor", new Color(0.9f, 0.05f, 0.03f)*(0.06f + 1.6f*glint));
            var cam = Camera.main;
            for (int i = 0; i < v.Wisps.Length; i++) {
                var w = v.Wisps[i];
                if (!w) continue;
                // Each wisp loops t over 0–1, rising and widening as it goes, slower and lower
                // while the knife sleeps. Alpha is a half-sine of t set through a
                // MaterialPropertyBlock, so the shared wisp material is not changed.
                v.WispT[i] += dt*(dormant ? 0.25f : 0.5f);
                if (v.WispT[i] > 1f) v.WispT[i]--;
                float t = v.WispT[i];
                float ph = i*2.39f;
                w.localPosition = new Vector3(Mathf.Cos(ph + t*2f)*0.12f*(1f - t*0.5f),
                    0.02f + t*(dormant ? 0.2f : 0.45f), Mathf.Sin(ph + t*2f)*0.12f);
                float s = 0.06f + 0.08f*t;
                w.localScale = Vector3.one*s*(1f - t*0.3f);
                if (cam) w.rotation = Quaternion.LookRotation(w.position - cam.transform.position);
                var r = w.GetComponent<Renderer>();
                if (r) {
                    var mpb = new MaterialPropertyBlock();
                    r.GetPropertyBlock(mpb);
                    mpb.SetColor("_Color", new Color(0, 0, 0, 0.55f*Mathf.Sin(t*Mathf.PI)*(dormant ? 0.4f : 1f)));
                    r.SetPropertyBlock(mpb);
                }
            }
        }

        /// <summary>
        /// The host measures lock age from LockedAt, clients from the synced AgeNow. Progress is
        /// age over LockDuration, so 35 s of 70 gives 0.5, and the effects escalate past 0.43, 0.71
        /// and 0.8.
        /// </summary>
        private static void AnimateChest(CreatureManager m, Chest c, ChestView v, float now, float dt, Vector3 eye) {
            if (!v.Root) return;
            bool closed = c.Closed;
            float age = closed ? (m.IsHost ? now - c.LockedAt : c.AgeNow) : -1f;
            float dur = LockDuration;
            float prog = closed ? Mathf.Clamp01(age/dur) : 0f;
            bool near = (v.Pos - eye).sqrMagnitude < 45f*45f;
            float target = closed ? 0f : -100f;
            // Closed/open transitions found here also start slam and burst animations, so a missed
            // sound event still animates the lid.
            if (closed && !v.WasClosed) v.SlamT = Mathf.Max(v.SlamT, now - 0.01f);
            if (!closed && v.WasClosed) v.BurstT = Mathf.Max(v.BurstT, now - 0.01f);
            v.WasClosed = closed;
            float sinceBurst = now - v.BurstT;
            // A burst throws the lid to -128° in 0.12 s, then a damped oscillation settles it at
            // -100°. Otherwise the lid slams shut at 900°/s or opens at 160°/s.
            if (!closed && sinceBurst < 1.2f)
                v.LidAngle = sinceBurst < 0.12f ? Mathf.Lerp(0f, -128f, sinceBurst/0.12f)
                    : -100f - 28f*Mathf.Exp(-(sinceBurst - 0.12f)*5f)*Mathf.Cos((sinceBurst - 0.12f)*18f);
            else
                v.LidAngle = Mathf.MoveTowards(v.LidAngle, target, dt*(closed ? 900f : 160f));
            float bump = 0f;
            Vector3 shake = Vector3.zero;
            if (closed && near) {
                // Coups de plus en plus frequents a mesure que la liberation approche.
                if (now >= v.NextKnock) {
                    // Knocks come every 1.6–3 s early, 0.8–1.5 s past 43 % and 0.22–0.55 s past 71
                    // %. Scrapes, chains and giggles are added by chance at the later stages.
                    float wait = prog < 0.43f ? Random.Range(1.6f, 3f)
                        : prog < 0.71f ? Random.Range(0.8f, 1.5f) : Random.Range(0.22f, 0.55f);
                    v.NextKnock = now + wait;
                    v.KnockT = now;
                    TelsarixSfx.Knock(v.Pos + Vector3.up*0.3f, Mathf.Lerp(0.5f, 1f, prog));
                    if (prog > 0.43f && Random.value < 0.35f) TelsarixSfx.Play(SndScrape, null, v.Pos + Vector3.up*0.4f);
                    if (prog > 0.71f && Random.value < 0.5f) TelsarixSfx.Chains(v.Pos + Vector3.up*0.4f);
                    if (Random.value < 0.18f) TelsarixSfx.Giggle(v.Pos + Vector3.up*0.3f);
                }
                float sk = now - v.KnockT;
                // Each knock kicks the lid up for 0.18 s, by 3° at the start up to 9° near
                // release. Beyond 80 % the body also jitters, reaching 2.5 cm of noise at 100 %.
                bump = sk < 0.18f ? Mathf.Sin(sk/0.18f*Mathf.PI)*Mathf.Lerp(3f, 9f, prog) : 0f;
                if (prog > 0.8f)
                    shake = new Vector3(Mathf.PerlinNoise(now*23f, 1f) - 0.5f, 0, Mathf.PerlinNoise(now*21f, 7f) - 0.5f)
                        * 0.025f*(prog - 0.8f)*5f;
                float tip = 0f;
                // Past 43 % the hidden blade pokes through the lid in a repeating cycle (rise,
                // hold, retract), twice as fast past 71 %.
                if (prog > 0.43f) {
                    float r = Mathf.Repeat(now*(prog > 0.71f ? 1.6f : 0.8f), 1f);
                    tip = r < 0.25f ? r/0.25f : r < 0.5f ? 1f : Mathf.Max(0f, 1f - (r - 0.5f)/0.2f);
                }
                v.TipOut = Mathf.MoveTowards(v.TipOut, tip, dt*6f);
            } else v.TipOut = 0f;
            v.Lid.localRotation = Quaternion.Euler(v.LidAngle - bump, 0, 0);
            v.Body.localPosition = shake;
            if (v.Tip) {
                bool out_ = v.TipOut > 0.02f;
                if (v.Tip.gameObject.activeSelf != out_) v.Tip.gameObject.SetActive(out_);
                v.Tip.localPosition = new Vector3(v.Tip.localPosition.x, -0.11f + 0.1f*v.TipOut, v.Tip.localPosition.z);
            }
            if (v.Chains && v.Chains.gameObject.activeSelf != closed) v.Chains.gameObject.SetActive(closed);
            if (v.LockShut && v.LockShut.gameObject.activeSelf != closed) v.LockShut.gameObject.SetActive(closed);
            if (v.LockOpen && v.LockOpen.gameObject.activeSelf == closed) v.LockOpen.gameObject.SetActive(!closed);
            if (v.Glow) {
                // The inner glow lights only when the lid is open past 40° and the chest is within
                // 45 m.
                bool open = !closed && v.LidAngle < -40f;
                v.Glow.enabled = open && near;
                if (open) v.Glow.intensity = 0.55f + 0.25f*Mathf.PerlinNoise(now*1.7f, v.Pos.x);
            }
        }

        // === MODELES ============================================================
        private static Shader Std => std ? std : (std = Shader.Find("Standard"));
        private static Shader Sprite => sprite ? sprite : (sprite = Shader.Find("Sprites/Default") ?? Shader.Find("UI/Default"));

        /// <summary>
        /// Standard-shader material with metallic and smoothness set; DontSave keeps it out of
        /// scene saving.
        /// </summary>
        private static Material Mat(Color c, Texture2D tex, float metal, float smooth) {
            var mat = new Material(Std) { hideFlags = HideFlags.DontSave, color = c };
            if (tex) mat.mainTexture = tex;
            mat.SetFloat("_Metallic", metal);
            mat.SetFloat("_Glossiness", smooth);
            return mat;
        }

        /// <summary>
        /// The chalk material is switched to Standard fade mode by hand: _Mode 2 with
        /// SrcAlpha/OneMinusSrcAlpha blending and no depth write, queued just before other
        /// transparent surfaces.
        /// </summary>
        private static void InitMats() {
            if (wood) return;
            wood = Mat(Color.white, WoodTex(false), 0f, 0.18f);
            woodLid = Mat(Color.white, WoodTex(true), 0f, 0.2f);
            iron = Mat(Color.white, IronTex(), 0.55f, 0.3f);
            rust = Mat(new Color(0.45f, 0.24f, 0.12f), IronTex(), 0.35f, 0.2f);
            handle = Mat(Color.white, HandleTex(), 0f, 0.42f);
            inner = Mat(new Color(0.05f, 0.02f, 0.02f), null, 0f, 0.05f);
            inner.EnableKeyword("_EMISSION");
            inner.SetColor("_EmissionColor", new Color(0.12f, 0.02f, 0.01f));
            steelShared = BladeMat();
            chalk = new Material(Std) { hideFlags = HideFlags.DontSave, mainTexture = ChalkTex(), color = new Color(1f, 1f, 1f, 0.85f) };
            chalk.SetFloat("_Mode", 2f);
            chalk.SetInt("_SrcBlend", 5);
            chalk.SetInt("_DstBlend", 10);
            chalk.SetInt("_ZWrite", 0);
            chalk.EnableKeyword("_ALPHABLEND_ON");
            chalk.SetFloat("_Glossiness", 0.05f);
            chalk.renderQueue = 2998;
        }

        /// <summary>
        /// Blade material with a faint red emission that AnimateKnife raises on owned blades.
        /// </summary>
        private static Material BladeMat() {
            var mat = Mat(Color.white, BladeTex(), 0.85f, 0.72f);
            mat.EnableKeyword("_EMISSION");
            mat.SetColor("_EmissionColor", new Color(0.05f, 0f, 0f));
            return mat;
        }

        /// <summary>
        /// Visual-only primitive: its collider is removed, so chest parts block nothing except the
        /// chest root's own BoxCollider.
        /// </summary>
        private static GameObject Box(Transform parent, Vector3 pos, Vector3 size, Material mat, Quaternion? rot = null, PrimitiveType type = PrimitiveType.Cube) {
            var go = GameObject.CreatePrimitive(type);
            UnityEngine.Object.Destroy(go.GetComponent<Collider>());
            go.name = "Piece";
            go.transform.SetParent(parent, false);
            go.transform.localPosition = pos;
            go.transform.localScale = size;
            go.transform.localRotation = rot ?? Quaternion.identity;
            go.GetComponent<Renderer>().sharedMaterial = mat;
            return go;
        }

        /// <summary>
        /// Unlit quad with its own transparent material, which is handed to the caller to own and
        /// destroy. Shadows are off so overlays leave no marks.
        /// </summary>
        private static GameObject Flat(string name, Texture2D tex, out Material mat, Color col) {
            var go = GameObject.CreatePrimitive(PrimitiveType.Quad);
            UnityEngine.Object.Destroy(go.GetComponent<Collider>());
            go.name = name;
            mat = new Material(Sprite) { hideFlags = HideFlags.DontSave, mainTexture = tex, color = col };
            mat.renderQueue = 3001;
            var r = go.GetComponent<Renderer>();
            r.sharedMaterial = mat;
            r.shadowCastingMode = ShadowCastingMode.Off;
            r.receiveShadows = false;
            return go;
        }

        /// <summary>
        /// With ownBlade the knife gets a private blade material that the caller must destroy;
        /// otherwise it shares steelShared, which must not be destroyed.
        /// </summary>
        private static GameObject KnifeModel(out Material blade, bool ownBlade = false) {
            InitMats();
            var root = new GameObject("CreatureCouteau");
            blade = ownBlade ? BladeMat() : steelShared;
            var lame = new GameObject("Lame");
            lame.transform.SetParent(root.transform, false);
            lame.AddComponent<MeshFilter>().sharedMesh = BladeMesh();
            lame.AddComponent<MeshRenderer>().sharedMaterial = blade;
            Box(root.transform, new Vector3(0, 0.001f, 0.004f), new Vector3(0.012f, 0.03f, 0.012f), iron);       // garde
            Box(root.transform, new Vector3(0, -0.002f, -0.05f), new Vector3(0.016f, 0.026f, 0.1f), handle);     // manche
            for (int i = 0; i < 3; i++)
                Box(root.transform, new Vector3(0, -0.002f, -0.018f - i*0.03f), new Vector3(0.019f, 0.007f, 0.007f), iron, null, PrimitiveType.Sphere);   // rivets
            return root;
        }

        /// <summary>
        /// Blade built from 15 stations along z from 1 cm to 17 cm. The spine sinks slightly and
        /// the edge curves up toward it, so at the tip the two are 1 mm apart.
        /// </summary>
        private static Mesh BladeMesh() {
            float Z(float u) => 0.01f + 0.16f*u;
            float Spine(float u) => 0.013f - 0.005f*u*u*u;
            float Edge(float u) => -0.019f + 0.026f*Mathf.Pow(u, 2.3f);
            if (bladeMesh) return bladeMesh;
            var verts = new List<Vector3>();
            var uvs = new List<Vector2>();
            var tris = new List<int>();
            // Deux faces.
            for (int side = -1; side <= 1; side += 2) {
                int b0 = verts.Count;
                for (int i = 0; i <= 14; i++) {
                    float u = i/14f;
                    verts.Add(new Vector3(0.0008f*side, Spine(u), Z(u))); uvs.Add(new Vector2(u, 1f));
                    verts.Add(new Vector3(0.000288f*side, Edge(u), Z(u))); uvs.Add(new Vector2(u, 0f));
                }
                for (int i = 0; i < 14; i++) {
                    int q = b0 + i*2;
                    if (side > 0) tris.AddRange(new[] { q, q + 1, q + 2, q + 1, q + 3, q + 2 });
                    else tris.AddRange(new[] { q, q + 2, q + 1, q + 1, q + 2, q + 3 });
                }
            }
            // Dos et tranchant.
            for (int strip = 0; strip < 2; strip++) {
                int b0 = verts.Count;
                for (int i = 0; i <= 14; i++) {
                    float u = i/14f;
                    float y = strip == 0 ? Spine(u) : Edge(u);
                    float w = strip == 0 ? 0.0008f : 0.000288f;
                    float uv = strip == 0 ? 1f : 0f;
                    verts.Add(new Vector3(-w, y, Z(u))); uvs.Add(new Vector2(u, uv));
                    verts.Add(new Vector3(w, y, Z(u))); uvs.Add(new Vector2(u, uv));
                }
                for (int i = 0; i < 14; i++) {
                    int q = b0 + i*2;
                    if (strip == 0) tris.AddRange(new[] { q, q + 2, q + 1, q + 1, q + 2, q + 3 });
                    else tris.AddRange(new[] { q, q + 1, q + 2, q + 1, q + 3, q + 2 });
                }
            }
            bladeMesh = new Mesh { name = "CreatureLame" };
            bladeMesh.SetVertices(verts);
            bladeMesh.SetUVs(0, uvs);
            bladeMesh.SetTriangles(tris, 0);
            bladeMesh.RecalculateNormals();
            bladeMesh.RecalculateBounds();
            return bladeMesh;
        }

        // Couteau de l'ombre au sol : couteau couche + volutes noires.
        private static KnifeView BuildKnifeView(Knife k) {
            var v = new KnifeView { Pos = k.Pos };
            v.Root = new GameObject("CreatureCouteauOmbre");
            v.Root.transform.SetPositionAndRotation(k.Pos, Quaternion.Euler(0, k.Yaw, 0));
            v.Model = new GameObject("Pose");
            v.Model.transform.SetParent(v.Root.transform, false);
            var knife = KnifeModel(out v.Blade, true);
            knife.transform.SetParent(v.Model.transform, false);
            knife.transform.localRotation = Quaternion.Euler(0, 0, 90f);
            knife.transform.localPosition = new Vector3(0, 0.01f, 0.03f);
            v.Wisps = new Transform[7];
            v.WispT = new float[7];
            for (int i = 0; i < v.Wisps.Length; i++) {
                var w = Flat("Volute", WispTex(), out var own, new Color(0, 0, 0, 0.5f));
                w.transform.SetParent(v.Root.transform, false);
                v.Wisps[i] = w.transform;
                v.WispT[i] = (float)i/v.Wisps.Length;
                UnityEngine.Object.Destroy(own);
                w.GetComponent<Renderer>().sharedMaterial = WispMat();
            }
            v.NextGlint = Time.time + Random.Range(1f, 4f);
            return v;
        }

        /// <summary>
        /// One wisp material shared by every knife view; per-wisp alpha comes from property blocks.
        /// </summary>
        private static Material WispMat() {
            if (wispMat) return wispMat;
            wispMat = new Material(Sprite) { hideFlags = HideFlags.DontSave, mainTexture = WispTex(), color = Color.white };
            wispMat.renderQueue = 3002;
            return wispMat;
        }

        // Coffre a jouets : caisse ferree, couvercle, chaines, cadenas, lueur interieure.
        private static ChestView BuildChest(Chest c) {
            InitMats();
            var v = new ChestView { Pos = c.Pos, LidAngle = c.Closed ? 0f : -100f, WasClosed = c.Closed };
            v.Root = new GameObject("CreatureCoffreAJouets");
            v.Root.transform.SetPositionAndRotation(c.Pos, Quaternion.Euler(0, c.Yaw, 0));
            var col = v.Root.AddComponent<BoxCollider>();
            col.center = new Vector3(0, 0.27f, 0);
            col.size = new Vector3(0.9f, 0.54f, 0.5f);
            var body = new GameObject("Caisse").transform;
            body.SetParent(v.Root.transform, false);
            v.Body = body;
            Box(body, new Vector3(0, 0.03f, 0), new Vector3(0.9f, 0.06f, 0.5f), wood);
            Box(body, new Vector3(0, 0.24f, 0.235f), new Vector3(0.9f, 0.46f, 0.03f), wood);
            Box(body, new Vector3(0, 0.24f, -0.235f), new Vector3(0.9f, 0.46f, 0.03f), wood);
            Box(body, new Vector3(0.435f, 0.24f, 0), new Vector3(0.03f, 0.46f, 0.44f), wood);
            Box(body, new Vector3(-0.435f, 0.24f, 0), new Vector3(0.03f, 0.46f, 0.44f), wood);
            Box(body, new Vector3(0, 0.065f, 0), new Vector3(0.84f, 0.01f, 0.44f), inner);
            // Pieds.
            foreach (float x in new[] { -0.4f, 0.4f })
                foreach (float z in new[] { -0.2f, 0.2f })
                    Box(body, new Vector3(x, 0.012f, z), new Vector3(0.07f, 0.03f, 0.07f), iron);
            // Bandes de fer + rivets.
            foreach (float x in new[] { -0.29f, 0.29f }) {
                Box(body, new Vector3(x, 0.24f, 0.254f), new Vector3(0.05f, 0.46f, 0.008f), iron);
                Box(body, new Vector3(x, 0.24f, -0.254f), new Vector3(0.05f, 0.46f, 0.008f), iron);
                for (int q = 0; q < 3; q++)
                    Box(body, new Vector3(x, 0.08f + q*0.15f, 0.26f), Vector3.one*0.014f, rust, null, PrimitiveType.Sphere);
            }
            // Coins.
            foreach (float x in new[] { -0.45f, 0.45f })
                foreach (float y in new[] { 0.04f, 0.44f })
                    foreach (float z in new[] { -0.25f, 0.25f })
                        Box(body, new Vector3(x, y, z), new Vector3(0.06f, 0.06f, 0.06f), iron);
            // Poignees.
            foreach (float x in new[] { -0.462f, 0.462f })
                Box(body, new Vector3(x, 0.3f, 0), new Vector3(0.012f, 0.03f, 0.16f), rust);
            // Dessin a la craie sur la face avant.
            var chalkGo = GameObject.CreatePrimitive(PrimitiveType.Quad);
            UnityEngine.Object.Destroy(chalkGo.GetComponent<Collider>());
            chalkGo.name = "Craie";
            chalkGo.transform.SetParent(body, false);
            chalkGo.transform.localPosition = new Vector3(0, 0.24f, 0.2515f);
            chalkGo.transform.localRotation = Quaternion.Euler(0, 180f, 0);
            chalkGo.transform.localScale = new Vector3(0.5f, 0.36f, 1f);
            var chalkR = chalkGo.GetComponent<Renderer>();
            chalkR.sharedMaterial = chalk;
            chalkR.shadowCastingMode = ShadowCastingMode.Off;
            // Moraillon + cadenas (ferme / pose au sol).
            Box(body, new Vector3(0, 0.41f, 0.258f), new Vector3(0.04f, 0.03f, 0.012f), iron);
            v.LockShut = Padlock(body, new Vector3(0, 0.36f, 0.28f), Quaternion.identity).transform;
            v.LockOpen = Padlock(body, new Vector3(0.12f, 0.035f, 0.31f), Quaternion.Euler(90f, 25f, 0)).transform;
            // Couvercle (pivot a l'arriere).
            var lid = new GameObject("Couvercle").transform;
            lid.SetParent(body, false);
            lid.localPosition = new Vector3(0, 0.47f, -0.25f);
            v.Lid = lid;
            Box(lid, new Vector3(0, 0.03f, 0.25f), new Vector3(0.92f, 0.06f, 0.52f), woodLid);
            foreach (float x in new[] { -0.29f, 0.29f })
                Box(lid, new Vector3(x, 0.062f, 0.25f), new Vector3(0.05f, 0.006f, 0.525f), iron);
            Box(lid, new Vector3(0, 0.03f, 0.513f), new Vector3(0.94f, 0.05f, 0.008f), iron);
            Box(lid, new Vector3(0, -0.02f, 0.517f), new Vector3(0.06f, 0.08f, 0.006f), iron);
            foreach (float x in new[] { -0.3f, 0f, 0.3f })
                Box(lid, new Vector3(x, 0, 0.005f), new Vector3(0.05f, 0.03f, 0.02f), rust);
            // Lame qui traverse le couvercle quand l'enfant se debat.
            var tip = KnifeModel(out _, false);
            tip.name = "LameQuiTraverse";
            tip.transform.SetParent(lid, false);
            tip.transform.localRotation = Quaternion.Euler(-90f, Random.Range(0f, 360f), 0);
            tip.transform.localPosition = new Vector3(Random.Range(-0.25f, 0.25f), -0.11f, Random.Range(0.15f, 0.35f));
            tip.SetActive(false);
            v.Tip = tip.transform;
            // Chaines.
            var chains = new GameObject("Chaines").transform;
            chains.SetParent(body, false);
            v.Chains = chains;
            // Seventeen rust links across the front in alternating orientation, sagging slightly
            // in the middle, plus six hanging at the hasp; shown only while closed.
            for (int i = 0; i < 17; i++) {
                float x = -0.46f + i*0.0575f;
                float y = 0.425f - 0.025f*Mathf.Sin(i/16f*Mathf.PI);
                Box(chains, new Vector3(x, y, 0.27f), new Vector3(0.016f, 0.022f, 0.006f), rust,
                    Quaternion.Euler(0, i%2 == 0 ? 0f : 90f, 90f), PrimitiveType.Capsule);
            }
            for (int i = 0; i < 6; i++)
                Box(chains, new Vector3(0, 0.48f - i*0.05f, 0.274f), new Vector3(0.016f, 0.022f, 0.006f), rust,
                    Quaternion.Euler(0, i%2 == 0 ? 0f : 90f, 0), PrimitiveType.Capsule);
            chains.gameObject.SetActive(c.Closed);
            v.LockShut.gameObject.SetActive(c.Closed);
            v.LockOpen.gameObject.SetActive(!c.Closed);
            // Lueur interieure (coffre ouvert).
            var glow = new GameObject("Lueur");
            glow.transform.SetParent(body, false);
            glow.transform.localPosition = new Vector3(0, 0.3f, 0);
            v.Glow = glow.AddComponent<Light>();
            v.Glow.type = LightType.Point;
            v.Glow.color = new Color(1f, 0.32f, 0.16f);
            v.Glow.range = 1.3f;
            v.Glow.intensity = 0.6f;
            v.Glow.shadows = LightShadows.None;
            v.Lid.localRotation = Quaternion.Euler(v.LidAngle, 0, 0);
            return v;
        }

        /// <summary>
        /// Padlock built from a body, a dark keyhole and a three-piece shackle; BuildChest makes
        /// one on the hasp and one lying on the floor.
        /// </summary>
        private static GameObject Padlock(Transform parent, Vector3 pos, Quaternion rot) {
            var go = new GameObject("Cadenas");
            go.transform.SetParent(parent, false);
            go.transform.localPosition = pos;
            go.transform.localRotation = rot;
            Box(go.transform, Vector3.zero, new Vector3(0.06f, 0.065f, 0.026f), rust);
            Box(go.transform, new Vector3(0, -0.01f, 0.014f), new Vector3(0.012f, 0.018f, 0.004f), inner);
            Box(go.transform, new Vector3(-0.02f, 0.05f, 0), new Vector3(0.009f, 0.02f, 0.009f), iron, null, PrimitiveType.Cylinder);
            Box(go.transform, new Vector3(0.02f, 0.05f, 0), new Vector3(0.009f, 0.02f, 0.009f), iron, null, PrimitiveType.Cylinder);
            Box(go.transform, new Vector3(0, 0.07f, 0), new Vector3(0.009f, 0.022f, 0.009f), iron, Quaternion.Euler(0, 0, 90f), PrimitiveType.Cylinder);
            return go;
        }

        // === TEXTURES ===========================================================
        private static Texture2D Tex(int w, int h, Color32[] px, bool clamp = false) {
            var tex = new Texture2D(w, h, TextureFormat.RGBA32, true) {
                wrapMode = clamp ? TextureWrapMode.Clamp : TextureWrapMode.Repeat,
                filterMode = FilterMode.Bilinear,
                hideFlags = HideFlags.HideAndDontSave };
            tex.SetPixels32(px);
            tex.Apply(true, false);
            return tex;
        }

        // Planches de bois (le couvercle porte des rainures gravees).
        private static Texture2D WoodTex(bool lid) {
            Color32[] px = new Color32[256*256];
            void Groove(int x0, int y0, int x1, int y1, int wdt) {
                int n = Mathf.Max(Mathf.Abs(x1 - x0), Mathf.Abs(y1 - y0));
                for (int q = 0; q <= n; q++) {
                    int cx = x0 + (x1 - x0)*q/Mathf.Max(1, n);
                    int cy = y0 + (y1 - y0)*q/Mathf.Max(1, n);
                    for (int dy = -wdt; dy <= wdt; dy++)
                        for (int dx = -wdt; dx <= wdt; dx++) {
                            int x = cx + dx, y = cy + dy;
                            if (x < 0 || y < 0 || x >= 256 || y >= 256) continue;
                            Color c = px[y*256 + x];
                            c *= Mathf.Abs(dx) == wdt || Mathf.Abs(dy) == wdt ? 0.6f : 0.28f;
                            c.a = 1f;
                            px[y*256 + x] = c;
                        }
                }
            }
            var rnd = new System.Random(lid ? 913 : 912);
            float[] tone = new float[8];
            for (int i = 0; i < 8; i++) tone[i] = 0.8f + 0.35f*(float)rnd.NextDouble();
            for (int y = 0; y < 256; y++)
                for (int x = 0; x < 256; x++) {
                    int plank = y/32;
                    float inPlank = y%32/32f;
                    float grain = Mathf.PerlinNoise(x*0.02f + plank*7f, y*0.35f)*0.6f
                                + Mathf.PerlinNoise(x*0.12f, y*0.9f + plank)*0.25f;
                    float rings = 0.5f + 0.5f*Mathf.Sin(x*0.05f + grain*6f + plank*3f);
                    float lum = (0.55f + 0.3f*grain + 0.12f*rings)*tone[plank];
                    if (inPlank < 0.06f || inPlank > 0.95f) lum *= 0.35f;
                    if (Mathf.PerlinNoise(x*0.04f + 50f, y*0.04f) > 0.72f) lum *= 1.2f;
                    Color c = new Color(0.25f, 0.14f, 0.075f)*lum;
                    if (Mathf.Abs(Mathf.Sin(x*0.31f + y*0.11f))*Mathf.PerlinNoise(x*0.07f, y*0.07f + 9f) > 0.62f) c *= 0.7f;
                    px[y*256 + x] = new Color(c.r, c.g, c.b, 1f);
                }
            if (lid) {
                Groove(64, 60, 64, 196, 3);
                Groove(36, 150, 92, 150, 3);
                Groove(192, 60, 192, 196, 3);
                Groove(164, 106, 220, 106, 3);
                for (int i = 0; i < 5; i++) {
                    int x = 110 + i*9;
                    Groove(x, 90, x + 4, 170, 1);
                }
            }
            return Tex(256, 256, px, false);
        }

        /// <summary>
        /// Dark grey blended toward rust where the coarse noise passes 0.45, modulated by fine
        /// noise.
        /// </summary>
        private static Texture2D IronTex() {
            Color32[] px = new Color32[64*64];
            for (int y = 0; y < 64; y++)
                for (int x = 0; x < 64; x++) {
                    float n = Mathf.PerlinNoise(x*0.15f, y*0.15f);
                    float fine = Mathf.PerlinNoise(x*0.5f + 20f, y*0.5f);
                    Color c = Color.Lerp(new Color(0.18f, 0.17f, 0.16f), new Color(0.42f, 0.22f, 0.1f),
                        Mathf.Clamp01((n - 0.45f)*2.5f))*(0.8f + 0.3f*fine);
                    px[y*64 + x] = new Color(c.r, c.g, c.b, 1f);
                }
            return Tex(64, 64, px, false);
        }

        // Lame : acier, fil clair, gorge, poincon, rouille et sang seche.
        private static Texture2D BladeTex() {
            Color32[] px = new Color32[256*64];
            var rnd = new System.Random(4711);
            int drips = 6;
            float[] dPos = new float[drips], dLen = new float[drips], dWid = new float[drips];
            for (int i = 0; i < drips; i++) {
                dPos[i] = 0.5f + 0.45f*(float)rnd.NextDouble();
                dLen[i] = 0.25f + 0.45f*(float)rnd.NextDouble();
                dWid[i] = 0.006f + 0.01f*(float)rnd.NextDouble();
            }
            for (int y = 0; y < 64; y++)
                for (int x = 0; x < 256; x++) {
                    float u = x/255f;
                    float v = y/63f;
                    float n = Mathf.PerlinNoise(x*0.015f, y*1.7f)*0.1f + Mathf.PerlinNoise(x*0.05f + 30f, y*4.1f)*0.05f;
                    float lum = 0.58f + n;
                    if (v < 0.3f) {
                        lum = 0.78f + n*0.6f + (0.3f - v)*0.5f;
                        if (v < 0.04f) lum = 0.97f;
                    }
                    if (Mathf.Abs(v - 0.3f) < 0.018f) lum *= 0.62f;
                    if (v > 0.9f) lum *= 0.78f;
                    if (u < 0.06f) lum *= 0.7f + u*5f;
                    Color c = new Color(lum*0.97f, lum*0.99f, lum*1.03f);
                    if (u > 0.08f && u < 0.17f && v > 0.5f && v < 0.78f) {
                        bool frame = u < 0.088f || u > 0.162f || v < 0.52f || v > 0.76f;
                        bool bars = (Mathf.Abs(u - 0.11f) < 0.004f || Mathf.Abs(u - 0.125f) < 0.004f || Mathf.Abs(u - 0.14f) < 0.004f)
                            && v > 0.57f && v < 0.71f;
                        if (frame | bars) c *= 0.55f;
                    }
                    float stain = Mathf.PerlinNoise(x*0.04f + 11f, y*0.12f + 5f);
                    if (stain > 0.62f) c = Color.Lerp(c, new Color(0.42f, 0.36f, 0.3f), (stain - 0.62f)*1.6f);
                    if (rnd.NextDouble() < 0.004) c = Color.Lerp(c, new Color(0.35f, 0.17f, 0.07f), 0.7f);
                    float blood = Mathf.Clamp01((u - 0.42f)*2.2f)*(Mathf.PerlinNoise(x*0.06f, y*0.11f + 3f)*0.8f + (1f - v)*0.55f) - 0.45f;
                    for (int i = 0; i < drips; i++)
                        if (Mathf.Abs(u - dPos[i]) < dWid[i]*(1.2f - v) && v < dLen[i])
                            blood = Mathf.Max(blood, 0.35f + (dLen[i] - v));
                    if (blood > 0f) {
                        float t = Mathf.Clamp01(blood*3.5f);
                        Color bc = Color.Lerp(new Color(0.33f, 0.04f, 0.03f), new Color(0.16f, 0.02f, 0.015f), Mathf.PerlinNoise(x*0.2f, y*0.2f));
                        c = Color.Lerp(c, bc, t*0.95f);
                        if (blood < 0.05f) c *= 0.8f;
                    }
                    px[y*256 + x] = new Color(Mathf.Clamp01(c.r), Mathf.Clamp01(c.g), Mathf.Clamp01(c.b), 1f);
                }
            return Tex(256, 64, px, true);
        }

        /// <summary>
        /// Dark wood grain for the handle with a few darker, reddish patches.
        /// </summary>
        private static Texture2D HandleTex() {
            Color32[] px = new Color32[64*64];
            for (int y = 0; y < 64; y++)
                for (int x = 0; x < 64; x++) {
                    float grain = Mathf.PerlinNoise(x*0.08f, y*0.6f)*0.6f + Mathf.PerlinNoise(x*0.3f + 7f, y*1.4f)*0.2f;
                    float rings = 0.5f + 0.5f*Mathf.Sin(y*0.45f + grain*7f);
                    float lum = 0.55f + 0.35f*grain + 0.15f*rings;
                    Color c = new Color(0.26f, 0.13f, 0.07f)*lum;
                    if (Mathf.PerlinNoise(x*0.1f + 40f, y*0.1f) > 0.6f) c *= 0.75f;
                    if (Mathf.PerlinNoise(x*0.18f + 90f, y*0.18f + 20f) > 0.74f)
                        c = Color.Lerp(c, new Color(0.2f, 0.02f, 0.02f), 0.7f);
                    px[y*64 + x] = new Color(c.r, c.g, c.b, 1f);
                }
            return Tex(64, 64, px, false);
        }

        /// <summary>
        /// Blob whose radius wobbles around 0.62 with seven spikes; alpha is squared for a soft
        /// edge. Cached after the first call.
        /// </summary>
        private static Texture2D PuddleTex() {
            if (puddleTex) return puddleTex;
            Color32[] px = new Color32[128*128];
            for (int y = 0; y < 128; y++)
                for (int x = 0; x < 128; x++) {
                    float u = x/127f*2f - 1f, v = y/127f*2f - 1f;
                    float ang = Mathf.Atan2(v, u);
                    float r = Mathf.Sqrt(u*u + v*v);
                    float edge = 0.62f + 0.12f*Mathf.Sin(ang*5f + 1f) + 0.08f*Mathf.Sin(ang*9f)
                        + 0.1f*(Mathf.PerlinNoise(Mathf.Cos(ang)*2f + 3f, Mathf.Sin(ang)*2f + 3f) - 0.5f);
                    float a = Mathf.Clamp01((edge - r)/0.18f);
                    float spikes = Mathf.Pow(Mathf.Max(0f, Mathf.Sin(ang*7f)), 18f)*Mathf.Clamp01((0.98f - r)/0.3f);
                    a = Mathf.Max(a, spikes*0.8f);
                    px[y*128 + x] = new Color(1f, 1f, 1f, a*a);
                }
            puddleTex = Tex(128, 128, px, true);
            return puddleTex;
        }

        /// <summary>
        /// Round 32 × 32 puff with alpha (1 - r)², used for wisps and eye glows. Cached after the
        /// first call.
        /// </summary>
        private static Texture2D WispTex() {
            if (wispTex) return wispTex;
            Color32[] px = new Color32[1024];
            for (int y=0; y<32; y++) for (int x=0; x<32; x++) {
                float u = x/31f*2-1, v = y/31f*2-1;
                float r = Mathf.Clamp01(1 - Mathf.Sqrt(u*u+v*v));
                px[y*32+x] = new Color(1f, 1f, 1f, r*r);
            }
            wispTex = Tex(32, 32, px, true);
            return wispTex;
        }

        // Dessin a la craie sur la face avant du coffre (traits irreguliers).
        private static Texture2D ChalkTex() {
            Color32[] px = new Color32[256*184];
            System.Random rc = new System.Random(4242);
            void Dot(int x, int y, int rad) {
                for (int dy = -rad; dy <= rad; dy++)
                    for (int dx = -rad; dx <= rad; dx++) {
                        int px_ = x + dx, py = y + dy;
                        if (px_ < 0 || py < 0 || px_ >= 256 || py >= 184 || dx*dx + dy*dy > rad*rad) continue;
                        if (rc.NextDouble() < 0.28) continue;
                        byte a = (byte)(150 + rc.Next(100));
                        if (px[py*256 + px_].a < a) px[py*256 + px_] = new Color32(235, 232, 220, a);
                    }
            }
            System.Action<float,float,float,float,int> line = (x0,y0,x1,y1,rad) => {
                int n = Mathf.CeilToInt(Mathf.Max(Mathf.Abs(x1-x0), Mathf.Abs(y1-y0)));
                for (int i=0; i<=n; i++) {
                    float t = (float)i/Mathf.Max(1,n);
                    Dot(Mathf.RoundToInt(Mathf.Lerp(x0,x1,t)+(float)(rc.NextDouble()-0.5)),
                       Mathf.RoundToInt(Mathf.Lerp(y0,y1,t)+(float)(rc.NextDouble()-0.5)), rad);
                }
            };
            line(30,40, 30,120,2);
            line(12,98, 48,98,2);
            line(226,60, 226,150,2);
            line(206,80, 246,80,2);
            line(118,150, 118,110,2);
            line(118,110, 104,92,2);
            line(118,110, 132,92,2);
            line(118,135, 100,125,2);
            line(118,135, 136,125,2);
            // tete ronde
            for (int o=0; o<24; o++) {
                float a = o/24f*Mathf.PI*2;
                Dot(118+Mathf.RoundToInt(Mathf.Cos(a)*11), 162+Mathf.RoundToInt(Mathf.Sin(a)*11), 1);
            }
            line(113,158, 111,150,1); line(123,158, 125,150,1);
            line(150,60, 190,60,2);
            line(150,60, 150,95,2);
            line(190,60, 190,95,2);
            line(150,95, 170,115,2);
            line(190,95, 170,115,2);
            // Trois rangees de gribouillis en zigzag.
            for (int bb=0; bb<3; bb++) {
                float y=24+bb*14;
                float x=60;
                while (x<200) {
                    float wd = 6+(float)rc.NextDouble()*10, hh = 4+(float)rc.NextDouble()*4;
                    line(x,y, x+wd*0.3f,y+hh,1);
                    line(x+wd*0.3f,y+hh, x+wd*0.6f,y,1);
                    line(x+wd*0.6f,y, x+wd,y+hh*0.6f,1);
                    x += wd+4+(float)rc.NextDouble()*6;
                }
            }
            return Tex(256, 184, px, true);
        }

        /// <summary>
        /// Authoritative on the host; on clients the list is overwritten by every accepted sync.
        /// </summary>
        internal static readonly List<Knife> Knives = new List<Knife>();
        internal static readonly List<Chest> Chests = new List<Chest>();
        /// <summary>
        /// Bleeding target id to the time its trail stops; positive ids are player actors.
        /// </summary>
        internal static readonly Dictionary<int, float> Bleed = new Dictionary<int, float>();
        private static readonly List<KnifeView> knifeViews = new List<KnifeView>();
        private static readonly List<ChestView> chestViews = new List<ChestView>();
        /// <summary>
        /// Per-doll props keyed by doll key, created and pruned in UpdateViews.
        /// </summary>
        private static readonly Dictionary<int, DollKnife> dollKnives = new Dictionary<int, DollKnife>();

        /// <summary>
        /// The host uses DormantUntil in its own clock. Clients store the received remaining time
        /// and receive time instead, so Left counts down locally: 8 s received at t=20 reads 5 at
        /// t=23.
        /// </summary>
        internal sealed class Knife {
            public Vector3 Pos;
            public float Yaw;
            public float DormantUntil;
            public float DormLeft;
            public float RecvAt;
            public float Left => Mathf.Max(0f, DormLeft - (Time.time - RecvAt));
        }

        /// <summary>
        /// A non-zero Key means closed and is the key of the doll inside. LockedAt is meaningful
        /// only on the host, Age and RecvAt only on clients, and Free is the opening progress in
        /// 0–1.
        /// </summary>
        internal sealed class Chest {
            public Vector3 Pos;
            public float Yaw;
            public int Key;
            public int Locker;
            public float LockedAt;
            public float Free;
            public float NextKnock;
            public float Age;
            public float RecvAt;
            public Vector3 Fwd => Quaternion.Euler(0, Yaw, 0)*Vector3.forward;
            public Vector3 Mouth => Pos + Vector3.up*0.55f;
            public Vector3 Inside => Pos + Vector3.up*0.24f;
            public bool Closed => Key != 0;
            public float AgeNow => Age + (Time.time - RecvAt);
        }

        /// <summary>
        /// Pos is the knife position at build time, compared against the knife to trigger a
        /// rebuild; GlintT starts in the past so no glint plays at creation.
        /// </summary>
        internal sealed class KnifeView {
            public GameObject Root;
            public GameObject Model;
            public GameObject Puddle;
            public Transform[] Wisps;
            public float[] WispT;
            public Material Blade;
            public Material PuddleMat;
            public Vector3 Pos;
            public float NextGlint;
            public float GlintT = -9f;
        }

        /// <summary>
        /// Timer fields start at -9 so no slam, burst or knock animation plays when a view is
        /// built.
        /// </summary>
        internal sealed class ChestView {
            public GameObject Root;
            public Transform Body;
            public Transform Lid;
            public Transform Chains;
            public Transform LockShut;
            public Transform LockOpen;
            public Transform Tip;
            public Light Glow;
            public Vector3 Pos;
            public float NextKnock;
            public float TipOut;
            public bool WasClosed;
            public float LidAngle = -100f;
            public float BurstT = -9f;
            public float SlamT = -9f;
            public float KnockT = -9f;
        }

        /// <summary>
        /// Props hung on one armed doll plus its smoothed look values; everything here is destroyed
        /// by KillDollKnife.
        /// </summary>
        private sealed class DollKnife {
            public GameObject Knife;
            public GameObject Puddle;
            public Light Eye;
            public Transform Parent;
            public Material PuddleMat;
            public GameObject Halo;
            public GameObject Ring;
            public GameObject Ring2;
            public Material HaloMat;
            public Material RingMat;
            public Material Ring2Mat;
            public Light Aura;
            public AudioSource Box;
            public float Look;
            public float MeLook;
            public float Spin;
            public float Spin2;
            public GameObject[] EyeGlow;
            public Material EyeMat;
            public float BoxPitch = 1f;
        }

        /// <summary>
        /// A 1.6 s burst of stabs at a mouse kill site, timed from T0 with the next stab at Next.
        /// </summary>
        private sealed class Frenzy {
            public int Key;
            public int Victim;
            public Vector3 At;
            public float T0;
            public float Next;
        }

        /// <summary>
        /// A knife dropped on possession exit, fading from T0 at resting point P; Mat is the owned
        /// puddle material.
        /// </summary>
        private sealed class Vanish {
            public GameObject Go;
            public float T0;
            public Vector3 P;
            public Material Mat;
        }
    }
}
