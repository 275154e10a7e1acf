// Stand-in for the Tilt Five SDK and devices: the SDK's enums and handle, the game board and the split-stereo view.
using UnityEngine;

namespace TiltFive
{
    public enum PlayerIndex { One = 1, Two = 2, Three = 3, Four = 4 }

    public enum ControllerIndex { Right }

    public enum ControllerPosition { Aim = 2 }

    public enum ServiceCompatibility { Compatible = 1 }

    public struct GlassesHandle { }

    // The board the glasses see the scene on; localScale is world units per metre of real table.
    public class GameBoard : MonoBehaviour
    {
        public float localScale = 1f;
    }

    // Shows a player's eye picture on the camera it sits on (nothing is drawn here).
    public class SplitStereoCamera : MonoBehaviour { }
}
