/*
 * Resizes a UI container, once the frame's layout is done, to the summed height of its active
 * children plus padding and spacing. The height goes to a LayoutElement's minHeight if one exists,
 * or else to the container's own height; SnapUp resets the vertical anchored position.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class HeightSetter : MonoBehaviour {

	public void SetUIHeight()
    {
        StartCoroutine(RecalculateUIHeight(GetComponent<RectTransform>()));
    }

    public void SnapUp()
    {
        GetComponent<RectTransform>().anchoredPosition = new Vector2(GetComponent<RectTransform>().anchoredPosition.x, 0);
    }

    IEnumerator RecalculateUIHeight(RectTransform resizeRect)
    {
        LayoutElement element = resizeRect.GetComponent<LayoutElement>();
        VerticalLayoutGroup vertGroup = resizeRect.GetComponent<VerticalLayoutGroup>();

        // Waits for the end of the frame so the child sizes and active states have settled.
        yield return new WaitForEndOfFrame();
        float height = 0f;
        int shown = 0;
        if (vertGroup)
        {
            height += vertGroup.padding.top + vertGroup.padding.bottom;
        }

        for (int i = 0; i < resizeRect.childCount; i++)
        {
            if (resizeRect.GetChild(i).gameObject.activeSelf)
            {
                height += resizeRect.GetChild(i).GetComponent<RectTransform>().sizeDelta.y;

                // Spacing goes before each active child but the first: n-1 gaps for n children.
                if (vertGroup && shown++ > 0)
                {
                    height += vertGroup.spacing;
                }
            }
        }

        if (element)
        {
            // For example, padding of 5 and 5, three active children 20 high and spacing of 4 give
            // 10 + 60 + 8 = 78.
            element.minHeight = height;
        }
        else
        {
            resizeRect.sizeDelta = new Vector2(resizeRect.sizeDelta.x, height);
        }
    }
}
