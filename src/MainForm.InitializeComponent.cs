/*
 * Builds the main window: creates every control, styles it, wires its handlers and docks six
 * panels into header, plugin row, options block, scrollable dashboard, log strip and footer. Most
 * option checkboxes are created checked and hidden, so their values and handlers exist while only
 * the startup zone shows. The dashboard is a wrapping flow of fixed-size cards built by helper
 * methods, and the seven detailed cards are also gathered in _superAdminOnlyDashboardControls so
 * they can be treated as one group.
 */
using System.Drawing;
using System.Windows.Forms;

namespace TalvaVik;

public partial class MainForm : Form
{
    /// <summary>
    /// Add order matters for docking: scrollHost (Fill) is added first so it gets only the space
    /// left after the Top and Bottom panels, and headerPanel, added last, sits at the very top.
    /// </summary>
    private void InitializeComponent()
    {
        components = new System.ComponentModel.Container();
        picBanner = new PictureBox();
        ((System.ComponentModel.ISupportInitialize)picBanner).BeginInit();
        headerPanel = CreateCardPanel();
        pluginPanel = CreateCardPanel();
        optionsPanel = CreateCardPanel();
        logsPanel = CreateCardPanel();
        footerPanel = new Panel();
        lblVersion = new Label();
        lblUpdateStatus = new Label();
        btnCheckUpdate = new Button();
        scrollHost = new Panel();
        dashboardFlow = new FlowLayoutPanel();
        chkStartup = new CheckBox();
        chkStartMinimized = new CheckBox();
        chkAutoUpload = new CheckBox();
        chkAutoStream = new CheckBox();
        chkBroadcastReplay = new CheckBox();
        chkOnlyValid = new CheckBox();
        chkShowLogs = new CheckBox();
        btnOverlayManager = new Button();
        lblPluginPath = new Label();
        txtPluginPath = new TextBox();
        btnBrowsePlugin = new Button();
        lblPluginStatus = new Label();
        lblPluginStatusValue = new Label();
        btnInstallPlugin = new Button();
        txtLogs = new TextBox();
        btnCopyLogs = new Button();
        btnClearLogs = new Button();
        lblSubTitle = new Label();
        SuspendLayout();

        AutoScaleMode = AutoScaleMode.Font;
        BackColor = Color.FromArgb(8, 10, 18);
        ClientSize = new Size(1520, 1000);
        ForeColor = Color.White;
        FormBorderStyle = FormBorderStyle.Sizable;
        MinimumSize = new Size(1260, 840);
        MaximumSize = Size.Empty;
        StartPosition = FormStartPosition.CenterScreen;
        Text = "BrinoDex Bridge Pro";

        headerPanel.Dock = DockStyle.Top;
        headerPanel.Height = 148;
        headerPanel.Padding = new Padding(24, 16, 24, 14);
        headerPanel.BackColor = Color.FromArgb(14, 17, 29);

        picBanner.AutoSize = false;
        picBanner.Location = new Point(22, 10);
        picBanner.Size = new Size(760, 108);
        picBanner.Anchor = AnchorStyles.Top | AnchorStyles.Left;
        picBanner.BackColor = Color.Transparent;
        picBanner.SizeMode = PictureBoxSizeMode.Zoom;

        lblSubTitle.AutoSize = false;
        lblSubTitle.Dock = DockStyle.None;
        lblSubTitle.Location = new Point(800, 82);
        lblSubTitle.Size = new Size(500, 32);
        lblSubTitle.Font = new Font("Segoe UI", 10.5f, FontStyle.Regular);
        lblSubTitle.ForeColor = Color.FromArgb(172, 183, 207);
        lblSubTitle.Text = "LMU / rFactor2 shared memory • REST local • live timing • télémétrie • race control sécurisé";

        var lockBadge = new Label
        {
            AutoSize = false,
            Anchor = AnchorStyles.Top | AnchorStyles.Right,
            Location = new Point(1050, 26),
            Size = new Size(370, 34),
            TextAlign = ContentAlignment.MiddleCenter,
            Font = new Font("Bahnschrift SemiCondensed", 9.5f, FontStyle.Bold),
            BackColor = Color.FromArgb(36, 26, 18),
            ForeColor = Color.FromArgb(255, 196, 87),
            Text = "Réseau verrouillé tant que non connecté"
        };

        picBanner.Visible = true;
        headerPanel.Controls.Add(picBanner);
        headerPanel.Controls.Add(lockBadge);
        headerPanel.Controls.Add(lblSubTitle);

        pluginPanel.Dock = DockStyle.Top;
        pluginPanel.BackColor = Color.FromArgb(14, 17, 28);
        pluginPanel.Height = 128;
        pluginPanel.Padding = new Padding(20, 16, 20, 16);
        pluginPanel.Margin = new Padding(0);

        lblPluginPath = CreateSectionLabel("SHARED MEMORY");
        lblPluginPath.Location = new Point(20, 16);
        lblPluginPath.Text = "Shared memory LMU / rFactor2";

        txtPluginPath.BackColor = Color.FromArgb(10, 12, 20);
        txtPluginPath.BorderStyle = BorderStyle.FixedSingle;
        txtPluginPath.ForeColor = Color.White;
        txtPluginPath.Font = new Font("Segoe UI", 10f, FontStyle.Regular);
        txtPluginPath.Location = new Point(20, 50);
        txtPluginPath.Size = new Size(780, 27);
        txtPluginPath.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        txtPluginPath.TextChanged += txtPluginPath_TextChanged;

        btnBrowsePlugin = CreateButton("Parcourir", false);
        btnBrowsePlugin.Location = new Point(820, 48);
        btnBrowsePlugin.Size = new Size(110, 32);
        btnBrowsePlugin.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        btnBrowsePlugin.Click += btnBrowsePlugin_Click;

        btnInstallPlugin = CreateButton("Installer / vérifier", true);
        btnInstallPlugin.Location = new Point(940, 48);
        btnInstallPlugin.Size = new Size(160, 32);
        btnInstallPlugin.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        btnInstallPlugin.Click += btnInstallPlugin_Click;

        lblPluginStatus = CreateKeyLabel("Statut DLL");
        lblPluginStatus.Location = new Point(20, 91);
        lblPluginStatus.AutoSize = true;

        lblPluginStatusValue = CreateValueLabel("Non vérifié");
        lblPluginStatusValue.Location = new Point(120, 91);
        lblPluginStatusValue.Width = 420;
        lblPluginStatusValue.ForeColor = Color.FromArgb(255, 210, 64);

        pluginPanel.Controls.AddRange(new Control[] { lblPluginPath, txtPluginPath, btnBrowsePlugin, btnInstallPlugin, lblPluginStatus, lblPluginStatusValue });

        optionsPanel.Dock = DockStyle.Top;
        optionsPanel.BackColor = Color.FromArgb(14, 17, 28);
        optionsPanel.Height = 236;
        optionsPanel.Padding = new Padding(20, 14, 20, 14);

        Panel startupZone = MakeOptionZone(12, 282, Color.FromArgb(255, 85, 0));
        zoneFluxSite = MakeOptionZone(306, 430, Color.FromArgb(255, 122, 26));
        zoneFluxSite.Height = 184;
        zoneFluxSite.Visible = false;

        var optionsTitle = CreateSectionLabel("CONTROL CENTER");
        optionsTitle.Location = new Point(20, 14);

        var startupTitle = CreateSectionLabel("DÉMARRAGE");
        startupTitle.Location = new Point(20, 44);

        titleFluxSite = CreateSectionLabel("FLUX SITE");
        titleFluxSite.Location = new Point(320, 44);
        titleFluxSite.Visible = false;

        chkStartup = CreateOptionCheckBox("Démarrer avec Windows", 20, 76);
        chkStartup.CheckedChanged += chkStartup_CheckedChanged;

        chkStartMinimized = CreateOptionCheckBox("Démarrer réduit", 20, 112);
        chkStartMinimized.CheckedChanged += chkStartMinimized_CheckedChanged;

        chkShowLogs = CreateOptionCheckBox("Afficher les logs", 20, 146);
        chkShowLogs.Checked = false;
        chkShowLogs.Visible = false;

        chkAutoUpload = CreateOptionCheckBox("Envoyer au site", 320, 76);
        chkAutoUpload.Checked = true; // toujours actif en coulisse : le bridge synchronise automatiquement le site
        chkAutoUpload.Visible = false;
        chkAutoUpload.CheckedChanged += chkAutoUpload_CheckedChanged;

        chkSendRaceLive = CreateOptionCheckBox("RaceLive", 320, 112);
        chkSendRaceLive.Checked = true;
        chkSendRaceLive.Visible = false;
        chkSendRaceLive.CheckedChanged += chkModuleSwitch_CheckedChanged;

        chkSendTrackMap = CreateOptionCheckBox("TrackMap", 460, 112);
        chkSendTrackMap.Checked = true;
        chkSendTrackMap.Visible = false;
        chkSendTrackMap.CheckedChanged += chkModuleSwitch_CheckedChanged;

        chkSendTelemetry = CreateOptionCheckBox("Telemetry", 320, 146);
        chkSendTelemetry.Checked = true;
        chkSendTelemetry.Visible = false;
        chkSendTelemetry.CheckedChanged += chkModuleSwitch_CheckedChanged;

        chkSendHotlaps = CreateOptionCheckBox("Hotlaps", 460, 146);
        chkSendHotlaps.Checked = true;
        chkSendHotlaps.Visible = false;
        chkSendHotlaps.CheckedChanged += chkModuleSwitch_CheckedChanged;

        lblFluxSiteAutomatic = new Label
        {
            Location = new Point(320, 88), Size = new Size(282, 76), AutoSize = false,
            Font = new Font("Segoe UI Semibold", 9.2f, FontStyle.Bold),
            ForeColor = Color.FromArgb(78, 244, 171), BackColor = Color.Transparent,
            Text = "● SYNCHRONISATION AUTOMATIQUE\nRaceLive · TrackMap · Telemetry · Hotlaps",
            TextAlign = ContentAlignment.MiddleLeft,
            Visible = false
        };

        chkAutoStream = CreateOptionCheckBox("Broadcast Director AI", 650, 76);
        chkAutoStream.Checked = false;
        chkAutoStream.Visible = false;
        chkAutoStream.CheckedChanged += chkAutoStream_CheckedChanged;

        chkBroadcastReplay = CreateOptionCheckBox("Replays Director", 820, 76);
        chkBroadcastReplay.Checked = true;
        chkBroadcastReplay.Visible = false;
        chkBroadcastReplay.CheckedChanged += chkModuleSwitch_CheckedChanged;

        chkRaceControlPolling = CreateOptionCheckBox("Broadcast Race Control", 650, 112);
        chkRaceControlPolling.Checked = true;
        chkRaceControlPolling.Visible = false;
        chkRaceControlPolling.CheckedChanged += chkModuleSwitch_CheckedChanged;

        chkSendRest = CreateOptionCheckBox("REST snapshot", 320, 180);
        chkSendRest.Checked = true;
        chkSendRest.Visible = false;
        chkSendRest.CheckedChanged += chkModuleSwitch_CheckedChanged;

        chkRestEnrich = CreateOptionCheckBox("REST enrichissement", 470, 180);
        chkRestEnrich.Checked = true;
        chkRestEnrich.Visible = false;
        chkRestEnrich.CheckedChanged += chkModuleSwitch_CheckedChanged;

        lblCoreServicesAutomatic = new Label
        {
            Location = new Point(650, 112), Size = new Size(282, 62), AutoSize = false,
            Font = new Font("Segoe UI Semibold", 8.8f, FontStyle.Bold),
            ForeColor = Color.FromArgb(255, 173, 78), BackColor = Color.Transparent,
            Text = "● SERVICES LMU AUTOMATIQUES\nRaceControl · Snapshot · Enrichissement",
            TextAlign = ContentAlignment.MiddleLeft,
            Visible = false
        };

        chkOverlayMaster = CreateOptionCheckBox("Activer overlays in-game", 980, 76);
        chkOverlayMaster.Checked = false;
        chkOverlayMaster.Visible = false;
        chkOverlayMaster.CheckedChanged += chkOverlayMaster_CheckedChanged;

        btnOverlayManager = CreateButton("Réglages overlays", true);
        btnOverlayManager.Location = new Point(980, 112);
        btnOverlayManager.Size = new Size(190, 36);
        btnOverlayManager.Visible = false;
        btnOverlayManager.Click += btnOverlayManager_Click;

        chkOnlyValid = new CheckBox { Visible = false, Checked = false }; // caché

        optionsPanel.Controls.AddRange(new Control[]
        {
            startupZone, zoneFluxSite, optionsTitle, startupTitle, titleFluxSite,
            chkStartup, chkStartMinimized, chkAutoUpload, chkShowLogs,
            chkSendRaceLive, chkSendTrackMap, chkSendTelemetry, chkSendHotlaps,
            chkSendRest, chkRestEnrich, chkAutoStream, chkBroadcastReplay,
            chkRaceControlPolling, chkOverlayMaster, btnOverlayManager,
            lblFluxSiteAutomatic, lblCoreServicesAutomatic
        });
        startupZone.SendToBack();
        zoneFluxSite.SendToBack();

        scrollHost.Dock = DockStyle.Fill;
        scrollHost.Padding = new Padding(18, 16, 18, 16);
        scrollHost.AutoScroll = true;
        scrollHost.BackColor = Color.FromArgb(8, 10, 18);

        dashboardFlow.Dock = DockStyle.Top;
        dashboardFlow.AutoSize = true;
        dashboardFlow.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        dashboardFlow.FlowDirection = FlowDirection.LeftToRight;
        dashboardFlow.WrapContents = true;
        dashboardFlow.Padding = new Padding(0);
        dashboardFlow.Margin = new Padding(0);

        dashboardFlow.Controls.Add(CreateLiveReplayCard());
        dashboardFlow.Controls.Add(CreateSessionCard());
        dashboardFlow.Controls.Add(CreateLinksCard());

        Panel driverCarCard = CreateDriverCarCard();
        Panel currentLapCard = CreateCurrentLapCard();
        Panel lapTimesCard = CreateLapTimesCard();
        Panel vehicleCard = CreateVehicleCard();
        Panel energyCard = CreateEnergyCard();
        Panel weatherCard = CreateWeatherCard();
        Panel trackRulesCard = CreateTrackRulesCard();
        _superAdminOnlyDashboardControls.AddRange(new Control[] { driverCarCard, currentLapCard, lapTimesCard, vehicleCard, energyCard, weatherCard, trackRulesCard });

        dashboardFlow.Controls.Add(driverCarCard);
        dashboardFlow.Controls.Add(currentLapCard);
        dashboardFlow.Controls.Add(lapTimesCard);
        dashboardFlow.Controls.Add(vehicleCard);
        dashboardFlow.Controls.Add(energyCard);
        dashboardFlow.Controls.Add(weatherCard);
        dashboardFlow.Controls.Add(trackRulesCard);
        scrollHost.Controls.Add(dashboardFlow);

        logsPanel.Dock = DockStyle.Bottom;
        logsPanel.Height = 62;
        logsPanel.Padding = new Padding(18, 14, 18, 18);

        var logsTitle = CreateSectionLabel("JOURNAL TECHNIQUE");
        logsTitle.Location = new Point(18, 17);

        btnCopyLogs = CreateButton("Copier", true);
        btnCopyLogs.Size = new Size(90, 30);
        btnCopyLogs.Location = new Point(1160, 14);
        btnCopyLogs.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        btnCopyLogs.Visible = false;
        btnCopyLogs.Click += btnCopyLogs_Click;

        btnClearLogs = CreateButton("Vider", false);
        btnClearLogs.Size = new Size(80, 30);
        btnClearLogs.Location = new Point(1260, 14);
        btnClearLogs.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        btnClearLogs.Visible = false;
        btnClearLogs.Click += btnClearLogs_Click;

        txtLogs.BackColor = Color.FromArgb(10, 12, 20);
        txtLogs.BorderStyle = BorderStyle.FixedSingle;
        txtLogs.ForeColor = Color.FromArgb(230, 235, 245);
        txtLogs.Font = new Font("Consolas", 9.5f, FontStyle.Regular);
        txtLogs.Location = new Point(18, 54);
        txtLogs.Multiline = true;
        txtLogs.ReadOnly = true;
        txtLogs.Visible = false;
        txtLogs.ScrollBars = ScrollBars.Vertical;
        txtLogs.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Bottom;
        txtLogs.Size = new Size(1322, 112);

        logsPanel.Controls.AddRange(new Control[] { logsTitle, btnCopyLogs, btnClearLogs, txtLogs });

        footerPanel.Dock = DockStyle.Bottom;
        footerPanel.Height = 38;
        footerPanel.BackColor = Color.FromArgb(11, 13, 22);
        footerPanel.Padding = new Padding(18, 6, 18, 6);

        lblUpdateStatus.AutoSize = true;
        lblUpdateStatus.Dock = DockStyle.Right;
        lblUpdateStatus.Font = new Font("Segoe UI Semibold", 8.8f, FontStyle.Bold);
        lblUpdateStatus.ForeColor = Color.FromArgb(94, 218, 255);
        lblUpdateStatus.Text = "Automatiques";

        // Le bouton manuel a été retiré de l'interface utilisateur.
        btnCheckUpdate.Visible = false;

        lblVersion.AutoSize = true;
        lblVersion.Dock = DockStyle.Right;
        lblVersion.Font = new Font("Segoe UI Semibold", 9f, FontStyle.Bold);
        lblVersion.ForeColor = Color.FromArgb(172, 183, 207);
        lblVersion.Text = "Bridge v1.16";

        footerPanel.Controls.Add(lblVersion);
        footerPanel.Controls.Add(lblUpdateStatus);

        Resize += MainForm_Resize;

        Controls.Add(scrollHost);
        Controls.Add(footerPanel);
        Controls.Add(logsPanel);
        Controls.Add(optionsPanel);
        Controls.Add(pluginPanel);
        Controls.Add(headerPanel);

        ((System.ComponentModel.ISupportInitialize)picBanner).EndInit();
        ResumeLayout(false);
    }

    /// <summary>
    /// The caller adds the zone to the same parent as the checkboxes and then sends it to the back,
    /// so it paints behind the controls placed over it.
    /// </summary>
    private Panel MakeOptionZone(int x, int w, Color accent)
    {
        // Every zone starts at y = 38, just under the section title, and is 146 high unless the
        // caller changes it.
        Panel z = new()
        {
            Location = new Point(x, 38),
            Size = new Size(w, 146),
            BackColor = Color.FromArgb(20, 24, 36)
        };
        // The border uses Width - 1 and Height - 1 so its right and bottom edges stay inside the
        // panel; a 2-pixel bar in the stronger accent colour marks the top.
        z.Paint += (_, s) =>
        {
            // The pen and brush are created and disposed on every repaint; the border alpha of 80
            // keeps it faint next to the 210 top bar.
            using var p = new Pen(Color.FromArgb(80, accent), 1f);
            s.Graphics.DrawRectangle(p, 0, 0, z.Width - 1, z.Height - 1);
            using var b = new SolidBrush(Color.FromArgb(210, accent));
            s.Graphics.FillRectangle(b, 0, 0, z.Width, 2);
        };
        return z;
    }

    private Panel CreateLiveReplayCard()
    {
        // The 430 width matches the session card so both line up in the flow layout.
        Panel card = CreateMetricCard("MODE DIFFUSION", 430, 190);

        // The block runs from x 18 to 410, leaving 20 pixels on the right of the 430-wide card;
        // the right anchor keeps that gap if the card widens.
        lblLiveReplayBlock = new Label
        {
            Text = "LIVE",
            AutoSize = false,
            TextAlign = ContentAlignment.MiddleCenter,
            Font = new Font("Segoe UI Black", 34f, FontStyle.Bold),
            ForeColor = Color.FromArgb(16, 255, 124),
            BackColor = Color.FromArgb(28, 0, 86, 38),
            BorderStyle = BorderStyle.FixedSingle,
            Location = new Point(18, 52),
            Size = new Size(392, 76),
            Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right
        };

        // Starts at y 136, eight pixels below the block's bottom edge (52 + 76 = 128).
        var hint = new Label
        {
            Text = "Le bloc passe automatiquement en REPLAY clignotant quand le Broadcast Director lance un replay, puis revient en LIVE.",
            AutoSize = false,
            ForeColor = Color.FromArgb(172, 183, 207),
            Font = new Font("Segoe UI", 9f, FontStyle.Regular),
            Location = new Point(18, 136),
            Size = new Size(392, 38),
            Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right
        };

        // Added after being fully configured, so both labels appear with their final size and
        // position.
        card.Controls.Add(lblLiveReplayBlock);
        card.Controls.Add(hint);
        return card;
    }

    private Panel CreateSessionCard()
    {
        Panel card = CreateMetricCard("SESSION / JEU", 430, 415);
        // Rows start at 46 to clear the card title; AddRow moves y down for each row, so call
        // order sets the on-screen order.
        int y = 46;
        // The label text need not match the field name, as with lblStreamAutoReason shown as "Dans
        // garage" below; keep each pair together when reordering rows.
        AddRow(card, out lblGameStatus, out lblGameStatusValue, "Liaison jeu", ref y);
        AddRow(card, out lblTrack, out lblTrackValue, "Circuit", ref y);
        AddRow(card, out lblSession, out lblSessionValue, "Session", ref y);
        AddRow(card, out lblFlag, out lblFlagValue, "Drapeaux", ref y);
        AddRow(card, out lblRaceStatus, out lblRaceStatusValue, "Statut pilote", ref y);
        AddRow(card, out lblStreamAutoStatus, out lblStreamAutoStatusValue, "Stream auto", ref y);
        AddRow(card, out lblStreamAutoReason, out lblStreamAutoReasonValue, "Dans garage", ref y);
        AddRow(card, out lblStreamAutoTarget, out lblStreamAutoTargetValue, "Cible stream", ref y);
        AddRow(card, out lblStreamAutoResult, out lblStreamAutoResultValue, "Dernier focus", ref y);
        AddRow(card, out lblSource, out lblSourceValue, "Source", ref y);
        AddRow(card, out lblGame, out lblGameValue, "Jeu", ref y);
        AddRow(card, out lblServer, out lblServerValue, "Serveur", ref y);
        AddRow(card, out lblRealtime, out lblRealtimeValue, "Realtime", ref y);
        return card;
    }
}
