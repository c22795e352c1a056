// Jobs 45-54: living dolls, gore, possession, Telsarix, Hantise, ritual, souls and Veilleurs,
// rats, mini-monsters and the tiny mouse mode, driven through the mod's own test entry points.
using System.Linq;
using NorteRix;
using UnityEngine;
using Xunit;

/// <summary>
/// Drives the mod's dolls and related systems from inside a live round. Each test gets a round from
/// InRound, acts through the mod's Debug* entry points, simulated key presses and Game.Frames
/// steps, then checks the returned strings, Game.Log lines, scene object names and static lists.
/// InRound reuses the round recorded in ours while it still fits the wanted role and is undecided,
/// so a test can inherit dolls, chests or balls left by an earlier one; tests therefore move dolls
/// or the player before acting. Tests that need the AI creature on the map call RobeUp right after
/// InRound. Several config values changed for a test are put back in finally blocks.
/// </summary>
[Fresh]
public class DollTests
{
    // A round costs seconds to build: these tests share the last one they started, while the
    // local player plays the wanted role (human = explorer against the AI-driven Robe). The
    // stand-in level is small: with two generators instead of four, wall room is left for the
    // toy chests and the rat holes.
    static LevelGenerator ours;

    /// <summary>
    /// Returns a round where the local player is the creature when human is false and an explorer
    /// when true. A round is reused only if it is hosted here, still undecided, holds at least two
    /// dolls and has a live local avatar; otherwise a new Game.Round(120) is built.
    /// </summary>
    static CreatureManager InRound(bool human = false)
    {
        Game.Boot();
        DebugMenu.Open = false;   // un menu de test laisse ouvert coupe les entrees
        CreatureManager m = CreatureManager.I;
        // Every condition must hold for reuse: after a test the explorers won, ExplorersWon is
        // true and a new round is built, so a finished round is never handed on.
        if (ours && LevelGenerator.Instance == ours && m && m.Active && m.IsHost && m.IsLocalCreature != human
            && !m.Host.ExplorersWon && !m.Host.CreatureWon && Dolls.List.Count >= 2 && PlayerAvatar.instance && !PlayerAvatar.instance.isDisabled)
            return m;
        // The current generator count is read before 2 is saved, so the finally block can restore
        // it even when Game.Round throws.
        float gens = Cfg.GenNombre.V;
        Cfg.SoloHumain.Value = human;   // le reglage reste celui de la manche en cours
        Cfg.GenNombre.Save(2f);
        // The count of 2 is in effect only while Game.Round(120) builds the level; it is restored
        // at once, not at the end of the test.
        try { m = Game.Round(120); } finally { Cfg.GenNombre.Save(gens); }
        // Recorded after the round starts, so the next call can tell whether this level is still
        // the loaded one.
        ours = LevelGenerator.Instance;
        return m;
    }

    // La Robe arrive apres l'avance des explorateurs (et le film) : on l'attend.
    static void RobeUp(CreatureManager m)
    {
        TutoPlayer.Stop();
        EnemyParent parent = m.Monster.enemy.EnemyParent;
        // Mathf.Min only ever shortens the despawn countdown: a timer of 8 s drops to 0.1 s, while
        // one already at 0.05 s is kept.
        parent.DespawnedTimer = Mathf.Min(parent.DespawnedTimer, 0.1f);
        // Waits at most 120 single frames and stops as soon as Spawned is set; the assert fails
        // the test if the creature never appeared.
        for (int i = 0; i < 120 && !parent.Spawned; i++) Game.Frames(1);
        Assert.True(parent.Spawned);
    }

    /// <summary>
    /// True when any live AudioSource on a GameObject with exactly this name is playing;
    /// FindObjectsByType skips inactive objects by default, and the a &amp;&amp; check drops
    /// destroyed ones.
    /// </summary>
    static bool Sounding(string name) =>
        Object.FindObjectsByType<AudioSource>(FindObjectsSortMode.None).Any(a => a && a.gameObject.name == name && a.isPlaying);

    /// <summary>
    /// Counts active transforms whose GameObject has exactly this name, which is how the chalk,
    /// blood and chest markers are checked.
    /// </summary>
    static int Count(string name) =>
        Object.FindObjectsByType<Transform>(FindObjectsSortMode.None).Count(t => t && t.gameObject.name == name);

    // Job 45
    [Fact]
    public void OrbsBecomeDollsThatSqueakBurnAndDrownInHolyWater()
    {
        InRound();
        Assert.NotEmpty(Dolls.List);
        Assert.True(Game.Logged("prete (orbe rayon"));
        // A doll below y = -1 has fallen through the floor.
        Assert.DoesNotContain(Dolls.List, d => d.Pgo && d.Pgo.transform.position.y < -1f);
        int dolls = Dolls.List.Count;
        // A doll is placed at a fixed point; the 90 frames give it time to enter Dolls.List, which
        // must grow by exactly one.
        Assert.EndsWith("posee devant toi", Dolls.DebugSpawnFront(new Vector3(22f, 0f, 2f)));
        Game.Frames(90);
        Assert.Equal(dolls + 1, Dolls.List.Count);

        Assert.Contains("couine", Dolls.DebugSqueak());
        Game.Frames(2);
        Assert.True(Sounding("CreatureSonPoupee"));

        Assert.Contains("prend feu", Dolls.DebugIgnite());
        Game.Frames(5);
        Assert.Contains(Dolls.List, d => d.BurnNet);

        // Locates the holy water font; the second out value is not used.
        Assert.True(Pyre.DebugFont(out Vector3 font, out _));
        // DebugNext is set before each hold, and the logged outcome differs: with 0 the doll loses
        // its soul, with 1 the next part waits for a rotting doll.
        Hantise.DebugNext = 0;
        // The hold point is 0.06 below the water height above the font, so the doll sits just
        // under the surface; 360 frames let the drowning finish before it is released.
        Assert.Contains("tenue sous l'eau", Dolls.DebugHold(font + Vector3.up * (Pyre.WaterH - 0.06f)));
        Game.Frames(360);
        Dolls.DebugHold(null);
        Assert.True(Game.Logged("maintenue sous l'eau benite"));
        Assert.True(Game.Logged("noyee dans l'eau benite : elle perd son ame"));

        // Une POSSEDANTE noyee pourrit, meme tenue en main, puis son corps disparait.
        Hantise.DebugNext = 1;
        Dolls.DebugHold(font + Vector3.up * (Pyre.WaterH - 0.06f));
        // Polls up to 600 frames for any rotten doll; if none appears, Find returns null and the
        // grab below fails.
        for (int i = 0; i < 600 && !Dolls.List.Exists(d => d.Rotten); i++) Game.Frames(1);
        Dolls.Doll rot = Dolls.List.Find(d => d.Rotten);
        PlayerAvatar.instance.physGrabber.GrabStart(rot.Pgo);
        // The log length marks where this step begins, so only lines written after the grab are
        // searched.
        int seen = Game.Log.Length;
        Game.Frames(60);
        Assert.Equal(11, rot.St);   // pourrit
        // A held rotten doll must log no switch to the carried state, so being grabbed does not
        // interrupt the rot.
        Assert.DoesNotContain(Game.Log.Skip(seen), l => l.Contains("[Poupee] " + rot.Key + " ") && l.EndsWith("-> portee"));
        // 300 more frames with the doll still held give the body time to vanish before the log is
        // checked.
        Game.Frames(300);
        PlayerAvatar.instance.physGrabber.ReleaseObject();
        Assert.True(Game.Logged(rot.Key + " : il ne reste rien du corps pourri"));

        // Un explorateur qui recule vers une poupee, de dos, vient sur elle : elle s'enfuit.
        InRound(human: true);
        Cfg.TutoAuto.Value = false; TutoPlayer.Stop();   // un film tiendrait le joueur
        Dolls.Doll doll = Dolls.List.First(d => d.Pgo && !d.Soulless && !d.Armed);
        // The doll goes to x = 22 and the player to x = 30 facing +x, so the doll is 8 m behind
        // the player.
        Dolls.DebugMove(doll.Pgo.transform.position, new Vector3(22f, 0.4f, 2f));
        PlayerController.instance.transform.SetPositionAndRotation(new Vector3(30f, 0f, 2f), Quaternion.LookRotation(Vector3.right));
        Game.Frames(10);
        seen = Game.Log.Length;
        Input.Press(KeyCode.S);
        // S walks the player backwards toward the doll for 45 frames; the release sits in finally
        // so a failure does not leave the key held.
        try { Game.Frames(45); } finally { Input.Release(KeyCode.S); }
        Assert.Contains(Game.Log.Skip(seen), l => l.Contains("[Poupee] " + doll.Key + " ") && l.EndsWith("-> fuite"));
    }

    // Job 46
    [Fact]
    public void TornLimbsBecomeLootAHeadLeavesChalkAndBloodAndSewingMendsThem()
    {
        InRound();
        // les gestes de test visent la poupee la plus proche du joueur : il se place pres d'une poupee entiere
        // poupee entiere, amenee au milieu d'une piece degagee
        Dolls.Doll doll = Dolls.List.First(d => d.Pgo && !d.Soulless && !d.Armed && (Gore.Peek(d.Key)?.Missing ?? 0) == 0);
        Vector3 open = new Vector3(22f, 0.4f, 2f);
        Dolls.DebugMove(doll.Pgo.transform.position, open);
        Game.Frames(2);
        // The player is placed 0.3 m from the doll because the test gestures act on the doll
        // nearest the player.
        PlayerController.instance.transform.position = doll.Pgo.transform.position + Vector3.right * 0.3f;
        Hantise.DebugNext = 0;
        // Cruelty is sampled before the tear so the assert can show that tearing raised it.
        float cruelty = Gore.Cruelty;
        Assert.Equal("membre arrache", Dolls.DebugTear(false));
        Game.Frames(10);
        // Exactly one part may belong to this doll, with a limb index from 0 to 3, the same range
        // the sewing check at the end treats as limbs.
        DollParts.P limb = Assert.Single(DollParts.List, p => p.Doll == doll.Key);
        Assert.InRange(limb.Limb, 0, 3);
        Assert.Equal("CreatureMembre", limb.Pgo.gameObject.name);
        Assert.True(Gore.Cruelty > cruelty);

        Assert.Equal("tete arrachee", Dolls.DebugTear(true));
        Game.Frames(10);
        Assert.True(Game.Logged("DECAPITEE"));
        Assert.True(Game.Logged("silhouette a la craie"));
        Assert.True(Count("CreatureCraie") > 0);

        // The player is moved beside the doll again because the doll may have shifted after losing
        // its head.
        PlayerController.instance.transform.position = doll.Pgo.transform.position + Vector3.right * 0.3f;
        Assert.Contains("choc", Dolls.DebugSplat());
        Game.Frames(10);
        // On failure the message shows the doll's blood value and every Gore log line.
        Assert.True(Count("CreatureTacheSang") > 0, $"sang {Gore.BloodOf(doll.Key)} " + string.Join("\n", Game.Log.Where(l => l.Contains("Gore"))));

        // One limb was torn, so the reply must report one limb; afterwards no part of this doll
        // with an index below 4 may remain.
        Assert.StartsWith("1 membre", Dolls.DebugSewAll());
        Game.Frames(10);
        Assert.DoesNotContain(DollParts.List, p => p.Limb < 4 && p.Doll == limb.Doll);
    }

    // Job 47
    [Fact]
    public void TheCreaturePossessesADollAndWalksIt()
    {
        // The creature must be spawned before it can possess a doll, so RobeUp runs first.
        RobeUp(InRound());
        Assert.StartsWith("poupee possedee", Dolls.DebugPossessNearest());
        Game.Frames(3);
        // On failure the message lists every Possession log line.
        Assert.True(Dolls.HostPossessing, string.Join("\n", Game.Log.Where(l => l.Contains("Possession"))));
        Dolls.Doll d = Dolls.List.Find(x => x.Key == Dolls.PossKey);
        Assert.True(d.Possessed && d.Armed);
        Assert.True(Game.Logged("[Possession] la creature possede la poupee " + d.Key));

        Vector3 from = d.Pgo.transform.position;
        // Holding W for 60 frames must move the possessed doll more than 0.5 m, showing that input
        // now drives the doll.
        Input.Press(KeyCode.W);
        try { Game.Frames(60); } finally { Input.Release(KeyCode.W); }
        Assert.True(Vector3.Distance(from, d.Pgo.transform.position) > 0.5f);

        // Au bout est du niveau, aucun mur a 7 m : le bot qui l'y attrape la tient 4 s, puis la lache.
        int seen = Game.Log.Length;
        // The doll is moved to x = 48.9 at the east end of the level.
        Dolls.DebugMove(d.Pgo.transform.position, new Vector3(48.9f, 0.4f, 0f));
        // Runs up to 4800 frames and stops once either wall outcome is logged; each frame, every
        // agent named with the CreatureBot prefix is warped to x = 49.9, one metre from the doll,
        // so a bot can reach it.
        for (int i = 0; i < 4800 && !Game.Log.Skip(seen).Any(l => l.Contains("pas de mur") || l.Contains("contre le mur")); i++)
        {
            foreach (UnityEngine.AI.NavMeshAgent bot in Object.FindObjectsByType<UnityEngine.AI.NavMeshAgent>(FindObjectsSortMode.None))
                if (bot.name.StartsWith("CreatureBot")) { bot.transform.position = new Vector3(49.9f, 0f, 0f); bot.Warp(bot.transform.position); }
            Game.Frames(1);   // les bots restent la, tout pres d'elle
        }
        // The bot must catch the doll with no wall, then drop it, and must never slam it against a
        // wall.
        Assert.Contains(Game.Log.Skip(seen), l => l.Contains("attrape la poupee (mur aucun)"));
        Assert.Contains(Game.Log.Skip(seen), l => l.Contains("pas de mur : le bot la lache"));
        Assert.DoesNotContain(Game.Log.Skip(seen), l => l.Contains("un bot cogne la poupee contre le mur"));

        // A second call while possessing ends the possession instead of starting one.
        Assert.Equal("possession terminee", Dolls.DebugPossessNearest());
        Game.Frames(2);
        Assert.False(Dolls.HostPossessing || d.Possessed);
    }

    // Job 48
    [Fact]
    public void KnifeDollsArmAndAreShutInToyChests()
    {
        InRound();
        // A reply starting with "0 coffre" would mean no chest was placed.
        Assert.DoesNotMatch("^0 coffre", Dolls.DebugReplaceTelsarix());
        Assert.NotEmpty(Telsarix.Chests);
        Game.Frames(5);
        Assert.True(Count("CreatureCoffreAJouets") > 0);

        Assert.Equal("la plus proche est armee", Dolls.DebugArmNearest());
        Game.Frames(5);
        // Single fails if any other doll in the round is also armed.
        Dolls.Doll armed = Assert.Single(Dolls.List, d => d.Armed);
        Assert.True(Game.Logged("[Telsarix] la poupee " + armed.Key + " est ARMEE"));

        Assert.StartsWith("la plus proche est enfermee", Dolls.DebugLockNearest());
        Game.Frames(5);
        Assert.True(armed.Locked);
        // Locking shows both on the doll and as a closed chest keyed to it; opening clears both,
        // and no chest may stay closed.
        Assert.Contains(Telsarix.Chests, c => c.Closed && c.Key == armed.Key);

        Assert.StartsWith("coffre ouvert", Dolls.DebugChestOpen());
        Game.Frames(5);
        Assert.False(armed.Locked);
        Assert.DoesNotContain(Telsarix.Chests, c => c.Closed);

        Assert.Equal("coup de couteau (effets seulement)", Telsarix.DebugStabMe());
        Game.Frames(3);
        Assert.True(Sounding("CreatureSonTelsarix"));
    }

    // Job 49
    [Fact]
    public void ADollsSoulPossessesThePlayerUntilFreed()
    {
        CreatureManager m = InRound(human: true);
        // The soul possesses an explorer, so the local actor must not be the creature.
        Assert.NotEqual(Net.LocalActor, m.CreatureActor);
        RobeUp(m);   // l'ame traine le possede vers la Robe
        Vector3 start = PlayerAvatar.instance.transform.position;
        Assert.Equal("possede !", Hantise.DebugPossessMe(m));
        Game.Frames(2);
        Assert.True(Sounding("CreatureSonPoupee"));
        Game.Frames(30);
        Assert.True(Hantise.IsPossessed(Net.LocalActor));
        Vector3 robe = m.Monster.transform.position;
        // After 32 frames the player must be at least 0.3 m closer to the Robe than at the start.
        Assert.True(Vector3.Distance(PlayerAvatar.instance.transform.position, robe) < Vector3.Distance(start, robe) - 0.3f);
        Assert.True(Game.Logged("[Hantise] l'ame de la poupee POSSEDE Joueur"));

        Hantise.DebugFreeAll(m);
        Game.Frames(5);
        Assert.False(Hantise.IsPossessed(Net.LocalActor));
        Assert.True(Game.Logged("[Hantise] Joueur libere"));
    }

    // Job 50
    [Fact]
    public void APlayerInTheUnholyCircleBanishesTheCreature()
    {
        CreatureManager m = InRound(human: true);
        Assert.StartsWith("cercle impie replace", Ritual.DebugReplace());
        // Cruelty is pushed to Gore.Max so that Gore.Full holds before the player goes to the
        // circle.
        Gore.DebugCruelty(m, Gore.Max);
        Game.Frames(2);
        Assert.True(Gore.Full);
        Assert.StartsWith("au bord du cercle impie 0", Ritual.DebugGo());
        Assert.True(Ritual.DebugWhere(out Vector3 circle));
        // The ritual setting is lowered to 3 for the attempt, and its old value is restored in
        // finally.
        float learn = Cfg.GoreRituel.V;
        Cfg.GoreRituel.Save(3f);
        try
        {
            // La Robe etourdie ne frappe pas : son coup jetterait le joueur hors du cercle.
            m.Monster.enemy.Stun(12f);
            PlayerController.instance.transform.position = circle;
            // Checks every 30 frames, at most 20 times (600 frames), and stops once the explorers
            // have won.
            for (int i = 0; i < 20 && !m.Host.ExplorersWon; i++) Game.Frames(30);
        }
        finally { Cfg.GoreRituel.Save(learn); m.Monster.enemy.StunTimer = 0f; }
        Assert.True(Game.Logged("[Rituel] Joueur entame le rituel au cercle 0"));
        Assert.True(Game.Logged("[Rituel] ACCOMPLI au cercle 0 par Joueur : la creature est bannie"));
        Assert.True(m.Host.ExplorersWon);
    }

    // Job 52
    [Fact]
    public void RatBallsBreakAndComeBackAndRatHolesLieAlongTheWalls()
    {
        CreatureManager m = InRound();
        Assert.Equal("boules replacees", RatBalls.DebugReplace(m));
        Game.Frames(5);
        Assert.NotEmpty(RatBalls.List);
        Assert.True(Game.Logged("boule(s) a rat"));
        int n = RatBalls.List.Count;
        // The reply begins with the ball count, so all n balls must break; after 70 frames the
        // list is empty, and Pending above 0 shows they are queued to return.
        Assert.StartsWith(n + " boule(s) brisee(s)", RatBalls.DebugBreakAll(m));
        Game.Frames(70);
        Assert.Empty(RatBalls.List);
        Assert.True(Game.Logged("[Boule] brisee (menu de test)"));
        Assert.True(RatBalls.Pending > 0);

        RatHoles.DebugReplace();
        Assert.NotEmpty(RatHoles.List);
        // Hole 0 is blocked and must then have rubble left; clearing the rubble brings it back to
        // 0.
        RatHoles.DebugBlock(0, true);
        Assert.True(RatHoles.BlockLeft(0) > 0f);
        RatHoles.DebugClearRubble();
        Assert.Equal(0f, RatHoles.BlockLeft(0));

        // Une autre boule brisee au nom du rat (la derniere qu'il a tenue) ne le sort pas de la sienne.
        m = InRound(human: true);
        Cfg.TutoAuto.Value = false;   // le film couperait les entrees
        TutoPlayer.Stop();
        RatBalls.DebugSpawnInFront(m, new Vector3(22f, 0f, 2f));
        RatBalls.DebugSpawnInFront(m, new Vector3(22f, 0f, -2f));
        // The last two list entries are taken as the two balls just spawned, in spawn order.
        RatBalls.Ball ride = RatBalls.List[^2], thrown = RatBalls.List[^1];
        // Grab and release make thrown the last ball the player held, the ball the comment above
        // says breaks in the rat's name.
        PlayerAvatar.instance.physGrabber.GrabStart(thrown.Pgo);
        PlayerAvatar.instance.physGrabber.ReleaseObject();
        // Control stays down through the rest of the test; 60 frames, then 30 more standing on
        // ride's position, must set Riding.
        Input.Press(KeyCode.LeftControl);
        Game.Frames(60);
        PlayerController.instance.transform.position = ride.Pgo.transform.position;
        Game.Frames(30);
        Assert.True(RatBalls.Riding);
        // lachee de 5 m, elle touche le sol a pres de 10 m/s : brisee comme lancee trop fort
        thrown.Pgo.Teleport(thrown.Pgo.transform.position + Vector3.up * 5f, Quaternion.identity);
        // 120 frames let the dropped ball land and break; Riding and Rider must be unchanged
        // afterwards.
        Game.Frames(120);
        Assert.True(Game.Logged("[Boule] brisee (lancee trop fort)"));
        Assert.True(RatBalls.Riding);
        Assert.Equal(Net.LocalActor, ride.Rider);
        Input.Release(KeyCode.LeftControl);
    }

    // Job 51
    [Fact]
    public void ADeadPlayersSoulDrivesTheCameraAndInhabitsAVeilleur()
    {
        CreatureManager m = InRound(human: true);
        Assert.NotEmpty(Puppets.List);
        // DebugKeepRound is set for the local death; the finally clears it, revives the player and
        // runs two frames.
        Souls.DebugKeepRound = true;
        try
        {
            PlayerAvatar.instance.PlayerDeath(-1);
            Game.Frames(30);
            Assert.Equal(Souls.Mode.Free, Souls.Current);
            Assert.True(Souls.TryPos(Net.LocalActor, out Vector3 feet));
            // In free mode the camera sits 1.5 m above the soul's feet, within 0.01, with a near
            // clip plane of 0.05.
            Assert.True(Vector3.Distance(SpectateCamera.instance.transform.position, feet + Vector3.up * 1.5f) < 0.01f);
            Assert.Equal(0.05f, SpectateCamera.instance.MainCamera.nearClipPlane);

            // The Veilleur nearest the soul's feet is the one possessed.
            Assert.Equal("Veilleur habite (test)", Puppets.DebugPossessNearest(m, feet, Net.LocalActor));
            Game.Frames(60);
            Assert.Equal(Souls.Mode.Puppet, Souls.Current);
            Assert.NotNull(Puppets.Mine);
            // Once inside the puppet, the camera must sit within 0.1 of the puppet's eye centre.
            Assert.True(Vector3.Distance(SpectateCamera.instance.transform.position, Puppets.Mine.Vis.EyeCenter) < 0.1f);
        }
        finally { Souls.DebugKeepRound = false; PlayerAvatar.instance.Revive(true); Game.Frames(2); }
    }

    // Job 53
    [Fact]
    public void MiniMonstersAppearRoamAndCarryABot()
    {
        CreatureManager m = InRound();
        Assert.EndsWith("apparu devant toi", Minis.DebugSpawnInFront(m));
        Game.Frames(5);   // peu d'images : la lampe d'un bot qui le fixerait le renverrait
        Assert.True(Minis.Present > 0);
        // Le trajet est tire au hasard parmi les points du niveau (14 essais par passe) : sur le
        // petit niveau de remplacement, un tirage peut tout manquer, le suivant reussit.
        string caught = Minis.DebugCatch(m);
        // Retries up to five more times; a reply beginning with "#" marks a successful catch.
        for (int i = 0; i < 5 && !caught.StartsWith("#"); i++) caught = Minis.DebugCatch(m);
        Assert.StartsWith("#", caught);
        Game.Frames(10);
        // At least one mini must be in the Carry state after the catch.
        Assert.Contains(Minis.List, x => x.State == Minis.St.Carry);
        Minis.DebugRemoveAll(m);
        Game.Frames(2);
        Assert.Empty(Minis.List);

        // le nombre prevu suit les renforts, plafonne par la configuration
        bool on = Cfg.RenfortsActifs.B;
        Cfg.RenfortsActifs.V = 0f;
        Assert.Equal(0, Minis.PlannedCount);
        Cfg.RenfortsActifs.V = on ? 1f : 0f;
    }

    // Job 54
    [Fact]
    public void HoldingCrouchShrinksTheExplorerIntoAMouse()
    {
        InRound(human: true);
        // TutoAuto is saved and disabled; the finally restores it and releases both keys, which an
        // assert failing inside Shrink would otherwise leave pressed.
        bool films = Cfg.TutoAuto.Value;
        Cfg.TutoAuto.Value = false;
        try { TutoPlayer.Stop(); Shrink(); }
        finally { Cfg.TutoAuto.Value = films; Input.Release(KeyCode.LeftControl); Input.Release(KeyCode.W); }
    }

    static void Shrink()
    {
        // Energy starts at 40, so any drop below 40 shows that walking as a mouse drains it.
        PlayerController.instance.EnergyCurrent = 40f;
        Input.Press(KeyCode.LeftControl);
        Input.Press(KeyCode.W);
        Game.Frames(60);
        Input.Release(KeyCode.W);
        CreatureManager cm = CreatureManager.I;
        // The failure message gathers every state that could block shrinking: round, role, waiting
        // dolls, level, menu, film, energy, death and chat.
        Assert.True(Small.LocalWant, $"actif {cm.Active} creature {cm.IsLocalCreature} attente {WaitingDolls.Active} niveau {RunManager.instance.levelCurrent?.name} menu {DebugMenu.Open} film {TutoPlayer.Playing} energie {PlayerController.instance.EnergyCurrent} mort {PlayerAvatar.instance.isDisabled} chat {ChatManager.instance && ChatManager.instance.chatActive}");
        Assert.True(Small.LocalScale < 0.5f);
        Assert.True(Small.IsSmall(Net.LocalActor));
        Assert.True(Game.Logged("[Petit] retrecit"));
        PlayerController pc = PlayerController.instance;
        Assert.True(pc.EnergyCurrent < 40f, $"energie {pc.EnergyCurrent}, vitesse {pc.rb.linearVelocity}, entrees coupees {pc.inputDisableTimer}, en {pc.transform.position}"); // en marchant, la souris s'epuise
        // Releasing crouch and waiting 90 frames must return the player to scale 1 and log the
        // growth.
        Input.Release(KeyCode.LeftControl);
        Game.Frames(90);
        Assert.False(Small.LocalWant);
        Assert.True(Game.Logged("[Petit] regrandit"));
        Assert.Equal(1f, Small.LocalScale);
    }
}
