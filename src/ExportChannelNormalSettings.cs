/*
 * Data-bound, XML-serialized options for a normal-map export channel; its one setting is whether
 * to invert the channel, false unless set.
 */
using System.Xml.Serialization;
using Slash.Unity.DataBind.Core.Data;

[XmlRootAttribute("ExportChannelNormalSettings")]
public class ExportChannelNormalSettings : Context {
    // Add a Context property.
    private readonly Property<bool> invertProperty = new Property<bool>();

    public bool Invert
    {
        get { return this.invertProperty.Value; }
        set { this.invertProperty.Value = value; }
    }
}
