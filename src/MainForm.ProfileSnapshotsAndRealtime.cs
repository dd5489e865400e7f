/*
 * Drives the main form's live dashboard. It rebuilds the per-class best-lap badges from live
 * timing rows, formats times and team names, and puts every status widget into an idle state when
 * no game runs. It also loads the profile avatar over HTTP and collapses bursts of telemetry
 * snapshots into single renders on the UI thread. Realtime transport callbacks arrive off the UI
 * thread, so each one goes through BeginInvoke first. The snapshot path shares
 * _proPendingUiSnapshot and _proLastUiSnapshot under _proSnapshotQueueGate, plus an Interlocked
 * flag that keeps at most one drain queued.
 */
#region File - MainForm.cs
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows.Forms;
using System.Runtime.CompilerServices;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using TalvaVik.Bridge;
using TalvaVik.Models;

namespace TalvaVik;

public partial class MainForm : Form
{
    /// <summary>
    /// Builds one badge per cleaned category, holding that class's fastest car that is not retired,
    /// with classes sorted by LiveTimingCategorySortKey. When the signature matches the last one
    /// drawn, nothing is rebuilt, so repeated identical updates do not dispose and recreate the
    /// controls.
    /// </summary>
    private void UpdateClassBestLaps(List<RaceLiveEntrySnapshot> rows)
    {
        if (_proClassBestLapsPanel == null || _proClassBestLapsPanel.IsDisposed) return;

        // Rows whose BestLapMs is zero or less are dropped, so a class with no timed lap gets no
        // badge. Because OrderBy is stable, two cars tied on lap time keep the one that came first
        // in the input.
        var classes = rows
            .Where(r => r.BestLapMs > 0 && !r.IsRetired)
            .GroupBy(r => CleanLiveTimingCategory(r.CarCategory))
            .Select(g => g.OrderBy(r => r.BestLapMs).First())
            .OrderBy(r => LiveTimingCategorySortKey(CleanLiveTimingCategory(r.CarCategory)))
            .ToList();

        // The signature holds one "category:ms:driver" part per class, e.g.
        // "A:95000:Name|B:101234:Other". A new holder, a new time or a class appearing or
        // vanishing changes it and forces a rebuild.
        var signature = string.Join("|", classes.Select(r => $"{CleanLiveTimingCategory(r.CarCategory)}:{r.BestLapMs}:{r.DriverName}"));
        if (signature == _proClassBestLapsSignature) return;
        _proClassBestLapsSignature = signature;

        // Layout is suspended while all badges are added and resumed in finally. This gives one
        // layout pass, including on the early return for the empty case.
        _proClassBestLapsPanel.SuspendLayout();
        try
        {
            // Clearing removes the child controls but does not dispose them or the fonts they were
            // given, so they are disposed once removed.
            ClearAndDisposeControls(_proClassBestLapsPanel);
            if (classes.Count == 0)
            {
                _proClassBestLapsPanel.Controls.Add(new Label
                {
                    AutoSize = false,
                    Width = 250,
                    Height = 36,
                    Text = "En attente des meilleurs tours...",
                    ForeColor = UiMuted,
                    Font = new Font("Segoe UI", 8.5f),
                    TextAlign = ContentAlignment.MiddleLeft
                });
                return;
            }

            foreach (var row in classes)
            {
                var category = CleanLiveTimingCategory(row.CarCategory);
                var cat = GetLiveTimingCategoryColor(category);
                // Each badge is a fixed 212x52 panel with a right margin of 9, so the badges line
                // up side by side in the parent panel.
                var badge = new Panel
                {
                    Width = 212,
                    Height = 52,
                    Margin = new Padding(0, 0, 9, 0),
                    BackColor = Color.FromArgb(11, 22, 33),
                    Padding = new Padding(6, 5, 8, 5)
                };
                // The handler captures this badge's category colour and redraws the border at
                // alpha 105 on each paint.
                badge.Paint += (_, e) => DrawPanelBorder(e.Graphics, badge.ClientRectangle, Color.FromArgb(105, cat), 1f);

                // Whether a badge image exists decides the layout. With an image there are two
                // columns, a 46 px logo and the rest for text. Without one there is a single
                // full-width text column.
                var image = GetCategoryBadgeImage(category);
                var content = new TableLayoutPanel
                {
                    Dock = DockStyle.Fill,
                    ColumnCount = image == null ? 1 : 2,
                    RowCount = 1,
                    BackColor = Color.Transparent,
                    Margin = Padding.Empty,
                    Padding = Padding.Empty
                };
                if (image != null)
                {
                    content.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 46));
                    content.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
                    var logo = new PictureBox
                    {
                        Dock = DockStyle.Fill,
                        Image = image,
                        SizeMode = PictureBoxSizeMode.Zoom,
                        BackColor = Color.Transparent,
                        Margin = new Padding(0, 2, 6, 2),
                        Padding = new Padding(1)
                    };
                    content.Controls.Add(logo, 0, 0);
                }
                else
                {
                    content.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
                }

                // Shows the formatted best lap above the driver name. The Font created here
                // belongs to the label, and DisposeControlTree disposes it when the badge is
                // cleared. Left padding is larger when there is no logo.
                var info = new Label
                {
                    Dock = DockStyle.Fill,
                    Text = FormatMs(row.BestLapMs) + "\n" + Safe(row.DriverName),
                    ForeColor = Color.White,
                    Font = new Font("Segoe UI Semibold", 8.1f, FontStyle.Bold),
                    TextAlign = ContentAlignment.MiddleLeft,
                    AutoEllipsis = true,
                    Padding = new Padding(image != null ? 2 : 7, 2, 0, 1)
                };
                // The column index follows the column count chosen above: 1 beside a logo, 0
                // otherwise.
                content.Controls.Add(info, image != null ? 1 : 0, 0);
                badge.Controls.Add(content);
                _proClassBestLapsPanel.Controls.Add(badge);
            }
        }
        finally
        {
            _proClassBestLapsPanel.ResumeLayout();
        }
    }

    /// <summary>
    /// The children are copied to an array before Clear, because Clear empties the collection being
    /// read. Each removed tree is then disposed.
    /// </summary>
    private static void ClearAndDisposeControls(Control parent)
    {
        var previous = parent.Controls.Cast<Control>().ToArray();
        parent.Controls.Clear();
        foreach (var control in previous) DisposeControlTree(control);
    }

    /// <summary>
    /// Disposes depth-first, children before parent. The child list is copied first because
    /// disposing a child removes it from its parent's Controls. A Label's font is read before
    /// Dispose and released after it; fonts of other control types are left alone.
    /// </summary>
    private static void DisposeControlTree(Control control)
    {
        foreach (var child in control.Controls.Cast<Control>().ToList()) DisposeControlTree(child);
        var font = control is Label ? control.Font : null;
        control.Dispose();
        font?.Dispose();
    }

    /// <summary>
    /// Tries, in order, the entry's team name, the portrait client's cached team for this driver
    /// and Steam id, and the car display name. It returns the first usable value that does not
    /// match the car name, model or brand (trimmed, case-insensitive). For example, a TeamName of
    /// "GT3" is rejected as a class label, so a cached "X Racing" wins. A null entry, or no
    /// candidate passing, gives "—".
    /// </summary>
    private static string ResolveLiveTimingTeamName(RaceLiveEntrySnapshot? entry)
    {
        if (entry == null) return "—";
        var candidates = new[]
        {
            entry.TeamName ?? string.Empty,
            DriverPortraitApiClient.GetCachedTeamName(entry.DriverName, entry.SteamId) ?? string.Empty,
            entry.CarDisplayName ?? string.Empty
        };

        foreach (var raw in candidates)
        {
            var value = (raw ?? string.Empty).Trim();
            if (!IsUsableLiveTimingTeamName(value)) continue;
            if (string.Equals(value, (entry.CarName ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase)) continue;
            if (string.Equals(value, (entry.CarModel ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase)) continue;
            if (string.Equals(value, (entry.CarBrand ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase)) continue;
            return value;
        }
        return "—";
    }

    /// <summary>
    /// After trimming and upper-casing, blanks, session or class labels and placeholder words are
    /// rejected. So "lmp2 " and "n/a" both count as unusable team names.
    /// </summary>
    private static bool IsUsableLiveTimingTeamName(string? value)
    {
        var v = (value ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(v)) return false;
        var upper = v.ToUpperInvariant();
        if (upper is "HYPERCAR" or "PRACTICE" or "HY" or "LMH" or "GT3" or "GTE" or "LMDH" or "LMP2" or "LMP3" or "RACE" or "LMGT3" or "QUALIFYING") return false;
        if (upper is "UNKNOWN" or "UNKNOWN TEAM" or "NONE" or "NULL" or "N/A" or "-" or "--") return false;
        return true;
    }

    /// <summary>
    /// Prefers the car number, then the driver name, then position plus category. For example, car
    /// number "7 " gives "car:7". The prefixes keep a car number from colliding with a driver whose
    /// name is the same text.
    /// </summary>
    private static string BuildLiveTimingRowKey(RaceLiveEntrySnapshot row)
    {
        if (!string.IsNullOrWhiteSpace(row.CarNumber)) return "car:" + row.CarNumber.Trim();
        if (!string.IsNullOrWhiteSpace(row.DriverName)) return "driver:" + row.DriverName.Trim();
        return $"pos:{row.Position}:{row.CarCategory}";
    }

    /// <summary>
    /// Zero or negative times show a placeholder with the same shape as a formatted lap.
    /// </summary>
    internal static string FormatMsOrDash(int ms) { return ms > 0 ? FormatMs(ms) : "--:--.---"; }

    /// <summary>
    /// NaN, infinite or non-positive gaps show "-". Otherwise the gap gets a plus sign and three
    /// decimals, e.g. 1.5 gives "+1.500s".
    /// </summary>
    private static string FormatGap(double seconds)
    {
        if (double.IsNaN(seconds) || double.IsInfinity(seconds) || seconds <= 0.0) return "-";
        return $"+{seconds:0.000}s";
    }


    /// <summary>
    /// Hours appear only from one hour up, and TotalHours keeps long spans from wrapping. For
    /// example, 3725 s gives "01:02:05", 125 s gives "02:05", and 90000 s gives "25:00:00".
    /// </summary>
    private static string FormatDuration(double seconds){
        if (double.IsNaN(seconds) || double.IsInfinity(seconds) || seconds <= 0) return "-";
        var ts=TimeSpan.FromSeconds(seconds);
        if (ts.TotalHours>=1) return $"{(int)ts.TotalHours:00}:{ts.Minutes:00}:{ts.Seconds:00}";
        return $"{ts.Minutes:00}:{ts.Seconds:00}";
    }

    /// <summary>
    /// Resets the status widgets for the no-game case: authentication labels and account name, site
    /// stats, game, session and guard placeholders, and a non-forced home feed refresh. Each widget
    /// is null-checked before it is touched.
    /// </summary>
    private void UpdateStatusDeckWithoutGame()
    {
        if (_proLogoutButton != null) _proLogoutButton.Visible = _bridge.IsAuthenticated;
        if (_proHeaderConnectionState != null)
        {
            _proHeaderConnectionState.Text = _bridge.IsAuthenticated ? "● Connecté" : "● Déconnecté";
            _proHeaderConnectionState.ForeColor = _bridge.IsAuthenticated ? UiGreen : UiRed;
        }
        if (_proSiteState != null)
        {
            var authenticated = _bridge.IsAuthenticated;
            _proSiteState.Text = authenticated ? "● Connecté" : "● Déconnecté";
            _proSiteState.ForeColor = authenticated ? UiGreen : UiRed;
            // The account label falls back from the site stats driver name, to the bridge's
            // authenticated user, to the generic label.
            if (_proHeaderAccount != null) _proHeaderAccount.Text = authenticated ? (!string.IsNullOrWhiteSpace(_proDriverSiteStats?.DriverName) ? _proDriverSiteStats!.DriverName : (!string.IsNullOrWhiteSpace(_bridge.AuthenticatedUser) ? _bridge.AuthenticatedUser : "Compte")) : "Compte déconnecté";
            _proSiteDetail.Text = authenticated ? "API BrinoDex : OK" : "Connexion requise";
            UpdateSrhRankBadges(authenticated);
            // When signed in, stats refresh without forcing. After sign-out, stats are rendered
            // empty only if some were loaded, so an already empty panel is not redrawn.
            if (authenticated)
            {
                RefreshDriverSiteStatsAsync(force: false);
            }
            else
            {
                if (_proDriverSiteStats != null)
                {
                    RenderDriverSiteStats(null);
                }
            }
        }
        UpdateHeaderGameChips(null);

        if (_proGameState != null)
        {
            _proGameState.Text = "● Jeu non détecté";
            _proGameState.ForeColor = UiAmber;
            _proGameDetail.Text = "LMU / rFactor2 en attente";
        }
        if (_proSessionState != null)
        {
            _proSessionState.Text = "Aucune session";
            _proSessionDetail.Text = "En attente du jeu";
            SetCountryFlag(_proSessionCountryFlag, string.Empty);
        }
        if (_proRaceGuardState != null)
        {
            _proRaceGuardState.Text = _bridge.IsAuthenticated ? "● Agent prêt" : "● En attente";
            _proRaceGuardDetail.Text = _bridge.IsAuthenticated ? "RaceGuard prêt • session en attente" : "Connexion site requise";
        }
        // Registration counts if either the bridge flag is set or the API state kind is
        // "connected". Registration is worth 25 points, one of four proofs, so the chain shows
        // healthScore / 25 as "1/4" or "0/4".
        var registered = _bridge.RaceGuardRegistered || string.Equals(_proRaceGuardApiStateKind, "connected", StringComparison.OrdinalIgnoreCase);
        var healthScore = registered ? 25 : 0;
        if (_proRaceGuardHealthScore != null) { _proRaceGuardHealthScore.Text = $"{healthScore}%"; _proRaceGuardHealthScore.ForeColor = registered ? UiCyan : UiAmber; }
        if (_proRaceGuardHealthTrack != null && _proRaceGuardHealthFill != null)
        {
            _proRaceGuardHealthFill.BackColor = registered ? UiCyan : UiAmber;
            // The fill width is the track width times the score fraction. For example, a 200 px
            // track at 25% gives a 50 px fill, and a score of 0 gives zero width.
            _proRaceGuardHealthFill.Size = new Size((int)Math.Round(_proRaceGuardHealthTrack.ClientSize.Width * (healthScore / 100.0)), _proRaceGuardHealthTrack.Height);
        }
        if (_proRaceGuardChain != null) { _proRaceGuardChain.Text = $"API {(registered ? "●" : "○")}     SESSION ○     HEARTBEAT ○     TÉLÉMÉTRIE ○\nPreuves locales : {healthScore / 25}/4 • Bridge {AppVersion}"; _proRaceGuardChain.ForeColor = registered ? UiCyan : UiMuted; }
        if (_proRaceGuardContext != null) _proRaceGuardContext.Text = "Aucun pilote en piste\nAucune voiture active\nEn attente de LMU / rFactor 2";
        if (_proRaceGuardForces != null) _proRaceGuardForces.Text = "Vitesse : —\nG total : —\nXYZ : —\nGrip piste : —";
        if (_proRaceGuardBuild != null) _proRaceGuardBuild.Text = "Jeu : non détecté\nBuild : —\nPhase : —\nRealtime : NON";
        if (_proRaceGuardApi != null) { _proRaceGuardApi.Text = registered ? "● CONNECTÉ\nInstallation enregistrée\nSession jeu en attente" : _proRaceGuardApiState; _proRaceGuardApi.ForeColor = registered ? UiCyan : UiAmber; }


        if (_proBottomState != null)
        {
            _proBottomState.Text = _bridge.IsAuthenticated ? "● Bridge connecté • jeu en attente" : "● Connexion requise";
            _proBottomState.ForeColor = UiAmber;
        }
        if (_proCourseSummary != null) _proCourseSummary.Text = "Aucune session détectée. Lance Le Mans Ultimate ou rFactor 2.";
        if (_proRaceGuardPageSummary != null) _proRaceGuardPageSummary.Text = _bridge.IsAuthenticated ? "● AGENT PRÊT\nEn attente d'une session piste pour démarrer la preuve de vie." : "● CONNEXION REQUISE\nConnecte le Bridge à SimRace Hub pour activer RaceGuard.";
        if (_proObsPageSummary != null) _proObsPageSummary.Text = "Broadcast prêt. En attente d'une session de jeu.";
        TryRefreshHomeDynamicFeedAsync(force: false);
    }

    /// <summary>
    /// Rectangles 2 px or smaller are skipped. The far edges use width-1 and height-1 because
    /// DrawRectangle also paints the pixel on the far edge.
    /// </summary>
    private static void DrawPanelBorder(Graphics g, Rectangle r, Color color, float width = 1f)
    {
        if (r.Width <= 2 || r.Height <= 2) return;
        using var pen = new Pen(color, width);
        g.DrawRectangle(pen, 0, 0, r.Width - 1, r.Height - 1);
    }

    /// <summary>
    /// Draws a rounded border with radius 15 and a short top accent from x=16 to min(width-16, 76).
    /// orangeTop draws it 2 px in orange; otherwise it is 1 px in the accent colour at alpha 110.
    /// Cards 32 px wide or narrower get no accent line, because right is then not greater than
    /// left.
    /// </summary>
    private static void DrawCardChrome(Graphics g, Rectangle r, Color accent, bool orangeTop)
    {
        if (r.Width <= 2 || r.Height <= 2) return;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        using var path = RoundedRectSite(new Rectangle(0, 0, r.Width - 1, r.Height - 1), 15);
        using var border = new Pen(UiBorder, 1f);
        g.DrawPath(border, path);
        using var top = new Pen(orangeTop ? UiOrange : Color.FromArgb(110, accent), orangeTop ? 2f : 1f);
        int left = 16, right = Math.Min(r.Width - 16, 76);
        if (right > left) g.DrawLine(top, left, 1, right, 1);
    }


    /// <summary>
    /// Requesting the same trimmed URL as the last request (case-insensitive) returns at once. The
    /// URL is recorded before downloading, so a failed URL is not retried until a different one is
    /// requested. A blank URL shows the fallback. Relative or file-style URIs are resolved against
    /// the portal base. On success the decoded image is handed to the UI thread; on any failure the
    /// fallback is shown.
    /// </summary>
    private async Task LoadSiteProfileAvatarAsync(string? rawUrl)
    {
        var url = (rawUrl ?? string.Empty).Trim();
        if (_proProfileAvatar == null || _proProfileAvatar.IsDisposed) return;
        if (string.Equals(url, _proLoadedAvatarUrl, StringComparison.OrdinalIgnoreCase)) return;
        _proLoadedAvatarUrl = url;

        if (string.IsNullOrWhiteSpace(url))
        {
            SetProfileAvatarImage(null);
            return;
        }

        try
        {
            // Mono reads a rooted path such as /media/x.png as an absolute file URI.
            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || uri.IsFile)
            {
                uri = new Uri(new Uri("https://driver-portal.example/"), url.TrimStart('/'));
            }

            // ConfigureAwait(false) lets the rest run off the UI thread, which is why the result
            // goes back through BeginInvoke.
            var bytes = await ProfileAvatarHttp.GetByteArrayAsync(uri).ConfigureAwait(false);
            using var ms = new System.IO.MemoryStream(bytes);
            using var loaded = Image.FromStream(ms);
            // Image.FromStream keeps depending on its stream, so the image is copied into a new
            // Bitmap. That lets both the stream and the loaded image be disposed here.
            var copy = new Bitmap(loaded);
            // If the form is already disposed, nothing will take ownership of the copy, so it is
            // released here.
            if (IsDisposed)
            {
                copy.Dispose();
                return;
            }
            BeginInvoke(new Action(() => SetProfileAvatarImage(copy)));
        }
        catch
        {
            if (!IsDisposed)
            {
                BeginInvoke(new Action(() => SetProfileAvatarImage(null)));
            }
        }
    }

    /// <summary>
    /// Takes ownership of the given image. If the avatar control is gone, the image is disposed.
    /// Otherwise it becomes the current loaded image, and the previous loaded image is disposed
    /// unless it is the same reference. A null image shows a freshly built fallback, which is not
    /// stored in _proLoadedAvatarImage and so is never disposed through this path.
    /// </summary>
    private void SetProfileAvatarImage(Image? image)
    {
        if (_proProfileAvatar == null || _proProfileAvatar.IsDisposed)
        {
            image?.Dispose();
            return;
        }

        var previous = _proLoadedAvatarImage;
        _proLoadedAvatarImage = image;
        _proProfileAvatar.Image = image ?? BuildProfileAvatarFallback();
        if (previous != null && !ReferenceEquals(previous, image))
        {
            previous.Dispose();
        }
    }

    /// <summary>
    /// Draws a 56x56 silhouette on a dark background: a head circle, a shoulders ellipse and a 4 px
    /// orange stripe down the left edge.
    /// </summary>
    private static Image BuildProfileAvatarFallback()
    {
        var bmp = new Bitmap(56, 56);
        using var g = Graphics.FromImage(bmp);
        g.Clear(Color.FromArgb(11, 12, 22));
        using var orange = new SolidBrush(Color.FromArgb(255, 85, 0));
        using var white = new SolidBrush(Color.FromArgb(200, 204, 216));
        g.FillEllipse(white, 20, 10, 16, 16);
        g.FillEllipse(white, 12, 29, 32, 23);
        g.FillRectangle(orange, 0, 0, 4, 56);
        return bmp;
    }

    /// <summary>
    /// Matches rank codes and tier names case-insensitively after trimming. Null or unrecognised
    /// ranks get grey.
    /// </summary>
    private static Color SiteRankAccent(string? rank)
    {
        var value = (rank ?? string.Empty).Trim().ToLowerInvariant();
        if (value is "b0" or "b1" or "b2" or "bronze") return Color.FromArgb(195, 121, 68);
        if (value is "s1" or "s2" or "s3" or "silver") return Color.FromArgb(196, 207, 220);
        if (value is "g1" or "g2" or "g3" or "gold") return Color.FromArgb(231, 184, 76);
        if (value is "p1" or "p2" or "p3" or "platinum") return Color.FromArgb(86, 214, 224);
        return Color.FromArgb(146, 153, 174);
    }

    /// <summary>
    /// An unavailable rating shows an empty bar and a dash label. When available, the raw progress
    /// goes to the bar, while the label is clamped to 0..100 and rounded. For example, 104.6 passes
    /// 104.6 to the bar and shows "DR 100%".
    /// </summary>
    private void UpdateProfileProgressBars(double driverProgress, string driverRank, bool driverAvailable, double safetyProgress, string safetyRank, bool safetyAvailable)
    {
        _proDriverProgressBar?.SetProgress(
            driverAvailable ? driverProgress : 0,
            SiteRankAccent(driverRank),
            driverAvailable ? $"DR {Math.Clamp(driverProgress, 0, 100):0}%" : "DR —");

        _proSafetyProgressBar?.SetProgress(
            safetyAvailable ? safetyProgress : 0,
            SiteRankAccent(safetyRank),
            safetyAvailable ? $"SR {Math.Clamp(safetyProgress, 0, 100):0}%" : "SR —");
    }

    /// <summary>
    /// A blank role shows DRIVER. Any role containing ADMIN gets the red palette, and every other
    /// role gets the blue one.
    /// </summary>
    private void UpdateSiteRoleBadge(string? role)
    {
        if (_proSiteRoleBadge == null || _proSiteRoleBadge.IsDisposed) return;
        var value = string.IsNullOrWhiteSpace(role)
            ? "DRIVER"
            : role.Trim().ToUpperInvariant();
        _proSiteRoleBadge.Text = value;

        var isAdmin = value.Contains("ADMIN", StringComparison.OrdinalIgnoreCase);
        _proSiteRoleBadge.ForeColor = isAdmin
            ? Color.FromArgb(255, 145, 145)
            : Color.FromArgb(125, 172, 255);
        _proSiteRoleBadge.BackColor = isAdmin
            ? Color.FromArgb(54, 20, 27)
            : Color.FromArgb(18, 34, 58);
    }

    /// <summary>
    /// Called from the telemetry side. It also sets _proLastUiSnapshot so a page can redraw later
    /// without new data. The Interlocked exchange lets only the caller that flips the flag from 0
    /// to 1 queue a drain. If BeginInvoke throws, the flag is reset so a later snapshot can try
    /// again.
    /// </summary>
    private void QueueSnapshotUpdate(TelemetrySnapshot? snapshot)
    {
        lock (_proSnapshotQueueGate)
        {
            _proPendingUiSnapshot = snapshot; // keep only the latest snapshot
            _proLastUiSnapshot = snapshot;
        }

        if (Interlocked.Exchange(ref _proSnapshotDispatchScheduled, 1) != 0) return;

        try
        {
            BeginInvoke(new Action(DrainSnapshotUiQueue));
        }
        catch
        {
            Interlocked.Exchange(ref _proSnapshotDispatchScheduled, 0);
        }
    }

    /// <summary>
    /// Runs on the UI thread. It takes and clears the pending snapshot under the lock, then renders
    /// it unless the form is disposed.
    /// </summary>
    private void DrainSnapshotUiQueue()
    {
        TelemetrySnapshot? snapshot;
        lock (_proSnapshotQueueGate)
        {
            snapshot = _proPendingUiSnapshot;
            _proPendingUiSnapshot = null;
        }

        // The flag is cleared before rendering, so a snapshot that arrives during UpdateSnapshot
        // queues its own drain.
        Interlocked.Exchange(ref _proSnapshotDispatchScheduled, 0);

        if (snapshot != null && !IsDisposed)
        {
            UpdateSnapshot(snapshot);
        }

        bool hasMore;
        lock (_proSnapshotQueueGate)
        {
            hasMore = _proPendingUiSnapshot != null;
        }

        // Catches a snapshot stored after the first lock but before the flag was cleared. That
        // producer saw the flag at 1 and returned without queuing, so without this check its
        // snapshot would wait for the next arrival.
        if (hasMore && Interlocked.Exchange(ref _proSnapshotDispatchScheduled, 1) == 0)
        {
            try
            {
                BeginInvoke(new Action(DrainSnapshotUiQueue));
            }
            catch
            {
                Interlocked.Exchange(ref _proSnapshotDispatchScheduled, 0);
            }
        }
    }

    /// <summary>
    /// Re-posts itself to the UI thread when needed. It advances _rf2AutoEpoch and resets the
    /// planner. It clears both snapshot slots, so a drain already queued renders nothing and
    /// RefreshVisiblePageFromLastSnapshot cannot redraw stale data. It also resets the last render
    /// time before showing the no-game state.
    /// </summary>
    private void OnGameStopped()
    {
        if (IsDisposed || Disposing) return;
        if (InvokeRequired)
        {
            try { BeginInvoke(new Action(OnGameStopped)); } catch { }
            return;
        }

        _rf2AutoEpoch++;
        _rf2AutoPlanner.Reset();
        lock (_proSnapshotQueueGate)
        {
            _proPendingUiSnapshot = null;
            _proLastUiSnapshot = null;
        }
        _lastMainUiSnapshotRenderUtc = DateTime.MinValue;
        UpdateNoGameState();
    }


    /// <summary>
    /// Redraws the status deck from the last snapshot; telemetry charts are refreshed only while
    /// page 11 is shown.
    /// </summary>
    private void RefreshVisiblePageFromLastSnapshot()
    {
        TelemetrySnapshot? snapshot;
        lock (_proSnapshotQueueGate)
        {
            snapshot = _proLastUiSnapshot;
        }

        if (snapshot == null || IsDisposed) return;

        UpdateStatusDeck(snapshot);
        if (_proCurrentPage == 11) RefreshTelemetryCharts();
    }

    /// <summary>
    /// The started flag makes repeated calls do nothing, and nothing in this class resets it.
    /// Handlers are attached before Start so that early state or signal events are not missed.
    /// </summary>
    private void StartRealtimeUiTransport()
    {
        if (_proRealtimeStarted || IsDisposed) return;
        _proRealtimeStarted = true;

        _proRealtimeClient.StateChanged += OnRealtimeStateChanged;
        _proRealtimeClient.SignalReceived += OnRealtimeSignalReceived;
        _proRealtimeClient.Start();
    }

    /// <summary>
    /// Stops and disposes the upcoming-races clock timer and disposes the realtime client, ignoring
    /// any exceptions either throws.
    /// </summary>
    private void StopRealtimeUiTransport()
    {
        try { _proUpcomingClockTimer?.Stop(); _proUpcomingClockTimer?.Dispose(); } catch { }
        _proUpcomingClockTimer = null;
        try { _proRealtimeClient.Dispose(); } catch { }
    }

    /// <summary>
    /// Transport events arrive off the UI thread and are posted with BeginInvoke. A failed post,
    /// e.g. during shutdown, is ignored.
    /// </summary>
    private void OnRealtimeStateChanged(bool connected, string detail)
    {
        if (IsDisposed || Disposing) return;
        try
        {
            BeginInvoke(new Action(() => ApplyRealtimeTransportStatus(connected)));
        }
        catch
        {
        }
    }

    /// <summary>
    /// The upcoming-races label depends first on the simulator game: "rf2" ignores the connection
    /// state, and otherwise it switches between live and HTTP fallback wording.
    /// </summary>
    private void ApplyRealtimeTransportStatus(bool connected)
    {
        string transport = connected
            ? "SimRace Hub • WebSocket temps réel"
            : "SimRace Hub • secours HTTP 5 s";
        if (_proLatestChronosStatus != null) _proLatestChronosStatus.Text = transport;
        if (_proLatestRecordStatus != null) _proLatestRecordStatus.Text = connected ? "SimRace Hub • records temps réel" : "SimRace Hub • records • secours HTTP 5 s";
        if (_proUpcomingRacesStatus != null) _proUpcomingRacesStatus.Text = CurrentProSimulatorGame == "rf2" ? "Calendrier rFactor 2 · aucune source configurée" : (connected ? "Planning LMU • temps réel" : "Planning LMU • secours HTTP 5 s");
        if (_proEventsStatus != null) _proEventsStatus.Text = "Événements SimRace Hub • synchronisation 5 min";
    }

    /// <summary>
    /// The topic is lower-cased once and matched by substring, so one topic can trigger several
    /// refreshes. For example, "profile_lap" hits both the dashboard group and the profile group.
    /// </summary>
    private void OnRealtimeSignalReceived(string topic)
    {
        if (IsDisposed || Disposing) return;
        var normalized = (topic ?? string.Empty).ToLowerInvariant();

        try
        {
            BeginInvoke(new Action(() =>
            {
                if (IsDisposed) return;

                // Burst control: UI refresh remains event-driven, but is
                // deliberately debounced to avoid several simultaneous HTTP reads.
                if (normalized.Contains("dashboard") ||
                    normalized.Contains("schedule") ||
                    normalized.Contains("hotlap") ||
                    normalized.Contains("chrono") ||
                    normalized.Contains("record") ||
                    normalized.Contains("lap"))
                {
                    // Uses a 180 ms window: signals at t=0 and t=200 refresh, while one at t=100
                    // is dropped. Dropped signals are not replayed later.
                    var nowBurst=DateTime.UtcNow;
                    if ((nowBurst-_proLastRealtimeDashboardSignalUtc).TotalMilliseconds >= 180)
                    {
                        _proLastRealtimeDashboardSignalUtc=nowBurst;
                        TryRefreshHomeDynamicFeedAsync(force: true);
                    }
                }

                if (normalized.Contains("profile") ||
                    normalized.Contains("rating") ||
                    normalized.Contains("division") ||
                    normalized.Contains("stats"))
                {
                    RefreshDriverSiteStatsAsync(force: true);
                }

                // The shared telemetry library refreshes only when the post-race scheduler reports
                // the game running, the topic is about telemetry or shared laps, and page 11 is
                // visible.
                if (RaceOsPostRaceScheduler.IsLmuRunning &&
                    (normalized.Contains("telemetry") || normalized.Contains("shared_lap")) &&
                    _proCurrentPage == 11)
                {
                    RefreshSharedTelemetryLibraryAsync(force: true);
                }

                // Le planning n'est rechargé qu'au plus toutes les 5 minutes.
                if (normalized.Contains("event"))
                {
                    // Within five minutes of _proEventsLastAppliedUtc, event signals are dropped
                    // rather than deferred.
                    if ((DateTime.UtcNow-_proEventsLastAppliedUtc).TotalMinutes>=5)
                        TryRefreshHomeDynamicFeedAsync(force: true);
                }
            }));
        }
        catch
        {
        }
    }

    /// <summary>
    /// A non-empty pinned game always wins. Otherwise "rf2" needs both the bridge's active game and
    /// a detected rf2 process, and every other case reports "lmu".
    /// </summary>
    private string CurrentProSimulatorGame
    {
        get
        {
            if (_proSimulatorPinnedGame.Length > 0) return _proSimulatorPinnedGame;
            return _bridge.ActiveGame == "rf2" && _bridge.IsRf2ProcessDetected ? "rf2" : "lmu";
        }
    }
}
#endregion
