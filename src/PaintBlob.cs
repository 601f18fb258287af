using UnityEngine;

/// <summary>
/// One dab of a plane-painter stroke, in the paint plane's local space.
/// </summary>
public class PaintBlob
{
    public Vector3 LocalPosition;
    public Quaternion LocalRotation = Quaternion.identity;
    public Vector3 LocalSize = Vector3.one;
}
