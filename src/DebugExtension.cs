using UnityEngine;

/// <summary>
/// Debug drawing of shapes made of lines. The lines go to Debug.DrawLine, so they show only where the
/// engine draws debug lines (the editor's scene view).
/// </summary>
public static class DebugExtension
{
    /// <summary>
    /// A box of the given size around the transform's origin, in its local space: it follows the
    /// transform's position, rotation and scale.
    /// </summary>
    public static void DrawLocalCube(Transform transform, Vector3 size, Color color)
    {
        Vector3 h = size * 0.5f;
        Vector3[] c = new Vector3[8];
        for (int i = 0; i < 8; i++)
        {
            // Bit 0 picks x, bit 1 y, bit 2 z: corner 0 is (-,-,-), corner 7 is (+,+,+).
            c[i] = transform.TransformPoint(new Vector3((i & 1) != 0 ? h.x : -h.x, (i & 2) != 0 ? h.y : -h.y, (i & 4) != 0 ? h.z : -h.z));
        }
        for (int i = 0; i < 8; i++)
        {
            // Each edge joins two corners that differ in one bit; drawn once from the lower corner.
            for (int bit = 1; bit < 8; bit <<= 1)
            {
                if ((i & bit) == 0)
                {
                    Debug.DrawLine(c[i], c[i | bit], color);
                }
            }
        }
    }

    /// <summary>
    /// A point as three crossing lines, one unit long, along the world axes.
    /// </summary>
    public static void DrawPoint(Vector3 position, Color color)
    {
        Debug.DrawLine(position + Vector3.right * 0.5f, position - Vector3.right * 0.5f, color);
        Debug.DrawLine(position + Vector3.up * 0.5f, position - Vector3.up * 0.5f, color);
        Debug.DrawLine(position + Vector3.forward * 0.5f, position - Vector3.forward * 0.5f, color);
    }
}
