/*
 * Scripts mixes through PlayerRun and checks the log for layer order, layer settings, clipping,
 * ground-size reloads, workflow switches and the export of a surface layer. NewMix is the command
 * prefix shared by these tests and the export tests: it names the project Rocks at 256 px in the
 * Metalness workflow. AddRockToLibrary writes a small surface to disk before the run, and tests
 * then load it as a layer by its folder. Some tests extend its JSON with a displacement map first.
 * Several asserts search only the log after a "> command" echo, so that they check what happened
 * after that step.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

public class MixTests
{
    /// <summary>Opens the new-mix window as its button does, names the mix and presses OK.</summary>
    internal static readonly string[] NewMix =
    {
        "call CanvasFader#PopupNewProject.FadeIn",
        "set PopupNewProject.ProjectName Rocks",
        "set PopupNewProject.Resolution 256 px",
        "set PopupNewProject.Workflow Metalness",
        "call PopupNewProject.PressedOK",
        "frames 5",
    };

    /// <summary>A scanned surface in the library: a json naming an albedo and a normal map (4x4 PNGs).</summary>
    internal static string AddRockToLibrary(PlayerRun run)
    {
        // The returned folder is what tests pass to AddLayerFromFolder.
        var dir = run.PathOf("Library/Downloaded/surface/Rock");
        Directory.CreateDirectory(dir);
        // The JSON ends in "}]}", which appears nowhere else in it; the displacement tests replace
        // that string to append a third map entry.
        File.WriteAllText(Path.Combine(dir, "rock.json"), "{\"id\":\"rock1\",\"name\":\"Rock\",\"categories\":[\"surface\"],\"tags\":[],\"averageColor\":\"#968c3c\","
            + "\"version\":2,\"maps\":[{\"type\":\"albedo\",\"uri\":\"rock_albedo.png\"},{\"type\":\"normal\",\"uri\":\"rock_normal.png\"}]}");
        var png = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAQAAAAECAIAAAAmkwkpAAAAEElEQVR4nGOYlmIDRwzEcQD9oxNh1vOqEgAAAABJRU5ErkJggg==");
        File.WriteAllBytes(Path.Combine(dir, "rock_albedo.png"), png);
        File.WriteAllBytes(Path.Combine(dir, "rock_normal.png"), png);
        return dir;
    }

    [Fact]
    public void ANewMixTakesEveryKindOfLayer()
    {
        using (var run = new PlayerRun())
        {
            var log = run.FirstStart(NewMix.Concat(new[]
            {
                "show MainCanvas",
                "call LayerOrganizer.AddDefaultSolid", "call LayerOrganizer.AddDefaultLiquid", "call LayerOrganizer.AddDefaultNoise",
                "call LayerOrganizer.AddDefaultPaint", "call LayerOrganizer.AddGenerateMap", "frames 5",
                "show LayerOrganizer",
            }).ToArray());
            Assert.Contains("[MainCanvas] Rocks — Metalness Workflow", log);
            Assert.Contains("WorkResLoop creating RenderTexture maps with 256 resolution.", log);
            // The stack lists layers top to bottom in the reverse of the adding order: the
            // generated normals, added last, on top, and Solid at the bottom.
            Assert.Contains("[LayerOrganizer] Generate Normals | Paint | Noise | Liquid | Solid", log);
            // All five kinds of layer, paint and generated normals included, take part in the 256
            // px mix.
            Assert.Contains("Mixed 5 layers at 256 px", log);
        }
    }

    [Fact]
    public void LayerControlsChangeTheLayersSettingsAndRemix()
    {
        using (var run = new PlayerRun())
        {
            var rock = AddRockToLibrary(run);
            // Controls act on the selected layer, which is the one just added. Rock gets the
            // tiling, repetitions, offset, rotation and colour, Solid the opacity, blend and
            // border, and Noise the amplitude.
            var log = run.FirstStart(NewMix.Concat(new[]
            {
                // The controls as the user types, ticks and chooses: a rotation of 3 quarter turns, a blend style of Masked.
                "call LayerOrganizer.AddLayerFromFolder " + rock, "frames 3",
                "set LayerControls.TilingToggleX true", "set SliderInputField#RepetitionSlider.inputField 3",
                "set SliderInputField#OffsetUSlider.inputField 0.3", "set SliderInputField#RotateSlider.inputField 3",
                "call LayerControls.SelectAlbedoColor", "set SimpleColorPicker.HueSlider 0.6", "call SimpleColorPicker.Apply",
                "call LayerOrganizer.AddDefaultSolid",
                "set SliderInputField#OpacitySlider.inputField 0.25", "call Dropdown#BlendModeDropdown.set_value 2",
                "set SliderInputField#AmountSlider.inputField 0.4", "set SliderInputField#BorderFadeSlider.inputField 0.1",
                "call LayerOrganizer.AddDefaultNoise", "set SliderInputField#NoiseAmplitudeSlider.inputField 0.7", "frames 3",
                "call LayerStackItem#Rock.SelectMe", "show LayerControls",
                "call LayerStackItem#Solid.SelectMe", "show LayerControls",
                "call LayerStackItem#Noise.SelectMe", "show LayerControls",
                // A reset of the repetitions is no repetition change: the next drag ends without reloading the maps.
                "call LayerStackItem#Rock.SelectMe", "call LayerControls.ResetRepetitions",
                "down", "set SliderInputField#OffsetUSlider.inputField 0.2", "frames 2", "up", "frames 3",
            }).ToArray());
            // The frequencies (high, low, balance), repetitions, offset U and V, rotation; opacity, blend amount and border; noise amplitude,
            // then frequency, octaves, lacunarity, persistance, cuts and clamp as a new noise layer has them.
            Assert.Contains("| 1 | 1 | 6 | 3 | 0.3 | 0 | 3 | Scaled to 66.7% of correct size.", log);
            Assert.Contains("[LayerControls] 0.25 | 0.4 | 0.1", log);
            Assert.Contains("[LayerControls] 1 | 0.7 | 2 | 3 | 2 | 0.5 | -1 | 1 | 0", log);
            // Each control change remixes, so at least ten Mixed lines are expected; the whole log
            // is the failure message.
            Assert.True(log.Split('\n').Count(l => l.StartsWith("Mixed ")) >= 10, log);
            // Only the log from the echoed reset command on is searched. A "best matched file"
            // line there would mean the maps were loaded again when the offset drag ended.
            Assert.DoesNotContain("best matched file", log.Substring(log.IndexOf("> call LayerControls.ResetRepetitions")));
        }
    }

    [Fact]
    public void LayersAreSelectedReorderedHiddenClippedAndDeleted()
    {
        using (var run = new PlayerRun())
        {
            var log = run.FirstStart(NewMix.Concat(new[]
            {
                "call LayerOrganizer.AddDefaultSolid", "call LayerOrganizer.AddDefaultLiquid", "call LayerOrganizer.AddDefaultNoise", "frames 3",
                // Dragging Noise onto the drop zone below Solid makes it the bottom layer.
                "call LayerStackItem#Noise.OnBeginDrag", "call HoverClickListener#Solid/DropZoneBelow.OnPointerEnter", "key Mouse0",
                "call LayerStackItem#Noise.OnEndDrag", "frames 3", "show LayerOrganizer",
                "set ScanLayer#Liquid.ClippingToggle true", "frames 3",
                "set ScanLayer#Liquid.VisibilityToggle false", "frames 3",
                "call LayerStackItem#Solid.SelectMe", "call LayerOrganizer.HotKeyDelete", "frames 3", "show LayerOrganizer",
                // Unclipped with its target gone, the toggle shows it, so ticking it clips again.
                "set ScanLayer#Liquid.VisibilityToggle true", "set ScanLayer#Liquid.ClippingToggle true", "frames 3",
                // Ctrl+click on the one selected paint channel deselects it.
                "call LayerOrganizer.AddDefaultPaint", "call LayerStackItem#Albedo.SelectMe", "key LeftControl call LayerStackItem#Albedo.SelectMe", "show LayerControls",
            }).ToArray());
            // After the drag, Noise is at the bottom below Solid, and Liquid is still on top.
            Assert.Contains("[LayerOrganizer] Liquid | Solid | Noise", log);
            // A clipped layer is drawn onto the layer under it: Liquid onto Solid first, and onto
            // Noise after Solid is deleted and the clip is ticked again.
            Assert.Contains("Blitting Liquid to Solid", log);
            Assert.Contains("Blitting Liquid to Noise", log);
            Assert.Contains("[LayerOrganizer] Liquid | Noise", log);
            Assert.Contains("Mixed 2 layers at 256 px", log);
            // This is the message LINQ's First and Single throw on an empty sequence; its absence
            // shows that no lookup after the delete came up empty.
            Assert.DoesNotContain("Sequence contains no elements", log);
            // After the Ctrl+click, nothing follows the LayerControls tag, because no paint
            // channel is selected.
            Assert.Contains("> show LayerControls\n[LayerControls] \n", log);
        }
    }

    [Fact]
    public void ChangingTheGroundSizeReloadsTheLayers()
    {
        using (var run = new PlayerRun())
        {
            // A surface whose displacement file cannot be read, and a liquid clipped onto a noise that had no opacity then.
            var rock = AddRockToLibrary(run);
            // An empty file gives the new displacement entry nothing to decode, and the asserts
            // below need the reloads to get past it.
            File.WriteAllText(Path.Combine(rock, "rock_displacement.png"), "");
            var json = Path.Combine(rock, "rock.json");
            // Appends the displacement as a third map entry by replacing the JSON's only "}]}".
            File.WriteAllText(json, File.ReadAllText(json).Replace("}]}", "},{\"type\":\"displacement\",\"uri\":\"rock_displacement.png\"}]}"));
            var log = run.FirstStart(NewMix.Concat(new[]
            {
                "call LayerOrganizer.AddLayerFromFolder " + rock, "call LayerOrganizer.AddDefaultNoise", "set SliderInputField#OpacitySlider.inputField 0",
                "call LayerOrganizer.AddDefaultLiquid", "set ScanLayer#Liquid.ClippingToggle true", "frames 3",
                "call LayerStackItem#Noise.SelectMe", "set SliderInputField#OpacitySlider.inputField 1", "frames 3",
                "call BaseLayer.SelectGroundSize 2", "frames 30", "call BaseLayer.SelectGroundSize 1", "frames 30", "show LayerOrganizer",
            }).ToArray());
            Assert.Contains("[LayerOrganizer] Liquid | Noise | Rock", log);
            // Searched only from the echoed size-1 command on, this shows that the clip onto Noise
            // is redone after the reload.
            Assert.Contains("Blitting Liquid to Noise", log.Substring(log.IndexOf("> call BaseLayer.SelectGroundSize 1")));
        }
    }

    [Fact]
    public void SwitchingTheWorkflowConvertsTheSurfacesMaps()
    {
        using (var run = new PlayerRun())
        {
            var rock = AddRockToLibrary(run);
            var log = run.FirstStart(NewMix.Concat(new[]
            {
                "call LayerOrganizer.AddLayerFromFolder " + rock, "call LayerOrganizer.AddDefaultSolid", "frames 3",
                "set LayerOrganizer.PBRWorkflowDropdown Specular", "frames 10", "show MainCanvas",
            }).ToArray());
            // The loaded surface lists only albedo and normal, so the switch to Specular makes a
            // black metalness and derives specular from the albedo.
            Assert.Contains("Generating black Metalness", log);
            Assert.Contains("Generating specular from albedo", log);
            Assert.Contains("[MainCanvas] Rocks — Specular Workflow", log);
            // Searched from the specular generation on, so the two layers must be mixed again
            // after the conversion.
            Assert.Contains("Mixed 2 layers at 256 px", log.Substring(log.IndexOf("Generating specular from albedo")));
        }
    }

    [Fact]
    public void AFreshSurfaceLayerIsExportedWithItsDisplacementsRange()
    {
        using (var run = new PlayerRun())
        {
            // A ridge of 40 and 220 in the surface's displacement map.
            var rock = AddRockToLibrary(run);
            var ridge = new Texture2D(8, 8);
            // Columns 0 to 3 get grey 40/255 ≈ 0.157 and columns 4 to 7 get 220/255 ≈ 0.863,
            // because Lerp from black to white at t gives grey t.
            for (int i = 0; i < 64; i++) ridge.SetPixel(i % 8, i / 8, Color.Lerp(Color.black, Color.white, i % 8 < 4 ? 40 / 255f : 220 / 255f));
            File.WriteAllBytes(Path.Combine(rock, "rock_displacement.png"), ridge.EncodeToPNG());
            var json = Path.Combine(rock, "rock.json");
            File.WriteAllText(json, File.ReadAllText(json).Replace("}]}", "},{\"type\":\"displacement\",\"uri\":\"rock_displacement.png\"}]}"));
            run.FirstStart(NewMix.Concat(new[]
            {
                "call LayerOrganizer.AddLayerFromFolder " + rock, "frames 3", "set TextureExporter.exportLocationField " + run.PathOf("out"),
                "set TextureExporter.exportNameField Rocks", "call TextureExporter.ExportMaps", "frames 40",
            }).ToArray());
            // LoadImage sets the texture to the loaded PNG's size, so the 2×2 starting size does
            // not limit what is read.
            var map = new Texture2D(2, 2);
            map.LoadImage(File.ReadAllBytes(run.PathOf("out/Rocks_Displacement.png")));
            var heights = map.GetPixels().Select(c => c.r).ToList();
            // The source already spans 0.157 to 0.863, so the export must keep about the surface's
            // own range instead of pulling it toward mid-grey; the failure message gives the range
            // found.
            Assert.True(heights.Min() < 0.2f && heights.Max() > 0.8f, heights.Min() + " to " + heights.Max());
        }
    }

    [Fact]
    public void MixRulesRefuseWhatTheCodeChecks()
    {
        using (var run = new PlayerRun())
        {
            // The run first confirms a new mix with no name, which must be refused, and only then
            // runs NewMix.
            var log = run.FirstStart(new[]
            {
                "call CanvasFader#PopupNewProject.FadeIn", "set PopupNewProject.ProjectName", "call PopupNewProject.PressedOK", "show ErrorPanel2",
            }.Concat(NewMix).Concat(new[]
            {
                // The bottom layer has nothing to clip onto; liquid does not clip onto paint, noise does.
                "call LayerOrganizer.AddDefaultSolid", "set ScanLayer#Solid.ClippingToggle true",
                "call LayerOrganizer.AddDefaultPaint", "call LayerOrganizer.AddDefaultLiquid", "set ScanLayer#Liquid.ClippingToggle true",
                "call LayerStackItem#Paint.SelectMe", "call LayerOrganizer.AddDefaultNoise", "set ScanLayer#Noise.ClippingToggle true", "frames 3",
                "show LayerOrganizer",
            }).ToArray());
            Assert.Contains("[No Project Name] Please name your project", log);
            Assert.DoesNotContain("Blitting Solid", log);
            Assert.DoesNotContain("Blitting Liquid", log);
            // Noise, added while Paint was selected, lands directly above Paint and below Liquid.
            Assert.Contains("[LayerOrganizer] Liquid | Noise | Paint | Solid", log);
            // Noise does clip onto Paint, while the Solid and Liquid toggles produced no blit.
            Assert.Contains("Blitting Noise to Paint", log);
        }
    }
}
