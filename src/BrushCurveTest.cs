using UnityEngine;

/// <summary>
/// Empty behaviour. Attaching it changes nothing.
/// </summary>
public class BrushCurveTest : MonoBehaviour {

	// Use this for initialization
	void Start () {
		
	}
	
	// Update is called once per frame
	void Update () {
		
	}
}
