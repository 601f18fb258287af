using System.Collections;
using UnityEngine;

/// <summary>
/// The compositor. A total update runs the layer stack through the WorkResLoop at the working resolution,
/// producing the mix's output maps; while the user drags a control or paints, tweak updates run the stack
/// at the lower tweaking resolution through the TweakResLoop (or through the WorkResLoop when no
/// downsampling is set). Only one loop runs at a time: a total update asked for while a loop runs is
/// started as soon as the loops are idle.
/// </summary>
public class Mixer : MonoBehaviour
{
    public static Mixer Instance;
    public static bool UsingMetalnessWorkflow;

    /// <summary>
    /// Working resolution in pixels, as picked by CurrentWorkResIndex.
    /// </summary>
    public int WorkingResolution { get; private set; }
    public int CurrentWorkResIndex { get; private set; }
    /// <summary>
    /// Resolution in pixels of tweak updates; PerformanceSettings sets it from the tweaking downsample.
    /// </summary>
    public int TweakingResolution;

    // Index used until a project picks its working resolution (the new-project default).
    private const int startWorkResIndex = 3;

    private bool tweaking;
    private bool tweakTexturesCreated;
    private bool totalUpdatePending;
    private bool pendingRealBlur;
    private Coroutine waitForIdleRoutine;
    private Coroutine releaseTweakTexturesRoutine;

    void Awake()
    {
        Instance = this;
        BlitLoop.WorkResLoop = GameObject.Find("WorkResLoop").GetComponent<BlitLoop>();
        BlitLoop.TweakResLoop = GameObject.Find("TweakResLoop").GetComponent<BlitLoop>();
        SetResolution(startWorkResIndex);
    }

    #region resolution
    /// <summary>
    /// Picks the working resolution of a new or loaded project and sizes the WorkResLoop's maps to it.
    /// </summary>
    public void SelectWorkingResolution(int index)
    {
        SetResolution(index);
        BlitLoop.WorkResLoop.Initialize(index);
    }

    /// <summary>
    /// Switches the mix to the export resolution before an export. With reloadMaps the layers' maps are
    /// reloaded at that resolution (the LayerOrganizer reports loading until done) and their tweaked maps
    /// are made again at it; otherwise only the output maps change size.
    /// </summary>
    public void SwitchToExportResolution(int index, bool reloadMaps)
    {
        SwitchResolution(index, reloadMaps, null);
    }

    /// <summary>
    /// Returns to the working resolution after an export and brings the mix up to date at it.
    /// </summary>
    public void SwitchBackToWorkingResolution(int index, bool reloadMaps)
    {
        if (reloadMaps)
            SwitchResolution(index, true, () => LayerPrePacker.Instance.PrepackAllLayers(true));
        else
        {
            SwitchResolution(index, false, null);
            TotalUpdate();
        }
    }

    private void SwitchResolution(int index, bool reloadMaps, UnityEngine.Events.UnityAction afterReload)
    {
        SetResolution(index);
        BlitLoop.WorkResLoop.Initialize(index);
        if (!reloadMaps)
            return;

        LayerOrganizer organizer = LayerOrganizer.Instance;
        if (organizer.ScanLayers.Count == 0)
        {
            // Nothing to reload: clears the reloading state an exporter may have set.
            organizer.ReloadingMaps = false;
            if (afterReload != null)
                afterReload();
            return;
        }
        // Tweaked maps are only made when missing, so the old-size ones go first.
        foreach (ScanLayer layer in organizer.ScanLayers)
            DropTweakedTextures(layer);
        organizer.StartCoroutine(organizer.ReloadLayerMaps(afterReload));
    }

    private void SetResolution(int index)
    {
        CurrentWorkResIndex = index;
        WorkingResolution = ResolutionHelper.PixelsFromIndex(index);
        int downsample = PerformanceSettings.Instance != null ? PerformanceSettings.Instance.TweakingDownsample : 0;
        TweakingResolution = ResolutionHelper.PixelsFromIndex(index - downsample);
    }

    private static void DropTweakedTextures(ScanLayer layer)
    {
        if (layer.Settings.Type == ScanLayer.LayerType.Paint)
            return;
        Drop(ref layer.TweakedDiffuseAO);
        Drop(ref layer.TweakedAlbedoAO);
        Drop(ref layer.TweakedSpecular);
        Drop(ref layer.TweakedMetalness);
        Drop(ref layer.TweakedNormalsGloss);
        Drop(ref layer.TweakedDisplacement);
        Drop(ref layer.TweakedOpacity);
    }

    private static void Drop(ref RenderTexture texture)
    {
        if (texture != null)
            Destroy(texture);
        texture = null;
    }
    #endregion

    #region total update
    /// <summary>
    /// Remixes the whole stack at the working resolution. Ends a tweak session that is still open.
    /// </summary>
    public void TotalUpdate()
    {
        RequestTotalUpdate(UseHighQualityBlur(false));
    }

    /// <summary>
    /// Remixes with the quality wanted for export.
    /// </summary>
    public void TotalUpdateForExport()
    {
        RequestTotalUpdate(UseHighQualityBlur(true));
    }

    /// <summary>
    /// Remixes with the high-quality blur whatever the blur setting.
    /// </summary>
    public void TotalUpdateForceBlur()
    {
        RequestTotalUpdate(true);
    }

    /// <summary>
    /// Runs when a total update's loop is done: starts the total update asked for meanwhile, or else
    /// refreshes what depends on the finished maps and, once nothing is loading, fades out the stored frame.
    /// </summary>
    public void PostTotalUpdate()
    {
        if (totalUpdatePending)
        {
            if (!AnyLoopRunning())
                RunPendingTotalUpdate();
            return;
        }
        Debug.Log("Mixed " + LayerOrganizer.Instance.ScanLayers.Count + " layers at " + WorkingResolution + " px");
        Singleton<GroundPlanes>.Instance.UpdateBounds();
        if (!LayerOrganizer.Instance.LoadingStuff())
            ViewportFader.Instance.HideStoredFrame();
    }

    /// <summary>
    /// Called by the LayerOrganizer when the last of the layers being added is in the stack.
    /// </summary>
    public void LayerAdded(bool runTotalUpdate)
    {
        if (runTotalUpdate)
            TotalUpdate();
    }

    private void RequestTotalUpdate(bool realBlur)
    {
        EndTweakSession();
        // Before a project sets up the output maps there is nothing to mix into.
        if (!BlitLoop.WorkResLoop.HasTextures)
            return;

        totalUpdatePending = true;
        pendingRealBlur |= realBlur;
        if (!AnyLoopRunning())
            RunPendingTotalUpdate();
        else if (waitForIdleRoutine == null)
            waitForIdleRoutine = StartCoroutine(RunWhenLoopsIdle());
    }

    private IEnumerator RunWhenLoopsIdle()
    {
        while (AnyLoopRunning())
            yield return null;
        waitForIdleRoutine = null;
        if (totalUpdatePending)
            RunPendingTotalUpdate();
    }

    private void RunPendingTotalUpdate()
    {
        bool realBlur = pendingRealBlur;
        totalUpdatePending = false;
        pendingRealBlur = false;
        BlitLoop.WorkResLoop.RunBlitLoop(false, realBlur, PostTotalUpdate);
    }

    private static bool AnyLoopRunning()
    {
        return BlitLoop.WorkResLoop.IsLooping || BlitLoop.TweakResLoop.IsLooping;
    }

    private static bool UseHighQualityBlur(bool exporting)
    {
        return PerformanceSettings.Instance != null && PerformanceSettings.Instance.UseHighQualityBlur(exporting);
    }
    #endregion

    #region tweaking
    /// <summary>
    /// First frame of a drag or a paint stroke: opens a tweak session and mixes at the tweaking resolution.
    /// </summary>
    public void StartTweaking()
    {
        tweaking = true;
        if (UsingTweakLoop() && !tweakTexturesCreated)
        {
            BlitLoop.TweakResLoop.CreateDownsamplingRenderTextures(TweakResIndex());
            tweakTexturesCreated = true;
        }
        RunTweakLoop();
    }

    /// <summary>
    /// Later frames of a drag or stroke. A frame that comes while the previous tweak mix still runs is skipped.
    /// </summary>
    public void Tweaking()
    {
        if (!tweaking)
            StartTweaking();
        else
            RunTweakLoop();
    }

    /// <summary>
    /// End of a drag: the mix is made again at the working resolution.
    /// </summary>
    public void StopTweaking()
    {
        TotalUpdate();
    }

    /// <summary>
    /// End of a paint stroke: as at the end of a drag.
    /// </summary>
    public void PaintStrokeEnded()
    {
        StopTweaking();
    }

    private void RunTweakLoop()
    {
        if (!BlitLoop.WorkResLoop.HasTextures || AnyLoopRunning())
            return;
        if (UsingTweakLoop() && tweakTexturesCreated)
            BlitLoop.TweakResLoop.RunBlitLoop(true, false);
        else
            BlitLoop.WorkResLoop.RunBlitLoop(true, false);
    }

    private bool UsingTweakLoop()
    {
        return TweakingResolution < WorkingResolution;
    }

    private int TweakResIndex()
    {
        return (int)System.Math.Round(System.Math.Log(TweakingResolution / 256.0, 2.0));
    }

    /// <summary>
    /// The tweak loop's pooled maps go back once its last run is done, unless a new session has started.
    /// </summary>
    private void EndTweakSession()
    {
        tweaking = false;
        if (!tweakTexturesCreated || releaseTweakTexturesRoutine != null)
            return;
        if (BlitLoop.TweakResLoop.IsLooping)
            releaseTweakTexturesRoutine = StartCoroutine(ReleaseTweakTexturesWhenIdle());
        else
            ReleaseTweakTextures();
    }

    private IEnumerator ReleaseTweakTexturesWhenIdle()
    {
        while (BlitLoop.TweakResLoop.IsLooping)
            yield return null;
        releaseTweakTexturesRoutine = null;
        if (!tweaking)
            ReleaseTweakTextures();
    }

    private void ReleaseTweakTextures()
    {
        BlitLoop.TweakResLoop.ReleaseDownsamplingRenderTextures();
        tweakTexturesCreated = false;
    }
    #endregion
}
