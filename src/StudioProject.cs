/*
 * A project-list row bound to a project folder on disk. Initialize links it to the folder and its
 * child controls. Clicking selects it and unselects its siblings, the name field renames the
 * folder, and the delete button removes the folder, asking first when it is not empty. Row colors
 * depend on IsSelected, hover and the ProjectsCanvas drag state, and ProjectsCanvas is told about
 * clicks and hover and rebuilds the list after a delete.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class StudioProject : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler {
	public string ProjectFolder;
	public InputField nameField;
	Text nameText;
	Button deleteButton;
	Image backgroundImage;
	public bool IsSelected = false;
	bool hover;
	ProjectsCanvas projectsCanvas;
	void Awake() {
	}
	/// <summary>
	/// Unselects every other StudioProject under the same parent, then reports the click to
	/// ProjectsCanvas.
	/// </summary>
	public void SelectMe() {
		nameText.color = ColorPalette.TextStandard;
		StudioProject[] projects = transform.parent.GetComponentsInChildren<StudioProject>();
		for (int i = 0; i < projects.Length; i++) {
			if (projects[i] != this) {
				projects[i].UnselectMe();
			}
		}
		projectsCanvas.ProjectClicked(this);
		backgroundImage.color = ColorPalette.Active;
		IsSelected = true;
	}
	/// <summary>
	/// The background falls back to the hover color or plain gray, depending on whether the pointer
	/// is still over the row.
	/// </summary>
	public void UnselectMe() {
		nameText.color = ColorPalette.TextDim;
		if (hover) {
			backgroundImage.color = ColorPalette.Header;
		} else {
			backgroundImage.color = ColorPalette.DefaultGray;
		}
		if (nameField) {
			nameField.enabled = false;
		}
		IsSelected = false;
	}
	public void NameClicked() {
		if (IsSelected) {
			return;
		}
		SelectMe();
	}
	/// <summary>
	/// Must run before any other member, because the image, canvas, field, text and delete button
	/// used elsewhere are all looked up here.
	/// </summary>
	public void Initialize(string directoryPath) {
		backgroundImage = GetComponent<Image>();
		projectsCanvas = FindObjectOfType<ProjectsCanvas>();
		// The row is still inactive here, so inactive children are searched too.
		nameField = GetComponentInChildren<InputField>(true);
		nameField.enabled = false;
		nameField.selectionColor = ColorPalette.TextSelection;
		deleteButton = transform.Find("DeleteButton").GetComponent<Button>();
		deleteButton.onClick.AddListener(DeleteClicked);
		deleteButton.interactable = false;
		ProjectFolder = directoryPath;
		gameObject.SetActive(true);
		nameField.text = Path.GetFileName(directoryPath);
		nameText = nameField.transform.Find("Text").GetComponent<Text>();
		nameText.text = nameField.text;
		// The GameObject name holds the folder name, and Rename restores the field from it when a
		// move fails.
		name = nameField.text;
	}
	public void EnableRename() {
		Debug.Log("Start Rename project");
		nameField.enabled = true;
		nameField.Select();
	}
	/// <summary>
	/// An unchanged name only disables the field. A new name moves the folder within the same
	/// parent. On failure, an error is shown and the field goes back to the old name still held in
	/// name.
	/// </summary>
	public void Rename(string newName) {
		string oldName = Path.GetFileName(ProjectFolder);
		if (newName != oldName) {
			Debug.Log("Rename project " + newName);
			string oldPath = ProjectFolder;
			string newPath = Path.Combine(Directory.GetParent(oldPath).FullName, newName);
			try {
				Directory.Move(oldPath, newPath);
				ProjectFolder = newPath;
				name = newName;
				SelectMe();
				projectsCanvas.Flash(backgroundImage, ColorPalette.BrightFlash, ColorPalette.Active);
			}
			catch (Exception e) {
				PopupManager.Instance.ShowErrorPanel("Renaming directory", e.Message, null, null, null);
				Debug.LogWarning(e.Message);
				nameField.text = name;
			}
		}
		nameField.enabled = false;
		// Disables the field a second time after the current frame ends.
		StartCoroutine(DisableLater());
	}
	IEnumerator DisableLater() {
		yield return new WaitForEndOfFrame();
		nameField.enabled = false;
	}
	void DeleteClicked() {
		// Only a folder with files or subfolders needs confirmation. A null cancel callback means
		// cancelling does nothing.
		if (Directory.GetDirectories(ProjectFolder).Length > 0 ||
			Directory.GetFiles(ProjectFolder).Length > 0) {
			PopupManager.Instance.AskUserToProceed(DeleteProject, null, "Delete Project", string.Format("Do you wish to delete the project {0} and all its assets?", nameField.text), "Delete", "Cancel");
		} else {
			DeleteProject();
		}
	}
	void DeleteProject() {
		try {
			// Deletes recursively. The row is destroyed and the list rebuilt only if the delete
			// succeeds.
			Directory.Delete(ProjectFolder, true);
			Destroy(gameObject);
			projectsCanvas.PopulateUI();
		} catch (Exception e) {
			PopupManager.Instance.ShowErrorPanel("Deleting directory", e.Message, null, null, null);
			Debug.LogWarning(e.Message);
		}
	}
	public void OnPointerEnter(PointerEventData eventData) {
		hover = true;
		// During a drag the row shows selected colors and the delete button stays disabled.
		// ReleasedDragOverMe enables it once the drag ends.
		if (projectsCanvas.Dragging) {
			nameText.color = ColorPalette.TextStandard;
			backgroundImage.color = ColorPalette.Active;
		} else {
			if (!IsSelected) {
				backgroundImage.color = ColorPalette.Header;
			}
			deleteButton.interactable = true;
		}
		projectsCanvas.SetHoverProject(this, true);
	}
	public void OnPointerExit(PointerEventData eventData) {
		hover = false;
		deleteButton.interactable = false;
		projectsCanvas.SetHoverProject(this, false);
		if (!IsSelected) {
			nameText.color = ColorPalette.TextDim;
			backgroundImage.color = ColorPalette.DefaultGray;
		}
	}
	/// <summary>
	/// Called when a drag is released over this row. It restores the hover color unless the row is
	/// selected.
	/// </summary>
	public void ReleasedDragOverMe() {
		deleteButton.interactable = true;
		if (!IsSelected && hover) {
			backgroundImage.color = ColorPalette.Header;
		}
	}
}
