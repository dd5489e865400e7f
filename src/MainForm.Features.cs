/*
 * Builds the broadcast page of the main form. It lays out a card grid with three status cards, a
 * race control panel and an overlay panel, and keeps several cards, labels and stacks in fields
 * rather than locals. The overlay panel holds two stacks: a generic one with the overlay master
 * toggle and a settings button, and an rF2 stack of automation options and manual command buttons.
 * Each automation option writes its value into `_settings`, then either calls
 * `Rf2NativeAutomationOptionChanged` or saves through `SettingsService.Save`. Command buttons send
 * a short command string through `SendRf2NativeOverlayCommandAsync`. Which stack is visible is
 * decided once, when the page is built, from `CurrentProSimulatorGame`.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace TalvaVik
{
public partial class MainForm
{
    /// <summary>
    /// Returns the outer frame from `BuildPageFrame`, not the grid. All content goes into the grid
    /// created inside the frame's body, with cells addressed as column then row.
    /// </summary>
    private Control BuildObsPage()
    {
        // `BuildPageFrame` hands back the page container and, through the out parameter, the body
        // panel that the grid is created in.
        var p = BuildPageFrame("BROADCAST TV IA", "Broadcast Director, replays, caméra et overlays TV.", out var body);
        var grid = CreatePageCardGrid(body);
        _proObsPageSummary = AddPageCard(grid, 0, 0, "BROADCAST DIRECTOR", "En attente.", UiOrange);
        _proObsReplay = AddPageCard(grid, 1, 0, "REPLAY", "En attente.", UiGreen);
        // The MODE card's return value is discarded, so this method keeps no reference to it and
        // its "LIVE" text is only set here.
        AddPageCard(grid, 2, 0, "MODE", "LIVE", UiCyan);
        _proObsTarget = AddPageCard(grid, 0, 1, "FOCUS / CAMÉRA", "En attente.", UiOrange);

        // This panel fills column 1, row 1, beside the focus card at column 0, row 1.
        var controls = new Panel { Dock = DockStyle.Fill, Margin = new Padding(6), BackColor = UiPanel, Padding = new Padding(16) };
        // The chrome is drawn on every Paint with the current client rectangle, so the border
        // follows the panel when it is resized.
        controls.Paint += (_, e) => DrawCardChrome(e.Graphics, controls.ClientRectangle, UiOrange, true);
        var ctrlTitle = new Label { Dock = DockStyle.Top, Height = 34, Text = "RACE CONTROL / IA", ForeColor = UiText, Font = new Font("Bahnschrift SemiCondensed", 9.4f, FontStyle.Bold) };
        var ctrlToggles = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, BackColor = Color.Transparent, Padding = new Padding(0, 2, 0, 0) };
        // Each toggle button is built from an existing checkbox such as `chkAutoStream`, which
        // ties the page button to that checkbox instead of creating a separate setting.
        ctrlToggles.Controls.Add(BuildMirrorToggleButton("Broadcast Director AI", chkAutoStream));
        ctrlToggles.Controls.Add(BuildMirrorToggleButton("Replays Director", chkBroadcastReplay));
        // WinForms lays out docked controls starting from the last one added. The Fill stack is
        // added before the Top title so the title takes the top strip first and the stack fills
        // what remains. Reversing the order would let the stack cover the title.
        controls.Controls.Add(ctrlToggles);
        controls.Controls.Add(ctrlTitle);
        grid.Controls.Add(controls, 1, 1);

        var overlayControls = new Panel { Dock = DockStyle.Fill, Margin = new Padding(6), BackColor = UiPanel, Padding = new Padding(16) };
        overlayControls.Paint += (_, e) => DrawCardChrome(e.Graphics, overlayControls.ClientRectangle, UiOrange, true);
        var ctrlTitle2 = new Label { Dock = DockStyle.Top, Height = 34, Text = "OVERLAY DU SIMULATEUR", ForeColor = UiText, Font = new Font("Bahnschrift SemiCondensed", 9.4f, FontStyle.Bold) };
        var overlayToggles = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, BackColor = Color.Transparent, Padding = new Padding(0, 2, 0, 0) };
        overlayToggles.Controls.Add(BuildMirrorToggleButton("Activer overlays in-game", chkOverlayMaster));
        // `Enabled` is copied from `btnOverlayManager` when the page is built. The
        // `EnabledChanged` handler below keeps the two in step afterwards.
        var btnOpenOverlaySettings = new Button
        {
            Width = 300,
            Height = 38,
            Margin = new Padding(0, 7, 0, 4),
            FlatStyle = FlatStyle.Flat,
            BackColor = UiPanel2,
            ForeColor = UiOrange,
            Text = "  Réglages overlays  →",
            TextAlign = ContentAlignment.MiddleLeft,
            Font = new Font("Segoe UI Semibold", 8.4f, FontStyle.Bold),
            Cursor = Cursors.Hand,
            Enabled = btnOverlayManager.Enabled
        };
        btnOpenOverlaySettings.FlatAppearance.BorderColor = Color.FromArgb(110, UiOrange);
        btnOpenOverlaySettings.FlatAppearance.BorderSize = 1;
        // This button reuses the existing `btnOverlayManager_Click` handler, so it does exactly
        // what the main overlay manager button does.
        btnOpenOverlaySettings.Click += btnOverlayManager_Click;
        // The lambda captures `btnOpenOverlaySettings` and is attached to a longer-lived button.
        // The `IsDisposed` check stops it from setting `Enabled` on this page's button after it
        // has been disposed.
        btnOverlayManager.EnabledChanged += (_, _) =>
        {
            if (!btnOpenOverlaySettings.IsDisposed) btnOpenOverlaySettings.Enabled = btnOverlayManager.Enabled;
        };
        overlayToggles.Controls.Add(btnOpenOverlaySettings);
        // The "Master : ON/OFF" text reflects `chkOverlayMaster` only at build time. Nothing in
        // this method updates it when the checkbox changes later.
        _proObsOverlay = new Label { Width = 300, Height = 66, Margin = new Padding(0, 8, 0, 0), Text = chkOverlayMaster.Checked ? "Master : ON" : "Master : OFF", ForeColor = UiMuted, BackColor = Color.Transparent, Font = new Font("Segoe UI", 8.2f), TextAlign = ContentAlignment.TopLeft };
        overlayToggles.Controls.Add(_proObsOverlay);
        _proObsLmuOverlayStack = overlayToggles;

        // Stack shown only when the current game is "rf2". It collects the native automation
        // options, manual commands and tool buttons.
        var nativeStack = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, BackColor = Color.Transparent, Padding = new Padding(0, 2, 0, 0) };
        var btnRf2NativeBroadcast = new Button { Width = 300, Height = 43, Text = "Ouvrir panneau natif rF2 / Grille", TextAlign = ContentAlignment.MiddleLeft, BackColor = UiOrange, ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Font = new Font("Segoe UI Semibold", 8.2f, FontStyle.Bold), Cursor = Cursors.Hand };
        btnRf2NativeBroadcast.Click += (_, _) => ShowRf2NativeBroadcastCenter();
        var btnRf2ControlPanelExternal = new Button { Width = 300, Height = 36, Text = "Control Panel officiel (navigateur)", TextAlign = ContentAlignment.MiddleLeft, BackColor = UiPanel2, ForeColor = UiText, FlatStyle = FlatStyle.Flat, Cursor = Cursors.Hand };
        // Opens the control panel by its relative path through `OpenExternal`, not inside the
        // application.
        btnRf2ControlPanelExternal.Click += (_, _) => Rf2NativeBroadcastCenterForm.OpenExternal("/overlays/controlpanel.html");
        var btnRf2Editor = new Button { Width = 300, Height = 38, Text = "EDITER OVERLAY RF2 / COLOR STUDIO", TextAlign = ContentAlignment.MiddleLeft, BackColor = UiPanel2, ForeColor = UiOrange, FlatStyle = FlatStyle.Flat, Font = new Font("Segoe UI Semibold", 8.2f, FontStyle.Bold), Cursor = Cursors.Hand };
        btnRf2Editor.Click += (_, _) => Rf2OverlayStudioIntegration.OpenEditor(this);
        var btnRf2OfficialTheme = new Button { Width = 300, Height = 32, Text = "APPLIQUER THEME OFFICIEL 1.16.18", TextAlign = ContentAlignment.MiddleLeft, BackColor = UiPanel2, ForeColor = UiCyan, FlatStyle = FlatStyle.Flat, Cursor = Cursors.Hand };
        btnRf2OfficialTheme.Click += (_, _) => Rf2OverlayStudioIntegration.ApplyOfficialProfile(this);
        var btnRf2Test = new Button { Width = 300, Height = 32, Text = "Tester REST localhost:5397", TextAlign = ContentAlignment.MiddleLeft, BackColor = UiPanel2, ForeColor = UiCyan, FlatStyle = FlatStyle.Flat, Cursor = Cursors.Hand };
        // Event handlers cannot return a Task, so these async lambdas are async void. Awaiting the
        // calls lets the UI thread keep running while the request is in progress.
        btnRf2Test.Click += async (_, _) => await TestRf2NativeOverlayConnectionAsync();
        var rf2Info = new Label { Width = 300, Height = 56, ForeColor = UiMuted, BackColor = Color.Transparent, Text = "Mode spectateur requis. Activer IN-GAME OVERLAY dans le panneau rF2. Si nécessaire, désactiver ENABLE AUTO TOGGLING natif pour éviter deux automatismes concurrents.", Font = new Font("Segoe UI", 8f) };
        var btnRf2Capture = new Button { Width = 300, Height = 36, Text = "1. Capturer la grille rF2", BackColor = UiPanel2, ForeColor = UiText, FlatStyle = FlatStyle.Flat, Cursor = Cursors.Hand };
        btnRf2Capture.Click += async (_, _) => await SendRf2NativeOverlayCommandAsync("capture");
        var btnRf2Grid = new Button { Width = 300, Height = 42, Text = "2. AFFICHER LA GRILLE", BackColor = UiOrange, ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Cursor = Cursors.Hand };
        btnRf2Grid.Click += async (_, _) => await SendRf2NativeOverlayCommandAsync("grid");
        var btnRf2Tower = new Button { Width = 300, Height = 34, Text = "Afficher Tower rF2", BackColor = UiPanel2, ForeColor = UiText, FlatStyle = FlatStyle.Flat, Cursor = Cursors.Hand };
        btnRf2Tower.Click += async (_, _) => await SendRf2NativeOverlayCommandAsync("tower");
        var btnRf2Live = new Button { Width = 300, Height = 34, Text = "Retour LIVE rF2", BackColor = UiPanel2, ForeColor = UiText, FlatStyle = FlatStyle.Flat, Cursor = Cursors.Hand };
        btnRf2Live.Click += async (_, _) => await SendRf2NativeOverlayCommandAsync("live");
        // `Checked` is set in the initializer before the `CheckedChanged` handler is attached.
        // Loading the saved state therefore triggers no enable or disable call while the page is
        // built.
        _rf2AutoToggle = new CheckBox
        {
            Width = 300,
            Height = 36,
            Text = "AUTOMATISATION rF2   ACTIVER / DESACTIVER",
            Checked = _settings.Rf2NativeBroadcastAutoEnabled,
            ForeColor = UiGreen,
            BackColor = UiPanel,
            AutoSize = false,
            Font = new Font("Segoe UI Semibold", 8.4f, FontStyle.Bold),
            Cursor = Cursors.Hand
        };
        _rf2AutoToggle.CheckedChanged += async (_, _) =>
        {
            // While `_rf2AutoUiSynchronizing` is true, `Checked` can be changed without enabling
            // or disabling the automation.
            if (_rf2AutoUiSynchronizing) return;
            // Checking calls the async enable. Unchecking first calls
            // `SetRf2NativeAutomation(false)` synchronously, then awaits the async disable.
            if (_rf2AutoToggle.Checked) await EnableRf2NativeAutomationAsync();
            else { SetRf2NativeAutomation(false); await DisableRf2NativeAutomationAsync(); }
        };
        // The status text is chosen once from the saved setting. It is exposed as
        // `_rf2AutoStatus`, so it is not frozen at this value.
        _rf2AutoStatus = new Label
        {
            Width = 300,
            Height = 46,
            ForeColor = UiMuted,
            Text = _settings.Rf2NativeBroadcastAutoEnabled ? "AUTO rF2 : ON · options EVENT / grille · Tower + Timing / battles / onboard" : "AUTO rF2 : OFF · boutons manuels disponibles",
            Font = new Font("Segoe UI", 8f),
            BackColor = Color.Transparent
        };
        // Each option checkbox follows the same pattern: its initial state comes from `_settings`,
        // and each change writes the field back and then calls `Rf2NativeAutomationOptionChanged`.
        var rf2AutoGrid = new CheckBox { Width = 300, Height = 27, ForeColor = UiText, Text = "AUTO · Grille pendant tour de formation seulement", Checked = _settings.Rf2NativeBroadcastAutoGrid };
        rf2AutoGrid.CheckedChanged += (_, _) => { _settings.Rf2NativeBroadcastAutoGrid = rf2AutoGrid.Checked; Rf2NativeAutomationOptionChanged(); };
        var rf2AutoEvent = new CheckBox { Width = 300, Height = 27, ForeColor = UiText, Text = "AUTO · EVENT avant grille (optionnel)", Checked = _settings.Rf2NativeBroadcastAutoEvent };
        rf2AutoEvent.CheckedChanged += (_, _) => { _settings.Rf2NativeBroadcastAutoEvent = rf2AutoEvent.Checked; Rf2NativeAutomationOptionChanged(); };
        var rf2AutoReplay = new CheckBox { Width = 300, Height = 27, ForeColor = UiText, Text = "AUTO · stinger REPLAY / LIVE du Bridge", Checked = _settings.Rf2NativeBroadcastAutoReplayTransition };
        rf2AutoReplay.CheckedChanged += (_, _) => { _settings.Rf2NativeBroadcastAutoReplayTransition = rf2AutoReplay.Checked; Rf2NativeAutomationOptionChanged(); };
        var rf2AutoTower = new CheckBox { Width = 300, Height = 27, ForeColor = UiText, Text = "AUTO · Tower + Timing ensemble en course", Checked = _settings.Rf2NativeBroadcastAutoTower };
        rf2AutoTower.CheckedChanged += (_, _) => { _settings.Rf2NativeBroadcastAutoTower = rf2AutoTower.Checked; Rf2NativeAutomationOptionChanged(); };
        var rf2AutoQual = new CheckBox { Width = 300, Height = 27, ForeColor = UiText, Text = "AUTO · tableau qualification", Checked = _settings.Rf2NativeBroadcastAutoQualifying };
        rf2AutoQual.CheckedChanged += (_, _) => { _settings.Rf2NativeBroadcastAutoQualifying = rf2AutoQual.Checked; Rf2NativeAutomationOptionChanged(); };
        var rf2AutoResults = new CheckBox { Width = 300, Height = 27, ForeColor = UiText, Text = "AUTO · resultats si disponibles", Checked = _settings.Rf2NativeBroadcastAutoResults };
        rf2AutoResults.CheckedChanged += (_, _) => { _settings.Rf2NativeBroadcastAutoResults = rf2AutoResults.Checked; Rf2NativeAutomationOptionChanged(); };
        var rf2AutoTiming = new CheckBox { Width = 300, Height = 27, ForeColor = UiText, Text = "AUTO · Timing pendant la course", Checked = _settings.Rf2NativeBroadcastAutoTiming };
        rf2AutoTiming.CheckedChanged += (_, _) => { _settings.Rf2NativeBroadcastAutoTiming = rf2AutoTiming.Checked; Rf2NativeAutomationOptionChanged(); };
        // Tower and Timing are kept equal. Example: the user checks Tower, its first handler
        // stores true and notifies, and this handler sees Timing is still false and checks it.
        // Timing's own handlers then store and notify too, but its mirror handler finds both equal
        // and stops, so the two handlers do not loop. One click therefore calls
        // `Rf2NativeAutomationOptionChanged` twice.
        rf2AutoTower.CheckedChanged += (_, _) => { if (rf2AutoTiming.Checked != rf2AutoTower.Checked) rf2AutoTiming.Checked = rf2AutoTower.Checked; };
        rf2AutoTiming.CheckedChanged += (_, _) => { if (rf2AutoTower.Checked != rf2AutoTiming.Checked) rf2AutoTower.Checked = rf2AutoTiming.Checked; };
        var rf2AutoOneVsOne = new CheckBox { Width = 300, Height = 27, ForeColor = UiText, Text = "AUTO · 1V1 Battle (duel confirme)", Checked = _settings.Rf2NativeBroadcastAutoOneVsOne };
        rf2AutoOneVsOne.CheckedChanged += (_, _) => { _settings.Rf2NativeBroadcastAutoOneVsOne = rf2AutoOneVsOne.Checked; Rf2NativeAutomationOptionChanged(); };
        var rf2AutoExtended = new CheckBox { Width = 300, Height = 27, ForeColor = UiText, Text = "AUTO · Extended Battle (groupe)", Checked = _settings.Rf2NativeBroadcastAutoExtendedBattle };
        rf2AutoExtended.CheckedChanged += (_, _) => { _settings.Rf2NativeBroadcastAutoExtendedBattle = rf2AutoExtended.Checked; Rf2NativeAutomationOptionChanged(); };
        var rf2AutoDriverBox = new CheckBox { Width = 300, Height = 27, ForeColor = UiText, Text = "AUTO · Driver Box maintenu en ONBOARD", Checked = _settings.Rf2NativeBroadcastAutoDriverBox };
        rf2AutoDriverBox.CheckedChanged += (_, _) => { _settings.Rf2NativeBroadcastAutoDriverBox = rf2AutoDriverBox.Checked; Rf2NativeAutomationOptionChanged(); };
        var rf2AutoMidRace = new CheckBox { Width = 300, Height = 27, ForeColor = UiText, Text = "AUTO · Mid-Race Results (15 min)", Checked = _settings.Rf2NativeBroadcastAutoMidRace };
        rf2AutoMidRace.CheckedChanged += (_, _) => { _settings.Rf2NativeBroadcastAutoMidRace = rf2AutoMidRace.Checked; Rf2NativeAutomationOptionChanged(); };
        var rf2AutoUpdates = new CheckBox { Width = 300, Height = 27, ForeColor = UiText, Text = "AUTO · Race Update natif", Checked = _settings.Rf2NativeBroadcastAutoRaceUpdate };
        rf2AutoUpdates.CheckedChanged += (_, _) => { _settings.Rf2NativeBroadcastAutoRaceUpdate = rf2AutoUpdates.Checked; Rf2NativeAutomationOptionChanged(); };
        var rf2MultiClass = new CheckBox { Width = 300, Height = 29, ForeColor = UiText, Text = "AUTO · Tower MULTICLASS périodique", Checked = _settings.Rf2NativeBroadcastAutoMultiClassTower };
        // The multi-class option and its two numeric fields save directly through
        // `SettingsService.Save` and do not call `Rf2NativeAutomationOptionChanged`, unlike the
        // other options.
        rf2MultiClass.CheckedChanged += (_, _) => { _settings.Rf2NativeBroadcastAutoMultiClassTower = rf2MultiClass.Checked; SettingsService.Save(_settings); };
        // Initializers assign in written order, so `Minimum` and `Maximum` are set before `Value`.
        // `NumericUpDown` throws if `Value` is outside its range, and the default maximum of 100
        // would reject 240. `Math.Clamp` also keeps an out-of-range saved value from throwing: a
        // stored 0 shows as 1 minute.
        var rf2MultiInterval = new NumericUpDown { Width = 74, Height = 28, Minimum = 1, Maximum = 240, Value = Math.Clamp(_settings.Rf2NativeBroadcastMultiClassIntervalMinutes, 1, 240), BackColor = UiPanel2, ForeColor = UiText, TextAlign = HorizontalAlignment.Center };
        // The display duration is limited to 5–180 seconds. A saved value of 300, for example,
        // appears as 180 but is only written back if the user changes the field.
        var rf2MultiDuration = new NumericUpDown { Width = 74, Height = 28, Minimum = 5, Maximum = 180, Value = Math.Clamp(_settings.Rf2NativeBroadcastMultiClassDurationSeconds, 5, 180), BackColor = UiPanel2, ForeColor = UiText, TextAlign = HorizontalAlignment.Center };
        // `Value` is a decimal. With the default of zero decimal places it holds whole numbers, so
        // the cast to int loses nothing.
        rf2MultiInterval.ValueChanged += (_, _) => { _settings.Rf2NativeBroadcastMultiClassIntervalMinutes = (int)rf2MultiInterval.Value; SettingsService.Save(_settings); };
        rf2MultiDuration.ValueChanged += (_, _) => { _settings.Rf2NativeBroadcastMultiClassDurationSeconds = (int)rf2MultiDuration.Value; SettingsService.Save(_settings); };
        var multiClassRow = new FlowLayoutPanel { Width = 300, Height = 33, WrapContents = false, BackColor = Color.Transparent, FlowDirection = FlowDirection.LeftToRight };
        multiClassRow.Controls.Add(new Label { Text = "Toutes les (min)", Width = 137, Height = 29, TextAlign = ContentAlignment.MiddleLeft, ForeColor = UiMuted });
        multiClassRow.Controls.Add(rf2MultiInterval);
        var multiClassDurationRow = new FlowLayoutPanel { Width = 300, Height = 33, WrapContents = false, BackColor = Color.Transparent, FlowDirection = FlowDirection.LeftToRight };
        multiClassDurationRow.Controls.Add(new Label { Text = "Afficher pendant (s)", Width = 137, Height = 29, TextAlign = ContentAlignment.MiddleLeft, ForeColor = UiMuted });
        multiClassDurationRow.Controls.Add(rf2MultiDuration);
        var rf2CycleAuto = new CheckBox { Width = 300, Height = 27, ForeColor = UiText, Text = "AUTO · Cycle Tower natif rF2", Checked = _settings.Rf2NativeBroadcastAutoCycle };
        rf2CycleAuto.CheckedChanged += (_, _) => { _settings.Rf2NativeBroadcastAutoCycle = rf2CycleAuto.Checked; Rf2NativeAutomationOptionChanged(); };
        // The tower cycle period is limited to 10–240 seconds. Unlike the multi-class fields, a
        // change here goes through `Rf2NativeAutomationOptionChanged`.
        var rf2CycleSeconds = new NumericUpDown { Width = 74, Height = 28, Minimum = 10, Maximum = 240, Value = Math.Clamp(_settings.Rf2NativeBroadcastAutoCycleSeconds, 10, 240), BackColor = UiPanel2, ForeColor = UiText, TextAlign = HorizontalAlignment.Center };
        rf2CycleSeconds.ValueChanged += (_, _) => { _settings.Rf2NativeBroadcastAutoCycleSeconds = (int)rf2CycleSeconds.Value; Rf2NativeAutomationOptionChanged(); };
        var rf2CycleRow = new FlowLayoutPanel { Width = 300, Height = 33, WrapContents = false, BackColor = Color.Transparent, FlowDirection = FlowDirection.LeftToRight };
        rf2CycleRow.Controls.Add(new Label { Text = "Cycle Tower (s)", Width = 137, Height = 29, TextAlign = ContentAlignment.MiddleLeft, ForeColor = UiMuted });
        rf2CycleRow.Controls.Add(rf2CycleSeconds);
        // `nativeStack` flows top-down, so the order of these `Add` calls is the order on screen.
        // The master toggle and its status come first, then the options, each numeric row right
        // after its checkbox.
        nativeStack.Controls.Add(_rf2AutoToggle);
        nativeStack.Controls.Add(_rf2AutoStatus);
        nativeStack.Controls.Add(rf2AutoGrid);
        nativeStack.Controls.Add(rf2AutoEvent);
        nativeStack.Controls.Add(rf2AutoReplay);
        nativeStack.Controls.Add(rf2AutoTower);
        nativeStack.Controls.Add(rf2AutoQual);
        nativeStack.Controls.Add(rf2AutoResults);
        nativeStack.Controls.Add(rf2AutoTiming);
        nativeStack.Controls.Add(rf2AutoOneVsOne);
        nativeStack.Controls.Add(rf2AutoExtended);
        nativeStack.Controls.Add(rf2AutoDriverBox);
        nativeStack.Controls.Add(rf2AutoMidRace);
        nativeStack.Controls.Add(rf2AutoUpdates);
        nativeStack.Controls.Add(rf2CycleAuto);
        nativeStack.Controls.Add(rf2CycleRow);
        nativeStack.Controls.Add(rf2MultiClass);
        nativeStack.Controls.Add(multiClassRow);
        nativeStack.Controls.Add(multiClassDurationRow);
        var btnRf2AutomationHub = new Button { Width = 300, Height = 35, Text = "Commandes rF2 : Banner / Quali / Battles / Timing / Resultats", BackColor = UiPanel2, ForeColor = UiCyan, FlatStyle = FlatStyle.Flat, Cursor = Cursors.Hand };
        // Two 50% columns by seven 34-pixel rows give 14 cells, one for each entry in
        // `rf2CommandItems`. The 246-pixel height leaves 8 pixels beyond the 238 used by the rows.
        var rf2CommandChips = new TableLayoutPanel { ColumnCount = 2, RowCount = 7, Width = 300, Height = 246, BackColor = Color.Transparent, Padding = Padding.Empty };
        rf2CommandChips.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        rf2CommandChips.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        for (int row = 0; row < 7; row++) rf2CommandChips.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
        // Each pair is the button caption followed by the command string sent to
        // `SendRf2NativeOverlayCommandAsync`. The captions can change freely, but the command
        // strings are what is sent.
        var rf2CommandItems = new[]
        {
            ("BANNER", "banner"), ("TIMING", "timing"), ("QUALIFYING", "qualifying"), ("RACE UPDATE", "raceupdate"), ("DRIVER BOX", "driverbox"), ("1V1 BATTLE", "battle"), ("EXTENDED BATTLE", "extended"),
            ("SESSION RESULTS", "results"), ("MID-RACE RESULTS", "midrace"), ("COUNTDOWN", "countdown"), ("SCHEDULE", "schedule"), ("EVENT", "event"), ("SAISON", "seasonstandings"), ("B-ROLL", "broll")
        };
        // Items are placed two per row: column is `itemIndex % 2`, row is `itemIndex / 2`.
        // Example: index 5, "1V1 BATTLE", goes to column 1, row 2, and index 13, "B-ROLL", to
        // column 1, row 6. A fifteenth item would need row 7, which the table does not define.
        for (int itemIndex = 0; itemIndex < rf2CommandItems.Length; itemIndex++)
        {
            // `command` is a new local on each pass, so every chip's lambda captures its own
            // command string rather than the last one.
            var (label, command) = rf2CommandItems[itemIndex];
            var chip = new Button { Dock = DockStyle.Fill, Text = label, FlatStyle = FlatStyle.Flat, BackColor = UiPanel2, ForeColor = UiText, Font = new Font("Segoe UI", 7.4f), Cursor = Cursors.Hand, Margin = new Padding(2) };
            chip.Click += async (_, _) => await SendRf2NativeOverlayCommandAsync(command);
            rf2CommandChips.Controls.Add(chip, itemIndex % 2, itemIndex / 2);
        }
        // Opens the same native broadcast center as `btnRf2NativeBroadcast`, using the same call.
        btnRf2AutomationHub.Click += (_, _) => ShowRf2NativeBroadcastCenter();
        nativeStack.Controls.Add(btnRf2Capture);
        nativeStack.Controls.Add(btnRf2Grid);
        nativeStack.Controls.Add(btnRf2Tower);
        nativeStack.Controls.Add(btnRf2Live);
        nativeStack.Controls.Add(btnRf2AutomationHub);
        nativeStack.Controls.Add(rf2CommandChips);
        nativeStack.Controls.Add(btnRf2NativeBroadcast);
        nativeStack.Controls.Add(btnRf2ControlPanelExternal);
        nativeStack.Controls.Add(btnRf2Editor);
        nativeStack.Controls.Add(btnRf2OfficialTheme);
        nativeStack.Controls.Add(btnRf2Test);
        nativeStack.Controls.Add(rf2Info);
        // The native stack is kept in a field alongside `_proObsLmuOverlayStack`, so both stacks
        // stay reachable after this method returns.
        _proObsRf2NativeStack = nativeStack;
        // Both stacks are docked Fill in the same panel. Only one is visible, so they never
        // overlap. Both are added before the title so the title docks at the top first.
        overlayControls.Controls.Add(nativeStack);
        overlayControls.Controls.Add(overlayToggles);
        // Visibility is chosen once from the current game, with a case-sensitive comparison to
        // "rf2". Any other value, including null, shows the generic overlay stack and hides the
        // native one.
        overlayToggles.Visible = CurrentProSimulatorGame != "rf2";
        nativeStack.Visible = CurrentProSimulatorGame == "rf2";
        overlayControls.Controls.Add(ctrlTitle2);
        // The overlay panel takes column 2, row 1, under the MODE card at column 2, row 0.
        grid.Controls.Add(overlayControls, 2, 1);
        return p;
    }
}
}
