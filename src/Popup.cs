/*
 * Fills one popup panel either as a text prompt (AskForString) or as a confirmation with an
 * optional third button (AskToProceed). Each call writes the labels and adds listeners to the
 * buttons. The caller's action is added before ClosePopup, so the action runs first and the panel
 * is then removed through PopupManager. PopupManager makes these panels as clones of a template
 * and marks them with IsRuntimePopup, so closing destroys the clone.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using UnityEngine.EventSystems;

public class Popup : MonoBehaviour
{
    public Text Header, Question;
    public Button ButtonOK, ButtonCancel;
    public Button ButtonClose;
    public Text OkButtonText, CancelButtonText;
    public InputField UserInputField;
    public Text UserInputFieldLabel, UserInputFieldEmpty;


    public Button ButtonMiddle;
    public Text MiddleButtonText;

    public bool IsRuntimePopup = false;

    /// <summary>
    /// Callback from AskForString, called by SendReplyString with the entered text.
    /// </summary>
    UnityAction<string> replyStringFunction;
    public void AskForString(UnityAction<string> okFunction, UnityAction cancelEvent, string header, string inputLabel, string emptyInput, string okLabel, string cancelLabel, string prefilledText = null, bool preselectPrefilled = false)
    {
        Question.gameObject.SetActive(false);

        // header must not be null, since it is shown in upper case.
        Header.text = header.ToUpper();
        UserInputFieldLabel.text = inputLabel;
        OkButtonText.text = okLabel;
        UserInputFieldEmpty.text = emptyInput;

        replyStringFunction = okFunction;
   

        if (!string.IsNullOrEmpty(prefilledText))
        {
            UserInputField.text = prefilledText;

            if (preselectPrefilled)
            {
                UserInputField.OnSelect(new BaseEventData(EventSystem.current));
            }
        }

       

        // OK does not close directly: SendReplyString closes the popup only after a non-empty
        // reply.
        ButtonOK.onClick.AddListener(SendReplyString);

        if (cancelEvent != null)
            ButtonCancel.onClick.AddListener(cancelEvent);

        ButtonCancel.onClick.AddListener(ClosePopup);

        CancelButtonText.text = cancelLabel;
        if(cancelEvent != null)
            ButtonClose.onClick.AddListener(cancelEvent);

        ButtonClose.onClick.AddListener(ClosePopup);


        // Sends a pointer click to the field so it becomes active for typing without the user
        // clicking it first.
        UserInputField.OnPointerClick(new PointerEventData(EventSystem.current));
        }

    void SendReplyString()
    {

        // An empty field keeps the popup open and puts an error panel on top.
        if (!string.IsNullOrEmpty(UserInputField.text))
        {
            replyStringFunction(UserInputField.text);
            ClosePopup();
        }
        else
            PopupManager.Instance.ShowErrorPanel("No Input!", "Please enter text to proceed.", PopupManager.Instance.StudioLogo);

    }

    public void AskToProceed(UnityAction okEvent, UnityAction cancelEvent, string header, string question, string okLabel, string cancelLabel, UnityEngine.Events.UnityAction middleEvent = null, string middleLabel = null)
    {
        Question.text = question;
        Header.text = header.ToUpper();
        OkButtonText.text = okLabel;
        // Hides the field's parent, so the whole input row is gone from a yes/no popup.
        UserInputField.transform.parent.gameObject.SetActive(false);
        if(okEvent != null)
            ButtonOK.onClick.AddListener(okEvent);

        ButtonOK.onClick.AddListener(ClosePopup);

        // ButtonCancel may be unassigned; cancelEvent then still reaches the user through the
        // close button.
        if (ButtonCancel != null)
        {
            if(cancelEvent != null)
                ButtonCancel.onClick.AddListener(cancelEvent);

            ButtonCancel.onClick.AddListener(ClosePopup);
            CancelButtonText.text = cancelLabel;
        }
        if(cancelEvent != null)
            ButtonClose.onClick.AddListener(cancelEvent);

        ButtonClose.onClick.AddListener(ClosePopup);

        // The middle button is switched on only when middleEvent is given; without middleLabel it
        // keeps the text it already has.
        if (middleEvent != null)
        {
            ButtonMiddle.gameObject.SetActive(true);
            ButtonMiddle.onClick.AddListener(middleEvent);
            ButtonMiddle.onClick.AddListener(ClosePopup);
            if (!string.IsNullOrEmpty(middleLabel))
                MiddleButtonText.text = middleLabel;
        }

    }

    /// <summary>
    /// Passes its runtime flag, so PopupManager destroys a clone and only deactivates the template.
    /// </summary>
    void ClosePopup()
    {
        PopupManager.Instance.RemovePopup(this.gameObject, IsRuntimePopup);

    }
    
}
