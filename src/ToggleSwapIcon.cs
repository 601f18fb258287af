/*
 * Swaps a Toggle's background graphics with its state: while on, the child "Background" image is
 * hidden and OnBG shown; while off, the image and OffBG show instead. Awake subscribes to the
 * toggle's value change and applies the current state once, and FlipToggle inverts the toggle,
 * which raises the same handler.
 */
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// This script handles toggling between different graphics on the BG of UI toggles.
/// </summary>
public class ToggleSwapIcon : MonoBehaviour {

    private Image bgImage;
    public GameObject OnBG;
    public GameObject OffBG;
    private Toggle toggle;

    // Use this for initialization
    void Awake()
    {
        toggle = GetComponent<Toggle>();
        if (toggle)
        {
            toggle.onValueChanged.AddListener(ToggleIcon);
            // Expects a child named "Background" carrying an Image.
            bgImage = toggle.transform.Find("Background").GetComponent<Image>();
            ToggleIcon(toggle.isOn);
        }
        else
        {
            Debug.LogWarning("No toggle on " + gameObject.name);
        }                
    }

    private void ToggleIcon(bool on)
    {
        bgImage.enabled = !on;
        // OnBG and OffBG are optional; an unset one is skipped.
        if (OnBG)
        {
            OnBG.SetActive(on);
        }
        if (OffBG)
        {
            OffBG.SetActive(!on);
        }
    }

    public void FlipToggle()
    {
        // Without a Toggle on this object, flipping does nothing.
        if (toggle)
        {
            toggle.isOn = !toggle.isOn;
        }
    }
}
