/*
 * Makes popups and error panels as clones of templates on a shared canvas and removes them again.
 * Awake stores the component in the static Instance that other classes call. Each clone is added
 * to popupList; RemovePopup takes it out, destroys or hides it, and fades the canvas out once the
 * list is empty. Creating a panel switches the canvas on and moves the panel last among its
 * siblings, so it draws over earlier ones.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using Evvezo;

public class PopupManager : MonoBehaviour
{
    public static PopupManager Instance = null;
    /// <summary>
    /// Open panels; their count decides when the canvas fades out.
    /// </summary>
    List<GameObject> popupList = new List<GameObject>();
    public Sprite MegascansLogo, EvvezoLogo, StudioLogo;
    public GameObject PopupCanvas;

    public Popup PopupTemplate;
    public GameObject ErrorTemplate;

    protected PopupManager() { } // guarantee this will be always a singleton only - can't use the constructor!


    const string ok = "OK", cancel = "Cancel";

    public void Awake()
    {
        // A later PopupManager's Awake replaces the stored instance.
        Instance = this;
    }

    public void AskUserThreeChoices(UnityEngine.Events.UnityAction okEvent, UnityEngine.Events.UnityAction middleEvent, UnityEngine.Events.UnityAction cancelEvent, string header, string question, string middleLabel, string okLabel = "OK", string cancelLabel = "Cancel")
    {
        Popup newPopup = CreatePopup();
        newPopup.AskToProceed(okEvent, cancelEvent, header, question, okLabel, cancelLabel, middleEvent, middleLabel);

    }

    public void AskUserToProceed(UnityEngine.Events.UnityAction okEvent, UnityEngine.Events.UnityAction cancelEvent, string header, string question, string okLabel = "OK", string cancelLabel = "Cancel")
    {
        Popup newPopup = CreatePopup();
        newPopup.AskToProceed(okEvent, cancelEvent, header, question, okLabel, cancelLabel);

    }

    public void AskUserForString(UnityAction<string> okEvent, UnityAction cancelEvent, string header, string askFor, string emptyInput, string okLabel = "OK", string cancelLabel = "Cancel", string prefilledText = null, bool selectPrefilled = false)
    {
        Popup newPopup = CreatePopup();
        newPopup.AskForString(okEvent, cancelEvent, header, askFor, emptyInput, okLabel, cancelLabel, prefilledText, selectPrefilled);
    }

    Popup CreatePopup()
    {
        PopupCanvas.SetActive(true);
        // The clone goes under the template's parent, while error panels go directly under
        // PopupCanvas.
        Popup newPopup = Instantiate<Popup>(PopupTemplate, PopupTemplate.transform.parent);
        newPopup.transform.localScale = Vector3.one;
        newPopup.transform.SetAsLastSibling();

        popupList.Add(newPopup.gameObject);

        newPopup.gameObject.SetActive(true);

        newPopup.GetComponent<RectTransform>().anchoredPosition = Vector2.zero;
        // Marks the clone so that closing destroys it and never touches the template.
        newPopup.IsRuntimePopup = true;

        return newPopup;
    }

    public void ShowErrorPanel(string headline, string message, UnityEngine.Sprite img = null, string linkName = null, string link = null)
    {
        if (img == null)
            img = StudioLogo;

        PopupCanvas.SetActive(true);

        GameObject newErrorPanel = Instantiate<GameObject>(ErrorTemplate, PopupCanvas.transform);
        popupList.Add(newErrorPanel);
        newErrorPanel.transform.localScale = Vector3.one;

        newErrorPanel.GetComponent<RectTransform>().anchoredPosition = Vector2.zero;
        newErrorPanel.name = headline;
        newErrorPanel.SetActive(true);

        newErrorPanel.GetComponent<ErrorPanel2>().SetErrorText(headline, message, img, linkName, link);
        newErrorPanel.transform.SetAsLastSibling();
    }


    public void RemovePopup(GameObject panel, bool IsRuntimePopup = false)
    {
        
        // Removing a panel that is not in the list does nothing, but the count below is checked
        // anyway.
        popupList.Remove(panel);

        if (IsRuntimePopup)
        {

            Destroy(panel);

        }
        else
        {
            panel.SetActive(false);
        }



        // Example: with two popups open, closing one keeps the canvas; closing the second fades it
        // out.
        if (popupList.Count == 0)
        {
            PopupCanvas.GetComponent<CanvasFader>().FadeOutAndDisable();

        }

    }


}
