/*
 * Drives brush painting on one scan layer and keeps its undo history and saved maps. Initialize
 * stores the target layer and work resolution, and must run before painting. Update then handles
 * the input each frame. On a plane base with the plane painter it hands the frame to PlanePainter.
 * On the mesh path it raycasts, places the brush cursor, creates PaintStroke components and feeds
 * them hit points. Stroke masks reach the layer's maps through AddStrokeToMaps, which blends them
 * over temporary pre-stroke copies taken in InitializePaintMaps. When a stroke finishes,
 * RemovedPaintStroke releases those copies and pushes a snapshot onto the undo stack. SavePaint
 * and LoadPaintMaps write and read each paint layer's maps under a Paint folder.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using System.IO;
using UnityEngine.EventSystems;
using System.Linq;
using Newtonsoft.Json;
using static PopupManager;
using Evvezo;

/// <summary>
/// Single shared instance; the nested undo classes use its Instance to start their copy coroutines.
/// </summary>
public class PaintingManager : Singleton<PaintingManager>
{
    /// <summary>
    /// Divides the mesh-scaled brush size to get the cursor's local scale. For example, size 35 ×
    /// MeshScaleFactor 6 = 210, and 210 / 350 = 0.6.
    /// </summary>
    private const float BRUSH_CURSOR_RATIO = 350f;

    /// <summary>
    /// Moved to each ground-plane hit so that its local X and Z give the hit's offset from its
    /// parent, which Update checks against the allowed painting area.
    /// </summary>
    public Transform PlaneStartStrokeChecker;

    public Mixer mixer;

    /// <summary>
    /// Renderer whose shared material shows the brush texture and receives the cursor tint, zoom
    /// and position.
    /// </summary>
    public Renderer controlCursor;
    /// <summary>
    /// The object that Update moves, orients and scales to show where the brush lands.
    /// </summary>
    public GameObject controlCursorObject;

    public Camera projectionCam;

    public Camera camera;
    public Projector projector;
    public MeshRenderer brushQuadRenderer;

    public RenderTexture brushRT;

    public Material AddNormalsMat;
    public Material ColorAndEraseMat;
    public Material HeightAdditiveMat;
    public Material HeightMat;

    public ScanLayer output;

    public bool UsePlanePainter = true;

    public Shader UnwrapShader;
    public Shader ProjectionPainting;

    /// <summary>
    /// Shader property IDs filled in Awake, so later SetFloat calls avoid string lookups.
    /// </summary>
    public int OpacityID;
    public int ResolutionID;
    private int displacementValueID;
    private int cursorPosID;

    /// <summary>
    /// Selects which input drives a brush dynamic; each stroke receives the current choices in
    /// SetStrokeParams.
    /// </summary>
    public enum ControlValue
    {
        Off = 0,
        Pressure = 1,
        Tilt = 2,
        Direction = 3,
        InitialDirection = 4
    }

    /// <summary>
    /// One list of strokes per plane index. The mesh path only ever creates strokes at index 0.
    /// </summary>
    private List<List<PaintStroke>> strokesQueue = new List<List<PaintStroke>>();
    /// <summary>
    /// Finished strokes that were disabled rather than destroyed; they are destroyed when the next
    /// stroke sequence begins.
    /// </summary>
    private List<PaintStroke> lastStrokes = new List<PaintStroke>();

    private Vector3 lastMousePos = Vector3.zero;
    private Vector3 lastPaintPos = Vector3.zero;
    /// <summary>
    /// Mouse position from the previous frame. CreateStroke subtracts it from the current position
    /// to get the stroke's initial direction.
    /// </summary>
    private Vector3 prevMousePos = Vector3.zero;

    /// <summary>
    /// Pixel size of the pre-stroke backup textures, taken from the mixer's work resolution in
    /// Initialize.
    /// </summary>
    private int resolution;

    /// <summary>
    /// True while no stroke sequence is in progress. CreateStroke clears it, and RemovedPaintStroke
    /// sets it again once the queues are short enough.
    /// </summary>
    private bool bFirstStroke = true;

    private const int UndoMaxCount = 10;
    private int lastUndo = 0;
    /// <summary>
    /// Holds one more than UndoMaxCount because its bottom entry is the baseline snapshot that
    /// DoUndo never pops.
    /// </summary>
    private LimitedSizeStack<PaintUndoCommand> undoStack = new LimitedSizeStack<PaintUndoCommand>(UndoMaxCount + 1);
    /// <summary>
    /// Commands taken off the undo stack; they are disposed and cleared when a new stroke starts.
    /// </summary>
    private Stack<PaintUndoCommand> redoStack = new Stack<PaintUndoCommand>();

    private ControlValue sizeControl = ControlValue.Off;
    private ControlValue flowControl = ControlValue.Off;
    private ControlValue roundnessControl = ControlValue.Off;
    private ControlValue angleControl = ControlValue.Off;

    private int MinBrushSize;
    private int BrushSizeJitter = 0;
    private int FillJitter = 0;
    private int AngleJitter = 0;
    private int BrushAngle = 0;
    private int RoundnessJitter = 0;
    private int MinRoundness;
    private bool FlipX = false; 
    private bool FlipY = false;
    private bool FlipYJitter = false;
    /// <summary>
    /// Recomputed every frame in Update. It sets the pixel offset that GetAverageNormal uses and is
    /// copied into each new stroke.
    /// </summary>
    private float brushUpdateFreq;

    private bool BackfacePaintingToggle = false;
    private bool FlipXJitter = false;
    private bool AirBrushToggle = false;
    private bool ShapeDynamicsToggle = false;
    private bool TransferToggle = false;

    private float ProximityTolerance;

    /// <summary>
    /// Multiplies brush size values on the mesh path, both for the cursor scale and for stroke
    /// parameters.
    /// </summary>
    public int MeshScaleFactor = 6;

    private bool EraserToggle = false;
    public Color PaintValue = Color.white;
    private float BrushFill = 1;
    private float BrushRoundness = 1;
    private bool NormalAlignedBrushToggle = true;
    /// <summary>
    /// Together with BRUSH_SIZE_CONSTANT, scales the brushUpdateFreq formula in Update.
    /// </summary>
    public const float BRUSH_DISTANCE_MOVED_THRESHOLD = 0.033f;
    public const float BRUSH_SIZE_CONSTANT = 20f;

    /// <summary>
    /// Tint used for the cursor instead of PaintValue while EraserToggle is set.
    /// </summary>
    private Color EraserPaintColor = Color.gray;

    private Texture2D brush;

    private Material grayToAllChannelsMat;

    /// <summary>
    /// Set only when the left button goes down off the UI and cleared on release, so a drag that
    /// starts over the UI never paints.
    /// </summary>
    private bool latchedForPainting;

    /// <summary>
    /// A channel is painted only when the layer is visible, the channel is soloed or switched on in
    /// the brush settings, its channel settings are visible, and it is not faded. The other five
    /// properties follow the same rule.
    /// </summary>
    public bool PaintDiffuse => output.Settings.Visible && (PaintingExtensions.AnyOptionSet(BrushManager.Instance.Settings.ControlVisibility.Solo, PaintingExtensions.SoloMap.Diffuse) || BrushManager.Instance.Settings.DiffuseOn) && output.Settings.DiffuseChannel.Visible && !BrushManager.Instance.Settings.ControlVisibility.FadeDiffuse;
    public bool PaintAlbedo => output.Settings.Visible && (PaintingExtensions.AnyOptionSet(BrushManager.Instance.Settings.ControlVisibility.Solo, PaintingExtensions.SoloMap.Albedo) || BrushManager.Instance.Settings.AlbedoOn) && output.Settings.AlbedoChannel.Visible && !BrushManager.Instance.Settings.ControlVisibility.FadeAlbedo;
    public bool PaintMetalness => output.Settings.Visible && (PaintingExtensions.AnyOptionSet(BrushManager.Instance.Settings.ControlVisibility.Solo, PaintingExtensions.SoloMap.Metalness) || BrushManager.Instance.Settings.MetalnessOn) && output.Settings.MetalnessChannel.Visible && !BrushManager.Instance.Settings.ControlVisibility.FadeMetalness;
    public bool PaintSpecular => output.Settings.Visible && (PaintingExtensions.AnyOptionSet(BrushManager.Instance.Settings.ControlVisibility.Solo, PaintingExtensions.SoloMap.Specular) || BrushManager.Instance.Settings.SpecularOn) && output.Settings.SpecularChannel.Visible && !BrushManager.Instance.Settings.ControlVisibility.FadeSpecular;
    public bool PaintGloss => output.Settings.Visible && (PaintingExtensions.AnyOptionSet(BrushManager.Instance.Settings.ControlVisibility.Solo, PaintingExtensions.SoloMap.Gloss) || BrushManager.Instance.Settings.GlossOn) && output.Settings.GlossChannel.Visible && !BrushManager.Instance.Settings.ControlVisibility.FadeGloss;
    public bool PaintDisplacement => output.Settings.Visible && (PaintingExtensions.AnyOptionSet(BrushManager.Instance.Settings.ControlVisibility.Solo, PaintingExtensions.SoloMap.Displacement) || BrushManager.Instance.Settings.DisplacementOn) && output.Settings.DisplacementChannel.Visible && !BrushManager.Instance.Settings.ControlVisibility.FadeDisplacement;

    // The maps the mesh path paints: albedo and metalness in the metalness workflow, diffuse and specular in the other.
    bool PaintColor => Mixer.UsingMetalnessWorkflow ? PaintAlbedo : PaintDiffuse;
    /// <summary>
    /// Returns a reference to the layer field itself, so that SetupMap can store a newly created
    /// texture straight into the layer.
    /// </summary>
    ref RenderTexture SourceColor => ref (Mixer.UsingMetalnessWorkflow ? ref output.SourceAlbedo : ref output.SourceDiffuse);
    bool PaintSpecMetal => Mixer.UsingMetalnessWorkflow ? PaintMetalness : PaintSpecular;
    ref RenderTexture SourceSpecMetal => ref (Mixer.UsingMetalnessWorkflow ? ref output.SourceMetalness : ref output.SourceSpecular);

    /// <summary>
    /// Copies of the maps as they stood when the stroke began. OrigDiffuse holds albedo, and
    /// OrigSpecular holds metalness, in the metalness workflow. Each is a temporary texture that
    /// ReleaseOrigRTs returns.
    /// </summary>
    public RenderTexture OrigDiffuse;
    public RenderTexture OrigSpecular;
    public RenderTexture OrigGloss;
    public RenderTexture OrigDisplacement;

    /// <summary>
    /// Protected so that instances come only through the Singleton base, not from outside code
    /// calling new.
    /// </summary>
    protected PaintingManager()
    {
    }

    void Awake()
    {
        // caching shader property ids
        cursorPosID = Shader.PropertyToID("_BrushCursorPosition");
        OpacityID = Shader.PropertyToID("_Opacity");
        ResolutionID = Shader.PropertyToID("_Resolution");
        displacementValueID = Shader.PropertyToID("_DisplacementValue");

        
        // Makes the projection camera always render through an intermediate render texture.
        projectionCam.forceIntoRenderTexture = true;
    }

    /// <summary>
    /// Enables the component so that Update runs, shows the brush UI and records the target layer.
    /// On a plane base with the plane painter, it also hands the layer to PlanePainter so that its
    /// target maps are rebuilt.
    /// </summary>
    public void Initialize(ref ScanLayer layerToPaintOn)
    {
        enabled = true;
        BrushManager.Instance.Show();
        resolution = ResolutionHelper.PixelsFromIndex(mixer.CurrentWorkResIndex);

        output = layerToPaintOn;


        // Sizes the cursor to the current brush size before the first frame.
        UpdateControlCursorScale(BrushManager.Instance.Settings.Size);

        if (UsePlanePainter && BaseLayer.CurrentBaseType == BaseLayer.BaseType.Plane)
        {
            PlanePainter.Instance.CurrentTargetLayer = output;
            PlanePainter.Instance.RecreatePreInitiedTargetMaps();
        }
    }

    /// <summary>
    /// Clamp wrapping keeps the projected brush from repeating past its edges. A null texture skips
    /// only that step, so both materials receive null.
    /// </summary>
    public void SetBrush(Texture newBrushTexture)
    {
        if (newBrushTexture != null)
        {
            newBrushTexture.wrapMode = TextureWrapMode.Clamp;
        }

        projector.material.SetTexture("_ProjectedTexture", newBrushTexture);
        controlCursor.sharedMaterial.mainTexture = newBrushTexture;
    }


    void Update()
    {
        //Processing common events

        bool isPlaneBase = UsePlanePainter && (BaseLayer.CurrentBaseType == BaseLayer.BaseType.Plane);

        // Ctrl+Z goes to the plane history coroutine only on a plane base while that history is
        // idle. In every other case, including a plane base whose history is busy, this manager's
        // own stack is used.
        bool controlKeyDown = Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);
        if (controlKeyDown && Input.GetKeyDown(KeyCode.Z))
        {
            if (isPlaneBase && !PaintHistoryManager.Instance.Running)
            {
                PaintHistoryManager.Instance.StartCoroutine(PaintHistoryManager.Instance.DoUndo());
            }
            else
            {
                DoUndo();
            }
        }
        
        // Ctrl+Y follows the same routing as undo.
        if (controlKeyDown &&  Input.GetKeyDown(KeyCode.Y))
        {
            if (isPlaneBase && !PaintHistoryManager.Instance.Running)
            {
                PaintHistoryManager.Instance.StartCoroutine(PaintHistoryManager.Instance.DoRedo());
            }
            else
            {
                DoRedo();
            }
        }

        // From here it is different for each scenario

        // WORLD SPACE
        if (isPlaneBase)
        {
            // The plane painter is paused while history replays, and the return skips the whole
            // mesh path.
            if (!PaintHistoryManager.Instance.Running)
            {
                PlanePainter.Instance.PlanePainterUpdate();
            }
            
            return;
        }

        // MESH
        controlCursor.sharedMaterial.SetVector(cursorPosID, controlCursorObject.transform.position);

        // Shift held at stroke start joins the new stroke to the previous stroke's end. Alt held
        // blocks painting further down.
        bool shiftKeyPressed = Input.GetKey(KeyCode.RightShift) || Input.GetKey(KeyCode.LeftShift);
        bool altKeyPressed = Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt);

        bool pointerOffUI = !EventSystem.current.IsPointerOverGameObject();
        // A locked cursor counts as free even over UI, so painting still works in that mode.
        bool cursorFree = pointerOffUI || Cursor.lockState == CursorLockMode.Locked;
        bool paint = Input.GetMouseButton(0) && cursorFree;
        bool erase = Input.GetMouseButton(1) && cursorFree;

        float mouseX = Input.GetAxis("Mouse X");
        float mouseY = Input.GetAxis("Mouse Y");

        // The latch needs the press itself to happen off the UI; release clears it wherever the
        // pointer is.
        if (Input.GetMouseButtonDown(0) && pointerOffUI)
        {
            latchedForPainting = true;
        }

        if (Input.GetMouseButtonUp(0))
        {
            latchedForPainting = false;
        }

        Vector3 mousePosition = Input.mousePosition;
        Ray ray = camera.ScreenPointToRay(mousePosition);

        //Start Paint Stroke History Tracking

        if (latchedForPainting && !bFirstStroke)
        {
            // Runs each frame while the button stays latched and a stroke is already in progress.
            mixer.Tweaking();
        }

        // Tint that the cursor takes when not painting; the eraser swaps in its own colour.
        Color paintColor = PaintValue;
        if (EraserToggle)
        {
            paintColor = EraserPaintColor;
        }

        RaycastHit hit;
        hit = new RaycastHit();
        bool raycastHit;
        // Reaching this branch with a plane base means UsePlanePainter is off, so the ray is
        // intersected with the y = 0 plane instead of colliders.
        if (BaseLayer.CurrentBaseType == BaseLayer.BaseType.Plane)
        {
            // Upward normal through the origin, which is the ground plane.
            Plane groundPlane = new Plane(new Vector3(0, 1, 0), Vector3.zero);

            float hitDistance;
            raycastHit = groundPlane.Raycast(ray, out hitDistance);
            if (raycastHit)
            {
                hit.point = ray.GetPoint(hitDistance);
                hit.distance = hitDistance;
            }

            // If the ray missed, hit.point is still zero, so the checker goes to the world origin.
            PlaneStartStrokeChecker.position = hit.point;
            float localPositionX = Mathf.Abs(PlaneStartStrokeChecker.localPosition.x);
            float localPositionZ = Mathf.Abs(PlaneStartStrokeChecker.localPosition.z);
            float brushSizeInWorldUnits = Mathf.Max(controlCursorObject.transform.lossyScale.x, controlCursorObject.transform.lossyScale.z);
            float allowedOffset;

            // A new stroke must start within half of (plane width + brush size). A stroke in
            // progress may range out to 1.5 × width − brush/2. For example, width 10 and brush 2
            // give 6 to start, then 14.
            if (bFirstStroke)
            {
                allowedOffset = (GroundPlanes.Instance.Width + brushSizeInWorldUnits) / 2f;
            }
            else
            {
                allowedOffset = GroundPlanes.Instance.Width * 1.5f - brushSizeInWorldUnits / 2.0f;
            }

            // Exceeding the offset on either axis counts as a miss, which hides the cursor and
            // stops painting for this frame.
            if (localPositionX > allowedOffset || localPositionZ > allowedOffset)
            {
                raycastHit = false;
            }
        }
        else
        {
            // Shoot a ray only against objects in that layer

            int layerMask = 1 << 
                LayerMask.NameToLayer("Default");
            // Only colliders on the Default layer are hit.
            raycastHit = Physics.Raycast(ray, out hit, Mathf.Infinity, layerMask);
        }


        if (raycastHit)
        {
            
            // Hit distance stands in for zoom in the cursor shader and in the brushUpdateFreq
            // formula.
            float dist = hit.distance;

            //2D Perspective correcting so that the cursor is always the right size
            float fov = camera.fieldOfView;
            // Below a 10-degree field of view, the distance is scaled down tenfold before use.
            if (fov < 10)
            {
                dist *= 0.1f;
            }

            
            float brushSize = (BrushManager.Instance.Settings.Size * MeshScaleFactor);
            // For example, Size 10 gives brushSize 60. With roundness 1, spacing 25 and distance
            // 2: 0.033 × (20/60 + 25) × 60 / 2 ≈ 25.1 pixels.
            brushUpdateFreq = BRUSH_DISTANCE_MOVED_THRESHOLD * ((BRUSH_SIZE_CONSTANT / brushSize) + BrushRoundness * BrushManager.Instance.Settings.Shape.Spacing) * brushSize / dist;
            
            Vector3 normal;
            // Plane bases use a fixed up normal; meshes average the normals of five nearby rays.
            if (BaseLayer.CurrentBaseType == BaseLayer.BaseType.Plane)
                normal =  Vector3.up;
            else
            {
                normal = GetAverageNormal(mousePosition, brushUpdateFreq);
            }

            UpdatePaintCursorVisibility(true);


            // In the aligned mode, the cursor sits on the surface facing into it along the normal.
            // Otherwise it is pulled 0.01 back along the ray and faces along the view direction.
            if (NormalAlignedBrushToggle)
            {
                controlCursorObject.transform.position = hit.point;
                controlCursorObject.transform.LookAt(hit.point - normal, camera.transform.up);
            }
            else
            {
                controlCursorObject.transform.position = hit.point - ray.direction * 0.01f;
                controlCursorObject.transform.LookAt(hit.point, camera.transform.up);
            }

            // Negated to match the stroke, which receives -BrushAngle in SetStrokeParams.
            controlCursor.transform.Rotate(Vector3.forward, -BrushAngle);

            controlCursor.sharedMaterial.SetFloat("_CameraZoom", dist);

            // Painting needs the left button held, the latch set, no IMGUI control active and Alt
            // released.
            if (paint && latchedForPainting && (GUIUtility.hotControl == 0) && !altKeyPressed)
            {
                //This part tries to prevent the projected black color from showing underneath
                controlCursor.sharedMaterial.color = new Color(0, 0, 0, 0);
                Vector3 cameraPosition = camera.transform.position;

                // The first frame of a sequence destroys strokes left from the previous sequence
                // and clears the queue, so index 0 starts empty before CreateStroke adds the new
                // stroke.
                if (bFirstStroke)
                {
                    mixer.StartTweaking();

                    if (lastStrokes.Count > 0)
                    {
                        foreach (var stroke in lastStrokes)
                        {
                            Destroy(stroke);
                        }
                        lastStrokes.Clear();
                        strokesQueue.Clear();
                    }

                    CreateStroke(Camera.main, mousePosition, dist, null, shiftKeyPressed, 0, 0);
                }

                // add dot on position
                AddStrokePoint(hit.point, 0, 0);
            }
            else
            {
                // When not painting, the cursor shows the paint colour, with alpha set to fill ×
                // opacity.
                paintColor.a = BrushFill * BrushManager.Instance.Settings.Opacity;
                controlCursor.sharedMaterial.color = paintColor;
            }

            lastMousePos = mousePosition;
        }
        else
        {
            UpdatePaintCursorVisibility(false);
        }

        // Updated on every frame, hit or miss, so CreateStroke's initial direction is always the
        // last frame's movement.
        prevMousePos = mousePosition;
        // The system cursor is hidden only while the brush cursor is active and the pointer is off
        // the UI.
        Cursor.visible = !controlCursorObject.activeSelf || !pointerOffUI;
    }

    /// <summary>
    /// Disabling the component stops Update. The plane painter's prepared maps are cleared to match
    /// what Initialize built.
    /// </summary>
    internal void StopPainting()
    {
        Cursor.visible = true;
        BrushManager.Instance.Hide();
        controlCursorObject.SetActive(false);

        enabled = false;

        if (UsePlanePainter && BaseLayer.CurrentBaseType == BaseLayer.BaseType.Plane)
        {
            PlanePainter.Instance.ClearPreInitedTargetMaps();
        }
    }

    /// <summary>
    /// Restores the system cursor when the application loses focus, since Update may have hidden
    /// it.
    /// </summary>
    private void OnApplicationFocus(bool focusStatus)
    {
        if (!focusStatus) //unfocused
            Cursor.visible = true;
    }

    /// <summary>
    /// The plane painter uses size / 100, so 50 gives 0.5. The mesh path uses size ×
    /// MeshScaleFactor / BRUSH_CURSOR_RATIO.
    /// </summary>
    public void UpdateControlCursorScale(float brushSize)
    {
        if (BaseLayer.CurrentBaseType == BaseLayer.BaseType.Plane && UsePlanePainter)
        {
            brushSize /= 100f;
            controlCursorObject.transform.localScale = new Vector3(brushSize, brushSize, brushSize);
        }
        else
        {
            float scaledSize = (brushSize * MeshScaleFactor);
            float cursorScale = scaledSize / BRUSH_CURSOR_RATIO;
            controlCursorObject.transform.localScale = new Vector3(cursorScale, cursorScale, cursorScale);
        }
    }

    /// <summary>
    /// Picks the plane or model cursor style from the base type; false always hides the cursor.
    /// </summary>
    void UpdatePaintCursorVisibility(bool visible)
    {
        if (visible)
        {
            if (BaseLayer.CurrentBaseType == BaseLayer.BaseType.Plane)
            {
                PaintCursor.Instance.ShowPaintCursorForPlane();
            }
            else
            {
                PaintCursor.Instance.ShowPaintCursorForModels();
            }
        }
        else
        {
            PaintCursor.Instance.HidePaintCursor();
        }
    }

    /// <summary>
    /// Casts rays at the four corners of a square of half-width delta around the mouse, plus one at
    /// its centre, and averages the normals of those that hit. The centre ray repeats Update's ray,
    /// which just hit, so the divisor is normally at least one. The result is not normalized; its
    /// only caller uses it as a look direction.
    /// </summary>
    Vector3 GetAverageNormal(Vector3 mousePosition, float delta)
    {
        // Shoot a ray only against objects in that layer
        int layerMask = 1 << LayerMask.NameToLayer("Default");

        Ray[] rays = new Ray[5]
        {
            camera.ScreenPointToRay(new Vector3(mousePosition.x - delta, mousePosition.y + delta, mousePosition.z)),
            camera.ScreenPointToRay(new Vector3(mousePosition.x + delta, mousePosition.y + delta, mousePosition.z)),
            camera.ScreenPointToRay(new Vector3(mousePosition.x - delta, mousePosition.y - delta, mousePosition.z)),
            camera.ScreenPointToRay(new Vector3(mousePosition.x + delta, mousePosition.y - delta, mousePosition.z)),
            camera.ScreenPointToRay(mousePosition),
        };

        Vector3 normal = Vector3.zero;
        RaycastHit hit;
        int count = 0;
        for (int i = 0; i < 5; i++)
        {
            if (Physics.Raycast(rays[i], out hit, Mathf.Infinity, layerMask))
            {
                normal += hit.normal;
                count++;
            }
        }

        return normal / count;
    }

    /// <summary>
    /// Needs CreateStroke to have already created the stroke at these indices. The cursor's bounds
    /// size is passed along with the point.
    /// </summary>
    void AddStrokePoint(Vector3 inputPt, int planeIndex, int strokeIndex)
    {
        //mouse position relative to this object, which is object local
        strokesQueue[planeIndex][strokeIndex].AddMousePos(inputPt, controlCursor.bounds.size.magnitude);
    }


    /// <summary>
    /// Sets up the backups and missing maps, then ensures the undo baseline exists before any paint
    /// lands. It then configures a new PaintStroke on the camera, queues it and clears redo, since
    /// a new stroke invalidates it.
    /// </summary>
    void CreateStroke(Camera cam, Vector3 currentMousePos, float cameraZoom, GameObject plane, bool bShiftClicked, int planeIndex, int phaseIndex)
    {
        InitializePaintMaps();

        // The first stroke first pushes the maps as they are, the baseline that undo returns to.
        if (undoStack.Count == 0)
        {
            // Draining the enumerator runs every step of AddUndo at once. Each pair's copy
            // coroutine also blits before its first yield, so the baseline holds the maps before
            // this stroke.
            IEnumerator baseline = AddUndo(PaintColor, PaintSpecMetal, PaintGloss, PaintDisplacement);
            while (baseline.MoveNext()) { }
        }

        // Erasing passes Zero, and painting One, as the material's _SrcMode blend setting.
        if (BrushManager.Instance.Settings.Erase)
        {
            ColorAndEraseMat.SetInt("_SrcMode", (int)UnityEngine.Rendering.BlendMode.Zero);
        }
        else
        {
            ColorAndEraseMat.SetInt("_SrcMode", (int)UnityEngine.Rendering.BlendMode.One);
        }
       
        // The stroke is a component on the camera's object, and OnStrokeFinished routes its end
        // back to RemovedPaintStroke.
        PaintStroke stroke = camera.gameObject.AddComponent<PaintStroke>();

        stroke.OnStrokeFinished += RemovedPaintStroke;
        stroke.initialDirection = currentMousePos - prevMousePos;
        stroke.cameraZoom = cameraZoom;
        stroke.brushQuad = brushQuadRenderer;
        stroke.projector = projector;
        stroke.projectionCam = projectionCam;

        stroke.plane = plane;
        stroke.mainCam = cam;
        stroke.planeIndex = planeIndex;
        stroke.phaseIndex = phaseIndex;
        stroke.output = output;

        // Stroke resolution comes from the layer's paint settings, not from the mixer's work
        // resolution in the resolution field.
        stroke.resolution = output.PaintSettings.Resolution;

        stroke.controlCursorWidth = controlCursor.bounds.size.x;
        SetStrokeParams(stroke);

        // Adds at most one list, so planeIndex may be at most the current count.
        if (strokesQueue.Count < planeIndex + 1)
        {
            strokesQueue.Add(new List<PaintStroke>());
        }
        strokesQueue[planeIndex].Add(stroke);

        bFirstStroke = false;

        // Clear redo dump, releasing the backups of the dropped commands
        foreach (PaintUndoCommand redoCommand in redoStack)
            redoCommand.Dispose();
        redoStack.Clear();

        // The stroke first receives the previous stroke's stored end point, keyed by plane name,
        // or by an empty name on the mesh path, and converted to world space through this object's
        // parent.
        if (bShiftClicked)
        {
            string planeName = (plane != null) ? plane.name : string.Empty;
            stroke.AddMousePos(transform.parent.TransformPoint(PaintStroke.StrokeEndPos[planeName]), controlCursor.bounds.size.magnitude);
            stroke.IgnoreFirstDot();  //ignore 1st dot so the line looks crisp
        }
    }

    /// <summary>
    /// Copies the current brush settings into the stroke, so later setting changes do not affect
    /// it. Size values are scaled by MeshScaleFactor, the angle is negated and spacing is truncated
    /// to an integer.
    /// </summary>
    void SetStrokeParams(PaintStroke stroke)
    {
        stroke.brushSize = (BrushManager.Instance.Settings.Size * MeshScaleFactor);
        stroke.minBrushSize = (MinBrushSize * MeshScaleFactor);
        stroke.brushSizeJitter = (BrushSizeJitter * MeshScaleFactor);
        stroke.fillJitter = FillJitter;
        stroke.angleJitter = AngleJitter;
        stroke.brushAngle = -BrushAngle;
        stroke.brushFill = BrushFill;
        stroke.brushOpacity = BrushManager.Instance.Settings.Opacity; 
        stroke.brushRoundness = BrushRoundness;
        stroke.roundnessJitter = RoundnessJitter;
        stroke.minRoundness = MinRoundness;
        stroke.bFlipX = FlipX;
        stroke.bFlipY = FlipY;
        stroke.bFlipYJitter = FlipYJitter;
        stroke.brushSpacing = (int)BrushManager.Instance.Settings.Shape.Spacing;
        stroke.brushUpdateFreq = brushUpdateFreq;
        stroke.paintValue = PaintValue;
        stroke.bNormalAlignedBrush = NormalAlignedBrushToggle;
        stroke.bBackfacePainting = BackfacePaintingToggle;
        stroke.bFlipXJitter = FlipXJitter;
        stroke.bAirBrushMode = AirBrushToggle;
        stroke.transferToggle = TransferToggle;
        stroke.shapeDynamicsToggle = ShapeDynamicsToggle;

        stroke.angleControl = angleControl;
        stroke.sizeControl = sizeControl;
        stroke.roundnessControl = roundnessControl;
        stroke.flowControl = flowControl;
        stroke.proximityTolerance = ProximityTolerance;
    }

    /// <summary>
    /// Runs when a stroke finishes. It releases the pre-stroke backups, then destroys or disables
    /// the stroke. Once no queue exceeds its limit, it ends the sequence and snapshots the result
    /// for undo.
    /// </summary>
    private void RemovedPaintStroke(PaintStroke stroke)
    {
        ReleaseOrigRTs();

        // Each list index has its own limit: more than 1 stroke for indices 0 and 1, more than 2
        // for index 2, and more than 4 for index 3. A list over its limit has the stroke destroyed
        // and removed; otherwise the stroke is disabled and kept in lastStrokes.
        for (int i = strokesQueue.Count - 1; i >= 0; i--)
        {
            List<PaintStroke> strokes = strokesQueue[i];
            bool bLastStroke =
                (i == 0 && strokes.Count > 1) ||
                (i == 1 && strokes.Count > 1) ||
                (i == 2 && strokes.Count > 2) ||
                (i == 3 && strokes.Count > 4);
            if (bLastStroke)
            {
                // remove stroke
                if (strokes.Contains(stroke))
                {
                    stroke.OnStrokeFinished -= RemovedPaintStroke;
                    Destroy(stroke);
                    strokes.Remove(stroke);
                }
            }
            else
            {
                // disable stroke
                stroke.enabled = false;

                // The else branch runs for every list under its limit, so the check keeps the
                // stroke from being added twice.
                if (!lastStrokes.Contains(stroke))
                {
                    lastStrokes.Add(stroke);
                }
            }
        }

        Color paintColor = PaintValue;
        if (EraserToggle)
        {
            paintColor = EraserPaintColor;
        }

        // On the mesh path, a single stroke in list 0 gives a count of 1, which is not above 1, so
        // every finished stroke ends the sequence here.
        if (strokesQueue[0].Count <= 1 &&
           (strokesQueue.Count <= 1 || strokesQueue[1].Count <= 1) &&
           (strokesQueue.Count <= 2 || strokesQueue[2].Count <= 2) &&
           (strokesQueue.Count <= 3 || strokesQueue[3].Count <= 4))
        {
            paintColor.a = BrushFill * BrushManager.Instance.Settings.Opacity;
            controlCursor.sharedMaterial.color = paintColor;

            bFirstStroke = true;

            // Runs as a coroutine, so the channel copies spread over several frames; the new
            // command is pushed only after the last one.
            StartCoroutine(AddUndo(PaintColor, PaintSpecMetal, PaintGloss, PaintDisplacement));
        }

        // Refreshes the layer's icon and tells the mixer the stroke ended, whether or not the
        // sequence is over.
        output.SetIcon();
        mixer.PaintStrokeEnded();
    }

    /// <summary>
    /// Snapshots each requested channel whose texture exists, yielding between channels. The flags
    /// are stored on the command even when a texture was missing. The first flag covers albedo or
    /// diffuse, and the second covers metalness or specular, depending on the workflow.
    /// </summary>
    private IEnumerator AddUndo(bool paintAlbedo, bool paintSpecular, bool paintGloss, bool paintDisplacement)
    {
        List<PaintUndoRenderTexturePair> list = new List<PaintUndoRenderTexturePair>();

        if (paintAlbedo)
        {
            if (SourceColor != null)
                list.Add(new PaintUndoRenderTexturePair(ref SourceColor, output));
        }

        yield return null;

        if (paintSpecular)
        {
            if (SourceSpecMetal != null)
                list.Add(new PaintUndoRenderTexturePair(ref SourceSpecMetal, output));
        }

        yield return null;

        if (paintGloss)
        {
            if (output.SourceGloss != null)
                list.Add(new PaintUndoRenderTexturePair(ref output.SourceGloss, output));
        }

        yield return null;


        if (paintDisplacement)
        {
            if (output.SourceDisplacement != null)
                list.Add(new PaintUndoRenderTexturePair(ref output.SourceDisplacement, output, true));
        }


        yield return null;
        PaintUndoCommand undoCommand = new PaintUndoCommand(list, paintAlbedo, paintSpecular, paintGloss, paintDisplacement);
        // A full stack drops its oldest command, whose backups are released first.
        if (undoStack.Count > UndoMaxCount)
            undoStack.Last.Value.Dispose();
        undoStack.Push(undoCommand);
    }

    /// <summary>
    /// The top of the stack is the state after the latest stroke. Undo moves it to redo and
    /// restores the snapshot below it. For example, with [baseline, A, B], B moves to redo and A is
    /// restored. Commands whose layer or texture is gone are dropped rather than moved to redo, and
    /// the loop keeps going past them.
    /// </summary>
    private void DoUndo()
    {
        if (undoStack.Count <= 1)
            return;

        PaintUndoCommand undoCommand;

        do
        {
            PaintUndoCommand previousCommand = undoStack.Pop();
            if (!previousCommand.IsNull())
                redoStack.Push(previousCommand);
            undoCommand = undoStack.Peek();
            undoCommand.Undo();

        } while (undoCommand.IsNull() && undoStack.Count > 1);  // never remove the last
    }

    /// <summary>
    /// Moves the top redo command back onto the undo stack and restores its snapshot, skipping and
    /// dropping commands that are no longer valid.
    /// </summary>
    private void DoRedo()
    {
        if (redoStack.Count <= 0)
            return;

        PaintUndoCommand redoCommand;

        do
        {
            redoCommand = redoStack.Pop();
            if (!redoCommand.IsNull())
                undoStack.Push(redoCommand);

            redoCommand.Undo();

        } while (redoCommand.IsNull() && redoStack.Count > 0);  // never remove the last

    }

    /// <summary>
    /// Wipes the Paint folder, then starts one save routine per paint layer in a subfolder named by
    /// its layer ID. With no paint layers, the mix save is finished at once.
    /// </summary>
    public void SavePaint(List<ScanLayer> layers, string path)
    {
        bool started = false;
        string paintPath = Path.Combine(path, "Paint");
        // Every paint layer's routine counts down once its maps are written, or at once without maps.
        paintLayersSaving = layers.Count(layer => layer.Settings.Type == ScanLayer.LayerType.Paint);

        // Clear directory
        if (Directory.Exists(paintPath))
            FileHelper.WipeDirectoryContents(paintPath);

        foreach (ScanLayer layer in layers)
        {
            if (layer.Settings.Type == ScanLayer.LayerType.Paint)
            {
                StartCoroutine(SavePaintMapsRoutine(layer, Path.Combine(paintPath, layer.Settings.LayerID.ToString())));
                started = true;
            }
        }

        if (!started)
            LayerOrganizer.Instance.FinishSavingMix();
    }


    private List<ProgressBar> paintProgressBars = new List<ProgressBar>();
    /// <summary>
    /// Acts as a lock, so only one layer's maps are written at a time; other routines wait frame by
    /// frame.
    /// </summary>
    private bool savingPaintMaps = false;
    /// <summary>
    /// Counts paint layers still saving; the routine that brings it to zero finishes the mix save.
    /// </summary>
    private int paintLayersSaving;
    /// <summary>
    /// Picks the maps to write from the workflow and from which textures exist; a missing texture
    /// converts to false. Maps are written in a fixed order, one per frame, under the progress bar.
    /// </summary>
    public IEnumerator SavePaintMapsRoutine(ScanLayer layer, string path)
    {
        if (!Directory.Exists(path))
            Directory.CreateDirectory(path);

        bool saveAlbedo = Mixer.UsingMetalnessWorkflow && layer.SourceAlbedo;
        bool saveMetalness = Mixer.UsingMetalnessWorkflow && layer.SourceMetalness;
        bool saveDiffuse = !Mixer.UsingMetalnessWorkflow && layer.SourceDiffuse;
        bool saveSpecular = !Mixer.UsingMetalnessWorkflow && layer.SourceSpecular;
        bool saveGloss = layer.SourceGloss;
        bool saveDisplacement = layer.SourceDisplacement;

        int nrOfMaps = 0;
        if (saveDiffuse)
            nrOfMaps++;

        if (saveSpecular)
            nrOfMaps++;

        if (saveAlbedo)
            nrOfMaps++;

        if (saveMetalness)
            nrOfMaps++;

        if (saveGloss)
            nrOfMaps++;

        if (saveDisplacement)
            nrOfMaps++;

        // A layer with no maps still counts down, so the mix save can finish without waiting on
        // it.
        if (nrOfMaps > 0)
        {
            int currentMap = 0;
            
            // Waits here until another layer's routine releases the lock.
            while (savingPaintMaps)
            {
                yield return null;
            }
            savingPaintMaps = true;

            ProgressBar progressBar = MixerManager.Instance.CreateNonBlockingProgressBar();
            // The mix save finishes when the last paint layer's progress bar completes, not when a
            // single layer's does.
            progressBar.OnCompleteEvent += () =>
            {
                paintProgressBars.Remove(progressBar);
                if (--paintLayersSaving == 0)
                {
                    LayerOrganizer.Instance.FinishSavingMix();
                }
            };
            progressBar.StartProgress("Saving paint channels:", currentMap, nrOfMaps, ProgressBar.MessageFormat.CountMode);
            paintProgressBars.Add(progressBar);

            yield return null;

            if (saveDiffuse)
            {
                currentMap++;
                TextureHelper.SaveRenderTextureToDisk(layer.SourceDiffuse, path, "Diffuse", FreeImageManager.ChannelsPerMap.RGBA, false, progressBar);

                yield return null;
            }

            if (saveSpecular)
            {
                currentMap++;
                TextureHelper.SaveRenderTextureToDisk(layer.SourceSpecular, path, "Specular", FreeImageManager.ChannelsPerMap.RGBA, false, progressBar);

                yield return null;
            }

            if (saveAlbedo)
            {
                currentMap++;
                TextureHelper.SaveRenderTextureToDisk(layer.SourceAlbedo, path, "Albedo", FreeImageManager.ChannelsPerMap.RGBA, false, progressBar);

                yield return null;
            }

            if (saveMetalness)
            {
                currentMap++;
                TextureHelper.SaveRenderTextureToDisk(layer.SourceMetalness, path, "Metalness", FreeImageManager.ChannelsPerMap.RGBA, false, progressBar);

                yield return null;
            }

            if (saveGloss)
            {
                currentMap++;
                TextureHelper.SaveRenderTextureToDisk(layer.SourceGloss, path, "Gloss", FreeImageManager.ChannelsPerMap.RGBA, false, progressBar);

                yield return null;
            }

            if (saveDisplacement)
            {
                currentMap++;
                // Displacement is written as a single R channel; the colour maps keep all four
                // channels.
                TextureHelper.SaveRenderTextureToDisk(layer.SourceDisplacement, path, "Displacement", FreeImageManager.ChannelsPerMap.R, false, progressBar);

                yield return null;
            }
            
            savingPaintMaps = false;
        }
        else if (--paintLayersSaving == 0)
        {
            LayerOrganizer.Instance.FinishSavingMix();
        }
    }

    /// <summary>
    /// Assigns each file by its name without extension. Files for the other workflow, or with
    /// unknown names, are ignored. Any exception shows an error panel and stops the load partway,
    /// keeping maps already assigned.
    /// </summary>
    public void LoadPaintMaps(ScanLayer layer, string path)
    {
        try
        {
            string[] files = Directory.GetFiles(path);
            for (int i = 0; i < files.Length; i++)
            {
                string file = Path.GetFileNameWithoutExtension(files[i]);

                if (!Mixer.UsingMetalnessWorkflow && file == "Diffuse")
                {
                    layer.SourceDiffuse = FreeImageManager.Instance.LoadImage(files[i]);
                }
                else if (!Mixer.UsingMetalnessWorkflow && file == "Specular")
                {
                    layer.SourceSpecular = FreeImageManager.Instance.LoadImage(files[i]);
                }
                else if (Mixer.UsingMetalnessWorkflow && file == "Albedo")
                {
                    layer.SourceAlbedo = FreeImageManager.Instance.LoadImage(files[i]);
                }
                else if (Mixer.UsingMetalnessWorkflow && file == "Metalness")
                {
                    layer.SourceMetalness = FreeImageManager.Instance.LoadImage(files[i]);
                }
                else if (file == "Gloss")
                {
                    layer.SourceGloss = FreeImageManager.Instance.LoadImage(files[i]);
                }
                else if (file == "Displacement")
                {
                    // Displacement loads with different flags, and painted normals are regenerated
                    // from it straight away.
                    layer.SourceDisplacement = FreeImageManager.Instance.LoadImage(files[i], false, false, true);
                    TextureHelper.UpdatePaintedNormals(layer);
                }
            }

            layer.SetIcon();

            // An eligible layer gets a starting point inserted at index 0 of the plane paint
            // history.
            if (PaintStartingPoint.EligibleForStartingPoint(layer))
            {
                PaintHistoryManager.Instance.InsertStartingPoint(layer, PaintHistoryManager.Instance.PaintingHistory, 0, true);
            }
        }
        catch (Exception e)
        {
            PopupManager.Instance.ShowErrorPanel("Loading Paint", e.Message);
            Debug.LogWarning(e.Message);
            return;
        }
    }

    public interface EditAction
    {
        void Undo();
    }

    /// <summary>
    /// Temporary texture to be saved as undo file.
    /// Once the undo file has been saved, the temporary texture should be released.
    /// </summary>
    private class PaintUndoRenderTexturePair : EditAction, IDisposable
    {
        /// <summary>
        /// The layer texture captured at construction, so a later replacement of the layer's field
        /// is not followed.
        /// </summary>
        private RenderTexture target;
        /// <summary>
        /// Temporary texture with the target's descriptor, returned by Dispose.
        /// </summary>
        private RenderTexture Backup;
        private bool isDisplacement;
        private ScanLayer layer;

        /// <summary>
        /// The copy coroutine blits before its first yield, which happens during StartCoroutine, so
        /// the backup is filled in the constructor.
        /// </summary>
        public PaintUndoRenderTexturePair(ref RenderTexture Target, ScanLayer layer, bool isDisplacement = false)
        {
            target = Target;
            this.isDisplacement = isDisplacement;
            this.layer = layer;

            Backup = RenderTexture.GetTemporary(target.descriptor);
            Backup.name = "Backup: " + Target.name;
            Instance.StartCoroutine(BlitCoroutine());
        }

        private IEnumerator BlitCoroutine()
        {
            Graphics.Blit(target, Backup);
            yield return null;
        }
        /// <summary>
        /// Copies the backup back over the target. For displacement it regenerates the layer's
        /// normals, then asks the mixer for a full update.
        /// </summary>
        public void Undo()
        {
            if (IsNull())
                return;

            Graphics.Blit(Backup, target);

            if (isDisplacement)
            {
                TextureHelper.NormalsFromDisplacement(target, ref layer.SourceNormals);
            }

            Mixer.Instance.TotalUpdate();
            layer.SetIcon();
        }

        /// <summary>
        /// True when the layer is destroyed, inactive or disabled, or when the target texture is
        /// gone.
        /// </summary>
        public bool IsNull()
        {
            return layer == null || !layer.isActiveAndEnabled || target == null;
        }

        public override string ToString()
        {
            return target != null ? target.name : string.Empty;
        }

        /// <summary>
        /// Returns the backup to the temporary texture pool.
        /// </summary>
        public void Dispose()
        {
            Debug.LogWarning("UNDO rt DISPOSE");
            RenderTexture.ReleaseTemporary(Backup);
            Instance.StopCoroutine(BlitCoroutine());
        }
    }

    /// <summary>
    /// One undo step: a snapshot of each painted channel. Undo restores all of them.
    /// </summary>
    private class PaintUndoCommand : IDisposable
    {
        private List<PaintUndoRenderTexturePair> listUndoRTPair;

        public PaintUndoCommand(List<PaintUndoRenderTexturePair> list, bool paintAlbedo, bool paintSpecular, bool paintGloss, bool paintDisplacement)
        {
            listUndoRTPair = list;
            PaintAlbedo = paintAlbedo;
            PaintSpecular = paintSpecular;
            PaintGloss = paintGloss;
            PaintDisplacement = paintDisplacement;
        }

        public void Dispose()
        {
            listUndoRTPair.ForEach(x => x.Dispose());
            listUndoRTPair.Clear();
        }

        /// <summary>
        /// Restores nothing if any pair is invalid, so a snapshot is never half applied.
        /// </summary>
        public void Undo()
        {
            if (IsNull())
                return;

            listUndoRTPair.ForEach(x => x.Undo());
        }

        /// <summary>
        /// An empty list counts as valid.
        /// </summary>
        public bool IsNull()
        {
            return listUndoRTPair.Any(x => x.IsNull());
        }

        public bool PaintAlbedo;
        public bool PaintSpecular;
        public bool PaintGloss;
        public bool PaintDisplacement;

        /// <summary>
        /// Each name is prefixed with ", ", so the result begins with a separator.
        /// </summary>
        public override string ToString()
        {
            string output = string.Empty;
            foreach (var item in listUndoRTPair)
            {
                output = output + ", " + item.ToString();
            }
            return output;
        }
    }

    /// <summary>
    /// This will create a stroke map to blend in precedent data set.
    /// It uses the mask created in the MeshPainter Class
    /// </summary>
    private void AddStrokeToMap(ref RenderTexture originalLayerTexture, ref RenderTexture layerTexture, ref RenderTexture strokeMask, Color strokeColor)
    {
        // Starting each call from the backup means the result is the pre-stroke map blended with
        // this mask alone, not with earlier calls' results. Opacity is divided by 100 before use.
        Graphics.Blit(originalLayerTexture, layerTexture);
        ColorAndEraseMat.color = strokeColor;
        ColorAndEraseMat.SetFloat(this.OpacityID, BrushManager.Instance.Settings.Opacity/100f);
        Graphics.Blit(strokeMask, layerTexture, ColorAndEraseMat);
    }

    public void AddStrokeToDisplacement(ref RenderTexture originalLayerTexture, ref RenderTexture layerTexture, ref RenderTexture strokeMask, ref RenderTexture normals)
    {
        // Opacity is scaled to 0–1, and centimeterConstant maps one centimetre onto the stored
        // height scale.
        float normalizedOpacity = BrushManager.Instance.Settings.Opacity / 100f;
        //Convert displacement to -> centimeters
        float centimeterConstant = 0.01f / LayerPrePacker.StandardHeight;
        //Convert to centimeters by multiplying by brush size

        float specificBrushConstant = centimeterConstant * BrushManager.Instance.Settings.Size;
        // Like the colour maps, each call starts from the pre-stroke displacement.
        Graphics.Blit(originalLayerTexture, layerTexture);

        // Erasing blends toward 0.5, the same value a new displacement map is cleared to.
        if (BrushManager.Instance.Settings.Erase)
        {
            HeightMat.SetFloat(Singleton<PaintingManager>.Instance.OpacityID, normalizedOpacity);
            HeightMat.SetFloat(displacementValueID, 0.5f);
            Graphics.Blit(strokeMask, layerTexture, HeightMat);
        }
        else
        {
            // Flat mode blends toward an absolute height of 0.5 + Displacement ×
            // centimeterConstant.
            if (BrushManager.Instance.Settings.DisplaceFlat)
            {
                HeightMat.SetFloat(Singleton<PaintingManager>.Instance.OpacityID, normalizedOpacity);
                HeightMat.SetFloat(displacementValueID, 0.5f + BrushManager.Instance.Settings.Displacement * centimeterConstant);
                Graphics.Blit(strokeMask, layerTexture, HeightMat);
            }
            else
            {
                // Additive mode adds or subtracts strength/100 × opacity × centimeterConstant ×
                // Size. For example, strength 50, opacity 100 and size 10 give 5 ×
                // centimeterConstant.
                float displacementValue = BrushManager.Instance.Settings.DisplacementStrength / 100f * normalizedOpacity * specificBrushConstant;
                HeightAdditiveMat.SetFloat(displacementValueID, BrushManager.Instance.Settings.DisplaceUp ? displacementValue : -displacementValue);
                Graphics.Blit(strokeMask, layerTexture, HeightAdditiveMat);
            }
        }

        // Normals are rebuilt from the updated heights on every call.
        TextureHelper.NormalsFromDisplacement(layerTexture, ref normals);
    }

    /// <summary>
    /// Allocates a temporary backup at the work resolution. With no source map and no erasing, it
    /// creates the source and clears both textures to clearColor. Otherwise it copies the source
    /// into the backup.
    /// </summary>
    private void SetupMap(ref RenderTexture layerTextureCopy, 
            ref RenderTexture layerTextureSource, 
            RenderTextureFormat format, 
            RenderTextureReadWrite rw,
            Color clearColor,
            bool repeat = false)
    {
        // store backup copy of layerTexture
        layerTextureCopy =  RenderTexture.GetTemporary(resolution, resolution, 0, format, rw);
        if (layerTextureSource == null && !BrushManager.Instance.Settings.Erase)
        {
            // use plain texture
            TextureHelper.ClearRenderTexture(layerTextureCopy, clearColor);

            layerTextureSource = new RenderTexture(resolution, resolution, 0, format, rw)
            {
                wrapMode = repeat ? TextureWrapMode.Repeat : TextureWrapMode.Clamp
            };

            TextureHelper.ClearRenderTexture(layerTextureSource, clearColor);
        }
        else
        {
            Graphics.Blit(layerTextureSource, layerTextureCopy);
        }
    }

    /// <summary>
    /// The colour map is always named "Diffuse" and the second map "Specular", whichever workflow
    /// is active. Displacement uses a single float channel, cleared to mid grey with repeat
    /// wrapping.
    /// </summary>
    public void InitializePaintMaps()
    {
        if (PaintColor)
        {
            SetupMap(ref OrigDiffuse, 
                ref SourceColor, 
                RenderTextureFormat.ARGBHalf,
                RenderTextureReadWrite.Linear,
                Color.clear);
            SourceColor.name = "Diffuse";
        }
        
        if (PaintSpecMetal)
        {
            SetupMap(ref OrigSpecular,
                ref SourceSpecMetal,
                RenderTextureFormat.ARGBHalf,
                RenderTextureReadWrite.Linear,
                Color.clear);
            SourceSpecMetal.name = "Specular";
        }

        if (PaintGloss)
        {
            SetupMap(ref OrigGloss, 
                ref output.SourceGloss, 
                RenderTextureFormat.ARGBHalf,
                RenderTextureReadWrite.Linear, 
                Color.clear);
            output.SourceGloss.name = "Gloss";
        }


        if (PaintDisplacement)
        {
            SetupMap(ref OrigDisplacement, ref output.SourceDisplacement, RenderTextureFormat.RFloat, RenderTextureReadWrite.Linear, new Color(.5f, .5f, .5f, 0f), true);
            output.SourceDisplacement.name = "Displacement";
        }
    }

    /// <summary>
    /// There are now three states, when painting is turned on
    /// 1 - Paint started (Add data to stroke atlas)
    /// 2 - Paint Intermediary (Add data to stroke atlas)
    /// 3 - Paint Ended (Add data to stroke atlas and blend with precedent data set and send it to texture arrays to update channels)
    /// </summary>
    internal void AddStrokeToMaps(RenderTexture strokeRT, bool strokeEnded)
    {
        // On mesh bases, the UV mask is resized to the layer resolution if needed. The stroke is
        // bled past UV seams by 1 during the stroke and by the full dilation amount once it ends.
        if (BaseLayer.CurrentBaseType != BaseLayer.BaseType.Plane)
        {
            if (output.PaintSettings.Resolution != BaseLayer.Instance.uvMask.width)
                BaseLayer.Instance.UpdateUVMask(output.PaintSettings.Resolution);

            TextureHelper.BleedExtrapolatedWithMask(strokeRT, strokeEnded ? LayerPrePacker.Instance.DilationBleeding : 1, BaseLayer.Instance.uvMask, Color.black);
        }

        // Each channel is blended only when painting is enabled for it and its texture exists.
        // Colour values are converted to linear; the gloss colour is passed unchanged.
        if (PaintColor && SourceColor != null)
        {
            AddStrokeToMap(ref OrigDiffuse, ref SourceColor, ref strokeRT, BrushManager.Instance.Settings.Colors.Albedo.linear);
        }

        if (PaintSpecMetal && SourceSpecMetal != null)
        {
            AddStrokeToMap(ref OrigSpecular, ref SourceSpecMetal, ref strokeRT, (Mixer.UsingMetalnessWorkflow ? BrushManager.Instance.Settings.Colors.Metalness : BrushManager.Instance.Settings.Colors.Specular).linear);
        }

        if (PaintGloss && output.SourceGloss != null)
        {
            AddStrokeToMap(ref OrigGloss, ref output.SourceGloss, ref strokeRT, BrushManager.Instance.Settings.Colors.Gloss);
        }

        if (PaintDisplacement && output.SourceDisplacement != null)
        {
            AddStrokeToDisplacement(ref OrigDisplacement, ref output.SourceDisplacement, ref strokeRT, ref output.SourceNormals);
        }
        
        // A layer clipped to another triggers a texture update of its target.
        if (output.ClipTargetLayer)
        {
            LayerPrePacker.Instance.AdjustLayerTextures(output.ClipTargetLayer, false);
        }
    }

    /// <summary>
    /// Safe to call when a channel had no backup, since only non-null textures are released.
    /// </summary>
    internal void ReleaseOrigRTs()
    {
        // Each is set to null once released, so a later stroke without that channel does not release it again.
        if (OrigDiffuse != null)
        {
            RenderTexture.ReleaseTemporary(OrigDiffuse);
            OrigDiffuse = null;
        }
        if (OrigDisplacement != null)
        {
            RenderTexture.ReleaseTemporary(OrigDisplacement);
            OrigDisplacement = null;
        }

        if (OrigGloss != null)
        {
            RenderTexture.ReleaseTemporary(OrigGloss);
            OrigGloss = null;
        }
        if (OrigSpecular != null)
        {
            RenderTexture.ReleaseTemporary(OrigSpecular);
            OrigSpecular = null;
        }
    }
}
