// Stand-in for the Tilt Five SDK and devices: the SDK's enums and handle, the game board and the split-stereo view.
using UnityEngine;

namespace TiltFive
{
    public enum PlayerIndex { None = 0, One = 1, Two = 2, Three = 3, Four = 4 }

    public enum ControllerIndex { Right, Left }

    public enum ControllerPosition { Grip, Fingertips, Aim }

    public enum ServiceCompatibility { Unknown, Compatible, Incompatible }

    public struct GlassesHandle
    {
        internal readonly ulong Id;
        internal GlassesHandle(ulong id) { Id = id; }
    }

    // The board the glasses see the scene on; localScale is world units per metre of real table.
    public class GameBoard : MonoBehaviour
    {
        public float localScale = 1f;
    }

    // Shows a player's eye picture on the camera it sits on (nothing is drawn here).
    public class SplitStereoCamera : MonoBehaviour
    {
        public PlayerIndex playerIndex;
    }
}
