/*
 * Holds the per-map download choices as bindable values: for each texture map, a flag saying
 * whether it is selected and an int holding its format dropdown index, plus a brush pair and a set
 * of availability flags. Every public accessor reads or writes the Value of a private Property<T>,
 * so the UI and the XML serializer go through the same storage. Save writes the public,
 * non-ignored members to an indented UTF-8 XML file. Load first checks that the root element
 * carries a PresetVersion attribute, then deserializes the file, while LoadFromText deserializes a
 * string with no version check. Members marked XmlIgnore are never written, so a loaded instance
 * keeps the constructor's values for them.
 */
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using Slash.Unity.DataBind.Core.Data;
using Slash.Unity.DataBind.Core.Presentation;

namespace Assets.Scripts.Settings {
    /// <summary>
    /// The root element must be named DownloadSettingsMaps for Deserialize to accept a document; a
    /// different root name makes it throw InvalidOperationException.
    /// </summary>
    [XmlRoot("DownloadSettingsMaps")]
    public class DownloadSettingsMaps : Context {
        /// <summary>
        /// Serialized as an attribute on the root element rather than as a child element, which
        /// lets Load read it with a plain XmlReader before running the serializer. Load only checks
        /// that the attribute is present and non-empty and never compares its value; a non-integer
        /// value such as "abc" passes that check but fails later in Deserialize.
        /// </summary>
        [XmlAttribute]
        public int PresetVersion = 1;

        //actual variables
        private readonly Property<bool> isDiffuseSelectedProperty = new Property<bool>();
        /// <summary>
        /// Each map uses two fields, a selected flag and a format dropdown index. Each field is
        /// named after its public accessor with a lowercase first letter and a Property suffix
        /// (aOFormatDropdownSelectionProperty goes with AOFormatDropdownSelection), which is how
        /// Data Bind contexts pair them, so rename both sides together.
        /// </summary>
        private readonly Property<int> diffuseFormatDropdownSelectionProperty = new Property<int>();

        private readonly Property<bool> isAlbedoSelectedProperty = new Property<bool>();
        private readonly Property<int> albedoFormatDropdownSelectionProperty = new Property<int>();

        private readonly Property<bool> isCavitySelectedProperty = new Property<bool>();
        private readonly Property<int> cavityFormatDropdownSelectionProperty = new Property<int>();

        private readonly Property<bool> isGlossSelectedProperty = new Property<bool>();
        private readonly Property<int> glossFormatDropdownSelectionProperty = new Property<int>();

        private readonly Property<bool> isRoughnessSelectedProperty = new Property<bool>();
        private readonly Property<int> roughnessFormatDropdownSelectionProperty = new Property<int>();

        /// <summary>
        /// The selected flag for this pair is XmlIgnore on its accessor, so only the format index
        /// is persisted.
        /// </summary>
        private readonly Property<bool> isNormalMapSelectedProperty = new Property<bool>();
        private readonly Property<int> normalFormatDropdownSelectionProperty = new Property<int>();

        /// <summary>
        /// As with the normal map, only the format index of this pair reaches the XML.
        /// </summary>
        private readonly Property<bool> isDisplacementSelectedProperty = new Property<bool>();
        private readonly Property<int> displacementFormatDropdownSelectionProperty = new Property<int>();

        private readonly Property<bool> isAOSelectedProperty = new Property<bool>();
        private readonly Property<int> aOFormatDropdownSelectionProperty = new Property<int>();

        private readonly Property<bool> isSpecularSelectedProperty = new Property<bool>();
        private readonly Property<int> specularFormatDropdownSelectionProperty = new Property<int>();

        /// <summary>
        /// The constructor assigns neither of these two, so a new instance leaves them at the
        /// initial value of Property&lt;T&gt;.
        /// </summary>
        private readonly Property<bool> isMetalnessSelectedProperty = new Property<bool>();
        private readonly Property<int> metalnessFormatDropdownSelectionProperty = new Property<int>();

        private readonly Property<bool> isOpacitySelectedProperty = new Property<bool>();
        private readonly Property<int> opacityFormatDropdownSelectionProperty = new Property<int>();

        /// <summary>
        /// Brush has a selected flag and a format but no availability flag, unlike the eleven maps
        /// listed below.
        /// </summary>
        private readonly Property<bool> isBrushSelectedProperty = new Property<bool>();
        private readonly Property<int> brushFormatDropdownSelectionProperty = new Property<int>();

        //availability
        private readonly Property<bool> isDiffuseAvailableProperty = new Property<bool>();
        /// <summary>
        /// All availability accessors are XmlIgnore, so these flags are never saved and are false
        /// after any load until the caller sets them.
        /// </summary>
        private readonly Property<bool> isAlbedoAvailableProperty = new Property<bool>();
        private readonly Property<bool> isAOAvailableProperty = new Property<bool>();
        private readonly Property<bool> isSpecularAvailableProperty = new Property<bool>();
        private readonly Property<bool> isMetalnessAvailableProperty = new Property<bool>();
        private readonly Property<bool> isNormalAvailableProperty = new Property<bool>();
        private readonly Property<bool> isGlossAvailableProperty = new Property<bool>();
        private readonly Property<bool> isRoughnessAvailableProperty = new Property<bool>();
        private readonly Property<bool> isOpacityAvailableProperty = new Property<bool>();
        private readonly Property<bool> isCavityAvailableProperty = new Property<bool>();
        private readonly Property<bool> isDisplacementAvailableProperty = new Property<bool>();

        /// <summary>
        /// XmlSerializer runs this parameterless constructor before applying the XML, so these
        /// values become the result for any element missing from the file and for every ignored
        /// member.
        /// </summary>
        public DownloadSettingsMaps() {
            isDiffuseSelectedProperty.Value = true;
            diffuseFormatDropdownSelectionProperty.Value = 0;

            isAlbedoSelectedProperty.Value = true;
            albedoFormatDropdownSelectionProperty.Value = 0;

            isCavitySelectedProperty.Value = true;
            cavityFormatDropdownSelectionProperty.Value = 0;

            isGlossSelectedProperty.Value = true;
            glossFormatDropdownSelectionProperty.Value = 0;

            isRoughnessSelectedProperty.Value = true;
            roughnessFormatDropdownSelectionProperty.Value = 0;

            isNormalMapSelectedProperty.Value = true;
            normalFormatDropdownSelectionProperty.Value = 0;

            isDisplacementSelectedProperty.Value = true;
            // Displacement is the only map whose format defaults to index 1; every other assigned
            // format starts at 0.
            displacementFormatDropdownSelectionProperty.Value = 1;

            isOpacitySelectedProperty.Value = true;
            opacityFormatDropdownSelectionProperty.Value = 0;

            isAOSelectedProperty.Value = true;
            aOFormatDropdownSelectionProperty.Value = 0;

            isSpecularSelectedProperty.Value = true;
            specularFormatDropdownSelectionProperty.Value = 0;

            // Brush is the only map left unselected by default.
            isBrushSelectedProperty.Value = false;
            brushFormatDropdownSelectionProperty.Value = 0;

            //default availability
            isAlbedoAvailableProperty.Value = false;
            // Starting every map as unavailable means a map counts as available only after code
            // outside this class turns it on.
            isAOAvailableProperty.Value = false;
            isDiffuseAvailableProperty.Value = false;
            isSpecularAvailableProperty.Value = false;
            isNormalAvailableProperty.Value = false;
            isGlossAvailableProperty.Value = false;
            isOpacityAvailableProperty.Value = false;
            isRoughnessAvailableProperty.Value = false;
            isMetalnessAvailableProperty.Value = false;
            isCavityAvailableProperty.Value = false;
            isDisplacementAvailableProperty.Value = false;
        }

        // ==============    accessors

        public bool IsAlbedoSelected {
            get {
                return isAlbedoSelectedProperty.Value;
            }
            set {
                isAlbedoSelectedProperty.Value = value;
            }
        }

        /// <summary>
        /// Format setters accept any int; nothing here clamps the index to the dropdown's entry
        /// count.
        /// </summary>
        public int AlbedoFormatDropdownSelection {
            get {
                return albedoFormatDropdownSelectionProperty.Value;
            }
            set {
                albedoFormatDropdownSelectionProperty.Value = value;
            }
        }

        public bool IsDiffuseSelected {
            get {
                return isDiffuseSelectedProperty.Value;
            }
            set {
                isDiffuseSelectedProperty.Value = value;
            }
        }

        public int DiffuseFormatDropdownSelection {
            get {
                return diffuseFormatDropdownSelectionProperty.Value;
            }
            set {
                diffuseFormatDropdownSelectionProperty.Value = value;
            }
        }

        public bool IsCavitySelected {
            get {
                return isCavitySelectedProperty.Value;
            }
            set {
                isCavitySelectedProperty.Value = value;
            }
        }

        public int CavityFormatDropdownSelection {
            get {
                return cavityFormatDropdownSelectionProperty.Value;
            }
            set {
                cavityFormatDropdownSelectionProperty.Value = value;
            }
        }

        public bool IsGlossSelected {
            get {
                return isGlossSelectedProperty.Value;
            }
            set {
                isGlossSelectedProperty.Value = value;
            }
        }

        public int GlossFormatDropdownSelection {
            get {
                return glossFormatDropdownSelectionProperty.Value;
            }
            set {
                glossFormatDropdownSelectionProperty.Value = value;
            }
        }

        public bool IsRoughnessSelected {
            get {
                return isRoughnessSelectedProperty.Value;
            }
            set {
                isRoughnessSelectedProperty.Value = value;
            }
        }

        public int RoughnessFormatDropdownSelection {
            get {
                return roughnessFormatDropdownSelectionProperty.Value;
            }
            set {
                roughnessFormatDropdownSelectionProperty.Value = value;
            }
        }

        /// <summary>
        /// Never written to the file, so after Load or LoadFromText this is always the
        /// constructor's true.
        /// </summary>
        [XmlIgnore]
        public bool IsNormalMapSelected {
            get {
                return isNormalMapSelectedProperty.Value;
            }
            set {
                isNormalMapSelectedProperty.Value = value;
            }
        }

        public int NormalFormatDropdownSelection {
            get {
                return normalFormatDropdownSelectionProperty.Value;
            }
            set {
                normalFormatDropdownSelectionProperty.Value = value;
            }
        }

        /// <summary>
        /// Never written to the file, so a loaded instance always reports displacement as selected,
        /// as set in the constructor.
        /// </summary>
        [XmlIgnore]
        public bool IsDisplacementSelected {
            get {
                return isDisplacementSelectedProperty.Value;
            }
            set {
                isDisplacementSelectedProperty.Value = value;
            }
        }

        public int DisplacementFormatDropdownSelection {
            get {
                return displacementFormatDropdownSelectionProperty.Value;
            }
            set {
                displacementFormatDropdownSelectionProperty.Value = value;
            }
        }

        public bool IsAOSelected {
            get {
                return isAOSelectedProperty.Value;
            }
            set {
                isAOSelectedProperty.Value = value;
            }
        }

        public int AOFormatDropdownSelection {
            get {
                return aOFormatDropdownSelectionProperty.Value;
            }
            set {
                aOFormatDropdownSelectionProperty.Value = value;
            }
        }

        public bool IsSpecularSelected {
            get {
                return isSpecularSelectedProperty.Value;
            }
            set {
                isSpecularSelectedProperty.Value = value;
            }
        }

        public int SpecularFormatDropdownSelection {
            get {
                return specularFormatDropdownSelectionProperty.Value;
            }
            set {
                specularFormatDropdownSelectionProperty.Value = value;
            }
        }

        public bool IsMetalnessSelected {
            get {
                return isMetalnessSelectedProperty.Value;
            }
            set {
                isMetalnessSelectedProperty.Value = value;
            }
        }

        public int MetalnessFormatDropdownSelection {
            get {
                return metalnessFormatDropdownSelectionProperty.Value;
            }
            set {
                metalnessFormatDropdownSelectionProperty.Value = value;
            }
        }

        public bool IsOpacitySelected {
            get {
                return isOpacitySelectedProperty.Value;
            }
            set {
                isOpacitySelectedProperty.Value = value;
            }
        }

        public int OpacityFormatDropdownSelection {
            get {
                return opacityFormatDropdownSelectionProperty.Value;
            }
            set {
                opacityFormatDropdownSelectionProperty.Value = value;
            }
        }

        public bool IsBrushSelected {
            get {
                return isBrushSelectedProperty.Value;
            }
            set {
                isBrushSelectedProperty.Value = value;
            }
        }

        public int BrushFormatDropdownSelection {
            get {
                return brushFormatDropdownSelectionProperty.Value;
            }
            set {
                brushFormatDropdownSelectionProperty.Value = value;
            }
        }

        /// <summary>
        /// This and the following availability accessors are excluded from XML, which keeps them
        /// out of saved presets.
        /// </summary>
        [XmlIgnore]
        public bool IsAlbedoAvailable {
            get {
                return isAlbedoAvailableProperty.Value;
            }
            set {
                isAlbedoAvailableProperty.Value = value;
            }
        }

        [XmlIgnore]
        public bool IsAOAvailable {
            get {
                return isAOAvailableProperty.Value;
            }
            set {
                isAOAvailableProperty.Value = value;
            }
        }

        [XmlIgnore]
        public bool IsDiffuseAvailable {
            get {
                return isDiffuseAvailableProperty.Value;
            }
            set {
                isDiffuseAvailableProperty.Value = value;
            }
        }

        [XmlIgnore]
        public bool IsDisplacementAvailable {
            get {
                return isDisplacementAvailableProperty.Value;
            }
            set {
                isDisplacementAvailableProperty.Value = value;
            }
        }

        [XmlIgnore]
        public bool IsCavityAvailable {
            get {
                return isCavityAvailableProperty.Value;
            }
            set {
                isCavityAvailableProperty.Value = value;
            }
        }

        [XmlIgnore]
        public bool IsOpacityAvailable {
            get {
                return isOpacityAvailableProperty.Value;
            }
            set {
                isOpacityAvailableProperty.Value = value;
            }
        }

        [XmlIgnore]
        public bool IsRoughnessAvailable {
            get {
                return isRoughnessAvailableProperty.Value;
            }
            set {
                isRoughnessAvailableProperty.Value = value;
            }
        }

        [XmlIgnore]
        public bool IsGlossAvailable {
            get {
                return isGlossAvailableProperty.Value;
            }
            set {
                isGlossAvailableProperty.Value = value;
            }
        }

        [XmlIgnore]
        public bool IsNormalAvailable {
            get {
                return isNormalAvailableProperty.Value;
            }
            set {
                isNormalAvailableProperty.Value = value;
            }
        }

        [XmlIgnore]
        public bool IsSpecularAvailable {
            get {
                return isSpecularAvailableProperty.Value;
            }
            set {
                isSpecularAvailableProperty.Value = value;
            }
        }

        [XmlIgnore]
        public bool IsMetalnessAvailable {
            get {
                return isMetalnessAvailableProperty.Value;
            }
            set {
                isMetalnessAvailableProperty.Value = value;
            }
        }




        // ==============   serialization

        public void Save(string path, string name) {
            System.Xml.Serialization.XmlSerializer formatter =
                new System.Xml.Serialization.XmlSerializer(typeof (DownloadSettingsMaps));

            // The file name is name plus ".xml" under path, for example path "Presets" and name
            // "Default" give Default.xml inside Presets. FileMode.Create overwrites an existing
            // file of that name instead of failing.
            using (FileStream fs = new FileStream(System.IO.Path.Combine(path, name + ".xml"), FileMode.Create)) {
                XmlWriterSettings settings = new XmlWriterSettings() {
                    Indent = true
                };

                // Use the Encoding property to specify the encoding  
                // that you used to store the string as a byte array. 
                settings.Encoding = Encoding.UTF8;

                // Indented UTF-8 output; serializing this writes PresetVersion as a root attribute
                // followed by one element per saved accessor.
                XmlWriter xmlWriter = XmlWriter.Create(fs, settings);
                formatter.Serialize(xmlWriter, this);
            }
        }

        /// <summary>
        /// Reads the file twice: a light pass to confirm the version attribute exists, then a full
        /// deserialization. A missing file makes the first XmlReader.Create throw before any
        /// version check.
        /// </summary>
        public static DownloadSettingsMaps Load(string path) {
            string versionString = string.Empty;
            XmlReaderSettings settings = new XmlReaderSettings();

            // XmlReader will skip past whitespace nodes in the source document and move directly to the first element.    
            settings.IgnoreWhitespace = true;
            using (XmlReader reader = XmlReader.Create(path, settings)) {
                // MoveToContent skips the XML declaration, comments and processing instructions;
                // if no element follows, versionString stays empty and the check below throws.
                if (reader.MoveToContent() == XmlNodeType.Element) {
                    // GetAttribute returns null when the attribute is absent, which
                    // string.IsNullOrEmpty also catches.
                    versionString = reader.GetAttribute("PresetVersion");
                }
            }

            // An empty or absent version stops the load here, so a file without PresetVersion
            // never reaches Deserialize.
            if (string.IsNullOrEmpty(versionString)) {
                throw new System.Exception("Empty version for DownloadSettingsMaps");
            }

            System.Xml.Serialization.XmlSerializer formatter =
                 new System.Xml.Serialization.XmlSerializer(typeof(DownloadSettingsMaps));

            // The file is opened a second time because the first reader has already been disposed.
            using (FileStream fs = new FileStream(path, FileMode.Open)) {
                // With DTD processing prohibited, a document containing a DOCTYPE makes the reader
                // throw XmlException rather than load.
                XmlReader xmlReader = XmlReader.Create(fs, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit });
                return formatter.Deserialize(xmlReader) as DownloadSettingsMaps;
            }
        }

        /// <summary>
        /// Unlike Load, this skips the PresetVersion check, so text without the attribute still
        /// deserializes and PresetVersion keeps its field default of 1.
        /// </summary>
        public static DownloadSettingsMaps LoadFromText(string text) {
            System.Xml.Serialization.XmlSerializer formatter =
                 new System.Xml.Serialization.XmlSerializer(typeof(DownloadSettingsMaps));

            TextReader textReader = new StringReader(text);
            // Same DTD prohibition as Load; malformed or empty text throws from Deserialize.
            XmlReader xmlReader = XmlReader.Create(textReader, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit });
            return formatter.Deserialize(xmlReader) as DownloadSettingsMaps;
        }
    }
}
