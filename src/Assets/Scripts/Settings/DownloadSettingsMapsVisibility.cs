/*
 * Holds nine bindable show flags, one per texture map, each a public accessor over a private
 * Property<bool> so both the UI bindings and the XML serializer see the same value. Save writes
 * all nine to an indented UTF-8 XML file under the root MapsVisibility, and Load or LoadFromText
 * read them back with DTD processing prohibited. There is no version attribute and no check before
 * deserializing, unlike the maps settings.
 */
using Slash.Unity.DataBind.Core.Data;
using Slash.Unity.DataBind.Core.Presentation;
using System.IO;
using System.Text;
using System.Xml.Serialization;

namespace Assets.Scripts.Settings
{
    /// <summary>
    /// Deserialize accepts only a root element named MapsVisibility.
    /// </summary>
    [XmlRoot("MapsVisibility")]
    public class DownloadSettingsMapsVisibility : Context
    {
        /// <summary>
        /// No constructor assigns these, so a new instance and any element missing from the XML
        /// leave them at the initial value of Property&lt;bool&gt;. No accessor is XmlIgnore, so
        /// all nine flags are written on save.
        /// </summary>
        private readonly Property<bool> showAlbedoProperty = new Property<bool>();
        private readonly Property<bool> showCavityProperty = new Property<bool>();
        private readonly Property<bool> showGlossProperty = new Property<bool>();
        private readonly Property<bool> showRoughnessProperty = new Property<bool>();
        private readonly Property<bool> showNormalMapProperty = new Property<bool>();
        private readonly Property<bool> showDisplacementProperty = new Property<bool>();
        private readonly Property<bool> showAOProperty = new Property<bool>();
        private readonly Property<bool> showSpecularProperty = new Property<bool>();
        private readonly Property<bool> showMetalnessProperty = new Property<bool>();

        public bool ShowAlbedo {
            get { return showAlbedoProperty.Value; }
            set { showAlbedoProperty.Value = value; }
        }
        public bool ShowCavity {
            get { return showCavityProperty.Value; }
            set { showCavityProperty.Value = value; }
        }
        public bool ShowGloss {
            get { return showGlossProperty.Value; }
            set { showGlossProperty.Value = value; }
        }
        public bool ShowRoughness {
            get { return showRoughnessProperty.Value; }
            set { showRoughnessProperty.Value = value; }
        }
        public bool ShowNormalMap {
            get { return showNormalMapProperty.Value; }
            set { showNormalMapProperty.Value = value; }
        }
        public bool ShowDisplacement {
            get { return showDisplacementProperty.Value; }
            set { showDisplacementProperty.Value = value; }
        }
        public bool ShowAO {
            get { return showAOProperty.Value; }
            set { showAOProperty.Value = value; }
        }
        public bool ShowSpecular {
            get { return showSpecularProperty.Value; }
            set { showSpecularProperty.Value = value; }
        }
        public bool ShowMetalness {
            get { return showMetalnessProperty.Value; }
            set { showMetalnessProperty.Value = value; }
        }

        /// <summary>
        /// Writes name plus ".xml" under path, replacing any existing file with that name.
        /// </summary>
        public void Save(string path, string name) {
            System.Xml.Serialization.XmlSerializer formatter =
                new System.Xml.Serialization.XmlSerializer(typeof(DownloadSettingsMapsVisibility));

            using (FileStream fs = new FileStream(System.IO.Path.Combine(path, name + ".xml"), FileMode.Create)) {
                System.Xml.XmlWriterSettings settings = new System.Xml.XmlWriterSettings() {
                    Indent = true
                };

                // Use the Encoding property to specify the encoding  
                // that you used to store the string as a byte array. 
                settings.Encoding = Encoding.UTF8;

                System.Xml.XmlWriter xmlWriter = System.Xml.XmlWriter.Create(fs, settings);
                formatter.Serialize(xmlWriter, this);
            }
        }

        /// <summary>
        /// Deserializes directly with no version check; a missing file throws from the FileStream,
        /// and a DOCTYPE in the file throws XmlException.
        /// </summary>
        public static DownloadSettingsMapsVisibility Load(string path) {
            System.Xml.Serialization.XmlSerializer formatter =
                 new System.Xml.Serialization.XmlSerializer(typeof(DownloadSettingsMapsVisibility));

            using (FileStream fs = new FileStream(path, FileMode.Open)) {
                System.Xml.XmlReader xmlReader = System.Xml.XmlReader.Create(fs, new System.Xml.XmlReaderSettings { DtdProcessing = System.Xml.DtdProcessing.Prohibit });
                return formatter.Deserialize(xmlReader) as DownloadSettingsMapsVisibility;
            }
        }

        /// <summary>
        /// Parses the string the same way Load parses a file; empty or malformed text throws from
        /// Deserialize.
        /// </summary>
        public static DownloadSettingsMapsVisibility LoadFromText(string text) {
            System.Xml.Serialization.XmlSerializer formatter =
                 new System.Xml.Serialization.XmlSerializer(typeof(DownloadSettingsMapsVisibility));

            TextReader textReader = new StringReader(text);
            System.Xml.XmlReader xmlReader = System.Xml.XmlReader.Create(textReader, new System.Xml.XmlReaderSettings { DtdProcessing = System.Xml.DtdProcessing.Prohibit });
            return formatter.Deserialize(xmlReader) as DownloadSettingsMapsVisibility;
        }
    }
}
