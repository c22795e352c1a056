/*
 * Runs the host's opening scene, the dolls' per-doll minds and the gore reactions of dolls.
 * IntroPlan picks five or six navmesh spots around the pyre nearest the spawn and sets phase 1.
 * IntroTick then re-broadcasts the scene every 3 s until a hunter comes near the group's centroid.
 * At that point it switches to phase 2 and broadcasts an exit chosen by PickExit. MindPerceive
 * rebuilds the shared hunter list once per frame through MindFrame and AddHunter, then turns the
 * best target into an intent code. The gore methods add shake from physics deceleration
 * (GoreFixed, minus impulses recorded by GoreSelf), spend it in HostSnap, freeze dolls near
 * atrocities and override poses.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;

namespace NorteRix
{
    internal static partial class Dolls
    {
        // --- Scene d'ouverture : les poupees attendent autour du bucher qu'un chasseur approche (hote seul) --------------

        static bool IntroEnabled => Enabled && (Cfg.Cinematique == null || Cfg.Cinematique.B);

        /// <summary>True une fois la scene posee sur le niveau courant.</summary>
        internal static bool IntroPending => introPhase == 1 && hostSpots.Count > 0 && IntroEnabled
                                              && introLevel == CreatureManager.CurrentLevelId();

        /// <summary>Place jusqu'a 6 postes a portee de bucher, des lieux d'ouverture reperes par le Sanctuaire.</summary>
        internal static void IntroPlan()
        {
            // Everything is reset first, so any early return leaves phase 0 and IntroPending
            // false.
            hostSpots.Clear();
            introOpenings.Clear();
            introPhase = 0;
            if (!IntroEnabled) return;
            // Spots are planned around the pyre nearest the average spawn point, not around a
            // player.
            Vector3 spawn = SpawnCenter();
            if (!Pyre.NearestPyre(spawn, out Vector3 pyre, out float pyreR))
            {
                Plugin.Log.LogWarning("Creature : [Intro] pas de bucher : pas de scene d'ouverture");
                return;
            }
            // pedR gives a clearance radius of 0.5 m for the Dipped test, minSep keeps spots 0.75
            // m apart, and minPyre keeps them 0.8 m off the pyre's edge.
            const float pedR = 0.7f, minSep = 0.75f, minPyre = 0.8f;
            // The integer Random.Range excludes its upper bound, so this is 5 or 6.
            int want = Random.Range(5, 7);
            // At most 160 random tries; it stops early once the wanted count is reached, and it
            // may end with fewer.
            for (int tr = 0; tr < 160 && hostSpots.Count < want; tr++)
            {
                float a = Random.Range(0f, Mathf.PI * 2f);
                // A ring just outside the pyre: with pyreR = 1 the candidate lies 2.2 to 4.4 m
                // from its centre.
                float d = pyreR + Random.Range(1.2f, 3.4f);
                // Snaps the candidate onto the navmesh within 1.2 m; a miss just costs one try.
                if (!NavMesh.SamplePosition(pyre + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * d,
                                            out NavMeshHit h, 1.2f, NavMesh.AllAreas)) continue;
                Vector3 s = h.position;
                if (Mathf.Abs(s.y - pyre.y) > SenseDrift) continue;                   // d'un autre etage
                if (!ExtractionZone.Inside(s, 0f)) continue;                          // hors de la zone
                if (Pyre.Dipped(s + Vector3.up * 0.3f, pedR - 0.2f)) continue;
                // The y is flattened to the pyre's height so only horizontal clearance counts.
                if (Vector3.Distance(new Vector3(s.x, pyre.y, s.z), pyre) < pyreR + minPyre) continue;   // sur le bucher
                // Compared squared: two spots closer than 0.75 m count as overlapping.
                if (hostSpots.Exists(o => (o - s).sqrMagnitude < minSep * minSep)) continue;              // dans un camarade
                hostSpots.Add(s);
            }
            // Fewer than three spots abandons the scene; the spots are cleared and the phase stays
            // 0.
            if (hostSpots.Count < 3)
            {
                Plugin.Log.LogWarning("Creature : [Intro] pas assez de place autour du bucher (" + hostSpots.Count
                                      + ") : pas de scene");
                hostSpots.Clear();
                return;
            }
            // Openings are searched in the zone volumes and filtered to points inside the zone;
            // those marked Ring are then dropped.
            introOpenings.AddRange(Sanctuary.FindOpenings(ExtractionZone.Volumes(true),
                                                          p => ExtractionZone.Inside(p, 0f)));
            introOpenings.RemoveAll(o => o.Ring);
            // Phase 1 together with the stored level id is what IntroPending and IntroTick test;
            // introSyncT = 0 makes the first tick broadcast at once.
            introPhase = 1;
            introSyncT = 0f;
            introPyre = pyre;
            introLevel = CreatureManager.CurrentLevelId();
            Plugin.Log.LogInfo("Creature : [Intro] " + hostSpots.Count + " poupees de decor attendent autour du bucher "
                               + pyre + " (apparition " + spawn + ", " + introOpenings.Count + " sortie(s))");
        }

        /// <summary>
        /// Mean position of the live SpawnPoints; with none, the local avatar's position, else the
        /// origin.
        /// </summary>
        static Vector3 SpawnCenter()
        {
            Vector3 s = Vector3.zero;
            int n = 0;
            foreach (SpawnPoint p in Object.FindObjectsByType<SpawnPoint>(FindObjectsSortMode.None))
                if (p) { s += p.transform.position; n++; }
            if (n > 0) return s / n;
            return PlayerAvatar.instance ? PlayerAvatar.instance.transform.position : Vector3.zero;
        }

        /// <summary>Hote : lance la fuite des qu'une menace approche du groupe. Re-dit l'etat de la scene
        /// toutes les 3 s ; un changement de niveau l'annule.</summary>
        static void IntroTick(CreatureManager m)
        {
            if (introPhase != 1) return;
            // A level change only drops the phase; the spots stay until the next IntroPlan or
            // IntroClear.
            if (introLevel != CreatureManager.CurrentLevelId()) { introPhase = 0; return; }
            introSyncT -= Time.deltaTime;
            if (introSyncT <= 0f)
            {
                // Re-broadcasts the scene state every 3 s, presumably so clients that arrive late
                // still receive it.
                introSyncT = 3f;
                Net.Send(198, new object[] { 13, introLevel, hostSpots.ToArray(), introPyre }, -1, true);
            }
            // Centroid of the spots; IntroPlan sets phase 1 only with at least three spots, so the
            // division has a non-zero count.
            Vector3 c = Vector3.zero;
            foreach (Vector3 s in hostSpots) c += s;
            c /= hostSpots.Count;
            // Falls back to 5 m when the distance setting is absent.
            float range = Cfg.CinematiqueDistance != null ? Cfg.CinematiqueDistance.V : 5f;
            Vector3 threat = Vector3.zero;
            bool near = false;
            // Takes the first hunter on the same floor within range horizontally. Example: an
            // offset of (4, 1, 3) passes the 3 m height test and lies exactly 5 m away, so it
            // triggers.
            foreach (Vector3 t in Threats(m))
            {
                Vector3 dv = t - c;
                if (Mathf.Abs(dv.y) > 3f) continue;                 // un chasseur a un autre etage ne lance pas la scene
                dv.y = 0f;
                if (dv.magnitude > range) continue;
                threat = t; near = true; break;
            }
            if (!near) return;
            // Phase 2 makes the trigger one-shot; later ticks return at the first test.
            introPhase = 2;
            Vector3 exit = PickExit(c, threat);
            Plugin.Log.LogInfo("Creature : [Intro] un chasseur approche ("
                               + Vector3.Distance(threat, c).ToString("0.0") + " m) : les poupees de decor s'enfuient vers " + exit);
            // Broadcasts the flee with the centroid and the chosen exit.
            Net.Send(198, new object[] { 12, introLevel, c, exit }, -1, true);
        }

        /// <summary>La sortie au chemin le plus court depuis le groupe, favorisee quand elle est loin de la menace,
        /// prise a 4 m devant l'ouverture, cote exterieur. Sans sortie : a 12 m dans le sens oppose a la menace.</summary>
        static Vector3 PickExit(Vector3 c, Vector3 threat)
        {
            // The lowest score wins: path length minus 0.9 times the threat's distance from the
            // opening. Example: a 10 m path with the threat 8 m away scores 2.8, and a 14 m path
            // with the threat 20 m away scores -4 and is chosen.
            Vector3 best2 = Vector3.zero;
            float bestScore = float.MaxValue;
            bool found = false;
            foreach (Sanctuary.Opening o in introOpenings)
            {
                // The normal is flattened, and openings whose normal is almost vertical are
                // skipped.
                Vector3 n = o.Normal; n.y = 0f;
                if (n.sqrMagnitude < 0.01f) continue;
                n.Normalize();
                // If a point SenseDrift along the normal is still inside the zone, the normal
                // points inward, so it is flipped.
                if (ExtractionZone.Inside(o.Center + n * SenseDrift, 0f)) n = -n;     // vers l'exterieur
                NavMeshHit h;
                // The target is 4 m beyond the opening, snapped to the navmesh within 2.5 m.
                if (!NavMesh.SamplePosition(o.Center + n * 4f, out h, 2.5f, NavMesh.AllAreas)) continue;
                float d = IntroDolls.PathLen(c, h.position, null);
                // A negative length from PathLen counts as unreachable.
                if (d < 0f) continue;
                float score = d - 0.9f * Vector3.Distance(threat, o.Center);
                if (score < bestScore) { bestScore = score; best2 = h.position; found = true; }
            }
            if (found) return best2;
            Vector3 away = c - threat; away.y = 0f;               // pas de porte trouvee : on file dans le sens oppose
            // With no usable opening, the dolls run 12 m directly away from the threat, or along
            // +z if the threat sits on the centroid.
            return c + (away.sqrMagnitude > 0.01f ? away.normalized : Vector3.forward) * 12f;
        }

        /// <summary>
        /// Unlike a level change, this also clears IntroDolls.
        /// </summary>
        static void IntroClear()
        {
            hostSpots.Clear();
            introOpenings.Clear();
            introPhase = 0;
            IntroDolls.Clear();
        }

        /// <summary>Etat de la scene, cote hote.</summary>
        internal static string IntroDebug() => "scene : phase hote " + introPhase + ", " + hostSpots.Count
                                               + " emplacement(s) ; " + IntroDolls.DebugLine();

        // --- Le Mental des poupees --------------------------------------------------------------------

        static Mind MindOf(Doll d)
        {
            // Minds are cached by doll key, so traits and timers persist until MindClear.
            if (minds.TryGetValue(d.Key, out Mind m)) return m;
            // Seeding from the key gives the same traits each time the mind is rebuilt; key 3
            // gives seed 23774.
            System.Random rnd = new System.Random(d.Key * 7919 + 17);   // stable pour cette poupee
            m = new Mind
            {
                Bold = (float)rnd.NextDouble(),
                Curious = (float)rnd.NextDouble(),
                Nervous = (float)rnd.NextDouble(),
            };
            // The first stalk can happen 10 to 30 s after creation, the first taunt 8 to 23 s
            // after.
            m.NextStalk = Time.time + 10f + 20f * (float)rnd.NextDouble();
            m.NextTaunt = Time.time + 8f + 15f * (float)rnd.NextDouble();
            minds[d.Key] = m;
            return m;
        }

        // --- Le Gore ---------------------------------------------------------

        /// <summary>Hote : la poupee tenue a bout se dechire, mord son porteur ou s'arrache un bras, puis est projetee.</summary>
        private static void HostSnap(CreatureManager m, Dolls.Doll d, Gore.G g, Vector3 c)
        {
            int holder = d.Holder;
            // Bits 1 and 2 of Missing are the two arms; arms is false only when both are gone.
            bool shake = g.ShakePart >= 0.5f;
            bool arms = (g.Missing & 3) != 3;

            // Accumulated shake wins over everything else; otherwise the first snap bites, and
            // later snaps tear an arm while one remains, or bite again once both are gone.
            if (shake)
            {
                int lb = PickLimb(d, g, c + Random.insideUnitSphere * 0.2f, true);
                HostTear(m, d, lb, Random.onUnitSphere + Vector3.up, 1, holder, holder);
                if (holder > 0)
                    Net.Send(183, new object[] { "Tu l'as trop secouee... elle se dechire.", 3f }, holder, true);
            }
            else if (g.Bites == 0 || !arms)
            {
                g.Bites++;
                Gore.SendFx(2, d.Key, holder, 0, c, Vector3.zero, -1);
                Plugin.Log.LogInfo("Creature : [Gore] la poupee " + d.Key + " MORD son porteur (" + holder + ")");
            }
            else
            {
                // Deuxieme : elle s'arrache un bras
                int limb = (g.Missing & 1) != 0 ? 1 : ((g.Missing & 2) == 0 && Random.value < 0.5f) ? 1 : 0;
                HostTear(m, d, limb, Random.onUnitSphere + Vector3.up * 0.5f, 2, holder, holder);
                if (holder > 0)
                    Net.Send(183, new object[] { "Elle s'est arrache le bras pour t'echapper.", 3f }, holder, true);
            }

            // Agitation drops to 0.3 and shake and hold time are cleared, so the doll does not
            // snap again on the next check.
            g.AgitF = 0.3f;
            g.ShakePart = 0f; g.HeldT = 0f;

            // A kinematic body cannot take force, so the fling is skipped for it.
            if (d.Pgo.rb && !d.Pgo.rb.isKinematic)
            {
                Vector3 flat = Random.insideUnitCircle.normalized;
                Vector3 imp = new Vector3(flat.x, 0f, flat.y) * 2.2f + Vector3.up * 3.2f;
                d.Pgo.rb.AddForce(imp, ForceMode.VelocityChange);
                // The fling is registered as a self-impulse, so GoreFixed does not read it back as
                // shake.
                GoreSelf(d, imp);
            }
            d.StunUntil = Time.time + 1f;
        }

        /// <summary>Pas physique : la deceleration subie par la poupee tenue, hors de ses propres impulsions,
        /// l'agite et nourrit la secousse.</summary>
        private static void GoreFixed(Dolls.Doll d, Rigidbody rb)
        {
            // Get rather than Peek: this creates the gore state on the first physics step.
            if (!Gore.Enabled) return;
            Gore.G g = Gore.Get(d.Key);
            Vector3 v = rb.linearVelocity;
            // Shake builds only while held (state 4), for a doll with a soul, once a previous
            // velocity exists.
            if (d.St == 4 && g.HasPrev && !d.Soulless)
            {
                float fdt = Mathf.Max(0.005f, Time.fixedDeltaTime);
                // The change in velocity over one step, minus the impulses the doll gave itself.
                Vector3 dv = v - g.PrevV - g.SelfDv;
                // Example: a dv of 0.4 m/s over 0.02 s is 20 m/s²; with the threshold floored at
                // 5, 15 is left over.
                float decel = dv.magnitude / fdt - Mathf.Max(5f, Cfg.GoreSecousseSeuil.V);
                if (decel > 0f)
                {
                    // Continuing the example with a quantity of 1: bump = 15 × 0.02 = 0.3, added
                    // to both agitation and shake.
                    float bump = decel * fdt / Mathf.Max(1f, Cfg.GoreSecousseQuantite.V);
                    g.AgitF += bump; g.ShakePart += bump;
                }
            }
            // The previous velocity is always updated and SelfDv is zeroed, so each self-impulse
            // is excused for one step only.
            g.PrevV = v; g.HasPrev = true; g.SelfDv = Vector3.zero;
        }

        /// <summary>Les impulsions que la poupee se donne elle-meme ne comptent pas comme secousse.</summary>
        private static void GoreSelf(Dolls.Doll d, Vector3 velocityChange)
        {
            // Peek does not create state; an impulse on a doll without gore data is simply
            // ignored.
            Gore.G g = Gore.Peek(d.Key);
            if (g != null) g.SelfDv += velocityChange;
        }

        /// <summary>Hote : une poupee qui voit de pres une atrocite recente se fige un moment.</summary>
        private static bool GorePetrified(Dolls.Doll d, Vector3 c, float now)
        {
            if (!Gore.Enabled) return false;
            Gore.G g = Gore.Get(d.Key);
            if (d.St == 12)
            {
                // While frozen, the path is kept empty so the doll doesn't move.
                if (now < g.FrozenUntil) { d.Path.Clear(); return true; }
                // When the freeze ends, the doll goes idle at once and can't be frozen again for
                // 15 s.
                SetSt(d, 0); d.IdleUntil = now; g.FrozenCd = now + 15f;
                return false;
            }
            // Checks run at most every 0.4 s, and not at all when the radius is zero, the list is
            // empty or the doll is soulless.
            if (now < g.FrozenCd || now < g.NextCheck || Cfg.GorePetrifieRayon.V <= 0f || atrocities.Count == 0 || d.Soulless) return false;
            g.NextCheck = now + 0.4f;
            float r = Cfg.GorePetrifieRayon.V;
            int mask = LayerMask.GetMask("Default");
            Vector3 me = c + Vector3.up * 0.2f;
            foreach (Atrocity a in atrocities)
            {
                // A doll ignores its own atrocity and any older than 40 s.
                if (a.Key == d.Key || now - a.T > 40f) continue;
                float dist = Vector3.Distance(a.P, c);
                if (dist > r || dist < 0.3f) continue;
                // A wall on the Default layer between the two points at 0.2 m height hides the
                // atrocity.
                if (Physics.Linecast(me, a.P + Vector3.up * 0.2f, mask, QueryTriggerInteraction.Ignore)) continue;
                SetSt(d, 12); d.Path.Clear();
                // Example: a duration of 3 s gives a freeze of 2.4 to 3.9 s; the floor is 0.5 s
                // before the random factor.
                g.FrozenUntil = now + Mathf.Max(0.5f, Cfg.GorePetrifieDuree.V) * Random.Range(0.8f, 1.3f);
                Plugin.Log.LogInfo("Creature : [Gore] la poupee " + d.Key + " a vu ce qu'on a fait a " + a.Key + " : elle se fige");
                return true;
            }
            return false;
        }

        /// <summary>La pose des mutilees (hote et clients, par-dessus le moteur) : morsure pendant 0.6 s, secousse,
        /// figee, rampante, boiteuse.</summary>
        private static void GorePose(Dolls.Doll d, ref DollVisual.Pose p, int st, float speed, float t, bool flying)
        {
            if (!Gore.Enabled) return;
            // A BiteT0 in the future gives a negative dt and no bite pose.
            float dt = Time.time - d.BiteT0;
            if (dt >= 0f && dt < 0.6f)
            {
                // The blend rises to 1 over 0.08 s, then falls to 0 by 0.6 s; at dt = 0.34 it is 1
                // - 0.26 / 0.52 = 0.5.
                float m = dt < 0.08f ? dt / 0.08f : 1f - (dt - 0.08f) / 0.52f;
                p.HeadPitch = Mathf.Lerp(p.HeadPitch, -60f, m);
                p.HeadRoll *= 1f - m; p.Twist *= 1f - m;
                p.ArmLX = Mathf.Lerp(p.ArmLX, -150f, m); p.ArmRX = Mathf.Lerp(p.ArmRX, -150f, m);
                p.ArmLZ = Mathf.Lerp(p.ArmLZ, -25f, m); p.ArmRZ = Mathf.Lerp(p.ArmRZ, 25f, m);
                p.Lean = Mathf.Lerp(p.Lean, -30f, m);
            }
            // While flying, only the bite blend applies.
            if (flying) return;
            if (st == 4)   // tenue, a bout
            {
                // Held at the limit, every swing is scaled up with agitation: by 1.4 when AgitOf
                // gives 0.5.
                float j = 1f + 0.8f * Gore.AgitOf(d.Key);
                p.LegLX *= j; p.LegRX *= j;
                p.ArmLZ *= j; p.ArmRZ *= j; p.ArmLX *= j; p.ArmRX *= j;
                p.Twist *= j; p.HeadRoll *= j;
                return;
            }
            if (st == 12)  // figee : tremble sur place
            {
                // The whole pose is replaced; fast sines of unrelated frequencies make a tremor.
                p = new DollVisual.Pose
                {
                    ArmLX = -72f, ArmRX = -68f, ArmLZ = -28f, ArmRZ = 30f,
                    HeadPitch = 34f + Mathf.Sin(t * 41f) * 3f, HeadRoll = Mathf.Sin(t * 47f) * 4f,
                    Twist = Mathf.Sin(t * 53f) * 3f, Lean = 12f,
                    Breath = 0.03f * Mathf.Abs(Mathf.Sin(t * 9f)), LegLZ = 4f, LegRZ = -4f
                };
                return;
            }
            // States 3, 5 and 6 keep the base pose.
            if (st == 3 || st == 5 || st == 6) return;
            // Crawling replaces the pose; while moving the arms alternate with the gait phase,
            // while still they sway slowly.
            if (Gore.Crawling(d.Key))    // membres coupes : le tronc halete, les moignons raclent
            {
                float cr = Mathf.Sin(d.Phase);
                var q = new DollVisual.Pose { ArmLZ = 18f, ArmRZ = -18f, HeadPitch = -58f + Mathf.Sin(t * 1.3f) * 5f };
                if (speed > 0.1f) { q.ArmLX = -150f + cr * 38f; q.ArmRX = -150f - cr * 38f; q.Twist = cr * 12f; q.HeadRoll = cr * 7f; }
                else { q.ArmLX = -168f + Mathf.Sin(t * 0.9f) * 6f; q.ArmRX = -118f + Mathf.Sin(t * 1.7f) * 4f; q.HeadRoll = Mathf.Sin(t * 0.6f) * 9f; }
                p = q; return;
            }
            // Limping only shows above 0.15 of speed: a stronger bob, a lean and a sway tied to
            // the gait phase.
            if (Gore.Limping(d.Key) && speed > 0.15f)
            { p.Bob *= 2.6f; p.Lean += 7f; p.HeadRoll += Mathf.Sin(d.Phase) * 11f; p.Twist += Mathf.Sin(d.Phase) * 9f; }
        }

        /// <summary>La poupee la plus proche (pour le diagnostic).</summary>
        private static Dolls.Doll GoreNearest(Vector3 from, bool aliveOnly)
        {
            Doll go = null; float gb = float.MaxValue;
            foreach (Doll d in List)
            {
                // Destroyed or dead dolls are never returned; soulless ones only when aliveOnly is
                // false.
                if (!d.Pgo || d.Pgo.dead) continue;
                if (aliveOnly && d.Soulless) continue;
                float dd = Vector3.Distance(from, Center(d));
                if (dd < gb) { gb = dd; go = d; }
            }
            return go;
        }

        private static Vector3 Me
        {
            get
            {
                // The local controller's position, else the main camera's, else the origin.
                if (PlayerController.instance != null) return PlayerController.instance.transform.position;
                return Camera.main != null ? Camera.main.transform.position : Vector3.zero;
            }
        }

        internal static bool DebugNearestPos(Vector3 from, out Vector3 p)
        {
            Doll d = GoreNearest(from, false);
            // Prefers the visual root raised 0.15 m, then the doll's centre; with no doll, p is
            // the origin and the result false.
            p = d != null && d.Vis != null && d.Vis.Root != null ? d.Vis.Root.transform.position + Vector3.up * 0.15f : (d != null ? Center(d) : Vector3.zero);
            return d != null;
        }

        internal static string DebugTear(bool head)
        {
            CreatureManager m = CreatureManager.I;
            if (m == null || !m.IsHost) return "hote seulement";
            Dolls.Doll d = GoreNearest(Me, false);
            if (d == null) return "aucune poupee";
            Gore.G g = Gore.Get(d.Key);
            // For the head, part 4 if bit 16 is clear; for a limb, PickLimb's answer.
            int part = head ? ((g.Missing & 16) == 0 ? 4 : -1) : PickLimb(d, g, Center(d) + Random.insideUnitSphere * 0.2f, false);
            // A limb request never takes the head; it falls back to the first of parts 0 to 3
            // still present.
            if (part == 4 && !head) part = -1;
            if (!head && part < 0) for (int i = 0; i < 4; i++) if ((g.Missing & (1 << i)) == 0) { part = i; break; }
            if (part < 0) return "plus rien a arracher";
            // Wounds are capped at 15.
            g.Wounds = Mathf.Min(15, g.Wounds + 1);
            HostTear(m, d, part, Random.onUnitSphere + Vector3.up, 0, Net.LocalActor, 0);
            return head ? "tete arrachee" : "membre arrache";
        }

        /// <summary>Hote : un choc de tache sur le sol sous la poupee la plus proche.</summary>
        internal static string DebugSplat()
        {
            CreatureManager m = CreatureManager.I;
            if (m == null || !m.IsHost) return "hote seulement";
            Dolls.Doll d = GoreNearest(Me, false);
            if (d == null) return "aucune poupee";
            if (!Physics.Raycast(Center(d) + Vector3.up * 0.2f, Vector3.down, out RaycastHit hit, 3f, LayerMask.GetMask("Default"), QueryTriggerInteraction.Ignore))
                return "pas de sol";
            // The impact strength is set one above the configured stain threshold, at the ground
            // point under the doll.
            HostImpact(m, new ImpactEv { Key = d.Key, Dv = Cfg.GoreChocTache.V + 1f, P = hit.point, N = hit.normal }, Time.time + 1f);
            return "choc (tache) sur la plus proche";
        }

        internal static string DebugAgit(bool shake)
        {
            CreatureManager m = CreatureManager.I;
            if (m == null || !m.IsHost) return "hote seulement";
            Dolls.Doll d = GoreNearest(Me, true);
            if (d == null) return "aucune poupee vivante";
            Gore.G g = Gore.Get(d.Key);
            // Near-full agitation; a ShakePart of 0.9 is at least 0.5, so HostSnap takes the tear
            // branch.
            g.AgitF = 0.99f;
            if (shake) g.ShakePart = 0.9f;
            return shake ? "la plus proche est a bout (prochaine secousse : dechirure)"
                         : "la plus proche est a bout (portee : morsure)";
        }

        /// <summary>La morsure comme rendu, sans message.</summary>
        internal static string DebugBite()
        {
            // Only the effect is sent, with the local actor as both holder and sender; no state
            // changes.
            if (GoreNearest(Me, true) is Doll d) { Gore.SendFx(2, d.Key, Net.LocalActor, 0, Center(d), Vector3.zero, Net.LocalActor); return "morsure"; }
            return "aucune poupee vivante";
        }

        /// <summary>Recoud tous les membres coupes des poupees.</summary>
        internal static string DebugSewAll()
        {
            CreatureManager m = CreatureManager.I;
            if (m == null || !m.IsHost) return "hote seulement";
            int sw = 0;
            foreach (Doll d in List)
            {
                Gore.G g = Gore.Peek(d.Key);
                if (g == null) continue;
                for (int p = 0; p < 4; p++)
                    if ((g.Missing & (1 << p)) != 0) { g.Missing &= ~(1 << p); Gore.SendFx(3, d.Key, p, 0, Center(d), Vector3.zero, -1); DollParts.HostRemove(d.Key, p); sw++; }
            }
            // Dirty is set once after all edits.
            Gore.Dirty = true;
            return sw + " membre(s) recousu(s)";
        }

        internal static void MindClear()
        {
            minds.Clear(); tracks.Clear(); hunters.Clear(); dangers.Clear();
            // -1 never equals a frame time, so the next MindFrame rebuilds the list.
            huntersT = -1f;
        }

        /// <summary>Liste des chasseurs, calculee une fois par frame pour toutes les poupees.</summary>
        private static void MindFrame(CreatureManager m, float now)
        {
            // Many dolls perceive in the same frame; equal times reuse the list.
            if (huntersT == now) return;
            huntersT = now;
            hunters.Clear();
            if (GameDirector.instance)
                foreach (PlayerAvatar p in GameDirector.instance.PlayerList)
                {
                    if (!p || p.isDisabled) continue;
                    int id = Net.ActorOf(p);
                    // The creature's own actor and players inside rat holes are left out.
                    if (id == m.CreatureActor || RatHoles.IsInside(id)) continue;   // dans un conduit : invisible
                    // Player positions are raised 1 m; bot targets come with their own position
                    // and heading.
                    AddHunter(id, p.transform.position + Vector3.up * 1.0f, p.transform.forward, Small.IsSmall(id), now);
                }
            foreach (KeyValuePair<int, KeyValuePair<Vector3, Vector3>> kv in m.Bots.TargetsDir())
                AddHunter(kv.Key, kv.Value.Key, kv.Value.Value, m.Bots.IsTiny(kv.Key), now);
            // Walking backwards keeps indices valid while dangers older than 90 s are dropped.
            for (int i = dangers.Count - 1; i >= 0; i--)
                if (now - dangers[i].T > 90f) dangers.RemoveAt(i);       // le danger se perd
        }

        private static void AddHunter(int id, Vector3 p, Vector3 fwd, bool small, float now)
        {
            Track tr;
            if (!tracks.TryGetValue(id, out tr)) { tr = new Track { P = p, T = now }; tracks[id] = tr; }
            float dt = now - tr.T;
            // Velocity is resampled at most every 0.15 s; jumps of 15 m/s or more are ignored.
            if (dt >= 0.15f)
            {
                Vector3 v = (p - tr.P) / Mathf.Max(0.01f, dt);
                // Example: 0.6 m in 0.2 s is 3 m/s; from a V of 0 the smoothed value becomes 1.8.
                if (v.magnitude < 15f) tr.V = Vector3.Lerp(tr.V, v, 0.6f);
                tr.P = p; tr.T = now;
            }
            // The heading is flattened; a vertical or zero heading becomes +z.
            fwd.y = 0f; fwd = fwd.sqrMagnitude > 0.001f ? fwd.normalized : Vector3.forward;
            hunters.Add(new Hunter { Id = id, P = p, Fwd = fwd, V = tr.V, Small = small });
        }

        /// <summary>Note un danger : une poupee a ete attaquee la, quelqu'un y est mort, un corps y est tombe.</summary>
        private static void Remember(Vector3 p)
        {
            float now = Time.time;
            foreach (Danger d in dangers)
                if ((d.P - p).sqrMagnitude < 16f && now - d.T < 5f) return;
            dangers.Add(new Danger { P = p, T = now });
            // At most 40 dangers are kept; the oldest is dropped first.
            if (dangers.Count > 40) dangers.RemoveAt(0);
        }

        private static bool Dangerous(Vector3 p)
        {
            float now = Time.time;
            foreach (Danger d in dangers)
                if (now - d.T < 75f && (d.P - p).sqrMagnitude < 9f * 9f) return true;
            return false;
        }

        /// <summary>Le Mental d'une poupee : ce qu'elle voit, ce qu'elle en fait.</summary>
        private static void MindPerceive(CreatureManager m, Dolls.Doll d, Vector3 c, float now)
        {
            MindFrame(m, now);
            Mind x = MindOf(d);
            int mask = LayerMask.GetMask("Default");
            Vector3 eye = c + Vector3.up * 0.2f;
            // Nervousness scales both fear distances from 0.85 to 1.25 times.
            float fm = Gore.FearMul * Mathf.Lerp(0.85f, 1.25f, x.Nervous);
            float near = Cfg.PoupeePeurProche.V * fm;
            float react = Cfg.PoupeePeurVue.V * fm;

            x.Has = false;
            float best = float.MaxValue;
            // Lowest priority wins: distance, minus 3 with line of sight, minus 3 if looking, plus
            // 6 if small. A seen and looking hunter 8 m away scores 2 and beats an unseen small
            // one 4 m away, which scores 10.
            foreach (Hunter h in hunters)
            {
                Vector3 to = c - h.P;
                float dist = to.magnitude;
                if (dist > react * 2.2f) continue;                    // hors de portee : la poupee ne le remarque pas du tout
                bool los = !Physics.Linecast(eye, h.P, mask, QueryTriggerInteraction.Ignore);
                Vector3 fl = new Vector3(to.x, 0f, to.z);
                // A dot product above 0.8 means facing within about 37 degrees of the doll.
                bool looking = los && fl.sqrMagnitude > 0.01f && Vector3.Dot(h.Fwd, fl.normalized) > 0.8f;
                float pri = dist - (los ? 3f : 0f) - (looking ? 3f : 0f) + (h.Small ? 6f : 0f);
                if (pri >= best) continue;
                best = pri;
                x.Has = true; x.T = h.P; x.TFwd = h.Fwd; x.TDist = dist;
                x.TLos = los; x.TLooking = looking; x.TSmall = h.Small;
                Vector3 v = new Vector3(h.V.x, 0f, h.V.z);
                // Running is above 3.2 m/s flat; closing is over 0.7 m/s of velocity toward the
                // doll.
                x.TRunning = v.magnitude > 3.2f;
                x.TClosing = fl.sqrMagnitude > 0.01f && Vector3.Dot(v, fl.normalized) > 0.7f;
            }
            // LostSightT holds the last time the target was in sight.
            if (x.Has && x.TLos) x.LostSightT = now;

            bool alarmed = d.St == 13;
            bool walking = d.St == 2;
            // By the code's own comments: 1 flee (it sets Scared), 2 watch, 3 back away, 4 stalk;
            // 0 none.
            int intent = 0;
            if (x.Has)
            {
                // The panic distance shrinks for a small hunter (0.45) and when alarmed (0.45 to
                // 0.75 by nervousness); with near = 3 and a small hunter it is 1.35 m.
                float pn = near * (x.TSmall ? 0.45f : 1f) * (alarmed ? Mathf.Lerp(0.45f, 0.75f, x.Nervous) : 1f);
                if (x.TDist < pn) intent = 1;       // trop pres
                else if (walking && x.TDist < react * 1.25f && (x.TLos || now - x.LostSightT < 1.2f)) intent = 1;
                else if (x.TLos && x.TDist < react * (x.TSmall ? 0.5f : 1f))
                {
                    // Alarmed dolls flee only from a looking hunter that is closing or within 0.6
                    // of the seeing range; otherwise they back away.
                    if (alarmed) intent = x.TLooking && (x.TClosing || x.TDist < react * 0.6f) ? 1 : 3;
                    else if (x.TLooking || x.TRunning || x.TClosing) intent = 1;
                    else if (d.St == StWatch && now - x.WatchSince > 2.5f + 4f * x.Bold) intent = 3;
                    else intent = 2;
                }
                else if (x.TLos && x.TDist < react * 2.2f)
                {
                    // Further out, the branches run from alarm, through being watched, to stalking
                    // or watching by curiosity.
                    if (alarmed) intent = 3;                 // terrorisee : elle ne se rapproche pas
                    else if (x.TLooking && x.TClosing) intent = 3;   // on vient sur elle : elle recule
                    else if (x.TLooking) intent = 2;         // elle le suit des yeux
                    else if (d.St == StStalk && now < x.StalkUntil) intent = 4;
                    else if (x.Curious > 0.5f && now >= x.NextStalk && !x.TSmall) intent = 4;
                    else if (d.St == StWatch || Random.value < 0.35f + 0.4f * x.Curious) intent = 2;
                }
                else if (!x.TLos && x.TDist < AvoidR && x.TRunning) intent = alarmed || x.Bold < 0.6f ? 3 : 2;
                else if (d.St == StStalk && now < x.StalkUntil && x.TDist < 20f) intent = 4;
            }
            // A companion's alert makes it back away even with no target.
            if (intent == 0 && now < x.AlertUntil) intent = 3;   // un camarade a crie : elle sait, meme sans le voir

            x.Intent = intent;
            // Threat keeps the last seen target when none is found.
            d.Scared = intent == 1;
            if (x.Has) d.Threat = x.T;
        }
    }
}
