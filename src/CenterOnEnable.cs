/*
 * On each enable, puts CenterThis, or this object's own RectTransform, at anchored position zero.
 */
using UnityEngine;

public class CenterOnEnable : MonoBehaviour {

	public RectTransform CenterThis;

	void OnEnable () {

		if (!CenterThis) {
			CenterThis = GetComponent<RectTransform> ();
		}

		CenterThis.anchoredPosition = new Vector2 (0, 0);
	}
}
