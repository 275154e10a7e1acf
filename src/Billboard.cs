using TiltFive;
using UnityEngine;

namespace TaleSpireTiltFive {

    // Turns a transform's -Z toward one seat's glasses; runs in LateUpdate so it follows the
    // latest pose.
    internal class Billboard : MonoBehaviour {
        internal PlayerIndex Seat;

        private void LateUpdate() {
            // No pose for this seat (glasses absent or untracked) leaves the last rotation in
            // place.
            if (!Glasses.TryGetPose(Seat, out var pose)) return;
            var toCamera = transform.position - pose.position;
            // A zero vector would make LookRotation degenerate when the label sits at the eye.
            if (toCamera.sqrMagnitude > 1e-6f)
                transform.rotation = Quaternion.LookRotation(toCamera);   // -Z toward the eyes
        }

    }
}
