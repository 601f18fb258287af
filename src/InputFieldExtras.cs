using System.Collections;
using System.IO;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

/// <summary>
/// Adds Tab navigation, optional directory-exists colouring and deselecting after editing to an
/// InputField on the same object.
/// </summary>
public class InputFieldExtras : MonoBehaviour
{
	public bool InstantUnselect;
	public bool NoPathWarning;

	InputField f;
	public Selectable nextField;
	public void Start()
	{
		f = GetComponent<InputField>();

		if(f)
		{
			f.onEndEdit.AddListener(DoneTyping);
			f.onValueChanged.AddListener(Typing);
		}
		else
			Debug.LogWarning("InputFieldExtras has no input field on " + gameObject.name);
	}

	private void Update()
	{
		// f is null when Start found no InputField; the warning there flags that case.
		if(f && f.isFocused && Input.GetKeyDown(KeyCode.Tab) && nextField != null)
			nextField.Select();
	}

	void Typing(string s)
	{
		if(NoPathWarning)
			f.textComponent.color = ColorPalette.TextStandard;
	}

	void DoneTyping(string s)
	{
		if(NoPathWarning)
		{
			if(Directory.Exists(s))
			{
				Debug.Log(s + " exists.");
				f.textComponent.color = ColorPalette.TextStandard;
			}
			else
			{
				Debug.Log(s + " does not exist.");
				f.textComponent.color = ColorPalette.Warning;
			}
		}

		// Deselect is skipped when Tab ended the edit, so Update can move the focus to nextField.
		if(!Input.GetKeyDown(KeyCode.Tab) && f) //Complete the edit, even if entering partly off-screen
		{
			if(f.navigation.mode == Navigation.Mode.None)
			{
				if(InstantUnselect)
					Unselect();
				else
					StartCoroutine(UnselectNextFrame());
			}
		}
	}

	void Unselect()
	{
		// Calling SetSelectedGameObject while a selection is already in progress logs an error, so
		// that case is skipped.
		if(!EventSystem.current.alreadySelecting)
			EventSystem.current.SetSelectedGameObject(null);
	}

	IEnumerator UnselectNextFrame()
	{
		yield return null;
		Unselect();
	}
}
