/*
 * Polls about once a second of unscaled time for a perspective, enabled camera that is not one of
 * the mod's own, passes the first match to the plugin's CreateRig and then goes idle for good.
 * While nothing matches, it logs the scene and every active camera at most every 15 seconds.
 */
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace TaleSpireTiltFive {
    internal class Bootstrapper : MonoBehaviour {
        internal TaleSpireTiltFivePlugin Plugin;
        private float nextCheck;
        private float nextReport;
        private bool done;

        private void Update() {
            if (done || (object)Plugin == null) return;
            if (Time.unscaledTime < nextCheck) return;
            nextCheck = Time.unscaledTime + 1f;

            var cam = CameraUtil.FindTaleSpireCamera();
            if (cam != null && CameraUtil.LooksLikeGameplayCamera(cam)) {
                // Set before the call, so a CreateRig that throws is logged once and never
                // retried.
                done = true;
                try {
                    Plugin.CreateRig(cam);
                } catch (Exception e) {
                    TaleSpireTiltFivePlugin.Log.LogError($"CreateRig failed: {e}");
                }
                return;
            }

            if (Time.unscaledTime >= nextReport) {
                nextReport = Time.unscaledTime + 15f;
                var all = Camera.allCameras;
                TaleSpireTiltFivePlugin.Log.LogInfo(
                    $"Waiting for a board camera... scene '{SceneManager.GetActiveScene().name}', {all.Length} active camera(s): " +
                    string.Join(", ", all.Select(c => $"'{c.name}'(tag {c.tag}, rt {c.targetTexture != null})")));
            }
        }
    }
}
