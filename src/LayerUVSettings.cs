/*
 * Stores a layer's UV placement values as bindable Property<T> fields behind public properties
 * that XmlSerializer reads and writes. These are per-axis tiling flags, U and V offsets, rotation,
 * a repetition count and scale. Nothing here clamps or validates them. XmlRoot names the element
 * only when this type is serialized on its own; inside LayerPreset it appears under the element
 * named UV.
 */
using Slash.Unity.DataBind.Core.Data;
using System.Xml.Serialization;

[XmlRoot("LayerUVSettings")]
public class LayerUVSettings : Slash.Unity.DataBind.Core.Data.Context
{
	Property<bool> tilingXProperty = new Property<bool>();
	public bool TilingX
    {
        get
        {
            return this.tilingXProperty.Value;
        }

        set
        {
            this.tilingXProperty.Value = value;
        }
	}
	Property<bool> tilingYProperty = new Property<bool>();
	public bool TilingY
    {
        get
        {
            return this.tilingYProperty.Value;
        }

        set
        {
            this.tilingYProperty.Value = value;
        }
	}

	Property<float> offsetUProperty = new Property<float>();
	public float OffsetU
	{
		get
		{
			return this.offsetUProperty.Value;
		}

		set
		{
			this.offsetUProperty.Value = value;
		}
	}
	Property<float> offsetVProperty = new Property<float>();
	public float OffsetV
	{
		get
		{
			return this.offsetVProperty.Value;
		}

		set
		{
			this.offsetVProperty.Value = value;
		}
	}
	Property<float> rotateUVProperty = new Property<float>();
	public float RotateUV
	{
		get
		{
			return this.rotateUVProperty.Value;
		}

		set
		{
			this.rotateUVProperty.Value = value;
		}
	}

	/// <summary>
	/// Unlike the other numeric settings this one is an integer, so a fractional value cannot be
	/// stored.
	/// </summary>
	Property<int> repetitionsProperty = new Property<int>();
	public int Repetitions
	{
		get
		{
			return this.repetitionsProperty.Value;
		}

		set
		{
			this.repetitionsProperty.Value = value;
		}
	}

	Property<float> scaleProperty = new Property<float>();
	public float Scale
	{
		get
		{
			return this.scaleProperty.Value;
		}

		set
		{
			this.scaleProperty.Value = value;
		}
	}
}
