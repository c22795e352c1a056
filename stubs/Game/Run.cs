// Stand-in for the game's run flow (Assembly-CSharp): GameDirector, RunManager, Level,
// LevelGenerator, EnemyDirector, EnemySetup, PrefabRef. Plain data plus the small behaviours
// the mod relies on; no real level generation: a host lays the level out through RunManager.LevelBuilder.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class GameDirector : MonoBehaviour
{
    public enum gameState { Load, Start, Main, Outro, End, EndWait }

    public static GameDirector instance;
    public gameState currentState = gameState.Main;
    public List<PlayerAvatar> PlayerList = new List<PlayerAvatar>();
    public CameraShake CameraShake;
    public CameraShake CameraImpact;

    private void Awake() { instance = this; }
}

/// <summary>A level of the run (the game keeps them as assets); only its name matters here.</summary>
public class Level : UnityEngine.Object
{
    public string NarrativeName = "";
    public int ModuleAmount = 6;
}

public class RunManager : MonoBehaviour
{
    public enum ChangeLevelType { Normal, RunLevel, Tutorial, LobbyMenu, MainMenu, Shop, Recording, FirstLevel }

    public static RunManager instance;

    /// <summary>Stand-in only: the host lays out the level given here (rooms, points, players...)
    /// after the previous scene is unloaded and before LevelGenerator.Generate().</summary>
    public static Action<Level> LevelBuilder;

    public Level levelCurrent;
    public Level levelPrevious;
    public int levelsCompleted;
    public List<Level> levels = new List<Level>();
    public Level levelMainMenu;
    public Level levelLobbyMenu;
    public Level levelLobby;
    public Level levelShop;
    public Level levelArena;
    public Level levelTutorial;
    public bool lobbyJoin;
    public bool skipLoadingUI;
    public bool allPlayersDeadCheckDisabled;
    public bool restarting;

    private void Awake()
    {
        instance = this;
        DontDestroyOnLoad(gameObject);
    }

    public bool IsRunLevel(Level level) => level != null && level != levelMainMenu && level != levelLobbyMenu
        && level != levelLobby && level != levelShop && level != levelArena && level != levelTutorial;

    public void ResetProgress() { levelsCompleted = 0; }

    /// <summary>Picks the next level as the game does (run level -> shop -> truck -> run level,
    /// arena when failed), unloads the scene, lets the host build it and generates it.</summary>
    public void ChangeLevel(bool _completedLevel, bool _levelFailed, ChangeLevelType _changeLevelType = ChangeLevelType.Normal)
    {
        Level next;
        switch (_changeLevelType)
        {
            case ChangeLevelType.RunLevel:
            case ChangeLevelType.FirstLevel: next = PickRunLevel(); break;
            case ChangeLevelType.MainMenu: next = levelMainMenu; break;
            case ChangeLevelType.LobbyMenu: next = levelLobbyMenu; break;
            case ChangeLevelType.Shop: next = levelShop; break;
            case ChangeLevelType.Tutorial: next = levelTutorial; break;
            default:
                if (_levelFailed) next = levelArena ?? levelLobby;
                else if (levelCurrent == levelMainMenu && levelCurrent != null) next = levelLobbyMenu;
                else if (IsRunLevel(levelCurrent)) next = levelShop ?? levelLobby;
                else if (levelCurrent == levelShop && levelShop != null) next = levelLobby;
                else next = PickRunLevel();
                break;
        }
        if (_changeLevelType == ChangeLevelType.FirstLevel) levelsCompleted = 0;
        if (_completedLevel && IsRunLevel(levelCurrent)) levelsCompleted++;
        if (next == null) next = levelCurrent;

        if (LoadingUI.instance && !skipLoadingUI) LoadingUI.instance.StartLoading();
        EngineLoop.UnloadScene();
        levelPrevious = levelCurrent;
        levelCurrent = next;
        LevelBuilder?.Invoke(next);
        if (LevelGenerator.Instance) LevelGenerator.Instance.Generate();
    }

    private Level PickRunLevel()
    {
        if (levels.Count == 0) return levelCurrent;
        return levels[UnityEngine.Random.Range(0, levels.Count)];
    }
}

public class LevelGenerator : MonoBehaviour
{
    public static LevelGenerator Instance;
    public bool Generated;
    public List<LevelPoint> LevelPathPoints = new List<LevelPoint>();
    /// <summary>Rooms the tile generation asks for (grows with levelsCompleted, as in the game).</summary>
    public int ModuleAmount;
    public int ModulesPerLevel = 1;
    public int ModulesMax = 10;

    private void Awake() { Instance = this; }

    /// <summary>Runs the tile generation, then spawns the enemies EnemyDirector picks at level
    /// points away from the truck, and marks the level generated.</summary>
    public void Generate()
    {
        Generated = false;
        IEnumerator tiles = TileGeneration();
        while (tiles.MoveNext()) { }
        if (LevelPathPoints.Count == 0)
            LevelPathPoints.AddRange(FindObjectsByType<LevelPoint>(FindObjectsSortMode.None));

        EnemyDirector director = EnemyDirector.instance;
        // Les ennemis ne peuplent que les niveaux de la partie (pas les menus, le camion, la boutique, l'arene).
        if (director && SemiFunc.RunIsLevel())
        {
            director.enemiesSpawned.RemoveAll(e => !e);
            List<EnemySetup> setups = director.PickEnemies();
            List<LevelPoint> points = LevelPathPoints.FindAll(p => p && !p.Truck && !p.inStartRoom);
            if (points.Count == 0) points = LevelPathPoints.FindAll(p => p && !p.Truck);
            if (points.Count == 0) points = LevelPathPoints.FindAll(p => p);
            if (setups != null)
            {
                foreach (EnemySetup setup in setups)
                {
                    if (setup == null) continue;
                    foreach (PrefabRef prefabRef in setup.spawnObjects)
                    {
                        if (prefabRef == null || !prefabRef.Prefab) continue;
                        Vector3 at = points.Count > 0 ? points[UnityEngine.Random.Range(0, points.Count)].transform.position : Vector3.zero;
                        GameObject made = Instantiate(prefabRef.Prefab, at, Quaternion.identity);
                        // A prefab kept out of the scene is inactive; its copy comes alive here.
                        if (!made.activeSelf) made.SetActive(true);
                        EnemyParent parent = made.GetComponent<EnemyParent>() ?? made.GetComponentInChildren<EnemyParent>();
                        if (!parent) continue;
                        parent.enemySetup = setup;
                        director.enemiesSpawned.Add(parent);
                        parent.Spawn();
                    }
                }
            }
        }
        Generated = true;
    }

    /// <summary>The game's tile pass (an iterator); here it only sizes the level from the run's
    /// progress: ModuleAmount grows with RunManager.levelsCompleted.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private IEnumerator TileGeneration()
    {
        int completed = RunManager.instance ? RunManager.instance.levelsCompleted : 0;
        ModuleAmount = Math.Min(ModulesMax, 4 + ModulesPerLevel * completed);
        yield return null;
    }
}

public class EnemySetup : UnityEngine.Object
{
    public List<PrefabRef> spawnObjects = new List<PrefabRef>();
    public bool levelsCompletedCondition;
    public int levelsCompletedMin;
    public int levelsCompletedMax = 10;
}

[Serializable]
public class PrefabRef
{
    public string PrefabName = "";
    public string ResourcePath = "";
    public GameObject Prefab;
}

public class EnemyDirector : MonoBehaviour
{
    public static EnemyDirector instance;
    public List<EnemySetup> enemiesDifficulty1 = new List<EnemySetup>();
    public List<EnemySetup> enemiesDifficulty2 = new List<EnemySetup>();
    public List<EnemySetup> enemiesDifficulty3 = new List<EnemySetup>();
    public List<EnemyParent> enemiesSpawned = new List<EnemyParent>();
    public int amountCurve1 = 2, amountCurve2 = 1, amountCurve3 = 1;

    private void Awake() { instance = this; }

    /// <summary>The game's picks for the level: a few different setups from each difficulty list.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public List<EnemySetup> PickEnemies()
    {
        var picks = new List<EnemySetup>();
        PickFrom(enemiesDifficulty3, amountCurve3, picks);
        PickFrom(enemiesDifficulty2, amountCurve2, picks);
        PickFrom(enemiesDifficulty1, amountCurve1, picks);
        return picks;
    }

    // Up to amount different setups from the list, at random.
    private static void PickFrom(List<EnemySetup> list, int amount, List<EnemySetup> picks)
    {
        var left = list.FindAll(s => s != null && !picks.Contains(s));
        for (int i = 0; i < amount && left.Count > 0; i++)
        {
            int k = UnityEngine.Random.Range(0, left.Count);
            picks.Add(left[k]);
            left.RemoveAt(k);
        }
    }

    /// <summary>A noise: every spawned enemy that hears it within radius goes to investigate.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetInvestigate(Vector3 position, float radius, bool pathfindOnly = false)
    {
        foreach (EnemyParent parent in enemiesSpawned)
        {
            if (!parent || !parent.Spawned || !parent.Enemy) continue;
            if (Vector3.Distance(parent.Enemy.transform.position, position) > radius) continue;
            parent.Enemy.Investigate(position, pathfindOnly);
        }
    }
}
