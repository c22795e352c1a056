/*
 * Runs a doll's "mind" layer and the creature's possession of a doll. MindAct reads the doll's
 * current intent each time it is called. It returns true when it drives the doll itself, which
 * skips the normal AI, and false when the normal AI should run. Hiding goes through MindHide,
 * which picks a spot with FindHide and steers there until the doll sits; Alarm and Taunt are side
 * effects of the intents, and MindPose overrides the visual pose for the mind states using
 * NearestHunterLocal. The possession half shares static state (PossKey, possCdUntil,
 * pendingMouseKills, the grab fields): HostPossRequest validates with CanPossess and calls
 * PossStart, and PossHostTick keeps checking the doll and ends possession through PossEnd, whose
 * reason code selects the cooldown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.AI;
using HarmonyLib;
using Photon.Pun;

namespace NorteRix
{
internal static partial class Dolls
{
    // Esprit : sert l'intention de la poupee. Retourne true s'il a pris la main
    // ce cycle (l'IA normale ne tourne pas).
    private static bool MindAct(CreatureManager m, Doll d, Vector3 c, float now, float dt)
    {
        // MindOf returns the doll's persistent mind record, so the timers below (LastStartle,
        // NextJuke, StalkUntil, HideUntil) compare against values stored on earlier cycles.
        Mind mind = MindOf(d);
        PhysGrabObject g = d.Pgo;
        switch (mind.Intent)
        {
            case 1:
            {
                // Le chasseur arrive : sauf a terre, la poupee sursaute et previent
                // les autres.
                if (d.St != St.Fallen)
                {
                    // Only a sitting doll or one in a mind state gets the physical hop; other
                    // dolls only make the sound, whose id is 1 for a moving doll with Bold above
                    // 0.7 and 2 otherwise.
                    bool mouv = d.St == St.Sit || d.St == StWatch || d.St == StStalk || d.St == StSneak;
                    // The startle is throttled to once per 5 s: with LastStartle at 10, nothing
                    // fires at 13, and it fires again at 15.1.
                    if (now - mind.LastStartle > 5f)
                    {
                        mind.LastStartle = now;
                        Sound(d, mouv && mind.Bold > 0.7f ? 1 : 2, c);
                        if (mouv && g.rb && !g.rb.isKinematic)
                        {
                            // Horizontal push away from the hunter point mind.T; within 0.1 m
                            // horizontally (sqrMagnitude 0.01) the direction becomes zero, so only
                            // the 2.4 upward part remains instead of normalizing a near-zero
                            // vector.
                            Vector3 off = c - mind.T; off.y = 0;
                            off = off.sqrMagnitude > 0.01f ? off.normalized : Vector3.zero;
                            g.rb.AddForce(off * 1.4f + Vector3.up * 2.4f, ForceMode.VelocityChange);
                            d.StunUntil = now + 0.3f;
                        }
                    }
                    // Unlike the sound and hop, the alarm, Remember and the HideGoing reset run on
                    // every cycle of this intent while the doll is not fallen, so any hiding trip
                    // in progress is dropped.
                    Alarm(d, c, mind.T, now);   // alerte les poupees voisines
                    Remember(mind.T);
                    mind.HideGoing = false;
                }
                // Tout pres, s'il approche ou la regarde : un ecart de cote.
                if (mind.TDist < 1.9f && (mind.TClosing || mind.TLooking) &&
                    now >= mind.NextJuke && g.rb && !g.rb.isKinematic && Grounded(d, c))
                {
                    // The cooldown is set before the random roll, so a failed roll still uses it
                    // up; it scales with Bold: 4 s at Bold 0, 3.1 s at 0.5, 2.2 s at 1.
                    mind.NextJuke = now + Mathf.Lerp(4f, 2.2f, mind.Bold);
                    // Juke chance is 45% at Bold 0 and 85% at Bold 1.
                    if (UnityEngine.Random.value < 0.45f + 0.4f * mind.Bold)
                    {
                        Vector3 off = c - mind.T; off.y = 0;
                        Vector3 dir = off.sqrMagnitude > 0.01f ? off.normalized : Vector3.forward;
                        // Cross(up, dir) gives a horizontal vector perpendicular to the line away
                        // from the hunter; the random sign picks left or right, and the impulse is
                        // 3.2 sideways, 0.8 away and 1.6 up.
                        Vector3 side = Vector3.Cross(Vector3.up, dir) * (UnityEngine.Random.value < 0.5f ? 1f : -1f);
                        g.rb.AddForce(side * 3.2f + off.normalized * 0.8f + Vector3.up * 1.6f, ForceMode.VelocityChange);
                        d.StunUntil = now + 0.28f;
                        // Zeroing RepathAt makes the next check of now against RepathAt recompute
                        // the path, since the hop has moved the doll off it.
                        d.RepathAt = 0f;
                        Plugin.Log.LogInfo("Creature : [Poupee] " + d.Key + " fait un ecart");
                    }
                }
                // Returns false even after a juke, so the regular AI still runs this cycle.
                return false; // l'IA normale se charge de la fuite
            }
            case 2:
                // WatchSince and the path are reset only on entering the watch state; after that
                // the doll just stands and may taunt, and returning true keeps the normal AI out.
                if (d.St != StWatch) { SetSt(d, StWatch); mind.WatchSince = now; d.Path.Clear(); }
                d.Desired = Vector3.zero;
                Taunt(d, mind, c, now);
                return true;
            case 4:
            {
                // Suit le chasseur a distance : trop pres, elle s'arrete sur place.
                if (d.St != StStalk)
                {
                    // The stalk length is drawn once, on entry: 10 to 22 s.
                    SetSt(d, StStalk); mind.StalkUntil = now + UnityEngine.Random.Range(10f, 22f);
                    d.RepathAt = 0f; Plugin.Log.LogInfo("Creature : [Poupee] " + d.Key + " suit un chasseur de loin");
                }
                if (now >= mind.StalkUntil)
                {
                    // When the stalk time runs out, another stalk is barred for 35 to 70 s and the
                    // intent switches to hiding, which MindHide starts in this same cycle.
                    mind.NextStalk = now + UnityEngine.Random.Range(35f, 70f);
                    mind.Intent = IntHide; mind.HideGoing = false;
                    return MindHide(m, d, mind, c, now, dt);
                }
                // Preferred distance is 7 m at Bold 0 and 4.5 m at Bold 1; the doll stops when
                // closer than that minus 0.5 m, so a Bold-1 doll halts under 4 m.
                float want = Mathf.Lerp(7f, 4.5f, mind.Bold);
                if (mind.TDist < want - 0.5f)
                {
                    d.Path.Clear(); d.Desired = Vector3.zero; // trop pres : elle s'arrete
                    Taunt(d, mind, c, now);
                }
                else
                {
                    // The path is rebuilt at most every 0.9 s, or sooner once PathI has run past
                    // the end of the path.
                    if (now >= d.RepathAt || d.PathI >= d.Path.Count)
                    {
                        d.RepathAt = now + 0.9f;
                        // Le but : derriere le chasseur, a la distance voulue.
                        Vector3 goal = mind.T - Vector3.up * 1f - mind.TFwd * want;
                        // The path starts from the feet (center lowered by the radius R); when
                        // SetPath fails the old path is cleared rather than followed.
                        if (!SetPath(d, c - Vector3.up * d.R, goal, d.InTele)) d.Path.Clear();
                    }
                    // Speed cap is the wander speed times 1.2 at Bold 0, up to 1.7 at Bold 1.
                    Steer(m, d, c, Cfg.PoupeePromenade.V * Mathf.Lerp(1.2f, 1.7f, mind.Bold), dt, d.InTele);
                }
                return true;
            }
            case IntHide:
                return MindHide(m, d, mind, c, now, dt);
            default:
                // Assise dans sa cachette : elle y reste jusqu'a la fin du delai.
                if (d.St == St.Sit)
                {
                    // Until HideUntil the doll stays still and the normal AI is kept out;
                    // afterwards it wanders again after a 0.5 to 2 s idle.
                    if (now < mind.HideUntil) { d.Desired = Vector3.zero; d.Path.Clear(); return true; }
                    SetSt(d, St.Wander); d.IdleUntil = now + UnityEngine.Random.Range(0.5f, 2f);
                    mind.HideGoing = false;
                    return true;
                }
                if (d.St == St.Fallen)
                {
                    // The roll happens on every cycle the doll stays fallen: 60% at Nervous 0 and
                    // 95% at Nervous 1 to start hiding.
                    if (UnityEngine.Random.value < 0.6f + 0.35f * mind.Nervous)
                    {
                        mind.HideGoing = false;
                        mind.Intent = IntHide;
                        return MindHide(m, d, mind, c, now, dt);
                    }
                    return false;
                }
                // En route vers sa cachette : elle continue.
                if (d.St == StSneak && mind.HideGoing)
                    return MindHide(m, d, mind, c, now, dt);
                // Des qu'il n'y a plus de chasseur, on quitte l'attitude d'espionnage.
                if (d.St == StWatch || d.St == StStalk || d.St == StSneak)
                {
                    // With no hunter left, a doll still in a spy state drops back to wandering
                    // with a 1 to 3 s idle and an empty path.
                    SetSt(d, St.Wander); d.IdleUntil = now + UnityEngine.Random.Range(1f, 3f); d.Path.Clear();
                    return true;
                }
                // Per-cycle chance 0.25 × (0.4 + Nervous): 10% at Nervous 0, 25% at 0.6;
                // NextHideTry, which MindHide pushes 2.5 s ahead on each search, also gates it.
                if (d.St == St.Wander && now >= d.IdleUntil &&
                    UnityEngine.Random.value < 0.25f * (0.4f + mind.Nervous) && now >= mind.NextHideTry)
                {
                    mind.HideGoing = false; // il cherche un NOUVEAU cache, pas celui de la derniere fois
                    // If no spot is found, MindHide returns false here and the normal AI runs.
                    if (MindHide(m, d, mind, c, now, dt)) return true;
                }
                return false;
        }
    }
    /// <summary>
    /// Two phases: while HideGoing is false it searches for a spot; once one is set, it steers
    /// there until arrival, then sits and sets HideUntil. Returns true whenever it controls the
    /// doll.
    /// </summary>
    private static bool MindHide(CreatureManager m, Doll d, Mind k, Vector3 c, float now, float dt)
    {
        Vector3 feet = c - Vector3.up * d.R;
        // An already seated doll stays seated at least 4 s more; repeated calls while a hunter is
        // near keep pushing HideUntil out.
        if (d.St == St.Sit) { d.Desired = Vector3.zero; d.Path.Clear(); k.HideUntil = Mathf.Max(k.HideUntil, now + 4f); return true; }
        if (!k.HideGoing)
        {
            if (now < k.NextHideTry)
            {
                // During the retry cooldown, a watching or sneaking doll freezes in place; any
                // other doll is left to the normal AI.
                if (d.St == StWatch || d.St == StSneak) { d.Desired = Vector3.zero; return true; }
                return false;
            }
            // The cooldown is set before searching, so a failed search also waits 2.5 s.
            k.NextHideTry = now + 2.5f;
            // The threat origin is the live hunter point if there is one, else the alarm source
            // while the alert lasts, else the doll's own feet, which turns off FindHide's
            // direction penalty.
            Vector3 from = k.Has ? k.T : now < k.AlertUntil ? k.AlertFrom : feet;
            Vector3 spot;
            if (!FindHide(d, feet, from, out spot))
            {
                // No spot, but the hunter is in line of sight: the doll watches him instead of
                // fleeing.
                if (k.Has && k.TLos) { SetSt(d, StWatch); k.WatchSince = now; d.Path.Clear(); return true; }
                return false;
            }
            k.HideSpot = spot; k.HideGoing = true; SetSt(d, StSneak);
            Plugin.Log.LogInfo("Creature : [Poupee] " + d.Key + " va se cacher (" + Vector3.Distance(feet, spot).ToString("0.0") + " m)");
        }
        // Arrivee : elle s'assied.
        Vector3 to = k.HideSpot - feet; to.y = 0;
        // Arrival is a horizontal distance under 0.45 m, or a path already used up, so a doll
        // whose path ends short sits where it stops.
        if (to.magnitude < 0.45f || d.PathI >= d.Path.Count)
        {
            k.HideGoing = false; SetSt(d, St.Sit); d.Path.Clear(); d.Desired = Vector3.zero;
            // Hide time is 10 to 18 s plus 18 s × Nervous: at Nervous 0.5 that is 19 to 27 s.
            k.HideUntil = now + UnityEngine.Random.Range(10f, 18f) + 18f * k.Nervous;
            return true;
        }
        if (d.St != StSneak) SetSt(d, StSneak);
        // Speed is 1.25× the wander speed with a hunter in sight, else 0.8×; during an alert
        // without a hunter it becomes 0.8 × 1.3 = 1.04×.
        float cap = Cfg.PoupeePromenade.V * (k.Has && k.TLos ? 1.25f : 0.8f);
        if (now < k.AlertUntil && !k.Has) cap *= 1.3f;
        Steer(m, d, c, cap, dt, d.InTele);
        return true;
    }

    // Une cachette : a couvert, adossee, hors de la salle de l'extracteur, hors
    // de vue des chasseurs -- et pas vers la menace.
    private static bool FindHide(Doll d, Vector3 feet, Vector3 from, out Vector3 spot)
    {
        // spot starts at feet so the out value is set even when the search fails.
        spot = feet;
        // Only the "Default" layer counts as solid for every raycast and linecast in this search.
        int solid = LayerMask.GetMask("Default");
        float curD = ZoneDist(feet);
        var cands = new List<Vector3>();
        // Fourteen random directions at 2.5 to 11 m, each projected onto the NavMesh within 1.6 m
        // and kept only if within 3 m of the feet height.
        for (int i = 0; i < 14; i++)
        {
            Vector2 a = UnityEngine.Random.insideUnitCircle.normalized *
                        UnityEngine.Random.Range(2.5f, 11f);
            NavMeshHit h;
            if (NavMesh.SamplePosition(feet + new Vector3(a.x, 0, a.y), out h, 1.6f, NavMesh.AllAreas) &&
                Mathf.Abs(h.position.y - feet.y) < 3f)
                cands.Add(h.position);
        }
        // Et quelques points connus, a portee.
        var pts = Points();
        // Up to eight known points, drawn at random and possibly repeated, kept when between 3 m
        // and AvoidR from the feet.
        for (int i = 0; i < 8 && pts.Count > 0; i++)
        {
            Vector3 p = pts[UnityEngine.Random.Range(0, pts.Count)];
            float pd = Vector3.Distance(p, feet);
            if (pd > 3f && pd < AvoidR) cands.Add(p);
        }
        float best = float.MinValue;
        Vector3 pick = feet;
        bool any = false;
        Vector3[] dirs = { Vector3.forward, Vector3.back, Vector3.left, Vector3.right,
                           new Vector3(.7f,0,.7f), new Vector3(-.7f,0,-.7f) };
        foreach (Vector3 s in cands)
        {
            // A candidate is rejected outright if TowardExtractor flags its zone distance against
            // the current one, if AvoidK exceeds 0.35, or if it lies in the extraction zone with a
            // 1 m margin.
            if (TowardExtractor(ZoneDist(s), curD)) continue;
            if (AvoidK(s) > .35f || ExtractionZone.Inside(s, 1f)) continue;
            float score = 0f;
            // A couvert au-dessus, et adosse.
            if (Physics.Raycast(s + Vector3.up * 0.12f, Vector3.up, 1.1f, solid, QueryTriggerInteraction.Ignore)) score += 6f;
            int wl = 0;
            foreach (Vector3 dd in dirs)
                if (Physics.Raycast(s + Vector3.up * 0.25f, dd, 0.9f, solid, QueryTriggerInteraction.Ignore)) wl++;
            // Each horizontal probe that hits a wall within 0.9 m adds 1.3, capped at three hits
            // (+3.9). Then every hunter within 25 m adds +3 when something solid blocks his line
            // to the spot and −7 when it is clear.
            score += Mathf.Min(wl, 3) * 1.3f;
            // Hors du champ des chasseurs.
            foreach (Hunter hh in hunters)
                if ((hh.P - s).sqrMagnitude <= 25f * 25f)
                    score += Physics.Linecast(hh.P, s + Vector3.up * 0.3f, solid, QueryTriggerInteraction.Ignore) ? 3f : -7f;
            // Distance from the threat counts up to 15 m at 0.3 per metre, minus 0.15 per metre of
            // travel: a spot 10 m from the threat and 6 m away scores +3 − 0.9 = +2.1.
            score += Mathf.Min(Vector3.Distance(s, from), 15f) * 0.3f - Vector3.Distance(s, feet) * 0.15f;
            // Crowding costs 4 per unit, a dangerous spot 3, and up to 2 of random jitter
            // separates near-equal spots.
            score -= 4f * Crowd(d, s) + (Dangerous(s) ? 3f : 0f) + UnityEngine.Random.Range(0f, 2f);
            // Pas dans la direction de la menace.
            var away = s - feet;
            // A spot within 60° of the threat direction (dot above 0.5) loses 8; the test is
            // skipped when the threat is within 1 m horizontally, as when it is the feet.
            var splat = from - feet; away.y = 0f; splat.y = 0f;
            if (splat.sqrMagnitude > 1f && away.sqrMagnitude > 0.01f
                && Vector3.Dot(away.normalized, splat.normalized) > 0.5f) score -= 8f;
            if (score > best) { best = score; pick = s; any = true; }
        }
        // A winner needs a score of at least 1 and a valid path; the path SetPath builds here is
        // the one MindHide then follows.
        if (!any || best < 1f) return false;
        if (!SetPath(d, feet, pick, d.InTele)) return false;
        spot = pick;
        return true;
    }

    // Alerte les poupees voisines : elles retiennent d'ou vient la menace et
    // cherchent une cachette.
    private static void Alarm(Doll src, Vector3 c, Vector3 threat, float now)
    {
        int solid = LayerMask.GetMask("Default");
        foreach (Doll d in List)
        {
            // The source doll and any missing, dead, soulless or captured doll are skipped.
            if (d == src || !d.Pgo || d.Pgo.dead || d.Soulless || d.Captured) continue;
            // Only wandering, sleeping, watching or stalking dolls react; sitting, sneaking or
            // fallen ones keep their plans.
            if (d.St != St.Wander && d.St != St.Sleep && d.St != StWatch && d.St != StStalk) continue;
            Vector3 dc = Center(d);
            float dist = Vector3.Distance(dc, c);
            // Hearing range is 11 m; beyond 4 m, solid geometry between the two centers blocks the
            // alarm.
            if (dist > 11f) continue;
            // Au-dela de 4 m, un mur etouffe l'alerte.
            if (dist > 4f && Physics.Linecast(dc + Vector3.up * 0.2f, c + Vector3.up * 0.2f, solid,
                                               QueryTriggerInteraction.Ignore)) continue;
            Mind k = MindOf(d);
            // The alert lasts 6 to 11 s and points at the threat; zeroing NextHideTry lets the
            // next hide search run at once.
            k.AlertUntil = now + UnityEngine.Random.Range(6f, 11f);
            k.AlertFrom = threat;
            k.HideGoing = false;
            k.NextHideTry = 0f; // cherche une cachette sans attendre
        }
    }

    // Provoque le chasseur quand il ne la regarde pas, a distance moyenne.
    private static void Taunt(Doll d, Mind k, Vector3 c, float now)
    {
        // Taunts need a known hunter who is not looking, a spent cooldown, Bold of at least 0.45,
        // and a distance between 3 m and AvoidR.
        if (!k.Has || k.TLooking || now < k.NextTaunt || k.Bold < 0.45f || k.TDist > AvoidR || k.TDist < 3f) return;
        // The next taunt waits a random AvoidR to 30 s, times 1.13 at Bold 0.45, down to 0.8 at
        // Bold 1.
        k.NextTaunt = now + UnityEngine.Random.Range(AvoidR, 30f) * Mathf.Lerp(1.4f, 0.8f, k.Bold);
        Sound(d, 1, c);
    }

    // Bonus de fuite vers p : a l'abri de la menace, loin des autres chasseurs.
    // Plus c'est haut, meilleur est le point.
    private static float FleeExtra(Doll d, Vector3 p, Vector3 threat)
    {
        float x = 0f;
        int solid = LayerMask.GetMask("Default");
        // +5 when something solid blocks the line from the threat to the point.
        if (Physics.Linecast(threat, p + Vector3.up * 0.4f, solid, QueryTriggerInteraction.Ignore)) x += 5f;
        foreach (Hunter h in hunters)
        {
            // la menace elle-meme est deja comptee.
            if ((h.P - threat).sqrMagnitude < 1f) continue;
            // Each other hunter within 12 m costs 0.8 per metre inside that radius: one at 7 m
            // costs 4.
            float dh = Vector3.Distance(h.P, p);
            if (dh < 12f) x -= (12f - dh) * 0.8f;
        }
        // Pres de la creature du Gore, sans la toucher : un bonus.
        if (goreCreatureHas)
        {
            float dg = Vector3.Distance(goreCreaturePos, p);
            // The bonus applies only between 2.5 m and AvoidR from the creature.
            if (dg > 2.5f && dg < AvoidR) x += 3f;
        }
        return x;
    }

    // Chasseur le plus proche (18 m au plus), bots compris cote hote.
    private static bool NearestHunterLocal(CreatureManager m, Vector3 c, out Vector3 at)
    {
        at = Vector3.zero;
        // Starting best at 18² keeps only hunters within 18 m; comparisons use squared distances.
        float best = 18f * 18f;
        bool has = false;
        if (!GameDirector.instance) return false;
        foreach (PlayerAvatar p in GameDirector.instance.PlayerList)
        {
            // La creature elle-meme n'est pas un chasseur.
            if (!p || p.isDisabled || Net.ActorOf(p) == m.CreatureActor) continue;
            float dd = (p.transform.position - c).sqrMagnitude;
            if (dd < best)
            {
                // Player targets are raised 1.2 m from the avatar origin; bot targets are used as
                // given.
                best = dd; at = p.transform.position + Vector3.up * 1.2f;
                has = true;
            }
        }
        // Bots count only on the host.
        if (m.IsHost)
            foreach (Vector3 t in m.Bots.Targets())
            {
                float dd = (t - c).sqrMagnitude;
                if (dd < best) { best = dd; at = t; has = true; }
            }
        return has;
    }

    // Pose des etats de l'esprit : la tete suit le chasseur le plus proche.
    private static void MindPose(CreatureManager m, Doll d, ref DollVisual.Pose p, int st,
        float speed, float t, float dt)
    {
        // Other states leave the pose untouched.
        if (st != St.Sit && st != StWatch && st != StSneak && st != StStalk) return;
        Vector3 self = d.Vis.Root.transform.position;
        bool has = NearestHunterLocal(m, self, out Vector3 at);
        float rel = 0f;
        float pitch = 0f;
        if (has)
        {
            // Vector from the head (root plus height H) to the hunter; Atan2(x, z) gives a yaw
            // with +z as 0°, rel is the signed turn in −180..180, and pitch is negative when the
            // hunter is above.
            Vector3 to = at - (self + Vector3.up * d.Vis.H);
            float a = Mathf.Atan2(to.x, to.z) * Mathf.Rad2Deg;
            rel = Mathf.DeltaAngle(d.Yaw, a);
            pitch = -Mathf.Atan2(to.y, new Vector2(to.x, to.z).magnitude) * Mathf.Rad2Deg;
        }
        switch (st)
        {
            case St.Sit:
            {
                // The per-doll noise is 0 at or below 0.55 and reaches 1 at 0.75: a value of 0.65
                // gives a half gaze.
                float gaze = Mathf.Clamp01((Mathf.PerlinNoise((d.Key & 0xFF) * 0.21f, Time.time * 0.35f) - 0.55f) * 5f);
                // The sitting pose replaces the whole pose, so walking fields from the incoming
                // value are dropped.
                p = new DollVisual.Pose
                {
                    Sit = 1f,
                    LegLX = -125f, LegRX = -125f, LegLZ = 4f, LegRZ = -4f, // jambes pliees devant
                    ArmLX = -95f, ArmRX = -95f,                            // bras sur les genoux
                    ArmLZ = -22f, ArmRZ = 22f,                             // les mains pendent
                    Lean = Mathf.Lerp(28f, 10f, gaze),                     // se redresse quand elle regarde
                    HeadPitch = Mathf.Lerp(30f, Mathf.Clamp(pitch, -30f, 20f), gaze),
                    HeadYaw = Mathf.Lerp(0f, Mathf.Clamp(rel, -60f, 60f), gaze),
                    HeadRoll = Mathf.Sin(t * 37f) * SenseDrift,  // elle somnole
                    Twist = Mathf.Sin(t * 41f) * 1.2f,           // ...a petits coups
                    Breath = 0.012f * Mathf.Abs(Mathf.Sin(t * 6f))
                };
                break;
            }
            case StWatch:
                // The body turns toward the hunter at up to 60° per second.
                if (has) d.Yaw = Mathf.MoveTowardsAngle(d.Yaw, d.Yaw + rel, 60f * dt); // elle suit du corps
                p = new DollVisual.Pose
                {
                    HeadYaw = Mathf.Clamp(rel, -70f, 70f), HeadPitch = Mathf.Clamp(pitch, -35f, 25f),
                    HeadRoll = 18f + Mathf.Sin(t * 0.6f) * 10f,
                    ArmLZ = 6f, ArmRZ = -6f, ArmLX = 4f, ArmRX = 4f, Lean = 3f,
                    Breath = 0.008f * Mathf.Sin(t * 1.4f)
                };
                // When the noise tops 0.78 the head roll flips to the other side.
                if (Mathf.PerlinNoise((d.Key & 0xFF) * 0.13f, Time.time * 0.8f) > 0.78f) p.HeadRoll = -25f;
                break;
            // Sneaking edits the incoming walk pose instead of replacing it, so the leg swing and
            // bob are scaled down, not rebuilt.
            case StSneak:
                // En route vers sa cachette : voutee, a petits pas, bras devant.
                p.Lean = 26f;
                p.Bob *= 0.4f;
                p.LegLX *= 0.6f; p.LegRX *= 0.6f; // petits pas
                p.ArmLX = -55f + Mathf.Sin(d.Phase) * 8f;
                p.ArmRX = -55f - Mathf.Sin(d.Phase) * 8f;
                p.ArmLZ = 14f; p.ArmRZ = -14f;
                // Elle regarde le chasseur derriere elle.
                if (has && Mathf.Abs(rel) > 70f) p.HeadYaw = Mathf.Clamp(rel, -85f, 85f) * 0.8f;
                break;
            case StStalk:
                if (has) { p.HeadYaw = Mathf.Clamp(rel, -70f, 70f); p.HeadPitch = Mathf.Clamp(pitch, -30f, 20f); }
                // Below 0.15 speed the doll counts as stopped and turns toward the hunter at 90°
                // per second.
                if (speed < 0.15f)
                {
                    // A l'arret : elle se tourne vers lui, la tete penchee, une main levee.
                    if (has) d.Yaw = Mathf.MoveTowardsAngle(d.Yaw, d.Yaw + rel, 90f * dt);
                    p.HeadRoll = 22f;
                    p.ArmRX = -70f + Mathf.Sin(t * 0.9f) * 6f;
                    p.ArmRZ = -8f;
                }
                else p.Lean = 12f; // elle marche bas, epaules rentrees
                break;
        }
    }

    internal static bool PossEnabled
    {
        // A missing config entry counts as disabled.
        get { return Telsarix.Enabled && Cfg.PossActive != null && Cfg.PossActive.B; }
    }

    internal static bool Autonomous
    {
        get { return Cfg.TelsarixAutonome != null && Cfg.TelsarixAutonome.B; }
    }

    internal static bool HostPossessing
    {
        // A PossKey of 0 is the "none" value used throughout this file.
        get { return PossKey != 0; }
    }

    private static void PossClear()
    {
        // The cooldown is cleared too, so a new possession is allowed at once; pending kills are
        // dropped.
        PossKey = 0;
        possCdUntil = 0f;
        pendingMouseKills.Clear();
        grabBot = 0;
        grabPhase = 0;
        grabSlams = 0;
    }

    internal static bool HostPossCenter(out Vector3 c)
    {
        c = default(Vector3);
        if (PossKey == 0) return false;
        Doll d = Find(PossKey);
        if (d == null || !d.Pgo) return false;
        c = Center(d);
        return true;
    }

    private static bool CanPossess(Doll d, out string why)
    {
        // This default message covers the first checks and also the later ones that return false
        // without setting their own.
        why = "cette poupee ne peut pas etre possedee";
        if (d == null || !d.Pgo || d.Pgo.dead || d.Soulless || d.Captured) return false;
        if (d.Locked) { why = "elle est enfermee dans un coffre"; return false; }
        if (d.St == St.Grabbed || (d.Pgo.playerGrabbing != null && d.Pgo.playerGrabbing.Count > 0))
        { why = "un chasseur la tient"; return false; }
        if (d.St == St.Extracting || d.St == St.Extracted || d.St == St.Caged || d.St == St.Dying
            || d.St == St.Holy || IsHollow(d.St) || d.BurnUntil > Time.time) return false;
        if (ExtractionZone.Inside(Center(d), 0.3f)) { why = "elle est dans la salle de l'extracteur"; return false; }
        Gore.G g = Gore.Peek(d.Key);
        // Both of the two low Missing bits set is what the message reports as no hands.
        if (g != null && (g.Missing & 3) == 3) { why = "elle n'a plus de mains pour tenir un couteau"; return false; }
        return true;
    }

    private static bool OnMap(Doll d)
    {
        // Needs an active object and visual, a center above −40, a room at that point, and a
        // rigidbody that is absent or not kinematic.
        if (d == null || !d.Pgo || !d.Pgo.gameObject.activeInHierarchy) return false;
        if (d.Vis == null || !d.Vis.Root || !d.Vis.Root.activeInHierarchy) return false;
        Vector3 c = Center(d);
        if (c.y < -40f) return false;
        if (Rooms.RoomOf(c + Vector3.up * 0.2f, 0.3f) == null) return false;
        return !d.Pgo.rb || !d.Pgo.rb.isKinematic;
    }

    internal static bool ClientShowPossess(Doll d)
    {
        if (d == null || !d.Pgo || d.Pgo.dead || d.Ashed || d.Locked || d.Possessed) return false;
        if (d.St == St.Caged || d.St == St.Dying || IsHollow(d.St)) return false;
        // Only a height test here; the host repeats its own checks in CanPossess when the request
        // arrives.
        return d.Pgo.transform.position.y > -60f;
    }

    internal static bool ClientCanPossess(Doll d, out string why)
    {
        why = null;
        if (!ClientShowPossess(d)) { why = "pas libre"; return false; }
        if (d.St == St.Grabbed || (d.Pgo.playerGrabbing != null && d.Pgo.playerGrabbing.Count > 0))
        { why = "un chasseur la tient"; return false; }
        if (d.BurnNet) { why = "elle brule"; return false; }
        if (d.St == St.Holy) { why = "elle est sous l'eau benite"; return false; }
        if (d.St == St.Extracting || d.St == St.Extracted || ExtractionZone.Inside(Center(d), 0.3f))
        { why = "elle est dans la salle de l'extracteur"; return false; }
        Gore.G g = Gore.Peek(d.Key);
        if (g != null && (g.Missing & 3) == 3) { why = "plus de mains pour tenir un couteau"; return false; }
        return true;
    }

    internal static Vector3 CenterOf(Doll d)
    {
        return Center(d);
    }

    internal static void HostPossRequest(CreatureManager m, int actor, float[] rq)
    {
        // rq[1] holds the doll key; rq[0] is not read here.
        if (rq == null || rq.Length < 2) return;
        // Only the creature's own actor may request, and only when no possession is running.
        if (!PossEnabled || m.CreatureActor <= 0 || actor != m.CreatureActor) return;
        if (PossKey != 0) return;
        float now = Time.time;
        if (now < possCdUntil)
        { Net.Send(183, new object[] { "Trop tot : tu pourras posseder une poupee dans " + Mathf.CeilToInt(possCdUntil - now) + " s", 2.5f }, actor, true); return; }
        // A request counts only while the host is focusing or warming up focus, and the monster
        // has spawned.
        if (!m.Host.Focusing && !m.Host.FocusWarming) return;
        if (!m.Monster || !m.Monster.enemy || !m.Monster.enemy.EnemyParent || !m.Monster.enemy.EnemyParent.Spawned) return;
        Doll d = Find((int)rq[1]);
        string why;
        if (!CanPossess(d, out why))
        { Net.Send(183, new object[] { "Impossible : " + why, 2.5f }, actor, true); return; }
        PossStart(m, d, "concentration");
    }

    private static void PossStart(CreatureManager m, Doll d, string why)
    {
        float now = Time.time;
        // A doll that is not yet armed is armed first.
        if (!d.Armed) Arm(d, "possedee par la creature");
        d.Possessed = true; d.Cursed = false; d.Fury = false; d.Scared = false;
        d.Path.Clear(); d.Desired = Vector3.zero; d.StunUntil = 0f;
        // possFocusFree starts false, so PossHostTick only ends a possession after the focus has
        // been released and then held again.
        PossKey = d.Key; dirty = true; possFocusFree = false;
        possNextStab = now + 0.6f; possVel = Vector3.zero; possStuckT = 0f;
        possNextLaugh = now + UnityEngine.Random.Range(2f, 4f);
        TD e = Td(d); e.Hits = 0; e.FleeUntil = 0f; e.FuryUntil = 0f;
        // The focus that started the possession is stopped and its cooldown reset, so the same
        // focus can be used again.
        m.Host.StopFocusPublic();
        m.Host.ResetFocusCd();
        SetSt(d, St.Wander);
        // Annonce la possession a tous.
        Net.Send(198, new object[] { 84, d.Key, 1, 0f, Center(d), 0 }, -1, true);
        Plugin.Log.LogInfo("Creature : [Possession] la creature possede la poupee " + d.Key + " (" + why + ")");
    }

    private static void PossEnd(CreatureManager m, int reason)
    {
        if (PossKey == 0) return;
        float now = Time.time;
        // PossKey is cleared first, so a second call returns at the top.
        int key = PossKey; PossKey = 0;
        // Reason 4 gives no cooldown, 2 the chest value, 1 the disarmed value, 0 the normal value;
        // 3, 5 and 6 use the destroyed value. A negative setting is clamped to 0 for the timer,
        // but cd is sent unclamped.
        float cd = reason == 4 ? 0f : reason == 2 ? Cfg.PossRechargeCoffre.V
                 : reason == 1 ? Cfg.PossRechargeDesarmee.V
                 : reason == 0 ? Cfg.PossRecharge.V : Cfg.PossRechargeDetruite.V;
        possCdUntil = now + Mathf.Max(0f, cd);
        m.Host.LatchFocus();
        Doll d = Find(key);
        Vector3 pos = Vector3.zero;
        if (d != null)
        {
            // Without a physics object, LastCenter stands in for the doll's position.
            pos = d.Pgo ? Center(d) : d.LastCenter;
            d.Possessed = false; d.Armed = false; d.Fury = false; dirty = true;
            armedLast.Remove(key);
            d.Desired = Vector3.zero; d.Path.Clear();
            // The doll is stunned for at least 1.2 s; a locked or grabbed doll keeps its state.
            d.StunUntil = Mathf.Max(d.StunUntil, now + 1.2f);
            if (!d.Locked && d.St != St.Grabbed) { SetSt(d, St.Wander); d.IdleUntil = now + 2f; }
            TD e = Td(d); e.Hits = 0;
        }
        Net.Send(198, new object[] { 84, key, 0, cd, pos, reason }, -1, true);
        Plugin.Log.LogInfo("Creature : [Possession] fin (raison " + reason + ") : poupee " + key + ", recharge " + cd.ToString("0") + " s");
    }

    // Tour de l'hote : morts differees, puis tenue de la possession.
    private static void PossHostTick(CreatureManager m, float now)
    {
        // Walks backward so RemoveAt does not skip entries; each entry pairs a key with its due
        // time, and negative keys are bots.
        for (int i = pendingMouseKills.Count - 1; i >= 0; i--)
        {
            if (now < pendingMouseKills[i].Value) continue;
            int key = pendingMouseKills[i].Key;
            // The entry is removed before the kill, so a failing kill is logged and not retried.
            pendingMouseKills.RemoveAt(i);
            if (key < 0)
            {
                if (m.Bots.KillBot(key)) Plugin.Log.LogInfo("Creature : [Possession] la souris (bot " + key + ") est a terre");
                continue;
            }
            PlayerAvatar p = Net.AvatarOf(key);
            if (!p || p.isDisabled) continue;
            try
            {
                // Le joueur local meurt directement ; les autres recoivent un coup fatal.
                if (p == PlayerAvatar.instance) p.PlayerDeath(-1);
                else if (p.playerHealth) p.playerHealth.HurtOther(9999, Vector3.zero, false, -1, false);
                Plugin.Log.LogInfo("Creature : [Possession] la souris " + p.playerName + " est a terre");
            }
            catch (Exception e) { Plugin.Log.LogWarning("Creature : [Possession] mise a terre impossible : " + e.Message); }
        }
        // With no possession, any bot grab in progress is stopped.
        if (PossKey == 0) { BotGrabStop(m); return; }
        Doll d = Find(PossKey);
        // Checks run in order and the first failure picks the reason; BotGrabTick runs only after
        // the basic validity check.
        if (!PossEnabled || m.CreatureActor <= 0 || d == null || !d.Pgo || d.Pgo.dead)
        { PossEnd(m, 3); return; }
        BotGrabTick(m, d, now);
        if (!m.Monster || !m.Monster.enemy || !m.Monster.enemy.EnemyParent || !m.Monster.enemy.EnemyParent.Spawned) { PossEnd(m, 4); return; }
        if (d.Locked) { PossEnd(m, 2); return; }
        if (!d.Armed) { PossEnd(m, 1); return; }
        if (d.Soulless) { PossEnd(m, 6); return; }
        Gore.G g = Gore.Peek(d.Key);
        if (d.Captured || d.St == St.Caged || d.St == St.Dying || IsHollow(d.St)
            || d.BurnUntil > now || (g != null && (g.Missing & 3) == 3))
        { PossEnd(m, 3); return; }
        if (ExtractionZone.Inside(Center(d), .1f)) { PossEnd(m, 5); return; }
        if (now >= possNextLaugh)
        {
            // A laugh sound plays every 8 to 15 s while the possession lasts.
            possNextLaugh = now + UnityEngine.Random.Range(8f, 15f);
            Telsarix.HostSnd(9, Center(d), d.Key);
        }
        if (!m.Host.InFocusHeld) { possFocusFree = true; return; } // lachee : une nouvelle concentration y mettra fin
        // Grabbed or blessed, possFocusFree is reset, so the focus must be released again before a
        // new hold ends the possession.
        if (d.St == St.Grabbed || d.St == St.Holy) { possFocusFree = false; return; } // tenue ou benie : la reprise ne compte pas
        if (possFocusFree) { PossEnd(m, 0); return; }
    }
}
}
