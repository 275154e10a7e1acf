using System;
using Unity.Mathematics;
using UnityEngine;

namespace TaleSpireTiltFive
{
    /// <summary>
    /// Decides which creatures must stay hidden from player views and which cameras are
    /// player eyes.
    /// </summary>
    internal static class PlayerVisibility
    {
        /// <summary>True when the camera belongs to a known seat that is not the GM seat.</summary>
        internal static bool IsPlayerEye(Camera cam)
        {
            int s = SeatCameras.SeatOf(cam);
            // Seat 0 means the camera has no known seat, so it is never a player eye.
            return s != 0 && s != GmSeat();
        }

        /// <summary>True if the creature is explicitly hidden by the GM or hidden by a hide volume.</summary>
        internal static bool IsHiddenFromPlayers(CreatureBoardAsset c)
        {
            if (c == null) return false;
            try
            {
                // A throwing getter is treated as not explicitly hidden, so the volume check below
                // still runs.
                if (c.IsExplicitlyHidden) return true;
            }
            catch
            {
            }
            return IsHiddenByVolume(c);
        }

        /// <summary>True if a hide volume hides the creature. One failure permanently
        /// disables the check.</summary>
        internal static bool IsHiddenByVolume(CreatureBoardAsset c)
        {
            if (volumeApiBroken || c == null) return false;
            try { return VolumeInner(c); }
            catch (Exception e)
            {
                // Set before logging so the warning is written once and later calls return false
                // without retrying.
                volumeApiBroken = true;
                TaleSpireTiltFivePlugin.Log.LogWarning(
                    "Hide-volume creature check unavailable (" +
                    e.GetType().Name + ": " + e.Message + "); only GM-hidden creatures are filtered.");
                return false;
            }
        }

        /// <summary>Kept out of line so a missing member fails inside the guarded call.</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static bool VolumeInner(CreatureBoardAsset c)
        {
            // Any missing member here throws inside the try in IsHiddenByVolume, not in the
            // caller.
            var r = c.ShaderStateRef;
            // An invalid reference counts as not hidden; State is read only when IsValid holds.
            return r.IsValid && r.State.IsCreatureHiddenByVolume;
        }

        internal static bool VolumeApiOk => !volumeApiBroken;
        private static bool volumeApiBroken;

        /// <summary>Supplies the GM seat value; defaults to 1.</summary>
        internal static Func<int> GmSeat = () => 1;
    }
}
