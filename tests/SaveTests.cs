/*
 * Checks saving and opening of mixes through the program's input lines: the XML, preview and paint
 * maps of a saved mix, reopening it with its layers and values, renaming, moving and deleting
 * projects and mixes, colour presets, and the checks before saving. Most tests start from
 * SavedRocks, which creates project Walls and a mix with a solid, a noise and a paint layer and
 * saves it as Rocks. Later Start calls on the same PlayerRun open what the first start wrote under
 * Files/Projects.
 */
using System.IO;
using System.Linq;
using Xunit;

public class SaveTests
{
    /// <summary>
    /// The same four lines that begin PaintTests.PaintMix.
    /// </summary>
    static readonly string[] AddProjectWalls = { "call ProjectsCanvas.ClickedAddProject", "set Popup.UserInputField Walls", "click Popup.ButtonOK", "frames 3" };

    /// <summary>A new mix with a masked solid at opacity 0.25, a noise of amplitude 0.7 and a paint layer (set in their controls),
    /// saved as Rocks in Walls.</summary>
    static readonly string[] SavedRocks = AddProjectWalls.Concat(MixTests.NewMix).Concat(new[]
    {
        "call LayerOrganizer.AddDefaultSolid", "set SliderInputField#OpacitySlider.inputField 0.25", "call Dropdown#BlendModeDropdown.set_value 2",
        "call LayerOrganizer.AddDefaultNoise", "set SliderInputField#NoiseAmplitudeSlider.inputField 0.7",
        "call LayerOrganizer.AddDefaultPaint", "frames 3",
        "call LayerOrganizer.SaveAsset", "call ProjectsCanvas.ClickedSave", "frames 30",
    }).ToArray();

    [Fact]
    public void SaveWritesTheMixItsPreviewAndPaintAndQuitWaitsForIt()
    {
        using (var run = new PlayerRun())
        {
            var image = Path.Combine(MixTests.AddRockToLibrary(run), "rock_albedo.png");
            // Select, load and browse for each of the three maps, nine lines; Metalness gets no
            // image.
            var paint = new[] { "Albedo", "Gloss", "Displacement" }.SelectMany(c => new[]
                { "call LayerStackItem#" + c + ".SelectMe", "call LayerOrganizer.ButtonLoadImage", "browse " + image }).ToArray();
            // The first ExitApplication comes right after a save and is cancelled while the maps
            // are written; the second quits, so the final show line is never run.
            var log = run.FirstStart(SavedRocks.Concat(paint).Concat(new[]
            {
                // Saving again goes to the same file; three paint maps take three frames to write, also with a paint layer without maps.
                "call LayerOrganizer.AddDefaultPaint", "frames 3", "call LayerOrganizer.SaveAsset", "call TopMenu.ExitApplication", "frames 5",
                "call TopMenu.ExitApplication", "frames 3", "show LayerOrganizer",
            }).ToArray());
            var mix = run.PathOf("Files/Projects/Walls/Rocks");
            var xml = File.ReadAllText(Path.Combine(mix, "Rocks.xml"));
            Assert.Contains("<Opacity>0.25</Opacity>", xml);
            Assert.Contains("<Amplitude>0.7</Amplitude>", xml);
            Assert.Contains("<LayerStyle>Masked</LayerStyle>", xml);
            // PNG files begin with the byte 0x89 followed by the letters PNG.
            Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, File.ReadAllBytes(Path.Combine(mix, "Preview.png")).Take(4));
            var maps = Directory.GetFiles(Path.Combine(mix, "Paint"), "*", SearchOption.AllDirectories).Select(Path.GetFileNameWithoutExtension);
            // Only the three loaded maps are files, and the second paint layer without maps adds
            // none.
            Assert.Equal(new[] { "Albedo", "Displacement", "Gloss" }, maps.OrderBy(m => m));
            Assert.Contains("> call TopMenu.ExitApplication\nQuit cancelled", log);
            Assert.DoesNotContain("> show LayerOrganizer", log);

            // Opened again, the paint layer has its maps back, so saving writes them again.
            log = run.Start("call ProjectsCanvas.ShowOpenAsset", "call StudioAsset#Rocks.ClickedMe", "call ProjectsCanvas.ClickedOpen", "frames 20",
                "call LayerOrganizer.SaveAsset", "frames 10");
            Assert.Contains("Moving from", log);
            // Three files after the save in the second start show the reopened layer's maps were
            // written again.
            Assert.Equal(3, Directory.GetFiles(Path.Combine(mix, "Paint"), "*", SearchOption.AllDirectories).Length);
        }
    }

    [Fact]
    public void OpeningASavedMixGivesTheSameLayersAndValues()
    {
        using (var run = new PlayerRun())
        {
            run.FirstStart(SavedRocks);
            // Each show line prints that component's summary in brackets, checked below.
            var log = run.Start("call ProjectsCanvas.ShowOpenAsset", "show ProjectsCanvas", "call StudioAsset#Rocks.ClickedMe", "call ProjectsCanvas.ClickedOpen",
                "frames 20", "show LayerOrganizer", "show MainCanvas",
                "call LayerStackItem#Solid.SelectMe", "show LayerControls", "call LayerStackItem#Noise.SelectMe", "show LayerControls");
            Assert.Contains("[ProjectsCanvas] Walls | Rocks | Today", log);
            // Layers are listed top first, the reverse of the order they were added.
            Assert.Contains("[LayerOrganizer] Paint | Noise | Solid", log);
            Assert.Contains("[MainCanvas] Rocks — Metalness Workflow", log);
            // The solid's controls start with its opacity 0.25, and the noise's hold the amplitude
            // 0.7 second.
            Assert.Contains("[LayerControls] 0.25 | 0 | 0", log);
            Assert.Contains("[LayerControls] 1 | 0.7 | 2 | 3 | 2 | 0.5 | -1 | 1 | 0", log);

            // A solid saved without its AO channel cannot be set up; the load shows why and goes on to the other layers.
            var xml = run.PathOf("Files/Projects/Walls/Rocks/Rocks.xml");
            var text = File.ReadAllText(xml);
            // The search starts after the solid's Type, so the AOChannel removed is the solid's
            // and not that of a layer before it.
            int ao = text.IndexOf("<AOChannel>", text.IndexOf("<Type>Solid</Type>"));
            // The length runs to the end of the closing tag, e.g. an opening tag at 100 and a
            // closing tag at 150 remove 150 + 12 - 100 = 62 characters.
            File.WriteAllText(xml, text.Remove(ao, text.IndexOf("</AOChannel>", ao) + "</AOChannel>".Length - ao));
            log = run.Start("call ProjectsCanvas.ShowOpenAsset", "call StudioAsset#Rocks.ClickedMe", "call ProjectsCanvas.ClickedOpen", "frames 20",
                "show LayerOrganizer", "show ErrorPanel2");
            Assert.Contains("[LayerOrganizer] Paint | Noise | Solid", log);
            // The load goes on after the error, so the solid is still listed above.
            Assert.Contains("[Flat Error] Error setting up flat layer", log);
        }
    }

    [Fact]
    public void ProjectsAndMixesAreRenamedMovedAndDeleted()
    {
        using (var run = new PlayerRun())
        {
            // Add Floors, rename Walls to Stones and Rocks to Pebbles, drag Pebbles onto Floors,
            // list Floors, delete Pebbles with confirmation, then delete Stones.
            var log = run.FirstStart(SavedRocks.Concat(new[]
            {
                "call ProjectsCanvas.ClickedAddProject", "set Popup.UserInputField Floors", "click Popup.ButtonOK", "frames 3",
                "call ProjectsCanvas.ShowOpenAsset", "call StudioProject#Walls.EnableRename", "set StudioProject#Walls.nameField Stones",
                "call StudioAsset#Rocks.DoubleClickedMe", "set StudioAsset#Rocks.NameField Pebbles",
                "call StudioAsset#Pebbles.StartDrag", "call StudioProject#Floors.OnPointerEnter", "call StudioAsset#Pebbles.EndDrag", "frames 3",
                "call ProjectsCanvas.ShowOpenAsset", "call StudioProject#Floors.SelectMe", "show ProjectsCanvas",
                "call StudioAsset#Pebbles.DeleteClicked", "click Popup.ButtonOK",
                "call StudioProject#Stones.OnPointerEnter", "click StudioProject#Stones.deleteButton", "frames 3",
                "call ProjectsCanvas.ShowOpenAsset", "show ProjectsCanvas",
            }).ToArray());
            // The listing after Floors is selected still holds Pebbles, before it is deleted.
            Assert.Contains("[ProjectsCanvas] Stones | Floors | Pebbles | Today", log);
            Assert.Contains("Deleting asset " + run.PathOf("Files/Projects/Floors/Pebbles"), log);
            // The drag moves the mix folder from the renamed project to Floors.
            Assert.Contains("Moving Pebbles from " + run.PathOf("Files/Projects/Stones/Pebbles") + " to " + run.PathOf("Files/Projects/Floors/Pebbles"), log);
            Assert.Contains("[ProjectsCanvas] Floors | Rocks | Open", log);
            // Only Floors remains on disk and it is empty, so both the moved mix and the project
            // Stones were deleted.
            Assert.Equal(new[] { "Floors" }, Directory.GetDirectories(run.PathOf("Files/Projects")).Select(Path.GetFileName));
            Assert.Empty(Directory.GetFileSystemEntries(run.PathOf("Files/Projects/Floors")));
        }
    }

    [Fact]
    public void ColourPresetsAreLoadedIntoALayerAndSavedFromIt()
    {
        using (var run = new PlayerRun())
        {
            // Rust.xml is written to the presets folder before the first start, so it is the
            // menu's entry 0.
            var colors = run.PathOf("Files/Presets/Colors");
            Directory.CreateDirectory(colors);
            File.WriteAllText(Path.Combine(colors, "Rust.xml"), "<MaterialValues PresetVersion=\"1\"><Albedo><r>0.5</r><g>0.2</g><b>0.1</b><a>1</a></Albedo>"
                + "<Metalness><r>0.3</r><g>0.3</g><b>0.3</b><a>1</a></Metalness></MaterialValues>");
            // The second SavePreset sets the name field to nothing, which gives the No Input error
            // shown last.
            var log = run.FirstStart(MixTests.NewMix.Concat(new[]
            {
                "call LayerOrganizer.AddDefaultSolid",
                "call PresetMenu#LayerColorPresets.TogglePressed", "show PresetMenu#LayerColorPresets", "call PresetLoaderButton#0.LoadPresetClick",
                "call PresetMenu#LayerColorPresets.SavePreset", "set Popup.UserInputField Copy", "click Popup.ButtonOK", "frames 3",
                "call PresetMenu#LayerColorPresets.SavePreset", "set Popup.UserInputField", "click Popup.ButtonOK", "frames 3", "show ErrorPanel2",
            }).ToArray());
            Assert.Contains("[LayerColorPresets] Rust", log);
            var copy = string.Concat(File.ReadAllText(Path.Combine(colors, "Copy.xml")).Where(c => !char.IsWhiteSpace(c)));
            // The saved copy keeps both channels of the loaded preset.
            Assert.Contains("<Albedo><r>0.5</r><g>0.2</g><b>0.1</b>", copy);
            Assert.Contains("<Metalness><r>0.3</r>", copy);
            Assert.Contains("> show ErrorPanel2\n[No Input!]", log);
        }
    }

    [Fact]
    public void SavingNeedsAProjectAndAsksBeforeReplacing()
    {
        using (var run = new PlayerRun())
        {
            // A save before any project exists is refused and cancelled; SavedRocks then saves
            // once; a second Save As under Rocks is declined and the name Rocks2 is given.
            var log = run.FirstStart(MixTests.NewMix.Concat(new[]
            {
                "call LayerOrganizer.SaveAsset", "call ProjectsCanvas.ClickedSave", "show ErrorPanel2", "call ProjectsCanvas.ClickedCancel", "frames 3",
            }).Concat(SavedRocks).Concat(new[]
            {
                // A second Save As under the same name asks first; declining asks for another name.
                "call ProjectsCanvas.ShowSaveAsset", "call ProjectsCanvas.ClickedSave", "click Popup.ButtonCancel",
                "set Popup.UserInputField Rocks2", "click Popup.ButtonOK", "frames 3",
            }).ToArray());
            Assert.Contains("[No Project] Please select a Project for your Mix.", log);
            // Exactly one such line shows that declining the replace did not save Rocks again.
            Assert.Single(log.Split('\n').Where(l => l == "Saving new project: Rocks"));
            Assert.Contains("Saving new project: Rocks2", log);
            // The log is the message shown if the file is not there.
            Assert.True(File.Exists(run.PathOf("Files/Projects/Walls/Rocks2/Rocks2.xml")), log);
        }
    }
}
