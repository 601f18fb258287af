/*
 * Drives the child TopMenuButton components as one menu bar: opening a button closes the others
 * and activates BGbutton, and hovering switches menus only while one is already showing.
 */
using UnityEngine;
using UnityEngine.UI;

public class TopMenu : MonoBehaviour 
{

	TopMenuButton[] buttons;
	public GameObject BGbutton;
	// Use this for initialization
	void Awake ()
	{
		// Collected in Awake so the array is filled before Start calls UnselectAll.
		buttons = GetComponentsInChildren<TopMenuButton>();
	}
	
	void Start()
	{
		UnselectAll();
	}

	public void NewVisible(TopMenuButton newButton)
	{
		for (int i = 0; i < buttons.Length; i++)
		{
			buttons[i].ToggleStuff(newButton == buttons[i]);
		}
		BGbutton.SetActive(true);
	}

	public void Hover(TopMenuButton hoverButton)
	{
		bool show = false;
		for (int i = 0; i < buttons.Length; i++)
		{
			if (buttons[i].ShowingStuff)
			{
				show = true;
			}
		}
		if (show)
		{
			NewVisible(hoverButton);
		}
	}

	public void UnselectAll()
	{
		for (int i = 0; i < buttons.Length; i++)
		{
			buttons[i].ToggleStuff(false);
		}
		BGbutton.SetActive(false);
	}

	public void ExitApplication()
	{
		Application.Quit();
	}

}
