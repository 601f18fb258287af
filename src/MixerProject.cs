/*
 * Represents a saved mix project as one XML document holding project settings, export options, the
 * base layer context and the array of LayerPresets. Save first copies the current version, time,
 * workflow, and base-layer and mixer indices from live scene objects into the fields, then
 * serializes the whole object. Load checks the root PresetVersion attribute, deserializes, and
 * records where the file came from. Unlike the layer classes it is a plain class with public
 * fields, not a binding Context.
 */
using Slash.Unity.DataBind.Core.Data;
using System;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using UnityEngine;

[XmlRoot("MixerProject")]
public class MixerProject
{
    /// Project data
    ///
    public string MixerVersion;
    public DateTime SaveTime;
    public bool AutoSave;
    public int PBRWorkflow;
    public int GroundSizeIndex;
    public int WorkingResolution;
    public int TesselationIndex;
    public int ExportResolution;
    public string ExportPath;
    public bool ExportToSubfolder;
    public bool PutResolutionInNames;
    public string FoundPath;
    [XmlArray("Layers")]
    [XmlArrayItem("LayerPreset")]
    public LayerPreset[] Layers;
    public ExportPreset ExportMaps;
    public SaveAsSurfacePreset SASPreset;
    [XmlElement("BaseLayer")]
    public BaseLayerUIContext baseLayerUIContext;
    [XmlAttribute]
    public int PresetVersion = 1;
    public string ProjectName = "Untitled";

    public void Save(string path, bool autoSave)
    {
        this.MixerVersion = Singleton<MixerManager>.Instance.versionNumber.ToString();
        this.AutoSave = autoSave;
        this.SaveTime = System.DateTime.Now;
        // The workflow is stored as an int: 1 for metalness, 0 for specular.
        this.PBRWorkflow = Mixer.UsingMetalnessWorkflow ? 1 : 0;
        this.baseLayerUIContext = BaseLayer.Instance.UIContext;
        // Requires a Mixer in the loaded scene, because FindObjectOfType returns null otherwise
        // and the next line throws.
        Mixer mixer = UnityEngine.Object.FindObjectOfType<Mixer>();
        this.WorkingResolution = mixer.CurrentWorkResIndex;
        BaseLayer baseLayer = BaseLayer.Instance;
        this.TesselationIndex = baseLayer.TesselationIndex;
        this.GroundSizeIndex = baseLayer.GroundSizeIndex;
        Debug.Log("Saving " + path);
        XmlSerializer serializer = new XmlSerializer(typeof(MixerProject));
        using ( FileStream stream = new FileStream(path, FileMode.Create) )
        {
            XmlWriterSettings settings = new XmlWriterSettings { Indent = true };
            settings.Encoding = Encoding.UTF8;
            XmlWriter writer = XmlWriter.Create(stream, settings);
            serializer.Serialize(writer, this);
        }
    }

    /// <summary>
    /// Throws if the root has no PresetVersion attribute. After deserializing it overwrites
    /// FoundPath and ProjectName, replacing any saved values for those fields; for example, a path
    /// ending in Rock.xml gives ProjectName Rock.
    /// </summary>
    public static MixerProject Load( string path )
    {
        string version = string.Empty;
        XmlReaderSettings settings = new XmlReaderSettings();
        settings.IgnoreWhitespace = true;
        using ( XmlReader reader = XmlReader.Create(path, settings) )
        {
            if(reader.MoveToContent() == XmlNodeType.Element) 
            {
                version = reader.GetAttribute("PresetVersion");
                Debug.Log("Loading mix of version: " + version);
            }
        }

        if(string.IsNullOrEmpty(version))
        {
            throw new System.Exception("Empty version for MixerProject");
        }

        XmlSerializer serializer = new XmlSerializer(typeof(MixerProject));
        using ( FileStream stream = new FileStream(path, FileMode.Open) )
        {
            MixerProject mix = serializer.Deserialize(stream) as MixerProject;
            mix.FoundPath = path;
            mix.ProjectName = Path.GetFileNameWithoutExtension(path);
            return mix;
        }
    }

    /// <summary>
    /// This method is private, sets neither FoundPath nor ProjectName, and checks no version.
    /// </summary>
    static MixerProject LoadFromText( string text )
    {
        XmlSerializer serializer = new XmlSerializer(typeof(MixerProject));
        return serializer.Deserialize(new StringReader(text)) as MixerProject;
    }
}
