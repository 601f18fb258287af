/*
 * Drives the texture export panel: it registers the export file formats, keeps the format dropdown
 * in step with the maps' own format choices, and builds the per-workflow channel lists that map
 * settings resolve indexes and names against. Maps are added by hand or rebuilt from presets,
 * while project save and load copy the panel's state in and out. ExportMapsRoutine validates the
 * inputs and waits for pending saves, exports, and any resolution switch and layer update. It then
 * exports each active map under a progress bar, whose completion releases the export lock. The
 * TextureFileFormat struct records which channel layouts and bit depths a format can hold and
 * turns them into option strings.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using Evvezo;

public class TextureExporter : MonoBehaviour
{
    /// <summary>
    /// Shared across instances and only added to in Start, one option per ExportFormats entry in
    /// the same order, so index i here names ExportFormats[i].
    /// </summary>
    public static List<Dropdown.OptionData> FormatOptionsRegular = new List<Dropdown.OptionData>();
    /// <summary>
    /// Holds a "Custom" placeholder followed by the same option objects as the regular list, so
    /// each format sits one index higher here; SelectExportFormat relies on that offset.
    /// </summary>
    private List<Dropdown.OptionData> FormatOptionsCustom = new List<Dropdown.OptionData>();
    /// <summary>
    /// Filled in Start in the order JPG, TGA, PNG, TIFF, EXR, which differs from the FileExtension
    /// enum order.
    /// </summary>
    public List<TextureFileFormat> ExportFormats = new List<TextureFileFormat>();
    /// <summary>
    /// Order of entries fixes the indexes ChannelDataFromIndex resolves and the names preset
    /// loading looks up.
    /// </summary>
    public List<ChannelData> SpecularWorkflowChannels = new List<ChannelData>();
    public List<ChannelData> MetalnessWorkflowChannels = new List<ChannelData>();
    /// <summary>
    /// Maps created by AddMapPressed or by preset loading; ClearMapSettings and RenameExportButton
    /// read it.
    /// </summary>
    public List<ChannelSetup> AllMaps = new List<ChannelSetup>();

    /// <summary>
    /// Empty while no export runs; otherwise holds the running export's target directory until its
    /// progress bar completes.
    /// </summary>
    private string alreadyExportingLocation = string.Empty;

    public static TextureExporter Instance;
    private Mixer mixer;
    private LayerOrganizer layerOrganizer;
    public BusyCanvas busyCanvas;
    public Text MapsHeader;
    public TextAsset DefaultMapsSpecular;
    public TextAsset DefaultMapsMetalness;

    public GameObject MapTemplate;

    private BlitLoop workresLoop;

    public Text ExportButtonText;
    public Text LoadDefaultsText;
    public RectTransform MapsParent;
    public RectTransform AddMapButton;
    public Toggle CreateSubfolderToggle;
    public Toggle FileNameResolutionToggle;
    private InputField exportLocationField;
    private InputField exportNameField;
    private Dropdown exportDropdown;
    private Dropdown exportFormatDropdown;
    /// <summary>
    /// PlayerPrefs key for the last chosen export location, read in Start and BrowsePath and
    /// written by SetExportLocation.
    /// </summary>
    const string exportLocID = "ExportLocation";

    /// <summary>
    /// Finds the export controls by GameObject name; if a name is missing, GameObject.Find returns
    /// null and the GetComponent call throws. Hiding MapTemplate keeps the template itself from
    /// showing as a map.
    /// </summary>
    void Awake()
    {
        Instance = this;
        layerOrganizer = FindObjectOfType<LayerOrganizer>();
        mixer = FindObjectOfType<Mixer>();
        MapTemplate.SetActive(false);
        exportLocationField = GameObject.Find("ExportLocationInputField").GetComponent<InputField>();
        exportNameField = GameObject.Find("ExportNameInputField").GetComponent<InputField>();
        exportDropdown = GameObject.Find("ExportResDropdown").GetComponent<Dropdown>();
        exportFormatDropdown = GameObject.Find("ExportFormatDropdown").GetComponent<Dropdown>();
    }

    void Start()
    {
        workresLoop = BlitLoop.WorkResLoop;


        // Restores the last export location saved by SetExportLocation.
        if (PlayerPrefs.HasKey(exportLocID))
        {
            exportLocationField.text = PlayerPrefs.GetString(exportLocID);
        }

        // JPG allows grayscale and RGB at 8-bit only, while EXR allows every layout but only
        // 32-bit.
        ExportFormats.Add(new TextureFileFormat(TextureFileFormat.FileExtension.JPG, grayscaleAllowed: true, rgbAllowed: true, rgbaAllowed: false, canHold8bits: true, canHold16bits: false, canHold32bits: false));
        ExportFormats.Add(new TextureFileFormat(TextureFileFormat.FileExtension.TGA, grayscaleAllowed: true, rgbAllowed: true, rgbaAllowed: true, canHold8bits: true, canHold16bits: false, canHold32bits: false));
        ExportFormats.Add(new TextureFileFormat(TextureFileFormat.FileExtension.PNG, grayscaleAllowed: true, rgbAllowed: true, rgbaAllowed: true, canHold8bits: true, canHold16bits: true, canHold32bits: false));
        ExportFormats.Add(new TextureFileFormat(TextureFileFormat.FileExtension.TIFF, grayscaleAllowed: true, rgbAllowed: true, rgbaAllowed: true, canHold8bits: true, canHold16bits: true, canHold32bits: true));
        ExportFormats.Add(new TextureFileFormat(TextureFileFormat.FileExtension.EXR, grayscaleAllowed: true, rgbAllowed: true, rgbaAllowed: true, canHold8bits: false, canHold16bits: false, canHold32bits: true));

        FormatOptionsCustom.Add(new Dropdown.OptionData("Custom"));

        // The same OptionData object is added to both lists, so both show identical text for a
        // format.
        foreach(TextureFileFormat format in ExportFormats)
        {
            Dropdown.OptionData option = new Dropdown.OptionData(format.Extension.ToString());
            FormatOptionsRegular.Add(option);
            FormatOptionsCustom.Add(option);
        }


        // Filled before the listener is attached, so this initial value does not reach
        // SelectExportFormat.
        PopulateRegularFormat(0);
        exportFormatDropdown.onValueChanged.AddListener(SelectExportFormat);

        // Needs ChannelPacker.Instance to be set by now, since every entry takes an extraction
        // method from it.
        PopulateChannelDataLists();
    }

    /// <summary>
    /// Builds both channel lists from one set of ChannelData objects, so Value, Gloss, Roughness,
    /// the normals and Displacement are the same instances in both. List position is the index
    /// stored by maps: index 4 is Specular R in the specular list but Gloss in the metalness list.
    /// Roughness reads the same source as Gloss with invertExtraction set. Each workflow has its
    /// own "Ambient Occlusion" entry, reading DiffuseRT or AlbedoRT, so a name lookup per workflow
    /// finds the right one.
    /// </summary>
    private void PopulateChannelDataLists()
    {
        ChannelPacker packer = ChannelPacker.Instance;
        ChannelData value = new ChannelData(true, "Value", string.Empty, packer.ExtractValue, 1, 1, false, 0.5f);
        ChannelData diffR = new ChannelData(true, "Diffuse R", "DiffuseRT", packer.ExtractR, 0, 0);
        ChannelData diffG = new ChannelData(true, "Diffuse G", "DiffuseRT", packer.ExtractG, 0, 0);
        ChannelData diffB = new ChannelData(true, "Diffuse B", "DiffuseRT", packer.ExtractB, 0, 0);
        ChannelData albaedoR = new ChannelData(true, "Albedo R", "AlbedoRT", packer.ExtractR, 0, 0);
        ChannelData albaedoG = new ChannelData(true, "Albedo G", "AlbedoRT", packer.ExtractG, 0, 0);
        ChannelData albaedoB = new ChannelData(true, "Albedo B", "AlbedoRT", packer.ExtractB, 0, 0);
        ChannelData cavity = new ChannelData(true, "Cavity", "SpecularRT", packer.ExtractCavity, 0, 0);
        ChannelData specR = new ChannelData(true, "Specular R", "SpecularRT", packer.ExtractR, 0, 0);
        ChannelData specG = new ChannelData(true, "Specular G", "SpecularRT", packer.ExtractG, 0, 0);
        ChannelData specB = new ChannelData(true, "Specular B", "SpecularRT", packer.ExtractB, 0, 0);
        ChannelData gloss = new ChannelData(true, "Gloss", "NormalsRT", packer.ExtractA, 1, 1);
        ChannelData roughness = new ChannelData(true, "Roughness", "NormalsRT", packer.ExtractA, 1, 1, invertExtraction: true);
        ChannelData NormX = new ChannelData(true, "Normal X", "NormalsRT", packer.ExtractR, 1, 1);
        ChannelData NormY = new ChannelData(true, "Normal Y", "NormalsRT", packer.ExtractG, 1, 1);
        ChannelData NormZ = new ChannelData(true, "Normal Z", "NormalsRT", packer.ExtractB, 1, 1);
        ChannelData disp = new ChannelData(true, "Displacement", "DisplaceRT", packer.ExtractDisplacement, 1, 1);
        ChannelData ambO = new ChannelData(true, "Ambient Occlusion", "DiffuseRT", packer.ExtractA, 0, 0);
        ChannelData ambO2 = new ChannelData(true, "Ambient Occlusion", "AlbedoRT", packer.ExtractA, 0, 0);
        ChannelData metalness = new ChannelData(true, "Metalness", "MetalnessRT", packer.ExtractR, 1, 1);

        SpecularWorkflowChannels.Add(value);
        SpecularWorkflowChannels.Add(diffR);
        SpecularWorkflowChannels.Add(diffG);
        SpecularWorkflowChannels.Add(diffB);
        SpecularWorkflowChannels.Add(specR);
        SpecularWorkflowChannels.Add(specG);
        SpecularWorkflowChannels.Add(specB);
        SpecularWorkflowChannels.Add(gloss);
        SpecularWorkflowChannels.Add(roughness);
        SpecularWorkflowChannels.Add(NormX);
        SpecularWorkflowChannels.Add(NormY);
        SpecularWorkflowChannels.Add(NormZ);
        SpecularWorkflowChannels.Add(disp);
        SpecularWorkflowChannels.Add(ambO);

        MetalnessWorkflowChannels.Add(value);
        MetalnessWorkflowChannels.Add(albaedoR);
        MetalnessWorkflowChannels.Add(albaedoG);
        MetalnessWorkflowChannels.Add(albaedoB);
        MetalnessWorkflowChannels.Add(gloss);
        MetalnessWorkflowChannels.Add(roughness);
        MetalnessWorkflowChannels.Add(NormX);
        MetalnessWorkflowChannels.Add(NormY);
        MetalnessWorkflowChannels.Add(NormZ);
        MetalnessWorkflowChannels.Add(disp);
        MetalnessWorkflowChannels.Add(ambO2);
        MetalnessWorkflowChannels.Add(metalness);

    }

    /// <summary>
    /// Resolves an index against the list of the workflow that is active now; an index outside that
    /// list throws ArgumentOutOfRangeException.
    /// </summary>
    public ChannelData ChannelDataFromIndex(int index)
    {
        if (Mixer.UsingMetalnessWorkflow)
        {
            return MetalnessWorkflowChannels[index];
        } else
        {
            return SpecularWorkflowChannels[index];
        }
    }

    private void SelectExportFormat(int sel)
    {
        // The custom list is one entry longer than the regular one, so the option count tells
        // which list is on show.
        if (exportFormatDropdown.options.Count == FormatOptionsCustom.Count)
        {
            // Picking the "Custom" placeholder changes no map; any other custom pick is shifted
            // down one, so a custom pick of 3 becomes 2, which is PNG.
            if (sel == 0)
            {
                return;
            } else
            {
                sel--;
            }
        }

        foreach (ChannelSetup map in AllMaps)
        {
            // This index follows the order of ExportFormats (JPG, TGA, PNG, TIFF, EXR), not the
            // order of the FileExtension enum. For example, a regular pick of 2 means PNG.
            // A map already on it is skipped: setting it again re-evaluates the dropdown, whose value set calls back here.
            if (map.Settings.FileFormatSelection != sel)
                map.Settings.FileFormatSelection = sel;
        }
    }
    
    /// <summary>
    /// Compares every map's FileFormatName with the first map's. If any differ, the dropdown shows
    /// the custom list with "Custom" selected. Otherwise it shows the regular list at the index
    /// whose text equals that name, falling back to 0 when none matches. With no maps the dropdown
    /// is left as it is.
    /// </summary>
    public void EvaluateFormatSelections()
    {
        if (AllMaps.Count > 0)
        {
            bool multipleFileFormats = false;
            string firstSetting = AllMaps[0].Settings.FileFormatName;
            for (int i = 1; i < AllMaps.Count; i++)
            {
                if (firstSetting != AllMaps[i].Settings.FileFormatName)
                {
                    multipleFileFormats = true;
                }
            }

            if (multipleFileFormats)
            {
                // If this changes the dropdown value, the resulting SelectExportFormat call sees
                // option 0 of the custom list and returns without touching any map.
                PopulateCustomFormat(0);
                return;
            } else
            {
                int selection = 0;
                for (int i = 0; i < FormatOptionsRegular.Count; i++)
                {
                    if (FormatOptionsRegular[i].text == firstSetting)
                    {
                        selection = i;
                    }
                }

                PopulateRegularFormat(selection);
                return;
            }
        }
    }

    private void PopulateCustomFormat(int sel = 0)
    {
        // Clearing first prevents the options from piling up when the list is swapped; the value
        // is set afterwards so it indexes the new options.
        exportFormatDropdown.ClearOptions();
        exportFormatDropdown.AddOptions(FormatOptionsCustom);
        exportFormatDropdown.value = sel;
    }

    private void PopulateRegularFormat(int sel = 0)
    {
        exportFormatDropdown.ClearOptions();
        exportFormatDropdown.AddOptions(FormatOptionsRegular);
        exportFormatDropdown.value = sel;
    }

    /// <summary>
    /// Copies the panel's current export state into the project; the map layout is captured through
    /// ExportPreset.CurrentExportPreset.
    /// </summary>
    public void WriteProjectSettings(MixerProject proj)
    {
        proj.ExportResolution = exportDropdown.value;
        proj.ExportPath = exportLocationField.text;
        proj.ExportMaps = ExportPreset.CurrentExportPreset();
        proj.ExportToSubfolder = CreateSubfolderToggle.isOn;
        proj.PutResolutionInNames = FileNameResolutionToggle.isOn;
        Debug.Log("Writing " + proj.ExportResolution + " " + exportLocationField.text);
    }

    /// <summary>
    /// Maps are rebuilt from the project's preset before the resolution is applied. The location is
    /// taken only if that directory exists on this machine; otherwise the field keeps its current
    /// path.
    /// </summary>
    public void LoadProjectSettings(MixerProject proj)
    {
        CreateSubfolderToggle.isOn = proj.ExportToSubfolder;
        FileNameResolutionToggle.isOn = proj.PutResolutionInNames;
        LoadMapsPreset(proj.ExportMaps);
        SetExportResolution(proj.ExportResolution);
        if (Directory.Exists(proj.ExportPath))
        {
            SetExportLocation(proj.ExportPath);
        }
    }

    public void BrowsePath()
    {
        // Opens a folder picker starting at the last saved location and hands the chosen path to
        // SetExportLocation.
        Singleton<BrowseWrapper>.Instance.Browse(
        SetExportLocation,
        BrowseWrapper.Type.Folder, "Select export location", PlayerPrefs.GetString(exportLocID, string.Empty),
        BrowseWrapper.ExtensionFilterPreset.Custom);
    }

    public void ExportMaps()
    {
        StartCoroutine(ExportMapsRoutine());
    }

    /// <summary>
    /// Inactive maps may be left unnamed; an empty array passes.
    /// </summary>
    private bool AllMapsHaveNames(ChannelSetup[] allMaps)
    {
        foreach (ChannelSetup map in allMaps)
        {
            if (map.Settings.Active && string.IsNullOrEmpty(map.Settings.MapName))
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Keeps the maps' order and skips any map whose Settings is null.
    /// </summary>
    private List<ChannelSetup> ActiveMaps(ChannelSetup[] allMaps)
    {
        List<ChannelSetup> mapsToExport = new List<ChannelSetup>();
        foreach (ChannelSetup map in allMaps)
        {
            if (map.Settings == null)
                continue;

            if (map.Settings.Active)
            {
                mapsToExport.Add(map);
            }
        }
        return mapsToExport;
    }

    /// <summary>
    /// Stops at the first map reporting a displacement channel; an empty list gives false.
    /// </summary>
    private bool MapsContainDisplacementChannel(List<ChannelSetup> checkMaps)
    {
        foreach (ChannelSetup map in checkMaps)
        {
            if (map.HasDisplacementChannel())
                return true;
        }
        return false;
    }

    private IEnumerator ExportMapsRoutine()
    {
        // GetComponentsInChildren skips inactive GameObjects by default, so only maps shown under
        // MapsParent are collected.
        ChannelSetup[] allMaps = MapsParent.GetComponentsInChildren<ChannelSetup>();
        List<ChannelSetup> activeMaps = ActiveMaps(allMaps);

        if (string.IsNullOrEmpty(exportNameField.text))
        {
            PopupManager.Instance.ShowErrorPanel("Missing Name", "No surface name specified!", PopupManager.Instance.StudioLogo);
            yield break;
        }
        if (string.IsNullOrEmpty(exportLocationField.text))
        {
            PopupManager.Instance.ShowErrorPanel("Missing Location", "No export location selected!", PopupManager.Instance.StudioLogo);
            yield break;
        }
        // A missing base folder is created; if creation throws, the exception message is shown and
        // the export stops before anything is written.
        if (!Directory.Exists(exportLocationField.text))
        {
            try
            {
                Directory.CreateDirectory(exportLocationField.text);
            }
            catch (System.Exception ex)
            {
                PopupManager.Instance.ShowErrorPanel("Exception!", ex.Message, PopupManager.Instance.StudioLogo);
                yield break;
            }
        }
        if (activeMaps.Count == 0)
        {
            PopupManager.Instance.ShowErrorPanel("No Maps", "No active maps to export!", PopupManager.Instance.StudioLogo);
            yield break;
        }
        if (!AllMapsHaveNames(allMaps))
        {
            PopupManager.Instance.ShowErrorPanel("Missing Name", "Please enter a name for all active maps!", PopupManager.Instance.StudioLogo);
            yield break;
        }
        // Holds the export until the current mix has finished saving, no asset is being written
        // and no other export holds the lock.
        yield return new WaitWhile(() =>
        {
            return layerOrganizer.IsCurrentMixSaving ||
            !string.IsNullOrEmpty(MixerManager.Instance.AssetBeingWritten) ||
            !string.IsNullOrEmpty(alreadyExportingLocation);
        });

        // Keeps coroutines running if the window loses focus mid-export; the progress bar's
        // completion handler turns this back off.
        Application.runInBackground = true;

        string mapDirectory;
        if (CreateSubfolderToggle.isOn)
        {
            mapDirectory = Path.Combine(exportLocationField.text, exportNameField.text);
            if (!Directory.Exists(mapDirectory))
            {
                try
                {
                    Directory.CreateDirectory(mapDirectory);
                }
                catch (System.Exception ex)
                {
                    string problemDir = TextHelper.ColoredRichText(ColorPalette.TextPopupGray, mapDirectory);
                    PopupManager.Instance.ShowErrorPanel("Creating Directory", "Could not create directory\n\n" + problemDir + "\n\n" + ex.Message);
                    yield break;
                }
            }
        } else
        {
            mapDirectory = exportLocationField.text;
        }
        if (alreadyExportingLocation == mapDirectory)
        {
            PopupManager.Instance.ShowErrorPanel("Export already in Progress", "An export to the selected location is already in progress");
            yield break;
        } else
        {
            // Claims the export lock with the target directory; it is released in the progress
            // bar's OnCompleteEvent.
            alreadyExportingLocation = mapDirectory;
        }

        int workResIndex = workresLoop.ResolutionIndex;
        int exportResIndex = exportDropdown.value;
        string projectName = exportNameField.text;
        // Maps are reloaded only when the export index is above the mixer's current working index,
        // e.g. working at 1 and exporting at 2 reloads, exporting at 0 does not.
        bool reloadMaps = exportResIndex > mixer.CurrentWorkResIndex;
        if (workResIndex != exportResIndex)
        {
            if (reloadMaps)
            {
                layerOrganizer.ReloadingMaps = true;
            }
            mixer.SwitchToExportResolution(exportResIndex, reloadMaps);
            busyCanvas.BigStatic("Reloading Maps...");
            // Polls once per frame until the layer organizer reports that loading has finished.
            while (layerOrganizer.LoadingStuff())
            {
                Debug.Log("Waiting for maps to be reloaded");
                yield return new WaitForEndOfFrame();
            }
        }

        // Lets a frame pass, repacks all layers, then waits for the layer-to-layer blits and the
        // end of the frame before the full update.
        yield return null;
        LayerPrePacker.Instance.PrepackAllLayers(false, true);
        while (LayerBlitter.Instance.RunningLayerToLayerBlits)
        {
            yield return null;
        }
        yield return new WaitForEndOfFrame();

        mixer.TotalUpdateForExport();

        // The export reads from workresLoop, so it must not start while that loop is still
        // running.
        while (workresLoop.IsLooping)
        {
            yield return null;
        }
        busyCanvas.BigDone(ProgressBar.MessageFormat.CountMode);
        yield return new WaitForEndOfFrame();
        ProgressBar progressBar = MixerManager.Instance.CreateNonBlockingProgressBar();
        // Subscribed before StartProgress and before any map is exported, so the lock and
        // runInBackground are always reset on completion.
        progressBar.OnCompleteEvent += () =>
        {
            alreadyExportingLocation = string.Empty;
            Application.runInBackground = false;
        };
        progressBar.StartProgress("Exporting maps :", 0, activeMaps.Count, ProgressBar.MessageFormat.CountMode);
        yield return new WaitForEndOfFrame();
        // One map per frame; each map gets the shared progress bar, whose range runs from 0 to the
        // active map count.
        for (int x = 0; x < activeMaps.Count; x++)
        {
            activeMaps[x].Export(mapDirectory, projectName, workresLoop, FileNameResolutionToggle.isOn, progressBar);
            yield return new WaitForEndOfFrame();
        }
        // Restores the working resolution with the same reload flag used to leave it.
        if (workResIndex != exportResIndex)
        {
            yield return null;
            mixer.SwitchBackToWorkingResolution(workResIndex, reloadMaps);
        }
        yield return new WaitForEndOfFrame();
    }

    /// <summary>
    /// Only a changed path is applied and saved to PlayerPrefs. The field is set again if its text
    /// no longer matches after the assignment and save.
    /// </summary>
    public void SetExportLocation(string loc)
    {
        if (exportLocationField.text != loc)
        {
            exportLocationField.text = loc;
            PlayerPrefs.SetString(exportLocID, loc);
            if (exportLocationField.text != loc)
                exportLocationField.text = loc;
        }
    }

    /// <summary>
    /// Resets the location text to the standard color while the user types.
    /// </summary>
    public void TypingLocation()
    {
        exportLocationField.textComponent.color = ColorPalette.TextStandard;
    }

    /// <summary>
    /// The name and resolution setters assign only when the value differs, so loading the current
    /// value changes nothing.
    /// </summary>
    public void SetExportName(string name)
    {
        if (exportNameField.text != name)
            exportNameField.text = name;
    }

    public void SetExportResolution(int val)
    {
        if (exportDropdown.value != val)
            exportDropdown.value = val;
    }

    /// <summary>
    /// Clones the hidden template under MapsParent and activates the copy. The add button is moved
    /// back to the last sibling so it stays below the maps, and the export button label is
    /// refreshed.
    /// </summary>
    public void AddMapPressed()
    {
        GameObject go = Instantiate(MapTemplate, MapsParent);
        go.SetActive(true);
        AddMapButton.SetAsLastSibling();
        ChannelSetup setup = go.GetComponent<ChannelSetup>();
        setup.Initialize();
        AllMaps.Add(setup);
        RenameExportButton();
    }

    /// <summary>
    /// Removes every map, then relabels the load-defaults button with the preset asset of the new
    /// workflow; values other than 0 and 1 leave the label as it was.
    /// </summary>
    public void WorkflowChanged(int sel)
    {
        ClearMapSettings();

        if (sel == 0)
        {
            LoadDefaultsText.text = "Load " + DefaultMapsSpecular.name;
        }
        else if (sel == 1)
        {
            LoadDefaultsText.text = "Load " + DefaultMapsMetalness.name;
        }
    }

    private void ClearMapSettings()
    {
        // Works on an array copy, so the loop is unaffected if deleting a map changes AllMaps;
        // Unity's bool conversion skips destroyed maps.
        ChannelSetup[] maps = AllMaps.ToArray();
        for (int i = 0; i < maps.Length; i++)
        {
            if (maps[i])
                maps[i].DeletePressed();
        }
    }

    /// <summary>
    /// Picks the default preset asset matching the workflow currently in use, then loads it like
    /// any other preset.
    /// </summary>
    public void LoadDefaultMaps()
    {
        ExportPreset preset;
        if (Mixer.UsingMetalnessWorkflow)
        {
            preset = ExportPreset.LoadFromText(DefaultMapsMetalness.text);
        } else
        {
            preset = ExportPreset.LoadFromText(DefaultMapsSpecular.text);
        }
        LoadMapsPreset(preset);

    }

    public void LoadMapsPreset(string path)
    {
        ExportPreset preset = ExportPreset.Load(path);
        LoadMapsPreset(preset);
    }

    /// <summary>
    /// Replaces the current maps with the preset's, then keeps the add button last and updates the
    /// export button count.
    /// </summary>
    public void LoadMapsPreset(ExportPreset preset)
    {
        ClearMapSettings();
        LoadMapsPreset(preset, MapTemplate.GetComponent<ChannelSetup>(), AllMaps);
        AddMapButton.SetAsLastSibling();
        RenameExportButton();
    }

    private bool loadingPreset = false;

    private bool togglingFoldout = false;
    /// <summary>
    /// True from the start of a preset load or foldout toggle until the end of that frame.
    /// </summary>
    public bool BlockDataChanges
    {
        get
        {
            return loadingPreset || togglingFoldout;
        }
    }
    public void TogglingFoldout()
    {
        togglingFoldout = true;
        StartCoroutine(stoppedToggling());
    }
    /// <summary>
    /// Channel names resolve against the preset's own workflow: "Metalness" selects the metalness
    /// list and any other value the specular one. For example, "Gloss" becomes 4 for a metalness
    /// preset and 7 for a specular one. IndexOf gives -1 for any name not in its list. A null
    /// preset does nothing and leaves loadingPreset false.
    /// </summary>
    public void LoadMapsPreset(ExportPreset preset, ChannelSetup template, List<ChannelSetup> mapList)
    {
        if (preset != null)
        {
            loadingPreset = true;
            bool metalness = (preset.Workflow == "Metalness");
            List<string> channelNames = ChannelData.NamesFromChannelData(metalness ? MetalnessWorkflowChannels : SpecularWorkflowChannels);
            foreach (ExportMapPreset map in preset.Maps)
            {
                map.InitLoadedPreset();

                map.FileFormatSelection = (map.FileFormatsList.IndexOf(map.FileFormatName));
                map.UsedChannelsSelection = (map.UsedChannelsList.IndexOf(map.UsedChannels));
                map.BitDepthSelection = (map.BitDepthsList.IndexOf(map.BitDepthName));

                // Each channel's selection list is built before its content index is set.
                map.RedChannel.PopulateContentSelectionList();
                map.RedChannel.ContentSelection = channelNames.IndexOf(map.RedChannel.ContentName);
                map.GreenChannel.PopulateContentSelectionList();
                map.GreenChannel.ContentSelection = channelNames.IndexOf(map.GreenChannel.ContentName);
                map.BlueChannel.PopulateContentSelectionList();
                map.BlueChannel.ContentSelection = channelNames.IndexOf(map.BlueChannel.ContentName);
                map.AlphaChannel.PopulateContentSelectionList();
                map.AlphaChannel.ContentSelection = channelNames.IndexOf(map.AlphaChannel.ContentName);

                // Each map is created from the template, initialized with its preset data and then
                // activated.
                ChannelSetup mapControl = Instantiate(template, MapsParent);
                mapControl.Initialize(map);
                mapControl.gameObject.SetActive(true);
                mapList.Add(mapControl);
            }
            // The loading flag stays set until the end of the frame, after the new maps have been
            // built.
            StartCoroutine(stoppedLoading());
        }
    }
    private IEnumerator stoppedLoading()
    {
        yield return new WaitForEndOfFrame();
        loadingPreset = false;
    }
    private IEnumerator stoppedToggling()
    {
        yield return new WaitForEndOfFrame();
        togglingFoldout = false;
    }

    /// <summary>
    /// Counts active maps among AllMaps and uses the singular only for one, e.g. "Export 1 map",
    /// "Export 0 maps", "Export 3 maps".
    /// </summary>
    public void RenameExportButton()
    {
        List<ChannelSetup> mapList = ActiveMaps(AllMaps.ToArray());
        string mapName = "maps";
        int count = mapList.Count;
        if (count == 1)
        {
            mapName = "map";
        }
        ExportButtonText.text = string.Format("Export {0} {1}", count, mapName);
    }
}

/// <summary>
/// Records which channel layouts and bit depths one export format supports; the list methods turn
/// these flags into option strings.
/// </summary>
public struct TextureFileFormat
{
    public FileExtension Extension;
    public bool CanHold8bits;
    public bool CanHold16bits;
    public bool CanHold32bits;
    public bool Grayscale_Allowed;
    public bool RGB_Allowed;
    public bool RGBA_Allowed;

    public enum FileExtension
    {
        /// <summary>
        /// ToString of these values gives the text used for dropdown options and format names.
        /// </summary>
        JPG, PNG, TGA, EXR, TIFF
    }

    /// <summary>
    /// Unset arguments default to no bit depth and to every channel layout allowed.
    /// </summary>
    public TextureFileFormat(FileExtension extension, bool canHold8bits = false, bool canHold16bits = false, bool canHold32bits = false, bool grayscaleAllowed = true, bool rgbAllowed = true, bool rgbaAllowed = true)
    {
        Extension = extension;
        CanHold8bits = canHold8bits;
        CanHold16bits = canHold16bits;
        CanHold32bits = canHold32bits;
        Grayscale_Allowed = grayscaleAllowed;
        RGBA_Allowed = rgbaAllowed;
        RGB_Allowed = rgbAllowed;
    }

    /// <summary>
    /// Options come in the order Grayscale, RGB, RGBA; JPG, for example, gives Grayscale and RGB.
    /// </summary>
    public List<string> ChannelsList()
    {
        List<string> list = new List<string>();
        if (Grayscale_Allowed)
            list.Add("Grayscale");
        if (RGB_Allowed)
            list.Add("RGB");
        if (RGBA_Allowed)
            list.Add("RGBA");
        return list;
    }

    /// <summary>
    /// PNG, for example, gives 8-bit and 16-bit, while EXR gives only 32-bit.
    /// </summary>
    public List<string> BitDepthList()
    {
        List<string> list = new List<string>();
        if (CanHold8bits)
            list.Add("8-bit");
        if (CanHold16bits)
            list.Add("16-bit");
        if (CanHold32bits)
            list.Add("32-bit");
        return list;
    }

    /// <summary>
    /// Names come out in list order, so index i names formats[i].
    /// </summary>
    public static List<string> NamesFromFileFormats(List<TextureFileFormat> formats)
    {
        List<string> ret = new List<string>();
        foreach (TextureFileFormat format in formats)
        {
            ret.Add(format.Extension.ToString());
        }
        return ret;
    }
}
