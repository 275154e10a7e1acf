using UnityEngine;
using UnityEngine.Rendering;

namespace TaleSpireTiltFive
{
    // Shared materials, meshes and the font for the wand's world-space UI, and
    // the two builders every piece of it is made from. Sizes are table
    // centimetres in the parent's space.
    internal class UiKit
    {
        internal readonly Material Overlay;   // drawn over the scene: cursor dot, UI line
        internal readonly Material Lines;     // world lines and panels
        internal readonly Mesh Disc;          // radius 0.5 in the XY plane
        internal readonly Font Text;          // null: no font, texts stay empty
        readonly Mesh quad;

        internal bool Ok { get { return Overlay != null && Lines != null; } }

        internal UiKit()
        {
            Shader shader = Shader.Find("Hidden/Internal-Colored");
            if (shader != null)
            {
                Overlay = MakeMaterial(shader, 4000);
                Overlay.SetInt("_ZTest", (int)CompareFunction.Always);
                Lines = MakeMaterial(shader, 3100);
            }

            quad = MakeMesh("T5 UI Quad", new Vector3[]
            {
                new Vector3(-0.5f, -0.5f, 0f), new Vector3(-0.5f, 0.5f, 0f),
                new Vector3(0.5f, 0.5f, 0f), new Vector3(0.5f, -0.5f, 0f),
            }, new int[] { 0, 1, 2, 0, 2, 3 });

            // A triangle fan, wound clockwise as seen from -Z like the quad.
            const int segments = 24;
            Vector3[] v = new Vector3[segments + 1];
            int[] tri = new int[segments * 3];
            for (int i = 0; i < segments; i++)
            {
                float a = -i * Mathf.PI * 2f / segments;
                v[i + 1] = new Vector3(Mathf.Cos(a), Mathf.Sin(a), 0f) * 0.5f;
                tri[i * 3 + 1] = i + 1;
                tri[i * 3 + 2] = (i + 1) % segments + 1;
            }
            Disc = MakeMesh("T5 UI Disc", v, tri);

            // Newer Unity ships LegacyRuntime.ttf, older Arial.ttf; a missing one throws.
            foreach (string name in new[] { "LegacyRuntime.ttf", "Arial.ttf" })
            {
                try
                {
                    Text = Resources.GetBuiltinResource<Font>(name);
                }
                catch
                {
                    Text = null;
                }
                if (Text != null)
                {
                    break;
                }
            }
        }

        static Material MakeMaterial(Shader shader, int queue)
        {
            Material m = new Material(shader);
            m.SetInt("_SrcBlend", (int)BlendMode.SrcAlpha);
            m.SetInt("_DstBlend", (int)BlendMode.OneMinusSrcAlpha);
            m.SetInt("_Cull", (int)CullMode.Off);
            m.SetInt("_ZWrite", 0);
            m.renderQueue = queue;
            return m;
        }

        static Mesh MakeMesh(string name, Vector3[] vertices, int[] triangles)
        {
            Mesh mesh = new Mesh();
            mesh.name = name;
            mesh.vertices = vertices;
            mesh.triangles = triangles;
            mesh.RecalculateBounds();
            return mesh;
        }

        // A flat shape (the quad when none is given) in one colour.
        internal MeshRenderer MakeQuad(Transform parent, string name, Material material, Color color, Mesh shape = null)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.AddComponent<MeshFilter>().sharedMesh = shape != null ? shape : quad;
            MeshRenderer r = go.AddComponent<MeshRenderer>();
            r.sharedMaterial = material;
            r.shadowCastingMode = ShadowCastingMode.Off;
            r.receiveShadows = false;
            SetColor(r, color);
            return r;
        }

        // A text whose letters are `size` cm high.
        internal TextMesh MakeText(Transform parent, string name, Color color, float size, TextAnchor anchor)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(parent, false);
            MeshRenderer r = go.AddComponent<MeshRenderer>();
            r.shadowCastingMode = ShadowCastingMode.Off;
            r.receiveShadows = false;
            TextMesh t = go.AddComponent<TextMesh>();
            t.font = Text;
            if (Text != null)
            {
                r.sharedMaterial = Text.material;
            }
            // A TextMesh line is about fontSize * characterSize / 10 units high.
            t.fontSize = 48;
            t.characterSize = size * 10f / 48f;
            t.anchor = anchor;
            t.alignment = anchor == TextAnchor.UpperLeft || anchor == TextAnchor.MiddleLeft || anchor == TextAnchor.LowerLeft
                ? TextAlignment.Left : TextAlignment.Center;
            t.color = color;
            return t;
        }

        // Per-renderer colour; the shared material stays untouched.
        internal static void SetColor(Renderer renderer, Color color)
        {
            MaterialPropertyBlock block = new MaterialPropertyBlock();
            block.SetColor("_Color", color);
            renderer.SetPropertyBlock(block);
        }
    }
}
