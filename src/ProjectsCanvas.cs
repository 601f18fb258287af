/*
 * Drives a panel that lists project folders and the saved mixes inside them, with a recent view,
 * an open view and a save-as view that share one set of project rows and mix rows. Each view
 * clears the chosen mix, sets its footer and title, then PopulateUI rebuilds the project rows from
 * the subfolders of the projects folder and selects one of them. Clicking a project rebuilds the
 * mix rows by loading each .xml file one folder level below it. Saving writes into a subfolder
 * named after the mix and asks before replacing an existing file. Opening compares the mix's saved
 * version with the running one. Mix rows report clicks, hovers and drags back to this panel.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

public class ProjectsCanvas : MonoBehaviour
{
    /// <summary>
    /// Assigned in Awake; if a second panel wakes, it replaces the first.
    /// </summary>
    public static ProjectsCanvas Instance;
    /// <summary>
    /// The file name looked for beside each mix's .xml file to show its thumbnail.
    /// </summary>
    public static string PreviewFileConst = "Preview.png";
    public Sprite MissingThumb;
    /// <summary>
    /// The rows that are live now; they are destroyed and the lists cleared on each rebuild and on
    /// close.
    /// </summary>
    private List<StudioAsset> assets = new List<StudioAsset>();
    private List<StudioProject> projects = new List<StudioProject>();
    private ThumbCamera thumbCam;

    public InputField SaveNameField;

    //Footer Objects
    public GameObject FooterOpenObject;
    public GameObject FooterSaveObject;
    public GameObject FooterRecentObject;
    /// <summary>
    /// Decides which project is picked after a rebuild, and whether clicking a mix selects it or
    /// only copies its name into the save field.
    /// </summary>
    public Task CurrentTask;
    public Text Title;
    public GameObject AddAssetObject;
    public GameObject NoAssetsObject;

    //Asset Object
    public StudioAsset AssetTemplate;
    public RectTransform AssetsRect;
    public GameObject NoProjectObject;

    //Project Object
    public StudioProject ProjectTemplate;
    public RectTransform ProjectsRect;

    //Cache
    public Color BackgroundColor2;
    public Image Background;
    private LayerOrganizer layerOrganizer;
    /// <summary>
    /// The folder of the project clicked last, kept across closes so the Open and Save views return
    /// to it; it is matched by exact string.
    /// </summary>
    private string lastSelectedProjectDirectory;
    public StudioProject HoverProject;
    /// <summary>
    /// Set by a mix row while it is dragged; hover highlighting on the rows is skipped while it is
    /// true.
    /// </summary>
    public bool Dragging;
    public GameObject CloseButton;

    private void Awake()
    {
        Instance = this;
        layerOrganizer = FindObjectOfType<LayerOrganizer>();
    }

    // Use this for initialization
    private void Start()
    {
        // The templates stay hidden and are used only as sources for clones.
        CloseButton.SetActive(false);
        AssetTemplate.gameObject.SetActive(false);
        ProjectTemplate.gameObject.SetActive(false);
        ShowRecent();
    }

    //Button Actions
    private void ShowRecent()
    {
        // Clearing the choice stops a mix picked in an earlier view from being opened from this
        // one.
        selectedAsset = null;
        FooterSaveObject.SetActive(false);
        FooterOpenObject.SetActive(false);
        FooterRecentObject.SetActive(true);
        CurrentTask = Task.Recent;
        AddAssetObject.SetActive(true);
        Title.text = "Mixes";
        PopulateUI();
    }

    public void ShowOpenAsset()
    {
        // Nothing changes while the current mix is still being written.
        if (LayerOrganizer.Instance.IsCurrentMixSaving) return;
        selectedAsset = null;
        FooterSaveObject.SetActive(false);
        FooterOpenObject.SetActive(true);
        FooterRecentObject.SetActive(false);
        CurrentTask = Task.Open;
        AddAssetObject.SetActive(false);
        Title.text = "Open";
        // The panel is shown first: its rows find the panel only while it is active.
        ReusePanel();
        PopulateUI();
    }

    public void ShowSaveAsset()
    {
        if (LayerOrganizer.Instance.IsCurrentMixSaving) return;
        selectedAsset = null;
        ProposeSaveName(FindObjectOfType<LayerOrganizer>().CurrentMixerAsset.ProjectName);
        FooterSaveObject.SetActive(true);
        FooterOpenObject.SetActive(false);
        FooterRecentObject.SetActive(false);
        CurrentTask = Task.Save;
        AddAssetObject.SetActive(false);
        ReusePanel();
        Title.text = "Save As";
        PopulateUI();
        // Focuses the name field so the user can type a name straight away.
        SelectNameField();
    }

    private void SelectNameField()
    {
        // A simulated pointer click is what gives the input field focus here.
        SaveNameField.OnPointerClick(new UnityEngine.EventSystems.PointerEventData(UnityEngine.EventSystems.EventSystem.current));
    }

    public void ReusePanel()
    {
        // When a save is in progress, this returns before the panel is activated.
        if (LayerOrganizer.Instance.IsCurrentMixSaving) return;
        gameObject.SetActive(true);
        CloseButton.SetActive(true);
        Background.color = BackgroundColor2;
    }

    public void PopulateUI()
    {
        PopulateProjectsUI();
        // This only turns the no-mixes notice on. PopulateAssetsUI turns it off once mix rows have
        // been built.
        if (projects.Count == 0)
        {
            NoAssetsObject.SetActive(true);
        }
    }

    private void PopulateProjectsUI()
    {
        // Re-hidden in case it was activated, so it never shows as an extra row.
        ProjectTemplate.gameObject.SetActive(false);

        //Clean Up Existing Objects in the panel
        foreach (StudioProject project in projects)
        {
            if (project)
                Destroy(project.gameObject);
        }
        projects.Clear();
        // Only the immediate subfolders count as projects; files in the projects folder are
        // ignored.
        string[] projectDirs = Directory.GetDirectories(PathManager.ProjectsFolder);
        foreach (string projectDir in projectDirs)
        {
            StudioProject clone = Instantiate(ProjectTemplate, ProjectTemplate.transform.parent);
            projects.Add(clone);
            clone.Initialize(projectDir);
        }
        // With no project folders, nothing is selected, so the mix list is not refreshed.
        NoProjectObject.SetActive(projectDirs.Length == 0);

        if(projectDirs.Length == 0)
        {
            return;
        }
        

        // Recent always picks the folder written most recently. Open and Save prefer the project
        // clicked last and fall back to the most recent one if that folder is gone.
        switch (CurrentTask)
        {
            case Task.Recent:
                SelectLastUpdatedProject();
                break;
            case Task.Open:
            case Task.Save:
                if (!SelectLastSelectedProject())
                {
                    SelectLastUpdatedProject();
                }
                break;
        }
    }

    private bool SelectLastSelectedProject()
    {
        // A null or empty value means no project has been clicked yet.
        if (!string.IsNullOrEmpty(lastSelectedProjectDirectory))
        {
            foreach (StudioProject item in projects)
            {
                var studioProject = item.GetComponent<StudioProject>();
                if (studioProject.ProjectFolder == lastSelectedProjectDirectory)
                {
                    studioProject.SelectMe();
                    return true;
                }
            }
        }
        return false;
    }

    private void SelectLastUpdatedProject()
    {
        // Starting at MinValue lets any real time win. Because the test is strictly greater, ties
        // keep the earlier folder. For example, times 10:00, 12:00 and 12:00 pick the second
        // folder.
        DateTime bestLastWriteTime = DateTime.MinValue;
        StudioProject bestWriteProject = null;
        foreach (StudioProject item in projects)
        {
            var studioProject = item.GetComponent<StudioProject>();
            DirectoryInfo d = new DirectoryInfo(studioProject.ProjectFolder);
            if (DateTime.Compare(d.LastWriteTime, bestLastWriteTime) > 0)
            {
                bestLastWriteTime = d.LastWriteTime;
                bestWriteProject = studioProject;
            }

        }
        // The check covers the case where every row was destroyed and none was picked.
        if (bestWriteProject)
            bestWriteProject.SelectMe();
    }

    /// <summary>
    /// Rebuilds the mix rows for one project. Each subfolder is a mix, and each .xml file inside it
    /// that loads becomes a row, listed newest save first.
    /// </summary>
    public void PopulateAssetsUI(string projectFolder)
    {
        foreach (StudioAsset asset in assets)
        {
            if (asset)
                Destroy(asset.gameObject);
        }
        assets.Clear();
        List<MixerProject> foundMixerAssets = new List<MixerProject>();

        // An empty path means no project, so only the notice is shown.
        if (projectFolder == string.Empty)
        {
            NoAssetsObject.SetActive(true);
            return;
        }

        if (Directory.Exists(projectFolder))
        {
            // A project folder with no subfolders has no mixes.
            string[] assetSubFolders = Directory.GetDirectories(projectFolder);
            if (assetSubFolders.Length == 0)
            {
                NoAssetsObject.SetActive(true);
                return;
            }
            foreach (string subFolder in assetSubFolders)
            {
                DirectoryInfo assetInfo = new DirectoryInfo(subFolder);
                FileInfo[] subFiles = assetInfo.GetFiles();
                foreach (FileInfo file in subFiles)
                {
                    // The match is case-sensitive, so a file ending in ".XML" is skipped.
                    if (file.FullName.EndsWith(".xml"))
                    {
                        // A file that fails to load is logged and skipped, so one bad file does
                        // not stop the list.
                        try
                        {
                            MixerProject added = MixerProject.Load(file.FullName);
                            foundMixerAssets.Add(added);
                            // This path is used later for the preview, renaming, moving and
                            // deleting.
                            added.FoundPath = file.FullName;
                        }
                        catch (Exception ex)
                        {
                            UnityEngine.Debug.LogWarning("Skipping " + file.FullName + " asset. " + ex.Message);
                        }
                    }
                }
            }
            if (foundMixerAssets.Count == 0)
            {
                NoAssetsObject.SetActive(true);
                return;
            }
            // Newest save first.
            List<MixerProject> sorted = foundMixerAssets.OrderByDescending(o => o.SaveTime).ToList();
            float addedHeight = 0;

            foreach (MixerProject mixerAsset in sorted)
            {
                StudioAsset clone = Instantiate(AssetTemplate, AssetTemplate.transform.parent);
                string previewPath = Path.Combine(Path.GetDirectoryName(mixerAsset.FoundPath), PreviewFileConst);
                clone.Initialize(mixerAsset, layerOrganizer, previewPath);
                assets.Add(clone);
                addedHeight += clone.GetComponent<RectTransform>().sizeDelta.y;
            }
            // The content height is the sum of the row heights plus 30. For example, three rows of
            // 80 give 270, so the scroll area fits all the rows.
            AssetsRect.sizeDelta = new Vector2(AssetsRect.sizeDelta.x, addedHeight + 30);
            NoAssetsObject.SetActive(false);
        }
    }


    public enum Task
    {
        Recent,
        Open,
        Save
    }

    //Panel actions


    public void Flash(Image img, Color32 brightColor, Color normalColor)
    {
        // Shows the bright colour at once, then fades to the normal colour over 0.5 s, ignoring
        // time scale and fading alpha too.
        img.color = brightColor;
        img.CrossFadeColor(normalColor, 0.5f, true, true);
    }

    public void ClickedAddProject()
    {
        // The entered name is passed to AddProjectDirectory.
        PopupManager.Instance.AskUserForString(AddProjectDirectory, null, "Add Project", "Name", "My Project...", "Add", "Cancel");
    }

    private void AddProjectDirectory(string directoryName)
    {

        string path = Path.Combine(PathManager.ProjectsFolder, directoryName);
        // A name that matches an existing folder is refused rather than reused.
        if (Directory.Exists(path))
        {
            PopupManager.Instance.ShowErrorPanel("Project Exists", "There is already a project called " + directoryName);
            return;
        }

        try
        {
            Directory.CreateDirectory(path);
            // The rebuild shows the new folder; which project gets selected still follows the
            // CurrentTask rules.
            PopulateUI();

        }
        catch (Exception ex)
        {
            PopupManager.Instance.ShowErrorPanel("Error creating folder", ex.Message);
        }
    }

    private void ProposeSaveName(string proposedName)
    {
        SaveNameField.text = proposedName;
    }

    public void CloseAction()
    {
        // Runs after the fade-out. lastSelectedProjectDirectory is kept, so the next Open or Save
        // view returns to the same project.
        gameObject.SetActive(false);
        foreach (StudioAsset asset in assets)
        {
            if (asset)
                Destroy(asset.gameObject);
        }
        foreach (StudioProject project in projects)
        {
            if (project)
                Destroy(project.gameObject);
        }
        assets.Clear();
        projects.Clear();

    }
    public void CloseCanvas()
    {
        // CloseAction is passed as the callback and runs once the fade finishes.
        GetComponent<CanvasFader>().FadeOut(CloseAction);
    }

    public void QuitApp()
    {
        Application.Quit();
    }

    public void ClickedCancel()
    {
        
        CloseCanvas();
    }


    /// <summary>
    /// Holds the name the user already agreed to overwrite. SaveAsset skips the replace prompt only
    /// when the new name equals it.
    /// </summary>
    private string replaceName = string.Empty;

    public void ClickedSave()
    {
        // Unity's bool test is false for a null or destroyed project row.
        if (selectedProject)
        {
            SaveAsset(SaveNameField.text);
        }
        else
        {
            PopupManager.Instance.ShowErrorPanel("No Project", "Please select a Project for your Mix.");
        }
    }

    public void ClickedOpen()
    {
        if (selectedAsset != null)
        {
            Version assetVersion = new Version();
            bool validVersion = Version.TryParse(selectedAsset.mProject.MixerVersion, out assetVersion);
            // Only a version that parses and is newer than the running one is blocked; text that
            // won't parse is let through. For example, "1.4" against a running 1.3 is refused,
            // while "abc" opens.
            if (!validVersion || (assetVersion <= Singleton<MixerManager>.Instance.versionNumber))
            {
                selectedAsset.LoadMyProject();
                CloseCanvas();
            }
            else
            {
                PopupManager.Instance.ShowErrorPanel("Loading Mixes", "This mix was saved with a later version of Evvezo Mixer. Loading it in this version is not supported.", null,
                    "Download Latest Version",
                    Updater2.DownloadAdress);
            }
            return;
        }
        PopupManager.Instance.ShowErrorPanel("Open What?", "Please select a Mix to open.");
    }

    private StudioAsset selectedAsset;
    private StudioProject selectedProject;

    public void AssetClicked(StudioAsset clicked)
    {
        // In Save view, clicking a mix only copies its name into the save field as the name to
        // overwrite; it does not select the row.
        if (CurrentTask == Task.Save)
        {
            ProposeSaveName(clicked.NameField.text);
            return;
        }

        selectedAsset = clicked;
        foreach (StudioAsset asset in assets)
        {
            if (asset == clicked)
                clicked.SelectMe();
            else
                asset.UnselectMe();
        }
    }

    public void ProjectClicked(StudioProject clicked)
    {
        // Switching to a different project drops the chosen mix, because its row is about to be
        // rebuilt.
        if (selectedProject != clicked)
            selectedAsset = null;
        selectedProject = clicked;
        PopulateAssetsUI(selectedProject.ProjectFolder);
        if (CurrentTask == Task.Save)
        {
            // Focus goes back to the name field so typing can continue after picking a folder.
            SelectNameField();
        }
        // Remembered for the next Open or Save view.
        lastSelectedProjectDirectory = clicked.ProjectFolder;
    }

    private void ReplaceAssetApproved()
    {
        // replaceName already equals the name here, so SaveAsset writes without asking again.
        SaveAsset(replaceName);
    }

    private void ReplaceAssetCanceled()
    {
        // Clearing replaceName means a later clash asks again. The prompt is prefilled with the
        // current mix name, and its answer goes back through SaveAsset.
        replaceName = string.Empty;
        PopupManager.Instance.AskUserForString(SaveAsset,null,"Save As","Mix Name","Enter name...","Save","Cancel",layerOrganizer.CurrentMixerAsset.ProjectName,true);
    }

    private void SaveAsset(string newName)
    {
        // A mix needs a name: without one it would be written as .xml into the project folder itself.
        if (string.IsNullOrEmpty(newName))
        {
            PopupManager.Instance.ShowErrorPanel("No Mix Name", "Please name your Mix.");
            return;
        }
        // Layout is project/name/name.xml; for example, project folder "Songs" and name "Intro"
        // give Songs/Intro/Intro.xml.
        string newAssetPath = Path.Combine(selectedProject.ProjectFolder, newName);
        string xmlFile = Path.Combine(newAssetPath, newName + ".xml");
        try
        {
            // CreateDirectory does nothing if the folder already exists, so resaving into an
            // existing mix folder works.
            Directory.CreateDirectory(newAssetPath);
        }
        catch (Exception ex)
        {
            PopupManager.Instance.ShowErrorPanel("Creating Directory", ex.Message);
            return;
        }

        // A clash is handled in two steps: the first call stores the name and asks, and approval
        // calls back with the same name so this check passes.
        if (File.Exists(xmlFile) && replaceName != newName)
        {
            replaceName = newName;
            PopupManager.Instance.AskUserToProceed(ReplaceAssetApproved, ReplaceAssetCanceled, "Replace Mix?", "There is already a Mix with this name.\n\nDo you wish to replace it?", "Replace", "Cancel");
            return;
        }

        Debug.Log("Saving new project: " + newName);
        // The organizer's current mix gets the new name and target path before its save is
        // triggered.
        layerOrganizer.SetProjectName(newName);
        layerOrganizer.CurrentMixerAsset.FoundPath = xmlFile;
        layerOrganizer.SaveAsset();
        // Reset so that a later save under this name asks again.
        replaceName = string.Empty;
        CloseCanvas();
    }

    public void SetHoverProject(StudioProject project, bool hoverEnter)
    {
        // On hover enter the new project replaces the stored one. On exit, the stored one is
        // cleared only if it is still the same project, so an exit that arrives after the next
        // enter does not wipe it.
        if (hoverEnter)
        {
            HoverProject = project;
            return;
        }
        if (project == HoverProject)
        {
            HoverProject = null;
            return;
        }
    }

    public void StoppedDragging()
    {
        Debug.Log("Stopped dragging");
        foreach (StudioProject project in projects)
        {
            // Only the project under the pointer receives the drop.
            if (project && HoverProject != null && project == HoverProject)
            {
                project.ReleasedDragOverMe();
                break;
            }
        }
        // Mix rows become clickable again and get their colours back.
        foreach (StudioAsset asset in assets)
        {
            if (asset)
            {
                asset.ToggleSelectable(true);
            }
        }
    }

    public void StartedDragging()
    {
        Debug.Log("Started dragging");
        foreach (StudioAsset asset in assets)
        {
            if (asset)
            {
                asset.ToggleSelectable(false);
            }
        }

    }

    /// <summary>
    /// Returns the first row flagged as selected, or null if none is.
    /// </summary>
    public StudioProject SelectedProject()
    {
        foreach (StudioProject project in projects)
        {
            if (project.IsSelected)
                return project;
        }
        return null;
    }
}
