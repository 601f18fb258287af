/*
 * Deactivates each assigned object when the scene starts, skipping empty array slots.
 */
using UnityEngine;

public class StartHidden : MonoBehaviour
{
	public GameObject[] ObjectsToHide;

	private void Start()
	{
		for (int i = 0; i < ObjectsToHide.Length; i++)
		{
			if (ObjectsToHide[i])
			{
				ObjectsToHide[i].SetActive(false);
			}
		}
	}
}
