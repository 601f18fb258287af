/*
 * A row keeps its ExportMapPreset and its widgets in step both ways. Initialize repairs each
 * channel's content, Listen wires the widgets once, and Refresh writes the settings back into the
 * widgets and shows only those that apply. A user's change runs through Edit, which applies it and
 * then refreshes. Changes made elsewhere are caught in Update by comparing the shown selections
 * with the settings. Export hands the four channels' data, the file path and the parsed bit depth
 * to ChannelPacker.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

/// <summary>
/// One row of the export list (TextureExporter.MapTemplate): an ExportMapPreset and the widgets that edit it,
/// the map's name, format, bit depth and channel layout, and per channel its content and gamma with the
/// content's own settings (custom value, normal invert, displacement range).
/// </summary>
public class ChannelSetup : MonoBehaviour
{
    public InputField NameField;
    public Toggle ActiveToggle;
    public Toggle FoldoutToggle;
    /// <summary>
    /// Holds the channel widgets; shown while the row is folded out.
    /// </summary>
    public GameObject ChannelsPanel;
    public Dropdown FormatDropdown;
    public Dropdown BitDepthDropdown;
    public Dropdown ChannelsDropdown;

    /// <summary>
    /// Per-channel widgets in red, green, blue, alpha order; any may be left unassigned, since
    /// Listen and Show skip missing widgets.
    /// </summary>
    public Text RedLabel, GreenLabel, BlueLabel, AlphaLabel;
    public Dropdown RedContent, GreenContent, BlueContent, AlphaContent;
    public Dropdown RedGamma, GreenGamma, BlueGamma, AlphaGamma;
    public InputField RedValue, GreenValue, BlueValue, AlphaValue;
    public Toggle RedInvert, GreenInvert, BlueInvert, AlphaInvert;
    public Toggle RedCenter, GreenCenter, BlueCenter, AlphaCenter;
    public Toggle RedNormalize, GreenNormalize, BlueNormalize, AlphaNormalize;
    public InputField RedRange, GreenRange, BlueRange, AlphaRange;
    public Text RedNormalizeRange, GreenNormalizeRange, BlueNormalizeRange, AlphaNormalizeRange;

    /// <summary>
    /// Null on the template row, which is never initialised.
    /// </summary>
    public ExportMapPreset Settings { get; private set; }

    // GammaSelection 0 is sRGB, 1 linear.
    static readonly List<string> gammaNames = new List<string> { "sRGB", "Linear" };

    /// <summary>
    /// Built by Listen from the per-channel fields, index i matching Channel(i); Refresh indexes
    /// them, so it cannot run before Listen.
    /// </summary>
    Text[] labels, normalizeRanges;
    Dropdown[] contents, gammas;
    InputField[] values, ranges;
    Toggle[] inverts, centers, normalizes;
    /// <summary>
    /// listening makes listener registration happen once per row; refreshing is set while Refresh
    /// writes widgets, so Edit ignores the change events they fire.
    /// </summary>
    bool listening, refreshing;
    /// <summary>
    /// Selections last written into the dropdowns, compared by Update to spot changes made outside
    /// this row.
    /// </summary>
    int shownFormat, shownBitDepth, shownChannels;

    /// <summary>
    /// A new map: the current default format, RGB, every channel a custom value.
    /// </summary>
    public void Initialize()
    {
        ExportMapPreset preset = new ExportMapPreset();
        preset.InitNewPreset();
        // The layout name is set from the selected layout, so SyncUsedChannels finds the two
        // already matching.
        preset.UsedChannels = preset.UsedChannelsList[preset.UsedChannelsSelection];
        Initialize(preset);
    }

    /// <summary>
    /// Shows the given settings. Channels whose content is not in the workflow's list start as a custom value.
    /// </summary>
    public void Initialize(ExportMapPreset preset)
    {
        Settings = preset;
        for (int i = 0; i < 4; i++)
        {
            ExportChannelPreset channel = Channel(i);
            // Out-of-range selections fall back to content 0; the warning is logged only for used
            // channels, as unused ones are neither shown nor exported with their content.
            if (channel.ContentSelection < 0 || channel.ContentSelection >= channel.ContentSelectionList.Count)
            {
                if (channel.Used)
                {
                    Debug.LogWarning("Export map " + preset.MapName + ": unknown channel content " + channel.ContentName + ", using a value");
                }
                SetContent(channel, 0);
            }
            else if (channel.ContentName == null)
            {
                // A valid selection without a stored name gets its name and settings filled in
                // from the list.
                SetContent(channel, channel.ContentSelection);
            }
        }
        // Listen must come first, because it builds the widget arrays that Refresh indexes.
        Listen();
        Refresh();
    }

    /// <summary>
    /// Writes the map into directory as "<projectName>_[<resolution>_]<MapName>.<format>".
    /// </summary>
    public void Export(string directory, string projectName, BlitLoop loop, bool resolutionInName, Evvezo.ProgressBar progressBar)
    {
        SyncUsedChannels();
        // With resolutionInName false, projectName "Rock" and a map named "Normal", the path
        // becomes directory/Rock_Normal.
        string resolution = resolutionInName ? ResolutionHelper.ResolutionNameFromIndex(loop.ResolutionIndex) + "_" : string.Empty;
        string path = Path.Combine(directory, projectName + "_" + resolution + Settings.MapName);
        // Bit depth names read as "<bits>-bit": "16-bit" is cut before the '-' and parsed to 16,
        // and with no name set 8 is used.
        string bitDepth = Settings.BitDepthName ?? "8-bit";
        ChannelPacker.Instance.Export(Data(Settings.RedChannel), Data(Settings.GreenChannel), Data(Settings.BlueChannel), Data(Settings.AlphaChannel),
            path, loop, Settings.FileFormatName, int.Parse(bitDepth.Substring(0, bitDepth.IndexOf('-'))), progressBar);
    }

    public bool HasDisplacementChannel()
    {
        for (int i = 0; i < 4; i++)
        {
            if (Channel(i).Used && Channel(i).IsDisplacement)
            {
                return true;
            }
        }
        return false;
    }

    public void DeletePressed()
    {
        TextureExporter exporter = TextureExporter.Instance;
        // The row leaves AllMaps before RenameExportButton runs, so the button sees the list
        // without it.
        exporter.AllMaps.Remove(this);
        Destroy(gameObject);
        exporter.RenameExportButton();
    }

    /// <summary>
    /// Changes made elsewhere (the exporter's format dropdown) move the selections without the channel layout
    /// name; this brings the name along and the widgets up to date.
    /// </summary>
    void Update()
    {
        // Null Settings means the template row. After Refresh the shown selections equal the
        // settings, so this fires once per outside change.
        if (Settings != null && (Settings.FileFormatSelection != shownFormat || Settings.BitDepthSelection != shownBitDepth || Settings.UsedChannelsSelection != shownChannels))
        {
            SyncUsedChannels();
            Refresh();
        }
    }

    ExportChannelPreset Channel(int i)
    {
        return i == 0 ? Settings.RedChannel : i == 1 ? Settings.GreenChannel : i == 2 ? Settings.BlueChannel : Settings.AlphaChannel;
    }

    ChannelData Data(ExportChannelPreset channel)
    {
        // Unused channels get a fixed ChannelData, whatever content they hold.
        if (!channel.Used)
        {
            return new ChannelData(false, null, null, null, 1, 1);
        }
        ChannelData data = channel.ToChannelData();
        // The normal invert toggle flips whatever ToChannelData chose, so content that is already
        // extracted inverted comes out uninverted when the toggle is ticked.
        if (channel.NormalSettings != null && channel.NormalSettings.Invert)
        {
            data.InvertExtraction = !data.InvertExtraction;
        }
        return data;
    }

    /// <summary>
    /// ContentName is what presets store; the settings objects follow the content.
    /// </summary>
    void SetContent(ExportChannelPreset channel, int selection)
    {
        channel.ContentSelection = selection;
        // The name is read from the list at selection, so selection must be in range.
        channel.ContentName = channel.ContentSelectionList[selection];
        channel.EvaluateContentType();
        channel.SetDefaultGammaForBitDepth(Settings.BitDepthName);
    }

    void SyncUsedChannels()
    {
        List<string> list = Settings.UsedChannelsList;
        int selection = Settings.UsedChannelsSelection;
        if (list == null || selection < 0 || selection >= list.Count || Settings.UsedChannels == list[selection])
        {
            return;
        }
        // Used is read before and after the layout name changes. Only channels that turn used get
        // the bit depth's default gamma, so a layout adding alpha to three used channels resets
        // only alpha's gamma.
        bool[] wasUsed = new bool[4];
        for (int i = 0; i < 4; i++)
        {
            wasUsed[i] = Channel(i).Used;
        }
        Settings.UsedChannels = list[selection];
        for (int i = 0; i < 4; i++)
        {
            if (!wasUsed[i] && Channel(i).Used)
            {
                Channel(i).SetDefaultGammaForBitDepth(Settings.BitDepthName);
            }
        }
    }

    void Listen()
    {
        labels = new[] { RedLabel, GreenLabel, BlueLabel, AlphaLabel };
        normalizeRanges = new[] { RedNormalizeRange, GreenNormalizeRange, BlueNormalizeRange, AlphaNormalizeRange };
        contents = new[] { RedContent, GreenContent, BlueContent, AlphaContent };
        gammas = new[] { RedGamma, GreenGamma, BlueGamma, AlphaGamma };
        values = new[] { RedValue, GreenValue, BlueValue, AlphaValue };
        ranges = new[] { RedRange, GreenRange, BlueRange, AlphaRange };
        inverts = new[] { RedInvert, GreenInvert, BlueInvert, AlphaInvert };
        centers = new[] { RedCenter, GreenCenter, BlueCenter, AlphaCenter };
        normalizes = new[] { RedNormalize, GreenNormalize, BlueNormalize, AlphaNormalize };
        // The arrays are rebuilt on every call, but listeners are added once. They read Settings
        // and Channel(k) when they fire, so a row given a new preset needs no new listeners.
        if (listening)
        {
            return;
        }
        listening = true;

        if (NameField)
        {
            // The name is stored on every keystroke, unlike the other text fields, which apply at
            // end of edit.
            NameField.onValueChanged.AddListener(text => Edit(() => Settings.MapName = text));
        }
        Listen(ActiveToggle, on => Settings.Active = on);
        Listen(FoldoutToggle, on =>
        {
            Settings.Foldout = on;
            // Foldout is stored before TogglingFoldout is called; the panel itself is shown or
            // hidden by the Refresh that Edit runs next.
            TextureExporter.Instance.TogglingFoldout();
        });
        Listen(FormatDropdown, i =>
        {
            Settings.FileFormatSelection = i;
            SyncUsedChannels();
        });
        Listen(BitDepthDropdown, i =>
        {
            Settings.BitDepthSelection = i;
            // The name is stored with the selection because Export and SetContent read
            // BitDepthName; gammas of existing channels are left unchanged here.
            Settings.BitDepthName = Settings.BitDepthsList[i];
        });
        Listen(ChannelsDropdown, i =>
        {
            Settings.UsedChannelsSelection = i;
            SyncUsedChannels();
        });
        for (int n = 0; n < 4; n++)
        {
            // k copies n for the lambdas, which capture the variable itself. n ends at 4, which
            // Channel would read as alpha for every channel.
            int k = n;
            Listen(contents[k], i => SetContent(Channel(k), i));
            Listen(gammas[k], i => Channel(k).GammaSelection = i);
            Listen(values[k], text =>
            {
                float v;
                // Parsing uses the invariant culture, so "0.5" parses with a dot anywhere. Values
                // clamp to 0..1, so 1.5 becomes 1. Text that fails to parse changes nothing, and
                // the following Refresh puts the stored value back.
                if (Channel(k).ValueSettings != null && float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out v))
                {
                    Channel(k).ValueSettings.Value = Mathf.Clamp01(v);
                }
            });
            Listen(inverts[k], on =>
            {
                if (Channel(k).NormalSettings != null) Channel(k).NormalSettings.Invert = on;
            });
            Listen(centers[k], on =>
            {
                if (Channel(k).DisplacementSettings != null) Channel(k).DisplacementSettings.Center = on;
            });
            Listen(normalizes[k], on =>
            {
                ExportChannelDisplacementSettings d = Channel(k).DisplacementSettings;
                if (d != null)
                {
                    d.Normalize = on;
                    d.UpdateNormalizeRange();
                }
            });
            Listen(ranges[k], text =>
            {
                float v;
                // Only positive ranges are kept; "0" or "-2" is refused, and Refresh shows the old
                // range again.
                if (Channel(k).DisplacementSettings != null && float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out v) && v > 0f)
                {
                    Channel(k).DisplacementSettings.Range = v;
                }
            });
        }
    }

    void Listen(Dropdown dropdown, UnityAction<int> action)
    {
        if (dropdown)
        {
            // Every widget event goes through Edit, so the change is skipped during Refresh and is
            // otherwise followed by one.
            dropdown.onValueChanged.AddListener(i => Edit(() => action(i)));
        }
    }

    void Listen(Toggle toggle, UnityAction<bool> action)
    {
        if (toggle)
        {
            toggle.onValueChanged.AddListener(on => Edit(() => action(on)));
        }
    }

    void Listen(InputField field, UnityAction<string> action)
    {
        if (field)
        {
            field.onEndEdit.AddListener(text => Edit(() => action(text)));
        }
    }

    /// <summary>
    /// A user's change: applied unless it is the widgets being set from the settings, then shown.
    /// </summary>
    void Edit(UnityAction change)
    {
        // Refresh setting value or isOn fires these same events; without the refreshing check they
        // would write the values back and re-enter Refresh. Settings is null on the template row.
        if (refreshing || Settings == null)
        {
            return;
        }
        change();
        Refresh();
    }

    /// <summary>
    /// Sets every widget from the settings and shows only those that apply.
    /// </summary>
    void Refresh()
    {
        refreshing = true;
        if (NameField)
        {
            NameField.text = Settings.MapName;
        }
        if (ActiveToggle)
        {
            ActiveToggle.isOn = Settings.Active;
        }
        if (FoldoutToggle)
        {
            FoldoutToggle.isOn = Settings.Foldout;
        }
        if (ChannelsPanel)
        {
            ChannelsPanel.SetActive(Settings.Foldout);
        }
        Show(FormatDropdown, Settings.FileFormatsList, Settings.FileFormatSelection);
        Show(BitDepthDropdown, Settings.BitDepthsList, Settings.BitDepthSelection);
        Show(ChannelsDropdown, Settings.UsedChannelsList, Settings.UsedChannelsSelection);
        for (int i = 0; i < 4; i++)
        {
            ExportChannelPreset channel = Channel(i);
            bool used = channel.Used;
            ExportChannelDisplacementSettings d = channel.DisplacementSettings;
            // displacement is true only when d is not null, so the d.Normalize reads below are
            // only reached with a settings object.
            bool displacement = used && channel.IsDisplacement && d != null;
            if (labels[i])
            {
                labels[i].text = channel.ShortLabel;
            }
            Show(labels[i], used);
            Show(contents[i], channel.ContentSelectionList, channel.ContentSelection);
            Show(contents[i], used);
            Show(gammas[i], gammaNames, channel.GammaSelection);
            Show(gammas[i], used);
            if (values[i] && channel.ValueSettings != null)
            {
                values[i].text = channel.ValueSettings.Value.ToString("0.###", CultureInfo.InvariantCulture);
            }
            // The value field shows for used custom-value channels and the invert toggle for used
            // normals. Center and range show for displacement that is not normalised, and the
            // computed range text shows when it is.
            Show(values[i], used && channel.IsCustomValue && channel.ValueSettings != null);
            if (inverts[i])
            {
                inverts[i].isOn = channel.NormalSettings != null && channel.NormalSettings.Invert;
            }
            Show(inverts[i], used && channel.IsNormal);
            if (centers[i])
            {
                centers[i].isOn = d != null && d.Center;
            }
            Show(centers[i], displacement && !d.Normalize);
            if (normalizes[i])
            {
                normalizes[i].isOn = d != null && d.Normalize;
            }
            Show(normalizes[i], displacement);
            if (ranges[i] && d != null)
            {
                ranges[i].text = d.Range.ToString("0.##", CultureInfo.InvariantCulture);
            }
            Show(ranges[i], displacement && !d.Normalize);
            if (normalizeRanges[i] && d != null)
            {
                normalizeRanges[i].text = d.NormalizeRange;
            }
            Show(normalizeRanges[i], displacement && d.Normalize);
        }
        // Recorded last, so Update compares against what the dropdowns now hold.
        shownFormat = Settings.FileFormatSelection;
        shownBitDepth = Settings.BitDepthSelection;
        shownChannels = Settings.UsedChannelsSelection;
        refreshing = false;
    }

    static void Show(Dropdown dropdown, List<string> names, int selection)
    {
        if (!dropdown || names == null)
        {
            return;
        }
        // Options are rebuilt only when their texts differ, so repeated refreshes keep the same
        // option list.
        bool same = dropdown.options.Count == names.Count;
        for (int i = 0; same && i < names.Count; i++)
        {
            same = dropdown.options[i].text == names[i];
        }
        if (!same)
        {
            dropdown.ClearOptions();
            foreach (string name in names)
            {
                dropdown.options.Add(new Dropdown.OptionData(name));
            }
        }
        // Set even when unchanged; any event this fires is ignored by Edit while refreshing.
        dropdown.value = selection;
    }

    static void Show(Component widget, bool shown)
    {
        if (widget && widget.gameObject.activeSelf != shown)
        {
            widget.gameObject.SetActive(shown);
        }
    }
}
