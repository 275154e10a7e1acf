using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace TaleSpireTiltFive
{
    // Privacy (TaleSpire's own rules): creatures the GM hid (eye icon) and creatures
    // parked inside a "hide volume" must not show on the non-GM players' glasses.
    // Each glasses camera temporarily switches off the renderers of those creatures
    // and turns off TaleSpire's own "show hidden" render override right before it
    // culls, then puts everything back after it rendered.
    //
    // TaleSpire's hide-volume command buffer is also detached from the non-GM eye
    // cameras while they render; the app's own cameras stay untouched, so TaleSpire
    // still renders the buffer itself.
    internal class HiddenCreatureFilter : MonoBehaviour
    {
        // Name of TaleSpire's hide-volume command buffer, used to find it on the eye cameras.
        internal const string HideVolumeBufferName = "TsHideVolumeCommands";

        /// <summary>
        /// Renderers of every hidden creature, rebuilt from scratch every half second in Update;
        /// entries may be destroyed by the time a camera uses them, so each is null-checked.
        /// </summary>
        private readonly List<Renderer> hiddenRenderers = new List<Renderer>();
        /// <summary>
        /// Only renderers this filter itself disabled for the current eye, so RestoreAll never
        /// re-enables one that TaleSpire had switched off.
        /// </summary>
        private readonly List<Renderer> switchedOff = new List<Renderer>();
        /// <summary>
        /// Hide-volume buffers taken off an eye camera, with the event they came from, so each goes
        /// back under the same event.
        /// </summary>
        private readonly List<(Camera, CameraEvent, CommandBuffer)> detached = new List<(Camera, CameraEvent, CommandBuffer)>();
        /// <summary>
        /// Per eye camera, the hide-volume buffers found at the last refresh; a camera with none
        /// has no entry.
        /// </summary>
        private readonly Dictionary<Camera, List<(CameraEvent, CommandBuffer)>> boxBuffers = new Dictionary<Camera, List<(CameraEvent, CommandBuffer)>>();
        internal static readonly CameraEvent[] AllEvents = (CameraEvent[])Enum.GetValues(typeof(CameraEvent));
        private float nextRefresh;
        // Seat of the GM; the GM's glasses see everything.
        internal Func<int> GmSeat = () => 1;
        /// <summary>
        /// Counts from the last refresh, kept for the log line and Describe.
        /// </summary>
        private int hiddenCreatureCount, volumeHiddenCount;
        private bool loggedActive, loggedOverride;
        /// <summary>
        /// Shared by both warning paths; only the first ten failures are logged, the rest stay
        /// silent.
        /// </summary>
        private int errors;

        // CommandBufferManager.G_ShowOverride: >0.5 makes the shader draw contents
        // of hide volumes even though they are hidden (TaleSpire's GM view).
        private static readonly int ShowOverrideId = Shader.PropertyToID("G_ShowOverride");
        internal int OverridesApplied { get; private set; }
        /// <summary>
        /// Set only when this filter changed the global value, so RestoreAll writes it back once
        /// and never writes a value it didn't read.
        /// </summary>
        private bool overrideSaved;
        private float savedOverride;

        /// <summary>
        /// Camera callbacks fire for every camera, so the handlers filter by seat themselves.
        /// </summary>
        private void OnEnable()
        {
            Camera.onPreCull += PreCull;
            Camera.onPostRender += PostRender;
        }

        private void OnDisable()
        {
            Camera.onPreCull -= PreCull;
            Camera.onPostRender -= PostRender;
            // Disabling mid-render could otherwise leave creatures switched off and the override
            // at zero for good.
            RestoreAll();
        }

        private void Update()
        {
            // Share the GM seat with the visibility checks.
            PlayerVisibility.GmSeat = GmSeat;
            // Scanning all creatures every frame is costly; the hidden list may lag TaleSpire by
            // up to half a second.
            if (Time.unscaledTime < nextRefresh) return;
            nextRefresh = Time.unscaledTime + 0.5f;
            try
            {
                hiddenRenderers.Clear();
                hiddenCreatureCount = 0;
                volumeHiddenCount = 0;
                foreach (var asset in UnityEngine.Object.FindObjectsOfType<CreatureBoardAsset>())
                {
                    bool explicitlyHidden;
                    // A failing read counts the creature as not GM-hidden, so it may still be
                    // caught by the volume check.
                    try { explicitlyHidden = asset.IsExplicitlyHidden; }
                    catch { explicitlyHidden = false; }
                    // A creature hidden by the GM is counted as such even when it
                    // also sits in a hide volume.
                    bool volumeHidden = !explicitlyHidden && PlayerVisibility.IsHiddenByVolume(asset);
                    if (!explicitlyHidden && !volumeHidden) continue;
                    if (explicitlyHidden) hiddenCreatureCount++; else volumeHiddenCount++;
                    hiddenRenderers.AddRange(asset.GetComponentsInChildren<Renderer>(false));
                }
                // Logged once only, and only when glasses eyes exist.
                if (hiddenCreatureCount + volumeHiddenCount > 0 && !loggedActive && SeatCameras.Count > 0)
                {
                    loggedActive = true;
                    TaleSpireTiltFivePlugin.Log.LogInfo($"Hidden filter active: {hiddenCreatureCount} GM-hidden + {volumeHiddenCount} hide-volume creature(s) ({hiddenRenderers.Count} renderers) kept out of non-GM glasses.");
                }
                // Part of the same try, so a creature scan failure also skips the buffer refresh
                // for this tick.
                RefreshBoxBuffers();
            }
            catch (Exception ex)
            {
                if (errors++ < 10) TaleSpireTiltFivePlugin.Log.LogWarning("Hidden filter refresh failed: " + ex.Message);
            }
        }

        // Collect, per eye camera, every attached command buffer that carries
        // TaleSpire's hide-volume name, across all camera events.
        private void RefreshBoxBuffers()
        {
            boxBuffers.Clear();
            foreach (var cam in TileRenderHooks.EyeCameras)
            {
                if (cam == null) continue;
                List<(CameraEvent, CommandBuffer)> found = null;
                foreach (var evt in AllEvents)
                    foreach (var buffer in cam.GetCommandBuffers(evt))
                        if (buffer != null && buffer.name == HideVolumeBufferName)
                            (found ?? (found = new List<(CameraEvent, CommandBuffer)>())).Add((evt, buffer));
                if (found != null) boxBuffers[cam] = found;
            }
        }

        private void PreCull(Camera cam)
        {
            if (cam == null) return;
            // Only the glasses cameras, and not the GM's glasses (they show everything).
            int seat = SeatCameras.SeatOf(cam);
            // Seat 0 means not a glasses eye, which covers TaleSpire's own cameras.
            if (seat == 0 || seat == GmSeat()) return;
            // Undo anything a previous eye left behind, in case its post-render never fired, so
            // saved state isn't overwritten.
            RestoreAll();
            foreach (var r in hiddenRenderers)
                if (r != null && r.enabled) { r.enabled = false; switchedOff.Add(r); }
            try
            {
                // Turn off TaleSpire's show-hidden override (it is a global shader
                // value, so there is no per-camera state).
                float v = Shader.GetGlobalFloat(ShowOverrideId);
                // Saved only when non-zero; a zero value needs no change and nothing to restore.
                if (v != 0f)
                {
                    savedOverride = v;
                    overrideSaved = true;
                    Shader.SetGlobalFloat(ShowOverrideId, 0f);
                    OverridesApplied++;
                    if (!loggedOverride)
                    {
                        loggedOverride = true;
                        TaleSpireTiltFivePlugin.Log.LogInfo("GM show-hidden override is on; keeping hide-volume contents out of non-GM glasses.");
                    }
                }
            }
            catch (Exception ex)
            {
                if (errors++ < 10) TaleSpireTiltFivePlugin.Log.LogWarning("Show-override filter failed: " + ex.Message);
            }
            // Drop the hide-volume command buffers from this glasses camera while
            // it renders; RestoreAll puts them back.
            if (boxBuffers.TryGetValue(cam, out var list))
                foreach (var (evt, buffer) in list)
                    try { cam.RemoveCommandBuffer(evt, buffer); detached.Add((cam, evt, buffer)); }
                    catch { }
        }

        private void PostRender(Camera cam)
        {
            // Runs for the GM's eyes too; with nothing recorded it does nothing.
            if (SeatCameras.IsEye(cam)) RestoreAll();
        }

        private void LateUpdate()
        {
            // Safety net: restore even if a camera's post-render callback never fired.
            RestoreAll();
        }

        private void RestoreAll()
        {
            // Re-enable before clearing; destroyed renderers are skipped.
            for (int i = 0; i < switchedOff.Count; i++)
                if (switchedOff[i] != null) switchedOff[i].enabled = true;
            switchedOff.Clear();
            if (overrideSaved)
            {
                overrideSaved = false;
                try { Shader.SetGlobalFloat(ShowOverrideId, savedOverride); } catch { }
            }
            for (int i = 0; i < detached.Count; i++)
            {
                var (cam, evt, buffer) = detached[i];
                // Buffers go back on the event they came from; a camera destroyed meanwhile is
                // skipped.
                try { if (cam != null && buffer != null) cam.AddCommandBuffer(evt, buffer); } catch { }
            }
            detached.Clear();
        }

        internal string Describe() => $"hidden={hiddenCreatureCount} inVolumes={volumeHiddenCount} overrides={OverridesApplied}";
    }
}
