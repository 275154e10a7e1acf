// Stand-in for the Unity engine: renderers, text, materials, shaders, meshes and the instanced draw call (nothing is drawn).
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum TextAnchor { UpperLeft, UpperCenter, MiddleLeft, MiddleCenter, LowerLeft, LowerCenter }
    public enum TextAlignment { Left, Center }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public Material sharedMaterial { get; set; }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;

        // Nothing is drawn, so the block's values are not kept.
        public void SetPropertyBlock(MaterialPropertyBlock properties) { }
    }

    public class MeshRenderer : Renderer { }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class LineRenderer : Renderer
    {
        private Vector3[] points = new Vector3[2];

        public bool useWorldSpace { get; set; } = true;
        public bool loop { get; set; }
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public float widthMultiplier { get; set; } = 1f;
        public int positionCount
        {
            get => points.Length;
            set => System.Array.Resize(ref points, value);
        }
        public void SetPosition(int index, Vector3 position) => points[index] = position;
        public Vector3 GetPosition(int index) => points[index];
    }

    // Nothing is drawn, so no trail points are kept.
    public class TrailRenderer : Renderer
    {
        public float time { get; set; } = 5f;
        public bool emitting { get; set; } = true;
        public float minVertexDistance { get; set; } = 0.1f;
        public float widthMultiplier { get; set; } = 1f;
        public Gradient colorGradient { get; set; } = new Gradient();
        public void Clear() { }
    }

    public class Font : Object
    {
        public Font(string name) { this.name = name; material = new Material(Shader.Find("GUI/Text Shader")); }
        public Material material { get; set; }
    }

    [RequireComponent(typeof(MeshRenderer))]
    public class TextMesh : Component
    {
        public string text { get; set; } = "";
        public Color color { get; set; } = Color.white;
        public int fontSize { get; set; }
        public float characterSize { get; set; } = 1f;
        public TextAnchor anchor { get; set; }
        public TextAlignment alignment { get; set; }
        public Font font { get; set; }
    }

    public class Shader : Object
    {
        private static readonly string[] Builtin = { "Hidden/Internal-Colored", "Sprites/Default", "Unlit/Color", "Standard", "GUI/Text Shader", "Unlit/Transparent" };
        private static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        internal static readonly Dictionary<int, float> Globals = new Dictionary<int, float>();

        private Shader(string name) { this.name = name; }
        /// <summary>
        /// Each call makes a new Shader, so two finds of one name are never ==; Unity gives back
        /// the same shader each time.
        /// </summary>
        public static Shader Find(string name) => Builtin.Contains(name) ? new Shader(name) : null;

        public static int PropertyToID(string name)
        {
            if (!ids.TryGetValue(name, out int id)) ids[name] = id = ids.Count + 1;
            return id;
        }

        public static void SetGlobalFloat(int nameID, float value) => Globals[nameID] = value;
        public static void SetGlobalFloat(string name, float value) => SetGlobalFloat(PropertyToID(name), value);
        public static float GetGlobalFloat(int nameID) => Globals.TryGetValue(nameID, out float v) ? v : 0f;
        public static float GetGlobalFloat(string name) => GetGlobalFloat(PropertyToID(name));
    }

    // Nothing is drawn, so shader properties set on a material or block are not kept.
    public class Material : Object
    {
        public Material(Shader shader) { name = shader?.name ?? ""; }
        public int renderQueue { get; set; } = 2000;
        public void SetInt(string name, int value) { }
    }

    public sealed class MaterialPropertyBlock
    {
        public void SetColor(string name, Color value) { }
    }

    // Nothing is drawn, so a mesh keeps no bounds.
    public class Mesh : Object
    {
        /// <summary>
        /// Reading gives back the array that was set, so edits to it change the mesh; Unity returns
        /// a copy on each read.
        /// </summary>
        public Vector3[] vertices { get; set; }
        public int[] triangles { get; set; }
        public void RecalculateBounds() { }
    }

    // Nothing is drawn, so no GPU memory is held.
    public sealed class ComputeBuffer
    {
        public ComputeBuffer(int count, int stride) { }
    }

    // Nothing is drawn, so gradients keep no keys.
    public struct GradientColorKey
    {
        public GradientColorKey(Color col, float time) { }
    }

    public struct GradientAlphaKey
    {
        public GradientAlphaKey(float alpha, float time) { }
    }

    public class Gradient
    {
        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys) { }
    }

    public static class QualitySettings
    {
        public static float shadowDistance { get; set; } = 150f;
        public static float lodBias { get; set; } = 2f;
    }

    public static class Graphics
    {
        // Records the camera the draw was issued for; nothing is drawn.
        public static void DrawMeshInstancedIndirect(Mesh mesh, int submeshIndex, Material material, Bounds bounds,
            ComputeBuffer bufferWithArgs, int argsOffset, MaterialPropertyBlock properties, ShadowCastingMode castShadows,
            bool receiveShadows, int layer, Camera camera, LightProbeUsage lightProbeUsage)
        {
            Host.Draws.Add(new Host.Draw { Camera = camera });
        }
    }
}
