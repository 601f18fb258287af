/*
 * Holds a layer's blend parameters as public read-write properties. Each property passes straight
 * through to a private Property field, with no logic between them. XmlSerializer writes every one
 * of these properties, because none carries XmlIgnore. Nothing here depends on call order or on
 * shared state.
 */
using System.Xml.Serialization;
using UnityEngine;
using UnityEngine.UI;
using Slash.Unity.DataBind.Core.Data;
using Slash.Unity.DataBind.Core.Presentation;

/// <summary>
/// Data-bound blend values for a layer; each property reads and writes its own Property so bound
/// views receive changes.
/// </summary>
[XmlRootAttribute("LayerBlendSettings")]
public class LayerBlendSettings : Context {
	
	/// <summary>
	/// XmlSerializer writes this enum by member name, so renaming a LayerStyle member stops saved
	/// files from loading back into it.
	/// </summary>
	readonly Property<ScanLayer.LayerStyle> layerStyleProperty = new Property<ScanLayer.LayerStyle>();
	/// <summary>
	/// Each field is readonly, so a view bound to one of these Property instances keeps the same
	/// instance for the object's lifetime.
	/// </summary>
	readonly Property<float> amountProperty = new Property<float>();

	readonly Property<float> borderRadiusProperty = new Property<float>();

	readonly Property<float> borderDetailsProperty = new Property<float>();
	readonly Property<float> useUnderlyingProperty = new Property<float>();
	readonly Property<float> blurUnderlyingProperty = new Property<float>();
	readonly Property<float> frequencyLowProperty = new Property<float>();
	readonly Property<float> frequencyHighProperty = new Property<float>();
	readonly Property<float> frequencyBalanceProperty = new Property<float>();

	readonly Property<float> bendEdgesProperty = new Property<float>();

	//bindings

		public ScanLayer.LayerStyle LayerStyle
	{
		get
		{
			return layerStyleProperty.Value;
		}
		set
		{
			layerStyleProperty.Value = value;
		}
	}

	public float Amount
	{
		get
		{
			return amountProperty.Value;
		}
		set
		{
			// Setters store the value unchanged: no clamping or range check, so negative or
			// out-of-range floats reach views and XML as given.
			amountProperty.Value = value;
		}
	}

	public float BorderRadius
	{
		get
		{
			return borderRadiusProperty.Value;
		}
		set
		{
			borderRadiusProperty.Value = value;
		}
	}

	public float BorderDetails
	{
		get
		{
			return borderDetailsProperty.Value;
		}
		set
		{
			borderDetailsProperty.Value = value;
		}
	}
	public float UseUnderlying
	{
		get
		{
			return useUnderlyingProperty.Value;
		}
		set
		{
			useUnderlyingProperty.Value = value;
		}
	}
	public float BlurUnderlying
	{
		get
		{
			return blurUnderlyingProperty.Value;
		}
		set
		{
			blurUnderlyingProperty.Value = value;
		}
	}
	public float FrequencyLow
	{
		get
		{
			return frequencyLowProperty.Value;
		}
		set
		{
			// FrequencyLow and FrequencyHigh are set independently; nothing here keeps low below
			// high.
			frequencyLowProperty.Value = value;
		}
	}
	public float FrequencyHigh
	{
		get
		{
			return frequencyHighProperty.Value;
		}
		set
		{
			frequencyHighProperty.Value = value;
		}
	}
	public float FrequencyBalance
	{
		get
		{
			return frequencyBalanceProperty.Value;
		}
		set
		{
			frequencyBalanceProperty.Value = value;
		}
	}
	public float BendEdges
	{
		get
		{
			return bendEdgesProperty.Value;
		}
		set
		{
			bendEdgesProperty.Value = value;
		}
	}
}
