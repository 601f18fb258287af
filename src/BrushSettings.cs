/*
 * Holds brush options as data-bindable properties, each public property wrapping a Property<T>
 * field of the Context, and stores them as indented UTF-8 XML. XmlSerializer writes every public
 * read/write property except Erase and ControlVisibility. On loading it calls the parameterless
 * constructor and then the setters, so the setters that call BrushManager.Instance or
 * PaintingManager also run during Load and LoadFromText. Shape and Colors are nested objects
 * written as child elements.
 */
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using Slash.Unity.DataBind.Core.Data;

[XmlRoot("BrushSettings")]
public class BrushSettings : Context
{
    /// <summary>
    /// Runs before any XML values are applied, so these values act as defaults for elements missing
    /// from a file. Shape and Colors start as fresh objects rather than null, and deserialization
    /// can replace them.
    /// </summary>
    public BrushSettings()
    {
        // ControlVisibility is excluded from XML, so a loaded object keeps the instance created
        // here.
        ControlVisibility = new BrushControlVisibility();
        deleteOnProperty.Value = false;
        // Goes through the property, so a new brush displaces downward by default while DisplaceUp
        // and DisplaceFlat stay false.
        DisplaceDown = true;
        shapeProperty.Value = new BrushShape();
        colorsProperty.Value = new MaterialValues();
    }

    /// <summary>
    /// Not saved to XML. The setter stores the value first, then asks BrushManager to refresh the
    /// symbols and to switch the eraser shape, in that order.
    /// </summary>
    [XmlIgnore]
    public bool Erase
    {
        get { return eraseProperty.Value; }
        set
        {
            eraseProperty.Value = value;
            BrushManager.Instance.SetShowSymbols();
            BrushManager.Instance.ToggleEraserShape(value);
        }
    }

    public bool DisplaceDown
    {
        get { return displaceDownProperty.Value; }
        set { displaceDownProperty.Value = value; }
    }

    public bool DisplaceUp
    {
        get { return displaceUpProperty.Value; }
        set { displaceUpProperty.Value = value; }
    }

    public bool DisplaceFlat
    {
        get { return displaceFlatProperty.Value; }
        set { displaceFlatProperty.Value = value; }
    }

    public float Displacement
    {
        get { return displacementProperty.Value; }
        set { displacementProperty.Value = value; }
    }

    public float DisplacementStrength
    {
        get { return displacementStrengthProperty.Value; }
        set { displacementStrengthProperty.Value = value; }
    }

    public bool DeleteOn
    {
        get { return deleteOnProperty.Value; }
        set { deleteOnProperty.Value = value; }
    }

    public bool AlbedoOn
    {
        get { return albedoOnProperty.Value; }
        set { albedoOnProperty.Value = value; }
    }

    public bool MetalnessOn
    {
        get { return metalnessOnProperty.Value; }
        set { metalnessOnProperty.Value = value; }
    }

    public bool DiffuseOn
    {
        get { return diffuseOnProperty.Value; }
        set { diffuseOnProperty.Value = value; }
    }

    public bool SpecularOn
    {
        get { return specularOnProperty.Value; }
        set { specularOnProperty.Value = value; }
    }

    public bool GlossOn
    {
        get { return glossOnProperty.Value; }
        set { glossOnProperty.Value = value; }
    }

    public bool AOOn
    {
        get { return aOOnProperty.Value; }
        set { aOOnProperty.Value = value; }
    }

    /// <summary>
    /// Also asks BrushManager to refresh the symbols, and because this property is serialized that
    /// call also happens while a file loads.
    /// </summary>
    public bool DisplacementOn
    {
        get { return displacementOnProperty.Value; }
        set
        {
            displacementOnProperty.Value = value;
            BrushManager.Instance.SetShowSymbols();
        }
    }

    [XmlIgnore]
    public BrushControlVisibility ControlVisibility
    {
        get { return controlVisibilityProperty.Value; }
        set { controlVisibilityProperty.Value = value; }
    }

    public BrushShape Shape
    {
        get { return shapeProperty.Value; }
        set { shapeProperty.Value = value; }
    }

    /// <summary>
    /// A zero value is dropped without being stored, notified or sent to the cursor, so the
    /// previous size stays. Any other value, negatives included, is stored, passed to
    /// PaintingManager for the cursor scale, and marks the custom brush dirty.
    /// </summary>
    public float Size
    {
        get { return sizeProperty.Value; }
        set
        {
            if (value == 0)
            {
                return;
            }
            sizeProperty.Value = value;
            Singleton<PaintingManager>.Instance.UpdateControlCursorScale(value);
            BrushManager.Instance.SetCustomBrushDirty();
        }
    }

    public float Opacity
    {
        get { return opacityProperty.Value; }
        set { opacityProperty.Value = value; }
    }

    public float Flow
    {
        get { return flowProperty.Value; }
        set { flowProperty.Value = value; }
    }

    public MaterialValues Colors
    {
        get { return colorsProperty.Value; }
        set { colorsProperty.Value = value; }
    }

    /// <summary>
    /// Writes the object to name plus ".xml" inside path, overwriting any existing file of that
    /// name.
    /// </summary>
    public void Save(string path, string name)
    {
        var serializer = new XmlSerializer(typeof(BrushSettings));
        using (var stream = new FileStream(Path.Combine(path, name + ".xml"), FileMode.Create))
        {
            var settings = new XmlWriterSettings() { Indent = true };
            settings.Encoding = Encoding.UTF8;
            var writer = XmlWriter.Create(stream, settings);
            serializer.Serialize(writer, this);
        }

    }

    /// <summary>
    /// Opens an existing file read-only, so a missing file throws. Unlike BrushShape.Load, it does
    /// not check a version attribute.
    /// </summary>
    public static BrushSettings Load(string path)
    {
        var serializer = new XmlSerializer(typeof(BrushSettings));

        using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read))
        {
            return serializer.Deserialize(stream) as BrushSettings;
        }
    }

    /// <summary>
    /// Same as Load, but parses XML already held in a string.
    /// </summary>
    public static BrushSettings LoadFromText(string text)
    {
        var serializer = new XmlSerializer(typeof(BrushSettings));
        return serializer.Deserialize(new StringReader(text)) as BrushSettings;

    }

    /// <summary>
    /// Backing stores for the public properties: bools start false, floats 0, and object references
    /// null until the constructor sets them.
    /// </summary>
    private readonly Property<BrushControlVisibility> controlVisibilityProperty = new Property<BrushControlVisibility>();
    private readonly Property<bool> eraseProperty = new Property<bool>();
    private readonly Property<BrushShape> shapeProperty = new Property<BrushShape>();
    private readonly Property<float> opacityProperty = new Property<float>();
    private readonly Property<float> flowProperty = new Property<float>();
    private readonly Property<float> sizeProperty = new Property<float>();
    private readonly Property<MaterialValues> colorsProperty = new Property<MaterialValues>();
    private readonly Property<bool> diffuseOnProperty = new Property<bool>();
    private readonly Property<bool> metalnessOnProperty = new Property<bool>();
    private readonly Property<bool> albedoOnProperty = new Property<bool>();
    private readonly Property<bool> specularOnProperty = new Property<bool>();
    private readonly Property<bool> glossOnProperty = new Property<bool>();
    private readonly Property<bool> aOOnProperty = new Property<bool>();
    private readonly Property<bool> displacementOnProperty = new Property<bool>();
    private readonly Property<bool> displaceDownProperty = new Property<bool>();
    private readonly Property<bool> displaceUpProperty = new Property<bool>();
    private readonly Property<bool> displaceFlatProperty = new Property<bool>();
    private readonly Property<float> displacementProperty = new Property<float>();
    private readonly Property<float> displacementStrengthProperty = new Property<float>();
    private readonly Property<bool> deleteOnProperty = new Property<bool>();
}
