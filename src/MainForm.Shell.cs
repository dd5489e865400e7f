using TalvaVik.Overlay;

namespace TalvaVik;

public partial class MainForm
{
    /// <summary>
    /// Sidebar entries, in the order of the localizer's navigation labels, with the page indices of
    /// ShowProPageCore. Every page 0..11 has an entry.
    /// </summary>
    private static readonly (string Text, int PageIndex)[] ProSidebarPages =
    {
        ("Tableau de bord", 0),
        ("Course en cours", 1),
        ("Hotlaps", 2),
        ("Télémétrie", 11),
        ("Résultats", 3),
        ("Race Control", 4),
        ("RaceGuard", 5),
        ("OBS / Diffusion", 6),
        ("Paramètres", 7),
        ("Mise à jour", 8),
        ("Logs", 10),
        ("Aide / Support", 9)
    };

    /// <summary>
    /// Builds the signed-in shell between the form header and footer: the sidebar on the left,
    /// then the profile header with the simulator tabs, the top navigation and the page host.
    /// </summary>
    private void BuildProShell()
    {
        _proShell = new Panel
        {
            BackColor = UiBg,
            Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right,
            Visible = _bridge.IsAuthenticated
        };
        _proSidebar = BuildProSidebar();
        _proPageHost = new Panel { Dock = DockStyle.Fill, BackColor = UiBg };
        var nav = new Panel { Dock = DockStyle.Top, Height = 66, BackColor = UiBg };
        nav.Controls.Add(BuildTopNav());
        var main = new Panel { Dock = DockStyle.Fill, BackColor = UiBg };
        // Docking lays out the last added control first: header on top, nav under it, host fills.
        main.Controls.Add(_proPageHost);
        main.Controls.Add(nav);
        main.Controls.Add(BuildProHeader());
        _proShell.Controls.Add(main);
        _proShell.Controls.Add(_proSidebar);
        Controls.Add(_proShell);
        _proShell.BringToFront();
        BuildBottomHealthStrip();

        Resize += (_, _) => LayoutProShellBounds();
        // The settings page moves the plugin panel into its grid; its path box and buttons are laid
        // out again whenever the panel changes size, not only when the form does.
        pluginPanel.Resize += MainForm_Resize;
        LayoutProShellBounds();
        SetProfileAvatarImage(null);
        RenderDriverSiteStats(null);
        UpdateHeaderGameChips(null);
        UpdateProSimulatorTabs();
        BridgeLocalizer.Apply(_proShell);
    }

    private Panel BuildProSidebar()
    {
        var sidebar = new Panel { Dock = DockStyle.Left, Width = 200, BackColor = UiPanel, Padding = new Padding(10, 12, 10, 12) };
        _proLogoutButton = new Button
        {
            Text = "Déconnexion",
            Dock = DockStyle.Bottom,
            Height = 38,
            FlatStyle = FlatStyle.Flat,
            BackColor = UiPanel2,
            ForeColor = UiRed,
            Font = new Font("Segoe UI Semibold", 9f, FontStyle.Bold),
            Cursor = Cursors.Hand
        };
        _proLogoutButton.FlatAppearance.BorderColor = UiBorder;
        _proLogoutButton.Click += (_, _) => LogoutBridge();
        sidebar.Controls.Add(_proLogoutButton);

        // Top-docked buttons stack in reverse order of addition, so the list is added backwards.
        foreach (var entry in ProSidebarPages.Reverse())
        {
            var pageIndex = entry.PageIndex;
            var button = new Button
            {
                Text = entry.Text,
                Tag = pageIndex,
                Dock = DockStyle.Top,
                Height = 38,
                FlatStyle = FlatStyle.Flat,
                TextAlign = ContentAlignment.MiddleLeft,
                Padding = new Padding(12, 0, 0, 0),
                Font = new Font("Segoe UI Semibold", 9.4f, FontStyle.Bold),
                Cursor = Cursors.Hand
            };
            button.FlatAppearance.BorderSize = 1;
            button.Click += (_, _) => HandleNavigation(pageIndex);
            sidebar.Controls.Add(button);
        }
        ApplySidebarSelection(sidebar);
        return sidebar;
    }

    /// <summary>
    /// The profile header: avatar, site identity and badges, SRH ratings, and the simulator tabs
    /// with the game chips on the right.
    /// </summary>
    private Control BuildProHeader()
    {
        _proSimulatorTopLayout = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            Height = 96,
            ColumnCount = 4,
            RowCount = 1,
            BackColor = UiPanel,
            Margin = Padding.Empty,
            Padding = new Padding(12, 8, 12, 8)
        };
        _proSimulatorTopLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 80));
        _proSimulatorTopLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        _proSimulatorTopLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 320));
        _proSimulatorTopLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 300));
        _proSimulatorTopLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

        _proProfileAvatarFrame = new Panel { Dock = DockStyle.Fill, BackColor = Color.Transparent, Padding = new Padding(4) };
        _proProfileAvatar = new PictureBox { Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom, BackColor = UiPanel2 };
        _proProfileAvatarFrame.Controls.Add(_proProfileAvatar);
        _proSimulatorTopLayout.Controls.Add(_proProfileAvatarFrame, 0, 0);

        var identity = new Panel { Dock = DockStyle.Fill, BackColor = Color.Transparent, Padding = new Padding(6, 0, 6, 0) };
        var nameLine = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 30, WrapContents = false, BackColor = Color.Transparent, Margin = Padding.Empty };
        _proSiteNationalityFlag = BuildCountryFlagDot("xx");
        _proSiteNationalityFlag.Dock = DockStyle.None;
        _proSiteNationalityFlag.Size = new Size(22, 22);
        _proSiteNationalityFlag.Margin = new Padding(0, 4, 6, 0);
        _proHeaderAccount = new Label { AutoSize = true, Text = "Compte déconnecté", ForeColor = UiText, Font = new Font("Segoe UI Black", 12f, FontStyle.Bold), Margin = new Padding(0, 2, 6, 0) };
        _proSiteInGameName = new Label { AutoSize = true, ForeColor = UiMuted, Font = new Font("Segoe UI", 9f), Margin = new Padding(0, 8, 6, 0) };
        _proSiteRoleBadge = CreateHeaderBadge("DRIVER");
        _proSiteDivisionBadge = CreateHeaderBadge("—");
        _proHeaderConnectionState = new Label { AutoSize = true, Text = "● Déconnecté", ForeColor = UiRed, Font = new Font("Segoe UI Semibold", 8.8f, FontStyle.Bold), Margin = new Padding(4, 8, 0, 0) };
        nameLine.Controls.AddRange(new Control[] { _proSiteNationalityFlag, _proHeaderAccount, _proSiteInGameName, _proSiteRoleBadge, _proSiteDivisionBadge, _proHeaderConnectionState });
        _proSiteStatsLine = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 22, WrapContents = false, BackColor = Color.Transparent, Margin = Padding.Empty };
        _proRaceOsDiag = new Label { Dock = DockStyle.Top, Height = 20, Text = "SRH • compte déconnecté", ForeColor = UiMuted, Font = new Font("Segoe UI", 8.2f) };
        identity.Controls.Add(_proRaceOsDiag);
        identity.Controls.Add(_proSiteStatsLine);
        identity.Controls.Add(nameLine);
        _proSimulatorTopLayout.Controls.Add(identity, 1, 0);

        var ratings = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 2, BackColor = Color.Transparent, Margin = Padding.Empty };
        ratings.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        ratings.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        ratings.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        ratings.RowStyles.Add(new RowStyle(SizeType.Absolute, 18));
        _proDriverRankBadge = new DorsanexRatingBadge { Dock = DockStyle.Fill, Margin = new Padding(3, 0, 3, 2) };
        _proSafetyRankBadge = new DorsanexRatingBadge { Dock = DockStyle.Fill, Margin = new Padding(3, 0, 3, 2) };
        _proDriverProgressBar = new SiteProgressBar { Dock = DockStyle.Fill, Margin = new Padding(3, 2, 3, 2) };
        _proSafetyProgressBar = new SiteProgressBar { Dock = DockStyle.Fill, Margin = new Padding(3, 2, 3, 2) };
        ratings.Controls.Add(_proDriverRankBadge, 0, 0);
        ratings.Controls.Add(_proSafetyRankBadge, 1, 0);
        ratings.Controls.Add(_proDriverProgressBar, 0, 1);
        ratings.Controls.Add(_proSafetyProgressBar, 1, 1);
        _proSimulatorTopLayout.Controls.Add(ratings, 2, 0);

        var simulator = new Panel { Dock = DockStyle.Fill, BackColor = Color.Transparent, Padding = new Padding(8, 0, 0, 0) };
        _proSimulatorButtons = new TableLayoutPanel { Dock = DockStyle.Top, Height = 38, ColumnCount = 2, RowCount = 1, BackColor = Color.Transparent, Margin = Padding.Empty };
        _proSimulatorButtons.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        _proSimulatorButtons.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        _proLmuSimulatorTab = CreateSimulatorTab("LE MANS ULTIMATE", "lmu");
        _proRf2SimulatorTab = CreateSimulatorTab("rFACTOR 2", "rf2");
        _proSimulatorButtons.Controls.Add(_proLmuSimulatorTab, 0, 0);
        _proSimulatorButtons.Controls.Add(_proRf2SimulatorTab, 1, 0);
        var chips = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 24, WrapContents = false, BackColor = Color.Transparent, Margin = Padding.Empty };
        _proHeaderLmuState = new Label { AutoSize = true, Font = new Font("Segoe UI Semibold", 8.4f, FontStyle.Bold), Margin = new Padding(2, 5, 8, 0) };
        _proHeaderRf2State = new Label { AutoSize = true, Font = new Font("Segoe UI Semibold", 8.4f, FontStyle.Bold), Margin = new Padding(0, 5, 8, 0) };
        _proSimulatorContextLabel = new Label { AutoSize = true, ForeColor = UiMuted, Font = new Font("Segoe UI", 8.2f), Margin = new Padding(0, 5, 0, 0) };
        chips.Controls.AddRange(new Control[] { _proHeaderLmuState, _proHeaderRf2State, _proSimulatorContextLabel });
        simulator.Controls.Add(chips);
        simulator.Controls.Add(_proSimulatorButtons);
        _proSimulatorTopLayout.Controls.Add(simulator, 3, 0);
        return _proSimulatorTopLayout;
    }

    private Label CreateHeaderBadge(string text)
    {
        return new Label
        {
            AutoSize = true,
            Text = text,
            ForeColor = UiMuted,
            BackColor = UiPanel2,
            Font = new Font("Segoe UI Semibold", 8f, FontStyle.Bold),
            Padding = new Padding(6, 2, 6, 2),
            Margin = new Padding(0, 6, 6, 0)
        };
    }

    private Button CreateSimulatorTab(string text, string game)
    {
        var tab = new Button
        {
            Text = text,
            Dock = DockStyle.Fill,
            Margin = new Padding(0, 0, 6, 0),
            FlatStyle = FlatStyle.Flat,
            Font = new Font("Bahnschrift SemiCondensed", 8.6f, FontStyle.Bold),
            Cursor = Cursors.Hand
        };
        tab.FlatAppearance.BorderSize = 1;
        // Choosing a tab pins that simulator's view until a game starts (UpdateProSimulatorTabs).
        tab.Click += (_, _) =>
        {
            _proSimulatorPinnedGame = game;
            UpdateProSimulatorTabs();
            RefreshVisiblePageFromLastSnapshot();
        };
        return tab;
    }

    /// <summary>
    /// Shows a page through ShowProPageCore. With animate, a page that is not built yet is covered
    /// by the loading overlay while it is built; a startup cover already showing is left alone.
    /// </summary>
    private void ShowProPage(int index, bool animate)
    {
        _proPageLoadGeneration++;
        var key = index is < 0 or > 11 ? 0 : index;
        var cover = animate && _proPageHost != null && !_proPages.ContainsKey(key) && !(_proPageLoadingOverlay?.Visible ?? false);
        if (cover)
        {
            EnsurePageLoadingOverlay();
            _proPageLoadingOverlay!.ShowLoading(GetProPageLoadingLabel(key));
            _proPageLoadingOverlay.BringToFront();
            _proPageLoadingOverlay.Update();
        }
        try
        {
            ShowProPageCore(index);
        }
        finally
        {
            if (cover) _proPageLoadingOverlay?.HideLoading();
        }
    }

    private void ApplySidebarSelection() => ApplySidebarSelection(_proSidebar);

    private void ApplySidebarSelection(Control? sidebar)
    {
        if (sidebar == null) return;
        foreach (Control control in sidebar.Controls)
        {
            if (control is not Button button || button.Tag is not int pageIndex) continue;
            var selected = pageIndex == _proCurrentPage;
            button.BackColor = selected ? Color.FromArgb(38, 22, 9) : UiPanel;
            button.ForeColor = selected ? UiOrange : UiText;
            button.FlatAppearance.BorderColor = selected ? UiOrange : UiPanel;
        }
    }

    /// <summary>
    /// The page's own background is dropped so the page host's backdrop shows through it.
    /// </summary>
    private void MakeProPageBackdropTransparent(Control page)
    {
        page.BackColor = Color.Transparent;
    }

    /// <summary>
    /// Gives the site colours to the controls a page left at their system colours (input boxes,
    /// lists and grids), at any depth.
    /// </summary>
    private void ApplySiteThemeRecursive(Control root)
    {
        foreach (Control control in root.Controls)
        {
            if (control is TextBoxBase or ComboBox or NumericUpDown or ListBox && control.BackColor == SystemColors.Window)
            {
                control.BackColor = UiPanel2;
                control.ForeColor = UiText;
            }
            else if (control is DataGridView grid && grid.BackgroundColor == SystemColors.AppWorkspace)
            {
                grid.BackgroundColor = UiPanel;
            }
            if (control.HasChildren) ApplySiteThemeRecursive(control);
        }
    }

    /// <summary>
    /// Puts the current simulator (LMU or rFactor 2) into the page headers and shows the parts of
    /// the results and broadcast pages that belong to it. Without force, only what still shows
    /// another simulator is rewritten.
    /// </summary>
    private void RefreshProSimulatorPageContext(bool force)
    {
        var game = CurrentProSimulatorGame;
        var rf2 = game == "rf2";
        var name = rf2 ? "rFactor 2" : "Le Mans Ultimate";
        if (_proSimulatorContextLabel != null && (force || !Equals(_proSimulatorContextLabel.Tag, game)))
        {
            _proSimulatorContextLabel.Tag = game;
            _proSimulatorContextLabel.Text = "Vue : " + name;
        }
        foreach (var header in _proSimulatorPageHeaders.Values)
        {
            if (header.Subtitle.IsDisposed || (!force && Equals(header.Subtitle.Tag, game))) continue;
            header.Subtitle.Tag = game;
            header.Subtitle.Text = name + "  •  " + BridgeLocalizer.T(header.SubtitleText);
        }
        if (_proLmuResultsUploadPanel != null) _proLmuResultsUploadPanel.Visible = !rf2;
        if (_proRf2ResultsNoticePanel != null) _proRf2ResultsNoticePanel.Visible = rf2;
        if (_proObsLmuOverlayStack != null) _proObsLmuOverlayStack.Visible = !rf2;
        if (_proObsRf2NativeStack != null) _proObsRf2NativeStack.Visible = rf2;
    }

    /// <summary>
    /// Lights the header chip of the game the latest snapshot comes from; null or empty means no
    /// game.
    /// </summary>
    private void UpdateHeaderGameChips(string? game)
    {
        var active = string.IsNullOrWhiteSpace(game) ? string.Empty : OverlaySimulatorProfiles.Normalize(game);
        SetHeaderGameChip(_proHeaderLmuState, "LMU", active == "lmu");
        SetHeaderGameChip(_proHeaderRf2State, "rF2", active == "rf2");
    }

    private void SetHeaderGameChip(Label? chip, string name, bool active)
    {
        if (chip == null) return;
        chip.Text = (active ? "● " : "○ ") + name;
        chip.ForeColor = active ? UiGreen : UiMuted;
    }

    /// <summary>
    /// Places the shell between the form header and footer, whichever of them is showing.
    /// </summary>
    private void LayoutProShellBounds()
    {
        if (_proShell == null) return;
        var top = headerPanel is { Visible: true } ? headerPanel.Height : 0;
        var bottom = footerPanel is { Visible: true } ? ClientSize.Height - footerPanel.Height : ClientSize.Height;
        _proShell.Bounds = new Rectangle(0, top, ClientSize.Width, Math.Max(0, bottom - top));
    }

    /// <summary>
    /// Runs on every poll. A game that has just started takes the view (the pinned choice is
    /// dropped); the tabs then show which simulator is viewed and which ones are running.
    /// </summary>
    private void UpdateProSimulatorTabs()
    {
        if (_proLmuSimulatorTab == null || _proRf2SimulatorTab == null) return;
        var rf2Detected = _bridge.IsRf2ProcessDetected;
        var lmuDetected = _bridge.IsSupportedGameRunning && _bridge.ActiveGame == "lmu";
        if ((rf2Detected && !_proRf2PreviouslyDetected) || (lmuDetected && !_proLmuPreviouslyDetected))
            _proSimulatorPinnedGame = string.Empty;
        _proRf2PreviouslyDetected = rf2Detected;
        _proLmuPreviouslyDetected = lmuDetected;

        var game = CurrentProSimulatorGame;
        StyleSimulatorTab(_proLmuSimulatorTab, game == "lmu", lmuDetected);
        StyleSimulatorTab(_proRf2SimulatorTab, game == "rf2", rf2Detected);
        RefreshProSimulatorPageContext(false);
    }

    private void StyleSimulatorTab(Button tab, bool selected, bool detected)
    {
        tab.BackColor = selected ? Color.FromArgb(38, 22, 9) : UiPanel2;
        tab.ForeColor = selected ? UiOrange : detected ? UiGreen : UiMuted;
        tab.FlatAppearance.BorderColor = selected ? UiOrange : detected ? UiGreen : UiBorder;
    }
}
