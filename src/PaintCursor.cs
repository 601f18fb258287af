/*
 * Places a brush cursor on the horizontal ground plane under the mouse and shares its placement
 * with other code through static fields. UpdateForPlanePainting raycasts through
 * MoveCursorOnPlane, then shows or hides the cursor object only when its active state must change.
 * The Show methods swap the material between the plane and model shaders only when needed and hide
 * the system pointer, while HidePaintCursor restores it.
 */
using System.Linq;
using UnityEngine;

public class PaintCursor : MonoBehaviour
{
    public static PaintCursor Instance;

    /// <summary>
    /// When a raycast is invalid, the position, rotation and scale keep their last valid values and
    /// only this flag changes.
    /// </summary>
    public static bool CurrentRaycastWasValid = false;
    public static Vector3 CurrentScale = Vector3.one;
    public static Vector3 CurrentPosition = Vector3.zero;
    public static Quaternion CurrentRotation = Quaternion.identity;

    [Header("Shader Swapping")]
    public Material CursorMaterial;

    public Shader CursorShaderPlane;
    public Shader CursorShaderModels;

    private bool cursorHasPlaneShader;

    /// <summary>
    /// This is the horizontal plane y = 0 through the world origin, and the cursor can only sit on
    /// it.
    /// </summary>
    private Plane groundPlane = new Plane(new Vector3(0, 1, 0), Vector3.zero);

    //Shader property index for the cursor position
    private int cursorPosID;

    private void Awake()
    {
        // Records which shader the material starts with, so the Show methods can skip redundant
        // shader swaps.
        cursorHasPlaneShader = (CursorMaterial.shader == CursorShaderPlane);
        Instance = this;
        cursorPosID = Shader.PropertyToID("_BrushCursorPosition");
    }


    public void UpdateForPlanePainting()
    {
        MoveCursorOnPlane();
        if (CurrentRaycastWasValid)
        {
            if (!gameObject.activeSelf)
            {
                ShowPaintCursorForPlane();
            }
        }
        else
        {
            if (gameObject.activeSelf)
            {
                HidePaintCursor();
            }
        }
    }

    private void MoveCursorOnPlane()
    {
        Ray r = Camera.main.ScreenPointToRay(Input.mousePosition);
        float distance;
        if (groundPlane.Raycast(r, out distance))
        {
            Vector3 point = r.GetPoint(distance);

            // Brush size maps to world scale at 1/100, so a size of 50 gives a cursor scale of
            // 0.5.
            float cursorScale = BrushManager.Instance.Settings.Size / 100f;

            // During a stroke the point is accepted anywhere on the infinite plane.
            if (PlanePainter.Instance.MakingStroke)
            {
                CurrentRaycastWasValid = true;
            }
            else
            {
                //Ray should be invalid outside painting plane, exception during stroke, which can go outside plane
                Vector3 localPoint = PlanePainter.Instance.GlobalToLocalPoint(point);
                float xDistance = Mathf.Abs(localPoint.x);
                float zDistance = Mathf.Abs(localPoint.z);
                // This is a square test using the larger axis offset. With Width 10 and cursor
                // scale 0.5 the limit is 5.25, so local (5.2, 0, -3) is valid and (5.3, 0, 0) is
                // not.
                float distanceFromCentre = Mathf.Max(xDistance, zDistance);
                float maxOffset = (Singleton<GroundPlanes>.Instance.Width + cursorScale) / 2f;
                CurrentRaycastWasValid = (distanceFromCentre <= maxOffset);
            }
            if (CurrentRaycastWasValid)
            {
                CurrentScale = new Vector3(cursorScale, cursorScale, cursorScale);
                CurrentPosition = point;
                // Points the cursor's forward axis straight down and rolls it so its up axis
                // follows the camera's view direction.
                CurrentRotation = Quaternion.LookRotation(Vector3.down, Camera.main.transform.forward);

                //Update renderer
                transform.position = CurrentPosition;
                transform.rotation = CurrentRotation;
                transform.localScale = CurrentScale;
                //Update shader - needed for GPU brushing
                CursorMaterial.SetVector(cursorPosID, CurrentPosition);
            }
        }
        else
        {
            // The ray misses when it runs parallel to the plane or when the plane lies behind the
            // camera.
            CurrentRaycastWasValid = false;
        }
    }

    public void ShowPaintCursorForPlane()
    {
        gameObject.SetActive(true);

        if (!cursorHasPlaneShader)
        {
            CursorMaterial.shader = CursorShaderPlane;
            cursorHasPlaneShader = true;
        }
        Cursor.visible = false;
    }

    public void ShowPaintCursorForModels()
    {
        gameObject.SetActive(true);

        if (cursorHasPlaneShader)
        {
            CursorMaterial.shader = CursorShaderModels;
            cursorHasPlaneShader = false;
        }
        Cursor.visible = false;
    }

    public void HidePaintCursor()
    {
        gameObject.SetActive(false);
        // Brings back the system pointer that both Show methods hide.
        Cursor.visible = true;
    }


}
