/*
 * Builds the dashboard part of the main form: a row of five status cards, a hotlaps panel, and a
 * home deck of feed cards. The value labels that later updates write into are stored in form
 * fields, either through out parameters or by direct assignment. Status icons come from PNG files
 * under the application's Assets folder when the file exists and loads; otherwise a transparent
 * Panel paints a vector icon. UpdateDashboardGameIcon then swaps the game card's picture between
 * two assets, and it does nothing until that card has been built with a loaded picture.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace TalvaVik
{
    partial class MainForm
    {
        /// <summary>
        /// Creates the status row and keeps it in _proStatusGrid; each BuildStatusCard call hands
        /// back the card's main and detail labels through out parameters into the matching
        /// _pro*State and _pro*Detail fields.
        /// </summary>
        private Control BuildStatusDeck()
        {
            _proStatusGrid = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                BackColor = UiBg,
                ColumnCount = 5,
                RowCount = 1,
                Padding = Padding.Empty
            };
            // Five columns at 20% each fill the full width, so every card gets an equal share
            // whatever the window size.
            for (var i = 0; i < 5; i++)
                _proStatusGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 20));
            _proStatusGrid.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

            // The second argument is the icon kind, and it must match the string cases in
            // BuildDashboardStatusIcon and DrawDashboardIcon; "broadcast" has no asset entry, so
            // the last card always uses the vector icon.
            _proStatusGrid.Controls.Add(BuildStatusCard("CONNEXION SITE", "site", "SimRace Hub", "En attente", out _proSiteState, out _proSiteDetail), 0, 0);
            _proStatusGrid.Controls.Add(BuildStatusCard("JEU DÉTECTÉ", "game", "Le Mans Ultimate", "Shared Memory", out _proGameState, out _proGameDetail), 1, 0);
            _proStatusGrid.Controls.Add(BuildStatusCard("SESSION EN COURS", "timing", "En attente", "Circuit / session", out _proSessionState, out _proSessionDetail), 2, 0);
            _proStatusGrid.Controls.Add(BuildStatusCard("RACEGUARD", "shield", "Agent prêt", "Heartbeat / télémétrie", out _proRaceGuardState, out _proRaceGuardDetail), 3, 0);
            _proStatusGrid.Controls.Add(BuildStatusCard("BROADCAST TV IA", "broadcast", "Broadcast", "Director / replay", out _proObsState, out _proObsDetail), 4, 0);

            return _proStatusGrid;
        }

        /// <summary>
        /// Lays out a card with absolute positions: a 42px icon at (14,17) and a text column
        /// starting at x=66. Because the labels are not docked, Resize handlers recompute their
        /// widths from the card width, and the "site" and "timing" kinds adjust the shared layout
        /// after the common controls are added.
        /// </summary>
        private Panel BuildStatusCard(string title, string iconKind, string main, string detail, out Label state, out Label sub)
        {
            var card = new Panel
            {
                Dock = DockStyle.Fill,
                Margin = new Padding(5),
                BackColor = UiPanel,
                Padding = new Padding(14)
            };
            // DrawCardChrome is called on every Paint with the card's current client rectangle, so
            // what it draws follows the card's size.
            card.Paint += (_, e) => DrawCardChrome(e.Graphics, card.ClientRectangle, UiCyan, false);

            var iconHost = BuildDashboardStatusIcon(iconKind);
            iconHost.Location = new Point(14, 17);
            iconHost.Size = new Size(42, 42);
            // Only the game card's icon is kept, and only when the asset loaded as a PictureBox;
            // if the vector Panel fallback was used, _proGameStatusIcon stays unset and
            // UpdateDashboardGameIcon returns immediately.
            if (iconKind == "game" && iconHost is PictureBox gameIcon)
                _proGameStatusIcon = gameIcon;

            var titleLabel = new Label
            {
                Location = new Point(66, 15),
                Size = new Size(190, 18),
                Text = title,
                ForeColor = Color.FromArgb(176, 197, 222),
                Font = new Font("Segoe UI Semibold", 8.1F, FontStyle.Bold)
            };
            var stateLabel = new Label
            {
                Location = new Point(66, 40),
                Size = new Size(196, 30),
                Text = main,
                ForeColor = UiText,
                Font = new Font("Segoe UI Semibold", 11.2F, FontStyle.Bold)
            };
            var subLabel = new Label
            {
                Location = new Point(66, 76),
                Size = new Size(196, 48),
                Text = detail,
                ForeColor = UiMuted,
                Font = new Font("Segoe UI", 8.4F)
            };

            // The out labels are the same instances placed on the card, so text written through
            // the fields shows directly on this card.
            state = stateLabel;
            sub = subLabel;

            card.Controls.AddRange(new Control[] { iconHost, titleLabel, stateLabel, subLabel });

            // La carte Site conserve un sous-texte unique sur deux petites lignes afin d'aligner
            // la valeur principale sur les autres cartes.
            if (string.Equals(iconKind, "site", StringComparison.OrdinalIgnoreCase))
            {
                // Moves the detail label up 2px and cuts its height from 48 to 32; AutoEllipsis
                // truncates longer detail text instead of letting it overflow.
                subLabel.Location = new Point(66, 74);
                subLabel.Size = new Size(196, 32);
                subLabel.Font = new Font("Segoe UI", 8.2F, FontStyle.Regular);
                subLabel.AutoEllipsis = true;
                card.Resize += (_, _) =>
                {
                    // The text column starts at x=66, and subtracting 80 leaves a right margin,
                    // with a floor of 40px. Example: a 300px card gives 220px labels, while a
                    // 100px card would give 20 and is raised to 40.
                    var textWidth = Math.Max(40, card.Width - 80);
                    titleLabel.Width = textWidth;
                    stateLabel.Width = textWidth;
                    subLabel.Width = textWidth;
                };
            }
            else if (string.Equals(iconKind, "timing", StringComparison.OrdinalIgnoreCase))
            {
                // The timing card puts a 25px flag dot at x=66, left of the session name, which is
                // why the state label moves right by 30px to x=96 and is narrowed by the same
                // amount.
                _proSessionCountryFlag = BuildCountryFlagDot("xx");
                _proSessionCountryFlag.Dock = DockStyle.None;
                _proSessionCountryFlag.Location = new Point(66, 39);
                _proSessionCountryFlag.Size = new Size(25, 25);
                card.Controls.Add(_proSessionCountryFlag);
                stateLabel.Location = new Point(96, 40);
                stateLabel.Size = new Size(166, 30);
                stateLabel.Font = new Font("Segoe UI Semibold", 10.4F, FontStyle.Bold);
                stateLabel.AutoEllipsis = true;
                card.Resize += (_, _) =>
                {
                    titleLabel.Width = Math.Max(20, card.Width - 80);
                    // The state label starts 30px further right than the others, so it subtracts
                    // 110 instead of 80. Example: a 300px card gives 220px for the title and
                    // detail and 190px for the state.
                    stateLabel.Width = Math.Max(20, card.Width - 110);
                    subLabel.Width = Math.Max(20, card.Width - 80);
                };
            }
            else
            {
                // Every other card keeps all three labels at card width minus 80, with a 20px
                // floor.
                card.Resize += (_, _) =>
                {
                    titleLabel.Width = Math.Max(20, card.Width - 80);
                    stateLabel.Width = Math.Max(20, card.Width - 80);
                    subLabel.Width = Math.Max(20, card.Width - 80);
                };
            }
            return card;
        }

        /// <summary>
        /// Maps the icon kind to a packaged PNG. Unknown kinds and "broadcast" map to null, which
        /// gives an empty path and goes straight to the vector fallback. The fallback is also used
        /// when the file is missing or fails to load.
        /// </summary>
        private Control BuildDashboardStatusIcon(string kind)
        {
            var assetName = kind switch
            {
                "site" => "status_srh.png",
                "game" => "status_game_lmu.png",
                "timing" => "status_session.png",
                "shield" => "status_raceguard.png",
                _ => null
            };
            var assetPath = string.IsNullOrWhiteSpace(assetName) ? "" : Path.Combine(AppContext.BaseDirectory, "Assets", assetName);
            if (!string.IsNullOrWhiteSpace(assetPath) && File.Exists(assetPath))
            {
                try
                {
                    // The file image is copied into a new Bitmap and the original is disposed at
                    // the end of the using block, so the asset file is not kept open by the
                    // returned PictureBox.
                    using var raw = Image.FromFile(assetPath);
                    return new PictureBox
                    {
                        BackColor = Color.Transparent,
                        Image = new Bitmap(raw),
                        SizeMode = PictureBoxSizeMode.Zoom
                    };
                }
                catch
                {
                    // Repli vectoriel ci-dessous.
                }
            }

            // The fallback paints on every Paint event with the panel's current client area, so
            // the vector icon scales with whatever size the caller assigns.
            var panel = new Panel { BackColor = Color.Transparent };
            panel.Paint += (_, e) => DrawDashboardIcon(e.Graphics, panel.ClientRectangle, kind, UiCyan);
            return panel;
        }

        /// <summary>
        /// Changes the game card's picture to match the detected game. It loads a new image only
        /// when the computed key differs from the one last applied.
        /// </summary>
        private void UpdateDashboardGameIcon(string gameName)
        {
            if (_proGameStatusIcon is null)
                return;

            var normalized = (gameName ?? string.Empty).Trim().ToLowerInvariant();
            // Any name containing "rfactor" or "rf2" selects the rf2 asset, and everything else
            // selects lmu, including null and empty input. Example: "rFactor 2" becomes "rfactor
            // 2" and maps to rf2, while "Le Mans Ultimate" maps to lmu.
            var key = normalized.Contains("rfactor") || normalized.Contains("rf2") ? "rf2" : "lmu";
            var assetName = key == "rf2" ? "status_game_rf2.png" : "status_game_lmu.png";
            // If the key is the same as the last applied one, the method returns without touching
            // the file system or reloading the image.
            if (string.Equals(_proGameStatusIconKey, key, StringComparison.OrdinalIgnoreCase))
                return;

            var path = Path.Combine(AppContext.BaseDirectory, "Assets", assetName);
            if (!File.Exists(path))
                return;

            try
            {
                using var raw = Image.FromFile(path);
                // The new bitmap is assigned before the old image is disposed, so the PictureBox
                // never points at a disposed image.
                var next = new Bitmap(raw);
                var old = _proGameStatusIcon.Image;
                _proGameStatusIcon.Image = next;
                // The key is recorded only after the image has been replaced. If the file is
                // missing or fails to load, the key stays as it was, and the next call with the
                // same game tries again.
                _proGameStatusIconKey = key;
                old?.Dispose();
            }
            catch
            {
                // Keep the previous icon if a packaged asset is temporarily unavailable.
            }
        }

        /// <summary>
        /// Draws a vector icon on a translucent disc (alpha 28 of the accent color) inset 5px from
        /// the bounds. The shape offsets are fixed pixel amounts that fit the 42px icon host, and
        /// an unknown kind draws only the disc.
        /// </summary>
        private static void DrawDashboardIcon(Graphics g, Rectangle bounds, string kind, Color color)
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using var pen = new Pen(color, 2.2F) { StartCap = System.Drawing.Drawing2D.LineCap.Round, EndCap = System.Drawing.Drawing2D.LineCap.Round, LineJoin = System.Drawing.Drawing2D.LineJoin.Round };
            using var fill = new SolidBrush(Color.FromArgb(28, color));
            // With the card's 42x42 icon host, r becomes (5,5,32,32), so an offset such as r.Right
            // - 7 lands at x=30.
            var r = Rectangle.Inflate(bounds, -5, -5);
            g.FillEllipse(fill, r);

            switch (kind)
            {
                case "site":
                    // Draws an outer ellipse, two half-arcs of a narrower ellipse split at its top
                    // and bottom, and a horizontal line through the middle.
                    g.DrawEllipse(pen, r.X + 7, r.Y + 8, r.Width - 14, r.Height - 16);
                    g.DrawArc(pen, r.X + 12, r.Y + 8, r.Width - 24, r.Height - 16, -90, 180);
                    g.DrawArc(pen, r.X + 12, r.Y + 8, r.Width - 24, r.Height - 16, 90, 180);
                    g.DrawLine(pen, r.X + 7, r.Y + r.Height / 2, r.Right - 7, r.Y + r.Height / 2);
                    break;
                case "game":
                    using (var path = new GraphicsPath())
                    {
                        // Builds a rounded rectangle from four 8px corner arcs placed clockwise
                        // from the top-left; CloseFigure joins the last arc back to the first.
                        var body = new Rectangle(r.X + 5, r.Y + 11, r.Width - 10, r.Height - 19);
                        var arc = 8;
                        path.AddArc(body.X, body.Y, arc, arc, 180, 90);
                        path.AddArc(body.Right - arc, body.Y, arc, arc, 270, 90);
                        path.AddArc(body.Right - arc, body.Bottom - arc, arc, arc, 0, 90);
                        path.AddArc(body.X, body.Bottom - arc, arc, arc, 90, 90);
                        path.CloseFigure();
                        g.DrawPath(pen, path);
                    }
                    // Draws a small cross on the left side and two 3px circles on the right side
                    // inside the rounded body.
                    g.DrawLine(pen, r.X + 12, r.Y + 20, r.X + 18, r.Y + 20);
                    g.DrawLine(pen, r.X + 15, r.Y + 17, r.X + 15, r.Y + 23);
                    g.DrawEllipse(pen, r.Right - 18, r.Y + 17, 3, 3);
                    g.DrawEllipse(pen, r.Right - 12, r.Y + 22, 3, 3);
                    break;
                case "timing":
                    // Draws a circle with a short tick above it and two lines from the center: one
                    // up-right and one straight up.
                    g.DrawEllipse(pen, r.X + 8, r.Y + 8, r.Width - 16, r.Height - 16);
                    g.DrawLine(pen, r.X + r.Width / 2, r.Y + 5, r.X + r.Width / 2, r.Y + 10);
                    g.DrawLine(pen, r.X + r.Width / 2, r.Y + r.Height / 2, r.X + r.Width / 2 + 7, r.Y + r.Height / 2 - 6);
                    g.DrawLine(pen, r.X + r.Width / 2, r.Y + r.Height / 2, r.X + r.Width / 2, r.Y + r.Height / 2 - 8);
                    break;
                case "shield":
                    // A six-point outline whose top and bottom points sit on the vertical center
                    // line. The two lines after it draw a check mark inside it.
                    var shield = new[]
                    {
                        new Point(r.X + r.Width / 2, r.Y + 5),
                        new Point(r.Right - 7, r.Y + 10),
                        new Point(r.Right - 9, r.Y + r.Height - 13),
                        new Point(r.X + r.Width / 2, r.Bottom - 5),
                        new Point(r.X + 9, r.Y + r.Height - 13),
                        new Point(r.X + 7, r.Y + 10)
                    };
                    g.DrawPolygon(pen, shield);
                    g.DrawLine(pen, r.X + 13, r.Y + 20, r.X + 18, r.Y + 25);
                    g.DrawLine(pen, r.X + 18, r.Y + 25, r.Right - 12, r.Y + 15);
                    break;
                case "broadcast":
                    // Draws a 6px center dot, with matching pairs of 96° arcs on the right (-48°
                    // to 48°) and the left (132° to 228°) at two radii.
                    g.DrawEllipse(pen, r.X + r.Width / 2 - 3, r.Y + r.Height / 2 - 3, 6, 6);
                    g.DrawArc(pen, r.X + 10, r.Y + 10, r.Width - 20, r.Height - 20, -48, 96);
                    g.DrawArc(pen, r.X + 10, r.Y + 10, r.Width - 20, r.Height - 20, 132, 96);
                    g.DrawArc(pen, r.X + 5, r.Y + 5, r.Width - 10, r.Height - 10, -48, 96);
                    g.DrawArc(pen, r.X + 5, r.Y + 5, r.Width - 10, r.Height - 10, 132, 96);
                    break;
            }
        }

        /// <summary>
        /// Builds a three-row panel: a 36px title row, a metrics row that takes the remaining
        /// height, and a 48px lap strip. It stores the metric value labels in the _proHotlap*
        /// fields.
        /// </summary>
        private Panel BuildHotlapPanel()
        {
            var panel = new Panel { BackColor = UiPanel, Padding = new Padding(16, 14, 16, 12), Margin = new Padding(5, 8, 5, 8) };
            var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, BackColor = Color.Transparent, Margin = Padding.Empty, Padding = Padding.Empty };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 36));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
            panel.Controls.Add(layout);

            var title = new Panel { Dock = DockStyle.Fill, BackColor = Color.Transparent };
            var icon = new PictureBox
            {
                Location = new Point(0, 1),
                Size = new Size(30, 30),
                BackColor = Color.Transparent,
                SizeMode = PictureBoxSizeMode.Zoom
            };
            // The trophy image is optional; if the file is missing or fails to load, the
            // PictureBox stays empty and the title text still shows.
            var trophyPath = Path.Combine(AppContext.BaseDirectory, "Assets", "hotlaps_trophy.png");
            if (File.Exists(trophyPath))
            {
                try
                {
                    using var raw = Image.FromFile(trophyPath);
                    icon.Image = new Bitmap(raw);
                }
                catch { }
            }
            var titleText = new Label
            {
                Location = new Point(38, 0),
                Size = new Size(220, 34),
                Text = "HOTLAPS",
                ForeColor = UiText,
                Font = new Font("Segoe UI Black", 13F, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleLeft
            };
            title.Controls.Add(icon);
            title.Controls.Add(titleText);
            layout.Controls.Add(title, 0, 0);

            var grid = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 5, RowCount = 1, BackColor = Color.Transparent, Padding = new Padding(0, 4, 0, 0), Margin = Padding.Empty };
            for (var i = 0; i < 5; i++)
                grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 20));
            grid.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

            // Draws a 1px vertical divider on the left edge of every column except the first,
            // inset 10px at the top and bottom.
            grid.CellPaint += (_, e) =>
            {
                if (e.Column <= 0) return;
                using var pen = new Pen(Color.FromArgb(42, 58, 76), 1);
                e.Graphics.DrawLine(pen, e.CellBounds.Left, e.CellBounds.Top + 10, e.CellBounds.Left, e.CellBounds.Bottom - 10);
            };
            grid.Controls.Add(BuildMetricTile("Dernier upload", "En attente", out _proHotlapLast, UiGreen), 0, 0);
            grid.Controls.Add(BuildMetricTile("Meilleur tour", "--:--.---", out _proHotlapBest, UiOrange), 1, 0);
            grid.Controls.Add(BuildMetricTile("Dernier tour", "--:--.---", out _proHotlapSent, UiGreen), 2, 0);
            grid.Controls.Add(BuildMetricTile("Tours ignorés", "0", out _proHotlapIgnored, UiAmber), 3, 0);
            grid.Controls.Add(BuildMetricTile("Statut", "● Actif", out _proHotlapStatus, UiGreen), 4, 0);
            layout.Controls.Add(grid, 0, 1);

            var lapStrip = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 1,
                BackColor = Color.Transparent,
                Margin = Padding.Empty,
                Padding = new Padding(12, 4, 12, 4)
            };
            lapStrip.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            lapStrip.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            lapStrip.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            // Draws a 1px line along the strip's top edge, clamped to at least 0 so a zero-width
            // strip still draws safely.
            lapStrip.Paint += (_, e) =>
            {
                using var pen = new Pen(Color.FromArgb(42, 58, 76), 1);
                e.Graphics.DrawLine(pen, 0, 0, Math.Max(0, lapStrip.Width - 1), 0);
            };
            _proHotlapCurrentLap = BuildInlineMetric("TOUR ACTUEL", "-", UiText);
            _proHotlapCurrentState = BuildInlineMetric("ÉTAT DU TOUR", "EN COURS", UiAmber);
            // BuildInlineMetric returns only the value label, and its Parent is the host panel
            // that holds both labels. The null-forgiving operator relies on BuildInlineMetric
            // having added the label to that host.
            lapStrip.Controls.Add(_proHotlapCurrentLap.Parent!, 0, 0);
            lapStrip.Controls.Add(_proHotlapCurrentState.Parent!, 1, 0);
            layout.Controls.Add(lapStrip, 0, 2);

            return panel;
        }
        /// <summary>
        /// Returns the value label and leaves its host panel reachable through Parent. The Fill
        /// label is added before the Left-docked title because WinForms docks the last-added
        /// control first: the title takes its 112px, and the value fills the rest.
        /// </summary>
        private Label BuildInlineMetric(string title, string value, Color accent)
        {
            var host = new Panel { Dock = DockStyle.Fill, BackColor = Color.Transparent, Padding = new Padding(0, 0, 10, 0) };
            var titleLabel = new Label { Dock = DockStyle.Left, Width = 112, Text = title, ForeColor = UiMuted, Font = new Font("Segoe UI Semibold", 8F, FontStyle.Bold), TextAlign = ContentAlignment.MiddleLeft };
            var valueLabel = new Label { Dock = DockStyle.Fill, Text = value, ForeColor = accent, Font = new Font("Segoe UI Semibold", 9.2F, FontStyle.Bold), TextAlign = ContentAlignment.MiddleLeft };
            host.Controls.Add(valueLabel);
            host.Controls.Add(titleLabel);
            return valueLabel;
        }


        /// <summary>
        /// Builds a tile with a 26px title docked at the top and a large value label filling the
        /// rest; the value label goes back to the caller through the out parameter. The add order
        /// follows the same docking rule as BuildInlineMetric.
        /// </summary>
        private Panel BuildMetricTile(string title, string value, out Label valueLabel, Color accent)
        {
            var panel = new Panel
            {
                Dock = DockStyle.Fill,
                Margin = Padding.Empty,
                BackColor = Color.Transparent,
                Padding = new Padding(12)
            };
            var titleLabel = new Label
            {
                Dock = DockStyle.Top,
                Height = 26,
                Text = title,
                ForeColor = UiMuted,
                Font = new Font("Segoe UI", 8.5F)
            };
            valueLabel = new Label
            {
                Dock = DockStyle.Fill,
                Text = value,
                ForeColor = accent,
                Font = new Font("Segoe UI Black", 15.5F, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleLeft
            };
            panel.Controls.Add(valueLabel);
            panel.Controls.Add(titleLabel);
            return panel;
        }
        /// <summary>
        /// Splits the home area 40/60. The left column holds the upcoming races card. The right
        /// column is stacked 68/32: the top part holds two equal chronos and records feed cards,
        /// and the bottom part holds the events deck. Each feed card's list and status controls are
        /// stored in the _proLatest* fields.
        /// </summary>
        private Control BuildHomeDynamicDeck()
        {
            // The outer host is kept in _proHomeDynamicDeckHost, and the same instance is
            // returned, so code that uses the field works on the same control the caller placed on
            // the form.
            _proHomeDynamicDeckHost = new Panel { Dock = DockStyle.Fill, BackColor = UiBg, Margin = Padding.Empty, Padding = new Padding(5, 10, 5, 6) };
            var homeGrid = new TableLayoutPanel { Dock = DockStyle.Fill, BackColor = UiBg, ColumnCount = 2, RowCount = 1, Padding = Padding.Empty, Margin = Padding.Empty };
            homeGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 40));
            homeGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 60));
            homeGrid.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            homeGrid.Controls.Add(BuildUpcomingRacesFeedCard(), 0, 0);

            var rightStack = new TableLayoutPanel { Dock = DockStyle.Fill, BackColor = UiBg, ColumnCount = 1, RowCount = 2, Padding = Padding.Empty, Margin = Padding.Empty };
            rightStack.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            rightStack.RowStyles.Add(new RowStyle(SizeType.Percent, 68));
            rightStack.RowStyles.Add(new RowStyle(SizeType.Percent, 32));

            var recordsGrid = new TableLayoutPanel { Dock = DockStyle.Fill, BackColor = UiBg, ColumnCount = 2, RowCount = 1, Padding = Padding.Empty, Margin = Padding.Empty };
            recordsGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            recordsGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            recordsGrid.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            recordsGrid.Controls.Add(BuildHomeFeedCard("DERNIERS CHRONOS DU SITE", "stopwatch", out _proLatestChronosList, out _proLatestChronosStatus), 0, 0);
            recordsGrid.Controls.Add(BuildHomeFeedCard("DERNIERS RECORDS DU SITE", "record", out _proLatestRecordList, out _proLatestRecordStatus), 1, 0);
            rightStack.Controls.Add(recordsGrid, 0, 0);
            rightStack.Controls.Add(BuildEventsFeedDeck(), 0, 1);

            homeGrid.Controls.Add(rightStack, 1, 0);
            _proHomeDynamicDeckHost.Controls.Add(homeGrid);
            return _proHomeDynamicDeckHost;
        }

    }
}
