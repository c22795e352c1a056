// Stand-in for the game's SemiFunc helpers and input (Assembly-CSharp): SemiFunc answers from the
// run's real state (Photon room, RunManager levels, LevelGenerator), InputManager reads the
// legacy Unity Input through a key table.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public enum InputKey
{
    Jump, Movement, Crouch, Sprint, Tumble, Interact, Inventory1, Inventory2, Inventory3, Map, Menu, MenuEsc, Back,
    Chat, Confirm, Grab, Rotate, Push, Pull, Camera, Stamina, Emote, PushToTalk, ToggleMute, Expression1
}

public class InputManager : MonoBehaviour
{
    public static InputManager instance;

    /// <summary>Key per action (legacy Input); Movement and Camera are axes.</summary>
    public Dictionary<InputKey, KeyCode> keys = new Dictionary<InputKey, KeyCode>
    {
        { InputKey.Jump, KeyCode.Space }, { InputKey.Crouch, KeyCode.LeftControl }, { InputKey.Sprint, KeyCode.LeftShift },
        { InputKey.Stamina, KeyCode.LeftShift }, { InputKey.Tumble, KeyCode.Q }, { InputKey.Interact, KeyCode.E },
        { InputKey.Inventory1, KeyCode.Alpha1 }, { InputKey.Inventory2, KeyCode.Alpha2 }, { InputKey.Inventory3, KeyCode.Alpha3 },
        { InputKey.Map, KeyCode.Tab }, { InputKey.Menu, KeyCode.Escape }, { InputKey.MenuEsc, KeyCode.Escape },
        { InputKey.Back, KeyCode.Escape }, { InputKey.Chat, KeyCode.T }, { InputKey.Confirm, KeyCode.Return },
        { InputKey.Grab, KeyCode.Mouse0 }, { InputKey.Rotate, KeyCode.Mouse1 }, { InputKey.Push, KeyCode.R },
        { InputKey.Pull, KeyCode.F }, { InputKey.Emote, KeyCode.G }, { InputKey.PushToTalk, KeyCode.V },
        { InputKey.ToggleMute, KeyCode.M }, { InputKey.Expression1, KeyCode.Alpha5 }
    };
    public Dictionary<InputKey, bool> toggles = new Dictionary<InputKey, bool>();
    public float disableMovementTimer;
    public float disableAimingTimer;
    public float disableControlsTimer;
    public List<InputKey> disableControlsExcept = new List<InputKey>();

    private void Awake() { instance = this; }

    private void Update()
    {
        float dt = Time.deltaTime;
        if (disableMovementTimer > 0f) disableMovementTimer -= dt;
        if (disableAimingTimer > 0f) disableAimingTimer -= dt;
        if (disableControlsTimer > 0f) disableControlsTimer -= dt;
    }

    private bool Blocked(InputKey key)
    {
        if (disableControlsTimer > 0f && !disableControlsExcept.Contains(key)) return true;
        if (disableMovementTimer > 0f && (key == InputKey.Movement || key == InputKey.Jump || key == InputKey.Crouch || key == InputKey.Sprint || key == InputKey.Tumble)) return true;
        if (disableAimingTimer > 0f && key == InputKey.Camera) return true;
        return false;
    }

    public bool KeyDown(InputKey key, bool ignoreDisable = false)
        => (ignoreDisable || !Blocked(key)) && keys.TryGetValue(key, out KeyCode k) && Input.GetKeyDown(k);

    public bool KeyHold(InputKey key, bool ignoreDisable = false)
        => (ignoreDisable || !Blocked(key)) && keys.TryGetValue(key, out KeyCode k) && Input.GetKey(k);

    public bool KeyUp(InputKey key, bool ignoreDisable = false)
        => (ignoreDisable || !Blocked(key)) && keys.TryGetValue(key, out KeyCode k) && Input.GetKeyUp(k);

    public bool InputToggleGet(InputKey key) => toggles.TryGetValue(key, out bool on) && on;

    public void InputToggleSet(InputKey key, bool on) { toggles[key] = on; }

    public float GetMovementX()
    {
        if (Blocked(InputKey.Movement)) return 0f;
        return (Input.GetKey(KeyCode.D) ? 1f : 0f) - (Input.GetKey(KeyCode.A) ? 1f : 0f);
    }

    public float GetMovementY()
    {
        if (Blocked(InputKey.Movement)) return 0f;
        return (Input.GetKey(KeyCode.W) ? 1f : 0f) - (Input.GetKey(KeyCode.S) ? 1f : 0f);
    }

    public float GetMouseX() => Blocked(InputKey.Camera) ? 0f : Input.GetAxis("Mouse X");
    public float GetMouseY() => Blocked(InputKey.Camera) ? 0f : Input.GetAxis("Mouse Y");

    public void DisableMovement(float time = 0.1f) { disableMovementTimer = Mathf.Max(disableMovementTimer, time); }
    public void DisableAiming(float time = 0.1f) { disableAimingTimer = Mathf.Max(disableAimingTimer, time); }

    public void DisableControlsExcept(float time, List<InputKey> except)
    {
        disableControlsTimer = Mathf.Max(disableControlsTimer, time);
        disableControlsExcept = except != null ? new List<InputKey>(except) : new List<InputKey>();
    }
}

public static class SemiFunc
{
    public enum CosmeticType { Hat, Glasses, Mask, Face, Neck, Body, Arms, Hands, Legs, Feet }

    public static bool IsMultiplayer() => PhotonNetwork.InRoom && !PhotonNetwork.OfflineMode;
    public static bool IsMasterClient() => IsMultiplayer() && PhotonNetwork.IsMasterClient;
    public static bool IsMasterClientOrSingleplayer() => !IsMultiplayer() || PhotonNetwork.IsMasterClient;
    public static bool IsNotMasterClient() => IsMultiplayer() && !PhotonNetwork.IsMasterClient;

    private static RunManager Run => RunManager.instance;
    private static bool CurrentIs(Level level) => Run && level != null && Run.levelCurrent == level;

    public static bool RunIsLevel() => Run && Run.IsRunLevel(Run.levelCurrent);
    public static bool RunIsLobby() => Run && CurrentIs(Run.levelLobby);
    public static bool RunIsShop() => Run && CurrentIs(Run.levelShop);
    public static bool RunIsLobbyMenu() => Run && CurrentIs(Run.levelLobbyMenu);
    public static bool RunIsArena() => Run && CurrentIs(Run.levelArena);
    public static bool RunIsTutorial() => Run && CurrentIs(Run.levelTutorial);
    public static bool IsMainMenu() => Run && CurrentIs(Run.levelMainMenu);
    public static bool MenuLevel() => IsMainMenu() || RunIsLobbyMenu();

    public static bool LevelGenDone() => LevelGenerator.Instance && LevelGenerator.Instance.Generated;

    /// <summary>Position of the enemy in EnemyDirector.enemiesSpawned, or -1.</summary>
    public static int EnemyGetIndex(Enemy enemy)
    {
        if (!enemy || !EnemyDirector.instance) return -1;
        EnemyParent parent = enemy.EnemyParent ? enemy.EnemyParent : enemy.GetComponentInParent<EnemyParent>();
        return parent ? EnemyDirector.instance.enemiesSpawned.IndexOf(parent) : -1;
    }

    public static Enemy EnemyGetFromIndex(int index)
    {
        if (!EnemyDirector.instance || index < 0 || index >= EnemyDirector.instance.enemiesSpawned.Count) return null;
        EnemyParent parent = EnemyDirector.instance.enemiesSpawned[index];
        return parent ? parent.Enemy : null;
    }

    /// <summary>Damped spring from the spring's last rotation toward the target (deltaTime -1:
    /// Time.deltaTime). The spring accelerates with speed² times the angle and is slowed by
    /// 2·damping·speed times its angular velocity.</summary>
    public static Quaternion SpringQuaternionGet(SpringQuaternion spring, Quaternion target, float deltaTime = -1f)
    {
        float dt = deltaTime < 0f ? Time.deltaTime : deltaTime;
        if (!spring.setup) { spring.lastRotation = target; spring.springVelocity = Vector3.zero; spring.setup = true; return target; }
        Quaternion last = Normalize(spring.lastRotation);
        Vector3 error = AngleAxis(Mul(Normalize(target), Conj(last)));
        Vector3 accel = error * (spring.speed * spring.speed) - spring.springVelocity * (2f * spring.damping * spring.speed);
        spring.springVelocity += accel * dt;
        Quaternion step = FromRotationVector(spring.springVelocity * dt);
        Quaternion result = Normalize(Mul(step, last));
        if (spring.clamp)
        {
            Vector3 rest = AngleAxis(Mul(Normalize(target), Conj(result)));
            float max = spring.maxAngle * Mathf.Deg2Rad;
            if (rest.magnitude > max) result = Normalize(Mul(Conj(FromRotationVector(rest.normalized * max)), Normalize(target)));
        }
        spring.lastRotation = result;
        return result;
    }

    // Quaternion maths on components, so the spring does not depend on the engine's helpers.
    private static Quaternion Mul(Quaternion a, Quaternion b) => new Quaternion(
        a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
        a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
        a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w,
        a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);
    private static Quaternion Conj(Quaternion q) => new Quaternion(-q.x, -q.y, -q.z, q.w);
    private static Quaternion Normalize(Quaternion q)
    {
        float n = Mathf.Sqrt(q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w);
        return n < 1e-6f ? new Quaternion(0f, 0f, 0f, 1f) : new Quaternion(q.x / n, q.y / n, q.z / n, q.w / n);
    }
    /// <summary>Rotation vector (axis times angle in radians) of a unit quaternion, shortest way.</summary>
    private static Vector3 AngleAxis(Quaternion q)
    {
        if (q.w < 0f) q = new Quaternion(-q.x, -q.y, -q.z, -q.w);
        float s = Mathf.Sqrt(q.x * q.x + q.y * q.y + q.z * q.z);
        if (s < 1e-6f) return new Vector3(2f * q.x, 2f * q.y, 2f * q.z);
        float angle = 2f * Mathf.Atan2(s, q.w);
        return new Vector3(q.x / s * angle, q.y / s * angle, q.z / s * angle);
    }
    private static Quaternion FromRotationVector(Vector3 v)
    {
        float angle = v.magnitude;
        if (angle < 1e-6f) return Normalize(new Quaternion(v.x * 0.5f, v.y * 0.5f, v.z * 0.5f, 1f));
        float s = Mathf.Sin(angle * 0.5f) / angle;
        return new Quaternion(v.x * s, v.y * s, v.z * s, Mathf.Cos(angle * 0.5f));
    }

    /// <summary>Velocity change that brings a body at current (moving at velocity) to target in
    /// one physics step, capped at maxSpeed.</summary>
    public static Vector3 PhysFollowPosition(Vector3 currentPosition, Vector3 targetPosition, Vector3 currentVelocity, float maxSpeed)
    {
        float step = Time.fixedDeltaTime > 0f ? Time.fixedDeltaTime : 0.02f;
        Vector3 wanted = Vector3.ClampMagnitude((targetPosition - currentPosition) / step, maxSpeed);
        return wanted - currentVelocity;
    }

    /// <summary>Angular velocity change that turns the body toward the target rotation,
    /// scaled by strength.</summary>
    public static Vector3 PhysFollowRotation(Transform transform, Quaternion targetRotation, Rigidbody rb, float strength)
    {
        float step = Time.fixedDeltaTime > 0f ? Time.fixedDeltaTime : 0.02f;
        Vector3 error = AngleAxis(Mul(Normalize(targetRotation), Conj(Normalize(transform.rotation))));
        Vector3 wanted = error * (strength / step);
        return rb ? wanted - rb.angularVelocity : wanted;
    }

    // Input, as the game reads it (patched by the mod).
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool InputHold(InputKey key) => InputManager.instance && InputManager.instance.KeyHold(key);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool InputDown(InputKey key) => InputManager.instance && InputManager.instance.KeyDown(key);

    public static bool InputUp(InputKey key) => InputManager.instance && InputManager.instance.KeyUp(key);
    public static float InputMouseX() => InputManager.instance ? InputManager.instance.GetMouseX() : 0f;
    public static float InputMouseY() => InputManager.instance ? InputManager.instance.GetMouseY() : 0f;
    public static float InputMovementX() => InputManager.instance ? InputManager.instance.GetMovementX() : 0f;
    public static float InputMovementY() => InputManager.instance ? InputManager.instance.GetMovementY() : 0f;

    // UI hiding: each asks its element to stay hidden for a moment (called every frame).
    public static void UIHideHealth() { if (HealthUI.instance) HealthUI.instance.Hide(); }
    public static void UIHideEnergy() { if (EnergyUI.instance) EnergyUI.instance.Hide(); }
    public static void UIHideOvercharge() { if (OverchargeUI.instance) OverchargeUI.instance.Hide(); }
    public static void UIHideInventory() { if (InventoryUI.instance) InventoryUI.instance.Hide(); }
    public static void UIHideAim() { if (AimUI.instance) AimUI.instance.Hide(); }
    public static void UIHideTumble() { if (TumbleUI.instance) TumbleUI.instance.Hide(); }
    public static void UIHideHaul() { if (HaulUI.instance) HaulUI.instance.Hide(); }
    public static void UIHideGoal() { if (GoalUI.instance) GoalUI.instance.Hide(); }
    public static void UIHideCurrency() { if (CurrencyUI.instance) CurrencyUI.instance.Hide(); }
    public static void UIHideValuableDiscover() { if (ValuableDiscoverUI.instance) ValuableDiscoverUI.instance.Hide(); }

    // Menus and run start.
    public static void MenuActionSingleplayerGame(string saveFileName = null, List<string> saveFilePlayerNames = null)
    {
        // In this stub, saveFileName and saveFilePlayerNames are ignored and the run starts from
        // ResetProgress. The game loads the named save instead.
        if (!RunManager.instance) return;
        if (GameManager.instance) GameManager.instance.SetGameMode(0);
        RunManager.instance.ResetProgress();
        RunManager.instance.ChangeLevel(true, false, RunManager.ChangeLevelType.FirstLevel);
    }

    public static void MainMenuSetMultiplayer() { if (GameManager.instance) GameManager.instance.SetGameMode(1); }

    public static void MenuActionHostGame(string saveFileName = null, List<string> saveFilePlayerNames = null)
    {
        // The save arguments are ignored here too; the stub sets the game mode and goes to the
        // lobby menu.
        if (GameManager.instance) GameManager.instance.SetGameMode(1);
        if (RunManager.instance) RunManager.instance.ChangeLevel(true, false, RunManager.ChangeLevelType.LobbyMenu);
    }

    public static void SaveFileCreate() { if (DataDirector.instance) DataDirector.instance.saveFileCount++; }

    public static void LightManagerSetCullTargetTransform(Transform target) { if (LightManager.instance) LightManager.instance.lightCullTarget = target; }

    public static void PlayerCameraVisibilityRefresh() { if (SpectateCamera.instance) SpectateCamera.instance.visibilityRefreshCount++; }
}
