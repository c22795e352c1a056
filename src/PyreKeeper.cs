/*
 * Keeps a static non-player figure beside the first pyre site while a level runs with dolls
 * enabled, and hands it to NpcExodus on desertion. Update retries Build until a spot and a cloned
 * player visual exist, clears everything when the level changes, and otherwise calls Animate each
 * frame. Animate computes a pose from three states: shouting when IntroDolls.FleeAt advances,
 * lunging toward the nearest waiting doll, or a timed throw that takes a log from the pile. Thrown
 * logs go into the shared logs list, where UpdateLogs flies them into the pyre and burns them
 * away. Talk is polled at the end of Animate, and Clear resets all the static state.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace NorteRix;

/// <summary>
/// Frere Gaspard, gardien du bucher.
/// Il va chercher des buches dans le petit tas a cote de lui et les jette dans le bucher.
/// Quand les poupees s'enfuient il crie; sinon il se penche vers la poupee qui attend la plus proche.
/// </summary>
internal static class PyreKeeper
{
    /// <summary>
    /// Exposes the cloned visual's transform; it is null whenever the keeper is not built.
    /// </summary>
    internal static Transform EyeSource => visual;
    static GameObject root;
    /// <summary>
    /// Bone references found by name during Build; any of them may stay null if the clone lacks
    /// that bone, and every use checks for this.
    /// </summary>
    static Transform visual, armR, armL, grab, headUp, headSide;
    /// <summary>
    /// Bones whose local rotation Animate forces back to identity every frame; the two head bones
    /// are skipped there because they are smoothed separately.
    /// </summary>
    static readonly List<Transform> resetRot = [];
    static readonly List<Transform> pupils = [];
    /// <summary>
    /// resetPos and resetPos0 are parallel lists: each frame resetPos[i] is put back to
    /// resetPos0[i], so they must always be added to and cleared together.
    /// </summary>
    static readonly List<Transform> resetPos = [];
    static readonly List<Vector3> resetPos0 = [];
    /// <summary>
    /// Rest rotation of the right arm in parent space, a 90 degree turn about Y.
    /// </summary>
    static Quaternion armRest = new(0f, 0.7071f, 0f, 0.7071f);
    static Vector3 basePos, huntDir;
    /// <summary>
    /// huntT0 starts at -99 so the first hunting frame always begins a fresh lunge. seenFlee holds
    /// the last IntroDolls.FleeAt value already reacted to.
    /// </summary>
    static float huntT0 = -99f, huntDur = 3.2f, seenFlee = -1f;
    /// <summary>
    /// -99 keeps the first frames out of the 2.8 s shouting window.
    /// </summary>
    static float shoutT = -99f;
    /// <summary>
    /// Level id the keeper was built for; null until Build succeeds and again after Clear.
    /// </summary>
    static string level;
    /// <summary>
    /// tryAt throttles Build attempts; firstTry marks the first attempt since Clear and starts the
    /// 20 s wait for pyre font data.
    /// </summary>
    static float tryAt, firstTry = -1f;
    /// <summary>
    /// seed comes from the level id masked to 16 bits; it seeds placement and shifts the phase of
    /// the idle sways.
    /// </summary>
    static float nextThrow, nextTalk, seed;
    /// <summary>
    /// fire is the pyre centre at the keeper's height, target is the landing point just above the
    /// pyre top, and pile is the world position of the log heap.
    /// </summary>
    static Vector3 fire, target, pile;
    static float pyreR, fireYaw, pileYaw;
    /// <summary>
    /// Log in hand during a throw, parented to root until Release detaches it.
    /// </summary>
    static Transform heldLog;
    static AudioSource voice, thud;
    static Material bark, cut;
    /// <summary>
    /// Start time of the current throw, or -1 when no throw is running.
    /// </summary>
    static float throwT0 = -1f;
    /// <summary>
    /// Logs that are in flight or burning, advanced by UpdateLogs.
    /// </summary>
    static readonly List<Log> logs = [];

    /// <summary>
    /// Idle lines, picked uniformly at random by Talk.
    /// </summary>
    static readonly string[] Lines =
    {
        "J'aurais du postuler pour une autre paroisse...",
        "Sept ans de seminaire... pour entretenir un barbecue.",
        "Le diocese m'avait promis une petite eglise tranquille. Avec des vitraux.",
        "Encore une poupee ? Je vais finir par manquer de bois, moi.",
        "Ma mere voulait que je sois notaire. Ma mere avait raison.",
        "Si quelqu'un trouve des guimauves, je prends.",
        "Ca sent le chiffon brule. Comme tous les mardis.",
        "Benissez-moi mon pere, car j'ai froid aux pieds.",
        "Ne me regardez pas comme ca, je ne fais que mon travail.",
        "Frere Anselme a eu la bibliotheque. Moi, j'ai eu le feu.",
        "Ils appellent ca une vocation. J'appelle ca une corvee.",
        "Plus vite vous les ramenez, plus vite je rentre.",
    };

    /// <summary>
    /// Flight and burn state of one thrown log: A is the release point, B the landing point, T0 and
    /// Dur time the flight, LandT starts the burn, and Spin is in degrees per second.
    /// </summary>
    sealed class Log
    {
        public Transform T;
        public Vector3 A;
        public Vector3 B;
        public float T0;
        public float Dur;
        public bool Landed;
        public float LandT;
        public Vector3 Spin;
    }

    /// <summary>
    /// Called each frame by the creature manager. Desertion is handled only when the keeper was
    /// built for the current level.
    /// </summary>
    internal static void Update(CreatureManager m)
    {
        string lv = CreatureManager.CurrentLevelId();
        bool want = m.Active && Dolls.Enabled && SemiFunc.RunIsLevel();
        if (want && Desertion.Deserted && lv == level)
        {
            // desertion : il quitte les lieux
            if (root)
            {
                Vector3 tp;
                // With no extractor door known, the keeper leaves to a point 6 m beyond his post,
                // directly away from the fire.
                if (!Sanctuary.ExtractorDoor(out Vector3 dp, out Vector3 dn, out _, out _))
                    tp = basePos + (basePos - fire).normalized * 6f;
                else
                    tp = dp + dn * 5f;
                // root is nulled before the handoff so later Clear calls cannot destroy the object
                // NpcExodus now owns.
                var keep = root;
                root = null;
                NpcExodus.Take(keep, visual, "Frere Gaspard", tp, viaPod: false, delay: 0.5f);
                foreach (var l in logs)
                    if (l.T)
                        UnityEngine.Object.Destroy(l.T.gameObject);
                logs.Clear();
            }
            return;
        }
        // A level change tears everything down; the branch below then rebuilds for the new level.
        if (!want || (level != null && lv != level))
            Clear();
        if (!want)
            return;
        if (!root)
        {
            // tryAt is pushed 2 s ahead before Build runs, and Build may push it to 30 s if no
            // spot is free.
            if (Time.time < tryAt) return;
            if (firstTry < 0f) firstTry = Time.time;
            tryAt = Time.time + 2f;
            // level is recorded only on success, so a failed build keeps retrying.
            if (Build(lv)) level = lv;
            return;
        }
        Animate();
    }

    /// <summary>
    /// Destroys the figure and all logs and resets the per-build state. The bark and cut materials
    /// are kept for reuse.
    /// </summary>
    internal static void Clear()
    {
        if (root) UnityEngine.Object.Destroy(root);
        foreach (var l in logs) if (l.T) UnityEngine.Object.Destroy(l.T.gameObject);
        logs.Clear();
        resetRot.Clear(); pupils.Clear(); resetPos.Clear(); resetPos0.Clear();
        firstTry = -1f;
        root = null; heldLog = null; headSide = null; headUp = null; grab = null;
        armL = null; armR = null; visual = null; level = null;
        throwT0 = -1f; huntT0 = -99f; shoutT = -99f;
        // Taking the current FleeAt means a flee that happened before the build does not trigger a
        // shout.
        seenFlee = IntroDolls.FleeAt;
    }

    /// <summary>
    /// Picks a free spot beside the pyre and builds the figure there, its log pile and its voice.
    /// Returns false to make Update retry.
    /// </summary>
    static bool Build(string lv)
    {
        if (!Pyre.FirstSite(out Vector3 site, out float rad, out float top))
            return false;
        var ply = PlayerAvatar.instance;
        if (!ply || !ply.playerAvatarVisuals) return false;
        ChapelArt.Ensure();
        // A null level id is hashed as an empty string.
        seed = (lv ?? "").GetHashCode() & 0xFFFF;
        var rng = new System.Random((int)seed);

        // place libre a cote du bucher, a l'ecart des plots et de leur chemin
        Vector3 pos = Vector3.zero;
        float best = float.MinValue;
        // Waits up to 20 s after the first attempt for the font data; after that, placement goes
        // ahead without it.
        if (!Pyre.HasFont && Time.time - firstTry < 20f)
            return false;   // attend les plots et le chemin du bucher
        var wood = new List<Vector3>();
        // FontData is read in groups of four floats, and only the first three are used as a point.
        // A trailing incomplete group is ignored.
        float[] fd0 = Pyre.FontData;
        for (int fi = 0; fi + 3 < fd0.Length; fi += 4)
            wood.Add(new Vector3(fd0[fi], fd0[fi + 1], fd0[fi + 2]));
        // Two passes: a strict 2.8 m clearance from the wood points, then a relaxed 2.2 m if the
        // first pass found nothing.
        foreach (float minD in new[] { 2.8f, 2.2f })
        {
            // 24 angles 15 degrees apart, each with up to 6 degrees of jitter, at 0.85 or 1.25 m
            // beyond the pyre radius: 48 candidates per pass.
            for (int i = 0; i < 24; i++)
                foreach (float d in new[] { 0.85f, 1.25f })
                {
                    float ang = i * 15f + (float)rng.NextDouble() * 6f;
                    Vector3 dir = Quaternion.Euler(0f, ang, 0f) * Vector3.forward;
                    Vector3 cand = site + dir * (rad + d);
                    // The candidate must snap to the navmesh within 0.4 m, stay within 0.6 m of
                    // the pyre's height, and leave room for a capsule that matches the collider
                    // added later.
                    if (!UnityEngine.AI.NavMesh.SamplePosition(cand, out var nh, 0.4f, -1)) continue;
                    cand = nh.position;
                    if (Mathf.Abs(cand.y - site.y) > 0.6f) continue;
                    if (Physics.CheckCapsule(cand + Vector3.up * 0.45f, cand + Vector3.up * 1.5f,
                            0.32f, LayerMask.GetMask("Default"), QueryTriggerInteraction.Ignore))
                        continue;
                    float mind = 99f;
                    bool onSeg = false;
                    foreach (var wp in wood)
                    {
                        // to runs from the wood point to the candidate, and tc from the wood point
                        // to the pyre centre. tt is where the candidate projects along that path.
                        var to = new Vector2(cand.x - wp.x, cand.z - wp.z);
                        var tc = new Vector2(site.x - wp.x, site.z - wp.z);
                        mind = Mathf.Min(mind, to.magnitude);
                        float tt = Mathf.Clamp01(Vector2.Dot(to, tc) / Mathf.Max(0.01f, tc.sqrMagnitude));
                        // Rejects candidates within 1.1 m of the middle of a wood-to-pyre path.
                        // Example: wood at (0,0), pyre at (10,0), candidate at (5,0.5) gives tt
                        // 0.5 and a distance of 0.5, so it is on the path.
                        if ((to - tc * tt).magnitude < 1.1f && tt > 0.05f && tt < 0.95f)
                            onSeg = true;
                    }
                    if (mind < minD || onSeg) continue;
                    // Favours distance from wood, capped at 6 m, and the nearer ring, with a small
                    // random tie-break. Example: mind 4 and d 0.85 score 3.32 plus up to 0.4.
                    float score = Mathf.Min(6f, mind) - d * 0.8f + (float)rng.NextDouble() * 0.4f;
                    if (score > best) { best = score; pos = cand; }
                }
            if (best > float.MinValue) break;
        }
        // Nothing fits in either pass, so the next attempt waits 30 s.
        if (best == float.MinValue)
        {
            Plugin.Log.LogInfo("Creature : [Gardien] pas de place libre a cote du bucher");
            tryAt = Time.time + 30f;
            return false;
        }

        GameObject vis = null;
        // A failed clone is logged and returns false, so Update tries again after 2 s.
        try { vis = BotManager.CloneVisual(ply, CreatureManager.I, noCosmetics: true); }
        catch (Exception ex) { Plugin.Log.LogWarning($"Creature : [Gardien] copie impossible : {ex.Message}"); }
        if (!vis) return false;

        root = new GameObject("CreatureGardienBucher");
        root.transform.position = pos;
        basePos = pos;
        // il fait face au bucher
        fire = new Vector3(site.x, pos.y, site.z);
        pyreR = rad;
        target = new Vector3(site.x, top + 0.18f, site.z);
        Vector3 toFire = fire - pos;
        toFire.y = 0f;
        fireYaw = Quaternion.LookRotation(toFire).eulerAngles.y;
        root.transform.rotation = Quaternion.Euler(0f, fireYaw, 0f);
        vis.transform.SetParent(root.transform, false);
        vis.transform.localPosition = Vector3.zero;
        vis.transform.localRotation = Quaternion.identity;
        visual = vis.transform;
        var anim = vis.GetComponentInChildren<Animator>(true);
        if (anim)
        {
            anim.fireEvents = false;
            anim.applyRootMotion = false;
            anim.cullingMode = AnimatorCullingMode.AlwaysAnimate;
        }
        // Scans every bone of the clone by name.
        foreach (var t in vis.GetComponentsInChildren<Transform>(true))
        {
            switch (t.name)
            {
                case "code_head_bot_up": headUp = t; break;
                case "code_head_bot_side": headSide = t; break;
                case "code_arm_r":
                    armR = t;
                    armRest = new Quaternion(0f, 0.7071f, 0f, 0.7071f);
                    break;
                case "Grabber Target": grab = t; break;
            }
            // && binds tighter than ||, so the first test is "code_ but not code_arm". The arms
            // are posed by hand instead.
            if (t.name.StartsWith("code_") && !t.name.StartsWith("code_arm")
                || t.name.StartsWith("ANIM EYE") || t.name == "PUPIL OFFSET"
                || t.name.StartsWith("ANIM PUPIL"))
            {
                t.localRotation = Quaternion.identity;
                resetRot.Add(t);
            }
            if (t.name == "PUPIL OFFSET")
            {
                // PUPIL OFFSET is centred, and each pupil is set straight along local Z at its
                // former distance (at least 0.05), so every frame can restore these poses.
                t.localPosition = Vector3.zero;
                resetPos.Add(t);
                resetPos0.Add(Vector3.zero);
            }
            else if (t.name == "ANIM PUPIL LEFT" || t.name == "ANIM PUPIL RIGHT")
            {
                var q = new Vector3(0f, 0f, Mathf.Max(0.05f, t.localPosition.magnitude));
                t.localPosition = q;
                resetPos.Add(t);
                resetPos0.Add(q);
            }
            if (t.name == "code_arm_l")
            {
                // Left arm rest, the mirror of the right arm's rest.
                t.localRotation = new Quaternion(0f, -0.7071f, 0f, 0.7071f);
                armL = t;
            }
        }
        // Applies the rest pose at once so the arm does not show its cloned pose on the first
        // frame.
        if (armR) armR.localRotation = armRest;
        NpcRig.FindPupils(vis.transform, pupils);
        ExorcistTruck.Skin(vis, ply, new Color(0.92f, 0.92f, 0.9f));
        ExorcistTruck.Robe(vis.transform, seated: false, new Color(0.12f, 0.3f, 0.12f));
        ExorcistTruck.Necklace(vis.transform);

        // The collider matches the capsule used in the clearance test: radius 0.32, from about 0.5
        // to 1.5 m up.
        var col = new GameObject("CreatureGardienCollision");
        col.transform.SetParent(root.transform, false);
        col.transform.localPosition = new Vector3(0f, 0.75f, 0f);
        col.layer = LayerMask.NameToLayer("Default");
        var c = col.AddComponent<CapsuleCollider>();
        c.radius = 0.32f;
        c.height = 1.5f;

        // petit tas de buches a cote de lui, il y prend celles qu'il jette
        if (!bark)
        {
            bark = new Material(Shader.Find("Standard")) { hideFlags = HideFlags.DontSave, color = new Color(0.22f, 0.14f, 0.08f) };
            bark.SetFloat("_Glossiness", 0.08f);
        }
        if (!cut)
        {
            cut = new Material(Shader.Find("Standard")) { hideFlags = HideFlags.DontSave, color = new Color(0.62f, 0.45f, 0.26f) };
            cut.SetFloat("_Glossiness", 0.05f);
        }
        // The pile sits 0.62 m to the keeper's right and slightly behind him. Six logs are stacked
        // three, two, one, each with up to 5 degrees of yaw jitter and 0.42 to 0.52 m long.
        var pileT = new GameObject("CreatureTasDeBois").transform;
        pileT.SetParent(root.transform, false);
        pileT.localPosition = new Vector3(0.62f, 0f, -0.12f);
        pileT.localRotation = Quaternion.Euler(0f, 25f, 0f);
        float[,] offs = { { -0.09f, 0.05f }, { 0f, 0.05f }, { 0.09f, 0.05f }, { -0.045f, 0.13f }, { 0.045f, 0.13f }, { 0f, 0.21f } };
        for (int i = 0; i < offs.GetLength(0); i++)
            MakeLog(pileT, new Vector3(offs[i, 0], offs[i, 1], 0f),
                Quaternion.Euler(0f, (float)rng.NextDouble() * 10f - 5f, 0f),
                0.42f + (float)rng.NextDouble() * 0.1f);
        // The world position and yaw of the pile are taken once, from the build pose.
        pile = pileT.position;
        Vector3 dp = pile - pos;
        dp.y = 0f;
        pileYaw = Quaternion.LookRotation(dp).eulerAngles.y;

        // 3D voice that fades linearly to silence at 9 m; Talk and Shout change its pitch and
        // volume.
        voice = root.AddComponent<AudioSource>();
        voice.clip = ExorcistTruck.VoiceClip();
        voice.spatialBlend = 1f;
        voice.rolloffMode = AudioRolloffMode.Linear;
        voice.minDistance = 1f;
        voice.maxDistance = 9f;
        voice.dopplerLevel = 0f;
        voice.pitch = 0.85f;

        // First throw 4 to 10 s after the build; the first idle line comes no sooner than 6 s.
        nextThrow = Time.time + 4f + (float)rng.NextDouble() * 6f;
        nextTalk = Time.time + 6f;
        Plugin.Log.LogInfo($"Creature : [Gardien] frere Gaspard veille sur le bucher en {pos} "
            + $"(bras {(armR ? "ok" : "?")}, main {(grab ? "ok" : "?")})");
        return true;
    }

    /// <summary>
    /// Builds one log along its local Z. Unity's cylinder is 2 units tall along Y, so the 90 degree
    /// X turn lays it along Z, and a Y scale of len/2 gives it length len. The colliders are
    /// removed.
    /// </summary>
    static Transform MakeLog(Transform parent, Vector3 lp, Quaternion lr, float len)
    {
        var o = new GameObject("CreatureBuche").transform;
        o.SetParent(parent, false);
        o.localPosition = lp;
        o.localRotation = lr;
        // fut rond 8.5 cm de diametre x len, + deux rondelles de coupe
        var cyl = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
        UnityEngine.Object.Destroy(cyl.GetComponent<Collider>());
        cyl.transform.SetParent(o, false);
        cyl.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
        cyl.transform.localScale = new Vector3(0.085f, len * 0.5f, 0.085f);
        cyl.GetComponent<Renderer>().sharedMaterial = bark;
        foreach (float end in new[] { -1f, 1f })
        {
            var cap = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            UnityEngine.Object.Destroy(cap.GetComponent<Collider>());
            cap.transform.SetParent(o, false);
            cap.transform.localPosition = new Vector3(0f, 0f, end * len * 0.5f);
            cap.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
            // The end caps are thin discs slightly narrower than the bark, one centred on each
            // end.
            cap.transform.localScale = new Vector3(0.075f, 0.004f, 0.075f);
            cap.GetComponent<Renderer>().sharedMaterial = cut;
        }
        return o;
    }

    /// <summary>
    /// Smoothstep of x between a and b, clamped to 0..1. Example: a 0, b 0.8, x 0.2 gives k 0.25
    /// and a result of about 0.156.
    /// </summary>
    static float S(float a, float b, float x)
    {
        float k = Mathf.Clamp01((x - a) / (b - a));
        return k * k * (3f - 2f * k);
    }

    /// <summary>
    /// Starts from idle pose values, lets the shout, hunt and throw states override them, then
    /// applies them to root, head and arms, and moves the logs.
    /// </summary>
    static void Animate()
    {
        float now = Time.time;
        float tt = now + seed;
        float yaw = fireYaw;
        float lean = 0f;
        float reach = 0f;
        // Idle head nod of 1 to 7 degrees and a turn of up to 10 degrees, as slow sines phased by
        // seed.
        float nod = 4f + Mathf.Sin(tt * 0.5f) * 3f;
        float turn = Mathf.Sin(tt * 0.23f) * 10f;
        Vector3 aim = Vector3.down;
        Vector3 step = Vector3.zero;
        float reachL = 0f;
        Vector3 aimL = Vector3.down;

        // A newer FleeAt timestamp means a new flee. It starts a shout, cancels any throw, and
        // throws away the log in hand.
        if (IntroDolls.FleeAt > seenFlee)
        {
            seenFlee = IntroDolls.FleeAt;
            shoutT = now;
            Shout();
            throwT0 = -1f;
            if (heldLog)
            {
                UnityEngine.Object.Destroy(heldLog.gameObject);
                heldLog = null;
            }
        }
        // A shout lasts 2.8 s. Hunting happens only when he is not shouting and no throw is
        // running.
        bool shouting = now - shoutT < 2.8f;
        Vector3 doll = Vector3.zero;
        bool hunting = !shouting && throwT0 < 0f && IntroDolls.NearestWaiting(basePos, out doll);
        if (shouting)
        {
            // He faces the centroid of the dolls, or keeps his current facing if there is none.
            Vector3 dir = IntroDolls.Centroid(out Vector3 cen) ? cen - basePos : root.transform.forward;
            dir.y = 0f;
            if (dir.sqrMagnitude > 0.01f)
                yaw = Quaternion.LookRotation(dir).eulerAngles.y;
            // The arm comes up over 0.3 s, aimed slightly upward, while the head shakes fast.
            float s = Mathf.Clamp01((now - shoutT) / 0.3f);
            reach = s;
            aim = (dir.normalized + Vector3.up * 0.35f).normalized;
            lean = -6f * s;
            nod = -10f;
            turn = Mathf.Sin(now * 14f) * 6f;
            // The next throw comes at least 5 s after the shout started.
            nextThrow = Mathf.Max(nextThrow, shoutT + 5f);
        }
        else if (hunting)
        {
            // A new lunge starts once the last one's duration has run out. The direction is fixed
            // for the whole lunge even if the doll moves.
            if (now - huntT0 > huntDur)
            {
                huntT0 = now;
                huntDur = UnityEngine.Random.Range(2.6f, 4.2f);
                Vector3 toDoll = doll - basePos;
                toDoll.y = 0f;
                huntDir = toDoll.sqrMagnitude > 0.01f ? toDoll.normalized : root.transform.forward;
            }
            float h = now - huntT0;
            float push;
            yaw = Quaternion.LookRotation(huntDir).eulerAngles.y;
            // Lunge timeline: over 0 to 0.8 s he leans in 14 degrees and steps 0.22 m, then snaps
            // to 32 degrees and 0.5 m by 1.05 s, holds with a head shake until 1.6 s, and eases
            // back by huntDur.
            if (h < 0.8f)
            {
                float k = S(0f, 0.8f, h);
                push = 0.22f * k;
                lean = 14f * k;
                reach = k;
                nod = 12f * k;
            }
            else if (h < 1.05f)
            {
                float k = S(0.8f, 1.05f, h);
                push = Mathf.Lerp(0.22f, 0.5f, k);
                lean = Mathf.Lerp(14f, 32f, k);
                reach = 1f;
                nod = 22f;
            }
            else if (h < 1.6f)
            {
                push = 0.5f;
                lean = 32f;
                reach = 1f;
                nod = 22f;
                turn = Mathf.Sin((h - 1.05f) * 22f) * 18f;
            }
            else
            {
                float k = S(1.6f, huntDur, h);
                push = Mathf.Lerp(0.5f, 0f, k);
                lean = Mathf.Lerp(32f, 0f, k);
                reach = 1f - k;
                nod = Mathf.Lerp(22f, 0f, k);
            }
            // The step shifts the body toward the doll, and both arms reach down toward it.
            step = huntDir * push;
            aim = (huntDir + Vector3.down * 0.55f).normalized;
            reachL = reach;
            aimL = aim;
            // Each hunting frame keeps the next throw at least 2 s away.
            nextThrow = Mathf.Max(nextThrow, now + 2f);
        }

        if (throwT0 < 0f && !shouting && !hunting && now >= nextThrow)
            throwT0 = now;
        if (throwT0 >= 0f)
        {
            float th = now - throwT0;
            Vector3 up = Vector3.up;
            Vector3 toTarget = (target - grabPos()).normalized;
            // Wind-up direction in the fire-facing frame: up, behind, and a little to the right.
            Vector3 back = Quaternion.Euler(0f, fireYaw, 0f) * new Vector3(0.25f, 1f, -0.8f).normalized;
            // Throw timeline: turn to the pile and reach until 0.55 s, take a log and wind up
            // until 1.05 s, swing until 1.3 s, follow through until 2.1 s, then schedule the next
            // throw 9 to 22 s later.
            if (th < 0.55f)
            {
                // il se tourne vers le tas
                float k = S(0f, 0.55f, th);
                yaw = Mathf.LerpAngle(fireYaw, pileYaw, k);
                lean = 30f * k;
                reach = k;
                aim = (pile + Vector3.up * 0.15f - (root.transform.position + Vector3.up * 1f)).normalized;
                nod = 20f * k;
            }
            else if (th < 1.05f)
            {
                // buche en main, il revient vers le bucher en armant le bras
                if (!heldLog)
                    heldLog = MakeLog(root.transform, Vector3.zero, Quaternion.identity, 0.44f);
                float k = S(0.55f, 1.05f, th);
                yaw = Mathf.LerpAngle(pileYaw, fireYaw, k);
                lean = Mathf.Lerp(30f, -10f, k);
                reach = 1f;
                aim = Vector3.Slerp((pile + Vector3.up * 0.15f - (root.transform.position + Vector3.up * 1f)).normalized, back, k);
                nod = Mathf.Lerp(20f, -6f, k);
            }
            else if (th < 1.3f)
            {
                // le lancer
                float k = S(1.05f, 1.3f, th);
                lean = Mathf.Lerp(-10f, 14f, k);
                reach = 1f;
                aim = Vector3.Slerp(back, (toTarget + up * 0.5f).normalized, k);
                nod = Mathf.Lerp(-6f, 8f, k);
                // The log leaves the hand at 1.22 s; the branch below releases it too if a slow
                // frame skipped that window.
                if (th >= 1.22f && heldLog)
                    Release();
            }
            else if (th < 2.1f)
            {
                float k = S(1.3f, 2.1f, th);
                lean = Mathf.Lerp(14f, 0f, k);
                reach = 1f - k;
                aim = (toTarget + up * 0.5f).normalized;
                if (heldLog)
                    Release();
            }
            else
            {
                throwT0 = -1f;
                nextThrow = now + UnityEngine.Random.Range(9f, 22f);
            }
        }

        // Every 13 s, on a seeded phase, he glances down for 1.4 s, but only when no throw is
        // running.
        if (Mathf.Repeat(tt, 13f) < 1.4f && throwT0 < 0f)
        {
            nod = 14f;
            turn *= 0.3f;
        }

        root.transform.rotation = Quaternion.Euler(0f, yaw, 0f);
        // Eases toward basePos plus step at a rate of 10 per second, independent of frame rate: at
        // 60 fps each frame closes about 15% of the gap.
        root.transform.position = Vector3.Lerp(root.transform.position, basePos + step,
            1f - Mathf.Exp(-Time.deltaTime * 10f));
        if (visual)
            visual.localRotation = Quaternion.Euler(lean, 0f, 0f);
        // Forces these bones back to their stored poses on every call, except the head bones,
        // which are smoothed below.
        foreach (var t in resetRot)
            if (t && t != headUp && t != headSide)
                t.localRotation = Quaternion.identity;
        for (int i = 0; i < resetPos.Count; i++)
            if (resetPos[i])
                resetPos[i].localPosition = resetPos0[i];
        NpcRig.SetPupils(pupils);

        // The head follows nod and turn with a smoothing rate of 6 per second.
        float sm = 1f - Mathf.Exp(-Time.deltaTime * 6f);
        if (headUp)
            headUp.localRotation = Quaternion.Slerp(headUp.localRotation, Quaternion.Euler(nod, 0f, 0f), sm);
        if (headSide)
            headSide.localRotation = Quaternion.Slerp(headSide.localRotation, Quaternion.Euler(0f, turn, 0f), sm);
        if (armR && armR.parent)
        {
            // Blends from the parent-relative rest pose toward a world look along aim, weighted by
            // reach. When aim is nearly vertical, forward is used as the up vector so LookRotation
            // still has a valid basis.
            Quaternion rest = armR.parent.rotation * armRest;
            armR.rotation = reach > 0.001f
                ? Quaternion.Slerp(rest, Quaternion.LookRotation(aim, Mathf.Abs(aim.y) > 0.95f ? root.transform.forward : Vector3.up), reach)
                : rest;
        }
        if (armL && armL.parent)
        {
            // The left arm works the same way, with its own mirrored rest pose.
            Quaternion rest = armL.parent.rotation * new Quaternion(0f, -0.7071f, 0f, 0.7071f);
            armL.rotation = reachL > 0.001f
                ? Quaternion.Slerp(rest, Quaternion.LookRotation(aimL, Mathf.Abs(aimL.y) > 0.95f ? root.transform.forward : Vector3.up), reachL)
                : rest;
        }
        if (heldLog)
        {
            heldLog.position = grabPos();
            // The held log follows the grab point, lying across the body along root's right axis.
            heldLog.rotation = Quaternion.LookRotation(root.transform.right, Vector3.up);
        }
        UpdateLogs(now);
        Talk(now);
    }

    /// <summary>
    /// Status text reporting only whether the keeper currently exists.
    /// </summary>
    internal static string DebugLine()
        => root
            ? "Gardien du bucher : en place"
            : "Gardien du bucher : absent";

    /// <summary>
    /// Plays only when the main camera is within 18 m. The volume is the config value times 2.6,
    /// clamped to 1, and idle talk is put off for 12 s.
    /// </summary>
    static void Shout()
    {
        // seulement s'il est a portee d'oreille
        var cam = Camera.main;
        if (!cam || !root || Vector3.Distance(cam.transform.position, root.transform.position) > 18f)
            return;
        Hud.Message("Frere Gaspard : \"Elles sont en train de s'enfuir !\"", 3.5f);
        if (voice)
        {
            voice.pitch = 1.15f;
            voice.volume = Mathf.Clamp01((Cfg.CamionVolume?.Value ?? 0.5f) * 2.6f);
            voice.Play();
        }
        nextTalk = Mathf.Max(nextTalk, Time.time + 12f);
    }

    /// <summary>
    /// Uses the Grabber Target bone if there is one; otherwise a point 0.4 m in front and 0.9 m up.
    /// </summary>
    static Vector3 grabPos()
    {
        if (!grab)
            return root ? root.transform.position + root.transform.forward * 0.4f + Vector3.up * 0.9f : Vector3.zero;
        return grab.position;
    }

    /// <summary>
    /// Requires heldLog to be set. It turns the log into a 0.6 s flight toward a point up to 0.15 m
    /// from target on X and Z, spinning mostly about the pitch axis.
    /// </summary>
    static void Release()
    {
        var l = new Log
        {
            T = heldLog, A = heldLog.position,
            B = target + new Vector3(UnityEngine.Random.Range(-0.15f, 0.15f), 0f,
                                     UnityEngine.Random.Range(-0.15f, 0.15f)),
            T0 = Time.time, Dur = 0.6f,
            Spin = new Vector3(UnityEngine.Random.Range(200f, 420f), UnityEngine.Random.Range(-90f, 90f), 0f),
        };
        heldLog.SetParent(null, true);   // la buche vole independamment de lui
        logs.Add(l);
        heldLog = null;
    }

    static void UpdateLogs(float now)
    {
        // Walks backwards so RemoveAt does not skip entries.
        for (int i = logs.Count - 1; i >= 0; i--)
        {
            var l = logs[i];
            // A log destroyed elsewhere is simply dropped from the list.
            if (!l.T)
            {
                logs.RemoveAt(i);
                continue;
            }
            if (!l.Landed)
            {
                float a = Mathf.Clamp01((now - l.T0) / l.Dur);
                // A straight line plus a parabola of height 2.2a(1-a), which peaks 0.55 m above
                // the line at a 0.5.
                Vector3 pos = Vector3.Lerp(l.A, l.B, a) + Vector3.up * (2.2f * a * (1f - a));  // arc
                l.T.position = pos;
                l.T.rotation = Quaternion.Euler(l.Spin * (now - l.T0)) * Quaternion.LookRotation(Vector3.right);
                // On landing: a flare, a crackle, 14 spark puffs rising 0.8 to 2.2 m/s, and one
                // slow smoke puff.
                if (a >= 1f)
                {
                    l.Landed = true;
                    l.LandT = now;
                    Pyre.Flare(l.B, 1.4f);
                    HolyFire.LogCrackle(l.B);
                    for (int j = 0; j < 14; j++)
                        HolyFire.Puff(l.B + Vector3.up * 0.05f,
                            new Vector3(UnityEngine.Random.Range(-0.6f, 0.6f),
                                        UnityEngine.Random.Range(0.8f, 2.2f),
                                        UnityEngine.Random.Range(-0.6f, 0.6f)),
                            UnityEngine.Random.Range(0.6f, 1.3f), UnityEngine.Random.Range(0.02f, 0.05f),
                            new Color(1f, UnityEngine.Random.Range(0.45f, 0.75f), 0.15f, 0.9f));
                    HolyFire.Puff(l.B + Vector3.up * 0.2f, new Vector3(0f, 0.5f, 0f), 2.4f, 0.35f,
                        new Color(0.2f, 0.18f, 0.16f, 0.35f));
                }
            }
            else
            {
                // Over 4 s the log shrinks to 15% and sinks 6 cm, then is destroyed. Example: at 2
                // s, a 0.5 gives a scale of 0.575 and a drop of 3 cm.
                float a = Mathf.Clamp01((now - l.LandT) / 4f);   // la braise la mange
                l.T.localScale = Vector3.one * (1f - a * 0.85f);
                l.T.position = l.B - Vector3.up * 0.06f * a;
                if (a >= 1f)
                {
                    UnityEngine.Object.Destroy(l.T.gameObject);
                    logs.RemoveAt(i);
                }
            }
        }
    }

    /// <summary>
    /// Speaks only when the camera is within 1 m horizontally and 2.5 m vertically and NpcTalk
    /// reports a free slot. Otherwise it polls again every 0.3 s.
    /// </summary>
    static void Talk(float now)
    {
        if (now < nextTalk) return;
        var cam = Camera.main;
        if (!cam || !root) return;
        Vector3 d = cam.transform.position - root.transform.position;
        if (Mathf.Abs(d.y) > 2.5f || new Vector2(d.x, d.z).magnitude > 1f || !NpcTalk.Free(now))
        {
            nextTalk = now + 0.3f;
            return;
        }
        NpcTalk.Said(now);
        // Random.Range with int bounds excludes the maximum, so every index is valid.
        Hud.Message("Frere Gaspard : \"" + Lines[UnityEngine.Random.Range(0, Lines.Length)] + "\"", 4.5f);
        if (voice)
        {
            voice.pitch = 0.85f;
            voice.volume = Mathf.Clamp01((Cfg.CamionVolume?.Value ?? 0.5f) * 2.2f);
            voice.Play();
        }
        // The next idle line comes 9 to 15 s later.
        nextTalk = now + UnityEngine.Random.Range(9f, 15f);
    }
}
