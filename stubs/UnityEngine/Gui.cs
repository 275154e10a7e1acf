// Stand-in for the Unity engine: immediate-mode GUI that records what is drawn and takes the host's clicks and slider moves.
using System.Collections.Generic;

namespace UnityEngine
{
    public class GUIStyle
    {
        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            alignment = other.alignment; fontSize = other.fontSize; wordWrap = other.wordWrap; richText = other.richText;
        }

        public TextAnchor alignment { get; set; }
        public int fontSize { get; set; }
        public bool wordWrap { get; set; }
        public bool richText { get; set; }
    }

    public class GUISkin
    {
        public GUIStyle box { get; } = new GUIStyle { alignment = TextAnchor.UpperCenter };
    }

    public static class GUI
    {
        public delegate void WindowFunction(int id);

        internal static readonly List<string> Texts = new List<string>();
        internal static readonly List<float> SliderValues = new List<float>();
        internal static readonly List<string> Clicks = new List<string>();
        internal static readonly Dictionary<int, float> SliderSets = new Dictionary<int, float>();
        private static List<string> drawing = new List<string>();
        private static readonly List<float> sliders = new List<float>();
        private static readonly List<string> clicking = new List<string>();

        public static GUISkin skin { get; } = new GUISkin();

        // Clicks and slider moves the host asked for apply to the next pass.
        internal static void BeginPass()
        {
            drawing = new List<string>();
            sliders.Clear();
            clicking.Clear();
            clicking.AddRange(Clicks);
            Clicks.Clear();
        }

        internal static void EndPass()
        {
            Texts.Clear();
            Texts.AddRange(drawing);
            SliderValues.Clear();
            SliderValues.AddRange(sliders);
            SliderSets.Clear();
        }

        internal static void Reset()
        {
            BeginPass();
            EndPass();
        }

        internal static void Text(string text) => drawing.Add(text);
        internal static bool Clicked(string text)
        {
            Text(text);
            return clicking.Remove(text);
        }

        internal static float Slider(float value)
        {
            if (SliderSets.TryGetValue(sliders.Count, out float set)) value = set;
            sliders.Add(value);
            return value;
        }

        public static void Box(Rect position, string text, GUIStyle style) => Text(text);
        /// <summary>
        /// Empty here; Unity lets the user drag the window by this rect.
        /// </summary>
        public static void DragWindow(Rect position) { }

        /// <summary>
        /// Returns clientRect unchanged, where Unity returns the window's rect after any drag.
        /// </summary>
        public static Rect Window(int id, Rect clientRect, WindowFunction func, string text)
        {
            Text(text);
            func(id);
            return clientRect;
        }
    }

    public static class GUILayout
    {
        public static void Label(string text) => GUI.Text(text);
        public static bool Button(string text) => GUI.Clicked(text);
        public static bool Toggle(bool value, string text) => GUI.Clicked(text) ? !value : value;
        public static float HorizontalSlider(float value, float leftValue, float rightValue) => Mathf.Clamp(GUI.Slider(value), leftValue, rightValue);
        /// <summary>
        /// Space and the horizontal group calls do nothing here; Unity's automatic layout adds the
        /// gap and lays the controls between Begin and End in one row.
        /// </summary>
        public static void Space(float pixels) { }
        public static void BeginHorizontal() { }
        public static void EndHorizontal() { }
    }
}
