/*
 * Writes diagnostic snapshots to the plugin log: Tilt Five SDK state for the glasses and four
 * seats, the eye cameras, every scene camera with its components, one camera's command buffers,
 * and the members of camera-controller types found by reflection. The methods only read and log.
 * SDK and reflection calls sit in try blocks, so a failure becomes a placeholder value or a
 * warning rather than an exception for the caller.
 */
using System;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.Rendering;
using TiltFive;

namespace TaleSpireTiltFive
{
    internal static class Diagnostics
    {
        internal static void LogT5Status(GameBoard board, Camera tsCam, Camera spectator)
        {
            ManualLogSource log = TaleSpireTiltFivePlugin.Log;
            string service = "?";
            try
            {
                // A throwing call is logged as "err:" plus the exception type name, so the status
                // line is still written.
                service = SystemControl.GetServiceCompatibility().ToString();
            }
            catch (Exception e)
            {
                service = "err:" + e.GetType().Name;
            }

            // Each flag stays false if its SDK call throws, so a failure reads like a negative
            // answer.
            bool hasHandle = false;
            bool connected = false;
            bool tracked = false;
            try
            {
                // Only whether a handle exists is logged; the handle itself is discarded.
                hasHandle = Player.TryGetGlassesHandle(PlayerIndex.One, out _);
            }
            catch
            {
            }

            try
            {
                connected = Player.IsConnected(PlayerIndex.One);
            }
            catch
            {
            }

            try
            {
                tracked = Glasses.IsTracked(PlayerIndex.One);
            }
            catch
            {
            }

            var seats = new System.Collections.Generic.List<string>();
            // Seats 1 to 4 are cast to PlayerIndex; a connected seat is listed as "P2+" when
            // tracked or "P2-" when not, and a seat whose call throws is left out.
            for (int s = 1; s <= 4; s++)
            {
                bool c = false;
                bool t = false;
                try
                {
                    c = Player.IsConnected((PlayerIndex)s);
                    t = c && Glasses.IsTracked((PlayerIndex)s);
                }
                catch
                {
                }

                if (c)
                {
                    seats.Add("P" + s + (t ? "+" : "-"));
                }
            }

            // FindObjectsOfTypeAll also returns cameras outside loaded scenes, which the IsValid
            // check drops. The query is lazy and runs only when string.Join builds the log line
            // below.
            System.Collections.Generic.IEnumerable<string> eyes = Resources.FindObjectsOfTypeAll<Camera>()
                .Where(c => c != null && (c.name == "Left Eye Camera" || c.name == "Right Eye Camera") && c.gameObject.scene.IsValid())
                .Select(c => string.Format("{0}[en={1} rt={2} pos={3:F1} mask=0x{4:X}]",
                    c.name, c.isActiveAndEnabled,
                    c.targetTexture ? c.targetTexture.width + "x" + c.targetTexture.height : "none",
                    c.transform.position, c.cullingMask));
            // -1 marks a missing spectator, kept apart from 0 for a spectator without
            // SplitStereoCamera.
            int splitStereoCount = spectator != null ? spectator.GetComponents<TiltFive.SplitStereoCamera>().Length : -1;

            log.LogInfo(
                "[status] players=[" + string.Join(" ", seats)
                + "] service=" + service + " handle=" + hasHandle + " connected=" + connected + " tracked=" + tracked
                + " splitStereo=" + splitStereoCount + " "
                + "board=" + (board ? board.transform.position.ToString("F1") + " x" + board.localScale.ToString("0.##") : "null")
                + " tsCam=" + (tsCam ? tsCam.name + "@" + tsCam.transform.position.ToString("F1") : "null")
                + " eyes: " + string.Join(" ", eyes));
        }

        internal static void LogCameras()
        {
            ManualLogSource log = TaleSpireTiltFivePlugin.Log;
            foreach (Camera c in Resources.FindObjectsOfTypeAll<Camera>())
            {
                // Cameras in no scene, such as prefab assets, have a null scene name and are
                // skipped.
                if (c.gameObject.scene.name == null)
                {
                    continue;
                }

                // A component that compares equal to null is written as "null" instead of calling
                // GetType on it.
                string comps = string.Join(", ", c.GetComponents<Component>().Select(x => x == null ? "null" : x.GetType().Name));
                log.LogInfo(string.Format("[cam] '{0}' active={1} depth={2} tag={3} mask=0x{4:X} rt={5} path={6} comps=[{7}]",
                    c.name, c.isActiveAndEnabled, c.depth, c.tag, c.cullingMask, c.targetTexture != null, c.renderingPath, comps));
            }
        }

        /// <summary>
        /// Logs every command buffer on cam at each CameraEvent, then the count; label only tags
        /// the lines. cam must not be null.
        /// </summary>
        internal static void LogCommandBuffers(Camera cam, string label)
        {
            ManualLogSource log = TaleSpireTiltFivePlugin.Log;
            int total = 0;
            foreach (CameraEvent ev in Enum.GetValues(typeof(CameraEvent)))
            {
                foreach (CommandBuffer cb in cam.GetCommandBuffers(ev))
                {
                    log.LogInfo(string.Format("[cmdbuf] {0} {1}: '{2}' ({3} bytes)", label, ev, cb.name, cb.sizeInBytes));
                    total++;
                }
            }

            log.LogInfo(string.Format("[cmdbuf] {0}: {1} buffer(s) total.", label, total));
        }

        internal static void LogCameraControllerMembers()
        {
            ManualLogSource log = TaleSpireTiltFivePlugin.Log;
            // Any failure outside the per-assembly type load ends the whole scan with one warning.
            try
            {
                foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
                {
                    string an = asm.GetName().Name;
                    if (!an.StartsWith("Bouncyrock") && an != "Assembly-CSharp")
                    {
                        continue;
                    }

                    Type[] types;
                    try
                    {
                        types = asm.GetTypes();
                    }
                    catch (ReflectionTypeLoadException rtle)
                    {
                        // If some types fail to load, the loaded ones are still searched and the
                        // null slots are dropped.
                        types = rtle.Types.Where(t => t != null).ToArray();
                    }

                    foreach (Type t in types.Where(t => t.Name == "CameraController" || t.Name == "ActiveCameraManager"))
                    {
                        log.LogInfo("[ctrl] " + t.FullName + " in " + an);
                        // DeclaredOnly omits inherited members; at most 60 fields and 60
                        // properties are logged per type.
                        foreach (FieldInfo f in t.GetFields(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic).Take(60))
                        {
                            log.LogInfo("[ctrl]   field " + (f.IsStatic ? "static " : "") + f.FieldType.Name + " " + f.Name);
                        }

                        foreach (PropertyInfo p in t.GetProperties(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic).Take(60))
                        {
                            log.LogInfo("[ctrl]   prop " + p.PropertyType.Name + " " + p.Name);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                log.LogWarning("Camera controller reflection failed: " + e.Message);
            }
        }
    }
}
