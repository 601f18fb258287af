/*
 * Lists preset XML files as buttons and saves new presets by name, with Type choosing the folder
 * and the data. TogglePressed opens the list, creates a BlockerCanvas and rebuilds the buttons
 * with Populate. A button click invokes SelectedPathEvent with its path and toggles the list
 * again. SavePreset resolves the folder and asks for a name through PopupManager. TrySave writes
 * at once or asks to replace, keeping the name in overwriteName until OverwriteGeneral saves it
 * through SaveToDisk.
 */
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Events;
using System;


public class PresetMenu : MonoBehaviour
{
    public PresetType Type;
    /// <summary>
    /// A concrete Serializable subclass, since Unity serializes and shows a UnityEvent with a
    /// string argument in the inspector only in this form.
    /// </summary>
    [Serializable] public class pathEvent : UnityEvent<string> { }
    [SerializeField] public pathEvent SelectedPathEvent;
    public UnityEvent LoadDefaultAction;

    public GameObject ToggleObject;
    public BlockerCanvas BlockerPrefab;
    /// <summary>
    /// Blocker of the open list; TogglePressed creates one only when none exists.
    /// </summary>
    BlockerCanvas blocker;

    List<PresetLoaderButton> loaderButtons = new List<PresetLoaderButton>();
    const string xml = ".xml";
    string presetsPath;
    public PresetLoaderButton TemplateLoaderButton;
    public RectTransform ContentRect;

    void Start()
    {
        ToggleObject.SetActive(false);
    }

    public void LoadDefaultPreset()
    {
        LoadDefaultAction.Invoke();
    }

    public void LoadPreset(string path)
    {
        
        SelectedPathEvent.Invoke(path);

    }

    void Populate()
    {

        TemplateLoaderButton.gameObject.SetActive(false);


        //remove old ones
        foreach (PresetLoaderButton plb in loaderButtons)
        {
            Destroy(plb.gameObject);
        }

        // Buttons from the previous opening are destroyed and the list replaced, so entries never
        // pile up across openings.
        loaderButtons = new List<PresetLoaderButton>();

        // MaterialValues and MaterialValuesLayer share the color presets folder; the export folder
        // comes from PathManager.CurrentExportPresetsPath on each call.
        switch (Type)
        {
            case PresetType.TextureExport:
                presetsPath = PathManager.CurrentExportPresetsPath();
                break;
            case PresetType.MaterialValues:
            case PresetType.MaterialValuesLayer:
                presetsPath = PathManager.ColorPresetsFolder;
                break;
            default:
                break;
        }

        string[] files = Directory.GetFiles(presetsPath);
        foreach (string path in files)
        {
            // The suffix test is case-sensitive, so a file ending in ".XML" is skipped.
            if (path.EndsWith(xml))
            {
                bool validPreset = true;


                try
                {

                    // Each file is loaded as a test: a version other than the supported one, or
                    // any exception, leaves it out. MaterialValuesLayer files are not loaded here
                    // and are listed without a test.
                    switch (Type)
                    {
                        case PresetType.TextureExport:
                            ExportPreset exportPreset = ExportPreset.Load(path);

                            if(exportPreset.PresetVersion != ExportPreset.CurrentSupportedVersion)
                            {
                                Debug.LogWarning($"Export preset {path} is of version {exportPreset.PresetVersion}. Current supported version is 1.");
                                validPreset = false;
                            }
                            break;
                        case PresetType.MaterialValues:
                            MaterialValues colorPreset = MaterialValues.Load(path);

                            if (colorPreset.PresetVersion != MaterialValues.CurrentSupportedVersion)
                            {
                                Debug.LogWarning($"Color preset {path} is of version {colorPreset.PresetVersion}. Current supported version is 1.");
                                validPreset = false;
                            }
                            break;

                        default:
                            break;
                    }

                    
                
                }
                catch (Exception e)
                {
                    validPreset = false;
                    Debug.LogWarning("Export preset " + path + " failed loading test " + e.Message);
                }

                if (validPreset)
                {
                    PresetLoaderButton loaderButton = Instantiate<PresetLoaderButton>(TemplateLoaderButton, TemplateLoaderButton.transform.parent);
                    loaderButton.Initialize(path, this);
                    loaderButton.gameObject.SetActive(true);
                    loaderButtons.Add(loaderButton);
                }
            }
        }

        
    }

    public void TogglePressed()
    {
        // Visibility flips first, so activeSelf afterwards tells whether the list was just opened.
        ToggleObject.SetActive(!ToggleObject.activeSelf);

        // Opening with no blocker creates one bound to this object and rebuilds the list, so
        // folder changes show on each opening; any other case closes an existing blocker.
        if (ToggleObject.activeSelf && !blocker)
        {
            blocker = Instantiate<BlockerCanvas>(BlockerPrefab);
            blocker.Init(this.gameObject);
            Populate();
        }
        else
        {
            if (blocker)
                blocker.Close();
        }



    }

    public void ButtonPressed()
    {
        TogglePressed();
    }

    void BlockerPressed()
    {
        ToggleObject.SetActive(false);
    }


    public void SavePreset()
    {
        string presetKind;
        // MaterialValuesLayer falls to the default: kind "Preset" with the color folder. Example:
        // TextureExport gives the header "Save Export" and the placeholder "My export...".
        switch (Type)
        {
            case PresetType.TextureExport:
                presetKind = "Export";
                presetsPath = PathManager.CurrentExportPresetsPath();
                break;
            case PresetType.MaterialValues:
                presetKind = "Colors";
                presetsPath = PathManager.ColorPresetsFolder;
                break;
            default:
                presetKind = "Preset";
                presetsPath = PathManager.ColorPresetsFolder;
                break;
        }
        string header = "Save " + presetKind;
        string labelText = "Preset Name:";
        string emptyPlaceholder = string.Format("My {0}...", presetKind.ToLower());
        string okLabel = "Save";

        // No cancel action is given; TrySave runs only with a non-empty name, as the popup checks
        // that.
        PopupManager.Instance.AskUserForString(TrySave, null, header, labelText, emptyPlaceholder, okLabel);
    }

    void TrySave(string presetName)
    {
        try
        {
            // presetsPath is set again by SavePreset, so the preset goes to the folder of the
            // current workflow even if the menu was never opened.
            string writeTo = Path.Combine(presetsPath, presetName + xml);
            // An existing file is not overwritten yet: the name is kept and a replace question
            // opens, and only its Replace button writes.
            if (File.Exists(writeTo))
            {
                overwriteName = presetName;
                PopupManager.Instance.AskUserToProceed(OverwriteGeneral, null, "Replace Preset?", $"There is already a preset named {presetName}.\n\nDo you wish to replace it?", "Replace", "Cancel");
            }
            else
            {
                if (!Directory.Exists(presetsPath))
                {
                    Directory.CreateDirectory(presetsPath);
                }
                SaveToDisk(presetName);
            }
            
        }
        catch (Exception e)
        {
            // Any failure, for example while creating the folder, is logged and shown in an error
            // panel.
            Debug.LogWarning(e.Message);

            PopupManager.Instance.ShowErrorPanel("Saving Preset", e.Message);
        }
    }

    string overwriteName;
    void OverwriteGeneral()
    {
        // The name is cleared after saving, so a second confirmation without a new TrySave only
        // logs a warning.
        if (!string.IsNullOrEmpty(overwriteName))
        {
            SaveToDisk(overwriteName);
            overwriteName = null;
        }
        else
        {
            Debug.LogWarning("Overwrite name was empty while attempting to replace a preset.");
        }
    }

    void SaveToDisk(string name)
    {
        switch (Type)
        {
            case PresetType.TextureExport:
                ExportPreset current = ExportPreset.CurrentExportPreset();

                // Argument order differs: ExportPreset.Save takes the name then the folder, while
                // MaterialValues.Save below takes the folder then the name.
                current.Save(name, presetsPath);
                break;
            case PresetType.MaterialValues:
                BrushManager.Instance.Settings.Colors.Save(presetsPath, name);
                break;
            case PresetType.MaterialValuesLayer:
                // Builds preset values from the settings of the layer selected in LayerOrganizer.
                new MaterialValues(LayerOrganizer.Instance.SelectedLayer.Settings).Save(presetsPath, name);
                break;
            default:
                break;
        }
    }

    public enum PresetType
    {
        TextureExport,
        MaterialValues,
        MaterialValuesLayer
    }
}
