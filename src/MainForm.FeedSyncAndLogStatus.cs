/*
 * Keeps the main window's feed lists and status labels in step with incoming data and log lines.
 * Feed lists are reconciled by row key inside a smooth-update bracket: existing row controls are
 * reused and reordered, unmatched ones are disposed, and newly built rows get a pulse afterwards.
 * A text signature of the dashboard feed lets callers tell whether anything shown has changed.
 * Each mirrored log line is scanned for marker tokens that update shared state fields. Those
 * fields are then pushed into whichever result, API and upload labels exist, and the line is
 * appended to the full log. Small formatters turn raw race type, level, age, rating source and
 * nationality text into display strings.
 */
using System.Drawing.Drawing2D;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using TalvaVik.Bridge;
using TalvaVik.UI;
using TalvaVik.Widget;

namespace TalvaVik;

public partial class MainForm : Form
{
    /// <summary>
    /// Reconciles the panel's children with the desired rows. A child whose Tag is a
    /// FeedRowIdentity with a matching key is reused. Missing or disposed rows are built fresh.
    /// Every other child is removed and disposed, so the panel ends up holding only the desired
    /// rows, in order.
    /// </summary>
    private static void SyncFeedRowsSmoothly(FlowLayoutPanel list, IReadOnlyList<FeedRowSpec> desired, Color accent)
    {
        var smooth = BeginSmoothFeedUpdate(list);
        var created = new List<Control>();
        try
        {
            // Children without a FeedRowIdentity tag never enter this map, so the sweep below
            // removes them. If two children share a key, only the first is reused and the second
            // is swept away too.
            var existing = list.Controls.Cast<Control>()
                .Select(c => (Control: c, Identity: c.Tag as FeedRowIdentity))
                .Where(x => x.Identity != null)
                .GroupBy(x => x.Identity!.Key, StringComparer.Ordinal)
                .ToDictionary(g => g.Key, g => g.First().Control, StringComparer.Ordinal);
            var keep = new HashSet<Control>();

            for (int i = 0; i < desired.Count; i++)
            {
                var row = desired[i];
                // A disposed control is treated as absent and rebuilt, so a stale reference is
                // never put back into the panel.
                if (!existing.TryGetValue(row.Key, out var ctl) || ctl.IsDisposed)
                {
                    ctl = row.Build();
                    // The identity tag is what lets the next sync find and reuse this control
                    // instead of rebuilding it.
                    ctl.Tag = new FeedRowIdentity(row.Key);
                    list.Controls.Add(ctl);
                    created.Add(ctl);
                }

                keep.Add(ctl);
                // Moves the row to position i so the panel order follows the desired order. The
                // index is clamped so it never passes the last valid child index.
                list.Controls.SetChildIndex(ctl, Math.Min(i, list.Controls.Count - 1));
            }

            // The ToArray snapshot is needed because removing children while enumerating Controls
            // would change the collection being iterated.
            foreach (var ctl in list.Controls.Cast<Control>().Where(c => !keep.Contains(c)).ToArray())
            {
                list.Controls.Remove(ctl);
                // Removing a control from Controls does not dispose it, so it is disposed
                // explicitly to release its handle and resources.
                ctl.Dispose();
            }
        }
        finally
        {
            EndSmoothFeedUpdate(list, smooth);
        }

        // Pulses run only after the update bracket has closed, and only on rows created in this
        // pass. If the reconcile threw, this loop is never reached.
        foreach (var ctl in created)
            UiMotion.Pulse(ctl, accent, MainUiRenderMs);
    }

    /// <summary>
    /// Full replacement with no reuse and no pulse: every child is cleared and disposed, then the
    /// callback refills the panel. The finally block closes the bracket even if populate throws.
    /// </summary>
    private static void ReplaceFeedListSmoothly(FlowLayoutPanel list, Action populate)
    {
        var smooth = BeginSmoothFeedUpdate(list);
        try
        {
            ClearAndDisposeControls(list);
            populate();
        }
        finally
        {
            EndSmoothFeedUpdate(list, smooth);
        }
    }

    /// <summary>
    /// Fingerprints everything the dashboard would display, so equal strings mean no visible
    /// change. Each record kind has its own prefix: S for tab state, R for races, L for latest
    /// laps, B for records and E for events. Lists are capped at 8 races per tab, 8 latest laps, 8
    /// records and 12 events. Dates use the round-trip "O" format, so any change in time or offset
    /// also changes the signature.
    /// </summary>
    private static string BuildHomeDynamicSignature(HomeDynamicApiClient.DashboardFeed feed)
    {
        var parts = new List<string>
        {
            feed.Ok.ToString(),
            feed.ScheduleAvailable.ToString(),
            feed.ScheduleStale.ToString()
        };
        // The three tab keys are visited in a fixed order, which keeps the signature stable
        // whatever order the dictionary holds its entries in.
        foreach (var key in new[] { "daily", "weekly", "special" })
        {
            if (feed.ScheduleTabs.TryGetValue(key, out var group))
            {
                parts.Add($"S|{key}|{group.Available}|{group.Stale}|{group.Source}");
                parts.AddRange(group.Races.Take(8).Select(r => $"R|{key}|{r.Title}|{r.Track}|{r.RaceType}|{r.Level}|{r.Country}|{r.NextStart:O}|{r.IsLive}|{r.SessionEnd:O}|{r.RaceMinutes}|{r.TemperatureC}|{r.RainProbability}|{string.Join(",", r.Classes)}"));
            }
        }
        // With no "daily" tab, the top-level race list is recorded under the daily key instead, so
        // those races still count toward change detection.
        if (!feed.ScheduleTabs.ContainsKey("daily"))
            parts.AddRange(feed.Races.Take(8).Select(r => $"R|daily|{r.Title}|{r.Track}|{r.RaceType}|{r.Level}|{r.Country}|{r.NextStart:O}|{r.IsLive}|{r.SessionEnd:O}|{r.RaceMinutes}|{r.TemperatureC}|{r.RainProbability}|{string.Join(",", r.Classes)}"));
        parts.AddRange(feed.LatestChronos.Take(8).Select(l => $"L|{l.Game}|{l.Driver}|{l.Circuit}|{l.LapTime}|{l.Category}|{l.Car}|{l.CreatedAt:O}"));
        parts.AddRange(feed.Records.Take(8).Select(l => $"B|{l.Game}|{l.Driver}|{l.Circuit}|{l.LapTime}|{l.Category}|{l.Car}|{l.CreatedAt:O}"));
        parts.AddRange(feed.Events.Take(12).Select(e => $"E|{e.Id}|{e.Name}|{e.Track}|{e.StartDate:O}|{e.ParticipantsCount}|{e.MaxParticipants}|{e.IsAward}|{e.AwardLabel}"));
        return string.Join("¦", parts);
    }

    /// <summary>
    /// The first matching substring wins, and the checks run in this order. For example, "Weekly
    /// Endurance" gives "HEBDO" because weekly is tested before endurance. Null, empty or unmatched
    /// input falls back to "DAILY".
    /// </summary>
    private static string FormatRaceType(string value)
    {
        var t = (value ?? string.Empty).Trim().ToLowerInvariant();
        if (t.Contains("weekly") || t.Contains("hebdo")) return "HEBDO";
        if (t.Contains("endurance")) return "ENDURANCE";
        if (t.Contains("event")) return "EVENT";
        if (t.Contains("special")) return "SPÉCIAL";
        return "DAILY";
    }

    /// <summary>
    /// Substring checks run in order; for example, "Intermediate" contains "inter" and gives
    /// "Silver SR". Unmatched non-blank input is returned as given, untrimmed, and blank input
    /// gives "SR".
    /// </summary>
    private static string FormatRaceLevel(string value)
    {
        var t = (value ?? string.Empty).Trim().ToLowerInvariant();
        if (t.Contains("begin") || t.Contains("bronze")) return "Bronze SR";
        if (t.Contains("inter") || t.Contains("silver")) return "Silver SR";
        if (t.Contains("gold") || t.Contains("advanced") || t.Contains("expert")) return "Gold SR";
        return string.IsNullOrWhiteSpace(value) ? "SR" : value;
    }

    /// <summary>
    /// Buckets the age of a timestamp into four ranges: under a minute, whole minutes under an
    /// hour, whole hours under a day, and otherwise a day/month date. For example, 90 minutes ago
    /// has TotalHours 1.5 and shows "1 h". A future time gives a negative age and so falls into the
    /// first bucket.
    /// </summary>
    private static string FormatRelativeAge(DateTimeOffset when)
    {
        var age = DateTimeOffset.Now - when.ToLocalTime();
        if (age.TotalMinutes < 1) return "à l'instant";
        if (age.TotalHours < 1) return $"{Math.Max(1, (int)age.TotalMinutes)} min";
        if (age.TotalDays < 1) return $"{Math.Max(1, (int)age.TotalHours)} h";
        return when.ToLocalTime().ToString("dd/MM");
    }

    /// <summary>
    /// Blank or null input shows an em dash; any other text is trimmed.
    /// </summary>
    private static string SafeDash(string value) => string.IsNullOrWhiteSpace(value) ? "—" : value.Trim();

    /// <summary>
    /// Draws a cyan glyph on a translucent disc inset by 4 px. Kind "calendar" and kind "stopwatch"
    /// each draw their own glyph, and any other kind draws a cup. The offsets are fixed pixel
    /// values. For example, 40×40 bounds give a 32×32 disc and an 18×16 calendar box.
    /// </summary>
    private static void DrawCyanFeedIcon(Graphics g, Rectangle bounds, string kind)
    {
        // Antialiasing is set on the caller's Graphics and is not restored afterwards.
        g.SmoothingMode = SmoothingMode.AntiAlias;
        using var fill = new SolidBrush(Color.FromArgb(26, UiCyan));
        using var pen = new Pen(UiCyan, 2.2f) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round };
        var r = Rectangle.Inflate(bounds, -4, -4);
        g.FillEllipse(fill, r);

        if (kind == "calendar")
        {
            var box = new Rectangle(r.X + 7, r.Y + 9, r.Width - 14, r.Height - 16);
            g.DrawRectangle(pen, box);
            g.DrawLine(pen, box.X, box.Y + 8, box.Right, box.Y + 8);
            // The two short vertical strokes rise 3 px above the box to form the calendar's
            // binding rings.
            g.DrawLine(pen, box.X + 7, box.Y - 3, box.X + 7, box.Y + 4);
            g.DrawLine(pen, box.Right - 7, box.Y - 3, box.Right - 7, box.Y + 4);
            g.DrawLine(pen, box.X + 6, box.Y + 15, box.X + 12, box.Y + 15);
            g.DrawLine(pen, box.X + 6, box.Y + 21, box.X + 17, box.Y + 21);
        }
        else if (kind == "stopwatch")
        {
            var box = new Rectangle(r.X + 8, r.Y + 10, r.Width - 16, r.Height - 16);
            g.DrawEllipse(pen, box);
            // The crown stem and its crossbar sit above the dial, centred horizontally.
            g.DrawLine(pen, r.X + r.Width / 2, r.Y + 5, r.X + r.Width / 2, r.Y + 10);
            g.DrawLine(pen, r.X + r.Width / 2 - 5, r.Y + 5, r.X + r.Width / 2 + 5, r.Y + 5);
            // The hand runs from just below the centre toward the upper right.
            g.DrawLine(pen, r.X + r.Width / 2, r.Y + r.Height / 2 + 2, r.X + r.Width / 2 + 7, r.Y + r.Height / 2 - 5);
        }
        else
        {
            var cup = new Rectangle(r.X + 10, r.Y + 7, r.Width - 20, r.Height - 20);
            g.DrawArc(pen, cup, 0, 180);
            g.DrawLine(pen, cup.X, cup.Y + cup.Height / 2, cup.X + 3, cup.Bottom - 1);
            g.DrawLine(pen, cup.Right, cup.Y + cup.Height / 2, cup.Right - 3, cup.Bottom - 1);
            // The two side arcs, offset outside the cup's left and right edges, form its handles.
            g.DrawArc(pen, cup.X - 7, cup.Y + 3, 10, cup.Height - 5, 80, 180);
            g.DrawArc(pen, cup.Right - 3, cup.Y + 3, 10, cup.Height - 5, -80, 180);
            // The stem drops 6 px below the cup, and a 14 px base line is drawn just under it.
            g.DrawLine(pen, r.X + r.Width / 2, cup.Bottom, r.X + r.Width / 2, cup.Bottom + 6);
            g.DrawLine(pen, r.X + r.Width / 2 - 7, cup.Bottom + 7, r.X + r.Width / 2 + 7, cup.Bottom + 7);
        }
    }

    /// <summary>
    /// Returns the last maxLines non-empty lines. Carriage returns are stripped first, so both CRLF
    /// and LF text split cleanly. A maxLines of zero or less yields an empty string, and blank
    /// input yields a placeholder.
    /// </summary>
    private static string TailLines(string text, int maxLines)
    {
        if (string.IsNullOrWhiteSpace(text)) return "Aucun événement récent.";
        var lines = text.Replace("\r", "").Split('\n', StringSplitOptions.RemoveEmptyEntries);
        var tail = lines.Skip(Math.Max(0, lines.Length - maxLines));
        return string.Join(Environment.NewLine, tail);
    }

    /// <summary>
    /// Like TailLines, but keeps only lines containing the "RACEGUARD_" marker, ignoring case. The
    /// placeholder is returned both for blank input and when no line matches.
    /// </summary>
    private static string TailRaceGuardLines(string text, int maxLines)
    {
        if (string.IsNullOrWhiteSpace(text)) return "En attente d'un événement RaceGuard...";
        var guardLines = text
            .Replace("\r", "")
            .Split('\n', StringSplitOptions.RemoveEmptyEntries)
            .Where(line => line.Contains("RACEGUARD_", StringComparison.OrdinalIgnoreCase))
            .ToArray();
        if (guardLines.Length == 0) return "En attente d'un événement RaceGuard...";
        return string.Join(Environment.NewLine, guardLines.Skip(Math.Max(0, guardLines.Length - maxLines)));
    }

    /// <summary>
    /// Creates the footer status label that fills the footer and starts with the ready text.
    /// </summary>
    private void BuildBottomHealthStrip()
    {
        _proBottomState = new Label
        {
            AutoSize = false,
            Dock = DockStyle.Fill,
            Padding = new Padding(12, 3, 12, 0),
            Text = "● Système prêt",
            Font = new Font("Segoe UI Semibold", 8.5f, FontStyle.Bold),
            ForeColor = UiGreen,
            TextAlign = ContentAlignment.MiddleCenter
        };
        footerPanel.Controls.Add(_proBottomState);
        // The label is sent behind the footer's other controls in z-order.
        _proBottomState.SendToBack();
    }

    /// <summary>
    /// Does nothing until the shell exists. Page index 8 also starts a manual update check each
    /// time it is shown.
    /// </summary>
    private void HandleNavigation(int index)
    {
        if (_proShell == null) return;
        ShowProPage(index, true);
        if (index == 8) CheckForUpdatesAsync(manual: true);
    }

    /// <summary>
    /// Parses one log line and updates the stored RaceGuard, result and upload state from the
    /// marker tokens it contains, then refreshes every label that exists. Any exception is
    /// swallowed, so logging never fails, but a failure leaves the rest of that line's updates
    /// undone.
    /// </summary>
    private void MirrorProLogLine(string line)
    {
        try
        {
            // Null becomes empty. The trimmed copy is used for matching and for the RaceGuard log,
            // while the full log gets the original line.
            var raceGuardEventLine = (line ?? string.Empty).Trim();
            // Vrai feedback RaceGuard: stocker les appels réels du cycle
            // (register/route/session) pour ne pas rester bloqué sur "En attente".
            if (raceGuardEventLine.Contains("RACEGUARD_REGISTER_OK", StringComparison.OrdinalIgnoreCase)
                || raceGuardEventLine.Contains("RACEGUARD_ROUTE_OK", StringComparison.OrdinalIgnoreCase)
                || raceGuardEventLine.Contains("RACEGUARD_SESSION_START", StringComparison.OrdinalIgnoreCase)
                || raceGuardEventLine.Contains("RACEGUARD_API_RECOVERED", StringComparison.OrdinalIgnoreCase))
            {
                // The kind field holds a short code alongside the display text. Success markers
                // clear the last error detail.
                _proRaceGuardApiStateKind = "connected";
                _proRaceGuardApiState = "● API RaceGuard connectée";
                _proRaceGuardApiLastDetail = string.Empty;
                _proRaceGuardLastEventUtc = DateTime.UtcNow;
            }
            else if (raceGuardEventLine.Contains("RACEGUARD_ROUTE_FALLBACK", StringComparison.OrdinalIgnoreCase))
            {
                _proRaceGuardApiStateKind = "probing";
                _proRaceGuardApiState = "Recherche de route RaceGuard...";
                _proRaceGuardApiLastDetail = raceGuardEventLine;
                _proRaceGuardLastEventUtc = DateTime.UtcNow;
            }
            else if (raceGuardEventLine.Contains("RACEGUARD_API_UNAVAILABLE", StringComparison.OrdinalIgnoreCase))
            {
                _proRaceGuardApiStateKind = "route_missing";
                _proRaceGuardApiState = "● HTTP 404 • route RaceGuard absente";
                _proRaceGuardApiLastDetail = raceGuardEventLine;
                _proRaceGuardLastEventUtc = DateTime.UtcNow;
            }
            else if (raceGuardEventLine.Contains("RACEGUARD_", StringComparison.OrdinalIgnoreCase)
                && raceGuardEventLine.Contains("_ERR", StringComparison.OrdinalIgnoreCase))
            {
                // This is the generic error path for any line containing both "RACEGUARD_" and
                // "_ERR". The status is picked by the first HTTP code that matches, in the order
                // 404, 403, 503 with schema, 503, 502/504, 500, then generic. For example,
                // "RACEGUARD_X_ERR HTTP 503 raceguard_schema" becomes kind "schema".
                _proRaceGuardApiLastDetail = raceGuardEventLine;
                if (raceGuardEventLine.Contains("HTTP 404", StringComparison.OrdinalIgnoreCase)
                    || raceGuardEventLine.Contains("Page introuvable", StringComparison.OrdinalIgnoreCase))
                {
                    _proRaceGuardApiStateKind = "route_missing";
                    _proRaceGuardApiState = "● HTTP 404 • route RaceGuard absente";
                }
                else if (raceGuardEventLine.Contains("HTTP 403", StringComparison.OrdinalIgnoreCase))
                {
                    _proRaceGuardApiStateKind = "forbidden";
                    _proRaceGuardApiState = "● HTTP 403 • clé/signature RaceGuard refusée";
                }
                else if (raceGuardEventLine.Contains("HTTP 503", StringComparison.OrdinalIgnoreCase)
                    && raceGuardEventLine.Contains("raceguard_schema", StringComparison.OrdinalIgnoreCase))
                {
                    _proRaceGuardApiStateKind = "schema";
                    _proRaceGuardApiState = "● HTTP 503 • schéma RaceGuard non prêt";
                }
                else if (raceGuardEventLine.Contains("HTTP 503", StringComparison.OrdinalIgnoreCase))
                {
                    _proRaceGuardApiStateKind = "service";
                    _proRaceGuardApiState = raceGuardEventLine.Contains("raceguard_disabled", StringComparison.OrdinalIgnoreCase)
                        ? "● HTTP 503 • RaceGuard désactivé côté site"
                        : "● HTTP 503 • service RaceGuard indisponible";
                }
                else if (raceGuardEventLine.Contains("HTTP 502", StringComparison.OrdinalIgnoreCase)
                    || raceGuardEventLine.Contains("HTTP 504", StringComparison.OrdinalIgnoreCase))
                {
                    _proRaceGuardApiStateKind = "gateway";
                    _proRaceGuardApiState = "● Erreur passerelle site (HTTP 502/504)";
                }
                else if (raceGuardEventLine.Contains("HTTP 500", StringComparison.OrdinalIgnoreCase))
                {
                    _proRaceGuardApiStateKind = "server";
                    _proRaceGuardApiState = "● API joignable • erreur serveur HTTP 500";
                }
                else
                {
                    _proRaceGuardApiStateKind = "error";
                    _proRaceGuardApiState = "● Erreur API RaceGuard";
                }
                // Every RaceGuard branch stamps the event time in UTC.
                _proRaceGuardLastEventUtc = DateTime.UtcNow;
            }

            // Vrais événements Bridge pour Résultats.
            if (raceGuardEventLine.Contains("LIVE_RESET_ARCHIVE", StringComparison.OrdinalIgnoreCase))
            {
                _proResultDetectState = "● Résultat détecté à la fin de session";
                _proResultVerifyState = "● Archive locale créée • vérification prête";
                _proResultArchiveState = "● Archive locale créée";
            }
            // If one line carries both the archive and the sync-OK markers, the archive text set
            // above is overwritten with the finished state.
            if (raceGuardEventLine.Contains("RATING_SYNC_OK", StringComparison.OrdinalIgnoreCase))
            {
                _proResultRaceGuardState = "● Validation RaceGuard / signature acceptée";
                _proResultSiteState = "● Résultat envoyé • rating synchronisé";
                _proResultArchiveState = "● Terminé • résultat archivé";
            }
            else if (raceGuardEventLine.Contains("RATING_SYNC_ERR", StringComparison.OrdinalIgnoreCase))
            {
                _proResultSiteState = "● Échec envoi/rating • voir Logs";
            }

            // Progress needs both the upload label and the bar, and both done and total must
            // parse; errors and blocked default to 0. The percentage is (done+blocked)*100/total
            // with integer division, clamped to 0–100. For example, done=30, blocked=10 and
            // total=80 give 50%. The colour is red if there are any errors, orange if there are
            // any blocked files, and muted otherwise.
            if (_dorsanexXmlUploadState != null && _dorsanexXmlUploadBar != null && raceGuardEventLine.Contains("DORSANEX_XML_PROGRESS", StringComparison.OrdinalIgnoreCase))
            {
                var doneMatch = System.Text.RegularExpressions.Regex.Match(raceGuardEventLine, @"\bdone=(\d+)");
                var totalMatch = System.Text.RegularExpressions.Regex.Match(raceGuardEventLine, @"\btotal=(\d+)");
                var errorsMatch = System.Text.RegularExpressions.Regex.Match(raceGuardEventLine, @"\berrors=(\d+)");
                var blockedMatch = System.Text.RegularExpressions.Regex.Match(raceGuardEventLine, @"\bblocked=(\d+)");
                if (doneMatch.Success && totalMatch.Success && int.TryParse(doneMatch.Groups[1].Value, out var done) && int.TryParse(totalMatch.Groups[1].Value, out var total))
                {
                    var errors = errorsMatch.Success && int.TryParse(errorsMatch.Groups[1].Value, out var parsedErrors) ? parsedErrors : 0;
                    var blocked = blockedMatch.Success && int.TryParse(blockedMatch.Groups[1].Value, out var parsedBlocked) ? parsedBlocked : 0;
                    _dorsanexXmlUploadBar.Value = total > 0 ? Math.Clamp(((done + blocked) * 100) / total, 0, 100) : 0;
                    _dorsanexXmlUploadState.Text = $"{done}/{total} XML acceptés • {_dorsanexXmlUploadBar.Value}% analysés • {blocked} rejet(s) 422 • {errors} erreur(s) du scan";
                    _dorsanexXmlUploadState.ForeColor = errors > 0 ? UiRed : blocked > 0 ? UiOrange : UiMuted;
                }
            }
            else if (_dorsanexXmlUploadState != null && raceGuardEventLine.Contains("DORSANEX_XML_SYNC_COMPLETE", StringComparison.OrdinalIgnoreCase))
            {
                // Only the first matching upload branch runs, so a completion line never also
                // counts as progress.
                _dorsanexXmlUploadState.Text = "Analyse terminée • certains XML ont été rejetés par le site (HTTP 422) • voir Logs";
                _dorsanexXmlUploadState.ForeColor = Color.FromArgb(255, 176, 83);
                if (_dorsanexXmlUploadBar != null) _dorsanexXmlUploadBar.Value = 100;
            }
            else if (_dorsanexXmlUploadState != null && raceGuardEventLine.Contains("DORSANEX_XML_SYNC_A_JOUR", StringComparison.OrdinalIgnoreCase))
            {
                _dorsanexXmlUploadState.Text = "✓ Tout est à jour • résultats locaux détectés";
                _dorsanexXmlUploadState.ForeColor = UiGreen;
                if (_dorsanexXmlUploadBar != null) _dorsanexXmlUploadBar.Value = 100;
            }
            else if (_dorsanexXmlUploadState != null && raceGuardEventLine.Contains("DORSANEX_XML_SYNC_ERR", StringComparison.OrdinalIgnoreCase))
            {
                _dorsanexXmlUploadState.Text = "Échec du scan local • consulte les logs";
                _dorsanexXmlUploadState.ForeColor = UiRed;
            }
            else if (_dorsanexXmlUploadState != null && raceGuardEventLine.Contains("DORSANEX_XML_SYNC_INFO", StringComparison.OrdinalIgnoreCase))
            {
                _dorsanexXmlUploadState.Text = "Aucun XML stable à synchroniser / scan déjà en cours";
                _dorsanexXmlUploadState.ForeColor = UiMuted;
            }

            // Labels are refreshed from the stored state on every call, even when the line matched
            // nothing. Labels created later therefore still show state that arrived earlier.
            if (_proResultDetect != null) _proResultDetect.Text = _proResultDetectState;
            if (_proResultVerify != null) _proResultVerify.Text = _proResultVerifyState;
            if (_proResultRaceGuard != null) _proResultRaceGuard.Text = _proResultRaceGuardState;
            if (_proResultSite != null) _proResultSite.Text = _proResultSiteState;
            if (_proResultArchive != null) _proResultArchive.Text = _proResultArchiveState;
            if (_proRaceGuardApi != null) _proRaceGuardApi.Text = _proRaceGuardApiState;
            // The RaceGuard event box keeps the last 12 time-stamped marker lines.
            if (raceGuardEventLine.Contains("RACEGUARD_", StringComparison.OrdinalIgnoreCase)
                && _proRaceGuardEventLog != null
                && !_proRaceGuardEventLog.IsDisposed)
            {
                var stamped = $"[{DateTime.Now:HH:mm:ss}] {raceGuardEventLine}";
                // The placeholder text counts as empty, so the first real event replaces it
                // instead of following it.
                var existing = _proRaceGuardEventLog.Text == "En attente d'un événement RaceGuard..."
                    ? string.Empty
                    : _proRaceGuardEventLog.Text;
                var combined = string.IsNullOrWhiteSpace(existing) ? stamped : existing + Environment.NewLine + stamped;
                _proRaceGuardEventLog.Text = TailLines(combined, 12);
                // Moving the caret to the end and scrolling keeps the newest event in view.
                _proRaceGuardEventLog.SelectionStart = _proRaceGuardEventLog.TextLength;
                _proRaceGuardEventLog.ScrollToCaret();
            }

            // The full log receives every line, including unmatched ones.
            if (_proFullLog != null && !_proFullLog.IsDisposed)
                AppendColoredLogLine(_proFullLog, line);
        }
        catch { }
    }

    /// <summary>
    /// The suspension flag takes priority over everything else. Next, an available and
    /// authenticated rating gives the local-values text. Otherwise the lowercased source code is
    /// mapped to text. Prefix cases slice off the prefix and keep the rest, so
    /// "lmu_ticket_http_401" drops its 16-character prefix and becomes "LMU ticket HTTP 401".
    /// Unknown sources fall back to the waiting text.
    /// </summary>
    private static string FormatRaceOsSafeState(LmuRestValuesEnricher.RaceControlRatingStatus rating)
    {
        if (RaceOsOfficialRatingClient.RemoteRequestsSuspended)
            return "RaceOS OFF v1.16.7 • pas de mise à jour officielle";
        if (rating.Available && rating.Authenticated) return "RaceOS OFF • valeurs locales historiques";
        var source = (rating.Source ?? string.Empty).ToLowerInvariant();
        return source switch
        {
            "lmu_rest_unreachable" => "LMU REST indisponible",
            "lmu_ticket_absent" => "ticket Steam absent",
            "lmu_ticket_empty" => "ticket Steam vide",
            "lmu_ticket_invalid_json" => "ticket Steam illisible",
            "lmu_ticket_error" => "erreur ticket Steam",
            _ when source.StartsWith("lmu_ticket_http_", StringComparison.Ordinal) => "LMU ticket HTTP " + source[16..],
            "raceos_remote_api_suspended_2026_11" => "RaceOS OFF v1.16.7",
            "raceos_off_v1.16" => "RaceOS OFF v1.16.7",
            "raceos_polling" => "auth RaceOS…",
            "raceos_account_missing" => "compte RaceControl introuvable",
            "raceos_auth_rejected" => "auth RaceOS refusée",
            "raceos_access_token_missing" => "token RaceOS absent",
            "raceos_auth_empty" => "réponse RaceOS vide",
            "raceos_auth_invalid_json" => "réponse RaceOS invalide",
            "raceos_player_no_rating" => "profil RaceOS sans DR/SR",
            "raceos_player_empty" => "profil RaceOS vide",
            "raceos_player_invalid_json" => "profil RaceOS invalide",
            "raceos_unreachable" => "RaceOS inaccessible",
            "raceos_request_error" => "erreur RaceOS",
            _ when source.StartsWith("raceos_auth_http_", StringComparison.Ordinal) => "auth RaceOS HTTP " + source[17..],
            _ when source.StartsWith("raceos_http_", StringComparison.Ordinal) => "RaceOS HTTP " + source[12..],
            _ => "RaceOS en attente"
        };
    }

    /// <summary>
    /// Blank input gives a dash. A code that normalizes is shown as the RegionInfo display name,
    /// which follows the current UI culture. If RegionInfo rejects the code, the code itself is
    /// shown. Input that does not normalize is returned trimmed.
    /// </summary>
    private static string FormatRaceOsNationality(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return "—";
        var code = NormalizeCountryCode(raw);
        if (!string.IsNullOrWhiteSpace(code))
        {
            try { return new System.Globalization.RegionInfo(code).DisplayName; }
            catch { }
            return code;
        }
        return raw.Trim();
    }
}
