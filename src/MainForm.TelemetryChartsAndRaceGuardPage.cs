/*
 * Fills the telemetry charts with the selected lap's samples and builds the RaceGuard page of the
 * main form. RefreshTelemetryCharts orders the samples once and projects them into one series per
 * channel. It pushes each series into a chart that is looked up by a string key.
 * BuildRaceGuardPage lays out a four-row page and stores the value labels in fields, so later
 * updates can write into them. Those labels come from the column helpers below, and the logo is
 * loaded through a colour-keyed copy of the image file.
 */
#pragma warning disable CS0105

using System;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Web.WebView2.Core;
using System.Net.WebSockets;  
using System.IO;
using System.Runtime.InteropServices;    
using System.Drawing;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Drawing.Imaging;


namespace TalvaVik
{
    public partial class MainForm
    {
        /// <summary>
        /// Replaces every chart's series with the current selection and resets each chart's zoom
        /// and cursor, so the charts never keep a view from the previous lap.
        /// </summary>
        private void RefreshTelemetryCharts()
        {
            // With no charts registered there is nothing to fill, so the samples are not even
            // fetched.
            if (_proTelemetryCharts.Count == 0)
                return;

            var localLap = GetSelectedLocalTelemetryLap();
            // Sorting by X happens once here, and every series below reuses this order, so all
            // charts share the same point sequence.
            var localSamples = GetSelectedTelemetrySamples()
                .OrderBy(x => x.X)
                .ToList();

            // A selected lap gives a full-lap label; with no lap, the samples are treated as a
            // preview of the lap in progress.
            string contextLabel = localLap != null
                ? $"TOUR {localLap.LapNumber} • COMPLET • 100%"
                : "APERÇU • TOUR EN COURS";

            // Projects the sorted samples into plot points using the given Y selector, once per
            // series. X is clamped to 0..1, which keeps the ordering because clamping never
            // reverses two values. Out-of-range samples collapse onto the edge: X = 1.03 becomes
            // 1.0 and X = -0.02 becomes 0.0.
            IReadOnlyList<TelemetryPlotPoint> L(Func<TelemetryUiSample, double> y)
            {
                return localSamples
                    .Select(x => new TelemetryPlotPoint(
                        Math.Clamp(x.X, 0.0, 1.0), y(x)))
                    .ToList();
            }

            // Looks up a chart by key and does nothing if that key was never registered, so a
            // missing chart is skipped without error.
            void Set(string key, params TelemetryPlotSeries[] series)
            {
                if (_proTelemetryCharts.TryGetValue(key, out var chart))
                {
                    chart.ContextLabel = contextLabel;
                    chart.SetSeries(series);
                    // The view is reset before the cursor is cleared, so a chart never shows a
                    // zoom range or cursor position left from old data.
                    chart.ResetView(false);
                    chart.CursorX = null;
                }
            }

            // These four corner colours are shared by the suspension, tyre temperature, tyre
            // pressure and brake temperature charts, so FL, FR, RL and RR keep the same colour on
            // every chart.
            var c1 = Color.FromArgb(52, 201, 255);
            var c2 = Color.FromArgb(95, 155, 255);
            var c3 = Color.FromArgb(190, 115, 255);
            var c4 = Color.FromArgb(255, 112, 180);

            Set("speed",
                CreateTelemetrySeries("Vitesse", UiCyan, L(x => x.Speed), false));

            Set("inputs",
                CreateTelemetrySeries("Throttle", Color.FromArgb(60, 220, 130), L(x => x.Throttle), false),
                CreateTelemetrySeries("Brake", Color.FromArgb(255, 95, 95), L(x => x.Brake), false));

            Set("rpm",
                CreateTelemetrySeries("RPM", UiCyan, L(x => x.Rpm), false));

            Set("steering",
                CreateTelemetrySeries("Volant", UiCyan, L(x => x.Steering), false));

            Set("g",
                CreateTelemetrySeries("G lat", UiCyan, L(x => x.GLat), false),
                CreateTelemetrySeries("G long", UiOrange, L(x => x.GLong), false));

            Set("susp",
                CreateTelemetrySeries("FL", c1, L(x => x.SuspFl), false),
                CreateTelemetrySeries("FR", c2, L(x => x.SuspFr), false),
                CreateTelemetrySeries("RL", c3, L(x => x.SuspRl), false),
                CreateTelemetrySeries("RR", c4, L(x => x.SuspRr), false));

            Set("tyretemp",
                CreateTelemetrySeries("FL", c1, L(x => x.TyreTempFl), false),
                CreateTelemetrySeries("FR", c2, L(x => x.TyreTempFr), false),
                CreateTelemetrySeries("RL", c3, L(x => x.TyreTempRl), false),
                CreateTelemetrySeries("RR", c4, L(x => x.TyreTempRr), false));

            Set("tyrepressure",
                CreateTelemetrySeries("FL", c1, L(x => x.TyrePressureFl), false),
                CreateTelemetrySeries("FR", c2, L(x => x.TyrePressureFr), false),
                CreateTelemetrySeries("RL", c3, L(x => x.TyrePressureRl), false),
                CreateTelemetrySeries("RR", c4, L(x => x.TyrePressureRr), false));

            Set("braketemp",
                CreateTelemetrySeries("FL", c1, L(x => x.BrakeTempFl), false),
                CreateTelemetrySeries("FR", c2, L(x => x.BrakeTempFr), false),
                CreateTelemetrySeries("RL", c3, L(x => x.BrakeTempRl), false),
                CreateTelemetrySeries("RR", c4, L(x => x.BrakeTempRr), false));
        }

        /// <summary>
        /// Builds the RaceGuard page as a fixed-height, four-row table of panels. The rows are a
        /// hero band, a row of account and stream metrics, a row of live info columns, and an
        /// activity log. The value labels are kept in fields so that other code can update them.
        /// </summary>
        private Control BuildRaceGuardPage()
        {
            // The frame itself does not scroll; scrolling is turned on for the content panel right
            // after.
            var page = BuildPageFrame(
                "RACEGUARD",
                "RaceGuardSystem • protection, intégrité et preuves temps réel.",
                out var content,
                scrollable: false);

            // The root table is docked to the top with a fixed height of 580, so a shorter window
            // scrolls instead of squeezing the rows.
            content.AutoScroll = true;

            var root = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                Height = 580,
                ColumnCount = 1,
                RowCount = 4,
                BackColor = UiBg,
                Margin = Padding.Empty,
                Padding = Padding.Empty
            };
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            // The first three rows are fixed at 104, 116 and 166 pixels. The last row takes the
            // remaining 580 - 386 = 194 pixels for the activity log.
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 104F));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 116F));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 166F));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            content.Controls.Add(root);

            var hero = new Panel
            {
                Dock = DockStyle.Fill,
                Margin = new Padding(5, 4, 5, 5),
                BackColor = UiPanel,
                Padding = new Padding(12, 8, 12, 8)
            };
            // Draws a faint cyan border plus a 2-pixel accent bar across the top-left. The bar is
            // at most 110 pixels wide, or the panel width if that is smaller.
            hero.Paint += (_, e) => {
                DrawPanelBorder(e.Graphics, hero.ClientRectangle, Color.FromArgb(95, UiCyan), 1);
                using var accent = new SolidBrush(UiCyan);
                e.Graphics.FillRectangle(accent, 0, 0, Math.Min(110, hero.Width), 2);
            };

            var heroGrid = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 3,
                RowCount = 1,
                BackColor = Color.Transparent,
                Margin = Padding.Empty,
                Padding = Padding.Empty
            };
            // Two fixed columns hold the logo (145) and the score block (128); the summary text
            // gets all the remaining width.
            heroGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 145F));
            heroGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 128F));
            heroGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));

            var logo = new PictureBox
            {
                Dock = DockStyle.Fill,
                BackColor = Color.Transparent,
                SizeMode = PictureBoxSizeMode.Zoom,
                Margin = new Padding(6, 2, 16, 2)
            };

            string raceGuardLogoPath = Path.Combine(AppContext.BaseDirectory, "Assets", "raceguard_system_logo.png");
            // The logo is optional: if the file is missing or cannot be decoded, the page is still
            // built, just without an image.
            if (File.Exists(raceGuardLogoPath))
            {
                try { logo.Image = LoadLogoWithDarkBackgroundTransparent(raceGuardLogoPath); }
                catch { }
            }
            heroGrid.Controls.Add(logo, 0, 0);

            var healthBlock = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.Transparent,
                Padding = new Padding(6, 3, 10, 3)
            };
            // These three controls are all docked to the top, so their vertical stacking depends
            // on the order of the Add calls below.
            healthBlock.Controls.Add(new Label
            {
                Dock = DockStyle.Top,
                Height = 18,
                Text = "PROTECTION",
                ForeColor = UiMuted,
                Font = new Font("Segoe UI Semibold", 7.6F, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleLeft
            });
            _proRaceGuardHealthScore = new Label
            {
                Dock = DockStyle.Top,
                Height = 36,
                Text = "0%",
                ForeColor = UiAmber,
                Font = new Font("Segoe UI Black", 22F, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleLeft
            };
            _proRaceGuardHealthTrack = new Panel
            {
                Dock = DockStyle.Top,
                Height = 5,
                BackColor = Color.FromArgb(27, 37, 49)
            };
            // The fill bar is not docked and starts with zero width inside its track, so it shows
            // no progress until its width is set.
            _proRaceGuardHealthFill = new Panel
            {
                Location = Point.Empty,
                Height = 5,
                Width = 0,
                BackColor = UiGreen
            };
            _proRaceGuardHealthTrack.Controls.Add(_proRaceGuardHealthFill);
            healthBlock.Controls.Add(_proRaceGuardHealthTrack);
            healthBlock.Controls.Add(_proRaceGuardHealthScore);
            heroGrid.Controls.Add(healthBlock, 1, 0);

            _proRaceGuardPageSummary = new Label
            {
                Dock = DockStyle.Fill,
                Text = "Initialisation RaceGuardSystem...",
                ForeColor = UiText,
                Font = new Font("Segoe UI Semibold", 9F, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleLeft,
                Padding = new Padding(12, 0, 4, 0)
            };
            heroGrid.Controls.Add(_proRaceGuardPageSummary, 2, 0);
            hero.Controls.Add(heroGrid);
            root.Controls.Add(hero, 0, 0);

            var metricsHost = new Panel
            {
                Dock = DockStyle.Fill,
                Margin = new Padding(5),
                BackColor = UiPanel,
                Padding = new Padding(8, 8, 8, 8)
            };
            metricsHost.Paint += (_, e) => DrawPanelBorder(e.Graphics, metricsHost.ClientRectangle, Color.FromArgb(50, UiCyan), 1);

            var metricsGrid = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 4,
                RowCount = 1,
                BackColor = Color.Transparent,
                Margin = Padding.Empty,
                Padding = Padding.Empty
            };
            // Four equal 25% columns, one per metric.
            for (int i = 0; i < 4; i++)
                metricsGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25F));

            // Only the value label of each metric is kept; its title stays fixed.
            _proRaceGuardApi = AddRaceGuardFlatMetric(metricsGrid, 0, "API / COMPTE", "Détection de la route serveur...", UiCyan);
            _proRaceGuardHeartbeat = AddRaceGuardFlatMetric(metricsGrid, 1, "HEARTBEAT", "En attente de preuve de vie.", UiGreen);
            _proRaceGuardTelemetry = AddRaceGuardFlatMetric(metricsGrid, 2, "TÉLÉMÉTRIE", "En attente du flux RaceGuard.", UiCyan);
            _proRaceGuardSession = AddRaceGuardFlatMetric(metricsGrid, 3, "SESSION", "En attente d'une session.", UiOrange);

            metricsHost.Controls.Add(metricsGrid);
            root.Controls.Add(metricsHost, 0, 1);

            var liveHost = new Panel
            {
                Dock = DockStyle.Fill,
                Margin = new Padding(5),
                BackColor = UiPanel,
                Padding = new Padding(9, 8, 9, 8)
            };
            liveHost.Paint += (_, e) => DrawPanelBorder(e.Graphics, liveHost.ClientRectangle, Color.FromArgb(48, UiOrange), 1);

            var liveGrid = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 4,
                RowCount = 1,
                BackColor = Color.Transparent,
                Padding = Padding.Empty,
                Margin = Padding.Empty
            };
            // The live info row also uses four equal columns, matching the metric row above.
            for (int i = 0; i < 4; i++)
                liveGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25F));

            _proRaceGuardContext = AddRaceGuardInfoColumn(liveGrid, 0, "CONTEXTE PILOTE", "Pilote / team / voiture", UiOrange);
            _proRaceGuardForces = AddRaceGuardInfoColumn(liveGrid, 1, "SIGNAL PHYSIQUE", "Vitesse / G / accélérations", UiGreen);
            _proRaceGuardBuild = AddRaceGuardInfoColumn(liveGrid, 2, "JEU / BUILD", "Build LMU / phase / source", UiCyan);
            // The initial text shows all four proof links (API, session, heartbeat, telemetry) as
            // empty circles.
            _proRaceGuardChain = AddRaceGuardInfoColumn(liveGrid, 3, "CHAÎNE DE PREUVE", "API ○  SESSION ○  HB ○  TEL ○", UiCyan);

            liveHost.Controls.Add(liveGrid);
            root.Controls.Add(liveHost, 0, 2);


            var activity = new Panel
            {
                Dock = DockStyle.Fill,
                Margin = new Padding(5),
                BackColor = UiPanel,
                Padding = new Padding(12, 8, 12, 10)
            };
            activity.Paint += (_, e) => DrawPanelBorder(e.Graphics, activity.ClientRectangle, Color.FromArgb(45, UiCyan), 1);

            var activityLabel = new Label
            {
                Dock = DockStyle.Top,
                Height = 25,
                Text = "ACTIVITÉ RÉCENTE / INTÉGRITÉ",
                ForeColor = UiText,
                Font = new Font("Segoe UI Black", 9.2F, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleLeft
            };

            _proRaceGuardIntegrity = new Label
            {
                Dock = DockStyle.Top,
                Height = 31,
                Text = "Validation finale calculée côté serveur.",
                ForeColor = UiMuted,
                Font = new Font("Segoe UI", 7.9F),
                TextAlign = ContentAlignment.MiddleLeft
            };

            // The log box is added first and its two labels afterwards. This lets the Fill-docked
            // log take whatever height the two top-docked labels leave.
            _proRaceGuardEventLog = CreateLogBox();
            _proRaceGuardEventLog.Font = new Font("Consolas", 7.9F);
            _proRaceGuardEventLog.BackColor = Color.FromArgb(7, 12, 18);
            _proRaceGuardEventLog.ForeColor = Color.FromArgb(196, 215, 232);
            // The log starts with the last 8 lines of the main log text, so the page opens with
            // recent activity already visible.
            _proRaceGuardEventLog.Text = TailRaceGuardLines(txtLogs.Text, 8);

            activity.Controls.Add(_proRaceGuardEventLog);
            activity.Controls.Add(_proRaceGuardIntegrity);
            activity.Controls.Add(activityLabel);
            root.Controls.Add(activity, 0, 3);

            return page;
        }

        /// <summary>
        /// Adds one metric cell to the given column of a one-row grid and returns its value label
        /// for later updates. The title is tinted with the accent colour, and the value text is
        /// shown in bold.
        /// </summary>
        private Label AddRaceGuardFlatMetric(TableLayoutPanel grid, int column, string title, string value, Color accent)
        {
            var host = new Panel
            {
                Dock = DockStyle.Fill,
                Margin = new Padding(column == 0 ? 0 : 8, 0, 8, 0),
                BackColor = Color.Transparent,
                Padding = new Padding(8, 4, 8, 4)
            };

            // Columns after the first draw a faint vertical divider at their left edge, inset 8
            // pixels top and bottom.
            if (column > 0)
            {
                host.Paint += (_, e) =>
                {
                    using var pen = new Pen(Color.FromArgb(42, 255, 255, 255), 1);
                    // Math.Max stops the line from inverting on short cells: a host 10 pixels high
                    // would give an end of 2, which is raised to 8, drawing a zero-length line
                    // instead.
                    e.Graphics.DrawLine(pen, 0, 8, 0, Math.Max(8, host.Height - 8));
                };
            }

            var titleLabel = new Label
            {
                Dock = DockStyle.Top,
                Height = 22,
                Text = title,
                ForeColor = accent,
                Font = new Font("Segoe UI Semibold", 7.4F, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleLeft
            };

            var valueLabel = new Label
            {
                Dock = DockStyle.Fill,
                Text = value,
                ForeColor = UiText,
                Font = new Font("Segoe UI Semibold", 8.2F, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleLeft
            };

            // The Fill value label is added before the Top title, so the title docks first and the
            // value takes the rest of the cell.
            host.Controls.Add(valueLabel);
            host.Controls.Add(titleLabel);
            grid.Controls.Add(host, column, 0);
            return valueLabel;
        }

        /// <summary>
        /// Adds one cell to the live info row with the same layout as the flat metric. It uses a
        /// 7-pixel divider inset, a lighter regular font, and ellipsis truncation for long values.
        /// </summary>
        private Label AddRaceGuardInfoColumn(TableLayoutPanel grid, int column, string title, string value, Color accent)
        {
            var host = new Panel
            {
                Dock = DockStyle.Fill,
                Margin = new Padding(column == 0 ? 0 : 8, 0, 8, 0),
                BackColor = Color.Transparent,
                Padding = new Padding(8, 4, 8, 4)
            };

            if (column > 0)
            {
                host.Paint += (_, e) =>
                {
                    using var pen = new Pen(Color.FromArgb(38, 255, 255, 255), 1);
                    // As in the metric cell, Math.Max keeps the divider from inverting when the
                    // cell is less than 14 pixels high.
                    e.Graphics.DrawLine(pen, 0, 7, 0, Math.Max(7, host.Height - 7));
                };
            }

            var titleLabel = new Label
            {
                Dock = DockStyle.Top,
                Height = 23,
                Text = title,
                ForeColor = accent,
                Font = new Font("Segoe UI Semibold", 7.5F, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleLeft
            };

            var valueLabel = new Label
            {
                Dock = DockStyle.Fill,
                Text = value,
                ForeColor = Color.FromArgb(211, 219, 231),
                Font = new Font("Segoe UI", 7.7F),
                TextAlign = ContentAlignment.MiddleLeft,
                AutoEllipsis = true
            };

            host.Controls.Add(valueLabel);
            host.Controls.Add(titleLabel);
            grid.Controls.Add(host, column, 0);
            return valueLabel;
        }


        /// <summary>
        /// Returns a new 32-bit ARGB copy of the image in which near-black pixels become
        /// transparent. The source file is disposed before returning, and the caller owns the
        /// returned bitmap.
        /// </summary>
        private static Bitmap LoadLogoWithDarkBackgroundTransparent(string path)
        {
            using var original = new Bitmap(path);
            var output = new Bitmap(original.Width, original.Height, PixelFormat.Format32bppArgb);
            using var graphics = Graphics.FromImage(output);
            // The target starts fully transparent, so keyed-out pixels stay see-through instead of
            // showing a fill colour.
            graphics.Clear(Color.Transparent);

            using var attrs = new ImageAttributes();

            // Retire le fond noir / fond sombre du logo, c'est ça qui cause l'effet carré.
            // Le logo garde ses couleurs, mais son noir devient transparent.
            attrs.SetColorKey(Color.FromArgb(0, 0, 0), Color.FromArgb(28, 34, 46));

            // The full source is drawn at its own size through the colour key, so only the keyed
            // pixels change and the image is not resized.
            graphics.DrawImage(
                original,
                new Rectangle(0, 0, output.Width, output.Height),
                0,
                0,
                original.Width,
                original.Height,
                GraphicsUnit.Pixel,
                attrs);

            return output;
        }

        /// <summary>
        /// Builds a stand-alone metric card with its own panel background and border, unlike the
        /// flat cells that share one host. It returns the value label.
        /// </summary>
        private Label AddRaceGuardMetric(TableLayoutPanel grid, int column, string title, string value, Color accent)
        {
            var card = new Panel
            {
                Dock = DockStyle.Fill,
                Margin = new Padding(5),
                BackColor = UiPanel,
                Padding = new Padding(13, 10, 13, 10)
            };
            // Draws a faint border in the accent colour plus a 2-pixel accent line along the top.
            // The line is at most 64 pixels long, and never below zero or past the card's inner
            // width.
            card.Paint += (_, e) =>
            {
                DrawPanelBorder(e.Graphics, card.ClientRectangle, Color.FromArgb(52, accent), 1);
                using var accentPen = new Pen(accent, 2);
                e.Graphics.DrawLine(accentPen, 0, 0, Math.Min(64, Math.Max(0, card.ClientSize.Width - 1)), 0);
            };

            var titleLabel = new Label
            {
                Dock = DockStyle.Top,
                Height = 23,
                Text = title,
                ForeColor = UiMuted,
                Font = new Font("Segoe UI Semibold", 8F, FontStyle.Bold)
            };
            var valueLabel = new Label
            {
                Dock = DockStyle.Fill,
                Text = value,
                ForeColor = UiText,
                Font = new Font("Segoe UI Semibold", 8.8F, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleLeft
            };
            // As in the other cells, adding the Fill value first lets the Top title dock above it.
            card.Controls.Add(valueLabel);
            card.Controls.Add(titleLabel);
            grid.Controls.Add(card, column, 0);
            return valueLabel;
        }
    }
}
