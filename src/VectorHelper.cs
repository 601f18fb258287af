using UnityEngine;

/// <summary>
/// Component min and max helpers plus uniform scaling that keeps the ratio between x and y.
/// </summary>
public static class VectorHelper
{
    /// <summary>
    /// Return the biggest component.
    /// </summary>
    public static float MaxPoint(Vector2 v)
    {
        return Mathf.Max(v.x, v.y);
    }
    /// <summary>
    /// Return the biggest component.
    /// </summary>
    public static float MaxPoint(Vector3 v)
    {
        return Mathf.Max(new float[] { v.x, v.y, v.z });
    }
    /// <summary>
    /// Return the biggest component.
    /// </summary>
    public static float MaxPoint(Vector4 v)
    {
        return Mathf.Max(new float[] { v.x, v.y, v.z, v.w });
    }
    /// <summary>
    /// Return the smallest component.
    /// </summary>
    public static float MinPoint(Vector2 v)
    {
        return Mathf.Min(v.x, v.y);
    }
    /// <summary>
    /// Return the smallest component.
    /// </summary>
    public static float MinPoint(Vector3 v)
    {
        return Mathf.Min(new float[] { v.x, v.y, v.z });
    }
    /// <summary>
    /// Return the smallest component.
    /// </summary>
    public static float MinPoint(Vector4 v)
    {
        return Mathf.Min(new float[] { v.x, v.y, v.z, v.w });
    }
    /// <summary>
    /// Scale so biggest component is targetMaxPoint
    /// </summary>
    public static Vector2 ScaleToMaxPoint(Vector2 sourceVector, float targetMaxPoint)
    {
        float maxPoiint = Mathf.Max(sourceVector.x, sourceVector.y);
        float mult = (1 / maxPoiint) * targetMaxPoint;
        return sourceVector * mult;
    }
    /// <summary>
    /// Scale so smallest component is targetMinPoint
    /// </summary>
    public static Vector2 ScaleToMinPoint(Vector2 sourceVector, float targetMinPoint)
    {
        float minPoint = Mathf.Min(sourceVector.x, sourceVector.y);
        float mult = (1 / minPoint) * targetMinPoint;
        return sourceVector * mult;
    }
    /// <summary>
    /// Return the rounded point
    /// </summary>
    public static Vector2 RoundPoints(Vector2 v)
    {
        // Mathf.Round sends exact halves to the even number, so 2.5 becomes 2 and 3.5 becomes 4.
        return new Vector2(Mathf.Round(v.x), Mathf.Round(v.y));
    }
}
