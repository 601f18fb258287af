/*
 * Drives one row of the layer list UI. It tracks selection, hover and hierarchy state, recolors
 * its background and label to match, and fires UnityEvents that listeners wired in the inspector
 * respond to. A click goes through SelectMe, which uses LayerOrganizer.Instance to clear or extend
 * the selected set, then starts or stops painting and updates the brush solo map for paint layers.
 * Parent and child rows link through AddChild and ParentItem. When a child is destroyed it
 * notifies its parent, which falls back to Single once its ChildrenRoot is empty.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using System.Collections;



public class LayerStackItem : MonoBehaviour, IBeginDragHandler, IEndDragHandler, IDragHandler {

	/// <summary>
	/// Shared by every row. OnBeginDrag sets it and OnEndDrag clears it, but only when
	/// PossibleDragTargets is non-null.
	/// </summary>
	public static bool DraggingItem = false;
	public enum DragTarget {LayerStack}
	public enum HierarchyType {Single, Parent, Child }
	public enum InteractionState {Unselected, Selected, Hover }

	public enum ControlsType {
		Nothing,
		BaseLayer,
		BaseLayerTextures,
		Surface,
		Solid,
		Liquid,
		HeightNoise,
		PaintLayer,
		PaintChannel,
		HexaPlane,
		Atlas
	}
		
	public Image Background;
	public Text Label;
	public Transform ChildrenRoot;
	public GameObject IndentObject;
	public ScanLayer PaintLayer;
	[BitMask(typeof(PaintingExtensions.SoloMap))]
	public PaintingExtensions.SoloMap PaintMap;
	public LayerPrePacker.ProjectionPlane Plane;
	public ControlsType Controls;
	public HierarchyType hType;
	public DragTarget[] PossibleDragTargets;
	public InteractionState CurrentInteractionState;
	public LayerStackItem ParentItem;
	public LayerStackItem[] ChildrenItems;

	// do not save prefabs with values in here!

	public UnityEvent SelectEvent;
	public UnityEvent UnSelectEvent;
	public UnityEvent DragBeginEvent;
	public UnityEvent DragEndEvent;
	public UnityEvent TryDeleteEvent;
	public UnityEvent DeleteEvent;
	public UnityEvent LoadEvent;

	/// <summary>
	/// The setter shows the indent only for Child rows and then recolors. Assigning the current
	/// value again therefore still refreshes the visuals.
	/// </summary>
	public HierarchyType Hierarchy {
		get {
			return hType;
		}
		set {
			hType = value;
			switch (value) {
			case HierarchyType.Single:
				if (IndentObject) {
					IndentObject.SetActive (false);
				}
				break;
			case HierarchyType.Parent:
				if (IndentObject) {
					IndentObject.SetActive (false);
				}
				break;
			case HierarchyType.Child:
				if (IndentObject) {
					IndentObject.SetActive (true);
				}
				break;
			default:
				break;
			}
			SetColors ();
		}
	}

	void Start(){
		// Assigning through the setter makes a value set in the inspector apply its indent and
		// colors at startup.
		Hierarchy = hType;
	}


	public void OnBeginDrag(PointerEventData eventData) {
		// start dragging
		if (PossibleDragTargets != null) {
			DraggingItem = true;

			Debug.Log("Started dragging " + gameObject.name);
			DragBeginEvent.Invoke ();
		}
	}

	public void OnDrag(PointerEventData eventData) {
		Debug.Log ("Dragging " + gameObject.name);
	}

	public void OnEndDrag(PointerEventData eventData) {
		if (PossibleDragTargets != null) {
			DraggingItem = false;

			// A finished drag always leaves the row Selected and recolored, whatever its state was
			// before the drag.
			CurrentInteractionState = InteractionState.Selected;
			SetColors ();
			DragEndEvent.Invoke ();
		}

	}
		



	public void SelectMe() {
		SelectMe (false);
	}

	/// <summary>
	/// Ctrl-click multiselect only applies when paint layers are already selected and this item has
	/// a single channel map, neither Off nor All.
	/// </summary>
	public void SelectMe(bool forceMultiSelect) {

		// forcemultiselect is used when selecting the all channels, in which case each channel is selected seperately as well.
		// if all channels is used, select all children
		bool hasChildren = PaintMap == PaintingExtensions.SoloMap.All && ChildrenItems != null;
		if (hasChildren) {
			LayerOrganizer.Instance.DeselectAllLayers ();
			forceMultiSelect = true;
			foreach (LayerStackItem childItem in ChildrenItems) {
				if (childItem.gameObject.activeSelf) {
					childItem.SelectMe (true);
				}
			}

		}
		//Just select me
		bool multiselect = forceMultiSelect || ((Input.GetKey (KeyCode.LeftControl) || Input.GetKey (KeyCode.RightControl)) && 
			LayerOrganizer.Instance.PaintLayersSelected() && (PaintMap != PaintingExtensions.SoloMap.Off) && (PaintMap != PaintingExtensions.SoloMap.All));


		if (!multiselect) {
			LayerOrganizer.Instance.DeselectAllLayers ();
			Select(multiselect);

		} else {
			// if layers was already selected, and we're in multiselect mode, unselect this layer again
			if (CurrentInteractionState == InteractionState.Selected) {
				LayerOrganizer.Instance.RemoveLayerStackItemFromSelectedList (this);

				UnselectMe ();
				TogglePaintingUnset();
			} else {
				Select(multiselect);
			}
		}
	}

	/// <summary>
	/// Sets the state before notifying the organizer and recoloring. It fires SelectEvent and then
	/// routes painting with the same multiselect flag it passed to the organizer.
	/// </summary>
	private void Select(bool multiselect) {
		CurrentInteractionState = InteractionState.Selected;
		LayerOrganizer.Instance.SetSelectedLayerStackItem(this, multiselect);
		SetColors ();
		SelectEvent.Invoke ();
		TogglePainting (multiselect);
	}

	/// <summary>
	/// Mirrors TogglePainting for deselection. A paint layer stays initialized in the painting
	/// manager but its channel is unset from the solo map. Any other row stops painting.
	/// </summary>
	private void TogglePaintingUnset(){
		if (PaintLayer && PaintLayer.Settings.Type == ScanLayer.LayerType.Paint) {
			Singleton<PaintingManager>.Instance.Initialize (ref PaintLayer);
			BrushManager.Instance.Settings.ControlVisibility.UnSetSoloMap (PaintMap);
		} else {
			Singleton<PaintingManager>.Instance.StopPainting ();
		}
	}

	private void TogglePainting(bool multiselect){
		if (PaintLayer && PaintLayer.Settings.Type == ScanLayer.LayerType.Paint) {
			Singleton<PaintingManager>.Instance.Initialize (ref PaintLayer);
			BrushManager.Instance.Settings.ControlVisibility.SetSoloMap (PaintMap, multiselect);
		} else {
			Singleton<PaintingManager>.Instance.StopPainting ();
		}
	}

	public void UnselectMe() {
		CurrentInteractionState = InteractionState.Unselected;
		SetColors ();
		UnSelectEvent.Invoke ();
	}
		
	/// <summary>
	/// Selected rows use Active and hovered rows use Header. Unselected rows get dim text, with
	/// Child rows on UnselectedTab and all others on DefaultGray.
	/// </summary>
	private void SetColors() {
		
		Color bgColor = ColorPalette.DefaultGray;
		Color textColor = ColorPalette.TextStandard;
		switch (CurrentInteractionState) {
		case InteractionState.Selected:
			bgColor = ColorPalette.Active;
			textColor = ColorPalette.TextStandard;
			break;
		case InteractionState.Unselected:
			switch (Hierarchy) {
			case HierarchyType.Child:
				bgColor = ColorPalette.UnselectedTab;
				textColor = ColorPalette.TextDim;
				break;
			default:
				bgColor = ColorPalette.DefaultGray;
				textColor = ColorPalette.TextDim;
				break;
			}
			break;
		case InteractionState.Hover:
			bgColor = ColorPalette.Header;
			textColor = ColorPalette.TextDim;
			break;
		}
		Background.color = bgColor;
		Label.color = textColor;
	}

	public void AddChild(LayerStackItem child) {

		child.transform.SetParent (ChildrenRoot);
		child.Hierarchy = HierarchyType.Child;
		child.ParentItem = this;
		Hierarchy = HierarchyType.Parent;
	}

	/// <summary>
	/// Called from the child's OnDestroy. The childCount check is deferred with Invoke by one
	/// smoothed frame time instead of running during that destroy.
	/// </summary>
	public void RemovedChild() {
		Invoke ("RemovedChildRoutine", Time.smoothDeltaTime);
	}

	private void RemovedChildRoutine() {

		if (ChildrenRoot.childCount == 0) {
			Hierarchy = HierarchyType.Single;
		}

	}

	void OnDestroy(){
		if (ParentItem) {
			ParentItem.RemovedChild ();
		}
	}
		
	/// <summary>
	/// GetPersistentEventCount counts only listeners assigned in the inspector. With none, the row
	/// goes straight to DeleteEvent; listeners added at runtime with AddListener do not count here.
	/// </summary>
	public void TryDelete() {
		if (TryDeleteEvent.GetPersistentEventCount () > 0) {
			TryDeleteEvent.Invoke ();
		} else {
			DeleteEvent.Invoke ();
		}
	}
	public void Delete() {

		DeleteEvent.Invoke ();
	}

	internal void LoadImage () {
		if (LoadEvent != null) {
			LoadEvent.Invoke ();
		}
	}


	public void Flash() {
		StartCoroutine (FlashRoutine ());
	}

	/// <summary>
	/// The background jumps to TextDim and then lerps toward the current state's color by a factor
	/// that grows by deltaTime each frame. At 60 fps lerper reaches 1 after about 60 frames. The
	/// last step lands exactly on the target, and the target follows state changes made during the
	/// flash.
	/// </summary>
	private IEnumerator FlashRoutine() {
		Background.color = ColorPalette.TextDim;
		float lerper = 0f;
		while (lerper < 1f) {
			yield return null;
			lerper += Time.deltaTime;
			lerper = Mathf.Clamp01 (lerper);

			Color targetColor;
			switch (CurrentInteractionState) {
			case InteractionState.Selected:
				targetColor = ColorPalette.Active;
				break;
			case InteractionState.Unselected:
				switch (Hierarchy) {
				case HierarchyType.Child:
					targetColor = ColorPalette.UnselectedTab;
					break;
				default:
					targetColor = ColorPalette.DefaultGray;
					break;
				}
				break;
			case InteractionState.Hover:
				targetColor = ColorPalette.Header;
				break;
			default:
				targetColor = ColorPalette.DefaultGray;
				break;


			}

			Background.color = Color.Lerp (Background.color, targetColor, lerper);
		}
	}

}
