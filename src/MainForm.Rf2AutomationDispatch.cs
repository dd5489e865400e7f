/*
 * Runs one step of the automatic rf2 broadcast camera control for a telemetry snapshot. It first
 * settles any pending wait for spectator mode. It then checks settings, process detection, game id
 * and spectator safety, limits evaluation to once per second, and asks the planner for the next
 * command. Battle focus commands go to the control client and all others run through a hidden
 * control host. The epoch is captured before the first await and rechecked after each one, so
 * results from a stopped or restarted automation are discarded, and a busy flag keeps runs from
 * overlapping.
 */
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows.Forms;
using TalvaVik.Models;
using TalvaVik.Providers;
using TalvaVik.Services;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace TalvaVik;

public partial class MainForm : Form
{
    private async void DispatchRf2NativeAutomationAsync(TelemetrySnapshot snapshot)
    {
        // This branch covers the case where auto was requested but the setting is not yet on: it
        // cancels the wait, enables automation once spectator mode is confirmed, or gives up after
        // a timeout.
        if (_rf2AutoWaitingForSpectator && !_settings.Rf2NativeBroadcastAutoEnabled)
        {
            // An unchecked toggle, another active game or no detected rf2 process ends the wait
            // without any status message.
            if (_rf2AutoToggle?.Checked != true || CurrentProSimulatorGame != "rf2" || !_bridge.IsRf2ProcessDetected)
            {
                _rf2AutoWaitingForSpectator = false;
                _rf2AutoWaitSinceUtc = DateTime.MinValue;
                return;
            }
            if (_bridge.Rf2NativeOverlaySpectatorSafe)
            {
                _rf2AutoWaitingForSpectator = false;
                _rf2AutoWaitSinceUtc = DateTime.MinValue;
                EnableRf2NativeAutomationAsync();
                return;
            }
            // A wait whose start time is still MinValue never times out. For example, with a wait
            // started at 10:00:00, a call at 10:00:21 is 21 s > 20 s, so the toggle is unchecked
            // and no command is sent.
            if (_rf2AutoWaitSinceUtc != DateTime.MinValue && DateTime.UtcNow - _rf2AutoWaitSinceUtc > TimeSpan.FromSeconds(20))
            {
                _rf2AutoWaitingForSpectator = false;
                _rf2AutoWaitSinceUtc = DateTime.MinValue;
                SetRf2AutoToggleSilently(false);
                if (_rf2AutoStatus is not null) _rf2AutoStatus.Text = "AUTO rF2 : mode spectateur non confirme sous 20 s (aucune commande envoyee)";
            }
            return;
        }
        if (!_settings.Rf2NativeBroadcastAutoEnabled || !_bridge.IsRf2ProcessDetected || CurrentProSimulatorGame != "rf2") return;
        if (!string.Equals(snapshot.Game, "rf2", StringComparison.OrdinalIgnoreCase)) return;
        if (!_bridge.Rf2NativeOverlaySpectatorSafe)
        {
            if (_rf2AutoStatus is not null) _rf2AutoStatus.Text = "AUTO rF2 : pause · pilote en piste ou statut inconnu";
            return;
        }
        // For example, a snapshot arriving 0.4 s after the last evaluation is skipped, as is any
        // snapshot arriving while a command is still running.
        if (_rf2AutoCommandBusy || DateTime.UtcNow - _rf2AutoLastEval < TimeSpan.FromSeconds(1))
            return;

        _rf2AutoCommandBusy = true;
        _rf2AutoLastEval = DateTime.UtcNow;
        // Later code compares against this copy to detect that automation was reset during an
        // await.
        var myEpoch = _rf2AutoEpoch;
        string? nextCommand = null;
        try
        {
            // The replay state is polled at most every 1.5 s, and the cached value is reused
            // between polls.
            if (DateTime.UtcNow - _rf2AutoLastReplayCheck >= TimeSpan.FromMilliseconds(1500))
            {
                _rf2AutoLastReplayCheck = DateTime.UtcNow;
                _rf2AutoConfirmedReplay = await _rf2Control.ReplayActiveAsync();
                if (myEpoch == _rf2AutoEpoch && _settings.Rf2NativeBroadcastAutoEnabled)
                    ObserveRf2ReplayForBridgeStinger(_rf2AutoConfirmedReplay);
            }
            // Settings and spectator state may have changed during the await, so they are checked
            // again before planning.
            if (myEpoch != _rf2AutoEpoch || !_settings.Rf2NativeBroadcastAutoEnabled || !_bridge.IsRf2ProcessDetected || !_bridge.Rf2NativeOverlaySpectatorSafe)
                return;
            nextCommand = _rf2AutoPlanner.Next(snapshot, _settings, DateTime.UtcNow, _rf2AutoConfirmedReplay);
            if (nextCommand is null)
            {
                if (_rf2AutoStatus is not null) _rf2AutoStatus.Text = $"AUTO rF2 : {_rf2AutoPlanner.LastDecision}";
                return;
            }
            // Focus natif (CameraControl) — pas le bouton Battle click Broadcast.
            if (nextCommand.StartsWith("battlefocus:", StringComparison.Ordinal))
            {
                var parts = nextCommand.Split(':');
                var focusSlot = -1;
                // The expected form is battlefocus:<slot>:battle or battlefocus:<slot>:extended.
                // For example, battlefocus:3:battle focuses slot 3, while battlefocus:-1:battle or
                // a two-part string is rejected without calling the client.
                var validFocus = parts.Length == 3 && int.TryParse(parts[1], out focusSlot) && focusSlot >= 0 && parts[2] is "battle" or "extended";
                (bool ok, string detail) result;
                if (validFocus)
                    result = await _rf2Control.FocusSlotAsync(focusSlot);
                else
                    result = (false, "rf2_invalid_battle_focus");
                if (myEpoch != _rf2AutoEpoch || !_settings.Rf2NativeBroadcastAutoEnabled) return;
                // The outcome is fed back to the planner, which updates LastDecision for the
                // status line.
                _rf2AutoPlanner.Record(nextCommand, result.ok, DateTime.UtcNow, result.detail);
                Log($"RF2_BATTLE_FOCUS slot={(validFocus ? parts[1] : "invalid")} ok={result.ok} detail={result.detail}");
                if (_rf2AutoStatus is not null) _rf2AutoStatus.Text = $"AUTO rF2 : {_rf2AutoPlanner.LastDecision}";
                return;
            }
            var hostResult = EnsureRf2HiddenControlHost();
            if (myEpoch != _rf2AutoEpoch || !_settings.Rf2NativeBroadcastAutoEnabled || !_bridge.IsRf2ProcessDetected || !_bridge.Rf2NativeOverlaySpectatorSafe)
                return;
            // The host receives a predicate so it can check, while the command is running, whether
            // this run is still current.
            var result2 = await hostResult.RunCommandAsync(nextCommand, () => myEpoch == _rf2AutoEpoch && _settings.Rf2NativeBroadcastAutoEnabled);
            if (myEpoch != _rf2AutoEpoch || !_settings.Rf2NativeBroadcastAutoEnabled) return;
            _rf2AutoPlanner.Record(nextCommand, result2.Item1, DateTime.UtcNow, result2.Item2);
            if (_rf2AutoStatus is not null) _rf2AutoStatus.Text = $"AUTO rF2 : {_rf2AutoPlanner.LastDecision}";
            Log($"RF2_NATIVE_AUTO command={nextCommand} sent={result2.Item1} detail={result2.Item2} focus={snapshot.Rf2OverlayFocusSlotId} trackMeters={snapshot.Rf2TrackLengthMeters} cars={snapshot.RaceLiveEntries?.Count ?? 0}");
            if (!result2.Item1 && result2.Item2.StartsWith("BATTLE_NATIVE_DISABLED", StringComparison.Ordinal))
                Log("RF2_BATTLE_DIAGNOSTIC native_button_disabled; ensure race GREEN, camera focus, nearby duel; no false click");
        }
        catch (Exception ex)
        {
            if (myEpoch == _rf2AutoEpoch)
            {
                // A command that threw is recorded as failed with an empty detail. Errors from a
                // stale epoch are ignored entirely.
                if (nextCommand != null) _rf2AutoPlanner.Record(nextCommand, false, DateTime.UtcNow, "");
                Log($"RF2_NATIVE_AUTO_ERROR {ex.Message}");
                if (_rf2AutoStatus is not null) _rf2AutoStatus.Text = $"AUTO rF2 : erreur · {ex.GetType().Name}";
            }
        }
        finally { _rf2AutoCommandBusy = false; }
    }
}
