/*
 * Fills a popup's headline (uppercased), message and icon. The link button is shown only when both
 * the link name and the link are non-empty, and clicking it opens the stored link. OkPressed
 * removes the popup through PopupManager.
 */
using UnityEngine;
using UnityEngine.UI;
using System;

public class ErrorPanel2 : MonoBehaviour
{
	public Text messageText;
	public Text headlineText;
    public Image Icon;
    public Button LinkButton;
    string gotoLink;
    
	public void OkPressed()
	{
		PopupManager.Instance.RemovePopup(gameObject, false);
    }

    public void SetErrorText(string headline, string message, Sprite img, string linkName, string link)
    {
        if (!string.IsNullOrEmpty(linkName) && !String.IsNullOrEmpty(link))
        {
            LinkButton.gameObject.SetActive(true);
            gotoLink = link;
            LinkButton.GetComponentInChildren<Text>().text = linkName;
            LinkButton.onClick.AddListener(GotoLink);
        }
        else
        {
            LinkButton.gameObject.SetActive(false);
        }
        headlineText.text = headline.ToUpper();
        messageText.text = message;
        Icon.sprite = img;
    }
    
    void GotoLink()
    {
        Application.OpenURL(gotoLink);
    }
}
