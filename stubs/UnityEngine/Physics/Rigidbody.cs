// Stand-in for UnityEngine.Rigidbody (PhysicsModule) and its enums, plus Collision and
// ContactPoint. There is no physics engine: forces change the velocity by Unity's formulas
// (Force: F/m·dt, Acceleration: F·dt, Impulse: F/m, VelocityChange: F), and at each fixed step
// a non-kinematic body gains gravity, is damped, and moves its transform by its velocities.
// No collision response, except that a falling body comes to rest on the solid collider under it.
using System;

namespace UnityEngine
{
    /// <summary>
    /// Bodies register the static StepAll on EngineLoop.FixedStep the first time the type is
    /// touched, so every Rigidbody on an active object is stepped at each fixed step. Step applies
    /// gravity, damping, frozen axes and the angular speed cap, then calls Land before it moves the
    /// transform. Collision and ContactPoint only hold what their constructors are given.
    /// </summary>
    public enum ForceMode { Force = 0, Impulse = 1, VelocityChange = 2, Acceleration = 5 }

    public enum RigidbodyInterpolation { None = 0, Interpolate = 1, Extrapolate = 2 }

    public enum CollisionDetectionMode { Discrete = 0, Continuous = 1, ContinuousDynamic = 2, ContinuousSpeculative = 3 }

    [Flags]
    public enum RigidbodyConstraints
    {
        None = 0,
        FreezePositionX = 2, FreezePositionY = 4, FreezePositionZ = 8,
        FreezeRotationX = 16, FreezeRotationY = 32, FreezeRotationZ = 64,
        FreezePosition = 14, FreezeRotation = 112, FreezeAll = 126
    }

    public class Rigidbody : Component
    {
        static Rigidbody() { EngineLoop.FixedStep += StepAll; }

        Vector3 m_Velocity, m_AngularVelocity;
        bool m_Sleeping;

        public Vector3 linearVelocity { get => m_Velocity; set { m_Velocity = value; m_Sleeping = false; } }
        public Vector3 velocity { get => linearVelocity; set => linearVelocity = value; }
        public Vector3 angularVelocity { get => m_AngularVelocity; set { m_AngularVelocity = value; m_Sleeping = false; } }

        public float mass { get; set; } = 1f;
        public float linearDamping { get; set; }
        public float angularDamping { get; set; } = 0.05f;
        public float drag { get => linearDamping; set => linearDamping = value; }
        public float angularDrag { get => angularDamping; set => angularDamping = value; }
        public bool useGravity { get; set; } = true;
        public bool isKinematic { get; set; }
        public RigidbodyInterpolation interpolation { get; set; }
        public CollisionDetectionMode collisionDetectionMode { get; set; }
        public RigidbodyConstraints constraints { get; set; }
        public float maxAngularVelocity { get; set; } = 50f;
        /// <summary>
        /// centerOfMass starts at zero, the transform's origin, and never follows the colliders;
        /// Unity computes it from the attached colliders unless a script sets it.
        /// </summary>
        public Vector3 centerOfMass { get; set; }
        public Vector3 worldCenterOfMass => transform.TransformPoint(centerOfMass);

        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }

        public void MovePosition(Vector3 position) => transform.position = position;
        public void MoveRotation(Quaternion rot) => transform.rotation = rot;

        public void Sleep() { m_Sleeping = true; m_Velocity = Vector3.zero; m_AngularVelocity = Vector3.zero; }
        public void WakeUp() => m_Sleeping = false;
        public bool IsSleeping() => m_Sleeping;

        public Vector3 GetPointVelocity(Vector3 worldPoint) =>
            m_Velocity + Vector3.Cross(m_AngularVelocity, worldPoint - worldCenterOfMass);

        // ---- forces ----
        Vector3 DeltaV(Vector3 f, ForceMode mode)
        {
            float m = mass > 0f ? mass : 1f;
            switch (mode)
            {
                case ForceMode.Force: return f * (Time.fixedDeltaTime / m);
                case ForceMode.Acceleration: return f * Time.fixedDeltaTime;
                case ForceMode.Impulse: return f / m;
                default: return f;
            }
        }

        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            if (isKinematic) return;
            linearVelocity = m_Velocity + DeltaV(force, mode);
        }
        public void AddRelativeForce(Vector3 force, ForceMode mode = ForceMode.Force) => AddForce(transform.TransformDirection(force), mode);

        // Inertie approchée par une sphère pleine de la taille des colliders du corps.
        float Inertia()
        {
            float r = 0.5f;
            bool any = false;
            Bounds b = default;
            foreach (Collider c in GetComponentsInChildren<Collider>())
            {
                if (c == null || c.attachedRigidbody != this) continue;
                if (!any) { b = c.bounds; any = true; } else b.Encapsulate(c.bounds);
            }
            if (any) r = Mathf.Max(0.05f, b.extents.magnitude / Mathf.Sqrt(3f));
            return 0.4f * (mass > 0f ? mass : 1f) * r * r;
        }

        public void AddTorque(Vector3 torque, ForceMode mode = ForceMode.Force)
        {
            if (isKinematic) return;
            Vector3 dw;
            switch (mode)
            {
                // Torque is divided by one scalar from Inertia, a solid sphere sized from the
                // body's collider bounds, whereas Unity divides per axis by the body's inertia
                // tensor; Acceleration and VelocityChange skip the inertia in both.
                case ForceMode.Force: dw = torque * (Time.fixedDeltaTime / Inertia()); break;
                case ForceMode.Impulse: dw = torque / Inertia(); break;
                case ForceMode.Acceleration: dw = torque * Time.fixedDeltaTime; break;
                default: dw = torque; break;
            }
            angularVelocity = Vector3.ClampMagnitude(m_AngularVelocity + dw, maxAngularVelocity);
        }

        public void AddForceAtPosition(Vector3 force, Vector3 position, ForceMode mode = ForceMode.Force)
        {
            AddForce(force, mode);
            AddTorque(Vector3.Cross(position - worldCenterOfMass, force), mode);
        }

        // Poussée décroissant linéairement avec la distance, dirigée depuis le centre de l'explosion.
        public void AddExplosionForce(float explosionForce, Vector3 explosionPosition, float explosionRadius, float upwardsModifier = 0f, ForceMode mode = ForceMode.Force)
        {
            Vector3 at = worldCenterOfMass;
            Vector3 from = explosionPosition - Vector3.up * upwardsModifier;
            Vector3 dir = at - from;
            float dist = Vector3.Distance(at, explosionPosition);
            if (explosionRadius > 0f && dist > explosionRadius) return;
            float k = explosionRadius > 0f ? 1f - dist / explosionRadius : 1f;
            AddForce((dir.sqrMagnitude > 1e-10f ? dir.normalized : Vector3.up) * (explosionForce * k), mode);
        }

        // ---- pas fixe ----
        static void StepAll(float dt)
        {
            if (dt <= 0f) return;
            foreach (Rigidbody rb in Object.FindObjectsByType<Rigidbody>(FindObjectsSortMode.None))
                if (rb != null && rb.gameObject != null && rb.gameObject.activeInHierarchy) rb.Step(dt);
        }

        void Step(float dt)
        {
            if (isKinematic || m_Sleeping) return;
            RigidbodyConstraints k = constraints;
            Vector3 v = m_Velocity;
            if (useGravity) v += Physics.gravity * dt;
            v *= Mathf.Clamp01(1f - linearDamping * dt);
            if ((k & RigidbodyConstraints.FreezePositionX) != 0) v.x = 0f;
            if ((k & RigidbodyConstraints.FreezePositionY) != 0) v.y = 0f;
            if ((k & RigidbodyConstraints.FreezePositionZ) != 0) v.z = 0f;
            m_Velocity = v;
            Vector3 w = m_AngularVelocity * Mathf.Clamp01(1f - angularDamping * dt);
            if ((k & RigidbodyConstraints.FreezeRotationX) != 0) w.x = 0f;
            if ((k & RigidbodyConstraints.FreezeRotationY) != 0) w.y = 0f;
            if ((k & RigidbodyConstraints.FreezeRotationZ) != 0) w.z = 0f;
            m_AngularVelocity = w = Vector3.ClampMagnitude(w, maxAngularVelocity);

            Transform tr = transform;
            if (v.y < 0f && Land(dt)) v = m_Velocity;
            if (v != Vector3.zero) tr.position += v * dt;
            float speed = w.magnitude;
            if (speed > 1e-6f)
                tr.rotation = Quaternion.AngleAxis(speed * dt * Mathf.Rad2Deg, w / speed) * tr.rotation;
        }

        // Seul appui sans moteur physique : un corps qui descend se pose sur le premier collider
        // solide (statique ou cinématique) sous ses propres colliders, et y perd sa vitesse verticale.
        bool Land(float dt)
        {
            Collider[] own = GetComponentsInChildren<Collider>();
            Bounds b = default;
            bool any = false;
            foreach (Collider c in own)
            {
                if (c == null || c.isTrigger || !c.enabled) continue;
                if (!any) { b = c.bounds; any = true; } else b.Encapsulate(c.bounds);
            }
            if (!any) return false;
            foreach (RaycastHit h in Physics.RaycastAll(b.center, Vector3.down, b.extents.y - m_Velocity.y * dt, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore))
            {
                Rigidbody other = h.collider.attachedRigidbody;
                if (Array.IndexOf(own, h.collider) >= 0 || (other != null && !other.isKinematic)) continue;
                transform.position += Vector3.down * Mathf.Max(0f, h.distance - b.extents.y);
                m_Velocity.y = 0f;
                return true;
            }
            return false;
        }
    }

    public struct ContactPoint
    {
        public Vector3 point { get; }
        public Vector3 normal { get; }
        public Vector3 impulse { get; }
        public float separation { get; }
        public Collider thisCollider { get; }
        public Collider otherCollider { get; }

        // Constructeur pour l'hôte qui fabrique un contact (Unity ne le rend pas public).
        public ContactPoint(Vector3 point, Vector3 normal, Collider thisCollider, Collider otherCollider, float separation = 0f, Vector3 impulse = default)
        {
            this.point = point; this.normal = normal; this.thisCollider = thisCollider; this.otherCollider = otherCollider;
            this.separation = separation; this.impulse = impulse;
        }
    }

    public class Collision
    {
        readonly ContactPoint[] m_Contacts;

        public Collision() { m_Contacts = Array.Empty<ContactPoint>(); }

        // Constructeur pour l'hôte qui signale un choc (Unity remplit ces champs lui-même).
        public Collision(Collider collider, Vector3 relativeVelocity, Vector3 impulse, params ContactPoint[] contacts)
        {
            this.collider = collider;
            this.relativeVelocity = relativeVelocity;
            this.impulse = impulse;
            m_Contacts = contacts ?? Array.Empty<ContactPoint>();
        }

        public Collider collider { get; }
        public Vector3 relativeVelocity { get; }
        public Vector3 impulse { get; }
        public Rigidbody rigidbody => collider != null ? collider.attachedRigidbody : null;
        public GameObject gameObject => collider != null ? collider.gameObject : null;
        public Transform transform
        {
            get
            {
                Rigidbody rb = rigidbody;
                return rb != null ? rb.transform : collider != null ? collider.transform : null;
            }
        }
        public int contactCount => m_Contacts.Length;
        public ContactPoint[] contacts => (ContactPoint[])m_Contacts.Clone();
        public ContactPoint GetContact(int index) => m_Contacts[index];
    }
}
