/*
 * Describes one output channel of an export preset as a data-bound context: which content it
 * carries, its gamma choice, whether it is used, and content-specific settings objects.
 * EvaluateContentType reads ContentName to decide which of the displacement, normal and value
 * settings exist, sets the flags the UI binds to, and clears the other settings. ToChannelData
 * turns the preset into a ChannelData for export, and SetDefaultGammaForBitDepth picks a gamma for
 * a bit depth. Only ContentName, GammaSelection and the settings objects go to XML; the UI flags,
 * ContentSelection and Used are ignored.
 */
using System.Collections.Generic;
using System.Xml.Serialization;
using Slash.Unity.DataBind.Core.Data;

[XmlRootAttribute("ExportChannelPreset")]
public class ExportChannelPreset : Context {
    // Add a Context property.
    public string ContentName;
    private readonly Property<ExportChannelDisplacementSettings> displacementSettingsProperty = new Property<ExportChannelDisplacementSettings>();
    private readonly Property<ExportChannelNormalSettings> normalSettingsProperty = new Property<ExportChannelNormalSettings>();
    private readonly Property<ExportChannelValueSettings> valueSettingsProperty = new Property<ExportChannelValueSettings>();
    private readonly Property<string> shortLabelProperty = new Property<string>();
    private readonly Property<int> contentSelectionProperty = new Property<int>();
    private readonly Property<int> gammaSelectionProperty = new Property<int>();
    private readonly Property<bool> usedProperty = new Property<bool>();
    private readonly Property<bool> showContentSettingsProperty = new Property<bool>();
    private readonly Property<bool> isDisplacementProperty = new Property<bool>();
    private readonly Property<bool> isNormalProperty = new Property<bool>();
    private readonly Property<bool> isCustomValueProperty = new Property<bool>();
    /// <summary>
    /// Names offered for content selection, rebuilt by PopulateContentSelectionList.
    /// </summary>
    private readonly Property<List<string>> contentSelectionListProperty = new Property<List<string>>();
    /// <summary>
    /// Sets default values. Need to call this for each preset before the UI is initiealized, otherwise some UI selections will be faulty.
    /// </summary>
    public ExportChannelPreset()
    {
        PopulateContentSelectionList();
    }

    /// <summary>
    /// Creates the list of content names that we can select from.
    /// </summary>
    public void PopulateContentSelectionList()
    {
        // The list depends on Mixer.UsingMetalnessWorkflow at the moment of the call, so after the
        // workflow changes it must be rebuilt by calling this again.
        ContentSelectionList = Mixer.UsingMetalnessWorkflow ? ChannelData.NamesFromChannelData(TextureExporter.Instance.MetalnessWorkflowChannels) : ChannelData.NamesFromChannelData(TextureExporter.Instance.SpecularWorkflowChannels);
    }

    public ChannelData ToChannelData()
    {
        // ContentSelection is mapped to a ChannelData by index, and the preset's gamma and used
        // flag are then written onto it.
        ChannelData channelData = TextureExporter.Instance.ChannelDataFromIndex(ContentSelection);
        channelData.GammaSelection = GammaSelection;
        channelData.Used = Used;
        // Only settings objects that exist are copied; after EvaluateContentType at most one of
        // the three is non-null, so only that content type's fields are set.
        if (ValueSettings != null)
        {
            channelData.CustomValue = ValueSettings.Value;
        }
        if (DisplacementSettings != null)
        {
            // Normalize maps to NormalizeBrightness, Range to DisplacementZeroToOneRange and
            // Center to ReCenter.
            channelData.NormalizeBrightness = DisplacementSettings.Normalize;
            channelData.DisplacementZeroToOneRange = DisplacementSettings.Range;
            channelData.ReCenter = DisplacementSettings.Center;
        }

        return channelData;
    }

    public ExportChannelDisplacementSettings DisplacementSettings
    {
        get { return this.displacementSettingsProperty.Value; }
        set { this.displacementSettingsProperty.Value = value; }
    }
    public ExportChannelNormalSettings NormalSettings
    {
        get { return this.normalSettingsProperty.Value; }
        set { this.normalSettingsProperty.Value = value; }
    }
    public ExportChannelValueSettings ValueSettings
    {
        get { return this.valueSettingsProperty.Value; }
        set { this.valueSettingsProperty.Value = value; }
    }

    /// <summary>
    /// UI-only flags derived in EvaluateContentType; XmlIgnore keeps them out of saved presets.
    /// </summary>
    [XmlIgnore]
    public bool ShowContentSettings
    {
        get { return this.showContentSettingsProperty.Value; }
        set { this.showContentSettingsProperty.Value = value; }
    }
    [XmlIgnore]
    public bool IsDisplacement
    {
        get { return this.isDisplacementProperty.Value; }
        set { this.isDisplacementProperty.Value = value; }
    }
    [XmlIgnore]
    public bool IsNormal
    {
        get { return this.isNormalProperty.Value; }
        set { this.isNormalProperty.Value = value; }
    }
    [XmlIgnore]
    public bool IsCustomValue
    {
        get { return this.isCustomValueProperty.Value; }
        set { this.isCustomValueProperty.Value = value; }
    }
    [XmlIgnore]
    public List<string> ContentSelectionList
    {
        get { return this.contentSelectionListProperty.Value; }
        set { this.contentSelectionListProperty.Value = value; }
    }
    [XmlIgnore]
    public string ShortLabel
    {
        get { return this.shortLabelProperty.Value; }
        set { this.shortLabelProperty.Value = value; }
    }
    [XmlIgnore]
    public int ContentSelection
    {
        get { return this.contentSelectionProperty.Value; }
        set
        {
            this.contentSelectionProperty.Value = value;
            // Index 0 counts as the custom value entry: setting 0 turns IsCustomValue on and any
            // other index turns it off, overriding what EvaluateContentType set.
            IsCustomValue = value == 0;
        }
    }
    public int GammaSelection
    {
        get { return this.gammaSelectionProperty.Value; }
        set { this.gammaSelectionProperty.Value = value; }
    }
    [XmlIgnore]
    public bool Used
    {
        get { return this.usedProperty.Value; }
        set { this.usedProperty.Value = value; }
    }

    /// <summary>
    /// Adds the custom configurations per channel
    /// </summary>
    public void EvaluateContentType()
    {
        // Each branch creates its settings object only if it is missing, so loaded values such as
        // a saved Range survive, and nulls the other two. Example: "Normal Y" gets NormalSettings,
        // IsNormal and ShowContentSettings true, and no displacement or value settings.
        if (ContentName == "Value")
        {
            if (ValueSettings == null)
            {
                ValueSettings = new ExportChannelValueSettings();
            }

            IsNormal = false;
            IsCustomValue = true;
            IsDisplacement = false;
            // Only the displacement and normal branches turn ShowContentSettings on.
            ShowContentSettings = false;
            DisplacementSettings = null;
            NormalSettings = null;
        }
        else if (ContentName == "Displacement")
        {
            if (DisplacementSettings == null)
            {
                DisplacementSettings = new ExportChannelDisplacementSettings();
            }
            IsNormal = false;
            IsDisplacement = true;
            IsCustomValue = false;
            ShowContentSettings = true;
            ValueSettings = null;
            NormalSettings = null;
        }
        else if (ContentName == "Normal X" || ContentName == "Normal Y" || ContentName == "Normal Z")
        {
            if (NormalSettings == null)
            {
                NormalSettings = new ExportChannelNormalSettings();
            }

            IsNormal = true;
            IsDisplacement = false;
            IsCustomValue = false;
            ShowContentSettings = true;
            ValueSettings = null;
            DisplacementSettings = null;
        }
        else
        {
            IsNormal = false;
            IsDisplacement = false;
            IsCustomValue = false;
            ShowContentSettings = false;
            NormalSettings = null;
            ValueSettings = null;
            DisplacementSettings = null;
        }
    }

    /// <summary>
    /// Automatically selects the correct gamma curve for the selected bit depth.
    /// </summary>
    /// <param name="bitDepth"></param>
    public void SetDefaultGammaForBitDepth(string bitDepth)
    {
        // While TextureExporter.Instance.BlockDataChanges is set, GammaSelection is left
        // unchanged.
        if (!TextureExporter.Instance.BlockDataChanges)
        {
            ChannelData channelData = TextureExporter.Instance.ChannelDataFromIndex(ContentSelection);
            // Only the exact string "8-bit" takes the content's default gamma; every other bit
            // depth string gets index 1.
            if (bitDepth == "8-bit")
            {
                GammaSelection = channelData.DefaultGammaSelection;
            }
            else
            {
                GammaSelection = 1; //linear
            }
        }
    }
}
