// Stand-in for the TaleSpire game: the host's controls that play the game (start, boards, GM mode, tiles, minis, hide volumes, initiative).
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.PostProcessing;

public static class TaleSpireHost
{
    static Camera camera;
    static bool showHidden;

    // Starts the game afresh: not in a board, not GM, nothing cut, an empty dice tray.
    public static void Start(string gameFolder)
    {
        Host.DataPath = Path.Combine(gameFolder, "TaleSpire_Data");
        Host.Version = "0.9.0";
        Debug.unityLogger.logEnabled = false;
        LeaveBoard();
        CampaignSessionManager.Id = null;
        CameraController.SetHidePlaneHeight(1000f);
        GUIManager.DiceTray = new UIDiceTray();
        showHidden = false;
        SetGm(false);
    }

    // Entering while in a board switches boards.
    public static void EnterBoard(string campaignId, string boardId)
    {
        LeaveBoard();
        if (camera == null) camera = BuildCamera();
        CampaignSessionManager.Id = campaignId;
        BoardPresentation board = new GameObject("Board " + boardId).AddComponent<BoardPresentation>();
        board.GameCamera = camera;
        BoardSessionManager.CurrentBoardInfo = new BoardInfo { Id = boardId };
        BoardSessionManager.Board = board;
    }

    static Camera BuildCamera()
    {
        var go = new GameObject("Main Camera") { tag = "MainCamera" };
        Camera cam = go.AddComponent<Camera>();
        cam.fieldOfView = 60f;
        cam.depth = 0f;
        go.transform.position = new Vector3(0f, 12f, -10f);
        go.transform.LookAt(Vector3.zero);
        go.AddComponent<CameraController>();
        go.AddComponent<PostProcessLayer>().Init(new PostProcessResources());
        cam.AddCommandBuffer(CameraEvent.BeforeForwardAlpha, new CommandBuffer { name = "TsHideVolumeCommands" });
        cam.AddCommandBuffer(CameraEvent.AfterForwardOpaque, new CommandBuffer { name = "TsCutCaps" });
        return cam;
    }

    // Destroys the board's tiles and minis, its hide volumes and initiative.
    public static void LeaveBoard()
    {
        if (BoardSessionManager.Board != null) UnityEngine.Object.DestroyImmediate(BoardSessionManager.Board.gameObject);
        BoardSessionManager.Board = null;
        BoardSessionManager.CurrentBoardInfo = null;
        HideVolumeManager.Volumes.Clear();
        InitiativeManager.TurnQueueList.Clear();
    }

    public static void SetGm(bool gm) { LocalClient.IsInGmMode = gm; ApplyShowOverride(); }
    public static void SetShowHidden(bool on) { showHidden = on; ApplyShowOverride(); }
    static void ApplyShowOverride() => Shader.SetGlobalFloat("G_ShowOverride", LocalClient.IsInGmMode && showHidden ? 1f : 0f);

    // A tile in the grid cell holding pos, its top at pos.y.
    public static void AddTile(Vector3 pos) => BoardSessionManager.Board.Tiles.Add(
        new Bounds(new Vector3(Mathf.Floor(pos.x) + 0.5f, pos.y - 0.5f, Mathf.Floor(pos.z) + 0.5f), Vector3.one));

    public static CreatureBoardAsset AddMini(string name, Vector3 pos, bool hiddenByGm = false)
    {
        BoardPresentation board = BoardSessionManager.Board;
        int same = board.GetComponentsInChildren<CreatureBoardAsset>(true).Count(c => c.Name == name);
        var go = new GameObject(name);
        go.transform.SetParent(board.transform, false);
        go.transform.position = pos;
        var model = new GameObject(name + " Model");
        model.transform.SetParent(go.transform, false);
        model.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard"));
        CreatureBoardAsset mini = go.AddComponent<CreatureBoardAsset>();
        mini.Name = name;
        mini.IsExplicitlyHidden = hiddenByGm;
        // The same board and name give the same id in every run, as a saved board keeps its ids.
        byte[] hash = MD5.Create().ComputeHash(Encoding.UTF8.GetBytes(BoardSessionManager.CurrentBoardInfo.Id + "/" + name + "/" + same));
        mini.CreatureId = new CreatureGuid(new Guid(hash));
        return mini;
    }

    public static void AddHideVolume(Bounds box) => HideVolumeManager.Volumes.Add(box);

    public static void SetInitiative(params CreatureBoardAsset[] order)
    {
        InitiativeManager.TurnQueueList.Clear();
        InitiativeManager.TurnQueueList.AddRange(order.Select(c => new QueueElement { Type = QueueElement.ElementType.Creature, CreatureGuid = c.CreatureId }));
        InitiativeManager.Turn = 0;
    }

    public static void NextTurn() => InitiativeManager.Turn++;
}
