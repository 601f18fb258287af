/*
 * Composites the visible scan layers into shared render textures and publishes them as global
 * shader textures. The pair of maps used depends on the workflow: diffuse and specular, or albedo
 * and metalness. Normals and displacement are used in both. RunBlitLoop starts the Loop coroutine
 * unless one is already running. Loop waits for the layer loader and blitter to go idle, binds the
 * textures, and hands each eligible layer to LayerBlitter by its type. It then invokes the stored
 * callback. Initialize and UpdateTextureFormats rebuild the textures, while the downsampling pair
 * swaps in pooled temporaries and must be released with the same workflow active.
 */
using UnityEngine;
using System.Collections;
using UnityEngine.Events;

public class BlitLoop : MonoBehaviour {
    public static BlitLoop WorkResLoop;
    public static BlitLoop TweakResLoop;

    [Header("Common")]
    public RenderTexture NormalsRT;
    public RenderTexture DisplaceRT;
    [Header("Specular Workflow")]
    public RenderTexture DiffuseRT;
    public RenderTexture SpecularRT;
    [Header("Metalness Workflow")]
    public RenderTexture AlbedoRT;
    public RenderTexture MetalnessRT;

    RenderTexture blurredBaseTexture;
    RenderTexture blurredLayerTexture;

    public string ExportMasksFolderPath = string.Empty;

    LayerOrganizer layerOrganizer;
    Mixer mixer;
    ObjectCamera objectCam;
    BusyCanvas progressBar;
    /// <summary>
    /// Property IDs cached by Awake; every Shader.SetGlobalTexture call below relies on them, so
    /// nothing here works before Awake has run.
    /// </summary>
    int specularRTID;
    int diffuseRTID;
    int displaceRTID;
    int normalRTID;
    int albedoRTID;
    int metalnessRTID;

    const string blurNormalsMessage = "Blurring normals for {0}...";
    const string blurDisplacementsMessage = "Blurring displacements for {0}...";

    [Header("Progression")]
    public bool IsLooping;
    /// <summary>
    /// Index understood by ResolutionHelper.PixelsFromIndex; Initialize compares against it to
    /// decide whether the textures must be rebuilt.
    /// </summary>
    public int ResolutionIndex;
    public bool HasTextures;
    /// <summary>
    /// Workflow the current textures were built for, so Initialize rebuilds when
    /// Mixer.UsingMetalnessWorkflow flips.
    /// </summary>
    public bool InitedMetalnessWorkflow;
    /// <summary>
    /// Formats read by both texture-creation methods. UpdateTextureFormats recomputes all of these
    /// except displacement, which stays RFloat.
    /// </summary>
    RenderTextureFormat DisplaceTextureFormat = RenderTextureFormat.RFloat;
    RenderTextureFormat DiffuseTextureFormat = RenderTextureFormat.ARGB32;
    RenderTextureFormat NormalTextureFormat = RenderTextureFormat.ARGB32;
    RenderTextureFormat SpecularTextureFormat = RenderTextureFormat.ARGB32;
    RenderTextureFormat MetalnessTextureFormat = RenderTextureFormat.R8;
    RenderTextureFormat AlbedoTextureFormat = RenderTextureFormat.ARGB32;

    void Awake()
    {
        layerOrganizer = FindObjectOfType<LayerOrganizer>();
		mixer = FindObjectOfType<Mixer>();
        objectCam = FindObjectOfType<ObjectCamera>();

        diffuseRTID     = Shader.PropertyToID("_DiffuseRT");
        normalRTID      = Shader.PropertyToID("_NormalsRT");
        displaceRTID    = Shader.PropertyToID("_DisplacementRT");
        specularRTID    = Shader.PropertyToID("_SpecularRT");
        albedoRTID      = Shader.PropertyToID("_AlbedoRT");
        metalnessRTID   = Shader.PropertyToID("_MetalnessRT");
    }


    /// <summary>
    /// tweaking and realBlur are forwarded unchanged to the LayerBlitter calls. While a loop is
    /// running, a new callback is kept only under the condition below; any other callback passed
    /// then is dropped.
    /// </summary>
    public void RunBlitLoop(bool tweaking, bool realBlur, UnityAction finishedAction = null)
    {
        if (IsLooping)
        {
            Debug.LogWarning("Already running BlitLoop");

            // Delegate equality matches target and method, so this is true only for
            // PostTotalUpdate on this same mixer instance.
            if (postLoopAction == null && finishedAction == new UnityAction(mixer.PostTotalUpdate))
            {	// if postLoopAction is null and finishedAction contains mixer.PostTotalUpdate
                Debug.LogWarning("Updating postloop action to " + finishedAction.Method.Name);
                postLoopAction = finishedAction;
            }
        }
        else
        {
            // Any earlier callback is overwritten, including with null, in which case Loop
            // finishes without invoking anything.
            postLoopAction = finishedAction; // set the private variable postLoopAction to the content of finishedAction

            StartCoroutine(Loop(tweaking, realBlur));
        }
    }

    /// <summary>
    /// Not cleared after being invoked; the next RunBlitLoop call overwrites it anyway.
    /// </summary>
    UnityAction postLoopAction;
    /// <summary>
    /// False until the first eligible layer has been handled; tells the handlers whether a layer is
    /// the base of the composite.
    /// </summary>
    bool blittedFirstLayer;
    /// <summary>
    /// Calling this directly skips the IsLooping guard and leaves postLoopAction as it was.
    /// </summary>
    public System.Collections.IEnumerator Loop(bool tweaking, bool realBlur)
    {
        IsLooping = true;
        blittedFirstLayer = false;

        // Yields at least one end of frame before touching any texture, even when nothing is
        // loading.
        yield return new WaitForEndOfFrame();

        // Polled once per frame end, with no timeout, so the loop stalls for as long as the loader
        // reports work.
        while (LayerDataLoader.Instance.CurrentlyLoadingSomething)
        {
            Debug.Log("Waiting for LayerDataLoader");
            yield return new WaitForEndOfFrame();
        }

        while (LayerBlitter.Instance.RunningRoutines())
        {
            Debug.Log("Waiting for Layer Blitter");
            yield return new WaitForEndOfFrame();
        }

        // Set shader textures
        Shader.SetGlobalTexture(normalRTID, NormalsRT);
        Shader.SetGlobalTexture(displaceRTID, DisplaceRT);
        // Only the active workflow's pair is bound here; ShowFlatColors is what sets the other
        // pair's globals to null.
        if (Mixer.UsingMetalnessWorkflow)
        {
            Shader.SetGlobalTexture(albedoRTID, AlbedoRT);
            Shader.SetGlobalTexture(metalnessRTID, MetalnessRT);
        }
        else
        {
            Shader.SetGlobalTexture(diffuseRTID, DiffuseRT);
            Shader.SetGlobalTexture(specularRTID, SpecularRT);
        }

        // List order is compositing order, and the first layer passing the filters becomes the
        // base.
        foreach (ScanLayer layer in layerOrganizer.ScanLayers)
        {

            // check visibility
            if (!layer.Settings.Visible)
                continue;
            // skip fully transparent layers unless it's the first blit of loop
            if (layer.Settings.Opacity <= 0f && blittedFirstLayer)
                continue;
            // skip clipped layer
            if (layer.Settings.Clipping)
                continue;

            // prevent normals & displacement black output in Composite (and final image)
            if (!blittedFirstLayer && layer.Settings.Blend != null && layer.Settings.Blend.UseUnderlying > 0f) {
                // Resets the maps to neutral values so a first layer that blends with what lies
                // underneath does not mix with leftover content. (0.5, 0.5, 1) is the flat
                // tangent-space normal (0, 0, 1) stored in the 0–1 range.
                TextureHelper.FlattenRenderTexture(DisplaceRT, Color.gray);
                TextureHelper.FlattenRenderTexture(NormalsRT, new Color(0.5f, 0.5f, 1f, 1f));
            }

            switch (layer.Settings.Type)
            {
                // These four types share one path; the last argument is true only for the base
                // layer, and the coroutine polls each frame until the blit reports it has
                // finished.
                case ScanLayer.LayerType.Surface:
                case ScanLayer.LayerType.Object:
                case ScanLayer.LayerType.Atlas:
                case ScanLayer.LayerType.Solid:

                    LayerBlitter.Instance.SurfaceLayerBlit(layer, this, tweaking, realBlur, !blittedFirstLayer);
                    
                    while (LayerBlitter.Instance.RunningSurfaceLayerBlit)
                        yield return null;
                    
                    break;

                // Does nothing, yet still counts as the first layer, because the flag is set after
                // the switch.
                case ScanLayer.LayerType.Scatter:

                    break;

                case ScanLayer.LayerType.Liquid:

                    // As the base layer, a liquid layer's tweaked maps are copied straight in;
                    // later liquid layers go through the blitter and are awaited.
                    if (!blittedFirstLayer) {
                        GrabLayerTextures(layer);
                    } else {
                        LayerBlitter.Instance.LiquidLayerBlit(layer, this, tweaking, realBlur);
                        while (LayerBlitter.Instance.RunningLiquidLayerBlit) yield return null;
                    }
                    
                    break;

                case ScanLayer.LayerType.Paint:

                    // Paint and noise start from flat colours when they are the base, and unlike
                    // surface and liquid their blits are not awaited.
                    if (!blittedFirstLayer) ShowFlatColors();

                    LayerBlitter.Instance.PaintLayerBlit(layer, this);

                    break;

                case ScanLayer.LayerType.Noise:

                    if (!blittedFirstLayer) ShowFlatColors();

                    LayerBlitter.Instance.NoiseLayerBlit(layer, this);

                    break;

                case ScanLayer.LayerType.GenerateMap:

                    // Receives only this loop, not the layer.
                    LayerBlitter.Instance.GenerateLayerBlit(this);

                    break;

                default: break;
            }
            // through first iteration
            blittedFirstLayer = true;
        }

        // still nothing blitted after iterating layers
        if (!blittedFirstLayer) {
            // Covers an empty layer list or one where every layer is hidden or clipped, so shaders
            // still get defined input.
            ShowFlatColors();
        }

        // Cleared before the callback, so the callback can call RunBlitLoop again without landing
        // in the busy branch.
        IsLooping = false;

        // Check if we are completely done and nothing determines further needs of processing the contents of the render textures from loop
        if (postLoopAction != null) {
            postLoopAction.Invoke();
        }
    }


    // copy content of various Models/Objects(diffuse, specular, normal and displace properties) directly into global render texture (DiffuseRT, SpecularRT, NormalRT, DisplaceRT)
    // and doesn't touch these global RTs again, leave its property
    void GrabLayerTextures(ScanLayer layer)
    {
        // Each blit fills the destination at its own size and format, whatever the layer texture's
        // size.
        if (Mixer.UsingMetalnessWorkflow)
        {
            Graphics.Blit(layer.TweakedAlbedoAO, AlbedoRT);
            Graphics.Blit(layer.TweakedMetalness, MetalnessRT);
        }
        else
        {
            Graphics.Blit(layer.TweakedDiffuseAO, DiffuseRT);
            Graphics.Blit(layer.TweakedSpecular, SpecularRT);
        }
        Graphics.Blit(layer.TweakedDisplacement, DisplaceRT);
        Graphics.Blit(layer.TweakedNormalsGloss, NormalsRT);
    }
    

    /// <summary>
    /// Fills every map of the active workflow with fixed values and rebinds all globals. The
    /// inactive workflow's globals are set to null, so shaders never sample textures from the other
    /// workflow.
    /// </summary>
    public void ShowFlatColors()
    {
        if (Mixer.UsingMetalnessWorkflow)
        {
            TextureHelper.FlattenRenderTexture(MetalnessRT, Color.black);
            TextureHelper.FlattenRenderTexture(AlbedoRT, Color.black);
            Shader.SetGlobalTexture(metalnessRTID, MetalnessRT);
            Shader.SetGlobalTexture(albedoRTID, AlbedoRT);

            Shader.SetGlobalTexture(specularRTID, null);
            Shader.SetGlobalTexture(diffuseRTID, null);
        }
        else
        {
            // Given in gamma space and converted with .linear, because the target texture is
            // created with Linear read/write.
            float spec = 0.22f;
            TextureHelper.FlattenRenderTexture(SpecularRT, new Color(spec, spec, spec, 1f).linear);
            TextureHelper.FlattenRenderTexture(DiffuseRT, new Color(0f, 0f, 0f, 1f));
            Shader.SetGlobalTexture(specularRTID, SpecularRT);
            Shader.SetGlobalTexture(diffuseRTID, DiffuseRT);

            Shader.SetGlobalTexture(metalnessRTID, null);
            Shader.SetGlobalTexture(albedoRTID, null);
        }

        // Alpha is 0.1 here, unlike the 1 used when Loop resets the normals for a blended first
        // layer.
        TextureHelper.FlattenRenderTexture(NormalsRT, new Color(0.5f, 0.5f, 1f, 0.1f));
        TextureHelper.FlattenRenderTexture(DisplaceRT, Color.gray);

        Shader.SetGlobalTexture(normalRTID, NormalsRT);
        Shader.SetGlobalTexture(displaceRTID, DisplaceRT);
    }

    /// <summary>
    /// Rebuilds the textures only when the index, the workflow or the absence of textures calls for
    /// it; on the first call HasTextures is false, so they are always built.
    /// </summary>
    public void Initialize(int newIndex)
    {
        // FindObjectsOfTypeAll includes inactive objects; indexing [0] throws if no BusyCanvas
        // exists at all.
        progressBar = Resources.FindObjectsOfTypeAll<BusyCanvas>()[0];

        // If texture bit-depth or workflow has change, we recreate textures
        if (newIndex != ResolutionIndex || !HasTextures || InitedMetalnessWorkflow != Mixer.UsingMetalnessWorkflow)
        {
            ResolutionIndex = newIndex;
            // Maps the index to a square side in pixels before building.
            CreateRenderTextures(ResolutionHelper.PixelsFromIndex(newIndex));
            HasTextures = true;
            InitedMetalnessWorkflow = Mixer.UsingMetalnessWorkflow;
        }
    }


    /// <summary>
    /// Destroys all six existing textures, then builds four square ones: normals and displacement,
    /// plus only the active workflow's pair. The two fields of the other workflow are left null.
    /// </summary>
    void CreateRenderTextures(int res)
    {
        // release active render texture
        RenderTexture.active = null;
        Debug.Log(name + " creating RenderTexture maps with " + res + " resolution.");

        // Unity defers Destroy until later in the frame; the fields are nulled below so no stale
        // reference survives in the unused workflow's slots.
        if (DisplaceRT)
            Destroy(DisplaceRT);

        if (DiffuseRT)
            Destroy(DiffuseRT);

        if (NormalsRT)
            Destroy(NormalsRT);

        if (SpecularRT)
            Destroy(SpecularRT);

        if (AlbedoRT)
            Destroy(AlbedoRT);

        if (MetalnessRT)
            Destroy(MetalnessRT);

        MetalnessRT = null;
        AlbedoRT = null;
        DisplaceRT = null;
        DiffuseRT = null;
        NormalsRT = null;
        SpecularRT = null;

        // Depth 0 means no depth buffer; Linear read/write keeps values free of sRGB conversion.
        DisplaceRT  = new RenderTexture(res, res, 0, DisplaceTextureFormat, RenderTextureReadWrite.Linear);
        NormalsRT   = new RenderTexture(res, res, 0, NormalTextureFormat, RenderTextureReadWrite.Linear);

        // Set before the first clear because Unity accepts useMipMap only on a texture that has
        // not been created yet. Only normals and displacement get mipmaps and repeat wrapping.
        NormalsRT.useMipMap  = true;
        DisplaceRT.useMipMap = true;
        DisplaceRT.wrapMode = TextureWrapMode.Repeat;
        NormalsRT.wrapMode = TextureWrapMode.Repeat;

        TextureHelper.ClearRenderTexture(DisplaceRT);
        TextureHelper.ClearRenderTexture(NormalsRT);

        string resString = res.ToString();
        DisplaceRT.name   = "Displace RT " + resString;
        NormalsRT.name    = "Normals RT " + resString;

        if (Mixer.UsingMetalnessWorkflow)
        {
            Debug.Log("Loop creating metalness workflow maps");
            AlbedoRT = new RenderTexture(res, res, 0, AlbedoTextureFormat, RenderTextureReadWrite.Linear);
            MetalnessRT = new RenderTexture(res, res, 0, MetalnessTextureFormat, RenderTextureReadWrite.Linear);

            TextureHelper.ClearRenderTexture(AlbedoRT);
            TextureHelper.ClearRenderTexture(MetalnessRT);

            AlbedoRT.name   = "Albedo RT " + resString;
            MetalnessRT.name = "Metalness RT " + resString;
        }
        else
        {
            Debug.Log("Loop creating specular workflow maps");
            DiffuseRT   = new RenderTexture(res, res, 0, DiffuseTextureFormat, RenderTextureReadWrite.Linear);
            SpecularRT  = new RenderTexture(res, res, 0, SpecularTextureFormat, RenderTextureReadWrite.Linear);

            TextureHelper.ClearRenderTexture(SpecularRT);
            TextureHelper.ClearRenderTexture(DiffuseRT);

            DiffuseRT.name  = "Diffuse RT " + resString;
            SpecularRT.name = "Specular RT " + resString;
        }
        
    }

    /// <summary>
    /// Takes the highest bit depth any layer reports per map, with a floor of 8, and derives
    /// formats from it. The channel counts are 4, 4 and 1 for metalness, and 4, 4 and 3 for
    /// specular. Only the active workflow's formats are recomputed. Example: one layer reporting 16
    /// for normals and all others 8 gives a normals format from (4, 16) and the rest from 8.
    /// Returns true when any format changed, after rebuilding.
    /// </summary>
    public bool UpdateTextureFormats()
    {
        bool changed = false;

        if (Mixer.UsingMetalnessWorkflow)
        {
            int maxBitDepthAlbedoAO = 8;
            int maxBitDepthMetalness = 8;
            int maxBitDepthNormalsGloss = 8;
            foreach (ScanLayer scanLayer in layerOrganizer.ScanLayers)
            {
                int mBitMetal = scanLayer.MaxBitDepthMetalness();
                int mBitAlbedo = scanLayer.MaxBitDepthAlbedoAO();
                int mBitNormals = scanLayer.MaxBitDepthNormalsGloss();

                if (mBitAlbedo > maxBitDepthAlbedoAO)
                    maxBitDepthAlbedoAO = mBitAlbedo;
                if (mBitMetal > maxBitDepthMetalness)
                    maxBitDepthMetalness = mBitMetal;
                if (mBitNormals > maxBitDepthNormalsGloss)
                    maxBitDepthNormalsGloss = mBitNormals;
            }
            var old_AlbedoTextureFormat = AlbedoTextureFormat;
            var old_NormalTextureFormat = NormalTextureFormat;
            var old_MetalnessTextureFormat = MetalnessTextureFormat;
            NormalTextureFormat = TextureHelper.RenderTextureFormatFromChannels(4, maxBitDepthNormalsGloss);
            AlbedoTextureFormat = TextureHelper.RenderTextureFormatFromChannels(4, maxBitDepthAlbedoAO);
            MetalnessTextureFormat = TextureHelper.RenderTextureFormatFromChannels(1, maxBitDepthMetalness);
            if (NormalTextureFormat != old_NormalTextureFormat) changed = true;
            if (AlbedoTextureFormat != old_AlbedoTextureFormat) changed = true;
            if (MetalnessTextureFormat != old_MetalnessTextureFormat) changed = true;
        }
        else
        {
            int maxBitDepthDiffuse = 8;
            int maxBitDepthSpecular = 8;
            int maxBitDepthNormalsGloss = 8;
            foreach (ScanLayer scanLayer in layerOrganizer.ScanLayers)
            {
                int mBitSpec = scanLayer.MaxBitDepthSpecular();
                int mBitDiff = scanLayer.MaxBitDepthDiffuseAO();
                int mBitNormals = scanLayer.MaxBitDepthNormalsGloss();

                if (mBitDiff > maxBitDepthDiffuse)
                    maxBitDepthDiffuse = mBitDiff;
                if (mBitSpec > maxBitDepthSpecular)
                    maxBitDepthSpecular = mBitSpec;
                if (mBitNormals > maxBitDepthNormalsGloss)
                    maxBitDepthNormalsGloss = mBitNormals;
            }
            var old_DiffuseTextureFormat = DiffuseTextureFormat;
            var old_NormalTextureFormat = NormalTextureFormat;
            var old_SpecularTextureFormat = SpecularTextureFormat;
            NormalTextureFormat = TextureHelper.RenderTextureFormatFromChannels(4, maxBitDepthNormalsGloss);
            DiffuseTextureFormat = TextureHelper.RenderTextureFormatFromChannels(4, maxBitDepthDiffuse);
            SpecularTextureFormat = TextureHelper.RenderTextureFormatFromChannels(3, maxBitDepthSpecular);
            if (NormalTextureFormat != old_NormalTextureFormat) changed = true;
            if (DiffuseTextureFormat != old_DiffuseTextureFormat) changed = true;
            if (SpecularTextureFormat != old_SpecularTextureFormat) changed = true;
        }

        if (changed)
        {
            Debug.Log("Updating texture formats to accomodate wanted bit-depth");
            // Rebuilds at Mixer.Instance.WorkingResolution rather than from ResolutionIndex, and
            // leaves ResolutionIndex, HasTextures and InitedMetalnessWorkflow untouched.
            CreateRenderTextures(Mixer.Instance.WorkingResolution);
        }
        return changed;
    }

    /// <summary>
    /// Points the map fields at pooled temporaries of the current formats; the textures held before
    /// are not destroyed here. Must be paired with ReleaseDownsamplingRenderTextures.
    /// </summary>
    public void CreateDownsamplingRenderTextures(int resInd)
    {
        ResolutionIndex = resInd;
        int res = ResolutionHelper.PixelsFromIndex(resInd);

        DisplaceRT = RenderTexture.GetTemporary(res, res, 0, DisplaceTextureFormat, RenderTextureReadWrite.Linear);
        NormalsRT = RenderTexture.GetTemporary(res, res, 0, NormalTextureFormat, RenderTextureReadWrite.Linear);

        // A pooled temporary may already be created, and useMipMap cannot be changed then, so it
        // is set only on fresh ones.
        if (!NormalsRT.IsCreated())
            NormalsRT.useMipMap = true;
        if (!DisplaceRT.IsCreated())
            DisplaceRT.useMipMap = true;

        DisplaceRT.wrapMode = TextureWrapMode.Repeat;
        NormalsRT.wrapMode = TextureWrapMode.Repeat;

        if (Mixer.UsingMetalnessWorkflow)
        {
            MetalnessRT = RenderTexture.GetTemporary(res, res, 0, MetalnessTextureFormat, RenderTextureReadWrite.Linear);
            AlbedoRT = RenderTexture.GetTemporary(res, res, 0, AlbedoTextureFormat, RenderTextureReadWrite.Linear);
        }
        else
        {
            SpecularRT = RenderTexture.GetTemporary(res, res, 0, SpecularTextureFormat, RenderTextureReadWrite.Linear);
            DiffuseRT = RenderTexture.GetTemporary(res, res, 0, DiffuseTextureFormat, RenderTextureReadWrite.Linear);
        }
    }

    /// <summary>
    /// Picks the pair to release from the current workflow flag, so the workflow must not change
    /// between creation and release. Afterwards every map field is null while HasTextures keeps its
    /// value.
    /// </summary>
    public void ReleaseDownsamplingRenderTextures()
    {
        if (Mixer.UsingMetalnessWorkflow)
        {
            RenderTexture.ReleaseTemporary(AlbedoRT);
            RenderTexture.ReleaseTemporary(MetalnessRT);
            AlbedoRT = null;
            MetalnessRT = null;
        }
        else
        {
            RenderTexture.ReleaseTemporary(DiffuseRT);
            RenderTexture.ReleaseTemporary(SpecularRT);
            DiffuseRT = null;
            SpecularRT = null;
        }

        RenderTexture.ReleaseTemporary(DisplaceRT);
        RenderTexture.ReleaseTemporary(NormalsRT);
        DisplaceRT = null;
        NormalsRT = null;
    }
}
