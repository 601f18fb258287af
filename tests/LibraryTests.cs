using System;
using System.IO;
using System.Linq;
using Xunit;

/// <summary>The local library: its database at start, adding zips and folders, browsing, old layouts.</summary>
public class LibraryTests
{
    // A 4x4 PNG, for every map.
    static readonly byte[] Png = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAQAAAAECAIAAAAmkwkpAAAAEElEQVR42mOoSPCAIwbiOADXQxIBJv6gVgAAAABJRU5ErkJggg==");

    /// <summary>An asset folder as a download leaves it: its JSON (id under idKey, none if null) and two maps.</summary>
    static string Asset(string folder, string id, string name, string categories, string tag, string idKey = "id")
    {
        Directory.CreateDirectory(folder);
        foreach (var map in new[] { "Albedo", "Normal" }) File.WriteAllBytes(Path.Combine(folder, id + "_" + map + ".png"), Png);
        File.WriteAllText(Path.Combine(folder, id + ".json"), "{" + (idKey == null ? "" : "\"" + idKey + "\": \"" + id + "\", ")
            + "\"name\": \"" + name + "\", \"categories\": [\"" + categories.Replace(" ", "\", \"") + "\"], \"tags\": [\"" + tag
            + "\"], \"averageColor\": \"#806040\", \"version\": 2, \"maps\": [{\"type\": \"albedo\", \"uri\": \"" + id
            + "_Albedo.png\"}, {\"type\": \"normal\", \"uri\": \"" + id + "_Normal.png\"}]}");
        return folder;
    }

    /// <summary>What the browser lists last, or right after that input line.</summary>
    static string Shown(string log, string line = null)
    {
        // A given line must appear in the log as "> line"; otherwise IndexOf returns -1 and
        // Substring throws.
        var lines = log.Substring(line == null ? 0 : log.IndexOf("> " + line)).Split('\n').Select(l => l.Trim());
        // Without a line this is the last "Library shows" entry, and Last throws if there is none.
        // With a line it is the log line straight after that input.
        return line == null ? lines.Last(l => l.StartsWith("Library shows")) : lines.Skip(1).First();
    }

    /// <summary>
    /// Only the count and the presence of each item are checked, not their order.
    /// </summary>
    static void ShowsOnly(string shown, params string[] items)
    {
        // Items are matched as substrings, so a bare name also matches the same name followed by
        // its id.
        Assert.StartsWith("Library shows " + items.Length + " assets: ", shown);
        foreach (var item in items) Assert.Contains(item, shown);
    }

    [Fact]
    public void TheDatabaseFillsAtStartAndDropsAssetsWhoseFoldersAreGone()
    {
        using (var run = new PlayerRun())
        {
            Asset(run.PathOf("Library/Downloaded/surface/Rock_rock01"), "rock01", "Mossy Rock", "surface rock", "moss");
            var wood = Asset(run.PathOf("Library/Downloaded/surface/Wood_wood01"), "wood01", "Old Planks", "surface wood", "planks");
            var log = run.FirstStart("frames 5");
            // Three assets are found: the two written here and Sample Ground.
            Assert.Contains("Found assets 3", log);
            ShowsOnly(Shown(log), "Sample Ground (sample01)", "Mossy Rock (rock01)", "Old Planks (wood01)");
            Assert.True(File.Exists(run.PathOf("persistent/Settings/MegascansDB.db")), log);

            Directory.Delete(wood, true);
            // Start rather than FirstStart reuses the database from the first run, so the dropped
            // folder has to be noticed and removed from it.
            log = run.Start("frames 5");
            Assert.Contains("Removing asset wood01 from the database.", log);
            ShowsOnly(Shown(log), "Sample Ground (sample01)", "Mossy Rock (rock01)");
        }
    }

    [Fact]
    public void AZipOfAnAssetAndAFolderOfAssetsGoIntoTheLibrary()
    {
        using (var run = new PlayerRun())
        {
            // The zip's name has the form name, id, resolution, type, "ms".
            string zip = run.PathOf("Old_Planks_wood01_2K_surface_ms.zip"), folder = run.PathOf("Assets");
            using (var z = new Ionic.Zip.ZipFile())
            {
                z.AddDirectory(Asset(run.PathOf("zipped"), "wood01", "Old Planks", "surface wood", "planks"));
                z.Save(zip);
            }
            Asset(Path.Combine(folder, "a"), "brick01", "Red Bricks", "surface brick red", "wall");
            Asset(Path.Combine(folder, "b"), "tile01", "Blue Tiles", "surface tile", "floor");
            // A JSON without an id is skipped; the rest of the folder still goes in.
            Asset(Path.Combine(folder, "c"), "x1", "No Id", "surface rock", "none", null);
            var log = run.FirstStart("call MixerManager.BrowseForZips", "browse " + zip, "frames 100",
                "call MixerManager.BrowseForAssetsFolder", "browse " + folder, "frames 100");
            Assert.Contains("Dialog \"Choose Megascans zip(s) to add to Library\": choose a file (zip)", log);
            // The zip's asset is expected under a folder named from the zip's name. The loose
            // assets are expected under folders named from their categories after the type,
            // followed by the id.
            foreach (var json in new[] { "Old_Planks_wood01/wood01.json", "Brick_Red_brick01/brick01_Normal.png", "Tile_tile01/tile01.json" })
                Assert.True(File.Exists(run.PathOf("Library/Downloaded/surface/" + json)), json + "\n" + log);
            ShowsOnly(Shown(log), "Sample Ground (sample01)", "Old Planks (wood01)", "Red Bricks (brick01)", "Blue Tiles (tile01)");
        }
    }

    [Fact]
    public void TheBrowserFiltersByTypeCategoryAndSearchText()
    {
        using (var run = new PlayerRun())
        {
            Asset(run.PathOf("Library/Downloaded/surface/Rock_rock01"), "rock01", "Mossy Rock", "surface rock", "lichen");
            Asset(run.PathOf("Library/Downloaded/atlas/Wood_wood01"), "wood01", "Old Planks", "atlas wood", "planks");
            // Each setting is paired with a reset, so every check starts from the full list.
            var log = run.FirstStart("frames 5",
                "set BridgeBrowser.TypeDropdown atlas", "set BridgeBrowser.TypeDropdown All Types",
                "set BridgeBrowser.MaterialDropdown Rock", "set BridgeBrowser.MaterialDropdown Category",
                "set BridgeBrowser.Searchbar lichen", "set BridgeBrowser.Searchbar sample");
            Assert.Equal("Library shows 1 assets: Old Planks (wood01)", Shown(log, "set BridgeBrowser.TypeDropdown atlas"));
            ShowsOnly(Shown(log, "set BridgeBrowser.TypeDropdown All Types"), "Sample Ground", "Mossy Rock", "Old Planks");
            Assert.Equal("Library shows 1 assets: Mossy Rock (rock01)", Shown(log, "set BridgeBrowser.MaterialDropdown Rock"));
            // "lichen" is only a tag of rock01, so the search covers tags as well as names.
            Assert.Equal("Library shows 1 assets: Mossy Rock (rock01)", Shown(log, "set BridgeBrowser.Searchbar lichen"));
            Assert.Equal("Library shows 1 assets: Sample Ground (sample01)", Shown(log, "set BridgeBrowser.Searchbar sample"));
        }
    }

    [Fact]
    public void TheSampleAssetIsAddedAsASurfaceLayerWithItsMaps()
    {
        using (var run = new PlayerRun())
        {
            // A new mix at the smallest working resolution first, so the layer's maps are small.
            var log = run.FirstStart("call CanvasFader#PopupNewProject.FadeIn", "set PopupNewProject.ProjectName Sample",
                "set PopupNewProject.Resolution 256 px", "call PopupNewProject.PressedOK", "frames 5",
                "call LayerOrganizer.AddLayerFromFolder " + run.PathOf("Library/Downloaded/surface/Ground_sample01"), "frames 5");
            Assert.Contains("Albedo - best matched file: " + run.PathOf("Library/Downloaded/surface/Ground_sample01/sample01_Albedo.png"), log);
            Assert.Contains("Normal - best matched file: " + run.PathOf("Library/Downloaded/surface/Ground_sample01/sample01_Normal.png"), log);
            // Only a layer whose maps all loaded or were made gets its meta.
            Assert.Contains("Setting up meta for Sample Ground", log);
        }
    }

    [Fact]
    public void DraggingARowOntoTheLayerStackAddsItsAssetAsALayerOfItsType()
    {
        using (var run = new PlayerRun())
        {
            Asset(run.PathOf("Library/Downloaded/surface/Rock_rock01"), "rock01", "Mossy Rock", "surface rock", "moss");
            var json = Path.Combine(Asset(run.PathOf("Library/Downloaded/atlas/Leaves_lf03"), "lf03", "Oak Leaves", "atlas leaf", "green"), "lf03.json");
            // An atlas has an opacity map as well.
            File.WriteAllBytes(Path.Combine(Path.GetDirectoryName(json), "lf03_Opacity.png"), Png);
            // The opacity entry is inserted at the start of the maps array.
            File.WriteAllText(json, File.ReadAllText(json).Replace("\"maps\": [", "\"maps\": [{\"type\": \"opacity\", \"uri\": \"lf03_Opacity.png\"}, "));
            var log = run.FirstStart(MixTests.NewMix.Concat(new[]
            {
                "set BridgeBrowser.TypeDropdown surface", "frames 2", "show BridgeBrowser",
                "call DragObject#rock01.OnBeginDrag", "mouse 20 20", "call DragObject#rock01.OnEndDrag", "frames 5",
                "set BridgeBrowser.TypeDropdown All Types", "frames 2", "call DragObject#lf03.OnBeginDrag", "call DragObject#lf03.OnEndDrag", "frames 5",
                // Let go outside the layer stack.
                "call DragObject#sample01.OnBeginDrag", "mouse 900 500", "call DragObject#sample01.OnEndDrag", "frames 5", "show LayerOrganizer",
            }).ToArray());
            // With the type filter on surface, the atlas lf03 is not listed.
            Assert.Contains("[BridgeBrowser] Mossy Rock | Sample Ground", log);
            Assert.Contains("Setting up meta for Mossy Rock", log);
            // Only an atlas layer fits its opacity map, after the frequency tweaks.
            Assert.Contains("Adjusting displacement frequencies\nTwo step UV adjust\nDirect UV adjust\nSetting up meta for Oak Leaves", log);
            // Sample Ground was let go outside the stack, so only two layers are added.
            Assert.Contains("[LayerOrganizer] Mossy Rock | Oak Leaves", log);
        }
    }

    [Fact]
    public void AnOldLibraryLayoutIsUpgraded()
    {
        using (var run = new PlayerRun())
        {
            Asset(run.PathOf("Library/Megascans/surfaces/Wood_wood01"), "wood01", "Old Planks", "surface wood", "planks");
            Asset(run.PathOf("Library/Imported/surfaces/Blue Tiles"), "tile8", "Blue Tiles", "surfaces tile", "floor");
            Asset(run.PathOf("Library/My Assets/atlases/Leaves"), "leaf7", "Leaves", "atlases leaf", "green");
            // A folder that cannot be moved stops the upgrade; OK on the popup to close files offers it again for the chosen library.
            string locked = run.PathOf("Library/Megascans/surfaces"), log;
            // chattr +i makes the folder immutable so it cannot be moved. The finally block clears
            // the flag so later runs and cleanup can touch the folder.
            System.Diagnostics.Process.Start("chattr", "+i \"" + locked + "\"").WaitForExit();
            try { log = run.FirstStart("show Popup", "click Popup.ButtonOK", "frames 3"); }
            finally { System.Diagnostics.Process.Start("chattr", "-i \"" + locked + "\"").WaitForExit(); }
            Assert.Contains("UPGRADING LIBRARY FOLDER STRUCTURE", log);
            Assert.Contains(" to " + run.PathOf("Library/Downloaded"), log.Substring(log.LastIndexOf("> click Popup.ButtonOK")));
            // With the lock gone, a fresh start completes the upgrade.
            log = run.FirstStart("frames 5");
            foreach (var old in new[] { "Megascans", "Imported", "My Assets" })
                Assert.False(Directory.Exists(run.PathOf("Library/" + old)), old + "\n" + log);
            Assert.True(File.Exists(run.PathOf("Library/Downloaded/surface/Wood_wood01/wood01.json")), log);
            // Imported and My Assets go to Custom, and the plural type names in the old layout
            // become singular in the JSON.
            Assert.Contains("\"surface\"", File.ReadAllText(run.PathOf("Library/Custom/surface/Blue Tiles/tile8.json")));
            Assert.Contains("\"atlas\"", File.ReadAllText(run.PathOf("Library/Custom/atlas/Leaves/leaf7.json")));
            Assert.Contains("LibraryVersion=\"2\"", File.ReadAllText(run.PathOf("Library/library.qms")));
            ShowsOnly(Shown(log), "Sample Ground", "Old Planks (wood01)", "Blue Tiles (tile8)", "Leaves (leaf7)");
        }
    }

    [Fact]
    public void ABrokenZipOrAJsonWithoutIdGivesTheCodesErrorAndAnUnderscoreIdIsListed()
    {
        using (var run = new PlayerRun())
        {
            Asset(run.PathOf("Library/Downloaded/surface/NoId_x1"), "x1", "No Id", "surface rock", "none", null);
            Asset(run.PathOf("Library/Downloaded/surface/Wood_wood01"), "wood01", "Old Planks", "surface wood", "planks", "_id");
            string zip = run.PathOf("Broken_x_2K_surface_ms.zip");
            File.WriteAllBytes(zip, new byte[] { 0x50, 0x4B, 3, 4, 1, 2, 3 });
            var log = run.FirstStart("frames 5", "call MixerManager.BrowseForZips", "browse " + zip, "frames 100");
            // The JSON without an id stops before anything is written; the one with only "_id" is listed.
            Assert.Single(log.Split('\n'), l => l.Contains("NullReferenceException"));
            Assert.Contains("at DatabaseHelper.AddAssetToDB", log);
            ShowsOnly(Shown(log), "Sample Ground (sample01)", "Old Planks (wood01)");
            // The archive has no JSON to add.
            Assert.Contains("IndexOutOfRangeException", log.Substring(log.IndexOf("> browse")));
            Assert.Contains("UnzipAndAddToLibrary", log);
        }
    }
}
