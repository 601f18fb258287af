using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Networking;

/// <summary>
/// Class to handle the loading of Decal Layers from PBR renders and source textures.
/// </summary>
public class LayerLoadFileCollection
{

    // This is just used to filter calls to Directory.GetFiles() so we don't get extra files we can't use.
    public readonly List<string> UsefulFileTypes = new List<string> { ".exr", ".tif", ".tiff", ".png", ".targa", ".tga", ".jpg", ".jpeg", ".json" };
    public LayerLoadFile Json;
    public LayerLoadFile Preview;
    public LayerLoadFile Diffuse;
    public LayerLoadFile Albedo;
    public LayerLoadFile Specular;
    public LayerLoadFile Cavity;
    public LayerLoadFile Gloss;
    public LayerLoadFile Roughness;
    public LayerLoadFile Normal;
    public LayerLoadFile Displacement;
    public LayerLoadFile AO;
    public LayerLoadFile Metalness;
    public LayerLoadFile Opacity;

    public LayerLoadFileCollection(ScanLayer.LayerType layerType, string diskPath)
    {
        LoadStatusesFromPath(diskPath);
        // Without a loaded json the map entries stay unset: the caller reads Json.Status.
        if (Json.Status != Status.Loaded)
            return;

        // Initialize LayerLoadingStatuses for each layer type based on what needs to be loaded.
        // Always load Previews, Normals, and Gloss/Roughness
        switch (layerType)
        {
            // Object and Atlas layers need the same maps as Surface, plus Opacity.
            case ScanLayer.LayerType.Object:
            case ScanLayer.LayerType.Atlas:
                Json.Needed = true;
                Gloss.Needed = true;
                AO.Needed = true;
                Displacement.Needed = true;
                Normal.Needed = true;
                Preview.Needed = true;
                // The workflow is read once, at construction. A collection built under one
                // workflow keeps that workflow's Needed flags.
                if (Mixer.UsingMetalnessWorkflow)
                {
                    Metalness.Needed = true;
                    Albedo.Needed = true;
                }
                else
                {
                    Diffuse.Needed = true;
                    Specular.Needed = true;
                }
                Opacity.Needed = true;
                break;
            case ScanLayer.LayerType.Surface:
                Json.Needed = true;
                Gloss.Needed = true;
                AO.Needed = true;
                Displacement.Needed = true;
                Normal.Needed = true;
                Preview.Needed = true;
                if (Mixer.UsingMetalnessWorkflow)
                {
                    Metalness.Needed = true;
                    Albedo.Needed = true;
                }
                else
                {
                    Diffuse.Needed = true;
                    Specular.Needed = true;
                }
                break;
            default:
                Debug.LogError("Creating LayerLoadStatus for unimplemented LayerType");
                break;
        }
    }

    #region returners
    /// <summary>
    /// Json is not in this list, so the reporting methods below never report it.
    /// </summary>
    public List<LayerLoadFile> AllMaps()
    {
        var ret = new List<LayerLoadFile>();

        ret.Add(Preview);
        ret.Add(Diffuse);
        ret.Add(Albedo);
        ret.Add(Specular);
        ret.Add(Cavity);
        ret.Add(Gloss);
        ret.Add(Roughness);
        ret.Add(Normal);
        ret.Add(Displacement);
        ret.Add(AO);
        ret.Add(Metalness);
        ret.Add(Opacity);


        return ret;
    }

    /// <summary>
    /// A needed map counts as unrecoverable only if it is neither Found nor generatable. A map with
    /// status Loaded or Loading still lands here unless CanBeGenerated is set.
    /// </summary>
    public List<LayerLoadFile> MissingMapsThatCannotBeGenerated()
    {
        var neededMaps = NeededMaps();
        var ret = new List<LayerLoadFile>();
        foreach (var map in neededMaps)
            if (map.Status != Status.Found && !map.CanBeGenerated)
                ret.Add(map);

        return ret;
    }

    public List<LayerLoadFile> MapsThatFailedLoading()
    {
        var allMaps = AllMaps();
        var ret = new List<LayerLoadFile>();
        foreach (var map in allMaps)
            if (map.Status == Status.LoadingFailed)
                ret.Add(map);

        return ret;
    }

    public List<LayerLoadFile> NeededMaps()
    {
        List<LayerLoadFile> all = AllMaps();
        var ret = new List<LayerLoadFile>();
        foreach (var map in all)
            if (map.Needed)
                ret.Add(map);
        return ret;
    }
    #endregion

    public void ClearNotNeededMaps()
    {
        var allMaps = AllMaps();
        foreach (var map in allMaps)
        {
            if (!map.Needed && map.LoadedMap != null)
            {
                Debug.Log("Destroying unused map " + map.Content);
                // Object is UnityEngine.Object here, because System is not imported. Clearing
                // LoadedMap afterwards prevents a second Destroy on a later call.
                Object.Destroy(map.LoadedMap);
                map.LoadedMap = null;
            }
        }
    }

    private void LoadStatusesFromPath(string diskPath)
    {
        var foundPathInfo = Directory.GetFiles(diskPath);
        List<string> filesOnDisk = new List<string>();
        for (int i = 0; i < foundPathInfo.Length; ++i)
        {
            // The lowercased path is only used to test the extension. The original-case path is
            // kept so later file access uses the exact name.
            var path = foundPathInfo[i].ToLower();
            var extension = Path.GetExtension(path);
            if (UsefulFileTypes.Contains(extension))
                filesOnDisk.Add(foundPathInfo[i]);
        }

        // Make sure json exists
        Json = CheckLayerLoadContent(Content.Json, filesOnDisk);
        // The JSON is loaded only when a .json file is Found. Any other outcome leaves
        // jsonLoadResult false and the maps unassigned.
        bool jsonLoadResult = false;

        // Load json to get decal paths
        if (Json.Status == Status.Found)
            jsonLoadResult = Json.LoadJson();

        // Every map field except Json is assigned only inside this branch, so the texture map
        // fields are set only when the JSON loaded.
        if (jsonLoadResult)
        {
            Json.Status = Status.Loaded;
            // For each possibility, set flags.
            Diffuse = CheckLayerLoadContent(Content.Diffuse, filesOnDisk);
            Albedo = CheckLayerLoadContent(Content.Albedo, filesOnDisk);
            Specular = CheckLayerLoadContent(Content.Specular, filesOnDisk);
            Cavity = CheckLayerLoadContent(Content.Cavity, filesOnDisk);
            Gloss = CheckLayerLoadContent(Content.Gloss, filesOnDisk);
            Roughness = CheckLayerLoadContent(Content.Roughness, filesOnDisk);
            Normal = CheckLayerLoadContent(Content.Normal, filesOnDisk);
            Displacement = CheckLayerLoadContent(Content.Displacement, filesOnDisk);
            AO = CheckLayerLoadContent(Content.AO, filesOnDisk);
            Metalness = CheckLayerLoadContent(Content.Metalness, filesOnDisk);
            Preview = CheckLayerLoadContent(Content.Preview, filesOnDisk);
            Opacity = CheckLayerLoadContent(Content.Opacity, filesOnDisk);

            // Decide if certain unfound things can be generated

            // - Gloss can be generated from roughness
            if (Roughness.Status == Status.Found)
                Gloss.CanBeGenerated = true;
            // - Preview can be rendered from Diffuse or Albedo.
            if (Diffuse.Status == Status.Found || Albedo.Status == Status.Found)
                Preview.CanBeGenerated = true;
            // - Diffuse or Albedo can be generated from the other
            if (Albedo.Status == Status.Found)
                Diffuse.CanBeGenerated = true;
            if (Diffuse.Status == Status.Found)
                Albedo.CanBeGenerated = true;

            // Metalness and Specular can always be generated
            Metalness.CanBeGenerated = true;
            Specular.CanBeGenerated = true;

            // AO can always be generated
            AO.CanBeGenerated = true;

            // Displacement can default if no textures exist in the json
            if (!Json.JsonValues.HasMapEntriesForContent(Content.Displacement))
                Displacement.CanBeGenerated = true;

            // Gloss can default if no textures exist in the json
            if (!Json.JsonValues.HasMapEntriesForContent(Content.Roughness) && !Json.JsonValues.HasMapEntriesForContent(Content.Gloss))
                Gloss.CanBeGenerated = true;
        }
        else
        {
            Debug.LogError("Could not load json from " + diskPath);
        }

    }

    /// <summary>
    /// The needed and canBeGenerated parameters are always left at false by this class; callers set
    /// the flags afterwards.
    /// </summary>
    private LayerLoadFile CheckLayerLoadContent(Content content, List<string> filesOnDisk, bool needed = false, bool canBeGenerated = false)
    {
        Status foundStatus = Status.NotFound;
        string diskPath = null;

        if (content == Content.Json)
        {
            // We expect there to be only 1
            foreach (string filePath in filesOnDisk)
            {
                var lowerFileName = Path.GetFileName(filePath).ToLower();
                // The first .json in directory enumeration order is used, which is not a defined
                // order when several exist.
                if (lowerFileName.EndsWith(".json"))
                {
                    foundStatus = Status.Found;
                    diskPath = filePath;
                    break;
                }
            }
        }
        else if (content == Content.Preview)
        {
            // We expect there to be only 1
            foreach (string filePath in filesOnDisk)
            {
                var lowerFileName = Path.GetFileName(filePath).ToLower();
                // The first file whose name ends in "preview.png" is used, so a name like
                // "xpreview.png" also qualifies.
                if (lowerFileName.EndsWith("preview.png"))
                {
                    foundStatus = Status.Found;
                    diskPath = filePath;
                    break;
                }
            }
        }
        else
        {
            // For evey texture entry in the json that matches our File's Content, then
            // get the file on disk (if there is one).
            List<MapInJson> contentEntries = new List<MapInJson>();
            // Only maps the JSON describes can be found; a texture file on disk with no matching
            // JSON entry stays NotFound.
            foreach (MapInJson textureEntry in Json.JsonValues.MapEntries)
            {
                if (textureEntry.MapContent == content)
                    contentEntries.Add(textureEntry);
            }
            // contentEntries contains the paths to all files of this type in JSON, though we 
            // don't know if those exist on disk. Let's confirm.
            List<MapInJson> entriesOnDisk = new List<MapInJson>();
            foreach (MapInJson contentEntry in contentEntries)
            {
                foreach (string filePath in filesOnDisk)
                {
                    var lowerFileName = Path.GetFileName(filePath).ToLower();
                    // We can't expect the file name URI given by the json to exactly match the file name found by Directory (because case!), so
                    // let's just match endings
                    if (lowerFileName.EndsWith(contentEntry.URI))
                    {
                        // FoundPath is overwritten on each disk match, so an entry matching
                        // several files keeps the last one. The entry is still added to entriesOnDisk
                        // once per match.
                        contentEntry.FoundPath = filePath;
                        entriesOnDisk.Add(contentEntry);
                    }
                }
            }

            // entriesOnDisk contains all possible matching files on disk. This could include dupes,
            // because of 4K/2K/1K version dupes; the first entry in json order with a usable
            // extension is taken.
            MapInJson foundEntry = null;
            // The first candidate in JSON order whose extension is in UsefulFileTypes wins. The
            // order of UsefulFileTypes does not rank extensions; it only filters them.
            foreach (MapInJson candidateEntry in entriesOnDisk)
            {
                bool foundBestExtension = false;
                string foundExtension = Path.GetExtension(candidateEntry.URI).ToLower();
                foreach (string desiredExtension in UsefulFileTypes)
                {
                    if (foundExtension == desiredExtension)
                    {
                        foundEntry = candidateEntry;
                        foundBestExtension = true;
                        break;
                    }
                }
                if (foundBestExtension)
                    break;
            }
            if (foundEntry != null)
            {
                Debug.Log(content.ToString() + " - best matched file: " + foundEntry.FoundPath);
                foundStatus = Status.Found;
                diskPath = foundEntry.FoundPath;

                // The displacement scale follows the chosen file, since resolution variants can
                // carry different scales.
                if (content == Content.Displacement)
                    Json.JsonValues.SelectedDisplacementScale = foundEntry.DisplacementScale;
            }
        }
        return new LayerLoadFile
        {
            Content = content,
            Status = foundStatus,
            DiskPath = diskPath,
            Needed = needed,
            CanBeGenerated = canBeGenerated
        };
    }


    public bool GenerateMap(LayerLoadFile target, int wantedResolution)
    {
        if (!target.CanBeGenerated)
            return false;

        // Any previous map is dropped without being destroyed. If no case produces a map, the
        // method returns false.
        target.LoadedMap = null;

        switch (target.Content)
        {
            case Content.Albedo:
                if (Diffuse.Status == Status.Found)
                    Diffuse.LoadMap();
                if (Specular.Status == Status.Found)
                    Specular.LoadMap();
                // Metalness is read or generated first because albedo conversion consumes it. For
                // Metalness, CanBeGenerated is always true once the JSON loaded.
                if (Metalness.Status == Status.Found)
                    Metalness.LoadMap();
                else if (Metalness.Status == Status.NotFound && Metalness.CanBeGenerated)
                    GenerateMap(Metalness, wantedResolution);
                // Without a loaded Diffuse the target stays null and its status is unchanged, even
                // if Diffuse.CanBeGenerated is true.
                var foundDiffuse = Diffuse.LoadedMap != null;
                if (foundDiffuse)
                {
                    target.LoadedMap = MapConverter.Instance.CreateAlbedoMap(Diffuse.LoadedMap, Specular.LoadedMap, Metalness.LoadedMap);
                    target.Status = Status.Loaded;
                }
                break;
            case Content.Metalness:
                // From specular
                if (Specular.Status == Status.Found)
                    Specular.LoadMap();

                // Specular may still be null here, when it was not Found or failed to load, and
                // the converter receives that null.
                target.LoadedMap = MapConverter.Instance.CreateMetalnessMap(Specular.LoadedMap);
                target.Status = Status.Loaded;
                break;
            case Content.Diffuse:
                // From albedo
                if (Albedo.Status == Status.Found)
                    Albedo.LoadMap();
                if (Metalness.Status == Status.Found)
                    Metalness.LoadMap();
                if (Albedo.LoadedMap != null)
                {
                    target.LoadedMap = MapConverter.Instance.CreateDiffuseMap(Albedo.LoadedMap, Metalness.LoadedMap);
                    target.Status = Status.Loaded;
                }
                break;
            case Content.Specular:
                // From Albedo
                if (Albedo.Status == Status.Found)
                    Albedo.LoadMap();
                if (Metalness.Status == Status.Found)
                    Metalness.LoadMap();
                // Either input may be null, as for metalness above.
                target.LoadedMap = MapConverter.Instance.CreateSpecularMap(Albedo.LoadedMap, Metalness.LoadedMap);
                target.Status = Status.Loaded;
                break;
            case Content.Gloss:
                // From Roughness
                if (Roughness.Status == Status.Found)
                    Roughness.LoadMap();

                // This falls back to a flat value when no roughness loaded. This covers the case
                // where the JSON lists no roughness or gloss map.
                if (Roughness.LoadedMap != null)
                {
                    target.LoadedMap = MapConverter.Instance.RoughnessToGloss(Roughness.LoadedMap);
                }
                else
                {
                    // The flat gloss value is 0.2 in every channel, written to a single-channel R8
                    // texture.
                    target.LoadedMap = TextureHelper.FlatRenderTexture(new Color(0.2f, 0.2f, 0.2f), RenderTextureFormat.R8, false, true, "flat gloss");
                }
                break;
            case Content.Displacement:
                // Just flat displacement
                target.LoadedMap = TextureHelper.FlatRenderTexture(Color.gray, RenderTextureFormat.R8, false, true, "flat displacement");
                break;
            case Content.AO:
                // We assume that AO can always just be a flat white
                Debug.Log("Generating white AO");
                // White AO means no occlusion, which is why AO is always marked generatable.
                target.LoadedMap = TextureHelper.FlatRenderTexture(Color.white, RenderTextureFormat.R8, false, false, "Generated AO");
                target.Status = Status.Loaded;
                break;
            case Content.Preview:
                // Simple
                if (Diffuse.Status == Status.Found)
                    Diffuse.LoadMap();
                if (Diffuse.LoadedMap != null)
                {
                    // Preview and Diffuse then hold the same texture object, so destroying either
                    // one invalidates the other.
                    target.LoadedMap = Diffuse.LoadedMap;
                    target.Status = Status.Loaded;
                }
                else
                {
                    // If Diffuse not available, try Albedo
                    if (Albedo.Status == Status.Found)
                        Albedo.LoadMap();
                    if (Albedo.LoadedMap != null)
                    {
                        // This is the same sharing as above, but with Albedo.
                        target.LoadedMap = Albedo.LoadedMap;
                        target.Status = Status.Loaded;
                    }
                }
                break;
            default:
                Debug.LogError("Trying to generate map of unimplemented type");
                target.Status = Status.LoadingFailed;
                break;
        }

        // Generated maps are clamped to the requested size, which may replace the texture that the
        // ref points to.
        if (target.LoadedMap != null)
            TextureHelper.ClampRenderTextureSize(ref target.LoadedMap, wantedResolution);

        // Success is judged by LoadedMap alone, whatever the status.
        return target.LoadedMap != null;
    }

    public bool SomeFileLoading() // Are we in the process of loading anything right now
    {
        // Opacity is not checked here, so an Opacity load in progress does not count.
        return Json.Status == Status.Loading ||
            Preview.Status == Status.Loading ||
            Diffuse.Status == Status.Loading ||
            Albedo.Status == Status.Loading ||
            Specular.Status == Status.Loading ||
            Cavity.Status == Status.Loading ||
            Gloss.Status == Status.Loading ||
            Roughness.Status == Status.Loading ||
            Normal.Status == Status.Loading ||
            Displacement.Status == Status.Loading ||
            AO.Status == Status.Loading ||
            Metalness.Status == Status.Loading;
    }
}
