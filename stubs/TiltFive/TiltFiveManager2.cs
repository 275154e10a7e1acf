// Stand-in for the Tilt Five SDK and devices: the SDK's manager with its settings, keeping each player's eye cameras and split-stereo views.
using System.Collections.Generic;
using UnityEngine;

namespace TiltFive
{
    public class PlayerSettings
    {
        public GlassesSettings glassesSettings = new GlassesSettings();
        public GameBoardSettings gameboardSettings = new GameBoardSettings();
    }

    public class GlassesSettings { public Camera cameraTemplate; }

    public class GameBoardSettings { public GameBoard currentGameBoard; }

    public class SpectatorSettings { public Camera spectatorCamera; }

    public class GraphicsSettings { public bool matchFrameRateToGlassesCapability = true; }

    public class TiltFiveManager2 : MonoBehaviour
    {
        public PlayerSettings playerOneSettings = new PlayerSettings(), playerTwoSettings = new PlayerSettings(),
            playerThreeSettings = new PlayerSettings(), playerFourSettings = new PlayerSettings();
        public SpectatorSettings spectatorSettings = new SpectatorSettings();
        public GraphicsSettings graphicsSettings = new GraphicsSettings();
        public uint supportedPlayerCount = 4;

        internal static TiltFiveManager2 current;

        // Indexed by PlayerIndex; 0 stays empty.
        readonly GameObject[] players = new GameObject[5];
        readonly Camera[] lefts = new Camera[5], rights = new Camera[5];
        readonly List<SplitStereoCamera> splits = new List<SplitStereoCamera>();
        Camera splitsOn;

        void Awake() => current = this;

        void OnEnable() => current = this;

        internal PlayerSettings SettingsFor(PlayerIndex p)
        {
            switch (p)
            {
                case PlayerIndex.One: return playerOneSettings;
                case PlayerIndex.Two: return playerTwoSettings;
                case PlayerIndex.Three: return playerThreeSettings;
                case PlayerIndex.Four: return playerFourSettings;
                default: return null;
            }
        }

        internal Camera EyeOf(PlayerIndex p, bool left) => left ? lefts[(int)p] : rights[(int)p];

        void Update()
        {
            for (int i = 1; i <= 4; i++)
            {
                var p = (PlayerIndex)i;
                if (i <= supportedPlayerCount && Player.IsConnected(p)) Place(i, p);
                else if (players[i])
                {
                    Destroy(players[i]);
                    players[i] = null;
                    lefts[i] = rights[i] = null;
                }
            }

            Camera spectator = spectatorSettings.spectatorCamera;
            int served = spectator ? (int)System.Math.Min(supportedPlayerCount, 4u) : 0;
            if (spectator == splitsOn && splits.Count == served) return;
            foreach (SplitStereoCamera s in splits) if (s) Destroy(s);
            splits.Clear();
            splitsOn = spectator;
            for (int i = 1; i <= served; i++)
            {
                splits.Add(spectator.gameObject.AddComponent<SplitStereoCamera>());
            }
        }

        // Makes the player's eye cameras when missing and puts them on the glasses, 32 mm each side, scaled by the board.
        void Place(int i, PlayerIndex p)
        {
            if (!players[i])
            {
                players[i] = new GameObject("T5 Player " + i);
                players[i].transform.SetParent(transform, false);
                lefts[i] = Eye("Left Eye Camera", players[i].transform, SettingsFor(p).glassesSettings.cameraTemplate);
                rights[i] = Eye("Right Eye Camera", players[i].transform, SettingsFor(p).glassesSettings.cameraTemplate);
            }
            if (!Glasses.TryGetPose(p, out Pose pose)) return;
            GameBoard board = Devices.BoardOf(p);
            Vector3 side = pose.rotation * Vector3.right * (0.032f * (board ? board.localScale : 1f));
            lefts[i].transform.position = pose.position - side;
            rights[i].transform.position = pose.position + side;
            lefts[i].transform.rotation = rights[i].transform.rotation = pose.rotation;
        }

        static Camera Eye(string name, Transform parent, Camera template)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            var cam = go.AddComponent<Camera>();
            if (template) cam.CopyFrom(template);
            cam.targetTexture = new RenderTexture(1216, 768, 24);
            cam.fieldOfView = 48f;
            cam.enabled = true;
            return cam;
        }
    }
}
