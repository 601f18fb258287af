using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

/// <summary>Starts the program (build/Player.exe under Mono) in a home folder of its own, feeding it input lines.</summary>
public sealed class PlayerRun : IDisposable
{
    public readonly string Home = Path.Combine(Path.GetTempPath(), "mixer-test-" + Guid.NewGuid().ToString("N"));

    public PlayerRun() { Directory.CreateDirectory(Home); }

    public string PathOf(string relative) { return Path.Combine(Home, relative); }

    /// <summary>Runs one start of the program with these lines, then quit; returns what it printed.</summary>
    public string Start(params string[] lines)
    {
        var dir = Path.GetDirectoryName(typeof(PlayerRun).Assembly.Location);
        var info = new ProcessStartInfo("mono", "\"" + Path.Combine(dir, "Player.exe") + "\"")
        {
            UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
        };
        info.EnvironmentVariables["HOME"] = Home;
        info.EnvironmentVariables["UNITY_PERSISTENT_DATA_PATH"] = PathOf("persistent");
        info.EnvironmentVariables["UNITY_TEMPORARY_CACHE_PATH"] = PathOf("cache");
        using (var p = Process.Start(info))
        {
            var err = p.StandardError.ReadToEndAsync();
            var output = p.StandardOutput.ReadToEndAsync();
            foreach (var line in lines) p.StandardInput.WriteLine(line);
            p.StandardInput.WriteLine("quit");
            p.StandardInput.Close();
            if (!p.WaitForExit(120000)) { p.Kill(); throw new TimeoutException("The program did not quit:\n" + output.Result); }
            return output.Result + err.Result;
        }
    }

    /// <summary>A first start: the setup scene gets a library and a data folder, then the main scene runs the lines.</summary>
    public string FirstStart(params string[] lines)
    {
        var setup = new[]
        {
            "set InitialPathsSetup.LibraryPathField " + PathOf("Library"),
            "set InitialPathsSetup.DataPathField " + PathOf("Files"),
            "call InitialPathsSetup.PressedOK",
            "click Popup.ButtonOK",
            "frames 3",
        };
        return Start(setup.Concat(lines).ToArray());
    }

    public void Dispose() { try { Directory.Delete(Home, true); } catch (IOException) { } }
}
