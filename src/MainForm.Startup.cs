/*
 * Builds the main window in a fixed order. Settings and language are loaded first, then the
 * controls are created and filled while _initializingSettings is raised. Bridge events are
 * subscribed next, then the pages and overlays are built and the poll timer is prepared. OnShown
 * then starts the timer and the realtime transport, signals that the UI is ready, and attempts
 * auto-login last.
 */
using TalvaVik.Bridge;

namespace TalvaVik;

public partial class MainForm : Form
{
    public MainForm(bool launchMinimized = false)
    {
        _settings = SettingsService.Load();
        // Either the caller's flag or the saved preference is enough to start minimized.
        _launchMinimized = launchMinimized || _settings.StartMinimized;
        // The language is set before InitializeComponent, so it is already in place when any
        // control is created.
        BridgeLocalizer.SetLanguage(_settings.UiLanguage);

        _initializingSettings = true;
        InitializeComponent();
        InitializeAuthUi();
        LoadBannerImage();
        ApplySrhWindowIcon();
        LoadSettingsIntoControls();
        _initializingSettings = false;

        // Subscriptions come after the controls exist and hold their saved values, so a handler
        // never meets half-built UI.
        _bridge.SnapshotUpdated += QueueSnapshotUpdate;
        _bridge.LogMessage += Log;
        _bridge.GameStopped += OnGameStopped;
        _bridge.ReplayTransitionRequested += OnReplayTransitionRequested;
        _bridge.RaceControlMessageReceived += OnRaceControlMessageReceived;

        BuildProShell();
        InitializeOverlays();
        // Runs on the thread pool and is not awaited; the constructor goes on at once.
        Task.Run(Rf2OverlayStudioIntegration.EnsureOnStartup);
        RestoreAuthenticationUiState();
        if (_launchMinimized)
            WindowState = FormWindowState.Minimized;

        // The timer is created here but started only in OnShown, so no poll runs before the window
        // is visible.
        _timer = new System.Windows.Forms.Timer { Interval = IdleBridgePollMs };
        _timer.Tick += async (_, _) => await PollAsync();
        // Raised on Load, once Program listens; DoEvents lets the splash paint it before this window shows.
        Load += (_, _) => { RaiseStartupStatus("Connexion au jeu et au site…"); Application.DoEvents(); };
    }

    /// <summary>
    /// Puts the saved values into the option controls and hands the start-up flags to the engine;
    /// runs with _initializingSettings raised so the handlers do not save half-loaded values. The
    /// module switches reach the engine through RestoreAuthenticationUiState's permission pass.
    /// </summary>
    private void LoadSettingsIntoControls()
    {
        chkStartup.Checked = _settings.StartWithWindows;
        chkStartMinimized.Checked = _settings.StartMinimized;
        chkAutoUpload.Checked = _settings.AutoUploadEnabled;
        chkAutoStream.Checked = _settings.AutoStreamEnabled;
        chkBroadcastReplay.Checked = _settings.BroadcastReplayEnabled;
        chkSendRaceLive.Checked = _settings.SendRaceLiveEnabled;
        chkSendTrackMap.Checked = _settings.SendTrackMapEnabled;
        chkSendTelemetry.Checked = _settings.SendTelemetryEnabled;
        chkSendHotlaps.Checked = _settings.SendHotlapsEnabled;
        chkSendRest.Checked = _settings.SendRestSnapshotEnabled;
        chkRestEnrich.Checked = _settings.RestEnrichmentEnabled;
        chkRaceControlPolling.Checked = _settings.RaceControlPollingEnabled;
        chkShowLogs.Checked = _settings.HeavyDebugLogsEnabled;
        chkOnlyValid.Checked = _settings.OnlyValidLaps;
        // The handler is attached after Checked is set, so loading the saved value does not raise
        // it.
        chkOnlyValid.CheckedChanged += chkOnlyValid_CheckedChanged;
        txtPluginPath.Text = _settings.PluginFolderPath;

        _bridge.AutoUploadEnabled = chkAutoUpload.Checked;
        _bridge.OnlyValidLaps = chkOnlyValid.Checked;
        // An empty export folder is replaced with the default in the in-memory settings before the
        // bridge receives it.
        if (string.IsNullOrWhiteSpace(_settings.RaceResultsExportFolder))
            _settings.RaceResultsExportFolder = RaceResultArchiveService.GetDefaultExportFolder();
        _bridge.RaceResultsExportFolder = _settings.RaceResultsExportFolder;
        // The XML results plugin folder is taken from the same saved plugin path as the text box.
        _bridge.LmuXmlResultsPluginFolder = _settings.PluginFolderPath;
    }

    protected override async void OnShown(EventArgs e)
    {
        base.OnShown(e);
        ShowProPage(0, false);
        _timer.Start();
        StartRealtimeUiTransport();
        RaiseStartupUiReady();
        // Awaited last, so the window has painted and polling has begun before any login attempt.
        await TryAutoLoginIfPossibleAsync();
    }
}
