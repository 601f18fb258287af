/*
 * Applies library settings and closes only when they succeed; Cancel first lets PrefsUI restore
 * the UI scale, if assigned, then fades the window out.
 */
using UnityEngine;
using Evvezo;

public class Preferences : MonoBehaviour {
    public PrefsMegascansLibrary Library;
    public PrefsUI UI;

    public void ApplyAllPreferences()
    {
        if (Library.ApplySettings())
        {
            Close();
        }
    }

    public void Close()
    {
        GetComponent<CanvasFader>().FadeOutAndDisable();
    }

    public void Cancel()
    {
        if (UI)
        {
            UI.Cancel();
        }

        Close();
    }
}
