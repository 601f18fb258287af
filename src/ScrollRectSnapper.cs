/*
 * Layout controller placed beside a ScrollRect that forwards the horizontal and vertical layout
 * passes to it. After the vertical pass, if the vertical scrollbar's object is inactive, the
 * content's anchored Y is reset to 0.
 */
using UnityEngine;
using UnityEngine.UI;

[RequireComponent(typeof(ScrollRect))]
public class ScrollRectSnapper : MonoBehaviour,ILayoutController {

    private ScrollRect scrollRect;
    private Scrollbar scrollbar;
    private RectTransform contentRect;

    private void Awake()
    {
        // References are cached here; the layout methods check scrollRect, so passes arriving
        // before Awake do nothing.
        scrollRect = GetComponent<ScrollRect>();
        contentRect = scrollRect.content;
        scrollbar = scrollRect.verticalScrollbar;
    }

    public void SetLayoutHorizontal()
    {
        if (scrollRect != null)
        {
            scrollRect.SetLayoutHorizontal();
        }
    }

    public void SetLayoutVertical()
    {
        if (scrollRect != null)
        {
            scrollRect.SetLayoutVertical();
            // This is a bit hacky, since we want to align everything correctly
            if (!scrollbar.gameObject.activeSelf)
            {
                // Only x is kept; any vertical offset is cleared while no scrollbar is showing.
                contentRect.anchoredPosition = new Vector2(contentRect.anchoredPosition.x, 0);
            }
        }
    }
}
