// Stand-in for the game's grabbable physics objects (Assembly-CSharp): PhysGrabObject, its
// impact detector (value loss, breaking, destruction, enemy noise), doors (PhysGrabHinge),
// valuables, carts and debris particles. Plain data plus the small behaviours the mod relies on.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public class PhysGrabObject : MonoBehaviour
{
    public PhotonView photonView;
    public Rigidbody rb;
    public PhysGrabObjectImpactDetector impactDetector;
    public RoomVolumeCheck roomVolumeCheck;
    public bool isPlayer;
    public bool isEnemy;
    public bool isValuable;
    public bool isCart;
    public bool dead;
    public bool grabbed;
    public Vector3 centerPoint;
    public List<PhysGrabber> playerGrabbing = new List<PhysGrabber>();
    public PlayerAvatar lastPlayerGrabbing;
    public float massOriginal = 1f;
    public float grabStrength = 1f;
    private float massTimer, dragTimer, angularDragTimer, zeroGravityTimer, grabStrengthTimer;
    private float dragOriginal, angularDragOriginal;
    private bool gravityOriginal = true;

    private void Awake()
    {
        if (!photonView) photonView = GetComponent<PhotonView>();
        if (!rb) rb = GetComponent<Rigidbody>();
        if (!impactDetector) impactDetector = GetComponent<PhysGrabObjectImpactDetector>();
        if (!roomVolumeCheck) roomVolumeCheck = GetComponent<RoomVolumeCheck>();
        isValuable = isValuable || GetComponent<ValuableObject>();
        isCart = isCart || GetComponent<PhysGrabCart>();
        if (rb)
        {
            massOriginal = rb.mass;
            dragOriginal = rb.linearDamping;
            angularDragOriginal = rb.angularDamping;
            gravityOriginal = rb.useGravity;
        }
        centerPoint = transform.position;
    }

    private void Update()
    {
        float dt = Time.deltaTime;
        centerPoint = transform.position;
        playerGrabbing.RemoveAll(g => !g || !g.grabbed || g.grabbedPhysGrabObject != this);
        grabbed = playerGrabbing.Count > 0;
        if (massTimer > 0f) { massTimer -= dt; if (massTimer <= 0f && rb) rb.mass = massOriginal; }
        if (dragTimer > 0f) { dragTimer -= dt; if (dragTimer <= 0f && rb) rb.linearDamping = dragOriginal; }
        if (angularDragTimer > 0f) { angularDragTimer -= dt; if (angularDragTimer <= 0f && rb) rb.angularDamping = angularDragOriginal; }
        if (zeroGravityTimer > 0f) { zeroGravityTimer -= dt; if (zeroGravityTimer <= 0f && rb) rb.useGravity = gravityOriginal; }
        if (grabStrengthTimer > 0f) { grabStrengthTimer -= dt; if (grabStrengthTimer <= 0f) grabStrength = 1f; }
    }

    public void GrabStarted(PhysGrabber grabber)
    {
        if (!playerGrabbing.Contains(grabber)) playerGrabbing.Add(grabber);
        if (grabber.playerAvatar) lastPlayerGrabbing = grabber.playerAvatar;
        grabbed = true;
    }

    public void GrabEnded(PhysGrabber grabber)
    {
        playerGrabbing.Remove(grabber);
        grabbed = playerGrabbing.Count > 0;
    }

    /// <summary>Moves the object (and its body) at once.</summary>
    public void Teleport(Vector3 position, Quaternion rotation)
    {
        transform.position = position;
        transform.rotation = rotation;
        centerPoint = position;
        if (rb)
        {
            rb.position = position;
            rb.rotation = rotation;
            rb.linearVelocity = Vector3.zero;
            rb.angularVelocity = Vector3.zero;
        }
    }

    public void OverrideMass(float mass, float time = 0.1f) { if (rb) rb.mass = mass; massTimer = time; }
    public void OverrideDrag(float drag, float time = 0.1f) { if (rb) rb.linearDamping = drag; dragTimer = time; }
    public void OverrideAngularDrag(float drag, float time = 0.1f) { if (rb) rb.angularDamping = drag; angularDragTimer = time; }
    public void OverrideZeroGravity(float time = 0.1f) { if (rb) rb.useGravity = false; zeroGravityTimer = time; }
    public void OverrideGrabStrength(float strength, float time = 0.1f) { grabStrength = strength; grabStrengthTimer = time; }

    /// <summary>Lets every grabber go and destroys the object.</summary>
    public void DestroyPhysGrabObject()
    {
        foreach (PhysGrabber g in playerGrabbing.ToArray()) if (g) g.ReleaseObject(-1, 0.1f);
        playerGrabbing.Clear();
        grabbed = false;
        dead = true;
        Destroy(gameObject);
    }
}

/// <summary>Turns impacts into value loss, breaking and enemy noise.</summary>
public class PhysGrabObjectImpactDetector : MonoBehaviour
{
    public PhysGrabObject physGrabObject;
    public ValuableObject valuableObject;
    public PhysGrabHinge hinge;
    public bool isIndestructible;
    public bool isValuable;
    public bool isHinge;
    public bool isBrokenHinge;
    public bool isEnemy;
    public bool particleDisable;
    public bool destroyDisable;
    public int breakLevelHeavy = 0;
    public int breakLevelMedium = 1;
    public int breakLevelLight = 2;
    /// <summary>Impact speed (m/s) from which a light, medium and heavy break happen.</summary>
    public float impactLight = 2f, impactMedium = 4f, impactHeavy = 7f;
    public float impactDisabledTimer;
    public float enemyInvestigateDisabledTimer;
    public int breakCount;

    private void Awake()
    {
        if (!physGrabObject) physGrabObject = GetComponent<PhysGrabObject>();
        if (!valuableObject) valuableObject = GetComponent<ValuableObject>();
        if (!hinge) hinge = GetComponent<PhysGrabHinge>();
        isValuable = valuableObject;
        isHinge = hinge;
    }

    private void Update()
    {
        if (impactDisabledTimer > 0f) impactDisabledTimer -= Time.deltaTime;
        if (enemyInvestigateDisabledTimer > 0f) enemyInvestigateDisabledTimer -= Time.deltaTime;
        if (hinge) isBrokenHinge = hinge.broken;
    }

    public void ImpactDisable(float time) { impactDisabledTimer = Mathf.Max(impactDisabledTimer, time); }
    public void OverrideEnemyInvestigateDisable(float time) { enemyInvestigateDisabledTimer = Mathf.Max(enemyInvestigateDisabledTimer, time); }

    private void OnCollisionEnter(Collision collision)
    {
        if (impactDisabledTimer > 0f || collision == null) return;
        float speed = collision.relativeVelocity.magnitude;
        if (speed < impactLight) return;
        int level = speed >= impactHeavy ? breakLevelHeavy : speed >= impactMedium ? breakLevelMedium : breakLevelLight;
        if (enemyInvestigateDisabledTimer <= 0f && EnemyDirector.instance && SemiFunc.IsMasterClientOrSingleplayer())
            EnemyDirector.instance.SetInvestigate(transform.position, level == breakLevelHeavy ? 15f : level == breakLevelMedium ? 10f : 5f);
        if (valuableObject && !isIndestructible && SemiFunc.IsMasterClientOrSingleplayer())
        {
            float share = level == breakLevelHeavy ? 0.1f : level == breakLevelMedium ? 0.05f : 0.01f;
            Vector3 at = collision.contactCount > 0 ? collision.GetContact(0).point : transform.position;
            Break(Mathf.Round(valuableObject.dollarValueOriginal * share), at, level, false);
        }
    }

    /// <summary>A break: a valuable loses the given value and is destroyed at 0; a door comes off
    /// its hinge on a heavy break.</summary>
    public void Break(float valueLost, Vector3 contactPoint, int breakLevel, bool forceBreak = false)
    {
        if (isIndestructible && !forceBreak) return;
        if (physGrabObject && physGrabObject.dead) return;
        breakCount++;
        if (valuableObject)
        {
            valuableObject.dollarValueCurrent = Mathf.Max(0f, valuableObject.dollarValueCurrent - valueLost);
            if (valuableObject.dollarValueCurrent <= 0f) DestroyObject(true, true);
        }
        else if (hinge && breakLevel == breakLevelHeavy)
        {
            // A heavy hit tears the door off; a heavy hit on a torn-off door finishes it.
            if (!hinge.broken) hinge.HingeBreakImpulse();
            else hinge.dead = true;
        }
    }

    /// <summary>Destroys the object (and its grab): the one path by which a broken valuable or a
    /// dead door goes away. Effects are not drawn by the stand-in.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DestroyObject(bool effects = true, bool fromBreak = false)
    {
        if (destroyDisable) return;
        if (physGrabObject) physGrabObject.dead = true;
        if (hinge) { hinge.dead = true; hinge.broken = true; }
        if (physGrabObject) physGrabObject.DestroyPhysGrabObject();
        else Destroy(gameObject);
    }
}

/// <summary>A door on a hinge joint: can break off and die.</summary>
public class PhysGrabHinge : MonoBehaviour
{
    public PhysGrabObject physGrabObject;
    public PhysGrabObjectImpactDetector impactDetector;
    public HingeJoint joint;
    public bool broken;
    public bool dead;
    public bool closed = true;
    public float brokenTimer;
    public float deadTimer;
    public float closedAngle = 3f;
    public float deadTime = 5f;
    public Vector3 restPosition;
    public Quaternion restRotation;
    public string wallTag = "Wall";

    private void Awake()
    {
        if (!physGrabObject) physGrabObject = GetComponent<PhysGrabObject>();
        if (!impactDetector) impactDetector = GetComponent<PhysGrabObjectImpactDetector>();
        if (!joint) joint = GetComponent<HingeJoint>();
        restPosition = transform.position;
        restRotation = transform.rotation;
    }

    private void Update()
    {
        if (broken) brokenTimer += Time.deltaTime;
        if (dead)
        {
            // A dead door lies a moment, then is destroyed.
            deadTimer += Time.deltaTime;
            if (deadTimer > deadTime && impactDetector && SemiFunc.IsMasterClientOrSingleplayer()) impactDetector.DestroyObject(true, false);
        }
        closed = !broken && Quaternion.Angle(transform.rotation, restRotation) < closedAngle;
    }

    /// <summary>The door comes off: the joint goes and the door is pushed away.</summary>
    public void HingeBreakImpulse()
    {
        if (broken) return;
        broken = true;
        brokenTimer = 0f;
        closed = false;
        if (joint) { Destroy(joint); joint = null; }
        if (physGrabObject && physGrabObject.rb)
            physGrabObject.rb.AddForce(transform.forward * 2f + Vector3.up, ForceMode.VelocityChange);
        if (EnemyDirector.instance) EnemyDirector.instance.SetInvestigate(transform.position, 15f);
    }

    /// <summary>Tags the door as part of the wall while it is closed.</summary>
    public void WallTagSet()
    {
        if (closed && !broken) gameObject.tag = wallTag;
    }
}

public class ValuableObject : MonoBehaviour
{
    public PhysGrabObject physGrabObject;
    public float valueMin = 100f;
    public float valueMax = 1000f;
    public float dollarValueOriginal;
    public float dollarValueCurrent;
    public bool dollarValueSet;
    public bool committedToExtraction;
    public ValuableVolume.Type volumeType = ValuableVolume.Type.Small;

    private void Awake() { if (!physGrabObject) physGrabObject = GetComponent<PhysGrabObject>(); }
    private void Start() { DollarValueSetLogic(); }

    /// <summary>Rolls the value once (between valueMin and valueMax).</summary>
    public void DollarValueSetLogic()
    {
        if (dollarValueSet) return;
        dollarValueOriginal = Mathf.Round(Random.Range(valueMin, valueMax));
        dollarValueCurrent = dollarValueOriginal;
        dollarValueSet = true;
    }
}

/// <summary>A spot in a room where a valuable of a given size can be placed.</summary>
public class ValuableVolume : MonoBehaviour
{
    public enum Type { Tiny, Small, Medium, Big, Wide, Tall, VeryTall }
    public Type VolumeType = Type.Small;
}

public class PhysGrabCart : MonoBehaviour
{
    public PhysGrabObject physGrabObject;
    public List<PhysGrabObject> itemsInCart = new List<PhysGrabObject>();
    private void Awake() { if (!physGrabObject) physGrabObject = GetComponent<PhysGrabObject>(); }
}

/// <summary>Debris and smoke of breaking objects; counts what it would emit.</summary>
public class PhysObjectParticles : MonoBehaviour
{
    public float multiplier = 1f;
    public Gradient gradient;
    public ParticleSystem particleSystemDebris;
    public ParticleSystem particleSystemSmoke;
    public int debrisSpawned;
    public int smokeSpawned;
    public Vector3 lastPosition;

    public void SpawnParticles(int amount, float size, Vector3 position, Vector3 scale, ParticleSystemShapeType shape, Quaternion rotation, Vector3 velocity)
    {
        int n = Mathf.RoundToInt(amount * multiplier);
        debrisSpawned += n;
        lastPosition = position;
        if (particleSystemDebris && n > 0) { particleSystemDebris.transform.position = position; particleSystemDebris.Emit(n); }
    }

    public void ImpactSmoke(int amount, Vector3 position, float size)
    {
        int n = Mathf.RoundToInt(amount * multiplier);
        smokeSpawned += n;
        lastPosition = position;
        if (particleSystemSmoke && n > 0) { particleSystemSmoke.transform.position = position; particleSystemSmoke.Emit(n); }
    }
}
