/*
 * Keeps a linear undo/redo list of painting steps, with currentHistoryIndex marking the last
 * applied entry. New steps truncate anything after that index before appending. Redo reapplies the
 * next entry whose layer is non-null on top of the layer's current state. Undo wipes the affected
 * layer and replays a filtered subset of that layer's earlier entries; during that replay, a layer
 * with enough entries has its older ones folded into a PaintStartingPoint snapshot. Brush alphas
 * for replayed strokes come from the current brush, a one-texture cache or a fresh build, and
 * alpha and map files are copied into the paint cache under a running index.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

public class PaintHistoryManager : MonoBehaviour
{
    public static PaintHistoryManager Instance;

    /// <summary>
    /// Undo is refused once currentHistoryIndex falls more than this many entries behind the end of
    /// the list. The value also sets where a layer's history is trimmed during undo replay.
    /// </summary>
    public int MaxUndoSteps = 10;

    /// <summary>
    /// -1 means no entry is applied. Otherwise it holds the PaintingHistory index of the latest
    /// applied entry, and later entries remain available to redo.
    /// </summary>
    public int currentHistoryIndex = -1;

    public List<PaintHistoryBase> PaintingHistory = new List<PaintHistoryBase>();

    /// <summary>
    /// Alpha texture handed to PlanePainter for the stroke being replayed; cleared at the end of
    /// each undo or redo.
    /// </summary>
    public RenderTexture historyBrushAlpha;
    //when we need to change the brush tex many steps following, keep it for connecting
    public RenderTexture lastUsedHistoryBrushAlpha;

    /// <summary>
    /// Shape that produced lastUsedHistoryBrushAlpha, compared against the next replayed stroke to
    /// decide whether that texture can be reused.
    /// </summary>
    private PaintBlobShape lastUsedHistoryAlphaShape = new PaintBlobShape();

    /// <summary>
    /// Set only after validation succeeds and cleared at the very end, so a refused undo or redo
    /// never sets it.
    /// </summary>
    public bool Running;

    /// <summary>
    /// Number prefixed to files copied into the paint cache, so repeated copies of one source file
    /// get distinct names; ClearHistory resets it.
    /// </summary>
    private int tempFilesIndex;
    /// <summary>
    /// Texture reference compared in AddStrokeToHistory, so a file alpha is copied only when the
    /// brush alpha texture changes.
    /// </summary>
    private RenderTexture lastUsedAlpha; //stroke comparison

    void Awake()
    {
        Instance = this;
    }


    /// <summary>
    /// A clear wipes every flagged map. A load goes into only the first flagged map, checked in the
    /// order diffuse, specular, gloss, albedo, metalness, displacement. An entry with neither a
    /// clear nor a path changes nothing.
    /// </summary>
    private void ExecuteHistoryEdit(PaintLayerEdit historyStep)
    {
        if (historyStep.ClearMap)
        {
            if (historyStep.AffectDiffuse)
            {
                historyStep.TargetLayer.KillDiffuse(false, false);
            }
            if (historyStep.AffectSpecular)
            {
                historyStep.TargetLayer.KillSpecular(false, false);
            }
            if (historyStep.AffectAlbedo)
            {
                historyStep.TargetLayer.KillAlbedo(false, false);
            }
            if (historyStep.AffectMetalness)
            {
                historyStep.TargetLayer.KillMetalness(false, false);
            }
            if (historyStep.AffectGloss)
            {
                historyStep.TargetLayer.KillGloss(false, false);
            }
            if (historyStep.AffectDisplacement)
            {
                historyStep.TargetLayer.KillDisplacementPaint(false, false);
            }
        }
        else if (!string.IsNullOrEmpty(historyStep.LoadedMapPath))
        {
            if(historyStep.AffectDiffuse)
            {
                historyStep.TargetLayer.LoadImageIntoDiffuse(false, historyStep.LoadedMapPath);
            }
            else if(historyStep.AffectSpecular)
            {
                historyStep.TargetLayer.LoadImageIntoSpecular(false, historyStep.LoadedMapPath);
            }
            else if(historyStep.AffectGloss)
            {
                historyStep.TargetLayer.LoadImageIntoGloss(false, historyStep.LoadedMapPath);
            }
            else if(historyStep.AffectAlbedo)
            {
                historyStep.TargetLayer.LoadImageIntoAlbedo(false, historyStep.LoadedMapPath);
            }
            else if(historyStep.AffectMetalness)
            {
                historyStep.TargetLayer.LoadImageIntoMetalness(false, historyStep.LoadedMapPath);
            }
            else if (historyStep.AffectDisplacement)
            {
                historyStep.TargetLayer.LoadImageIntoDisplacement(false, historyStep.LoadedMapPath);
            }
            else
            {
                Debug.LogError("Painting History trying to load a non-implemented map type");
            }
        }
    }

    /// <summary>
    /// The alpha is chosen first because RenderHistoryStroke draws with historyBrushAlpha, and the
    /// pre-initialised target maps are cleared before every replayed stroke.
    /// </summary>
    private void ExecuteHistoryStroke(StrokeBase historyStroke, int targetLayerRes)
    {
        CheckStrokeAlphaTexture(historyStroke.BlobShape, targetLayerRes);

        PlanePainter.Instance.ClearPreInitedTargetMaps();

        PlanePainter.Instance.RenderHistoryStroke(historyStroke, historyStroke.TargetLayer, historyBrushAlpha);
    }

    private bool CheckHistoryStepValidity(int index)
    {
        PaintHistoryBase step = PaintingHistory[index];
        return (CheckHistoryStepValidity(step));
    }

    /// <summary>
    /// An entry counts as valid only while its target layer is non-null; undo and redo skip entries
    /// whose layer compares equal to null.
    /// </summary>
    private bool CheckHistoryStepValidity(PaintHistoryBase step)
    {
        return !(step.TargetLayer == null);
    }

    private bool FindValidRedoIndex(out int foundIndex)
    {
        // At the end of the list there is nothing to redo.
        if (currentHistoryIndex == PaintingHistory.Count - 1)
        {
            foundIndex = currentHistoryIndex;
            return false;
        }

        // Returns the first valid entry after the current index and skips null-layer ones. If none
        // is found, the index stays where it was, which matters because DoRedo passes
        // currentHistoryIndex itself as the out argument.
        int fallbackIndex = currentHistoryIndex;

        for (int i = currentHistoryIndex + 1; i < PaintingHistory.Count; i++)
        {
            if (CheckHistoryStepValidity(i))
            {
                foundIndex = i;
                return true;
            }
        }
        foundIndex = fallbackIndex;
        return false;
    }

    /// <summary>
    /// startStep becomes the last valid entry at or before the current index, and targetStep the
    /// valid entry before that, or -1. For example, with entries A, B (null layer), C and a current
    /// index of 2, startStep is 2 and targetStep is 0.
    /// </summary>
    private bool FindValidUndoIndex(out int startStep, out int targetStep)
    {
        startStep = -1;
        targetStep = -1;

        // Refuses when the index is more than MaxUndoSteps behind the end: with 15 entries and
        // MaxUndoSteps 10, index 4 is refused and index 5 is allowed.
        if (currentHistoryIndex < (PaintingHistory.Count - MaxUndoSteps))
        {
            return false;
        }

        int i = 0;
        bool foundStart = false;

        foreach (PaintHistoryBase step in PaintingHistory)
        {
            if (i > currentHistoryIndex) { break; }
            if (CheckHistoryStepValidity(step))
            {
                foundStart = true;
                targetStep = startStep;
                startStep = i;
            }
            i++;
            // This runs after i has advanced, so it tests the entry at the current index itself;
            // if that entry is a starting point, undo is refused.
            if (i > currentHistoryIndex && step is PaintStartingPoint)
            {
                foundStart = false;
            }
        }
        // Also false when the current index is -1 or no valid entry exists at or before it.
        return foundStart;
    }

    public IEnumerator DoUndo()
    {
        int startStep = currentHistoryIndex;
        int targetStepIndex = currentHistoryIndex - 1;
        bool valid = FindValidUndoIndex(out startStep, out targetStepIndex);
        if (!valid)
        {
            Debug.LogWarning("Undo paint not valid");
            yield break;
        }

        // Held as an object reference, so the new current index can still be found after the
        // replay has inserted and removed entries.
        PaintHistoryBase targetStep = null;
        if (targetStepIndex > -1 && PaintingHistory.Count > targetStepIndex)
        {
            targetStep = PaintingHistory[targetStepIndex];
        }

        Running = true;
        Singleton<BusyCanvas>.Instance.Undo();

        PaintCursor.Instance.HidePaintCursor();

        //Need to wait a frame for the busy canvas to kick in, or it gets skipped past and stays black
        yield return null;

        Debug.Log("Undoing stroke indexed " + startStep);

        //Clear target layer maps
        PaintHistoryBase undoneStep = PaintingHistory[startStep];
        // The undone entry's whole layer is wiped and rebuilt. The undone entry stays in the list
        // after the new current index, so redo can reapply it.
        ScanLayer undoLayer = PaintingHistory[startStep].TargetLayer;
        undoLayer.KillAllTextures();

        //clear buffers
        PlanePainter.Instance.ClearPreInitedTargetMaps();
        PlanePainter.Instance.ClearPrestrokeMaps();
       
        // Only this layer's entries up to targetStepIndex are replayed. With targetStepIndex at
        // -1, nothing is replayed and the layer stays cleared.
        List<int> originalIndices = new List<int>();
        int totalStepsForLayer = 0;

        //start list from the target layer we touched, only add what we need
        List<PaintHistoryBase> usefulSteps = HistoryStepsNeededToRecreateLayer(undoLayer, PaintingHistory, targetStepIndex, ref originalIndices, out totalStepsForLayer);

        Debug.LogFormat("Recreate {0} using {1} useful history steps", undoLayer.Settings.Label, usefulSteps.Count);

        // Procedural alphas for replayed strokes are built at this layer's painting resolution.
        int targetLayerRes = undoLayer.PaintSettings.Resolution;

        int removedEarlyStepsTotal = 0;

        int currentStep = 0; //so we know where the target step is
        foreach (PaintHistoryBase historyStep in usefulSteps)
        {
            int removedEarlierSteps = 0;
            if (historyStep is StrokeBase)
            {
                ExecuteHistoryStroke(historyStep as StrokeBase, targetLayerRes);

                // Trim point. When the layer has T entries up to the target, the useful step at
                // position T - MaxUndoSteps is replaced by a starting point that captures the
                // layer right after that step is redrawn, and the layer's entries at or before it
                // are removed. With T = 14 and MaxUndoSteps 10, this happens at position 4.
                // Because currentStep rises by one per loop, this fires at most once per undo,
                // while originalIndices, taken before any change, still match.
                if (currentStep == totalStepsForLayer - MaxUndoSteps)
                {
                    //History mgmt - insert starting point at the nth spot
                    InsertStartingPointAndTrimEarlierEntries(undoLayer, PaintingHistory, originalIndices[currentStep], MaxUndoSteps, out removedEarlierSteps);
                }
            }
            else if (historyStep is PaintStartingPoint)
            {
                //Copy layer textures to the input layer
                PaintStartingPoint toCopy = historyStep as PaintStartingPoint;
                // A starting point restores its snapshot textures instead of replaying strokes.
                toCopy.CopyTexturesToLayer(undoLayer);
            }
            else
            {
                ExecuteHistoryEdit(historyStep as PaintLayerEdit);
                if (currentStep == totalStepsForLayer - MaxUndoSteps)
                {
                    //History mgmt - insert starting point at the nth spot
                    InsertStartingPointAndTrimEarlierEntries(undoLayer, PaintingHistory, originalIndices[currentStep], MaxUndoSteps, out removedEarlierSteps);
                }
            }
            // Summed so the fallback index below can account for entries removed from before the
            // target.
            removedEarlyStepsTotal += removedEarlierSteps;
            currentStep++;
        }

        // Drops entries whose layer is now null, so they do not stay in the list.
        RemoveNullLayerEntries(PaintingHistory);

        if (targetStep != null)
        {
            // Looked up by reference because inserts and removals during replay change its
            // position. A target trimmed away was replaced by the starting point just before the
            // undone step.
            currentHistoryIndex = PaintingHistory.Contains(targetStep) ? PaintingHistory.IndexOf(targetStep) : PaintingHistory.IndexOf(undoneStep) - 1;
        }
        else
        {
            // Reached only when no earlier valid entry existed, so the index becomes -1 and no
            // entry remains applied.
            currentHistoryIndex = Mathf.Max(-1, targetStepIndex - removedEarlyStepsTotal);
        }

        // Normals are rebuilt from painted displacement only while some entry is still applied.
        if (currentHistoryIndex > -1 && undoLayer.SourceDisplacement)
        { TextureHelper.UpdatePaintedNormals(undoLayer); }

        //Update clip-on, if applicable
        if (undoLayer.ClipTargetLayer)
        {
            LayerPrePacker.Instance.AdjustLayerTextures(undoLayer.ClipTargetLayer, false);
        }

        // Only historyBrushAlpha is cleared; lastUsedHistoryBrushAlpha survives so the next undo
        // or redo can reuse it.
        ClearAlphaConnections();

        undoLayer.SetIcon();
        Mixer.Instance.TotalUpdate();
        Singleton<BusyCanvas>.Instance.UndoRedoStop();
        Running = false;
    }

    public IEnumerator DoRedo()
    {
        // Writes straight into currentHistoryIndex; on failure the index is left unchanged.
        bool valid = FindValidRedoIndex(out currentHistoryIndex);
        if (!valid)
        {
            Debug.LogWarning("Redo paint not valid");
            yield break;
        }

        Running = true;
        Singleton<BusyCanvas>.Instance.Redo();

        PaintCursor.Instance.HidePaintCursor();

        //Need to wait a frame for the busy canvas to kick in, or it gets skipped past and stays black
        yield return null;

        // Redo applies just this one entry on top of the layer's current textures without
        // rebuilding the layer, so it depends on the layer still showing the state the undo left.
        PaintHistoryBase redoStep = PaintingHistory[currentHistoryIndex];
        if (redoStep is StrokeBase)
        {
            int targetLayerRes = redoStep.TargetLayer.PaintSettings.Resolution;
            ExecuteHistoryStroke(redoStep as StrokeBase, targetLayerRes);
        }
        else
        {
            ExecuteHistoryEdit(redoStep as PaintLayerEdit);
        }


        ScanLayer redoLayer = redoStep.TargetLayer;

        //Update clip-on, if applicable
        if (redoLayer.ClipTargetLayer)
        {
            LayerPrePacker.Instance.AdjustLayerTextures(redoLayer.ClipTargetLayer, false);
        }

        // Unlike undo, normals are refreshed whenever the layer has a displacement source.
        if (redoLayer.SourceDisplacement)
        { TextureHelper.UpdatePaintedNormals(redoLayer); }

        ClearAlphaConnections();

        redoStep.TargetLayer.SetIcon();
        Mixer.Instance.TotalUpdate();
        Singleton<BusyCanvas>.Instance.UndoRedoStop();
        Running = false;
    }

    private void ClearAlphaConnections()
    {
        historyBrushAlpha = null;
    }

    /// <summary>
    /// Gathers this layer's entries at or before targetStep and drops work that a later load, clear
    /// or starting point overwrites. Indices of kept entries in fullHistory are appended to
    /// originalHistoryIndices in the same order, and totalStepsForLayer counts all of the layer's
    /// entries before filtering.
    /// </summary>
    private List<PaintHistoryBase> HistoryStepsNeededToRecreateLayer(ScanLayer targetLayer, List<PaintHistoryBase> fullHistory, int targetStep, ref List<int> originalHistoryIndices, out int totalStepsForLayer)
    {
        //Indices for what steps edited a map
        int lastDisplaceEdit = -1;
        int lastGlossEdit = -1;
        int lastSpecularEdit = -1;
        int lastAlbedoEdit = -1;
        int lastMeatlnessEdit = -1;
        int lastDiffuseEdit = -1;

        // currentStep counts positions in fullHistory, and currentLayerStep counts positions
        // within this layer's entries; the last-edit markers use the latter.
        int currentStep = 0;
        int currentLayerStep = 0;

        List<PaintHistoryBase> allStepsForLayer = new List<PaintHistoryBase>();

        foreach (PaintHistoryBase step in fullHistory)
        {
            if (currentStep > targetStep) { break; }
            if (step.TargetLayer == targetLayer)
            {
                allStepsForLayer.Add(step);

                if (step is PaintLayerEdit)
                {
                    if (step.AffectDiffuse)
                    {
                        lastDiffuseEdit = currentLayerStep;
                    }
                    if (step.AffectMetalness)
                    {
                        lastMeatlnessEdit = currentLayerStep;
                    }
                    if (step.AffectAlbedo)
                    {
                        lastAlbedoEdit = currentLayerStep;
                    }
                    if (step.AffectSpecular)
                    {
                        lastSpecularEdit = currentLayerStep;
                    }
                    if (step.AffectGloss)
                    {
                        lastGlossEdit = currentLayerStep;
                    }
                    if (step.AffectDisplacement)
                    {
                        lastDisplaceEdit = currentLayerStep;
                    }
                }
                else if (step is PaintStartingPoint)
                {
                    // A starting point replaces every map, so it counts as the latest edit of each
                    // one.
                    lastAlbedoEdit = currentLayerStep;
                    lastDisplaceEdit = currentLayerStep;
                    lastGlossEdit = currentLayerStep;
                    lastSpecularEdit = currentLayerStep;
                    lastMeatlnessEdit = currentLayerStep;
                    lastDiffuseEdit = currentLayerStep;
                }

                currentLayerStep++;
            }
            currentStep++;
        }

        totalStepsForLayer = currentLayerStep;
        List<PaintHistoryBase> usefulSteps = new List<PaintHistoryBase>();

        bool isFirstStep = true;
        int thisStep = 0;
        foreach (PaintHistoryBase step in allStepsForLayer)
        {
            // Clear-map edits are dropped unless they are the layer's first entry. Replay begins
            // from a layer whose textures were all killed, and a clear's position still cuts off
            // earlier strokes through the last-edit markers.
            if (!(step is PaintLayerEdit) || (step as PaintLayerEdit).ClearMap == false || isFirstStep)
            {
                isFirstStep = false;
                //We add steps from last edit to this edit, ONLY to the requested map type,
                //otherwise we end up with duplicates like a load followed by a setwtih for the same map type
                if (step is StrokeBase)
                {
                    // A stroke keeps a map flag only if no later edit touches that map. For
                    // example, with the layer entries stroke(albedo), load(albedo), stroke(albedo,
                    // gloss), the last albedo edit is 1, so the first stroke is dropped and the
                    // third keeps both flags.
                    bool affectDiffuse = (thisStep >= lastDiffuseEdit) ? step.AffectDiffuse : false;
                    bool affectMetalness = (thisStep >= lastMeatlnessEdit) ? step.AffectMetalness : false;
                    bool affectAlbedo = (thisStep >= lastAlbedoEdit) ? step.AffectAlbedo : false;
                    bool affectSpecular = (thisStep >= lastSpecularEdit) ? step.AffectSpecular : false;
                    bool affectGloss = (thisStep >= lastGlossEdit) ? step.AffectGloss : false;
                    bool affectDisplacement = (thisStep >= lastDisplaceEdit) ? step.AffectDisplacement : false;

                    if (affectAlbedo || affectDisplacement || affectGloss || affectSpecular || affectDiffuse || affectMetalness)
                    {
                        // Flags are narrowed on the object Clone returns, and that object is what
                        // gets replayed.
                        StrokeBase newStroke = (StrokeBase)step.Clone();
                        newStroke.AffectGloss = affectGloss;
                        newStroke.AffectAlbedo = affectAlbedo;
                        newStroke.AffectDisplacement = affectDisplacement;
                        newStroke.AffectSpecular = affectSpecular;
                        newStroke.AffectDiffuse = affectDiffuse;
                        newStroke.AffectMetalness = affectMetalness;
                        usefulSteps.Add(newStroke);

                        originalHistoryIndices.Add(fullHistory.IndexOf(step));
                    }
                }
                else if (step is PaintStartingPoint)
                {
                    // Starting points are kept wherever they fall among the layer's entries.
                    usefulSteps.Add(step);
                    originalHistoryIndices.Add(fullHistory.IndexOf(step));
                }
                else if (step.AffectAlbedo && thisStep >= lastAlbedoEdit || step.AffectSpecular && thisStep >= lastSpecularEdit ||
                    step.AffectDiffuse && thisStep >= lastDiffuseEdit || step.AffectMetalness && thisStep >= lastMeatlnessEdit ||
                step.AffectGloss && thisStep >= lastGlossEdit || step.AffectDisplacement && thisStep >= lastDisplaceEdit)
                {
                    // A load or first clear is kept only when it is the last edit of at least one
                    // map it flags, since only then can its position equal that map's marker.
                    usefulSteps.Add(step);
                    originalHistoryIndices.Add(fullHistory.IndexOf(step));
                }
            }
            thisStep++;
        }

        return usefulSteps;
    }

    /// <summary>
    /// Takes the current brush texture if its shape matches, otherwise the texture used by the
    /// previous replayed stroke, otherwise builds a new one. Procedural shapes match on curve
    /// values and brush size, and file shapes match on alpha path. The chosen texture and shape
    /// become the cache for the next call.
    /// </summary>
    private void CheckStrokeAlphaTexture(PaintBlobShape wantedShape, int targetLayerResolution)
    {
        //If we were using a procedural alpha during the stroke
        ProceduralAlphaShape wantedProcShape = wantedShape.ProcShape;
        if (wantedProcShape != null)
        {
            //Also check procs in current brush tex, just in case
            if (BrushManager.Instance.CurrentBrushTexture != null &&
                ProceduralAlphaShape.CompareValues(wantedProcShape, BrushManager.Instance.CurrentPaintBlobShape.ProcShape) &&
                wantedShape.BrushSize == BrushManager.Instance.CurrentPaintBlobShape.BrushSize)
            {
                historyBrushAlpha = BrushManager.Instance.CurrentBrushTexture;
            }
            //If this procedural shape is different compared to several steps back, we'll have to use a different alpha for this execution step
            else if (lastUsedHistoryBrushAlpha != null && ProceduralAlphaShape.CompareValues(wantedProcShape, lastUsedHistoryAlphaShape.ProcShape) &&
                wantedShape.BrushSize == lastUsedHistoryAlphaShape.BrushSize)
            {
                historyBrushAlpha = lastUsedHistoryBrushAlpha;
            }
            else  //we make a new procedural alpha for this history step
            {
                historyBrushAlpha = null; //overwrites the reference in the shared history var
                // New procedural alphas are built at the target layer's resolution.
                BrushManager.Instance.CreateProceduralBrushTexture(ref historyBrushAlpha, targetLayerResolution, wantedProcShape.BaseCurve, wantedProcShape.TopCurve, wantedProcShape.Plateau);
            }
        }
        else //from file
        {
            if (BrushManager.Instance.CurrentBrushTexture != null &&
                wantedShape.LoadedAlphaPath == BrushManager.Instance.CurrentPaintBlobShape.LoadedAlphaPath)
            {
                historyBrushAlpha = BrushManager.Instance.CurrentBrushTexture;
            }
            else if (lastUsedHistoryBrushAlpha != null && wantedShape.LoadedAlphaPath == lastUsedHistoryAlphaShape.LoadedAlphaPath)
            {
                historyBrushAlpha = lastUsedHistoryBrushAlpha;
            }
            else
            {
                historyBrushAlpha = null;
                historyBrushAlpha = Singleton<FreeImageManager>.Instance.LoadImage(wantedShape.LoadedAlphaPath, true, true, false, false, false);
            }
        }

        lastUsedHistoryBrushAlpha = historyBrushAlpha;
        lastUsedHistoryAlphaShape = wantedShape;
    }
    public void AddClearedMapToHistory(PaintHistoryBase.EditedMapType mapType)
    {
        Debug.Log("Adding clear map call to painting history: " + mapType);
        PaintLayerEdit historyEntry = new PaintLayerEdit(true, mapType);
        AddPaintHistoryStep(historyEntry);
    }
    //Load sets aren't strokes, so they need one passed in coming in - the path for the new loaded map
    public void AddLoadMapToHistory(PaintHistoryBase.EditedMapType mapType, string originalFilePath)
    {
        //History files are not allowed to exist at the same path as the original file, so we copy it away.
        string newFilePath = Path.Combine(PathManager.PaintCacheFolder, tempFilesIndex.ToString() + "_" + Path.GetFileName(originalFilePath));
        // File.Copy throws if the destination exists. With tempFilesIndex 3 and source rock.png,
        // the copy is named 3_rock.png in the paint cache, and the index then advances.
        File.Copy(originalFilePath, newFilePath);
        tempFilesIndex++;

        PaintLayerEdit historyEntry = new PaintLayerEdit(newFilePath, mapType);
        AddPaintHistoryStep(historyEntry);
    }

    public void AddStrokeToHistory(StrokeBase newHistoryStroke, RenderTexture brushAlpha)
    {
        //If procedural shape info is already provided by the stroke, we should just let it keep it
        //Otherwise, this has a file path containing the procedural shape - let's make a history for it
        if (newHistoryStroke.BlobShape.ProcShape == null)
        {
            string currentAlphaPath = newHistoryStroke.BlobShape.LoadedAlphaPath;

            // A file alpha is copied only when the brush alpha texture differs from the last
            // recorded one, so a run of strokes with one alpha shares one cached copy.
            if (brushAlpha != lastUsedAlpha)
            {
                string newAlphaFile = MakeHistoryFilePath(currentAlphaPath);

                File.Copy(currentAlphaPath, newAlphaFile);

                //This for the history entry
                newHistoryStroke.BlobShape.LoadedAlphaPath = newAlphaFile;
                tempFilesIndex++;
                // The live brush shape is pointed at the copy as well, so later strokes and the
                // path comparison in CheckStrokeAlphaTexture see the same path.
                BrushManager.Instance.CurrentPaintBlobShape.LoadedAlphaPath = newAlphaFile;

                lastUsedAlpha = brushAlpha;
            }
        }
        AddPaintHistoryStep(newHistoryStroke);
    }

    /// <summary>
    /// Builds the name without advancing tempFilesIndex; callers increment it after copying.
    /// </summary>
    public string MakeHistoryFilePath(string originalFilePath)
    {
        return Path.Combine(PathManager.PaintCacheFolder, tempFilesIndex.ToString() + "_" + Path.GetFileName(originalFilePath));
    }

    private void AddPaintHistoryStep(PaintHistoryBase newEntry)
    {
        // Truncates redo entries before appending. With 6 entries and index 3, the index becomes
        // 4, entries 4 and 5 are removed, and the new entry lands at 4.
        currentHistoryIndex++;
        int stepsSinceCurrent = PaintingHistory.Count - currentHistoryIndex;
        if (stepsSinceCurrent > 0)
        {
            PaintingHistory.RemoveRange(currentHistoryIndex, stepsSinceCurrent);
        }
        PaintingHistory.Add(newEntry);
    }

    //Called on new painting layer load 
    public void ClearHistory()
    {
        // Cleans the paint cache and restarts the file counter, so new copies are numbered from 0
        // again.
        PathManager.CleanupPaintCache(BrushManager.Instance.CurrentPaintBlobShape.LoadedAlphaPath);
        tempFilesIndex = 0;

        lastUsedAlpha = null;
        historyBrushAlpha = null;
        lastUsedHistoryBrushAlpha = null;

        currentHistoryIndex = -1;
        PaintingHistory = new List<PaintHistoryBase>();
    }

    //Used for deleting old brush alpha paths when we don't need them
    private List<ScanLayer> UnReachableHistoryLayers(List<PaintHistoryBase> historyList, int maxUndos)
    {
        List<ScanLayer> reachableLayers = new List<ScanLayer>();
        List<ScanLayer> unreachableLayers = new List<ScanLayer>();
        historyList.Reverse();
        int stepsDone = 0;
        //We count back several steps, check for any unreachable layers as these are steps we can't undo
        foreach (PaintHistoryBase step in historyList)
        {
            if (stepsDone < maxUndos)
            {
                if (!reachableLayers.Contains(step.TargetLayer))
                {
                    reachableLayers.Add(step.TargetLayer);
                }
                stepsDone++;
            }
            else
            {
                if (!reachableLayers.Contains(step.TargetLayer) && !unreachableLayers.Contains(step.TargetLayer))
                {
                    unreachableLayers.Add(step.TargetLayer);
                }
            }
        }
        historyList.Reverse();
        return unreachableLayers;
    }

    public void RemoveNullLayerEntries(List<PaintHistoryBase> historyList)
    {
        List<PaintHistoryBase> historyToRemove = new List<PaintHistoryBase>();
        foreach (PaintHistoryBase step in historyList)
        {
            if (step.TargetLayer == null)
            {
                historyToRemove.Add(step);
            }
        }

        // Removal happens in a second pass because changing a List while a foreach enumerates it
        // throws.
        foreach (PaintHistoryBase removed in historyToRemove)
        {
            historyList.Remove(removed);
        }
    }

    //Remove entry data for layer until we come to the layer's nth to last edit, and then insert a starting point
    public void InsertStartingPointAndTrimEarlierEntries(ScanLayer paintLayer, List<PaintHistoryBase> historyList, int insertIndex, int maxUndos, out int removedEarlierSteps)
    {
        // Collects this layer's entries at indices up to insertIndex before inserting, then
        // removes them by reference, so the new starting point takes their place. They are removed
        // even when the layer is not eligible for a starting point, and removedEarlierSteps counts
        // them either way.
        List<PaintHistoryBase> historyToRemove = new List<PaintHistoryBase>();

        int currentEntry = 0;

        foreach (PaintHistoryBase step in historyList)
        {
            if (currentEntry > insertIndex) { break; }
            if (step.TargetLayer == paintLayer)
            {
                historyToRemove.Add(step);
            }
            currentEntry++;
        }

        if (PaintStartingPoint.EligibleForStartingPoint(paintLayer))
        {
            Debug.LogFormat("Inserting new paint history starting point for {0} at index {1}", paintLayer.Settings.Label, insertIndex);
            historyList.Insert(insertIndex, new PaintStartingPoint(paintLayer));
        }

        removedEarlierSteps = historyToRemove.Count;
        Debug.Log("Remove history steps " + removedEarlierSteps);
        foreach (PaintHistoryBase step in historyToRemove)
        {
            historyList.Remove(step);
        }
    }

    public void InsertStartingPoint(ScanLayer paintLayer, List<PaintHistoryBase> historyList, int insertIndex, bool incrementCurrentIndex = true)
    {
        historyList.Insert(insertIndex, new PaintStartingPoint(paintLayer));
        // The increment keeps currentHistoryIndex on the same entry when the insert lands at or
        // before it.
        if (incrementCurrentIndex)
        {
            currentHistoryIndex++;
        }
    }
}
