/*
 * Holds the data-bound, XML-serialized displacement options for one export channel: whether to
 * re-center, whether to normalize, and the range, plus a display-only string showing the
 * normalized range. The constructor turns centering on and sets the range to
 * LayerPrePacker.StandardHeight * 100. UpdateNormalizeRange reads the current displacement render
 * target's min and max and writes the height they span into NormalizeRange for the UI.
 */
using System.Xml.Serialization;
using Slash.Unity.DataBind.Core.Data;
using UnityEngine;

[XmlRootAttribute("ExportChannelDisplacementSettings")]
public class ExportChannelDisplacementSettings : Context {
    // Add a Context property.
    private readonly Property<bool> centerProperty = new Property<bool>();
    private readonly Property<bool> normalizeProperty = new Property<bool>();
    private readonly Property<float> rangeProperty = new Property<float>();
    private readonly Property<string> normalizeRangeProperty = new Property<string>();

    public ExportChannelDisplacementSettings()
    {
        Center = true;
        Range = LayerPrePacker.StandardHeight * 100;
    }

    public bool Center
    {
        get { return this.centerProperty.Value; }
        set { this.centerProperty.Value = value; }
    }
    public bool Normalize
    {
        get { return this.normalizeProperty.Value; }
        set { this.normalizeProperty.Value = value; }
    }
    public float Range
    {
        get { return this.rangeProperty.Value; }
        set { this.rangeProperty.Value = value; }
    }
    /// <summary>
    /// Shown only in the UI; XmlIgnore keeps this computed text out of saved presets.
    /// </summary>
    [XmlIgnore]
    public string NormalizeRange
    {
        get { return this.normalizeRangeProperty.Value; }
        set { this.normalizeRangeProperty.Value = value; }
    }

    /// <summary>
    /// Updates the UI to show the normalized displacement range
    /// </summary>
    public void UpdateNormalizeRange()
    {
        // When Normalize is off, NormalizeRange keeps whatever text it last held.
        if (Normalize)
        {
            BlitLoop blitLoop = BlitLoop.WorkResLoop;
            if (blitLoop.DisplaceRT != null)
            {
                Debug.Log("Updating normalized displacement range");
                // Passed by ref so DisplacementRange can hand the texture's range back through
                // them.
                float min = 0, max = 1;
                TextureHelper.DisplacementRange(blitLoop.DisplaceRT, ref min, ref max);
                float diff = max - min;
                // Worked example: min 0.2 and max 0.7 give diff 0.5, so the text is 0.5 *
                // StandardHeight * 100 with one decimal.
                float cappedHeight = diff * LayerPrePacker.StandardHeight * 100;
                NormalizeRange = cappedHeight.ToString("F1");
            }
            else
            {
                NormalizeRange = "0";
            }
        }
    }
}
