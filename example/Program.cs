// The start: does the host's part with the stand-ins in stubs/. It lays out a game folder with the
// plugin, starts the stand-in game on a small board, loads the plugin through the BepInEx chain
// loader, connects two players' glasses and wands, runs a few seconds of frames and quits. The
// plugin's log goes to the console and to BepInEx/LogOutput.log in the game folder.
using System;
using System.IO;
using BepInEx.Bootstrap;
using TiltFive;
using UnityEngine;

string game = Path.Combine(AppContext.BaseDirectory, "game");
string plugins = Path.Combine(game, "BepInEx", "plugins");
Directory.CreateDirectory(plugins);
File.Copy(Path.Combine(AppContext.BaseDirectory, "TaleSpireTiltFive.dll"), Path.Combine(plugins, "TaleSpireTiltFive.dll"), true);
// A blank placeholder for the Tilt Five native library that ships beside the plugin.
File.WriteAllBytes(Path.Combine(plugins, "TiltFiveNative.dll"), new byte[0]);
Console.WriteLine("Game folder: " + game);

TaleSpireHost.Start(game);
Chainloader.Initialize(game);
Chainloader.Start();

Console.WriteLine("-- the game opens a board");
TaleSpireHost.EnterBoard("5d3c1f0a-campaign", "9b27e4c8-board");
TaleSpireHost.SetGm(true);
for (int x = -6; x < 6; x++)
    for (int z = -6; z < 6; z++)
        TaleSpireHost.AddTile(new Vector3(x, 0f, z));
TaleSpireHost.AddMini("Aria", new Vector3(0.5f, 0f, 0.5f));
TaleSpireHost.AddMini("Borin", new Vector3(2.5f, 0f, -1.5f));
TaleSpireHost.AddMini("Lurker", new Vector3(-2.5f, 0f, 1.5f), hiddenByGm: true);
Host.Run(2f);

Console.WriteLine("-- two players put on their glasses");
Devices.Connect(PlayerIndex.One);
Devices.Connect(PlayerIndex.Two);
Host.Run(4f);

Console.WriteLine("-- quit");
Host.Quit();
Console.WriteLine("Config and log left in " + Path.Combine(game, "BepInEx"));
