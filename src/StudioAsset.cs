/*
 * Represents one saved mix as a row in the mix list. Initialize fills the row from a loaded mix,
 * with its name, save time and an optional preview, and links it to the panel and the layer
 * organizer. Clicks go to the panel to select the row, and opening loads the mix into the
 * organizer. The row also renames, moves and deletes the mix folder on disk; renaming and dropping
 * onto another project both go through MoveAsset. The selected, hover and selectable flags
 * together choose the background colour.
 */
using System;
using System.Collections;
using System.IO;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using System.Diagnostics;

public class StudioAsset : MonoBehaviour,
    IPointerEnterHandler,
    IPointerExitHandler
{
    //Evvezo MixerProject loaded data
    public MixerProject mProject;
    public InputField NameField;
    private GameObject nameBlocker;
    public Text Time;

    //Cache
    private ProjectsCanvas projectsCanvas;
    private LayerOrganizer layerOrganizer;
    public Image PreviewImage;
    private Sprite preview;
    private Image backgroundImage;
    public bool IsSelected;
    private bool hover;
    public Button DeleteButton;
    /// <summary>
    /// False during a drag, so a click then does not select the row.
    /// </summary>
    private bool selectable = true;

    public void Initialize(MixerProject project, LayerOrganizer organizer, string spritePath = null)
    {
        backgroundImage = GetComponent<Image>();
        projectsCanvas = FindObjectOfType<ProjectsCanvas>();
        // The delete button works only while the pointer is over the row.
        DeleteButton.interactable = false;
        UnselectMe();
        layerOrganizer = organizer;
        gameObject.SetActive(true);
        // Looked up again from the children, replacing any value set in the inspector.
        NameField = GetComponentInChildren<InputField>();
        // Editing stays off until DoubleClickedMe. The rename runs when editing ends.
        NameField.enabled = false;
        NameField.selectionColor = ColorPalette.TextSelection;
        NameField.onEndEdit.AddListener(RenameAsset);

        mProject = project;

        NameField.text = mProject.ProjectName;
        name = mProject.ProjectName;
        // Today's saves show "Today, " plus the short time. Older ones show the weekday plus the
        // month-day pattern, for example "Tuesday, " followed by the date in the current culture.
        if (DateTime.Now.Date == mProject.SaveTime.Date)
        {
            Time.text = "Today, " + mProject.SaveTime.ToString("t");
        }
        else
        {
            Time.text = mProject.SaveTime.DayOfWeek.ToString() + ", " + mProject.SaveTime.ToString("m");
        }

        // With no preview file, the image keeps its default look.
        if (!string.IsNullOrEmpty(spritePath) && File.Exists(spritePath))
        {
            StartCoroutine(AddPreviewIcon(spritePath));
        }
    }

    public void ClickedName()
    {
        if (IsSelected)
        {
            return;
        }
        ClickedMe();
    }

    /// <summary>
    /// All work happens before the single yield, so the icon is set during StartCoroutine.
    /// LoadImage resizes the 2x2 starting texture to the image's size.
    /// </summary>
    private IEnumerator AddPreviewIcon(string previewPath)
    {
        byte[] imageBytes = FileHelper.ReadImageFile(previewPath);
        Texture2D previewTex = new Texture2D(2, 2, TextureFormat.RGB24, false);
        previewTex.LoadImage(imageBytes);
        preview = Sprite.Create(previewTex, new Rect(0, 0, previewTex.width, previewTex.height), new Vector2(0.5f, 0.5f));
        PreviewImage.sprite = preview;
        PreviewImage.color = Color.white;

        yield return null;
    }

    private void OnDestroy()
    {
        // The preview made for this row goes with it.
        if (preview)
        {
            Destroy(preview.texture);
            Destroy(preview);
        }
    }

    public void DoubleClickedMe()
    {
        NameField.enabled = true;
    }

    public void ClickedMe()
    {
        UnityEngine.Debug.Log("Clicked " + name);
        if (selectable)
        {
            projectsCanvas.AssetClicked(this);
        }
    }

    public void SelectMe()
    {
        UnityEngine.Debug.Log("Selected " + name);
        backgroundImage.color = ColorPalette.Active;
        IsSelected = true;
    }

    public void UnselectMe()
    {
        IsSelected = false;
        if (NameField)
            NameField.enabled = false;
        if (backgroundImage)
            backgroundImage.color = ColorPalette.DefaultGray;
        backgroundImage.enabled = false;
        backgroundImage.enabled = true;
    }

    public void LoadMyProject()
    {
        if (mProject == null)
        {
            UnityEngine.Debug.Log("UIProject does not have its MixerProject assigned");
            return;
        }

        if (layerOrganizer != null)
        {
            layerOrganizer.LoadAsset(mProject);
        }
        else
        {
            UnityEngine.Debug.Log("UIProject does not have a LayerOrganizer assigned");
        }
    }

    //Renaming
    private void RenameAsset(string newName)
    {
        // The game object name tracks the mix name, so an unchanged name does nothing.
        if (newName != name)
        {
            string oldDirectory = Path.GetDirectoryName(mProject.FoundPath);
            // The old name is swapped for the new one in the folder path; for example,
            // "Songs/Intro" with "Intro" renamed to "Outro" becomes "Songs/Outro".
            string newDirectory = ReplaceLastOccurrence(oldDirectory, mProject.ProjectName, newName);
            MoveAsset(oldDirectory, newDirectory, newName);
        }
        NameField.enabled = false;
    }

    public static string ReplaceLastOccurrence(string Source, string Find, string Replace)
    {
        int place = Source.LastIndexOf(Find);

        // If the text is not found, the source is returned as is.
        if (place == -1)
            return Source;

        return Source.Remove(place, Find.Length).Insert(place, Replace);
    }

    //Drag and drop
    public void StartDrag()
    {
        backgroundImage.enabled = false;
        projectsCanvas.Dragging = true;
        projectsCanvas.StartedDragging();
        backgroundImage.color = ColorPalette.Active;
        backgroundImage.enabled = true;
    }

    public void Drag()
    {
    }

    public void EndDrag()
    {
        projectsCanvas.Dragging = false;
        // The mix moves only if the pointer ends over a project row.
        if (projectsCanvas.HoverProject != null)
        {
            MoveToProject(projectsCanvas.HoverProject);
        }

        projectsCanvas.StoppedDragging();
    }

    private void MoveToProject(StudioProject toProject)
    {

        // Dropping onto the project it is already listed under does nothing.
        if (toProject != projectsCanvas.SelectedProject())
        {
            string fromDirectory = Path.GetDirectoryName(mProject.FoundPath);
            // The mix keeps its folder name; for example, A/Intro dropped on project B becomes
            // B/Intro.
            string justTheProject = Path.GetFileName(fromDirectory);
            string toDirectory = Path.Combine(toProject.ProjectFolder, justTheProject);
            if(MoveAsset(fromDirectory,toDirectory))
            {
                // On success the row is removed, since the mix no longer belongs to the project
                // shown.
                Destroy(gameObject);
            }
        }
    }

    /// <summary>
    /// Moves the mix folder. When newName is given, it also renames the .xml file inside and
    /// updates the mix, the row name and the colour. On failure it shows the error, restores the
    /// name field and returns false.
    /// </summary>
    private bool MoveAsset(string fromDirectory, string toDirectory, string newName = null)
    {
        UnityEngine.Debug.Log(string.Format("Moving {0} from {1} to {2}", name, fromDirectory, toDirectory));
        try
        {
            //Move project folder to different project folder
            Directory.Move(fromDirectory, toDirectory);
            if(newName != null)
            {
                // The old .xml file is found by its file name under the new folder, because the
                // folder has already moved.
                string oldXML = Path.GetFileName(mProject.FoundPath);
                string newXML = Path.Combine(toDirectory, newName + ".xml");
                string xmlPath = Path.Combine(toDirectory, oldXML);
              File.Move(xmlPath, newXML);
              mProject.ProjectName = newName;
              mProject.FoundPath = newXML;
              name = newName;
              projectsCanvas.Flash(backgroundImage, ColorPalette.BrightFlash, ColorPalette.Active);
            }
        }
        catch (Exception ex)
        {
            PopupManager.Instance.ShowErrorPanel("Editing asset", ex.Message);
            UnityEngine.Debug.LogWarning(ex.Message);
            NameField.text = name;
            return false;
        }
        return true;
    }

    public void ToggleSelectable(bool on)
    {
        if (gameObject)
        {
            selectable = on;
            // When selectable, colour priority is selected, then hover, then default. While not
            // selectable, the row always shows the default colour.
            if (on)
            {
                if (IsSelected)
                {
                    backgroundImage.color = ColorPalette.Active;
                    return;
                }
                if (hover)
                {
                    backgroundImage.color = ColorPalette.Header;
                    return;
                }
                backgroundImage.color = ColorPalette.DefaultGray;
                return;
            }
            backgroundImage.color = ColorPalette.DefaultGray;
        }
    }

    //Deleting Asset
    public void DeleteClicked()
    {
        PopupManager.Instance.AskUserToProceed(DeleteMe, null, "Delete Asset", string.Format("Do you wish to delete {0}?",name), "Delete", "Cancel");
    }

    public void DeleteMe()
    {
        try
        {
            string directoryPath = Path.GetDirectoryName(mProject.FoundPath);
            UnityEngine.Debug.Log("Deleting asset " + directoryPath);
            // Removes the whole mix folder recursively, preview included.
            Directory.Delete(directoryPath, true);
            Destroy(gameObject);
        }
        catch (Exception ex)
        {
            PopupManager.Instance.ShowErrorPanel("Deleting Asset", ex.Message);
        }
    }




    //Button Hovering
    public void OnPointerEnter(PointerEventData eventData)
    {
        // During a drag no highlight is shown, but hover is still recorded so that
        // ToggleSelectable can restore the highlight afterwards.
        if (!projectsCanvas.Dragging)
        {
            DeleteButton.interactable = true;
            if (!IsSelected)
            {
                backgroundImage.color = ColorPalette.Header;

            }
        }
        hover = true;
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        DeleteButton.interactable = false;
        hover = false;
        // A selected row keeps its active colour when the pointer leaves.
        if (!IsSelected)
        {
            backgroundImage.color = ColorPalette.DefaultGray;
        }
    }


}
