/*
 * Paints strokes onto a square, wrapping texture plane by placing pooled blob objects along the
 * cursor path and rendering them with an orthographic camera into the target layer's
 * albedo/diffuse, specular/metalness, gloss and displacement render textures. PlanePainterUpdate
 * is called from outside once per frame. A press starts a paint or erase stroke object, holding
 * adds blobs at a fixed spacing, and each finished stroke is handed to the history manager.
 * Depending on the fast-preview and opacity settings, blobs are rendered as they arrive or once
 * the stroke ends; afterwards they are hidden and the pool counters reset. For partial opacity, a
 * snapshot of each map taken at the first render of the stroke is drawn behind the blobs and
 * blended in, so re-rendering the whole stroke every frame does not compound. RenderHistoryStroke
 * replays a recorded stroke onto a given layer, with historyControl set so frame input and
 * live-only side effects are skipped.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Collections;
using UnityEngine.Rendering;
using UnityEngine.EventSystems;

public class PlanePainter : MonoBehaviour
{
    /// <summary>
    /// Shader property IDs filled once in Awake, so the material setters below do not hash property
    /// names on every call.
    /// </summary>
    private int flowID;
    private int opacityID;
    private int sourceModeID;
    private int valueID;
    private int backgroundID;
    private int albedoPreviewID;
    private int specularPreviewID;
    private int glossPreviewID;
    private int glossPreviewOpacityID;
    private int albedoPreviewOpacityID;
    private int specularPreviewOpacityID;
    private int displacementPreviewOpacityID;
    
    /// <summary>
    /// Set in Awake to the last instance that woke, with no check for an existing one.
    /// </summary>
    public static PlanePainter Instance;
    
    [Header("Settings")]
    public LayerMask FastPreviewLayerMask;
    public LayerMask OriginalLayerMask;

    [Header("Scene")]
    public Camera PaintCam;
    /// <summary>
    /// Only the Y rotation of this transform is read, to convert between global and plane-aligned
    /// axes.
    /// </summary>
    public Transform RotatedWorld;
    /// <summary>
    /// Shown behind the blobs with the pre-stroke texture when rendering at partial opacity, and
    /// hidden for direct rendering.
    /// </summary>
    public GameObject BackgroundPlane;
    public Material BackgroundPlaneMat;
    /// <summary>
    /// Used to blit the accumulated flow mask onto the displacement map, with _Value carrying the
    /// signed height limit and _Background the pre-stroke displacement.
    /// </summary>
    public Material DisplaceAddOpacityMaterial;
    /// <summary>
    /// Blends a camera render with a pre-stroke texture, using _Value as opacity and _Background as
    /// the pre-stroke copy.
    /// </summary>
    public Material LerpOpacityMaterial;

    [Header("Blobs")]
    public GameObject BlobObject;
    public Material BlobObjectMaterial;

    [Header("Blob Pool")]
    public Transform BlobsParent;
    
    [Header("Blob Shaders")]
    public Shader PaintColor;
    public Shader PaintDisplaceAdd;
    public Shader PaintDisplaceFlat;
    public Shader PaintPreview;

    [Header("Cursor")]
    public GameObject PaintCursorObject;
    public Material PaintCursorMaterial;
    public Shader PaintCursorShader;
    
    /// <summary>
    /// Values written to _SrcMode to switch the PaintColor shader between painting and erasing.
    /// </summary>
    private const int paintSourceMode = 1, 
        eraseSourceMode = 0;
        
    //In these maps the color and displacement of the surface state 
    //pre-painting the first blob of the stroke is stored
    private RenderTexture preInitedAlbedoDiffuse;
    private RenderTexture preInitedSpecularMetalness;
    private RenderTexture preInitedGloss;
    private RenderTexture preInitedDisplacement;

    //Same as above but for the surface state pre-painting the stroke.
    private RenderTexture preStrokeAlbedoDiffuse;
    private RenderTexture preStrokeSpecularMetalness;
    private RenderTexture preStrokeGloss;
    private RenderTexture preStrokeDisplacement;

    /// <summary>
    /// Accumulates the flow of rendered blobs for add-displacement; with direct painting it
    /// persists across renders of the stroke until ClearPrestrokeMaps, otherwise it is released
    /// right after each use.
    /// </summary>
    private RenderTexture ongoingStrokeFlowMask;
    
    /// <summary>
    /// Stroke being recorded: blobs within the border are appended by PlaceBlob, and it is read by
    /// RenderStroke and passed to history on stroke end.
    /// </summary>
    private StrokeBase currentStroke;

    /// <summary>
    /// While false, the next CreateNewBlobs places a blob at the cursor at once. A shift-press
    /// keeps it true, so the new stroke steps from lastSuggestedPosition and draws a line from the
    /// previous stroke's last point.
    /// </summary>
    private bool firstBlobCreated;
    
    /// <summary>
    /// activeBlobs counts blobs taken since the last HideBlobs and doubles as the next pool index.
    /// renderedBlobs is activeBlobs at the last live render, so activeBlobs &gt; renderedBlobs
    /// means new blobs await rendering.
    /// </summary>
    private int activeBlobs, renderedBlobs;

    /// <summary>
    /// True from StartedStroke until EndedStroke; PlanePainterUpdate only adds blobs while it is
    /// set.
    /// </summary>
    public bool MakingStroke;

    private ScanLayer paintLayer;

    private Vector3 lastSuggestedPosition = Vector3.zero;
    
    /// <summary>
    /// Falls back lazily to PaintingManager's output layer while no layer has been assigned.
    /// </summary>
    public ScanLayer CurrentTargetLayer
    {
        get 
        { 
            if(paintLayer == null && Singleton<PaintingManager>.Instance.output != null)
            {
                paintLayer = Singleton<PaintingManager>.Instance.output;
            }
            return paintLayer;
        }
        set {paintLayer = value;}
    }

    /// <summary>
    /// Offsets of one plane width in each of the eight directions, rotated into global space;
    /// recomputed at every stroke start and added to a blob's position to place its wrap-around
    /// copies.
    /// </summary>
    private Vector3 leftVector, rightVector, forwardVector, backVector;
    private Vector3 bottomLeftVector, topLeftVector, bottomRightVector, topRightVector;

    /// <summary>
    /// Number of blobs pre-instantiated in Awake; the pool grows past this when a render needs
    /// more.
    /// </summary>
    public int PoolStartSize = 60;
    /// <summary>
    /// Slots 0 to activeBlobs-1 are the blobs in use by the current render batch.
    /// </summary>
    private GameObject[] blobPool;
    /// <summary>
    /// Blobs instantiated once the pool ran out; merged into blobPool at the next HideBlobs.
    /// </summary>
    private List<GameObject> unpooledBlobs = new List<GameObject>();


    /// <summary>
    /// Caches the shader IDs and builds the initial pool, so the pool exists before any stroke
    /// reads blobPool.Length.
    /// </summary>
    private void Awake()
    {
        Instance = this;

        backgroundID = Shader.PropertyToID("_Background");

        sourceModeID = Shader.PropertyToID("_SrcMode");
        valueID = Shader.PropertyToID("_Value");
        flowID = Shader.PropertyToID("_Flow");
        opacityID = Shader.PropertyToID("_Opacity");
        
        glossPreviewID = Shader.PropertyToID("_Gloss");
        albedoPreviewID = Shader.PropertyToID("_Albedo");
        specularPreviewID = Shader.PropertyToID("_Specular");
        
        glossPreviewOpacityID = Shader.PropertyToID("_GlossOpacity");
        albedoPreviewOpacityID = Shader.PropertyToID("_AlbedoOpacity");
        specularPreviewOpacityID = Shader.PropertyToID("_SpecularOpacity");
        displacementPreviewOpacityID = Shader.PropertyToID("_DisplacementOpacity");
        
        PopulateBlobPool(PoolStartSize);
    }


    /// <summary>
    /// Clearing first nulls the pre-inited fields; CreatePreInits calls SetupMap, which only
    /// allocates into null fields, so without the clear the old maps would be kept.
    /// </summary>
    public void RecreatePreInitiedTargetMaps()
    {
        ClearPreInitedTargetMaps();
        CreatePreInitedTargetMaps();
    }

    /// <summary>
    /// Example: 4 meters gives an orthographic size of 2, so PaintCam sees 4 meters across,
    /// matching the background plane's scale of 4.
    /// </summary>
    public void SetPlaneSize(float meters)
    {
        PaintCam.orthographicSize = meters / 2f;
        BackgroundPlane.transform.localScale = Vector3.one * meters;
    }

    /// <summary>
    /// Set only while RenderHistoryStroke runs. It blocks all of PlanePainterUpdate and makes
    /// RenderStroke skip normal regeneration, prepacker adjustment and the renderedBlobs update.
    /// </summary>
    bool historyControl;

    public void PlanePainterUpdate()
    {
        if(!historyControl)
        {
            // Input counts only when the pointer is off the UI and no UI element holds selection;
            // otherwise the cursor is hidden and no stroke starts or grows, though pending
            // rendering and stroke end below still run.
            bool uiNotInUse = !EventSystem.current.IsPointerOverGameObject() && EventSystem.current.currentSelectedGameObject == null;

            bool mouseDown = Input.GetMouseButton(0);
            bool mouseDownFirst = Input.GetMouseButtonDown(0);
            bool mouseUp = Input.GetMouseButtonUp(0);

            // Holding Alt stops strokes from starting or growing, without affecting rendering or
            // ending.
            bool altHeld = Input.GetKey(KeyCode.RightAlt) || Input.GetKey(KeyCode.LeftAlt);
            bool shiftHeld = Input.GetKey(KeyCode.RightShift) || Input.GetKey(KeyCode.LeftShift);

            if(uiNotInUse)
            {
                PaintCursor.Instance.UpdateForPlanePainting();

                if(!altHeld)
                {
                    // A stroke starts only on the press frame and only if the cursor raycast hit
                    // the plane.
                    if(mouseDownFirst && PaintCursor.CurrentRaycastWasValid) 
                    {
                        if(!shiftHeld)
                        {
                            firstBlobCreated = false;
                        }
                            
                        StartedStroke();
                    }

                    if(mouseDown && MakingStroke)
                    {
                        CreateNewBlobs();
                    }
                }
            }
            else
            {
                PaintCursor.Instance.HidePaintCursor();
            }
            
            
            // There are three render strategies. Fast preview writes nothing to textures until the
            // stroke ends. Full opacity renders only the new blobs each frame and then hides them.
            // Partial opacity re-renders every blob of the stroke each frame over the pre-stroke
            // snapshot.
            if(PerformanceSettings.Instance.FastPaintPreview)
            {
                // EndedStroke runs at the bottom of this method, so MakingStroke is first false on
                // the frame after release; the whole stroke is rendered then, in one pass.
                if(!MakingStroke && activeBlobs > 0)
                {   
                    
                    RenderStroke(currentStroke, BrushManager.Instance.CurrentBrushTexture);
                    UpdateBlitLoop(true);
                    HideBlobs();
                }
            }
            else if(BrushManager.Instance.Settings.Opacity > 99f)
            {
                // Hiding after each render resets activeBlobs, so the next render draws only newly
                // placed blobs on top of the already painted texture.
                if(activeBlobs > renderedBlobs)
                {
                    RenderStroke(currentStroke, BrushManager.Instance.CurrentBrushTexture);
                    UpdateBlitLoop(mouseUp, mouseDownFirst);
                    HideBlobs();
                }
                else
                {
                    // No new blobs this frame, but the button was released during a stroke, so the
                    // mixer still gets the end notification.
                    if(mouseUp && MakingStroke)
                    {
                        UpdateBlitLoop(true);
                    }                    
                }
                
            }
            else
            {
                // Blobs stay active here, so each render redraws the whole stroke and blends it
                // against the pre-stroke snapshot, preventing overlaps from earlier frames from
                // stacking opacity.
                if(activeBlobs > renderedBlobs)
                {
                    RenderStroke(currentStroke, BrushManager.Instance.CurrentBrushTexture);
                    UpdateBlitLoop(mouseUp, mouseDownFirst);
                }
                else
                {
                    if(mouseUp)
                    {
                        UpdateBlitLoop(true);
                    }
                }

                // In this mode blobs are kept until the stroke has ended, then returned to the
                // pool.
                if(!MakingStroke && activeBlobs > 0)
                {
                    HideBlobs();
                }

            }



            // Ending last lets this frame's rendering above still use the pre-stroke maps and the
            // live stroke.
            if(mouseUp && MakingStroke)
            {
                EndedStroke();
            }
        }            
    }

    /// <summary>
    /// Maps render events to Mixer calls; the end takes precedence, so a press and release on the
    /// same frame reports PaintStrokeEnded.
    /// </summary>
    private void UpdateBlitLoop(bool strokeEnded, bool strokeStarted = false)
    {
        if(strokeEnded)
        {
            Mixer.Instance.PaintStrokeEnded();
        }
        else if(strokeStarted)
        {
            Mixer.Instance.StartTweaking();
        }
        else
        {
            Mixer.Instance.Tweaking();
        }
    }

    /// <summary>
    /// Fast preview swaps the blob material to the preview shader and changes the main camera's
    /// culling mask before any blob is placed.
    /// </summary>
    private void StartedStroke()
    {
        if(PerformanceSettings.Instance.FastPaintPreview)
        {
            BlobObjectMaterial.mainTexture = BrushManager.Instance.CurrentBrushTexture;
            Camera.main.cullingMask = FastPreviewLayerMask;
            SetupFastPreviewMaterial();
        }

        MakingStroke = true;
        
        UpdateRotatedVectors();

        // RenderStroke later reads opacity, flow, channel flags and colours from this stroke
        // object, not from BrushManager.
        if(BrushManager.Instance.Settings.Erase)
        {
            currentStroke = new StrokeErase();            
        }
        else
        {
            currentStroke = new StrokePaint();
        }
    }

    /// <summary>
    /// Settings are percentages converted to 0..1, and each channel's opacity is zeroed when that
    /// channel is not painted; for example, opacity 50 with gloss off gives albedo 0.5 and gloss 0.
    /// </summary>
    private void SetupFastPreviewMaterial()
    {
        BlobObjectMaterial.shader = PaintPreview;
        
        BlobObjectMaterial.SetColor(albedoPreviewID, BrushManager.Instance.Settings.Colors.Albedo);
        BlobObjectMaterial.SetColor(specularPreviewID, BrushManager.Instance.Settings.Colors.Specular);
        BlobObjectMaterial.SetFloat(glossPreviewID, BrushManager.Instance.Settings.Colors.GlossBrightness);
        BlobObjectMaterial.SetFloat(flowID, BrushManager.Instance.Settings.Flow / 100f);
        
        float opacityVal = BrushManager.Instance.Settings.Opacity / 100f;

        BlobObjectMaterial.SetFloat(albedoPreviewOpacityID, opacityVal * (Singleton<PaintingManager>.Instance.PaintAlbedo ? 1 : 0));
        BlobObjectMaterial.SetFloat(specularPreviewOpacityID, opacityVal * (Singleton<PaintingManager>.Instance.PaintSpecular ? 1 : 0));
        BlobObjectMaterial.SetFloat(glossPreviewOpacityID, opacityVal * (Singleton<PaintingManager>.Instance.PaintGloss ? 1 : 0));
    }
    
    /// <summary>
    /// Releasing the pre-stroke copies here makes the next stroke take a fresh snapshot; the stroke
    /// is then recorded with AddUndo.
    /// </summary>
    private void EndedStroke()
    {
        ClearPrestrokeMaps();
        BackgroundPlane.SetActive(false);

        BackgroundPlaneMat.mainTexture = null;
        CurrentTargetLayer.SetIcon();
        AddUndo();
        MakingStroke = false;
    }

    /// <summary>
    /// Each field is checked and nulled, so repeated calls do nothing, and the lazy PreStroke
    /// getters will copy anew on next use.
    /// </summary>
    public void ClearPrestrokeMaps()
    {
        if(preStrokeAlbedoDiffuse != null)
        {
            RenderTexture.ReleaseTemporary(preStrokeAlbedoDiffuse);
            preStrokeAlbedoDiffuse = null;
        }

        if(preStrokeSpecularMetalness != null)
        {
            RenderTexture.ReleaseTemporary(preStrokeSpecularMetalness);
            preStrokeSpecularMetalness = null;
        }

        if(preStrokeGloss != null)
        {
            RenderTexture.ReleaseTemporary(preStrokeGloss);
            preStrokeGloss = null;
        }

        if(preStrokeDisplacement != null)
        {
            RenderTexture.ReleaseTemporary(preStrokeDisplacement);
            preStrokeDisplacement = null;
        }

        if(ongoingStrokeFlowMask != null)
        {
            RenderTexture.ReleaseTemporary(ongoingStrokeFlowMask);
            ongoingStrokeFlowMask = null;
        }
    }

    /// <summary>
    /// Size and spacing are percentages; for example, size 50 gives 0.5 units and spacing 25 gives
    /// 0.125. Starting from the last placed point 0 and a cursor at 0.3, blobs go at 0.125 and
    /// 0.25, and the 0.05 remainder carries to the next frame.
    /// </summary>
    private void CreateNewBlobs()
    {
        float brushSize = BrushManager.Instance.Settings.Size / 100f;
        float brushSpacing = BrushManager.Instance.Settings.Shape.Spacing / 100f * brushSize;

        
        if(PaintCursor.CurrentRaycastWasValid)
        {
            float dist = Vector3.Distance(PaintCursor.CurrentPosition, lastSuggestedPosition);
            if(dist == brushSpacing || !firstBlobCreated)
            {
                firstBlobCreated = true;
                EvaluatePositionAndAddBlob(PaintCursor.CurrentPosition);
            }

            // Re-measured because EvaluatePositionAndAddBlob moved lastSuggestedPosition.
            dist = Vector3.Distance(PaintCursor.CurrentPosition, lastSuggestedPosition);

            while(dist > brushSpacing)
            {
                Vector3 placePos = Vector3.MoveTowards(lastSuggestedPosition, PaintCursor.CurrentPosition, brushSpacing);
                EvaluatePositionAndAddBlob(placePos);
                dist = Vector3.Distance(PaintCursor.CurrentPosition, lastSuggestedPosition);
            }
        }
    }

    /// <summary>
    /// Rotates by the negative yaw of RotatedWorld only; translation and other axes are ignored.
    /// </summary>
    public Vector3 GlobalToLocalPoint(Vector3 point)
    {
        return Quaternion.Euler(new Vector3(0, -RotatedWorld.eulerAngles.y, 0)) * point;
    }

    /// <summary>
    /// Inverse of GlobalToLocalPoint, rotating by the positive yaw.
    /// </summary>
    private Vector3 LocalToGlobalPoint(Vector3 point)
    {
        return Quaternion.Euler(new Vector3(0, RotatedWorld.eulerAngles.y, 0)) * point;
    }

    /// <summary>
    /// Example: width 10 and a yaw of 90 degrees turn Vector3.left * 10 into (0, 0, 10).
    /// </summary>
    private void UpdateRotatedVectors()
    {
        float planeWidth = Singleton<GroundPlanes>.Instance.Width;

        leftVector              = LocalToGlobalPoint(Vector3.left         * planeWidth);
        rightVector             = LocalToGlobalPoint(Vector3.right        * planeWidth);
        forwardVector           = LocalToGlobalPoint(Vector3.forward      * planeWidth);
        backVector              = LocalToGlobalPoint(Vector3.back         * planeWidth);

        topRightVector          = LocalToGlobalPoint(new Vector3(1, 0, 1) * planeWidth);
        bottomRightVector       = LocalToGlobalPoint(new Vector3(1, 0,-1) * planeWidth);
        topLeftVector           = LocalToGlobalPoint(new Vector3(-1, 0,1) * planeWidth);
        bottomLeftVector        = LocalToGlobalPoint(new Vector3(-1, 0,-1) * planeWidth);
    }

    /// <summary>
    /// allowedDistance is half the plane width minus the brush radius. A blob crossing an edge gets
    /// a copy one plane width over, on the opposite side, and one near a corner gets three.
    /// Example: width 10 and size 100 give radius 0.5 and allowed 4.5, so local x 4.8 with z 1 adds
    /// only a copy shifted by leftVector, ending at about local x -5.2.
    /// </summary>
    private void EvaluatePositionAndAddBlob(Vector3 suggestedPos)
    {
        lastSuggestedPosition = suggestedPos;

        float brushRadius = BrushManager.Instance.Settings.Size / 100f / 2f;
        float allowedDistance = Singleton<GroundPlanes>.Instance.Width / 2f - brushRadius;

        Vector3 localBlobPos = GlobalToLocalPoint(suggestedPos);
        
        // The blob at the suggested point is always placed; copies are added only for crossed
        // edges.
        PlaceBlob(suggestedPos);
        bool xUnSafe = Mathf.Abs(localBlobPos.x) > allowedDistance;
        bool zUnSafe = Mathf.Abs(localBlobPos.z) > allowedDistance;

        // Both axes cross, so the blob spills over a corner and needs the horizontal, vertical and
        // diagonal copies.
        if(xUnSafe && zUnSafe)
        {
            if(localBlobPos.x > 0)
            {
                if(localBlobPos.z > 0)
                {
                    PlaceBlob(suggestedPos + leftVector);
                    PlaceBlob(suggestedPos + backVector);
                    PlaceBlob(suggestedPos + bottomLeftVector);
                }
                else
                {
                    PlaceBlob(suggestedPos + leftVector);
                    PlaceBlob(suggestedPos + forwardVector);
                    PlaceBlob(suggestedPos + topLeftVector);
                }                
            }
            else
            {
                if(localBlobPos.z > 0)
                {
                    PlaceBlob(suggestedPos + rightVector);
                    PlaceBlob(suggestedPos + backVector);
                    PlaceBlob(suggestedPos + bottomRightVector);
                }
                else
                {
                    PlaceBlob(suggestedPos + rightVector);
                    PlaceBlob(suggestedPos + forwardVector);
                    PlaceBlob(suggestedPos + topRightVector);
                }                
            }
        }
        else
        {
            // At most one axis crosses here; if neither does, no copy is made.
            if(xUnSafe)
            {
                if(localBlobPos.x > 0)
                {
                    PlaceBlob(suggestedPos + leftVector);
                }
                else
                {
                    PlaceBlob(suggestedPos + rightVector);
                }
            }

            if(zUnSafe)
            {
                if(localBlobPos.z > 0)
                {
                    PlaceBlob(suggestedPos + backVector);
                }
                else
                {
                    PlaceBlob(suggestedPos + forwardVector);
                }
            }
        }
        
    }

    /// <summary>
    /// The border test uses the position relative to BlobsParent, widened by the blob's X scale.
    /// Blobs beyond it are still rendered this stroke but are not stored, so a history replay skips
    /// them.
    /// </summary>
    private void PlaceBlob(Vector3 pos)
    {
        GameObject blobInstance = GetBlobFromPool();
        Transform blobT = blobInstance.transform;
        blobT.position     = pos;
        blobT.rotation     = PaintCursor.CurrentRotation;
        blobT.localScale   = PaintCursor.CurrentScale;
        
        blobInstance.SetActive(true);

        // Must follow GetBlobFromPool, which uses activeBlobs as the index of the slot it hands
        // out.
        activeBlobs++;

        float acceptedDistance =  Singleton<GroundPlanes>.Instance.Width / 2f + blobT.localScale.x;
        bool blobWithinBorder = Mathf.Max(Mathf.Abs(blobT.localPosition.x), Mathf.Abs(blobT.localPosition.z)) <= acceptedDistance;

        if(blobWithinBorder)
        {
            PaintBlob blobData = new PaintBlob()
            {
                LocalPosition   = blobT.localPosition,
                LocalRotation   = blobT.localRotation,
                LocalSize       = blobT.localScale       
            };

            currentStroke.Blobs.Add(blobData);
        }

    }

    /// <summary>
    /// Restores the stored local transform so a replayed blob lands where it was painted relative
    /// to BlobsParent; it does no wrap or border check and records nothing.
    /// </summary>
    private void PlaceHistoryBlob(PaintBlob blob)
    {
        GameObject blobInstance = GetBlobFromPool();
        Transform blobT = blobInstance.transform;
        
        blobT.localPosition = blob.LocalPosition;
        blobT.localRotation = blob.LocalRotation;
        blobT.localScale    = blob.LocalSize;
        
        blobInstance.SetActive(true);

        activeBlobs++;
    }

    /// <summary>
    /// Swaps in the target layer, renders all recorded blobs in one pass, returns them to the pool
    /// and releases the pre-stroke copies before restoring the previous layer.
    /// </summary>
    public void RenderHistoryStroke(StrokeBase historyStroke, ScanLayer target, RenderTexture brushAlpha)
    {
        historyControl = true;

        ScanLayer prevTarget = CurrentTargetLayer;
        CurrentTargetLayer = target;

        foreach(PaintBlob blobData in historyStroke.Blobs)
        {
            PlaceHistoryBlob(blobData);
        }

        RenderStroke(historyStroke, brushAlpha);
        HideBlobs();
        ClearPrestrokeMaps();
        
        CurrentTargetLayer = prevTarget;
        historyControl = false;
    }

    /// <summary>
    /// paintDirectly is true above 0.999, so 1.0 draws straight onto the maps while 0.5 routes
    /// through a pre-stroke snapshot and a blend.
    /// </summary>
    private void RenderStroke(StrokeBase strokeData, RenderTexture brushAlpha)
    {
        //Set our material info
        BlobObjectMaterial.mainTexture = brushAlpha;
        float opacityVal = strokeData.Opacity;
        bool paintDirectly = opacityVal > 0.999f;
        bool erasing = strokeData is StrokeErase;
                    
        BlobObjectMaterial.SetFloat(flowID, strokeData.Flow);

        //Render displacement
        if(strokeData.AffectDisplacement)
        {
            // Erasing displacement requires an existing map, because TargetDisplacement would
            // otherwise create one; painting creates it on demand.
            if(!erasing || CurrentTargetLayer.SourceDisplacement)
            {
                RenderBlobsToDisplacement(TargetDisplacement, paintDirectly, strokeData);
                if(!historyControl)
                {
                    // Normals are refreshed only for live strokes, not for history replays.
                    TextureHelper.UpdatePaintedNormals(CurrentTargetLayer);
                }
            }
        }

        //Render Col, Spec, Gloss
        BlobObjectMaterial.shader = PaintColor;

        // Erase renders each channel only when the layer already has that map, so erasing never
        // allocates new maps. The diffuse and albedo flags share one target getter, as do specular
        // and metalness.
        if(erasing)
        {
            BlobObjectMaterial.SetInt(sourceModeID, eraseSourceMode);
            
            if(strokeData.AffectDiffuse && CurrentTargetLayer.SourceDiffuse)
            {   
                RenderBlobsToTexture(TargetAlbedoDiffuse, paintDirectly ? null : PreStrokeAlbedoDiffuse(), opacityVal);                        
            }
            if(strokeData.AffectAlbedo && CurrentTargetLayer.SourceAlbedo)
            {
                RenderBlobsToTexture(TargetAlbedoDiffuse, paintDirectly ? null : PreStrokeAlbedoDiffuse(), opacityVal);
            }
            if(strokeData.AffectMetalness && CurrentTargetLayer.SourceMetalness)
            {
                RenderBlobsToTexture(TargetSpecularMetalness, paintDirectly ? null : PreStrokeSpecularMetalness(), opacityVal);
            }
            if(strokeData.AffectSpecular && CurrentTargetLayer.SourceSpecular)
            {
                RenderBlobsToTexture(TargetSpecularMetalness, paintDirectly ? null : PreStrokeSpecularMetalness(), opacityVal);
            }
            if(strokeData.AffectGloss && CurrentTargetLayer.SourceGloss)
            {
                RenderBlobsToTexture(TargetGloss, paintDirectly ? null : PreStrokeGloss(), opacityVal);
            }

        }
        else
        {
            // Paint does not check the layer maps; the Target getters create any missing map
            // before rendering.
            BlobObjectMaterial.SetInt(sourceModeID, paintSourceMode);

            StrokePaint paintStroke = strokeData as StrokePaint;

            if(strokeData.AffectAlbedo || strokeData.AffectDiffuse)
            {
                RenderBlobsToTexture(TargetAlbedoDiffuse, paintDirectly ? null : PreStrokeAlbedoDiffuse(), 
                                     paintStroke.AlbedoDiffuseColor, opacityVal);
            }
            if(strokeData.AffectSpecular || strokeData.AffectMetalness)
            {
                RenderBlobsToTexture(TargetSpecularMetalness, paintDirectly ? null : PreStrokeSpecularMetalness(), 
                                     paintStroke.SpecularMetalnessColor, opacityVal);
            }
            if(strokeData.AffectGloss)
            {
                // Gloss colour is passed through .gamma before being set on the material.
                RenderBlobsToTexture(TargetGloss, paintDirectly ? null : PreStrokeGloss(), 
                                     paintStroke.GlossColor.gamma, opacityVal);
            }
        }

        if(!historyControl)
        {
            //Adjust prepacked textures
            if(CurrentTargetLayer.ClipTargetLayer)
            {
                LayerPrePacker.Instance.AdjustLayerTextures(CurrentTargetLayer.ClipTargetLayer, false);
            }

            // Marks all current blobs as rendered, so PlanePainterUpdate skips rendering until
            // more are placed.
            renderedBlobs = activeBlobs;
        }
    }

    

    /// <summary>
    /// If overflow blobs exist, ExpandBlobPool deactivates both the pool and the overflow and
    /// merges them. Either way the counters reset, so the next GetBlobFromPool starts at index 0.
    /// </summary>
    private void HideBlobs()
    {
        if(unpooledBlobs.Count > 0)
        {
            ExpandBlobPool(unpooledBlobs);
        }
        else
        {
            for(int i = 0; i < blobPool.Length; i++)
            {
                blobPool[i].SetActive(false);
            }
        }
        
        activeBlobs = 0;
        renderedBlobs = 0;
    }
    
    /// <summary>
    /// Sets the blob tint, then renders as in the opacity-only overload.
    /// </summary>
    private void RenderBlobsToTexture(RenderTexture targetTexture, RenderTexture preStrokeTexture, Color blobColor, float opacity)
    {
        BlobObjectMaterial.color = blobColor;
        RenderBlobsToTexture(targetTexture, preStrokeTexture, opacity);
    }
    
    /// <summary>
    /// With a snapshot, PaintCam renders the snapshot plane plus blobs into a temporary half-float
    /// texture, which LerpOpacityMaterial blends with the snapshot into the target. Because the
    /// blend source is always the pre-stroke state, redrawing the whole stroke each frame gives the
    /// same result for the same blobs.
    /// </summary>
    private void RenderBlobsToTexture(RenderTexture targetTexture, RenderTexture preStrokeTexture, float opacity)
    {
        //Don't render to texture directly if we want transparent and have prestroke
        if(preStrokeTexture)
        {
            BackgroundPlane.SetActive(true);
            BackgroundPlaneMat.mainTexture = preStrokeTexture;

            int textureResolution = CurrentTargetLayer.PaintSettings.Resolution;
            RenderTexture tempRT = RenderTexture.GetTemporary(textureResolution, 
                                                            textureResolution, 
                                                            0, 
                                                            RenderTextureFormat.ARGBHalf, 
                                                            RenderTextureReadWrite.Linear);

            PaintCam.targetTexture = tempRT;
            PaintCam.Render();

            LerpOpacityMaterial.SetFloat(valueID, opacity); 
            LerpOpacityMaterial.SetTexture(backgroundID, preStrokeTexture);
            Graphics.Blit(tempRT, targetTexture, LerpOpacityMaterial);
            RenderTexture.ReleaseTemporary(tempRT);
            tempRT = null;
        }
        else
        {
            BackgroundPlane.SetActive(false);
            // Not clearing keeps the existing texture content, so blobs are drawn on top of it.
            PaintCam.clearFlags = CameraClearFlags.Nothing;
            PaintCam.targetTexture = targetTexture;
            PaintCam.Render();     
        }

        // Unbinds the target so later PaintCam renders do not write into the layer map.
        PaintCam.targetTexture = null;
    }

    /// <summary>
    /// Writes a single height value under the blobs, either directly or blended with the pre-stroke
    /// displacement by opacity, like RenderBlobsToTexture.
    /// </summary>
    private void RenderFlatDisplacement(RenderTexture targetTexture, bool directPainting, float flatValue, float opacity)
    {
        BlobObjectMaterial.shader = PaintDisplaceFlat;
        BlobObjectMaterial.SetFloat(valueID, flatValue);

        if(directPainting)
        {
            BackgroundPlane.SetActive(false);
            PaintCam.clearFlags = CameraClearFlags.Nothing;
            PaintCam.targetTexture = targetTexture;
            PaintCam.Render();
            PaintCam.targetTexture = null;
        }
        else
        {
            BackgroundPlane.SetActive(true);
            BackgroundPlaneMat.mainTexture = PreStrokeDisplacement();
            
            int textureResolution = CurrentTargetLayer.PaintSettings.Resolution;
            RenderTexture tempRT = RenderTexture.GetTemporary(textureResolution, 
                                                            textureResolution, 
                                                            0, 
                                                            RenderTextureFormat.ARGBHalf, 
                                                            RenderTextureReadWrite.Linear);

            PaintCam.targetTexture = tempRT;
            PaintCam.Render();

            LerpOpacityMaterial.SetFloat(valueID, opacity); 
            LerpOpacityMaterial.SetTexture(backgroundID, PreStrokeDisplacement());
            Graphics.Blit(tempRT, targetTexture, LerpOpacityMaterial);
            RenderTexture.ReleaseTemporary(tempRT);
            tempRT = null;
        }
    }

    /// <summary>
    /// Erase writes a flat 0.5, the same grey that new displacement maps are cleared to. Flat
    /// painting maps meters to texture units plus 0.5; for a StandardHeight of 2 and a value of 0.5
    /// meters, that gives 0.25 + 0.5 = 0.75.
    /// </summary>
    private void RenderBlobsToDisplacement(RenderTexture targetTexture, bool directPainting, StrokeBase stroke)
    {
        if(stroke is StrokeErase)
        {
            RenderFlatDisplacement(targetTexture, directPainting, 0.5f, stroke.Opacity);
        }
        else
        {
            if(((StrokePaint)stroke).DisplaceFlat)
            {
                StrokePaint strokePaint = stroke as StrokePaint;
                
                float oneMeterFloat = (1f / LayerPrePacker.StandardHeight);
                float flatMeters = oneMeterFloat * strokePaint.FlatDisplacementValue;
                float value = flatMeters + 0.5f; 
                RenderFlatDisplacement(targetTexture, directPainting, value, strokePaint.Opacity);
            }
            else 
            {
                StrokePaint strokePaint = stroke as StrokePaint;

                BackgroundPlane.SetActive(false);

                // In direct mode the flow mask is not cleared, so it accumulates across this
                // stroke's renders; otherwise every render redraws all blobs into a cleared mask.
                if(directPainting)
                {
                    PaintCam.clearFlags = CameraClearFlags.Nothing;
                }
                else
                {
                    PaintCam.clearFlags = CameraClearFlags.Color;
                }

                BlobObjectMaterial.shader = PaintDisplaceAdd;

                PaintCam.targetTexture = OngoingStrokeFlowMask();

                //First, let's only render the flowmaps of each blob to calculate overlaps
                PaintCam.Render();

                //Then setup the material to allow for max applied flow value
                DisplaceAddOpacityMaterial.SetTexture(backgroundID, PreStrokeDisplacement());

                float oneMeterFloat = (1f / LayerPrePacker.StandardHeight);
                float displacementMeters = oneMeterFloat * strokePaint.PushDisplacementValue;
                // Example: 0.1 displacement in texture units, brush size 0.5 and opacity 0.8 give
                // a limit of 0.04, negated to -0.04 when pushing down.
                float maxClamp = displacementMeters * strokePaint.BlobShape.BrushSize;
                float finalClamp = maxClamp * stroke.Opacity;

                DisplaceAddOpacityMaterial.SetFloat(valueID, strokePaint.DisplaceUp ? 
                                                    finalClamp : -finalClamp);

                //Render the flowmasks clamping to the max flow to the displacement map
                Graphics.Blit(OngoingStrokeFlowMask(), targetTexture, DisplaceAddOpacityMaterial);

                //Now release the temporary flowmask if its not used by a prestroke
                if(!directPainting)
                {
                    RenderTexture.ReleaseTemporary(ongoingStrokeFlowMask);
                    ongoingStrokeFlowMask = null;
                }
            }
        }
    }

    /// <summary>
    /// Does nothing without a target layer; otherwise allocation starts on the next frame through
    /// the coroutine.
    /// </summary>
    public void CreatePreInitedTargetMaps()
    {
        if(CurrentTargetLayer)
        {
            StartCoroutine(CreatePreInits());
        }
    }

    /// <summary>
    /// Allocates cleared maps only for channels the layer lacks and the painting manager enables;
    /// the Target getters then hand these to the layer instead of allocating during a stroke.
    /// </summary>
    IEnumerator CreatePreInits()
    {
        yield return null;

        if(Mixer.UsingMetalnessWorkflow)
        {
            if(CurrentTargetLayer.SourceAlbedo == null && Singleton<PaintingManager>.Instance.PaintAlbedo)
            {
                SetupMap(ref preInitedAlbedoDiffuse, RenderTextureFormat.ARGBHalf, RenderTextureReadWrite.Linear, Color.clear);
            }

            if(CurrentTargetLayer.SourceMetalness == null && Singleton<PaintingManager>.Instance.PaintMetalness)
            {
                SetupMap(ref preInitedSpecularMetalness, RenderTextureFormat.ARGBHalf, RenderTextureReadWrite.Linear, Color.clear);
            }
        }
        else
        {
            if(CurrentTargetLayer.SourceDiffuse == null && Singleton<PaintingManager>.Instance.PaintDiffuse)
            {
                SetupMap(ref preInitedAlbedoDiffuse, RenderTextureFormat.ARGBHalf, RenderTextureReadWrite.Linear, Color.clear);
            }

            if(CurrentTargetLayer.SourceSpecular == null && Singleton<PaintingManager>.Instance.PaintSpecular)
            {
                SetupMap(ref preInitedSpecularMetalness, RenderTextureFormat.ARGBHalf, RenderTextureReadWrite.Linear, Color.clear);
            }
        }

        if(CurrentTargetLayer.SourceGloss == null && Singleton<PaintingManager>.Instance.PaintGloss)
        {
            SetupMap(ref preInitedGloss, RenderTextureFormat.ARGBHalf, RenderTextureReadWrite.Linear, Color.clear);
        }

        if(CurrentTargetLayer.SourceDisplacement == null && Singleton<PaintingManager>.Instance.PaintDisplacement)
        {
            // Displacement is single-channel float, cleared to grey, the neutral value flat erase
            // also writes.
            SetupMap(ref preInitedDisplacement, RenderTextureFormat.RFloat, RenderTextureReadWrite.Linear, Color.gray);
        }
    }

    /// <summary>
    /// With a layer, a map is destroyed only if the layer has not adopted it. The Target getters
    /// null a field on adoption, so destroying is skipped for the layer's own textures. All four
    /// fields are nulled at the end either way.
    /// </summary>
    public void ClearPreInitedTargetMaps()
    {
        if(CurrentTargetLayer)
        {
            if(Mixer.UsingMetalnessWorkflow)
            {
                if(preInitedAlbedoDiffuse != CurrentTargetLayer.SourceAlbedo)
                {
                    Destroy(preInitedAlbedoDiffuse);
                }

                if(preInitedSpecularMetalness != CurrentTargetLayer.SourceMetalness)
                {
                    Destroy(preInitedSpecularMetalness);
                }
            }
            else
            {
                if(preInitedAlbedoDiffuse != CurrentTargetLayer.SourceDiffuse)
                {
                    Destroy(preInitedAlbedoDiffuse);
                }

                if(preInitedSpecularMetalness != CurrentTargetLayer.SourceSpecular)
                {
                    Destroy(preInitedSpecularMetalness);
                }
            }

            if(preInitedGloss != CurrentTargetLayer.SourceGloss)
            {
                Destroy(preInitedGloss);
            }

            if(preInitedDisplacement != CurrentTargetLayer.SourceDisplacement)
            {
                Destroy(preInitedDisplacement);
            }
        }
        else
        {
            if(preInitedAlbedoDiffuse)
            {
                Destroy(preInitedAlbedoDiffuse);
            }

            if(preInitedSpecularMetalness)
            {
                Destroy(preInitedSpecularMetalness);
            }

            if(preInitedGloss)
            {
                Destroy(preInitedGloss);
            }

            if(preInitedDisplacement)
            {
                Destroy(preInitedDisplacement);
            }
        }

        preInitedAlbedoDiffuse = null;
        preInitedSpecularMetalness = null;
        preInitedGloss = null;
        preInitedDisplacement = null;
    }

    /// <summary>
    /// Allocates only when the reference is null, so an existing map is never replaced. Repeat
    /// wrapping matches the wrap-around copies placed at the plane edges.
    /// </summary>
    private void SetupMap(ref RenderTexture layerTextureSource, 
                            RenderTextureFormat format, 
                            RenderTextureReadWrite rw,
                            Color clearColor)
    {
        if(layerTextureSource == null)
        {
            int textureResolution = CurrentTargetLayer.Settings.Paint.Resolution;
            layerTextureSource = new RenderTexture(textureResolution, textureResolution, 0, format, RenderTextureReadWrite.Linear);
            layerTextureSource.wrapMode = TextureWrapMode.Repeat;
            TextureHelper.ClearRenderTexture(layerTextureSource, clearColor);
        }
    }

    /// <summary>
    /// Resolution order: an existing layer map wins and the pre-inited reference is cleared;
    /// otherwise a pre-inited map is handed to the layer; failing both, a new map is created
    /// directly on the layer. The metalness workflow selects albedo, else diffuse.
    /// </summary>
    private RenderTexture TargetAlbedoDiffuse
    {
        get
        {
            if(Mixer.UsingMetalnessWorkflow)
            {
                if(CurrentTargetLayer.SourceAlbedo)
                {
                    preInitedAlbedoDiffuse = null;
                    return CurrentTargetLayer.SourceAlbedo;
                }
                else
                {
                    if(preInitedAlbedoDiffuse)
                    {
                        CurrentTargetLayer.SourceAlbedo = preInitedAlbedoDiffuse;
                        preInitedAlbedoDiffuse = null;
                    }
                    else
                    {
                        SetupMap(ref CurrentTargetLayer.SourceAlbedo, RenderTextureFormat.ARGBHalf, RenderTextureReadWrite.Linear, Color.clear);
                    }

                    return CurrentTargetLayer.SourceAlbedo;
                }
            }
            else
            {
                if(CurrentTargetLayer.SourceDiffuse)
                {
                    preInitedAlbedoDiffuse = null;
                    return CurrentTargetLayer.SourceDiffuse;
                }
                else
                {
                    if(preInitedAlbedoDiffuse)
                    {
                        CurrentTargetLayer.SourceDiffuse = preInitedAlbedoDiffuse;
                        preInitedAlbedoDiffuse = null;
                    }
                    else
                    {
                        SetupMap(ref CurrentTargetLayer.SourceDiffuse, RenderTextureFormat.ARGBHalf, RenderTextureReadWrite.Linear, Color.clear);
                    }
                    
                    return CurrentTargetLayer.SourceDiffuse;
                }
            }
        }
    }

    /// <summary>
    /// Same resolution order as TargetAlbedoDiffuse, choosing metalness or specular by workflow.
    /// </summary>
    private RenderTexture TargetSpecularMetalness
    {
        get
        {
            if(Mixer.UsingMetalnessWorkflow)
            {
                if(CurrentTargetLayer.SourceMetalness)
                {
                    preInitedSpecularMetalness = null;
                    return CurrentTargetLayer.SourceMetalness;
                }
                else
                {
                    if(preInitedSpecularMetalness)
                    {
                        CurrentTargetLayer.SourceMetalness = preInitedSpecularMetalness;
                        preInitedSpecularMetalness = null;
                    }
                    else
                    {
                        SetupMap(ref CurrentTargetLayer.SourceMetalness, RenderTextureFormat.ARGBHalf, RenderTextureReadWrite.Linear, Color.clear);
                    }

                    return CurrentTargetLayer.SourceMetalness;
                }
            }
            else
            {
                if(CurrentTargetLayer.SourceSpecular)
                {
                    preInitedSpecularMetalness = null;
                    return CurrentTargetLayer.SourceSpecular;
                }
                else
                {
                    if(preInitedSpecularMetalness)
                    {
                        CurrentTargetLayer.SourceSpecular = preInitedSpecularMetalness;
                        preInitedSpecularMetalness = null;
                    }
                    else
                    {
                        SetupMap(ref CurrentTargetLayer.SourceSpecular, RenderTextureFormat.ARGBHalf, RenderTextureReadWrite.Linear, Color.clear);
                    }

                    return CurrentTargetLayer.SourceSpecular;
                }
            }            
        }
    }

    /// <summary>
    /// Same resolution order, with one gloss map for both workflows.
    /// </summary>
    private RenderTexture TargetGloss
    {
        get
        {
            if(CurrentTargetLayer.SourceGloss)
            {
                preInitedGloss = null;
                return CurrentTargetLayer.SourceGloss;
            }
            else
            {
                if(preInitedGloss)
                {
                    CurrentTargetLayer.SourceGloss = preInitedGloss;
                    preInitedGloss = null;
                }
                else
                {
                    SetupMap(ref CurrentTargetLayer.SourceGloss, RenderTextureFormat.ARGBHalf, RenderTextureReadWrite.Linear, Color.clear);
                }

                return CurrentTargetLayer.SourceGloss;
            }
        }
    }

    /// <summary>
    /// Same resolution order, but a missing map is created as single-channel float cleared to grey.
    /// </summary>
    private RenderTexture TargetDisplacement
    {
        get
        {
            if(CurrentTargetLayer.SourceDisplacement)
            {
                preInitedDisplacement = null;
                return CurrentTargetLayer.SourceDisplacement;
            }
            else
            {
                if(preInitedDisplacement)
                {
                    CurrentTargetLayer.SourceDisplacement = preInitedDisplacement;
                    preInitedDisplacement = null;
                }
                else
                {
                    SetupMap(ref CurrentTargetLayer.SourceDisplacement, RenderTextureFormat.RFloat, RenderTextureReadWrite.Linear, Color.gray);
                }

                return CurrentTargetLayer.SourceDisplacement;
            }
        }
    }

    /// <summary>
    /// Snapshot taken on first use in a stroke and reused by every later render until
    /// ClearPrestrokeMaps, anchoring partial-opacity blends to the state before the stroke.
    /// </summary>
    private RenderTexture PreStrokeAlbedoDiffuse()
    {
        if(preStrokeAlbedoDiffuse == null)
        {
            preStrokeAlbedoDiffuse = TextureHelper.CopyRenderTexture(Mixer.UsingMetalnessWorkflow ? 
                                                                     CurrentTargetLayer.SourceAlbedo : 
                                                                     CurrentTargetLayer.SourceDiffuse, 
                                                                     true, true);
        }

        return preStrokeAlbedoDiffuse;
    }

    /// <summary>
    /// Same lazy snapshot for the specular or metalness map, chosen by workflow.
    /// </summary>
    private RenderTexture PreStrokeSpecularMetalness()
    {
        if(preStrokeSpecularMetalness == null)
        {
            preStrokeSpecularMetalness = TextureHelper.CopyRenderTexture(Mixer.UsingMetalnessWorkflow ? 
                                                                         CurrentTargetLayer.SourceMetalness : 
                                                                         CurrentTargetLayer.SourceSpecular, 
                                                                         true, true);
        }

        return preStrokeSpecularMetalness;
    }

    /// <summary>
    /// Same lazy snapshot for gloss.
    /// </summary>
    private RenderTexture PreStrokeGloss()
    {
        if(preStrokeGloss == null)
        {
            preStrokeGloss = TextureHelper.CopyRenderTexture(CurrentTargetLayer.SourceGloss, true, true);
        }

        return preStrokeGloss;
    }

    /// <summary>
    /// Same lazy snapshot for displacement; also used as the background for add-displacement in
    /// direct mode.
    /// </summary>
    RenderTexture PreStrokeDisplacement()
    {
        if(preStrokeDisplacement == null)
        {
            preStrokeDisplacement = TextureHelper.CopyRenderTexture(CurrentTargetLayer.SourceDisplacement, true, true);
        }
        
        return preStrokeDisplacement;
    }

    /// <summary>
    /// Single-channel float temporary at the layer's paint resolution, cleared when created and
    /// then reused until released.
    /// </summary>
    RenderTexture OngoingStrokeFlowMask()
    {
        int textureResolution = CurrentTargetLayer.PaintSettings.Resolution;
        if(ongoingStrokeFlowMask == null)
        {
            ongoingStrokeFlowMask = RenderTexture.GetTemporary(textureResolution, textureResolution, 0, RenderTextureFormat.RFloat, RenderTextureReadWrite.Linear);
            TextureHelper.ClearRenderTexture(ongoingStrokeFlowMask);
        }

        return ongoingStrokeFlowMask;
    }

    /// <summary>
    /// Destroys any previous pool, then fills a new one with inactive blobs facing down under
    /// BlobsParent.
    /// </summary>
    private void PopulateBlobPool(int amount)
    {
        if(blobPool != null)
        {
            for (int i = 0; i < blobPool.Length; i++)
            {
                Destroy(blobPool[i]);
            }
        }

        blobPool = new GameObject[amount];

        for (int i = 0; i < blobPool.Length; i++)
        {
            blobPool[i] = Instantiate(BlobObject,  BlobsParent.position, Quaternion.LookRotation(Vector3.down), BlobsParent);
            blobPool[i].SetActive(false);
        }
    }

    /// <summary>
    /// Hands out the slot at activeBlobs without advancing it. Past the end, each call makes a new
    /// blob; for example, the 61st blob with a pool of 60 is new, and the next HideBlobs grows the
    /// pool to 61.
    /// </summary>
    private GameObject GetBlobFromPool()
    {
        if(blobPool.Length > activeBlobs)
        {
            return blobPool[activeBlobs];
        }
        else
        {
            GameObject newBlob = Instantiate(BlobObject, BlobsParent);
            unpooledBlobs.Add(newBlob);
            return newBlob;
        }
       
    }

    /// <summary>
    /// Copies the old pool then the overflow into one array, deactivating every blob; the list is
    /// emptied so the next HideBlobs takes the plain path.
    /// </summary>
    private void ExpandBlobPool(List<GameObject> newBlobs)
    {
        Debug.Log("Expanding blob pool");

        GameObject[] expandedPool = new GameObject[blobPool.Length + newBlobs.Count];
        int i = 0;
        foreach(GameObject blob in blobPool)
        {
            expandedPool[i] = blob;
            blob.SetActive(false);
            i++;
        }

        foreach(GameObject blob in newBlobs)
        {
            expandedPool[i] = blob;
            blob.SetActive(false);
            i++;
        }
        
        blobPool = expandedPool;
        newBlobs.Clear();

        expandedPool = null;
    }


    /// <summary>
    /// Stores the stroke with the brush texture current at stroke end; that texture is what a
    /// history replay passes as brushAlpha.
    /// </summary>
    private void AddUndo()
    {
        PaintHistoryManager.Instance.AddStrokeToHistory(currentStroke, BrushManager.Instance.CurrentBrushTexture);
    }
}
