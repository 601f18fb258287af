/*
 * Runs the store browser, sign-in, acquiring and downloading, the licence window, the update check
 * and the startup analytics event against the server that PlayerRun starts. The tests check log
 * lines and the files written into the run's folders. Shown pulls out what each "show" command
 * printed for one window, in order, so tests can index its successive outputs. SignIn is the
 * command list for logging in with a given address. Some tests use two runs in turn as two
 * computers sharing one account: the second run finds what the first acquired. Environment
 * variables on a run set the host mapping and the reported app version.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

// The online jobs, through the server stand-in that PlayerRun starts.
public class OnlineStoreTests
{
    /// <summary>What each "show Type" line printed, in order.</summary>
    public static string[] Shown(string log, string type)
    {
        var lines = log.Split('\n');
        // For each line that equals "> show Type" once trailing whitespace such as a carriage
        // return is trimmed, this takes the next line starting with "[". Lines in between that
        // lack the bracket, such as a "No … in the scene" message, are skipped, and First throws
        // if no bracketed line follows.
        return lines.Select((l, i) => l.TrimEnd() == "> show " + type ? lines.Skip(i + 1).First(n => n.StartsWith("[")) : null)
            .Where(s => s != null).ToArray();
    }

    public static string[] SignIn(string email)
    {
        // Signs in with the given address and a fixed password, then waits thirty frames before
        // the next command.
        return new[] { "call MegascansBrowser.ShowLoginWindow", "set MegascansLoginWindow.username " + email,
            "set MegascansLoginWindow.password secret", "call MegascansBrowser.Login", "frames 30" };
    }

    [Fact]
    public void TheStoreBrowserSearchesAndFilters()
    {
        using (var run = new PlayerRun())
        {
            var log = run.FirstStart("call MegascansBrowser.Open", "wait RebuildGrid", "show MegascansBrowser",
                "key Return set MegascansBrowser.Searchbar leaves", "frames 30", "show MegascansBrowser",
                "call CategoryViewButton.ShowSubCategories", "frames 30", "show MegascansBrowser",
                "set MegascansBrowser.TypesDropdown Atlas", "frames 30", "show MegascansBrowser",
                "call CategoryViewButton.ShowSubCategories", "call MegascansBrowser.OpenAssetInBrowser lvsmp02", "frames 30", "show MegascansBrowser");
            // The five entries are the five show outputs in command order: the start page, the
            // search, the category button, the atlas filter and the opened asset.
            var shown = Shown(log, "MegascansBrowser");
            // Newest first, a page of two of the three assets; the category tree counts all three.
            Assert.StartsWith("[MegascansBrowser] Maple Leaves | 30 pts | Beach Sand | 0 pts | All | 3 |", shown[0]);
            Assert.StartsWith("[MegascansBrowser] Maple Leaves | 30 pts | All", shown[1]);
            // The newest category button (Sand) clears the search.
            Assert.StartsWith("[MegascansBrowser] Beach Sand | 0 pts | All", shown[2]);
            // No atlas among the sand: nothing found, and the categories without atlases hide.
            Assert.Equal("[MegascansBrowser] All | 1 | Foliage | 1 | Leaves | 1", shown[3]);
            // The asset's id searched within the newest category left (Foliage) and the atlas type.
            Assert.Contains("assetType:Atlas query:Foliage  lvsmp02", log);
            Assert.StartsWith("[MegascansBrowser] Maple Leaves | 30 pts | All", shown[4]);
        }
    }

    [Fact]
    public void SigningInShowsTheUnpaidAccount()
    {
        using (var run = new PlayerRun())
        {
            // The first login sends an address without a password and must fail before SignIn
            // succeeds with the same address.
            var log = run.FirstStart(new[] { "call MegascansBrowser.Open", "wait RebuildGrid", "call MegascansBrowser.ShowLoginWindow",
                "set MegascansLoginWindow.username ann@example.org", "call MegascansBrowser.Login", "frames 30", "show ErrorPanel2" }
                .Concat(SignIn("ann@example.org")).Concat(new[] { "show MegascansBrowser",
                "key Return call MegascansBrowser.SearchFieldEnter leaves", "frames 30", "call MegascansBrowserButton.Clicked", "frames 10",
                "show AcquireAndDownloadManager", "click AcquireAndDownloadManager.OkButton", "frames 30", "show ErrorPanel2" }).ToArray());
            Assert.Equal("[Login failed: ] Email and password are required | LOGIN FAILED: ", Shown(log, "ErrorPanel2")[0]);
            Assert.EndsWith("| ann@example.org", Shown(log, "MegascansBrowser")[0]);
            // A successful sign-in writes the settings file under the persistent folder.
            Assert.True(File.Exists(run.PathOf("persistent/Settings/settings.dat")), log);
            // An empty wallet: the asset of 30 points is not acquired.
            Assert.StartsWith("[AcquireAndDownloadManager] Wallet: 0 | Points: 30 | Maple Leaves, 1x1 m", Shown(log, "AcquireAndDownloadManager")[0]);
            // Index 1 because the error panel's first output was the failed login.
            Assert.Equal("[Download failed] Maple Leaves: Not enough points: 30 needed, 0 in the wallet | DOWNLOAD FAILED",
                Shown(log, "ErrorPanel2")[1]);
        }
    }

    [Fact]
    public void TwoFreeAssetsAreAcquiredAndDownloadedIntoTheLibrary()
    {
        // Eight hex digits of a new GUID ("N" format, no hyphens) give an address not used by
        // earlier runs, so the account starts with nothing acquired. The second run below signs in
        // with the same address.
        string email = "cat" + Guid.NewGuid().ToString("N").Substring(0, 8) + "@example.org";
        using (var run = new PlayerRun())
        {
            var log = run.FirstStart(new[] { "call MegascansBrowser.Open", "wait RebuildGrid" }.Concat(SignIn(email)).Concat(new[] {
                "key Return call MegascansBrowser.SearchFieldEnter sand", "frames 30", "call MegascansBrowserButton.Clicked", "frames 10",
                "show AcquireAndDownloadManager", "click AcquireAndDownloadManager.OkButton", "frames 60",
                "key Return call MegascansBrowser.SearchFieldEnter rock", "frames 30", "call MegascansBrowserButton.Clicked", "frames 10",
                "show AcquireAndDownloadManager", "click AcquireAndDownloadManager.OkButton", "frames 60", "show MegascansBrowser" }).ToArray());
            // The download settings ask for 4096, the account allows 2048: the dialog warns of it.
            foreach (var dialog in Shown(log, "AcquireAndDownloadManager"))
                Assert.Matches(@"^\[AcquireAndDownloadManager\] Wallet: 0 \| Points: 0 \| (Beach Sand|Mossy Rock), 2x2 m \| \1 \| Max Available Resolution: 2048", dialog);
            Assert.StartsWith("[MegascansBrowser] Mossy Rock | Acquired", Shown(log, "MegascansBrowser")[0]);
            Assert.True(File.Exists(run.PathOf("Library/Downloaded/surface/beach-sand_snbch01/snbch01_4K_Albedo.png")), log);
            Assert.True(File.Exists(run.PathOf("Library/Downloaded/surface/mossy-rock_rkmsy01/rkmsy01_2K_Normal.png")), log);
            Assert.Contains("Library shows 3 assets: ", log); // the two and the sample library's one
            // Exactly two dialogs, one for each asset acquired.
            Assert.Equal(2, Shown(log, "AcquireAndDownloadManager").Length);
        }
        // Another computer, with its own download settings (1024): the bulk download asks for the sign-in, then
        // fetches each acquired asset once.
        using (var run = new PlayerRun())
        {
            Directory.CreateDirectory(run.PathOf("Files/Presets/Download Settings"));
            // A download-settings preset written before start that selects dropdown entry 0, which
            // the log below reports as 1024.
            File.WriteAllText(run.PathOf("Files/Presets/Download Settings/DownloadSettings_Surface.xml"),
                "<DownloadSettings PresetVersion=\"1\"><ResolutionDropdownSelection>0</ResolutionDropdownSelection></DownloadSettings>");
            // The bulk download is asked for while signed out, so it brings up the sign-in; a
            // hundred frames let both downloads finish.
            var log = run.FirstStart(new[] { "call MegascansBrowser.Open", "wait RebuildGrid", "call MegascansBrowser.DownloadAllAcquriedAssets",
                "frames 10", "set MegascansLoginWindow.username " + email, "set MegascansLoginWindow.password secret", "call MegascansBrowser.Login",
                "frames 100" });
            Assert.Contains("AcquiredAsssets.count:2", log);
            // Two Downloading lines: each acquired asset is fetched once.
            Assert.Equal(2, log.Split('\n').Count(l => l.StartsWith("Downloading ")));
            Assert.Contains("resolutionFromDownloadSettings:1024", log);
            Assert.True(File.Exists(run.PathOf("Library/Downloaded/surface/beach-sand_snbch01/snbch01.json")), log);
            Assert.True(File.Exists(run.PathOf("Library/Downloaded/surface/mossy-rock_rkmsy01/rkmsy01.json")), log);
            Assert.Contains("Library shows 3 assets: ", log); // the two and the sample library's one
        }
    }

    [Fact]
    public void TheDownloadSettingsReachTheDownloadAndTheAssetShowsAcquired()
    {
        using (var run = new PlayerRun())
        {
            var log = run.FirstStart(new[] { "call MegascansBrowser.Open", "wait RebuildGrid" }.Concat(SignIn("dee@example.org")).Concat(new[] {
                "call DownloadSettingsMaps#DownloadSettingsSurface.set_IsNormalMapSelected false",
                "call DownloadSettingsUIContext#DownloadSettingsSurface.set_ResolutionDropdownSelection 0",
                "key Return call MegascansBrowser.SearchFieldEnter rock", "frames 30", "call MegascansBrowserButton.Clicked", "frames 10",
                "click AcquireAndDownloadManager.OkButton", "frames 60",
                "key Return call MegascansBrowser.SearchFieldEnter moss", "frames 30", "show MegascansBrowser" }).ToArray());
            // The resolution entry 0 is reported as 1024, and with the normal map turned off only
            // the albedo is written.
            Assert.Contains("resolutionFromDownloadSettings:1024", log);
            Assert.True(File.Exists(run.PathOf("Library/Downloaded/surface/mossy-rock_rkmsy01/rkmsy01_2K_Albedo.png")), log);
            Assert.False(File.Exists(run.PathOf("Library/Downloaded/surface/mossy-rock_rkmsy01/rkmsy01_2K_Normal.png")), log);
            // A later search for moss lists the downloaded asset as acquired.
            Assert.StartsWith("[MegascansBrowser] Mossy Rock | Acquired", Shown(log, "MegascansBrowser")[0]);
        }
        // Another computer: the bulk download of the one acquired asset finishes its progress bar, which then hides.
        using (var run = new PlayerRun())
        {
            // Sign-in follows the bulk download request here too, and a hundred frames let the
            // download of the one asset complete.
            var log = run.FirstStart(new[] { "call MegascansBrowser.Open", "wait RebuildGrid", "call MegascansBrowser.DownloadAllAcquriedAssets", "frames 10" }
                .Concat(SignIn("dee@example.org")).Concat(new[] { "frames 100", "show ProgressBar#0" }).ToArray());
            // The show command finds no progress bar, so the bar was removed once the download
            // finished.
            Assert.Contains("No ProgressBar in the scene", log);
        }
    }

    [Fact]
    public void TheBrushFilterOnAStoreWithoutBrushesCountsNone()
    {
        using (var run = new PlayerRun())
        {
            var log = run.FirstStart("call MegascansBrowser.Open", "wait RebuildGrid",
                "set MegascansBrowser.TypesDropdown Brush", "frames 30", "show MegascansBrowser");
            // Every category counts 0 brushes and hides.
            Assert.Equal("[MegascansBrowser] ", Shown(log, "MegascansBrowser")[0]);
        }
    }

    [Fact]
    public void ASearchAfterACategorySearchesAll()
    {
        using (var run = new PlayerRun())
        {
            // The toggle of the Rock category, then a search for sand.
            var log = run.FirstStart("call MegascansBrowser.Open", "wait RebuildGrid", "call MultiImageToggle#3.OnPointerClick", "frames 30",
                "show MegascansBrowser", "key Return call MegascansBrowser.SearchFieldEnter sand", "frames 30", "show MegascansBrowser");
            // The Rock toggle lists only Mossy Rock, and the following search for sand finds Beach
            // Sand, so the category no longer narrows the search.
            Assert.StartsWith("[MegascansBrowser] Mossy Rock | 0 pts | All", Shown(log, "MegascansBrowser")[0]);
            Assert.StartsWith("[MegascansBrowser] Beach Sand | 0 pts | All", Shown(log, "MegascansBrowser")[1]);
        }
    }

    [Fact]
    public void ScrollingTheListShowsTheNextPage()
    {
        using (var run = new PlayerRun())
        {
            // The pointer starts over the list; a page holds two of the three assets.
            var log = run.FirstStart("call MegascansBrowser.Open", "wait RebuildGrid", "scroll -1000", "frames 30", "show MegascansBrowser",
                "call MegascansBrowser.RebuildGrid", "frames 30", "call MegascansBrowser.RebuildGrid", "frames 10", "scroll -1000", "frames 30", "show MegascansBrowser");
            // Both outputs list all three assets; the second is read after the two rebuilds and a
            // new scroll.
            Assert.StartsWith("[MegascansBrowser] Maple Leaves | 30 pts | Beach Sand | 0 pts | Mossy Rock | 0 pts | All", Shown(log, "MegascansBrowser")[0]);
            // A second rebuild with the same filters loads nothing, and scrolling still loads the next page.
            Assert.StartsWith("[MegascansBrowser] Maple Leaves | 30 pts | Beach Sand | 0 pts | Mossy Rock | 0 pts | All", Shown(log, "MegascansBrowser")[1]);
        }
        using (var run = new PlayerRun())
        {
            // Offline (no host reaches a server): the failed request is asked for again by a reload.
            run.Env["UNITY_HOST_MAP"] = "offline.example=127.0.0.1:1";
            var log = run.FirstStart("call MegascansBrowser.Open", "wait Online store:", "frames 30", "call MegascansBrowser.RebuildGrid", "frames 30");
            // One page:0 line for the failed first request and one for the RebuildGrid that asks
            // again.
            Assert.Equal(2, log.Split('\n').Count(l => l.StartsWith("Loading Megascans Materials: page:0")));
        }
    }
}

public class OnlineAccountTests
{
    [Fact]
    public void TheLicenceWindowRefusesWithoutAValidLicence()
    {
        using (var run = new PlayerRun())
        {
            // A licence file made here: readable JSON, not the vendor's encryption.
            string licence = run.PathOf("made.lic");
            // The file is base64 of plain JSON; reading it as a licence throws the
            // CryptographicException checked below, and the window must stay open afterwards.
            File.WriteAllText(licence, Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes("{\"user\":\"bob@example.org\",\"expiresAt\":\"2099-01-01T00:00:00Z\"}")));
            // The first LoginPressed has no input at all; the second uses an account with neither
            // subscription nor trial, and 250 frames wait for the server.
            var log = run.FirstStart("frames 10", "call LicenseWindow.LoginPressed", "show ErrorPanel2",
                "set LicenseWindow.username bob@example.org", "set LicenseWindow.password secret", "call LicenseWindow.LoginPressed", "frames 250",
                "show Popup", "click Popup.ButtonMiddle", "frames 30",
                "set LicenseWindow.LicenseFileField " + licence, "call LicenseWindow.LoginPressed", "frames 5", "show LicenseWindow");
            Assert.Contains("[Missing Input!] Please fill in your account and password, or point to a valid license file.", log);
            // No subscription and no trial: the subscription popup; its trial button is refused.
            Assert.StartsWith("[SubscriptionPopup]", OnlineStoreTests.Shown(log, "Popup")[0]);
            Assert.Contains("Online store: No trial is available for this account", log);
            Assert.Contains("System.Security.Cryptography.CryptographicException", log);
            // The window stays up (an inactive one shows no texts).
            Assert.Equal("[LicenseWindow] bob@example.org | secret | " + licence, OnlineStoreTests.Shown(log, "LicenseWindow")[0]);
        }
    }

    [Fact]
    public void TheUpdateCheckReportsTheServersVersion()
    {
        using (var run = new PlayerRun())
        {
            // Version 0.9.0 is below the 1.0.0 the server lists.
            run.Env["UNITY_APP_VERSION"] = "0.9.0";
            var log = run.FirstStart("wait Opening Updater UI", "show Updater2", "call Updater2.OpenFromMenu", "show Updater2", "wait Highest version online", "frames 2", "show Updater2",
                "click Updater2.DownloadButton");
            var shown = OnlineStoreTests.Shown(log, "Updater2");
            // The startup check opens the window only because the server lists a newer version.
            Assert.Contains("Opening Updater UI", log.Substring(0, log.IndexOf("> show Updater2")));
            // The three outputs: the window before the menu call, during its new check, and after
            // the highest online version is logged.
            Assert.StartsWith("[Updater2] New version available: 1.0.0", shown[0]);
            Assert.StartsWith("[Updater2] Looking for new versions...", shown[1]);
            Assert.StartsWith("[Updater2] New version available: 1.0.0 | DOWNLOAD", shown[2]);
            // The download button opens the account page through OpenURL, which the player logs.
            Assert.Contains("OpenURL: https://library.example/library/account/", log);
        }
    }

    [Fact]
    public void TheLicenceAndUpdateWindowsClose()
    {
        using (var run = new PlayerRun())
        {
            // Cancel clears and closes the licence window; then the updater is opened, its button
            // pressed and the canvas clicked.
            var log = run.FirstStart("call LicenseWindow.OpenFromMenu", "set LicenseWindow.username ann@example.org", "call LicenseWindow.CancelPressed",
                "frames 30", "show LicenseWindow", "call Updater2.OpenFromMenu", "wait Highest version online", "frames 2", "show Updater2",
                "click Updater2.DownloadButton", "frames 30", "click Canvas");
            Assert.Equal("[LicenseWindow] ", OnlineStoreTests.Shown(log, "LicenseWindow")[0]);
            // The window's OK (no newer version) fades its canvas out.
            Assert.EndsWith("| OK", OnlineStoreTests.Shown(log, "Updater2")[0]);
            // Clicking Canvas finds no active canvas, because the updater's canvas has faded out.
            Assert.Contains("No active Canvas in the scene", log);
            // No null reference errors along the way, including the click aimed at the faded
            // canvas.
            Assert.DoesNotContain("NullReferenceException", log);
        }
    }

    [Fact]
    public void TheStartupEventReachesTheAnalyticsServer()
    {
        using (var run = new PlayerRun())
        {
            // The version set here must come back in the Startup event's data.
            run.Env["UNITY_APP_VERSION"] = "3.2.1";
            run.FirstStart("frames 250");
            // analytics.log under PlayerRun.ServerData holds one JSON event per line;
            // Assert.Contains with a predicate passes when any line matches.
            Assert.Contains(File.ReadAllLines(Path.Combine(PlayerRun.ServerData, "analytics.log")),
                l => l.StartsWith("{\"name\":\"Startup\",\"data\":{\"studioVersion\":\"3.2.1\",\"platform\":\"Windows\","));
        }
    }
}
