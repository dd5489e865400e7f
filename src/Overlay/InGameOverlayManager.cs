/*
 * Shows, hides and refreshes a set of in-game overlay windows, one OverlayBlockForm per
 * OverlayBlockKind, driven by a layout config and a stream of telemetry snapshots. ApplyConfig
 * creates the forms and sets their bounds, style and base visibility. UpdateSnapshot runs for each
 * snapshot: it hides everything for an "rf2" game, a game that differs from the active profile, or
 * a menu or garage state; otherwise it updates the focus slot and the onboard-camera state, then
 * decides per form what to show. The focused slot is polled over local HTTP on a background task,
 * guarded by a generation counter that ResetForSimulatorSwitch increments. Most of the remaining
 * state is deadlines that keep event cards up after their trigger, plus rules that keep the global
 * and onboard driver cards apart around onboard camera changes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Forms;
using TalvaVik.Models;

namespace TalvaVik.Overlay;

/// <summary>
/// Holds every overlay form keyed by kind. EnsureForms creates the forms when needed, and Dispose
/// closes and disposes them together with the replay stinger form.
/// </summary>
internal sealed class InGameOverlayManager : IDisposable
{
    /// <summary>
    /// Native key-state query used only to watch the Escape key; a set high bit (0x8000) in the
    /// returned value means the key is down at the moment of the call.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern short GetAsyncKeyState(int vKey);

    /// <summary>
    /// One form per OverlayBlockKind. EnsureForms replaces entries whose form was disposed, so code
    /// that reads this map still checks IsDisposed before touching a form.
    /// </summary>
    private readonly Dictionary<OverlayBlockKind, OverlayBlockForm> _forms = new();
    /// <summary>
    /// Starts as a default config and is replaced by ApplyConfig; SetLocked and
    /// CaptureCurrentLayout write into this same object.
    /// </summary>
    private OverlayLayoutConfig _config = new();
    /// <summary>
    /// Normalized simulator key. "rf2" hides every overlay, while the HTTP focus result and the
    /// onboard transition logic are applied only under "lmu".
    /// </summary>
    private string _simulatorGame = "lmu";
    /// <summary>
    /// Time the last focus poll finished. Setting it to MinValue makes the next
    /// RefreshFocusSlotIfNeeded call start a poll at once, unless a poll is already running.
    /// </summary>
    private DateTime _lastFocusReadUtc = DateTime.MinValue;
    /// <summary>
    /// Shared client for the local focus endpoint. The 900 ms timeout ends a stalled request with
    /// an exception, and the poll's finally block then clears _focusReadInProgress.
    /// </summary>
    private static readonly HttpClient LocalHttp = new() { Timeout = TimeSpan.FromMilliseconds(900) };
    /// <summary>
    /// Slot that most blocks display. A value of -1 means no known focus, and the global driver
    /// card stays hidden while it is -1.
    /// </summary>
    private int _lastFocusSlotId = -1;
    private TelemetrySnapshot? _lastSnapshot;
    /// <summary>
    /// Incremented on a simulator switch; a poll that started under an older value drops its result
    /// instead of storing it.
    /// </summary>
    private long _focusGeneration;
    /// <summary>
    /// True while a poll task runs, so only one focus request is in flight at a time.
    /// </summary>
    private bool _focusReadInProgress;
    /// <summary>
    /// Deadline up to which the battle card counts as held; IsBattleFocusHeld pushes it forward
    /// each time a battle is seen.
    /// </summary>
    private DateTime _battleHoldUntilUtc = DateTime.MinValue;
    /// <summary>
    /// Last slot that was focused while a battle was reported; the battle card keeps showing this
    /// car after the focus moves away.
    /// </summary>
    private int _lastBattleFocusSlotId = -1;
    /// <summary>
    /// Fastest-lap card deadline, together with the time of the last periodic showing and the best
    /// lap time in ms that last started a showing.
    /// </summary>
    private DateTime _fastestLapVisibleUntilUtc = DateTime.MinValue;
    private DateTime _lastFastestLapPeriodicUtc = DateTime.MinValue;
    private int _lastFastestLapMs;
    /// <summary>
    /// Seconds the driver card stays blocked after onboard is entered or left, unless the
    /// post-onboard focus check passes first and shortens the block to 500 ms.
    /// </summary>
    private const double DriverCardOnboardExitHoldSeconds = 14.0d;
    /// <summary>
    /// Grace period after leaving onboard, or after the first trackside call, during which no focus
    /// change is judged and the card stays blocked.
    /// </summary>
    private const double DriverCardTracksideStableSeconds = 3.0d;
    /// <summary>
    /// Flag seen on the previous race-control check; it starts as GREEN, so a session that opens
    /// under green does not show the card.
    /// </summary>
    private string _lastRaceControlFlag = "GREEN";
    private DateTime _raceControlVisibleUntilUtc = DateTime.MinValue;
    /// <summary>
    /// Last driver name per car key, used to detect swaps, plus the time of the last swap per car
    /// key to rate-limit repeated swaps.
    /// </summary>
    private readonly Dictionary<int, string> _lastDriverByCar = new();
    private readonly Dictionary<int, DateTime> _lastDriverSwapByCar = new();
    private DateTime _driverSwapVisibleUntilUtc = DateTime.MinValue;
    private int _lastSwapFocusSlotId = -1;
    /// <summary>
    /// Null until the first snapshot after a reset, so the first replay state seen is only recorded
    /// and no stinger plays.
    /// </summary>
    private bool? _lastReplayStingerState;
    private ReplayStingerForm? _replayStingerForm;
    /// <summary>
    /// Onboard state from the previous UpdateOnboardTransitionState call, used to detect the single
    /// step from onboard to trackside.
    /// </summary>
    private bool _lastOnboardCameraActive;
    /// <summary>
    /// Set on entering and on leaving onboard; while set, the global driver card stays hidden until
    /// a fresh, stable post-onboard focus is seen.
    /// </summary>
    private bool _driverCardNeedsFreshFocusAfterOnboard;
    /// <summary>
    /// Time-based part of the driver card block; IsDriverCardBlockedByOnboardExit checks it
    /// together with the flag above.
    /// </summary>
    private DateTime _driverCardBlockedUntilUtc = DateTime.MinValue;
    /// <summary>
    /// Start of the trackside grace period that is measured against
    /// DriverCardTracksideStableSeconds.
    /// </summary>
    private DateTime _tracksideStableSinceUtc = DateTime.MinValue;
    /// <summary>
    /// Moment onboard was last left; a focus poll must succeed after this moment before it counts
    /// as post-onboard.
    /// </summary>
    private DateTime _onboardExitAtUtc = DateTime.MinValue;
    /// <summary>
    /// Slot treated as the onboard driver; after leaving onboard, the same slot is refused as the
    /// global focus for up to 30 s.
    /// </summary>
    private int _lastOnboardFocusSlotId = -1;
    /// <summary>
    /// Slot the onboard card keeps showing while onboard, so a short focus drop does not change the
    /// card. It is cleared when the post-onboard check passes, or when the onboard card hides while
    /// not onboard.
    /// </summary>
    private int _onboardCardLatchedSlotId = -1;
    private string _lastMenuGuardFingerprint = string.Empty;
    private DateTime _lastMenuGuardChangeUtc = DateTime.UtcNow;
    /// <summary>
    /// Set when the menu guard hid everything, so the next snapshot that passes the guard reapplies
    /// the config and brings the forms back.
    /// </summary>
    private bool _wasHiddenByMenuGuard;
    /// <summary>
    /// Escape-menu guard. An Escape press arms it, and it hides the overlays until driver input or
    /// a switch into realtime suggests the menu has closed.
    /// </summary>
    private bool _escapeMenuGuardActive;
    private DateTime _escapeMenuGuardStartedUtc = DateTime.MinValue;
    private DateTime _escapeGuardLastInputUtc = DateTime.MinValue;
    private bool _escapeKeyWasDown;
    private double _escapeGuardStartElapsedSeconds;
    private int _escapeGuardStartLapNumber;
    /// <summary>
    /// Realtime flag captured when the guard was armed; a later change from false to true disarms
    /// the guard.
    /// </summary>
    private bool _escapeGuardStartInRealtime;
    /// <summary>
    /// Time of the last focus poll that stored a slot; it is compared with _onboardExitAtUtc to
    /// tell whether a post-onboard poll has happened.
    /// </summary>
    private DateTime _lastFocusSuccessUtc = DateTime.MinValue;
    /// <summary>
    /// Upper limit for treating an unchanged slot after onboard as the onboard driver; after 30 s
    /// the same slot may be accepted like any other.
    /// </summary>
    private const double DriverCardSameSlotAfterOnboardMaxHoldSeconds = 30.0d;
    /// <summary>
    /// How long a new post-onboard slot must stay unchanged before the driver card is unblocked.
    /// </summary>
    private const double DriverCardPostOnboardFocusStableSeconds = 2.5d;
    /// <summary>
    /// Time of the last forced focus poll; forced polls are limited to one every 250 ms.
    /// </summary>
    private DateTime _lastForcedFocusRefreshUtc = DateTime.MinValue;
    /// <summary>
    /// Candidate slot for the post-onboard focus, together with the time it was first seen, used
    /// for the stability check.
    /// </summary>
    private int _postOnboardCandidateSlotId = -1;
    private DateTime _postOnboardCandidateSinceUtc = DateTime.MinValue;
    private bool _driverCardRevealPending;
    private int _driverCardRevealSlotId = -1;
    private DateTime _driverCardRevealAtUtc = DateTime.MinValue;
    private const double DriverCardRevealDelaySeconds = 0.30;

    /// <summary>
    /// Virtual-key code for Escape, passed to GetAsyncKeyState.
    /// </summary>
    private const int VkEscape = 0x1B;

    /// <summary>
    /// Hides every form and returns the focus, hold, onboard and menu-guard state to their initial
    /// values for the new simulator. Incrementing the generation makes any poll still in flight
    /// drop its result. _focusReadInProgress is cleared as well, so a new poll can start on the
    /// next snapshot without waiting for the old one.
    /// </summary>
    public void ResetForSimulatorSwitch(string simulatorGame)
    {
        HideAll();
        _simulatorGame = OverlaySimulatorProfiles.Normalize(simulatorGame);
        System.Threading.Interlocked.Increment(ref _focusGeneration);
        _lastSnapshot = null;
        _lastFocusSlotId = -1;
        _lastFocusReadUtc = DateTime.MinValue;
        _lastFocusSuccessUtc = DateTime.MinValue;
        _focusReadInProgress = false;
        _lastReplayStingerState = null;
        _battleHoldUntilUtc = DateTime.MinValue;
        _fastestLapVisibleUntilUtc = DateTime.MinValue;
        _raceControlVisibleUntilUtc = DateTime.MinValue;
        _driverSwapVisibleUntilUtc = DateTime.MinValue;
        _lastBattleFocusSlotId = -1;
        _lastSwapFocusSlotId = -1;
        _lastOnboardCameraActive = false;
        _driverCardNeedsFreshFocusAfterOnboard = false;
        _driverCardBlockedUntilUtc = DateTime.MinValue;
        _onboardCardLatchedSlotId = -1;
        _driverCardRevealPending = false;
        _escapeMenuGuardActive = false;
        _wasHiddenByMenuGuard = false;
        _lastDriverByCar.Clear();
        _lastDriverSwapByCar.Clear();
        // Clears the static transient state shared by all block forms, then the driver card state
        // of each form that has not been disposed.
        OverlayBlockForm.ResetTransientForSimulatorSwitch();
        foreach (OverlayBlockForm form in _forms.Values)
        {
            if (!form.IsDisposed)
                form.ResetDriverCardTransientState();
        }
    }

    public OverlayLayoutConfig Config => _config;
    /// <summary>
    /// True when at least one live block form is showing; the replay stinger form is not counted.
    /// </summary>
    public bool IsOpen => _forms.Values.Any(f => !f.IsDisposed && f.Visible);
    public int CurrentFocusSlotId => _lastFocusSlotId;

    /// <summary>
    /// Blocked while a post-onboard focus check is pending or the time deadline has not yet passed;
    /// UpdateOnboardTransitionState sets both.
    /// </summary>
    private bool IsDriverCardBlockedByOnboardExit()
    {
        return _driverCardNeedsFreshFocusAfterOnboard || DateTime.UtcNow <= _driverCardBlockedUntilUtc;
    }

    /// <summary>
    /// Runs for each snapshot under the "lmu" profile and returns whether the driver card must stay
    /// suppressed. While onboard, it latches the onboard slot and arms a 14 s block. On the first
    /// call after leaving onboard, it clears both driver cards and forces a focus poll. After that
    /// it keeps the block until a poll made after the exit reports a slot different from the
    /// onboard one, or the same slot once 30 s have passed, and that slot stays unchanged for 2.5
    /// s.
    /// </summary>
    private bool UpdateOnboardTransitionState(bool onboardNow)
    {
        var now = DateTime.UtcNow;
        if (onboardNow)
        {
            _lastOnboardCameraActive = true;
            // The latch is only filled here when it is empty; the onboard card branch in
            // UpdateSnapshot moves it while the focus renders, and the onboard slot then follows
            // the latch.
            if (_lastFocusSlotId >= 0)
            {
                _lastOnboardFocusSlotId = _lastFocusSlotId;

                // Keep the onboard focus separated from whatever the global overlay was showing before.
                if (_onboardCardLatchedSlotId < 0)
                    _onboardCardLatchedSlotId = _lastFocusSlotId;
            }
            if (_onboardCardLatchedSlotId >= 0)
                _lastOnboardFocusSlotId = _onboardCardLatchedSlotId;
            // Candidate tracking starts over on every onboard call, so a candidate picked before
            // onboard was re-entered is never reused.
            _postOnboardCandidateSlotId = -1;
            _postOnboardCandidateSinceUtc = DateTime.MinValue;
            _tracksideStableSinceUtc = DateTime.MinValue;
            _driverCardNeedsFreshFocusAfterOnboard = true;
            // The deadline moves forward on every onboard snapshot, so the 14 s count from the
            // last moment onboard rather than from the first.
            _driverCardBlockedUntilUtc = now.AddSeconds(DriverCardOnboardExitHoldSeconds);
            return true;
        }

        // This branch runs once per exit and records the exit time that the later checks compare
        // against.
        var just_left_onboard = _lastOnboardCameraActive;
        if (just_left_onboard)
        {
            _lastOnboardCameraActive = false;
            _tracksideStableSinceUtc = now;
            _onboardExitAtUtc = now;
            _postOnboardCandidateSlotId = -1;
            _postOnboardCandidateSinceUtc = DateTime.MinValue;
            _driverCardNeedsFreshFocusAfterOnboard = true;
            _driverCardBlockedUntilUtc = now.AddSeconds(DriverCardOnboardExitHoldSeconds);

            // Clear the stale focused-car card immediately while LMU is still settling onto
            // the normal camera / relative layout. Otherwise the old driver card can show
            // for a few seconds right after leaving onboard.
            ResetDriverCardsAfterOnboardExit();
            // The forced poll starts the request that the later checks need, instead of waiting
            // for the normal poll interval.
            ForceFocusRefreshAfterOnboardExit(now);
            return true;
        }

        // Covers a trackside start with no earlier onboard call; the grace clock starts at the
        // first call, so the card is reported blocked for the first 3 s.
        if (_tracksideStableSinceUtc == DateTime.MinValue)
            _tracksideStableSinceUtc = now;

        if ((now - _tracksideStableSinceUtc).TotalSeconds < DriverCardTracksideStableSeconds)
        {
            return true;
        }

        if (_driverCardNeedsFreshFocusAfterOnboard)
        {
            // After leaving onboard, trackside preview/camera cycling can keep the
            // same shared/player slot for a while. Until LMU proves the driver actually
            // changed, keep the card blocked. Otherwise the previous onboard card flashes
            // on the global overlay again around 6-9 seconds after leaving onboard.
            // After leaving onboard, LMU can keep the same player/shared slot alive briefly
            // during trackside camera/preview transitions. Until a post-onboard focus update
            // definitely exists, never reveal onboard-driver data on the normal overlay.
            if (_lastFocusSuccessUtc <= _onboardExitAtUtc.AddMilliseconds(160) || _lastFocusSlotId < 0)
            {
                ForceFocusRefreshAfterOnboardExit(now);
                return true;
            }

            // LMU can keep the same player/shared slot after leaving onboard.
            // Only remove the onboard-driver identity after a much longer hold.
            // Before that, do not reveal the onboard driver on the normal overlay.
            if (_lastOnboardFocusSlotId >= 0
                && _lastFocusSlotId == _lastOnboardFocusSlotId
                && (now - _onboardExitAtUtc).TotalSeconds < DriverCardSameSlotAfterOnboardMaxHoldSeconds)
            {
                _postOnboardCandidateSlotId = -1;
                _postOnboardCandidateSinceUtc = DateTime.MinValue;
                ForceFocusRefreshAfterOnboardExit(now);
                return true;
            }

            // A changed slot restarts the stability clock; for example, slot 8 first seen at t=4.0
            // s is accepted only if it is still 8 on a call at t=6.5 s or later.
            if (_postOnboardCandidateSlotId != _lastFocusSlotId)
            {
                _postOnboardCandidateSlotId = _lastFocusSlotId;
                _postOnboardCandidateSinceUtc = now;
                ForceFocusRefreshAfterOnboardExit(now);
                return true;
            }

            if ((now - _postOnboardCandidateSinceUtc).TotalSeconds < DriverCardPostOnboardFocusStableSeconds)
            {
                ForceFocusRefreshAfterOnboardExit(now);
                return true;
            }

            // Passing every check leaves only a 500 ms block and frees the latch, so the onboard
            // card picks a fresh slot the next time onboard starts.
            _driverCardNeedsFreshFocusAfterOnboard = false;
            _driverCardBlockedUntilUtc = now.AddMilliseconds(500);
            _onboardCardLatchedSlotId = -1;
            return true;
        }

        // With no pending check, this is only whether the last deadline, the 14 s hold or the 500
        // ms tail, has passed.
        return now <= _driverCardBlockedUntilUtc;
    }

    /// <summary>
    /// Called once per onboard exit; it cancels any pending reveal and puts both driver card forms
    /// back into a neutral, hidden state.
    /// </summary>
    private void ResetDriverCardsAfterOnboardExit()
    {
        CancelDriverCardReveal();
        HideAndClearDriverCardSurface(OverlayBlockKind.DriverCard);
        HideAndClearDriverCardSurface(OverlayBlockKind.OnboardDriverCard);
    }

    /// <summary>
    /// Only the two driver card kinds are handled; a missing or disposed form is ignored.
    /// </summary>
    private void HideAndClearDriverCardSurface(OverlayBlockKind kind)
    {
        if (kind != OverlayBlockKind.DriverCard && kind != OverlayBlockKind.OnboardDriverCard)
            return;
        if (!_forms.TryGetValue(kind, out var form) || form == null || form.IsDisposed)
            return;

        try
        {
            // Hide while forcing the old card surface back to a neutral state.
            // This prevents a weird transition effect when leaving onboard and
            // also prevents stale OnboardDriverCard layout from affecting DriverCard.
            form.Opacity = 0.0;
            form.ResetDriverCardTransientState();
            if (form.Visible)
                form.Hide();
            // Opacity goes back to the usual 0.92 after hiding, so a later Show starts at the
            // normal level. Any exception in this sequence is swallowed.
            form.Opacity = 0.92;
        }
        catch { }
    }

    /// <summary>
    /// Puts the pending-reveal fields back to their initial values: not pending, slot -1 and
    /// MinValue time.
    /// </summary>
    private void CancelDriverCardReveal()
    {
        _driverCardRevealPending = false;
        _driverCardRevealSlotId = -1;
        _driverCardRevealAtUtc = DateTime.MinValue;
    }

    private void PrepareHiddenDriverCardReveal(OverlayBlockForm form, TelemetrySnapshot snapshot, int slotId, DateTime now)
    {
        _driverCardRevealPending = true;
        _driverCardRevealSlotId = slotId;
        _driverCardRevealAtUtc = now.AddSeconds(DriverCardRevealDelaySeconds);

        form.Opacity = 0.0;
        form.ResetDriverCardTransientState();
        form.UpdateContent(snapshot, slotId);

        // Put the card in the normal Visible=true state while its opacity is zero.
        // The card timeline starts only when its opacity changes from 0 to 0.92.
        // This avoids showing the previous driver while still letting a black-screen
        // switch feel like the card animates in shortly after input is restored.
        if (!form.Visible)
            form.Show();
        form.Refresh();
    }

    private bool TryRevealPreparedDriverCard(OverlayBlockForm form, TelemetrySnapshot snapshot, int slotId, DateTime now)
    {
        if (!_driverCardRevealPending || _driverCardRevealSlotId != slotId)
            return false;

        form.Opacity = 0.0;
        form.UpdateContent(snapshot, slotId);
        form.Refresh();
        if (now < _driverCardRevealAtUtc)
            return true;

        _driverCardRevealPending = false;
        // Refresh its content one last time just before the visible card
        // timeline restarts at opacity 0.92.
        form.UpdateContent(snapshot, slotId);
        form.Refresh();
        form.Opacity = 0.92;
        return true;
    }

    /// <summary>
    /// Limited to one forced poll per 250 ms. Clearing _lastFocusReadUtc skips the normal poll
    /// interval, so RefreshFocusSlotIfNeeded starts a request now unless one is already running.
    /// </summary>
    private void ForceFocusRefreshAfterOnboardExit(DateTime now)
    {
        if ((now - _lastForcedFocusRefreshUtc).TotalMilliseconds < 250)
            return;

        _lastForcedFocusRefreshUtc = now;
        _lastFocusReadUtc = DateTime.MinValue;
        RefreshFocusSlotIfNeeded();
    }

    /// <summary>
    /// Stores the config and sets every form's bounds, style and base visibility. Under "rf2" or
    /// with the master switch off it hides everything without creating forms. Event-driven blocks
    /// (onboard map, quali cards, battle, fastest lap, race control, pit info, driver swap) are
    /// shown here only in placement mode, in "obs" render mode, or when their trigger already
    /// holds, so they can be positioned even though normal use keeps them hidden.
    /// </summary>
    public void ApplyConfig(OverlayLayoutConfig config)
    {
        _config = config;
        if (_simulatorGame == "rf2")
        {
            HideAll();
            return;
        }
        if (!config.MasterEnabled)
        {
            HideAll();
            return;
        }

        EnsureForms();
        // True in placement mode or "obs" render mode; it lets event-driven blocks show without
        // their trigger.
        var manage_hidden_overlays = config.PlacementMode || IsObsCaptureMode;
        ApplyForm(OverlayBlockKind.Relative, config.RelativeEnabled, config.RelativeBounds);
        ApplyForm(OverlayBlockKind.Standings, config.StandingsEnabled, config.StandingsBounds);
        ApplyForm(OverlayBlockKind.StandingTower, config.StandingTowerEnabled, config.StandingTowerBounds);
        // The driver cards use their own path, which shows them only in "obs" render mode; in all
        // other cases UpdateSnapshot decides whether they are visible.
        ConfigureSeparatedDriverCardForm(OverlayBlockKind.DriverCard, config.DriverCardEnabled, config.DriverCardBounds);
        ConfigureSeparatedDriverCardForm(OverlayBlockKind.OnboardDriverCard, config.OnboardDriverCardEnabled, config.OnboardDriverCardBounds);
        ApplyForm(OverlayBlockKind.OnboardTrackMap, config.OnboardTrackMapEnabled && (manage_hidden_overlays || IsOnboardCameraActive()), config.OnboardTrackMapBounds);
        // The quali cards have no enable flag of their own; only placement, "obs" mode or an
        // active hold entry shows them.
        ApplyForm(OverlayBlockKind.QualiLapCard1, manage_hidden_overlays || HasActiveQualiLapCard(0), config.QualiLapCard1Bounds);
        ApplyForm(OverlayBlockKind.QualiLapCard2, manage_hidden_overlays || HasActiveQualiLapCard(1), config.QualiLapCard2Bounds);
        ApplyForm(OverlayBlockKind.QualiLapCard3, manage_hidden_overlays || HasActiveQualiLapCard(2), config.QualiLapCard3Bounds);
        ApplyForm(OverlayBlockKind.SessionTime, config.SessionTimeEnabled, config.SessionTimeBounds);
        ApplyForm(OverlayBlockKind.LiveReplay, config.LiveReplayEnabled, config.LiveReplayBounds);
        // The battle card also needs a session whose labels do not mention practice, qualifying or
        // warm-up; IsBattleFocusHeld may extend the hold as a side effect.
        ApplyForm(OverlayBlockKind.BattleCard, config.BattleCardEnabled && (manage_hidden_overlays || !IsPracticeOrQualiSession(_lastSnapshot) && IsBattleFocusHeld()), config.BattleCardBounds);
        ApplyForm(OverlayBlockKind.FastestLap, config.FastestLapEnabled && (manage_hidden_overlays || IsFastestLapVisible()), config.FastestLapBounds);
        ApplyForm(OverlayBlockKind.RaceControl, config.RaceControlEnabled && (manage_hidden_overlays || ShouldShowRaceControlOverlay()), config.RaceControlBounds);
        ApplyForm(OverlayBlockKind.Weather, config.WeatherEnabled, config.WeatherBounds);
        ApplyForm(OverlayBlockKind.PitInfo, config.PitInfoEnabled && (manage_hidden_overlays || FocusDriverIsPitting()), config.PitInfoBounds);
        ApplyForm(OverlayBlockKind.DriverSwap, config.DriverSwapEnabled && (manage_hidden_overlays || IsDriverSwapVisible()), config.DriverSwapBounds);
        ApplyForm(OverlayBlockKind.DirectorFeed, config.DirectorFeedEnabled, config.DirectorFeedBounds);
        ApplyForm(OverlayBlockKind.Commentary, config.CommentaryEnabled, config.CommentaryBounds);
        ApplyForm(OverlayBlockKind.ProgressTicker, config.ProgressTickerEnabled, config.ProgressTickerBounds);
    }

    /// <summary>
    /// Main per-snapshot entry point. It hides every form for "rf2", for a game that differs from
    /// the active profile, or for a menu or garage state. Otherwise it updates the replay stinger,
    /// quali holds, swaps, focus and onboard state, then walks the forms. Driver cards, onboard
    /// map, quali, pit, swap, battle, fastest-lap and race-control forms get their visibility
    /// decided here; every other kind keeps what ApplyConfig set. Each form still visible after
    /// that gets new content.
    /// </summary>
    public void UpdateSnapshot(TelemetrySnapshot snapshot)
    {
        if (_simulatorGame == "rf2" || OverlaySimulatorProfiles.Normalize(snapshot.Game) == "rf2")
        {
            HideAll();
            return;
        }
        if (OverlaySimulatorProfiles.Normalize(snapshot.Game) != _simulatorGame)
        {
            HideAll();
            return;
        }
        // The snapshot is stored before the menu check, so helper methods read current data even
        // while the forms are hidden.
        _lastSnapshot = snapshot;
        // Placement mode and "obs" render mode skip the menu guard, so the forms stay up while
        // being placed or captured.
        if (!_config.PlacementMode && !IsObsCaptureMode && ShouldHardHideForMenuOrGarage(snapshot))
        {
            _wasHiddenByMenuGuard = true;
            HideAll();
            return;
        }
        if (_wasHiddenByMenuGuard)
        {
            _wasHiddenByMenuGuard = false;
            // Reapplying the config restores the base visibility that HideAll removed.
            ApplyConfig(_config);
        }
        TriggerReplayStingerIfNeeded(snapshot);
        OverlayBlockForm.UpdateQualiLapHoldEntries(snapshot);
        TrackDriverSwapEvents(snapshot);
        // Focus polls run in the background, so this call usually works with the slot from an
        // earlier poll.
        RefreshFocusSlotIfNeeded();
        var onboard_now = IsOnboardCameraActive();
        // The onboard transition logic runs only under "lmu"; under any other profile
        // onboard_active is false.
        var onboard_active = _simulatorGame == "lmu" && UpdateOnboardTransitionState(onboard_now);
        // With the master switch off, the forms stay as ApplyConfig left them, but the tracking
        // above has still run.
        if (!_config.MasterEnabled) return;

        foreach (var (kind, form) in _forms)
        {
            if (form.IsDisposed)
                continue;

            switch (kind)
            {
                // Shown in placement mode, or when not onboard, not blocked by the onboard logic,
                // and the focus slot renders. Showing it hides the onboard card, so only one
                // driver card is up at a time. Both branches continue past the shared content
                // update because content is already set here.
                case OverlayBlockKind.DriverCard:
                    var onboard_native_for_driver = onboard_now;
                    var driver_card_blocked_by_exit = onboard_active || IsDriverCardBlockedByOnboardExit();
                    if (_config.MasterEnabled && _config.DriverCardEnabled && (_config.PlacementMode || (!onboard_native_for_driver && !driver_card_blocked_by_exit && _lastFocusSlotId >= 0 && OverlayBlockForm.HasRenderableDriverCardFocus(snapshot, _lastFocusSlotId))))
                    {
                        // Hide the onboard card instead of disposing it.
                        if (_forms.TryGetValue(OverlayBlockKind.OnboardDriverCard, out var onboardDriverForm) && !onboardDriverForm.IsDisposed && onboardDriverForm.Visible && !_config.PlacementMode)
                        {
                            onboardDriverForm.Hide();
                            onboardDriverForm.ResetDriverCardTransientState();
                        }
                        form.Opacity = 0.92;
                        form.UpdateContent(snapshot, _lastFocusSlotId);
                        if (!form.Visible)
                            form.Show();
                        form.Refresh();
                    }
                    else
                    {
                        if (form.Visible)
                            form.Hide();
                        form.ResetDriverCardTransientState();
                    }
                    continue;
                // The latch follows the focus while that focus renders. If it does not render, a
                // focus is still latched when the latch is empty, and the card shows the latched
                // slot whenever one is set.
                case OverlayBlockKind.OnboardDriverCard:
                    if (onboard_now && _lastFocusSlotId >= 0 && OverlayBlockForm.HasRenderableDriverCardFocus(snapshot, _lastFocusSlotId))
                    {
                        _onboardCardLatchedSlotId = _lastFocusSlotId;
                    }
                    else if (onboard_now && _onboardCardLatchedSlotId < 0 && _lastFocusSlotId >= 0)
                    {
                        _onboardCardLatchedSlotId = _lastFocusSlotId;
                    }

                    var onboard_display_slot = _onboardCardLatchedSlotId >= 0 ? _onboardCardLatchedSlotId : _lastFocusSlotId;
                    // Placement mode counts the focus as valid, so the card can be positioned with
                    // no data.
                    var onboard_has_valid_focus = _config.PlacementMode || OverlayBlockForm.HasRenderableDriverCardFocus(snapshot, onboard_display_slot);

                    // Keep showing the onboard-specific card if focus briefly drops back to trackside/global.
                    if (_config.MasterEnabled && _config.OnboardDriverCardEnabled && (_config.PlacementMode || (onboard_now && onboard_display_slot >= 0 && onboard_has_valid_focus)))
                    {
                        if (_forms.TryGetValue(OverlayBlockKind.DriverCard, out var globalDriverForm) && !globalDriverForm.IsDisposed && globalDriverForm.Visible && !_config.PlacementMode)
                        {
                            globalDriverForm.Hide();
                            globalDriverForm.ResetDriverCardTransientState();
                        }
                        form.Opacity = 0.92;
                        form.UpdateContent(snapshot, onboard_display_slot);
                        if (!form.Visible)
                            form.Show();
                        form.Refresh();
                    }
                    else
                    {
                        if (form.Visible)
                            form.Hide();
                        form.ResetDriverCardTransientState();
                        // The latch is dropped only when not onboard, so a short hide while
                        // onboard keeps the slot.
                        if (!onboard_now)
                            _onboardCardLatchedSlotId = -1;
                    }
                    continue;
                case OverlayBlockKind.OnboardTrackMap:
                    var onboard_visible = _config.MasterEnabled && _config.OnboardTrackMapEnabled && (_config.PlacementMode || onboard_now);
                    if (onboard_visible && !form.Visible)
                        form.Show();
                    if (!onboard_visible && form.Visible)
                        form.Hide();
                    break;
                case OverlayBlockKind.QualiLapCard1:
                case OverlayBlockKind.QualiLapCard2:
                case OverlayBlockKind.QualiLapCard3:
                    // Maps the three quali kinds to hold indexes 0, 1 and 2.
                    int quali_index = kind == OverlayBlockKind.QualiLapCard1 ? 0 : kind == OverlayBlockKind.QualiLapCard2 ? 1 : 2;
                    var quali_visible = _config.MasterEnabled && (_config.PlacementMode || HasActiveQualiLapCard(quali_index));
                    if (quali_visible && !form.Visible)
                        form.Show();
                    if (!quali_visible && form.Visible)
                        form.Hide();
                    break;
                case OverlayBlockKind.PitInfo:
                    var pit_visible = _config.MasterEnabled && _config.PitInfoEnabled && (_config.PlacementMode || FocusDriverIsPitting());
                    if (pit_visible && !form.Visible)
                        form.Show();
                    if (!pit_visible && form.Visible)
                        form.Hide();
                    break;
                case OverlayBlockKind.DriverSwap:
                    var swap_visible = _config.MasterEnabled && _config.DriverSwapEnabled && (_config.PlacementMode || IsDriverSwapVisible());
                    if (swap_visible && !form.Visible)
                        form.Show();
                    if (!swap_visible && form.Visible)
                        form.Hide();
                    break;
                case OverlayBlockKind.BattleCard:
                    // The battle slot is recorded whenever a battle is reported, whether or not
                    // the card is visible, so during the hold the card shows the car that was in
                    // the battle.
                    var battle = IsBattleFocus();
                    var visible = _config.MasterEnabled && _config.BattleCardEnabled && (_config.PlacementMode || (!IsPracticeOrQualiSession(_lastSnapshot) && IsBattleFocusHeld()));
                    if (battle && _lastFocusSlotId >= 0)
                        _lastBattleFocusSlotId = _lastFocusSlotId;
                    if (visible && !form.Visible)
                        form.Show();
                    if (!visible && form.Visible)
                        form.Hide();
                    break;
                case OverlayBlockKind.FastestLap:
                    var fastest_visible = _config.MasterEnabled && _config.FastestLapEnabled && (_config.PlacementMode || IsFastestLapVisible());
                    if (fastest_visible && !form.Visible)
                        form.Show();
                    if (!fastest_visible && form.Visible)
                        form.Hide();
                    break;
                case OverlayBlockKind.RaceControl:
                    var race_control_visible = _config.MasterEnabled && _config.RaceControlEnabled && (_config.PlacementMode || ShouldShowRaceControlOverlay());
                    if (race_control_visible && !form.Visible)
                        form.Show();
                    if (!race_control_visible && form.Visible)
                        form.Hide();
                    break;
            }

            // Shared content update for each form still visible. Kinds not handled by the switch
            // reach this point with whatever visibility they already had.
            if (!form.Visible)
                continue;
            // Battle and swap cards show their remembered slot when one exists and fall back to
            // the focus slot otherwise.
            if (kind == OverlayBlockKind.BattleCard && _lastBattleFocusSlotId >= 0)
                form.UpdateContent(snapshot, _lastBattleFocusSlotId);
            else if (kind == OverlayBlockKind.DriverSwap && _lastSwapFocusSlotId >= 0)
                form.UpdateContent(snapshot, _lastSwapFocusSlotId);
            else if (kind == OverlayBlockKind.OnboardDriverCard && _onboardCardLatchedSlotId >= 0)
                form.UpdateContent(snapshot, _onboardCardLatchedSlotId);
            else
                form.UpdateContent(snapshot, _lastFocusSlotId);
        }
    }

    /// <summary>
    /// Returns true to hide every form. A null snapshot or phase 0 hides. Any phase of 1 or more
    /// counts as live, and only the "lmu" Escape guard can hide it. Negative phases fall through to
    /// text checks on the session and garage labels, and to a blank track name with no telemetry.
    /// </summary>
    private bool ShouldHardHideForMenuOrGarage(TelemetrySnapshot snapshot)
    {
        if (snapshot == null)
            return true;

        if (snapshot.GamePhase == 0)
            return true;

        var realtime_like_phase = snapshot.GamePhase >= 1;
        if (realtime_like_phase)
        {
            if (_simulatorGame == "lmu" && ShouldHideBecauseEscapeMenuIsOpen(snapshot))
                return true;
            return false;
        }

        // Joining the labels into one uppercase string lets each Contains test match any of them;
        // null labels join as empty text.
        var phase_text = string.Join(" ", new[]
        {
            snapshot.SessionName,
            snapshot.SessionMode,
            snapshot.RestGamePhase,
            snapshot.StreamAutoGarage,
        }).ToUpperInvariant();

        if (phase_text.Contains("MAINMENU") || phase_text.Contains("MAIN MENU") || phase_text.Contains("LOBBY"))
            return true;

        if (phase_text.Contains("SETUP") || phase_text.Contains("CAR SETUP") || phase_text.Contains("VEHICLE SETUP"))
            return true;

        if (string.IsNullOrWhiteSpace(snapshot.TrackName) && !snapshot.HasTelemetry)
            return true;

        return false;
    }

    /// <summary>
    /// Reacts to the moment Escape goes down, not to the key being held. The first press arms the
    /// guard and records the realtime flag; a later press more than 650 ms after arming disarms it.
    /// For 900 ms after arming it always hides. After that it hides until speed above 6 km/h,
    /// throttle or brake above 0.08, steering beyond 0.18, or a switch from non-realtime to
    /// realtime disarms it.
    /// </summary>
    private bool ShouldHideBecauseEscapeMenuIsOpen(TelemetrySnapshot snapshot)
    {
        var esc_down = false;
        // Only the high bit is read, meaning the key is down now; any failure counts as not
        // pressed.
        try { esc_down = (GetAsyncKeyState(VkEscape) & unchecked((short)0x8000)) != 0; }
        catch { esc_down = false; }

        // Acting only on the down edge means that holding Escape counts as a single press.
        if (esc_down && !_escapeKeyWasDown)
        {
            var wall_now = DateTime.UtcNow;
            if (!_escapeMenuGuardActive)
            {
                _escapeMenuGuardActive = true;
                _escapeMenuGuardStartedUtc = wall_now;
                _escapeGuardStartElapsedSeconds = snapshot.ElapsedTimeSeconds;
                _escapeGuardStartLapNumber = snapshot.LapNumber;
                _escapeGuardStartInRealtime = snapshot.InRealtime;
                _escapeGuardLastInputUtc = DateTime.MinValue;
            }
            else if ((wall_now - _escapeMenuGuardStartedUtc).TotalMilliseconds > 650)
            {
                _escapeMenuGuardActive = false;
            }
        }
        _escapeKeyWasDown = esc_down;

        if (!_escapeMenuGuardActive)
            return false;
        if ((DateTime.UtcNow - _escapeMenuGuardStartedUtc).TotalMilliseconds < 900)
            return true;

        var has_driver_input = snapshot.SpeedKph > 6.0
            || snapshot.Throttle > 0.08
            || snapshot.Brake > 0.08
            || Math.Abs(snapshot.Steering) > 0.18;

        // Arming outside realtime and now being in realtime counts as leaving the menu; if the
        // guard was armed inside realtime, this never fires.
        var left_menu_evidence_for_lap = !_escapeGuardStartInRealtime && snapshot.InRealtime;

        if (has_driver_input || left_menu_evidence_for_lap)
        {
            _escapeMenuGuardActive = false;
            return false;
        }

        return true;
    }
    /// <summary>
    /// Picks the screen of the first visible form from a preferred list, then of any visible form,
    /// so the stinger plays on the monitor that shows the overlay. It falls back to the primary
    /// screen or the working area.
    /// </summary>
    private Rectangle GetReplayStingerScreenBounds()
    {
        try
        {
            foreach (var kind in new[] { OverlayBlockKind.Standings, OverlayBlockKind.StandingTower, OverlayBlockKind.LiveReplay, OverlayBlockKind.DriverCard, OverlayBlockKind.OnboardDriverCard })
            {
                if (_forms.TryGetValue(kind, out var form) && form != null && !form.IsDisposed && form.Visible)
                    return Screen.FromControl(form).Bounds;
            }
            foreach (var form in _forms.Values)
            {
                if (form != null && !form.IsDisposed && form.Visible)
                    return Screen.FromControl(form).Bounds;
            }
        }
        catch { }
        return Screen.PrimaryScreen?.Bounds ?? SystemInformation.WorkingArea;
    }

    /// <summary>
    /// Plays the stinger on request and records the state, so the next snapshot with the same
    /// replay state does not play it again. With the master switch off or in placement mode nothing
    /// plays, but the state is still recorded.
    /// </summary>
    public void PlayReplayTransition(bool toReplay)
    {
        if (_simulatorGame == "rf2")
            return;

        _lastReplayStingerState = toReplay;
        if (!_config.MasterEnabled || _config.PlacementMode)
            return;

        try
        {
            // The stinger form is created once and reused; exceptions while playing are swallowed.
            _replayStingerForm ??= new ReplayStingerForm();
            _replayStingerForm.Play(toReplay, GetReplayStingerScreenBounds());
        }
        catch { }
    }

    /// <summary>
    /// Plays the stinger only when the replay state flips between snapshots; the first snapshot
    /// after a reset only records it. Replay counts as active when the flag is set or the status
    /// text equals "REPLAY" in any letter case.
    /// </summary>
    private void TriggerReplayStingerIfNeeded(TelemetrySnapshot snapshot)
    {
        if (_simulatorGame == "rf2")
            return;

        var replay_now = snapshot.StreamAutoReplayActive
            || string.Equals(snapshot.StreamAutoStatus, "REPLAY", StringComparison.OrdinalIgnoreCase);

        if (_lastReplayStingerState == null)
        {
            _lastReplayStingerState = replay_now;
            return;
        }

        if (_lastReplayStingerState.Value == replay_now)
            return;

        _lastReplayStingerState = replay_now;
        if (!_config.MasterEnabled || _config.PlacementMode)
            return;

        try
        {
            _replayStingerForm ??= new ReplayStingerForm();
            _replayStingerForm.Play(replay_now, GetReplayStingerScreenBounds());
        }
        catch { }
    }

    /// <summary>
    /// Makes sure forms exist, then reapplies the stored config, which decides which of them
    /// actually show.
    /// </summary>
    public void ShowAll()
    {
        EnsureForms();
        ApplyConfig(_config);
    }

    /// <summary>
    /// Hides without disposing, so ApplyConfig or UpdateSnapshot can show the forms again with
    /// their state and content kept.
    /// </summary>
    public void HideAll()
    {
        if (_replayStingerForm != null && !_replayStingerForm.IsDisposed && _replayStingerForm.Visible)
            _replayStingerForm.Hide();
        foreach (var form in _forms.Values)
        {
            if (!form.IsDisposed)
                form.Hide();
        }
    }

    /// <summary>
    /// Stores the lock flag in the config and reapplies the full style to each live form, because
    /// ApplyStyle takes the lock together with every other style value.
    /// </summary>
    public void SetLocked(bool locked)
    {
        _config.Locked = locked;
        foreach (var form in _forms.Values)
        {
            if (!form.IsDisposed)
                form.ApplyStyle(FontFor(form.Kind), _config.OpacityPercent, _config.Locked, IsTransparent(form.Kind), _config.ShowBlockTitles, _config.AccentColorHex, _config.TyreIconSize, _config.ManufacturerLogoSize, _config.BackgroundAnimation, _config.StandingAutoResize, _config.StandingGeneralEverySeconds, _config.StandingGeneralTopPerCategory, _config.StandingTeamSwitchEnabled, _config.StandingTeamVisibleSeconds, _config.StandingGaugeVisibleSeconds, _config.StandingGaugeCountdownSeconds, _config.StandingShowGap, _config.StandingShowInterval, _config.WeatherVisibleSeconds, _config.WeatherIntervalSeconds, _config.StandingLogoPath, _config.Theme, IsObsCaptureMode);
        }
    }

    /// <summary>
    /// Copies each live form's current bounds into the stored config and returns that same config
    /// object, so positions changed by dragging are kept. Kinds without a live form keep their old
    /// bounds.
    /// </summary>
    public OverlayLayoutConfig CaptureCurrentLayout()
    {
        if (_forms.TryGetValue(OverlayBlockKind.Relative, out var relative) && !relative.IsDisposed)
            _config.RelativeBounds = relative.Bounds;
        if (_forms.TryGetValue(OverlayBlockKind.Standings, out var standings) && !standings.IsDisposed)
            _config.StandingsBounds = standings.Bounds;
        if (_forms.TryGetValue(OverlayBlockKind.StandingTower, out var tower) && !tower.IsDisposed)
            _config.StandingTowerBounds = tower.Bounds;
        if (_forms.TryGetValue(OverlayBlockKind.DriverCard, out var driver) && !driver.IsDisposed)
            _config.DriverCardBounds = driver.Bounds;
        if (_forms.TryGetValue(OverlayBlockKind.OnboardDriverCard, out var onboard_driver) && !onboard_driver.IsDisposed)
            _config.OnboardDriverCardBounds = onboard_driver.Bounds;
        if (_forms.TryGetValue(OverlayBlockKind.OnboardTrackMap, out var onboard_track_map) && !onboard_track_map.IsDisposed)
            _config.OnboardTrackMapBounds = onboard_track_map.Bounds;
        if (_forms.TryGetValue(OverlayBlockKind.QualiLapCard1, out var quali1) && !quali1.IsDisposed)
            _config.QualiLapCard1Bounds = quali1.Bounds;
        if (_forms.TryGetValue(OverlayBlockKind.QualiLapCard2, out var quali2) && !quali2.IsDisposed)
            _config.QualiLapCard2Bounds = quali2.Bounds;
        if (_forms.TryGetValue(OverlayBlockKind.QualiLapCard3, out var quali3) && !quali3.IsDisposed)
            _config.QualiLapCard3Bounds = quali3.Bounds;
        if (_forms.TryGetValue(OverlayBlockKind.SessionTime, out var session) && !session.IsDisposed)
            _config.SessionTimeBounds = session.Bounds;
        if (_forms.TryGetValue(OverlayBlockKind.LiveReplay, out var live) && !live.IsDisposed)
            _config.LiveReplayBounds = live.Bounds;
        if (_forms.TryGetValue(OverlayBlockKind.BattleCard, out var battle) && !battle.IsDisposed)
            _config.BattleCardBounds = battle.Bounds;
        if (_forms.TryGetValue(OverlayBlockKind.FastestLap, out var fastest) && !fastest.IsDisposed)
            _config.FastestLapBounds = fastest.Bounds;
        if (_forms.TryGetValue(OverlayBlockKind.RaceControl, out var race_control) && !race_control.IsDisposed)
            _config.RaceControlBounds = race_control.Bounds;
        if (_forms.TryGetValue(OverlayBlockKind.Weather, out var weather) && !weather.IsDisposed)
            _config.WeatherBounds = weather.Bounds;
        if (_forms.TryGetValue(OverlayBlockKind.PitInfo, out var pit) && !pit.IsDisposed)
            _config.PitInfoBounds = pit.Bounds;
        if (_forms.TryGetValue(OverlayBlockKind.DriverSwap, out var driver_swap) && !driver_swap.IsDisposed)
            _config.DriverSwapBounds = driver_swap.Bounds;
        if (_forms.TryGetValue(OverlayBlockKind.DirectorFeed, out var director) && !director.IsDisposed)
            _config.DirectorFeedBounds = director.Bounds;
        if (_forms.TryGetValue(OverlayBlockKind.Commentary, out var commentary) && !commentary.IsDisposed)
            _config.CommentaryBounds = commentary.Bounds;
        if (_forms.TryGetValue(OverlayBlockKind.ProgressTicker, out var ticker) && !ticker.IsDisposed)
            _config.ProgressTickerBounds = ticker.Bounds;
        return _config;
    }

    /// <summary>
    /// Text match over session name, mode and phase; a null snapshot gives a label with no matching
    /// text and returns false.
    /// </summary>
    private static bool IsPracticeOrQualiSession(TelemetrySnapshot? snapshot)
    {
        var label = string.Join(" ", new[] { snapshot?.SessionName, snapshot?.SessionMode, snapshot?.RestGamePhase })
            .ToUpperInvariant();
        return label.Contains("PRACT") || label.Contains("QUAL") || label.Contains("WARM");
    }
    /// <summary>
    /// Delegates to the form class's quali hold check using the stored snapshot.
    /// </summary>
    private bool HasActiveQualiLapCard(int index)
    {
        return OverlayBlockForm.HasQualiLapCard(_lastSnapshot, index);
    }

    /// <summary>
    /// Under "rf2" the camera label decides; otherwise the applied camera number does, and 4 is
    /// used when no snapshot exists, which is not in the onboard set.
    /// </summary>
    private bool IsOnboardCameraActive()
    {
        if (_simulatorGame == "rf2")
        {
            var rf2_camera = _lastSnapshot?.StreamAutoCameraLabel ?? string.Empty;
            return rf2_camera == "SCV_COCKPIT" || rf2_camera == "SCV_ONBOARD000";
        }
        return IsDirectorOnboardCamera(_lastSnapshot?.StreamAutoAppliedCamera ?? 4);
    }

    /// <summary>
    /// Membership test against a fixed set of applied-camera numbers; any other value counts as not
    /// onboard.
    /// </summary>
    private static bool IsDirectorOnboardCamera(int camera)
    {
        return camera is 1 or 2 or 6 or 7 or 8 or 10 or 11 or 12 or 13 or 14 or 15;
    }

    /// <summary>
    /// Battle focus is a lowercase text search over the last auto-director result and target; null
    /// parts join as empty text.
    /// </summary>
    private bool IsBattleFocus()
    {
        var battleText = string.Join(" ", new[] { _lastSnapshot?.StreamAutoLastResult, _lastSnapshot?.StreamAutoTarget }).ToLowerInvariant();
        return battleText.Contains("battle");
    }

    /// <summary>
    /// Each call that sees a battle moves the hold to now plus BattleDurationSeconds, with a 4 s
    /// minimum; for example, a setting of 2 gives 4 s after the last time a battle was seen.
    /// </summary>
    private bool IsBattleFocusHeld()
    {
        if (IsBattleFocus())
            _battleHoldUntilUtc = DateTime.UtcNow.AddSeconds(Math.Max(4, _config.BattleDurationSeconds));
        return DateTime.UtcNow <= _battleHoldUntilUtc;
    }

    /// <summary>
    /// A non-green flag shows the card for as long as it lasts. A change to green from any other
    /// flag keeps the card up for 5 s more, e.g. YELLOW then GREEN at t=100 s shows until t=105 s.
    /// A change to another flag sets a one-day deadline that only matters until the next change.
    /// The last seen flag is updated on this call.
    /// </summary>
    private bool ShouldShowRaceControlOverlay()
    {
        if (_config.PlacementMode)
            return true;

        var current_flag = GetRaceControlFlag(_lastSnapshot);
        var is_green = string.Equals(current_flag, "GREEN", StringComparison.OrdinalIgnoreCase);
        var now = DateTime.UtcNow;
        if (!string.Equals(current_flag, _lastRaceControlFlag, StringComparison.OrdinalIgnoreCase))
        {
            var previous_was_race_flag = !string.Equals(_lastRaceControlFlag, "GREEN", StringComparison.OrdinalIgnoreCase);
            _lastRaceControlFlag = current_flag;
            if (is_green && previous_was_race_flag)
                _raceControlVisibleUntilUtc = now.AddSeconds(5.0);
            else if (!is_green)
                _raceControlVisibleUntilUtc = now.AddDays(1.0);
        }

        if (!is_green)
            return true;

        return now <= _raceControlVisibleUntilUtc;
    }

    /// <summary>
    /// Maps the snapshot's flag text, yellow count and sector flags to one label, checked in
    /// priority order: RED, CHK, FCY, VSC, SC, SLOW, then YELLOW, otherwise GREEN. A null snapshot
    /// gives GREEN.
    /// </summary>
    internal static string GetRaceControlFlag(TelemetrySnapshot? snapshot)
    {
        var flag = (snapshot?.FlagState ?? string.Empty).Trim().ToUpperInvariant();
        var yellow = snapshot?.YellowFlagState ?? 0;
        var sectorYellow = new[] { snapshot?.Sector1Flag, snapshot?.Sector2Flag, snapshot?.Sector3Flag }
            .Any(value =>
            {
                var text = (value ?? string.Empty).Trim().ToUpperInvariant();
                // A sector counts as yellow on matching text or on the codes "1" and "2".
                return text.Contains("YELLOW") || text.Contains("LOCAL") || text == "YEL" || text == "1" || text == "2";
            });
        if (flag.Contains("RED") || flag == "R")
            return "RED";
        if (flag.Contains("CHK") || flag.Contains("CHECK"))
            return "CHK";
        if (flag.Contains("FCY") || flag.Contains("FULL COURSE"))
            return "FCY";
        if (flag.Contains("VSC") || flag.Contains("VIRTUAL"))
            return "VSC";
        if (flag.Contains("SAFETY") || flag == "SC")
            return "SC";
        if (flag.Contains("SLOW"))
            return "SLOW";
        // A yellow count above zero or any yellow sector gives YELLOW even when the flag text
        // itself does not.
        if (flag.Contains("YELLOW") || flag == "YEL" || flag == "Y" || yellow > 0 || sectorYellow)
            return "YELLOW";

        return "GREEN";
    }

    /// <summary>
    /// Starts a showing when the best lap in the field improves, or when 120 s have passed since
    /// the last showing started; e.g. a best of 92000 ms followed by 91500 ms restarts it at once.
    /// The duration is FastestLapDurationSeconds with a 4 s minimum. With no valid lap, only the
    /// existing deadline is checked.
    /// </summary>
    private bool IsFastestLapVisible()
    {
        var fastest = _lastSnapshot?.RaceLiveEntries?
            .Where(x => x.BestLapMs > 0)
            .OrderBy(x => x.BestLapMs)
            .FirstOrDefault();

        if (fastest == null)
            return DateTime.UtcNow <= _fastestLapVisibleUntilUtc;

        // Show again on a new fastest lap and as a periodic reminder every 120 s.
        var improved = _lastFastestLapMs <= 0 || fastest.BestLapMs < _lastFastestLapMs;
        var periodic = (DateTime.UtcNow - _lastFastestLapPeriodicUtc).TotalSeconds >= 120.0;
        if (improved || periodic)
        {
            _lastFastestLapMs = fastest.BestLapMs;
            _lastFastestLapPeriodicUtc = DateTime.UtcNow;
            _fastestLapVisibleUntilUtc = DateTime.UtcNow.AddSeconds(Math.Max(4, _config.FastestLapDurationSeconds));
        }
        return DateTime.UtcNow <= _fastestLapVisibleUntilUtc;
    }

    /// <summary>
    /// Records the first driver name seen for each car without reacting. A later change in the
    /// name, ignoring letter case, counts as a swap only when the car is in the pits or was
    /// pit-related recently, and at most once per car every 45 s. A swap points the swap card at
    /// the car, records both names in the form class and keeps the card up for 12 s. A name change
    /// outside the pits still updates the stored name, so it cannot fire later.
    /// </summary>
    private void TrackDriverSwapEvents(TelemetrySnapshot snapshot)
    {
        var entries = snapshot.RaceLiveEntries;
        if (entries == null || entries.Count == 0)
            return;

        var now = DateTime.UtcNow;
        foreach (var entry in entries)
        {
            var carKey = DriverSwapCarKey(entry);
            if (carKey <= 0)
                continue;
            var driverName = (entry.DriverName ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(driverName))
                continue;

            if (!_lastDriverByCar.TryGetValue(carKey, out var previousDriver))
            {
                _lastDriverByCar[carKey] = driverName;
                continue;
            }
            if (string.Equals(previousDriver, driverName, StringComparison.OrdinalIgnoreCase))
                continue;

            // A driver name change only counts as a swap while the car is in or near the pits.
            _lastDriverByCar[carKey] = driverName;
            if (!entry.InPits && !OverlayBlockForm.WasPitRelatedRecently(entry))
                continue;
            if (_lastDriverSwapByCar.TryGetValue(carKey, out var last) && (now - last).TotalSeconds < 45)
                continue;
            _lastDriverSwapByCar[carKey] = now;
            // The swap card slot is the entry's slot id when it is not negative, else its position
            // when positive, else the car key.
            _lastSwapFocusSlotId = entry.SlotId >= 0 ? entry.SlotId : (entry.Position > 0 ? entry.Position : carKey);
            OverlayBlockForm.RecordDriverSwap(_lastSwapFocusSlotId, previousDriver, driverName);
            _driverSwapVisibleUntilUtc = now.AddSeconds(12);
        }
    }

    /// <summary>
    /// Builds a car key from separate ranges: the digits of the car number plus 10000, else the
    /// slot id, else the position plus 50000, else 0, which callers skip. E.g. car "#07" gives
    /// 10007; with no number and slot 3 it gives 3; with no number, slot -1 and position 12 it
    /// gives 50012.
    /// </summary>
    private static int DriverSwapCarKey(RaceLiveEntrySnapshot e)
    {
        if (!string.IsNullOrWhiteSpace(e.CarNumber))
        {
            var digits = new string(e.CarNumber.Where(char.IsDigit).ToArray());
            if (int.TryParse(digits, out var n) && n > 0)
                return 10000 + n;
        }
        if (e.SlotId >= 0) return e.SlotId;
        if (e.Position > 0) return 50000 + e.Position;
        return 0;
    }

    private bool IsDriverSwapVisible()
    {
        return DateTime.UtcNow <= _driverSwapVisibleUntilUtc;
    }

    /// <summary>
    /// Finds the focused entry by slot, or the player's entry when there is no focus, else the
    /// first entry. With no entries at all it uses the snapshot's own pit flag.
    /// </summary>
    private bool FocusDriverIsPitting()
    {
        var entries = _lastSnapshot?.RaceLiveEntries;
        if (entries == null || entries.Count == 0)
            return _lastSnapshot?.InPits ?? false;

        var focus = _lastFocusSlotId >= 0
            ? entries.FirstOrDefault(e => e.SlotId == _lastFocusSlotId)
            : entries.FirstOrDefault(e => e.IsPlayer);
        focus ??= entries.FirstOrDefault();
        return focus?.InPits ?? false;
    }

    /// <summary>
    /// Creates a form for each enum value that has none or only a disposed one; live forms are kept
    /// and reused.
    /// </summary>
    private void EnsureForms()
    {
        foreach (OverlayBlockKind kind in Enum.GetValues(typeof(OverlayBlockKind)))
        {
            if (!_forms.TryGetValue(kind, out var form) || form.IsDisposed)
                _forms[kind] = new OverlayBlockForm(kind);
        }
    }

    private void ConfigureSeparatedDriverCardForm(OverlayBlockKind kind, bool enabled, Rectangle bounds)
    {
        if (kind != OverlayBlockKind.DriverCard && kind != OverlayBlockKind.OnboardDriverCard)
            return;

        // The indexer expects the form to exist; ApplyConfig calls EnsureForms first.
        var form = _forms[kind];
        // Bounds are raised to the form's minimum size, and moved back on screen if they miss
        // every monitor, before styling.
        form.Bounds = EnsureVisible(kind, NormalizeBoundsForKind(kind, bounds, form.MinimumSize));
        form.ApplyStyle(FontFor(kind), _config.OpacityPercent, _config.Locked, IsTransparent(kind), _config.ShowBlockTitles, _config.AccentColorHex, _config.TyreIconSize, _config.ManufacturerLogoSize, _config.BackgroundAnimation, _config.StandingAutoResize, _config.StandingGeneralEverySeconds, _config.StandingGeneralTopPerCategory, _config.StandingTeamSwitchEnabled, _config.StandingTeamVisibleSeconds, _config.StandingGaugeVisibleSeconds, _config.StandingGaugeCountdownSeconds, _config.StandingShowGap, _config.StandingShowInterval, _config.WeatherVisibleSeconds, _config.WeatherIntervalSeconds, _config.StandingLogoPath, _config.Theme, IsObsCaptureMode);
        // In "obs" render mode an enabled card is shown with current content. Outside that mode an
        // enabled card is left as UpdateSnapshot set it, and a disabled card is hidden and reset.
        if (IsObsCaptureMode && enabled)
        {
            form.UpdateContent(_lastSnapshot, _lastFocusSlotId);
            if (!form.Visible)
                form.Show();
            form.Refresh();
        }
        else if (!enabled && form.Visible)
        {
            form.Hide();
            form.ResetDriverCardTransientState();
        }
    }

    /// <summary>
    /// Applies bounds, style and content to one form, then shows it when the master switch and its
    /// enable flag both hold, and hides it otherwise.
    /// </summary>
    private void ApplyForm(OverlayBlockKind kind, bool enabled, Rectangle bounds)
    {
        var form = _forms[kind];
        form.Bounds = EnsureVisible(kind, NormalizeBoundsForKind(kind, bounds, form.MinimumSize));
        form.ApplyStyle(FontFor(kind), _config.OpacityPercent, _config.Locked, IsTransparent(kind), _config.ShowBlockTitles, _config.AccentColorHex, _config.TyreIconSize, _config.ManufacturerLogoSize, _config.BackgroundAnimation, _config.StandingAutoResize, _config.StandingGeneralEverySeconds, _config.StandingGeneralTopPerCategory, _config.StandingTeamSwitchEnabled, _config.StandingTeamVisibleSeconds, _config.StandingGaugeVisibleSeconds, _config.StandingGaugeCountdownSeconds, _config.StandingShowGap, _config.StandingShowInterval, _config.WeatherVisibleSeconds, _config.WeatherIntervalSeconds, _config.StandingLogoPath, _config.Theme, IsObsCaptureMode);
        // Content is updated before showing, so the form appears with the stored snapshot and
        // focus; before the first snapshot these are null and -1.
        form.UpdateContent(_lastSnapshot, _lastFocusSlotId);

        if (kind == OverlayBlockKind.DriverCard && enabled && !_config.PlacementMode)
        {
            // Keep independent Driver Card vs Onboard Driver Card blocks separate.
            // While onboard is active, the global DriverCard block must stay hidden and
            // forget its previous car. Otherwise leaving onboard can restore the trackside
            // card with the old driver/car for a few seconds.
            var onboard_driver_visible = _forms.TryGetValue(OverlayBlockKind.OnboardDriverCard, out var onboard_driver_form)
                && !onboard_driver_form.IsDisposed
                && onboard_driver_form.Visible;
            var onboard_native_for_driver = IsOnboardCameraActive();
            if (_lastFocusSlotId < 0 || IsDriverCardBlockedByOnboardExit() || onboard_native_for_driver || onboard_driver_visible)
            {
                form.Hide();
                form.ResetDriverCardTransientState();
                return;
            }
        }

        if (_config.MasterEnabled && enabled)
        {
            if (!form.Visible && kind == OverlayBlockKind.DriverCard)
            {
                form.ResetDriverCardTransientState();
                form.UpdateContent(_lastSnapshot, _lastFocusSlotId);
            }
            form.Show();
            if (kind == OverlayBlockKind.DriverCard)
                form.Refresh();
        }
        else
        {
            form.Hide();
        }
    }

    /// <summary>
    /// Per-block font size where a positive setting wins over the general FontSize. The onboard
    /// card falls back to the driver card size first, quali cards use the driver card size, the
    /// onboard map uses the relative size, and driver swap uses the pit info size.
    /// </summary>
    private int FontFor(OverlayBlockKind kind) => kind switch
    {
        OverlayBlockKind.Relative => _config.RelativeFontSize > 0 ? _config.RelativeFontSize : _config.FontSize,
        OverlayBlockKind.Standings => _config.StandingFontSize > 0 ? _config.StandingFontSize : _config.FontSize,
        OverlayBlockKind.StandingTower => _config.StandingFontSize > 0 ? _config.StandingFontSize : _config.FontSize,
        OverlayBlockKind.DriverCard => _config.DriverCardFontSize > 0 ? _config.DriverCardFontSize : _config.FontSize,
        OverlayBlockKind.OnboardDriverCard => _config.OnboardDriverCardFontSize > 0 ? _config.OnboardDriverCardFontSize : (_config.DriverCardFontSize > 0 ? _config.DriverCardFontSize : _config.FontSize),
        OverlayBlockKind.OnboardTrackMap => _config.RelativeFontSize > 0 ? _config.RelativeFontSize : _config.FontSize,
        OverlayBlockKind.QualiLapCard1 => _config.DriverCardFontSize > 0 ? _config.DriverCardFontSize : _config.FontSize,
        OverlayBlockKind.QualiLapCard2 => _config.DriverCardFontSize > 0 ? _config.DriverCardFontSize : _config.FontSize,
        OverlayBlockKind.QualiLapCard3 => _config.DriverCardFontSize > 0 ? _config.DriverCardFontSize : _config.FontSize,
        OverlayBlockKind.BattleCard => _config.BattleFontSize > 0 ? _config.BattleFontSize : _config.FontSize,
        OverlayBlockKind.FastestLap => _config.FastestLapFontSize > 0 ? _config.FastestLapFontSize : _config.FontSize,
        OverlayBlockKind.PitInfo => _config.PitInfoFontSize > 0 ? _config.PitInfoFontSize : _config.FontSize,
        OverlayBlockKind.DriverSwap => _config.PitInfoFontSize > 0 ? _config.PitInfoFontSize : _config.FontSize,
        _ => _config.FontSize
    };

    /// <summary>
    /// True when the render mode setting is "obs" in any letter case; this keeps event-driven
    /// blocks visible and skips the menu guard.
    /// </summary>
    private bool IsObsCaptureMode => string.Equals(_config.RenderMode, "obs", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Standings, tower and onboard map are always transparent, quali cards follow the driver card
    /// setting, and kinds not listed are opaque.
    /// </summary>
    private bool IsTransparent(OverlayBlockKind kind) => kind switch
    {
        OverlayBlockKind.Relative => _config.RelativeTransparent,
        OverlayBlockKind.Standings => true,
        OverlayBlockKind.StandingTower => true,
        OverlayBlockKind.DriverCard => _config.DriverCardTransparent,
        OverlayBlockKind.OnboardDriverCard => _config.OnboardDriverCardTransparent,
        OverlayBlockKind.OnboardTrackMap => true,
        OverlayBlockKind.QualiLapCard1 => _config.DriverCardTransparent,
        OverlayBlockKind.QualiLapCard2 => _config.DriverCardTransparent,
        OverlayBlockKind.QualiLapCard3 => _config.DriverCardTransparent,
        OverlayBlockKind.SessionTime => _config.SessionTimeTransparent,
        OverlayBlockKind.LiveReplay => _config.LiveReplayTransparent,
        OverlayBlockKind.RaceControl => _config.RaceControlTransparent,
        OverlayBlockKind.Weather => _config.WeatherTransparent,
        OverlayBlockKind.PitInfo => _config.PitInfoTransparent,
        OverlayBlockKind.DriverSwap => _config.DriverSwapTransparent,
        OverlayBlockKind.BattleCard => _config.BattleCardTransparent,
        OverlayBlockKind.FastestLap => _config.FastestLapTransparent,
        OverlayBlockKind.ProgressTicker => _config.ProgressTickerTransparent,
        _ => false
    };

    /// <summary>
    /// Under "rf2" the focus comes straight from the snapshot: the director slot when an entry has
    /// it, else the player's slot, else -1. Otherwise it polls a local HTTP endpoint on a
    /// background task, one request at a time and no sooner than the larger of 500 ms and twice
    /// RefreshMs after the last finished poll; e.g. RefreshMs 400 gives 800 ms. Without a live
    /// snapshot the focus is cleared at once.
    /// </summary>
    private void RefreshFocusSlotIfNeeded()
    {
        if (_simulatorGame == "rf2")
        {
            var rf2_snapshot = _lastSnapshot;
            if (rf2_snapshot == null || !TalvaVik.Bridge.PayloadHelpers.ShouldSendLive(rf2_snapshot))
            {
                _lastFocusSlotId = -1;
                return;
            }
            var director_slot = rf2_snapshot.Rf2OverlayFocusSlotId;
            if (director_slot >= 0 && rf2_snapshot.RaceLiveEntries.Any(e => e.SlotId == director_slot))
            {
                _lastFocusSlotId = director_slot;
                return;
            }
            _lastFocusSlotId = rf2_snapshot.RaceLiveEntries.FirstOrDefault(e => e.IsPlayer && e.SlotId >= 0)?.SlotId ?? -1;
            return;
        }

        if (_lastSnapshot == null || !TalvaVik.Bridge.PayloadHelpers.ShouldSendLive(_lastSnapshot))
        {
            _lastFocusReadUtc = DateTime.UtcNow;
            _lastFocusSlotId = -1;
            // Resetting the success time means the post-onboard checks wait for a new successful
            // poll before trusting any slot.
            _lastFocusSuccessUtc = DateTime.MinValue;
            return;
        }

        if (_focusReadInProgress)
            return;

        if ((DateTime.UtcNow - _lastFocusReadUtc).TotalMilliseconds < Math.Max(500, _config.RefreshMs * 2))
            return;

        _focusReadInProgress = true;
        // The generation is read before the task starts, so a simulator switch during the request
        // makes the result stale.
        var expectedGeneration = System.Threading.Interlocked.Read(ref _focusGeneration);
        Task.Run(async () =>
        {
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, "http://localhost:6397/rest/watch/focus");
            req.Headers.Accept.ParseAdd("application/json");
            using var res = await LocalHttp.SendAsync(req, HttpCompletionOption.ResponseHeadersRead);
            if (!res.IsSuccessStatusCode)
                return;
            // Whitespace and surrounding quotes are trimmed, so both a bare number and a JSON
            // string body parse.
            var raw = (await res.Content.ReadAsStringAsync()).Trim().Trim('"');
            // Only an integer body from the same generation under the "lmu" profile is stored; an
            // error status, unparsable text or an exception leaves the previous slot in place.
            if (int.TryParse(raw, out var slot) && expectedGeneration == System.Threading.Interlocked.Read(ref _focusGeneration) && _simulatorGame == "lmu")
                { _lastFocusSlotId = slot; _lastFocusSuccessUtc = DateTime.UtcNow; }
        }
        catch
        {
            return;
        }
        finally
        {
            // The finally block runs on every outcome, so after a failure the next poll still
            // waits a full interval.
            _lastFocusReadUtc = DateTime.UtcNow;
            _focusReadInProgress = false;
        }
        });
    }

    /// <summary>
    /// Raises the bounds to the form's minimum size. For LiveReplay and ProgressTicker, a height of
    /// 80 or less is set to the minimum height, and heights above 80 are kept as they are.
    /// </summary>
    private static Rectangle NormalizeBoundsForKind(OverlayBlockKind kind, Rectangle rect, Size minimum)
    {
        if (kind == OverlayBlockKind.LiveReplay)
        {
            if (rect.Height <= 80)
                rect.Height = minimum.Height;
            if (rect.Width < minimum.Width)
                rect.Width = minimum.Width;
            return rect;
        }
        if (kind == OverlayBlockKind.ProgressTicker)
        {
            if (rect.Height <= 80)
                rect.Height = minimum.Height;
            if (rect.Width < minimum.Width)
                rect.Width = minimum.Width;
            return rect;
        }

        if (rect.Width < minimum.Width)
            rect.Width = minimum.Width;
        if (rect.Height < minimum.Height)
            rect.Height = minimum.Height;

        return rect;
    }

    /// <summary>
    /// Only the position changes, and only when the rectangle misses the whole virtual desktop; it
    /// is then moved to (40, 80) with its size kept.
    /// </summary>
    private static Rectangle EnsureVisible(OverlayBlockKind kind, Rectangle rect)
    {
        if (!SystemInformation.VirtualScreen.IntersectsWith(rect))
            rect.Location = new Point(40, 80);
        return rect;
    }

    /// <summary>
    /// Closes and disposes each form, ignoring errors per form so one failure does not stop the
    /// rest, then clears the map so a later EnsureForms would build new forms. The stinger form is
    /// closed, disposed and dropped as well.
    /// </summary>
    public void Dispose()
    {
        foreach (var form in _forms.Values)
        {
            try
            {
                form.Close();
                form.Dispose();
            }
            catch { }
        }
        _forms.Clear();
        try
        {
            _replayStingerForm?.Close();
            _replayStingerForm?.Dispose();
        }
        catch { }
        _replayStingerForm = null;
    }
}
