// Stand-in for the Tilt Five SDK and devices: the SDK's static calls for players, glasses, wands, wand input, service and native plugin.
using System.IO;
using UnityEngine;

namespace TiltFive
{
    public static class Player
    {
        public static bool IsConnected(PlayerIndex playerIndex) => Devices.At(playerIndex).Glasses;

        public static bool TryGetGlassesHandle(PlayerIndex playerIndex, out GlassesHandle glassesHandle)
        {
            glassesHandle = default;
            return Devices.At(playerIndex).Glasses;
        }
    }

    public static class Glasses
    {
        // Connected glasses are always tracked here.
        public static bool IsTracked(PlayerIndex playerIndex) => Devices.At(playerIndex).Glasses;

        // World pose of the glasses; false while they are absent.
        public static bool TryGetPose(PlayerIndex playerIndex, out Pose pose)
        {
            Devices.Seat s = Devices.At(playerIndex);
            pose = s.Glasses ? Devices.ToWorld(playerIndex, s.GlassesPos, s.GlassesRot) : default;
            return s.Glasses;
        }

        public static Camera GetLeftEye(PlayerIndex playerIndex) => TiltFiveManager2.current ? TiltFiveManager2.current.EyeOf(playerIndex, true) : null;

        public static Camera GetRightEye(PlayerIndex playerIndex) => TiltFiveManager2.current ? TiltFiveManager2.current.EyeOf(playerIndex, false) : null;
    }

    public static class Wand
    {
        // True when the query could be made; connected tells whether the wand is there.
        public static bool TryCheckConnected(out bool connected, PlayerIndex playerIndex, ControllerIndex controllerIndex)
        {
            connected = Devices.WandOf(controllerIndex, playerIndex) != null;
            return true;
        }

        // A connected wand is always tracked here.
        public static bool IsTracked(ControllerIndex controllerIndex, PlayerIndex playerIndex) => Devices.WandOf(controllerIndex, playerIndex) != null;

        // The host's wand pose is the aim point; the wand's length is not modelled, so every position is that point.
        public static Vector3 GetPosition(ControllerIndex controllerIndex, ControllerPosition controllerPosition, PlayerIndex playerIndex)
        {
            Devices.Seat s = Devices.WandOf(controllerIndex, playerIndex);
            return s != null ? Devices.ToWorld(playerIndex, s.WandPos, s.WandRot).position : Vector3.zero;
        }

        public static Quaternion GetRotation(ControllerIndex controllerIndex, PlayerIndex playerIndex)
        {
            Devices.Seat s = Devices.WandOf(controllerIndex, playerIndex);
            return s != null ? Devices.ToWorld(playerIndex, s.WandPos, s.WandRot).rotation : Quaternion.identity;
        }

        public static bool TrySendImpulse(float amplitude, float duration, PlayerIndex playerIndex, ControllerIndex controllerIndex)
        {
            if (Devices.WandOf(controllerIndex, playerIndex) == null) return false;
            Devices.Impulses.Add((playerIndex, amplitude, duration));
            return true;
        }
    }

    public static class Input
    {
        public enum WandButton { One = 1, T5 = 8 }

        public static float GetTrigger(ControllerIndex controllerIndex, PlayerIndex playerIndex) => Devices.WandOf(controllerIndex, playerIndex)?.Trigger ?? 0f;

        public static bool GetButton(WandButton button, ControllerIndex controllerIndex, PlayerIndex playerIndex)
            => Devices.WandOf(controllerIndex, playerIndex)?.Held.Contains(button) ?? false;

        // True during the frame after the host pressed the button.
        public static bool GetButtonDown(WandButton button, ControllerIndex controllerIndex, PlayerIndex playerIndex)
        {
            Devices.Seat s = Devices.WandOf(controllerIndex, playerIndex);
            return s != null && s.DownFrame.TryGetValue(button, out int frame) && frame == Time.frameCount;
        }

        public static Vector2 GetStickTilt(ControllerIndex controllerIndex, PlayerIndex playerIndex) => Devices.WandOf(controllerIndex, playerIndex)?.Stick ?? Vector2.zero;
    }

    public static class SystemControl
    {
        // The simulated Tilt Five service always runs.
        public static ServiceCompatibility GetServiceCompatibility() => ServiceCompatibility.Compatible;
    }

    public static class NativePlugin
    {
        public static bool Unloaded;

        public static bool DetectedMissingDLL => !File.Exists(Path.Combine(Application.dataPath, "Plugins", "x86_64", "TiltFiveNative.dll"));

        public static void UnloadWorkaround() => Unloaded = true;
    }
}
