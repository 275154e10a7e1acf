using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace TaleSpireTiltFive
{
    internal static class TileRenderHooks
    {
        // Filled by the rig; read by the Harmony patches below.
        internal static readonly List<Camera> EyeCameras = new List<Camera>();
        /// <summary>
        /// Set by the rig; while null the plane prefix leaves TaleSpire's camera alone.
        /// </summary>
        internal static Camera CullCamera;     // wide bounds around the map (culls the tiles)
        internal static Camera MainCamera;     // the TaleSpire camera
        internal static bool WideCulling = true;

        /// <summary>
        /// True as soon as the rig registers any eye camera, even if none of them is enabled.
        /// </summary>
        internal static bool Active => EyeCameras.Count > 0;

        internal static bool CullHookOk, DrawHookOk;
        private static Harmony harmony;
        private static int drawCalls;
        private static bool reportedDraws;

        internal static void Install()
        {
            var log = TaleSpireTiltFivePlugin.Log;
            harmony = new Harmony(TaleSpireTiltFivePlugin.PluginGuid);

            // Tile culling: FrustumPlanes.BuildSoaPlanePackets derives planes from a
            // Camera; the prefix swaps in our wide cull camera for TaleSpire's main camera.
            var fpType = AccessTools.TypeByName("Unity.Rendering.FrustumPlanes");
            // Looked up by name and shape because the type isn't referenced directly; any other
            // overload is left unpatched.
            var buildPackets = fpType?.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
                .FirstOrDefault(m => m.Name == "BuildSoaPlanePackets"
                                  && m.GetParameters().Length == 2
                                  && m.GetParameters()[0].ParameterType == typeof(Camera));
            if (buildPackets != null)
            {
                harmony.Patch(buildPackets, prefix: new HarmonyMethod(typeof(TileRenderHooks), nameof(BuildPlanesPrefix)));
                CullHookOk = true;
                log.LogInfo("Hooked " + fpType.FullName + ".BuildSoaPlanePackets(Camera, ...) for wide culling.");
            }
            else log.LogWarning("FrustumPlanes.BuildSoaPlanePackets(Camera, ...) not found; tiles outside TaleSpire's own view will be culled in the glasses.");

            // Tile drawing targets TaleSpire's own camera only; replacing the draw call
            // with the for-all-cameras wrapper renders the same command for every eye camera.
            var bpType = AccessTools.TypeByName("BoardPresentation");
            var cullAndRender = bpType != null ? AccessTools.Method(bpType, "CullAndRender") : null;
            if (cullAndRender != null)
            {
                harmony.Patch(cullAndRender, transpiler: new HarmonyMethod(typeof(TileRenderHooks), nameof(CullAndRenderTranspiler)));
                log.LogInfo("Hooked BoardPresentation.CullAndRender tile draws for the eye cameras.");
            }
            else log.LogWarning("BoardPresentation.CullAndRender not found; tiles won't render in the glasses.");
        }

        // Runs before every plane-packet build; while the glasses are active, TaleSpire's
        // main camera is swapped for the wide cull camera.
        private static void BuildPlanesPrefix(ref Camera cam)
        {
            // Only TaleSpire's main camera is swapped, so other callers keep their own frustum.
            if (WideCulling && Active && CullCamera != null && cam != null && cam == MainCamera)
                cam = CullCamera;
        }

        // Redirect every 12-argument Graphics.DrawMeshInstancedIndirect call to
        // DrawForAllCameras, which takes the same arguments.
        private static IEnumerable<CodeInstruction> CullAndRenderTranspiler(IEnumerable<CodeInstruction> instructions)
        {
            var replacement = AccessTools.Method(typeof(TileRenderHooks), nameof(DrawForAllCameras));
            int replaced = 0;
            foreach (var ins in instructions)
            {
                // Only the 12-parameter overload matches DrawForAllCameras' signature; other
                // overloads stay untouched.
                if ((ins.opcode == OpCodes.Call || ins.opcode == OpCodes.Callvirt)
                    && ins.operand is MethodInfo m
                    && m.DeclaringType == typeof(Graphics)
                    && m.Name == "DrawMeshInstancedIndirect"
                    && m.GetParameters().Length == 12)
                {
                    // Callvirt is changed to Call because the replacement is static; the stack
                    // layout is unchanged since the original is static too.
                    ins.opcode = OpCodes.Call;
                    ins.operand = replacement;
                    replaced++;
                }
                yield return ins;
            }
            // Set while Harmony applies the patch; zero matches leaves tiles missing in the
            // glasses but TaleSpire keeps its own draws.
            DrawHookOk = replaced > 0;
            TaleSpireTiltFivePlugin.Log.LogInfo($"CullAndRender transpiler replaced {replaced} tile draw call(s).");
            if (replaced == 0)
                TaleSpireTiltFivePlugin.Log.LogWarning("Tile draw hook found no draw calls to patch; TaleSpire may have changed. Tiles will be missing in the glasses.");
        }

        // Draw for the camera TaleSpire asked for, then repeat the identical command
        // for every active eye camera.
        public static void DrawForAllCameras(
            Mesh mesh, int submeshIndex, Material material, Bounds bounds,
            ComputeBuffer bufferWithArgs, int argsOffset, MaterialPropertyBlock properties,
            ShadowCastingMode castShadows, bool receiveShadows, int layer,
            Camera camera, LightProbeUsage lightProbeUsage)
        {
            // TaleSpire's own draw always goes first, unchanged.
            Graphics.DrawMeshInstancedIndirect(mesh, submeshIndex, material, bounds, bufferWithArgs,
                argsOffset, properties, castShadows, receiveShadows, layer, camera, lightProbeUsage);

            // Only mirror draws that target a specific camera.
            if (camera == null || !Active) return;
            // Each enabled eye gets its own draw with the same args buffer; with four players that
            // is up to eight extra draws per call.
            for (int i = 0; i < EyeCameras.Count; i++)
            {
                var cam = EyeCameras[i];
                // Inactive eyes are skipped and don't count towards drawCalls.
                if (cam == null || !cam.isActiveAndEnabled) continue;
                Graphics.DrawMeshInstancedIndirect(mesh, submeshIndex, material, bounds, bufferWithArgs,
                    argsOffset, properties, castShadows, receiveShadows, layer, cam, lightProbeUsage);
                drawCalls++;
            }
            if (!reportedDraws && drawCalls > 0)
            {
                reportedDraws = true;
                TaleSpireTiltFivePlugin.Log.LogInfo($"Tile draws are now being issued for {EyeCameras.Count} eye camera(s).");
            }
        }
    }
}
