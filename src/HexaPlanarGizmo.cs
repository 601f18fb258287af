/*
 * Each frame, while a target renderer is set, copies a picker transform's matrix and this object's
 * position into that renderer's material.
 */
using UnityEngine;

public class HexaPlanarGizmo : MonoBehaviour {

	public static HexaPlanarGizmo Instance;
	public Renderer TweakThis;
    public Transform matrixpicker1;
    void Awake()
	{
		Instance = this;
	}
	
	void Update()
	{
		if (TweakThis)
		{
            // Renderer.material gives the renderer its own copy of the material.
            TweakThis.material.SetMatrix("OffsetMatrix", matrixpicker1.localToWorldMatrix);
            TweakThis.material.SetVector("_GizmoPosition", transform.position);
		}
	}
}
