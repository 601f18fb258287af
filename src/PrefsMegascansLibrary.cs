/*
 * Lets the user edit and apply two folders through PathManager: a library path and a data path.
 * Initialize or InitializeFirstTime records the current paths as the old values and fills the
 * fields. ApplySettings compares the fields with those values, creates missing folders and sets up
 * the paths. For the library it also reloads dependent data through UpdateLibrary. After a
 * successful apply both old values are null, so every field counts as changed until Initialize
 * runs again.
 */
using UnityEngine;
using UnityEngine.UI;

using System;
using System.IO;
using UnityEngine.Events;


public class PrefsMegascansLibrary : MonoBehaviour {
    public InputField LibraryPathField;
    public InputField DataPathField;
    public BridgeBrowser Browser;
    public MixerManager mixerManager;
    string oldLibPath;
    string oldDataPath;

    public void Initialize()
    {
        oldLibPath = PathManager.LibraryFolder;
        oldDataPath = PathManager.StudioFolder;
        LibraryPathField.text = oldLibPath;
        DataPathField.text = oldDataPath;
    }

    public void InitializeFirstTime()
    {
        Debug.Log("Asking user to enter library and save paths");
        // Empty when no data folder was saved, which shows a suggested path instead.
        oldDataPath = PlayerPrefs.GetString("MixerFolderPref", string.Empty);

        if (string.IsNullOrEmpty(oldDataPath))
        {
            DataPathField.text = PathManager.SuggestSavesPath();
        }
        else
        {
            DataPathField.text = oldDataPath;
        }

        // Null while no library was ever set, so an emptied field still counts as a change.
        oldLibPath = PlayerPrefs.GetString(PathManager.LibraryFolderPref, null);

        if (string.IsNullOrEmpty(oldLibPath))
        {
            LibraryPathField.text = PathManager.SuggestLibraryPath();
        }
        else
        {
            LibraryPathField.text = oldLibPath;
        }
    }

    public void ApplySettingsNoReturn()
    {
        if (ApplySettings())
        {
            // Hides the enclosing canvas only on success; on failure the canvas stays open.
            GetComponentInParent<Canvas>().gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// This returns false on failure.
    /// </summary>
    public bool ApplySettings(UnityAction successHandler = null)
    {
        string newDataPath = DataPathField.text;
        string newLibPath = LibraryPathField.text;

        bool dataChanged = oldDataPath != newDataPath;
        if (dataChanged)
        {
            if (!Directory.Exists(newDataPath))
            {
                // If the folder cannot be created, the exception message is shown and nothing
                // further is applied, including the library.
                try
                {
                    Directory.CreateDirectory(newDataPath);
                }
                catch (System.Exception e)
                {
                    PopupManager.Instance.ShowErrorPanel("Mixer Files", e.Message);
                    return false;
                }
            }
            PathManager.SetupStudioFilePaths(newDataPath);
        }
        else
        {
            PathManager.SetupStudioFilePaths(oldDataPath);
        }

        bool libraryHasChanged = oldLibPath != newLibPath;
        if (libraryHasChanged)
        {
            if (!Directory.Exists(newLibPath))
            {
                try
                {
                    Directory.CreateDirectory(newLibPath);
                }
                catch (System.Exception e)
                {
                    PopupManager.Instance.ShowErrorPanel("Local Library", e.Message);
                    return false;
                }
            }

            // When the library changes, UpdateLibrary runs right after SetLibraryPath returns
            // true. Whenever PathManager invokes the callback, it runs UpdateLibrary again and
            // then successHandler.
            if (!PathManager.SetLibraryPath(newLibPath, 
                () => { UpdateLibrary();
                    if (successHandler != null)
                        successHandler();
                    }
                ))
            {
                // A false result returns before the old paths are cleared, so they stay as
                // recorded.
                return false;
            }

            UpdateLibrary();
        }
        else
        {
            // An unchanged path still goes through SetLibraryPath; here only the callback updates,
            // calling successHandler before UpdateLibrary.
            if (!PathManager.SetLibraryPath(newLibPath,
                () =>
                {
                    if (successHandler != null)
                        successHandler();

                    UpdateLibrary();
                }
                ))
            {
                return false;
            }
        }

        oldLibPath = null;
        oldDataPath = null;
        return true;
    }

    void UpdateLibrary()
    {
        // Each target is optional and skipped when missing.
        if (mixerManager)
        {
            mixerManager.RepopulateDatabase();
        }

        if (Browser)
        {
            Browser.SwappedLibrary();
        }

        if (BrushManager.Instance != null)
        {
            BrushManager.Instance.LoadBrushes();
        }

        oldLibPath = null;
        oldDataPath = null;
    }

    public void ClickedBrowseLibraryPath()
    {
        // The library dialog opens at the path in the field; the save path dialog gets no start
        // folder.
        BrowseWrapper.Instance.Browse(UserBrowsedToLibrary, BrowseWrapper.Type.Folder, "Select Library Location", LibraryPathField.text);
    }

    void UserBrowsedToLibrary(string path)
    {
        LibraryPathField.text = path;
    }

    public void ClickedBrowseSavePath()
    {
        BrowseWrapper.Instance.Browse(UserBrowsedToSavePath, BrowseWrapper.Type.Folder, "Select Mixer Files Directory");
    }

    void UserBrowsedToSavePath(string loc)
    {
        DataPathField.text = loc;
    }
}
