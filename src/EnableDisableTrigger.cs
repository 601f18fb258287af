/*
 * Forwards this component's enable and disable callbacks to inspector-assigned events.
 */
using UnityEngine;
using UnityEngine.Events;

public class EnableDisableTrigger : MonoBehaviour {

	public UnityEvent EnableAction;
	public UnityEvent DisableAction;

	void OnEnable ()
	{
		EnableAction.Invoke();
	}
	void OnDisable ()
	{
		DisableAction.Invoke();
	}
}
