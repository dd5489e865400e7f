/*
 * Refreshes the main window's status panels from one telemetry snapshot, together with the
 * bridge's authentication and RaceGuard state, the send checkboxes and text fields that other code
 * sets. UpdateStatusDeck works out shared health flags first: authentication, game detection,
 * RaceGuard API, error, freshness and protection. The header cards, the bottom status bar and the
 * RaceGuard page all read those same flags, so they agree with each other. Controls for the header
 * and the always-visible cards are written on every call. Blocks for pages 1 to 6 run only while
 * `_proCurrentPage` matches. Every control is null-checked before it is touched, so the method can
 * run before a page has been built.
 */
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Linq;
using WinFormsTimer = System.Windows.Forms.Timer;
using System.Threading;
using System.IO.Compression;
using TalvaVik.Bridge;
using TalvaVik.Models;
namespace TalvaVik;
public partial class MainForm : Form
{


    /// <summary>
    /// Meant to run once per snapshot. Page-gated blocks leave hidden pages with their last text
    /// until that page is current again. The two async refreshes it starts are fire-and-forget, and
    /// the method never awaits them.
    /// </summary>
    private void UpdateStatusDeck(TelemetrySnapshot s)
    {
        bool authenticated = _bridge.IsAuthenticated;

        if (_proLogoutButton is not null)
            _proLogoutButton.Visible = authenticated;

        if (_proHeaderConnectionState is not null)
        {
            _proHeaderConnectionState.Text = authenticated ? "● Connecté" : "● Déconnecté";
            _proHeaderConnectionState.ForeColor = authenticated ? UiGreen : UiRed;
        }

        if (_proSiteState is not null)
        {
            _proSiteState.Text = authenticated ? "● Connecté" : "● Déconnecté";
            _proSiteState.ForeColor = authenticated ? UiGreen : UiRed;
            // The account label falls back step by step: the driver name from the site stats, then
            // `_bridge.AuthenticatedUser`, then the generic "Compte". Each step is skipped when
            // its value is blank.
            if (_proHeaderAccount is not null)
                _proHeaderAccount.Text = authenticated
                    ? (!string.IsNullOrWhiteSpace(_proDriverSiteStats?.DriverName)
                        ? _proDriverSiteStats!.DriverName
                        : (!string.IsNullOrWhiteSpace(_bridge.AuthenticatedUser) ? _bridge.AuthenticatedUser : "Compte"))
                    : "Compte déconnecté";
            _proSiteDetail.Text = authenticated ? "API BrinoDex : OK" : "Connexion requise";
            // The badge update, stats refresh and stats clearing sit inside the `_proSiteState`
            // null check, so they run only once that label exists.
            UpdateSrhRankBadges(authenticated);
            // `force: false` leaves it to the refresh method whether to skip a recent fetch. When
            // signed out, cached stats are cleared only if some exist, which avoids re-rendering
            // an empty panel on every tick.
            if (authenticated)
                _ = RefreshDriverSiteStatsAsync(force: false);
            else if (_proDriverSiteStats is not null)
                RenderDriverSiteStats(null);
        }

        UpdateHeaderGameChips(s.Game);
        // A non-blank game name alone counts as detected, even before any telemetry arrives.
        // Telemetry alone also counts, and the game label then shows whatever `Safe` makes of the
        // empty name.
        bool gameDetected = !string.IsNullOrWhiteSpace(s.Game) || s.HasTelemetry;
        if (_proGameState is not null)
        {
            _proGameState.Text = gameDetected ? "● " + Safe(s.Game) : "● Non détecté";
            _proGameState.ForeColor = gameDetected ? UiGreen : UiAmber;
            _proGameDetail.Text = s.HasTelemetry ? "Shared Memory : OK\nTelemetry : OK" : "Shared Memory en attente";
            UpdateDashboardGameIcon(s.Game);
        }
        if (_proSessionState is not null)
        {
            _proSessionState.Text = string.IsNullOrWhiteSpace(s.TrackName) ? "En attente" : s.TrackName;
            _proSessionState.ForeColor = UiText;
            // The country flag is resolved from the track name only, with an empty first argument.
            SetCountryFlag(_proSessionCountryFlag, ResolveFeedCountry(string.Empty, s.TrackName));
            string networkMode = PayloadHelpers.GetNetworkModeLabel(s);
            _proSessionDetail.Text = $"{Safe(s.SessionName)}  •  {networkMode}\nTour {PositiveOrDash(s.LapNumber)}  •  P{PositiveOrDash(s.Position)}";
        }

        // The API counts as OK either through the bridge's registration flag or through the state
        // kind "connected", compared case-insensitively.
        bool rgApiOk = _bridge.RaceGuardRegistered || string.Equals(_proRaceGuardApiStateKind, "connected", StringComparison.OrdinalIgnoreCase);
        bool rgRouteMissing = string.Equals(_proRaceGuardApiStateKind, "route_missing", StringComparison.OrdinalIgnoreCase);
        // This pattern match is case-sensitive, unlike the comparisons just above. "route_missing"
        // belongs to the error set, so a missing route is also an error everywhere below.
        bool rgError = _proRaceGuardApiStateKind is "error" or "gateway" or "schema" or "service" or "server" or "forbidden" or "route_missing";
        // `DateTime.MinValue` means no heartbeat has succeeded yet. Otherwise the heartbeat is
        // fresh when it is at most 20 s old: one 18 s ago is fresh, one 21 s ago is not.
        bool rgHeartbeatFresh = _bridge.RaceGuardLastHeartbeatSuccessUtc != DateTime.MinValue && (DateTime.UtcNow - _bridge.RaceGuardLastHeartbeatSuccessUtc).TotalSeconds <= 20d;
        // Telemetry uses a tighter 15 s window with the same MinValue-as-never convention.
        bool rgTelemetryFresh = _bridge.RaceGuardLastTelemetrySuccessUtc != DateTime.MinValue && (DateTime.UtcNow - _bridge.RaceGuardLastTelemetrySuccessUtc).TotalSeconds <= 15d;
        // Protection needs all five conditions at once. Losing any one of them, such as a
        // heartbeat going stale, drops the header card back to error or waiting.
        bool rgProtected = authenticated && rgApiOk && _bridge.RaceGuardHasActiveSession && rgHeartbeatFresh && rgTelemetryFresh;

        if (_proRaceGuardState is not null)
        {
            // Precedence is protected, then error, then waiting. The colour line below follows the
            // same order, so text and colour always match.
            _proRaceGuardState.Text = rgProtected ? "● Protégé" : rgError ? "● Erreur" : "● En attente";
            _proRaceGuardState.ForeColor = rgProtected ? UiGreen : rgError ? UiRed : UiAmber;
            _proRaceGuardDetail.Text =
                $"Heartbeat : {(rgHeartbeatFresh ? "OK" : "EN ATTENTE")}\n" +
                $"Télémétrie RG : {(rgTelemetryFresh ? "OK" : "EN ATTENTE")}\n" +
                $"Session RG : {(_bridge.RaceGuardHasActiveSession ? "ACTIVE" : "NON")}";
        }

        // A status of "-" counts the same as an empty one, so the card shows the idle "Broadcast
        // prêt" text instead of a dash.
        bool obsAvailable = !string.IsNullOrWhiteSpace(s.StreamAutoStatus) && !string.Equals(s.StreamAutoStatus, "-", StringComparison.OrdinalIgnoreCase);
        if (_proObsState is not null)
        {
            _proObsState.Text = obsAvailable ? Safe(s.StreamAutoStatus) : "Broadcast prêt";
            _proObsState.ForeColor = obsAvailable ? UiGreen : UiText;
            _proObsDetail.Text = IsReplayMode(s) ? "● REPLAY en cours" : "● LIVE\nDirector prêt";
        }

        if (_proHotlapLast is not null)
        {
            _proHotlapLast.Text = string.IsNullOrWhiteSpace(s.LastUploadMessage) ? "En attente" : Safe(s.LastUploadMessage);
            // The label turns red only if the message contains "erreur", ignoring case. A null
            // message makes the comparison false and stays green.
            _proHotlapLast.ForeColor = s.LastUploadMessage?.Contains("erreur", StringComparison.OrdinalIgnoreCase) == true ? UiRed : UiGreen;
        }
        if (_proHotlapBest is not null)
            _proHotlapBest.Text = s.BestLapMs > 0 ? FormatMs(s.BestLapMs) : "--:--.---";
        if (_proHotlapSent is not null)
            _proHotlapSent.Text = s.LapTimeMs > 0 ? FormatMs(s.LapTimeMs) : "--:--.---";
        if (_proHotlapIgnored is not null)
            _proHotlapIgnored.Text = s.LapInvalidated ? "1+" : "0";
        if (_proHotlapStatus is not null)
        {
            _proHotlapStatus.Text = chkSendHotlaps.Checked ? "● Actif" : "● Désactivé";
            _proHotlapStatus.ForeColor = chkSendHotlaps.Checked ? UiGreen : UiAmber;
        }
        if (_proHotlapCurrentLap is not null)
            _proHotlapCurrentLap.Text = PositiveOrDash(s.LapNumber);
        if (_proHotlapCurrentState is not null)
        {
            // The text checks ValidLap before LapInvalidated, while the colour below checks
            // LapInvalidated first.
            _proHotlapCurrentState.Text = s.ValidLap ? "VALIDE" : s.LapInvalidated ? "INVALIDÉ" : "EN COURS";
            _proHotlapCurrentState.ForeColor = s.LapInvalidated ? UiRed : s.ValidLap ? UiGreen : UiAmber;
        }

        if (_proBottomState is not null)
        {
            // Any RaceGuard API error takes over the bottom bar, but in amber rather than red, and
            // it states that the local bridge still works.
            if (rgError)
            {
                _proBottomState.Text = rgRouteMissing
                    ? "● RaceGuard HTTP 404 • route absente côté site • Bridge local opérationnel"
                    : "● " + _proRaceGuardApiState.TrimStart('●', ' ') + " • Bridge local opérationnel";
                _proBottomState.ForeColor = UiAmber;
            }
            else
            {
                // Three cases: signed in with a game gives all green; signed in without a game
                // gives "jeu en attente"; signed out gives "Connexion requise". Only the first is
                // green.
                _proBottomState.Text = authenticated && gameDetected
                    ? "● Tout fonctionne correctement"
                    : authenticated
                    ? "● Bridge connecté • jeu en attente"
                    : "● Connexion requise";

                _proBottomState.ForeColor = authenticated && gameDetected
                    ? UiGreen
                    : UiAmber;
            }
        }

        // Page 1 is the race view. Each of its cards is rebuilt only while that page is shown.
        if (_proCurrentPage == 1 && _proCourseSummary is not null)
            _proCourseSummary.Text =
                $"Circuit : {Safe(s.TrackName)}\n" +
                $"Session : {Safe(s.SessionName)}\n" +
                $"Serveur : {Safe(s.ServerName)}\n" +
                $"Tour : {PositiveOrDash(s.LapNumber)} • P{PositiveOrDash(s.Position)}\n" +
                $"Temps restant : {FormatDuration(s.SessionTimeRemaining)}";

        if (_proCurrentPage == 1 && _proCourseDriver is not null)
            _proCourseDriver.Text =
                $"{Safe(s.DriverName)}\n" +
                $"#{Safe(s.CarNumber)} • {Safe(s.TeamName)}\n" +
                $"{Safe(string.IsNullOrWhiteSpace(s.VehicleName) ? s.CarDisplayName : s.VehicleName)}\n" +
                $"Classe : {Safe(s.VehicleClass)}";

        if (_proCurrentPage == 1 && _proCourseTiming is not null)
            _proCourseTiming.Text =
                $"Dernier : {(s.LapTimeMs > 0 ? FormatMs(s.LapTimeMs) : "--:--.---")}\n" +
                $"Meilleur : {(s.BestLapMs > 0 ? FormatMs(s.BestLapMs) : "--:--.---")}\n" +
                $"S1 {FormatMsOrDash(s.LiveSector1Ms)} • S2 {FormatMsOrDash(s.LiveSector2Ms)} • S3 {FormatMsOrDash(s.LiveSector3Ms)}\n" +
                $"Gap devant : {FormatGap(s.TimeGapCarAhead)}";

        if (_proCurrentPage == 1 && _proCourseWeather is not null)
            _proCourseWeather.Text =
                $"Piste : {s.TrackTempC:0.0} °C • Air : {s.AmbientTempC:0.0} °C\n" +
                $"Pluie : {s.RainPercent}% • Humidité piste : {s.AvgPathWetnessPercent}%\n" +
                $"Vent : {s.WindSpeedKph:0.0} km/h\nGrip : {s.TrackGripLevel}";

        if (_proCurrentPage == 1 && _proCourseSystem is not null)
        {
            _proCourseSystem.Text =
                $"RaceLive {(chkSendRaceLive.Checked ? "ON" : "OFF")}  •  TrackMap {(chkSendTrackMap.Checked ? "ON" : "OFF")}  •  " +
                $"Telemetry {(chkSendTelemetry.Checked ? "ON" : "OFF")}  •  REST {(chkSendRest.Checked ? "ON" : "OFF")}  •  " +
                $"{s.RaceLiveEntries?.Count ?? 0} voitures reçues";
            _proCourseSystem.ForeColor = s.HasTelemetry ? UiGreen : UiAmber;
        }

        // The live timing grid and the home feed refresh run on every call, whatever page is
        // current.
        UpdateLiveTimingGrid(s);
        _ = TryRefreshHomeDynamicFeedAsync(force: false);

        // Page 2 repeats the hotlap data with more detail than the header cards.
        if (_proCurrentPage == 2 && _proHotlapPageSummary is not null)
            _proHotlapPageSummary.Text =
                $"Dernier upload : {Safe(s.LastUploadMessage)}\n" +
                $"Dernier tour : {(s.LapTimeMs > 0 ? FormatMs(s.LapTimeMs) : "--:--.---")}\n" +
                $"Meilleur tour : {(s.BestLapMs > 0 ? FormatMs(s.BestLapMs) : "--:--.---")}\n" +
                $"Valide : {(s.ValidLap ? "OUI" : "NON")} • Invalidé : {(s.LapInvalidated ? "OUI" : "NON")}";

        if (_proCurrentPage == 2 && _proHotlapValidation is not null)
            _proHotlapValidation.Text =
                $"Only valid laps : {(_bridge.OnlyValidLaps ? "ON" : "OFF")}\n" +
                $"Pit : {(s.InPits ? "OUI" : "NON")} • Garage : {(s.InGarageStall ? "OUI" : "NON")}\n" +
                $"Filtre < 10 s : actif";

        if (_proCurrentPage == 2 && _proHotlapApi is not null)
            _proHotlapApi.Text =
                $"Envoi Hotlaps : {(chkSendHotlaps.Checked ? "ACTIF" : "OFF")}\n" +
                $"Site : {(authenticated ? "authentifié" : "déconnecté")}\n" +
                $"Dernier état : {Safe(s.SiteLinkState)}";

        if (_proCurrentPage == 3 && _proResultsSummary is not null)
            _proResultsSummary.Text =
                $"Session : {Safe(s.SessionName)}\n" +
                $"Circuit : {Safe(s.TrackName)}\n" +
                $"Pilote : {Safe(s.DriverName)}\n" +
                $"Position : P{PositiveOrDash(s.Position)}\n" +
                $"Phase : {Safe(s.RestGamePhase)}\n" +
                $"Fin détectée : {(s.RaceFinished ? "OUI" : "NON")}";

        // Runs on every call, whatever the page, so the field is up to date when page 3 opens. It
        // changes the text only while it still starts with "En attente", so a later state written
        // elsewhere is never overwritten here.
        if (s.RaceFinished && _proResultDetectState.StartsWith("En attente", StringComparison.OrdinalIgnoreCase))
            _proResultDetectState = "● Fin de session détectée • attente fichier résultat";

        if (_proCurrentPage == 3 && _proResultDetect is not null)
            _proResultDetect.Text = _proResultDetectState;
        if (_proCurrentPage == 3 && _proResultVerify is not null)
            _proResultVerify.Text = _proResultVerifyState;
        // A RaceGuard API error overrides the stored result state and shows the trimmed error text
        // as pending.
        if (_proCurrentPage == 3 && _proResultRaceGuard is not null)
            _proResultRaceGuard.Text = rgError ? "● En attente • " + _proRaceGuardApiState.TrimStart('●', ' ') : _proResultRaceGuardState;
        if (_proCurrentPage == 3 && _proResultSite is not null)
            _proResultSite.Text = _proResultSiteState;
        if (_proCurrentPage == 3 && _proResultArchive is not null)
            _proResultArchive.Text = _proResultArchiveState;
        if (_proCurrentPage == 4 && _proRaceControlAccess is not null)
        {
            // Race control counts as allowed if either receive or send permission is granted. Both
            // flags are still shown separately.
            bool allowed = _modulePermissions.RaceControlReceive || _modulePermissions.RaceControlSend;
            _proRaceControlAccess.Text = allowed
                ? $"● Autorisé • rôle {_modulePermissions.ModeLabel}\nRéception : {(_modulePermissions.RaceControlReceive ? "OUI" : "NON")} • Envoi : {(_modulePermissions.RaceControlSend ? "OUI" : "NON")}"
                : "● Non autorisé pour ce compte / cet événement";
        }

        if (_proCurrentPage == 4 && _proRaceControlSummary is not null)
            _proRaceControlSummary.Text =
                $"Polling : {(chkRaceControlPolling.Checked ? "ACTIF" : "OFF")}\n" +
                $"REST snapshot : {(chkSendRest.Checked ? "ACTIF" : "OFF")}\n" +
                $"REST enrichissement : {(chkRestEnrich.Checked ? "ACTIF" : "OFF")}";

        if (_proCurrentPage == 4 && _proRaceControlFlags is not null)
            _proRaceControlFlags.Text =
                $"Global : {Safe(s.FlagState)}\nS1 : {Safe(s.Sector1Flag)} • S2 : {Safe(s.Sector2Flag)} • S3 : {Safe(s.Sector3Flag)}\n" +
                $"Phase : {Safe(s.RestGamePhase)}\nDépart autorisé : {(s.RaceAllowedToStart ? "OUI" : "NON")}";

        if (_proCurrentPage == 4 && _proRaceControlServices is not null)
            _proRaceControlServices.Text =
                $"RaceLive : {(chkSendRaceLive.Checked ? "ON" : "OFF")} • {Safe(s.RaceLiveLinkState)}\n" +
                $"TrackMap : {(chkSendTrackMap.Checked ? "ON" : "OFF")}\n" +
                $"Telemetry : {(chkSendTelemetry.Checked ? "ON" : "OFF")} • {Safe(s.TelemetryLinkState)}";

        // The evidence score adds 25 points for each of the four checks, giving 0, 25, 50, 75 or
        // 100. It leaves out authentication, so it can reach 100 while `rgProtected` is false for
        // a signed-out user.
        int rgEvidenceScore = 0;
        if (rgApiOk) rgEvidenceScore += 25;
        if (_bridge.RaceGuardHasActiveSession) rgEvidenceScore += 25;
        if (rgHeartbeatFresh) rgEvidenceScore += 25;
        if (rgTelemetryFresh) rgEvidenceScore += 25;
        // Colour bands: 100 is green, 75 cyan, 50 amber, 25 or 0 red. Example: API OK, active
        // session and fresh heartbeat but stale telemetry gives 75, shown in cyan.
        Color rgScoreColor = rgEvidenceScore >= 100 ? UiGreen : rgEvidenceScore >= 75 ? UiCyan : rgEvidenceScore >= 50 ? UiAmber : UiRed;
        if (_proCurrentPage == 5 && _proRaceGuardHealthScore is not null)
        {
            _proRaceGuardHealthScore.Text = $"{rgEvidenceScore}%";
            _proRaceGuardHealthScore.ForeColor = rgScoreColor;
        }
        if (_proCurrentPage == 5 && _proRaceGuardHealthTrack is not null && _proRaceGuardHealthFill is not null)
        {
            // The fill bar scales with the track's client width. With a 200 px track and a score
            // of 75, the width is round(200 × 0.75) = 150 px, and the fill takes the track's full
            // height.
            int fillWidth = Math.Max(0, (int)Math.Round(_proRaceGuardHealthTrack.ClientSize.Width * (rgEvidenceScore / 100d)));
            _proRaceGuardHealthFill.BackColor = rgScoreColor;
            _proRaceGuardHealthFill.Size = new Size(fillWidth, _proRaceGuardHealthTrack.Height);
        }

        // Ages read "jamais" for the MinValue sentinel. Otherwise whole seconds are clamped at 0,
        // so a timestamp slightly ahead of the local clock never shows a negative age.
        string heartbeatAge = _bridge.RaceGuardLastHeartbeatSuccessUtc == DateTime.MinValue
            ? "jamais"
            : $"{Math.Max(0, (int)(DateTime.UtcNow - _bridge.RaceGuardLastHeartbeatSuccessUtc).TotalSeconds)} s";
        string telemetryAge = _bridge.RaceGuardLastTelemetrySuccessUtc == DateTime.MinValue
            ? "jamais"
            : $"{Math.Max(0, (int)(DateTime.UtcNow - _bridge.RaceGuardLastTelemetrySuccessUtc).TotalSeconds)} s";

        if (_proCurrentPage == 5 && _proRaceGuardPageSummary is not null)
        {
            // Summary precedence is protected, then missing route, then other error, then partial.
            // A missing route is checked before the general error because it is also part of
            // `rgError`.
            if (rgProtected)
                _proRaceGuardPageSummary.Text = "● PROTECTION ACTIVE\nAPI + session + heartbeat + télémétrie disponibles";
            else if (rgRouteMissing)
                _proRaceGuardPageSummary.Text = "● ROUTE RACEGUARD ABSENTE (HTTP 404)\nBridge prêt • reprise automatique dès disponibilité";
            else if (rgError)
                _proRaceGuardPageSummary.Text = "● API RACEGUARD EN ERREUR\n" + _proRaceGuardApiState.TrimStart('●', ' ');
            else
                _proRaceGuardPageSummary.Text = $"● SURVEILLANCE PARTIELLE\n{rgEvidenceScore}/100 preuves locales disponibles";

            // Outside protection or error, a score of 75 or more shows cyan; anything lower uses
            // the plain text colour.
            _proRaceGuardPageSummary.ForeColor = rgProtected ? UiGreen : rgError ? UiRed : rgEvidenceScore >= 75 ? UiCyan : UiText;
        }

        if (_proCurrentPage == 5 && _proRaceGuardApi is not null)
        {
            _proRaceGuardApi.Text =
                $"{(rgApiOk ? "● CONNECTÉ" : rgError ? "● ERREUR" : "● EN ATTENTE")}\nCompte : {(authenticated ? _bridge.AuthenticatedUser : "déconnecté")}\n{_proRaceGuardApiState.TrimStart('●', ' ')}";
            _proRaceGuardApi.ForeColor = rgApiOk ? UiCyan : rgError ? UiRed : UiAmber;
        }

        if (_proCurrentPage == 5 && _proRaceGuardHeartbeat is not null)
        {
            _proRaceGuardHeartbeat.Text =
                $"{(rgHeartbeatFresh ? "● OK" : "● EN ATTENTE")}\nDernier : {(_bridge.RaceGuardLastHeartbeatSuccessUtc == DateTime.MinValue ? "—" : _bridge.RaceGuardLastHeartbeatSuccessUtc.ToLocalTime().ToString("HH:mm:ss"))}\nÂge : {heartbeatAge} • cadence {_bridge.RaceGuardHeartbeatIntervalSeconds}s";
            _proRaceGuardHeartbeat.ForeColor = rgHeartbeatFresh ? UiGreen : UiAmber;
        }

        if (_proCurrentPage == 5 && _proRaceGuardTelemetry is not null)
        {
            _proRaceGuardTelemetry.Text =
                $"{(rgTelemetryFresh ? "● FLUX OK" : "● EN ATTENTE")}\nShared Memory : {(s.HasTelemetry ? "OK" : "NON")}\nÂge échantillon : {telemetryAge}";
            _proRaceGuardTelemetry.ForeColor = rgTelemetryFresh ? UiCyan : UiAmber;
        }

        if (_proCurrentPage == 5 && _proRaceGuardSession is not null)
        {
            string uid = _bridge.RaceGuardSessionUid;
            // Long session UIDs are cut to 22 characters plus an ellipsis: a 30-character UID
            // shows its first 22 characters followed by "…".
            if (uid.Length > 22) uid = uid[..22] + "…";
            _proRaceGuardSession.Text =
                $"{(_bridge.RaceGuardHasActiveSession ? "● ACTIVE" : "● EN ATTENTE")}\n{Safe(s.TrackName)} • {Safe(s.SessionName)}\nUID : {(string.IsNullOrWhiteSpace(uid) ? "—" : uid)}";
            _proRaceGuardSession.ForeColor = _bridge.RaceGuardHasActiveSession ? UiOrange : UiAmber;
        }

        if (_proCurrentPage == 5 && _proRaceGuardContext is not null)
        {
            // Any leading '#' is trimmed before one is added, so "#12" and "12" both display as
            // "#12".
            string car = string.IsNullOrWhiteSpace(s.CarNumber) ? "—" : "#" + s.CarNumber.TrimStart('#');
            _proRaceGuardContext.Text =
                $"{Safe(s.DriverName)}  ·  {car}\n{Safe(s.TeamName)}\n{Safe(s.CarDisplayName)}\n{Safe(s.TrackName)}  ·  {Safe(s.SessionName)}";
        }

        if (_proCurrentPage == 5 && _proRaceGuardForces is not null)
        {
            // Speed is clamped to zero or more and total G is shown as an absolute value. The XYZ
            // components keep their signs.
            _proRaceGuardForces.Text =
                $"Vitesse : {Math.Max(0d, s.SpeedKph):0} km/h\nG total : {Math.Abs(s.GForce):0.00} g\nXYZ : {s.AccelX:0.00} / {s.AccelY:0.00} / {s.AccelZ:0.00}\nGrip piste : {s.TrackGripLevel}";
            // Total G of 4.5 g or more turns amber; otherwise a fixed light grey-blue is used
            // instead of a theme colour.
            _proRaceGuardForces.ForeColor = Math.Abs(s.GForce) >= 4.5 ? UiAmber : Color.FromArgb(211, 219, 231);
        }

        if (_proCurrentPage == 5 && _proRaceGuardBuild is not null)
        {
            _proRaceGuardBuild.Text =
                $"{Safe(s.Game).ToUpperInvariant()}  ·  build {Safe(s.GameBuild)}\nSource : {Safe(s.GameBuildSource)}\nPhase : {s.GamePhase}  ·  {Safe(s.RestGamePhase)}\nRealtime : {(s.InRealtime ? "OUI" : "NON")}";
        }

        if (_proCurrentPage == 5 && _proRaceGuardChain is not null)
        {
            _proRaceGuardChain.Text =
                $"API {(rgApiOk ? "●" : "○")}  ·  SESSION {(_bridge.RaceGuardHasActiveSession ? "●" : "○")}\nHB {(rgHeartbeatFresh ? "●" : "○")}  ·  TEL {(rgTelemetryFresh ? "●" : "○")}\nPreuves : {rgEvidenceScore / 25}/4\nBridge {AppVersion}";
            // At 75 or more the chain uses the neutral text colour. Below that it takes the amber
            // or red band colour.
            _proRaceGuardChain.ForeColor = rgEvidenceScore >= 75 ? UiText : rgScoreColor;
        }

        if (_proCurrentPage == 5 && _proRaceGuardIntegrity is not null)
        {
            // Precedence is missing route, then other API error, then complete or incomplete
            // chain. Only the last two show the bridge's last server message.
            _proRaceGuardIntegrity.Text = rgRouteMissing
                ? "Validation serveur indisponible : endpoint RaceGuard absent (HTTP 404)."
                : rgError
                    ? "Validation serveur indisponible : " + _proRaceGuardApiState.TrimStart('●', ' ') + "."
                    : rgProtected
                        ? "Chaîne locale complète. Dernier message serveur : " + Safe(_bridge.RaceGuardLastApiMessage)
                        : "Chaîne incomplète. Dernier message serveur : " + Safe(_bridge.RaceGuardLastApiMessage);
        }

        if (_proCurrentPage == 6 && _proObsPageSummary is not null)
            _proObsPageSummary.Text =
                $"Director : {(chkAutoStream.Checked ? "ON" : "OFF")}\n" +
                $"État : {Safe(s.StreamAutoStatus)}\nFeature : {Safe(s.StreamAutoFeature)}\nÉvénement : {Safe(s.StreamAutoEventType)}";

        if (_proCurrentPage == 6 && _proObsReplay is not null)
            _proObsReplay.Text =
                $"Replay Director : {(chkBroadcastReplay.Checked ? "ON" : "OFF")}\nMode : {(IsReplayMode(s) ? "REPLAY" : "LIVE")}\nStatut : {Safe(s.StreamAutoReplayStatus)}";

        if (_proCurrentPage == 6 && _proObsTarget is not null)
            _proObsTarget.Text =
                $"Cible : {Safe(s.StreamAutoTarget)}\nCaméra : {(string.Equals(s.Game, "rf2", StringComparison.OrdinalIgnoreCase) ? Safe(s.StreamAutoCameraLabel) : s.StreamAutoAppliedCamera.ToString())}\nOnboard : {Safe(s.StreamAutoOnboardStatus)}";

        // The overlay card is skipped when the current simulator is exactly "rf2" (this comparison
        // is case-sensitive), so it keeps whatever text it last had.
        if (_proCurrentPage == 6 && _proObsOverlay is not null && CurrentProSimulatorGame != "rf2")
            _proObsOverlay.Text =
                $"Master : {(chkOverlayMaster.Checked ? "ON" : "OFF")}\nMode rendu : {Safe(_settings.OverlayRenderMode)}\nProfil : {TalvaVik.Overlay.OverlayProfileCatalog.LabelFor(_settings.OverlayTheme)}\nReplay transition : {(chkBroadcastReplay.Checked ? "prête" : "off")}";
    }
}
