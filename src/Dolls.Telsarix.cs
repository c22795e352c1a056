using System.Collections.Generic;
using UnityEngine;

namespace NorteRix {
    internal static partial class Dolls {
        // === La Telsarix (pivot.md PIVOT 8i) ============================================
        static void TelsarixHostUpdate(CreatureManager m, float dt) {
            string lvl = CreatureManager.CurrentLevelId();
            // A new level wipes all Telsarix state and restarts the 5 s placement delay and the 45 s
            // first-arming delay.
            if (telsarixLevel != lvl) { TelsarixClear(); Telsarix.HostReset(); telsarixLevel = lvl; telsarixT0 = Time.time; }
            if (!Telsarix.Enabled) {
                if (PossKey != 0) PossEnd(m, 4); // l'hote a coupe la Telsarix : on rend ses poupees
                foreach (Doll d in List) {
                    if (d.Armed || d.Locked) {
                        d.Armed = false; d.Locked = false; d.Fury = false; dirty = true;
                        if (d.Pgo && d.Pgo.rb) d.Pgo.rb.isKinematic = false;
                    }
                }
                // Runs only while knives or chests remain, so the reset happens once and not every
                // frame.
                if (Telsarix.Knives.Count > 0 || Telsarix.Chests.Count > 0) { Telsarix.HostReset(); Telsarix.HostTick(99f); }
                return;
            }
            if (!Telsarix.Placed) {
                if (List.Count == 0 || !m.Active || Time.time - telsarixT0 < 5f) return;
                Telsarix.HostPlace(m); // les coffres d'abord : les migrations peuvent armer
            }
            float now = Time.time;
            PossHostTick(m, now);

            // Celles qui ont disparu ou sont mortes : leur couteau tombe la ou elles etaient
            if (armedLast.Count > 0) {
                // Iterates a copy of the keys because entries are removed inside the loop.
                foreach (int k in new List<int>(armedLast.Keys)) {
                    Doll d = Find(k);
                    if (d == null || !d.Pgo || d.Pgo.dead) {
                        Vector3 lastAt = armedLast[k]; armedLast.Remove(k);
                        Telsarix.HostDropKnife(lastAt, 20f); // PIVOT 8k c4 : le couteau est perdu la
                    }
                }
            }

            // Chaque poupee armee : regardee ou non, dernier endroit connu, couteau perdu
            // si elle n'a plus de quoi le tenir, et sa furie (PIVOT 8k c2, retour c4).
            foreach (Doll d in List) {
                // Watched means seen within the last 0.3 s, the same window TelsarixMute uses. Held
                // or locked dolls never count.
                bool watchedNow = d.Armed && !d.Locked && d.St != 4 && now - d.WatchedAt < 0.3f;
                if (watchedNow != d.Watched) { d.Watched = watchedNow; dirty = true; }
                if (d.Armed && d.Pgo) {
                    Vector3 c = Center(d);
                    // Locked dolls keep their last free position, so one that vanishes while
                    // locked drops its knife where it was before the lock.
                    if (!d.Locked) armedLast[d.Key] = c;
                    Gore.G g = Gore.Peek(d.Key);
                    // The gore check needs both low bits of Missing set. A held doll does not lose
                    // its knife here.
                    if (!d.Locked && (d.Soulless || d.St == 9 || d.St == 11
                        || IsHollow(d.St) || (g != null && (g.Missing & 3) == 3))) {
                        TelsarixDisarm(m, d, c, false);
                        // Skips the fury update, since the doll is no longer armed.
                        continue;
                    }
                    bool fury = now < Td(d).FuryUntil && !d.Locked;
                    if (fury != d.Fury) { d.Fury = fury; dirty = true; }
                }
            }
            // PIVOT 8l, Regle 2 : les poupees en attente (menu de test) s'arment des
            // qu'une poupee apparait pres du point demande.
            for (int i = pendingArmed.Count - 1; i >= 0; i--) {
                KeyValuePair<Vector3, float> p = pendingArmed[i];
                // Test requests expire after 8 s.
                if (now - p.Value > 8f) { pendingArmed.RemoveAt(i); continue; }
                Doll hit = null;
                // Only a doll within 2.5 m of the requested point is armed, the nearest one.
                float best = 2.5f;
                foreach (Doll d in List) {
                    if (!CanArm(d)) continue;
                    float dd = Vector3.Distance(Center(d), p.Key);
                    if (dd < best) { best = dd; hit = d; }
                }
                // First stab no sooner than 6 s after arming.
                if (hit != null) { Arm(hit, "menu de test (apparue armee)"); Td(hit).NextStab = now + 6f; pendingArmed.RemoveAt(i); }
            }

            // PIVOT 8l, l'apparition : la premiere poupee armee de la manche
            if (Autonomous && !telsarixInitial && now - telsarixT0 > 45f && now >= telsarixCheckAt) {
                telsarixCheckAt = now + 2f; // pas de nouveau passage avant 2 s
                if (ArmedCount() >= ArmedCap(m)) telsarixInitial = true; // il y en a deja une
                else if (ArmUnseen(m)) telsarixInitial = true;
            }

            // PIVOT 8l, la pioche : une poupee qui passe sur un couteau a terre peut le
            // ramasser, plus volontiers quand le gore monte ou qu'elle veut se venger.
            if (Autonomous && Telsarix.Knives.Count > 0 && ArmedCount() < ArmedCap(m)) {
                foreach (Doll d in List) {
                    if (!CanArm(d)) continue;
                    TD td = Td(d);
                    if (now < td.NextPick) continue; // 8 s sans ramasser : prise lente
                    // The doll's feet: center lowered by its radius.
                    Vector3 pk = Center(d) - Vector3.up * d.R;
                    for (int i = 0; i < Telsarix.Knives.Count; i++) {
                        Telsarix.Knife k = Telsarix.Knives[i];
                        if (now < k.DormantUntil) continue;
                        Vector3 off = k.Pos - pk;
                        Vector2 flat = new Vector2(off.x, off.z);
                        // A knife is in reach within 0.6 m horizontally and 0.8 m vertically.
                        if (flat.sqrMagnitude > 0.6f * 0.6f || Mathf.Abs(off.y) > 0.8f) continue;
                        // The pick cooldown starts even when the roll fails, so a miss costs 8 s.
                        td.NextPick = now + 8f;
                        // 90% chance once gore reaches stage 1 or while vengeful, otherwise 50%.
                        float chance = Gore.Stage >= 1 || now < td.VengefulUntil ? 0.9f : 0.5f;
                        if (Random.value < chance) {
                            // Index i is still valid because the loop breaks right after the list
                            // changes.
                            Telsarix.HostTakeKnife(i);
                            Arm(d, "ramasse un couteau de l'ombre");
                        }
                        break; // un couteau par passe et par poupee
                    }
                    if (ArmedCount() >= ArmedCap(m)) break;
                }
            }

            // Un coffre : une poupee armee qu'on porte jusqu'a sa bouche y est enfermee
            // (pivot.md 8i). Un coffre deja ferme n'en prend pas d'autre.
            foreach (Doll d in List) {
                // Only dolls currently held (state 4) can be shut in a chest.
                if (!d.Armed || d.Locked || d.St != 4 || !d.Pgo) continue;
                Vector3 c = Center(d);
                foreach (Telsarix.Chest ch in Telsarix.Chests) {
                    if (ch.Closed) continue;
                    // The doll must come within 1 m of the mouth.
                    if ((c - ch.Mouth).sqrMagnitude <= 1f) {
                        TelsarixLock(m, d, ch); break;
                    }
                }
            }

            // Coffre ferme : il cogne, s'ouvre seul au bout du delai, ou la creature le
            // libere en restant immobile contre lui jusqu'a remplir la jauge (PIVOT 8i)
            Vector3 us = Vector3.zero; bool usOk = false, usFresh = false;
            if (m.MonsterSpawned && m.Monster && m.CreatureActor > 0) {
                EnemyNavMeshAgent ag = m.Monster.enemy ? m.Monster.enemy.NavMeshAgent : null;
                // Uses the navmesh agent's position when there is one, otherwise the monster's.
                us = ag ? ((Component)ag).transform.position : ((Component)m.Monster).transform.position;
                // Freeing counts only on a fresh tick with the creature still for more than 0.15
                // s.
                usOk = true; usFresh = m.Host.TickFresh && m.Host.StillT > 0.15f;
            }
            foreach (Telsarix.Chest ch in Telsarix.Chests) {
                if (!ch.Closed) continue;
                Doll d = Find(ch.Key);
                // The doll is gone or dead: the chest drops its key.
                if (d == null || !d.Pgo || d.Pgo.dead) { ch.Key = 0; Telsarix.HostMarkDirty(); continue; }
                // Knocks every 6 s. The first knock comes 4 s after the lock.
                if (now >= ch.NextKnock) { ch.NextKnock = now + 6f; m.Host.SendPingPublic(ch.Pos + Vector3.up * 0.4f, 0, 0, float.MaxValue); }
                if (now - ch.LockedAt >= Telsarix.LockDuration) { TelsarixUnlock(m, d, ch, false); continue; }
                float before = ch.Free;
                // The creature must be within 1.7 m horizontally and 2 m vertically, and outside
                // the cooldown after its last liberation.
                bool near = usOk && now >= telsarixFreeCdUntil
                    && new Vector2(us.x - ch.Pos.x, us.z - ch.Pos.z).magnitude <= 1.7f
                    && Mathf.Abs(us.y - ch.Pos.y) < 2f;
                // With TelsarixLiberation at 3 the gauge fills in 3 s of standing still. The 0.5 s
                // floor caps the fill speed. Away from the chest it drains at 0.6 per second, so a
                // full gauge empties in about 1.7 s.
                if (near && usFresh) ch.Free += dt / Mathf.Max(0.5f, Cfg.TelsarixLiberation.V);
                else ch.Free = Mathf.Max(0f, ch.Free - dt * 0.6f);
                // Marks the chest dirty only when the gauge crosses a tenth or reaches zero. Going
                // from 0.34 to 0.36 sends an update; going from 0.31 to 0.33 does not.
                if (Mathf.Abs(ch.Free - before) > 0f && (Mathf.FloorToInt(ch.Free * 10f) != Mathf.FloorToInt(before * 10f) || ch.Free == 0f)) Telsarix.HostMarkDirty();
                if (ch.Free >= 1f) TelsarixUnlock(m, d, ch, true);
            }
            Telsarix.HostTick(dt);
        }

        // === La premiere poupee armee de la manche =====================================
        // La plus eloignee des joueurs, de preference hors de leur vue.
        static bool ArmUnseen(CreatureManager m) {
            MindFrame(m, Time.time);
            Doll best = null; float bestScore = float.MinValue;
            int mask = LayerMask.GetMask("Default");
            foreach (Doll d in List) {
                if (!CanArm(d)) continue;
                Vector3 c = Center(d);
                float nearest = 99f; bool sight = false;
                foreach (Hunter h in hunters) {
                    float dist = Vector3.Distance(h.P, c);
                    nearest = Mathf.Min(nearest, dist);
                    if (dist < 20f && !Physics.Linecast(c + Vector3.up * 0.2f, h.P, mask, QueryTriggerInteraction.Ignore)) sight = true;
                }
                // Score is distance capped at 40, minus 30 if seen within 20 m, plus up to 5 at
                // random. An unseen doll 40 m away scores 40 to 45; a seen one 15 m away scores
                // -15 to -10. With no hunters every doll scores 40 plus the random part.
                float score = Mathf.Min(nearest, 40f) - (sight ? 30f : 0f) + Random.Range(0f, 5f);
                if (score > bestScore) { bestScore = score; best = d; }
            }
            if (best == null) return false;
            Arm(best, "la premiere de la manche");
            return true;
        }

        // === Telsarix : l'enfermement dans un coffre (pivot.md 8i) =======================
        // Une poupee portee jusqu'au coffre y est retenue, vivante mais hors du jeu.
        static void TelsarixLock(CreatureManager m, Doll d, Telsarix.Chest ch) {
            float now = Time.time;
            // Holder and possession are read before SetSt and the Holder reset clear them.
            // HostRelease and PossEnd below depend on them.
            int by = d.Holder;
            bool wasP = d.Key == PossKey;
            ch.Key = d.Key; ch.LockedAt = now; ch.Locker = by; ch.Free = 0f; ch.NextKnock = now + 4f;
            d.Locked = true; d.Fury = false; d.Path.Clear(); dirty = true;
            SetSt(d, 0); d.Holder = 0;
            Gore.G g = Gore.Get(d.Key);
            g.AgitF = 0f; g.ShakePart = 0f; g.WasHeld = false;
            Td(d).FuryUntil = 0f; Td(d).Hits = 0;
            if (Cfg.TelsarixCruauteCoffre.V > 0f) Gore.HostCruelty(m, Cfg.TelsarixCruauteCoffre.V, "telsarix enfermee dans un coffre");
            Telsarix.HostRelease(by, 0);
            TelsarixHoldLocked(d);
            Telsarix.HostSnd(3, ch.Pos + Vector3.up * 0.4f, 0);
            Telsarix.HostMarkDirty();
            if (wasP) PossEnd(m, 2); // la poupee possedee : la possession prend fin
            else if (m.CreatureActor > 0) Net.Send(183, new object[] { "Ils ont ENFERME une de tes enfants dans un coffre. Tu l'entends cogner : reste immobile contre le coffre pour l'ouvrir.", 5f }, m.CreatureActor, true);
            Plugin.Log.LogInfo($"Creature : [Telsarix] la poupee {d.Key} est enfermee dans un coffre par {by} ({Telsarix.LockDuration:0} s)");
        }

        // Clouee au centre du coffre
        static void TelsarixHoldLocked(Doll d) {
            Telsarix.Chest ch = null;
            foreach (Telsarix.Chest c in Telsarix.Chests) if (c.Key == d.Key) { ch = c; break; }
            // No chest holds this doll, or it has no body: it is released and physics is restored.
            if (ch == null || !d.Pgo) { d.Locked = false; dirty = true; if (d.Pgo && d.Pgo.rb) d.Pgo.rb.isKinematic = false; return; }
            Rigidbody rb = d.Pgo.rb; Vector3 sp = ch.Inside;
            // Velocities are zeroed only on the first switch to kinematic. Both the body and the
            // transform are moved so the doll stays pinned every frame.
            if (rb) { if (!rb.isKinematic) { rb.linearVelocity = Vector3.zero; rb.angularVelocity = Vector3.zero; rb.isKinematic = true; } rb.position = sp; }
            ((Component)d.Pgo).transform.position = sp;
            d.Desired = Vector3.zero; d.Path.Clear(); NoImpacts(d);
        }

        // Elle sort sur son couvercle (PIVOT 8i)
        static void TelsarixUnlock(CreatureManager m, Doll d, Telsarix.Chest ch, bool byCreature) {
            float now = Time.time;
            int locker = ch.Locker;
            ch.Key = 0; ch.Free = 0f;
            d.Locked = false; dirty = true;
            Rigidbody rb = d.Pgo ? d.Pgo.rb : null;
            // elle sort DU COFFRE : projetee devant lui, en l'air
            Vector3 at = ch.Pos + ch.Fwd * 0.65f + Vector3.up * 0.55f;
            if (rb) { rb.isKinematic = false; rb.position = at; rb.linearVelocity = ch.Fwd * 2.4f + Vector3.up * 2.6f; }
            if (d.Pgo) ((Component)d.Pgo).transform.position = at;
            // Furie (pivot.md 8j) : une poupee armee se venge de celui qui l'a enfermee
            TD td = Td(d);
            bool armed = d.Armed;
            // Fury only for an armed doll. A negative setting clamps to zero, which leaves Fury
            // false.
            td.FuryUntil = armed ? now + Mathf.Max(0f, Cfg.TelsarixFurie.V) : 0f;
            td.Avenge = armed ? locker : 0;
            // Lets the freed doll stab at once.
            td.NextStab = now;
            td.FleeUntil = 0f;
            d.Fury = td.FuryUntil > now;
            d.StunUntil = now + 0.5f;
            d.Path.Clear();
            Telsarix.HostSnd(4, ch.Pos + Vector3.up * 0.4f, d.Key);
            Telsarix.HostMarkDirty();
            if (byCreature) {
                // Cooldown before the creature can start filling another chest.
                telsarixFreeCdUntil = now + Mathf.Max(0f, Cfg.TelsarixLiberationDelai.V);
                m.Host.RevealBriefly(3f); // la creature est revelee un instant
                if (m.CreatureActor > 0) Net.Send(183, new object[] { armed ? "Ton enfant est LIBRE, et elle se venge. Ils t'ont vue un instant." : "Ton enfant est LIBRE. Ils t'ont vue un instant.", 4f }, m.CreatureActor, true);
            }
            if (locker > 0) Net.Send(183, new object[] { armed ? "Le couvercle a saute : elle est LIBRE... et elle vient pour TOI." : "Le couvercle a saute : la poupee s'est liberee du coffre.", 4f }, locker, true);
            Plugin.Log.LogInfo($"Creature : [Telsarix] la poupee {d.Key} sort du coffre ({(byCreature ? "ouvert par la creature" : "elle s'est liberee")}) : furie contre {locker}");
        }

        // Une poupee en furie qu'on porte s'echappe des mains de celui qui la tient
        static void TelsarixHeld(CreatureManager m, Doll d, float now) {
            TD td = Td(d);
            if (!d.Fury || now < td.NextSlip || d.Holder <= 0) return;
            // Slips from the holder's hands at most every 0.6 s.
            td.NextSlip = now + 0.6f;
            Telsarix.HostRelease(d.Holder, 1);
            Telsarix.HostSnd(6, Center(d), d.Key);
        }

        // Une poupee armee cognee contre un mur : au bout de plusieurs coups, on lui
        // arrache son couteau.
        static void TelsarixImpact(CreatureManager m, Doll d, float dv) {
            if (!Telsarix.Enabled || !d.Armed || d.Locked) return;
            // The impact must reach 85% of GoreChocTache.
            if (dv < Cfg.GoreChocTache.V * 0.85f || KillerOf(d) == 0) return;
            TD td = Td(d); float now = Time.time;
            // Hits less than 0.45 s apart count once.
            if (now - td.LastHit < 0.45f) return; // pas double-compte
            // After 25 s without a hit the count starts over.
            if (now - td.LastHit > 25f) td.Hits = 0; // les coups anciens ne comptent plus
            td.LastHit = now; td.Hits++;
            Gore.HostCruelty(m, Cfg.TelsarixCruauteChoc.V, "telsarix cognee contre un mur");
            // At least one hit. A setting of 2.6 rounds to 3.
            int need = Mathf.Max(1, Mathf.RoundToInt(Cfg.TelsarixCoups.V));
            Plugin.Log.LogInfo($"Creature : [Telsarix] la poupee {d.Key} est cognee ({td.Hits}/{need})");
            if (d.Key == PossKey && td.Hits < need && m.CreatureActor > 0) Net.Send(183, new object[] { string.Format("Ils te COGNENT contre un mur ! ({0}/{1}) Encore {2} et ils t'arrachent ton couteau", td.Hits, need, need - td.Hits), 2.5f }, m.CreatureActor, true);
            if (td.Hits >= need) TelsarixDisarm(m, d, Center(d), true);
            else { Telsarix.HostSnd(8, Center(d), d.Key); d.StunUntil = Mathf.Max(d.StunUntil, now + 0.5f); }
        }

        // Un joueur que la Telsarix peut viser
        static bool TelsarixEligible(CreatureManager m, Hunter h) {
            if (h.Small) return false;
            if (m.Host.LastStandLeft >= 0f) return false;
            // Hunter positions are one metre above the body point used for distances here.
            Vector3 head = h.P - Vector3.up;
            if (ExtractionZone.Inside(head, 0.3f) && !Desertion.BarriersDown) return false;
            for (int i = 0; i < m.Bodies.Count; i++) {
                // A player within 2.4 m of a body is skipped.
                if ((m.Bodies[i].Pos - head).sqrMagnitude < 2.4f * 2.4f) return false; // un corps a cote
            }
            return true;
        }

        // Retourne 1 (poupee prise), 2 (fuite) ou 0 (rien)
        static int TelsarixAct(CreatureManager m, Doll d, Vector3 c, float now, float dt) {
            if (!Telsarix.Enabled) return 0;
            TD td = Td(d);
            MindFrame(m, now);
            bool fury = now < td.FuryUntil;

            // La sentinelle (PIVOT 8j) : sous le regard d'un joueur, elle s'arrete net.
            // La furie passe outre.
            if (!fury && WatchedByAnyone(d, c)) {
                d.WatchedAt = now;
                if (d.St != StWatch) { SetSt(d, StWatch); d.Path.Clear(); }
                d.Desired = Vector3.zero;
                Rigidbody rbw = d.Pgo ? d.Pgo.rb : null;
                // Damps only horizontal speed, by 40% per call, so the doll still falls.
                if (rbw && !rbw.isKinematic) { Vector3 vw = rbw.linearVelocity; rbw.linearVelocity = new Vector3(vw.x * 0.6f, vw.y, vw.z * 0.6f); }
                return 1;
            }
            // Returns 2 while fleeing from where the victim stood. Fury overrides this.
            if (!fury && now < td.FleeUntil) { d.Threat = td.VictimP; return 2; } // elle decampe du lieu du coup

            // Le chasseur a poignarder : le plus proche, ou celui dont elle se venge
            bool got = false; Hunter hunter = default; float score = float.MaxValue;
            float bodyZ = c.y - d.R;
            foreach (Hunter h in hunters) {
                Hunter hh = h;
                if (!TelsarixEligible(m, hh)) continue;
                float dist = Vector3.Distance(hh.P - Vector3.up, c);
                // More than 4 m of height apart counts as another floor.
                if (Mathf.Abs(hh.P.y - 1f - bodyZ) > 4f) continue; // les etages ne se traversent pas
                bool mine = hh.Id == td.Avenge && td.Avenge != 0;
                // The doll being avenged is tracked out to 45 m instead of 22 m and gets a 25 m
                // bonus. An avenged player 30 m away (score 5) beats another player 10 m away.
                if (dist > (mine ? 45f : 22f)) continue;
                float sc = dist - (mine ? 25f : 0f);
                if (sc < score) { score = sc; hunter = hh; got = true; }
            }
            if (!got) return 0;

            Vector3 bodyP = c - Vector3.up * d.R;
            Vector3 hp = hunter.P - Vector3.up;
            Vector3 off = hp - bodyP;
            float dist2 = new Vector2(off.x, off.z).magnitude;
            int mask = LayerMask.GetMask("Default");
            bool sight = !Physics.Linecast(c + Vector3.up * 0.2f, hunter.P, mask, QueryTriggerInteraction.Ignore);
            // Vu = le chasseur lui fait face
            Vector3 toD = bodyP - hp; toD.y = 0f;
            // Faced means line of sight and the hunter's forward within about 37 degrees of the
            // doll.
            bool watched = sight && toD.sqrMagnitude > 0.01f && Vector3.Dot(hunter.Fwd, toD.normalized) > 0.8f;

            // Ses bruits : elle ne fond pas dans le silence
            if (dist2 < WatchRange && now >= td.NextHum) { td.NextHum = now + Random.Range(7f, 12f); Telsarix.HostSnd(1, c, d.Key); }
            if (dist2 < 12f && !watched && now >= td.NextScrape) { td.NextScrape = now + Random.Range(2.2f, 3.8f); Telsarix.HostSnd(2, c, d.Key); }

            bool ready = fury || now >= td.NextStab;
            // Le coup : hors de sa vue, ou en furie (PIVOT 8i)
            if (ready && dist2 <= 0.95f && Mathf.Abs(off.y) < 1.4f && (fury || !watched)) {
                TelsarixStab(m, d, c, hunter, fury); return 1;
            }

            // Seen within 9 m outside fury: the doll freezes.
            if (!fury && watched && dist2 < 9f) { // regardee de trop pres : elle se fige
                if (d.St != StWatch) { SetSt(d, StWatch); d.Path.Clear(); }
                d.Desired = Vector3.zero; return 1;
            }
            Vector3 tgt; float sp;
            // When ready it aims 0.45 m behind the hunter, or straight at him in fury. Otherwise
            // it hangs 3.5 m behind and waits once within 3.2 m.
            if (ready) { tgt = fury ? hp : hp - hunter.Fwd * 0.45f; sp = fury ? Mathf.Max(Cfg.PoupeeVitessePetite.V, Cfg.PoupeeVitesseMoyenne.V) * 1.2f : dist2 > 6f ? Cfg.PoupeePromenade.V * 2f : Cfg.PoupeePromenade.V * 1.4f; }
            else {
                tgt = hp - hunter.Fwd * 3.5f; sp = Cfg.PoupeePromenade.V * 1.3f;
                if (dist2 < 3.2f) { if (d.St != StStalk) SetSt(d, StStalk); d.Desired = Vector3.zero; d.Path.Clear(); return 1; } // l'attente
            }
            SetSt(d, fury ? 2 : StStalk);
            if (dist2 < 2.2f && sight) {
                // Tout proche et en vue : elle glisse vers lui en ligne droite, sans plan
                Vector3 dd2 = new Vector3(off.x, 0f, off.z);
                if (dd2.sqrMagnitude > 0.0001f) d.Desired = dd2.normalized * sp * Gore.SpeedMul(d.Key);
                return 1;
            }
            if (now >= td.RepathAt || d.PathI >= d.Path.Count) {
                // Repaths every 0.35 s within 5 m, otherwise every 0.7 s.
                td.RepathAt = now + (dist2 < 5f ? 0.35f : 0.7f);
                // Falls back to a path straight to the hunter.
                if (!SetPath(d, bodyP, tgt, d.InTele) && !SetPath(d, bodyP, hp, d.InTele)) d.Path.Clear();
            }
            Steer(m, d, c, sp, dt, d.InTele);
            return 1;
        }

        static void TelsarixStab(CreatureManager m, Doll d, Vector3 c, Hunter h, bool fury) {
            float now = Time.time;
            TD td = Td(d);
            // Delay of at least 5 s, 25% shorter from gore stage 3. A setting of 8 gives 8 s, or 6
            // s at stage 3.
            float delay = Mathf.Max(5f, Cfg.TelsarixDelaiCoup.V) * (Gore.Stage >= 3 ? 0.75f : 1f);
            td.NextStab = now + delay; td.FleeUntil = now + 6f; td.VictimP = h.P; td.Victim = h.Id;
            // One stab uses up the fury.
            if (fury) { td.FuryUntil = 0f; d.Fury = false; }
            if (td.Avenge == h.Id) td.Avenge = 0;
            dirty = true;
            // elle se jette vers sa victime
            Rigidbody rb = d.Pgo ? d.Pgo.rb : null;
            if (rb && !rb.isKinematic) {
                Vector3 away = h.P - c; away.y = 0f;
                // VelocityChange ignores mass: 1.6 m/s toward the victim and 1.6 m/s up.
                rb.AddForce((away.sqrMagnitude > 0.01f ? away.normalized : Vector3.zero) * 1.6f + Vector3.up * 1.6f, ForceMode.VelocityChange);
                d.StunUntil = now + 0.35f;
            }
            Vector3 wp = h.P + Vector3.down * 0.2f; // dans le torse, pas a terre
            Net.Send(198, new object[] { 81, d.Key, h.Id, wp }, -1, true);
            m.Host.SendPingPublic(wp, 0, h.Id, 40f); // le couteau laisse son cri (PIVOT 8j)
            Telsarix.HostSnd(0, c, d.Key);
            Plugin.Log.LogInfo($"Creature : [Telsarix] la poupee {d.Key} POIGNARDE {h.Id}{(fury ? " (furie)" : "")} ; prochain coup dans {delay:0} s");
        }

        // Sentinelle (pivot.md c1.1, phase 8i) : une poupee est regardee si un joueur
        // proche lui fait face sans obstacle entre eux.
        static bool WatchedByAnyone(Doll d, Vector3 c) {
            int mask = LayerMask.GetMask("Default");
            foreach (Hunter h in hunters) {
                Vector3 off = c - h.P;
                float d2 = off.magnitude;
                // Skipped when out of range or almost at the same spot.
                if (d2 > WatchRange || d2 < 0.05f) continue;
                Vector3 fl = new Vector3(off.x, 0f, off.z);
                if (fl.sqrMagnitude < 0.01f) continue;
                // Facing here needs a dot of at least 0.78, about 39 degrees.
                if (Vector3.Dot(h.Fwd, fl.normalized) < 0.78f) continue;
                if (Physics.Linecast(h.P, c + Vector3.up * 0.1f, mask)) continue;
                return true;
            }
            return false;
        }

        internal static bool IsHeldSt(Doll d) => d.St == 4;

        // Regardee et armee : elle se tait
        static bool TelsarixMute(Doll d) => d != null && d.Armed && d.St != 4 && Time.time - d.WatchedAt < 0.3f;

        internal static bool TelsarixMuteKey(int key) => key != 0 && TelsarixMute(Find(key));

        // Menu de test : fait apparaitre une poupee qui s'armera des son apparition
        internal static string DebugSpawnArmed(Vector3 at) {
            CreatureManager m = CreatureManager.I;
            if (m == null || !m.IsHost) return "hote seulement";
            if (!Telsarix.Enabled) return "telsarix desactivee (8i/Actif, gore)";
            if (!Orbs.SpawnAt(1, at + Vector3.up * 0.4f)) return "impossible";
            // The same raised point as the spawn, matched within 2.5 m for 8 s.
            pendingArmed.Add(new KeyValuePair<Vector3, float>(at + Vector3.up * 0.4f, Time.time));
            return "poupee au couteau posee devant toi (elle s'arme dans un instant)";
        }

        static bool TelsarixSeekKnife(Doll d, Vector3 c) {
            // Seeks knives only while vengeful.
            if (!Autonomous || !Telsarix.Enabled || !tds.TryGetValue(d.Key, out TD td) || Time.time > td.VengefulUntil || Telsarix.Knives.Count == 0) return false;
            Vector3 bodyP = c - Vector3.up * d.R;
            float best = 30f; Vector3 tgt = Vector3.zero; bool has = false;
            foreach (Telsarix.Knife k in Telsarix.Knives) {
                // Ignores knives still dormant for more than 12 s. Only knives within 30 m are
                // considered.
                if (k.DormantUntil - Time.time > 12f) continue;
                float dist = Vector3.Distance(k.Pos, bodyP);
                if (dist < best) { best = dist; tgt = k.Pos; has = true; }
            }
            return has && SetPath(d, bodyP, tgt, d.InTele);
        }

        // La pose d'une poupee au couteau : le geste du coup, le bras leve, la furie
        static void TelsarixPose(Doll d, ref DollVisual.Pose p, int st, float t) {
            if (!d.Armed || d.Locked) return;
            // Uses the right arm unless bit 2 of Missing is set.
            bool right = d.Vis == null || (d.Vis.Missing & 2) == 0;
            float ph = Telsarix.StabPhase(d.Key);
            if (Telsarix.InFrenzy(d.Key)) {
                p.Lean += 35f; p.HeadPitch += 25f;
                p.HeadRoll += Mathf.Sin(t * 23f) * 10f;
            }
            float armX, armZ;
            if (ph < 0.55f) {
                float k = ph / 0.55f;
                // The arm rises from -40 to -175 over the first 35% of the stab, then drops to -30
                // by 60% and stays there. At ph 0.275 (k 0.5) it is at -88.
                armX = k < 0.35f ? Mathf.Lerp(-40f, -175f, k / 0.35f) : Mathf.Lerp(-175f, -30f, Mathf.Clamp01((k - 0.35f) / 0.25f));
                armZ = 10f;
                p.Lean = Mathf.Lerp(p.Lean, 22f, Mathf.Sin(k * Mathf.PI));
            } else {
                // Outside a stab, a held doll keeps its carry pose.
                if (st == 4) return;
                armX = Mathf.Min(right ? p.ArmRX : p.ArmLX, -35f) + Mathf.Sin(t * 3f) * 4f;
                armZ = 12f;
                if (st == StStalk || st == StWatch) { p.Lean += 10f; p.HeadPitch -= 12f; }
                if (d.Fury) {
                    armX = -60f + Mathf.Sin(t * 22f) * 25f;
                    p.HeadRoll += Mathf.Sin(t * 17f) * 12f;
                }
            }
            if (right) { p.ArmRX = armX; p.ArmRZ = -armZ; }
            else { p.ArmLX = armX; p.ArmLZ = armZ; }
            if (st != 4 && !d.Possessed && (d.Watched || Telsarix.LocalWatched(d.Key))) Spasm(d, ref p, right);
        }
    }
}
