/*
 * Drives the telemetry page of MainForm with made-up frames to check how laps are captured, cached
 * on disk and shared with the portal. Each test gets its own session id, track name and temp
 * folder. Laps left on the portal or in the cache by other runs therefore never match its queries.
 * Frame builds a snapshot whose channels all follow the lap fraction. DriveLap feeds a whole lap
 * and then the frame that closes it. SharingForm signs the bridge in, turns sending on and returns
 * a feed that runs the engine's private telemetry step once per frame.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using TalvaVik;
using TalvaVik.Bridge;
using TalvaVik.Bridge.DorsanexLmu;
using TalvaVik.Models;
using Xunit;
using static TestUi;

// The telemetry page of MainForm, driven frame by frame as UpdateSnapshot does. The tests that talk to the
// portal need stubs/portal/start running (portal.example on this machine).
// In the "settings" collection: these tests also point SettingsStore.FilePath at a temp file.
[Collection("settings")]
public class TelemetryTests : IDisposable
{
    /// <summary>
    /// The earlier data home and settings path are captured before the constructor changes them, so
    /// Dispose can put them back.
    /// </summary>
    private readonly string? _previousDataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
    private readonly string _previousSettings = SettingsStore.FilePath;
    /// <summary>
    /// A unique track name keeps portal listings filtered by track limited to this test's laps.
    /// </summary>
    private readonly string _session = "lmu_" + Guid.NewGuid().ToString("N").Substring(0, 16);
    private readonly string _track = "Test Track " + Guid.NewGuid().ToString("N").Substring(0, 8);
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "talvavik-telemetry-" + Guid.NewGuid().ToString("N"));

    public TelemetryTests()
    {
        // The lap cache lives under LocalApplicationData (XDG_DATA_HOME under Mono): a fresh temp folder per test.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _dir);
        SettingsStore.FilePath = Path.Combine(_dir, "settings.json");
    }

    public void Dispose()
    {
        // Passing null removes the variable again when it was not set before the test.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _previousDataHome);
        SettingsStore.FilePath = _previousSettings;
        if (Directory.Exists(_dir))
            Directory.Delete(_dir, true);
    }

    private static object? Call(MainForm form, string name, params object?[] args)
        => typeof(MainForm).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(form, args);

    /// <summary>
    /// Worked example at pct 0.5: speed 195 km/h, throttle and brake 0.5, steering 0, 7000 rpm, and
    /// position (-500, 0) on an ellipse 500 by 300.
    /// </summary>
    private TelemetrySnapshot Frame(int lap, double pct, int elapsedMs, string driver, double lastLapSeconds = 0, bool valid = true) => new()
    {
        Game = "lmu", HasTelemetry = true, TelemetrySessionUid = _session, TrackName = _track, VehicleName = "Oreca 07",
        VehicleClass = "LMP2", DriverName = driver, LapNumber = lap, LapPct = pct, CurrentLapElapsedMs = elapsedMs,
        SpeedKph = 120 + 150 * pct, Throttle = pct, Brake = 1 - pct, Steering = pct - 0.5, EngineRpm = 6000 + 2000 * pct,
        PosX = 500 * Math.Cos(pct * 2 * Math.PI), PosZ = 300 * Math.Sin(pct * 2 * Math.PI),
        LastLapSeconds = lastLapSeconds, ValidLap = valid
    };

    // One lap of 25 samples (the page samples at most every 90 ms), then the frame after the line.
    private void DriveLap(MainForm form, int lap, int lapMs, string driver, bool validAtLine = true, Action<TelemetrySnapshot>? alsoSend = null)
    {
        for (var i = 0; i <= 24; i++)
        {
            // Integer division of elapsed time: for lapMs 92345, i = 12 gives 46172 and i = 24
            // gives exactly 92345.
            var frame = Frame(lap, i / 24d, i * lapMs / 24, driver);
            Call(form, "UpdateProTelemetryPage", frame);
            alsoSend?.Invoke(frame);
            // Sleeping 95 ms keeps each frame past the sampling gap, so all 25 are kept.
            Thread.Sleep(95);
        }
        // The next lap starts just past the line, carrying the finished lap time in seconds (92345
        // gives 92.345) and its validity, which closes the lap.
        Call(form, "UpdateProTelemetryPage", Frame(lap + 1, 0.001, 40, driver, lapMs / 1000d, validAtLine));
    }

    [UiFact]
    public void DrivenLap_BecomesOneLocalLap_KeptAcrossCacheReload()
    {
        using (var form = new MainForm())
        {
            DriveLap(form, 3, 92345, "Alice");

            var lap = Assert.Single(Field<List<TelemetryLocalLap>>(form, "_proTelemetryCompletedLaps"));
            Assert.Equal(3, lap.LapNumber);
            Assert.Equal(92345, lap.LapTimeMs);
            Assert.True(lap.Verified);
            Assert.Equal(25, lap.Samples.Count);
            // The last sample's X is the lap fraction 1.
            Assert.Equal(1d, lap.Samples[^1].X);
        }

        // A second form after the first is disposed reads the cache written under the temp data
        // home.
        using var restarted = new MainForm();
        Call(restarted, "LoadTelemetryLapCacheOnce");
        var reloaded = Assert.Single(Field<List<TelemetryLocalLap>>(restarted, "_proTelemetryCompletedLaps"));
        Assert.Equal(92345, reloaded.LapTimeMs);
        Assert.Equal(25, reloaded.Samples.Count);
    }

    /// <summary>
    /// Pumps UI messages until the task ends, so continuations posted to the UI thread can run
    /// before Result is read.
    /// </summary>
    private static T Await<T>(Task<T> task)
    {
        PumpUntil(() => task.IsCompleted);
        return task.Result;
    }

    // Signed in as "pilote" with sharing and the telemetry feed on; the engine sends the live telemetry of
    // each frame to the portal (one frame per simulated second), as its tick does.
    private MainForm SharingForm(out Action<TelemetrySnapshot> feed)
    {
        var form = new MainForm();
        // Reading Handle creates the window before any asynchronous sharing work starts.
        _ = form.Handle;
        var bridge = Field<BridgeEngine>(form, "_bridge");
        bridge.SetAuthenticationState(true, "pilote", 2, "user:2");
        bridge.SendTelemetryEnabled = true;
        Field<CheckBox>(form, "chkSendTelemetry").Checked = true;
        Field<AppSettings>(form, "_settings").ShareTelemetryLapsEnabled = true;
        // The page is built after sharing is switched on, so its controls see these settings.
        Call(form, "BuildTelemetryPage");
        var run = typeof(BridgeEngine).GetMethod("RunTelemetry", BindingFlags.NonPublic | BindingFlags.Instance)!;
        var busy = typeof(BridgeEngine).GetField("_telemetryBusy", BindingFlags.NonPublic | BindingFlags.Instance)!;
        // RunTelemetry is given this clock instead of real time, so 25 frames sent in a few real
        // seconds look a second apart.
        var clock = DateTime.UtcNow;
        feed = frame =>
        {
            clock = clock.AddSeconds(1);
            run.Invoke(bridge, new object[] { frame, clock });
            // Waits until the busy counter returns to 0, so each frame's send finishes before the
            // next one.
            PumpUntil(() => (int)busy.GetValue(bridge)! == 0);
        };
        return form;
    }

    [UiFact]
    public void VerifiedLap_IsPublished_ListedBackAndLoadedWithItsPoints()
    {
        using var form = SharingForm(out var feed);
        DriveLap(form, 5, 61234, "Pilote", alsoSend: feed);

        var lap = Assert.Single(Field<List<TelemetryLocalLap>>(form, "_proTelemetryCompletedLaps"));
        // Publishing runs in the background; the last publish message becomes the assertion text
        // if no id came back.
        PumpUntil(() => lap.SharedOnSite);
        Assert.True(lap.SharedLapId > 0, Field<string>(form, "_proTelemetryLastPublishMessage"));

        var compare = Field<ComboBox>(form, "_proTelemetryCompareCombo");
        // The compare list fills asynchronously from the portal; only once it lists the published
        // id can it be selected and its points loaded.
        PumpUntil(() => compare.Items.OfType<TelemetryShareApiClient.SharedLapInfo>().Any(x => x.Id == lap.SharedLapId));
        compare.SelectedItem = compare.Items.OfType<TelemetryShareApiClient.SharedLapInfo>().Single(x => x.Id == lap.SharedLapId);
        Call(form, "RefreshTelemetryCompareCombo");
        PumpUntil(() => Field<TelemetryShareApiClient.SharedLapData?>(form, "_proTelemetryComparison") != null);

        var shared = Field<TelemetryShareApiClient.SharedLapData>(form, "_proTelemetryComparison");
        // 61234 ms is shown as 1:01.234.
        Assert.Equal("1:01.234", shared.LapTime);
        Assert.Equal(_track, shared.CircuitName);
        Assert.True(shared.Points.Count >= 20);
    }

    [UiFact]
    public void InvalidatedLap_IsNeitherKeptNorSharedAutomatically()
    {
        using var form = SharingForm(out var feed);
        DriveLap(form, 5, 61234, "Pilote", validAtLine: false, alsoSend: feed);
        // Pumps for 1.5 seconds with no exit condition, giving any automatic publish time to
        // happen before the checks.
        PumpUntil(() => false, 1500);

        Assert.Empty(Field<List<TelemetryLocalLap>>(form, "_proTelemetryCompletedLaps"));
        Assert.Empty(Await(new TelemetryShareApiClient().ListAsync("lmu", _track, "", "", 0, 60)));
    }

    [UiFact]
    public void SharedLap_IsNotPublishedTwice()
    {
        using var form = SharingForm(out var feed);
        DriveLap(form, 5, 61234, "Pilote", alsoSend: feed);
        var lap = Assert.Single(Field<List<TelemetryLocalLap>>(form, "_proTelemetryCompletedLaps"));
        PumpUntil(() => lap.SharedOnSite);
        // Selecting the lap makes it the one the publish method sends again.
        Field<ComboBox>(form, "_proTelemetryOwnLapCombo").SelectedItem = lap;

        var again = (Task)Call(form, "PublishSelectedTelemetryLapAsync")!;
        PumpUntil(() => again.IsCompleted);

        // The portal refuses the second share, and its listing still has the single lap.
        Assert.Contains("partage refusé", Field<string>(form, "_proTelemetryLastPublishMessage"));
        Assert.Single(Await(new TelemetryShareApiClient().ListAsync("lmu", _track, "", "", 0, 60)));
    }

    [Fact]
    public void UnknownSharedLapId_AnswersNothing()
    {
        // An id the portal does not know gives null instead of an error.
        Assert.Null(Await(new TelemetryShareApiClient().GetAsync(987654321, "lmu")));
    }
}
