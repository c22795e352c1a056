/*
 * Keeps one praying NPC beside the extraction door during a run, while the sanctuary setting is
 * on, and animates him holding a glowing cross and a prayer book. Update runs each frame: it
 * builds the rig and its props on a new level, retrying every 3 seconds, and animates it
 * afterwards. It tears everything down when the level changes or the rig or door disappears. On
 * desertion it hands the rig to NpcExodus instead. All state is static and shared between Update,
 * Build, Animate and Talk.
 */
using UnityEngine;

namespace NorteRix;

/// <summary>
/// frere Bastien garde la porte de l'extraction.
/// Il prie, il tient la croix vers la porte, et quand la bete rode pres du seuil la croix
/// brule plus fort. A la desertion, on le confie a NpcExodus et il s'en va.
/// </summary>
internal static class DoorKeeper
{
    private static NpcRig rig;
    private static Transform veil, cross, book;
    private static Material inlay;
    private static Light crossLight;
    /// <summary>
    /// Level id the current rig was built for. It is set only after Build succeeds, so any other id
    /// forces a Clear and a rebuild.
    /// </summary>
    private static string level;
    /// <summary>
    /// seed offsets Time.time in every noise call, so each level gets its own sway phase. tryAt
    /// throttles Build retries, and nextTalk and nextGlint are the due times for speech and sparks.
    /// </summary>
    private static float tryAt, seed, nextTalk, nextGlint;
    /// <summary>
    /// Door center, door normal and the keeper's fixed standing point. Animate re-applies basePos
    /// every frame, so the sway never drifts.
    /// </summary>
    private static Vector3 doorC, doorN, basePos;
    private static float baseYaw;

    /// <summary>visuel de frere Bastien (null s'il n'est pas la)</summary>
    internal static Transform EyeSource => rig == null ? null : rig.Visual;

    /// <summary>
    /// Called every frame with the creature manager. The order matters: desertion is checked first,
    /// then invalid state is cleared, then the rig is built or animated.
    /// </summary>
    internal static void Update(CreatureManager m)
    {
        string lv = CreatureManager.CurrentLevelId();
        bool sanctuary = m.Active && SemiFunc.RunIsLevel() && Cfg.Sanctuaire != null && Cfg.Sanctuaire.B;
        // Once desertion happens on the built level, this branch returns before any rebuild, so no
        // new keeper appears on that level even after the rig is gone.
        if (sanctuary && Desertion.Deserted && lv == level)
        {
            // desertion : Bastien s'en va
            if (rig != null && rig.Root)
            {
                if (crossLight) crossLight.enabled = false;
                var root = rig.Root;
                var visual = rig.Visual;
                // rig is nulled before the handoff so Clear cannot destroy the root that NpcExodus
                // now moves. The walk target is 5 units along the door normal.
                rig = null;
                NpcExodus.Take(root, visual, "Frere Bastien", doorC + doorN * 5f, false, 1.1f);
                if (inlay) inlay.SetColor("_EmissionColor", Color.black);
                book = null; cross = null; veil = null; crossLight = null;
            }
            return;
        }
        // Also clears when the rig's root or the door transform has been destroyed, so the next
        // pass rebuilds from scratch.
        if (!sanctuary || lv != level || (rig != null && (!rig.Root || !veil)))
            Clear();
        if (!sanctuary) return;
        if (rig == null)
        {
            if (Time.time < tryAt) return;
            tryAt = Time.time + 3f;
            if (Build(lv)) level = lv;
            return;
        }
        Animate(m);
    }

    internal static void Clear()
    {
        // The materials are created HideAndDontSave, so they are not destroyed with the rig and
        // must be destroyed explicitly here.
        if (rig != null && rig.Root) UnityEngine.Object.Destroy(rig.Root);
        if (inlay) UnityEngine.Object.Destroy(inlay);
        rig = null; book = null; cross = null; veil = null; crossLight = null; level = null;
    }

    /// <summary>
    /// Returns false when the door cannot be found or the rig cannot be created. Update then
    /// retries 3 seconds later and leaves level unset.
    /// </summary>
    private static bool Build(string lv)
    {
        if (!Sanctuary.ExtractorDoor(out Vector3 center, out Vector3 normal, out float hw, out Transform door)) return false;
        // Masking keeps seed in 0..65535, a small time offset for the noise.
        seed = (lv ?? "").GetHashCode() & 0xFFFF;
        // cherche une place libre a cote de la porte, dans l'extraction.
        // Sinon il tient la porte au milieu, sans collider.
        Vector3 lat = Vector3.Cross(Vector3.up, normal).normalized;
        Vector3 at = Vector3.zero; bool free = false;
        foreach (float out_d in new[] { -0.75f, -1f, -1.3f })
            foreach (float side in new[] { 1f, -1f })
            {
                // Candidates lie 0.75, 1 or 1.3 units along the negative door normal, and to
                // either side by half the width plus 0.05. With hw = 2 that side offset is 1.05.
                Vector3 c = center + normal * out_d + lat * side * (hw * 0.5f + 0.05f);
                // A candidate is kept only if it snaps to the navmesh within 0.45, stays within
                // 0.5 in height of the door center, is inside the extraction, and leaves a
                // 0.30-radius capsule from 0.45 to 1.5 high clear on the Default layer.
                if (!UnityEngine.AI.NavMesh.SamplePosition(c, out var h, 0.45f, UnityEngine.AI.NavMesh.AllAreas)) continue;
                c = h.position;
                if (Mathf.Abs(c.y - center.y) > 0.5f) continue;
                if (!ExtractionZone.InsideExtraction(c + Vector3.up * 0.5f, 0f)) continue;
                if (Physics.CheckCapsule(c + Vector3.up * 0.45f, c + Vector3.up * 1.5f,
                        0.30f, LayerMask.GetMask("Default"), QueryTriggerInteraction.Ignore)) continue;
                at = c; free = true; break;
            }
        if (!free)
        {
            // Fallback spot in front of the door. No collider is added there, so he does not block
            // the doorway.
            at = center - normal * 1.10f; // au milieu, contre la porte
            Plugin.Log.LogInfo("Creature : [Porte] pas de place contre le montant : au milieu, sans collision");
        }
        // He faces a point 1.5 units along the normal from the door center. y is flattened so the
        // yaw stays horizontal.
        var fv = center + normal * 1.5f - at; fv.y = 0f;
        baseYaw = Quaternion.LookRotation(fv).eulerAngles.y; // face a la porte
        rig = NpcRig.Create("CreatureGardienPorte", at, baseYaw, new Color(0.55f, 0.45f, 0.12f), 2);
        if (rig == null) return false;
        if (free) rig.Collider(0.28f);
        basePos = at;
        doorC = center;
        doorN = normal;
        veil = door;
        BuildCross();
        BuildBook();
        nextTalk = Time.time + 5f; nextLift = Time.time + 4f;
        Plugin.Log.LogInfo($"Creature : [Porte] frere Bastien tient la porte en {at} (mains {(rig.HandR ? "ok" : "?")}/{(rig.HandL ? "ok" : "?")})");
        return true;
    }

    private static void BuildCross()
    {
        // Cubes lose their colliders so the cross never blocks the player or pushes the rig.
        void Box(Vector3 pos, Vector3 size, Material m)
        {
            var b = GameObject.CreatePrimitive(PrimitiveType.Cube);
            UnityEngine.Object.Destroy(b.GetComponent<Collider>());
            b.transform.SetParent(cross, false);
            b.transform.localPosition = pos;
            b.transform.localScale = size;
            b.GetComponent<Renderer>().sharedMaterial = m;
        }
        var wood = new Material(Shader.Find("Standard")) { color = new Color(0.27f, 0.16f, 0.09f), hideFlags = HideFlags.HideAndDontSave };
        wood.SetFloat("_Glossiness", 0.32f);
        inlay = new Material(Shader.Find("Standard")) { color = new Color(0.72f, 0.58f, 0.32f), hideFlags = HideFlags.HideAndDontSave };
        inlay.SetFloat("_Metallic", 0.65f);
        inlay.SetFloat("_Glossiness", 0.55f);
        // The emission keyword must be on here, or the _EmissionColor set each frame in Animate
        // would not glow.
        inlay.EnableKeyword("_EMISSION");
        inlay.SetColor("_EmissionColor", Color.black);
        cross = new GameObject("CreatureCrucifixPorte").transform;
        cross.SetParent(rig.Root.transform, false);
        // la croix : montant et traverse en bois
        Box(new Vector3(0f, 0.15f, 0f), new Vector3(0.05f, 0.46f, 0.035f), wood);
        Box(new Vector3(0f, 0.23f, 0f), new Vector3(0.27f, 0.05f, 0.035f), wood);
        // The gilded strips are slightly thinner and slightly deeper than the wood (0.041 against
        // 0.035), so they show on both faces.
        Box(new Vector3(0f, 0.15f, 0f), new Vector3(0.017f, 0.41f, 0.041f), inlay); // l'ame doree
        Box(new Vector3(0f, 0.23f, 0f), new Vector3(0.22f, 0.017f, 0.041f), inlay);
        // une seule lumiere ponctuelle, sans ombre
        var lg = new GameObject("Lumiere"); lg.transform.SetParent(cross, false);
        lg.transform.localPosition = new Vector3(0f, 0.23f, 0.08f);
        crossLight = lg.AddComponent<Light>();
        crossLight.type = LightType.Point;
        crossLight.color = new Color(1f, 0.85f, 0.55f);
        crossLight.range = 3.5f;
        crossLight.intensity = 0.4f;
        crossLight.shadows = LightShadows.None;
    }

    private static void BuildBook()
    {
        void Tile(Vector3 pos, Vector3 size, Vector3 eul, Material m)
        {
            var t = GameObject.CreatePrimitive(PrimitiveType.Cube);
            UnityEngine.Object.Destroy(t.GetComponent<Collider>());
            t.transform.SetParent(book, false);
            t.transform.localPosition = pos;
            t.transform.localRotation = Quaternion.Euler(eul);
            t.transform.localScale = size;
            t.GetComponent<Renderer>().sharedMaterial = m;
        }
        book = new GameObject("CreatureLivrePrieres").transform;
        book.SetParent(rig.Root.transform, false);
        book.localScale = Vector3.one * 1.7f;
        var cover = new Material(Shader.Find("Standard")) { color = new Color(0.20f, 0.06f, 0.05f), hideFlags = HideFlags.HideAndDontSave };
        cover.SetFloat("_Glossiness", 0.3f);
        var page = new Material(Shader.Find("Standard")) { color = new Color(0.86f, 0.80f, 0.64f), hideFlags = HideFlags.HideAndDontSave };
        page.SetFloat("_Glossiness", 0.05f);
        var ribbon = new Material(Shader.Find("Standard")) { color = new Color(0.6f, 0.05f, 0.05f), hideFlags = HideFlags.HideAndDontSave };
        // s = -1 and 1 build the two halves, each tilted 10 degrees the opposite way, forming an
        // open book. The pages sit just above the covers.
        for (int s = -1; s <= 1; s += 2)
        {
            Tile(new Vector3(s * 0.065f, 0f, 0f), new Vector3(0.13f, 0.008f, 0.18f), new Vector3(0f, 0f, -s * 10f), cover);
            Tile(new Vector3(s * 0.062f, 0.009f, 0f), new Vector3(0.118f, 0.012f, 0.168f), new Vector3(0f, 0f, -s * 10f), page);
        }
        Tile(new Vector3(0.01f, 0.012f, -0.1f), new Vector3(0.012f, 0.002f, 0.07f), new Vector3(20f, 0f, 0f), ribbon); // marque-page
    }

    private static float liftT0 = -99f;
    private static float nextLift;
    /// <summary>
    /// Smoothstep from a to b. For example, S(0, 0.4, 0.2) = 0.5.
    /// </summary>
    private static float S(float a, float b, float x) { float c = Mathf.Clamp01((x - a) / (b - a)); return c * c * (3f - 2f * c); }

    private static void Animate(CreatureManager m)
    {
        float now = Time.time, t = now + seed;
        float thr = 0f;
        var monster = m.Monster;
        if (monster)
        {
            Vector3 md = monster.robeAnim && monster.robeAnim.visionTransform
                ? monster.robeAnim.visionTransform.position : monster.transform.position;
            // Threat is 1 when the monster's eye point is within 2 units of the door center and 0
            // beyond 8. At 5 units it is 0.5.
            thr = 1f - Mathf.Clamp01((Vector3.Distance(md, doorC) - 2f) / 6f);
        }
        // Tremor scale runs from 0.6 when calm to 2.8 at full threat, and multiplies every sway
        // and wobble term below.
        float respukitt = 0.6f + thr * 2.2f;
        // de temps en temps il leve la croix
        if (now >= nextLift && liftT0 < 0f) liftT0 = now;
        float lift = 0f;
        if (liftT0 > 0f)
        {
            float p = now - liftT0;
            // The lift eases in over the first 0.4 s, holds, and eases out between 2.2 and 3 s.
            // After 3 s the next lift is scheduled 5 to 11 s later.
            lift = S(0f, 0.4f, p) * (1f - S(2.2f, 3f, p));
            if (p > 3f) { liftT0 = -99f; nextLift = now + UnityEngine.Random.Range(5f, 11f); }
        }
        // Threat overrides the timer, so at full threat the cross stays fully raised.
        lift = Mathf.Max(lift, thr); // la bete proche : croix levee
        var root = rig.Root.transform;
        float rx = (Mathf.PerlinNoise(t * 9f, 1f) - 0.5f) * 3f * respukitt; // leger balancement
        root.SetPositionAndRotation(basePos, Quaternion.Euler(0f, baseYaw + rx, 0f));
        if (rig.Visual)
            rig.Visual.localRotation = Quaternion.Euler(
                (Mathf.PerlinNoise(t * 11f, 3f) - 0.5f) * 2.5f * respukitt + 4f - lift * 4f,
                0f,
                (Mathf.PerlinNoise(t * 10f, 7f) - 0.5f) * 2.5f * respukitt);
        rig.ResetBones();
        float tr = Mathf.Sin(t * 7f) * 2f;
        // Head values blend from the praying pose to the raised pose as lift goes to 1. The sine
        // tremble tr (plus or minus 2) only affects the praying pose.
        rig.Head(Mathf.Lerp(24f + tr, -4f, lift), Mathf.Lerp(-10f, 0f, lift), (Mathf.PerlinNoise(t * 6f, 5f) - 0.5f) * 6f * respukitt, 6f);
        // main droite : la croix tenue en avant ; main gauche : le livre
        var fwd = root.forward; var right = root.right; var up = Vector3.up;
        // petit tremblement des bras
        Vector3 wob = new Vector3(Mathf.PerlinNoise(t * 14f, 11f) - 0.5f,
                                  Mathf.PerlinNoise(t * 13f, 17f) - 0.5f,
                                  Mathf.PerlinNoise(t * 12f, 23f) - 0.5f) * 0.12f * respukitt;
        // le bras tendu en avant, la main monte avec la levee
        rig.Arm(true, fwd + up * Mathf.Lerp(0.05f, 0.45f, lift) + right * 0.10f + wob, 1f);
        // This left-hand direction is reused below to offset the book from the hand.
        var hand = (fwd * 0.9f + up * -0.22f + right * 0.3f).normalized;
        rig.Arm(false, hand + wob * 0.3f, 1f);
        if (cross)
        {
            cross.position = rig.Hand(true);
            // la croix tournee vers la porte
            var toward = doorC - cross.position; toward.y = 0f;
            // When the door center is within 0.1 units horizontally, the look direction would be
            // degenerate, so the body forward is used instead.
            cross.rotation = Quaternion.LookRotation(toward.sqrMagnitude > 0.01f ? toward.normalized : fwd, up)
                           * Quaternion.Euler(wob.x * 40f, 0f, wob.z * 40f);
            // At rest fire is 0.35 to 0.6. With lift and threat both at 1 it reaches up to 2.9,
            // which gives a light intensity of about 3.5.
            float fire = 0.35f + 0.25f * Mathf.PerlinNoise(t * 3f, 2f) + lift * 0.8f + thr * 1.5f; // plus forte quand la bete approche
            if (inlay) inlay.SetColor("_EmissionColor", new Color(1f, 0.82f, 0.45f) * fire * 1.6f);
            if (crossLight) crossLight.intensity = 0.3f + fire * 1.1f;
        }
        if (book)
        {
            var bp = rig.Hand(false);
            book.position = bp + hand * 0.14f + up * 0.05f;
            book.rotation = Quaternion.LookRotation(fwd, up) * Quaternion.Euler(-38f + wob.x * 20f, 0f, wob.z * 15f);
            // etincelles au-dessus du livre
            if (now >= nextGlint)
            {
                // Sparks come every 0.12 to 0.35 s, drifting mostly upward and a little forward.
                nextGlint = now + UnityEngine.Random.Range(0.12f, 0.35f);
                HolyFire.Glint(book.position + UnityEngine.Random.insideUnitSphere * 0.07f + up * 0.03f,
                               new Vector3(UnityEngine.Random.Range(-0.05f, 0.05f),
                                           UnityEngine.Random.Range(0.18f, 0.35f),
                                           UnityEngine.Random.Range(-0.05f, 0.05f)) + fwd * 0.08f,
                               UnityEngine.Random.Range(0.8f, 1.5f),
                               UnityEngine.Random.Range(0.005f, 0.010f),
                               new Color(1f, 0.85f, 0.5f));
            }
        }
        Talk(now);
    }

    private static readonly string[] Prayers = new[]
    {
        "Exorcizamus te, omnis immundus spiritus...",
        "Ab insidiis diaboli, libera nos, Domine.",
        "Crux sacra sit mihi lux... non draco sit mihi dux.",
        "Vade retro, Satana ! Numquam suade mihi vana !",
        "Sancte Michael Archangele, defende nos in proelio...",
        "Contra nequitiam et insidias diaboli esto praesidium.",
        "Ecce Crucem Domini ! Fugite, partes adversae !",
        "...elle est derriere la porte. Je la sens. Continuez a prier.",
        "Ne passez pas trop pres du voile. Il brule.",
        "Pater noster, qui es in caelis... (ne lache pas, Bastien)",
    };

    /// <summary>
    /// Speaks only when the main camera is within 4 units horizontally and 2.5 vertically, and
    /// NpcTalk.Free allows it. If either check fails it retries every 0.5 s. After speaking, the
    /// next line waits 14 to 22 s.
    /// </summary>
    private static void Talk(float now)
    {
        if (now < nextTalk) return;
        var cam = Camera.main;
        if (!cam || rig == null || !rig.Root) return;
        var to = cam.transform.position - rig.Root.transform.position;
        if (Mathf.Abs(to.y) > 2.5f || new Vector2(to.x, to.z).magnitude > 4f) { nextTalk = now + 0.5f; return; }
        if (!NpcTalk.Free(now)) { nextTalk = now + 0.5f; return; }
        NpcTalk.Said(now);
        // The integer Random.Range excludes its upper bound, so any prayer index can be picked.
        Hud.Message("Frere Bastien : \"" + Prayers[UnityEngine.Random.Range(0, Prayers.Length)] + "\"", 4f);
        nextTalk = now + UnityEngine.Random.Range(14f, 22f);
    }
}
