// Stand-in for the TaleSpire game: BoardPresentation, the board's root, which culls its tiles for the game camera and draws them.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Rendering;

public class BoardPresentation : MonoBehaviour
{
    // The tiles: 1 x 1 x 1 blocks on the unit grid.
    internal readonly List<Bounds> Tiles = new List<Bounds>();
    internal Camera GameCamera;
    Mesh mesh;
    Material material;
    ComputeBuffer args;

    void Awake()
    {
        mesh = new Mesh { name = "Tile" };
        material = new Material(Shader.Find("Standard"));
        args = new ComputeBuffer(5, sizeof(uint));
    }

    void LateUpdate()
    {
        if (GameCamera != null) CullAndRender(GameCamera);
    }

    // Draws the tiles inside the camera's frustum and below the cut plane.
    [MethodImpl(MethodImplOptions.NoInlining)]
    void CullAndRender(Camera camera)
    {
        var planes = new Plane[6];
        Unity.Rendering.FrustumPlanes.BuildSoaPlanePackets(camera, planes);
        for (int i = 0; i < Tiles.Count; i++)
        {
            Bounds bounds = Tiles[i];
            if (bounds.min.y < CameraController.HideHeightPlaneValue && GeometryUtility.TestPlanesAABB(planes, bounds))
                Graphics.DrawMeshInstancedIndirect(mesh, 0, material, bounds, args, 0, null, ShadowCastingMode.On, true, 0, camera, LightProbeUsage.BlendProbes);
        }
    }
}
