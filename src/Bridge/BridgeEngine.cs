/*
 * Polls for a running supported game on each tick and reads one telemetry frame, first from the
 * LMU native reader and, only when nothing points to LMU, from the rF2 REST client. It fills in
 * the fields the readers leave empty and raises SnapshotUpdated. TickAsync is the single entry
 * point. It keeps the last game, session uid and snapshot in private fields, and archives the last
 * snapshot and closes the RaceGuard session when the game or session changes. Each portal job has
 * its own rate limit and Interlocked busy flag, so at most one call per job is in flight and a
 * tick never waits on the network. Background results are written into link-state fields that
 * Complete stamps on the next snapshot, and SetAuthenticationState gates every job.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Text.Json;
using TalvaVik.Models;

namespace TalvaVik.Bridge.DorsanexLmu;

/// <summary>
/// The engine behind MainForm's _bridge: each tick finds the running game (LMU, rF2 or none),
/// reads it, completes the snapshot and hands it to the form, then runs the portal jobs the
/// switches allow while the user is signed in. Uploads run in the background, one at a time per
/// job, so a slow site never holds back the live data.
/// </summary>
internal sealed class BridgeEngine
{
    /// <summary>
    /// Passed to IsProcessRunning by TickAsync at each process scan, which happens at most every 2
    /// s.
    /// </summary>
    internal const string Rf2ProcessName = "rFactor2";
    /// <summary>
    /// One client shared by every call in PostAsync. The 5 s timeout turns a stalled request into
    /// PostAsync's catch, so a job's busy flag clears after about 5 s at most.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(5) };

    /// <summary>
    /// Raised only on ticks that read a frame, after session tracking and before that tick's
    /// uploads are started.
    /// </summary>
    public event Action<TelemetrySnapshot>? SnapshotUpdated;
    /// <summary>
    /// Raised both from the tick and from background tasks, so handlers may run on thread-pool
    /// threads.
    /// </summary>
    public event Action<string>? LogMessage;
    /// <summary>
    /// Raised from OnGameChanged when the detected game becomes empty.
    /// </summary>
    public event Action? GameStopped;
    /// <summary>
    /// Raised from a background task: true after the director starts an incident replay, false
    /// after it returns to live.
    /// </summary>
    public event Action<bool>? ReplayTransitionRequested;
    /// <summary>
    /// Raised once per pending message, on a thread-pool thread, before that message is
    /// acknowledged to the portal.
    /// </summary>
    public event Action<RaceControlMessage>? RaceControlMessageReceived;

    /// <summary>
    /// Readers and clients live as long as the engine; _lmu keeps live state that game and session
    /// changes clear.
    /// </summary>
    private readonly LmuNativeReader _lmu = new();
    private readonly Rf2NativeReader _rf2Native = new();
    private readonly Rf2RestTelemetryClient _rf2Rest = new();
    private readonly LmuRestSnapshotApiClient _lmuRest = new();
    private readonly LocalPlayerProfileReader _profiles = new();
    private readonly LmuXmlResultsSyncService _xml = new();
    private readonly RatingResultsApiClient _rating = new();
    private readonly RaceControlMessageApiClient _raceControl = new();
    /// <summary>
    /// Holds the key of the last hotlap sent (lap time, track, driver), used to skip repeats, and
    /// the upload message stamped on snapshots.
    /// </summary>
    private readonly UploadState _upload = new();

    /// <summary>
    /// Cached results of the process scans, refreshed only once _nextProcessScanUtc has passed;
    /// ticks in between reuse them.
    /// </summary>
    private bool _lmuProcess, _rf2Process;
    private DateTime _nextProcessScanUtc = DateTime.MinValue;
    /// <summary>
    /// Holds "lmu", "rf2" or empty; any change triggers OnGameChanged.
    /// </summary>
    private string _lastGame = "";
    /// <summary>
    /// The previous completed snapshot: what gets archived and finished when a session ends, and
    /// what race control polling reads.
    /// </summary>
    private TelemetrySnapshot? _last;
    /// <summary>
    /// Empty means no session seen since the last game change, so the first uid after it is not
    /// treated as a session change.
    /// </summary>
    private string _lastSessionUid = "";
    /// <summary>
    /// Uid already archived, so a session that ends twice (race finished, then uid change) is
    /// archived only once.
    /// </summary>
    private string _archivedSessionUid = "";
    /// <summary>
    /// Previous RaceFinished value; only its change from false to true counts as a race end.
    /// </summary>
    private bool _lastRaceFinished;
    /// <summary>
    /// Together with _lastStateLine, limits diagnostic logging: a line repeats only when it changes
    /// or 30 s have passed.
    /// </summary>
    private DateTime _lastDiagnosticLogUtc = DateTime.MinValue;
    private string _lastStateLine = "";
    /// <summary>
    /// Limits rF2 REST error logging to one line every 30 s.
    /// </summary>
    private DateTime _lastRf2ErrorLogUtc = DateTime.MinValue;

    // Link states shown by the dashboard, stamped on every snapshot.
    private string _siteLinkState = "En attente", _raceLiveLinkState = "En attente", _telemetryLinkState = "En attente";
    /// <summary>
    /// Status texts stamped on snapshots; background tasks write them after each post.
    /// </summary>
    private string _lastRaceLiveMessage = "Aucun envoi", _lastTelemetryMessage = "Aucun envoi";
    /// <summary>
    /// Lap time of the last lap skipped as invalid or in the pits, so the same LapTimeMs is not
    /// weighed again on every tick.
    /// </summary>
    private int _hotlapSkippedLapMs;

    // One busy flag and one last-run time per background job.
    private int _hotlapBusy, _raceLiveBusy, _telemetryBusy, _restBusy, _raceControlBusy, _raceGuardBusy, _directorBusy;
    /// <summary>
    /// Start time of the last call per rate-limited job; the default MinValue lets the first call
    /// go at once.
    /// </summary>
    private DateTime _lastRaceLiveUtc, _lastTelemetryUtc, _lastRestUtc, _lastRaceControlUtc, _lastDirectorUtc;
    /// <summary>
    /// Null until the first REST result, so the first outcome is always logged and after that only
    /// changes are.
    /// </summary>
    private bool? _lastRestOk;

    // RaceGuard cycle state.
    private DateTime _rgNextRegisterUtc, _rgLastHeartbeatUtc, _rgLastTelemetryUtc;
    /// <summary>
    /// Set by any failed RaceGuard call, so the next success logs one recovery line.
    /// </summary>
    private bool _rgFailing;

    // Broadcast director state, stamped on every snapshot.
    private int _directorFocusSlot = -1;
    /// <summary>
    /// _streamCamera starts at 4, the same value DirectorStepAsync uses when a reply has no
    /// camera_type.
    /// </summary>
    private string _streamStatus = "Désactivé", _streamTarget = "-", _streamLastResult = "-", _streamDecisionId = "-",
        _streamFeature = "-", _streamEventType = "-", _streamReplayStatus = "-";
    private int _streamCamera = 4;
    /// <summary>
    /// True from a successful replay trigger to a successful return to live. While set, focus
    /// requests are dropped and new replays are refused.
    /// </summary>
    private bool _streamReplayActive;

    /// <summary>
    /// True when this tick produced a snapshot.
    /// </summary>
    public bool IsLiveSessionActive { get; private set; }
    public bool IsSupportedGameRunning { get; private set; }
    public bool IsAuthenticated { get; private set; }
    public string AuthenticatedUser { get; private set; } = "";
    public int AuthenticatedUserId { get; private set; }
    public string RaceControlScope { get; private set; } = "";
    public string ActiveGame { get; private set; } = "";
    public bool IsRf2ProcessDetected { get; private set; }
    /// <summary>
    /// True only when this tick read an rF2 REST frame and no player entry is out of the garage.
    /// </summary>
    public bool Rf2NativeOverlaySpectatorSafe { get; private set; }

    public bool RaceGuardRegistered { get; private set; }
    public bool RaceGuardHasActiveSession { get; private set; }
    /// <summary>
    /// MinValue until the first successful call.
    /// </summary>
    public DateTime RaceGuardLastHeartbeatSuccessUtc { get; private set; } = DateTime.MinValue;
    public DateTime RaceGuardLastTelemetrySuccessUtc { get; private set; } = DateTime.MinValue;
    public string RaceGuardLastApiMessage { get; private set; } = "";
    public string RaceGuardSessionUid { get; private set; } = "";
    /// <summary>
    /// Stays 10 s until REGISTER returns an interval, which is then clamped to 2..19 s.
    /// </summary>
    public int RaceGuardHeartbeatIntervalSeconds { get; private set; } = 10;

    /// <summary>
    /// Switches are read on every tick, so a change takes effect on the next tick.
    /// </summary>
    public bool AutoUploadEnabled { get; set; }
    public bool AutoStreamEnabled { get; set; }
    public bool BroadcastReplayEnabled { get; set; }
    public bool OnlyValidLaps { get; set; }
    public bool SendRaceLiveEnabled { get; set; }
    public bool SendTrackMapEnabled { get; set; }
    public bool SendTelemetryEnabled { get; set; }
    public bool SendHotlapsEnabled { get; set; }
    public bool SendRestSnapshotEnabled { get; set; }
    public bool RestEnrichmentEnabled { get; set; }
    public bool RaceControlPollingEnabled { get; set; }
    public bool HeavyDebugLogsEnabled { get; set; }
    /// <summary>
    /// Folder handed to RaceResultArchiveService.TryArchive when a session ends.
    /// </summary>
    public string RaceResultsExportFolder { get; set; } = "";
    public string LmuXmlResultsPluginFolder { get; set; } = "";

    /// <summary>
    /// The username comparison ignores case, so signing in again with the same id and a differently
    /// cased name keeps the RaceGuard registration.
    /// </summary>
    public void SetAuthenticationState(bool isAuthenticated, string username, int userId, string raceControlScope)
    {
        // A signed-out state always stores an empty name, whatever was passed.
        username = isAuthenticated ? (username ?? "").Trim() : "";
        // A new sign-in (or another account) registers RaceGuard again.
        if (!isAuthenticated || !string.Equals(username, AuthenticatedUser, StringComparison.OrdinalIgnoreCase) || userId != AuthenticatedUserId)
        {
            // A running session is finished first, signed for the account that started it (the
            // call reads the account before its first await).
            if (RaceGuardHasActiveSession && _last != null) _ = RaceGuardFinishAsync(RaceGuardSessionUid, _last, "sign_out");
            // Clearing the registration and the retry time makes the next RaceGuard round send
            // REGISTER at once for the new account.
            RaceGuardRegistered = false;
            RaceGuardHasActiveSession = false;
            RaceGuardSessionUid = "";
            _rgNextRegisterUtc = DateTime.MinValue;
        }
        IsAuthenticated = isAuthenticated;
        AuthenticatedUser = username;
        // Id and scope are zeroed or emptied when signed out, so the signed-out state carries no
        // account values.
        AuthenticatedUserId = isAuthenticated ? userId : 0;
        RaceControlScope = isAuthenticated ? raceControlScope ?? "" : "";
    }

    /// <summary>
    /// Manual scan with the current account and plugin folder; returns whatever QueueManualScan
    /// reports.
    /// </summary>
    public bool SyncLocalResultsNow() => _xml.QueueManualScan(IsAuthenticated, LmuXmlResultsPluginFolder, AuthenticatedUser, AuthenticatedUserId, RaiseLog);

    /// <summary>Forgets what was sent for this account, then scans the whole Results folder again.</summary>
    public bool RequestFullResultsRescan()
    {
        // The reset comes before the scan so the scan does not skip files already recorded for
        // this account.
        _xml.RequestFullRescan(AuthenticatedUserId);
        return SyncLocalResultsNow();
    }

    /// <summary>
    /// Each call reads one frame and starts uploads without awaiting them; only the rF2 REST fetch
    /// and the LMU REST enrichment are awaited here.
    /// </summary>
    public async Task TickAsync()
    {
        var now = DateTime.UtcNow;
        if (now >= _nextProcessScanUtc)
        {
            // Any of the listed LMU process names counts.
            _lmuProcess = LmuBuildDetector.LmuProcessNames.Any(IsProcessRunning);
            _rf2Process = IsProcessRunning(Rf2ProcessName);
            _nextProcessScanUtc = now.AddSeconds(2);
        }

        // The player name from the local profile is passed to the native reader as a hint; it is
        // empty when the profile has no name.
        var hint = _profiles.Read("lmu", LmuXmlResultsPluginFolder).PlayerName ?? "";
        var lmuRead = _lmu.TryReadSnapshot(hint, out var snapshot, out var diagnostic);
        // The map with a game version (even without a player yet) or the process means LMU runs.
        var lmu = lmuRead || diagnostic.Contains("STATE=no_player") || _lmuProcess;
        // s stays null unless a reader produced a frame.
        TelemetrySnapshot? s = lmuRead ? snapshot : null;
        var rf2 = false;
        var rf2Frame = false;
        // rF2 is tried only when nothing points to LMU, so LMU wins when both run.
        if (!lmu)
        {
            // The native map supplies only the session phase; the rest of the frame comes from the
            // REST fetch below.
            var rf2Map = _rf2Native.TryReadSessionPhase(out var phase);
            try
            {
                // Any failure of the fetch or the conversion leaves s null and rf2Frame false.
                s = Rf2RestTelemetryClient.SpectatorSnapshot(await _rf2Rest.FetchAsync().ConfigureAwait(false));
                // A phase read from the native map replaces the one from REST.
                if (rf2Map) s.GamePhase = phase;
                rf2Frame = true;
            }
            catch (Exception ex)
            {
                // Errors are logged only when rF2 seems present; otherwise every tick with no game
                // would log one.
                if ((_rf2Process || rf2Map) && (now - _lastRf2ErrorLogUtc).TotalSeconds >= 30)
                {
                    _lastRf2ErrorLogUtc = now;
                    RaiseLog("RF2_REST indisponible : " + ex.Message);
                }
            }
            // Any one of the three signs marks rF2 as running, even without a frame.
            rf2 = _rf2Process || rf2Map || rf2Frame;
        }

        var game = lmu ? "lmu" : rf2 ? "rf2" : "";
        // Reader state lines switch the form to its no-game view, so they pass only when nothing
        // was read; the full dump is throttled unless heavy logs are on.
        if (s == null)
        {
            // Example: the same STATE line on every tick is logged at most every 30 s, while a
            // different line is logged at once.
            if (diagnostic != _lastStateLine || (now - _lastDiagnosticLogUtc).TotalSeconds >= 30)
            {
                _lastStateLine = diagnostic;
                _lastDiagnosticLogUtc = now;
                RaiseLog(diagnostic);
            }
        }
        else if (lmuRead && (HeavyDebugLogsEnabled || (now - _lastDiagnosticLogUtc).TotalSeconds >= 30))
        {
            _lastDiagnosticLogUtc = now;
            RaiseLog(diagnostic);
        }

        // Runs before the new game is published, so OnGameChanged ends _last while it still
        // belongs to the old game.
        if (game != _lastGame)
            OnGameChanged(game);

        IsSupportedGameRunning = game.Length > 0;
        ActiveGame = game;
        IsRf2ProcessDetected = rf2;
        // The rF2 automation drives the focus only while no local player is on track.
        Rf2NativeOverlaySpectatorSafe = rf2Frame && !s!.RaceLiveEntries.Any(e => e.IsPlayer && !e.InGarage);
        IsLiveSessionActive = s != null;
        // The scheduler is told on every tick whether LMU is up, even when no frame was read.
        RaceOsPostRaceScheduler.SetLmuRunning(lmu);

        // Queued on every tick with false as the second argument; OnGameChanged passes true once,
        // when LMU has just gone.
        _xml.QueueScan(lmu, false, IsAuthenticated, AutoUploadEnabled, LmuXmlResultsPluginFolder, AuthenticatedUser, AuthenticatedUserId, RaiseLog);
        // Race control polls even without a game; it then sends empty driver, vehicle and session
        // values.
        RunRaceControlPoll(now);

        if (s != null)
        {
            // Clearing the last state line makes the next no-game line log at once.
            _lastStateLine = "";
            if (lmu && RestEnrichmentEnabled)
            {
                // The enricher applies its REST values only when it reads or every 3 s; in between
                // the new snapshot keeps those of the last one.
                try { if (!(await LmuRestValuesEnricher.EnrichAsync(s).ConfigureAwait(false)).Updated && _last != null) KeepRestValues(_last, s); }
                catch (Exception ex) { RaiseLog("REST_ENRICH_ERR " + ex.Message); }
            }
            // Complete runs after enrichment and before session tracking, because the uid it
            // builds drives the change check below.
            Complete(s, lmu);

            // Example: uid A then uid B archives and finishes A's last snapshot with
            // session_change, then tracks B with its own RaceFinished as the baseline, so a
            // session first seen already finished does not fire race_finished.
            if (s.TelemetrySessionUid != _lastSessionUid)
            {
                if (_lastSessionUid.Length > 0)
                {
                    // The native reader's live state is cleared at every session change, as it is
                    // at a game change.
                    _lmu.ClearLiveState();
                    OnSessionEnded(_last!, "session_change");
                }
                _lastSessionUid = s.TelemetrySessionUid;
                _lastRaceFinished = s.RaceFinished;
            }
            if (s.RaceFinished && !_lastRaceFinished)
                OnSessionEnded(s, "race_finished");
            _lastRaceFinished = s.RaceFinished;
            _last = s;

            SnapshotUpdated?.Invoke(s);

            RunHotlap(s);
            RunRaceLive(s, now);
            RunTelemetry(s, now);
            // The REST snapshot and the director run only for LMU, since both use the LMU REST
            // client.
            if (lmu) RunRestSnapshot(s, now);
            if (lmu) RunDirector(s, now);
        }
        // RaceGuard runs with or without a frame, so heartbeats go on and registration keeps
        // retrying while no game runs.
        RunRaceGuard(s, now);
    }

    /// <summary>
    /// Returns false on any exception from the process query; every Process returned is disposed,
    /// including when the check fails.
    /// </summary>
    private static bool IsProcessRunning(string name)
    {
        Process[] processes = Array.Empty<Process>();
        try
        {
            processes = Process.GetProcessesByName(name);
            return processes.Length > 0;
        }
        catch { return false; }
        finally { foreach (var p in processes) p.Dispose(); }
    }

    /// <summary>
    /// Resets all per-game state so the next frame starts fresh, after ending the old game's last
    /// snapshot with game_change.
    /// </summary>
    private void OnGameChanged(string game)
    {
        var wasLmu = _lastGame == "lmu";
        _lastGame = game;
        _lmu.ClearLiveState();
        _lmuRest.ClearCache();
        // Must run before _last is cleared, since OnSessionEnded archives that snapshot.
        if (_last != null) OnSessionEnded(_last, "game_change");
        _last = null;
        _lastSessionUid = "";
        _lastRaceFinished = false;
        // -1 tells the director that no focus is currently set.
        _directorFocusSlot = -1;
        if (game.Length == 0)
        {
            GameStopped?.Invoke();
            // Only an LMU exit triggers the closing results scan.
            if (wasLmu)
                _xml.QueueScan(false, true, IsAuthenticated, AutoUploadEnabled, LmuXmlResultsPluginFolder, AuthenticatedUser, AuthenticatedUserId, RaiseLog);
        }
    }

    /// <summary>Fills the snapshot fields no reader fills.</summary>
    private void Complete(TelemetrySnapshot s, bool lmu)
    {
        // The uid is built from the snapshot's own fields and has to come first: session tracking
        // and every payload rely on it.
        s.TelemetrySessionUid = PayloadHelpers.BuildSessionUid(s);
        if (lmu)
        {
            // The build lookup runs only for LMU; rF2 snapshots keep whatever the reader set.
            var build = LmuBuildDetector.GetCurrent();
            s.GameBuild = build.BuildId;
            s.GameBuildSource = build.Source;
        }
        // Link and director states come from the last finished background calls, so a snapshot can
        // show results up to one job interval old.
        s.IncludeTrackMapPositions = SendTrackMapEnabled;
        s.SiteLinkState = _siteLinkState;
        s.LastUploadMessage = _upload.LastUploadMessage;
        s.RaceLiveLinkState = _raceLiveLinkState;
        s.LastRaceLiveMessage = _lastRaceLiveMessage;
        s.TelemetryLinkState = _telemetryLinkState;
        s.LastTelemetryMessage = _lastTelemetryMessage;
        // With auto stream off, the status reads Désactivé whatever the last director result was.
        s.StreamAutoStatus = AutoStreamEnabled ? _streamStatus : "Désactivé";
        s.StreamAutoGarage = s.InGarageStall ? "Oui" : "Non";
        s.StreamAutoTarget = _streamTarget;
        s.StreamAutoLastResult = _streamLastResult;
        s.StreamAutoDecisionId = _streamDecisionId;
        s.StreamAutoFeature = _streamFeature;
        s.StreamAutoEventType = _streamEventType;
        s.StreamAutoReplayStatus = _streamReplayStatus;
        s.StreamAutoAppliedCamera = _streamCamera;
        s.StreamAutoReplayActive = _streamReplayActive;
    }

    /// <summary>The values only LMU REST gives (game state, start, drivers' nationality, skill and pit state).</summary>
    private static void KeepRestValues(TelemetrySnapshot from, TelemetrySnapshot to)
    {
        (to.RaceFinished, to.RestGamePhase, to.RaceAllowedToStart, to.StartLightFrame, to.NumRedLights) = (from.RaceFinished, from.RestGamePhase, from.RaceAllowedToStart, from.StartLightFrame, from.NumRedLights);
        // Per-driver values are matched by VehicleUid; a driver missing from the previous snapshot
        // keeps the new values.
        foreach (var e in to.RaceLiveEntries)
            if (from.RaceLiveEntries.Find(p => p.VehicleUid == e.VehicleUid) is { } p)
                (e.DriverCountryCode, e.DriverSkill, e.PitState) = (p.DriverCountryCode, p.DriverSkill, p.PitState);
    }

    /// <summary>A session ends when the race finishes, its uid changes or the game goes: archive it and finish RaceGuard.</summary>
    private void OnSessionEnded(TelemetrySnapshot last, string reason)
    {
        // Archiving happens first, even when no RaceGuard session is open.
        Archive(last);
        if (!RaceGuardHasActiveSession) return;
        // The flag drops at once so the next RaceGuard step starts a new session, not a second finish.
        RaceGuardHasActiveSession = false;
        // The uid is captured before Task.Run, so a session started afterwards cannot change which
        // one is finished.
        var uid = RaceGuardSessionUid;
        // When signed out the local flag still drops, but no finish is sent.
        if (IsAuthenticated) _ = Task.Run(() => RaceGuardFinishAsync(uid, last, reason));
    }

    private void Archive(TelemetrySnapshot s)
    {
        // Example: race_finished archives uid X, and the uid change that follows finds X already
        // archived and returns here.
        if (s.TelemetrySessionUid == _archivedSessionUid) return;
        try
        {
            // A failed archive leaves _archivedSessionUid as it was, so the next end of the same
            // session tries again.
            if (!RaceResultArchiveService.TryArchive(s, RaceResultsExportFolder, RaiseLog, out var path)) return;
            _archivedSessionUid = s.TelemetrySessionUid;
            if (!IsAuthenticated || !AutoUploadEnabled) return;
            // Account values are copied before the task starts, so the rating upload goes out for
            // the account active at archive time.
            string user = AuthenticatedUser;
            int userId = AuthenticatedUserId;
            _ = Task.Run(async () =>
            {
                // The rating result is only logged; a failed send is not retried here.
                var (ok, detail) = await _rating.SendFileAsync(path, user, userId).ConfigureAwait(false);
                RaiseLog((ok ? "RATING_SYNC_OK " : "RATING_SYNC_ERR ") + Path.GetFileName(path) + " " + detail);
            });
        }
        catch (Exception ex)
        {
            RaiseLog("RACE_ARCHIVE_ERR " + ex.Message);
        }
    }

    // ---- Hotlaps -------------------------------------------------------------------------

    private void RunHotlap(TelemetrySnapshot s)
    {
        // Hotlaps need all three switches on.
        if (!IsAuthenticated || !SendHotlapsEnabled || !AutoUploadEnabled) return;
        var lapMs = s.LapTimeMs;
        // Times under 10 000 ms are not treated as laps. A skipped time is remembered, so an
        // ignored lap is not weighed again on each tick.
        if (lapMs < 10000 || lapMs == _hotlapSkippedLapMs) return;
        // A lap is a repeat only when time, track and driver all match the last one sent; another
        // driver with the same time is still sent.
        if (lapMs == _upload.LastUploadedLapMs && s.TrackName == _upload.LastTrackName && s.DriverName == _upload.LastDriverName) return;
        // Pit and garage laps are always skipped; invalid laps are skipped only when OnlyValidLaps
        // is on.
        if ((OnlyValidLaps && (!s.ValidLap || s.LapInvalidated)) || s.InPits || s.InGarageStall)
        {
            _hotlapSkippedLapMs = lapMs;
            _upload.LastUploadMessage = (s.InPits || s.InGarageStall ? "Tour ignoré (stand/garage) " : "Tour ignoré (invalide) ") + MainForm.FormatMsOrDash(lapMs);
            return;
        }
        // While an upload is in flight this tick does nothing, and since the dedupe fields are not
        // yet updated the lap is tried again on the next tick.
        if (Interlocked.Exchange(ref _hotlapBusy, 1) != 0) return;
        // The dedupe fields are set before the post, so a lap whose post fails is not sent again.
        _upload.LastUploadedLapMs = lapMs;
        _upload.LastUploadedLapNumber = s.LapNumber;
        _upload.LastTrackName = s.TrackName;
        _upload.LastDriverName = s.DriverName;
        // The payload is built on the tick from the snapshot as it is now, before the task runs.
        var payload = BuildHotlapPayload(s);
        _ = Task.Run(async () =>
        {
            try
            {
                var (ok, status, body) = await PostAsync(ApiConfig.SubmitHotlapUrl, payload, false).ConfigureAwait(false);
                _upload.LastUploadOk = ok;
                _upload.LastUploadMessage = ok ? "Tour envoyé " + MainForm.FormatMsOrDash(lapMs) : "Erreur " + Describe(status, body);
                _siteLinkState = ok ? "Connecté" : "Erreur";
                RaiseLog((ok ? "HOTLAP_UPLOAD_OK " : "HOTLAP_UPLOAD_ERR ") + MainForm.FormatMsOrDash(lapMs) + (ok ? "" : " " + Describe(status, body)));
            }
            finally { Interlocked.Exchange(ref _hotlapBusy, 0); }
        });
    }

    private object BuildHotlapPayload(TelemetrySnapshot s)
    {
        var brand = PayloadHelpers.GetBrand(s.VehicleName, s.VehicleModel);
        // The country comes from the player's race-live entry; NormalizeCountryCode receives null
        // when there is none.
        var country = PayloadHelpers.NormalizeCountryCode(s.RaceLiveEntries?.Find(e => e.IsPlayer)?.DriverCountryCode);
        return new
        {
            user = AuthenticatedUser,
            user_id = AuthenticatedUserId,
            game = s.Game,
            game_build = s.GameBuild,
            game_build_source = s.GameBuildSource,
            driver_name = PayloadHelpers.RequiredText(s.DriverName, AuthenticatedUser),
            pilot_uid = PayloadHelpers.BuildPilotUid(s),
            session_uid = s.TelemetrySessionUid,
            session_type = PayloadHelpers.GetSessionType(s.SessionMode),
            session_name = s.SessionName,
            network_mode = PayloadHelpers.GetNetworkMode(s),
            server_name = s.ServerName,
            track_name = PayloadHelpers.RequiredText(s.TrackName, "unknown"),
            vehicle_name = s.VehicleName,
            vehicle_model = s.VehicleModel,
            vehicle_class = s.VehicleClass,
            car_display_name = PayloadHelpers.RequiredText(s.CarDisplayName, s.VehicleName),
            car_number = s.CarNumber,
            team_name = s.TeamName,
            brand,
            brand_logo_url = PayloadHelpers.GetBrandLogoPath(brand, s.VehicleName, s.VehicleModel),
            lap_number = s.LapNumber - 1,
            lap_time_ms = s.LapTimeMs,
            best_lap_ms = s.BestLapMs,
            sector1_ms = s.Sector1Ms,
            sector2_ms = s.Sector2Ms,
            sector3_ms = s.Sector3Ms,
            valid_lap = s.ValidLap,
            lap_invalidated = s.LapInvalidated,
            ambient_temp_c = PayloadHelpers.FiniteDouble(s.AmbientTempC),
            track_temp_c = PayloadHelpers.FiniteDouble(s.TrackTempC),
            rain_percent = s.RainPercent,
            track_grip = PayloadHelpers.TrackGripLabel(s.TrackGripLevel),
            front_tyre = s.FrontTireCompoundName,
            rear_tyre = s.RearTireCompoundName,
            country_code = country,
            driver_country_flag_url = PayloadHelpers.GetCountryFlagUrl(country),
            bridge_version = ApiConfig.BridgeVersion
        };
    }

    // ---- Race live and telemetry -----------------------------------------------------------

    private void RunRaceLive(TelemetrySnapshot s, DateTime now)
    {
        // ShouldSendLive decides for each snapshot whether live data is sent at all.
        if (!IsAuthenticated || !SendRaceLiveEnabled || !PayloadHelpers.ShouldSendLive(s)) return;
        // At most one post per second and none while one is running. The time is stamped only when
        // a post actually starts.
        if ((now - _lastRaceLiveUtc).TotalMilliseconds < 1000 || Interlocked.Exchange(ref _raceLiveBusy, 1) != 0) return;
        _lastRaceLiveUtc = now;
        var payload = BuildRaceLivePayload(s);
        // The entry count is captured here for the status message.
        var count = s.RaceLiveEntries.Count;
        _ = Task.Run(async () =>
        {
            try
            {
                var (ok, status, body) = await PostAsync(ApiConfig.SubmitRaceLiveUrl, payload, false).ConfigureAwait(false);
                // An error is logged only on the switch into Erreur, so a lasting outage logs
                // once.
                if (!ok && _raceLiveLinkState != "Erreur") RaiseLog("RACE_LIVE_ERR " + Describe(status, body));
                _raceLiveLinkState = ok ? "Connecté" : "Erreur";
                // The success message uses local clock time.
                _lastRaceLiveMessage = ok ? $"{DateTime.Now:HH:mm:ss} • {count} pilotes" : Describe(status, body);
            }
            finally { Interlocked.Exchange(ref _raceLiveBusy, 0); }
        });
    }

    private object BuildRaceLivePayload(TelemetrySnapshot s)
    {
        // With the map off, every entry's lap_distance_fraction is null. With it on, a player
        // entry at 0 or below falls back to GetLapDistanceFraction(s), and the value is clamped to
        // 0..1.
        var map = s.IncludeTrackMapPositions;
        return new
        {
            user = AuthenticatedUser,
            user_id = AuthenticatedUserId,
            game = s.Game,
            session_uid = s.TelemetrySessionUid,
            session_type = PayloadHelpers.GetSessionType(s.SessionMode),
            session_name = s.SessionName,
            network_mode = PayloadHelpers.GetNetworkMode(s),
            server_name = s.ServerName,
            track_name = s.TrackName,
            flag_state = s.FlagState,
            sector_flags = new[] { s.Sector1Flag, s.Sector2Flag, s.Sector3Flag },
            game_phase = s.GamePhase,
            in_realtime = s.InRealtime,
            session_time_remaining = PayloadHelpers.NonNegativeDouble(s.SessionTimeRemaining),
            time_of_day = PayloadHelpers.FiniteDouble(s.TimeOfDay),
            weather = new
            {
                condition = s.WeatherCondition,
                icon = s.WeatherIcon,
                ambient_temp_c = PayloadHelpers.FiniteDouble(s.AmbientTempC),
                track_temp_c = PayloadHelpers.FiniteDouble(s.TrackTempC),
                rain_percent = s.RainPercent,
                avg_path_wetness_percent = s.AvgPathWetnessPercent,
                max_path_wetness_percent = s.MaxPathWetnessPercent,
                cloud_percent = s.CloudCoverage,
                wind_speed_kph = PayloadHelpers.NonNegativeDouble(s.WindSpeedKph),
                wind_direction_deg = PayloadHelpers.FiniteDouble(s.WindDirectionDeg)
            },
            forecast = s.WeatherForecastSlots.Select(f => new
            {
                index = f.Index,
                label = f.Label,
                minutes_from_now = PayloadHelpers.NonNegativeDouble(f.MinutesFromNow),
                condition = f.WeatherCondition,
                icon = f.Icon,
                temp_c = PayloadHelpers.FiniteDouble(f.TempC),
                rain_percent = PayloadHelpers.NonNegativeDouble(f.RainPercent),
                cloud_percent = PayloadHelpers.NonNegativeDouble(f.CloudPercent)
            }).ToArray(),
            include_track_map = map,
            entries = s.RaceLiveEntries.Select(e => new
            {
                vehicle_uid = e.VehicleUid,
                slot_id = e.SlotId,
                position = PayloadHelpers.NonNegativeInt(e.Position),
                laps_completed = PayloadHelpers.NonNegativeInt(e.LapsCompleted),
                laps_behind = PayloadHelpers.NonNegativeInt(e.LapsBehind),
                driver_name = e.DriverName,
                country_code = PayloadHelpers.NormalizeCountryCode(e.DriverCountryCode),
                flag_url = PayloadHelpers.GetCountryFlagUrl(e.DriverCountryCode),
                flag_static_files_url = PayloadHelpers.GetCountryFlagStaticFilesUrl(e.DriverCountryCode),
                photo_urls = PayloadHelpers.GetDriverPhotoCandidateUrls(e.DriverName),
                team_name = e.TeamName,
                car_display_name = e.CarDisplayName,
                car_name = e.CarName,
                car_brand = e.CarBrand,
                car_model = e.CarModel,
                car_category = e.CarCategory,
                car_number = e.CarNumber,
                brand_logo_url = PayloadHelpers.GetBrandLogoPath(e.CarBrand, e.CarName, e.CarModel),
                brand_logo_static_url = PayloadHelpers.GetBrandLogoStaticUrl(e.CarBrand, e.CarName, e.CarModel),
                brand_logo_static_files_url = PayloadHelpers.GetBrandLogoStaticFilesUrl(e.CarBrand, e.CarName, e.CarModel),
                tyre_compound = e.TyreCompound,
                tyre_image_url = PayloadHelpers.GetTyreImageStaticUrl(e.TyreCompound),
                tyre_image_static_files_url = PayloadHelpers.GetTyreImageStaticFilesUrl(e.TyreCompound),
                status = e.StatusCode,
                penalty = e.PenaltyCode,
                pit_state = e.PitState,
                in_pits = e.InPits,
                in_garage = e.InGarage,
                is_player = e.IsPlayer,
                is_retired = e.IsRetired,
                is_online = e.IsOnline,
                last_lap_ms = PayloadHelpers.NonNegativeInt(e.LastLapMs),
                best_lap_ms = PayloadHelpers.NonNegativeInt(e.BestLapMs),
                sector1_ms = PayloadHelpers.NonNegativeInt(e.Sector1Ms),
                sector2_ms = PayloadHelpers.NonNegativeInt(e.Sector2Ms),
                sector3_ms = PayloadHelpers.NonNegativeInt(e.Sector3Ms),
                current_sector = e.CurrentSector,
                current_lap_time_ms = PayloadHelpers.NonNegativeInt(e.CurrentLapTimeMs),
                gap_to_leader = PayloadHelpers.NonNegativeDouble(e.GapToLeader),
                gap_to_ahead = PayloadHelpers.NonNegativeDouble(e.GapToAhead),
                speed_kph = PayloadHelpers.NonNegativeDouble(e.SpeedKph),
                lap_distance_fraction = map
                    ? PayloadHelpers.Clamp01(e.IsPlayer && e.LapDistanceFraction <= 0 ? PayloadHelpers.GetLapDistanceFraction(s) : e.LapDistanceFraction)
                    : (double?)null
            }).ToArray()
        };
    }

    private void RunTelemetry(TelemetrySnapshot s, DateTime now)
    {
        // HasTelemetry false means the frame has no car data, so nothing is sent.
        if (!IsAuthenticated || !SendTelemetryEnabled || !s.HasTelemetry) return;
        // The same one-per-second limit and busy flag as race live.
        if ((now - _lastTelemetryUtc).TotalMilliseconds < 1000 || Interlocked.Exchange(ref _telemetryBusy, 1) != 0) return;
        _lastTelemetryUtc = now;
        // Local helper that shapes all four wheels the same way.
        object Wheel(WheelTelemetrySnapshot w) => new
        {
            pressure_kpa = PayloadHelpers.NonNegativeDouble(w.TirePressureKpa),
            temp_left_c = PayloadHelpers.FiniteDouble(w.TempLeftC),
            temp_center_c = PayloadHelpers.FiniteDouble(w.TempCenterC),
            temp_right_c = PayloadHelpers.FiniteDouble(w.TempRightC),
            brake_temp_c = PayloadHelpers.FiniteDouble(w.BrakeTempC),
            wear = PayloadHelpers.FiniteDouble(w.TireWear)
        };
        var payload = new
        {
            user = AuthenticatedUser,
            user_id = AuthenticatedUserId,
            game = s.Game,
            session_uid = s.TelemetrySessionUid,
            pilot_uid = PayloadHelpers.BuildPilotUid(s),
            driver_name = s.DriverName,
            track_name = s.TrackName,
            lap_number = s.LapNumber,
            lap_pct = PayloadHelpers.Clamp01(s.LapPct),
            elapsed_time_s = PayloadHelpers.NonNegativeDouble(s.ElapsedTimeSeconds),
            speed_kph = PayloadHelpers.NonNegativeDouble(s.SpeedKph),
            gear = s.Gear,
            rpm = PayloadHelpers.NonNegativeDouble(s.EngineRpm),
            max_rpm = PayloadHelpers.NonNegativeDouble(s.EngineMaxRpm),
            throttle = PayloadHelpers.Clamp01(s.Throttle),
            brake = PayloadHelpers.Clamp01(s.Brake),
            clutch = PayloadHelpers.Clamp01(s.Clutch),
            steering = PayloadHelpers.FiniteDouble(s.Steering),
            fuel_l = PayloadHelpers.NonNegativeDouble(s.FuelLiters),
            fuel_capacity_l = PayloadHelpers.NonNegativeDouble(s.FuelCapacityLiters),
            water_temp_c = PayloadHelpers.FiniteDouble(s.EngineWaterTempC),
            oil_temp_c = PayloadHelpers.FiniteDouble(s.EngineOilTempC),
            battery_charge_fraction = PayloadHelpers.Clamp01(s.BatteryChargeFraction),
            virtual_energy = PayloadHelpers.NonNegativeDouble(s.VirtualEnergy),
            pos_x = PayloadHelpers.FiniteDouble(s.PosX),
            pos_y = PayloadHelpers.FiniteDouble(s.PosY),
            pos_z = PayloadHelpers.FiniteDouble(s.PosZ),
            g_force = PayloadHelpers.FiniteDouble(s.GForce),
            accel_x = PayloadHelpers.FiniteDouble(s.AccelX),
            accel_y = PayloadHelpers.FiniteDouble(s.AccelY),
            accel_z = PayloadHelpers.FiniteDouble(s.AccelZ),
            wheels = new { fl = Wheel(s.WheelFrontLeft), fr = Wheel(s.WheelFrontRight), rl = Wheel(s.WheelRearLeft), rr = Wheel(s.WheelRearRight) }
        };
        _ = Task.Run(async () =>
        {
            try
            {
                var (ok, status, body) = await PostAsync(ApiConfig.SubmitTelemetryUrl, payload, false).ConfigureAwait(false);
                // Logged only on the switch into Erreur, as for race live.
                if (!ok && _telemetryLinkState != "Erreur") RaiseLog("TELEMETRY_ERR " + Describe(status, body));
                _telemetryLinkState = ok ? "Connecté" : "Erreur";
                // The speed shown is that of the snapshot posted, with no decimals.
                _lastTelemetryMessage = ok ? $"{DateTime.Now:HH:mm:ss} • {PayloadHelpers.NonNegativeDouble(s.SpeedKph):0} km/h" : Describe(status, body);
            }
            finally { Interlocked.Exchange(ref _telemetryBusy, 0); }
        });
    }

    // ---- LMU REST snapshot -----------------------------------------------------------------

    private void RunRestSnapshot(TelemetrySnapshot s, DateTime now)
    {
        if (!IsAuthenticated || !SendRestSnapshotEnabled) return;
        // The client reads at most 2 due endpoints per call and its endpoints fall due about 2.7
        // times a second in all: a call every 500 ms lets every endpoint's own interval hold.
        if ((now - _lastRestUtc).TotalMilliseconds < 500 || Interlocked.Exchange(ref _restBusy, 1) != 0) return;
        _lastRestUtc = now;
        // The user is captured before the task, so a sign-out during the call does not change it.
        var user = AuthenticatedUser;
        _ = Task.Run(async () =>
        {
            try
            {
                var (ok, message) = await _lmuRest.SendLatestAsync(s, user).ConfigureAwait(false);
                // Only a change between success and failure is logged.
                if (_lastRestOk != ok) RaiseLog(message);
                _lastRestOk = ok;
            }
            catch (Exception ex) { RaiseLog("REST snapshot erreur : " + ex.Message); }
            finally { Interlocked.Exchange(ref _restBusy, 0); }
        });
    }

    // ---- Race control ----------------------------------------------------------------------

    private void RunRaceControlPoll(DateTime now)
    {
        if (!IsAuthenticated || !RaceControlPollingEnabled) return;
        // Polled at most every 5 s.
        if ((now - _lastRaceControlUtc).TotalSeconds < 5 || Interlocked.Exchange(ref _raceControlBusy, 1) != 0) return;
        _lastRaceControlUtc = now;
        // Values come from _last, which is the previous tick's snapshot because polling runs
        // before the current one is stored. With no snapshot, driver, vehicle and session are
        // empty strings.
        var s = _last;
        var user = AuthenticatedUser;
        var scope = RaceControlScope;
        var driver = s?.DriverName ?? "";
        var vehicleUid = s?.RaceLiveEntries?.Find(e => e.IsPlayer)?.VehicleUid ?? "";
        var sessionUid = s?.TelemetrySessionUid ?? "";
        _ = Task.Run(async () =>
        {
            try
            {
                // Each message is raised before it is acknowledged. If an acknowledge throws, the
                // rest of the batch is skipped and the catch logs it.
                foreach (var m in await _raceControl.GetPendingAsync(user, scope, driver, vehicleUid, sessionUid).ConfigureAwait(false))
                {
                    RaiseLog($"RACE_CONTROL_MESSAGE id={m.Id} {m.Title} {m.Message}");
                    RaceControlMessageReceived?.Invoke(m);
                    await _raceControl.AcknowledgeAsync(m.Id, user, scope, driver, vehicleUid).ConfigureAwait(false);
                }
            }
            catch (Exception ex) { RaiseLog("RACE_CONTROL_ERR " + ex.Message); }
            finally { Interlocked.Exchange(ref _raceControlBusy, 0); }
        });
    }

    // ---- RaceGuard -------------------------------------------------------------------------

    private void RunRaceGuard(TelemetrySnapshot? s, DateTime now)
    {
        if (!IsAuthenticated) return;
        // After a failed REGISTER, retries wait for _rgNextRegisterUtc, which is set 30 s ahead.
        var needRegister = !RaceGuardRegistered && now >= _rgNextRegisterUtc;
        // A session start is due when none is open or the snapshot's uid differs; a finished race
        // never opens one.
        var needSession = RaceGuardRegistered && s != null && !s.RaceFinished && (!RaceGuardHasActiveSession || RaceGuardSessionUid != s.TelemetrySessionUid);
        var needHeartbeat = RaceGuardHasActiveSession && (now - _rgLastHeartbeatUtc).TotalSeconds >= RaceGuardHeartbeatIntervalSeconds;
        var needTelemetry = RaceGuardHasActiveSession && s != null && (now - _rgLastTelemetryUtc).TotalSeconds >= 5;
        // When nothing is due, no task is started at all.
        if (!(needRegister || needSession || needHeartbeat || needTelemetry)) return;
        if (Interlocked.Exchange(ref _raceGuardBusy, 1) != 0) return;
        _ = Task.Run(async () =>
        {
            try
            {
                if (needRegister)
                {
                    // The build lookup is used only when there is no snapshot.
                    var build = LmuBuildDetector.GetCurrent();
                    var r = await RaceGuardPostAsync("REGISTER", ApiConfig.RaceGuardRegisterUrl, new
                    {
                        user = AuthenticatedUser,
                        user_id = AuthenticatedUserId,
                        bridge_version = ApiConfig.BridgeVersion,
                        game = ActiveGame,
                        game_build = s?.GameBuild ?? build.BuildId,
                        game_build_source = s?.GameBuildSource ?? build.Source
                    }).ConfigureAwait(false);
                    if (r.HasValue)
                    {
                        RaceGuardRegistered = true;
                        var seconds = JsonInt(r.Value, "heartbeat_interval_seconds", 0);
                        // Example: a reply of 1 gives 2 and 30 gives 19; 0 or a missing value
                        // keeps the current interval.
                        if (seconds > 0) RaceGuardHeartbeatIntervalSeconds = Math.Max(2, Math.Min(19, seconds));
                        RaiseLog("RACEGUARD_REGISTER_OK " + AuthenticatedUser);
                    }
                    else
                    {
                        // On failure the other steps are skipped for this round.
                        _rgNextRegisterUtc = DateTime.UtcNow.AddSeconds(30);
                        return;
                    }
                }

                // Conditions are checked again here instead of reusing needSession, so a REGISTER
                // that just succeeded can open a session in the same round.
                if (RaceGuardRegistered && s != null && !s.RaceFinished && (!RaceGuardHasActiveSession || RaceGuardSessionUid != s.TelemetrySessionUid))
                {
                    if (RaceGuardHasActiveSession)
                    {
                        // The flag drops before the await, so the finish is not repeated by
                        // another path.
                        RaceGuardHasActiveSession = false;
                        await RaceGuardFinishAsync(RaceGuardSessionUid, _last ?? s, "session_change").ConfigureAwait(false);
                    }
                    var r = await RaceGuardPostAsync("SESSION", ApiConfig.RaceGuardSessionStartUrl, new
                    {
                        user = AuthenticatedUser,
                        user_id = AuthenticatedUserId,
                        session_uid = s.TelemetrySessionUid,
                        game = s.Game,
                        track_name = s.TrackName,
                        session_type = PayloadHelpers.GetSessionType(s.SessionMode),
                        session_name = s.SessionName,
                        driver_name = s.DriverName,
                        car_display_name = s.CarDisplayName,
                        car_number = s.CarNumber,
                        team_name = s.TeamName,
                        vehicle_class = s.VehicleClass,
                        server_name = s.ServerName,
                        network_mode = PayloadHelpers.GetNetworkMode(s),
                        game_build = s.GameBuild
                    }).ConfigureAwait(false);
                    // If the start fails, no session is recorded and the next due round tries
                    // again.
                    if (!r.HasValue) return;
                    RaceGuardSessionUid = s.TelemetrySessionUid;
                    RaceGuardHasActiveSession = true;
                    // Resetting both times to MinValue makes the heartbeat and the telemetry below
                    // go out in this same round.
                    _rgLastHeartbeatUtc = DateTime.MinValue;
                    _rgLastTelemetryUtc = DateTime.MinValue;
                    RaiseLog("RACEGUARD_SESSION_START " + s.TelemetrySessionUid);
                }

                // Uses DateTime.UtcNow rather than the tick's now, because earlier steps in this
                // task may already have awaited.
                if (RaceGuardHasActiveSession && (DateTime.UtcNow - _rgLastHeartbeatUtc).TotalSeconds >= RaceGuardHeartbeatIntervalSeconds)
                {
                    // Stamped before the post, so after a failed heartbeat the next try waits a
                    // full interval.
                    _rgLastHeartbeatUtc = DateTime.UtcNow;
                    // Heartbeats continue without a snapshot, sending game_phase -1, an empty REST
                    // phase and in_realtime false.
                    var r = await RaceGuardPostAsync("HEARTBEAT", ApiConfig.RaceGuardHeartbeatUrl, new
                    {
                        user = AuthenticatedUser,
                        user_id = AuthenticatedUserId,
                        session_uid = RaceGuardSessionUid,
                        game_phase = s?.GamePhase ?? -1,
                        rest_game_phase = s?.RestGamePhase ?? "",
                        in_realtime = s?.InRealtime ?? false,
                        sent_at_utc = DateTime.UtcNow.ToString("O")
                    }).ConfigureAwait(false);
                    if (r.HasValue) RaceGuardLastHeartbeatSuccessUtc = DateTime.UtcNow;
                }

                // Telemetry needs a snapshot and goes out at most every 5 s.
                if (RaceGuardHasActiveSession && s != null && (DateTime.UtcNow - _rgLastTelemetryUtc).TotalSeconds >= 5)
                {
                    _rgLastTelemetryUtc = DateTime.UtcNow;
                    // Damage fields come from the player's race-live entry; without one each
                    // defaults to 0 or false.
                    var player = s.RaceLiveEntries?.Find(e => e.IsPlayer);
                    var r = await RaceGuardPostAsync("TELEMETRY", ApiConfig.RaceGuardTelemetryUrl, new
                    {
                        user = AuthenticatedUser,
                        user_id = AuthenticatedUserId,
                        session_uid = RaceGuardSessionUid,
                        speed_kph = PayloadHelpers.NonNegativeDouble(s.SpeedKph),
                        g_force = PayloadHelpers.FiniteDouble(s.GForce),
                        accel_x = PayloadHelpers.FiniteDouble(s.AccelX),
                        accel_y = PayloadHelpers.FiniteDouble(s.AccelY),
                        accel_z = PayloadHelpers.FiniteDouble(s.AccelZ),
                        track_grip_level = s.TrackGripLevel,
                        lap_number = s.LapNumber,
                        valid_lap = s.ValidLap,
                        in_pits = s.InPits,
                        last_impact_magnitude = PayloadHelpers.FiniteDouble(player?.LastImpactMagnitude ?? 0),
                        last_impact_et = PayloadHelpers.FiniteDouble(player?.LastImpactET ?? 0),
                        damage_score = player?.DamageScore ?? 0,
                        detached = player?.Detached ?? false,
                        dent_severity_sum = player?.DentSeveritySum ?? 0,
                        max_dent_severity = player?.MaxDentSeverity ?? 0,
                        sent_at_utc = DateTime.UtcNow.ToString("O")
                    }).ConfigureAwait(false);
                    if (r.HasValue) RaceGuardLastTelemetrySuccessUtc = DateTime.UtcNow;
                }
            }
            finally { Interlocked.Exchange(ref _raceGuardBusy, 0); }
        });
    }

    private async Task RaceGuardFinishAsync(string uid, TelemetrySnapshot last, string reason)
    {
        // Without a player entry, laps_completed falls back to LapNumber - 1 floored at 0; for
        // example, LapNumber 5 gives 4 and LapNumber 0 gives 0.
        var player = last.RaceLiveEntries?.Find(e => e.IsPlayer);
        var r = await RaceGuardPostAsync("FINISH", ApiConfig.RaceGuardSessionFinishUrl, new
        {
            user = AuthenticatedUser,
            user_id = AuthenticatedUserId,
            session_uid = uid,
            reason,
            position = last.Position,
            laps_completed = player?.LapsCompleted ?? Math.Max(0, last.LapNumber - 1),
            best_lap_ms = last.BestLapMs,
            finished_at_utc = DateTime.UtcNow.ToString("O")
        }).ConfigureAwait(false);
        // Failures are already logged inside RaceGuardPostAsync; only success is logged here.
        if (r.HasValue) RaiseLog("RACEGUARD_SESSION_FINISH " + uid + " " + reason);
    }

    /// <summary>One signed RaceGuard call; returns the reply's root on success, null on failure (logged).</summary>
    private async Task<JsonElement?> RaceGuardPostAsync(string step, string url, object payload)
    {
        var (ok, status, body) = await PostAsync(url, payload, true).ConfigureAwait(false);
        // The raw body is kept first, so an error reply's text is shown. A success reply's string
        // message field replaces it below.
        RaceGuardLastApiMessage = Trim(body);
        if (!ok)
        {
            _rgFailing = true;
            RaiseLog($"RACEGUARD_{step}_ERR {Describe(status, body)}");
            return null;
        }
        if (_rgFailing)
        {
            _rgFailing = false;
            RaiseLog("RACEGUARD_API_RECOVERED " + step);
        }
        try
        {
            // An empty success body is read as {}.
            using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(body) ? "{}" : body);
            if (doc.RootElement.ValueKind == JsonValueKind.Object && doc.RootElement.TryGetProperty("message", out var msg) && msg.ValueKind == JsonValueKind.String)
                RaceGuardLastApiMessage = msg.GetString() ?? "";
            // Clone is needed because the document is disposed when this method returns.
            return doc.RootElement.Clone();
        }
        catch (JsonException)
        {
            // A success reply that is not JSON still counts as success: an Undefined element comes
            // back, so callers see HasValue and JsonInt returns its fallback.
            return default(JsonElement);
        }
    }

    // ---- Broadcast director ----------------------------------------------------------------

    private void RunDirector(TelemetrySnapshot s, DateTime now)
    {
        if (!IsAuthenticated || !AutoStreamEnabled) return;
        // At most one director request every 4 s.
        if ((now - _lastDirectorUtc).TotalSeconds < 4 || Interlocked.Exchange(ref _directorBusy, 1) != 0) return;
        _lastDirectorUtc = now;
        // current_focus_slot stays -1 until a focus succeeds, and goes back to -1 after a game
        // change.
        var payload = new
        {
            user = AuthenticatedUser,
            user_id = AuthenticatedUserId,
            game = s.Game,
            session_uid = s.TelemetrySessionUid,
            track_name = s.TrackName,
            session_type = PayloadHelpers.GetSessionType(s.SessionMode),
            current_focus_slot = _directorFocusSlot,
            replay_enabled = BroadcastReplayEnabled,
            replay_active = _streamReplayActive,
            standings = s.RaceLiveEntries.Select(e => new
            {
                slot_id = e.SlotId,
                position = e.Position,
                driver_name = e.DriverName,
                car_number = e.CarNumber,
                car_class = e.CarCategory,
                team_name = e.TeamName,
                laps_completed = e.LapsCompleted,
                gap_to_ahead = PayloadHelpers.NonNegativeDouble(e.GapToAhead),
                gap_to_leader = PayloadHelpers.NonNegativeDouble(e.GapToLeader),
                in_pits = e.InPits,
                in_garage = e.InGarage,
                is_retired = e.IsRetired,
                is_player = e.IsPlayer
            }).ToArray()
        };
        _ = Task.Run(async () =>
        {
            // Any throw, including a reply that is not JSON, is logged here and the busy flag
            // still clears.
            try { await DirectorStepAsync(s, payload).ConfigureAwait(false); }
            catch (Exception ex) { RaiseLog("BROADCAST_DIRECTOR_AI erreur : " + ex.Message); }
            finally { Interlocked.Exchange(ref _directorBusy, 0); }
        });
    }

    private async Task DirectorStepAsync(TelemetrySnapshot s, object payload)
    {
        var (ok, status, body) = await PostAsync(ApiConfig.BroadcastDirectorNextUrl, payload, false).ConfigureAwait(false);
        if (!ok)
        {
            // A failed request marks the director BLOQUÉ until the next successful reply.
            _streamStatus = "BLOQUÉ";
            _streamLastResult = Describe(status, body);
            RaiseLog("BROADCAST_DIRECTOR_AI next indisponible : " + _streamLastResult);
            return;
        }
        using var doc = JsonDocument.Parse(body);
        var root = doc.RootElement;
        // A missing or non-string field reads as empty.
        string Text(string name) => root.ValueKind == JsonValueKind.Object && root.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
        int Int(JsonElement e, string name, int fallback) => JsonInt(e, name, fallback);
        // Actions are compared in lower case. An unknown action returns early after the decision
        // fields are updated, leaving the last result unchanged.
        var action = Text("action").ToLowerInvariant();
        var reason = PayloadHelpers.RequiredText(Text("reason"), "director");
        _streamDecisionId = PayloadHelpers.RequiredText(Text("decision_id"), "-");
        _streamFeature = PayloadHelpers.RequiredText(Text("feature"), "-");
        // event_type falls back to the action name.
        _streamEventType = PayloadHelpers.RequiredText(Text("event_type"), action);
        _streamStatus = _streamReplayActive ? "REPLAY" : "ACTIF";
        // slot_id is -1 when missing, which matches no entry.
        var slot = Int(root, "slot_id", -1);
        (bool Ok, string Message) result = (true, "hold");

        // A focus request during a replay matches no branch below and returns without logging.
        if (action == "focus" && !_streamReplayActive)
        {
            var target = s.RaceLiveEntries.Find(e => e.SlotId == slot);
            if (target == null) { result = (false, $"BROADCAST_DIRECTOR_AI slot {slot} absent du classement"); }
            else
            {
                // camera_type defaults to 4 when missing.
                var camera = Int(root, "camera_type", 4);
                result = await _lmuRest.SetFocusVehicleAsync(target, reason, camera).ConfigureAwait(false);
                if (result.Ok)
                {
                    _directorFocusSlot = slot;
                    _streamCamera = camera;
                    _streamTarget = $"{target.DriverName} #{target.CarNumber} P{target.Position}".Trim();
                }
            }
        }
        else if (action == "replay" && BroadcastReplayEnabled && !_streamReplayActive)
        {
            // Replay details come from the nested replay object. When it is missing, seconds_back
            // 8, incident_id -1 and time -1 are passed.
            var replay = root.ValueKind == JsonValueKind.Object && root.TryGetProperty("replay", out var r) ? r : default;
            var time = replay.ValueKind == JsonValueKind.Object && replay.TryGetProperty("incident_time", out var t) && t.ValueKind == JsonValueKind.Number ? t.GetDouble() : -1;
            result = await _lmuRest.TriggerIncidentReplayAsync(Int(replay, "seconds_back", 8), reason, slot, true, Int(replay, "incident_id", -1), time).ConfigureAwait(false);
            if (result.Ok)
            {
                _streamReplayActive = true;
                _streamStatus = "REPLAY";
                ReplayTransitionRequested?.Invoke(true);
            }
            _streamReplayStatus = result.Ok ? "Replay incident" : "Replay refusé";
        }
        else if (action == "live")
        {
            // A return to live is tried only while a replay this engine started is active.
            if (!_streamReplayActive)
            {
                RaiseLog("BROADCAST_DIRECTOR_AI force live ignoré en mode safe : aucun replay actif");
                return;
            }
            result = await _lmuRest.ForceReturnLiveAfterReplayAsync(reason).ConfigureAwait(false);
            if (result.Ok)
            {
                _streamReplayActive = false;
                _streamStatus = "ACTIF";
                ReplayTransitionRequested?.Invoke(false);
            }
            _streamReplayStatus = result.Ok ? "Retour live" : "Retour live échoué";
        }
        else if (action == "start_race")
        {
            // start_race is sent whatever the replay state.
            result = await _lmuRest.StartRaceAsync(reason).ConfigureAwait(false);
        }
        else
            return;

        // Reached only by the four known actions; the client's message is logged as it is.
        _streamLastResult = result.Ok ? "OK " + action : "Échec " + action;
        RaiseLog(result.Message);
    }

    // ---- HTTP and helpers ------------------------------------------------------------------

    /// <summary>
    /// Posts one JSON body to the portal. Signed calls carry the X-SRH HMAC headers the existing
    /// signed clients send; the others carry the hotlaps API key.
    /// </summary>
    private async Task<(bool Ok, int Status, string Body)> PostAsync(string url, object payload, bool signed)
    {
        try
        {
            // The same serialized string is both sent and signed, so the signature covers exactly
            // the body on the wire.
            var body = JsonSerializer.Serialize(payload);
            using var request = new HttpRequestMessage(HttpMethod.Post, url) { Content = new StringContent(body, Encoding.UTF8, "application/json") };
            request.Headers.TryAddWithoutValidation("User-Agent", "TalvaVik/" + ApiConfig.BridgeVersion);
            if (signed)
            {
                // A Unix-seconds timestamp in invariant culture and a fresh nonce per request both
                // feed the signature.
                var timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture);
                var nonce = Guid.NewGuid().ToString("N");
                request.Headers.TryAddWithoutValidation("X-SRH-Timestamp", timestamp);
                request.Headers.TryAddWithoutValidation("X-SRH-Nonce", nonce);
                request.Headers.TryAddWithoutValidation("X-SRH-Signature", RatingResultsApiClient.ComputeSignature(body, timestamp, nonce, ApiConfig.BridgeSigningSecret));
                // The account headers carry the account current at send time.
                request.Headers.TryAddWithoutValidation("X-SRH-Bridge-User-Id", AuthenticatedUserId.ToString(CultureInfo.InvariantCulture));
                request.Headers.TryAddWithoutValidation("X-SRH-Bridge-Username", AuthenticatedUser);
            }
            else
                request.Headers.TryAddWithoutValidation("X-Hotlap-Api-Key", ApiConfig.HotlapsApiKey);
            using var response = await Http.SendAsync(request).ConfigureAwait(false);
            var text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            // A non-success status still returns the body, so callers can show it.
            return (response.IsSuccessStatusCode, (int)response.StatusCode, text);
        }
        catch (Exception ex)
        {
            // Network errors, timeouts and serialization failures come back as status 0, with the
            // exception message as the body.
            return (false, 0, ex.Message);
        }
    }

    /// <summary>
    /// Returns the fallback for a non-object element, a missing or non-number property, or a number
    /// outside the int range.
    /// </summary>
    private static int JsonInt(JsonElement e, string name, int fallback)
        => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var i) ? i : fallback;

    /// <summary>
    /// Example: status 500 with body x gives "HTTP 500 x"; status 0 gives only the trimmed message.
    /// </summary>
    private static string Describe(int status, string body) => (status > 0 ? $"HTTP {status} " : "") + Trim(body);

    private static string Trim(string value)
    {
        // Line breaks become spaces so each log entry stays on one line; text over 200 characters
        // is cut to 200 plus "...".
        value = (value ?? "").Replace("\r", " ").Replace("\n", " ").Trim();
        return value.Length <= 200 ? value : value[..200] + "...";
    }

    /// <summary>
    /// With no handler attached, the message is dropped.
    /// </summary>
    private void RaiseLog(string message) => LogMessage?.Invoke(message);
}
