/*
 * Keeps a list of tag objects cloned from a hidden template under the template's parent. AddTag
 * creates one for each non-empty string, RemoveTag and ClearTags destroy them, and GetTags reads
 * their texts back.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

public class AssetTagField : MonoBehaviour {
	public InputField NewTagField;
	public AssetTag TagTemplate;
	const string emptyString = "";
	List<AssetTag> myTags = new List<AssetTag>();

	void Start()
	{
		TagTemplate.gameObject.SetActive(false);
	}

	public void AddTag(string tag)
	{
		if(!string.IsNullOrEmpty(tag))
		{
			AssetTag newTag = Instantiate<AssetTag>(TagTemplate);
			newTag.transform.SetParent(TagTemplate.transform.parent);
			newTag.Initialize(tag, this);
			// Each new tag goes first among the siblings, so the newest shows first, while GetTags
			// still returns the tags in the order they were added.
			newTag.transform.SetAsFirstSibling();
			myTags.Add(newTag);
			NewTagField.text = string.Empty;
			// The field is selected again after it is cleared, so it stays ready for the next tag.
			NewTagField.OnSelect(new BaseEventData(EventSystem.current));
		}
	}

	public void ClearTags()
	{
		foreach (AssetTag tag in myTags)
		{
			Destroy(tag.gameObject);
		}
		myTags.Clear();
	}

	public void RemoveTag(AssetTag removeThis)
	{
		myTags.Remove(removeThis);
		Destroy(removeThis.gameObject);
	}

	public string[] GetTags()
	{
		string[] tagArray = new string[myTags.Count];
		for (int i = 0; i < myTags.Count; i++)
		{
			tagArray[i] = myTags[i].TagName.text;
		}
		return tagArray;
	}
}
