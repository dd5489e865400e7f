/*
 * Builds two pages of the main window: a results page and a race control page. The results page
 * stacks four fixed-height rows in a scrolling area: a summary card, five pipeline-stage cards,
 * two text cards, and a host cell shared by an upload panel and a notice panel. Each label or
 * panel that later updates write to is stored in a form field as it is created, and
 * RefreshProSimulatorPageContext runs only once all of them are set. The race control page puts
 * cards on a grid and adds a custom-drawn switch from BuildMirrorToggleButton, which mirrors a
 * CheckBox: clicking the switch flips the box, and any change to the box repaints the switch.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using TalvaVik.Bridge;

namespace TalvaVik;

public partial class MainForm : Form
{
    /// <summary>
    /// Returns the outer frame from BuildPageFrame. Everything else is built inside its content
    /// panel. Fields such as _proResultsSummary, the five stage labels and the two results panels
    /// are replaced each time this runs.
    /// </summary>
    private Control BuildResultsPage()
    {
        var frame = BuildPageFrame("RÉSULTATS", "Validation de course • RaceGuard • rating • archivage SimRace Hub.", out var content, scrollable: false);
        // The frame is requested without scrolling, and then scrolling is turned on for the
        // content panel itself. Because root is docked Top with a fixed height rather than Fill, a
        // window shorter than 680 pixels shows a scrollbar instead of squeezing the rows.
        content.AutoScroll = true;
        var root = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            Height = 680,
            ColumnCount = 1,
            RowCount = 4,
            BackColor = UiBg,
            Margin = Padding.Empty,
            Padding = Padding.Empty
        };
        root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        // The four absolute row heights add up to 650 (118 + 190 + 166 + 176). That leaves 30 of
        // root's 680 pixels below the last row. Changing a row height without changing root.Height
        // shifts that margin or clips the bottom row.
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 118f));
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 190f));
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 166f));
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 176f));
        content.Controls.Add(root);

        // Hero : stage courant en façade.
        var hero = new Panel { Dock = DockStyle.Fill, Margin = new Padding(6), BackColor = UiPanel, Padding = new Padding(18, 14, 18, 12) };
        hero.Paint += (_, e) => DrawCardChrome(e.Graphics, hero.ClientRectangle, UiOrange, orangeTop: true);
        var kicker = new Label
        {
            Dock = DockStyle.Top,
            Height = 28,
            Text    = "ÉTAT DU RÉSULTAT",
            ForeColor = UiOrange,
            Font    = new Font("Segoe UI Black", 10.6f, FontStyle.Bold)
        };
        // This is the one label in the hero card meant to be rewritten later. It starts with a
        // waiting text until a session is known.
        _proResultsSummary = new Label
        {
            Dock  = DockStyle.Fill,
            Text  = "En attente d'une session.",
            ForeColor = UiText,
            Font  = new Font("Segoe UI Semibold", 9.4f, FontStyle.Bold),
            TextAlign = ContentAlignment.MiddleLeft
        };
        // The Fill control is added before the Top-docked kicker. WinForms lays out docked
        // controls from the last added to the first, so the kicker takes its 28-pixel strip first
        // and the summary fills what is left. Reversing the order lets the summary sit under the
        // kicker.
        hero.Controls.Add(_proResultsSummary);
        hero.Controls.Add(kicker);
        root.Controls.Add(hero, 0, 0);

        // Cinq étapes du pipeline résultat, alimentées par les derniers états connus.
        var stages = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 5, RowCount = 1, BackColor = UiBg, Padding = new Padding(0, 2, 0, 2) };
        // Five equal 20% columns, one per pipeline stage. The column index passed to
        // AddResultPipelineCard must stay within 0..4.
        for (int i = 0; i < 5; i++) stages.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 20f));
        stages.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        // Each call returns the card's value label, which is stored so later state updates can
        // change its text. The initial text comes from the matching _pro...State string, so a
        // rebuilt page starts from the last value held in that field rather than a blank.
        _proResultDetect = AddResultPipelineCard(stages, 0, "01", "DÉTECTION", _proResultDetectState, UiOrange);
        _proResultVerify = AddResultPipelineCard(stages, 1, "02", "VÉRIFICATION", _proResultVerifyState, UiCyan);
        _proResultRaceGuard = AddResultPipelineCard(stages, 2, "03", "RACEGUARD", _proResultRaceGuardState, UiOrange);
        _proResultSite = AddResultPipelineCard(stages, 3, "04", "SITE / RATING", _proResultSiteState, UiCyan);
        _proResultArchive = AddResultPipelineCard(stages, 4, "05", "ARCHIVE", _proResultArchiveState, UiOrange);
        root.Controls.Add(stages, 0, 1);

        // Two equal columns hold the validation card on the left and the destination card on the
        // right.
        var detail = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, BackColor = UiBg, Padding = Padding.Empty };
        detail.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
        detail.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
        detail.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));

        var security = new Panel { Dock = DockStyle.Fill, Margin = new Padding(6), BackColor = UiPanel, Padding = new Padding(16) };
        security.Paint += (_, e) => DrawCardChrome(e.Graphics, security.ClientRectangle, UiOrange, orangeTop: true);
        // As in the hero card, the Fill text label is added before its Top title so the title is
        // laid out first.
        security.Controls.Add(new Label
        {
            Dock = DockStyle.Fill,
            Text = "RaceGuard doit valider la session avant l'application du rating.\nLes résultats signés sont idempotents et liés au session UID.",
            ForeColor = UiMuted,
            Font = new Font("Segoe UI", 9f),
            TextAlign = ContentAlignment.MiddleLeft
        });
        security.Controls.Add(new Label
        {
            Dock = DockStyle.Top,
            Height = 30,
            Text = "VALIDATION / SÉCURITÉ",
            ForeColor = UiText,
            Font = new Font("Segoe UI Black", 9.7f, FontStyle.Bold)
        });
        detail.Controls.Add(security, 0, 0);

        var destination = new Panel { Dock = DockStyle.Fill, Margin = new Padding(6), BackColor = UiPanel, Padding = new Padding(16) };
        destination.Paint += (_, e) => DrawCardChrome(e.Graphics, destination.ClientRectangle, UiCyan, orangeTop: true);
        destination.Controls.Add(new Label
        {
            Dock = DockStyle.Fill,
            Text = "Bridge signé → SimRace Hub → Rating officiel → Archive locale.\nConsulte les Logs uniquement si une étape reste en attente ou passe en erreur.",
            ForeColor = UiMuted,
            Font = new Font("Segoe UI", 9f),
            TextAlign = ContentAlignment.MiddleLeft
        });
        destination.Controls.Add(new Label
        {
            Dock = DockStyle.Top,
            Height = 30,
            Text = "DESTINATION",
            ForeColor = UiText,
            Font = new Font("Segoe UI Black", 9.7f, FontStyle.Bold)
        });
        detail.Controls.Add(destination, 1, 0);
        root.Controls.Add(detail, 0, 2);

        var localSync = new Panel { Dock = DockStyle.Fill, Margin = new Padding(6), Padding = new Padding(15), BackColor = UiPanel };
        localSync.Paint += (_, e) => DrawCardChrome(e.Graphics, localSync.ClientRectangle, UiOrange, orangeTop: true);
        var syncTitle = new Label { Dock = DockStyle.Top, Height = 27, Text = "UPLOAD DES RÉSULTATS LOCAUX • XML LMU", ForeColor = UiOrange, Font = new Font("Segoe UI Black", 9.5f, FontStyle.Bold) };
        var syncButton = new Button { Dock = DockStyle.Bottom, Height = 32, Text = "SCANNER / SYNCHRONISER MAINTENANT", BackColor = UiPanel2, ForeColor = UiText, FlatStyle = FlatStyle.Flat };
        // The status text changes only when SyncLocalResultsNow returns true. A false return
        // leaves the label as it was. The lambda reads the field when clicked, not when created,
        // so it sees the label assigned on the next line. The null check still skips the update if
        // that field is null at that moment.
        syncButton.Click += (_, _) => { if (_bridge.SyncLocalResultsNow() && _dorsanexXmlUploadState is not null) _dorsanexXmlUploadState.Text = "Scan local demandé • progression réelle à suivre"; };
        // Later updates write the upload status into this label together with the bar below.
        _dorsanexXmlUploadState = new Label { Dock = DockStyle.Top, Height = 30, Text = "En attente du premier scan local (tous les XML stables)", ForeColor = UiMuted, Font = new Font("Segoe UI", 8.8f) };
        // Maximum is 100 rather than a file count, so whatever updates this bar has to scale its
        // progress into 0..100. Any Value outside that range makes ProgressBar throw.
        _dorsanexXmlUploadBar = new ProgressBar { Dock = DockStyle.Top, Height = 15, Minimum = 0, Maximum = 100, Value = 0, Style = ProgressBarStyle.Continuous };
        // Add order decides the layout. The Fill help text goes in first and the Bottom button
        // second. The three Top controls are added bar, state, title, so they are laid out title
        // first, then state, then bar, and the help text fills the gap above the button.
        var syncHelp = new Label { Dock = DockStyle.Fill, Text = "Barre = XML acceptés + XML examinés (422). Les refus restent sans points. " +
            "Après correction des alias/XML, clique SCANNER pour les retenter.", ForeColor = UiMuted, Font = new Font("Segoe UI", 8.0f) };
        localSync.Controls.Add(syncHelp);
        localSync.Controls.Add(syncButton);
        localSync.Controls.Add(_dorsanexXmlUploadBar);
        localSync.Controls.Add(_dorsanexXmlUploadState);
        localSync.Controls.Add(syncTitle);
        // The host has no margin because each panel placed in it brings its own 6-pixel margin.
        var resultsOwnersHost = new Panel { Dock = DockStyle.Fill, Margin = Padding.Empty, BackColor = UiBg };
        // The local upload card is kept in a field as well as being placed in the host. Its Dock
        // is set to Fill to match the notice panel.
        _proLmuResultsUploadPanel = localSync;
        _proLmuResultsUploadPanel.Dock = DockStyle.Fill;

        // The notice panel sits in the same host cell as the upload panel, not in a row of its
        // own.
        _proRf2ResultsNoticePanel = new Panel { Dock = DockStyle.Fill, Margin = new Padding(6), BackColor = UiPanel, Padding = new Padding(20) };
        _proRf2ResultsNoticePanel.Paint += (_, e) => DrawCardChrome(e.Graphics, _proRf2ResultsNoticePanel.ClientRectangle, UiCyan, orangeTop: true);
        _proRf2ResultsNoticePanel.Controls.Add(new Label
        {
            Dock = DockStyle.Fill,
            Text = "Aucun résultat de course rFactor 2 n'est envoyé au site pour le moment.\nLa détection, le Live Timing, les records/Hotlaps et la télémétrie restent disponibles.",
            ForeColor = UiMuted,
            Font = new Font("Segoe UI", 9.3f),
            TextAlign = ContentAlignment.MiddleLeft
        });
        _proRf2ResultsNoticePanel.Controls.Add(new Label
        {
            Dock = DockStyle.Top,
            Height = 27,
            Text = "RÉSULTATS rFACTOR 2 • ENVOI DÉSACTIVÉ",
            ForeColor = UiCyan,
            Font = new Font("Segoe UI Semibold", 9.5f, FontStyle.Bold)
        });
        // Both panels are docked Fill in one host, so they cover the same area. Whichever is
        // visible and in front is the one the user sees. Nothing in this method picks between
        // them.
        resultsOwnersHost.Controls.Add(_proLmuResultsUploadPanel);
        resultsOwnersHost.Controls.Add(_proRf2ResultsNoticePanel);
        root.Controls.Add(resultsOwnersHost, 0, 3);
        // Called last, after every field this page assigns has been set, so the refresh acts on
        // the controls just built and not on leftovers from an earlier build.
        RefreshProSimulatorPageContext(false);
        return frame;
    }

    /// <summary>
    /// Adds one stage card at column col, row 0 of grid, and returns its value label so the caller
    /// can keep it. The accent colour is used for both the card chrome and the step number.
    /// </summary>
    private Label AddResultPipelineCard(TableLayoutPanel grid, int col, string step, string title, string value, Color accent)
    {
        var card = new Panel { Dock = DockStyle.Fill, Margin = new Padding(5), BackColor = UiPanel, Padding = new Padding(13, 11, 13, 10) };
        card.Paint += (_, e) => DrawCardChrome(e.Graphics, card.ClientRectangle, accent, orangeTop: true);
        var stageLabel = new Label
        {
            Dock = DockStyle.Top,
            Height = 26,
            Text = step,
            ForeColor = accent,
            Font = new Font("Segoe UI Black", 12f, FontStyle.Bold)
        };
        var titleLabel = new Label
        {
            Dock = DockStyle.Top,
            Height = 28,
            Text = title,
            ForeColor = UiText,
            Font = new Font("Segoe UI Semibold", 8.8f, FontStyle.Bold)
        };
        var valueLabel = new Label
        {
            Dock = DockStyle.Fill,
            Text = value,
            ForeColor = UiMuted,
            Font = new Font("Segoe UI", 8.4f),
            TextAlign = ContentAlignment.TopLeft,
            Padding = new Padding(0, 7, 0, 0)
        };
        // Added value, title, stage: the two Top labels are laid out stage first, then title, and
        // the value label fills the rest of the card under them.
        card.Controls.Add(valueLabel);
        card.Controls.Add(titleLabel);
        card.Controls.Add(stageLabel);
        grid.Controls.Add(card, col, 0);
        return valueLabel;
    }

    /// <summary>
    /// Lays out the race control cards on the grid from CreatePageCardGrid. Only the four status
    /// card labels are stored in fields; the security card's return value is discarded because its
    /// text never changes.
    /// </summary>
    private Control BuildRaceControlPage()
    {
        var frame = BuildPageFrame("RACE CONTROL", "Outils organisateur et état des services de contrôle course.", out var content, scrollable: false);

        var grid = CreatePageCardGrid(content);
        _proRaceControlAccess   = AddPageCard(grid, 0, 0, "ACCÈS ORGANISATEUR", "Vérification des permissions...", UiOrange);
        _proRaceControlSummary  = AddPageCard(grid, 1, 0, "RACE CONTROL", "Polling en attente.", UiCyan);
        _proRaceControlFlags    = AddPageCard(grid, 2, 0, "ÉTAT PISTE", "Drapeaux / phase session.", UiGreen);
        _proRaceControlServices = AddPageCard(grid, 0, 1, "SERVICES", "REST • RaceLive • TrackMap", UiCyan);

        // The toggle card goes at column 1, row 1. None of the five AddPageCard calls use that
        // cell, whichever order their two coordinates take.
        var toggleCard = new Panel { Dock = DockStyle.Fill, Margin = new Padding(6), BackColor = UiPanel, Padding = new Padding(16) };
        var caption = new Label
        {
            Dock = DockStyle.Top,
            Height = 30,
            Text = "COMMANDES RACE CONTROL",
            ForeColor = UiMuted,
            Font = new Font("Segoe UI Semibold", 8.8f, FontStyle.Bold)
        };
        // The switch mirrors chkRaceControlPolling. Its default size and margin are overridden so
        // it fills the top of the card at 42 pixels high.
        var button = BuildMirrorToggleButton("Broadcast Race Control", chkRaceControlPolling, flatRow: true);
        button.Dock = DockStyle.Top;
        button.Height = 42;
        button.Margin = Padding.Empty;
        toggleCard.Controls.Add(button);
        toggleCard.Controls.Add(caption);
        grid.Controls.Add(toggleCard, 1, 1);

        AddPageCard(grid, 2, 1, "SÉCURITÉ", "Les commandes site restent limitées aux permissions du compte organisateur.", UiGreen);
        return frame;
    }

    /// <summary>
    /// Creates a button that draws a sliding switch for source. The Paint handler reads
    /// source.Checked on every repaint, the click flips the checkbox, and handlers on source keep
    /// the switch's look and Enabled state in step. Text is left empty so the default button text
    /// never draws, and the caption is painted by hand instead. flatRow picks a thin row style in
    /// place of the rounded card style, and Tag records which one.
    /// </summary>
    private Button BuildMirrorToggleButton(string caption, CheckBox source, bool flatRow = false)
    {
        var btn = new Button
        {
            Width = 300,
            Height = 42,
            Margin = new Padding(0, 4, 0, 4),
            FlatStyle = FlatStyle.Flat,
            BackColor = flatRow ? UiPanel : UiPanel2,
            ForeColor = UiText,
            Text = string.Empty,
            Cursor = Cursors.Hand,
            Enabled = source.Enabled,
            TabStop = false,
            Tag = flatRow ? "site-flat-row" : "site-toggle-card"
        };
        btn.FlatAppearance.BorderSize = 0;
        btn.FlatAppearance.MouseDownBackColor = flatRow ? Color.FromArgb(18, 22, 33) : Color.FromArgb(26, 33, 46);
        btn.FlatAppearance.MouseOverBackColor = flatRow ? Color.FromArgb(17, 21, 31) : Color.FromArgb(25, 31, 44);
        btn.Paint += (_, e) =>
        {
            // A disabled switch is always painted off with a dim accent, even when source is
            // checked, so the state cannot be read from a greyed-out control.
            bool on = source.Checked;
            var r = new Rectangle(0, 0, btn.Width - 1, btn.Height - 1);
            Color accent = on ? UiOrange : Color.FromArgb(82, 92, 110);
            if (!btn.Enabled)
            {
                accent = Color.FromArgb(51, 55, 66);
                on = false;
            }

            if (flatRow)
            {
                var rowColor = on
                    ? Color.FromArgb(22, 28, 40)
                    : Color.FromArgb(15, 18, 27);
                // r stops one pixel short of the right and bottom edges, and the bottom edge is
                // covered by the accent line drawn next.
                using var rowBrush = new SolidBrush(rowColor);
                e.Graphics.FillRectangle(rowBrush, r);

                using var accentPen = new Pen(on ? accent : Color.FromArgb(44, 52, 65));
                e.Graphics.DrawLine(accentPen, 0, btn.Height - 1, btn.Width, btn.Height - 1);

                using var labelFont = new Font("Segoe UI Semibold", 8.8f, FontStyle.Bold);
                using var rowTextBrush = new SolidBrush(btn.Enabled ? UiText : Color.FromArgb(120, 128, 142));
                // The caption is vertically centred in a box that starts 14 pixels in and ends 84
                // pixels short of the right edge, leaving room for the switch.
                e.Graphics.DrawString(caption, labelFont, rowTextBrush, new RectangleF(14, 0, btn.Width - 84, btn.Height), new StringFormat { LineAlignment = StringAlignment.Center });

                // The switch is 44×24, placed 58 pixels in from the right and centred vertically.
                // On a 300×42 button: x = 242, y = (42 − 24) / 2 = 9.
                var toggleRect = new Rectangle(btn.Width - 58, (btn.Height - 24) / 2, 44, 24);
                Color rowTrackStart = on ? UiOrange : Color.FromArgb(44, 52, 66);
                Color rowTrackEnd = on ? Color.FromArgb(238, 100, 18) : Color.FromArgb(30, 36, 48);
                if (!btn.Enabled)
                {
                    rowTrackStart = Color.FromArgb(43, 47, 58);
                    rowTrackEnd = Color.FromArgb(28, 31, 39);
                }

                using (var path = RoundedRect(toggleRect, 12))
                using (var track = new LinearGradientBrush(toggleRect, rowTrackStart, rowTrackEnd, LinearGradientMode.ForwardDiagonal))
                {
                    e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                    e.Graphics.FillPath(track, path);
                    using var rim = new Pen(btn.Enabled ? (on ? UiOrange : Color.FromArgb(62, 70, 84)) : Color.FromArgb(56, 60, 70));
                    e.Graphics.DrawPath(rim, path);
                }

                const int rowThumbSize = 17;
                // The 17-pixel thumb sits 4 pixels inside the track at either end. With the track
                // at x = 242, the on position is 286 − 17 − 4 = 265 and the off position is 246.
                // Its y is 9 + (24 − 17) / 2 = 12.
                int rowThumbX = on ? toggleRect.Right - rowThumbSize - 4 : toggleRect.Left + 4;
                var rowThumb = new Rectangle(rowThumbX, toggleRect.Top + (toggleRect.Height - rowThumbSize) / 2, rowThumbSize, rowThumbSize);
                using (var path = RoundedRect(rowThumb, 6))
                using (var thumbBrush = new SolidBrush(btn.Enabled ? (on ? Color.FromArgb(255, 244, 230) : Color.FromArgb(214, 219, 228)) : Color.FromArgb(185, 190, 198)))
                using (var thumbHighlight = new Pen(Color.FromArgb(on ? 120 : 0, 255, 255, 255)))
                {
                    e.Graphics.FillPath(thumbBrush, path);
                    if (btn.Enabled && on)
                        e.Graphics.DrawPath(thumbHighlight, path);
                }
                // The flat row is complete at this point. The return skips the card-style drawing
                // below.
                return;
            }

            // Counts the button as focused when it has focus or the cursor is over it at paint
            // time. This only changes the glow's alpha, and it is checked only when a repaint
            // happens.
            bool focused = btn.Focused || btn.ClientRectangle.Contains(btn.PointToClient(Control.MousePosition));

            // When on, the glow uses the accent colour at alpha 92 or 72. When off, it is a pale
            // tint at alpha 34 or 12.
            var cardGlow = on
                ? Color.FromArgb(focused ? 92 : 72, accent)
                : Color.FromArgb(focused ? 34 : 12, 216, 225, 238);
            // The glow path is one pixel larger than the client area on the top and left, so it
            // fills right to the edges before the card is drawn one pixel inside it.
            using (var glowPath = RoundedRect(new Rectangle(-1, -1, btn.Width + 1, btn.Height + 1), 10))
            using (var glow = new SolidBrush(cardGlow))
                e.Graphics.FillPath(glow, glowPath);

            var cardRect = new Rectangle(1, 1, btn.Width - 2, btn.Height - 2);
            using (var cardPath = RoundedRect(cardRect, 10))
            using (var cardBrush = new LinearGradientBrush(
                       cardRect,
                       on ? Color.FromArgb(28, 36, 52) : Color.FromArgb(18, 23, 37),
                       on ? Color.FromArgb(15, 22, 33) : Color.FromArgb(12, 17, 25),
                       LinearGradientMode.ForwardDiagonal))
            using (var rim = new Pen(accent, on ? 1.4f : 1.1f))
            {
                e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                e.Graphics.FillPath(cardBrush, cardPath);
                e.Graphics.DrawPath(rim, cardPath);
            }

            // The card-style track is 58×30 and sits 78 pixels in from the right. On a 300×42
            // button: x = 222, y = 6. The 22-pixel thumb then sits at x = 280 − 22 − 4 = 254 when
            // on or 226 when off, and y = 6 + (30 − 22) / 2 = 10.
            var switchRect = new Rectangle(btn.Width - 78, (btn.Height - 30) / 2, 58, 30);
            Color trackStart = on ? UiOrange : Color.FromArgb(42, 50, 64);
            Color trackEnd = on ? Color.FromArgb(238, 100, 18) : Color.FromArgb(28, 34, 46);
            if (!btn.Enabled)
            {
                trackStart = Color.FromArgb(43, 47, 58);
                trackEnd = Color.FromArgb(28, 31, 39);
            }

            using (var switchPath = RoundedRect(switchRect, 15))
            using (var track = new LinearGradientBrush(switchRect, trackStart, trackEnd, LinearGradientMode.ForwardDiagonal))
            using (var rim = new Pen(btn.Enabled ? (on ? UiOrange : Color.FromArgb(62, 70, 84)) : Color.FromArgb(56, 60, 70)))
            {
                e.Graphics.FillPath(track, switchPath);
                e.Graphics.DrawPath(rim, switchPath);
            }

            const int thumbSize = 22;
            int thumbX = on ? switchRect.Right - thumbSize - 4 : switchRect.Left + 4;
            int thumbY = switchRect.Top + (switchRect.Height - thumbSize) / 2;
            var thumb = new Rectangle(thumbX, thumbY, thumbSize, thumbSize);

            // A faint white fill under the thumb is drawn only for an enabled switch that is on.
            if (btn.Enabled && on)
            {
                using var portPath = RoundedRect(thumb, 7);
                using var port = new SolidBrush(Color.FromArgb(on ? 30 : 16, 255, 255, 255));
                e.Graphics.FillPath(port, portPath);
            }

            using (var thumbPath = RoundedRect(thumb, 6))
            using (var thumbBrush = new SolidBrush(btn.Enabled ? (on ? Color.FromArgb(255, 244, 230) : Color.FromArgb(214, 219, 228)) : Color.FromArgb(185, 190, 198)))
            using (var thumbHighlight = new Pen(Color.FromArgb(on ? 130 : 0, 255, 255, 255)))
            {
                e.Graphics.FillPath(thumbBrush, thumbPath);
                if (btn.Enabled)
                    e.Graphics.DrawPath(thumbHighlight, thumbPath);
            }

            using var font = new Font("Segoe UI Semibold", 9f, FontStyle.Bold);
            using var textBrush = new SolidBrush(btn.Enabled ? UiText : Color.FromArgb(120, 128, 142));
            // Unlike the flat row, this caption is drawn at a fixed point instead of being centred
            // in a layout box.
            e.Graphics.DrawString(caption, font, textBrush, new PointF(48, 28));
        };

        // The click changes only the checkbox. The switch is redrawn by the CheckedChanged handler
        // below, so code that sets source.Checked directly updates the switch the same way.
        btn.Click += (_, _) => { if (btn.Enabled) source.Checked = !source.Checked; };
        // Update forces the repaint to run at once instead of waiting for the next paint message.
        source.CheckedChanged += (_, _) => { btn.Invalidate(); btn.Update(); };
        // Enabled is copied from the checkbox, not set on its own, so enabling or disabling the
        // underlying option also enables or disables the switch and repaints it in its dimmed
        // style.
        source.EnabledChanged += (_, _) => { btn.Enabled = source.Enabled; btn.Invalidate(); };
        return btn;
    }
}
