using System.Collections;
using System.Diagnostics;
using System.IO.Compression;
using System.Reflection;
using System.Text.Json;
using TalvaVik;
using TalvaVik.Bridge;
using TalvaVik.Bridge.DorsanexLmu;
using static TestUi;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class StartupTests
{
    private static MainForm NewForm()
    {
        SettingsStore.FilePath = Path.Combine(Path.GetTempPath(), "talvavik-start-" + Guid.NewGuid().ToString("N"), "settings.json");
        return new MainForm();
    }

    // The shell stays hidden until sign-in, so the click is raised directly rather than through PerformClick.
    private static void Click(Button button)
        => typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(button, new object[] { EventArgs.Empty });

    [UiFact]
    public void MainForm_BuildsEveryPageFromTheSidebar()
    {
        using var form = NewForm();
        var sidebar = All(form).OfType<Button>().Where(b => b.Tag is int).ToList();
        // The update page's button also starts a manual update check, whose answer is a modal box.
        foreach (var button in sidebar.Where(b => !Equals(b.Tag, 8))) Click(button);
        typeof(MainForm).GetMethod("ShowProPage", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(form, new object[] { 8, false });

        Assert.Equal(Enumerable.Range(0, 12), sidebar.Select(b => (int)b.Tag!).OrderBy(i => i));
        Assert.Equal(12, Field<IDictionary>(form, "_proPages").Count);
    }

    [UiFact]
    public void XmlProgressLogLine_MovesTheResultsPageBar()
    {
        using var form = NewForm();
        Click(All(form).OfType<Button>().First(b => Equals(b.Tag, 3)));
        typeof(MainForm).GetMethod("Log", BindingFlags.NonPublic | BindingFlags.Instance)!
            .Invoke(form, new object[] { "DORSANEX_XML_PROGRESS done=1 total=4 sent=1 errors=0 blocked=1 scope=all" });

        Assert.Equal(50, Field<ProgressBar>(form, "_dorsanexXmlUploadBar").Value);
    }

    private static readonly string ProgramExe = Path.Combine(AppContext.BaseDirectory, "TalvaVik.exe");

    // The updater mode as the program starts it: the exe with --apply-update, in a process of its own. Without a
    // display the relaunched version stops right after confirming its start, at its first window.
    private static Process StartUpdate(string root, string[] packageFiles, int waitPid)
    {
        Directory.CreateDirectory(Path.Combine(root, "app"));
        File.WriteAllText(Path.Combine(root, "app", "TalvaVik.exe"), "old");
        using (var zip = ZipFile.Open(Path.Combine(root, "package.zip"), ZipArchiveMode.Create))
            foreach (var file in packageFiles) zip.CreateEntryFromFile(Path.Combine(AppContext.BaseDirectory, file), file);
        File.WriteAllText(Path.Combine(root, "apply.json"), JsonSerializer.Serialize(new
        {
            Token = "t", PackagePath = Path.Combine(root, "package.zip"), AppDirectory = Path.Combine(root, "app"),
            ExecutablePath = Path.Combine(root, "app", "TalvaVik.exe"), CurrentVersion = "v1", TargetVersion = "v2",
            BackupDirectory = Path.Combine(root, "rollback", "v2"), ConfirmMarkerPath = Path.Combine(root, "TalvaVik", "update-confirm-t.ok")
        }));
        var start = new ProcessStartInfo(ProgramExe, $"--apply-update \"{Path.Combine(root, "apply.json")}\" --wait-pid {waitPid}") { UseShellExecute = false };
        start.EnvironmentVariables["XDG_DATA_HOME"] = root;
        start.EnvironmentVariables.Remove("DISPLAY");
        return Process.Start(start)!;
    }

    [Fact]
    public void UpdaterMode_InstallsAFullPackage_AndRollsBackAVersionThatNeverConfirms()
    {
        var root = Path.Combine(Path.GetTempPath(), "talvavik-update-" + Guid.NewGuid().ToString("N"));
        // Without its DLLs the new exe cannot start, so it never confirms.
        using var broken = StartUpdate(Path.Combine(root, "broken"), new[] { "TalvaVik.exe" }, 0);
        // The full package waits for the first updater to end, as for the closing Bridge, which is not its child either.
        var full = Directory.GetFiles(AppContext.BaseDirectory, "*.dll").Select(Path.GetFileName).Append("TalvaVik.exe").Append("TalvaVik.exe.config");
        using var complete = StartUpdate(Path.Combine(root, "full"), full.ToArray()!, broken.Id);
        Assert.True(broken.WaitForExit(60000) && complete.WaitForExit(60000));

        Assert.Equal("old", File.ReadAllText(Path.Combine(root, "broken", "app", "TalvaVik.exe")));
        Assert.Contains("\"success\": false", File.ReadAllText(Path.Combine(root, "broken", "TalvaVik", "last_update.json")));
        Assert.Equal(File.ReadAllBytes(ProgramExe), File.ReadAllBytes(Path.Combine(root, "full", "app", "TalvaVik.exe")));
        Assert.Contains("\"success\": true", File.ReadAllText(Path.Combine(root, "full", "TalvaVik", "last_update.json")));
    }

    // Bridges running the program's exe: under Mono each is a mono-sgen process with the exe on its command line.
    private static int[] Bridges() => Directory.GetDirectories("/proc").Select(d => Path.GetFileName(d)).Where(id => id.All(char.IsDigit))
        .Where(id => { try { var cmd = File.ReadAllText($"/proc/{id}/cmdline").Split('\0'); return cmd.Contains(ProgramExe) && !cmd.Contains(StartupManager.WatchdogArgument); } catch (IOException) { return false; } })
        .Select(int.Parse).ToArray();

    [Fact]
    public void GameWatchdog_StartsTheBridgeOnce_WhenAGameStarts()
    {
        // A process carrying rFactor 2's name, as the game's exe would (a copy of sleep: the tests run on Linux).
        var game = Path.Combine(Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "talvavik-game-" + Guid.NewGuid().ToString("N"))).FullName, BridgeEngine.Rf2ProcessName);
        File.Copy("/bin/sleep", game);
        var games = new List<Process>();
        // The settings switch: the Run entry is written and the watchdog starts at once; it stops when the entry goes.
        StartupManager.SetGameWatchdogOnStartup(true, ProgramExe);
        try
        {
            Thread.Sleep(2000);
            games.Add(Process.Start(game, "60"));
            var sw = Stopwatch.StartNew();
            while (!StartupManager.IsBridgeRunning() && sw.Elapsed < TimeSpan.FromSeconds(30)) Thread.Sleep(200);
            Assert.Single(Bridges());
            // The game restarts while that Bridge is open: no second Bridge.
            games[0].Kill();
            Thread.Sleep(4000);
            games.Add(Process.Start(game, "60"));
            Thread.Sleep(7000);
            Assert.Single(Bridges());
        }
        finally
        {
            StartupManager.SetGameWatchdogOnStartup(false, ProgramExe);
            foreach (var p in games) try { p.Kill(); } catch (InvalidOperationException) { }
            foreach (var id in Bridges()) Process.GetProcessById(id).Kill();
        }
    }
}
