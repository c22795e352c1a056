// Stand-in for the game's level pieces (Assembly-CSharp): level points, rooms, modules, spawn
// and extraction points, the arena, prop lights, the truck screen and music holders. Plain
// public fields, so a host can lay a level out; RoomVolume answers which room holds a point.
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>A node of the level's path graph.</summary>
public class LevelPoint : MonoBehaviour
{
    public bool Truck;
    public bool inStartRoom;
    public bool ModuleConnect;
    public RoomVolume Room;
    public List<LevelPoint> ConnectedPoints = new List<LevelPoint>();
}

/// <summary>A room: its BoxColliders (on it or its children) give its extent.</summary>
public class RoomVolume : MonoBehaviour
{
    public static readonly List<RoomVolume> All = new List<RoomVolume>();
    public bool Truck;
    public bool Extraction;
    public Module Module;
    public MapModule MapModule;

    private void Awake()
    {
        if (!All.Contains(this)) All.Add(this);
        if (!Module) Module = GetComponentInParent<Module>();
    }

    private void OnDestroy() { All.Remove(this); }

    public bool Contains(Vector3 position)
    {
        foreach (BoxCollider box in GetComponentsInChildren<BoxCollider>(true))
            if (box && box.bounds.Contains(position)) return true;
        return false;
    }
}

/// <summary>Tells which rooms hold an object (truck, extraction point).</summary>
public class RoomVolumeCheck : MonoBehaviour
{
    public List<RoomVolume> CurrentRooms = new List<RoomVolume>();
    public bool inTruck;
    public bool inExtractionPoint;

    private void Update() { Check(); }

    public void Check()
    {
        CurrentRooms.Clear();
        inTruck = false;
        inExtractionPoint = false;
        Vector3 p = transform.position;
        foreach (RoomVolume room in RoomVolume.All)
        {
            if (!room || !room.Contains(p)) continue;
            CurrentRooms.Add(room);
            inTruck |= room.Truck;
            inExtractionPoint |= room.Extraction;
        }
    }
}

/// <summary>A level tile (a piece of the map holding rooms).</summary>
public class Module : MonoBehaviour
{
    public bool StartRoom;
    public bool ConnectingTop, ConnectingBottom, ConnectingRight, ConnectingLeft;
    public int GridX, GridY;
}

/// <summary>The map's drawing of a module.</summary>
public class MapModule : MonoBehaviour
{
    public Module module;
}

public class SpawnPoint : MonoBehaviour
{
    public bool debug;
}

/// <summary>Where the haul is delivered; shows the goal on its screen.</summary>
public class ExtractionPoint : MonoBehaviour
{
    public enum State { Idle, Active, Success, Warning, Cancel, Extracting, Complete }

    public State currentState = State.Idle;
    public TextMeshPro haulGoalScreen;
    public Transform platform;
    public Transform ramp;
    public GameObject roomVolume;
    public PhysGrabObject buttonGrabObject;
    public int haulGoal;
    public int haulCurrent;

    /// <summary>Sums the current value of the valuables standing in the extraction room.</summary>
    public int HaulCurrentGet()
    {
        RoomVolume room = roomVolume ? roomVolume.GetComponent<RoomVolume>() : null;
        int sum = 0;
        foreach (ValuableObject v in FindObjectsByType<ValuableObject>(FindObjectsSortMode.None))
            if (v && room && room.Contains(v.transform.position)) sum += Mathf.RoundToInt(v.dollarValueCurrent);
        haulCurrent = sum;
        return sum;
    }
}

public class Arena : MonoBehaviour
{
    public Transform floorDoorTransform;
}

public class PropLight : MonoBehaviour
{
    public Light lightComponent;
    public Behaviour halo;
    public float originalIntensity;

    private void Awake()
    {
        if (!lightComponent) lightComponent = GetComponent<Light>();
        if (lightComponent) originalIntensity = lightComponent.intensity;
    }
}

public class PropLightEmission : MonoBehaviour
{
    public Material material;
    public Color originalEmission;

    private void Awake()
    {
        if (!material)
        {
            Renderer r = GetComponent<Renderer>();
            if (r) material = r.material;
        }
        if (material && material.HasProperty("_EmissionColor")) originalEmission = material.GetColor("_EmissionColor");
    }
}

/// <summary>The truck's text screen (missions and chat).</summary>
public class TruckScreenText : MonoBehaviour
{
    public static TruckScreenText instance;
    public TextMeshProUGUI textMesh;
    public RawImage background;
    public TextMeshProUGUI chatMessage;
    public Transform chatMessageLoadingBar;
    public Transform chatMessageResultBar;
    public Behaviour chatMessageResultBarLight;

    private void Awake() { instance = this; }
}

public class LevelMusic : MonoBehaviour
{
    public AudioSource audioSource;
}

public class ConstantMusic : MonoBehaviour
{
    public AudioSource audioSource;
}

public class MusicEnemyNear : MonoBehaviour
{
    public static MusicEnemyNear instance;
    public AudioSource audioSource;
    private void Awake() { instance = this; }
}
