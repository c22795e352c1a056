// The game's part, played with the stand-ins: the run's managers, a small level with rooms, level
// points, doors, an extraction point and valuables, the local player, and the Robe's EnemySetup.
// BepInEx's part: its folders in a working directory, and the plugin loaded on a GameObject.
using System.Collections.Generic;
using System.IO;
using Photon.Pun;
using UnityEngine;
using UnityEngine.AI;

public static class StandInGame
{
    public static Level MainMenu, LobbyMenu, Lobby, Shop, Arena, RunLevel;

    /// <summary>Lays out BepInEx's folders under dir, starts the game's managers and loads the plugin.</summary>
    public static void Boot(string dir)
    {
        Directory.CreateDirectory(Path.Combine(dir, "BepInEx", "config"));
        // CreateDirectory also makes any missing parent folders and does nothing when a folder
        // already exists, so the config call above lays out both BepInEx and its config folder,
        // and calling Boot again on the same dir does not fail.
        Directory.CreateDirectory(Path.Combine(dir, "creature_shots"));
        // The folders are made under dir first, and only then does dir become the working
        // directory, so relative paths opened after this point resolve inside dir.
        Directory.SetCurrentDirectory(dir);
        // This root is set before the plugin component is added at the end of Boot, so it is
        // already in place when the plugin is created.
        BepInEx.Paths.SetBepInExRootPath(Path.Combine(dir, "BepInEx"));

        var game = new GameObject("GameManagers");
        // DontDestroyOnLoad keeps this object and every manager added to it alive across scene
        // loads, so the managers outlive each level that BuildLevel creates.
        Object.DontDestroyOnLoad(game);
        game.AddComponent<GameDirector>();
        // CameraShake and CameraImpact are two separate CameraShake components on the same object,
        // not one shared component.
        GameDirector.instance.CameraShake = game.AddComponent<CameraShake>();
        GameDirector.instance.CameraImpact = game.AddComponent<CameraShake>();
        RunManager run = game.AddComponent<RunManager>();
        MainMenu = new Level { name = "Level - Main Menu" };
        LobbyMenu = new Level { name = "Level - Lobby Menu" };
        Lobby = new Level { name = "Level - Lobby" };
        Shop = new Level { name = "Level - Shop" };
        Arena = new Level { name = "Level - Arena" };
        RunLevel = new Level { name = "Level - Manor" };
        run.levelMainMenu = MainMenu; run.levelLobbyMenu = LobbyMenu; run.levelLobby = Lobby;
        // RunLevel goes into the run's list of levels, while the menus, the lobby, the shop and
        // the arena each get their own field.
        run.levelShop = Shop; run.levelArena = Arena; run.levels.Add(RunLevel);
        game.AddComponent<InputManager>();
        game.AddComponent<EnvironmentDirector>();
        // Les menus du jeu : donnees reseau, mode de partie, pages, chat.
        game.AddComponent<DataDirector>();
        game.AddComponent<GameManager>();
        game.AddComponent<MenuManager>();
        game.AddComponent<ChatManager>();
        var loading = new GameObject("Loading UI");
        Object.DontDestroyOnLoad(loading);
        loading.AddComponent<LoadingUI>();
        // The Robe setup is added to the difficulty-1 list of enemies.
        game.AddComponent<EnemyDirector>().enemiesDifficulty1.Add(RobeSetup());
        // Orb registers its prefab in Photon's pool under "Valuables/" plus its name before it is
        // handed to the AssetManager.
        game.AddComponent<AssetManager>().enemyValuableSmall = Orb();
        ValuableDirector valuables = game.AddComponent<ValuableDirector>();
        // Each ValuablePrefab call sets both the original and the current dollar value, so the
        // vase starts at 500 and the clock at 600.
        valuables.smallValuables.Add(ValuablePrefab("Valuable Vase", 500));
        valuables.mediumValuables.Add(ValuablePrefab("Valuable Clock", 600));
        // The MainCamera tag is what lets Camera.main find this camera, and LocalPlayer depends on
        // that later when it moves the camera to the player's head.
        var cam = new GameObject("Main Camera") { tag = "MainCamera" };
        Object.DontDestroyOnLoad(cam);
        cam.AddComponent<Camera>();
        cam.AddComponent<AudioListener>();
        cam.AddComponent<CameraPosition>();

        // The builder is set before the plugin is added, so BuildLevel is already in place by the
        // time the plugin starts.
        RunManager.LevelBuilder = BuildLevel;
        // The plugin is added last, after every manager, level, prefab and the camera have been
        // set up.
        new GameObject("BepInEx_Manager").AddComponent<NorteRix.Plugin>();
    }

    /// <summary>Goes to the given level as the game does (the run's managers then build and generate it).</summary>
    public static void Go(Level level)
    {
        RunManager run = RunManager.instance;
        // The current level is set before ChangeLevel is called, and only the lobby branch below
        // replaces it.
        run.levelCurrent = level;
        // Each level maps to its own ChangeLevel call. The two menus and the shop pass their
        // matching type. The lobby is reached by marking Shop as current and calling with no type.
        // The arena passes true as the second flag. Any level that matches none of the fields is
        // sent as a run level.
        if (level == MainMenu) run.ChangeLevel(false, false, RunManager.ChangeLevelType.MainMenu);
        else if (level == LobbyMenu) run.ChangeLevel(false, false, RunManager.ChangeLevelType.LobbyMenu);
        else if (level == Lobby) { run.levelCurrent = Shop; run.ChangeLevel(false, false); }
        else if (level == Shop) run.ChangeLevel(false, false, RunManager.ChangeLevelType.Shop);
        else if (level == Arena) run.ChangeLevel(false, true);
        else run.ChangeLevel(false, false, RunManager.ChangeLevelType.RunLevel);
    }

    /// <summary>
    /// This is the shared inactive root for every prefab. It is created on the first call to Prefab
    /// and then reused.
    /// </summary>
    static Transform prefabs;

    // A prefab as the game ships it: active, but out of the scene (held under an inactive root).
    static GameObject Prefab(string name)
    {
        // Unity's bool test is also false for a destroyed object, so a missing root is built again
        // here.
        if (!prefabs)
        {
            prefabs = new GameObject("Prefabs").transform;
            // Children keep activeSelf true, but they are inactive in the hierarchy, so their
            // components do not wake while they are held under this root.
            prefabs.gameObject.SetActive(false);
            Object.DontDestroyOnLoad(prefabs.gameObject);
        }
        var go = new GameObject(name);
        go.transform.SetParent(prefabs, false);
        return go;
    }

    // Calque des corps d'ennemis (le mod ne le nomme pas ; seul compte qu'il ne soit pas Default).
    const int EnemyLayer = 23;

    // The Robe as the game ships it: an EnemyParent holding the enemy and its parts.
    static EnemySetup RobeSetup()
    {
        GameObject robe = Prefab("Enemy - Robe");
        robe.AddComponent<EnemyParent>().enemyName = "Robe";
        var body = new GameObject("Enemy");
        body.transform.SetParent(robe.transform, false);
        body.AddComponent<NavMeshAgent>();
        body.AddComponent<PhotonView>();
        Enemy enemy = body.AddComponent<Enemy>();
        body.AddComponent<EnemyNavMeshAgent>();
        // Le corps physique, a cote du controleur qu'il suit (comme sur la Robe du jeu).
        var physical = new GameObject("Rigidbody");
        physical.transform.SetParent(robe.transform, false);
        physical.layer = EnemyLayer;   // hors du calque Default : les lignes de vue la traversent
        physical.AddComponent<Rigidbody>();
        // A height of 2.2 with its centre at 1.1 makes the capsule span 0 to 2.2 above the
        // Rigidbody object's origin.
        CapsuleCollider capsule = physical.AddComponent<CapsuleCollider>();
        capsule.height = 2.2f;
        capsule.center = Vector3.up * 1.1f;
        physical.AddComponent<EnemyRigidbody>().followTarget = body.transform;
        body.AddComponent<EnemyVision>();
        body.AddComponent<EnemyHealth>();
        body.AddComponent<EnemyJump>();
        body.AddComponent<EnemyRobe>();
        var anim = new GameObject("Robe Anim");
        anim.transform.SetParent(body.transform, false);
        anim.AddComponent<Animator>();
        // This uses GetComponent because the EnemyRobe was added to body a few lines up and was
        // not kept in a variable.
        body.GetComponent<EnemyRobe>().robeAnim = anim.AddComponent<EnemyRobeAnim>();
        var mesh = new GameObject("Robe Mesh");
        mesh.transform.SetParent(anim.transform, false);
        mesh.transform.localPosition = Vector3.up * 1.1f;
        // Primitive cubes are 1 unit on a side and centred on their origin. Scaled to 2.2 high and
        // raised by 1.1, the mesh spans 0 to 2.2, which matches the capsule.
        mesh.transform.localScale = new Vector3(0.8f, 2.2f, 0.8f);
        // A cube primitive is created only so that its built-in mesh can be taken as the shared
        // mesh.
        mesh.AddComponent<MeshFilter>().sharedMesh = GameObject.CreatePrimitive(PrimitiveType.Cube).GetComponent<MeshFilter>().sharedMesh;
        // Le materiau de la Robe, nomme comme dans le jeu, avec sa texture de couleur (vierge ici).
        var robeMat = new Material(Shader.Find("Game/Enemy")) { name = "Enemy - Robe" };
        robeMat.SetTexture("_AlbedoTexture", new Texture2D(4, 4) { name = "Robe Albedo" });
        mesh.AddComponent<MeshRenderer>().sharedMaterial = robeMat;
        // Le centre du corps et les yeux, comme sur la Robe du jeu (haute de 2,2 m).
        var center = new GameObject("Center");
        center.transform.SetParent(body.transform, false);
        // The centre sits at 1.1, half of the 2.2 body height.
        center.transform.localPosition = Vector3.up * 1.1f;
        enemy.CenterTransform = center.transform;
        var eyes = new GameObject("Vision");
        eyes.transform.SetParent(anim.transform, false);
        eyes.transform.localPosition = Vector3.up * 1.9f;
        anim.GetComponent<EnemyRobeAnim>().visionTransform = eyes.transform;
        // The animator and the vision component are given the same eyes transform, placed 1.9 up
        // under the anim object.
        body.GetComponent<EnemyVision>().VisionTransform = eyes.transform;
        var setup = new EnemySetup { name = "Enemy - Robe" };
        // The PrefabName is the same string as the prefab object's name.
        setup.spawnObjects.Add(new PrefabRef { PrefabName = "Enemy - Robe", Prefab = robe });
        return setup;
    }

    static GameObject Orb()
    {
        GameObject orb = Prefab("Enemy Valuable (Small)");
        // The orb is the smallest valuable: its box collider is 0.15 on a side and it is worth 100
        // dollars.
        Valuable(orb, 0.15f, 100);
        ((DefaultPool)PhotonNetwork.PrefabPool).ResourceCache["Valuables/" + orb.name] = orb;
        return orb;
    }

    static PrefabRef ValuablePrefab(string name, int dollars)
    {
        GameObject prefab = Prefab(name);
        Valuable(prefab, 0.3f, dollars);
        ((DefaultPool)PhotonNetwork.PrefabPool).ResourceCache["Valuables/" + name] = prefab;
        // The ResourcePath is the same key that was just written into the pool's cache, so a
        // lookup by path finds this prefab.
        return new PrefabRef { PrefabName = name, Prefab = prefab, ResourcePath = "Valuables/" + name };
    }

    /// <summary>
    /// This is shared by the prefabs and by the loose valuables that BuildLevel places in the
    /// rooms. It gives each one physics, a Photon view, grabbing and a dollar value.
    /// </summary>
    static void Valuable(GameObject go, float size, int dollars)
    {
        go.layer = LayerMask.NameToLayer("PhysGrabObject");
        go.AddComponent<Rigidbody>();
        go.AddComponent<BoxCollider>().size = Vector3.one * size;
        go.AddComponent<MeshFilter>().sharedMesh = GameObject.CreatePrimitive(PrimitiveType.Cube).GetComponent<MeshFilter>().sharedMesh;
        go.AddComponent<MeshRenderer>();
        go.AddComponent<PhotonView>();
        go.AddComponent<PhysGrabObject>().isValuable = true;
        go.AddComponent<PhysGrabObjectImpactDetector>();
        var vo = go.AddComponent<ValuableObject>();
        vo.dollarValueOriginal = vo.dollarValueCurrent = dollars;
    }

    static GameObject Box(string name, Vector3 at, Vector3 size, Transform parent = null)
    {
        GameObject go = GameObject.CreatePrimitive(PrimitiveType.Cube);
        go.name = name;
        // The parent is set first with worldPositionStays false, and then the world position is
        // assigned, so at is always a world point. The size is applied as local scale. A null
        // parent leaves the box at the scene root.
        go.transform.SetParent(parent, false);
        go.transform.position = at;
        go.transform.localScale = size;
        return go;
    }

    /// <summary>The level: a floor, a truck room, a start room, two rooms and the extraction room
    /// in a row along x, with level points, doors between them, valuables and the local player.</summary>
    public static void BuildLevel(Level level)
    {
        // Menu principal et menu du salon : une page du menu, ni niveau ni joueur.
        if (level == MainMenu || level == LobbyMenu)
        {
            bool main = level == MainMenu;
            new GameObject("Level Generator").AddComponent<LevelGenerator>();
            var go = new GameObject(main ? "Menu Page Main" : "Menu Page Lobby");
            MenuPage page = go.AddComponent<MenuPage>();
            page.menuPageIndex = main ? MenuPageIndex.Main : MenuPageIndex.Lobby;
            if (main) go.AddComponent<MenuPageMain>(); else go.AddComponent<MenuPageLobby>();
            // The page is opened and the method returns, so the menus get no floor, rooms or
            // player.
            MenuManager.instance.PageOpen(page);
            return;
        }
        new GameObject("Level Generator").AddComponent<LevelGenerator>();
        // Centred at x 20 and 60 wide, the floor spans x -10 to 50 and z -7 to 7, with its top
        // face at y 0. That covers all five rooms, which run from x -5 to 45.
        Box("Floor", new Vector3(20f, -0.5f, 0f), new Vector3(60f, 1f, 14f));
        // The order of this array sets the flags below: index 0 is the truck, index 1 is the start
        // room and the last entry is the extraction room.
        string[] rooms = { "Truck", "Start Room", "Hall", "Library", "Extraction Room" };
        var points = new List<LevelPoint>();
        for (int i = 0; i < rooms.Length; i++)
        {
            float x = i * 10f;
            var room = new GameObject(rooms[i]);
            room.transform.position = new Vector3(x, 2f, 0f);
            room.AddComponent<BoxCollider>().isTrigger = true;
            // The trigger is centred at y 2 and 4 high, so it spans the floor up to y 4. Along z
            // it reaches ±6, which is exactly the inner faces of the walls at ±6.5.
            room.GetComponent<BoxCollider>().size = new Vector3(10f, 4f, 12f);
            RoomVolume rv = room.AddComponent<RoomVolume>();
            rv.Truck = i == 0;
            rv.Extraction = i == rooms.Length - 1;
            room.AddComponent<Module>().StartRoom = i == 1;
            Box("Wall", new Vector3(x, 2f, 6.5f), new Vector3(10f, 4f, 1f), room.transform);
            Box("Wall", new Vector3(x, 2f, -6.5f), new Vector3(10f, 4f, 1f), room.transform);
            // Rooms 0 and 1 step k by 2 and get two points (k = -1 and 1). Later rooms step by 1
            // and get three (k = -1, 0 and 1). That gives 13 points in all.
            for (int k = -1; k <= 1; k += i >= 2 ? 1 : 2)
            {
                var p = new GameObject("Level Point").AddComponent<LevelPoint>();
                // k = 0 : un point de plus dans les pieces de jeu, pres du mur nord.
                p.transform.position = new Vector3(x + 2.5f * k, 0f, k == 0 ? 3.5f : 2.5f * k);
                p.Truck = rv.Truck; p.inStartRoom = i == 1; p.Room = rv; p.ModuleConnect = k > 0;
                // Each point is linked both ways to the one made just before it, so all 13 points
                // form a single chain across the rooms in creation order.
                if (points.Count > 0) { p.ConnectedPoints.Add(points[^1]); points[^1].ConnectedPoints.Add(p); }
                points.Add(p);
            }
            // The room's ceiling lamp.
            var lamp = new GameObject("Ceiling Lamp");
            lamp.transform.SetParent(room.transform, false);
            lamp.transform.position = new Vector3(x, 3.8f, 0f);
            lamp.AddComponent<PropLight>().lightComponent = lamp.AddComponent<Light>();
            if (i == 0)
            {
                // The truck and the screen on its front wall.
                var truck = new GameObject("Truck Run");
                truck.transform.position = new Vector3(x, 0f, 0f);
                var screen = new GameObject("Truck Screen");
                screen.transform.SetParent(truck.transform, false);
                // The screen sits 4 units back along -x, just inside the truck room's edge at x
                // -5.
                screen.transform.localPosition = new Vector3(-4f, 1.6f, 0f);
                // The RectTransform is created with the object, which makes the cast to
                // RectTransform below valid.
                var text = new GameObject("Screen Text", typeof(RectTransform));
                text.transform.SetParent(screen.transform, false);
                ((RectTransform)text.transform).sizeDelta = new Vector2(400f, 220f);
                screen.AddComponent<TruckScreenText>().textMesh = text.AddComponent<TMPro.TextMeshProUGUI>();
            }
            // Each door is placed on the boundary between room i-1 and room i, at x 5, 15, 25 and
            // 35.
            if (i > 0) Door(new Vector3(x - 5f, 1f, 0f));
            if (i >= 2) for (int v = 0; v < 3; v++)
                {
                    var item = new GameObject(v == 0 ? "Valuable Vase" : v == 1 ? "Valuable Clock" : "Enemy Valuable (Small)");
                    item.transform.position = new Vector3(x - 2f + 2f * v, 0.1f, -3f);
                    // In rooms 2 to 4 the vase is worth 400, the clock 500 and the orb 100, laid
                    // out at x-2, x and x+2 along z -3.
                    Valuable(item, 0.3f, v == 2 ? 100 : 400 + 100 * v);
                    item.GetComponent<PhotonView>().ViewID = PhotonNetwork.AllocateViewID(true);
                    // Only the clock is marked as a Medium volume. The other items keep the
                    // default type.
                    if (v == 1) item.GetComponent<ValuableObject>().volumeType = ValuableVolume.Type.Medium;
                }
            // The spots where the game's valuables (and the orbs) can be placed.
            if (i >= 1) for (int v = 0; v < 2; v++)
                {
                    var spot = new GameObject("Valuable Volume");
                    spot.transform.SetParent(room.transform, false);
                    spot.transform.position = new Vector3(x - 3f + 6f * v, 0.1f, 3f);
                    // Rooms 1 to 4 each get a Small spot at x-3 and a Medium spot at x+3, along z
                    // 3.
                    spot.AddComponent<ValuableVolume>().VolumeType = v == 0 ? ValuableVolume.Type.Small : ValuableVolume.Type.Medium;
                }
        }
        var ext = new GameObject("Extraction Point");
        // The extraction point sits at x 40, the centre of the last room.
        ext.transform.position = new Vector3(40f, 0f, 0f);
        ExtractionPoint ep = ext.AddComponent<ExtractionPoint>();
        ep.haulGoal = 2000;
        ep.haulGoalScreen = new GameObject("Haul Goal Screen").AddComponent<TMPro.TextMeshPro>();
        ep.haulGoalScreen.transform.SetParent(ext.transform, false);
        // This finds the room by its name from the rooms array, so renaming that entry would leave
        // roomVolume null.
        ep.roomVolume = GameObject.Find("Extraction Room");
        // The player starts at x 10, the centre of the start room.
        LocalPlayer(new Vector3(10f, 0f, 0f));
    }

    static void Door(Vector3 at)
    {
        // Centred at y 1 and 2 high, the door spans the floor up to y 2, and it is 1.2 wide across
        // z.
        GameObject door = Box("Door", at, new Vector3(0.1f, 2f, 1.2f));
        door.layer = LayerMask.NameToLayer("PhysGrabObjectHinge");
        door.AddComponent<Rigidbody>().isKinematic = true;
        door.AddComponent<PhotonView>().ViewID = PhotonNetwork.AllocateViewID(true);   // vue de scene : a la salle
        door.AddComponent<PhysGrabObject>();
        door.AddComponent<PhysGrabObjectImpactDetector>();
        door.AddComponent<HingeJoint>();
        // Each door is kinematic, hinged and set as closed from the start.
        door.AddComponent<PhysGrabHinge>().closed = true;
    }

    static void LocalPlayer(Vector3 at)
    {
        var go = new GameObject("Player");
        go.transform.position = at;
        go.AddComponent<Rigidbody>().useGravity = false;
        go.AddComponent<CapsuleCollider>().height = 1.8f;
        go.AddComponent<PhotonView>().ViewID = PhotonNetwork.AllocateViewID(false);   // au joueur local
        PlayerHealth health = go.AddComponent<PlayerHealth>();
        // Les yeux de l'avatar (materiaux que le jeu donne a PlayerHealth) et sa voix.
        health.eyeMaterial = new Material(Shader.Find("Standard")) { name = "Player Eye" };
        health.pupilMaterial = new Material(Shader.Find("Standard")) { name = "Player Pupil" };
        var voice = new GameObject("Voice");
        voice.transform.SetParent(go.transform, false);
        voice.AddComponent<PlayerVoiceChat>().audioSource = voice.AddComponent<AudioSource>();
        go.AddComponent<PlayerController>();
        go.AddComponent<PlayerTumble>();
        go.AddComponent<PhysGrabber>();
        var visuals = new GameObject("Visuals");
        visuals.transform.SetParent(go.transform, false);
        visuals.AddComponent<PlayerAvatarVisuals>().meshParent = visuals;
        // The body box is centred 0.9 up and 1.8 tall, so it spans the player's feet up to 1.8.
        // Its collider is turned off, which leaves the capsule as the player's only collider.
        Box("Body", at + Vector3.up * 0.9f, new Vector3(0.5f, 1.8f, 0.5f), visuals.transform).GetComponent<Collider>().enabled = false;
        var head = new GameObject("Vision");
        head.transform.SetParent(go.transform, false);
        // The vision point is 1.6 up, and the flashlight is parented to it.
        head.transform.localPosition = Vector3.up * 1.6f;
        head.AddComponent<PlayerVisionTarget>();
        var lamp = new GameObject("Flashlight");
        lamp.transform.SetParent(head.transform, false);
        FlashlightController fc = lamp.AddComponent<FlashlightController>();
        fc.spotlight = lamp.AddComponent<Light>();
        PlayerAvatar avatar = go.AddComponent<PlayerAvatar>();
        avatar.isLocal = true;
        avatar.playerName = "Joueur";
        // The static instance is set directly to this avatar.
        PlayerAvatar.instance = avatar;
        // Camera.main is the tagged camera that Boot created, so Boot must have run first. The
        // camera is placed at the head's world position, facing along +z.
        Camera.main.transform.SetPositionAndRotation(head.transform.position, Quaternion.identity);
    }
}
