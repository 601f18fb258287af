/*
 * Raises HoverEvent each frame the pointer is over this element and RequiredHoverKey is held. A
 * left click in such a frame also raises HoverClickEvent.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Events;

public class HoverClickListener : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
    public UnityEvent HoverEvent;
    public UnityEvent HoverClickEvent;
    public UnityEvent HoverStopEvent;
    public KeyCode RequiredHoverKey;
    bool hovering = false;
    bool allowedHovering = false;

    void Update()
    {
        if (hovering && Input.GetKey(RequiredHoverKey))
        {
            allowedHovering = true;
            HoverEvent.Invoke();
            if (Input.GetKeyDown(KeyCode.Mouse0))
            {
                HoverClickEvent.Invoke();
            }
        }
        else if (allowedHovering)
        {
            // HoverStopEvent fires once, and only after HoverEvent has fired.
            allowedHovering = false;
            HoverStopEvent.Invoke();
        }
    }

    public void OnPointerEnter(PointerEventData eventData)
    {
        hovering = true;
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        hovering = false;
    }
}
