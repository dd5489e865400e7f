/*
 * Fills and styles the live-timing DataGridView from a telemetry snapshot, and supplies the image
 * and color helpers its cells use. UpdateLiveTimingGrid orders up to 60 entries by position,
 * reuses the existing rows by growing or shrinking the row count, works out status, gap and
 * interval text for each row, then restores the scroll position and selection from string keys
 * stored in each row's Tag. Category badges pass through ResolveCategoryBadgeSource and then
 * NormalizeCategoryBadgeKey, and are loaded once per key from Assets/categories into
 * _proCategoryBadgeImages. Manufacturer logos come from SiteAssetImageCache, whose callback
 * repaints the manufacturer column on the UI thread, and the scaled copies are kept per brand in
 * _proManufacturerGridLogos.
 */
#pragma warning disable WFO1000
#pragma warning disable WFO5001
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Data;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Drawing;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using TalvaVik.Config;
using TalvaVik.Bridge;
using TalvaVik.Runtime;
using TalvaVik.Services;
using Microsoft.Win32;
using System.Text.Json;
using TalvaVik.Models;

namespace TalvaVik
{
    public partial class MainForm : Form
    {
#pragma warning restore CA1416
#pragma warning restore WFO5001
#pragma warning restore WFO1000

        private void UpdateLiveTimingGrid(TelemetrySnapshot s)
        {
            if (_proLiveTimingGrid is null || _proLiveTimingGrid.IsDisposed)
                return;

            // When the current page is not 1, a grid that already has rows is left as it is; only
            // an empty grid is filled.
            if (_proCurrentPage != 1 && _proLiveTimingGrid.Rows.Count > 0)
                return;

            // A null list counts as empty and null entries are dropped. Positions of zero or below
            // sort to the end through int.MaxValue, and the result is capped at 60 rows.
            var entries = (s.RaceLiveEntries ?? new List<RaceLiveEntrySnapshot>())
                .Where(x => x is not null)
                .OrderBy(x => x.Position <= 0 ? int.MaxValue : x.Position)
                .Take(60)
                .ToList();
            // UpdateClassBestLaps gets the same filtered, ordered and capped list that the grid
            // shows.
            UpdateClassBestLaps(entries);

            // The keys of the top visible row and the selected row are taken before the rows are
            // rewritten, because reordering shifts row indices. Any exception while reading them
            // leaves no key and index 0.
            string? previousRowKey = null;
            int scrollIndex = 0;
            string? selectedRowKey = null;
            try
            {
                scrollIndex = Math.Max(0, _proLiveTimingGrid.FirstDisplayedScrollingRowIndex);
                if (_proLiveTimingGrid.FirstDisplayedScrollingRowIndex >= 0 && _proLiveTimingGrid.FirstDisplayedScrollingRowIndex < _proLiveTimingGrid.Rows.Count)
                    previousRowKey = _proLiveTimingGrid.Rows[_proLiveTimingGrid.FirstDisplayedScrollingRowIndex].Tag as string;
                if (_proLiveTimingGrid.CurrentRow is not null)
                    selectedRowKey = _proLiveTimingGrid.CurrentRow.Tag as string;
            }
            catch { }

            // The leader's lap count comes from the position-1 entry. If there is none, or it
            // shows zero laps, the highest lap count is used instead. For example, with no P1 and
            // laps 12, 14 and 13, the anchor is 14.
            int leaderLapAnchor = entries.Where(x => x.Position == 1).Select(x => x.LapsCompleted).FirstOrDefault();
            if (leaderLapAnchor <= 0)
                leaderLapAnchor = entries.Count > 0 ? entries.Max(x => x.LapsCompleted) : 0;

            // ResumeLayout runs in the finally block, so layout is restored even if filling the
            // rows throws.
            _proLiveTimingGrid.SuspendLayout();
            try
            {
                // Rows are reused in place and only the difference is added or removed. With 20
                // rows and 18 entries, the last two rows are removed.
                while (_proLiveTimingGrid.Rows.Count < entries.Count)
                    _proLiveTimingGrid.Rows.Add();

                while (_proLiveTimingGrid.Rows.Count > entries.Count)
                    _proLiveTimingGrid.Rows.RemoveAt(_proLiveTimingGrid.Rows.Count - 1);

                for (int rowIndex = 0; rowIndex < entries.Count; rowIndex++)
                {
                    var entry = entries[rowIndex];
                    // Status precedence is DNF, then GARAGE, then PIT, then OFFLINE, then the
                    // entry's own StatusCode, with RUN when that code is blank.
                    string status = entry.IsRetired ? "DNF" : entry.InGarage ? "GARAGE" : entry.InPits ? "PIT" : !entry.IsOnline ? "OFFLINE" : string.IsNullOrWhiteSpace(entry.StatusCode) ? "RUN" : entry.StatusCode;
                    int lapsBehind = Math.Max(0, entry.LapsBehind);
                    string normalizedGapText = (entry.GapDisplay ?? string.Empty).Trim();
                    // Gap text counts as a lap gap when it contains "LAP" or ends in "L", as in
                    // "+2L".
                    bool gapTextLooksLikeLapsGap = normalizedGapText.Contains("LAP", StringComparison.OrdinalIgnoreCase)
                        || normalizedGapText.EndsWith("L", StringComparison.OrdinalIgnoreCase);
                    // Laps behind is inferred from the leader anchor only when no lap count or lap
                    // text was given and the time gap is 0.050 s or less. With an anchor of 14 and
                    // 12 laps completed, this gives 2, shown as "+2 LAPS".
                    if (lapsBehind <= 0 && !gapTextLooksLikeLapsGap && entry.GapToLeader <= 0.050 && leaderLapAnchor > 0 && entry.LapsCompleted > 0)
                        lapsBehind = Math.Max(0, leaderLapAnchor - entry.LapsCompleted);

                    // Order of precedence: LEADER for P1, then a lap gap, then lap-style text,
                    // then a time gap above 0.050 s to three decimals (3.4567 becomes "+3.457"),
                    // then any usable text, and finally "+0.000".
                    string gapToLeader = entry.Position == 1
                        ? "LEADER"
                        : lapsBehind > 0
                            ? (lapsBehind == 1 ? "+1 LAP" : $"+{lapsBehind} LAPS")
                            : gapTextLooksLikeLapsGap
                                ? normalizedGapText
                                : entry.GapToLeader > 0.050 ? $"+{entry.GapToLeader:0.000}" : (IsUsefulGapText(normalizedGapText) ? normalizedGapText : "+0.000");
                    // Every position of 1 or below, unranked zero included, shows a dash.
                    // Otherwise a time gap above 0.050 s is shown; failing that, the lap
                    // difference to the row above. For example, 14 laps above and 13 here gives
                    // "+1 LAP", and a difference of zero gives "+0.000".
                    string interval = entry.Position <= 1 ? "—" : entry.GapToAhead > 0.050 ? $"+{entry.GapToAhead:0.000}" : (rowIndex > 0 ? Math.Max(0, entries[rowIndex - 1].LapsCompleted - entry.LapsCompleted) : 0) is var intervalLapsBehind && intervalLapsBehind > 0 ? (intervalLapsBehind == 1 ? "+1 LAP" : $"+{intervalLapsBehind} LAPS") : "+0.000";
                    // The key saved in Tag is what the scroll and selection restore below match
                    // on.
                    var rowKey = BuildLiveTimingRowKey(entry);
                    string teamName = ResolveLiveTimingTeamName(entry);

                    var row = _proLiveTimingGrid.Rows[rowIndex];
                    row.Tag = rowKey;
                    // The values are positional, so their order has to match the grid's column
                    // order.
                    row.SetValues(
                        entry.Position > 0 ? entry.Position.ToString() : "-",
                        string.IsNullOrWhiteSpace(entry.CarNumber) ? "-" : entry.CarNumber,
                        GetLiveTimingManufacturerLogo(entry),
                        Safe(entry.DriverName),
                        teamName,
                        GetCategoryBadgeImage(entry.CarCategory),
                        entry.LapsCompleted.ToString(),
                        interval,
                        gapToLeader,
                        entry.LastLapMs > 0 ? FormatMs(entry.LastLapMs) : "--:--.---",
                        entry.BestLapMs > 0 ? FormatMs(entry.BestLapMs) : "--:--.---",
                        status);

                    // Every style property is set again on each refresh because rows are reused.
                    // Otherwise a player highlight or podium color would stay on whichever entry
                    // moves into that row.
                    row.DefaultCellStyle.BackColor = rowIndex % 2 == 0 ? Color.FromArgb(13, 22, 32) : Color.FromArgb(17, 27, 38);
                    row.DefaultCellStyle.ForeColor = Color.FromArgb(220, 230, 240);
                    // The pos cell's back color is reset to the row shade here because the podium
                    // branch below overrides it.
                    row.Cells["pos"].Style.BackColor = row.DefaultCellStyle.BackColor;
                    row.Cells["pos"].Style.ForeColor = UiCyan;
                    row.Cells["driver"].Style.ForeColor = row.DefaultCellStyle.ForeColor;
                    row.Cells["team"].Style.ForeColor = Color.FromArgb(176, 194, 210);
                    row.Cells["team"].ToolTipText = teamName == "—" ? string.Empty : teamName;
                    row.Cells["manufacturer"].Style.BackColor = row.DefaultCellStyle.BackColor;
                    row.Cells["manufacturer"].Style.Padding = new Padding(8, 5, 8, 5);
                    row.Cells["status"].Style.ForeColor = row.DefaultCellStyle.ForeColor;
                    var categoryColor = GetLiveTimingCategoryColor(entry.CarCategory);
                    row.Cells["class"].Style.BackColor = row.DefaultCellStyle.BackColor;
                    row.Cells["class"].Style.Padding = new Padding(7, 6, 7, 6);
                    // The gap is green for the leader, amber when laps down, and cyan otherwise.
                    row.Cells["gap"].Style.ForeColor = entry.Position == 1 ? UiGreen : lapsBehind > 0 ? UiAmber : UiCyan;
                    row.Cells["interval"].Style.ForeColor = UiMuted;
                    row.Cells["best"].Style.ForeColor = UiGreen;
                    // The car number takes its class color from GetLiveTimingCategoryColor.
                    row.Cells["num"].Style.ForeColor = categoryColor;
                    // P1, P2 and P3 get their own pos-cell backgrounds with white text.
                    if (entry.Position == 1)
                    {
                        row.Cells["pos"].Style.BackColor = Color.FromArgb(145, 112, 12);
                        row.Cells["pos"].Style.ForeColor = Color.White;
                    }
                    else if (entry.Position == 2)
                    {
                        row.Cells["pos"].Style.BackColor = Color.FromArgb(78, 88, 102);
                        row.Cells["pos"].Style.ForeColor = Color.White;
                    }
                    else if (entry.Position == 3)
                    {
                        row.Cells["pos"].Style.BackColor = Color.FromArgb(112, 66, 38);
                        row.Cells["pos"].Style.ForeColor = Color.White;
                    }
                    else
                    {
                        row.Cells["pos"].Style.ForeColor = UiCyan;
                    }
                    // The player row overrides the row default colors. The pos, manufacturer and
                    // class cells keep the back color they copied earlier, and the status cell
                    // keeps the light foreground set above. Retired and garage rows are dimmed
                    // with red status, pit rows get amber status, and all other rows get green
                    // status.
                    if (entry.IsPlayer)
                    {
                        row.DefaultCellStyle.BackColor = Color.FromArgb(46, 31, 11);
                        row.DefaultCellStyle.ForeColor = Color.FromArgb(255, 229, 188);
                        row.Cells["driver"].Style.ForeColor = UiOrange;
                        row.Cells["team"].Style.ForeColor = Color.FromArgb(255, 196, 118);
                    }
                    else if (entry.IsRetired || entry.InGarage)
                    {
                        row.DefaultCellStyle.ForeColor = Color.FromArgb(112, 124, 138);
                        row.Cells["status"].Style.ForeColor = UiRed;
                    }
                    else if (entry.InPits)
                    {
                        row.Cells["status"].Style.ForeColor = UiAmber;
                    }
                    else
                    {
                        row.Cells["status"].Style.ForeColor = UiGreen;
                    }
                }

                // The top row is matched by key, ignoring case. If the key is gone, the old index
                // is clamped to the new row count: index 25 with 20 rows becomes 19.
                int targetIndex = -1;
                if (!string.IsNullOrWhiteSpace(previousRowKey))
                {
                    for (int i = 0; i < _proLiveTimingGrid.Rows.Count; i++)
                    {
                        if (string.Equals(_proLiveTimingGrid.Rows[i].Tag as string, previousRowKey, StringComparison.OrdinalIgnoreCase))
                        {
                            targetIndex = i;
                            break;
                        }
                    }
                }
                if (targetIndex < 0 && _proLiveTimingGrid.Rows.Count > 0)
                    targetIndex = Math.Min(scrollIndex, _proLiveTimingGrid.Rows.Count - 1);
                if (targetIndex >= 0)
                {
                    // An exception while setting the scroll position is swallowed and the scroll
                    // is left as it is.
                    try { _proLiveTimingGrid.FirstDisplayedScrollingRowIndex = targetIndex; } catch { }
                }
                // The selection is restored by key, so the same car stays selected after it
                // changes position.
                if (!string.IsNullOrWhiteSpace(selectedRowKey))
                {
                    foreach (DataGridViewRow row in _proLiveTimingGrid.Rows)
                    {
                        if (string.Equals(row.Tag as string, selectedRowKey, StringComparison.OrdinalIgnoreCase))
                        {
                            try { row.Selected = true; } catch { }
                            break;
                        }
                    }
                }
            }
            finally
            {
                _proLiveTimingGrid.ResumeLayout();
            }
        }

        /// <summary>
        /// Returns false for blank text and for the placeholders "-", "--" and "---".
        /// </summary>
        private static bool IsUsefulGapText(string? value)
        {
            var text = (value ?? string.Empty).Trim();
            return !string.IsNullOrWhiteSpace(text)
                && text != "-"
                && text != "--"
                && text != "---";
        }

        /// <summary>
        /// Longer prefixes are tried first, so "Aston Martin Valkyrie" becomes "Valkyrie" rather
        /// than "Martin Valkyrie". A prefix only counts when a space follows it, and a name that is
        /// exactly a brand returns an empty string.
        /// </summary>
        private static string StripManufacturerFromVehicle(string? vehicle)
        {
            var text = (vehicle ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(text))
                return string.Empty;
            var brandPrefixes = new[]
            {
                "Porsche", "Ferrari", "Toyota", "Peugeot", "Cadillac", "BMW", "Alpine", "Ford",
                "Aston Martin", "Mercedes-AMG", "Mercedes-Benz", "Mercedes Benz", "Mercedes",
                "Lamborghini", "McLaren", "Mclaren", "Lexus", "Corvette", "Chevrolet",
                "Oreca", "Ligier", "Ginetta", "Duqueine", "Isotta Fraschini", "Genesis", "Aston"
            };
            foreach (var prefix in brandPrefixes.OrderByDescending(x => x.Length))
            {
                if (text.StartsWith(prefix + " ", StringComparison.OrdinalIgnoreCase))
                    return text[(prefix.Length + 1)..].Trim();
                if (string.Equals(text, prefix, StringComparison.OrdinalIgnoreCase))
                    return string.Empty;
            }
            return text;
        }

        /// <summary>
        /// Returns null when PayloadHelpers finds no brand. Otherwise it returns a square control,
        /// 30 pixels by default, built from that brand's candidate logo URLs.
        /// </summary>
        private Control? BuildManufacturerLogoControl(string? vehicle, int size = 30)
        {
            var brand = PayloadHelpers.GetBrand(vehicle);
            if (string.IsNullOrWhiteSpace(brand))
                return null;
            return new SiteAssetImageControl(PayloadHelpers.GetBrandLogoCandidateUrls(brand, vehicle))
            {
                Width = size,
                Height = size,
                BackColor = Color.Transparent,
                Margin = Padding.Empty,
                Padding = new Padding(2)
            };
        }

        /// <summary>
        /// Takes at most five non-blank classes in a single non-wrapping row, and skips any class
        /// that has no badge image.
        /// </summary>
        private Control BuildCategoryBadgeStrip(IEnumerable<string?> classes, int badgeWidth = 30, int badgeHeight = 14)
        {
            var stack = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                AutoScroll = false,
                BackColor = Color.Transparent,
                Margin = Padding.Empty,
                Padding = Padding.Empty
            };
            foreach (var cls in classes.Where(x => !string.IsNullOrWhiteSpace(x)).Take(5))
            {
                var image = GetCategoryBadgeImage(cls);
                if (image is null)
                    continue;
                stack.Controls.Add(new PictureBox
                {
                    Width = badgeWidth,
                    Height = badgeHeight,
                    Image = image,
                    SizeMode = PictureBoxSizeMode.Zoom,
                    BackColor = Color.Transparent,
                    Margin = new Padding(0, 0, 4, 0),
                    Padding = new Padding(1)
                });
            }
            return stack;
        }

        /// <summary>
        /// The input is uppercased and spaces are removed before the ordered checks, so "LMP2 Plus"
        /// becomes "LMP2PLUS" and maps to "lmp2plus". LMP2+ is tested before LMP2 because both
        /// contain "LMP2". The lowercase keys double as badge file names.
        /// </summary>
        private static string NormalizeCategoryBadgeKey(string? category)
        {
            var raw = (category ?? string.Empty).Trim().ToUpperInvariant().Replace(" ", string.Empty);
            if (string.IsNullOrWhiteSpace(raw))
                return string.Empty;
            if (raw.Contains("HYP") || raw == "HY" || raw.Contains("LMH") || raw.Contains("LMDH") || raw.Contains("GTP"))
                return "hy";
            if (raw.Contains("LMP2+") || raw.Contains("LMP2PLUS"))
                return "lmp2plus";
            if (raw.Contains("LMP2"))
                return "lmp2";
            if (raw.Contains("LMP3"))
                return "lmp3";
            if (raw.Contains("LMGT3") || raw.Contains("GT3") || raw.Contains("GTD"))
                return "gt3";
            if (raw.Contains("GTE"))
                return "gte";
            return string.Empty;
        }

        /// <summary>
        /// A category that already normalizes is returned unchanged. Otherwise the class is
        /// inferred from the uppercased vehicle text, with specific model names checked before
        /// generic class tokens. For example, "Oreca 07 Gibson" gives "LMP2".
        /// </summary>
        private static string ResolveCategoryBadgeSource(string? category, string? vehicleOrContext = null)
        {
            if (!string.IsNullOrWhiteSpace(NormalizeCategoryBadgeKey(category)))
                return category ?? string.Empty;

            var veh = (vehicleOrContext ?? string.Empty).Trim().ToUpperInvariant();
            if (string.IsNullOrWhiteSpace(veh))
                return string.Empty;

            if (veh.Contains("PORSCHE 963") || veh.Contains("FERRARI 499P") || veh.Contains("TOYOTA GR010")
                || veh.Contains("PEUGEOT 9X8") || veh.Contains("CADILLAC V-SERIES.R") || veh.Contains("CADILLAC V SERIES R")
                || veh.Contains("BMW M HYBRID V8") || veh.Contains("ALPINE A424") || veh.Contains("ASTON MARTIN VALKYRIE")
                || veh.Contains("ISOTTA FRASCHINI") || veh.Contains("VANWALL VANDERVELL") || veh.Contains("ACURA ARX-06")
                || veh.Contains("GENESIS GMR-001"))
                return "HY";

            if (veh.Contains("ORECA 07") || veh.Contains("LIGIER JS P217") || veh.Contains("DALLARA P217") || veh.Contains("RILEY MK30"))
                return "LMP2";
            if (veh.Contains("LIGIER JS P320") || veh.Contains("DUQUEINE D08") || veh.Contains("GINETTA G61-LT-P3") || veh.Contains("GINETTA G61"))
                return "LMP3";

            if (veh.Contains("LMGT3") || veh.Contains("GT3") || veh.Contains("GTD"))
                return "GT3";
            if (veh.Contains("GTE"))
                return "GTE";
            if (veh.Contains("LMP2+"))
                return "LMP2+";
            if (veh.Contains("LMP2"))
                return "LMP2";
            if (veh.Contains("LMP3"))
                return "LMP3";
            if (veh.Contains("HYPER") || veh.Contains("LMH") || veh.Contains("LMDH") || veh.Contains("GTP"))
                return "HY";

            return string.Empty;
        }

        private Image? GetCategoryBadgeImage(string? category, string? vehicleOrContext = null)
        {
            // Badges are cached by their normalized key. A missing or unreadable file returns null
            // without caching, so it is tried again on the next call.
            var key = NormalizeCategoryBadgeKey(ResolveCategoryBadgeSource(category, vehicleOrContext));
            if (string.IsNullOrWhiteSpace(key))
                return null;

            if (_proCategoryBadgeImages.TryGetValue(key, out var cached))
                return cached;

            var path = Path.Combine(AppContext.BaseDirectory, "Assets", "categories", key + ".png");
            if (!File.Exists(path))
                return null;

            try
            {
                // The pixels are copied into a new Bitmap and the file-backed image is disposed,
                // because GDI+ keeps a file opened with Image.FromFile locked while the image is
                // alive.
                using var original = Image.FromFile(path);
                var opaque = new Bitmap(original);
                _proCategoryBadgeImages[key] = opaque;
                return opaque;
            }
            catch
            {
                return null;
            }
        }

        private Image? GetLiveTimingManufacturerLogo(RaceLiveEntrySnapshot entry)
        {
            if (entry is null)
                return null;
            // The brand comes from CarBrand first, then from the joined display name, name and
            // model, and last from CarName with CarModel.
            var brand = (entry.CarBrand ?? string.Empty).Trim();
            var context = string.Join(" ", new[] { entry.CarDisplayName, entry.CarName, entry.CarModel }.Where(x => !string.IsNullOrWhiteSpace(x)));
            if (string.IsNullOrWhiteSpace(brand))
                brand = PayloadHelpers.GetBrand(context, entry.CarModel);
            if (string.IsNullOrWhiteSpace(brand))
                brand = PayloadHelpers.GetBrand(entry.CarName, entry.CarModel);
            if (string.IsNullOrWhiteSpace(brand))
                return null;

            // A null source means the logo is not available yet, and the cell stays empty. The
            // callback checks for disposal and then uses BeginInvoke to post an invalidation of
            // the manufacturer column to the form's thread, so the column repaints.
            var source = SiteAssetImageCache.GetCachedOrQueue(
                PayloadHelpers.GetBrandLogoCandidateUrls(brand, entry.CarName, entry.CarModel),
                () =>
                {
                    try
                    {
                        if (IsDisposed || Disposing || _proLiveTimingGrid is null || _proLiveTimingGrid.IsDisposed)
                            return;
                        BeginInvoke(new Action(() =>
                        {
                            try
                            {
                                if (_proLiveTimingGrid?.Columns.Contains("manufacturer") == true)
                                    _proLiveTimingGrid.InvalidateColumn(_proLiveTimingGrid.Columns["manufacturer"]!.Index);
                            }
                            catch { }
                        }));
                    }
                    catch { }
                });
            if (source is null)
                return null;

            // The scaled logo is cached by uppercased brand only, so the first one scaled for a
            // brand is reused for every later car of that brand.
            var key = brand.ToUpperInvariant();
            if (_proManufacturerGridLogos.TryGetValue(key, out var cached))
                return cached;

            try
            {
                // The logo is fitted into a 36×18 box inside a 42×20 canvas, keeping its aspect
                // ratio and centering it. A 200×100 source gives a ratio of 0.18, so it is drawn
                // at 36×18 at (3,1). A 100×100 source is drawn at 18×18 at (12,1).
                var canvasW = 42;
                var canvasH = 20;
                var bitmap = new Bitmap(canvasW, canvasH, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                using (var graphics = Graphics.FromImage(bitmap))
                {
                    graphics.Clear(Color.Transparent);
                    graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                    graphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                    graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;

                    var maxW = 36f;
                    var maxH = 18f;
                    var ratio = Math.Min(maxW / Math.Max(1, source.Width), maxH / Math.Max(1, source.Height));
                    var drawW = Math.Max(1, (int)Math.Round(source.Width * ratio));
                    var drawH = Math.Max(1, (int)Math.Round(source.Height * ratio));
                    var x = (canvasW - drawW) / 2;
                    var y = (canvasH - drawH) / 2;
                    graphics.DrawImage(source, new Rectangle(x, y, drawW, drawH));
                    _proManufacturerGridLogos[key] = bitmap;
                    return bitmap;
                }
            }
            catch
            {
                // If scaling fails, the unscaled source is returned and nothing is cached.
                return source;
            }
        }

        /// <summary>
        /// Unlike the badge key, spaces are not removed here. LMP2+ is tested before LMP2, and any
        /// unknown class falls back to UiCyan.
        /// </summary>
        private static Color GetLiveTimingCategoryColor(string? category)
        {
            var raw = (category ?? string.Empty).Trim().ToUpperInvariant();
            if (raw.Contains("HYP") || raw == "HY" || raw.Contains("HYPERCAR"))
                return Color.FromArgb(255, 75, 82);
            if (raw.Contains("LMP2+"))
                return Color.FromArgb(70, 165, 255);
            if (raw.Contains("LMP2"))
                return Color.FromArgb(55, 140, 245);
            if (raw.Contains("LMP3"))
                return Color.FromArgb(174, 104, 255);
            if (raw.Contains("GT3"))
                return Color.FromArgb(70, 220, 125);
            if (raw.Contains("GTE"))
                return Color.FromArgb(255, 157, 67);
            return UiCyan;
        }

        /// <summary>
        /// The background is a dark base plus a quarter of each channel of the class color. Red
        /// (255,75,82) gives (75,34,42).
        /// </summary>
        private static Color GetLiveTimingCategoryBackColor(string? category)
        {
            var strong = GetLiveTimingCategoryColor(category);
            return Color.FromArgb(
                Math.Min(255, 12 + (strong.R / 4)),
                Math.Min(255, 16 + (strong.G / 4)),
                Math.Min(255, 22 + (strong.B / 4)));
        }
    }
}
