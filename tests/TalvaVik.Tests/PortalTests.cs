using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using TalvaVik;
using TalvaVik.Bridge;
using TalvaVik.Bridge.DorsanexLmu;
using TalvaVik.Models;
using Xunit;
using static TestUi;

/// <summary>
/// Account and portal jobs through the program's own clients, against the portal stand-in
/// (bash stubs/portal/start must be running; users from stubs/portal/data/users.json).
/// </summary>
public class PortalTests
{
    [Fact]
    public async Task SignIn_AcceptsStandInUser_AndShowsThePortalRefusal()
    {
        // One client is used for a good and a bad password; the refusal comes back as a result
        // carrying the portal's message, not as an exception.
        var client = new BridgeAuthClient();
        var ok = await client.LoginAsync("pilote", "pilote-pass");
        var refused = await client.LoginAsync("pilote", "wrong");

        Assert.True(ok.Ok);
        // User id 2 gives the race-control scope "user:2", and this account's permissions arrive
        // with the login.
        Assert.Equal(2, ok.UserId);
        Assert.Equal("user:2", ok.RaceControlScope);
        Assert.True(ok.Permissions!.PermissionsLoaded);
        Assert.True(ok.Permissions.RaceLivePublish);
        Assert.False(ok.Permissions.OverlayTv);
        Assert.False(refused.Ok);
        Assert.Equal("Identifiant ou mot de passe incorrect", refused.Message);
    }

    [Fact]
    public async Task Permissions_AbsentFromLogin_AreLoadedFromTheSite()
    {
        var login = await new BridgeAuthClient().LoginAsync("diffuseur", "diffuseur-pass");
        // This account's login carries no permissions, so they are fetched with its id, name and
        // scope.
        Assert.Null(login.Permissions);

        var perms = await new BridgePermissionApiClient().GetPermissionsAsync(login.UserId, login.Username, login.RaceControlScope);

        Assert.True(perms.PermissionsLoaded);
        Assert.Equal("BROADCASTER", perms.ActiveRole);
        Assert.True(perms.BroadcastDirector);
        Assert.False(perms.Hotlaps);
    }

    [Fact]
    public async Task ProfileStats_ComeFromTheSite()
    {
        var stats = await new DriverSiteStatsApiClient().GetAsync("pilote");

        Assert.Equal("Camille Pilote", stats!.DriverName);
        Assert.Equal("be", stats.Country);
        Assert.True(stats.HasSrh);
        Assert.Equal("G2", stats.SrhDrBadge);
        // An unknown name made unique with a GUID yields null.
        Assert.Null(await new DriverSiteStatsApiClient().GetAsync("nobody-" + Guid.NewGuid().ToString("N")));
    }

    [Fact]
    public async Task HomeFeed_ListsScheduleAndAPostedHotlap()
    {
        // A random suffix makes the driver name unique, so the feed check finds this post and not
        // one from an earlier run.
        string driver = "Feed Test " + Guid.NewGuid().ToString("N").Substring(0, 8);
        using (var http = new HttpClient())
        {
            // The hotlap is posted straight to the submit endpoint with the API key header; its
            // 95123 ms must come back as 1:35.123.
            var post = new HttpRequestMessage(HttpMethod.Post, ApiConfig.SubmitHotlapUrl)
            {
                Content = new StringContent(JsonSerializer.Serialize(new { game = "lmu", driver_name = driver, track_name = "Test Ring", vehicle_class = "GT3", car_display_name = "Test Car", lap_time_ms = 95123, valid_lap = true }), Encoding.UTF8, "application/json")
            };
            post.Headers.Add("X-Hotlap-Api-Key", ApiConfig.HotlapsApiKey);
            (await http.SendAsync(post)).EnsureSuccessStatusCode();
        }

        var feed = await new HomeDynamicApiClient().FetchAsync();

        Assert.True(feed.Ok, feed.Message);
        Assert.True(feed.ScheduleTabs["daily"].Races.Count > 0);
        Assert.Contains(feed.LatestChronos, h => h.Driver == driver && h.LapTime == "1:35.123");
    }

    [Fact]
    public async Task Realtime_ConnectsAndReceivesTheSiteSignals()
    {
        using var client = new BridgeRealtimeClient();
        var signal = new TaskCompletionSource<string>();
        // Other tests' uploads raise their own signals meanwhile: only this test's topic counts.
        client.SignalReceived += topic => { if (topic == "test_signal") signal.TrySetResult(topic); };
        var connected = new TaskCompletionSource<bool>();
        // StateChanged can fire more than once, and TrySetResult ignores every call after the
        // first instead of throwing.
        client.StateChanged += (up, _) => { if (up) connected.TrySetResult(true); };
        client.Start();
        // Waits at most 10 seconds; the assert then reads IsConnected itself rather than the
        // result of the wait.
        await Task.WhenAny(connected.Task, Task.Delay(10000));
        Assert.True(client.IsConnected);

        using (var http = new HttpClient())
            await http.PostAsync("https://portal.example/admin/signal", new StringContent("{\"topic\":\"test_signal\"}"));

        // WhenAny returns the signal's own task only if the signal arrived before the 10-second
        // delay ended.
        Assert.Same(signal.Task, await Task.WhenAny(signal.Task, Task.Delay(10000)));
    }

    [Fact]
    public async Task UpdateCheck_DownloadsThePackageWithItsHash()
    {
        var client = new BridgeUpdateClient();
        var update = await client.CheckLatestAsync();
        var package = client.SelectFullPackage(update!);
        double last = -1;

        // SyncProgress calls back on the reporting thread; Progress<T> would post to a captured
        // context, and the last value might not be set yet when it is checked.
        var path = await client.DownloadUpdateAsync(update!, package, new SyncProgress(v => last = v));

        // The downloaded file's SHA-256 is turned into hex without dashes and compared, ignoring
        // case, with the package's declared digest.
        Assert.Equal(package.Sha256, BitConverter.ToString(SHA256.Create().ComputeHash(File.ReadAllBytes(path))).Replace("-", ""), StringComparer.OrdinalIgnoreCase);
        Assert.Equal(100, last);
    }

    [Fact]
    public async Task UpdateDownload_RefusesABadHash()
    {
        var client = new BridgeUpdateClient();
        var update = await client.CheckLatestAsync();
        var good = client.SelectFullPackage(update!);
        // The real download URL is kept with a made-up digest; the download must throw
        // InvalidOperationException with SHA-256 in its message.
        var bad = new BridgeUpdatePackage { DownloadUrl = good.DownloadUrl, Sha256 = new string('0', 64) };

        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => client.DownloadUpdateAsync(update!, bad, new SyncProgress(_ => { })));

        Assert.Contains("SHA-256", error.Message);
    }

    [Fact]
    public void PermissionParsing_RolesAndModules()
    {
        var super = BridgePermissionApiClient.Parse(Json("{\"role\":\"SuperAdmin\",\"modules\":{\"Overlay-TV\":false}}"));
        var driver = BridgePermissionApiClient.Parse(Json("{\"role\":\"driver\",\"modules\":[\"overlay tv\"]}"));

        // Role names come back upper-cased; SuperAdmin grants race-control send and director,
        // while its modules object still turns Overlay-TV off.
        Assert.Equal("SUPERADMIN", super.ActiveRole);
        Assert.True(super.RaceControlSend && super.BroadcastDirector);
        Assert.False(super.OverlayTv);
        // A modules array lists granted modules, and "overlay tv" matches despite its case and the
        // space in place of the hyphen.
        Assert.True(driver.OverlayTv);
        Assert.False(driver.Hotlaps || driver.RestSnapshot);
        // A payload with neither role nor modules is rejected with FormatException.
        Assert.Throws<FormatException>(() => BridgePermissionApiClient.Parse(Json("{\"ok\":true,\"username\":\"x\"}")));
    }

    /// <summary>
    /// A leading v is optional, parts compare as numbers so 1.10 beats 1.9.9, a suffix and a
    /// trailing .0 compare equal, and an older latest gives -1.
    /// </summary>
    [Theory]
    [InlineData("v1.16.19", "v1.16.18", 1)]
    [InlineData("1.10", "v1.9.9", 1)]
    [InlineData("v1.16.18-beta", "1.16.18.0", 0)]
    [InlineData("v1.16.17", "v1.16.18", -1)]
    public void VersionComparison_OffersOnlyNewerReleases(string latest, string current, int expected)
    {
        var compare = typeof(MainForm).GetMethod("CompareBridgeVersions", BindingFlags.NonPublic | BindingFlags.Static)!;

        // Only the sign of the comparer's result is checked.
        Assert.Equal(expected, Math.Sign((int)compare.Invoke(null, new object[] { latest, current })!));
    }

    /// <summary>
    /// Clone gives an element that does not depend on the parsed document.
    /// </summary>
    private static JsonElement Json(string text) => JsonDocument.Parse(text).RootElement.Clone();

    private sealed class SyncProgress : IProgress<double>
    {
        private readonly Action<double> _report;
        public SyncProgress(Action<double> report) => _report = report;
        public void Report(double value) => _report(value);
    }
}

/// <summary>
/// The settings page's plugin install and the sign-in panel, on a MainForm with its settings, stored
/// sign-in and profile cache in a temp folder.
/// </summary>
[Collection("settings")]
public class PortalFormTests : IDisposable
{
    private const BindingFlags Flags = BindingFlags.NonPublic | BindingFlags.Instance;
    /// <summary>
    /// The previous XDG_DATA_HOME value, put back in Dispose.
    /// </summary>
    private readonly string? _dataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "talvavik-portal-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// The form built by ShownForm, closed in Dispose; tests that build their own form leave this
    /// null.
    /// </summary>
    private MainForm? _shown;

    /// <summary>
    /// Points XDG_DATA_HOME at the temp folder for the life of this instance, so the stored sign-in
    /// and profile cache land there.
    /// </summary>
    public PortalFormTests() => Environment.SetEnvironmentVariable("XDG_DATA_HOME", _dir);

    // Closed as the user closes it, which also stops its realtime link and its overlays.
    public void Dispose()
    {
        _shown?.Close();
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _dataHome);
        if (Directory.Exists(_dir))
            Directory.Delete(_dir, true);
    }

    // Shown with the session-time overlay on; the poll timer is stopped, so only the test's snapshots
    // reach the form, not a game running on this machine.
    private MainForm ShownForm()
    {
        // Settings are saved before the form is built so it starts from them: no update check,
        // with the master and session-time overlays on.
        SettingsStore.FilePath = Path.Combine(_dir, "settings.json");
        SettingsStore.Save(new AppSettings { EnableAutoUpdateCheck = false, OverlayMasterEnabled = true, OverlaySessionTimeEnabled = true });
        _shown = new MainForm();
        _shown.Show();
        Field<System.Windows.Forms.Timer>(_shown, "_timer").Stop();
        return _shown;
    }

    // The account typed into the login panel, then the login the "Connexion" button runs.
    private static void SignIn(MainForm form, string user, string password)
    {
        Field<TextBox>(form, "txtBridgeLogin").Text = user;
        Field<TextBox>(form, "txtBridgePassword").Text = password;
        // Runs the private login method and waits up to 10 seconds by pumping messages, so that
        // work posted back to the form can finish.
        var login = (Task)typeof(MainForm).GetMethod("TryBridgeLoginAsync", Flags)!.Invoke(form, new object[] { true })!;
        PumpUntil(() => login.IsCompleted, 10000);
    }

    private static bool OverlaysShown() => Application.OpenForms.OfType<TalvaVik.Overlay.OverlayBlockForm>().Any(f => f.Visible);

    [UiFact]
    public void SignOut_LocksTheDashboard_AndHidesItsButtonAndTheOverlays()
    {
        var form = ShownForm();
        var race = new TelemetrySnapshot { Game = "lmu", GamePhase = 5, InRealtime = true, HasTelemetry = true, SessionTimeRemaining = 600 };
        var update = typeof(MainForm).GetMethod("UpdateSnapshot", Flags)!;
        var bridge = Field<BridgeEngine>(form, "_bridge");
        SignIn(form, "pilote", "pilote-pass");
        var signOut = Field<Button>(form, "_proLogoutButton");
        Assert.True(signOut.Visible);
        // A game session is live, as the engine's tick reports it, and its snapshots keep coming.
        typeof(BridgeEngine).GetProperty("IsLiveSessionActive")!.SetValue(bridge, true);
        update.Invoke(form, new object[] { race });
        Assert.True(OverlaysShown());

        signOut.PerformClick();
        // A snapshot arriving after sign-out must not bring the overlays back.
        update.Invoke(form, new object[] { race });

        Assert.False(bridge.IsAuthenticated);
        Assert.True(Field<Panel>(form, "authPanel").Visible);
        Assert.False(signOut.Visible);
        Assert.False(OverlaysShown());
    }

    [UiFact]
    public void SignInAsAnotherAccount_ShowsItsOwnProfileAtOnce()
    {
        var form = ShownForm();
        var header = Field<Label>(form, "_proHeaderAccount");
        SignIn(form, "pilote", "pilote-pass");
        // Waits for the header to show the first account's name; after signing out and in as
        // another account, it must switch to that account's name.
        PumpUntil(() => header.Text == "Camille Pilote", 10000);
        Field<Button>(form, "_proLogoutButton").PerformClick();
        SignIn(form, "admin", "admin-pass");
        PumpUntil(() => header.Text == "Alex Admin", 10000);

        Assert.Equal("Alex Admin", header.Text);
    }

    // The broadcast page opened before sign-in; the director switch follows the permission that the
    // site then grants.
    [UiFact]
    public void Broadcaster_SwitchesTheDirectorOnFromTheBroadcastPage()
    {
        var form = ShownForm();
        var showPage = typeof(MainForm).GetMethod("ShowProPage", Flags)!;
        showPage.Invoke(form, new object[] { 6, false });
        // The director switch is the button tagged "site-toggle-card" on page 6, found before
        // sign-in.
        var director = All(Field<Dictionary<int, Control>>(form, "_proPages")[6]).OfType<Button>().First(b => Equals(b.Tag, "site-toggle-card"));
        var source = Field<CheckBox>(form, "chkAutoStream");
        SignIn(form, "diffuseur", "diffuseur-pass");
        // The auto-stream box becomes enabled once the granted permission reaches the form; the
        // page is then shown again before the click.
        PumpUntil(() => source.Enabled, 10000);
        showPage.Invoke(form, new object[] { 6, false });

        director.PerformClick();

        // Clicking the director card ticks the auto-stream source.
        Assert.True(source.Checked);
    }

    [UiFact]
    public void PluginInstall_WritesTheSiteCopyIntoTheChosenFolder()
    {
        var dir = Path.Combine(Path.GetTempPath(), "talvavik-plugin-" + Guid.NewGuid().ToString("N"));
        // The settings file sits inside the new folder, so the form does not read stored settings.
        SettingsStore.FilePath = Path.Combine(dir, "settings.json");
        using var form = new MainForm();
        Field<TextBox>(form, "txtPluginPath").Text = dir;

        // Calls the private install and waits up to 20 seconds; the DLL must land in the chosen
        // folder and the status label must start with the installed text.
        var install = (Task)typeof(MainForm).GetMethod("SyncSharedMemoryPluginFromSiteAsync", Flags)!.Invoke(form, new object[] { true, false })!;
        PumpUntil(() => install.IsCompleted, 20000);

        Assert.True(File.Exists(Path.Combine(dir, "rFactor2SharedMemoryMapPlugin64.dll")));
        Assert.StartsWith("Shared memory installée • ", Field<Label>(form, "lblPluginStatusValue").Text);
    }
}
