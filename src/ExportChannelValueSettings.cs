/*
 * Data-bound, XML-serialized holder for the constant that ToChannelData copies into a channel's
 * CustomValue; the constructor sets it to 0.5.
 */
using System.Xml.Serialization;
using Slash.Unity.DataBind.Core.Data;

[XmlRootAttribute("ExportChannelValueSettings")]
public class ExportChannelValueSettings : Context {
    // Add a Context property.
    private readonly Property<float> valueProperty = new Property<float>();

    public ExportChannelValueSettings()
    {
        Value = .5f;
    }

    public float Value
    {
        get { return this.valueProperty.Value; }
        set { this.valueProperty.Value = value; }
    }
}
