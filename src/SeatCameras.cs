/*
 * Maps the left and right eye camera of each connected Tilt Five player to that player's seat
 * number, from 1 to 4. Refresh rebuilds the whole map, so SeatOf, IsEye, Count and Eyes only
 * reflect the most recent Refresh call.
 */
using System.Collections.Generic;
using TiltFive;
using UnityEngine;

namespace TaleSpireTiltFive
{
    // Which Tilt Five seat owns a given glasses camera. Built from the connected
    // players; SeatOf returns 0 for any camera that isn't a glasses eye.
    internal static class SeatCameras
    {
        private static readonly Dictionary<Camera, int> eyeSeat = new Dictionary<Camera, int>();

        internal static int Count => eyeSeat.Count;

        internal static IEnumerable<Camera> Eyes => eyeSeat.Keys;

        internal static void Refresh(int playerCount)
        {
            eyeSeat.Clear();
            // The clamp sets how many seats are checked: a playerCount of 0 still checks seat 1,
            // and 7 checks seats 1 to 4.
            for (int p = 1; p <= Mathf.Clamp(playerCount, 1, 4); p++)
            {
                var player = (PlayerIndex)p;
                // If any lookup for one player throws, only that player's seat is skipped; the
                // others are still mapped.
                try
                {
                    if (!Player.IsConnected(player)) continue;
                    var left = Glasses.GetLeftEye(player);
                    var right = Glasses.GetRightEye(player);
                    if (left != null) eyeSeat[left] = p;
                    if (right != null) eyeSeat[right] = p;
                }
                catch { }
            }
        }

        internal static int SeatOf(Camera cam)
            => cam != null && eyeSeat.TryGetValue(cam, out int s) ? s : 0;

        internal static bool IsEye(Camera cam)
            => cam != null && eyeSeat.ContainsKey(cam);
    }
}
