using System;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using HarmonyLib;
using TaleSpireTiltFive;
using TiltFive;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TaleSpireTiltFive.Tests
{
    // The host's part, as the example plays it: a game folder with the plugin, the stand-in game
    // on a small board, the plugin loaded by the BepInEx chain loader, and glasses on the table.
    internal class Table
    {
        internal readonly string Game;
        internal TaleSpireTiltFivePlugin Plugin;
        internal CreatureBoardAsset Aria, Borin, Lurker;

        internal string ConfigFolder => Path.Combine(Game, "BepInEx", "config");
        internal string Cfg => Path.Combine(ConfigFolder, TaleSpireTiltFivePlugin.PluginGuid + ".cfg");
        internal string Log => File.ReadAllText(Path.Combine(Game, "BepInEx", "LogOutput.log"));
        internal TaleSpireRig Rig => UnityEngine.Object.FindObjectOfType<TaleSpireRig>();
        internal Camera Main => Camera.main;
        // The seat's toast, shown beside its wand.
        internal TextMesh Flash(int seat) =>
            Rig.GetComponentsInChildren<TextMesh>(true).Single(x => x.name == "T5 Flash P" + seat);

        internal Table(string game = null, bool native = true)
        {
            Game = game ?? Path.Combine(Path.GetTempPath(), "ts-t5-tests", Guid.NewGuid().ToString("N"));
            string plugins = Path.Combine(Game, "BepInEx", "plugins");
            Directory.CreateDirectory(plugins);
            File.Copy(typeof(TaleSpireTiltFivePlugin).Assembly.Location, Path.Combine(plugins, "TaleSpireTiltFive.dll"), true);
            if (native) File.WriteAllBytes(Path.Combine(plugins, "TiltFiveNative.dll"), new byte[] { 1, 2, 3 });
        }

        // Loads the plugin in a fresh engine; the board is opened separately.
        internal Table Load(string cfg = null)
        {
            Host.Reset();
            Devices.Reset();
            new Harmony(TaleSpireTiltFivePlugin.PluginGuid).UnpatchAll(TaleSpireTiltFivePlugin.PluginGuid);
            CutPlane.Broken = false;
            TaleSpireHost.Start(Game);
            Chainloader.Initialize(Game);
            if (cfg != null) File.WriteAllText(Cfg, cfg);
            Chainloader.Start();
            Plugin = (TaleSpireTiltFivePlugin)Chainloader.PluginInfos[TaleSpireTiltFivePlugin.PluginGuid].Instance;
            return this;
        }

        // The GM opens a board with a floor, two player minis and one the GM hid; the rig gets built.
        internal Table Board(string board = "board-1")
        {
            TaleSpireHost.EnterBoard("campaign-1", board);
            TaleSpireHost.SetGm(true);
            for (int x = -8; x < 8; x++)
                for (int z = -8; z < 8; z++)
                    TaleSpireHost.AddTile(new Vector3(x, 0f, z));
            Aria = TaleSpireHost.AddMini("Aria", new Vector3(0.5f, 0f, 0.5f));
            Borin = TaleSpireHost.AddMini("Borin", new Vector3(3.5f, 0f, -2.5f));
            Lurker = TaleSpireHost.AddMini("Lurker", new Vector3(-3.5f, 0f, 2.5f), true);
            Host.Run(1.2f);
            return this;
        }

        internal static Table Started(int seats = 2, string cfg = null)
        {
            var table = new Table().Load(cfg).Board();
            for (int s = 1; s <= seats; s++) Devices.Connect((PlayerIndex)s);
            Host.Run(0.7f);
            return table;
        }

        // Puts the seat's wand tip on the line from its glasses to the point, as a player points.
        internal static void Aim(int seat, Vector3 world)
        {
            var p = (PlayerIndex)seat;
            Glasses.TryGetPose(p, out Pose eye);
            Vector3 dir = (world - eye.position).normalized;
            Transform board = UnityEngine.Object.FindObjectOfType<TaleSpireRig>().BoardFor(seat);
            float scale = board.GetComponent<GameBoard>().localScale;
            Vector3 tip = eye.position + dir * (0.3f * scale);
            Quaternion toBoard = Quaternion.Inverse(board.rotation);
            Devices.SetWandPose(p, toBoard * (tip - board.position) / scale, Quaternion.LookRotation(toBoard * dir));
        }

        // Trigger in, two frames, out, two frames.
        internal static void Click(int seat)
        {
            Devices.SetTrigger((PlayerIndex)seat, 1f);
            Host.Step();
            Host.Step();
            Devices.SetTrigger((PlayerIndex)seat, 0f);
            Host.Step();
            Host.Step();
        }

        internal static void Press(int seat, TiltFive.Input.WandButton button)
        {
            Devices.SetButton((PlayerIndex)seat, button, true);
            Host.Step();
            Devices.SetButton((PlayerIndex)seat, button, false);
            Host.Step();
        }

        internal static void Key(KeyCode key)
        {
            Host.Press(key);
            Host.Step();
            Host.Release(key);
            Host.Step();
        }

        internal static Vector3 Flat(Vector3 v) => new Vector3(v.x, 0f, v.z);

        // The renderers each camera had switched on when it rendered last frame.
        internal static bool Saw(Camera cam, Renderer r) =>
            Host.Renders.Single(x => x.Camera == cam).Enabled.Contains(r);
    }
}
