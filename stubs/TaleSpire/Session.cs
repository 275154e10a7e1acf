// Stand-in for the TaleSpire game: board and campaign sessions, GM mode, the camera's cut plane and the initiative queue.
using System.Collections.Generic;
using UnityEngine;

public class BoardInfo { public string Id; }

public static class BoardSessionManager
{
    public static bool InBoard => Board != null;
    // A new one for every board entered; null outside a board.
    public static BoardPresentation Board { get; internal set; }
    public static BoardInfo CurrentBoardInfo { get; internal set; }
}

public static class CampaignSessionManager { public static string Id { get; internal set; } }

public static class LocalClient { public static bool IsInGmMode { get; internal set; } }

// On the game camera; owns the cut plane: what is above it is not shown (1000: nothing is cut).
public class CameraController : MonoBehaviour
{
    public static float HideHeightPlaneValue { get; private set; } = 1000f;
    public static void SetHidePlaneHeight(float height) { HideHeightPlaneValue = height; }
}

public class QueueElement
{
    public enum ElementType { Creature }
    public ElementType Type;
    public CreatureGuid CreatureGuid;
}

public static class InitiativeManager
{
    public static List<QueueElement> TurnQueueList { get; } = new List<QueueElement>();
    internal static int Turn;
    public static QueueElement CurrentTurnElement => TurnQueueList.Count > 0 ? TurnQueueList[Turn % TurnQueueList.Count] : null;
}
