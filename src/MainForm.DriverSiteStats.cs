/*
 * Fetches the signed-in driver's site profile and SRH ratings, keeps a per-account disk cache of
 * them, and paints them into the profile header, stats line, division badge, rank badges and
 * progress bars. RefreshDriverSiteStatsAsync allows one fetch at a time and at most one every 60
 * seconds unless forced. When the account changes, it shows the cached profile first. It queues
 * rendering onto the UI thread and checks that the same account is still signed in.
 * RenderDriverSiteStats hands off to UpdateSrhRankBadges, which reads the _proDriverSiteStats
 * field, so that field is assigned before each render. SyncRaceOsHistoryRatingAsync separately
 * uploads race history entries that the server reports as missing.
 */
using System;
using System.Drawing;
using System.Net.WebSockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;
using TalvaVik.Bridge;
using TalvaVik.Utils;

namespace TalvaVik;

public partial class MainForm : Form
{
    /// <summary>
    /// Matching ignores case and surrounding spaces. A null or unknown name falls back to a
    /// grey-blue accent.
    /// </summary>
    private static Color SiteDivisionAccent(string key) =>
        (key ?? string.Empty).Trim().ToLowerInvariant() switch
        {
            "pro" => Color.FromArgb(255, 92, 0),
            "elite" => Color.FromArgb(185, 92, 255),
            "diamond" => Color.FromArgb(66, 196, 255),
            "platinum" => Color.FromArgb(84, 225, 191),
            "gold" => Color.FromArgb(255, 196, 46),
            "silver" => Color.FromArgb(205, 218, 238),
            "bronze" => Color.FromArgb(226, 139, 62),
            _ => Color.FromArgb(145, 157, 180),
        };

    /// <summary>
    /// Interpolates each channel from background (amount 0) to foreground (amount 1), and the
    /// result is always opaque. Example: background red 30, foreground red 230, amount 0.1 gives 30
    /// + 200 × 0.1 = 50.
    /// </summary>
    private static Color BlendOpaque(Color background, Color foreground, double amount)
    {
        amount = Math.Clamp(amount, 0, 1);
        int r = (int)Math.Round(background.R + (foreground.R - background.R) * amount);
        int g = (int)Math.Round(background.G + (foreground.G - background.G) * amount);
        int b = (int)Math.Round(background.B + (foreground.B - background.B) * amount);
        return Color.FromArgb(Math.Clamp(r, 0, 255), Math.Clamp(g, 0, 255), Math.Clamp(b, 0, 255));
    }

    /// <summary>
    /// A null stats value renders the signed-out state: a DRIVER role badge, an empty avatar, the
    /// "site update required" line and a dash badge. Every control is skipped if it is missing or
    /// disposed.
    /// </summary>
    private void RenderDriverSiteStats(DriverSiteStatsApiClient.DriverSiteStats? stats)
    {
        // When the site supplies a name, it goes into the header and the separate in-game name
        // label is blanked.
        if (stats is not null && !string.IsNullOrWhiteSpace(stats.DriverName))
        {
            if (_proHeaderAccount is not null && !_proHeaderAccount.IsDisposed)
                _proHeaderAccount.Text = stats.DriverName.Trim();
            if (_proSiteInGameName is not null && !_proSiteInGameName.IsDisposed)
                _proSiteInGameName.Text = string.Empty;
        }

        if (stats is not null)
        {
            SetCountryFlag(_proSiteNationalityFlag, stats.Country);
            UpdateSiteRoleBadge(stats.Role);
            LoadSiteProfileAvatarAsync(stats.AvatarUrl);
        }
        else
        {
            UpdateSiteRoleBadge("DRIVER");
            LoadSiteProfileAvatarAsync(string.Empty);
        }

        // The badges read _proDriverSiteStats rather than this parameter, so callers set the field
        // before rendering.
        UpdateSrhRankBadges(stats is not null);

        if (_proSiteStatsLine is not null && !_proSiteStatsLine.IsDisposed)
        {
            // Layout is suspended while the parts are cleared and re-added. The finally block
            // resumes it even if adding a part throws.
            _proSiteStatsLine.SuspendLayout();
            try
            {
                _proSiteStatsLine.Controls.Clear();
                // A missing profile and a profile without SRH data get the same message.
                if (stats is null || !stats.HasSrh)
                {
                    AddProGlobalStatPart("SRH : mise à jour du site requise", UiMuted, false);
                }
                else
                {
                    AddProGlobalStatPart($"Courses : {stats.Races}", UiMuted, false);
                    AddProGlobalStatPart("·", UiMuted, false);
                    AddProGlobalStatPart($"V : {stats.Wins}", UiMuted, false);
                    AddProGlobalStatPart("·", UiMuted, false);
                    AddProGlobalStatPart($"P : {stats.Podiums}", UiMuted, false);
                    AddProGlobalStatPart("·", UiMuted, false);
                    // The "0" format rounds DR to a whole number for display.
                    AddProGlobalStatPart($"DR : {stats.SrhDr:0}", UiOrange, true);
                }
            }
            finally
            {
                _proSiteStatsLine.ResumeLayout();
            }
        }

        if (_proSiteDivisionBadge is not null && !_proSiteDivisionBadge.IsDisposed)
        {
            // The property pattern also covers a null stats value, and yields an empty badge
            // without SRH data.
            var badge = stats is { HasSrh: true } ? stats.SrhDrBadge : "";
            var text = string.IsNullOrWhiteSpace(badge) ? "—" : $"SRH {badge}";
            _proSiteDivisionBadge.Text = text;
            // The accent follows the badge's first letter, tested in the order P, G, S, B. Any
            // other letter, or an empty badge, keeps UiMuted. The background is a 10% tint of the
            // accent over UiPanel.
            var accent = badge.StartsWith("P", StringComparison.OrdinalIgnoreCase) ? SiteDivisionAccent("platinum")
                : badge.StartsWith("G", StringComparison.OrdinalIgnoreCase) ? SiteDivisionAccent("gold")
                : badge.StartsWith("S", StringComparison.OrdinalIgnoreCase) ? SiteDivisionAccent("silver")
                : badge.StartsWith("B", StringComparison.OrdinalIgnoreCase) ? SiteDivisionAccent("bronze")
                : UiMuted;
            _proSiteDivisionBadge.ForeColor = accent;
            _proSiteDivisionBadge.BackColor = BlendOpaque(UiPanel, accent, 0.1);
        }
    }

    private async Task RefreshDriverSiteStatsAsync(bool force = false)
    {
        // Clearing the remembered account makes the next sign-in count as an account change, which
        // reloads its disk cache.
        if (!_bridge.IsAuthenticated || string.IsNullOrWhiteSpace(_bridge.AuthenticatedUser))
        {
            _proProfileCacheAccount = string.Empty;
            _proDriverSiteStats = null;
            if (!IsDisposed)
                RenderDriverSiteStats(null);
            return;
        }

        var account = _bridge.AuthenticatedUser;
        // The disk cache is read only when the account changes. This lets a new account show its
        // last saved profile before the network answers; its fetch does not wait out the previous
        // account's 60-second limit.
        if (!string.Equals(_proProfileCacheAccount, account, StringComparison.OrdinalIgnoreCase))
        {
            _proProfileCacheAccount = account;
            // Resetting the last fetch time lets the new account fetch at once, whatever the
            // previous account's timing.
            _proDriverSiteStatsLastFetchUtc = DateTime.MinValue;
            var cached = BridgeProfileCache.Load(account);
            _proDriverSiteStats = cached;
            if (cached is not null && !IsDisposed && IsHandleCreated)
            {
                // BeginInvoke needs a created handle. The queued render checks the account again
                // because a switch can happen before it runs.
                BeginInvoke(() =>
                {
                    if (!IsDisposed
                        && string.Equals(_bridge.AuthenticatedUser, account, StringComparison.OrdinalIgnoreCase))
                    {
                        RenderDriverSiteStats(cached);
                    }
                });
            }
        }

        // A call made while a fetch is running returns at once rather than waiting for that fetch.
        if (_proDriverSiteStatsFetchRunning)
            return;
        if (!force && (DateTime.UtcNow - _proDriverSiteStatsLastFetchUtc).TotalSeconds < 60)
            return;

        _proDriverSiteStatsFetchRunning = true;
        // The timestamp is set before the request, so a failed or empty request still starts a new
        // 60-second window.
        _proDriverSiteStatsLastFetchUtc = DateTime.UtcNow;
        try
        {
            DriverSiteStatsApiClient.DriverSiteStats? stats;
            try
            {
                // After ConfigureAwait(false) the rest of the method may run off the UI thread,
                // which is why rendering goes through BeginInvoke.
                stats = await _proDriverSiteStatsApi.GetAsync(account).ConfigureAwait(false);

                var latest = stats;
                // A null answer leaves both the cache and the display unchanged.
                if (latest is null) return;

                // The cache is written even if the form has since been disposed, so the next
                // session can still show this result.
                BridgeProfileCache.Save(account, latest);
                if (IsDisposed || !IsHandleCreated) return;

                BeginInvoke(() =>
                {
                    if (IsDisposed) return;
                    if (!string.Equals(_bridge.AuthenticatedUser, account, StringComparison.OrdinalIgnoreCase))
                        return;
                    _proDriverSiteStats = latest;
                    RenderDriverSiteStats(latest);
                });
            }
            catch (Exception ex)
            {
                BridgeDebugLog.WriteException("SRH_PROFILE_REFRESH", ex);
                // Conserver le cache / les dernières données affichées en cas d'erreur réseau transitoire.
                return;
            }
        }
        finally
        {
            // Cleared in finally so that an exception or an early return cannot block later
            // refreshes.
            _proDriverSiteStatsFetchRunning = false;
        }
    }

    /// <summary>
    /// Needs an authenticated bridge with a positive user id. It takes the locally fetched history
    /// index and asks the server which keys it lacks. It then fetches details only for those keys
    /// and imports them in batches of up to 10.
    /// </summary>
    private async Task SyncRaceOsHistoryRatingAsync()
    {
        if (!_bridge.IsAuthenticated || _bridge.AuthenticatedUserId <= 0 || string.IsNullOrWhiteSpace(_bridge.AuthenticatedUser))
            return;

        var index = await RaceOsOfficialRatingClient.FetchRaceHistoryIndexAsync(maxPages: 2, take: 25).ConfigureAwait(false);
        Log($"RACEOS_HISTORY_INDEX auth={index.Authenticated} refs={index.References.Count} source={index.Source}");
        if (!index.Authenticated || index.References.Count == 0)
            return;

        var status = await _proRaceOsHistorySyncApi.GetMissingAsync(index.References, _bridge.AuthenticatedUser, _bridge.AuthenticatedUserId).ConfigureAwait(false);
        Log($"RACEOS_HISTORY_STATUS ok={status.Ok} missing={status.Missing.Count} msg={status.Message}");
        // A failed status check or an empty missing list ends the sync with no detail fetches.
        if (!status.Ok || status.Missing.Count == 0)
            return;

        var fetched = 0;
        var batch = new System.Collections.Generic.List<RaceOsOfficialRatingClient.RaceHistoryRace>(10);
        foreach (var reference in index.References)
        {
            if (!status.Missing.Contains(reference.HistoryKey))
                continue;
            // At most 12 detail fetches are made per sync. Skipped details count toward the cap.
            // Example: 15 missing entries give 12 fetches, then one import of 10 and a final
            // import of 2.
            if (fetched >= 12)
                break;
            fetched++;
            var detail = await RaceOsOfficialRatingClient.FetchRaceHistoryDetailAsync(reference, index.PlayerNames).ConfigureAwait(false);
            if (detail.Race is null)
            {
                Log($"RACEOS_HISTORY_DETAIL_SKIP key={reference.HistoryKey} source={detail.Source}");
                continue;
            }
            batch.Add(detail.Race);
            if (batch.Count >= 10)
            {
                var import = await _proRaceOsHistorySyncApi.ImportAsync(batch, _bridge.AuthenticatedUser, _bridge.AuthenticatedUserId).ConfigureAwait(false);
                Log($"RACEOS_HISTORY_IMPORT ok={import.Ok} msg={import.Message}");
                // The batch is cleared before its result is checked, so a failed batch is dropped
                // and the remaining references are not fetched.
                batch.Clear();
                if (!import.Ok)
                    return;
            }
        }

        if (batch.Count > 0)
        {
            var import = await _proRaceOsHistorySyncApi.ImportAsync(batch, _bridge.AuthenticatedUser, _bridge.AuthenticatedUserId).ConfigureAwait(false);
            Log($"RACEOS_HISTORY_IMPORT_FINAL ok={import.Ok} msg={import.Message}");
        }
    }

    private void UpdateSrhRankBadges(bool siteAuthenticated)
    {
        // Le bridge n'affiche jamais d'estimation : seul un score serveur (site) alimente ces badges.
        var stats = siteAuthenticated ? _proDriverSiteStats : null;
        // Scores count as shown only when SRH data exists and is enabled on the site.
        var hasServerScores = stats?.HasSrh == true && stats.SrhEnabled;

        _proDriverRankBadge?.SetRating(
            "DR",
            stats?.SrhDrBadge ?? "",
            stats?.SrhDr ?? 0,
            hasServerScores);
        _proSafetyRankBadge?.SetRating(
            "SR",
            stats?.SrhSrBadge ?? "",
            stats?.SrhSr ?? 0,
            hasServerScores);

        // Progress is computed whenever SRH data exists. With SRH disabled it is passed along but
        // flagged as not shown.
        var drProgress = stats?.HasSrh == true ? SrhDrSubgradeProgress(stats.SrhDr) : 0;
        var srProgress = stats?.HasSrh == true ? SrhSrSubgradeProgress(stats.SrhSr) : 0;
        UpdateProfileProgressBars(
            drProgress,
            stats?.SrhDrBadge,
            hasServerScores,
            srProgress,
            stats?.SrhSrBadge,
            hasServerScores);

        if (_proRaceOsDiag is not null && !_proRaceOsDiag.IsDisposed)
        {
            // Priority: signed out, then SRH disabled on the site, then site data present, else
            // the site module needs updating.
            _proRaceOsDiag.Text = !siteAuthenticated
                ? "SRH • compte déconnecté"
                : stats?.HasSrh == true
                    ? !stats.SrhEnabled ? "SRH • désactivé sur le site" : "SRH • données du site"
                    : "SRH • module site à mettre à jour";
            _proRaceOsDiag.ForeColor = hasServerScores ? Color.FromArgb(112, 210, 173) : UiMuted;
        }
    }

    private static double SrhDrSubgradeProgress(double score)
    {
        // DR below 750 has no progress. Above it, progress is the position within 125-point bands.
        // Example: 900 gives (150 % 125) / 125 = 20%.
        if (score < 750) return 0;
        return Math.Clamp((score - 750) % 125d / 125d * 100d, 0, 100);
    }

    private static double SrhSrSubgradeProgress(double score)
    {
        // SR bands are 5/12 of a point wide. Example: 1.0 % 0.4167 ≈ 0.1667, which is 40%. A
        // negative score gives a negative remainder, which the clamp turns into 0.
        const double step = 5 / 12d;
        return Math.Clamp(score % step / step * 100d, 0, 100);
    }
}
