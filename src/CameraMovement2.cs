/*
 * Drives the viewport camera from mouse input. Alt with the left, right or middle button rotates,
 * zooms or pans; Shift with right turns the light; the scroll wheel zooms. Drags are measured each
 * frame from lastPos, and a press that begins over UI is ignored until every button is released.
 * Rotation works around orbitPoint, which framing sets to the focus transform's centre and panning
 * recomputes from a ray through the screen centre. Framing fits focusTransform to the bounds of
 * renderers tagged FrontFaces under ViewportObjects and places the camera at a distance derived
 * from the largest bound and the field of view.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.EventSystems;

public class CameraMovement2 : MonoBehaviour
{
    // Public variables
    public float ZoomSpeedScroll = 1.0f;
    public float ZoomSpeedDrag = 0.5f;
    public float PanSpeed = 0.5f;
    public float RotateSpeed = 1.0f;

    private Camera cam;
    public static CameraMovement2 Instance;

    // Private variables
    private Vector3 mouseOrigin;
    private Vector3 startPos;
    Vector3 lastPos = Vector3.zero;
    Vector3 delta = Vector3.zero;
    Vector3 orbitPoint = Vector3.zero;

    float mouseSrollWheelValue;

    float dx;
    float dy;

    /// <summary>
    /// Set when a press begins over UI. It blocks all camera input until every mouse button is up,
    /// so dragging a UI control does not also move the camera.
    /// </summary>
    bool firstClickOnUI;

    public Transform focusTransform;

    const string mouseX = "Mouse X";
    const string mouseY = "Mouse Y";
    const string mouseScroll = "Mouse ScrollWheel";

    void Awake() {
        if (!focusTransform) {
            // Creates a focus object beside the camera, with the same parent, if none is assigned;
            // framing and orbiting read its position and scale.
            focusTransform = new GameObject ("FocusTransform").transform;
            focusTransform.SetParent (transform.parent);
        }
        
        Instance = this;
        cam = GetComponent<Camera>();
        // Points the camera at the world origin. startPos keeps the local offset, whose direction
        // ResetCam and default framing reuse.
        transform.rotation = Quaternion.LookRotation(Vector3.zero - transform.position);
        startPos = transform.localPosition;
    }

    void Zoom(float value) {
        float distance = DistanceToFocusPoint ();
        // Zooming in is always allowed, by at most 0.9 of the distance so the camera stays in front of
        // the focus point. Zooming out stops once the focus distance reaches half the far clip plane.
        // The step scales with the distance, so 0.1 at distance 10 moves 1 unit.
        if (value > 0 || distance < cam.farClipPlane * 0.5f) {
            transform.Translate (transform.forward * Mathf.Min (value, 0.9f) * distance, Space.World);
        }
    }

    void Update() {
        bool mouseL = Input.GetMouseButton (0);
        bool mouseR = Input.GetMouseButton (1);
        bool mouseM = Input.GetMouseButton (2);

        if (firstClickOnUI && !mouseL && !mouseR && !mouseM) {
            firstClickOnUI = false;
        }

        if (firstClickOnUI) return;

        // On the frame C goes down, Ctrl reads as false.
        bool ctrl = (Input.GetKey (KeyCode.LeftControl) || Input.GetKey (KeyCode.RightControl)) && !Input.GetKeyDown (KeyCode.C);
        bool alt = Input.GetKey (KeyCode.LeftAlt) || Input.GetKey (KeyCode.RightAlt);
        bool shift = Input.GetKey (KeyCode.RightShift) || Input.GetKey (KeyCode.LeftShift);

        // pan is tested before rot below, so Alt+Shift+left pans rather than rotates; lit is
        // tested first of all.
        bool pan = mouseM || mouseL && alt && shift;
        bool lit = mouseR && shift;
        bool zom = mouseR && alt;
        bool rot = mouseL && alt;

        var eSystem = EventSystem.current;
        var pointerOverUI = eSystem.IsPointerOverGameObject();
        // On a new press the delta is reset to zero, so the first drag frame does not jump from
        // the old lastPos.
        if (Input.GetMouseButtonDown(0) || Input.GetMouseButtonDown(1) || Input.GetMouseButtonDown(2)) {
            if (pointerOverUI) {
                firstClickOnUI = true;
                return;
            }
            lastPos = Input.mousePosition;
            delta = Input.mousePosition - lastPos;
        }
        else if (mouseL || mouseR || mouseM) {
            delta = Input.mousePosition - lastPos;
            lastPos = Input.mousePosition;
        }

        // Pixel deltas are divided by 32, so a 64-pixel drag gives 2. When the mouse moved zero
        // pixels, the axis value times 0.1 is used for zoom and rotation instead.
        dx = delta.x/32f;
        dy = delta.y/32f;

        float mouseMoveX = dx == 0 ? Input.GetAxis (mouseX) * .1f : dx;
        float mouseMoveY = dy == 0 ? Input.GetAxis (mouseY) * .1f : dy;

        if (Input.GetMouseButtonDown(0) || Input.GetMouseButtonDown(1) || Input.GetMouseButtonDown(2))
        {
            mouseOrigin = Input.mousePosition;
        }

        mouseSrollWheelValue = Input.GetAxis (mouseScroll);

        // Wheel zoom happens only when the cursor is inside the camera rect, not over UI, and Ctrl
        // is up.
        if (GetComponent<Camera> ().pixelRect.Contains (Input.mousePosition) && !ctrl && !pointerOverUI) {

            if (mouseSrollWheelValue != 0) {
                Zoom (mouseSrollWheelValue*ZoomSpeedScroll);
            }

        }

        if ( lit ) {
            // The light turns 3 degrees per dx unit, so a 32-pixel drag turns it 3 degrees;
            // CameraSettings wraps the angle.
            CameraSettings.Instance.LightRotation += dx * 3f;
        } else if ( pan ) {
            UpdateOrbitPoint ();
            // Because mouseOrigin is reset every frame, this is the viewport-fraction movement
            // since the last frame. It is scaled by the distance to the orbit point, so a farther
            // camera moves further per pixel.
            Vector3 mouseDelta = Camera.main.ScreenToViewportPoint(Input.mousePosition - mouseOrigin);
            Vector3 move = new Vector3(mouseDelta.x * -PanSpeed, mouseDelta.y * -PanSpeed);
            transform.Translate(move * DistanceToFocusPoint(), Space.Self);
        } else if ( zom ) {
            Zoom (-mouseMoveY * ZoomSpeedDrag);
        } else if ( rot ) {
            // Yaws about world up, then pitches about the camera's own right axis, both around
            // orbitPoint.
            transform.RotateAround (orbitPoint, Vector3.up, mouseMoveX * RotateSpeed);
            transform.RotateAround (orbitPoint, transform.right, -mouseMoveY * RotateSpeed);
        }
        // Kept on every frame, so a pan that begins during another drag starts from here.
        mouseOrigin = Input.mousePosition;
    }

    #region Render Size

    void OnDrawGizmos()
    {
        if (focusTransform != null)
        {
            DebugExtension.DrawLocalCube(focusTransform, Vector3.one, Color.red);
        }

        DebugExtension.DrawPoint(orbitPoint, Color.white);
    }

    void UpdateFocusTransform() {
        ViewportObjectsBounds(true, true); 
    }

    /// <summary>
    /// Optionally zeroes the parent's rotation so the bounds are measured unrotated, then restores
    /// it from the saved euler angles. The bounds start as a zero-size box at the origin, so the
    /// result always contains the origin and stays zero-size when no renderer is tagged FrontFaces.
    /// </summary>
    public Bounds ViewportObjectsBounds(bool compensateLightRotation, bool updateFocus = false) {
        GameObject viewportObjects = GameObject.Find("ViewportObjects");
        Vector3 euler = transform.parent.eulerAngles;

        if (compensateLightRotation) {
            transform.parent.rotation = Quaternion.identity;
        }

        Bounds bounds = new Bounds (Vector3.zero, Vector3.zero);

        Renderer[] renderers = viewportObjects.GetComponentsInChildren<Renderer> ();
        for (var i = 0; i < renderers.Length; i++) {
            if (renderers [i].CompareTag("FrontFaces")) {
                bounds.Encapsulate (renderers [i].bounds);
            }
        }

        Debug.Log("Viewport object bounds = " + bounds.size);
        if (updateFocus) {
            // The bounds size is stored as focusTransform's scale, which the framing code reads as
            // the object extent.
            focusTransform.position = bounds.center;
            focusTransform.localScale = bounds.size;
        }
        transform.parent.eulerAngles = euler;

        return bounds;
    }

    #endregion

    #region Orbit Logic

    public void ResetCam() {
        UpdateFocusTransform();

        // This makes it so the viewport models get consistently scaled relative
        // to the screen regardless of their various sizes
        Vector3 max = focusTransform.localScale;
        float radius = Mathf.Max(max.x, Mathf.Max(max.y, max.z));
        // The distance is the largest extent divided by the sine of the vertical field of view;
        // e.g. extent 2 at 30 degrees gives 2 / 0.5 = 4.
        float dist = radius / Mathf.Sin(Camera.main.fieldOfView * Mathf.Deg2Rad);

        // Keeps the startup viewing direction, but at the new distance.
        transform.localPosition = startPos.normalized * dist;

        transform.LookAt (focusTransform.position);
        BoundCenteredOrbit ();
    }

    /// <summary>
    /// Frames the objects.
    /// </summary>
    public IEnumerator FrameObjects(bool useDefaultAngle = false) {
        // This coroutine computes a target at framing distance, then moves toward it at the end of
        // each frame. Any key other than Shift or F, or wheel input, ends it early, and then
        // orbitPoint is not reset.
        UpdateFocusTransform();

        // This makes it so the viewport models get consistently scaled relative
        // to the screen regardless of their various sizes
        Vector3 max = focusTransform.localScale;
        float radius = Mathf.Max(max.x, Mathf.Max(max.y, max.z));
        float dist = radius / Mathf.Sin(Camera.main.fieldOfView * Mathf.Deg2Rad);

        Vector3 pos;

        if (useDefaultAngle) {
            pos = (startPos.normalized * dist) + focusTransform.localPosition;
        } else {

            // If we are looking from underneath we just want to start at the top
            Vector3 oldCam;
            if (BaseLayer.CurrentBaseType == BaseLayer.BaseType.Plane) {
                // The underside view is kept whenever backfaces are drawn.
                if (transform.localPosition.y < 0 && !CameraSettings.Instance.DrawBackfaces) {
                    oldCam = new Vector3(transform.localPosition.x, startPos.y, transform.localPosition.z) - focusTransform.localPosition;  
                } else {
                    oldCam = transform.localPosition - focusTransform.localPosition;   
                }
            } else {
                oldCam = transform.localPosition - focusTransform.localPosition;
            }

            pos = focusTransform.localPosition + (oldCam.normalized * dist);
        }

        float speed = 2f;
        float lerper = 0f;

        bool animate = true;

        while (animate) {
            yield return new WaitForEndOfFrame ();

            // mouseSrollWheelValue is the field Update sets, so scrolling stops the animation.
            if ((Input.anyKey && !Input.GetKey (KeyCode.LeftShift) && !Input.GetKey (KeyCode.RightShift) && !Input.GetKey(KeyCode.F)) || mouseSrollWheelValue != 0) {
                yield break;
            }

            // With speed 2, lerper reaches 1 after about half a second. It is also the Lerp factor
            // from the already-moved position, so the approach eases out and lands exactly on pos
            // when lerper hits 1.
            lerper += Time.deltaTime * speed;

            // We lerp to the distance before shifting the pivot
            if (lerper > 1) {
                animate = false;
                lerper = 1;                
            }

            transform.localPosition = Vector3.Lerp (transform.localPosition, pos, lerper);
            Quaternion lookQuat = Quaternion.LookRotation(focusTransform.position - transform.position);
            transform.rotation = Quaternion.Lerp (transform.rotation, lookQuat, lerper);
        }

        transform.LookAt (focusTransform.position);
        BoundCenteredOrbit ();
    }

    float DistanceToFocusPoint ()
    {
        return Mathf.Abs (Vector3.Distance (orbitPoint, transform.position));
    }

    void UpdateOrbitPoint ()
    {
        // Plane bases orbit where the centre ray meets the y=0 plane. Other bases use the physics
        // hit under the screen centre, falling back to the bounds centre when nothing is hit.
        if (BaseLayer.CurrentBaseType == BaseLayer.BaseType.Plane) {
            orbitPoint = FlatGroundOrbitPoint ();
        } else {
            Ray ray = Camera.main.ViewportPointToRay (new Vector3 (.5f, .5f, 0));
            RaycastHit hitInfo;

            if (Physics.Raycast (ray, out hitInfo))
            {
                orbitPoint = hitInfo.point;
            }
            else
            {
                BoundCenteredOrbit ();
            }
        }
    }

    void BoundCenteredOrbit ()
    {
        orbitPoint = focusTransform.position;
    }

    Vector3 FlatGroundOrbitPoint ()
    {
        Plane plane = new Plane (Vector3.up, 0);
        Ray ray = Camera.main.ViewportPointToRay (new Vector3 (.5f, .5f));
        float dist;
 
        if (plane.Raycast (ray, out dist))
        {
            return ray.GetPoint (dist);
        }

        // Returned when the centre ray does not meet the ground plane in front of the camera, e.g.
        // a camera looking up or parallel to it.
        return Vector3.zero;
    }

    #endregion
}
