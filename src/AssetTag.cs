using UnityEngine;
using UnityEngine.UI;

public class AssetTag : MonoBehaviour {
	public Text TagName;
	AssetTagField myField;
	// Use this for initialization
	public void Initialize (string tag, AssetTagField field) {
		myField = field;
		TagName.text = tag;
		gameObject.SetActive(true);
		gameObject.name = tag;
	}

	public void DeleteTag()
	{
		myField.RemoveTag(this);
	}
}
