/// <summary>
/// The base mesh kinds as the int values BaseLayer.MeshType and BaseLayerUIContext.MeshType hold
/// (0 plane, 1 3D asset, 2 custom mesh).
/// </summary>
public static class BaseLayerMeshType
{
    public const int Plane = 0;
    public const int Custom = 2;
}
