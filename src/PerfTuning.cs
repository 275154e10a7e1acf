using System.Collections.Generic;
using BepInEx.Logging;
using UnityEngine;

namespace TaleSpireTiltFive {

    // Cheaper rendering on the eye cameras while several players are connected, leaving the PC
    // view untouched: shadow range capped, post-processing off, LOD biased coarser. "Auto" keys
    // off the connected-player count. QualitySettings is process-global, so overrides are set
    // before an eye camera culls and restored after it renders (LateUpdate as a safety net),
    // leaving other cameras at normal quality.
    internal class PerfTuning : MonoBehaviour {

        internal TaleSpireTiltFivePlugin Plugin;
        internal int PlayerCount = 4;

        private bool fast;
        private int connected;
        private float nextCheck;

        private float savedShadow;
        private float savedLod;
        private bool overridden;

        private readonly Dictionary<Camera, Behaviour> postLayers = new Dictionary<Camera, Behaviour>();
        private string lastState;

        private void OnEnable() {
            Camera.onPreCull += PreCull;
            Camera.onPostRender += PostRender;
        }

        private void OnDisable() {
            Camera.onPreCull -= PreCull;
            Camera.onPostRender -= PostRender;
            Restore();
        }

        private void Update() {
            if (Time.unscaledTime < nextCheck) return;
            nextCheck = Time.unscaledTime + 1f;

            connected = 0;
            // Player indices 1 to 4; the clamp keeps at least one seat checked.
            for (int i = 1; i <= Mathf.Clamp(PlayerCount, 1, 4); i++) {
                try { if (TiltFive.Player.IsConnected((TiltFive.PlayerIndex)i)) connected++; } catch { }
            }

            // A null mode counts as Auto; any value other than fast or quality behaves as Auto.
            string mode = (Plugin.PerfMode.Value ?? "Auto").Trim().ToLowerInvariant();
            // Auto switches to fast at three or more connected players.
            fast = mode == "fast" || (mode != "quality" && connected >= 3);

            // Post FX off in fast mode unless the config keeps it on.
            bool post = !fast || Plugin.EyePostProcessing.Value;

            foreach (var cam in TileRenderHooks.EyeCameras) {
                if (cam == null) continue;
                // The post-processing layer is found by type name, so no package reference is
                // needed; a camera without one is cached as null.
                if (!postLayers.TryGetValue(cam, out var layer)) {
                    layer = null;
                    foreach (var b in cam.GetComponents<Behaviour>())
                        if (b != null && b.GetType().Name == "PostProcessLayer") { layer = b; break; }
                    postLayers[cam] = layer;
                }
                if (layer != null && layer.enabled != post) layer.enabled = post;
            }

            // Drop cameras that have gone away.
            var gone = new List<Camera>();
            // A destroyed Unity camera compares equal to null but still works as a dictionary key,
            // so it is removed here.
            foreach (var kv in postLayers) if (kv.Key == null) gone.Add(kv.Key);
            foreach (var c in gone) postLayers.Remove(c);

            string state = fast
                ? $"fast (shadows {Plugin.EyeShadowDistance.Value:0} tiles, LOD bias {Plugin.EyeLodBias.Value:0.##}, post-processing {(post ? "on" : "off")})"
                : "full quality";
            // Logged only on a state change, not every second.
            if (state != lastState) {
                lastState = state;
                TaleSpireTiltFivePlugin.Log.LogInfo($"[perf] eye cameras: {state} ({connected} player(s), mode {Plugin.PerfMode.Value}).");
            }
        }

        internal string Describe() => lastState ?? "";

        // ---- Per-eye overrides (global, so set in PreCull) -------------------------------------

        private void PreCull(Camera cam) {
            if (!fast || cam == null || !SeatCameras.IsEye(cam)) return;
            // Restores any override still active from a previous eye before saving, so the saved
            // values are the unmodified ones.
            Restore();

            savedShadow = QualitySettings.shadowDistance;
            savedLod = QualitySettings.lodBias;
            overridden = true;

            // Shadow range in tiles, scaled by the board zoom; never above the current setting.
            float unit = Mathf.Max(0.0001f, Plugin.TileWorldUnits.Value);
            // Tiles times world units per tile times zoom, floored at 0.2; for example 20 tiles, 1
            // unit, zoom 2 gives 40, capped by the current distance.
            QualitySettings.shadowDistance = Mathf.Min(savedShadow,
                Plugin.EyeShadowDistance.Value * unit * Mathf.Max(0.2f, Plugin.BoardZoom.Value));
            QualitySettings.lodBias = Mathf.Min(savedLod, Plugin.EyeLodBias.Value);
        }

        private void PostRender(Camera cam) {
            if (overridden && cam != null && SeatCameras.IsEye(cam)) Restore();
        }

        /// <summary>
        /// Puts settings back if an eye's PostRender never arrived, so non-eye cameras do not keep
        /// reduced quality.
        /// </summary>
        private void LateUpdate() { Restore(); }

        private void Restore() {
            if (!overridden) return;
            QualitySettings.shadowDistance = savedShadow;
            QualitySettings.lodBias = savedLod;
            overridden = false;
        }
    }
}
