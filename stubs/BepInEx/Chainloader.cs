// Stand-in for BepInEx: the chain loader that loads the plugins from BepInEx/plugins onto one manager object.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        internal static readonly ManualLogSource Log = new ManualLogSource("BepInEx");

        // Sets the paths under the game folder, creates the folders and starts a fresh LogOutput.log.
        public static void Initialize(string gameRootPath)
        {
            Paths.BepInExRootPath = Path.Combine(gameRootPath, "BepInEx");
            Paths.ConfigPath = Path.Combine(Paths.BepInExRootPath, "config");
            Paths.PluginPath = Path.Combine(Paths.BepInExRootPath, "plugins");
            Directory.CreateDirectory(Paths.ConfigPath);
            Directory.CreateDirectory(Paths.PluginPath);
            File.WriteAllText(Path.Combine(Paths.BepInExRootPath, "LogOutput.log"), "");
            PluginInfos.Clear();
            Log.LogMessage("Chainloader ready");
        }

        // Loads every assembly under the plugins folder and adds each [BepInPlugin] class to the manager object.
        public static void Start()
        {
            var found = new List<(PluginInfo info, Type type)>();
            // Plugins load here in the ordinal order of their file paths, and every assembly is
            // loaded just to look for plugins; BepInEx orders plugins by their declared
            // dependencies and checks those attributes.
            foreach (string dll in Directory.GetFiles(Paths.PluginPath, "*.dll", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
            {
                Type[] all;
                try { all = Assembly.LoadFrom(dll).GetTypes(); }
                catch (BadImageFormatException) { continue; } // native libraries
                catch (ReflectionTypeLoadException e) { all = e.Types.Where(t => t != null).ToArray(); }
                foreach (Type t in all)
                {
                    var meta = t.GetCustomAttribute<BepInPlugin>();
                    if (meta == null || t.IsAbstract || !typeof(BaseUnityPlugin).IsAssignableFrom(t)) continue;
                    found.Add((new PluginInfo { Metadata = meta, Location = dll }, t));
                }
            }
            Log.LogInfo($"{found.Count} plugin{(found.Count == 1 ? "" : "s")} to load");

            var manager = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(manager);
            foreach (var (info, type) in found)
            {
                // Of two classes with one GUID, the first in path order wins here, while BepInEx
                // keeps the highest version.
                if (PluginInfos.ContainsKey(info.Metadata.GUID))
                {
                    Log.LogWarning($"Skipping [{info}] because a plugin with the GUID {info.Metadata.GUID} is already loaded");
                    continue;
                }
                Log.LogInfo($"Loading [{info}]");
                PluginInfos[info.Metadata.GUID] = info;
                try { info.Instance = (BaseUnityPlugin)manager.AddComponent(type); }
                catch (Exception e)
                {
                    PluginInfos.Remove(info.Metadata.GUID);
                    Log.LogError($"Error loading [{info}] : {e}");
                }
            }
            Log.LogMessage("Chainloader startup complete");
        }
    }
}
