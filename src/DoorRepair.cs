/*
 * Tracks the hinged doors of the current level so that a door the creature tears off can be put
 * back as it was. The tracking keeps a snapshot of each intact door: its child layers, resting
 * centre and hinge joint settings. On the host, HostVanish hides a door and broadcasts it, and
 * every client runs ApplyVanish and ApplyRestore for the same id. A non-creature player who looks
 * at a broken door from close range sends its id every 0.2 s. HostUpdate fills a gauge per door
 * and calls Rebuild once the gauge reaches the configured duration. All dictionaries share one id
 * scheme and are wiped whenever the level id changes.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace NorteRix;

// Les portes endommagées : la créature peut les arracher. Les autres joueurs les
// remontent en les regardant de près assez longtemps. L'hôte tient la jauge de
// réparation et diffuse la disparition et le retour de chaque porte.
internal static class DoorRepair
{
    /// <summary>
    /// Level id the dictionaries belong to; any change empties them in EnsureSnapshots.
    /// </summary>
    private static string level;
    /// <summary>
    /// Countdown between door scans, refilled to 4 s; setting it to zero forces the next call to
    /// scan.
    /// </summary>
    private static float scanTimer;

    internal static int LocalDoor;     // la porte cassée visée par le joueur local
    /// <summary>
    /// Seconds the local player has spent aiming at LocalDoor. It is only a local display value,
    /// and it restarts at zero whenever the aimed door changes.
    /// </summary>
    internal static float LocalProgress;
    /// <summary>
    /// Set when any broken door is within repair distance, even if no door is inside the aiming
    /// cone.
    /// </summary>
    internal static bool NearBrokenDoor;

    // Une entrée par porte connue, identifiée par son ViewID (ou son InstanceID hors multijeu).
    private static readonly Dictionary<int, Snap> snaps = new();
    /// <summary>
    /// Host-side repair gauge in seconds, per door id.
    /// </summary>
    private static readonly Dictionary<int, float> progress = new();
    /// <summary>
    /// Time.time of the last repair request per door; a door listed here is one HostUpdate is
    /// currently repairing.
    /// </summary>
    private static readonly Dictionary<int, float> lastRequest = new();

    /// <summary>
    /// State recorded while the door is still intact; it is never refreshed afterwards, so later
    /// damage cannot overwrite it.
    /// </summary>
    private class Snap
    {
        public PhysGrabHinge H;
        public Transform[] T;
        /// <summary>
        /// Parallel to T: Layers[i] is the layer T[i] had when the snapshot was taken.
        /// </summary>
        public int[] Layers;
        public bool ParticleDisable;
        /// <summary>
        /// World centre of mass at snapshot time. Distance and aiming tests use this point, so they
        /// still work once the door is hidden or has fallen.
        /// </summary>
        public Vector3 RestCenter;

        // La charnière, notée pour être remontée à l'identique.
        public bool HasJoint;
        public Rigidbody ConnectedBody;
        public Vector3 Anchor, Axis, ConnectedAnchor;
        public bool AutoConfigure, UseLimits, UseSpring, UseMotor, EnableCollision, EnablePreprocessing;
        public JointLimits Limits;
        public JointSpring Spring;
        public JointMotor Motor;
        public float BreakForce, BreakTorque, MassScale, ConnectedMassScale;

        /// <summary>
        /// HiddenR and HiddenC hold exactly the components ApplyVanish disabled, so restoring never
        /// enables a renderer or collider that was already off.
        /// </summary>
        public bool Vanished;
        public readonly List<Renderer> HiddenR = new();
        public readonly List<Collider> HiddenC = new();
    }

    /// <summary>
    /// False for a null or destroyed component as well as for objects without a hinge.
    /// </summary>
    internal static bool IsDoor(Component c) =>
        c && c.GetComponent<PhysGrabHinge>() != null;

    /// <summary>
    /// Host entry point. The door must already be snapshotted, otherwise it is ignored. Enemies are
    /// sent to investigate within 12 units of it, and the vanish event (subtype 15, position, id)
    /// goes out before the door is hidden locally.
    /// </summary>
    internal static void HostVanish(PhysGrabHinge h)
    {
        if (!h) return;
        EnsureSnapshots();
        int id = IdOf(h);
        if (!snaps.ContainsKey(id)) return;           // porte non notée : rien à en faire
        // La porte arrachée attire les ennemis.
        if (h.physGrabObject) EnemyDirector.instance?.SetInvestigate(h.physGrabObject.centerPoint, 12f);
        Net.Send(184, new object[] { (byte)15, h.transform.position, id }, -1, true);
        ApplyVanish(id);
    }

    internal static void ApplyVanish(int id)
    {
        EnsureSnapshots();
        // Returning when already vanished makes repeated vanish events harmless and keeps the
        // first hidden lists intact.
        if (!snaps.TryGetValue(id, out Snap s) || !s.H || s.Vanished) return;
        PhysGrabHinge h = s.H;
        s.Vanished = true;
        s.HiddenR.Clear();
        s.HiddenC.Clear();
        // Cache, sans Destroy : le PhysGrabObject garde sa structure.
        foreach (Renderer r in h.GetComponentsInChildren<Renderer>(true))
            if (r && r.enabled) { r.enabled = false; s.HiddenR.Add(r); }
        foreach (Collider c in h.GetComponentsInChildren<Collider>(true))
            if (c && c.enabled) { c.enabled = false; s.HiddenC.Add(c); }
        // Plus de corps physique qui tomberait à travers le sol : figé dans son cadre.
        PhysGrabObject g = h.physGrabObject;
        // Kinematic with zero velocity, so the hidden body stays where it was instead of drifting.
        if (g && g.rb) { g.rb.linearVelocity = Vector3.zero; g.rb.isKinematic = true; }
        h.dead = false;
        h.deadTimer = 0f;
        // The broken flag is what UpdateLocal and Rebuild look for, while dead stays cleared so
        // the object is kept rather than treated as dead.
        h.broken = true;
        if (g) g.dead = false;
    }

    internal static int IdOf(PhysGrabHinge h)
    {
        // The Photon ViewID is the same on every client, so ids in network messages match; the
        // instance id fallback is only meaningful on this machine.
        if (Net.Multi && h.physGrabObject && h.physGrabObject.photonView) return h.physGrabObject.photonView.ViewID;
        return h.GetInstanceID();
    }

    // ---- suivi du niveau ----------------------------------------------------------

    private static void EnsureSnapshots()
    {
        string lv = CreatureManager.CurrentLevelId();
        if (lv != level)
        {
            level = lv;
            snaps.Clear();
            progress.Clear();
            lastRequest.Clear();
            scanTimer = 0f;
        }
        // The level reset above still runs before this check, but no door is scanned until
        // generation has finished.
        if (!LevelGenerator.Instance || !LevelGenerator.Instance.Generated) return;
        scanTimer -= Time.deltaTime;
        if (scanTimer > 0f) return;
        scanTimer = 4f;
        foreach (PhysGrabHinge h in UnityEngine.Object.FindObjectsByType<PhysGrabHinge>(FindObjectsSortMode.None))
        {
            if (!h || h.broken || h.dead || !h.physGrabObject) continue;   // seules les portes intactes sont notées
            int id = IdOf(h);
            // A door already known keeps its first snapshot, so a door broken after that still
            // restores to its intact state.
            if (snaps.ContainsKey(id)) continue;
            Snap s = new() { H = h, T = h.GetComponentsInChildren<Transform>(true) };
            s.Layers = new int[s.T.Length];
            for (int i = 0; i < s.T.Length; i++) s.Layers[i] = s.T[i].gameObject.layer;
            s.ParticleDisable = h.impactDetector && h.impactDetector.particleDisable;
            s.RestCenter = h.physGrabObject.rb ? h.physGrabObject.rb.worldCenterOfMass : h.transform.position;
            // The pattern rejects both a null reference and a destroyed Unity joint.
            if (h.joint is { } j && j)
            {
                s.HasJoint = true;
                s.ConnectedBody = j.connectedBody;
                s.Anchor = j.anchor;
                s.Axis = j.axis;
                s.AutoConfigure = j.autoConfigureConnectedAnchor;
                s.ConnectedAnchor = j.connectedAnchor;
                s.UseLimits = j.useLimits;
                s.Limits = j.limits;
                s.UseSpring = j.useSpring;
                s.Spring = j.spring;
                s.UseMotor = j.useMotor;
                s.Motor = j.motor;
                s.BreakForce = j.breakForce;
                s.BreakTorque = j.breakTorque;
                s.EnableCollision = j.enableCollision;
                s.EnablePreprocessing = j.enablePreprocessing;
                s.MassScale = j.massScale;
                s.ConnectedMassScale = j.connectedMassScale;
            }
            snaps[id] = s;
        }
    }

    // ---- le tick local ------------------------------------------------------------

    internal static void UpdateLocal(CreatureManager m)
    {
        NearBrokenDoor = false;
        if (!m.Active || !Cfg.PortesReconstructibles.B)
        {
            LocalDoor = 0;
            LocalProgress = 0f;
            return;
        }
        EnsureSnapshots();
        PlayerAvatar pa = PlayerAvatar.instance;
        Camera cam = Camera.main;
        // The creature's own player never repairs, nor does a disabled avatar.
        if (m.IsLocalCreature || !pa || pa.isDisabled || !cam)
        {
            LocalDoor = 0;
            LocalProgress = 0f;
            return;
        }

        int best = 0;
        // Starting at the configured angle means only doors inside that cone can win; with a 30°
        // limit and doors at 12° and 25°, the 12° door is picked.
        float bestA = Cfg.ReparationAngle;
        Vector3 camPos = cam.transform.position;
        Vector3 camFwd = cam.transform.forward;
        foreach (var kv in snaps)
        {
            Snap s = kv.Value;
            if (!s.H) continue;
            bool broken = s.H.broken || s.Vanished;
            if (!broken) continue;
            Vector3 v = s.RestCenter - camPos;
            if (v.magnitude > Cfg.ReparationDistance) continue;
            // Set before the angle test, so being near counts even when the player is looking
            // away.
            NearBrokenDoor = true;
            float a = Vector3.Angle(camFwd, v);
            if (a < bestA) { bestA = a; best = kv.Key; }
        }

        if (best == 0)
        {
            LocalDoor = 0;
            LocalProgress = 0f;
            return;
        }
        // Switching target restarts local progress; the host gauge for the old door lapses on its
        // own.
        if (best != LocalDoor) { LocalDoor = best; LocalProgress = 0f; }
        LocalProgress += Time.deltaTime;

        // Le serveur tient la jauge : la demande est répétée toutes les 0,2 s.
        sendTimer -= Time.deltaTime;
        if (sendTimer <= 0f)
        {
            sendTimer = 0.2f;
            Net.Send(190, best, 0, false);
        }
    }

    private static float sendTimer;

    /// <summary>
    /// Only stamps the time; HostUpdate turns these stamps into progress.
    /// </summary>
    internal static void OnRequest(int door) =>
        lastRequest[door] = Time.time;

    internal static void HostUpdate(float dt)
    {
        if (lastRequest.Count == 0) return;
        // Ids are collected first because the dictionaries cannot be modified while lastRequest is
        // being enumerated.
        List<int> fix = null, drop = null;
        foreach (var kv in lastRequest)
        {
            if (Time.time - kv.Value >= 0.45f)
            {
                // Plus réclamée depuis 0,45 s : jauge remise à zéro,
                // la réparation se reprend depuis le début.
                (drop ??= new()).Add(kv.Key);
                continue;
            }
            // The first request starts the gauge at dt; for example, 1.00 s plus a 0.02 s frame
            // gives 1.02 s.
            float p = progress.TryGetValue(kv.Key, out float old) ? old + dt : dt;
            progress[kv.Key] = p;
            if (p >= Cfg.ReparationDuree) (fix ??= new()).Add(kv.Key);
        }
        if (drop != null)
            foreach (int id in drop) { lastRequest.Remove(id); progress.Remove(id); }
        if (fix != null)
            foreach (int id in fix)
            {
                // Entries are removed before Rebuild, so a finished door is not rebuilt twice.
                lastRequest.Remove(id);
                progress.Remove(id);
                Rebuild(id);
            }
    }

    // ---- reconstruction ------------------------------------------------------------

    private static void Rebuild(int id)
    {
        // Skips unknown or destroyed doors and doors that are neither broken nor hidden.
        if (!snaps.TryGetValue(id, out Snap s) || !s.H || (!s.H.broken && !s.Vanished)) return;
        PhysGrabHinge h = s.H;
        PhysGrabObject g = h.physGrabObject;
        h.dead = false;             // la porte reste solide
        h.deadTimer = 0f;
        if (g) g.dead = false;
        // La porte revient chez tous les joueurs, à la place notée.
        Net.Send(184, new object[] { (byte)14, h.restPosition, id }, -1, true);
        ApplyRestore(id);
        // corps à la place notée
        if (g && g.rb)
        {
            g.rb.isKinematic = false;
            g.rb.linearVelocity = Vector3.zero;
            g.rb.angularVelocity = Vector3.zero;
        }
        // Transform, rigidbody and PhysGrabObject are all moved to the rest pose so that they
        // agree with one another.
        h.transform.SetPositionAndRotation(h.restPosition, h.restRotation);
        if (g && g.rb) { g.rb.position = h.restPosition; g.rb.rotation = h.restRotation; }
        if (g) g.Teleport(h.restPosition, h.restRotation);
        // charnière remontée à l'identique
        if (s.HasJoint)
        {
            var j = h.GetComponent<HingeJoint>();
            // A joint removed earlier, for example by DebugBreakNearest, is recreated here.
            if (!j) j = h.gameObject.AddComponent<HingeJoint>();
            // Auto-configure is set first; the connected anchor is only written when Unity is not
            // computing it.
            j.autoConfigureConnectedAnchor = s.AutoConfigure;
            j.connectedBody = s.ConnectedBody;
            j.anchor = s.Anchor;
            j.axis = s.Axis;
            if (!s.AutoConfigure) j.connectedAnchor = s.ConnectedAnchor;
            j.useLimits = s.UseLimits;
            j.limits = s.Limits;
            j.useSpring = s.UseSpring;
            j.spring = s.Spring;
            j.useMotor = s.UseMotor;
            j.motor = s.Motor;
            j.breakForce = s.BreakForce;
            j.breakTorque = s.BreakTorque;
            j.enableCollision = s.EnableCollision;
            j.enablePreprocessing = s.EnablePreprocessing;
            j.massScale = s.MassScale;
            j.connectedMassScale = s.ConnectedMassScale;
            // Points the hinge at the live joint, so later code uses the restored one.
            h.joint = j;
        }
        h.closed = true;
        Plugin.Log.LogInfo($"Creature : porte reconstruite ({h.name})");
    }

    // ---- outils de test -------------------------------------------------------------

    internal static string DebugBreakNearest(Vector3 from)
    {
        // Forces a scan, breaks the nearest intact door by its rest centre, removes its joint and
        // knocks it upward with a random push.
        EnsureSnapshotsNow();
        Snap best = null;
        float bd = float.MaxValue;
        int bid = 0;
        foreach (var kv in snaps)
        {
            Snap s = kv.Value;
            if (!s.H || s.H.broken || s.H.dead) continue;
            float d = Vector3.Distance(from, s.RestCenter);
            if (d < bd) { bd = d; best = s; bid = kv.Key; }
        }
        if (best == null) return "aucune porte intacte";
        best.H.HingeBreakImpulse();
        if (best.H.joint) { UnityEngine.Object.Destroy(best.H.joint); best.H.joint = null; }
        if (best.H.physGrabObject && best.H.physGrabObject.rb)
            best.H.physGrabObject.rb.AddForce(Vector3.up * 2f + UnityEngine.Random.insideUnitSphere * 3f,
                                              ForceMode.VelocityChange);
        return $"porte cassee a {bd:0.0} m (id {bid}, charniere notee : {best.HasJoint})";
    }

    internal static int DebugRebuildAll()
    {
        // Snaps is copied because Rebuild reaches EnsureSnapshots through ApplyRestore, which can
        // add or clear entries while the loop runs.
        EnsureSnapshotsNow();
        int n = 0;
        foreach (var kv in new List<KeyValuePair<int, Snap>>(snaps))
            if (kv.Value.H && (kv.Value.H.broken || kv.Value.Vanished)) { Rebuild(kv.Key); n++; }
        return n;
    }

    internal static string DebugDestroyNearest(Vector3 from)
    {
        // Picks the nearest door that is not hidden, breaks it first if it is still intact, then
        // hands it to the impact detector's destroy.
        EnsureSnapshotsNow();
        Snap best = null;
        float bd = float.MaxValue;
        foreach (Snap s in snaps.Values)
        {
            if (!s.H || s.Vanished) continue;
            float d = Vector3.Distance(from, s.RestCenter);
            if (d < bd) { bd = d; best = s; }
        }
        if (best == null) return "aucune porte";
        if (!best.H.broken)
        {
            best.H.HingeBreakImpulse();
            if (best.H.joint) { UnityEngine.Object.Destroy(best.H.joint); best.H.joint = null; }
        }
        if (best.H.impactDetector) best.H.impactDetector.DestroyObject(true, false);
        return $"porte detruite a {bd:0.0} m (invisible : {best.Vanished}, objet conserve : {(best.H ? "oui" : "non")})";
    }

    /// <summary>
    /// Reports on the nearest known door without rescanning, and returns "?" when nothing is
    /// tracked; drift is its distance from the rest position.
    /// </summary>
    internal static string DebugState(Vector3 from)
    {
        Snap best = null;
        float bd = float.MaxValue;
        foreach (Snap s in snaps.Values)
        {
            if (!s.H) continue;
            float d = Vector3.Distance(from, s.RestCenter);
            if (d < bd) { bd = d; best = s; }
        }
        if (best == null) return "?";
        PhysGrabHinge h = best.H;
        float drift = Vector3.Distance(h.transform.position, h.restPosition);
        int vis = 0;
        foreach (Renderer r in h.GetComponentsInChildren<Renderer>(true)) if (r.enabled) vis++;
        return $"cassee={h.broken} invisible={best.Vanished} rendus visibles={vis} " +
               $"charniere={(h.joint ? "oui" : "non")} ecart a sa place={drift:0.00} m " +
               $"calque={LayerMask.LayerToName(h.gameObject.layer)}";
    }

    private static void EnsureSnapshotsNow()
    {
        // Zeroing the timer makes the next decrement go negative, so the scan runs at once.
        scanTimer = 0f;
        EnsureSnapshots();
    }

    // ---- restauration ---------------------------------------------------------------

    internal static void ApplyRestore(int id)
    {
        // Runs on every client. It unhides only the recorded components, re-enables physics only
        // on the master or in single player, and then resets the broken state.
        EnsureSnapshots();
        if (!snaps.TryGetValue(id, out Snap s) || !s.H) return;
        PhysGrabHinge h = s.H;
        if (s.Vanished)
        {
            foreach (Renderer r in s.HiddenR) if (r) r.enabled = true;
            foreach (Collider c in s.HiddenC) if (c) c.enabled = true;
            s.HiddenR.Clear();
            s.HiddenC.Clear();
            s.Vanished = false;
            // Hôte : le corps de la porte redevient physique.
            if (h.physGrabObject && h.physGrabObject.rb && SemiFunc.IsMasterClientOrSingleplayer())
                h.physGrabObject.rb.isKinematic = false;
        }
        h.dead = false;
        h.deadTimer = 0f;
        h.broken = false;
        h.brokenTimer = 0f;
        if (h.impactDetector)
        {
            // Le détecteur d'impact retrouve une charnière intacte.
            h.impactDetector.isHinge = true;
            h.impactDetector.isBrokenHinge = false;
            h.impactDetector.particleDisable = s.ParticleDisable;
        }
        // Restores each child's recorded layer; children destroyed since the snapshot are skipped.
        for (int i = 0; i < s.T.Length; i++)
            if (s.T[i]) s.T[i].gameObject.layer = s.Layers[i];
        // Any exception from WallTagSet is discarded, so the restore is still considered done.
        try { h.WallTagSet(); } catch { }
    }
}
