using TalvaVik.Models;
using TalvaVik.Overlay;
using TalvaVik.Rf2;
using TalvaVik.Services;

namespace TalvaVik;

public partial class MainForm : Form
{
    private static readonly HttpClient Rf2RestProbe = new() { Timeout = TimeSpan.FromSeconds(2) };
    private Rf2HiddenControlHost? _rf2HiddenControlHost;
    /// <summary>Last replay state seen by the stinger; null until the first reading after a reset.</summary>
    private bool? _rf2ReplayStingerLastState;

    private void ProcessRf2NativeAutomation(TelemetrySnapshot s) => DispatchRf2NativeAutomationAsync(s);

    /// <summary>
    /// Turns the automation on only for a detected rF2 in confirmed spectator mode. Otherwise it waits
    /// up to 20 s for spectator mode (DispatchRf2NativeAutomationAsync finishes or cancels the wait).
    /// A second request while the replay state is being read is run again once the first ends.
    /// </summary>
    private async Task EnableRf2NativeAutomationAsync()
    {
        if (_rf2AutoEnablePending) { _rf2AutoRestartRequested = true; return; }
        _rf2AutoEnablePending = true;
        try
        {
            do
            {
                _rf2AutoRestartRequested = false;
                if (_rf2AutoToggle is not null && !_rf2AutoToggle.Checked) return;
                if (CurrentProSimulatorGame != "rf2" || !_bridge.IsRf2ProcessDetected)
                {
                    SetRf2AutoToggleSilently(false);
                    if (_rf2AutoStatus is not null) _rf2AutoStatus.Text = "AUTO rF2 : rFactor 2 non detecte (aucune commande envoyee)";
                    Log("RF2_NATIVE_AUTO refused: rF2 not detected");
                    return;
                }
                if (!_bridge.Rf2NativeOverlaySpectatorSafe)
                {
                    _rf2AutoWaitingForSpectator = true;
                    _rf2AutoWaitSinceUtc = DateTime.UtcNow;
                    if (_rf2AutoStatus is not null) _rf2AutoStatus.Text = "AUTO rF2 : attente du mode spectateur (20 s max)";
                    return;
                }
                SetRf2NativeAutomation(true);
                var epoch = _rf2AutoEpoch;
                // The first replay reading is the stinger's baseline: entering automation during a
                // replay plays nothing.
                var replay = await _rf2Control.ReplayActiveAsync();
                if (epoch != _rf2AutoEpoch || !_settings.Rf2NativeBroadcastAutoEnabled) continue;
                _rf2AutoConfirmedReplay = replay;
                _rf2AutoLastReplayCheck = DateTime.UtcNow;
                ObserveRf2ReplayForBridgeStinger(replay);
            }
            while (_rf2AutoRestartRequested);
        }
        finally { _rf2AutoEnablePending = false; }
    }

    /// <summary>
    /// Runs after SetRf2NativeAutomation(false): removes a multiclass layout the automation left on
    /// screen, then clears the planner and the stinger.
    /// </summary>
    private async Task DisableRf2NativeAutomationAsync()
    {
        var epoch = _rf2AutoEpoch;
        if (_rf2AutoPlanner.IsMultiClassShowing)
        {
            var (ok, detail) = await EnsureRf2HiddenControlHost().RunCommandAsync("multiclassoff", () => epoch == _rf2AutoEpoch);
            Log($"RF2_NATIVE_AUTO_OFF command=multiclassoff sent={ok} detail={detail}");
        }
        if (epoch != _rf2AutoEpoch || _settings.Rf2NativeBroadcastAutoEnabled) return;
        _rf2AutoPlanner.Reset();
        ResetRf2ReplayStinger();
    }

    private void SetRf2NativeAutomation(bool enabled)
    {
        _rf2AutoEpoch++;
        _rf2AutoWaitingForSpectator = false;
        _rf2AutoWaitSinceUtc = DateTime.MinValue;
        if (enabled)
        {
            _rf2AutoPlanner.Reset();
            ResetRf2ReplayStinger();
            _rf2AutoConfirmedReplay = null;
            _rf2AutoLastEval = _rf2AutoLastReplayCheck = DateTime.MinValue;
        }
        _settings.Rf2NativeBroadcastAutoEnabled = enabled;
        SettingsService.Save(_settings);
        SetRf2AutoToggleSilently(enabled);
        if (_rf2AutoStatus is not null) _rf2AutoStatus.Text = enabled ? "AUTO rF2 : ON · options EVENT / grille · Tower + Timing / battles / onboard" : "AUTO rF2 : OFF · boutons manuels disponibles";
        Log("RF2_NATIVE_AUTO " + (enabled ? "ON" : "OFF"));
    }

    /// <summary>Sets the automation box without running its CheckedChanged handler.</summary>
    private void SetRf2AutoToggleSilently(bool value)
    {
        if (_rf2AutoToggle is null || _rf2AutoToggle.IsDisposed || _rf2AutoToggle.Checked == value) return;
        _rf2AutoUiSynchronizing = true;
        try { _rf2AutoToggle.Checked = value; }
        finally { _rf2AutoUiSynchronizing = false; }
    }

    /// <summary>Saves an option; the running planner reads it on the next evaluation.</summary>
    private void Rf2NativeAutomationOptionChanged()
    {
        SettingsService.Save(_settings);
        if (_settings.Rf2NativeBroadcastAutoEnabled) _rf2AutoLastEval = DateTime.MinValue;
    }

    private async Task SendRf2NativeOverlayCommandAsync(string command)
    {
        var (ok, detail) = await EnsureRf2HiddenControlHost().RunCommandAsync(command, () => !IsDisposed);
        Log($"RF2_NATIVE_COMMAND command={command} sent={ok} detail={detail}");
        if (_rf2AutoStatus is not null) _rf2AutoStatus.Text = $"rF2 {command} : {(ok ? "envoye" : "non envoye")} · {detail}";
    }

    private async Task TestRf2NativeOverlayConnectionAsync()
    {
        string result;
        try
        {
            using var response = await Rf2RestProbe.GetAsync("http://127.0.0.1:5397/rest/watch/sessionInfo");
            result = response.IsSuccessStatusCode
                ? "REST rF2 localhost:5397 : OK (sessionInfo repond)"
                : "REST rF2 localhost:5397 : HTTP " + (int)response.StatusCode;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            result = "REST rF2 localhost:5397 : aucune reponse (" + ex.GetType().Name + ")";
        }
        Log("RF2_REST_TEST " + result);
        if (!IsDisposed) MessageBox.Show(this, result, "rFactor 2", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    private void ShowRf2NativeBroadcastCenter()
    {
        if (_rf2NativeBroadcastCenter is null || _rf2NativeBroadcastCenter.IsDisposed)
        {
            _rf2NativeBroadcastCenter = new Rf2NativeBroadcastCenterForm();
            _rf2NativeBroadcastCenter.FormClosed += (_, _) => _rf2NativeBroadcastCenter = null;
            _rf2NativeBroadcastCenter.Show(this);
        }
        _rf2NativeBroadcastCenter.Activate();
    }

    private Rf2HiddenControlHost EnsureRf2HiddenControlHost() => _rf2HiddenControlHost ??= new Rf2HiddenControlHost(Log);

    private void ResetRf2ReplayStinger()
    {
        _rf2ReplayStingerLastState = null;
        if (_rf2ReplayStinger is { IsDisposed: false, Visible: true }) _rf2ReplayStinger.Hide();
    }

    /// <summary>
    /// Plays the Bridge REPLAY / LIVE stinger on each confirmed change of the rF2 replay state. An
    /// unknown reading changes nothing; the first reading only sets the baseline.
    /// </summary>
    private void ObserveRf2ReplayForBridgeStinger(bool? replayActive)
    {
        if (replayActive is null) return;
        var previous = _rf2ReplayStingerLastState;
        _rf2ReplayStingerLastState = replayActive;
        if (previous is null || previous == replayActive || !_settings.Rf2NativeBroadcastAutoReplayTransition) return;
        if (_rf2ReplayStinger is null || _rf2ReplayStinger.IsDisposed) _rf2ReplayStinger = new ReplayStingerForm();
        _rf2ReplayStinger.Play(replayActive.Value);
        Log("RF2_REPLAY_STINGER " + (replayActive.Value ? "REPLAY" : "LIVE"));
    }
}
