using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

/// <summary>
/// Loads a layer's asset folder (json, preview and texture maps) into the layer's source maps at the
/// working resolution, generating the maps that can be made from others. A layer whose folder, json or
/// needed maps are missing becomes a missing (flat, magenta) layer. Either way the layer is then handed
/// back to the LayerOrganizer, which counts it as added.
/// </summary>
public class LayerDataLoader : MonoBehaviour
{
    public static LayerDataLoader Instance;

    private const int previewSize = 128;
    private int loadsRunning;

    /// <summary>
    /// True from the call to LoadLayerMapsFromFolder until that layer's maps are in place.
    /// </summary>
    public bool CurrentlyLoadingSomething
    {
        get { return loadsRunning > 0; }
    }

    void Awake()
    {
        Instance = this;
    }

    /// <param name="awakeCall">True for a new layer: its label, id and average colors come from the asset.</param>
    /// <param name="specificNormalmapPath">A normal map file to use instead of the one the json names.</param>
    /// <param name="diffuseAsPreview">Take the layer icon from the color map rather than a preview file.</param>
    public void LoadLayerMapsFromFolder(ScanLayer layer, string folderPath, bool awakeCall, string specificNormalmapPath, bool diffuseAsPreview)
    {
        loadsRunning++;
        StartCoroutine(LoadRoutine(layer, folderPath, awakeCall, specificNormalmapPath, diffuseAsPreview));
    }

    private IEnumerator LoadRoutine(ScanLayer layer, string folderPath, bool awakeCall, string specificNormalmapPath, bool diffuseAsPreview)
    {
        // One frame, so the new layer's stack item is set up before its maps arrive.
        yield return null;

        LayerLoadFile[] badStatuses;
        try
        {
            badStatuses = layer ? LoadMaps(layer, folderPath, awakeCall, specificNormalmapPath, diffuseAsPreview) : null;
        }
        catch (Exception e)
        {
            Debug.LogException(e);
            badStatuses = new[] { new LayerLoadFile { Content = Content.Asset, Status = Status.LoadingFailed } };
        }
        loadsRunning--;

        // A layer removed while loading is not handed back.
        if (!layer)
            yield break;

        if (badStatuses != null)
        {
            if (awakeCall && string.IsNullOrEmpty(layer.Settings.ContentID))
                layer.Settings.Label = Path.GetFileName(folderPath.TrimEnd('/', '\\'));
            LayerOrganizer.Instance.SetupMissingLayer(layer, badStatuses, layer.Settings.Label, layer.Settings.ContentID, layer.Settings);
        }
        else
        {
            LayerPrePacker.Instance.AdjustLayerTextures(layer);
            LayerOrganizer.Instance.SetupLayerMeta(layer, awakeCall);
        }
    }

    /// <summary>
    /// Returns null when the maps were loaded, else the statuses that made the layer unusable.
    /// </summary>
    private LayerLoadFile[] LoadMaps(ScanLayer layer, string folderPath, bool awakeCall, string specificNormalmapPath, bool diffuseAsPreview)
    {
        if (string.IsNullOrEmpty(folderPath) || !Directory.Exists(folderPath))
            return new[] { new LayerLoadFile { Content = Content.Asset, Status = Status.NotFound } };
        if (Directory.GetFiles(folderPath, "*.json").Length == 0)
            return new[] { new LayerLoadFile { Content = Content.Json, Status = Status.NotFound } };

        LayerLoadFileCollection files = new LayerLoadFileCollection(layer.Settings.Type, folderPath);
        // The collection leaves its map entries unset when the json does not load.
        if (files.Json.Status != Status.Loaded)
            return new[] { new LayerLoadFile { Content = Content.Json, Status = Status.LoadingFailed } };

        LayerJsonValues json = files.Json.JsonValues;
        if (awakeCall)
        {
            if (!string.IsNullOrEmpty(json.Name))
                layer.Settings.Label = json.Name;
            layer.Settings.ContentID = json.ID;
        }

        if (!string.IsNullOrEmpty(specificNormalmapPath))
        {
            files.Normal.DiskPath = specificNormalmapPath;
            files.Normal.Status = Status.Found;
        }
        if (diffuseAsPreview)
        {
            files.Preview.Status = Status.NotFound;
            files.Preview.CanBeGenerated = true;
        }

        List<LayerLoadFile> missing = files.MissingMapsThatCannotBeGenerated();
        if (missing.Count > 0)
            return missing.ToArray();

        int resolution = Mixer.Instance.WorkingResolution;
        List<LayerLoadFile> badStatuses = new List<LayerLoadFile>();
        foreach (LayerLoadFile map in files.NeededMaps())
        {
            if (map.Content == Content.Preview)
                continue;
            // A map may already be loaded as the source of another map's conversion.
            if (map.LoadedMap == null && map.Status == Status.Found)
                map.LoadMap();
            // A found file that failed to load is generated where it can be.
            if (map.LoadedMap == null && map.CanBeGenerated)
                files.GenerateMap(map, resolution);
            if (map.LoadedMap != null)
                TextureHelper.ClampRenderTextureSize(ref map.LoadedMap, resolution);
            else
                badStatuses.Add(map);
        }

        bool metalness = Mixer.UsingMetalnessWorkflow;
        if (metalness)
        {
            Replace(ref layer.SourceAlbedo, files.Albedo.LoadedMap);
            Replace(ref layer.SourceMetalness, files.Metalness.LoadedMap);
            Replace(ref layer.SourceDiffuse, null);
            Replace(ref layer.SourceSpecular, null);
        }
        else
        {
            Replace(ref layer.SourceDiffuse, files.Diffuse.LoadedMap);
            Replace(ref layer.SourceSpecular, files.Specular.LoadedMap);
            Replace(ref layer.SourceAlbedo, null);
            Replace(ref layer.SourceMetalness, null);
        }
        Replace(ref layer.SourceGloss, files.Gloss.LoadedMap);
        Replace(ref layer.SourceNormals, files.Normal.LoadedMap);
        Replace(ref layer.SourceDisplacement, files.Displacement.LoadedMap);
        Replace(ref layer.SourceAO, files.AO.LoadedMap);
        Replace(ref layer.SourceOpacity, files.Opacity.Needed ? files.Opacity.LoadedMap : null);

        SetPreview(layer, files, metalness ? layer.SourceAlbedo : layer.SourceDiffuse, diffuseAsPreview);
        if (awakeCall)
            SetAverageColors(layer, metalness);
        // Conversion sources (roughness, the other workflow's maps) are dropped.
        files.ClearNotNeededMaps();

        layer.DisplacementScale = json.SelectedDisplacementScale;
        layer.ScanAreaVector = json.ScanArea;
        layer.BiggestScanAreaSide = Mathf.Max(json.ScanArea.x, json.ScanArea.y);
        layer.LastAttemptedLoadResolution = resolution;
        layer.InvalidLayer = false;
        layer.badStatuses = badStatuses.ToArray();
        return null;
    }

    /// <summary>
    /// The icon comes from the preview file, or from the color map when there is none. A loaded preview
    /// file is only needed for the icon and is released afterwards.
    /// </summary>
    private void SetPreview(ScanLayer layer, LayerLoadFileCollection files, RenderTexture colorMap, bool diffuseAsPreview)
    {
        RenderTexture source = null;
        if (!diffuseAsPreview && files.Preview.Status == Status.Found)
        {
            files.Preview.LoadMap();
            source = files.Preview.LoadedMap;
        }
        if (source == null)
            source = colorMap;
        if (source != null)
            layer.PresImage = TextureHelper.SpriteFromTexture(source, previewSize, previewSize, true, false, false);
        if (files.Preview.LoadedMap != null && files.Preview.LoadedMap != colorMap)
            Destroy(files.Preview.LoadedMap);
        files.Preview.LoadedMap = null;
    }

    /// <summary>
    /// Makes the asset's own average colors the layer's current and original colors, so color tweaks start
    /// from what the maps hold.
    /// </summary>
    private static void SetAverageColors(ScanLayer layer, bool metalness)
    {
        LayerPreset settings = layer.Settings;
        if (metalness)
        {
            SetAverage(settings.AlbedoChannel, layer.SourceAlbedo, false);
            SetAverage(settings.MetalnessChannel, layer.SourceMetalness, true);
        }
        else
        {
            SetAverage(settings.DiffuseChannel, layer.SourceDiffuse, false);
            SetAverage(settings.SpecularChannel, layer.SourceSpecular, false);
        }
        SetAverage(settings.GlossChannel, layer.SourceGloss, true);
        SetAverage(settings.AOChannel, layer.SourceAO, false);
    }

    private static void SetAverage(LayerMap channel, RenderTexture map, bool linear)
    {
        if (channel == null || map == null)
            return;
        Color average = ColorHelper.AverageColorFromTextureRGB(map, linear, true);
        channel.AverageColor = average;
        channel.AverageColorOriginal = average;
    }

    /// <summary>
    /// Puts a new map into a layer's source field, destroying the map it held before.
    /// </summary>
    private static void Replace(ref RenderTexture field, RenderTexture map)
    {
        if (field != null && field != map)
            Destroy(field);
        field = map;
    }
}
