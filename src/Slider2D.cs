using UnityEngine;

public class Slider2D : MonoBehaviour {
    public GameObject DarkHandle;           // dark color is used for contrast
    public GameObject BrightHandle;         // bright color is used for contrast
    public RectTransform Handle;            // overall handle position

    private RectTransform rectTransform;
    private SimpleColorPicker colorPicker;

    void Awake() {
        colorPicker = FindObjectOfType<SimpleColorPicker>();
        rectTransform = GetComponent<RectTransform>();
        DarkHandle.SetActive(false);
        BrightHandle.SetActive(true);
    }

    public void Interact() {
        Handle.position = Input.mousePosition;  // handle attached to mouse
        // Clamping in anchored space assumes the handle's anchor sits at the picker's bottom-left,
        // so 0 to sizeDelta spans the whole square.
        float x = Mathf.Clamp(Handle.anchoredPosition.x, 0f, rectTransform.sizeDelta.x);        // handle constrained to picker's rect transform
        float y = Mathf.Clamp(Handle.anchoredPosition.y, 0f, rectTransform.sizeDelta.y);        // handle constrained to picker's rect transform
        Handle.anchoredPosition = new Vector2(x, y);
        // Runs after the clamp so the handle look and the picker both use the clamped position.
        SetHandleColor();
        colorPicker.SetSV(GetPosition());
    }

    void SetHandleColor() {     //if the handle is close to white, use the dark handle
        // Dark handle covers the top-left quarter-band: e.g. width 200, height 200 means x below
        // 50 and y above 150.
        if (Handle.anchoredPosition.x < 0.25f * rectTransform.sizeDelta.x && Handle.anchoredPosition.y > 0.75f * rectTransform.sizeDelta.y) {
            DarkHandle.SetActive(true);
        } else {
            DarkHandle.SetActive(false);
        }
    }

    // return handle position, clamped from 0 to 1
    public Vector2 GetPosition() {
        // Example: width 200, x 150 gives 0.75.
        float x = Mathf.Clamp01(Handle.anchoredPosition.x / rectTransform.sizeDelta.x);
        float y = Mathf.Clamp01(Handle.anchoredPosition.y / rectTransform.sizeDelta.y);
        return new Vector2(x, y);
    }

    // position handle with values clamped from 0 to 1
    // 0,0 is at the bottom left, 1,1 at the top right
    public void SetPosition(Vector2 pos) {
        // Unlike Interact, this never calls SetSV, so positioning from code does not feed back to
        // the picker.
        Handle.anchoredPosition = new Vector2(rectTransform.sizeDelta.x * pos.x, rectTransform.sizeDelta.y * pos.y);
        SetHandleColor();
    }
}
