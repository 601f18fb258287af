/*
 * Treats each dropdown index as a tab. Selecting index i activates Actions[i]'s objects,
 * deactivates every other action's objects, and invokes only Actions[i]'s events. A StartIndex of
 * 0 or more is applied in Awake. An out-of-range index switches everything off.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;

public class DropdownTab : MonoBehaviour {

	Dropdown drop;
	public DropdownAction[] Actions;
	public int StartIndex = -1;

	[System.Serializable]
	public struct DropdownAction
	{
		public GameObject[] ToggleObjects;
		public UnityEvent ToggleEvents;
	}

	void Awake ()
	{
		drop = GetComponent<Dropdown>();
		drop.onValueChanged.AddListener(DoToggle);
		if (StartIndex > -1)
		{
			DoToggle(StartIndex);
		}
	}
	public void DoToggle (int index)
	{
		for (int i = 0; i < Actions.Length; i++)
		{
			bool doOn = (i == index);
			for (int j = 0; j < Actions[i].ToggleObjects.Length; j++)
			{
				if (Actions[i].ToggleObjects[j])
				{
					Actions[i].ToggleObjects[j].SetActive(doOn);
				}
			}
			if (doOn)
			{
				Actions[i].ToggleEvents.Invoke();
			}
		}
	}
}
