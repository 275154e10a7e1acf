using System;
using System.Runtime.CompilerServices;
using BepInEx.Logging;
using UnityEngine;

namespace TaleSpireTiltFive
{
    // The wand's level control drives TaleSpire's own cut plane through
    // CameraController. The game is only touched from NoInlining methods, so a
    // missing member throws where it can be caught; the first failure disables
    // the control.
    internal static class CutPlane
    {
        /// <summary>
        /// Once set, stays set for the session; every later call returns false without touching the
        /// game.
        /// </summary>
        internal static bool Broken;

        internal static bool TryGet(out float height)
        {
            // Callers get 0 when the read fails or the control is disabled.
            height = 0f;
            if (Broken) return false;
            try { height = GetInner(); return true; }
            catch (Exception e) { Fail(e); return false; }
        }

        internal static bool TrySet(float height)
        {
            if (Broken) return false;
            try { SetInner(height); return true; }
            catch (Exception e) { Fail(e); return false; }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static float GetInner() => CameraController.HideHeightPlaneValue;

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void SetInner(float h) => CameraController.SetHidePlaneHeight(h);

        private static void Fail(Exception e)
        {
            // Marked broken before logging, so the warning appears only once.
            Broken = true;
            TaleSpireTiltFivePlugin.Log.LogWarning($"TaleSpire cut plane not reachable ({e.GetType().Name}: {e.Message}); wand level control disabled.");
        }
    }
}
