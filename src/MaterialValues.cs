/*
 * Holds one set of reflectance colors covering both PBR workflows, with albedo and metalness
 * alongside diffuse, specular and gloss. It is a bindable Context that can be built from a
 * LayerPreset's average colors and saved as XML. The brightness properties let the UI read and
 * edit the HSV value of each color, and they are not serialized. The static conversion methods
 * derive one workflow's colors from the other, and UpdateValuesForUnusedWorkflow applies them
 * according to the global workflow. Save calls it first so a written file has both sets filled,
 * and Load requires a PresetVersion attribute on the root before deserializing.
 */
using UnityEngine;
using Slash.Unity.DataBind.Core.Data;
using System.Xml.Serialization;
using System.IO;
using System.Xml;
using System.Text;

[XmlRoot("MaterialValues")]
public class MaterialValues : Slash.Unity.DataBind.Core.Data.Context
{
    Property<Color> albedoProperty = new Property<Color>();
    Property<Color> specularProperty = new Property<Color>();
    Property<Color> glossProperty = new Property<Color>();
    Property<Color> diffuseProperty = new Property<Color>();
    Property<Color> metalnessProperty = new Property<Color>();
    public MaterialValues()
    {
    }

    /// <summary>
    /// This value is written as the PresetVersion root attribute on save. Load checks only that the
    /// attribute is present and non-empty, not that it equals this value.
    /// </summary>
    public const int CurrentSupportedVersion = 1;

    [XmlAttribute]
    public int PresetVersion = CurrentSupportedVersion;

    /// <summary>
    /// Copies each channel's AverageColor. Reading DiffuseChannel, SpecularChannel or AlbedoChannel
    /// creates those maps on the preset if absent. A null gloss or metalness map leaves that color
    /// at the Property's initial value.
    /// </summary>
    public MaterialValues(LayerPreset layerPreset)
    {
        if (layerPreset.DiffuseChannel != null)
        {
            this.Diffuse = layerPreset.DiffuseChannel.AverageColor;
        }
        if (layerPreset.SpecularChannel != null)
        {
            this.Specular = layerPreset.SpecularChannel.AverageColor;
        }
        if (layerPreset.GlossChannel != null)
        {
            this.Gloss = layerPreset.GlossChannel.AverageColor;
        }
        if (layerPreset.AlbedoChannel != null)
        {
            this.Albedo = layerPreset.AlbedoChannel.AverageColor;
        }
        if (layerPreset.MetalnessChannel != null)
        {
            this.Metalness = layerPreset.MetalnessChannel.AverageColor;
        }
    }

    public Color Albedo
    {
        get
        {
            return this.albedoProperty.Value;
        }

        set
        {
            this.albedoProperty.Value = value;
        }
    }
    public Color Metalness
    {
        get
        {
            return this.metalnessProperty.Value;
        }

        set
        {
            this.metalnessProperty.Value = value;
        }
    }

    public Color Diffuse
    {
        get
        {
            return this.diffuseProperty.Value;
        }

        set
        {
            this.diffuseProperty.Value = value;
        }
    }
    public Color Specular
    {
        get
        {
            return this.specularProperty.Value;
        }

        set
        {
            this.specularProperty.Value = value;
        }
    }
    public Color Gloss
    {
        get
        {
            return this.glossProperty.Value;
        }

        set
        {
            this.glossProperty.Value = value;
        }
    }

    /// Properties referring to HSV
    ///
    [XmlIgnore]
	public float DiffuseBrightness
    {
        get
        {
            return ColorHelper.HSVChannelFromColor(this.diffuseProperty.Value, ColorHelper.HSV.Value);
        }

        // Replaces only the HSV value component of the diffuse color, keeping hue and saturation.
        // While BrushManager.Instance.LoadingValues is true the write is dropped and the color
        // stays as loaded. XmlIgnore keeps these derived values out of both the file and
        // deserialization.
        set
        {
            if(!BrushManager.Instance.LoadingValues)
            {
                this.Diffuse = ColorHelper.HSVChannelReplace(this.diffuseProperty.Value, ColorHelper.HSV.Value, value);
            }
        }
	}
	[XmlIgnore]
	public float MetalnessBrightness
	{
		get
		{
			return ColorHelper.HSVChannelFromColor(this.metalnessProperty.Value, ColorHelper.HSV.Value);
		}

		// Same guarded HSV value replacement as DiffuseBrightness, applied to metalness; the
		// remaining brightness properties follow the same pattern.
		set
		{
			if (!BrushManager.Instance.LoadingValues)
			{
				this.Metalness = ColorHelper.HSVChannelReplace(this.metalnessProperty.Value, ColorHelper.HSV.Value, value);
			}
		}
	}
	[XmlIgnore]
	public float AlbedoBrightness
    {
        get
        {
            return ColorHelper.HSVChannelFromColor(this.albedoProperty.Value, ColorHelper.HSV.Value);
        }

        set
        {
            if(!BrushManager.Instance.LoadingValues)
            {
                this.Albedo = ColorHelper.HSVChannelReplace(this.albedoProperty.Value, ColorHelper.HSV.Value, value);
            }
        }
	}
	[XmlIgnore]
	public float SpecularBrightness
    {
        get
        {
            return ColorHelper.HSVChannelFromColor(this.specularProperty.Value, ColorHelper.HSV.Value);
        }

        set
        {
            if(!BrushManager.Instance.LoadingValues)
            {
                this.Specular = ColorHelper.HSVChannelReplace(this.specularProperty.Value, ColorHelper.HSV.Value, value);
            }
        }
	}
	[XmlIgnore]
	public float GlossBrightness
    {
        get
        {
            return ColorHelper.HSVChannelFromColor(this.glossProperty.Value, ColorHelper.HSV.Value);
        }

        set
        {
            if(!BrushManager.Instance.LoadingValues)
            {
                this.Gloss = ColorHelper.HSVChannelReplace(this.glossProperty.Value, ColorHelper.HSV.Value, value);
            }
        }
	}



	/// <summary>
	/// Derives the colors of the workflow not in use from the one in use. In metalness mode,
	/// diffuse and specular come from albedo and metalness. Otherwise metalness must be computed
	/// before albedo, because the albedo conversion takes the new metalness as its blend weight.
	/// </summary>
	public void UpdateValuesForUnusedWorkflow()
	{
		if (Mixer.UsingMetalnessWorkflow)
		{
			this.Diffuse = DiffuseFromMetalnessWorkflow(this.Albedo, this.Metalness);
			this.Specular = SpecularFromMetalnessWorkflow(this.Albedo, this.Metalness);
		}
		else
		{
			this.Metalness = MetalnessFromSpecWorkflow(this.Specular);
			this.Albedo = AlbedoFromSpecWorkflow(this.Diffuse, this.Specular, this.Metalness);
		}
	}

	/// <summary>
	/// Perform a tweaked linear version of typical spec workflow conversion
	/// </summary>
	public static Color AlbedoFromSpecWorkflow(Color diffuse, Color specular, Color metalness)
	{
		// Blends in linear space and converts back to gamma, using only metalness's red channel as
		// the weight. For example, black metalness gives the diffuse color, white gives the
		// specular color, and values in between mix them.
		return Color.Lerp(diffuse.linear, specular.linear, metalness.linear.r).gamma;
	}

	public static Color MetalnessFromSpecWorkflow(Color specular)
	{
		// The result is binary: white when the value VectorHelper.MaxPoint returns for the
		// specular RGB exceeds 0.25, black otherwise, with no intermediate metalness.
		float maxPoint = VectorHelper.MaxPoint(new Vector3(specular.r, specular.g, specular.b));
		if (maxPoint > 0.25)
		{
			return Color.white;
		}
		else
		{
			return Color.black;
		}
    }

	public static Color SpecularFromMetalnessWorkflow(Color albedo, Color metalness)
	{
		// Blends from a fixed 0.22 grey, converted to linear, toward albedo by metalness red.
		// Black metalness yields roughly that grey after the gamma round trip, and white yields
		// the albedo.
		return Color.Lerp(new Color(.22f,.22f,.22f).linear, albedo.linear, metalness.linear.r).gamma;
	}

	public static Color DiffuseFromMetalnessWorkflow(Color albedo, Color metalness)
	{
		// Darkens albedo toward black by metalness red, so white metalness gives a black diffuse
		// and black metalness leaves the albedo unchanged.
		return Color.Lerp(albedo.linear, Color.black.linear, metalness.linear.r).gamma;
	}

	/// <summary>
	/// Writes to path combined with name plus .xml, overwriting any existing file; for example,
	/// name Steel gives Steel.xml inside path. It first mutates this object by recomputing the
	/// unused workflow's colors.
	/// </summary>
	public void Save(string path, string name)
	{
		// Clean before saving
		this.UpdateValuesForUnusedWorkflow();

		XmlSerializer serializer = new XmlSerializer(typeof(MaterialValues));
		using (FileStream stream = new FileStream(Path.Combine(path, name+".xml"), FileMode.Create))
		{
            XmlWriterSettings settings = new XmlWriterSettings { Indent = true };
            settings.Encoding = Encoding.UTF8;
            XmlWriter writer = XmlWriter.Create(stream, settings);
            serializer.Serialize(writer, this);
		}
    }

    /// <summary>
    /// The file is opened twice. An XmlReader first uses MoveToContent to skip the declaration and
    /// reach the root element, where it reads PresetVersion. A FileStream then serves
    /// deserialization, and a missing or empty attribute throws before that step.
    /// </summary>
    public static MaterialValues Load(string path)
    {
        string version = string.Empty;
        XmlReaderSettings settings = new XmlReaderSettings();
        settings.IgnoreWhitespace = true;
        using ( XmlReader reader = XmlReader.Create(path, settings) )
        {
            if(reader.MoveToContent() == XmlNodeType.Element) 
            {
                version = reader.GetAttribute("PresetVersion");
            }
        }

        if(string.IsNullOrEmpty(version))
        {
            throw new System.Exception("Empty version for MaterialValues");
        }

        XmlSerializer serializer = new XmlSerializer(typeof(MaterialValues));
        using (FileStream stream = new FileStream(path, FileMode.Open))
        {
            return serializer.Deserialize(stream) as MaterialValues;
        }
    }

    /// <summary>
    /// Unlike Load, this performs no version check.
    /// </summary>
    public static MaterialValues LoadFromText(string text)
    {
        XmlSerializer serializer = new XmlSerializer(typeof(MaterialValues));
        return serializer.Deserialize(new StringReader(text)) as MaterialValues;
    }
}
