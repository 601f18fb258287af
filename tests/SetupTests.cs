/*
 * Drives the player through its first-start folder setup with scripted commands, then checks the
 * log and the folders and files left behind. Each test wraps a PlayerRun in using, so the run is
 * disposed when the test ends. Each call to run.Start returns the log of one start, with each
 * command echoed after "> ". The first test makes three starts on the same run, so the folders,
 * library file and stored paths written by the first start decide what the later starts do.
 */
using System.IO;
using Xunit;

public class SetupTests
{
    [Fact]
    public void FirstStartSetsUpTheFoldersThenTheSecondGoesStraightToTheMix()
    {
        using (var run = new PlayerRun())
        {
            string lib = run.PathOf("Library"), data = run.PathOf("Files");
            // The OK press brings up a library update popup, and it must be confirmed before the
            // folders and the library file exist and the main scene loads.
            var log = run.Start(
                "set InitialPathsSetup.LibraryPathField " + lib,
                "set InitialPathsSetup.DataPathField " + data,
                "call InitialPathsSetup.PressedOK",
                "show Popup",
                "click Popup.ButtonOK",
                "frames 5");
            Assert.Contains("Asking user to enter library and save paths", log);
            Assert.Contains("[PopupTemplate(Clone)] LIBRARY UPDATE | Your Library structure needs an update", log);
            // Each listed folder, including the nested preset folders, must exist under the data
            // folder; a failure message carries the whole log.
            foreach (var dir in new[] { "Projects", "Presets/Export/Specular", "Presets/Export/Metalness", "Presets/Colors", "Presets/Download Settings" })
                Assert.True(Directory.Exists(Path.Combine(data, dir)), dir + "\n" + log);
            Assert.True(File.Exists(Path.Combine(lib, "library.qms")), log);
            Assert.Contains("Scene loaded: Mixer/Mixer", log);

            // A second start on the same run reads the stored paths, so the setup prompt must not
            // appear again.
            log = run.Start("frames 5");
            Assert.DoesNotContain("Asking user to enter library and save paths", log);
            Assert.Contains("Scene loaded: Mixer/Mixer", log);

            // A library folder gone since: the setup shows the stored folders again.
            Directory.Delete(lib, true);
            log = run.Start("show InitialPathsSetup");
            Assert.Contains("Asking user to enter library and save paths", log);
            // Searching only after the echoed show command makes the form's own output supply the
            // stored library path, not an earlier log line.
            Assert.Contains(lib, log.Substring(log.IndexOf("> show")));
        }
    }

    [Fact]
    public void AnEmptyLibraryPathGivesTheErrorPopup()
    {
        using (var run = new PlayerRun())
        {
            // The library field is set with no value, so it is empty, and the error popup must
            // keep the main scene from loading.
            var log = run.Start(
                "set InitialPathsSetup.LibraryPathField",
                "set InitialPathsSetup.DataPathField " + run.PathOf("Files"),
                "call InitialPathsSetup.PressedOK",
                "frames 3",
                "show ErrorPanel2");
            Assert.DoesNotContain("Scene loaded: Mixer/Mixer", log);
            Assert.Contains("[Local Library] Path cannot be the empty string", log);
        }
    }

    [Fact]
    public void ThePathFieldsWarnOfAMissingFolderAndTabMovesToTheOther()
    {
        using (var run = new PlayerRun())
        {
            string lib = run.PathOf("Library");
            var log = run.Start("set InitialPathsSetup.LibraryPathField " + lib, "set InitialPathsSetup.DataPathField " + run.Home,
                "click LibraryPathField", "frames 2", "key Tab", "frames 2", "mouse 960 500", "down 0");
            // Leaving a field ends its edit: Tab leaves the library field for the data field, a press elsewhere leaves that.
            Assert.Contains("> key Tab\n" + lib + " does not exist.\n> frames 2\n> mouse 960 500\n> down 0\n" + run.Home + " exists.\n", log);
        }
    }
}
