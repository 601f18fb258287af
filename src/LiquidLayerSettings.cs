/*
 * Stores a liquid layer's tuning values as bindable Property<T> fields exposed through public
 * float properties for XmlSerializer. These cover surface and depth turbidity, darkening, surface
 * detail, and moisture amount, border and gloss. No ranges are enforced here, and as the root
 * element name XmlRoot applies only when this type is serialized alone.
 */
using Slash.Unity.DataBind.Core.Data;
using System.Xml.Serialization;

[XmlRoot("LiquidLayerSettings")]
public class LiquidLayerSettings : Slash.Unity.DataBind.Core.Data.Context
{

	Property<float> surfaceTurbidityProperty = new Property<float>();
	public float SurfaceTurbidity
	{
		get
		{
			return this.surfaceTurbidityProperty.Value;
		}

		set
		{
			this.surfaceTurbidityProperty.Value = value;
		}
	}
	Property<float> depthTurbidityProperty = new Property<float>();
	public float DepthTurbidity
	{
		get
		{
			return this.depthTurbidityProperty.Value;
		}

		set
		{
			this.depthTurbidityProperty.Value = value;
		}
	}
	Property<float> darkenProperty = new Property<float>();
	public float Darken
	{
		get
		{
			return this.darkenProperty.Value;
		}

		set
		{
			this.darkenProperty.Value = value;
		}
	}
	Property<float> surfaceDetailProperty = new Property<float>();
	public float SurfaceDetail
	{
		get
		{
			return this.surfaceDetailProperty.Value;
		}

		set
		{
			this.surfaceDetailProperty.Value = value;
		}
	}
	Property<float> moistAmountProperty = new Property<float>();
	public float MoistAmount
	{
		get
		{
			return this.moistAmountProperty.Value;
		}

		set
		{
			this.moistAmountProperty.Value = value;
		}
	}
	/// <summary>
	/// Backing field for MoistBorder. It lacks the Property suffix but works like the others, and
	/// because it is private XmlSerializer skips it and uses the MoistBorder property instead.
	/// </summary>
	Property<float> moistBorder = new Property<float>();
	public float MoistBorder
    {
        get
        {
            return this.moistBorder.Value;
        }

		set
        {
            this.moistBorder.Value = value;
        }
	}
	Property<float> moistGlossProperty = new Property<float>();
	public float MoistGloss
	{
		get
		{
			return this.moistGlossProperty.Value;
		}

		set
		{
			this.moistGlossProperty.Value = value;
		}
	}
}
