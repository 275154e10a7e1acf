/*
 * Drives the plugin's wand features end to end through the Table harness: each test starts a game
 * with glasses connected, moves wands by aiming their tips at world points and stepping simulated
 * time, then checks mini positions, the board transform, menu rows, flash text, saved config
 * files, the log and the dice tray. The helpers build on one another: Aim sets a pose, a short run
 * lets the rig take it in, then the trigger or a click acts on whatever is pointed at. Engine and
 * device state is shared and reset by Table.Load, and the assembly attribute keeps the tests from
 * running in parallel.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using TiltFive;
using UnityEngine;
using Xunit;
using Btn = TiltFive.Input.WandButton;

namespace TaleSpireTiltFive.Tests
{
    public class WandTests
    {
        // Points the seat's wand at the mini's middle and pulls the trigger (held).
        static void Grab(int seat, CreatureBoardAsset mini)
        {
            // The 0.3 s run lets the rig register the new aim before the trigger goes down; the
            // trigger stays held, so the mini stays carried until Release.
            Table.Aim(seat, mini.transform.position + Vector3.up * 0.5f);
            Host.Run(0.3f);
            Devices.SetTrigger((PlayerIndex)seat, 1f);
            Host.Run(0.2f);
        }

        static void Release(int seat, Vector3 at)
        {
            // Aims while the trigger is still held, so the carried mini follows to the drop point
            // before it is let go; the last 0.2 s lets the drop settle before anything is
            // asserted.
            Table.Aim(seat, at);
            Host.Run(0.3f);
            Devices.SetTrigger((PlayerIndex)seat, 0f);
            Host.Run(0.2f);
        }

        /// <summary>
        /// Searches inactive objects too; Single throws on no match or on several, so a renamed or
        /// duplicated object fails the test.
        /// </summary>
        static T Under<T>(Table t, string name) where T : Component =>
            t.Rig.GetComponentsInChildren<T>(true).Single(x => x.name == name);

        /// <summary>
        /// Inactive objects are included so the menu can be found while it is closed.
        /// </summary>
        static GameObject Menu(Table t, int seat) =>
            t.Rig.GetComponentsInChildren<Transform>(true).Single(x => x.name == "T5 Menu P" + seat).gameObject;

        // The labels of the menu's visible rows, top-down.
        static string[] Rows(Table t, int seat) => Menu(t, seat).GetComponentsInChildren<TextMesh>()
            .Where(x => x.name == "Label").Select(x => x.text).ToArray();

        /// <summary>
        /// Only active labels are searched, so a hidden row cannot be clicked; the label's parent
        /// is returned so aiming targets the row rather than its text.
        /// </summary>
        static Transform Row(Table t, int seat, string label) => Menu(t, seat).GetComponentsInChildren<TextMesh>()
            .Single(x => x.name == "Label" && x.text == label).transform.parent;

        static void ClickRow(Table t, int seat, string label)
        {
            Table.Aim(seat, Row(t, seat, label).position);
            Host.Run(0.2f);
            Table.Click(seat);
        }

        static void ClickAt(int seat, Vector3 at)
        {
            Table.Aim(seat, at);
            Host.Run(0.3f);
            Table.Click(seat);
        }

        /// <summary>
        /// Each line has the form "creatureId=seat", as the ownership assertions below read it.
        /// </summary>
        static string OwnersFile(Table t) => Path.Combine(t.ConfigFolder, TaleSpireTiltFivePlugin.PluginGuid + ".owners.txt");

        [Fact]
        public void MiniIsCarriedToALegalSpotOrPutBackOverItsGhost()
        {
            var t = Table.Started();
            Grab(1, t.Aria);
            Assert.True(t.Aria.IsHeld);
            // Tiles sit on integer coordinates, so (4.2, 3.7) snaps to the tile centre (4.5, 3.5).
            Release(1, new Vector3(4.2f, 0f, 3.7f));
            Assert.False(t.Aria.IsHeld);
            Assert.Equal(new Vector3(4.5f, 0f, 3.5f), t.Aria.transform.position);

            // Off the grid, then released near where it was lifted: back exactly there, not snapped.
            t.Aria.transform.position = new Vector3(4.3f, 0f, 3.3f);
            Grab(1, t.Aria);
            Assert.True(t.Aria.IsHeld);
            Release(1, new Vector3(4.6f, 0f, 3.4f));
            Assert.False(t.Aria.IsHeld);
            Assert.Equal(new Vector3(4.3f, 0f, 3.3f), t.Aria.transform.position);
            Assert.Contains("Player 1 put 'Aria' back.", t.Log);
            Assert.Empty(Host.Errors);
        }

        [Fact]
        public void PlayerSeatIsRefusedAMiniItDoesNotOwn()
        {
            var t = Table.Started();
            // Cleared so that only the refusal's haptic pulses are counted: exactly two, with
            // those exact values.
            Devices.Impulses.Clear();
            Grab(2, t.Borin);
            Assert.False(t.Borin.IsHeld);
            Assert.Equal("Not your mini", t.Flash(2).text);
            Assert.True(t.Flash(2).gameObject.activeSelf);
            Assert.Equal(2, Devices.Impulses.Count(i => i == (PlayerIndex.Two, 0.2f, 0.02f)));
            // The flash is the seat's own: only its eyes show it.
            var flash = t.Flash(2).GetComponent<MeshRenderer>();
            // Seat 2's left eye sees the flash renderer and seat 1's does not.
            Assert.True(Table.Saw(Glasses.GetLeftEye(PlayerIndex.Two), flash));
            Assert.False(Table.Saw(Glasses.GetLeftEye(PlayerIndex.One), flash));

            // Dropping over Borin's own spot leaves it in place before the restriction is turned
            // off.
            Release(2, t.Borin.transform.position);
            t.Plugin.RestrictToOwnMinis.Value = false;
            Grab(2, t.Borin);
            Assert.True(t.Borin.IsHeld);
            // The GM clicking a mini another seat carries leaves it with that seat.
            Grab(1, t.Borin);
            Release(2, new Vector3(2.5f, 0f, -2.5f));
            Devices.SetTrigger(PlayerIndex.One, 0f);
            Host.Run(0.2f);
            Assert.False(t.Borin.IsHeld);
            Assert.Equal(new Vector3(2.5f, 0f, -2.5f), t.Borin.transform.position);
        }

        [Fact]
        public void GmDragsRotatesAndZoomsTheTableBoardAndAPlayerCannot()
        {
            var t = Table.Started();
            // The shared table board, which both seats see until one unlocks a personal view.
            Transform board = t.Rig.BoardFor(0);

            // Player seat 2 holds button One with the stick pushed, yet the board's angle and zoom
            // do not move.
            Devices.SetButton(PlayerIndex.Two, Btn.One, true);
            Devices.SetStick(PlayerIndex.Two, new Vector2(1f, 1f));
            Host.Run(0.3f);
            Assert.Equal(0f, board.eulerAngles.y);
            Assert.Equal(1f, t.Plugin.BoardZoom.Value);

            Vector3 start = board.position;
            // Trigger down at start+(-2,0,-3) and up at start+(1,0,-1) moves the pointer by (+3,
            // +2) on x and z; the board moves the opposite way, by (-3, -2), to one decimal place.
            // Dragging also turns FollowCamera off.
            Table.Aim(1, start + new Vector3(-2f, 0f, -3f));
            Host.Run(0.2f);
            Devices.SetTrigger(PlayerIndex.One, 1f);
            Host.Run(0.1f);
            Release(1, start + new Vector3(1f, 0f, -1f));
            Assert.Equal(-3f, board.position.x - start.x, 1);
            Assert.Equal(-2f, board.position.z - start.z, 1);
            Assert.False(t.Plugin.FollowCamera.Value);

            // Half a second of the GM's stick at (1, 1) with One held turns the board 25–35
            // degrees and brings zoom down into 0.6–0.75.
            Devices.SetButton(PlayerIndex.One, Btn.One, true);
            Devices.SetStick(PlayerIndex.One, new Vector2(1f, 1f));
            Host.Run(0.5f);
            Assert.InRange(board.eulerAngles.y, 25f, 35f);
            Assert.InRange(t.Plugin.BoardZoom.Value, 0.6f, 0.75f);
        }

        [Fact]
        public void LostGlassesPutTheCarriedMiniBackAndLockTheSeat()
        {
            var t = Table.Started();
            Grab(1, t.Aria);
            // The new aim comes before the glasses drop; the trigger is released only after the
            // seat is locked, so the mini returns to its lift point (0.5, 0, 0.5) rather than the
            // aimed spot, and seat 2 is told.
            Table.Aim(1, new Vector3(4.2f, 0f, 3.7f));
            Host.Run(0.3f);
            Devices.DropGlasses(PlayerIndex.One);
            Host.Run(0.7f);
            Devices.SetTrigger(PlayerIndex.One, 0f);
            Host.Run(0.2f);
            Assert.False(t.Aria.IsHeld);
            Assert.Equal(new Vector3(0.5f, 0f, 0.5f), t.Aria.transform.position);
            Assert.Contains("Player 1's glasses lost: input locked", t.Log);
            Assert.Equal("Player 1's glasses lost", t.Flash(2).text);
        }

        [Fact]
        public void T5ButtonOpensTheSeatsOwnMenuWhoseRowsRun()
        {
            var t = Table.Started();
            Table.Press(1, Btn.T5);
            GameObject gm = Menu(t, 1);
            Assert.True(gm.activeSelf);
            // The GM's rows in order; a player seat gets the short list checked further down.
            Assert.Equal(new[] { "Level up", "Level down", "All levels  (now)", "Follow PC camera: on",
                "Seat chips: shown", "Everyone to the table view", "Set party start here",
                "Roll d20 (hidden)", "Roll d20", "Close" }, Rows(t, 1));
            Renderer card = gm.GetComponentsInChildren<Renderer>().First();
            // The menu card is seen by seat 1's right eye only, not by seat 2 and not by the PC's
            // main camera.
            Assert.True(Table.Saw(Glasses.GetRightEye(PlayerIndex.One), card));
            Assert.False(Table.Saw(Glasses.GetRightEye(PlayerIndex.Two), card));
            Assert.False(Table.Saw(t.Main, card));

            ClickRow(t, 1, "Level up");
            Assert.Equal(2.25f, CameraController.HideHeightPlaneValue, 3);
            Assert.Contains("All levels  (now: Level 0)", Rows(t, 1));
            // Beside the card, level with a row, is not on it.
            ClickAt(1, Row(t, 1, "Close").TransformPoint(new Vector3(-12f, 0f, 0f)));
            Assert.True(gm.activeSelf);
            ClickRow(t, 1, "Close");
            Assert.False(gm.activeSelf);

            Table.Press(2, Btn.T5);
            Assert.Equal(new[] { "Unlock my own view", "Roll d20", "Close" }, Rows(t, 2));
            // Unlocking gives seat 2 a personal board, and the top row becomes the way back.
            ClickRow(t, 2, "Unlock my own view");
            Assert.True(t.Rig.IsPersonal(2));
            Assert.Equal("Back to the table view", Rows(t, 2)[0]);
            Assert.Empty(Host.Errors);
        }

        [Fact]
        public void GmChipsAssignOwnersThatOutliveARestart()
        {
            var t = Table.Started();
            // Picking chip P2 and then clicking Borin assigns Borin to seat 2, shows it in the
            // flash and writes it to the owners file.
            ClickAt(1, Under<Transform>(t, "T5 Chip P2").position);
            ClickAt(1, t.Borin.transform.position + Vector3.up * 0.5f);
            Assert.Equal("Borin: player 2", t.Flash(1).text);
            Assert.Contains(t.Borin.CreatureId + "=2", File.ReadAllLines(OwnersFile(t)));
            // Hiding the chips drops the held chip: the next mini click is a plain pick-up.
            Table.Press(1, Btn.T5);
            ClickRow(t, 1, "Seat chips: shown");
            ClickRow(t, 1, "Close");
            ClickAt(1, t.Borin.transform.position + Vector3.up * 0.5f);
            // Only the start of the put message is matched; with chips hidden, the click lifts and
            // drops Borin, and the ownership line remains.
            Assert.Contains("Player 1 put 'Borin' ", t.Log);
            Assert.Contains(t.Borin.CreatureId + "=2", File.ReadAllLines(OwnersFile(t)));

            // A new Table on the same folder reloads the plugin. Seat 2 was refused Borin under
            // the default config in an earlier test, so the grab succeeding here shows that
            // ownership was read back from the file.
            t = new Table(t.Game).Load().Board();
            Devices.Connect(PlayerIndex.One);
            Devices.Connect(PlayerIndex.Two);
            Host.Run(0.7f);
            Grab(2, t.Borin);
            Assert.True(t.Borin.IsHeld);
            Release(2, new Vector3(2.5f, 0f, -2.5f));

            // The "none" chip clears ownership, and Borin's id leaves the file.
            ClickAt(1, Under<Transform>(t, "T5 Chip none").position);
            ClickAt(1, t.Borin.transform.position + Vector3.up * 0.5f);
            Assert.DoesNotContain(t.Borin.CreatureId.ToString(), File.ReadAllText(OwnersFile(t)));
        }

        [Fact]
        public void GmSetsThePartyStartAndGathersThePlayersMinisThere()
        {
            var t = Table.Started();
            var wands = t.Rig.GetComponent<WandInteraction>();
            // Owners are set directly, without chips, so both minis count as seat 2's party.
            wands.SetOwner(t.Aria, 2);
            wands.SetOwner(t.Borin, 2);
            var start = new Vector3(-3.3f, -0.2f, -4.2f);
            Table.Aim(1, start);
            Host.Run(0.2f);
            Table.Press(1, Btn.T5);
            // The gather row appears only once a start point exists for the board.
            Assert.DoesNotContain("Gather party at start", Rows(t, 1));

            ClickRow(t, 1, "Set party start here");
            string saved = File.ReadAllLines(Path.Combine(t.ConfigFolder, TaleSpireTiltFivePlugin.PluginGuid + ".startpoints.txt"))
                .Single(l => l.StartsWith("board-1="));
            // Substring(8) strips the "board-1=" key; the invariant culture matches the saved
            // decimal points. Only x and z are checked, since y was aimed below the floor.
            float[] v = saved.Substring(8).Split(',').Select(x => float.Parse(x, CultureInfo.InvariantCulture)).ToArray();
            Assert.Equal(start.x, v[0], 2);
            Assert.Equal(start.z, v[2], 2);
            ClickRow(t, 1, "Gather party at start");
            Host.Run(0.2f);
            Assert.Equal("Party gathered (2)", t.Flash(1).text);
            var spots = new[] { t.Aria, t.Borin }.Select(m => m.transform.position).ToArray();
            // Each mini gets its own tile centre within 1.8 of the start on the floor plane;
            // hidden, unowned Lurker stays where it was.
            Assert.NotEqual(spots[0], spots[1]);
            foreach (Vector3 p in spots)
            {
                Assert.InRange(Vector3.Distance(Table.Flat(p), Table.Flat(start)), 0f, 1.8f);
                Assert.Equal(0.5f, p.x - Mathf.Floor(p.x));
                Assert.Equal(0.5f, p.z - Mathf.Floor(p.z));
            }
            Assert.Equal(new Vector3(-3.5f, 0f, 2.5f), t.Lurker.transform.position);
        }

        [Fact]
        public void D20IsThrownForAllOrForTheGmAndABadRollIsRefused()
        {
            var t = Table.Started();
            var tray = GUIManager.DiceTray;
            Table.Press(1, Btn.T5);
            // Rolls are kept in click order: the public one under "P1", the hidden one under "GM";
            // the flash shows the latest.
            ClickRow(t, 1, "Roll d20");
            ClickRow(t, 1, "Roll d20 (hidden)");
            Assert.Equal(2, tray.Rolls.Count);
            Assert.Equal(("P1", "1d20", false), (tray.Rolls[0].Name, tray.Rolls[0].Roll, tray.Rolls[0].GmOnly));
            Assert.Equal(("GM", "1d20", true), (tray.Rolls[1].Name, tray.Rolls[1].Roll, tray.Rolls[1].GmOnly));
            Assert.All(tray.Rolls, r => Assert.InRange(r.Total, 1, 20));
            Assert.Equal("Rolling 1d20 (hidden)", t.Flash(1).text);

            var session = t.Rig.GetComponent<SessionFeatures>();
            string done = null;
            // Roll is called directly with a malformed formula; the callback gets text starting
            // with "!", and the tray is neither loaded nor given a third roll.
            session.StartCoroutine(session.Roll("2x7", "P1", false, r => done = r));
            Host.Run(0.1f);
            Assert.StartsWith("!", done);
            Assert.Null(tray.Loaded);
            Assert.Equal(2, tray.Rolls.Count);
        }
    }
}
