/*
 * Shows one tag's text and asks the field given to Initialize to remove it.
 */
using UnityEngine;
using UnityEngine.UI;

public class AssetTag : MonoBehaviour {
	public Text TagName;
	AssetTagField tagField;
	// Use this for initialization
	public void Initialize (string tag, AssetTagField field) {
		tagField = field;
		TagName.text = tag;
		gameObject.SetActive(true);
		gameObject.name = tag;
	}

	/// <summary>
	/// Initialize must run first to set tagField.
	/// </summary>
	public void DeleteTag()
	{
		tagField.RemoveTag(this);
	}
}
