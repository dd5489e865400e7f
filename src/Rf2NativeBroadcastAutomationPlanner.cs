/*
 * Decides, one poll at a time, which single rF2 broadcast command should be sent next, and adjusts
 * its plan from the caller's report of whether that command went through. The caller passes each
 * telemetry snapshot to Next, which returns one command string or null. The caller then sends the
 * command and reports the outcome to Record. Record updates the timers, the once-per-session set,
 * the failure counts and the recovery stage that the next Next call reads. Next first checks the
 * game, phase and session kind and waits 3 s after any recorded action, then walks a fixed
 * priority list: intro scenes, return to live, mid-race paging, Tower/Timing restore and
 * re-assert, multi-class, driver box, then battles.
 */
using TalvaVik.Models;

namespace TalvaVik;

/// <summary>
/// rF2 native Broadcast automation.
///
/// Tower is the persistent base scene. EVENT and GRID are consumed as transient
/// intro scenes, exactly once per session. Each time a field returns to rF2 garage/menu
/// (or the app restarts), the automation starts again with that context.
///
/// All non-base overlays share one slot and use simple rF2 commands only. The one
/// multiclass command toggles the dual Tower/Timing presentation. The cockpit driver-box
/// command is refreshed only in confirmed rF2 onboard cameras.
/// </summary>
internal sealed class Rf2NativeBroadcastAutomationPlanner
{
    /// <summary>
    /// Key of the session being automated; when Next computes a different key, Reset wipes every
    /// per-session field below before the new key is stored.
    /// </summary>
    private string _session = "";
    /// <summary>
    /// Last game phase seen; _phaseSamples counts consecutive polls in that phase, capped at 10,
    /// and Next acts only from the third.
    /// </summary>
    private int _phase = -1;
    /// <summary>
    /// Commands treated as done for this session, so NeedsOnce never offers them again until Reset.
    /// Record adds a listed command on success, and adds "live" even on a failed send when REST
    /// already reports no replay.
    /// </summary>
    private readonly HashSet<string> _baseSent = new(StringComparer.Ordinal);
    /// <summary>
    /// Consecutive failures per command. CanTry stops offering a command at 2, Available refuses it
    /// at 3, and a success or one quiet minute clears the count.
    /// </summary>
    private readonly Dictionary<string, int> _fails = new(StringComparer.Ordinal);
    /// <summary>
    /// Time of the last Record call; Next returns nothing for 3 s after it.
    /// </summary>
    private DateTime _lastAction = DateTime.MinValue;
    /// <summary>
    /// Last Tower re-assert; battle and mid-race sends set it into the future so the 12 s re-assert
    /// interval starts later.
    /// </summary>
    private DateTime _lastTowerEnsureAt = DateTime.MinValue;
    private DateTime _lastTimingEnsureAt = DateTime.MinValue;
    /// <summary>
    /// Earliest time another battle or mid-race feature may start; set 35 s after a feature's hold
    /// ends.
    /// </summary>
    private DateTime _nextFeatureAt = DateTime.MinValue;
    private DateTime _nextDriverBoxAt = DateTime.MinValue;
    /// <summary>
    /// Start of the last mid-race slide or failed attempt; another one needs 15 minutes.
    /// </summary>
    private DateTime _lastMidRaceAt = DateTime.MinValue;
    /// <summary>
    /// Time the next mid-race page step (previous or next) is due.
    /// </summary>
    private DateTime _midRacePageAt = DateTime.MinValue;
    /// <summary>
    /// Hard end of mid-race paging, 150 s after the slide opens.
    /// </summary>
    private DateTime _midRaceDeadline = DateTime.MinValue;
    /// <summary>
    /// Last successful race update; one is offered every 12 minutes.
    /// </summary>
    private DateTime _lastRaceUpdateAt = DateTime.MinValue;
    /// <summary>
    /// Earliest time the Tower/Timing recovery sequence may run.
    /// </summary>
    private DateTime _recoveryAfter = DateTime.MinValue;
    /// <summary>
    /// Feature currently holding the screen ("battle", "extended" or "midrace"), empty when none.
    /// </summary>
    private string _feature = "";
    /// <summary>
    /// Start of the current multi-class wait interval; set on the first live race poll and again
    /// each time the multi-class view is removed.
    /// </summary>
    private DateTime _multiClassPeriodStart = DateTime.MinValue;
    private DateTime _multiClassShownAt = DateTime.MinValue;
    /// <summary>
    /// When the grid scene was sent; its estimated length decides when gridstop is offered.
    /// </summary>
    private DateTime _gridShownAt = DateTime.MinValue;
    private DateTime _featureUntil = DateTime.MinValue;
    /// <summary>
    /// Focus slot from the latest snapshot, with _focusSamples counting how many consecutive polls
    /// it stayed the same.
    /// </summary>
    private int _focus = -1;
    private DateTime _focusSince = DateTime.MinValue;
    private int _driverShownForFocus = -1;
    private int _lastFeaturedFocus = -1;
    /// <summary>
    /// Slot a battlefocus command aimed the rF2 camera at, with the native overlay to play once
    /// REST confirms it; -1 when none.
    /// </summary>
    private int _battleFocusTarget = -1;
    private string _battleFocusType = "";
    private DateTime _battleFocusAt = DateTime.MinValue;
    private DateTime _lastBattleFocusAttempt = DateTime.MinValue;
    /// <summary>
    /// Last direct probe of the native battle overlays, also set on battle successes and failures;
    /// probes are spaced 75 s.
    /// </summary>
    private DateTime _lastBattleNativeProbe = DateTime.MinValue;
    private DateTime _eventAt = DateTime.MinValue;
    private DateTime _driverBoxAt = DateTime.MinValue;
    private DateTime _lastReplayRestConfirmAt = DateTime.MinValue;
    /// <summary>
    /// Last lap progress (laps plus lap fraction) per slot, compared on the next poll to detect
    /// movement.
    /// </summary>
    private readonly Dictionary<int, double> _previousProgress = new();
    /// <summary>
    /// Last poll time each slot was seen advancing; Racing accepts a slow car if this is under 6 s
    /// old.
    /// </summary>
    private readonly Dictionary<int, DateTime> _movingAt = new();
    /// <summary>
    /// Poll time of the latest Next call that passed the session checks; CanTry and Racing measure
    /// their windows from it, not from the system clock.
    /// </summary>
    private DateTime _latestEvaluation = DateTime.MinValue;

    /// <summary>
    /// Human-readable reason for the latest choice, overwritten by Next, Available, Skip,
    /// FinishMidRace, Record and Reset.
    /// </summary>
    public string LastDecision { get; private set; } = "En attente du REST spectateur rF2";

    /// <summary>True while a rF2 multi-class views layout is active.</summary>
    public bool IsMultiClassShowing => _multiClassShowing;
    /// <summary>
    /// Time of each command's latest failure, used by CanTry for the one-minute retry window.
    /// </summary>
    private readonly Dictionary<string, DateTime> _lastFailureAt = new(StringComparer.Ordinal);

    /// <summary>
    /// Consecutive polls in the current phase, capped at 10.
    /// </summary>
    private int _phaseSamples;
    private bool _midRacePreparing;
    private bool _midRaceReady;
    private bool _midRacePaging;
    private bool _midRaceClosePending;
    private int _midRaceMoves;
    private bool _cycleRequested;
    /// <summary>
    /// Tower/Timing restore stage: 0 idle, 1 Tower due, 2 Timing due. Record and Next move it 1 → 2
    /// → 0.
    /// </summary>
    private int _recoveryStage;
    /// <summary>
    /// True after a slide-type scene or a failed feature; the restore then uses the resume commands
    /// instead of the ensure commands.
    /// </summary>
    private bool _recoveryRestoreAfterSlide;
    private bool _multiClassShowing;
    private int _focusSamples;
    private int _pairSamples;
    private int _groupSamples;
    /// <summary>
    /// Count of battle, extended and mid-race sends; its parity alternates extended and one-vs-one
    /// battles.
    /// </summary>
    private int _featureSequence;
    private int _battleProbeSequence;
    private bool _driverBoxVisible;
    /// <summary>
    /// Replay tracking: a replay seen this session, a pending return to live, and the last
    /// confirmed replay flag used for edge detection.
    /// </summary>
    private bool _confirmedReplaySeen;
    private bool _pendingReturnLive;
    private bool? _previousConfirmedReplay;

    /// <summary>
    /// Allows a command below 2 failures; otherwise only once a minute has passed since its last
    /// failure, which also clears its history. Example: second failure at 10:00:00, poll at
    /// 10:00:59 → false, poll at 10:01:00 → true.
    /// </summary>
    private bool CanTry(string command) { if (_fails.GetValueOrDefault(command) < 2) return true; if (_latestEvaluation - _lastFailureAt.GetValueOrDefault(command) >= TimeSpan.FromMinutes(1)) { _fails.Remove(command); _lastFailureAt.Remove(command); return true; } return false; }
    /// <summary>
    /// True for a once-per-session command that is neither done nor currently blocked by failures.
    /// </summary>
    private bool NeedsOnce(string command) => !_baseSent.Contains(command) && CanTry(command);

    /// <summary>
    /// Clears all per-session state, including failure counts and the replay tracking, so the next
    /// session restarts from its intro scenes.
    /// </summary>
    public void Reset()
    {
        _session = ""; _phase = -1; _phaseSamples = 0; _baseSent.Clear(); _fails.Clear(); _lastFailureAt.Clear();
        _lastAction = _lastTowerEnsureAt = _lastTimingEnsureAt = _nextFeatureAt = _nextDriverBoxAt = _lastMidRaceAt = DateTime.MinValue;
        _midRacePreparing = _midRaceReady = _midRacePaging = _midRaceClosePending = false; _midRacePageAt = _midRaceDeadline = DateTime.MinValue; _midRaceMoves = 0;
        _lastRaceUpdateAt = _recoveryAfter = DateTime.MinValue; _cycleRequested = false; _recoveryStage = 0; _recoveryRestoreAfterSlide = false;
        _feature = ""; _featureUntil = DateTime.MinValue; _focus = -1; _multiClassPeriodStart = _multiClassShownAt = _gridShownAt = DateTime.MinValue; _multiClassShowing = false; _gridShownAt = DateTime.MinValue;
        _focusSamples = 0; _focusSince = DateTime.MinValue; _driverShownForFocus = -1;
        _pairSamples = _groupSamples = 0; _lastFeaturedFocus = -1; _featureSequence = 0;
        _battleFocusTarget = -1; _battleFocusType = ""; _battleFocusAt = DateTime.MinValue; _lastBattleFocusAttempt = _lastBattleNativeProbe = DateTime.MinValue; _battleProbeSequence = 0;
        _eventAt = _driverBoxAt = DateTime.MinValue; _driverBoxVisible = false; _confirmedReplaySeen = false; _pendingReturnLive = false; _previousConfirmedReplay = null; _lastReplayRestConfirmAt = DateTime.MinValue;
        _previousProgress.Clear(); _movingAt.Clear(); _latestEvaluation = DateTime.MinValue; LastDecision = "Automatisation reinitialisee";
    }

    /// <summary>
    /// Returns the next command to send or null; the caller must report every returned command to
    /// Record, since the timers and once-only set change there. A null confirmedReplay leaves the
    /// replay tracking untouched.
    /// </summary>
    public string? Next(TelemetrySnapshot snap, AppSettings cfg, DateTime now, bool? confirmedReplay = null)
    {
        // Does nothing unless automation is enabled and the game is rF2; the game name match
        // ignores case.
        if (!cfg.Rf2NativeBroadcastAutoEnabled || !string.Equals(snap.Game, "rf2", StringComparison.OrdinalIgnoreCase)) return null;
        // En phase 7, seul le retrait du mode multi-class reste permis.
        if (snap.GamePhase == 7 && _multiClassShowing && CanTry("multiclassoff")) return Available("multiclassoff");
        // Phases below 1, above 8, or 7 stop here; in phase 7 the only possible action is the
        // multi-class removal above.
        if (snap.GamePhase is < 1 or > 8 or 7) { LastDecision = "Phase de course indisponible : aucune commande"; return null; }
        string mode = (snap.SessionMode ?? "").ToLowerInvariant().Trim();
        // Only race, qualifying and practice sessions are automated.
        if (mode is not "r" and not "q" and not "p") { LastDecision = "Type de session indisponible"; return null; }
        string session = (snap.TelemetrySessionUid ?? "").Trim();
        // Fallback key when no session UID exists. Example: track "Monza", mode "r", session "Race
        // 1" → "MONZA|r|RACE 1". With empty track and session names it is "|r|", only 3
        // characters, which the length check below rejects.
        if (session.Length == 0) session = (snap.TrackName ?? "").Trim().ToUpperInvariant() + "|" + mode + "|" + (snap.SessionName ?? "").Trim().ToUpperInvariant();
        if (session.Length < 5) { LastDecision = "Session sans identifiant fiable"; return null; }
        // A new key, or a finished session (phase 8) dropping back to phase 1 or 2, starts a fresh
        // session state.
        if (session != _session || (_phase == 8 && snap.GamePhase is 1 or 2)) { Reset(); _session = session; }
        if (_phase != snap.GamePhase) { _phase = snap.GamePhase; _phaseSamples = 1; }
        else _phaseSamples = Math.Min(10, _phaseSamples + 1);
        _latestEvaluation = now;
        // Movement is sampled on every poll, even during the 3 s pause below, so the movement
        // history stays continuous.
        UpdateMovement(snap, now);
        int focus = snap.Rf2OverlayFocusSlotId;
        // A focus change restarts the stability count and the pair/group counters, since earlier
        // battle signals were about another car.
        if (focus != _focus) { _focus = focus; _focusSamples = 1; _focusSince = now; _pairSamples = 0; _groupSamples = 0; } else _focusSamples = Math.Min(_focusSamples + 1, 20);
        // Focus counts as stable after three identical polls.
        bool stable = focus >= 0 && _focusSamples >= 3;
        (bool pairCandidate, bool groupCandidate) = FindBattleSignals(snap, focus); _pairSamples = pairCandidate ? Math.Min(10, _pairSamples + 1) : 0; _groupSamples = groupCandidate ? Math.Min(10, _groupSamples + 1) : 0;
        // Waits for 3 polls in the same phase and for 3 s since the last recorded action.
        if (_phaseSamples < 3 || now - _lastAction < TimeSpan.FromSeconds(3)) return null;
        if (confirmedReplay is not null)
        {
            // A replay-to-live edge after a seen replay schedules the "live" command.
            if (_previousConfirmedReplay == true && confirmedReplay == false && _confirmedReplaySeen) _pendingReturnLive = true;
            // A not-replay-to-replay edge, including from unknown, marks that a replay happened
            // this session.
            if (_previousConfirmedReplay != true && confirmedReplay == true) { _confirmedReplaySeen = true; LastDecision = "REPLAY confirme : stinger visuel pilote par Bridge"; }
            _previousConfirmedReplay = confirmedReplay.Value; _lastReplayRestConfirmAt = now;
        }
        // Ne resume la chaine de base qu'une fois l'antenne visuellement libre du stinger natif REPLAY.
        if (cfg.Rf2NativeBroadcastAutoReplayTransition && confirmedReplay == true) return null;
        // Les overlays courses ne doivent jamais s'afficher sur des pages d'avant-course/essais.
        if (mode != "r" || snap.GamePhase is not (5 or 6)) { _midRacePreparing = _midRaceReady = _midRacePaging = _midRaceClosePending = false; }
        // Le groupe multi-class est une case active distincte de TOWER/TIMING/EVENT/GRID/cockpit.
        // Il est retire des que rF2 quitte le direct ou a la fin de sa duree.
        if (_multiClassShowing && (mode != "r" || snap.GamePhase is not (5 or 6) || !cfg.Rf2NativeBroadcastAutoMultiClassTower || now - _multiClassShownAt >= TimeSpan.FromSeconds(Math.Clamp(cfg.Rf2NativeBroadcastMultiClassDurationSeconds, 5, 180))) && CanTry("multiclassoff")) return Available("multiclassoff");
        if (mode == "r")
        {
            // Les scenes EVENT/GRID sont des actions differées rF2. Des
            // qu'elles sont envoyees, Tower/Timing doivent redevenir les
            // scenes de base sans attendre la premiere ligne REST de la grille.
            if (snap.GamePhase is 1 or 2 or 3) { if (_baseSent.Contains("grid") && !_baseSent.Contains("gridstop") && CanTry("gridstop") && _gridShownAt != DateTime.MinValue && now - _gridShownAt >= TimeSpan.FromSeconds(GridEstimatedDurationSeconds(snap))) return Available("gridstop"); if (cfg.Rf2NativeBroadcastAutoEvent && NeedsOnce("event")) return Available("event"); if (cfg.Rf2NativeBroadcastAutoGrid) { if (NeedsOnce("capture")) return Available("capture"); bool canGrid = !cfg.Rf2NativeBroadcastAutoEvent || (_eventAt != DateTime.MinValue && now - _eventAt >= TimeSpan.FromSeconds(8)) || !CanTry("event"); if (snap.GamePhase == 3 && NeedsOnce("grid") && _baseSent.Contains("capture") && canGrid) return Available("grid"); if (!_baseSent.Contains("capture") && !CanTry("capture")) LastDecision = "Capture grille indisponible : grille ignoree ; suite non bloquee"; } else if (!cfg.Rf2NativeBroadcastAutoEvent) LastDecision = "EVENT et grille desactives : attente du depart (suite automatique active)"; }
            // The grid can outlast the pre-race phases, so gridstop is still offered once racing
            // starts.
            if (snap.GamePhase is 4 or 5 or 6 && _baseSent.Contains("grid") && !_baseSent.Contains("gridstop") && CanTry("gridstop") && _gridShownAt != DateTime.MinValue && now - _gridShownAt >= TimeSpan.FromSeconds(GridEstimatedDurationSeconds(snap))) return Available("gridstop");
            if (snap.GamePhase is 5 or 6)
            {
                // Le retour direct atteste arrive avec le retrait du stinger
                // REPLAY. L'etat rF2 durable LIVE peut apparaitre plus tard :
                // ne pas bloquer TOWER/TIMING/EVENT/RH dans cette attente.
                if (_pendingReturnLive && cfg.Rf2NativeBroadcastAutoReplayTransition && CanTry("live")) return Available("live");
                // If "live" is blocked by failures, the pending return is dropped so the other
                // scenes continue.
                if (_pendingReturnLive && !CanTry("live")) { _pendingReturnLive = false; LastDecision = "LIVE natif inaccessible, poursuite des scenes Broadcast"; }
                // "live" is also sent once per session on reaching phase 5 or 6.
                if (NeedsOnce("live")) return Available("live");
                // While preparing mid-race, midraceprev steps back a page at each due time and
                // nothing else is offered until Record marks it ready.
                if (_midRacePreparing) { if (now >= _midRacePageAt && CanTry("midraceprev")) return Available("midraceprev"); if (_midRacePreparing) return null; }
                if (_midRacePaging)
                {
                    // Paging ends at the 150 s deadline or after 24 moves, whichever comes first.
                    if (now >= _midRaceDeadline || _midRaceMoves >= 24) FinishMidRace(now, "Limite de pages ou de duree");
                    else { if (now >= _midRacePageAt && CanTry("midracenext")) return Available("midracenext"); if (now >= _midRacePageAt && !CanTry("midracenext")) FinishMidRace(now, "Navigation indisponible"); }
                    if (_midRacePaging) return null;
                }
                // Closes the mid-race slide once; if the close command is blocked, the flag is
                // dropped.
                if (_midRaceClosePending) { if (CanTry("midraceclose")) return Available("midraceclose"); _midRaceClosePending = false; }
                bool managedStandings = cfg.Rf2NativeBroadcastAutoTower || cfg.Rf2NativeBroadcastAutoTiming;
                // Tower and Timing are each sent once when either option is enabled; Timing waits
                // for a later poll after Tower.
                if (managedStandings && NeedsOnce("tower")) return Available("tower"); if (managedStandings && NeedsOnce("timing")) return Available("timing");
                // Restore runs Tower at stage 1 and Timing at stage 2, using resume commands after
                // a slide and ensure commands otherwise. A blocked command advances the stage so
                // the sequence cannot stall.
                if (_recoveryStage > 0 && now >= _recoveryAfter && managedStandings) { string tower = _recoveryRestoreAfterSlide ? "towerresume" : "towerensure", timing = _recoveryRestoreAfterSlide ? "timingresume" : "timingensure"; if (_recoveryStage == 1 && CanTry(tower)) return Available(tower); if (_recoveryStage == 2 && CanTry(timing)) return Available(timing); if (_recoveryStage == 1 && !CanTry(tower)) _recoveryStage = 2; else if (_recoveryStage == 2 && !CanTry(timing)) { _recoveryStage = 0; _recoveryRestoreAfterSlide = false; } }
                // Keeps rF2's auto-cycle matched to the setting, sending on or off only when the
                // requested state differs.
                if (cfg.Rf2NativeBroadcastAutoCycle && !_cycleRequested && CanTry("autocycleon")) return Available("autocycleon");
                if (!cfg.Rf2NativeBroadcastAutoCycle && _cycleRequested && CanTry("autocycleoff")) return Available("autocycleoff");
                // Tower and Timing are re-asserted every 12 s once sent. Battles and mid-race push
                // these timestamps 4 s (6 s for extended) past the send to delay the next re-assert.
                if (managedStandings && _baseSent.Contains("tower") && (_lastTowerEnsureAt == DateTime.MinValue || now - _lastTowerEnsureAt >= TimeSpan.FromSeconds(12)) && CanTry("towerensure")) return Available("towerensure");
                if (managedStandings && _baseSent.Contains("timing") && (_lastTimingEnsureAt == DateTime.MinValue || now - _lastTimingEnsureAt >= TimeSpan.FromSeconds(12)) && CanTry("timingensure")) return Available("timingensure");
                // Race update every 12 minutes, the first as soon as this point is reached.
                if (cfg.Rf2NativeBroadcastAutoRaceUpdate && (_lastRaceUpdateAt == DateTime.MinValue || now - _lastRaceUpdateAt >= TimeSpan.FromMinutes(12)) && CanTry("raceupdate")) return Available("raceupdate");
                // The interval clamps to 1..240 minutes and is counted from the first live race
                // poll or the last removal.
                if (_multiClassPeriodStart == DateTime.MinValue) _multiClassPeriodStart = now; int multiClassEvery = Math.Clamp(cfg.Rf2NativeBroadcastMultiClassIntervalMinutes, 1, 240);
                // Multi-class view needs Tower and Timing already sent and at least two car
                // categories among online entries.
                if (!_multiClassShowing && cfg.Rf2NativeBroadcastAutoMultiClassTower && _baseSent.Contains("tower") && _baseSent.Contains("timing") && now >= _multiClassPeriodStart.AddMinutes(multiClassEvery) && HasMultipleClasses(snap) && CanTry("multiclasson")) return Available("multiclasson");
                bool onboard = IsConfirmedRf2Onboard(snap);
                // Focus slot a battlefocus handoff must match before its native overlay plays.
                int activeHandOff = focus;
                // DRIVER BOX reste affiche tant que la camera rF2 officielle est
                // un onboard natif avec un focus stable ; il est rafraichi
                // s'il n'est pas visible ou toutes les 8 s.
                if (cfg.Rf2NativeBroadcastAutoDriverBox && onboard && stable)
                {
                    if (!_driverBoxVisible || now - _driverBoxAt >= TimeSpan.FromSeconds(8))
                    {
                        if (CanTry("driverbox")) return Available("driverbox");
                    }
                    // A visible driver box that is not yet due for refresh blocks the overlays
                    // below.
                    if (_driverBoxVisible) { LastDecision = "DRIVER BOX maintenu pendant camera onboard"; return null; }
                }
                // Hors camera onboard confirmee, DRIVER BOX est retire.
                if (_driverBoxVisible && !onboard) { _driverBoxVisible = false; _driverBoxAt = DateTime.MinValue; if (CanTry("driverboxoff")) return Available("driverboxoff"); }
                // Under yellow, no battles or mid-race are offered; ensures above still run.
                if (snap.UnderYellow || snap.FlagState.Contains("YELLOW", StringComparison.OrdinalIgnoreCase)) { LastDecision = "Drapeau jaune : battles suspendues, Tower + Timing maintenus"; return null; }
                // A duel uses the rF2 camera and position plates. Yield TOWER/TIMING while it is visible.
                if (_feature.Length > 0) { if (now < _featureUntil) return null; _feature = ""; _nextFeatureAt = now.AddSeconds(35); }
                if (now < _nextFeatureAt) return null;
                if (_battleFocusTarget >= 0)
                {
                    // A battlefocus target unconfirmed for 8 s is dropped; a confirmed stable
                    // focus plays the stored overlay, and waiting holds the rest.
                    if (now - _battleFocusAt > TimeSpan.FromSeconds(8)) { _battleFocusTarget = -1; _battleFocusType = ""; }
                    else if (activeHandOff == _battleFocusTarget && stable) { string native = _battleFocusType; _battleFocusTarget = -1; _battleFocusType = ""; if (!string.IsNullOrWhiteSpace(native) && CanTry(native)) return Available(native); }
                    else { LastDecision = "Battle : attente confirmation focus rF2 (8 s max)"; return null; }
                }
                // A confirmed group of 2+ nearby cars is sufficient for the native
                // EXTENDED BATTLE, alternating with the one-vs-one battle when both are enabled.
                if (stable && _groupSamples >= 2 && cfg.Rf2NativeBroadcastAutoExtendedBattle && (_featureSequence % 2 == 0 || !cfg.Rf2NativeBroadcastAutoOneVsOne) && CanTry("extended")) return Available("extended");
                if (stable && _pairSamples >= 2 && cfg.Rf2NativeBroadcastAutoOneVsOne && CanTry("battle")) return Available("battle");
                if (stable && _groupSamples >= 2 && cfg.Rf2NativeBroadcastAutoExtendedBattle && CanTry("extended")) return Available("extended");
                // The positional battle focus is only sent for a confirmed pair or small group,
                // at most once every 75 s; the target is dropped after 8 s without REST confirmation.
                if ((cfg.Rf2NativeBroadcastAutoOneVsOne || cfg.Rf2NativeBroadcastAutoExtendedBattle) && now - _lastBattleFocusAttempt >= TimeSpan.FromSeconds(75))
                {
                    var target = ChooseBattleFocus(snap, activeHandOff, cfg.Rf2NativeBroadcastAutoOneVsOne, cfg.Rf2NativeBroadcastAutoExtendedBattle);
                    // Setting the attempt time here also spaces attempts 75 s when the caller
                    // reports it late.
                    if (target.slot >= 0 && CanTry(target.native)) { _lastBattleFocusAttempt = now; return Available("battlefocus:" + target.slot + ":" + target.native); }
                }
                // Otherwise probe the native battle overlays directly, at most once every 75 s.
                if (stable && snap.RaceLiveEntries is { Count: >= 2 } && now - _lastBattleNativeProbe >= TimeSpan.FromSeconds(75))
                {
                    // With both battle types enabled, probes alternate battle and extended;
                    // otherwise the enabled one; none if neither.
                    string probeCommand = cfg.Rf2NativeBroadcastAutoOneVsOne && cfg.Rf2NativeBroadcastAutoExtendedBattle
                        ? (_battleProbeSequence++ % 2 == 0 ? "battle" : "extended")
                        : (cfg.Rf2NativeBroadcastAutoOneVsOne ? "battle" : cfg.Rf2NativeBroadcastAutoExtendedBattle ? "extended" : "");
                    if (probeCommand.Length > 0 && CanTry(probeCommand)) { _lastBattleNativeProbe = now; return Available(probeCommand); }
                }
                // Mid-race needs 15 minutes of elapsed time, 4+ entries, a car with 3+ laps, and
                // 15 minutes since the last one. The first pass starts page rewinding via
                // midraceprev; once ready, midrace itself is offered.
                if (cfg.Rf2NativeBroadcastAutoMidRace && snap.ElapsedTimeSeconds >= 900 && snap.RaceLiveEntries is { Count: >= 4 } && snap.RaceLiveEntries.Max(e => e.LapsCompleted) >= 3 && (_lastMidRaceAt == DateTime.MinValue || now - _lastMidRaceAt >= TimeSpan.FromMinutes(15)) && CanTry("midrace")) { if (!_midRaceReady) { _midRacePreparing = true; _midRaceMoves = 0; _midRacePageAt = now; return Available("midraceprev"); } return Available("midrace"); }
                // Explains why no battle fired: missing focus, unstable focus, no usable distance
                // data, or no close car.
                LastDecision = activeHandOff < 0 ? "Battles : focus REST manquant (hasFocus)" : !stable ? "Battles : stabilisation camera REST" : snap.Rf2TrackLengthMeters < 400 && (snap.RaceLiveEntries is null || !snap.RaceLiveEntries.Any(e => e.Rf2RawLapDistanceMeters > 0)) ? "Battles : aucune distance REST exploitable" : _pairSamples == 0 && _groupSamples == 0 ? "Battles : aucune voiture proche du focus" : "Tower + Timing, surveillance des duels rF2";
            }
            // Results scene once when the race finishes.
            if (snap.GamePhase == 8 && cfg.Rf2NativeBroadcastAutoResults && NeedsOnce("results")) return Available("results");
        }
        else if (mode == "q" && snap.GamePhase == 5)
        {
            if (cfg.Rf2NativeBroadcastAutoQualifying && NeedsOnce("qualifying")) return Available("qualifying");
        }
        else if (mode == "p" && snap.GamePhase == 5)
        {
            if (cfg.Rf2NativeBroadcastAutoTower && NeedsOnce("tower")) return Available("tower");
        }
        return null;
    }
    /// <summary>
    /// Take(2) stops after two distinct categories; category names are trimmed and compared without
    /// case.
    /// </summary>
    private static bool HasMultipleClasses(TelemetrySnapshot snap) => snap.RaceLiveEntries is not null && snap.RaceLiveEntries.Where(e => e.IsOnline && !string.IsNullOrWhiteSpace(e.CarCategory)).Select(e => e.CarCategory.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).Take(2).Count() >= 2;
    private static int GridEstimatedDurationSeconds(TelemetrySnapshot snap)
    {
        // Missing entry list assumes 20 cars; the count clamps to 4..100.
        int count = Math.Clamp(snap.RaceLiveEntries?.Count ?? 20, 4, 100);
        // 12 s plus 8 s per row of four cars, at least 28 s. Example: 20 cars → (23/4)=5 rows → 52
        // s; 4 cars → 20 s → raised to 28 s; 100 cars → 212 s.
        return Math.Clamp(12 + 8 * ((count + 3) / 4), 28, 240);
    }
    private static bool IsConfirmedRf2Onboard(TelemetrySnapshot snap)
    {
        // Only these rF2 camera labels count as onboard, compared after trimming and upper-casing.
        string label = (snap.StreamAutoCameraLabel ?? "").Trim().ToUpperInvariant();
        return label is "SCV_COCKPIT" or "SCV_TV_COCKPIT" or "SCV_NOSECAM" or "SCV_SWINGMAN" or "SCV_ONBOARD000";
    }
    private void UpdateMovement(TelemetrySnapshot snap, DateTime now)
    {
        // Skips when the track length is under 400 m, as progress then cannot be turned into
        // distance.
        if (snap.RaceLiveEntries is null || snap.Rf2TrackLengthMeters < 400) return;
        foreach (var car in snap.RaceLiveEntries)
        {
            if (car.SlotId < 0 || car.LapDistanceFraction < 0 || car.LapDistanceFraction > 1) continue;
            double progress = car.LapsCompleted + car.LapDistanceFraction;
            // A gain between 0.00004 and 0.04 laps counts as moving; on a 5000 m track that is 0.2
            // m to 200 m. Resets and large jumps are ignored but still update the stored progress.
            if (_previousProgress.TryGetValue(car.SlotId, out double previous) && progress - previous > 0.000040 && progress - previous < 0.040) _movingAt[car.SlotId] = now;
            _previousProgress[car.SlotId] = progress;
        }
    }

    /// <summary>
    /// Within each car class, walks cars in progress order and takes the first adjacent pair under
    /// 300 m apart. If the current focus is in that pair, the whole search returns none, so no
    /// redundant camera move happens.
    /// </summary>
    private (int slot, string native) ChooseBattleFocus(TelemetrySnapshot snap, int currentFocus, bool oneVsOne, bool extended)
    {
        var entries = snap.RaceLiveEntries; double length = snap.Rf2TrackLengthMeters;
        // Track length must be 400..40000 m for progress-based distances.
        if (entries is null || entries.Count < 2 || length < 400 || length > 40000) return (-1, "");
        foreach (var category in entries.Where(c => c.SlotId >= 0 && c.Position > 0 && Racing(c) && !string.IsNullOrWhiteSpace(c.CarCategory)).GroupBy(c => c.CarCategory.Trim(), StringComparer.OrdinalIgnoreCase))
        {
            var ordered = category.OrderByDescending(c => c.LapsCompleted + c.LapDistanceFraction).ToList();
            for (int i = 1; i < ordered.Count; i++)
            {
                var leader = ordered[i - 1]; var chaser = ordered[i];
                // Example: 5000 m track, leader at 10.50 laps, chaser at 10.46 → 0.04 × 5000 = 200
                // m, close enough.
                if ((Math.Abs((leader.LapsCompleted + leader.LapDistanceFraction) - (chaser.LapsCompleted + chaser.LapDistanceFraction)) * length) > 300) continue;
                if (currentFocus == leader.SlotId || currentFocus == chaser.SlotId) return (-1, "");
                // Counts cars within 500 m of the chaser, the chaser included; 3 or more make a
                // group.
                int nearby = ordered.Count(c => Math.Abs((c.LapsCompleted + c.LapDistanceFraction) - (chaser.LapsCompleted + chaser.LapDistanceFraction)) * length <= 500);
                // Extended for a group on even sequence; otherwise battle if enabled, else
                // extended for a group; empty means try the next pair.
                string native = extended && nearby >= 3 && _featureSequence % 2 == 0 ? "extended" : (oneVsOne ? "battle" : (extended && nearby >= 3 ? "extended" : ""));
                if (native.Length > 0) return (chaser.SlotId, native);
            }
        }
        return (-1, "");
    }
    /// <summary>
    /// Looks only around the focused car: same class and within two positions. Pair means an
    /// adjacent position within 300 m; group means at least two such cars within 500 m, three cars
    /// with the focus.
    /// </summary>
    private (bool pair, bool group) FindBattleSignals(TelemetrySnapshot snap, int focusSlot)
    {
        double length = snap.Rf2TrackLengthMeters;
        if (focusSlot < 0 || length > 40000 || snap.RaceLiveEntries is not { Count: >= 2 }) return (false, false);
        var focus = snap.RaceLiveEntries.FirstOrDefault(x => x.SlotId == focusSlot); if (focus is null || !Racing(focus) || focus.Position < 1) return (false, false);
        double focusProgress = focus.LapsCompleted + focus.LapDistanceFraction;
        var candidates = snap.RaceLiveEntries.Where(x => x.SlotId != focusSlot && Racing(x) && x.Position > 0 && Math.Abs(x.Position - focus.Position) <= 2 && string.Equals(x.CarCategory ?? "", focus.CarCategory ?? "", StringComparison.OrdinalIgnoreCase))
            .Select(x => new { Car = x, Distance = length >= 400 ? Math.Abs((x.LapsCompleted + x.LapDistanceFraction) - focusProgress) * length : (Math.Abs(x.LapsCompleted - focus.LapsCompleted) < 1 && x.Rf2RawLapDistanceMeters > 0 && focus.Rf2RawLapDistanceMeters > 0 ? Math.Abs(x.Rf2RawLapDistanceMeters - focus.Rf2RawLapDistanceMeters) : double.PositiveInfinity) }).ToList();
        bool pair = candidates.Any(x => x.Distance is >= 0 and <= 300 && Math.Abs(x.Car.Position - focus.Position) == 1);
        bool group = candidates.Count(x => x.Distance is >= 0 and <= 500) >= 2;
        return (pair, group);
    }
    /// <summary>
    /// A car is racing if online, out of pits and garage, not retired, with a valid lap fraction,
    /// and either at 35 km/h or more or seen moving within 6 s.
    /// </summary>
    private bool Racing(RaceLiveEntrySnapshot car) => car.IsOnline && !car.InPits && !car.InGarage && !car.IsRetired && (car.SpeedKph >= 35 || (_movingAt.TryGetValue(car.SlotId, out var last) && _latestEvaluation - last < TimeSpan.FromSeconds(6))) && car.LapDistanceFraction >= 0 && car.LapDistanceFraction <= 1;

    private string? Available(string cmd)
    {
        // A third guard after CanTry: 3 or more failures turn the offer into a null with a
        // suspension message.
        if (_fails.GetValueOrDefault(cmd) >= 3) return Skip(cmd);
        LastDecision = "Commande rF2 proposee : " + cmd;
        return cmd;
    }

    private string? Skip(string cmd)
    {
        LastDecision = cmd + " refuse 3 fois : action suspendue";
        return null;
    }

    /// <summary>
    /// Ends paging: the close command is offered next and Tower/Timing resume is due immediately.
    /// </summary>
    private void FinishMidRace(DateTime now, string why)
    { _midRacePaging = false; _midRaceClosePending = true; _midRaceReady = false; _feature = ""; _featureUntil = now; _recoveryStage = 1; _recoveryRestoreAfterSlide = true; _recoveryAfter = now; LastDecision = "Mid-Race : " + why + " ; retour Tower + Timing"; }

    /// <summary>
    /// Records the caller's outcome for a command from Next; every call restarts the 3 s pause.
    /// </summary>
    public void Record(string command, bool sent, DateTime now, string detail = "")
    {
        _lastAction = now;
        // Battlefocus outcomes never count as failures; success stores the target for
        // confirmation, and failure or an unparsable command clears it.
        if (command.StartsWith("battlefocus:", StringComparison.Ordinal)) { _lastBattleFocusAttempt = now; var parts = command.Split(':'); if (sent && parts.Length == 3 && int.TryParse(parts[1], out int target) && (parts[2] == "battle" || parts[2] == "extended")) { _battleFocusTarget = target; _battleFocusType = parts[2]; _battleFocusAt = now; LastDecision = "Battle : camera rF2 ciblee, confirmation REST avant animation"; } else { _battleFocusTarget = -1; _battleFocusType = ""; LastDecision = "Battle : changement de focus refuse, autres overlays conserves"; } return; }
        // A failed step starts mid-race anyway. A success keeps stepping back each second until
        // the detail reports the first page or 24 steps are reached.
        if (command == "midraceprev") { if (!sent) { _midRacePreparing = false; _midRaceReady = true; _midRaceMoves = 0; LastDecision = "Mid-Race : controles page non accessibles, lancement sans bloquer le direct"; } else { if (!detail.Contains("MIDRACE_FIRST_PAGE", StringComparison.Ordinal) && ++ _midRaceMoves < 24) _midRacePageAt = now.AddSeconds(1); else { _midRacePreparing = false; _midRaceReady = true; _midRaceMoves = 0; } LastDecision = _midRaceReady ? "Mid-Race : page initiale preparee" : "Mid-Race : retour page precedente"; } return; }
        // Failure or the last-page marker ends paging; otherwise the next page is due in 6 s.
        if (command == "midracenext") { if (!sent || detail.Contains("MIDRACE_LAST_PAGE", StringComparison.Ordinal)) FinishMidRace(now, detail.Contains("MIDRACE_LAST_PAGE", StringComparison.Ordinal) ? "derniere page atteinte" : "page suivante indisponible"); else { _midRaceMoves ++; _midRacePageAt = now.AddSeconds(6); } return; }
        // Runs whatever the outcome, then restores Tower and Timing with the resume commands.
        if (command == "midraceclose") { _midRaceClosePending = false; _recoveryStage = 1; _recoveryRestoreAfterSlide = true; _recoveryAfter = now; LastDecision = "Fin Mid-Race ; restauration Tower + Timing"; return; }
        if (!sent)
        {
            // Failed re-asserts are not counted as failures; they still restart the 12 s wait and
            // advance the restore stage.
            if (command is "towerensure" or "timingensure")
            {
                if (command == "towerensure") _lastTowerEnsureAt = now; else _lastTimingEnsureAt = now;
                if (command == "towerensure" && _recoveryStage == 1) _recoveryStage = 2; else if (command == "timingensure" && _recoveryStage == 2) _recoveryStage = 0;
                LastDecision = command + ": etat panneau incertain, sequence poursuivie"; return;
            }
            if (command == "live" && _previousConfirmedReplay == false)
            {
                _pendingReturnLive = false; _baseSent.Add(command);
                LastDecision = "LIVE REST confirme ; commande panneau indisponible";
                return;
            }
            // Other failures count toward the 2-failure hold and stamp the retry window.
            _fails[command] = _fails.GetValueOrDefault(command) + 1;
            if (command is "battle" or "extended") _lastBattleNativeProbe = now;
            _lastFailureAt[command] = now;
            // A failed feature or scene may have left the screen changed, so the restore is
            // scheduled with resume commands; a failed mid-race also resets its state and starts
            // its 15-minute wait.
            if (command is "midrace" or "results" or "raceupdate" or "event" or "grid" or "battle" or "extended" or "driverbox") { _recoveryStage = 1; _recoveryRestoreAfterSlide = true; _recoveryAfter = now; if (command == "midrace") { _midRacePreparing = _midRaceReady = _midRacePaging = _midRaceClosePending = false; _lastMidRaceAt = now; } }
            if (command is "towerensure" or "towerrefresh" or "towerresume" && _recoveryStage == 1) _recoveryStage = 2; else if (command is "timingensure" or "timingrefresh" or "timingresume" && _recoveryStage == 2) { _recoveryStage = 0; _recoveryRestoreAfterSlide = false; }
            LastDecision = command + (_fails[command] >= 2 ? " ignoree apres 2 echecs : la diffusion continue" : " refusee : nouvel essai sans bloquer les autres scenes"); return;
        }
        // Success wipes the command's failure history.
        _fails.Remove(command);
        _lastFailureAt.Remove(command);
        if (command is "capture" or "results" or "grid" or "live" or "gridstop" or "tower" or "event" or "timing" or "raceupdate" or "qualifying") _baseSent.Add(command);
        if (command is "tower" or "towerensure" or "towerrefresh") _lastTowerEnsureAt = now; if (command is "timing" or "timingensure" or "timingrefresh") _lastTimingEnsureAt = now;
        if (command is "towerensure" or "towerrefresh" or "towerresume" && _recoveryStage == 1) _recoveryStage = 2;
        else if (command is "timingensure" or "timingrefresh" or "timingresume" && _recoveryStage == 2) { _recoveryStage = 0; _recoveryRestoreAfterSlide = false; }
        if (command == "autocycleon") _cycleRequested = true;
        if (command == "autocycleoff") _cycleRequested = false;
        if (command == "event") _eventAt = now;
        if (command == "grid") _gridShownAt = now;
        if (command == "raceupdate") _lastRaceUpdateAt = now;
        // Restore follows once the scene can have ended: grid 45 s, event 15 s, mid-race 16 s,
        // race update 12 s.
        if (command is "event" or "grid" or "raceupdate" or "midrace") { _recoveryStage = 1; _recoveryAfter = now.AddSeconds(command == "grid" ? 45 : command == "event" ? 15 : command == "midrace" ? 16 : 12); }
        if (command == "gridstop") { _recoveryStage = 1; _recoveryAfter = now; }
        if (command == "multiclasson") { _multiClassShowing = true; _multiClassShownAt = now; }
        // Removing multi-class restarts its interval.
        if (command == "multiclassoff") { _multiClassShowing = false; _multiClassShownAt = DateTime.MinValue; _multiClassPeriodStart = now; }
        if (command == "live") _pendingReturnLive = false;
        if (command == "driverbox") { _driverBoxVisible = true; _driverBoxAt = now; }
        if (command == "driverboxoff") { _driverBoxVisible = false; _driverBoxAt = DateTime.MinValue; }
        // Example: battle at t=0 holds the screen to t=12 and moves the Tower re-assert base to
        // t=4, so the next ensure is due at t=16. Extended holds 18 s and mid-race 14 s.
        if (command is "battle" or "extended") _lastBattleNativeProbe = now;
        // Opening the slide counts as move 1; the next page is due in 6 s, and paging stops at 150
        // s.
        if (command == "midrace") { _midRacePreparing = _midRaceReady = false; _midRacePaging = true; _midRaceMoves = 1; _midRacePageAt = now.AddSeconds(6); _midRaceDeadline = now.AddSeconds(150); }
        // Keep the opposite scene for the entire native duration. TOWER/TIMING remain hidden by
        // real sent native overlays, while the Bridge must not re-enter until the exclusive slot ends.
        if (command is "battle" or "extended" or "midrace") { _lastTowerEnsureAt = _lastTimingEnsureAt = now.AddSeconds(command == "extended" ? 6 : 4); _feature = command; _featureUntil = now.AddSeconds(command == "battle" ? 12 : command == "extended" ? 18 : command == "driverbox" ? 9 : 14); _lastFeaturedFocus = _focus; if (command == "midrace") _lastMidRaceAt = now; _featureSequence++; }
        LastDecision = command + " : clic natif envoye (verifier affichage rF2)";
    }
}
