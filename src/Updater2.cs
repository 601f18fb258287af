/*
 * Checks a remote XML release list for a newer version and shows an update dialog. On Start it
 * runs a silent check if the "CheckForUpdates" preference is 1, which is also the value when
 * unset, and opens the dialog only when a newer release is found; OpenFromMenu opens the dialog
 * and runs a visible check. CheckStatus downloads the list, HighestReleaseVersion picks the
 * greatest valid version that has a URL, and the result sets the status text and rewires the main
 * button to open the download page or close the dialog. The auto-check toggle writes the
 * preference back as 0 or 1.
 */
using UnityEngine;
using System.Collections;
using System;
using System.Xml;
using UnityEngine.UI;
using Ionic.Zip;

public class Updater2 : MonoBehaviour {

    public GameObject Canvas;
    public Text StatusText;
    public Button ReadMoreButton;
    public Button DownloadButton;
    public Text DownloadButtonText;
    public Button CancelButton;
    public Button ExitButton;
    public Toggle AutoCheckToggle;

    /// <summary>
    /// Opened by GoToWebsite for both the read-more and download buttons.
    /// </summary>
    public static string DownloadAdress = "https://library.example/library/account/";
    private const string autoCheckPref = "CheckForUpdates";

    private void Awake()
    {
        AutoCheckToggle.onValueChanged.AddListener(ToggleAutoCheck);
        ExitButton.onClick.AddListener(Cancel);
        CancelButton.onClick.AddListener(Cancel);
        ReadMoreButton.onClick.AddListener(GoToWebsite);
        Canvas.SetActive(false);
    }

    // Use this for initialization
    void Start () {
        // A missing preference reads as 1, so checking is on until turned off.
        if (PlayerPrefs.GetInt(autoCheckPref, 1) == 1)
        {
            StartCoroutine(CheckStatus(true));
        }
	}

	public void OpenFromMenu()
	{
        // StartCoroutine runs CheckStatus up to its first yield, so the searching text is already
        // set when OpenUI shows the canvas.
        StartCoroutine(CheckStatus(false));
        OpenUI();
    }

    private void OpenUI()
    {
        Debug.Log("Opening Updater UI");
		Canvas.SetActive(true);

        // Setting isOn to a different value raises ToggleAutoCheck, which writes the same value
        // back to the preference.
        if (PlayerPrefs.GetInt(autoCheckPref, 1) == 1)
        {
            AutoCheckToggle.isOn = true;
        }
        else
        {
            AutoCheckToggle.isOn = false;
        }
    }

    private void ToggleAutoCheck(bool on)
    {
        int check = 0;
        if (on)
        {
            check = 1;// must be an int as bool is not supported
        }
        else
        {
            check = 0;
        }
        PlayerPrefs.SetInt(autoCheckPref, check);
    }

    private IEnumerator CheckStatus(bool startupCheck)
    {
        var foundNewVersion = false;
        // A startup check skips the searching text and the extra frame wait.
        if (!startupCheck)
        {
            ReadMoreButton.gameObject.SetActive(false);
            StatusText.text = "Looking for new versions...";
            yield return null;
        }
        WWW www = new WWW("http://updates.example/mixer/updater_stable.xml");
        // Yielding on the WWW waits until the request has finished.
        yield return www;
        // An empty response text is reported as a failed connection.
        if (string.IsNullOrEmpty(www.text))
        {
            StatusText.text = "Could not connect to server!";
            ReadMoreButton.gameObject.SetActive(false);
        }
        else
        {
            ReadMoreButton.gameObject.SetActive(true);
            Version releaseVersion = HighestReleaseVersion(www.text);

            // Version compares component by component, so 1.10.0 counts as newer than 1.9.2.
            if (releaseVersion > Singleton<MixerManager>.Instance.versionNumber)
            {
                foundNewVersion = true;
                StatusText.text = string.Format("New version available: {0}", releaseVersion);
            }
            else
            {
                StatusText.text = string.Format("You are running the latest version: {0}", Singleton<MixerManager>.Instance.versionNumber);
            }
        }
        // Old listeners are removed first so repeated checks do not stack handlers on the button.
        DownloadButton.onClick.RemoveAllListeners();
        if (foundNewVersion)
        {
            DownloadButtonText.text = "DOWNLOAD";
            DownloadButton.onClick.AddListener(Download);
            // For a startup check the dialog opens only when a newer version exists.
            if (startupCheck)
            {
                OpenUI();
            }
        }
        else
        {
            DownloadButtonText.text = "OK";
            DownloadButton.onClick.AddListener(Cancel);
        }
    }

    private Version HighestReleaseVersion(string xmlData)
    {
        // Starts at 0.0, so a list with no usable release yields 0.0 and no update is offered.
        Version maxVersion = new Version();

        XmlDocument document = new XmlDocument();
        // With no resolver, external DTDs and entities are not fetched while parsing.
        document.XmlResolver = null;
        document.LoadXml(xmlData);

        // Matches Release elements at any depth in the document.
        var releaseList = document.GetElementsByTagName("Release");

        foreach (XmlNode releaseNode in releaseList)
        {

            // A Release without a Version or Url attribute gets null here and is skipped.
            var versionAttribute = releaseNode.Attributes["Version"];
            var version = versionAttribute?.Value;

            
            Version parsedVersion;
            // Versions need two to four numeric parts: "2.1" parses, while "2.1-beta" fails and
            // the release is skipped.
            bool isVersion = Version.TryParse(version, out parsedVersion);
            if (isVersion)
            {
                string url = releaseNode.Attributes["Url"]?.Value;

                // A release counts only if it also has a non-empty Url.
                if (!string.IsNullOrEmpty(url) && parsedVersion>maxVersion)
                {
                    maxVersion = parsedVersion;
                }
            }
        }
        Debug.Log("Highest version online for this platform: " + maxVersion);
        return maxVersion;
    }

    private void Download()
    {
        GoToWebsite();
    }

    private void Cancel()
    {
        // Closing relies on a CanvasFader component on the Canvas object.
        Canvas.GetComponent<CanvasFader>().FadeOutAndDisable();
    }

    private void GoToWebsite()
    {
        Application.OpenURL(DownloadAdress);
    }
}
