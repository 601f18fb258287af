/*
 * Puts a license check in front of the application as a UI window that deactivates itself once a
 * license is accepted. On start, a stored expiry date that is still in the future hides the window
 * at once; otherwise the user either logs in online or points to an encrypted license file. A
 * successful login chains into a user-info request, whose trial or subscription data decides
 * between activating, offering a trial, or showing an error panel. Each accepted license writes
 * its expiry date and email into the shared MixerManager settings and saves them, and a waiting
 * flag blocks repeated online logins until a response arrives.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Evvezo.MegascansAPI;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

public class LicenseWindow : MonoBehaviour
{
    public Text ExpiryText;
    public Image BackgroundImage;
    public Color BackgroundTransparent;
    public DragPanel Drag;
    /// <summary>
    /// Set only by OpenFromMenu; decides whether Cancel fades the window out or quits the
    /// application.
    /// </summary>
    bool openedFromMenu;
    public GameObject ExitButton;
    public InputField username;
    public InputField password;
    public InputField LicenseFileField;//set from editor
    /// <summary>
    /// True from the start of an online login until a failure callback or the user-info success
    /// callback clears it; while true, LoginPressed does nothing.
    /// </summary>
    bool waitingForResponse;
    public Popup SubscriptionPopup;
    public Popup TrialActivatedPopup;

    private void Start()
    {
        // Dragging stays off for the startup window and is enabled only when the window is
        // reopened from the menu.
        Drag.enabled = false;
        if (MixerManager.Instance.expiryDate != string.Empty)//license exists!
        {
            // CheckExpiryDate throws if the stored text cannot be parsed as a date, so a malformed
            // saved value stops Start here.
            var valid = CheckExpiryDate(MixerManager.Instance.expiryDate);

            if (valid)
            {//valid license! activate studio.
                ActivateStudio();
            }
        }
    }
    void OnEnable()
    {
        if (!string.IsNullOrEmpty(MixerManager.Instance.expiryDate))
        {
            // Substring(1, 10) drops the first character, which for a value stored by
            // ReadLicenseFile is the opening quote that Formatting.None keeps on a JSON string,
            // leaving the 10-character yyyy-MM-dd part; a stored value shorter than 11 characters
            // throws.
            ExpiryText.text = "License valid through: " + MixerManager.Instance.expiryDate.Substring(1, 10);
        }
        else
        {
            ExpiryText.text = string.Empty;
        }
    }
    public void OpenFromMenu()
    {
        gameObject.SetActive(true);
        ExitButton.SetActive(true);
        Drag.enabled = true;
        BackgroundImage.color = BackgroundTransparent;
        openedFromMenu = true;
        // Pre-fills the login with the email saved by the last accepted license.
        username.text = MixerManager.Instance.userEmail;
    }
    private bool CheckExpiryDate(string subscriptionDate)
    {
        // Quotes are stripped so that a value kept with its JSON quotes parses; an expiry equal to
        // the current moment already counts as expired.
        subscriptionDate = subscriptionDate.Replace("\"", string.Empty);
        Debug.Log("CheckExpiryDate: " + subscriptionDate);
        var expiryDate = DateTime.Parse(subscriptionDate);
        return (DateTime.UtcNow < expiryDate);
    }
    private void Update()
    {
        //tab shifting
        if (username.isFocused && Input.GetKeyDown(KeyCode.Tab))
        {
            password.Select();
        }
        if (password.isFocused && Input.GetKeyDown(KeyCode.Tab))
        {
            username.Select();
        }
    }
    public void CancelPressed()
    {
        // Only a menu-opened window can be dismissed; cancelling the startup window quits the
        // application.
        if (openedFromMenu)
        {
            GetComponent<CanvasFader>().FadeOutAndDisable();
        }
        else
        {
            Application.Quit();
        }
    }
    public void LoginPressed()
    {
        // Ignored while an online login is pending, so repeated presses do not start parallel
        // requests.
        if (!waitingForResponse)
        {
            // Credentials are required only when no license file path is given; when both are set,
            // the file path wins.
            if (string.IsNullOrEmpty(LicenseFileField.text))
            {
                if (string.IsNullOrEmpty(username.text) || string.IsNullOrEmpty(password.text))
                {
                    PopupManager.Instance.ShowErrorPanel("Missing Input!", "Please fill in your account and password, or point to a valid license file.", PopupManager.Instance.EvvezoLogo);
                    return;
                }
            }
            if (!string.IsNullOrEmpty(LicenseFileField.text))
            {
                // The file path runs synchronously and never touches waitingForResponse.
                ReadLicenseFile(LicenseFileField.text);
            }
            else
            {
                CheckOnlineLicense();
            }
        }
    }
    public void BrowsePressed()
    {
        Singleton<BrowseWrapper>.Instance.Browse(NewFilePath,
        BrowseWrapper.Type.FileOpen,
       "Select license file",
        string.Empty,
        BrowseWrapper.ExtensionFilterPreset.License);
    }
    void NewFilePath(string path)
    {
        LicenseFileField.text = path;
    }
    private void CheckOnlineLicense()
    {
        waitingForResponse = true;
        // Login runs as a coroutine; success hands the response text to LoginSucceeded, and
        // failure shows its message in an error panel and clears the waiting flag.
        StartCoroutine(MegascansAPIManager.Instance.Login(username.text, password.text,
            LoginSucceeded, //Capture serverstring here.
            (string failureString) =>
            {
                PopupManager.Instance.ShowErrorPanel("Login failed", failureString, PopupManager.Instance.EvvezoLogo);
                waitingForResponse = false;
            }));
    }
    void LoginSucceeded(string successString)
    {
        // A separate coroutine is started so the follow-up user-info request can be awaited with
        // yield.
        StartCoroutine(LoginSucceededCoroutine(successString));
    }
    IEnumerator LoginSucceededCoroutine(string successString)
    {
        var statusDictionary = JsonConvert.DeserializeObject<Dictionary<string, string>>(successString);

        IEnumerator GetUserInfoCoroutine = MegascansAPIManager.Instance.GetUserInfo(
            (JToken userData) =>
            {
                // IsTrialActive is compared with true and with null, so it is a nullable bool:
                // true takes the trial expiry, null in the branches below offers the subscription
                // popup, and false leads to an expired message.
                if (MegascansAPIManager.Instance.IsTrialActive == true)
                {
                    Debug.Log("Activating trial:" + userData);
                    JToken subscription = userData["mixerTrial"];
                    MixerManager.Instance.expiryDate = subscription["expiresAt"].ToString();
                    // The saved email comes from the username field, not from the response.
                    MixerManager.Instance.userEmail = username.text;
                    MixerManager.Instance.SaveSettings();
                    ActivateStudio();
                    Debug.Log("Trial Expiry: " + MixerManager.Instance.expiryDate);
                }
                else
                {
                    JToken subscriptionData = userData["subscription"];

                    // A missing or empty subscription object falls through to the trial-state
                    // check in the else branch.
                    if (subscriptionData != null && subscriptionData.HasValues) //Subscription data found:
                    {
                        Debug.Log("Expiry : " + subscriptionData["expiresAt"]);

                        // Both conditions must hold: isActive is true and the expiry lies in the
                        // future; a response without isActive makes this line throw.
                        if (subscriptionData["isActive"].ToObject<bool>() && CheckExpiryDate(subscriptionData["expiresAt"].ToString()))
                        {
                            MixerManager.Instance.expiryDate = subscriptionData["expiresAt"].ToString();
                            MixerManager.Instance.userEmail = username.text;
                            MixerManager.Instance.SaveSettings();
                            ActivateStudio();
                        }
                        else if (MegascansAPIManager.Instance.IsTrialActive == null)
                        {
                            ShowSubscriptionPopup();
                        }
                        else
                        {
                            PopupManager.Instance.ShowErrorPanel("License", "Your subscription has expired! Please subscribe to continue", PopupManager.Instance.MegascansLogo, "Subscribe", "https://assets.example/pricing");
                        }
                    }
                    else
                    {
                        if (MegascansAPIManager.Instance.IsTrialActive == null)
                        {
                            ShowSubscriptionPopup();
                        }
                        else
                        {
                            PopupManager.Instance.ShowErrorPanel("License", "Your trial has ended. Please subscribe to continue", PopupManager.Instance.MegascansLogo, "Subscribe", "https://assets.example/pricing");
                        }
                    }
                }
                // Cleared after every branch of the success path so another login can be
                // attempted.
                waitingForResponse = false;
            },
            (failureResult) =>
            {
                // A failed user-info request only clears the flag and shows no message.
                waitingForResponse = false;
            });
        yield return StartCoroutine(GetUserInfoCoroutine);
    }
    private void ShowSubscriptionPopup()
    {
        PopupManager.Instance.PopupCanvas.SetActive(true);

        SubscriptionPopup.gameObject.SetActive(true);
        // LaunchSubscriptionURL is passed first, beside the OK label, and ActivateTrial last,
        // beside the middle button label; every label is read back from the popup's own texts, so
        // they are set in the scene.
        SubscriptionPopup.AskToProceed(LaunchSubscriptionURL, null,
            SubscriptionPopup.Header.text, SubscriptionPopup.Question.text,
            SubscriptionPopup.OkButtonText.text, SubscriptionPopup.CancelButtonText.text,
            ActivateTrial, SubscriptionPopup.MiddleButtonText.text);

    }
    public void LaunchAppsURL()
    {
        Application.OpenURL("https://assets.example/apps");
    }
    public void LaunchTermsURL()
    {
        Application.OpenURL("https://assets.example/terms#privacy-policy");
    }
    public void LaunchSubscriptionURL()
    {
        Application.OpenURL("https://assets.example/pricing");
    }
    public void ActivateTrial()
    {
        // The success callback reads expiresAt and user from the returned data; no failure
        // callback is given.
        StartCoroutine(MegascansAPIManager.Instance.ActivateTrial((JToken data) =>
        {
            Debug.Log("Activating trial:" + data);
            // Expiry and email are saved before the confirmation popup opens, and the license
            // window is then hidden.
            MixerManager.Instance.expiryDate = data["expiresAt"].ToString();
            MixerManager.Instance.userEmail = data["user"].ToString();
            MixerManager.Instance.SaveSettings();
            PopupManager.Instance.PopupCanvas.SetActive(true);
            TrialActivatedPopup.gameObject.SetActive(true);
            TrialActivatedPopup.AskToProceed(null, null,
            TrialActivatedPopup.Header.text, TrialActivatedPopup.Question.text,
            TrialActivatedPopup.OkButtonText.text, string.Empty);
            ActivateStudio();
        }, null));
    }
    private void ReadLicenseFile(string licenseFilePath)
    {
        // Joining the lines with no separator removes line breaks, so an encrypted string wrapped
        // over several lines is decrypted as one; a missing file makes ReadAllLines throw.
        var lines = File.ReadAllLines(licenseFilePath);
        var joinedString = string.Join(string.Empty, lines);
        // Decrypts with the key and IV held by MixerManager; the result must be a JSON object or
        // JObject.Parse throws.
        var decryptedString = MixerManager.Instance.DecryptString(joinedString, MixerManager.Instance.key, MixerManager.Instance.IV);
        var jsonObject = JObject.Parse(decryptedString);
        Debug.Log("License json : " + jsonObject);
        if (jsonObject["expiresAt"] != null)
        {
            Debug.Log("Expiry : " + jsonObject["expiresAt"].ToString(Formatting.None));
            if (CheckExpiryDate(jsonObject["expiresAt"].ToString(Formatting.None)))
            {//license from file is valid, proceed:
                // Stored with Formatting.None, so the saved expiry keeps its JSON quotes, which is
                // the form OnEnable's Substring expects.
                MixerManager.Instance.expiryDate = jsonObject["expiresAt"].ToString(Formatting.None);
                // The license JSON must also contain a user entry, or this line throws before
                // anything is saved.
                MixerManager.Instance.userEmail = jsonObject["user"].ToString();
                MixerManager.Instance.SaveSettings();
                ActivateStudio();
            }
            else
            {//license has expired
                PopupManager.Instance.ShowErrorPanel("License", "Your subscription has expired!", PopupManager.Instance.EvvezoLogo);
            }
        }
        else
        {
            PopupManager.Instance.ShowErrorPanel("License", "Unknown license, please contact Evvezo Support.", PopupManager.Instance.EvvezoLogo);
        }
    }
    private void ActivateStudio()
    {
        // Activation only deactivates this window's GameObject; OnEnable refreshes the expiry text
        // when it is shown again.
        transform.gameObject.SetActive(false);
    }
}
