// Stand-in for the TaleSpire game: minis (CreatureBoardAsset), their ids, CreatureManager and the hide volumes.
using System;
using System.Collections.Generic;
using UnityEngine;

public struct CreatureGuid
{
    public readonly Guid Value;
    public CreatureGuid(Guid value) { Value = value; }
    public override string ToString() => Value.ToString();
}

public struct CreatureShaderState { public bool IsCreatureHiddenByVolume; }

public struct CreatureShaderStateRef { public bool IsValid; public CreatureShaderState State; }

// A mini on the board; its model (a renderer) is a child object.
public class CreatureBoardAsset : MonoBehaviour
{
    public string Name { get; internal set; }
    public CreatureGuid CreatureId { get; internal set; }
    // Hidden from the players by the GM; the host sets it.
    public bool IsExplicitlyHidden { get; set; }
    // Between Pickup and Drop.
    public bool IsHeld { get; private set; }

    public CreatureShaderStateRef ShaderStateRef => new CreatureShaderStateRef
    {
        IsValid = true,
        State = new CreatureShaderState { IsCreatureHiddenByVolume = HideVolumeManager.Hides(CreatureBounds.center) },
    };

    // 0.8 x 1 x 0.8 units times the scale, standing on the mini's position.
    public Bounds CreatureBounds
    {
        get
        {
            Vector3 s = transform.lossyScale;
            return new Bounds(transform.position + Vector3.up * 0.5f * s.y, Vector3.Scale(new Vector3(0.8f, 1f, 0.8f), s));
        }
    }

    // Lifts the mini half a unit into the hand.
    public void Pickup()
    {
        if (!IsHeld) transform.position += Vector3.up * 0.5f;
        IsHeld = true;
    }

    public void Drop(Vector3 pos, float height)
    {
        transform.position = new Vector3(pos.x, height, pos.z);
        IsHeld = false;
    }

    // The centre of the tile cell under p, on the highest tile top there that the cut plane
    // leaves shown (0 when there is none).
    public Vector3 FindLegalDropPos(Vector3 p)
    {
        float x = Mathf.Floor(p.x), z = Mathf.Floor(p.z), y = 0f;
        bool found = false;
        BoardPresentation board = BoardSessionManager.Board;
        if (board != null)
            foreach (Bounds t in board.Tiles)
                if (Mathf.Floor(t.center.x) == x && Mathf.Floor(t.center.z) == z && t.max.y <= CameraController.HideHeightPlaneValue
                    && (!found || t.max.y > y)) { y = t.max.y; found = true; }
        return new Vector3(x + 0.5f, y, z + 0.5f);
    }
}

public static class CreatureManager
{
    public static void DropAtPosition(CreatureGuid id, Vector3 pos, Quaternion rotation)
    {
        foreach (CreatureBoardAsset c in UnityEngine.Object.FindObjectsOfType<CreatureBoardAsset>())
            if (c.CreatureId.Value == id.Value) { c.Drop(pos, pos.y); c.transform.rotation = rotation; }
    }
}

// The board's hide volumes: a creature whose middle is inside one is hidden from the players.
public static class HideVolumeManager
{
    internal static readonly List<Bounds> Volumes = new List<Bounds>();
    internal static bool Hides(Vector3 p) => Volumes.Exists(v => v.Contains(p));
}
