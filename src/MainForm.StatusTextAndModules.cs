/*
 * Turns telemetry snapshots and bridge permission data into the text and colors of the main form's
 * labels. It also keeps the module checkboxes, the bridge's send switches and the saved settings
 * in step with the user's role. Static helpers format times, wind, percentages and flags and pick
 * colors, showing a dash or "--" for missing or invalid values. ApplyModulePermissionsToUi
 * reshapes the checkboxes under the _applyingPermissions guard and then pushes the final state to
 * the bridge through ApplyModuleSwitchesToBridge. Log may be called from any thread and moves
 * itself onto the UI thread before touching the log box.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using TalvaVik.Models;
using TalvaVik.Bridge;

namespace TalvaVik;

public partial class MainForm : Form
{
    /// <summary>
    /// Resets every status label to a locked placeholder for when the bridge has no credentials.
    /// The live/replay badge goes back to its LIVE look, so no replay state from an earlier
    /// snapshot lingers.
    /// </summary>
    private void ShowLockedBridgeState()
    {
        lblGameStatusValue.Text = "Connexion au site requise";
        lblGameStatusValue.ForeColor = Color.FromArgb(255, 193, 7);
        lblRaceLiveValue.Text = "Verrouillé";
        lblRaceLiveValue.ForeColor = Color.FromArgb(255, 193, 7);
        lblRaceLiveMsgValue.Text = "Connecte tes identifiants";
        lblTelemetryLinkValue.Text = "Verrouillé";
        lblTelemetryLinkValue.ForeColor = Color.FromArgb(255, 193, 7);
        lblTelemetryMsgValue.Text = "Connecte tes identifiants";
        lblSiteValue.Text = "Connexion requise";
        lblSiteValue.ForeColor = Color.FromArgb(255, 193, 7);
        lblUploadValue.Text = "Bridge verrouillé";
        lblSourceValue.Text = "-";
        lblGameValue.Text = "-";
        lblServerValue.Text = "-";
        lblRealtimeValue.Text = "-";
        lblTrackValue.Text = "-";
        lblSessionValue.Text = "-";
        lblFlagValue.Text = "-";
        lblRaceStatusValue.Text = "-";
        lblStreamAutoStatusValue.Text = "Verrouillé";
        lblStreamAutoStatusValue.ForeColor = Color.FromArgb(255, 193, 7);
        lblLiveReplayBlock.Text = "LIVE";
        lblLiveReplayBlock.ForeColor = Color.FromArgb(16, 255, 124);
        lblLiveReplayBlock.BackColor = Color.FromArgb(20, 0, 80, 34);
        lblStreamAutoReasonValue.Text = "Connexion requise";
        lblStreamAutoReasonValue.ForeColor = Color.FromArgb(255, 193, 7);
        lblStreamAutoTargetValue.Text = "-";
        lblStreamAutoTargetValue.ForeColor = Color.FromArgb(210, 210, 218);
        lblStreamAutoResultValue.Text = "-";
        lblStreamAutoResultValue.ForeColor = Color.FromArgb(210, 210, 218);
        lblDriverValue.Text = "-";
        lblTeamValue.Text = "-";
        lblCarDisplayValue.Text = "-";
        lblCarValue.Text = "-";
        lblModelValue.Text = "-";
        lblClassValue.Text = "-";
        lblCarNumberValue.Text = "-";
        lblPositionValue.Text = "-";
        lblLapNumberValue.Text = "-";
        lblCurrentSectorValue.Text = "-";
        lblHasTelemetryValue.Text = "-";
    }

    /// <summary>
    /// Refreshes the live/replay badge and the automatic stream labels from one snapshot. Replay
    /// takes priority over every status text: in replay, the status, reason and result labels copy
    /// the badge's current foreground color, so they blink with it.
    /// </summary>
    private void UpdateStreamAutoStatus(TelemetrySnapshot s)
    {
        var isReplayMode = IsReplayMode(s);
        // The flash follows the wall clock's milliseconds, and flashOn is true for the first half
        // of each second. A call at hh:mm:03.250 gives white text and one at hh:mm:03.750 gives
        // the other replay color, so the badge only alternates as often as this method is called.
        var flashOn = isReplayMode && (DateTime.UtcNow.Millisecond < 500);

        lblLiveReplayBlock.Text = isReplayMode ? "● REPLAY" : "● LIVE";
        lblLiveReplayBlock.ForeColor = isReplayMode
            ? (flashOn ? Color.White : Color.FromArgb(255, 214, 10))
            : Color.FromArgb(16, 255, 124);
        lblLiveReplayBlock.BackColor = isReplayMode
            ? (flashOn ? Color.FromArgb(230, 190, 0, 0) : Color.FromArgb(230, 96, 42, 0))
            : Color.FromArgb(28, 0, 86, 38);

        lblStreamAutoStatusValue.Text = isReplayMode ? "REPLAY" : Safe(s.StreamAutoStatus);
        lblStreamAutoReasonValue.Text = Safe(s.StreamAutoGarage);
        lblStreamAutoTargetValue.Text = Safe(s.StreamAutoTarget);
        lblStreamAutoResultValue.Text = Safe(s.StreamAutoLastResult);

        if (isReplayMode)
        {
            // These copies must come after the badge colors above are set, or they would pick up
            // the previous call's color.
            lblStreamAutoStatusValue.ForeColor = lblLiveReplayBlock.ForeColor;
            lblStreamAutoReasonValue.ForeColor = lblLiveReplayBlock.ForeColor;
            lblStreamAutoResultValue.ForeColor = lblLiveReplayBlock.ForeColor;
        }
        else if (string.Equals(s.StreamAutoStatus, "ACTIF", StringComparison.OrdinalIgnoreCase))
        {
            lblStreamAutoStatusValue.ForeColor = Color.FromArgb(32, 227, 132);
            lblStreamAutoReasonValue.ForeColor = Color.FromArgb(32, 227, 132);
        }
        else if (string.Equals(s.StreamAutoStatus, "BLOQUÉ", StringComparison.OrdinalIgnoreCase))
        {
            lblStreamAutoStatusValue.ForeColor = Color.FromArgb(255, 82, 82);
            lblStreamAutoReasonValue.ForeColor = Color.FromArgb(255, 82, 82);
        }
        else if (string.Equals(s.StreamAutoStatus, "Verrouillé", StringComparison.OrdinalIgnoreCase))
        {
            lblStreamAutoStatusValue.ForeColor = Color.FromArgb(255, 193, 7);
            lblStreamAutoReasonValue.ForeColor = Color.FromArgb(255, 193, 7);
        }
        else
        {
            lblStreamAutoStatusValue.ForeColor = Color.FromArgb(210, 210, 218);
            // In the fallback, the reason label's color follows whether the car is in its garage
            // stall, using BoolColor's on/off colors.
            lblStreamAutoReasonValue.ForeColor = BoolColor(s.InGarageStall);
        }

        lblStreamAutoTargetValue.ForeColor = Color.FromArgb(225, 231, 242);
        // In replay the result label keeps the badge color set above. Otherwise it turns red when
        // the last result contains "échec" in any case.
        if (!isReplayMode)
        {
            lblStreamAutoResultValue.ForeColor = s.StreamAutoLastResult.Contains("échec", StringComparison.OrdinalIgnoreCase) ? Color.FromArgb(255, 82, 82) : Color.FromArgb(210, 210, 218);
        }
    }
    /// <summary>
    /// Replay is detected either by the explicit flag or by the status text being "REPLAY", so
    /// either source alone is enough.
    /// </summary>
    private static bool IsReplayMode(TelemetrySnapshot s)
    {
        if (s.StreamAutoReplayActive) return true;
        return string.Equals(s.StreamAutoStatus, "REPLAY", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Picks one race status text: a player status other than OK comes first, then the flag state,
    /// then "OK". For example, PlayerStatus "DNF" with FlagState "YEL" gives "DNF", PlayerStatus
    /// "ok" with "YEL" gives "YEL", and both blank gives "OK".
    /// </summary>
    private static string GetRaceStatusText(TelemetrySnapshot s)
    {
        if (!string.IsNullOrWhiteSpace(s.PlayerStatus) && !string.Equals(s.PlayerStatus, "OK", StringComparison.OrdinalIgnoreCase))
            return s.PlayerStatus;
        if (!string.IsNullOrWhiteSpace(s.FlagState))
            return s.FlagState;
        return "OK";
    }

    /// <summary>
    /// Null, empty or whitespace strings become a dash, so labels never show blank.
    /// </summary>
    private static string Safe(string value) => string.IsNullOrWhiteSpace(value) ? "-" : value;
    private static string SafeInt(int value) => value.ToString();
    /// <summary>
    /// Zero and negative numbers show as a dash instead of a value.
    /// </summary>
    private static string PositiveOrDash(int value) => value <= 0 ? "-" : value.ToString();
    private static string YesNo(bool value) => value ? "Oui" : "Non";

    private static Color BoolColor(bool value) => value ? Color.FromArgb(32, 227, 132) : Color.FromArgb(210, 210, 218);

    /// <summary>
    /// Splits a millisecond count into minutes, two-digit seconds and three-digit milliseconds:
    /// 83456 ms is 1 min, 23 s and 456 ms, shown as "1:23.456". Minutes are not capped, so 3600000
    /// shows as "60:00.000".
    /// </summary>
    internal static string FormatMs(int totalMs)
    {
        var minutes = totalMs / 60000;
        var seconds = (totalMs % 60000) / 1000;
        var ms = totalMs % 1000;
        return $"{minutes}:{seconds:00}.{ms:000}";
    }
    /// <summary>
    /// Zero, negative, NaN and infinite values all show as a dash. Other values get three decimals
    /// and an "s" suffix, so 1.23456 gives "1.235s", with the decimal sign taken from the current
    /// culture.
    /// </summary>
    private static string FormatSecondsOrDash(double seconds)
    {
        if (seconds <= 0 || double.IsNaN(seconds) || double.IsInfinity(seconds)) return "-";
        return $"{seconds:F3}s";
    }

    /// <summary>
    /// Only speeds above 0 and up to 350 km/h are shown; anything else, including 0 for calm air,
    /// shows as "--".
    /// </summary>
    private static string FormatWindSpeed(double kph)
    {
        if (double.IsNaN(kph) || double.IsInfinity(kph) || kph <= 0.0 || kph > 350.0) return "--";
        return $"{kph:F1} km/h";
    }

    private static string FormatWindDirection(double kph, double deg)
    {
        // The direction is hidden whenever FormatWindSpeed would hide the speed, so the two labels
        // appear and disappear together.
        if (double.IsNaN(kph) || double.IsInfinity(kph) || kph <= 0.0 || kph > 350.0) return "--";
        if (double.IsNaN(deg) || double.IsInfinity(deg)) return "--";
        // The C# remainder keeps the sign, so -90 % 360 is -90 and the next line lifts it to 270.
        // A value of 725 becomes 5.
        deg %= 360.0;
        if (deg < 0) deg += 360.0;
        return $"{deg:F0}°";
    }

    /// <summary>
    /// Uses the same speed range as the other wind helpers. Either vector component above 0.01 in
    /// size shows the X/Z vector; otherwise the REST weather text is returned.
    /// </summary>
    private static string FormatWindSource(double kph, double x, double z)
    {
        if (double.IsNaN(kph) || double.IsInfinity(kph) || kph <= 0.0 || kph > 350.0) return "REST/shared memory en attente";
        if (Math.Abs(x) > 0.01 || Math.Abs(z) > 0.01) return $"vecteur X {x:F2} / Z {z:F2}";
        return "REST météo";
    }

    /// <summary>
    /// Expects a fraction, not a percentage: 0.456 becomes "46%".
    /// </summary>
    private static string PercentText(double value)
    {
        if (double.IsNaN(value) || double.IsInfinity(value)) return "--";
        return $"{value * 100.0:F0}%";
    }

    /// <summary>
    /// Treats the value as seconds since midnight, rounded to the nearest second. Hours wrap at 24,
    /// so 90061 s gives "01:01:01".
    /// </summary>
    private static string FormatTimeOfDay(double value)
    {
        if (value <= 0 || double.IsNaN(value) || double.IsInfinity(value)) return "-";
        var total = (int)Math.Round(value);
        var hours = (total / 3600) % 24;
        var minutes = (total % 3600) / 60;
        var seconds = total % 60;
        return $"{hours:00}:{minutes:00}:{seconds:00}";
    }

    /// <summary>
    /// Unlike FormatTimeOfDay, hours are not wrapped and are left out when zero: 75 s gives "1:15"
    /// and 3725 s gives "1:02:05".
    /// </summary>
    private static string FormatDurationFromSeconds(double value)
    {
        if (value <= 0 || double.IsNaN(value) || double.IsInfinity(value)) return "-";
        var total = (int)Math.Round(value);
        var hours = total / 3600;
        var minutes = (total % 3600) / 60;
        var seconds = total % 60;
        if (hours <= 0) return $"{minutes}:{seconds:00}";
        return $"{hours}:{minutes:00}:{seconds:00}";
    }

    /// <summary>
    /// Codes are trimmed and upper-cased before matching, so " grn " shows as "FEU VERT". Null or
    /// blank gives a dash, and unknown codes are shown in their upper-cased form.
    /// </summary>
    private static string FormatFlag(string flag)
    {
        var value = (flag ?? string.Empty).Trim().ToUpperInvariant();
        return value switch
        {
            "GRN" => "FEU VERT",
            "YEL" => "DRAPEAU JAUNE",
            "CHK" => "DAMIER",
            "SC" => "SAFETY CAR",
            "" => "—",
            _ => value
        };
    }

    /// <summary>
    /// Uses the same normalization as FormatFlag, so the text and color always refer to the same
    /// code; unknown codes get white.
    /// </summary>
    private static Color GetFlagColor(string flag)
    {
        return (flag ?? string.Empty).Trim().ToUpperInvariant() switch
        {
            "GRN" => Color.FromArgb(32, 227, 132),
            "YEL" => Color.FromArgb(255, 210, 64),
            "CHK" => Color.FromArgb(240, 240, 240),
            "SC" => Color.FromArgb(80, 170, 255),
            _ => Color.White
        };
    }

    /// <summary>
    /// Accepts both player status codes and flag codes, so a value from GetRaceStatusText can be
    /// colored whichever source it came from.
    /// </summary>
    private static Color GetStatusColor(string status)
    {
        return (status ?? string.Empty).Trim().ToUpperInvariant() switch
        {
            "DQ" => Color.FromArgb(255, 82, 82),
            "DNF" => Color.FromArgb(255, 120, 120),
            "DT" => Color.FromArgb(255, 180, 0),
            "SC" => Color.FromArgb(80, 170, 255),
            "YEL" => Color.FromArgb(255, 210, 64),
            "GRN" => Color.FromArgb(32, 227, 132),
            "CHK" => Color.FromArgb(240, 240, 240),
            _ => Color.White
        };
    }

    /// <summary>
    /// Lower-cases before matching, so "Connecté" and "CONNECTÉ" both match. Every other state,
    /// including null or empty, gets the third color.
    /// </summary>
    private static Color GetLinkColor(string state)
    {
        return (state ?? string.Empty).Trim().ToLowerInvariant() switch
        {
            "connecté" => Color.FromArgb(32, 227, 132),
            "erreur" => Color.FromArgb(255, 82, 82),
            _ => Color.FromArgb(230, 190, 80)
        };
    }

    /// <summary>
    /// Both the role and the mode label are searched, ignoring case, for any of three super-user
    /// spellings as a substring. A null permissions object counts as not super-admin.
    /// </summary>
    private static bool HasSuperAdminRole(BridgeModulePermissions permissions)
    {
        var role = (permissions?.ActiveRole ?? string.Empty).Trim();
        var mode = (permissions?.ModeLabel ?? string.Empty).Trim();
        return role.Contains("SUPERADMIN", StringComparison.OrdinalIgnoreCase)
            || role.Contains("SUPERUSER", StringComparison.OrdinalIgnoreCase)
            || role.Contains("SUPER_USER", StringComparison.OrdinalIgnoreCase)
            || mode.Contains("SUPERADMIN", StringComparison.OrdinalIgnoreCase)
            || mode.Contains("SUPERUSER", StringComparison.OrdinalIgnoreCase)
            || mode.Contains("SUPER_USER", StringComparison.OrdinalIgnoreCase);
    }

    private void ApplySuperAdminDashboardVisibility()
    {
        // The dashboard extras need both a signed-in bridge and a super-admin role, so calling
        // this after sign-out hides them again.
        var visible = _bridge.IsAuthenticated && HasSuperAdminRole(_modulePermissions);
        foreach (var control in _superAdminOnlyDashboardControls)
            control.Visible = visible;
    }

    /// <summary>
    /// Copies checkbox state into the settings object, hands two folder paths to the bridge and
    /// saves. The _initializingSettings check stops checkbox events raised while settings are
    /// loading from writing half-loaded state back.
    /// </summary>
    private void SaveSettings()
    {
        if (_initializingSettings)
            return;

        StoreAuthenticationIntoSettings();
        _settings.StartWithWindows = chkStartup.Checked;
        _settings.StartMinimized = chkStartMinimized.Checked;
        // Auto upload is stored as on for any signed-in non-super-admin, whatever the checkbox
        // says. Only a super-admin or a signed-out user can store it as off.
        _settings.AutoUploadEnabled = (_bridge.IsAuthenticated && !HasSuperAdminRole(_modulePermissions)) || chkAutoUpload.Checked;
        _settings.AutoStreamEnabled = chkAutoStream.Checked;
        _settings.BroadcastReplayEnabled = chkBroadcastReplay.Checked;
        // Only a signed-in super-admin's publish choices are kept; for everyone else, each publish
        // flag below is stored as true.
        var saveSuperAdminPublishChoices = _bridge.IsAuthenticated && HasSuperAdminRole(_modulePermissions);
        _settings.SendRaceLiveEnabled = saveSuperAdminPublishChoices ? chkSendRaceLive.Checked : true;
        _settings.SendTrackMapEnabled = saveSuperAdminPublishChoices ? chkSendTrackMap.Checked : true;
        _settings.SendTelemetryEnabled = saveSuperAdminPublishChoices ? chkSendTelemetry.Checked : true;
        _settings.SendHotlapsEnabled = saveSuperAdminPublishChoices ? chkSendHotlaps.Checked : true;
        _settings.SendRestSnapshotEnabled = saveSuperAdminPublishChoices ? chkSendRest.Checked : true;
        _settings.RestEnrichmentEnabled = saveSuperAdminPublishChoices ? chkRestEnrich.Checked : true;
        _settings.RaceControlPollingEnabled = saveSuperAdminPublishChoices ? chkRaceControlPolling.Checked : true;
        _settings.BridgeActiveRole = _modulePermissions.ActiveRole;
        _settings.BridgeActiveModules = _modulePermissions.ToShortText();
        _settings.HeavyDebugLogsEnabled = chkShowLogs.Checked;
        _settings.OnlyValidLaps = chkOnlyValid.Checked;
        // The path is trimmed, and an empty box falls back to DefaultPluginPath.
        _settings.PluginFolderPath = string.IsNullOrWhiteSpace(txtPluginPath.Text.Trim()) ? DefaultPluginPath : txtPluginPath.Text.Trim();
        // An empty export folder is filled with the default before it is handed to the bridge, so
        // the bridge never gets a blank folder from here.
        if (string.IsNullOrWhiteSpace(_settings.RaceResultsExportFolder))
            _settings.RaceResultsExportFolder = RaceResultArchiveService.GetDefaultExportFolder();
        _bridge.RaceResultsExportFolder = _settings.RaceResultsExportFolder;
        _bridge.LmuXmlResultsPluginFolder = _settings.PluginFolderPath;
        SettingsService.Save(_settings);
    }

    /// <summary>
    /// Appends a timestamped line to the log box and mirrors it. Before that it throttles repeated
    /// safe-mode notices and drops bulky lines while the box is hidden.
    /// </summary>
    private void Log(string message)
    {
        // Les logs arrivent aussi depuis des threads de fond : toute action
        // UI doit passer par le thread WinForms.
        if (IsDisposed || Disposing)
            return;

        // Calls from other threads re-enter Log on the UI thread through BeginInvoke, so the
        // caller does not wait. Without a window handle the message is dropped, and an
        // InvalidOperationException from BeginInvoke is ignored.
        if (InvokeRequired)
        {
            if (!IsHandleCreated)
                return;
            try { BeginInvoke(new Action(() => Log(message))); }
            catch (InvalidOperationException) { }
            return;
        }

        if (txtLogs is null || txtLogs.IsDisposed)
            return;

        // Repeated safe-mode force-live notices are throttled: an identical message within 60 s of
        // the last one shown is only counted. The next identical one after 60 s is shown with the
        // count appended, such as " • 4 répétitions filtrées en 60 s", and the counter resets.
        if (message.StartsWith("BROADCAST_DIRECTOR_AI force live ignoré en mode safe", StringComparison.OrdinalIgnoreCase))
        {
            var repeated = string.Equals(_srhLastSafeNoise, message, StringComparison.Ordinal);
            if (repeated && (DateTime.UtcNow - _srhLastSafeNoticeAt).TotalSeconds < 60)
            {
                _dorsanexSafeSuppressed++;
                return;
            }
            if (repeated && _dorsanexSafeSuppressed > 0)
                message += $" • {_dorsanexSafeSuppressed} répétitions filtrées en 60 s";
            _dorsanexSafeSuppressed = 0;
            // The stored text is cut at the first " • ", so the appended count does not stop the
            // next plain message from matching.
            _srhLastSafeNoise = message.Split(new[] { " • " }, StringSplitOptions.None)[0];
            _srhLastSafeNoticeAt = DateTime.UtcNow;
        }

        // These state markers also switch the dashboard to its no-game view, even when the line
        // itself is dropped further down.
        if (message.Contains("STATE=LMU_Data_missing")
            || message.Contains("STATE=no_player")
            || message.Contains("STATE=game_not_running"))
        {
            UpdateNoGameState();
        }
        // Shared-memory, dump and race-entry lines are discarded while the log box is not visible,
        // so they are neither appended nor mirrored.
        if (message.Contains("SRC=lmu_shared_memory", StringComparison.OrdinalIgnoreCase)
            || message.Contains("DLLDUMP_BEGIN", StringComparison.OrdinalIgnoreCase)
            || message.Contains("RACE_ENTRIES=", StringComparison.OrdinalIgnoreCase))
        {
            if (txtLogs is null || !txtLogs.Visible)
                return;
        }
        // Once the box holds more than 120000 characters, only the last 60000 are kept; a box at
        // 120001 characters loses its oldest 60001.
        if (txtLogs.TextLength > 120000)
            txtLogs.Text = txtLogs.Text[(txtLogs.Text.Length - 60000)..];
        var line = $"[{DateTime.Now:HH:mm:ss}] {message}{Environment.NewLine}";
        txtLogs.AppendText(line);

        // Miroir des logs vers la console SimRace Hub.
        MirrorProLogLine(line);
    }

    /// <summary>
    /// On each resize, right-aligns the plugin bar and logs tab buttons 18 px from the panel edge
    /// with 10 px gaps and stretches the text boxes into the remaining space. Any layout exception
    /// is swallowed, so a resize never throws.
    /// </summary>
    private void MainForm_Resize(object? sender, EventArgs e)
    {
        try
        {
            const int outer = 18;
            const int gap = 10;

            // Barre Automatisme Flux-Site. Les deux boutons droite sont ancrés
            // à droite, puis on donne à Browse/TextBox la largeur restante.
            if (pluginPanel != null && txtPluginPath != null && btnBrowsePlugin != null && btnInstallPlugin != null)
            {
                int installW = btnInstallPlugin.Width;
                int browseW = btnBrowsePlugin.Width;
                // Math.Max keeps each button at least the outer margin from the left edge when the
                // panel is narrower than the buttons.
                btnInstallPlugin.Left = Math.Max(outer, pluginPanel.ClientSize.Width - outer - installW);
                btnBrowsePlugin.Left = Math.Max(outer, btnInstallPlugin.Left - gap - browseW);
                int maxTextW = btnBrowsePlugin.Left - txtPluginPath.Left - gap;
                // The path box never shrinks below 280 px, whatever room is left.
                txtPluginPath.Width = Math.Max(280, maxTextW);
            }

            LayoutAuthUi();

            // Onglet Logs : Copier + Effacer restent collés en haut à droite,
            // le TextBox garde une vraie hauteur exploitable.
            if (logsPanel != null && btnCopyLogs != null && btnClearLogs != null && txtLogs != null)
            {
                btnClearLogs.Left = Math.Max(outer, logsPanel.ClientSize.Width - outer - btnClearLogs.Width);
                btnCopyLogs.Left = Math.Max(outer, btnClearLogs.Left - gap - btnCopyLogs.Width);
                txtLogs.Width = Math.Max(300, logsPanel.ClientSize.Width - txtLogs.Left - outer);
                // The log box fills the rest of the panel with an 18 px bottom margin and never
                // goes below 300 px wide or 80 px tall.
                txtLogs.Height = Math.Max(80, logsPanel.ClientSize.Height - txtLogs.Top - 18);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Both startup checkboxes rewrite the startup entry with both current values, since the call
    /// takes the minimized choice too, then save.
    /// </summary>
    private void chkStartup_CheckedChanged(object? sender, EventArgs e)
    {
        StartupManager.SetLaunchOnStartup(chkStartup.Checked, Application.ExecutablePath, chkStartMinimized.Checked);
        SaveSettings();
    }
    private void chkStartMinimized_CheckedChanged(object? sender, EventArgs e)
    {
        StartupManager.SetLaunchOnStartup(chkStartup.Checked, Application.ExecutablePath, chkStartMinimized.Checked);
        SaveSettings();
    }

    // MiniVersion1.12.9 — Bridge réseau verrouillé par rôle.
    private void ApplyModuleSwitchesToBridge()
    {
        // Each send switch on the bridge needs both its checkbox and the matching permission. For
        // a non-super-admin, the REST snapshot, REST enrichment and race control polling switches
        // ignore their checkboxes and simply follow whether the bridge is signed in.
        var managed = _bridge.IsAuthenticated && HasSuperAdminRole(_modulePermissions);

        _bridge.SendRaceLiveEnabled = chkSendRaceLive.Checked && _modulePermissions.RaceLivePublish;
        _bridge.SendTrackMapEnabled = chkSendTrackMap.Checked && _modulePermissions.TrackMapPublish;
        _bridge.SendTelemetryEnabled = chkSendTelemetry.Checked && _modulePermissions.TelemetryLight;
        _bridge.SendHotlapsEnabled = chkSendHotlaps.Checked && _modulePermissions.Hotlaps;
        _bridge.SendRestSnapshotEnabled = managed ? (chkSendRest.Checked && _modulePermissions.RestSnapshot) : _bridge.IsAuthenticated;
        _bridge.RestEnrichmentEnabled = managed ? (chkRestEnrich.Checked && _modulePermissions.RestEnrichment) : _bridge.IsAuthenticated;
        _bridge.RaceControlPollingEnabled = managed ? (chkRaceControlPolling.Checked && _modulePermissions.RaceControlReceive) : _bridge.IsAuthenticated;
        _bridge.HeavyDebugLogsEnabled = chkShowLogs.Checked;
        // The same checkbox also sets the shared BridgeDebugLog flag, so one box drives both the
        // bridge and that logger.
        TalvaVik.Utils.BridgeDebugLog.Enabled = chkShowLogs.Checked;
        _bridge.AutoStreamEnabled = chkAutoStream.Checked && _modulePermissions.BroadcastDirector;
        // Replay also needs the director checkbox: with auto stream off, replay is off even if its
        // own box is ticked.
        _bridge.BroadcastReplayEnabled = chkBroadcastReplay.Checked && chkAutoStream.Checked && _modulePermissions.BroadcastDirector;
    }

    /// <summary>
    /// Replaces the current permissions, reshapes the module checkboxes, the overlay controls and
    /// the lock label to match, then pushes the result to the bridge. _applyingPermissions stays
    /// raised for the whole UI part, so the CheckedChanged handlers fired by these changes neither
    /// save settings nor log.
    /// </summary>
    private void ApplyModulePermissionsToUi(BridgeModulePermissions permissions, bool preserveAllowedChecks)
    {
        // Returns early while chkSendRaceLive is still null, before the controls exist.
        if (chkSendRaceLive is null) return;
        _applyingPermissions = true;
        try
        {
            // A null permissions object is replaced by the driver-safe set, so later code can read
            // _modulePermissions without null checks.
            _modulePermissions = permissions ?? BridgeModulePermissions.DriverSafe("Permissions absentes");
            var managed = _bridge.IsAuthenticated && HasSuperAdminRole(_modulePermissions);

            if (managed)
            {
                ApplyOneModule(chkSendRaceLive, _modulePermissions.RaceLivePublish, true);
                ApplyOneModule(chkSendTrackMap, _modulePermissions.TrackMapPublish, true);
                ApplyOneModule(chkSendTelemetry, _modulePermissions.TelemetryLight, true);
                ApplyOneModule(chkSendHotlaps, _modulePermissions.Hotlaps, true);
                ApplyOneModule(chkSendRest, _modulePermissions.RestSnapshot, true);
                ApplyOneModule(chkRestEnrich, _modulePermissions.RestEnrichment, true);
                ApplyOneModule(chkRaceControlPolling, _modulePermissions.RaceControlReceive, true);
            }
            else
            {
                // Hors SuperAdmin : le flux site automatique reste forcé mais masqué.
                chkAutoUpload.Checked = true;
                // Non-super-admins get every publish module ticked, disabled and hidden.
                ForceManagedModule(chkSendRaceLive, true);
                ForceManagedModule(chkSendTrackMap, true);
                ForceManagedModule(chkSendTelemetry, true);
                ForceManagedModule(chkSendHotlaps, true);
                ForceManagedModule(chkSendRest, true);
                ForceManagedModule(chkRestEnrich, true);
                ForceManagedModule(chkRaceControlPolling, true);
            }

            // preserveAllowedCheck is passed as true on every call here, so allowed boxes keep the
            // user's tick and only forbidden ones are cleared.
            ApplyOneModule(chkAutoStream, _modulePermissions.BroadcastDirector, true);
            ApplyOneModule(chkBroadcastReplay, _modulePermissions.BroadcastDirector, true);

            // This must run after the calls above, because ApplyOneModule set Visible from
            // permissions alone and this call overrides visibility for the managed view.
            ApplyManagedOperationalVisibility(managed);

            if (btnOverlayManager != null)
                btnOverlayManager.Enabled = _modulePermissions.OverlayDriver || _modulePermissions.OverlayTv;
            if (chkOverlayMaster != null)
            {
                chkOverlayMaster.Enabled = _modulePermissions.OverlayDriver || _modulePermissions.OverlayTv;
                // Losing both overlay permissions also unticks the master switch.
                if (!chkOverlayMaster.Enabled) chkOverlayMaster.Checked = false;
            }
            if (lblNetworkLockInfo != null)
            {
                lblNetworkLockInfo.Text = _bridge.IsAuthenticated
                    ? "Mode actif : " + _modulePermissions.ModeLabel + " · modules autorisés : " + _modulePermissions.ToShortText()
                    : "Verrou réseau actif : aucun envoi vers SimRace Hub et aucune réception/commande du site.";
                lblNetworkLockInfo.ForeColor = _bridge.IsAuthenticated ? Color.FromArgb(32, 227, 132) : Color.FromArgb(255, 210, 64);
            }

            ApplySuperAdminDashboardVisibility();
        }
        finally
        {
            _applyingPermissions = false;
        }
        // Runs after the finally block, so the bridge gets one last push with the final checkbox
        // state once every box is set.
        ApplyModuleSwitchesToBridge();
    }

    private void ApplyManagedOperationalVisibility(bool superAdmin)
    {
        // Visibility requires both a signed-in bridge and the superAdmin argument.
        var managedVisible = _bridge.IsAuthenticated && superAdmin;

        // Flux-Site : seulement SuperAdmin.
        if (zoneFluxSite != null) zoneFluxSite.Visible = managedVisible;
        if (titleFluxSite != null) titleFluxSite.Visible = managedVisible;
        chkAutoUpload.Visible = managedVisible;
        chkAutoUpload.Enabled = managedVisible;

        // Publish boxes are shown only to a managed user who also holds the matching permission.
        chkSendRaceLive.Visible  = managedVisible && _modulePermissions.RaceLivePublish;
        chkSendTrackMap.Visible  = managedVisible && _modulePermissions.TrackMapPublish;
        chkSendTelemetry.Visible = managedVisible && _modulePermissions.TelemetryLight;
        chkSendHotlaps.Visible   = managedVisible && _modulePermissions.Hotlaps;
        chkSendRest.Visible      = managedVisible && _modulePermissions.RestSnapshot;
        chkRestEnrich.Visible    = managedVisible && _modulePermissions.RestEnrichment;

        // The automatic-mode labels and the director, replay, race control and overlay controls
        // are hidden here for every user, overriding what ApplyOneModule set.
        lblFluxSiteAutomatic.Visible = false;

        // Option supérieure / caméra.
        lblCoreServicesAutomatic.Visible = false;
        chkAutoStream.Visible = false;
        chkBroadcastReplay.Visible = false;

        // Overlay / Race Control : non affichés dans l'UI managée.
        chkRaceControlPolling.Visible = false;
        chkOverlayMaster.Visible = false;
        btnOverlayManager.Visible = false;
    }
    /// <summary>
    /// Setting Checked still raises CheckedChanged on a hidden, disabled box, which is why the
    /// caller holds _applyingPermissions.
    /// </summary>
    private static void ForceManagedModule(CheckBox checkBox, bool allowed)
    {
        checkBox.Checked = allowed;
        checkBox.Enabled = false;
        checkBox.Visible = false;
    }

    /// <summary>
    /// Forbidden boxes are hidden, disabled and unticked. Allowed ones are shown and enabled, and
    /// are ticked only when preserveAllowedCheck is false.
    /// </summary>
    private static void ApplyOneModule(CheckBox checkBox, bool allowed, bool preserveAllowedCheck)
    {
        checkBox.Visible = allowed;
        checkBox.Enabled = allowed;
        if (!allowed)
            checkBox.Checked = false;
        else if (!preserveAllowedCheck)
            checkBox.Checked = true;
    }

    /// <summary>
    /// The bridge is updated on every change, even during a permissions update; saving and the
    /// MODULES log line happen only for user changes.
    /// </summary>
    private void chkModuleSwitch_CheckedChanged(object? sender, EventArgs e)
    {
        ApplyModuleSwitchesToBridge();
        if (_applyingPermissions) return;
        SaveSettings();
        // Each logged value is the checkbox combined with its permission, and Replay also needs
        // the director box. For a non-super-admin, the bridge's REST, enrichment and race control
        // switches follow sign-in instead.
        Log($"MODULES role={_modulePermissions.ModeLabel} RaceLive={(chkSendRaceLive.Checked && _modulePermissions.RaceLivePublish ? "ON" : "OFF")} TrackMap={(chkSendTrackMap.Checked && _modulePermissions.TrackMapPublish ? "ON" : "OFF")} Telemetry={(chkSendTelemetry.Checked && _modulePermissions.TelemetryLight ? "ON" : "OFF")} Hotlaps={(chkSendHotlaps.Checked && _modulePermissions.Hotlaps ? "ON" : "OFF")} REST={(chkSendRest.Checked && _modulePermissions.RestSnapshot ? "ON" : "OFF")} Enrich={(chkRestEnrich.Checked && _modulePermissions.RestEnrichment ? "ON" : "OFF")} RaceControl={(chkRaceControlPolling.Checked && _modulePermissions.RaceControlReceive ? "ON" : "OFF")} Director={(chkAutoStream.Checked && _modulePermissions.BroadcastDirector ? "ON" : "OFF")} Replay={(chkBroadcastReplay.Checked && chkAutoStream.Checked && _modulePermissions.BroadcastDirector ? "ON" : "OFF")}");
    }
}
