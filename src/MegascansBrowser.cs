/*
 * Runs an in-app browser for a remote asset library. It pages search results into a grid of
 * buttons, builds a category tree with per-type hit counts, and handles login, the list of
 * acquired assets and their bulk download. Category, search, sort and filter changes all lead to
 * RebuildGrid, which resets to page 0 and runs LoadMegascansMaterials with its rebuild flag set.
 * Scrolling past the middle appends the next page. A load is skipped when its parameters match the
 * last request, and icons are shown only for rows near the visible area. Download settings for
 * each asset type live in context holders, loaded from XML in Start and saved on quit.
 */
using UnityEngine;
using Evvezo;
using Evvezo.MegascansAPI;
using Newtonsoft.Json.Linq;

using System.Collections.Generic;
using System.Collections;

using UnityEngine.UI;
using UnityEngine.EventSystems;
using Newtonsoft.Json;
using Slash.Unity.DataBind.Core.Presentation;
using System;
using System.Linq;
using System.IO;

/// <summary>
/// Keeps all browser state on one component. Most public methods end in a coroutine started here,
/// so the object must be active when they are called, which is why Open activates it first.
/// </summary>
public class MegascansBrowser : Singleton<MegascansBrowser> {
    /// <summary>
    /// The names start with "_" because GetTypesCounts matches them against "_" plus a prettified
    /// key, and they form file names such as DownloadSettings_Surface.xml. Their order also fixes
    /// each holder's index and the types dropdown index, which sits one above.
    /// </summary>
    public enum DownloadSettingsType {
        _Surface,
        _Brush,
        _Atlas,
    }
    /// <summary>
    /// Stored as lastFilterChanged so that a sort change can repeat the last filter update.
    /// </summary>
    public enum FilterType {
        None,
        Type,
        Region,
        Biome,
        Material
    }

    public static readonly string[] UnsupportedTypes = new string[] { "imperfection", "displacement" };

    /// <summary>
    /// Holds one entry per DownloadSettingsType, indexed by the enum value. An empty slot makes
    /// DownloadSettings return null.
    /// </summary>
    public ContextHolder[] DownloadSettingsContextHolders;

    public Dropdown TypesDropdown;
    public Dropdown SortingDropdown;
    public Dropdown BallSizeDropdown;
    public InputField Searchbar;
    public Button LoginButton;
    public Text NoAssetsFoundText;
    public GameObject LoadingBar;

    public MegascansLoginWindow MegascansLoginWindow;

    public MegascansBrowserButton ButtonPrefab;
    public GameObject Grid;
    /// <summary>
    /// Pixel size of the previews passed to ShowIcon. SetBallSize switches it between 90, 180 and
    /// 360.
    /// </summary>
    public static int PreviewSize = 360;
    /// <summary>
    /// Holds the buttons of assets being downloaded, keyed by asset id. DestroyAllObjects hides
    /// these instead of destroying them, and a later load reuses the same button when the id comes
    /// back.
    /// </summary>
    [HideInInspector]
    public Dictionary<string, MegascansBrowserButton> ActiveDownloadsList = new Dictionary<string, MegascansBrowserButton>();

    internal List<string> CurrentAssetAllowedMaps = new List<string>();

    /// <summary>
    /// Buttons in grid order for the current results. A button's index here is the cell index that
    /// UpdateThumbnails maps to a row.
    /// </summary>
    List<MegascansBrowserButton> allButtons = new List<MegascansBrowserButton>();
    List<string> resolutionsList;
    string lastTopCategory = "surface";
    bool rebuildOnOpen = true;
    /// <summary>
    /// Starts at -1 until a size is applied, so the first Start always applies the stored size.
    /// </summary>
    int ballSize = -1;
    string lastSearch = string.Empty;

    private List<AcquiredAssetData> acquiredAssetsList = new List<AcquiredAssetData>();

    ScrollRect scrollRect;
    GridLayoutScaler GridScaler;
    /// <summary>
    /// Last vertical scroll position, where 1 is the top. Comparing against it tells downward
    /// scrolling from upward.
    /// </summary>
    float prevScrollValue = 1.0f;

    public Transform CategoriesParentPanel;
    /// <summary>
    /// The category tree and the first account queries run only on the first open.
    /// </summary>
    private bool firstTime = true;

    /// <summary>
    /// Index 0 is the "All" button, which GetCategoryTree adds first. SearchFieldEnter relies on
    /// that order.
    /// </summary>
    private List<ICategoryTreeUpdatable> CategoryTreeButtons = new List<ICategoryTreeUpdatable>();
    public CategoryViewButton CategoryButtonPrefab;
    public CategoryNameCount SubCategoryButtonPrefab;

    const string ballSizePref = "BallSizeOnlineStore";
    const string allTypes = "All Types";
    const string surfaceConst = "surface";
    const string objectConst = "3d";

    /// <summary>
    /// Page count from the last result's nbPages. It is raised to at least 1 before pages are
    /// clamped.
    /// </summary>
    int currentMaxPages = 1;
    /// <summary>
    /// Set while a page request runs, so scrolling does not advance currentPage again before the
    /// results arrive.
    /// </summary>
    bool isLoadingAssets = false;
    /// <summary>
    /// While this is true, FilterUpdated ignores events, so filling filter controls from code does
    /// not start a search.
    /// </summary>
    internal bool ignoreFilterUpdate = false;

    int currentPage;
    /// <summary>
    /// Parameters of the last request sent. LoadMegascansMaterials compares against them to drop
    /// repeats, and the failure path clears prevQuery so that a retry goes through.
    /// </summary>
    string prevSortParam;
    int prevPageUsed;
    int prevNumAssetsToLoad;
    string prevAssetType;
    string prevQuery;

    protected MegascansBrowser() {
    }

    #region Properties
    /// <summary>
    /// Returns the settings context for a type, or null when its holder slot is empty. Start,
    /// OnApplicationQuit and the download code call into the result directly, so every slot must be
    /// assigned.
    /// </summary>
    public DownloadSettingsUIContext DownloadSettings(DownloadSettingsType index) {
        if (DownloadSettingsContextHolders[(int)index]) {
            return ((DownloadSettingsUIContext)DownloadSettingsContextHolders[(int)index].Context);
        }
        return null;
    }

    string category;
    /// <summary>
    /// Assigning the current value does nothing. A new non-empty value clears the search box, and
    /// any change reloads from page 0. For example, switching to "All" from another category
    /// empties the search text and rebuilds.
    /// </summary>
    public string Category {
        get {
            return category;
        }
        set {
            if (value != category) {
                category = value;
                if (!string.IsNullOrEmpty(value)) {
                    ClearSearchField();
                }
                RebuildGrid();
            }
        }
    }

    string subcategory;
    /// <summary>
    /// Follows the same rule as Category. The query joins both with the search text, so a change to
    /// either reloads the grid.
    /// </summary>
    public string Subcategory {
        get {
            return subcategory;
        }
        set {
            if (value != subcategory) {
                subcategory = value;
                if (!string.IsNullOrEmpty(value)) {
                    ClearSearchField();
                }
                RebuildGrid();
            }
        }
    }
    #endregion

    void ClearSearchField() {
        Searchbar.text = string.Empty;
    }

    /// <summary>
    /// Reloads only when the box has just become empty. For example, after searching "rock" with
    /// Return, lastSearch is "rock"; clearing the box reloads once and sets lastSearch to "", so
    /// further empty updates do nothing. Typing non-empty text waits for SearchFieldEnter.
    /// </summary>
    public void SearchFieldUpdate(string text) {
        if (string.IsNullOrEmpty(text) && text != lastSearch) {
            RebuildGrid();
            lastSearch = text;
        }
    }

    /// <summary>
    /// Acts only if Return is held at the call, so leaving the field by clicking elsewhere does not
    /// search. If selecting the All button sets Category, the setter clears the box, so the text is
    /// written back afterwards. The simulated click then puts the field back into editing.
    /// </summary>
    public void SearchFieldEnter(string text) {
        if (Input.GetKey(KeyCode.Return)) {
            lastSearch = text;
            (CategoryTreeButtons[0] as CategoryViewButton).SetIsOn();
            Searchbar.text = text;
            Searchbar.OnPointerClick(new PointerEventData(EventSystem.current));
            SearchFor(text);
        }
    }

    FilterType lastFilterChanged = FilterType.None;
    /// <summary>
    /// Re-runs the search with the filter recorded last, so a sort change leaves lastFilterChanged
    /// as it was.
    /// </summary>
    public void SortingUpdated() {
        FilterUpdated(lastFilterChanged);
    }
    /// <summary>
    /// Dropdown index 0 ("All Types") shows unfiltered counts. Other indexes map one lower onto the
    /// enum; for example, 1 gives (DownloadSettingsType)0, so "_Surface" is sent to every category
    /// button.
    /// </summary>
    public void TypeUpdated(int type) {
        FilterUpdated(FilterType.Type);
        foreach (var item in CategoryTreeButtons) {
            item.UpdateCounts(type == 0 ? string.Empty : ((DownloadSettingsType)(type - 1)).ToString());
        }
    }

    public void MaterialUpdated() {
        FilterUpdated(FilterType.Material);
    }

    public void FilterUpdated(FilterType filterUpdated) {
        if (!ignoreFilterUpdate) {
            lastFilterChanged = filterUpdated;
            SearchFor(Searchbar.text);
        }
    }

    /// <summary>
    /// LoadMegascansMaterials reads Searchbar.text itself when it builds the query, so the reload
    /// uses whatever the box holds at that time.
    /// </summary>
    void SearchFor(string inputText) {
        RebuildGrid();
    }

    #region Mono functions

    /// <summary>
    /// Both components are needed before any grid or scroll call: the ScrollRect sits on this
    /// object and the GridLayoutScaler on Grid.
    /// </summary>
    private void Awake() {
        GridScaler = Grid.GetComponent<GridLayoutScaler>();
        scrollRect = GetComponent<ScrollRect>();
    }


    private void Start() {
        // This local shadows the field. this.ballSize is still -1 on the first run, so if the
        // dropdown already shows the stored size, SetBallSize runs anyway. Otherwise setting the
        // dropdown value raises its change event.
        int ballSize = PlayerPrefs.GetInt(ballSizePref, 1);
        if (ballSize != BallSizeDropdown.value) {
            BallSizeDropdown.value = ballSize;
        } else if (ballSize != this.ballSize) {
            SetBallSize(ballSize);
        }

        // Each type has its own file; for example, _Surface reads DownloadSettings_Surface.xml. A
        // missing file keeps the current values, and a failing load is logged and skipped so that
        // one bad preset does not stop the others.
        foreach (DownloadSettingsType index in Enum.GetValues(typeof(DownloadSettingsType))) {
            var settingsPath = PathManager.DownloadSettingsFolder + "/DownloadSettings" + index.ToString() + ".xml";
            try {
                if (File.Exists(settingsPath)) {
                    DownloadSettings(index).Load(settingsPath);
                }
            } catch (Exception e) {
                Debug.LogWarning("Skipping DownloadSettings Preset at " + settingsPath + " \n" + e.Message);
            }
        }
    }
    /// <summary>
    /// Writes every type's settings to the same paths that Start reads.
    /// </summary>
    private void OnApplicationQuit() {
        foreach (DownloadSettingsType index in Enum.GetValues(typeof(DownloadSettingsType))) {
            DownloadSettings(index).Save(PathManager.DownloadSettingsFolder + "/DownloadSettings" + index.ToString() + ".xml");
        }
    }
    #endregion

    #region update functions

    public void OnUpdateDownloadSettings() {}

    /// <summary>
    /// Scrolling down below the middle (y under 0.5 and lower than the last value) asks for one
    /// more page, unless a load is running. Example: with currentMaxPages 3 and currentPage 2, the
    /// step to 3 is clamped back to 2, so no load starts.
    /// </summary>
    public void OnScrollbarValueChanged(Vector2 value) {
        int prevPageNum = currentPage;
        if (value.y < 0.5f && prevScrollValue > value.y && !isLoadingAssets) {
            Debug.Log("Loading next page now");
            currentPage++;
        }

        // A result with zero pages would make the clamp range 0 to -1. Forcing the count to 1
        // keeps currentPage at 0.
        if(currentMaxPages == 0) {
            currentMaxPages = 1;
        }
        
        currentPage = Mathf.Clamp(currentPage, 0, currentMaxPages - 1);
        
        if (prevPageNum != currentPage) {
            // The load runs without rebuild, so the new page's buttons are appended after the
            // existing ones.
            StartCoroutine(LoadMegascansMaterials());
        }

        // The loading bar shows only at the very bottom, and only while more pages remain.
        bool showLoading = value.y == 0.0f && currentPage < (currentMaxPages - 1);
        LoadingBar.SetActive(showLoading);

        prevScrollValue = value.y;
    }

    void PopulateFilterOptions(JToken facets) {
        ignoreFilterUpdate = true;

        ignoreFilterUpdate = false;
    }

    /// <summary>
    /// Each label starts with "By ", which LoadMegascansMaterials strips to form the sort
    /// parameter; for example, "By Hue" becomes "hue".
    /// </summary>
    void PopulateSortingOptions() {
        string[] sortingOptions = new string[] { "By Latest", "By Featured", "By Hue", "By Brightness" };
        var options = new List<Dropdown.OptionData>();
        foreach (var sortOption in sortingOptions) {
            options.Add(new Dropdown.OptionData(sortOption));
        }
        SortingDropdown.ClearOptions();
        SortingDropdown.AddOptions(options);
    }

    /// <summary>
    /// Waits for the end of a frame so the layout has applied before cell sizes are recomputed. It
    /// waits again so that visibility is measured against the new sizes.
    /// </summary>
    System.Collections.IEnumerator UpdateGridRoutine() {
        yield return new WaitForEndOfFrame();

        GridScaler.UpdateCellSize();

        yield return new WaitForEndOfFrame();

        IconVisibilityUpdate();
    }
    System.Collections.IEnumerator iconVis;
    /// <summary>
    /// Stops any running visibility pass, so only one runs and it reflects the newest layout.
    /// </summary>
    public void IconVisibilityUpdate() {
        if (iconVis != null) {
            StopCoroutine(iconVis);
        }
        iconVis = UpdateThumbnails();
        StartCoroutine(iconVis);
    }

    /// <summary>
    /// Shows icons for rows within GridRowsVisibilityPadding of the visible rows and hides the
    /// rest. Example: visible rows 3 to 6 out of 20 give rows 0 to 11 shown, since 3 - 5 is clamped
    /// to 0 and 6 + 5 stays below 19.
    /// </summary>
    System.Collections.IEnumerator UpdateThumbnails() {
        var buttons = allButtons.ToArray();
        if (buttons.Length > 0) {
            int low, high;

            GridScaler.VisibleRows(out low, out high);
            int visibleLow = Mathf.Max(low - GridRowsVisibilityPadding, 0);
            int visibleHigh = Mathf.Min(high + GridRowsVisibilityPadding, GridScaler.NrOfRows - 1);

            for (int i = 0; i < buttons.Length; ++i) {
                int row = GridScaler.RowForCell(i);
                if (row < visibleLow || row > visibleHigh) {
                    buttons[i].HideIcon();
                } else {
                    buttons[i].ShowIcon(PreviewSize);
                }
            }
        }
        // Unused assets are unloaded a frame after the hide calls have run.
        yield return null;
        Resources.UnloadUnusedAssets();
    }

    /// <summary>
    /// Sizes 0, 1 and 2 set the grid's minimum cell size and the preview resolution; any other
    /// value keeps the old ones. Existing icons are hidden first so that the visible ones load
    /// again at the new PreviewSize, and the size is saved for Start.
    /// </summary>
    public void SetBallSize(int size) {
        ballSize = size;
        switch (size) {
            case 0:
                GridScaler.MinSize = 130;
                PreviewSize = 90;
                break;
            case 1:
                GridScaler.MinSize = 250;
                PreviewSize = 180;
                break;
            case 2:
                GridScaler.MinSize = 460;
                PreviewSize = 360;
                break;
            default:
                break;
        }
        KillAllIcons();
        IconVisibilityUpdate();
        PlayerPrefs.SetInt(ballSizePref, size);
        StartCoroutine(UpdateGridRoutine());
    }

    /// <summary>
    /// Number of rows kept loaded above and below the visible range.
    /// </summary>
    public const int GridRowsVisibilityPadding = 5;
    void KillAllIcons() {
        foreach (var item in allButtons) {
            item.HideIcon();
        }
        Resources.UnloadUnusedAssets();
    }

    /// <summary>
    /// Buttons with a running download are hidden rather than destroyed, so the download keeps its
    /// button. Every grid child must carry a MegascansBrowserButton.
    /// </summary>
    void DestroyAllObjects() {
        foreach (Transform child in Grid.transform) {
            if (!ActiveDownloadsList.ContainsKey(child.GetComponent<MegascansBrowserButton>().ID)) {
                Destroy(child.gameObject);
            } else {
                child.gameObject.SetActive(false);
            }
        }
        allButtons.Clear();
    }

    #endregion

    #region API Requests

    /// <summary>
    /// The object is activated first because coroutines only run on an active object. Painting
    /// stops while the browser is open.
    /// </summary>
    public void Open() {
        gameObject.SetActive(true);
        PaintingManager.Instance.StopPainting();
        StartCoroutine(OpenCoroutine());
    }
    /// <summary>
    /// The two frame ends let the newly activated UI lay out. In the login check, the first
    /// callback runs when login is required and still rebuilds the grid. The second shows the
    /// account email and asks for the acquired assets and user info.
    /// </summary>
    public IEnumerator OpenCoroutine() {
        yield return new WaitForEndOfFrame();
        yield return new WaitForEndOfFrame();

        PopulateSortingOptions();

        yield return StartCoroutine(MegascansAPIManager.Instance.CheckIfLoginRequired(responseString => {
            RebuildGrid();
        }, responseString => {
            LoginButton.GetComponentInChildren<Text>().text = MixerManager.Instance.userEmail;
            GetAcquiredAssets();
         
            GetUserInfo();
        }));

        // Runs once. It builds the category tree and, when no login is needed, asks again for the
        // account data.
        if (firstTime) {
            LoadingBar.SetActive(true);
            GetCategoryTree();

            lastFilterChanged = FilterType.None;

            if (!MegascansAPIManager.Instance.LoginIsRequired) {
                GetAcquiredAssets();
                GetUserInfo();
            }

            firstTime = false;
        }
    }

    /// <summary>
    /// Does nothing if the panel already has children. Scalar entries are hit counts read by
    /// GetTypesCounts and are not categories. Each object entry becomes a category button, and each
    /// object child of it becomes a sub-category button. The "All" button comes first, carries
    /// counts over the whole tree and starts selected.
    /// </summary>
    void GetCategoryTree() {
        if (CategoriesParentPanel.childCount > 0) {
            return;
        }
        StartCoroutine(MegascansAPIManager.Instance.GetCategoryTree(delegate(SortedDictionary<string, JToken> categoriesTree) {
            Dictionary<DownloadSettingsType, int> counts = GetTypesCounts(categoriesTree);
            var button = GameObject.Instantiate(CategoryButtonPrefab, CategoriesParentPanel);
            button.Initialize("All", counts, true);
            CategoryTreeButtons.Add(button);
            foreach (var topCategory in categoriesTree) {
                JToken token = topCategory.Value;
                if (token is JValue) continue;

                string topFormattedKey = TextHelper.Prettify(topCategory.Key);

                // Re-reads the entry as a SortedDictionary so its keys come in sorted order for
                // GetTypesCounts to scan.
                var topDict = JsonConvert.DeserializeObject<SortedDictionary<string, JToken>>(topCategory.Value.ToString());
                counts = GetTypesCounts(topDict);

                button = GameObject.Instantiate(CategoryButtonPrefab, CategoriesParentPanel);
                button.Initialize(topFormattedKey, counts);
                CategoryTreeButtons.Add(button);
                if (token is JValue) {
                    Button b = button.GetComponent<Button>();
                    b.onClick.Invoke();
                    b.Select();
                } else {
                    JObject obj = token as JObject;
                    foreach (var secondCategory in obj) {
                        if (secondCategory.Value is JValue) continue;
                        topDict = JsonConvert.DeserializeObject<SortedDictionary<string, JToken>>(secondCategory.Value.ToString());
                        counts = GetTypesCounts(topDict);

                        var sub = GameObject.Instantiate(SubCategoryButtonPrefab, button.SubCategories);
                        topFormattedKey = TextHelper.Prettify(secondCategory.Key);
                        sub.Initialize(topFormattedKey, counts);
                        button.SubCategoriesList.Add(sub);
                        CategoryTreeButtons.Add(sub);
                    }
                }
            }
        }, null));
    }

    

    /// <summary>
    /// Example: the scalar key "surface_nbHits" with value 42 loses "_nbHits", is prettified and
    /// gets "_" in front. If that gives "_Surface", counts[_Surface] becomes 42. Keys that match no
    /// enum name, and nested objects, are left out, so a type without hits has no entry rather than
    /// 0.
    /// </summary>
    Dictionary<DownloadSettingsType, int> GetTypesCounts(SortedDictionary<string, JToken> categoriesTreeNode) {
        Dictionary<DownloadSettingsType, int> counts = new Dictionary<DownloadSettingsType, int>();
        foreach (var item in categoriesTreeNode) {
            JToken token = item.Value;
            if (token is JValue) {
                string type = "_" + TextHelper.Prettify(item.Key.Replace("_nbHits", string.Empty));
                if (Enum.GetNames(typeof(DownloadSettingsType)).Contains(type)) {
                    DownloadSettingsType typeEnum;
                    Enum.TryParse(type, out typeEnum);
                    counts[typeEnum] = token.ToObject<int>();
                }
            }
        }
        return counts;
    }

    /// <summary>
    /// Returns the Coroutine so that DownloadAcquiredAssetsHelper can wait for the list to fill.
    /// Each result needs assetID, exrAccess and resolution.
    /// </summary>
    Coroutine GetAcquiredAssets() {
        return StartCoroutine(MegascansAPIManager.Instance.GetAcquiredAssets((JToken jToken) => {
            JEnumerable<JObject> results = jToken.Children<JObject>();
            foreach(JObject acqAsset in results) {
                AcquiredAssetData asset = new AcquiredAssetData();
                asset.id = acqAsset["assetID"].ToString();
                asset.exrAccess = acqAsset["exrAccess"].ToString();
                asset.resolution = acqAsset["resolution"].ToObject<int>();
                // Opening, signing in and the bulk download each ask for the list: an asset is listed once.
                AddAcquired(asset);
            }
        }, (string failureString) => {
            PopupManager.Instance.ShowErrorPanel("Error getting acquired list", failureString);
        }));
    }

    /// <summary>
    /// Skipped once an access resolution is known. After the user info arrives, resolutions above
    /// it are removed from every type's list. Looping over a copy lets entries be removed from the
    /// live list. Example: an access of 4096 removes 8192 and keeps 2048 and 4096.
    /// </summary>
    void GetUserInfo() {
        if (MegascansAPIManager.Instance.AccessResolution > 0) return;
        StartCoroutine(MegascansAPIManager.Instance.GetUserInfo(data => {
            foreach (DownloadSettingsType index in Enum.GetValues(typeof(DownloadSettingsType))) {
                var resList = DownloadSettings(index).ResolutionsList.ToArray();
                int permissionResolution = MegascansAPIManager.Instance.AccessResolution;
                foreach (var r in resList) {
                    int res = Convert.ToInt32(r);
                    if (res > permissionResolution) {
                        DownloadSettings(index).ResolutionsList.Remove(r);
                    }
                }
            }
        }));
    }

    /// <summary>
    /// Loads one page into the grid. With doRebuild, the grid is cleared only when the response
    /// arrives, so the old buttons stay visible during the request.
    /// </summary>
    public IEnumerator LoadMegascansMaterials(bool doRebuild = false) {
        isLoadingAssets = true;
        MegascansLoginWindow.gameObject.SetActive(false);

        yield return null;

        // The label "All Types" means no type filter, which is sent as an empty string.
        string assetType = TypesDropdown.options[TypesDropdown.value].text;
        if(assetType == allTypes) {
            assetType = string.Empty;
        }

        string categoryParameter = Category;
        if(categoryParameter == "All") {
            categoryParameter = string.Empty;
        }

        // Category, subcategory and search text are joined with spaces and trimmed when sent. For
        // example, "All" with no subcategory and the search "rock" gives "  rock", which is sent
        // as "rock".
        string query = categoryParameter + " " + Subcategory + " " + Searchbar.text;
        // Asks for half again as many assets as fit on screen, so there is room to scroll into the
        // next page. For example, 12 visible cells give 18.
        int numberOfAssetsToLoad = Mathf.RoundToInt(GridScaler.VisibleCellsCount() * 1.5f);

        string sortParam = SortingDropdown.options[SortingDropdown.value].text;
        // Drops the "By " prefix, so "By Latest" becomes "latest".
        sortParam = sortParam.Remove(0, 3).ToLowerInvariant();

        // Scrolling and filter events can ask for the same page several times, so a request whose
        // sort, page, size, type and query all match the last one is skipped. Nothing is loaded on
        // this early exit, so the isLoadingAssets flag is cleared.
        if (sortParam == prevSortParam && currentPage == prevPageUsed && numberOfAssetsToLoad == prevNumAssetsToLoad && assetType == prevAssetType && query == prevQuery) {
            isLoadingAssets = false;
            yield break;
        }

        // These are recorded before the request, so a second call with the same parameters made
        // while this one runs is dropped.
        prevSortParam = sortParam;
        prevPageUsed = currentPage;
        prevNumAssetsToLoad = numberOfAssetsToLoad;
        prevAssetType = assetType;
        prevQuery = query;

        Debug.Log("Loading Megascans Materials: page:" + currentPage + " assetType:" + assetType + " query:" + query + " sortParam:" + sortParam);

        yield return StartCoroutine(MegascansAPIManager.Instance.GetMaterialIDs(currentPage, numberOfAssetsToLoad, assetType, query.Trim(), sortParam, (JToken jToken) => {
                // Facets are read only when there are hits.
                if (jToken["facets"] != null && jToken["hits"].Children().Count() > 0) {
                    PopulateFilterOptions(jToken["facets"]);
                }

                currentMaxPages = jToken["nbPages"].ToObject<int>();
                Debug.Log("CurrentMaxPages: " + currentMaxPages);

                JEnumerable<JObject> results = jToken["hits"].Children<JObject>();
                Debug.Log("NumberOfAssetsReturned: " + results.Count());
                int numberOfAssets = jToken["nbHits"].ToObject<int>();
                Debug.Log("NBHits: " + numberOfAssets);

                NoAssetsFoundText.gameObject.SetActive(numberOfAssets == 0);

                // Clearing happens here, after the response, so the scroll position, page and
                // buttons reset together before the new buttons go in.
                if (doRebuild) {
                    Debug.Log("RebuildGrid");
                    scrollRect.verticalNormalizedPosition = 1;
                    currentPage = 0;
                    DestroyAllObjects();
                }

               int counter = 0;
                foreach (var assetJobject in results) {
                    string id = assetJobject["id"].ToString();
                    // A button kept by DestroyAllObjects for a running download is shown again and
                    // moved to the end, so its place in the grid and in allButtons matches the
                    // result order.
                    if (ActiveDownloadsList.ContainsKey(id)) {
                        ActiveDownloadsList[id].gameObject.SetActive(true);
                        ActiveDownloadsList[id].transform.SetAsLastSibling();
                        allButtons.Add(ActiveDownloadsList[id]);
                    } else {
                        var button = GameObject.Instantiate(ButtonPrefab, Grid.transform);
                        allButtons.Add(button);
                        string name = assetJobject["name"] != null ? assetJobject["name"].ToString() : string.Empty;

                        JToken previewUrls = assetJobject["previews"]["images"];

                        string physSize = assetJobject["physicalSize"].ToString();

                        // Prefers the grid thumbnail and falls back to the plain one. The tiny and
                        // preview images must be present.
                        string thumbnailUrl = (previewUrls["thumbGridJpg"] != null ? previewUrls["thumbGridJpg"] : previewUrls["thumbJpg"]).ToString();
                        string tinyUrl = previewUrls["tiny"].ToString();
                        string previewUrl = previewUrls["preview"].ToString();

                        bool downloaded = acquiredAssetsList.Any(x => x.id == id);

                        int points = assetJobject["points"].ToObject<int>();
                        int maxRes = assetJobject["resolution"].ToObject<int>();

                        // Name pattern is page_index( id ); for example, "0_3( id )" is the fourth
                        // new button on page 0. The counter counts only newly created buttons.
                        button.name = currentPage + "_" + (counter++) + "( " + id + " )";

                        string cat = assetJobject["category"].ToString();
                        string subCat = assetJobject["subCategory"].ToString();
                        string type = assetJobject["type"].ToString();

                        // Tags come from "tags", or from "_tags" when "tags" is missing.
                        string[] tags = (assetJobject["tags"] !=null) ? assetJobject["tags"].ToObject<string[]>() : assetJobject["_tags"].ToObject<string[]>();
                        // The map types the asset comes with, which the download settings choose from.
                        List<string> maps = (assetJobject["maps"] != null) ? assetJobject["maps"].ToObject<List<string>>() : null;

                        var categoryList = new List<string> { type, cat, subCat };

                        // Without a "created" value the date stays at the Unix epoch, so the age
                        // counts days from 1970-01-01. The value is in seconds, so "86400" gives
                        // 1970-01-02.
                        var createdDate = epoch;

                        string created = assetJobject["created"] != null ? assetJobject["created"].ToString() : string.Empty;
                        if (!string.IsNullOrEmpty(created))
                        {
                            createdDate = FromUnixTime(Convert.ToInt64(created));
                        }

                        int daysSinceCreated = DaysSinceCreated(createdDate);

                        // Empty category parts are dropped from the list.
                        button.Initialize(thumbnailUrl, tinyUrl, name, previewUrl, id, physSize, 
                            categoryList.Where(x => !string.IsNullOrEmpty(x)).ToArray(), tags, downloaded, points, maxRes, daysSinceCreated, maps);
                    }
                }
                
                // The loading flag is cleared only after all buttons are in place; then cell sizes
                // and icons are refreshed.
                isLoadingAssets = false;
                StartCoroutine(UpdateGridRoutine());
                LoadingBar.SetActive(false);

        }, (string failureString) => {
            PopupManager.Instance.ShowErrorPanel("Error getting assets", failureString);
            LoadingBar.SetActive(false);
            // Nothing was loaded: the same page can be asked for again, by scrolling or a reload.
            isLoadingAssets = false;
            // Example: a failed page 3 sets currentPage to 2, so the next downward scroll asks for
            // 3 again. The null prevQuery keeps the repeat check from matching.
            prevQuery = null;
            currentPage = Mathf.Max(currentPage - 1, 0);
        }));
    }

    private static readonly DateTime epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

    /// <summary>
    /// Counts whole days elapsed, rounded down. A creation time in the future gives a negative
    /// count.
    /// </summary>
    static int DaysSinceCreated(DateTime created) {
        return (DateTime.UtcNow - created).Days;
    }

    /// <summary>
    /// Treats the value as seconds after midnight, 1 January 1970, UTC.
    /// </summary>
    public static DateTime FromUnixTime(long unixTime) {
        return epoch.AddSeconds(unixTime);
    }

    /// <summary>
    /// The try catches only errors thrown while starting the coroutine; request failures arrive
    /// through the failure callback. On success, the acquired list is fetched only if it is empty.
    /// The typed user name is saved as the account email and shown on the button, and the grid
    /// reloads.
    /// </summary>
    public void Login() {
        try {
            StartCoroutine(MegascansAPIManager.Instance.Login(MegascansLoginWindow.username.text, MegascansLoginWindow.password.text, successString => {
                if (acquiredAssetsList.Count == 0) {
                    GetAcquiredAssets();
                }
                MixerManager.Instance.userEmail = MegascansLoginWindow.username.text;
                MixerManager.Instance.SaveSettings();
                LoginButton.GetComponentInChildren<Text>().text = MegascansLoginWindow.username.text;

                GetUserInfo();

                RebuildGrid();
            }, failureString => {
                PopupManager.Instance.ShowErrorPanel("Login failed: ", failureString);
            }));
        } catch (Exception e) {
            Debug.LogException(e);
        }
    }

    /// <summary>Lists an acquired asset, once.</summary>
    internal void AddAcquired(AcquiredAssetData asset) {
        if (!acquiredAssetsList.Any(x => x.id == asset.id)) acquiredAssetsList.Add(asset);
    }

    public void DownloadAllAcquriedAssets() {
        StartCoroutine(DownloadAcquiredAssetsHelper());
    }

    /// <summary>
    /// Shows the login window if needed and waits until login is no longer required. It then
    /// refreshes the user info and the acquired list before downloading.
    /// </summary>
    IEnumerator DownloadAcquiredAssetsHelper() {
        yield return MegascansAPIManager.Instance.CheckIfLoginRequired(responseString => {
            Singleton<MegascansBrowser>.Instance.ShowLoginWindow();
        }, null);

        // WaitWhile checks LoginIsRequired every frame and resumes once it is false.
        yield return new WaitWhile(delegate() {
            return MegascansAPIManager.Instance.LoginIsRequired;
        });

        GetUserInfo();

        // Waits for the acquired list so the count below is current.
        yield return GetAcquiredAssets();

        Debug.Log("AcquiredAsssets.count:" + acquiredAssetsList.Count);
        if (acquiredAssetsList.Count > 0) {
            ProgressBar progressBar = MixerManager.Instance.CreateNonBlockingProgressBar();
            progressBar.OnCompleteEvent += delegate {
                MixerManager.Instance.AssetBeingWritten = string.Empty;
            };

            progressBar.StartProgress("Downloading Acquired Asset(s)", 0, acquiredAssetsList.Count, ProgressBar.MessageFormat.CountMode);
            int newAssetsCount = 0;
            // Assets already in the database only advance the bar. The others download one at a
            // time with their type's config and components. The type comes from casting
            // DatabaseHelper's layer type for the id, so its numbering must match the enum. A
            // failed download is logged and does not advance the bar.
            foreach (var asset in acquiredAssetsList) {
                Debug.Log("Checking " + asset);
                if (DatabaseHelper.AssetExists(asset.id)) {
                    progressBar.Increment(ProgressBar.MessageFormat.CountMode);
                } else {
                    var settingsType = (DownloadSettingsType)DatabaseHelper.LayerTypeFromID(asset.id);
                    var config = DownloadSettings(settingsType).GetConfigJSON();
                    var components = DownloadSettings(settingsType).GetComponentsJSON(Int32.MaxValue);
                    newAssetsCount++;
                    Debug.Log("Downloading " + asset);
                    yield return StartCoroutine(MegascansAPIManager.Instance.DownloadAsset(asset, config, components, false, string.Empty, delegate () {
                        progressBar.Increment(ProgressBar.MessageFormat.CountMode);
                    }, delegate (string failureString) {
                        Debug.LogError("Download Asset failure: " + failureString + " AssetID: " + asset);
                    }));
                    
                }
            }
            // No acquired asset needed downloading.
            if (newAssetsCount == 0) {
                PopupManager.Instance.ShowErrorPanel("Assets already synchronized", "All acquired assets are already part of your library");
            }
        } else {
            PopupManager.Instance.ShowErrorPanel("No assets acquired", "No assets acquired by your account " + MixerManager.Instance.userEmail);
        }
    }

    #endregion

    /// <summary>
    /// Opens the window only while login is required, pre-filled with the saved email.
    /// </summary>
    public void ShowLoginWindow() {
        if (MegascansAPIManager.Instance.LoginIsRequired) {
            MegascansLoginWindow.gameObject.SetActive(true);
            MegascansLoginWindow.username.text = MixerManager.Instance.userEmail;
        }
    }

    /// <summary>
    /// Category, search, filter and login changes lead here. It resets to page 0 and runs a load
    /// that clears the grid when results arrive.
    /// </summary>
    public void RebuildGrid() {
        currentPage = 0;
        StartCoroutine(LoadMegascansMaterials(true));
    }

    /// <summary>
    /// The index is cast to the enum. Defaults are restored only after the user confirms;
    /// cancelling does nothing.
    /// </summary>
    public void ResetDownloadSettings(int index) {
        var settingsType = (DownloadSettingsType)index;
        PopupManager.Instance.AskUserToProceed(delegate () {
            DownloadSettings(settingsType).SetupDefaults();
        }, null, "Reset Download Settings?", "Are you sure you want to Reset Download Settings ?");
    }

    /// <summary>
    /// Called when user has a downloaded asset and wants to find this asset in Evvezo Online Store.
    /// </summary>
    public void OpenAssetInBrowser(string id) {
        // Open runs the login check and first-time setup in a coroutine that waits two frames,
        // while the search text and reload happen right away. Setting lastSearch to the id means
        // that clearing the box later makes SearchFieldUpdate reload.
        Open();
        Searchbar.text = id;
        lastSearch = id;
        Searchbar.OnPointerClick(new PointerEventData(EventSystem.current));
        RebuildGrid();
    }
}
