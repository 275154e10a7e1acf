/*
 * BepInEx entry point for the plugin. Awake binds every setting to the BepInEx config file and
 * installs the Harmony render hooks. It then creates a hidden, persistent bootstrap object whose
 * Bootstrapper component holds a reference back to this plugin. CreateRig takes TaleSpire's camera
 * and builds the rig on a second persistent object. The static Log and Instance fields are how the
 * other classes reach the plugin, and OnQuit releases the Tilt Five native plugin at shutdown.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using TiltFive;
using UnityEngine;

namespace TaleSpireTiltFive
{
    /// <summary>
    /// The attribute's GUID is also used as the Harmony id in TileRenderHooks.Install, so all
    /// patches are registered under this one id.
    /// </summary>
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public class TaleSpireTiltFivePlugin : BaseUnityPlugin
    {
        public const string PluginGuid = "com.evverel.talespire.tiltfive";
        public const string PluginName = "TaleSpire Tilt Five";
        public const string PluginVersion = "1.0.0";

        /// <summary>
        /// These fields are static so other classes such as CutPlane, HiddenCreatureFilter and
        /// TileRenderHooks can log without holding a reference. They stay null until Awake runs,
        /// which is why OnQuit and OnDestroy use Log?.
        /// </summary>
        internal static ManualLogSource Log;
        internal static TaleSpireTiltFivePlugin Instance;

        /// <summary>
        /// All of these fields stay null until Awake binds them. Callers read the current setting
        /// through .Value.
        /// </summary>
        internal ConfigEntry<float> TileSizeCm;
        internal ConfigEntry<float> TileWorldUnits;
        internal ConfigEntry<float> BoardZoom;
        internal ConfigEntry<float> BoardHeight;
        internal ConfigEntry<bool> FollowCamera;
        internal ConfigEntry<bool> FollowCameraYaw;
        internal ConfigEntry<bool> ShowPreview;
        internal ConfigEntry<bool> ShowOverlay;
        internal ConfigEntry<string> PerfMode;
        internal ConfigEntry<float> EyeShadowDistance;
        internal ConfigEntry<float> EyeLodBias;
        internal ConfigEntry<bool> EyePostProcessing;
        internal ConfigEntry<bool> CopyPostProcessing;
        internal ConfigEntry<bool> MirrorCommandBuffers;
        internal ConfigEntry<bool> MatchGlassesFramerate;
        internal ConfigEntry<bool> VerboseDiagnostics;
        internal ConfigEntry<bool> WideCulling;
        internal ConfigEntry<float> CullRadius;
        internal ConfigEntry<int> PlayerCount;
        internal ConfigEntry<bool> WandControls;
        internal ConfigEntry<bool> PointerFromEyes;
        internal ConfigEntry<int> GmSeat;
        internal ConfigEntry<bool> RestrictToOwnMinis;
        internal ConfigEntry<bool> HideHiddenFromPlayers;
        internal ConfigEntry<bool> AllowPersonalView;
        internal ConfigEntry<float> LevelStep;
        internal ConfigEntry<float> LevelCutHeight;

        /// <summary>
        /// Set only by CreateRig. Each call builds a new rig object and replaces this reference.
        /// </summary>
        private TaleSpireRig rig;

        private void Awake()
        {
            // These are assigned before anything else in Awake because TileRenderHooks.Install and
            // later steps log through TaleSpireTiltFivePlugin.Log.
            Instance = this;
            Log = Logger;

            // Config.Bind returns the value already stored in the config file under this section
            // and key. If there is none, it writes the default given here.
            TileSizeCm = Config.Bind("Scale", "TileSizeCm", 2.54f,
                "Physical size of one TaleSpire tile on the Tilt Five board, in centimeters. 2.54 = classic 1-inch miniature grid.");
            TileWorldUnits = Config.Bind("Scale", "TileWorldUnits", 1f,
                "Size of one TaleSpire tile in Unity world units (TaleSpire tiles are believed to be 1 unit).");
            BoardZoom = Config.Bind("Scale", "BoardZoom", 1f,
                "Extra zoom multiplier. >1 shows more of the map on the board (smaller minis). Adjust live with PageUp/PageDown.");
            BoardHeight = Config.Bind("Board", "BoardHeight", -0.2f,
                "World Y height (in tiles) the physical gameboard surface sits at. Lower = scene sits higher above the board. Adjust live with Home/End.");
            FollowCamera = Config.Bind("Board", "FollowCamera", true,
                "Keep the board centered on where the TaleSpire camera is looking. Toggle live with F9.");
            FollowCameraYaw = Config.Bind("Board", "FollowCameraYaw", false,
                "Also rotate the board when the TaleSpire camera rotates. Off = use F10 to align once.");
            // AcceptableValueList limits this setting to the three listed strings.
            PerfMode = Config.Bind("Performance", "Mode", "Auto",
                new ConfigDescription("Eye-camera quality. Auto = full quality for 1-2 players, the Fast settings from 3 players up. Quality = always full. Fast = always the Fast settings.",
                    new AcceptableValueList<string>("Auto", "Quality", "Fast")));
            EyeShadowDistance = Config.Bind("Performance", "EyeShadowDistance", 25f,
                "Fast mode: shadow distance for the glasses, in tiles (times board zoom).");
            EyeLodBias = Config.Bind("Performance", "EyeLodBias", 0.7f,
                "Fast mode: level-of-detail bias for the glasses (lower = simpler models sooner).");
            EyePostProcessing = Config.Bind("Performance", "EyePostProcessing", false,
                "Fast mode: keep post-processing (colour grading, bloom) on the glasses.");
            ShowOverlay = Config.Bind("Display", "ShowOverlay", false,
                "Frame-time overlay in the corner of the PC screen (fps, per-eye render time, players, health). Toggle live with F3.");
            ShowPreview = Config.Bind("Display", "ShowPreview", true,
                "Draw a picture-in-picture mirror of the left eye in the corner of the TaleSpire window. Toggle live with F11.");
            CopyPostProcessing = Config.Bind("Display", "CopyPostProcessing", true,
                "Clone TaleSpire's PostProcessLayer onto the eye cameras (color grading, bloom, fog).");
            MirrorCommandBuffers = Config.Bind("Display", "MirrorCommandBuffers", true,
                "Copy TaleSpire's per-camera command buffers (its custom lights, decals, cut caps) onto the eye cameras.");
            WideCulling = Config.Bind("Rendering", "WideCulling", true,
                "While the glasses are active, cull TaleSpire's tiles against a wide area around the board instead of only TaleSpire's own camera view.");
            CullRadius = Config.Bind("Rendering", "CullRadius", 80f,
                "Radius (in tiles, multiplied by board zoom) around the board center that stays rendered while the glasses are active.");
            // SeatCameras.Refresh clamps this value to 1–4 whatever the file contains.
            PlayerCount = Config.Bind("Players", "PlayerCount", 4,
                "How many Tilt Five glasses (players) to support at once, 1-4. Each extra player adds two eye renders.");
            WandControls = Config.Bind("Players", "WandControls", true,
                "Let each player point with their wand and pick up / move minis (trigger = grab/drop, B = cancel).");
            PointerFromEyes = Config.Bind("Players", "PointerFromEyes", true,
                "Wand selection ray goes from the player's eyes through the wand tip onto the board. Off = straight out of the wand tip.");
            // The default of 1 matches the default seat in HiddenCreatureFilter.GmSeat.
            GmSeat = Config.Bind("Players", "GmSeat", 1,
                "Which Tilt Five player (1-4) is the GM. The GM can move any mini, assign owners (A), move the board (hold 2 / hold 1 + stick) and sees GM-hidden creatures.");
            RestrictToOwnMinis = Config.Bind("Players", "RestrictToOwnMinis", true,
                "Players can only pick up minis the GM has assigned to them. Off = anyone can move any visible mini.");
            HideHiddenFromPlayers = Config.Bind("Players", "HideHiddenFromPlayers", true,
                "Keep GM-hidden creatures out of the non-GM players' glasses.");
            AllowPersonalView = Config.Bind("Players", "AllowPersonalView", true,
                "Players can press Y to unlock their own board and move around the scene on their own (Y again = back to the table view).");
            LevelStep = Config.Bind("Levels", "LevelStep", 2.5f,
                "Height of one storey in tiles, for the GM's X / Y level buttons (2.5 = a floor tile plus a standard 2-high wall).");
            LevelCutHeight = Config.Bind("Levels", "LevelCutHeight", 2.25f,
                "How far above the current level's floor TaleSpire's cut plane goes: everything higher (roof, upper storeys) is hidden.");
            MatchGlassesFramerate = Config.Bind("Display", "MatchGlassesFramerate", true,
                "Let the Tilt Five SDK set the frame-rate cap to match the glasses.");
            VerboseDiagnostics = Config.Bind("Debug", "VerboseDiagnostics", true,
                "Log cameras, command buffers and TaleSpire camera-controller members to help with development.");

            LogFix.Apply();
            Installer.Run();
            // The hook install sits in its own try block, so a Harmony failure is only logged and
            // the bootstrap below still gets created.
            try { TileRenderHooks.Install(); }
            catch (Exception e) { Logger.LogError($"Failed to install TaleSpire render hooks: {e}"); }

            Log.LogInfo($"{PluginName} {PluginVersion} loading (Unity {Application.unityVersion}, gfx {SystemInfo.graphicsDeviceType}).");
            // Application.quitting is a static event, which is why OnQuit is static and doesn't
            // depend on this component still existing.
            Application.quitting += OnQuit;

            // The bootstrap lives on its own hidden object marked DontDestroyOnLoad. It survives
            // scene loads and the loss of this plugin component, as noted in OnDestroy.
            var go = new GameObject("TaleSpireTiltFive Bootstrap");
            go.hideFlags = HideFlags.HideAndDontSave;
            UnityEngine.Object.DontDestroyOnLoad(go);
            go.AddComponent<Bootstrapper>().Plugin = this;
        }

        // Release Tilt Five's native plugin on quit, unless its DLL was missing.
        private static void OnQuit()
        {
            // Any exception from the native unload during shutdown is turned into a warning, so
            // quitting carries on.
            try
            {
                if (!TiltFive.NativePlugin.DetectedMissingDLL)
                    TiltFive.NativePlugin.UnloadWorkaround();
            }
            catch (Exception e) { Log?.LogWarning("UnloadWorkaround failed: " + e.Message); }
        }

        private void OnDestroy()
        {
            // The rig lives on its own object, so it keeps running.
            Log?.LogInfo("Plugin component destroyed (expected in some games; rig keeps running on its own object).");
        }

        /// <summary>
        /// Takes the TaleSpire camera and logs its name, depth, rendering path, HDR flag and scene
        /// before building the rig.
        /// </summary>
        internal void CreateRig(Camera main)
        {
            Log.LogInfo($"Found TaleSpire camera '{main.name}' (depth {main.depth}, path {main.renderingPath}, hdr {main.allowHDR}, scene '{main.gameObject.scene.name}').");
            // The camera and CameraController dumps only run when VerboseDiagnostics is on, which
            // is the default.
            if (VerboseDiagnostics.Value)
            {
                Diagnostics.LogCameras();
                Diagnostics.LogCameraControllerMembers();
            }
            // The rig follows the same pattern as the bootstrap object. Initialize is called right
            // after AddComponent, so Unity has already run the rig's Awake and OnEnable before it
            // receives the plugin and camera.
            var go = new GameObject("TaleSpireTiltFive Rig");
            go.hideFlags = HideFlags.HideAndDontSave;
            UnityEngine.Object.DontDestroyOnLoad(go);
            rig = go.AddComponent<TaleSpireRig>();
            rig.Initialize(this, main);
        }
    }
}
