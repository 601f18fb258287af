/*
 * Data-only component whose flags say on which layers, in hexaplanar mode, in which workflow and
 * for which control types the object is meant to appear; the class itself acts on none of them.
 */
using UnityEngine;

public class TweakObject : MonoBehaviour {

	public bool OnlyOnFirstLayer;
	public bool ShowOnFirstLayer=true;
	public bool OnlyOnHexaplanar;
	public bool ShowOnHexaplanar=true;
	public Workflow TargetWorkflow;
	public enum Workflow{Both, Specular, Metalness};
	public LayerStackItem.ControlsType[] ControlTypes;
}
