using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Evvezo.MegascansAPI;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;

/// <summary>
/// One asset cell of the online store grid. Its icon is loaded only while the browser shows it; a
/// click opens the acquire dialog, whose OK button downloads the asset into the library.
/// </summary>
public class MegascansBrowserButton : MonoBehaviour
{
    /// <summary>
    /// Assets created fewer days ago than this show the new mark.
    /// </summary>
    public const int NewAssetDays = 30;

    public Image Icon;
    public Text NameText;
    public Text PointsText;
    public GameObject DownloadedMark;
    public GameObject NewMark;
    public GameObject DownloadingMark;

    public string ID { get; private set; }

    string thumbnailUrl;
    string previewUrl;
    string assetName;
    string physicalSize;
    string assetType;
    bool downloaded;
    int points;
    int maxResolution;
    List<string> maps;

    int iconSize;
    IEnumerator iconLoad;

    void Awake()
    {
        Button button = GetComponent<Button>();
        if (button != null)
        {
            button.onClick.AddListener(Clicked);
        }
    }

    public void Initialize(string thumbnailUrl, string tinyUrl, string name, string previewUrl, string id, string physSize, string[] categories, string[] tags, bool downloaded, int points, int maxRes, int daysSinceCreated, List<string> maps)
    {
        this.thumbnailUrl = string.IsNullOrEmpty(thumbnailUrl) ? tinyUrl : thumbnailUrl;
        this.previewUrl = previewUrl;
        assetName = name;
        ID = id;
        physicalSize = physSize;
        // The browser puts the asset type first, then its category and subcategory.
        assetType = categories.Length > 0 ? categories[0].ToLowerInvariant() : string.Empty;
        this.points = points;
        maxResolution = maxRes;
        this.maps = maps;
        NameText.text = name;
        NewMark.SetActive(daysSinceCreated < NewAssetDays);
        SetDownloaded(downloaded);
        DownloadingMark.SetActive(false);
    }

    public void ShowIcon(int size)
    {
        if (size == iconSize && (iconLoad != null || Icon.sprite != null))
        {
            return;
        }
        HideIcon();
        iconSize = size;
        iconLoad = LoadIcon();
        StartCoroutine(iconLoad);
    }

    public void HideIcon()
    {
        if (iconLoad != null)
        {
            StopCoroutine(iconLoad);
            iconLoad = null;
        }
        if (Icon.sprite != null)
        {
            Destroy(Icon.sprite.texture);
            Destroy(Icon.sprite);
            Icon.sprite = null;
        }
        Icon.color = Color.clear;
        iconSize = 0;
    }

    IEnumerator LoadIcon()
    {
        UnityWebRequest www = UnityWebRequestTexture.GetTexture(thumbnailUrl);
        yield return www.Send();
        iconLoad = null;
        Texture2D texture = www.isHttpError || www.isNetworkError ? null : ((DownloadHandlerTexture)www.downloadHandler).texture;
        if (texture == null)
        {
            Debug.LogWarning("Thumbnail of " + ID + " not loaded: " + (www.error ?? "no image"));
            yield break;
        }
        Icon.sprite = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), Vector2.zero);
        Icon.color = Color.white;
    }

    /// <summary>
    /// Opens the acquire dialog with the download settings of the asset's type. Acquired assets cost
    /// no points; a cell whose download runs ignores clicks.
    /// </summary>
    public void Clicked()
    {
        MegascansBrowser browser = Singleton<MegascansBrowser>.Instance;
        if (browser.ActiveDownloadsList.ContainsKey(ID))
        {
            return;
        }
        MegascansBrowser.DownloadSettingsType settingsType;
        if (!Enum.TryParse("_" + TextHelper.Prettify(assetType), out settingsType))
        {
            settingsType = MegascansBrowser.DownloadSettingsType._Surface;
        }
        string unsupportedType = MegascansBrowser.UnsupportedTypes.Contains(assetType) ? assetType : string.Empty;
        Singleton<AcquireAndDownloadManager>.Instance.Initialize(settingsType, previewUrl, downloaded ? 0 : points, assetName, physicalSize,
            maxResolution, () => Download(settingsType), unsupportedType);
    }

    void Download(MegascansBrowser.DownloadSettingsType settingsType)
    {
        MegascansBrowser browser = Singleton<MegascansBrowser>.Instance;
        DownloadSettingsUIContext settings = browser.DownloadSettings(settingsType);
        browser.ActiveDownloadsList[ID] = this;
        DownloadingMark.SetActive(true);
        AcquiredAssetData asset = new AcquiredAssetData(ID, maxResolution, string.Empty);
        // The download runs on the store client, which stays active while the browser hides this cell.
        MegascansAPIManager.Instance.StartCoroutine(MegascansAPIManager.Instance.DownloadAsset(asset,
            settings.GetConfigJSON(), settings.GetComponentsJSON(maxResolution, maps), !downloaded, assetName, delegate ()
            {
                // Acquired now: later searches show it so.
                browser.AddAcquired(asset);
                browser.ActiveDownloadsList.Remove(ID);
                DownloadingMark.SetActive(false);
                SetDownloaded(true);
            }, delegate (string failure)
            {
                browser.ActiveDownloadsList.Remove(ID);
                DownloadingMark.SetActive(false);
                PopupManager.Instance.ShowErrorPanel("Download failed", failure);
            }));
    }

    void SetDownloaded(bool value)
    {
        downloaded = value;
        DownloadedMark.SetActive(value);
        PointsText.text = value ? "Acquired" : points + " pts";
    }
}
