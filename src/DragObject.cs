/*
 * Lets a UI element be dragged out of its layout and returned afterwards. On drag start it lowers
 * alpha, stops blocking raycasts and reparents itself to DragParent as the last sibling. A
 * placeholder then takes its original parent and index. While dragging it follows the pointer with
 * the grab offset kept. On end it restores parent, sibling index and art, and parks the hidden
 * placeholder under itself.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using UnityEngine.EventSystems;

public class DragObject : MonoBehaviour, IDragHandler, IEndDragHandler, IBeginDragHandler {

	public Transform DragParent;

	public Transform Placeholder;

	public Graphic[] HideArt;

	public Graphic[] FadeArt;

	public float FadeInTime = 0.3f;
	public float FadeOpacity = 0.75f;
	public float FadeOutTime = 0;

	public UnityEvent StartDrag;
	public UnityEvent Drag;
	public UnityEvent EndDrag;

	// saved drag variables
	private Transform beginDragParent;
	private Vector3 offset;
    private int beginSiblingIndex;
    
    CanvasGroup cGroup;

	/// <summary>
	/// Fade art starts fully transparent and disabled so the first drag can fade it in from zero.
	/// </summary>
	void Awake ()
	{
        cGroup = GetComponent<CanvasGroup>();
		Placeholder.gameObject.SetActive(false);
		for (int i = 0; i < FadeArt.Length; i++)
		{
			FadeArt[i].CrossFadeAlpha(0, 0, true);
			FadeArt[i].enabled = false;
		}
	}

	public void OnBeginDrag (PointerEventData data)
    {
        cGroup.alpha = .7f;
        cGroup.blocksRaycasts = false;
        for (int i = 0; i < FadeArt.Length; i++)
		{
			FadeArt[i].enabled = true;
			FadeArt[i].CrossFadeAlpha(FadeOpacity, FadeInTime, true);
		}
		for (int i = 0; i < HideArt.Length; i++)
		{
			HideArt[i].enabled = false;
		}
		beginSiblingIndex = transform.GetSiblingIndex();
		// Grab offset, so the element keeps its position relative to the cursor instead of
		// snapping its pivot to it.
		offset = transform.position - Input.mousePosition;
		beginDragParent = transform.parent;
		transform.SetParent(DragParent);
		transform.SetAsLastSibling();
		Placeholder.SetParent(beginDragParent);
		Placeholder.SetSiblingIndex(beginSiblingIndex);
		Placeholder.gameObject.SetActive(true);
		StartDrag.Invoke();
    }

	public void OnDrag (PointerEventData data)
	{
		transform.position = Input.mousePosition + offset;
		Drag.Invoke();
    }

	public void OnEndDrag (PointerEventData data)
    {
        cGroup.alpha = 1f;
        cGroup.blocksRaycasts = true;
        for (int i = 0; i < FadeArt.Length; i++)
		{
			FadeArt[i].CrossFadeAlpha(0, FadeOutTime, true);
		}
		for (int i = 0; i < HideArt.Length; i++)
		{
			HideArt[i].enabled = true;
		}
		transform.SetParent(beginDragParent);
		Placeholder.SetParent(transform);
		// The index is restored after reparenting, since SetParent alone would append the element
		// at the end of the siblings.
		transform.SetSiblingIndex(beginSiblingIndex);
		Placeholder.gameObject.SetActive(false);
		EndDrag.Invoke();
    }
}
