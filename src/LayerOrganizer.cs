/*
 * Keeps the ordered list of ScanLayer objects that make up a mix and drives every change to it:
 * creating layers of each type, loading a saved project, reordering by drag and drop, removing
 * layers and switching the PBR workflow. ScanLayers runs from bottom to top, and
 * RedrawLayerStackUI mirrors that order into the UI hierarchy with the top layer listed first.
 * Every layer built here goes through CreateNewLayerInStack, which picks the insert position, and
 * most paths finish in LayerAdded, which fixes clipping, counts down currentlyLoadingLayers and
 * starts the mixer update once the last pending layer arrives. Loading a project sets that counter
 * and the addingAllSavedLayers flag, then a coroutine adds the saved layers one at a time. Saving
 * writes into a temporary cache folder that FinishSavingMix later moves to the project location.
 */
using Evvezo;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

// This script (should) to take care of spawning, despawning, sorting and rearranging of <see cref="ScanLayer"/>
public class LayerOrganizer : MonoBehaviour
{

    private const string megascansDBName = "MegascansDB.db";
    private const string defaultLayerName = "Layer";
    /// <summary>
    /// Format string whose {0} placeholder takes the path of the preset file that could not be
    /// found.
    /// </summary>
    private const string missingPreset = "Could not find a preset file:\n\n{0}\n\nTry starting Evvezo Mixer as administrator to create it.";
    /// <summary>
    /// Set in Awake to this component, giving other components static access to the organizer.
    /// </summary>
    public static LayerOrganizer Instance;

    /// <summary>
	/// Used by the editor to assign default presets
	/// </summary> 
	public TextAsset DefaultPaint, DefaultSolid, DefaultAtlas, DefaultLiquid, DefaultSurface, DefaultObject, DefaultNoise;

    /// <summary>
    /// Shown through ShowSaveAsset when a project without a stored file path is saved.
    /// </summary>
    public ProjectsCanvas ProjectCanvas;

    [HideInInspector]
    /// <summary>
    /// Created by the <see cref="LayerOrganizer"/> and referenced by <see cref="BrushPaintingManager"/>
    /// </summary>
    public ScanLayer SelectedLayer;

    /// <summary>
    /// The project being edited. SaveAsset copies the live layer settings into it, and LoadAsset
    /// and NewAsset replace it. SetProjectName and SetWorkflow write into it, so it must not be
    /// null when they run.
    /// </summary>
    public MixerProject CurrentMixerAsset;

    /// <summary>
    /// Parent for newly instantiated layers, and the area a dragged new layer must be released over
    /// for DropNewLayer to accept it.
    /// </summary>
    public RectTransform OrganizerRect;

    /// <summary>
    /// A list containing all selected <see cref="LayerStackItem"/>
    /// </summary>
    public List<LayerStackItem> SelectedLayerStackItems = new List<LayerStackItem>();

    /// <summary>
    /// List of all layers in the organizer. Handles ordering etc.
    /// </summary>
    public List<ScanLayer> ScanLayers = new List<ScanLayer>();

    public List<ScanLayer> lostClippingLayers = new List<ScanLayer>();
    public List<ScanLayer> gotClippingLayers = new List<ScanLayer>();

    public Sprite SolidIcon;
    public BusyCanvas busyCanvas;
    public RenderModeController renderModeController;

    public Dropdown PBRWorkflowDropdown;
    /// <summary>
    /// CreateNewLayerInStack instantiates one of these two prefabs: paint layers use
    /// PaintLayerPrefab, and every other type built here uses LayerPrefab.
    /// </summary>
    public ScanLayer LayerPrefab;
    public ScanLayer PaintLayerPrefab;

    /// <summary>
    /// The scroller wich contains the layer. Used to set the correct height of the organizer.
    /// </summary>
    public ScrollRect LayerScroller;

    private ViewportFader viewportFader;
    private BaseLayer baseLayer;
    private Mixer mixer;
    private RectTransform moveIndicator;
    private LayerControls layerControls;
    private TextureExporter textureExporter;
    private LayerDataLoader layerDataLoader;
    private MainCanvas mainCanvas;
    private CameraMovement2 camMove;
    private PopupManager popupManager;
    /// <summary>
    /// Last workflow applied by SetWorkflow. It starts at -1 so the first call, with 0 or 1, is
    /// never skipped as unchanged, and it only changes at the end of a switch that was not refused.
    /// </summary>
    private int prevWorkflow = -1;

    /// <summary>
    /// int used by layers during n&d to determine where it should be moved to
    /// </summary>
    private int dropIndex;
    /// <summary>
    /// Number of layers still expected to report through LayerAdded during a load or a reload. Zero
    /// means nothing is pending. LoadAsset refuses to start while it is above zero, and
    /// LoadingStuff reports it.
    /// </summary>
    private int currentlyLoadingLayers;
    /// <summary>
    /// True while ReloadLayerMaps works through the stack. LoadingStuff reads it together with the
    /// loading counter.
    /// </summary>
    public bool ReloadingMaps = false;
    /// <summary>
    /// Gate for AddLayersFromSave. It is set before each saved layer is created and cleared at the
    /// end of LayerAdded, so saved layers are added strictly one after another.
    /// </summary>
    bool addingASavedLayer = false;
    /// <summary>
    /// While true, CreateNewLayerInStack appends layers in saved order and LayerAdded skips the
    /// drop clipping pass. AddedLastLayer restores clipping and clears the flag.
    /// </summary>
    private bool addingAllSavedLayers;
    private FileStream lockedAssetFile;

    /// <summary>
    /// Root UI for current project name.
    /// </summary>
    Text projectName;
    /// <summary>
    /// Caches scene components by type and by object name. The objects named ProjectName,
    /// MixerMainCamera and MoveLayerIndicator must exist when this runs, because their components
    /// are read straight from the Find results.
    /// </summary>
    private void Awake()
    {
        Instance = this;
        baseLayer = FindObjectOfType<BaseLayer>();
        viewportFader = FindObjectOfType<ViewportFader>();
        popupManager = PopupManager.Instance;
        mainCanvas = FindObjectOfType<MainCanvas>();
        textureExporter = FindObjectOfType<TextureExporter>();
        projectName = GameObject.Find("ProjectName").GetComponent<Text>();
        camMove = GameObject.Find("MixerMainCamera").GetComponent<CameraMovement2>();
        layerDataLoader = FindObjectOfType<LayerDataLoader>();
        layerControls = FindObjectOfType<LayerControls>();
        moveIndicator = GameObject.Find("MoveLayerIndicator").transform as RectTransform;

        // The drop indicator stays hidden until a drag hovers over a drop zone or a new layer is
        // dragged into an empty stack.
        if (moveIndicator)
            moveIndicator.gameObject.SetActive(false);

        mixer = FindObjectOfType<Mixer>();

    }

    /// <summary>
    /// Called by UI BY button on LayerStackItem
    /// </summary>
    public void SaveAsset()
    {
        // A silent save is only finished by FinishSavingMix, and a second one would write into the
        // same temporary folder before then, so a second request is refused with an error panel.
        if (this.IsCurrentMixSaving)
        {
            this.popupManager.ShowErrorPanel("Save in progress", "Mix is already being saved at the moment");
            return;
        }

        // Keeps the application running while it is unfocused, so the save can complete.
        // FinishSavingMix turns this off again.
        Application.runInBackground = true;
        this.textureExporter.WriteProjectSettings(this.CurrentMixerAsset);

        // The project's layer array is rebuilt from the live stack in bottom to top order, so the
        // saved file lists exactly the current layers.
        this.CurrentMixerAsset.Layers = new LayerPreset[this.ScanLayers.Count];
        for (int i = 0; i < this.ScanLayers.Count; i++)
        {
            this.CurrentMixerAsset.Layers[i] = this.ScanLayers[i].Settings;
        }

        // If the asset has been previously Saved then silently save it , otherwise act as 'save asset as'
        if (!string.IsNullOrEmpty(this.CurrentMixerAsset.FoundPath))
        {
            // All files go into a folder under the temporary cache named after the project.
            // FinishSavingMix later moves that folder to the folder holding FoundPath. Example: a
            // FoundPath ending in Rock.json, with project name Rock, writes Rock.json into the
            // cache subfolder Rock.
            string assetPath = Path.Combine(Application.temporaryCachePath, this.CurrentMixerAsset.ProjectName);
            Directory.CreateDirectory(assetPath);
            string jsonPath = Path.Combine(assetPath, Path.GetFileName(this.CurrentMixerAsset.FoundPath));
            this.CurrentMixerAsset.Save(jsonPath, false);

            // Set before the thumbnail and paint are written and cleared only by FinishSavingMix.
            // Until then new saves and project loads are blocked.
            this.IsCurrentMixSaving = true;

            string savePreviewPath = Path.Combine(assetPath, ProjectsCanvas.PreviewFileConst);
            ThumbCamera.Instance.SaveAssetThumb(savePreviewPath, 60);

            // Save the paint in evvezo's format
            Singleton<PaintingManager>.Instance.SavePaint(this.ScanLayers, assetPath);
        }
        else
        {
            // Without a stored path the save-as panel takes over, and nothing is written here.
            this.ProjectCanvas.ShowSaveAsset();
        }
    }

    /// <summary>
    /// True from the start of a silent save until FinishSavingMix runs. SaveAsset and LoadAsset
    /// both check it.
    /// </summary>
    internal bool IsCurrentMixSaving { get; set; }

    /// <summary>
    /// Completes a save begun by SaveAsset. The target folder is emptied first, so after a
    /// successful copy it holds only the files just written. The cache folder is then copied over,
    /// emptied and deleted. The saving flag is cleared in every case, including when there is no
    /// FoundPath.
    /// </summary>
    internal void FinishSavingMix()
    {
        // Move from temp cache to the target location
        if (!string.IsNullOrEmpty(this.CurrentMixerAsset.FoundPath))
        {
            string assetPath = Path.Combine(Application.temporaryCachePath, this.CurrentMixerAsset.ProjectName);
            try
            {
                string targetFolder = Path.GetDirectoryName(this.CurrentMixerAsset.FoundPath);
                Debug.Log("Moving from  " + assetPath + " to " + targetFolder);

                FileHelper.WipeDirectoryContents(targetFolder);
                FileHelper.CopyDirectory(assetPath, targetFolder, true);

                FileHelper.WipeDirectoryContents(assetPath);
                Directory.Delete(assetPath);
                Application.runInBackground = false;
            }
            catch (System.Exception ex)
            {
                // A failure anywhere in the move is shown to the user and logged. Background
                // running is still switched off, and the flag below is still cleared, so later
                // saves are not blocked.
                PopupManager.Instance.ShowErrorPanel("Moving", ex.Message);
                Debug.LogException(ex);
                Application.runInBackground = false;
            }
        }

        this.IsCurrentMixSaving = false;
    }
    internal bool PaintLayersSelected()
    {
        // True when every selected item shows a single painted map, meaning neither Off nor All.
        // With nothing selected, All returns true.
        return this.SelectedLayerStackItems.All(x => x.PaintMap != PaintingExtensions.SoloMap.Off && x.PaintMap != PaintingExtensions.SoloMap.All);
    }
    internal void DeselectAllLayers()
    {
        // Entries may be destroyed objects, which Unity compares equal to null. Those are skipped
        // before the whole list is emptied.
        for (int i = 0; i < this.SelectedLayerStackItems.Count; i++)
        {
            if (this.SelectedLayerStackItems[i] != null)
                this.SelectedLayerStackItems[i].UnselectMe();
        }
        this.SelectedLayerStackItems.Clear();
    }

    /// <summary>
    /// Replaces the current project with asset. It clears paint history and the existing layers,
    /// applies resolution, ground size, base layer settings, name and workflow, then starts
    /// AddLayersFromSave. The stored viewport frame stays on screen while the layers load, and an
    /// empty project hides it at once.
    /// </summary>
    public void LoadAsset(MixerProject asset)
    {

        if (this.IsCurrentMixSaving)
        {
            this.popupManager.ShowErrorPanel("Save in progress", "Mix is being saved at the moment");
            return;
        }
        // A counter above zero means a load or a reload is still running, so this request is only
        // logged and dropped.
        if (currentlyLoadingLayers == 0)
        {
            PaintHistoryManager.Instance.ClearHistory();

            this.viewportFader.ShowStoredFrame(this.CurrentMixerAsset == null, true);
            RemoveAllLayers();
            CurrentMixerAsset = asset;
            // The counter starts at the saved layer count. Each LayerAdded lowers it, until
            // AddedLastLayer resets it to zero.
            currentlyLoadingLayers = CurrentMixerAsset.Layers.Length;

            // Assign Work Resolution
            this.mixer.SelectWorkingResolution(CurrentMixerAsset.WorkingResolution);

            // Assign Ground Size
            this.baseLayer.SelectGroundSize(CurrentMixerAsset.GroundSizeIndex);

            // Assign base layer
            baseLayer.MeshType = asset.baseLayerUIContext.MeshType;
            baseLayer.UIContext.CopyContext(asset.baseLayerUIContext);
            SetProjectName(CurrentMixerAsset.ProjectName);

            // Assign Workflow
            SetWorkflow(CurrentMixerAsset.PBRWorkflow);

            // Unity seems to not update in time when assigning things further down the function
            if (asset.baseLayerUIContext.MeshType == BaseLayerMeshType.Custom
             && !string.IsNullOrEmpty(asset.baseLayerUIContext.CustomMeshPath))
            {
                // The custom mesh loads separately from this method. Its scale, bounds UI and
                // camera reset are applied in a handler that runs after the mesh load event.
                this.baseLayer.SelectMe();
                Singleton<CustomMeshLoader>.Instance.PostMeshLoadEvent += () =>
                {
                    Singleton<CustomMeshLoader>.Instance.customMeshParent.transform.localScale = Vector3.one * asset.baseLayerUIContext.CustomMeshScale;
                    Singleton<CustomMeshLoader>.Instance.UpdateCustomMeshBoundsUI();
                    camMove.ResetCam();
                };
                Singleton<CustomMeshLoader>.Instance.LoadCustomMesh(asset.baseLayerUIContext.CustomMeshPath);
            }

            // Assign all the layers
            if (CurrentMixerAsset.Layers.Length > 0)
            {
                StartCoroutine(AddLayersFromSave(asset));
            }
            else
            {
                this.viewportFader.HideStoredFrame();
            }
        }
        else
        {
            Debug.Log("Already loading layers, try again later");
        }
    }

    /// <summary>
    /// Adds the layers of a saved project one after another, looking up the source assets in the asset database.
    /// </summary>
    private IEnumerator AddLayersFromSave(MixerProject asset)
    {
        // Wait until the project browser is closed
        while (ProjectsCanvas.Instance.gameObject.activeSelf)
        {
            yield return null;
        }

        // From here on CreateNewLayerInStack appends, so the i-th saved layer becomes
        // ScanLayers[i]. The visibility step at the end of the loop relies on that.
        addingAllSavedLayers = true;
        Debug.Log("We have " + CurrentMixerAsset.Layers.Length + "layers to add.");

        for (int i = 0; i < CurrentMixerAsset.Layers.Length; i++)
        {
            Debug.Log("Add layer of index  " + i);
            if (i == 0)
            {
                // The progress bar opens once, at the first layer, and counts up to the total that
                // LoadAsset stored.
                busyCanvas.BigStart("Adding layers :", i, currentlyLoadingLayers, ProgressBar.MessageFormat.CountMode, true);
            }

            // Waits until the previous layer has gone through LayerAdded, which clears
            // addingASavedLayer, before starting the next one.
            while (addingASavedLayer)
            {
                yield return null;
            }
            addingASavedLayer = true;

            // Single quotes in the content ID are doubled so the ID stays inside one quoted SQL
            // string literal. A null ID is treated as empty.
            string contentId = (CurrentMixerAsset.Layers[i].ContentID ?? string.Empty).Replace("'", "''");
            // Looks up the asset's JSON path in the assets table. Only the folder of the first
            // returned row is used below.
            DataTable result = DatabaseHelper.MegascansDB.ExecuteQuery("SELECT jsonPath from assets WHERE id = '" + contentId + "'");

            switch (CurrentMixerAsset.Layers[i].Type)
            {
                case ScanLayer.LayerType.Surface:
                case ScanLayer.LayerType.Atlas:
                    // When the asset is not in the database, or its folder no longer exists, a
                    // magenta placeholder carrying the saved settings takes the layer's slot, so
                    // the saved stack order is kept.
                    if (result.Rows.Count == 0)
                    {
                        Debug.LogWarning("Asset not found in db");
                        LayerLoadFile[] notFoundStatuses = { new LayerLoadFile { Content = Content.Asset, Status = Status.NotFound } };
                        AddMissingLayer(notFoundStatuses, defaultLayerName, null, CurrentMixerAsset.Layers[i]);
                    }
                    else
                    {
                        string assetFolder = Path.GetDirectoryName(result.Rows[0]["jsonPath"].ToString());
                        if (Directory.Exists(assetFolder))
                        {
                            AddLayerFromFolder(assetFolder, CurrentMixerAsset.Layers[i], null, false, null, false, CurrentMixerAsset.Layers[i].Type);
                        }
                        else
                        {
                            Debug.LogWarning("Asset folder not found");
                            LayerLoadFile[] notFoundStatuses = { new LayerLoadFile { Content = Content.Asset, Status = Status.NotFound } };
                            AddMissingLayer(notFoundStatuses, defaultLayerName, null, CurrentMixerAsset.Layers[i]);
                        }
                    }
                    break;
                case ScanLayer.LayerType.Object:
                    if (result.Rows.Count == 0)
                    {
                        Debug.LogWarning("Asset not found in db");
                        LayerLoadFile[] notFoundStatuses = { new LayerLoadFile { Content = Content.Asset, Status = Status.NotFound } };
                        AddMissingLayer(notFoundStatuses, defaultLayerName, null, CurrentMixerAsset.Layers[i]);
                    }
                    else
                    {
                        string objectFolder = Path.GetDirectoryName(result.Rows[0]["jsonPath"].ToString());
                        if (Directory.Exists(objectFolder))
                        {
                            // Object entries load a 3D asset onto the base layer with the LOD
                            // saved for the base layer, instead of creating a stack layer here.
                            BaseLayer.Instance.Load3DAsset(objectFolder, asset.baseLayerUIContext.SelectedLOD);
                        }
                        else
                        {
                            Debug.LogWarning("Asset folder not found");
                            LayerLoadFile[] notFoundStatuses = { new LayerLoadFile { Content = Content.Asset, Status = Status.NotFound } };
                            AddMissingLayer(notFoundStatuses, defaultLayerName, null, CurrentMixerAsset.Layers[i]);
                        }
                    }
                    break;
                case ScanLayer.LayerType.Solid:
                    // Solid and liquid layers are only created after the end of the current frame.
                    yield return new WaitForEndOfFrame();
                    AddSolidLayer(CurrentMixerAsset.Layers[i]);
                    break;
                case ScanLayer.LayerType.Liquid:
                    yield return new WaitForEndOfFrame();
                    AddLiquidLayer(CurrentMixerAsset.Layers[i]);
                    break;
                case ScanLayer.LayerType.Paint:
                    {
                        ScanLayer paintLayer = AddPaintLayer(CurrentMixerAsset.Layers[i]);
                        // Painted maps are read from the folder Paint/<LayerID> next to the
                        // project file. When that folder is missing, LoadPaintMaps is skipped.
                        string paintDirectory = Path.Combine(Path.GetDirectoryName(CurrentMixerAsset.FoundPath), "Paint");
                        string layerDirectory = Path.Combine(paintDirectory, paintLayer.Settings.LayerID.ToString());
                        if (Directory.Exists(layerDirectory))
                        {
                            Singleton<PaintingManager>.Instance.LoadPaintMaps(paintLayer, layerDirectory);
                        }
                        // Runs the clipping toggle fix one frame later for the restored paint
                        // layer.
                        StartCoroutine(PaintLayerClipUIFix(paintLayer));
                    }
                    break;
                case ScanLayer.LayerType.Noise:
                    AddNoiseLayer(CurrentMixerAsset.Layers[i]);
                    break;
                case ScanLayer.LayerType.GenerateMap:
                    // Uses the parameterless overload, so the generated layer is built with fixed
                    // settings and not from the saved preset.
                    AddGenerateMap();
                    break;
            }

            // A second wait covers layers whose creation reports back later. Once LayerAdded has
            // cleared the gate, the layer is in the list.
            while (addingASavedLayer)
            {
                yield return null;
            }

            // Progress for the first layer was already set by BigStart, so updates begin at the
            // second layer.
            if (i > 0)
            {
                busyCanvas.BigUpdate(i, ProgressBar.MessageFormat.CountMode);
            }
            RedrawLayerStackUI();

            // Saved hidden layers are switched off in the UI. UseVisibilityToggle is cleared while
            // the toggle changes and set again afterwards.
            ScanLayer addedLayer = ScanLayers[i];
            if (!addedLayer.Settings.Visible)
            {
                addedLayer.UseVisibilityToggle = false;
                addedLayer.VisibilityToggle.isOn = false;
                addedLayer.UseVisibilityToggle = true;
            }
            yield return new WaitForEndOfFrame();
        }

        // Export settings are applied once every layer has been started. The camera reset, base
        // layer selection, memory cleanup and progress close then wait until the counter reaches
        // zero.
        textureExporter.LoadProjectSettings(CurrentMixerAsset);
        while (currentlyLoadingLayers > 0)
        {
            yield return null;
        }

        camMove.ResetCam();
        BaseLayer.Instance.layerStackItem.SelectMe();
        Resources.UnloadUnusedAssets();
        System.GC.Collect();
        busyCanvas.BigDone(ProgressBar.MessageFormat.CountMode);
    }

    /// <summary>
    /// Switches between the specular workflow (0) and the metalness workflow (1). The switch is
    /// refused while any paint layer still holds source maps of the workflow being left. Otherwise
    /// each layer's reflectance is recomputed, global flags, UI, exporter and blit loop are
    /// updated, and all layer maps are reloaded.
    /// </summary>
    public void SetWorkflow(int sel)
    {
        // Asking for the current workflow does nothing, including when NewAsset calls this with
        // the workflow already in use.
        if (sel == prevWorkflow) return;

        bool hasLayers = ScanLayers.Count > 0;

        if (hasLayers) // possible painting to deal with)
        {
            // sel 1 means metalness, and any other value is treated as specular.
            bool switchingToMetalictyFromSpecular = sel == 1;
            bool changesBlocked = false;
            foreach (var layer in ScanLayers)
            {
                if (layer.Settings.Type == ScanLayer.LayerType.Paint)
                {
                    if (switchingToMetalictyFromSpecular)
                    {
                        if (layer.SourceDiffuse || layer.SourceSpecular)
                            changesBlocked = true;
                    }
                    else
                    {
                        if (layer.SourceMetalness || layer.SourceAlbedo)
                            changesBlocked = true;
                    }
                }
            }

            if (changesBlocked)
            {
                if (switchingToMetalictyFromSpecular )
                    PopupManager.Instance.ShowErrorPanel("Unimplemented Workflow Switch", "Switching to Metalness Workflow is blocked by painted Diffuse or Specular.");
                else
                    PopupManager.Instance.ShowErrorPanel("Unimplemented Workflow Switch", "Switching to Specular Workflow is blocked by painted Albedo or Metalness.");
                // Puts the dropdown back on the workflow being kept: 0 when metalness was refused,
                // 1 when specular was refused. prevWorkflow stays unchanged.
                PBRWorkflowDropdown.value = switchingToMetalictyFromSpecular ? 0 : 1;
                return;
            }

            foreach (var layer in ScanLayers)
            {
                // Each layer's MaterialValues are refreshed and passed to SetAverageReflectance,
                // with Liquid and Solid layers flagged as flat. Only then is the layer's
                // MetalnessWorkflow set to the new workflow.
                MaterialValues colors = new MaterialValues(layer.Settings);
                colors.UpdateValuesForUnusedWorkflow();
                bool isFlatLayer = layer.Settings.Type == ScanLayer.LayerType.Liquid || layer.Settings.Type == ScanLayer.LayerType.Solid;
                layer.Settings.SetAverageReflectance(colors, isFlatLayer);
                layer.Settings.MetalnessWorkflow = switchingToMetalictyFromSpecular;
            }
        }
        // This static flag is read by SetProjectName, AssignFlatMaps and SetupMissingLayer, so it
        // must be set before they run later in this switch and during the reload.
        Mixer.UsingMetalnessWorkflow = sel == 1;
        renderModeController.CreateDropdownOptions();
        this.PBRWorkflowDropdown.value = sel;
        this.CurrentMixerAsset.PBRWorkflow = sel;
        this.SetProjectName(this.CurrentMixerAsset.ProjectName);
        textureExporter.WorkflowChanged(sel);
        this.viewportFader.ShowStoredFrame(false, true);
        BlitLoop.WorkResLoop.Initialize(Mixer.Instance.CurrentWorkResIndex);
        BrushManager.Instance.Settings.ControlVisibility.MetalnessWorkflow = sel == 1;
        // Counteracts setting the workflow if you have painted into a pipe/spot material
        // while having incoming changes from a workflow change while reloading maps
        PlanePainter.Instance.ClearPreInitedTargetMaps();
        PlanePainter.Instance.ClearPrestrokeMaps();

        // With layers present, all maps are reloaded and PostWorkflowChange runs when the reload
        // finishes. An empty stack only needs a full mixer update.
        if (hasLayers)
        {
            StartCoroutine(ReloadLayerMaps(PostWorkflowChange));
        }
        else
        {
            this.mixer.TotalUpdate();
        }

        prevWorkflow = sel;
    }

    /// <summary>
    /// Runs after the workflow reload. It prepacks every layer, then replays the selection event of
    /// the selected layer, if there is one.
    /// </summary>
    void PostWorkflowChange()
    {
        LayerPrePacker.Instance.PrepackAllLayers(true, false);
        if (SelectedLayer)
        {
            SelectedLayer.StackItem.SelectEvent.Invoke();
        }
    }

    /// <summary>
    /// Resets to an empty project. It clears layers and custom meshes, applies the chosen workflow
    /// and resolutions, restores the last used ground size (1 when none is stored), and creates a
    /// fresh MixerProject stamped with the current version.
    /// </summary>
    public void NewAsset(string name, int workflowSelection, int resolutionSelection)
    {
        ViewportFader fader = FindObjectOfType<ViewportFader>();

        fader.ShowStoredFrame(this.CurrentMixerAsset == null, true);
        RemoveAllLayers();
        // Setting the flag here as well as through SetWorkflow matters when workflowSelection
        // equals prevWorkflow, because SetWorkflow then returns at once.
        Mixer.UsingMetalnessWorkflow = workflowSelection == 1;
        baseLayer.SelectGroundSize(PlayerPrefs.GetInt("LastNewGroundSize", 1));
        this.mixer.SelectWorkingResolution(resolutionSelection);
        this.textureExporter.SetExportResolution(resolutionSelection);
        this.baseLayer.MeshType = BaseLayerMeshType.Plane;
        Singleton<CustomMeshLoader>.Instance.ClearLoadedMeshes();
        BlitLoop.WorkResLoop.ShowFlatColors();
        // Must exist before SetWorkflow and SetProjectName below, since both write into
        // CurrentMixerAsset.
        this.CurrentMixerAsset = new MixerProject();
        this.CurrentMixerAsset.MixerVersion = Singleton<MixerManager>.Instance.versionNumber.ToString();
        this.mainCanvas.Show();
        Singleton<GroundPlanes>.Instance.NewProject();
        SetWorkflow(workflowSelection);
        SetProjectName(name);
        System.GC.Collect();
        textureExporter.LoadDefaultMaps();
        fader.HideStoredFrame();
        baseLayer.SelectMe();
        camMove.ResetCam();
        PaintHistoryManager.Instance.ClearHistory();
    }

    /// <summary>
    /// Shows the name with a workflow suffix in the title text and stores it in the project and the
    /// exporter. It reads Mixer.UsingMetalnessWorkflow, so call it after the workflow is set.
    /// Example: the name Rock in the metalness workflow shows Rock — Metalness Workflow.
    /// </summary>
    public void SetProjectName(string name)
    {
        if (Mixer.UsingMetalnessWorkflow)
        {
            projectName.text = name + " — Metalness Workflow";
        }
        else
        {
            projectName.text = name + " — Specular Workflow";
        }
        this.CurrentMixerAsset.ProjectName = name;
        textureExporter.SetExportName(name);
    }

    public bool IsFirstLayer(ScanLayer layer)
    {
        // False for an empty stack. Index 0 is the bottom layer, the one placed directly above the
        // base layer.
        return ScanLayers.Count > 0 && ScanLayers[0] == layer;
    }

    /// <summary>
    /// Called on hover over dropzones during layer N&D, places the indicator box on the proper position
    /// and saves the current position as the drop index.
    /// </summary>
    /// <param name="index"></param>
    /// <param name="indicatorHeight"></param>
    public void HoverOverDropZone(int index, float indicatorHeight)
    {
        dropIndex = index;
        moveIndicator.localPosition = new Vector3(moveIndicator.localPosition.x, indicatorHeight);
        moveIndicator.gameObject.SetActive(true);
    }

    /// <summary>
    /// Called when starting to drag a new layer. Toggles modality of dropzones to accept incoming layer, and adjusts the 
    /// graphic indicator to allow placement on base layers. Base layer is currently not allowed to be the first.
    /// </summary>
    public void DragNewLayer()
    {
        //Waterfall through toggling all existing layers. 
        foreach (ScanLayer layer in ScanLayers)
            layer.ToggleDropZones(true);

        //Special case where base layer can be added to
        if (ScanLayers.Count == 0)
        {
            // With no layers the only drop position is index 0, and the indicator marks it at the
            // base layer's row.
            dropIndex = 0;
            moveIndicator.localPosition = new Vector3(moveIndicator.localPosition.x, baseLayer.GetComponent<RectTransform>().anchoredPosition.y);
            moveIndicator.gameObject.SetActive(true);
        }
        // Keeps the indicator drawn above the layer rows.
        moveIndicator.SetAsLastSibling();
    }

    /// <summary>
    /// Button/Raycast released during N&D, returns true if new layer was dropped on valid position, returns false if invalid.
    /// </summary>
    /// <returns></returns>
    public bool DropNewLayer()
    {
        // The drop counts only when the pointer is released inside the organizer area.
        bool adding = RectTransformUtility.RectangleContainsScreenPoint(OrganizerRect, Input.mousePosition);

        if (adding)
        {
            // CreateNewLayerInStack places a new layer directly above the selected layer, so
            // selecting ScanLayers[dropIndex - 1] aims the new layer at dropIndex. Example:
            // dropIndex 2 selects ScanLayers[1], and the new layer goes to index 2. Index 0
            // selects the base layer, which inserts at 0, or at 1 when a mesh asset layer exists.
            if (dropIndex > 0)
            {
                ScanLayers[dropIndex - 1].StackItem.SelectMe();
            }
            else
                baseLayer.SelectMe();
        }

        // Drop zones are reset and the indicator hidden on every release, valid or not.
        foreach (ScanLayer layer in ScanLayers)
            layer.ToggleDropZones();
        moveIndicator.gameObject.SetActive(false);

        return adding;
    }

    /// <summary>
    /// Move/reorder a layer in the layermanager.
    /// </summary>
    /// <param name="dragLayer">The layer being dragged</param>
    /// <param name="start">True while dragging, false after drag ends</param>
    public void MoveLayer(ScanLayer dragLayer, bool start)
    {
        // if start: hide all dragLayers dropzones
        // if end: enable all dragLayers dropzones
        foreach (ScanLayer layer in ScanLayers)
        {
            // layer and dragLayer are not the same : disable dropzones while dragging.
            if (dragLayer != layer)
            {
                layer.ToggleDropZones(start);
            }
            // layer and dragLayer are the same : disable dropzones when drop happens
            else if (layer == dragLayer)
            {
                layer.ToggleDropZones();
            }
        }

        // Releasing the drag should move the layers.
        if (!start && ScanLayers.IndexOf(dragLayer) != dropIndex)
        {
            // The layer is inserted at dropIndex first and its old entry removed afterwards. An
            // insert at or before the old slot shifts that entry up by one. Example: from A,B,C,D,
            // moving C (2) to 0 gives C,A,B,C,D, and removing index 3 leaves C,A,B,D. Moving B (1)
            // to 3 gives A,B,C,B,D, and removing index 1 leaves A,C,B,D.
            int oldDropIndex = ScanLayers.IndexOf(dragLayer);
            ScanLayers.Insert(dropIndex, dragLayer);
            if (dropIndex <= oldDropIndex)
            {
                oldDropIndex++;
            }

            ScanLayers.RemoveAt(oldDropIndex);

            ScanLayer[] layersToRemoveFromClipping;
            ScanLayer[] layersToApplyToClipping;

            // Works out which layers lost or kept clipping at the new position. Their prepacked
            // textures are rebuilt with AdjustLayerTextures before one full mixer update.
            SetupLayerClippingAfterDrop(dragLayer, out layersToRemoveFromClipping, out layersToApplyToClipping);

            for (int i = 0; i < layersToRemoveFromClipping.Length; i++)
            {
                Debug.Log("Dragging adjusted " + layersToRemoveFromClipping[i].Settings.Label);

                LayerPrePacker.Instance.AdjustLayerTextures(layersToRemoveFromClipping[i], false);
            }
            if (layersToRemoveFromClipping != layersToApplyToClipping || layersToApplyToClipping.Length > 1)
            {
                for (int i = 0; i < layersToApplyToClipping.Length; i++)
                {
                    Debug.Log("Dragging adjusted " + layersToApplyToClipping[i].Settings.Label);
                    LayerPrePacker.Instance.AdjustLayerTextures(layersToApplyToClipping[i], false);
                }
            }
            this.mixer.TotalUpdate();

            // Re-sorts the UI rows, then re-selects each selected item so the controls follow the
            // moved layers.
            RedrawLayerStackUI();
            for (int i = 0; i < this.SelectedLayerStackItems.Count; i++)
            {
                this.SelectedLayerStackItems[i].SelectMe();
            }
        }

        // When the drag ends the indicator is hidden. While it runs, the indicator is kept above
        // the rows.
        if (!start)
        {
            moveIndicator.gameObject.SetActive(false);
        }
        else
        {
            moveIndicator.SetAsLastSibling();
        }
    }

    /// <summary>
    /// Re-evaluates clipping for a layer that was just moved or inserted. It returns the layers
    /// whose textures need repacking because a clip was removed (removeAdjustments) or kept or
    /// added (applyAdjustments). First it cuts links from layers that clip onto this one and no
    /// longer fit. Then the neighbours decide whether the layer itself keeps, joins or leaves a
    /// clipping group.
    /// </summary>
    private void SetupLayerClippingAfterDrop(ScanLayer droppedLayer, out ScanLayer[] removeAdjustments, out ScanLayer[] applyAdjustments)
    {
        List<ScanLayer> removeClippinghAdjustmentCheckList = new List<ScanLayer>();
        List<ScanLayer> applyClippingAdjustmentCheckList = new List<ScanLayer>();

        // Flag the layers affected by the drop to need prepacking a clipping update
        ScanLayer layerAbove = LayerAboveInStack(droppedLayer);
        // Above means the next higher index in ScanLayers and below the next lower one. Either is
        // null at the ends of the stack.
        ScanLayer layerBelow = LayerBelowInStack(droppedLayer);
        int droppedStackIndex = droppedLayer.StackIndex();

        bool hasLinkedLayers = droppedLayer.LinkedClippingLayers.Count > 0;

        // Remembered before any StopClipping or StartClipping call can change ClipTargetLayer, so
        // the former target can still be queued for repacking.
        ScanLayer originalTargetClipping = droppedLayer.ClipTargetLayer;

        int firstIndexAllowed = 0;

        foreach (var clippingLayer in droppedLayer.LinkedClippingLayers)
        {
            // A layer clipping onto the dropped layer keeps its link only if it sits in an
            // unbroken run directly above it, as met in list order. All others stop clipping, and
            // the dropped layer is queued for repacking. Example: dropped at 2 with linked layers
            // at 3, 4 and 6. The layer at 3 starts the run (next allowed 4), 4 continues it (5),
            // and 6 breaks it and stops clipping.
            int clippingLayerStackIndex = clippingLayer.StackIndex();

            if (clippingLayerStackIndex < droppedStackIndex)
            {
                clippingLayer.StopClipping(false);
                if (!removeClippinghAdjustmentCheckList.Contains(droppedLayer))
                    removeClippinghAdjustmentCheckList.Add(droppedLayer);
            }
            else
            {
                if (clippingLayerStackIndex == droppedStackIndex + 1)
                {
                    firstIndexAllowed = clippingLayerStackIndex;
                }

                if (firstIndexAllowed == clippingLayerStackIndex)
                {
                    firstIndexAllowed++;
                }
                else
                {
                    clippingLayer.StopClipping(false);
                    if (!removeClippinghAdjustmentCheckList.Contains(droppedLayer))
                        removeClippinghAdjustmentCheckList.Add(droppedLayer);
                }
            }


        }

        if (layerBelow == null)
        {
            // Cannot be clipping if the nextLayerBelow is null
            bool layerHadBeenClipping = droppedLayer.StopClipping(false);

            // The layer is bottom layer now and cannot clip.
            if (layerHadBeenClipping && originalTargetClipping && !removeClippinghAdjustmentCheckList.Contains(originalTargetClipping))
                removeClippinghAdjustmentCheckList.Add(originalTargetClipping);
        }
        else if (layerAbove == null)
        {
            // above nothing, can clip, repack original targetClip layers
            if (hasLinkedLayers && !removeClippinghAdjustmentCheckList.Contains(droppedLayer))
                removeClippinghAdjustmentCheckList.Add(droppedLayer);
            // At the top of the stack the layer keeps its clip only if it shares a target with the
            // layer below. Otherwise it stops clipping, and a former target is repacked.
            if (droppedLayer.ClipTargetLayer != layerBelow.ClipTargetLayer)
            {
                bool layerHadBeenClipping = droppedLayer.StopClipping(false);

                if (layerHadBeenClipping && originalTargetClipping && !removeClippinghAdjustmentCheckList.Contains(originalTargetClipping))
                    removeClippinghAdjustmentCheckList.Add(originalTargetClipping);
            }
        }
        else if (layerAbove.Settings.Clipping
            && droppedLayer.ClipTargetLayer != layerAbove.ClipTargetLayer && droppedLayer != layerAbove.ClipTargetLayer)
        {
            // This layer will no longer clip the same layer as the layerAbove

            // Repack the original targetLayer since it will no longer affect it
            if (originalTargetClipping && !removeClippinghAdjustmentCheckList.Contains(originalTargetClipping))
                removeClippinghAdjustmentCheckList.Add(originalTargetClipping);

            // This layer should now clip with layerAbove
            var clippingSuccess = droppedLayer.StartClipping();

            // Only a successful StartClipping queues the new target for a texture update, and also
            // queues the dropped layer when other layers clip onto it.
            if(clippingSuccess)
            {
                if (hasLinkedLayers && !removeClippinghAdjustmentCheckList.Contains(droppedLayer))
                    removeClippinghAdjustmentCheckList.Add(droppedLayer);
                if (!applyClippingAdjustmentCheckList.Contains(droppedLayer.ClipTargetLayer))
                    applyClippingAdjustmentCheckList.Add(droppedLayer.ClipTargetLayer);
            }
        }
        else
        {
            // Between two layers, with no clipping group above to join, the layer keeps clipping
            // only if it shares the lower layer's target or clips onto the lower layer itself.
            if (droppedLayer.ClipTargetLayer != layerBelow.ClipTargetLayer
                && droppedLayer.ClipTargetLayer != layerBelow)
            {
                bool layerHadBeenClipping = droppedLayer.StopClipping(false);
                if (layerHadBeenClipping && originalTargetClipping && !removeClippinghAdjustmentCheckList.Contains(originalTargetClipping))
                    removeClippinghAdjustmentCheckList.Add(originalTargetClipping);
            }
                
        }

        // Flag the layers affected by the moving clipping to need a remix
        if (originalTargetClipping &&
            originalTargetClipping == droppedLayer.ClipTargetLayer)
        {
            // An unchanged target is queued once and asked to rebuild its list of linked layers.
            if (!applyClippingAdjustmentCheckList.Contains(droppedLayer.ClipTargetLayer))
            {
                applyClippingAdjustmentCheckList.Add(droppedLayer.ClipTargetLayer);
                droppedLayer.ClipTargetLayer.UpdateLinkedLayersList();
            }
        }
            

        removeAdjustments = removeClippinghAdjustmentCheckList.ToArray();
        applyAdjustments = applyClippingAdjustmentCheckList.ToArray();
        
        // Paint layers also get the delayed clipping toggle fix.
        if (droppedLayer.Settings.Type == ScanLayer.LayerType.Paint)
        {
            StartCoroutine(PaintLayerClipUIFix(droppedLayer));
        }
    }

    IEnumerator PaintLayerClipUIFix(ScanLayer paintLayer)
    {
        // Runs one frame later. A layer destroyed in between compares equal to null and is
        // skipped, and the two flips leave Clipping at its original value.
        yield return null;
        // Clipping is toggled twice for the opaque check mark to appear

        if (paintLayer)
        {
            paintLayer.Settings.Clipping = !paintLayer.Settings.Clipping;
            paintLayer.Settings.Clipping = !paintLayer.Settings.Clipping;
        }
    }

    /// <summary>
    /// Returns the layer at the next higher index, or null for the top layer.
    /// </summary>
    private ScanLayer LayerAboveInStack(ScanLayer layer)
    {
        int layerIndex = layer.StackIndex();
        if (layerIndex < ScanLayers.Count - 1)
            return ScanLayers[layerIndex + 1];
        else
            return null;
    }

    /// <summary>
    /// Returns the layer at the next lower index, or null for the bottom layer.
    /// </summary>
    private ScanLayer LayerBelowInStack(ScanLayer layer)
    {
        int layerIndex = layer.StackIndex();
        if (layerIndex > 0)
            return ScanLayers[layerIndex - 1];
        else
            return null;
    }

    /// <summary>
    /// Counts only Surface layers. Atlas and all other types are left out.
    /// </summary>
    private int NrOfStandardLayers()
    {
        int counter = 0;
        foreach (ScanLayer layer in ScanLayers)
        {
            if (layer.Settings.Type == ScanLayer.LayerType.Surface)
            {
                counter++;
            }
        }
        return counter;
    }

    /// <summary>
    /// Starts a reload with no completion callback.
    /// </summary>
    public void ReloadMaps()
    {
        StartCoroutine(ReloadLayerMaps());
    }

    /// <summary>
    /// This function reloads all maps on the layers, one layer after another, depending on the layer type.
    /// </summary>
    public IEnumerator ReloadLayerMaps(UnityAction finishedAction = null)
    {
        // An empty stack skips all the work, but finishedAction is still invoked.
        int total = ScanLayers.Count;
        if (total > 0)
        {
            ReloadingMaps = true;
            // The counter is set to the layer count. Every type except Surface and Atlas lowers it
            // here once per layer. For those two, the loop waits after ReimportMaps until the
            // counter is lowered elsewhere.
            this.currentlyLoadingLayers = total;
            this.viewportFader.ShowStoredFrame(false, true);
            yield return new WaitForEndOfFrame();
            List<LayerStackItem> prevSelectedLayerStackItems = this.SelectedLayerStackItems; // keep here to not broadcast event when selecting new layers
            int lastAmount = currentlyLoadingLayers;
            int currentIndex = 0;

            this.busyCanvas.BigStart("Reloading layers", currentIndex, total, ProgressBar.MessageFormat.CountMode, false);
            foreach (ScanLayer layer in ScanLayers)
            {
                if (layer.Settings.Type == ScanLayer.LayerType.Surface || layer.Settings.Type == ScanLayer.LayerType.Atlas)
                {
                    layer.ReimportMaps();

                    // lastAmount holds the counter value from before the reimport, and the loop
                    // moves on once that value has changed.
                    while (lastAmount == currentlyLoadingLayers)// wait until it's done
                    {
                        yield return null;
                    }
                }

                else if (layer.Settings.Type == ScanLayer.LayerType.Solid || layer.Settings.Type == ScanLayer.LayerType.Liquid)
                {
                    // Flat layers get new flat textures for the current workflow, then one frame
                    // passes before the layer is counted as done.
                    this.AssignFlatMaps(layer);
                        yield return null;
                    currentlyLoadingLayers -= 1;
                }

                else if (layer.Settings.Type == ScanLayer.LayerType.Noise)
                {
                    // Noise layers regenerate their height noise and paint layers update their
                    // painted normals. Both count as done at once.
                    layer.HeightNoiseGenerate(false);
                    currentlyLoadingLayers -= 1;
                }

                else if (layer.Settings.Type == ScanLayer.LayerType.Paint) { 
                    TextureHelper.UpdatePaintedNormals(layer);
                    currentlyLoadingLayers -= 1;            
                }
                else
                {
                    // Other types need no reload and only count down.
                    currentlyLoadingLayers -= 1;
                }

                lastAmount = currentlyLoadingLayers;

                this.busyCanvas.BigUpdate(currentIndex, ProgressBar.MessageFormat.CountMode);

                yield return null;
                currentIndex++;
            }
            // Re-selecting the items restores the controls for what was selected before the
            // reload.
            if (prevSelectedLayerStackItems != null && prevSelectedLayerStackItems.Count > 0)
            {
                for (int i = 0; i < prevSelectedLayerStackItems.Count; i++)
                {
                    prevSelectedLayerStackItems[i].SelectMe();
                }
            }
            yield return null;

            // After a garbage collection the progress bar closes at once and ReloadingMaps is
            // cleared.
            System.GC.Collect();
            this.busyCanvas.BigInstaKill();

            ReloadingMaps = false;
        }
        finishedAction?.Invoke();
    }

    /// <summary>
    /// Rearranges order of hierarchy after drag or toggling mode.
    /// </summary>
    public void RedrawLayerStackUI()
    {
        // Each layer becomes the first sibling in list order, so the last layer ends up first and
        // the UI lists the stack from top to bottom. Example: [A,B,C] leaves the siblings as
        // C,B,A.
        ScanLayer[] scanLayersArray = ScanLayers.ToArray();
        for (int i = 0; i < scanLayersArray.Length; i++)
        {
            scanLayersArray[i].transform.SetAsFirstSibling();
        }
        // Controls are then refreshed for every selected item.
        for (int i = 0; i < this.SelectedLayerStackItems.Count; i++)
        {
            this.layerControls.ToggleControls(this.SelectedLayerStackItems[i]);
        }
    }

    /// <summary>
    /// After the ground width changes, only Surface and Atlas layers rescale their repetitions from
    /// oldWidth to newWidth. Other types keep their values, and the controls of the selected items
    /// are refreshed.
    /// </summary>
    public void RecalculateAllLayerScaleAndRepetitions(float oldWidth, float newWidth)
    {
        foreach (ScanLayer layer in ScanLayers)
        {
            if (layer.Settings.Type == ScanLayer.LayerType.Surface || layer.Settings.Type == ScanLayer.LayerType.Atlas)
            {
                layer.UpdateRepetitionsAfterGroundChange(oldWidth, newWidth);
            }
        }
        for (int i = 0; i < this.SelectedLayerStackItems.Count; i++)
        {
            this.layerControls.ToggleControls(this.SelectedLayerStackItems[i]);
        }
    }

    public void RemoveLayerStackItemFromSelectedList(LayerStackItem lsi)
    {
        this.SelectedLayerStackItems.Remove(lsi);
        // Removing the only selected item leaves no layer selected, and the controls are hidden.
        var nextInSelection = this.SelectedLayerStackItems.LastOrDefault();
        // LastOrDefault gives null for an empty list, which clears SelectedLayer. Otherwise the
        // most recently added remaining item becomes the selected layer.
        this.SelectedLayer = nextInSelection ? nextInSelection.GetComponent<ScanLayer>() : null;
        this.layerControls.ToggleControls(nextInSelection, true);
    }
    /// <summary>
    /// Gets called when user selects new layer, does not mean that it has been toggled on layer controls yet.
    /// </summary>
    /// <param name="newSelection"></param>
    public void SetSelectedLayerStackItem(LayerStackItem newSelection, bool multiselect)
    {
        // Without multiselect the previous selection is replaced. With it, the new item is
        // appended to the selection.
        if (!multiselect)
        {
            this.SelectedLayerStackItems.Clear();
        }
        if (newSelection)
            Debug.Log("Selected lsi " + newSelection.name);
        this.SelectedLayerStackItems.Add(newSelection);

        this.SelectedLayer = newSelection.GetComponent<ScanLayer>();
        // An item without a ScanLayer component resolves to its parent item's layer.
        if (!this.SelectedLayer && newSelection.ParentItem)
        {
            this.SelectedLayer = newSelection.ParentItem.GetComponent<ScanLayer>();
        }
        this.layerControls.ToggleControls(newSelection, multiselect);
    }

    /// <summary>
    /// Called by clicking on the layer's remove button.
    /// </summary>
    /// <param name="removeThis"></param>
    public void RemoveLayer(ScanLayer removeThis, bool single)
    {
        // Selection and controls are cleared first for every removal, and the base layer is told
        // about the removed layer.
        SelectedLayer = null;
        this.SelectedLayerStackItems.Clear();
        this.layerControls.ToggleControls(null);
        baseLayer.NotifyAboutLayerRemoved(removeThis);

        // single is false when RemoveAllLayers removes the whole stack. Its foreach over
        // ScanLayers would throw if entries were removed during the loop, so list removal and
        // clipping cleanup happen here only for single removals.
        if (single)
        {
            ScanLayers.Remove(removeThis);
            ScanLayers.TrimExcess();
            // The removed layer leaves its target's linked list, and that target is repacked.
            // Layers that clipped onto the removed one lose their clipping flag and their target.
            if (removeThis.Settings.Clipping && removeThis.ClipTargetLayer)
            {
                removeThis.ClipTargetLayer.LinkedClippingLayers.Remove(removeThis);
                removeThis.ClipTargetLayer.LinkedClippingLayers.TrimExcess();
                LayerPrePacker.Instance.AdjustLayerTextures(removeThis.ClipTargetLayer, false);
            }
            foreach (ScanLayer layer in removeThis.LinkedClippingLayers)
            {
                layer.Settings.Clipping = false;
                layer.ClipTargetLayer = null;
            }
        }

        // Unity's Destroy takes effect at the end of the frame, so removeThis and its Settings are
        // still readable below.
        removeThis.KillAllTextures();

        if(removeThis.ScatterObjectCollection)
            GameObject.Destroy(removeThis.ScatterObjectCollection.gameObject);
        Destroy(removeThis.gameObject);
        // During a batch removal the list keeps its entries until RemoveAllLayers clears it. So
        // this texture format update and full mixer update run for single removals, or when the
        // list was already empty.
        if (ScanLayers.Count == 0 || single)
        {
            //need to update texture format, depending on whether all atlas layers are gone or not
            BlitLoop.WorkResLoop.UpdateTextureFormats();
            this.mixer.TotalUpdate();
            RedrawLayerStackUI();
        }
        // Removing a paint layer ends any active painting.
        if(removeThis.Settings.Type == ScanLayer.LayerType.Paint)
        {
            Singleton<PaintingManager>.Instance.StopPainting();
        }
    }

    /// <summary>
    /// Each layer is removed with single false, so the list itself is cleared only after the loop.
    /// The rows are then redrawn and the controls hidden.
    /// </summary>
    public void RemoveAllLayers()
    {
        foreach (ScanLayer layer in ScanLayers)
            this.RemoveLayer(layer, false);

        ScanLayers.Clear();
        RedrawLayerStackUI();
        this.layerControls.ToggleControls(null);
        Debug.Log("Removing all layers");
    }

    /// <summary>
    /// Handles the uploading of name and icon to layer.
    /// </summary>

    void UpdateNameAndIcon(ScanLayer layer, string name)
    {
        layer.Rename(name);
        layer.SetIcon();
    }

    #region load layers

    /// <summary>
    /// Builds a visible, fully opaque layer named Generate Normals with no controls, selects it,
    /// and reports it through LayerAdded.
    /// </summary>
    public void AddGenerateMap(bool fromSave)
    {
        ScanLayer layer = CreateNewLayerInStack(LayerPrefab);
        layer.Settings.Type = ScanLayer.LayerType.GenerateMap;
        layer.Settings.Visible = true;
        layer.Settings.Opacity = 1f;
        layer.Rename("Generate Normals");
        layer.StackItem.Controls = LayerStackItem.ControlsType.Nothing;
        layer.StackItem.SelectMe();
        this.LayerAdded(layer);
    }

    public void AddGenerateMap()
    {
        this.AddGenerateMap(false);
    }

    /// <summary>
    /// Creates a paint layer from the default preset and selects it. The noise, solid and liquid
    /// variants below work the same way.
    /// </summary>
    public void AddDefaultPaint()
    {
        ScanLayer layer = this.AddPaintLayer();
        layer.StackItem.SelectMe();
    }

    public void AddDefaultNoise()
    {
        ScanLayer layer = this.AddNoiseLayer();
        layer.StackItem.SelectMe();
    }

    public void AddDefaultSolid()
    {
        ScanLayer layer = AddSolidLayer();
        layer.StackItem.SelectMe();
    }

    public void AddDefaultLiquid()
    {
        ScanLayer layer = AddLiquidLayer();
        layer.StackItem.SelectMe();
    }


    /// <summary>
    /// Picks a random ID from 0 to 9998, since the upper bound of Random.Range for ints is
    /// exclusive. It draws again whenever an existing layer already has that ID. Painted maps are
    /// loaded from a folder named after this ID.
    /// </summary>
    int NewLayerID()
    {
        int id = Random.Range(0, 9999);
        foreach (ScanLayer layer in ScanLayers)
        {
            if (layer.Settings.LayerID == id)
            {
                return NewLayerID();
            }
        }
        return id;
    }

    /// <summary>
    /// Without a preset, the default noise preset gets a fresh seed and a fresh ID. With one, the
    /// given settings are used as they are. In both cases the noise is generated at once, before
    /// the layer is reported.
    /// </summary>
    public ScanLayer AddNoiseLayer(LayerPreset data = null)
    {
        ScanLayer layer = CreateNewLayerInStack(LayerPrefab);
        layer.DisplacementScale = LayerPrePacker.StandardHeight;
        if (data == null)
        {
            layer.Settings = LayerPreset.LoadFromText(DefaultNoise.text);
            layer.HeightNoiseRandomizeSeed();
            layer.Settings.LayerID = NewLayerID();
        }
        else
        {
            layer.Settings = data;
        }

        layer.HeightNoiseGenerate(false);
        UpdateNameAndIcon(layer, layer.Settings.Label);
        layer.GetComponent<LayerStackItem>().Controls = LayerStackItem.ControlsType.HeightNoise;
        this.LayerAdded(layer);
        return layer;
    }

    /// <summary>
    /// awakeCall marks a new layer built from the default paint preset. LayerAdded then skips the
    /// total update on the last layer, unless the texture format changes, while a layer loaded from
    /// a preset gets it.
    /// </summary>
    private ScanLayer AddPaintLayer(LayerPreset data = null)
    {
        ScanLayer layer = CreateNewLayerInStack(PaintLayerPrefab);
        bool awakeCall = false;
        if (data == null)
        {
            awakeCall = true;
            layer.Settings = LayerPreset.LoadFromText(DefaultPaint.text);
            layer.Settings.LayerID = NewLayerID();
        }
        else
        {
            layer.Settings = data;
        }
        UpdateNameAndIcon(layer, layer.Settings.Label);
        this.LayerAdded(layer, !awakeCall, true);
        layer.GetComponent<LayerStackItem>().Controls = LayerStackItem.ControlsType.PaintLayer;
        return layer;
    }

    /// <summary>
    /// Solid and liquid layers differ only in their default preset and their controls.
    /// SetupFlatLayer finishes both and also reports them through LayerAdded.
    /// </summary>
    public ScanLayer AddSolidLayer(LayerPreset data = null)
    {
        ScanLayer layer = CreateNewLayerInStack(LayerPrefab);
        if (data == null)
        {
            layer.Settings = LayerPreset.LoadFromText(DefaultSolid.text);
            layer.Settings.LayerID = NewLayerID();
        }
        else
        {
            layer.Settings = data;
        }

        SetupFlatLayer(layer);
        layer.GetComponent<LayerStackItem>().Controls = LayerStackItem.ControlsType.Solid;
        return layer;
    }

    public ScanLayer AddLiquidLayer(LayerPreset data = null)
    {
        ScanLayer layer = CreateNewLayerInStack(LayerPrefab);
        if (data == null)
        {
            layer.Settings = LayerPreset.LoadFromText(DefaultLiquid.text);
            layer.Settings.LayerID = NewLayerID();
        }
        else
        {
            layer.Settings = data;
        }

        SetupFlatLayer(layer);
        layer.GetComponent<LayerStackItem>().Controls = LayerStackItem.ControlsType.Liquid;
        return layer;

    }
    /// <summary>
    /// Turns an existing layer into a placeholder for content that failed to load. It is flagged
    /// invalid and takes the given preset, or only the name and ID. The color channel of the
    /// current workflow is set to magenta, the layer is filled with flat maps, and statuses are
    /// kept in badStatuses.
    /// </summary>
    public void SetupMissingLayer(ScanLayer layer, LayerLoadFile[] statuses = null, string name = "Layer", string id = null, LayerPreset layerPreset = null)
    {
        Debug.LogWarning("Setting up layer as missing");
        layer.InvalidLayer = true;
        // A given preset replaces the settings as a whole, so name and id are not used then.
        if (layerPreset != null)
        {
            layer.Settings = layerPreset;
        }
        else
        {
            layer.Settings.Label = name;
            layer.Settings.ContentID = id;
        }
        if (Mixer.UsingMetalnessWorkflow)
        {
            if (layer.Settings.AlbedoChannel != null)
                layer.Settings.AlbedoChannel.AverageColor = Color.magenta;
        }
        else
        {
            if (layer.Settings.DiffuseChannel != null)
                layer.Settings.DiffuseChannel.AverageColor = Color.magenta;
        }
        SetupFlatLayer(layer);
        layer.badStatuses = statuses;
        layer.StackItem.SelectMe();
    }

    /// <summary>
    /// Creates a new layer in the stack and sets it up as missing. Through SetupFlatLayer it
    /// reaches LayerAdded like any other layer.
    /// </summary>
    public void AddMissingLayer(LayerLoadFile[] statuses = null, string name = "Layer", string id = null, LayerPreset layerPreset = null)
    {
        Debug.LogWarning("Adding missing layer");
        ScanLayer layer = CreateNewLayerInStack(LayerPrefab); //add magenta flatlayer here
        SetupMissingLayer(layer, statuses, name, id, layerPreset);
    }

    /// <summary>
    /// Called on addition of new material layers.
    /// </summary>
    /// <returns>Script reference to new layer</returns>
    private ScanLayer CreateNewLayerInStack(ScanLayer prefab, bool setAsFirstLayer = false)
    {

        // The prefab is instantiated under OrganizerRect and initialized before the layer is
        // placed in the list.
        ScanLayer newLayer = Instantiate(prefab, OrganizerRect);
        newLayer.Initialize();

        // Placement rules: bulk loading appends; setAsFirstLayer inserts at 0; a selected base
        // layer inserts at 0, or at 1 when a mesh asset layer exists; a selected layer inserts
        // directly above it; otherwise the layer goes on top. Example: in a stack of 5 with the
        // layer at index 2 selected, the new layer takes index 3.
        if (this.addingAllSavedLayers)
        {
            ScanLayers.Add(newLayer);
        }
        else if (setAsFirstLayer)
        {
            ScanLayers.Insert(0, newLayer);
        }
        else if (BaseLayer.Instance.layerStackItem.CurrentInteractionState == LayerStackItem.InteractionState.Selected)
        {
            int insertPosition = BaseLayer.Instance.meshAssetLayer ? (1) : 0 ;
            this.ScanLayers.Insert(insertPosition, newLayer);
        }
        else if (this.SelectedLayer != null)
        {
            ScanLayers.Insert(SelectedLayer.StackIndex() + 1, newLayer);
        }
        else
        {
            ScanLayers.Add(newLayer);
        }

        RedrawLayerStackUI();
        return newLayer;
    }

    /// <summary>
    /// Simply assigns all flat colors, broadcasting to mixer is done via LayerAdded
    /// </summary>
    /// <param name="layer"></param>
    public void AssignFlatMaps(ScanLayer layer)
    {
        // Builds flat source textures from each channel's average color for the current workflow
        // and frees the other workflow's color maps. Albedo, metalness, diffuse, specular and AO
        // colors are converted to linear first. Gloss, displacement and normal colors are used as
        // stored.
        if (Mixer.UsingMetalnessWorkflow)
        {
            layer.SourceMetalness = TextureHelper.FlatRenderTexture(layer.Settings.MetalnessChannel.AverageColor.linear, RenderTextureFormat.RHalf, false, false, "flat metalness");
            layer.SourceAlbedo = TextureHelper.FlatRenderTexture(layer.Settings.AlbedoChannel.AverageColor.linear, RenderTextureFormat.ARGBHalf, false, true, "flat albedo");
            layer.KillDiffuse();
            layer.KillSpecular();
        }
        else
        {
            layer.SourceSpecular = TextureHelper.FlatRenderTexture(layer.Settings.SpecularChannel.AverageColor.linear, RenderTextureFormat.ARGBHalf, false, true, "flat spec");
            layer.SourceDiffuse = TextureHelper.FlatRenderTexture(layer.Settings.DiffuseChannel.AverageColor.linear, RenderTextureFormat.ARGBHalf, false, true, "flat diffuse");
            layer.KillAlbedo();
            layer.KillMetalness();
        }
        layer.SourceAO = TextureHelper.FlatRenderTexture(layer.Settings.AOChannel.AverageColor.linear, RenderTextureFormat.RHalf, false, true, "flat ao");
        layer.SourceGloss = TextureHelper.FlatRenderTexture(layer.Settings.GlossChannel.AverageColor, RenderTextureFormat.RHalf, false, true, "flat gloss");
        layer.SourceDisplacement = TextureHelper.FlatRenderTexture(layer.Settings.DisplacementChannel.AverageColor, RenderTextureFormat.RHalf, true, true, "flat displacement");
        layer.SourceNormals = TextureHelper.FlatRenderTexture(layer.Settings.NormalChannel.AverageColor, RenderTextureFormat.ARGBHalf, true, true, "flat normals");
    }
    /// <summary>
    /// Sets up a layer that is filled with flat colors (solid, liquid or missing layers).
    /// </summary>
    private void SetupFlatLayer(ScanLayer newLayer)
    {
        // Flat layers get the solid icon and the standard displacement height, then flat maps and
        // prepacked textures.
        try
        {
            Debug.Log("Setting up a flat layer");
            newLayer.PresImage = SolidIcon;
            newLayer.SetIcon();
            newLayer.DisplacementScale = LayerPrePacker.StandardHeight;
            AssignFlatMaps(newLayer);
            LayerPrePacker.Instance.AdjustLayerTextures(newLayer,false);
        }
        catch (System.Exception ex)
        {
            this.popupManager.ShowErrorPanel("Flat Error", "Error setting up flat layer\n\n" + ex.Message, this.popupManager.StudioLogo);
        }
        // Reported even if setup threw, so a load counts this layer and goes on.
        this.LayerAdded(newLayer);

        UpdateNameAndIcon(newLayer, newLayer.Settings.Label);
    }


    /// <summary>
    /// This function initiates the loading of a layer from a file or folder path (handles both) via DataLoader member. Most settings are pulled from disk or from preset file,
    /// if the presetValue paramter is passed. 
    /// </summary>
    /// <param name="folderPath">Source unpacked data file</param>
    /// <param name="data">Preset file containing manual editable settings</param>
    /// <param name="specificNormalmapPath">Used by manually adding maps</param>
    /// <param name="diffuseAsPreview">Used by manually adding maps</param>
    /// <param name="customParent">Not implemented yet</param>
    public ScanLayer AddLayerFromFolder(string folderPath, LayerPreset data = null, string specificNormalmapPath = null, bool diffuseAsPreview = false, Transform customParent = null, bool isBaseLayer = false, ScanLayer.LayerType type = ScanLayer.LayerType.Surface)
    {
        bool awakeCall;
        // isBaseLayer only makes the new layer go to the bottom of the stack.
        ScanLayer layer = CreateNewLayerInStack(LayerPrefab, isBaseLayer);
        if (data == null)
        {
            // Without a preset, the default for the type is loaded. Scatter and GenerateMap keep
            // the settings the layer had after Initialize, and any other type falls back to the
            // Surface default. A fresh LayerID is assigned in every case.
            switch (type)
            {
                case ScanLayer.LayerType.Surface:
                    layer.Settings = LayerPreset.LoadFromText(DefaultSurface.text);
                    break;
                case ScanLayer.LayerType.Object:
                    layer.Settings = LayerPreset.LoadFromText(DefaultObject.text);
                    break;
                case ScanLayer.LayerType.Scatter:
                    break;
                case ScanLayer.LayerType.Atlas:
                    layer.Settings = LayerPreset.LoadFromText(DefaultAtlas.text);
                    break;
                case ScanLayer.LayerType.GenerateMap:
                    break;
                default:
                    layer.Settings = LayerPreset.LoadFromText(DefaultSurface.text);
                    break;
            }
            layer.Settings.LayerID = NewLayerID();
            awakeCall = true;
        }
        else
        {
            layer.Settings = data;
            awakeCall = false;
        }

        // Only Atlas layers switch their controls here.
        if (type == ScanLayer.LayerType.Atlas)
        {
            layer.GetComponent<LayerStackItem>().Controls = LayerStackItem.ControlsType.Atlas;
        }

        // Map loading is handed to LayerDataLoader, and awakeCall tells it whether the layer was
        // built from a default preset.
        layerDataLoader.LoadLayerMapsFromFolder(layer, folderPath, awakeCall, specificNormalmapPath, diffuseAsPreview);
        return layer;

    }

    /// <summary>
    /// Finishes a layer once its maps are in. Stretch, icon and name are refreshed, a new layer is
    /// selected, and LayerAdded is called with a total update on the last layer.
    /// </summary>
    public void SetupLayerMeta(ScanLayer layer, bool layerisNew)
    {
        Debug.Log("Setting up meta for " + layer.Settings.Label);

        layer.UpdateStretchValue();
        layer.SetIcon();

        layer.Rename(layer.Settings.Label);
        if (layerisNew)
        {
            layer.StackItem.SelectMe();
        }
        this.LayerAdded(layer, true, layerisNew);
    }
    /// <summary>
    /// Called by each layer-type on completion of the creation of new layers, no matter the process that got it there.
    /// Can determine whether to use total update in last layer.
    /// </summary>
    private void LayerAdded(ScanLayer newLayer, bool totalUpdateOnLastLayer = true, bool layerIsNew = true)
    {
        // The drop clipping pass runs only for a new layer added while some layer is selected and
        // no saved project is loading. The new layer is treated as if it had been dropped at its
        // insert position.
        if (this.SelectedLayer != null && !addingAllSavedLayers && layerIsNew)
        {
            ScanLayer[] removeClippinghAdjustmentCheckList;
            ScanLayer[] applyClippingAdjustmentCheckList;

            SetupLayerClippingAfterDrop(newLayer, out removeClippinghAdjustmentCheckList, out applyClippingAdjustmentCheckList);

            for (int i = 0; i < removeClippinghAdjustmentCheckList.Length; i++)
            {
                Debug.Log("Dragging adjusted " + removeClippinghAdjustmentCheckList[i].Settings.Label);

                LayerPrePacker.Instance.AdjustLayerTextures(removeClippinghAdjustmentCheckList[i], false);
            }
            if (removeClippinghAdjustmentCheckList != applyClippingAdjustmentCheckList || applyClippingAdjustmentCheckList.Length > 1)
            {
                for (int i = 0; i < applyClippingAdjustmentCheckList.Length; i++)
                {
                    Debug.Log("Dragging adjusted " + applyClippingAdjustmentCheckList[i].Settings.Label);
                    LayerPrePacker.Instance.AdjustLayerTextures(applyClippingAdjustmentCheckList[i], false);
                }
            }
        }
        // Counts pending layers down, and the call that finds the counter at 1 or less finishes
        // the batch. Example: when loading 3 layers the calls see 3, 2 and 1, so the third runs
        // AddedLastLayer. A single add outside a load sees 0 and finishes at once.
        if (currentlyLoadingLayers > 1)
        {
            currentlyLoadingLayers--;
            Debug.Log("Layers to load : " + currentlyLoadingLayers);
        }
        else
        {
            AddedLastLayer(totalUpdateOnLastLayer);
        }
        // Cleared last, so AddLayersFromSave starts the next layer only after this one is fully
        // registered.
        addingASavedLayer = false;
    }

    /// <summary>
    /// Resets the counter and redraws the rows. After a project load it restarts clipping for every
    /// saved clipping layer once all layers are in the list, prepacks all layers and ends bulk
    /// mode. A change of texture format forces the mixer's total update even when the caller asked
    /// for none.
    /// </summary>
    private void AddedLastLayer(bool runTotalUpdate = true)
    {
        Debug.Log("Loaded last layer");

        this.currentlyLoadingLayers = 0;
        this.RedrawLayerStackUI(); // need correct order, hence after the addition of the layer
        if (this.addingAllSavedLayers)
        {
            foreach (ScanLayer layer in this.ScanLayers)
            {
                if (layer.Settings.Clipping)
                {
                    layer.StartClipping();
                }
            }
            LayerPrePacker.Instance.PrepackAllLayers(false, false);
            this.addingAllSavedLayers = false;
        }
        bool changeTextureFormat = BlitLoop.WorkResLoop.UpdateTextureFormats();

        if (changeTextureFormat)
        {
            runTotalUpdate = true;
        }

        mixer.LayerAdded(runTotalUpdate);
    }
    #endregion

    /// <summary>
    /// Used for the turning off mixer ui function, so when loading a file void happens
    /// </summary>
    /// <returns></returns>
    public bool LoadingStuff()
    {
        // True while layers are still pending from a load, or while a reload runs.
        return this.currentlyLoadingLayers > 0 || this.ReloadingMaps;
    }

    #region Unsorted

    /// <summary>
    /// Deletes each selected item except those of the Child hierarchy type.
    /// </summary>
    public void HotKeyDelete()
    {
        if (this.SelectedLayerStackItems != null)
        {
            for (int i = 0; i < this.SelectedLayerStackItems.Count; i++)
            {
                if(this.SelectedLayerStackItems[i].hType != LayerStackItem.HierarchyType.Child)
                this.SelectedLayerStackItems[i].Delete();
            }
        }
    }

    /// <summary>
    /// Unlike HotKeyDelete, this also deletes child items.
    /// </summary>
    public void ButtonDelete()
    {
        if (this.SelectedLayerStackItems != null)
        {
            for (int i = 0; i < this.SelectedLayerStackItems.Count; i++)
            {
                this.SelectedLayerStackItems[i].Delete();
            }
        }
    }

    /// <summary>
    /// Asks every selected item to load an image.
    /// </summary>
    public void ButtonLoadImage()
    {
        if (SelectedLayerStackItems != null)
        {
            for (int i = 0; i < this.SelectedLayerStackItems.Count; i++)
            {
                this.SelectedLayerStackItems[i].LoadImage();
            }
        }
    }
    #endregion
}
