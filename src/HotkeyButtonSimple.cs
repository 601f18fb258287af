/*
 * Lets a key press click this UI object. This happens when nothing is selected, when this object
 * is the selected one, or, for a master button, when an input field is selected. The click only
 * goes through if a raycast at the object's own screen position hits it first; it is then
 * simulated as a short sequence of pointer events.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class HotkeyButtonSimple : MonoBehaviour {

    public KeyCode ButtonKey = KeyCode.Escape;
    public bool isMasterButton = false;
	void Update ()
    {
		if (Input.GetKeyDown(ButtonKey))
        {
            GameObject selected = EventSystem.current.currentSelectedGameObject;
            if (EventSystem.current.currentSelectedGameObject == null || selected == gameObject)
            {
                DoRaycast();
            }
            else if (isMasterButton && selected.GetComponent<InputField>() != null)
            {
                DoRaycast();
            }
            
        }
	}

    void DoRaycast()
    {
        PointerEventData pData = new PointerEventData(null);
        pData.position = RectTransformUtility.WorldToScreenPoint(null, transform.position);
        List<RaycastResult> results = new List<RaycastResult>();
        EventSystem.current.RaycastAll(pData, results);

        // Only clicks when this object is the topmost hit at its own screen position, so a button
        // covered by another element is not triggered.
        if (results.Count > 0)
        {
            if (results[0].gameObject == gameObject)
            {
                StartCoroutine(ClickedMe());
            }
        }
    }

    IEnumerator ClickedMe()
    {
        PointerEventData pData = new PointerEventData(EventSystem.current);
        // Sends enter and down, waits 0.05 seconds so the pressed state can show, then sends click
        // and exit.
        ExecuteEvents.Execute(gameObject, pData, ExecuteEvents.pointerEnterHandler);
        ExecuteEvents.Execute(gameObject, pData, ExecuteEvents.pointerDownHandler);
        yield return new WaitForSeconds(0.05f);
        ExecuteEvents.Execute(gameObject, pData, ExecuteEvents.pointerClickHandler);
        ExecuteEvents.Execute(gameObject, pData, ExecuteEvents.pointerExitHandler);
    }
}
