/*
 * Tests the rig the plugin builds on TaleSpire's game camera: its components, one eye camera pair
 * per connected pair of glasses, the table board that follows the camera and the hotkeys that move
 * and scale it, the tile draws sent to each eye, hiding of hidden minis from non-GM eyes, personal
 * boards, levels through the cut plane, and the initiative ring with its flashes. Every test
 * starts a Table with a number of connected glasses, acts on the rig, the plugin settings or the
 * simulated TaleSpire host, steps time and compares positions, draw counts and render records
 * taken by Host.
 */
using System.IO;
using System.Linq;
using TiltFive;
using UnityEngine;
using UnityEngine.Rendering.PostProcessing;
using Xunit;

namespace TaleSpireTiltFive.Tests
{
    public class RigTests
    {
        /// <summary>
        /// Passes when the two points are less than 1e-3 apart and prints both otherwise.
        /// </summary>
        private static void Near(Vector3 expected, Vector3 actual) =>
            Assert.True((expected - actual).magnitude < 1e-3f, $"expected {expected}, got {actual}");

        // Where a camera's forward ray meets the plane y.
        private static Vector3 LookPoint(Camera c, float y)
        {
            Vector3 p = c.transform.position, f = c.transform.forward;
            // Solves p.y + t * f.y = y for t: a camera at height 3 with f.y = -0.5 meets y = -0.2
            // at t = 6.4. A level forward gives f.y = 0 and a non-finite point.
            return p + f * ((y - p.y) / f.y);
        }

        /// <summary>
        /// Counts the instanced draws the stub Graphics recorded for the camera, one per tile
        /// drawn.
        /// </summary>
        private static int DrawsFor(Camera c) => Host.Draws.Count(d => d.Camera == c);

        /// <summary>
        /// Seat numbers are cast straight to PlayerIndex, so seat 3 is PlayerIndex.Three.
        /// </summary>
        private static Camera Eye(int seat, bool left = true) =>
            left ? Glasses.GetLeftEye((PlayerIndex)seat) : Glasses.GetRightEye((PlayerIndex)seat);

        [Fact]
        public void RigIsBuiltWithItsPartsOnTheGameCamera()
        {
            var t = new Table().Load().Board();
            var rig = t.Rig;
            Assert.Single(Object.FindObjectsOfType<TaleSpireRig>());
            Assert.Same(t.Main, rig.PcCamera);
            // The eye template is kept disabled while the spectator camera renders.
            Assert.False(GameObject.Find("T5 Eye Template").GetComponent<Camera>().enabled);
            Assert.True(GameObject.Find("T5 Spectator").GetComponent<Camera>().enabled);
            // The rig carries five GameBoards and is set up for four players.
            Assert.Equal(5, rig.GetComponentsInChildren<GameBoard>().Length);
            Assert.Equal(4u, rig.GetComponentInChildren<TiltFiveManager2>().supportedPlayerCount);
            Assert.NotNull(rig.GetComponent<PerfTuning>());
            Assert.True(rig.GetComponent<HiddenCreatureFilter>().enabled);
            Assert.NotNull(rig.GetComponent<WandInteraction>());
            Assert.NotNull(rig.GetComponent<SessionFeatures>());
            Assert.True(rig.GetComponentInChildren<SessionGuard>().isActiveAndEnabled);
            Assert.Same(t.Main, TileRenderHooks.MainCamera);
            // The tile hooks use the game camera, and their separate culling camera is disabled so
            // it never renders on its own.
            Assert.False(TileRenderHooks.CullCamera.enabled);
            Assert.Contains("[health] rig created", t.Log);
            Assert.Empty(Host.Errors);
        }

        [Fact]
        public void GlassesGetEyeCamerasThatLookLikeTaleSpiresCamera()
        {
            var t = Table.Started(2);
            for (int seat = 1; seat <= 2; seat++)
                foreach (var eye in new[] { Eye(seat), Eye(seat, false) })
                {
                    // Each eye maps back to its seat, is listed for the tile hooks, renders
                    // without occlusion culling or stereo, has exactly one PostProcessLayer
                    // triggered by the main camera's transform, and renders with the TsCutCaps
                    // buffer.
                    Assert.Equal(seat, SeatCameras.SeatOf(eye));
                    Assert.Contains(eye, TileRenderHooks.EyeCameras);
                    Assert.False(eye.useOcclusionCulling);
                    Assert.Equal(StereoTargetEyeMask.None, eye.stereoTargetEye);
                    var layer = Assert.Single(eye.GetComponents<PostProcessLayer>());
                    Assert.Same(t.Main.transform, layer.volumeTrigger);
                    Assert.Contains("TsCutCaps", Host.Renders.Single(r => r.Camera == eye).Buffers);
                }
            // The left eye carries as many command buffers as the game camera.
            Assert.Equal(t.Main.commandBufferCount, Eye(1).commandBufferCount);

            // Glasses that connect later get the camera's look as it is then; dropped ones go.
            t.Main.clearFlags = CameraClearFlags.SolidColor;
            t.Main.allowHDR = false;
            var gone = Eye(2);
            Devices.Connect(PlayerIndex.Three);
            Devices.Disconnect(PlayerIndex.Two);
            Host.Run(0.1f);
            // Unity's overloaded == reports the destroyed eye as null, and SeatOf gives 0 for it.
            Assert.True(gone == null);
            Assert.Equal(0, SeatCameras.SeatOf(gone));
            // The list keeps seat order, left eye before right.
            Assert.Equal(new[] { Eye(1), Eye(1, false), Eye(3), Eye(3, false) }, TileRenderHooks.EyeCameras);
            Assert.Equal(CameraClearFlags.SolidColor, Eye(3).clearFlags);
            Assert.False(Eye(3).allowHDR);
            Assert.Single(Eye(3).GetComponents<PostProcessLayer>());
            Assert.Contains("TsHideVolumeCommands", Host.Renders.Single(r => r.Camera == Eye(3, false)).Buffers);
            Assert.Empty(Host.Errors);

            // PlayerCount = 1 serves seat 1 only.
            t = new Table().Load("[Players]\nPlayerCount = 1\n").Board();
            Devices.Connect(PlayerIndex.One);
            Devices.Connect(PlayerIndex.Two);
            Host.Run(0.2f);
            Assert.Equal(2, TileRenderHooks.EyeCameras.Count);
            Assert.Null(Eye(2));
        }

        [Fact]
        public void TableBoardFollowsTheCameraAndTheHotkeysChangeIt()
        {
            var t = Table.Started(1);
            var board = t.Rig.BoardFor(0);
            var game = board.GetComponent<GameBoard>();
            // The board sits where the camera's forward ray meets BoardHeight, -0.2 by default,
            // and moves with the camera.
            Near(LookPoint(t.Main, -0.2f), board.position);
            t.Main.transform.position += new Vector3(3f, 0f, 1f);
            Host.Step();
            Near(LookPoint(t.Main, -0.2f), board.position);
            // A camera looking above the horizon leaves the board where it was.
            Vector3 was = board.position;
            // Pitching up by 20 degrees points the ray above the horizon, so there is no ground
            // point and the board stays put.
            t.Main.transform.rotation = Quaternion.Euler(-20f, 0f, 0f);
            Host.Step();
            Near(was, board.position);

            // F9 turns follow off and saves it; moving and turning the camera then leaves position
            // and yaw unchanged.
            Table.Key(KeyCode.F9);
            Assert.False(t.Plugin.FollowCamera.Value);
            Assert.Contains("FollowCamera = false", File.ReadAllText(t.Cfg));
            t.Main.transform.position += new Vector3(-5f, 0f, 0f);
            t.Main.transform.rotation = Quaternion.Euler(45f, 90f, 0f);
            Host.Step();
            Near(was, board.position);
            Assert.Equal(0f, board.eulerAngles.y, 2);

            // F10 aligns the yaw once.
            Table.Key(KeyCode.F10);
            // The one-time align copies the camera's yaw of 90; a later turn to 150 is not
            // followed.
            Assert.Equal(90f, board.eulerAngles.y, 2);
            t.Main.transform.rotation = Quaternion.Euler(45f, 150f, 0f);
            Host.Step();
            Assert.Equal(90f, board.eulerAngles.y, 2);

            // Holding Home for 0.5 s raises the board from -0.2 to about 0.3, and the board's
            // height matches the setting.
            Host.Press(KeyCode.Home);
            Host.Run(0.5f);
            Host.Release(KeyCode.Home);
            Host.Step();
            Assert.Equal(0.3f, t.Plugin.BoardHeight.Value, 1);
            Assert.Equal(t.Plugin.BoardHeight.Value, board.position.y, 4);

            Host.Press(KeyCode.PageUp);
            Host.Run(0.7f);
            Host.Release(KeyCode.PageUp);
            Host.Step();
            // 0.7 s of PageUp takes zoom from 1 to about 2; the board scale is 100 * zoom / 2.54,
            // about 78.74 at zoom 2.
            float zoom = t.Plugin.BoardZoom.Value;
            Assert.Equal(2f, zoom, 1);
            Assert.Equal(1f / 2.54f * zoom * 100f, game.localScale, 3);
            Host.Press(KeyCode.PageDown);
            Host.Run(5f);
            Host.Release(KeyCode.PageDown);
            Host.Step();
            // Five seconds of PageDown end exactly at 0.125, so zoom stops there instead of
            // shrinking further.
            Assert.Equal(0.125f, t.Plugin.BoardZoom.Value, 4);

            var spectator = GameObject.Find("T5 Spectator").GetComponent<Camera>();
            // F11 hides the preview and the spectator is not rendered; a second F11 brings it back
            // enabled.
            Table.Key(KeyCode.F11);
            Assert.False(t.Plugin.ShowPreview.Value);
            Assert.DoesNotContain(Host.Renders, r => r.Camera == spectator);
            Table.Key(KeyCode.F11);
            Assert.True(spectator.enabled);
            Assert.Empty(Host.Errors);
        }

        [Fact]
        public void TileDrawsReachTheEyesAndWideCullingFollowsTheSettings()
        {
            // No glasses yet, so only the game camera draws tiles.
            var t = Table.Started(0);
            t.Main.transform.position = new Vector3(-6f, 3f, -6f);
            t.Main.transform.LookAt(new Vector3(-4f, 0f, -4f));
            Host.Step();
            var planes = GeometryUtility.CalculateFrustumPlanes(t.Main);
            int inView = 0;
            // Counts the tiles of the 16 x 16 grid of unit tiles, tops at y 0, that the game
            // camera's frustum touches; the view is set so this lies between 1 and 200.
            for (int x = -8; x < 8; x++)
                for (int z = -8; z < 8; z++)
                    if (GeometryUtility.TestPlanesAABB(planes, new Bounds(new Vector3(x + 0.5f, -0.5f, z + 0.5f), Vector3.one))) inView++;
            Assert.InRange(inView, 1, 200);
            // No glasses: TaleSpire's own frustum.
            Assert.Equal(inView, DrawsFor(t.Main));

            Devices.Connect(PlayerIndex.One);
            Devices.Connect(PlayerIndex.Two);
            Host.Run(0.1f);
            Assert.Equal(4, TileRenderHooks.EyeCameras.Count);
            // With glasses connected and wide culling on, all 256 tiles are drawn for the game
            // camera and for every eye.
            Assert.Equal(256, DrawsFor(t.Main));
            foreach (var eye in TileRenderHooks.EyeCameras) Assert.Equal(256, DrawsFor(eye));

            // Wide culling off gives every eye the game camera's frustum count.
            t.Plugin.WideCulling.Value = false;
            Host.Step();
            Assert.Equal(inView, DrawsFor(t.Main));
            foreach (var eye in TileRenderHooks.EyeCameras) Assert.Equal(inView, DrawsFor(eye));

            // CullRadius 2 (times the zoom) around the board at about (-3.87, -3.87): 5 x 5 tiles, then 9 x 9.
            t.Plugin.WideCulling.Value = true;
            t.Plugin.CullRadius.Value = 2f;
            Host.Step();
            Assert.Equal(25, DrawsFor(t.Main));
            // The radius applies to each eye as well: seat two's left eye draws the same 25 tiles.
            Assert.Equal(25, DrawsFor(Eye(2)));
            t.Plugin.BoardZoom.Value = 2f;
            Host.Step();
            Assert.Equal(81, DrawsFor(t.Main));
            Assert.Empty(Host.Errors);
        }

        [Fact]
        public void HiddenMinisStayOutOfNonGmEyes()
        {
            var t = Table.Started(2);
            // A hide volume around Borin and the show-hidden toggle set the GM-style view on the
            // PC.
            TaleSpireHost.AddHideVolume(new Bounds(t.Borin.transform.position, Vector3.one * 2f));
            TaleSpireHost.SetShowHidden(true);
            Host.Run(0.6f);
            Renderer lurker = t.Lurker.GetComponentInChildren<Renderer>(), borin = t.Borin.GetComponentInChildren<Renderer>();
            Camera player = Eye(2), gm = Eye(1, false);

            // The player's eye sees neither the hidden Lurker nor Borin inside the hide volume,
            // yet sees Aria, and renders with show-hidden 0 and without the hide-volume buffer.
            Assert.False(Table.Saw(player, lurker));
            Assert.False(Table.Saw(player, borin));
            Assert.True(Table.Saw(player, t.Aria.GetComponentInChildren<Renderer>()));
            var seen = Host.Renders.Single(r => r.Camera == player);
            Assert.Equal(0f, seen.ShowOverride);
            Assert.DoesNotContain("TsHideVolumeCommands", seen.Buffers);

            // The GM's right eye and the PC camera see both, render with show-hidden 1 and keep
            // the hide-volume buffer.
            foreach (var cam in new[] { gm, t.Main })
            {
                Assert.True(Table.Saw(cam, lurker));
                Assert.True(Table.Saw(cam, borin));
                var r = Host.Renders.Single(x => x.Camera == cam);
                Assert.Equal(1f, r.ShowOverride);
                Assert.Contains("TsHideVolumeCommands", r.Buffers);
            }
            // Everything is put back after the eye rendered.
            Assert.True(lurker.enabled);
            // The hide-volume buffer removed for the player's render is back on that camera
            // afterwards.
            Assert.Contains(player.GetCommandBuffers(UnityEngine.Rendering.CameraEvent.BeforeForwardAlpha), b => b.name == "TsHideVolumeCommands");

            // Turning HideHiddenFromPlayers off lets the player see the Lurker.
            t.Plugin.HideHiddenFromPlayers.Value = false;
            Host.Step();
            Assert.True(Table.Saw(player, lurker));
            Assert.Empty(Host.Errors);
        }

        [Fact]
        public void PlayerTakesAPersonalViewAndComesBackToTheTable()
        {
            var t = Table.Started(2);
            var rig = t.Rig;
            Transform table = rig.BoardFor(0);
            // A personal board is a new transform starting at the table board's position and zoom,
            // while seat one stays on the table.
            rig.SetPersonal(2, true);
            Transform own = rig.BoardFor(2);
            Assert.NotSame(table, own);
            Assert.Same(table, rig.BoardFor(1));
            Near(table.position, own.position);
            Assert.Equal(rig.ZoomFor(0), rig.ZoomFor(2));

            Glasses.TryGetPose(PlayerIndex.One, out Pose one);
            Glasses.TryGetPose(PlayerIndex.Two, out Pose two);
            // Moving seat two's board by five units moves only seat two's pose, by the same
            // offset.
            own.position += new Vector3(5f, 0f, 0f);
            Host.Step();
            Glasses.TryGetPose(PlayerIndex.One, out Pose oneNow);
            Glasses.TryGetPose(PlayerIndex.Two, out Pose twoNow);
            Near(one.position, oneNow.position);
            Near(two.position + new Vector3(5f, 0f, 0f), twoNow.position);

            // A per-seat zoom of 2 doubles that seat's world units per cm without touching
            // BoardZoom; the board scale is that value times 100.
            rig.SetZoomFor(2, 2f);
            Host.Step();
            Assert.Equal(1f, t.Plugin.BoardZoom.Value);
            Assert.Equal(2f * rig.WorldPerCm(1), rig.WorldPerCm(2), 5);
            Assert.Equal(rig.WorldPerCm(2) * 100f, own.GetComponent<GameBoard>().localScale, 3);

            // Moving one's own board leaves the camera follow on; moving the table board stops it.
            rig.BoardMovedBy(2);
            Assert.True(rig.FollowCamera);
            rig.BoardMovedBy(1);
            Assert.False(rig.FollowCamera);

            // Everyone back at the table shares its board, so seat two's pose matches seat one's
            // again.
            rig.EveryoneToTable();
            Host.Step();
            Assert.False(rig.IsPersonal(2));
            Assert.Same(table, rig.BoardFor(2));
            Glasses.TryGetPose(PlayerIndex.Two, out twoNow);
            Near(oneNow.position, twoNow.position);
            Assert.Empty(Host.Errors);
        }

        [Fact]
        public void LevelsMoveTaleSpiresCutPlane()
        {
            var t = Table.Started(1);
            var rig = t.Rig;
            // The PC's own cut height 7 is what ClearLevel restores.
            CameraController.SetHidePlaneHeight(7f);
            // Level n cuts at LevelCutHeight + n * LevelStep: level 0 at 2.25, level 1 at 2.25 +
            // 2.5 = 4.75.
            Assert.Equal("Level 0", rig.StepLevel(1));
            Assert.Equal(2.25f, CameraController.HideHeightPlaneValue, 4);
            Assert.Equal("Level 1", rig.StepLevel(1));
            Assert.Equal(4.75f, CameraController.HideHeightPlaneValue, 4);
            rig.StepLevel(-1);
            // Stepping down from level 0 stays on Level 0.
            Assert.Equal("Level 0", rig.StepLevel(-1));
            Assert.Equal(2.25f, CameraController.HideHeightPlaneValue, 4);
            Assert.Equal("All levels", rig.ClearLevel());
            Assert.Equal(7f, CameraController.HideHeightPlaneValue);

            // A cut plane that fails keeps the storey it was on.
            rig.StepLevel(1);
            CutPlane.Broken = true;
            // With the cut plane broken, stepping returns a message starting with "!" and the rig
            // stays on its level; after ClearLevel a step still fails the same way.
            Assert.StartsWith("!", rig.StepLevel(1));
            Assert.Equal("Level 0", rig.LevelText);
            rig.ClearLevel();
            Assert.StartsWith("!", rig.StepLevel(1));
        }

        [Fact]
        public void TurnRingAndFlashesFollowTheInitiative()
        {
            var t = Table.Started(2);
            // Seat two owns Borin, which decides who gets the "Your turn" flash.
            t.Rig.GetComponent<WandInteraction>().SetOwner(t.Borin, 2);
            var ring = GameObject.Find("T5 Turn Ring").GetComponent<LineRenderer>();
            TaleSpireHost.SetInitiative(t.Aria, t.Borin);
            Host.Run(0.5f);
            Assert.True(ring.enabled);
            // The test takes ring points 0 and 24 as opposite, so their flat midpoint is the
            // ring's centre under the creature.
            Near(Table.Flat(t.Aria.transform.position), Table.Flat(ring.GetPosition(0) + ring.GetPosition(24)) / 2f);
            // Seat one sees every turn; seat two's flash stays hidden while it is not its
            // creature's turn.
            Assert.Equal("Turn: Aria", t.Flash(1).text);
            Assert.False(t.Flash(2).gameObject.activeSelf);

            int pulses = Devices.Impulses.Count(i => i.player == PlayerIndex.Two);
            TaleSpireHost.NextTurn();
            Host.Run(0.8f);
            Near(Table.Flat(t.Borin.transform.position), Table.Flat(ring.GetPosition(0) + ring.GetPosition(24)) / 2f);
            Assert.Equal("Turn: Borin", t.Flash(1).text);
            Assert.True(t.Flash(2).gameObject.activeSelf);
            Assert.Equal("Your turn: Borin", t.Flash(2).text);
            // Borin's turn shows seat two its own flash and sends it two more haptic impulses.
            Assert.Equal(pulses + 2, Devices.Impulses.Count(i => i.player == PlayerIndex.Two));

            // A creature hidden from the players gets no ring.
            TaleSpireHost.SetInitiative(t.Lurker);
            Host.Run(0.5f);
            Assert.False(ring.enabled);
            Assert.Equal("Turn: Lurker", t.Flash(1).text);
            Assert.Empty(Host.Errors);
        }
    }
}
