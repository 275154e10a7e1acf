using UnityEngine;

namespace TaleSpireTiltFive
{
    /// <summary>
    /// What the session guard may ask of the rig: reset it for a new board, count the eye cameras,
    /// and apply the settings its F2 panel changes live.
    /// </summary>
    internal interface IRigControl
    {
        /// <summary>
        /// A board was left or switched; the reason goes into the log line.
        /// </summary>
        void OnBoardChanged(string why);

        /// <summary>
        /// Eye cameras currently known (two per connected player).
        /// </summary>
        int EyeCameraCount { get; }

        /// <summary>
        /// TaleSpire's own camera, the PC view.
        /// </summary>
        Camera PcCamera { get; }

        /// <summary>
        /// Re-reads tile size and zoom into the game boards' scale.
        /// </summary>
        void ApplyScale();

        void SetZoomLive(float zoom);

        /// <summary>
        /// Shows or hides the corner preview as ShowPreview says.
        /// </summary>
        void ApplyPreview();
    }
}
