// Stand-in for the Tilt Five SDK and devices: the simulated glasses and right wand of each seat, set by the host.
using System.Collections.Generic;
using UnityEngine;

namespace TiltFive
{
    public static class Devices
    {
        internal class Seat
        {
            public bool Glasses, Wand;
            public Vector3 GlassesPos, WandPos;   // metres, relative to the seat's game board
            public Quaternion GlassesRot = Quaternion.identity, WandRot = Quaternion.identity;
            public float Trigger;
            public Vector2 Stick;
            public readonly HashSet<Input.WandButton> Held = new HashSet<Input.WandButton>();
            public readonly Dictionary<Input.WandButton, int> DownFrame = new Dictionary<Input.WandButton, int>();
        }

        static readonly Seat[] seats = { new Seat(), new Seat(), new Seat(), new Seat(), new Seat() };

        public static readonly List<(PlayerIndex player, float amplitude, float duration)> Impulses = new List<(PlayerIndex, float, float)>();

        // Glasses and right wand connected (and so tracked), glasses looking at the board centre, wand pointing ahead 30 degrees down.
        public static void Connect(PlayerIndex p)
        {
            var eye = new Vector3(0f, 0.45f, -0.55f);
            seats[(int)p] = new Seat
            {
                Glasses = true, Wand = true,
                GlassesPos = eye, GlassesRot = Quaternion.LookRotation(-eye),
                WandPos = new Vector3(0f, 0.25f, -0.35f), WandRot = Quaternion.Euler(30f, 0f, 0f)
            };
        }

        public static void Disconnect(PlayerIndex p) => seats[(int)p] = new Seat();

        public static void DropGlasses(PlayerIndex p) => seats[(int)p].Glasses = false;

        public static void SetWandPose(PlayerIndex p, Vector3 metres, Quaternion rotation)
        {
            seats[(int)p].WandPos = metres;
            seats[(int)p].WandRot = rotation;
        }

        public static void SetTrigger(PlayerIndex p, float value) => seats[(int)p].Trigger = value;

        // Called between frames: a press counts as "down" during the next frame.
        public static void SetButton(PlayerIndex p, Input.WandButton button, bool down)
        {
            Seat s = seats[(int)p];
            if (!down) s.Held.Remove(button);
            else if (s.Held.Add(button)) s.DownFrame[button] = Time.frameCount + 1;
        }

        public static void SetStick(PlayerIndex p, Vector2 tilt) => seats[(int)p].Stick = tilt;

        public static void Reset()
        {
            for (int i = 0; i < seats.Length; i++) seats[i] = new Seat();
            Impulses.Clear();
            NativePlugin.Unloaded = false;
        }

        internal static Seat At(PlayerIndex p) => seats[(int)p];

        // Only the right wand is simulated.
        internal static Seat WandOf(ControllerIndex c, PlayerIndex p) => c == ControllerIndex.Right && seats[(int)p].Wand ? seats[(int)p] : null;

        // The seat's board in the manager, else any board.
        internal static GameBoard BoardOf(PlayerIndex p)
        {
            TiltFiveManager2 m = TiltFiveManager2.current;
            GameBoard b = m ? m.SettingsFor(p)?.gameboardSettings.currentGameBoard : null;
            return b ? b : Object.FindObjectOfType<GameBoard>();
        }

        internal static Pose ToWorld(PlayerIndex p, Vector3 metres, Quaternion rotation)
        {
            GameBoard b = BoardOf(p);
            if (!b) return new Pose(metres, rotation);
            Transform t = b.transform;
            return new Pose(t.position + t.rotation * (metres * b.localScale), t.rotation * rotation);
        }
    }
}
