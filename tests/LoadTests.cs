/*
 * Tests plugin start-up and shutdown: the config file with its defaults, the native
 * TiltFiveNative.dll placed in the game's folder, the tile render hooks, waiting for a board
 * camera, a second start over an edited config, release of the native plugin on quit, verbose
 * diagnostics and the hotkeys' input fallback. Each test loads a Table, optionally with config
 * text, optionally adds a board, advances simulated time and checks the log, the files on disk and
 * static flags of the TiltFive and hook classes.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using TiltFive;
using UnityEngine;
using Xunit;

namespace TaleSpireTiltFive.Tests
{
    public class LoadTests
    {
        /// <summary>
        /// The text is escaped so brackets and dots match literally; unescaped, "[status] players="
        /// would read as a character class.
        /// </summary>
        private static int Count(string log, string text) => Regex.Matches(log, Regex.Escape(text)).Count;

        /// <summary>
        /// The library's place in the game: the data folder's Plugins/x86_64.
        /// </summary>
        private static string Native => Path.Combine(Application.dataPath, "Plugins", "x86_64", "TiltFiveNative.dll");

        [Fact]
        public void PluginLoadsWithItsConfigLibraryHooksAndWaitsForABoard()
        {
            // Both hook flags are cleared first, so the assert after loading proves that loading
            // set them.
            TileRenderHooks.CullHookOk = TileRenderHooks.DrawHookOk = false;
            var t = new Table().Load();
            string cfg = File.ReadAllText(t.Cfg);
            // Each expected line must end with "\n", so it matches a whole line, not a prefix of a
            // longer value.
            foreach (string line in new[] { "[Scale]", "TileSizeCm = 2.54", "BoardZoom = 1", "[Board]", "BoardHeight = -0.2",
                "FollowCamera = true", "[Performance]", "Mode = Auto", "EyeLodBias = 0.7", "[Display]", "ShowOverlay = false",
                "MirrorCommandBuffers = true", "[Rendering]", "CullRadius = 80", "[Players]", "PlayerCount = 4", "GmSeat = 1",
                "[Levels]", "LevelStep = 2.5", "LevelCutHeight = 2.25", "[Debug]", "VerboseDiagnostics = true" })
                Assert.Contains(line + "\n", cfg.Replace("\r", ""));
            // TaleSpireHost.Start switched Unity logging off.
            Assert.True(Debug.unityLogger.logEnabled);
            // The bytes 1, 2, 3 are the plugin's own copy, now present in the game's folder.
            Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(Native));
            Assert.False(NativePlugin.DetectedMissingDLL);
            Assert.True(TileRenderHooks.CullHookOk && TileRenderHooks.DrawHookOk);

            // No board: the cameras are listed once every 15 s (at 0, 15 and 30 s) and no rig is built.
            Host.Run(40f);
            Assert.Equal(3, Count(t.Log, "Waiting for a board camera"));
            Assert.Null(t.Rig);
            t.Board();
            Assert.NotNull(t.Rig);
            // Once the rig exists the camera listing stops: the count stays at three.
            Assert.Equal(3, Count(t.Log, "Waiting for a board camera"));
            Assert.Empty(Host.Errors);
        }

        [Fact]
        public void SecondStartKeepsEditedValuesRefusesAnUnknownModeAndRenewsTheLibrary()
        {
            var t = new Table().Load();
            // A one-byte file stands for a different library, so the second start has to replace
            // it.
            File.WriteAllBytes(Native, new byte[] { 9 });
            string edited = File.ReadAllText(t.Cfg).Replace("BoardZoom = 1", "BoardZoom = 2.5").Replace("Mode = Auto", "Mode = Turbo");
            // The second Table reuses the first one's game folder and loads the edited config
            // text.
            var again = new Table(t.Game).Load(edited);
            Assert.Equal(2.5f, again.Plugin.BoardZoom.Value);
            // An unknown mode read from the file falls back to Auto, and setting it at runtime is
            // refused the same way; the file is then rewritten with Auto.
            Assert.Equal("Auto", again.Plugin.PerfMode.Value);
            again.Plugin.PerfMode.Value = "Turbo";
            Assert.Equal("Auto", again.Plugin.PerfMode.Value);
            string cfg = File.ReadAllText(t.Cfg);
            Assert.Contains("BoardZoom = 2.5", cfg);
            Assert.Contains("Mode = Auto", cfg);
            // A different library in the game's folder is replaced by the plugin's copy.
            Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(Native));
            Assert.Contains("Replaced the different TiltFiveNative.dll", again.Log);
        }

        [Fact]
        public void QuitReleasesTheNativePluginUnlessItsLibraryWasMissing()
        {
            new Table().Load();
            Host.Quit();
            Assert.True(NativePlugin.Unloaded);

            // Without the library, loading logs where it looked, flags it as missing and carries
            // on; quitting then leaves Unloaded false.
            var missing = new Table(native: false).Load();
            Assert.True(NativePlugin.DetectedMissingDLL);
            Assert.Contains("TiltFiveNative.dll is neither beside the plugin nor in", missing.Log);
            // Loading went on.
            Assert.Contains("TaleSpire Tilt Five 1.0.0 loading", missing.Log);
            Host.Quit();
            Assert.False(NativePlugin.Unloaded);
        }

        [Fact]
        public void VerboseDiagnosticsLogCamerasAtRigCreationAndStatusEvery30s()
        {
            var t = Table.Started();
            string log = t.Log;
            Assert.Contains("[cam] 'Main Camera' active=True", log);
            Assert.Contains("[ctrl] CameraController in Assembly-CSharp", log);
            // One status line comes at rig creation and a second after 30 s; "P1+ P2+" shows both
            // default seats connected.
            Assert.Equal(1, Count(log, "[status] players="));
            Host.Run(30.5f);
            log = t.Log;
            Assert.Equal(2, Count(log, "[status] players="));
            Assert.Contains("[status] players=[P1+ P2+] service=Compatible", log);
            Assert.Contains("[status] full quality", log);

            // With VerboseDiagnostics off, 31 s bring no camera, controller or status lines, but
            // the rig still reports ready.
            var quiet = Table.Started(cfg: "[Debug]\nVerboseDiagnostics = false\n");
            Host.Run(31f);
            Assert.DoesNotContain("[cam]", quiet.Log);
            Assert.DoesNotContain("[ctrl]", quiet.Log);
            Assert.DoesNotContain("[status]", quiet.Log);
            Assert.Contains("[rig] ready", quiet.Log);
        }

        [Fact]
        public void HotkeysFallBackToTheLegacyInputAndReadNothingWhenItThrows()
        {
            var t = Table.Started();
            try
            {
                // With no keyboard under the new input system, F9 is read through legacy input and
                // turns camera follow off.
                Host.KeyboardPresent = false;
                Host.NewInputSystemOnly = false;
                Table.Key(KeyCode.F9);
                Assert.False(t.Plugin.FollowCamera.Value);

                // When legacy input is made to throw, F9 and F3 read nothing: follow stays off,
                // the overlay stays hidden, and neither the rig update nor the session guard logs
                // an error.
                Host.NewInputSystemOnly = true;
                Table.Key(KeyCode.F9);
                Table.Key(KeyCode.F3);
                Assert.False(t.Plugin.FollowCamera.Value);
                Assert.False(t.Plugin.ShowOverlay.Value);
                Assert.DoesNotContain("Rig update:", t.Log);
                Assert.DoesNotContain("Session guard:", t.Log);
                Assert.Empty(Host.Errors);
            }
            finally
            {
                Host.KeyboardPresent = true;
                Host.NewInputSystemOnly = true;
                // The host flags are static and Keys keeps a private static legacyBroken, so all
                // three are put back for later tests.
                typeof(Keys).GetField("legacyBroken", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
            }
        }
    }
}
