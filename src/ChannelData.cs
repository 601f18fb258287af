/*
 * Holds the settings for one texture channel: its source texture name, extraction shader and
 * inversion, gamma choice, custom value, and brightness and recentring flags.
 */
using System.Collections.Generic;
using UnityEngine;

public struct ChannelData {

	public bool Used;

	public bool InvertExtraction;
	public Shader ExtractionShader;

	public string ChannelName;
	public int DefaultGammaSelection;
	public int GammaSelection;
	public string SourceTextureName;
	public float CustomValue;
	public bool NormalizeBrightness;
	public float DisplacementZeroToOneRange;
	public bool ReCenter;

	public ChannelData (bool used, string name, string sourceTextureName, 
		Shader extractionShader, int defaultGammaSel, int gammaSelection, bool invertExtraction = false,  
		float customValue = 0, bool normalizeBrightness = false, bool reCenter = false) {

		Used = used;
		InvertExtraction = invertExtraction;
		ExtractionShader = extractionShader;
		ChannelName = name;
		DefaultGammaSelection = defaultGammaSel;
		GammaSelection = gammaSelection;
		SourceTextureName = sourceTextureName;
		CustomValue = customValue;
		NormalizeBrightness = normalizeBrightness;
		// This is not a constructor parameter; it is always set to LayerPrePacker.StandardHeight
		// times 100.
		DisplacementZeroToOneRange = LayerPrePacker.StandardHeight * 100;
		ReCenter = reCenter;
	}

	/// <summary>
	/// Returns the names in the input list's order; an empty list gives an empty list.
	/// </summary>
	public static List<string> NamesFromChannelData (List<ChannelData> data) {
		List<string> names = new List<string> ();
		foreach (ChannelData d in data) {
			names.Add (d.ChannelName);
		}
		return names;
	}
}
