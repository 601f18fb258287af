/*
 * Fills a version label whenever the object is enabled, and opens the terms page from a UI action.
 */
using UnityEngine;
using UnityEngine.UI;

public class AboutCanvas : MonoBehaviour {
    public Text VersionText;

    void OnEnable() {
        VersionText.text = Application.productName + " " + Singleton<MixerManager>.Instance.versionNumber + " — Beta";
    }

    public void OpenTOS() {
        Application.OpenURL("https://vendor.example/terms#privacy-policy");
        // Clearing the selection stops the clicked button from staying selected afterwards.
        UnityEngine.EventSystems.EventSystem.current.SetSelectedGameObject(null);
    }
}
