using UnityEngine;

/// <summary>
/// Class for handling whether the software is able to run in the background or not.
/// This is neccesary for it to remain "powered" whenever it needs to download files and import them, so the proper status can appear in the corresponding UI element.
/// </summary>
public class RunInBackgroundController : MonoBehaviour
{
    void OnEnable()
    {
        // Cancels a pending DisableRIB, so re-enabling within the one-second delay keeps
        // background running on.
        CancelInvoke();
        Application.runInBackground = true;
    }

    void OnDisable()
    {
        // Background running stays on for one more second after disabling.
        Invoke("DisableRIB", 1f);
    }

    void DisableRIB()
    {
        Application.runInBackground = false;
    }
}
