/*
 * Drives the player through PlayerRun with scripted command lines, then checks the log and the
 * files written for map export, export presets, surface import and saving a mix as a library
 * surface. Each test starts a fresh run and feeds it commands. Its "show" commands print a
 * window's texts into the log, and the test then checks log substrings or byte offsets of the
 * output files. Mix and Images build the shared starting points: a two-layer mix, or a folder of
 * one-colour PNGs named for their maps.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

/// <summary>Export of texture maps, export presets, importing a surface and saving a mix as a surface.</summary>
public class ExportTests
{
    /// <summary>
    /// Prefixes the caller's commands with the new-mix steps, a Solid and a Noise layer, and three
    /// frames to mix them, so every test using it starts from the same two-layer 256 px mix named
    /// Rocks.
    /// </summary>
    static string[] Mix(params string[] lines)
    {
        return MixTests.NewMix.Concat(new[] { "call LayerOrganizer.AddDefaultSolid", "call LayerOrganizer.AddDefaultNoise", "frames 3" }).Concat(lines).ToArray();
    }

    [Fact]
    public void TheDefaultMapsAreExportedAtTheChosenSizeAndFormat()
    {
        using (var run = new PlayerRun())
        {
            // The export is at 512 px and TGA although the mix was made at 256 px; forty frames
            // give the export time to write its files before the log is read.
            var log = run.FirstStart(Mix("show TextureExporter",
                "set TextureExporter.exportLocationField " + run.PathOf("out"), "set TextureExporter.exportNameField Rocks",
                "set TextureExporter.exportDropdown 512 px", "set TextureExporter.exportFormatDropdown TGA",
                "call TextureExporter.ExportMaps", "frames 40"));
            Assert.Contains("[TextureExporter] Export 6 maps | Load DefaultMapsMetalness | Albedo", log);
            // Ordinal order compares character codes, so Rocks_AO sorts before Rocks_Albedo
            // because 'O' (0x4F) is below 'l' (0x6C); a culture-aware sort could order them
            // differently and break the joined string.
            var files = Directory.GetFiles(run.PathOf("out")).Select(Path.GetFileName).OrderBy(f => f, StringComparer.Ordinal);
            Assert.Equal("Rocks_AO.tga Rocks_Albedo.tga Rocks_Displacement.tga Rocks_Metalness.tga Rocks_Normal.tga Rocks_Roughness.tga", string.Join(" ", files));
            // In a TGA header, bytes 12 and 13 hold the width as a little-endian 16-bit value and
            // byte 16 the bits per pixel, so 512 and 24 mean the chosen size with RGB and no
            // alpha.
            var header = File.ReadAllBytes(run.PathOf("out/Rocks_Normal.tga"));
            Assert.Equal(512, BitConverter.ToInt16(header, 12));
            Assert.Equal(24, header[16]);
            // Only the log after the first Packing line is searched, so this checks that the mix
            // is redone at 256 px after export began; without a Packing line IndexOf gives -1 and
            // Substring throws.
            Assert.Contains("Mixed 2 layers at 256 px", log.Substring(log.IndexOf("Packing")));
        }
    }

    [Fact]
    public void AnExportPresetIsSavedWithANewRowAndLoadedBack()
    {
        using (var run = new PlayerRun())
        {
            // Row #6 is a seventh row added after the six default rows numbered 0 to 5. The preset
            // is saved with seven rows, then rows 6 and 0 are deleted so the window shows five
            // rows led by Normal, and loading the first listed preset brings all seven back.
            var log = run.FirstStart(MixTests.NewMix.Concat(new[]
            {
                "call TextureExporter.AddMapPressed", "set ChannelSetup#6.NameField Height",
                "set ChannelSetup#6.ChannelsDropdown Grayscale", "set ChannelSetup#6.RedContent Displacement",
                // Saved before the menu is ever opened.
                "call PresetMenu#ExportPresets.SavePreset", "set Popup.UserInputField Mine", "click Popup.ButtonOK", "frames 3",
                "call ChannelSetup#6.DeletePressed", "call ChannelSetup#0.DeletePressed", "frames 2", "show TextureExporter",
                "call PresetMenu#ExportPresets.TogglePressed", "call PresetMenu#ExportPresets.TogglePressed", "frames 2", "call PresetMenu#ExportPresets.TogglePressed",
                "show PresetMenu#ExportPresets", "call PresetLoaderButton#0.LoadPresetClick", "frames 2", "show TextureExporter",
            }).ToArray());
            // The row's name names the file; its channel's content name is what the preset keeps of the channel.
            var xml = File.ReadAllText(run.PathOf("Files/Presets/Export/Metalness/Mine.xml"));
            Assert.Contains("<MapName>Height</MapName>", xml);
            // Dropping carriage returns lets this multi-line check match whether the XML was
            // written with CRLF or LF line ends.
            Assert.Contains("<UsedChannels>Grayscale</UsedChannels>\n      <RedChannel>\n        <ContentName>Displacement</ContentName>", xml.Replace("\r", ""));
            Assert.Contains("[TextureExporter] Export 5 maps | Load DefaultMapsMetalness | Normal", log);
            Assert.Contains("[ExportPresets] Mine", log);
            Assert.Contains("[TextureExporter] Export 7 maps | Load DefaultMapsMetalness | Albedo", log);
            Assert.Contains("| AO | Height", log);
        }
    }

    /// <summary>256 px PNGs of one colour each, named for their maps, in a folder of their own.</summary>
    static string Images(PlayerRun run, params string[] maps)
    {
        var dir = run.PathOf("images");
        Directory.CreateDirectory(dir);
        foreach (var map in maps)
        {
            // Every map gets the same colour: 0.6, 0.4 and 0.2 times 255 give 153, 102 and 51, the
            // #996633 average colour the import test expects.
            var tex = new UnityEngine.Texture2D(256, 256);
            tex.SetPixels(Enumerable.Repeat(new UnityEngine.Color(0.6f, 0.4f, 0.2f), 256 * 256).ToArray());
            File.WriteAllBytes(Path.Combine(dir, "slate_" + map + ".png"), tex.EncodeToPNG());
        }
        return dir;
    }

    [Fact]
    public void ImagesAreImportedAsALibrarySurface()
    {
        using (var run = new PlayerRun())
        {
            var dir = Images(run, "albedo", "normal", "roughness", "displacement");
            // The first ProgressButton click moves on from the maps, and the second saves with the
            // name, length and material set in between.
            var log = run.FirstStart("call ImportSurface.Open", "call StandardMap#MapsPanel/Normal.BrowseDisk",
                "browse " + Path.Combine(dir, "slate_normal.png"), "frames 5", "click ImportSurface.ProgressButton",
                "set ImportSurface.NameField Slate", "set ImportSurface.LengthField 2", "set ImportSurface.MaterialDropdown Ground",
                "click ImportSurface.ProgressButton", "frames 20",
                // Opened again, the length left empty: the area is asked for, not taken from the last import.
                "call ImportSurface.Open", "call StandardMap#MapsPanel/Normal.BrowseDisk", "browse " + Path.Combine(dir, "slate_normal.png"), "frames 5",
                "click ImportSurface.ProgressButton", "set ImportSurface.NameField Other", "set ImportSurface.MaterialDropdown Ground",
                "click ImportSurface.ProgressButton", "frames 20", "show ErrorPanel2");
            Assert.Contains("[No Area Specified] Please specify the area of your surface.", log);
            // One browse finds the other maps by their names.
            Assert.Contains("Browsed to " + Path.Combine(dir, "slate_roughness.png"), log);
            var folder = run.PathOf("Library/Custom/surface/Slate");
            // Single throws unless exactly one JSON is in Slate's folder; its file name is the
            // asset id used in every map's file name.
            var json = Directory.GetFiles(folder, "*.json").Single();
            var id = Path.GetFileNameWithoutExtension(json);
            foreach (var map in new[] { "Albedo", "Normal", "Roughness", "Displacement" })
                Assert.True(File.Exists(Path.Combine(folder, id + "_256_" + map + ".png")), map + "\n" + log);
            Assert.Contains("\"averageColor\": \"#996633\"", File.ReadAllText(json));
            // Two assets, the imported Slate and the sample library's, so the second import named
            // Other was not saved.
            Assert.Contains("Library shows 2 assets: Slate (" + id + "), Sample Ground (sample01)", log);
        }
    }

    [Fact]
    public void AMixIsSavedAsALibrarySurface()
    {
        using (var run = new PlayerRun())
        {
            var log = run.FirstStart(Mix("call SaveAsSurface.Open", "set SaveAsSurface.Material Ground", "call SaveAsSurface.Save", "frames 60"));
            var folder = run.PathOf("Library/Custom/surface/Rocks");
            var json = Directory.GetFiles(folder, "*.json").Single();
            var id = Path.GetFileNameWithoutExtension(json);
            // Each map in its own format and as a JPG copy, both in the JSON.
            foreach (var map in new[] { "Albedo.png", "Normal.png", "Roughness.png", "Metalness.png", "AO.png", "Displacement.exr", "Normal.jpg" })
            {
                // Each file is named id, then the 256 px mix resolution, then the map, and the
                // same name must appear in the JSON.
                Assert.True(File.Exists(Path.Combine(folder, id + "_256_" + map)), map + "\n" + log);
                Assert.Contains(id + "_256_" + map, File.ReadAllText(json));
            }
            Assert.True(File.Exists(Path.Combine(folder, "Ground_Mixer_" + id + "_surface_Preview.png")), log);
            Assert.Contains("Library shows 2 assets: Rocks (" + id + "), Sample Ground (sample01)", log);
        }
    }

    [Fact]
    public void AnExportWithoutLocationAndAnImportWithoutAlbedoGiveTheCodesMessages()
    {
        using (var run = new PlayerRun())
        {
            var dir = Images(run, "normal", "roughness", "displacement");
            // No export location is set, so ExportMaps must stop with an error before any packing;
            // the panel is closed before the import is tried with images that include no albedo.
            var log = run.FirstStart(Mix("set TextureExporter.exportNameField Rocks", "call TextureExporter.ExportMaps", "frames 2", "show ErrorPanel2",
                "call ErrorPanel2.OkPressed", "call ImportSurface.Open", "call StandardMap#MapsPanel/Normal.BrowseDisk",
                "browse " + Path.Combine(dir, "slate_normal.png"), "frames 5", "click ImportSurface.ProgressButton", "show ErrorPanel2", "show ImportSurface"));
            Assert.Contains("[Missing Location] No export location selected!", log);
            Assert.DoesNotContain("Packing", log);
            Assert.Contains("[Missing Maps!] Content required by Mixer is missing:\n\n• Albedo (specular or metalness workflow)", log);
            // The import window still offers its first step's Next and Cancel, so the missing
            // albedo kept it from moving on.
            Assert.Contains("| Next | Cancel", log);
        }
    }

    [Fact]
    public void PngAndExrFilesHaveTheChannelsOfTheirRows()
    {
        using (var run = new PlayerRun())
        {
            // Only the new-mix steps run, so no layers are added before export; row #1 is switched
            // to EXR and is the Normal map checked below.
            run.FirstStart(MixTests.NewMix.Concat(new[] { "set ChannelSetup#1.FormatDropdown EXR", "set TextureExporter.exportLocationField " + run.PathOf("out"),
                "set TextureExporter.exportNameField Rocks", "call TextureExporter.ExportMaps", "frames 40" }).ToArray());
            // The PNG colour type of the RGB albedo and the grayscale roughness: 2 RGB, 0 grey.
            Assert.Equal(2, File.ReadAllBytes(run.PathOf("out/Rocks_Albedo.png"))[25]);
            // Byte 25 is the IHDR colour type, after the 8 signature bytes, then 4 for length, 4
            // for chunk type, 4 for width, 4 for height and 1 for bit depth.
            Assert.Equal(0, File.ReadAllBytes(run.PathOf("out/Rocks_Roughness.png"))[25]);
            // The RGB normal EXR's channel list: B, G and R of 18 bytes each, and its end.
            Assert.Equal(55, BitConverter.ToInt32(File.ReadAllBytes(run.PathOf("out/Rocks_Normal.exr")), 24));
        }
    }
}
