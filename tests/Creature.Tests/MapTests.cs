// Jobs 32-44: the map (size and balance, loot, lectern, generators, teleporters, sanctuary, pyre,
// keepers, exorcists' truck, crucifixes, doors, desertion, dark rooms).
using System.Linq;
using NorteRix;
using UnityEngine;
using Xunit;

/// <summary>
/// Checks the features a round adds to the generated map: its size and balance, orb and loot
/// respawns, hidden carts, generators, teleporter pods, sanctuary veils, the pyre and its keepers,
/// the chapel truck, crucifixes, door repair, the lamp, the lectern, extra extractors, desertion,
/// dark rooms, wall eyes and new doll orbs. Most tests share one round through InRound, whose level
/// id is cached in the static round field. A test that spoils that round sets round to null so the
/// next InRound builds a fresh one. Waits go through Seconds, which runs CeilToInt(s / dt) engine
/// frames; Seconds(2f) runs 20 frames of 0.1 s.
/// </summary>
[Fresh]
public class Map
{
    // Runs frames with a longer time step, for waits counted in seconds.
    static void Seconds(float s, float dt = 0.1f) => EngineLoop.Run(Mathf.CeilToInt(s / dt), dt);

    /// <summary>The round in play on the run level, or a new one, once its map features are up.</summary>
    static CreatureManager InRound()
    {
        CreatureManager m = CreatureManager.I;
        // The cached round is reused only while the manager exists, is active, is still on the
        // recorded level and has its Monster; any of these failing starts a new round.
        if (m && m.Active && CreatureManager.CurrentLevelId() == round && m.Monster) return m;
        m = Game.Round(10);
        // Four seconds of frames let the round's map features get placed before a test looks for
        // them or for their log lines.
        Seconds(4f);
        // The level id is recorded only after the wait, so the cache always points at a round
        // whose features are already up.
        round = CreatureManager.CurrentLevelId();
        return m;
    }
    static string round;

    /// <summary>Plays the action as the explorer (solo role switched while the round runs, no tutorial film).</summary>
    static void AsExplorer(CreatureManager m, System.Action act)
    {
        // Automatic tutorials are turned off before the role switch, so becoming the explorer does
        // not start the tutorial film in the middle of the test.
        bool tuto = Cfg.TutoAuto.Value;
        Cfg.TutoAuto.Value = false;
        m.ToggleSoloRole();
        // The finally block toggles the role back and restores the tutorial setting even when an
        // assertion inside act fails, so the shared round goes on with the creature role.
        try { TutoPlayer.Stop(); act(); }
        finally { m.ToggleSoloRole(); Cfg.TutoAuto.Value = tuto; }
    }

    /// <summary>Plays the action in a new round of a Photon room with Bob (who has the mod); creature: "Hote" or "Bob".</summary>
    static void WithBob(string creature, System.Action<Photon.Realtime.Player> act)
    {
        try
        {
            // Game.RoundWithBob opens a new round, so the cached round no longer holds for later
            // tests.
            Photon.Realtime.Player bob = Game.RoundWithBob(creature);
            Assert.True(CreatureManager.I.Active);
            act(bob);
        }
        finally { Photon.Pun.PhotonOffline.LeaveRoom(); round = null; }
    }

    [Fact]
    public void MapIsEnlargedAndTheRoundScaledToItsSize()
    {
        CreatureManager m = Game.Round();
        // Le niveau est genere comme s'il y avait SallesEnPlus niveaux de plus.
        Assert.Equal(Mathf.Min(10, 4 + RunManager.instance.levelsCompleted + Mathf.RoundToInt(Cfg.SallesEnPlus.V)),
            LevelGenerator.Instance.ModuleAmount);
        Assert.True(Game.Logged("carte agrandie"));
        // Quatre pieces hors camion, facteur = surface / reference, borne.
        Assert.Equal(4, MapBalance.Rooms);
        // The expected factor is the map area over the reference area, clamped between FacteurMin
        // and FacteurMax, compared to three decimal places.
        float f = Mathf.Clamp(MapBalance.Area / Cfg.SurfaceReference.V, Cfg.FacteurMin.V, Cfg.FacteurMax.V);
        Assert.Equal(f, MapBalance.Factor, 3);
        // A factor below 1 means the four rooms cover less than the reference area, which matches
        // the "carte PETITE" log line checked next.
        Assert.True(MapBalance.Factor < 1f);
        Assert.True(Game.Logged("carte PETITE : 4 pieces"));
        Assert.True(m.Host.GoalPoints >= 1);
    }

    [Fact]
    public void OrbsAreSpreadFarFromTheExtractorAndRefilled()
    {
        CreatureManager m = Game.Round(10);
        Assert.True(Game.Logged($"{m.Host.OrbCount} orbes dispersees sur la carte"));
        Vector3 ext = Object.FindFirstObjectByType<ExtractionPoint>().transform.position;
        // Spread orbs are told apart from other valuables by their name, which starts with "Enemy
        // Valuable" and ends with "(Clone)".
        var orbs = Object.FindObjectsByType<ValuableObject>(FindObjectsSortMode.None)
            .Where(v => v.name.StartsWith("Enemy Valuable") && v.name.EndsWith("(Clone)")).ToArray();
        Assert.Equal(m.Host.OrbCount, orbs.Length);
        // Every orb must lie at least 12 units from the extraction point.
        Assert.All(orbs, o => Assert.True(Vector3.Distance(o.transform.position, ext) >= 12f));
        Assert.All(orbs, o => Assert.True(o.gameObject.activeInHierarchy));
    }

    [Fact]
    public void ADestroyedValuableReappearsElsewhere()
    {
        CreatureManager m = InRound();
        float delay = Cfg.DelaiReapparition.V;
        // The respawn delay is cut to one second so the wait below stays short; the finally block
        // puts the configured value back.
        Cfg.DelaiReapparition.V = 1f;
        try
        {
            ValuableObject vase = Object.FindObjectsByType<ValuableObject>(FindObjectsSortMode.None).First(v => v.name == "Valuable Vase");
            vase.GetComponent<PhysGrabObjectImpactDetector>().DestroyObject();
            // One engine step lets the destruction take effect, after which the destroyed vase
            // compares false through Unity's object bool.
            EngineLoop.Step();
            Assert.False(vase);
            // Two seconds is twice the shortened respawn delay.
            Seconds(2f);
            Assert.True(Game.Logged("'Valuable Vase' reapparu."));
            // The respawned vase is a new object, found by its "(Clone)" name.
            ValuableObject back = Object.FindObjectsByType<ValuableObject>(FindObjectsSortMode.None).First(v => v.name == "Valuable Vase(Clone)");
            // Pose sur un emplacement du meme format (il tombe ensuite : on compare au sol).
            Assert.Contains(Object.FindObjectsByType<ValuableVolume>(FindObjectsSortMode.None), v => v.VolumeType == ValuableVolume.Type.Small
                && Mathf.Abs(v.transform.position.x - back.transform.position.x) < 0.01f && Mathf.Abs(v.transform.position.z - back.transform.position.z) < 0.01f);
        }
        finally { Cfg.DelaiReapparition.V = delay; }
    }

    [Fact]
    public void CartsAreHiddenDuringTheRound()
    {
        InRound();
        // A cube stands in for a cart: it carries a Rigidbody, PhysGrabObject and PhysGrabCart,
        // and its name matches the log line awaited below.
        var cart = GameObject.CreatePrimitive(PrimitiveType.Cube);
        cart.name = "Item Cart Medium";
        Rigidbody rb = cart.AddComponent<Rigidbody>();
        cart.AddComponent<PhysGrabObject>();
        cart.AddComponent<PhysGrabCart>();
        // A second and a half of frames gives the round time to find and hide the new cart.
        Seconds(1.5f);
        Assert.False(cart.GetComponent<Renderer>().enabled);
        Assert.False(cart.GetComponent<Collider>().enabled);
        Assert.True(rb.isKinematic);
        Assert.True(Game.Logged("chariot cache (Item Cart Medium)"));
        // The cart is destroyed so it does not linger in the round shared with later tests.
        Object.Destroy(cart);
    }

    [Fact]
    public void GeneratorsArePlacedBrokenAndRepaired()
    {
        CreatureManager m = InRound();
        Assert.NotEmpty(Generators.Pos);
        Assert.True(Game.Logged($"{Generators.Pos.Count} generateur(s) places"));
        Assert.True(Game.Logged("modele de generateur pret"));
        // Le modele (GenArt) : maillages et textures non vides.
        Assert.NotEmpty(GenArt.Body.V);
        Assert.NotEmpty(GenArt.Body.T[0]);
        // FindObjectsInactive.Include is needed because the generator texture is an asset with no
        // active object in the scene.
        Texture2D albedo = Object.FindObjectsByType<Texture2D>(FindObjectsInactive.Include, FindObjectsSortMode.None)
            .First(t => t.name == "CreatureGenerateurCouleur");
        Assert.Equal(1024, albedo.width);
        // Breaking the generator nearest the creature must cause a blackout.
        Generators.DebugBreakNearest(m.Monster.transform.position);
        Assert.True(Generators.Blackout);
        // Un explorateur devant le generateur casse le repare.
        AsExplorer(m, () =>
        {
            Generators.DebugTeleport();
            // With GenReparation at 10 s, this runs 20 frames of 0.25 s, half the repair time, and
            // progress must already be past 0.2.
            Seconds(Cfg.GenReparation.V * 0.5f, 0.25f);
            Assert.True(Generators.Progress > 0.2f);
            // Together with the first wait this covers 1.1 repair times plus a second, so the
            // repair is complete and the blackout must be over.
            Seconds(Cfg.GenReparation.V * 0.6f + 1f, 0.25f);
            Assert.False(Generators.Blackout);
        });
    }

    [Fact]
    public void TwoTeleporterPodsStandOnTheMap()
    {
        InRound();
        Assert.True(Telepods.Ready);
        // The two pods must stand more than 10 units apart.
        Assert.True(Vector3.Distance(Telepods.Pods[0].Pos, Telepods.Pods[1].Pos) > 10f);
        Assert.True(Game.Logged("modele du teleporteur pret"));
        // Client (Bob est l'hote) : l'hote repose la machine du camion, la lointaine reste ; le client suit.
        WithBob("Hote", bob =>
        {
            // Making Bob master client turns this side into a client that takes the teleporter
            // state from the host.
            Photon.Pun.PhotonNetwork.SetMasterClient(bob);
            foreach (float x in new[] { 1f, 4f })
                Photon.Pun.PhotonOffline.ReceiveEvent(Net.EvBalls, new object[] { Telepods.KState, CreatureManager.CurrentLevelId(), new[] { x, 0f, 0f, x * 10f, 30f, 0f, 0f, 0f }, 0f, 0 }, bob.ActorNumber);
            // Received events are queued until DispatchEvents delivers them.
            Photon.Pun.PhotonOffline.DispatchEvents();
            Assert.Equal((4f, 40f), (Telepods.Pods[0].Pos.x, Telepods.Pods[0].Yaw));
        });
    }

    [Fact]
    public void SanctuaryVeilsCloseTheExtractorRoomEntrances()
    {
        InRound();
        // At least one veil must be placed at the extractor room's entrances.
        Assert.True(Sanctuary.VeilCount > 0);
        Assert.True(Game.Logged($"{Sanctuary.VeilCount} voile(s) bleu(s)"));
    }

    [Fact]
    public void ThePyreReplacesTheExtractorWithItsFontAndScreen()
    {
        InRound();
        Assert.True(Game.Logged("[Bucher] a la place de l'extracteur"));
        Assert.True(Pyre.HasFont);
        Assert.True(Pyre.DebugSite(out Vector3 c, out _, out _));
        // The pyre must stand within a unit of (40, 0, 0), where the test level's extraction point
        // stands.
        Assert.True(Vector3.Distance(c, new Vector3(40f, 0f, 0f)) < 1f);
        Assert.StartsWith("pouce leve", ExtractorFace.DebugApprove());
        Assert.True(ExtractorFace.DebugView(out Vector3 pos, out Vector3 look));
        // The screen's view point and look point must be less than three units apart.
        Assert.True(Vector3.Distance(pos, look) < 3f);
    }

    [Fact]
    public void KeepersGuardThePyreAndTheDoor()
    {
        InRound();
        // Two seconds of frames give the keepers time to take their posts before their log lines
        // are checked.
        Seconds(2f);
        Assert.True(Game.Logged("[Gardien] frere Gaspard veille sur le bucher"));
        Assert.True(Game.Logged("[Porte] frere Bastien tient la porte"));
        Assert.NotNull(PyreKeeper.EyeSource);
    }

    [Fact]
    public void CrucifixesArePlacedAndClearedWithTheRound()
    {
        // This test starts its own two rounds rather than calling InRound, because it needs a
        // round that follows one with crucifixes.
        Game.Round(10);
        // Seven seconds of frames let the crucifixes be placed.
        Seconds(7f);
        Assert.NotEmpty(Crosses.List);
        Assert.True(Game.Logged("crucifix poses"));
        // Every object that Crosses.IsCross recognises is kept, so each one can be checked after
        // the next round.
        GameObject[] old = Object.FindObjectsByType<Transform>(FindObjectsSortMode.None)
            .Where(t => Crosses.IsCross(t)).Select(t => t.gameObject).ToArray();
        Assert.NotEmpty(old);
        // Nouvelle manche : l'hote detruit les crucifix de la precedente avant de vider la liste.
        Game.Round(10);
        Seconds(4f);
        // The second round is recorded as the cached one, so later tests can reuse it.
        round = CreatureManager.CurrentLevelId();
        // Each old crucifix must have been destroyed, which Unity's object bool reports as false.
        Assert.All(old, c => Assert.False(c));
    }

    [Fact]
    public void TheExorcistsTruckIsDressedAsAChapel()
    {
        InRound();
        // Each expected log line marks one part of the truck dressing: the truck, the chapel
        // office and the screen.
        Assert.True(ExorcistTruck.Built);
        Assert.True(Game.Logged("[Camion] camion des exorcistes pret"));
        Assert.True(Game.Logged("[Chapelle] bureau des exorcistes"));
        Assert.True(Game.Logged("[Camion] ecran de la Societe actif"));
    }

    [Fact]
    public void ABrokenDoorVanishesAndIsRebuilt()
    {
        InRound();
        Seconds(1f);
        PhysGrabHinge door = Object.FindObjectsByType<PhysGrabHinge>(FindObjectsSortMode.None).First(h => !h.broken && !h.dead);
        door.GetComponent<PhysGrabObjectImpactDetector>().DestroyObject();
        // After one step the door object still exists; a broken door is hidden, not destroyed.
        EngineLoop.Step();
        Assert.True(door);
        // DoorRepair.DebugState at the door's position is only the failure message.
        Assert.False(door.GetComponent<Renderer>().enabled, DoorRepair.DebugState(door.transform.position));
        Assert.False(door.GetComponent<Collider>().enabled);
        // DebugRebuildAll returns the number of doors rebuilt, here only the one just broken.
        Assert.Equal(1, DoorRepair.DebugRebuildAll());
        Seconds(1f);
        Assert.True(door.GetComponent<Renderer>().enabled);
        // A deux dans la salle : deux portes arrachees disparaissent, puis Bob (explorateur) remonte chacune.
        WithBob("Hote", bob =>
        {
            // Four seconds let Bob's round get its features up before doors are picked.
            Seconds(4f);
            // The two doors are chosen among hinges that are neither broken nor dead.
            PhysGrabHinge[] two = Object.FindObjectsByType<PhysGrabHinge>(FindObjectsSortMode.None).Where(h => !h.broken && !h.dead).Take(2).ToArray();
            foreach (PhysGrabHinge h in two) h.GetComponent<PhysGrabObjectImpactDetector>().DestroyObject();
            EngineLoop.Step();
            Assert.All(two, h => Assert.True(h.broken && !h.GetComponent<Renderer>().enabled && !h.GetComponent<Collider>().enabled));
            foreach (PhysGrabHinge h in two)
                for (float t = 0f; t < Cfg.ReparationDuree.V + 1f; t += 0.1f)
                {
                    Photon.Pun.PhotonOffline.ReceiveEvent(Net.EvRepair, h.GetComponent<Photon.Pun.PhotonView>().ViewID, bob.ActorNumber);
                    Seconds(0.1f);
                }
            // Both doors must be unbroken and shown again, with their colliders back on.
            Assert.All(two, h => Assert.True(!h.broken && h.GetComponent<Renderer>().enabled && h.GetComponent<Collider>().enabled));
        });
    }

    [Fact]
    public void TheRightClickTurnsTheLampOff()
    {
        CreatureManager m = InRound();
        AsExplorer(m, () =>
        {
            Assert.False(m.IsLocalCreature);
            // The debug menu is closed first because a right click does not reach the lamp while
            // it is open.
            DebugMenu.Open = false;   // le clic droit ne sert pas a la lampe menu ouvert
            bool wasOff = Lamp.LocalOff;
            Input.Click(1);
            Game.Frames(2);
            // Only a change of state is required here, since the lamp may have started off; the
            // message lists what could have swallowed the click.
            Assert.True(Lamp.LocalOff != wasOff, $"menu={DebugMenu.Open} tuto={TutoPlayer.Playing} chat={ChatManager.instance && ChatManager.instance.chatActive} page={MenuManager.instance && MenuManager.instance.currentMenuPage} dead={PlayerAvatar.instance.isDisabled}");
            // If the first click turned the lamp on, a second click turns it off, so the checks
            // below always start from an off lamp.
            if (wasOff) { Input.Click(1); Game.Frames(2); }
            Assert.True(Lamp.LocalOff);
            Assert.True(PlayerAvatar.instance.flashlightController.hideFlashlight);
            Assert.False(PlayerAvatar.instance.flashlightController.LightActive);   // eteinte, elle n'aveugle plus la Robe
            Assert.True(Game.Logged("[Lampe] eteinte"));
            // The tutorial is stopped again before the last click, so the click reaches the lamp.
            TutoPlayer.Stop();
            Input.Click(1);
            Game.Frames(2);
            Assert.False(Lamp.LocalOff);
            Assert.False(PlayerAvatar.instance.flashlightController.hideFlashlight);
            Assert.True(PlayerAvatar.instance.flashlightController.LightActive);
        });
    }

    [Fact]
    public void TheLoreBookLecternIsPlacedAndRead()
    {
        // Sur la petite carte de l'hote, le seul mur libre est pris par les trous de rat : sans eux.
        Game.Boot();
        // Rat holes are turned off through Save before the round is built, and turned back on in
        // the finally once the lectern is placed.
        Cfg.TrousActifs.Save(0f);
        CreatureManager m;
        try { m = Game.Round(10); Seconds(4f); }
        finally { Cfg.TrousActifs.Save(1f); }
        Assert.True(LoreBook.Has, "pupitre non pose");
        Assert.True(Game.Logged("[Livre] pupitre pose en"));
        bool tuto = Cfg.TutoAuto.Value;
        Cfg.TutoAuto.Value = false;
        // The role switch is done inline because the camera has to wait half a second after it.
        m.ToggleSoloRole();
        try
        {
            TutoPlayer.Stop();
            Seconds(0.5f);   // la camera de la creature garde la vue 0.3 s apres le changement de role
            Assert.Equal("devant le livre (E pour lire)", LoreBook.DebugTeleport());
            // The camera is set at the player's eye height, 1.5 units up, looking straight at
            // BookPoint, so the book is in view for CanOpen.
            Camera.main.transform.SetPositionAndRotation(PlayerAvatar.instance.transform.position + Vector3.up * 1.5f,
                Quaternion.LookRotation(LoreBook.BookPoint - (PlayerAvatar.instance.transform.position + Vector3.up * 1.5f)));
            Game.Frames(2);
            Assert.True(LoreBook.CanOpen, $"tuto={TutoPlayer.Playing} cam={Camera.main.transform.position} fwd={Camera.main.transform.forward} book={LoreBook.BookPoint} creature={m.IsLocalCreature} trous={RatHoles.Busy} player={PlayerAvatar.instance.transform.position}");
            // Errors logged before the book opens are counted, so the last check catches only
            // errors raised while it is read.
            int errors = Game.Log.Count(l => l.Contains("erreur dans"));
            Game.Tap(KeyCode.E);
            Assert.True(LoreBook.Reading);
            Assert.True(Game.Logged("[Livre] ouvert"));
            Game.Tap(KeyCode.RightArrow);
            // The right arrow turns to spread 1 and the left arrow comes back to 0.
            Assert.Equal(1, LoreBook.Spread);
            Game.Tap(KeyCode.LeftArrow);
            Assert.Equal(0, LoreBook.Spread);
            // Thirty frames pass with the book open before it is closed, so per-frame errors have
            // a chance to show in the log.
            Game.Frames(30);
            Game.Tap(KeyCode.E);
            Assert.False(LoreBook.Reading);
            Assert.Equal(errors, Game.Log.Count(l => l.Contains("erreur dans")));
        }
        finally { m.ToggleSoloRole(); Cfg.TutoAuto.Value = tuto; }
    }

    [Fact]
    public void ASurplusExtractorIsCulledAndTheOtherGetsThePyre()
    {
        Game.Boot();
        // The previous level builder is kept so the finally block can put it back after the round
        // is built.
        System.Action<Level> build = RunManager.LevelBuilder;
        // Un second extracteur, dans la bibliotheque (plus pres du camion que celui de la salle d'extraction).
        RunManager.LevelBuilder = level =>
        {
            // The usual level is built first; the extra extractor is added on top of it.
            build(level);
            var ext = new GameObject("Extraction Point");
            ext.transform.position = new Vector3(30f, 0f, 0f);
            ExtractionPoint ep = ext.AddComponent<ExtractionPoint>();
            ep.haulGoal = 2000;
            ep.haulGoalScreen = new GameObject("Haul Goal Screen").AddComponent<TMPro.TextMeshPro>();
            ep.haulGoalScreen.transform.SetParent(ext.transform, false);
            // The extra extractor's room is set to the Library object.
            ep.roomVolume = GameObject.Find("Library");
        };
        try { Game.Round(10); Seconds(4f); }
        finally { RunManager.LevelBuilder = build; }
        ExtractionPoint[] eps = Object.FindObjectsByType<ExtractionPoint>(FindObjectsInactive.Include, FindObjectsSortMode.None);
        // The extractor at x = 30 is the added one and is kept; the one at x = 40 is the level's
        // own and is culled.
        ExtractionPoint kept = eps.Single(e => e.transform.position.x == 30f), culled = eps.Single(e => e.transform.position.x == 40f);
        Assert.True(ExtraExtractors.IsCulled(culled));
        Assert.False(ExtraExtractors.IsCulled(kept));
        // The culled extractor's room volume, the Extraction Room, is culled as well.
        Assert.True(ExtraExtractors.IsCulled(GameObject.Find("Extraction Room").GetComponent<RoomVolume>()));
        // A point just above the culled extractor is no longer inside the extraction zone.
        Assert.False(ExtractionZone.Inside(new Vector3(40f, 1f, 0f), 0f));
        Assert.True(Game.Logged("[Extracteurs] 1 extracteur(s) ecarte(s)"));
        // Un seul bucher, a la place de l'extracteur garde, avec son ecran.
        Assert.True(Pyre.DebugSite(out Vector3 c, out _, out _));
        Assert.True(Vector3.Distance(c, kept.transform.position) < 1f);
        Assert.Equal("pouce leve sur l'ecran du bucher (1 ecran(s))", ExtractorFace.DebugApprove());
        // Fin de manche : l'extracteur ecarte revient.
        CreatureManager.I.Deactivate();
        Game.Frames(2);
        Assert.False(ExtraExtractors.IsCulled(culled));
        Assert.True(culled.gameObject.activeSelf);
        // round is cleared because this round was built with the changed level.
        round = null;
    }

    [Fact]
    public void CrueltyMakesTheExorcistsDesertAndLeave()
    {
        CreatureManager m = InRound();
        // round is cleared at the start, so even a failed assertion leaves later tests a fresh
        // round.
        round = null;   // manche desertee : les suivantes en prennent une neuve
        Assert.NotNull(Sfx.Hit);   // sons prets avant leur premier usage
        Assert.False(Desertion.Deserted);
        // The amount lifts cruelty just over the desertion threshold and is never negative; with
        // Threshold 0.5, Max 100 and Cruelty 20 it adds 30.05, reaching 50.05 over the 50 needed.
        Gore.DebugCruelty(m, Mathf.Max(0f, Desertion.Threshold * Gore.Max - Gore.Cruelty + 0.05f));
        Seconds(1f);
        Assert.True(Desertion.Deserted);
        Assert.True(Game.Logged("[Desertion] cruaute"));
        // Desertion must send at least one NPC off.
        Assert.True(NpcExodus.Count > 0);
        // The pyre must be out once PyreOutDelay has passed, with half a second to spare.
        Seconds(Desertion.PyreOutDelay + 0.5f);
        Assert.True(Desertion.PyreDead);
    }

    [Fact]
    public void TheCreaturesRoomGoesDark()
    {
        CreatureManager m = InRound();
        // Fin de l'avance des explorateurs : la Robe entre en jeu.
        TutoPlayer.Stop();
        // Setting the despawn timer to zero makes the creature appear at once.
        m.Monster.enemy.EnemyParent.DespawnedTimer = 0f;
        Game.Frames(5);
        Assert.True(m.MonsterPresent);
        Assert.True(Game.Logged("ombre - 5 lampe(s)"));
        // La creature bouge (elle n'est pas invisible) : sa salle grésille puis s'eteint.
        Input.Press(KeyCode.W);
        Seconds(1.5f);
        Input.Release(KeyCode.W);
        Object room = ShadowLights.CreatureRoom;
        Assert.NotNull(room);
        Assert.True(ShadowLights.IsDark(room));
        // The room is read as a Component to reach the PropLight under it, whose light must be
        // off.
        Light lamp = ((Component)room).GetComponentInChildren<PropLight>().lightComponent;
        Assert.False(lamp.enabled);
    }

    [Fact]
    public void ABlueprintPlacesTheTruckTeleporter()
    {
        CreatureManager m = InRound();
        // The five teleporter pose settings are saved before the test, and the finally block
        // restores them through Save.
        S[] pose = { Cfg.TelePoseX, Cfg.TelePoseY, Cfg.TelePoseZ, Cfg.TelePoseYaw, Cfg.TelePoseActive };
        float[] old = pose.Select(p => p.V).ToArray();
        bool tuto = Cfg.TutoAuto.Value;
        Cfg.TutoAuto.Value = false;
        m.ToggleSoloRole();
        try
        {
            TutoPlayer.Stop();
            // Half a second covers the 0.3 s during which the creature camera keeps its view after
            // the role switch.
            Seconds(0.5f);   // la camera de la creature garde la vue 0.3 s apres le changement de role
            Assert.Equal("plan bleu : vise l'endroit voulu", Telepods.DebugPosePlan());
            Assert.True(Blueprint.Active);
            // Vise le sol du camion, pres de la porte.
            Vector3 aim = new Vector3(2f, 0f, 3.5f);
            // The camera stands 1.6 units above the truck floor, two units short of the aim point,
            // and looks down at it.
            Camera.main.transform.SetPositionAndRotation(new Vector3(2f, 1.6f, 1.5f), Quaternion.LookRotation(aim - new Vector3(2f, 1.6f, 1.5f)));
            Seconds(0.5f);
            // A left click confirms the blueprint, which must then close and set the pose as
            // active.
            Input.Click(0);
            Game.Frames(3);
            Assert.False(Blueprint.Active);
            Assert.True(Cfg.TelePoseActive.B);
            Assert.True(Game.Logged("machine du camion a l'endroit choisi"));
            Assert.True(Telepods.Ready);
            // The truck pod must be placed within half a unit of the aim point.
            Assert.True(Vector3.Distance(Telepods.Pods[0].Pos, aim) < 0.5f, Telepods.Pods[0].Pos.ToString());
        }
        finally
        {
            m.ToggleSoloRole();
            Cfg.TutoAuto.Value = tuto;
            for (int i = 0; i < pose.Length; i++) pose[i].Save(old[i]);
            // round is cleared because the pose changes the round's teleporter.
            round = null;
        }
    }

    [Fact]
    public void AnEyeOpensInAWall()
    {
        CreatureManager m = InRound();
        Assert.True(WallEyes.Enabled);
        // Un oeil ouvert la ou l'on vise un mur ; seuls les explorateurs le voient.
        AsExplorer(m, () =>
        {
            // The camera stands at (20, 1.5, 0) looking along +z, where the eye is meant to open
            // in a wall.
            Camera.main.transform.SetPositionAndRotation(new Vector3(20f, 1.5f, 0f), Quaternion.LookRotation(Vector3.forward));
            Assert.Equal("un oeil s'ouvre... ne le fixe pas", WallEyes.DebugHere());
            Assert.True(Game.Logged("[Yeux des murs] un oeil s'ouvre"));
            Game.Frames(5);
            // After five frames the explorer must see exactly one eye.
            Assert.StartsWith("Yeux des murs : 1 visible(s)", WallEyes.DebugLine());
        });
        // A deux dans la salle, Bob creature : l'hote qui fixe un oeil est nomme, et Bob apprend ou il est.
        WithBob("Bob", bob =>
        {
            Seconds(0.5f);   // la camera de la creature de la manche d'avant la tient encore 0,3 s
            // The log length and the sent event count are recorded so the checks below only look
            // at what comes after.
            int log = Game.Log.Length, sent = Photon.Pun.PhotonOffline.Sent.Count;
            Camera.main.transform.SetPositionAndRotation(new Vector3(20f, 1.5f, 0f), Quaternion.LookRotation(Vector3.forward));
            WallEyes.DebugHere();
            Seconds(2f);
            Assert.Contains(Game.Log.Skip(log), l => l.Contains($"[Yeux des murs] {PlayerAvatar.instance.playerName} a croise le regard"));
            // One event sent with code 185 must reach Bob, with the value 1 in the third slot of
            // its content.
            Assert.Contains(Photon.Pun.PhotonOffline.Sent.Skip(sent), e => e.Code == 185 && e.Receivers.Contains(bob.ActorNumber) && (int)((object[])e.Content)[2] == 1);
        });
    }

    [Fact]
    public void NewDollOrbsWakeUpWhenTooFewAreLeft()
    {
        CreatureManager m = InRound();
        // round is cleared because every orb of this round gets destroyed.
        round = null;
        float delay = Cfg.PoupeeDelaiNouvelle.V;
        // The delay before a new doll is cut to one second; the finally block restores the
        // configured value.
        Cfg.PoupeeDelaiNouvelle.V = 1f;
        try
        {
            ValuableObject[] orbs = Object.FindObjectsByType<ValuableObject>(FindObjectsSortMode.None).Where(v => Orbs.IsOrb(v.name)).ToArray();
            Assert.NotEmpty(orbs);
            foreach (ValuableObject o in orbs) o.GetComponent<PhysGrabObjectImpactDetector>().DestroyObject();
            // Eight seconds at 0.25 s per frame is 32 frames, well past the shortened delay.
            Seconds(8f, 0.25f);
            Assert.True(Game.Logged("[Poupee] une nouvelle poupee se reveille"));
            Assert.Contains(Object.FindObjectsByType<ValuableObject>(FindObjectsSortMode.None), v => Orbs.IsOrb(v.name));
        }
        finally { Cfg.PoupeeDelaiNouvelle.V = delay; }
    }
}
