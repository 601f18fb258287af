namespace Player
{
    public static partial class Scenes
    {
        /// <summary>The main scene's objects for the online store, sign-in, licence and update check (entries as in Scenes.cs), after its core objects.</summary>
        static readonly string[] OnlineObjects =
        {
            "!MegascansBrowser/TypesDropdown: Dropdown",
            "+TypesDropdown: All Types|Surface|Brush|Atlas", "+TypesDropdown.onValueChanged: MegascansBrowser.TypeUpdated",
            "!MegascansBrowser/SortingDropdown: Dropdown", "+SortingDropdown.onValueChanged: MegascansBrowser.SortingUpdated",
            "!MegascansBrowser/BallSizeDropdown: Dropdown", "+BallSizeDropdown: Small|Medium|Large",
            "+BallSizeDropdown.onValueChanged: MegascansBrowser.SetBallSize",
            // BridgeBrowser has a Searchbar of its own.
            "!MegascansBrowser/StoreSearchbar: InputField", "=MegascansBrowser.Searchbar: StoreSearchbar",
            "+StoreSearchbar.onValueChanged: MegascansBrowser.SearchFieldUpdate", "+StoreSearchbar.onEndEdit: MegascansBrowser.SearchFieldEnter",
            "=MegascansBrowser/ScrollRect.m_Content: Grid",
            "!MegascansBrowser/CategoriesParentPanel: RectTransform ToggleGroup",
            "!MegascansBrowser/!MegascansLoginWindow: MegascansLoginWindow",
            "!StoreButtons:",
            "!StoreButtons/ButtonPrefab: Button MegascansBrowserButton",
            "!StoreButtons/CategoryButtonPrefab: MultiImageToggle CategoryViewButton",
            "!StoreButtons/SubCategoryButtonPrefab: MultiImageToggle CategoryNameCount",
            "+CategoryButtonPrefab.onValueChanged: CategoryButtonPrefab.ToggleSelection",
            "+SubCategoryButtonPrefab.onValueChanged: SubCategoryButtonPrefab.ToggleSelection",
            "+MegascansBrowser.onValueChanged: MegascansBrowser.OnScrollbarValueChanged",
            "PopupCanvas/PopupManager/!PopupTemplate: Popup",
            "PopupCanvas/PopupManager/!PopupTemplate/UserInputRow: RectTransform",
            "PopupCanvas/PopupManager/!PopupTemplate/UserInputRow/UserInputField: InputField",
            "LicenseWindow/!SubscriptionPopup: Popup",
            "LicenseWindow/!SubscriptionPopup/SubscriptionInputRow:",
            "LicenseWindow/!SubscriptionPopup/SubscriptionInputRow/SubscriptionInput: InputField",
            "=SubscriptionPopup/Popup.UserInputField: SubscriptionInput",
            "AcquireAndDownloadManager/!AcquireDownloadCanvas: Canvas CanvasScaler RetinaConroller CanvasGroup CanvasFader",
            "AcquireAndDownloadManager/!AcquireDownloadCanvas/PreviewFrame: Image",
            "AcquireAndDownloadManager/!AcquireDownloadCanvas/PreviewFrame/previewImage: Image",
        };
    }
}
