using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;

namespace TaleSpireTiltFive
{
    /// <summary>
    /// Puts the Tilt Five native library where the SDK loads it, and writes the compatibility
    /// report for the running TaleSpire build. Neither member throws: loading and the health
    /// check go on whatever happens to the files.
    /// </summary>
    internal static class Installer
    {
        private const string NativeLibrary = "TiltFiveNative.dll";

        /// <summary>
        /// The library ships beside the plugin's DLL in BepInEx/plugins; the SDK loads it from the
        /// game's native plugin folder. Copies it there when it is missing or differs.
        /// </summary>
        internal static void Run()
        {
            string target = null;
            try
            {
                string source = Path.Combine(Path.GetDirectoryName(TaleSpireTiltFivePlugin.Instance.Info.Location), NativeLibrary);
                string folder = Path.Combine(Application.dataPath, "Plugins", "x86_64");
                target = Path.Combine(folder, NativeLibrary);
                if (!File.Exists(source))
                {
                    if (File.Exists(target))
                        TaleSpireTiltFivePlugin.Log.LogInfo($"{NativeLibrary} is not beside the plugin; using the one in {folder}.");
                    else
                        TaleSpireTiltFivePlugin.Log.LogError($"{NativeLibrary} is neither beside the plugin nor in {folder}; the Tilt Five glasses won't work.");
                    return;
                }
                bool present = File.Exists(target);
                // Same bytes means nothing to do; a different size or content is replaced.
                if (present && File.ReadAllBytes(source).SequenceEqual(File.ReadAllBytes(target)))
                {
                    TaleSpireTiltFivePlugin.Log.LogInfo($"{NativeLibrary} is up to date in {folder}.");
                    return;
                }
                Directory.CreateDirectory(folder);
                File.Copy(source, target, true);
                TaleSpireTiltFivePlugin.Log.LogInfo(present
                    ? $"Replaced the different {NativeLibrary} in {folder} with the plugin's copy."
                    : $"Copied {NativeLibrary} to {folder} for the Tilt Five SDK.");
            }
            catch (Exception e)
            {
                // A copy over a library the game already loaded fails; the old one keeps working.
                TaleSpireTiltFivePlugin.Log.LogError($"Could not install {NativeLibrary} ({e.GetType().Name}: {e.Message})" +
                    (File.Exists(target) ? "; keeping the one already there." : "; the Tilt Five glasses won't work."));
            }
        }

        /// <summary>
        /// One file per TaleSpire build in BepInEx's config folder, rewritten at each health
        /// check, so a game update that breaks a feature shows up against the build that did it.
        /// </summary>
        internal static void WriteCompatReport(string when, List<KeyValuePair<string, bool>> checks, string healthLine)
        {
            try
            {
                // Only letters, digits, dots and dashes of the build go into the file name.
                string build = new string(Application.version.Select(c => char.IsLetterOrDigit(c) || c == '.' || c == '-' ? c : '_').ToArray());
                string path = Path.Combine(BepInEx.Paths.ConfigPath, $"{TaleSpireTiltFivePlugin.PluginGuid}.compat-{build}.txt");
                var lines = new List<string>
                {
                    "time: " + DateTime.UtcNow.ToString("s", CultureInfo.InvariantCulture) + "Z",
                    "when: " + when,
                    "plugin: " + TaleSpireTiltFivePlugin.PluginVersion,
                    "unity: " + Application.unityVersion,
                    "talespire: " + Application.version,
                };
                lines.AddRange(checks.Select(c => c.Key + ": " + (c.Value ? "ok" : "FAILED")));
                lines.Add("health: " + healthLine);
                File.WriteAllLines(path, lines);
            }
            catch (Exception e)
            {
                TaleSpireTiltFivePlugin.Log.LogWarning($"Could not write the compatibility report ({e.GetType().Name}: {e.Message}).");
            }
        }
    }
}
