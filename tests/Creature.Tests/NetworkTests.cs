// Jobs 3 to 6: a client joining the host's round, the mod-presence handshake, the config sent to
// clients and reloaded with F9 (and the old files' migrations), the network events routed to
// each feature. Multiplayer cases play in PhotonOffline's room and leave it at the end.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using ExitGames.Client.Photon;
using HarmonyLib;
using NorteRix;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Xunit;

/// <summary>
/// Drives the mod's network layer through an offline Photon room. Each test boots the game, joins
/// the room and adds fake players. It then injects events with PhotonOffline.ReceiveEvent or sends
/// them with Net.Send, and reads back the CreatureManager state, the HUD messages, the log and the
/// recorded sent events. Injected events reach their handlers only after a frame runs (Game.Frames)
/// or PhotonOffline.DispatchEvents is called, so every injection is followed by one of them. The
/// room, config values, config file, BepInEx root and Harmony patches are all restored in finally
/// blocks, so each test leaves the shared setup as it found it.
/// </summary>
[Fresh]
public class Network
{
    // Les messages affiches par le HUD (Hud.Message).
    static string[] Messages()
    {
        // Reads the private static messages list of NorteRix.Hud by reflection, then pulls each
        // entry's private Text field, keeping the list's order.
        var list = (System.Collections.IEnumerable)typeof(CreatureManager).Assembly.GetType("NorteRix.Hud")
            .GetField("messages", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        var texts = new List<string>();
        foreach (object m in list) texts.Add((string)m.GetType().GetField("Text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(m));
        return texts.ToArray();
    }

    /// <summary>
    /// Custom-property table that marks a player as running this exact mod version; putting it on a
    /// fake player lets that player pass the presence check.
    /// </summary>
    static readonly Hashtable HasMod = new Hashtable { { Net.PropKey, Plugin.Version } };

    // Le mod se declare au plus toutes les 2 s dans les proprietes du joueur local (Net.EnsureProperty).
    static void Declare()
    {
        // Advances one frame at a time, for at most 130 frames, until the local player's property
        // holds the mod version. The bound stops a test from hanging if the property is never
        // written, and the callers' asserts then report that case.
        for (int i = 0; i < 130 && !Plugin.Version.Equals(PhotonNetwork.LocalPlayer.CustomProperties[Net.PropKey]); i++) Game.Frames(1);
    }

    /// <summary>
    /// Builds the round-start payload in the order the client reads it: version, level id, creature
    /// actor number, packed config. Taking the current level id makes the level check pass, so
    /// callers only vary the other fields.
    /// </summary>
    static object[] RoundStart(string version, int creature, float[] cfg)
        => new object[] { version, CreatureManager.CurrentLevelId(), creature, cfg };

    [Fact]
    public void ClientJoinsTheHostsRoundWithItsConfigAndRefusesAnotherVersion()
    {
        Game.Boot();
        PhotonOffline.JoinRoom();
        try
        {
            // The host gets the mod property and the master role before Game.Round, so the local
            // manager starts as a client: not host, and inactive until the host's round start
            // arrives.
            Player host = PhotonOffline.AddPlayer("Hote");
            host.SetCustomProperties(HasMod);
            PhotonNetwork.SetMasterClient(host);
            CreatureManager m = Game.Round();
            Assert.False(m.IsHost);
            Assert.False(m.Active);

            // Cfg.Pack lays values out in S.All order, so the index of VitesseMarche in S.All
            // locates its slot; setting it to 7.5 lets the test check that the client adopts the
            // host's value.
            float[] cfg = Cfg.Pack();
            int walk = S.All.IndexOf(Cfg.VitesseMarche);
            cfg[walk] = 7.5f;
            // Un autre joueur que l'hote n'est pas ecoute.
            Player other = PhotonOffline.AddPlayer("Autre");
            // The version and level are right, but the sender is not the master client, so the
            // round stays inactive.
            PhotonOffline.ReceiveEvent(Net.EvSync, RoundStart(Plugin.Version, other.ActorNumber, cfg), other.ActorNumber);
            Game.Frames(1);
            Assert.False(m.Active);
            // Une autre version du mod : refusee, avec un message.
            PhotonOffline.ReceiveEvent(Net.EvSync, RoundStart("3.9.0", host.ActorNumber, cfg), host.ActorNumber);
            Game.Frames(1);
            Assert.False(m.Active);
            Assert.Contains(Messages(), t => t.Contains("l'hote a la version 3.9.0") && t.Contains("Mod inactif"));
            // Un debut de manche d'un autre niveau est ignore.
            PhotonOffline.ReceiveEvent(Net.EvSync, new object[] { Plugin.Version, "Level - Autre#0", host.ActorNumber, cfg }, host.ActorNumber);
            Game.Frames(1);
            Assert.False(m.Active);

            // Only this event has the right version, the current level and the master as sender:
            // it activates the round, sets the creature actor and applies the 7.5 walk speed.
            PhotonOffline.ReceiveEvent(Net.EvSync, RoundStart(Plugin.Version, host.ActorNumber, cfg), host.ActorNumber);
            Game.Frames(1);
            Assert.True(m.Active);
            Assert.Equal(host.ActorNumber, m.CreatureActor);
            Assert.False(m.IsLocalCreature);
            Assert.Equal(7.5f, Cfg.VitesseMarche.V);
            // La creature change de joueur : la manche est gardee.
            PhotonOffline.ReceiveEvent(Net.EvSync, RoundStart(Plugin.Version, PhotonNetwork.LocalPlayer.ActorNumber, cfg), host.ActorNumber);
            Game.Frames(1);
            Assert.True(m.IsLocalCreature);
        }
        finally
        {
            PhotonOffline.LeaveRoom();
            // The host's config overwrote local values, so they are reloaded from the local file
            // for the next tests.
            Cfg.ReloadLocal();
        }
    }

    [Fact]
    public void RoundRefusedWhileAPlayerLacksTheMod()
    {
        Game.Boot();
        PhotonOffline.JoinRoom();
        try
        {
            Player guest = PhotonOffline.AddPlayer("Invite");
            // The round start checks the mod property of every player, so the local declaration is
            // awaited first, leaving the guest as the only one without it.
            Declare();
            Assert.Equal(Plugin.Version, PhotonNetwork.LocalPlayer.CustomProperties[Net.PropKey]);

            CreatureManager m = Game.Round();
            Assert.False(m.Active);
            // A guest with no property blocks the round; the refusal is both logged and shown on
            // the HUD.
            Assert.True(Game.Logged("Mode Creature desactive : Invite n'a pas le mod"));
            Assert.Contains(Messages(), t => t.Contains("Invite n'a pas le mod"));

            // A property holding another version counts as not having the mod, and the message
            // quotes that version.
            guest.SetCustomProperties(new Hashtable { { Net.PropKey, "3.9.0" } });
            m = Game.Round();
            Assert.False(m.Active);
            Assert.True(Game.Logged("Invite (version 3.9.0) n'a pas le mod"));

            guest.SetCustomProperties(HasMod);
            // Sent is cleared so the assertion below only sees events produced by this round
            // start.
            PhotonOffline.Sent.Clear();
            m = Game.Round();
            Assert.True(m.Active);
            // An active round has picked a creature actor, so the value is no longer -1.
            Assert.NotEqual(-1, m.CreatureActor);
            // Le debut de manche part vers tous les joueurs, invite compris.
            Assert.Contains(PhotonOffline.Sent, e => e.Code == Net.EvSync && e.Receivers.Contains(guest.ActorNumber)
                && (string)((object[])e.Content)[0] == Plugin.Version);
            // Et chacun apprend qui est la creature.
            Assert.Contains(Messages(), t => t.Contains(" est la CREATURE"));
        }
        finally { PhotonOffline.LeaveRoom(); }
    }

    [Fact]
    public void F9ReloadsTheFileAndSendsTheConfigToClients()
    {
        Game.Boot();
        PhotonOffline.JoinRoom();
        string file = Cfg.File.ConfigFilePath;
        string before = File.ReadAllText(file);
        try
        {
            Declare();
            CreatureManager m = Game.Round();
            Assert.True(m.Active);
            Cfg.DebugSolo.Value = true;
            // The multiline anchors replace only the VitesseMarche line with 4.25, leaving every
            // other key in the file as it was.
            File.WriteAllText(file, Regex.Replace(File.ReadAllText(file), @"(?m)^VitesseMarche = .*$", "VitesseMarche = 4.25"));
            PhotonOffline.Sent.Clear();
            // F9 rereads the file and shows a message. As host it also resends the round start,
            // whose payload carries the packed config at index 3.
            Game.Tap(KeyCode.F9);
            Assert.Equal(4.25f, Cfg.VitesseMarche.V);
            Assert.Contains(Messages(), t => t == "Config rechargee");
            PhotonOffline.SentEvent sync = PhotonOffline.Sent.Last(e => e.Code == Net.EvSync);
            Assert.Equal(4.25f, ((float[])((object[])sync.Content)[3])[S.All.IndexOf(Cfg.VitesseMarche)]);
        }
        finally
        {
            PhotonOffline.LeaveRoom();
            // The file is rewritten before ReloadLocal so the reloaded values match the original
            // file again.
            File.WriteAllText(file, before);
            Cfg.ReloadLocal();
            Cfg.DebugSolo.Value = false;
        }
    }

    // Les points d'entree des fonctions, remplaces le temps du test par un releve des appels.
    static readonly List<string> reached = new List<string>();
    /// <summary>
    /// Harmony prefix: it records "Type.Method" of the patched method and returns false, so the
    /// original body never runs on the test's dummy payloads.
    /// </summary>
    static bool Reached(MethodBase __originalMethod)
    {
        reached.Add(__originalMethod.DeclaringType.Name + "." + __originalMethod.Name);
        return false;
    }

    /// <summary>
    /// Every entry point listed here is patched with Reached; each Routes call then expects exactly
    /// one of them to be recorded.
    /// </summary>
    static readonly (System.Type, string)[] Features =
    {
        (typeof(Dolls), "Aura"), (typeof(Generators), "OnFx"), (typeof(Minis), "OnFx"), (typeof(HostLogic), "Action"),
        (typeof(DoorRepair), "OnRequest"), (typeof(Small), "OnState"), (typeof(Souls), "OnState"), (typeof(Lamp), "OnState"),
        (typeof(Lobby), "OnSync"), (typeof(Generators), "OnSync"), (typeof(Minis), "OnSync"), (typeof(RatHoles), "OnSync"),
        (typeof(RatHoles), "HostRequest"), (typeof(RatHoles), "OnAnswer"),
        (typeof(Telsarix), "OnEvent"), (typeof(Ritual), "OnEvent"), (typeof(WallEyes), "OnEvent"), (typeof(DollParts), "OnEvent"),
        (typeof(Gore), "OnEvent"), (typeof(Crosses), "OnEvent"), (typeof(Hantise), "OnEvent"), (typeof(LoreBook), "OnEvent"),
        (typeof(Telepods), "OnEvent"), (typeof(Puppets), "OnEvent"), (typeof(Dolls), "OnEvent"), (typeof(RatBalls), "OnEvent"),
        (typeof(Dolls), "HostPossRequest"), (typeof(WallEyes), "HostRequest"), (typeof(Telepods), "HostRequest"),
        (typeof(Puppets), "HostRequest"), (typeof(RatBalls), "HostRequest"),
    };

    // L'evenement arrive par Photon (Net.OnEvent) et atteint une seule fonction, celle attendue.
    static void Routes(string feature, byte code, object data, int sender)
    {
        reached.Clear();
        // A local sender goes through Net.Send to everyone, including itself; any other sender is
        // injected as coming from that actor. In both cases nothing is handled before dispatch,
        // which the empty check confirms.
        if (sender == PhotonNetwork.LocalPlayer.ActorNumber) Net.Send(code, data, Net.ToAll, true);
        else PhotonOffline.ReceiveEvent(code, data, sender);
        Assert.Empty(reached);
        PhotonOffline.DispatchEvents();
        // Comparing with a one-element array proves that the event reached the expected function
        // and no other patched one.
        Assert.Equal(new[] { feature }, reached);
    }

    [Fact]
    public void NetworkEventsReachTheirFeatures()
    {
        Game.Boot();
        var harmony = new Harmony("tests.routing");
        PhotonOffline.JoinRoom();
        try
        {
            Player host = PhotonOffline.AddPlayer("Hote");
            host.SetCustomProperties(HasMod);
            PhotonNetwork.SetMasterClient(host);
            CreatureManager m = Game.Round();
            var spy = new HarmonyMethod(typeof(Network).GetMethod(nameof(Reached), BindingFlags.NonPublic | BindingFlags.Static));
            foreach ((System.Type t, string name) in Features) harmony.Patch(AccessTools.Method(t, name), spy);
            int me = PhotonNetwork.LocalPlayer.ActorNumber, h = host.ActorNumber;

            // Ce que l'hote envoie aux clients : le joueur local est la creature de la manche.
            PhotonOffline.ReceiveEvent(Net.EvSync, RoundStart(Plugin.Version, me, Cfg.Pack()), h);
            PhotonOffline.DispatchEvents();
            Assert.True(m.IsLocalCreature);
            // EvHidden, EvMsg, EvFx with FxCreatureWin and EvStatus are not patched, so their
            // effect is checked on the manager: actor 7 hidden, the message shown, the win flag
            // set, and stamina taken from the first float, 42.
            PhotonOffline.ReceiveEvent(Net.EvHidden, new object[] { new[] { 7 }, new int[0] }, h);
            PhotonOffline.ReceiveEvent(Net.EvMsg, new object[] { "Bonjour du reseau", 3f }, h);
            PhotonOffline.ReceiveEvent(Net.EvFx, new object[] { CreatureManager.FxCreatureWin, Vector3.zero }, h);
            PhotonOffline.ReceiveEvent(Net.EvStatus, new float[] { 42f, 100f, 0f, 0f, 0f, 0f, 1f, 0f, 0f }, h);
            PhotonOffline.DispatchEvents();
            Assert.Contains(7, m.Hidden);
            Assert.Contains("Bonjour du reseau", Messages());
            Assert.True(m.CreatureWonShown);
            Assert.Equal(42f, m.Stamina);
            Routes("Generators.OnFx", Net.EvFx, new object[] { CreatureManager.FxGenHit, Vector3.zero }, h);
            Routes("Minis.OnFx", Net.EvFx, new object[] { CreatureManager.FxMiniGrab, Vector3.zero }, h);
            Routes("Dolls.Aura", Net.EvPing, new object[] { Vector3.zero, (byte)4, 0, 5 }, h);
            Routes("Lobby.OnSync", Net.EvLobby, new object[0], h);
            Routes("Generators.OnSync", Net.EvGen, new object[0], h);
            Routes("Minis.OnSync", Net.EvMini, new object[0], h);
            Routes("RatHoles.OnSync", Net.EvHoles, new object[0], h);
            Routes("RatHoles.OnAnswer", Net.EvHoleAns, new int[0], h);
            // EvBalls is dispatched on its first element, for example 85 to Telsarix.OnEvent and 1
            // to RatBalls.OnEvent.
            foreach ((int sub, string feature) in new[] { (85, "Telsarix"), (65, "Ritual"), (63, "WallEyes"), (62, "DollParts"),
                (60, "Gore"), (51, "Crosses"), (50, "Hantise"), (40, "LoreBook"), (30, "Telepods"), (20, "Puppets"), (10, "Dolls"), (1, "RatBalls") })
                Routes(feature + ".OnEvent", Net.EvBalls, new object[] { sub }, h);
            // Un joueur qui n'est pas l'hote n'est pas ecoute.
            Player other = PhotonOffline.AddPlayer("Autre");
            // Even a valid message event is dropped when its sender is not the master client.
            PhotonOffline.ReceiveEvent(Net.EvMsg, new object[] { "Faux message", 3f }, other.ActorNumber);
            PhotonOffline.DispatchEvents();
            Assert.DoesNotContain("Faux message", Messages());

            // Ce que les joueurs envoient a l'hote : le joueur local redevient l'hote.
            PhotonNetwork.SetMasterClient(PhotonNetwork.LocalPlayer);
            Assert.True(m.IsHost);
            // The input floats from the local player are handled by the host logic: the first
            // value, 0.5, ends up in Host.InMx.
            Net.Send(Net.EvInput, new float[] { 0.5f, 1f, 90f, 0f, 0f }, Net.ToAll, false);
            PhotonOffline.DispatchEvents();
            Assert.Equal(0.5f, m.Host.InMx);
            Routes("HostLogic.Action", Net.EvAction, (byte)2, me);
            Routes("DoorRepair.OnRequest", Net.EvRepair, 3, h);
            // EvSmall is split by payload type: a bool goes to Small.OnState and a float array
            // goes to Souls.OnState.
            Routes("Small.OnState", Net.EvSmall, true, h);
            Routes("Souls.OnState", Net.EvSmall, new float[] { 1f }, h);
            Routes("Lamp.OnState", Net.EvLamp, true, h);
            Routes("RatHoles.HostRequest", Net.EvHoleReq, new int[0], h);
            // EvBallReq is dispatched on its first float, for example 95 to Dolls.HostPossRequest
            // and 1 to RatBalls.HostRequest.
            foreach ((float sub, string feature) in new[] { (95f, "Dolls.HostPossRequest"), (90f, "WallEyes.HostRequest"),
                (30f, "Telepods.HostRequest"), (20f, "Puppets.HostRequest"), (1f, "RatBalls.HostRequest") })
                Routes(feature, Net.EvBallReq, new float[] { sub }, h);
        }
        finally
        {
            // Unpatching by this instance's id removes only the spies added by this test.
            harmony.UnpatchAll("tests.routing");
            PhotonOffline.LeaveRoom();
        }
    }

    [Fact]
    public void OldConfigFilesAreMigratedOnce()
    {
        Game.Boot();
        // Cfg.Init reassigns Cfg's static fields and refills S.All, so both are saved here and
        // restored in finally; constants and readonly fields are skipped there because they cannot
        // be set.
        FieldInfo[] fields = typeof(Cfg).GetFields(BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public);
        object[] saved = fields.Select(f => f.GetValue(null)).ToArray();
        var all = new List<S>(S.All);
        string root = Path.Combine(Game.Dir, "old", "BepInEx");
        Directory.CreateDirectory(Path.Combine(root, "config"));
        string file = Path.Combine(root, "config", "Creature.cfg");
        // Old-format file with section headers, no migration flag, an attack angle of 80, a run
        // cost of 20 and three doll values.
        File.WriteAllText(file, "[2. Creature]\nAngleAttaque = 80\n[3. Endurance]\nCoutCourse = 20\n"
            + "[8f. Poupees vivantes]\nEnLiberteBase = 2\nEnLiberteParExplorateur = 0.75\nEnLiberteMax = 9\n");
        try
        {
            // Pointing the BepInEx root at the temporary folder makes Cfg.Init read and rewrite
            // this file.
            BepInEx.Paths.SetBepInExRootPath(root);
            Cfg.Init();
            // After migration, AngleAttaque 80 becomes 160, and the doll values 2 and 0.75 become
            // 3 and 1.1, while CoutCourse 20 and EnLiberteMax 9 keep the file's values.
            Assert.Equal(160f, Cfg.AngleAttaque.V);
            Assert.Equal(20f, Cfg.CoutCourse.V);   // choisie par le joueur : gardee
            Assert.Equal(3f, Cfg.PoupeesEnLiberteBase.V);
            Assert.Equal(1.1f, Cfg.PoupeesEnLiberteParExplorateur.V);
            Assert.Equal(9f, Cfg.PoupeesEnLiberteMax.V);
            Assert.True(Cfg.HantiseMigree.Value);
            string text = File.ReadAllText(file);
            Assert.Contains("AngleAttaque = 160", text);
            // The migrated value and a MigrationArc = true flag are written back to the file, and
            // that flag is what makes the migration run once.
            Assert.Contains("MigrationArc = true", text);
            // Deja migre : un 80 choisi ensuite reste 80.
            File.WriteAllText(file, text.Replace("AngleAttaque = 160", "AngleAttaque = 80"));
            // With the flag already in the file, a second Init reads the 80 as the player's choice
            // and keeps it.
            Cfg.Init();
            Assert.Equal(80f, Cfg.AngleAttaque.V);
        }
        finally
        {
            BepInEx.Paths.SetBepInExRootPath(Path.Combine(Game.Dir, "BepInEx"));
            // Restores every writable static field of Cfg, then refills S.All with the saved
            // entries, so the entries Init added during this test are removed.
            for (int i = 0; i < fields.Length; i++) if (!fields[i].IsLiteral && !fields[i].IsInitOnly) fields[i].SetValue(null, saved[i]);
            S.All.Clear();
            S.All.AddRange(all);
        }
    }
}
