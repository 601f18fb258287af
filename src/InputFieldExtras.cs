/*
 * Adds behaviour to the InputField on the same object: Tab moves focus to nextField, NoPathWarning
 * colours the text by whether it names an existing directory, and ending an edit clears the
 * selection when the field's navigation mode is None.
 */
using System.Collections;
using System.IO;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

public class InputFieldExtras : MonoBehaviour
{
	public bool InstantUnselect;
	public bool NoPathWarning;

	InputField inputField;
	public Selectable nextField;
	public void Start()
	{
		inputField = GetComponent<InputField>();

		if(inputField)
		{
			inputField.onEndEdit.AddListener(DoneTyping);
			inputField.onValueChanged.AddListener(Typing);
		}
		else
			Debug.LogWarning("InputFieldExtras has no input field on " + gameObject.name);
	}

	private void Update()
	{
		// inputField is null when Start found no InputField; the warning there flags that case.
		if(inputField && inputField.isFocused && Input.GetKeyDown(KeyCode.Tab) && nextField != null)
			nextField.Select();
	}

	void Typing(string s)
	{
		// Colour resets while typing, so the warning shows only after an edit ends.
		if(NoPathWarning)
			inputField.textComponent.color = ColorPalette.TextStandard;
	}

	void DoneTyping(string s)
	{
		if(NoPathWarning)
		{
			if(Directory.Exists(s))
			{
				Debug.Log(s + " exists.");
				inputField.textComponent.color = ColorPalette.TextStandard;
			}
			else
			{
				Debug.Log(s + " does not exist.");
				inputField.textComponent.color = ColorPalette.Warning;
			}
		}

		// Pressing Tab leaves selection alone here, so Update can move focus to nextField.
		if(!Input.GetKeyDown(KeyCode.Tab) && inputField) //Complete the edit, even if entering partly off-screen
		{
			if(inputField.navigation.mode == Navigation.Mode.None)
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
		if(!EventSystem.current.alreadySelecting)
			EventSystem.current.SetSelectedGameObject(null);
	}

	/// <summary>
	/// Waits one frame before clearing selection, skipping it if the EventSystem is already
	/// selecting.
	/// </summary>
	IEnumerator UnselectNextFrame()
	{
		yield return null;
		Unselect();
	}
}
