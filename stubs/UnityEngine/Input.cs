// Stand-in for the Unity engine: the legacy Input class and the Input System keyboard, driven by the host's key presses.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum KeyCode { Home = 278, End = 279, PageUp = 280, PageDown = 281, F2 = 283, F3 = 284, F9 = 290, F10 = 291, F11 = 292 }

    public static class Input
    {
        // Key name -> frame it went down.
        private static readonly Dictionary<string, int> held = new Dictionary<string, int>();

        internal static void Press(KeyCode key) => held[key.ToString()] = Time.frameCount + 1;
        internal static void Release(KeyCode key) => held.Remove(key.ToString());
        internal static void Reset() => held.Clear();
        internal static bool IsHeld(string key) => held.TryGetValue(key, out int frame) && frame <= Time.frameCount;
        internal static bool WentDown(string key) => held.TryGetValue(key, out int frame) && frame == Time.frameCount;

        public static bool GetKey(KeyCode key) => Legacy() && IsHeld(key.ToString());
        public static bool GetKeyDown(KeyCode key) => Legacy() && WentDown(key.ToString());

        private static bool Legacy()
        {
            if (Host.NewInputSystemOnly)
                throw new InvalidOperationException("You are trying to read Input using the UnityEngine.Input class, but you have switched active Input handling to Input System package in Player Settings.");
            return true;
        }
    }
}

namespace UnityEngine.InputSystem
{
    public enum Key { None = 0, Home = 68, End = 69, PageDown = 70, PageUp = 71, F2 = 95, F3 = 96, F9 = 102, F10 = 103, F11 = 104 }

    public class Keyboard
    {
        private static readonly Keyboard keyboard = new Keyboard();
        public static Keyboard current => Host.KeyboardPresent ? keyboard : null;
        /// <summary>
        /// Every lookup builds a new control that reads the held-key table by name, so Key and
        /// KeyCode members must share names; Unity returns the keyboard's own key control.
        /// </summary>
        public Controls.ButtonControl this[Key key] => new Controls.ButtonControl(key.ToString());
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl
    {
        private readonly string key;
        internal ButtonControl(string key) { this.key = key; }
        public bool isPressed => Input.IsHeld(key);
        public bool wasPressedThisFrame => Input.WentDown(key);
    }
}
