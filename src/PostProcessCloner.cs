using System;
using System.Reflection;
using UnityEngine;
using UnityEngine.Rendering.PostProcessing;

namespace TaleSpireTiltFive
{
    /// <summary>
    /// TaleSpire renders through the Post Processing v2 stack on its camera. Every eye camera is
    /// handed the same PPv2 resources, the same volume layer mask and the TaleSpire camera as its
    /// volume trigger, so the board grades like the normal TaleSpire camera.
    /// </summary>
    internal static class PostProcessCloner
    {
        /// <summary>
        /// For an eye camera that already has a PostProcessLayer: points its volume trigger at the
        /// source camera and copies the mask and fog. Without a layer on the target nothing is
        /// added.
        /// </summary>
        internal static void Retarget(GameObject target, Camera source)
        {
            try
            {
                PostProcessLayer layer = target.GetComponent<PostProcessLayer>();
                if (layer == null)
                {
                    return;
                }

                // Without a source layer only the trigger is repointed; the mask and fog keep
                // their current values.
                PostProcessLayer srcLayer = source.GetComponent<PostProcessLayer>();
                layer.volumeTrigger = source.transform;
                if (srcLayer != null)
                {
                    layer.volumeLayer = srcLayer.volumeLayer;
                    layer.fog = srcLayer.fog;
                }
            }
            catch (Exception e)
            {
                TaleSpireTiltFivePlugin.Log.LogWarning("PostProcessLayer retarget failed: " + e.Message);
            }
        }

        /// <summary>
        /// Adds a PostProcessLayer to the target and fills it from the source camera's layer. It
        /// must not be called twice on the same target, since AddComponent would stack a second
        /// layer.
        /// </summary>
        internal static void TryClone(Camera source, GameObject target)
        {
            try
            {
                PostProcessLayer srcLayer = source.GetComponent<PostProcessLayer>();
                if (srcLayer == null)
                {
                    TaleSpireTiltFivePlugin.Log.LogInfo("TaleSpire camera has no PostProcessLayer; eye cameras will render without post-processing.");
                    return;
                }

                PostProcessLayer layer = target.AddComponent<PostProcessLayer>();
                layer.volumeLayer = srcLayer.volumeLayer;
                layer.volumeTrigger = source.transform;
                layer.stopNaNPropagation = srcLayer.stopNaNPropagation;

                // Keep the final blit on the camera's own target rather than rerouting it to the backbuffer.
                layer.finalBlitToCameraTarget = false;
                // Antialiasing is forced off here instead of being copied from the source.
                layer.antialiasingMode = PostProcessLayer.Antialiasing.None;
                layer.fog = srcLayer.fog;

                // The resources field is private, so it is read by reflection. If its name
                // differs, the field is null and the else branch below drops the new layer.
                FieldInfo resField = typeof(PostProcessLayer).GetField("m_Resources", BindingFlags.Instance | BindingFlags.NonPublic);
                PostProcessResources res = resField?.GetValue(srcLayer) as PostProcessResources;
                if (res != null)
                {
                    // Init must run with the resources before the layer can render; a layer left
                    // without them is removed straight away.
                    layer.Init(res);
                    TaleSpireTiltFivePlugin.Log.LogInfo("Cloned PostProcessLayer (volume layer mask " + layer.volumeLayer.value + ").");
                }
                else
                {
                    // DestroyImmediate removes the half-set-up layer in the same frame, so it
                    // never renders.
                    UnityEngine.Object.DestroyImmediate(layer);
                    TaleSpireTiltFivePlugin.Log.LogWarning("Could not read PostProcessResources from TaleSpire's camera; skipping post-processing on eye cameras.");
                }
            }
            catch (Exception e)
            {
                TaleSpireTiltFivePlugin.Log.LogWarning("PostProcessLayer clone failed: " + e.Message);
            }
        }
    }
}
