/*
 * One entry of a top menu bar whose foldout panel opens and closes through a TopMenu found in the
 * scene. Pointer down asks TopMenu to show this button when it is closed, or to unselect all when
 * it is open; hovering is reported to TopMenu. ToggleStuff shows or hides the foldout and recolors
 * the background, sizing the foldout the first time it opens. Blink fades the background from
 * BlinkColor back to NormalColor.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class TopMenuButton : MonoBehaviour, IPointerDownHandler, IPointerEnterHandler
{
    private TopMenu topMenu;
    /// <summary>
    /// True while the foldout is open; ToggleStuff sets it and OnPointerDown reads it to choose
    /// between closing and opening.
    /// </summary>
    public bool ShowingStuff;
    public RectTransform FoldoutRect;
    public Image Background;
    public Color NormalColor;
    public Color SelectedColor;
    public Color BlinkColor;
    /// <summary>
    /// Set once SetSize has run, so the foldout is sized only on its first opening.
    /// </summary>
    private bool inited;

    private void Awake()
    {
        topMenu = FindObjectOfType<TopMenu>();
    }

    private void Initialize()
    {
        SetSize();
        inited = true;
    }

    private void HotkeyTriggered()
    {
        StartCoroutine(Blink());
    }

    private IEnumerator Blink()
    {
        Background.color = BlinkColor;
        float lerper = 0f;
        while (lerper < 1f)
        {
            // lerper grows by 5 per second, so the fade lasts about 0.2 seconds.
            lerper += Time.deltaTime * 5f;
            Background.color = Color.Lerp(BlinkColor, NormalColor, lerper);
            yield return new WaitForEndOfFrame();
        }
    }

    /// <summary>
    /// Sets the size of the foldout rect
    /// </summary>
    private void SetSize()
    {
        // Sizing the foldout menus
        VerticalLayoutGroup layout =    FoldoutRect.GetComponentInChildren<VerticalLayoutGroup>();
        LayoutElement[] elements =      FoldoutRect.GetComponentsInChildren<LayoutElement>();

        // Example: padding 4 top and 6 bottom plus three active elements of minHeight 30 gives 10
        // + 90 = 100 as the foldout height.
        float buttonHeights = layout.padding.top +layout.padding.bottom;

        for (int i = 0; i < elements.Length; i++)
        {
            // Elements whose own object is inactive add no height.
            if (elements[i].gameObject.activeSelf)
            {
                buttonHeights += elements[i].minHeight;
            }
        }
        FoldoutRect.sizeDelta = new Vector2(FoldoutRect.sizeDelta.x, buttonHeights);
    }

    public void OnPointerEnter(PointerEventData data)
	{
        topMenu.Hover(this);
	}
    public void OnPointerDown(PointerEventData data)
    {
        // A second press on an open button closes it and the background catcher; otherwise TopMenu
        // is asked to make this one the visible button.
        if (ShowingStuff)
        {
            topMenu.UnselectAll();
        }
        else
        {
            topMenu.NewVisible(this);
        }
    }

    public void ToggleStuff(bool on)
    {
        FoldoutRect.gameObject.SetActive(on);
        if (on)
        {
            if (!inited)
            { Initialize(); }
            Background.color = SelectedColor;
            ShowingStuff = true;
        }
        else
        {
            ShowingStuff = false;
            Background.color = NormalColor;
        }
    }

    public void ItemClicked()
    {
        // TopMenu is looked up again if the cached reference is missing.
        if (!topMenu)
        {
            topMenu = FindObjectOfType<TopMenu>();
        }
        topMenu.UnselectAll();
    }
}
