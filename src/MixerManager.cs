/*
 * Runs the app's asset library. At startup it restores file paths, reads the encrypted settings
 * file and brings the asset database in line with the library folder. It then scans that folder
 * for asset json files and adds the new ones to the database, one per frame, behind a blocking
 * progress bar. Imports from a chosen folder or a zip run on BackgroundWorker threads. Those
 * threads send every progress bar, database or brush step back to the main thread through
 * UnityThreadHelper.Dispatcher. Settings are a JSON object encrypted with the key and IV that
 * Awake assigns, so ParseSettingsFile and SaveSettings depend on Awake running first.
 */
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;

using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Networking;
using UnityEngine.Events;

using LitJson;
using Newtonsoft.Json;
using Ionic.Zip;

using System.Security.Cryptography;
using System.Text;
using System.Linq;
using Newtonsoft.Json.Linq;
using ProgressBar = Evvezo.ProgressBar;
using System.Globalization;

public class MixerManager : Singleton<MixerManager>
{
    private List<string> allZipFilesToExtract = new List<string>();
    private List<string> redownloadedZipToExtract = new List<string>();
    public Sprite MissingPreviewSprite;
    public BusyCanvas BusyCanvasProgressBar;
    public ProgressBar NonBlockingProgressBarPrefab;
    public Transform NonBlockingProgressPanel;
    // Others
    private int assetsProcessed = 0;
    public BridgeBrowser Browser;


    //CRYPTOGRAPHY
    public byte[] IV;
    public byte[] key;
    //SETTINGS FILE
    public string refreshToken = string.Empty;
    public string token = string.Empty;
    public string expiryDate = string.Empty;
    public string userEmail = string.Empty;
    public string settingsFilePath;

    // Asset json files to add
    private List<string> jsonPathsToAdd;
    private string zipPath = string.Empty;

    /// <summary>
    /// While this holds any non-empty value, OnApplicationQuit cancels the quit.
    /// </summary>
    internal string AssetBeingWritten = string.Empty;

    private System.Version _versionNumber;
    public System.Version versionNumber => _versionNumber;

    /// <summary>
    /// Static, so a value set before a scene loads is seen by the next Awake. Awake then clears and
    /// repopulates the database and resets this to false.
    /// </summary>
    public static bool doReloadDBOnAwake = false;

    /// <summary>
    /// Protected so other code cannot call new; the single instance comes through
    /// Singleton&lt;MixerManager&gt;.Instance.
    /// </summary>
    protected MixerManager() { }

    /// <summary>
    /// Order matters here: file paths first, then the database location, then settings (which need
    /// key and IV), then the database check, and cleanup last.
    /// </summary>
    private void Awake()
    {
        Singleton<BusyCanvas>.Instance.gameObject.SetActive(false);
        //Must be called before database to load name/bundle overrides properly
        if (!PathManager.FilePathsAssigned)
        {
            // An empty preference leaves the paths unassigned and only logs an error, so later
            // PathManager lookups run without a configured folder.
            var pathPref = PlayerPrefs.GetString("MixerFolderPref", string.Empty);
            if (!string.IsNullOrEmpty(pathPref))
            {
                PathManager.SetupStudioFilePaths(pathPref);
            }
            else
            {
                Debug.LogError("Found no save data path in PlayerPrefs when running " +
                    "SetupStudioFilePaths for the first time from within the Mixer scene. " +
                    "Try setting up fresh paths from the setup scene.");
            }
        }
        UnityThreadHelper.EnsureHelper();
        Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture; // Thread culture is different in a Unity Awake context
        // System.Version throws unless Application.version has two to four numeric parts, e.g.
        // "1.2.3" parses while "1.2b" throws and stops the rest of Awake.
        _versionNumber = new System.Version(Application.version);
        Debug.Log("Running version " + versionNumber);
        // Key and IV must be set before ParseSettingsFile below, which passes them to
        // DecryptString.
        IV = Encoding.ASCII.GetBytes("IV_PLACEHOLDER__");
        key = Encoding.ASCII.GetBytes("KEY_PLACEHOLDER_________________");
        jsonPathsToAdd = new List<string>();
        PathManager.SetupStudioPersistentDataPathAndDB();
        ParseSettingsFile();

        // Check database and see if it is empty
        string libraryFolderPath = PlayerPrefs.GetString("LibraryFolderPref", string.Empty);
        // The library counts as gone when the preference is empty or the folder no longer exists.
        // Clearing the database then keeps entries from pointing at missing files.
        bool libraryFolderPerished = string.IsNullOrEmpty(libraryFolderPath) || !Directory.Exists(libraryFolderPath);
        if (libraryFolderPerished)
        {
            DatabaseHelper.ClearDatabase();
        }
        else
        {
            Debug.Log("Checking if reload DB is required");
            // Kind of important to run this step regardless. Even if database is not empty, because validating asset paths is going to remove
            // nonexistent assets from files DB at the same time.
            if (doReloadDBOnAwake || DatabaseHelper.IsDatabaseEmpty())
            {
                // Force load database backup if we were doing any small/partial updates on database post autobackup
                doReloadDBOnAwake = false;
                // RepopulateDatabase clears the database and starts a coroutine, so Awake returns
                // before the database is filled again; the scan finishes over later frames.
                RepopulateDatabase();
            }
            else
            {
                // A non-empty database is only pruned of assets whose files are gone, with no
                // rescan.
                DatabaseHelper.RemoveMissingAssets();
            }
        }

        // Cleanup temporary directories if any
        PathManager.CleanupTempFolders();
    }

    /// <summary>
    /// Call this method when creating new, disposable, ProgressBars that doesn't block user input
    /// If you use a simple BusyCanvas progress bar, call that method, not this one.
    /// </summary>
    /// <returns>Instantiated progressbar arranged as last sibling in the master overlay canvas</returns>
    internal ProgressBar CreateNonBlockingProgressBar()
    {
        // Parented under NonBlockingProgressPanel; the caller owns the new instance and must
        // destroy it when done.
        return Instantiate(NonBlockingProgressBarPrefab, NonBlockingProgressPanel);
    }

    internal void LoadLibrary()
    {
        // The coroutine runs on this MonoBehaviour and stops if the object is disabled or
        // destroyed mid-scan.
        StartCoroutine(ReadScanJsonFiles());
    }

    /// <summary>
    /// Appends, without clearing, the full path of each asset json under root that the database
    /// does not yet know. A file is kept only if its name does not start with "AssetProperties" and
    /// the folder two levels up ends in "surface", "brush" or "atlas". Example:
    /// .../surface/Rock_abc/abc.json gives folderPath .../Rock_abc and folderName "surface", so it
    /// is kept.
    /// </summary>
    public void WalkDirectoryTree(DirectoryInfo root)
    {
        FileInfo[] jsonFiles = null;
        try
        {
            // first, process all the .json files in the library folder
            jsonFiles = root.GetFiles("*.json", SearchOption.AllDirectories);
        }
        catch (UnauthorizedAccessException e)
        {
            // When the recursive search throws, jsonFiles stays null and nothing at all is added;
            // there are no partial results from the readable subfolders.
            Debug.Log(e.Message);
        }
        catch (DirectoryNotFoundException e)
        {
            Console.WriteLine(e.Message);
        }
        if (jsonFiles != null)
        {
            foreach (FileInfo fi in jsonFiles)
            {
                string folderPath = Path.GetDirectoryName(fi.FullName);
                string folderName = new DirectoryInfo(Path.GetDirectoryName(folderPath)).Name;

                if (fi.Name.StartsWith("AssetProperties")) continue;
                if (!folderName.EndsWith("surface") &&
                    !folderName.EndsWith("brush") &&
                    !folderName.EndsWith("atlas")) continue;

                // This check keeps an asset already in the database from being queued a second
                // time.
                if (!DatabaseHelper.AssetExistsJson(fi.FullName))
                {
                    jsonPathsToAdd.Add(fi.FullName);
                }
            }
        }
    }

    /// <summary>
    /// Exceptions are logged rather than thrown, so one bad json does not stop a batch loop.
    /// Browser is told about the new id only when the database add succeeded.
    /// </summary>
    public void AddAssetToDatabase(string jsonPath)
    {
        try
        {
            string assetId = DatabaseHelper.AddAssetToDB(jsonPath);
            Browser.ItemAdded(assetId);
        }
        catch (Exception e)
        {
            Debug.LogException(e);
        }
    }

    #region Megascans Asset Fetching

    /// <summary>
    /// Creates Home > Megascans > Assets directory structure if not present already.
    /// </summary>
    private void CheckForMegascansSubdirectories()
    {
        string dir = PathManager.MegascansAssetsFolder;

        //check if Assets folder inside Megascans folder exists, else create it
        if (!Directory.Exists(dir))
        {
            Directory.CreateDirectory(dir);
        }
    }

    public void BrowseForAssetsFolder()
    {
        // LoadAssetsFromFolder receives the chosen folder path as the callback.
        Singleton<BrowseWrapper>.Instance.Browse(LoadAssetsFromFolder, BrowseWrapper.Type.Folder,
            "Choose Assets Folder to add to Library", string.Empty, BrowseWrapper.ExtensionFilterPreset.MegascansZips, null, true);
    }

    /// <summary>
    /// Copies every json-described asset under folderPath into the library on a worker thread, then
    /// rescans the library on the main thread. Unity objects are touched only inside Dispatch
    /// calls.
    /// </summary>
    public void LoadAssetsFromFolder(string folderPath)
    {
        BackgroundWorker worker = new BackgroundWorker();

        worker.DoWork += delegate (object o, DoWorkEventArgs e) {
            //create 'Assets' folder in Home > Megascans if not present
            CheckForMegascansSubdirectories();

            string assetsDirectoryPath = string.Empty;

            string[] files = Directory.GetFiles(folderPath, "*.json", SearchOption.AllDirectories);
            // The total counts every json found, including ones that later fail, so the bar still
            // reaches the end when some are skipped.
            int totalAssets = files.Length;
            UnityThreadHelper.Dispatcher.Dispatch(() =>
            {
                this.BusyCanvasProgressBar.BigStart("Copying asset data", 0f, totalAssets,
                    ProgressBar.MessageFormat.CountMode, false);
            });
            int j = 0;

            foreach (string file in files)
            {
                try
                {
                    string assetFolder = Path.GetDirectoryName(file);
                    string jsonText = File.ReadAllText(file);
                    JObject jData = JObject.Parse(jsonText);
                    // "id" and "name" are required. A json without them, or any unparsable json in the
                    // chosen tree, throws; that asset is logged and skipped, and the batch goes on.
                    string id = jData["id"].ToString();
                    string name = jData["name"].ToString();
                    string origin = (jData["origin"] ?? string.Empty).ToString();

                    // Assets identified by id and origin are laid out by LoadMegascansAsset; all
                    // others are copied as a whole folder under the custom surfaces directory.
                    if (DatabaseHelper.IsMegascansAsset(id, origin))
                    {
                        LoadMegascansAsset(file, jData);
                    }
                    else
                    {
                        //create Custom/Surfaces/{assetName} directory if not existing
                        assetsDirectoryPath = Path.Combine(PathManager.CustomSurfacesDir(), name);

                        // The name comes from the json, so a name such as "../x" would resolve
                        // outside the custom surfaces directory; such assets are logged and
                        // skipped.
                        if (IsPathInsideFolder(PathManager.CustomSurfacesDir(), assetsDirectoryPath))
                        {
                            FileHelper.CopyAllFiles(assetFolder, assetsDirectoryPath, name);
                        }
                        else
                        {
                            Debug.LogWarning("Skipping asset with invalid name: " + name);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Debug.LogException(ex);
                }

                // Sent after each file whether it succeeded or threw, so the bar advances once per
                // json.
                UnityThreadHelper.Dispatcher.Dispatch(() =>
                {
                    this.BusyCanvasProgressBar.BigUpdate(j++, ProgressBar.MessageFormat.CountMode);
                });
            }

            // Dispatched only after every file is handled, so the library scan started by
            // LoadLibrary sees all copied json files.
            UnityThreadHelper.Dispatcher.Dispatch(() =>
            {
                this.BusyCanvasProgressBar.BigDone(ProgressBar.MessageFormat.CountMode);
                LoadLibrary();
            });

        };
        worker.RunWorkerAsync();
    }

    /// <summary>
    /// Builds the target folder &lt;assets folder&gt;/&lt;first category&gt;/&lt;later categories
    /// capitalised, each followed by "_"&gt;&lt;id&gt;. Example: categories
    /// ["surface","rock","cliff"] with id "abc" gives folderName "Rock_Cliff_" and the path
    /// surface/Rock_Cliff_abc. An empty category string throws at index 0; the caller's catch logs
    /// it.
    /// </summary>
    private void LoadMegascansAsset(string jsonFile, JObject jData)
    {
        //Get any of the map uri to know the actual asset path
        string assetsPath = string.Empty;
        string assetFolder = Path.GetDirectoryName(jsonFile);
        string id = jData["id"].ToString();
        string name = jData["name"].ToString();
        string[] categories = jData["categories"].ToObject<string[]>();
        string assetType = categories[0].ToString();
        string folderName = string.Empty;

        for (int i = 1; i < categories.Length; i++)
        {
            folderName += char.ToUpper(categories[i].ToString()[0]) + categories[i].ToString().Substring(1) + "_";
        }

        string assetFolderName = folderName + id;
        assetsPath = PathManager.MegascansAssetsFolder + Path.DirectorySeparatorChar + assetType + Path.DirectorySeparatorChar + assetFolderName;

        // Ids or categories holding path segments such as ".." can resolve outside the assets
        // folder; those assets are skipped before anything is created or copied.
        if (!IsPathInsideFolder(PathManager.MegascansAssetsFolder, assetsPath))
        {
            Debug.LogWarning("Skipping asset with invalid id or categories: " + id);
            return;
        }

        //create empty directory for each asset 
        if (!Directory.Exists(assetsPath))
        {
            Directory.CreateDirectory(assetsPath);
        }

        //copy asset json to asset directory
        File.Copy(jsonFile, Path.Combine(assetsPath, Path.GetFileName(jsonFile)), true);


        // A json without "version" is treated as version 1.
        int version = 1;
        if (jData["version"] != null)
        {
            version = jData["version"].ToObject<int>();
        }

        // Version 1 nests each file uri under components, uris, resolutions and formats; any other
        // version lists them flat under "maps". Each uri is copied from the source folder into
        // assetsPath.
        if (version == 1)
        {
            JArray components = JArray.Parse(jData["components"].ToString());
            foreach (JToken component in components)
            {
                JArray uris = JArray.Parse(component["uris"].ToString());
                foreach (JToken uriItem in uris)
                {
                    JArray resolutions = JArray.Parse(uriItem["resolutions"].ToString());
                    foreach (JToken resolution in resolutions)
                    {
                        JArray formats = JArray.Parse(resolution["formats"].ToString());
                        foreach (JToken format in formats)
                        {
                            string uri = format["uri"].ToString();
                            FileHelper.CopyURIToDirectory(assetFolder, uri, assetsPath);
                        }
                    }
                }
            }
        }
        else
        {
            var maps = jData["maps"].Children<JObject>();
            foreach (JObject map in maps)
            {
                string uri = map["uri"].ToString();
                FileHelper.CopyURIToDirectory(assetFolder, uri, assetsPath);
            }
        }


        // Only "3d" assets also copy their mesh files from "meshes"; every other type stops after
        // the maps.
        switch (assetType)
        {
            case "3d":
                JArray models = JArray.Parse(jData["meshes"].ToString());
                foreach (JToken model in models)
                {
                    JArray uris = JArray.Parse(model["uris"].ToString());
                    foreach (JToken uriItem in uris)
                    {
                        string uri = uriItem["uri"].ToString();
                        FileHelper.CopyURIToDirectory(assetFolder, uri, assetsPath);
                    }
                }
                break;
        }

        //copy any possible preview image to Mixer Asset Folder
        var previews = Directory.GetFiles(assetFolder, "*" + id + "*_Preview*");
        foreach (string preview in previews)
        {
            File.Copy(preview, Path.Combine(assetsPath, Path.GetFileName(preview)), true);
        }

    }

    /// <summary>
    /// Both paths are made absolute, and the base gets exactly one trailing separator, so a sibling
    /// such as "AssetsX" does not match "Assets". The comparison is ordinal, so a case difference
    /// counts as outside. An empty folder means the current directory. Example: folder /lib/Assets
    /// with path /lib/Assets/../Other resolves to /lib/Other and returns false.
    /// </summary>
    private static bool IsPathInsideFolder(string folder, string path)
    {
        string baseFull = Path.GetFullPath(string.IsNullOrEmpty(folder) ? "." : folder)
            .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        string full = Path.GetFullPath(path);
        return full.StartsWith(baseFull, StringComparison.Ordinal);
    }
    #endregion

    #region Zip Decompression
    public void BrowseForZips()
    {
        Singleton<BrowseWrapper>.Instance.Browse(UnzipAndAddToLibrary, BrowseWrapper.Type.FileOpen,
            "Choose Megascans zip(s) to add to Library", string.Empty,
            BrowseWrapper.ExtensionFilterPreset.MegascansZips, null, true);
    }

    /// <summary>
    /// Parses the zip name to find the target folder, creates it, then extracts and registers the
    /// asset on a worker thread. Anything that is not a valid zip is ignored without a message.
    /// </summary>
    public void UnzipAndAddToLibrary(string zipFilePath)
    {
        if (!Ionic.Zip.ZipFile.IsZipFile(zipFilePath))
        {
            return;
        }

        //extract the zip file
        string zipFileName = Path.GetFileNameWithoutExtension(zipFilePath);
        string[] splitFileName = zipFileName.Split('_');
        string extractedFolderName = string.Empty;
        // Drops the last three "_" parts of the name. Example: "rock_cliff_abc_2K_surface_ms"
        // splits into six parts, and the first three give "rock_cliff_abc". With four parts or
        // fewer the name is empty and files land directly in the type folder.
        for (int i = 0; i < splitFileName.Length - 3; i++)
        {
            extractedFolderName += splitFileName[i] + "_";
        }
        extractedFolderName = extractedFolderName.TrimEnd('_');

        string exportLocation = string.Empty;

        //create 'Assets' folder in Home > Megascans if not present
        CheckForMegascansSubdirectories();

        string[] filenameParts = zipFilePath.Split('_');
        // Split on the whole path but indexed from the end, so underscores in parent folders do
        // not shift it; in the example above the result is "surface".
        string assetType = filenameParts[filenameParts.Length - 2];
        string dir = PathManager.MegascansAssetsFolder + Path.DirectorySeparatorChar + assetType + Path.DirectorySeparatorChar + extractedFolderName;

        //create a folder with extracted folder name inside 'Assets' folder
        if (!Directory.Exists(dir))
        {
            Directory.CreateDirectory(dir);
        }

        exportLocation = dir;

        if (exportLocation != string.Empty)
        {

            BackgroundWorker worker = new BackgroundWorker();

            worker.DoWork += delegate (object o, DoWorkEventArgs e) {
                try
                {
                    // A failed extraction shows an error panel on the main thread and returns, so
                    // nothing is added to the database.
                    ZipUtil.Unzip(zipFilePath, exportLocation);
                }
                catch (Exception ex)
                {
                    UnityThreadHelper.Dispatcher.Dispatch(() => PopupManager.Instance.ShowErrorPanel("Could not extract " + Path.GetFileName(zipFilePath), ex.Message));
                    return;
                }

                //Get json file after unzipping it
                string[] jsonFiles = Directory.GetFiles(exportLocation, "*.json");
                UnityThreadHelper.Dispatcher.Dispatch(() =>
                {
                    AddAssetToDatabase(jsonFiles[0]);

                    //when it is a brush, generate a brush file
                    switch (assetType)
                    {
                        // Brush zips also get a brush file. The default brush shape is given the
                        // alpha found in the extracted folder, saved under the extracted folder
                        // name, and brushes are reloaded so it appears.
                        case "brush":

                            BrushShape brushShape = BrushShape.LoadFromText(BrushManager.Instance.DefaultBrushShape.text);
                            brushShape.AlphaName = Path.GetFileNameWithoutExtension(BrushManager.Instance.GetBrushAlphaFromFolder(exportLocation));
                            brushShape.Save(exportLocation, extractedFolderName);

                            BrushManager.Instance.LoadBrushes();
                            break;
                    }

                });
            };
            worker.RunWorkerAsync();
        }
    }
    #endregion

    /// <summary>
    /// Reads the base64 text SaveSettings wrote, decrypts it and fills the fields. "expiryDate" and
    /// "userEmail" must be present, or ToString on the missing token throws. "token" and
    /// "refreshToken" are optional and keep their current values when absent. A missing file leaves
    /// every field unchanged.
    /// </summary>
    public void ParseSettingsFile()
    {
        settingsFilePath = PathManager.SettingsFilePath;
        Debug.Log("[Dev] Settings file path : " + settingsFilePath);

        if (File.Exists(settingsFilePath))
        {
            string[] lines = System.IO.File.ReadAllLines(settingsFilePath);
            // Lines are joined with nothing between them because the base64 payload carries no
            // line breaks of its own; only WriteLine's trailing newline is dropped.
            string joinedLines = string.Join(string.Empty, lines);

            string settingsJSON = Singleton<MixerManager>.Instance.DecryptString(joinedLines, Singleton<MixerManager>.Instance.key, Singleton<MixerManager>.Instance.IV);
            JObject jData = JObject.Parse(settingsJSON);

            expiryDate = jData["expiryDate"].ToString();
            userEmail = jData["userEmail"].ToString();

            if (jData.TryGetValue("token", out JToken sessionToken))
            {
                token = sessionToken.ToString();
            }
            if (jData.TryGetValue("refreshToken", out JToken accessToken))
            {
                refreshToken = accessToken.ToString();
            }
        }
    }

    /// <summary>
    /// Always writes all four fields, overwriting the whole file and creating its directory if
    /// needed. The path comes from ParseSettingsFile, which Awake calls.
    /// </summary>
    public void SaveSettings()
    {
        Debug.Log("MixerManager save settings");
        JObject data = new JObject();
        data["userEmail"] = userEmail;
        data["expiryDate"] = expiryDate;
        data["token"] = token;
        data["refreshToken"] = refreshToken;
        string settingsJSON = Singleton<MixerManager>.Instance.EncryptString(data.ToString(), Singleton<MixerManager>.Instance.key, Singleton<MixerManager>.Instance.IV);

        if (settingsFilePath != string.Empty)
        {
            if (!Directory.Exists(Path.GetDirectoryName(settingsFilePath)))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(settingsFilePath));
            }

            using (StreamWriter jsonFile = new StreamWriter(settingsFilePath, false))
            {
                jsonFile.WriteLine(settingsJSON);
            }
        }
    }

    /// <summary>
    /// Writes the text through a StreamWriter into a Rijndael CryptoStream and returns the
    /// ciphertext as base64. Null or empty text, key or IV throws ArgumentNullException.
    /// </summary>
    public string EncryptString(string plainText, byte[] Key, byte[] IV)
    {
        if (plainText == null || plainText.Length <= 0)
        {
            throw new ArgumentNullException("plainText");
        }
        if (Key == null || Key.Length <= 0)
        {
            throw new ArgumentNullException("Key");
        }
        if (IV == null || IV.Length <= 0)
        {
            throw new ArgumentNullException("IV");
        }
        byte[] encrypted;

        // Create an RijndaelManaged object
        // with the specified key and IV.
        using (RijndaelManaged rijAlg = new RijndaelManaged())
        {
            rijAlg.Key = Key;
            rijAlg.IV = IV;

            // Create an encryptor to perform the stream transform.
            ICryptoTransform encryptor = rijAlg.CreateEncryptor(rijAlg.Key, rijAlg.IV);

            // Create the streams used for encryption.
            using (MemoryStream msEncrypt = new MemoryStream())
            {
                using (CryptoStream csEncrypt = new CryptoStream(msEncrypt, encryptor, CryptoStreamMode.Write))
                {
                    using (StreamWriter swEncrypt = new StreamWriter(csEncrypt))
                    {
                        //Write all data to the stream.
                        swEncrypt.Write(plainText);
                    }
                    // Read only after the StreamWriter is disposed; that also closes the
                    // CryptoStream, which writes the final padded block. Reading earlier would
                    // miss that block.
                    encrypted = msEncrypt.ToArray();
                }
            }
        }

        // Return the encrypted bytes from the memory stream.
        return Convert.ToBase64String(encrypted);

    }

    /// <summary>
    /// Reverses EncryptString: base64 to bytes, then decryption read back as text. Invalid base64
    /// throws FormatException, and an empty string gives zero bytes and ArgumentNullException. A
    /// key or IV differing from the encrypting pair normally fails with CryptographicException.
    /// </summary>
    public string DecryptString(string cipher, byte[] Key, byte[] IV)
    {
        // Declare the string used to hold
        // the decrypted text.

        byte[] cipherText = Convert.FromBase64String(cipher);
        if (cipherText == null || cipherText.Length <= 0)
        {

            throw new ArgumentNullException("cipherText");

        }

        if (Key == null || Key.Length <= 0)
        {
            throw new ArgumentNullException("Key");
        }

        if (IV == null || IV.Length <= 0)
        {
            throw new ArgumentNullException("IV");
        }

        string plaintext = null;

        // Create an RijndaelManaged object
        // with the specified key and IV.
        using (RijndaelManaged rijAlg = new RijndaelManaged())
        {
            rijAlg.Key = Key;
            rijAlg.IV = IV;

            // Create a decrytor to perform the stream transform.
            ICryptoTransform decryptor = rijAlg.CreateDecryptor(rijAlg.Key, rijAlg.IV);

            // Create the streams used for decryption.
            using (MemoryStream msDecrypt = new MemoryStream(cipherText))
            {
                using (CryptoStream csDecrypt = new CryptoStream(msDecrypt, decryptor, CryptoStreamMode.Read))
                {
                    using (StreamReader srDecrypt = new StreamReader(csDecrypt))
                    {

                        // Read the decrypted bytes from the decrypting stream
                        // and place them in a string.
                        plaintext = srDecrypt.ReadToEnd();
                    }
                }
            }
        }
        return plaintext;

    }

    /// <summary>
    /// Overwrites any existing file and does not create missing directories; an empty path only
    /// logs a warning.
    /// </summary>
    public void WriteJsonToFile(string jsonText, string path)
    {
        if (!String.IsNullOrEmpty(path))
        {
            using (StreamWriter jsonFile = new StreamWriter(path, false))
            {
                jsonFile.WriteLine(jsonText);
            }
        }
        else
        {
            Debug.LogWarning("Trying to save json with empty path");
        }
    }

    /// <summary>
    /// Example: ("rock.json", ".json") returns "rock". A string without the suffix, or an empty
    /// suffix, returns s unchanged.
    /// </summary>
    public string RemoveFromEnd(string s, string suffix)
    {
        if (s.EndsWith(suffix))
        {
            return s.Substring(0, s.Length - suffix.Length);
        }
        else
        {
            return s;
        }
    }

    /// <summary>
    /// The quit is cancelled while a mix is saving or an asset is being written, but the
    /// screen-mode keys are deleted in either case. This way the next launch does not restore
    /// window size or fullscreen state from PlayerPrefs.
    /// </summary>
    private void OnApplicationQuit()
    {
        if (LayerOrganizer.Instance.IsCurrentMixSaving || !string.IsNullOrEmpty(MixerManager.Instance.AssetBeingWritten))
        {
            Application.CancelQuit();
        }

        PlayerPrefs.DeleteKey("Screenmanager Resolution Width");
        PlayerPrefs.DeleteKey("Screenmanager Resolution Height");
        PlayerPrefs.DeleteKey("Screenmanager Is Fullscreen mode");
    }

    /// <summary>
    /// Scans the library, then adds each new asset on its own frame. The yield after each add lets
    /// the progress bar redraw. The bar is shown only when at least one asset was found.
    /// </summary>
    public IEnumerator ReadScanJsonFiles()
    {
        jsonPathsToAdd.Clear();
        assetsProcessed = 0;

        WalkDirectoryTree(new DirectoryInfo(PathManager.LibraryFolder));

        Debug.Log("Found assets " + jsonPathsToAdd.Count);
        int totalAssets = jsonPathsToAdd.Count;
        if (totalAssets > 0)
        {
            this.BusyCanvasProgressBar.BigStart("Syncing asset database", 0f, totalAssets,
                ProgressBar.MessageFormat.CountMode, false);
            foreach (string f in jsonPathsToAdd)
            {
                AddAssetToDatabase(f);
                assetsProcessed++;
                this.BusyCanvasProgressBar.BigUpdate(assetsProcessed, ProgressBar.MessageFormat.CountMode);
                yield return new WaitForEndOfFrame();
            }
            this.BusyCanvasProgressBar.BigDone(ProgressBar.MessageFormat.CountMode);
        }
    }

    /// <summary>
    /// Clears first so a full rescan through LoadLibrary sees every json as new and re-adds it.
    /// </summary>
    public void RepopulateDatabase()
    {
        Debug.LogWarning("RepopulateDatabase");
        // Clear any existing DB values
        DatabaseHelper.ClearDatabase();

        //Reload the Library folder to repopulate the DB
        LoadLibrary();
    }

    /// <summary>
    /// Writes a version 2 asset json named &lt;assetID&gt;.json into rootDir and registers it.
    /// Categories become [topCategory, lower-cased material, "mixer" or "import"]. A null tags
    /// array gives an empty list, and maps is stored exactly as passed.
    /// </summary>
    public void AddCustomAsset(bool isMadeByMixer, string assetName, string assetID, string rootDir, string averageColorHex, JArray maps, string[] tags, string topCategory, string material, string scanArea, string previewPath)
    {
        Singleton<BusyCanvas>.Instance.BigStatic("Creating JSON...");
        string newJsonPath = Path.Combine(rootDir, assetID + ".json");

        if (isMadeByMixer)
        {
            Debug.Log("New mixer created asset: " + assetName + " at " + rootDir);
        }
        else
        {
            Debug.Log("New imported asset: " + assetName + "at " + rootDir);
        }
        Debug.Log("Create JSON at " + newJsonPath);

        JObject assetJson = new JObject();
        assetJson["id"] = assetID;
        assetJson["name"] = assetName;
        assetJson["origin"] = isMadeByMixer ? "mixer-created" : "mixer-imported";

        assetJson["categories"] = new JArray();
        ((JArray)assetJson["categories"]).Add(topCategory);
        ((JArray)assetJson["categories"]).Add(material.ToLower());

        if (isMadeByMixer)
        {
            ((JArray)assetJson["categories"]).Add("mixer");
        }
        else
        {
            ((JArray)assetJson["categories"]).Add("import");
        }


        assetJson["tags"] = new JArray();
        if (tags != null)
        {
            foreach (string tag in tags)
            {
                ((JArray)assetJson["tags"]).Add(tag);
            }
        }

        assetJson["previews"] = new JObject();
        ((JObject)assetJson["previews"])["images"] = new JArray();

        JObject previewJson = new JObject();
        // Only the file name is stored, so the preview image must sit in rootDir beside the json.
        previewJson["uri"] = Path.GetFileName(previewPath);

        ((JArray)(assetJson["previews"])["images"]).Add(previewJson);

        assetJson["meta"] = new JArray();
        JObject scanAreaJson = new JObject();
        scanAreaJson["name"] = "Scan Area";
        scanAreaJson["key"] = "scanArea";
        scanAreaJson["value"] = scanArea;
        ((JArray)assetJson["meta"]).Add(scanAreaJson);

        JObject tileableJson = new JObject();
        tileableJson["name"] = "tileable";
        tileableJson["key"] = "Tileable";
        tileableJson["value"] = true;
        ((JArray)assetJson["meta"]).Add(tileableJson);

        assetJson["averageColor"] = "#" + averageColorHex;

        assetJson["version"] = 2;

        assetJson["maps"] = maps;

        //save new json file
        WriteJsonToFile(assetJson.ToString(), newJsonPath);

        // The database add reads the json just written, so it has to follow WriteJsonToFile.
        AddAssetToDatabase(newJsonPath);
        BusyCanvasProgressBar.BigDone(ProgressBar.MessageFormat.CountMode);
    }
}
