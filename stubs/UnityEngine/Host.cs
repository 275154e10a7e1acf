// Stand-in for the Unity engine: the frame loop the host steps, time, application, the logger's switches and the host's controls.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    // The host's side of the engine (not Unity API): it steps frames and plays the player's part.
    public static class Host
    {
        public class Draw
        {
            public Camera Camera;
        }

        public class Render
        {
            public Camera Camera;
            public List<Renderer> Enabled;
            public float ShowOverride;
            public List<string> Buffers;
        }

        public static float DeltaTime = 1f / 60f;
        public static string SceneName = "SampleScene";
        public static string DataPath = "", Version = "1.0";
        public static bool NewInputSystemOnly = true, KeyboardPresent = true;
        public static readonly List<Draw> Draws = new List<Draw>();
        public static readonly List<Render> Renders = new List<Render>();
        public static readonly List<Exception> Errors = new List<Exception>();

        internal static readonly List<Object> PendingDestroy = new List<Object>();
        internal static readonly List<Coroutine> Coroutines = new List<Coroutine>();
        internal static readonly List<(MonoBehaviour, string, float)> Invokes = new List<(MonoBehaviour, string, float)>();

        public static void Run(float seconds)
        {
            for (float end = Time.unscaledTime + seconds - DeltaTime / 2f; Time.unscaledTime < end;) Step();
        }

        public static void Step()
        {
            Time.frameCount++;
            Time.unscaledDeltaTime = DeltaTime;
            Time.unscaledTime += DeltaTime;
            // Time.time moves with unscaledTime, as there is no time scale; Unity's Time.time
            // follows Time.timeScale.
            Time.time += DeltaTime;
            Draws.Clear();
            Renders.Clear();

            var behaviours = MonoBehaviour.All.ToList();
            foreach (var b in behaviours)
                if (b.isActiveAndEnabled && !b.started) { b.started = true; Call(b, "Start"); }
            Each(behaviours, "Update");
            foreach (var co in Coroutines.ToList()) Advance(co);
            foreach (var inv in Invokes.Where(i => i.Item3 <= Time.time).ToList())
            {
                Invokes.Remove(inv);
                if (inv.Item1 && inv.Item1.gameObject.activeInHierarchy) Call(inv.Item1, inv.Item2);
            }
            Each(behaviours, "LateUpdate");

            foreach (var cam in Camera.allCameras.OrderBy(c => c.depth)) RenderCamera(cam);

            GUI.BeginPass();
            Each(MonoBehaviour.All.ToList(), "OnGUI");
            GUI.EndPass();

            var pending = PendingDestroy.ToList();
            PendingDestroy.Clear();
            foreach (var o in pending) Object.DestroyImmediate(o);
        }

        private static void Each(List<MonoBehaviour> behaviours, string method)
        {
            foreach (var b in behaviours) if (b.isActiveAndEnabled) Call(b, method);
        }

        /// <summary>
        /// Cameras draw nothing here: each one only records, between onPreCull and onPostRender,
        /// the enabled renderers, the global G_ShowOverride value and its command buffer names.
        /// </summary>
        private static void RenderCamera(Camera cam)
        {
            Camera.onPreCull?.Invoke(cam);
            Renders.Add(new Render
            {
                Camera = cam,
                Enabled = Resources.FindObjectsOfTypeAll<Renderer>().Where(r => r.enabled && r.gameObject.activeInHierarchy).ToList(),
                ShowOverride = Shader.GetGlobalFloat("G_ShowOverride"),
                Buffers = ((CameraEvent[])Enum.GetValues(typeof(CameraEvent))).SelectMany(cam.GetCommandBuffers).Select(b => b.name).ToList(),
            });
            Camera.onPostRender?.Invoke(cam);
        }

        // A throwing message is logged and the frame goes on, as in Unity.
        internal static void Call(MonoBehaviour b, string method)
        {
            var m = MonoBehaviour.Find(b.GetType(), method);
            if (m == null) return;
            // The return value is dropped, so a Start written as a coroutine never runs its body,
            // while Unity runs a Start returning IEnumerator as a coroutine.
            try { m.Invoke(b, null); }
            catch (System.Reflection.TargetInvocationException e) { Fail(e.InnerException); }
        }

        internal static void Fail(Exception e)
        {
            Errors.Add(e);
            Console.Error.WriteLine("[unity] exception: " + e);
        }

        // Runs a coroutine up to its next yield once whatever it waits on is over.
        internal static void Advance(Coroutine co)
        {
            if (!co.Owner || !co.Owner.gameObject.activeInHierarchy) { Coroutines.Remove(co); return; }
            if (co.Waiting != null && co.Waiting()) return;
            bool more;
            try { more = co.Routine.MoveNext(); }
            catch (Exception e) { Fail(e); more = false; }
            if (!more) { Coroutines.Remove(co); return; }
            float until;
            switch (co.Routine.Current)
            {
                case WaitForSecondsRealtime w:
                    until = Time.unscaledTime + w.Seconds;
                    co.Waiting = () => Time.unscaledTime < until;
                    break;
                // Any other yielded value, a nested Coroutine included, resumes on the next frame;
                // Unity waits for a yielded Coroutine to finish.
                default:
                    int frame = Time.frameCount;
                    co.Waiting = () => Time.frameCount == frame;
                    break;
            }
        }

        // Destroys every object and clears the engine's state, for a fresh start.
        public static void Reset()
        {
            foreach (var g in GameObject.All.ToList()) g.DestroyNow();
            MonoBehaviour.All.Clear();
            PendingDestroy.Clear();
            Coroutines.Clear();
            Invokes.Clear();
            Draws.Clear();
            Renders.Clear();
            Errors.Clear();
            Camera.onPreCull = null;
            Camera.onPostRender = null;
            Application.Reset();
            Time.Reset();
            Input.Reset();
            GUI.Reset();
            Shader.Globals.Clear();
            QualitySettings.shadowDistance = 150f;
            QualitySettings.lodBias = 2f;
            Debug.unityLogger.logEnabled = true;
            Debug.unityLogger.filterLogType = LogType.Log;
        }

        public static void Press(KeyCode key) => Input.Press(key);
        public static void Release(KeyCode key) => Input.Release(key);
        public static List<string> GuiTexts => GUI.Texts;
        public static List<float> Sliders => GUI.SliderValues;
        public static void Click(string text) => GUI.Clicks.Add(text);
        public static void SetSlider(int index, float value) => GUI.SliderSets[index] = value;
        public static void Quit() => Application.Quit();
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static int frameCount { get; internal set; }

        internal static void Reset()
        {
            time = unscaledTime = unscaledDeltaTime = 0f;
            frameCount = 0;
        }
    }

    public static class Application
    {
        public static event Action quitting;
        public static string dataPath => Host.DataPath;
        public static string version => Host.Version;
        /// <summary>
        /// A fixed string; Unity reports the running engine's version.
        /// </summary>
        public static string unityVersion => "2021.3.0f1";

        /// <summary>
        /// Only raises quitting and ends nothing, unlike a Unity player, which shuts down.
        /// </summary>
        public static void Quit() => quitting?.Invoke();

        internal static void Reset() => quitting = null;
    }

    public static class SystemInfo
    {
        // Nothing is drawn here, so there is no graphics device.
        public static GraphicsDeviceType graphicsDeviceType => GraphicsDeviceType.Null;
    }

    public static class Screen
    {
        /// <summary>
        /// Fixed, while Unity reports the actual screen size.
        /// </summary>
        public static int width => 1920;
        public static int height => 1080;
    }

    /// <summary>
    /// Only Log is defined; Unity's LogType also has Error, Assert, Warning and Exception.
    /// </summary>
    public enum LogType { Log = 3 }

    public interface ILogger
    {
        bool logEnabled { get; set; }
        LogType filterLogType { get; set; }
    }

    // Nothing logs through Unity here, so the logger only holds its switches.
    public class Logger : ILogger
    {
        public bool logEnabled { get; set; } = true;
        public LogType filterLogType { get; set; } = LogType.Log;
    }

    public static class Debug
    {
        public static ILogger unityLogger { get; } = new Logger();
    }
}
