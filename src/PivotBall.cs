/*
 * Shows a marker ball at a ground position scaled by GroundPlanes.Width. It hides again when the
 * left mouse button is released or Return is pressed.
 */
using UnityEngine;

public class PivotBall : MonoBehaviour
{
    GroundPlanes groundPlanes;
    LayerOrganizer layerOrganizer;
    bool shown = false;
    Renderer rend;

    void Awake()
    {
        layerOrganizer = FindObjectOfType<LayerOrganizer>();
        groundPlanes = Singleton<GroundPlanes>.Instance;
        rend = GetComponent<Renderer>();
        Hide();
    }

    void Update()
    {
        if (Input.GetMouseButtonUp(0) || Input.GetKeyDown(KeyCode.Return))
        {
            if (shown)
            {
                Hide();
            }
        }
    }

    /// <summary>
    /// Coordinates are fractions of the plane width in local space: x=0.5, z=-1, width 10 gives (5,
    /// 0, -10). Input (0,0) leaves the ball unchanged.
    /// </summary>
    public void MoveBall(float x, float z)
    {
        if (x != 0 || z != 0)
        {
            float width = groundPlanes.Width;
            transform.localPosition = new Vector3(x * width, 0, z * width);
            shown = true;
            rend.enabled = true;
        }
    }

    public void Hide()
    {
        shown = false;
        rend.enabled = false;
    }
}
