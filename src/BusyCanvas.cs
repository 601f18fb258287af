/*
 * Shows a blocking overlay with a big progress bar, a small non-blocking progress bar, and
 * undo/redo cursor feedback, all on one canvas object. Any start, static, undo or redo call
 * switches the canvas on, and each stop path checks the other bar's object before switching it
 * off. Each Done call schedules its InstaKill half a second later by method name. Every Start or
 * Static call for that bar cancels a pending kill, so a bar that is restarted quickly is not
 * hidden.
 */
using UnityEngine;
using UnityEngine.UI;
using Evvezo;

public class BusyCanvas : Singleton<BusyCanvas> {

	public Image Background;
	public Color FadedBG;

	/// <summary>
	/// Transparent background used when the canvas shows without the big bar; the BigStart
	/// parameter with the same name shadows this field inside that method.
	/// </summary>
	Color clearBG = Color.clear;

	public ProgressBar BigProgressbar;
	public ProgressBar SmallProgressbar;

	void Awake () {

	}

	public void Redo() {
		// The background colour is kept if the canvas is already showing, so an undo or redo
		// during a big progress keeps its fade.
		if (!gameObject.activeSelf) {
			Background.color = clearBG;
		}
		MouseCursorManager.ShowRedo ();
		gameObject.SetActive(true);
	}

	public void Undo() {
		if (!gameObject.activeSelf) {
			Background.color = clearBG;
		}
		MouseCursorManager.ShowUndo();
		gameObject.SetActive(true);
	}

	public void UndoRedoStop() {
		MouseCursorManager.Reset ();
		// Leaves the canvas up while either progress bar is still shown.
		if (!SmallProgressbar.gameObject.activeSelf && !BigProgressbar.gameObject.activeSelf) {
			gameObject.SetActive(false);
		}
	}

	public void BigStart(string status, float current, float max, ProgressBar.MessageFormat msgFormat = ProgressBar.MessageFormat.CountMode, bool clearBG = false) {

		if (clearBG) {
			Background.color = Color.clear;
		} else {
			Background.color = FadedBG;
		}

		// Stops a kill left by an earlier BigDone, which would otherwise hide the bar just
		// started.
		CancelInvoke ("BigInstaKill");
		gameObject.SetActive (true);
		BigProgressbar.StartProgress (status, current, max, msgFormat);
	}

	public void BigUpdate(float current, ProgressBar.MessageFormat msgFormat = ProgressBar.MessageFormat.CountMode) {
		BigProgressbar.UpdateProgress (current, msgFormat);
	}

	public void BigStatic(string status) {
		Background.color = FadedBG;
		CancelInvoke ("BigInstaKill");
		gameObject.SetActive (true);
		BigProgressbar.ShowStatic (status);
	}

	public void BigDone(ProgressBar.MessageFormat msgFormat = ProgressBar.MessageFormat.CountMode) {
		BigProgressbar.DoneProgress(msgFormat);
		// The finished bar stays visible for half a second. The string must match the method name
		// for both Invoke and CancelInvoke.
		Invoke ("BigInstaKill", .5f);
	}

	public void BigInstaKill() {
		BigProgressbar.KillAfter();

		if (!SmallProgressbar.gameObject.activeSelf) {
			gameObject.SetActive (false);
		} else {
			Debug.Log ("Small progress still active");
		}
	}

	#region Small Progression

	public void SmallStatic(string status) {
		// The background is cleared only when no big bar is up, so a faded big overlay stays
		// faded.
		if (!BigProgressbar.gameObject.activeSelf) {
			Background.color = clearBG;
		}
		CancelInvoke ("SmallInstaKill");
		gameObject.SetActive (true);
		SmallProgressbar.ShowStatic (status);
	}

	public void SmallStart(string status, float current, float max) {
		if (!BigProgressbar.gameObject.activeSelf) {
			Background.color = clearBG;
		}
		CancelInvoke ("SmallInstaKill");
		gameObject.SetActive (true);
		// Moves the small bar under the mixer's non-blocking panel while it runs; SmallInstaKill
		// puts it back under this canvas.
		SmallProgressbar.transform.SetParent(MixerManager.Instance.NonBlockingProgressPanel);
		SmallProgressbar.StartProgress (status, current, max, ProgressBar.MessageFormat.CountMode);
	}

	public void SmallUpdate(float current) {
		SmallProgressbar.UpdateProgress (current, ProgressBar.MessageFormat.CountMode);
	}

	public void SmallIncrement() {
		SmallProgressbar.Increment (ProgressBar.MessageFormat.CountMode);
	}

	public void SmallDone() {
		SmallProgressbar.DoneProgress (ProgressBar.MessageFormat.CountMode);
		Invoke ("SmallInstaKill", .5f);
	}

	public void SmallInstaKill() {
		SmallProgressbar.KillAfter();
		SmallProgressbar.transform.SetParent(transform);

		if (!BigProgressbar.gameObject.activeSelf) {
			gameObject.SetActive (false);
		} else {
			Debug.Log ("Big progress still active");
		}
	}

	#endregion
}
