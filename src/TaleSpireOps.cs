using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace TaleSpireTiltFive
{
    // TaleSpire's game-interaction facade: calls the wand layer makes into the
    // host game live here. Each game access sits in its own NoInlining method,
    // so a failing access throws inside a try block of ours and can be caught.
    internal static class TaleSpireOps
    {
        // Gate for a live board edit: needs a board and GM mode.
        internal static bool CanEdit(out string why)
        {
            // Null on success; otherwise a short reason for the caller to show.
            why = null;
            try
            {
                // Board is checked before GM mode, so outside a board the reason is always "not in
                // a board".
                if (!InBoard()) { why = "not in a board"; return false; }
                if (!IsGm()) { why = "TaleSpire isn't in GM mode"; return false; }
                return true;
            }
            catch (Exception e) { why = e.Message; return false; }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static bool InBoard() => BoardSessionManager.InBoard;

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static bool IsGm() => LocalClient.IsInGmMode;

        // Every mini currently on the board, by TaleSpire creature id.
        internal static HashSet<string> CreatureIds()
        {
            var ids = new HashSet<string>();
            foreach (var c in UnityEngine.Object.FindObjectsOfType<CreatureBoardAsset>())
                try { ids.Add(c.CreatureId.ToString()); } catch { }
            return ids;
        }
    }
}
