/*
 * Swaps Unity's cursor among four textures set in the inspector, through static calls that reach
 * them via the Instance that Awake stores. Position reads and moves the operating-system cursor in
 * whole screen pixels through Windows Forms.
 */
using UnityEngine;

public class MouseCursorManager : MonoBehaviour
{
	public static MouseCursorManager Instance;
	//Custom cursors - indicating undo or redo
	public Texture2D ClipLayers;
	public Texture2D ClipLayersOff;
	public Texture2D Undo;
	public Texture2D Redo;
	
	//Help us keep track of the mouse on windows
	public static Vector2 Position
	{
		get
		{
			System.Drawing.Point p = System.Windows.Forms.Cursor.Position;
			return new Vector2(p.X, p.Y);
		}
		set
		{
			//Snap to pixel level
			System.Drawing.Point p = new System.Drawing.Point(Mathf.RoundToInt(value.x), Mathf.RoundToInt(value.y));
			// Fractional coordinates are rounded, so 10.6 lands on pixel 11.
			System.Windows.Forms.Cursor.Position = p;
		}
	}
	
	//Inspector
	public static void ShowUndo()
	{
		SetCursor(Instance.Undo);
	}
	public static void ShowRedo()
	{
		SetCursor(Instance.Redo);
	}
	void Awake()
	{
		// Every static Show method reads Instance, so they can be called only after this Awake has
		// run.
		Instance = this;
	}
	
	//Behavior
	public static void SetCursor(Texture2D cursorTex)
	{
		// A zero hotspot makes the texture's top-left corner the click point.
		Cursor.SetCursor(cursorTex, Vector2.zero, CursorMode.Auto);
	}
	public static void Reset()
	{
		SetCursor(null);
	}
	public static void ShowClipLayers()
	{
		SetCursor(Instance.ClipLayers);
	}
	public static void ShowClipLayersOff()
	{
		SetCursor(Instance.ClipLayersOff);
	}
}
