/*
 * On Awake, activates each assigned object in the first array and destroys each one in the second,
 * skipping empty slots.
 */
using UnityEngine;

public class AwakeActive : MonoBehaviour {
	public GameObject[] ObjectsToActivate;
	public GameObject[] ObjectsToDestroy;
	void Awake () {
		for(int i = 0; i < ObjectsToActivate.Length; i++)
		{
			if(ObjectsToActivate[i])
				ObjectsToActivate[i].SetActive (true);
		}

		for(int i = 0; i < ObjectsToDestroy.Length; i++)
		{
			if (ObjectsToDestroy[i])
				Destroy(ObjectsToDestroy[i]);
		}
	}
}
