/*
 * Shows a dialog that saves the current mix to disk as a custom surface. Open fills the name,
 * resolution, category and tags from the project's stored preset or from defaults, then builds one
 * export row per map type for the active workflow. Save checks the form and starts ExportAssets,
 * which asks before replacing an existing surface folder and switches to the export resolution
 * when needed. It then writes a preview PNG, each enabled map and a JPG copy of it, registers the
 * asset, switches back and stores the dialog's choices as the new preset.
 * MixerManager.Instance.AssetBeingWritten holds the target folder during the write, so a second
 * export of the same folder stops at once.
 */
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using Evvezo;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using LitJson;

public class SaveAsSurface : MonoBehaviour {

    [Header("Preset Map Exports:")]
    [Space(3)]
    public StandardMap.MapType[] SpecularMaps;
    public StandardMap.MapType[] MetalnessMaps;

    [Space(10)]
    public Sprite PlusIcon;

    /// <summary>
    /// These types are passed as required to InitializeForOutput. SpawnMaps later forces on any row
    /// whose toggle is not interactable.
    /// </summary>
    readonly List<StandardMap.MapType> requiredMaps = new List<StandardMap.MapType>{StandardMap.MapType.Diffuse, StandardMap.MapType.Albedo, StandardMap.MapType.Displacement, StandardMap.MapType.Normal };

    public Camera ThumbCamera;
    public RectTransform Window;
    public Image ThumbImage;
    public InputField Name;
    public Dropdown Resolution;
    public DatabaseDropdown Material;
    public InputField Area;
    /// <summary>
    /// Comes from the stored preset or a new random ID on Open. ExportAssets replaces it with a
    /// fresh ID for a new folder, or with the "id" read from the folder's existing JSON when
    /// overwriting.
    /// </summary>
    private string assetID;
    /// <summary>
    /// Export rows currently shown. LoadDefaultMaps destroys them and rebuilds them on every Open.
    /// </summary>
    List<StandardMap> AllMaps = new List<StandardMap>();
    public BusyCanvas ProgressBar;
    public AssetTagField TagField;

    public StandardMap MapTemplate;
    BlitLoop workLoop;
    LayerOrganizer layerOrganizer;

    ThumbCamera thumbCam;
    /// <summary>
    /// Thumbnail made by GetThumb, encoded as the preview PNG during export, and destroyed in
    /// CloseAction.
    /// </summary>
    Texture2D tempTex2D;

    private void Awake() {
        // Hidden template that SpawnMaps clones into its parent for every export row.
        MapTemplate.gameObject.SetActive(false);
    }

    /// <summary>
    /// ExportAssets waits frame by frame while this is true. OverwriteApproved clears it to let the
    /// export continue.
    /// </summary>
    bool askingToReplace;

    void OverwriteApproved() {
        Debug.Log("Overwrite custom surface approved by user");
        askingToReplace = false;
    }

    void OverwriteCanceled() {
        Debug.Log("Overwrite custom surface canceled by user");
        // The string overload stops only coroutines started by name, which is why Save starts
        // ExportAssets by name. The flag is cleared here because the stopped coroutine never
        // reaches its own cleanup.
        StopCoroutine("ExportAssets");
        MixerManager.Instance.AssetBeingWritten = string.Empty;
    }

    void GetThumb() {
        thumbCam = FindObjectOfType<ThumbCamera>();
        // Renders a thumbnail 360 wide and LayerPrePacker.StandardHeight high into ThumbImage and
        // keeps the texture for the preview file.
        tempTex2D = thumbCam.CreateThumbForExport(ThumbImage, 360, LayerPrePacker.StandardHeight);
    }

    StandardMap glossMap;
    StandardMap roughnessMap;

    public void Open() {
        thumbCam = FindObjectOfType<ThumbCamera>();
        workLoop = BlitLoop.WorkResLoop;
        gameObject.SetActive(true);
        GetThumb();
        
        float width = GroundPlanes.Instance.Width;
        // A ground width of 4 gives "4x4 m"; this text is stored as the asset's area.
        Area.text = width + "x" + width + " m";

        TagField.ClearTags();
        Material.Reset();

        if (!layerOrganizer) {
            layerOrganizer = FindObjectOfType<LayerOrganizer>();
        }

        // A preset saved by an earlier export restores that export's settings; without one,
        // project defaults are used.
        SaveAsSurfacePreset storedPreset = layerOrganizer.CurrentMixerAsset.SASPreset;

        if (storedPreset != null) {
            Debug.Log("Loading stored Save as Surface settings");
            Name.text = storedPreset.Name;
            assetID = storedPreset.AssetID;
			if (storedPreset.Tags != null) {
				foreach (string tagStr in storedPreset.Tags) {
					TagField.AddTag(tagStr);
				}
			}
            // The preset stores pixels, which are turned back into a dropdown index.
            Resolution.value = ResolutionHelper.IndexFromPixels(storedPreset.Resolution);
            Material.AddOption(storedPreset.Material);
        } else {
            Debug.Log("Using default Save as Surface settings");
            Name.text = layerOrganizer.CurrentMixerAsset.ProjectName;
            Resolution.value = FindObjectOfType<Mixer>().CurrentWorkResIndex;
            // This ID holds only if the folder already exists; ExportAssets draws a fresh one for
            // a new folder.
            assetID = DatabaseHelper.RandomID();
        }

        LoadDefaultMaps(storedPreset);
    }

    public void Close() {
        GetComponent<CanvasFader>().FadeOut(CloseAction);
    }

    void CloseAction() {
        Destroy(tempTex2D);
        gameObject.SetActive(false);
    }

    const string surfaces = "surfaces";
    const string previewSuffix = "_surface_Preview.png";

    /// <summary>
    /// The folder is named exactly after the typed name, so reusing a name targets the same folder
    /// and can trigger the replace prompt.
    /// </summary>
    private string RootDir() {
        string assetName = Name.text;
        return Path.Combine(PathManager.CustomSurfacesDir(), assetName);
    }

    /// <summary>
    /// Runs across many frames. Each wait lets the fade, resolution switch, blits, update loop and
    /// progress bar finish before the next step reads their results.
    /// </summary>
    IEnumerator ExportAssets() {

        string assetRootDir = RootDir();

		// An export of this same folder is already running, so this one stops.
		if (MixerManager.Instance.AssetBeingWritten == assetRootDir) {
			yield break;
		}

        // Reset in case an earlier run was canceled while still waiting on the prompt.
        askingToReplace = false;

        Mixer mixer = FindObjectOfType<Mixer>();
        int workResIndex = workLoop.ResolutionIndex;
        int exportResIndex = Resolution.value;

        string assetName = Name.text;
		MixerManager.Instance.AssetBeingWritten = assetRootDir;

        Debug.Log("assetRootDir:" + assetRootDir);

        if (!Directory.Exists(assetRootDir)) {
            Debug.Log("Creating a new surface:");
            // A new folder always gets a fresh ID, even when the preset held one.
            assetID = DatabaseHelper.RandomID();
            Directory.CreateDirectory(assetRootDir);
        }
        else {
            string[] oldFiles = Directory.GetFiles(assetRootDir, "*.json");
            string[] subdirs = Directory.GetDirectories(assetRootDir);
            // Only JSON files and subfolders count. A folder holding, for example, just PNG files
            // is reused without a prompt and without being wiped.
            if (subdirs.Length + oldFiles.Length > 0) {
                PopupManager.Instance.AskUserToProceed(OverwriteApproved, OverwriteCanceled, "Replace Surface", "There is already a custom surface called " + assetName + " in this Library.\n\nDo you wish to replace it?", "Replace", "Cancel");
                askingToReplace = true;

                // If the user cancels, OverwriteCanceled stops the coroutine here.
                while (askingToReplace) {
                    yield return null;
                }
                // The first JSON's "id" is reused, so the replaced surface keeps its ID. Its old
                // database entry is removed before the folder is emptied.
                string jPath = oldFiles.Length > 0 ? oldFiles[0] : null;
                if (!String.IsNullOrEmpty(jPath)) {
                    string[] lines = File.ReadAllLines(jPath);
                    string jsonString = String.Join(String.Empty, lines);
                    JsonData assetData = JsonMapper.ToObject(jsonString);
                    assetID = assetData["id"].ToString();
                }

                yield return new WaitForEndOfFrame();
                DatabaseHelper.RemoveFromDatabase(assetID);
                FileHelper.WipeDirectoryContents(assetRootDir);
                yield return new WaitForEndOfFrame();
            }
        }

        string assetMaterial = Material.UnalteredSelection();
        // With category "rock" and ID "abc" this gives "Rock_Mixer_abc_surface_Preview.png". Title
        // casing uses the current culture.
        string assetPreviewPath = Path.Combine(assetRootDir, CultureInfo.CurrentCulture.TextInfo.ToTitleCase(assetMaterial) + "_Mixer_" + assetID + previewSuffix);
        GetComponent<CanvasFader>().FadeOut(null);
        CanvasGroup cg = GetComponent<CanvasGroup>();

        // Waits until the dialog has fully faded out before the heavy work starts.
        while (cg.alpha > 0) {
            yield return null;
        }

        // Maps reload only when exporting above the current working resolution. For example,
        // working index 1 and export index 2 reload; export index 0 switches without reloading.
        bool reloadMaps = exportResIndex > mixer.CurrentWorkResIndex;

        if (reloadMaps) {
            ProgressBar.BigStatic("Switching resolution...");
        }

        if (workResIndex != exportResIndex) {
            mixer.SwitchToExportResolution(exportResIndex, reloadMaps);
            ProgressBar.BigStatic("Reloading Maps...");
            // Waits for the layer organizer to finish reloading layers at the new resolution.
            while (layerOrganizer.LoadingStuff()) {
                Debug.Log("Waiting for maps to be reloaded");
                yield return new WaitForEndOfFrame();
            }
        }
        yield return null;
        // Repacks every layer, waits for the layer-to-layer blits, runs a full update, and waits
        // for the work loop to stop, so the maps are current before they are read.
        LayerPrePacker.Instance.PrepackAllLayers(false, true);
        while (LayerBlitter.Instance.RunningLayerToLayerBlits) {
            yield return null;
        }
        yield return new WaitForEndOfFrame();
        mixer.TotalUpdateForExport();

        while (workLoop.IsLooping) {
            yield return null;
        }

        yield return new WaitForEndOfFrame();

        Evvezo.ProgressBar progressBar = MixerManager.Instance.CreateNonBlockingProgressBar();

		// When the progress bar completes, the folder lock is released. The wait before the JSON
		// step depends on this.
		progressBar.OnCompleteEvent += delegate () {
            MixerManager.Instance.AssetBeingWritten = string.Empty;

            Application.runInBackground = false;
        };

        // Keeps the export running while the application is out of focus; the completion handler
        // turns this off again.
        Application.runInBackground = true;
        // The range is the number of enabled rows.
        progressBar.StartProgress("Exporting maps", 0, TotalMaps(), Evvezo.ProgressBar.MessageFormat.CountMode);

        yield return new WaitForEndOfFrame();        

        byte[] bytes = tempTex2D.EncodeToPNG();
        File.WriteAllBytes(assetPreviewPath, bytes);

        List<StandardMap> exportedMaps = new List<StandardMap>();
        List<StandardMap> jpgInstances = new List<StandardMap>();
        List<StandardMap> displacementMaps = new List<StandardMap>();

        // Each enabled row is written in its own format, then an 8-bit JPG clone of it is written
        // too. Both go into exportedMaps, so the asset JSON lists both. Displacement originals and
        // their copies are kept for a normalization check after writing ends.
        foreach (StandardMap map in AllMaps) {
            if (map.ExportToggle.isOn) {
                map.ExportMap(assetRootDir, assetID, workLoop, progressBar);
                exportedMaps.Add(map);
                yield return null;
                // The clone is set up again as non-required before its format and bit depth are
                // overridden.
                StandardMap jpgCopy = Instantiate(map);
                jpgInstances.Add(jpgCopy);
                jpgCopy.InitializeForOutput(map.MyMapType, workLoop, false);
                jpgCopy.BitDepth = 8;
                jpgCopy.ExportFormat = "JPG";
                jpgCopy.ExportMap(assetRootDir, assetID, workLoop, progressBar, jpgCopy.ExportFormat, jpgCopy.BitDepth);
                exportedMaps.Add(jpgCopy);
                yield return null;
                if (map.MyMapType == StandardMap.MapType.Displacement) {
                    displacementMaps.Add(map);
                    displacementMaps.Add(jpgCopy);
                }
            }
        }

		// Blocks until the progress bar's completion handler clears AssetBeingWritten, so the JSON
		// is built only after all map files are written.
		yield return new WaitUntil(() => string.IsNullOrEmpty(MixerManager.Instance.AssetBeingWritten));

		foreach (StandardMap dispMap in displacementMaps) {
            dispMap.CheckForNormalizedHeightMultiplier(workLoop);
        }

        string[] assetTags = TagField.GetTags();
        // The average color is read from the work loop while it still holds export-resolution
        // data.
        string assetColorAverage = ColorHelper.AssetColorAverage(workLoop);

        JArray maps = new JArray();

        foreach (StandardMap map in exportedMaps) {
            JObject mapObj = map.ToJSON();
            maps.Add(mapObj);
        }

		// Registers the surface with both map variants, its tags, category, area and preview path.
		MixerManager.Instance.AddCustomAsset(true, assetName, assetID, assetRootDir, assetColorAverage, maps, assetTags, "surface", assetMaterial, Area.text, assetPreviewPath);

        for (int i = 0; i < jpgInstances.Count; i++) {
            // The JPG clones are removed once their JSON has been taken.
            Destroy(jpgInstances[i].gameObject);
        }

        jpgInstances.Clear();

        if (reloadMaps) {
            ProgressBar.BigStatic("Switching resolution...");
        }

        // Returns to the working resolution only if the export switched away from it.
        if (workResIndex != exportResIndex) {
            yield return null;
            mixer.SwitchBackToWorkingResolution(workResIndex, reloadMaps);
        }

        // Saved on the current project so the next Open restores name, ID, resolution in pixels,
        // category, tags and each row's toggle.
        SaveAsSurfacePreset newPreset = new SaveAsSurfacePreset();
        newPreset.Name = assetName;
        newPreset.AssetID = assetID;
        newPreset.Resolution = ResolutionHelper.PixelsFromIndex(Resolution.value);
        newPreset.Material = assetMaterial;
        newPreset.Tags = assetTags;

        foreach (StandardMap map in AllMaps) {
            switch (map.MyMapType) {
                case StandardMap.MapType.Diffuse:
                    newPreset.Diffuse = map.ExportToggle.isOn;
                    break;
                case StandardMap.MapType.Albedo:
                    newPreset.Albedo = map.ExportToggle.isOn;
                    break;
                case StandardMap.MapType.Specular:
                    newPreset.Specular = map.ExportToggle.isOn;
                    break;
                case StandardMap.MapType.Cavity:
                    newPreset.Cavity = map.ExportToggle.isOn;
                    break;
                case StandardMap.MapType.Gloss:
                    newPreset.Gloss = map.ExportToggle.isOn;
                    break;
                case StandardMap.MapType.Roughness:
                    newPreset.Roughness = map.ExportToggle.isOn;
                    break;
                case StandardMap.MapType.AO:
                    newPreset.AO = map.ExportToggle.isOn;
                    break;
                case StandardMap.MapType.Normal:
                    newPreset.Normal = map.ExportToggle.isOn;
                    break;
                case StandardMap.MapType.Displacement:
                    newPreset.Displacement = map.ExportToggle.isOn;
                    break;
                case StandardMap.MapType.Metalness:
                    newPreset.Metalness = map.ExportToggle.isOn;
                    break;
                default:
                    break;
            }
        }

        layerOrganizer.CurrentMixerAsset.SASPreset = newPreset;

        ProgressBar.BigInstaKill();
        // Calls CloseAction directly because the dialog already faded out earlier in this
        // coroutine.
        CloseAction();
    }

    /// <summary>
    /// Counts the rows whose export toggle is on. Save uses it to refuse an empty export, and the
    /// progress bar uses it as its range.
    /// </summary>
    int TotalMaps() {
        int total = 0;
        foreach (StandardMap map in AllMaps) {
            if (map.ExportToggle.isOn) {
                total++;
            }
        }
        return total;
    }

    public void Save() {

        if (string.IsNullOrEmpty(PathManager.LibraryFolder)) {
			PopupManager.Instance.ShowErrorPanel("No Library", "Could not find a library path, please set it in preferences!", PopupManager.Instance.MegascansLogo, null, null);
            return;
        }
        if (String.IsNullOrEmpty(Name.text)) {
			PopupManager.Instance.ShowErrorPanel("No Name", "Please enter a name for this surface!", PopupManager.Instance.MegascansLogo, null, null);
            return;
        }

        // Index 0 of the category dropdown counts as no category chosen.
        if (Material.Drop.value == 0) {
			PopupManager.Instance.ShowErrorPanel("No Category", "Please select a category for this surface!", PopupManager.Instance.MegascansLogo, null, null);
            return;
        }

        if (TotalMaps() == 0) {
			PopupManager.Instance.ShowErrorPanel("No Maps", "Please select the texture maps to be be saved!", PopupManager.Instance.MegascansLogo, null, null);
            return;
        }
        // Started by name so OverwriteCanceled can stop it with StopCoroutine("ExportAssets").
        StartCoroutine("ExportAssets");
    }

    /// <summary>
    /// Clones one row per type, sets each toggle from the preset, forces non-interactable toggles
    /// on, and links Gloss and Roughness so at least one of them stays on.
    /// </summary>
    void SpawnMaps(StandardMap.MapType[] types, SaveAsSurfacePreset preset) {
        AllMaps.Clear();

        foreach (StandardMap.MapType mapType in types) {

            bool required = requiredMaps.Contains(mapType);

            StandardMap newMap = Instantiate(MapTemplate, MapTemplate.transform.parent);
            newMap.name = mapType.ToString();
            newMap.InitializeForOutput(mapType, workLoop, required);
            AllMaps.Add(newMap);

            // A null preset is replaced with a new instance, so the rows take that class's default
            // flags.
            if (preset == null) {
                preset = new SaveAsSurfacePreset();
            }

            // Types the switch does not handle keep their export toggle on.
            bool exportMapOn = true;

            switch (mapType) {
                case StandardMap.MapType.Diffuse:
                    exportMapOn = preset.Diffuse;
                    break;
                case StandardMap.MapType.Albedo:
                    exportMapOn = preset.Albedo;
                    break;
                case StandardMap.MapType.Specular:
                    exportMapOn = preset.Specular;
                    break;
                case StandardMap.MapType.Cavity:
                    exportMapOn = preset.Cavity;
                    break;
                case StandardMap.MapType.Gloss:
                    exportMapOn = preset.Gloss;
                    break;
                case StandardMap.MapType.Roughness:
                    exportMapOn = preset.Roughness;
                    break;
                case StandardMap.MapType.AO:
                    exportMapOn = preset.AO;
                    break;
                case StandardMap.MapType.Normal:
                    exportMapOn = preset.Normal;
                    break;
                case StandardMap.MapType.Displacement:
                    exportMapOn = preset.Displacement;
                    break;
                case StandardMap.MapType.Metalness:
                    exportMapOn = preset.Metalness;
                    break;
                default:
                    break;
            }

            // Set before the Gloss and Roughness listeners are added below, so these first values
            // do not fire the overrides.
            newMap.ExportToggle.isOn = exportMapOn;

            if (!newMap.ExportToggle.interactable) {
                newMap.ExportToggle.isOn = true;
            }

            switch (mapType) {
                case StandardMap.MapType.Gloss:
                    newMap.ExportToggle.onValueChanged.AddListener(OverrideRoughness);
                    glossMap = newMap;
                    break;
                case StandardMap.MapType.Roughness:
                    newMap.ExportToggle.onValueChanged.AddListener(OverrideGloss);
                    roughnessMap = newMap;
                    break;
                default:
                    break;
            }
        }
        // Neither gloss nor roughness was chosen, so the one matching the workflow is turned on:
        // roughness for metalness, gloss for specular.
        if(!glossMap.ExportToggle.isOn && !roughnessMap.ExportToggle.isOn) {
            if (Mixer.UsingMetalnessWorkflow) {
                roughnessMap.ExportToggle.isOn = true;
            } else {
                glossMap.ExportToggle.isOn = true;
            }
        }
    }

    /// <summary>
    /// Unticking Roughness turns Gloss on, and OverrideRoughness does the reverse. For example,
    /// with Gloss off and Roughness on, clearing Roughness turns Gloss back on.
    /// </summary>
    void OverrideGloss(bool roughnessOn) {
        if (!roughnessOn) {
            glossMap.ExportToggle.isOn = true;
        }
    }

    void OverrideRoughness(bool glossOn) {
        if (!glossOn) {
            roughnessMap.ExportToggle.isOn = true;
        }
    }

    /// <summary>
    /// Destroys the old rows before spawning the set for the current workflow. Because Open calls
    /// this each time, switching workflows between opens changes which rows appear.
    /// </summary>
    public void LoadDefaultMaps(SaveAsSurfacePreset preset) {
        foreach (StandardMap map in AllMaps) {
            Destroy(map.gameObject);
        }
        
        AllMaps.Clear();

        if (Mixer.UsingMetalnessWorkflow) {
            SpawnMaps(MetalnessMaps, preset);
        } else {
            SpawnMaps(SpecularMaps, preset);
        }
    }
}
