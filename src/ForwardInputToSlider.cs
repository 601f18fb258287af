using UnityEngine;
using UnityEngine.UI;

public class ForwardInputToSlider : MonoBehaviour
{
    public Slider my_slider;
    InputField my_field;
    public float EraseValue;

    private void Start()
    {
        my_field = GetComponent<InputField>();

        my_field.onEndEdit.AddListener(UpdateValueFromString);
    }

    /// <summary>
    /// An empty field resets the slider to EraseValue. Parsing uses the invariant culture, so "1.5"
    /// works under any locale; any other text, a decimal comma included, throws FormatException.
    /// </summary>
    void UpdateValueFromString(string value)
    {
        float newValue;
        if (string.IsNullOrEmpty(value))
        {
            newValue = EraseValue;
        }
        else
        {
            newValue = float.Parse(value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture);
        }

        if (my_slider)
        {
            my_slider.value = newValue;
        }
    }
}
