using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using Photon.Pun;
using PhotonHashtable = ExitGames.Client.Photon.Hashtable;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Object = UnityEngine.Object;

namespace NorteRix;

internal static partial class ExorcistTruck
{
    private static void Cabinet(Transform t)
    {
        Material wood = ChapelArt.DarkWood, wain = ChapelArt.Wainscot, gold = ChapelArt.Gold, beam = ChapelArt.Beam;
        const float top = ExTop;
        const float outer = 0.86f;
        const float hole = ExHole;

        Box(t, new Vector3(0f, 0.05f, ExCz), new Vector3(outer + 0.06f, 0.1f, outer + 0.06f), beam); // stone plinth
        Box(t, new Vector3(0f, 0.105f, ExCz), new Vector3(outer + 0.03f, 0.02f, outer + 0.03f), gold);

        // Case: panelled fascia (clear of the lid underside).
        float fh = top - 0.16f, fhc = 0.11f + fh * 0.5f;
        // fhc centres each panel so it spans from 0.11 up to top - 0.05, below the lid band.
        ChapelArt.Tile(Box(t, new Vector3(0f, fhc, 0.86f), new Vector3(outer, fh, 0.04f), wain).GetComponent<Renderer>(), 0.8f, 0.9f);
        ChapelArt.Tile(Box(t, new Vector3(0f, fhc, 0.04f), new Vector3(outer, fh, 0.04f), wain).GetComponent<Renderer>(), 0.8f, 0.9f);
        for (int s = -1; s <= 1; s += 2)
        {
            ChapelArt.Tile(Box(t, new Vector3(s * 0.41f, fhc, ExCz), new Vector3(0.04f, fh, outer - 0.08f), wain).GetComponent<Renderer>(), 0.8f, 0.9f);
            Box(t, new Vector3(s * 0.42f, fhc, 0.87f), new Vector3(0.06f, fh, 0.06f), wood);
            Box(t, new Vector3(s * 0.42f, fhc, 0.03f), new Vector3(0.06f, fh, 0.06f), wood);
        }
        Box(t, new Vector3(0f, top - 0.07f, ExCz), new Vector3(outer + 0.02f, 0.05f, outer + 0.02f), wood);
        Box(t, new Vector3(0f, top - 0.097f, ExCz), new Vector3(outer + 0.025f, 0.008f, outer + 0.025f), gold);

        // Deck plate around the opening.
        float dw = 0.22f, deckY = top - 0.022f;
        // Front and back strips span the full width; the side strips fill the 0.48 between them (z
        // 0.21 to 0.69).
        Box(t, new Vector3(0, deckY, 0.69f + dw * 0.5f), new Vector3(outer + 0.06f, 0.044f, dw), wood);
        Box(t, new Vector3(0, deckY, 0.21f - dw * 0.5f), new Vector3(outer + 0.06f, 0.044f, dw), wood);
        Box(t, new Vector3(hole + dw * 0.5f, deckY, ExCz), new Vector3(dw, 0.044f, 0.48f), wood);
        Box(t, new Vector3(-hole - dw * 0.5f, deckY, ExCz), new Vector3(dw, 0.044f, 0.48f), wood);

        // Blackened socket to the void; the lid may only cover the case itself.
        Material black = Std(new Color(0.015f, 0.012f, 0.012f), 0.1f);
        // Socket walls run from 0.15 up to top - 0.05, on a floor at 0.14.
        float ph = top - 0.2f, pc = 0.15f + ph * 0.5f;
        Box(t, new Vector3(0.25f, pc, ExCz), new Vector3(0.02f, ph, 0.48f), black);
        Box(t, new Vector3(-0.25f, pc, ExCz), new Vector3(0.02f, ph, 0.48f), black);
        Box(t, new Vector3(0, pc, 0.7f), new Vector3(0.48f, ph, 0.02f), black);
        Box(t, new Vector3(0, pc, 0.2f), new Vector3(0.48f, ph, 0.02f), black);
        Box(t, new Vector3(0, 0.14f, ExCz), new Vector3(0.48f, 0.02f, 0.48f), black);

        // Lid: two hinged halves.
        for (int side = 0; side < 2; side++)
        {
            float sx = side == 0 ? 1f : -1f;
            Transform door = Node(t, new Vector3(sx * hole, top - 0.03f, ExCz));
            // Each half is centred halfway from its hinge to the middle and 4 mm narrower than
            // hole, leaving 2 mm at the hinge and 4 mm where the halves meet.
            Box(door, new Vector3(-sx * hole * 0.5f, 0f, 0f), new Vector3(hole - 0.004f, 0.014f, 0.47f), wood);
            Box(door, new Vector3(-sx * hole * 0.5f, 0.008f, 0f), new Vector3(0.012f, 0.004f, ExH), gold);
            exDoors[side] = door;
        }

        // Front fascia: a gilt frame, a brass plaque with two engraved lines, and a cross below.
        float fz = 0.876f + 0.006f;
        Box(t, new Vector3(0f, fhc + 0.27f, fz), new Vector3(0.6f, 0.014f, 0.01f), gold);
        Box(t, new Vector3(0f, fhc - 0.27f, fz), new Vector3(0.6f, 0.014f, 0.01f), gold);
        Box(t, new Vector3(0.3f, fhc, fz), new Vector3(0.014f, 0.554f, 0.01f), gold);
        Box(t, new Vector3(-0.3f, fhc, fz), new Vector3(0.014f, 0.554f, 0.01f), gold);
        Box(t, new Vector3(0f, fhc + 0.12f, fz + 0.004f), new Vector3(0.26f, 0.08f, 0.008f), brass);
        Box(t, new Vector3(0f, fhc + 0.12f, fz + 0.009f), new Vector3(0.2f, 0.012f, 0.002f), black);
        Box(t, new Vector3(0f, fhc + 0.1f, fz + 0.009f), new Vector3(0.14f, 0.008f, 0.002f), black);
        Box(t, new Vector3(0f, fhc - 0.08f, fz + 0.006f), new Vector3(0.03f, 0.16f, 0.01f), gold);
        Box(t, new Vector3(0f, fhc - 0.05f, fz + 0.006f), new Vector3(0.1f, 0.028f, 0.01f), gold);
    }

    // Domed seal: a clear dome on brass rings over the void, with a faint light inside.
    private static void Dome(Transform t)
    {
        Transform lidN = Node(t, new Vector3(0f, ExTop, ExCz));
        const float rad = ExDomeR;
        const float dh = 0.6f;
        var p = new List<Vector2>
        {
            new(dh + 0.06f, 0.002f), new(dh + 0.055f, rad * 0.22f), new(dh + 0.04f, rad * 0.48f),
            new(dh + 0.015f, rad * 0.7f), new(dh - 0.03f, rad * 0.86f), new(dh - 0.09f, rad * 0.96f),
            new(dh - 0.16f, rad), new(0.01f, rad),
        };
        var bell = new GameObject("CreatureCloche");
        bell.transform.SetParent(lidN, false);
        bell.AddComponent<MeshFilter>().sharedMesh = Lathe(p, 40);
        var mr = bell.AddComponent<MeshRenderer>();
        mr.sharedMaterial = exGlass;
        mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;          // dim clear seal: don't paint the box black
        Ring(lidN, 0.012f, rad + 0.018f, 0.024f, brass);                             // yoke
        Ring(lidN, 0.03f, rad + 0.006f, 0.012f, ChapelArt.Gold);                     // keeper ring seated around the dome's foot
        Box(lidN, new Vector3(0f, dh + 0.075f, 0f), Vector3.one * 0.045f, brass, default, PrimitiveType.Sphere);    // knob
        Box(lidN, new Vector3(0f, dh + 0.105f, 0f), Vector3.one * 0.025f, brass, default, PrimitiveType.Sphere);
        var lamp = new GameObject("CreatureVitrineLueur").AddComponent<Light>();     // faint glow, no shadows
        lamp.transform.SetParent(lidN, false);
        lamp.transform.localPosition = new Vector3(0f, dh - 0.05f, 0.12f);
        lamp.type = LightType.Point; lamp.color = new Color(0.85f, 0.9f, 1f);
        lamp.intensity = 0.9f; lamp.range = 1.1f; lamp.shadows = LightShadows.None;
    }

    private static void Pedestal(Transform t)
    {
        Material wood = ChapelArt.DarkWood;
        Transform ped = Node(t, new Vector3(-0.66f, 0f, 0.53f));
        Box(ped, new Vector3(0, 0.025f, 0), new Vector3(0.26f, 0.05f, 0.24f), ChapelArt.Beam);
        Box(ped, new Vector3(0, 0.53f, 0), new Vector3(0.085f, 0.96f, 0.085f), wood);  // post
        Box(ped, new Vector3(0, 0.06f, 0), new Vector3(0.14f, 0.03f, 0.14f), brass);   // stop collar
        Box(ped, new Vector3(0, 0.98f, 0), new Vector3(0.14f, 0.05f, 0.12f), brass);   // shelf bracket
        Transform lid = Node(ped, new Vector3(0, 1.03f, 0), new Vector3(28, 0, 0));    // console tilted toward the viewer
        Box(lid, new Vector3(0, 0, 0), new Vector3(0.24f, 0.05f, 0.2f), wood);         // console
        Box(lid, new Vector3(0, 0.026f, 0), new Vector3(0.21f, 0.004f, 0.17f), Std(new Color(0.85f, 0.65f, 0.1f), 0.4f));  // gilt face plate
        for (int i = -3; i <= 3; i++)  // seven dark slats across the face
            Box(lid, new Vector3(i * 0.028f, 0.0285f, 0), new Vector3(0.008f, 0.002f, 0.17f), Std(new Color(0.03f, 0.03f, 0.03f), 0.3f), new Vector3(0, 35, 0));
        Box(lid, new Vector3(0, 0.035f, 0), new Vector3(0.1f, 0.016f, 0.1f), brass, default, PrimitiveType.Cylinder);  // button housing
        Box(lid, new Vector3(0, 0.045f, 0), new Vector3(0.082f, 0.006f, 0.082f), Std(new Color(0.05f, 0.05f, 0.05f), 0.4f), default, PrimitiveType.Cylinder); // dark bezel
        exBtn = Node(lid, new Vector3(0, 0.05f, 0));  // the press point: the cap travels in the lid's own frame
        Material redLamp = Std(new Color(0.75f, 0.03f, 0.03f), 0.75f);
        redLamp.EnableKeyword("_EMISSION");
        redLamp.SetColor("_EmissionColor", new Color(ExDomeR, 0.01f, 0.01f));
        exBtnCap = Node(exBtn, Vector3.zero);
        Box(exBtnCap, new Vector3(0, 0.014f, 0), new Vector3(0.066f, 0.014f, 0.066f), redLamp, default, PrimitiveType.Cylinder);    // button body
        Box(exBtnCap, new Vector3(0, 0.03f, 0), new Vector3(0.066f, 0.022f, 0.066f), redLamp, default, PrimitiveType.Sphere);       // domed cap
    }

    // The pinned pose: arms raised high, legs slightly spread, head tipped up.
    private static DollVisual.Pose PinnedPose() => new()
    {
        ArmLZ = 115f, ArmRZ = -115f, LegLZ = 22f, LegRZ = -22f, HeadPitch = 10f,
    };

    private static void NewDoll()
    {
        // Seed from 1 to 999998; the int Random.Range excludes its upper bound.
        exDoll = DollVisual.Build(UnityEngine.Random.Range(1, 999999), 1, ExH);
        // Node anchored on the platform in front of the board.
        var dn = exDoll.Root.transform;
        dn.SetParent(exPlat, false);
        dn.localPosition = new Vector3(0f, 0.035f, DollZ);
        dn.localRotation = Quaternion.identity;
        // Cancels the platform's world scale so the doll ends up ExH in world units; with a
        // platform world scale of 2 the local scale is halved. The Max keeps a zero scale from
        // dividing by zero.
        dn.localScale = Vector3.one * ExH / Mathf.Max(1e-4f, exPlat.lossyScale.x);
        exDoll.Apply(PinnedPose(), 100f);                    // snap straight into the pinned pose
        exTorn = 0; exMask = 0;
        exSoulSaid = false; exJerk = -9f;                    // fresh doll: no thrash, no squeaks
        exSqueakAt = -1f;
        exCount++;
    }

    // One pin per limb: a brass strap on the board along the limb's direction, and a
    // sliding rail that reaches out from the board to the limb.
    private static void BuildPins()
    {
        // A missing or destroyed Iron material falls back to a plain grey.
        Material steel = ChapelArt.Iron ? ChapelArt.Iron : Std(new Color(0.20f, 0.20f, 0.22f), 0.6f);
        for (int i = 0; i < 4; i++)
        {
            Transform lim = exDoll.Limb(i);
            Vector3 anchor = lim
                ? exPlat.InverseTransformPoint(lim.TransformPoint(new Vector3(0f, -0.1872f, 0f)))   // the limb's end, in platform space
                : new Vector3(i % 2 == 0 ? 0.12f : BoardZ, i < 2 ? 0.30f : 0.05f, DollZ);
            Vector3 jl = exPlat.InverseTransformPoint(exDoll.JointWorld(i));
            Vector3 d = anchor - jl;
            d.z = 0f;                                        // direction in the board plane
            // A limb end right over its joint gives no direction; +x keeps the rail from getting a
            // zero direction.
            d = d.sqrMagnitude > 1e-6f ? d.normalized : Vector3.right;
            exSlideDir[i] = d;
            exSlide0[i] = new Vector3(anchor.x, anchor.y, BoardFront);  // rail base set on the board face
            float ang = Mathf.Atan2(d.y, d.x) * Mathf.Rad2Deg;  // board plane (x,y)
            // The strap's long x axis is turned by ang to lie along the limb direction.
            Box(exPlat, exSlide0[i] + d * 0.045f + Vector3.forward * 0.003f,    // strap on the board
                new Vector3(0.12f, 0.014f, 0.006f), brass, new Vector3(0, 0, ang));
            Box(exPlat, exSlide0[i] + d * 0.105f + Vector3.forward * 0.005f,
                new Vector3(0.012f, 0.026f, 0.01f), brass, new Vector3(0, 0, ang));
            Transform sl = Node(exPlat, exSlide0[i]);
            exSlide[i] = sl;
            // Assumes the limb end lies in front of the board face; otherwise sLen comes out short
            // or negative.
            float sLen = anchor.z - BoardFront + 0.032f;   // from the board face to past the limb
            Box(sl, new Vector3(0, 0, 0.006f), new Vector3(0.03f, 0.03f, 0.012f), brass, new Vector3(0, 0, ang));  // hub bushing
            // Unity's cylinder is 2 units tall, so a y scale of sLen × 0.5 gives a rail sLen long;
            // the 90° x-turn lays it along z and the sLen × 0.5 offset starts it at the board
            // face.
            Box(sl, new Vector3(0, 0, sLen * 0.5f), new Vector3(0.007f, sLen * 0.5f, 0.007f), steel, new Vector3(90f, 0f, 0f), PrimitiveType.Cylinder); // rail
            Box(sl, new Vector3(0, 0, sLen), new Vector3(0.022f, 0.004f, 0.022f), steel, new Vector3(90f, 0f, 0f), PrimitiveType.Cylinder);    // end cap
        }
        BleedPins();
    }

    // Blood drops on the rails, rebuilt whenever the doll itself is: first scene and after the swap.
    private static void BleedPins()
    {
        for (int i = 0; i < 4; i++)
            if (exSlide[i])
            {
                Transform lim = exDoll.Limb(i);
                // Same limb-end offset as in BuildPins, so the drop sits at the rail tip; 0.06
                // stands in when the limb is missing.
                float padZ = lim ? exPlat.InverseTransformPoint(lim.TransformPoint(new Vector3(0f, -0.1872f, 0f))).z - BoardFront : 0.06f;  // distance from the board face to the limb
                GameObject r = Box(exSlide[i], new Vector3(0f, 0f, padZ + 0.012f), new Vector3(0.02f, 0.02f, 0.008f), exBlood, default, PrimitiveType.Sphere);
                GameObject r2 = Box(exSlide[i], new Vector3(0.002f, -0.016f, padZ + 0.008f), new Vector3(0.007f, 0.022f, 0.006f), exBlood, default, PrimitiveType.Sphere);
                // Tracked so the swap can destroy them before the new doll's drops are added.
                exJunk.Add(r);
                exJunk.Add(r2);
            }
    }

    // ---- Animation: the struggle, and the show itself. ----

    private static void ExhibitAnimate()
    {
        if (!exT || exDoll == null || !exPlat)
            return;
        float now = Time.time, dt = Time.deltaTime;
        ExInput(now);
        // ct is -1 while idle and is read only while busy.
        float ct = ExBusy ? now - exPress : -1f;

        // Pinned and in the box: slow breath, struggles against the pins now and then.
        DollVisual.Pose pose = PinnedPose();
        // pose is rebuilt from PinnedPose every frame, so the += offsets below never build up
        // across frames.
        if (!ExBusy)
        {
            if (now >= exNextStruggle)
            {
                exStruggleEnd = now + UnityEngine.Random.Range(0.9f, 1.7f);
                // Each torn pin shortens the rest between struggles by 12%: with three torn the
                // gap is 0.64 × 3.5–8.5 s.
                exNextStruggle = exStruggleEnd + UnityEngine.Random.Range(3.5f, 8.5f) * (1f - 0.12f * exTorn);
                if (UnityEngine.Random.value < 0.5f && ExWatched())
                    DollSfx.Play(0, exDoll.Root.transform, exDoll.Root.transform.position);
            }
            // Zero while more than 1.2 s of the struggle remains (sin π), peaking 0.6 s before its
            // end and back to zero at the end.
            float amp = now < exStruggleEnd
                ? Mathf.Sin(Mathf.Clamp01((exStruggleEnd - now) / 1.2f) * Mathf.PI)
                : 0f;
            float strk = now - exJerk;   // time since the last tear: a short thrash that fades out
            // Ramps to full over 0.08 s, holds, then eases to zero between 1.2 s and 2.6 s, so the
            // cutoff at 2.6 s lands on zero without a jump. exJerk = -9 on a fresh doll keeps strk
            // well past 2.6.
            float jamp = strk < 2.6f ? Mathf.Clamp01(strk / 0.08f) * (1f - Mathf.SmoothStep(0f, 1f, (strk - 1.2f) / 1.4f)) : 0f;
            float gripN = Mathf.Clamp01(exTorn / 3f);   // the more pins torn, the harder the breath and trembling
            // jamp * 1.6 lets amp exceed 1, so a thrash after a tear swings harder than any
            // ordinary struggle.
            if (jamp > 0f) amp = Mathf.Max(amp, jamp * 1.6f);
            // exSqueakAt at or below zero means no squeak is pending.
            if (exSqueakAt > 0f && now >= exSqueakAt)
            {
                DollSfx.Play(UnityEngine.Random.value < 0.35f ? 2 : 0, exDoll.Root.transform, exDoll.Root.transform.position);
                exSqueakAt = strk < 1.6f ? now + UnityEngine.Random.Range(0.45f, 0.9f) : -1f;   // squeaks repeat shortly after a tear, then stop
            }
            pose.Breath = 0.03f * Mathf.Sin(now * 2.1f) * (1f + gripN * 1.5f);
            pose.Bob += 0.004f * gripN * Mathf.Sin(now * 41f);            // trembling against the pins
            pose.HeadPitch = 14f * (1f - amp) - 12f * amp + 3f * Mathf.Sin(now * 0.6f);
            pose.HeadYaw = 7f * Mathf.Sin(now * 0.45f) + 34f * amp * Mathf.Sin(now * 9f);
            pose.HeadRoll = 6f * Mathf.Sin(now * 0.33f) + 26f * amp * Mathf.Sin(now * 13f);
            pose.Twist = 15f * amp * Mathf.Sin(now * 17f);                                // twisting at the pinned wrists
            pose.Lean = 7f * amp * Mathf.Sin(now * 11f);
            pose.Bob = 0.03f * amp * Mathf.Sin(now * 23f);
            float g = 5f * amp;                                           // tugging outward at the pins
            pose.ArmLZ += g * Mathf.Sin(now * 19f);
            pose.ArmRZ += g * Mathf.Sin(now * 21f + 1f);
            pose.LegLZ += g * Mathf.Sin(now * 15f + 2f);
            pose.LegRZ += g * Mathf.Sin(now * 16f + 3f);
            pose.ArmLX = g * 2f * Mathf.Sin(now * 14f);
            pose.ArmRX = g * 2f * Mathf.Sin(now * 12f + 2f);
            if (jamp > 0f)   // thrashing after a tear: these add ON TOP of the strokes above
            {
                pose.HeadPitch -= 18f * jamp; pose.Twist += 10f * jamp * Mathf.Sin(now * 29f);
                pose.Lean += -6f * jamp + 5f * jamp * Mathf.Sin(now * 19f);
                pose.ArmLZ += 9f * jamp * Mathf.Sin(now * 33f); pose.ArmRZ += 9f * jamp * Mathf.Sin(now * 31f + 1f);
                pose.LegLZ += 8f * jamp * Mathf.Sin(now * 27f + 2f); pose.LegRZ += 8f * jamp * Mathf.Sin(now * 25f + 3f);
            }
            exDoll.Apply(pose, dt);
        }
        // Show running.
        else
        {
            ExCycle(now, ct, pose, dt);
        }

        // Torn pins: each rail slides back along its limb direction with a small overshoot.
        for (int i = 0; i < 4; i++)
            if (exSlide[i])
            {
                float bk = 0f;
                // Bit i of exMask is set once pin i is torn.
                if ((exMask & (1 << i)) != 0)
                {
                    float u = Mathf.Clamp01((now - exTearT[i]) / 0.14f);
                    // Eased pull-out over 0.14 s: cur is 0 at u = 0 and 1 at u = 1, peaking near
                    // 1.053 at u ≈ 0.64, so the rail overshoots to about 0.063 before settling at
                    // 0.060.
                    float cur = 1f + 2.2f * (u - 1f) * (u - 1f) * (u - 1f) + 1.2f * (u - 1f) * (u - 1f);
                    bk = 0.060f * cur;   // backed off along the slide only
                }
                exSlide[i].localPosition = exSlide0[i] + exSlideDir[i] * bk;
            }

        // Geometry: the platform sinks into the case and rises again; the lid closes
        // while it is down.
        float showLift = 0f, showLid = 0f;
        if (ExBusy)
        {
            // showLift 0 is the rest height and 1 is ExDepth below it. The rise after UpAt starts
            // from 1, so keep DownAt + LiftDur ≤ UpAt or the platform jumps.
            if (ct >= DownAt && ct < UpAt)
                showLift = Mathf.SmoothStep(0f, 1f, (ct - DownAt) / LiftDur);
            else if (ct >= UpAt)
                showLift = 1f - Mathf.SmoothStep(0f, 1f, (ct - UpAt) / LiftDur);
            // The lid must finish opening before UpAt, since from UpAt on showLid is 0 and an
            // unfinished swing snaps open; keep OpenAt + 0.4 ≤ UpAt.
            if (ct >= CloseAt && ct < OpenAt)
                showLid = Mathf.SmoothStep(0f, 1f, (ct - CloseAt) / 0.4f);
            else if (ct >= OpenAt && ct < UpAt)
                showLid = 1f - Mathf.SmoothStep(0f, 1f, (ct - OpenAt) / 0.4f);
        }
        // A 1.5 mm shudder at 70 rad/s only while the platform moves; at both ends it is zero, so
        // the rest height is exact.
        exPlat.localPosition = new Vector3(0f,
            ExTop - ExDepth * showLift + (showLift > 0.001f && showLift < 0.999f ? 0.0015f * Mathf.Sin(now * 70f) : 0f),
            ExCz);

        // Lid halves: open at rest, swung shut while the platform is down.
        for (int s = 0; s < 2; s++)
            if (exDoors[s])
                exDoors[s].localRotation = Quaternion.Euler(0f, 0f, (s == 0 ? 92f : -92f) * (1f - showLid));
        // The press cap sinks for a moment after each press.
        if (exBtnCap)
            exBtnCap.localPosition = new Vector3(0f, now - exClickT < 0.22f ? -0.012f : 0f, 0f);
    }

    // One full performance: tear the pins -> drop -> soul fades in -> platform down
    // -> lid closes -> swap inside -> lid opens -> platform up. Total 8.5 s.
    private static void ExCycle(float now, float pt, DollVisual.Pose pose, float dt)
    {
        // Pins come out one per frame from LastTearAt until all four are torn.
        if (!exSwapped && exTorn < 4 && pt >= LastTearAt)
        {
            int limb = NextLimb();                               // a random pin still in
            exTorn++;
            Tear(limb, now);
        }

        if (exSwapped)
        {
            pose.HeadPitch = 16f;
            pose.Breath = 0.03f * Mathf.Sin(now * 2.1f);
            exDoll.Apply(pose, dt);
        }
        else if (pt < DropAt)
        {
            // Pins out: the doll thrashes, the thrash fading until the drop.
            float jerk = Mathf.Exp(-(now - exJerk) * 7f);   // after the tear the doll thrashes hard for a moment
            pose.HeadPitch = -22f + 10f * Mathf.Sin(now * 31f) * jerk;
            pose.HeadRoll = 30f * Mathf.Sin(now * 23f) * (0.4f + jerk);
            pose.HeadYaw = 25f * Mathf.Sin(now * 17f);
            pose.Twist = 22f * Mathf.Sin(now * 27f) * (0.3f + jerk);
            pose.Lean = -8f * jerk;
            pose.Bob = 0.03f * Mathf.Sin(now * 37f) * jerk;
            exDoll.Apply(pose, dt);
            // Captured on every frame before DropAt, so the fall starts from the last pose
            // actually drawn.
            exDropP0 = exDoll.Root.transform.localPosition;       // capture the start of the fall: frame timing
            exDropR0 = exDoll.Root.transform.localRotation;       // rarely lands on DropAt exactly
        }
        else if (exDoll.Root)
        {
            Transform dn = exDoll.Root.transform;
            // Squaring dropE eases in, so the fall speeds up over its 0.32 s.
            float dropE = Mathf.Clamp01((pt - DropAt) / 0.32f);
            Vector3 settle = new Vector3(0.264f, 0.09f, 0.0025f);     // limp: lying on its side on the platform
            Quaternion limp = Quaternion.Euler(0, 0, 90);
            // A small bounce after landing: |sin| at 14 rad/s decaying as e^(-9t); 0.1 s after
            // landing it is about 0.012 × 0.985 × 0.41 ≈ 0.005.
            float drift = pt - DropAt > 0.32f ? 0.012f * Mathf.Abs(Mathf.Sin((pt - DropAt - 0.32f) * 14f)) * Mathf.Exp(-(pt - DropAt - 0.32f) * 9f) : 0f;
            dn.localPosition = Vector3.Lerp(exDropP0, settle, dropE * dropE) + Vector3.up * drift;
            dn.localRotation = Quaternion.Slerp(exDropR0, limp, dropE * dropE);
            // After 1.9 s no pose is applied and the doll keeps its last limp pose; the yaw sway
            // has already faded to zero by then.
            if (pt < 1.9f)
            {
                pose.HeadPitch = 25f;                             // limp sway while falling
                pose.HeadRoll = 35f;
                pose.HeadYaw = 10f * Mathf.Sin(now * 40f) * Mathf.Clamp01(1.9f - pt);
                exDoll.Apply(pose, dt);
            }
            if (pt >= SoulAt)
            {
                // exSoulSaid limits the soul sound to once per doll; NewDoll clears it.
                if (!exSoulSaid)
                {
                    exSoulSaid = true;
                    DollSfx.Soul(dn.position);
                }
                // The soul effect fades in over 1.6 s.
                exDoll.SetSoul(Mathf.Clamp01((pt - SoulAt) / 1.6f), 0f, 0f);
            }
        }

        // Each sound fires only on the frame where pt crosses its mark (pt - dt < mark ≤ pt), so
        // it plays once per show at any frame rate.
        if (pt >= DownAt && pt - dt < DownAt)   // motor down
            ExPlay(exMotor, 0.7f);
        // The lid shuts; the swap then happens unseen inside the closed case.
        if (pt >= 5.6f && pt - dt < 5.6f)
            ExPlay(exClunk, 0.8f);
        // The old doll's blood drops live in exJunk and go with it. NewDoll clears exTorn and
        // exMask, so every rail returns to its rest position on this frame, under the shut lid.
        if (pt >= SwapAt && !exSwapped)
        {
            exSwapped = true;
            exDoll.Destroy();
            foreach (GameObject g in exJunk)
                if (g) Object.Destroy(g);
            exJunk.Clear();
            NewDoll();
            BleedPins();
        }
        if (pt >= OpenAt && pt - dt < OpenAt)
            ExPlay(exClunk, 0.5f);
        if (pt >= UpAt && pt - dt < UpAt)
            ExPlay(exMotor, 0.7f);
        // Scheduled 1.5–3 s ahead because exNextStruggle is stale from before the show and would
        // start a struggle on the first idle frame.
        if (pt >= DoneAt)
        {
            exPress = -1f;
            exNextStruggle = now + UnityEngine.Random.Range(1.5f, 3f);
        }
    }

    // A random remaining limb for the next pin removal: any of the four, never one already loose.
    private static int NextLimb()
    {
        int n = 0;
        int[] opts = new int[4];
        for (int i = 0; i < 4; i++)
            if ((exMask & (1 << i)) == 0) opts[n++] = i;
        // Returns 0 when all four are loose.
        return n > 0 ? opts[UnityEngine.Random.Range(0, n)] : 0;
    }
}
