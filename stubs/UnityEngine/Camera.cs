// Stand-in for the Unity engine: cameras, frustum planes and the box test (GeometryUtility), command buffers, render textures and post-processing.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum CameraClearFlags { Skybox = 1, SolidColor = 2 }
    public enum RenderingPath { UsePlayerSettings = -1 }
    public enum DepthTextureMode { }
    public enum TransparencySortMode { }
    public enum StereoTargetEyeMask { None = 0, Both = 3 }

    public class Camera : Behaviour
    {
        public delegate void CameraCallback(Camera cam);
        public static CameraCallback onPreCull;
        public static CameraCallback onPostRender;

        private readonly Dictionary<CameraEvent, List<CommandBuffer>> buffers = new Dictionary<CameraEvent, List<CommandBuffer>>();

        public float depth { get; set; }
        public RenderTexture targetTexture { get; set; }
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public Rect rect { get; set; } = new Rect(0f, 0f, 1f, 1f);
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; }
        public RenderingPath renderingPath { get; set; } = RenderingPath.UsePlayerSettings;
        public bool allowHDR { get; set; } = true;
        public bool allowMSAA { get; set; } = true;
        public DepthTextureMode depthTextureMode { get; set; }
        public bool useOcclusionCulling { get; set; } = true;
        public int cullingMask { get; set; } = -1;
        public float[] layerCullDistances { get; set; } = new float[32];
        public bool layerCullSpherical { get; set; }
        public OpaqueSortMode opaqueSortMode { get; set; }
        public TransparencySortMode transparencySortMode { get; set; }
        public StereoTargetEyeMask stereoTargetEye { get; set; } = StereoTargetEyeMask.Both;

        // A set aspect stays, as in Unity.
        private float? setAspect;
        public float aspect
        {
            get => setAspect ?? (targetTexture != null ? (float)targetTexture.width / targetTexture.height
                : Screen.width * rect.width / (Screen.height * rect.height));
            set => setAspect = value;
        }

        public static Camera main => allCameras.FirstOrDefault(c => c.tag == "MainCamera");
        public static Camera[] allCameras => Object.FindObjectsOfType<Camera>().Where(c => c.isActiveAndEnabled).ToArray();

        // Unity's CopyFrom also takes the other camera's transform and layer.
        public void CopyFrom(Camera other)
        {
            depth = other.depth; targetTexture = other.targetTexture; orthographic = other.orthographic;
            orthographicSize = other.orthographicSize; fieldOfView = other.fieldOfView; nearClipPlane = other.nearClipPlane;
            farClipPlane = other.farClipPlane; rect = other.rect; clearFlags = other.clearFlags; backgroundColor = other.backgroundColor;
            renderingPath = other.renderingPath; allowHDR = other.allowHDR; allowMSAA = other.allowMSAA;
            depthTextureMode = other.depthTextureMode; useOcclusionCulling = other.useOcclusionCulling; cullingMask = other.cullingMask;
            layerCullDistances = (float[])other.layerCullDistances.Clone(); layerCullSpherical = other.layerCullSpherical;
            opaqueSortMode = other.opaqueSortMode; transparencySortMode = other.transparencySortMode; stereoTargetEye = other.stereoTargetEye;
            transform.position = other.transform.position;
            transform.rotation = other.transform.rotation;
            gameObject.layer = other.gameObject.layer;
        }

        public void AddCommandBuffer(CameraEvent evt, CommandBuffer buffer)
        {
            if (!buffers.TryGetValue(evt, out var list)) buffers[evt] = list = new List<CommandBuffer>();
            list.Add(buffer);
        }

        public void RemoveCommandBuffer(CameraEvent evt, CommandBuffer buffer)
        {
            if (buffers.TryGetValue(evt, out var list)) list.Remove(buffer);
        }

        public CommandBuffer[] GetCommandBuffers(CameraEvent evt) => buffers.TryGetValue(evt, out var list) ? list.ToArray() : new CommandBuffer[0];
        public int commandBufferCount => buffers.Values.Sum(l => l.Count);

    }

    public static class GeometryUtility
    {
        // True when the box is inside or crosses every plane (normals point into the kept side).
        public static bool TestPlanesAABB(Plane[] planes, Bounds bounds)
        {
            Vector3 c = bounds.center, e = bounds.extents;
            foreach (var p in planes)
            {
                Vector3 n = p.normal;
                float r = Math.Abs(n.x) * e.x + Math.Abs(n.y) * e.y + Math.Abs(n.z) * e.z;
                if (p.GetDistanceToPoint(c) + r < 0f) return false;
            }
            return true;
        }

        public static Plane[] CalculateFrustumPlanes(Camera camera)
        {
            var planes = new Plane[6];
            CalculateFrustumPlanes(camera, planes);
            return planes;
        }

        // Left, right, bottom, top, near, far; normals point into the frustum.
        public static void CalculateFrustumPlanes(Camera camera, Plane[] planes)
        {
            var t = camera.transform;
            Vector3 p = t.position, f = t.forward, u = t.up, r = t.right;
            if (camera.orthographic)
            {
                float h = camera.orthographicSize, w = h * camera.aspect;
                planes[0] = new Plane(r, p - r * w);
                planes[1] = new Plane(-r, p + r * w);
                planes[2] = new Plane(u, p - u * h);
                planes[3] = new Plane(-u, p + u * h);
            }
            else
            {
                float h = Mathf.Tan(camera.fieldOfView * 0.5f * Mathf.Deg2Rad), w = h * camera.aspect;
                planes[0] = Side(p, f, u, f - r * w);
                planes[1] = Side(p, f, u, f + r * w);
                planes[2] = Side(p, f, r, f - u * h);
                planes[3] = Side(p, f, r, f + u * h);
            }
            planes[4] = new Plane(f, p + f * camera.nearClipPlane);
            planes[5] = new Plane(-f, p + f * camera.farClipPlane);
        }

        private static Plane Side(Vector3 p, Vector3 forward, Vector3 along, Vector3 edge)
        {
            var n = Vector3.Cross(along, edge).normalized;
            return new Plane(Vector3.Dot(n, forward) < 0f ? -n : n, p);
        }
    }

    public class RenderTexture : Object
    {
        /// <summary>
        /// The depth argument is dropped in this stub, while Unity's RenderTexture keeps it as the
        /// bit depth of its depth buffer.
        /// </summary>
        public RenderTexture(int width, int height, int depth) { this.width = width; this.height = height; }
        public int width { get; }
        public int height { get; }
    }
}

namespace UnityEngine.Rendering
{
    public enum CameraEvent
    {
        BeforeDepthTexture, AfterDepthTexture, BeforeDepthNormalsTexture, AfterDepthNormalsTexture, BeforeGBuffer, AfterGBuffer,
        BeforeLighting, AfterLighting, BeforeFinalPass, AfterFinalPass, BeforeForwardOpaque, AfterForwardOpaque,
        BeforeImageEffectsOpaque, AfterImageEffectsOpaque, BeforeSkybox, AfterSkybox, BeforeForwardAlpha, AfterForwardAlpha,
        BeforeImageEffects, AfterImageEffects, AfterEverything, BeforeReflections, AfterReflections, BeforeHaloAndLensFlares, AfterHaloAndLensFlares
    }
    public enum OpaqueSortMode { }
    public enum ShadowCastingMode { Off = 0, On = 1 }
    public enum LightProbeUsage { BlendProbes = 1 }
    public enum BlendMode { SrcAlpha = 5, OneMinusSrcAlpha = 10 }
    public enum CullMode { Off = 0 }
    public enum CompareFunction { Always = 8 }
    public enum GraphicsDeviceType { Null = 4 }

    public class CommandBuffer
    {
        public string name { get; set; } = "";
        // No commands are recorded in the stand-in, so a buffer holds nothing.
        public int sizeInBytes => 0;
    }
}

namespace UnityEngine.Rendering.PostProcessing
{
    public sealed class PostProcessResources : Object { }

    public sealed class Fog { }

    public sealed class PostProcessLayer : MonoBehaviour
    {
        public enum Antialiasing { None }

        public Transform volumeTrigger;
        public LayerMask volumeLayer;
        public bool stopNaNPropagation = true;
        public bool finalBlitToCameraTarget;
        public Antialiasing antialiasingMode;
        public Fog fog = new Fog();
        private PostProcessResources m_Resources;

        public void Init(PostProcessResources resources)
        {
            if (resources != null) m_Resources = resources;
        }
    }
}

namespace Unity.Rendering
{
    public static class FrustumPlanes
    {
        // Kept out of line so a patch on it takes effect for every caller.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void BuildSoaPlanePackets(UnityEngine.Camera cam, UnityEngine.Plane[] planes) =>
            UnityEngine.GeometryUtility.CalculateFrustumPlanes(cam, planes);
    }
}
