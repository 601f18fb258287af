/*
 * Invokes a UnityEvent when its key conditions are met, unless HotkeyListener blocks hotkeys or an
 * input field is selected.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using UnityEngine.Events;

public class HotkeyActions : MonoBehaviour
{
    public KeyCode[] Hotkeys;
    public bool KeyUp = false;
    public bool KeyDown = true;
    public bool Hold = false;
    public UnityEvent Action;

    void Awake ()
    {
        // With no keys the component is disabled, so Update never runs.
        if (Hotkeys.Length == 0)
            enabled = false;
    }
	
	void Update ()
    {
        if (!HotkeyListener.Instance.BlockHotkeys() && Valid())
            Action.Invoke();
	}

    bool Valid()
    {
        if (EventSystem.current.currentSelectedGameObject && EventSystem.current.currentSelectedGameObject.GetComponent<InputField>())
            return false;

        // Every listed key must pass at least one enabled check (pressed, released or held); a
        // single failing key makes the whole set fail.
        for (int i = 0; i < Hotkeys.Length; i++)
        {
            if (!KeyDown || Input.GetKeyDown(Hotkeys[i]) == false)
                if (!KeyUp || Input.GetKeyUp(Hotkeys[i]) == false)
                    if (!Hold || Input.GetKey(Hotkeys[i]) == false)
                        return false;
        }

        return true;
    }
}
