/*
 * Draws round country flags, turns feed country fields or track names into two-letter codes,
 * fetches the home dashboard feed and redraws its list panels only when their content changes.
 * TryRefreshHomeDynamicFeedAsync throttles fetches and blocks overlapping ones with a running
 * flag, then hands the result to the UI thread through BeginInvoke. There, ApplyHomeDynamicFeed
 * compares a signature string for each section with the stored one and rebuilds only the sections
 * that differ. Signatures cover at most the first 8 races, chronos or records and 12 events.
 * BeginSmoothFeedUpdate and EndSmoothFeedUpdate form a pair: the scroll Point returned by the
 * first is passed to the second.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Encodings.Web;
using System.Threading.Tasks;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System.Windows.Forms;
using TalvaVik.Bridge;

namespace TalvaVik
{
    public partial class MainForm
    {
        /// <summary>
        /// Fills a dark circle, clips to it, scales the flag so it covers the whole circle, then
        /// draws a cyan outline. If GetCountryFlagImage returns null, only the background and the
        /// outline are drawn.
        /// </summary>
        private void DrawRoundCountryFlag(Graphics g, Rectangle bounds, string code)
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            g.PixelOffsetMode = PixelOffsetMode.HighQuality;

            // The circle is the smaller side minus 2, but never less than 10, so very small bounds
            // are overflowed. Example: bounds 24x20 give size 18, an x offset of max(1, 3) = 3 and
            // a y offset of max(1, 1) = 1.
            int size = Math.Max(10, Math.Min(bounds.Width, bounds.Height) - 2);
            int x = bounds.X + Math.Max(1, (bounds.Width - size) / 2);
            int y = bounds.Y + Math.Max(1, (bounds.Height - size) / 2);
            Rectangle circle = new Rectangle(x, y, size, size);

            using (GraphicsPath path = new GraphicsPath())
            {
                path.AddEllipse(circle);

                using (SolidBrush bg = new SolidBrush(Color.FromArgb(15, 28, 40)))
                    g.FillPath(bg, path);

                Image flag = GetCountryFlagImage(code);
                if (flag != null)
                {
                    // Save and Restore keep the clip from reaching the outline and any painting
                    // the caller does afterwards.
                    GraphicsState state = g.Save();
                    g.SetClip(path);

                    // Cover scaling takes the larger of the two ratios. Example: a 30x20 flag in
                    // an 18 circle gives 0.6 and 0.9, so 0.9 is used and dest is 27x18 at x offset
                    // -4 (integer division of -9 by 2). The sides are cropped by the clip. Max(1,
                    // …) avoids dividing by zero for an empty image.
                    float scaleX = (float)size / Math.Max(1, flag.Width);
                    float scaleY = (float)size / Math.Max(1, flag.Height);
                    float scale = Math.Max(scaleX, scaleY);
                    int destW = Math.Max(size, (int)Math.Ceiling(flag.Width * scale));
                    int destH = Math.Max(size, (int)Math.Ceiling(flag.Height * scale));
                    Rectangle dest = new Rectangle(circle.X + (size - destW) / 2, circle.Y + (size - destH) / 2, destW, destH);
                    g.DrawImage(flag, dest);

                    g.Restore(state);
                }

                // Drawn after the clip is restored, so the whole pen width shows and is not cut by
                // the ellipse path.
                using (Pen border = new Pen(Color.FromArgb(175, UiCyan), 1.0f))
                    g.DrawEllipse(border, circle);
            }
        }

        /// <summary>
        /// Returns the normalized code when there is one. Otherwise it searches the uppercased
        /// context text for known track or city names, and returns "XX" when nothing matches.
        /// </summary>
        private static string ResolveFeedCountry(string country, string context)
        {
            string normalized = NormalizeCountryCode(country);
            if (!string.IsNullOrWhiteSpace(normalized))
                return normalized;

            string text = (context ?? string.Empty).ToUpperInvariant();

            // Contains matches substrings, so the tests run in order and the first hit wins. A
            // context naming both Barcelona and something containing "SPA" resolves to ES, because
            // that check comes first.
            if (text.Contains("INTERLAGOS") || text.Contains("SAO PAULO") || text.Contains("SÃO PAULO"))
                return "BR";
            if (text.Contains("LONG BEACH") || text.Contains("ROAD ATLANTA") || text.Contains("SEBRING") ||
                text.Contains("DAYTONA") || text.Contains("COTA") || text.Contains("CIRCUIT OF THE AMERICAS") ||
                text.Contains("LAGUNA SECA"))
                return "US";
            if (text.Contains("SILVERSTONE"))
                return "GB";
            if (text.Contains("PORTIMAO") || text.Contains("PORTIMÃO"))
                return "PT";
            if (text.Contains("MONZA") || text.Contains("IMOLA"))
                return "IT";
            if (text.Contains("BARCELONA"))
                return "ES";
            if (text.Contains("SPA"))
                return "BE";
            if (text.Contains("LE MANS") || text.Contains("PAUL RICARD"))
                return "FR";
            if (text.Contains("FUJI"))
                return "JP";
            if (text.Contains("LUSAIL") || text.Contains("QATAR"))
                return "QA";
            if (text.Contains("BAHRAIN"))
                return "BH";
            if (text.Contains("MEXICO") || text.Contains("MÉXICO"))
                return "MX";
            if (text.Contains("ZANDVOORT"))
                return "NL";

            // "XX" marks an unresolved country here, while NormalizeCountryCode returns an empty
            // string for the same case.
            return "XX";
        }

        /// <summary>
        /// Returns an uppercase two-letter code or an empty string. The checks run in order: a
        /// /flags/ path segment, an image file name, a bare two-letter value, a three-letter table,
        /// then full country names.
        /// </summary>
        private static string NormalizeCountryCode(string country)
        {
            string value = (country ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(value))
                return string.Empty;

            // Un chemin contenant /flags/FR.svg donne directement le code ISO.
            // On privilégie donc toujours ce code ISO, même si le champ Name/Country contient un nom de pays.
            string normalizedPath = value.Replace('\\', '/');
            // LastIndexOf uses the last /flags/ segment. Example: "assets/flags/fr.svg?v=2" gives
            // "fr.svg?v=2", which is cut at '?' to "fr.svg", stripped to "fr" and returned as
            // "FR".
            int flagsIndex = normalizedPath.LastIndexOf("/flags/", StringComparison.OrdinalIgnoreCase);
            if (flagsIndex >= 0)
            {
                string fileName = normalizedPath.Substring(flagsIndex + "/flags/".Length);
                int queryIndex = fileName.IndexOfAny(new[] { '?', '#' });
                if (queryIndex >= 0) fileName = fileName.Substring(0, queryIndex);

                fileName = Path.GetFileNameWithoutExtension(fileName);
                // If the flag file name is not two letters, the whole value falls through to the
                // later checks.
                if (fileName.Length == 2 && fileName.All(char.IsLetter))
                    return fileName.ToUpperInvariant();
            }

            string up = value.ToUpperInvariant();
            // GetFileNameWithoutExtension also drops any folders, so "IMG/BE.PNG" becomes "BE".
            if (up.EndsWith(".SVG", StringComparison.OrdinalIgnoreCase) ||
                up.EndsWith(".PNG", StringComparison.OrdinalIgnoreCase))
            {
                up = Path.GetFileNameWithoutExtension(up);
            }

            // char.IsLetter accepts any Unicode letter, not only A–Z.
            if (up.Length == 2 && up.All(char.IsLetter))
                return up;

            // Every three-character value ends here; an unknown one returns empty without reaching
            // the name table.
            if (up.Length == 3)
            {
                switch (up)
                {
                    case "USA": return "US";
                    case "FRA": return "FR";
                    case "GBR": return "GB";
                    case "BEL": return "BE";
                    case "ITA": return "IT";
                    case "ESP": return "ES";
                    case "PRT": return "PT";
                    case "DEU": return "DE";
                    case "JPN": return "JP";
                    case "BRA": return "BR";
                    case "QAT": return "QA";
                    case "BHR": return "BH";
                    case "CAN": return "CA";
                    case "AUS": return "AU";
                    case "AUT": return "AT";
                    case "MEX": return "MX";
                    case "NLD": return "NL";
                    default: return string.Empty;
                }
            }

            // Names must match the whole trimmed, uppercased value exactly; no partial matching is
            // done.
            switch (up)
            {
                case "FRANCE": return "FR";
                case "UNITED STATES": return "US";
                case "UNITED STATES OF AMERICA": return "US";
                case "USA": return "US";
                case "UNITED KINGDOM": return "GB";
                case "GREAT BRITAIN": return "GB";
                case "UK": return "GB";
                case "BELGIUM": return "BE";
                case "ITALY": return "IT";
                case "SPAIN": return "ES";
                case "PORTUGAL": return "PT";
                case "GERMANY": return "DE";
                case "JAPAN": return "JP";
                case "BRAZIL": return "BR";
                case "BRASIL": return "BR";
                case "QATAR": return "QA";
                case "BAHRAIN": return "BH";
                case "CANADA": return "CA";
                case "AUSTRALIA": return "AU";
                case "AUSTRIA": return "AT";
                case "MEXICO": return "MX";
                case "MEXIQUE": return "MX";
                case "NETHERLANDS": return "NL";
                case "PAYS-BAS": return "NL";
                default: return string.Empty;
            }
        }

        /// <summary>
        /// Skips the call while a fetch is running, even when force is true. The minimum interval
        /// is the WebSocket safety poll when the realtime client is connected and the HTTP poll
        /// otherwise, and force bypasses only that interval.
        /// </summary>
        private async Task TryRefreshHomeDynamicFeedAsync(bool force = false)
        {
            if (_proHomeDynamicFetchRunning)
                return;

            int minimumSeconds = _proRealtimeClient.IsConnected ? HomeDynamicWebSocketSafetyPollSeconds : HomeDynamicPollSeconds;

            if (!force && (DateTime.UtcNow - _proHomeDynamicLastFetchUtc).TotalSeconds < minimumSeconds)
                return;

            _proHomeDynamicFetchRunning = true;
            // The timestamp is set before the await, so a failed fetch also counts toward the
            // throttle interval.
            _proHomeDynamicLastFetchUtc = DateTime.UtcNow;

            try
            {
                // ConfigureAwait(false) lets the rest of the method run off the UI thread, which
                // is why the result is posted with BeginInvoke instead of being applied directly.
                HomeDynamicApiClient.DashboardFeed feed = await _proHomeDynamicApi.FetchAsync().ConfigureAwait(false);

                // BeginInvoke on a disposed form would throw. This check skips applying the result
                // once the form is closing.
                if (IsDisposed || Disposing)
                    return;

                BeginInvoke(new Action(() => ApplyHomeDynamicFeed(feed)));
            }
            catch
            {
                // Erreur de synchro silencieuse côté UI; le bridge LMU continue normalement.
            }
            finally
            {
                // Cleared in finally so a failed or skipped fetch does not block later refreshes.
                _proHomeDynamicFetchRunning = false;
            }
        }

        /// <summary>
        /// Runs on the UI thread and returns early until the three main lists exist. A failed feed
        /// replaces every list with placeholders once per distinct failure signature. A successful
        /// feed rebuilds only the sections whose signatures changed.
        /// </summary>
        private void ApplyHomeDynamicFeed(HomeDynamicApiClient.DashboardFeed feed)
        {
            if (_proUpcomingRacesList == null || _proLatestChronosList == null || _proLatestRecordList == null)
                return;

            _proHomeDynamicLastFeed = feed;
            string signature = BuildHomeDynamicSignature(feed);

            if (!feed.Ok)
            {
                if (string.Equals(signature, _proHomeDynamicSignature, StringComparison.Ordinal))
                    return;

                _proHomeDynamicSignature = signature;
                // Clearing the section signatures makes the next successful feed count as changed
                // and redraw every section.
                _proUpcomingRacesSignature = string.Empty;
                _proLatestChronosSignature = string.Empty;
                _proLatestRecordsSignature = string.Empty;
                _proEventsSignature = string.Empty;
                // MinValue makes shouldApplyEvents true on the next success, bypassing
                // EventsRefreshMinutes.
                _proEventsLastAppliedUtc = DateTime.MinValue;
                ReplaceFeedListSmoothly(_proUpcomingRacesList, () => AddHomeFeedPlaceholder(_proUpcomingRacesList, "Site indisponible • nouvelle tentative automatique."));
                ReplaceFeedListSmoothly(_proLatestChronosList, () => AddHomeFeedPlaceholder(_proLatestChronosList, "Chronos indisponibles pour le moment."));
                ReplaceFeedListSmoothly(_proLatestRecordList, () => AddHomeFeedPlaceholder(_proLatestRecordList, "Records du site indisponibles pour le moment."));
                if (_proEventsList != null)
                    ReplaceFeedListSmoothly(_proEventsList, () => AddHomeFeedPlaceholder(_proEventsList, "Événements indisponibles pour le moment."));

                if (_proUpcomingRacesStatus != null) _proUpcomingRacesStatus.Text = "Erreur synchro : " + feed.Message;
                if (_proLatestChronosStatus != null) _proLatestChronosStatus.Text = "Nouvelle tentative automatique";
                if (_proLatestRecordStatus != null) _proLatestRecordStatus.Text = "Nouvelle tentative automatique";
                if (_proEventsStatus != null) _proEventsStatus.Text = "Nouvelle tentative automatique";
                return;
            }

            string newUpcoming = BuildUpcomingRacesSignature(feed);
            string newChronos = BuildLatestChronosSignature(feed);
            string newRecords = BuildLatestRecordsSignature(feed);
            string newEvents = BuildEventsSignature(feed);
            bool upcomingChanged = !string.Equals(newUpcoming, _proUpcomingRacesSignature, StringComparison.Ordinal);
            bool chronosChanged = !string.Equals(newChronos, _proLatestChronosSignature, StringComparison.Ordinal);
            bool recordsChanged = !string.Equals(newRecords, _proLatestRecordsSignature, StringComparison.Ordinal);
            bool eventsChanged = !string.Equals(newEvents, _proEventsSignature, StringComparison.Ordinal);

            _proHomeDynamicSignature = signature;

            if (upcomingChanged)
            {
                _proUpcomingRacesSignature = newUpcoming;

                // For rFactor 2 the schedule is replaced by a fixed placeholder, but the signature
                // is still stored, so it is only redrawn when the schedule data changes.
                if (CurrentProSimulatorGame == "rf2")
                {
                    ReplaceFeedListSmoothly(_proUpcomingRacesList, () =>
                        AddHomeFeedPlaceholder(
                            _proUpcomingRacesList,
                            "Planning rFactor 2 non fourni par le flux LMU."));
                }
                else
                {
                    RenderUpcomingRacesFromActiveTab(feed);
                }

                UiMotion.PulseFirstRow(_proUpcomingRacesList, UiCyan);
            }

            if (chronosChanged)
            {
                _proLatestChronosSignature = newChronos;
                // The signature covers the first 8 entries before the game filter, while the rows
                // are filtered by IsProGameHotlap and then limited to 8. The key string passed to
                // FeedRowSpec identifies the row, and the lambda builds its control. Record laps
                // are drawn orange and the others cyan.
                List<FeedRowSpec> chronoRows = feed.LatestChronos
                    .Where(lap => IsProGameHotlap(lap.Game))
                    .Take(8)
                    .Select(lap => new FeedRowSpec($"chrono|{lap.Driver}|{lap.Circuit}|{lap.LapTime}|{lap.Car}|{lap.CreatedAt:O}", () =>
                    {
                        string age = lap.CreatedAt.HasValue ? FormatRelativeAge(lap.CreatedAt.Value) : "récent";
                        return BuildHomeFeedRow(
                            lap.LapTime + "  •  " + lap.Driver,
                            lap.Circuit,
                            age,
                            lap.IsRecord ? UiOrange : UiCyan,
                            50,
                            lap.Country,
                            lap.Circuit,
                            ResolveCategoryBadgeSource(lap.Category, lap.Car + " " + lap.Circuit),
                            lap.Car);
                    }))
                    .ToList();

                // An empty list after filtering shows a placeholder whose text depends on the
                // selected game.
                if (chronoRows.Count == 0)
                    ReplaceFeedListSmoothly(_proLatestChronosList, () => AddHomeFeedPlaceholder(_proLatestChronosList, CurrentProSimulatorGame == "rf2" ? "Aucun chrono rFactor 2 disponible dans ce flux." : "Aucun chrono Bridge récent sur le site."));
                else
                    SyncFeedRowsSmoothly(_proLatestChronosList, chronoRows, UiCyan);
            }

            if (recordsChanged)
            {
                _proLatestRecordsSignature = newRecords;
                List<FeedRowSpec> recordRows = feed.Records
                    .Where(record => IsProGameHotlap(record.Game))
                    .Take(8)
                    .Select(record => new FeedRowSpec($"record|{record.Driver}|{record.Circuit}|{record.LapTime}|{record.Car}|{record.CreatedAt:O}", () =>
                    {
                        string age = record.CreatedAt.HasValue ? FormatRelativeAge(record.CreatedAt.Value) : "récent";
                        return BuildHomeFeedRow(
                            record.LapTime + "  •  " + record.Driver,
                            record.Circuit,
                            age,
                            UiOrange,
                            50,
                            record.Country,
                            record.Circuit,
                            ResolveCategoryBadgeSource(record.Category, record.Car + " " + record.Circuit),
                            record.Car);
                    }))
                    .ToList();

                if (recordRows.Count == 0)
                    ReplaceFeedListSmoothly(_proLatestRecordList, () => AddHomeFeedPlaceholder(_proLatestRecordList, CurrentProSimulatorGame == "rf2" ? "Aucun record rFactor 2 disponible dans ce flux." : "Aucun record récent disponible sur SimRace Hub."));
                else
                    SyncFeedRowsSmoothly(_proLatestRecordList, recordRows, UiOrange);
            }

            // Events are applied on the first success, or only after EventsRefreshMinutes have
            // passed. A change that arrives too early keeps the old signature, so it stays pending
            // and is applied by a later feed once the interval has passed.
            bool shouldApplyEvents = _proEventsLastAppliedUtc == DateTime.MinValue ||
                                      (DateTime.UtcNow - _proEventsLastAppliedUtc).TotalMinutes >= EventsRefreshMinutes;
            if (eventsChanged && shouldApplyEvents && _proEventsList != null)
            {
                _proEventsSignature = newEvents;
                _proEventsLastAppliedUtc = DateTime.UtcNow;
                ReplaceFeedListSmoothly(_proEventsList, () =>
                {
                    // Non-award events come first, then they are ordered by start date with
                    // undated ones last. This uses the same order and 12-item limit as
                    // BuildEventsSignature, so the signature matches the tiles shown.
                    foreach (HomeDynamicApiClient.DashboardEvent ev in feed.Events
                        .OrderBy(e => e.IsAward ? 1 : 0)
                        .ThenBy(e => e.StartDate ?? DateTimeOffset.MaxValue)
                        .Take(12))
                    {
                        _proEventsList.Controls.Add(BuildEventTile(ev));
                    }
                    // Checked after the loop, so an empty event list still gets a placeholder.
                    if (_proEventsList.Controls.Count == 0)
                        AddHomeFeedPlaceholder(_proEventsList, "Aucun événement SimRace Hub à venir.");
                });
                UiMotion.PulseFirstRow(_proEventsList, UiOrange);
            }

            // Status texts show the connection state at the time the feed is applied, even when no
            // section changed.
            bool isRealtime = _proRealtimeClient.IsConnected;
            if (_proLatestChronosStatus != null) _proLatestChronosStatus.Text = isRealtime
                ? "SimRace Hub • WebSocket temps réel"
                : "SimRace Hub • secours HTTP 5 s";
            if (_proLatestRecordStatus != null) _proLatestRecordStatus.Text = isRealtime
                ? "SimRace Hub • records temps réel"
                : "SimRace Hub • records • secours HTTP 5 s";
            if (_proEventsStatus != null) _proEventsStatus.Text = "Événements SimRace Hub • synchronisation 5 min";
        }

        /// <summary>
        /// Joins the schedule flags and each tab found, in a fixed daily, weekly, special order,
        /// with its first 8 races. Any change in a listed field, such as temperature or rain
        /// probability, therefore triggers a redraw.
        /// </summary>
        private static string BuildUpcomingRacesSignature(HomeDynamicApiClient.DashboardFeed feed)
        {
            List<string> parts = new List<string> { feed.ScheduleAvailable.ToString(), feed.ScheduleStale.ToString() };

            string[] keys = { "daily", "weekly", "special" };
            foreach (string key in keys)
            {
                if (!feed.ScheduleTabs.TryGetValue(key, out HomeDynamicApiClient.DashboardScheduleGroup group))
                    continue;

                parts.Add($"S|{key}|{group.Available}|{group.Stale}|{group.Source}");
                parts.AddRange(group.Races.Take(8).Select(r =>
                    $"R|{key}|{r.Title}|{r.Track}|{r.RaceType}|{r.Level}|{r.Country}|{r.NextStart:O}|{r.IsLive}|{r.SessionEnd:O}|{r.RaceMinutes}|{r.TemperatureC}|{r.RainProbability}|{string.Join(",", r.Classes)}"));
            }

            // Compatibilité ancienne API.
            if (!feed.ScheduleTabs.ContainsKey("daily"))
                parts.AddRange(feed.Races.Take(8).Select(r =>
                    $"R|daily|{r.Title}|{r.Track}|{r.RaceType}|{r.Level}|{r.Country}|{r.NextStart:O}|{r.IsLive}|{r.SessionEnd:O}|{r.RaceMinutes}|{r.TemperatureC}|{r.RainProbability}|{string.Join(",", r.Classes)}"));

            return string.Join("¦", parts);
        }

        private static string BuildLatestChronosSignature(HomeDynamicApiClient.DashboardFeed feed)
        {
            // Covers the first 8 chronos, including IsRecord, so a lap that becomes a record
            // redraws the list.
            return string.Join("¦", feed.LatestChronos.Take(8).Select(l =>
                $"L|{l.Game}|{l.Driver}|{l.Circuit}|{l.LapTime}|{l.Category}|{l.Car}|{l.Country}|{l.IsRecord}|{l.CreatedAt:O}"));
        }

        private static string BuildLatestRecordsSignature(HomeDynamicApiClient.DashboardFeed feed)
        {
            // Same shape as the chronos signature but without IsRecord, and with a "B" prefix.
            return string.Join("¦", feed.Records.Take(8).Select(l =>
                $"B|{l.Game}|{l.Driver}|{l.Circuit}|{l.LapTime}|{l.Category}|{l.Car}|{l.Country}|{l.CreatedAt:O}"));
        }

        private static string BuildEventsSignature(HomeDynamicApiClient.DashboardFeed feed)
        {
            return string.Join("¦", feed.Events
                .OrderBy(e => e.IsAward ? 1 : 0)
                .ThenBy(e => e.StartDate ?? DateTimeOffset.MaxValue)
                .Take(12)
                .Select(e => $"E|{e.Id}|{e.Name}|{e.Track}|{e.StartDate:O}|{e.ParticipantsCount}|{e.MaxParticipants}|{e.IsAward}|{e.IsSpecial}|{e.AwardLabel}|{e.RewardPoints}|{e.HasTrophy}|{e.HasCertificate}"));
        }

        private static Point BeginSmoothFeedUpdate(FlowLayoutPanel list)
        {
            // AutoScrollPosition is read as negative offsets but set as positive ones, so it is
            // negated here to be stored in the form the setter takes.
            Point scroll = new Point(-list.AutoScrollPosition.X, -list.AutoScrollPosition.Y);
            list.SuspendLayout();
            // WM_SETREDRAW with 0 stops painting during the rebuild. It is only sent when a window
            // handle exists.
            if (list.IsHandleCreated)
                SendMessage(list.Handle, WmSetRedraw, IntPtr.Zero, IntPtr.Zero);
            return scroll;
        }

        private static void EndSmoothFeedUpdate(FlowLayoutPanel list, Point previousScroll)
        {
            // Layout is forced first so the restored scroll position is checked against the new
            // content height.
            list.ResumeLayout(performLayout: true);

            // Restore the reader's ordinary scroll position after any height adjustment.
            if (previousScroll.X > 0 || previousScroll.Y > 0)
                list.AutoScrollPosition = previousScroll;

            // Turning redraw back on does not repaint by itself, so Invalidate(true) repaints the
            // panel and its children.
            if (list.IsHandleCreated)
                SendMessage(list.Handle, WmSetRedraw, new IntPtr(1), IntPtr.Zero);
            list.Invalidate(true);
        }
    }
}
