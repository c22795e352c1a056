using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;

namespace NorteRix
{
    /// <summary>
    /// Poupées de décor de l'entrée : une poupée assise par spot reçu (OnSpots, un tirage par niveau), purement
    /// locale et visuelle, avec une posture et un regard tirés au hasard.
    ///
    /// À la fuite (OnFlee), chacune part après 0,45 s plus un petit échelonnement, à 3 à 3,6 m/s, le long d'un chemin
    /// NavMesh jusqu'à la sortie puis 7 m au-delà ; elle pousse les portes fermées sur son passage et disparaît en
    /// fondu au bout du chemin. Si la créature n'est plus active ou que le niveau change, tout est retiré d'un coup.
    /// </summary>
    internal static class IntroDolls
    {
        // Échelle des poupées de décor
        private const float H = 0.4f;

        private sealed class Fake
        {
            public DollVisual Vis;
            public Vector3 Pos;          // position dans le monde
            public float Yaw;            // degrés, autour de y
            public float Phase;          // phase de foulée
            public float Go;             // instant de départ (Time.time)
            public float Speed;          // m/s
            public float Seed;           // déphase le souffle / le regard
            public float LegL, LegR, Spread, Lean, Tilt, Arm, LookAmp;
            public int I;                // index du prochain point du chemin à atteindre
            public bool Running;
            public bool Done;
            public PhysGrabHinge Door;
            public PhysGrabHinge Keep;   // porte passée que l'on pousse encore un moment
            public float PushT;
            public float KeepT;
            public float Gone = -1f;     // instant d'arrivée (Time.time)
            public readonly List<Vector3> Path = new List<Vector3>();
            public float PushSign = 1f;
            public readonly HashSet<PhysGrabHinge> Passed = new HashSet<PhysGrabHinge>();
        }

        private static readonly List<Fake> fakes = new List<Fake>();
        private static readonly List<PhysGrabHinge> doors = new List<PhysGrabHinge>();
        private static readonly Dictionary<PhysGrabHinge, Renderer[]> doorRends = new Dictionary<PhysGrabHinge, Renderer[]>();
        private static string level;
        private static Vector3 pyre;    // foyer transmis avec les spots

        internal static float FleeAt = -1f;

        internal static bool Any => fakes.Count > 0;

        /// <summary>La poupée encore immobile la plus proche de <see cref="from"/></summary>
        internal static bool NearestWaiting(Vector3 from, out Vector3 pos)
        {
            pos = Vector3.zero;
            float best = float.MaxValue;
            foreach (Fake f in fakes)
            {
                // A doll with a path counts as leaving even before its start time.
                if (f.Done || f.Path.Count > 0) continue;   // déjà en fuite
                float d = Vector3.Distance(f.Pos, from);
                if (d < best) { best = d; pos = f.Pos; }
            }
            // Returns false with pos at zero when no doll is waiting.
            return best < float.MaxValue;
        }

        /// <summary>Retire tout d'un coup, sans fondu : les poupées et les portes repérées.</summary>
        internal static void Clear()
        {
            foreach (Fake f in fakes) f.Vis?.Destroy();
            fakes.Clear();
            level = null;
            doors.Clear();
            doorRends.Clear();
        }

        internal static void OnSpots(string lvl, Vector3[] spots, Vector3 pyreC)
        {
            if (lvl != CreatureManager.CurrentLevelId()) return;
            // Checking level here means a second message for the same level is ignored.
            if (spots == null || level == lvl) return;      // un tirage par niveau : ré-entrer ne re-tire pas
            // Clear resets level to null, so level has to be assigned after it.
            Clear();                                        // fin d'une entrée précédente
            level = lvl;
            pyre = pyreC;
            for (int n = 0; n < spots.Length; n++)
            {
                Fake f = new Fake { Pos = spots[n], Seed = n * 1.37f };
                f.Vis = DollVisual.Build(-7000 - n, 0, H);
                if (f.Vis == null || !f.Vis.Root) continue;
                f.Yaw = UnityEngine.Random.Range(0f, 360f);
                f.LegL = UnityEngine.Random.Range(-90f, -66f);
                // LegR stays within 14° of LegL and is clamped. For example, -88 - 12 = -100
                // becomes -92.
                f.LegR = Mathf.Clamp(f.LegL + UnityEngine.Random.Range(-14f, 14f), -92f, -62f);
                f.Spread = UnityEngine.Random.Range(4f, 24f);
                f.Lean = UnityEngine.Random.Range(-4f, 20f);
                f.Tilt = UnityEngine.Random.Range(-20f, 20f);
                f.Arm = UnityEngine.Random.Range(0f, 1f);
                f.LookAmp = UnityEngine.Random.Range(12f, 34f);
                f.Vis.Root.transform.SetPositionAndRotation(f.Pos, Quaternion.Euler(0f, f.Yaw, 0f));
                f.Vis.Root.transform.localScale = Vector3.one * H;
                fakes.Add(f);
            }
            Plugin.Log.LogInfo($"Creature : [Intro] {fakes.Count} poupees de decor posees");
        }

        // ---------- fuite vers la porte ----------

        // Repère les portes à moins de 40 m du centre, puis donne à chaque poupée son départ, sa vitesse et un
        // chemin jusqu'à la sortie prolongé de 7 m au-delà (ligne droite quand le NavMesh ne trouve rien)
        internal static void OnFlee(string lvl, Vector3 center, Vector3 exit)
        {
            if (lvl != CreatureManager.CurrentLevelId() || fakes.Count == 0) return;
            float now = Time.time;
            int n = 0;
            FleeAt = now;
            Vector3 away = exit - center;
            away.y = 0f;
            // If the exit is within 0.1 m of the center horizontally, world forward is used as the
            // away direction.
            away = away.sqrMagnitude > 0.01f ? away.normalized : Vector3.forward;
            Vector3 beyond = exit + away * 7f;
            doors.Clear();
            doorRends.Clear();
            foreach (PhysGrabHinge h in UnityEngine.Object.FindObjectsByType<PhysGrabHinge>(FindObjectsSortMode.None))
            {
                // Only doors present at flee time, within 40 m, are tracked. Their active
                // renderers are cached now and reused by DoorBounds.
                if (!h || Vector3.Distance(h.transform.position, center) >= 40f) continue;
                doors.Add(h);
                doorRends[h] = h.GetComponentsInChildren<Renderer>(false);
            }
            // beyond is snapped to the NavMesh only if a point lies within 3 m. Otherwise the raw
            // point is kept.
            if (NavMesh.SamplePosition(beyond, out NavMeshHit hit, 3f, -1)) beyond = hit.position;
            foreach (Fake f in fakes)
            {
                // The stagger is n times a fresh draw, not a running sum, so starts aren't
                // strictly in list order. The doll at n=1 can leave at up to 0.73 s, and the doll
                // at n=2 as early as 0.69 s.
                f.Go = now + 0.45f + n * UnityEngine.Random.Range(0.12f, 0.28f);
                f.Speed = UnityEngine.Random.Range(3f, 3.6f);
                f.Path.Clear();
                f.I = 0;
                // When there is no complete NavMesh path, the doll runs in a straight line to the
                // exit.
                if (PathLen(f.Pos, exit, f.Path) < 0f) { f.Path.Clear(); f.Path.Add(exit); }
                List<Vector3> tail = new List<Vector3>();
                // The tail starts from the last point already in the path. If no tail path is
                // found, the doll goes straight to beyond.
                if (PathLen(f.Path[f.Path.Count - 1], beyond, tail) >= 0f) f.Path.AddRange(tail);
                else f.Path.Add(beyond);
                n++;
            }
        }

        // Projette le départ sur le NavMesh (2 m) puis CalculatePath sur toutes les zones ; les coins du chemin
        // après le départ sont ajoutés à into (null : on veut la longueur seule). -1 si pas de chemin complet
        internal static float PathLen(Vector3 a, Vector3 b, List<Vector3> into)
        {
            if (!NavMesh.SamplePosition(a, out NavMeshHit h0, 2.0f, -1)) return -1f;
            NavMeshPath p = new NavMeshPath();
            if (!NavMesh.CalculatePath(h0.position, b, -1, p) || p.status != NavMeshPathStatus.PathComplete) return -1f;
            float L = 0f;
            Vector3[] cs = p.corners;
            // Corner 0 is the snapped start, so it is neither added nor counted. Corners (0,0,0),
            // (3,0,0), (3,0,4) give L = 7 and add two points.
            for (int i = 1; i < cs.Length; i++) { L += Vector3.Distance(cs[i - 1], cs[i]); into?.Add(cs[i]); }
            return L;
        }

        // Centroïde des poupées encore visibles, pour que la caméra garde le groupe dans le cadre
        internal static bool Centroid(out Vector3 c)
        {
            c = Vector3.zero;
            int n = 0;
            foreach (Fake f in fakes) { if (f.Done) continue; c += f.Pos; n++; }
            if (n > 0) c /= n;
            return n > 0;
        }

        internal static void Update(CreatureManager m, float dt)
        {
            if (fakes.Count == 0) return;
            // Clear also resets level, so the next OnSpots for this level draws a fresh set.
            if (!m.Active || level != CreatureManager.CurrentLevelId()) { Clear(); return; }
            float now = Time.time;
            // The loop runs in reverse because entries are removed inside it.
            for (int k = fakes.Count - 1; k >= 0; k--)
            {
                Fake f = fakes[k];
                if (f.Vis == null || !f.Vis.Root) { fakes.RemoveAt(k); continue; }
                DollVisual.Pose p = new DollVisual.Pose();
                // Seed (n·1.37) offsets each doll's idle timing so they don't breathe or look
                // around in sync.
                float t = now + f.Seed;
                bool moveLeg = false, pushing = false;
                float pushAk = 0f;

                // le long du chemin (I = prochain point) : arrêt contre une porte fermée le temps de la pousser,
                // sinon avance de Speed·dt de point en point en se tournant vers le suivant
                if (f.Path.Count > 0 && now >= f.Go && !f.Done)
                {
                    // Once past the last point, the doll keeps its current facing.
                    Vector3 toP = f.I < f.Path.Count ? f.Path[f.I] - f.Pos : Quaternion.Euler(0f, f.Yaw, 0f) * Vector3.forward;
                    toP.y = 0f;
                    Vector3 run = toP.sqrMagnitude > 1e-4f ? toP.normalized : Quaternion.Euler(0f, f.Yaw, 0f) * Vector3.forward;
                    pushing = DoorAhead(f, run, dt);
                    pushAk = pushing ? 0f : f.Speed * dt;   // il s'immobilise contre la porte le temps de la pousser

                    // The step budget can cover several corners in one frame, so a long frame
                    // doesn't stall the doll on a corner. For example, 3.3 m/s at dt 0.05 gives
                    // 0.165 m.
                    while (pushAk > 0f && f.I < f.Path.Count)
                    {
                        Vector3 toN = f.Path[f.I] - f.Pos;
                        float dist = toN.magnitude;
                        if (dist <= pushAk) { f.Pos = f.Path[f.I]; f.I++; pushAk -= dist; continue; }
                        f.Pos += toN / dist * pushAk;
                        pushAk = 0f;
                        Vector3 fwd = toN; fwd.y = 0f;
                        // The doll turns at most 720° per second.
                        if (fwd.sqrMagnitude > 1e-4f) f.Yaw = Mathf.MoveTowardsAngle(f.Yaw, Quaternion.LookRotation(fwd).eulerAngles.y, 720f * dt);
                    }
                    moveLeg = true;
                    // Gone marks the start of the 0.35 s fade.
                    if (f.I >= f.Path.Count) { f.Done = true; f.Gone = now; }   // arrivée au bout du chemin, disparaît en fondu
                }

                // posture : bras levés dans les 0,45 s avant le départ, puis poussée, course, et sinon assise
                if (f.Path.Count > 0 && now < f.Go && now > f.Go - 0.45f) { p.ArmLX = -150f; p.ArmRX = -150f; p.ArmLZ = 35f; p.ArmRZ = -35f; p.HeadPitch = -25f; p.Bob = 0.03f; }
                else if (pushing) { float wave = Mathf.Sin(f.PushT * 14f); p.ArmLX = -95f + wave * 8f; p.ArmRX = -88f - wave * 8f; p.ArmLZ = 10f; p.ArmRZ = -10f; p.Lean = f.PushSign > 0f ? 24f + wave * 4f : -12f + wave * 3f; p.HeadPitch = -6f; p.Bob = 0.01f * Mathf.Abs(wave); p.LegLX = f.PushSign > 0f ? -22f : 14f; p.LegRX = f.PushSign > 0f ? 16f : -10f; }
                else if (moveLeg) { float amp = 52f; f.Phase += f.Speed / 0.36f * 2.6f * dt; float gait = Mathf.Sin(f.Phase); p.LegLX = gait * amp; p.LegRX = -gait * amp; p.Bob = Mathf.Abs(Mathf.Cos(f.Phase)) * 0.05f; p.Lean = 16f; p.HeadRoll = gait * 7f; p.ArmLX = -150f + Mathf.Sin(f.Phase * 2f) * 25f; p.ArmRX = -150f + Mathf.Sin(f.Phase * 2f + 1.6f) * 25f; p.ArmLZ = 20f; p.ArmRZ = -20f; }
                else
                {
                    // This branch is also used by dolls fading out at the end of their path, and
                    // by dolls whose start is more than 0.45 s away.
                    p.Sit = 1f;
                    p.LegLX = f.LegL; p.LegRX = f.LegR; p.LegLZ = f.Spread; p.LegRZ = -f.Spread;
                    p.Lean = f.Lean + Mathf.Sin(t * 0.9f) * 2f;
                    p.HeadYaw = Mathf.Sin(t * 0.7f) * f.LookAmp;
                    p.HeadRoll = f.Tilt + Mathf.Sin(t * 0.45f) * 6f;
                    // H is used here as a factor: Lean 20 gives 8 + 8 = 16°.
                    p.HeadPitch = 8f + f.Lean * H;
                    // Arm draws split 40% / 35% / 25% across the three poses.
                    if (f.Arm < 0.4f) { p.ArmLX = 6f; p.ArmRX = 6f; p.ArmLZ = 12f; p.ArmRZ = -12f; }
                    else if (f.Arm < 0.75f) { p.ArmLX = -55f; p.ArmRX = -50f; p.ArmLZ = 8f; p.ArmRZ = -8f; }
                    else { p.ArmLX = 35f; p.ArmRX = -45f; p.ArmLZ = 22f; p.ArmRZ = -8f; }
                    p.ArmLZ += Mathf.Sin(t * 1.3f) * 3f;
                    p.ArmRZ -= Mathf.Sin(t * 1.1f) * 3f;
                    p.Breath = 0.015f * Mathf.Sin(t * 2f);
                }
                f.Vis.Apply(p, dt);

                float alpha = 1f;
                if (f.Done)
                {
                    // Scale is multiplied by alpha, so the doll shrinks to nothing over 0.35 s and
                    // is then destroyed.
                    alpha = 1f - Mathf.Clamp01((now - f.Gone) / 0.35f);
                    if (alpha <= 0f) { f.Vis.Destroy(); fakes.RemoveAt(k); continue; }
                }
                Transform tr = f.Vis.Root.transform;
                tr.SetPositionAndRotation(f.Pos, Quaternion.Euler(0f, f.Yaw, 0f));
                tr.localScale = Vector3.one * H * alpha;
            }
        }

        // Boîte englobante d'une porte : réunion des bounds de ses renderers actifs mémorisés, hors particules
        private static bool DoorBounds(PhysGrabHinge h, out Bounds b)
        {
            b = default;
            bool any = false;
            if (doorRends.TryGetValue(h, out Renderer[] rends))
                foreach (Renderer rd in rends)
                {
                    // Particle renderers are skipped so that effect bounds don't inflate the door
                    // box.
                    if (!rd || !rd.enabled || rd is ParticleSystemRenderer) continue;
                    if (!any) { b = rd.bounds; any = true; }
                    else b.Encapsulate(rd.bounds);
                }
            return any;
        }

        // Pousse la porte (hôte ou solo seulement) : un changement de vitesse kick puis une accélération
        // continue accel, au centre de masse
        private static void Shove(PhysGrabHinge h, Vector3 dir, float accel, float kick)
        {
            // On other clients, no force is applied to doors from here.
            if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
            Rigidbody rb = h && h.physGrabObject ? h.physGrabObject.rb : null;
            // Forces have no effect on a kinematic body.
            if (!rb || rb.isKinematic) return;
            Vector3 at = rb.worldCenterOfMass;
            // Both modes ignore mass, so heavy and light doors get the same velocity change.
            if (kick > 0f) rb.AddForceAtPosition(dir * kick, at, ForceMode.VelocityChange);
            rb.AddForceAtPosition(dir * accel, at, ForceMode.Acceleration);
        }

        // Cherche une porte fermée juste devant la poupée et la pousse. Retourne true tant qu'elle est encore
        // contre la porte (la poupée s'immobilise) ; une porte passée est encore poussée un court moment
        private static bool DoorAhead(Fake f, Vector3 run, float dt)
        {
            Vector3 chest = f.Pos + Vector3.up * 0.25f;
            // A door already passed keeps getting pushed for KeepT seconds, even while no new door
            // is ahead.
            if (f.Keep && f.KeepT > 0f) { f.KeepT -= dt; Shove(f.Keep, run * f.PushSign, 9f, 0f); }
            if (!f.Door)
            {
                foreach (PhysGrabHinge h in doors)                      // la porte sur mon trajet
                {
                    if (!h || h.broken || h.dead || f.Passed.Contains(h)) continue;
                    // This is a cheap prefilter: the hinge must be within 3 m (9 is the squared
                    // distance).
                    if ((h.transform.position - f.Pos).sqrMagnitude > 9f) continue;
                    if (!DoorBounds(h, out Bounds box)) continue;
                    Vector3 d = box.ClosestPoint(chest) - chest;       // point le plus proche de sa poitrine
                    // chest sits 0.25 m above the feet, and a vertical gap over 0.6 m means the
                    // door is on another level.
                    if (Mathf.Abs(d.y) > 0.6f) continue;
                    d.y = 0f;
                    float flat = d.magnitude;
                    if (flat > 0.45f) continue;
                    // The direction test is skipped when the doll is practically touching the door
                    // (under 5 cm). A dot below 0.25 means the door is more than about 75° off the
                    // running direction.
                    if (flat > 0.05f && Vector3.Dot(d / flat, run) < 0.25f) continue; // derrière lui
                    // An open door never stops the doll and isn't added to Passed, so it can be
                    // nudged on every frame while within 0.3 m.
                    if (!h.closed) { if (flat < 0.3f) Shove(h, run, 7f, 0f); continue; } // déjà ouverte, petite poussée au passage
                    // The first door in list order that matches is taken.
                    f.Door = h; f.PushT = 0f; f.PushSign = 1f; break;
                }
                if (!f.Door) return false;                              // pas de porte
            }
            PhysGrabHinge door = f.Door;
            if (!door || door.broken || door.dead) { f.Door = null; return false; }
            f.PushT += dt;
            // This switches to pulling only once, because PushSign never goes back to +1 while the
            // same door is held.
            if (f.PushT > 0.6f && door.closed && f.PushSign > 0f) f.PushSign = -1f;   // toujours fermée après 0,6 s : tire au lieu de pousser
            // The velocity kick fires only on the first push frame and on the first frame after
            // switching to pull. At dt = 1/60 the first frame gives PushT ≈ 0.017, which is within
            // 1.5·dt = 0.025.
            bool tugging = f.PushT <= dt * 1.5f || (f.PushSign < 0f && f.PushT < 0.6f + dt * 1.5f);
            Shove(door, run * f.PushSign, 14f, tugging ? 1.2f : 0f);
            // passée dès qu'elle est ouverte (après 0,2 s) ou abandonnée au bout de 1,6 s ; encore poussée 0,8 s
            if (!door.closed && f.PushT > 0.2f || f.PushT > 1.6f)
            {
                // The condition above reads as (opened and past 0.2 s) or past 1.6 s, because &&
                // binds before ||. Passed stops this doll from targeting the door again, even if
                // the door swings shut.
                f.Passed.Add(door);
                f.Keep = door;
                f.KeepT = 0.8f;
                f.Door = null;
                return false;
            }
            return true;
        }

        internal static string DebugLine()
        {
            int fleeing = 0, waiting = 0;
            foreach (Fake f in fakes) { if (f.Path.Count > 0) fleeing++; else waiting++; }
            return $"{fakes.Count} poupee(s) de decor ({waiting} attendent, {fleeing} en fuite)";
        }
    }
}
