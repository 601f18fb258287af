/*
 * Turns a list of key codes into one hotkey. Initialize builds its label and decides whether it is
 * a combination. CheckForHotkey is then polled from outside, and a match fans out to the message
 * targets and the attached Button.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;

public class HotkeyItem : MonoBehaviour
{
    public Text HotKeyText;
    public KeyCode[] Keys;
    public GameObject[] NotifyObjects;
    Button notifyButton;
    const string hotkeyTriggered = "HotkeyTriggered";

    bool combined = false;
    
    /// <summary>
    /// Must run before CheckForHotkey, which reads combined and notifyButton. Label example:
    /// {LeftControl, S} becomes "Ctrl+ S".
    /// </summary>
    public void Initialize()
    {
        notifyButton = GetComponent<Button>();

        if (Keys.Length > 1)
            combined = true;

        if (HotKeyText && Keys.Length > 0)
        {
            string keyString = Keys[0].ToString().Replace("Left", string.Empty).Replace("Command", "Cmd").Replace("Control", "Ctrl");
            for (int i = 1; i < Keys.Length; i++)
            {
                keyString += "+ " + Keys[i].ToString().Replace("Left", string.Empty).Replace("Command", "Cmd").Replace("Control", "Ctrl");
            }
            HotKeyText.text = keyString;
        }
    }

    /// <summary>
    /// Hides the label, then removes only this component; its GameObject stays.
    /// </summary>
    public void KillMe()
    {
        if (HotKeyText != null)
        {
            HotKeyText.gameObject.SetActive(false);
        }
        Destroy(this);
    }

    /// <summary>
    /// Each non-null target receives a "HotkeyTriggered" message, then the Button's click handlers
    /// run as if it were clicked.
    /// </summary>
    void KeysPressed()
    {
        if (NotifyObjects.Length > 0)
        {
            foreach (GameObject target in NotifyObjects)
            {
                if (target)
                    target.SendMessage(hotkeyTriggered);
            }
        }
        if (notifyButton != null)
        {
            notifyButton.onClick.Invoke();
        }
    }

    public void CheckForHotkey()
    {
        // For a combination, every key but the last must be held and the last must go down this
        // frame. Pressing the same keys in another order does not fire.
        if (combined)
        {
            if (Input.GetKey(Keys[0]))
            {
                for (int i = 0; i < Keys.Length; i++)
                {
                    if (i != Keys.Length - 1)
                    {
                        if (!Input.GetKey(Keys[i]))
                            return;
                    }
                    else
                    {
                        if (Input.GetKeyDown(Keys[i]))
                        {
                            KeysPressed();
                        }
                    }
                }
            }
        }
        else
        {
            Debug.Log("this fucker " + name);
            if (Input.GetKeyDown(Keys[0]))
            {
                KeysPressed();
            }
        }
    }
}
