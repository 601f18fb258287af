/*
 * Debounces dropdown changes. Each change stops the pending coroutine on MixerManager and starts a
 * new 0.17-second wait, so only the last selection in that window invokes delayedAction. Without
 * persistent listeners the component destroys itself in Awake.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using System.Collections;

public class DelayedDropdown : MonoBehaviour 
{
	public Dropdown.DropdownEvent delayedAction;
	private const float delayTime = 0.17f;

	private Coroutine delayedTriggerCoroutine;
    
	void Awake () 
	{
		Dropdown dd = GetComponent<Dropdown>();
		
		if( delayedAction.GetPersistentEventCount() > 0 )
			dd.onValueChanged.AddListener(OriginalAction);
		else
			Destroy(this);
	}

	public void OriginalAction (int sel)
	{
		if (delayedTriggerCoroutine != null)
		{
			 MixerManager.Instance.StopCoroutine(delayedTriggerCoroutine);
		}
		if (gameObject.activeInHierarchy)
		{
			delayedTriggerCoroutine = MixerManager.Instance.StartCoroutine(DelayAndTrigger(sel));
		}
	}

	IEnumerator DelayAndTrigger (int sel)
	{
		yield return new WaitForSeconds(delayTime);
		delayedAction.Invoke(sel);
	}
}
