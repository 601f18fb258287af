/*
 * Moves DragTransform by each pointer delta only while the pointer stays more than BorderLimit
 * pixels inside every screen edge. ResetPosition restores the anchored position recorded in Awake.
 */
using UnityEngine;
using UnityEngine.EventSystems;

public class DragPanel : MonoBehaviour, IDragHandler {

	public RectTransform DragTransform;
	Vector2 startPos;

	public float BorderLimit = 20;

	void Awake ()
	{
		startPos = DragTransform.anchoredPosition;
	}

	public void OnDrag (PointerEventData data)
	{
		if (DragTransform == null)
		{
			return;
		}
		if (data.position.x < Screen.width-BorderLimit && data.position.y < Screen.height-BorderLimit && data.position.x > BorderLimit && data.position.y > BorderLimit)
		{
			DragTransform.Translate(data.delta);
		}
	}


	public void ResetPosition ()
	{
		DragTransform.anchoredPosition = startPos;
	}
}
