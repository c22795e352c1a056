// =============================================================
// GORE — les poupees n'en reviennent plus comme avant.
//
// Les bras et les jambes partent. Une poupee mutilee se traine ; sans
// plus aucun membre, elle ne vaut plus rien. Tout ce qui lui arrive fait
// monter la cruaute de la manche, et la cruaute monte la COLERE de la
// Creature : elle entend plus loin et court plus vite.
//
// L'hote possede la cruaute, les membres arraches et la colere, et les
// diffuse. Les autres voient le meme sang.
// =============================================================
using System.Collections.Generic;
using UnityEngine;

namespace NorteRix
{
    internal static class Gore
    {
        // MANCHE — la cruaute monte la COLERE de la Creature.
        internal const int KState = 60;      //  [1]level  [2]int[] keys [3]Missing [4]Wounds [5]Agit [6]Sew [7]stage [8]blood1000  [9]level1000
        /// <summary>
        /// Slot 4 of a tear message packs three values into one int: the holding actor shifted left
        /// by 8, wounds in bits 4 to 7 and the cause in the low four bits. For example, actor 3,
        /// wounds 2 and cause 1 give 768 + 32 + 1 = 801. LocalTear decodes this as 801 &gt;&gt; 8 =
        /// 3, (801 &gt;&gt; 4) &amp; 0xF = 2 and 801 &amp; 0xF = 1.
        /// </summary>
        internal const int KFx = 61;         //  [1]type [2]key [3]a [4]b [5]pos [6]dir
                                             //  arrachage : a = limb, b = extra (>> 8 : acteur qui tient, bits 4..7 : blessures, bas : cause)
                                             //  couture : a = limb

        internal const int FxTear = 0;
        /// <summary>
        /// Effect type codes go in slot 1 of a KFx message, and OnEvent's switch dispatches on
        /// them. Only FxStage is sent to the creature's actor alone; SendFx picks the target for
        /// the others.
        /// </summary>
        internal const int FxSplat = 1;
        /// <summary>
        /// For a bite, slot 3 holds the actor holding the doll. LocalBite uses it to aim the spray
        /// and to decide whose machine gets the shake, release and energy loss.
        /// </summary>
        internal const int FxBite = 2;
        /// <summary>
        /// For a sew, slot 3 is the limb index whose bit LocalSew clears from Missing.
        /// </summary>
        internal const int FxSew = 3;
        internal const int FxStage = 5;     //  palier de cruaute atteint (message a la creature)
        /// <summary>
        /// Slot 4 is a strength from 0 to 100 that scales the splat size from 0.06 to 0.14.
        /// </summary>
        internal const int FxPartSplat = 6; //  morceau qui s'ecrase
        /// <summary>
        /// Every machine shows this announcement except the one playing the creature.
        /// </summary>
        internal const int FxWorthless = 7; //  poupee sans membres : annonce

        /// <summary>
        /// These cause codes sit in the low four bits of the tear's extra value. In LocalTear, only
        /// CauseSelf changes anything: it adds a shriek when the torn limb is not index 4.
        /// </summary>
        internal const int CauseImpact = 0;
        internal const int CauseShake = 1;
        internal const int CauseSelf = 2;
        internal const int CauseClaw = 3;

        // --- etat local ----------------------------------------------------

        internal static float Cruelty;       // hote : la cruaute accumulee, remise a zero a chaque manche
        /// <summary>
        /// Round counter, incremented by OnRoundStart and zeroed by SessionReset. It raises base
        /// blood by 0.34 per round after the first.
        /// </summary>
        internal static int Rounds;          // hote : manches ecoulees
        /// <summary>
        /// Recompute derives this on the host; on clients the KState message overwrites it.
        /// </summary>
        internal static int Stage;           // hote : palier, 0..5 (replication)
        /// <summary>
        /// On clients this comes from state slot 9, divided by 1000.
        /// </summary>
        internal static float Level;         // hote : cruaute / plafond, 0..1 : la colere de la Creature
        /// <summary>
        /// Recompute refreshes it on every call, and a received state sets it to the level that
        /// state was sent for.
        /// </summary>
        internal static string LevelId;      // niveau de l'etat recu ou calcule
        internal static float BloodG;        // hote : sang de base (replication)
        /// <summary>
        /// Highest stage already announced to the creature this round, so each stage message goes
        /// out at most once per round.
        /// </summary>
        private static int lastStageAnnounced; // hote : dernier palier annonce
        /// <summary>
        /// OnRoundStart clears it, and EndingCaption checks it before any stage.
        /// </summary>
        internal static bool RitualWin;      // fin par le rituel : message de fin dedie
        /// <summary>
        /// Set when Recompute sees a real change and at round start; HostBroadcast clears it when
        /// it sends.
        /// </summary>
        internal static bool Dirty;
        /// <summary>
        /// Countdown in seconds until the periodic state broadcast; HostBroadcast resets it to 3
        /// after each send.
        /// </summary>
        private static float syncT;

        /// <summary>
        /// The feature is off if dolls are off, if the config entry is missing, or if its flag is
        /// false.
        /// </summary>
        internal static bool Enabled => Dolls.Enabled && Cfg.GoreActif != null && Cfg.GoreActif.B;

        // Get (avec creation), Peek (sans).
        internal static G Get(int key)
        {
            // Creating on first use lets a client that receives state or an effect for an unseen
            // doll key build its entry on the spot.
            if (!map.TryGetValue(key, out var g)) { g = new G { Key = key }; map[key] = g; }
            return g;
        }
        /// <summary>
        /// Every query below treats a null result as an intact doll with no wounds.
        /// </summary>
        internal static G Peek(int key) { return map.TryGetValue(key, out var g) ? g : null; }
        internal static IEnumerable<G> All => map.Values;

        /// <summary>
        /// The cap defaults to 60 when the setting is missing and is floored at 5 otherwise, so
        /// Level never divides by less than 5.
        /// </summary>
        internal static float Max => Cfg.GoreCruauteMax == null ? 60f : Mathf.Max(5f, Cfg.GoreCruauteMax.V);

        /// <summary>
        /// The 0.999 threshold absorbs float rounding when cruelty reaches the cap.
        /// </summary>
        internal static bool Full => Enabled && Level >= 0.999f;

        // ------------------------------------------------------------------
        // Requetes (clients comme hote)
        // ------------------------------------------------------------------

        internal static float BloodOf(int key) { var g = Peek(key); return Mathf.Clamp01(BloodG + 0.18f * (g != null ? g.Wounds : 0)); }
        /// <summary>
        /// BloodOf adds 0.18 per wound to base blood, clamped to 0..1. With base blood 0, one wound
        /// gives 0.18, which is not bloody, and two give 0.36, which is.
        /// </summary>
        internal static bool Bloody(int key) { return BloodOf(key) >= 0.35f; }
        /// <summary>
        /// 12 is bits 2 and 3, so both must be missing for a crawl.
        /// </summary>
        internal static bool Crawling(int key) { var g = Peek(key); return g != null && (g.Missing & 12) == 12; }
        /// <summary>
        /// Exactly one of bits 2 and 3 is missing.
        /// </summary>
        internal static bool Limping(int key) { var g = Peek(key); return g != null && (g.Missing & 12) != 0 && !Crawling(key); }
        /// <summary>
        /// Agit is stored as 0 to 100 and returned as 0 to 1; a doll with no entry reads 0.
        /// </summary>
        internal static float AgitOf(int key) { var g = Peek(key); return g == null ? 0f : g.Agit / 100f; }
        /// <summary>
        /// The 0.45 threshold means an Agit of 45 or more.
        /// </summary>
        internal static bool Sobbing(int key) { return Enabled && AgitOf(key) >= 0.45f; }
        /// <summary>
        /// 15 covers bits 0 to 3, so all four must be missing; bit 4 does not count here.
        /// </summary>
        internal static bool Worthless(int key) { var g = Peek(key); return Enabled && g != null && (g.Missing & 15) == 15; }

        // Vitesse propre a la poupee.
        internal static float SpeedMul(int key)
        {
            if (!Enabled) return 1f;
            var g = Peek(key); if (g == null) return 1f;
            // Counts how many of bits 2 and 3 are set. Missing = 4 gives 1 and 0.6 speed, Missing
            // = 12 gives 2 and 0.28, and Missing = 15 returns 0 before the count is used.
            int arms = ((g.Missing >> 2) & 1) + ((g.Missing >> 3) & 1);
            if ((g.Missing & 15) == 15) return 0f;
            return arms == 2 ? 0.28f : (arms == 1 ? 0.6f : 1f);
        }

        // Colere de la Creature : des le palier 4, elle entend plus loin et
        // court plus vite.
        internal static float HearMul => Enabled && Stage >= 4 && Cfg.GoreColereEcoute != null ? Mathf.Max(1f, Cfg.GoreColereEcoute.V) : 1f;
        /// <summary>
        /// HearMul floors its setting at 1, so anger never shrinks hearing range. Both multipliers
        /// switch on only from stage 4.
        /// </summary>
        internal static float SpeedMulCreature => Enabled && Stage >= 4 ? 1.08f : 1f;
        // Des le premier palier.
        internal static float FearMul => Enabled && Stage >= 1 ? 1.35f : 1f;

        // ------------------------------------------------------------------
        // Hote : cruaute, paliers, diffusion
        // ------------------------------------------------------------------

        internal static void OnRoundStart(CreatureManager m)
        {
            // Only the host resets; clients receive the fresh values through the next broadcast.
            if (!m.IsHost) return;
            Rounds++;
            Cruelty = 0f;
            Stage = 0;
            Level = 0f;
            lastStageAnnounced = 0;
            RitualWin = false;
            // Rounds is incremented before Recompute so base blood uses the new round. Round 1
            // gives (1 - 1) * 0.34 = 0, round 2 gives 0.34, and round 4 gives 1.02, clamped to 1.
            Recompute();
            // Forced so the reset state is sent even if Recompute saw nothing change.
            Dirty = true;
            Plugin.Log.LogInfo($"Creature : [Gore] manche {Rounds}, cruaute {Cruelty:0.0}, palier {Stage}, sang de base {BloodG:0.00}");
        }

        /// <summary>
        /// Zeroes the cross-round counters, including base blood. Unlike OnRoundStart it leaves
        /// Dirty, RitualWin and the per-doll map alone.
        /// </summary>
        internal static void SessionReset()
        {
            // The early return keeps per-frame calls from the main menu from logging again once
            // everything is already zero.
            if (Rounds == 0 && Cruelty == 0f && Stage == 0) return;
            Cruelty = 0f;
            Rounds = 0;
            Stage = 0;
            Level = 0f;
            BloodG = 0f;
            lastStageAnnounced = 0;
            Plugin.Log.LogInfo("Creature : [Gore] nouvelle session : cruaute remise a zero");
        }

        internal static void HostCruelty(CreatureManager m, float amount, string what)
        {
            // Nothing is added when the feature is off, the multiplier setting is missing or not
            // positive, or the amount is not positive.
            if (!Enabled || Cfg.GoreCruaute == null || Cfg.GoreCruaute.V <= 0f || amount <= 0f) return;
            Cruelty += amount * Cfg.GoreCruaute.V;
            int before = Stage;
            Recompute();
            Plugin.Log.LogInfo($"Creature : [Gore] cruaute +{amount:0.0} ({what}) -> {Cruelty:0.0}, palier {Stage}");
            // Announces only when this call raised the stage past the highest one already
            // announced. A jump from 1 to 3 sends only stage 3.
            if (Stage > before && Stage > lastStageAnnounced)
            {
                lastStageAnnounced = Stage;
                Plugin.Log.LogInfo($"Creature : [Gore] PALIER DE CRUAUTE {Stage}");
                // Sent reliably, and only to the creature's actor, once that actor number is known
                // (above 0).
                if (m.CreatureActor > 0)
                    Net.Send(198, new object[] { KFx, FxStage, 0, Stage, 0, Vector3.zero, Vector3.zero }, m.CreatureActor, true);
            }
        }

        private static void Recompute()
        {
            // Colere = cruaute relative au plafond ; le palier en est la
            // version discrete (0..5).
            float lv = Mathf.Clamp01(Cruelty / Max);
            // With Max 60, cruelty 25 gives level 0.4167 and stage floor(2.08) = 2. Cruelty 48
            // gives level 0.8, and the 0.0001 lifts 4.0 safely to stage 4. Cruelty 60 gives stage
            // 5.
            int st = Mathf.Clamp(Mathf.FloorToInt(lv * 5f + 0.0001f), 0, 5);
            // Sang de base : plein si le parametre le demande, sinon il monte
            // avec les manches et la cruaute.
            float bg = (Cfg.GoreSangPremiereManche != null && Cfg.GoreSangPremiereManche.B)
                ? 1f : Mathf.Clamp01((Rounds - 1) * 0.34f + Cruelty * 0.04f);
            // Values are replaced, and Dirty set, only past these thresholds. A level drift under
            // 0.01 leaves Level unchanged if stage and blood are also unchanged.
            if (st != Stage || Mathf.Abs(bg - BloodG) > 0.001f || Mathf.Abs(lv - Level) > 0.01f) { Stage = st; BloodG = bg; Level = lv; Dirty = true; }
            LevelId = CreatureManager.CurrentLevelId();
        }

        /// <summary>
        /// Sends when the countdown runs out (every 3 s), or early when Dirty once the countdown
        /// falls to 2.75 (fast) or 2.4. A change is therefore sent at least 0.25 s or 0.6 s after
        /// the previous send.
        /// </summary>
        internal static void HostBroadcast(float dt, bool fast)
        {
            syncT -= dt;
            if ((!Dirty || syncT > (fast ? 2.75f : 2.4f)) && syncT > 0f) return;
            syncT = 3f;
            Dirty = false;
            var keys = new List<int>();
            var mis = new List<int>();
            var wnd = new List<int>();
            var ag = new List<int>();
            var sw = new List<int>();
            // Only dolls in Dolls.List that have an entry are sent. The five lists share index
            // order, which the receiver relies on.
            foreach (var d in Dolls.List)
            {
                var g = Peek(d.Key); if (g == null) continue;
                keys.Add(g.Key); mis.Add(g.Missing); wnd.Add(g.Wounds); ag.Add(g.Agit); sw.Add(g.Sew);
            }
            // Sent to all (-1) and unreliable; the 3 s repeat covers losses. Blood and level
            // travel as thousandths in slots 8 and 9.
            Net.Send(198, new object[] {
                KState, CreatureManager.CurrentLevelId(),
                keys.ToArray(), mis.ToArray(), wnd.ToArray(), ag.ToArray(), sw.ToArray(),
                Stage, Mathf.RoundToInt(BloodG * 1000f), Mathf.RoundToInt(Level * 1000f)
            }, -1, false);
        }

        /// <summary>
        /// Effects default to all actors (-1) and are always reliable, on the same event code as
        /// the state.
        /// </summary>
        internal static void SendFx(int type, int key, int a, int b, Vector3 pos, Vector3 dir, int target = -1)
        {
            Net.Send(198, new object[] { KFx, type, key, a, b, pos, dir }, target, true);
        }

        internal static void OnEvent(CreatureManager m, object[] a)
        {
            int k = (int)a[0];
            if (k == KState)
            {
                // The host owns this state and ignores its own broadcast.
                if (m.IsHost) return;
                // State sent for a different level is dropped.
                if ((string)a[1] != CreatureManager.CurrentLevelId()) return;
                var keys = (int[])a[2]; var mis = (int[])a[3]; var wnd = (int[])a[4]; var ag = (int[])a[5]; var sw = (int[])a[6];
                // Overwrites the replicated fields of each listed key; entries not in the message
                // are left as they were.
                for (int i = 0; i < keys.Length; i++)
                {
                    var g = Get(keys[i]);
                    g.Missing = mis[i]; g.Wounds = wnd[i]; g.Agit = ag[i]; g.Sew = sw[i];
                }
                Stage = (int)a[7];
                BloodG = (int)a[8] / 1000f;
                // The length check accepts state messages that stop at slot 8.
                if (a.Length > 9) Level = (int)a[9] / 1000f;
                LevelId = (string)a[1];
                return;
            }
            // Effects are played only while the manager is active; state above is applied
            // regardless.
            if (k != KFx || !m.Active) return;
            int type = (int)a[1];
            int key = (int)a[2];
            int x = (int)a[3];
            int y = (int)a[4];
            Vector3 pos = (Vector3)a[5];
            Vector3 dir = (Vector3)a[6];
            switch (type)
            {
                case FxTear: LocalTear(m, key, x, y, pos, dir); break;
                case FxSplat: LocalSplat(m, key, pos, dir, x, y); break;
                case FxBite: LocalBite(m, key, x, pos); break;
                case FxSew: LocalSew(m, key, x); break;
                // Strength y from 0 to 100 maps to a splat size of 0.06 to 0.14, so 50 gives 0.10.
                case FxPartSplat: GoreArt.Splat(pos, dir, Mathf.Lerp(0.06f, 0.14f, y / 100f), true); GoreSfx.Splat(pos, true, y / 100f); break;
                case FxWorthless: if (!m.IsLocalCreature) Hud.Message("Plus un membre : cette poupee ne vaut plus RIEN.", 3.5f); break;
                // x is the stage: 5 or more, 4 and 2 each have a line, and every other stage
                // shares the last one.
                case FxStage:
                    if (m.IsLocalCreature)
                        Hud.Message(x >= 5
                            ? "LE CERCLE IMPIE EST ALLUME : ILS PEUVENT TE BANNIR. Tu le vois a travers les murs, empeche-les."
                            : (x == 4
                                ? "ILS LES MUTILENT. TA COLERE EST TOTALE : tu entends plus loin, tu cours plus vite, leur sang luit pour toi."
                                : (x == 2 ? "Ils dechirent tes enfants... ta colere monte." : "Tu sens qu'on leur fait du mal.")), 5f);
                    break;
            }
        }

        // ------------------------------------------------------------------
        // Effets locaux (tous ordinateurs : le visuel suit le fait)
        // ------------------------------------------------------------------

        private static Dolls.Doll FindDoll(int key)
        {
            // Returns the first doll with this key, or null.
            return Dolls.List.Find(d => d.Key == key);
        }

        /// <summary>
        /// Runs on every machine that receives the tear. It records the state first, then draws at
        /// the limb joint.
        /// </summary>
        private static void LocalTear(CreatureManager m, int key, int limb, int extra, Vector3 joint, Vector3 dir)
        {
            var g = Get(key);
            // OR-ing the bit makes a repeated tear of the same limb harmless.
            g.Missing |= 1 << limb;
            var d = FindDoll(key);
            bool bloody;
            int actorOfGrasp = extra >> 8;
            int wounds = (extra >> 4) & 0xF;
            int cause = extra & 0xF;
            // Wounds only rise from a tear message, never fall.
            g.Wounds = Mathf.Max(g.Wounds, wounds);
            // Bloodiness is read after the wound count has been raised.
            bloody = Bloody(key);
            // Only the player whose actor held the doll lets go, locked out of grabbing for 0.6 s.
            if (actorOfGrasp > 0 && actorOfGrasp == Net.LocalActor) ReleaseLocal(0.6f);
            Vector3 at = joint;
            // The live joint position is used only when the doll's visual root exists and is
            // active; otherwise the sent position is kept.
            if (d != null && d.Vis != null && d.Vis.Root && d.Vis.Root.activeInHierarchy)
            {
                at = d.Vis.JointWorld(limb);
                d.Vis.SetGore(g.Missing, bloody, StainsOf(key));
                // Shown records the mask last drawn.
                g.Shown = g.Missing;
            }
            // Limb 4 gets a stronger spray (1.6) and 14 stuffing pieces instead of 9.
            if (bloody) GoreArt.Spray(at, dir, limb == 4 ? 1.6f : 1f);
            GoreArt.Stuffing(at, dir, bloody ? BloodOf(key) : 0f, limb == 4 ? 14 : 9);
            GoreSfx.Rip(at, bloody);
            if (d != null && limb == 4)
            {
                GoreSfx.Shriek(at);
                // Sang sur le sol.
                Vector3 foot = d.Vis != null && d.Vis.Root ? d.Vis.Root.transform.position : joint;
                // La silhouette a la craie, la ou la poupee a perdu la tete.
                GoreArt.Chalk(foot, bloody, key);
                // Casts from 0.3 above the doll down 3 units on the Default layer, ignoring
                // triggers, to place the floor stain.
                if (bloody && Physics.Raycast(foot + Vector3.up * 0.3f, Vector3.down, out var gh, 3f, LayerMask.GetMask("Default"), QueryTriggerInteraction.Ignore))
                    GoreArt.Splat(gh.point, gh.normal, 0.20f, false);
            }
            else if (cause == CauseSelf) GoreSfx.Shriek(at);
        }

        /// <summary>
        /// Slot 3 carries the wound count here and slot 4 a strength from 0 to 100.
        /// </summary>
        private static void LocalSplat(CreatureManager m, int key, Vector3 at, Vector3 normal, int wounds, int strength)
        {
            var g = Get(key);
            g.Wounds = Mathf.Max(g.Wounds, wounds);
            bool bloody = Bloody(key);
            float s = Mathf.Clamp01(strength / 100f);
            if (bloody)
            {
                // At strength 50 and full blood, size is lerp(0.09, 0.22, 0.5) = 0.155 times 1.2,
                // which is about 0.186.
                GoreArt.Splat(at, normal, Mathf.Lerp(0.09f, 0.22f, s) * (0.7f + 0.5f * BloodOf(key)), true);
                GoreArt.Spray(at + normal * 0.05f, normal, 0.35f + 0.4f * s);
            }
            // A bloody splat throws 3 stuffing pieces, a clean one 5.
            GoreArt.Stuffing(at + normal * 0.05f, normal, bloody ? BloodOf(key) : 0f, bloody ? 3 : 5);
            GoreSfx.Splat(at, bloody, s);
        }

        private static void LocalBite(CreatureManager m, int key, int holder, Vector3 at)
        {
            GoreSfx.Bite(at);
            var d = FindDoll(key);
            // Records the bite time on the local doll.
            if (d != null) d.BiteT0 = Time.time;
            Vector3 toward = Vector3.up;
            var av = holder > 0 ? Net.AvatarOf(holder) : null;
            // Aims the spray at about 1.1 above the holder's avatar position, falling back to
            // straight up when the holder is unknown or the vector is almost zero.
            if (av) { toward = av.transform.position + Vector3.up * 1.1f - at; if (toward.sqrMagnitude > 0.001f) toward.Normalize(); else toward = Vector3.up; }
            bool bloody = Bloody(key);
            if (bloody) GoreArt.Spray(at, toward, 0.45f);
            GoreArt.Stuffing(at, toward, bloody ? BloodOf(key) : 0f, 4);
            // Only the holder's machine feels the bite. Camera errors are swallowed so the
            // release, energy loss and HUD still happen.
            if (holder > 0 && holder == Net.LocalActor)
            {
                try { GameDirector.instance?.CameraImpact.Shake(5f, 0.2f); GameDirector.instance?.CameraShake.ShakeDistance(3f, 1f, 6f, at, 0.45f); }
                catch { }
                ReleaseLocal(0.8f);
                var p = PlayerController.instance;
                if (p && Cfg.GoreMorsureEnergie != null)
                    p.EnergyCurrent = Mathf.Max(0f, p.EnergyCurrent - Cfg.GoreMorsureEnergie.V);
                GoreHud.Bite(Bloody(key));
                Hud.Message("Elle t'a MORDU !", 2.5f);
            }
        }

        private static void LocalSew(CreatureManager m, int key, int limb)
        {
            var g = Get(key);
            // The bit is cleared even when no visual exists.
            g.Missing &= ~(1 << limb);
            var d = FindDoll(key);
            if (d != null && d.Vis != null)
            {
                // If DollParts does not handle the sew, GoreArt shows the limb returning to the
                // joint instead.
                if (!DollParts.OnSew(key, limb))
                    GoreArt.ReturnLimb(key, limb, d.Vis.JointWorld(limb));
                d.Vis.SetGore(g.Missing, Bloody(key), StainsOf(key));
                g.Shown = g.Missing;
                GoreSfx.Sew(d.Vis.JointWorld(limb));
            }
        }

        /// <summary>
        /// Drops whatever the local player is grabbing; with no photon view the ID sent is -1, and
        /// failures are only logged.
        /// </summary>
        private static void ReleaseLocal(float lockTime)
        {
            var av = PlayerAvatar.instance;
            var gr = av ? av.physGrabber : null;
            var o = gr && gr.grabbed ? gr.grabbedPhysGrabObject : null;
            if (!o) return;
            try { gr.ReleaseObject(o.photonView ? o.photonView.ViewID : -1, lockTime); }
            catch (System.Exception e) { Plugin.Log.LogWarning("Creature : [Gore] lacher impossible : " + e.Message); }
        }

        // ------------------------------------------------------------------
        // Rendu continu : taches de sang sur le tissu, sang qui coule
        // ------------------------------------------------------------------

        internal static int StainsOf(int key)
        {
            // There are no stains without wounds or below the 0.35 bloody threshold. Otherwise the
            // count is round(blood × 6), kept within 1 to 6: blood 0.7 gives 4, and 0.36 gives 2.
            var g = Peek(key); if (g == null || g.Wounds <= 0) return 0;
            float b = BloodOf(key);
            return b < 0.35f ? 0 : Mathf.Clamp(Mathf.RoundToInt(b * 6f), 1, 6);
        }

        internal static void Visual(CreatureManager m, Dolls.Doll d, Vector3 c, bool held, float dt)
        {
            // Called per doll with its centre c; gore is reapplied to the visual on every call.
            if (!Enabled || d.Vis == null) return;
            var g = Peek(d.Key);
            if (g == null) return;
            bool bloody = Bloody(d.Key);
            d.Vis.SetGore(g.Missing, bloody, StainsOf(d.Key));
            g.Shown = g.Missing;
            if (!bloody) return;
            // Dripping needs a missing part or at least two wounds.
            if (g.Missing == 0 && g.Wounds < 2) return;
            float moving = new Vector3(d.Vel.x, 0f, d.Vel.z).magnitude;
            // A still, unheld doll caps its accumulator at 0.5, so dripping resumes partway once
            // it moves.
            if (!held && moving < 0.25f) { g.DripAcc = Mathf.Min(g.DripAcc, 0.5f); return; }
            int lost = 0;
            // Counts missing bits 0 to 4.
            for (int i = 0; i < 5; i++) if ((g.Missing & (1 << i)) != 0) lost++;
            // A held doll with one lost part, two wounds and full blood drips 2.2 × 1.3 × 1.3,
            // about 3.7 drops per second.
            float rate = (held ? 2.2f : 1.4f) * (0.5f + 0.5f * lost + 0.15f * g.Wounds) * Mathf.Lerp(0.6f, 1.3f, BloodOf(d.Key));
            g.DripAcc += dt * rate;
            // The loop lets a long frame emit several drops.
            while (g.DripAcc >= 1f)
            {
                g.DripAcc -= 1f;
                if (Physics.Raycast(c + Random.insideUnitSphere * 0.08f, Vector3.down, out var gh, 3f, LayerMask.GetMask("Default"), QueryTriggerInteraction.Ignore))
                    GoreArt.Drop(gh.point, gh.normal, Random.Range(0.012f, 0.03f) * (held ? 1f : 0.8f), true);
            }
        }

        internal static void OnBurnt(Dolls.Doll d, Vector3 at)
        {
            if (!Enabled) return;
            var g = Peek(d.Key);
            // A doll with no entry leaves remains with mask 0.
            GoreArt.Remains(d.Key, d.Size, g != null ? g.Missing : 0, at);
        }

        internal static void OnTornApart(Dolls.Doll d, Vector3 at)
        {
            if (!Enabled) return;
            // Blood shows if the doll is bloody or base blood is above 0.1.
            if (Bloody(d.Key) || BloodG > 0.1f)
            {
                GoreArt.Spray(at, Vector3.up, 1.4f);
                // La flaque sur le sol.
                if (Physics.Raycast(at + Vector3.up * 0.3f, Vector3.down, out var gh, 3f, LayerMask.GetMask("Default"), QueryTriggerInteraction.Ignore))
                    GoreArt.Splat(gh.point, gh.normal, 0.25f, true);
            }
        }

        // ------------------------------------------------------------------
        // Passage regulier : mise a jour des effets, nettoyage hors partie
        // ------------------------------------------------------------------

        internal static void LateUpdate(CreatureManager m)
        {
            // Called every frame on the main menu; SessionReset's early return keeps this cheap.
            if (SemiFunc.IsMainMenu()) SessionReset();
            if (!m.Active || !Enabled)
            {
                // Outside an active game, or with the feature off, leftover state is wiped only if
                // something remains, while world and paintings are restored each time.
                if (map.Count > 0 || GoreArt.Busy || GoreAmbience.Busy) ClearAll();
                GoreWorld.Restore();
                CursedPaintings.Clear();
                return;
            }
            float dt = Time.deltaTime;
            GoreArt.Update(m, dt);
            GoreWorld.Update(m, dt);
            GoreAmbience.Update(m, dt);
            CursedPaintings.Update(m, dt);
        }

        /// <summary>
        /// Empties the per-doll map and every linked gore subsystem. GoreWorld is restored before
        /// it is cleared.
        /// </summary>
        internal static void ClearAll()
        {
            map.Clear();
            GoreArt.Clear();
            GoreWorld.Restore();
            GoreWorld.Clear();
            GoreHud.Clear();
            Dolls.GoreClear();
            DollParts.ClearAll();
            GoreAmbience.Clear();
            Ritual.ClearAll();
            WallEyes.ClearAll();
        }

        internal static string EndingCaption()
        {
            // The stage counts as 0 when the feature is off; a ritual win takes precedence over
            // any stage.
            int s = Enabled ? Stage : 0;
            if (RitualWin) return "MISSION ACCOMPLIE. LA *SOCIETE DE SANCTIFICATION* VOUS REMERCIE. ELLE NE PROTEGERA PLUS PERSONNE. ^NOUS SAVIONS QUE NOUS POUVIONS COMPTER SUR VOUS^.";
            return s >= 4
                ? "MISSION ACCOMPLIE. LA *SOCIETE DE SANCTIFICATION* VOUS REMERCIE. NOUS N'AURIONS PAS FAIT MIEUX NOUS-MEMES. ^VOUS ETES DES NOTRES^."
                : (s >= 2 ? "MISSION ACCOMPLIE. LA *SOCIETE DE SANCTIFICATION* VOUS REMERCIE. NOS EQUIPES ONT RETROUVE TOUS LES MORCEAUX. ^VOUS POUVEZ ETRE FIERS^."
                    : (s >= 1 ? "MISSION ACCOMPLIE. LA *SOCIETE DE SANCTIFICATION* VOUS REMERCIE. GRACE A VOUS, ELLES NE FERONT PLUS DE MAL A PERSONNE. VOUS AVEZ ETE ^TRES MINUTIEUX^."
                        : "MISSION ACCOMPLIE. LA *SOCIETE DE SANCTIFICATION* VOUS REMERCIE. GRACE A VOUS, ELLES NE FERONT PLUS DE MAL A PERSONNE. ^VOUS POUVEZ ETRE FIERS^."));
        }

        internal static string DebugLine()
        {
            int lost = 0, torn = 0;
            // Counts missing bits 0 to 4 across all entries, plus how many dolls lost at least
            // one.
            foreach (var g in map.Values) { int c = 0; for (int i = 0; i < 5; i++) if ((g.Missing & (1 << i)) != 0) c++; if (c > 0) torn++; lost += c; }
            return $"Gore : cruaute du niveau {Cruelty:0.0}/{Max:0} (palier {Stage}/5, {Level * 100f:0} %), manche {Rounds}, " +
                   $"sang de base {BloodG:0.00}, {lost} membre(s) arrache(s) sur {torn} poupee(s), {GoreArt.DebugCounts()}";
        }

        // Menu de test : ajoute de la cruaute sur l'hote.
        internal static string DebugCruelty(CreatureManager m, float add)
        {
            if (!m.IsHost) return "hote seulement";
            // Divides by the multiplier so that add is the final increase: add 10 with multiplier
            // 2 passes 5, and HostCruelty adds 5 × 2 = 10.
            HostCruelty(m, add / Mathf.Max(0.01f, Cfg.GoreCruaute.V), "menu de test");
            return $"cruaute {Cruelty:0.0}, palier {Stage}";
        }

        // ------------------------------------------------------------------

        private static readonly Dictionary<int, G> map = new Dictionary<int, G>();

        /// <summary>
        /// Per-doll state keyed by doll key. Only Missing, Wounds, Agit and Sew are replicated; the
        /// other fields stay local to each machine.
        /// </summary>
        internal sealed class G
        {
            public int Key;
            public int Missing;     // bitmask des morceaux arraches
            public int Wounds;      // blessures ouvertes
            public int Agit;        // agitation 0..100
            public int Sew;         // coutures
            public float HeldT;

            public float AgitF;
            public float ShakePart;
            public float SewT;
            public float LastFx = -9f;
            public float FrozenUntil;
            public float FrozenCd;
            public float MinorAcc;
            public float NextCheck;
            public int Bites;
            public bool WasHeld;
            public Vector3 PrevV;
            public bool HasPrev;
            public Vector3 SelfDv;
            public float DripAcc;   // gouttes au sol
            public float HintAt = -99f;
            /// <summary>
            /// Starts at -1 so it differs from any real mask until the first draw.
            /// </summary>
            public int Shown = -1;
        }
    }
}
