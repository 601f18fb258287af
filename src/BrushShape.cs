/*
 * Describes a brush shape (AlphaName, spacing and three curve values) as data-bindable properties
 * and stores it as XML with a PresetVersion attribute on the root. Changing Plateau, TopCurve or
 * BaseCurve marks the custom brush dirty and deselects the selected brush; Spacing only deselects;
 * AlphaName has no side effect. These setters also run while XmlSerializer fills in a loaded
 * object.
 */
using System;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using Slash.Unity.DataBind.Core.Data;

[XmlRoot("BrushShape")]
public class BrushShape : Context
{
    /// <summary>
    /// Written as an attribute of the root element. Load requires it to be present and non-empty
    /// but never compares its value.
    /// </summary>
    [XmlAttribute]
    public int PresetVersion = 1;

    public BrushShape()
    {

    }

    public string AlphaName
    {
        get
        {
            return alphaNameProperty.Value;
        }
        set
        {
            alphaNameProperty.Value = value;
        }
    }

    public float Spacing
    {
        get { return spacingProperty.Value; }
        set
        {
            spacingProperty.Value = value;
            BrushManager.Instance.DeselectSelectedBrush();
        }
    }

    public float Plateau
    {
        get { return plateauProperty.Value; }
        set
        {
            plateauProperty.Value = value;
            BrushManager.Instance.SetCustomBrushDirty();
            BrushManager.Instance.DeselectSelectedBrush();
        }
    }

    public float TopCurve
    {
        get { return topCurveProperty.Value; }
        set
        {
            topCurveProperty.Value = value;
            BrushManager.Instance.SetCustomBrushDirty();
            BrushManager.Instance.DeselectSelectedBrush();
        }
    }

    public float BaseCurve
    {
        get { return baseCurveProperty.Value; }
        set
        {
            baseCurveProperty.Value = value;
            BrushManager.Instance.SetCustomBrushDirty();
            BrushManager.Instance.DeselectSelectedBrush();
        }
    }

    public void Save(string path, string name)
    {
        var serializer = new XmlSerializer(typeof(BrushShape));
        using (var stream = new FileStream(Path.Combine(path, name + ".xml"), FileMode.Create))
        {
            var settings = new XmlWriterSettings() { Indent = true };
            settings.Encoding = System.Text.Encoding.UTF8;
            var writer = XmlWriter.Create(stream, settings);
            serializer.Serialize(writer, this);
        }
    }

    /// <summary>
    /// Reads the file twice: first only up to the root element to get PresetVersion, then again in
    /// full to deserialize. A file whose root lacks the attribute, or has it empty, throws before
    /// deserialization, so no setters run for it.
    /// </summary>
    public static BrushShape Load(string path)
    {
        string version = string.Empty;
        var settings = new XmlReaderSettings();
        settings.IgnoreWhitespace = true;
        using (XmlReader reader = XmlReader.Create(path, settings))
        {
            // MoveToContent skips the declaration, comments and whitespace. If no element is
            // reached, version stays empty and the check below throws.
            if (reader.MoveToContent() == XmlNodeType.Element)
            {
                version = reader.GetAttribute("PresetVersion");
            }
        }

        if (string.IsNullOrEmpty(version))
        {
            throw new Exception("Empty version for BrushShape");
        }

        var serializer = new XmlSerializer(typeof(BrushShape));

        using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read))
        {
            return serializer.Deserialize(stream) as BrushShape;
        }
    }

    /// <summary>
    /// Parses from a string without the PresetVersion check that Load makes.
    /// </summary>
    public static BrushShape LoadFromText(string text)
    {
        var serializer = new XmlSerializer(typeof(BrushShape));
        return serializer.Deserialize(new StringReader(text)) as BrushShape;
    }

    private readonly Property<float> spacingProperty = new Property<float>();
    private readonly Property<float> plateauProperty = new Property<float>();
    private readonly Property<float> topCurveProperty = new Property<float>();
    private readonly Property<float> baseCurveProperty = new Property<float>();
    private readonly Property<string> alphaNameProperty = new Property<string>();
}
