/*
 * Turns orb valuables on the map into walking dolls and runs their behaviour on the host. Scan
 * finds orbs, skips those owned by other systems, hides the orb's renderers and lights, and builds
 * a doll visual through Dress. It also drops entries whose object is gone, leaving ashes or a
 * burst. HostUpdate walks each doll every tick through a fixed priority chain: locked, fallen off
 * the map, holy-water drowning, soulless rot or pyre, burning, held, stunned, tired, then fear or
 * wandering. Shared static state (List, netStates, dirty, syncT) links these steps, and any change
 * sets dirty so Broadcast sends sooner.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace NorteRix {
    internal static partial class Dolls {

        internal const int KindStates = 10, KindSound = 11;
        /// <summary>
        /// State codes stored in Doll.St. IsHollow groups 7 and 8, and LivePositions and FreeCount
        /// filter on several of these codes.
        /// </summary>
        private const int StIdle = 0, StWalk = 1, StFlee = 2, StTired = 3, StHeld = 4, StSleep = 5, StCaptured = 6, StHollow = 7, StHollowHeld = 8, StPyre = 9, StDrown = 10, StRot = 11;
        private const int StFrozen = 12, StHide = 13, StWatch = 14, StSneak = 15, StStalk = 16;
        // Noms des etats sous lesquels la possession et l'esprit des poupees les lisent.
        // Extracting, Extracted, Smash, Roam, Locked et Air ne sont aucun etat de poupee.
        private static class St {
            /// <summary>
            /// Aliases onto the same codes, so St.Sit equals StHide (13), and St.Wander and St.Rest
            /// both equal StIdle (0).
            /// </summary>
            internal const int Sit = StHide, Wander = StIdle, Rest = StIdle, Walk = StWalk, Chase = StFlee, Grabbed = StHeld;
            internal const int Sleep = StSleep, Caged = StCaptured, Holy = StDrown, Dying = StPyre, Dead = StRot, Broken = StHollow, Fallen = StFrozen;
            /// <summary>
            /// These values start at 100, above every St* code, so comparing them with Doll.St
            /// never matches.
            /// </summary>
            internal const int Extracting = 100, Extracted = 101, Smash = 102, Roam = 103, Locked = 104, Air = 105;
        }
        internal const int KindIntro = 12, KindIntroSpots = 13;
        /// <summary>
        /// The pyre destroys the body once PyreTime + 0.6 s, so 5.1 s, has passed since PyreT0.
        /// </summary>
        internal const float PyreTime = 4.5f;
        /// <summary>
        /// A rotting body is destroyed once RotTime + 0.5 s, so 5.5 s, has passed since RotT0.
        /// </summary>
        internal const float BurnTime = 7f, RotTime = 5f;
        private const int SndSqueak = 0, SndGiggle = 1, SndShriek = 2, SndPant = 3, SndGurgle = 4, SndSob = 5;
        /// <summary>
        /// HostUpdate counts syncT down by dt and calls Broadcast from it.
        /// </summary>
        private static float scanT, syncT;
        /// <summary>
        /// Set whenever a synced field changes, so the next broadcast comes early instead of
        /// waiting for syncT to run out.
        /// </summary>
        private static bool dirty;

        // cache des points valides (eau non mortelle, sol solide) : souffle des
        // poupees et choix des zones a degager
        private static System.Collections.Generic.List<Vector3> pointsCache;
        private static float pointsMaxZd;

        // premier pas de la fuite : autour de cette distance de la zone
        // d'extraction une poupee fraichement effrayee decale son cap
        private const float AvoidR = 14f;

        private static Shader auraShader;
        private static bool auraShaderSearched;
        private const float AuraLife = 2.6f;
        private static Vector3 debugHoldPos;
        private static int debugSize;
        private static Vector3 goreCreaturePos;
        private static float goreCreatureSpeed;
        private static bool goreCreatureHas;
        private static int introPhase;
        private static float introSyncT;
        private static Vector3 introPyre;
        private static string introLevel;
        private const int IntCalm = 0, IntFlee = 1, IntWatch = 2, IntHide = 3, IntStalk = 4;
        internal const int RPossDoll = 95;
        internal const int PossExit = 0, PossDisarmed = 1, PossChest = 2, PossBroken = 3, PossReset = 4, PossExtract = 5, PossDrowned = 6;
        /// <summary>
        /// Key of the doll that HostUpdate hands to PossDrive instead of the normal chain; this
        /// doll can also be dipped even while Armed.
        /// </summary>
        internal static int PossKey;
        private static float possCdUntil, possNextStab, possStuckT, possHopAt, possNextLaugh;
        private static Vector3 possVel;
        private static bool possFocusFree;
        private static int grabBot, grabPhase, grabSlams;
        private static float grabT0, grabNextCheck, grabNextOrder, grabNextSlam, grabSlamUntil;
        private static Vector3 grabWall, grabWallN, grabStand;
        private const float SenseDrift = 1.5f;
        private static string telsarixLevel;
        private static float telsarixT0, telsarixCheckAt, telsarixFreeCdUntil;
        private static bool telsarixInitial;
        internal const float WatchRange = 16f;

        /// <summary>
        /// Covers both the lying and the held variant of an emptied doll.
        /// </summary>
        private static bool IsHollow(int st) {
            return st == StHollow || st == StHollowHeld;
        }

        /// <summary>
        /// The orbs setting must exist and be on; the dolls setting counts as on when it is missing
        /// (null).
        /// </summary>
        internal static bool Enabled { get { return Cfg.OrbesActives != null && Cfg.OrbesActives.B && (Cfg.PoupeesActives == null || Cfg.PoupeesActives.B); } }

        // libelle d'une taille : "petite orbe", ou "petite poupee" quand le
        // reglage poupees est actif (memes cles partout)
        internal static string Label(int size) {
            // Size 2 is large, 1 is medium, and any other value reads as small.
            if (!Enabled) return size == 2 ? "Grosse orbe" : (size == 1 ? "Orbe moyenne" : "Petite orbe");
            return size == 2 ? "Grosse poupee" : (size == 1 ? "Poupee moyenne" : "Petite poupee");
        }

        // mot seul ("orbe"/"orbes", "poupee"/"poupees") selon le reglage
        internal static string Word(bool plural) {
            if (!Enabled) return plural ? "orbes" : "orbe";
            return plural ? "poupees" : "poupee";
        }
        private static int KeyOf(PhysGrabObject p) { return Net.KeyOf(p); }
        /// <summary>
        /// Returns null when no doll carries the key, which Scan uses to detect a new orb.
        /// </summary>
        private static Doll Find(int key) { return List.Find(d => d.Key == key); }

        // la cle designe-t-elle une poupee vivante ?
        internal static bool IsKey(int key) { return List.Exists(d => d.Key == key); }

        // positions vivantes ; les brulees, captives et endormies ne comptent pas
        internal static System.Collections.Generic.List<Vector3> LivePositions() {
            var r = new System.Collections.Generic.List<Vector3>();
            foreach (Doll d in List)
                if (d.Pgo != null && !d.Pgo.dead && !d.Soulless && !d.Captured && d.St != StSleep) r.Add(Center(d));
            return r;
        }

        // combien de poupees sont encore libres ? Les poupees sans ame,
        // armees, captives ou consumees ne comptent plus
        internal static int FreeCount() {
            int n = 0;
            foreach (Doll d in List)
                if (d.Pgo != null && !d.Pgo.dead && !d.Captured && !d.Soulless && !d.Armed && !(Gore.Worthless(d.Key)) && d.St != StSleep && d.St != StCaptured && d.St != StPyre && !IsHollow(d.St)) n++;
            return n;
        }

        private static float Pause() {
            // The upper bound is raised to at least the minimum, so a max set below the min gives
            // a fixed pause equal to the min.
            return UnityEngine.Random.Range(Cfg.PoupeePauseMin.V, Mathf.Max(Cfg.PoupeePauseMin.V, Cfg.PoupeePauseMax.V));
        }

        // centre monde de la poupee. Une boule posee peut basculer : le
        // collider suit, donc son centre se recalcule depuis sa position propre
        private static Vector3 Center(Doll d) {
            // Once the object is gone, the last known center stands in.
            if (d.Pgo == null) return d.LastCenter;
            // LocalCenter was stored in local space by Dress, so a ball that rolls keeps a correct
            // world center.
            return d.Pgo.transform.TransformPoint(d.LocalCenter);
        }

        // actualise la liste : toute orbe sur carte devient poupee, les
        // disparues sont retirees
        private static void Scan(CreatureManager m) {
            // Keys met during this scan; only dolls missing from it are considered for removal
            // below.
            var seen = new System.Collections.Generic.HashSet<int>();
            foreach (ValuableObject v in UnityEngine.Object.FindObjectsByType<ValuableObject>(FindObjectsSortMode.None)) {
                if (v == null) continue;
                string nm = v.gameObject.name;
                // Orbs with these names are skipped by name before any component lookup.
                if (!Orbs.IsOrb(nm) || nm == "CreatureBoule" || nm == "CreatureVeilleur" || nm == "CreatureCrucifix" || nm == "CreatureMembre") continue; // boules, veilleur, crucifix et membres : pas des poupees
                PhysGrabObject pgo = v.GetComponent<PhysGrabObject>();
                if (pgo == null || pgo.dead) continue;
                int key = KeyOf(pgo);
                // Objects that belong to other systems (rat balls, possessed puppets, crosses,
                // parts of a dismembered doll) never become dolls here.
                if (RatBalls.List.Exists(b => b.Key == key)) continue; // boule de rat : les rats gerent
                if (Puppets.IsKey(key)) continue; // poupee possedee : geree a part
                if (Crosses.IsKey(key)) continue;   // crucifix : gere par le fantome
                if (DollParts.IsKey(key)) continue; // membre d'une poupee demembree : gere a part
                // On a multiplayer client, an orb whose state has not arrived yet is hidden but
                // not marked as seen.
                if (Net.Multi && !m.IsHost && !netStates.ContainsKey(key))
                    HidePending(pgo);               // invisible jusqu'a l'arrivee de son etat
                else {
                    seen.Add(key);
                    Doll d = Find(key);
                    if (d == null) {
                        // Size comes from the orb name, clamped to at least 0 so it can index
                        // Heights.
                        d = new Doll { Key = key, Pgo = pgo, Size = Mathf.Max(0, Orbs.SizeOf(nm)) };
                        // A state already received from the network is adopted at creation.
                        if (netStates.TryGetValue(key, out int st)) d.St = st;
                        // Only the host draws whether the doll is cursed, and only while haunting
                        // is enabled.
                        if (m.IsHost && Hantise.Enabled) d.Cursed = Hantise.DrawCursed();   // une poupee POSSEDANTE
                        List.Add(d);
                        Dress(d);
                        if (m.IsHost) TelsarixOnNew(m, d);
                    } else if (d.Pgo == null) d.Pgo = pgo;
                    // Re-hidden on every scan, because the renderers stay cached and only this
                    // keeps them disabled.
                    HideOrb(d);
                }
            }
            bool passive = Net.Multi && !m.IsHost;
            foreach (Doll d in List.ToArray()) {
                // Removed only if unseen AND its object is gone, is no longer named as an orb, or
                // (on a client) has no received state. On the host, an unseen doll whose orb still
                // exists stays.
                if (!seen.Contains(d.Key) && (d.Pgo == null || !Orbs.IsOrb(d.Pgo.gameObject.name) || (passive && !netStates.ContainsKey(d.Key)))) {
                    // A doll burning on the pyre leaves ashes, once (Ashed) and only while the
                    // manager is active.
                    if (d.St == StPyre) {
                        if (!d.Ashed && m.Active) {
                            // The pile sits at the doll's base (center minus radius) and is scaled
                            // by Size / 2, so 0, 0.5 or 1.
                            Pyre.AshPile(d.LastCenter - Vector3.up * d.R, d.Size / 2f);   // la poupee consumee est morte : les cendres restent au bucher
                            Gore.OnBurnt(d, d.LastCenter - Vector3.up * d.R);
                        }
                        if (d.Fire != null) d.Fire.Stop();
                    } else if (d.Pgo == null && d.Vis != null && d.Vis.Root != null && d.Vis.Root.activeSelf && m.Active) {
                        // detruite hors du bucher : elle eclate
                        Fluff.Burst(d.Vis.Root.transform.position + Vector3.up * Heights[d.Size] * 0.5f, d.Vis.Dress);
                        if (d.St != StRot) Gore.OnTornApart(d, d.Vis.Root.transform.position);
                    }
                    // false: the orb object is gone or no longer an orb, so nothing is restored.
                    Remove(d, false);
                }
            }
        }

        // invisible jusqu'a l'arrivee de son etat
        private static void HidePending(PhysGrabObject pgo) {
            // Disables every renderer and light, inactive children included, without caching them,
            // unlike Dress.
            foreach (Renderer r in pgo.GetComponentsInChildren<Renderer>(true))
                if (r != null && r.enabled) r.enabled = false;
            foreach (Light l in pgo.GetComponentsInChildren<Light>(true))
                if (l != null && l.enabled) l.enabled = false;
        }

        /// <summary>
        /// Caches the orb's renderers and lights for HideOrb and Remove, silences its particles,
        /// and measures it from its solid colliders.
        /// </summary>
        private static void Dress(Doll d) {
            PhysGrabObject h = d.Pgo;
            // detection du centre et du rayon par colliders
            d.Hidden = h.GetComponentsInChildren<Renderer>(true);
            d.Lights = h.GetComponentsInChildren<Light>(true);
            foreach (ParticleSystem p in h.GetComponentsInChildren<ParticleSystem>(true))
                p.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            Collider[] cols = h.GetComponentsInChildren<Collider>(true);
            Bounds b = new Bounds(h.transform.position, Vector3.zero);
            bool any = false;
            foreach (Collider c in cols) {
                // Trigger colliders are ignored, so the size reflects only the physical body.
                if (c == null || c.isTrigger) continue;
                if (!any) { b = c.bounds; any = true; } else b.Encapsulate(c.bounds);
            }
            // Radius is the largest extent, clamped to 0.08–0.7 m. Extents (0.2, 0.35, 0.2) give
            // 0.35; no solid collider gives 0.15.
            d.R = any ? Mathf.Clamp(Mathf.Max(b.extents.x, Mathf.Max(b.extents.y, b.extents.z)), 0.08f, 0.7f) : 0.15f;
            // Stored in local space so Center can follow rotation.
            d.LocalCenter = h.transform.InverseTransformPoint(any ? b.center : h.transform.position);
            HideOrb(d);
            // The doll model replaces the hidden orb, sized from Heights by doll size.
            d.Vis = DollVisual.Build(d.Key, d.Size, Heights[d.Size]);
            d.Yaw = UnityEngine.Random.Range(0f, 360f);
            Plugin.Log.LogInfo(string.Format("Creature : [Poupee] {0} {1} prete (orbe rayon {2:0.00} m, poupee {3:0.00} m)", Label(d.Size), d.Key, d.R, Heights[d.Size]));
        }
        private static void HideOrb(Doll d) {
            if (d.Hidden != null)
                foreach (Renderer r in d.Hidden)
                    if (r != null && r.enabled) r.enabled = false;
            if (d.Lights != null)
                foreach (Light l in d.Lights)
                    if (l != null && l.enabled) l.enabled = false;
        }

        /// <summary>
        /// With restoreOrb, the orb's renderers and lights are switched back on, but only if the
        /// object still exists as an orb.
        /// </summary>
        private static void Remove(Doll d, bool restoreOrb) {
            if (restoreOrb && d.Pgo != null && Orbs.IsOrb(d.Pgo.gameObject.name)) {
                if (d.Hidden != null)
                    foreach (Renderer r in d.Hidden) if (r != null) r.enabled = true;
                if (d.Lights != null)
                    foreach (Light l in d.Lights) if (l != null) l.enabled = true;
            }
            if (d.Fire != null) { d.Fire.Stop(); d.Fire = null; }
            if (d.Vis != null) d.Vis.Destroy();
            d.Vis = null;
            // Callers iterate a copy of List, since this mutates it.
            List.Remove(d);
        }

        internal static void ClearAll() {
            // Iterates a copy because Remove edits List. Every orb is restored, then every shared
            // cache and subsystem is reset.
            foreach (Doll d in List.ToArray()) Remove(d, true);
            List.Clear();
            netStates.Clear();
            Fluff.Clear();
            DollSoul.Clear();
            HolyFire.Clear();
            Pyre.Clear();

            ClearAuras();
            // int.MinValue acts as the no-debug-hold value; HostUpdate resets it to the same
            // value.
            pointsCache = null; debugHoldKey = int.MinValue;
            IntroClear();
            MindClear(); TelsarixClear();

            Telsarix.ClearAll();
        }

        internal static void HostUpdate(CreatureManager m, float dt) {
            // Nothing runs until a level is generated.
            if (!Enabled || LevelGenerator.Instance == null || !LevelGenerator.Instance.Generated) return;
            Pyre.HostEnsure();                    // config evolutive : le bucher apparait meme en pleine manche
            TelsarixHostUpdate(m, dt);
            IntroTick(m);
            float now = Time.time;
            // Built lazily, at most once per update, and only if some doll perceives this tick.
            System.Collections.Generic.List<Vector3> threats = null;
            GoreHostUpdate(m, dt);
            foreach (Doll d in List) {
                if (d.Pgo == null || d.Pgo.dead) continue;
                // A negative stamina is treated as not yet set up: stamina fills, and the first
                // giggle and idle end are randomised.
                if (d.Stamina < 0f) { d.Stamina = MaxStamina(d); d.NextGiggle = now + UnityEngine.Random.Range(4f, 14f); d.IdleUntil = now + UnityEngine.Random.Range(0f, Pause()); }
                // Cleared each tick; only the steering branches below set a movement.
                d.Desired = Vector3.zero;
                PhysGrabObject pgo = d.Pgo;
                Vector3 c = Center(d);

                if (d.Locked) { TelsarixHoldLocked(d); continue; }

                // A doll that fell below -60 m is handed to Rescue and skips the rest of the tick.
                if (c.y < -60f) { Rescue(d); continue; }
                bool held = pgo.playerGrabbing != null && pgo.playerGrabbing.Count > 0;
                bool banked = ValuableRespawn.IsBanked(pgo);
                // The debug hold counts as a held doll.
                if (d.Key == debugHoldKey) held = true;

                // A soulless doll is never dipped, and an armed one only if it is the possessed
                // doll. The last argument is set once a held doll has started drowning.
                bool dipped = !d.Soulless && (!d.Armed || d.Key == PossKey) && Pyre.Dipped(c, Heights[d.Size], held && d.Drown > 0.05f);
                // noyade : l'eau benite l'affaiblit tant qu'elle y est tenue,
                // jusqu'a lui arracher l'ame
                float needMax = DrownNeed(d);
                if (!d.Soulless) {
                    // l'eau benite eteint le feu
                    if (dipped && d.BurnUntil > now) d.BurnUntil = 0f;
                    // Drowning only builds while the doll is both in the water and held.
                    if (dipped && held) {
                        if (d.St != StDrown) Plugin.Log.LogInfo(string.Format("Creature : [Poupee] {0} ({1}) maintenue sous l'eau benite : elle se debat ({2:0.0} s)", d.Key, Label(d.Size), needMax));
                        d.Drown += dt;
                        if (d.Drown >= needMax && Hantise.Enabled) {
                            // DebugNext forces the outcome when set (1 possessed, 0 not);
                            // otherwise the doll's Cursed draw decides.
                            bool goPoss = Hantise.DebugNext >= 0 ? Hantise.DebugNext == 1 : d.Cursed;
                            if (goPoss) {
                                Hantise.DebugNext = -1;
                                // The holder is the first grabber's actor, the local actor under
                                // the debug hold, otherwise 0.
                                int holderK = 0;
                                if (pgo.playerGrabbing != null && pgo.playerGrabbing.Count > 0 && pgo.playerGrabbing[0] != null && pgo.playerGrabbing[0].playerAvatar != null) holderK = Net.ActorOf(pgo.playerGrabbing[0].playerAvatar);
                                else if (d.Key == debugHoldKey) holderK = Net.LocalActor;
                                // The possessed body becomes soulless and rotten at once, so the
                                // rot branch below takes it this same tick.
                                d.Soulless = true; d.Rotten = true; d.RotT0 = now; d.Path.Clear(); d.BurnUntil = 0f; d.BurnWas = false; d.Drown = 0f; d.BurnNet = false; dirty = true;
                                if (d.Key == debugHoldKey) debugHoldKey = int.MinValue;
                                Orbs.QueueRefill(Cfg.HantiseDelaiNouvelle.V);
                                Plugin.Log.LogInfo(string.Format("Creature : [Poupee] {0} noyee : c'etait une POSSEDANTE, son ame sort (porteur {1}), le corps pourrit", d.Key, holderK));
                                Hantise.HostStart(m, holderK, c);
                            }
                        }
                        // Reached only if the possession branch did not empty the doll: a plain
                        // loss of soul.
                        if (!d.Soulless && d.Drown >= needMax) {
                            // A forced non-possessed result is consumed.
                            if (Hantise.DebugNext == 0) Hantise.DebugNext = -1;
                            d.Soulless = true; d.Path.Clear(); d.BurnUntil = 0f; d.BurnWas = false; d.Drown = 0f;
                            if (d.BurnNet) d.BurnNet = false;     // l'ame est chassee : pas de feu residuel en main
                            dirty = true;
                            Plugin.Log.LogInfo(string.Format("Creature : [Poupee] {0} ({1}) noyee dans l'eau benite : elle perd son ame", d.Key, Label(d.Size)));
                        }
                    }
                    else d.Drown = Mathf.Max(0f, d.Drown - dt * (dipped ? 0.3f : 0.5f));
                    // lachee dans l'eau benite : elle tente d'en sortir en bondissant
                    if (dipped && !held && now >= d.NextEscape && pgo.rb != null && !pgo.rb.isKinematic) {
                        d.NextEscape = now + 0.9f;
                        Vector3 esc = UnityEngine.Random.insideUnitCircle.normalized;
                        Vector3 hm = new Vector3(esc.x, 0f, esc.y);
                        Vector3 wp;
                        // It jumps away from the nearest water within 2 m if the horizontal gap is
                        // over 2 cm (0.0004 = 0.02²); otherwise it picks a random heading.
                        if (Pyre.NearestWater(c, 2f, out wp)) { Vector3 fa = c - wp; fa.y = 0f; if (fa.sqrMagnitude > 0.0004f) hm = fa.normalized; }   // elle s'ecarte de l'eau benite
                        // Velocity change of 2.3 outward and 4.3 upward, followed by a 0.6 s stun.
                        pgo.rb.AddForce(hm * 2.3f + Vector3.up * 4.3f, ForceMode.VelocityChange);
                        d.StunUntil = now + 0.6f;
                        Sound(d, SndShriek, c);
                        Plugin.Log.LogInfo(string.Format("Creature : [Poupee] {0} lachee dans le benitier : elle saute dehors", d.Key));
                    }
                    int drPct = d.Soulless ? 0 : Mathf.RoundToInt(Mathf.Clamp01(d.Drown / needMax) * 100f);
                    // Synced only on a change of at least 4 points or on crossing zero: 37→40
                    // stays, 37→41 or 2→0 is sent.
                    if (Mathf.Abs(drPct - d.DrownPct) >= 4 || drPct == 0 != (d.DrownPct == 0)) { d.DrownPct = drPct; dirty = true; }
                }
                // A banked doll outside any font loses its soul and is then handled as soulless
                // below.
                if (!d.Soulless && banked && Pyre.NoFontAt(c))
                    { d.Soulless = true; }
                if (d.Soulless && d.Rotten) {
                    // videe de son ame : elle pourrit, puis disparait (hote)
                    SetSt(d, StRot);
                    // The body is destroyed once, 5.5 s after rot started; a failure is only
                    // logged.
                    if (!d.DestroySent && now - d.RotT0 >= RotTime + 0.5f) {
                        d.DestroySent = true;
                        try { pgo.DestroyPhysGrabObject(); Plugin.Log.LogInfo(string.Format("Creature : [Poupee] {0} : il ne reste rien du corps pourri", d.Key)); }
                        catch (Exception e) { Plugin.Log.LogWarning("Creature : [Poupee] destruction impossible : " + e.Message); }
                    }
                    continue;
                } else if (d.Soulless) {
                    // sans ame : deposee, elle brule sur le bucher
                    if (d.PyreT0 < 0f && banked && !held) {
                        d.PyreT0 = now;
                        d.Captured = true;
                        if (Gore.Worthless(d.Key)) { Net.Send(183, new object[] { "Ce corps demembre ne vaut plus rien. Il brule pour rien.", 4f }, -1, true); Plugin.Log.LogInfo(string.Format("Creature : [Gore] poupee {0} demembree posee sur le bucher : 0 point", d.Key)); }
                        Plugin.Log.LogInfo(string.Format("Creature : [Poupee] {0} ({1}) brule sur le bucher", d.Key, Label(d.Size)));
                    }
                    if (d.PyreT0 >= 0f) {
                        SetSt(d, StPyre);
                        if (!d.DestroySent && now - d.PyreT0 >= PyreTime + 0.6f) {
                            d.DestroySent = true;
                            try { pgo.DestroyPhysGrabObject(); Plugin.Log.LogInfo(string.Format("Creature : [Poupee] {0} reduite en cendres", d.Key)); }
                            catch (Exception e) { Plugin.Log.LogWarning("Creature : [Poupee] destruction impossible : " + e.Message); }
                        }
                    } else SetSt(d, held ? StHollowHeld : StHollow);
                    continue;
                }
                // Any doll with a soul that is banked is set alight through HostIgnite.
                if (banked) HostIgnite(d, c, held);
                bool burning = d.BurnUntil > now;
                // Only a change of burning state marks the sync.
                if (d.BurnNet != burning) { d.BurnNet = burning; dirty = true; }

                if (held && dipped) {
                    // maintenue dans l'eau benite : elle se debat et gazouille
                    SetSt(d, StDrown); d.Path.Clear();
                    // The gap between gurgles is 0.35–0.65 s times (1 + 1.5 × drown ratio); at
                    // half drowned the multiplier is 1.75.
                    if (now >= d.NextGurgle) { d.NextGurgle = now + UnityEngine.Random.Range(0.35f, 0.65f) * (1f + 1.5f * d.Drown / needMax); Sound(d, SndGurgle, c); }  // s'etouffe plus vite
                    continue;
                }
                if (held) {
                    PlayerAvatar pa = d.Pgo.playerGrabbing != null && d.Pgo.playerGrabbing.Count > 0 && d.Pgo.playerGrabbing[0] != null ? d.Pgo.playerGrabbing[0].playerAvatar : null;
                    d.Holder = pa != null ? Net.ActorOf(pa) : 0;
                    // On the first held tick, the first squeak comes within 0.15–0.4 s and the
                    // path is dropped.
                    if (d.St != StHeld) { d.NextSqueak = now + UnityEngine.Random.Range(0.15f, 0.4f); d.Path.Clear(); }
                    SetSt(d, StHeld);
                    NoImpacts(d);    // manipulee : elle ne se tue pas a l'impact du lancer
                    if (d.Armed) TelsarixHeld(m, d, now);
                    if (burning && now >= d.NextShriek) { d.NextShriek = now + UnityEngine.Random.Range(0.6f, 1.1f); Sound(d, SndShriek, c); }  // hurle de douleur en main
                    if (Cfg.PoupeeCouine.B && now >= d.NextSqueak) {
                        float interval = Mathf.Max(0.5f, Cfg.PoupeeIntervalleCouine.V);
                        bool sob = Gore.Sobbing(d.Key);     // demembree : elle sanglote
                        // The interval is at least 0.5 s, jittered ±30%, and shortened to 0.8×
                        // when sobbing.
                        d.NextSqueak = now + interval * UnityEngine.Random.Range(0.7f, 1.3f) * (sob ? 0.8f : 1f);
                        Sound(d, sob ? SndSob : SndSqueak, c);
                        // le cri porte jusqu'a la creature
                        if (d.Holder > 0 && d.Holder != m.CreatureActor && Cfg.PoupeeBruitCouine.V > 0f)
                            m.Host.DollNoise(c, d.Holder, d.Key, Cfg.PoupeeBruitCouine.V * (sob ? 1.6f : 1f));
                    }
                    continue;
                }
                // lachee : etourdie un instant avant de reprendre
                if (d.St == StHeld || d.St == StDrown) { if (!burning) { d.StunUntil = now + 1.3f; d.Path.Clear(); SetSt(d, StIdle); d.IdleUntil = now + 1.3f; } }
                if (burning) {
                    // en feu : elle fuit, sinon s'eloigne du bucher
                    NoImpacts(d);     // en feu : ne peut pas mourir d'une chute
                    // No steering while stunned, without a rigidbody, or moving vertically faster
                    // than 3 m/s.
                    if (now < d.StunUntil || !d.Pgo.rb || Mathf.Abs(d.Pgo.rb.linearVelocity.y) > 3f) continue;
                    SetSt(d, StFlee);
                    if (now >= d.RepathAt || d.PathI >= d.Path.Count) {
                        d.RepathAt = now + 1f;                       // itineraire renouvele au feu (1 s)
                        if (!BurnPath(d, c)) d.Path.Clear();
                    }
                    // Burning speed is the faster of the small and medium speeds, times 1.1.
                    float vb = Mathf.Max(Cfg.PoupeeVitessePetite.V, Cfg.PoupeeVitesseMoyenne.V) * 1.1f;
                    if (d.PathI < d.Path.Count) Steer(m, d, c, vb, dt, true);
                    else {
                        Vector3 pp; float ppd;
                        // Without a path, it heads straight away from the nearest pyre.
                        if (Pyre.NearestPyre(c, out pp, out ppd)) {
                            Vector3 to = c - pp; to.y = 0f;    // s'eloigne du bucher le plus proche
                            if (to.sqrMagnitude > 0.01f) d.Desired = to.normalized * vb;
                        }
                    }
                    if (now >= d.NextShriek) { d.NextShriek = now + UnityEngine.Random.Range(0.6f, 1.1f); Sound(d, SndShriek, c); }
                    continue;
                }
                if (d.BurnWas) {
                    // le feu s'eteint : la poupee brulee est epuisee
                    d.BurnWas = false; d.Path.Clear();
                    // Exhaustion lasts at least 2.5 s whatever the setting, and stamina empties.
                    SetSt(d, StTired); d.TiredEnd = now + Mathf.Max(2.5f, Cfg.PoupeeEssoufflement.V); d.Stamina = 0f;
                    Plugin.Log.LogInfo(string.Format("Creature : [Poupee] {0} : le feu s'eteint", d.Key));
                    continue;
                }
                // A sleeping doll that reaches this point wakes with a 1.5 s stun and idle.
                if (d.St == StSleep) { SetSt(d, StIdle); d.StunUntil = now + 1.5f; d.IdleUntil = now + 1.5f; }   // reveil
                // poupee possedee : pilotee a part
                if (d.Key == PossKey) { PossDrive(m, d, c, now); continue; }
                // Stunned or airborne dolls do not steer; impacts are suppressed either way.
                if (now < d.StunUntil || !Grounded(d, c)) { NoImpacts(d); continue; }
                NoImpacts(d);
                // perception (hote)
                if (now >= d.ThinkAt) {
                    // Perception runs every 0.2 s, not every tick.
                    d.ThinkAt = now + 0.2f;
                    if (threats == null) threats = Threats(m);
                    MindPerceive(m, d, c, now);
                    // Measured at the doll's base: near extraction means within 60% of Keep() of
                    // the zone, or near the avoided area.
                    d.NearExt = ZoneDist(c - Vector3.up * d.R) < Keep() * 0.6f || AvoidNear(c - Vector3.up * d.R);
                    d.InTele = ExtractionZone.Inside(c, 0.3f);
                }
                if (GorePetrified(d, c, now)) continue;
                if (d.St == StTired) {
                    if (now < d.TiredEnd) continue;
                    d.Stamina = MaxStamina(d); SetSt(d, StIdle); d.IdleUntil = now;
                }
                // Only armed dolls run TelsarixAct. 1 ends the tick; 2 forces fear.
                int tAct = d.Armed ? TelsarixAct(m, d, c, now, dt) : 0;     // 1 elle est traitee / 2 sa peur mord
                if (tAct == 1) continue;
                if (tAct == 2) d.Scared = true;

                // peurs selon l'humeur : s'imposent a la peur d'origine
                if (!(tAct == 0 && MindAct(m, d, c, now, dt))) {
                    if (d.Scared) {
                        // On entering flight, a random bias of ±55° is drawn and the route is
                        // recomputed at once.
                        if (d.St != StFlee) { SetSt(d, StFlee); d.RepathAt = 0f; d.FleeBias = UnityEngine.Random.Range(-55f, 55f); d.StuckFlee = 0; }
                        bool dashing = now < d.DashUntil && d.PathI < d.Path.Count;
                        // A dash keeps its path; otherwise the route is recomputed every 1.1 s or
                        // when it runs out.
                        if (!dashing && (now >= d.RepathAt || d.PathI >= d.Path.Count)) { d.RepathAt = now + 1.1f; if (!FleePath(d, c, d.Threat)) d.Path.Clear(); }
                        if (dashing && d.Pgo.rb) {
                            // While dashing and within 1.3 m of the threat, a grounded doll hops
                            // 2.2 upward, plus 1.2 along Desired when that has a horizontal part,
                            // then is stunned 0.25 s.
                            if ((d.Threat - c).sqrMagnitude < 1.3f * 1.3f && now >= d.StunUntil && Grounded(d, c)) {
                                Vector3 hd = d.Desired;
                                hd.y = 0f;
                                d.Pgo.rb.AddForce((hd.sqrMagnitude > 0.01f ? hd.normalized * 1.2f : Vector3.zero) + Vector3.up * 2.2f, ForceMode.VelocityChange);
                                d.StunUntil = now + 0.25f;
                            }
                        }
                        // la peur l'essouffle : elle finit par s'immobiliser
                        d.Stamina -= dt;
                        // With 0 s configured, tiredness ends on the next check.
                        if (d.Stamina <= 0f) { SetSt(d, StTired); d.TiredEnd = now + Mathf.Max(0f, Cfg.PoupeeEssoufflement.V); d.Path.Clear(); }  // 0 = repos, reprise instantanee
                        else Steer(m, d, c, (d.Size == 0 ? Cfg.PoupeeVitessePetite.V : Cfg.PoupeeVitesseMoyenne.V) * (now < d.DashUntil ? 1.35f : 1f), dt, d.InTele || now < d.DashUntil);
                    } else {
                        // Stamina refills at a sixth of its maximum per second, so full in 6 s.
                        d.Stamina = Mathf.Min(MaxStamina(d), d.Stamina + dt * MaxStamina(d) / 6f);
                        d.StuckFlee = 0; d.DashUntil = 0f;
                        if (d.St == StFlee) { SetSt(d, StIdle); d.IdleUntil = now + UnityEngine.Random.Range(0.8f, 2f); d.Path.Clear(); }
                        if (d.St == StIdle) {
                            // a l'approche de la zone d'extraction le temps de repos se raccourcit
                            if (d.NearExt || d.InTele) { if (d.IdleUntil > now + 1.5f) d.IdleUntil = now + UnityEngine.Random.Range(0.6f, 1.5f); }
                            if (now < d.IdleUntil) continue;
                            // promenade : la poupee rode sur sa carte
                            if (Cfg.PoupeePromenade.V <= 0.01f) continue;   // promenade desactivee
                            // A knife target takes priority over a wander path; with neither, it
                            // retries in 2 s.
                            if (!(TelsarixSeekKnife(d, c) || WanderPath(d, c))) { d.IdleUntil = now + 2f; continue; }
                            SetSt(d, StWalk);
                        }
                        if (d.St == StWalk) {
                            // At the end of its path it idles for a fresh Pause.
                            if (d.PathI >= d.Path.Count) { SetSt(d, StIdle); d.IdleUntil = now + Pause(); continue; }
                            Steer(m, d, c, Cfg.PoupeePromenade.V, dt, d.InTele);
                        }
                    }
                }
            }
            syncT -= dt;
            // A dirty tick broadcasts as soon as the countdown is at or below 1.7 s; a clean one
            // waits until it reaches zero.
            if ((dirty && syncT <= 1.7f) || syncT <= 0f) Broadcast();
        }
    }
}
