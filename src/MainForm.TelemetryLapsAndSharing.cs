/*
 * Keeps a list of completed telemetry laps, saves it as JSON under the user's local application
 * data, publishes a selected verified lap to a sharing service and loads a shared lap to compare
 * against. The own-lap combo drives the rest: its selection picks the samples for the charts, the
 * text of the summary labels and the track, car and category used to query shared laps. Publish
 * results are stored in fields that the share panel reads back into status text. Network calls are
 * awaited off the UI path, and their results are applied through BeginInvoke after checking that
 * the form still exists and that the game or selection has not changed meanwhile. Both combos are
 * rebuilt only when a signature string of their contents changes, and never while their drop-down
 * is open.
 */
using System.Text.Json;
using System.IO.MemoryMappedFiles;
using System.IO.Compression;
using System.Net.Http;
using System.Net.WebSockets;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using TalvaVik.Bridge;
using TalvaVik.Games;
using TalvaVik.Models;
using Timer = System.Windows.Forms.Timer;

namespace TalvaVik;

public partial class MainForm : Form
{
    private static string BuildTelemetryCompareComboSignature(IEnumerable<TelemetryShareApiClient.SharedLapInfo> laps)
    {
        return string.Join("\u001F", laps.Select(x => $"{x.Id}|{x.Game}|{x.UserId}|{x.LapNumber}|{x.LapTimeMs}|{x.DriverName}|{x.CarName}|{x.CarCategory}|{x.TrackTempC:0.###}"));
    }
    /// <summary>
    /// Rebuilds the own-lap combo from the completed laps of the current game, then refreshes the
    /// charts, the summary and the shared-lap list. With selectNewest it selects the first matching
    /// lap in list order; otherwise it tries to keep the previous selection.
    /// </summary>
    private void RefreshTelemetryOwnLapCombo(bool selectNewest)
    {
        if (_proTelemetryOwnLapCombo == null || _proTelemetryOwnLapCombo.IsDisposed)
            return;
        string signature = BuildTelemetryOwnLapComboSignature();
        // An unchanged signature skips the rebuild and all three follow-up refreshes.
        if (string.Equals(signature, _proTelemetryOwnLapComboSignature, StringComparison.Ordinal))
            return;
        // Rebuilding an open drop-down would disturb the user's choice, so the request is recorded
        // in the pending flags instead; the |= keeps a true selectNewest from an earlier deferred
        // call from being lost to a later false one.
        if (_proTelemetryOwnLapCombo.DroppedDown)
        {
            _proTelemetryOwnLapRefreshPending = true;
            _proTelemetryOwnLapRefreshSelectNewest |= selectNewest;
            return;
        }
        // Game names are compared case-insensitively, so laps of other simulators stay cached but
        // are not listed.
        var currentLaps = _proTelemetryCompletedLaps.Where(x => string.Equals(x.Game, CurrentProSimulatorGame, StringComparison.OrdinalIgnoreCase))
            .ToList();
        // Captured before Items.Clear, which drops the current selection.
        object? previousSelection = _proTelemetryOwnLapCombo.SelectedItem;
        // BeginUpdate stops repainting during the rebuild; EndUpdate sits in finally so drawing
        // resumes even if adding an item throws.
        _proTelemetryOwnLapCombo.BeginUpdate();
        try
        {
            _proTelemetryOwnLapCombo.Items.Clear();
            // Index 0 is the live-lap placeholder string; because it is not a TelemetryLocalLap,
            // selecting it makes GetSelectedLocalTelemetryLap return null and the views fall back
            // to live samples.
            _proTelemetryOwnLapCombo.Items.Add("— Tour en cours —");
            foreach (var lap in currentLaps)
                _proTelemetryOwnLapCombo.Items.Add(lap);
            if (selectNewest && currentLaps.Count > 0)
            {
                _proTelemetryOwnLapCombo.SelectedItem = currentLaps[0];
            }
            else if (previousSelection is TelemetryLocalLap previousLap)
            {
                // Le cache peut être rangé autrement et l'utilisateur peut consulter
                // même APRÈS l'extinction complète du simulateur. Retrouver le tour
                // par identité sémantique permet donc réellement de le garder vivant
                // au lieu de retomber silencieusement sur le tour en cours.
                var retainedLap = currentLaps.FirstOrDefault(x =>
                    x.Verified == previousLap.Verified &&
                    string.Equals(x.SessionUid, previousLap.SessionUid, StringComparison.Ordinal) &&
                    x.LapNumber == previousLap.LapNumber &&
                    x.LapTimeMs == previousLap.LapTimeMs &&
                    string.Equals(x.TrackName, previousLap.TrackName, StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(x.VehicleName, previousLap.VehicleName, StringComparison.OrdinalIgnoreCase));
                _proTelemetryOwnLapCombo.SelectedItem = retainedLap ?? _proTelemetryOwnLapCombo.Items[0];
            }
            else
            {
                // Reached when the previous selection was the placeholder or nothing at all.
                _proTelemetryOwnLapCombo.SelectedIndex = 0;
            }
            // Stored only after a successful rebuild, so an exception leaves the old signature and
            // the next call tries again.
            _proTelemetryOwnLapComboSignature = signature;
        }
        finally
        {
            _proTelemetryOwnLapCombo.EndUpdate();
        }

        // The library refresh is forced past its 15-second throttle because the selected lap, and
        // so the track and car to query, may have changed; its Task is not awaited.
        RefreshTelemetryCharts();
        UpdateTelemetryAnalysisSummary();
        RefreshSharedTelemetryLibraryAsync(force: true);
    }

    /// <summary>
    /// Fixed path under LocalApplicationData; the folder is created on save, not on read.
    /// </summary>
    private static string TelemetryLapCachePath
    {
        get
        {
            string dir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "TalvaVik");
            return Path.Combine(dir, "telemetry_completed_laps_verified_v2.json");
        }
    }

    /// <summary>
    /// Loads the cache at most once per form; the flag is set before reading so a failing read is
    /// not retried. Any exception, such as malformed JSON, is swallowed and keeps the laps already
    /// added.
    /// </summary>
    private void LoadTelemetryLapCacheOnce()
    {
        if (_proTelemetryLapCacheLoaded)
            return;
        _proTelemetryLapCacheLoaded = true;

        try
        {
            string path = TelemetryLapCachePath;
            if (!File.Exists(path))
                return;

            string json = File.ReadAllText(path);
            List<TelemetryLocalLap> laps = JsonSerializer.Deserialize<List<TelemetryLocalLap>>(json) ?? new List<TelemetryLocalLap>();
            foreach (var lap in laps)
            {
                // Drops laps that are unverified, have no session uid, last under 10,000 ms or
                // hold fewer than 20 samples; a 9,999 ms lap or one with 19 samples is skipped.
                if (!lap.Verified || string.IsNullOrWhiteSpace(lap.SessionUid) || lap.LapTimeMs < 10000 || lap.Samples == null ||
                    lap.Samples.Count < 20)
                    continue;
                // Duplicates are matched by lap number, time, game, track and vehicle; session and
                // pilot uids are not part of this key.
                bool already = _proTelemetryCompletedLaps.Any(x =>
                    x.LapNumber == lap.LapNumber &&
                    x.LapTimeMs == lap.LapTimeMs &&
                    string.Equals(x.Game, lap.Game, StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(x.TrackName, lap.TrackName, StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(x.VehicleName, lap.VehicleName, StringComparison.OrdinalIgnoreCase));
                if (!already)
                {
                    _proTelemetryCompletedLaps.Add(lap);
                    // Checked after each add, so laps already in memory count toward
                    // ProTelemetryMaxLaps and the rest of the file is ignored once the cap is
                    // reached.
                    if (_proTelemetryCompletedLaps.Count >= ProTelemetryMaxLaps)
                        break;
                }
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Overwrites the cache with the first ProTelemetryMaxLaps laps in list order as compact JSON;
    /// errors are swallowed, leaving the previous file in place.
    /// </summary>
    private void SaveTelemetryLapCache()
    {
        try
        {
            string path = TelemetryLapCachePath;
            string? dir = Path.GetDirectoryName(path);
            // CreateDirectory does nothing when the folder already exists.
            if (!string.IsNullOrWhiteSpace(dir))
                Directory.CreateDirectory(dir);
            var laps = _proTelemetryCompletedLaps
                .Take(ProTelemetryMaxLaps)
                .ToList();
            string json = JsonSerializer.Serialize(laps, new JsonSerializerOptions
            {
                WriteIndented = false
            });
            File.WriteAllText(path, json);
        }
        catch
        {
        }
    }

    private void MarkTelemetryLapShared(TelemetryLocalLap lap, int sharedLapId)
    {
        // Matches by value on game, session uid, pilot uid, lap number and time rather than by
        // reference, so a lap instance that is not the one in the list still finds its entry; no
        // match means nothing is stamped or saved.
        var target = _proTelemetryCompletedLaps.FirstOrDefault(x =>
            string.Equals(x.Game, lap.Game, StringComparison.OrdinalIgnoreCase) &&
            string.Equals(x.SessionUid, lap.SessionUid, StringComparison.Ordinal) &&
            string.Equals(x.PilotUid, lap.PilotUid, StringComparison.Ordinal) &&
            x.LapNumber == lap.LapNumber &&
            x.LapTimeMs == lap.LapTimeMs);
        if (target == null)
            return;
        target.SharedOnSite = true;
        target.SharedLapId = sharedLapId;
        target.SharedAtUtc = DateTime.UtcNow;
        SaveTelemetryLapCache();
    }

    private TelemetryLocalLap? GetSelectedLocalTelemetryLap()
    {
        // Null when the combo is missing or the placeholder entry is selected.
        return _proTelemetryOwnLapCombo?.SelectedItem as TelemetryLocalLap;
    }

    private IReadOnlyList<TelemetryUiSample> GetSelectedTelemetrySamples()
    {
        // Falls back to the samples of the lap still in progress.
        return GetSelectedLocalTelemetryLap()?.Samples ?? _proTelemetrySamples;
    }

    /// <summary>
    /// Shows one of three states in order: a selected completed lap, else the latest live snapshot,
    /// else a waiting message.
    /// </summary>
    private void UpdateTelemetryAnalysisSummary()
    {
        if (_proTelemetrySummary == null)
            return;
        var selectedLap = GetSelectedLocalTelemetryLap();
        if (selectedLap != null)
        {
            string shared = selectedLap.SharedOnSite ? $" • SRH #{selectedLap.SharedLapId}" : " • non partagé";
            _proTelemetrySummary.Text = $"{Safe(selectedLap.TrackName)}\nTour {selectedLap.LapNumber} • {FormatMs(selectedLap.LapTimeMs)} • {selectedLap.Samples.Count} points{shared}\n{Safe(selectedLap.VehicleName)} • {Safe(selectedLap.VehicleClass)} • Piste {selectedLap.TrackTempC:0.0}°C";
            if (_proTelemetryCaptureState != null)
            {
                _proTelemetryCaptureState.Text = selectedLap.SharedOnSite ? "TOUR COMPLET • ENVOYÉ SRH ✓" : "TOUR COMPLET • PRÊT À ANALYSER";
                _proTelemetryCaptureState.ForeColor = selectedLap.SharedOnSite ? UiCyan : UiText;
            }
        }
        else if (_proTelemetryLatestSnapshot != null)
        {
            var s = _proTelemetryLatestSnapshot;
            _proTelemetrySummary.Text = $"{Safe(s.TrackName)}\nTour {PositiveOrDash(s.LapNumber)} EN COURS • {_proTelemetrySamples.Count} points\n{Safe(s.VehicleName)} • {Safe(s.VehicleClass)} • Piste {s.TrackTempC:0.0}°C";
            if (_proTelemetryCaptureState != null)
            {
                _proTelemetryCaptureState.Text = s.HasTelemetry ? "CAPTURE LIVE • EN COURS" : "CAPTURE EN ATTENTE";
                _proTelemetryCaptureState.ForeColor = s.HasTelemetry ? UiCyan : UiMuted;
            }
        }
        else
        {
            _proTelemetrySummary.Text = "En attente de télémétrie...";
            if (_proTelemetryCaptureState != null)
            {
                _proTelemetryCaptureState.Text = "CAPTURE EN ATTENTE";
                _proTelemetryCaptureState.ForeColor = UiMuted;
            }
        }
        // Comparison needs both a completed own lap and a loaded shared lap.
        if (_proTelemetryCompareOpenButton != null)
            _proTelemetryCompareOpenButton.Enabled = selectedLap != null && _proTelemetryComparison != null;
    }

    /// <summary>
    /// Picks the share state from a fixed priority chain, so an earlier branch hides later ones:
    /// with a valid selected lap and a failed last publish, the state reads ready or sent, while
    /// the status line below still turns red.
    /// </summary>
    private void UpdateTelemetrySharePanel()
    {
        if (_proTelemetryShareState == null || _proTelemetryShareStatus == null)
            return;
        var s = _proTelemetryLatestSnapshot;
        // Both the flag and a positive user id are required; an id of 0 counts as not signed in.
        bool authenticated = _bridge.IsAuthenticated && _bridge.AuthenticatedUserId > 0;
        bool telemetrySwitch = chkSendTelemetry.Checked;
        // A missing toggle reads as OFF.
        bool userManualEnabled = _proTelemetryShareToggle?.Checked ?? false;
        var selectedLap = GetSelectedLocalTelemetryLap();
        string state;
        Color stateColor;
        if (_proTelemetryPublishInProgress)
        {
            state = "ENVOI EN COURS…";
            stateColor = UiOrange;
        }
        else if (!authenticated)
        {
            state = "COMPTE NON CONNECTÉ";
            stateColor = UiAmber;
        }
        else if (!telemetrySwitch)
        {
            state = "FLUX SITE OFF";
            stateColor = UiAmber;
        }
        else if (selectedLap != null && selectedLap.Verified && selectedLap.LapTimeMs >= 10000 && selectedLap.Samples.Count >= 20)
        {
            state = selectedLap.SharedOnSite ? "TOUR SÉLECTIONNÉ • ENVOYÉ ✓" : "TOUR SÉLECTIONNÉ • PRÊT";
            stateColor = selectedLap.SharedOnSite ? UiCyan : UiText;
        }
        else if (_proTelemetryLastPublishOk == false)
        {
            state = "DERNIER ENVOI • ÉCHEC";
            stateColor = UiRed;
        }
        else if (_proTelemetryLastPublishOk == true)
        {
            state = "DERNIER ENVOI • OK ✓";
            stateColor = UiCyan;
        }
        else
        {
            state = "EN ATTENTE D'UN TOUR VALIDE";
            stateColor = UiMuted;
        }
        _proTelemetryShareState.Text = state;
        _proTelemetryShareState.ForeColor = stateColor;
        string account = authenticated ? "Compte : OK" : "Compte : NON";
        string telemetry = "Flux live : " + (telemetrySwitch ? "ON" : "OFF");
        if (s != null && !string.IsNullOrWhiteSpace(s.TelemetryLinkState))
            telemetry += " • " + Safe(s.TelemetryLinkState);
        string auto = "Auto : " + (userManualEnabled ? "ON" : "OFF");
        string streamStatus = s != null && !string.IsNullOrWhiteSpace(s.LastTelemetryMessage)
            ? Safe(s.LastTelemetryMessage) : "Aucun retour live";
        // DateTime.MinValue means no publish has completed since the form started; the time is
        // shown in local time.
        string publish = _proTelemetryLastPublishUtc == DateTime.MinValue
            ? "Dernier : aucun tour partagé confirmé."
            : "Dernier : " + (_proTelemetryLastSharedLapNumber > 0 ? $"Tour {_proTelemetryLastSharedLapNumber} • {FormatMs(_proTelemetryLastSharedLapTimeMs)}" : "Tour partagé")
                + (_proTelemetryLastSharedLapId > 0 ? $" • ID #{_proTelemetryLastSharedLapId}" : string.Empty)
                + $" • {_proTelemetryLastPublishUtc.ToLocalTime():HH:mm:ss}\n" + _proTelemetryLastPublishMessage;
        _proTelemetryShareStatus.Text = account + " • " + telemetry + " • " + auto + "\n" + streamStatus + "\n" + publish;
        _proTelemetryShareStatus.ForeColor = _proTelemetryLastPublishOk == false ? UiRed : UiMuted;
    }

    /// <summary>
    /// True only for a snapshot with live telemetry, visible lap times, a lap of at least 10 s with
    /// a positive number, a valid and not invalidated lap, the car out of the pits and garage, and
    /// non-blank track and driver names; null gives false.
    /// </summary>
    private static bool IsShareableTelemetryLap(TelemetrySnapshot s)
    {
        if (s == null)
            return false;
        return s.HasTelemetry &&
               s.ShowLapTimes &&
               s.LapTimeMs >= 10000 &&
               s.LapNumber > 0 &&
               s.ValidLap &&
               !s.LapInvalidated &&
               !s.InPits &&
               !s.InGarageStall &&
               !string.IsNullOrWhiteSpace(s.TrackName) &&
               !string.IsNullOrWhiteSpace(s.DriverName);
    }

    /// <summary>
    /// Needs both a selected completed lap and the latest snapshot, because the snapshot supplies
    /// the session and pilot identity the lap is checked against.
    /// </summary>
    private Task PublishCurrentTelemetryLapAsync(bool manual)
    {
        var lap = GetSelectedLocalTelemetryLap();
        var snapshot = _proTelemetryLatestSnapshot;
        if (lap == null || snapshot == null)
        {
            _proTelemetryLastPublishOk = false;
            _proTelemetryLastPublishMessage = "Sélectionne un tour terminé et vérifié dans la session active.";
            UpdateTelemetrySharePanel();
            return Task.CompletedTask;
        }
        // Source unique : le tour COMPLET et VÉRIFIÉ déjà mémorisé. Ni le tour
        // en direct, ni l'échantillon courant ne sont réinterprétés comme preuve.
        return PublishVerifiedTelemetryLapAsync(lap, snapshot);
    }

    /// <summary>
    /// Publishes a stored lap only if it still belongs to the running session: same game as the
    /// snapshot and the current selection, same session uid, and a pilot uid equal to the one built
    /// from the snapshot. Laps already shared, unverified, under 10 s or with under 20 samples are
    /// refused, then the feed switch and account are checked.
    /// </summary>
    private async Task PublishVerifiedTelemetryLapAsync(TelemetryLocalLap lap, TelemetrySnapshot s)
    {
        // Returns silently while another publish is awaiting the server.
        if (_proTelemetryPublishInProgress)
            return;
        if (!lap.Verified ||
            lap.SharedOnSite ||
            lap.LapTimeMs < 10000 ||
            lap.Samples.Count < 20 ||
            !string.Equals(lap.Game, s.Game, StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(lap.Game, CurrentProSimulatorGame, StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(lap.SessionUid, s.TelemetrySessionUid, StringComparison.Ordinal) ||
            !string.Equals(lap.PilotUid, PayloadHelpers.BuildPilotUid(s), StringComparison.Ordinal))
        {
            _proTelemetryLastPublishOk = false;
            _proTelemetryLastPublishMessage = "Tour ancien, incomplet ou d'une autre session : partage refusé.";
            UpdateTelemetrySharePanel();
            return;
        }
        else if (!chkSendTelemetry.Checked || !_bridge.IsAuthenticated || _bridge.AuthenticatedUserId <= 0)
        {
            _proTelemetryLastPublishOk = false;
            _proTelemetryLastPublishMessage = "Activer Télémétrie et se connecter au compte SRH avant publication.";
            UpdateTelemetrySharePanel();
            return;
        }
        // Identifies the lap being sent; a repeat request for the same lap returns silently while
        // the previous attempt is pending or has succeeded.
        var key = $"{lap.Game}|{lap.SessionUid}|{lap.PilotUid}|{lap.LapNumber}|{lap.LapTimeMs}";
        if (string.Equals(_proTelemetryLastPublishKey, key, StringComparison.Ordinal))
            return;
        _proTelemetryLastPublishKey = key;
        // Set before the await so a second call returns at the first guard; a null result flag
        // means the outcome is not known yet.
        _proTelemetryPublishInProgress = true;
        _proTelemetryLastPublishOk = null;
        _proTelemetryLastPublishMessage = "Vérification du tour terminé sur le serveur...";
        UpdateTelemetrySharePanel();
        // Sends the snapshot together with the stored lap's number and time, and the server
        // replies with the lap it actually recorded.
        var result = await _proTelemetryShareApi.PublishAsync(s, _bridge.AuthenticatedUserId, _bridge.AuthenticatedUser, lap.LapNumber, lap.LapTimeMs);
        // The form may have closed during the await, and BeginInvoke on a disposed form would
        // throw.
        if (IsDisposed)
            return;
        // Result fields and controls are updated only on the UI thread.
        BeginInvoke(new Action(() =>
        {
            _proTelemetryPublishInProgress = false;
            _proTelemetryLastPublishUtc = DateTime.UtcNow;
            _proTelemetryLastPublishOk = result.Ok;
            _proTelemetryLastPublishMessage = result.Message;
            _proTelemetryLastSharedLapId = result.SharedLapId;
            _proTelemetryLastSharedLapNumber = result.LapNumber;
            _proTelemetryLastSharedLapTimeMs = result.LapTimeMs;
            // Marked shared only when the server echoes the exact lap: lap 5 at 92,456 ms
            // confirmed as lap 5 at 92,456 ms is marked, a reply for lap 6 is not.
            if (result.Ok && result.LapNumber == lap.LapNumber && result.LapTimeMs == lap.LapTimeMs)
            {
                MarkTelemetryLapShared(lap, result.SharedLapId);
                RefreshTelemetryOwnLapCombo(selectNewest: false);
                RefreshSharedTelemetryLibraryAsync(force: true);
            }
            else if (result.Ok)
            {
                // Le serveur a confirmé un autre tour que celui affiché : on ne le
                // marque pas comme partagé.
                _proTelemetryLastPublishOk = false;
                _proTelemetryLastPublishMessage = "Le serveur a renvoyé un autre tour/chrono : vérification requise.";
            }
            // Clearing the key lets the user retry the same lap after any non-success.
            if (_proTelemetryLastPublishOk != true)
                _proTelemetryLastPublishKey = string.Empty;
            UpdateTelemetryAnalysisSummary();
            UpdateTelemetrySharePanel();
        }));
    }

    /// <summary>
    /// Lists shared laps for the current game and the track, car and category of the selected lap,
    /// else of the live snapshot; without a track nothing is queried. Unless forced, calls within
    /// 15 seconds of the last fetch are skipped.
    /// </summary>
    private async Task RefreshSharedTelemetryLibraryAsync(bool force = false)
    {
        if (_proTelemetryCompareCombo == null)
            return;
        string requestedGame = CurrentProSimulatorGame;
        var selectedLap = GetSelectedLocalTelemetryLap();
        string circuit = selectedLap?.TrackName ?? _proTelemetryLatestSnapshot?.TrackName ?? string.Empty;
        string car = selectedLap?.VehicleName ?? _proTelemetryLatestSnapshot?.VehicleName ?? string.Empty;
        string category = selectedLap?.VehicleClass ?? _proTelemetryLatestSnapshot?.VehicleClass ?? string.Empty;
        if (string.IsNullOrWhiteSpace(circuit))
            return;
        if (!force)
        {
            var age = DateTime.UtcNow - _proTelemetryLastLibraryFetchUtc;
            if (age.TotalSeconds < 15)
                return;
        }
        // Stamped before the await, so calls made while a query is running are also throttled.
        _proTelemetryLastLibraryFetchUtc = DateTime.UtcNow;
        if (_proTelemetryCompareStatus != null)
            _proTelemetryCompareStatus.Text = "Recherche des tours partagés...";
        var laps = await _proTelemetryShareApi.ListAsync(requestedGame, circuit, car, category, 0, 60);
        if (laps.Count == 0 && !string.IsNullOrWhiteSpace(category))
            laps = await _proTelemetryShareApi.ListAsync(requestedGame, circuit, string.Empty, category, 0, 60);
        int currentUid = _bridge.AuthenticatedUserId;
        // With no signed-in user the id is 0 and no lap is marked as the user's own.
        foreach (var l in laps) l.IsOwnLap = currentUid > 0 && l.UserId == currentUid;
        // Only laps of the requested game are kept, fastest first.
        var ranked = laps.Where(x => string.Equals(x.Game, requestedGame, StringComparison.OrdinalIgnoreCase))
            .OrderBy(x => x.LapTimeMs).ToList();
        // Les tours des autres restent affichables pour comparer. On limite surtout le poids
        // du menu pour éviter les ralentissements quand le circuit a beaucoup de données.
        var sorted = ranked.Where(x => x.IsOwnLap).Take(10)
            .Concat(ranked.Where(x => !x.IsOwnLap).Take(10))
            .OrderBy(x => x.LapTimeMs).ToList();
        if (IsDisposed)
            return;
        BeginInvoke(new Action(() =>
        {
            // Drops the result if the user switched simulator during the request.
            if (requestedGame != CurrentProSimulatorGame)
                return;
            // Unlike the own-lap combo, an open drop-down leaves no pending flag; the next refresh
            // rebuilds it.
            if (_proTelemetryCompareCombo == null || _proTelemetryCompareCombo.IsDisposed || _proTelemetryCompareCombo.DroppedDown)
                return;
            string signature = BuildTelemetryCompareComboSignature(sorted);
            // Identical contents leave the combo and its selection untouched.
            string currentSignature = BuildTelemetryCompareComboSignature(_proTelemetryCompareCombo.Items.OfType<TelemetryShareApiClient.SharedLapInfo>());
            if (string.Equals(signature, currentSignature, StringComparison.Ordinal))
                return;

            // Id 0 means nothing was selected; the selection is restored by Id because the new
            // list holds new objects.
            int previousCompareId = (_proTelemetryCompareCombo.SelectedItem as TelemetryShareApiClient.SharedLapInfo)?.Id ?? 0;
            TelemetryShareApiClient.SharedLapInfo? next = null;
            _proTelemetryCompareCombo.BeginUpdate();
            try
            {
                _proTelemetryCompareCombo.Items.Clear();
                foreach (var lap in sorted)
                    _proTelemetryCompareCombo.Items.Add(lap);
                if (previousCompareId > 0)
                    next = sorted.FirstOrDefault(x => x.Id == previousCompareId);
                if (next != null)
                    _proTelemetryCompareCombo.SelectedItem = next;
                else if (_proTelemetryCompareCombo.Items.Count == 0)
                    _proTelemetryCompareCombo.SelectedIndex = -1;
                else
                    _proTelemetryCompareCombo.SelectedIndex = 0;
            }
            finally
            {
                _proTelemetryCompareCombo.EndUpdate();
            }
        }));
    }

    /// <summary>
    /// Loads the full data of the chosen shared lap; with nothing selected it clears the
    /// comparison, which also disables the compare button through the summary update.
    /// </summary>
    private async Task LoadSelectedSharedTelemetryAsync()
    {
        object? selectedItem = _proTelemetryCompareCombo?.SelectedItem;
        var info = selectedItem as TelemetryShareApiClient.SharedLapInfo;
        if (info == null)
        {
            _proTelemetryComparison = null;
            UpdateTelemetryAnalysisSummary();
            return;
        }
        if (_proTelemetryCompareStatus != null)
            _proTelemetryCompareStatus.Text = $"Chargement {info.LapTime} • {info.DriverName}...";
        string requestedGame = CurrentProSimulatorGame;
        // The result may be null, which is reported in the status label below.
        var data = await _proTelemetryShareApi.GetAsync(info.Id, requestedGame);
        if (IsDisposed)
            return;
        BeginInvoke(new Action(() =>
        {
            if (requestedGame != CurrentProSimulatorGame)
                return;
            // Ignore une réponse arrivée après un changement simulateur ou de sélection.
            var currentCompare = _proTelemetryCompareCombo?.SelectedItem as TelemetryShareApiClient.SharedLapInfo;
            if (currentCompare == null || currentCompare.Id != info.Id)
                return;
            // Assigned even when null, so a failed load replaces any earlier comparison.
            _proTelemetryComparison = data;
            if (_proTelemetryCompareStatus != null)
            {
                _proTelemetryCompareStatus.Text = data == null
                    ? "Impossible de charger ce tour."
                    : $"Prêt : {data.LapTime} • {data.DriverName} • {data.CarName} • piste {data.TrackTempC:0.0}°C";
            }
            UpdateTelemetryAnalysisSummary();
        }));
    }

    /// <summary>
    /// Opens the comparison window only when an own lap is selected and the loaded shared lap has
    /// the same game and circuit, compared case-insensitively, with the own lap also from the
    /// current game.
    /// </summary>
    private void OpenOwnProAdvancedComparison()
    {
        var ownLap = GetSelectedLocalTelemetryLap();
        if (ownLap == null)
        {
            if (_proTelemetryCompareStatus != null)
                _proTelemetryCompareStatus.Text = "Sélectionne d'abord un de tes tours terminés.";
            return;
        }
        if (_proTelemetryComparison == null ||
            !string.Equals(ownLap.Game, CurrentProSimulatorGame, StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(_proTelemetryComparison.Game, ownLap.Game, StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(_proTelemetryComparison.CircuitName, ownLap.TrackName, StringComparison.OrdinalIgnoreCase))
        {
            if (_proTelemetryCompareStatus != null)
                _proTelemetryCompareStatus.Text = "Comparaison impossible : simulateur ou circuit différent.";
            return;
        }
        try
        {
            var win = new TelemetryComparisonForm(ownLap, _proTelemetryComparison);
            // Shown modeless and owned by this form; construction errors are reported in the
            // status label instead of propagating.
            win.Show(this);
        }
        catch (Exception ex)
        {
            if (_proTelemetryCompareStatus != null)
                _proTelemetryCompareStatus.Text = "Ouverture comparaison impossible : " + ex.Message;
        }
    }
}
