/*
 * Declares the state of the main window as fields: the WinForms controls for sign-in, options,
 * plugin setup, logs, live telemetry readouts and the Race OS pages, together with the bridge and
 * API clients, timers, timestamps, signature strings and image caches. Almost all of it is data,
 * with values assigned elsewhere. The only code that runs here is a static loader that looks for a
 * logo image in several folders on disk, then among the embedded resources, and returns a
 * standalone bitmap or null. Two Win32 imports and their constants let the form call user32 and
 * the desktop window manager directly.
 */
using TalvaVik.Bridge;
using TalvaVik.Bridge.DorsanexLmu;
using TalvaVik.Logging;
using TalvaVik.Models;
using TalvaVik.Overlay;
using TalvaVik.Rf2;
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using BridgeSettingsStore = TalvaVik.Bridge.SettingsStore;

namespace TalvaVik
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// The null! initializer only silences the nullable-reference warning. The field really
        /// holds null until something assigns it, so dereferencing one of these controls before
        /// then throws a NullReferenceException. The same holds for every other field declared this
        /// way below.
        /// </summary>
        private Panel authPanel = null!;
        private PictureBox picAuthLogo = null!;
        private Label lblAuthTitle = null!;
        private Label lblAuthUser = null!;
        private TextBox txtBridgeLogin = null!;
        private Label lblAuthPassword = null!;
        private TextBox txtBridgePassword = null!;
        private CheckBox chkRememberBridgePassword = null!;
        private bool _restoringAuthenticationUi;
        private Button btnBridgeLogin = null!;
        private Button btnBridgeLogout = null!;
        private Label lblAuthStatus = null!;
        private Label lblAuthStatusValue = null!;
        private Label lblNetworkLockInfo = null!;

        /// <summary>
        /// Both constants carry the same number, one with a leading v and one without. They are
        /// separate literals, so changing one without the other leaves the two disagreeing.
        /// </summary>
        private const string AppVersion = "v1.16.18";
        private const string AppDisplayVersion = "1.16.18";
        /// <summary>
        /// The two folders differ only in the Bin64 segment before Plugins. Both are hard-coded
        /// absolute paths under Program Files (x86), so an installation in any other folder matches
        /// neither.
        /// </summary>
        private const string DefaultPluginPath = @"C:\Program Files (x86)\Steam\steamapps\common\Le Mans Ultimate\Plugins";
        private const string LegacyPluginPath = @"C:\Program Files (x86)\Steam\steamapps\common\Le Mans Ultimate\Bin64\Plugins";
        /// <summary>
        /// Holds a bare file name with no folder, so it has to be combined with a plugin folder to
        /// form a full path.
        /// </summary>
        private const string SharedMemoryPluginFile = "rFactor2SharedMemoryMapPlugin64.dll";

        /// <summary>
        /// Readonly with no initializer, so it can only be assigned in a constructor. After that
        /// the reference is fixed, though the settings object it points to can still change.
        /// </summary>
        private readonly AppSettings _settings;
        private bool _applyingPermissions;
        private bool _initializingSettings;
        /// <summary>
        /// Nullable, so there may be no overlay control window at a given moment; each use needs a
        /// null check.
        /// </summary>
        private OverlayControlForm? _overlayControlForm;
        private bool _updateCheckRunning;

        /// <summary>
        /// The intervals are in milliseconds. 100 ms is ten polls a second, 350 ms is under three,
        /// and 750 ms is just over one. The minimized idle rate is therefore 7.5 times slower than
        /// the live rate.
        /// </summary>
        private const int LiveBridgePollMs = 100;
        private const int IdleBridgePollMs = 350;
        private const int MinimizedIdleBridgePollMs = 750;
        /// <summary>
        /// 220 ms gives roughly four and a half renders per second, a value lying between the live
        /// and idle poll intervals.
        /// </summary>
        private const int MainUiRenderMs = 220;
        /// <summary>
        /// Readonly with no initializer, so its value is fixed during construction and cannot
        /// change for the life of the form.
        /// </summary>
        private readonly bool _launchMinimized;
        private bool _startupUiReadyRaised;
        private bool _switchingOverlaySimulator;
        private int _dorsanexSafeSuppressed;

        /// <summary>
        /// Field initializers run before any constructor body, so these clients already exist when
        /// the constructor starts. Readonly keeps each reference fixed for the form's lifetime.
        /// </summary>
        private readonly BridgeEngine _bridge = new();
        private readonly BridgeAuthClient _authClient = new();
        private readonly BridgePermissionApiClient _permissionClient = new();
        private readonly BridgeUpdateClient _updateClient = new();
        private readonly InGameOverlayManager _overlayManager = new();
        /// <summary>
        /// A System.Windows.Forms.Timer raises Tick on the UI thread through the message loop.
        /// Handlers can therefore touch controls directly, but a slow handler delays painting and
        /// input.
        /// </summary>
        private System.Windows.Forms.Timer _timer = null!;
        /// <summary>
        /// Starts from the set built by DriverSafe(). Unlike the clients around it, this field is
        /// not readonly, so it can be replaced with a different set later.
        /// </summary>
        private BridgeModulePermissions _modulePermissions = BridgeModulePermissions.DriverSafe();
        private readonly DriverSiteStatsApiClient _proDriverSiteStatsApi = new();
        private readonly RaceOsHistorySyncApiClient _proRaceOsHistorySyncApi = new();
        private readonly HomeDynamicApiClient _proHomeDynamicApi = new();
        private readonly TelemetryShareApiClient _proTelemetryShareApi = new();
        private readonly BridgeRealtimeClient _proRealtimeClient = new();
        private readonly Rf2NativeBroadcastAutomationPlanner _rf2AutoPlanner = new();
        private readonly Rf2BroadcastRestClient _rf2Control = new();
        /// <summary>
        /// Static, so one HttpClient is shared by every MainForm instance in the process. The
        /// 10-second timeout applies to each request sent through it, and a request that overruns
        /// ends with a TaskCanceledException.
        /// </summary>
        private static readonly HttpClient ProfileAvatarHttp = new() { Timeout = TimeSpan.FromSeconds(10) };
        private bool _isClosing;
        private DateTime _lastMainUiSnapshotRenderUtc;
        /// <summary>
        /// These timestamps start at default(DateTime), which is DateTime.MinValue. The first time
        /// DateTime.UtcNow minus one of them is taken, the span is about two thousand years.
        /// </summary>
        private DateTime _lastUpdateCheckUtc;
        private DateTime _srhLastSafeNoticeAt;
        private DateTime _proDriverSiteStatsLastFetchUtc;
        private DateTime _proEventsLastAppliedUtc;
        private DateTime _proHomeDynamicLastFetchUtc;
        private DateTime _proLastLocalizationRefreshUtc;
        private DateTime _proLastRealtimeDashboardSignalUtc;
        private DateTime _proRaceGuardLastEventUtc;
        private DateTime _proTelemetryLastLibraryFetchUtc;
        private DateTime _proTelemetryLastPublishUtc;
        private DateTime _proTelemetryLastSampleUtc;
        private DateTime _rf2AutoLastEval;
        private DateTime _rf2AutoLastReplayCheck;
        private DateTime _rf2AutoWaitSinceUtc;
        /// <summary>
        /// Readonly fixes the list reference, not its contents; controls can still be added and
        /// removed.
        /// </summary>
        private readonly List<Control> _superAdminOnlyDashboardControls = new();
        private string _sharedMemoryPluginSiteVersion = string.Empty;
        private string _srhLastSafeNoise = string.Empty;
        private string _proClassBestLapsSignature = string.Empty;
        private string _proEventsSignature = string.Empty;
        private string _proGameStatusIconKey = string.Empty;
        private string _proHomeDynamicSignature = string.Empty;
        private string _proLatestChronosSignature = string.Empty;
        private string _proLatestRecordsSignature = string.Empty;
        private string _proLoadedAvatarUrl = string.Empty;
        private string _proProfileCacheAccount = string.Empty;
        private string _proRaceGuardApiLastDetail = string.Empty;
        private string _proRaceGuardApiState = string.Empty;
        private string _proRaceGuardApiStateKind = string.Empty;
        private string _proResultArchiveState = string.Empty;
        private string _proResultDetectState = string.Empty;
        private string _proResultRaceGuardState = string.Empty;
        private string _proResultSiteState = string.Empty;
        private string _proResultVerifyState = string.Empty;
        private string _proSimulatorPinnedGame = string.Empty;
        private string _proTelemetryCaptureContext = string.Empty;
        private string _proTelemetryLastPublishKey = string.Empty;
        private string _proTelemetryLastPublishMessage = string.Empty;
        private string _proTelemetryLibraryContext = string.Empty;
        private string _proTelemetryOwnLapComboSignature = string.Empty;
        /// <summary>
        /// Unlike the neighbouring strings, the upcoming-race tab key starts as "daily" rather than
        /// empty.
        /// </summary>
        private string _proUpcomingRaceTabKey = "daily";
        private string _proUpcomingRacesSignature = string.Empty;
        /// <summary>
        /// Starts at -1 rather than 0, so it never equals a real lap number counted from zero or
        /// one.
        /// </summary>
        private int _proTelemetryCurrentLapNumber = -1;
        /// <summary>
        /// These image caches compare keys with OrdinalIgnoreCase, so "FR" and "fr" address the
        /// same entry. Adding both through Add would throw an ArgumentException for a duplicate
        /// key.
        /// </summary>
        private readonly Dictionary<string, Image> _proCategoryBadgeImages = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, Image> _proCountryFlagImages = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, Image> _proManufacturerGridLogos = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Keyed by an int, the same type as _proCurrentPage, which starts at its default of 0.
        /// </summary>
        private readonly Dictionary<int, Control> _proPages = new();
        private readonly HashSet<Button> _proRacingButtons = new();
        /// <summary>
        /// Each int key maps to a pair of header labels plus two separate strings. The strings are
        /// plain values stored next to the labels, so they keep their stored text even if the
        /// labels' Text is changed.
        /// </summary>
        private readonly Dictionary<int, (Label Title, Label Subtitle, string TitleText, string SubtitleText)> _proSimulatorPageHeaders = new();
        /// <summary>
        /// A private, plain object whose only property is its identity, the usual shape of a lock
        /// target. Because it is readonly, that identity cannot change while it is held.
        /// </summary>
        private readonly object _proSnapshotQueueGate = new();
        private readonly Dictionary<string, TelemetryChartControl> _proTelemetryCharts = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Both lists start empty behind readonly references. Their contents can grow and shrink,
        /// but the references never change.
        /// </summary>
        private readonly List<TelemetryLocalLap> _proTelemetryCompletedLaps = new();
        private readonly List<TelemetryUiSample> _proTelemetrySamples = new();
        private readonly List<UpcomingClockBinding> _proUpcomingClockBindings = new();

        /// <summary>
        /// A ComponentModel container groups components such as timers and tooltips so they can be
        /// disposed together with it. Like the controls, it is null until assigned.
        /// </summary>
        private System.ComponentModel.IContainer components = null!;
        private PictureBox picBanner = null!;
        private Label lblSubTitle = null!;
        private Panel headerPanel = null!;
        private Panel pluginPanel = null!;
        private Panel optionsPanel = null!;
        private Panel logsPanel = null!;
        private Panel footerPanel = null!;
        private Label lblVersion = null!;
        private Label lblUpdateStatus = null!;
        private Button btnCheckUpdate = null!;
        private FlowLayoutPanel dashboardFlow = null!;
        private Panel scrollHost = null!;

        // ── Options ──
        private CheckBox chkStartup = null!;
        private CheckBox chkStartMinimized = null!;
        private CheckBox chkAutoUpload = null!;
        private CheckBox chkAutoStream = null!;
        private CheckBox chkBroadcastReplay = null!;
        private CheckBox chkOnlyValid = null!;
        private CheckBox chkShowLogs = null!;
        private CheckBox chkOverlayMaster = null!;
        private CheckBox chkSendRaceLive = null!;
        private CheckBox chkSendTrackMap = null!;
        private CheckBox chkSendTelemetry = null!;
        private CheckBox chkSendHotlaps = null!;
        private CheckBox chkSendRest = null!;
        private CheckBox chkRestEnrich = null!;
        private CheckBox chkRaceControlPolling = null!;
        private Label lblFluxSiteAutomatic = null!;
        private Label lblCoreServicesAutomatic = null!;
        private Panel zoneFluxSite = null!;
        private Label titleFluxSite = null!;
        private Button btnOverlayManager = null!;

        // ── Plugin ──
        private Label lblPluginPath = null!;
        private TextBox txtPluginPath = null!;
        private Button btnBrowsePlugin = null!;
        private Label lblPluginStatus = null!;
        private Label lblPluginStatusValue = null!;
        private Button btnInstallPlugin = null!;

        // ── Logs ──
        private TextBox txtLogs = null!;
        private Button btnCopyLogs = null!;
        private Button btnClearLogs = null!;

        // ── Live ──
        private Label lblGameStatus = null!;
        private Label lblGameStatusValue = null!;
        private Label lblTrack = null!;
        private Label lblTrackValue = null!;
        private Label lblSession = null!;
        private Label lblSessionValue = null!;
        private Label lblFlag = null!;
        private Label lblFlagValue = null!;
        private Label lblRaceStatus = null!;
        private Label lblRaceStatusValue = null!;
        private Label lblStreamAutoStatus = null!;
        private Label lblStreamAutoStatusValue = null!;
        private Label lblLiveReplayBlock = null!;
        private Label lblStreamAutoReason = null!;
        private Label lblStreamAutoReasonValue = null!;
        private Label lblStreamAutoTarget = null!;
        private Label lblStreamAutoTargetValue = null!;
        private Label lblStreamAutoResult = null!;
        private Label lblStreamAutoResultValue = null!;
        private Label lblRaceLive = null!;
        private Label lblRaceLiveValue = null!;
        private Label lblSite = null!;
        private Label lblSiteValue = null!;
        private Label lblUpload = null!;
        private Label lblUploadValue = null!;
        private Label lblRaceLiveMsg = null!;
        private Label lblRaceLiveMsgValue = null!;
        private Label lblTelemetryLink = null!;
        private Label lblTelemetryLinkValue = null!;
        private Label lblTelemetryMsg = null!;
        private Label lblTelemetryMsgValue = null!;
        private Label lblSource = null!;
        private Label lblSourceValue = null!;
        private Label lblGame = null!;
        private Label lblGameValue = null!;
        private Label lblServer = null!;
        private Label lblServerValue = null!;
        private Label lblRealtime = null!;
        private Label lblRealtimeValue = null!;
        private Label lblDriver = null!;
        private Label lblDriverValue = null!;
        private Label lblCar = null!;
        private Label lblCarValue = null!;
        private Label lblTeam = null!;
        private Label lblTeamValue = null!;
        private Label lblCarDisplay = null!;
        private Label lblCarDisplayValue = null!;
        private Label lblModel = null!;
        private Label lblModelValue = null!;
        private Label lblClass = null!;
        private Label lblClassValue = null!;
        private Label lblCarNumber = null!;
        private Label lblCarNumberValue = null!;
        private Label lblPosition = null!;
        private Label lblPositionValue = null!;
        private Label lblLapNumber = null!;
        private Label lblLapNumberValue = null!;
        private Label lblCurrentSector = null!;
        private Label lblCurrentSectorValue = null!;
        private Label lblGear = null!;
        private Label lblGearValue = null!;
        private Label lblHasTelemetry = null!;
        private Label lblHasTelemetryValue = null!;
        private Label lblState = null!;
        private Label lblStateValue = null!;
        private Label lblLap = null!;
        private Label lblLapValue = null!;
        private Label lblBest = null!;
        private Label lblBestValue = null!;
        private Label lblEstimatedLap = null!;
        private Label lblEstimatedLapValue = null!;
        private Label lblTimeIntoLap = null!;
        private Label lblTimeIntoLapValue = null!;
        private Label lblSector1 = null!;
        private Label lblSector1Value = null!;
        private Label lblSector2 = null!;
        private Label lblSector2Value = null!;
        private Label lblSector3 = null!;
        private Label lblSector3Value = null!;
        private Label lblLiveSector1 = null!;
        private Label lblLiveSector1Value = null!;
        private Label lblLiveSector2 = null!;
        private Label lblLiveSector2Value = null!;
        private Label lblLiveSector3 = null!;
        private Label lblLiveSector3Value = null!;
        private Label lblFuel = null!;
        private Label lblFuelValue = null!;
        private Label lblFuelCap = null!;
        private Label lblFuelCapValue = null!;
        private Label lblFuelFrac = null!;
        private Label lblFuelFracValue = null!;
        private Label lblSpeed = null!;
        private Label lblSpeedValue = null!;
        private Label lblRpm = null!;
        private Label lblRpmValue = null!;
        private Label lblWater = null!;
        private Label lblWaterValue = null!;
        private Label lblOil = null!;
        private Label lblOilValue = null!;
        private Label lblThrottle = null!;
        private Label lblThrottleValue = null!;
        private Label lblBrake = null!;
        private Label lblBrakeValue = null!;
        private Label lblSteering = null!;
        private Label lblSteeringValue = null!;
        private Label lblClutch = null!;
        private Label lblClutchValue = null!;
        private Label lblBattery = null!;
        private Label lblBatteryValue = null!;
        private Label lblSoc = null!;
        private Label lblSocValue = null!;
        private Label lblVirtualEnergy = null!;
        private Label lblVirtualEnergyValue = null!;
        private Label lblRegen = null!;
        private Label lblRegenValue = null!;
        private Label lblAbs = null!;
        private Label lblAbsValue = null!;
        private Label lblTc = null!;
        private Label lblTcValue = null!;
        private Label lblDrs = null!;
        private Label lblDrsValue = null!;
        private Label lblLimiter = null!;
        private Label lblLimiterValue = null!;
        private Label lblLimiterAvail = null!;
        private Label lblLimiterAvailValue = null!;
        private Label lblRain = null!;
        private Label lblRainValue = null!;
        private Label lblWetness = null!;
        private Label lblWetnessValue = null!;
        private Label lblWindSpeed = null!;
        private Label lblWindSpeedValue = null!;
        private Label lblWindDirection = null!;
        private Label lblWindDirectionValue = null!;
        private Label lblWindVector = null!;
        private Label lblWindVectorValue = null!;
        private Label lblAmbient = null!;
        private Label lblAmbientValue = null!;
        private Label lblTrackTemp = null!;
        private Label lblTrackTempValue = null!;
        private Label lblCloud = null!;
        private Label lblCloudValue = null!;
        private Label lblGrip = null!;
        private Label lblGripValue = null!;
        private Label lblYellow = null!;
        private Label lblYellowValue = null!;
        private Label lblPitState = null!;
        private Label lblPitStateValue = null!;
        private Label lblInPits = null!;
        private Label lblInPitsValue = null!;
        private Label lblInGarage = null!;
        private Label lblInGarageValue = null!;
        private Label lblTimeOfDay = null!;
        private Label lblTimeOfDayValue = null!;
        private Label lblSessionRemaining = null!;
        private Label lblSessionRemainingValue = null!;
        private Label lblGapAhead = null!;
        private Label lblGapAheadValue = null!;
        private Label lblGapBehind = null!;
        private Label lblGapBehindValue = null!;
        private Label lblPlaceAhead = null!;
        private Label lblPlaceAheadValue = null!;
        private Label lblPlaceBehind = null!;
        private Label lblPlaceBehindValue = null!;
        private Label lblFrontCompound = null!;
        private Label lblFrontCompoundValue = null!;
        private Label lblRearCompound = null!;
        private Label lblRearCompoundValue = null!;
        private Label lblQual = null!;
        private Label lblQualValue = null!;
        private Label lblAttack = null!;
        private Label lblAttackValue = null!;
        private Label lblMaxPlayers = null!;
        private Label lblMaxPlayersValue = null!;
        
        // ════════════════════════ RACE OS ════════════════════════
        private Panel? _proShell;
        /// <summary>
        /// Unlike the null! fields above, the Race OS fields are declared nullable. The compiler
        /// therefore demands a null check on each use, and they may legitimately stay null until
        /// assigned.
        /// </summary>
        private Panel? _proSidebar;
        private Panel? _proPageHost;
        private PageLoadingOverlay? _proPageLoadingOverlay;
        private int _proPageLoadGeneration;
        private Panel? _proDashboard;
        private int _proCurrentPage;
        private ComboBox? _proLanguageCombo;
        private ComboBox? _proOverlayProfileCombo;
        private CheckBox? _proLaunchWithGamesToggle;
        private bool _proUpdatingLanguageCombo;
        private TableLayoutPanel? _proStatusGrid;
        private Label? _proHeaderConnectionState;
        private Label? _proHeaderLmuState;
        private Label? _proHeaderRf2State;
        private Button? _proLogoutButton;
        private Label? _proHeaderAccount;
        private Label? _proSiteState;
        private Label? _proSiteDetail;
        private Panel?     _proProfileAvatarFrame;
        private PictureBox? _proProfileAvatar;
        private Label?  _proSiteInGameName;
        private Label?  _proSiteNationality;
        private Control? _proSiteNationalityFlag;
        private Control? _proSessionCountryFlag;
        private DorsanexRatingBadge? _proDriverRankBadge;
        private DorsanexRatingBadge? _proSafetyRankBadge;
        private Label?  _proRaceOsDiag;
        private FlowLayoutPanel? _proSiteStatsLine;
        private Label?  _proSiteDivisionText;
        private Label?  _proSiteDivisionBadge;
        /// <summary>
        /// DriverSiteStatsApiClient is instantiated as a class above, so this names a type nested
        /// inside it. The field stays null until a result is stored.
        /// </summary>
        private TalvaVik.Bridge.DriverSiteStatsApiClient.DriverSiteStats? _proDriverSiteStats;
        private bool    _proProfileFetchedThisRun;
        private bool    _proDriverSiteStatsFetchRunning;
        private SiteProgressBar? _proDriverProgressBar;
        private SiteProgressBar? _proSafetyProgressBar;
        private System.Drawing.Image? _proLoadedAvatarImage;
        private Label? _proSiteRoleBadge;
        private Label? _proGameState;
        private Label? _proGameDetail;
        private PictureBox? _proGameStatusIcon;
        private Label? _proSessionState;
        private Label? _proSessionDetail;
        private Label? _proRaceGuardState;
        private Label? _proRaceGuardDetail;
        private Label? _proObsState;
        private Label? _proObsDetail;

        // Hotlaps
        private Label? _proHotlapLast;
        private Label? _proHotlapBest;
        private Label? _proHotlapSent;
        private Label? _proHotlapIgnored;
        private Label? _proHotlapStatus;

        private Label? _proBottomState;
        private RichTextBox? _proFullLog;

        private ProgressBar? _dorsanexXmlUploadBar;
        private Label? _dorsanexXmlUploadState;
        private Label? _proCourseSummary;
        private DataGridView? _proLiveTimingGrid;
        private Label? _proCourseDriver;
        private Label? _proCourseTiming;
        private Label? _proCourseWeather;
        private Label? _proCourseSystem;
        private Label? _proHotlapPageSummary;
        private Label? _proHotlapValidation;
        private Label? _proHotlapApi;
        private Label? _proHotlapCurrentLap;
        private Label? _proHotlapCurrentState;

        private FlowLayoutPanel? _proUpcomingRacesList;
        private FlowLayoutPanel? _proLatestChronosList;
        private FlowLayoutPanel? _proLatestRecordList;
        private FlowLayoutPanel? _proEventsList;
        private Label? _proUpcomingRacesStatus;
        private Button? _proUpcomingDailyTab;
        private Button? _proUpcomingWeeklyTab;
        private Button? _proUpcomingSpecialTab;
        private TalvaVik.Bridge.HomeDynamicApiClient.DashboardFeed? _proHomeDynamicLastFeed;
        private Label? _proLatestChronosStatus;
        private Label? _proLatestRecordStatus;
        private Label? _proEventsStatus;
        private Panel? _proHomeDynamicDeckHost;
        private Panel? _proEventsFeedHost;
        /// <summary>
        /// In seconds: 5 for the regular poll against 60 for the web-socket safety poll, a factor
        /// of twelve between them.
        /// </summary>
        private const int HomeDynamicPollSeconds = 5;
        private const int HomeDynamicWebSocketSafetyPollSeconds = 60;
        private bool _proHomeDynamicFetchRunning;
        /// <summary>
        /// Five minutes is 300 seconds, sixty times the regular home poll interval.
        /// </summary>
        private const int EventsRefreshMinutes = 5;
        /// <summary>
        /// Nullable, unlike _timer, so it may not exist. It is also a UI-thread WinForms timer.
        /// </summary>
        private System.Windows.Forms.Timer? _proUpcomingClockTimer;
        private FlowLayoutPanel? _proClassBestLapsPanel;
        // Onglet Profil pilote : analyse de télémétrie
        private TalvaVik.Models.TelemetrySnapshot? _proTelemetryLatestSnapshot;
        /// <summary>
        /// Both telemetry fields use nested types of the API clients and stay null until a snapshot
        /// or comparison lap is stored.
        /// </summary>
        private TalvaVik.Bridge.TelemetryShareApiClient.SharedLapData? _proTelemetryComparison;
        private ComboBox? _proTelemetryOwnLapCombo;
        private ComboBox? _proTelemetryCompareCombo;
        private bool _proTelemetryOwnLapRefreshPending;
        private bool _proTelemetryOwnLapRefreshSelectNewest;
        private bool _proTelemetryCompareRefreshPending;
        private Button? _proTelemetryCompareOpenButton;
        private CheckBox? _proTelemetryShareToggle;
        private Label? _proTelemetryShareState;
        private Label? _proTelemetryShareStatus;
        private Label? _proTelemetryCaptureState;
        private Label? _proTelemetryCompareStatus;
        private Label? _proTelemetrySummary;
        private FlowLayoutPanel? _proTelemetryChartsHost;
        /// <summary>
        /// A nullable bool has three states: null until a publish result is stored, then true or
        /// false.
        /// </summary>
        private bool? _proTelemetryLastPublishOk;
        private bool _proTelemetryPublishInProgress;
        private int _proTelemetryLastSharedLapId;
        private int _proTelemetryLastSharedLapNumber;
        private int _proTelemetryLastSharedLapTimeMs;
        private bool _proTelemetryLapCacheLoaded;
        /// <summary>
        /// Fifty, as a compile-time constant whose value is copied into each place that uses it.
        /// </summary>
        private const int ProTelemetryMaxLaps = 50;

        private Label? _proResultsSummary;
        private Label? _proResultDetect;
        private Label? _proResultVerify;
        private Label? _proResultRaceGuard;
        private Label? _proResultSite;
        private Label? _proResultArchive;
        private Label? _proRaceControlSummary;
        private Label? _proRaceControlAccess;
        private Label? _proRaceControlFlags;
        private Label? _proRaceControlServices;
        private Label? _proRaceGuardPageSummary;
        private Label? _proRaceGuardHeartbeat;
        private Label? _proRaceGuardTelemetry;
        private Label? _proRaceGuardApi;
        private Label? _proRaceGuardSession;
        private Label? _proRaceGuardIntegrity;
        private Label? _proRaceGuardHealthScore;
        private Label? _proRaceGuardChain;
        private Label? _proRaceGuardContext;
        private Label? _proRaceGuardForces;
        private Label? _proRaceGuardBuild;
        private TextBox? _proRaceGuardEventLog;
        private Panel? _proRaceGuardHealthTrack;
        private Panel? _proRaceGuardHealthFill;
        private Label? _proObsPageSummary;
        private Label? _proObsReplay;
        private Label? _proObsTarget;
        private Label? _proObsOverlay;
        private FlowLayoutPanel? _proObsLmuOverlayStack;
        private FlowLayoutPanel? _proObsRf2NativeStack;
        private Label? _proUpdatePageStatus;
        private Label? _proSimulatorContextLabel;
        /// <summary>
        /// 0x000B is the standard Win32 WM_SETREDRAW message. Sending it with wParam 0 stops a
        /// window from redrawing, and sending it with 1 re-enables drawing. The window then needs
        /// an explicit invalidate to repaint.
        /// </summary>
        private const int WmSetRedraw = 0x000B;
        private TalvaVik.Models.TelemetrySnapshot? _proPendingUiSnapshot;
        private TalvaVik.Models.TelemetrySnapshot? _proLastUiSnapshot;
        /// <summary>
        /// Declared as an int rather than a bool, which is a type System.Threading.Interlocked can
        /// update atomically.
        /// </summary>
        private int _proSnapshotDispatchScheduled;
        private bool _proRealtimeStarted;
        private Button? _proLmuSimulatorTab;
        private Button? _proRf2SimulatorTab;
        private TableLayoutPanel? _proSimulatorButtons;

        private TableLayoutPanel? _proSimulatorTopLayout;
        private bool _proRf2PreviouslyDetected;
        private bool _proLmuPreviouslyDetected;
        private Label? _proUpcomingRacesTitle;
        private TableLayoutPanel? _proUpcomingRacesTabs;
        private Panel? _proLmuResultsUploadPanel;
        private Panel? _proRf2ResultsNoticePanel;
        /// <summary>
        /// Nullable form references: each window may be absent, so every use needs a null check.
        /// </summary>
        private Rf2NativeBroadcastCenterForm? _rf2NativeBroadcastCenter;
        private bool _rf2AutoCommandBusy;
        private long _rf2AutoEpoch;
        /// <summary>
        /// Another tri-state flag: null, true or false.
        /// </summary>
        private bool? _rf2AutoConfirmedReplay;
        private ReplayStingerForm? _rf2ReplayStinger;
        private CheckBox? _rf2AutoToggle;
        private Label? _rf2AutoStatus;
        private bool _rf2AutoUiSynchronizing;
        private bool _rf2AutoEnablePending;
        private bool _rf2AutoRestartRequested;
        private bool _rf2AutoWaitingForSpectator;
        private bool _autoPluginInstallBusy;

        /// <summary>
        /// With CharSet.Auto the runtime binds to the Unicode SendMessageW export on current
        /// Windows. The call is synchronous and returns only after the target window has processed
        /// the message.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// Returns an HRESULT instead of throwing: 0 on success and negative on failure, so a
        /// failure goes unnoticed unless the result is checked. cbAttribute must give the byte size
        /// of the value passed by ref, which is 4 for an int.
        /// </summary>
        [DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(
            IntPtr hwnd,
            int dwAttribute,
            ref int pvAttribute,
            int cbAttribute);
        /// <summary>
        /// These are the standard DWMWINDOWATTRIBUTE values. 20 toggles the immersive dark title
        /// bar, while 34, 35 and 36 set the border, caption and caption-text colours, which the
        /// window manager honours only from Windows 11 on.
        /// </summary>
        private const int DwmwaUseImmersiveDarkMode = 20;
        private const int DwmwaBorderColor = 34;
        private const int DwmwaCaptionColor = 35;
        private const int DwmwaTextColor = 36;

        /// <summary>
        /// This returns an independent copy of the logo image or null, and it never throws. It
        /// searches three base folders in turn: the app base directory, the startup path and the
        /// current working directory. Within each it tries Assets/dorsanex_logo.png, then
        /// dorsanex_logo.png, then dorsanex_banner.png, and finally falls back to an embedded
        /// resource.
        /// </summary>
        private static Image? LoadBridgeLogoImage()
        {
            // Path.Combine inserts a separator only when one is missing. AppContext.BaseDirectory
            // normally ends with a separator and Application.StartupPath does not, yet both yield
            // identical strings for the same folder, which lets the deduplication below catch
            // them.
            string[] candidates = new[]
            {
                Path.Combine(AppContext.BaseDirectory, "Assets", "dorsanex_logo.png"),
                Path.Combine(AppContext.BaseDirectory, "dorsanex_logo.png"),
                Path.Combine(AppContext.BaseDirectory, "dorsanex_banner.png"),
                Path.Combine(Application.StartupPath, "Assets", "dorsanex_logo.png"),
                Path.Combine(Application.StartupPath, "dorsanex_logo.png"),
                Path.Combine(Application.StartupPath, "dorsanex_banner.png"),
                Path.Combine(Directory.GetCurrentDirectory(), "Assets", "dorsanex_logo.png"),
                Path.Combine(Directory.GetCurrentDirectory(), "dorsanex_logo.png"),
                Path.Combine(Directory.GetCurrentDirectory(), "dorsanex_banner.png")
            };

            // Distinct keeps the first occurrence of each path, drops later repeats and preserves
            // order, comparing case-insensitively as Windows paths are compared. When all three
            // base folders are the same, the nine candidates shrink to three probes.
            foreach (string candidate in candidates.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                // The try wraps each candidate separately, so a locked or corrupt file skips only
                // that one. GDI+ commonly reports an unreadable or non-image file as
                // OutOfMemoryException, which the bare catch also absorbs.
                try
                {
                    // File.Exists returns false instead of throwing for missing or inaccessible
                    // paths, so absent candidates are skipped without raising an exception.
                    if (!File.Exists(candidate))
                    {
                        continue;
                    }

                    using Image source = Image.FromFile(candidate);
                    // Image.FromFile keeps the file locked until the image is disposed. Copying
                    // into a new Bitmap and letting using dispose the source releases that lock.
                    // The caller owns the returned bitmap and must dispose it.
                    return new Bitmap(source);
                }
                catch
                {
                    // Test suivant : le logo peut être embarqué comme ressource.
                }
            }
            // Reached only when no candidate file loaded. This try is separate from the per-file
            // ones, so a failure while reading resources goes straight to the final return.
            try
            {
                System.Reflection.Assembly assembly = typeof(MainForm).Assembly;
                // Manifest resource names carry the assembly's namespace and folder as a prefix,
                // hence the match on the end of the name. Either file name matches, so if both are
                // embedded, the one GetManifestResourceNames lists first is taken.
                string? resourceName = assembly.GetManifestResourceNames()
                    .FirstOrDefault(n => n.EndsWith("dorsanex_banner.png", StringComparison.OrdinalIgnoreCase)
                        || n.EndsWith("dorsanex_logo.png", StringComparison.OrdinalIgnoreCase));

                // FirstOrDefault yields null when no name matches, and this check filters that
                // out.
                if (!string.IsNullOrWhiteSpace(resourceName))
                {
                    using Stream? stream = assembly.GetManifestResourceStream(resourceName);
                    // GetManifestResourceStream returns null when no resource has that name.
                    if (stream != null)
                    {
                        using Image source = Image.FromStream(stream);
                        // An image created by Image.FromStream needs its stream to stay open for
                        // the image's whole life. Copying into a new Bitmap lets both the stream
                        // and the source image be disposed here.
                        return new Bitmap(source);
                    }
                }
            }
            catch
            {
                // Aucun logo bridge disponible.
            }

            // Null means no logo was found on disk or among the resources, so callers have to
            // handle a missing image.
            return null;
        }
    }
}
