using System;
using System.IO;
using System.Linq;
using Xunit;

/// <summary>Export of texture maps, export presets, importing a surface and saving a mix as a surface.</summary>
public class ExportTests
{
    static string[] Mix(params string[] lines)
    {
        return MixTests.NewMix.Concat(new[] { "call LayerOrganizer.AddDefaultSolid", "call LayerOrganizer.AddDefaultNoise", "frames 3" }).Concat(lines).ToArray();
    }

    [Fact]
    public void TheDefaultMapsAreExportedAtTheChosenSizeAndFormat()
    {
        using (var run = new PlayerRun())
        {
            var log = run.FirstStart(Mix("show TextureExporter",
                "set TextureExporter.exportLocationField " + run.PathOf("out"), "set TextureExporter.exportNameField Rocks",
                "set TextureExporter.exportDropdown 512 px", "set TextureExporter.exportFormatDropdown TGA",
                "call TextureExporter.ExportMaps", "frames 40"));
            Assert.Contains("[TextureExporter] Export 6 maps | Load DefaultMapsMetalness | Albedo", log);
            var files = Directory.GetFiles(run.PathOf("out")).Select(Path.GetFileName).OrderBy(f => f, StringComparer.Ordinal);
            Assert.Equal("Rocks_AO.tga Rocks_Albedo.tga Rocks_Displacement.tga Rocks_Metalness.tga Rocks_Normal.tga Rocks_Roughness.tga", string.Join(" ", files));
            var header = File.ReadAllBytes(run.PathOf("out/Rocks_Normal.tga"));
            Assert.Equal(512, BitConverter.ToInt16(header, 12));
            Assert.Equal(24, header[16]);
            Assert.Contains("Mixed 2 layers at 256 px", log.Substring(log.IndexOf("Packing")));
        }
    }

    [Fact]
    public void AnExportPresetIsSavedWithANewRowAndLoadedBack()
    {
        using (var run = new PlayerRun())
        {
            var log = run.FirstStart(MixTests.NewMix.Concat(new[]
            {
                "call TextureExporter.AddMapPressed", "set ChannelSetup#6.NameField Height",
                "set ChannelSetup#6.ChannelsDropdown Grayscale", "set ChannelSetup#6.RedContent Displacement",
                "call PresetMenu#ExportPresets.TogglePressed", "call PresetMenu#ExportPresets.SavePreset",
                "set Popup.UserInputField Mine", "click Popup.ButtonOK", "frames 3",
                "call ChannelSetup#6.DeletePressed", "call ChannelSetup#0.DeletePressed", "frames 2", "show TextureExporter",
                "call PresetMenu#ExportPresets.TogglePressed", "frames 2", "call PresetMenu#ExportPresets.TogglePressed",
                "show PresetMenu#ExportPresets", "call PresetLoaderButton#0.LoadPresetClick", "frames 2", "show TextureExporter",
            }).ToArray());
            // The row's name names the file; its channel's content name is what the preset keeps of the channel.
            var xml = File.ReadAllText(run.PathOf("Files/Presets/Export/Metalness/Mine.xml"));
            Assert.Contains("<MapName>Height</MapName>", xml);
            Assert.Contains("<UsedChannels>Grayscale</UsedChannels>\n      <RedChannel>\n        <ContentName>Displacement</ContentName>", xml.Replace("\r", ""));
            Assert.Contains("[TextureExporter] Export 5 maps | Load DefaultMapsMetalness | Normal", log);
            Assert.Contains("[ExportPresets] Mine", log);
            Assert.Contains("[TextureExporter] Export 7 maps | Load DefaultMapsMetalness | Albedo", log);
            Assert.Contains("| AO | Height", log);
        }
    }
}
