using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

/// <summary>
/// The colour picker window: a hue slider and a saturation/value square (Slider2D). Every change is
/// sent to the preview callback; Apply sends the colour to the applied callback, Cancel reverts to the
/// starting colour. Closing in any way calls the reset callback, which ends the caller's session.
/// </summary>
public class SimpleColorPicker : MonoBehaviour
{
    public GameObject VisibleStuff;
    public Slider HueSlider;
    public Slider2D SVSlider;
    public Image PreviewImage;

    UnityAction<Color> preview, applied;
    UnityAction reset;
    Color startColor, current;
    float hue, saturation, value;
    bool grayscale, settingUp;

    void Awake()
    {
        HueSlider.minValue = 0f;
        HueSlider.maxValue = 1f;
        HueSlider.onValueChanged.AddListener(SetHue);
        // The window starts closed: callers read VisibleStuff.activeSelf as "a pick is open".
        VisibleStuff.SetActive(false);
    }

    /// <summary>
    /// Opens the window on start. With grayscale the hue slider is hidden and saturation stays 0, so
    /// only the value (the square's height) is picked.
    /// </summary>
    public void Initialize(UnityAction<Color> preview, UnityAction<Color> applied, Color start, bool grayscale, UnityAction reset)
    {
        this.preview = preview;
        this.applied = applied;
        this.reset = reset;
        this.grayscale = grayscale;
        startColor = current = start;
        RGBToHSV(start, out hue, out saturation, out value);
        if (grayscale)
        {
            saturation = 0f;
        }

        VisibleStuff.SetActive(true);
        HueSlider.gameObject.SetActive(!grayscale);
        // Placing the controls is not a pick, so no preview goes out.
        settingUp = true;
        HueSlider.value = hue;
        SVSlider.SetPosition(new Vector2(saturation, value));
        settingUp = false;
        PreviewImage.color = start;
    }

    /// <summary>Called by the square with the handle's position, 0 to 1: x saturation, y value.</summary>
    public void SetSV(Vector2 saturationValue01)
    {
        saturation = grayscale ? 0f : saturationValue01.x;
        value = saturationValue01.y;
        Changed();
    }

    void SetHue(float h)
    {
        hue = h;
        Changed();
    }

    void Changed()
    {
        if (settingUp)
        {
            return;
        }
        current = HSVToRGB(hue, saturation, value, startColor.a);
        PreviewImage.color = current;
        if (preview != null)
        {
            preview(current);
        }
    }

    /// <summary>The OK button: hands the colour over and closes.</summary>
    public void Apply()
    {
        if (applied != null)
        {
            applied(current);
        }
        CloseMe();
    }

    /// <summary>The Cancel button: previews the starting colour again and closes.</summary>
    public void Cancel()
    {
        Revert();
        CloseMe();
    }

    public void Revert()
    {
        current = startColor;
        PreviewImage.color = current;
        if (preview != null)
        {
            preview(startColor);
        }
    }

    /// <summary>Fades the window out when it has a CanvasFader, else hides it at once.</summary>
    public void CloseMe()
    {
        CanvasFader fader = VisibleStuff.GetComponent<CanvasFader>();
        if (fader && VisibleStuff.activeInHierarchy)
        {
            EndSession();
            fader.FadeOut(() => VisibleStuff.SetActive(false));
        }
        else
        {
            InstantClose();
        }
    }

    public void InstantClose()
    {
        EndSession();
        VisibleStuff.SetActive(false);
    }

    // Later previews or applies go nowhere until the next Initialize.
    void EndSession()
    {
        UnityAction r = reset;
        preview = null;
        applied = null;
        reset = null;
        if (r != null)
        {
            r();
        }
    }

    static void RGBToHSV(Color c, out float h, out float s, out float v)
    {
        float max = Mathf.Max(c.r, c.g, c.b), min = Mathf.Min(c.r, c.g, c.b), d = max - min;
        v = max;
        s = max > 0f ? d / max : 0f;
        if (d <= 0f)
        {
            h = 0f;
        }
        else if (max == c.r)
        {
            h = (c.g - c.b) / d / 6f;
        }
        else if (max == c.g)
        {
            h = ((c.b - c.r) / d + 2f) / 6f;
        }
        else
        {
            h = ((c.r - c.g) / d + 4f) / 6f;
        }
        if (h < 0f)
        {
            h += 1f;
        }
    }

    static Color HSVToRGB(float h, float s, float v, float a)
    {
        // Six sectors of 60 degrees: e.g. hue 0.5 (cyan) is sector 3 at f 0.
        float hh = (h >= 1f ? 0f : h) * 6f;
        int sector = (int)Mathf.Floor(hh);
        float f = hh - sector;
        float p = v * (1f - s), q = v * (1f - s * f), t = v * (1f - s * (1f - f));
        switch (sector)
        {
            case 0: return new Color(v, t, p, a);
            case 1: return new Color(q, v, p, a);
            case 2: return new Color(p, v, t, a);
            case 3: return new Color(p, q, v, a);
            case 4: return new Color(t, p, v, a);
            default: return new Color(v, p, q, a);
        }
    }
}
