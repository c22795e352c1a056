// Stand-in for the game's camera and scene managers (Assembly-CSharp): camera shake, position,
// aim, zoom, spectate camera, environment (fog/ambient overrides), post-processing overrides,
// lights, audio, gameplay/network settings, assets and valuables. Plain state with timed
// overrides; nothing is rendered.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Audio;

/// <summary>Camera shake: the strongest request decays over its time.</summary>
public class CameraShake : MonoBehaviour
{
    public float Strength;
    public float StrengthTimer;
    public float ShakeCount;

    private void Update()
    {
        if (StrengthTimer > 0f) StrengthTimer -= Time.deltaTime;
        else Strength = Mathf.MoveTowards(Strength, 0f, 10f * Time.deltaTime);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Shake(float strength, float time)
    {
        ShakeCount++;
        if (strength < Strength) return;
        Strength = strength;
        StrengthTimer = time;
    }

    /// <summary>Full strength within distanceMin of the camera, none beyond distanceMax.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShakeDistance(float strength, float distanceMin, float distanceMax, Vector3 position, float time)
    {
        float d = Vector3.Distance(transform.position, position);
        float scale = 1f - Mathf.Clamp01((d - distanceMin) / Mathf.Max(0.01f, distanceMax - distanceMin));
        if (scale > 0f) Shake(strength * scale, time);
    }
}

public class CameraPosition : MonoBehaviour
{
    public static CameraPosition instance;
    public Transform playerTransform;
    public Vector3 playerOffset = new Vector3(0f, 1.5f, 0f);
    public float overridePositionTimer;
    public Vector3 overridePosition;

    private void Awake() { instance = this; }

    private void Update()
    {
        if (overridePositionTimer > 0f)
        {
            overridePositionTimer -= Time.deltaTime;
            transform.position = overridePosition;
        }
        else if (playerTransform) transform.position = playerTransform.position + playerOffset;
    }

    public void OverridePosition(Vector3 position, float time)
    {
        overridePosition = position;
        overridePositionTimer = time;
    }
}

public class CameraAim : MonoBehaviour
{
    public static CameraAim Instance;
    public float aimSpeedMouse = 1f;
    public bool overrideAimStop;
    public bool overridePlayerAimDisable;
    public Quaternion playerAim = Quaternion.identity;
    public Vector3 aimTargetSoftPosition;
    public float aimTargetSoftTimer;
    public float aimTargetSoftStrength;
    public int aimTargetSoftPriority;

    private void Awake() { Instance = this; }

    private void Update()
    {
        if (aimTargetSoftTimer > 0f)
        {
            aimTargetSoftTimer -= Time.deltaTime;
            Vector3 to = aimTargetSoftPosition - transform.position;
            if (to.sqrMagnitude > 0.0001f)
                playerAim = Quaternion.Slerp(playerAim, Quaternion.LookRotation(to.normalized), Mathf.Clamp01(aimTargetSoftStrength * Time.deltaTime));
            if (aimTargetSoftTimer <= 0f) aimTargetSoftPriority = 0;
        }
        else if (!overrideAimStop && !overridePlayerAimDisable && InputManager.instance)
        {
            Vector3 e = playerAim.eulerAngles;
            e.y += InputManager.instance.GetMouseX() * aimSpeedMouse;
            e.x -= InputManager.instance.GetMouseY() * aimSpeedMouse;
            playerAim = Quaternion.Euler(e.x, e.y, 0f);
        }
        if (!overridePlayerAimDisable) transform.rotation = playerAim;
        overrideAimStop = false;
    }

    public void SetPlayerAim(Quaternion rotation, bool setRotation)
    {
        playerAim = rotation;
        if (setRotation) transform.rotation = rotation;
    }

    public void AimTargetSoftSet(Vector3 position, float time, float strength, float strengthNoAim, GameObject obj, int priority)
    {
        if (aimTargetSoftTimer > 0f && priority < aimTargetSoftPriority) return;
        aimTargetSoftPosition = position;
        aimTargetSoftTimer = time;
        aimTargetSoftStrength = strength;
        aimTargetSoftPriority = priority;
    }

    public float AimSpeedGet() => aimSpeedMouse;

    public void OverridePlayerAimDisable(bool disable) { overridePlayerAimDisable = disable; }
}

public class CameraZoom : MonoBehaviour
{
    public static CameraZoom Instance;
    public float playerZoomDefault = 70f;
    private void Awake() { Instance = this; }
}

public class CameraOverlay : MonoBehaviour
{
    public static CameraOverlay instance;
    public Camera overlayCamera;
    private void Awake() { instance = this; if (!overlayCamera) overlayCamera = GetComponent<Camera>(); }
}

/// <summary>The camera of a dead player.</summary>
public class SpectateCamera : MonoBehaviour
{
    public enum State { Normal, Head }

    public static SpectateCamera instance;
    public State currentState = State.Normal;
    public Camera MainCamera;
    public Camera TopCamera;
    public float previousFarClipPlane;
    public PlayerAvatar player;
    public RoomVolume currentRoom;
    public int visibilityRefreshCount;

    private void Awake()
    {
        instance = this;
        if (!MainCamera) MainCamera = Camera.main;
        if (MainCamera) previousFarClipPlane = MainCamera.farClipPlane;
    }

    /// <summary>Finds the room the watched point is in.</summary>
    public void RoomVolumeLogic()
    {
        Vector3 p = player ? player.transform.position : transform.position;
        currentRoom = null;
        foreach (RoomVolume room in RoomVolume.All)
            if (room && room.Contains(p)) { currentRoom = room; break; }
    }
}

public class AudioScare : MonoBehaviour
{
    public static AudioScare instance;
    public AudioSource audioSource;
    public AudioClip[] impactSounds = new AudioClip[0];
    public int impactsPlayed;

    private void Awake() { instance = this; if (!audioSource) audioSource = GetComponent<AudioSource>(); }

    public void PlayImpact()
    {
        impactsPlayed++;
        if (audioSource && impactSounds.Length > 0) audioSource.PlayOneShot(impactSounds[Random.Range(0, impactSounds.Length)]);
    }
}

/// <summary>Fog and ambient light of the level, with timed overrides.</summary>
public class EnvironmentDirector : MonoBehaviour
{
    public static EnvironmentDirector Instance;
    public Color fogColorDefault;
    public float fogStartDefault;
    public float fogEndDefault;
    public Color ambientColorDefault;
    private float fogColorTimer, fogDistanceTimer, ambientTimer;

    private void Awake()
    {
        Instance = this;
        fogColorDefault = RenderSettings.fogColor;
        fogStartDefault = RenderSettings.fogStartDistance;
        fogEndDefault = RenderSettings.fogEndDistance;
        ambientColorDefault = RenderSettings.ambientLight;
    }

    private void Update()
    {
        float dt = Time.deltaTime;
        if (fogColorTimer > 0f) { fogColorTimer -= dt; if (fogColorTimer <= 0f) RenderSettings.fogColor = fogColorDefault; }
        if (fogDistanceTimer > 0f)
        {
            fogDistanceTimer -= dt;
            if (fogDistanceTimer <= 0f) { RenderSettings.fogStartDistance = fogStartDefault; RenderSettings.fogEndDistance = fogEndDefault; }
        }
        if (ambientTimer > 0f) { ambientTimer -= dt; if (ambientTimer <= 0f) RenderSettings.ambientLight = ambientColorDefault; }
    }

    public void OverrideFogColor(Color color, float time) { RenderSettings.fogColor = color; fogColorTimer = time; }

    public void OverrideFogDistance(Vector2 startEnd, float time)
    {
        RenderSettings.fogStartDistance = startEnd.x;
        RenderSettings.fogEndDistance = startEnd.y;
        fogDistanceTimer = time;
    }

    public void OverrideAmbientColor(Color color, float time) { RenderSettings.ambientLight = color; ambientTimer = time; }
}

/// <summary>Post-processing values with timed overrides (highest priority wins).</summary>
public class PostProcessing : MonoBehaviour
{
    public class Override { public float value; public float timer; public int priority; public Color color; public float smoothness; }

    public static PostProcessing Instance;
    public Override saturation = new Override(), contrast = new Override(), vignette = new Override(),
        lensDistortion = new Override(), grainIntensity = new Override(), resolution = new Override();

    private void Awake() { Instance = this; }

    private void Update()
    {
        float dt = Time.deltaTime;
        foreach (Override o in new[] { saturation, contrast, vignette, lensDistortion, grainIntensity, resolution })
            if (o.timer > 0f) { o.timer -= dt; if (o.timer <= 0f) { o.value = 0f; o.priority = 0; } }
    }

    private static bool Set(Override o, float value, float time, int priority)
    {
        if (o.timer > 0f && priority < o.priority) return false;
        o.value = value;
        o.timer = time;
        o.priority = priority;
        return true;
    }

    public void SaturationOverride(float amount, float speedIn, float speedOut, float time, GameObject obj, int priority = 0) { Set(saturation, amount, time, priority); }
    public void ContrastOverride(float amount, float speedIn, float speedOut, float time, GameObject obj, int priority = 0) { Set(contrast, amount, time, priority); }
    public void VignetteOverride(Color color, float intensity, float smoothness, float speedIn, float speedOut, float time, GameObject obj, int priority = 0)
    {
        if (Set(vignette, intensity, time, priority)) { vignette.color = color; vignette.smoothness = smoothness; }
    }
    public void LensDistortionOverride(float amount, float speedIn, float speedOut, float time, GameObject obj, int priority = 0) { Set(lensDistortion, amount, time, priority); }
    public void GrainIntensityOverride(float amount, float speedIn, float speedOut, float time, GameObject obj, int priority = 0) { Set(grainIntensity, amount, time, priority); }
    public void ResolutionOverride(float amount, float time) { Set(resolution, amount, time, 0); }
}

public class LightManager : MonoBehaviour
{
    public static LightManager instance;
    public Sound lampFlickerSound = new Sound();
    public Transform lightCullTarget;
    private void Awake() { instance = this; }
}

/// <summary>Moves the audio listener onto a target (the player's camera by default).</summary>
public class AudioListenerFollow : MonoBehaviour
{
    public Transform TargetPositionTransform;
    private void Update() { if (TargetPositionTransform) transform.position = TargetPositionTransform.position; }
}

public class AudioManager : MonoBehaviour
{
    public static AudioManager instance;
    public AudioMixerGroup MusicMasterGroup;
    public AudioMixerGroup SoundMasterGroup;
    public AudioListenerFollow AudioListener;
    private void Awake() { instance = this; }
}

public class GameplayManager : MonoBehaviour
{
    public static GameplayManager instance;
    public bool aimInvertVertical;
    private void Awake() { instance = this; }
}

public class GameManager : MonoBehaviour
{
    public enum LobbyTypes { Private, Public, Friends }

    public static GameManager instance;
    /// <summary>0 = singleplayer, 1 = multiplayer.</summary>
    public int gameMode;
    public LobbyTypes lobbyType = LobbyTypes.Private;
    public int maxPlayers = 6;
    public bool connectRandom;
    public bool localTest;

    private void Awake() { instance = this; DontDestroyOnLoad(gameObject); }

    public void SetGameMode(int mode) { gameMode = mode; }
    public void SetConnectRandom(bool value) { connectRandom = value; }
    public void SetLobbyType(LobbyTypes type) { lobbyType = type; }
}

public class DataDirector : MonoBehaviour
{
    public static DataDirector instance;
    public string networkRegion = "";
    public string networkPassword = "";
    public string networkServerName = "";
    public string networkJoinServerName = "";
    public int saveFileCount;
    private void Awake() { instance = this; DontDestroyOnLoad(gameObject); }
}

/// <summary>Prefabs the game spawns itself (the enemy orbs).</summary>
public class AssetManager : MonoBehaviour
{
    public static AssetManager instance;
    public GameObject enemyValuableSmall;
    public GameObject enemyValuableMedium;
    public GameObject enemyValuableBig;
    private void Awake() { instance = this; }
}

/// <summary>The valuables the level can hold, by size.</summary>
public class ValuableDirector : MonoBehaviour
{
    public static ValuableDirector instance;
    public List<PrefabRef> tinyValuables = new List<PrefabRef>();
    public List<PrefabRef> smallValuables = new List<PrefabRef>();
    public List<PrefabRef> mediumValuables = new List<PrefabRef>();
    public List<PrefabRef> bigValuables = new List<PrefabRef>();
    public List<PrefabRef> wideValuables = new List<PrefabRef>();
    public List<PrefabRef> tallValuables = new List<PrefabRef>();
    public List<PrefabRef> veryTallValuables = new List<PrefabRef>();
    private void Awake() { instance = this; }
}
