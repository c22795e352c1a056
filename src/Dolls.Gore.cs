/*
 * Part of the static doll class: inventory value and state labels, the red aura effect, debug
 * commands, and the host-side "Gore" system that wounds, tears and sews dolls. A physics probe
 * reports collisions through GoreQueueImpact into the shared impacts list (at most 64 entries).
 * Once per frame, GoreHostUpdate attaches missing probes and drains that list through HostImpact.
 * HostImpact can lead on to PickLimb and HostTear, and HostTear to HostBehead when the head of a
 * doll with a soul comes off. The same update raises thrashing on held dolls, tracks the
 * creature's position and smoothed speed for sewing, and expires atrocity markers. Auras live in
 * their own list, which UpdateAuras fades and ClearAuras empties.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace NorteRix
{
    internal static partial class Dolls
    {
        /// <summary>
        /// Is this game object one of the dolls : no value on the inventory while its
        /// body is taken apart ("Gore").
        /// </summary>
        internal static bool IsWorthless(PhysGrabObject pgo)
        {
            // A null or destroyed object skips the linear search over List and counts as no doll.
            Doll d = pgo ? List.Find(delegate(Doll x) { return x.Pgo == pgo; }) : null;
            // Objects that are not dolls are never worthless here.
            return d != null && Gore.Worthless(d.Key);
        }

        /// <summary>
        /// Orb points a doll is worth in the inventory counter ("Gore") : whole or
        /// damaged. Any other object : its orb points, or 0.
        /// </summary>
        internal static int PointsOf(PhysGrabObject pgo)
        {
            Doll d = pgo ? List.Find(delegate(Doll x) { return x.Pgo == pgo; }) : null;
            // Not a doll: points come from Orbs by game object name, and a null object gives 0.
            if (d == null)
                return pgo ? Orbs.PointsOf(pgo.gameObject.name) : 0;
            return PointsOfKey(d.Key);
        }

        /// <summary>
        /// Worthless bodies give 0. A doll counts as whole when Gore is off, when Peek returns
        /// null, or when Missing is 0; it is then worth PoupeePointsEntiere, and otherwise
        /// PoupeePointsAbimee. Mathf.RoundToInt sends halves to the even integer, so a setting of
        /// 2.5 gives 2.
        /// </summary>
        internal static int PointsOfKey(int key)
        {
            if (Gore.Worthless(key))
                return 0;
            Gore.G g = Gore.Enabled ? Gore.Peek(key) : null;
            return Mathf.RoundToInt(g == null || g.Missing == 0
                ? (float)Cfg.PoupeePointsEntiere : (float)Cfg.PoupeePointsAbimee);
        }

        /// <summary>The doll's state in words, for the tooltip and the inventory.</summary>
        internal static string StateLabel(PhysGrabObject pgo)
        {
            Doll d = pgo ? List.Find(delegate(Doll x) { return x.Pgo == pgo; }) : null;
            // Same check order as PointsOfKey, so the label always matches the points shown next
            // to it.
            if (d == null)
                return "Poupee";
            if (Gore.Worthless(d.Key))
                return "Corps demembre";
            Gore.G g = Gore.Enabled ? Gore.Peek(d.Key) : null;
            return g == null || g.Missing == 0 ? "Poupee entiere" : "Poupee abimee";
        }

        /// <summary>Can the fire catch this doll ("Gore") : a soulless doll whose body is still worth something.</summary>
        internal static bool Burnable(PhysGrabObject pgo)
        {
            // Only a soulless doll with a non-negative PyreT0 whose body still has value
            // qualifies; a negative PyreT0 always rules it out.
            Doll d = pgo ? List.Find(delegate(Doll x) { return x.Pgo == pgo; }) : null;
            return d != null && d.Soulless && d.PyreT0 >= 0f && !Gore.Worthless(d.Key);
        }

        /// <summary>One red aura over a doll, or over a stand-in doll built at the given point.</summary>
        internal static void Aura(int key, Vector3 at)
        {
            // The whole method sits in a try: any failure logs a warning and no aura is added.
            try
            {
                // The shader is looked up only once. If it is missing, the flag stays set and
                // every later call returns at the next check without searching again.
                if (!auraShaderSearched)
                {
                    auraShaderSearched = true;
                    auraShader = Shader.Find("Hidden/Internal-Colored");
                }
                if (!auraShader)
                    return;
                Doll d = Find(key);
                GameObject copy;
                Vector3 pos;
                // With a live visual, its root is cloned at the same position and rotation.
                // Without one, a size-1 visual is built and placed Heights[1] below the given
                // point.
                if (d != null && d.Vis != null && d.Vis.Root)
                {
                    copy = UnityEngine.Object.Instantiate(d.Vis.Root);
                    copy.SetActive(true);
                    copy.transform.SetPositionAndRotation(d.Vis.Root.transform.position, d.Vis.Root.transform.rotation);
                    pos = copy.transform.position;
                }
                else
                {
                    copy = DollVisual.Build(key, 1, Heights[1]).Root;
                    pos = at - Vector3.up * Heights[1];
                    copy.transform.position = pos;
                }
                copy.name = "CreatureAuraPoupee";
                // Additive blending (SrcAlpha, One), no culling, no depth write and ZTest Always,
                // so the aura shows through walls. Queue 3160 draws it after the default
                // transparent queue (3000). HideAndDontSave means the material must be destroyed
                // by hand, which KillAura does.
                Material mat = new Material(auraShader) { hideFlags = HideFlags.HideAndDontSave, renderQueue = 3160 };
                mat.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
                mat.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.One);
                mat.SetInt("_Cull", 0); mat.SetInt("_ZWrite", 0); mat.SetInt("_ZTest", (int)UnityEngine.Rendering.CompareFunction.Always);
                HolyFire.Whiten(copy);
                // Every renderer gets the same shared material, so one SetColor in UpdateAuras
                // fades the whole copy together.
                foreach (Renderer r in copy.GetComponentsInChildren<Renderer>(true))
                {
                    r.sharedMaterial = mat; r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; r.receiveShadows = false;
                }
                // The stored scale is 8% larger than the copy's own. Pos and Scale are the base
                // values that UpdateAuras pulls toward the camera each frame.
                AuraFx fx = new AuraFx { Go = copy, Mat = mat, Pos = pos, Scale = copy.transform.localScale * 1.08f, T0 = Time.time };
                auras.Add(fx);
                // At most 12 auras at a time; the oldest, at the front of the list, are destroyed
                // first.
                while (auras.Count > 12) { KillAura(auras[0]); auras.RemoveAt(0); }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Creature : [Poupee] aura impossible (" + e.Message + ")");
            }
        }

        /// <summary>Runs while auras are alive (creature side only).</summary>
        private static void UpdateAuras(CreatureManager m, float dt)
        {
            if (auras.Count == 0)
                return;
            Camera cam = Camera.main;
            float now = Time.time;
            for (int i = auras.Count - 1; i >= 0; i--)
            {
                AuraFx a = auras[i];
                // t runs from 0 to 1 over AuraLife. An aura is removed when it reaches 1, when its
                // object was destroyed, or as soon as this machine is not the local creature.
                float t = (now - a.T0) / AuraLife;
                if (!a.Go || t >= 1f || !m.IsLocalCreature)
                {
                    KillAura(a); auras.RemoveAt(i); continue;
                }
                // Brightness wobbles between 0.7 and 1.0 of the base, with AvoidR used as the
                // angular rate of the sine.
                float flick = 0.85f + 0.15f * Mathf.Sin((now - a.T0) * AvoidR);
                // Fades in over the first 0.12 s, then goes from 0.7 down to 0 along t², so the
                // fade is slow at first. At t = 0.5, Lerp(0.7, 0, 0.25) = 0.525, times the
                // flicker.
                float alpha = Mathf.Lerp(0.7f, 0f, t * t) * Mathf.Clamp01((now - a.T0) / 0.12f) * flick;
                a.Mat.SetColor("_Color", new Color(AuraCol.r, AuraCol.g, AuraCol.b, alpha));
                if (cam)
                {
                    // never farther than the camera can draw : pulled in and shrunk to match
                    Vector3 cp = cam.transform.position;
                    float dist = Vector3.Distance(cp, a.Pos);
                    float maxDist = Mathf.Max(2f, cam.farClipPlane * 0.8f);
                    // Example: far clip 1000 gives maxDist 800. An aura 1600 m away gets shrink
                    // 0.5 and is drawn 800 m out along the same line at half scale, so it looks
                    // the same size on screen.
                    float shrink = dist > maxDist ? maxDist / dist : 1f;
                    a.Go.transform.position = cp + (a.Pos - cp) * shrink;
                    a.Go.transform.localScale = a.Scale * shrink;
                }
            }
        }

        /// <summary>
        /// Both the clone and its material are destroyed; Unity's null test skips either one if it
        /// is already gone.
        /// </summary>
        private static void KillAura(AuraFx a)
        {
            if (a.Go) UnityEngine.Object.Destroy(a.Go);
            if (a.Mat) UnityEngine.Object.Destroy(a.Mat);
        }

        /// <summary>
        /// Also calls ClearSenses, so anything that resets auras resets that state too.
        /// </summary>
        private static void ClearAuras()
        {
            foreach (AuraFx a in auras)
                KillAura(a);
            auras.Clear();
            ClearSenses();
        }

        internal static string DebugLine()
        {
            // Counts dolls per state 0..12. A state outside that range is left out of every bucket
            // but still counts in List.Count.
            int[] count = new int[13];
            foreach (Doll d in List)
            {
                if (d.St >= 0 && d.St < 13)
                    count[d.St]++;
            }
            int cursed = 0, burning = 0;
            foreach (Doll d in List) { if (d.BurnNet) burning++; }
            foreach (Doll d in List) { if (d.Cursed && !d.Soulless) cursed++; }
            // States 0 and 1 are reported together as free, and 7 and 8 together as soulless.
            // Cursed dolls count only while they still have a soul.
            return List.Count + " poupee(s) : " + (count[0] + count[1]) + " libres, " + count[2] + " en fuite, " + count[3] + " essoufflees, " + count[4] + " portees, "
                + count[5] + " endormies, " + count[6] + " capturees, " + (count[7] + count[8]) + " sans ame, " + count[9] + " sur le bucher, "
                + count[10] + " noyee(s), " + count[11] + " pourrie(s), " + count[12] + " petrifiee(s), "
                + burning + " en feu, " + cursed + " possedante(s) en vie (secret)";
        }

        /// <summary>
        /// Debug: leaves every doll out of breath at once, except the held, sleeping,
        /// captured, burning and hollow ones.
        /// </summary>
        internal static void DebugTireAll()
        {
            float now = Time.time;
            foreach (Doll d in List)
            {
                // Skips states 4, 5, 6 and 9 and every hollow state.
                if (d.St != 4 && d.St != 6 && d.St != 5 && d.St != 9 && !IsHollow(d.St))
                {
                    d.St = 3;
                    // Out of breath for three times the configured time, never less than 9 s. A
                    // setting of 2 is raised to 3, which gives 9 s.
                    d.TiredEnd = now + Mathf.Max(3f, Cfg.PoupeeEssoufflement.V) * 3f;
                    d.Path.Clear();
                    dirty = true;
                }
            }
        }

        /// <summary>Debug: the doll closest to the camera squeaks, aura included.</summary>
        internal static string DebugSqueak()
        {
            Camera cam = Camera.main;
            Doll pick = null;
            float best = float.MaxValue;
            foreach (Doll d in List)
            {
                if (d.Pgo && !IsHollow(d.St))
                {
                    // Without a main camera every distance is 0. The strict comparison then keeps
                    // the first eligible doll in List.
                    float dist = cam ? Vector3.Distance(cam.transform.position, Center(d)) : 0f;
                    if (dist < best) { best = dist; pick = d; }
                }
            }
            if (pick == null)
                return "aucune poupee";
            Vector3 at = Center(pick);
            Sound(pick, 0, at);
            Aura(pick.Key, at);
            return Label(pick.Size) + " a " + best.ToString("0") + " m couine";
        }

        /// <summary>Debug: the closest doll that still has its soul loses it now. Host only.</summary>
        internal static string DebugSoul()
        {
            // Only the host changes souls; other machines just get the message.
            if (!CreatureManager.I || !CreatureManager.I.IsHost)
                return "hote seulement";
            // Distances are measured from the local player, else the main camera, else the world
            // origin.
            Vector3 from = PlayerController.instance ? PlayerController.instance.transform.position
                : (Camera.main ? Camera.main.transform.position : Vector3.zero);
            Doll pick = null;
            float best = float.MaxValue;
            foreach (Doll d in List)
            {
                if (!d.Pgo || d.Soulless)
                    continue;
                float dist = Vector3.Distance(from, Center(d));
                if (dist < best) { best = dist; pick = d; }
            }
            if (pick == null)
                return "aucune poupee vivante";
            // Only the soul flag and the path change here. Unlike HostBehead, burn and drown
            // fields are left as they are.
            pick.Soulless = true;
            pick.Path.Clear();
            Plugin.Log.LogInfo("Creature : [Poupee] " + pick.Key + " perd son ame (menu de test)");
            return Label(pick.Size) + " a " + best.ToString("0") + " m perd son ame";
        }

        /// <summary>Debug: the closest doll that still has its soul catches fire now. Host only.</summary>
        internal static string DebugIgnite()
        {
            if (!CreatureManager.I || !CreatureManager.I.IsHost)
                return "hote seulement";
            // Unlike DebugSoul, there is no camera fallback: with no local player, distances are
            // measured from the origin.
            Vector3 from = PlayerController.instance ? PlayerController.instance.transform.position : Vector3.zero;
            Doll pick = null;
            float best = float.MaxValue;
            foreach (Doll d in List)
            {
                if (!d.Pgo || d.Soulless)
                    continue;
                float dist = Vector3.Distance(from, Center(d));
                if (dist < best) { best = dist; pick = d; }
            }
            if (pick == null)
                return "aucune poupee vivante";
            // The last argument is true while at least one player is grabbing the doll.
            HostIgnite(pick, Center(pick), pick.Pgo.playerGrabbing != null && pick.Pgo.playerGrabbing.Count > 0);
            return Label(pick.Size) + " a " + best.ToString("0") + " m prend feu";
        }

        /// <summary>
        /// Takes the doll closest to `from` among those with a rigidbody; there is no host check.
        /// </summary>
        internal static string DebugMove(Vector3 from, Vector3 to)
        {
            Doll pick = null;
            float best = float.MaxValue;
            foreach (Doll d in List)
            {
                if (d.Pgo && d.Pgo.rb)
                {
                    float dist = Vector3.Distance(from, Center(d));
                    if (dist < best) { best = dist; pick = d; }
                }
            }
            if (pick == null)
                return "aucune poupee";
            // Both the rigidbody and the transform are moved, and linear velocity is zeroed so the
            // doll stays where it is put.
            pick.Pgo.rb.position = to;
            pick.Pgo.transform.position = to;
            pick.Pgo.rb.linearVelocity = Vector3.zero;
            // The state index is clamped, so an out-of-range St shows the first or last name.
            return Label(pick.Size) + " (" + StName[Mathf.Clamp(pick.St, 0, StName.Length - 1)] + ") deplacee de " + best.ToString("0.0") + " m";
        }

        /// <summary>
        /// Debug: holds the closest living doll under water at the given point; no
        /// point lets it go.
        /// </summary>
        internal static string DebugHold(Vector3? at)
        {
            if (at == null)
            {
                // int.MinValue is the "no held doll" value.
                debugHoldKey = int.MinValue;
                return "relachee";
            }
            Doll pick = null;
            float best = float.MaxValue;
            foreach (Doll d in List)
            {
                if (d.Pgo && !d.Soulless)
                {
                    float dist = Vector3.Distance(at.Value, Center(d));
                    if (dist < best) { best = dist; pick = d; }
                }
            }
            if (pick == null)
                return "aucune poupee vivante";
            // Key and point are stored for later use; only a living doll with an object can be
            // picked.
            debugHoldKey = pick.Key;
            debugHoldPos = at.Value;
            if (pick.Pgo.rb)
            {
                // Placed 0.35 m above the given point with its linear velocity cleared.
                Vector3 p = at.Value + Vector3.up * 0.35f;
                pick.Pgo.rb.position = p;
                pick.Pgo.transform.position = p;
                pick.Pgo.rb.linearVelocity = Vector3.zero;
            }
            return Label(pick.Size) + " (" + best.ToString("0.0") + " m) tenue sous l'eau";
        }

        internal static string DebugSpawnFront(Vector3 at)
        {
            if (!CreatureManager.I || !CreatureManager.I.IsHost)
                return "hote seulement";
            // Each call takes the next size in turn, 0, 1, 2, then 0 again; the fourth call spawns
            // size 0.
            int size = debugSize++ % 3;
            if (!Orbs.SpawnAt(size, at + Vector3.up * 0.4f))
                return "impossible";
            return Label(size) + " posee devant toi";
        }

        /// <summary>Empties the wound tables ("Gore").</summary>
        internal static void GoreClear()
        {
            // Drops queued hits, atrocity markers and monster-touch times. The probe components
            // are destroyed, so GoreHostUpdate adds new ones on its next pass.
            impacts.Clear();
            atrocities.Clear();
            monsterTouch.Clear();
            foreach (KeyValuePair<int, GoreImpact> p in probes)
            {
                if (p.Value)
                    UnityEngine.Object.Destroy(p.Value);
            }
            probes.Clear();
            // Creature tracking restarts, so the next speed estimate cannot use a stale position.
            goreCreatureHas = false;
        }

        /// <summary>
        /// A doll was hit hard ("Gore"). Called by the probe from OnCollisionEnter.
        /// </summary>
        internal static void GoreQueueImpact(int key, Rigidbody rb, Collision c)
        {
            // Nothing is queued while Gore is off, or for a null collision or one without
            // contacts.
            if (!Gore.Enabled || c == null || c.contactCount == 0)
                return;
            Collider co = c.collider;
            if (co)
            {
                // hits by players do not count
                if (co.GetComponentInParent<PlayerAvatar>() || co.GetComponentInParent<PlayerTumble>())
                    return;
                // a monster's hit is remembered for a while, and the game's impact
                // damage on the doll is paused
                if (co.GetComponentInParent<Enemy>() || co.GetComponentInParent<EnemyRigidbody>()
                    || co.GetComponentInParent<EnemyParent>())
                {
                    // The monster's touch time is recorded and the game's own impact detector is
                    // paused for 2 s. Every later hit on this key within 2 s is dropped by the
                    // check below.
                    monsterTouch[key] = Time.time;
                    PhysGrabObject g2 = rb ? rb.GetComponent<PhysGrabObject>() : null;
                    if (g2 && g2.impactDetector)
                        g2.impactDetector.ImpactDisable(2f);
                    return;
                }
            }
            float mon;
            if (monsterTouch.TryGetValue(key, out mon) && Time.time - mon < 2f)
                return;
            // Mass has a floor of 0.05 so tiny masses cannot inflate the velocity change; without
            // a rigidbody, 1 is used.
            float mass = rb ? Mathf.Max(0.05f, rb.mass) : 1f;
            ContactPoint p = c.GetContact(0);
            // dv is the impulse divided by mass, the change in velocity. If it is under 0.01, it
            // is replaced by 0.9 times the relative velocity along the contact normal. Example: 6
            // N·s on 1.5 kg gives 4 m/s, which is queued; anything under 2.5 m/s is dropped.
            float dv = c.impulse.magnitude / mass;
            float along = Mathf.Abs(Vector3.Dot(c.relativeVelocity, p.normal));
            if (dv < 0.01f)
                dv = along * 0.9f;
            if (dv < 2.5f)
                return;
            impacts.Add(new ImpactEv { Key = key, Dv = dv, P = p.point, N = p.normal });
            // The queue keeps at most 64 hits, dropping the oldest first.
            if (impacts.Count > 64)
                impacts.RemoveAt(0);
        }

        /// <summary>The distance at which the creature sews a missing limb back on.</summary>
        internal static float SewReach
        {
            // The configured radius plus a 0.6 m margin, measured on the horizontal plane.
            get { return Cfg.GoreRecoudreRayon.V + 0.6f; }
        }

        /// <summary>
        /// Host, once per frame ("Gore") : impact probes, queued impacts, the creature
        /// tracked for sewing, thrashing of held dolls and the sewing itself.
        /// </summary>
        private static void GoreHostUpdate(CreatureManager m, float dt)
        {
            if (!Gore.Enabled)
                return;
            float now = Time.time;
            // each new doll is watched for impacts
            foreach (Doll d in List)
            {
                if (!d.Pgo || d.Pgo.dead || !d.Pgo.rb)
                    continue;
                GoreImpact probe;
                // A probe is added only when none is recorded for the key or the recorded one was
                // destroyed. An existing GoreImpact on the rigidbody's object is reused.
                if (!probes.TryGetValue(d.Key, out probe) || !probe)
                {
                    GoreImpact gi = d.Pgo.rb.gameObject.GetComponent<GoreImpact>();
                    if (!gi)
                        gi = d.Pgo.rb.gameObject.AddComponent<GoreImpact>();
                    gi.Key = d.Key;
                    probes[d.Key] = gi;
                    Gore.Get(d.Key);
                }
            }
            if (impacts.Count > 0)
            {
                // The loop runs over a snapshot, so clearing the shared list does not disturb it.
                ImpactEv[] evs = impacts.ToArray();
                impacts.Clear();
                foreach (ImpactEv e in evs)
                    HostImpact(m, e, now);
            }
            // the creature's position, for sewing, when it is not possessing
            bool want = Cfg.GoreRecoudre.B && m.MonsterSpawned && m.Monster
                && m.CreatureActor != 0 && !HostPossessing;
            if (want)
            {
                EnemyNavMeshAgent ag = m.Monster.enemy ? m.Monster.enemy.NavMeshAgent : null;
                Vector3 cp = ag ? ag.transform.position : m.Monster.transform.position;
                // Speed is measured on the horizontal plane and eased toward the raw value with
                // factor 1 − e^(−8·dt). At 60 fps that is about 0.125 per frame. On the first
                // frame of tracking, only the position is stored.
                if (goreCreatureHas && dt > 0f)
                {
                    float raw = new Vector3(cp.x - goreCreaturePos.x, 0f, cp.z - goreCreaturePos.z).magnitude / dt;
                    goreCreatureSpeed = Mathf.Lerp(goreCreatureSpeed, raw, 1f - Mathf.Exp(-dt * 8f));
                }
                goreCreaturePos = cp;
                goreCreatureHas = true;
            }
            else
            {
                // Tracking stops, so when it resumes the first frame only records a position.
                goreCreatureHas = false;
            }
            bool changed = false;
            foreach (Doll d in List)
            {
                if (!d.Pgo || d.Pgo.dead)
                    continue;
                // A locked doll has its agitation, held flag and sewing progress reset every
                // frame.
                if (d.Locked)
                {
                    // a locked doll does not thrash
                    Gore.G q2 = Gore.Get(d.Key);
                    q2.AgitF = 0f; q2.WasHeld = false; q2.SewT = 0f;
                    continue;
                }
                Gore.G g = Gore.Get(d.Key);
                Vector3 at = Center(d);
                bool held = d.St == 4;
                // a held doll thrashes harder and harder
                if (held && !d.Soulless)
                {
                    // A new grab restarts the held timer and the bite count.
                    if (!g.WasHeld) { g.WasHeld = true; g.HeldT = 0f; g.Bites = 0; }
                    g.HeldT += dt;
                    // Agitation fills in the configured time, never under 3 s. With a setting of
                    // 10, a held doll snaps after 10 s.
                    g.AgitF += dt / Mathf.Max(3f, Cfg.GorePortMorsure.V);
                    // a faint warning before the snap
                    if (g.AgitF >= 0.72f && now - g.HintAt > 45f && d.Holder > 0)
                    {
                        g.HintAt = now;
                        Net.Send(183, new object[] { "Elle se debat de plus en plus... elle va craquer.", 3f },
                            d.Holder, true);
                    }
                    if (g.AgitF >= 1f)
                        HostSnap(m, d, g, at);
                }
                else
                {
                    g.WasHeld = false;
                    // Released or soulless dolls calm down at 0.08 per second, so a full 1.0
                    // drains in 12.5 s.
                    g.AgitF = Mathf.Max(0f, g.AgitF - dt * 0.08f);
                }
                g.ShakePart = Mathf.Max(0f, g.ShakePart - dt * 0.12f);
                int ap = Mathf.RoundToInt(Mathf.Clamp01(g.AgitF) * 100f);
                // The percentage is sent again only on a change of 5 points or more, or when it
                // crosses zero. From 40, an AgitF of 0.43 (43) is held back, but 0.45 (45) is
                // sent.
                if (Mathf.Abs(ap - g.Agit) >= 5 || (ap == 0) != (g.Agit == 0))
                {
                    g.Agit = ap;
                    Gore.Dirty = true;
                }
                // sewing a missing limb back on : the creature stands still beside the doll
                int sp = 0;
                // Sewing needs tracking, a missing arm or leg in the StSneak bits, a soul, no
                // holder, a state other than 9, 10 or 11, and a state that is not hollow.
                if (want && (g.Missing & StSneak) != 0 && !d.Soulless && !held && d.St != 10
                    && d.St != 9 && d.St != 11 && !IsHollow(d.St))
                {
                    Vector3 dpos = at - goreCreaturePos;
                    // Close means within SewReach horizontally and less than 2.2 m apart
                    // vertically.
                    bool close = new Vector3(dpos.x, 0f, dpos.z).magnitude <= SewReach && Mathf.Abs(dpos.y) < 2.2f;
                    bool still;
                    // the host's still time when it is fresh, else the speed estimate
                    if (m.CreatureActor > 0 && m.Host.TickFresh)
                        still = m.Host.StillT > 0.15f;
                    else
                        still = goreCreatureSpeed < 0.6f;
                    if (close && still)
                    {
                        g.SewT += dt;
                        // While sewing, the doll is stunned 0.3 s past now each frame and loses
                        // its path, so it stays put.
                        d.StunUntil = Mathf.Max(d.StunUntil, now + 0.3f);
                        d.Path.Clear();
                        // The sewing time is the configured duration, never under 0.5 s.
                        if (g.SewT >= Mathf.Max(0.5f, Cfg.GoreRecoudreDuree.V))
                        {
                            g.SewT = 0f;
                            int slot = -1;
                            // Restores the lowest missing slot among 0..3; the head bit is never
                            // sewn back. Missing 0b0110 gives slot 1 and leaves 0b0100.
                            for (int i2 = 0; i2 < 4 && slot < 0; i2++)
                            {
                                if ((g.Missing & (1 << i2)) != 0)
                                    slot = i2;
                            }
                            if (slot >= 0)
                            {
                                g.Missing &= ~(1 << slot);
                                Gore.Dirty = true;
                                Gore.SendFx(3, d.Key, slot, 0, at, Vector3.zero, -1);
                                DollParts.HostRemove(d.Key, slot);
                                Plugin.Log.LogInfo("Creature : [Gore] la creature recoud un membre (" + slot
                                    + ") de la poupee " + d.Key);
                            }
                        }
                    }
                    else
                    {
                        // When interrupted, progress drains twice as fast as it builds.
                        g.SewT = Mathf.Max(0f, g.SewT - dt * 2f);
                    }
                    sp = Mathf.RoundToInt(Mathf.Clamp01(g.SewT / Mathf.Max(0.5f, Cfg.GoreRecoudreDuree.V)) * 100f);
                }
                else
                {
                    g.SewT = 0f;
                }
                if (sp != g.Sew)
                {
                    // The network copy changes only on a jump of 8 points or more, or on a reset
                    // to 0. `changed` is set on any difference and is passed to HostBroadcast.
                    if (Mathf.Abs(sp - g.Sew) >= 8 || sp == 0)
                    {
                        g.Sew = sp;
                        Gore.Dirty = true;
                    }
                    changed = true;
                }
            }
            // expire finished markers (host copy)
            for (int i = atrocities.Count - 1; i >= 0; i--)
            {
                if (now - atrocities[i].T > 45f)
                    atrocities.RemoveAt(i);
            }
            Gore.HostBroadcast(dt, changed);
            WallEyes.HostUpdate(m, dt);
        }

        private static void HostImpact(CreatureManager m, ImpactEv e, float now)
        {
            Doll d = Find(e.Key);
            // Missing or dead dolls, states 9, 10 and 11, and dolls already sent for destruction
            // take no wounds.
            if (d == null || !d.Pgo || d.Pgo.dead)
                return;
            if (d.St == 9 || d.St == 11 || d.St == 10 || d.DestroySent)
                return;
            Gore.G g = Gore.Get(d.Key);
            // An armed doll gets TelsarixImpact for every queued hit, before the stain threshold and
            // the 0.25 s spacing are checked.
            if (d.Armed)
                TelsarixImpact(m, d, e.Dv);
            float atinte = Cfg.GoreChocTache.V;
            // The tear threshold is never below the stain threshold.
            float rip = Mathf.Max(atinte, Cfg.GoreChocDechirure.V);
            if (e.Dv >= 3.5f)
                Plugin.Log.LogInfo("Creature : [Gore] choc " + e.Dv.ToString("0.0") + " m/s sur la poupee "
                    + d.Key + " (tache " + atinte.ToString("0.0") + ", dechirure " + rip.ToString("0.0") + ")");
            // Below the stain threshold, or within 0.25 s of this doll's last effect, the hit
            // leaves no wound.
            if (e.Dv < atinte || now - g.LastFx < 0.25f)
                return;
            g.LastFx = now;
            Vector3 c = Center(d);
            Vector3 n = e.N;
            Vector3 dc = e.P - c;
            RaycastHit rh;
            // A ray from the doll's center toward the contact, on the Default layer only, replaces
            // the point and normal when it hits something. Otherwise the normal is turned to face
            // from the contact toward the center.
            if (dc.sqrMagnitude > 0.0001f && Physics.Raycast(c, dc.normalized, out rh, dc.magnitude + 0.3f,
                LayerMask.GetMask("Default"), QueryTriggerInteraction.Ignore))
            {
                n = rh.normal;
                e.P = rh.point;
            }
            else if (Vector3.Dot(n, c - e.P) < 0f)
            {
                n = -n;
            }
            // A hit at or above the tear threshold tears at once. Below it, every third minor
            // wound also tears.
            bool tear = e.Dv >= rip;
            g.Wounds = Mathf.Min(15, g.Wounds + 1);
            Gore.Dirty = true;
            if (!tear)
            {
                g.MinorAcc += 1f;
                if (g.MinorAcc >= 3f)
                {
                    tear = true;
                    g.MinorAcc = 0f;
                }
            }
            // Severity runs 0..100 between the stain threshold and 1.4 times the tear threshold.
            // With stain 4 and tear 8, the span is 7.2, so dv 7.6 gives 3.6 / 7.2 = 50.
            int sev = Mathf.RoundToInt(Mathf.Clamp01((e.Dv - atinte) / Mathf.Max(0.5f, rip * 1.4f - atinte)) * 100f);
            Gore.SendFx(1, d.Key, g.Wounds, sev, e.P, n, -1);
            if (!tear)
                return;
            int killn = KillerOf(d);
            // The hit counts as hard from 1.15 times the tear threshold. PickLimb may return -1,
            // which HostTear ignores.
            int limb = PickLimb(d, g, e.P, e.Dv >= rip * 1.15f);
            // The limb is thrown from the impact toward the center, tilted upward; the normal is
            // used when the two points coincide.
            Vector3 dir = ((c - e.P).sqrMagnitude > 0.0001f ? (c - e.P).normalized : n)
                + Vector3.up * 0.4f;
            HostTear(m, d, limb, dir, 0, killn, 0);
        }

        /// <summary>The actor the game blames for hitting or grabbing this doll last.</summary>
        private static int KillerOf(Doll d)
        {
            // The first current grabber is blamed, else the last grabber; with neither, the result
            // is 0.
            PhysGrabObject pgo = d.Pgo;
            if (pgo && pgo.playerGrabbing != null && pgo.playerGrabbing.Count > 0
                && pgo.playerGrabbing[0] && pgo.playerGrabbing[0].playerAvatar)
                return Net.ActorOf(pgo.playerGrabbing[0].playerAvatar);
            return pgo && pgo.lastPlayerGrabbing ? Net.ActorOf(pgo.lastPlayerGrabbing) : 0;
        }

        /// <summary>Missing limb count of a 4-bit mask ('Gore').</summary>
        private static int Count4(int mask)
        {
            // Only bits 0..3 are counted, so a missing head does not add to the total.
            int n = 0;
            for (int i = 0; i < 4; i++)
            {
                if ((mask & (1 << i)) != 0)
                    n++;
            }
            return n;
        }

        /// <summary>
        /// The limb that comes off ('Gore'): the limb closest to the impact, with a
        /// bit of randomness so the same doll does not always lose the same one. The head
        /// only once Cfg.GoreTeteApres limbs are gone, and on a hard hit or when all four are.
        /// </summary>
        private static int PickLimb(Doll d, Gore.G g, Vector3 at, bool hard)
        {
            int missingReal = Count4(g.Missing);
            // The head is allowed only while the StStalk bits are clear, at least the rounded
            // GoreTeteApres count of limbs is gone, and the hit is hard or all four limbs are
            // missing.
            bool headOk = (g.Missing & StStalk) == 0
                && missingReal >= Mathf.RoundToInt(Cfg.GoreTeteApres.V)
                && (hard || missingReal >= 4);
            int best = -1;
            float bestScore = float.MaxValue;
            for (int limb = 0; limb < 5; limb++)
            {
                if ((g.Missing & (1 << limb)) != 0)
                    continue;
                if (limb == 4 && !headOk)
                    continue;
                // The score is the squared distance from the hit to the joint, or a random value
                // without a visual. It is then scaled by a random 0.75..1.25, so close candidates
                // can swap. With every candidate excluded, the result is -1.
                float dist = d.Vis != null
                    ? (d.Vis.JointWorld(limb) - at).sqrMagnitude
                    : UnityEngine.Random.value;
                dist *= UnityEngine.Random.Range(0.75f, 1.25f);
                if (limb == 4)
                    dist *= 0.6f; // the head comes off a little more easily once it is reached
                if (dist < bestScore)
                {
                    bestScore = dist;
                    best = limb;
                }
            }
            return best;
        }

        /// <summary>
        /// Tears a limb off ('Gore'): the wound is sent to everyone, the limb falls as a
        /// loose part, the cruelty is counted and a torn head takes the soul with it.
        /// </summary>
        private static void HostTear(CreatureManager m, Doll d, int limb, Vector3 dir, int cause, int killer, int holder)
        {
            // Out-of-range or already-missing limbs are ignored, so a second tear of the same limb
            // does nothing.
            if (limb < 0 || limb > 4)
                return;
            Gore.G g = Gore.Get(d.Key);
            if ((g.Missing & (1 << limb)) != 0)
                return;
            float now = Time.time;
            g.Missing |= 1 << limb;
            g.Wounds = Mathf.Min(15, g.Wounds + 2);
            Gore.Dirty = true;
            dirty = true;
            Vector3 c = Center(d);
            Vector3 at = d.Vis != null && d.Vis.Root ? d.Vis.JointWorld(limb) : c;
            // Packs the cause in bits 0..3, wounds (at most 15) in bits 4..7, and the holder from
            // bit 8, with a negative holder sent as 0. Holder 2, wounds 5 and cause 1 give 512 +
            // 80 + 1 = 593.
            Gore.SendFx(0, d.Key, limb, (Mathf.Max(0, holder) << 8) | (Mathf.Min(15, g.Wounds) << 4) | (cause & 0xF),
                at, dir.normalized, -1);
            DollParts.HostSpawn(d.Key, d.Size, limb, at, dir, Gore.Bloody(d.Key));
            // Fires when an arm or leg tear completes the StSneak bits; a limb sewn back and torn
            // again fires it again.
            if (limb != 4 && (g.Missing & StSneak) == StSneak)
            {
                // arms and legs all gone : the body alone is not worth anything
                Gore.SendFx(7, d.Key, 0, 0, c, Vector3.zero, -1);
                Plugin.Log.LogInfo("Creature : [Gore] poupee " + d.Key + " completement demembree : elle ne vaut plus rien");
            }
            bool soul = !d.Soulless;
            string[] parts = { "bras gauche", "bras droit", "jambe gauche", "jambe droite", "TETE" };
            Plugin.Log.LogInfo("Creature : [Gore] poupee " + d.Key + " : " + parts[limb] + " arrache(e) ("
                + (cause == 2 ? "elle s'arrache elle-meme" : cause == 1 ? "trop secouee" : "choc")
                + ")" + (soul ? "" : ", deja sans ame"));
            // Cruelty weighs 4 for a head and 1 for a limb, times 0.3 if the doll is already
            // soulless; a soulless head gives 1.2.
            Gore.HostCruelty(m, (limb == 4 ? 4f : 1f) * (soul ? 1f : 0.3f),
                limb == 4 ? "tete arrachee" : "membre arrache");
            // The marker is kept for 45 s by GoreHostUpdate.
            atrocities.Add(new Atrocity { Key = d.Key, P = c, T = now });
            d.StunUntil = Mathf.Max(d.StunUntil, now + 0.9f);
            d.Path.Clear();
            // Only a head torn off a doll that still had its soul leads to beheading.
            if (limb == 4 && soul)
                HostBehead(m, d, killer, c);
        }

        /// <summary>
        /// Beheading ('Hantise'): a possessing doll hands its soul to the killer and a
        /// new doll is queued; a plain doll simply dies and its soul goes.
        /// </summary>
        private static void HostBehead(CreatureManager m, Doll d, int killer, Vector3 c)
        {
            float now = Time.time;
            if (Hantise.Enabled)
            {
                // A non-negative DebugNext overrides the doll's curse: 1 forces a possessing doll,
                // 0 a plain one. It is reset to -1 on either path.
                bool possessing = Hantise.DebugNext >= 0 ? Hantise.DebugNext == 1 : d.Cursed;
                if (possessing)
                {
                    Hantise.DebugNext = -1;
                    d.Soulless = true;
                    // The soul leaves and rot starts now; burning and drowning are cleared, and a
                    // new doll is queued after the configured delay.
                    d.Rotten = true;
                    d.RotT0 = now;
                    d.Path.Clear();
                    d.BurnUntil = 0f;
                    d.BurnWas = false;
                    d.Drown = 0f;
                    d.BurnNet = false;
                    dirty = true;
                    Orbs.QueueRefill(Cfg.HantiseDelaiNouvelle.V);
                    Plugin.Log.LogInfo("Creature : [Gore] poupee " + d.Key + " DECAPITEE : c'etait une POSSEDANTE, son ame prend "
                        + killer);
                    // The soul passes on only when a killer actor is known; with 0, it just
                    // leaves.
                    if (killer > 0)
                        Hantise.HostStart(m, killer, c);
                    return;
                }
            }
            if (Hantise.DebugNext == 0)
                Hantise.DebugNext = -1;
            // A plain doll loses its soul and any burning or drowning, without rotting.
            d.Soulless = true;
            d.Path.Clear();
            d.BurnUntil = 0f;
            d.BurnWas = false;
            d.Drown = 0f;
            d.BurnNet = false;
            dirty = true;
            Plugin.Log.LogInfo("Creature : [Gore] poupee " + d.Key + " DECAPITEE : elle meurt, son ame s'en va");
        }
    }
}
