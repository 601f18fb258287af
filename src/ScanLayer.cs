using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Slash.Unity.DataBind.Core.Presentation;

/// <summary>
/// One layer of the mix, on the layer's stack item. It holds the layer's preset (Settings), the
/// source maps it was loaded, painted or generated with, and the tweaked maps the prepacker packs
/// from them for the blitter. Clipping layers sit in an unbroken run right above the layer they
/// clip onto (ClipTargetLayer), which lists them in LinkedClippingLayers.
/// </summary>
[RequireComponent(typeof(LayerStackItem))]
public class ScanLayer : MonoBehaviour
{
    public enum LayerType { Surface, Object, Atlas, Solid, Scatter, Liquid, Paint, Noise, GenerateMap }

    /// <summary>
    /// The blend dropdown's index is cast to this, so the order is the dropdown's order.
    /// </summary>
    public enum LayerStyle { Slopes, Overhangs, Masked }

    const int IconResolution = 64;

    /// <summary>
    /// A fresh default until the organizer assigns a loaded or saved preset.
    /// </summary>
    public LayerPreset Settings = new LayerPreset();

    // Scene-wired parts of the layer's stack item.
    public Toggle VisibilityToggle;
    public Toggle ClippingToggle;
    public Image Icon;
    public GameObject IconBackground;
    public Image MaskImage;
    public GameObject MaskObject;
    public GameObject DropZoneAbove;
    public GameObject DropZoneBelow;

    /// <summary>
    /// While false, changes of the visibility toggle are not passed on, so a saved state can be
    /// shown without a remix.
    /// </summary>
    public bool UseVisibilityToggle = true;

    // Runtime state: never part of the template, so Instantiate gives every layer its own.
    [System.NonSerialized] public ScanLayer ClipTargetLayer;
    [System.NonSerialized] public List<ScanLayer> LinkedClippingLayers = new List<ScanLayer>();
    [System.NonSerialized] public LayerLoadFile[] badStatuses;
    [System.NonSerialized] public Sprite PresImage;
    [System.NonSerialized] public Transform ScatterObjectCollection;
    [System.NonSerialized] public Texture ScatterOpacity;

    public bool InvalidLayer;
    public bool HexaplanarMapped;
    public float DisplacementScale;
    public float CurrentlyUsedScale = 1f;
    public float RepetitionsStretchValue = 1f;
    public float BiggestScanAreaSide;
    public Vector2 ScanAreaVector;
    public int LastAttemptedLoadResolution;

    // Fields, not properties: callers pass them by ref.
    [System.NonSerialized] public RenderTexture SourceDiffuse, SourceAlbedo, SourceSpecular, SourceGloss, SourceMetalness,
        SourceNormals, SourceDisplacement, SourceAO, SourceOpacity;
    [System.NonSerialized] public RenderTexture TweakedDiffuseAO, TweakedAlbedoAO, TweakedSpecular, TweakedMetalness,
        TweakedNormalsGloss, TweakedDisplacement, TweakedOpacity;
    [System.NonSerialized] public RenderTexture TweakedDiffusePaint, TweakedAlbedoPaint, TweakedSpecularPaint, TweakedMetalnessPaint,
        TweakedGlossPaint, TweakedNormalsPaint, TweakedDisplacementPaint;

    LayerStackItem stackItem;

    public LayerStackItem StackItem
    {
        get
        {
            if (!stackItem)
            {
                stackItem = GetComponent<LayerStackItem>();
            }
            return stackItem;
        }
    }

    /// <summary>
    /// The paint settings live in the preset, so they are saved with it.
    /// </summary>
    public PaintLayerSettings PaintSettings
    {
        get
        {
            if (Settings.Paint == null)
            {
                Settings.Paint = new PaintLayerSettings();
            }
            return Settings.Paint;
        }
    }

    #region Setup

    /// <summary>
    /// Called once on a new copy of the layer template: activates it and hooks its stack item (and
    /// the channel items of a paint layer) to this layer.
    /// </summary>
    public void Initialize()
    {
        gameObject.SetActive(true);

        LayerStackItem item = StackItem;
        item.ParentItem = null;
        item.PaintLayer = this;
        List<LayerStackItem> channelItems = new List<LayerStackItem>();
        foreach (LayerStackItem child in GetComponentsInChildren<LayerStackItem>(true))
        {
            if (child == item)
            {
                continue;
            }
            child.ParentItem = item;
            child.PaintLayer = this;
            channelItems.Add(child);
            // A channel item's delete clears its map, its load brings an image file into it.
            child.DeleteEvent.AddListener(() => KillChannel(child.PaintMap));
            child.LoadEvent.AddListener(() => Singleton<BrowseWrapper>.Instance.Browse(path => LoadIntoChannel(child.PaintMap, path),
                BrowseWrapper.Type.FileOpen, "Load " + child.PaintMap + " map", string.Empty, BrowseWrapper.ExtensionFilterPreset.Images));
        }
        item.ChildrenItems = channelItems.ToArray();

        item.DeleteEvent.AddListener(DeleteMe);
        item.DragBeginEvent.AddListener(() => LayerOrganizer.Instance.MoveLayer(this, true));
        item.DragEndEvent.AddListener(() => LayerOrganizer.Instance.MoveLayer(this, false));

        if (VisibilityToggle)
        {
            UseVisibilityToggle = false;
            VisibilityToggle.isOn = true;
            UseVisibilityToggle = true;
            VisibilityToggle.onValueChanged.AddListener(VisibilityChanged);
        }

        if (ClippingToggle)
        {
            ClippingToggle.onValueChanged.AddListener(ClippingChanged);
        }

        WireDropZone(DropZoneBelow, 0);
        WireDropZone(DropZoneAbove, 1);
        ToggleDropZones();
    }

    void WireDropZone(GameObject zone, int indexOffset)
    {
        HoverClickListener listener = zone ? zone.GetComponent<HoverClickListener>() : null;
        if (listener)
        {
            // Above this layer is the slot after it in the stack, below it is its own slot.
            listener.HoverEvent.AddListener(() => LayerOrganizer.Instance.HoverOverDropZone(StackIndex() + indexOffset,
                transform.localPosition.y + zone.transform.localPosition.y));
        }
    }

    public void ToggleDropZones(bool on = false)
    {
        if (DropZoneAbove)
        {
            DropZoneAbove.SetActive(on);
        }
        if (DropZoneBelow)
        {
            DropZoneBelow.SetActive(on);
        }
    }

    void VisibilityChanged(bool visible)
    {
        if (!UseVisibilityToggle)
        {
            return;
        }
        Settings.Visible = visible;
        // A clip target blends in only its visible clipping layers.
        if (ClipTargetLayer)
        {
            LayerPrePacker.Instance.AdjustLayerTextures(ClipTargetLayer);
        }
        Mixer.Instance.TotalUpdate();
    }

    /// <summary>
    /// The clip toggle shows whether the layer clips, also after the code unclipped it (as when its
    /// target is deleted); its event then finds nothing to change.
    /// </summary>
    void Update()
    {
        if (ClippingToggle)
        {
            ClippingToggle.isOn = Settings.Clipping && ClipTargetLayer;
        }
    }

    /// <summary>
    /// The stack item's clip toggle. A refused clip turns the toggle off again; the target gains or
    /// loses this layer's blit, so it is repacked before the remix.
    /// </summary>
    void ClippingChanged(bool clip)
    {
        if (clip == (Settings.Clipping && ClipTargetLayer))
        {
            return;
        }
        ScanLayer target = ClipTargetLayer;
        if (clip && !StartClipping())
        {
            ClippingToggle.isOn = false;
            return;
        }
        if (!clip)
        {
            StopClipping(false);
        }
        target = clip ? ClipTargetLayer : target;
        if (target)
        {
            LayerPrePacker.Instance.AdjustLayerTextures(target);
        }
        Mixer.Instance.TotalUpdate();
    }

    public void Rename(string newName)
    {
        Settings.Label = newName;
        gameObject.name = newName;
        if (StackItem.Label)
        {
            StackItem.Label.text = newName;
        }
    }

    public void SetIcon()
    {
        if (Settings.Type == LayerType.Paint)
        {
            BindChannelItems();
        }
        LayerThumbCreator.UpdateLayerIcon(this, Icon, IconBackground, IconResolution);
        if (Settings.Type == LayerType.Paint && Icon)
        {
            Icon.sprite = PresImage;
        }
    }

    /// <summary>
    /// Gives each channel item of a paint layer its map as context and shows only the channels of
    /// the current workflow.
    /// </summary>
    void BindChannelItems()
    {
        foreach (LayerStackItem item in StackItem.ChildrenItems)
        {
            LayerMap map = ChannelMap(item.PaintMap);
            ContextHolder holder = item.GetComponent<ContextHolder>();
            if (holder)
            {
                holder.Context = map;
            }
            bool inWorkflow;
            switch (item.PaintMap)
            {
                case PaintingExtensions.SoloMap.Diffuse:
                case PaintingExtensions.SoloMap.Specular:
                    inWorkflow = !Mixer.UsingMetalnessWorkflow;
                    break;
                case PaintingExtensions.SoloMap.Albedo:
                case PaintingExtensions.SoloMap.Metalness:
                    inWorkflow = Mixer.UsingMetalnessWorkflow;
                    break;
                default:
                    inWorkflow = true;
                    break;
            }
            item.gameObject.SetActive(map != null && inWorkflow);
        }
    }

    LayerMap ChannelMap(PaintingExtensions.SoloMap channel)
    {
        switch (channel)
        {
            case PaintingExtensions.SoloMap.Diffuse: return Settings.DiffuseChannel;
            case PaintingExtensions.SoloMap.Specular: return Settings.SpecularChannel;
            case PaintingExtensions.SoloMap.Albedo: return Settings.AlbedoChannel;
            case PaintingExtensions.SoloMap.Metalness: return Settings.MetalnessChannel;
            case PaintingExtensions.SoloMap.Gloss: return Settings.GlossChannel;
            case PaintingExtensions.SoloMap.Displacement: return Settings.DisplacementChannel;
            default: return null;
        }
    }

    public int StackIndex()
    {
        return LayerOrganizer.Instance.ScanLayers.IndexOf(this);
    }

    public void DeleteMe()
    {
        LayerOrganizer.Instance.RemoveLayer(this, true);
    }

    #endregion

    #region Clipping

    /// <summary>
    /// Clips onto the layer below, or onto the target of the clipping run it was placed in. Fails,
    /// and leaves the layer unclipped, at the bottom of the stack or where the blitter cannot blend
    /// this layer type into the target's type.
    /// </summary>
    public bool StartClipping()
    {
        int index = StackIndex();
        ScanLayer below = index > 0 ? LayerOrganizer.Instance.ScanLayers[index - 1] : null;
        ScanLayer target = below && below.Settings.Clipping && below.ClipTargetLayer ? below.ClipTargetLayer : below;
        if (!target || target == this || !LayerBlitter.Instance.LayerToLayerBlitImplemented(Settings.Type, target.Settings.Type))
        {
            StopClipping(false);
            return false;
        }

        ScanLayer previous = ClipTargetLayer;
        ClipTargetLayer = target;
        Settings.Clipping = true;
        if (previous && previous != target)
        {
            previous.UpdateLinkedLayersList();
        }
        target.UpdateLinkedLayersList();
        return true;
    }

    /// <summary>
    /// Returns whether the layer had been clipping. The old target is repacked only when asked;
    /// callers that collect targets to repack pass false.
    /// </summary>
    public bool StopClipping(bool adjustTarget)
    {
        ScanLayer target = ClipTargetLayer;
        Settings.Clipping = false;
        ClipTargetLayer = null;
        if (!target)
        {
            return false;
        }
        target.UpdateLinkedLayersList();
        if (adjustTarget)
        {
            LayerPrePacker.Instance.AdjustLayerTextures(target, false);
        }
        return true;
    }

    /// <summary>
    /// Rebuilds the list in stack order. It is a new list, so a caller that is going through the
    /// old one while layers stop clipping is not disturbed.
    /// </summary>
    public void UpdateLinkedLayersList()
    {
        List<ScanLayer> linked = new List<ScanLayer>();
        foreach (ScanLayer layer in LayerOrganizer.Instance.ScanLayers)
        {
            if (layer != this && layer.ClipTargetLayer == this && layer.Settings.Clipping)
            {
                linked.Add(layer);
            }
        }
        LinkedClippingLayers = linked;
    }

    #endregion

    #region Scale and repetitions

    /// <summary>
    /// On a tiling layer the biggest scan side repeats Repetitions times over the ground width, so
    /// the stretch is ground width / (Repetitions * biggest side); 1 is the scan's real size.
    /// Without tiling the UV scale is the stretch.
    /// </summary>
    public void UpdateStretchValue()
    {
        BiggestScanAreaSide = VectorHelper.MaxPoint(ScanAreaVector);
        LayerUVSettings uv = Settings.UV;
        if (uv == null)
        {
            RepetitionsStretchValue = 1f;
            CurrentlyUsedScale = 1f;
            return;
        }
        RepetitionsStretchValue = BiggestScanAreaSide > 0f
            ? Singleton<GroundPlanes>.Instance.Width / (Mathf.Max(1, uv.Repetitions) * BiggestScanAreaSide)
            : 1f;
        CurrentlyUsedScale = uv.TilingX || uv.TilingY ? RepetitionsStretchValue : uv.Scale;
    }

    public void UseIdealRepetitions()
    {
        UpdateStretchValue();
        if (Settings.UV != null && BiggestScanAreaSide > 0f)
        {
            Settings.UV.Repetitions = Mathf.Max(1, Mathf.RoundToInt(Singleton<GroundPlanes>.Instance.Width / BiggestScanAreaSide));
            UpdateStretchValue();
        }
    }

    /// <summary>
    /// Keeps the tiles their size on the resized ground.
    /// </summary>
    public void UpdateRepetitionsAfterGroundChange(float oldWidth, float newWidth)
    {
        if (Settings.UV != null && oldWidth > 0f)
        {
            Settings.UV.Repetitions = Mathf.Max(1, Mathf.RoundToInt(Settings.UV.Repetitions * newWidth / oldWidth));
        }
        UpdateStretchValue();
    }

    #endregion

    #region Height noise

    /// <summary>
    /// Generates the noise height and its normals, at the tweaking resolution while a control is
    /// dragged, and repacks the layer.
    /// </summary>
    public void HeightNoiseGenerate(bool tweaking = false)
    {
        int res = tweaking ? Mixer.Instance.TweakingResolution : Mixer.Instance.WorkingResolution;
        if (SourceDisplacement && SourceDisplacement.width != res)
        {
            DestroyMap(ref SourceDisplacement);
        }
        NoiseCreator.Instance.GenerateHeightNoise(ref SourceDisplacement, res, Settings.Noise);
        TextureHelper.NormalsFromDisplacement(SourceDisplacement, ref SourceNormals, 1f, true);
        LayerPrePacker.Instance.AdjustLayerTextures(this);
        if (!tweaking)
        {
            SetIcon();
        }
    }

    /// <summary>
    /// Never 0: a seed of 0 marks noise that has no seed yet.
    /// </summary>
    public void HeightNoiseRandomizeSeed()
    {
        Settings.Noise.Seed = Random.Range(1, 10000);
    }

    public void HeightNoiseRegenerate()
    {
        HeightNoiseRandomizeSeed();
        HeightNoiseGenerate(false);
    }

    #endregion

    #region Maps

    /// <summary>
    /// Loads the layer's maps again from its asset folder. The loader turns a layer whose folder is
    /// gone into a missing layer; either way the organizer hears of it through LayerAdded.
    /// </summary>
    public void ReimportMaps()
    {
        string folder = DatabaseHelper.DirectoryFromID(Settings.ContentID);
        LayerDataLoader.Instance.LoadLayerMapsFromFolder(this, folder, false, null, false);
    }

    /// <summary>
    /// Swaps in another normal map (another LOD of a 3D asset). A null path keeps the current one.
    /// </summary>
    public void ReplaceNormalMap(string path)
    {
        if (string.IsNullOrEmpty(path))
        {
            return;
        }
        RenderTexture normals = FreeImageManager.Instance.LoadImage(path, true, false, false, false, false);
        if (!normals)
        {
            return;
        }
        TextureHelper.ClampRenderTextureSize(ref normals, Mixer.Instance.WorkingResolution);
        DestroyMap(ref SourceNormals);
        SourceNormals = normals;
        LayerPrePacker.Instance.AdjustLayerTextures(this);
        Mixer.Instance.TotalUpdate();
    }

    /// <summary>
    /// Scales every painted map to the new size; the packed paint copies are made again from them.
    /// </summary>
    public void ResizePaintedMaps(int resolution)
    {
        Resize(ref SourceDiffuse, resolution);
        Resize(ref SourceSpecular, resolution);
        Resize(ref SourceAlbedo, resolution);
        Resize(ref SourceMetalness, resolution);
        Resize(ref SourceGloss, resolution);
        Resize(ref SourceDisplacement, resolution);
        Resize(ref SourceNormals, resolution);
        DestroyMap(ref TweakedDiffusePaint);
        DestroyMap(ref TweakedSpecularPaint);
        DestroyMap(ref TweakedAlbedoPaint);
        DestroyMap(ref TweakedMetalnessPaint);
        DestroyMap(ref TweakedGlossPaint);
        DestroyMap(ref TweakedDisplacementPaint);
        DestroyMap(ref TweakedNormalsPaint);
        LayerPrePacker.Instance.AdjustLayerTextures(this);
        SetIcon();
    }

    static void Resize(ref RenderTexture map, int resolution)
    {
        if (!map || resolution <= 0 || (map.width == resolution && map.height == resolution))
        {
            return;
        }
        RenderTextureDescriptor desc = map.descriptor;
        desc.width = resolution;
        desc.height = resolution;
        RenderTexture resized = new RenderTexture(desc) { name = map.name, filterMode = map.filterMode };
        resized.wrapModeU = map.wrapModeU;
        resized.wrapModeV = map.wrapModeV;
        Graphics.Blit(map, resized);
        Destroy(map);
        map = resized;
    }

    static void DestroyMap(ref RenderTexture map)
    {
        if (map)
        {
            Destroy(map);
        }
        map = null;
    }

    public void KillAllTextures()
    {
        DestroyMap(ref SourceDiffuse);
        DestroyMap(ref SourceAlbedo);
        DestroyMap(ref SourceSpecular);
        DestroyMap(ref SourceGloss);
        DestroyMap(ref SourceMetalness);
        DestroyMap(ref SourceNormals);
        DestroyMap(ref SourceDisplacement);
        DestroyMap(ref SourceAO);
        DestroyMap(ref SourceOpacity);
        DestroyMap(ref TweakedDiffuseAO);
        DestroyMap(ref TweakedAlbedoAO);
        DestroyMap(ref TweakedSpecular);
        DestroyMap(ref TweakedMetalness);
        DestroyMap(ref TweakedNormalsGloss);
        DestroyMap(ref TweakedDisplacement);
        DestroyMap(ref TweakedOpacity);
        DestroyMap(ref TweakedDiffusePaint);
        DestroyMap(ref TweakedAlbedoPaint);
        DestroyMap(ref TweakedSpecularPaint);
        DestroyMap(ref TweakedMetalnessPaint);
        DestroyMap(ref TweakedGlossPaint);
        DestroyMap(ref TweakedNormalsPaint);
        DestroyMap(ref TweakedDisplacementPaint);
    }

    // Kill*: addToHistory records the clear as a paint history step (history replays pass false);
    // updateMix repacks, refreshes the icon and remixes (callers that do that themselves pass false).
    public void KillDiffuse(bool addToHistory = false, bool updateMix = false)
    {
        KillMap(ref SourceDiffuse, ref TweakedDiffusePaint, PaintHistoryBase.EditedMapType.Diffuse, addToHistory, updateMix);
    }

    public void KillAlbedo(bool addToHistory = false, bool updateMix = false)
    {
        KillMap(ref SourceAlbedo, ref TweakedAlbedoPaint, PaintHistoryBase.EditedMapType.Albedo, addToHistory, updateMix);
    }

    public void KillSpecular(bool addToHistory = false, bool updateMix = false)
    {
        KillMap(ref SourceSpecular, ref TweakedSpecularPaint, PaintHistoryBase.EditedMapType.Specular, addToHistory, updateMix);
    }

    public void KillMetalness(bool addToHistory = false, bool updateMix = false)
    {
        KillMap(ref SourceMetalness, ref TweakedMetalnessPaint, PaintHistoryBase.EditedMapType.Metalness, addToHistory, updateMix);
    }

    public void KillGloss(bool addToHistory = false, bool updateMix = false)
    {
        KillMap(ref SourceGloss, ref TweakedGlossPaint, PaintHistoryBase.EditedMapType.Gloss, addToHistory, updateMix);
    }

    /// <summary>
    /// Painted normals come from the painted height, so they go with it.
    /// </summary>
    public void KillDisplacementPaint(bool addToHistory = false, bool updateMix = false)
    {
        DestroyMap(ref SourceNormals);
        DestroyMap(ref TweakedNormalsPaint);
        KillMap(ref SourceDisplacement, ref TweakedDisplacementPaint, PaintHistoryBase.EditedMapType.Displacement, addToHistory, updateMix);
    }

    void KillMap(ref RenderTexture source, ref RenderTexture paintCopy, PaintHistoryBase.EditedMapType mapType, bool addToHistory, bool updateMix)
    {
        DestroyMap(ref source);
        DestroyMap(ref paintCopy);
        if (addToHistory)
        {
            PaintHistoryManager.Instance.AddClearedMapToHistory(mapType);
        }
        if (updateMix)
        {
            MapsChanged();
        }
    }

    void KillChannel(PaintingExtensions.SoloMap channel)
    {
        switch (channel)
        {
            case PaintingExtensions.SoloMap.Diffuse: KillDiffuse(true, true); break;
            case PaintingExtensions.SoloMap.Specular: KillSpecular(true, true); break;
            case PaintingExtensions.SoloMap.Albedo: KillAlbedo(true, true); break;
            case PaintingExtensions.SoloMap.Metalness: KillMetalness(true, true); break;
            case PaintingExtensions.SoloMap.Gloss: KillGloss(true, true); break;
            case PaintingExtensions.SoloMap.Displacement: KillDisplacementPaint(true, true); break;
        }
    }

    void LoadIntoChannel(PaintingExtensions.SoloMap channel, string path)
    {
        switch (channel)
        {
            case PaintingExtensions.SoloMap.Diffuse: LoadImageIntoDiffuse(true, path); break;
            case PaintingExtensions.SoloMap.Specular: LoadImageIntoSpecular(true, path); break;
            case PaintingExtensions.SoloMap.Albedo: LoadImageIntoAlbedo(true, path); break;
            case PaintingExtensions.SoloMap.Metalness: LoadImageIntoMetalness(true, path); break;
            case PaintingExtensions.SoloMap.Gloss: LoadImageIntoGloss(true, path); break;
            case PaintingExtensions.SoloMap.Displacement: LoadImageIntoDisplacement(true, path); break;
        }
    }

    void MapsChanged()
    {
        LayerPrePacker.Instance.AdjustLayerTextures(this);
        if (ClipTargetLayer)
        {
            LayerPrePacker.Instance.AdjustLayerTextures(ClipTargetLayer);
        }
        SetIcon();
        Mixer.Instance.TotalUpdate();
    }

    // LoadImageInto*: loads an image file into a map, as saved paint maps are loaded. With
    // addToHistory the load becomes a paint history step and the mix is updated; history replays
    // pass false and update afterwards themselves.
    public void LoadImageIntoDiffuse(bool addToHistory, string path)
    {
        LoadImageInto(ref SourceDiffuse, ref TweakedDiffusePaint, path, PaintHistoryBase.EditedMapType.Diffuse, addToHistory);
    }

    public void LoadImageIntoAlbedo(bool addToHistory, string path)
    {
        LoadImageInto(ref SourceAlbedo, ref TweakedAlbedoPaint, path, PaintHistoryBase.EditedMapType.Albedo, addToHistory);
    }

    public void LoadImageIntoSpecular(bool addToHistory, string path)
    {
        LoadImageInto(ref SourceSpecular, ref TweakedSpecularPaint, path, PaintHistoryBase.EditedMapType.Specular, addToHistory);
    }

    public void LoadImageIntoMetalness(bool addToHistory, string path)
    {
        LoadImageInto(ref SourceMetalness, ref TweakedMetalnessPaint, path, PaintHistoryBase.EditedMapType.Metalness, addToHistory);
    }

    public void LoadImageIntoGloss(bool addToHistory, string path)
    {
        LoadImageInto(ref SourceGloss, ref TweakedGlossPaint, path, PaintHistoryBase.EditedMapType.Gloss, addToHistory);
    }

    public void LoadImageIntoDisplacement(bool addToHistory, string path)
    {
        LoadImageInto(ref SourceDisplacement, ref TweakedDisplacementPaint, path, PaintHistoryBase.EditedMapType.Displacement, addToHistory);
    }

    void LoadImageInto(ref RenderTexture source, ref RenderTexture paintCopy, string path, PaintHistoryBase.EditedMapType mapType, bool addToHistory)
    {
        bool displacement = mapType == PaintHistoryBase.EditedMapType.Displacement;
        RenderTexture loaded = displacement ? FreeImageManager.Instance.LoadImage(path, false, false, true) : FreeImageManager.Instance.LoadImage(path);
        if (!loaded)
        {
            Debug.LogWarning("Could not load " + path + " into " + mapType);
            return;
        }
        if (Settings.Type == LayerType.Paint)
        {
            Resize(ref loaded, PaintSettings.Resolution);
        }
        DestroyMap(ref source);
        DestroyMap(ref paintCopy);
        source = loaded;
        if (displacement)
        {
            TextureHelper.UpdatePaintedNormals(this);
        }
        if (addToHistory)
        {
            PaintHistoryManager.Instance.AddLoadMapToHistory(mapType, path);
            MapsChanged();
        }
    }

    // MaxBitDepth*: the deepest bits per channel among the maps packed together, 0 without maps.
    public int MaxBitDepthDiffuseAO()
    {
        return BitDepth(SourceDiffuse, SourceAO);
    }

    public int MaxBitDepthAlbedoAO()
    {
        return BitDepth(SourceAlbedo, SourceAO);
    }

    public int MaxBitDepthSpecular()
    {
        return BitDepth(SourceSpecular);
    }

    public int MaxBitDepthMetalness()
    {
        return BitDepth(SourceMetalness);
    }

    public int MaxBitDepthNormalsGloss()
    {
        return BitDepth(SourceNormals, SourceGloss);
    }

    static int BitDepth(params RenderTexture[] maps)
    {
        int bits = 0;
        foreach (RenderTexture map in maps)
        {
            if (map)
            {
                bits = Mathf.Max(bits, TextureHelper.TextureFormatBitDepth(map.format));
            }
        }
        return bits;
    }

    #endregion
}
