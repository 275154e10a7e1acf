using System;
using System.Collections.Generic;
using UnityEngine;

namespace TaleSpireTiltFive
{
    /// <summary>
    /// Keyboard reading that works whichever input backend the host runs. Input.GetKey throws once
    /// the new Input System is the active backend, so the Input System's current keyboard is read
    /// first and the legacy calls are only a fallback if nothing else reads.
    /// </summary>
    internal static class Keys
    {
        /// <summary>
        /// Set after the first InvalidOperationException from the legacy API; from then on the
        /// legacy calls are never tried again, so an unreadable key costs no exception per frame.
        /// </summary>
        private static bool legacyBroken;
        /// <summary>
        /// Caches each KeyCode's translation, including failures stored as Key.None, so the enum
        /// parse runs once per key.
        /// </summary>
        private static readonly Dictionary<KeyCode, UnityEngine.InputSystem.Key> map =
            new Dictionary<KeyCode, UnityEngine.InputSystem.Key>();

        internal static bool Pressed(KeyCode key)
        {
            return Query(key, false);
        }

        internal static bool Held(KeyCode key)
        {
            return Query(key, true);
        }

        /// <summary>
        /// Tries the Input System keyboard first; an exception there is swallowed and falls through
        /// to the legacy API, as does a key with no Input System equivalent.
        /// </summary>
        private static bool Query(KeyCode key, bool held)
        {
            try
            {
                UnityEngine.InputSystem.Keyboard keyboard = UnityEngine.InputSystem.Keyboard.current;
                if (keyboard != null)
                {
                    UnityEngine.InputSystem.Key mapped = ToInputSystemKey(key);
                    if (mapped != UnityEngine.InputSystem.Key.None)
                    {
                        UnityEngine.InputSystem.Controls.ButtonControl button = keyboard[mapped];
                        // Held reads the current state; Pressed is true only on the frame the key
                        // went down.
                        return held ? button.isPressed : button.wasPressedThisFrame;
                    }
                }
            }
            catch
            {
            }

            if (legacyBroken)
            {
                return false;
            }

            try
            {
                return held ? Input.GetKey(key) : Input.GetKeyDown(key);
            }
            catch (InvalidOperationException)
            {
                legacyBroken = true;
                return false;
            }
        }

        /// <summary>
        /// A KeyCode whose name has no matching Input System member maps to Key.None, which sends
        /// Query to the legacy path.
        /// </summary>
        private static UnityEngine.InputSystem.Key ToInputSystemKey(KeyCode key)
        {
            UnityEngine.InputSystem.Key mapped;
            if (!map.TryGetValue(key, out mapped))
            {
                // Most KeyCode names (A-Z, LeftShift, F12, Delete...) match the Input System enum names.
                if (!Enum.TryParse<UnityEngine.InputSystem.Key>(key.ToString(), out mapped))
                {
                    mapped = UnityEngine.InputSystem.Key.None;
                }

                map[key] = mapped;
            }

            return mapped;
        }
    }
}
