/*
 * Helpers that tell the mod's own eye and spectator cameras apart from the game's, pick the camera
 * to follow, and copy its render settings onto an eye camera. FindTaleSpireCamera prefers
 * Camera.main and otherwise takes the deepest on-screen camera; callers then filter the result
 * with LooksLikeGameplayCamera.
 */
using System.Linq;
using UnityEngine;

namespace TaleSpireTiltFive {
    internal static class CameraUtil {
        internal static readonly string[] OurCameraNames = { "Left Eye Camera", "Right Eye Camera", "T5 Spectator", "T5 Eye Template" };

        internal static bool IsOurs(Camera c) => c != null && OurCameraNames.Contains(c.gameObject.name);

        internal static bool LooksLikeGameplayCamera(Camera c) => c != null && !IsOurs(c) && !c.orthographic && c.isActiveAndEnabled;

        internal static Camera FindTaleSpireCamera() {
            var main = Camera.main;
            if (main != null && main.isActiveAndEnabled && !IsOurs(main)) return main;

            Camera best = null;
            foreach (var c in Camera.allCameras) {
                // Cameras rendering to a texture are skipped, so only screen cameras compete; on
                // equal depth the first one found is kept.
                if (IsOurs(c) || c.targetTexture != null) continue;
                if (best == null || c.depth > best.depth) best = c;
            }
            return best;
        }

        internal static void ApplyLook(Camera eye, Camera source) {
            eye.clearFlags = source.clearFlags;
            eye.backgroundColor = source.backgroundColor;
            eye.renderingPath = source.renderingPath;
            eye.allowHDR = source.allowHDR;
            eye.allowMSAA = source.allowMSAA;
            eye.depthTextureMode = source.depthTextureMode;
            eye.useOcclusionCulling = false;
            eye.cullingMask = source.cullingMask;
            eye.layerCullDistances = source.layerCullDistances;
            eye.layerCullSpherical = source.layerCullSpherical;
            eye.opaqueSortMode = source.opaqueSortMode;
            eye.transparencySortMode = source.transparencySortMode;
            // With None the eye camera targets no stereo display eye and renders as a plain mono
            // view.
            eye.stereoTargetEye = StereoTargetEyeMask.None;
        }
    }
}
