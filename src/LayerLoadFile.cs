using System;
using System.IO;
using UnityEngine;

/// <summary>
/// One file of a layer's asset folder: what it holds, where it is on disk, whether the layer needs it, and
/// how far its loading went. The json entry also holds the values read from the json.
/// </summary>
public class LayerLoadFile
{
    public Content Content;
    public Status Status;
    public string DiskPath;
    public bool Needed;
    public bool CanBeGenerated;
    public RenderTexture LoadedMap;
    public LayerJsonValues JsonValues;

    /// <summary>
    /// Reads the json at DiskPath. A file that cannot be read or parsed marks this entry LoadingFailed.
    /// </summary>
    public bool LoadJson()
    {
        try
        {
            JsonValues = LayerJsonValues.Parse(File.ReadAllText(DiskPath));
            return true;
        }
        catch (Exception e)
        {
            Debug.LogWarning("Could not read json " + DiskPath + ": " + e.Message);
            JsonValues = null;
            Status = Status.LoadingFailed;
            return false;
        }
    }

    /// <summary>
    /// Loads a Found file into LoadedMap, in the color space and channel layout of its content. Does nothing
    /// when a map is already loaded or no file was found.
    /// </summary>
    public void LoadMap()
    {
        if (LoadedMap != null || Status != Status.Found)
            return;

        bool linear = false;
        bool grayscale = false;
        switch (Content)
        {
            case Content.Gloss:
            case Content.Roughness:
            case Content.Displacement:
            case Content.Metalness:
            case Content.Opacity:
                linear = true;
                grayscale = true;
                break;
            case Content.Normal:
                linear = true;
                break;
            case Content.AO:
            case Content.Cavity:
                grayscale = true;
                break;
        }

        Status = Status.Loading;
        try
        {
            // Displacement keeps its full float range.
            LoadedMap = Singleton<FreeImageManager>.Instance.LoadImage(DiskPath, linear, grayscale, Content == Content.Displacement, false, false);
        }
        catch (Exception e)
        {
            Debug.LogWarning("Could not load " + Content + " from " + DiskPath + ": " + e.Message);
            LoadedMap = null;
        }
        if (LoadedMap != null)
        {
            LoadedMap.name = Content + " " + Path.GetFileName(DiskPath);
            Status = Status.Loaded;
        }
        else
        {
            Status = Status.LoadingFailed;
        }
    }
}
