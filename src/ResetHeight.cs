using UnityEngine;

///Reset Height of Scrollview To Default on Disable
public class ResetHeight : MonoBehaviour
{
    public RectTransform ResetRect;
    void OnDisable()
    {
        // Only y returns to 0; x is kept.
        ResetRect.anchoredPosition = new Vector2(ResetRect.anchoredPosition.x, 0);
    }
}
