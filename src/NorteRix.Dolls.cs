using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace NorteRix
{
    internal static partial class Dolls
    {
        // Poupee possedee : deplacement depuis les entrees de l'hote (marche, course, petit saut anti-collage).
        private static void PossDrive(CreatureManager m, Doll d, Vector3 c, float now)
        {
            HostLogic Host = m.Host;
            Vector3 dir = Vector3.zero; bool sprint = false;
            if (Host.HasInput)
            {
                dir = Quaternion.Euler(0f, Host.InYaw, 0f) * Vector3.ClampMagnitude(new Vector3(Host.InMx, 0f, Host.InMy), 1f);
                sprint = Host.InSprint;
            }
            float dt = Time.deltaTime;
            d.Path.Clear(); d.Scared = false; d.InTele = false;
            Rigidbody rb = d.Pgo ? d.Pgo.rb : null;
            Vector3 vel = rb ? rb.linearVelocity : Vector3.zero, horiz0 = new Vector3(vel.x, 0f, vel.z);
            // grounded/speed calcules une fois ici.
            bool grounded = Grounded(d, c);
            // [Gore] La folie BRIDE la course de la poupee possedee.
            float spd = (sprint ? Cfg.PossCourse.V : Cfg.PossMarche.V) * Gore.SpeedMul(d.Key);
            // Stunned, or airborne and faster than the doll could walk: the current horizontal
            // velocity is kept as possVel, so on landing the drive continues from that momentum
            // instead of snapping to the input.
            if (now < d.StunUntil || (!grounded && horiz0.magnitude > spd + SenseDrift))
            {
                possVel = horiz0; d.Desired = Vector3.zero; possStuckT = 0f; SetSt(d, St.Rest);  // sonnee ou emportee par son propre elan en l'air
                return;
            }
            bool has = dir.sqrMagnitude > 0.01f;
            Vector3 target = has ? dir * spd : Vector3.zero;
            // Speeding up is 22 m/s², releasing is 30 m/s², and in the air both are scaled by
            // 0.45; e.g. a target speed of 4 takes about 0.18 s to reach on the ground and 0.40 s
            // in the air.
            float accel = (has ? 22f : 30f) * (grounded ? 1f : 0.45f); // la poupee a une VRAIE inertie : l'elan se prend, sec au lacher
            possVel = Vector3.MoveTowards(possVel, target, accel * dt);
            // 0.0004 is 0.02 squared, so anything under 0.02 m/s requests no movement.
            d.Desired = possVel.sqrMagnitude > 0.0004f ? possVel : Vector3.zero; // la lenteur : un pas trop court n'a rien demande
            // Bloquee (mur, petit muret) : un petit saut vers l'avant pour se decoller.
            bool trying = has && grounded && horiz0.magnitude < spd * 0.3f;
            // The timer only builds over consecutive frames of trying; one frame with enough speed
            // or no input resets it.
            possStuckT = trying ? possStuckT + dt : 0f;
            // A hop needs 0.3 s of being stuck, at most one every 0.6 s, and only a non-kinematic
            // body.
            if (possStuckT > 0.3f && now >= possHopAt && rb && !rb.isKinematic)
            {
                possHopAt = now + 0.6f; possStuckT = 0f;
                // VelocityChange ignores mass: this adds 2.8 m/s upward and 0.6 m/s forward.
                rb.AddForce(Vector3.up * 2.8f + dir.normalized * 0.6f, ForceMode.VelocityChange); // elan vers le haut et vers l'avant
            }
            SetSt(d, has ? (sprint ? St.Chase : St.Walk) : St.Rest);
        }

        // Saut de la poupee possedee (au sol seulement).
        internal static void HostPossJump()
        {
            Doll d = Find(PossKey);
            if (d == null || !d.Pgo || !d.Pgo.rb || d.Pgo.rb.isKinematic || d.St == St.Dead || Time.time < d.StunUntil) return;
            Vector3 c = Center(d);
            if (!Grounded(d, c)) return;
            // VelocityChange adds 3.4 m/s upward whatever the doll's mass.
            d.Pgo.rb.AddForce(Vector3.up * 3.4f, ForceMode.VelocityChange);   // le petit bond de joie/de fureur
        }

        internal static void HostPossAttack(CreatureManager m)
        {
            Doll d = Find(PossKey); if (d == null || !d.Pgo) return;
            float now = Time.time; Vector3 c = Center(d);
            if (d.St == St.Dead || d.St == St.Broken) return;
            if (now < possNextStab || now < d.StunUntil || d.Locked) return;
            // The cooldown is set before the search, so a miss still costs 0.7 s; a hit replaces
            // it below.
            possNextStab = now + 0.7f;
            MindFrame(m, now);

            // Cible : le joueur le plus proche dans le cone de devant.
            Vector3 fwd = Quaternion.Euler(0f, m.Host.InYaw, 0f) * Vector3.forward;
            // The search starts from the doll's feet, the centre lowered by its radius.
            Vector3 origin = c - Vector3.up * d.R;
            // bestD starts at 9, so a hunter 9 m or more away is never picked even if the range is
            // larger.
            Hunter best = default; bool found = false; float bestD = 9f;
            foreach (Hunter h in hunters)
            {
                Vector3 feet = h.P - Vector3.up;
                Vector3 to = feet - origin; float dy = to.y; to.y = 0f;
                float dist = to.magnitude;
                float range = Cfg.PossPortee.V * (h.Small ? 1.15f : 1f); // la souris est plus petite : portee un peu plus grande
                // Vertical window: from 1.1 m below the doll's feet up to SenseDrift above.
                if (dist > range || dy < -1.1f || dy > SenseDrift) continue;
                // A dot of 0.15 allows about 81° either side of forward; within 0.3 m the
                // direction is not checked.
                if (dist > 0.3f && Vector3.Dot(fwd, to / dist) < 0.15f) continue; // pas devant elle
                if (ExtractionZone.Inside(feet, 0.3f) && !Desertion.BarriersDown) continue; // dans la zone d'extraction protegee
                if (dist < bestD) { bestD = dist; best = h; found = true; }
            }

            // Animation d'attaque envoyee a tous.
            Net.Send(198, new object[] { 85, d.Key }, -1, false);
            if (!found) return;

            // A hit waits at least 0.5 s even if the configured delay is lower.
            possNextStab = now + Mathf.Max(0.5f, Cfg.PossDelaiCoup.V);
            Rigidbody rb = d.Pgo.rb;
            // If the target is almost straight above or below, the lunge falls back to the facing
            // direction.
            Vector3 push = best.P - c; push.y = 0f; push = push.sqrMagnitude > 0.01f ? push.normalized : fwd;
            if (rb && !rb.isKinematic) rb.AddForce(push * 1.6f + Vector3.up * 1.4f, ForceMode.VelocityChange);

            // PETITE SOURIS : la poupee l'eventre ; la mort est enregistree et traitee un peu plus tard.
            if (best.Small && best.Id != 0)
            {
                Vector3 hip = best.P + Vector3.down * 0.85f;
                d.StunUntil = now + 1.6f;
                // The kill is only queued here and falls due 0.7 s later.
                pendingMouseKills.Add(new KeyValuePair<int, float>(best.Id, now + 0.7f));
                Net.Send(198, new object[] { 86, d.Key, best.Id, hip }, -1, true);
                m.Host.SendPingPublic(hip, 0, best.Id, 30f);
                Plugin.Log.LogInfo($"Creature : [Possession] la poupee {d.Key} EVENTRE la souris {best.Id}");
                return;
            }

            // GRANDE ROBE touchee : ralenti + saignement.
            Vector3 hitp = best.P + Vector3.down * 0.2f;
            d.StunUntil = now + 0.35f;
            Net.Send(198, new object[] { 81, d.Key, best.Id, hitp, 1 }, -1, true);
            m.Host.SendPingPublic(hitp, 0, best.Id, 40f);
            Telsarix.HostSnd(Telsarix.SndCackle, c, d.Key);
            Plugin.Log.LogInfo($"Creature : [Possession] la poupee {d.Key} poignarde {best.Id} (ralenti + saignement)");
        }

        // On stoppe la tentative : le bot est relache et la poupee n'est plus detenue.
        private static void BotGrabStop(CreatureManager m)
        {
            if (grabBot != 0 && m != null) m.Bots.Release(grabBot);
            // The hold key is only set on entering phase 2, so earlier phases leave it alone.
            if (grabPhase >= 2 && debugHoldKey != int.MinValue) debugHoldKey = int.MinValue; // la poupee n'est plus detenue
            grabBot = 0; grabPhase = 0; grabSlams = 0;
        }
        // Position (hanche, avant) d'un bot - false = plus la.
        private static bool BotPos(CreatureManager m, int id, out Vector3 p, out Vector3 fwd)
        {
            foreach (KeyValuePair<int, KeyValuePair<Vector3, Vector3>> kv in m.Bots.TargetsDir())
                if (kv.Key == id) { p = kv.Value.Key; fwd = kv.Value.Value; return true; }
            p = fwd = Vector3.zero; return false;
        }

        // Bots : quand la Creature porte une poupee, un bot peut venir l'attraper et la cogner contre un mur.
        private static void BotGrabTick(CreatureManager m, Doll d, float now)
        {
            if (Cfg.BotsAttrapentPoupee == null || !Cfg.BotsAttrapentPoupee.Value || m.Bots.Total <= 0)
            { if (grabPhase != 0) BotGrabStop(m); return; }
            Vector3 c = Center(d), feet = c - Vector3.up * d.R;

            // --- 0 : repos : tirage periodique ---
            if (grabPhase == 0)
            {
                if (now < grabNextCheck || d.St == St.Dead || d.Locked) return;
                // Reessaie toutes les 6-12 s ; chance de DEPART : 60 %.
                grabNextCheck = now + UnityEngine.Random.Range(6f, 12f);
                // Returns 40 % of the time, so a grab starts in 60 % of the draws.
                if (UnityEngine.Random.value > 0.6f) return;
                // Only bots closer than AvoidR are considered; an id of 0 means none was found.
                int pick = 0; float best = AvoidR;
                foreach (KeyValuePair<int, KeyValuePair<Vector3, Vector3>> kv in m.Bots.TargetsDir())
                {
                    if (m.Bots.IsTiny(kv.Key) || m.Bots.IsControlled(kv.Key)) continue;
                    float dd = Vector3.Distance(kv.Value.Key, c);
                    if (dd < best) { best = dd; pick = kv.Key; }
                }
                if (pick == 0) return;
                grabBot = pick; grabPhase = 1; grabT0 = now; grabNextOrder = 0f; grabSlams = 0;
                Plugin.Log.LogInfo($"Creature : [Possession] le bot {m.Bots.NameOf(pick)} essaie d'attraper la poupee ({best:0.0} m)");
                return;
            }

            // --- suivi du bot ---
            if (!BotPos(m, grabBot, out Vector3 bpos, out Vector3 bfwd)) { BotGrabStop(m); return; }
            Vector3 bhand = bpos - Vector3.up * 1.1f; // ses MAINS

            // --- 1 : il court vers la poupee ---
            if (grabPhase == 1)
            {
                if (now - grabT0 > AvoidR) { Plugin.Log.LogInfo("Creature : [Possession] le bot abandonne (trop rapide pour lui)"); BotGrabStop(m); grabNextCheck = now + 8f; return; }
                // The move order is renewed every 0.4 s so the bot follows a moving doll.
                if (now >= grabNextOrder) { grabNextOrder = now + 0.4f; m.Bots.Control(grabBot, feet); }
                Vector3 tt = feet - bhand; tt.y = 0f;
                if (tt.magnitude > 1.3f || Mathf.Abs(feet.y - bhand.y) > 1.5f) return;
                // Il a la poupee dans les mains : on recherche le mur LE PLUS PROCHE (rayons horizontaux).
                grabPhase = 2; grabT0 = now; debugHoldKey = d.Key;
                debugHoldPos = bpos + bfwd * 0.55f; // accrochee AU BOUT des mains du bot
                // Twelve rays 30° apart, up to 7 m; wd shrinks to each hit, so only a closer wall
                // can replace the previous one.
                bool have = false; float wd = 7f;
                for (int i = 0; i < 12; i++)
                {
                    Vector3 dd = Quaternion.Euler(0f, i * 30f, 0f) * Vector3.forward;
                    if (Physics.Raycast(bhand + Vector3.up * 0.9f, dd, out RaycastHit hit, wd, LayerMask.GetMask("Default"), QueryTriggerInteraction.Ignore)
                        && Mathf.Abs(hit.normal.y) < 0.4f) // un mur, pas le sol/les escaliers
                    { wd = hit.distance; grabWall = hit.point; grabWallN = new Vector3(hit.normal.x, 0f, hit.normal.z).normalized; have = true; }
                }
                // The bot stands 1 m out from the wall along its flattened normal, at the height
                // of its hands.
                grabStand = have ? grabWall + grabWallN * 1f : bhand; grabStand.y = bhand.y;
                if (have) m.Bots.Control(grabBot, grabStand); else m.Bots.Release(grabBot);
                // A zero wall point is the "no wall" marker checked in phases 2 and 3.
                if (!have) grabWall = Vector3.zero;
                Net.Send(183, new object[] { m.Bots.NameOf(grabBot) + " t'a ATTRAPEE ! Il t'emporte vers un mur...", 3f }, m.CreatureActor, true);
                Plugin.Log.LogInfo("Creature : [Possession] le bot " + m.Bots.NameOf(grabBot) + " attrape la poupee (mur " + (have ? wd.ToString("0.0") + " m" : "aucun") + ")");
                return;
            }

            // Plus detenue par lui entre-temps ? => on arrete net.
            if (debugHoldKey != d.Key) { BotGrabStop(m); return; }
            Vector3 hold = bpos + bfwd * 0.55f; // TOUJOURS au bout de ses mains

            // --- 2 : il la tient et l'emmene vers le mur ---
            if (grabPhase == 2)
            {
                debugHoldPos = hold;
                bool reached = grabWall != Vector3.zero && (m.Bots.ControlDone(grabBot)
                    || Vector3.Distance(new Vector3(bhand.x, 0f, bhand.z), new Vector3(grabStand.x, 0f, grabStand.z)) < 0.8f);
                // Without a wall the bot holds the doll 4 s, then drops it and waits 10 s before
                // another draw.
                if (grabWall == Vector3.zero && now - grabT0 > 4f) { Plugin.Log.LogInfo("Creature : [Possession] pas de mur : le bot la lache"); BotGrabStop(m); grabNextCheck = now + 10f; return; }
                // After 8 s the slamming starts even if the wall was not reached.
                if (reached || now - grabT0 > 8f)
                {
                    grabPhase = 3; // contre le mur : les COUPS se donnent d'ICI
                    grabNextSlam = now + 0.5f;
                    m.Bots.Control(grabBot, grabStand);
                }
                return;
            }

            // --- 3 : le bot cogne la poupee contre le mur ---
            Vector3 wallStand = grabWall + grabWallN * 0.12f; wallStand.y = bhand.y + 0.9f;
            // Un coup ne DURE PAS : la poupee touche le mur, puis REVIENT dans ses mains.
            if (now < grabSlamUntil)
                debugHoldPos = wallStand;
            else
                debugHoldPos = Vector3.Lerp(hold, grabStand + Vector3.up * 1.1f, 0.3f);
            if (now >= grabNextSlam)
            {
                grabNextSlam = now + 1.1f;
                grabSlamUntil = now + 0.22f;
                grabSlams++;
                BotSlam(m, d);
                // PossKey 0 means the possession ended, for instance by a disarm in BotSlam; six
                // slams 1.1 s apart end the grab about 6 s after the first.
                if (PossKey == 0 || grabSlams >= 6) { BotGrabStop(m); grabNextCheck = now + 12f; } // poupee perdue OU 6 coups
            }
        }

        // Un coup contre le mur : au bout de TelsarixCoups coups, la poupee est desarmee.
        private static void BotSlam(CreatureManager m, Doll d)
        {
            TD t = Td(d); float now = Time.time;
            // Only the reset depends on the 25 s gap; LastHit and Hits++ always run, so a hit more
            // than 25 s after the previous one counts as hit 1 again.
            if (now - t.LastHit > 25f) t.Hits = 0; t.LastHit = now; t.Hits++;
            Gore.HostCruelty(m, Cfg.TelsarixCruauteChoc.V, "poupee possedee cognee contre un mur (bot)");
            // At least one hit; e.g. a config of 2.6 rounds to 3.
            int have = Mathf.Max(1, Mathf.RoundToInt(Cfg.TelsarixCoups.V));
            Plugin.Log.LogInfo($"Creature : [Possession] un bot cogne la poupee contre le mur ({t.Hits}/{have})");
            if (t.Hits >= have)
            {
                // The hold is cleared before disarming so the next grab tick stops at the hold
                // check.
                debugHoldKey = int.MinValue; // plus detenue
                TelsarixDisarm(m, d, Center(d), true);
                return;
            }
            Telsarix.HostSnd(Telsarix.SndHit, Center(d), d.Key);
            if (m.CreatureActor > 0) Net.Send(183, new object[] { $"Il te COGNE contre le mur ! ({t.Hits}/{have}) Encore {have - t.Hits} et il t'arrache ton couteau", 2.5f }, m.CreatureActor, true);
        }

        // Menu de test : met la poupee libre la plus proche en possession (ou termine la possession en cours).
        internal static string DebugPossessNearest()
        {
            CreatureManager m = CreatureManager.I;
            if (m == null || !m.IsHost) return "hote seulement";
            if (!PossEnabled) return "possession desactivee (8i/Possession, gore)";
            if (m.CreatureActor <= 0) return "il faut etre la creature (F11 : Devenir CREATURE)";
            if (PossKey != 0) { PossEnd(m, 4); return "possession terminee"; }
            Vector3 me = m.Monster ? m.Monster.transform.position : Me;
            Doll best = null; float bd = float.MaxValue;
            foreach (Doll d in List)
            {
                string why; if (!CanPossess(d, out why)) continue;
                float dd = Vector3.Distance(me, Center(d));
                if (dd < bd) { bd = dd; best = d; }
            }
            if (best == null) return "aucune poupee libre";
            // The possession cooldown is cleared so the test start is not blocked.
            possCdUntil = 0f;
            PossStart(m, best, "menu de test");
            return $"poupee possedee ({bd:0} m de la Robe)";
        }

        // Senseur : etats libres d'une poupee.
        private static bool FreeState(int st)
        {
            return st == St.Rest || st == St.Walk || st == St.Chase || st == St.Smash || st == St.Roam || st == StWatch || st == StSneak || st == StStalk;
        }

        // Tour des senseurs (rendu + cycle de vie de chaque fantome).
        private static void UpdateSense(CreatureManager m, float dt)
        {
            // The halo only runs for the local creature during a chase phase and without a local
            // Telsarix doll.
            bool want = m.IsLocalCreature && (m.FocusActive || m.FocusLeft >= 0f || m.FocusPreLeft >= 0f) && Telsarix.LocalDoll() == null; // poursuite finie ou poupee locale => le repere s'eteint
            // With nothing wanted and nothing left to fade out there is no work.
            if (!want && senses.Count == 0) return;
            Camera cam = Camera.main; float now = Time.time;
            // Keys refreshed this frame; the others fade out below.
            HashSet<int> seen = new HashSet<int>();
            if (want)
            {
                foreach (Doll d in List)
                {
                    bool poss = PossEnabled && LocalPossible(m); // avec possession : statut connu uniquement
                    if (d.Vis == null || !d.Vis.Root || !d.Pgo || d.Ashed) continue;
                    if (!(poss ? ClientShowPossess(d) : FreeState(d.St))) continue;
                    seen.Add(d.Key);
                    // A missing or destroyed copy is rebuilt; on failure the doll is skipped and
                    // retried next frame.
                    if (!senses.TryGetValue(d.Key, out SenseFx s) || !s.Go) { s = NewSense(d); if (s == null) continue; senses[d.Key] = s; }
                    // Fading in at 2.5 per second takes 0.4 s from zero.
                    s.A = Mathf.MoveTowards(s.A, 1f, dt * 2.5f);
                    s.Col = !poss ? SenseCol : d.Key == Telsarix.SelKey && ClientCanPossess(d, out _)
                        ? new Color(1f, 0.12f, 0.08f)                         // CIBLE SURBRILLANCE rouge vif sang
                        : ClientCanPossess(d, out _) ? SenseCol               // VERT : poupee libre, possable
                        : new Color(0.5f, 0.5f, 0.55f);                    // GRIS : non possable
                    // Keep the fantom aligned with the real doll every frame while the original model is visible.
                    // If the real doll is hidden, fall back to its replicated motion.
                    if (d.Vis.Root.activeInHierarchy)
                        for (int si = 0; si < s.Src.Length && si < s.Dst.Length; si++)
                            if ((bool)s.Src[si] && (bool)s.Dst[si] && si != 0)
                            { s.Dst[si].localPosition = s.Src[si].localPosition; s.Dst[si].localRotation = s.Src[si].localRotation; s.Dst[si].localScale = s.Src[si].localScale; }
                    Vector3 pos; Quaternion rot;
                    if (d.Vis.Root.activeInHierarchy) { pos = d.Vis.Root.transform.position; rot = d.Vis.Root.transform.rotation; }
                    else
                    {
                        pos = Center(d) - Vector3.up * d.R;
                        Vector3 mv = d.Vel; mv.y = 0f;
                        // Below 0.05 squared speed the previous rotation is kept, so a still doll
                        // does not spin.
                        rot = mv.sqrMagnitude > 0.05f ? Quaternion.LookRotation(mv.normalized) : s.Go.transform.rotation;
                    }
                    // Derive : le repere n'est pas un raycast (sans possession, il flotte jusqu'a 1.5 m du point vrai).
                    float ph = now * 0.18f;
                    // Perlin output around 0..1, minus 0.5 and times 3, gives roughly ±1.5 m per
                    // horizontal axis; with possession active there is no drift.
                    Vector3 drift = poss ? Vector3.zero : new Vector3(Mathf.PerlinNoise(s.Seed, ph) - 0.5f, 0f, Mathf.PerlinNoise(ph, s.Seed + 7.3f) - 0.5f) * 3f;
                    Vector3 tgt = pos + drift; float k = 1f;
                    if (cam) // distance apparente plafonnee au plan de coupe de la camera
                    {
                        Vector3 cp = cam.transform.position; float dd = Vector3.Distance(cp, tgt), dmax = Mathf.Max(2f, cam.farClipPlane * 0.8f);
                        // The target is pulled in to dmax and the scale shrinks by the same
                        // factor, so the apparent size is kept; e.g. far clip 100 gives dmax 80,
                        // and a target 160 m away gets k = 0.5 and is drawn at 80 m at half scale.
                        k = dd > dmax ? dmax / dd : 1f; tgt = cp + (tgt - cp) * k; // drift conserve (meme facteur d'echelle)
                    }
                    s.Go.transform.SetPositionAndRotation(tgt, rot);
                    s.Go.transform.localScale = s.Scale * k;
                }
            }
            // Extinction (poupee perdue ou plus visible) + vie du materiau.
            foreach (int key in new List<int>(senses.Keys))
            {
                SenseFx s = senses[key];
                if (!s.Go) { KillSense(s); senses.Remove(key); continue; }
                if (!seen.Contains(key)) s.A = Mathf.MoveTowards(s.A, 0f, dt * 3f);
                // An entry is removed only once fully faded and not seen this frame; fading out at
                // 3 per second takes about 0.33 s.
                if (s.A <= 0f && !seen.Contains(key)) { KillSense(s); senses.Remove(key); continue; }
                float pulse = 0.8f + 0.2f * Mathf.Sin(now * 2.2f + s.Seed); // pulsation douce comme les auras
                // An alpha of zero means no colour was set yet.
                Color col = s.Col.a > 0f ? s.Col : SenseCol;
                // The red selection colour is recognised by its values (r 1, g 0.12), so changing
                // that literal in the colour choice also changes this test.
                bool torture = col.r > 0.9f && col.g < 0.2f; // cible rouge : plus opaque, pulsation rapide
                // Normal halos pulse between about 0.34 and 0.42 alpha times A; the red target
                // between about 0.53 and 0.75.
                s.Mat.SetColor("_Color", new Color(col.r, col.g, col.b, (torture ? 0.75f : 0.42f) * s.A * (torture ? 0.85f + 0.15f * Mathf.Sin(now * 7f) : pulse)));
            }
        }
        private static SenseFx NewSense(Doll d)
        {
            try
            {
                // The search runs only once; if the shader is missing, every later call returns
                // null and no halo is created.
                if (!auraShaderSearched) { auraShaderSearched = true; auraShader = Shader.Find("Hidden/Internal-Colored"); }
                if (!auraShader) return null;
                GameObject go = UnityEngine.Object.Instantiate(d.Vis.Root);
                go.name = "CreatureSensPoupee";
                // The copy may come from an inactive doll.
                go.SetActive(true); // la copie peut heriter d'une poupee inactive
                // Additive blend (SrcAlpha, One), no depth write and ZTest Always draw the copy
                // through walls; queue 3161 puts it after the standard transparent queue.
                Material mat = new Material(auraShader) { hideFlags = HideFlags.HideAndDontSave, renderQueue = 3161 };
                mat.SetInt("_SrcBlend", (int)BlendMode.SrcAlpha); mat.SetInt("_DstBlend", (int)BlendMode.One);
                mat.SetInt("_Cull", (int)CullMode.Off); mat.SetInt("_ZWrite", 0); mat.SetInt("_ZTest", (int)CompareFunction.Always);
                mat.SetColor("_Color", new Color(SenseCol.r, SenseCol.g, SenseCol.b, 0f));
                HolyFire.Whiten(go);
                foreach (Renderer rd in go.GetComponentsInChildren<Renderer>(true))
                { rd.sharedMaterial = mat; rd.enabled = true; rd.shadowCastingMode = ShadowCastingMode.Off; rd.receiveShadows = false; }
                // Lights on the copy are turned off so the halo does not light the scene.
                foreach (Light li in go.GetComponentsInChildren<Light>(true)) li.enabled = false;
                // The seed uses the low 10 bits of the key; the copy is 6 % larger than the doll.
                return new SenseFx { Go = go, Mat = mat, Seed = (d.Key & 1023) * 0.731f + 3.1f, Scale = go.transform.localScale * 1.06f,
                    Src = d.Vis.Root.GetComponentsInChildren<Transform>(true), Dst = go.GetComponentsInChildren<Transform>(true) };
            }
            catch (Exception e) { Plugin.Log.LogWarning($"Creature : [Poupee] halo vert impossible ({e.Message})"); return null; }
        }

        // LocalPossible : la Creature locale, sans poupee de Telsarix en main.
        private static bool LocalPossible(CreatureManager m)
        {
            return m.IsLocalCreature && Telsarix.LocalDoll() == null;
        }
        private static void KillSense(SenseFx s)
        {
            if (s.Go) UnityEngine.Object.Destroy(s.Go);
            if (s.Mat) UnityEngine.Object.Destroy(s.Mat);
        }
        private static void ClearSenses()
        {
            foreach (SenseFx s in senses.Values) KillSense(s);
            senses.Clear();
        }

        // --- Poupees de Telsarix ---
        private static TD Td(Doll d)
        {
            // Per-doll data is created on first use.
            if (!tds.TryGetValue(d.Key, out TD t)) { t = new TD(); tds[d.Key] = t; }
            return t;
        }

        internal static void TelsarixClear()
        {
            tds.Clear(); armedLast.Clear(); telsarixLevel = null; telsarixInitial = false; telsarixFreeCdUntil = 0f;
            PossClear();
        }

        private static int ArmedCount()
        {
            // Toutes les poupees armees encore vivantes.
            int n = 0;
            foreach (Doll d in List) if (d.Armed && d.Pgo && !d.Pgo.dead) n++;
            return n;
        }
        private static int HunterCount(CreatureManager m)
        {
            int n = 0; // joueurs hors Creature + bots
            // Counts players other than the creature's actor, plus every bot.
            if (GameDirector.instance) foreach (PlayerAvatar p in GameDirector.instance.PlayerList) if (p && Net.ActorOf(p) != m.CreatureActor) n++;
            foreach (int b in m.Bots.Ids()) n++;
            return n;
        }
        // Couteaux armes : plafond a la config, +1 des l'acte 2, +1 a l'acte 4, +1 pour les gros effectifs.
        private static int ArmedCap(CreatureManager m)
        {
            int st = Gore.Stage;
            // E.g. TelsarixMax 2 at stage 4 with four hunters gives 5.
            int cap = Mathf.RoundToInt(Cfg.TelsarixMax.V);
            if (st >= 2) cap++;
            if (st >= 4) cap++;
            if (st >= 2 && HunterCount(m) >= 4) cap++;
            return cap;
        }
        // Plafond de couteaux en jeu (au sol + armes).
        private static int KnifeCap()
        {
            // E.g. TelsarixCouteaux 3 at stage 2 gives 6; callers count ground knives plus armed
            // dolls against it.
            return Mathf.RoundToInt(Cfg.TelsarixCouteaux.V) + 1 + Gore.Stage;
        }

        // Une poupee peut-elle prendre un couteau maintenant ? Jamais si morte, sans ame, capturee,
        // deja armee, verrouillee, en feu, dans un etat bloquant ou connue brisee/mimic.
        private static bool CanArm(Doll d)
        {
            if (!d.Pgo || d.Pgo.dead || d.Soulless || d.Captured || d.Armed || d.Locked) return false;
            if (d.BurnUntil > Time.time || d.St == St.Dead || d.St == St.Broken || d.St == St.Locked || d.St == St.Air || IsHollow(d.St)) return false;
            Gore.G gm = Gore.Peek(d.Key); // memoire numerique
            // Refused when both low bits of Missing are set or when all StSneak bits are set.
            return gm == null || ((gm.Missing & 3) != 3 && (gm.Missing & StSneak) != StSneak); // connue brisee ou mimic = jamais
        }
        private static void Arm(Doll d, string why)
        {
            d.Armed = true; d.Fury = false;
            dirty = true; d.Cursed = false;
            // A freshly armed doll waits 8 s before its first stab.
            Td(d).NextStab = Time.time + 8f;
            Td(d).FleeUntil = 0f; Td(d).FuryUntil = 0f; Td(d).VengefulUntil = 0f;
            Telsarix.HostSnd(Telsarix.SndPick, Center(d), d.Key);
            Plugin.Log.LogInfo($"Creature : [Telsarix] la poupee {d.Key} est ARMEE ({why}) : {ArmedCount()}/{ArmedCap(CreatureManager.I)}");
        }
        private static void TelsarixDisarm(CreatureManager m, Doll d, Vector3 c, bool byImpact)
        {
            if (!d.Armed) return;
            // A possessed doll returns before its own knife state is reset; PossEnd gets 1 for an
            // impact, 3 otherwise.
            if (d.Key == PossKey) // la poupee POSSEDEE : la possession prend fin.
            {
                if (byImpact) d.StunUntil = Mathf.Max(d.StunUntil, Time.time + 1.6f);
                PossEnd(m, byImpact ? 1 : 3); return;
            }
            d.Armed = false; d.Fury = false; dirty = true;
            armedLast.Remove(d.Key);
            // Le couteau tombe au sol.
            Telsarix.HostDropKnife(c, 20f);
            // A disarmed doll stays vengeful 120 s and its hit count starts over.
            Td(d).VengefulUntil = Time.time + 120f; Td(d).FuryUntil = 0f; Td(d).Hits = 0;
            if (byImpact)
            {
                d.StunUntil = Mathf.Max(d.StunUntil, Time.time + 1.6f);
                Plugin.Log.LogInfo($"Creature : [Telsarix] la poupee {d.Key} lache son couteau (projetee)");
            }
            else Plugin.Log.LogInfo($"Creature : [Telsarix] la poupee {d.Key} perd son couteau");
        }
        // Une poupee qui arrive peut deja etre armee (des l'acte 2, plus souvent aux actes suivants).
        private static void TelsarixOnNew(CreatureManager m, Doll d)
        {
            if (Autonomous && Telsarix.Enabled && Telsarix.Placed && Gore.Stage >= 2 && CanArm(d)
                && ArmedCount() < ArmedCap(m) && Telsarix.Knives.Count + ArmedCount() < KnifeCap())
            {
                // E.g. a config of 0.2 at stage 4 gives a 0.4 chance.
                float p = Cfg.TelsarixArriveeArmee.V + (Gore.Stage >= 3 ? 0.1f : 0f) + (Gore.Stage >= 4 ? 0.1f : 0f);
                if (UnityEngine.Random.value < p) Arm(d, "arrive deja armee");
            }
        }
    }
}
