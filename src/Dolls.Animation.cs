using System.Collections.Generic;
using UnityEngine;

namespace NorteRix;

internal static partial class Dolls
{
    internal static void LateUpdate(CreatureManager m)
    {
        // While inactive or disabled, the dolls are cleared once and nothing else runs.
        if (!m.Active || !Enabled) { if (List.Count > 0) ClearAll(); return; }

        float dt = Time.deltaTime;
        // Scan runs once a second. The timer resets to 1 s whenever it runs out.
        scanT -= dt; if (scanT <= 0) { scanT = 1.0f; Scan(m); }

        Pyre.Update(m, dt);
        Telsarix.LateUpdate(m, dt);

        var cam = Camera.main;
        Vector3 camPos = cam ? cam.transform.position : Vector3.zero;

        foreach (var d in List)
        {
            if (d.Vis == null || !d.Vis.Root) continue;
            // Hidden dolls skip the velocity tracking too, so HasLast keeps their last centre.
            if (!d.Pgo || d.Ashed || d.Locked) { d.Vis.Root.SetActive(false); continue; }

            // A possessed doll's eyes flicker between 0.75 and 1.0, with the Perlin row taken from
            // its key so that no two dolls flicker alike. A doll that is not possessed gets 0.
            d.Vis.SetEvilEyes(d.Possessed ? 0.75f + 0.25f * Mathf.PerlinNoise(Time.time * 3f, d.Key * 0.3f) : 0f);
            // A possessed doll is hidden only from the local player who is possessing it.
            d.Vis.SetLocalHidden(d.Possessed && m.IsLocalCreature && Telsarix.LocalPossKey == d.Key);
            UpdateBurnFx(d);

            Vector3 c = Center(d);
            UpdateDrownFx(d, c, dt);

            if (d.HasLast && dt > 0)
            {
                Vector3 v = (c - d.LastCenter) / dt;
                // Any jump that implies 30 m/s or more is treated as a teleport and left out of
                // the velocity. Otherwise the smoothing is exponential, so it behaves the same at
                // any frame rate. At 60 fps the blend is 1 - e^(-0.167) ≈ 0.15.
                if (v.magnitude < 30f) d.Vel = Vector3.Lerp(d.Vel, v, 1f - Mathf.Exp(-dt * 10f));
            }
            d.LastCenter = c;
            d.HasLast = true;

            // Dolls more than 45 units from the camera are hidden. Squared distances skip the
            // root: 45² = 2025. With no camera, every doll is shown.
            bool show = !cam || (c - camPos).sqrMagnitude < 45f * 45f;
            if (d.Vis.Root.activeSelf != show) d.Vis.Root.SetActive(show);
            if (!show)
            {
                // Offscreen and static — freeze the soul where it stands rather than burn a frame
                if (IsHollow(d.St) && !d.Drained) { d.Drained = true; d.SoulT0 = -1f; d.Vis.SetSoul(1f, 0f, 0f); }
                // PrevSt is kept current while the doll is hidden. AnimateHollow and AnimateRot
                // read it later to tell a change seen on screen from one that happened out of
                // sight.
                d.PrevSt = d.St;
                continue;
            }

            Animate(m, d, c, dt, camPos);
            Gore.Visual(m, d, c, d.St == 4 || d.St == 8 || d.St == 10, dt);
        }

        Fluff.Update(dt);
        DollSoul.Update(dt);
        UpdateAuras(m, dt);
        UpdateSense(m, dt);
    }

    // ---------- the doll animator ----------

    private static void Animate(CreatureManager m, Doll d, Vector3 c, float dt, Vector3 eye)
    {
        var V = d.Vis;
        float H = V.H;
        Vector3 flat = new Vector3(d.Vel.x, 0f, d.Vel.z);
        float speed = flat.magnitude;

        // Rot is checked first, then hollow and pyre. Each of these manages its own PrevSt, so the
        // live path below sets it only for live states.
        if (d.St == 11) { AnimateRot(d, c, dt); return; }

        if (IsHollow(d.St) || d.St == 9) { AnimateHollow(d, c, dt); return; }

        d.PrevSt = d.St;
        bool holdover = d.St == 4 || d.St == 10; // Sloth and Vanity take the body as it is

        // Where the floor is under it, taken from under the body. With no floor
        // in reach, or moving fast, it counts as falling.
        RaycastHit gh = default;
        bool hitGround = !holdover && Physics.Raycast(c, Vector3.down, out gh,
            d.R + 0.4f, LayerMask.GetMask("Default"), QueryTriggerInteraction.Ignore);
        // The doll counts as falling with no floor within R + 0.4 below its centre, or at over 6
        // m/s. Sloth and Vanity never fall.
        bool fall = !holdover && (!hitGround || d.Vel.magnitude > 6f);

        // Facing follows where it is led, not where it looks
        if (speed > 0.25f && !holdover)
            d.Yaw = Mathf.MoveTowardsAngle(d.Yaw, Mathf.Atan2(flat.x, flat.z) * Mathf.Rad2Deg, 420f * dt);

        Vector3 tgt; Quaternion rot;
        if (d.St == 10)
        {
            // Water holds it. It doesn't thrash — the limbs float up on their own
            // schedule and the body goes limp — and the harder it has been played
            // with, the stiller it has gone.
            float bad = d.DrownPct / 100f;
            // fb damps the motion from 1 at 0% drowned down to 0.3 at 100%.
            float fb = 1f - 0.7f * bad;
            // The low 6 bits of the key offset the clock by 0 to 63 × 0.37 = 23.31 s, so dolls
            // don't move in step.
            float fp = Time.time + (d.Key & 63) * 0.37f;
            rot = Quaternion.Euler(Mathf.Sin(fp * 19f) * 9f * fb,
                d.Yaw + Mathf.Sin(fp * 7f) * 25f * fb,
                Mathf.Sin(fp * 23f + 1f) * 9f * fb);
            // With no water within SenseDrift, the surface is taken at the body's own height.
            float surf = Pyre.NearestWater(c, SenseDrift, out var surfP)
                ? surfP.y
                : c.y;
            // The body hangs 0.5·H below the surface at 0% drowned and 0.88·H below it at 100%,
            // plus a tremor of at most 0.012·fb.
            tgt = new Vector3(c.x, surf - H * (0.5f + 0.38f * bad), c.z)
                  + new Vector3(Mathf.Sin(fp * 31f), Mathf.Sin(fp * 27f) * 0.6f, Mathf.Cos(fp * 29f)) * (0.012f * fb);
        }
        else if (holdover)
        {
            // Sloth and Vanity have no limbs to plant and no poses to strike; the
            // body drifts the way nature takes it — carried along and sinking,
            // or found tilted on the floor. The pose rides under as it was.
            float tipX = Mathf.Clamp(d.Vel.z * 7f, -35f, 35f);
            float tipZ = Mathf.Clamp(-d.Vel.x * 7f, -35f, 35f);
            rot = Quaternion.Euler(tipX, d.Yaw, tipZ);
            // The pose hangs H below a point 0.4·R above the centre, so the tilt swings it like a
            // pendulum.
            tgt = c + Vector3.up * (d.R * 0.4f) - rot * Vector3.up * H;
        }
        else if (fall)
        {
            rot = d.Pgo.transform.rotation;
            // A falling doll takes the physics body's rotation and centres the figure about 0.45·H
            // below it.
            tgt = c - rot * Vector3.up * (H * 0.45f);
        }
        else
        {
            // On a shelf there is no lower floor to be found, so the feet are set
            // on the top of it instead.
            float gy = hitGround ? gh.point.y : c.y - d.R;
            tgt = new Vector3(c.x, gy, c.z);
            rot = Quaternion.Euler(0f, d.Yaw, 0f);

            // One that has crawled tips and drags up against what it crawled under,
            // so a body found squeezed in there is lying on its chest rather than
            // balanced on the crown of its head.
            if (Gore.Enabled && Gore.Crawling(d.Key) && d.St != 3 && d.St != 5 && d.St != 6)
            {
                // Forward is taken before the 80° tilt, so the drag runs along the floor and not
                // into it.
                Vector3 blFwd = rot * Vector3.forward;
                rot *= Quaternion.Euler(80f, 0f, 0f);
                tgt += Vector3.up * (H * 0.09f) - blFwd * (H * 0.36f);
            }
        }

        var T = V.Root.transform;
        // A target more than 2 units away (2² = 4) is a jump, so the body snaps to it. Nearer
        // targets are eased with k = 1 - e^(-16·dt), which is ≈ 0.23 at 60 fps.
        if ((T.position - tgt).sqrMagnitude > 4f) T.SetPositionAndRotation(tgt, rot);
        else
        {
            float k = 1f - Mathf.Exp(-dt * 16f);
            T.SetPositionAndRotation(Vector3.Lerp(T.position, tgt, k),
                Quaternion.Slerp(T.rotation, rot, k));
        }

        float phase = Time.time + (d.Key & 63) * 0.37f;
        var p = new DollVisual.Pose();
        int sSt = d.St;
        // Falling overrides every state pose below.
        if (fall) sSt = -1;

        float stride = d.Size == 0 ? 2.6f : 1.9f;

        switch (sSt)
        {
            case -1: // FALLING
                p.ArmLZ = 110f + Mathf.Sin(phase * 14f) * 15f; p.ArmRZ = -p.ArmLZ;
                p.LegLZ = 30f; p.LegRZ = -30f;
                p.LegLX = Mathf.Sin(phase * 11f) * 30f; p.LegRX = -p.LegLX;
                p.HeadPitch = -15f; break;
            case 10: // VANITY — it cannot right itself, and it knows
                float vb = d.DrownPct / 100f;
                float fb = 1f - 0.7f * vb;
                // The deeper it has drowned, the slower its limbs move, down to 0.55 of normal
                // speed at 100%.
                float fp = phase * Mathf.Lerp(1f, 0.55f, vb);
                p.ArmLZ = 25f + Mathf.Sin(fp * 23f) * 35f * fb;
                p.ArmRZ = -(25f + Mathf.Sin(fp * 21f + 1.1f) * 35f * fb);
                p.ArmLX = -165f + Mathf.Sin(fp * 17f) * 30f * fb;
                p.ArmRX = -165f + Mathf.Sin(fp * 19f + 2f) * 30f * fb;
                p.LegLX = Mathf.Sin(fp * 25f) * 60f * fb;
                p.LegRX = Mathf.Sin(fp * 25f + 2.6f) * 60f * fb;
                p.LegLZ = 10f + Mathf.Sin(fp * 11f) * 15f * fb; p.LegRZ = -p.LegLZ;
                p.Twist = Mathf.Sin(fp * 9f) * 35f * fb;
                p.HeadRoll = Mathf.Sin(fp * 31f) * 25f * fb;
                p.HeadPitch = -35f + Mathf.Sin(fp * 13f) * 15f * fb;
                p.Lean = -10f;
                p.Breath = 0.06f * Mathf.Abs(Mathf.Sin(fp * 14f)) * fb;
                // the last of the air
                if (vb > 0.5f && Mathf.PerlinNoise((d.Key & 255) * 0.1f, Time.time * 3f) > 0.7f)
                { p.ArmLZ += 45f; p.ArmRZ -= 45f; p.HeadPitch -= 30f; p.LegLX -= 45f; p.LegRX += 30f; }
                break;
            case 4: // SLOTH — kicking the legs like a child in bed
                p.LegLX = Mathf.Sin(phase * 13f) * 45f;
                p.LegRX = Mathf.Sin(phase * 13f + 2.4f) * 45f;
                p.ArmLZ = 50f + Mathf.Sin(phase * 15f) * 40f;
                p.ArmRZ = -(50f + Mathf.Sin(phase * 15f + 1.7f) * 40f);
                p.ArmLX = Mathf.Sin(phase * 9f) * 30f; p.ArmRX = Mathf.Sin(phase * 9f + 1.3f) * 30f;
                p.Twist = Mathf.Sin(phase * 6f) * 22f; p.HeadRoll = Mathf.Sin(phase * 7f) * 14f;
                p.HeadPitch = 10f;
                break;
            case 3: // ENVY — sitting, watching, the way everyone else gets to
            case 5: // RAGE  — knees apart, between songs
            case 6: // WRATH — cross-legged, hands folded, waiting
                bool envy = sSt == 3;
                p.Sit = 1f; p.LegLX = -84f; p.LegRX = -84f;
                p.LegLZ = 10f; p.LegRZ = -10f;
                p.Lean = envy ? 22f + Mathf.Sin(phase * 10f) * 5f : 8f;
                p.HeadPitch = envy ? 18f + Mathf.Sin(phase * 10f) * 6f : 26f;
                p.HeadRoll = envy ? 0f : 24f;
                p.ArmLX = envy ? 12f : 5f; p.ArmRX = p.ArmLX;
                p.ArmLZ = 12f; p.ArmRZ = -12f;
                p.Breath = envy ? 0.06f * Mathf.Abs(Mathf.Sin(phase * 10f)) : 0.02f * Mathf.Sin(phase * 1.6f);
                break;
            default:
                if (speed > 0.15f)
                {
                    // The gait phase advances by distance over leg height, so the step rate
                    // follows speed. Small dolls (Size 0) take faster strides.
                    d.Phase += (speed / (H * 0.9f)) * stride * dt;
                    // State 2 always runs, whatever its speed.
                    bool run = speed > 1.6f || d.St == 2;
                    float sw = run ? 52f : 30f;
                    float sA = Mathf.Sin(d.Phase);
                    p.LegLX = sA * sw; p.LegRX = -sA * sw;
                    p.Bob = Mathf.Abs(Mathf.Cos(d.Phase)) * (run ? 0.05f : 0.025f);
                    p.Lean = run ? 16f : 5f;
                    p.HeadRoll = Mathf.Sin(d.Phase) * 7f;
                    if (run)
                    {
                        p.ArmLX = -150f + Mathf.Sin(d.Phase * 2f) * 25f;
                        p.ArmRX = -150f + Mathf.Sin(d.Phase * 2f + 1.6f) * 25f;
                        p.ArmLZ = 20f; p.ArmRZ = -20f;
                    }
                    else
                    {
                        p.ArmLX = -sA * sw * 0.8f; p.ArmRX = sA * sw * 0.8f;
                        p.ArmLZ = 8f; p.ArmRZ = -8f;
                    }
                }
                else
                {
                    // Standing: an idle sway and a slow look around
                    p.HeadYaw = Mathf.Sin(phase * 0.7f) * 28f;
                    p.HeadRoll = Mathf.Sin(phase * 0.45f) * 8f;
                    p.ArmLZ = 10f + Mathf.Sin(phase * 1.3f) * 4f;
                    p.ArmRZ = -10f - Mathf.Sin(phase * 1.1f) * 4f;
                    p.Breath = 0.015f * Mathf.Sin(phase * 2.0f);
                }
                break;
        }

        // The mind, gore and possession layers are applied in this order, each on top of the one
        // before. The burn override below comes after all of them.
        MindPose(m, d, ref p, sSt, speed, phase, dt);
        GorePose(d, ref p, sSt, speed, phase, fall);
        TelsarixPose(d, ref p, sSt, phase);

        // In the water the pose is eased in slowly and the burn pose is skipped.
        if (d.St == 10) { V.Apply(p, dt * 2.2f); return; }

        // A burning doll raises its arms — all but a Sloth doll or one that is falling.
        if (d.BurnNet && d.St != 4 && sSt != -1)
        {
            p.ArmLX = -160f + Mathf.Sin(phase * 17f) * 35f;
            p.ArmRX = -160f + Mathf.Sin(phase * 17f + 2.1f) * 35f;
            p.ArmLZ = 35f + Mathf.Sin(phase * 13f) * 25f;
            p.ArmRZ = -(35f + Mathf.Sin(phase * 13f + 1.3f) * 25f);
            p.HeadRoll = Mathf.Sin(phase * 9f) * 22f;
            p.HeadPitch = -20f;
        }

        V.Apply(p, dt);
    }

    /// <summary>
    /// A burnt doll lying in its ashes, and one that is finished burning and waiting
    /// to be swept up.
    /// </summary>
    private static void AnimateHollow(Doll d, Vector3 c, float dt)
    {
        var V = d.Vis;
        float H = V.H;
        float now = Time.time;

        // A doll that was caught already hollow presents as a finished soul; one that
        // was drained under your eyes is allowed the ceremony.
        if (!d.Drained && d.SoulT0 < 0f)
        {
            // The ceremony only plays on a change from a live state. A PrevSt of -1 or an earlier
            // hollow or pyre state skips straight to the finished soul.
            if (d.PrevSt >= 0 && !IsHollow(d.PrevSt) && d.PrevSt != 9)
            {
                d.SoulT0 = now;
                DollSoul.Begin(d.Key, d.Size, H, V.Root.transform);
                // A soul drained in the water splashes up out of it.
                if (Pyre.NearestWater(c, 1.3f, out var wp)) { HolyFire.Splash(wp, c, 0.42f); HolyFire.LastBubbles(wp, c); }
            }
            else { d.Drained = true; V.SetSoul(1f, 0f, d.Soot); }
        }
        d.PrevSt = d.St;

        // With no ceremony running, soulT is 99. That sends every "soulT < 3.4" test below to the
        // finished pose.
        float soulT = d.SoulT0 >= 0f ? now - d.SoulT0 : 99f;
        // The ceremony lasts 3.4 s. After that the soul is fixed and Drained keeps it from
        // starting again.
        if (d.SoulT0 >= 0f && soulT >= 3.4f) { d.SoulT0 = -1f; d.Drained = true; V.SetSoul(1f, 0f, d.Soot); }
        if (d.SoulT0 >= 0f) V.SetSoul(DollSoul.Drain(soulT), DollSoul.EyeGlow(soulT), d.Soot);

        // ------ LYING PURE IN THE FIRE ------

        float burnT = -1f;
        if (d.St == 9)
        {
            // The pyre clock starts on the first frame seen on the pyre. The flare, approval and
            // flame happen only once.
            if (d.PyreLocalT0 < 0f)
            {
                d.PyreLocalT0 = now;
                HolyFire.Whoosh(V.Root.transform.TransformPoint(new Vector3(0f, 0.45f, 0f)), 1f + d.Size * 0.4f);
                Pyre.Flare(c, 6.5f);
                Pyre.Approve(c);
                if (d.Fire != null) d.Fire.Stop();
                d.Fire = HolyFire.Ignite(V.Root.transform, new Vector3(0f, 0.35f, 0f),
                    Vector3.zero, 0.1f + 0.25f * H, 0.45f + 1.1f * H, 8, 1f, true, 0.7f);
            }
            burnT = now - d.PyreLocalT0;
            V.SetSoul(1f, 0f, Mathf.Max(d.Soot, DollSoul.Smooth(0.2f, 2.6f, burnT)));
            // The ash comes at 4.1 s, which is also when the sink below reaches full depth.
            if (burnT >= 4.1f && !d.Ashed)
            {
                d.Ashed = true;
                Vector3 wp = V.Root.transform.TransformPoint(new Vector3(0f, 0.45f, 0f));
                // The ash pile sits on the floor under the body: its x and z come from the chest,
                // its height from c.y - R.
                Vector3 bp = new Vector3(wp.x, c.y - d.R, wp.z);
                Pyre.AshPile(bp, d.Size / 2f);
                Gore.OnBurnt(d, bp);
                HolyFire.SmokeOut(wp, 1.2f);
                for (int i = 0; i < 18; i++)
                    HolyFire.Spark(wp + Random.insideUnitSphere * 0.12f,
                        Random.insideUnitSphere * 0.9f + Vector3.up * 1.2f,
                        Random.Range(0.6f, 1.3f), Random.Range(0.010f, 0.020f), new Color(1f, 0.55f, 0.15f));
                if (d.Fire != null)
                {
                    // The flame stays behind on the ash pile, weakened, and goes out there
                    // while the body is hidden.
                    d.Fire.Anchor = null; d.Fire.Anchored = false; d.Fire.Pos = bp;
                    d.Fire.Power = 0.35f; d.Fire.Stop(); d.Fire = null;
                }
                // Ashed is set, so later frames hide the doll in LateUpdate before any animation
                // runs.
                V.Root.SetActive(false);
                return;
            }
        }

        // ------ BODY ------

        bool blown = d.St == 8;
        // A blown doll is carried along and never checks for a floor.
        RaycastHit gh = default;
        bool onGround = !blown && Physics.Raycast(c, Vector3.down, out gh,
            d.R + 0.4f, LayerMask.GetMask("Default"), QueryTriggerInteraction.Ignore);
        bool tumbling = !blown && (!onGround || d.Vel.magnitude > 6f);

        Quaternion rot = Quaternion.Euler(0f, d.Yaw, 0f);
        float phase = now + (d.Key & 63) * 0.37f;

        Vector3 tgt;
        Quaternion goalRot;
        DollVisual.Pose pose;

        if (blown)
        {
            // Carried along, tipped by its own motion.
            float tipX = Mathf.Clamp(d.Vel.z * 9f, -40f, 40f);
            float tipZ = Mathf.Clamp(-d.Vel.x * 9f, -40f, 40f);
            goalRot = Quaternion.Euler(tipX, d.Yaw, tipZ);
            tgt = c + Vector3.up * (d.R * 0.4f) - goalRot * Vector3.up * H;
            pose = soulT < 3.4f ? DollSoul.Body(d.Key, soulT, phase, true) : DollSoul.Hang(d.Key);
        }
        else if (tumbling && soulT > 1.55f)
        {
            goalRot = d.Pgo.transform.rotation;
            tgt = c - goalRot * Vector3.up * (H * 0.45f);
            pose = DollSoul.Tumble(d.Key);
        }
        else
        {
            float gy = onGround ? gh.point.y : c.y - d.R;
            float k = DollSoul.Collapse(soulT);
            Vector3 flatPos = new Vector3(c.x, gy + DollSoul.Lift(soulT) * H, c.z);
            // Bit 3 of the key picks which side the body rolls to as it lies down.
            float roll = (d.Key >> 3 & 1) == 0 ? 7f : -7f;
            Quaternion flatRot = rot * Quaternion.Euler(-86f, 0f, roll);
            Vector3 flatTgt = new Vector3(c.x, gy + 0.16f * H, c.z) + rot * Vector3.forward * (0.2f * H);
            goalRot = Quaternion.Slerp(rot, flatRot, k);
            tgt = Vector3.Lerp(flatPos, flatTgt, k) + Vector3.up * (DollSoul.Bounce(soulT) * H);
            pose = soulT < 3.4f ? DollSoul.Body(d.Key, soulT, phase, false) : DollSoul.Lying(d.Key);
        }

        var T = V.Root.transform;
        if ((T.position - tgt).sqrMagnitude > 4f) T.SetPositionAndRotation(tgt, goalRot);
        else
        {
            // The body follows faster during the ceremony (24) than after it (16).
            float k = 1f - Mathf.Exp(-dt * (soulT < 3.4f ? 24f : 16f));
            T.SetPositionAndRotation(Vector3.Lerp(T.position, tgt, k),
                Quaternion.Slerp(T.rotation, goalRot, k));
        }

        if (burnT >= 0f)
        {
            // Curling up and sinking into the flame
            var grab = new DollVisual.Pose { ArmLX = -95f, ArmRX = -100f, ArmLZ = 14f, ArmRZ = -12f,
                LegLX = -80f, LegRX = -72f, LegLZ = 6f, LegRZ = -6f, HeadPitch = 38f, HeadRoll = 18f, Lean = 22f };
            pose = DollSoul.Lerp(pose, grab, DollSoul.Smooth(0.6f, 2.4f, burnT));
            // Scale runs from H down to 0.4·H between 1.6 s and 4.1 s. The body is lowered by up
            // to 0.072·H at the same time.
            float sink = 1f - 0.6f * DollSoul.Smooth(1.6f, 4.1f, burnT);
            V.Root.transform.localScale = Vector3.one * H * sink;
            V.Root.transform.position -= Vector3.up * (H * 0.12f * (1f - sink));
        }

        V.Apply(pose, soulT < 3.4f ? dt * 2.2f : dt);
    }

    /// <summary>A rotting doll: it writhes, goes slack and shrinks while smoking, then
    /// crumbles into a burst of fluff and smoke.</summary>
    private static void AnimateRot(Doll d, Vector3 c, float dt)
    {
        var V = d.Vis;
        float H = V.H;
        float now = Time.time;
        // If PrevSt is already 11, the rot began while this timer was unset, for example while the
        // doll was hidden. It then joins the rot 2.5 s in instead of replaying the start.
        if (d.RotLocalT0 < 0f) d.RotLocalT0 = d.PrevSt == 11 ? now - 2.5f : now;
        d.PrevSt = d.St;
        float age = now - d.RotLocalT0;
        var tf = V.Root.transform;
        Vector3 chest = tf.position + Vector3.up * (H * 0.35f);
        // Drained marks here only that the first burst of smoke has been sent.
        if (!d.Drained)
        {
            d.Drained = true;
            for (int i = 0; i < 22; i++)
                HolyFire.Puff(chest + Random.insideUnitSphere * 0.08f, Random.insideUnitSphere * 0.9f + Vector3.up * 1.1f,
                    Random.Range(0.6f, 1.1f), Random.Range(0.04f, 0.08f), new Color(0.05f, 0.04f, 0.07f, 0.85f));
        }
        // At 4.85 s the doll crumbles once into fluff and smoke and stays hidden. The sag has
        // already reached full at 4.6 s.
        if (age >= 4.85f)
        {
            if (!d.Ashed) { d.Ashed = true; Fluff.Burst(chest, new Color(0.3f, 0.29f, 0.24f)); HolyFire.SmokeOut(chest, 0.6f); }
            V.Root.SetActive(false);
            return;
        }
        float gy = Physics.Raycast(c, Vector3.down, out var gh, d.R + 0.4f,
            LayerMask.GetMask("Default"), QueryTriggerInteraction.Ignore) ? gh.point.y : c.y - d.R;
        Quaternion rot = Quaternion.Euler(0f, d.Yaw, 0f);
        float thrash = DollSoul.Smooth(0.55f, 1.25f, age);
        float sag = DollSoul.Smooth(1.1f, 4.6f, age);
        float roll = (d.Key >> 3 & 1) == 0 ? 9f : -9f;
        Quaternion goalRot = rot * Quaternion.Euler(-86f, 0f, roll);
        Vector3 tgt = new Vector3(c.x, gy + 0.08f * H * (1f - thrash), c.z);
        Vector3 flatTgt = new Vector3(c.x, gy + 0.16f * H, c.z) + rot * Vector3.forward * (0.2f * H);
        Quaternion cGoal = Quaternion.Slerp(rot, goalRot, thrash);
        Vector3 cTgt = Vector3.Lerp(tgt, flatTgt, thrash) - Vector3.up * (0.1f * H * sag);
        if ((tf.position - cTgt).sqrMagnitude > 4f) tf.SetPositionAndRotation(cTgt, cGoal);
        else
        {
            float k = 1f - Mathf.Exp(-dt * 20f);
            tf.SetPositionAndRotation(Vector3.Lerp(tf.position, cTgt, k), Quaternion.Slerp(tf.rotation, cGoal, k));
        }
        float phase = now * 1f + (d.Key & 63) * 0.37f;
        float tremor = 1f - DollSoul.Smooth(0.2f, 0.9f, age);
        var writhe = new DollVisual.Pose
        {
            ArmLZ = 85f + Mathf.Sin(phase * 31f) * 30f * tremor,
            ArmRZ = -(85f + Mathf.Sin(phase * 29f + 1f) * 30f * tremor),
            ArmLX = -40f + Mathf.Sin(phase * 23f) * 40f * tremor,
            ArmRX = -40f + Mathf.Sin(phase * 27f) * 40f * tremor,
            LegLX = Mathf.Sin(phase * 33f) * 35f * tremor,
            LegRX = -Mathf.Sin(phase * 33f) * 35f * tremor,
            HeadPitch = -50f + Mathf.Sin(phase * 37f) * 12f * tremor,
            HeadRoll = Mathf.Sin(phase * 19f) * 25f * tremor,
            Twist = Mathf.Sin(phase * 13f) * 20f * tremor,
            Lean = -18f
        };
        var slackened = new DollVisual.Pose
        {
            ArmLX = -95f, ArmRX = -100f, ArmLZ = 14f, ArmRZ = -12f,
            LegLX = -80f, LegRX = -72f, LegLZ = 6f, LegRZ = -6f,
            HeadPitch = 38f, HeadRoll = 18f, Lean = 22f
        };
        var p = DollSoul.Lerp(writhe, DollSoul.Lying(d.Key), thrash);
        p = DollSoul.Lerp(p, slackened, sag * 0.7f);
        if (sag > 0.1f && Mathf.PerlinNoise((d.Key & 255) * 0.13f, now * 2.5f) > 0.78f) { p.ArmLZ += 25f; p.LegRX += 20f; }
        V.Apply(p, dt * 2f);
        V.SetSoul(DollSoul.Smooth(0.15f, 1.4f, age), 0f, 0.85f * sag);
        // The doll shrinks to 55% of H at full sag.
        V.Root.transform.localScale = Vector3.one * H * (1f - 0.45f * sag);
        // On average this makes about 7 puffs a second, but never more than one a frame.
        if (sag > 0.05f && Random.value < dt * 7f)
            HolyFire.Puff(chest + Random.insideUnitSphere * 0.10f * H, Vector3.up * Random.Range(0.1f, 0.25f),
                Random.Range(0.9f, 1.5f), Random.Range(0.03f, 0.06f), new Color(0.24f, 0.26f, 0.17f, 0.5f));
    }

    /// <summary>
    /// Lights a flame on the body when it starts burning and puts it out, leaving soot
    /// and smoke, when it stops. A doll on the pyre keeps its own flame.
    /// </summary>
    private static void UpdateBurnFx(Doll d)
    {
        if (d.St == 9) return;
        // This acts only on a change. The flame is lit or put out once per change.
        if (d.BurnNet == d.BurnShown) return;
        d.BurnShown = d.BurnNet;
        var V = d.Vis;
        float H = V.H;
        Vector3 mid = V.Root.transform.position + Vector3.up * H * 0.5f;
        if (d.BurnNet)
        {
            if (d.Fire != null) d.Fire.Stop();
            d.Fire = HolyFire.Ignite(V.Root.transform, new Vector3(0f, 0.4f, 0f),
                Vector3.zero, 0.06f + 0.18f * H, 0.3f + 0.8f * H, 6, 0.9f, true, 0.55f);
            d.Fire.Smoke = 1.3f;
            HolyFire.Whoosh(mid, 0.8f + d.Size * 0.3f);
            return;
        }
        if (d.Fire != null) { d.Fire.Stop(); d.Fire = null; }
        HolyFire.SmokeOut(mid, 1f);
        // Soot is raised to at least 0.45 and never lowered here.
        d.Soot = Mathf.Max(d.Soot, 0.45f);
        V.SetSoul(0f, 0f, d.Soot);
    }

    /// <summary>
    /// Bubbles, rings and churn on the water above a drowning body — fewer and calmer
    /// the further it has drowned.
    /// </summary>
    private static void UpdateDrownFx(Doll d, Vector3 c, float dt)
    {
        if (d.St != 10 || !Pyre.NearestWater(c, SenseDrift, out var wp)) return;
        float bad = d.DrownPct / 100f;
        float fb = 1f - 0.7f * bad;
        Vector3 hang = new Vector3(c.x, wp.y, c.z);

        // Bubbles leaving a body held under, more the harder it is fighting. One stream
        // coming up as though out of a mouth, a few wisping off on its own.
        d.FxAcc += dt * (34f * fb + 6f);
        while (d.FxAcc >= 1f)
        {
            d.FxAcc -= 1f;
            var spot = Random.insideUnitCircle * 0.14f;
            if (Random.value < 0.6f)
                HolyFire.Drop(hang + new Vector3(spot.x, 0.02f, spot.y),
                    new Vector3(spot.x * 8f + Random.Range(-0.6f, 0.6f), Random.Range(0.8f, 2.6f) * fb + 0.5f,
                        spot.y * 8f + Random.Range(-0.6f, 0.6f)),
                    Random.Range(0.35f, 0.6f), Random.Range(0.010f, 0.024f), new Color(0.75f, 0.90f, 1f, 0.85f));
            else
                HolyFire.Bubble(hang + new Vector3(spot.x * 1.6f, 0.005f, spot.y * 1.6f), Random.Range(0.008f, 0.022f));
        }
        if (Time.time >= d.RingAt)
        {
            // Rings come every 0.25 to 0.45 s, stretched by 1/fb. The 0.35 floor caps this at
            // about 1.29 s.
            d.RingAt = Time.time + Random.Range(0.25f, 0.45f) / Mathf.Max(0.35f, fb);
            HolyFire.Rings(wp, hang, 0.378f, 1);
        }
        Pyre.Churn(wp, 1f - 0.35f * bad);
    }

    /// <summary>
    /// Whether the doll held by the local player is drowning, and how far. The overlay
    /// reads this rather than re-finding the body itself.
    /// </summary>
    internal static bool LocalDrown(out float k, out bool slipping)
    {
        k = 0f; slipping = false;
        PlayerAvatar a = PlayerAvatar.instance;
        if (!Enabled || !a || !a.physGrabber || !a.physGrabber.grabbed) return false;
        PhysGrabObject held = a.physGrabber.grabbedPhysGrabObject;
        Doll d = held ? List.Find(x => x.Pgo == held) : null;
        if (d == null || d.Soulless || IsHollow(d.St) || d.St == 9 || d.St == 11) return false;
        // A doll out of the water with no drowning left reports nothing.
        if (d.St != 10 && d.DrownPct <= 0) return false;
        // The shown level eases toward the true one at 0.7 per second of unscaled time, so pausing
        // or slow time does not stall it.
        d.DrownShown = Mathf.MoveTowards(d.DrownShown, d.DrownPct / 100f, Time.unscaledDeltaTime * 0.7f);
        k = d.DrownShown;

        // One that is no longer held under is slipping back.
        slipping = d.St != 10;
        return true;
    }

    /// <summary>Whether this object is one of our bodies — used to let a doll be grabbable.</summary>
    internal static bool IsDoll(PhysGrabObject pgo) => pgo && List.Exists(d => d.Pgo == pgo);

    /// <summary>Whether this object is a doll that is still alive — not soulless, hollow,
    /// on the pyre or rotting.</summary>
    internal static bool IsAliveDoll(PhysGrabObject pgo)
    {
        if (!Enabled || !pgo) return false;
        var d = List.Find(x => x.Pgo == pgo);
        // The states left out here are the same ones LocalDrown leaves out.
        return d != null && !d.Soulless && !IsHollow(d.St) && d.St != 9 && !(d.St == 11);
    }
}
