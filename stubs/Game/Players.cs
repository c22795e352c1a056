// Stand-in for the game's player classes (Assembly-CSharp): PlayerAvatar and its parts
// (health, death head, visuals, flashlight, tumble, grabber, voice), PlayerController, the
// crouch collision/camera rigs and cosmetics. Plain data plus death, revive, hurt and heal.
// Components find their parts in Awake and again in Start (parts may be added after them).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public class PlayerAvatar : MonoBehaviour
{
    /// <summary>The local player's avatar.</summary>
    public static PlayerAvatar instance;

    public bool isLocal;
    public bool isDisabled;
    public bool isSprinting;
    public bool isCrouching;
    public bool isCrawling;
    public bool isTumbling;
    public string playerName = "Player";
    public string steamID = "";
    public PhotonView photonView;
    public PlayerHealth playerHealth;
    public PlayerAvatarVisuals playerAvatarVisuals;
    public FlashlightController flashlightController;
    public PlayerVisionTarget PlayerVisionTarget;
    public PlayerTumble tumble;
    public PlayerDeathHead playerDeathHead;
    public PhysGrabber physGrabber;
    public PlayerVoiceChat voiceChat;
    public PlayerCosmetics playerCosmetics;
    public float fallDamageResetTimer;
    public int deathEnemyIndex = -1;

    private void Awake()
    {
        if (!photonView) photonView = GetComponent<PhotonView>();
        if (!playerHealth) playerHealth = GetComponentInChildren<PlayerHealth>();
        if (playerHealth && !playerHealth.playerAvatar) playerHealth.playerAvatar = this;
        if (!playerAvatarVisuals) playerAvatarVisuals = GetComponentInChildren<PlayerAvatarVisuals>();
        if (!flashlightController) flashlightController = GetComponentInChildren<FlashlightController>();
        if (!PlayerVisionTarget) PlayerVisionTarget = GetComponentInChildren<PlayerVisionTarget>();
        if (!tumble) tumble = GetComponentInChildren<PlayerTumble>();
        if (tumble && !tumble.playerAvatar) tumble.playerAvatar = this;
        if (!physGrabber) physGrabber = GetComponentInChildren<PhysGrabber>();
        if (physGrabber && !physGrabber.playerAvatar) physGrabber.playerAvatar = this;
        if (!voiceChat) voiceChat = GetComponentInChildren<PlayerVoiceChat>();
        if (voiceChat && !voiceChat.playerAvatar) voiceChat.playerAvatar = this;
        Register();
    }

    // Parts and isLocal may be set after Awake (by whoever builds the player), so Start looks again.
    private void Start() { Awake(); }

    private void Register()
    {
        if (isLocal) instance = this;
        if (GameDirector.instance && !GameDirector.instance.PlayerList.Contains(this)) GameDirector.instance.PlayerList.Add(this);
    }

    private void OnDestroy()
    {
        if (GameDirector.instance) GameDirector.instance.PlayerList.Remove(this);
        if (instance == this) instance = null;
    }

    private void Update()
    {
        if (fallDamageResetTimer > 0f) fallDamageResetTimer -= Time.deltaTime;
        if (isLocal && PlayerController.instance)
        {
            isSprinting = PlayerController.instance.sprinting;
            isCrouching = PlayerController.instance.Crouching;
            isCrawling = PlayerController.instance.Crawling;
        }
        if (tumble) isTumbling = tumble.isTumbling;
    }

    public void FallDamageResetSet(float time) { fallDamageResetTimer = Mathf.Max(fallDamageResetTimer, time); }

    /// <summary>The player dies: the avatar is disabled and hidden, and its head is left where it stood.</summary>
    public void PlayerDeath(int enemyIndex)
    {
        if (isDisabled) return;
        isDisabled = true;
        deathEnemyIndex = enemyIndex;
        if (playerHealth) playerHealth.health = 0;
        if (physGrabber && physGrabber.grabbed) physGrabber.ReleaseObject(-1, 0.1f);
        if (playerAvatarVisuals) playerAvatarVisuals.gameObject.SetActive(false);
        if (flashlightController) flashlightController.LightActive = false;
        if (!playerDeathHead) playerDeathHead = new GameObject(playerName + " - Death Head").AddComponent<PlayerDeathHead>();
        playerDeathHead.playerAvatar = this;
        playerDeathHead.transform.position = transform.position + Vector3.up * 0.5f;
        playerDeathHead.gameObject.SetActive(true);
        playerDeathHead.triggered = true;
        // Le joueur local mort regarde par la camera de spectateur.
        if (isLocal && !SpectateCamera.instance) { SpectateCamera sc = new GameObject("Spectate Camera").AddComponent<SpectateCamera>(); sc.player = this; sc.currentState = SpectateCamera.State.Head; }
    }

    /// <summary>Back to life at the head's place (the truck heals fully, otherwise a little health).</summary>
    public void Revive(bool _revivedByTruck = false)
    {
        if (!isDisabled) return;
        isDisabled = false;
        if (playerDeathHead)
        {
            transform.position = playerDeathHead.transform.position;
            playerDeathHead.triggered = false;
            playerDeathHead.gameObject.SetActive(false);
        }
        if (playerAvatarVisuals) playerAvatarVisuals.gameObject.SetActive(true);
        if (flashlightController) flashlightController.LightActive = true;
        if (playerHealth) playerHealth.health = _revivedByTruck ? playerHealth.maxHealth : Mathf.Max(1, playerHealth.maxHealth / 10);
    }
}

public class PlayerHealth : MonoBehaviour
{
    public PlayerAvatar playerAvatar;
    public int health = 100;
    public int maxHealth = 100;
    public float invincibleTimer;
    public bool godMode;
    public int lastEnemyIndex = -1;
    public Material bodyMaterial;
    public Material eyeMaterial;
    public Material pupilMaterial;
    public int materialHurtAmount = Shader.PropertyToID("_ColorOverlayAmount");
    public int materialHurtColor = Shader.PropertyToID("_ColorOverlay");
    /// <summary>True while the hurt flash shows on the body material.</summary>
    public bool materialEffect;
    public float materialEffectTimer;
    public float overrideEyeMaterialLerp;
    public Light eyeLight;

    private void Start() { Awake(); }
    private void Awake() { if (!playerAvatar) playerAvatar = GetComponentInParent<PlayerAvatar>(); }

    private void Update()
    {
        if (invincibleTimer > 0f) invincibleTimer -= Time.deltaTime;
        if (materialEffectTimer > 0f) materialEffectTimer = Mathf.Max(0f, materialEffectTimer - Time.deltaTime);
        materialEffect = materialEffectTimer > 0f;
        if (bodyMaterial) bodyMaterial.SetFloat(materialHurtAmount, materialEffectTimer);
    }

    /// <summary>Takes damage; at 0 health the player dies. A saving grace keeps a healthy player
    /// alive at 1 health when a single hit would have killed.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Hurt(int damage, bool savingGrace, int enemyIndex = -1)
    {
        if (damage <= 0 || godMode || invincibleTimer > 0f) return;
        if (playerAvatar && playerAvatar.isDisabled) return;
        lastEnemyIndex = enemyIndex;
        int left = health - damage;
        if (left <= 0 && savingGrace && health > 5) left = 1;
        health = Mathf.Max(0, left);
        materialEffectTimer = 1f;
        materialEffect = true;
        if (health <= 0 && playerAvatar) playerAvatar.PlayerDeath(enemyIndex);
    }

    /// <summary>Hurts this (possibly remote) player, as another client would ask it to.</summary>
    public void HurtOther(int damage, Vector3 hurtPosition, bool savingGrace, int enemyIndex = -1, bool spawnParticles = false)
    {
        Hurt(damage, savingGrace, enemyIndex);
    }

    public void Heal(int healAmount, bool effect = true)
    {
        if (healAmount <= 0 || (playerAvatar && playerAvatar.isDisabled)) return;
        health = Mathf.Min(maxHealth, health + healAmount);
    }

    public void InvincibleSet(float time) { invincibleTimer = Mathf.Max(invincibleTimer, time); }
}

/// <summary>The head a dead player leaves behind (carried to the truck to revive).</summary>
public class PlayerDeathHead : MonoBehaviour
{
    public PlayerAvatar playerAvatar;
    public PhysGrabObject physGrabObject;
    public bool triggered;
    public bool inExtractionPoint;

    private void Start() { Awake(); }
    private void Awake() { if (!physGrabObject) physGrabObject = GetComponent<PhysGrabObject>(); }

    public void Revive() { if (playerAvatar) playerAvatar.Revive(false); }
}

public class PlayerEyes : MonoBehaviour
{
    public Transform eyeLeft;
    public Transform eyeRight;
}

public class PlayerAvatarVisuals : MonoBehaviour
{
    public PlayerAvatar playerAvatar;
    public GameObject meshParent;
    public Transform attachPointTopHeadMiddle;
    public Transform headUpTransform;
    public Transform legTwistTransform;
    public Transform headLookAtTransform;
    public PlayerEyes playerEyes;
    public Animator animator;
}

public class PlayerVisionTarget : MonoBehaviour
{
    public Transform VisionTransform;
    private void Start() { Awake(); }
    private void Awake() { if (!VisionTransform) VisionTransform = transform; }
}

public class FlashlightController : MonoBehaviour
{
    public PlayerAvatar PlayerAvatar;
    public Light spotlight;
    public MeshRenderer mesh;
    public MeshRenderer meshShadows;
    public Behaviour halo;
    public bool LightActive = true;
    public bool hideFlashlight;
    private bool hidden;

    private void Start() { if (!PlayerAvatar) PlayerAvatar = GetComponentInParent<PlayerAvatar>(); }

    private void Update()
    {
        // Cachee, la lampe n'est pas allumee ; montree de nouveau, elle se rallume si son joueur vit.
        if (hideFlashlight) LightActive = false;
        else if (hidden) LightActive = !(PlayerAvatar && PlayerAvatar.isDisabled);
        hidden = hideFlashlight;
        bool on = LightActive && !hideFlashlight;
        if (spotlight) spotlight.enabled = on;
        if (mesh) mesh.enabled = !hideFlashlight;
        if (halo) halo.enabled = on;
    }
}

public class PlayerTumble : MonoBehaviour
{
    public PlayerAvatar playerAvatar;
    public Rigidbody rb;
    public PhysGrabObject physGrabObject;
    public bool isTumbling;
    public float tumbleOverrideTimer;
    public float overrideEnemyHurtTimer;
    public Vector3 tumbleForce;

    private void Start() { Awake(); }
    private void Awake()
    {
        if (!rb) rb = GetComponent<Rigidbody>();
        if (!physGrabObject) physGrabObject = GetComponent<PhysGrabObject>();
    }

    private void Update()
    {
        float dt = Time.deltaTime;
        if (overrideEnemyHurtTimer > 0f) overrideEnemyHurtTimer -= dt;
        if (tumbleOverrideTimer > 0f)
        {
            tumbleOverrideTimer -= dt;
            if (tumbleOverrideTimer <= 0f) isTumbling = false;
        }
    }

    public void TumbleRequest(bool _isTumbling, bool _playerInput)
    {
        isTumbling = _isTumbling;
        if (!_isTumbling) tumbleOverrideTimer = 0f;
    }

    public void TumbleOverrideTime(float time) { tumbleOverrideTimer = Mathf.Max(tumbleOverrideTimer, time); }

    public void TumbleForce(Vector3 force)
    {
        tumbleForce = force;
        if (rb) rb.AddForce(force, ForceMode.Impulse);
    }

    public void OverrideEnemyHurt(float time) { overrideEnemyHurtTimer = Mathf.Max(overrideEnemyHurtTimer, time); }
}

/// <summary>A player's grab beam: holds one PhysGrabObject.</summary>
public class PhysGrabber : MonoBehaviour
{
    public PlayerAvatar playerAvatar;
    public bool grabbed;
    public PhysGrabObject grabbedPhysGrabObject;
    public float grabDisableTimer;
    public float overrideDisableSpecialGrabPowersTimer;

    private void Update()
    {
        if (grabDisableTimer > 0f) grabDisableTimer -= Time.deltaTime;
        if (overrideDisableSpecialGrabPowersTimer > 0f) overrideDisableSpecialGrabPowersTimer -= Time.deltaTime;
    }

    public void GrabStart(PhysGrabObject obj)
    {
        if (!obj || grabDisableTimer > 0f) return;
        if (grabbed) ReleaseObject(-1, 0f);
        grabbed = true;
        grabbedPhysGrabObject = obj;
        obj.GrabStarted(this);
    }

    /// <summary>Lets go of the held object and keeps from grabbing again for the given time.</summary>
    public void ReleaseObject(int photonViewID = -1, float disableTimer = 0.1f)
    {
        if (grabbedPhysGrabObject) grabbedPhysGrabObject.GrabEnded(this);
        grabbed = false;
        grabbedPhysGrabObject = null;
        grabDisableTimer = disableTimer;
    }

    public void OverrideDisableSpecialGrabPowers(float time) { overrideDisableSpecialGrabPowersTimer = Mathf.Max(overrideDisableSpecialGrabPowersTimer, time); }
}

public class PlayerVoiceChat : MonoBehaviour
{
    public PlayerAvatar playerAvatar;
    public AudioSource audioSource;
    public float overrideHearSelfTimer, overrideHearSelfVolume;
    public float overridePositionTimer;
    public Vector3 overridePosition;
    public float overrideMuteTimer;
    public float voiceTargetsAllTimer;
    public float overridePitchTimer, pitchMultiplier = 1f;
    public float overrideVoiceDistortionTimer;

    private void Update()
    {
        float dt = Time.deltaTime;
        if (overrideHearSelfTimer > 0f) overrideHearSelfTimer -= dt;
        if (overridePositionTimer > 0f) overridePositionTimer -= dt;
        if (overrideMuteTimer > 0f) overrideMuteTimer -= dt;
        if (voiceTargetsAllTimer > 0f) voiceTargetsAllTimer -= dt;
        if (overrideVoiceDistortionTimer > 0f) overrideVoiceDistortionTimer -= dt;
        if (overridePitchTimer > 0f) { overridePitchTimer -= dt; if (overridePitchTimer <= 0f) pitchMultiplier = 1f; }
        if (audioSource)
        {
            audioSource.mute = overrideMuteTimer > 0f;
            audioSource.pitch = pitchMultiplier;
            if (overridePositionTimer > 0f) audioSource.transform.position = overridePosition;
        }
    }

    public void OverrideHearSelf(float volume, float time) { overrideHearSelfVolume = volume; overrideHearSelfTimer = time; }
    public void OverridePosition(Vector3 position, float time) { overridePosition = position; overridePositionTimer = time; }
    public void OverrideMute(float time) { overrideMuteTimer = Mathf.Max(overrideMuteTimer, time); }
    public void VoiceTargetsAll(float time) { voiceTargetsAllTimer = Mathf.Max(voiceTargetsAllTimer, time); }
    public void OverridePitch(float pitchMultiplier, float timeIn, float timeOut, float overrideTimer = 0.1f, float pitchNoiseMultiplier = 0f, float pitchNoiseSpeed = 0f)
    {
        this.pitchMultiplier = pitchMultiplier;
        overridePitchTimer = Mathf.Max(overrideTimer, 0.01f);
    }
    public void OverrideVoiceDistortion(float time) { overrideVoiceDistortionTimer = Mathf.Max(overrideVoiceDistortionTimer, time); }
}

/// <summary>The local player's movement state (the game's first-person controller).</summary>
public class PlayerController : MonoBehaviour
{
    public static PlayerController instance;

    public PlayerAvatar playerAvatarScript;
    public Rigidbody rb;
    public float EnergyStart = 40f;
    public float EnergyCurrent = 40f;
    public bool Crouching;
    public bool Crawling;
    public bool sprinting;
    public bool toggleCrouch;
    public float MoveSpeed = 2f;
    public float SprintSpeed = 5f;
    public float CrouchSpeed = 1f;
    public float inputDisableTimer;
    public float overrideSpeedTimer;
    public float overrideSpeedMultiplier = 1f;

    private void Start() { Awake(); }
    private void Awake()
    {
        instance = this;
        if (!rb) rb = GetComponent<Rigidbody>();
        if (!playerAvatarScript) playerAvatarScript = GetComponent<PlayerAvatar>();
    }

    private void Update()
    {
        float dt = Time.deltaTime;
        if (inputDisableTimer > 0f) inputDisableTimer -= dt;
        if (overrideSpeedTimer > 0f) { overrideSpeedTimer -= dt; if (overrideSpeedTimer <= 0f) overrideSpeedMultiplier = 1f; }
        if (inputDisableTimer > 0f || (playerAvatarScript && playerAvatarScript.isDisabled)) { sprinting = false; return; }
        // Renverse, le corps suit la physique du renversement : la marche ne le mene pas.
        if (playerAvatarScript && playerAvatarScript.tumble && playerAvatarScript.tumble.isTumbling) { sprinting = false; return; }
        Crouching = SemiFunc.InputHold(InputKey.Crouch) || (toggleCrouch && InputManager.instance && InputManager.instance.InputToggleGet(InputKey.Crouch));
        Vector3 input = new Vector3(SemiFunc.InputMovementX(), 0f, SemiFunc.InputMovementY());
        sprinting = !Crouching && input.sqrMagnitude > 0.01f && EnergyCurrent > 0f && SemiFunc.InputHold(InputKey.Sprint);
        if (sprinting) EnergyCurrent = Mathf.Max(0f, EnergyCurrent - dt);
        else EnergyCurrent = Mathf.Min(EnergyStart, EnergyCurrent + dt * 0.5f);
        float speed = (sprinting ? SprintSpeed : Crouching ? CrouchSpeed : MoveSpeed) * overrideSpeedMultiplier;
        Vector3 step = transform.rotation * Vector3.ClampMagnitude(input, 1f) * speed * dt;
        // Le corps physique porte la marche (sa vitesse se lit) ; sans lui, le transform avance.
        if (rb && !rb.isKinematic) rb.linearVelocity = new Vector3(step.x / dt, rb.linearVelocity.y, step.z / dt);
        else { transform.position += step; if (rb) rb.position = transform.position; }
    }

    public void InputDisable(float time) { inputDisableTimer = Mathf.Max(inputDisableTimer, time); }

    public void OverrideSpeed(float speedMulti, float time = 0.1f, float lerp = 0f)
    {
        overrideSpeedMultiplier = speedMulti;
        overrideSpeedTimer = Mathf.Max(overrideSpeedTimer, time);
    }
}

/// <summary>The player's collision rig; follows crouching each frame.</summary>
public class PlayerCollision : MonoBehaviour
{
    public static PlayerCollision instance;
    public Transform standCollision;
    public Transform crouchCollision;
    public bool crouching;

    private void Awake() { instance = this; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        bool want = PlayerController.instance && (PlayerController.instance.Crouching || PlayerController.instance.Crawling);
        if (want != crouching) SetCrouchCollision();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetCrouchCollision()
    {
        crouching = PlayerController.instance && (PlayerController.instance.Crouching || PlayerController.instance.Crawling);
        if (standCollision) standCollision.gameObject.SetActive(!crouching);
        if (crouchCollision) crouchCollision.gameObject.SetActive(crouching);
    }
}

/// <summary>The standing collider, used to tell whether the player can stand up.</summary>
public class PlayerCollisionStand : MonoBehaviour
{
    public static PlayerCollisionStand instance;
    public CapsuleCollider Collider;
    public bool blocked;

    private void Start() { Awake(); }
    private void Awake()
    {
        instance = this;
        if (!Collider) Collider = GetComponent<CapsuleCollider>();
    }

    /// <summary>True when something solid stands where the standing capsule would be.</summary>
    public bool CheckBlocked()
    {
        if (!Collider) return blocked = false;
        Vector3 bottom = transform.position + Vector3.up * Collider.radius;
        Vector3 top = transform.position + Vector3.up * (Collider.height - Collider.radius);
        blocked = Physics.CheckCapsule(bottom, top, Collider.radius * 0.9f, LayerMask.GetMask("Default"), QueryTriggerInteraction.Ignore);
        return blocked;
    }
}

/// <summary>Moves the camera down while crouching.</summary>
public class CameraCrouchPosition : MonoBehaviour
{
    public float standHeight = 0f;
    public float crouchHeight = -0.6f;
    public float crawlHeight = -1.1f;
    public float speed = 8f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        PlayerController pc = PlayerController.instance;
        float target = pc && pc.Crawling ? crawlHeight : pc && pc.Crouching ? crouchHeight : standHeight;
        Vector3 p = transform.localPosition;
        p.y = Mathf.Lerp(p.y, target, Mathf.Clamp01(speed * Time.deltaTime));
        transform.localPosition = p;
    }
}

public class Cosmetic : MonoBehaviour
{
    public SemiFunc.CosmeticType type;
    public List<Transform> meshParents = new List<Transform>();
}

public class PlayerCosmetics : MonoBehaviour
{
    [System.Serializable]
    public class CosmeticParent
    {
        public SemiFunc.CosmeticType cosmeticType;
        public Transform parent;
        public List<Transform> baseMeshes = new List<Transform>();
    }

    public PlayerAvatar playerAvatar;
    public CosmeticParent[] cosmeticParents = new CosmeticParent[0];
}
