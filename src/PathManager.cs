using LitJson;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Events;

/// <summary>
/// Static helper class that centralises path information for Studio.
/// </summary>
public static class PathManager
{
    #region String Constants
    public const string MixerFolderPref = "MixerFolderPref";
    public const string LibraryFolderPref = "LibraryFolderPref";

    private const string libraryFolderName = "Megascans Library";
    public const string DownloadedAssetsFolderName = "Downloaded";
    private const string studioFolderName = "Evvezo Mixer";
    private const string projectsFolderName = "Projects";
    private const string presetsFolderName = "Presets";
    private const string exportPresetsFolderName = "Export";
    private const string metalnessPresetsFolderName = "Metalness";
    private const string specularPresetsFolderName = "Specular";
    private const string brushesFolderName = "brush";
    private const string colorPresetsFolderName = "Colors";
    private const string downloadSettingsFolderName = "Download Settings";
    private const string paintCacheFolderName = "PaintCache";
    private const string surface = "surface";
    private const string customAssetsFolder = "Custom";
    private static readonly int CurrentLibraryStructureVersion = 2;

    private static string libraryFolder;
    private const string megascansDBName = "MegascansDB.db";
    private const string settingsFileName = "settings.dat";
    #endregion

    #region Public Properties
    /// <summary>
    /// Path of the folder containing Megascans assets.
    /// </summary>
    public static string LibraryFolder
    {
        // An unset field falls back to the saved preference. The setter does not persist the
        // value; SetLibraryPath writes the preference.
        get { return string.IsNullOrEmpty(libraryFolder) ? PlayerPrefs.GetString(PathManager.LibraryFolderPref, string.Empty) : libraryFolder; }
        set { libraryFolder = value; }
    }

    /// <summary>
    /// Path of the folder shown to the user for Studio files such as presets and projects.
    /// </summary>
    public static string StudioFolder { get; private set; }

    /// <summary>
    /// Path of the Projects folder.
    /// </summary>
    public static string ProjectsFolder { get; private set; }

    /// <summary>
    /// Path to the Presets folder (also includes its sub-folders).
    /// </summary>
    public static string PresetsFolder { get; private set; }

    /// <summary>
    /// Path to the cache folder for generated textures and scene data.
    /// </summary>
    public static string PaintCacheFolder { get; private set; }

    /// <summary>
    /// Path to the folder where export presets are stored.
    /// </summary>
    public static string PresetsExportSpecularFolder { get; private set; }

    /// <summary>
    /// Path to the folder where export presets are stored.
    /// </summary>
    public static string PresetsExportMetalnessFolder { get; private set; }

    /// <summary>
    /// Path to the folder where color presets are stored.
    /// </summary>
    public static string ColorPresetsFolder { get; private set; }

    /// <summary>
    /// Path to the folder where download settings are stored.
    /// </summary>
    public static string DownloadSettingsFolder { get; private set; }

    /// <summary>
    /// Path of the Megascans database.
    /// </summary>
    public static string StudioDBPath
    {
        get
        {
            // The flag is set on the first call and never cleared, so the Settings folder is only
            // checked for existence once per session.
            if (!isSettingPaths)
            {
                SetupStudioPersistentDataPathAndDB();
            }
            return Path.Combine(StudioPersistentDataPath, megascansDBName);
        }
    }

    /// <summary>
    /// Path to the database of surfaces, atlases and imported assets.
    /// </summary>
    public static string MegascansAssetsFolder
    {
        get
        {
            // Reading this property creates the folder as a side effect. With an empty
            // LibraryFolder the result is the relative path "Downloaded".
            string dirPath = Path.Combine(LibraryFolder, DownloadedAssetsFolderName);
            if (!Directory.Exists(dirPath)) Directory.CreateDirectory(dirPath);
            return dirPath;
        }
    }

    /// <summary>
    /// Path to the folder where imported brushes are stored.
    /// </summary>
    public static string ImportedBrushesFolder
    {
        get
        {
            string dirPath = Path.Combine(LibraryFolder + Path.DirectorySeparatorChar + customAssetsFolder, brushesFolderName);
            if (!Directory.Exists(dirPath)) Directory.CreateDirectory(dirPath);
            return dirPath;
        }
    }

    /// <summary>
    /// Path to the folder where Megascans brushes are stored.
    /// </summary>
    public static string MegascansBrushesFolder
    {
        get
        {
            string dirPath = Path.Combine(MegascansAssetsFolder, brushesFolderName);
            if (!Directory.Exists(dirPath)) Directory.CreateDirectory(dirPath);
            return dirPath;
        }
    }

    /// <summary>
    /// The path to the user data for Studio. Stores history, preferences and the database.
    /// </summary>
    public static string StudioPersistentDataPath { get { return Path.Combine(Application.persistentDataPath, "Settings"); } }

    /// <summary>
    /// The path to the settings file. It is created in the StudioPersistentDataPath folder.
    /// </summary>
    public static string SettingsFilePath
    {
        get
        {
            if (!isSettingPaths)
            {
                SetupStudioPersistentDataPathAndDB();
            }
            return Path.Combine(StudioPersistentDataPath, settingsFileName);
        }
    }

    /// <summary>
    /// Temporary location where Megascans zips are downloaded
    /// </summary>
    public static string TempMegascansZipsFolder
    {
        get
        {
            return Path.Combine(Application.temporaryCachePath, "MegascansZips");
        }
    }

    public static bool FilePathsAssigned = false;
    #endregion

    #region Private Properties
    // Used to signal that it is necessary to find a path to certain resources in order to continue. This is used at an early stage in startup.
    private static bool isSettingPaths;
    #endregion

    #region Member Functions
    /// <summary>
    /// Method to setup the user data path for Studio.
    /// </summary>
    public static void SetupStudioPersistentDataPathAndDB()
    {
        // The flag is raised before the directory is created, so a failing CreateDirectory is not
        // retried by the property getters.
        isSettingPaths = true;
        if (!Directory.Exists(StudioPersistentDataPath))
        {
            Directory.CreateDirectory(StudioPersistentDataPath);
        }
    }

    public static string SuggestLibraryPath()
    {
        string megascansParentDir = System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments);
        return Path.Combine(megascansParentDir, libraryFolderName);
    }

    public static string SuggestSavesPath()
    {
        string savesParentDir = System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments);
        return Path.Combine(savesParentDir, studioFolderName);
    }

    public static void SetupStudioFilePaths(string studioFolder)
    {
        Debug.Log("Setting up Mixer folder paths");
        if (string.IsNullOrEmpty(studioFolder))
        {
            Debug.LogError("Trying to set up a Mixer Files path that is empty");
            return;
        }

        // copy default presets only if the root path has changed
        if (StudioFolder != studioFolder)
        {
            //################################################## copy sample files
            // projects
            string usersProjectPath = Path.Combine(studioFolder, projectsFolderName);
            // StudioFolder is null until the first successful call, so the sample copy runs on the
            // first setup of every session, not only when the saved folder changes.
            string assetsProjectPath = Path.Combine(Application.streamingAssetsPath, projectsFolderName);
            Debug.LogWarning("Copying sample projects from " + assetsProjectPath + " to " + usersProjectPath);
            FileHelper.CopyDirectory(assetsProjectPath, usersProjectPath, false);

            //presets
            string usersPresetsDir = Path.Combine(studioFolder, presetsFolderName);
            string soucePresetsDir = Path.Combine(Application.streamingAssetsPath, presetsFolderName);
            Debug.LogWarning("Copying presets from " + soucePresetsDir + " to " + usersPresetsDir);
            FileHelper.CopyDirectory(soucePresetsDir, usersPresetsDir, false);
            
        }

        //################################################## setup paths
        // Studio folder
        StudioFolder = studioFolder;
        // CreateDirectory does nothing when the folder exists and creates any missing parents. The
        // calls below therefore also create Presets and Export.
        Directory.CreateDirectory(StudioFolder);

        // Projects folder
        ProjectsFolder = Path.Combine(StudioFolder, projectsFolderName);
        Directory.CreateDirectory(ProjectsFolder);

        // Presets folders
        PresetsFolder = Path.Combine(StudioFolder, presetsFolderName);
        string presetsExport = Path.Combine(PresetsFolder, exportPresetsFolderName);
        PresetsExportSpecularFolder = Path.Combine(presetsExport, specularPresetsFolderName);
        PresetsExportMetalnessFolder = Path.Combine(presetsExport, metalnessPresetsFolderName);
        ColorPresetsFolder = Path.Combine(PresetsFolder, colorPresetsFolderName);
        DownloadSettingsFolder = Path.Combine(PresetsFolder, downloadSettingsFolderName);
        Directory.CreateDirectory(PresetsExportSpecularFolder);
        Directory.CreateDirectory(PresetsExportMetalnessFolder);
        Directory.CreateDirectory(ColorPresetsFolder);
        Directory.CreateDirectory(DownloadSettingsFolder);
        
        // save for next time
        bool changingFolders = studioFolder != PlayerPrefs.GetString(MixerFolderPref, string.Empty);
        // Persisted so the next launch can reuse this folder.
        PlayerPrefs.SetString(MixerFolderPref, StudioFolder);
        PlayerPrefs.Save();

        // Cache folder
        PaintCacheFolder = Path.Combine(Application.temporaryCachePath, paintCacheFolderName);
        // The cache sits under the temporary cache path, so changing the studio folder does not
        // move or clear it.
        Directory.CreateDirectory(PaintCacheFolder);

        LogPaths();
        // Only set after every folder exists. The empty-argument early return leaves it unchanged.
        FilePathsAssigned = true;
        
    }

    /// <summary>
    /// Returns true when the path is applied at once. Returns false when an upgrade prompt is
    /// shown; the path is then applied later, and only if the user accepts and the upgrade
    /// succeeds.
    /// </summary>
    public static bool SetLibraryPath(string path, UnityAction AfterUpgradeEvent = null, UnityAction CancelUpgradeEvent = null)
    {
        // copy default Library files when the library path changes
        if (libraryFolder != path)
        {
            // Compares the field, not the property, so the first call in a session always copies.
            // The copy runs before version detection, so it happens even if the user later cancels
            // the upgrade.
            string assetsDir = Path.Combine(Application.streamingAssetsPath, "SampleLibrary");
            string megascansDir = Path.Combine(path, DownloadedAssetsFolderName);
            Debug.LogWarning("Copying sample assets from " + assetsDir + " to " + megascansDir);
            FileHelper.CopyDirectory(assetsDir, megascansDir, false);
        }
        
        // Yields 0 when library.qms is absent or carries no LibraryVersion attribute.
        int libraryStructureVersion = DetectOldFolderStructure(path);
        if (libraryStructureVersion < CurrentLibraryStructureVersion)
        {
            PopupManager.Instance.AskUserToProceed(() =>
            {
                try
                {
                    // Steps are cumulative and ordered. Version 1 renames folders inside
                    // "Megascans" before version 2 moves that folder to "Downloaded"; reversing
                    // them would leave the renames unapplied.
                    switch (libraryStructureVersion)
                    {
                        case 0:
                            UpgradeToVersion1(path);
                            UpgradeToVersion2(path);
                            break;
                        case 1:
                            UpgradeToVersion2(path);
                            break;
                        default:
                            break;
                    }

                    // Assigned before the callback so AfterUpgradeEvent sees the new library.
                    LibraryFolder = path;

                    UpdateOldJSONs(path);
                    // The version stamp is written after the folder and JSON steps. If one of them
                    // throws, the file keeps its old version and the upgrade is offered again next
                    // time.
                    UpdateLibraryQMS(path);

                    PlayerPrefs.SetString(LibraryFolderPref, path);
                    
                    if (AfterUpgradeEvent != null) AfterUpgradeEvent();
                }
                catch (System.UnauthorizedAccessException exception)
                {
                    // Locked files end up here. The user is asked to close them and the whole
                    // attempt is retried.
                    ShowPopupToCloseFiles(exception.Message, path, AfterUpgradeEvent, CancelUpgradeEvent);
                }                
                catch (System.Exception e)
                {
                    // Other failures are logged and end as a cancel: the library path stays
                    // unchanged.
                    Debug.LogException(e);
                    if (CancelUpgradeEvent != null) CancelUpgradeEvent();
                }
            },
            () =>
            {
                // cancel
                Debug.Log("cancelled");
                if (CancelUpgradeEvent != null) CancelUpgradeEvent();

            }, "Library Update", "Your Library structure needs an update to work with this Mixer version.\n" +
                "If you wish to use this Library with older Mixer versions, you will need to make a back up.\n\n"+
                "Old mixes will not load in this version, but you can still carry them over as surfaces in the Library " +
                "using 'File/Save as Surface' in an older Mixer version.",
                "Update", "Cancel");
            // The popup answer arrives later through the callbacks above.
            return false;
        }

        LibraryFolder = path;
        PlayerPrefs.SetString(LibraryFolderPref, path);

        return true;
    }

    private static void UpgradeToVersion2(string path)
    {
        // Version 2 renames the library's "Megascans" folder to "Downloaded".
        string oldMegascansDir = Path.Combine(path, "Megascans");
        string megascansDir = Path.Combine(path, DownloadedAssetsFolderName);
        if (Directory.Exists(oldMegascansDir))
        {
            FileHelper.MoveDirectory(oldMegascansDir, megascansDir);
        }
    }

    /// <summary>
    /// Version 1 renames plural category folders to singular under three roots, then merges
    /// "Imported" and "My Assets" into "Custom".
    /// </summary>
    private static void UpgradeToVersion1(string path)
    {
        string megascansPath = Path.Combine(path, "Megascans");
        RenameCategoryFolders(megascansPath);

        string importedPath = Path.Combine(path, "Imported");
        RenameCategoryFolders(importedPath);

        string myAssetsPath = Path.Combine(path, "My Assets");
        RenameCategoryFolders(myAssetsPath);

        string customPath = Path.Combine(path, customAssetsFolder);
        Directory.CreateDirectory(customPath);

        // Runs after the renames, so "Custom" receives the already-renamed category folders.
        RenameMyAssetsImportedToCustom(importedPath, myAssetsPath, customPath);
    }

    public static void ShowPopupToCloseFiles(string message, string path, UnityAction AfterUpgradeEvent, UnityAction CancelUpgradeEvent)
    {
        PopupManager.Instance.AskUserToProceed(() =>
        {
            // Accepting re-enters SetLibraryPath, which detects the version and prompts again. The
            // cancel action is null, so CancelUpgradeEvent is not raised from this popup.
            SetLibraryPath(path, AfterUpgradeEvent, CancelUpgradeEvent);
        }, null, "Upgrading Library Folder Structure",
            message + "\n" + "Please close any files being accessed in \n" + path + "\n and then continue.",
            "OK", "Cancel");
    }

    private static int DetectOldFolderStructure(string path)
    {
        string dbPath = Path.Combine(path, "library.qms");
        int libraryVersion = 0;
        if (File.Exists(dbPath))
        {
            System.Xml.XmlReaderSettings settings = new System.Xml.XmlReaderSettings();
            settings.IgnoreWhitespace = true;

            using (System.Xml.XmlReader reader = System.Xml.XmlReader.Create(dbPath, settings))
            {
                if (reader.MoveToContent() == System.Xml.XmlNodeType.Element)
                {
                    // Convert.ToInt32 returns 0 for a null attribute. A non-numeric value throws
                    // FormatException, and this call sits outside SetLibraryPath's try block.
                    libraryVersion = System.Convert.ToInt32(reader.GetAttribute("LibraryVersion"));
                    Debug.Log("Loading mix of version: " + libraryVersion);
                }
            }
        }
        return libraryVersion;
    }

    private static void UpdateLibraryQMS(string path)
    {
        string dbPath = Path.Combine(path, "library.qms");
        System.Xml.XmlDocument xmlDoc = new System.Xml.XmlDocument();
        // With no resolver, external entities and DTDs are not fetched while loading.
        xmlDoc.XmlResolver = null;

        System.Xml.XmlElement libraryElem;
        if (!File.Exists(dbPath))
        {
            // New file: a declaration followed by a "MegascansLibrary" root. DocumentElement is
            // still null here, so the declaration is appended first.
            System.Xml.XmlDeclaration xmldecl = xmlDoc.CreateXmlDeclaration("1.0", "UTF-8", null);
            System.Xml.XmlElement root = xmlDoc.DocumentElement;
            xmlDoc.InsertBefore(xmldecl, root);

            libraryElem = xmlDoc.CreateElement("MegascansLibrary");
            xmlDoc.AppendChild(libraryElem);
        }
        else
        {
            xmlDoc.Load(dbPath);
            libraryElem = xmlDoc.DocumentElement;
        }
        // Stamps the current structure version, which DetectOldFolderStructure reads on the next
        // run.
        libraryElem.SetAttribute("LibraryVersion", "" + CurrentLibraryStructureVersion);

        var settings = new System.Xml.XmlWriterSettings { Indent = true };
        settings.Encoding = System.Text.Encoding.UTF8;
        // FileMode.Create truncates an existing file before writing.
        using (FileStream fileStream = new FileStream(dbPath, FileMode.Create))
        {
            var xmlWriter = System.Xml.XmlWriter.Create(fileStream, settings);
            xmlDoc.Save(xmlWriter);
        }
    }

    /// <summary>
    /// Scans "Imported", "My Assets" and "Custom" recursively, whichever still exist after the
    /// folder upgrade.
    /// </summary>
    private static void UpdateOldJSONs(string path)
    {
        List<string> jsonPaths = new List<string>();
        // update old json files
        string importedPath = Path.Combine(path, "Imported");
        if (Directory.Exists(importedPath))
        {
            var importedJsons = System.IO.Directory.GetFiles(importedPath, "*.json", System.IO.SearchOption.AllDirectories);
            jsonPaths.AddRange(importedJsons);
        }
        string myAssetsPath = Path.Combine(path, "My Assets");
        if (Directory.Exists(myAssetsPath))
        {
            var myAssetsJsons = System.IO.Directory.GetFiles(myAssetsPath, "*.json", System.IO.SearchOption.AllDirectories);
            jsonPaths.AddRange(myAssetsJsons);
        }
        string customAssetsPath = Path.Combine(path, customAssetsFolder);
        if (Directory.Exists(customAssetsPath))
        {
            var customJsons = System.IO.Directory.GetFiles(customAssetsPath, "*.json", System.IO.SearchOption.AllDirectories);
            jsonPaths.AddRange(customJsons);
        }
        foreach (var jsonPath in jsonPaths)
        {
            JSONHelper.UpdateJSON(jsonPath);
        }
    }

    /// <summary>
    /// "Imported" is moved into "Custom" before "My Assets". Each move is skipped when its source
    /// is absent.
    /// </summary>
    private static void RenameMyAssetsImportedToCustom(string importedPath, string myAssetsPath, string customPath)
    {
        if (Directory.Exists(importedPath))
        {
            FileHelper.MoveDirectory(importedPath, customPath);
        }
        if (Directory.Exists(myAssetsPath))
        {
            FileHelper.MoveDirectory(myAssetsPath, customPath);
        }
    }

    /// <summary>
    /// The root may not exist. Each rename is skipped when its source folder is missing.
    /// </summary>
    private static void RenameCategoryFolders(string path)
    {
        // surfaces -> surface
        string surfacePath = Path.Combine(path, "surfaces");
        string newSurfacePath = Path.Combine(path, surface);
        if (Directory.Exists(surfacePath))
        {
            FileHelper.MoveDirectory(surfacePath, newSurfacePath);
        }
        // atlases -> atlas
        string atlasPath = Path.Combine(path, "atlases");
        string newAtlasPath = Path.Combine(path, "atlas");
        if (Directory.Exists(atlasPath))
        {
            FileHelper.MoveDirectory(atlasPath, newAtlasPath);
        }
    }

    /// <summary>
    /// Deletes the temporary cache folder and all contents.
    /// </summary>
    public static void CleanupTempFolders()
    {
        CleanupPaintCache();
        CleanUpTempMegascansZips();        
    }

    private static void CleanUpTempMegascansZips()
    {
        if (Directory.Exists(TempMegascansZipsFolder))
        {
            Debug.Log("Cleaning Temp Megacans Zips");
            FileHelper.WipeDirectoryContents(TempMegascansZipsFolder);
        }
    }

    /// <summary>
    /// Method to clear all or some of the cache
    /// </summary>
    /// <param name="keepFile">File to keep in cache ignoring extensions (texture export)</param>
    public static void CleanupPaintCache(string keepFile = null)
    {
        try
        {
            // PaintCacheFolder stays null until SetupStudioFilePaths runs. Directory.Exists(null)
            // returns false, so this does nothing before setup.
            if (Directory.Exists(PaintCacheFolder))
            {
                Debug.Log("Cleaning paint cache");
                FileHelper.WipeDirectoryContents(PaintCacheFolder, keepFile);
            }
        }
        catch (System.Exception ex)
        {
            // Failures are reported in a popup instead of being thrown to the caller.
            PopupManager.Instance.ShowErrorPanel(
                "Could not clear paint cache.",
                ex.Message,
                PopupManager.Instance.MegascansLogo,
                null, null);
        }
    }

    private static void LogPaths()
    {
        Debug.Log("Studio folder : " + StudioFolder);
        Debug.Log("Projects folder : " + ProjectsFolder);
        Debug.Log("Presets folder : " + PresetsFolder);
        Debug.Log("Export presets specular folder : " + PresetsExportSpecularFolder);
        Debug.Log("Export presets metalness folder : " + PresetsExportMetalnessFolder);
        Debug.Log("Paint cache folder : " + PaintCacheFolder);
    }

    /// <summary>
    /// Method to return the location of currently imported surfaces.
    /// </summary>
    /// <returns>A file path to the import folder.</returns>
    public static string CustomSurfacesDir()
    {
        return Path.Combine(LibraryFolder, customAssetsFolder  + Path.DirectorySeparatorChar + surface);
    }

    /// <summary>
    /// Method to pick a folder name to use based on what folders already exist.
    /// </summary>
    /// <param name="foldername">The folder name that we need to test for an available directory name</param>
    /// <returns>A folder name thats not currently used other than empty folders.</returns>
    public static string GetNextAvailableFolderName(string foldername)
    {
        // A folder counts as free when it is missing or holds no files directly; subfolders alone
        // do not make it taken. Example: "Mix" with files gives "Mix (2)", then "Mix (3)" while
        // those also hold files.
        if (!Directory.Exists(foldername) || Directory.GetFiles(foldername).Length == 0)
        {
            return foldername;
        }

        string result;
        int folderCount = 1;
        do
        {
            // Incremented before use, so numbering starts at 2.
            ++folderCount;
            result = CreateNumberedFolderName(foldername, folderCount);
        }
        while (Directory.Exists(result) && Directory.GetFiles(result).Length > 0);

        return result;
    }

    private static string CreateNumberedFolderName(string folderName, int number)
    {
        return string.Format("{0} ({1})", folderName, number);
    }

    /// <summary>
    /// Method to pick a file name to use based on what other existing names.
    /// </summary>
    /// <param name="filename">The file name to test for conflicts</param>
    /// <returns>A file name not currently conflicting with an existing one.</returns>
    public static string GetNextAvailableFilename(string filename)
    {
        if (!File.Exists(filename))
        {
            return filename;
        }

        string result;
        int fileCount = 1;
        do
        {
            ++fileCount;
            result = CreateNumberedFilename(filename, fileCount);
        }
        while (File.Exists(result));

        return result;
    }

    private static string CreateNumberedFilename(string filename, int number)
    {
        string directoryName = Path.GetDirectoryName(filename);
        string nameNoExtension = Path.GetFileNameWithoutExtension(filename);
        string extension = Path.GetExtension(filename);
        // Example: "C:\a\tex.png" becomes "C:\a\tex (2).png".
        return string.Format("{0}{1}{2} ({3}){4}", directoryName, Path.DirectorySeparatorChar, nameNoExtension, number, extension);
    }

    /// <summary>
    /// Creates and returns the path to the export presets folder for the current shader.
    /// </summary>
    /// <returns>The directory name.</returns>
    public static string CurrentExportPresetsPath()
    {
        string path;
        // Chosen by the workflow at call time. Requires SetupStudioFilePaths to have run, since
        // CreateDirectory throws on a null path.
        if (Mixer.UsingMetalnessWorkflow)
        {
            path = PresetsExportMetalnessFolder;
        }
        else
        {
            path = PresetsExportSpecularFolder;
        }
        if (!Directory.Exists(path))
        {
            // Recreated in case the folder was removed after setup.
            Directory.CreateDirectory(path);
        }

        return path;
    }
    #endregion   
}
