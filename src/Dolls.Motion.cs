/*
 * Host-side physics and navigation for the dolls. HostFixedUpdate walks every doll and either
 * applies state-specific forces (drowning, struggling, hovering at the debug point) or drives the
 * rigidbody with the velocity that Steer stored in Desired. Steer consumes the waypoint list that
 * SetPath fills from a NavMesh path. WanderPath, FleePath, DashPast, BurnPath and Rescue choose
 * destinations from the cached Points list, scored by extraction-zone distance, avoid spots and
 * other dolls' goals. Points rebuilds pointsCache, pointsZd and avoidSpots together whenever
 * ExtractionZone.Revision changes, which keeps pointsZd indices aligned with the cached list.
 * State changes set dirty; Broadcast packs keys, states and flag bits into event 198 code 10, and
 * OnEvent unpacks them on clients along with sound and intro messages.
 */
using BepInEx;
using HarmonyLib;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;

namespace NorteRix
{
    internal static partial class Dolls
    {
        /// <summary>
        /// Returns at once when Enabled is false. GoreFixed and the debug hold run before the state
        /// branches, so even drowning or struggling dolls get them.
        /// </summary>
        internal static void HostFixedUpdate(CreatureManager m)
        {
            if (!Enabled) return;

            float now = Time.time;
            for (int i = 0; i < List.Count; i++)
            {
                Doll d = List[i];
                // Skips dolls with no object, dead ones, dolls without a rigidbody and kinematic
                // bodies (held or scripted), since velocity writes would be meaningless there.
                if (!d.Pgo || d.Pgo.dead || !d.Pgo.rb || d.Pgo.rb.isKinematic) continue;
                Rigidbody rb = d.Pgo.rb;
                GoreFixed(d, rb);
                if (d.Key == debugHoldKey) // maintenue en l'air au point de debug
                {
                    // Proportional pull toward the debug point: velocity is nine times the offset,
                    // so 0.5 m below it gives 4.5 m/s upward, fading as it closes in.
                    rb.linearVelocity = (debugHoldPos - Center(d)) * 9f;
                    rb.angularVelocity *= 0.5f;
                }
                if (d.St == 10)
                {
                    // noyade : impulsions de debattement qui faiblissent a mesure qu'elle se noie
                    float spring = Mathf.Max(0.6f, Cfg.PoupeeDebattement.V);
                    // panic falls from 1 with no drowning to 0.35 once Drown reaches DrownNeed.
                    // The kick chance per tick, 0.24 × panic + 0.04, goes from 0.28 down to 0.124,
                    // and the kick scale 0.65 × spring × panic shrinks with it. spring is floored
                    // at 0.6.
                    float panic = 1f - 0.65f * Mathf.Clamp01(d.Drown / DrownNeed(d));
                    if (UnityEngine.Random.value < 0.24f * panic + 0.04f)
                        rb.AddForce(
                            new Vector3(UnityEngine.Random.Range(-0.8f, 0.8f),
                                UnityEngine.Random.Range(0.3f, 1.1f),
                                UnityEngine.Random.Range(-0.8f, 0.8f))
                            * (0.65f * spring * panic),
                            ForceMode.VelocityChange);
                    // continue skips both the steering below and the angular-velocity reset, so
                    // drowning and struggling bodies tumble freely.
                    continue;
                }
                if (d.St == 4)
                {
                    // elle se debat, plus fort quand elle brule ou qu'elle est agitee
                    float panic = Cfg.PoupeeDebattement.V;
                    // Burning multiplies the struggle by 1.7 and agitation by 1 + 0.9 × AgitOf.
                    // For example, config 1, burning and agitation 0.5 give 1.7 × 1.45 = 2.465.
                    if (d.BurnUntil > now) panic *= 1.7f;
                    panic *= 1f + 0.9f * Gore.AgitOf(d.Key);
                    // Captured dolls never kick; otherwise there is an 18% chance per tick, and
                    // GoreSelf receives the same kick vector that was applied.
                    if (panic > 0f && !d.Captured && UnityEngine.Random.value < 0.18f)
                    {
                        var kick = new Vector3(UnityEngine.Random.Range(-1f, 1f), UnityEngine.Random.Range(-0.2f, 0.6f),
                                               UnityEngine.Random.Range(-1f, 1f)) * (0.55f * panic);
                        rb.AddForce(kick, ForceMode.VelocityChange);
                        GoreSelf(d, kick);
                    }
                    continue;
                }
                // These states, hollow states, soulless dolls and stunned dolls keep whatever
                // physics they have, with no steering and no angular reset. HostIgnite relies on
                // the stun so its launch is not overwritten.
                if (d.St == 5 || d.St == 6 || d.St == 9 || d.St == 11 || IsHollow(d.St) || d.Soulless || now < d.StunUntil) continue;
                Vector3 vel = rb.linearVelocity;
                // With a desired velocity, horizontal motion is set outright. Otherwise horizontal
                // speed is multiplied by 0.8 per tick (5 → 4 → 3.2 m/s). The possessed doll only
                // gets this damping while Grounded, so it keeps momentum in the air.
                if (d.Desired.sqrMagnitude > 0.0001f)
                {
                    // Vertical speed is kept so gravity and earlier jumps survive. It is raised to
                    // 2.2 only when the next waypoint is more than 0.12 m above the feet (Center.y
                    // − R) and horizontal speed is under 40% of the desired speed.
                    float y = vel.y; // chute / montee non amorties
                    // saut uniquement pour gravir une marche (le waypoint suivant est plus haut)
                    if (d.PathI < d.Path.Count && d.Path[d.PathI].y - (Center(d).y - d.R) > 0.12f
                        && new Vector3(vel.x, 0f, vel.z).magnitude < d.Desired.magnitude * 0.4f)
                        y = Mathf.Max(y, 2.2f);
                    // poupee possedee : un obstacle bas devant elle et libre au-dessus → petit bond
                    if (d.Key == PossKey && new Vector3(vel.x, 0f, vel.z).magnitude
                        < d.Desired.magnitude * 0.4f
                        && Physics.Raycast(Center(d) - Vector3.up * d.R * 0.6f,
                                           d.Desired.normalized, d.R + 0.25f,
                                           LayerMask.GetMask("Default"),
                                           QueryTriggerInteraction.Ignore)
                        && !Physics.Raycast(Center(d) + Vector3.up * 0.35f,
                                            d.Desired.normalized, d.R + 0.3f,
                                            LayerMask.GetMask("Default"),
                                            QueryTriggerInteraction.Ignore))
                        y = Mathf.Max(y, AuraLife);
                    // The possessed doll's hop to AuraLife needs the low ray from 0.6 R below
                    // center to hit within R + 0.25, and the ray from 0.35 m above center to be
                    // clear within R + 0.3.
                    rb.linearVelocity = new Vector3(d.Desired.x, y, d.Desired.z);
                }
                else if (d.Key != PossKey || Grounded(d, Center(d)))
                    rb.linearVelocity = new Vector3(vel.x * 0.8f, vel.y, vel.z * 0.8f);
                // Zeroed every tick while driven, so the body does not spin under the velocity
                // writes.
                rb.angularVelocity = Vector3.zero;
            }
        }

        /// <summary>
        /// Setting the same state is a no-op, so dirty, and with it a Broadcast, is raised only on
        /// real changes. Only states 2 to 6 are logged, through StName.
        /// </summary>
        private static void SetSt(Doll d, int st)
        {
            if (d.St == st) return;
            d.St = st;
            dirty = true;
            if (st >= 2 && st < 7)
                Plugin.Log.LogInfo($"Creature : [Poupee] {d.Key} ({Label(d.Size)}) -> {StName[st]}");
        }

        /// <summary>
        /// Size 0 uses the small-doll endurance and every other size the medium one, never below
        /// 0.5.
        /// </summary>
        private static float MaxStamina(Doll d) =>
            Mathf.Max(0.5f, d.Size == 0 ? Cfg.PoupeeEndurancePetite.V : Cfg.PoupeeEnduranceMoyenne.V);

        /// <summary>la poupee bouge : impacts d'objets coupes (ImpactDisable(0.3) +
        /// OverrideEnemyInvestigateDisable(0.3))</summary>
        private static void NoImpacts(Doll d)
        {
            // Returns silently without an impact detector; each call covers a 0.3 s window for
            // both disables.
            var imp = d.Pgo.impactDetector;
            if (!imp) return;
            imp.ImpactDisable(0.3f);
            imp.OverrideEnemyInvestigateDisable(0.3f);
        }

        // ---- moteur : marche + step-up ---------

        private static bool Grounded(Doll d, Vector3 c)
        {
            // No rigidbody, or more than 3 m/s vertical speed (falling or launched), counts as
            // airborne. Otherwise a downward ray of R + 0.35 from the center, Default layer only
            // and triggers ignored, reaches 0.35 m below the sphere's bottom.
            Rigidbody rb = d.Pgo.rb;
            if (!rb) return false;
            if (Mathf.Abs(rb.linearVelocity.y) > 3f) return false;
            return Physics.Raycast(c, Vector3.down, d.R + 0.35f, LayerMask.GetMask("Default"), QueryTriggerInteraction.Ignore);
        }

        private static List<Vector3> Threats(CreatureManager m)
        {
            // A player counts when present, not disabled, not the creature's own actor and not
            // inside a rat hole; its position is raised 1 m. Bot targets are appended, and the
            // list is empty when there is neither a GameDirector nor any target.
            List<Vector3> t = new();
            if (GameDirector.instance != null)
                foreach (PlayerAvatar p in GameDirector.instance.PlayerList)
                {
                    if (p && !p.isDisabled)
                    {
                        int a = Net.ActorOf(p);
                        if (a != m.CreatureActor && !RatHoles.IsInside(a))
                            t.Add(p.transform.position + Vector3.up);
                    }
                }
            // les cibles des pantins comptent aussi comme menaces
            foreach (Vector3 b in m.Bots.Targets()) t.Add(b);
            return t;
        }

        private static bool Scared(Doll d, Vector3 c, List<Vector3> threats, out Vector3 who)
        {
            who = Vector3.zero;
            // Both radii scale with Gore.FearMul. Within proche a threat is sensed even through
            // walls; between proche and vue only with a clear linecast from eyes 0.2 m above
            // center. For example, with 3 and 10: 2 m behind a wall is sensed, 6 m needs a clear
            // line, 12 m is ignored.
            float proche = Cfg.PoupeePeurProche.V * Gore.FearMul, vue = Cfg.PoupeePeurVue.V * Gore.FearMul;
            float best = float.MaxValue;
            int layer = LayerMask.GetMask("Default");
            Vector3 eyes = c + Vector3.up * 0.2f;
            foreach (Vector3 t in threats)
            {
                float dist = Vector3.Distance(t, c);
                // Threats no nearer than the best one so far are skipped before any raycast; who
                // ends as the nearest sensed threat.
                if (dist >= best) continue;
                bool seen = dist < proche;
                if (!seen && dist < vue && !Physics.Linecast(eyes, t, layer, QueryTriggerInteraction.Ignore)) seen = true;
                if (seen) { best = dist; who = t; }
            }
            // True when any threat was sensed; who stays zero otherwise.
            return best < float.MaxValue;
        }

        private static void Steer(CreatureManager m, Doll d, Vector3 c, float speed, float dt, bool free = false)
        {
            // Speed is scaled per doll by Gore.SpeedMul. PathI then advances past every waypoint
            // within 0.35 m of the feet horizontally, and with nothing left Desired is left
            // untouched.
            speed *= Gore.SpeedMul(d.Key);
            Vector3 feet = c - Vector3.up * d.R;
            // waypoints atteints : seuil 0.35 m sur le plan horizontal
            while (d.PathI < d.Path.Count)
            {
                Vector3 to = d.Path[d.PathI] - feet;
                to.y = 0f;
                if (to.magnitude > 0.35f) break;
                d.PathI++;
            }
            if (d.PathI >= d.Path.Count) return;
            Vector3 dir = d.Path[d.PathI] - feet;
            dir.y = 0f;
            if (dir.sqrMagnitude < 1e-5f) return;
            dir.Normalize();
            // dt is floored at 1 ms, which also guards the division into Desired. For example,
            // speed 2 and dt 0.02 give a 0.04 m step, and Desired becomes 2 m/s if nothing
            // shortens the step.
            Vector3 step = dir * (speed * Mathf.Max(dt, 0.001f));
            // BotDoorStep may shorten the step; the extraction clamp then applies unless free is
            // set.
            Vector3 after = m.Host.BotDoorStep(feet, step);
            // zone d'extraction respectee : clamp sur le trajet du pas
            if (!free) after = ExtractionZone.Clamp(feet, after, Mathf.Max(0f, Cfg.PoupeeDistanceExtracteur.V));
            // A step cut below about 39% of its length (0.15 in squared terms) is treated as a
            // wall. RepathAt 0 asks for a new path, and in state 1 the remaining waypoints are
            // dropped.
            if (after.sqrMagnitude < step.sqrMagnitude * 0.15f) // mur : repath
            {
                d.RepathAt = 0f;
                if (d.St == 1) d.PathI = d.Path.Count;
            }
            d.Desired = after / Mathf.Max(dt, 0.001f);

            // coincee (presque immobile depuis SenseDrift) : petit saut et repath
            d.ProgT += dt;
            // Every SenseDrift seconds, progress is checked: moving under 0.3 m since ProgPos
            // triggers a hop of 3 m/s up plus 1 m/s along the path and a repath. In state 2 this
            // increments StuckFlee, which FleePath uses to try DashPast from 2 onward.
            if (d.ProgT > SenseDrift)
            {
                if ((c - d.ProgPos).magnitude < 0.3f && d.Pgo.rb)
                {
                    d.Pgo.rb.AddForce(Vector3.up * 3f + dir * 1f, ForceMode.VelocityChange);
                    d.RepathAt = 0f;
                    if (d.St == 2) d.StuckFlee++;
                    if (d.St == 1) d.PathI = d.Path.Count;
                }
                d.ProgT = 0f;
                d.ProgPos = c;
            }
        }

        /// <summary>
        /// Start and end are snapped to the NavMesh within 2 m and 2.5 m. Only complete paths with
        /// at least two corners are accepted, and the first corner (the start) is not stored.
        /// navPath is a shared buffer reused by every call.
        /// </summary>
        private static bool SetPath(Doll d, Vector3 from, Vector3 to, bool free = false)
        {
            if (!NavMesh.SamplePosition(from, out NavMeshHit a, 2f, NavMesh.AllAreas)) return false;
            if (!NavMesh.SamplePosition(to, out NavMeshHit b, 2.5f, NavMesh.AllAreas)) return false;
            if (!NavMesh.CalculatePath(a.position, b.position, NavMesh.AllAreas, navPath)) return false;
            if (navPath.status != NavMeshPathStatus.PathComplete) return false;
            Vector3[] corners = navPath.corners;
            if (corners.Length < 2) return false;
            float keep = Mathf.Max(0f, Cfg.PoupeeDistanceExtracteur.V);
            d.Path.Clear();
            for (int i = 1; i < corners.Length; i++)
            {
                // Unless free, any corner inside the extraction keep distance rejects the whole
                // path.
                if (!free && ExtractionZone.Inside(corners[i], keep)) return false;
                d.Path.Add(corners[i]);
            }
            d.PathI = 0;
            // Goal is the snapped last corner, not the requested point; Crowd compares other dolls
            // against it.
            d.Goal = corners[corners.Length - 1];
            d.HasGoal = true;
            return true;
        }

        /// <summary>
        /// The same for every doll, so drowning panic reaches its floor once Drown reaches 5.
        /// </summary>
        private static float DrownNeed(Doll d) => 5f;

        // ---- combustion ------------------------------------------------------

        /// <summary>Poupee posee vivante sur le bucher : elle prend feu, est projetee
        /// loin du bucher et s'enfuit.</summary>
        private static void HostIgnite(Doll d, Vector3 c, bool held)
        {
            // A fresh ignition burns for 7 s. Re-igniting a burning doll only ensures at least 2.5
            // s remain, Max keeps any longer burn, and it returns before the launch, sound and
            // messages.
            float now = Time.time;
            bool fresh = d.BurnUntil <= now;
            d.BurnUntil = Mathf.Max(d.BurnUntil, now + (fresh ? 7f : 2.5f));
            if (!fresh) return;
            d.BurnWas = true;
            d.Path.Clear();
            d.RepathAt = 0f;
            dirty = true;
            // Away defaults to forward when there is no pyre. Standing nearly on the pyre picks a
            // random direction instead of normalizing a near-zero vector.
            Vector3 away = Vector3.forward;
            if (Pyre.NearestPyre(c, out Vector3 pyrePos, out float pyreDist))
            {
                away = c - pyrePos;
                away.y = 0f;
                away = away.sqrMagnitude > 0.01f ? away.normalized : (Vector3)UnityEngine.Random.insideUnitCircle.normalized;
            }
            away = new Vector3(away.x, 0f, away.z);
            // Held or kinematic dolls are not launched. Otherwise they get AuraLife horizontally
            // plus 3.8 m/s up, and a 0.45 s stun keeps HostFixedUpdate from overwriting the
            // launch.
            if (!held && d.Pgo.rb && !d.Pgo.rb.isKinematic)
            {
                d.Pgo.rb.AddForce(away * AuraLife + Vector3.up * 3.8f, ForceMode.VelocityChange);
                d.StunUntil = now + 0.45f;
            }
            // Plays sound 2 and schedules the next shriek 0.5 to 0.8 s later. It adds cruelty 2
            // only when a manager exists, then sends event 183 with the message text.
            Sound(d, 2, c);
            d.NextShriek = now + UnityEngine.Random.Range(0.5f, 0.8f);
            Plugin.Log.LogInfo($"Creature : [Poupee] {d.Key} ({Label(d.Size)}) posee VIVANTE sur le bucher : elle prend feu et s'enfuit");
            if (CreatureManager.I != null)
                Gore.HostCruelty(CreatureManager.I, 2f, "brulee vive");
            Net.Send(183, new object[] { "Elle avait encore son ame ! La poupee s'enfuit en flammes... (l'eau benite d'abord)", 4f }, -1, true);
        }

        /// <summary>Fuite en flammes : le point de passage le plus proche entre 5 et 35 m,
        /// hors des abords de la zone d'extraction.</summary>
        private static bool BurnPath(Doll d, Vector3 c)
        {
            // Points under 3 on pointsZd and those outside 5 to 35 m are dropped. Scores are
            // distance plus up to 6 m of jitter, sorted ascending, and the first six are tried
            // with free paths. A point at 8 m scoring 13 loses to one at 10 m scoring 11.
            List<Vector3> pts = Points();
            Vector3 feet = c - Vector3.up * d.R;
            List<KeyValuePair<float, Vector3>> sc = new();
            for (int i = 0; i < pts.Count; i++)
            {
                if (pointsZd[i] < 3f) continue;
                float dist = Vector3.Distance(pts[i], feet);
                if (dist < 5f || dist > 35f) continue;
                sc.Add(new KeyValuePair<float, Vector3>(dist + UnityEngine.Random.Range(0f, 6f), pts[i]));
            }
            sc.Sort((a, b) => a.Key.CompareTo(b.Key));
            for (int i = 0; i < sc.Count && i < 6; i++)
            {
                if (SetPath(d, feet, sc[i].Value, true)) return true;
            }
            return false;
        }

        private static float Keep()
        {
            // Falls back to 15 when the config entry is null.
            float keep = Cfg.PoupeeEloignementExtracteur != null
                ? Mathf.Max(0f, Cfg.PoupeeEloignementExtracteur.V) : 15f;
            // The keep distance is capped at half the farthest finite zone distance among points,
            // so 15 with a maximum of 20 gives 10. With no finite points (0) it stays as
            // configured.
            if (!(pointsMaxZd > 0f)) return keep;
            return Mathf.Min(keep, pointsMaxZd * 0.5f);
        }

        // distance a la zone d'extraction, par paliers
        internal static float ZoneDist(Vector3 p)
        {
            // Returns the first radius in zdSteps whose zone contains p, so the result follows
            // zdSteps order; 99 means outside every step.
            foreach (float r in zdSteps)
                if (ExtractionZone.Inside(p, r)) return r;
            return 99f; // au-dela du dernier palier
        }

        /// <summary>Les points de passage hors de la zone d'extraction — la cible d'une
        /// errance et l'echappatoire d'une fuite.</summary>
        private static List<Vector3> Points()
        {
            // The cache is dropped when the zone revision changes. It is also rebuilt whenever it
            // is empty, so an empty result rescans the scene on the next call.
            if (pointsRev != ExtractionZone.Revision) { pointsCache = null; pointsRev = ExtractionZone.Revision; }
            if (pointsCache != null && pointsCache.Count > 0) return pointsCache;
            pointsCache = new();
            pointsZd.Clear(); pointsMaxZd = 0f;
            avoidSpots.Clear();
            // endroits a eviter : truck, telepods
            foreach (RoomVolume r in UnityEngine.Object.FindObjectsByType<RoomVolume>(FindObjectsSortMode.None))
                if (r && r.Truck) avoidSpots.Add(r.transform.position);
            // Pod 1 is always avoided; pod 0 only when its Truck flag is set.
            if (Telepods.Pods[1] != null) avoidSpots.Add(Telepods.Pods[1].Pos);
            if (Telepods.Pods[0] != null && Telepods.Pods[0].Truck) avoidSpots.Add(Telepods.Pods[0].Pos);

            LevelGenerator lg = LevelGenerator.Instance;
            // Without a level generator the result is empty, but avoidSpots has already been
            // refreshed.
            if (!lg || lg.LevelPathPoints == null) return pointsCache;
            // Points are kept only outside DistanceExtracteur + 2 of the zone and within
            // SenseDrift of the NavMesh. Each stores its snapped position, with pointsZd filled at
            // the same index.
            float minZd = Mathf.Max(0f, Cfg.PoupeeDistanceExtracteur.V) + 2f;
            foreach (LevelPoint p in lg.LevelPathPoints)
            {
                if (!p || p.Truck) continue; // truck : zone d'extraction, pas un point
                Vector3 v = p.transform.position;
                // pas dans la zone d'extraction
                if (ExtractionZone.Inside(v, minZd)) continue;
                if (NavMesh.SamplePosition(v, out NavMeshHit nh, SenseDrift, NavMesh.AllAreas))
                {
                    pointsCache.Add(nh.position);
                    float zd = ZoneDist(nh.position);
                    pointsZd.Add(zd);
                    if (zd < 99f) pointsMaxZd = Mathf.Max(pointsMaxZd, zd);
                }
            }
            return pointsCache;
        }

        private static float AvoidK(Vector3 p)
        {
            // Per spot, flat is the horizontal distance plus twice any height gap beyond 2 m, and
            // the result is the largest 1 − flat / AvoidR, floored at 0. At a quarter of AvoidR it
            // gives 0.75; a spot 5 m higher adds (5 − 2) × 2 = 6 to flat.
            float k = 0f;
            foreach (Vector3 a in avoidSpots)
            {
                float flat = Vector3.Distance(new Vector3(p.x, 0f, p.z), new Vector3(a.x, 0f, a.z))
                    + Mathf.Max(0f, Mathf.Abs(p.y - a.y) - 2f) * 2f;
                k = Mathf.Max(k, 1f - flat / AvoidR);
            }
            return k;
        }

        /// <summary>
        /// True when flat is under 65% of AvoidR for some spot.
        /// </summary>
        private static bool AvoidNear(Vector3 p) => AvoidK(p) > 0.35f;

        private static float Crowd(Doll self, Vector3 p)
        {
            // Other dolls with an object that are neither soulless nor captured add 1 when heading
            // (state 1 or 2) to a goal within 6 m of p. They add 0.6 when the squared distance
            // from their center is under WatchRange.
            float k = 0f;
            foreach (Doll d in List)
            {
                if (d == self || !d.Pgo || d.Soulless || d.Captured) continue;
                if (d.HasGoal && (d.St == 2 || d.St == 1) && (d.Goal - p).sqrMagnitude < 36f) k += 1f;
                if ((Center(d) - p).sqrMagnitude < WatchRange) k += 0.6f;
            }
            return k;
        }

        /// <summary>La cible rapproche-t-elle de la zone d'extraction ?</summary>
        private static bool TowardExtractor(float zdTarget, float zdNow)
        {
            // A target already at or beyond Keep is always fine. Otherwise it is rejected unless
            // it lies at least 2 further out than now: with Keep 10 and zdNow 6, a target at 7 is
            // rejected and one at 9 allowed.
            float keep = Keep();
            if (zdTarget >= keep) return false; // assez loin de la zone
            return zdTarget < zdNow + 2f;
        }

        private static bool WanderPath(Doll d, Vector3 c)
        {
            // Makes up to StStalk random draws. The maximum distance is 24 m when the doll is
            // already inside Keep, WatchRange otherwise. The avoid and danger filters relax after
            // 12 draws and the crowd filter after 10, so later draws accept busier spots.
            List<Vector3> pts = Points();
            if (pts.Count == 0) return false;
            Vector3 s = c - Vector3.up * d.R;
            float zds = ZoneDist(s);
            for (int i = 0; i < StStalk; i++)
            {
                int pi = UnityEngine.Random.Range(0, pts.Count);
                Vector3 t = pts[pi];
                float dist = Vector3.Distance(t, s);
                if (dist < 3f) continue;
                // plus loin permis quand elle est deja trop pres de la zone
                if (dist > (zds < Keep() ? 24f : WatchRange)) continue;
                if (TowardExtractor(pointsZd[pi], zds)) continue;
                // endroits a eviter, groupes de poupees, danger : ignores apres plusieurs essais
                if (i < 12 && AvoidK(t) > 0.05f && AvoidK(t) >= AvoidK(s) - 0.1f) continue;
                if (i < 10 && Crowd(d, t) >= 1f) continue;
                if (i < 12 && Dangerous(t)) continue;
                // Jitter of ±1.2 m keeps dolls sent to the same point from stacking; InTele paths
                // skip the extraction check.
                Vector3 dst = t + new Vector3(UnityEngine.Random.Range(-1.2f, 1.2f), 0f, UnityEngine.Random.Range(-1.2f, 1.2f));
                if (SetPath(d, s, dst, d.InTele)) return true;
            }
            return false;
        }

        // ---- fuite : le point de passage qui s'eloigne des menaces, sans se
        // rapprocher de la zone d'extraction. Repli : directions decalees, puis
        // tout droit dans la direction opposee.

        private static bool FleePath(Doll d, Vector3 c, Vector3 threat)
        {
            // Away is the horizontal direction from threat to feet, random when on top of it.
            // cornered keeps the unbiased direction for the hard filter, while away is rotated by
            // FleeBias for scoring.
            Vector3 feet = c - Vector3.up * d.R;
            Vector3 away = feet - threat;
            away.y = 0f;
            away = away.sqrMagnitude > 0.01f ? away.normalized : UnityEngine.Random.insideUnitSphere.normalized;
            Vector3 cornered = away;
            away = Quaternion.Euler(0f, d.FleeBias, 0f) * away;
            bool free = d.InTele;

            // coincee plusieurs fois : elle tente de passer sous les pieds du chasseur
            if (d.StuckFlee >= 2 && DashPast(d, feet, threat)) return true;

            // Candidates must not approach the zone, must lie 4 to 22 m away within 4 m of height,
            // and must not point toward the threat (dot < −0.1). For example, 15 m from the
            // threat, 10 m from the feet, fully aligned and uncrowded: 15 − 4 + 7 = 18, plus 0 to
            // 4 of jitter.
            List<Vector3> pts = Points();
            float kSelf = ZoneDist(feet);
            List<KeyValuePair<float, Vector3>> sc = new();
            for (int i = 0; i < pts.Count; i++)
            {
                Vector3 t = pts[i];
                if (TowardExtractor(pointsZd[i], kSelf)) continue; // jamais vers la zone
                Vector3 dir = t - feet;
                float dist = dir.magnitude;
                if (dist < 4f || dist > 22f || Mathf.Abs(dir.y) > 4f) continue; // trop court / trop loin / autre niveau
                Vector3 fd = new Vector3(dir.x, 0f, dir.z);
                float aligned = fd.sqrMagnitude > 0.01f ? Vector3.Dot(fd.normalized, away) : 0f;
                if (Vector3.Dot(fd.normalized, cornered) < -0.1f) continue; // pas vers la menace
                float score = Vector3.Distance(t, threat) - 0.4f * dist + 7f * aligned
                    + UnityEngine.Random.Range(0f, 4f) - 9f * AvoidK(t) - 6f * Crowd(d, t) + FleeExtra(d, t, threat);
                sc.Add(new KeyValuePair<float, Vector3>(score, t));
            }
            // Best first, six tries. A path is kept only if its first leg is within 0.2 m, the
            // threat is, or the leg points less than about 56° toward the threat (cosine ≤ 0.55).
            sc.Sort((a, b) => b.Key.CompareTo(a.Key));
            for (int i = 0; i < sc.Count && i < 6; i++)
            {
                if (SetPath(d, feet, sc[i].Value, free))
                {
                    Vector3 first = d.Path[0] - feet;
                    first.y = 0f;
                    Vector3 t0 = threat - feet;
                    t0.y = 0f;
                    if (first.sqrMagnitude <= 0.04f || t0.sqrMagnitude <= 0.04f
                        || Vector3.Dot(first.normalized, t0.normalized) <= 0.55f)
                        return true;
                }
            }
            // directions decalees : 50°/95°
            foreach (float a in new[] { 0f, 50f, -50f, 95f, -95f })
            {
                // Fallback 6 m probes at 0, ±50 and ±95 degrees from the biased direction,
                // skipping any that approach the zone.
                Vector3 end = feet + Quaternion.Euler(0f, a, 0f) * away * 6f;
                if (TowardExtractor(ZoneDist(end), kSelf)) continue;
                if (SetPath(d, feet, end, free)) return true;
            }
            // dernier recours : passer sous le chasseur s'il est proche
            if ((threat - feet).sqrMagnitude < 81f && DashPast(d, feet, threat)) return true;
            // Straight away 6 m as the final attempt, with no zone check.
            return SetPath(d, feet, feet + away * 6f, free);
        }

        /// <summary>Dash sous les jambes d'un chasseur au contact : un point
        /// atteignable de l'autre cote de la menace, le plus loin possible, en
        /// evitant les endroits a eviter et les points pris par les autres poupees.</summary>
        private static bool DashPast(Doll d, Vector3 feet, Vector3 threat)
        {
            // Rejects a threat within 0.2 m horizontally. Candidates are measured from the threat:
            // 4 to 20 m beyond it, within 3 m of height of the feet, and with dot ≥ 0.3 on the far
            // side.
            Vector3 dir = threat - feet;
            dir.y = 0f;
            if (dir.sqrMagnitude < 0.04f) return false;
            Vector3 away = dir.normalized;
            List<Vector3> pts = Points();
            List<KeyValuePair<float, Vector3>> sc = new();
            for (int i = 0; i < pts.Count; i++)
            {
                Vector3 t = pts[i];
                Vector3 w = t - threat;
                w.y = 0f;
                float dist = w.magnitude;
                if (dist < 4f || dist > 20f || Mathf.Abs(t.y - feet.y) > 3f) continue;
                if (Vector3.Dot(w / dist, away) < 0.3f) continue;
                sc.Add(new KeyValuePair<float, Vector3>(dist - 8f * AvoidK(t) - 5f * Crowd(d, t) + UnityEngine.Random.Range(0f, 3f), t));
            }
            // Farthest first after the avoid and crowd penalties, five tries on free paths.
            // Success sets 2.5 s of dash, clears StuckFlee and picks a new FleeBias within ±55.
            sc.Sort((a, b) => b.Key.CompareTo(a.Key));
            for (int i = 0; i < sc.Count && i < 5; i++)
            {
                if (SetPath(d, feet, sc[i].Value, true))
                {
                    d.DashUntil = Time.time + 2.5f;
                    d.StuckFlee = 0;
                    d.FleeBias = UnityEngine.Random.Range(-55f, 55f);
                    Plugin.Log.LogInfo($"Creature : [Poupee] {d.Key} dans un cul-de-sac : elle file sous les pieds du chasseur");
                    return true;
                }
            }
            return false;
        }

        /// <summary>Poupee tombee hors de la carte : reposee a un point de passage au hasard.</summary>
        private static void Rescue(Doll d)
        {
            // Needs points and a rigidbody. Up to 20 redraws while the point lies inside Keep, so
            // the doll can still land near the zone.
            List<Vector3> pts = Points();
            if (pts.Count == 0 || !d.Pgo.rb) return;
            int pick = UnityEngine.Random.Range(0, pts.Count);
            // privilegie un point assez loin de la zone d'extraction
            for (int i = 0; i < 20 && pointsZd[pick] < Keep(); i++) pick = UnityEngine.Random.Range(0, pts.Count);
            Vector3 at = pts[pick] + Vector3.up * 0.6f;
            // Rigidbody and transform are both moved and velocity zeroed. SetSt 0 marks dirty so
            // clients learn of the reset.
            d.Pgo.rb.position = at;
            ((Component)d.Pgo).transform.position = at;
            d.Pgo.rb.linearVelocity = Vector3.zero;
            d.Path.Clear();
            SetSt(d, 0);
            Plugin.Log.LogInfo($"Creature : [Poupee] {d.Key} tombee hors de la carte, reposee ailleurs");
        }

        // ---- sync & rendu ---------------------------------------------------

        private static void Broadcast()
        {
            // Resets the 2 s resync timer and the dirty flag before packing.
            syncT = 2f;
            dirty = false;
            int[] keys = new int[List.Count];
            int[] states = new int[List.Count];
            int[] extra = new int[List.Count];
            for (int i = 0; i < List.Count; i++)
            {
                keys[i] = List[i].Key;
                states[i] = List[i].St;
                // bit0 brulee | bit1 armee | bit2 verrouillee | bit4 furie
                // | bit5 armee et regardee | bit6 possedee | bits8-14 % de noyade
                extra[i] = (List[i].BurnNet ? 1 : 0) | (List[i].Armed ? 2 : 0) | (List[i].Locked ? 4 : 0) | (List[i].Fury ? StStalk : 0) | (List[i].Armed && List[i].Watched ? 32 : 0) | (List[i].Possessed ? 64 : 0) | (Mathf.Clamp(List[i].DrownPct, 0, 100) << 8);
            }
            // Payload order (code 10, level id, keys, states, extra, Pyre.FontData) is read back
            // by index in OnEvent.
            Net.Send(198,
                new object[] { 10, CreatureManager.CurrentLevelId(), keys, states, extra, Pyre.FontData },
                -1, false);
        }

        private static void Sound(Doll d, int snd, Vector3 at)
        {
            // Muted dolls send nothing; otherwise code 11 carries the key, sound id and position.
            if (TelsarixMute(d)) return;
            Net.Send(198, new object[] { 11, d.Key, snd, at }, -1, false);
        }

        internal static void OnEvent(CreatureManager m, object[] a)
        {
            // Dispatches on a[0]. Codes 10 and 12 are dropped for another level id. Code 12 starts
            // the intro flee and its effect, and code 13 passes the intro spots.
            int code = (int)a[0];
            if (code == 10) // etats
            {
                // The host is the sender of states and ignores its own broadcast.
                if (m.IsHost) return;
                if ((string)a[1] != CreatureManager.CurrentLevelId()) return;
                int[] keys = (int[])a[2];
                int[] states = (int[])a[3];
                int[] extra = a.Length > 4 ? a[4] as int[] : null;
                // netStates is rebuilt from scratch, including keys with no local doll.
                netStates.Clear();
                for (int i = 0; i < keys.Length && i < states.Length; i++)
                {
                    netStates[keys[i]] = states[i];
                    Doll d = Find(keys[i]);
                    if (d != null)
                    {
                        d.St = states[i];
                        // The extra flags are optional: when absent or short, only the state is
                        // updated.
                        if (extra != null && i < extra.Length)
                        {
                            d.BurnNet = (extra[i] & 1) != 0;
                            d.Armed = (extra[i] & 2) != 0;
                            d.Locked = (extra[i] & 4) != 0;
                            d.Fury = (extra[i] & StStalk) != 0;
                            d.Watched = (extra[i] & 32) != 0;
                            d.Possessed = (extra[i] & 64) != 0;
                            d.DrownPct = (extra[i] >> 8) & 127;
                        }
                    }
                }
                if (a.Length > 5 && a[5] is float[] pyre) Pyre.OnSync(pyre); // bucher
            }
            else if (code == 12) { if ((string)a[1] != CreatureManager.CurrentLevelId()) return; IntroDolls.OnFlee((string)a[1], (Vector3)a[2], (Vector3)a[3]); IntroFx.Start(m, (Vector3)a[2], (Vector3)a[3]); }
            else if (code == 13) { IntroDolls.OnSpots((string)a[1], a[2] as Vector3[], (Vector3)a[3]); }
            else if (code == 11) // sons
            {
                int key = (int)a[1];
                int snd = (int)a[2];
                Doll d = Find(key);
                // deja joue en local, sauf les sons 0 et 5
                if (snd != 0 && snd != 5 && m.IsLocalCreature) return;
                // Sounds attach to the doll's visual root when present, else they play at the sent
                // position, with size 1 for unknown dolls.
                Transform at = d != null && d.Vis != null && d.Vis.Root ? d.Vis.Root.transform : null;
                if (snd == 5) GoreSfx.Sob(at, (Vector3)a[3], d != null ? d.Size : 1); else DollSfx.Play(snd, at, (Vector3)a[3], d != null ? d.Size : 1);
            }
        }

    }
}
