/*
 * At startup, reads the stored mixer and library folders from PlayerPrefs. If either is unset or
 * no longer exists, it shows first-time path setup, and clears the database first when the library
 * folder is the missing one. Otherwise it configures the paths and loads the Mixer scene, either
 * directly or through upgrade callbacks.
 */
using System.IO;
using UnityEngine;
using UnityEngine.SceneManagement;
using System;

public class InitialPathsSetup : MonoBehaviour
{
    public PrefsMegascansLibrary Prefs;    //this is the class that is actually showing the options and applying settings
    public PrefsMegascansLibrary SetupPathsCanvas;//this is the class that is actually showing the options and applying settings

    public void Awake()
    {
        SetupPathsCanvas = GetComponent<PrefsMegascansLibrary>();

        string mixerFolder = PlayerPrefs.GetString("MixerFolderPref", string.Empty);
        string libraryFolder = PlayerPrefs.GetString("LibraryFolderPref", string.Empty);


        bool bEmptyLib = string.IsNullOrEmpty(libraryFolder) || !Directory.Exists(libraryFolder);

        bool bEmptyMixer = string.IsNullOrEmpty(mixerFolder) || !Directory.Exists(mixerFolder);

        if (bEmptyLib)
        {
            DatabaseHelper.ClearDatabase();
        }

        if (bEmptyLib || bEmptyMixer)
        {
            SetupPathsCanvas.InitializeFirstTime();
        }
        else
        {
            PathManager.SetupStudioFilePaths(mixerFolder);

            // When this returns false, the outcome is left to the callbacks: an accepted update
            // flags a database reload and then loads the scene, while a cancel returns to path
            // setup.
            if (PathManager.SetLibraryPath(libraryFolder, () => { UpdateLibrary(); }, () => { CancelledUpgrade(); }))
            {
                //Libraries are coherent.
                LoadMixerScene();
            }
        }
    }

    void UpdateLibrary()
    {
        MixerManager.doReloadDBOnAwake = true;
        LoadMixerScene();
    }

    void CancelledUpgrade()
    {
        SetupPathsCanvas.InitializeFirstTime(); // Load SetupPaths if canceling version upgrade.
    }

    void LoadMixerScene()
    {
        SceneManager.LoadScene("Mixer/Mixer", LoadSceneMode.Single);
    }

    public void PressedOK()
    {
        // Close is passed as a callback, and it also runs right away when ApplySettings returns
        // true.
        if (Prefs.ApplySettings(Close))
        {
            Close();
        }
    }

    public void QuitApp()
    {
        Application.Quit();
    }

    public void Close()
    {
        LoadMixerScene();

    }
}
