using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace TaleSpireTiltFive
{
    /// <summary>
    /// TaleSpire disables the Unity logger, so plugin messages, Unity warnings and the T5 SDK's own
    /// error messages went nowhere. Re-enable the logger whenever it's off.
    /// </summary>
    internal static class LogFix
    {
        /// <summary>
        /// Limits the notice to one log line; the logger itself is re-enabled on every call that
        /// finds it off.
        /// </summary>
        private static bool announced;

        /// <summary>
        /// Safe to call repeatedly. It only writes when logging is off or filtered above
        /// LogType.Log.
        /// </summary>
        internal static void Apply()
        {
            UnityEngine.ILogger unity = Debug.unityLogger;
            // Any filter other than Log hides messages, so the filter is reset as well as the
            // enabled flag.
            if (!unity.logEnabled || unity.filterLogType != LogType.Log)
            {
                unity.logEnabled = true;
                unity.filterLogType = LogType.Log;
                if (!announced)
                {
                    announced = true;
                    TaleSpireTiltFivePlugin.Log?.LogInfo("Re-enabled Unity logging (TaleSpire had it off) so SDK messages and exceptions are visible.");
                }
            }
        }
    }
}
