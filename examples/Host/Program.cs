// Example host: dotnet run --project examples/Host -- [frames] [KEY@FRAME[+HOLD] ...] [--level run|menu|lobbymenu|lobby|shop|arena] [--dir DIR]
// e.g. "600 F11@60+320 H@400 F8@450": F11 held 5 s from frame 60, then H and F8 tapped.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

int frames = 600;
string dir = Path.Combine(Directory.GetCurrentDirectory(), "host-run");
string start = "run";
// Each press holds the key, the frame it goes down on and how many frames it stays down. Without
// "+HOLD" the hold is 1, so the key is released on the very next frame.
var presses = new List<(KeyCode key, int at, int hold)>();
for (int i = 0; i < args.Length; i++)
{
    if (args[i] == "--dir") dir = Path.GetFullPath(args[++i]);
    else if (args[i] == "--level") start = args[++i];
    else if (int.TryParse(args[i], out int n)) frames = n;
    else
    {
        // Splitting on both '@' and '+' turns "F11@60+320" into "F11", "60" and "320". The key
        // name is matched ignoring case.
        string[] k = args[i].Split('@', '+');
        presses.Add((Enum.Parse<KeyCode>(k[0], true), int.Parse(k[1]), k.Length > 2 ? int.Parse(k[2]) : 1));
    }
}

StandInGame.Boot(dir);
EngineLoop.Step();
// Any value not listed here, including the default "run", selects RunLevel.
StandInGame.Go(start switch
{
    "menu" => StandInGame.MainMenu, "lobbymenu" => StandInGame.LobbyMenu, "lobby" => StandInGame.Lobby, "shop" => StandInGame.Shop,
    "arena" => StandInGame.Arena, _ => StandInGame.RunLevel,
});
EngineLoop.BeforeFrame += frame =>
{
    // With F11@60+320, frame 60 presses F11 and frame 380 releases it.
    foreach (var p in presses)
    {
        if (frame == p.at) Input.Press(p.key);
        if (frame == p.at + p.hold) Input.Release(p.key);
    }
};
EngineLoop.Run(frames);

var m = NorteRix.CreatureManager.I;
// m is tested before its members are read, so a missing manager prints false, actor 0 and
// "absente".
Console.WriteLine($"-- {frames} images ; niveau {RunManager.instance.levelCurrent?.name} ; manche active : {m && m.Active}"
    + $" ; creature : acteur {(m ? m.CreatureActor : 0)} ; Robe : {(m && m.Monster ? "trouvee" : "absente")}"
    + $" ; joueurs : {GameDirector.instance.PlayerList.Count}");
