/*
 * Sets a CanvasScaler's scale factor from one UI scale shared by all instances. CurrentUIScale
 * reads it lazily from PlayerPrefs and caches it in a static field. Setting it rescales the active
 * controllers, updates ResizePanel and stores the value. Each instance applies the current scale
 * in its Awake.
 */
using UnityEngine;
using UnityEngine.UI;
using Evvezo;

public class RetinaConroller : MonoBehaviour
{
    CanvasScaler cs;

    const string prefsScale = "CanvasScale";

    /// <summary>
    /// This caches and loads it from storage. makes it easier to access.
    /// </summary>
    static float scale = -1;

    CanvasScaler canvasScaler
    {
        get
        {
            // The CanvasScaler is looked up once and kept; an error is logged when the object has
            // none.
            if (cs == null)
            {
                cs = GetComponent<CanvasScaler>();
            }
            if (cs == null)
            {
                Debug.LogError("No CanvasScaler on " + gameObject.name);
            }
            return cs;
        }
        set => cs = value;
    }

    void Awake()
    {
        SetCanvasScale(CurrentUIScale);

    }

    public void SetCanvasScale(float scale)
    {
        canvasScaler.scaleFactor = scale;
    }

    static float DefaultScale()
    {
        // Example: a 220 dpi screen gives 2; Unity reports 0 dpi when the value is unknown, which
        // gives 1.
        if (Screen.dpi > 200)
        {
            return 2;
        }
        else
        {
            return 1;
        }
    }

    public static float CurrentUIScale
    {
        get
        {
            // The -1 start value marks the scale as not loaded yet.
            if (scale < 0)
            {
                scale = PlayerPrefs.GetFloat(prefsScale, DefaultScale());
            }

            return scale;
        }

        set
        {
            scale = value;
            UpdateVisibleCanvases(value);
            PlayerPrefs.SetFloat(prefsScale, scale);
        }
    }

    public static void UpdateVisibleCanvases(float scale)
    {
        // FindObjectsOfType finds only active objects; a controller not yet awake picks the scale
        // up in its Awake.
        RetinaConroller[] controllers = FindObjectsOfType<RetinaConroller>();
        for (int i = 0; i < controllers.Length; i++)
        {
            controllers[i].SetCanvasScale(scale);
        }
        ResizePanel pan = FindObjectOfType<ResizePanel>();
        if (pan)
        {
            pan.UpdateLeftPanel();
        }
    }

    public static void ClearScaleSetting()
    {
        if (PlayerPrefs.HasKey(prefsScale))
        {
            PlayerPrefs.DeleteKey(prefsScale);
        }
    }

    public static bool HasScaleSetting()
    {
        return PlayerPrefs.HasKey(prefsScale);
    }
}
