// Stand-in for the game's enemies (Assembly-CSharp): EnemyParent, Enemy and its parts
// (EnemyNavMeshAgent, EnemyRigidbody, EnemyVision, EnemyHealth, EnemyJump), the Robe
// (EnemyRobe, EnemyRobeAnim) and the small helpers they use (Sound, SpringQuaternion).
// Plain data plus the game's plain AI; no animation, no real pathfinding beyond NavMeshAgent.
// Components find their parts in Awake and again in Start (parts may be added after them).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;
using UnityEngine.AI;

public enum EnemyState { None, Spawn, Roaming, ChasePrepare, Chase, ChaseSlow, ChaseEnd, Investigate, Sneak, LookUnder, Stunned, Leave, Despawn }

/// <summary>Root of an enemy prefab: spawns and despawns the enemy on timers.</summary>
public class EnemyParent : MonoBehaviour
{
    public string enemyName = "";
    public Enemy Enemy;
    public EnemySetup enemySetup;
    /// <summary>Child object switched on while spawned (the enemy's body).</summary>
    public GameObject EnableObject;
    public bool Spawned;
    public bool forceLeave;
    /// <summary>Time left before the enemy leaves (counts down while spawned).</summary>
    public float SpawnedTimer;
    /// <summary>Time left before the enemy comes back (counts down while despawned).</summary>
    public float DespawnedTimer;
    public float SpawnedTimeMin = 120f, SpawnedTimeMax = 240f;
    public float DespawnedTimeMin = 30f, DespawnedTimeMax = 60f;
    public float spawnPlayerDistanceMin = 10f, spawnPlayerDistanceMax = 40f;

    private void Start() { Awake(); }
    private void Awake()
    {
        if (!Enemy) Enemy = GetComponentInChildren<Enemy>();
        if (Enemy) Enemy.EnemyParent = this;
    }

    private void Update()
    {
        if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
        if (Spawned)
        {
            SpawnedTimer -= Time.deltaTime;
            if (SpawnedTimer <= 0f || forceLeave) Despawn();
        }
        else
        {
            DespawnedTimer -= Time.deltaTime;
            if (DespawnedTimer <= 0f) Spawn();
        }
    }

    /// <summary>Brings the enemy in at a level point away from the players.</summary>
    public void Spawn()
    {
        Spawned = true;
        forceLeave = false;
        SpawnedTimer = Random.Range(SpawnedTimeMin, SpawnedTimeMax);
        if (EnableObject) EnableObject.SetActive(true);
        if (!Enemy) Enemy = GetComponentInChildren<Enemy>();
        if (Enemy)
        {
            Enemy.EnemyParent = this;
            Enemy.CurrentState = EnemyState.Spawn;
            if (Enemy.HasHealth) { Enemy.Health.healthCurrent = Enemy.Health.health; Enemy.Health.dead = false; }
            Enemy.TeleportToPoint(spawnPlayerDistanceMin, spawnPlayerDistanceMax);
        }
    }

    public void Despawn()
    {
        Spawned = false;
        forceLeave = false;
        DespawnedTimer = Random.Range(DespawnedTimeMin, DespawnedTimeMax);
        if (Enemy) Enemy.CurrentState = EnemyState.Despawn;
        if (EnableObject) EnableObject.SetActive(false);
    }
}

/// <summary>The enemy controller: links its parts and keeps its state.</summary>
public class Enemy : MonoBehaviour
{
    public EnemyParent EnemyParent;
    public EnemyState CurrentState = EnemyState.Spawn;
    public Transform CenterTransform;
    public EnemyNavMeshAgent NavMeshAgent;
    public bool HasNavMeshAgent;
    public EnemyRigidbody Rigidbody;
    public bool HasRigidbody;
    public EnemyVision Vision;
    public bool HasVision;
    public EnemyHealth Health;
    public bool HasHealth;
    public EnemyJump Jump;
    public bool HasJump;
    public PhotonView PhotonView;
    public float StunTimer;
    public PlayerAvatar TargetPlayerAvatar;
    public Vector3 InvestigatePosition;
    public float TeleportedTimer;
    public Vector3 TeleportPosition;

    private void Awake() { Setup(); }
    private void Start() { Setup(); }

    /// <summary>Finds the parts that were not given (on this object, its parent or its children).</summary>
    public void Setup()
    {
        if (!EnemyParent) EnemyParent = GetComponentInParent<EnemyParent>();
        if (!NavMeshAgent) NavMeshAgent = Find<EnemyNavMeshAgent>();
        if (!Rigidbody) Rigidbody = Find<EnemyRigidbody>();
        if (!Vision) Vision = Find<EnemyVision>();
        if (!Health) Health = Find<EnemyHealth>();
        if (!Jump) Jump = Find<EnemyJump>();
        if (!PhotonView) PhotonView = Find<PhotonView>();
        HasNavMeshAgent = NavMeshAgent;
        HasRigidbody = Rigidbody;
        HasVision = Vision;
        HasHealth = Health;
        HasJump = Jump;
        if (Rigidbody && !Rigidbody.enemy) Rigidbody.enemy = this;
        if (Health && !Health.enemy) Health.enemy = this;
        if (!CenterTransform) CenterTransform = transform;
    }

    private T Find<T>() where T : Component
    {
        T c = GetComponent<T>();
        if (!c && EnemyParent) c = EnemyParent.GetComponentInChildren<T>();
        if (!c) c = GetComponentInChildren<T>();
        return c;
    }

    private void Update()
    {
        if (StunTimer > 0f) StunTimer -= Time.deltaTime;
        if (TeleportedTimer > 0f) TeleportedTimer -= Time.deltaTime;
    }

    public bool IsStunned() => StunTimer > 0f;

    public void Stun(float time)
    {
        StunTimer = Mathf.Max(StunTimer, time);
        CurrentState = EnemyState.Stunned;
    }

    /// <summary>Sends the enemy to a noise.</summary>
    public void Investigate(Vector3 position, bool pathfindOnly = false)
    {
        InvestigatePosition = position;
        EnemyRobe robe = GetComponent<EnemyRobe>() ?? GetComponentInParent<EnemyRobe>();
        if (robe) robe.OnInvestigate(position);
        else if (HasNavMeshAgent) NavMeshAgent.SetDestination(position);
    }

    /// <summary>Moves the enemy (controller, agent and body) to a position at once.</summary>
    public void EnemyTeleported(Vector3 position)
    {
        TeleportedTimer = 1f;
        TeleportPosition = position;
        transform.position = position;
        if (HasNavMeshAgent)
        {
            NavMeshAgent.Warp(position);
            if (NavMeshAgent.transform != transform) NavMeshAgent.transform.position = position;
        }
        if (HasRigidbody) Rigidbody.Teleport();
    }

    /// <summary>Teleports to a level point between the two distances from the nearest player
    /// (the farthest point when none fits); stays put when the level has no points.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TeleportToPoint(float _minDistance, float _maxDistance)
    {
        LevelGenerator gen = LevelGenerator.Instance;
        if (!gen || gen.LevelPathPoints.Count == 0) return;
        var fits = new List<LevelPoint>();
        LevelPoint farthest = null;
        float farthestDist = -1f;
        foreach (LevelPoint p in gen.LevelPathPoints)
        {
            if (!p || p.Truck) continue;
            float near = float.MaxValue;
            if (GameDirector.instance)
                foreach (PlayerAvatar pa in GameDirector.instance.PlayerList)
                    if (pa && !pa.isDisabled) near = Mathf.Min(near, Vector3.Distance(pa.transform.position, p.transform.position));
            if (near >= _minDistance && near <= _maxDistance) fits.Add(p);
            if (near > farthestDist) { farthestDist = near; farthest = p; }
        }
        LevelPoint pick = fits.Count > 0 ? fits[Random.Range(0, fits.Count)] : farthest;
        if (pick) EnemyTeleported(pick.transform.position);
    }
}

/// <summary>Wraps the enemy's NavMeshAgent with timed overrides.</summary>
public class EnemyNavMeshAgent : MonoBehaviour
{
    public NavMeshAgent Agent;
    public float DefaultSpeed = 3f;
    public float DefaultAcceleration = 8f;
    private float stopTimer;
    private float overrideTimer;

    private void Start() { Awake(); }
    private void Awake()
    {
        if (!Agent) Agent = GetComponent<NavMeshAgent>();
        if (Agent) { DefaultSpeed = Agent.speed; DefaultAcceleration = Agent.acceleration; }
    }

    private void Update()
    {
        if (stopTimer > 0f)
        {
            stopTimer -= Time.deltaTime;
            if (stopTimer <= 0f && Agent) Agent.isStopped = false;
        }
        if (overrideTimer > 0f)
        {
            overrideTimer -= Time.deltaTime;
            if (overrideTimer <= 0f && Agent) { Agent.speed = DefaultSpeed; Agent.acceleration = DefaultAcceleration; }
        }
    }

    public bool Warp(Vector3 position, bool force = false)
    {
        if (Agent && Agent.Warp(position)) return true;
        transform.position = position;
        return false;
    }

    public void ResetPath() { if (Agent) Agent.ResetPath(); }

    public void SetDestination(Vector3 position)
    {
        if (stopTimer > 0f || !Agent) return;
        Agent.SetDestination(position);
    }

    public Vector3 GetDestination() => Agent ? Agent.destination : transform.position;

    public bool HasPath() => Agent && Agent.hasPath;

    /// <summary>Stops the agent for the given time.</summary>
    public void Stop(float time)
    {
        stopTimer = time;
        if (Agent) { Agent.isStopped = true; Agent.ResetPath(); }
    }

    public void Move(Vector3 offset)
    {
        if (Agent) Agent.Move(offset);
        else transform.position += offset;
    }

    /// <summary>Speed and acceleration for the given time, then back to the defaults.</summary>
    public void OverrideAgent(float speed, float acceleration, float time)
    {
        overrideTimer = time;
        if (Agent) { Agent.speed = speed; Agent.acceleration = acceleration; }
    }
}

/// <summary>The enemy's physical body: follows the controller (followTarget).</summary>
public class EnemyRigidbody : MonoBehaviour
{
    public Enemy enemy;
    public Rigidbody rb;
    public PhysGrabObject physGrabObject;
    public Transform followTarget;
    public bool grabbed;
    public float positionSpeedIdle = 5f, positionSpeedChase = 10f;
    public float rotationSpeedIdle = 2f, rotationSpeedChase = 4f;
    private float overrideSpeed, overrideLerp = -1f, overrideTimer;

    private void Start() { Awake(); }
    private void Awake()
    {
        if (!rb) rb = GetComponent<Rigidbody>();
        if (!physGrabObject) physGrabObject = GetComponent<PhysGrabObject>();
    }

    private Transform Target => followTarget ? followTarget : (enemy ? enemy.transform : null);

    private void Update()
    {
        grabbed = physGrabObject && physGrabObject.grabbed;
        Transform target = Target;
        if (!target || target == transform) return;
        bool chase = enemy && (enemy.CurrentState == EnemyState.Chase || enemy.CurrentState == EnemyState.ChasePrepare);
        float speed = chase ? positionSpeedChase : positionSpeedIdle;
        if (overrideTimer > 0f) { overrideTimer -= Time.deltaTime; speed = overrideSpeed; }
        float dt = Time.deltaTime;
        Vector3 pos = Vector3.MoveTowards(transform.position, target.position, speed * dt);
        Quaternion rot = Quaternion.Slerp(transform.rotation, target.rotation, Mathf.Clamp01((chase ? rotationSpeedChase : rotationSpeedIdle) * dt));
        transform.position = pos;
        transform.rotation = rot;
        if (rb) { rb.position = pos; rb.rotation = rot; }
    }

    /// <summary>Follows the controller at the given speed for the given time.</summary>
    public void OverrideFollowPosition(float time, float speed, float lerp = -1f)
    {
        overrideTimer = time;
        overrideSpeed = speed;
        overrideLerp = lerp;
    }

    /// <summary>Snaps the body onto the controller.</summary>
    public void Teleport()
    {
        Transform target = Target;
        if (!target || target == transform) return;
        transform.position = target.position;
        transform.rotation = target.rotation;
        if (rb) { rb.position = target.position; rb.rotation = target.rotation; rb.linearVelocity = Vector3.zero; }
    }
}

public class EnemyVision : MonoBehaviour
{
    public Transform VisionTransform;
    public float VisionDistance = 12f;
    public float VisionDotStanding = 0.4f;

    private void Start() { Awake(); }
    private void Awake() { if (!VisionTransform) VisionTransform = transform; }

    /// <summary>True when the player stands within sight distance and in front of the eyes.</summary>
    public bool CanSee(PlayerAvatar player)
    {
        if (!player || player.isDisabled) return false;
        Transform eyes = VisionTransform ? VisionTransform : transform;
        Vector3 to = player.transform.position - eyes.position;
        if (to.magnitude > VisionDistance) return false;
        return Vector3.Dot(eyes.forward, to.normalized) >= VisionDotStanding;
    }
}

public class EnemyHealth : MonoBehaviour
{
    public Enemy enemy;
    public int health = 100;
    public int healthCurrent = 100;
    public bool dead;

    public void Hurt(int damage, Vector3 hurtDirection)
    {
        if (dead) return;
        healthCurrent = Mathf.Max(0, healthCurrent - damage);
        if (healthCurrent <= 0) Death();
    }

    public void Death()
    {
        dead = true;
        if (enemy && enemy.EnemyParent) enemy.EnemyParent.Despawn();
    }
}

public class EnemyJump : MonoBehaviour
{
    public bool jumping;
    public bool stuckJump;
    public Vector3 stuckJumpDirection;
    public float jumpForce = 5f;

    /// <summary>Asks for a jump along the direction (used when the enemy is stuck).</summary>
    public void StuckTrigger(Vector3 direction)
    {
        stuckJump = true;
        stuckJumpDirection = direction.normalized;
    }

    private void Update()
    {
        if (!stuckJump) return;
        stuckJump = false;
        jumping = true;
        var body = GetComponentInParent<EnemyParent>();
        var er = body ? body.GetComponentInChildren<EnemyRigidbody>() : null;
        if (er && er.rb) er.rb.AddForce((stuckJumpDirection + Vector3.up) * jumpForce, ForceMode.Impulse);
        jumping = false;
    }
}

/// <summary>A game sound: clips played at a position.</summary>
[System.Serializable]
public class Sound
{
    public AudioClip[] Sounds = new AudioClip[0];
    public float Volume = 0.5f;
    public float Pitch = 1f;
    public Vector3 LastPlayPosition;
    public int PlayCount;

    public AudioSource Play(Vector3 position, float volumeMultiplier = 1f, float falloffMultiplier = 1f, float offscreenVolumeMultiplier = 1f, float offscreenFalloffMultiplier = 1f)
    {
        LastPlayPosition = position;
        PlayCount++;
        if (Sounds == null || Sounds.Length == 0) return null;
        AudioClip clip = Sounds[Random.Range(0, Sounds.Length)];
        if (clip) AudioSource.PlayClipAtPoint(clip, position, Volume * volumeMultiplier);
        return null;
    }
}

/// <summary>State of a damped rotation spring (see SemiFunc.SpringQuaternionGet).</summary>
[System.Serializable]
public class SpringQuaternion
{
    public float damping = 0.5f;
    public float speed = 10f;
    public bool clamp;
    public float maxAngle = 20f;
    public Quaternion lastRotation;
    public Vector3 springVelocity;
    public bool setup;
}

public class EnemyRobeAnim : MonoBehaviour
{
    public EnemyRobe enemyRobe;
    public Animator animator;
    public Transform visionTransform;
    public Sound sfxHurt = new Sound();
    public Sound sfxAttack = new Sound();

    private void Start() { Awake(); }
    private void Awake()
    {
        if (!animator) animator = GetComponent<Animator>();
        if (!visionTransform) visionTransform = transform;
    }
}

/// <summary>The Robe: the game's plain AI (idle, roam, investigate, attack) on state timers.</summary>
public class EnemyRobe : MonoBehaviour
{
    public enum State { Spawn, Idle, Roam, Investigate, TargetPlayer, Attack, StuckAttack, Stun, Leave, Despawn }

    public Enemy enemy;
    public EnemyRobeAnim robeAnim;
    public PhotonView photonView;
    public State currentState = State.Spawn;
    public float stateTimer;
    public bool stateImpulse = true;
    public bool isOnScreen;
    public bool attackImpulse;
    public PlayerAvatar targetPlayer;
    public Vector3 agentDestination;
    public SpringQuaternion rotationSpring = new SpringQuaternion();
    public Quaternion rotationTarget = Quaternion.identity;
    public int attackDamage = 50;
    public float attackRange = 1.6f;
    public float endPieceTimer;

    private void Start() { Awake(); }
    private void Awake()
    {
        if (!enemy) enemy = GetComponent<Enemy>() ?? GetComponentInParent<Enemy>();
        if (!robeAnim) robeAnim = GetComponentInChildren<EnemyRobeAnim>();
        if (robeAnim && !robeAnim.enemyRobe) robeAnim.enemyRobe = this;
        if (!photonView) photonView = GetComponent<PhotonView>() ?? GetComponentInParent<PhotonView>();
    }

    /// <summary>The game's Robe AI, once per frame on the host.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (!enemy || !SemiFunc.IsMasterClientOrSingleplayer()) return;
        EndPieceLogic();
        if (enemy.IsStunned()) UpdateState(State.Stun);
        else if (enemy.CurrentState == EnemyState.Despawn) UpdateState(State.Despawn);
        switch (currentState)
        {
            case State.Spawn: StateSpawn(); break;
            case State.Idle: StateIdle(); break;
            case State.Roam: StateRoam(); break;
            case State.Investigate: StateInvestigate(); break;
            case State.TargetPlayer: StateTargetPlayer(); break;
            case State.Attack: StateAttack(); break;
            case State.Stun: StateStun(); break;
            case State.Leave: StateLeave(); break;
            case State.Despawn: StateDespawn(); break;
        }
        RotationLogic();
    }

    /// <summary>Changes state; the new state sets itself up on its first frame.</summary>
    public void UpdateState(State state)
    {
        if (currentState == state) return;
        currentState = state;
        stateImpulse = true;
        stateTimer = 0f;
    }

    public void OnInvestigate(Vector3 position)
    {
        if (currentState != State.Idle && currentState != State.Roam && currentState != State.Investigate) return;
        agentDestination = position;
        UpdateState(State.Investigate);
        // StateInvestigate y envoie l'agent, dans l'Update de la Robe.
        stateImpulse = true;
    }

    public void StateSpawn()
    {
        if (stateImpulse) { stateImpulse = false; stateTimer = 2f; if (enemy && enemy.HasNavMeshAgent) enemy.NavMeshAgent.ResetPath(); }
        stateTimer -= Time.deltaTime;
        if (stateTimer <= 0f)
        {
            if (enemy) enemy.CurrentState = EnemyState.Roaming;
            UpdateState(State.Idle);
        }
    }

    public void StateIdle()
    {
        if (stateImpulse) { stateImpulse = false; stateTimer = Random.Range(2f, 5f); }
        if (LookForPlayer()) return;
        stateTimer -= Time.deltaTime;
        if (stateTimer <= 0f) UpdateState(State.Roam);
    }

    public void StateRoam()
    {
        if (stateImpulse)
        {
            stateImpulse = false;
            stateTimer = Random.Range(8f, 15f);
            // A level point away from where the Robe stands.
            LevelGenerator gen = LevelGenerator.Instance;
            List<LevelPoint> away = gen ? gen.LevelPathPoints.FindAll(p => p && Vector3.Distance(p.transform.position, transform.position) > 3f) : null;
            if (away != null && away.Count > 0) agentDestination = away[Random.Range(0, away.Count)].transform.position;
            if (enemy.HasNavMeshAgent) enemy.NavMeshAgent.SetDestination(agentDestination);
        }
        if (LookForPlayer()) return;
        stateTimer -= Time.deltaTime;
        if (stateTimer <= 0f || Arrived()) UpdateState(State.Idle);
    }

    public void StateInvestigate()
    {
        if (stateImpulse)
        {
            stateImpulse = false;
            stateTimer = 8f;
            if (enemy.HasNavMeshAgent) enemy.NavMeshAgent.SetDestination(agentDestination);
        }
        if (LookForPlayer()) return;
        stateTimer -= Time.deltaTime;
        if (stateTimer <= 0f || Arrived()) UpdateState(State.Idle);
    }

    public void StateTargetPlayer()
    {
        if (stateImpulse) { stateImpulse = false; stateTimer = 10f; }
        if (!targetPlayer || targetPlayer.isDisabled) { UpdateState(State.Idle); return; }
        if (enemy) enemy.CurrentState = EnemyState.Chase;
        if (enemy.HasNavMeshAgent) enemy.NavMeshAgent.SetDestination(targetPlayer.transform.position);
        if (Vector3.Distance(transform.position, targetPlayer.transform.position) <= attackRange) { UpdateState(State.Attack); return; }
        stateTimer -= Time.deltaTime;
        if (enemy.HasVision && enemy.Vision.CanSee(targetPlayer)) stateTimer = Mathf.Max(stateTimer, 3f);
        if (stateTimer <= 0f) { if (enemy) enemy.CurrentState = EnemyState.Roaming; UpdateState(State.Idle); }
    }

    public void StateAttack()
    {
        if (stateImpulse)
        {
            stateImpulse = false;
            stateTimer = 1.5f;
            attackImpulse = true;
            if (enemy.HasNavMeshAgent) enemy.NavMeshAgent.Stop(stateTimer);
            if (targetPlayer && !targetPlayer.isDisabled && targetPlayer.playerHealth
                && Vector3.Distance(transform.position, targetPlayer.transform.position) <= attackRange * 1.5f)
                targetPlayer.playerHealth.Hurt(attackDamage, true, SemiFunc.EnemyGetIndex(enemy));
        }
        stateTimer -= Time.deltaTime;
        if (stateTimer <= 0f) { if (enemy) enemy.CurrentState = EnemyState.Roaming; UpdateState(State.Idle); }
    }

    public void StateStun()
    {
        if (stateImpulse) { stateImpulse = false; if (enemy.HasNavMeshAgent) enemy.NavMeshAgent.ResetPath(); }
        if (!enemy.IsStunned()) UpdateState(State.Idle);
    }

    public void StateLeave()
    {
        if (stateImpulse)
        {
            stateImpulse = false;
            stateTimer = 5f;
            if (enemy && enemy.EnemyParent) enemy.EnemyParent.SpawnedTimer = Mathf.Min(enemy.EnemyParent.SpawnedTimer, stateTimer);
        }
        stateTimer -= Time.deltaTime;
        if (stateTimer <= 0f) UpdateState(State.Idle);
    }

    public void StateDespawn()
    {
        if (stateImpulse) { stateImpulse = false; if (enemy.HasNavMeshAgent) enemy.NavMeshAgent.ResetPath(); }
        if (enemy && enemy.EnemyParent && enemy.EnemyParent.Spawned) UpdateState(State.Spawn);
    }

    /// <summary>Frame bookkeeping that runs in every state (the attack pose flag relaxes).</summary>
    public void EndPieceLogic()
    {
        if (attackImpulse)
        {
            endPieceTimer += Time.deltaTime;
            if (endPieceTimer > 0.5f) { attackImpulse = false; endPieceTimer = 0f; }
        }
    }

    /// <summary>A short pause in place while idle.</summary>
    public void IdleBreak()
    {
        if (enemy && enemy.HasNavMeshAgent) enemy.NavMeshAgent.Stop(1f);
        stateTimer = Mathf.Max(stateTimer, 1f);
    }

    private bool LookForPlayer()
    {
        if (!enemy || !enemy.HasVision || !GameDirector.instance) return false;
        foreach (PlayerAvatar p in GameDirector.instance.PlayerList)
        {
            if (!enemy.Vision.CanSee(p)) continue;
            targetPlayer = p;
            enemy.TargetPlayerAvatar = p;
            UpdateState(State.TargetPlayer);
            return true;
        }
        return false;
    }

    private bool Arrived()
    {
        Vector3 d = agentDestination - transform.position;
        d.y = 0f;
        return d.magnitude < 1f;
    }

    private void RotationLogic()
    {
        if (!enemy || !enemy.HasNavMeshAgent || !enemy.NavMeshAgent.Agent) return;
        Vector3 v = enemy.NavMeshAgent.Agent.velocity;
        v.y = 0f;
        if (v.sqrMagnitude > 0.01f) rotationTarget = Quaternion.LookRotation(v.normalized);
        transform.rotation = SemiFunc.SpringQuaternionGet(rotationSpring, rotationTarget, -1f);
    }

    [PunRPC]
    public void UpdateOnScreenRPC(bool _onScreen) { isOnScreen = _onScreen; }

    [PunRPC]
    public void AttackImpulseRPC() { attackImpulse = true; }
}
