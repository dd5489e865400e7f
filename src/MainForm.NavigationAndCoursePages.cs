/*
 * Builds the form's pro pages and switches between them. ShowProPageCore maps a page index to a
 * builder, builds each page once, and caches it in _proPages and _proPageHost. On every switch it
 * hides the other pages, localizes the shown one and refreshes it from the last snapshot. The page
 * builders wrap their content in BuildPageFrame, which files its header labels under
 * _proCurrentPage, so that index must be set before a builder runs. A lazily created overlay
 * covering the form's client area serves as both the page-loading cover and the startup cover, and
 * localization refreshes are throttled unless forced.
 */
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Net.Http;
using System.Text.Json;
using Microsoft.Win32;

namespace TalvaVik;

public partial class MainForm : Form
{
    /// <summary>
    /// Shows one pro page, building it on first use. Nothing happens until _proPageHost exists.
    /// </summary>
    private void ShowProPageCore(int index)
    {
        if (_proPageHost == null)
            return;

        // Any index outside 0..12 falls back to the dashboard, so 15 or -1 both show page 0.
        if (index < 0 || index > 12)
            index = 0;

        // Index 12 is also redirected to the dashboard, so the pages actually shown are 0 through
        // 11.
        if (index == 12)
            index = 0;

        // This must be set before the builder runs, because BuildPageFrame stores the new page's
        // header labels in _proSimulatorPageHeaders under _proCurrentPage. Setting it later would
        // file the headers under the previously shown page.
        _proCurrentPage = index;
        ApplySidebarSelection();

        // Each page is built at most once per index and then reused from _proPages. The dashboard
        // is also held in _proDashboard, so a rebuild of index 0 reuses that same panel.
        if (!_proPages.TryGetValue(index, out var page))
        {
            page = index switch
            {
                0 => _proDashboard ?? (_proDashboard = BuildProDashboard()),
                1 => BuildCoursePage(),
                2 => BuildHotlapsPage(),
                3 => BuildResultsPage(),
                4 => BuildRaceControlPage(),
                5 => BuildRaceGuardPage(),
                6 => BuildObsPage(),
                7 => BuildSettingsPage(),
                8 => BuildUpdatePage(),
                9 => BuildHelpPage(),
                10 => BuildLogsPage(),
                11 => BuildTelemetryPage(),
                12 => _proDashboard ?? (_proDashboard = BuildProDashboard()),
                _ => _proDashboard ?? (_proDashboard = BuildProDashboard())
            };

            // The theming, hover stabilization and double buffering below run only here, when the
            // page is created, and not on later switches.
            page.Dock = DockStyle.Fill;
            page.BackgroundImage = null; MakeProPageBackdropTransparent(page);
            _proPages[index] = page;
            _proPageHost.Controls.Add(page);

            ApplySiteThemeRecursive(page);
            StabilizeFlatButtonHoverRecursive(page);
            UiMotion.EnableDoubleBufferingRecursive(page);
        }

        // Every other child of the host is hidden. The loading overlay is skipped, so its
        // visibility is left as it was.
        foreach (Control control in _proPageHost.Controls)
        {
            if (!ReferenceEquals(control, _proPageLoadingOverlay))
                control.Visible = ReferenceEquals(control, page);
        }
        page.Visible = true;
        page.BringToFront();
        // Localization runs on every switch, not only at creation, so a page built earlier picks
        // up the current language.
        BridgeLocalizer.Apply(page);
        RefreshProSimulatorPageContext(false);
        RefreshVisiblePageFromLastSnapshot();
        // page.BringToFront above would have covered a visible loading overlay, so the overlay is
        // raised again.
        if (_proPageLoadingOverlay?.Visible ?? false)
            _proPageLoadingOverlay.BringToFront();
        // The telemetry page (index 11) also refreshes the shared telemetry library each time it
        // is shown.
        if (index == 11)
            RefreshSharedTelemetryLibraryAsync(true);
    }

    /// <summary>
    /// Creates the overlay only when there is none or the previous one was disposed. It is sized to
    /// the client area and anchored on all four sides so it follows form resizes. It is added to
    /// the form itself rather than the page host, and it starts hidden.
    /// </summary>
    private void EnsurePageLoadingOverlay()
    {
        if (_proPageLoadingOverlay != null && !_proPageLoadingOverlay.IsDisposed)
            return;

        _proPageLoadingOverlay = new PageLoadingOverlay
        {
            Dock = DockStyle.None,
            Bounds = ClientRectangle,
            Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right,
            Visible = false
        };
        Controls.Add(_proPageLoadingOverlay);
        _proPageLoadingOverlay.BringToFront();
    }

    internal void ShowStartupWindowCover(string? status = null)
    {
        EnsurePageLoadingOverlay();
        // A null, empty or whitespace status falls back to the built-in finalisation message.
        _proPageLoadingOverlay?.ShowLoading(string.IsNullOrWhiteSpace(status) ? "Finalisation de BrinoDex Bridge Pro…" : status);
        _proPageLoadingOverlay?.BringToFront();
        // Update forces an immediate repaint, so the cover is drawn even while the UI thread stays
        // busy with startup work.
        _proPageLoadingOverlay?.Update();
    }

    /// <summary>
    /// Does nothing if the overlay was never created.
    /// </summary>
    internal void HideStartupWindowCover()
    {
        _proPageLoadingOverlay?.HideLoading();
    }

    /// <summary>
    /// Returns the loading text for a page index. Any index without its own arm, including 12, gets
    /// the generic text.
    /// </summary>
    private static string GetProPageLoadingLabel(int index)
    {
        return index switch
        {
            0 => "Chargement du tableau de bord…",
            1 => "Chargement de la session…",
            2 => "Chargement des hotlaps…",
            3 => "Chargement des résultats…",
            4 => "Chargement de Race Control…",
            5 => "Chargement de RaceGuard…",
            6 => "Chargement de Broadcast TV IA…",
            7 => "Chargement des paramètres…",
            8 => "Chargement de la mise à jour…",
            9 => "Chargement de l'aide…",
            10 => "Chargement des logs…",
            11 => "Chargement de la télémétrie…",
            _ => "Chargement…"
        };
    }

    /// <summary>
    /// Reapplies localization to the whole form, at most once per 850 ms unless force is true. For
    /// example, with calls at 0 ms, 500 ms and 900 ms, the first applies, the second is skipped,
    /// and the third applies. The timestamp moves only when localization actually runs.
    /// </summary>
    private void RefreshLocalizedUi(bool force = false)
    {
        if (!force)
        {
            var elapsed = (DateTime.UtcNow - _proLastLocalizationRefreshUtc).TotalMilliseconds;
            if (elapsed < 850)
                return;
        }

        _proLastLocalizationRefreshUtc = DateTime.UtcNow;
        BridgeLocalizer.Apply(this);
    }



    /// <summary>
    /// Dashboard layout: a fixed 138 px status deck on top, with the dynamic deck filling the rest.
    /// The dynamic feed refresh is triggered while the page is being built, before it is returned.
    /// </summary>
    private Panel BuildProDashboard()
    {
        var page = new Panel { Dock = DockStyle.Fill, BackColor = UiBg, Padding = new Padding(16, 12, 16, 12) };
        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            BackColor = UiBg,
            ColumnCount = 1,
            RowCount = 2,
            Margin = Padding.Empty,
            Padding = Padding.Empty
        };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 138));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

        layout.Controls.Add(BuildStatusDeck(), 0, 0);
        layout.Controls.Add(BuildHomeDynamicDeck(), 0, 1);
        page.Controls.Add(layout);
        TryRefreshHomeDynamicFeedAsync(true);
        return page;
    }

    /// <summary>
    /// Lays out six navigation buttons left to right. Each button's x is the running total of
    /// earlier widths plus 8 px gaps, offset by 16. The 170 px dashboard button sits at 16, the
    /// next at 194, the third at 352. The tab order here does not follow page indexes: Logs (10)
    /// comes before Settings (7).
    /// </summary>
    private Panel BuildTopNav()
    {
        var nav = new Panel
        {
            Dock = DockStyle.Fill,
            BackColor = UiBg,
            Padding = new Padding(16, 4, 16, 4)
        };

        var tabs = new (string Text, int PageIndex)[]
        {
            ("⌂  Tableau de bord", 0),
            ("⚑  Session en cours", 1),
            ("◷  Hotlaps", 2),
            ("▣  Résultats", 3),
            ("▰  Logs", 10),
            ("⚙  Paramètres", 7)
        };

        var x = 0;
        foreach (var tab in tabs)
        {
            // Copied into a local so each button's click handler carries its own page index.
            var pageIndex = tab.PageIndex;
            var btn = new Button
            {
                Text = tab.Text,
                Location = new Point(x + 16, 4),
                Size = new Size(pageIndex == 0 ? 170 : 150, 54),
                FlatStyle = FlatStyle.Flat,
                BackColor = pageIndex == 0 ? Color.FromArgb(38, 22, 9) : UiPanel,
                ForeColor = pageIndex == 0 ? UiOrange : UiText,
                Font = new Font("Bahnschrift SemiCondensed", 9.8f, FontStyle.Bold),
                Cursor = Cursors.Hand
            };
            // The dashboard button alone gets the orange border and dark fill, marking it as the
            // highlighted tab.
            btn.FlatAppearance.BorderColor = pageIndex == 0 ? UiOrange : UiBorder;
            btn.FlatAppearance.BorderSize = 1;
            btn.Click += (_, _) => HandleNavigation(pageIndex);
            nav.Controls.Add(btn);
            x += btn.Width + 8;
        }

        return nav;
    }

    /// <summary>
    /// Builds a page shell: a 76 px header card holding the title, subtitle and an optional back
    /// button, plus an empty body panel. The caller fills the body through the out parameter.
    /// </summary>
    private Panel BuildPageFrame(string title, string subtitle, out Panel body, bool showBack = false)
    {
        var outer = new Panel { Dock = DockStyle.Fill, BackColor = UiBg, Padding = new Padding(20, 16, 20, 16) };
        var header = new Panel
        {
            Dock = DockStyle.Top,
            Height = 76,
            BackColor = UiPanel,
            Padding = new Padding(12, 8, 12, 8)
        };
        header.Paint += (_, e) => DrawCardChrome(e.Graphics, header.ClientRectangle, UiOrange, true);

        var titleRow = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            BackColor = Color.Transparent,
            ColumnCount = showBack ? 2 : 1,
            RowCount = 1,
            Margin = Padding.Empty,
            Padding = Padding.Empty
        };
        titleRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        // The 170 px back-button column exists only when showBack is true; otherwise the title
        // spans the whole row.
        if (showBack) titleRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 170));
        titleRow.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

        var titleHost = new Panel { Dock = DockStyle.Fill, BackColor = Color.Transparent, Padding = new Padding(6, 2, 8, 2) };
        var titleLabel = new Label
        {
            Dock = DockStyle.Top,
            Height = 30,
            Text = title,
            ForeColor = UiText,
            Font = new Font("Segoe UI Black", 14f, FontStyle.Bold)
        };
        var subtitleLabel = new Label
        {
            Dock = DockStyle.Fill,
            Text = subtitle,
            ForeColor = UiMuted,
            Font = new Font("Segoe UI", 8.8f),
            TextAlign = ContentAlignment.MiddleLeft
        };
        // The Fill subtitle is added before the Top title. WinForms docks the last-added control
        // first, so the title takes the top 30 px and the subtitle fills what remains.
        titleHost.Controls.Add(subtitleLabel);
        titleHost.Controls.Add(titleLabel);
        titleRow.Controls.Add(titleHost, 0, 0);

        // Overwrites any earlier entry for the same index. It keeps both the label controls and
        // their initial texts.
        _proSimulatorPageHeaders[_proCurrentPage] = (titleLabel, subtitleLabel, title, subtitle);

        if (showBack)
        {
            var back = new Button
            {
                Text = "← Tableau de bord",
                Dock = DockStyle.Fill,
                Margin = new Padding(6, 6, 0, 6),
                FlatStyle = FlatStyle.Flat,
                BackColor = UiPanel2,
                ForeColor = UiText,
                Font = new Font("Segoe UI Semibold", 8.8f, FontStyle.Bold),
                Cursor = Cursors.Hand
            };
            back.FlatAppearance.BorderColor = UiBorder;
            back.FlatAppearance.BorderSize = 1;
            // The back button always returns to the dashboard (page 0).
            back.Click += (_, _) => ShowProPage(0, true);
            titleRow.Controls.Add(back, 1, 0);
        }

        header.Controls.Add(titleRow);

        body = new Panel { Dock = DockStyle.Fill, BackColor = UiBg, Padding = new Padding(0, 16, 0, 0) };
        // Body is added before header for the same docking reason: the header claims the top 76
        // px, and the body fills below it.
        outer.Controls.Add(body);
        outer.Controls.Add(header);
        return outer;
    }

    /// <summary>
    /// Session page with four rows: 188 px summary cards, an 80 px best-laps-per-class strip, the
    /// live timing grid filling the middle, and a 48 px system status line. The card labels, the
    /// strip, the grid and the status label are stored in fields so snapshot updates can write into
    /// them later.
    /// </summary>
    private Control BuildCoursePage()
    {
        var page = BuildPageFrame(
            "SESSION EN COURS",
            "Live Timing alimenté directement par les données LMU / rFactor 2.",
            out var body);

        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 4,
            BackColor = UiBg,
            Margin = Padding.Empty,
            Padding = Padding.Empty
        };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 188));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 80));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));

        body.Controls.Add(layout);

        var cards = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 4,
            RowCount = 1,
            BackColor = UiBg,
            Padding = Padding.Empty
        };
        // Four equal 25% columns, one per summary card.
        for (var i = 0; i < 4; i++)
            cards.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25));
        cards.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

        _proCourseSummary = AddPageCard(cards, 0, 0, "SESSION", "En attente du jeu...", UiCyan);
        _proCourseDriver = AddPageCard(cards, 1, 0, "PILOTE / VOITURE", "En attente...", UiOrange);
        _proCourseTiming = AddPageCard(cards, 2, 0, "CHRONOS", "--:--.---", UiOrange);
        _proCourseWeather = AddPageCard(cards, 3, 0, "PISTE / MÉTÉO", "En attente...", UiCyan);
        layout.Controls.Add(cards, 0, 0);

        var bestHost = new Panel { Dock = DockStyle.Fill, Margin = new Padding(6,3,6,3), Padding = new Padding(10,8,10,8), BackColor = UiPanel };
        bestHost.Paint += (_, e) => DrawCardChrome(e.Graphics, bestHost.ClientRectangle, UiOrange, true);
        var bestTitle = new Label { Dock = DockStyle.Left, Width = 178, Text = "BEST LAPS / CAT.", ForeColor = UiOrange, Font = new Font("Segoe UI Black", 9.2f, FontStyle.Bold), TextAlign = ContentAlignment.MiddleLeft };
        // Contents never wrap. Overflowing class entries scroll horizontally inside the 80 px
        // strip.
        _proClassBestLapsPanel = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false,
            AutoScroll = true,
            BackColor = Color.Transparent,
            Padding = new Padding(2,0,0,0),
            Margin = Padding.Empty
        };
        bestHost.Controls.Add(_proClassBestLapsPanel);
        bestHost.Controls.Add(bestTitle);
        layout.Controls.Add(bestHost, 0, 1);


        var timingCard = new Panel
        {
            Dock = DockStyle.Fill,
            Margin = new Padding(6),
            Padding = new Padding(12),
            BackColor = UiPanel
        };
        timingCard.Paint += (_, e) => DrawCardChrome(e.Graphics, timingCard.ClientRectangle, UiOrange, true);

        var timingTitle = new Label
        {
            Dock = DockStyle.Top,
            Height = 34,
            Text = "LIVE TIMING  •  RACE CONTROL",
            ForeColor = UiCyan,
            Font = new Font("Segoe UI Black", 11f, FontStyle.Bold)
        };

        // Read-only, single full-row selection, with Fill sizing so the columns always span the
        // grid width.
        _proLiveTimingGrid = new DataGridView
        {
            Dock = DockStyle.Fill,
            BackgroundColor = UiPanel,
            BorderStyle = BorderStyle.None,
            ReadOnly = true,
            AllowUserToAddRows = false,
            AllowUserToDeleteRows = false,
            AllowUserToResizeRows = false,
            MultiSelect = false,
            SelectionMode = DataGridViewSelectionMode.FullRowSelect,
            RowHeadersVisible = false,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
            EnableHeadersVisualStyles = false,
            ColumnHeadersHeight = 34,
            RowTemplate = { Height = 31 },
            CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal,
            ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.Single,
            ScrollBars = ScrollBars.Vertical
        };

        _proLiveTimingGrid.ColumnHeadersDefaultCellStyle.BackColor = Color.FromArgb(10, 28, 42);
        _proLiveTimingGrid.ColumnHeadersDefaultCellStyle.ForeColor = UiCyan;
        _proLiveTimingGrid.ColumnHeadersDefaultCellStyle.Font = new Font("Segoe UI Semibold", 8.5f, FontStyle.Bold);
        _proLiveTimingGrid.DefaultCellStyle.BackColor = UiPanel;
        _proLiveTimingGrid.DefaultCellStyle.ForeColor = Color.FromArgb(215, 225, 236);
        _proLiveTimingGrid.DefaultCellStyle.SelectionBackColor = Color.FromArgb(55, 35, 15);
        _proLiveTimingGrid.DefaultCellStyle.SelectionForeColor = UiText;
        _proLiveTimingGrid.GridColor = Color.FromArgb(28, 44, 60);

        // Twelve columns are added in display order: pos, num, manufacturer, driver, team, class,
        // laps, interval, gap, last, best, status.
        _proLiveTimingGrid.Columns.Add("pos", "P");
        _proLiveTimingGrid.Columns.Add("num", "#");
        var manufacturerCol = new DataGridViewImageColumn
        {
            Name = "manufacturer",
            HeaderText = "CONSTRUCTEUR",
            ImageLayout = DataGridViewImageCellLayout.Normal,
            ValuesAreIcons = false
        };
        // A null NullValue makes empty image cells draw nothing, instead of the image column's
        // default missing-image icon.
        manufacturerCol.DefaultCellStyle.NullValue = null;
        manufacturerCol.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
        manufacturerCol.DefaultCellStyle.Padding = new Padding(5, 5, 5, 4);
        _proLiveTimingGrid.Columns.Add(manufacturerCol);
        _proLiveTimingGrid.Columns.Add("driver", "PILOTE");
        _proLiveTimingGrid.Columns.Add("team", "TEAM");
        var classCol = new DataGridViewImageColumn
        {
            Name = "class",
            HeaderText = "CAT",
            ImageLayout = DataGridViewImageCellLayout.Zoom,
            ValuesAreIcons = false
        };
        // Same for the class column. Unlike the manufacturer column, it zooms its image to fit the
        // cell.
        classCol.DefaultCellStyle.NullValue = null;
        _proLiveTimingGrid.Columns.Add(classCol);
        _proLiveTimingGrid.Columns.Add("laps", "TOURS");
        _proLiveTimingGrid.Columns.Add("interval", "INT");
        _proLiveTimingGrid.Columns.Add("gap", "GAP");
        _proLiveTimingGrid.Columns.Add("last", "DERNIER");
        _proLiveTimingGrid.Columns.Add("best", "BEST");
        _proLiveTimingGrid.Columns.Add("status", "STATUT");

        // In Fill mode these weights are relative shares of the width. They sum to 786, so the
        // driver column gets about 112/786 ≈ 14%, roughly 142 px of a 1000 px grid, before minimum
        // widths apply.
        _proLiveTimingGrid.Columns["pos"]!.FillWeight = 28;
        _proLiveTimingGrid.Columns["num"]!.FillWeight = 34;
        _proLiveTimingGrid.Columns["driver"]!.FillWeight = 112;
        _proLiveTimingGrid.Columns["team"]!.FillWeight = 118;
        _proLiveTimingGrid.Columns["manufacturer"]!.FillWeight = 60;
        _proLiveTimingGrid.Columns["class"]!.FillWeight = 42;
        _proLiveTimingGrid.Columns["laps"]!.FillWeight = 42;
        _proLiveTimingGrid.Columns["interval"]!.FillWeight = 62;
        _proLiveTimingGrid.Columns["gap"]!.FillWeight = 68;
        _proLiveTimingGrid.Columns["last"]!.FillWeight = 78;
        _proLiveTimingGrid.Columns["best"]!.FillWeight = 78;
        _proLiveTimingGrid.Columns["status"]!.FillWeight = 64;

        // Every column except driver and team is centered. Those two are left-aligned below so
        // names read naturally.
        foreach (var col in new[] { "pos", "num", "manufacturer", "class", "laps", "interval", "gap", "last", "best", "status" })
            _proLiveTimingGrid.Columns[col]!.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
        _proLiveTimingGrid.Columns["driver"]!.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleLeft;
        _proLiveTimingGrid.Columns["team"]!.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleLeft;
        _proLiveTimingGrid.Columns["team"]!.DefaultCellStyle.ForeColor = Color.FromArgb(176, 194, 210);
        _proLiveTimingGrid.ColumnHeadersDefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
        _proLiveTimingGrid.DefaultCellStyle.Font = new Font("Segoe UI Semibold", 8.6f, FontStyle.Regular);
        _proLiveTimingGrid.Columns["num"]!.DefaultCellStyle.Font = new Font("Segoe UI Black", 9.0f, FontStyle.Bold);
        _proLiveTimingGrid.Columns["team"]!.DefaultCellStyle.Font = new Font("Segoe UI Semibold", 8.1f, FontStyle.Regular);
        _proLiveTimingGrid.Columns["status"]!.DefaultCellStyle.Font = new Font("Segoe UI Semibold", 8.4f, FontStyle.Bold);
        _proLiveTimingGrid.RowTemplate.Height = 31;

        // The Fill grid is added before the Top title so the title keeps its 34 px band above the
        // grid.
        timingCard.Controls.Add(_proLiveTimingGrid);
        timingCard.Controls.Add(timingTitle);
        layout.Controls.Add(timingCard, 0, 2);

        _proCourseSystem = new Label
        {
            Dock = DockStyle.Fill,
            Text = "RaceLive • TrackMap • Télémétrie : en attente",
            ForeColor = UiMuted,
            Font = new Font("Segoe UI", 9f),
            Padding = new Padding(8, 12, 0, 0),
            TextAlign = ContentAlignment.MiddleLeft
        };
        layout.Controls.Add(_proCourseSystem, 0, 3);

        return page;
    }

    /// <summary>
    /// Hotlaps page: a fixed 242 px hotlap panel on top, with three status cards filling the
    /// remaining height.
    /// </summary>
    private Control BuildHotlapsPage()
    {
        var page = BuildPageFrame(
            "HOTLAPS",
            "Tours propres, validation locale et synchronisation SimRace Hub.",
            out var body);

        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 2,
            BackColor = UiBg,
            Margin = Padding.Empty,
            Padding = Padding.Empty
        };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 242));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

        body.Controls.Add(layout);

        var panel = BuildHotlapPanel();
        panel.Dock = DockStyle.Fill; // V3050 : Hotlaps empilé, sans zone vide
        layout.Controls.Add(panel, 0, 0);

        var cards = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 3,
            RowCount = 1,
            BackColor = UiBg,
            Padding = new Padding(0, 6, 0, 0)
        };
        // Three equal columns at 33.333% each, one per card.
        for (var i = 0; i < 3; i++)
            cards.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.333f));
        cards.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        // The three card labels are kept in fields so later hotlap sends and API results can
        // update their text.
        _proHotlapPageSummary = AddPageCard(cards, 0, 0, "DERNIER ENVOI", "Aucun tour reçu.", UiOrange);
        _proHotlapValidation = AddPageCard(cards, 1, 0, "VALIDATION / FILTRES", "Only valid laps • pits/garage filtrés • < 10 s filtrés", UiCyan);
        _proHotlapApi = AddPageCard(cards, 2, 0, "API / SYNCHRO", "En attente du premier envoi.", UiGreen);
        layout.Controls.Add(cards, 0, 1);

        return page;
    }
}
