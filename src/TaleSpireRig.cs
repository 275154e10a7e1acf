using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Logging;
using TiltFive;
using UnityEngine;
using UnityEngine.Rendering.PostProcessing;

namespace TaleSpireTiltFive
{
    /// <summary>
    /// The glasses side of the plugin, built once on TaleSpire's board camera: the eye camera
    /// template, the game boards (one shared table board, one per seat for personal views), the
    /// Tilt Five manager, the corner preview and the wide cull camera, plus the parts that work on
    /// them (performance, privacy, wands, session features, session guard). Each frame it reads
    /// the hotkeys, keeps the table board under TaleSpire's camera and sets up new eye cameras.
    /// </summary>
    internal class TaleSpireRig : MonoBehaviour, IRigControl, ITable
    {
        private const string Unavailable = "! levels unavailable: TaleSpire's cut plane isn't reachable";

        private TaleSpireTiltFivePlugin plugin;
        private Camera tsCam;
        private int players;
        private bool ready;

        /// <summary>
        /// Index 0 is the table board, 1 to 4 the seats' personal boards.
        /// </summary>
        private readonly GameBoard[] boards = new GameBoard[5];
        private readonly bool[] personal = new bool[5];
        private readonly float[] personalZoom = new float[5];

        private TiltFiveManager2 manager;
        private Camera template;
        private Camera spectator;
        private Camera cullCam;

        private PerfTuning perf;
        private HiddenCreatureFilter filter;
        private WandInteraction wands;
        private SessionFeatures session;
        private SessionGuard guard;

        /// <summary>
        /// Eye cameras already given TaleSpire's look; destroyed ones are dropped each frame, so
        /// glasses that reconnect get their new cameras set up again.
        /// </summary>
        private readonly HashSet<Camera> seenEyes = new HashSet<Camera>();

        // null = all levels; otherwise the storey whose upper part the cut plane hides.
        private int? level;
        private float savedCut;

        private float nextStatus;
        private int errors;

        internal void Initialize(TaleSpireTiltFivePlugin plugin, Camera tsCam)
        {
            this.plugin = plugin;
            this.tsCam = tsCam;
            players = Mathf.Clamp(plugin.PlayerCount.Value, 1, 4);
            var log = TaleSpireTiltFivePlugin.Log;

            // The wands build world-space things under the rig, so it stays at the origin.
            transform.position = Vector3.zero;
            transform.rotation = Quaternion.identity;

            // The SDK's eye cameras copy this one; it never renders itself.
            template = NewChild("T5 Eye Template").AddComponent<Camera>();
            template.enabled = false;
            CameraUtil.ApplyLook(template, tsCam);
            template.fieldOfView = tsCam.fieldOfView;
            template.nearClipPlane = tsCam.nearClipPlane;
            template.farClipPlane = tsCam.farClipPlane;

            boards[0] = NewChild("T5 Table Board").AddComponent<GameBoard>();
            for (int seat = 1; seat <= 4; seat++)
                boards[seat] = NewChild("T5 Personal Board P" + seat).AddComponent<GameBoard>();
            Vector3? at = LookPoint();
            boards[0].transform.position = at ?? new Vector3(0f, BoardY, 0f);

            // Picture-in-picture of a player's view in the bottom-right corner, drawn over
            // TaleSpire's own view.
            spectator = NewChild("T5 Spectator").AddComponent<Camera>();
            spectator.depth = tsCam.depth + 1;
            spectator.rect = new Rect(0.72f, 0.02f, 0.26f, 0.26f);
            spectator.enabled = plugin.ShowPreview.Value;

            // The manager is configured while its object is inactive, so it starts with the
            // settings already in place.
            var managerGo = NewChild("T5 Manager");
            managerGo.SetActive(false);
            manager = managerGo.AddComponent<TiltFiveManager2>();
            manager.supportedPlayerCount = (uint)players;
            for (int seat = 1; seat <= players; seat++)
            {
                SettingsFor(seat).glassesSettings.cameraTemplate = template;
                SettingsFor(seat).gameboardSettings.currentGameBoard = boards[0];
            }
            manager.spectatorSettings.spectatorCamera = spectator;
            manager.graphicsSettings.matchFrameRateToGlassesCapability = plugin.MatchGlassesFramerate.Value;
            managerGo.SetActive(true);

            // Never renders; the tile culling hook only takes its frustum.
            cullCam = NewChild("T5 Cull Camera").AddComponent<Camera>();
            cullCam.enabled = false;
            cullCam.orthographic = true;
            cullCam.aspect = 1f;
            PlaceCullCamera();
            TileRenderHooks.MainCamera = tsCam;
            TileRenderHooks.CullCamera = cullCam;
            TileRenderHooks.WideCulling = plugin.WideCulling.Value;
            ApplyScale();

            perf = gameObject.AddComponent<PerfTuning>();
            perf.Plugin = plugin;
            perf.PlayerCount = players;

            filter = gameObject.AddComponent<HiddenCreatureFilter>();
            filter.GmSeat = () => plugin.GmSeat.Value;
            filter.enabled = plugin.HideHiddenFromPlayers.Value;

            // Added before the wands, which are handed it.
            session = gameObject.AddComponent<SessionFeatures>();
            if (plugin.WandControls.Value)
            {
                wands = gameObject.AddComponent<WandInteraction>();
                wands.Table = this;
                wands.HeadThroughTip = () => plugin.PointerFromEyes.Value;
                wands.RestrictToOwned = () => plugin.RestrictToOwnMinis.Value;
                wands.GmSeat = () => plugin.GmSeat.Value;
                wands.AllowPersonalView = () => plugin.AllowPersonalView.Value;
                wands.PlayerCount = players;
                wands.BoardHeight = () => BoardY;
                wands.WorldPerTile = () => plugin.TileWorldUnits.Value;
                wands.OwnersFile = ConfigFile(".owners.txt");
                wands.Session = session;
                wands.Init();
            }
            session.Wands = wands;
            session.GmSeat = () => plugin.GmSeat.Value;
            session.WorldPerTile = () => plugin.TileWorldUnits.Value;
            session.StartPointsFile = ConfigFile(".startpoints.txt");
            session.Init();

            // The guard's OnEnable reads the plugin's ShowOverlay, so its fields are set while its
            // object is still inactive.
            var guardGo = NewChild("T5 Session Guard");
            guardGo.SetActive(false);
            guard = guardGo.AddComponent<SessionGuard>();
            guard.Plugin = plugin;
            guard.Rig = this;
            guard.Wands = wands;
            guard.PlayerCount = players;
            guardGo.SetActive(true);
            guard.RunHealthCheck("rig created");

            if (plugin.VerboseDiagnostics.Value) Diagnostics.LogCommandBuffers(tsCam, "TaleSpire camera");
            ready = true;
            log.LogInfo($"[rig] ready: {players} player(s), table board at {boards[0].transform.position.ToString("F1")} x{boards[0].localScale:0.##}, " +
                        $"wands {(wands != null ? "on" : "off")}, GM seat {plugin.GmSeat.Value}.");
        }

        private GameObject NewChild(string name)
        {
            var go = new GameObject(name);
            go.transform.SetParent(transform, false);
            return go;
        }

        // Beside the plugin's .cfg in BepInEx's config folder.
        private static string ConfigFile(string suffix) =>
            Path.Combine(BepInEx.Paths.ConfigPath, TaleSpireTiltFivePlugin.PluginGuid + suffix);

        private PlayerSettings SettingsFor(int seat)
        {
            switch (seat)
            {
                case 1: return manager.playerOneSettings;
                case 2: return manager.playerTwoSettings;
                case 3: return manager.playerThreeSettings;
                default: return manager.playerFourSettings;
            }
        }

        // World Y of the board surface.
        private float BoardY => plugin.BoardHeight.Value * plugin.TileWorldUnits.Value;

        /// <summary>
        /// Where TaleSpire's camera looks onto the board plane; null when its forward ray never
        /// meets the plane (level or pointing away).
        /// </summary>
        private Vector3? LookPoint()
        {
            Vector3 p = tsCam.transform.position, f = tsCam.transform.forward;
            if (Mathf.Abs(f.y) < 1e-4f) return null;
            float t = (BoardY - p.y) / f.y;
            return t > 0f ? p + f * t : (Vector3?)null;
        }

        private void AlignYaw() =>
            boards[0].transform.rotation = Quaternion.Euler(0f, tsCam.transform.eulerAngles.y, 0f);

        private void Update()
        {
            if (!ready || tsCam == null) return;
            try
            {
                LogFix.Apply();
                float dt = Time.unscaledDeltaTime;

                if (Keys.Pressed(KeyCode.F9))
                {
                    FollowCamera = !FollowCamera;
                    TaleSpireTiltFivePlugin.Log.LogInfo("[rig] follow camera " + (FollowCamera ? "on" : "off") + " (F9).");
                }
                if (Keys.Pressed(KeyCode.F10)) AlignYaw();
                if (Keys.Pressed(KeyCode.F11))
                {
                    plugin.ShowPreview.Value = !plugin.ShowPreview.Value;
                    ApplyPreview();
                }
                // Zoom is multiplicative, so holding a key doubles or halves it in about 0.7 s.
                if (Keys.Held(KeyCode.PageUp)) SetZoomLive(plugin.BoardZoom.Value * Mathf.Exp(dt));
                if (Keys.Held(KeyCode.PageDown)) SetZoomLive(plugin.BoardZoom.Value * Mathf.Exp(-dt));
                if (Keys.Held(KeyCode.Home)) plugin.BoardHeight.Value += dt;
                if (Keys.Held(KeyCode.End)) plugin.BoardHeight.Value -= dt;

                if (FollowCamera)
                {
                    Vector3? at = LookPoint();
                    if (at.HasValue) boards[0].transform.position = at.Value;
                    if (plugin.FollowCameraYaw.Value) AlignYaw();
                }
                // Every board sits at the configured height; the wands only move them sideways.
                foreach (var board in boards)
                {
                    Vector3 pos = board.transform.position;
                    pos.y = BoardY;
                    board.transform.position = pos;
                }

                filter.enabled = plugin.HideHiddenFromPlayers.Value;
                TileRenderHooks.WideCulling = plugin.WideCulling.Value;
                PlaceCullCamera();
            }
            catch (Exception e)
            {
                if (errors++ < 10) TaleSpireTiltFivePlugin.Log.LogWarning("Rig update: " + e.Message);
            }
        }

        // Looks straight down on the table board; its square frustum holds CullRadius tiles
        // around the board and a slab as tall as it is wide.
        private void PlaceCullCamera()
        {
            float r = plugin.CullRadius.Value * plugin.TileWorldUnits.Value * plugin.BoardZoom.Value;
            Transform board = boards[0].transform;
            cullCam.orthographicSize = r;
            cullCam.nearClipPlane = 0.01f;
            cullCam.farClipPlane = 2f * r;
            cullCam.transform.position = board.position + Vector3.up * r;
            cullCam.transform.rotation = Quaternion.Euler(90f, board.eulerAngles.y, 0f);
        }

        /// <summary>
        /// Runs after the manager's Update has made this frame's eye cameras, so new eyes are set up
        /// before their first render.
        /// </summary>
        private void LateUpdate()
        {
            if (!ready || tsCam == null) return;
            try
            {
                SeatCameras.Refresh(players);
                TileRenderHooks.EyeCameras.Clear();
                TileRenderHooks.EyeCameras.AddRange(SeatCameras.Eyes);

                seenEyes.RemoveWhere(c => c == null);
                foreach (var eye in TileRenderHooks.EyeCameras)
                    if (seenEyes.Add(eye)) SetUpEye(eye);

                if (plugin.VerboseDiagnostics.Value && Time.unscaledTime >= nextStatus)
                {
                    nextStatus = Time.unscaledTime + 30f;
                    Diagnostics.LogT5Status(boards[0], tsCam, spectator);
                    var parts = new[] { perf.Describe(), filter.Describe(), wands?.Describe(),
                                        session.Describe(c => c.CreatureId.ToString()) };
                    TaleSpireTiltFivePlugin.Log.LogInfo("[status] " + string.Join(" | ", parts.Where(s => !string.IsNullOrEmpty(s))));
                }
            }
            catch (Exception e)
            {
                if (errors++ < 10) TaleSpireTiltFivePlugin.Log.LogWarning("Rig late update: " + e.Message);
            }
        }

        // A new eye camera gets TaleSpire's look, its post-processing and its command buffers.
        private void SetUpEye(Camera eye)
        {
            CameraUtil.ApplyLook(eye, tsCam);
            if (plugin.CopyPostProcessing.Value)
            {
                // TryClone would stack a second layer on an eye that already has one.
                if (eye.GetComponent<PostProcessLayer>() == null) PostProcessCloner.TryClone(tsCam, eye.gameObject);
                else PostProcessCloner.Retarget(eye.gameObject, tsCam);
            }
            if (plugin.MirrorCommandBuffers.Value)
            {
                // The same buffer objects, under the same event, so TaleSpire's updates to them
                // show in the glasses too.
                foreach (var evt in HiddenCreatureFilter.AllEvents)
                    foreach (var buffer in tsCam.GetCommandBuffers(evt))
                        eye.AddCommandBuffer(evt, buffer);
                if (plugin.VerboseDiagnostics.Value)
                    Diagnostics.LogCommandBuffers(eye, "P" + SeatCameras.SeatOf(eye) + " " + eye.name);
            }
        }

        // ---- IRigControl ----------------------------------------------------------------------

        public void OnBoardChanged(string why)
        {
            wands?.ResetForBoard();
            EveryoneToTable();
            if (level.HasValue) ClearLevel();
            Vector3? at = LookPoint();
            if (at.HasValue) boards[0].transform.position = at.Value;
            TaleSpireTiltFivePlugin.Log.LogInfo($"[rig] {why}: wands reset, everyone on the table view, board re-centred at {boards[0].transform.position.ToString("F1")}.");
        }

        public int EyeCameraCount => TileRenderHooks.EyeCameras.Count;

        public Camera PcCamera => tsCam;

        // GameBoard.localScale is world units per metre of real table.
        public void ApplyScale()
        {
            for (int seat = 0; seat <= 4; seat++)
                boards[seat].localScale = WorldPerCm(seat) * 100f;
        }

        public void SetZoomLive(float zoom)
        {
            // Same range as the F2 slider, 0.125x to 16x.
            plugin.BoardZoom.Value = Mathf.Clamp(zoom, 0.125f, 16f);
            ApplyScale();
        }

        public void ApplyPreview() { spectator.enabled = plugin.ShowPreview.Value; }

        // ---- ITable ---------------------------------------------------------------------------

        public Transform BoardFor(int seat) => boards[IsPersonal(seat) ? seat : 0].transform;

        public bool IsPersonal(int seat) => seat >= 1 && seat <= 4 && personal[seat];

        public void SetPersonal(int seat, bool on)
        {
            if (seat < 1 || seat > 4 || personal[seat] == on) return;
            if (on)
            {
                // Starts exactly where the table view is, so the switch itself shows no jump.
                Transform table = boards[0].transform, own = boards[seat].transform;
                own.position = table.position;
                own.rotation = table.rotation;
                personalZoom[seat] = plugin.BoardZoom.Value;
            }
            personal[seat] = on;
            SettingsFor(seat).gameboardSettings.currentGameBoard = boards[on ? seat : 0];
            ApplyScale();
            TaleSpireTiltFivePlugin.Log.LogInfo($"[rig] P{seat}: " + (on ? "own view." : "back to the table view."));
        }

        public void EveryoneToTable()
        {
            for (int seat = 1; seat <= 4; seat++) SetPersonal(seat, false);
        }

        public float WorldPerCm(int seat) =>
            plugin.TileWorldUnits.Value / Mathf.Max(0.01f, plugin.TileSizeCm.Value) * ZoomFor(seat);

        public float ZoomFor(int seat) => IsPersonal(seat) ? personalZoom[seat] : plugin.BoardZoom.Value;

        public void SetZoomFor(int seat, float zoom)
        {
            if (!IsPersonal(seat))
            {
                SetZoomLive(zoom);
                return;
            }
            personalZoom[seat] = Mathf.Clamp(zoom, 0.125f, 16f);
            ApplyScale();
        }

        // A hand-moved table board would be pulled straight back by the camera follow.
        public void BoardMovedBy(int seat)
        {
            if (IsPersonal(seat) || !FollowCamera) return;
            FollowCamera = false;
            TaleSpireTiltFivePlugin.Log.LogInfo($"[rig] P{seat} moved the table board; follow camera off (F9 turns it back on).");
        }

        public bool FollowCamera
        {
            get => plugin.FollowCamera.Value;
            set => plugin.FollowCamera.Value = value;
        }

        public string StepLevel(int direction)
        {
            // From all levels, the game's own cut height is kept for ClearLevel and storey 0 is
            // the first step in either direction.
            if (!level.HasValue && !CutPlane.TryGet(out savedCut)) return Unavailable;
            int next = level.HasValue ? Mathf.Max(0, level.Value + direction) : 0;
            float height = (next * plugin.LevelStep.Value + plugin.LevelCutHeight.Value) * plugin.TileWorldUnits.Value;
            if (!CutPlane.TrySet(height)) return Unavailable;
            level = next;
            return LevelText;
        }

        public string ClearLevel()
        {
            if (level.HasValue) CutPlane.TrySet(savedCut);
            level = null;
            return LevelText;
        }

        public string LevelText => level.HasValue ? "Level " + level.Value : "All levels";
    }
}
