using UnityEngine;
using UnityEngine.EventSystems;

/// <summary>
/// The drag handle on the left panel's edge: dragging it sets the panel's width, which is kept in
/// PlayerPrefs and held between MinWidth and MaxScreenFraction of the screen (in UI units).
/// </summary>
public class ResizePanel : MonoBehaviour, IDragHandler, IEndDragHandler
{
    public RectTransform LeftPanel;
    public float MinWidth = 250f;
    public float MaxScreenFraction = 0.5f;

    const string prefsWidth = "LeftPanelWidth";

    void Start()
    {
        UpdateLeftPanel();
    }

    public void OnDrag(PointerEventData data)
    {
        // The pointer moves in pixels, the panel in UI units: at UI scale 2, 10 px widen it by 5.
        SetWidth(LeftPanel.sizeDelta.x + data.delta.x / RetinaConroller.CurrentUIScale);
    }

    public void OnEndDrag(PointerEventData data)
    {
        PlayerPrefs.SetFloat(prefsWidth, LeftPanel.sizeDelta.x);
    }

    /// <summary>
    /// Applies the stored width again within the current screen's limits, after the screen or the UI
    /// scale changed.
    /// </summary>
    public void UpdateLeftPanel()
    {
        SetWidth(PlayerPrefs.GetFloat(prefsWidth, LeftPanel.sizeDelta.x));
    }

    void SetWidth(float width)
    {
        float max = Mathf.Max(MinWidth, Screen.width / RetinaConroller.CurrentUIScale * MaxScreenFraction);
        LeftPanel.sizeDelta = new Vector2(Mathf.Clamp(width, MinWidth, max), LeftPanel.sizeDelta.y);
    }
}
