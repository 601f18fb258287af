/*
 * Stores a noise layer's parameters in bindable Property<T> fields behind public properties. These
 * are seed, amplitude, frequency, octave count, lacunarity, persistance, high and low cut, and
 * clamp influence. XmlSerializer writes them under the element named after the owning
 * LayerPreset's Noise property, not the XmlRoot name, which applies only when this type is
 * serialized alone. The class does no computation and no range checks, so zero or negative values
 * pass through unchanged.
 */
using Slash.Unity.DataBind.Core.Data;
using System.Xml.Serialization;

[XmlRoot("NoiseLayerSettings")]
public class NoiseLayerSettings : Slash.Unity.DataBind.Core.Data.Context
{
	
	/// <summary>
	/// The seed is stored as a float, not an integer.
	/// </summary>
	Property<float> seedProperty = new Property<float>();
	public float Seed
    {
        get
        {
            return this.seedProperty.Value;
        }

		set
        {
            this.seedProperty.Value = value;
        }
	}

	Property<float> amplitudeProperty = new Property<float>();
	public float Amplitude
    {
        get
        {
            return this.amplitudeProperty.Value;
        }

		set
        {
            this.amplitudeProperty.Value = value;
        }
	}

	Property<float> frequencyProperty = new Property<float>();
	public float Frequency
    {
        get
        {
            return this.frequencyProperty.Value;
        }

		set
        {
            this.frequencyProperty.Value = value;
        }
	}

	/// <summary>
	/// Octaves is the only integer setting here, so a fractional count cannot be stored. The public
	/// property name, not this private field, becomes the XML element.
	/// </summary>
	Property<int> octavesProperty = new Property<int>();
	public int Octaves
    {
        get
        {
            return this.octavesProperty.Value;
        }

		set
        {
            this.octavesProperty.Value = value;
        }
	}

	Property<float> lacunarityProperty = new Property<float>();
	public float Lacunarity
    {
        get
        {
            return this.lacunarityProperty.Value;
        }

		set
        {
            this.lacunarityProperty.Value = value;
        }
	}

	Property<float> persistanceProperty = new Property<float>();
	public float Persistance
    {
        get
        {
            return this.persistanceProperty.Value;
        }

		set
        {
            this.persistanceProperty.Value = value;
        }
	}

	Property<float> highCutProperty = new Property<float>();
	public float HighCut
    {
        get
        {
            return this.highCutProperty.Value;
        }

		set
        {
            this.highCutProperty.Value = value;
        }
	}

	Property<float> lowCutProperty = new Property<float>();
	public float LowCut
    {
        get
        {
            return this.lowCutProperty.Value;
        }

		set
        {
            this.lowCutProperty.Value = value;
        }
	}

	Property<float> clampInfluenceProperty = new Property<float>();
	public float ClampInfluence
    {
        get
        {
            return this.clampInfluenceProperty.Value;
        }

		set
        {
            this.clampInfluenceProperty.Value = value;
        }
	}
}
