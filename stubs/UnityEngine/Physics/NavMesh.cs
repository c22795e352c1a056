// Stand-in for UnityEngine.AI navigation (AIModule): NavMesh, NavMeshHit, NavMeshPath and
// NavMeshAgent. There is no baked mesh: the walkable floor is the top face of every enabled,
// non-trigger, static collider whose top is horizontal (an upright box or mesh collider; the face
// is the top of its world bounds), or the plane y = 0 when the scene has none. Paths are straight
// lines between two points on that floor. Agents move along their path at their speed each fixed step.
using System;
using System.Collections.Generic;

namespace UnityEngine.AI
{
    public enum NavMeshPathStatus { PathComplete = 0, PathPartial = 1, PathInvalid = 2 }

    public enum ObstacleAvoidanceType
    {
        NoObstacleAvoidance = 0, LowQualityObstacleAvoidance = 1, MedQualityObstacleAvoidance = 2,
        GoodQualityObstacleAvoidance = 3, HighQualityObstacleAvoidance = 4
    }

    public struct NavMeshHit
    {
        public Vector3 position { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public int mask { get; set; }
        public bool hit { get; set; }
    }

    public sealed class NavMeshPath
    {
        internal Vector3[] m_Corners = new Vector3[0];
        public NavMeshPathStatus status { get; internal set; } = NavMeshPathStatus.PathInvalid;
        public Vector3[] corners => (Vector3[])m_Corners.Clone();
        public void ClearCorners() { m_Corners = new Vector3[0]; }
        public int GetCornersNonAlloc(Vector3[] results)
        {
            int n = Math.Min(results.Length, m_Corners.Length);
            Array.Copy(m_Corners, results, n);
            return n;
        }
    }

    public static class NavMesh
    {
        public const int AllAreas = -1;
        // Le sol n'a qu'une aire, « Walkable » (aire 0).
        const int WalkableMask = 1;

        // Rectangle marchable : étendue XZ et hauteur du dessus.
        struct Floor { public float minX, maxX, minZ, maxZ, y; }

        static List<Floor> Floors()
        {
            var list = new List<Floor>();
            foreach (Collider c in Object.FindObjectsByType<Collider>(FindObjectsSortMode.None))
            {
                if (c == null || !c.enabled || c.isTrigger) continue;
                if (c.gameObject == null || !c.gameObject.activeInHierarchy) continue;
                if (!(c is BoxCollider || c is MeshCollider)) continue;
                Rigidbody rb = c.attachedRigidbody;
                if (rb != null && !rb.isKinematic) continue; // les objets qui bougent ne font pas partie du sol
                Transform tr = c.transform;
                // Dessus horizontal : un axe local du collider reste vertical.
                if (Mathf.Abs(tr.up.y) < 0.999f && Mathf.Abs(tr.right.y) < 0.999f && Mathf.Abs(tr.forward.y) < 0.999f) continue;
                Bounds b = c.bounds;
                if (b.size.x < 0.01f || b.size.z < 0.01f) continue; // un mur fin (quad debout) n'est pas un sol
                list.Add(new Floor { minX = b.min.x, maxX = b.max.x, minZ = b.min.z, maxZ = b.max.z, y = b.max.y });
            }
            return list;
        }

        static NavMeshHit NoHit() => new NavMeshHit
        {
            position = new Vector3(float.PositiveInfinity, float.PositiveInfinity, float.PositiveInfinity),
            distance = float.PositiveInfinity
        };

        // Point du sol le plus proche de p (le sol : les dessus, ou le plan y = 0).
        internal static bool Nearest(Vector3 p, float maxDistance, out Vector3 best, out float bestD)
        {
            best = Vector3.zero;
            bestD = float.PositiveInfinity;
            List<Floor> floors = Floors();
            if (floors.Count == 0)
            {
                best = new Vector3(p.x, 0f, p.z);
                bestD = Mathf.Abs(p.y);
            }
            foreach (Floor f in floors)
            {
                var q = new Vector3(Mathf.Clamp(p.x, f.minX, f.maxX), f.y, Mathf.Clamp(p.z, f.minZ, f.maxZ));
                float d = Vector3.Distance(p, q);
                if (d < bestD) { bestD = d; best = q; }
            }
            return bestD <= maxDistance;
        }

        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            hit = NoHit();
            if ((areaMask & WalkableMask) == 0) return false;
            if (!Nearest(sourcePosition, maxDistance, out Vector3 q, out float d)) return false;
            hit = new NavMeshHit { position = q, distance = d, normal = Vector3.zero, mask = WalkableMask, hit = true };
            return true;
        }

        // Distance jusqu'à laquelle un bout de chemin doit se trouver du sol.
        internal const float PathSnap = 2f;

        public static bool CalculatePath(Vector3 sourcePosition, Vector3 targetPosition, int areaMask, NavMeshPath path)
        {
            if (path == null) throw new ArgumentNullException(nameof(path));
            if (SamplePosition(sourcePosition, out NavMeshHit a, PathSnap, areaMask) &&
                SamplePosition(targetPosition, out NavMeshHit b, PathSnap, areaMask))
            {
                path.m_Corners = new[] { a.position, b.position };
                path.status = NavMeshPathStatus.PathComplete;
                return true;
            }
            path.ClearCorners();
            path.status = NavMeshPathStatus.PathInvalid;
            return false;
        }

        // Suit le segment au sol par pas de 10 cm ; s'arrête au premier point qui n'est plus sur le sol.
        public static bool Raycast(Vector3 sourcePosition, Vector3 targetPosition, out NavMeshHit hit, int areaMask)
        {
            hit = NoHit();
            if (!SamplePosition(sourcePosition, out NavMeshHit start, PathSnap, areaMask)) return false;
            Vector3 from = start.position, flat = targetPosition - sourcePosition;
            flat.y = 0f;
            float len = flat.magnitude;
            Vector3 last = from;
            int steps = Mathf.Max(1, Mathf.CeilToInt(len / 0.1f));
            for (int i = 1; i <= steps; i++)
            {
                Vector3 p = from + flat * (i / (float)steps);
                if (!Nearest(p, 0.5f, out Vector3 q, out float _) || Mathf.Abs(q.x - p.x) > 1e-3f || Mathf.Abs(q.z - p.z) > 1e-3f)
                {
                    Vector3 n = len > 1e-6f ? -flat / len : Vector3.zero;
                    hit = new NavMeshHit { position = last, normal = n, distance = Vector3.Distance(from, last), mask = WalkableMask, hit = true };
                    return true;
                }
                last = q;
            }
            hit = new NavMeshHit { position = last, normal = Vector3.zero, distance = Vector3.Distance(from, last), mask = WalkableMask, hit = false };
            return false;
        }
    }

    public class NavMeshAgent : Behaviour
    {
        /// <summary>
        /// Agents advance in the engine's fixed step here; Unity moves NavMeshAgents in the
        /// per-frame update.
        /// </summary>
        static NavMeshAgent() { EngineLoop.FixedStep += StepAll; }

        public float speed { get; set; } = 3.5f;
        public float angularSpeed { get; set; } = 120f;
        public float acceleration { get; set; } = 8f;
        public float stoppingDistance { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public float baseOffset { get; set; }
        public bool autoBraking { get; set; } = true;
        public bool updatePosition { get; set; } = true;
        public bool updateRotation { get; set; } = true;
        public int areaMask { get; set; } = NavMesh.AllAreas;
        public int agentTypeID { get; set; }
        public ObstacleAvoidanceType obstacleAvoidanceType { get; set; } = ObstacleAvoidanceType.HighQualityObstacleAvoidance;
        /// <summary>
        /// Always false, as paths are computed at once; in Unity it can be true for a while after
        /// SetDestination while the path is being computed.
        /// </summary>
        public bool pathPending => false;

        bool m_Stopped;
        public bool isStopped { get => m_Stopped; set { m_Stopped = value; if (value) m_Velocity = Vector3.zero; } }

        // Position simulée de l'agent sur le sol (le transform la suit quand updatePosition est vrai).
        bool m_HasSim;
        Vector3 m_Sim, m_Velocity, m_Destination;
        // Chemin courant : coins (tableau remplacé en bloc, jamais modifié) et état.
        Vector3[] m_Corners = new Vector3[0];
        NavMeshPathStatus m_Status = NavMeshPathStatus.PathInvalid;
        bool m_HasPath;

        Vector3 Sim
        {
            get
            {
                if (updatePosition || !m_HasSim) { m_Sim = transform.position - Vector3.up * baseOffset; m_HasSim = true; }
                return m_Sim;
            }
            set
            {
                m_Sim = value; m_HasSim = true;
                if (updatePosition) transform.position = value + Vector3.up * baseOffset;
            }
        }

        public Vector3 nextPosition { get => Sim + Vector3.up * baseOffset; set => Sim = value - Vector3.up * baseOffset; }

        public bool isOnNavMesh => isActiveAndEnabled && NavMesh.SamplePosition(Sim, out _, Mathf.Max(0.5f, height * 0.5f), areaMask);

        public Vector3 velocity { get => m_Velocity; set => m_Velocity = value; }
        public Vector3 desiredVelocity
        {
            get
            {
                if (!m_HasPath || m_Stopped) return Vector3.zero;
                Vector3 d = steeringTarget - Sim;
                return d.sqrMagnitude > 1e-8f ? d.normalized * speed : Vector3.zero;
            }
        }

        public Vector3 destination
        {
            get => m_HasPath ? m_Destination : Sim;
            set => SetDestination(value);
        }
        public bool hasPath => m_HasPath;
        public NavMeshPathStatus pathStatus => m_Status;
        public NavMeshPath path
        {
            get => new NavMeshPath { m_Corners = m_Corners, status = m_Status };
            set => SetPath(value);
        }
        /// <summary>
        /// This gives the last corner, which is the destination, rather than the next corner of the
        /// path as in Unity; the two agree for the two-corner paths CalculatePath builds.
        /// </summary>
        public Vector3 steeringTarget => m_HasPath && m_Corners.Length > 0 ? m_Corners[m_Corners.Length - 1] : Sim;
        /// <summary>
        /// Straight-line distance to the destination, not the length along the path corners that
        /// Unity gives.
        /// </summary>
        public float remainingDistance => m_HasPath ? Vector3.Distance(Sim, m_Destination) : 0f;

        public bool SetDestination(Vector3 target)
        {
            if (!isOnNavMesh) return false;
            var p = new NavMeshPath();
            if (!NavMesh.CalculatePath(Sim, target, areaMask, p)) return false;
            return SetPath(p);
        }

        public bool SetPath(NavMeshPath path)
        {
            if (path == null || path.status == NavMeshPathStatus.PathInvalid || path.m_Corners.Length == 0) { ResetPath(); return false; }
            m_Corners = (Vector3[])path.m_Corners.Clone();
            m_Status = path.status;
            m_Destination = m_Corners[m_Corners.Length - 1];
            m_HasPath = true;
            return true;
        }

        public bool CalculatePath(Vector3 targetPosition, NavMeshPath path) => NavMesh.CalculatePath(Sim, targetPosition, areaMask, path);

        public void ResetPath()
        {
            m_HasPath = false;
            m_Corners = new Vector3[0];
            m_Status = NavMeshPathStatus.PathInvalid;
            m_Velocity = Vector3.zero;
        }

        public bool Warp(Vector3 newPosition)
        {
            if (!NavMesh.SamplePosition(newPosition, out NavMeshHit h, NavMesh.PathSnap, areaMask)) return false;
            ResetPath();
            Sim = h.position;
            return true;
        }

        public void Move(Vector3 offset)
        {
            Vector3 p = Sim + offset;
            if (NavMesh.SamplePosition(p, out NavMeshHit h, NavMesh.PathSnap, areaMask)) p = h.position;
            Sim = p;
        }

        // ---- pas fixe ----
        static void StepAll(float dt)
        {
            if (dt <= 0f) return;
            foreach (NavMeshAgent a in Object.FindObjectsByType<NavMeshAgent>(FindObjectsSortMode.None))
                if (a != null && a.isActiveAndEnabled) a.Step(dt);
        }

        void Step(float dt)
        {
            Vector3 pos = Sim;
            if (!m_HasPath || m_Stopped)
            {
                // Vitesse posée à la main sans chemin : appliquée une fois.
                if (m_Velocity != Vector3.zero && !m_Stopped) { Move(m_Velocity * dt); m_Velocity = Vector3.zero; }
                return;
            }
            // The agent heads straight for the destination and ignores any intermediate corners of
            // a path given through SetPath, unlike Unity, which follows them in turn.
            Vector3 to = m_Destination - pos;
            float dist = to.magnitude;
            float left = dist - stoppingDistance;
            if (left <= 1e-4f) { m_Velocity = Vector3.zero; return; }
            // Full speed is taken at once: acceleration, autoBraking and obstacle avoidance
            // settings play no part here, unlike Unity.
            float step = Mathf.Min(speed * dt, left);
            Vector3 dir = to / dist;
            m_Velocity = dir * (step / dt);
            Sim = pos + dir * step;
            if (updateRotation)
            {
                Vector3 flat = new Vector3(dir.x, 0f, dir.z);
                if (flat.sqrMagnitude > 1e-8f)
                    transform.rotation = Quaternion.RotateTowards(transform.rotation, Quaternion.LookRotation(flat), angularSpeed * dt);
            }
        }
    }
}
