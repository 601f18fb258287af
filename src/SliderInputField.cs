using System.Globalization;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// A slider with a text field showing its value. Moving the slider rewrites the text; ending an edit
/// in the text moves the slider, whose onValueChanged carries the value on. An emptied field gives
/// EmptyValue, unreadable text puts the slider's value back into the field.
/// </summary>
public class SliderInputField : MonoBehaviour
{
    public Slider slider;
    public InputField inputField;
    public float EmptyValue;

    bool listening;

    void Awake()
    {
        Listen();
    }

    // Also run from FieldInput, as a hidden control can be given a value before it ever woke.
    void Listen()
    {
        if (listening)
        {
            return;
        }
        listening = true;
        slider.onValueChanged.AddListener(ShowValue);
        inputField.onEndEdit.AddListener(FieldInput);
    }

    /// <summary>
    /// Takes text as the user's entry: in the current culture (as float.ToString writes it) or the
    /// invariant one. The slider clamps it to its range and rounds it for whole numbers.
    /// </summary>
    public void FieldInput(string s)
    {
        Listen();
        float value;
        if (string.IsNullOrEmpty(s))
        {
            value = EmptyValue;
        }
        else if (!float.TryParse(s, NumberStyles.Float, CultureInfo.CurrentCulture, out value)
            && !float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out value))
        {
            value = slider.value;
        }
        slider.value = value;
        // An unchanged slider fires no event, so the text is set here as well.
        ShowValue(slider.value);
    }

    void ShowValue(float value)
    {
        inputField.text = slider.wholeNumbers ? value.ToString("0", CultureInfo.InvariantCulture) : value.ToString("0.###", CultureInfo.InvariantCulture);
    }
}
