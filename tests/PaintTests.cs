/*
 * Drives the program through scripted input lines to check painting: strokes, library brushes and
 * colour presets, undo and redo, cleared and loaded maps, the paint resolution, and the maps saved
 * with a mix. Each test builds its input with Lines from shared pieces: PaintMix creates project
 * Walls and a mix with a selected paint layer, Stroke gives mouse input, and Save writes the mix.
 * The lines go to PlayerRun.FirstStart, and the test then checks the printed log and the files
 * Maps finds under the run's home folder. Strokes only paint once PaintMix has run, and Maps only
 * sees maps after Save.
 */
using System.Drawing;
using System.IO;
using System.Linq;
using Xunit;

/// <summary>
/// Each test uses its own PlayerRun in a using block, so its home folder is deleted even when an
/// assertion throws.
/// </summary>
public class PaintTests
{
    /// <summary>A project to save into, a new 256 px metalness mix and a paint layer (selected, so painting is on).</summary>
    static readonly string[] PaintMix = new[] { "call ProjectsCanvas.ClickedAddProject", "set Popup.UserInputField Walls", "click Popup.ButtonOK", "frames 3" }
        .Concat(MixTests.NewMix).Concat(new[] { "call LayerOrganizer.AddDefaultPaint", "frames 3" }).ToArray();

    /// <summary>
    /// SaveAsset is followed by ClickedSave on the projects canvas, and the 20 frames let the maps
    /// be written before the quit line that Start adds.
    /// </summary>
    static readonly string[] Save = { "call LayerOrganizer.SaveAsset", "call ProjectsCanvas.ClickedSave", "frames 20" };

    /// <summary>A stroke with the left button from one screen point to another (the view looks down on the plane).</summary>
    static string[] Stroke(int x0, int y0, int x1, int y1)
    {
        // Six lines per stroke: move to the start, press, move to the end, two frames held,
        // release, three frames; e.g. Stroke(900, 300, 1000, 300) is a horizontal 100 px drag, and
        // equal start and end points mean the pointer does not move between press and release.
        return new[] { "mouse " + x0 + " " + y0, "down", "mouse " + x1 + " " + y1, "frames 2", "up", "frames 3" };
    }

    static string[] Lines(params string[][] parts)
    {
        // Concatenates the groups in the order given; e.g. groups of two and three lines give five
        // lines, the first group first.
        return parts.SelectMany(p => p).ToArray();
    }

    /// <summary>The saved paint maps of the mix: name, and the size of the PNG ones.</summary>
    static string Maps(PlayerRun run)
    {
        // SingleOrDefault gives null when Paint has no subfolder and throws when it has more than
        // one, and GetDirectories throws if the Paint folder does not exist at all.
        var dir = Directory.GetDirectories(run.PathOf("Files/Projects/Walls/Rocks/Paint")).SingleOrDefault();
        // With no map folder the result is an empty string, so the Equal checks fail by value
        // rather than by an exception.
        if (dir == null) return "";
        // Files are sorted by path, which within one folder is by name; only .png files are opened
        // to add their width, so the result reads e.g. "Albedo.png 256 Displacement.exr".
        return string.Join(" ", Directory.GetFiles(dir).OrderBy(f => f).Select(f => Path.GetFileName(f)
            + (f.EndsWith(".png") ? " " + new Bitmap(f).Width : "")));
    }

    [Fact]
    public void TwoStrokesWithALibraryBrushAndAColourPresetMakeThePaintMaps()
    {
        using (var run = new PlayerRun())
        {
            // The brush is a library folder Dots, and the rock's albedo image is copied in as its
            // dots_alpha.png so the brush has an image to load.
            Directory.CreateDirectory(run.PathOf("Library/Custom/brush/Dots"));
            File.Copy(Path.Combine(MixTests.AddRockToLibrary(run), "rock_albedo.png"), run.PathOf("Library/Custom/brush/Dots/dots_alpha.png"));
            // A colour preset with only an Albedo entry of r 0.5, g 0.2, b 0.1.
            File.WriteAllText(run.PathOf("Rust.xml"), "<MaterialValues PresetVersion=\"1\"><Albedo><r>0.5</r><g>0.2</g><b>0.1</b><a>1</a></Albedo></MaterialValues>");
            // SelectBrush 0 takes the first brush, show prints the BrushManager line checked
            // below, and the preset is loaded before both strokes.
            var log = run.FirstStart(Lines(PaintMix,
                new[] { "call BrushManager.SelectBrush 0", "show BrushManager", "call BrushManager.LoadColorPreset " + run.PathOf("Rust.xml") },
                Stroke(900, 300, 1000, 300), Stroke(900, 400, 1000, 450), Save));
            Assert.Contains("Loaded 1 brushes", log);
            Assert.Contains("[BrushManager] Dots", log);
            // Each stroke remixes the paint layer once, so two strokes give exactly two such lines
            // and Save adds none.
            Assert.Equal(2, log.Split('\n').Count(l => l == "Mixed 1 layers at 256 px"));
            // Three PNG maps at the mix's 256 px plus Displacement.exr, in name order.
            Assert.Equal("Albedo.png 256 Displacement.exr Gloss.png 256 Metalness.png 256", Maps(run));
        }
    }

    [Fact]
    public void StrokesOnAMeshPaintTheWorkflowsMapsAndShiftDrawsOn()
    {
        using (var run = new PlayerRun())
        {
            // A quad with UVs as a custom mesh: its strokes take the mesh path (PaintStroke).
            File.WriteAllText(run.PathOf("quad.obj"), "v -1 0 -1\nv 1 0 -1\nv 1 0 1\nv -1 0 1\nvt 0 0\nvt 1 0\nvt 1 1\nvt 0 1\nf 1/1 4/4 3/3 2/2\n");
            // A second stroke with Shift held draws a line on from where the first ended. Undo takes both back, the first
            // to the clear maps from before it; a stroke then drops the two undone steps with their four maps' backups, and ten
            // more let the oldest step fall off the undo stack with its backups.
            var log = run.FirstStart(Lines(PaintMix.Take(4).ToArray(), MixTests.NewMix,
                new[] { "call BaseLayer.set_MeshType 2", "call BaseLayer.LoadCustomMesh", "browse " + run.PathOf("quad.obj"), "call LayerOrganizer.AddDefaultPaint", "frames 3" },
                Stroke(900, 300, 1000, 300), new[] { "down LeftShift" }, Stroke(900, 400, 900, 400), new[] { "up LeftShift" }, Save,
                new[] { "key LeftControl+Z", "frames 3", "key LeftControl+Z", "frames 3", "call LayerOrganizer.SaveAsset", "frames 20" },
                Lines(Enumerable.Range(0, 11).Select(i => Stroke(900, 300, 900, 300)).ToArray())));
            // The mesh path writes the same four maps as strokes on the plane.
            Assert.Equal("Albedo.png 256 Displacement.exr Gloss.png 256 Metalness.png 256", Maps(run));
            // The second SaveAsset comes after both undos, so the one saved albedo is clear again
            // at (100, 100), with alpha 0.
            Assert.Equal(0, new Bitmap(Directory.GetFiles(run.PathOf("Files/Projects/Walls/Rocks/Paint"), "Albedo.png", SearchOption.AllDirectories).Single()).GetPixel(100, 100).A);
            // Thirteen strokes (two, then eleven) and the two undos give 15 mixes.
            Assert.Equal(15, log.Split('\n').Count(l => l == "Mixed 1 layers at 256 px"));
            // Two undone steps with four map backups each make 8 disposals, and the oldest step
            // pushed off by the later strokes adds its 4, 12 in all.
            Assert.Equal(12, log.Split('\n').Count(l => l == "Warning: UNDO rt DISPOSE"));
            Assert.DoesNotContain("Exception", log);
        }
    }

    [Fact]
    public void AStrokeOnTheMetalnessMapAloneIsReplayedByUndo()
    {
        using (var run = new PlayerRun())
        {
            // Undoing the second stroke replays the first. Then eight more strokes on the map, a loaded image and two strokes:
            // undoing the last trims the history to a starting point for the one before, and redo goes on from there.
            var image = Path.Combine(MixTests.AddRockToLibrary(run), "rock_albedo.png");
            // Selecting the Metalness item first makes every stroke after it paint that map alone.
            var log = run.FirstStart(Lines(PaintMix, new[] { "call LayerStackItem#Metalness.SelectMe" },
                Stroke(900, 300, 1000, 300), Stroke(900, 400, 1000, 450), new[] { "key LeftControl+Z", "frames 3" },
                Lines(Enumerable.Range(0, 8).Select(i => Stroke(900, 200 + 20 * i, 1000, 200 + 20 * i)).ToArray()),
                new[] { "call LayerOrganizer.ButtonLoadImage", "browse " + image, "frames 3" }, Stroke(900, 420, 1000, 420), Stroke(900, 440, 1000, 440),
                new[] { "key LeftControl+Z", "frames 3", "key LeftControl+Y", "frames 3" }));
            // Undoing stroke 1 rebuilds the paint by replaying the single step before it.
            Assert.Contains("Undoing stroke indexed 1\nRecreate Paint using 1 useful history steps", log);
            // Undoing the last stroke replays only two steps instead of the whole run of strokes,
            // because of the trimmed history described above.
            Assert.Contains("Undoing stroke indexed 11\nRecreate Paint using 2 useful history steps", log);
            // The redo key is followed at once by a remix, with no log line between them.
            Assert.Contains("> key LeftControl+Y\nMixed 1 layers at 256 px", log);
        }
    }

    [Fact]
    public void UndoAndRedoTakeTheStrokesBackAndForth()
    {
        using (var run = new PlayerRun())
        {
            // Two strokes, two undos and two redos, then the mix is saved.
            var log = run.FirstStart(Lines(PaintMix, Stroke(900, 300, 1000, 300), Stroke(900, 400, 1000, 450),
                new[] { "key LeftControl+Z", "frames 3", "key LeftControl+Z", "frames 3", "key LeftControl+Y", "frames 3", "key LeftControl+Y", "frames 3" }, Save));
            // With strokes 0 and 1, undoing 1 replays one step and undoing 0 replays none.
            Assert.Contains("Undoing stroke indexed 1\nRecreate Paint using 1 useful history steps", log);
            Assert.Contains("Undoing stroke indexed 0\nRecreate Paint using 0 useful history steps", log);
            // Each redo is followed directly by a remix, so both strokes are back.
            Assert.Contains("> key LeftControl+Y\nMixed 1 layers at 256 px\n> frames 3\n> key LeftControl+Y\nMixed 1 layers", log);
            // After undo and redo the saved maps are the same four as after two plain strokes.
            Assert.Equal("Albedo.png 256 Displacement.exr Gloss.png 256 Metalness.png 256", Maps(run));
        }
    }

    [Fact]
    public void UndoAndRedoWithNothingToUndoAreHarmless()
    {
        using (var run = new PlayerRun())
        {
            // The first three lines run before PaintMix, with no mix or paint layer; after
            // PaintMix an undo and a redo come before any stroke, and the last undo follows the
            // first stroke.
            var log = run.FirstStart(Lines(new[] { "key LeftControl+Z", "call PaintHistoryManager.DoUndo", "call PaintHistoryManager.DoRedo" }, PaintMix,
                new[] { "key LeftControl+Z", "frames 3", "key LeftControl+Y", "frames 3" }, Stroke(900, 300, 1000, 300), new[] { "key LeftControl+Z", "frames 3" }));
            // Exactly two warnings each for undo and redo, while the undo after the stroke goes
            // through and logs stroke 0.
            Assert.Equal(2, log.Split('\n').Count(l => l == "Warning: Undo paint not valid"));
            Assert.Equal(2, log.Split('\n').Count(l => l == "Warning: Redo paint not valid"));
            Assert.Contains("Undoing stroke indexed 0", log);
            Assert.DoesNotContain("Exception", log);
        }
    }

    [Fact]
    public void AnEraseStrokeOverAPaintStrokeIsAStepOfItsOwn()
    {
        using (var run = new PlayerRun())
        {
            // set_Erase true makes the second stroke an erase that crosses the first, then it is
            // undone and redone.
            var log = run.FirstStart(Lines(PaintMix, Stroke(900, 300, 1000, 300), new[] { "call BrushSettings.set_Erase true" }, Stroke(950, 250, 950, 450),
                new[] { "key LeftControl+Z", "frames 3", "key LeftControl+Y", "frames 3" }, Save));
            // Undoing index 1 replays one step, so the erase is recorded as its own step after the
            // paint stroke.
            Assert.Contains("Undoing stroke indexed 1\nRecreate Paint using 1 useful history steps", log);
            Assert.Equal("Albedo.png 256 Displacement.exr Gloss.png 256 Metalness.png 256", Maps(run));
        }
    }

    [Fact]
    public void AClearedMapTakesALoadedImage()
    {
        using (var run = new PlayerRun())
        {
            var image = Path.Combine(MixTests.AddRockToLibrary(run), "rock_albedo.png");
            // ButtonDelete clears the selected Albedo and then Metalness map, and the image is
            // loaded into Metalness, which is still selected.
            var log = run.FirstStart(Lines(PaintMix, Stroke(900, 300, 1000, 300), new[]
            {
                "call LayerStackItem#Albedo.SelectMe", "call LayerOrganizer.ButtonDelete",
                "call LayerStackItem#Metalness.SelectMe", "call LayerOrganizer.ButtonDelete", "call LayerOrganizer.ButtonLoadImage", "browse " + image, "frames 3",
            }, Save));
            // Clearing a map is a step of the painting history.
            Assert.Contains("Adding clear map call to painting history: Albedo", log);
            // The cleared albedo is saved without a file, while Metalness is saved with the loaded
            // image.
            Assert.Equal("Displacement.exr Gloss.png 256 Metalness.png 256", Maps(run));
            var dir = Directory.GetDirectories(run.PathOf("Files/Projects/Walls/Rocks/Paint")).Single();
            // One opaque pixel of the saved Metalness is compared against the expected colour of
            // the loaded image.
            Assert.Equal(Color.FromArgb(255, 150, 100, 60), new Bitmap(Path.Combine(dir, "Metalness.png")).GetPixel(100, 100));
        }
    }

    [Fact]
    public void ThePaintResolutionResizesThePaintMaps()
    {
        using (var run = new PlayerRun())
        {
            // Resolution option 1 is set after a stroke, so the existing maps are resized before
            // the save.
            run.FirstStart(Lines(PaintMix, Stroke(900, 300, 1000, 300), new[] { "call LayerControls.SetPaintLayerResolution 1", "frames 3" }, Save));
            // All three PNG maps are 512 px, double the mix's 256.
            Assert.Equal("Albedo.png 512 Displacement.exr Gloss.png 512 Metalness.png 512", Maps(run));
        }
    }

    [Fact]
    public void TheBrushColoursAreSavedAsAPreset()
    {
        using (var run = new PlayerRun())
        {
            File.WriteAllText(run.PathOf("Rust.xml"), "<MaterialValues PresetVersion=\"1\"><Albedo><r>0.5</r><g>0.2</g><b>0.1</b><a>1</a></Albedo></MaterialValues>");
            // TogglePressed opens the brush colour preset menu, SavePreset asks for a name in a
            // popup, and Red becomes Red.xml under Files/Presets/Colors.
            run.FirstStart(Lines(PaintMix, new[]
            {
                "call BrushManager.LoadColorPreset " + run.PathOf("Rust.xml"), "call PresetMenu#BrushColorPresets.TogglePressed",
                "call PresetMenu#BrushColorPresets.SavePreset", "set Popup.UserInputField Red", "click Popup.ButtonOK", "frames 3",
            }));
            // Whitespace is removed so an indented saved file still matches the compact expected
            // fragment.
            var red = string.Concat(File.ReadAllText(run.PathOf("Files/Presets/Colors/Red.xml")).Where(c => !char.IsWhiteSpace(c)));
            Assert.Contains("<Albedo><r>0.5</r><g>0.2</g><b>0.1</b>", red);
        }
    }

    [Fact]
    public void AnUnreadableImageGivesTheLayersOwnWarning()
    {
        using (var run = new PlayerRun())
        {
            // A text file is not an image, so loading it into a map has to fail.
            File.WriteAllText(run.PathOf("notes.txt"), "notes");
            var log = run.FirstStart(Lines(PaintMix, new[]
                { "call LayerStackItem#Metalness.SelectMe", "call LayerOrganizer.ButtonLoadImage", "browse " + run.PathOf("notes.txt"), "frames 3" }));
            // The warning names both the file and the Metalness layer it was to go into.
            Assert.Contains("Warning: Could not load " + run.PathOf("notes.txt") + " into Metalness", log);
        }
    }
}
