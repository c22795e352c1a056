/*
 * Runs a possession effect for cursed dolls. On the host, HostStart opens one H record per
 * possessed player. Each frame HostUpdate advances its timer and ends it on a lit crucifix, on
 * timeout, or when the player or the round is gone; otherwise Steer moves a pull point along a
 * navmesh path toward the monster. HostFixedUpdate keeps that player tumbling and pushes his
 * rigidbody toward the point. Start and end steps go out as KFx events and the whole list as
 * periodic KState events. On every machine, OnEvent fills netLeft, netDur and netAngel and spawns
 * Wisp and Angel visuals, which LateUpdate ticks and draws.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;

namespace NorteRix;

/// <summary>
/// La poupee possedee : l'ame part de la poupee ramassee et possede le joueur qui l'a prise .
/// ce joueur est renverse et entraine vers le monstre, jusqu'a ce qu'un autre lui approche un crucifix allume, ou que le temps finisse .
/// si personne d'autre n'est debout, un ange lumineux vient seul le liberer
/// tout le monde voit partir et revenir l'ame
/// </summary>
internal static class Hantise
{
    /// <summary>
    /// Payload after the kind: current level id, then parallel arrays of actor ids, seconds left
    /// and 0/1 angel flags; OnEvent ignores it when the level id differs from its own.
    /// </summary>
    internal const int KState = 50;     // qui est possede, envoye a tous
    /// <summary>
    /// Payload after the kind: step, actor, position, 0/1 angel flag, then a name, which is the
    /// possessed player's on start and the saviour's (or empty) on an end.
    /// </summary>
    internal const int KFx = 52;        // l'ame part / crucifix / fin du temps / l'ange vient

    // etapes des effets de l'ame
    private const int FxStart = 0;
    /// <summary>
    /// Steps 1 to 4 are ends, and End uses the step as an index into its list of log words, so
    /// these values and that list must stay in the same order.
    /// </summary>
    private const int FxEndTime = 1;
    private const int FxEndCross = 2;
    private const int FxEndAngel = 3;
    private const int FxEndOther = 4;

    /// <summary>
    /// Host-only record of one possession: T counts up toward Dur, and Line, S and Len describe the
    /// path the pull point walks.
    /// </summary>
    private sealed class H
    {
        public int Actor;
        /// <summary>
        /// Seconds since the possession began, added to in HostUpdate; pushing it past Dur ends the
        /// possession on the next HostUpdate.
        /// </summary>
        public float T;
        /// <summary>
        /// At least 2 s for a normal possession and at least 0.5 s when the angel comes, as set in
        /// HostStart.
        /// </summary>
        public float Dur;
        public bool Angel;                 // le joueur est seul : l'ange viendra le liberer a la fin
        // le transport suit un chemin de navmesh, vers le monstre
        public float S;                    // distance parcourue sur le chemin
        public float Len;                  // longueur du chemin
        /// <summary>
        /// Countdown to the next Repath; it starts at 0, so the first Steer call computes a path at
        /// once.
        /// </summary>
        public float RepathT;
        /// <summary>
        /// Target that HostFixedUpdate pulls the body toward; it starts at the body's own position.
        /// </summary>
        public Vector3 Point;              // point ou le corps est tire maintenant
        public Vector3 Dir = Vector3.forward;  // sens du chemin la, pour le tourner dans la marche
        /// <summary>
        /// Polyline the point walks; after each Repath its first entry is the point where it stood
        /// then.
        /// </summary>
        public readonly List<Vector3> Line = new();
    }

    /// <summary>
    /// Filled only by HostStart, so it stays empty on machines that never run the host path.
    /// </summary>
    private static readonly List<H> host = new();
    /// <summary>
    /// Countdown to the next Broadcast, set to 0.3 s or 3 s by Broadcast itself.
    /// </summary>
    private static float syncT;
    /// <summary>
    /// Forces a Broadcast on the next HostUpdate, even when the list is empty, so clients learn
    /// that it emptied.
    /// </summary>
    private static bool dirty;

    /// <summary>
    /// Remaining draws of the current shuffled series; DrawCursed refills it when it is empty.
    /// </summary>
    private static readonly List<bool> bag = new();
    /// <summary>controle de TEST : -1 au hasard, 1 seule POSSEDANTE livree, 0 aucune</summary>
    internal static int DebugNext = -1;
    /// <summary>controle de TEST : l'ange ne vient jamais</summary>
    internal static bool DebugNoAngel;
    /// <summary>
    /// One path object shared by every Repath call; its corners are copied into Line right after
    /// each calculation.
    /// </summary>
    private static readonly NavMeshPath path = new();

    /// <summary>
    /// A null HantiseActive setting counts as off, and the feature also needs Dolls to be enabled.
    /// </summary>
    internal static bool Enabled
    {
        get { return Dolls.Enabled && Cfg.HantiseActive != null && Cfg.HantiseActive.B; }
    }

    /// <summary>tire si la prochaine poupee est POSSEDANTE, dans la proportion <c>HantisePart</c></summary>
    internal static bool DrawCursed()
    {
        // With no setting the proportion is 0.5; after clamping, 0 or below always answers no and
        // 1 always answers yes, with no bag used.
        float part = Cfg.HantisePart != null ? Mathf.Clamp01(Cfg.HantisePart.V) : 0.5f;
        if (part <= 0f)
        {
            return false;
        }
        if (part >= 1f)
        {
            return true;
        }
        // Example: a proportion of 0.33 gives RoundToInt(3.3) = 3 true entries out of 10, so each
        // series of ten dolls holds exactly three cursed ones. A proportion of 0.04 rounds to 0,
        // so that series has none.
        if (bag.Count == 0)
        {
            // un sac de dix tirages melanges : la proportion est tenue sur chaque serie
            int size = 10;
            int yes = Mathf.RoundToInt(size * part);
            for (int i = 0; i < size; i++)
            {
                bag.Add(i < yes);
            }
            // Fisher-Yates shuffle: Random.Range on ints excludes its upper bound, so j falls in
            // 0..i.
            for (int i = bag.Count - 1; i > 0; i--)
            {
                int j = Random.Range(0, i + 1);
                bool t = bag[i];
                bag[i] = bag[j];
                bag[j] = t;
            }
        }
        // Draws from the end of the list, so RemoveAt never shifts the other entries.
        bool draw = bag[bag.Count - 1];
        bag.RemoveAt(bag.Count - 1);
        return draw;
    }

    /// <summary>ce joueur est possede en ce moment par l'ame d'une poupee</summary>
    internal static bool IsPossessed(int actor)
    {
        // Checks the host records first, then the state received over the network, so the answer
        // also holds on machines with no host records.
        foreach (H h in host)
        {
            if (h.Actor == actor)
            {
                return true;
            }
        }
        return netLeft.ContainsKey(actor);
    }

    /// <summary>
    /// Stands each possessed player up and forgets them and the current series. No end effect is
    /// sent; clients drop the players when the next KState, forced by dirty, no longer lists them.
    /// </summary>
    internal static void HostReset()
    {
        foreach (H h in host)
        {
            Untumble(h.Actor);
        }
        host.Clear();
        bag.Clear();
        dirty = true;
    }

    /// <summary>les joueurs debout, hors la Creature</summary>
    private static int Standing(CreatureManager m)
    {
        // Counts avatars that are not disabled, have a positive actor number and are not the
        // Creature; the player being possessed is counted too, so 1 means he is alone.
        int n = 0;
        if (GameDirector.instance)
        {
            foreach (PlayerAvatar p in GameDirector.instance.PlayerList)
            {
                if (p && !p.isDisabled)
                {
                    int a = Net.ActorOf(p);
                    if (a > 0 && a != m.CreatureActor)
                    {
                        n++;
                    }
                }
            }
        }
        return n;
    }

    /// <summary>la poupee a ete ramassee : l'ame possede celui qui l'a prise</summary>
    internal static void HostStart(CreatureManager m, int actor, Vector3 dollPos)
    {
        // Refuses when the feature is off, the actor number is invalid, or the picker is the
        // Creature.
        if (!Enabled || actor <= 0 || actor == m.CreatureActor)
        {
            return;
        }
        PlayerAvatar p = Net.AvatarOf(actor);
        // A player already held by this effect or by Minis is refused, so a player carries at most
        // one record here.
        if (p == null || p.isDisabled || IsPossessed(actor) || Minis.IsPossessed(actor))
        {
            return;
        }
        // seul debout : personne ne peut l'aider, l'ange viendra
        bool angel = Standing(m) <= 1 && !DebugNoAngel;
        H h = new()
        {
            Actor = actor,
            Angel = angel,
            Dur = angel ? Mathf.Max(0.5f, Cfg.HantiseDureeAnge.V) : Mathf.Max(2f, Cfg.HantiseDuree.V),
        };
        // The line starts as the single body point with zero length; Steer's immediate Repath
        // replaces it when a path is found.
        Vector3 body = Body(p);
        h.Point = body;
        h.Line.Add(body);
        h.Len = 0f;
        h.S = 0f;
        host.Add(h);
        dirty = true;
        string name = p.playerName;
        // The doll position goes out as the start of the wisp; a null name is sent as an empty
        // string.
        Net.Send(198, new object[] { KFx, FxStart, actor, dollPos, angel ? 1 : 0, name ?? "" }, -1, true);
        // With the angel coming nobody else is standing, so the warning is sent only for a normal
        // possession.
        if (!angel && GameDirector.instance)
        {
            // les autres sont prevenus : il faut un crucifix
            foreach (PlayerAvatar other in GameDirector.instance.PlayerList)
            {
                if (!other)
                {
                    continue;
                }
                int a = Net.ActorOf(other);
                if (a > 0 && a != actor && a != m.CreatureActor)
                {
                    // Sent one by one to each other non-Creature avatar, disabled ones included,
                    // as a text and a display time.
                    Net.Send(183, new object[] { name + " est POSSEDE ! Prends un crucifix et approche-le de lui", 6f }, a, true);
                }
            }
        }
        Plugin.Log.LogInfo("Creature : [Hantise] l'ame de la poupee POSSEDE " + name + " (" + h.Dur.ToString("0")
            + " s" + (angel ? ", seul : l'ange viendra" : "") + ")");
    }

    /// <summary>
    /// While tumbling, the body is the tumble object's position; otherwise it is taken 0.9 m above
    /// the avatar's origin.
    /// </summary>
    private static Vector3 Body(PlayerAvatar p)
    {
        if (p.tumble != null && p.tumble.isTumbling && p.tumble.transform)
        {
            return p.tumble.transform.position;
        }
        return p.transform.position + Vector3.up * 0.9f;
    }

    internal static void HostUpdate(CreatureManager m, float dt)
    {
        // With nobody possessed, only a pending dirty flag sends anything, and syncT is not
        // counted down.
        if (host.Count == 0)
        {
            if (dirty)
            {
                Broadcast();
            }
            return;
        }
        // Any end of round releases every possessed player with the "other" end.
        bool roundOver = m.Host.ExplorersWon || m.Host.CreatureWon || !m.Active;
        // Walks backwards so that RemoveAt(i) does not skip the next record.
        for (int i = host.Count - 1; i >= 0; i--)
        {
            H h = host[i];
            h.T += dt;
            PlayerAvatar p = Net.AvatarOf(h.Actor);
            int end = -1;
            int by = 0;
            // Order of checks: a vanished or disabled player or a finished round wins, then a
            // crucifix, then the timeout, so a crucifix in the same frame as the timeout is
            // reported as the rescue.
            if (p == null || p.isDisabled || roundOver)
            {
                end = FxEndOther;
            }
            else
            {
                Vector3 body = Body(p);
                // un crucifix allume pres de lui le delivre
                if (Crosses.LitNear(m, body, Mathf.Max(0.5f, Cfg.HantiseCroixRayon.V), h.Actor, out by))
                {
                    end = FxEndCross;
                }
                else if (h.T >= h.Dur)
                {
                    // With the angel, running out of time is itself the rescue, so it is reported
                    // as the angel's step.
                    end = h.Angel ? FxEndAngel : FxEndTime;
                }
                else
                {
                    Steer(m, h, body, dt);
                }
            }
            if (end >= 0)
            {
                End(m, h, end, by);
                host.RemoveAt(i);
            }
        }
        // While anyone is possessed Broadcast resets this to 0.3 s, so the state is resent about
        // three times a second.
        syncT -= dt;
        if (dirty || syncT <= 0f)
        {
            Broadcast();
        }
    }

    private static void Steer(CreatureManager m, H h, Vector3 body, float dt)
    {
        h.RepathT -= dt;
        if (h.RepathT <= 0f)
        {
            // Repaths every 1.2 s, so the path follows a monster that moves.
            h.RepathT = 1.2f;
            Repath(m, h);
        }
        if (h.Line.Count < 2)
        {
            // pas de chemin : on recale doucement le point sur lui
            h.Point = Vector3.Lerp(h.Point, body, dt * 2f);
            return;
        }
        // le point n'avance que si le corps le suit
        if (Vector3.Distance(body, h.Point) < 2.2f)
        {
            h.S = Mathf.Min(h.Len, h.S + Mathf.Max(0.3f, Cfg.HantiseVitesse.V) * dt);
        }
        // Dir takes the direction of the segment the point lies on, for turning the body in
        // HostFixedUpdate.
        h.Point = PointAt(h.Line, h.S, out h.Dir);
    }

    /// <summary>
    /// Every failure below returns early and keeps the old Line, S and Len unchanged.
    /// </summary>
    private static void Repath(CreatureManager m, H h)
    {
        if (!m.MonsterPresent)
        {
            // pas de monstre : on garde l'ancien chemin
            return;
        }
        Vector3 here = m.Monster.transform.position;
        // The point is snapped to the navmesh within 3 m and the monster within 4 m; either miss
        // keeps the old path.
        if (!NavMesh.SamplePosition(h.Point, out NavMeshHit a, 3f, NavMesh.AllAreas))
        {
            return;
        }
        if (!NavMesh.SamplePosition(here, out NavMeshHit b, 4f, NavMesh.AllAreas))
        {
            return;
        }
        if (!NavMesh.CalculatePath(a.position, b.position, NavMesh.AllAreas, path)
            || path.status == NavMeshPathStatus.PathInvalid || path.corners.Length < 2)
        {
            // pas de chemin valable : on garde l'ancien chemin
            return;
        }
        Vector3[] c = path.corners;
        h.Line.Clear();
        // The first entry is the current point rather than the snapped start, so the new line
        // begins exactly where the point is; the corners are raised 0.9 m to the same height Body
        // uses.
        h.Line.Add(h.Point);
        for (int k = 1; k < c.Length; k++)
        {
            h.Line.Add(c[k] + Vector3.up * 0.9f);
        }
        // Shortens the end. If the last segment is longer than 1.3 m, the end moves 1.2 m back
        // toward the previous point, so a 5 m segment becomes 3.8 m. Otherwise the last point is
        // dropped when at least two remain after that.
        int last = h.Line.Count - 1;
        Vector3 prev = h.Line[last - 1] - h.Line[last];
        if (prev.magnitude > 1.3f)
        {
            // l'arrivee s'arrete un peu avant le monstre
            h.Line[last] += prev.normalized * 1.2f;
        }
        else if (h.Line.Count > 2)
        {
            h.Line.RemoveAt(last);
        }
        // Len is summed again over the new line, because S is measured along it.
        h.Len = 0f;
        for (int k = 1; k < h.Line.Count; k++)
        {
            h.Len += Vector3.Distance(h.Line[k - 1], h.Line[k]);
        }
        // le nouveau chemin part de la ou il en est : pas de saut
        h.S = 0f;
    }

    /// <summary>
    /// Walks the segments, subtracting each length from s until s falls inside one. Example:
    /// segments of 3 m and 4 m with s = 5 go past the first, leave s = 2, and return the middle of
    /// the second. Any s beyond the end clamps to the last point.
    /// </summary>
    private static Vector3 PointAt(List<Vector3> line, float s, out Vector3 dir)
    {
        dir = Vector3.forward;
        if (line.Count == 0)
        {
            return Vector3.zero;
        }
        if (line.Count == 1)
        {
            return line[0];
        }
        for (int i = 1; i < line.Count; i++)
        {
            Vector3 a = line[i - 1];
            Vector3 b = line[i];
            float len = Vector3.Distance(a, b);
            // Segments shorter than 1 mm keep the previous direction instead of dividing by almost
            // zero.
            if (len > 0.001f)
            {
                dir = (b - a) / len;
            }
            if (s <= len || i == line.Count - 1)
            {
                return Vector3.Lerp(a, b, len > 0.001f ? Mathf.Clamp01(s / len) : 1f);
            }
            s -= len;
        }
        return line[line.Count - 1];
    }

    /// <summary>
    /// Stands the player up and sends the end step at his body, or at the last pull point when his
    /// avatar is gone. The saviour name stays empty unless by is positive and that avatar exists.
    /// </summary>
    private static void End(CreatureManager m, H h, int why, int by)
    {
        Untumble(h.Actor);
        PlayerAvatar p = Net.AvatarOf(h.Actor);
        Vector3 at = p ? Body(p) : h.Point;
        string name = "";
        if (by > 0)
        {
            PlayerAvatar saviour = Net.AvatarOf(by);
            name = saviour ? saviour.playerName : "";
        }
        Net.Send(198, new object[] { KFx, why, h.Actor, at, h.Angel ? 1 : 0, name }, -1, true);
        // A crucifix release is announced to every other non-Creature player, using "Un crucifix"
        // when the saviour has no name.
        if (why == FxEndCross && p && GameDirector.instance)
        {
            foreach (PlayerAvatar other in GameDirector.instance.PlayerList)
            {
                if (!other)
                {
                    continue;
                }
                int a = Net.ActorOf(other);
                if (a > 0 && a != h.Actor && a != m.CreatureActor)
                {
                    Net.Send(183, new object[] { (name.Length > 0 ? name : "Un crucifix") + " a libere " + p.playerName + " !", 4f }, a, true);
                }
            }
        }
        // Indexed by the end step, clamped to 0..4; entry 0 matches the start step, which never
        // reaches End.
        string[] words = new[] { "", "fin du temps", "CRUCIFIX", "l'ange", "a terre / fin de manche" };
        Plugin.Log.LogInfo("Creature : [Hantise] " + (p ? p.playerName : h.Actor.ToString()) + " libere ("
            + words[Mathf.Clamp(why, 0, 4)] + (name.Length > 0 ? " par " + name : "") + ", " + h.T.ToString("0.0") + " s)");
        // Forces the next HostUpdate to broadcast the shorter list.
        dirty = true;
    }

    /// <summary>relever le joueur : il cesse d'etre renverse</summary>
    private static void Untumble(int actor)
    {
        // Acts only on a tumbling, enabled avatar, and any exception from the tumble request is
        // swallowed.
        PlayerAvatar p = Net.AvatarOf(actor);
        try
        {
            if (p && !p.isDisabled && p.tumble != null && p.tumble.isTumbling)
            {
                p.tumble.TumbleRequest(false, false);
            }
        }
        catch
        {
        }
    }

    /// <summary>l'hote garde chaque possede renverse et le pousse le long de son chemin</summary>
    internal static void HostFixedUpdate(CreatureManager m)
    {
        // Runs every physics step over each possessed player. It requests the tumble again
        // whenever it stopped and reapplies the overrides each step with short durations.
        foreach (H h in host)
        {
            PlayerAvatar p = Net.AvatarOf(h.Actor);
            if (!p || p.isDisabled || p.tumble == null)
            {
                continue;
            }
            PlayerTumble t = p.tumble;
            try
            {
                if (!t.isTumbling)
                {
                    t.TumbleRequest(true, false);
                }
                t.TumbleOverrideTime(1f);
                p.FallDamageResetSet(0.1f);
                PhysGrabObject pgo = t.physGrabObject;
                if (pgo)
                {
                    pgo.OverrideMass(1f, 0.1f);
                    pgo.OverrideAngularDrag(2f, 0.1f);
                    pgo.OverrideDrag(1f, 0.1f);
                    pgo.OverrideZeroGravity(0.1f);
                }
                t.OverrideEnemyHurt(0.1f);
                Rigidbody rb = t.rb;
                // A missing or kinematic rigidbody takes no force; the overrides above have still
                // been applied.
                if (!rb || rb.isKinematic)
                {
                    continue;
                }
                // le corps suit le point du chemin
                Vector3 force = SemiFunc.PhysFollowPosition(t.transform.position, h.Point, rb.linearVelocity, 10f);
                rb.AddForce(force * (10f * Time.fixedDeltaTime), ForceMode.Impulse);
                // il est tourne dans le sens de la marche
                Vector3 d = new(h.Dir.x, 0f, h.Dir.z);
                if (d.sqrMagnitude > 0.01f)
                {
                    Vector3 turn = SemiFunc.PhysFollowRotation(t.transform, Quaternion.LookRotation(d), rb, 0.2f);
                    rb.AddTorque(turn * (1f * Time.fixedDeltaTime), ForceMode.Impulse);
                }
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning("Creature : [Hantise] transport impossible (" + e.Message + ")");
                // Past any duration, so the next HostUpdate ends this possession as a timeout or
                // an angel rescue.
                h.T = 9999f;     // on abandonne maintenant
            }
        }
    }

    // ------------------------------------------------------------------ tous les joueurs : l'etat et les effets
    private static void Broadcast()
    {
        // Resends every 0.3 s while anyone is possessed and every 3 s otherwise. The arrays are
        // parallel by index and carry seconds left, not end times, because each machine rebases
        // them on its own clock.
        syncT = host.Count > 0 ? 0.3f : 3f;
        dirty = false;
        int[] ids = new int[host.Count];
        float[] left = new float[host.Count];
        int[] angel = new int[host.Count];
        for (int i = 0; i < host.Count; i++)
        {
            ids[i] = host[i].Actor;
            left[i] = Mathf.Max(0f, host[i].Dur - host[i].T);
            angel[i] = host[i].Angel ? 1 : 0;
        }
        Net.Send(198, new object[] { KState, CreatureManager.CurrentLevelId(), ids, left, angel }, -1, false);
    }

    /// <summary>
    /// Actor to the local Time.time at which the possession should end; a player is treated as
    /// possessed exactly while his key is present.
    /// </summary>
    private static readonly Dictionary<int, float> netLeft = new();
    /// <summary>
    /// Actor to total duration, kept from the first report so that later states do not shrink it.
    /// </summary>
    private static readonly Dictionary<int, float> netDur = new();
    private static readonly HashSet<int> netAngel = new();

    /// <summary>
    /// -99 means no start or end has been seen here since the last Clear.
    /// </summary>
    internal static float LocalStartAt = -99f;
    internal static float LocalEndAt = -99f;
    /// <summary>
    /// -1 while nothing has ended; otherwise the end step received for the local player.
    /// </summary>
    internal static int LocalEndWhy = -1;
    internal static string LocalEndBy = "";

    internal static bool LocalPossessed
    {
        get { return netLeft.ContainsKey(Net.LocalActor) && PlayerAvatar.instance && !PlayerAvatar.instance.isDisabled; }
    }

    internal static float LocalLeft
    {
        // Remaining seconds for the local player, never below 0, and 0 when not possessed.
        get { return netLeft.TryGetValue(Net.LocalActor, out float t) ? Mathf.Max(0f, t - Time.time) : 0f; }
    }

    internal static float LocalDur
    {
        // Falls back to 20 s when no duration is known for the local player.
        get { return netDur.TryGetValue(Net.LocalActor, out float d) ? d : 20f; }
    }

    internal static bool LocalAngel
    {
        get { return netAngel.Contains(Net.LocalActor); }
    }

    internal static IEnumerable<int> Possessed()
    {
        return netLeft.Keys;
    }

    /// <summary>oublie l'etat recu et efface les effets locaux</summary>
    internal static void Clear()
    {
        // Drops received state and destroys local visuals; LocalEndBy is left as it was.
        netLeft.Clear();
        netDur.Clear();
        netAngel.Clear();
        foreach (Wisp w in wisps)
        {
            w.Kill();
        }
        wisps.Clear();
        foreach (Angel a in angels)
        {
            a.Kill();
        }
        angels.Clear();
        LocalStartAt = -99f;
        LocalEndAt = -99f;
        LocalEndWhy = -1;
    }

    internal static void OnEvent(CreatureManager m, object[] a)
    {
        int what = (int)a[0];
        if (what == KState)
        {
            // A state from another level is ignored whole.
            if ((string)a[1] != CreatureManager.CurrentLevelId())
            {
                return;
            }
            int[] ids = (int[])a[2];
            float[] left = (float[])a[3];
            int[] angel = (int[])a[4];
            // Actors absent from the new list lose their entries, while netAngel is rebuilt from
            // scratch below.
            HashSet<int> keep = new(ids);
            foreach (int actor in new List<int>(netLeft.Keys))
            {
                if (!keep.Contains(actor))
                {
                    netLeft.Remove(actor);
                    netDur.Remove(actor);
                }
            }
            netAngel.Clear();
            for (int i = 0; i < ids.Length; i++)
            {
                // Only the first report sets the total: a player first seen with 12.4 s left keeps
                // 12.4 as his duration, with a floor of 1 s.
                if (!netDur.ContainsKey(ids[i]))
                {
                    netDur[ids[i]] = Mathf.Max(left[i], 1f);
                }
                // The end time is rebased on the local clock with each state, which corrects any
                // drift from the start estimate.
                netLeft[ids[i]] = Time.time + left[i];
                if (angel[i] != 0)
                {
                    netAngel.Add(ids[i]);
                }
            }
            return;
        }
        if (what != KFx)
        {
            return;
        }
        int step = (int)a[1];
        int actor2 = (int)a[2];
        Vector3 pos = (Vector3)a[3];
        bool angel2 = (int)a[4] != 0;
        // The name field is optional and any non-string there reads as null.
        string by = a.Length > 5 ? a[5] as string : "";
        // This local shadows the static host list; it holds whether this machine plays the
        // Creature, and such a machine records state but draws no effects.
        bool host = m.IsLocalCreature;
        if (step == FxStart)
        {
            // Uses this machine's own settings, without the floors HostStart applies; the next
            // KState resets the end time from the host's numbers.
            float dur = angel2 ? Cfg.HantiseDureeAnge.V : Cfg.HantiseDuree.V;
            netDur[actor2] = dur;
            netLeft[actor2] = Time.time + dur;
            if (angel2)
            {
                netAngel.Add(actor2);
            }
            if (actor2 == Net.LocalActor)
            {
                LocalStartAt = Time.time;
                LocalEndWhy = -1;
                Sfx.Play(Sfx.Whoosh, 0.9f);
            }
            if (host)
            {
                return;
            }
            // The wisp starts at the doll and flies to the possessed player.
            wisps.Add(new Wisp(pos, actor2));
            DollSfx.Play(2, null, pos);
            if (angel2)
            {
                // l'ange apparait un peu avant la fin
                angels.Add(new Angel(actor2, Time.time + Mathf.Max(0f, dur - 1.4f)));
            }
            return;
        }
        // fin : l'etat part PARTOUT en meme temps que l'effet
        netLeft.Remove(actor2);
        netDur.Remove(actor2);
        netAngel.Remove(actor2);
        if (actor2 == Net.LocalActor)
        {
            LocalEndAt = Time.time;
            LocalEndWhy = step;
            LocalEndBy = by ?? "";
        }
        if (host)
        {
            return;
        }
        // Sparks, a flash, a chime and a soul sound mark only the crucifix and angel endings, each
        // in its own tint.
        if (step == FxEndCross || step == FxEndAngel)
        {
            for (int i = 0; i < 26; i++)
            {
                HolyFire.Spark(pos + Random.insideUnitSphere * 0.3f, Random.insideUnitSphere * 2.2f + Vector3.up * 0.8f,
                    Random.Range(0.5f, 1.1f), Random.Range(0.012f, 0.025f),
                    step == FxEndCross ? new Color(1f, 0.85f, 0.5f) : new Color(1f, 0.95f, 0.75f));
            }
            FlashLight(pos, step == FxEndCross ? new Color(1f, 0.85f, 0.55f) : new Color(1f, 0.96f, 0.85f));
            Sfx3D.Play(PuppetModel.Chime, pos, 0.9f, 20f);
            DollSfx.Soul(pos);
        }
        // The local player gets a message for the angel, crucifix and timeout endings, and none
        // for the "other" end.
        if (actor2 == Net.LocalActor)
        {
            if (step == FxEndAngel)
            {
                Hud.Message("UN ANGE : Tu es seul. Tu as ma protection.", 5f);
            }
            else if (step == FxEndCross)
            {
                Hud.Message(LocalEndBy.Length > 0 ? LocalEndBy + " t'a libere avec le crucifix !" : "Le crucifix a chasse l'ame !", 4f);
            }
            else if (step == FxEndTime)
            {
                Hud.Message("L'ame te quitte... tu reprends ton corps", 3.5f);
            }
        }
    }

    /// <summary>
    /// Temporary point lights made by FlashLight, faded and destroyed in LateUpdate.
    /// </summary>
    private static readonly List<Light> flashes = new();

    private static readonly List<Wisp> wisps = new();
    private static readonly List<Angel> angels = new();

    /// <summary>
    /// A 7 m point light starting at intensity 4; LateUpdate lowers it by 6 per second, so it lasts
    /// about 0.67 s.
    /// </summary>
    private static void FlashLight(Vector3 at, Color c)
    {
        try
        {
            GameObject go = new("CreatureHantiseEclair") { transform = { position = at } };
            Light l = go.AddComponent<Light>();
            l.type = LightType.Point;
            l.color = c;
            l.range = 7f;
            l.intensity = 4f;
            l.shadows = LightShadows.None;
            flashes.Add(l);
        }
        catch
        {
        }
    }

    /// <summary>tout le dessin local, au rythme du rendu</summary>
    internal static void LateUpdate(CreatureManager m)
    {
        // Runs every frame on every machine: fades flashes, cleans up when inactive, ticks wisps
        // and angels, then draws smoke around possessed players.
        float dt = Time.deltaTime;
        for (int i = flashes.Count - 1; i >= 0; i--)
        {
            Light l = flashes[i];
            if (!l)
            {
                flashes.RemoveAt(i);
                continue;
            }
            l.intensity -= dt * 6f;
            if (l.intensity <= 0f)
            {
                Object.Destroy(l.gameObject);
                flashes.RemoveAt(i);
            }
        }
        // When the manager is inactive, everything is cleared once and nothing else is drawn.
        if (!m.Active)
        {
            if (netLeft.Count > 0 || wisps.Count > 0 || angels.Count > 0)
            {
                Clear();
            }
            return;
        }
        // filet : si la fin a disparu en chemin, on n'attend pas plus longtemps
        foreach (int actor in new List<int>(netLeft.Keys))
        {
            // Example: an end expected at t = 40 s with no end event received is dropped at t = 43
            // s.
            if (netLeft[actor] < Time.time - 3f)
            {
                netLeft.Remove(actor);
                netDur.Remove(actor);
            }
        }
        // Wisps and angels are removed once their Tick returns false.
        for (int i = wisps.Count - 1; i >= 0; i--)
        {
            if (!wisps[i].Tick(dt))
            {
                wisps[i].Kill();
                wisps.RemoveAt(i);
            }
        }
        for (int i = angels.Count - 1; i >= 0; i--)
        {
            if (!angels[i].Tick(dt))
            {
                angels[i].Kill();
                angels.RemoveAt(i);
            }
        }
        // The Creature's machine sees no smoke on possessed players.
        if (m.IsLocalCreature)
        {
            return;
        }
        foreach (int actor in netLeft.Keys)
        {
            PlayerAvatar p = Net.AvatarOf(actor);
            if (!p || p.isDisabled || actor == Net.LocalActor)
            {
                continue;        // pas de fumee sur soi meme
            }
            Vector3 at = Body(p);
            // Chance per frame of dt × 26: about 0.43 at 60 fps, so roughly 26 puffs a second
            // while frames stay short.
            if (Random.value < dt * 26f)
            {
                HolyFire.Puff(at + Random.insideUnitSphere * 0.35f,
                    Vector3.up * Random.Range(0.3f, 0.7f) + Random.insideUnitSphere * 0.15f,
                    Random.Range(0.8f, 1.4f), Random.Range(0.05f, 0.11f), new Color(0.12f, 0.1f, 0.14f, 0.55f));
            }
            if (Random.value < dt * 9f)
            {
                HolyFire.Glint(at + Random.insideUnitSphere * 0.4f, Vector3.up * 0.4f, Random.Range(0.5f, 0.9f),
                    Random.Range(0.008f, 0.014f), new Color(0.7f, 0.75f, 0.95f));
            }
        }
    }

    /// <summary>ou se tient ce joueur en ce moment</summary>
    internal static bool TryBody(int actor, out Vector3 pos)
    {
        pos = Vector3.zero;
        PlayerAvatar p = Net.AvatarOf(actor);
        // Fails for a missing or disabled avatar, leaving pos at zero.
        if (!p || p.isDisabled)
        {
            return false;
        }
        pos = Body(p);
        return true;
    }

    internal static string DebugLine()
    {
        // Lists the host records; players known only from received state show up only through the
        // empty-state check.
        string s = (host.Count == 0 && netLeft.Count == 0 ? "personne n'est possede" : "");
        foreach (H h in host)
        {
            PlayerAvatar p = Net.AvatarOf(h.Actor);
            s += (p ? p.playerName : h.Actor.ToString()) + " possede " + h.T.ToString("0.0") + "/"
                + h.Dur.ToString("0") + " s" + (h.Angel ? " (ange)" : "")
                + ", chemin " + h.Len.ToString("0") + " m  ";
        }
        return s + " | prochaine poupee : " + (DebugNext < 0 ? "au hasard" : DebugNext == 1 ? "POSSEDANTE" : "normale")
            + (DebugNoAngel ? " | ange coupe" : "");
    }

    /// <summary>l'hote se fait posseder lui meme, par une poupee devant soi</summary>
    internal static string DebugPossessMe(CreatureManager m)
    {
        // Goes through HostStart, so all of its checks apply, and the result is read back from
        // IsPossessed.
        if (!m.IsHost)
        {
            return "hote seulement";
        }
        if (IsPossessed(Net.LocalActor))
        {
            return "deja possede";
        }
        PlayerAvatar p = PlayerAvatar.instance;
        if (!p || p.isDisabled)
        {
            return "pas de corps";
        }
        // The doll position is put 0.8 m in front of the host and 0.6 m up, where the wisp will
        // start.
        HostStart(m, Net.LocalActor, p.transform.position + p.transform.forward * 0.8f + Vector3.up * 0.6f);
        return IsPossessed(Net.LocalActor) ? "possede !" : "impossible";
    }

    /// <summary>les libere TOUS</summary>
    internal static string DebugFreeAll(CreatureManager m)
    {
        if (!m.IsHost)
        {
            return "hote seulement";
        }
        // Each record is ended first and the list cleared afterwards, since the foreach cannot
        // remove while it iterates.
        int n = host.Count;
        foreach (H h in host)
        {
            End(m, h, FxEndOther, 0);
        }
        host.Clear();
        return n + " libere(s)";
    }

    /// <summary>
    /// La fumee sombre qui se detache de la poupee, monte dans l'air, et plonge dans le joueur qu'elle possede : vue par tout le monde en debut d'effet.
    /// suivie dans <see cref="Tick"/>, au rythme du rendu
    /// </summary>
    private sealed class Wisp
    {
        /// <summary>
        /// Start position, target actor, elapsed time and the current smoke position.
        /// </summary>
        private readonly Vector3 from;
        private readonly int actor;
        private float t;
        private Vector3 pos;

        internal Wisp(Vector3 from, int actor)
        {
            this.from = from;
            this.actor = actor;
            pos = from;
        }

        /// <summary>faux quand le trajet est fini</summary>
        internal bool Tick(float dt)
        {
            t += dt;
            // elle vise la tete : la camera pour le joueur local, au-dessus du corps pour les autres
            Vector3 to = from + Vector3.up;
            {
                PlayerAvatar p = Net.AvatarOf(actor);
                if (p && !p.isDisabled)
                {
                    // The target is found again each frame so the arc follows a moving player;
                    // with no avatar it aims 1 m above the start.
                    to = actor == Net.LocalActor && Camera.main ? Camera.main.transform.position - Vector3.up * 0.15f : Hantise.Body(p) + Vector3.up * 0.5f;
                }
            }
            // Smoothstep of 0.9 s progress: u = 0.5 gives s = 0.5, u = 0.25 gives about 0.16, so
            // the flight eases in and out.
            float u = Mathf.Clamp01(t / 0.9f);
            float s = u * u * (3f - 2f * u);
            // The control point lies 0.9 m above the midpoint, making a quadratic Bezier arc
            // between start and target.
            Vector3 control = Vector3.Lerp(from, to, 0.5f) + Vector3.up * 0.9f;
            // courbe en arc, partie et arrivee adoucies (smoothstep)
            Vector3 next = Vector3.Lerp(Vector3.Lerp(from, control, s), Vector3.Lerp(control, to, s), s);
            Vector3 velocity = dt > 0f ? (next - pos) / dt : Vector3.zero;
            pos = next;
            // la fumee est emise au rythme du rendu
            int n = Mathf.CeilToInt(dt * 90f);
            for (int i = 0; i < n; i++)
            {
                HolyFire.Puff(pos + Random.insideUnitSphere * 0.07f, velocity * 0.08f + Random.insideUnitSphere * 0.25f,
                    Random.Range(0.35f, 0.7f), Random.Range(0.035f, 0.07f), new Color(0.06f, 0.05f, 0.08f, 0.8f));
                if (Random.value < 0.35f)
                {
                    HolyFire.Glint(pos + Random.insideUnitSphere * 0.05f, Random.insideUnitSphere * 0.4f,
                        Random.Range(0.3f, 0.6f), Random.Range(0.008f, 0.013f), new Color(0.75f, 0.8f, 1f));
                }
            }
            // The flight lasts 0.9 s.
            return t < 0.9f;
        }

        internal void Kill()
        {
        }
    }

    /// <summary>
    /// L'ange : il apparait a cote du joueur au bout du delai, se montre un instant, puis s'efface.
    /// fait de formes simples translucides, avec deux ailes et un halo au-dessus de la tete
    /// </summary>
    private sealed class Angel
    {
        private readonly int actor;
        private readonly float appearAt;
        private GameObject go;
        private Material mat;
        private Material halo;
        private Light light;
        private Vector3 side;
        private bool sounded;
        /// <summary>
        /// Below 0 until the angel has appeared; it counts up from 0 afterwards.
        /// </summary>
        private float t = -1f;

        internal Angel(int actor, float appearAt)
        {
            this.actor = actor;
            this.appearAt = appearAt;
        }

        internal bool Tick(float dt)
        {
            // Stays alive but invisible until its appearance time.
            if (Time.time < appearAt)
            {
                return true;
            }
            PlayerAvatar p = Net.AvatarOf(actor);
            // On the first visible frame the figure is built and its side offset chosen; the
            // offset never changes afterwards.
            if (t < 0f)
            {
                t = 0f;
                Build();
                Vector3 front = p ? p.transform.forward : Vector3.forward;
                // pour le joueur local, il vient devant la camera
                if (actor == Net.LocalActor && Camera.main)
                {
                    Vector3 f = Camera.main.transform.forward;
                    f.y = 0f;
                    // For the local player the offset is 1.7 m along the flattened camera
                    // direction; otherwise it is the player's flattened facing turned 50° and
                    // scaled to 1.3 m.
                    side = (f.sqrMagnitude > 0.01f ? f.normalized : Vector3.forward) * 1.7f;
                }
                else
                {
                    side = Quaternion.Euler(0f, 50f, 0f) * new Vector3(front.x, 0f, front.z).normalized * 1.3f;
                }
            }
            t += dt;
            // If Build failed and left no object, the angel ends here.
            if (!go)
            {
                return false;
            }
            if (!sounded && t > 0.2f)
            {
                sounded = true;
                Sfx3D.Play(PuppetModel.Chime, go.transform.position, 0.8f, 18f);
            }
            Vector3 body = p && !p.isDisabled ? p.transform.position : go.transform.position - Vector3.up * 0.3f;
            // le joueur local le voit depuis sa camera
            if (actor == Net.LocalActor && Camera.main)
            {
                // For the local player the anchor is 1.45 m below the camera, so the angel floats
                // in view.
                body = Camera.main.transform.position - Vector3.up * 1.45f;
            }
            // il flotte a cote de lui et monte doucement
            Vector3 target = body + side + Vector3.up * (0.35f + Mathf.Sin(t * 1.7f) * 0.06f + Mathf.Clamp01(t / 4.6f) * 0.25f);
            // Snaps to the target on the first frame, then eases toward it at dt × 5 per frame.
            go.transform.position = Vector3.Lerp(go.transform.position, target, t < 0.05f ? 1f : Mathf.Clamp01(dt * 5f));
            Vector3 to = body + Vector3.up * 1f - go.transform.position;
            to.y = 0f;
            if (to.sqrMagnitude > 0.01f)
            {
                go.transform.rotation = Quaternion.LookRotation(to);
            }
            // Fades in over 0.7 s and out over the last 1.2 s of 4.6 s: at t = 4.0 it is min(1,
            // 0.6/1.2) = 0.5.
            float a = Mathf.Clamp01(t / 0.7f) * Mathf.Clamp01((4.6f - t) / 1.2f);
            float flicker = 0.85f + 0.15f * Mathf.Sin(t * 9f);
            if (mat)
            {
                mat.SetColor("_Color", new Color(0.95f, 0.97f, 1f, 0.42f * a * flicker));
            }
            if (halo)
            {
                halo.SetColor("_Color", new Color(1f, 0.88f, 0.5f, 0.85f * a));
            }
            if (light)
            {
                light.intensity = 1.8f * a;
            }
            if (Random.value < dt * 20f * a)
            {
                HolyFire.Glint(go.transform.position + Random.insideUnitSphere * 0.45f + Vector3.up * 0.6f,
                    Vector3.down * 0.15f + Random.insideUnitSphere * 0.1f, Random.Range(0.7f, 1.3f), Random.Range(0.008f, 0.016f),
                    new Color(1f, 0.93f, 0.7f));
            }
            // The angel lives 4.6 s after it appears.
            return t < 4.6f;
        }

        /// <summary>
        /// On failure the exception is logged and go may stay null, which makes Tick end the angel.
        /// </summary>
        private void Build()
        {
            try
            {
                mat = HolyFire.NewMat(true, 3125);
                halo = HolyFire.NewMat(true, 3126);
                go = new GameObject("CreatureAnge");
                // robe, bas, tete, bras, deux ailes, un halo au-dessus
                Part(PrimitiveType.Capsule, new Vector3(0f, 0.75f, 0f), new Vector3(0.42f, 0.62f, 0.32f), Vector3.zero, mat);
                Part(PrimitiveType.Cylinder, new Vector3(0f, 0.32f, 0f), new Vector3(0.55f, 0.32f, 0.45f), Vector3.zero, mat);
                Part(PrimitiveType.Sphere, new Vector3(0f, 1.48f, 0f), new Vector3(0.24f, 0.28f, 0.24f), Vector3.zero, mat);
                Part(PrimitiveType.Capsule, new Vector3(0f, 1f, 0.16f), new Vector3(0.1f, 0.2f, 0.1f), new Vector3(70f, 0f, 0f), mat);
                Part(PrimitiveType.Sphere, new Vector3(-0.42f, 1.15f, -0.18f), new Vector3(0.75f, 1.05f, 0.06f), new Vector3(0f, 25f, -28f), mat);
                Part(PrimitiveType.Sphere, new Vector3(0.42f, 1.15f, -0.18f), new Vector3(0.75f, 1.05f, 0.06f), new Vector3(0f, -25f, 28f), mat);
                Part(PrimitiveType.Cylinder, new Vector3(0f, 1.72f, 0f), new Vector3(0.3f, 0.006f, 0.3f), new Vector3(8f, 0f, 0f), halo);
                HolyFire.Whiten(go);
                GameObject lo = new("Lumiere");
                lo.transform.SetParent(go.transform, false);
                lo.transform.localPosition = new Vector3(0f, 1.1f, 0f);
                light = lo.AddComponent<Light>();
                light.type = LightType.Point;
                light.color = new Color(1f, 0.95f, 0.85f);
                light.range = 5f;
                light.intensity = 0f;
                light.shadows = LightShadows.None;
                PlayerAvatar p = Net.AvatarOf(actor);
                go.transform.position = (p ? p.transform.position : Vector3.zero) + Vector3.up * 0.4f;
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning("Creature : [Hantise] ange impossible (" + e.Message + ")");
            }
        }

        /// <summary>
        /// Each primitive loses its collider, so the figure blocks nothing, and casts and receives
        /// no shadows.
        /// </summary>
        private void Part(PrimitiveType t, Vector3 pos, Vector3 scale, Vector3 rot, Material m)
        {
            GameObject o = GameObject.CreatePrimitive(t);
            Collider c = o.GetComponent<Collider>();
            if (c)
            {
                Object.Destroy(c);
            }
            o.transform.SetParent(go.transform, false);
            o.transform.localPosition = pos;
            o.transform.localScale = scale;
            o.transform.localEulerAngles = rot;
            MeshRenderer r = o.GetComponent<MeshRenderer>();
            r.sharedMaterial = m;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
        }

        /// <summary>
        /// Destroys the figure and both of its materials; the light is destroyed with the figure as
        /// its child.
        /// </summary>
        internal void Kill()
        {
            if (go)
            {
                Object.Destroy(go);
            }
            if (mat)
            {
                Object.Destroy(mat);
            }
            if (halo)
            {
                Object.Destroy(halo);
            }
            go = null;
        }
    }
}
