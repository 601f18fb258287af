using UnityEngine;

/// <summary>
/// One tile around the ground where the scattered objects repeat. It sits Offset ground widths from
/// the centre, e.g. (1, 0) is the tile right of the ground, so it moves when the ground size changes.
/// </summary>
public class ScatterTileZone : MonoBehaviour
{
    public Vector2 Offset;

    void Start()
    {
        UpdatePositions();
    }

    public void UpdatePositions()
    {
        float width = Singleton<GroundPlanes>.Instance.Width;
        transform.localPosition = new Vector3(Offset.x * width, transform.localPosition.y, Offset.y * width);
    }
}
