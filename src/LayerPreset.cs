/*
 * Holds one layer's saved settings as an XML-serializable data-binding Context. These include
 * identity fields, one map per material channel, UV, noise, liquid, paint, blend and projection
 * settings, and UI state such as visibility and foldouts. Most values live in private Property<T>
 * fields that the binding Context works with, and plain public properties expose them to
 * XmlSerializer. Which reflectance channels get written depends on the global
 * Mixer.UsingMetalnessWorkflow at the moment of serialization, through the ShouldSerialize
 * methods. Save, Load and LoadFromText move a preset to and from XML. SetAverageReflectance and
 * ResetAllAverageColors keep each channel's average color and its original baseline in step.
 */
using Slash.Unity.DataBind.Core.Data;
using System;
using System.Xml.Serialization;
using System.IO;
using System.Xml;
using System.Text;
using UnityEngine;
using static ScanLayer;

[XmlRoot("LayerPreset")]
public class LayerPreset : Slash.Unity.DataBind.Core.Data.Context
{
    /// <summary>
    /// These are public fields, so XmlSerializer writes them as child elements alongside the
    /// properties; nothing here validates them.
    /// </summary>
    public string Label;
    public string ContentID;
    public int LayerID;
    public LayerType Type;
    Property<bool> metalnessWorkflowProperty = new Property<bool>();
	
    /// <summary>
    /// This runs for new presets and also when XmlSerializer deserializes, because the serializer
    /// needs a parameterless constructor. Assigning MetalnessWorkflow here gives every instance a
    /// metalness map, which a MetalnessChannel element in the XML then replaces.
    /// </summary>
    public LayerPreset()
    {
        this.MetalnessWorkflow = Mixer.UsingMetalnessWorkflow;
    }
    
    /// Layer-specific attributes
    ///
	[XmlIgnore]
	public bool MetalnessWorkflow
    {
        get
		{
            return this.metalnessWorkflowProperty.Value;
        }
		// The setter creates the metalness map first if it is missing, whatever value is being
		// stored, so switching either way leaves MetalnessChannel non-null. The flag is XmlIgnore
		// and is never restored from a file; the constructor supplies it.
		set
		{
            if (this.metalnessChannelProperty.Value == null)
            {
                this.metalnessChannelProperty.Value = new LayerMap(StandardMap.MapType.Metalness, true, false);
            }

            this.metalnessWorkflowProperty.Value = value;
        }
	}


	/// <summary>
	/// Backing store for Hexaplanar, which is declared further down.
	/// </summary>
	Property<HexaplanarProjectionSettings> hexaplanarProperty = new Property<HexaplanarProjectionSettings>();


	/// <summary>
	/// XmlSerializer calls ShouldSerialize&lt;Name&gt; to decide whether to write a member. Diffuse
	/// and specular are written only when the global workflow is specular at save time, and albedo
	/// and metalness only when it is metalness. The instance's own MetalnessWorkflow flag is not
	/// consulted.
	/// </summary>
	public bool ShouldSerializeDiffuseChannel()
	{
		return !Mixer.UsingMetalnessWorkflow;
	}
    Property<LayerMap> diffuseChannelProperty = new Property<LayerMap>();
    public LayerMap DiffuseChannel
    {
        // The getter creates a diffuse map on first read when none is set, so it never returns
        // null; assigning null lasts only until the next read. Any read, including by
        // XmlSerializer or the MaterialValues constructor, therefore adds the map to the preset.
        get
        {
            if (this.diffuseChannelProperty.Value == null)
            {
                this.diffuseChannelProperty.Value = new LayerMap(StandardMap.MapType.Diffuse, true, false);
            }

            return this.diffuseChannelProperty.Value;
        }

        set
        {
             this.diffuseChannelProperty.Value = value;
        }
	}

	public bool ShouldSerializeSpecularChannel()
	{
		return !Mixer.UsingMetalnessWorkflow;
	}
	Property<LayerMap> specularChannelProperty = new Property<LayerMap>();
    public LayerMap SpecularChannel
    {
        // Same lazy creation as DiffuseChannel, with a specular map.
        get
        {
            if (this.specularChannelProperty.Value == null)
            {
                this.specularChannelProperty.Value = new LayerMap(StandardMap.MapType.Specular, true, false);
            }

            return this.specularChannelProperty.Value;
        }

        set
        {
             this.specularChannelProperty.Value = value;
        }
	}
	public bool ShouldSerializeAlbedoChannel()
	{
		return Mixer.UsingMetalnessWorkflow;
	}
	Property<LayerMap> albedoChannelProperty = new Property<LayerMap>();
	public LayerMap AlbedoChannel
	{
		// Same lazy creation as DiffuseChannel, with an albedo map.
		get
		{
			if (this.albedoChannelProperty.Value == null)
			{
				this.albedoChannelProperty.Value = new LayerMap(StandardMap.MapType.Albedo, true, false);
			}

			return this.albedoChannelProperty.Value;
		}

		set
		{
			this.albedoChannelProperty.Value = value;
		}
	}
	public bool ShouldSerializeMetalnessChannel()
	{
		return Mixer.UsingMetalnessWorkflow;
	}
	Property<LayerMap> metalnessChannelProperty = new Property<LayerMap>();
    public LayerMap MetalnessChannel
    {
        // Unlike the diffuse, specular and albedo getters, this one creates nothing. It is
        // non-null only because the constructor's MetalnessWorkflow assignment made a map, or
        // because a setter or the XML supplied one.
        get
        {
            return this.metalnessChannelProperty.Value;
        }

        set
        {
             this.metalnessChannelProperty.Value = value;
        }
	}
	/// <summary>
	/// The gloss, normal, displacement and AO maps have no lazy creation and no ShouldSerialize
	/// method. They stay null unless assigned, and XmlSerializer writes them in either workflow
	/// whenever they are non-null.
	/// </summary>
	Property<LayerMap> glossChannelProperty = new Property<LayerMap>();
    public LayerMap GlossChannel
    {
        get
        {
            return this.glossChannelProperty.Value;
        }

        set
        {
             this.glossChannelProperty.Value = value;
        }
	}
	Property<LayerMap> normalChannelProperty = new Property<LayerMap>();
	Property<LayerMap> displacementChannelProperty = new Property<LayerMap>();
	Property<LayerMap> aOChannelProperty = new Property<LayerMap>();
	public LayerMap AOChannel
	{
		get
		{
			return this.aOChannelProperty.Value;
		}

		set
		{
			this.aOChannelProperty.Value = value;
		}
	}

	public LayerMap DisplacementChannel
    {
        get
        {
            return this.displacementChannelProperty.Value;
        }

        set
        {
             this.displacementChannelProperty.Value = value;
        }
	}

	public LayerMap NormalChannel
	{
		get
		{
			return this.normalChannelProperty.Value;
		}

		set
		{
			this.normalChannelProperty.Value = value;
		}
	}


	/// Parameters stored with the layer that need to be preserved
	///
	Property<bool> foldoutOpenProperty = new Property<bool>();
	public bool FoldoutOpen
    {
        get
        {
            return this.foldoutOpenProperty.Value;
        }

		set
        {
            this.foldoutOpenProperty.Value = value;
        }
	}
	Property<bool> foldoutShowProperty = new Property<bool>();
	public bool FoldoutShow
    {
        get
        {
            return this.foldoutShowProperty.Value;
        }

		// Hiding the foldout also closes it, so after hiding, FoldoutOpen reads false until
		// something sets it again; showing it leaves FoldoutOpen as it was.
		set
        {
            this.foldoutShowProperty.Value = value;
			if (!value)
			{
				this.FoldoutOpen = false;
			}
        }
	}

	public HexaplanarProjectionSettings Hexaplanar
	{
		get { return this.hexaplanarProperty.Value; }
		set { this.hexaplanarProperty.Value = value; }
	}


	Property<LayerUVSettings> uVProperty = new Property<LayerUVSettings>();
    public LayerUVSettings UV
	{
        get
        {
            return this.uVProperty.Value;
        }

        set
        {
             this.uVProperty.Value = value;
        }
	}

	Property<PaintLayerSettings> paintProperty = new Property<PaintLayerSettings>();
    public PaintLayerSettings Paint
	{
        get
        {
            return this.paintProperty.Value;
        }

        set
        {
            this.paintProperty.Value = value;
        }
	}

	public NoiseLayerSettings Noise
	{
        get
        {
            return this.noiseProperty.Value;
        }

        set
        {
             this.noiseProperty.Value = value;
        }
	}
	Property<NoiseLayerSettings> noiseProperty = new Property<NoiseLayerSettings>();

	public LiquidLayerSettings Liquid
    {
        get
        {
            return this.liquidProperty.Value;
        }

        set
        {
             this.liquidProperty.Value = value;
        }
    }
    Property<LiquidLayerSettings> liquidProperty = new Property<LiquidLayerSettings>();
    Property<LayerBlendSettings> blendProperty = new Property<LayerBlendSettings>();
    public LayerBlendSettings Blend
    {
        get
        {
            return this.blendProperty.Value;
        }

        set
        {
            this.blendProperty.Value = value;
        }
	}
	Property<bool> clippingProperty = new Property<bool>();
	public bool Clipping
	{
        get
        {
            return this.clippingProperty.Value;
        }

		set
        {
            this.clippingProperty.Value = value;
        }
	}
	Property<bool> visibleProperty = new Property<bool>();
	public bool Visible
    {
        get
        {
            return this.visibleProperty.Value;
        }

		set
        {
            this.visibleProperty.Value = value;
        }
	}
	Property<float> opacityProperty = new Property<float>();
	public float Opacity
	{
        get
        {
            return this.opacityProperty.Value;
        }

		set
        {
            this.opacityProperty.Value = value;
        }
	}

	/// <summary>
	/// Writes this preset as indented UTF-8 XML, and FileMode.Create overwrites any existing file
	/// at path. Which channels appear follows the ShouldSerialize methods above.
	/// </summary>
	public void Save(string path)
	{
        Debug.Log("Saving " + path);
        XmlSerializer serializer = new XmlSerializer(typeof(LayerPreset));
		using (FileStream stream = new FileStream(path, FileMode.Create))
		{
            XmlWriterSettings settings = new XmlWriterSettings { Indent = true };
            settings.Encoding = Encoding.UTF8;
            XmlWriter writer = XmlWriter.Create(stream, settings);
            serializer.Serialize(writer, this);
		}
    }

    /// <summary>
    /// Opens an existing file, where FileMode.Open throws if it is missing, and deserializes it.
    /// Unlike MaterialValues.Load there is no version check, and malformed XML makes XmlSerializer
    /// throw InvalidOperationException.
    /// </summary>
    public static LayerPreset Load(string path)
    {
        XmlSerializer serializer = new XmlSerializer(typeof(LayerPreset));
        using (FileStream stream = new FileStream(path, FileMode.Open))
        {
            return serializer.Deserialize(stream) as LayerPreset;
        }
    }

    /// <summary>
    /// Same as Load, but reads XML already held in memory.
    /// </summary>
    public static LayerPreset LoadFromText(string text)
    {
        XmlSerializer serializer = new XmlSerializer(typeof(LayerPreset));
        return serializer.Deserialize(new StringReader(text)) as LayerPreset;
    }

    /// <summary>
    /// Copies the five reflectance colors into the matching maps' AverageColor. With
    /// updateOriginalColors true it also moves the AverageColorOriginal baseline, so a later
    /// ResetAllAverageColors returns to these colors rather than the earlier ones. AO, displacement
    /// and normal maps are left alone. Reading Diffuse, Specular and Albedo creates those maps if
    /// missing, so those three branches run for every preset.
    /// </summary>
    public void SetAverageReflectance( MaterialValues colors, bool updateOriginalColors )
    {
        if( this.DiffuseChannel != null )
        {
            this.DiffuseChannel.AverageColor = colors.Diffuse;
            if( updateOriginalColors )
            {
                this.DiffuseChannel.AverageColorOriginal = colors.Diffuse;
            }
        }
        
        if( this.SpecularChannel != null )
        {
            this.SpecularChannel.AverageColor = colors.Specular;
            if( updateOriginalColors )
            {
                this.SpecularChannel.AverageColorOriginal = colors.Specular;
            }
        }
        
        if( this.AlbedoChannel != null )
        {
            this.AlbedoChannel.AverageColor = colors.Albedo;
            if( updateOriginalColors )
            {
                this.AlbedoChannel.AverageColorOriginal = colors.Albedo;
            }
        }
        
        // The metalness and gloss maps may be null, in which case their colors are skipped.
        if( this.MetalnessChannel != null )
        {
            this.MetalnessChannel.AverageColor = colors.Metalness;
            if( updateOriginalColors )
            {
                this.MetalnessChannel.AverageColorOriginal = colors.Metalness;
            }
        }
        
        if( this.GlossChannel != null )
        {
            this.GlossChannel.AverageColor = colors.Gloss;
            if( updateOriginalColors )
            {
                this.GlossChannel.AverageColorOriginal = colors.Gloss;
            }
        }
    }

    /// <summary>
    /// Restores AverageColor from AverageColorOriginal on every non-null map, including AO,
    /// displacement and normal, which SetAverageReflectance never touches. For example, after
    /// SetAverageReflectance(c, false) the maps show c, and this call puts back the previous
    /// originals.
    /// </summary>
    public void ResetAllAverageColors()
    {
        if( this.DiffuseChannel != null )
        {
            this.DiffuseChannel.AverageColor = this.DiffuseChannel.AverageColorOriginal;
        }
        
        if( this.SpecularChannel != null )
        {
            this.SpecularChannel.AverageColor = this.SpecularChannel.AverageColorOriginal;
        }
        
        if( this.AlbedoChannel != null )
        {
            this.AlbedoChannel.AverageColor = this.AlbedoChannel.AverageColorOriginal;
        }
        
        if( this.MetalnessChannel != null )
        {
            this.MetalnessChannel.AverageColor = this.MetalnessChannel.AverageColorOriginal;
        }
        
        if( this.GlossChannel != null )
        {
            this.GlossChannel.AverageColor = this.GlossChannel.AverageColorOriginal;
        }
        
        if( this.AOChannel != null )
        {
			this.AOChannel.AverageColor = this.AOChannel.AverageColorOriginal;
        }
        
        if( this.DisplacementChannel != null )
        {
			this.DisplacementChannel.AverageColor = this.DisplacementChannel.AverageColorOriginal;
        }
        
        if( this.NormalChannel != null )
        {
			this.NormalChannel.AverageColor = this.NormalChannel.AverageColorOriginal;
        }
    }

    /// <summary>
    /// Only the pair of maps the global workflow uses is checked: albedo and metalness in metalness
    /// mode, diffuse and specular otherwise. MetalnessChannel must be non-null here, and the
    /// constructor's MetalnessWorkflow assignment normally provides it.
    /// </summary>
    public bool IsReflectanceTweakedForCurrentWorkflow()
    {
        if( Mixer.UsingMetalnessWorkflow )
        {
            return this.AlbedoChannel.IsColorTweaked() || this.MetalnessChannel.IsColorTweaked();
        }
        else
        {
            return this.DiffuseChannel.IsColorTweaked() || this.SpecularChannel.IsColorTweaked();
        }
    }   
}
