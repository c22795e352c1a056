/*
 * Runs computer-controlled explorers for a solo match on the host: it spawns them near the local
 * player as clones of the player's avatar, then each frame moves every bot through its
 * NavMeshAgent and runs a small state machine (explore, flee, walk to cover, hide, aim the lamp).
 * Bots emit noise pings, call enemies to investigate when they talk, and can shrink for a while on
 * an energy budget. The creature's attacks reach them through Hit and KillBot, which leave a
 * corpse keyed by bot name; CorpsesUpdate builds revive progress from nearby helpers or the
 * Veilleur, and ReviveBot recreates the bot there. When the last bot falls the creature's win is
 * recorded and Update starts a new level six seconds later. Queries such as Targets, TargetsDir,
 * Ids and TryGet identify bots by negative ids.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Rendering;

namespace NorteRix
{
    /// <summary>
    /// Bots du mode solo : ils explorent seuls, fuient ou pointent leur lampe vers la creature qui chasse.
    /// </summary>
    internal class BotManager
    {
        /// <summary>
        /// Spawn picks names by slot index modulo this array's length, so with more bots than
        /// entries names repeat; corpses are keyed by name, so two bots with the same name share
        /// one corpse slot.
        /// </summary>
        private static readonly string[] Names = { "Bob", "Lulu", "Max", "Zoe", "Gus", "Nina", "Tom", "Ivy", "Rex", "Mia", "Leo", "Sam" };

        /// <summary>
        /// Holds only living bots: Hit and KillBot remove a bot when it falls, and ReviveBot adds a
        /// fresh one.
        /// </summary>
        private readonly List<Bot> bots = new List<Bot>();
        /// <summary>
        /// Set by Spawn only once its prerequisites exist and reset by Clear; while it is false,
        /// Update calls Spawn each frame instead of running the AI.
        /// </summary>
        private bool spawnedForLevel;

        /// <summary>
        /// Explore wanders or walks to a corpse, Flee runs from a threat, GoHide walks to a covered
        /// spot, Hiding waits there, and Aim stands still pointing the lamp at the creature.
        /// </summary>
        enum St { Explore, Flee, GoHide, Hiding, Aim }

        /// <summary>
        /// Per-bot state. StateT, TalkT, RevealT, HideCd and SprintT count down every frame in
        /// Update, while StillT, LostT and QuietT count up.
        /// </summary>
        class Bot
        {
            public string Name;
            public GameObject Go;
            public NavMeshAgent Agent;
            public Animator Anim;
            public Light Lamp;
            /// <summary>
            /// RendOn is the enabled state of each renderer at creation; Update reapplies it every
            /// frame, so any other change to those renderers is undone.
            /// </summary>
            public Renderer[] Rends;
            public bool[] RendOn;
            public GameObject Visual;
            /// <summary>
            /// Negative, taken from nextId in Create, so a revived bot gets a new id.
            /// </summary>
            public int Id;
            public St State;
            /// <summary>
            /// Time left in the current state; when it reaches zero each state picks its own next
            /// step.
            /// </summary>
            public float StateT;
            public float TalkT, StepT, SprintT, RevealT, HideCd, StillT, LostT;
            /// <summary>
            /// Brave is drawn once in Create with chance Cfg.BotsCourage.Value; only brave bots can
            /// enter Aim. Hidden is recomputed every frame from RevealT and QuietT.
            /// </summary>
            public bool Hidden, Crouched, Brave;
            /// <summary>
            /// Set by Control; while true, Update skips the state machine and the bot only walks
            /// where it was sent.
            /// </summary>
            public bool Controlled;
            /// <summary>
            /// FreezeT is set by OnFocus and holds the bot still; RoarPingT spaces the focus pings
            /// 0.6 s apart; QuietT counts the seconds since the bot last made noise.
            /// </summary>
            public float FreezeT, RoarPingT, QuietT;
            public Vector3 Dest;
            /// <summary>
            /// SmallT is the shrink time left, SmallCd the wait before another shrink, Energy
            /// ranges from 0 to 40, and Scale is the current size factor, where 1 is full size.
            /// </summary>
            public float SmallT, SmallCd, Energy = 40f, Scale = 1f;
            /// <summary>
            /// The visual's original localScale, multiplied by Scale in UpdateSmall.
            /// </summary>
            public Vector3 VisualScale = Vector3.one;
            /// <summary>
            /// The lamp's original local position, also multiplied by Scale so the lamp stays on
            /// the shrunken body.
            /// </summary>
            public Vector3 LampPos;
            public float Hp = 100f;
            /// <summary>
            /// Stores the id of the last attack that hit this bot, so a single attack id damages it
            /// at most once.
            /// </summary>
            public int LastAttackId = -1;
        }

        /// <summary>
        /// Prog counts seconds of revive work and is compared against max(1, Cfg.ReanimDuree).
        /// </summary>
        sealed class Corpse
        {
            public GameObject Go;
            public Vector3 Pos;
            public float Prog;
            /// <summary>
            /// The share of Prog added by the Veilleur; LoseVeilPart subtracts it.
            /// </summary>
            public float VeilPart;
            /// <summary>
            /// Set by VeilAtCorpse for one frame and cleared by CorpsesUpdate after it is read, so
            /// the Veilleur has to report every frame to keep helping.
            /// </summary>
            public bool VeilAt;
            /// <summary>
            /// VeilEver and HelpEver record who ever helped, and ReviveBot uses them to build its
            /// message.
            /// </summary>
            public bool VeilEver;
            public bool HelpEver;
            /// <summary>
            /// Taken below BodyIdBase so corpse ids never clash with the small negative bot ids.
            /// </summary>
            public int Id;
            /// <summary>
            /// Starting at -9 keeps the 0.4 s "recently seen" checks false until the Veilleur first
            /// reports, because Time.time + 9 is always above 0.4.
            /// </summary>
            public float VeilSeenT = -9f;
        }

        /// <summary>
        /// All of these must hold together; whenever they stop holding, Update tears down the bots
        /// and corpses.
        /// </summary>
        internal bool Enabled(CreatureManager m)
        {
            return Net.Alone && m.IsHost && m.Active && m.IsLocalCreature && Cfg.BotsNombre.Value > 0
                && (Cfg.JouerSeul.Value || Cfg.DebugSolo.Value);
        }

        /// <summary>
        /// Alive counts living bots, while Total is fixed when Spawn runs, so revivals can bring
        /// Alive back up to Total.
        /// </summary>
        internal int Alive { get { return bots.Count; } }
        internal int Total { get { return total; } }
        internal bool Ended { get { return ended; } }

        /// <summary>
        /// Does nothing once the round has ended or if no bot was ever spawned. Otherwise it has
        /// the same effect as the last bot falling: the creature scores, a message shows, and a
        /// restart is set for six seconds later.
        /// </summary>
        internal void ForceCreatureWin(string why)
        {
            if (ended || total == 0) return;
            ended = true;
            HostLogic.ScoreCreature++;
            Hud.Message(why + "   |   LA CREATURE A GAGNE   |   Creature " + HostLogic.ScoreCreature
                + " - " + HostLogic.ScoreExplorers + " Bots   |   Nouvelle manche dans 6 s", 6f);
            restartAt = Time.time + 6f;
            Plugin.Log.LogInfo("[Bilan solo] Victoire CREATURE (" + why + ")");
        }

        /// <summary>
        /// Destroys every bot and corpse object and resets the round flags, so the next enabled
        /// Update spawns again. nextId and corpseSerial keep counting across rounds.
        /// </summary>
        internal void Clear()
        {
            for (int i = 0; i < bots.Count; i++) if (bots[i].Go) UnityEngine.Object.Destroy(bots[i].Go);
            bots.Clear();
            foreach (var c in corpses.Values) if (c.Go) UnityEngine.Object.Destroy(c.Go);
            corpses.Clear();
            spawnedForLevel = false;
            ended = false;
            surviveT = 0f;
            total = 0;
            restartAt = -1f;
        }

        internal void Respawn(CreatureManager m) { Clear(); Spawn(m); }

        /// <summary>
        /// Each frame this checks the mode, spawns the bots or handles the restart, then steps
        /// every bot and finally the corpses; monsterSpawned controls whether bots can see or smell
        /// the creature.
        /// </summary>
        internal void Update(CreatureManager m, bool monsterSpawned)
        {
            if (!Enabled(m)) { if (bots.Count > 0 || spawnedForLevel) Clear(); return; }
            // Returns right after spawning, so the AI runs from the next frame on; a failed Spawn
            // is simply retried.
            if (!spawnedForLevel) { Spawn(m); return; }
            if (ended)
            {
                // restartAt is set back to -1 before QuickStart.NewLevel so the restart happens
                // only once.
                if (restartAt > 0f && Time.time >= restartAt) { restartAt = -1f; Plugin.Log.LogInfo("[Bilan solo] nouvelle manche automatique"); QuickStart.NewLevel(); }
                return;
            }
            float dt = Time.deltaTime;
            var robe = m.Monster;
            // Without a creature, a far-off point makes every distance test fail, for example dist
            // > 11 for sight.
            Vector3 mpos = robe ? robe.transform.position : new Vector3(9999f, 9999f, 9999f);
            Vector3 mhead = HeadOf(robe);
            // Only colliders on the Default layer block a bot's line of sight.
            int lm = LayerMask.GetMask("Default");

            foreach (var b in bots)
            {
                if (!b.Go || !b.Agent || !b.Agent.isOnNavMesh) continue;

                var t = b.Go.transform;
                Vector3 np = b.Agent.nextPosition;
                Vector3 cur = t.position;
                // Create turns off the agent's updatePosition, so the transform is moved here. If
                // the agent's simulated position is more than 2 m away (sqrMagnitude 4) the bot
                // snaps to it; otherwise only the flat step is passed through the host's door
                // check and the height comes from the agent.
                if ((np - cur).sqrMagnitude > 4f) t.position = np;
                else
                {
                    // L'hote donne le pas qu'il laisse faire : c'est ce qui gere les portes sur le chemin.
                    Vector3 step = m.Host.BotDoorStep(cur, new Vector3(np.x - cur.x, 0f, np.z - cur.z));
                    t.position = new Vector3(cur.x + step.x, np.y, cur.z + step.z);
                }
                // Writing the position back keeps the agent's simulation tied to where the bot
                // actually stands, for example when a door has stopped the step.
                b.Agent.nextPosition = t.position;
                Vector3 p = b.Go.transform.position;

                // These timers can go below zero; every check on them uses <= 0.
                b.StateT -= dt; b.TalkT -= dt; b.RevealT -= dt; b.HideCd -= dt; b.SprintT -= dt;

                // A controlled bot drops freeze, shrink and hiding and walks at the possession
                // speed. UpdateSmall still runs so the scale and its effects keep updating.
                if (b.Controlled)
                {
                    b.FreezeT = 0f;
                    b.SmallT = 0f;
                    b.Crouched = false;
                    b.Hidden = false;
                    b.Agent.isStopped = false;
                    b.Agent.speed = Cfg.MiniVitessePossession;
                    UpdateSmall(b, dt, false, 99f);
                    if (b.Anim)
                    {
                        SetBool(b.Anim, "Moving", b.Agent.velocity.magnitude > 0.2f);
                        SetBool(b.Anim, "Sprinting", false);
                        SetBool(b.Anim, "Crouching", false);
                    }
                    continue;
                }

                // Le rugissement coupe les jambes
                if (b.FreezeT > 0f)
                {
                    b.FreezeT -= dt;
                    b.Agent.isStopped = true;
                    if (b.Anim) { SetBool(b.Anim, "Moving", false); SetBool(b.Anim, "Sprinting", false); }
                    // While frozen the bot skips the rest of its frame; on the frame the freeze
                    // runs out it starts moving again and carries on normally.
                    if (b.FreezeT > 0f) continue;
                    b.Agent.isStopped = false;
                }

                // Le rugissement se voit meme a travers les murs
                if (m.Host.Focusing && b.Agent.velocity.magnitude > 0.5f)
                {
                    b.RoarPingT -= dt;
                    // Uses ping type 2 with float.MaxValue as range, sent every 0.6 s per moving
                    // bot while the host is focusing.
                    if (b.RoarPingT <= 0f) { b.RoarPingT = 0.6f; m.Host.SendPingPublic(p, 2, b.Id, float.MaxValue); }
                }

                float dist = Vector3.Distance(p, mpos);
                Vector3 eye = p + Vector3.up * 1.5f;
                // Sight needs a spawned creature that is not invisible, closer than 11 m, with a
                // clear Default-layer line from 1.5 m above the bot to the creature's head.
                bool sees = monsterSpawned && !m.Host.Invisible && dist < 11f && !Physics.Linecast(eye, mhead, lm, QueryTriggerInteraction.Ignore);
                // Inside Cfg.DistanceFlair, RevealT is refreshed every frame, so the bot cannot
                // count as hidden.
                if (monsterSpawned && dist < Cfg.DistanceFlair) b.RevealT = Cfg.DureeRevele;

                switch (b.State)
                {
                    // In Explore, sight goes first, then a corpse to revive, then wandering.
                    case St.Explore:
                        b.Crouched = false;
                        if (sees) StartSeen(b, robe);
                        else if (CorpseToRevive(p, mpos, monsterSpawned, out var corpse))
                        {
                            float dCorpse = Vector3.Distance(new Vector3(p.x, 0f, p.z), new Vector3(corpse.x, 0f, corpse.z));
                            // The bot stops at Cfg.ReanimRayon - 0.4 horizontally, while
                            // CorpsesUpdate counts helpers up to ReanimRayon + 0.4, so a stopped
                            // bot is always counted; with ReanimRayon 2 it stops at 1.6 m and
                            // counts up to 2.4 m.
                            if (dCorpse > Cfg.ReanimRayon - 0.4f)
                            {
                                // A new path is requested only when the target corpse moves by
                                // more than about 0.7 m (sqrMagnitude 0.5) or the 8 s timer runs
                                // out, not every frame.
                                if ((b.Dest - corpse).sqrMagnitude > 0.5f || b.StateT <= 0f) { Go(b, corpse); b.StateT = 8f; }
                                b.Agent.speed = 3.4f;
                            }
                            else { b.Agent.ResetPath(); b.Agent.speed = 2.1f; } // il le reconstruit
                            if (b.TalkT <= 0f) Talk(b, 6f);
                        }
                        else
                        {
                            // During a blackout, a bot already within Cfg.GenRayon - 0.3 of the
                            // broken generator picks no new destination and lingers there.
                            bool sweep = Generators.Blackout && Vector3.Distance(p, Generators.Pos[Generators.Broken]) < Cfg.GenRayon - 0.3f;
                            if (!sweep)
                            {
                                if (b.StateT <= 0f || Arrived(b))
                                {
                                    // During a blackout, half of the new destinations are the
                                    // broken generator with up to 1 m of jitter on each axis.
                                    if (Generators.Blackout && UnityEngine.Random.value < 0.5f)
                                        Go(b, Generators.Pos[Generators.Broken] + new Vector3(UnityEngine.Random.Range(-1f, 1f), 0f, UnityEngine.Random.Range(-1f, 1f)));
                                    else Go(b, RandomPoint(p, 8f, 35f));
                                    b.StateT = UnityEngine.Random.Range(8f, 18f);
                                    // One new destination in four comes with a 2 to 4 s sprint,
                                    // which the speed line below turns into 4.6 instead of 2.1.
                                    if (UnityEngine.Random.value < 0.25f) b.SprintT = UnityEngine.Random.Range(2f, 4f);
                                }
                            }
                            b.Agent.speed = b.SprintT > 0f ? 4.6f : 2.1f;
                            // Talk radii differ by state: 9 while exploring, 6 beside a corpse,
                            // 3.5 while hiding and 10 on some flee starts.
                            if (b.TalkT <= 0f) Talk(b, 9f);
                        }
                        break;

                    case St.Aim:
                        // The agent is stopped and its rotation turned off so the code below can
                        // turn the body and lamp by hand.
                        b.Agent.isStopped = true; b.Agent.updateRotation = false;
                        {
                            var to = mhead - (p + Vector3.up * 1.4f);
                            var flat = new Vector3(to.x, 0f, to.z);
                            if (flat.sqrMagnitude > 0.01f)
                                b.Go.transform.rotation = Quaternion.Slerp(b.Go.transform.rotation, Quaternion.LookRotation(flat), dt * 6f);
                            // The lamp tracks the creature's head with a random wobble of 0.15,
                            // turning a little more slowly than the body.
                            if (b.Lamp) b.Lamp.transform.rotation = Quaternion.Slerp(b.Lamp.transform.rotation, Quaternion.LookRotation(to + UnityEngine.Random.insideUnitSphere * 0.15f), dt * 5f);
                        }
                        // Aiming ends in a flee when its 1.5 to 2.6 s run out, the creature comes
                        // within 2.2 m, sight is lost, or m.Blind is positive.
                        if (b.StateT <= 0f || dist < 2.2f || !sees || m.Blind > 0f)
                        { b.Agent.isStopped = false; b.Agent.updateRotation = true; StartFlee(b, mpos); }
                        break;

                    case St.Flee:
                        // SprintT is refilled every frame while fleeing, so after switching back
                        // to Explore the bot keeps the faster pace for about one more second.
                        b.Crouched = false; b.Agent.speed = 4.8f; b.SprintT = 1f;
                        if (sees) b.LostT = 0f; else b.LostT += dt;
                        if (Arrived(b) || b.StateT <= 0f)
                        {
                            // The bot calms down only after more than 2 s out of sight at over 9
                            // m; otherwise it picks a new flee point.
                            if (b.LostT > 2f && dist > 9f)
                            {
                                // Hides with 60% chance if HideCd has run out and FindHideSpot
                                // succeeds; otherwise it explores, with StateT 0 so a new
                                // destination is picked next frame.
                                if (UnityEngine.Random.value < 0.6f && b.HideCd <= 0f && FindHideSpot(p, mpos, out var spot))
                                { Go(b, spot); b.State = St.GoHide; b.StateT = 12f; }
                                else { b.State = St.Explore; b.StateT = 0f; }
                            }
                            else StartFlee(b, mpos);
                        }
                        break;

                    case St.GoHide:
                        b.Agent.speed = 3.2f;
                        // The walk to cover is dropped for a flee if the creature is seen within 7
                        // m, and for exploring after the 12 s limit.
                        if (sees && dist < 7f) StartFlee(b, mpos);
                        else if (Arrived(b)) { b.State = St.Hiding; b.StateT = UnityEngine.Random.Range(10f, 25f); b.StillT = 0f; b.Agent.ResetPath(); }
                        else if (b.StateT <= 0f) { b.State = St.Explore; b.StateT = 0f; }
                        break;

                    case St.Hiding:
                        // Une petite cible bouge moins : il ne s'accroupit pas en plus de son retrecissement
                        b.Crouched = !Small.ReplacesCrouch;
                        b.StillT += dt;
                        if (b.TalkT <= 0f) Talk(b, 3.5f); // il parle dans le noir : il se trahit
                        // A hidden bot that is revealed and seen within 6 m flees; both exits set
                        // HideCd so it cannot hide again for Cfg.DureeRevele + 4 s.
                        if (b.RevealT > 0f && sees && dist < 6f) { b.HideCd = Cfg.DureeRevele + 4f; StartFlee(b, mpos); }
                        else if (b.StateT <= 0f) { b.HideCd = Cfg.DureeRevele + 4f; b.State = St.Explore; b.StateT = 0f; }
                        break;
                }

                bool moving = b.Agent.velocity.magnitude > 0.25f;
                // A tiny bot (Scale below 0.5) does not count as running when
                // HostLogic.TinyRunSilent is on, even at sprint speed.
                bool running = moving && b.Agent.velocity.magnitude > Cfg.SeuilVitesseCourse && !(HostLogic.TinyRunSilent && b.Scale < 0.5f);

                // Ce qu'il fait bruire : un pas de plus a entendre pour l'hote
                bool noisy = m.Host.Focusing ? (b.Agent.velocity.magnitude > 0.5f)
                    : running || !HostLogic.WalkSilent && moving && !b.Crouched && b.Scale > 0.5f && b.Agent.velocity.magnitude > 0.6f;
                // Footstep pings (type 1) are sent only when not focusing, every 0.8 s running or
                // 1.2 s walking; the focus case was handled above with its own ping.
                if (noisy && !m.Host.Focusing)
                {
                    b.StepT -= dt;
                    if (b.StepT <= 0f) { b.StepT = running ? 0.8f : 1.2f; m.Host.SendPingPublic(p, 1, b.Id, running ? Cfg.EcouteCourse : Cfg.EcoutePas); }
                }

                b.QuietT = noisy ? 0f : b.QuietT + dt;
                // The bot counts as hidden only when hiding spots are on, it is not revealed, and
                // it has been quiet for Cfg.DelaiEntreeCachette seconds; Talk resets QuietT.
                b.Hidden = Cfg.CachetteActive.B && b.RevealT <= 0f && b.QuietT >= Cfg.DelaiEntreeCachette;

                if (b.Lamp)
                {
                    b.Lamp.enabled = !b.Crouched && !b.Hidden;
                    // Outside Aim the lamp eases back to pointing 8 degrees below its forward.
                    if (b.State != St.Aim) b.Lamp.transform.localRotation = Quaternion.Slerp(b.Lamp.transform.localRotation, Quaternion.Euler(8f, 0f, 0f), dt * 4f);
                }
                if (b.Rends != null) for (int i = 0; i < b.Rends.Length; i++) if (b.Rends[i]) b.Rends[i].enabled = b.RendOn[i];

                UpdateSmall(b, dt, sees, dist);

                if (b.Anim)
                {
                    SetBool(b.Anim, "Moving", moving);
                    SetBool(b.Anim, "Sprinting", running);
                    SetBool(b.Anim, "Crouching", b.Crouched);
                }
            }

            // Corpses are updated once per frame, after every bot has moved.
            CorpsesUpdate(m, dt);
        }

        // ------------------------------------------------------------------
        // Relevage des allies tombes a cote d'un bot vivant
        // ------------------------------------------------------------------

        void CorpsesUpdate(CreatureManager m, float dt)
        {
            // need has a floor of 1 s. A helper adds 1 s of progress per second. The Veilleur adds
            // need / max(1, Cfg.VeilleurSoinDuree.V), so alone it finishes in VeilleurSoinDuree
            // seconds: with need 10 and 5, cure is 2 per second, 5 s alone or about 3.3 s with a
            // helper.
            if (corpses.Count == 0) return;
            float need = Mathf.Max(1f, Cfg.ReanimDuree);
            float r = Cfg.ReanimRayon + 0.4f;
            List<string> done = null;
            foreach (var kv in corpses)
            {
                var c = kv.Value;
                // A corpse counts as helped if any bot stands within the radius, using full 3D
                // distance.
                bool near = false;
                foreach (var b in bots)
                    if (b.Go && Vector3.Distance(b.Go.transform.position, c.Pos) <= r) { near = true; break; }
                // Un joueur vivant proche aide aussi
                if (!near && GameDirector.instance)
                    foreach (var av in GameDirector.instance.PlayerList)
                        if (av && !av.isDisabled && (Net.ActorOf(av) != m.CreatureActor) && Vector3.Distance(av.transform.position, c.Pos) <= r)
                        { near = true; break; }
                // Le Veilleur present au corps accelere la reconstruction
                float cure = c.VeilAt && Cfg.VeilleurSoigneCorps.B ? need / Mathf.Max(1f, Cfg.VeilleurSoinDuree.V) : 0f;
                c.VeilAt = false;
                float rate = (near ? 1f : 0f) + cure;
                if (near) c.HelpEver = true;
                if (cure > 0f) c.VeilEver = true;
                if (rate > 0f)
                {
                    c.Prog += dt * rate;
                    c.VeilPart += dt * cure;
                }
                else c.Prog = Mathf.Max(0f, c.Prog - dt * 0.5f);
                if (c.Prog >= need) (done ?? (done = new List<string>())).Add(kv.Key);
            }
            // Revivals run after the loop because ReviveBot removes entries from the dictionary
            // being looped over. A failed revival leaves the corpse at full progress, so it is
            // tried again next frame.
            if (done != null)
                foreach (var n in done) if (ReviveBot(m, n)) Puppets.HostBotRevived(n);
        }

        // Le Veilleur est au corps pendant cette image
        internal void VeilAtCorpse(string name)
        {
            Corpse c;
            // A null or unknown name is ignored.
            if (name != null && corpses.TryGetValue(name, out c)) { c.VeilAt = true; c.VeilSeenT = Time.time; }
        }

        /// <summary>
        /// Appends to the caller's three parallel lists, one entry per corpse the Veilleur reported
        /// within the last 0.4 s, with progress scaled to the 0 to 1 range.
        /// </summary>
        internal void VeilRebuilds(List<string> names, List<float> prog, List<Vector3> pos)
        {
            float need = Mathf.Max(1f, Cfg.ReanimDuree);
            foreach (var kv in corpses)
                if (Time.time - kv.Value.VeilSeenT < 0.4f)
                { names.Add(kv.Key); prog.Add(Mathf.Clamp01(kv.Value.Prog / need)); pos.Add(kv.Value.Pos); }
        }

        // Le Veilleur du corps a ete detruit : sa part de reconstruction est perdue
        internal void LoseVeilPart(string name)
        {
            Corpse c;
            // For example, Prog 7 with VeilPart 4 drops to 3, which restarts the countdown toward
            // the revive time.
            if (name == null || !corpses.TryGetValue(name, out c) || c.VeilPart <= 0f) return;
            c.Prog = Mathf.Max(0f, c.Prog - c.VeilPart);
            c.VeilPart = 0f;
            Plugin.Log.LogInfo("Creature : [Bot] Veilleur de " + name + " detruit : sa part de reconstruction est perdue");
        }

        internal float CorpseProgress(string name)
        {
            Corpse c;
            // Returns 0 for a null or unknown name, otherwise the progress scaled to 0 to 1.
            return name != null && corpses.TryGetValue(name, out c) ? Mathf.Clamp01(c.Prog / Mathf.Max(1f, Cfg.ReanimDuree)) : 0f;
        }

        /// <summary>
        /// Picks the nearest corpse closer than 40 m, skipping any within 9 m of a spawned
        /// creature; when two are equally close the first one found is kept.
        /// </summary>
        bool CorpseToRevive(Vector3 from, Vector3 monster, bool monsterSpawned, out Vector3 at)
        {
            at = Vector3.zero;
            float best = 40f; bool found = false;
            foreach (var c in corpses.Values)
            {
                float d = Vector3.Distance(from, c.Pos);
                if (d >= best) continue;
                if (monsterSpawned && Vector3.Distance(monster, c.Pos) < 9f) continue;
                best = d; at = c.Pos; found = true;
            }
            return found;
        }

        // Retrecissement temporise, tire au hasard et limite par l'energie
        static void UpdateSmall(Bot b, float dt, bool sees, float dist)
        {
            // When shrinking is off, SmallT is cleared and the scale eases back to 1.
            bool on = Small.Enabled && Cfg.PetitBots != null && Cfg.PetitBots.B;
            b.SmallCd -= dt;
            if (!on) b.SmallT = 0f;
            else if (b.SmallT <= 0f && b.SmallCd <= 0f && b.Energy > Mathf.Max(8f, Cfg.PetitEnergieMin))
            {
                // Il rentre quand ca chauffe, sinon il ne le fait presque jamais
                float rate = b.State == St.Hiding ? (Small.ReplacesCrouch ? 50f : 0.25f) : b.State == St.GoHide ? 0.25f : b.State == St.Flee ? 0.15f : 0.06f;
                // rate * dt gives roughly rate chances per second: 0.15 while fleeing is about 15%
                // a second. The value of 50 for hiding when shrinking replaces crouching reaches 1
                // at dt 0.02, so it starts almost at once.
                if (UnityEngine.Random.value < rate * dt)
                {
                    b.SmallT = UnityEngine.Random.Range(4f, 12f);
                    Plugin.Log.LogInfo(string.Format("Creature : [Petit] bot {0} retrecit (energie {1:0})", b.Name, b.Energy));
                }
            }
            if (b.SmallT > 0f)
            {
                b.SmallT -= dt;
                b.Energy = Mathf.Max(0f, b.Energy - Cfg.PetitConso * dt);
                // A shrink ends when its 4 to 12 s are used up or energy runs out; a 6 to 14 s
                // cooldown follows.
                if (b.Energy <= 0f || b.SmallT <= 0f) { b.SmallT = 0f; b.SmallCd = UnityEngine.Random.Range(6f, 14f); }
            }
            // Recharge tant qu'il n'est pas petit
            else b.Energy = Mathf.Min(40f, b.Energy + 3f * dt);

            float want = b.SmallT > 0f ? Mathf.Clamp(Cfg.PetitTaille, 0.03f, 0.95f) : 1f;
            float prev = b.Scale;
            // Size moves at Cfg.PetitVitesse per second, with a floor of 0.1; at speed 2, going
            // from 1 to 0.3 takes 0.35 s.
            b.Scale = Mathf.MoveTowards(b.Scale, want, dt * Mathf.Max(0.1f, Cfg.PetitVitesse));
            if (b.Visual)
            {
                b.Visual.transform.localScale = b.VisualScale * b.Scale;
                // These effects get the previous and new scale each frame, which lets them react
                // to the size changing.
                Sparkles.Step(CreatureManager.I, b, b.Visual.transform.position, prev, b.Scale, false, dt);
                Squeak.Step(b.Go ? b.Go.transform : b.Visual.transform, prev, b.Scale);
                MouseSkin.StepClone(b, b.Visual.transform, b.Scale, Mathf.Clamp(Cfg.PetitTaille, 0.03f, 0.95f));
            }
            if (b.Lamp) b.Lamp.transform.localPosition = b.LampPos * b.Scale;
        }

        // Stress-test : on ordonne a tous les bots d'aller reparer la panne, pour voir ce qu'ils font
        internal int DebugGoRepair()
        {
            if (!Generators.Blackout) return 0;
            int n = 0;
            Vector3 g = Generators.Pos[Generators.Broken];
            foreach (var b in bots)
            {
                if (!b.Agent || !b.Agent.isOnNavMesh) continue;
                b.State = St.Explore; b.StateT = 30f; b.FreezeT = 0f;
                b.Agent.isStopped = false;
                Go(b, g + new Vector3(UnityEngine.Random.Range(-1f, 1f), 0f, UnityEngine.Random.Range(-1f, 1f)));
                n++;
            }
            return n;
        }

        /// <summary>
        /// Sets full energy and a 12 s shrink on every bot; it has no effect if shrinking is off,
        /// because UpdateSmall clears SmallT in that case.
        /// </summary>
        internal int DebugShrinkAll()
        {
            foreach (var b in bots) { b.Energy = 40f; b.SmallT = 12f; b.SmallCd = 0f; }
            return bots.Count;
        }

        // Toutes les lampes allumees
        internal System.Collections.Generic.IEnumerable<Light> Lamps()
        {
            foreach (var b in bots) if (b.Lamp && b.Lamp.enabled) yield return b.Lamp;
        }

        // ------------------------------------------------------------------
        // Ce que l'on peut viser
        // ------------------------------------------------------------------

        internal System.Collections.Generic.IEnumerable<Vector3> Targets()
        {
            foreach (var b in bots)
                if (b.Go) yield return b.Go.transform.position + Vector3.up * (b.Crouched ? 0.6f : 1.1f) * b.Scale;
        }

        // Meme ordre que Targets(), avec en plus l'identifiant du bot et la direction du regard.
        internal System.Collections.Generic.IEnumerable<KeyValuePair<int, KeyValuePair<Vector3, Vector3>>> TargetsDir()
        {
            foreach (var b in bots)
                if (b.Go) yield return new KeyValuePair<int, KeyValuePair<Vector3, Vector3>>(b.Id,
                    new KeyValuePair<Vector3, Vector3>(b.Go.transform.position + Vector3.up * (b.Crouched ? 0.6f : 1.1f) * b.Scale,
                                                       b.Go.transform.forward));
        }

        /// <summary>
        /// For ids that are no longer alive it asks Puppets.BotSoulName, then falls back to a
        /// generic label.
        /// </summary>
        internal string NameOf(int id)
        {
            foreach (var b in bots) if (b.Id == id) return b.Name;
            string soul = Puppets.BotSoulName(id);
            return soul ?? "un bot";
        }

        internal IEnumerable<int> Ids()
        {
            foreach (var b in bots) if (b.Go) yield return b.Id;
        }

        internal bool TryGet(int id, out Vector3 pos, out bool isHidden)
        {
            foreach (var b in bots)
                if (b.Id == id && b.Go) { pos = b.Go.transform.position; isHidden = b.Hidden; return true; }
            pos = Vector3.zero; isHidden = false;
            return false;
        }

        // ------------------------------------------------------------------
        // Mode controle : joue un bot a la main
        // ------------------------------------------------------------------

        internal bool Control(int id, Vector3 dest)
        {
            foreach (var b in bots)
                if (b.Id == id && b.Go && b.Agent && b.Agent.isOnNavMesh)
                {
                    b.Controlled = true;
                    Go(b, dest);
                    b.Agent.speed = Cfg.MiniVitessePossession;
                    return true;
                }
            return false;
        }

        /// <summary>
        /// Back in Explore with StateT 0, the bot picks a new destination on its next frame.
        /// </summary>
        internal void Release(int id)
        {
            foreach (var b in bots)
                if (b.Id == id)
                {
                    b.Controlled = false;
                    b.State = St.Explore; b.StateT = 0f;
                    if (b.Agent && b.Agent.isOnNavMesh) { b.Agent.isStopped = false; b.Agent.ResetPath(); }
                }
        }

        internal bool IsControlled(int id)
        {
            foreach (var b in bots) if (b.Id == id) return b.Controlled;
            return false;
        }

        /// <summary>
        /// Counts as done within 1.5 m of Dest, or with no path left and under 0.5 m remaining. A
        /// missing bot also counts as done, so callers stop waiting on a fallen bot.
        /// </summary>
        internal bool ControlDone(int id)
        {
            foreach (var b in bots)
                if (b.Id == id && b.Go && b.Agent && b.Agent.isOnNavMesh)
                {
                    if (b.Agent.pathPending) return false;
                    return Vector3.Distance(b.Go.transform.position, b.Dest) < 1.5f
                        || (!b.Agent.hasPath && b.Agent.remainingDistance < 0.5f);
                }
            return true;
        }

        /// <summary>
        /// Returns 0 when nothing is in range; 0 is never a bot id because ids are negative. Hidden
        /// bots are skipped, and on equal distance the later bot wins because of &lt;=.
        /// </summary>
        internal int NearestId(Vector3 pos, float radius)
        {
            int best = 0; float bd = radius;
            foreach (var b in bots)
            {
                if (!b.Go || b.Hidden) continue;
                float d = Vector3.Distance(b.Go.transform.position, pos);
                if (d <= bd) { bd = d; best = b.Id; }
            }
            return best;
        }

        internal GameObject VisualOf(int id, out Func<Renderer, bool> enabledOf)
        {
            enabledOf = null;
            foreach (var b in bots)
                if (b.Id == id && b.Visual)
                {
                    var bot = b;
                    // The predicate says whether a renderer should show according to the creation
                    // snapshot; renderers not in the snapshot count as shown. It captures the bot
                    // itself, not the loop variable.
                    enabledOf = r => { int i = System.Array.IndexOf(bot.Rends, r); return i < 0 || bot.RendOn[i]; };
                    return b.Visual;
                }
            return null;
        }

        // ------------------------------------------------------------------
        // Reactions a ce que fait la creature
        // ------------------------------------------------------------------

        internal void OnFocus(Vector3 pos)
        {
            // Bots that are hiding ignore the roar. Others freeze 65% of the time for
            // Cfg.ConcDureeMax plus up to 1 s, and otherwise flee from pos.
            foreach (var b in bots)
            {
                if (!b.Go || b.State == St.Hiding) continue;
                if (UnityEngine.Random.value < 0.65f) b.FreezeT = Cfg.ConcDureeMax + UnityEngine.Random.Range(0f, 1f);
                else StartFlee(b, pos);
            }
        }

        internal void OnNoise(Vector3 pos)
        {
            // Bots already hidden are not revealed by noise; others within Cfg.RayonBruitRevele
            // are revealed for Cfg.DureeRevele.
            foreach (var b in bots)
                if (b.Go && !b.Hidden && Vector3.Distance(b.Go.transform.position, pos) <= Cfg.RayonBruitRevele)
                    b.RevealT = Cfg.DureeRevele;
        }

        /// <summary>
        /// Tiny means Scale below 0.6; unknown or destroyed bots return false.
        /// </summary>
        internal bool IsTiny(int id)
        {
            foreach (var b in bots) if (b.Id == id) return b.Go && b.Scale < 0.6f;
            return false;
        }

        // La creature abat un bot : corps, alerte des ennemis, fin si c'etait le dernier.
        internal bool KillBot(int id)
        {
            // Loops backwards so RemoveAt does not skip entries. LeaveCorpse and
            // Puppets.HostBotDied run before Destroy because they read the bot's transform.
            for (int i = bots.Count - 1; i >= 0; i--)
            {
                var b = bots[i];
                if (b.Id != id || !b.Go) continue;
                Vector3 at = b.Go.transform.position + Vector3.up * 0.3f;
                b.Hp = 0f;
                Hud.Message(b.Name + " est tombe", 3f);
                LeaveCorpse(b);
                Puppets.HostBotDied(b.Name, b.Go.transform.position);
                // Enemies are sent to investigate a 12 m area around the fall point.
                EnemyDirector.instance?.SetInvestigate(at, 12f, false);
                UnityEngine.Object.Destroy(b.Go);
                bots.RemoveAt(i);
                // Removing the last bot ends the round with a creature win and a restart six
                // seconds later, unless it had already ended.
                if (bots.Count == 0 && total > 0 && !ended)
                {
                    ended = true; HostLogic.ScoreCreature++;
                    Hud.Message("LA CREATURE A GAGNE   |   Creature " + HostLogic.ScoreCreature + " - " + HostLogic.ScoreExplorers
                        + " Bots   |   Nouvelle manche dans 6 s", 6f);
                    restartAt = Time.time + 6f;
                    Plugin.Log.LogInfo("[Bilan solo] Victoire CREATURE");
                }
                return true;
            }
            return false;
        }

        // Attaque de la creature : touche les bots dans le cone, une fois par attaque.
        // onHit rapporte chaque touche (point frappe, nom, tue).
        internal bool Hit(Vector3 origin, Vector3 fwd, float range, float half, float dmg, int attackId,
                          Action<Vector3, string, bool> onHit = null)
        {
            bool any = false;
            int lm = LayerMask.GetMask("Default");
            for (int i = bots.Count - 1; i >= 0; i--)
            {
                var b = bots[i];
                // A bot already hit by this attackId is skipped, so a repeated call for one attack
                // does not stack damage.
                if (!b.Go || b.LastAttackId == attackId) continue;
                Vector3 p = b.Go.transform.position + Vector3.up * (b.Crouched ? 0.6f : 1.1f) * b.Scale;
                Vector3 to = p - origin;
                Vector3 flat = new Vector3(to.x, 0f, to.z);
                if (to.magnitude > range) continue;
                if (flat.sqrMagnitude > 0.01f && Vector3.Angle(fwd, flat) > half) continue;
                if (Physics.Linecast(origin, p, lm, QueryTriggerInteraction.Ignore)) continue;
                // Derriere le voile, pas de touche
                if (HostLogic.BehindVeil(origin, b.Go.transform.position)) continue;
                any = true;
                b.LastAttackId = attackId;
                b.Hp -= dmg;
                // A hit also reveals the bot, so it cannot stay hidden right after being struck.
                b.RevealT = Cfg.DureeRevele;
                if (onHit != null) onHit(p, b.Name, b.Hp <= 0f);
                GameDirector.instance?.CameraImpact.ShakeDistance(5f, 2f, 8f, p, 0.2f);
                if (b.Hp <= 0f)
                {
                    Hud.Message(b.Name + " est tombe", 3f);
                    LeaveCorpse(b);
                    Puppets.HostBotDied(b.Name, b.Go.transform.position);
                    EnemyDirector.instance?.SetInvestigate(p, 12f, false);
                    UnityEngine.Object.Destroy(b.Go);
                    bots.RemoveAt(i);
                }
                else
                {
                    // Il est projete en arriere et s'enfuit
                    if (NavMesh.SamplePosition(b.Go.transform.position + flat.normalized * 2f, out var hit, 2f, NavMesh.AllAreas))
                        b.Agent.Warp(hit.position);
                    b.HideCd = Cfg.DureeRevele + 4f;
                    StartFlee(b, origin);
                }
            }
            // Checked once after all hits, since several bots can fall in one attack.
            if (bots.Count == 0 && total > 0 && !ended)
            {
                ended = true; HostLogic.ScoreCreature++;
                Hud.Message("LA CREATURE A GAGNE   |   Creature " + HostLogic.ScoreCreature + " - " + HostLogic.ScoreExplorers
                    + " Bots   |   Nouvelle manche dans 6 s", 6f);
                restartAt = Time.time + 6f;
                Plugin.Log.LogInfo("[Bilan solo] Victoire CREATURE");
            }
            return any;
        }

        /// <summary>
        /// Set when the creature wins; Update then only waits for the restart.
        /// </summary>
        private bool ended;
        private int nextId;
        private float surviveT;
        private int total;
        /// <summary>
        /// The agent type from the last Spawn, reused by ReviveBot so revived bots path on the same
        /// NavMesh type.
        /// </summary>
        private int lastAgentType;
        /// <summary>
        /// A value of -1 means no restart is scheduled.
        /// </summary>
        private float restartAt = -1f;
        internal const int BodyIdBase = -8000;
        private int corpseSerial;
        /// <summary>
        /// Keyed by bot name, with at most one corpse per name.
        /// </summary>
        private readonly Dictionary<string, Corpse> corpses = new Dictionary<string, Corpse>();

        // ------------------------------------------------------------------
        // IA
        // ------------------------------------------------------------------

        private void StartSeen(Bot b, EnemyRobe r)
        {
            // Aiming needs the light option, a brave bot and an 80% roll; it lasts 1.5 to 2.6 s
            // before the bot flees.
            if (Cfg.LumiereActive.B && b.Brave && UnityEngine.Random.value < 0.8f)
            {
                b.State = St.Aim; b.StateT = UnityEngine.Random.Range(1.5f, 2.6f);
            }
            else StartFlee(b, r ? r.transform.position : b.Go.transform.position);
        }

        /// <summary>
        /// Scores 8 random points 8 to 30 m away as distance from the threat minus 0.3 times
        /// distance from the bot. A point 20 m from the threat and 10 m away scores 17, while one
        /// 25 m from the threat and 20 m away scores 19 and wins.
        /// </summary>
        private void StartFlee(Bot b, Vector3 threat)
        {
            b.State = St.Flee; b.StateT = 6f; b.LostT = 0f; b.Crouched = false;
            Vector3 from = b.Go.transform.position;
            Vector3 best = from; float bs = -1f;
            for (int i = 0; i < 8; i++)
            {
                Vector3 c = RandomPoint(from, 8f, 30f);
                float s = Vector3.Distance(c, threat) - Vector3.Distance(c, from) * 0.3f;
                if (s > bs) { bs = s; best = c; }
            }
            Go(b, best);
            if (UnityEngine.Random.value < 0.4f) Talk(b, 10f);
        }

        // Parler attire les ennemis : chaque parole les fait venir enqueter
        private void Talk(Bot b, float radius)
        {
            b.TalkT = UnityEngine.Random.Range(18f, 45f);
            b.Hidden = false; b.QuietT = 0f;
            Vector3 p = b.Go.transform.position;
            if (EnemyDirector.instance) EnemyDirector.instance.SetInvestigate(p + Vector3.up, radius, false);
        }

        /// <summary>
        /// pathPending is checked because remainingDistance is not valid until the path is
        /// computed.
        /// </summary>
        private static bool Arrived(Bot b) { return !b.Agent.pathPending && b.Agent.remainingDistance < 0.8f; }
        /// <summary>
        /// Dest is remembered for the corpse re-path check in Explore and for ControlDone.
        /// </summary>
        static void Go(Bot b, Vector3 p) { b.Dest = p; b.Agent.isStopped = false; b.Agent.updateRotation = true; b.Agent.SetDestination(p); }

        /// <summary>
        /// Tries up to 12 level path points whose distance lies in [min, max] and snaps each with
        /// up to 2 m of jitter; after that it falls back to any NavMesh point within max, and
        /// finally to from itself.
        /// </summary>
        static Vector3 RandomPoint(Vector3 from, float min, float max)
        {
            var pts = LevelGenerator.Instance ? LevelGenerator.Instance.LevelPathPoints : null;
            for (int tries = 0; tries < 12 && pts != null && pts.Count > 0; tries++)
            {
                var lp = pts[UnityEngine.Random.Range(0, pts.Count)];
                if (!lp) continue;
                float d = Vector3.Distance(lp.transform.position, from);
                if (d < min || d > max) continue;
                if (NavMesh.SamplePosition(lp.transform.position + UnityEngine.Random.insideUnitSphere * 2f, out var hit, 3f, NavMesh.AllAreas))
                    return hit.position;
            }
            return NavMesh.SamplePosition(from + UnityEngine.Random.insideUnitSphere * max, out var h2, max, NavMesh.AllAreas) ? h2.position : from;
        }

        /// <summary>
        /// Samples 40 points in an 18 m square around the bot and rejects any within 6 m of the
        /// threat. The first 30 must also have something overhead within 1.6 m; the last 10 accept
        /// open ground, so it returns false only if all 40 fail.
        /// </summary>
        static bool FindHideSpot(Vector3 from, Vector3 threat, out Vector3 spot)
        {
            int lm = LayerMask.GetMask("Default");
            spot = from;
            for (int i = 0; i < 40; i++)
            {
                if (!NavMesh.SamplePosition(from + new Vector3(UnityEngine.Random.Range(-9f, 9f), 0f, UnityEngine.Random.Range(-9f, 9f)), out var hit, 2f, NavMesh.AllAreas)) continue;
                if (Vector3.Distance(hit.position, threat) < 6f) continue;
                if (i < 30 && !Physics.Raycast(hit.position + Vector3.up * 0.25f, Vector3.up, 1.6f, lm, QueryTriggerInteraction.Ignore)) continue;
                spot = hit.position; return true;
            }
            return false;
        }

        static Vector3 HeadOf(EnemyRobe r)
        {
            if (!r) return new Vector3(9999f, 9999f, 9999f);
            // Uses the creature's vision transform when it has one, otherwise a point 1.8 m above
            // its root.
            return (r.robeAnim && r.robeAnim.visionTransform) ? r.robeAnim.visionTransform.position : r.transform.position + Vector3.up * 1.8f;
        }

        static void SetBool(Animator a, string name, bool v)
        {
            // Only sets a bool that exists in the controller, so controllers without these
            // parameters are left untouched.
            foreach (var p in a.parameters)
                if (p.type == AnimatorControllerParameterType.Bool && p.name == name) { a.SetBool(name, v); return; }
        }

        // ------------------------------------------------------------------
        // Apparition
        // ------------------------------------------------------------------

        private void Spawn(CreatureManager m)
        {
            // Returns without setting spawnedForLevel until the avatar, creature agent and
            // generated level all exist, so Update retries each frame.
            var me = PlayerAvatar.instance;
            var monster = m.Monster;
            if (!me || !monster || !monster.enemy || !monster.enemy.NavMeshAgent || !LevelGenerator.Instance || !LevelGenerator.Instance.Generated)
                return;

            spawnedForLevel = true;
            ended = false;
            surviveT = 0f;

            // Bots use the creature's NavMesh agent type so they share its walkable areas.
            int agentType = monster.enemy.NavMeshAgent.Agent ? monster.enemy.NavMeshAgent.Agent.agentTypeID : 0;
            lastAgentType = agentType;
            int count = Cfg.BotsNombre.Value;
            var spawnAt = new List<Vector3>();

            // Les cinq points les plus proches de moi : ils se repandent
            var pts = LevelGenerator.Instance.LevelPathPoints;
            if (pts != null)
            {
                // Sorts the valid level points by distance to the player and keeps up to five.
                // Bots are shared out in turn, so seven bots on five points put two on each of the
                // first two.
                var near = new List<LevelPoint>(pts);
                near.RemoveAll(x => !x);
                Vector3 mePos = me.transform.position;
                near.Sort((a, b) => Vector3.Distance(a.transform.position, mePos).CompareTo(Vector3.Distance(b.transform.position, mePos)));
                for (int i = 0; i < near.Count && spawnAt.Count < 5; i++) spawnAt.Add(near[i].transform.position);
            }
            if (spawnAt.Count == 0) spawnAt.Add(me.transform.position);

            for (int i = 0; i < count; i++)
            {
                var c = spawnAt[i % spawnAt.Count];
                // Each spot gets up to 1.5 m of jitter and is snapped within 6 m; if that fails
                // the slot is skipped, so total can be below Cfg.BotsNombre, and the name for that
                // slot goes unused.
                if (!NavMesh.SamplePosition(c + new Vector3(UnityEngine.Random.Range(-1.5f, 1.5f), 0f, UnityEngine.Random.Range(-1.5f, 1.5f)), out var hit, 6f, NavMesh.AllAreas))
                    continue;

                var b = Create(me, m, Names[i % Names.Length], hit.position, agentType);
                if (b != null) bots.Add(b);
            }

            // total is fixed here and is what the victory checks use to tell a round that had bots
            // from one that had none.
            total = bots.Count;
            Plugin.Log.LogInfo($"Creature : {total} bots crees.");
            if (total > 0) Hud.Message($"{total} explorateurs se dispersent dans le noir... Chasse-les", 6f);
        }

        private void LeaveCorpse(Bot b)
        {
            try
            {
                // The corpse sits on the ground found by a 3 m cast down from 0.8 m up, or at the
                // bot's feet if nothing is hit.
                Vector3 p = b.Go.transform.position;
                if (Physics.Raycast(p + Vector3.up * 0.8f, Vector3.down, out var rh, 3f, LayerMask.GetMask("Default"), QueryTriggerInteraction.Ignore))
                    p = rh.point;
                // Un bot ressuscite puis re-bute : on remplace, jamais deux corps a la fois
                if (corpses.TryGetValue(b.Name, out var c0) && c0.Go) UnityEngine.Object.Destroy(c0.Go);
                // The first corpse id is BodyIdBase - 1, that is -8001, and each new corpse goes
                // one lower.
                corpses[b.Name] = new Corpse { Pos = p, Id = BodyIdBase - (++corpseSerial) };
                var host = CreatureManager.I?.Host;
                if (host != null) host.BodiesChanged();
            }
            catch (Exception e) { Plugin.Log.LogWarning("Creature : [Bot] corps impossible a laisser (" + e.Message + ")"); }
        }

        /// <summary>
        /// Appends to four caller lists in corpse order. Positions are raised 0.3 m, progress stays
        /// in raw seconds unlike CorpseProgress, and self gets only the ids the Veilleur reported
        /// in the last 0.4 s.
        /// </summary>
        internal void BodiesForNet(List<int> ids, List<Vector3> pos, List<float> prog, List<int> self)
        {
            foreach (var c in corpses.Values)
            {
                ids.Add(c.Id);
                pos.Add(c.Pos + Vector3.up * 0.3f);
                prog.Add(c.Prog);
                if (Time.time - c.VeilSeenT < 0.4f) self.Add(c.Id);
            }
        }

        internal int CorpseCount { get { return corpses.Count; } }

        internal bool CorpseOf(string name, out Vector3 pos)
        {
            pos = Vector3.zero;
            Corpse c;
            if (name == null || !corpses.TryGetValue(name, out c)) return false;
            pos = c.Pos;
            return true;
        }

        // Relevage : le bot reapparait au corps meme
        internal bool ReviveBot(CreatureManager m, string name)
        {
            Corpse c;
            if (!corpses.TryGetValue(name, out c)) return false;
            var me = PlayerAvatar.instance;
            if (!me) return false;
            if (!NavMesh.SamplePosition(c.Pos, out var hit, 3f, NavMesh.AllAreas)) return false;
            var b = Create(me, m, name, hit.position, lastAgentType);
            if (b == null) return false;
            // La ligne dit qui l'a ramene
            string helper = c.VeilEver && c.HelpEver ? "un allie et son Veilleur"
                : c.VeilEver ? "son Veilleur" : "un allie";
            if (c.Go) UnityEngine.Object.Destroy(c.Go);
            corpses.Remove(name);
            var host = CreatureManager.I?.Host;
            if (host != null) host.BodiesChanged();
            // A revived bot starts unrevealed, with a 3 s wait before it may hide.
            b.RevealT = 0f; b.HideCd = 3f;
            bots.Add(b);
            Net.Send(183, new object[] { name + " a ete reconstruit par " + helper + " !", 5f }, -1, true);
            Plugin.Log.LogInfo("Creature : [Bot] " + name + " reconstruit par " + helper);
            return true;
        }

        /// <summary>
        /// Builds the bot's root object, a visual child, a spot lamp and a NavMeshAgent, and gives
        /// the bot a new negative id each time.
        /// </summary>
        private BotManager.Bot Create(PlayerAvatar me, CreatureManager m, string name, Vector3 pos, int agentType)
        {
            var go = new GameObject("CreatureBot " + name);
            go.transform.position = pos;

            var b = new Bot { Name = name, Go = go, Brave = UnityEngine.Random.value < Cfg.BotsCourage.Value, TalkT = UnityEngine.Random.Range(5f, 20f) };

            // Le personnage : un clone de l'avatar, retire de la scene pendant sa fabrication
            GameObject visual = null;
            Vector3 visOffset = Vector3.zero;
            // If cloning fails or returns nothing, a capsule without a collider is used, raised 1
            // m so its base sits at the root.
            try { visual = CloneVisual(me, m); if (visual) RedEyes.Register(visual, me); }
            catch (Exception e) { Plugin.Log.LogWarning("Bot : copie de l'avatar impossible, forme simple utilisee. " + e.Message); }
            if (!visual)
            {
                visual = GameObject.CreatePrimitive(PrimitiveType.Capsule);
                UnityEngine.Object.Destroy(visual.GetComponent<Collider>());
                visOffset = Vector3.up;
            }
            visual.transform.SetParent(go.transform, false);
            visual.transform.localPosition = visOffset;
            visual.transform.localRotation = Quaternion.identity;
            b.Visual = visual;
            b.VisualScale = visual.transform.localScale;
            b.Id = -(++nextId);
            b.Rends = visual.GetComponentsInChildren<Renderer>(true);
            b.RendOn = new bool[b.Rends.Length];
            // Snapshot of each renderer's enabled state, which Update reapplies every frame.
            for (int i = 0; i < b.Rends.Length; i++) b.RendOn[i] = b.Rends[i] && b.Rends[i].enabled;

            b.Anim = visual.GetComponentInChildren<Animator>(true);
            // Animation events and root motion are turned off so the clone only plays poses, and
            // it keeps animating off screen.
            if (b.Anim) { b.Anim.fireEvents = false; b.Anim.applyRootMotion = false; b.Anim.cullingMode = AnimatorCullingMode.AlwaysAnimate; }

            // La lampe qu'il pointe vers la creature
            var lg = new GameObject("Lampe");
            lg.transform.SetParent(go.transform, false);
            lg.transform.localPosition = new Vector3(0.15f, 1.35f, 0.25f);
            b.LampPos = lg.transform.localPosition;
            b.Lamp = lg.AddComponent<Light>();
            b.Lamp.type = LightType.Spot;
            b.Lamp.range = 12f;
            b.Lamp.spotAngle = 50f;
            b.Lamp.intensity = 2.2f;
            b.Lamp.color = new Color(1f, 0.95f, 0.85f);
            b.Lamp.shadows = LightShadows.Soft;

            b.Agent = go.AddComponent<NavMeshAgent>();
            b.Agent.agentTypeID = agentType;
            b.Agent.radius = 0.35f;
            b.Agent.height = 1.7f;
            b.Agent.speed = 2.1f;
            b.Agent.acceleration = 10f;
            b.Agent.angularSpeed = 540f;
            b.Agent.stoppingDistance = 0.3f;
            b.Agent.autoBraking = true;
            // Update moves the transform itself, passing each step through the host's door check.
            b.Agent.updatePosition = false;
            // If the agent did not land on the NavMesh at creation, Warp places it on the sampled
            // position.
            if (!b.Agent.isOnNavMesh) b.Agent.Warp(pos);

            b.State = St.Explore;
            return b;
        }

        // Copie du visuel du joueur, sans composants actifs ; sans cosmetiques si demande.
        internal static GameObject CloneVisual(PlayerAvatar me, CreatureManager m, bool noCosmetics = false)
        {
            // On part de l'enfant playerAvatarVisuals
            GameObject src = me.playerAvatarVisuals ? me.playerAvatarVisuals.gameObject : null;
            if (!src) return null;
            var srcRends = src.GetComponentsInChildren<Renderer>(true);
            // Sans cosmetiques on liste les transforms AVANT de lacher la copie, pour la comparaison a l'identique
            Transform[] srcAll = noCosmetics ? src.GetComponentsInChildren<Transform>(true) : null;
            var holder = new GameObject("BotHolder");
            holder.SetActive(false);
            var clone = UnityEngine.Object.Instantiate(src, holder.transform);
            var pvis = clone.GetComponent<PlayerAvatarVisuals>();
            var home = pvis ? pvis.meshParent : null;
            var rends = clone.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < rends.Length; i++)
            {
                bool on = i < srcRends.Length ? m.OriginalEnabled(srcRends[i]) : true;
                rends[i].enabled = on;
                rends[i].shadowCastingMode = ShadowCastingMode.On;
                if (rends[i] is SkinnedMeshRenderer sk) sk.updateWhenOffscreen = true;
            }
            if (noCosmetics) StripCosmetics(src, srcAll, clone);
            // Four passes are made so that components blocked by other components' dependencies in
            // one pass can be removed in a later one.
            for (int p = 0; p < 4; p++)
            {
                foreach (var j in clone.GetComponentsInChildren<Joint>(true)) UnityEngine.Object.DestroyImmediate(j);
                foreach (var mb in clone.GetComponentsInChildren<MonoBehaviour>(true)) if (mb) UnityEngine.Object.DestroyImmediate(mb);
                foreach (var c in clone.GetComponentsInChildren<Collider>(true)) UnityEngine.Object.DestroyImmediate(c);
                foreach (var rb in clone.GetComponentsInChildren<Rigidbody>(true)) UnityEngine.Object.DestroyImmediate(rb);
                foreach (var a in clone.GetComponentsInChildren<AudioSource>(true)) UnityEngine.Object.DestroyImmediate(a);
                foreach (var l in clone.GetComponentsInChildren<Light>(true)) UnityEngine.Object.DestroyImmediate(l);
            }
            int def = LayerMask.NameToLayer("Default");
            foreach (var t in clone.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = def;
            if (home) home.SetActive(true);
            // The copy is detached before it is activated and before the holder is destroyed, so
            // it survives on its own.
            clone.transform.SetParent(null, false);
            clone.SetActive(true);
            UnityEngine.Object.Destroy(holder);
            return clone;
        }

        // Retire d'une copie du visuel ce que le joueur porte en cosmetiques.
        // On compare aux transforms du joueur SOURCE pris avant la copie : meme ordre dans la copie.
        static bool cosmeticLogged;
        /// <summary>
        /// Relies on the source and the clone listing their transforms in the same order, so a
        /// source index points to the matching clone object; if the counts differ it removes
        /// nothing.
        /// </summary>
        static void StripCosmetics(GameObject src, Transform[] srcAll, GameObject clone)
        {
            try
            {
                var cloneAll = clone.GetComponentsInChildren<Transform>(true);
                if (srcAll == null || cloneAll.Length != srcAll.Length)
                {
                    Plugin.Log.LogWarning("Creature : [PNJ] cosmetiques : hierarchie differente, rien retire");
                    return;
                }
                var idxOf = new Dictionary<Transform, int>();
                for (int i = 0; i < srcAll.Length; i++) idxOf[srcAll[i]] = i;
                var doomed = new HashSet<int>();
                var neededTypes = new HashSet<SemiFunc.CosmeticType>();
                // (a) les Cosmetic du joueur et leurs meshParents
                var asm = typeof(BotManager).Assembly;
                foreach (var co in src.GetComponentsInChildren<Cosmetic>(true))
                {
                    if (!co) continue;
                    neededTypes.Add(co.type);
                    if (idxOf.TryGetValue(co.transform, out var ci)) doomed.Add(ci);
                    if (co.meshParents != null) foreach (var mp in co.meshParents)
                        if (mp && idxOf.TryGetValue(mp, out var mi)) doomed.Add(mi);
                }
                // (b) composants d'assemblies tierces sous le joueur (ni le jeu, ni ce mod)
                foreach (var mb in src.GetComponentsInChildren<MonoBehaviour>(true))
                {
                    if (!mb) continue;
                    // Scripts from this mod's own assembly are kept, as are those from the listed
                    // game and library assemblies; any other assembly's script marks its object
                    // for removal.
                    if (mb.GetType().Assembly == asm) continue;
                    var asmName = mb.GetType().Assembly.GetName().Name;
                    if (asmName.StartsWith("Assembly-CSharp") || asmName.StartsWith("Unity")
                     || asmName.StartsWith("Photon") || asmName.StartsWith("Klattersynth")
                     || asmName.StartsWith("TextMesh")) continue;
                    if (mb.transform == src.transform) continue;
                    if (idxOf.TryGetValue(mb.transform, out var ii)) doomed.Add(ii);
                }
                // (c) les objets instancies (Clone) qui portent un rendu
                for (int i = 1; i < srcAll.Length; i++)
                    if (((UnityEngine.Object)srcAll[i]).name.Contains("(Clone)")
                     && srcAll[i].GetComponentInChildren<Renderer>(true)) doomed.Add(i);
                // (d) crochets des types de cosmetiques que le joueur porte : a CONSERVER, meme vides
                var pcos = src.GetComponent<PlayerCosmetics>() ?? src.GetComponentInParent<PlayerCosmetics>();
                var keepIdx = new List<int>();
                if (pcos != null && pcos.cosmeticParents != null)
                    foreach (var cp in pcos.cosmeticParents)
                    {
                        if (cp == null || cp.baseMeshes == null || !neededTypes.Contains(cp.cosmeticType)) continue;
                        foreach (var bm in cp.baseMeshes)
                            if (bm && idxOf.TryGetValue(bm, out var bi)) keepIdx.Add(bi);
                    }
                var removed = new List<string>();
                // Crochets d'abord : on les reactive
                foreach (var i in keepIdx)
                {
                    // Hooks that were also marked for removal are not reactivated.
                    if (doomed.Contains(i)) continue;          // le crochet est lui-meme a retirer
                    if (cloneAll[i]) cloneAll[i].gameObject.SetActive(true);
                }
                // intrus ensuite
                foreach (var i in doomed)
                {
                    var t = cloneAll[i];
                    // Destroying a parent also destroys its children, so their later clone entries
                    // read as null and are skipped here.
                    if (!t || t == clone.transform) continue; // on ne touche jamais la racine
                    removed.Add(((UnityEngine.Object)srcAll[i]).name);
                    UnityEngine.Object.DestroyImmediate(t.gameObject);
                }
                if (removed.Count > 0 && !cosmeticLogged)
                {   // journal : 1 ligne, 1re fois seulement
                    cosmeticLogged = true;
                    Plugin.Log.LogInfo("Creature : [PNJ] cosmetiques du joueur retires des exorcistes ("
                        + removed.Count + ") : " + string.Join(", ", removed));
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("Creature : [PNJ] cosmetiques : " + e.Message); }
        }
    }
}
