/*
 * Shows or hides the main canvas and keeps the camera viewport in step: partial screen while the
 * canvas is visible, full screen while hidden.
 */
using UnityEngine;
using UnityEngine.UI;

public class MainCanvas : MonoBehaviour
{
    Canvas mainCanvas;
    CamRectController camRect;
    private void Awake()
    {
        camRect = FindObjectOfType<CamRectController>();
        mainCanvas = GetComponent<Canvas>();
    }
    public void Toggle()
    {
        mainCanvas.enabled = !mainCanvas.enabled;
        if (mainCanvas.enabled)
        {
            camRect.PartialScreen();
        }
        else
        {
            camRect.FillScreen();
        }
    }
    public void Show()
    {
        mainCanvas.enabled = true;
        camRect.PartialScreen();
    }
}
