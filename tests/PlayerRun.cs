/*
 * Runs the program under Mono as a child process with a home folder of its own, writes input lines
 * and then quit to its standard input, and returns what it printed. Each start sets HOME,
 * UNITY_PERSISTENT_DATA_PATH and UNITY_TEMPORARY_CACHE_PATH inside that folder and sends host and
 * analytics traffic to one local server process, started on first use and shared by all runs.
 * FirstStart adds the path setup lines a new home folder needs, and plain Start serves later
 * starts of the same run, which keep what earlier starts wrote.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

/// <summary>Starts the program (build/Player.exe under Mono) in a home folder of its own, feeding it input lines.</summary>
public sealed class PlayerRun : IDisposable
{
    /// <summary>
    /// A GUID without hyphens makes each run's folder unique, so tests running at once do not share
    /// files.
    /// </summary>
    public readonly string Home = Path.Combine(Path.GetTempPath(), "mixer-test-" + Guid.NewGuid().ToString("N"));

    /// <summary>Settings (environment variables) of this run's starts, e.g. UNITY_APP_VERSION.</summary>
    public readonly Dictionary<string, string> Env = new Dictionary<string, string>();

    public PlayerRun() { Directory.CreateDirectory(Home); }

    /// <summary>
    /// E.g. PathOf("Files") gives Home/Files.
    /// </summary>
    public string PathOf(string relative) { return Path.Combine(Home, relative); }

    /// <summary>The server stand-in (build/Server.exe) for the whole test run: a free port, a copy of its data folder.</summary>
    public static readonly string ServerData = Path.Combine(Path.GetTempPath(), "mixer-server-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Lazy runs this body once, on the first read of ServerPort.Value, and its default thread-safe
    /// mode keeps parallel starts from launching two servers.
    /// </summary>
    static readonly Lazy<int> ServerPort = new Lazy<int>(() =>
    {
        var dir = Path.GetDirectoryName(typeof(PlayerRun).Assembly.Location);
        foreach (var f in Directory.GetFiles(Path.Combine(dir, "ServerData"), "*", SearchOption.AllDirectories))
        {
            // The path after the source root is appended to the target root, so subfolders are
            // kept in the copy.
            var target = ServerData + f.Substring(Path.Combine(dir, "ServerData").Length);
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            File.Copy(f, target);
        }
        // Binding port 0 lets the system pick a free port, which is read and then released for the
        // server to bind.
        var free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        int port = ((IPEndPoint)free.LocalEndpoint).Port;
        free.Stop();
        var started = new ManualResetEventSlim();
        var server = new Process { StartInfo = new ProcessStartInfo("mono", "\"" + Path.Combine(dir, "Server.exe") + "\" " + port + " \"" + ServerData + "\"")
            { UseShellExecute = false, RedirectStandardOutput = true } };
        // Any output line counts as the server having started.
        server.OutputDataReceived += (s, e) => started.Set();
        server.Start();
        server.BeginOutputReadLine();
        // If no line comes within 20 seconds, the port is returned anyway.
        started.Wait(20000);
        // Kills the server and deletes its data copy when the AppDomain unloads or the process
        // exits, ignoring any exception.
        EventHandler stop = (s, e) => { try { server.Kill(); Directory.Delete(ServerData, true); } catch (Exception) { } };
        AppDomain.CurrentDomain.DomainUnload += stop;
        AppDomain.CurrentDomain.ProcessExit += stop;
        return port;
    });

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
        info.EnvironmentVariables["UNITY_HOST_MAP"] = "*=127.0.0.1:" + ServerPort.Value;
        info.EnvironmentVariables["UNITY_ANALYTICS_URL"] = "http://127.0.0.1:" + ServerPort.Value + "/analytics";
        // Entries in Env are applied last, so they override the settings above.
        foreach (var e in Env) info.EnvironmentVariables[e.Key] = e.Value;
        using (var p = Process.Start(info))
        {
            // Both output streams are read asynchronously before any input is written, so the
            // child cannot block on a full output pipe.
            var err = p.StandardError.ReadToEndAsync();
            var output = p.StandardOutput.ReadToEndAsync();
            foreach (var line in lines) p.StandardInput.WriteLine(line);
            p.StandardInput.WriteLine("quit");
            // Closing stdin after quit marks the end of the input.
            p.StandardInput.Close();
            // Waits two minutes; on time-out the process is killed and its output so far goes into
            // the exception.
            if (!p.WaitForExit(120000)) { p.Kill(); throw new TimeoutException("The program did not quit:\n" + output.Result); }
            // Stderr is appended after all of stdout, not interleaved with it.
            return output.Result + err.Result;
        }
    }

    /// <summary>A first start: the setup scene gets a library and a data folder, then the main scene runs the lines.</summary>
    public string FirstStart(params string[] lines)
    {
        // Library and data paths inside the home folder; the popup OK confirms them and three
        // frames pass before the test's lines.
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

    /// <summary>
    /// Only IOException is ignored, e.g. a file still held open.
    /// </summary>
    public void Dispose() { try { Directory.Delete(Home, true); } catch (IOException) { } }
}
