using UnityEngine;

namespace TaleSpireTiltFive
{
    /// <summary>
    /// The boards the wands work on. Seats are 1 to 4; seat 0 is the shared table board. A seat
    /// with a personal view has a board of its own, with its own pose and zoom.
    /// </summary>
    internal interface ITable
    {
        /// <summary>
        /// The board the seat's glasses see: its own while personal, else the table board.
        /// </summary>
        Transform BoardFor(int seat);

        bool IsPersonal(int seat);

        /// <summary>
        /// On starts the seat's own board from the table board's pose and zoom; off puts the seat
        /// back on the table board.
        /// </summary>
        void SetPersonal(int seat, bool on);

        void EveryoneToTable();

        /// <summary>
        /// World units per centimetre of real table on the seat's board.
        /// </summary>
        float WorldPerCm(int seat);

        float ZoomFor(int seat);

        void SetZoomFor(int seat, float zoom);

        /// <summary>
        /// A seat moved or turned its board by hand.
        /// </summary>
        void BoardMovedBy(int seat);

        /// <summary>
        /// Whether the table board follows TaleSpire's camera (saved in the config).
        /// </summary>
        bool FollowCamera { get; set; }

        /// <summary>
        /// Moves the storey up (1) or down (-1); returns the text to show, starting with "!" when
        /// levels are unavailable.
        /// </summary>
        string StepLevel(int direction);

        /// <summary>
        /// Back to all levels; returns the text to show.
        /// </summary>
        string ClearLevel();

        /// <summary>
        /// "All levels" or "Level N".
        /// </summary>
        string LevelText { get; }

        Camera PcCamera { get; }
    }
}
