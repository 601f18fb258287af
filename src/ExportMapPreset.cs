/*
 * Holds the settings for one exported texture map as a data-binding context: file format, bit
 * depth, channel layout and four channel presets, each kept in a Property so bound UI follows it.
 * Picking a format index fetches that format from TextureExporter.Instance, rebuilds the bit-depth
 * and channel lists, and keeps the previous choices where they still exist. The UsedChannels and
 * BitDepthName setters push state into the channel presets, so they only reach channels that
 * already exist. A preset is prepared with InitNewPreset, or with InitLoadedPreset after XML
 * loading, and CloneForSave builds the slimmer copy that is written to disk.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Slash.Unity.DataBind.Core.Data;
using System.Xml.Serialization;

[XmlRootAttribute("ExportMapPreset")]
public class ExportMapPreset : Context
{
	/// <summary>
	/// Shared by every preset: each FileFormatSelection assignment stores its index here, so the
	/// next new preset starts with the last format picked.
	/// </summary>
	[XmlIgnoreAttribute]
	public static int DefaultFormatSel = 0;
	/// <summary>
	/// Format object for the current selection, filled by the FileFormatSelection setter only when
	/// the exporter's format list exists; not written to XML.
	/// </summary>
	[XmlIgnoreAttribute]
	public TextureFileFormat MyFileFormat;

	readonly Property<string> fileFormatNameProperty = new Property<string>();
	readonly Property<int> fileFormatSelectionProperty = new Property<int>();
	readonly Property<List<string>> fileFormatsListProperty = new Property<List<string>>();
	readonly Property<string> bitDepthNameProperty = new Property<string>();
	readonly Property<int> bitDepthSelectionProperty = new Property<int>();
	readonly Property<List<string>> bitDepthsListProperty = new Property<List<string>>();
	readonly Property<List<string>> usedChannelsListProperty = new Property<List<string>>();
	readonly Property<int> usedChannelsSelectionProperty = new Property<int>();
	readonly Property<string> usedChannelsProperty = new Property<string>();
	readonly Property<string> mapNameProperty = new Property<string>();
	readonly Property<bool> activeProperty = new Property<bool>();
	readonly Property<bool> foldoutProperty = new Property<bool>();
	readonly Property<ExportChannelPreset> redChannelProperty = new Property<ExportChannelPreset>();
	readonly Property<ExportChannelPreset> greenChannelProperty = new Property<ExportChannelPreset>();
	readonly Property<ExportChannelPreset> blueChannelProperty = new Property<ExportChannelPreset>();
	readonly Property<ExportChannelPreset> alphaChannelProperty = new Property<ExportChannelPreset>();

	/// <summary>
	/// Order matters: the format list and selection are set before BitDepthName because the
	/// selection setter fills BitDepthsList, which the bit-depth lookup indexes. The channels are
	/// created last, so the BitDepthName setter finds them null and sets no gamma defaults here.
	/// </summary>
	public void InitNewPreset()
	{
		Active = true;
		Foldout = true;
		FileFormatsList = TextureFileFormat.NamesFromFileFormats(TextureExporter.Instance.ExportFormats);
		FileFormatSelection = DefaultFormatSel;
		BitDepthSelection = 0;
		BitDepthName = BitDepthsList[BitDepthSelection];

		RedChannel = new ExportChannelPreset();
		GreenChannel = new ExportChannelPreset();
		BlueChannel = new ExportChannelPreset();
		AlphaChannel = new ExportChannelPreset();
		RedChannel.ValueSettings = new ExportChannelValueSettings();
		GreenChannel.ValueSettings = new ExportChannelValueSettings();
		BlueChannel.ValueSettings = new ExportChannelValueSettings();
		AlphaChannel.ValueSettings = new ExportChannelValueSettings();
	}

	/// <summary>
	/// Runs after XML deserialization, where setters can fire before the channels they touch are
	/// assigned. Channels missing from the file, which CloneForSave leaves out when unused, are
	/// recreated before each one evaluates its content.
	/// </summary>
	public void InitLoadedPreset()
	{
		FileFormatsList = TextureFileFormat.NamesFromFileFormats(TextureExporter.Instance.ExportFormats);	//get the full format list from the textureexporter instance

		//init the channels
		if (RedChannel == null)
		{
			RedChannel = new ExportChannelPreset();
		}

		if (GreenChannel == null)
		{
			GreenChannel = new ExportChannelPreset();
		}

		if (BlueChannel == null)
		{
			BlueChannel = new ExportChannelPreset();
		}

		if (AlphaChannel == null)
		{
			AlphaChannel = new ExportChannelPreset();
		}

		RedChannel.EvaluateContentType();
		GreenChannel.EvaluateContentType();
		BlueChannel.EvaluateContentType();
		AlphaChannel.EvaluateContentType();
		// Self-assignment re-runs the UsedChannels setter now that all four channels exist, so
		// their Used flags and the red label match the saved layout.
		UsedChannels = UsedChannels;
	}

	/// <summary>
	/// Matches the labels set in the UsedChannels setter: in Grayscale the single red channel gets
	/// no label, otherwise R, G, B and A.
	/// </summary>
	public void UpdateShortLabels()
	{
		if (RedChannel != null)
		{
			RedChannel.ShortLabel = (UsedChannels != "Grayscale" ? "R" : string.Empty);
		}
		if (GreenChannel != null)
		{
			GreenChannel.ShortLabel = "G";
		}
		if (BlueChannel != null)
		{
			BlueChannel.ShortLabel = "B";
		}
		if (AlphaChannel != null)
		{
			AlphaChannel.ShortLabel = "A";
		}
	}

	//outputs
	[XmlIgnoreAttribute]
	public int BitDepthSelection
	{
		get
		{
			return bitDepthSelectionProperty.Value;
		}
		set
		{
			bitDepthSelectionProperty.Value = value;
		}
	}
	[XmlIgnoreAttribute]
	public int UsedChannelsSelection
	{
		get
		{
			return usedChannelsSelectionProperty.Value;
		}
		set
		{
			usedChannelsSelectionProperty.Value = value;
		}
	}
	[XmlIgnoreAttribute]
	public List<string> UsedChannelsList
	{
		get
		{
			return usedChannelsListProperty.Value;
		}
		set
		{
			usedChannelsListProperty.Value = value;
		}
	}
	[XmlIgnoreAttribute]
	public List<string> FileFormatsList
	{
		get
		{
			return fileFormatsListProperty.Value;
		}
		set
		{
			fileFormatsListProperty.Value = value;
		}
	}
	[XmlIgnoreAttribute]
	public int FileFormatSelection
	{
		get
		{
			return fileFormatSelectionProperty.Value;
		}
		// Precondition: value must be a valid index into the exporter's format list, or the lookup
		// throws. When that list is null, only the index and DefaultFormatSel change.
		set
		{
			fileFormatSelectionProperty.Value = value;

			if (TextureExporter.Instance.ExportFormats != null)
			{
				MyFileFormat = TextureExporter.Instance.ExportFormats[value];

				FileFormatName = MyFileFormat.Extension.ToString();

				UpdateBitDepthAndChannelLists();
			}
			DefaultFormatSel = value;
		}
	}

	/// <summary>
	/// Rebuilds both lists from MyFileFormat and picks new indices. A previous channel layout or
	/// bit depth that still exists keeps its position. Otherwise channels fall back to index 1 when
	/// the list has more than one entry, else 0, and bit depth falls back to 0. Example: a
	/// three-entry channel list lacking the old layout gives index 1; a one-entry list gives 0.
	/// </summary>
	void UpdateBitDepthAndChannelLists()
	{
		//harvest these values
		string prevUsedChannel = UsedChannels;
		string prevBitDepth = BitDepthName;

		// These setters do not touch UsedChannels or BitDepthName, so the values captured above
		// are still the previous choices.
		UsedChannelsList = MyFileFormat.ChannelsList();
		BitDepthsList = MyFileFormat.BitDepthList();

		int newUsedChanSel = 0;
		int newBitDepthSel = 0;

		//channels
		if (UsedChannelsList.Contains(prevUsedChannel))
		{
			newUsedChanSel = UsedChannelsList.IndexOf(prevUsedChannel);
		}
		else if (UsedChannelsList.Count > 1)
		{
			//channels
			newUsedChanSel = 1;
		}

		//bit depth
		if (BitDepthsList.Contains(prevBitDepth))
		{
			newBitDepthSel = BitDepthsList.IndexOf(prevBitDepth);
		}

		// Only the selection indices change here; UsedChannels itself is not reassigned, so the
		// channels' Used flags stay as they were.
		UsedChannelsSelection = newUsedChanSel;
		BitDepthSelection = newBitDepthSel;
		//do not change read/write choice if the blockDataChanges is called, just preserve prev.
		if(TextureExporter.Instance.BlockDataChanges == false)
		{
			BitDepthName = BitDepthsList[BitDepthSelection];	//this will override read/write
		}
	}

	//this config is used as an output in XML serialized file. There is no reason to serialize
	//percentages statuses and button status so we create this function that creates a
	//special output config with what should be serialized. This will reduce the output and quickly help understand the configuration.
	public ExportMapPreset CloneForSave()
	{
		// The clone's setters run before it has any channels, so they only store values. Used
		// channels are then attached by reference, not copied, so later edits to them also show in
		// the clone. Unused channels stay null and are left out of the XML.
		ExportMapPreset newPreset = new ExportMapPreset();
		newPreset.MapName = MapName;
		newPreset.Active = Active;
		newPreset.Foldout = Foldout;
		newPreset.FileFormatName = FileFormatName;
		newPreset.BitDepthName = BitDepthName;
		newPreset.UsedChannels = UsedChannels;

		//serialize channels only if used.
		if(RedChannel.Used)
		{
			newPreset.RedChannel = RedChannel;
		}
		if(GreenChannel.Used)
		{
			newPreset.GreenChannel = GreenChannel;
		}
		if(BlueChannel.Used)
		{
			newPreset.BlueChannel = BlueChannel;
		}
		if(AlphaChannel.Used)
		{
			newPreset.AlphaChannel = AlphaChannel;
		}

		return newPreset;
	}

	public string MapName
	{
		get
		{
			return mapNameProperty.Value;
		}
		set
		{
			mapNameProperty.Value = value;
		}
	}
	public bool Active
	{
		get
		{
			return activeProperty.Value;
		}
		// The exporter's export button is renamed on every change whenever an exporter instance
		// exists.
		set
		{
			activeProperty.Value = value;
			if (TextureExporter.Instance != null)
			{
				TextureExporter.Instance.RenameExportButton();
			}
		}
	}
	public bool Foldout
	{
		get
		{
			return foldoutProperty.Value;
		}
		set
		{
			foldoutProperty.Value = value;
		}
	}
	public string FileFormatName
	{
		get
		{
			return fileFormatNameProperty.Value;
		}
		// Unlike Active, this calls the exporter with no null check, so TextureExporter.Instance
		// must exist whenever this is assigned, including during XML loading and CloneForSave.
		set
		{
			fileFormatNameProperty.Value = value;
			TextureExporter.Instance.EvaluateFormatSelections();
		}
	}
	public string BitDepthName
	{
		get
		{
			return bitDepthNameProperty.Value;
		}
		// Only channels in use take the default gamma for the new bit depth; unused or still-null
		// channels are skipped.
		set
		{
			bitDepthNameProperty.Value = value;

			if (RedChannel != null && RedChannel.Used) RedChannel.SetDefaultGammaForBitDepth(value);
			if (GreenChannel != null && GreenChannel.Used) GreenChannel.SetDefaultGammaForBitDepth(value);
			if (BlueChannel != null && BlueChannel.Used) BlueChannel.SetDefaultGammaForBitDepth(value);
			if (AlphaChannel != null && AlphaChannel.Used) AlphaChannel.SetDefaultGammaForBitDepth(value);

		}
	}
	public string UsedChannels
	{
		get
		{
			return usedChannelsProperty.Value;
		}
		// Recognised layouts are Grayscale (red only), RGB and RGBA; any other string is stored
		// but leaves the channel flags untouched. Null channels are skipped, which is why
		// InitLoadedPreset assigns this again.
		set
		{
			usedChannelsProperty.Value = value;

			switch (value)
			{
					case "Grayscale":
					if (RedChannel != null) RedChannel.Used = true;
					if (GreenChannel != null) GreenChannel.Used = false;
					if (BlueChannel != null) BlueChannel.Used = false;
					if (AlphaChannel != null) AlphaChannel.Used = false;
					if (RedChannel != null) RedChannel.ShortLabel = string.Empty;
					break;
					case "RGB":
					if (RedChannel != null) RedChannel.Used = true;
					if (GreenChannel != null) GreenChannel.Used = true;
					if (BlueChannel != null) BlueChannel.Used = true;
					if (AlphaChannel != null) AlphaChannel.Used = false;
					if (RedChannel != null) RedChannel.ShortLabel = "R";
					break;
					case "RGBA":
					if (RedChannel != null) RedChannel.Used = true;
					if (GreenChannel != null) GreenChannel.Used = true;
					if (BlueChannel != null) BlueChannel.Used = true;
					if (AlphaChannel != null) AlphaChannel.Used = true;
					if (RedChannel != null) RedChannel.ShortLabel = "R";
					break;
					default: break;
			}
		}
	}

	public ExportChannelPreset RedChannel
	{
		get { return redChannelProperty.Value; }
		set
		{
			redChannelProperty.Value = value;
		}
	}
	public ExportChannelPreset GreenChannel
	{
		get { return greenChannelProperty.Value; }
		set
		{
			greenChannelProperty.Value = value;
		}
	}
	public ExportChannelPreset BlueChannel
	{
		get { return blueChannelProperty.Value; }
		set
		{
			blueChannelProperty.Value = value;
		}
	}
	public ExportChannelPreset AlphaChannel
	{
		get { return alphaChannelProperty.Value; }
		set
		{
			alphaChannelProperty.Value = value;
		}
	}
	/// <summary>
	/// Filled by UpdateBitDepthAndChannelLists from the selected format; InitNewPreset indexes it
	/// by BitDepthSelection.
	/// </summary>
	[XmlIgnoreAttribute]
	public List<string> BitDepthsList
	{
		get
		{
			return bitDepthsListProperty.Value;
		}
		set
		{
			bitDepthsListProperty.Value = value;
		}
	}
}
