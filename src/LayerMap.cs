/*
 * Describes one map of a layer as a data-binding context: its type, opacity, intensity,
 * visibility, blend mode, thumbnail and average colors. Setting MapType also derives the display
 * name, the clear-button text and a displacement flag, and it hides blend modes for displacement
 * maps. The flag and the type decide which fields XmlSerializer writes, through
 * ShouldSerializeIntensity and ShouldSerializeBlendMode. The average colors track a tweak against
 * the original, which IsColorTweaked and AverageColorOffset read.
 */
using System;
using System.Xml.Serialization;

using UnityEngine;
using Slash.Unity.DataBind.Core.Data;
using Slash.Unity.DataBind.Core.Presentation;
using System.Collections.Generic;


public class LayerMap : Context
{
	/// <summary>
	/// Set by the MapType setter; decides whether Intensity is serialized.
	/// </summary>
	bool isDisplacement;
	readonly Property<StandardMap.MapType> mapTypeProperty = new Property<StandardMap.MapType>();
	readonly Property<string> nameProperty = new Property<string>();
	readonly Property<float> opacityProperty = new Property<float>();
	readonly Property<bool> visibleProperty = new Property<bool>();
	readonly Property<float> intensityProperty = new Property<float>();
	readonly Property<Color> averageColorProperty = new Property<Color>();
	readonly Property<Color> averageColorOriginalProperty = new Property<Color>();
	readonly Property<List<string>> blendModeListProperty = new Property<List<string>>();
	readonly Property<LayerBlitter.LayerBlendMode> blendModeProperty = new Property<LayerBlitter.LayerBlendMode>();
	/// <summary>
	/// Enum names are ordered by value, so the blend-mode list shown to the UI lines up with the
	/// enum.
	/// </summary>
	readonly string[] blendModes = Enum.GetNames(typeof(LayerBlitter.LayerBlendMode));
	readonly Property<bool> showBlendModesProperty = new Property<bool>();
	readonly Property<string> clearButtonTextProperty = new Property<string>();
	readonly Property<Sprite> thumbProperty = new Property<Sprite>();
	
	/// <summary>
	/// Used by XmlSerializer. MapType still holds its default enum value here and its setter has
	/// not run, so Name and ClearButtonText stay unset until MapType is assigned from the XML.
	/// </summary>
	public LayerMap() {		
		ShowBlendModes = !(MapType== StandardMap.MapType.Displacement);
		blendModeListProperty.Value = new List<string>(blendModes);
	}

	//standard
	public LayerMap(StandardMap.MapType type, bool showBlendModes = true, bool isDisplacement = false) {
		// showBlendModes is applied last, after the MapType setter, so a displacement type given
		// the default true still shows blend modes.
		MapType = type;
		Opacity = 1;
		Intensity = 10;
		Visible = true;
		// Adds to the flag set by the MapType setter above, so a displacement type keeps its
		// Intensity in XML whatever is passed here.
		this.isDisplacement |= isDisplacement;
		blendModeListProperty.Value = new List<string>(blendModes);
		showBlendModesProperty.Value = showBlendModes;
	}

	//material
	public LayerMap(LayerMap templateMap)
	{
		// A null template logs an error and leaves every property at its default.
		if (templateMap == null)
		{
			Debug.LogError("Creating PaintLayer channel from null template");
			return;
		}

		MapType = templateMap.MapType;
		Opacity = templateMap.Opacity;
		Intensity = templateMap.Intensity;
		Visible = templateMap.Visible;
		Thumb = templateMap.Thumb;

		// The copy gets its own list. Thumb is shared with the template, and the average colors
		// are not copied.
		BlendModeList = new List<string>(blendModes);
		BlendMode = templateMap.BlendMode;
		ShowBlendModes = templateMap.ShowBlendModes;
	}



	#region properties
	public StandardMap.MapType MapType
	{
		get { return mapTypeProperty.Value; }
		set
		{
			// Example: Displacement gives ClearButtonText "Clear Displacement" and Name
			// "DISPLACEMENT". Name is not serialized, so it is rebuilt from the type when XML sets
			// MapType.
			ClearButtonText = "Clear " + value.ToString();
			isDisplacement = (value == StandardMap.MapType.Displacement);
			if (isDisplacement)
			{
				ShowBlendModes = false;
			}
			Name = value.ToString().ToUpper();
			mapTypeProperty.Value = value;
		}
	}
	[XmlIgnoreAttribute]
	public Sprite Thumb
	{
		get
		{
			return thumbProperty.Value;
		}
		set
		{
			thumbProperty.Value = value;
		}
	}
	[XmlIgnoreAttribute]
	public string ClearButtonText
	{
		get
		{
			return clearButtonTextProperty.Value;
		}
		set
		{
			clearButtonTextProperty.Value = value;
		}
	}

	public Color AverageColorOriginal
	{
		get { return averageColorOriginalProperty.Value; }
		set { averageColorOriginalProperty.Value = value; }
	}

	public Color AverageColor
	{
		get
		{
			return averageColorProperty.Value;
		}
		set
		{
			averageColorProperty.Value = value;
		}
	}
	[XmlIgnoreAttribute]
	public bool ShowBlendModes
	{
		get
		{
			return showBlendModesProperty.Value;
		}
		set
		{
			showBlendModesProperty.Value = value;
		}
	}
	/// <summary>
	/// XmlSerializer calls this by naming convention and omits BlendMode for displacement and
	/// normal maps.
	/// </summary>
	public bool ShouldSerializeBlendMode()
	{
		return !(MapType == StandardMap.MapType.Displacement || MapType == StandardMap.MapType.Normal);
	}
	public LayerBlitter.LayerBlendMode BlendMode
	{
		get
		{
			return blendModeProperty.Value;
		}
		set
		{
			blendModeProperty.Value = value;
		}
	}
	[XmlIgnoreAttribute]
	public List<string> BlendModeList
	{
		get
		{
			return blendModeListProperty.Value;
		}
		set
		{
			blendModeListProperty.Value = value;
		}
	}
	[XmlIgnoreAttribute]
	public string Name
	{
		get
		{
		   return nameProperty.Value;
		}
		set
		{
			nameProperty.Value = value;
		}
	}
	public float Opacity
	{
		get
		{
			return opacityProperty.Value;
		}
		set
		{
			opacityProperty.Value = value;
		}
	}
	public bool Visible
	{
		get
		{
			return visibleProperty.Value;
		}
		set
		{
			visibleProperty.Value = value;
		}
	}

	public bool ShouldSerializeIntensity()
	{
		return isDisplacement;
	}

	public float Intensity
	{
		get
		{
			return intensityProperty.Value;
		}
		set
		{
			intensityProperty.Value = value;
		}
	}
	#endregion

	public bool IsColorTweaked()
	{
		return AverageColor != AverageColorOriginal;
	}

	/// <summary>
	/// Per-component difference of current minus original, through Color's conversion to Vector4.
	/// Example: original (0.5, 0.5, 0.5, 1) and current (0.6, 0.5, 0.4, 1) give (0.1, 0, -0.1, 0).
	/// </summary>
	public Vector4 AverageColorOffset()
	{
		return AverageColorOriginal * -1f + AverageColor;
	}
}
