/*
 * Serializes the whole export setup to and from XML: a mixer version string, a preset version
 * number, the workflow name and one ExportMapPreset per map. CurrentExportPreset snapshots the
 * exporter's maps through CloneForSave, Save writes the result to disk, and Load or LoadFromText
 * read it back as the same slimmer saved form of each map.
 */
using System;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using UnityEngine;

[XmlRootAttribute("ExportPreset")]
public class ExportPreset
{
	/// <summary>
	/// Written into PresetVersion of every preset built by CurrentExportPreset.
	/// </summary>
	public const int CurrentSupportedVersion = 1;
	
	public string MixerVersion;

	[XmlAttribute]
	public float PresetVersion;	//the XML output preset version.

	public string Workflow;

	[XmlArrayAttribute("Maps")]
	[XmlArrayItemAttribute("ExportMapPreset")]
	public ExportMapPreset[] Maps;


	/// <summary>
	/// Writes indented UTF-8 XML to a file named name plus .xml under path; FileMode.Create
	/// overwrites any existing file of that name.
	/// </summary>
	public void Save(string name, string path)
	{
		XmlSerializer serializer = new XmlSerializer(typeof(ExportPreset));

		using (FileStream fileStream = new FileStream(Path.Combine(path,name+ ".xml"), FileMode.Create))
		{
			XmlWriterSettings settings = new XmlWriterSettings { Indent = true };
			settings.Encoding = Encoding.UTF8;
			XmlWriter xmlWriter = XmlWriter.Create(fileStream, settings);

			serializer.Serialize(xmlWriter, this);
		}
	}

	public static ExportPreset CurrentExportPreset()
	{
		ExportPreset newPreset = new ExportPreset();

		//init two info params for serialized XML output
		newPreset.MixerVersion = Singleton<MixerManager>.Instance.versionNumber.ToString();	//Mixer Version
		newPreset.PresetVersion = CurrentSupportedVersion;		//Info file version

		//determine the workflow type at file on disk
		newPreset.Workflow = (Mixer.UsingMetalnessWorkflow) ? "Metalness" : "Specular";

		Debug.Log(string.Format("Creating export preset. Mixer version {0}, preset version {1}.", newPreset.MixerVersion, newPreset.PresetVersion));

		//now create Preset configs
		ExportMapPreset[] newMaps = new ExportMapPreset[TextureExporter.Instance.AllMaps.Count];

		// Map order in the file follows the exporter's AllMaps order, one entry per map.
		for (int i = 0; i < newMaps.Length; i++)
		{
			newMaps[i] = TextureExporter.Instance.AllMaps[i].Settings.CloneForSave();
		}

		newPreset.Maps = newMaps;

		return newPreset;
	} 

	public static ExportPreset Load(string path)
	{
		XmlSerializer serializer = new XmlSerializer(typeof(ExportPreset));
		// DTD processing is prohibited and no resolver is set, so the reader fetches no external
		// entities or documents. Malformed XML makes Deserialize throw InvalidOperationException.
		XmlReaderSettings readerSettings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
		using (FileStream fileStream = new FileStream(path, FileMode.Open))
		using (XmlReader xmlReader = XmlReader.Create(fileStream, readerSettings))
		{
			return serializer.Deserialize(xmlReader) as ExportPreset;
		}
	}

	/// <summary>
	/// Uses the same reader settings as Load, but parses an in-memory string.
	/// </summary>
	public static ExportPreset LoadFromText(string text)
	{
		XmlSerializer serializer = new XmlSerializer(typeof(ExportPreset));
		XmlReaderSettings readerSettings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
		return serializer.Deserialize(XmlReader.Create(new StringReader(text), readerSettings)) as ExportPreset;
	}
}
