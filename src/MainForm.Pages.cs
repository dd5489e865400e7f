/*
 * Builds the telemetry page: a fixed-height row of three cards (local lap choice and capture
 * state, lap sharing controls, shared-lap comparison) above a wrapping host of nine charts. The
 * lap cache is loaded first so the local-lap combo can list stored completed laps for the current
 * simulator game after a leading current-lap entry. The combos, labels, toggle and chart host
 * built here are kept in form fields, which the update and refresh methods fill later.
 * UpdateTelemetryAnalysisSummary and UpdateTelemetrySharePanel run last so their first text lands
 * in controls that already exist. ResizeTelemetryCharts sets the chart widths to give one or two
 * columns, both now and whenever the host is resized.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Win32;
using TalvaVik.Bridge;
using TalvaVik.Diagnostics;
using TalvaVik.Models;
using TalvaVik.Services;

namespace TalvaVik;

public partial class MainForm
{
    private Control BuildTelemetryPage()
    {
        // Runs before the local-lap combo is filled from _proTelemetryCompletedLaps below, so
        // whatever it loads appears in the list on first build.
        LoadTelemetryLapCacheOnce();

        var page = BuildPageFrame("TÉLÉMÉTRIE", "Tours complets conservés • statut d'envoi SimRace Hub • comparaison avancée avec les tours partagés.", out var content, false);
        // The chart host below is a fixed 1120 pixels tall, so the content area has to scroll
        // rather than squeeze it.
        content.AutoScroll = true;

        var panel = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            ColumnCount = 1,
            RowCount = 2,
            BackColor = UiBg,
            Margin = Padding.Empty,
            Padding = Padding.Empty
        };
        panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        // Row 0 holds the three summary cards at a fixed 224 pixels; row 1 auto-sizes to the chart
        // host.
        panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 224));
        panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        content.Controls.Add(panel);

        var summaryRow = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 3,
            RowCount = 1,
            BackColor = UiBg,
            Padding = Padding.Empty
        };
        // The three cards split the width 34/33/33 percent, so the columns add up to 100.
        summaryRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 34));
        summaryRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33));
        summaryRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33));
        summaryRow.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

        var summaryCard = new Panel { Dock = DockStyle.Fill, Margin = new Padding(5), BackColor = UiPanel, Padding = new Padding(14) };
        summaryCard.Paint += (_, e) => DrawActiveCardBorder(e, UiCyan);
        var localTelemetryEditor = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 4,
            BackColor = Color.Transparent,
            Margin = Padding.Empty,
            Padding = Padding.Empty
        };
        // Rows, top to bottom: title 25 px, lap combo 32 px, capture state 26 px, and the summary
        // label taking whatever height is left.
        localTelemetryEditor.RowStyles.Add(new RowStyle(SizeType.Absolute, 25));
        localTelemetryEditor.RowStyles.Add(new RowStyle(SizeType.Absolute, 32));
        localTelemetryEditor.RowStyles.Add(new RowStyle(SizeType.Absolute, 26));
        localTelemetryEditor.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        localTelemetryEditor.Controls.Add(new Label
        {
            Dock = DockStyle.Fill,
            Text = "TOUR LOCAL",
            ForeColor = UiCyan,
            Font = new Font("Segoe UI Black", 9.4f, FontStyle.Bold),
            TextAlign = ContentAlignment.MiddleLeft
        }, 0, 0);
        _proTelemetryOwnLapCombo = new ComboBox
        {
            Dock = DockStyle.Fill,
            DropDownStyle = ComboBoxStyle.DropDownList,
            BackColor = UiPanel2,
            ForeColor = UiText,
            FlatStyle = FlatStyle.Flat,
            Font = new Font("Segoe UI", 8.4f)
        };
        // Index 0 is always the live current-lap entry. Stored laps follow in list order, and laps
        // whose Game differs (compared case-insensitively) from the current simulator are left
        // out.
        _proTelemetryOwnLapCombo.Items.Add("— Tour en cours —");
        foreach (var lap in _proTelemetryCompletedLaps.Where(x => string.Equals(x.Game, CurrentProSimulatorGame, StringComparison.OrdinalIgnoreCase)))
            _proTelemetryOwnLapCombo.Items.Add(lap);
        // Selecting index 0 means no stored lap is chosen, so the charts start on the live
        // capture.
        _proTelemetryOwnLapCombo.SelectedIndex = 0;
        // Records which laps the combo was built from, in the same joined form that
        // BuildTelemetryOwnLapComboSignature produces at any later time.
        _proTelemetryOwnLapComboSignature = BuildTelemetryOwnLapComboSignature();
        // Every selection change rebuilds the view limits and redraws at once. Only a stored lap
        // also starts EnsureTelemetryChartsDatasetAsync, with 15000 and a redraw callback, without
        // awaiting it.
        _proTelemetryOwnLapCombo.SelectedIndexChanged += (_, _) =>
        {
            var selectedLap = GetSelectedLocalTelemetryLap();
            ApplyGraphicViewLimits(BuildCurrentGraphViewState(null));
            RefreshTelemetryCharts();
            if (selectedLap != null)
                _ = EnsureTelemetryChartsDatasetAsync(15000, RefreshTelemetryCharts);
        };
        // The list is refreshed only after the drop-down closes, so its items don't change under
        // an open list. Nothing runs once the form is disposed or closing, or when page 11 isn't
        // the current page.
        _proTelemetryOwnLapCombo.DropDownClosed += (_, _) =>
        {
            if (!IsDisposed && !_isClosing && _proCurrentPage == 11)
                RefreshTelemetryOwnLapCombo(false);
        };
        localTelemetryEditor.Controls.Add(_proTelemetryOwnLapCombo, 0, 1);
        _proTelemetryCaptureState = new Label
        {
            Dock = DockStyle.Fill,
            Text = "CAPTURE EN ATTENTE",
            ForeColor = UiMuted,
            BackColor = UiPanel2,
            Font = new Font("Bahnschrift SemiCondensed", 8.2f, FontStyle.Bold),
            TextAlign = ContentAlignment.MiddleLeft,
            Padding = new Padding(8, 0, 0, 0),
            Margin = new Padding(0, 4, 0, 0)
        };
        localTelemetryEditor.Controls.Add(_proTelemetryCaptureState, 0, 2);
        _proTelemetrySummary = new Label
        {
            Dock = DockStyle.Fill,
            Text = "En attente de télémétrie...",
            ForeColor = UiText,
            Font = new Font("Segoe UI Semibold", 8.4f),
            Padding = new Padding(0, 8, 0, 0)
        };
        localTelemetryEditor.Controls.Add(_proTelemetrySummary, 0, 3);
        summaryCard.Controls.Add(localTelemetryEditor);

        var shareCard = new Panel { Dock = DockStyle.Fill, Margin = new Padding(5), BackColor = UiPanel, Padding = new Padding(14) };
        shareCard.Paint += (_, e) => DrawActiveCardBorder(e, UiOrange);
        var upload = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 5,
            BackColor = Color.Transparent,
            Margin = Padding.Empty,
            Padding = Padding.Empty
        };
        upload.RowStyles.Add(new RowStyle(SizeType.Absolute, 25));
        upload.RowStyles.Add(new RowStyle(SizeType.Absolute, 27));
        upload.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
        upload.RowStyles.Add(new RowStyle(SizeType.Absolute, 27));
        upload.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        upload.Controls.Add(new Label
        {
            Dock = DockStyle.Fill,
            Text = "SYNCHRONISATION SIMRACE HUB",
            ForeColor = UiOrange,
            Font = new Font("Segoe UI Black", 9.4f, FontStyle.Bold),
            TextAlign = ContentAlignment.MiddleLeft
        }, 0, 0);
        // The initial state comes from the saved settings.
        _proTelemetryShareToggle = new CheckBox
        {
            Dock = DockStyle.Fill,
            Text = "Partage automatique des tours valides",
            ForeColor = UiText,
            BackColor = Color.Transparent,
            Checked = _settings.ShareTelemetryLapsEnabled,
            Font = new Font("Segoe UI", 8.35f)
        };
        // Each toggle writes the flag and saves the whole settings object at once, then updates
        // the share panel to match.
        _proTelemetryShareToggle.CheckedChanged += (_, _) =>
        {
            _settings.ShareTelemetryLapsEnabled = _proTelemetryShareToggle.Checked;
            SettingsService.Save(_settings);
            UpdateTelemetrySharePanel();
        };
        upload.Controls.Add(_proTelemetryShareToggle, 0, 1);
        var publish = new Button
        {
            Dock = DockStyle.Fill,
            Text = "PUBLIER LE TOUR SÉLECTIONNÉ",
            FlatStyle = FlatStyle.Flat,
            BackColor = UiPanel2,
            ForeColor = UiOrange,
            Cursor = Cursors.Hand,
            Font = new Font("Segoe UI Semibold", 8.3f, FontStyle.Bold),
            Margin = new Padding(0, 3, 0, 2)
        };
        publish.FlatAppearance.BorderColor = UiOrange;
        // The click starts publishing without awaiting it, so the UI thread is not blocked.
        publish.Click += (_, _) => PublishSelectedTelemetryLapAsync();
        upload.Controls.Add(publish, 0, 2);
        _proTelemetryShareState = new Label
        {
            Dock = DockStyle.Fill,
            Text = "EN ATTENTE",
            ForeColor = UiMuted,
            BackColor = UiPanel2,
            Font = new Font("Bahnschrift SemiCondensed", 8.2f, FontStyle.Bold),
            TextAlign = ContentAlignment.MiddleLeft,
            Padding = new Padding(8, 0, 0, 0),
            Margin = new Padding(0, 3, 0, 0)
        };
        upload.Controls.Add(_proTelemetryShareState, 0, 3);
        _proTelemetryShareStatus = new Label
        {
            Dock = DockStyle.Fill,
            ForeColor = UiMuted,
            Font = new Font("Segoe UI", 7.75f),
            Text = "Initialisation de la synchronisation...",
            Padding = new Padding(0, 7, 0, 0)
        };
        upload.Controls.Add(_proTelemetryShareStatus, 0, 4);
        shareCard.Controls.Add(upload);

        var compareCard = new Panel { Dock = DockStyle.Fill, Margin = new Padding(5), BackColor = UiPanel, Padding = new Padding(14) };
        compareCard.Paint += (_, e) => DrawActiveCardBorder(e, UiCyan);
        var compare = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 4,
            BackColor = Color.Transparent,
            Margin = Padding.Empty,
            Padding = Padding.Empty
        };
        compare.RowStyles.Add(new RowStyle(SizeType.Absolute, 25));
        compare.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
        compare.RowStyles.Add(new RowStyle(SizeType.Absolute, 36));
        compare.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        compare.Controls.Add(new Label
        {
            Dock = DockStyle.Fill,
            Text = "TOUR COMPARATIF PARTAGÉ",
            ForeColor = UiCyan,
            Font = new Font("Segoe UI Black", 9.4f, FontStyle.Bold),
            TextAlign = ContentAlignment.MiddleLeft
        }, 0, 0);
        var refreshCompare = new Button
        {
            Dock = DockStyle.Right,
            Width = 88,
            Text = "Actualiser",
            FlatStyle = FlatStyle.Flat,
            BackColor = UiPanel2,
            ForeColor = Color.White,
            UseVisualStyleBackColor = false,
            Cursor = Cursors.Hand,
            Font = new Font("Segoe UI Semibold", 8.2f, FontStyle.Bold)
        };
        refreshCompare.FlatAppearance.BorderColor = UiBorder;
        // Manual refresh of the shared lap library, always passing true.
        refreshCompare.Click += (_, _) => RefreshSharedTelemetryLibraryAsync(true);
        _proTelemetryCompareCombo = new ComboBox
        {
            Dock = DockStyle.Fill,
            DropDownStyle = ComboBoxStyle.DropDownList,
            BackColor = UiPanel2,
            ForeColor = UiText,
            FlatStyle = FlatStyle.Flat,
            Font = new Font("Segoe UI", 8.3f)
        };
        // Same view-limit rebuild and redraw as the local combo, but no dataset load is started.
        _proTelemetryCompareCombo.SelectedIndexChanged += (_, _) =>
        {
            ApplyGraphicViewLimits(BuildCurrentGraphViewState(null));
            RefreshTelemetryCharts();
        };
        // Refreshed after closing only, with the same disposed, closing and page checks as the
        // local combo.
        _proTelemetryCompareCombo.DropDownClosed += (_, _) =>
        {
            if (!IsDisposed && !_isClosing && _proCurrentPage == 11)
                RefreshTelemetryCompareCombo();
        };
        // Order matters. WinForms docks the control added last first, so the Right-docked button
        // takes its 88 px before the combo, added first, fills what remains.
        var compareBar = new Panel { Dock = DockStyle.Fill, BackColor = Color.Transparent };
        compareBar.Controls.Add(_proTelemetryCompareCombo);
        compareBar.Controls.Add(refreshCompare);
        compare.Controls.Add(compareBar, 0, 1);
        // Created disabled, so clicking does nothing until something else enables it.
        _proTelemetryCompareOpenButton = new Button
        {
            Dock = DockStyle.Fill,
            Text = "OUVRIR LA COMPARAISON AVANCÉE",
            FlatStyle = FlatStyle.Flat,
            BackColor = UiPanel2,
            ForeColor = UiCyan,
            Cursor = Cursors.Hand,
            Font = new Font("Segoe UI Semibold", 8.1f, FontStyle.Bold),
            Enabled = false,
            Margin = new Padding(0, 3, 0, 2)
        };
        _proTelemetryCompareOpenButton.FlatAppearance.BorderColor = UiCyan;
        _proTelemetryCompareOpenButton.Click += (_, _) => OpenOwnProAdvancedComparison();
        compare.Controls.Add(_proTelemetryCompareOpenButton, 0, 2);
        _proTelemetryCompareStatus = new Label
        {
            Dock = DockStyle.Fill,
            ForeColor = UiMuted,
            Font = new Font("Segoe UI", 7.7f),
            Text = "Choisis un tour local complet puis un tour partagé compatible.",
            Padding = new Padding(0, 7, 0, 0)
        };
        compare.Controls.Add(_proTelemetryCompareStatus, 0, 3);
        compareCard.Controls.Add(compare);

        summaryRow.Controls.Add(summaryCard, 0, 0);
        summaryRow.Controls.Add(shareCard, 1, 0);
        summaryRow.Controls.Add(compareCard, 2, 0);
        panel.Controls.Add(summaryRow, 0, 0);

        // Height is fixed rather than auto-sized, and the host does not scroll itself; the
        // scrolling content area handles overflow.
        _proTelemetryChartsHost = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            Height = 1120,
            AutoSize = false,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = true,
            AutoScroll = false,
            BackColor = UiBg,
            Padding = new Padding(0, 6, 0, 6)
        };
        // The chart list is emptied before the nine AddTelemetryChart calls, so entries from an
        // earlier build of the page don't remain.
        _proTelemetryCharts.Clear();
        // Arguments are the chart key, title, unit suffix and optional axis bounds.
        AddTelemetryChart("speed", "VITESSE • TOUR COMPLET", " km/h", 0);
        // The 0..100 and -100..100 bounds match the logic that scales throttle, brake and steering
        // by 100 when it records samples.
        AddTelemetryChart("inputs", "ACCÉLÉRATEUR / FREIN", "%", 0, 100);
        AddTelemetryChart("rpm", "RÉGIME MOTEUR", " rpm", 0);
        AddTelemetryChart("steering", "VOLANT", "%", -100, 100);
        AddTelemetryChart("g", "G LATÉRAL / LONGITUDINAL", " G");
        AddTelemetryChart("susp", "SUSPENSION", " mm");
        AddTelemetryChart("tyretemp", "TEMPÉRATURES PNEUS", " °C");
        AddTelemetryChart("tyrepressure", "PRESSIONS PNEUS", " kPa");
        AddTelemetryChart("braketemp", "TEMPÉRATURES FREINS", " °C");
        panel.Controls.Add(_proTelemetryChartsHost, 0, 1);
        // The handler is attached first and then called once, so the charts get correct widths
        // before the first real resize.
        _proTelemetryChartsHost.Resize += (_, _) => ResizeTelemetryCharts();
        ResizeTelemetryCharts();

        // Seeds the summary and share labels now that all the controls exist.
        UpdateTelemetryAnalysisSummary();
        UpdateTelemetrySharePanel();
        return page;
    }

    /// <summary>
    /// Width is the client width minus 12, floored at 620. From 1040 up, two charts share a row,
    /// (total − 18) / 2 each; below that, one chart per row at total − 10. Example: a 1500 px host
    /// gives 1488, so charts are 735 wide; an 800 px host gives 788, so charts are 778; a 400 px
    /// host is floored to 620, so charts are 610.
    /// </summary>
    private void ResizeTelemetryCharts()
    {
        // Null until the page has been built.
        if (_proTelemetryChartsHost == null)
            return;
        var totalWidth = Math.Max(620, _proTelemetryChartsHost.ClientSize.Width - 12);
        var width = totalWidth >= 1040 ? (totalWidth - 18) / 2 : totalWidth - 10;
        foreach (Control chart in _proTelemetryChartsHost.Controls)
            chart.Width = Math.Max(300, width);
    }

}
