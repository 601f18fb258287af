/*
 * Limits the main camera's pixel rect to the area left of the right occluder and below a scaled
 * top margin, or lets it fill the whole screen. While the rect is partial, Update redoes the
 * layout whenever the screen width changes.
 */
using UnityEngine;

public class CamRectController : MonoBehaviour
{
    public static CamRectController Instance;
    
	public Camera cam;

	private bool fillingScreen;
	public RectTransform OccluderTop;
	public RectTransform OccluderRight;

	int lastScreenWidth;
	ResizePanel rPanel;
	public int TopMargin = 111;

	void Awake() {
		Instance = this;
		lastScreenWidth = Screen.width;
		rPanel = FindObjectOfType<ResizePanel> ();
	}

	void Start() {
		PartialScreen ();
	}

	private void OnEnable()
	{
        
	}

	void Update() {
		if (!fillingScreen && Screen.width != lastScreenWidth) {
			rPanel.UpdateLeftPanel ();
			PartialScreen ();
			lastScreenWidth = Screen.width;
		}
	}

    public void FillScreen()
    {
        cam.pixelRect = new Rect(new Vector2(0, 0), new Vector2(Screen.width, Screen.height));
        fillingScreen = true;
    }

    public void PartialScreen()
    {
		float scale = RetinaConroller.CurrentUIScale;
        fillingScreen = false;        
		// Margins are in UI units, multiplied by the UI scale to give pixels; e.g. a 200-wide
		// occluder at scale 2 on a 1920-wide screen leaves 1520 pixels.
		Vector2 rectSize = new Vector2 (Screen.width - OccluderRight.sizeDelta.x*scale,  Screen.height - TopMargin*scale);
		cam.pixelRect = new Rect (new Vector2 (0, 0), rectSize);
    }
}
