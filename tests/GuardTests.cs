/*
 * Tests the plugin's session guards through the simulated host: cheaper rendering for the glasses'
 * eye cameras, resets when the board or campaign changes, the compatibility report written after a
 * board loads, and the live overlay and settings panel. Each test builds a Table, advances
 * simulated time with Host.Run or Host.Step, then reads back plugin settings, the plugin log, the
 * saved config and report files, and the host's draw and GUI records. Frame hooks the static
 * camera events around a single step to capture the quality each camera actually rendered with.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TiltFive;
using UnityEngine;
using UnityEngine.Rendering.PostProcessing;
using Xunit;

namespace TaleSpireTiltFive.Tests
{
    public class GuardTests
    {
        // Shadow distance and LOD bias each camera rendered with (seen after the plugin's pre-cull),
        // and whether they were back to the PC's after it rendered.
        private static Dictionary<Camera, (float shadow, float lod, bool restored)> Frame()
        {
            // The post-render handler reads seen[c], so it relies on onPreCull having fired for
            // the same camera earlier in the step; 150 and 2 are the PC's values, the stub
            // QualitySettings' starting ones.
            var seen = new Dictionary<Camera, (float, float, bool)>();
            Camera.CameraCallback pre = c => seen[c] = (QualitySettings.shadowDistance, QualitySettings.lodBias, false);
            Camera.CameraCallback post = c => seen[c] = (seen[c].Item1, seen[c].Item2,
                QualitySettings.shadowDistance == 150f && QualitySettings.lodBias == 2f);
            // The camera events are static, so both handlers are removed again after the one step
            // to keep later steps and other tests from writing into this dictionary.
            Camera.onPreCull += pre;
            Camera.onPostRender += post;
            Host.Step();
            Camera.onPreCull -= pre;
            Camera.onPostRender -= post;
            return seen;
        }

        /// <summary>
        /// Reads the eye's PostProcessLayer; an eye without one would make GetComponent return null
        /// and this throw.
        /// </summary>
        private static bool PostFx(Camera eye) => eye.GetComponent<PostProcessLayer>().enabled;

        [Fact]
        public void EyeCamerasRenderCheaperFromThreePlayersInAutoOnly()
        {
            // Three seats with two eyes each gives the six eye cameras; 1.1 s of simulated time
            // passes before anything is checked.
            var t = Table.Started(seats: 3);
            Host.Run(1.1f);
            var eyes = TileRenderHooks.EyeCameras.ToList();
            Assert.Equal(6, eyes.Count);
            var seen = Frame();
            // In Auto with three players every eye renders with shadow distance 25 and LOD bias
            // 0.7, and the PC's values are back once it has rendered, while the main camera keeps
            // 150 and 2 and its post-processing.
            foreach (var eye in eyes) Assert.Equal((25f, 0.7f, true), seen[eye]);
            Assert.Equal((150f, 2f, true), seen[t.Main]);
            Assert.All(eyes, e => Assert.False(PostFx(e)));
            Assert.True(t.Main.GetComponent<PostProcessLayer>().enabled);

            // EyePostProcessing brings post-processing back to the eyes without lifting the
            // cheaper shadow and LOD values.
            t.Plugin.EyePostProcessing.Value = true;
            Host.Run(1.1f);
            Assert.All(eyes, e => Assert.True(PostFx(e)));
            Assert.Equal((25f, 0.7f, true), Frame()[eyes[0]]);

            t.Plugin.EyePostProcessing.Value = false;
            // Quality mode gives the eyes full values and post-processing even with
            // EyePostProcessing off again.
            t.Plugin.PerfMode.Value = "Quality";
            Host.Run(1.1f);
            seen = Frame();
            foreach (var eye in eyes) Assert.Equal((150f, 2f, true), seen[eye]);
            Assert.All(eyes, e => Assert.True(PostFx(e)));

            // Auto with two players keeps full quality.
            t.Plugin.PerfMode.Value = "Auto";
            // Dropping seat three leaves two players; eyes[0] belongs to seat one, which stays
            // connected.
            Devices.Disconnect(PlayerIndex.Three);
            Host.Run(1.1f);
            Assert.Equal((150f, 2f, true), Frame()[eyes[0]]);
            Assert.Empty(Host.Errors);
        }

        [Fact]
        public void BoardChangesResetTheRigAndGlassesAreLogged()
        {
            var t = Table.Started();
            var rig = t.Rig;
            // The default table has two glasses, so the rig starts with four eye cameras; losing
            // seat two halves that.
            Assert.Contains("[session] eye cameras 0 -> 4: glasses (re)connected", t.Log);
            Devices.Disconnect(PlayerIndex.Two);
            Host.Run(0.6f);
            Assert.Contains("[session] eye cameras 4 -> 2: glasses disconnected", t.Log);

            rig.SetPersonal(1, true);
            // Stepping from "All levels" lands on Level 0, so a board switch has something to
            // reset.
            Assert.Equal("Level 0", rig.StepLevel(1));
            TaleSpireHost.EnterBoard("campaign-1", "board-2");
            Host.Run(0.6f);
            Assert.Contains("[session] board switched.", t.Log);
            Assert.False(rig.IsPersonal(1));
            Assert.Equal("All levels", rig.LevelText);
            // After the switch the personal view is gone, levels read "All levels" and the cut
            // plane height is back at 1000.
            Assert.Equal(1000f, CameraController.HideHeightPlaneValue);

            rig.SetPersonal(2, true);
            TaleSpireHost.EnterBoard("campaign-2", "board-3");
            Host.Run(0.6f);
            Assert.Contains("[session] campaign switched.", t.Log);
            Assert.False(rig.IsPersonal(2));

            rig.SetPersonal(1, true);
            TaleSpireHost.LeaveBoard();
            Host.Run(0.6f);
            Assert.Contains("[rig] left the board: wands reset", t.Log);
            Assert.False(rig.IsPersonal(1));
            Assert.Empty(Host.Errors);
        }

        [Fact]
        public void HealthCheckAFewSecondsAfterABoardLoadsWritesTheCompatReport()
        {
            var t = Table.Started();
            // The report sits in the config folder, named from the plugin GUID and the TaleSpire
            // version 0.9.0 that also appears inside it.
            string report = Path.Combine(t.ConfigFolder, TaleSpireTiltFivePlugin.PluginGuid + ".compat-0.9.0.txt");
            Assert.Contains("when: rig created", File.ReadAllText(report));
            // The board-load check does not run at once; within three simulated seconds it has
            // written its result.
            Assert.DoesNotContain("[health] board loaded", t.Log);
            Host.Run(3f);
            Assert.Contains("[health] board loaded: all 7 checks OK", t.Log);
            string[] lines = File.ReadAllLines(report);
            Assert.Contains("when: board loaded", lines);
            Assert.Contains("talespire: 0.9.0", lines);
            Assert.Contains("tile draw hook: ok", lines);
            Assert.Contains("levels (cut plane): ok", lines);
            Assert.Equal("health: all 7 checks OK", lines.Last());

            // A failing check is reported as FAILED, once per board.
            CutPlane.Broken = true;
            TaleSpireHost.EnterBoard("campaign-1", "board-2");
            Host.Run(4f);
            lines = File.ReadAllLines(report);
            Assert.Contains("levels (cut plane): FAILED", lines);
            Assert.Equal("health: 1 of 7 checks failed: levels (cut plane)", lines.Last());
            // Four seconds on the new board still yield one line for it: two boards, two "[health]
            // board loaded" lines.
            Assert.Equal(2, t.Log.Split('\n').Count(l => l.Contains("[health] board loaded")));
        }

        [Fact]
        public void OverlayAndSettingsPanelChangeSettingsLiveAndSaveThem()
        {
            var t = Table.Started();
            // F3 flips the overlay on and writes the change to the config file straight away.
            Table.Key(KeyCode.F3);
            Assert.True(t.Plugin.ShowOverlay.Value);
            Assert.Contains("ShowOverlay = true", File.ReadAllText(t.Cfg));
            Assert.Contains(Host.GuiTexts, s => s.Contains("(F3 to hide)") && s.Contains("P1 left") && s.Contains("players: P1, P2"));

            Table.Key(KeyCode.F2);
            Assert.Contains("Tilt Five settings (F2 to close)", Host.GuiTexts);
            Assert.Equal(4, Host.Sliders.Count);
            // Sliders: tile size, zoom (log2), board height, cull radius.
            Host.SetSlider(0, 3.01f);
            Host.SetSlider(1, 1f);
            Host.SetSlider(3, 40.2f);
            // Wide culling starts on, so this click turns it off, as the asserts below confirm.
            Host.Click(" Wide culling (render tiles outside the PC view)");
            Host.Step();
            Host.Step();
            Assert.Equal(3f, t.Plugin.TileSizeCm.Value);
            Assert.Equal(2f, t.Plugin.BoardZoom.Value, 3);
            Assert.Equal(40f, t.Plugin.CullRadius.Value);
            Assert.False(TileRenderHooks.WideCulling);
            // One tile is 3 cm at zoom 2: 200/3 world units per metre.
            Assert.Equal(200f / 3f, t.Rig.BoardFor(0).GetComponent<GameBoard>().localScale, 2);
            string cfg = File.ReadAllText(t.Cfg);
            // Carriage returns are stripped so the trailing "\n" matches a whole line whatever the
            // line endings.
            Assert.Contains("TileSizeCm = 3\n", cfg.Replace("\r", ""));
            Assert.Contains("CullRadius = 40\n", cfg.Replace("\r", ""));
            Assert.Contains("WideCulling = false", cfg);

            Host.Click("Close");
            Host.Step();
            Table.Key(KeyCode.F3);
            Host.Step();
            // With the panel closed and the overlay hidden again, no GUI text is drawn in the last
            // step.
            Assert.Empty(Host.GuiTexts);
            Assert.False(t.Plugin.ShowOverlay.Value);
            Assert.Empty(Host.Errors);
        }
    }
}
