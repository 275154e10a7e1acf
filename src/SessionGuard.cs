/*
 * Probes the game and Tilt Five APIs that the plugin depends on, storing each pass/fail in Health
 * and a one-line summary in HealthLine. Every probe is wrapped so that a throw counts as a
 * failure. Update polls board and eye-camera state twice a second, logs transitions, and queues a
 * delayed re-check on each new board. Camera pre-cull and post-render callbacks time each camera,
 * and a ring buffer holds recent frame times. OnGUI draws the F3 overlay and the F2 settings
 * window, and the window writes straight to the plugin's config entries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx.Logging;
using UnityEngine;

namespace TaleSpireTiltFive {

    // Version-drift guard and small live UI.
    //
    // Everything leaning on the game is resolved by reflection, so a TaleSpire or Tilt Five
    // update can silently switch any single feature off. This class runs the checks, logs the
    // outcome, and re-checks a few seconds after a board is loaded. A failing check only
    // switches its feature off; it does not stop the plugin.
    //
    // It also notices glasses connecting after the board was already up and keeps the settings
    // panel and overlay.
    internal class SessionGuard : MonoBehaviour {

        /// <summary>
        /// Update and the panel dereference this without a null check, so it must be assigned
        /// before the first Update; OnEnable alone tolerates null.
        /// </summary>
        internal TaleSpireTiltFivePlugin Plugin;
        /// <summary>
        /// May be null; every use goes through a null-conditional or a preceding null test.
        /// </summary>
        internal IRigControl Rig;
        internal WandInteraction Wands;
        /// <summary>
        /// The overlay lists seats 1 through this value.
        /// </summary>
        internal int PlayerCount = 4;

        // (check name, ok) from the last run.
        internal readonly List<KeyValuePair<string, bool>> Health = new List<KeyValuePair<string, bool>>();
        /// <summary>
        /// Replaced on every run; the overlay and the panel show it as is.
        /// </summary>
        internal string HealthLine = "not run yet";

        // Board / glasses watching.
        private object lastBoard;
        private string lastCampaign;
        private bool lastInBoard;
        private float nextWatch;
        private bool healthRunForBoard;
        /// <summary>
        /// -1 means no baseline yet, so the first glasses poll records the count without logging a
        /// change.
        /// </summary>
        private int knownEyes = -1;
        /// <summary>
        /// Counts exceptions caught in Update; only the first ten are logged.
        /// </summary>
        private int errors;

        // Frame-time overlay.
        private readonly float[] frames = new float[240];
        private int frameIndex;
        private int frameFilled;
        private readonly Dictionary<Camera, System.Diagnostics.Stopwatch> camWatch
            = new Dictionary<Camera, System.Diagnostics.Stopwatch>();
        /// <summary>
        /// Smoothed CPU milliseconds per camera, filled by CamStop.
        /// </summary>
        private readonly Dictionary<Camera, float> camMs = new Dictionary<Camera, float>();
        private bool showOverlay;

        // F2 panel.
        private bool showPanel;
        /// <summary>
        /// GUI.Window returns the dragged rect, which is stored back here so the window keeps its
        /// position.
        /// </summary>
        private Rect panelRect = new Rect(20, 80, 380, 470);
        /// <summary>
        /// Built lazily inside OnGUI, since GUI.skin can only be read during a GUI pass.
        /// </summary>
        private GUIStyle box;

        internal void RunHealthCheck(string when) {
            // Cleared first so Health and HealthLine reflect only this run.
            Health.Clear();

            Check("tile draw hook", () => TileRenderHooks.DrawHookOk);
            Check("wide culling hook", () => TileRenderHooks.CullHookOk);
            Check("creature moves (Pickup/Drop/FindLegalDropPos)",
                () => HasMethods(typeof(CreatureBoardAsset), "Pickup", "Drop", "FindLegalDropPos"));
            Check("hidden-creature state",
                () => typeof(CreatureBoardAsset).GetProperty("IsExplicitlyHidden") != null);
            Check("hidden areas (hide volumes)",
                () => typeof(CreatureBoardAsset).GetMember("ShaderStateRef").Length > 0
                      && typeof(CreatureBoardAsset).Assembly.GetType("HideVolumeManager") != null
                      && PlayerVisibility.VolumeApiOk);
            Check("levels (cut plane)", () => CutPlane.TryGet(out _));
            // Passes when CanEdit reports no reason, whatever it returns.
            Check("TaleSpire GM mode", () => { TaleSpireOps.CanEdit(out var why); return why == null; });

            int failed = Health.Count(h => !h.Value);
            // Example: with 7 checks and the last two failing, this reads "2 of 7 checks failed:
            // levels (cut plane), TaleSpire GM mode".
            HealthLine = failed == 0
                ? $"all {Health.Count} checks OK"
                : $"{failed} of {Health.Count} checks failed: " +
                  string.Join(", ", Health.Where(h => !h.Value).Select(h => h.Key));

            var log = TaleSpireTiltFivePlugin.Log;
            string detail = string.Join(" | ", Health.Select(h => h.Key + " " + (h.Value ? "ok" : "FAILED")));

            // Record the outcome for this TaleSpire build.
            Installer.WriteCompatReport(when, Health, HealthLine);

            if (failed == 0)
                log.LogInfo($"[health] {when}: {HealthLine}. {detail}");
            else
                log.LogWarning($"[health] {when}: {HealthLine}. Those features are switched off; the rest keep working. {detail}");
        }

        /// <summary>
        /// An exception from a probe is recorded as a failure, so one broken probe never stops the
        /// remaining checks.
        /// </summary>
        private void Check(string name, Func<bool> test) {
            bool ok;
            try { ok = test(); } catch { ok = false; }
            Health.Add(new KeyValuePair<string, bool>(name, ok));
        }

        /// <summary>
        /// Matches by name only, across instance, static, public and non-public methods; every
        /// listed name must be found, and any overload counts.
        /// </summary>
        private static bool HasMethods(Type t, params string[] names) =>
            names.All(n => t.GetMethods(System.Reflection.BindingFlags.Instance |
                                        System.Reflection.BindingFlags.Static |
                                        System.Reflection.BindingFlags.Public |
                                        System.Reflection.BindingFlags.NonPublic)
                            .Any(m => m.Name == n));

        private void Update() {
            try {
                // Board and glasses polling is throttled to every 0.5 s, while key handling and
                // frame sampling run every frame.
                if (Time.unscaledTime >= nextWatch) {
                    nextWatch = Time.unscaledTime + 0.5f;
                    WatchBoard();
                    WatchGlasses();
                }

                if (Keys.Pressed(KeyCode.F3)) {
                    showOverlay = !showOverlay;
                    // Persisting the toggle lets OnEnable restore the overlay state next session.
                    Plugin.ShowOverlay.Value = showOverlay;
                }
                if (Keys.Pressed(KeyCode.F2)) showPanel = !showPanel;

                SampleFrame();
            } catch (Exception e) {
                if (errors++ < 10)
                    TaleSpireTiltFivePlugin.Log.LogWarning("Session guard: " + e.Message);
            }
        }

        // Board lifetime: entering, leaving and switching boards or campaigns.
        //
        // These reads are isolated in their own non-inlined methods: against a different TaleSpire
        // build a member can be missing, and then the read throws to its caller's catch and the
        // guard simply concludes "not in a board".
        private void WatchBoard() {
            // Each read has its own try, so one failing read leaves only its own value at the
            // default; the board is read only while in a board.
            bool inBoard = false; object board = null; string campaign = null;
            try { inBoard = ReadInBoard(); } catch { }
            try { board = inBoard ? ReadBoard() : null; } catch { }
            try { campaign = ReadCampaign(); } catch { }

            // Entering a board does not notify the rig; only leaving or switching does.
            if (inBoard && !lastInBoard) {
                TaleSpireTiltFivePlugin.Log.LogInfo(
                    "[session] entered a board" + (campaign != null ? $" (campaign {Short(campaign)})" : "") + ".");
                healthRunForBoard = false;
            } else if (!inBoard && lastInBoard) {
                TaleSpireTiltFivePlugin.Log.LogInfo("[session] left the board.");
                Rig?.OnBoardChanged("left the board");
            } else if (inBoard && lastBoard != null && board != lastBoard) {
                // A campaign change is reported as such even when the board also changed.
                string why = campaign != lastCampaign ? "campaign switched" : "board switched";
                TaleSpireTiltFivePlugin.Log.LogInfo("[session] " + why + ".");
                Rig?.OnBoardChanged(why);
                healthRunForBoard = false;
            }

            // A few seconds in, once the game has finished settling the new board.
            if (inBoard && !healthRunForBoard && board != null) {
                // Set before scheduling so the 0.5 s poll does not queue another check; waiting
                // for a non-null board means a failed board read postpones the check instead of
                // spending it.
                healthRunForBoard = true;
                // Invoke runs DelayedHealth on this component after 3 s of scaled game time.
                Invoke(nameof(DelayedHealth), 3f);
            }

            // Saved for the next poll's transition tests.
            lastInBoard = inBoard;
            lastBoard = board;
            lastCampaign = campaign;
        }

        private void DelayedHealth() { RunHealthCheck("board loaded"); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static bool ReadInBoard() => BoardSessionManager.InBoard;
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static object ReadBoard() => BoardSessionManager.Board;
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static string ReadCampaign() => CampaignSessionManager.Id.ToString();

        /// <summary>
        /// Keeps log lines short by showing only the first 8 characters of the campaign id.
        /// </summary>
        private static string Short(string s) => s.Length > 8 ? s.Substring(0, 8) : s;

        // Glasses coming and going, seen as a change in the eye camera count (checked at 2 Hz).
        private void WatchGlasses() {
            // No rig counts as zero cameras, so a rig being cleared logs as a disconnect.
            int eyes = Rig?.EyeCameraCount ?? 0;
            // Example: a count going from 2 to 4 logs as a reconnect, and from 4 to 2 as a
            // disconnect.
            if (knownEyes >= 0 && eyes != knownEyes) {
                if (eyes > knownEyes)
                    TaleSpireTiltFivePlugin.Log.LogInfo(
                        $"[session] eye cameras {knownEyes} -> {eyes}: glasses (re)connected; " +
                        "new cameras get the lighting and tile hooks.");
                else
                    TaleSpireTiltFivePlugin.Log.LogInfo(
                        $"[session] eye cameras {knownEyes} -> {eyes}: glasses disconnected or reconnecting.");
            }
            knownEyes = eyes;
        }

        // Frame timing via camera pre-cull/post-render, giving CPU cost per camera.
        private void OnEnable() {
            // Without a plugin reference yet, the overlay starts hidden.
            showOverlay = Plugin != null && Plugin.ShowOverlay.Value;
            Camera.onPreCull += CamStart;
            Camera.onPostRender += CamStop;
        }

        private void OnDisable() {
            Camera.onPreCull -= CamStart;
            Camera.onPostRender -= CamStop;
        }

        private void SampleFrame() {
            // Example: after 300 frames, frameIndex is 300 % 240 = 60 and frameFilled is 240, so
            // the buffer holds the latest 240 deltas.
            frames[frameIndex] = Time.unscaledDeltaTime;
            frameIndex = (frameIndex + 1) % frames.Length;
            frameFilled = Mathf.Min(frameFilled + 1, frames.Length);
        }

        private void CamStart(Camera cam) {
            // Timing runs only while the overlay is shown; camMs keeps its last values while it is
            // hidden.
            if (!showOverlay || cam == null) return;
            if (!camWatch.TryGetValue(cam, out var sw))
                camWatch[cam] = sw = new System.Diagnostics.Stopwatch();
            sw.Restart();
        }
        private void CamStop(Camera cam) {
            if (!showOverlay || cam == null) return;
            if (!camWatch.TryGetValue(cam, out var sw)) return;
            // Time from this camera's pre-cull to its post-render, i.e. the CPU side of its
            // render.
            float ms = (float)sw.Elapsed.TotalMilliseconds;
            // Exponential moving average with weight 0.1: an old value of 4 ms and a new sample of
            // 6 ms give 4.2 ms.
            camMs[cam] = camMs.TryGetValue(cam, out var old) ? Mathf.Lerp(old, ms, 0.1f) : ms;
        }

        internal string FrameSummary() {
            if (frameFilled == 0) return "";
            // Sorts a copy of the filled slots; slot order in the ring buffer does not matter for
            // these statistics.
            var sorted = frames.Take(frameFilled).OrderBy(x => x).ToArray();
            float avg = sorted.Average();
            // Index 228 of 240 samples; with 10 samples, 9.5 truncates to 9, the last element, and
            // Min keeps the index in range.
            float p95 = sorted[Mathf.Min(sorted.Length - 1, (int)(sorted.Length * 0.95f))];
            float worst = sorted[sorted.Length - 1];
            // FPS comes from the average delta, e.g. 12.5 ms gives 80 fps; the Max guard avoids
            // dividing by zero.
            return $"{1f / Mathf.Max(0.0001f, avg):0} fps  avg {avg * 1000:0.0} ms  " +
                   $"p95 {p95 * 1000:0.0} ms  worst {worst * 1000:0.0} ms";
        }

        private void OnGUI() {
            if (!showOverlay && !showPanel) return;
            if (box == null) {
                box = new GUIStyle(GUI.skin.box) {
                    alignment = TextAnchor.UpperLeft, fontSize = 14, wordWrap = true,
                    richText = true
                };
            }

            if (showOverlay) DrawOverlay();
            // 2037 is the window id; DrawPanel is the window's content callback.
            if (showPanel) panelRect = GUI.Window(2037, panelRect, DrawPanel, "Tilt Five settings (F2 to close)");
        }

        // CPU cost per eye, ordered by seat.
        private void DrawOverlay() {
            var lines = new List<string>();

            // Only active eye cameras are listed, grouped by seat and then by camera name.
            var eyes = camMs.Where(kv => kv.Key != null && kv.Key.isActiveAndEnabled)
                            .ToList()
                            .Where(kv => SeatCameras.IsEye(kv.Key))
                            .OrderBy(kv => SeatCameras.SeatOf(kv.Key))
                            .ThenBy(kv => kv.Key.name)
                            .ToList();

            lines.Add("<b>Tilt Five</b>  (F3 to hide)");
            lines.Add(FrameSummary());

            if (Rig?.PcCamera != null && camMs.TryGetValue(Rig.PcCamera, out float pc))
                lines.Add($"PC view: {pc:0.0} ms CPU");

            foreach (var kv in eyes)
                lines.Add($"P{SeatCameras.SeatOf(kv.Key)} {(kv.Key.name.StartsWith("Left") ? "left " : "right")}: {kv.Value:0.0} ms CPU");

            if (eyes.Count > 0)
                lines.Add($"all eyes: {eyes.Sum(kv => kv.Value):0.0} ms CPU");

            var players = Enumerable.Range(1, PlayerCount)
                .Where(p => { try { return TiltFive.Player.IsConnected((TiltFive.PlayerIndex)p); } catch { return false; } })
                .ToList();
            lines.Add("players: " + (players.Count > 0
                ? string.Join(", ", players.Select(p => "P" + p)) : "none"));
            lines.Add("health: " + HealthLine);

            string text = string.Join("\n", lines.Where(l => !string.IsNullOrEmpty(l)));
            // Height is 22 px per line plus 12 px padding, counting empty lines too: 7 lines give
            // 166 px.
            float h = 22f * lines.Count + 12;
            // Bottom-left.
            GUI.Box(new Rect(10, Screen.height - h - 10, 360, h), text, box);
        }

        // Live tuning (F2); changes apply at once and are saved.
        private void DrawPanel(int id) {
            var p = Plugin;
            GUILayout.Label("Changes apply live and are saved to the config.");

            GUILayout.Label($"Tile size on the board: {p.TileSizeCm.Value:0.00} cm");
            float newSize = GUILayout.HorizontalSlider(p.TileSizeCm.Value, 1.5f, 5f);
            // Tolerance thresholds keep a slider resting at its current value from rewriting the
            // config on every GUI pass.
            if (Mathf.Abs(newSize - p.TileSizeCm.Value) > 0.005f) {
                // Snaps to 0.05 cm steps (2.37 becomes 2.35), then the rig rescales to the new
                // size.
                p.TileSizeCm.Value = Mathf.Round(newSize * 20f) / 20f;
                Rig?.ApplyScale();
            }

            GUILayout.Label($"Zoom: {p.BoardZoom.Value:0.00}x (more = more map on the board)");
            // The slider works in log2 space, so -3 to 4 spans 0.125x to 16x, and each notch has
            // the same ratio effect at any zoom.
            float logZoom = GUILayout.HorizontalSlider(Mathf.Log(p.BoardZoom.Value, 2f), -3f, 4f);
            float newZoom = Mathf.Pow(2f, logZoom);
            // Applied only when the change exceeds 1 percent of the current zoom; the unrounded
            // value goes to the rig.
            if (Mathf.Abs(newZoom - p.BoardZoom.Value) / p.BoardZoom.Value > 0.01f)
                Rig?.SetZoomLive(newZoom);

            GUILayout.Label($"Board height: {p.BoardHeight.Value:0.00} tiles");
            float newHeight = GUILayout.HorizontalSlider(p.BoardHeight.Value, -2f, 2f);
            if (Mathf.Abs(newHeight - p.BoardHeight.Value) > 0.005f)
                p.BoardHeight.Value = Mathf.Round(newHeight * 100f) / 100f;

            GUILayout.Label($"Cull radius: {p.CullRadius.Value:0} tiles (lower = faster, may clip far tiles)");
            float newRadius = GUILayout.HorizontalSlider(p.CullRadius.Value, 20f, 200f);
            if (Mathf.Abs(newRadius - p.CullRadius.Value) > 0.5f)
                p.CullRadius.Value = Mathf.Round(newRadius);

            GUILayout.Space(6);
            p.FollowCamera.Value = GUILayout.Toggle(p.FollowCamera.Value, " Table board follows the PC camera");

            bool wide = GUILayout.Toggle(p.WideCulling.Value, " Wide culling (render tiles outside the PC view)");
            if (wide != p.WideCulling.Value) p.WideCulling.Value = wide;

            bool preview = GUILayout.Toggle(p.ShowPreview.Value, " Corner preview of a player's view");
            // The rig re-applies the preview only after the config already holds the new value.
            if (preview != p.ShowPreview.Value) { p.ShowPreview.Value = preview; Rig?.ApplyPreview(); }

            bool ov = GUILayout.Toggle(showOverlay, " Frame-time overlay (F3)");
            // Keeps the local flag and the config entry in step, as the F3 key does.
            if (ov != showOverlay) { showOverlay = ov; p.ShowOverlay.Value = ov; }

            p.RestrictToOwnMinis.Value = GUILayout.Toggle(p.RestrictToOwnMinis.Value,
                " Players can only move their own minis");

            GUILayout.Space(6);
            GUILayout.Label("Health: " + HealthLine);
            GUILayout.BeginHorizontal();
            if (GUILayout.Button("Run health check"))
                RunHealthCheck("manual");
            if (GUILayout.Button("Close")) showPanel = false;
            GUILayout.EndHorizontal();

            // The top 22 px act as the drag handle; the 10000 width covers any window width.
            GUI.DragWindow(new Rect(0, 0, 10000, 22));
        }
    }
}
