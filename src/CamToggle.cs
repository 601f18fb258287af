/*
 * Disables the scene's CameraMovement2 while this object is enabled and re-enables it on disable.
 */
using UnityEngine;

public class CamToggle : MonoBehaviour {

	CameraMovement2 camMove;

	void Awake() {
		camMove = FindObjectOfType<CameraMovement2> ();
	}

	void OnEnable() {
		if (camMove) {
			camMove.enabled = false;
		}
	}
	
	void OnDisable() {
		if (camMove) {
			camMove.enabled = true;
		}
	}
}
