/*
 * Applies one adjustment layer (surface, liquid, paint, noise or normal generation) onto a target
 * layer's render textures, or onto a BlitLoop's textures, through full-screen shader blits.
 * Requests from LayerToLayerBlit go into a list that one coroutine works through in order. For
 * each entry it waits until no surface or liquid coroutine is running, then dispatches on the
 * adjustment layer's type. Surface and liquid blits run as coroutines that build a temporary mask,
 * expose it as the global _MaskRT and blend each channel into the target. They can pause for a
 * frame before an expensive blur, and they share material instances and global shader properties,
 * so only one of them may be active at a time. Paint, noise and generate blits run at once with no
 * masks or waits. The metalness or specular workflow decides which colour textures are passed on;
 * the other workflow's slots stay null and are skipped.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;


public class LayerBlitter : MonoBehaviour
{

    /// <summary>
    /// Set at the end of Awake; other code reaches this component through it.
    /// </summary>
    public static LayerBlitter Instance;
    /// <summary>
    /// Shader property IDs, looked up once in Awake so each SetFloat or SetTexture call avoids a
    /// string lookup.
    /// </summary>
    private int mask1RTID;
    private int blurredBaseRTID, blurredMipID;
    private int resolutionID, oldAoID, oldHeightID, oldGlossID;
    private int borderFade, borderThreshold, replaceHeight, borderDetails, replaceHeightMip, offsetValue, opacityID;
    private int colorDepthFade, colorDepthFade2, liquidDarken, liquidSurfaceDetail, displacementID, addVectorID, fromAboveID;
    private int opacityMapID, opacityPushID, layerOcclusionID;
    private int moistFadeID, moistThresholdID;
    /// <summary>
    /// Composite format strings; {0} becomes the layer's label when the busy canvas shows progress
    /// during a real blur.
    /// </summary>
    private const string blurNormalsMessage = "Calculating base normals for {0}...";
    private const string blurDisplacementsMessage = "Blurring base displacements for {0}...";

    /// <summary>
    /// Replaced by a new list each time a queue run starts; LayerToLayerBlit appends to it while
    /// that run is in progress.
    /// </summary>
    private List<QueuedLayerToLayerBlit> QueuedLayerToLayerBlits;
    /// <summary>
    /// True from the start of RunLayerToLayerBlitQueue until its last entry is dispatched;
    /// LayerToLayerBlit uses it to choose between appending and starting a new run.
    /// </summary>
    public bool RunningLayerToLayerBlits;

    [Header("Generate Shaders")]
    public Shader GenerateNormals;
    private Material GenerateNormalsMat;

    [Header("Liquid Shaders")]
    public Shader LiquidNormalGloss;
    public Shader LiquidDiffuseAO, LiquidSpecular, LiquidMask, LiquidDisplace;
    /// <summary>
    /// Built once in Awake from the shaders above and reused for every blit, so parameters set for
    /// one layer stay on the material until the next call overwrites them.
    /// </summary>
    private Material LiquidNormalGlossMat, LiquidDiffuseAOMat, LiquidSpecularMat, LiquidMaskMat, LiquidGlossMat, liquidDisplaceMat;
    /// <summary>
    /// Set while a liquid blit coroutine runs; the queue waits on it, and it stays true across any
    /// frames the coroutine yields.
    /// </summary>
    public bool RunningLiquidLayerBlit;

    [Header("Paint Shaders")]
    public Shader ShaderPaintDisplacement;
    public Shader ShaderPaintNormals;
    public Shader PaintBlendNormalRGB, PaintBlendNormalA;
    public Shader PaintBlendMultiplyRGB, PaintBlendMultiplyA;
    public Shader PaintBlendAdditiveRGB, PaintBlendAdditiveA;
    public Shader PaintBlendOverlayRGB, PaintBlendOverlayA;
    private Material MaterialPaintDisplacement, MaterialPaintNormals;
    private Material PaintBlendNormalRGBMat, PaintBlendMultiplyRGBMat, PaintBlendAdditiveRGBMat;
    private Material PaintBlendNormalAMat, PaintBlendMultiplyAMat, PaintBlendAdditiveAMat, PaintBlendOverlayAMat;
    private Material PaintBlendOverlayRGBMat;

    [Header("Surface Shaders")]
    public Shader SurfaceDiffuse;
    public Shader SurfaceSpecular, SurfaceMask;
    public Shader CombineDisplacementFrequencies;
    public Shader SurfaceDisplacementLayer, SurfaceNormalBlur, SurfaceNormalMip, CopyRed, NormalDiscrepancyFix;
    private Material SurfaceDiffuseAlbedoMat, SurfaceSpecularMetalnessMat, SurfaceMaskMat, SurfaceDisplacementLayerMat, SurfaceNormalBlurMat, SurfaceNormalMipMat, NormalDiscrepancyFixMat, combineDisplacementFrequenciesMat, copyRedMaterial;
    /// <summary>
    /// Set while a surface blit coroutine runs; the queue waits on it as it does on the liquid
    /// flag.
    /// </summary>
    public bool RunningSurfaceLayerBlit;

    [Header("Noise Shaders")]
    public Shader MixNoiseNormals;
    public Shader MixNoiseDisplacement;
    private Material MixNoiseNormalsMat, MixNoiseDisplacementMat;

    /// <summary>
    /// For each target layer type, the source layer types allowed to clip to it;
    /// LayerToLayerBlitImplemented reads only these lists.
    /// </summary>
    public List<ScanLayer.LayerType> CanClipToSurface;
    public List<ScanLayer.LayerType> CanClipToObject;
    public List<ScanLayer.LayerType> CanClipToScatter;
    public List<ScanLayer.LayerType> CanClipToAtlas;
    public List<ScanLayer.LayerType> CanClipToSolid;
    public List<ScanLayer.LayerType> CanClipToLiquid;
    public List<ScanLayer.LayerType> CanClipToPaint;
    public List<ScanLayer.LayerType> CanClipToNoise;
    public List<ScanLayer.LayerType> CanClipToGenerateMap;

    /// <summary>
    /// Chooses the paint blend material in BlendPaintedRGB and BlendPaintedA; any value not listed
    /// there falls to the Normal branch.
    /// </summary>
    public enum LayerBlendMode
    {
        Normal,
        Multiply,
        Add,
        Overlay
    }

    /// <summary>
    /// Caches the property IDs and creates one material per assigned shader before publishing
    /// Instance, so every material exists by the time Instance can be used.
    /// </summary>
    void Awake()
    {
        moistFadeID = Shader.PropertyToID("_MoistFade");
        moistThresholdID = Shader.PropertyToID("_MoistThreshold");
        layerOcclusionID = Shader.PropertyToID("_LayerOcclusion");
        opacityPushID = Shader.PropertyToID("_OpacityPush");
        opacityMapID = Shader.PropertyToID("_OpacityMap");
        fromAboveID = Shader.PropertyToID("_FromAbove");
        displacementID = Shader.PropertyToID("_Displacement");
        resolutionID = Shader.PropertyToID("_Resolution");
        oldGlossID = Shader.PropertyToID("_OldGloss");
        oldAoID = Shader.PropertyToID("_OldAO");
        oldHeightID = Shader.PropertyToID("_OldHeight");
        mask1RTID = Shader.PropertyToID("_MaskRT");
        blurredBaseRTID = Shader.PropertyToID("_BlurredBase");
        blurredMipID = Shader.PropertyToID("_BlurredMip");
        replaceHeight = Shader.PropertyToID("_ReplaceHeight");
        borderFade = Shader.PropertyToID("_BorderFade");
        borderThreshold = Shader.PropertyToID("_BorderThreshold");
        borderDetails = Shader.PropertyToID("_BorderDetails");
        replaceHeightMip = Shader.PropertyToID("_ReplaceHeightMip");
        offsetValue = Shader.PropertyToID("_OffsetValue");
        opacityID = Shader.PropertyToID("_Opacity");
        colorDepthFade = Shader.PropertyToID("_ColorDepthFade");
        colorDepthFade2 = Shader.PropertyToID("_ColorDepthFade2");
        liquidDarken = Shader.PropertyToID("_LiquidDarken");
        liquidSurfaceDetail = Shader.PropertyToID("_LiquidSurfaceDetail");
        addVectorID = Shader.PropertyToID("_AddVector");

        MaterialPaintDisplacement = new Material(ShaderPaintDisplacement);
        MaterialPaintNormals = new Material(ShaderPaintNormals);
        PaintBlendNormalRGBMat = new Material(PaintBlendNormalRGB);
        PaintBlendMultiplyRGBMat = new Material(PaintBlendMultiplyRGB);
        PaintBlendAdditiveRGBMat = new Material(PaintBlendAdditiveRGB);
        PaintBlendNormalAMat = new Material(PaintBlendNormalA);
        PaintBlendMultiplyAMat = new Material(PaintBlendMultiplyA);
        PaintBlendAdditiveAMat = new Material(PaintBlendAdditiveA);
        PaintBlendOverlayAMat = new Material(PaintBlendOverlayA);
        PaintBlendOverlayRGBMat = new Material(PaintBlendOverlayRGB);

        LiquidNormalGlossMat = new Material(LiquidNormalGloss);
        LiquidDiffuseAOMat = new Material(LiquidDiffuseAO);
        LiquidSpecularMat = new Material(LiquidSpecular);
        LiquidMaskMat = new Material(LiquidMask);
        liquidDisplaceMat = new Material(LiquidDisplace);

        SurfaceDiffuseAlbedoMat = new Material(SurfaceDiffuse);
        SurfaceSpecularMetalnessMat = new Material(SurfaceSpecular);
        SurfaceMaskMat = new Material(SurfaceMask);
        SurfaceDisplacementLayerMat = new Material(SurfaceDisplacementLayer);
        SurfaceNormalBlurMat = new Material(SurfaceNormalBlur);
        SurfaceNormalMipMat = new Material(SurfaceNormalMip);
        NormalDiscrepancyFixMat = new Material(NormalDiscrepancyFix);
        combineDisplacementFrequenciesMat = new Material(CombineDisplacementFrequencies);
        copyRedMaterial = new Material(CopyRed);

        GenerateNormalsMat = new Material(GenerateNormals);
        MixNoiseNormalsMat = new Material(MixNoiseNormals);
        MixNoiseDisplacementMat = new Material(MixNoiseDisplacement);

        Instance = this;
    }

    /// <summary>
    /// Queues one adjustment-to-target blit, or starts a queue run for it. It returns at once; the
    /// blit itself runs in the coroutine at the end of a frame.
    /// </summary>
    public void LayerToLayerBlit(ScanLayer adjustmentLayer, ScanLayer targetLayer, bool realBlur)
    {
        // Read now and stored in the entry, so a queued blit keeps the tweaking state from the
        // moment it was requested.
        bool tweaking = Singleton<LayerControls>.Instance.tweaking;


        QueuedLayerToLayerBlit newLayerToLayerBlit = new QueuedLayerToLayerBlit();
        newLayerToLayerBlit.AdjustmentLayer = adjustmentLayer;
        newLayerToLayerBlit.TargetLayer = targetLayer;
        newLayerToLayerBlit.Tweaking = tweaking;
        newLayerToLayerBlit.RealBlur = realBlur;
        // A new list and coroutine are started only when no queue is running and nothing is
        // loading. Otherwise the blit is appended to the running queue's list. While loading with
        // no queue running, nothing is queued: every load ends by prepacking all layers, which
        // asks for these blits again.
        if (!RunningLayerToLayerBlits && !LayerOrganizer.Instance.LoadingStuff())
        {
            QueuedLayerToLayerBlits = new List<QueuedLayerToLayerBlit>();
            QueuedLayerToLayerBlits.Add(newLayerToLayerBlit);
            StartCoroutine(RunLayerToLayerBlitQueue());
        }
        else if (RunningLayerToLayerBlits)
        {
            QueuedLayerToLayerBlits.Add(newLayerToLayerBlit);
        }
    }

    /// <summary>
    /// Works through QueuedLayerToLayerBlits in order and clears RunningLayerToLayerBlits when the
    /// list is finished.
    /// </summary>
    IEnumerator RunLayerToLayerBlitQueue()
    {
        RunningLayerToLayerBlits = true;

        // give it one frame to reset its state each frame. Otherwise it will start several iterations of the queue if called multiple times in a single frame
        yield return new WaitForEndOfFrame();

        // Count is read on every pass, so entries appended while the run waits on a coroutine are
        // still processed in this run.
        for (int i = 0; i < QueuedLayerToLayerBlits.Count; i++)
        {
            QueuedLayerToLayerBlit queuedBlit = QueuedLayerToLayerBlits[i];
            // Surface and liquid blits set their flag as soon as they start and keep it set across
            // any frame they yield, so this wait keeps two of them from sharing the materials and
            // the global _MaskRT and _Opacity values.
            while (RunningLiquidLayerBlit || RunningSurfaceLayerBlit)
            {
                Debug.Log("Waiting for other layers to finish");
                yield return new WaitForEndOfFrame();
            }

            // A null layer is logged and skipped, and the rest of the queue still runs.
            if (queuedBlit.AdjustmentLayer != null && queuedBlit.TargetLayer != null)
            {
                Debug.Log("Blitting " + queuedBlit.AdjustmentLayer.Settings.Label + " to " + queuedBlit.TargetLayer.Settings.Label + ", tweaking: " + queuedBlit.Tweaking + ", realBlur: " + queuedBlit.RealBlur);
                // Paint, noise and generate blits finish within this iteration. Surface and liquid
                // blits start coroutines that may still be running when the next entry reaches the
                // wait above.
                switch (queuedBlit.AdjustmentLayer.Settings.Type)
                {
                    case ScanLayer.LayerType.Surface:
                    case ScanLayer.LayerType.Object:
                    case ScanLayer.LayerType.Atlas:
                    case ScanLayer.LayerType.Solid:
                        SurfaceLayerBlit(queuedBlit.AdjustmentLayer, queuedBlit.TargetLayer, queuedBlit.Tweaking, queuedBlit.RealBlur);
                        break;
                    case ScanLayer.LayerType.Liquid:
                        LiquidLayerBlit(queuedBlit.AdjustmentLayer, queuedBlit.TargetLayer, queuedBlit.Tweaking, queuedBlit.RealBlur);
                        break;
                    case ScanLayer.LayerType.Paint:
                        PaintLayerBlit(queuedBlit.AdjustmentLayer, queuedBlit.TargetLayer);
                        break;
                    case ScanLayer.LayerType.Noise:
                        NoiseLayerBlit(queuedBlit.AdjustmentLayer, queuedBlit.TargetLayer);
                        break;
                    // Normal generation uses only the target's own displacement, so the adjustment
                    // layer's data is not passed on.
                    case ScanLayer.LayerType.GenerateMap:
                        GenerateLayerBlit(queuedBlit.TargetLayer);
                        break;
                    // Types with no case here, such as Scatter, are dequeued without any blit.
                    default:
                        break;
                }
            }
            else
            {
                Debug.LogError("Queued layer for blitting is null");
            }

        }

        RunningLayerToLayerBlits = false;
    }

    /// <summary>
    /// Paint targets keep their displacement and normals in the separate paint textures, so those
    /// are chosen instead of the regular tweaked maps.
    /// </summary>
    public void GenerateLayerBlit(ScanLayer targetLayer)
    {
        if (targetLayer.Settings.Type == ScanLayer.LayerType.Paint)
        {
            GenerateLayerBlit(targetLayer.TweakedDisplacementPaint, targetLayer.TweakedNormalsPaint);
        }
        else
        {
            GenerateLayerBlit(targetLayer.TweakedDisplacement, targetLayer.TweakedNormalsGloss);
        }
    }

    public void GenerateLayerBlit(BlitLoop targetLoop)
    {
        GenerateLayerBlit(targetLoop.DisplaceRT, targetLoop.NormalsRT);
    }

    /// <summary>
    /// Rebuilds the normals texture from the displacement texture in a single pass. If either
    /// texture is null or destroyed, nothing happens.
    /// </summary>
    void GenerateLayerBlit(RenderTexture tDisplace, RenderTexture tNormalsGloss)
    {
        if (tDisplace && tNormalsGloss)
        {
            // The shader gets the displacement width as _Resolution, so a 1024-wide map passes
            // 1024.
            GenerateNormalsMat.SetInt(resolutionID, tDisplace.width);
            Graphics.Blit(tDisplace, tNormalsGloss, GenerateNormalsMat);
        }
    }

    /// <summary>
    /// Picks the target's textures for the active workflow and starts the liquid coroutine with
    /// renderToLoop false. Paint targets are rejected with an error and get no blit.
    /// </summary>
    public void LiquidLayerBlit(ScanLayer liquidLayer, ScanLayer targetLayer, bool tweaking, bool realBlur)
    {
        if (targetLayer.Settings.Type == ScanLayer.LayerType.Paint)
        {
            Debug.LogError("Clipping to paint layers is not implemented");
        }
        else if (Mixer.UsingMetalnessWorkflow)
        {
            StartCoroutine(LiquidLayerBlit(liquidLayer, targetLayer.TweakedDisplacement, targetLayer.TweakedNormalsGloss, targetLayer.TweakedAlbedoAO, null,null, targetLayer.TweakedMetalness, tweaking, realBlur, false));
        } else
        {
            StartCoroutine(LiquidLayerBlit(liquidLayer, targetLayer.TweakedDisplacement, targetLayer.TweakedNormalsGloss, null, targetLayer.TweakedDiffuseAO, targetLayer.TweakedSpecular, null, tweaking, realBlur, false));
        }
    }

    /// <summary>
    /// Same as the ScanLayer overload, but writes into the BlitLoop textures. Paint targets are not
    /// checked here.
    /// </summary>
    public void LiquidLayerBlit(ScanLayer liquidLayer, BlitLoop targetLoop, bool tweaking, bool realBlur)
    {
        if (Mixer.UsingMetalnessWorkflow)
        {
            StartCoroutine(LiquidLayerBlit(liquidLayer, targetLoop.DisplaceRT, targetLoop.NormalsRT, targetLoop.AlbedoRT, null, null, targetLoop.MetalnessRT, tweaking, realBlur, true));
        }
        else
        {
            StartCoroutine(LiquidLayerBlit(liquidLayer, targetLoop.DisplaceRT, targetLoop.NormalsRT, null, targetLoop.DiffuseRT, targetLoop.SpecularRT, null, tweaking, realBlur, true));
        }
    }

    /// <summary>
    /// Blends a liquid layer over the target in this order: mask, colour, specular or metalness,
    /// displacement, normals. Displacement must be written before normals, because the normal pass
    /// may rebuild normals from the blurred displacement.
    /// </summary>
    IEnumerator LiquidLayerBlit(ScanLayer layer, RenderTexture tDisplacement, RenderTexture tNormalsGloss, RenderTexture tAlbedoAO=null, RenderTexture tDiffuseAO=null, RenderTexture tSpecular=null, RenderTexture tMetalness=null, bool tweaking=true, bool realBlur=false, bool renderToLoop=true)
    {
        RunningLiquidLayerBlit = true;

        // Sets the global _Opacity, which the liquid passes read, so a later layer's blit
        // overwrites it.
        Shader.SetGlobalFloat(opacityID, layer.Settings.Opacity);

        // The mask is a square texture, sized by the tweaking or working resolution rather than by
        // the target.
        int maskResolution = MixResolution(tweaking);

        LiquidMaskMat.SetTexture(oldHeightID, tDisplacement);
        LiquidMaskMat.SetFloat(borderThreshold, layer.Settings.Blend.Amount);
        LiquidMaskMat.SetFloat(borderFade, layer.Settings.Blend.BorderRadius);
        // The moist band starts at the blend amount plus the moist amount. For example, an amount
        // of 0.4 with a moist amount of 0.1 gives a threshold of 0.5.
        LiquidMaskMat.SetFloat(moistThresholdID, layer.Settings.Liquid.MoistAmount + layer.Settings.Blend.Amount);
        LiquidMaskMat.SetFloat(moistFadeID, layer.Settings.Liquid.MoistBorder);

        // Temporary texture. It stays in use as the global _MaskRT through all passes below and is
        // released only after the normal pass.
        RenderTexture mask1 = NewTempMask(maskResolution);

        // The mask is built from the liquid layer's displacement against the target's old height,
        // which is set on LiquidMaskMat just above.
        Graphics.Blit(layer.TweakedDisplacement, mask1, LiquidMaskMat);
        Shader.SetGlobalTexture(mask1RTID, mask1);

        // Both colour passes use one material setup, so it is set once when either colour target
        // exists. Only one of them is non-null in a given workflow.
        if (tDiffuseAO != null || tAlbedoAO != null)
        {
            LiquidDiffuseAOMat.SetTexture(displacementID, layer.TweakedDisplacement);
            LiquidDiffuseAOMat.SetTexture(oldHeightID, tDisplacement);
            LiquidDiffuseAOMat.SetTexture(oldGlossID, tNormalsGloss);
            LiquidDiffuseAOMat.SetFloat(borderThreshold, layer.Settings.Blend.Amount);
            LiquidDiffuseAOMat.SetFloat(colorDepthFade, layer.Settings.Liquid.SurfaceTurbidity);
            LiquidDiffuseAOMat.SetFloat(colorDepthFade2, layer.Settings.Liquid.DepthTurbidity);
            LiquidDiffuseAOMat.SetFloat(liquidDarken, layer.Settings.Liquid.Darken);

            if (tDiffuseAO != null)
            {
                TextureHelper.BlitReadingFromDestination(layer.TweakedDiffuseAO, tDiffuseAO, LiquidDiffuseAOMat);
            }

            if (tAlbedoAO != null)
            {
                TextureHelper.BlitReadingFromDestination(layer.TweakedAlbedoAO, tAlbedoAO, LiquidDiffuseAOMat);
            }


        }
        // The liquid specular material is used for both specular and metalness targets; only one
        // is non-null for a workflow.
        if (tSpecular != null)
        {
            Graphics.Blit(layer.TweakedSpecular, tSpecular, LiquidSpecularMat);
        }
        if (tMetalness != null)
        {

            Graphics.Blit(layer.TweakedMetalness, tMetalness, LiquidSpecularMat);
        }

        // Stays null unless a real blur runs. The normal pass checks for null to decide whether to
        // build blurred normals.
        RenderTexture blurredBaseDisplacement = null;
        bool showProgress = false;
        if (tDisplacement)
        {
            // BlurStep can return a negative mip; the check below then skips the real blur even
            // when BlurUnderlying is above zero.
            int blurStep = BlurStep(layer.Settings, realBlur, tDisplacement.width);
            bool useRealDisplacementBlur = layer.Settings.Blend.BlurUnderlying > 0 && realBlur && blurStep >= 0;
            if (useRealDisplacementBlur)
            {
                // The status text is shown first, and the coroutine yields one frame so it can
                // appear before the blur, which can take a while, stalls the frame.
                Singleton<BusyCanvas>.Instance.SmallStatic(string.Format(blurDisplacementsMessage, layer.Settings.Label));
                yield return new WaitForEndOfFrame();
                showProgress = true;

                // Blurs a temporary copy of the target's current displacement. The shader then
                // reads the copy at mip 0, because the blur has already been applied.
                blurredBaseDisplacement = TextureHelper.BlurTemporary(tDisplacement, blurStep, tDisplacement.format);

                liquidDisplaceMat.SetTexture(blurredBaseRTID, blurredBaseDisplacement);
                liquidDisplaceMat.SetFloat(replaceHeightMip, 0);
            }
            else
            {
                liquidDisplaceMat.SetTexture(blurredBaseRTID, tDisplacement);
                int blurredMip = BlurStep(layer.Settings, false, tDisplacement.width);
                liquidDisplaceMat.SetFloat(replaceHeightMip, blurredMip);
            }

            liquidDisplaceMat.SetFloat(borderThreshold, layer.Settings.Blend.Amount);
            liquidDisplaceMat.SetFloat(borderFade, layer.Settings.Blend.BorderRadius);

            // Written onto the target displacement in place, so the normal pass below sees the
            // liquid's new heights.
            TextureHelper.BlitReadingFromDestination(layer.TweakedDisplacement, tDisplacement, liquidDisplaceMat);
        }

        if (tNormalsGloss != null)
        {
            Material normalMat = LiquidNormalGlossMat;

            normalMat.SetFloat(offsetValue, layer.Settings.Liquid.MoistGloss);
            normalMat.SetFloat(borderFade, layer.Settings.Liquid.MoistBorder);
            normalMat.SetFloat(liquidSurfaceDetail, layer.Settings.Liquid.SurfaceDetail);
            // Normals for the blurred base are derived from the blurred displacement, so both maps
            // blend over the same smoothed base.
            if (blurredBaseDisplacement != null)
            {
                Singleton<BusyCanvas>.Instance.SmallStatic(string.Format(blurNormalsMessage, layer.Settings.Label));
                yield return new WaitForEndOfFrame();
                showProgress = true;

                // Temporary texture sized and formatted like the target normals; it is released
                // right after this blend.
                RenderTexture blurredBaseNormals = RenderTexture.GetTemporary(tNormalsGloss.width, tNormalsGloss.height, 0, tNormalsGloss.format);
                TextureHelper.NormalsFromDisplacement(blurredBaseDisplacement, ref blurredBaseNormals, 1, false);

                normalMat.SetFloat(replaceHeightMip, 0);
                normalMat.SetTexture(blurredBaseRTID, blurredBaseNormals);
                TextureHelper.BlitReadingFromDestination(layer.TweakedNormalsGloss, tNormalsGloss, normalMat);

                RenderTexture.ReleaseTemporary(blurredBaseNormals);
            }
            else
            {
                // Without a real blur, the target normals are their own base, read at the mip
                // level from BlurStep.
                int blurredMip = BlurStep(layer.Settings, false, tNormalsGloss.width);
                normalMat.SetFloat(replaceHeightMip, blurredMip);
                normalMat.SetTexture(blurredBaseRTID, tNormalsGloss);
                TextureHelper.BlitReadingFromDestination(layer.TweakedNormalsGloss, tNormalsGloss, normalMat);
            }
        }

        // Released only after the last pass that may read the global _MaskRT.
        RenderTexture.ReleaseTemporary(mask1);


        if (blurredBaseDisplacement != null)
        {
            RenderTexture.ReleaseTemporary(blurredBaseDisplacement);
        }

        // The busy message is cleared only if one of the blur branches showed it.
        if (showProgress)
        {
            Singleton<BusyCanvas>.Instance.SmallInstaKill();
        }

        // Cleared last, so the queue only moves on once every pass and release above has finished.
        RunningLiquidLayerBlit = false;
    }

    /// <summary>
    /// Chooses target textures for the active workflow. Slots for the other workflow are passed as
    /// null, so their channels are skipped.
    /// </summary>
    public void PaintLayerBlit(ScanLayer paintLayer, ScanLayer target)
    {
        if (Mixer.UsingMetalnessWorkflow)
        {
            PaintLayerBlit(paintLayer, target.TweakedDisplacement, target.TweakedNormalsGloss, null, null, target.TweakedAlbedoAO, target.TweakedMetalness);
        } else
        {
            PaintLayerBlit(paintLayer, target.TweakedDisplacement, target.TweakedNormalsGloss, target.TweakedDiffuseAO, target.TweakedSpecular);
        }
    }

    public void PaintLayerBlit(ScanLayer paintLayer, BlitLoop target)
    {
        if (Mixer.UsingMetalnessWorkflow)
        {
            PaintLayerBlit(paintLayer, target.DisplaceRT, target.NormalsRT, null, null, target.AlbedoRT, target.MetalnessRT);
        } else
        {
            PaintLayerBlit(paintLayer, target.DisplaceRT, target.NormalsRT, target.DiffuseRT, target.SpecularRT);
        }
    }

    /// <summary>
    /// Blends each active channel of a paint layer into the matching target texture straight away,
    /// with no mask and no waiting.
    /// </summary>
    public void PaintLayerBlit(ScanLayer sLayer, RenderTexture tDisplacement, RenderTexture tNormalsGloss, RenderTexture tDiffuseAo=null, RenderTexture tSpecular=null, RenderTexture tAlbedoAO=null, RenderTexture tMetalness=null)
    {
        float opacity = sLayer.Settings.Opacity;

        // A channel counts only if it has a source texture, is visible and has opacity above zero;
        // a missing target texture skips it too.
        bool albedoActive = sLayer.SourceAlbedo &&  sLayer.Settings.AlbedoChannel.Visible && sLayer.Settings.AlbedoChannel.Opacity > 0;
        bool diffuseActive = sLayer.SourceDiffuse &&  sLayer.Settings.DiffuseChannel.Visible && sLayer.Settings.DiffuseChannel.Opacity > 0;
        bool metalnessActive = sLayer.SourceMetalness &&  sLayer.Settings.MetalnessChannel.Visible && sLayer.Settings.MetalnessChannel.Opacity > 0;
        bool specularActive = sLayer.SourceSpecular &&  sLayer.Settings.SpecularChannel.Visible && sLayer.Settings.SpecularChannel.Opacity > 0;
        bool glossActive = sLayer.SourceGloss &&  sLayer.Settings.GlossChannel.Visible && sLayer.Settings.GlossChannel.Opacity > 0;
        bool displacementActive = sLayer.SourceDisplacement &&  sLayer.Settings.DisplacementChannel.Visible && sLayer.Settings.DisplacementChannel.Opacity > 0;

        // Displacement paint runs only when a normals target also exists, because painted normals
        // are blended together with the heights.
        if (displacementActive && tDisplacement && tNormalsGloss)
        {
            // A tweaked paint texture is used when one exists; otherwise the untouched source is
            // used. The same choice is made for every channel below.
            RenderTexture sDisplace = sLayer.TweakedDisplacementPaint ? sLayer.TweakedDisplacementPaint : sLayer.SourceDisplacement;

            // The displacement opacity also includes the channel Intensity divided by 100 and
            // LayerPrePacker.StandardHeight; the normals pass below leaves this factor out.
            float heightMultiplier = 1 / LayerPrePacker.StandardHeight * sLayer.Settings.DisplacementChannel.Intensity / 100f;

            // Layer and channel opacities multiply, so 0.8 and 0.5 give 0.4.
            float newOpacity = opacity * sLayer.Settings.DisplacementChannel.Opacity;

            Material displaceMat = MaterialPaintDisplacement;
            displaceMat.SetFloat(opacityID, newOpacity * heightMultiplier);
            Graphics.Blit(sDisplace, tDisplacement, displaceMat);

            if (tNormalsGloss)
            {
  
                // Painted normals follow painted displacement, using the same opacity without the
                // height factor.
                RenderTexture sNormal = sLayer.TweakedNormalsPaint ? sLayer.TweakedNormalsPaint : sLayer.SourceNormals;
                Material normalMat = MaterialPaintNormals;
                normalMat.SetFloat(opacityID, newOpacity);
                TextureHelper.BlitReadingFromDestination(sNormal, tNormalsGloss, normalMat);
            }
        }

        // Gloss is blended through the A-variant materials into the normals/gloss target.
        if (glossActive && tNormalsGloss)
        {    
            RenderTexture sGloss = sLayer.TweakedGlossPaint ? sLayer.TweakedGlossPaint : sLayer.SourceGloss;

            LayerBlendMode blendMode = sLayer.Settings.GlossChannel.BlendMode;
            float newOpacity = opacity * sLayer.Settings.GlossChannel.Opacity;
            BlendPaintedA(sGloss, tNormalsGloss, newOpacity, blendMode);
        }

        // In the specular workflow tAlbedoAO is null, so this channel is skipped; diffuse and
        // specular are skipped the same way in the metalness workflow.
        if (albedoActive && tAlbedoAO)
        {
            RenderTexture sAlbedo = sLayer.TweakedAlbedoPaint ? sLayer.TweakedAlbedoPaint : sLayer.SourceAlbedo;

            float newOpacity = opacity * sLayer.Settings.AlbedoChannel.Opacity;
            LayerBlendMode blendMode = sLayer.Settings.AlbedoChannel.BlendMode;
            BlendPaintedRGB(sAlbedo, tAlbedoAO, newOpacity, blendMode);
        }

        if (metalnessActive && tMetalness)
        {
            RenderTexture sMetalness = sLayer.TweakedMetalnessPaint ? sLayer.TweakedMetalnessPaint : sLayer.SourceMetalness;

            LayerBlendMode blendMode = sLayer.Settings.MetalnessChannel.BlendMode;

            float newOpacity = opacity * sLayer.Settings.MetalnessChannel.Opacity;
            BlendPaintedRGB(sMetalness, tMetalness, newOpacity, blendMode);
        }

        if (diffuseActive && tDiffuseAo)
        {
            RenderTexture sDiffuse = sLayer.TweakedDiffusePaint ? sLayer.TweakedDiffusePaint : sLayer.SourceDiffuse;
            float newOpacity = opacity * sLayer.Settings.DiffuseChannel.Opacity;

            LayerBlendMode blendMode = sLayer.Settings.DiffuseChannel.BlendMode;
            BlendPaintedRGB(sDiffuse, tDiffuseAo, newOpacity, blendMode);
        }

        if (specularActive && tSpecular)
        {
            RenderTexture sSpecular = sLayer.TweakedSpecularPaint ? sLayer.TweakedSpecularPaint : sLayer.SourceSpecular;

            LayerBlendMode blendMode = sLayer.Settings.SpecularChannel.BlendMode;

            float newOpacity = opacity * sLayer.Settings.SpecularChannel.Opacity;
            BlendPaintedRGB(sSpecular, tSpecular, newOpacity, blendMode);
        }
    }

    /// <summary>
    /// Blends a painted single channel with the A-variant material for the mode. Each case sets
    /// opacity on its own material before the blit.
    /// </summary>
    void BlendPaintedA(RenderTexture sourceTex, RenderTexture destinationTex, float opacity, LayerBlendMode blendMode)
    {
        switch (blendMode)
        {
            case LayerBlendMode.Overlay:
                Material overlayMat = PaintBlendOverlayAMat;
                overlayMat.SetFloat(opacityID, opacity);
                // Every destination texture can be fed back to the same shader to update values, except for blend modes that add to the texture.
                TextureHelper.BlitReadingFromDestination(sourceTex, destinationTex, overlayMat);
                break;
            // Add and Multiply use a plain blit; Overlay and Normal go through
            // BlitReadingFromDestination.
            case LayerBlendMode.Add:
                Material additiveMat = PaintBlendAdditiveAMat;
                additiveMat.SetFloat(opacityID, opacity);
                Graphics.Blit(sourceTex, destinationTex, additiveMat);
                break;
            case LayerBlendMode.Multiply:
                Material multiplyMat = PaintBlendMultiplyAMat;
                multiplyMat.SetFloat(opacityID, opacity);
                Graphics.Blit(sourceTex, destinationTex, multiplyMat);
                break;
            default:
                Material normalMat = PaintBlendNormalAMat;
                normalMat.SetFloat(opacityID, opacity);
                TextureHelper.BlitReadingFromDestination(sourceTex, destinationTex, normalMat);
                break;
        }
    }

    /// <summary>
    /// RGB version of BlendPaintedA. Here only Overlay reads from the destination; the Normal mode
    /// also uses a plain blit.
    /// </summary>
    void BlendPaintedRGB(RenderTexture sourceTex, RenderTexture destinationTex, float opacity, LayerBlendMode blendMode)
    {
        switch (blendMode)
        {
            case LayerBlendMode.Overlay:
                Material overlayRGBMat = PaintBlendOverlayRGBMat;
                overlayRGBMat.SetFloat(opacityID, opacity);
                TextureHelper.BlitReadingFromDestination(sourceTex, destinationTex, overlayRGBMat);
                break;

            case LayerBlendMode.Add:
                Material additiveRGBMat = PaintBlendAdditiveRGBMat;
                additiveRGBMat.SetFloat(opacityID, opacity);
                Graphics.Blit(sourceTex, destinationTex, additiveRGBMat);
                break;
            case LayerBlendMode.Multiply:
                Material multiplyRGBMat = PaintBlendMultiplyRGBMat;
                multiplyRGBMat.SetFloat(opacityID, opacity);
                Graphics.Blit(sourceTex, destinationTex, multiplyRGBMat);
                break;
            default:
                Material normalRGBMat = PaintBlendNormalRGBMat;
                normalRGBMat.SetFloat(opacityID, opacity);
                Graphics.Blit(sourceTex, destinationTex, normalRGBMat);
                break;
        }
    }

    /// <summary>
    /// Starts the surface coroutine on the target's tweaked textures for the active workflow.
    /// firstActiveInLoop is always false here, so the full masked blend runs.
    /// </summary>
    public void SurfaceLayerBlit(ScanLayer layer, ScanLayer targetLayer, bool tweaking, bool realBlur)
    {
        if (Mixer.UsingMetalnessWorkflow)
        {
            StartCoroutine(SurfaceLayerBlit(layer, targetLayer.TweakedDisplacement, targetLayer.TweakedNormalsGloss, null, null, targetLayer.TweakedAlbedoAO, targetLayer.TweakedMetalness, tweaking, realBlur, false, false));
        } else
        {
            StartCoroutine(SurfaceLayerBlit(layer, targetLayer.TweakedDisplacement, targetLayer.TweakedNormalsGloss, targetLayer.TweakedDiffuseAO, targetLayer.TweakedSpecular, null, null, tweaking, realBlur, false, false));
        }
    }

    /// <summary>
    /// BlitLoop version. With firstActiveInLoop set, the layer's maps are copied straight over the
    /// loop textures.
    /// </summary>
    public void SurfaceLayerBlit(ScanLayer layer, BlitLoop targetLoop,  bool tweaking, bool realBlur, bool firstActiveInLoop=false)
    {
        if (Mixer.UsingMetalnessWorkflow)
        {
            StartCoroutine(SurfaceLayerBlit(layer, targetLoop.DisplaceRT, targetLoop.NormalsRT, null, null, targetLoop.AlbedoRT, targetLoop.MetalnessRT, tweaking, realBlur, firstActiveInLoop, true));
        } else
        {
            StartCoroutine(SurfaceLayerBlit(layer, targetLoop.DisplaceRT, targetLoop.NormalsRT, targetLoop.DiffuseRT, targetLoop.SpecularRT, null, null, tweaking, realBlur, firstActiveInLoop, true));
        }
    }

    /// <summary>
    /// Blends a surface-like layer into the target textures. It builds a mask, blends the colour
    /// channels, updates displacement and then normals, and finally corrects the normals against
    /// the new heights. If firstActiveInLoop is set, every channel is copied instead of blended.
    /// </summary>
    public IEnumerator SurfaceLayerBlit(ScanLayer layer, RenderTexture tDisplacement, RenderTexture tNormalsGloss, RenderTexture tDiffuseAO = null, RenderTexture tSpecular = null, RenderTexture tAlbedoAO = null, RenderTexture tMetalness=null, bool tweaking=true, bool realBlur=false, bool firstActiveInLoop = false, bool renderToLoop = true)
    {
        // Set before the first yield, so the queue's wait sees it even while a blur is pending.
        RunningSurfaceLayerBlit = true;

        // The first active layer goes in at full opacity, so it replaces the loop's contents
        // rather than mixing with them.
        Shader.SetGlobalFloat(opacityID, firstActiveInLoop ? 1f : layer.Settings.Opacity);

        // The first layer needs no real mask: a 1x1 texture filled with white gives full coverage
        // everywhere.
        int maskResolution = firstActiveInLoop ? 1 : MixResolution(tweaking);
        RenderTexture mask1 = NewTempMask(maskResolution);
        RenderTexture mask2 = null;



        // Each branch ends by setting mask1 as the global _MaskRT before any channel pass runs.
        if (firstActiveInLoop)
        {
            TextureHelper.FlattenRenderTexture(mask1, Color.white);
            Shader.SetGlobalTexture(mask1RTID, mask1);
        }

        else
        {
            // Masked style takes the red channel of the layer's opacity texture directly as its
            // mask, with no height comparison.
            if (layer.Settings.Blend.LayerStyle == ScanLayer.LayerStyle.Masked)
            {
                Graphics.Blit(layer.TweakedOpacity, mask1, copyRedMaterial);
                Shader.SetGlobalTexture(mask1RTID, mask1);
            }
            else
            {
                // The mask compares the layer's displacement with the target's current height and
                // occlusion, so it must be built before the channel passes below change the
                // target.
                SurfaceMaskMat.SetTexture(opacityMapID, layer.TweakedOpacity);
                SurfaceMaskMat.SetFloat(opacityPushID, OpacityPushStrength(layer));
                SurfaceMaskMat.SetTexture(layerOcclusionID, Mixer.UsingMetalnessWorkflow ? layer.TweakedAlbedoAO : layer.TweakedDiffuseAO);
                SurfaceMaskMat.SetFloat(borderDetails, layer.Settings.Blend.BorderDetails);
                SurfaceMaskMat.SetTexture(oldAoID, Mixer.UsingMetalnessWorkflow ? tAlbedoAO : tDiffuseAO);
                SurfaceMaskMat.SetFloat(borderFade, layer.Settings.Blend.BorderRadius);
                SurfaceMaskMat.SetTexture(oldHeightID, tDisplacement);
                SurfaceMaskMat.SetFloat(replaceHeight, layer.Settings.Blend.UseUnderlying);
                // Slopes and Overhangs differ only in the sign of the threshold and the _FromAbove
                // flag; for other styles both values stay as the material last held them.
                if (layer.Settings.Blend.LayerStyle == ScanLayer.LayerStyle.Slopes)
                {
                    SurfaceMaskMat.SetFloat(borderThreshold, layer.Settings.Blend.Amount);

                    SurfaceMaskMat.SetFloat(fromAboveID, 0);
                }
                else if (layer.Settings.Blend.LayerStyle == ScanLayer.LayerStyle.Overhangs)
                {
                    SurfaceMaskMat.SetFloat(borderThreshold, -layer.Settings.Blend.Amount);

                    SurfaceMaskMat.SetFloat(fromAboveID, 1);
                }

                Graphics.Blit(layer.TweakedDisplacement, mask1, SurfaceMaskMat);
                Shader.SetGlobalTexture(mask1RTID, mask1);
            }
        }

        // Colour passes read the global _MaskRT and _Opacity set above; for the first layer they
        // are plain copies.
        if (tAlbedoAO)
        {
            if (firstActiveInLoop)
            {
                Graphics.Blit(layer.TweakedAlbedoAO, tAlbedoAO);
            }
            else
            {
                TextureHelper.BlitReadingFromDestination(layer.TweakedAlbedoAO, tAlbedoAO, SurfaceDiffuseAlbedoMat);
            }
        }

        if (tMetalness)
        {
            if (firstActiveInLoop)
            {
                Graphics.Blit(layer.TweakedMetalness, tMetalness);
            }
            else
            {
                Graphics.Blit(layer.TweakedMetalness, tMetalness, SurfaceSpecularMetalnessMat);
            }
        }

        if (tDiffuseAO)
        {
            if (firstActiveInLoop)
            {
                Graphics.Blit(layer.TweakedDiffuseAO, tDiffuseAO);
            }
            else
            {
                TextureHelper.BlitReadingFromDestination(layer.TweakedDiffuseAO, tDiffuseAO, SurfaceDiffuseAlbedoMat);
            }
        }

        if (tSpecular)
        {
            if (firstActiveInLoop)
            {
                Graphics.Blit(layer.TweakedSpecular, tSpecular);
            }
            else
            {
                Graphics.Blit(layer.TweakedSpecular, tSpecular, SurfaceSpecularMetalnessMat);
            }
        }

        // Stays null unless the real blur runs. The normals section below checks it to choose
        // between the blurred-normals material and the mip material.
        RenderTexture blurredBaseDisplacement = null;
        bool showProgress = false;
        if (tDisplacement)
        {
            if (firstActiveInLoop)
            {
                Graphics.Blit(layer.TweakedDisplacement, tDisplacement);
            }
            else
            {
                int blurStep = BlurStep(layer.Settings, realBlur, tDisplacement.width);
                // A real blur also needs UseUnderlying above zero. Without it there is no
                // underlying height to replace, so the cheaper mip path is used.
                bool useRealDisplacementBlur = layer.Settings.Blend.BlurUnderlying > 0 && layer.Settings.Blend.UseUnderlying > 0 && !firstActiveInLoop && realBlur && blurStep > -1;
                if (useRealDisplacementBlur)
                {
                    Singleton<BusyCanvas>.Instance.SmallStatic(string.Format(blurDisplacementsMessage, layer.Settings.Label));
                    yield return new WaitForEndOfFrame();
                    showProgress = true;

                    // The blur copies the target displacement before UpdateDisplacementMap
                    // overwrites it, so the base still holds the heights from before this layer.
                    blurredBaseDisplacement = TextureHelper.BlurTemporary(tDisplacement, blurStep, tDisplacement.format);

                    UpdateDisplacementMap(layer, layer.TweakedDisplacement, tDisplacement, blurredBaseDisplacement);
                }
                else
                {
                    UpdateDisplacementMap(layer, layer.TweakedDisplacement, tDisplacement);
                }
            }
        }

        if (tNormalsGloss)
        {
            if (firstActiveInLoop)
            {
                Graphics.Blit(layer.TweakedNormalsGloss, tNormalsGloss);
            }
            else
            {
                Material normalMat;
                // blurredBaseDisplacement is set only on the real-blur path above, so this branch
                // runs only when displacement was also blurred.
                if (blurredBaseDisplacement != null)
                {
                    Singleton<BusyCanvas>.Instance.SmallStatic(string.Format(blurNormalsMessage, layer.Settings.Label));
                    yield return new WaitForEndOfFrame();
                    showProgress = true;

                    // Sized from the displacement target but using the normals format; it is
                    // released right after the blend.
                    RenderTexture blurredBaseNormals = RenderTexture.GetTemporary(tDisplacement.width, tDisplacement.height, 0, tNormalsGloss.format);
                    TextureHelper.NormalsFromDisplacement(blurredBaseDisplacement, ref blurredBaseNormals, 1, false);

                    normalMat = SurfaceNormalBlurMat;

                    normalMat.SetFloat(replaceHeight, layer.Settings.Blend.UseUnderlying);
                    normalMat.SetTexture(blurredBaseRTID, blurredBaseNormals);
                    TextureHelper.BlitReadingFromDestination(layer.TweakedNormalsGloss, tNormalsGloss, normalMat);

                    RenderTexture.ReleaseTemporary(blurredBaseNormals);
                }
                else
                {
                    normalMat = SurfaceNormalMipMat;
                    // Mathf.Max clamps a negative BlurStep to mip 0, so small textures or low blur
                    // values read the base at full resolution.
                    normalMat.SetFloat(replaceHeightMip, Mathf.Max(0,BlurStep(layer.Settings, false, tNormalsGloss.width)));
                    normalMat.SetFloat(replaceHeight, layer.Settings.Blend.UseUnderlying);
                    TextureHelper.BlitReadingFromDestination(layer.TweakedNormalsGloss, tNormalsGloss, normalMat);
                }
            }
            // Runs after displacement has been written. Normals rebuilt from the final heights are
            // blended in using the layer's opacity map, so the normals match the new surface. This
            // also runs for the first active layer.
            if (tDisplacement && layer.TweakedOpacity)
            {
                // Temporary texture with the same descriptor as the normals target; it is released
                // after the one blit.
                RenderTexture reconstructedNormals = RenderTexture.GetTemporary(tNormalsGloss.descriptor);

                TextureHelper.NormalsFromDisplacement(tDisplacement, ref reconstructedNormals, 1, false);
                NormalDiscrepancyFixMat.SetTexture(opacityMapID, layer.TweakedOpacity);
                Graphics.Blit(reconstructedNormals, tNormalsGloss, NormalDiscrepancyFixMat);

                RenderTexture.ReleaseTemporary(reconstructedNormals);
            }
        }


        if (blurredBaseDisplacement != null)
        {
            RenderTexture.ReleaseTemporary(blurredBaseDisplacement);
        }

        // Released only after every pass that may read the global _MaskRT.
        RenderTexture.ReleaseTemporary(mask1);

        if (mask2 != null)
        {
            RenderTexture.ReleaseTemporary(mask2);
        }

        // Cleared only if a blur branch showed the busy message.
        if (showProgress)
        {
            Singleton<BusyCanvas>.Instance.SmallInstaKill();
        }

        RunningSurfaceLayerBlit = false;
    }

    /// <summary>
    /// Noise with zero or negative amplitude adds nothing, so it is skipped. Paint targets receive
    /// the noise in their paint textures.
    /// </summary>
    public void NoiseLayerBlit(ScanLayer noiseLayer, ScanLayer targetLayer)
    {
        if (noiseLayer.Settings.Noise.Amplitude > 0)
        {
            // The tweaked maps are used when they exist; otherwise the source maps are used.
            RenderTexture sDisplacement = noiseLayer.TweakedDisplacement ? noiseLayer.TweakedDisplacement : noiseLayer.SourceDisplacement;
            RenderTexture sNormals = noiseLayer.TweakedNormalsGloss ? noiseLayer.TweakedNormalsGloss : noiseLayer.SourceNormals;

            if (targetLayer.Settings.Type == ScanLayer.LayerType.Paint)
            {
                NoiseLayerBlit(sDisplacement, sNormals, targetLayer.TweakedDisplacementPaint, targetLayer.TweakedNormalsPaint);
            }
            else
            {
                NoiseLayerBlit(sDisplacement, sNormals, targetLayer.TweakedDisplacement, targetLayer.TweakedNormalsGloss);
            }
        }
    }

    /// <summary>
    /// BlitLoop version; the loop textures receive the noise whatever type the target layer is.
    /// </summary>
    public void NoiseLayerBlit(ScanLayer noiseLayer, BlitLoop targetLoop)
    {
        if (noiseLayer.Settings.Noise.Amplitude > 0)
        {
            RenderTexture sDisplacement = noiseLayer.TweakedDisplacement ? noiseLayer.TweakedDisplacement : noiseLayer.SourceDisplacement;
            RenderTexture sNormals = noiseLayer.TweakedNormalsGloss ? noiseLayer.TweakedNormalsGloss : noiseLayer.SourceNormals;

            NoiseLayerBlit(sDisplacement, sNormals, targetLoop.DisplaceRT, targetLoop.NormalsRT);
        }
    }

    /// <summary>
    /// Mixes noise displacement and normals into the target. Each map is skipped on its own if
    /// either its source or its target is missing.
    /// </summary>
    public void NoiseLayerBlit(RenderTexture sDisplacement, RenderTexture sNormals, RenderTexture tDisplacement, RenderTexture tNormalsGloss)
    {
        if (tDisplacement && sDisplacement)
        {
            // _AddVector is passed to the displacement mix shader as this fixed vector.
            MixNoiseDisplacementMat.SetVector(addVectorID, new Vector4(-0.5f, 0, 0, 0));
            Graphics.Blit(sDisplacement, tDisplacement, MixNoiseDisplacementMat);
        }


        // Normals mix through BlitReadingFromDestination; displacement above uses a plain blit.
        if (tNormalsGloss && sNormals)
        {
            TextureHelper.BlitReadingFromDestination(sNormals, tNormalsGloss, MixNoiseNormalsMat);
        }
    }

    /// <summary>
    /// Turns the layer's BlurUnderlying value into a mip level for a texture of the given width.
    /// The result can be zero or negative; callers either skip the real blur or clamp the value.
    /// </summary>
    int BlurStep(LayerPreset layerValues, bool realBlur, int textureRes)
    {
        // The cast truncates, so a BlurUnderlying of 2.7 gives 2.
        int mip = (int)layerValues.Blend.BlurUnderlying;
        if (realBlur)
        {
            // A real blur uses one step less than the mip-sampling path for the same setting.
            mip -= 1;
        }
        // ResolutionHelper.IndexFromPixels maps the width to a resolution index, which shifts the
        // mip so larger textures get more steps.
        int mipOffset = ResolutionHelper.IndexFromPixels(textureRes);

        // Example: BlurUnderlying 3 with realBlur gives 2; if the index is 7, the result is 2 + (7
        // - 5) = 4. If the index is 2, the result is -1, and the real blur is skipped.
        mip = mip + (mipOffset - 5);

        return mip;
    }

    /// <summary>
    /// Square temporary mask in a linear, two-channel float format. The caller must release it with
    /// RenderTexture.ReleaseTemporary.
    /// </summary>
    RenderTexture NewTempMask(int res)
    {
        return RenderTexture.GetTemporary(res, res, 0, RenderTextureFormat.RGFloat,RenderTextureReadWrite.Linear);
    }

    /// <summary>
    /// Blends the layer's displacement into the target in place, using the blurred base when one is
    /// given and otherwise the target itself read at a mip level.
    /// </summary>
    void UpdateDisplacementMap(ScanLayer layer, RenderTexture sDisplacement, RenderTexture tDisplacement, RenderTexture blurredBaseTexture=null)
    {
        // setup blend settings            
        Material blurMat = SurfaceDisplacementLayerMat;

        // Overhangs flip the comparison: _FromAbove becomes 1 and the threshold is negated, so an
        // amount of 0.3 is sent as -0.3. Every other style sends 0 and +0.3.
        int up = layer.Settings.Blend.LayerStyle == ScanLayer.LayerStyle.Overhangs ? 1 : 0;
        int negative = layer.Settings.Blend.LayerStyle == ScanLayer.LayerStyle.Overhangs ? -1 : 1;

        // The blurred base has already been smoothed, so it is read at mip 0; the fallback reads
        // the unblurred target at the BlurStep mip, which is passed without clamping.
        if (blurredBaseTexture != null)
        {
            blurMat.SetTexture(blurredBaseRTID, blurredBaseTexture);
            blurMat.SetFloat(replaceHeightMip, 0);
        }
        else
        {
            blurMat.SetTexture(blurredBaseRTID, tDisplacement);
            int blurMip = BlurStep(layer.Settings, false, tDisplacement.width);
            blurMat.SetFloat(replaceHeightMip, blurMip);
        }


        blurMat.SetTexture(opacityMapID, layer.TweakedOpacity);
        blurMat.SetFloat(opacityPushID, OpacityPushStrength(layer));
        blurMat.SetFloat(fromAboveID, up);
        blurMat.SetFloat(borderThreshold, layer.Settings.Blend.Amount * negative);
        blurMat.SetFloat(borderFade, layer.Settings.Blend.BorderRadius);
        blurMat.SetFloat(replaceHeight, layer.Settings.Blend.UseUnderlying);
        TextureHelper.BlitReadingFromDestination(sDisplacement, tDisplacement, blurMat);
    }

    /// <summary>
    /// Tweaking uses the Mixer's tweaking resolution; otherwise the working resolution is used.
    /// </summary>
    int MixResolution(bool tweaking)
    {
        return tweaking ? Mixer.Instance.TweakingResolution : Mixer.Instance.WorkingResolution;
    }

    /// <summary>
    /// True while any of the queue, surface or liquid work is still in progress, including frames
    /// where a coroutine is waiting.
    /// </summary>
    public bool RunningRoutines()
    {
        if (RunningSurfaceLayerBlit)
        {
            return true;
        }

        if (RunningLiquidLayerBlit)
        {
            return true;
        }

        if (RunningLayerToLayerBlits)
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Checks the inspector list for the target type.
    /// </summary>
    public bool LayerToLayerBlitImplemented(ScanLayer.LayerType sourceLayerType, ScanLayer.LayerType targetLayerType)
    {
        switch (targetLayerType)
        {
            case ScanLayer.LayerType.Surface:
                return CanClipToSurface.Contains(sourceLayerType);
            case ScanLayer.LayerType.Object:
                return CanClipToObject.Contains(sourceLayerType);
            case ScanLayer.LayerType.Scatter:
                return CanClipToScatter.Contains(sourceLayerType);
            case ScanLayer.LayerType.Atlas:
                return CanClipToAtlas.Contains(sourceLayerType);
            case ScanLayer.LayerType.Solid:
                return CanClipToSolid.Contains(sourceLayerType);
            case ScanLayer.LayerType.Liquid:
                return CanClipToLiquid.Contains(sourceLayerType);
            case ScanLayer.LayerType.Paint:
                return CanClipToPaint.Contains(sourceLayerType);
            case ScanLayer.LayerType.Noise:
                return CanClipToNoise.Contains(sourceLayerType);
            case ScanLayer.LayerType.GenerateMap:
                return CanClipToGenerateMap.Contains(sourceLayerType);
        }

        // Target types with no case in the switch are reported as supported.
        return true;
    }

    /// <summary>
    /// How far opacity pushes the blend edges. Masked layers return 0. Other layers multiply the
    /// current scale, BendEdges and LayerPrePacker.StandardHeight, so any factor of zero disables
    /// the push.
    /// </summary>
    float OpacityPushStrength(ScanLayer layer)
    {
        if (layer.Settings.Blend.LayerStyle == ScanLayer.LayerStyle.Masked)
        {
            return 0;
        }
        return layer.CurrentlyUsedScale * layer.Settings.Blend.BendEdges * LayerPrePacker.StandardHeight;
    }

    /// <summary>
    /// One pending request, holding both layers and the flags as they were when it was queued.
    /// </summary>
    public struct QueuedLayerToLayerBlit
    {
        public ScanLayer AdjustmentLayer;
        public ScanLayer TargetLayer;
        /// <summary>
        /// Picks the tweaking or working mask resolution in the surface and liquid coroutines.
        /// </summary>
        public bool Tweaking;
        public bool RealBlur;
    }
}
