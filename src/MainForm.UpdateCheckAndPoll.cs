/*
 * Runs the update check, drives the bridge polling loop and routes telemetry snapshots to the
 * overlays and the main window. An update check asks `_updateClient` for the latest release and
 * compares version numbers. When the release is newer, it asks the user, downloads the package
 * while a progress dialog is shown, starts `UpdateBootstrapper` and exits the application.
 * `PollAsync` is run by `_timer`: it ticks `_bridge`, refreshes the UI and picks the next interval
 * from the bridge's state. Snapshots pass through authentication and game checks before they reach
 * the overlays. After that, the large label panels are redrawn at most once every 220 ms. The
 * shared state is `_updateCheckRunning`, `_lastUpdateCheckUtc`, `_lastMainUiSnapshotRenderUtc` and
 * `_timer`.
 */
using TalvaVik.Bridge;
using TalvaVik.Models;
using TalvaVik.Overlay;

namespace TalvaVik;

public partial class MainForm : Form
{
    /// <summary>
    /// The steps run in this order: re-entry guard, time window, query, version compare, prompt,
    /// download, bootstrapper launch, exit. `manual` skips the 10-minute window and adds the
    /// information dialogs for the "no response" and "up to date" outcomes. The missing-package
    /// warning and the failure dialog are shown whether or not the check is manual.
    /// </summary>
    private async Task CheckForUpdatesAsync(bool manual = false)
    {
        // The flag is set before the first await, so a second call that starts while one is
        // awaiting returns here. The finally block clears it on every exit path.
        if (_updateCheckRunning) return;

        // Auto-check limited to 10 minutes. Manual button always forced.
        if (!manual && _lastUpdateCheckUtc != DateTime.MinValue && (DateTime.UtcNow - _lastUpdateCheckUtc) < TimeSpan.FromMinutes(10))
            return;

        _updateCheckRunning = true;
        // The time is stamped before the request is made, so a check that fails or gets no
        // response also opens the 10-minute window. For example, an automatic check at minute 0
        // that fails blocks further automatic checks until minute 10.
        _lastUpdateCheckUtc = DateTime.UtcNow;

        // `lblUpdateStatus` may be null, so every write to it in this method is guarded.
        if (lblUpdateStatus is not null)
        {
            lblUpdateStatus.Text = "vérification…";
            lblUpdateStatus.ForeColor = Color.FromArgb(94, 218, 255);
        }

        try
        {
            Log("UPDATE_CHECK start");
            BridgeUpdateInfo? update = await _updateClient.CheckLatestAsync();
            // A null result is treated as "service unreachable" and handled here, not as an
            // exception.
            if (update is null)
            {
                Log("UPDATE_CHECK no_response");
                if (lblUpdateStatus is not null)
                {
                    lblUpdateStatus.Text = "serveur indisponible";
                    lblUpdateStatus.ForeColor = Color.FromArgb(255, 193, 90);
                }

                if (manual)
                {
                    MessageBox.Show(
                        "Impossible de joindre le service de mise à jour pour le moment.",
                        "BrinoDex Bridge",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Information);
                }
                return;
            }

            // A null version counts as empty. An empty version returns quietly, leaving the status
            // label at the text set above.
            string latestVersion = (update.Version ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(latestVersion))
            {
                Log("UPDATE_CHECK empty_version");
                return;
            }

            // A positive result means the server's version is newer. Zero or less covers both
            // equal and older versions, so an older version on the server never leads to a prompt.
            int compare = CompareBridgeVersions(latestVersion, AppVersion);
            Log($"UPDATE_CHECK current={AppVersion} latest={latestVersion} compare={compare} schema={update.UpdateSchema}");

            if (compare <= 0)
            {
                Log("UPDATE_CHECK up_to_date");
                if (lblUpdateStatus is not null)
                {
                    lblUpdateStatus.Text = $"à jour ({AppVersion})";
                    lblUpdateStatus.ForeColor = Color.FromArgb(78, 244, 171);
                }

                if (manual)
                {
                    MessageBox.Show(
                        $"BrinoDex Bridge {AppVersion} est à jour.",
                        "BrinoDex Bridge",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Information);
                }
                return;
            }

            BridgeUpdatePackage package = _updateClient.SelectFullPackage(update);
            if (lblUpdateStatus is not null)
            {
                lblUpdateStatus.Text = $"disponible : {latestVersion}";
                lblUpdateStatus.ForeColor = Color.FromArgb(255, 154, 77);
            }

            // This point is reached only for a newer version. The status label already shows it as
            // available, but without a URL nothing can be downloaded.
            if (string.IsNullOrWhiteSpace(package.DownloadUrl))
            {
                Log("UPDATE_CHECK missing_package_url");
                MessageBox.Show(
                    $"La version {latestVersion} est publiée, mais aucun package compatible n'est disponible.",
                    "Mise à jour BrinoDex Bridge",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return;
            }

            string packageLabel = "package FULL universel";
            // An unknown or zero size gives an empty string, so the " · " separator in the prompt
            // is left out.
            string sizeText = FormatUpdateSize(package.SizeBytes);
            // At most four notes are listed, each on its own bulleted line. A null or empty list
            // adds nothing.
            string notes = update.Notes is { Count: > 0 }
                ? "\n\n" + string.Join("\n", update.Notes.Take(4).Select(n => "• " + n))
                : string.Empty;

            string prompt =
                $"BrinoDex Bridge {latestVersion} est disponible.\n\n" +
                $"Version actuelle : {AppVersion}\n" +
                $"Téléchargement : {packageLabel}{(string.IsNullOrWhiteSpace(sizeText) ? string.Empty : " · " + sizeText)}\n" +
                notes +
                "\n\nLe Bridge sauvegardera automatiquement la version actuelle avant l'installation.";

            // A mandatory update offers OK/Cancel and an optional one offers Yes/No. The check
            // below accepts only the affirmative button of each pair, so Cancel, No or closing the
            // box defers the install even when it is mandatory.
            DialogResult shouldInstall = update.Mandatory
                ? MessageBox.Show(
                    prompt + "\n\nCette mise à jour est requise. L'installation va démarrer.",
                    "Mise à jour requise",
                    MessageBoxButtons.OKCancel,
                    MessageBoxIcon.Information)
                : MessageBox.Show(
                    prompt + "\n\nInstaller maintenant ?",
                    "Mise à jour BrinoDex Bridge",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Information);

            if ((update.Mandatory && shouldInstall != DialogResult.OK) ||
                (!update.Mandatory && shouldInstall != DialogResult.Yes))
            {
                Log("UPDATE_CHECK deferred");
                return;
            }

            using Form progressForm = CreateUpdateProgressForm(latestVersion, packageLabel, out ProgressBar progressBar, out Label progressLabel);
            // The form is declared with `using`, so it is disposed on every exit from here,
            // including a download that throws. It has no close box, so the user cannot dismiss
            // it.
            progressForm.Show(this);
            progressForm.Refresh();

            // `Progress<T>` posts to the synchronization context captured when it is created here.
            // That lets the callback touch the controls. The value is treated as a percentage:
            // 57.6 rounds to 58, 103 clamps to 100 and -1 clamps to 0.
            var progress = new Progress<double>(value =>
            {
                int percent = Math.Clamp((int)Math.Round(value), 0, 100);
                progressBar.Value = percent;
                progressLabel.Text = $"Téléchargement sécurisé : {percent}%";
                progressLabel.Refresh();
            });

            if (lblUpdateStatus is not null)
                lblUpdateStatus.Text = $"téléchargement {latestVersion}…";

            // Exceptions from the download go to the catch block, which logs them and shows the
            // error dialog.
            string packagePath = await _updateClient.DownloadUpdateAsync(update, package, progress);
            Log($"UPDATE_DOWNLOAD ok kind=FULL direct={AppVersion}->{latestVersion} path={packagePath}");

            progressLabel.Text = "Sauvegarde et installation en préparation…";
            progressLabel.Refresh();

            if (lblUpdateStatus is not null)
                lblUpdateStatus.Text = $"installation {latestVersion}…";

            // A false return is turned into an exception so that a failed launch takes the same
            // error path as a failed download.
            if (!UpdateBootstrapper.Launch(packagePath, AppVersion, latestVersion))
                throw new InvalidOperationException("Impossible de lancer le service de mise à jour.");

            progressForm.Close();
            // The application shuts down only after the bootstrapper reports a successful launch.
            // The finally block still runs and clears the flag.
            Application.Exit();
        }
        catch (Exception ex)
        {
            // This catch covers all failures after the guard, including the bootstrapper launch.
            // The error dialog is shown for automatic checks too.
            Log("UPDATE_CHECK_ERR " + ex.Message);
            if (lblUpdateStatus is not null)
            {
                lblUpdateStatus.Text = "erreur";
                lblUpdateStatus.ForeColor = Color.FromArgb(255, 92, 92);
            }

            MessageBox.Show(
                $"La mise à jour automatique a échoué :\n{ex.Message}\n\nLa version actuellement installée reste intacte.",
                "Mise à jour BrinoDex Bridge",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
        }
        finally
        {
            _updateCheckRunning = false;
        }
    }

    /// <summary>
    /// Zero or a negative size returns empty. From 1 MiB upward the value is shown in Mo with two
    /// decimals, so 5,242,880 bytes gives 5.00 Mo. Below that it is shown in Ko with one decimal,
    /// so 1536 gives 1.5 Ko. The decimal separator follows the current culture.
    /// </summary>
    private static string FormatUpdateSize(long bytes)
    {
        if (bytes <= 0) return string.Empty;
        if (bytes >= 1024L * 1024L)
            return $"{bytes / 1048576.0:F2} Mo";
        return $"{bytes / 1024.0:F1} Ko";
    }

    /// <summary>
    /// Builds the dialog without showing it. The caller shows and disposes it. The label and
    /// progress bar are handed back through the out parameters so the download progress callback
    /// can update them.
    /// </summary>
    private static Form CreateUpdateProgressForm(string latestVersion, string packageLabel, out ProgressBar progressBar, out Label progressLabel)
    {
        var form = new Form
        {
            Text = "Mise à jour BrinoDex Bridge",
            Width = 500,
            Height = 188,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            StartPosition = FormStartPosition.CenterParent,
            MaximizeBox = false,
            MinimizeBox = false,
            ControlBox = false,
            BackColor = Color.FromArgb(13, 17, 26)
        };

        var title = new Label
        {
            Left = 22,
            Top = 16,
            Width = 445,
            Height = 26,
            ForeColor = Color.White,
            Font = new Font("Segoe UI Semibold", 10.5f, FontStyle.Bold),
            Text = $"Installation de {latestVersion}"
        };

        var subtitle = new Label
        {
            Left = 22,
            Top = 43,
            Width = 445,
            Height = 22,
            ForeColor = Color.FromArgb(126, 229, 255),
            Font = new Font("Segoe UI", 8.8f),
            Text = $"{packageLabel} · vérification SHA-256 · rollback automatique"
        };

        progressLabel = new Label
        {
            Left = 22,
            Top = 70,
            Width = 445,
            Height = 22,
            ForeColor = Color.FromArgb(255, 154, 77),
            Text = "Téléchargement sécurisé : 0%"
        };

        progressBar = new ProgressBar
        {
            Left = 22,
            Top = 102,
            Width = 445,
            Height = 25,
            Minimum = 0,
            Maximum = 100,
            Value = 0,
            Style = ProgressBarStyle.Continuous
        };

        form.Controls.Add(title);
        form.Controls.Add(subtitle);
        form.Controls.Add(progressLabel);
        form.Controls.Add(progressBar);
        return form;
    }

    /// <summary>
    /// Compares part by part and treats missing parts as 0. So "1.2" and "1.2.0" compare equal (0),
    /// and "1.10" against "1.9" compares 10 with 9 and gives a positive result. The comparison is
    /// numeric, not alphabetical.
    /// </summary>
    private static int CompareBridgeVersions(string latest, string current)
    {
        var a = ParseTechnicalBridgeVersion(latest);
        var b = ParseTechnicalBridgeVersion(current);
        int maxLen = Math.Max(a.Count, b.Count);

        for (int i = 0; i < maxLen; i++)
        {
            int left = i < a.Count ? a[i] : 0;
            int right = i < b.Count ? b[i] : 0;
            int compare = left.CompareTo(right);
            if (compare != 0) return compare;
        }

        return 0;
    }

    /// <summary>
    /// Trims the text and drops a leading "v" or "V". It keeps only the leading run of digits and
    /// dots, strips dots from both ends and splits on dots. Empty segments are skipped, so "1..2"
    /// gives [1, 2]. Parsing stops at the first segment `int.TryParse` rejects, such as one too
    /// large for an int, and keeps the parts before it. Example: "v2.3.1-beta" becomes "2.3.1",
    /// which gives [2, 3, 1]. Text with no leading digits gives [0].
    /// </summary>
    private static List<int> ParseTechnicalBridgeVersion(string version)
    {
        string value = (version ?? string.Empty).Trim();
        if (value.StartsWith("v", StringComparison.OrdinalIgnoreCase))
            value = value[1..];

        int index = 0;
        while (index < value.Length && (char.IsDigit(value[index]) || value[index] == '.'))
            index++;

        string numericPortion = value[..index].Trim('.');
        var parts = new List<int>();

        foreach (string part in numericPortion.Split('.').Select(p => p.Trim()).Where(p => p.Length > 0))
        {
            if (!int.TryParse(part, out int parsed))
                break;
            parts.Add(parsed);
        }

        if (parts.Count == 0)
            parts.Add(0);

        return parts;
    }

    /// <summary>
    /// Looks through the embedded resources for the first name that ends with each wanted file
    /// name, in order. The first entry is preferred and the second is the fallback. The decoded
    /// image is copied into a new `Bitmap`, so the stream and the temporary image can be disposed
    /// without losing it. Any exception is swallowed and the banner is left unchanged.
    /// </summary>
    private void LoadBannerImage()
    {
        try
        {
            System.Reflection.Assembly assembly = System.Reflection.Assembly.GetExecutingAssembly();
            string[] names = assembly.GetManifestResourceNames();
            string[] wantedNames = ["srh_bridge_banner.png", "srh_banner.png"];

            for (int i = 0; i < wantedNames.Length; i++)
            {
                string wanted = wantedNames[i];
                string? resource = names.FirstOrDefault(n => n.EndsWith(wanted, StringComparison.OrdinalIgnoreCase));
                if (string.IsNullOrWhiteSpace(resource)) continue;

                using Stream? stream = assembly.GetManifestResourceStream(resource);
                if (stream is null) continue;

                using Image loaded = Image.FromStream(stream);
                picBanner.Image = new Bitmap(loaded);
                return;
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// The timer is stopped for the whole tick, so polls do not overlap even when `TickAsync` takes
    /// longer than the interval. The finally block restarts it after both success and errors.
    /// </summary>
    private async Task PollAsync()
    {
        _timer.Stop();
        try
        {
            await _bridge.TickAsync();
            UpdateProSimulatorTabs();
            // Texts the tick's status refresh wrote in French follow the chosen language again.
            RefreshLocalizedUi();
            // The conditions are checked in order. An active live session gets `LiveBridgePollMs`
            // even if the game check would fail. With no supported game running the interval is a
            // fixed 2500 ms. Otherwise a minimized window gets the minimized idle rate and a
            // visible one gets `IdleBridgePollMs`.
            int targetInterval = _bridge.IsLiveSessionActive
                ? LiveBridgePollMs
                : !_bridge.IsSupportedGameRunning
                    ? 2500
                    : WindowState == FormWindowState.Minimized
                        ? MinimizedIdleBridgePollMs
                        : IdleBridgePollMs;
            // The interval is written only when it changes.
            if (_timer.Interval != targetInterval) _timer.Interval = targetInterval;
        }
        catch (Exception ex)
        {
            Log("ERR " + ex.Message);
        }
        finally
        {
            _timer.Start();
        }
    }

    /// <summary>
    /// When called from another thread, the method queues itself on the form's thread with
    /// `BeginInvoke` and returns without waiting.
    /// </summary>
    private void OnReplayTransitionRequested(bool toReplay)
    {
        if (InvokeRequired)
        {
            BeginInvoke(new Action<bool>(OnReplayTransitionRequested), toReplay);
            return;
        }

        _overlayManager.PlayReplayTransition(toReplay);
        Log(toReplay ? "REPLAY_STINGER explicit=REPLAY" : "REPLAY_STINGER explicit=LIVE");
    }

    /// <summary>
    /// The snapshot passes a series of gates, and each early return skips everything after it.
    /// Overlays and the pro telemetry page are fed before the visibility check and the time
    /// throttle, so they keep updating while the window is minimized.
    /// </summary>
    private void UpdateSnapshot(TelemetrySnapshot s)
    {
        // `BeginInvoke` re-queues the call on the UI thread without blocking the caller.
        if (InvokeRequired) { BeginInvoke(new Action(() => UpdateSnapshot(s))); return; }
        // Without authentication, the overlays are hidden (laid out again by the next signed-in
        // snapshot) and the panels are not updated.
        if (!_bridge.IsAuthenticated) { _overlayManager.HideAll(); _overlaySnapshotUtc = DateTime.MinValue; ShowLockedBridgeState(); return; }

        // An empty `ActiveGame` accepts a snapshot from any game. Otherwise a snapshot from a
        // different game hides the overlays and is dropped.
        string snapshotGame = OverlaySimulatorProfiles.Normalize(s.Game);
        if (_bridge.ActiveGame.Length > 0 && _bridge.ActiveGame != snapshotGame)
        {
            _overlayManager.HideAll();
            return;
        }

        SwitchOverlaySimulator(snapshotGame);

        // After the switch, the snapshot is still dropped if the overlay simulator saved in the
        // settings is not this game.
        if (snapshotGame != _settings.SimulatorOverlayActiveGame)
        {
            _overlayManager.HideAll();
            return;
        }

        _overlayManager.UpdateSnapshot(s);
        UpdateProTelemetryPage(s);
        ProcessRf2NativeAutomation(s);

        if (!Visible || WindowState == FormWindowState.Minimized)
            return;

        // The timestamp moves only when a render happens. With snapshots at 0, 100, 200 and 250
        // ms, the panels are drawn at 0 and at 250 ms.
        DateTime now = DateTime.UtcNow;
        if (_lastMainUiSnapshotRenderUtc != DateTime.MinValue &&
            (now - _lastMainUiSnapshotRenderUtc).TotalMilliseconds < 220)
        {
            return; // Overlays keep receiving every valid snapshot; only large WinForms panels are throttled.
        }
        _lastMainUiSnapshotRenderUtc = now;

        // The labels are written only when at least one of these panels is visible.
        // `UpdateStatusDeck` below runs either way.
        if (scrollHost.Visible || dashboardFlow.Visible || logsPanel.Visible || pluginPanel.Visible || optionsPanel.Visible)
        {
            lblGameStatusValue.Text = string.IsNullOrWhiteSpace(s.SessionName) ? "Jeu connecté" : ($"Jeu connecté - {s.SessionName}");
            lblGameStatusValue.ForeColor = Color.FromArgb(32, 227, 132);
            lblSourceValue.Text = Safe(s.SourceName);
            lblGameValue.Text = Safe(s.Game);
            lblServerValue.Text = Safe(s.ServerName);
            lblRealtimeValue.Text = YesNo(s.InRealtime); lblRealtimeValue.ForeColor = BoolColor(s.InRealtime);
            lblTrackValue.Text = Safe(s.TrackName);
            lblSessionValue.Text = Safe(s.SessionName);
            lblFlagValue.Text = FormatFlag(s.FlagState);
            lblFlagValue.ForeColor = GetFlagColor(s.FlagState);
            lblRaceStatusValue.Text = GetRaceStatusText(s);
            lblRaceStatusValue.ForeColor = GetStatusColor(lblRaceStatusValue.Text);
            UpdateStreamAutoStatus(s);
            lblRaceLiveValue.Text = Safe(s.RaceLiveLinkState);
            lblRaceLiveValue.ForeColor = GetLinkColor(s.RaceLiveLinkState);
            lblRaceLiveMsgValue.Text = Safe(s.LastRaceLiveMessage);
            lblTelemetryLinkValue.Text = Safe(s.TelemetryLinkState);
            lblTelemetryLinkValue.ForeColor = GetLinkColor(s.TelemetryLinkState);
            lblTelemetryMsgValue.Text = Safe(s.LastTelemetryMessage);
            lblSiteValue.Text = Safe(s.SiteLinkState);
            lblSiteValue.ForeColor = GetLinkColor(s.SiteLinkState);
            lblUploadValue.Text = Safe(s.LastUploadMessage);
            lblDriverValue.Text = Safe(s.DriverName);
            lblTeamValue.Text = Safe(s.TeamName);
            lblCarDisplayValue.Text = Safe(s.CarDisplayName);
            lblCarValue.Text = Safe(s.VehicleName);
            lblModelValue.Text = Safe(s.VehicleModel);
            lblClassValue.Text = Safe(s.VehicleClass);
            // A leading "#" is removed before one is added, so both "12" and "#12" display as
            // "#12".
            lblCarNumberValue.Text = string.IsNullOrWhiteSpace(s.CarNumber) ? "--" : "#" + s.CarNumber.TrimStart('#');
            lblPositionValue.Text = PositiveOrDash(s.Position);
            lblLapNumberValue.Text = PositiveOrDash(s.LapNumber);
            lblCurrentSectorValue.Text = PositiveOrDash(s.CurrentSector);
            lblHasTelemetryValue.Text = YesNo(s.HasTelemetry); lblHasTelemetryValue.ForeColor = BoolColor(s.HasTelemetry);
            // Only a valid lap is shown in green. Both "INVALID" and "EN COURS" use the red
            // colour.
            lblStateValue.Text = s.ValidLap ? "VALID" : s.LapInvalidated ? "INVALID" : "EN COURS";
            lblStateValue.ForeColor = s.ValidLap ? Color.FromArgb(32, 227, 132) : Color.FromArgb(255, 82, 82);
            lblSector1Value.Text = s.Sector1Ms > 0 ? FormatMs(s.Sector1Ms) : "--:--.---";
            lblSector2Value.Text = s.Sector2Ms > 0 ? FormatMs(s.Sector2Ms) : "--:--.---";
            lblSector3Value.Text = s.Sector3Ms > 0 ? FormatMs(s.Sector3Ms) : "--:--.---";
            lblLiveSector1Value.Text = s.LiveSector1Ms > 0 ? FormatMs(s.LiveSector1Ms) : "--:--.---";
            lblLiveSector2Value.Text = s.LiveSector2Ms > 0 ? FormatMs(s.LiveSector2Ms) : "--:--.---";
            lblLiveSector3Value.Text = s.LiveSector3Ms > 0 ? FormatMs(s.LiveSector3Ms) : "--:--.---";
            lblTimeIntoLapValue.Text = s.TimeIntoLapMs > 0 ? FormatMs(s.TimeIntoLapMs) : "--:--.---";
            lblEstimatedLapValue.Text = s.EstimatedLapTimeMs > 0 ? FormatMs(s.EstimatedLapTimeMs) : "--:--.---";
            // Lap and best times depend on the snapshot's display flags, not on the value being
            // positive, so a flagged zero is still formatted.
            lblLapValue.Text = s.ShowLapTimes ? FormatMs(s.LapTimeMs) : "--:--.---";
            lblBestValue.Text = s.ShowBestLap ? FormatMs(s.BestLapMs) : "--:--.---";
            lblGapAheadValue.Text = FormatSecondsOrDash(s.TimeGapCarAhead);
            lblGapBehindValue.Text = FormatSecondsOrDash(s.TimeGapCarBehind);
            lblPlaceAheadValue.Text = FormatSecondsOrDash(s.TimeGapPlaceAhead);
            lblPlaceBehindValue.Text = FormatSecondsOrDash(s.TimeGapPlaceBehind);
            // The telemetry values from here to the clutch show "--" when `HasTelemetry` is false.
            // The battery, energy, weather and pit lines below are formatted regardless.
            lblFuelValue.Text = s.HasTelemetry ? $"{s.FuelLiters:F1} L" : "--";
            lblFuelCapValue.Text = s.HasTelemetry ? $"{s.FuelCapacityLiters:F1} L" : "--";
            lblFuelFracValue.Text = s.HasTelemetry ? $"{(s.FuelFraction * 100.0):F0}%" : "--";
            lblSpeedValue.Text = s.HasTelemetry ? $"{s.SpeedKph:F0} km/h" : "--";
            lblGearValue.Text = s.HasTelemetry ? s.Gear.ToString() : "--";
            lblRpmValue.Text = s.HasTelemetry ? $"{s.EngineRpm:F0} / {s.EngineMaxRpm:F0}" : "--";
            lblWaterValue.Text = s.HasTelemetry ? $"{s.EngineWaterTempC:F0}°C" : "--";
            lblOilValue.Text = s.HasTelemetry ? $"{s.EngineOilTempC:F0}°C" : "--";
            lblThrottleValue.Text = s.HasTelemetry ? PercentText(s.Throttle) : "--";
            lblBrakeValue.Text = s.HasTelemetry ? PercentText(s.Brake) : "--";
            lblSteeringValue.Text = s.HasTelemetry ? $"{s.Steering:F2}" : "--";
            lblClutchValue.Text = s.HasTelemetry ? PercentText(s.Clutch) : "--";
            lblBatteryValue.Text = PercentText(s.BatteryChargeFraction);
            lblSocValue.Text = PercentText(s.StateOfCharge);
            lblVirtualEnergyValue.Text = $"{s.VirtualEnergy:F1}";
            lblRegenValue.Text = $"{s.Regen:F2}";
            lblAbsValue.Text = YesNo(s.AbsActive); lblAbsValue.ForeColor = BoolColor(s.AbsActive);
            lblTcValue.Text = YesNo(s.TcActive); lblTcValue.ForeColor = BoolColor(s.TcActive);
            lblDrsValue.Text = YesNo(s.DrsActive); lblDrsValue.ForeColor = BoolColor(s.DrsActive);
            lblLimiterValue.Text = YesNo(s.SpeedLimiterActive); lblLimiterValue.ForeColor = BoolColor(s.SpeedLimiterActive);
            lblLimiterAvailValue.Text = YesNo(s.SpeedLimiterAvailable); lblLimiterAvailValue.ForeColor = BoolColor(s.SpeedLimiterAvailable);
            lblRainValue.Text = $"{s.RainPercent}%";
            lblWetnessValue.Text = $"moy {s.AvgPathWetnessPercent}% / max {s.MaxPathWetnessPercent}%";
            lblWindSpeedValue.Text = FormatWindSpeed(s.WindSpeedKph);
            lblWindDirectionValue.Text = FormatWindDirection(s.WindSpeedKph, s.WindDirectionDeg);
            lblWindVectorValue.Text = FormatWindSource(s.WindSpeedKph, s.WindX, s.WindZ);
            lblAmbientValue.Text = $"{s.AmbientTempC:F1}°C";
            lblTrackTempValue.Text = $"{s.TrackTempC:F1}°C";
            lblCloudValue.Text = $"{s.CloudCoverage}%";
            lblGripValue.Text = SafeInt(s.TrackGripLevel);
            lblYellowValue.Text = SafeInt(s.YellowFlagState);
            lblTimeOfDayValue.Text = FormatTimeOfDay(s.TimeOfDay);
            lblSessionRemainingValue.Text = FormatDurationFromSeconds(s.SessionTimeRemaining);
            lblPitStateValue.Text = SafeInt(s.PitState);
            lblInPitsValue.Text = YesNo(s.InPits); lblInPitsValue.ForeColor = BoolColor(s.InPits);
            lblInGarageValue.Text = YesNo(s.InGarageStall); lblInGarageValue.ForeColor = BoolColor(s.InGarageStall);
            lblFrontCompoundValue.Text = Safe(s.FrontTireCompoundName);
            lblRearCompoundValue.Text = Safe(s.RearTireCompoundName);
            lblQualValue.Text = SafeInt(s.Qualification);
            lblAttackValue.Text = SafeInt(s.AttackMode);
            lblMaxPlayersValue.Text = SafeInt(s.MaxPlayers);
        }

        UpdateStatusDeck(s);
    }
    /// <summary>
    /// The overlays are hidden first, in both the signed-out and the signed-in case. The text
    /// labels are reset only when one of the panels is visible.
    /// </summary>
    private void UpdateNoGameState()
    {
        _overlayManager.HideAll();

        if (!_bridge.IsAuthenticated)
        {
            ShowLockedBridgeState();
            return;
        }

        UpdateStatusDeckWithoutGame();

        if (!(scrollHost.Visible || dashboardFlow.Visible || logsPanel.Visible || pluginPanel.Visible || optionsPanel.Visible)) return;
        lblGameStatusValue.Text = "Jeu non détecté";
        lblGameStatusValue.ForeColor = Color.FromArgb(255, 82, 82);
        lblRaceLiveValue.Text = "Prêt";
        lblTelemetryLinkValue.Text = "Prêt";
        lblSiteValue.Text = "Connecté : " + _bridge.AuthenticatedUser;
    }
}
