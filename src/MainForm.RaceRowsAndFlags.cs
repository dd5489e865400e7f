/*
 * Builds the WinForms controls for the home dashboard: a tall featured card for an upcoming or
 * live race, compact one-line race rows, generic feed rows, and the small pills and round country
 * flag dots they contain. Each builder nests TableLayoutPanel and FlowLayoutPanel layouts inside a
 * bordered Panel and returns it without a parent, so the caller decides where it goes. Flag dots
 * keep a normalized country code in their Tag and draw it on every Paint, so SetCountryFlag only
 * has to change the Tag and invalidate. The featured card also registers its three clock labels in
 * _proUpcomingClockBindings, together with the race's start, end, live flag and remaining minutes.
 * GetCountryFlagImage loads flag PNGs from Assets/flags under the application directory and caches
 * them by code.
 */
using System;
using System.Collections.Concurrent;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows.Forms;
using TalvaVik.Bridge;

namespace TalvaVik;

public partial class MainForm : Form
{
    /// <summary>
    /// Builds the 110-pixel featured card with three columns: a clock block, the race details, and
    /// the race length.
    /// </summary>
    private Control BuildUpcomingRaceFeatured(HomeDynamicApiClient.DashboardRace race)
    {
        var row = new Panel
        {
            Height = 110,
            BackColor = Color.FromArgb(10, 22, 33),
            Margin = new Padding(0, 0, 0, 5),
            Padding = new Padding(8, 6, 8, 6)
        };
        // The border is redrawn on every paint with a 100-alpha cyan, and it reads
        // row.ClientRectangle at paint time so it follows any resize.
        row.Paint += (_, e) => DrawPanelBorder(e.Graphics, row.ClientRectangle, Color.FromArgb(100, UiCyan), 1f);

        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 3,
            RowCount = 1,
            BackColor = Color.Transparent,
            Margin = Padding.Empty,
            Padding = Padding.Empty
        };
        // The clock and length columns have fixed widths of 76 and 78 pixels, so all width changes
        // go to the middle details column.
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 76));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 78));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

        // The big clock shows LIVE for a running race, otherwise the start time converted to local
        // time; for example, 18:30 UTC becomes "20:30" at UTC+2. With no start time it shows
        // "--:--".
        var timeText = race.IsLive
            ? "LIVE"
            : (race.NextStart.HasValue ? race.NextStart.Value.ToLocalTime().ToString("HH:mm") : "--:--");
        string topText;
        string bottomText;
        // For a live race the subline shows the remaining minutes with a floor of 1, so 0 or a
        // negative value still reads "~1 MIN". With no value it shows "MAINT.".
        if (race.IsLive)
        {
            topText = "EN COURS";
            bottomText = race.MinutesRemaining.HasValue ? $"~{Math.Max(1, race.MinutesRemaining.Value)} MIN" : "MAINT.";
        }
        else
        {
            // A null countdown becomes an empty string, so the comparisons below never see null.
            // Trimming makes " DANS 5 MIN " match like "DANS 5 MIN".
            var text = (race.Countdown ?? string.Empty).Trim();
            // Only an exact zero-minute countdown shows DÉPART / MAINT.; "DANS 10 MIN" or "20 MIN"
            // fall through to the countdown branches below.
            if (text.Equals("0 MIN", StringComparison.OrdinalIgnoreCase) || text.Equals("DANS 0 MIN", StringComparison.OrdinalIgnoreCase))
            {
                topText = "DÉPART";
                bottomText = "MAINT.";
            }
            else if (text.StartsWith("DANS ", StringComparison.OrdinalIgnoreCase))
            {
                topText = "DANS";
                // Slicing from index 5 drops the five-character "DANS " prefix; for example, "DANS
                // 12 MIN" gives top "DANS" and bottom "12 MIN".
                bottomText = text[5..].Trim();
            }
            else if (!string.IsNullOrWhiteSpace(text))
            {
                // Any other non-blank countdown is shown unchanged under DÉPART.
                topText = "DÉPART";
                bottomText = text;
            }
            else
            {
                // A blank or missing countdown falls back to "À CONF.".
                topText = "DÉPART";
                bottomText = "À CONF.";
            }
        }

        var clock = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 3,
            BackColor = Color.Transparent,
            Padding = new Padding(0, 6, 4, 5),
            Margin = Padding.Empty
        };
        // The rows are 30 pixels for the time, 18 for the status word, and the rest for the
        // subline.
        clock.RowStyles.Add(new RowStyle(SizeType.Absolute, 30));
        clock.RowStyles.Add(new RowStyle(SizeType.Absolute, 18));
        clock.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

        var clockTime = new Label
        {
            Dock = DockStyle.Fill,
            Text = timeText,
            ForeColor = UiText,
            Font = new Font("Segoe UI Black", 13.5f, FontStyle.Bold),
            TextAlign = ContentAlignment.MiddleCenter,
            AutoEllipsis = false
        };
        var clockStatus = new Label
        {
            Dock = DockStyle.Fill,
            Text = topText,
            ForeColor = race.IsLive ? UiGreen : UiCyan,
            Font = new Font("Segoe UI Semibold", 6.9f, FontStyle.Bold),
            TextAlign = ContentAlignment.MiddleCenter,
            AutoEllipsis = false
        };
        var clockSub = new Label
        {
            Dock = DockStyle.Fill,
            Text = bottomText,
            ForeColor = race.IsLive ? UiGreen : UiMuted,
            Font = new Font("Segoe UI Semibold", 7.4f, FontStyle.Bold),
            TextAlign = ContentAlignment.TopCenter,
            AutoEllipsis = false
        };
        clock.Controls.Add(clockTime, 0, 0);
        clock.Controls.Add(clockStatus, 0, 1);
        clock.Controls.Add(clockSub, 0, 2);
        // The binding holds references to the three labels together with the race values as they
        // were when the card was built.
        _proUpcomingClockBindings.Add(new UpcomingClockBinding(
            race.NextStart,
            race.SessionEnd,
            race.IsLive,
            race.MinutesRemaining,
            clockTime,
            clockStatus,
            clockSub));
        layout.Controls.Add(clock, 0, 0);

        var content = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            RowCount = 4,
            ColumnCount = 1,
            BackColor = Color.Transparent,
            Padding = new Padding(3, 0, 7, 0),
            Margin = Padding.Empty
        };
        // The details column has a 23-pixel meta line (flag and pills), a 28-pixel title, a
        // 20-pixel track line, and the remaining height for category badges.
        content.RowStyles.Add(new RowStyle(SizeType.Absolute, 23));
        content.RowStyles.Add(new RowStyle(SizeType.Absolute, 28));
        content.RowStyles.Add(new RowStyle(SizeType.Absolute, 20));
        content.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

        var metaLine = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false,
            AutoScroll = false,
            BackColor = Color.Transparent,
            Margin = Padding.Empty,
            Padding = Padding.Empty
        };
        // The country comes from race.Country, with the track name passed as context. The dot is
        // given a fixed 34×21 size and a margin here for the flow line.
        var flagControl = BuildCountryFlagDot(ResolveFeedCountry(race.Country, race.Track));
        flagControl.Width = 34;
        flagControl.Height = 21;
        flagControl.Margin = new Padding(0, 1, 5, 0);
        metaLine.Controls.Add(flagControl);
        // The type pill is orange and 48 pixels wide; the level pill below is cyan and 62 pixels
        // wide.
        metaLine.Controls.Add(BuildRacePill(FormatRaceType(race.RaceType), UiOrange, 48));
        metaLine.Controls.Add(BuildRacePill(FormatRaceLevel(race.Level), UiCyan, 62));
        content.Controls.Add(metaLine, 0, 0);

        content.Controls.Add(new Label
        {
            Dock = DockStyle.Fill,
            Text = race.Title,
            ForeColor = UiText,
            Font = new Font("Segoe UI Black", 9.5f, FontStyle.Bold),
            AutoEllipsis = true,
            TextAlign = ContentAlignment.MiddleLeft
        }, 0, 1);

        // The weather suffix appears only when a temperature is known, and the rain chance is
        // added only after it. A rain value without a temperature is therefore not shown. For
        // example, 14 and 30 give "  •  14°C  •  30% pluie".
        var trackWeather = race.TemperatureC.HasValue
            ? $"  •  {race.TemperatureC.Value}°C" +
              (race.RainProbability.HasValue ? $"  •  {race.RainProbability.Value}% pluie" : string.Empty)
            : string.Empty;
        content.Controls.Add(new Label
        {
            Dock = DockStyle.Fill,
            Text = race.Track + trackWeather,
            ForeColor = UiMuted,
            Font = new Font("Segoe UI", 7.0f),
            AutoEllipsis = true,
            TextAlign = ContentAlignment.MiddleLeft
        }, 0, 2);

        var badgeStrip = BuildCategoryBadgeStrip(race.Classes, 38, 18);
        badgeStrip.Padding = new Padding(0, 1, 0, 0);
        content.Controls.Add(badgeStrip, 0, 3);
        layout.Controls.Add(content, 1, 0);

        var actions = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 2,
            BackColor = Color.Transparent,
            Padding = new Padding(2, 22, 0, 15),
            Margin = Padding.Empty
        };
        actions.RowStyles.Add(new RowStyle(SizeType.Absolute, 32));
        actions.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        // The race length reads "-- MIN" when RaceMinutes is missing.
        actions.Controls.Add(new Label
        {
            Dock = DockStyle.Fill,
            Text = race.RaceMinutes.HasValue ? $"{race.RaceMinutes.Value} MIN" : "-- MIN",
            ForeColor = UiText,
            Font = new Font("Segoe UI Black", 10.6f, FontStyle.Bold),
            TextAlign = ContentAlignment.MiddleCenter,
            AutoEllipsis = false
        }, 0, 0);
        actions.Controls.Add(new Label
        {
            Dock = DockStyle.Fill,
            Text = "COURSE",
            ForeColor = UiMuted,
            Font = new Font("Segoe UI Semibold", 6.4f, FontStyle.Bold),
            TextAlign = ContentAlignment.TopCenter
        }, 0, 1);
        layout.Controls.Add(actions, 2, 0);

        row.Controls.Add(layout);
        return row;
    }

    /// <summary>
    /// Builds a 46-pixel compact row for a race: flag, start time, type pill, title with track
    /// line, and a right-aligned duration or live status.
    /// </summary>
    private Control BuildUpcomingRaceMiniRow(HomeDynamicApiClient.DashboardRace race)
    {
        var row = new Panel
        {
            Height = 46,
            BackColor = Color.Transparent,
            Margin = Padding.Empty,
            Padding = new Padding(1, 1, 1, 1)
        };
        // This border uses a fainter 34-alpha cyan than the featured card.
        row.Paint += (_, e) => DrawPanelBorder(e.Graphics, row.ClientRectangle, Color.FromArgb(34, UiCyan), 1f);

        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 5,
            RowCount = 1,
            BackColor = Color.Transparent,
            Margin = Padding.Empty,
            Padding = Padding.Empty
        };
        // The columns are 36 (flag), 43 (time), 52 (type pill), a flexible text column, and 50
        // (status), so only the text column stretches.
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 36));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 43));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 52));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 50));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

        var flagControl = BuildCountryFlagDot(ResolveFeedCountry(race.Country, race.Track));
        flagControl.Margin = new Padding(0, 4, 2, 4);
        layout.Controls.Add(flagControl, 0, 0);

        layout.Controls.Add(new Label
        {
            Dock = DockStyle.Fill,
            Text = race.IsLive
                ? "LIVE"
                : (race.NextStart.HasValue ? race.NextStart.Value.ToLocalTime().ToString("HH:mm") : "--:--"),
            ForeColor = UiText,
            Font = new Font("Segoe UI Semibold", 7.5f, FontStyle.Bold),
            TextAlign = ContentAlignment.MiddleCenter
        }, 1, 0);

        var typePanel = new Panel
        {
            Dock = DockStyle.Fill,
            BackColor = Color.Transparent,
            Margin = Padding.Empty
        };
        // The pill sits at a fixed point inside a plain Panel, so the table cell does not stretch
        // it; it stays 47×21 at offset (1, 11).
        var typePill = BuildRacePill(FormatRaceType(race.RaceType), UiOrange, 47);
        typePill.Location = new Point(1, 11);
        typePill.Height = 21;
        typePanel.Controls.Add(typePill);
        layout.Controls.Add(typePanel, 2, 0);

        var textPanel = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 2,
            BackColor = Color.Transparent,
            Padding = new Padding(4, 2, 3, 1),
            Margin = Padding.Empty
        };
        textPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 21));
        textPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        textPanel.Controls.Add(new Label
        {
            Dock = DockStyle.Fill,
            Text = race.Title,
            ForeColor = UiText,
            Font = new Font("Segoe UI Semibold", 7.7f, FontStyle.Bold),
            AutoEllipsis = true,
            TextAlign = ContentAlignment.BottomLeft
        }, 0, 0);

        var subLine = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false,
            BackColor = Color.Transparent,
            Margin = Padding.Empty,
            Padding = Padding.Empty
        };
        // Unlike the featured card, the temperature and rain are appended independently here, and
        // the rain chance has no "pluie" word. For example, rain 40 with no temperature gives
        // "Track  •  40%".
        var trackText = race.Track;
        if (race.TemperatureC.HasValue) trackText += $"  •  {race.TemperatureC.Value}°C";
        if (race.RainProbability.HasValue) trackText += $"  •  {race.RainProbability.Value}%";
        var trackLabel = new Label
        {
            Height = 18,
            Text = trackText,
            ForeColor = UiMuted,
            Font = new Font("Segoe UI", 6.6f),
            AutoEllipsis = true,
            TextAlign = ContentAlignment.MiddleLeft,
            Margin = Padding.Empty
        };
        subLine.Controls.Add(trackLabel);
        var classesStrip = BuildCategoryBadgeStrip(race.Classes, 30, 14);
        // The strip width allows 34 pixels per class, clamped to 34–118. So 0 or 1 class gives 34,
        // 2 classes give 68, and 4 or more give 118.
        classesStrip.Width = Math.Min(118, Math.Max(34, race.Classes.Count * 34));
        classesStrip.Height = 18;
        classesStrip.Margin = new Padding(5, 0, 0, 0);
        subLine.Controls.Add(classesStrip);
        // A FlowLayoutPanel does not stretch its children, so the track label width is
        // recalculated on each resize as the line width minus the strip and 7 pixels, with a
        // minimum of 36. For example, width 200 with a 68-pixel strip gives 125.
        subLine.Resize += (_, _) => trackLabel.Width = Math.Max(36, subLine.ClientSize.Width - classesStrip.Width - 7);
        textPanel.Controls.Add(subLine, 0, 1);
        layout.Controls.Add(textPanel, 3, 0);

        // A live race shows "~N MIN" with N at least 1, or "EN COURS" when minutes are unknown.
        // Any other race shows its length, or nothing.
        layout.Controls.Add(new Label
        {
            Dock = DockStyle.Fill,
            Text = race.IsLive
                ? (race.MinutesRemaining.HasValue ? $"~{Math.Max(1, race.MinutesRemaining.Value)} MIN" : "EN COURS")
                : (race.RaceMinutes.HasValue ? $"{race.RaceMinutes.Value} MIN" : string.Empty),
            ForeColor = race.IsLive ? UiGreen : UiText,
            Font = new Font("Segoe UI Semibold", 7.2f, FontStyle.Bold),
            TextAlign = ContentAlignment.MiddleRight,
            Padding = new Padding(0, 0, 3, 0)
        }, 4, 0);

        row.Controls.Add(layout);
        return row;
    }

    /// <summary>
    /// Makes a fixed-height (21-pixel) label pill: accent-colored text on a 30-alpha tint of the
    /// same accent, with the width chosen by the caller.
    /// </summary>
    private static Control BuildRacePill(string text, Color accent, int width)
    {
        return new Label
        {
            Width = width,
            Height = 21,
            Text = text,
            BackColor = Color.FromArgb(30, accent),
            ForeColor = accent,
            Font = new Font("Segoe UI Semibold", 7.3f, FontStyle.Bold),
            TextAlign = ContentAlignment.MiddleCenter,
            Margin = new Padding(0, 2, 5, 2),
            Padding = Padding.Empty
        };
    }

    /// <summary>
    /// Builds a generic feed row (at least 46 pixels high) with a flag dot, a bold headline over a
    /// detail line, and a right-aligned colored badge. The optional strings add a country, a
    /// manufacturer logo and a category badge.
    /// </summary>
    private Panel BuildHomeFeedRow(
        string headline,
        string detail,
        string badge,
        Color accent,
        int height = 52,
        string country = "",
        string countryContext = "",
        string category = "",
        string vehicle = "")
    {
        var row = new Panel
        {
            Height = Math.Max(46, height),
            BackColor = Color.Transparent,
            Margin = Padding.Empty,
            Padding = new Padding(2, 2, 2, 2)
        };
        row.Paint += (_, e) =>
        {
            DrawPanelBorder(e.Graphics, row.ClientRectangle, Color.FromArgb(34, UiCyan), 1f);
        };

        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 3,
            RowCount = 1,
            BackColor = Color.Transparent,
            Margin = Padding.Empty,
            Padding = Padding.Empty
        };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 34));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 58));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

        // The explicit country is resolved with context, headline and detail joined into one text,
        // so a country can still be found when the country argument is empty.
        var flag = ResolveFeedCountry(country, countryContext + " " + headline + " " + detail);
        layout.Controls.Add(BuildCountryFlagDot(flag), 0, 0);

        var text = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 2,
            BackColor = Color.Transparent,
            Padding = new Padding(1, 0, 4, 0),
            Margin = Padding.Empty
        };
        text.RowStyles.Add(new RowStyle(SizeType.Absolute, 24));
        text.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        text.Controls.Add(new Label
        {
            Dock = DockStyle.Fill,
            Text = headline,
            ForeColor = UiText,
            Font = new Font("Segoe UI Semibold", 8.45f, FontStyle.Bold),
            AutoEllipsis = true,
            TextAlign = ContentAlignment.BottomLeft
        }, 0, 0);
        // A null detail becomes empty, and each newline becomes a bullet separator, so multi-line
        // detail fits on the single 18-pixel line.
        var detailText = (detail ?? string.Empty).Replace("\n", "  •  ").Trim();
        var detailLine = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false,
            AutoScroll = false,
            BackColor = Color.Transparent,
            Padding = new Padding(0, 1, 0, 0),
            Margin = Padding.Empty
        };
        // The logo is added only when the builder returns a control; otherwise the detail line
        // starts with the category badge or the text.
        var manufacturerLogo = BuildManufacturerLogoControl(vehicle, 18);
        if (manufacturerLogo != null)
        {
            manufacturerLogo.Width = 21;
            manufacturerLogo.Height = 17;
            manufacturerLogo.Margin = new Padding(0, 0, 3, 0);
            detailLine.Controls.Add(manufacturerLogo);
        }
        // The category badge image comes from both category and vehicle. A null result means no
        // PictureBox is added.
        var categoryBadge = GetCategoryBadgeImage(category, vehicle);
        if (categoryBadge != null)
        {
            detailLine.Controls.Add(new PictureBox
            {
                Width = 29,
                Height = 14,
                Image = categoryBadge,
                SizeMode = PictureBoxSizeMode.Zoom,
                BackColor = Color.Transparent,
                Margin = new Padding(0, 1, 4, 0),
                Padding = Padding.Empty
            });
        }
        var detailLabel = new Label
        {
            Height = 18,
            Text = detailText,
            ForeColor = UiMuted,
            Font = new Font("Segoe UI", 7.0f),
            AutoEllipsis = true,
            TextAlign = ContentAlignment.MiddleLeft,
            Margin = Padding.Empty,
            Padding = Padding.Empty
        };
        detailLine.Controls.Add(detailLabel);
        // The detail label width is set to the line's full client width (minimum 36), both on
        // resize and whenever a control is added to the line.
        detailLine.Resize += (_, _) => detailLabel.Width = Math.Max(36, detailLine.ClientSize.Width);
        detailLine.ControlAdded += (_, _) => detailLabel.Width = Math.Max(36, detailLine.ClientSize.Width);
        text.Controls.Add(detailLine, 0, 1);
        layout.Controls.Add(text, 1, 0);

        layout.Controls.Add(new Label
        {
            Dock = DockStyle.Fill,
            Text = badge,
            ForeColor = accent,
            Font = new Font("Segoe UI Semibold", 7.45f, FontStyle.Bold),
            TextAlign = ContentAlignment.MiddleRight,
            AutoEllipsis = true,
            Padding = new Padding(0, 0, 3, 0)
        }, 2, 0);

        row.Controls.Add(layout);
        return row;
    }

    /// <summary>
    /// Returns a panel that fills its cell and paints a round flag for the code held in its Tag.
    /// Because Paint reads the Tag each time, SetCountryFlag can change the flag without rebuilding
    /// the control.
    /// </summary>
    private Control BuildCountryFlagDot(string country)
    {
        var host = new Panel
        {
            Dock = DockStyle.Fill,
            BackColor = Color.Transparent,
            Margin = new Padding(0, 4, 4, 4),
            Tag = NormalizeFlagCode(country)
        };
        host.Paint += (_, e) =>
        {
            // If the Tag converts to null, the flag falls back to "xx".
            DrawRoundCountryFlag(e.Graphics, host.ClientRectangle, Convert.ToString(host.Tag) ?? "xx");
        };
        return host;
    }

    /// <summary>
    /// Lowercases the normalized code and maps a blank result to "xx", so every dot and image
    /// lookup has a non-empty key.
    /// </summary>
    private static string NormalizeFlagCode(string country)
    {
        var code = NormalizeCountryCode(country).ToLowerInvariant();
        return string.IsNullOrWhiteSpace(code) ? "xx" : code;
    }

    /// <summary>
    /// Updates an existing flag dot in place. A null or disposed control is ignored, and an
    /// unchanged code (compared case-insensitively) skips the repaint.
    /// </summary>
    private void SetCountryFlag(Control? flag, string country)
    {
        if (flag == null || flag.IsDisposed)
        {
            return;
        }
        var code = NormalizeFlagCode(country);
        if (string.Equals(Convert.ToString(flag.Tag), code, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }
        flag.Tag = code;
        flag.Invalidate();
    }

    /// <summary>
    /// Returns a cached flag bitmap for the lowercased code, loading it from Assets/flags the first
    /// time. The cache is keyed by the requested code, so an unknown code caches the xx.png image
    /// under its own key. When neither file exists or loading throws, null is returned and nothing
    /// is cached, so the next call tries the disk again.
    /// </summary>
    private Image? GetCountryFlagImage(string code)
    {
        code = string.IsNullOrWhiteSpace(code) ? "xx" : code.ToLowerInvariant();
        if (_proCountryFlagImages.TryGetValue(code, out var cached))
        {
            return cached;
        }
        var root = AppContext.BaseDirectory;
        var path = Path.Combine(root, "Assets", "flags", code + ".png");
        if (!File.Exists(path))
        {
            path = Path.Combine(root, "Assets", "flags", "xx.png");
        }
        try
        {
            if (!File.Exists(path))
            {
                return null;
            }
            // Image.FromFile keeps the file locked until it is disposed. Copying into a new Bitmap
            // and disposing the source lets the cached image live on without holding the PNG open.
            using var source = Image.FromFile(path);
            var image = new Bitmap(source);
            _proCountryFlagImages[code] = image;
            return image;
        }
        catch
        {
            return null;
        }
    }
}
